/*
 * Tracks three per-unit meters (RAM, heat and a psycho load) and runs the uncontrolled episode
 * that follows a full load. Other code gets or creates the component through For, then feeds it
 * with SpendRam, AddHeat, Load, Ease, Fed and Sedate. Each frame Update regenerates and cools the
 * meters, applies overheat and burnout penalties, starts an episode when the load reaches 100, and
 * otherwise plays the stage effects. While an episode runs, PsychoTick picks targets and can end
 * it through EndPsycho, which also decides whether a burnout follows. OnGUI draws the meters over
 * the unit and possession static from the same fields.
 */
using System;
using UnityEngine;
using Landfall.TABS;
using System.Collections;

namespace GarneNo
{
    // The cyber meters: RAM (spend, regens), heat, and Cyberpsychosis (loads by attacking, stages on the way
    // up, at 100 an uncontrolled fight that ends subdued, talked down, sedated or flatlined).
    public class MC_Cyber : MonoBehaviour
    {
        /// <summary>
        /// The unit this component belongs to. For sets it when it adds the component, and Update,
        /// the effects and the GUI all read positions and health through it.
        /// </summary>
        public DataHandler data;
        /// <summary>
        /// ram runs from 0 to ramMax. It refills at ramRegen per second in Update and starts full
        /// when For creates the component.
        /// </summary>
        public float ram, ramMax = 10f, ramRegen = 1f;
        /// <summary>
        /// Heat has no upper clamp. Update drains it 12 per second and triggers an overheat at 100
        /// or more.
        /// </summary>
        public float heat;
        public float psycho;     // 0..100 while calm
        // the rest come from the blueprint's cyber settings
        public float psychoGain = 1f, psychoSeconds = 12f;
        /// <summary>
        /// These switches default to on, but For overwrites each of them from the blueprint when
        /// one is present.
        /// </summary>
        public bool meters = true, stages = true, turnsOnAllies = true, flatline = true, banner = true, talkDown = true;
        public float capacity = 20f;   // rated wattage: using more than this makes the load climb faster
        /// <summary>
        /// The summed cyber cost of the enabled ability slots, filled by Used. Load divides it by
        /// capacity to scale how fast the load climbs.
        /// </summary>
        public int used;
        /// <summary>
        /// Indexed by Stage, 0 to 3. Update and OnGUI both look names up here, so its order must
        /// follow Stage.
        /// </summary>
        public readonly static string[] StageNames = { "STABLE", "GLITCHING", "SLIPPING", "CYBERPSYCHO" };
        /// <summary>
        /// psychoUntil is an absolute time. It stays above zero after an episode's clock passes
        /// until EndPsycho or a flatline resets it.
        /// </summary>
        private float psychoUntil, overheatUntil, nextPulse;
        /// <summary>
        /// Set the first time passive 62 catches a full load. Nothing resets it, so that catch
        /// happens at most once for this component.
        /// </summary>
        private bool ironWillUsed;
        /// <summary>
        /// The stage seen last frame, so stage names pop only when the stage rises. EndPsycho sets
        /// it back to 0.
        /// </summary>
        private int lastStage;
        private float nextGlitch, nextVoice, nextTalk, nextGhost, psychoStarted, burnoutUntil;
        private static GUIStyle style;
        private float staticUntil, nextStatic;
        private readonly static string[] Voices = {
            "more chrome...", "they're watching", "can't feel my hands",
            "it's not enough", "who are you?", "make it stop", "faster... FASTER" };
        /// <summary>
        /// The episode is defined only by the clock, so ending one means setting psychoUntil to the
        /// current time or earlier.
        /// </summary>
        public bool Psycho { get { return Time.time < psychoUntil; } }

        /// <summary>
        /// Returns the existing component if the unit has one, so the blueprint settings are read
        /// only once, on first creation.
        /// </summary>
        public static MC_Cyber For(DataHandler d)
        {
            // With no handler or no unit there is nothing to attach to, and callers get null.
            if (d == null || d.unit == null)
                return null;
            var mine = d.unit.GetComponent<MC_Cyber>();
            if (mine != null)
                return mine;
            mine = d.unit.gameObject.AddComponent<MC_Cyber>();
            mine.data = d;
            var bp = d.unit.unitBlueprint;
            if (bp != null)
            {
                // The clamps keep later arithmetic sane: ramMax of at least 1 keeps the RAM bar's
                // division meaningful, and capacity of at least 1 keeps Load's division away from
                // zero.
                mine.ramMax = Mathf.Max(1f, MC_UnitPowerStore.F(bp, "cyber.ram"));
                mine.ramRegen = Mathf.Max(0f, MC_UnitPowerStore.F(bp, "cyber.ramRegen"));
                mine.psychoGain = Mathf.Max(0f, MC_UnitPowerStore.F(bp, "cyber.psychoGain"));
                // An episode lasts at least 2 seconds. The flatline check in PsychoTick fires at
                // twice this value after the episode starts.
                mine.psychoSeconds = Mathf.Max(2f, MC_UnitPowerStore.F(bp, "cyber.psychoSeconds"));
                mine.meters = MC_UnitPowerStore.B(bp, "cyber.meters");
                mine.capacity = Mathf.Max(1f, MC_UnitPowerStore.F(bp, "cyber.capacity"));
                mine.used = Used(bp);
                mine.stages = MC_UnitPowerStore.B(bp, "cyber.psychoStages");
                mine.turnsOnAllies = MC_UnitPowerStore.B(bp, "cyber.psychoAllies");
                mine.flatline = MC_UnitPowerStore.B(bp, "cyber.psychoFlatline");
                mine.banner = MC_UnitPowerStore.B(bp, "cyber.psychoBanner");
                mine.talkDown = MC_UnitPowerStore.B(bp, "cyber.psychoTalk");
            }
            // Filled only after ramMax is known, so a new unit starts with full RAM.
            mine.ram = mine.ramMax;
            return mine;
        }

        /// <summary>
        /// Walks ability slots 1 to 32 and adds up the cyber cost of each enabled slot's action.
        /// Talker scans slots the same way.
        /// </summary>
        public static int Used(UnitBlueprint bp)
        {
            var used = 0;
            for (var slot = 1; slot <= 32; slot++)
            {
                if (!MC_UnitPowerStore.B(bp, "ab" + slot + ".enabled"))
                    continue;
                used += MC_CyberKit.Cost(MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, "ab" + slot + ".action")).Name);
            }
            return used;
        }

        /// <summary>
        /// Either the whole cost is paid or nothing is. For example, with 3 RAM a cost of 4 returns
        /// false and leaves ram at 3.
        /// </summary>
        public bool SpendRam(float cost)
        {
            if (ram < cost)
                return false;
            ram -= cost;
            return true;
        }

        public void AddHeat(float amount)
        {
            heat += amount;
        }

        // every hit dealt loads the system
        public void Load(float amount)
        {
            // Loading stops during an episode, so psycho keeps the value that started it until
            // something else changes it.
            if (Psycho || psychoGain <= 0 || amount <= 0)
                return;
            // what is packed in matters: twice the watts your rig is rated for, and the load
            // climbs four times as fast (two squared is four)
            var heavy = Mathf.Max(1f, used / capacity);
            var gain = amount * psychoGain * heavy * heavy;
            // passive 60: a calm head loads slower
            float coolnessPct, ramScale;
            if (MC_Passives.Has(data, 60, out coolnessPct, out ramScale))
                gain *= 1f - Mathf.Clamp01(coolnessPct / 100f);
            psycho += gain;
            float survivePct, _dmg;
            // Passive 62 catches the first full load and knocks it back to 69, just under the
            // slipping threshold of 70. Because this happens inside Load, Update never sees the
            // 100.
            if (psycho >= 100f && !ironWillUsed && MC_Passives.Has(data, 62, out survivePct, out _dmg))
            {
                ironWillUsed = true;
                psycho = 69f;
                MC_CyberFx.GlitchText(data.mainRig.position + Vector3.up * 2.2f, "IRON WILL", MC_CyberKit.Cyan, 0.6f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(data.mainRig.position), 0.3f, 3f, MC_CyberKit.Cyan, 0.4f);
            }
        }
        public void Ease(float amount)
        {
            // Floored at 0. Slipping calls this with 4 each second when a Talk Down ally is near.
            psycho = Mathf.Max(0f, psycho - amount);
        }

        // ends a running psycho episode
        public void Sedate()
        {
            if (!Psycho)
                return;
            // EndPsycho is called without burnout, so the load is kept rather than zeroed.
            EndPsycho("SEDATED", false);
            // Sedated, not cured: it wakes rattled, slipping, and already building again
            psycho = 70f;
        }

        // 0 stable, 1 glitching, 2 slipping, 3 psycho
        public int Stage
        {
            get
            {
                // A running episode reports stage 3 even when stages are off. Only the calm stages
                // 1 and 2 depend on that switch.
                if (Psycho)
                    return 3;
                if (!stages)
                    return 0;
                // Example: a load of 45 is stage 1, a load of 70 is stage 2, and a load of 100
                // still reports stage 2 until Update starts the episode.
                if (psycho >= 70f)
                    return 2;
                if (psycho >= 40f)
                    return 1;
                return 0;
            }
        }

        void Update()
        {
            if (!MC_PFx.Alive(data))
                return;
            float dt = Time.deltaTime;
            // RAM regenerates and heat cools even during an episode or a burnout, because these
            // steps run before either early return.
            ram = Mathf.Min(ramMax, ram + ramRegen * dt);
            heat = Mathf.Max(0f, heat - 12f * dt);
            if (!Psycho)
            {
                // calms down when out of a fight, faster out than in
                float iCalm = InCombat() ? 1.5f : 5f;
                // At 5 per second out of a fight, a load of 60 drops below 40 (back to stable) in
                // 4 seconds. At 1.5 per second in a fight, the same drop takes about 13 seconds.
                psycho = Mathf.Max(0f, psycho - iCalm * dt);
            }
            // The 3 second window also blocks a second trigger until it passes. Dropping heat to
            // 60 means it has to climb again before the next overheat.
            if (heat >= 100f && Time.time > overheatUntil)
            {
                overheatUntil = Time.time + 3f;
                heat = 60f;
                MC_CyberFx.GlitchText(data.mainRig.position + Vector3.up * 2.2f, "OVERHEATED",
                    new Color(1f, 0.5f, 0.15f), 0.6f);
            }
            if (Time.time < overheatUntil)
            {
                MC_TimedBuff.For(data)?.Set("mc_overheat", 0.6f, -0.3f, 0f, 0.3f);
                // Drains 3% of maximum health per second, floored at 1, so overheating alone never
                // kills.
                data.health = Mathf.Max(1f, data.health - data.maxHealth * 0.03f * dt);
                if (UnityEngine.Random.value < 0.1f)
                    MC_FxRework.Smoke(data.mainRig.position, new Color(0.4f, 0.4f, 0.4f, 0.5f), 0.6f, 0.4f, 10f);
            }
            // During the 4 second burnout the method returns here, so no episode can start and no
            // stage effects play until it passes.
            if (Time.time < burnoutUntil)
            {
                MC_TimedBuff.For(data)?.Set("mc_psycho_burnout", 0.15f, -0.8f, -0.3f, 0.3f);
                return;
            }
            // A load that reached 100, and was not caught by passive 62 in Load, starts the
            // episode here on the next frame.
            if (!Psycho && psycho >= 100f)
                StartPsycho();
            if (Psycho)
            {
                PsychoTick();
                return;
            }
            // Reached only when no episode is running but its clock was never reset, which is an
            // episode whose time ran out. That case is handled as a burnout.
            if (psychoUntil > 0f)
                EndPsycho("BURNED OUT", true);
            var iStage = Stage;
            if (iStage != lastStage)
            {
                // Text appears only when the stage rises above 0. A drop back down just updates
                // lastStage silently.
                if (iStage > lastStage && iStage > 0)
                    MC_CyberFx.GlitchText(data.mainRig.position + Vector3.up * 2.3f, StageNames[iStage],
                        iStage == 1 ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.35f, 0.3f), 0.5f);
                lastStage = iStage;
            }
            if (iStage >= 1 && Time.time >= nextGlitch)
            {
                // Higher stages glitch more often. At stage 2 the next glitch comes 0.4 to 1
                // second later, against 0.8 to 2 seconds at stage 1.
                nextGlitch = Time.time + UnityEngine.Random.Range(0.8f, 2f) / iStage;
                Glitching(iStage);
            }
            if (iStage >= 2)
                Slipping(dt);
        }

        /// <summary>
        /// True as soon as any living unit of another team is within 20 units. Only the calm-down
        /// rate in Update uses it.
        /// </summary>
        private bool InCombat()
        {
            var pos = data.mainRig.position;
            foreach (var unit in MC_PFx.Units())
            {
                if (MC_PFx.Alive(unit) && unit.team != data.team && (unit.mainRig.position - pos).magnitude < 20f)
                    return true;
            }
            return false;
        }

        private void Glitching(int st)
        {
            // The ghost effects need the unit itself, so the method returns early without one.
            if (data.unit == null)
                return;
            // a live second ghost, red and cyan, and a hand jerked off target
            MC_FxPlus.GhostUnit(data.unit, Vector3.right * 0.08f, new Color(1f, 0.1f, 0.2f, 0.4f), 0.08f);
            MC_FxPlus.GhostUnit(data.unit, Vector3.left * 0.08f, new Color(0.1f, 1f, 1f, 0.4f), 0.08f);
            var hand = UnityEngine.Random.value < 0.5f ? data.leftHand : data.rightHand;
            var rb = hand != null ? hand.GetComponent<Rigidbody>() : null;
            if (rb != null)
                rb.AddForce(UnityEngine.Random.onUnitSphere * 6f, ForceMode.VelocityChange);
            // The chance to hesitate grows with the stage: 25% per glitch at stage 1 and 50% at
            // stage 2.
            if (UnityEngine.Random.value < 0.25f * st)
                MC_TimedBuff.For(data)?.Set("mc_psycho_hesitate", 0.2f, -0.6f, 0f, 0.35f);
        }

        private void Slipping(float dt)
        {
            // This timed buff is reapplied every frame while slipping, so it ends about 0.3
            // seconds after the unit leaves stage 2.
            MC_TimedBuff.For(data)?.Set("mc_psycho_slip", 1.1f, 0.25f, 0f, 0.3f);
            if (Time.time >= nextVoice)
            {
                nextVoice = Time.time + UnityEngine.Random.Range(2.5f, 5f);
                var at = data.mainRig.position + Vector3.up * 2.4f + UnityEngine.Random.insideUnitSphere * 0.6f;
                MC_WorldText.Show(at, Voices[UnityEngine.Random.Range(0, Voices.Length)],
                    new Color(1f, 0.25f, 0.3f), 0.55f, 1.6f, false, default(Vector3));
            }
            // The chance is scaled by frame time, which gives about 0.15 attacks per second
            // whatever the frame rate. Each attack hits only the first living teammate found
            // within 2.2 units.
            if (turnsOnAllies && UnityEngine.Random.value < 0.15f * dt)
            {
                foreach (var unit in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(unit) || unit == data || unit.team != data.team)
                        continue;
                    if ((unit.mainRig.position - data.mainRig.position).magnitude >= 2.2f)
                        continue;
                    MC_PFx.Damage(unit, 20f, MC_AnimeKit.Flat(unit.mainRig.position - data.mainRig.position), data.unit);
                    MC_MeleeFx.Play(3, unit.mainRig.position, MC_AnimeKit.Flat(unit.mainRig.position - data.mainRig.position),
                        new Color(1f, 0.1f, 0.15f), 0.6f);
                    MC_FloatText.Show(data.mainRig.transform, "GET AWAY", new Color(1f, 0.25f, 0.3f));
                    break;
                }
            }
            if (talkDown && Time.time >= nextTalk)
            {
                // The 1 second gate makes the easing about 4 load per second. A load of 80
                // therefore falls under 70 in about 3 seconds.
                nextTalk = Time.time + 1f;
                // a friend with Talk Down nearby eases the load
                if (Talker(8f) != null)
                    Ease(4f);
            }
        }

        /// <summary>
        /// Returns the first living teammate within range whose blueprint has an enabled slot whose
        /// action is named "Talk Down". The unit itself and units without a blueprint are skipped.
        /// </summary>
        private DataHandler Talker(float range)
        {
            var pos = data.mainRig.position;
            foreach (var unit in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(unit) || unit == data || unit.team != data.team
                    || (unit.mainRig.position - pos).magnitude > range
                    || unit.unit == null || unit.unit.unitBlueprint == null)
                    continue;
                var bp = unit.unit.unitBlueprint;
                for (var slot = 1; slot <= 32; slot++)
                {
                    if (MC_UnitPowerStore.B(bp, "ab" + slot + ".enabled")
                        && MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, "ab" + slot + ".action")).Name == "Talk Down")
                        return unit;
                }
            }
            return null;
        }

        private void StartPsycho()
        {
            // psychoStarted is kept apart from psychoUntil, so extending the clock with Fed does
            // not move the flatline deadline.
            psychoUntil = Time.time + psychoSeconds;
            psychoStarted = Time.time;
            var red = new Color(1f, 0.1f, 0.15f);
            if (banner)
                MC_Banner.Show("CYBERPSYCHO", red);
            MC_CyberFx.GlitchText(data.mainRig.position + Vector3.up * 2.3f, "CYBERPSYCHO", red, 0.8f);
            // The screen glitch and flash play only when the camera is within 18 units. The banner
            // is controlled only by its own switch.
            if (NearCamera(18f))
            {
                MC_CyberFx.Glitch(0.8f, 1.5f);
                MC_CombatHud.Flash(red, 0.4f, 0.3f);
            }
            // The eyes glow for twice the base episode length, which covers episodes that Fed
            // extends.
            MC_Vfx.GlowEyes(data.unit, red, psychoSeconds * 2f);
            MC_Vfx.AuraStyle(data.mainRig.transform, red, psychoSeconds, 2);
            MC_FxPlus.Shockwave(MC_PFx.Ground(data.mainRig.position), 0.3f, 5f, red, 0.5f);
        }

        private bool NearCamera(float range)
        {
            var cam = MC_CombatHud.Cam();
            return cam != null && (cam.transform.position - data.mainRig.position).magnitude < range;
        }

        // a kill tops the clock up for as long as kills keep coming
        public void Fed()
        {
            // Each kill adds 2 seconds, but with flatline on the episode still ends at twice
            // psychoSeconds after its start.
            if (Psycho)
                psychoUntil += 2f;
        }

        private void PsychoTick()
        {
            var red = new Color(1f, 0.1f, 0.15f);
            // The buff is reapplied every tick, so it ends about 0.3 seconds after the episode
            // ends.
            MC_TimedBuff.For(data)?.Set("mc_psycho", 1.4f, 1f, 0.3f, 0.3f);
            var pos = data.mainRig.position;
            // Dropping under 10% of maximum health ends the episode with a burnout. This check
            // runs before the flatline check.
            if (data.health < data.maxHealth * 0.1f)
            {
                EndPsycho("SUBDUED", true);
                return;
            }
            // With psychoSeconds 12, an episode still running 24 seconds after it started kills
            // the unit. psychoUntil is zeroed first, so Update does not later treat this as a
            // burnout.
            if (flatline && Time.time - psychoStarted > psychoSeconds * 2f)
            {
                MC_CyberFx.GlitchText(pos + Vector3.up * 2.3f, "FLATLINED", Color.white, 0.8f);
                MC_FxPlus.Glow(pos, Color.white, 3f, 0.4f, true);
                psychoUntil = 0f;
                MC_PFx.Damage(data, data.health + 99999f, Vector3.down, data.unit);
                return;
            }
            if (Time.time >= nextGhost)
            {
                nextGhost = Time.time + 0.15f;
                MC_FxPlus.GhostUnit(data.unit, UnityEngine.Random.insideUnitSphere * 0.2f,
                    new Color(1f, 0.1f, 0.15f, 0.45f), 0.25f);
                if (NearCamera(12f))
                    MC_CamShake.Shake(0.05f, 0.1f);
            }
            if (talkDown && Time.time >= nextTalk)
            {
                // Checked every 1.5 seconds with a 30% chance when a Talk Down ally is within 10
                // units. The early return skips this tick's attack.
                nextTalk = Time.time + 1.5f;
                var friend = Talker(10f);
                if (friend != null && UnityEngine.Random.value < 0.3f)
                {
                    MC_AbilityKit.Runner.StartCoroutine(TalkScene(friend));
                    return;
                }
            }
            if (Time.time < nextPulse)
                return;
            nextPulse = Time.time + 1.4f;
            var target = (DataHandler)null;
            // Starting bestDist at 12 means only units closer than 12 can be picked. The nearest
            // one wins, and teammates count only when turnsOnAllies is on.
            var bestDist = 12f;
            foreach (var unit in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(unit) || unit == data || (!turnsOnAllies && unit.team == data.team))
                    continue;
                var d = (unit.mainRig.position - pos).magnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    target = unit;
                }
            }
            if (target != null)
                Frenzy(target, red);
            if (UnityEngine.Random.value < 0.3f)
                MC_CyberFx.Scan(data, red, 0.3f);
        }

        // a short, uncontrolled flurry on the nearest unit: a dash in, a cut through, a stomp or a heavy swing
        private void Frenzy(DataHandler t, Color red)
        {
            var from = data.mainRig.position;
            // Flat keeps dir horizontal, so the dashes and cones below ignore height differences.
            var dir = MC_AnimeKit.Flat(t.mainRig.position - from).normalized;
            // The roll takes values 0 to 3 with equal weight, and 3 falls to the default case.
            var roll = UnityEngine.Random.Range(0, 4);
            switch (roll)
            {
                case 0:  // vanish in behind and backhand
                    // The point lies 1.2 units past the target along the attack line. Teleport is
                    // given the offset from the current position, not a world point.
                    var behind = t.mainRig.position + dir * 1.2f;
                    MC_FxPlus.GhostUnit(data.unit, Vector3.zero, new Color(0.3f, 1f, 0.45f, 0.5f), 0.4f);
                    MC_UnitOps.Teleport(data, behind - from);
                    MC_PFx.Damage(t, 60f, -dir, data.unit);
                    MC_Vfx.Burst(t.mainRig.position, new Color(0.3f, 1f, 0.45f), 14, 5f, 0.12f, 0.25f, 0f, 0.2f);
                    break;
                case 1:  // step in front, the blade tracking
                    // Stops 1 unit short of the target on the attacker's side, unlike case 0,
                    // which lands beyond it.
                    var through = t.mainRig.position - dir * 1f;
                    MC_UnitOps.Teleport(data, through - from);
                    MC_PFx.Damage(t, 80f, dir, data.unit);
                    MC_SlashVary.Arc(MC_SlashVary.Look.Generic, data, t.mainRig.position, dir, Vector3.up, 1.2f, 140f, red, 0.2f, 0.2f);
                    MC_SeriesLook.Blood(t.mainRig.position, 0.8f);
                    break;
                case 2:  // stomp, the shockwave throws the block off
                    var ground = MC_PFx.Ground(from);
                    MC_FxPlus.Shockwave(ground, 0.3f, 4f, red, 0.35f);
                    MC_Rocks.Burst(ground, 8, 7f, 0.18f);
                    MC_CamShake.Shake(0.15f, 0.2f);
                    foreach (var unit in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(unit) || unit == data || (!turnsOnAllies && unit.team == data.team))
                            continue;
                        var d = unit.mainRig.position - from;
                        // Every eligible unit within 4 units takes 50 damage and is thrown outward
                        // at 8 and upward at 5.
                        if (d.magnitude < 4f)
                        {
                            MC_PFx.Damage(unit, 50f, MC_AnimeKit.Flat(unit.mainRig.position - from), data.unit);
                            MC_UnitOps.Impulse(unit, MC_AnimeKit.Flat(unit.mainRig.position - from).normalized * 8f + Vector3.up * 5f);
                        }
                    }
                    break;
                default:  // heavy overhead cut in front
                    var right = Vector3.Cross(Vector3.up, dir);
                    MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, data, from + dir * 1.5f, dir, Vector3.up,
                        4f, 160f, new Color(1f, 0.3f, 0.2f), 0.25f, 0.06f);
                    foreach (var unit in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(unit) || unit == data || (!turnsOnAllies && unit.team == data.team))
                            continue;
                        var d = unit.mainRig.position - from;
                        // A positive dot product keeps only units in the half-space ahead, so the
                        // cut reaches within 5 units in front of the unit and not behind it.
                        if (d.magnitude < 5f && Vector3.Dot(d, dir) > 0f)
                        {
                            // The damage direction is the sideways vector, so hits shove victims
                            // to the side rather than straight back.
                            MC_PFx.Damage(unit, 45f, right, data.unit);
                            MC_SeriesLook.Blood(unit.mainRig.position, 0.5f);
                        }
                    }
                    break;
            }
        }

        // an ally with Talk Down calls him back: warm words, he holds, the episode ends
        private IEnumerator TalkScene(DataHandler friend)
        {
            var calm = new Color(0.95f, 0.85f, 0.4f);
            psychoUntil = Time.time + 2f;   // nobody claws at a friend through this
            MC_WorldText.Show(friend.mainRig.position + Vector3.up * 2.2f, "HEY. COME BACK.", calm, 0.8f, 1.6f, false, default(Vector3));
            MC_PFx.Bolt(friend.mainRig.position, data.mainRig.position, calm, 0.05f, 0.8f);
            // After the wait, the scene goes on only if the unit is alive and still in an episode.
            // If the unit was sedated or ended meanwhile, nothing more happens.
            yield return new WaitForSeconds(1.2f);
            if (!MC_PFx.Alive(data) || !Psycho)
                yield break;
            MC_WorldText.Show(data.mainRig.position + Vector3.up * 2.5f, "...I'm here.", Color.white, 0.7f, 1.4f, false, default(Vector3));
            MC_FxPlus.Shockwave(MC_PFx.Ground(data.mainRig.position), 0.4f, 4f, calm, 0.8f);
            EndPsycho("TALKED DOWN", false);
            // Like Sedate, talking down is not a cure: 72 leaves the unit in stage 2, where the
            // same ally can keep easing it.
            psycho = 72f;
        }

        private void EndPsycho(string why, bool burnout)
        {
            psychoUntil = 0f;
            // Only a burnout clears the load. A calm end keeps it so the caller can set its own
            // value.
            if (burnout)
                psycho = 0f;
            // Resetting lastStage lets the stage text play again if the unit comes back into a
            // stage.
            lastStage = 0;
            MC_CyberFx.GlitchText(data.mainRig.position + Vector3.up * 2.2f, why, MC_CyberKit.Cyan, 0.5f);
            if (burnout)
            {
                burnoutUntil = Time.time + 4f;
                MC_UnitOps.Impulse(data, Vector3.down * 4f);
            }
            else
            {
                MC_TimedBuff.For(data)?.Set("mc_psycho_after", 0.5f, -0.5f, 0f, 4f);
            }
        }

        // screen static while the player possesses this unit and it is slipping or psycho
        private void Static()
        {
            // Drawing only on Repaint keeps the random lines from being drawn again on layout and
            // input events. Only the possessed unit shows static.
            if (Event.current.type != EventType.Repaint || data == null || data.unit == null
                || !MC_PossessKeys.IsPossessed(data.unit))
                return;
            // Static starts above a load of 30. A load of 65 gives 0.5, and a running episode
            // gives 1.
            var static0 = Psycho ? 1f : Mathf.Clamp01((psycho - 30f) / 70f);
            if (static0 <= 0f)
                return;
            if (Time.time >= nextStatic)
            {
                // Heavier static comes sooner: at 0.5 the next burst starts 1.05 to 2.8 seconds
                // away. Each burst lasts 0.08 to 0.25 seconds.
                nextStatic = Time.time + UnityEngine.Random.Range(1.5f, 4f) * (1.2f - static0);
                staticUntil = Time.time + UnityEngine.Random.Range(0.08f, 0.25f);
            }
            if (Time.time > staticUntil)
                return;
            var keep = GUI.color;
            var tint = Psycho ? new Color(1f, 0.15f, 0.2f) : new Color(0.3f, 1f, 0.45f);
            // Example: 0.5 gives 6 + 15 = 21 lines for each repaint during a burst.
            var lines = 6 + (int)(static0 * 30f);
            for (var i = 0; i < lines; i++)
            {
                var y = UnityEngine.Random.value * Screen.height;
                GUI.color = new Color(tint.r, tint.g, tint.b, UnityEngine.Random.Range(0.08f, 0.3f) * (0.5f + static0));
                GUI.DrawTexture(new Rect(UnityEngine.Random.value * Screen.width * 0.5f, y,
                    UnityEngine.Random.Range(Screen.width * 0.2f, Screen.width), UnityEngine.Random.Range(1f, 6f)),
                    Texture2D.whiteTexture);
            }
            GUI.color = keep;
        }

        void OnGUI()
        {
            Static();
            // the meters: RAM, heat and psycho, with the stage named below
            if (!MC_CombatHooks.OverheadShown || !meters || !MC_PFx.Alive(data)
                || (ram >= ramMax - 0.01f && heat <= 0.5f && psycho <= 0.5f && !Psycho))
                return;
            var cam = MC_CombatHud.Cam();
            if (cam == null)
                return;
            var screen = cam.WorldToScreenPoint(data.mainRig.position + Vector3.up * 2.1f);
            // A negative z means the point is behind the camera, and projecting it would mirror
            // the bars onto the screen.
            if (screen.z <= 0f)
                return;
            // Sizes scale with screen height against 1080, so the bars keep their proportions
            // across resolutions.
            var px = Screen.height / 1080f;
            var w = 70f * px;
            var bar = 5f * px;
            var x = screen.x - w / 2f;
            // Flipped because screen points count up from the bottom while GUI rectangles count
            // down from the top.
            var y = Screen.height - screen.y;
            Bar(x, y, w, bar, ram / Mathf.Max(1f, ramMax), MC_CyberKit.Cyan);
            Bar(x, y + bar + 2f, w, bar, Mathf.Clamp01(heat / 100f), new Color(1f, 0.5f, 0.15f));
            // the psycho bar is as long as the rig's rated capacity
            var barW = w * Mathf.Clamp(capacity / 20f, 0.6f, 1.8f);
            Bar(x + (w - barW) * 0.5f, y + (bar + 2f) * 2f, barW, bar,
                Psycho ? 1f : Mathf.Clamp01(psycho / 100f),
                Psycho ? Color.Lerp(Color.red, Color.white, Mathf.PingPong(Time.time * 4f, 1f)) : new Color(1f, 0.15f, 0.2f));
            var stage = Stage;
            if (stage > 0)
            {
                if (style == null)
                    style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                style.fontSize = Mathf.RoundToInt(10f * px);
                var keep = GUI.color;
                GUI.color = stage == 1 ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.3f, 0.3f);
                GUI.Label(new Rect(x - 20f, y + (bar + 2f) * 3f, w + 40f, 14f * px), StageNames[stage], style);
                GUI.color = keep;
            }
        }

        /// <summary>
        /// Draws a black backing 1 pixel larger on every side, then a fill whose width is w times k
        /// clamped to 0..1. The GUI color is restored afterwards.
        /// </summary>
        static void Bar(float x, float y, float w, float h, float k, Color c)
        {
            var keep = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x - 1f, y - 1f, w + 2f, h + 2f), Texture2D.whiteTexture);
            GUI.color = c;
            GUI.DrawTexture(new Rect(x, y, w * Mathf.Clamp01(k), h), Texture2D.whiteTexture);
            GUI.color = keep;
        }
    }
}
