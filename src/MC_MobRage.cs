/*
 * Runs a unit's staged anger as a component that Begin attaches, climbing from rage (1) through
 * overflow (2) and explosion (3) to the unknown (4). Two climb models share the stage machinery.
 * The classic one grows a raw value past fixed thresholds. The revamped one fills a 0..1 progress
 * per stage from time, heat and stored momentum, and maps it onto the same thresholds for display.
 * Update samples health, runs Scan every half second, climbs, then calls Tick for the look, buffs,
 * rock ring, shockwaves and stage moves. Every rise goes through the StepUp coroutine, whose
 * transitioning flag blocks other climbs, before SetStage lands it. Finish tears everything down
 * and removes the component.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// A mob's anger as a staged meter: rage, overflow, explosion and the unknown, each with its
    /// own look, passives and climax effects. The revamped stage moves come from MC_MobRevamp.
    /// </summary>
    public class MC_MobRage : MonoBehaviour
    {
        /// <summary>
        /// Default stage colour for stages 0–1; it is also the fallback colour passed to
        /// MC_MobMoves.EmotionColour.
        /// </summary>
        public static readonly Color Red = new Color(0.95f, 0.12f, 0.15f);
        /// <summary>
        /// Indexed directly by stage; Name clamps the index to 0..4, and entry 0 is the empty name
        /// for no stage.
        /// </summary>
        static readonly string[] StageNames = { "", "100% RAGE", "OVERFLOW", "EXPLOSION", "???%" };

        // Form 2/3 cast colours: the overflow keeps a crimson rim, the explosion adds dark limbs.
        static readonly MC_FormLook.Look RageTwoLook = new MC_FormLook.Look { rim = new Color(0.95f, 0.30f, 0.25f), rimBoost = 1.8f, rimFlicker = 0.6f };
        /// <summary>
        /// Look refreshes these every second while the mob is in stage 2 or 3 with no emotion
        /// palette.
        /// </summary>
        static readonly MC_FormLook.Look RageThreeLook = new MC_FormLook.Look
        {
            rim = new Color(0.85f, 0.05f, 0.12f), rimBoost = 2.2f, rimFlicker = 0.7f,
            limbs = new Color(0.3f, 0.03f, 0.06f), limbStrength = 0.5f
        };

        /// <summary>
        /// The unit this rage belongs to; Begin sets it, and nearly every method reads its rig,
        /// health and team.
        /// </summary>
        public DataHandler data;
        /// <summary>
        /// Ability context passed in by Begin; it scales shockwave damage, drives the charge effect
        /// in StepUp and is the base for the stage moves and the "???%" ability.
        /// </summary>
        public MC_AbilityCtx ctx;
        public int stage;                 // 0 none, 1 rage, 2 overflow, 3 explosion, 4 unknown
        /// <summary>
        /// Chooses the climb model: Climb and the talk-down scene when true, the classic value
        /// meter in Update when false. Begin leaves it at its default.
        /// </summary>
        public bool revamped;
        public int emotion;               // 0 anger, 1 sorrow, 3 compassion
        private float progress;           // 0..1 within the current stage
        private float heat;               // recent blood, 0..1: speeds the climb
        private float fill;               // combat momentum, 0..1.2
        private bool flagsSaved;          // the slow/root immunities are lent - saved once
        private bool hadIgnoreSlow, hadIgnoreRoot;
        private bool tinted;              // our HUD tint is up; cleanup must remove it
        /// <summary>
        /// Monochrome post effect made on entering stage 4 in revamped mode; EndMono fades it when
        /// the stage drops below 4 or the rage ends.
        /// </summary>
        private MC_PostFx mono;
        /// <summary>
        /// The revamped talk-down runs at most once for each component.
        /// </summary>
        private bool reigenDone;
        private bool ended;
        /// <summary>
        /// Time any living foe was last seen anywhere; Scan compares it with coolAfter to stand the
        /// rage down.
        /// </summary>
        private float lastEnemy;
        private float nextScan;
        private float nextWave;
        private float nextReigen;
        private float nextBolt;
        /// <summary>
        /// Explosion sky post effect. A sky that is still fading keeps its reference, so StartSky
        /// can revive it.
        /// </summary>
        private MC_PostFx sky;
        /// <summary>
        /// Mirrors value and stage every frame so the meter can show them; Finish hides it.
        /// </summary>
        private MC_MobCounter counter;
        private float nextErase;
        /// <summary>
        /// Set by every SetStage(4); Finish reads it to choose the collapse over the exhaustion.
        /// </summary>
        private bool reachedUnknown;
        private float nextLook;

        /// <summary>
        /// False once Finish has run or once the unit dies, even though the component lingers until
        /// it is destroyed.
        /// </summary>
        public bool Active => !ended && MC_PFx.Alive(data);

        public static MC_MobRage Of(DataHandler d)
        {
            // Returns null for a null handler or a handler with no unit, so callers only need one
            // null check.
            return d != null && d.unit != null ? d.unit.GetComponent<MC_MobRage>() : null;
        }

        public static int StageOf(DataHandler d)
        {
            var r = Of(d);
            // A component that exists but is no longer Active reports stage 0, the same as having
            // no rage.
            return r != null && r.Active ? r.stage : 0;
        }

        // Stage-locked abilities: with the lock on, the mob must be at least that angry.
        public static bool Allows(MC_AbilityCtx c, int stage)
        {
            // A required stage of 0 or less, or the lock hook reporting off, lets the ability
            // through without looking at the rage.
            if (stage <= 0 || !MC_CombatHooks.On(MC_CombatHooks.MobRageLocks, false)) return true;
            if (StageOf(c.data) >= stage) return true;
            // Refused: for example, with the lock on, an ability needing stage 2 while the mob is
            // at stage 1 shows "NOT ANGRY ENOUGH (2)" and returns false.
            MC_FloatText.Show(c.data.mainRig.transform, "NOT ANGRY ENOUGH (" + stage + ")",
                new Color(0.8f, 0.8f, 0.9f));
            return false;
        }

        /// <summary>
        /// Classic meter crossing 100/150/1000/99999 to reach stages 1–4; in revamped mode Climb
        /// rewrites it from progress, so it is only a readout there.
        /// </summary>
        public float value = 100.0f;
        public float climbRate = 50.0f;   // value points per second while climbing
        public float coolAfter = 6.0f;    // seconds without enemies before standing down
        public bool unknownHitsAllies = true;
        public bool reigenCalm = true;
        public bool exhaustAtEnd = true;
        public float exhaustSeconds = 5.0f;
        /// <summary>
        /// Indexed by stage. Revamped Climb uses entries 1–3 as each stage's fill time and entry 4
        /// as how long the unknown lasts before Finish, with a floor of 3 seconds for each.
        /// </summary>
        public float[] stageSeconds = { 0.0f, 18.0f, 28.0f, 22.0f, 20.0f };
        public bool autoMoves = true;
        /// <summary>
        /// Seconds between revamped stage moves, floored at 1.5 and scaled by a random 0.8–1.2.
        /// </summary>
        public float moveEvery = 5.0f;
        public bool unknownWalks = true;
        public bool monochrome = true;
        public bool collapseAtEnd = true;
        public bool killFx = true;
        /// <summary>
        /// -1 means no health sample yet, so the first frame counts no loss.
        /// </summary>
        private float lastHp = -1.0f;
        /// <summary>
        /// Same-team units within 15 m at the last scan; the next scan counts the ones that have
        /// died since then.
        /// </summary>
        private readonly List<DataHandler> alliesSeen = new List<DataHandler>();

        public static MC_MobRage Begin(MC_AbilityCtx c, MC_MobCounter counter, int emotion = 0)
        {
            // An active rage is reused as is; a finished one still attached is destroyed, which
            // runs OnDestroy, before a fresh component is added.
            var r = Of(c.data);
            if (r != null && r.Active) return r;
            if (r != null) Destroy(r);
            r = c.data.unit.gameObject.AddComponent<MC_MobRage>();
            r.data = c.data;
            r.ctx = c;
            r.counter = counter;
            // A new rage starts at the stage 1 threshold. Its first auto move waits 2 seconds, and
            // SetStage(1) from stage 0 plays no challenge spectacle.
            r.value = 100.0f;
            r.lastEnemy = Time.time;
            r.emotion = emotion;
            r.nextMove = Time.time + 2.0f;
            r.SetStage(1);
            return r;
        }

        // An outside push on the meter: a whole stage at once, or a nudge.
        public static void Bump(DataHandler d, bool wholeStage)
        {
            // Pushes from outside are ignored unless a rage is running.
            var r = Of(d);
            if (r == null || !r.Active) return;
            if (r.revamped)
            {
                // Revamped: a whole stage fills progress, and Climb steps up once the stage hold
                // has passed. A nudge adds 0.35 of momentum, which Climb absorbs at up to 0.5 per
                // second.
                if (wholeStage) r.progress = Mathf.Max(r.progress, 1.0f);
                else r.fill += 0.35f;
            }
            else r.value = wholeStage ? Mathf.Max(r.value, Threshold(Mathf.Min(4, r.stage + 1))) : r.value + 250.0f;
            // Classic: the whole-stage branch lifts value to the next threshold (stage 1 → 150,
            // stage 3 → 99999; stage 4 stays at 99999). A nudge adds 250 points.
            MC_FloatText.Show(d.mainRig.transform, "!!!", Red);
        }

        // Damage taken in a fight builds heat and momentum.
        public void Fought(float damage)
        {
            if (ended || damage <= 0.0f || data == null) return;
            // Heat grows by damage over max(200, half max health). With 1000 max health, a
            // 100-point hit adds 0.2 heat and 100/1000*0.5 = 0.05 momentum.
            heat = Mathf.Min(1.0f, heat + damage / Mathf.Max(200.0f, data.maxHealth * 0.5f));
            fill = Mathf.Min(1.2f, fill + damage / Mathf.Max(300.0f, data.maxHealth) * 0.5f);
        }

        public void Calm(bool end)
        {
            // Resets both meters. Without end the mob drops to stage 1 with no spectacle, because
            // a falling SetStage never counts as a challenge.
            value = 100.0f;
            progress = 0.0f;
            fill = 0.0f;
            heat = 0.0f;
            if (end) Finish();
            else SetStage(1);
        }

        // Lore beats can invoke the unknown directly.
        public void ForceUnknown()
        {
            if (!Active || stage >= 4) return;
            // Revamped goes straight to 4 through a single StepUp. Classic only sets the value, so
            // Update still climbs one stage per StepUp and the stage hold still caps it.
            if (revamped) { if (!transitioning) StartCoroutine(StepUp(4)); }
            else value = Threshold(4);
        }

        private static float Threshold(int s)
        {
            // Stage boundaries for the classic meter and the log-scale endpoints for Climb; stages
            // 0 and 1 both map to 100.
            switch (s)
            {
                case 4: return 99999.0f;
                case 3: return 1000.0f;
                case 2: return 150.0f;
                default: return 100.0f;
            }
        }

        /// <summary>
        /// True while the unit holds passive kind 43; both climb models then pin the meter at 100.
        /// </summary>
        bool SelfControl => Passive(43, out _, out _);

        /// <summary>
        /// Thin wrapper so every passive lookup reads against this unit's data.
        /// </summary>
        bool Passive(int kind, out float power, out float v2) { return MC_Passives.Has(data, kind, out power, out v2); }

        private void Update()
        {
            // After Finish the component only waits to be destroyed.
            if (ended) return;
            // leaving the battle ends the rage quietly
            if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive)
            {
                // Finish(true) returns before its own delayed Destroy, so the component has to
                // remove itself here; OnDestroy then sees ended and does nothing.
                Finish(true);
                Destroy(this);
                return;
            }
            // Death ends the rage without the quiet flag, but Finish skips collapse and exhaustion
            // because the unit is no longer alive.
            if (!MC_PFx.Alive(data)) { Finish(); return; }
            float dt = Time.deltaTime;
            // Only health lost since the last frame counts; a heal gives 0 rather than a negative
            // loss.
            float lost = lastHp < 0.0f ? 0.0f : Mathf.Max(0.0f, lastHp - data.health);
            lastHp = data.health;

            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                Scan();
                // Scan can call Finish, and nothing after it may touch a finished rage.
                if (ended) return;
            }

            // The revamped path climbs and ticks, then returns before the classic meter and stage
            // selection below.
            if (revamped) { Climb(dt, lost); if (ended) return; Tick(dt); if (counter != null) { counter.value = value; counter.stage = stage; } return; }
            // The classic meter freezes during a StepUp and during a stage cinematic, which is
            // timed in unscaled time so slow motion does not stretch it.
            if (!SelfControl && !transitioning && Time.unscaledTime > cinematicUntil)
            {
                // In stage 3 the value grows 35% a second, so 1000 reaches 99999 in about
                // ln(100)/0.35 ≈ 13 s without damage. In stages 1–2, losing 5% of max health adds
                // 100 points on top of climbRate.
                float hurt = lost / Mathf.Max(1.0f, data.maxHealth);
                if (stage == 3) value *= Mathf.Exp(0.35f * dt) * (1.0f + hurt * 3.0f); // explosion escalates, pumped by blood
                else if (stage >= 1 && stage < 3) value += climbRate * dt + hurt * 2000.0f;
                // hold each stage a while before it can bloom
                if (stage < 4 && Time.time - stageSince < Hold(stage))
                    value = Mathf.Min(value, Threshold(stage + 1) - 1.0f);
                // near death pushes straight to the unknown
                if (data.health < data.maxHealth * 0.15f && stage < 4)
                    value = Mathf.Max(value, Threshold(4));
            }
            else if (SelfControl) value = 100.0f;
            // Caps the exponential stage 3 growth.
            value = Mathf.Min(value, 999999.0f);

            // Picks the highest threshold the value has reached, with stage 1 as the floor.
            int target = value >= Threshold(4) ? 4 : value >= Threshold(3) ? 3 : value >= Threshold(2) ? 2 : 1;
            // Rises go one stage at a time through StepUp. For example, from stage 1 at 1200 the
            // target is 3, but only stage 2 starts. Drops land at once with no build.
            if (target > stage && !transitioning) StartCoroutine(StepUp(Mathf.Min(target, stage + 1)));
            else if (target < stage && !transitioning) SetStage(target);

            // Tick runs every frame in both models.
            Tick(dt);
            if (counter != null) { counter.value = value; counter.stage = stage; }
        }

        private void Climb(float dt, float lost)
        {
            // Same loss fraction as the classic path. Heat decays by 0.15 a second, and each 1% of
            // max health lost adds 0.02 heat and 0.015 momentum.
            float hurt = lost / Mathf.Max(1.0f, data.maxHealth);
            heat = Mathf.Clamp01(heat - 0.15f * dt + hurt * 2.0f);
            fill = Mathf.Min(1.2f, fill + hurt * 1.5f);
            // Passive 43 holds the revamped meter at the start of stage 1.
            if (SelfControl) { value = 100.0f; progress = 0.0f; fill = 0.0f; return; }
            // StepUp sets transitioning before its first yield, so later frames return here
            // instead of starting a second StepUp.
            if (transitioning || Time.unscaledTime <= cinematicUntil) return;
            // Below 15% health the revamped mob skips any remaining stages and builds straight to
            // 4.
            if (stage < 4 && data.health < data.maxHealth * 0.15f) { StartCoroutine(StepUp(4)); return; }
            if (stage >= 4)
            {
                // The unknown grows its readout 5% a second and finishes after stageSeconds[4]
                // seconds (20 by default, at least 3).
                value = Mathf.Min(999999.0f, Mathf.Max(value, Threshold(4)) * Mathf.Exp(0.05f * dt));
                if (Time.time - stageSince > Mathf.Max(3.0f, stageSeconds[4])) Finish();
                return;
            }

            // Stages 1–3 fill over their stageSeconds entry. Stage 1 takes 18 s at zero heat and
            // 12 s at full heat, since full heat speeds the fill by 1.5×.
            float total = Mathf.Max(3.0f, stageSeconds[Mathf.Clamp(stage, 1, 3)]);
            // A full 1.2 of momentum drains over 2.4 s and adds 1.2 progress in total, on top of
            // the timed fill.
            float absorbed = Mathf.Min(fill, 0.5f * dt);   // stored momentum counts once, then drains
            fill -= absorbed;
            progress += dt / total * (1.0f + heat * 0.5f) + absorbed;

            // the meter reads on a log scale between the stage thresholds - 100, 150, 1000, 99999
            float low = Mathf.Log(Threshold(stage));
            // In stage 3 the upper end is 99999, so progress 0.5 reads about 10000; in stage 1 it
            // reads about 122.
            float high = Mathf.Log(Threshold(stage + 1));
            // The 0.999 keeps the readout just under the next threshold until the stage actually
            // changes.
            value = Mathf.Exp(Mathf.Lerp(low, high, Mathf.Clamp01(progress) * 0.999f));

            // A full meter still waits out the stage hold (4, 5 or 3 s) before building to the
            // next stage.
            if (progress >= 1.0f && Time.time - stageSince >= Hold(stage)) StartCoroutine(StepUp(stage + 1));
        }

        // Every half second: allies falling nearby feed the anger, no foes in sight cools it down,
        // and a teammate who can talk him down gets a chance at the top stages.
        private void Scan()
        {
            // Ally deaths are counted against the list from the previous scan before it is
            // rebuilt.
            var p = data.mainRig.position;
            bool foes = false;
            int fallen = 0;
            foreach (var a in alliesSeen)
                if (a != null && !MC_PFx.Alive(a)) fallen++;
            alliesSeen.Clear();
            // Any living foe on the field counts as in sight, at any distance; only allies are
            // limited to 15 m.
            foreach (var u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u == data) continue;
                if (u.team != data.team) foes = true;
                else if ((u.mainRig.position - p).magnitude < 15.0f) alliesSeen.Add(u);
            }
            if (foes) lastEnemy = Time.time;
            if (fallen > 0)
            {
                // Each fallen ally adds 0.3 momentum in revamped mode, or 300 points in classic.
                if (revamped) fill = Mathf.Min(1.2f, fill + 0.3f * fallen);
                else value += 300.0f * fallen;
            }
            // No foe for longer than coolAfter, while no StepUp is running, stands the rage down.
            if (Time.time - lastEnemy > coolAfter && stage > 0 && !transitioning)
            {
                MC_FloatText.Show(data.mainRig.transform, "calming down...", new Color(0.8f, 0.85f, 1.0f));
                if (revamped && stage > 1)
                {
                    // Revamped rages above stage 1 step down one stage at a time. Backdating
                    // lastEnemy to coolAfter−2 seconds ago (4 s with the default 6) means the next
                    // step down comes 2 s later if no foe appears.
                    lastEnemy = Time.time - Mathf.Max(0.0f, coolAfter - 2.0f);
                    fill = 0.0f;
                    SetStage(stage - 1);
                    return;
                }
                // Classic rages, and revamped ones at stage 1, end outright.
                Finish();
                return;
            }
            // A talk-down is tried at most every 3 s from stage 3 up. The revamped one also needs
            // 4 s in the stage and must not have happened yet.
            if (reigenCalm && Time.time >= nextReigen
                && (revamped ? stage >= 3 && !reigenDone && Time.time - stageSince > 4.0f : stage >= 3))
            {
                nextReigen = Time.time + 3.0f;
                TryReigen();
            }
        }

        // A nearby teammate with the "Talk Down" ability tries to calm the mob.
        private void TryReigen()
        {
            // Takes the first living teammate within 10 m, in unit-list order, that has an enabled
            // ability slot whose action is named "Talk Down".
            foreach (var u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u == data || u.team != data.team) continue;
                if ((u.mainRig.position - data.mainRig.position).magnitude > 10.0f) continue;
                if (u.unit == null || u.unit.unitBlueprint == null) continue;
                var bp = u.unit.unitBlueprint;
                bool talks = false;
                // Slots 1–32 are read from the blueprint's stored keys; the scan keeps going after
                // a match, which does not change the outcome.
                for (int k = 1; k <= 32; k++)
                    if (MC_UnitPowerStore.B(bp, "ab" + k + ".enabled")
                        && MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, "ab" + k + ".action")).Name == "Talk Down")
                        talks = true;
                if (!talks) continue;
                var calm = new Color(0.95f, 0.85f, 0.4f);
                // Revamped mode marks the talk-down as spent before its scene starts, so later
                // scans cannot start another.
                if (revamped)
                {
                    reigenDone = true;
                    StartCoroutine(ReigenScene(u, calm));
                    return;
                }
                MC_WorldText.Show(u.mainRig.position + Vector3.up * 2.2f, "MOB, THAT'S ENOUGH.", calm, 0.8f, 1.6f, false, default(Vector3));
                // The classic talk-down succeeds 40% of the time and drops the mob to stage 1.
                if (Random.value < 0.4f)
                {
                    MC_WorldText.Show(data.mainRig.position + Vector3.up * 2.6f, "...master?", Color.white, 0.7f, 1.4f, false, default(Vector3));
                    MC_MobKit.Watercolour(data.mainRig.position, 3.0f, 2.0f);
                    MC_PFx.Bolt(u.mainRig.position, data.mainRig.position, calm, 0.05f, 0.6f);
                    Calm(false);
                }
                // Only the first qualifying teammate gets a try on each call, whether or not it
                // worked.
                return;
            }
        }

        // The revamped talk-down: banner, the exchange, then a calming wave that heals the team.
        IEnumerator ReigenScene(DataHandler reigen, Color calm)
        {
            // Letterbox bars only when the cinematic look is enabled; the banner and line always
            // show.
            if (MC_SeriesLook.Cinematic) MC_Letterbox.Show(3.0f);
            MC_Banner.Show("REIGEN ARATAKA", calm);
            MC_WorldText.Show(reigen.mainRig.position + Vector3.up * 2.2f, "MOB, THAT'S ENOUGH.", calm, 0.9f, 2.0f, false, default(Vector3));
            yield return new WaitForSeconds(1.2f);
            // Aborts if the rage ended or the teammate died during the pause.
            if (!Active || !MC_PFx.Alive(reigen)) yield break;
            MC_WorldText.Show(data.mainRig.position + Vector3.up * 2.6f, "...master?", Color.white, 0.8f, 1.6f, false, default(Vector3));
            MC_PFx.Bolt(reigen.mainRig.position, data.mainRig.position, calm, 0.05f, 0.8f);
            MC_MobKit.Watercolour(data.mainRig.position, 3.0f, 2.0f);
            yield return new WaitForSeconds(0.8f);
            // Checked again after the second pause, before the healing wave.
            if (!Active) yield break;
            var p = data.mainRig.position;
            MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.5f, 10.0f, calm, 1.2f);
            MC_FxPlus.Pillar(MC_PFx.Ground(p), new Color(0.8f, 0.9f, 1.0f), 1.4f, 10.0f, 1.2f);
            // The mob regains 30% of its max health, and other teammates within 12 m regain 25% of
            // theirs.
            MC_PFx.Heal(data, data.maxHealth * 0.3f);
            foreach (var u in MC_PFx.Units())
                if (MC_PFx.Alive(u) && u != data && u.team == data.team && (u.mainRig.position - p).magnitude < 12.0f)
                    MC_PFx.Heal(u, u.maxHealth * 0.25f);
            // The scene ends the talk-down by dropping to stage 1 rather than ending the rage.
            Calm(false);
        }

        /// <summary>
        /// Minimum seconds in a stage before it can rise: 4 for stage 1, 5 for stage 2, 3
        /// otherwise.
        /// </summary>
        private static float Hold(int s) { return s == 1 ? 4.0f : s == 2 ? 5.0f : 3.0f; }

        // A short build before each stage lands: the swirl grows, debris rises, the camera shakes.
        IEnumerator StepUp(int to)
        {
            // Set before the first yield so Update, Climb and Scan see the build at once.
            transitioning = true;
            // The unknown builds in 0.3 s, every other stage in 0.75 s.
            float build = to >= 4 ? 0.3f : 0.75f;
            var col = Colour(to);
            if (MC_PFx.Alive(data))
            {
                var p = data.mainRig.position;
                if (ctx != null) MC_SeriesLook.Charge(ctx, p, col, build);
                MC_FxSwirl.Make(data.mainRig.transform, col, 3.0f + to, 0.30f, build);
                MC_Feel.RaiseDebris(MC_PFx.Ground(p), 0.6f + to * 0.2f, build + 0.4f, 8 + to * 3);
                MC_FloatText.Show(data.mainRig.transform, "...!", col);
            }
            float t0 = Time.time;
            while (Time.time < t0 + build && MC_PFx.Alive(data))
            {
                // The shake ramps from 0.04 to 0.04 + 0.06×to over the build, for example to 0.22
                // when building to stage 3.
                MC_CamShake.Shake(0.04f + 0.06f * to * ((Time.time - t0) / build), 0.1f);
                // The counter can show at most the stage being left, so the new stage only appears
                // when it lands.
                if (counter != null) counter.stage = Mathf.Max(counter.stage, to - 1); // stage slips in only when it lands
                yield return null;
            }
            // Cleared even when the unit died mid-build, so a later StepUp is not blocked forever.
            transitioning = false;
            // A rage that ended or a unit that died during the build never receives the new stage.
            if (!ended && MC_PFx.Alive(data)) SetStage(to);
        }

        private void SetStage(int s)
        {
            int prev = stage;
            stage = s;
            // Resetting stageSince and progress here gives each stage its own hold and its own
            // fill from zero, in both models.
            stageSince = Time.time; // each stage gets its own hold
            progress = 0.0f;
            if (s < 4)
            {
                EndMono();                                  // form 4's washed-out look ends
                walkDir = Vector3.zero;                     // the unknown's drift dies with form 4
            }
            else reachedUnknown = true;

            var p = data.mainRig.position;
            var ground = MC_PFx.Ground(p);
            var col = Colour(s);
            // Only a rise from a real stage is a challenge; the first SetStage(1) from Begin and
            // every drop play none of the spectacle.
            bool challenge = s > prev && prev > 0;
            // Revamped rises below the unknown get the on-screen text, slow motion and a 1.5 s
            // wait before the next auto move; the unknown has its own cinematic in Unknown.
            bool fullSpectacle = revamped && challenge && s < 4;
            if (fullSpectacle)
            {
                cinematicText = Name(s);
                cinematicUntil = Time.unscaledTime + 1.1f;
                if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion, true)) MC_Vfx.SlowMo(0.3f, 0.6f);
                nextMove = Time.time + 1.5f; // a fresh climb opens with a reaction
            }
            if (challenge)
            {
                // Without the full spectacle, a rise below 4 shows a banner instead of the big
                // text.
                if (!fullSpectacle && s < 4) MC_Banner.Show(Name(s), col);
                MC_Vfx.HitStop(0.08f + 0.04f * s);
                // one ring per stage, each in the next hue
                for (int k = 0; k < s; k++)
                    MC_FxPlus.Shockwave(ground, 0.4f, 4.0f + k * 3.0f + s * 2.0f,
                        Color.HSVToRGB(Mathf.Repeat(0.98f + k * 0.08f, 1.0f), 0.7f, 1.0f), 0.5f + k * 0.15f);
                // One ring plus one ring per stage come before this one. For stage 3 the rings
                // reach 10, 13 and 16 m, with hues 0.98, 0.06 and 0.14 wrapping around the colour
                // wheel.
                MC_Waves.Ring(p, 6.0f + s * 3.0f, 0.6f, 0.12f);
                MC_MobKit.Watercolour(p + Vector3.up, 2.0f + s, 1.6f);
                MC_Feel.PlayBass(p);                        // a thud under the ring
                MC_CamShake.Shake(0.15f + 0.1f * s, 0.5f);
                if (s < 4) MC_SeriesLook.Ultimate(p, col, s >= 3);
                if (fullSpectacle) MC_CamShake.FovPunch(-8.0f, 0.9f);
            }
            // Stages 1–2 have no sky, so a drop out of the explosion fades it.
            if (s < 3) EndSky();
            // Stage 1 keeps no rocks, stage 2 keeps 14 and stages 3–4 keep 24. The extras burst
            // from the end of the list, and the cases below refill stages 2 and 3.
            TrimRocks(s >= 3 ? 24 : s == 2 ? 14 : 0);
            switch (s)
            {
                case 2:
                    if (challenge)
                    {
                        // Ten dark cracks at 36° steps, 3.5 m out, around one larger red crack at
                        // the centre, only when the stage is rising.
                        for (int k = 0; k < 10; k++)
                            MC_Decals.Place(ground + Quaternion.AngleAxis(k * 36.0f, Vector3.up) * Vector3.forward * 3.5f, "crack",
                                new Color(0.12f, 0.05f, 0.05f, 0.9f), 2.2f, 30f, false);
                        MC_Decals.Place(ground, "crack", new Color(0.9f, 0.2f, 0.2f, 0.7f), 7.0f, 30f);
                        MC_Feel.RaiseDebris(ground, 1.2f, 1.6f, 18);
                    }
                    while (rocks.Count < 14)
                        rocks.Add(MC_MobKit.Rock(ground + Random.insideUnitSphere * 3.0f, Random.Range(0.2f, 0.7f), col));
                    break;
                case 3:
                    StartSky();
                    if (challenge) MC_MobKit.Backdrop(p, 12.0f, 3.0f);
                    while (rocks.Count < 24)
                        rocks.Add(MC_MobKit.Rock(ground + Random.insideUnitSphere * 5.0f, Random.Range(0.4f, 1.2f), col));
                    break;
                case 4:
                    // Runs on the shared runner, not on this component, so the cinematic goes on
                    // even if this component is stopped or destroyed; Unknown checks ended after
                    // its pause.
                    MC_AbilityKit.Runner.StartCoroutine(Unknown());
                    // the unknown's monochrome look replaces the red sky
                    if (revamped && monochrome && MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true))
                    {
                        // A classic stage 4, or one with the screen hook off, keeps the red sky
                        // instead.
                        EndSky(); // hand the frame over to the monochrome image
                        // Only one monochrome effect exists at a time, even if stage 4 is entered
                        // again.
                        if (mono == null) mono = MC_PostFx.Make("MC_MobMono", -100.0f,
                            Color.white, 30f, 0.35f, Color.black, 0.15f, 0.6f, null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Listener volume saved before the first dip, or -1 when nothing is dipped. It is static,
        /// so overlapping cinematics from several rages keep the first, undipped volume.
        /// </summary>
        static float dippedVolume = -1f;

        // The explosion's red sky: a vignette post effect plus a HUD tint.
        void StartSky()
        {
            // CombatHooks ScreenFx - the vignette sky, off for photosensitive players
            if (!MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true)) return;
            // Screen effects can be switched off through the hook. A sky that is already standing
            // is left as it is, and the HUD tint below is reapplied either way.
            if (sky != null && sky.ending) sky.ending = false; // a sky still fading out stands again
            else if (sky == null)
            {
                // The sorrow and compassion palettes tint the sky from the stage 3 colour; anger
                // uses a fixed red.
                var tint = Felt ? Color.Lerp(Colour(3), Color.white, 0.4f) : new Color(1.0f, 0.55f, 0.55f);
                var bg = Felt ? Colour(3) * 0.4f : new Color(0.5f, 0.0f, 0.0f);
                sky = MC_PostFx.Make("MC_RageSky", -35.0f, tint, 25.0f, 0.5f, bg, 0.35f, 1.2f, tint);
            }
            var col = Felt ? Colour(3) * 0.6f : new Color(0.6f, 0.0f, 0.0f);
            col.a = 0.18f;
            MC_CombatHud.Tint(col, 600.0f);
            // Marks the HUD tint as ours so EndSky clears it only when this rage set it.
            tinted = true;
        }
        void EndSky()
        {
            // The sky fades over 1 s and keeps its reference, so StartSky can revive it during the
            // fade.
            if (sky != null && !sky.ending) sky.End(1.0f);
            if (tinted) { MC_CombatHud.Tint(Color.clear, 0.0f); tinted = false; }
        }

        private readonly List<GameObject> rocks = new List<GameObject>();

        /// <summary>
        /// Pops from the end of the list, bursting each surviving rock into debris scaled to its
        /// size before destroying it.
        /// </summary>
        void TrimRocks(int keep)
        {
            while (rocks.Count > keep)
            {
                var r = rocks[rocks.Count - 1]; rocks.RemoveAt(rocks.Count - 1);
                if (r != null) { MC_Rocks.Burst(r.transform.position, 2, 3f, r.transform.localScale.x * 0.3f); Destroy(r); }
            }
        }

        // Sorrow and compassion follow the emotion's own palette up to the unknown.
        bool Felt => emotion == 1 || emotion == 3;

        /// <summary>
        /// Only emotions 1 and 3 have their own palette below the unknown. The blend toward white
        /// is 0.25 − 0.08×stage, so 0.17 at stage 1, 0.09 at 2 and 0.01 at 3, deepening as the rage
        /// climbs.
        /// </summary>
        public Color Colour(int s)
        {
            if (!Felt || s >= 4) return StageColour(s);
            return Color.Lerp(MC_MobMoves.EmotionColour(emotion, Red), Color.white, Mathf.Clamp01(0.25f - s * 0.08f));
        }

        public string Name(int s)
        {
            // Only stage 1 is renamed for the two emotions; higher stages share the anger names.
            if (s == 1 && emotion == 1) return "100% SADNESS";
            if (s == 1 && emotion == 3) return "100% COMPASSION";
            return StageNames[Mathf.Clamp(s, 0, 4)];
        }

        public static Color StageColour(int s)
        {
            switch (s)
            {
                case 4: return Color.white;
                case 3: return new Color(1f, 0.2f, 0.25f);
                case 2: return new Color(1f, 0.35f, 0.3f);
                default: return Red;
            }
        }

        readonly List<ParticleSystem> lookFx = new List<ParticleSystem>();

        /// <summary>
        /// Called from Tick every frame with the rig position.
        /// </summary>
        void Look(Vector3 p)
        {
            // lookStage is -1 after ClearLook, so the look is also rebuilt after any clear.
            if (lookStage != stage) BuildLook();                    // the look follows the stage

            // the form look is refreshed every second so it never runs out mid-fight
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 1.0f;
                // Refreshed every second for 1.3 s, so each form look overlaps the next and never
                // lapses.
                if (!Felt && stage == 2) MC_FormLook.Begin(data, null, RageTwoLook, 1.3f);
                else if (!Felt && stage == 3) MC_FormLook.Begin(data, null, RageThreeLook, 1.3f);
            }
            if (stage >= 3 && Time.time >= nextInk)
            {
                // Ink splashes from stage 3 come every 3.5 s (2.5 s in the unknown), jittered by
                // 0.8–1.2.
                nextInk = Time.time + (stage >= 4 ? 2.5f : 3.5f) * Random.Range(0.8f, 1.2f);
                MC_MobKit.Watercolour(p + Vector3.up + Random.insideUnitSphere * 1.5f, stage >= 4 ? 2.2f : 1.6f, stage >= 4 ? 1.8f : 1.4f);
            }
        }

        /// <summary>
        /// Every look effect gets this lifetime; ClearLook ends them on stage changes and at
        /// Finish.
        /// </summary>
        const float LookLife = 3600.0f; // long enough to outlast any rage

        void BuildLook()
        {
            // The previous stage's look fades out before the new one is built.
            ClearLook(true);
            // Recorded before the null check, so a unit without a rig does not trigger a rebuild
            // every frame.
            lookStage = stage;
            if (data == null || data.mainRig == null) return;
            var t = data.mainRig.transform;
            // Flame emission rates scale with the quality setting; puffs do not.
            float q = MC_CombatHooks.Quality;
            if (Felt && stage < 4)
            {
                // the emotion's own look: flames in its palette, panels and glowing eyes
                Color em = Colour(stage);
                // The emotion look grows with the stage: more flames, taller and wider, and bigger
                // panels.
                lookFx.Add(MC_FxPlus.Flames(t, em, LookLife, (25f + stage * 12f) * q, 2.6f + stage * 0.3f, 0.5f + stage * 0.08f, 0.5f));
                lookFx.Add(MC_FxPlus.Flames(t, Color.Lerp(em, Color.white, 0.5f), LookLife, 15f * q, 3.2f, 0.4f, 0.4f));
                lookPieces.AddRange(MC_MobKit.HoloPanels(data, 0.5f + stage * 0.2f, LookLife));
                Eyes(em);
                return;
            }
            switch (stage)
            {
                // Stage 0 has no look.
                default: return;
                case 1: // rage: blue and red flames, panels, red eyes
                    lookFx.Add(MC_FxPlus.Flames(t, new Color(0.55f, 0.75f, 1f), LookLife, 35f * q, 2.8f, 0.5f, 0.5f));
                    lookFx.Add(MC_FxPlus.Flames(t, Red, LookLife, 20f * q, 3.2f, 0.7f, 0.7f));
                    lookPieces.AddRange(MC_MobKit.HoloPanels(data, 0.55f, LookLife));
                    Eyes(Red);
                    break;
                case 2: // overflow: stronger red flames with pale blue ones alongside, bigger panels
                    lookFx.Add(MC_FxPlus.Flames(t, new Color(1.0f, 0.35f, 0.25f), LookLife, 45f * q, 3.2f, 0.6f, 0.6f));
                    lookFx.Add(MC_FxPlus.Flames(t, new Color(0.55f, 0.65f, 1.0f), LookLife, 20f * q, 2.6f, 0.45f, 0.45f));
                    lookPieces.AddRange(MC_MobKit.HoloPanels(data, 0.8f, LookLife));
                    Eyes(Red);
                    break;
                case 3: // explosion: deep crimson and black flames, dark body clouds, white eyes
                    lookFx.Add(MC_FxPlus.Flames(t, new Color(0.75f, 0.05f, 0.1f), LookLife, 55f * q, 3.6f, 0.7f, 0.7f));
                    lookFx.Add(MC_FxPlus.Flames(t, new Color(0.05f, 0.02f, 0.05f), LookLife, 30f * q, 3.0f, 0.6f, 0.6f));
                    lookFx.Add(MC_FxPlus.Puffs(t, new Color(0.15f, 0.02f, 0.05f, 0.55f), LookLife, 18f, 1.6f, 1.5f));
                    Eyes(Color.white);
                    break;
                case 4: // ???: the whole body goes black, a glow follows the face, coloured clouds gather around
                    // The unknown darkens every body renderer through the tint routine.
                    Tint(new Color(0.01f, 0.01f, 0.02f));
                    Eyes(Color.white);
                    if (data.head != null)
                    {
                        var face = MC_FxPlus.GlowPiece(data.head.position, Color.white, 0.9f, LookLife, true);
                        face.follow = data.head;
                        face.from = face.to = Vector3.one * 0.9f;
                        // Fade fractions are relative to the hour-long life, so 0.3/LookLife is a
                        // 0.3 s entrance.
                        face.inFrac = 0.3f / LookLife; // near-instant entrance
                        face.outFrac = 0.001f;
                        face.pulse = 0.3f; face.pulseSpeed = 9.0f;
                        lookPieces.Add(face);
                    }
                    lookPieces.AddRange(MC_MobKit.HoloPanels(data, 1.2f, LookLife));
                    lookFx.Add(MC_FxPlus.Puffs(t, new Color(0.35f, 0.02f, 0.1f, 0.5f), LookLife, 20f, 3.0f, 1.5f));
                    lookFx.Add(MC_FxPlus.Puffs(t, new Color(0.05f, 0.3f, 0.15f, 0.4f), LookLife, 12f, 3.0f, 1.5f));
                    lookFx.Add(MC_FxPlus.Puffs(t, new Color(0.25f, 0.1f, 0.4f, 0.4f), LookLife, 12f, 3.0f, 1.5f));
                    break;
            }
        }

        /// <summary>
        /// With quiet set, particles and pieces are destroyed at once; otherwise particles stop
        /// emitting and the pieces fade out.
        /// </summary>
        void ClearLook(bool fade, bool quiet = false)
        {
            foreach (var ps in lookFx)
                if (ps != null)
                {
                    if (quiet) Destroy(ps.gameObject);
                    else
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                        // Detached so the remaining particles are not carried off or destroyed
                        // with the unit's hierarchy.
                        ps.transform.SetParent(null, true);
                        Destroy(ps.gameObject, 1.2f); // let the emitted particles die out
                    }
                }
            lookFx.Clear();
            // The fade needs the runner, since this component may be destroyed before it ends;
            // without a runner the pieces are destroyed outright.
            if (fade && !quiet && MC_AbilityKit.Runner != null)
            {
                // pieces fade out on the runner so they outlive this component
                foreach (var p in lookPieces)
                    if (p != null) p.life = p.age + 0.6f;
                // The list is copied because lookPieces is cleared right after. Capping each
                // piece's life at its age plus 0.6 s makes them expire even if the fade stops.
                MC_AbilityKit.Runner.StartCoroutine(FadePieces(new List<MC_FxAnim>(lookPieces), 0.5f));
            }
            else foreach (var p in lookPieces) if (p != null) Destroy(p.gameObject);
            lookPieces.Clear();
            // Eyes and body tint are part of the look and go with it.
            EndEyes();
            EndTint();
            // Forces Look to rebuild on the next Tick.
            lookStage = -1;
        }

        readonly List<MC_FxAnim> lookPieces = new List<MC_FxAnim>();
        int lookStage = -1;

        /// <summary>
        /// Captures each piece's alpha once and scales it linearly to zero over unscaled seconds,
        /// then destroys what is left.
        /// </summary>
        static System.Collections.IEnumerator FadePieces(List<MC_FxAnim> pieces, float seconds)
        {
            var alpha = new List<float>();
            foreach (var p in pieces) alpha.Add(p != null ? p.colour.a : 0);
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime < t0 + seconds)
            {
                float f = 1f - (Time.unscaledTime - t0) / seconds;
                for (int i = 0; i < pieces.Count; i++)
                    if (pieces[i] != null)
                    {
                        var c = pieces[i].colour; c.a = alpha[i] * f; pieces[i].colour = c;
                    }
                yield return null;
            }
            foreach (var p in pieces) if (p != null) Destroy(p.gameObject);
        }

        // the GooglyEyes' renderers glow in the stage colour
        readonly List<Renderer> eyeRenderers = new List<Renderer>();
        /// <summary>
        /// One point light per googly eye, parented to it; EndEyes destroys them.
        /// </summary>
        readonly List<Light> eyeLights = new List<Light>();
        void Eyes(Color col)
        {
            // Later calls only change the colour, and the running routine applies it within 0.25
            // s.
            eyeColour = col;
            if (eyes == null && data.unit != null) eyes = StartCoroutine(EyesRoutine());
        }

        private Color eyeColour;
        Coroutine eyes;
        IEnumerator EyesRoutine()
        {
            // Renderers and lights are gathered once per routine start, including inactive
            // children.
            eyeRenderers.Clear(); eyeLights.Clear();
            foreach (var ge in data.unit.GetComponentsInChildren<GooglyEye>(true))
            {
                eyeRenderers.AddRange(ge.GetComponentsInChildren<Renderer>(true));
                // and a small light in the eye so the colour reads on the body
                var lg = new GameObject("MC_EyeGlow").AddComponent<Light>();
                lg.transform.SetParent(ge.transform, false);
                lg.range = 0.8f; lg.intensity = 3.0f; lg.shadows = LightShadows.None;
                eyeLights.Add(lg);
            }
            var block = new MaterialPropertyBlock();
            while (true)
            {
                foreach (var r in eyeRenderers)
                    if (r != null)
                    {
                        // The property block overrides colour and emission per renderer without
                        // touching shared materials.
                        r.GetPropertyBlock(block);
                        block.SetColor("_Color", eyeColour);
                        block.SetColor("_EmissionColor", eyeColour * 2.0f);
                        r.SetPropertyBlock(block);
                    }
                foreach (var l in eyeLights) if (l != null) l.color = eyeColour;
                yield return new WaitForSeconds(0.25f);
            }
        }

        void EndEyes()
        {
            if (eyes != null) { StopCoroutine(eyes); eyes = null; }
            // Clearing the property block removes the colour override and returns the eyes to
            // their material.
            foreach (var r in eyeRenderers) if (r != null) r.SetPropertyBlock(null);
            eyeRenderers.Clear();
            foreach (var l in eyeLights) if (l != null) Destroy(l.gameObject);
            eyeLights.Clear();
        }

        // The body go-black: every body renderer's colour is pulled hard toward the tint,
        // re-asserted each frame so nothing else can bring the colour back.
        readonly List<Renderer> tintRenderers = new List<Renderer>();
        void Tint(Color col)
        {
            // Any previous tint routine is stopped and its overrides removed before a new colour
            // starts.
            EndTint();
            if (data.unit != null) tint = StartCoroutine(TintRoutine(col));
        }

        Coroutine tint;
        IEnumerator TintRoutine(Color col)
        {
            tintRenderers.Clear();
            // Effects, googly eye parts and objects whose names start with "MC_" are excluded, so
            // only the body itself goes dark.
            foreach (var r in data.unit.GetComponentsInChildren<Renderer>())
                if (r != null && !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !(r is TrailRenderer)
                    && r.GetComponentInParent<GooglyEye>() == null && !r.gameObject.name.StartsWith("MC_"))
                    tintRenderers.Add(r);
            // A 97% blend from white to the target at full opacity; with the near-black stage 4
            // colour this is almost black.
            var dark = Color.Lerp(Color.white, col, 0.97f); dark.a = 1.0f;
            var block = new MaterialPropertyBlock();
            while (true)
            {
                // Each frame the unit's entry in MC_FxPlus.Tinting is pushed 0.2 s ahead, so the
                // entry lapses shortly after the routine stops.
                if (data.unit != null) MC_FxPlus.Tinting[data.unit] = Time.time + 0.2f;
                foreach (var r in tintRenderers)
                    if (r != null) { r.GetPropertyBlock(block); block.SetColor("_Color", dark); r.SetPropertyBlock(block); }
                yield return null;
            }
        }

        void EndTint()
        {
            if (tint != null) { StopCoroutine(tint); tint = null; }
            // Removes the overrides, so the renderers show their materials again.
            foreach (var r in tintRenderers) if (r != null) r.SetPropertyBlock(null);
            tintRenderers.Clear();
        }

        void Tick(float dt)
        {
            var p = data.mainRig.position;
            Look(p);

            // the rage buff scales with the stage; passive 41 adds to it
            float wet; wet = Passive(41, out var wetPower, out _) ? wetPower / 100f : 0f;
            // The stacks grow by 0.25 per stage, plus the passive 41 power over 100 per stage.
            // With power 20 at stage 3 that is 3 × 0.45 = 1.35.
            float stacks = stage * (0.25f + wet);
            var mine = MC_TimedBuff.For(data);
            // At stage 3 with no passive this sets 1.24, 0.75 stacks and 0.3. The third value is
            // clamped to 0..0.75, and the buff is refreshed every frame with a 0.6 duration.
            mine?.Set("mc_rage", 1.0f + 0.08f * stage, stacks, Mathf.Clamp(0.1f * stage + wet * stage * 0.5f, 0f, 0.75f), 0.6f);

            // passive 40: slow and root immunities
            if (Passive(40, out _, out _))
            {
                var t = MC_TimedBuff.For(data);
                // The unit's own flags are saved once, before the first override, so Finish can
                // restore them; the immunities are reasserted every frame.
                if (t != null) { if (!flagsSaved) { flagsSaved = true; hadIgnoreSlow = t.ignoreSlow; hadIgnoreRoot = t.ignoreRoot; } t.ignoreSlow = true; t.ignoreRoot = true; }
            }

            // passive 39 or overflow and up: hostile projectiles close by turn into sparkles
            if (Passive(39, out _, out _) || stage >= 2)
            {
                // Removes hostile shots within 2.5 m plus the shot's size, leaving a small bolt
                // where each one was.
                foreach (var sh in MC_SceneCache.AllShots())
                    if (sh.Alive && (sh.position - p).magnitude <= 2.5f + sh.Size && !sh.IsFriendly(data.team))
                    {
                        MC_MobKit.RainbowBolt(sh.position, sh.position + Random.onUnitSphere * 0.7f, 0.04f);
                        sh.Kill();
                    }
            }

            // the rock ring circles the body, bobbing up and down, faster with each stage
            for (int i = 0; i < rocks.Count; i++)
            {
                if (rocks[i] == null) continue;
                // Angles are in degrees and spread evenly across the ring. At stage 2, rock 5
                // turns at 40 + 50 + 30 = 120°/s on a radius of 2.2 + 0.7 + 1.0 = 3.9 m.
                float ang = Time.time * (40.0f + stage * 25.0f + (i % 3) * 15.0f) + i * (360.0f / rocks.Count);
                float rad = 2.2f + (i % 4) * 0.7f + stage * 0.5f;
                float bob = 0.5f + (i % 5) * 0.5f + Mathf.Sin(Time.time * 2.0f + i) * 0.3f;
                rocks[i].transform.position = p + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * rad
                    + Vector3.up * bob;
                rocks[i].transform.Rotate(40.0f * dt, 70.0f * dt, 0.0f);
            }

            // continuous outward shockwave (throws bodies, scaled by stage)
            if (Time.time >= nextWave)
            {
                // Waves come every 1.85 s at stage 1, 1.5 s at 2, 1.15 s at 3 and 0.8 s in the
                // unknown.
                nextWave = Time.time + Mathf.Max(0.6f, 2.2f - stage * 0.35f);
                float r = 4.0f + stage * 1.5f;
                // Damage is max(20, 30% of the context amount) per stage, or 30 per stage with no
                // context. A 200 amount at stage 3 deals 60 × 3 = 180.
                float dmg = (ctx != null ? Mathf.Max(20.0f, ctx.amount * 0.3f) : 30.0f) * stage;
                MC_FxPlus.Shockwave(MC_PFx.Ground(p), 0.3f, r, Colour(stage), 0.5f);
                foreach (var u in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(u) || u == data) continue;
                    if ((u.mainRig.position - p).magnitude > r) continue;
                    // Below the unknown, teammates inside the radius are left alone.
                    if (u.team != data.team || (stage >= 4 && unknownHitsAllies)) // the unknown swings at everyone
                    {
                        MC_PFx.Damage(u, dmg, MC_AnimeKit.Flat(u.mainRig.position - p), data.unit);
                        // The push is outward on the flat plane, at 6 + 3×stage plus 3 upward.
                        MC_UnitOps.Impulse(u, MC_AnimeKit.Flat(u.mainRig.position - p).normalized * (6.0f + stage * 3.0f) + Vector3.up * 3.0f);
                    }
                }
            }

            // lightning around the body: rage flickers, higher stages crackle faster and wider
            if (stage >= 1 && Time.time >= nextBolt)
            {
                // Stage 1 flickers every 0.15–0.3 s; higher stages use 0.5 − 0.1×stage, so 0.3,
                // 0.2 and 0.1 s.
                nextBolt = Time.time + (stage == 1 ? Random.Range(0.15f, 0.30f) : Mathf.Max(0.08f, 0.5f - stage * 0.1f));
                MC_MobKit.RainbowBolt(p + Vector3.up * 0.3f, p + Vector3.up * 0.3f + Random.onUnitSphere * (stage == 1 ? 1.5f : 2.0f + stage), stage == 1 ? 0.05f : 0.05f + stage * 0.02f);
                // From the explosion up, each bolt also lifts debris somewhere within 6 m.
                if (stage >= 3) MC_Feel.RaiseDebris(MC_PFx.Ground(p + Random.insideUnitSphere * 6.0f), 0.4f, 0.8f, 4);
            }

            // The stage moves, the unknown's march and its erasing are revamped-only.
            if (revamped) Revamp(p);
        }

        /// <summary>
        /// Also pushed back by SetStage on a rising spectacle and by Begin.
        /// </summary>
        private float nextMove;         // the revamped stage moves' own pace
        /// <summary>
        /// Zero means no direction yet; SetStage resets it below stage 4, so each unknown picks its
        /// own line.
        /// </summary>
        Vector3 walkDir;                // the unknown's fixed march toward the enemy
        private float nextInk;
        private float nextAim;

        void EndMono()
        {
            // Fades over 1 s, and dropping the reference lets a later stage 4 make a new one.
            if (mono != null) { mono.End(1.0f); mono = null; }
        }

        void Revamp(Vector3 p)
        {
            // Frozen or possessed mobs are neither moved nor pushed.
            bool locked = MC_Freeze.IsFrozen(data) || MC_PossessKeys.IsPossessed(data.unit); // a frozen or possessed mob stays put
            bool hold = transitioning || Time.unscaledTime <= cinematicUntil; // nothing moves during a stage cinematic

            if (autoMoves && ctx != null && Time.time >= nextMove && !hold)
            {
                // A blocked move is retried after 0.5 s instead of waiting a whole move interval.
                if (locked || MC_Activity.Busy(data)) nextMove = Time.time + 0.5f; // locked or mid-action: try again shortly
                else
                {
                    nextMove = Time.time + Mathf.Max(1.5f, moveEvery) * Random.Range(0.8f, 1.2f);
                    MC_MobRevamp.StageMove(ctx, stage);
                }
            }

            if (stage < 4 || !unknownWalks) return;
            // The march picks a direction once and re-aims every 3 s. It only turns when the fresh
            // direction points more than 90° away, so the line holds unless the foes end up
            // behind.
            if (walkDir == Vector3.zero) { walkDir = MC_MobRevamp.TowardFoes(data); nextAim = Time.time + 3f; }
            if (Time.time >= nextAim) { nextAim = Time.time + 3f; var fresh = MC_MobRevamp.TowardFoes(data); if (Vector3.Dot(fresh, walkDir) < 0f) walkDir = fresh; }
            if (!locked && !hold)
            {
                // keep the march going: push until the speed along the walk reaches 3.5
                float aligned = Vector3.Dot(MC_AnimeKit.Flat(data.mainRig.velocity), walkDir);
                // Speed along the line is topped up toward 3.5. At 1.0 the push is 2.5 × 8 = 20;
                // standing still it is capped at 22.
                if (aligned < 3.5f) MC_PFx.Push(data, walkDir * Mathf.Min(22f, (3.5f - aligned) * 8f));
            }
            if (Time.time < nextErase) return;
            // Erasing runs every 0.3 s, hitting foes within 2.8 m.
            nextErase = Time.time + 0.3f;
            foreach (var u in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(u) || u == data || u.team == data.team) continue;
                if ((u.mainRig.position - p).magnitude > 2.8f) continue;
                // Foes with 400 or less max health take their current health plus 99999, which is
                // more than they have left.
                if (u.maxHealth <= 400f)
                {
                    // the unknown erases light foes outright
                    MC_MobKit.Watercolour(u.mainRig.position, 1f, 0.8f);
                    MC_FxPlus.Glow(u.mainRig.position, Color.white, 2.0f, 0.3f, true);
                    MC_PFx.Damage(u, u.health + 99999f, walkDir, data.unit);
                }
                else
                {
                    // heavier foes take a hit and are thrown sideways
                    MC_PFx.Damage(u, 60.0f, walkDir, data.unit);
                    // Heavier foes take 60 damage and a 9-unit shove to a random side of the walk
                    // direction, plus 4 upward.
                    MC_UnitOps.Impulse(u, Vector3.Cross(Vector3.up, walkDir) * (Random.value < 0.5f ? 9.0f : -9.0f) + Vector3.up * 4.0f);
                }
            }
        }


        // The unknown's 99,999% cinematic: the announcement with the volume dipped, then the
        // white flash, the inversion sphere, and a strengthened "???%" ability.
        IEnumerator Unknown()
        {
            cinematicText = "99,999%";
            // The "99,999%" text is held for 1.6 unscaled seconds; the second text reuses this
            // window, so "???%" shows for the remaining 0.7 s.
            cinematicUntil = Time.unscaledTime + 1.6f;

            float v = AudioListener.volume;
            if (MC_SeriesLook.Cinematic) { MC_CamShake.FovPunch(-10.0f, 1.4f); MC_Letterbox.Show(2.5f); }
            if (dippedVolume < 0) dippedVolume = v;
            // The volume drops to 15% of the saved level for 0.9 real seconds and is restored at
            // once afterwards.
            AudioListener.volume = dippedVolume * 0.15f;
            yield return new WaitForSecondsRealtime(0.9f);
            cinematicText = "???%";
            RestoreVolume();
            // Stops if the rage ended or dropped out of the unknown during the pause; the volume
            // is already restored by then.
            if (ended || stage < 4 || !MC_PFx.Alive(data)) yield break;

            var p = data.mainRig.position;
            MC_CombatHud.Flash(Color.white, 0.8f, 0.4f);
            if (MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true)) MC_InvertSphere.Make(p, 40.0f, 0.06f, 0.2f);

            // The ability is found by name in the catalog; if it is missing, or there is no
            // context, only the flash and sphere play.
            int unknown = System.Array.FindIndex(MC_AbilityCatalog.Actions, x => x.Name == "???%");
            if (ctx != null && unknown >= 0)
            {
                var c = ctx.With(MC_AbilityCatalog.Actions[unknown]);
                // The strengthened cast deals at least 4× the context amount (minimum 250) over at
                // least 10 m for 12 s.
                c.amount = Mathf.Max(ctx.amount * 4f, 250f);
                c.radius = Mathf.Max(10f, ctx.radius);
                c.duration = 12f;
                MC_AbilityKit.Runner.StartCoroutine(MC_MobKit.Unknown(c, true));
            }
        }

        public static void RestoreVolume()
        {
            // Restores only once per dip and resets the marker, so later calls do nothing until
            // the next dip.
            if (dippedVolume >= 0)
            {
                AudioListener.volume = dippedVolume;
                dippedVolume = -1f;
            }
        }

        private void OnDestroy()
        {
            // A component removed without Finish still tears down its effects quietly, with no
            // collapse or exhaustion.
            if (!ended) Finish(true);
        }

        // Ends the rage: the look and rocks go, borrowed flags are restored, the meter hides,
        // and unless quiet the mob collapses or is left exhausted
        void Finish() { Finish(false); }
        void Finish(bool quiet)
        {
            // Repeated calls do nothing after the first.
            if (ended) return;
            ended = true;
            transitioning = false;
            // An unknown cinematic cut short must not leave the listener volume dipped.
            RestoreVolume();
            EndMono();
            // Clearing the cinematic window hides any on-screen text at once and stops OnGUI from
            // drawing.
            cinematicUntil = 0;
            cinematicText = null;
            EndSky();
            // A normal end fades the look; a quiet one destroys it at once.
            ClearLook(!quiet, quiet);
            foreach (var r in rocks) if (r != null)
                {
                    if (!quiet) MC_Rocks.Burst(r.transform.position, 3, 3f, r.transform.localScale.x * 0.3f);
                    Destroy(r);
                }
            rocks.Clear();
            var f = data != null && data.unit != null ? data.unit.GetComponent<MC_TimedBuff>() : null;
            // Only restored when Tick changed them; otherwise the buff's flags are left alone.
            if (f != null && flagsSaved) { f.ignoreSlow = hadIgnoreSlow; f.ignoreRoot = hadIgnoreRoot; }
            if (counter != null) counter.Hide();
            // Quiet callers destroy the component themselves, so the delayed Destroy below is also
            // skipped.
            if (quiet) return; // battle end / scene change: no exhaustion afterwards
            if (MC_PFx.Alive(data))
            {
                // a mob that reached the unknown collapses; otherwise he may be left exhausted
                float sec = exhaustSeconds;
                bool long_ = exhaustAtEnd;
                // A revamped unknown ends in a collapse of at least 3 s, with a downward shove and
                // smoke.
                if (revamped && collapseAtEnd && reachedUnknown)
                {
                    sec = Mathf.Max(3.0f, exhaustSeconds);
                    MC_TimedBuff.For(data)?.Set("mc_collapse", 0.02f, -0.9f, -0.5f, sec);
                    MC_UnitOps.Impulse(data, Vector3.down * 6f + MC_AnimeKit.Flat(Random.insideUnitSphere) * 1.5f);
                    MC_FloatText.Show(data.mainRig.transform, "COLLAPSED", new Color(0.7f, 0.75f, 0.85f));
                    MC_FxRework.Smoke(data.mainRig.position, new Color(0.85f, 0.85f, 0.9f, 0.5f), 2.5f, 1.0f, 18);
                    long_ = false; // the collapse replaces the exhaustion
                }
                // Passive 44 forces the exhaustion with its second value as the length, at least 1
                // s, even after a collapse, so both can apply.
                if (Passive(44, out _, out var len)) { long_ = true; sec = Mathf.Max(1f, len); }
                if (long_)
                {
                    MC_TimedBuff.For(data)?.Set("mc_exhausted", 0.4f, -0.6f, -0.2f, sec); // slower and weaker for a while
                    MC_FloatText.Show(data.mainRig.transform, "EXHAUSTED", new Color(0.7f, 0.75f, 0.85f));
                    MC_FxRework.Smoke(data.mainRig.position, new Color(0.85f, 0.85f, 0.9f, 0.5f), 2.0f, 0.8f, 15);
                }
            }
            // The short delay leaves this frame's calls to finish before the component goes.
            Destroy(this, 0.1f);
        }

        #region Cinematic overlay
        string cinematicText;
        /// <summary>
        /// Unscaled time until the big text stops drawing; Update and Climb also hold the climb
        /// until it passes.
        /// </summary>
        float cinematicUntil;
        float stageSince;                       // when the current stage began
        /// <summary>
        /// Set only by StepUp; while true no other StepUp starts and neither meter climbs.
        /// </summary>
        bool transitioning;
        /// <summary>
        /// Shared by every rage; it is created once and resized each draw.
        /// </summary>
        static GUIStyle bigStyle;

        void OnGUI()
        {
            // Nothing is drawn outside the cinematic window or without text.
            if (Time.unscaledTime > cinematicUntil || string.IsNullOrEmpty(cinematicText)) return;
            if (bigStyle == null)
                bigStyle = new GUIStyle { fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter };
            // Sizes are based on a 1080-pixel-high screen: 220 px text and up to 12 px of jitter
            // at 1080, scaled to the current height.
            float scale = Screen.height / 1080f;
            bigStyle.fontSize = Mathf.RoundToInt(220 * scale);
            // the text jitters each frame, with a drop shadow behind it
            float jitter = 12f * scale;
            var off = new Rect(Random.Range(-jitter, jitter), Random.Range(-jitter, jitter), Screen.width, Screen.height);
            bigStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            // A black shadow at 80% opacity is drawn 8 px down and right of the jittered text.
            GUI.Label(new Rect(off.x + 8f, off.y + 8f, off.width, off.height), cinematicText, bigStyle);
            // The unknown's text stays white; stage names cycle through the hues 1.5 times a
            // second.
            bigStyle.normal.textColor = cinematicText == "???%"
                ? Color.white
                : Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 1.5f, 1f), 0.6f, 1f);
            GUI.Label(off, cinematicText, bigStyle);
        }
        #endregion
    }
}
