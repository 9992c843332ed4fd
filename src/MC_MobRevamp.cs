/*
 * Defines one character's move table and runs its moves. Run checks that an action belongs to
 * Entries, applies the rage-stage gate through MC_MobRage.Allows, and starts most moves as
 * coroutines on the shared kit runner R. StageMove lets the character act on its own: it picks a
 * move from a stage pool, avoids repeating the last pick stored in lastAuto, scales its amount and
 * runs it. Hit and Died are engine hooks: Hit stamps lastDealt, which HoldingBack reads, and feeds
 * the rage; Died may start the crumple effect. Most moves run over several frames and re-check
 * that the caster is alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    /// <summary>Moves for the revamped Mob Psycho character.</summary>
    public static class MC_MobRevamp
    {
        /// <summary>
        /// Passed as the second argument to MC_AnimeKit.A for every entry built by A.
        /// </summary>
        const string MP = "Mob Psycho";
        /// <summary>
        /// Read again from MC_AbilityKit.Runner on each access; every coroutine this class starts,
        /// including throws and pebbles started from inside other moves, is started on it.
        /// </summary>
        private static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// Forwards to MC_AnimeKit.A with the name constant filled in; labels left null and values
        /// left zero are simply unused fields, so Spoon Bend sets only amount 30 and radius 15.
        /// </summary>
        static AbAction A(string name, AbAim aim, string desc, string amountLabel = null,
            float amount = 0f, string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f, string countLabel = null,
            int count = 0)
            => MC_AnimeKit.A(name, MP, aim, desc, amountLabel, amount, radiusLabel, radius,
                durationLabel, duration, countLabel, count);

        /// <summary>
        /// Colour for the stage-gated moves; Calm below is used only by Spoon Bend and Psychic
        /// Hold, while Lances, Spirit Crush and Breaking Reality use fixed colours.
        /// </summary>
        static Color Rage(MC_AbilityCtx c) => MC_AnimeKit.Col(c, MC_MobRage.Red);

        static Color Calm(MC_AbilityCtx c) => MC_AnimeKit.Col(c, MC_MobKit.Psychic);

        /// <summary>
        /// Stage gate used by Run; the stage numbers match the "Rage stage N+" wording in the
        /// Entries descriptions.
        /// </summary>
        static bool Need(MC_AbilityCtx c, int stage) => MC_MobRage.Allows(c, stage);

        static Vector3 Flat(Vector3 v) => MC_AnimeKit.Flat(v);

        /// <summary>
        /// All damage dealt in this class goes through Hurt, and most enemy searches go through
        /// Foes; TowardFoes scans MC_PFx.Units directly instead.
        /// </summary>
        static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
            => MC_AnimeKit.Hurt(c, d, dmg, push, up);

        static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r)
            => MC_AnimeKit.Foes(c, at, r);

        /// <summary>
        /// Fifteen entries. The Name strings must match the case labels in Run exactly, or the move
        /// falls to default. Some fields are reused: Planet Crack's count is its width in metres,
        /// and Dimple's count is the seconds between possessions.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            A("Mob 100%", AbAim.Self, "Revamped. The counter climbs to 100% (much faster when it takes hits without hitting back). Rage climbs on through 100% Rage, Overflow, Explosion and ???%: each stage lasts much longer, gets its own moment, and Mob fights with that stage's moves on its own. In ???% it walks forward unaware while the world loses its colour, then collapses. Mob 100% (Classic) is the old meter.",
                "Pressure wave damage", 40f, durationLabel: "Lasts (s)", duration: 15f),
            A("Spoon Bend", AbAim.Target, "A tiny, precise psychic twist: the target's weapon is bent out of its hands.",
                "Damage", 30f, "Range (m)", 15f),
            A("Psychic Hold", AbAim.Self, "Every enemy around is pinned in the air where it stands, unhurt: Mob doesn't want to fight.",
                radiusLabel: "Radius (m)", radius: 7f, durationLabel: "Held for (s)", duration: 3f),
            A("Body Improvement Club", AbAim.Self, "It runs, sweats and pushes through: faster, tougher, hard to knock over, and slowly catches its breath (heals) for a while.",
                "Damage taken reduced by (%)", 30f, durationLabel: "Lasts (s)", duration: 8f),
            A("Dimple", AbAim.Self, "Dimple, a little green spirit, floats around it and now and then possesses an enemy, which fights for this side for a few seconds.",
                radiusLabel: "Range (m)", radius: 12f, durationLabel: "Possession lasts (s)", duration: 4f,
                countLabel: "Seconds between possessions", count: 10),
            A("Psychic Grasp", AbAim.Target, "Rage stage 1+. Grabs an enemy with an invisible hand and swings it around like a flail, smashing everyone it passes, then hurls it.",
                "Damage", 120f, "Swing radius (m)", 3.5f, "Swings for (s)", 1.6f),
            A("Telekinetic Shield Wall", AbAim.Self, "Rage stage 1+. A spinning wall of psychic foil in front of it stops shots dead and sends their force back at the shooters.",
                "Reflected damage", 60f, "Width (m)", 6f, "Lasts (s)", 5f),
            A("Aura Spike", AbAim.Self, "Rage stage 1+. A crown of psychic spikes erupts from the ground around it, launching everything close.",
                "Damage", 140f, "Radius (m)", 6f, countLabel: "Spikes", count: 12),
            A("Rainbow Lightning Lance", AbAim.Target, "Rage stage 2+. Three rainbow lances at once, each branching into chain lightning between the enemies it passes.",
                "Damage", 160f, "Chain range (m)", 6f, countLabel: "Lances", count: 3),
            A("Uproot", AbAim.Target, "Rage stage 2+. Rips trees and boulders out of the ground around it and throws them at the enemy.",
                "Damage per throw", 120f, "Range (m)", 30f, countLabel: "Things uprooted", count: 4),
            A("Levitation", AbAim.Self, "Rage stage 2+. It floats above the ground, hard to reach and tougher, flinging stones down at anything near.",
                "Damage taken reduced by (%)", 40f, "Stone range (m)", 15f, "Lasts (s)", 8f),
            A("Psychic Rain", AbAim.Self, "Rage stage 3+. A shimmering dome spreads over the battlefield and psychic shards rain down out of it.",
                "Damage per shard", 50f, "Radius (m)", 18f, "Lasts (s)", 5f, "Shards", 40),
            A("Spirit Crush", AbAim.Target, "Rage stage 3+. The spirits of the enemies around the target are pulled half out of their bodies and crushed.",
                "Damage per second", 60f, "Radius (m)", 8f, "Lasts (s)", 4f),
            A("Planet Crack", AbAim.Target, "Rage stage 3+. A fault line splits the ground from its feet across the arena, launching everything along it.",
                "Damage", 250f, "Length (m)", 45f, countLabel: "Width (m)", count: 3),
            A("Breaking Reality", AbAim.Self, "Rage stage 4 (???). A white-out and the world loses its colour: pulses of nothing erase weaker enemies and tear into the rest.",
                "Erases up to max health / damage", 400f, "Radius (m)", 18f, "Lasts (s)", 4f),
        };

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Only actions that Array.IndexOf finds in Entries get past this point; anything else
            // is left for other handlers by returning false.
            if (Array.IndexOf(Entries, a) < 0) return false;
            switch (a.Name)
            {
                case "Spoon Bend": SpoonBend(c); break;
                case "Psychic Hold": Hold(c); break;
                case "Body Improvement Club": R.StartCoroutine(BodyClub(c)); break;
                case "Dimple": MC_Dimple.Summon(c); break;
                // When the stage gate refuses, nothing runs, yet control still reaches the final
                // return true, so the caller sees the action as handled.
                case "Psychic Grasp": if (Need(c, 1)) R.StartCoroutine(Grasp(c)); break;
                case "Telekinetic Shield Wall": if (Need(c, 1)) R.StartCoroutine(ShieldWall(c)); break;
                case "Aura Spike": if (Need(c, 1)) R.StartCoroutine(AuraSpike(c)); break;
                case "Rainbow Lightning Lance": if (Need(c, 2)) R.StartCoroutine(Lances(c)); break;
                case "Uproot": if (Need(c, 2)) R.StartCoroutine(Uproot(c)); break;
                case "Levitation": if (Need(c, 2)) R.StartCoroutine(Levitate(c)); break;
                case "Psychic Rain": if (Need(c, 3)) R.StartCoroutine(Rain(c)); break;
                case "Spirit Crush": if (Need(c, 3)) R.StartCoroutine(SpiritCrush(c)); break;
                case "Planet Crack": if (Need(c, 3)) R.StartCoroutine(PlanetCrack(c)); break;
                case "Breaking Reality": if (Need(c, 4)) R.StartCoroutine(BreakingReality(c)); break;
                // This branch also catches "Mob 100%", which is listed in Entries but has no case,
                // so Run returns false for it.
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// The character moving on its own: with enemies near, it picks one of
        /// its stage's moves and uses it.
        /// </summary>
        public static void StageMove(MC_AbilityCtx ctx, int stage)
        {
            // The move is skipped when the unit is null or dead, or when no enemy is within 25 m;
            // the list from Foes is built only for its count.
            if (ctx == null || !MC_PFx.Alive(ctx.data) || Foes(ctx, ctx.Pos, 25f).Count == 0) return;

            var rage = MC_MobRage.Of(ctx.data);
            // With no rage component the emotion argument is 0, so the pool depends on the stage
            // alone.
            string[] pool = MC_MobMoves.Pool(stage, rage != null ? rage.emotion : 0);
            if (pool.Length == 0) return;
            // Never the same one twice running.
            string last;
            // For a unit with no earlier pick, TryGetValue leaves last null, so any pick is
            // accepted.
            lastAuto.TryGetValue(ctx.data, out last);
            string pick = pool[UnityEngine.Random.Range(0, pool.Length)];
            // Repeats are stepped past by taking the next pool slot: pool {A, B, C} with last = B
            // and pick = B gives index (1 + 1) % 3 = 2, so C. A single-move pool may repeat.
            if (pick == last && pool.Length > 1)
                pick = pool[(Array.IndexOf(pool, pick) + 1) % pool.Length];
            // Recorded before the catalog lookup, so a name missing from the catalog still becomes
            // the "last" pick.
            lastAuto[ctx.data] = pick;

            // The pool holds names; the action itself comes from MC_AbilityCatalog.Actions, and a
            // name that is not there makes the whole auto move a no-op.
            int i = Array.FindIndex(MC_AbilityCatalog.Actions, x => x.Name == pick);
            if (i < 0) return;
            AbAction action = MC_AbilityCatalog.Actions[i];

            // With copies the context for the chosen action; the next line multiplies its amount
            // by 1 + 0.15 × stage, so at stage 2 an amount of 40 becomes 52.
            MC_AbilityCtx aim = ctx.With(action);
            aim.amount = aim.amount * (1f + 0.15f * stage);  // the auto move hits a little
                                                             // harder as the stages climb
            MC_AnimeKit.RunNow(aim, action);
        }

        /// <summary>Flat direction toward the middle of the enemies, or ahead when there are none.</summary>
        public static Vector3 TowardFoes(DataHandler me)
        {
            // Averages the positions of all living units on other teams; n counts them, so the
            // division happens only when at least one was found.
            var sum = Vector3.zero; int n = 0;
            foreach (var d in MC_PFx.Units())
                if (MC_PFx.Alive(d) && d.team != me.team) { sum += d.mainRig.position; n++; }
            var dir = n > 0 ? Flat(sum / n - me.mainRig.position)
                            : Flat(me.mainRig.transform.forward);
            // A vector shorter than 0.1 (squared length 0.01) is not normalized; world forward is
            // returned instead.
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
        }

        /// <summary>True when this unit has dealt no damage in the last three seconds.</summary>
        public static bool HoldingBack(DataHandler me)
            => !lastDealt.TryGetValue(me, out var t) || Time.time - t > 3f;
        /// <summary>
        /// Written by Hit for every damager and read by HoldingBack: a unit never recorded counts
        /// as holding back, and one last recorded at t = 10 s holds back again from t &gt; 13 s.
        /// </summary>
        static readonly Dictionary<DataHandler, float> lastDealt
            = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// The last auto pick per unit, read and written only by StageMove; both dictionaries are
        /// the objects returned by MC_BattleReset.Track.
        /// </summary>
        static readonly Dictionary<DataHandler, string> lastAuto
            = MC_BattleReset.Track(new Dictionary<DataHandler, string>());

        /// <summary>Damage dealt (engine hook): remembers when, and feeds the rage.</summary>
        public static void Hit(DataHandler victim, Unit damager, int kind, float lost)
        {
            // Zero or negative loss and damage without a known damager are ignored, so they
            // neither reset the holding-back timer nor feed the rage.
            if (damager == null || damager.data == null || lost <= 0f) return;
            // Stamped for any damager, not only for units that carry a rage component.
            lastDealt[damager.data] = Time.time;
            var rage = MC_MobRage.Of(damager.data);
            // Rage is fed the amount lost only while it is active and marked revamped.
            if (rage != null && rage.Active && rage.revamped) rage.Fought(lost);
        }

        /// <summary>A death (engine hook): if this was Mob's kill, it crumples the body.</summary>
        public static void Died(DataHandler victim, Unit killer)
        {
            if (victim == null || killer == null || killer.data == null || victim.allRigs == null) return;
            var rage = MC_MobRage.Of(killer.data);
            // The crumple plays only for a revamped, active rage that also has killFx set.
            if (rage == null || !rage.Active || !rage.revamped || !rage.killFx) return;
            // The colour is fixed from the stage at the moment of the kill.
            R.StartCoroutine(Crumple(victim, rage.Colour(rage.stage)));
        }

        /// <summary>The whole body drawn inward, squeezed and popped (~0.9 s).</summary>
        static IEnumerator Crumple(DataHandler d, Color col)
        {
            // Every rig is pulled toward a point 3.5 m above the main rig as it was when the
            // effect started.
            if (d.mainRig == null) yield break;
            var point = d.mainRig.position + Vector3.up * 3.5f;
            float t0 = Time.time;
            // Stops after 0.9 s, or as soon as the body or its rig lists are gone; the pop below
            // uses the cached point, so it plays either way.
            while (Time.time < t0 + 0.9f && d != null && d.mainRig != null
                && d.allRigs != null && d.allRigs.AllRigs != null)
            {
                // For the first 0.45 s the pull gain is 3, after that 9.
                bool squeeze = Time.time > t0 + 0.45f;
                foreach (var rig in d.allRigs.AllRigs)
                {
                    if (rig == null) continue;
                    var pull = point - rig.position;
                    // Each frame, velocity moves a quarter of the way toward pull × gain: a rig 2
                    // m below the point aims at 6 m/s upward, then 18 m/s in the squeeze.
                    rig.velocity = Vector3.Lerp(rig.velocity,
                        pull * (squeeze ? 9f : 3f), 0.25f);
                }
                // On roughly 30% of frames a short bolt flickers around the point.
                if (UnityEngine.Random.value < 0.3f)
                    MC_MobKit.RainbowBolt(point,
                        point + UnityEngine.Random.onUnitSphere * 1.5f, 0.04f);
                yield return null;
            }
            // pop: colour burst, debris, ring
            MC_MobKit.Watercolour(point, 1.4f, 1f);
            MC_FxPlus.Glow(point, col, 2f, 0.3f, true);
            MC_Waves.Ring(point, 2.5f, 0.3f, 0.05f);
            MC_Rocks.Burst(point, 4, 5f, 0.12f);
        }

        // --- the moves -------------------------------------------------------

        static void SpoonBend(MC_AbilityCtx c)
        {
            // Aim range is c.radius (15 m by default) but never less than 5 m.
            var tgt = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
            if (tgt == null || tgt.unit == null) return;
            Color col = Calm(c);
            MC_MobKit.RainbowBolt(c.Pos + Vector3.up * 0.5f, tgt.mainRig.position, 0.025f);
            MC_FxRework.Ring(tgt.mainRig.position, Vector3.up, col, 0.2f, 0.9f, 0.4f);
            // Bend one held item out of its hands; it drops where it stood.
            bool bent = false; var rigs = tgt.unit.GetComponentsInChildren<Holdable>();
            // Only the first held item found is released, then the loop breaks.
            foreach (var h in rigs)
                if (h.held)
                {
                    MC_FxPlus.Glow(h.transform.position, col, 1.2f, 0.35f, true);
                    h.LetGoOfall(); bent = true; break;
                }
            // The floating text shows whether anything was actually released.
            MC_FloatText.Show(tgt.mainRig.transform, bent ? "BENT!" : "*bend*", col);
            // Damage lands whether or not an item was bent, with no push.
            Hurt(c, tgt, c.amount, Vector3.zero);
        }

        /// <summary>
        /// Mob doesn't want to hurt anyone: everything in the radius is pinned in the
        /// air where it stands, and held there for a few seconds.
        /// </summary>
        static void Hold(MC_AbilityCtx c)
        {
            Color col = Calm(c);
            // Hold time is floored at 0.5 s; this move deals no damage.
            float secs = Mathf.Max(0.5f, c.duration);
            MC_FloatText.Show(c.data.mainRig.transform, "please stop...", col);
            MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, col, 0.5f, c.radius, 0.6f);
            MC_Waves.Ring(c.Pos, c.radius, 0.4f, 0.06f);
            foreach (var d in Foes(c, c.Pos, c.radius))
            {
                var tb = MC_TimedBuff.For(d);                   // holds them back a touch
                // Units without a timed-buff component skip the buff, but they are still lifted,
                // tinted and linked by a bolt.
                tb?.Set("mc_psyhold", 0.05f, -0.9f, 0f, secs);
                MC_Hover.For(d, secs);                          // up, and kept there
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.55f, 0.7f, 1f), secs, 0.3f, 4f, 0.3f));
                MC_MobKit.RainbowBolt(c.Pos, d.mainRig.position, 0.025f);
            }
        }

        static IEnumerator BodyClub(MC_AbilityCtx c)
        {
            // Duration is floored at 1 s.
            float secs = Mathf.Max(1f, c.duration);
            MC_TimedBuff.For(c.data)?.Set("mc_bodyclub", 1.35f, 0.1f,
                Mathf.Clamp01(c.amount / 100f), secs);   // sturdier
            MC_FloatText.Show(c.data.mainRig.transform, "UOOOOH!", new Color(1f, 0.9f, 0.6f));
            float end = Time.time + secs;
            // Streaks every 0.3 s until the time runs out or the unit dies; the buff was set once
            // above, so it is not cut short here.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                MC_FxPlus.Streaks(c.Pos + Vector3.up * 0.6f,
                    new Color(0.7f, 0.85f, 1f, 0.8f), 3, 2f, 0.4f, 0.05f, 1.5f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        static IEnumerator Grasp(MC_AbilityCtx c)
        {
            // The target is searched within a fixed 30 m; c.radius is the swing radius, not the
            // aim range.
            var tgt = MC_AnimeKit.Target(c, 30f);
            if (tgt == null) yield break;
            Color col = Rage(c);
            // Floors: at least 0.8 s of swinging and a 2 m reach.
            float secs = Mathf.Max(0.8f, c.duration), reach = Mathf.Max(2f, c.radius);
            MC_Banner.Show("PSYCHIC GRASP", col);
            // The lifted look lasts 0.3 s longer than the swing.
            MC_SeriesLook.Lifted(tgt, secs + 0.3f);             // wrapped in light
            // Each bystander is struck at most once per grasp, however many times the target
            // passes it.
            var hit = new HashSet<DataHandler>();
            // The starting angle is the target's bearing from the caster, so the swing starts
            // where the target stands.
            float ang = Vector3.SignedAngle(Vector3.forward, Flat(tgt.mainRig.position - c.Pos), Vector3.up);
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(tgt) && MC_PFx.Alive(c.data))
            {
                // 540 degrees per second: the default 1.6 s gives 864 degrees, about 2.4 turns.
                ang += 540f * Time.deltaTime;                   // the whirl
                // The ring point orbits the caster's current position at reach distance, 1.5 m up,
                // so the orbit follows the caster as it moves.
                var ring = c.Pos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * reach
                           + Vector3.up * 1.5f;
                // Hover is renewed for 0.2 s every frame; once the loop ends it runs out by
                // itself.
                MC_Hover.For(tgt, 0.2f);
                // Half the gap to the ring point is passed each frame, so the target trails behind
                // the point instead of snapping onto it.
                MC_UnitOps.Teleport(tgt, (ring - tgt.mainRig.position) * 0.5f);
                foreach (var d in Foes(c, tgt.mainRig.position, 1.8f))
                    if (d != tgt && hit.Add(d))
                    {
                        // Bystanders take half the amount and are pushed outward from the caster
                        // with an upward push of 4.
                        Hurt(c, d, c.amount * 0.5f, Flat(d.mainRig.position - c.Pos) * 14f, 4f);
                        MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 1.8f, col, 0.3f);
                    }
                if (UnityEngine.Random.value < 0.3f) MC_MobKit.RainbowBolt(c.Pos, tgt.mainRig.position, 0.04f);
                yield return null;
            }
            // If the target died during the swing there is no throw and no final hit.
            if (!MC_PFx.Alive(tgt)) yield break;
            DataHandler other = null;
            // The throw aims at the first other enemy within 25 m in the order Foes returns.
            foreach (var d in Foes(c, c.Pos, 25f)) if (d != tgt) { other = d; break; }
            // Direction from the target to that enemy, not flattened; with no other enemy it falls
            // back to the caster's forward.
            var dir = other != null ? (other.mainRig.position - tgt.mainRig.position).normalized
                                    : c.Forward;
            // Launched with 30 along the direction plus 6 up, then the full amount is dealt.
            MC_UnitOps.Impulse(tgt, dir * 30f + Vector3.up * 6f);
            Hurt(c, tgt, c.amount, dir * 10f);
            MC_SeriesLook.Impact(c, tgt.mainRig.position, dir, col, MC_Element.Quake, 1.1f);
        }

        static IEnumerator ShieldWall(MC_AbilityCtx c)
        {
            // col is the foil of the wall; warn, the rage colour, is used only for the text.
            Color col = new Color(0.85f, 0.9f, 1f), warn = Rage(c);
            float secs = Mathf.Max(0.5f, c.duration);
            float width = Mathf.Max(2f, c.radius);
            // Piece count is width × 1.3, rounded and clamped to 4..14: a width of 6 gives 7.8, so
            // 8 pieces.
            int shards = Mathf.Clamp(Mathf.RoundToInt(width * 1.3f), 4, 14);
            var pieces = new List<GameObject>();
            for (int i = 0; i < shards; i++)
                pieces.Add(MC_SeriesLook.Model.Box(col, new Vector3(0.55f, 1.3f, 0.06f), secs + 0.2f));
            MC_FloatText.Show(c.data.mainRig.transform, "STAY BACK", warn);
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Basis vectors are rebuilt every frame, so the wall turns with the caster's
                // facing.
                var fwd = c.Forward;
                var right = Vector3.Cross(Vector3.up, fwd);
                // The wall's middle sits 2 m ahead of the caster and 0.4 m up.
                var mid = c.Pos + fwd * 2f + Vector3.up * 0.4f;
                for (int i = 0; i < pieces.Count; i++)      // the spinning wall itself
                    if (pieces[i] != null)
                    {
                        // Spreads the pieces evenly from -width/2 to +width/2: with 8 pieces and
                        // width 6, piece 0 sits at -3 and piece 7 at +3.
                        float off = (i / (float)Mathf.Max(1, pieces.Count - 1) - 0.5f) * width;
                        pieces[i].transform.position = mid + right * off
                            + Vector3.up * Mathf.Sin(Time.time * 4f + i) * 0.25f;
                        pieces[i].transform.rotation = Quaternion.LookRotation(fwd)
                            * Quaternion.Euler(0f, 0f, Time.time * 200f + i * 40f);
                    }
                // shots into the wall are flung back at their makers
                foreach (var shot in MC_ShotGuard.ThroughWall(mid, right, fwd,
                    width * 0.5f + 0.4f, 2f, 1.2f, c.data.team, 0.12f).ToArray())
                    if (shot.Alive)
                    {
                        // Each living shot caught by the wall is removed.
                        MC_MobKit.RainbowBolt(shot.position, shot.position + fwd * 3f, 0.05f);
                        shot.Kill();
                        // The reflected hit goes to whatever enemy MC_AnimeKit.Target picks within
                        // 30 m, which need not be the unit that fired the shot.
                        var foe = MC_AnimeKit.Target(c, 30f);
                        if (foe != null)
                        {
                            MC_MobKit.RainbowBolt(mid, foe.mainRig.position, 0.04f);
                            Hurt(c, foe, c.amount, Flat(foe.mainRig.position - c.Pos) * 6f);
                        }
                    }
                // Enemies within half a width of the middle and in front of the caster (positive
                // dot with forward) are pushed forward by 60 every frame.
                foreach (var d in Foes(c, mid, width * 0.5f))   // and held back
                    if (Vector3.Dot(d.mainRig.position - c.Pos, fwd) > 0f)
                        MC_PFx.Push(d, fwd * 60f);
                yield return null;
            }
            // Pieces are destroyed when the time runs out or the caster dies.
            foreach (var g in pieces) if (g != null) UnityEngine.Object.Destroy(g);
        }

        static IEnumerator AuraSpike(MC_AbilityCtx c)
        {
            Color col = Rage(c); float r = Mathf.Max(2f, c.radius);
            // Radius is floored at 2 m and the spike count is clamped to 6..24.
            int n = Mathf.Clamp(c.count, 6, 24);
            MC_SeriesLook.Charge(c, c.Pos, col, 0.25f, MC_Element.None);
            // The wind-up time comes from MC_AnimeKit.Charge with a 0.25 s base.
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.25f));
            // A caster that died during the wind-up cancels the move.
            if (!MC_PFx.Alive(c.data)) yield break;
            var ground = c.Feet;
            var spikes = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                // Spikes sit at equal angles; even ones at 0.45 r and odd ones at 0.75 r, so r = 6
                // puts them at 2.7 m and 4.5 m, alternating colour.
                var dir = Quaternion.AngleAxis(360f / n * i, Vector3.up) * Vector3.forward;
                var at = ground + dir * (r * 0.45f + (i % 2) * r * 0.3f);
                var g = MC_SeriesLook.Model.Box(i % 2 == 0 ? col : Color.white,
                    new Vector3(0.35f, 2.6f, 0.35f), 1.4f);
                g.transform.position = at;
                // Each spike leans outward along its own direction.
                g.transform.rotation = Quaternion.FromToRotation(
                    Vector3.up, (dir * 0.6f + Vector3.up).normalized);
                // Spikes start almost flat and are grown by the loop below.
                g.transform.localScale = new Vector3(1f, 0.01f, 1f);
                spikes.Add(g);
                MC_Rocks.Burst(at, 3, 5f, 0.15f);
            }
            // Damage to every enemy in the radius lands at once, before the spikes finish growing.
            foreach (var d in Foes(c, c.Pos, r))
                Hurt(c, d, c.amount,
                    Flat(d.mainRig.position - c.Pos) * 12f, 9f);
            MC_FxPlus.Shockwave(ground, 0.3f, r, col, 0.4f);
            MC_CamShake.Shake(0.2f, 0.3f);
            float t0 = Time.time;                           // they punch up out of the ground
            // Spikes grow over 0.15 s; the last loop sets full scale because the final frame's
            // fraction can fall short of 1.
            while (Time.time < t0 + 0.15f)
            {
                float f = (Time.time - t0) / 0.15f;
                foreach (var g in spikes)
                    if (g != null) g.transform.localScale = new Vector3(1f, Mathf.Max(0.01f, f), 1f);
                yield return null;
            }
            foreach (var g in spikes)
                if (g != null) g.transform.localScale = Vector3.one;
        }

        static IEnumerator Lances(MC_AbilityCtx c)
        {
            var tgt = MC_AnimeKit.Target(c, 60f);
            var dir = MC_AnimeKit.AimDir(c, tgt);
            // Lance count is clamped to 1..7; the target is searched within 60 m.
            int n = Mathf.Clamp(c.count, 1, 7);
            MC_Banner.Show("RAINBOW LIGHTNING", Color.white);
            MC_SeriesLook.Charge(c, c.Pos + dir + Vector3.up * 0.5f, Color.white, 0.5f, MC_Element.None);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.5f));
            if (!MC_PFx.Alive(c.data)) yield break;
            for (int i = 0; i < n; i++)                     // the lances fan out a little
            {
                // Lances fan out 8 degrees apart around dir: three lances aim at -8, 0 and +8
                // degrees.
                var aim = Quaternion.AngleAxis((i - (n - 1) * 0.5f) * 8f, Vector3.up) * dir;
                // Each beam runs as its own coroutine, coloured by hue i/n.
                R.StartCoroutine(MC_AnimeKit.Beam(c, aim, 50f, 1.4f, c.amount,
                    0f, 0.8f, Color.HSVToRGB(i / (float)n, 0.6f, 1f), 15f));
            }
            // chain lightning off whoever the lances hit
            var hit = new List<DataHandler>();
            // The chain start set is every enemy within 50 m inside a cone of 8 × n degrees (24
            // for three lances), taken right after the beams start rather than from what they
            // actually hit.
            foreach (var d in Foes(c, c.Pos, 50f))
                if (Vector3.Angle(Flat(d.mainRig.position - c.Pos), dir) < 8f * n) hit.Add(d);
            foreach (var d in hit)
            {
                // Enemies within the chain range of a listed enemy, and not listed themselves,
                // take 40% of the amount; one near two listed enemies is struck twice.
                foreach (var e in Foes(c, d.mainRig.position, Mathf.Max(2f, c.radius)))
                    if (e != d && !hit.Contains(e))
                    {
                        MC_Vfx.Lightning(d.mainRig.position, e.mainRig.position,
                            Color.HSVToRGB(UnityEngine.Random.value, 0.5f, 1f), 0.08f, 0.35f, 8, 0.5f);
                        Hurt(c, e, c.amount * 0.4f, Flat(e.mainRig.position - d.mainRig.position) * 5f);
                    }
            }
        }

        /// <summary>One uprooted tree: a trunk with a crown on top.</summary>
        static GameObject Tree(Vector3 at)
        {
            // A 4 m trunk with a crown; both pieces are given 12 s of life.
            var t = MC_SeriesLook.Model.Box(new Color(0.4f, 0.27f, 0.16f), new Vector3(0.5f, 4f, 0.5f), 12f);
            var crown = MC_SeriesLook.Model.Box(new Color(0.25f, 0.5f, 0.2f), new Vector3(2.4f, 2f, 2.4f), 12f);
            // Parented without keeping the world position, so the crown sits 2.6 m up the trunk
            // and moves with it.
            crown.transform.SetParent(t.transform, false);
            crown.transform.localPosition = new Vector3(0f, 2.6f, 0f);
            t.transform.position = at;
            return t;
        }

        static IEnumerator Uproot(MC_AbilityCtx c)
        {
            Color col = Rage(c);
            // Count is clamped to 1..10.
            int n = Mathf.Clamp(c.count, 1, 10);
            var things = new List<GameObject>();
            var bases = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // Spots are spread evenly around the caster with ±20° jitter, 2.5–4 m out,
                // grounded.
                var dir = Quaternion.AngleAxis(360f / n * i + UnityEngine.Random.Range(-20f, 20f),
                    Vector3.up) * Vector3.forward;
                var at = MC_PFx.Ground(c.Pos + dir * UnityEngine.Random.Range(2.5f, 4f));
                GameObject g;
                // Even slots become trees buried 4 m deep, odd slots rocks 1.5 m deep.
                if (i % 2 == 0) g = Tree(at - Vector3.up * 4f);
                else g = MC_MobKit.Rock(at - Vector3.up * 1.5f, UnityEngine.Random.Range(1.1f, 1.6f), col);
                things.Add(g); bases.Add(at);
                MC_Crush2.Rip(at, 1.2f);        // the ground tears open
                MC_Feel.RaiseDebris(at, 0.6f, 1f, 6);
            }
            MC_CamShake.Shake(0.2f, 0.5f);
            float t0 = Time.time;               // they come up out of the ground
            while (Time.time < t0 + 0.6f)
            {
                float f = (Time.time - t0) / 0.6f;
                for (int i = 0; i < things.Count; i++)
                    if (things[i] != null)
                    {
                        // f × (2 − f) eases out; the height runs from 3 m below the base to 4 m
                        // above it, so at f = 0.5 it is -3 + 7 × 0.75 = 2.25 m.
                        things[i].transform.position = bases[i] + Vector3.up
                            * Mathf.Lerp(-3f, 4f, f * (2f - f));
                        things[i].transform.Rotate(30f * Time.deltaTime, 50f * Time.deltaTime, 0f);
                    }
                yield return null;
            }
            for (int i = 0; i < things.Count; i++)
            {
                // Destroyed items are skipped; once the caster dies, every remaining item is
                // skipped too.
                if (things[i] == null || !MC_PFx.Alive(c.data)) continue;
                // A fresh target is picked for each throw, within c.radius (30 m by default) and
                // never less than 5 m.
                var tgt = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
                // With no target, the item lands about 12 m ahead with up to 4 m of flat scatter.
                var to = MC_PFx.Ground(tgt != null ? tgt.mainRig.position
                    : c.Pos + c.Forward * 12f + Flat(UnityEngine.Random.insideUnitSphere) * 4f);
                // Throws start 0.25 s apart, each in its own coroutine, so they fly at the same
                // time.
                R.StartCoroutine(Throw(c, things[i], to, col, tgt));
                yield return new WaitForSeconds(0.25f);
            }
        }
        static IEnumerator Throw(MC_AbilityCtx c, GameObject g, Vector3 to, Color col,
            DataHandler aim = null)
        {
            // The arc starts from where the item hangs when the throw begins.
            var from = g.transform.position;
            float t0 = Time.time;
            while (g != null && Time.time < t0 + 0.6f)
            {
                float f = (Time.time - t0) / 0.6f;
                // While the aimed unit lives, the landing point moves 25% of the way toward its
                // ground position every frame.
                if (aim != null && MC_PFx.Alive(aim))               // the throw follows its aim
                    to = Vector3.Lerp(to, MC_PFx.Ground(aim.mainRig.position), 0.25f);
                // Straight-line progress plus a sine lift that peaks at 5 m halfway through the
                // flight.
                var pos = Vector3.Lerp(from, to, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 5f;
                // an infinity barrier along its path turns it aside
                if (MC_InfinityGuard.HoldsShot(g.transform.position, ref pos, c.Team,
                    c.unit, 2.8f, false))
                {
                    // HoldsShot may rewrite pos; when it reports a hold, the item hangs, then
                    // shatters and the throw ends without damage.
                    yield return MC_InfinityGuard.Hang(g.transform, pos, c.Team, c.unit, 2.8f);
                    if (g != null)                                 // held, then shattered
                    {
                        MC_Rocks.Burst(g.transform.position, 10, 8f, 0.25f);
                        UnityEngine.Object.Destroy(g);
                    }
                    yield break;
                }
                g.transform.position = pos;
                g.transform.Rotate(300f * Time.deltaTime, 120f * Time.deltaTime, 0f);
                yield return null;
            }
            // Landing damage and effects still run if the item was destroyed before the 0.6 s were
            // up.
            if (g != null) UnityEngine.Object.Destroy(g);
            foreach (var d in Foes(c, to, 2.8f))
                Hurt(c, d, c.amount, Flat(d.mainRig.position - to) * 12f, 6f);
            MC_FxPlus.Shockwave(to, 0.3f, 3f, col, 0.4f);
            MC_Rocks.Burst(to, 10, 8f, 0.25f);
            MC_Vfx.Crater(to, 1.2f);
            MC_CamShake.Shake(0.12f, 0.2f);
        }

        static IEnumerator Levitate(MC_AbilityCtx c)
        {
            Color col = Rage(c);
            float secs = Mathf.Max(1f, c.duration);
            var tb = MC_TimedBuff.For(c.data);
            // Same amount rule as Body Improvement Club: 40 becomes 0.4.
            tb?.Set("mc_levitate", 1.1f, 0.15f, Mathf.Clamp01(c.amount / 100f), secs);
            MC_FloatText.Show(c.data.mainRig.transform, "LEVITATION", col);
            var stones = new List<GameObject>();
            // Six small stones start at the caster and are placed by the orbit loop.
            for (int i = 0; i < 6; i++)
                stones.Add(MC_MobKit.Rock(c.Pos, UnityEngine.Random.Range(0.2f, 0.4f), col));
            // The first ring draws at once (nextRing is 0) and the first throw comes 0.6 s in.
            float end = Time.time + secs, nextStone = Time.time + 0.6f, nextRing = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                MC_Hover.For(c.data, 0.3f);                     // held up, visibly
                var at = c.Pos;
                for (int i = 0; i < stones.Count; i++)          // they orbit it
                    if (stones[i] != null)
                        stones[i].transform.position = at + Quaternion.AngleAxis(
                            Time.time * 90f + i * 60f, Vector3.up) * Vector3.forward
                            * 1.6f + Vector3.up * (Mathf.Sin(Time.time * 2f + i) * 0.3f - 0.3f);
                if (Time.time >= nextRing)
                {
                    nextRing = Time.time + 0.5f;
                    MC_FxRework.Ring(MC_PFx.Ground(at) + Vector3.up * 0.05f, Vector3.up, col,
                        0.5f, 2f, 0.5f);
                }
                if (Time.time >= nextStone)                     // and it throws them down
                {
                    // A throw is tried once a second; the timer advances even when no target is
                    // found.
                    nextStone = Time.time + 1f;
                    var tgt = MC_AnimeKit.Target(c, Mathf.Max(4f, c.radius));
                    int i = UnityEngine.Random.Range(0, stones.Count);
                    if (tgt != null && stones[i] != null)
                    {
                        // The thrown stone is swapped at once for a new one, so six always orbit.
                        var g = stones[i]; stones[i] = MC_MobKit.Rock(at, UnityEngine.Random.Range(0.2f, 0.4f), col);
                        R.StartCoroutine(Pebble(c, g, tgt));
                    }
                }
                yield return null;
            }
            foreach (var g in stones)                           // the ones it was holding fall away
                if (g != null) { MC_Rocks.Burst(g.transform.position, 2, 3f, 0.1f); UnityEngine.Object.Destroy(g); }
        }
        static IEnumerator Pebble(MC_AbilityCtx c, GameObject s, DataHandler t)
        {
            var from = s.transform.position;
            float t0 = Time.time;
            // The pebble flies for 0.3 s toward the target's current position, stopping early if
            // the target dies.
            while (s != null && MC_PFx.Alive(t) && Time.time < t0 + 0.3f)
            {
                s.transform.position = Vector3.Lerp(from, t.mainRig.position,
                    (Time.time - t0) / 0.3f);
                yield return null;
            }
            if (s != null)
            {
                MC_Rocks.Burst(s.transform.position, 3, 4f, 0.1f);
                UnityEngine.Object.Destroy(s);
            }
            // A fixed 35 damage rather than c.amount, dealt while the target lives even if the
            // stone was already gone.
            if (MC_PFx.Alive(t))
                Hurt(c, t, 35f, Flat(t.mainRig.position - c.Pos) * 6f);
        }

        static IEnumerator Rain(MC_AbilityCtx c)
        {
            Color col = Rage(c);
            Vector3 centre = c.Pos;
            float r = Mathf.Max(4f, c.radius), secs = Mathf.Max(1f, c.duration);
            // Floors of 4 m radius and 1 s duration, shards clamped to 5..120; 40 shards over 5 s
            // gives a 0.125 s gap.
            int n = Mathf.Clamp(c.count, 5, 120);
            MC_Banner.Show("PSYCHIC RAIN", col);
            // The dome first, then the rain.
            var dome = MC_FxPlus.Piece("MC_PsyDome", MC_Stands.Sphere, MC_MobKit.Holo,
                new Color(1f, 0.85f, 0.95f, 0.12f), centre, Quaternion.identity, secs + 0.6f);
            // The dome grows from size 2 to the full diameter 2r; these fields are set on the
            // piece right after it is made.
            dome.from = Vector3.one * 2f;
            dome.to = Vector3.one * r * 2f;
            dome.uvScroll = new Vector2(0.1f, 0.05f);
            dome.inFrac = 0.25f; dome.outFrac = 0.15f;
            // Shards begin 0.4 s in, so the rain ends near 0.4 + secs while the dome lives secs +
            // 0.6.
            yield return new WaitForSeconds(0.4f);
            float gap = secs / n;
            for (int i = 0; i < n; i++)
            {
                // Enemies are searched again for each shard, around the centre fixed at the start.
                var foes = Foes(c, centre, r);
                // With enemies present, 65% of shards fall on a random enemy; the rest land
                // anywhere in the radius.
                var at = foes.Count > 0 && UnityEngine.Random.value < 0.65f
                    ? foes[UnityEngine.Random.Range(0, foes.Count)].mainRig.position
                    : centre + Flat(UnityEngine.Random.insideUnitSphere) * r;
                at = MC_PFx.Ground(at);
                MC_MobKit.RainbowBolt(at + Vector3.up * r * 0.8f
                    + UnityEngine.Random.insideUnitSphere, at, 0.07f);
                MC_FxPlus.Glow(at + Vector3.up * 0.3f,
                    Color.HSVToRGB(UnityEngine.Random.value, 0.4f, 1f), 1.2f, 0.25f, true);
                // Each shard hits everyone within 1.8 m, so a unit can be struck by many shards.
                foreach (var d in Foes(c, at, 1.8f))
                    Hurt(c, d, c.amount, Vector3.down * 3f, 1f);
                MC_SeriesLook.Mark(at, MC_Element.None, col, 0.8f);
                yield return new WaitForSeconds(gap);
            }
        }

        static IEnumerator SpiritCrush(MC_AbilityCtx c)
        {
            var ghost = new Color(0.55f, 1f, 0.75f);
            // Target within 40 m; with none the crush centres 6 m ahead of the caster.
            var tgt = MC_AnimeKit.Target(c, 40f);
            var here = tgt != null ? tgt.mainRig.position : c.Pos + c.Forward * 6f;
            float secs = Mathf.Max(0.5f, c.duration);
            // The victim list is fixed here; enemies walking in later are not affected.
            var caught = Foes(c, here, Mathf.Max(2f, c.radius));
            // With nobody caught the move ends silently, before the banner.
            if (caught.Count == 0) yield break;
            MC_Banner.Show("SPIRIT CRUSH", ghost);
            foreach (var d in caught)               // their colour begins to go
            {
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, ghost, secs, 0.6f, 3f, 0.6f));
                MC_FxPlus.GlowPiece(d.mainRig.position + Vector3.up,
                    new Color(ghost.r, ghost.g, ghost.b, 0.5f), 1.6f, secs).follow = d.mainRig.transform;
            }
            float end = Time.time + secs;
            // Ticks every 0.25 s at a quarter of the amount each, so amount per second: 60 over 4
            // s is 16 ticks, 240 in all. The loop does not stop if the caster dies.
            while (Time.time < end)
            {
                foreach (var d in caught)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    Hurt(c, d, c.amount * 0.25f, Vector3.zero);
                    // A 0.4 s buff renewed each tick keeps the effect on until the last tick.
                    MC_TimedBuff.For(d)?.Set("mc_spiritcrush", 0.5f, -0.4f, 0f, 0.4f);  // and weaker
                    if (UnityEngine.Random.value < 0.4f && MC_PFx.Alive(c.data))
                        MC_PFx.Bolt(d.mainRig.position + Vector3.up, c.Pos, ghost, 0.04f, 0.25f);
                }
                yield return new WaitForSeconds(0.25f);
            }
            // Paint is released only for victims whose rig still exists.
            foreach (var d in caught)               // free again - and paint released at the end
                if (d != null && d.mainRig != null)
                    MC_MobKit.Watercolour(d.mainRig.position + Vector3.up, 1.2f, 1f);
        }

        /// <summary>A fault line from its feet toward the target, launching whatever stands along it.</summary>
        static IEnumerator PlanetCrack(MC_AbilityCtx c)
        {
            Color col = Rage(c);
            var tgt = MC_AnimeKit.Target(c, 60f);
            var dir = Flat(tgt != null ? tgt.mainRig.position - c.Pos : c.Forward);
            // A direction shorter than 0.1 falls back to world forward.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            // Length is floored at 10 m; width comes from count and is floored at 1 m.
            float len = Mathf.Max(10f, c.radius), width = Mathf.Max(1f, c.count);
            MC_Banner.Show("PLANET CRACK", col);
            MC_SeriesLook.Charge(c, c.Pos, col, 0.5f, MC_Element.Quake);
            // A fixed 0.5 s wind-up, not one scaled through MC_AnimeKit.Charge.
            yield return new WaitForSeconds(0.5f);
            var start = c.Feet;
            MC_FxPlus.Shockwave(start, 0.4f, 6f, col, 0.5f);
            MC_Feel.PlayBass(start);
            var hit = new HashSet<DataHandler>();
            // Steps every 2 m from 1 up to the length: 45 m gives 23 steps at 0.03 s each, about
            // 0.7 s.
            for (float s = 1f; s <= len; s += 2f)       // the fault runs away from his feet
            {
                var at = MC_PFx.Ground(start + dir * s);
                MC_Decals.Place(at, "crack", new Color(0.1f, 0.05f, 0.05f, 0.95f), width * 1.4f, 25f);
                MC_Decals.Place(at, "crack", new Color(1f, 0.25f, 0.2f, 0.7f), width * 0.6f, 25f, true);
                MC_Rocks.Burst(at, 4, 7f, 0.2f);
                // (int)s % 4 == 1 is true at 1, 5, 9 and so on, so debris rises on every other
                // step.
                if ((int)s % 4 == 1) MC_Feel.RaiseDebris(at, 0.5f, 0.8f, 5);
                // Each enemy within width of a step is launched once for the whole crack.
                foreach (var d in Foes(c, at, width))
                    if (hit.Add(d))
                    {
                        // The sign of the dot with the line's right vector picks the side a unit
                        // stands on, and it is pushed away from the line by 8 with 14 up.
                        var side = Vector3.Cross(Vector3.up, dir)
                            * (Vector3.Dot(d.mainRig.position - at, Vector3.Cross(Vector3.up, dir)) >= 0f ? 1f : -1f);
                        Hurt(c, d, c.amount, side * 8f, 14f);
                    }
                MC_CamShake.Shake(0.15f, 0.1f);
                yield return new WaitForSeconds(0.03f);
            }
            // Aftermath is centred halfway along the crack.
            MC_SeriesLook.Aftermath(start + dir * len * 0.5f, len * 0.3f, MC_Element.Quake, col);
        }

        /// <summary>A white-out, then pulses of nothing that erase the weak and tear into the rest.</summary>
        static IEnumerator BreakingReality(MC_AbilityCtx c)
        {
            Vector3 centre = c.Pos;
            // Floors: 4 m radius, 1 s duration.
            float r = Mathf.Max(4f, c.radius), secs = Mathf.Max(1f, c.duration);
            MC_Banner.Show("BREAKING REALITY", Color.white);
            MC_CombatHud.Flash(Color.white, 1f, 0.5f);
            MC_InvertSphere.Make(centre, r * 2f, 0.06f, 0.25f);
            // The grey screen is made only when the screen-effects hook is on; otherwise grey
            // stays null and the end call is skipped.
            var grey = MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) ? MC_PostFx.Make("MC_RealityBreak", -100f, Color.white, 40f, 0.45f, Color.black, 0.3f, 0.2f) : null;
            var erased = new HashSet<DataHandler>();
            int pulses = 4;
            // Four pulses; the loop stops early if the caster dies, and the screen effect is still
            // ended afterwards.
            for (int i = 0; i < pulses && MC_PFx.Alive(c.data); i++)
            {
                centre = c.Pos;                                    // the pulses move with him
                // Each pulse reaches further: r = 18 gives 4.5, 9, 13.5 and 18 m.
                float rr = r * (i + 1) / pulses;
                MC_FxPlus.Shockwave(MC_PFx.Ground(centre), rr * 0.8f, rr, Color.white, 0.35f);
                MC_FxPlus.Glow(centre, Color.white, rr, 0.2f, false);
                for (int k = 0; k < 6; k++)
                    MC_Decals.Place(MC_PFx.Ground(centre + Flat(UnityEngine.Random.insideUnitSphere) * rr),
                        "crack", new Color(0.05f, 0.05f, 0.06f, 0.9f),
                        UnityEngine.Random.Range(1.5f, 3f), 20f);
                foreach (var d in Foes(c, centre, rr))
                {
                    // Enemies whose max health is at most the amount (400 by default) are erased;
                    // the rest take 35% of the amount with a push from the centre.
                    if (d.maxHealth <= c.amount)                   // the weak are simply erased
                    {
                        // The erased set makes sure a unit is erased once even if it still stands
                        // inside a later pulse.
                        if (erased.Add(d))
                        {
                            MC_MobKit.Watercolour(d.mainRig.position, 1.2f, 1f);
                            MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Color.white, 0.5f, 1f, 0f, 0.4f));
                            // Damage of current health plus 99999 exceeds whatever health is left.
                            Hurt(c, d, d.health + 99999f, Vector3.up);
                        }
                    }
                    else Hurt(c, d, c.amount * 0.35f,
                        Flat(d.mainRig.position - centre) * 10f, 4f);
                }
                MC_CamShake.Shake(0.3f, 0.3f);
                // Pulses are spaced secs / 4 apart, 1 s each for the default 4 s.
                yield return new WaitForSeconds(secs / pulses);
            }
            grey?.End(1.2f);
        }
    }
}
