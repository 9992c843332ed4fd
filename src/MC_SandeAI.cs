/*
 * Keeps per-unit Sandevistan state in a dictionary keyed by DataHandler and created on first use
 * by S. NPCs call NpcWants, which checks lockout, the cooldown since the last burst, decayed
 * overload and a 0.12 s think throttle before Decide picks Dodge, Strike or None. Decide stores
 * the target or threat on the state, and TakeMode later hands it over and clears the mode. While a
 * burst runs, Build adds overload each frame and reports reaching 100. Began and Ended mark the
 * run so Decayed drains overload only while idle, and Crash imposes a 5 s lockout. DodgeFrom and
 * StrikeAt move the unit through the Glide coroutine, and PlayPose defines its poses on first use.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Decides when a unit uses the Sandevistan burst and runs it: a dodge away
    // from an incoming threat or a lunge and strike onto a target. It also
    // tracks overload per unit, which decays while idle and crashes the suit
    // at its peak.
    public static class MC_SandeAI
    {
        /// <summary>
        /// Mode codes. Kind and Decide return None when nothing applies, and TakeMode turns a
        /// stored None into Strike.
        /// </summary>
        public const int None = 0, Strike = 1, Dodge = 2;

        public const float EaseIn = 0.25f, EaseOut = 0.2f;

        // ------------------------------------------------------------ plumbing

        static MC_KitRunner R => MC_AbilityKit.Runner;

        // Whether the smart layer is on at all.
        public static bool Smart => MC_FrameCfg.SandeOn;

        /// <summary>
        /// One instance per unit holds the overload meter, lockout and cooldown times, and the last
        /// decision Decide made.
        /// </summary>
        class State
        {
            /// <summary>
            /// Build caps this at 100 and Load caps it at 99, so outside load alone can never reach
            /// the &gt;= 100 that Build reports.
            /// </summary>
            public float overload;        // 0..100
            /// <summary>
            /// Anchor for idle decay. Decayed moves it forward after draining, so the same idle
            /// time is not subtracted twice.
            /// </summary>
            public float touched;         // last time this was read/changed
            public float lockUntil;       // locked out until this time
            /// <summary>
            /// Starts far in the past so the NpcWants cooldown check passes for a unit that has
            /// never burst.
            /// </summary>
            public float lastEnd = -99f;  // when the last burst ended
            public float nextThink;
            public bool running, player, warned;
            public int mode;
            public DataHandler target;
            public Vector3 threat;
        }

        /// <summary>
        /// The store is the dictionary returned by MC_BattleReset.Track. S, Overload and NpcWants
        /// all read it.
        /// </summary>
        static readonly Dictionary<DataHandler, State> states =
            MC_BattleReset.Track(new Dictionary<DataHandler, State>());

        /// <summary>
        /// Returns the unit's state and creates one for a missing or null entry. A new state stamps
        /// touched with the current time, so decay is measured from creation.
        /// </summary>
        static State S(DataHandler d)
        {
            State s;
            if (!states.TryGetValue(d, out s) || s == null)
                states[d] = s = new State { touched = Time.time };
            return s;
        }

        // ------------------------------------------------------------ actions

        static int idxNormal = -2, idxOver = -2;   // -1 = not in the catalogue

        // Maps a catalogue action index to Strike (normal) or Dodge (overclocked).
        public static int Kind(int action)
        {
            // The -2 sentinel means the catalogue has not been scanned yet. The scan runs once and
            // leaves -1 for a name it did not find; if Actions is null at that moment, both stay
            // -1.
            if (idxNormal == -2)
            {
                idxNormal = -1; idxOver = -1;
                AbAction[] all = MC_AbilityCatalog.Actions;
                for (int i = 0; all != null && i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    // If a name appears more than once, the last index wins.
                    if (all[i].Name == "Sandevistan") idxNormal = i;
                    else if (all[i].Name == "Sandevistan (Overclocked)") idxOver = i;
                }
            }
            // Negative indices return before the comparisons, so a -1 meaning not found can never
            // match.
            if (action < 0) return None;
            if (action == idxNormal) return Strike;
            if (action == idxOver) return Dodge;
            return None;
        }

        /// <summary>
        /// Both catalogue names count, so the normal and overclocked variants get the same windup
        /// and cost treatment.
        /// </summary>
        public static bool IsSande(string name) =>
            name == "Sandevistan" || name == "Sandevistan (Overclocked)";

        // Sandevistan skips the windup while the smart layer is on.
        public static bool SkipsWindup(AbAction a) =>
            a != null && Smart && IsSande(a.Name);

        /// <summary>
        /// True only with the smart layer on; otherwise Sandevistan pays its cost like any other
        /// action.
        /// </summary>
        public static bool SkipsCost(string name) => Smart && IsSande(name);

        // The load a cast adds, by its cost.
        public static float CostLoad(string name, int cost) =>
            !Smart ? cost * 2f : IsSande(name) ? 0f : cost * 0.5f;

        // ------------------------------------------------------ movement keys

        public static int KeyOf(UnitBlueprint bp, string slot, int trigger) =>
            trigger == 62 ||
            trigger == 63
                ? MC_PossessKeys.KeyFor(bp, slot)
                : MC_UnitPowerStore.I(bp, slot + ".possessKey") is int k &&
                  k > 0 && k < MC_PossessKeys.Names.Length ? k : 4;

        /// <summary>
        /// True only when the smart layer is on, the trigger is not 61, and the slot's stored
        /// action maps to Strike or Dodge through Kind.
        /// </summary>
        public static bool KeyedForPlayer(UnitBlueprint bp, string slot,
            int trigger) =>
            Smart &&
            trigger != 61 &&
            Kind(MC_UnitPowerStore.I(bp, slot + ".action")) != None;

        // True unless the unit is possessed by the player.
        public static bool LocalOnly(DataHandler d) =>
            Smart && (d == null || d.unit == null ||
                      !MC_PossessKeys.IsPossessed(d.unit));

        // ------------------------------------------------------------ overload

        // Overload decays while the burst is not running.
        static float Decayed(State s)
        {
            // Idle means not running. The first 1.2 s of idle is a grace period, and after that
            // overload drains at 9 per second. Example: overload 50 untouched for 3 s drains 9 ×
            // 1.8 = 16.2, leaving 33.8.
            if (!s.running)
            {
                float idle = Time.time - s.touched;
                if (idle > 1.2f)
                {
                    s.overload = Mathf.Max(0f, s.overload - 9f * (idle - 1.2f));
                    // Resetting touched to 1.2 s ago keeps the grace period spent, so a read 0.5 s
                    // later drains 0.5 × 9 = 4.5 more rather than nothing.
                    s.touched = Time.time - 1.2f;
                }
            }
            return s.overload;
        }

        /// <summary>
        /// Reads without creating state, so a unit that never burst reports 0. It still applies
        /// pending decay.
        /// </summary>
        public static float Overload(DataHandler d)
        {
            State s;
            return d != null && states.TryGetValue(d, out s) && s != null
                ? Decayed(s) : 0f;
        }

        // One frame of the burst. Builds overload, feeds the cyber core, warns,
        // and returns true once overload is maxed out.
        public static bool Build(DataHandler me, MC_Cyber cyber, float dt,
            bool overclock, bool player)
        {
            // Decay is applied before adding wear, so idle time before the frame still counts.
            State s = S(me);
            Decayed(s);
            // Wear is per second. From 0 with nothing else adding load, the meter fills in about
            // 16.7 s normally and about 11.1 s overclocked.
            float wear = overclock ? 9f : 6f;
            s.overload = Mathf.Min(100f, s.overload + wear * dt);
            s.touched = Time.time;

            if (cyber != null)
            {
                // Above 70 the cyber core gets load that ramps up with overload. At 85 this is 15
                // / 30 × 2.5 = 1.25 per second, scaled by dt. AddHeat is not scaled by dt.
                if (s.overload > 70f)
                {
                    cyber.Load((s.overload - 70f) / 30f * 2.5f * dt);
                    cyber.AddHeat(overclock ? 1.5f : 1f);
                }
                // For the player, heat is held at no less than 95% of overload, so the heat
                // reading tracks the meter.
                if (player) cyber.heat = Mathf.Max(cyber.heat, s.overload * 0.95f);
            }

            // Warn before it maxes out.
            if (s.overload >= 75f && MC_PFx.Alive(me))
            {
                // The flag is a latch, so the text shows once per climb past 75. It clears only
                // once overload falls below 60, so hovering near 75 does not repeat it.
                if (!s.warned)
                {
                    s.warned = true;
                    if (MC_FrameCfg.On(MC_FrameCfg.SandeWarnings))
                        MC_CyberFx.GlitchText(me.mainRig.position + Vector3.up * 2.2f,
                            "OVERLOAD", new Color(1f, 0.3f, 0.3f), 0.5f);
                }
                // Roughly three frames in ten emit a single red streak from about chest height.
                if (Random.value < 0.3f)
                {
                    Transform tr = me.mainRig.transform;
                    MC_FxPlus.Streaks(tr.position + Vector3.up * 0.85f +
                        tr.forward * 0.15f, new Color(0.75f, 0.05f, 0.05f),
                        count: 1, speed: 0.6f, life: 0.5f, width: 0.035f,
                        spread: 2f);
                }
            }
            else if (s.overload < 60f) s.warned = false;

            // The Min above clamps to exactly 100, so this equality is reachable.
            return s.overload >= 100f;
        }

        // Outside a running burst the load goes to the cyber core; during one
        // it adds overload instead.
        public static void Load(DataHandler d, float amount)
        {
            // A null unit is ignored.
            if (d == null) return;
            // With the smart layer off, or with no burst running, all load goes to the cyber core.
            if (!Smart || !MC_Sande.Running(d))
            {
                MC_Cyber.For(d)?.Load(amount);
                return;
            }
            State s = S(d);
            Decayed(s);
            // During a burst only 60% of the amount turns into overload: a load of 10 adds 6.
            s.overload = Mathf.Min(99f, s.overload + amount * 0.6f);
            s.touched = Time.time;
        }

        /// <summary>
        /// Decayed runs before running is set, because running freezes decay and idle drain still
        /// owed would otherwise be lost.
        /// </summary>
        public static void Began(DataHandler me, bool player)
        {
            State s = S(me);
            Decayed(s);
            s.running = true; s.player = player; s.touched = Time.time;
        }

        /// <summary>
        /// lastEnd starts the NpcWants cooldown, and refreshing touched gives the unit a fresh 1.2
        /// s grace before decay.
        /// </summary>
        public static void Ended(DataHandler me)
        {
            if (me == null) return;
            State s = S(me);
            s.running = false; s.player = false; s.lastEnd = Time.time;
            s.touched = Time.time;
        }

        // Overload bust: locks the suit out, stuns and opens up the wearer,
        // and hurts.
        public static void Crash(DataHandler me)
        {
            // Does nothing for a dead unit.
            if (!MC_PFx.Alive(me)) return;
            State s = S(me);
            // PlayerMayStart and NpcWants both check this lockout. The unit also loses 12% of max
            // health, floored at 1, so a crash alone cannot kill: a 200 max-health unit on 20
            // health drops to 1.
            s.lockUntil = Time.time + 5f;

            MC_TimedBuff b = MC_TimedBuff.For(me);
            b?.Set("mc_stun", 0.1f, -0.9f);            // the seize-up
            b?.Set("mc_sande_crash", 0.45f, -0.4f,
                   armor: -0.3f, seconds: 4.5f);        // it opens the wearer up

            // And it hurts to have run the suit this long.
            me.health = Mathf.Max(1f, me.health - me.maxHealth * 0.12f);
            MC_UnitOps.Impulse(me, Vector3.down * 5f);

            // The same setting gates both the glitch text and the HUD flash below.
            bool fx = MC_FrameCfg.On(MC_FrameCfg.SandeWarnings);
            if (fx) MC_CyberFx.GlitchText(me.mainRig.position + Vector3.up * 2.3f,
                "SANDEVISTAN OVERLOAD",
                new Color(1f, 0.3f * 0.6f, 0.25f * 0.6f), 0.65f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position), 0.3f, 3.5f,
                new Color(1f, 0.3f * 0.6f, 0.25f * 0.6f), life: 0.4f);
            // The crash also puts a fixed load of 20 on the cyber core.
            MC_Cyber.For(me)?.Load(20f);
            // Flash the HUD when it is the possessed unit that crashed.
            if (fx && me.unit != null && MC_PossessKeys.IsPossessed(me.unit))
                MC_CombatHud.Flash(new Color(1f, 0.1f, 0.15f), 0.35f, 0.3f);
        }

        // ------------------------------------------------------------- obeying

        // May the player start their own Sande right now?
        public static bool PlayerMayStart(DataHandler me)
        {
            // Only the crash lockout is checked here. Player starts ignore the NPC cooldown and
            // overload ceiling.
            if (me == null) return false;
            State s = S(me);
            if (Time.time < s.lockUntil)
            {
                if (MC_PFx.Alive(me) && MC_FrameCfg.On(MC_FrameCfg.SandeWarnings))
                    MC_CyberFx.GlitchText(me.mainRig.position + Vector3.up * 2.2f,
                        "OVERLOADED", new Color(1f, 0.3f, 0.3f), 0.45f);
                return false;
            }
            return true;
        }

        // Cut the burst short.
        public static void Stop(DataHandler me)
        {
            // Flush runs only when a burst is actually running.
            if (MC_Sande.Running(me)) MC_Sande.Flush(me);
        }

        // --------------------------------------------------------------- the AI

        // Returns true the moment an NPC decides to burn. Thinking is throttled
        // to once every 0.12 s.
        public static bool NpcWants(DataHandler me, bool overclock)
        {
            // Checks run from cheapest to most involved. The think time is only stamped after
            // lockout, cooldown and overload have all passed.
            if (!MC_PFx.Alive(me) || MC_Sande.Running(me)) return false;
            State s = S(me);
            float now = Time.time;
            if (now < s.lockUntil) return false;
            // Cooldown after a burst ends: 8 s normally, 16 s overclocked.
            if (now - s.lastEnd < (overclock ? 16f : 8f)) return false;
            // An NPC won't start while still too loaded: above 45, or above 75 when overclocked.
            if (Decayed(s) > (overclock ? 75f : 45f)) return false;
            if (now < s.nextThink) return false;
            s.nextThink = now + 0.12f;

            // Decide writes the target and threat directly into the state, where TakeMode later
            // reads them.
            s.mode = Decide(me, overclock, s, out s.target, out s.threat);
            return s.mode != None;
        }

        static int Decide(DataHandler me, bool overclock, State s,
            out DataHandler target, out Vector3 threat)
        {
            // The outputs are cleared first, so a None result leaves no stale target or threat.
            target = null; threat = Vector3.zero;
            Vector3 at = me.mainRig.position;

            // A real projectile heading for us.
            List<MC_Shot> coming = MC_ShotGuard.Coming(at, 1.6f, me.team, 0.4f);
            // The first live shot settles the decision. Even a failed 85% roll returns None
            // without looking at other threats. The threat is the shot's travel direction, or the
            // direction from the shot to the unit if the shot is nearly still.
            for (int i = 0; i < coming.Count; i++)
            {
                MC_Shot sh = coming[i];
                if (sh == null || !sh.Alive) continue;
                threat = sh.velocity.sqrMagnitude > 0.01f
                    ? sh.velocity.normalized : (at - sh.position).normalized;
                return Random.value < 0.85f ? Dodge : None;
            }

            // Something swinging at us.
            if (MC_Incoming.Near(me.team, at, 2.5f))
            {
                // The nearest foe within 30 m is taken as the source of the swing. With none, the
                // threat is taken to come from behind.
                DataHandler snap = Nearest(me, 30f, null);
                threat = snap != null ? (at - snap.mainRig.position).normalized
                                      : -me.mainRig.transform.forward;
                return Random.value < 0.75f ? Dodge : None;
            }

            // A foe facing us head on.
            foreach (DataHandler f in MC_PFx.Units())
            {
                // Both foe scans skip the dead, allies, and units with no main rig.
                if (!MC_PFx.Alive(f) || f.team == me.team || f.mainRig == null)
                    continue;
                Vector3 away = at - f.mainRig.position;
                float dist = away.magnitude;
                if (dist > 12f) continue;
                // Dot product of the foe's flat facing and the direction from the foe to this
                // unit. Above 0.7 means the foe faces within about 45° of this unit.
                float facing = Vector3.Dot(
                    MC_UnitOps.Flat(f.mainRig.transform.forward).normalized,
                    MC_UnitOps.Flat(away).normalized);
                bool mirroring = facing > 0.7f;
                bool swinging  = MC_Activity.Busy(f);
                // The unit dodges if the foe is within 7 m and busy, or within 2.4 m, has at least
                // half this unit's max health, and wins a 30% roll.
                if (mirroring && ((dist < 7f && swinging) ||
                                  (dist < 2.4f && f.maxHealth >= me.maxHealth * 0.5f &&
                                   Random.value < 0.3f)))
                {
                    threat = away.normalized;
                    return Dodge;
                }
            }

            // A target worth the burst: weighted by health, not already close.
            DataHandler best = null; float best_score = 0f;
            // The score favours tougher, nearer foes between 3.5 m and 12 m. Example: 400 max
            // health at 10 m scores 400 / 2 = 200, and 300 at 4 m scores 300 / 1.4 ≈ 214, so the
            // nearer one wins.
            foreach (DataHandler f in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(f) || f.team == me.team || f.mainRig == null)
                    continue;
                Vector3 away = at - f.mainRig.position;
                float dist = away.magnitude;
                if (dist > 12f || dist < 3.5f) continue;   // already on them
                float score = f.maxHealth / (1f + dist * 0.1f);
                if (score > best_score) { best_score = score; best = f; }
            }
            // Worth it, or overclocked; and only some of the time.
            if (best != null && (best.maxHealth >= me.maxHealth * 0.3f || overclock) &&
                Random.value < 0.3f)
            {
                // A weak target is accepted only when overclocked. Even then the strike happens on
                // a 30% roll per think.
                target = best;
                return Strike;
            }
            return None;
        }

        // Take the mode the burst is about to run, and clear it.
        public static int TakeMode(DataHandler me, out DataHandler target,
            out Vector3 threat)
        {
            // Without a stored decision this falls back to Strike. Only mode and target are
            // cleared; threat keeps its last value.
            State s = S(me);
            int m = s.mode; target = s.target; threat = s.threat;
            s.mode = None; s.target = null;
            return m != None ? m : Strike;
        }

        // How long a burst lasts, by mode.
        public static float BurstLength(int mode, bool overclock, bool lastStand,
            float slotSeconds)
        {
            // Dodge lasts 0.8 s, an overclocked strike 2.6 s and a normal strike 1.5 s. Last stand
            // overrides all of these with 3 s. The slot length caps the result, so an overclocked
            // strike in a 2 s slot runs 2 s.
            float sec = mode == Dodge ? 0.8f : overclock ? 2.6f : 1.5f;
            if (lastStand) sec = 3f;
            return Mathf.Min(slotSeconds, sec);
        }

        // Nearest living foe in range that is not itself mid-burst.
        internal static DataHandler Nearest(DataHandler me, float range,
            DataHandler skip)
        {
            // Starting best_d at range admits only foes strictly closer than range. Foes mid-burst
            // are skipped.
            DataHandler best = null;
            float best_d = range;
            Vector3 at = me.mainRig.position;
            foreach (DataHandler f in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(f) || f == skip || f.team == me.team ||
                    f.mainRig == null || MC_Sande.Running(f))
                    continue;
                float d = (f.mainRig.position - at).magnitude;
                if (d < best_d) { best_d = d; best = f; }
            }
            return best;
        }

        // Smoothstep: eases in and out.
        static float Ease(float s)
        {
            // Input is clamped to 0..1, so output hits exactly 1 once time runs out.
            s = Mathf.Clamp01(s);
            return s * s * (3f - 2f * s);
        }

        /// <summary>
        /// Each frame moves by the change in the eased fraction, so the steps add up to the whole
        /// offset once Ease reaches 1. Example: fraction 0.3 then 0.65 moves 35% of the offset that
        /// frame. If the unit dies, the glide stops partway.
        /// </summary>
        public static IEnumerator Glide(DataHandler me, Vector3 offset,
            float seconds, Color colour)
        {
            if (!MC_PFx.Alive(me)) yield break;
            offset = MC_UnitOps.SafeOffset(me.mainRig.position, offset);
            // The floor keeps t / seconds finite and avoids a zero-length glide.
            seconds = Mathf.Max(0.05f, seconds);
            float t = 0f, done = 0f, nextGhost = 0f;
            int ghosts = 0;
            while (t < seconds && MC_PFx.Alive(me))
            {
                t += Time.deltaTime;
                float f = Ease(t / seconds);
                MC_UnitOps.Move(me, offset * (f - done));
                done = f;
                // A ghost spawns every fifth of the glide, at most 6 in total. The first spawns on
                // the first frame. On a 0.14 s glide the interval is 0.028 s.
                if (t >= nextGhost && ghosts < 6)
                {
                    nextGhost = t + seconds / 5f;
                    ++ghosts;
                    if (MC_FrameCfg.On(MC_FrameCfg.SandeGhosts))
                        MC_Sande.SolidGhost(me.unit, colour, life: 0.45f,
                            offset: Vector3.zero);
                }
                yield return null;
            }
        }

        // Roll sideways out of the incoming line.
        public static IEnumerator DodgeFrom(DataHandler me, Vector3 threat,
            Color colour)
        {
            if (!MC_PFx.Alive(me)) yield break;
            // A near-zero threat falls back to the direction behind the unit.
            Vector3 from = MC_UnitOps.Flat(threat).normalized;
            if (from.sqrMagnitude < 0.01f)
                from = -MC_UnitOps.Flat(me.mainRig.transform.forward).normalized;
            // The direction perpendicular to the threat on the ground plane, with a random sign,
            // picks left or right.
            Vector3 side = Vector3.Cross(Vector3.up, from).normalized *
                (Random.value < 0.5f ? -1f : 1f);
            // The pose is chosen by whether the roll goes toward the unit's own right.
            bool right = Vector3.Dot(side, me.mainRig.transform.right) > 0f;
            PlayPose(me, right ? "SandeDodgeR" : "SandeDodgeL", 0.45f);
            // The step is 1.7 m sideways plus 0.4 m along the threat direction, covered in 0.14 s.
            // The caller waits for it to finish.
            yield return R.StartCoroutine(Glide(me, side * 1.7f + from * 0.4f,
                0.14f, colour));
        }

        // Lunge onto the target, then strike it once.
        public static IEnumerator StrikeAt(DataHandler me, DataHandler t, Color colour)
        {
            if (!MC_PFx.Alive(me)) yield break;
            // If the chosen target died, the nearest foe within 10 m is used instead. With none,
            // the strike is dropped.
            if (!MC_PFx.Alive(t)) t = Nearest(me, 10f, null);
            if (t == null) yield break;

            Vector3 from = me.mainRig.position;
            // The landing point is 1.1 m short of the target on the side the attacker came from,
            // so the unit lands beside the target rather than inside it.
            Vector3 to = t.mainRig.position + MC_UnitOps.Flat(from - t.mainRig.position)
                .normalized * 1.1f;
            PlayPose(me, "SandeLunge", 0.4f);

            yield return R.StartCoroutine(Glide(me, to - from, 0.16f, colour));
            // The strike is checked again after the glide, since either unit may have died during
            // it.
            if (!MC_PFx.Alive(me) || !MC_PFx.Alive(t)) yield break;

            Vector3 dir = MC_UnitOps.Flat(t.mainRig.position - me.mainRig.position)
                .normalized;
            // Damage is 70 plus 4% of the attacker's own max health: a 500 max-health attacker
            // deals 90.
            MC_PFx.Damage(t, 70f + me.maxHealth * 0.04f, dir, me.unit);
            MC_FxPlus.Streaks(t.mainRig.position, new Color(1f, 0.95f, 0.8f),
                count: 10, speed: 5f, life: 0.5f, width: 0.07f);
            MC_FxPlus.Glow(t.mainRig.position, colour, 1.5f, 0.3f);
        }

        // ---- bespoke poses --------------------------------------------------

        static bool posesMade;

        static void PlayPose(DataHandler me, string name, float seconds)
        {
            // Skipped when ability poses are turned off.
            if (!MC_FrameCfg.AbilityPosesOn) return;
            // The three poses are defined once, on the first call that passes the pose setting
            // check.
            if (!posesMade)
            {
                posesMade = true;
                MC_Pose.Define(new MC_Pose.Def
                {
                    Name = "SandeDodgeR", BlendIn = 0.06f, BlendOut = 0.2f,
                    Keys = new[]
                    {
                        new MC_Pose.Key().At(MC_Pose.Limb.RightLeg,
                            new Vector3(0.1f, -0.06f, 0f), 0.7f)
                        .At(MC_Pose.Limb.LeftLeg,
                            new Vector3(0.08f, -0.05f, 0f), 0.6f)
                        .At(MC_Pose.Limb.RightArm,
                            new Vector3(0.3f, 0.05f, 0.1f), 0.6f)
                        .At(MC_Pose.Limb.LeftArm,
                            new Vector3(-0.05f, 0.2f, 0.28f), 0.6f),
                    }
                });
                MC_Pose.Define(new MC_Pose.Def
                {
                    Name = "SandeDodgeL", BlendIn = 0.06f, BlendOut = 0.2f,
                    Keys = new[]
                    {
                        new MC_Pose.Key().At(MC_Pose.Limb.RightLeg,
                            new Vector3(-0.1f, -0.06f, 0f), 0.7f)
                        .At(MC_Pose.Limb.LeftLeg,
                            new Vector3(-0.08f, -0.05f, 0f), 0.6f)
                        .At(MC_Pose.Limb.LeftArm,
                            new Vector3(-0.3f, 0.05f, 0.1f), 0.6f)
                        .At(MC_Pose.Limb.RightArm,
                            new Vector3(0.05f, 0.2f, 0.28f), 0.6f),
                    }
                });
                MC_Pose.Define(new MC_Pose.Def
                {
                    Name = "SandeLunge", BlendIn = 0.05f, BlendOut = 0.2f,
                    Keys = new[]
                    {
                        new MC_Pose.Key { t = 0f }
                            .At(MC_Pose.Limb.RightArm,
                                new Vector3(0.2f, 0.2f, -0.1f), 1f)
                            .At(MC_Pose.Limb.LeftArm,
                                new Vector3(-0.1f, 0.15f, 0.35f), 0.7f)
                            .At(MC_Pose.Limb.RightLeg,
                                new Vector3(0f, -0.05f, 0.05f), 0.6f),
                        new MC_Pose.Key { t = 0.45f }
                            .At(MC_Pose.Limb.RightArm,
                                new Vector3(0.1f, 0.2f, 0.75f), 1f)
                            .At(MC_Pose.Limb.LeftArm,
                                new Vector3(-0.2f, 0.1f, 0.05f), 0.7f)
                            .At(MC_Pose.Limb.RightLeg,
                                new Vector3(0f, -0.04f, 0.1f), 0.6f)
                            .At(MC_Pose.Limb.LeftLeg,
                                new Vector3(0f, -0.02f, 0.08f), 0.5f),
                    }
                });
            }
            // The pose is played for the requested seconds on each call.
            MC_Pose.Play(me, name, seconds, 0.9f);
        }
    }
}
