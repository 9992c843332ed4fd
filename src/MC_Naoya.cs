/*
 * Runs sixteen named abilities and two damage hooks for one character, with his actions cut into
 * steps of 1/24 of a second. Run matches an action name and either starts a coroutine on the
 * shared kit runner, sends it through Plan so casts of the same kind run one after another, or
 * writes timed windows onto per-unit components. MC_NaoyaState holds acceleration stacks and the
 * plan queue, and MC_NaoyaGuard holds the defensive windows. Intercept reads those windows when he
 * takes damage, and OnHitDealt reacts to hits he deals. Movement draws its path with ShowPlan,
 * then teleports him point by point. If he is pushed off that path or the target moves, RuleBroken
 * calls it off.
 */
using Landfall.TABS.AI.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Naoya - everything is frames. He moves as still pictures, stepping between them at 24 frames a second.
    public static class MC_Naoya
    {
        /// <summary>
        /// Every coroutine in this class is started on this one runner, not on the unit. Each read
        /// goes through MC_AbilityKit.Runner again.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        // anime pacing: 24 frames a second, the way the show is animated
        const float Frame = 1f / 24f;
        /// <summary>
        /// Static, so one counter is shared by every unit. Numbered hits from two casters running
        /// at once count up in the same sequence.
        /// </summary>
        static int frameNo;
        /// <summary>
        /// Starts far in the past so the first FrameHit passes both time checks. The gap is well
        /// over 1.2, so the counter resets to 0, and it is not under 0.1, so the hit is not
        /// throttled.
        /// </summary>
        static float lastFrameHit = -9f;
        /// <summary>
        /// Per-victim time of the last touch-frame from OnHitDealt. OnHitDealt empties it all at
        /// once when it grows past 300 entries. The instance kept is the one MC_BattleReset.Track
        /// returns.
        /// </summary>
        static readonly Dictionary<DataHandler, float> lastTouch =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Base colour for every effect here. Counter and Rewind compare this result against
        /// MC_ProjFx.Blue to decide whether to swap it.
        /// </summary>
        static Color Col(MC_AbilityCtx c) { return MC_AnimeKit.Col(c, MC_ProjFx.Blue); }

        // counters use their own ghost colour, unless turned off
        internal static Color Counter(MC_AbilityCtx c)
        {
            Color col = Col(c);
            // Swaps only when the ghost-colour hook is on and the colour is exactly the default
            // blue. A unit given any other colour keeps it for counters.
            return MC_CombatHooks.On(MC_CombatHooks.NaoyaGhostColours, true) && col == MC_ProjFx.Blue
                ? MC_ProjFx.CounterCol : col;
        }

        // rewinding gets its own ghost colour the same way
        internal static Color Rewind(MC_AbilityCtx c)
        {
            Color col = Col(c);
            // Same test as Counter, but the swap goes to the rewind colour.
            return MC_CombatHooks.On(MC_CombatHooks.NaoyaGhostColours, true) && col == MC_ProjFx.Blue
                ? MC_ProjFx.RewindCol : col;
        }

        // every hit lands on a new frame (anime framing); numbered so multi-hits can be read back
        internal static void FrameHit(Color col, DataHandler victim)
        {
            // With the hook off, or without a victim body, no label, panel or hit stop appears at
            // all.
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaFrameHit, true) || victim == null ||
                victim.mainRig == null) return;
            // The reset runs before the throttle. Hits at 10.0 (F1), 10.05 (skipped), 10.3 (F2)
            // and 12.0 give F1, F2, then F1 again, because 12.0 - 10.3 = 1.7 is over 1.2.
            if (Time.time - lastFrameHit > 1.2f) frameNo = 0;
            // Hits less than a tenth of a second apart share one label. Returning here leaves
            // frameNo and lastFrameHit untouched, so the gap keeps being measured from the last
            // labelled hit.
            if (Time.time - lastFrameHit < 0.1f) return;
            lastFrameHit = Time.time; frameNo++;
            // The panel and label sit 0.9 above the body's main rig, roughly at chest height.
            Vector3 p = victim.mainRig.position + Vector3.up * 0.9f;
            Camera cam = MC_CombatHud.Cam();
            // Takes the flat direction from the camera to the victim so the panel's forward axis
            // runs along the view. Without a camera it falls back to world forward.
            Vector3 f = cam != null ? Flat(p - cam.transform.position) : Vector3.forward;
            GameObject pane = MC_ProjFx.Panel(p, 0.7f, 1.1f, Frame * 2f);
            // Rotation is skipped when the flat direction is near zero, for example with the
            // camera straight overhead. LookRotation has no usable answer for a zero vector.
            if (pane != null && f.sqrMagnitude > 0.001f) pane.transform.rotation = Quaternion.LookRotation(f.normalized);
            MC_FloatText.Show(victim.mainRig.transform, "F" + frameNo, col);
            // The hit stop lasts one frame, 1/24 s or about 0.042 s.
            MC_Vfx.HitStop(Frame);     // a one-frame hit stop
        }

        // one plan at a time: casting again while a plan is underway queues it (up to three)
        static void Plan(MC_AbilityCtx c, Func<IEnumerator> make)
        {
            // With the queue hook off, each cast starts at once and may overlap others. The
            // planning flag is never set on that path.
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaQueue, true)) { R.StartCoroutine(make()); return; }
            // Gets this unit's state component, created with the current colour when it is
            // missing.
            MC_NaoyaState s = MC_NaoyaState.For(c.data, Col(c));
            if (s.planning)
            {
                // At most three casts wait behind the running one. A cast arriving while three
                // already wait is dropped with no text or effect.
                if (s.queue.Count < 3)
                {
                    // Only the factory is stored. The coroutine is built when its turn comes, so
                    // it picks its target and start point then, not at cast time.
                    s.queue.Enqueue(make);
                    MC_FloatText.Show(c.data.mainRig.transform, "QUEUED " + s.queue.Count, Col(c));
                    MC_FxPlus.Glow(c.Pos + Vector3.up * 1.4f, Col(c), 0.5f, 0.3f);
                }
                return;
            }
            // No plan is running, so this cast becomes the first of a new run.
            R.StartCoroutine(RunPlans(s, make));
        }

        // runs the planned casts back to back: each one waits for the last to finish, and a
        // cancel or his death drops the rest
        static IEnumerator RunPlans(MC_NaoyaState s, Func<IEnumerator> first)
        {
            // planning is set before the first yield, so a cast arriving while the first plan runs
            // is queued. cancelled is reset so a cancel left from an earlier run does not stop
            // this one.
            s.planning = true; s.cancelled = false;
            // After each plan the next waiting factory is dequeued. The loop ends when the queue
            // is empty.
            for (Func<IEnumerator> now = first; now != null; now = s.queue.Count > 0 ? s.queue.Dequeue() : null)
            {
                // Yielding a started Coroutine suspends this loop until that plan has fully
                // finished, which is what keeps the plans back to back.
                yield return R.StartCoroutine(now());
                // The state is a component and may be destroyed, so it is checked with Unity's
                // null test. A death or a cancel stops the remaining plans from starting. The
                // running plan also sees the cancel through Cancelled.
                if (s == null || s.data == null || !MC_PFx.Alive(s.data) || s.cancelled) break;
            }
            // Clearing the queue and both flags lets the next cast start a new run instead of
            // queuing behind a plan that no longer exists.
            if (s != null) { s.queue.Clear(); s.planning = false; s.cancelled = false; }
        }

        // was the plan abandoned?
        static bool Cancelled(MC_AbilityCtx c)
        {
            // A unit without a state component counts as not cancelled.
            MC_NaoyaState s = c.unit != null ? c.unit.GetComponent<MC_NaoyaState>() : null;
            return s != null && s.cancelled;
        }

        // ----- settings ------------------------------------------------------------------------
        static float F(MC_AbilityCtx c, string a, string k) { return MC_AbilityOptions.F(c, a, k); }
        /// <summary>
        /// F and B read the number or toggle stored under the action's name and a key. The keys
        /// match those registered in Options, "o" for numbers and "t" for toggles.
        /// </summary>
        static bool B(MC_AbilityCtx c, string a, string k) { return MC_AbilityOptions.B(c, a, k); }
        static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }

        /// <summary>
        /// Builds one option entry. The type of its default, float or bool, is what marks it as a
        /// number or a toggle.
        /// </summary>
        static MC_AbilityOptions.Opt O(string key, string label, object def, string tip = null)
        { return new MC_AbilityOptions.Opt { Key = key, Label = label, Default = def, Tip = tip }; }

        /// <summary>
        /// Fills the registry for every ability except Projection Acceleration (index 3). Entries
        /// are keyed through Names by index, so reordering Names would attach these options to the
        /// wrong abilities.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Names[0] is "24 FPS Dash". Dash clamps o1 to 3..48 frames.
            reg[Names[0]] = new[] { O("o1", "Frames in the dash", 12f, "How many stop-motion steps (and afterimages) the dash is cut into."),
                O("t1", "Enemies it passes are framed", true), O("t2", "Stop-motion body (off: smooth dash, afterimages only)", true, "Turn off if the body jitters."), O("t3", "Leaves a strip of film behind", true) };
            reg[Names[1]] = new[] { O("t1", "Hits on the frame are stored until it breaks", true), O("o1", "Stored damage x", 1.25f), O("t2", "The frame shatters when time runs out (off: it fades)", true) };
            reg[Names[2]] = new[] { O("t1", "Dashes to each frame to break it", true) };
            reg[Names[3]] = new[] { O("o1", "Most stacks", 6f), O("t1", "Speed lines and afterimages while fast", true) };
            // With t2 on, Barrage spreads the same total damage over 24 hits.
            reg[Names[4]] = new[] { O("t1", "The last hit frames the target", true), O("o1", "Framed for (s)", 1f),
                O("t2", "Exactly 24 afterimages, one per frame (off: uses the count)", true, "The total damage stays the same: each of the 24 hits does a share.") };
            reg[Names[5]] = new[] { O("o1", "Steps before the punch", 3f), O("t1", "The sonic boom also hits enemies behind", true), O("t2", "Spends all acceleration stacks for power (+25% each)", true) };
            reg[Names[6]] = new[] { O("o1", "Attacker framed for (s)", 1.2f) };
            reg[Names[7]] = new[] { O("t1", "Melee attackers that miss are framed", true), O("o1", "Framed for (s)", 1f) };
            reg[Names[8]] = new[] { O("o1", "Framed for (s)", 1f) };
            reg[Names[9]] = new[] { O("o1", "Throw strength", 22f), O("t1", "Spends all acceleration stacks for power (+25% each)", true) };
            // Names[12] is "Frame Sync". Its o1 can only raise an ally's cap, never lower it.
            reg[Names[12]] = new[] { O("t1", "Includes itself", true), O("o1", "Most stacks for allies", 6f) };
            reg[Names[14]] = new[] { O("o1", "Starting speed (m/s)", 9f, "Each second in the mode adds an acceleration stack on top."),
                O("t1", "Moves on its own toward enemies (off: only faster)", true, "While you possess it, you always steer."), O("t2", "Ends with a sonic-boom finisher", true),
                O("t3", "Film frames orbit it", true), O("t4", "Line-art afterimage on every few frames", true) };
            reg[Names[15]] = new[] { O("o1", "Damage per thrown pane", 40f), O("t1", "Body flickers between frames", true, "Turn off if the flicker is too much."), O("t2", "Thrown panes frame what they hit", true) };
            // Names[13] is "Rule Enforcement", which reads o1 as a speed limit and o2 as the frame
            // time.
            reg[Names[13]] = new[] { O("o1", "Moving faster than this frames them (m/s)", 5f), O("o2", "Framed for (s)", 1f) };
            // Names[10] is "Time Cell Moon Palace". Its o1 is only the framing limit; damage there
            // grows with speed at any speed.
            reg[Names[10]] = new[] { O("o1", "Moving faster than this frames them (m/s)", 6f),
                O("t1", "The sky darkens to the moon palace", true), O("t2", "Film cells hang in the domain", true) };
            // Names[11] is "Cursed Spirit Naoya".
            reg[Names[11]] = new[] { O("t1", "Glitching outline at 24 frames a second", true), O("t2", "Starts at full acceleration", true) };
        }

        // ----- casting -------------------------------------------------------------------------
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Names it does not own return false, so the caller can hand them to another
            // character's handler. Every name in Names returns true.
            if (Array.IndexOf(Names, a.Name) < 0) return false;
            switch (a.Name)
            {
                // Only Dash, Barrage and Supersonic go through Plan and its queue. Every other
                // case starts at once, whether or not a plan is running.
                case "24 FPS Dash": Plan(c, () => Dash(c, a.Name)); break;
                case "Frame Trap": R.StartCoroutine(Trap(c, a.Name)); break;
                case "Frame Shatter": R.StartCoroutine(ShatterAll(c, a.Name)); break;
                case "Projection Acceleration":
                {
                    Color col = Col(c);
                    MC_NaoyaState s = MC_NaoyaState.For(c.data, col);
                    // The stack cap comes from o1, rounded and clamped to 1..20.
                    s.max = Mathf.Clamp(Mathf.RoundToInt(F(c, a.Name, "o1")), 1, 20);
                    // amount is a percentage per stack: 30 gives 0.3 per stack. A negative amount
                    // becomes 0.
                    s.perStack = Mathf.Max(0f, c.amount) / 100f;
                    s.trails = B(c, a.Name, "t1");
                    // Holds the stacks for at least 0.5 s and adds count stacks, at least one.
                    s.holdUntil = Time.time + Mathf.Max(0.5f, c.duration); s.Add(Mathf.Max(1, c.count));
                    MC_ProjFx.GhostHere(c.data, col, Frame * 12f, 0.15f);
                    MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.3f, 2.2f, 0.35f);
                    MC_FxPlus.Shockwave(c.Feet, 0.2f, 2.5f, col, 0.4f);
                    MC_ProjFx.Click(c.Pos);
                    break;
                }
                case "Afterimage Barrage": Plan(c, () => Barrage(c, a.Name)); break;
                case "Supersonic Punch": Plan(c, () => Supersonic(c, a.Name)); break;
                case "Rule Breaker":
                {
                    Color col = Col(c);
                    MC_NaoyaGuard g = MC_NaoyaGuard.For(c.data);
                    // Rule Breaker only writes a window onto the guard. Intercept does the work
                    // when melee hits arrive before ruleUntil.
                    g.ruleUntil = Time.time + Mathf.Max(0.5f, c.duration);
                    // The share of damage still taken: amount 40 keeps 40% of a qualifying hit.
                    // Values over 100 clamp to full damage.
                    g.ruleTaken = Mathf.Clamp01(c.amount / 100f);
                    g.ruleFrame = Mathf.Max(0.2f, F(c, a.Name, "o1"));
                    // The guard holds one colour shared by Rule Breaker, Planned Dodge and Frame
                    // Skip. Whichever was cast last sets it.
                    g.colour = Counter(c);
                    MC_FloatText.Show(c.data.mainRig.transform, "RULE: 24 FRAMES", col);
                    MC_FxRework.Ring(c.Pos, Vector3.up, col, 2f, 0.6f, 0.4f);
                    MC_ProjFx.GhostHere(c.data, col, 0.6f, 0.2f);
                    break;
                }
                case "Planned Dodge":
                {
                    Color col = Col(c);
                    MC_NaoyaGuard g = MC_NaoyaGuard.For(c.data);
                    g.dodgeUntil = Time.time + Mathf.Max(0.5f, c.duration);
                    // Each dodge in Intercept uses one of these charges. At least one is granted.
                    g.dodgesLeft = Mathf.Max(1, c.count);
                    g.dodgeFrames = B(c, a.Name, "t1");
                    g.dodgeFrame = Mathf.Max(0.2f, F(c, a.Name, "o1"));
                    g.colour = Counter(c);
                    MC_FloatText.Show(c.data.mainRig.transform, "PLANNED", col);
                    MC_ProjFx.GhostHere(c.data, col, 0.4f, 0.15f);
                    break;
                }
                case "Frame Field": R.StartCoroutine(Field(c, a.Name)); break;
                case "Frame Throw": R.StartCoroutine(Throw(c, a.Name)); break;
                case "Time Cell Moon Palace": R.StartCoroutine(MoonPalace(c, a.Name)); break;
                case "Cursed Spirit Naoya": CursedSpirit(c, a.Name); break;
                case "Frame Sync": Sync(c, a.Name); break;
                case "Rule Enforcement": R.StartCoroutine(Enforce(c, a.Name)); break;
                case "Projection Mode": R.StartCoroutine(Mode(c, a.Name)); break;
                case "Frame Skip": R.StartCoroutine(Skip(c, a.Name)); break;
            }
            return true;
        }

        // Projection Mode: while possessed the player steers; unpossessed he runs at the nearest enemy
        // on his own if t1. Every second adds an acceleration stack, and bodies on his trail are hit
        // and may be framed. Being knocked off his own path breaks the rule and ends it. With t2 it
        // ends in a sonic-boom finisher that spends the stacks.
        static IEnumerator Mode(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            DataHandler me = c.data;
            // Projection Mode lasts at least one second, and its base speed is at least 2 m/s.
            float secs = Mathf.Max(1f, c.duration);
            float baseSpeed = Mathf.Max(2f, F(c, action, "o1"));
            bool drive = B(c, action, "t1");
            bool ghosts = B(c, action, "t4");
            float end = Time.time + secs;
            MC_NaoyaState st = MC_NaoyaState.For(me, col);
            // Keeps the stacks held until a second past the mode's end, and gives one stack at the
            // start.
            st.holdUntil = end + 1f; st.Add(1);
            MC_Banner.Show("PROJECTION SORCERY", col);
            MC_ProjFx.Click(c.Pos);
            MC_FxPlus.Glow(c.Pos, Color.white, 4f, 0.15f);
            MC_FxRework.Ring(c.Pos, Vector3.up, Color.white, 0.4f, 4f, 0.35f);
            MC_FxRework.Ring(MC_PFx.Ground(c.Pos) + Vector3.up * 0.05f, Vector3.up, col, 0.5f, 3f, 0.5f);
            MC_ProjFx.Shards(c.Pos + Vector3.up * 0.8f, new Vector3(1.6f, 1.8f, 1.6f), col, 14, 3f);
            MC_CamShake.FovPunch(5f, 0.35f);
            MC_TimedBuff b = MC_TimedBuff.For(me);
            // The buff helper may be missing, so every later Set goes through a null-conditional
            // call.
            if (b != null) b.Set("mc_projectionmode", 1f, 0.15f, 0f, secs);
            MC_StayUpright.For(me, secs + 0.5f);
            // The trail lives 0.3 s past the mode. It is destroyed after the loop either way.
            UnityEngine.TrailRenderer trail = MC_Vfx.Trail(me.mainRig.transform,
                new Color(col.r, col.g, col.b, 0.8f), 0.3f, 0.18f, secs + 0.3f);
            List<GameObject> orbit = new List<GameObject>();
            // With t3, four panels are made. They are spaced 90 degrees apart by the orbit step
            // inside the loop.
            if (B(c, action, "t3")) for (int i = 0; i < 4; i++) orbit.Add(MC_ProjFx.Panel(c.Pos, 0.45f, 0.68f, 0f));
            // Per-cast cooldown map for trail hits, separate from the static lastTouch.
            Dictionary<DataHandler, float> touched = new Dictionary<DataHandler, float>();
            float nextStack = Time.time + 1f, nextTouch = 0f;
            // expected is where the code last put him. On the next pass, the distance between it
            // and his real position measures how far something else pushed him.
            int frame = 0; Vector3 expected = c.Pos; bool broken = false;
            while (Time.time < end && MC_PFx.Alive(me))
            {
                frame++;
                bool possessed = MC_PossessKeys.IsPossessed(c.unit);
                // The drift check runs only while he drives himself. When possessed or not
                // driving, expected just follows him. The first two passes are skipped.
                if (drive && !possessed && frame > 2)
                {
                    Vector3 drift = c.Pos - expected;     // off our own plan: we were knocked around
                    // More than 2.8 m of drift within one pass ends the loop with broken set,
                    // which also skips the finisher. With the rule-break hook off, RuleBroken
                    // returns false and he carries on.
                    if (drift.magnitude > 2.8f && RuleBroken(c, "KNOCKED OFF PLAN")) { broken = true; break; }
                }
                // One stack per second. Each one also pushes the hold a second past the end again.
                if (Time.time >= nextStack) { nextStack = Time.time + 1f; st.holdUntil = end + 1f; st.Add(1); }
                // Speed grows 1.6 m/s per stack, capped at 26. Base 9 with 5 stacks gives 17 m/s,
                // about 0.71 m per 1/24 s step.
                float speed = Mathf.Min(26f, baseSpeed + st.stacks * 1.6f);
                Vector3 before = c.Pos;
                List<DataHandler> near = MC_AnimeKit.NearestFoes(c, 1, 40f);
                DataHandler chase = near.Count > 0 ? near[0] : null;
                // When the player steers, or driving is off, the mode only raises the buff value:
                // 1.4 + 0.15 per stack, so 2.0 at 4 stacks.
                if (possessed || !drive)
                {
                    b?.Set("mc_projectionmode", 1.4f + st.stacks * 0.15f, 0.15f, 0f, Mathf.Max(0.1f, end - Time.time));
                    expected = c.Pos;
                }
                else if (chase != null)
                {
                    Vector3 target = chase.mainRig.position; Vector3 d = Vector3.ProjectOnPlane(target - before, Vector3.up);
                    float dist = d.magnitude;
                    b?.Set("mc_projdrive", 0.05f, 0f, 0f, 0.15f);
                    // Approaches until within 1.3 m. The step is also capped at dist - 1.2, so he
                    // stops about 1.2 m short and never overshoots the foe.
                    if (dist > 1.3f)
                    {
                        Vector3 to = before + d.normalized * Mathf.Min(dist - 1.2f, speed * Frame);
                        // Clear takes 0.6 off the distance it is given, so adding 0.6 here makes
                        // an unobstructed step land exactly on the planned point. It is cast 0.2
                        // up so the ray clears the floor.
                        to = Clear(before + Vector3.up * 0.2f, d.normalized, (to - before).magnitude + 0.6f) - Vector3.up * 0.2f;
                        MC_UnitOps.Teleport(me, to - before);
                        // expected takes the point he was sent to, not his position after the
                        // teleport, so next pass's drift includes any push.
                        expected = to;
                    }
                    else
                    {
                        expected = before;
                        if (Time.time >= nextTouch)
                        {
                            // Close-range hits come every 0.36 s, 0.03 s faster per stack, with a
                            // floor of 0.12 s. At 4 stacks that is 0.24 s.
                            nextTouch = Time.time + Mathf.Max(0.12f, 0.36f - st.stacks * 0.03f);
                            Vector3 toFoe = Flat(target - c.Pos);
                            MC_Fx3.Punch(target, toFoe, col, 1f + st.stacks * 0.1f);
                            MC_AnimeKit.Hurt(c, chase, c.amount, toFoe * 2f, 0.3f);
                            if (frame % 2 == 0) MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity, toFoe * 0.4f,
                                new Color(1f, 1f, 1f, 0.6f), 0.14f, 0f, false, 14);
                            // The chance to frame an unframed target is 0.1 + 0.07 per stack,
                            // capped at 0.6. Three stacks give 0.31; eight or more reach the cap.
                            if (MC_ProjFrame.Of(chase) == null && UnityEngine.Random.value < Mathf.Min(0.6f, 0.1f + st.stacks * 0.07f))
                                MC_ProjFrame.Make(me, chase, 1f, true, 1.15f, col);
                        }
                    }
                }
                else expected = c.Pos;
                // anything caught on his trail this frame gets hit - once a second each
                Vector3 cur = c.Pos;
                // A wide 2.2 m search, then only foes within 1.3 m of this pass's movement segment
                // count. This catches bodies he passed through between steps, not just those he
                // stands next to.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, cur, 2.2f))
                {
                    // Each foe is hit by the trail at most once a second per cast.
                    float last; if (touched.TryGetValue(f, out last) && Time.time - last < 1f) continue;
                    if (MC_AnimeKit.SegDist(f.mainRig.position, before, cur) > 1.3f) continue;
                    touched[f] = Time.time;
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.6f, Flat(f.mainRig.position - cur) * 3f, 0.5f);
                    MC_FxPlus.Glow(f.mainRig.position, Color.white, 1.2f, 0.12f);
                    // Trail hits frame with 0.08 + 0.06 per stack chance, capped at 0.5 from seven
                    // stacks on.
                    if (MC_ProjFrame.Of(f) == null && UnityEngine.Random.value < Mathf.Min(0.5f, 0.08f + st.stacks * 0.06f))
                        MC_ProjFrame.Make(me, f, 0.9f, true, 1.1f, col);
                }
                // With t4, an afterimage is left every fourth pass, but only if he moved more than
                // 0.1 m (squared length over 0.01).
                if (ghosts && frame % 4 == 0)
                {
                    Vector3 d = cur - before;
                    if (d.sqrMagnitude > 0.01f)
                        MC_ProjFx.Ghost(c.unit, before, Quaternion.identity, Vector3.zero,
                            new Color(col.r, col.g, col.b, 0.55f), 0.22f, 0f, false, 16);
                }
                // The film panel is turned along his flat movement, with world forward used when
                // that is near zero.
                if (frame % 8 == 0)     // every 8th frame leaves a film frame behind him
                {
                    Vector3 d = cur - before;
                    if (d.sqrMagnitude > 0.01f)
                    {
                        GameObject s = MC_ProjFx.Panel(cur + Vector3.up * 0.8f, 0.7f, 1.05f, 0.35f);
                        s.transform.rotation = Quaternion.LookRotation(Flat(cur - before).sqrMagnitude > 0.001f ? Flat(cur - before) : Vector3.forward);
                    }
                }
                // A click every 24 passes. Each pass waits one frame plus however long the frame
                // took, so this is about once a second.
                if (frame % 24 == 0) MC_ProjFx.Click(cur);
                for (int i = 0; i < orbit.Count; i++)    // frames circle him in steps
                    if (orbit[i] != null)
                    {
                        // The angle only changes on every second pass (Floor of frame/2), so the
                        // panels jump 15 degrees at a time, in stop-motion. i * 90 keeps the four
                        // apart.
                        Vector3 right = Quaternion.AngleAxis(Mathf.Floor(frame / 2f) * 15f + i * 90f, Vector3.up) * Vector3.forward;
                        // They ride 1.2 m out and bob 0.15 around 0.7 m high, each out of phase by
                        // its index.
                        orbit[i].transform.position = cur + right * 1.2f + Vector3.up * (0.7f + 0.15f * Mathf.Sin(frame * 0.2f + i));
                        orbit[i].transform.rotation = Quaternion.LookRotation(right);
                    }
                yield return new WaitForSeconds(Frame);
            }
            // Any orbit panel still alive breaks into shards and is removed.
            foreach (GameObject o in orbit)
                if (o != null) { MC_ProjFx.Shards(o.transform.position, new Vector3(0.45f, 0.68f, 0.1f), col, 5, 3f); UnityEngine.Object.Destroy(o); }
            if (trail != null) UnityEngine.Object.Destroy(trail, 0.3f);
            // Puts the mode buff back to 1 for a moment instead of waiting for its own timer.
            b?.Set("mc_projectionmode", 1f, 0f, 0f, 0.01f);
            // No finisher if the rule broke, he died, or t2 is off.
            if (broken || !MC_PFx.Alive(me) || !B(c, action, "t2")) yield break;
            // The finisher needs a target within the radius, at least 3. Without one the stacks
            // are not spent.
            DataHandler finale = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (finale == null) yield break;          // he'll need a target to hit
            int spent = st.Spend();
            // Every stack spent adds 25%: 5 stacks give 2.25, so the main hit is amount × 3 ×
            // 2.25.
            float power = 1f + 0.25f * spent;
            Vector3 start = c.Pos;
            Vector3 dir = Flat(finale.mainRig.position - start);
            // The landing point is set back from the target along dir, so he ends beside it, not
            // inside it.
            Vector3 land = finale.mainRig.position - dir * 1f;
            // A six-cell plan is shown for 0.3 s, with a 0.08 s pause before the steps begin.
            ShowPlan(Path(start, land, 6), col, 0.3f);
            yield return new WaitForSeconds(0.08f);
            // Four steps at quarter, half, three-quarters and the full way. Each ghost lasts 12
            // frames, 0.5 s.
            for (int i = 1; i <= 4; i++)              // four stop-motion steps in
            {
                // If either body dies mid-approach, the finisher stops and the spent stacks are
                // lost.
                if (!MC_PFx.Alive(me) || !MC_PFx.Alive(finale)) yield break;
                Step(c, Vector3.Lerp(start, land, i / 4f), col, Frame * 12f);
                MC_FxRework.Ring(c.Pos, dir, new Color(1f, 1f, 1f, 0.5f), 0.4f + i * 0.3f, 1.4f + i * 0.6f, 0.2f);
                yield return new WaitForSeconds(Frame);
            }
            Vector3 hit = finale.mainRig.position;    // then the sonic boom
            MC_FloatText.Show(me.mainRig.transform, "x" + spent + " - SONIC BOOM", Color.white);
            MC_FxRework.Ring(c.Pos + dir * 0.6f, dir, Color.white, 0.3f, 5f, 0.35f);
            MC_FxRework.Ring(c.Pos + dir * 0.6f, dir, col, 0.2f, 3.5f, 0.45f);
            MC_FxPlus.Glow(hit, Color.white, 5f, 0.2f);
            MC_Fx3.Punch(hit, dir, col, 3.5f);
            MC_Fx3.AirBlast(c.Pos, dir, 10f, 28f, Color.white, 2.5f);
            MC_FxPlus.Streaks(hit, Color.white, 50, 18f, 0.4f, 0.07f, 0f);
            MC_Feel.PlayBass(hit);
            MC_AnimeKit.Hurt(c, finale, c.amount * 3f * power, dir * 32f, 7f);
            // Other foes within 3.5 of a point past the target along dir take 1.2 × amount ×
            // power. The main target is excluded, so it is not hit twice.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, hit + dir * 3f, 3.5f))
                if (f != finale) MC_AnimeKit.Hurt(c, f, c.amount * 1.2f * power, dir * 18f, 4f);
            MC_CamShake.ShakeDir(dir, 0.5f, 0.4f);
            // A 0.12 s hit stop closes the finisher, longer than the one-frame stops elsewhere.
            MC_Vfx.HitStop(0.12f);
        }

        // Frame Skip - hits on him may be skipped; each skipped hit leaves a pane behind, and when the
        // skip ends the panes are thrown at the nearest enemies. t1 makes the body flicker; t2 frames
        // what the panes hit.
        static IEnumerator Skip(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            DataHandler me = c.data;
            float secs = Mathf.Max(0.5f, c.duration);
            MC_NaoyaGuard g = MC_NaoyaGuard.For(me);
            g.skipUntil = Time.time + secs;
            // Each incoming hit is skipped with this chance: amount 60 skips about 60% of hits.
            g.skipChance = Mathf.Clamp01(c.amount / 100f);
            // At most this many panes are kept, 1..24. Hits past the cap are still skipped, just
            // without a new pane.
            g.skipMax = Mathf.Clamp(c.count, 1, 24);
            // Frame Skip sets the plain colour, not the counter colour. Panes left from an earlier
            // skip are forgotten here, though not destroyed.
            g.colour = col; g.panes.Clear();
            MC_NaoyaState.For(me, col).Add(1);
            MC_FloatText.Show(me.mainRig.transform, "FRAME SKIP", col);
            MC_ProjFx.Click(c.Pos);
            MC_FxPlus.Glow(c.Pos, col, 3f, 0.2f);
            MC_FxRework.Ring(c.Pos, Vector3.up, new Color(1f, 1f, 1f, 0.7f), 0.3f, 2.5f, 0.3f);
            if (B(c, action, "t1")) MC_FrameSkipLook.For(c.unit, secs, col);
            // The loop just waits. Intercept adds panes to g.panes while skipUntil is in the
            // future.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(me)) yield return null;     // skipped hits collect panes
            // The window is closed before the panes are taken, so no pane is added while they are
            // being thrown.
            g.skipUntil = 0f;
            // A copy is taken, then the guard's list is cleared, so a new Frame Skip or a late
            // Intercept cannot change what is being thrown.
            List<GameObject> panes = new List<GameObject>(g.panes);
            g.panes.Clear();
            // If he died, the panes are removed without hitting anything.
            if (!MC_PFx.Alive(me)) { foreach (GameObject p in panes) if (p != null) UnityEngine.Object.Destroy(p); yield break; }
            float dmg = Mathf.Max(0f, F(c, action, "o1"));
            bool frameThem = B(c, action, "t2");
            // Asks for as many nearest foes within 20 m as there are panes, at least one.
            List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, Mathf.Max(1, panes.Count), 20f);
            if (panes.Count > 0) MC_FloatText.Show(me.mainRig.transform, panes.Count + " FRAMES RETURNED", col);
            for (int i = 0; i < panes.Count; i++)
            {
                GameObject p = panes[i];
                if (p == null) continue;
                // Targets are handed out in turn: 5 panes and 2 foes go to foes 0, 1, 0, 1, 0.
                DataHandler v = foes.Count > 0 ? foes[i % foes.Count] : null;
                // With no foe, the pane shatters in place and does no damage.
                if (v == null) { MC_ProjFx.Shards(p.transform.position, new Vector3(0.8f, 1.2f, 0.1f), col, 8, 3f); UnityEngine.Object.Destroy(p); continue; }
                R.StartCoroutine(FlyPane(c, p, v, dmg, frameThem, col));
                // Panes leave two frames, about 0.083 s, apart. Each flight runs as its own
                // coroutine, so flights overlap.
                yield return new WaitForSeconds(Frame * 2f);       // each pane flies two frames after the last
            }
        }

        // a pane flies at its target along a spinning arc and shatters on it
        static IEnumerator FlyPane(MC_AbilityCtx c, GameObject pane, DataHandler t, float dmg, bool frameThem, Color col)
        {
            Vector3 from = pane.transform.position;
            float t0 = Time.time;
            MC_FxPlus.Glow(from, Color.white, 1f, 0.12f);
            // Each flight lasts 0.28 s. A pane destroyed along the way, for example by its 30 s
            // self-destroy, ends the loop early.
            while (pane != null && Time.time < t0 + 0.28f)
            {
                // The goal is re-read every frame so the pane follows a moving target. If the
                // target dies, the goal becomes the start point and the pane curves back.
                Vector3 goal = MC_PFx.Alive(t) ? t.mainRig.position + Vector3.up * 0.4f : from;
                float k = (Time.time - t0) / 0.28f;
                // k*k starts slow and arrives fast: halfway through the time the pane is a quarter
                // of the way along. The sine adds a 0.8 m arch that peaks at that moment.
                Vector3 at = Vector3.Lerp(from, goal, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.8f;
                // MC_InfinityGuard may change at. When it reports the shot held, the pane hangs
                // there, then shatters with no damage.
                if (MC_InfinityGuard.HoldsShot(pane.transform.position, ref at, c.Team, c.unit, 0.8f, true))
                {
                    yield return MC_InfinityGuard.Hang(pane.transform, at, c.Team, c.unit, 0.8f);
                    if (pane != null)
                    {
                        MC_ProjFx.Shards(pane.transform.position, new Vector3(0.8f, 1.2f, 0.1f), col, 14, 6f);
                        UnityEngine.Object.Destroy(pane);
                    }
                    yield break;
                }
                Vector3 move = at - pane.transform.position;
                pane.transform.position = at;
                if (move.sqrMagnitude > 0.0001f)
                    pane.transform.rotation = Quaternion.LookRotation(move.normalized) * Quaternion.Euler(0f, 0f, k * 720f);
                yield return null;
            }
            // A pane destroyed in flight deals nothing.
            if (pane == null) yield break;
            Vector3 hit = pane.transform.position;
            UnityEngine.Object.Destroy(pane);
            MC_ProjFx.Shards(hit, new Vector3(0.8f, 1.2f, 0.1f), col, 14, 6f);
            MC_ProjFx.Glass(hit);
            MC_FxPlus.Glow(hit, Color.white, 1.6f, 0.15f);
            // Damage only if the target is still alive at impact. It is framed only if t2 is on
            // and it is not already framed.
            if (MC_PFx.Alive(t))
            {
                MC_AnimeKit.Hurt(c, t, dmg, Flat(t.mainRig.position - c.Pos) * 3f, 0.6f);
                if (frameThem && MC_ProjFrame.Of(t) == null) MC_ProjFrame.Make(c.data, t, 0.6f, true, 1f, col);
            }
        }

        // the plan drawn on the ground: glowing cells joined by a strip, the last one marks where it lands
        static void ShowPlan(List<Vector3> pts, Color col, float life)
        {
            // The empty check also protects the last-cell index further down.
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaPlan, true) || pts.Count == 0) return;
            Vector3[] cells = new Vector3[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                // Each cell is snapped to the ground and raised 0.12 so it shows above the floor.
                cells[i] = MC_PFx.Ground(pts[i]) + Vector3.up * 0.12f;
                // Glows go on even cells and the last one: six points light 0, 2, 4 and 5.
                if (i % 2 == 0 || i == pts.Count - 1) MC_FxPlus.Glow(cells[i],
                    new Color(col.r, col.g, col.b, 0.75f), 0.32f, life, false);
            }
            // A strip needs at least two cells; a single cell only gets its glows.
            if (cells.Length >= 2) MC_FxPlus.Beam(cells, new Color(col.r, col.g, col.b, 0.35f), 0.03f, life, 0.7f);
            // The white glow 0.6 above the last cell marks where the move ends.
            MC_FxPlus.Glow(cells[cells.Length - 1] + Vector3.up * 0.6f, Color.white, 0.9f, life);  // where it lands
        }
        // the frames between two points: still pictures, the way it steps between them
        static List<Vector3> Path(Vector3 from, Vector3 to, int frames)
        {
            // Returns exactly frames points. The start is left out and the last point is the
            // target: Path(a, b, 4) gives 0.25, 0.5, 0.75 and 1 of the way. Zero frames gives an
            // empty list.
            List<Vector3> ps = new List<Vector3>(frames);
            for (int i = 1; i <= frames; i++) ps.Add(Vector3.Lerp(from, to, (float)i / frames));
            return ps;
        }
        // time for the plan to show before the first step
        static float PlanPause { get { return MC_CombatHooks.On(MC_CombatHooks.NaoyaPlan, true) ? 0.12f : 0f; } }

        // if the plan breaks, the rule has been broken: he loses his stacks and is framed himself.
        // Returns true when the rule break applies.
        static bool RuleBroken(MC_AbilityCtx c, string why)
        {
            // With the hook off or him dead, this returns false and the caller carries on as if
            // nothing broke. Callers put it after && so it only runs when their condition is
            // already met.
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaRuleBreak, true) || !MC_PFx.Alive(c.data)) return false;
            Color cr = new Color(1f, 0.45f, 0.45f);
            MC_FloatText.Show(c.data.mainRig.transform, "RULE BROKEN - " + why, cr);
            // Every stack is lost at once.
            MC_NaoyaState.For(c.data, Col(c)).Clear();
            // He is framed himself for a second, with no owner.
            MC_ProjFrame.Make(null, c.data, 1f, false, 1f, cr);
            return true;
        }

        // If you're possessing him, the point your cursor aims at. Returns false when there is none,
        // so actions keep their own pick.
        static bool PossessedAim(MC_AbilityCtx c, out Vector3 point)
        {
            // point is zero whenever this returns false, so callers must check the result before
            // using it.
            point = Vector3.zero;
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaAim, true) || !MC_PossessKeys.IsPossessed(c.unit)) return false;
            // An empty aim point, for example nothing under the cursor, counts as no aim.
            Vector3? p = MC_NaoyaAim.AimPoint();
            if (!p.HasValue) return false;
            point = p.Value;
            return true;
        }

        // Called on every hit dealt. A hit by a unit with acceleration state echoes on enemies; while
        // accelerating, a hit on an unframed enemy lands on a frame (once per 1.5s per victim) and may
        // frame the victim, more likely with more stacks.
        public static void OnHitDealt(DataHandler victim, Landfall.TABS.Unit damager, int kind)
        {
            // Only kind 0 hits are handled; every other kind returns before anything runs.
            if (kind != 0 || damager == null || victim == null) return;
            MC_NaoyaState dstate = damager.GetComponent<MC_NaoyaState>();
            // The echo fires on any enemy hit by a unit with a state component, even at zero
            // stacks. It runs before the touch hook is checked, so turning that hook off does not
            // stop it.
            if (dstate != null && victim.team != damager.Team) MC_NaoyaMore.Echo(dstate, victim);
            if (!MC_CombatHooks.On(MC_CombatHooks.NaoyaTouch, true)) return;
            MC_NaoyaState s = damager.GetComponent<MC_NaoyaState>();
            // Needs at least one stack, and the victim must not already be in a frame.
            if (s == null || s.stacks <= 0 || MC_ProjFrame.Of(victim) != null) return;
            if (victim.team == damager.Team) return;      // friendly fire doesn't frame
            float last;
            // One frame-hit per victim every 1.5 s. A burst of hits on the same foe shows a single
            // frame number.
            if (lastTouch.TryGetValue(victim, out last) && Time.time - last < 1.5f) return;    // one frame per pass, not per hit
            // Past 300 entries the whole map is wiped, so every victim's cooldown starts over.
            if (lastTouch.Count > 300) lastTouch.Clear();
            lastTouch[victim] = Time.time;
            FrameHit(s.colour, victim);
            // Chance to frame is 0.06 per stack, capped at 0.5: 4 stacks give 24%, and nine or
            // more reach the cap.
            if (UnityEngine.Random.value < Mathf.Min(0.5f, 0.06f * s.stacks))
                MC_ProjFrame.Make(damager.data, victim, 0.8f, true, 1f, s.colour);
        }

        // Damage coming in on him: a heavy hit calls off a running plan, Frame Skip skips hits and keeps
        // a pane for each, Planned Dodge steps aside, and Rule Breaker cuts the damage and frames a close
        // attacker. Returns true when the hit is cancelled.
        public static bool Intercept(DataHandler victim, ref float damage, Landfall.TABS.Unit damager, int kind)
        {
            MC_NaoyaGuard g = victim != null && victim.unit != null ? victim.unit.GetComponent<MC_NaoyaGuard>() : null;
            // Units that never cast a guard ability have no guard, so even the auto-cancel below
            // needs one. A sure-hit domain bypasses all of this.
            if (g == null || MC_DomainRules.SureHit) return false;
            DataHandler attacker = damager != null ? damager.data : null;
            MC_NaoyaState s = victim.unit.GetComponent<MC_NaoyaState>();
            // A single hit of at least 12% of max health cancels his running plan: with 500 max
            // health, 60 damage. It waits at least 6 s between such cancels.
            if (s != null && s.planning && !s.cancelled && MC_CombatHooks.On(MC_CombatHooks.NaoyaAutoCancel, true) &&
                Time.time >= s.nextAutoCancel && damage >= victim.maxHealth * 0.12f)
            {
                s.nextAutoCancel = Time.time + 6f;
                // The cancel does not stop this hit; the checks below still run on it.
                MC_NaoyaMore.Cancel(victim, MC_CombatHooks.On(MC_CombatHooks.NaoyaGhostColours, true) && s.colour == MC_ProjFx.Blue
                    ? MC_ProjFx.CounterCol : s.colour, 0.8f, 1);
            }
            // While skip is active, each hit rolls against skipChance on its own.
            if (Time.time < g.skipUntil && UnityEngine.Random.value < g.skipChance)
            {
                Vector3 p = victim.mainRig.position;
                // The "SKIPPED" text shows at most every 0.4 s. Ghost and glow play on every
                // skipped hit.
                if (Time.time >= g.nextSkipText)
                {
                    g.nextSkipText = Time.time + 0.4f;
                    MC_FloatText.Show(victim.mainRig.transform, "SKIPPED", g.colour);
                }
                MC_ProjFx.Ghost(victim.unit, p, Quaternion.identity, UnityEngine.Random.insideUnitSphere * 0.15f, Color.white, 0.2f, 0f, false, 14);
                MC_FxPlus.Glow(p, new Color(g.colour.r, g.colour.g, g.colour.b, 0.8f), 1.2f, 0.12f);
                // Destroyed panes are dropped first so they do not count toward the cap.
                g.panes.RemoveAll(x => x == null);
                if (g.panes.Count < g.skipMax)
                {
                    Camera cam = MC_CombatHud.Cam();
                    Vector3 f = cam != null ? Flat(p - cam.transform.position) : Vector3.forward;
                    GameObject pane = MC_ProjFx.Panel(p + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.3f, 0.8f, 1.2f, 0f);
                    pane.transform.rotation = Quaternion.LookRotation(f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward) *
                        Quaternion.Euler(0f, UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(-8f, 8f));
                    g.panes.Add(pane);
                    // A pane never thrown removes itself after 30 s.
                    UnityEngine.Object.Destroy(pane, 30f);
                    MC_ProjFx.Click(p);
                }
                // A skipped hit is fully cancelled, so dodge and Rule Breaker are not reached for
                // it.
                return true;
            }
            // melee here means any enemy attacker within 5 m, whatever its weapon.
            bool melee = attacker != null && attacker.mainRig != null && victim.mainRig != null &&
                (attacker.mainRig.position - victim.mainRig.position).magnitude < 5f && attacker.team != victim.team;
            // A dodge uses a charge on any hit kind, after a failed skip roll, and cancels it.
            if (Time.time < g.dodgeUntil && g.dodgesLeft > 0)
            {
                g.dodgesLeft--;
                Vector3 away = attacker != null && attacker.mainRig != null
                    ? Flat(victim.mainRig.position - attacker.mainRig.position) : Flat(victim.mainRig.transform.forward);
                // The sidestep is a sideways move of 1.4, randomly left or right, plus 0.6 along
                // the away direction.
                Vector3 move = Vector3.Cross(Vector3.up, away) * (UnityEngine.Random.value < 0.5f ? 1f : -1f) * 1.4f + away * 0.6f;
                MC_ProjFx.Ghost(victim.unit, victim.mainRig.position, Quaternion.identity, move, Color.white, 0.35f, 0.25f, false, 30);
                MC_FxPlus.Beam(new[] { victim.mainRig.position, victim.mainRig.position + move },
                    new Color(g.colour.r, g.colour.g, g.colour.b, 0.6f), 0.04f, 0.25f, 0.7f);
                MC_ProjFx.GhostHere(victim, g.colour, 0.6f, 0.2f);
                // He is moved by the offset, so he lands relative to where he stood.
                MC_UnitOps.Teleport(victim, move);
                MC_FloatText.Show(victim.mainRig.transform, "PLANNED", g.colour);
                MC_ProjFx.Click(victim.mainRig.position);
                // The attacker is framed only when t1 was on, it was close, and the hit was kind
                // 0.
                if (g.dodgeFrames && melee && kind == 0) MC_ProjFrame.Make(victim, attacker, g.dodgeFrame, true, 1f, g.colour);
                return true;
            }
            // Rule Breaker needs kind 0, an enemy within 5 m, and that enemy not already framed.
            // Once framed, further hits from it take full damage until the frame ends.
            if (Time.time < g.ruleUntil && kind == 0 && melee && MC_ProjFrame.Of(attacker) == null)
            {
                // The damage is changed through the ref: 80 damage with ruleTaken 0.4 becomes 32.
                // The method still returns false, so the reduced hit goes ahead.
                damage = damage * g.ruleTaken;
                MC_ProjFrame.Make(victim, attacker, g.ruleFrame, true, 1f, g.colour);
                MC_FloatText.Show(attacker.mainRig.transform, "RULE BROKEN", g.colour);
            }
            return false;
        }

        // Frame Sync: gives acceleration stacks to allies in range (and himself if t1), raising their
        // stack cap to o1
        static void Sync(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            float secs = Mathf.Max(0.5f, c.duration);
            // At least one stack is given. The cap is clamped to 1..20.
            int stacks = Mathf.Max(1, c.count);
            int cap = Mathf.Clamp(Mathf.RoundToInt(F(c, action, "o1")), 1, 20);
            bool includeSelf = B(c, action, "t1");
            MC_ProjFx.Click(c.Pos);
            MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.5f, Mathf.Max(2f, c.radius), 0.45f);
            int n = 0;
            // Every unit is scanned and filtered by team, self and the radius (at least 1), so
            // this costs the same however few allies stand close.
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d) || d.team != c.Team) continue;
                if (d == c.data && !includeSelf) continue;
                if ((d.mainRig.position - c.Pos).magnitude > Mathf.Max(1f, c.radius)) continue;
                MC_NaoyaState t = MC_NaoyaState.For(d, col);
                // The cap is only raised, never lowered: an ally already at 10 keeps 10 even if o1
                // is 6.
                t.max = Mathf.Max(t.max, cap);
                // The per-stack value is overwritten with this cast's amount, whatever it was
                // before.
                t.perStack = Mathf.Max(0f, c.amount) / 100f;
                // The hold is only extended, so a longer hold already running is kept.
                t.holdUntil = Mathf.Max(t.holdUntil, Time.time + secs);
                t.Add(stacks);
                MC_ProjFx.GhostHere(d, col, Frame * 12f, 0.15f);
                MC_FxPlus.Beam(new[] { c.Pos, d.mainRig.position }, new Color(col.r, col.g, col.b, 0.6f), 0.04f, 0.3f, 0.7f);
                MC_FloatText.Show(d.mainRig.transform, "24 FPS SYNC", col);
                n++;
            }
            // The banner shows only when more than one unit got stacks. He alone, with t1, does
            // not count.
            if (n > 1) MC_Banner.Show("FRAME SYNC", col);
        }

        // Rule Enforcement: a speed limit (m/s) in a radius around him. Enemies moving faster than it
        // are hurt and framed for o2 seconds.
        static IEnumerator Enforce(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            // The radius is at least 1.5, the limit 0.5 m/s, and the frame time 0.2 s.
            float r = Mathf.Max(1.5f, c.radius);
            float secs = Mathf.Max(0.5f, c.duration);
            float limit = Mathf.Max(0.5f, F(c, action, "o1"));
            float trap = Mathf.Max(0.2f, F(c, action, "o2"));
            MC_NaoyaState.For(c.data, col).Add(1);
            MC_FloatText.Show(c.data.mainRig.transform, "RULE ENFORCED", col);
            MC_ProjFx.Click(c.Pos);
            // Both timers start at zero, so the first pass draws the ring and checks speeds at
            // once.
            float end = Time.time + secs, nextRing = 0f, nextCheck = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 p = c.Pos;
                if (Time.time >= nextRing)
                {
                    // The ring is redrawn every 0.5 s with a 0.5 s life, so it stays on screen
                    // without stacking up.
                    nextRing = Time.time + 0.5f;
                    MC_FxRework.Ring(MC_PFx.Ground(p) + Vector3.up * 0.06f, Vector3.up,
                        new Color(col.r, col.g, col.b, 0.55f), r * 0.98f, r, 0.5f);
                    // Six glows 60 degrees apart on the rim, turning 40 degrees a second from one
                    // redraw to the next.
                    for (int i = 0; i < 6; i++)
                        MC_FxPlus.Glow(MC_PFx.Ground(p + Quaternion.AngleAxis(Time.time * 40f + i * 60f, Vector3.up) * Vector3.forward * r) + Vector3.up * 0.7f,
                            new Color(col.r, col.g, col.b, 0.6f), 0.5f, 0.45f, false);
                }
                if (Time.time >= nextCheck)
                {
                    // Speeds are checked ten times a second, not every frame.
                    nextCheck = Time.time + 0.1f;
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, p, r))
                    {
                        // A framed foe is skipped, so each foe is hit once per frame it serves,
                        // not every check.
                        if (MC_ProjFrame.Of(f) != null || MC_Freeze.IsFrozen(f)) continue;   // already framed / frozen solid
                        // Speed is the main rig's velocity. A foe moving exactly at the limit
                        // passes.
                        if (f.mainRig.velocity.magnitude <= limit) continue;                 // holding the limit: clean
                        MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f);
                        MC_ProjFrame.Make(c.data, f, trap, true, 1f, col);
                        MC_FloatText.Show(f.mainRig.transform, "TOO FAST", col);
                    }
                }
                yield return null;
            }
        }

        // step Naoya to a spot, leaving a ghost where he stood; one frame per call
        static void Step(MC_AbilityCtx c, Vector3 to, Color col, float ghostLife)
        {
            // The ghost is left at the old spot before the move, so it marks where he stood.
            MC_ProjFx.GhostHere(c.data, col, ghostLife, 0.12f);
            Vector3 from = c.Pos;
            // He is moved by the offset from his current position, so he ends at to even if
            // something pushed him since the last step.
            MC_UnitOps.Teleport(c.data, to - from);
            MC_FxPlus.Beam(new[] { from, to }, new Color(col.r, col.g, col.b, 0.5f), 0.05f, 0.15f, 0.7f);
        }

        // don't stand in walls: stop short of any map surface in the way
        static Vector3 Clear(Vector3 from, Vector3 dir, float dist)
        {
            // The hits from RaycastAll are in no set order, so the loop keeps the nearest blocking
            // one itself. Only the "Map" layer counts.
            foreach (RaycastHit h in Physics.RaycastAll(from, dir, dist, LayerMask.GetMask("Map")))
                if (h.normal.y < 0.55f && h.distance < dist) dist = h.distance;   // walls/slopes, not floor
            // Stops 0.6 before the wall, never behind the start. A wall at 3 gives 2.4, and one at
            // 0.4 gives the start point. With no wall it still returns dist - 0.6.
            return from + dir * Mathf.Max(0f, dist - 0.6f);
        }
        // a point put back on the ground at the given height above it
        static Vector3 OnGround(Vector3 p, float height)
        {
            // Used so every dash point keeps the same height over uneven ground.
            return MC_PFx.Ground(p) + Vector3.up * height;
        }

        // the turn from his current facing to a direction, on the flat
        static Quaternion Facing(DataHandler user, Vector3 look)
        {
            Vector3 now = Flat(user.mainRig.transform.forward);
            Vector3 want = Flat(look);
            // The turn from his current flat facing to the wanted one. Barrage uses it to aim each
            // afterimage at the target.
            return Quaternion.FromToRotation(now, want);
        }

        // 24 FPS Dash: a planned line cut into frames. t2 makes the body step in stop-motion (off: a smooth
        // dash with afterimages); every enemy passed is hit on a frame, t1 frames them, t3 leaves a film strip.
        static IEnumerator Dash(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            // The number of frames is o1, clamped to 3..48.
            int frames = Mathf.Clamp(Mathf.RoundToInt(F(c, action, "o1")), 3, 48);
            bool frameThem = B(c, action, "t1");
            bool stopMotion = B(c, action, "t2");
            float trap = Mathf.Max(0.2f, c.duration);
            // The default direction comes from AimDir toward a target within radius + 5.
            Vector3 dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f));
            Vector3 start = c.Pos;
            // The normal dash is at least 2 m long.
            float range = Mathf.Max(2f, c.radius);
            bool desperate = false;
            // possessed: he dashes to the aimed point, as far as a longer desperation-length dash
            Vector3 reach;
            if (PossessedAim(c, out reach))
            {
                Vector3 toward = Vector3.ProjectOnPlane(reach - start, Vector3.up);
                // An aim point closer than 0.5 m (squared 0.25) is ignored and the normal dash is
                // kept.
                if (toward.sqrMagnitude > 0.25f)
                {
                    dir = toward.normalized;
                    // The distance is clamped to 2..max(range × 2.5, 35): radius 10 allows up to
                    // 35, and radius 20 up to 50.
                    range = Mathf.Clamp(toward.magnitude, 2f, Mathf.Max(range * 2.5f, 35f));
                    desperate = true;
                }
            }
            // possessed but without an aim point: a long dash down the camera's view
            else if (MC_CombatHooks.On(MC_CombatHooks.NaoyaAim, true) && MC_PossessKeys.IsPossessed(c.unit))
            {
                Camera cam = MC_CombatHud.Cam();
                if (cam != null && Flat(cam.transform.forward).sqrMagnitude > 0.01f)
                {
                    dir = Flat(cam.transform.forward).normalized;
                    range = Mathf.Max(range * 2.5f, 35f);
                    desperate = true;
                }
            }
            // A long dash gets about one frame per 1.2 m, never fewer than the option and at most
            // 48. A 35 m dash gets 29 frames.
            if (desperate) frames = Mathf.Clamp(Mathf.RoundToInt(range / 1.2f), frames, 48);
            // Cast from 0.6 up so low steps do not count as walls. An open path still ends 0.6
            // short of range.
            Vector3 end = Clear(start + Vector3.up * 0.6f, dir, range) - Vector3.up * 0.6f;
            // It counts as hitting a wall when the flat travel is under 60% of range: a 10 m dash
            // stopped at 5 m. The rule breaks only after the dash is finished.
            bool wall = Vector3.ProjectOnPlane(end - start, Vector3.up).magnitude < range * 0.6f;   // ran into something
            // His height over the floor is kept for every point, between 0.3 and 2.5, so slopes do
            // not sink or lift him.
            float height = Mathf.Clamp(start.y - MC_PFx.Ground(start).y, 0.3f, 2.5f);
            end = OnGround(end, height);              // the endpoint sits at his height over the floor
            // the whole path is drawn before he starts
            if (desperate) MC_CombatHud.Flash(Color.white, 0.25f, 0.05f);
            // The plan stays up for the whole dash, the pause and 0.15 s: 12 frames give 0.5 +
            // 0.12 + 0.15 = 0.77 s.
            ShowPlan(Path(start, end, frames), col, frames * Frame + PlanPause + 0.15f);
            if (PlanPause > 0f) yield return new WaitForSeconds(PlanPause);
            MC_NaoyaState.For(c.data, col).Add(1);
            MC_StayUpright.For(c.data, frames * Frame + 0.4f);
            MC_NaoyaState dashState = MC_NaoyaState.For(c.data, col);
            MC_ProjFx.Click(start);
            MC_FxRework.Ring(start, dir, Color.white, 0.4f, 1.8f, 0.25f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Read once. Taking control mid-dash does not switch the drift check off.
            bool possessed = MC_PossessKeys.IsPossessed(c.unit);
            Vector3 prev = start;
            for (int i = 1; i <= frames; i++)
            {
                // Checked every frame, so a cancel or death stops the dash where he stands.
                if (!MC_PFx.Alive(c.data) || Cancelled(c)) yield break;
                Vector3 to = OnGround(Vector3.Lerp(start, end, (float)i / frames), height);
                // Tick gets the frame number and the total.
                dashState.Tick(i, frames);
                // Drift is measured against the last planned point. More than 2.5 m means he was
                // pushed, and the dash ends there.
                if (stopMotion && !possessed && i > 1)   // knocked off the path: the plan broke
                {
                    Vector3 drift = c.Pos - prev;
                    if (drift.magnitude > 2.5f && RuleBroken(c, "KNOCKED OFF PLAN")) yield break;
                }
                // With stop-motion he teleports to each point. Otherwise his body stays put in the
                // loop and only a moving ghost goes along the line.
                if (stopMotion) Step(c, to, col, 0.35f + i * 0.015f);
                else MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity, to - c.Pos, col, 0.35f + i * 0.015f, 0.12f, true, 30);
                // Hit tests use the planned segment, not his body. A smooth dash hits along the
                // line even while he has not moved yet.
                foreach (DataHandler f in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(f) || f.team == c.Team || hit.Contains(f)) continue;
                    if (MC_AnimeKit.SegDist(f.mainRig.position, prev, to) > 1.4f) continue;
                    // The set makes each enemy take the dash hit only once, however many segments
                    // pass near it.
                    hit.Add(f);
                    MC_AnimeKit.Hurt(c, f, c.amount, dir * 3f, 1f);
                    MC_FxPlus.Glow(f.mainRig.position, Color.white, 1.5f, 0.15f);
                    FrameHit(col, f);                                              // every strike lands on a frame
                    if (frameThem) MC_ProjFrame.Make(c.data, f, trap, true, 1f, col);
                }
                prev = to;
                yield return new WaitForSeconds(Frame);
            }
            // Without stop-motion, the body jumps to the end only here.
            if (!stopMotion && MC_PFx.Alive(c.data)) MC_UnitOps.Teleport(c.data, end - c.Pos);
            if (B(c, action, "t3")) MC_ProjFx.FilmStrip(MC_PFx.Ground(start), MC_PFx.Ground(end), col, 0.9f);
            MC_FxRework.Ring(end, dir, col, 0.3f, 2f, 0.3f);
            if (wall) RuleBroken(c, "RAN INTO A WALL");
        }

        // Frame Trap: he steps up to the target in stop-motion, hits it and traps it in a frame.
        // t1 stores hits on the frame (o1 scales them), t2 shatters it when time runs out.
        static IEnumerator Trap(MC_AbilityCtx c, string action)
        {
            // The target must be within the radius, at least 2.
            Color col = Col(c);
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
            if (t == null) yield break;
            MC_NaoyaState.For(c.data, col).Add(1);
            // He aims for a spot set back from the target toward himself, so he ends next to it.
            Vector3 to = t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1f;
            // where the target is when the plan is drawn; if they move too far, the rule breaks
            Vector3 planned = t.mainRig.position;
            // One step per 1.5 m, rounded, at most 6: 7.5 m gives 5 steps and 1 m gives 1. Under
            // 0.75 m rounds to 0, and he does not move at all.
            int steps = Mathf.Clamp(Mathf.RoundToInt((to - c.Pos).magnitude / 1.5f), 0, 6);
            Vector3 start = c.Pos;
            // At least one plan cell is drawn even when there are no steps.
            ShowPlan(Path(start, to, Mathf.Max(1, steps)), col, steps * Frame + PlanPause + 0.15f);
            if (PlanPause > 0f) yield return new WaitForSeconds(PlanPause);
            Vector3 prev = start;
            for (int j = 1; j <= steps; j++)
            {
                if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
                // From the second step on, more than 2.5 m off the last planned point breaks the
                // rule.
                if (j > 1 && (c.Pos - prev).magnitude > 2.5f && RuleBroken(c, "KNOCKED OFF PLAN")) yield break;
                // With 0 steps the loop never runs, so there is no division by zero here.
                prev = Vector3.Lerp(start, to, (float)j / steps);
                Step(c, prev, col, 0.4f);
                yield return new WaitForSeconds(Frame);
            }
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // If the target drifted more than 3.5 m from where it stood when the plan was drawn,
            // there is no hit and no trap.
            if ((t.mainRig.position - planned).magnitude > 3.5f && RuleBroken(c, "TARGET MOVED")) yield break;
            MC_FxPlus.Glow(c.data.rightHand != null ? c.data.rightHand.position : c.Pos, col, 1.2f, 0.2f);
            MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
            // t1 stores hits on the frame and o1, at least 0.1, scales them. The frame lasts the
            // duration, at least 0.2 s.
            MC_ProjFrame trap = MC_ProjFrame.Make(c.data, t, Mathf.Max(0.2f, c.duration),
                B(c, action, "t1"), Mathf.Max(0.1f, F(c, action, "o1")), col);
            // Make may return null; shatterAtEnd is set only when a frame was made.
            if (trap != null) trap.shatterAtEnd = B(c, action, "t2");
        }

        // Frame Shatter: breaks every frame he owns in range, one after another; with t1 he steps to
        // each one first
        static IEnumerator ShatterAll(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            bool dash = B(c, action, "t1");
            List<MC_ProjFrame> frames = new List<MC_ProjFrame>();
            // The list is built before any waiting, so frames made during the shatter are not
            // included. The radius is not clamped, so 0 only catches frames at his own position.
            foreach (MC_ProjFrame f in MC_ProjFrame.All)
                if (f != null && f.owner == c.data && f.target != null && f.target.mainRig != null &&
                    (f.target.mainRig.position - c.Pos).magnitude <= c.radius) frames.Add(f);
            if (frames.Count == 0) MC_FloatText.Show(c.data.mainRig.transform, "NO FRAMES", new Color(0.7f, 0.7f, 0.75f));
            else
            {
                MC_NaoyaState.For(c.data, col).Add(1);
                MC_Banner.Show("SHATTER", col);
                foreach (MC_ProjFrame f in frames)
                {
                    // Frames may end during the waits, so each is checked again before use.
                    if (f == null || f.target == null || !MC_PFx.Alive(c.data)) continue;
                    Vector3 goal = f.target.mainRig.position;
                    // With t1 he steps to 1.1 along the flat direction short of the frame and
                    // punches. Otherwise only a beam links him to it.
                    if (dash) { Step(c, goal - Flat(goal - c.Pos) * 1.1f, col, 0.45f); MC_Fx3.Punch(goal, Flat(goal - c.Pos), col, 1.5f); }
                    else MC_FxPlus.Beam(new[] { c.Pos, goal }, col, 0.05f, 0.25f, 0.7f);
                    f.Shatter(c.amount, c, false);
                    // Two frames apart when he steps, 0.05 s otherwise.
                    yield return new WaitForSeconds(dash ? Frame * 2f : 0.05f);
                }
                MC_Vfx.HitStop(0.08f);       // a hard stop after the last frame breaks
            }
        }

        // "Afterimage Barrage": afterimages strike the target from all round, then he steps in for a
        // closing punch. t2 makes it exactly 24 hits sharing the damage; t1 frames the target at the end.
        static IEnumerator Barrage(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
            if (t == null) yield break;
            MC_NaoyaState.For(c.data, col).Add(1);
            bool exact = B(c, action, "t2");
            // The count is clamped to 2..16 hits.
            int count = Mathf.Clamp(c.count, 2, 16);
            int n = exact ? 24 : count;
            // In exact mode the total is kept: count 8 and amount 10 make 80 damage, split into 24
            // hits of about 3.33.
            float perHit = exact ? c.amount * count / 24f : c.amount;
            // A random starting angle, so each barrage begins from a different side.
            float spin = UnityEngine.Random.value * 360f;
            MC_FloatText.Show(t.mainRig.transform, "24 FRAMES", col);
            for (int i = 0; i < n; i++)
            {
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data) || Cancelled(c)) yield break;
                Vector3 target = t.mainRig.position;
                MC_NaoyaState.For(c.data, col).Tick(i + 1, n);
                // Hits are spread evenly around, 360/n apart (15 degrees for 24), with up to 15
                // degrees of random jitter.
                Vector3 side = Quaternion.AngleAxis(spin + i * (360f / n) + UnityEngine.Random.Range(-15f, 15f), Vector3.up) * Vector3.forward;
                Vector3 from = target + side * 1.5f;
                Vector3 dir = Flat(target - from);
                // The afterimage is placed by offset from his body. He does not move during the
                // barrage itself.
                MC_ProjFx.Ghost(c.unit, c.Pos, Facing(c.data, dir), from - c.Pos, col, 0.45f, 0.18f, true, 30);
                MC_FxPlus.Beam(new[] { from + Vector3.up * 0.3f, target }, Color.white, 0.06f, 0.12f, 0.7f);
                MC_Fx3.Punch(target, dir, col, 1.2f);
                MC_AnimeKit.Hurt(c, t, perHit, dir * (exact ? 0.8f : 2f), exact ? 0.2f : 0.5f);
                MC_FxRework.Ring(target, dir, new Color(1f, 1f, 1f, 0.6f), 0.2f, 1f, 0.15f);
                if (exact) MC_ProjFx.Panel(from + Vector3.up * 0.9f, 0.7f, 1.1f, Frame * 2f).transform.rotation = Quaternion.LookRotation(dir);
                // A short hit stop on every sixth hit in exact mode, every third otherwise.
                if (i % (exact ? 6 : 3) == 0) MC_Vfx.HitStop(0.03f);
                // In exact mode the hits come at 24 a second, 24 hits in about one second.
                // Otherwise 16 a second.
                yield return new WaitForSeconds(exact ? Frame : 0.0625f);
            }
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The closing step ends 1.1 along the flat direction short of the target. The final
            // punch does twice amount.
            Vector3 stand = t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1.1f;
            Step(c, stand, col, 0.5f);
            Vector3 hitDir = Flat(t.mainRig.position - c.Pos);
            MC_Fx3.Punch(t.mainRig.position, hitDir, Color.white, 2.2f);
            MC_AnimeKit.Hurt(c, t, c.amount * 2f, hitDir * 6f, 2f);
            MC_Vfx.HitStop(0.08f);
            if (B(c, action, "t1"))
                MC_ProjFrame.Make(c.data, t, Mathf.Max(0.2f, F(c, action, "o1")), true, 1f, col);
        }

        // "Supersonic Punch": he steps in, faster each step, then punches with a sonic boom; t1 lets the
        // boom hit enemies behind, t2 spends his acceleration stacks for power.
        static IEnumerator Supersonic(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            MC_NaoyaState s = MC_NaoyaState.For(c.data, col);
            // Stacks are spent before the new one is added, so this cast's own stack is kept. Four
            // spent give power 2.0.
            int spent = B(c, action, "t2") ? s.Spend() : 0;       // spends accelerated frames for power
            float power = 1f + 0.25f * spent;
            if (spent > 0) MC_FloatText.Show(c.data.mainRig.transform, "x" + spent + " SPENT", Color.white);
            s.Add(1);
            // The steps come from o1, clamped to 1..8.
            int steps = Mathf.Clamp(Mathf.RoundToInt(F(c, action, "o1")), 1, 8);
            MC_StayUpright.For(c.data, 1.0f);
            Vector3 planned = t.mainRig.position;      // where they are when drawn - a side-step breaks it
            ShowPlan(Path(c.Pos, planned, steps + 1), col, 0.5f + PlanPause);
            if (PlanPause > 0f) yield return new WaitForSeconds(PlanPause);
            for (int i = 0; i < steps; i++)
            {
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data) || Cancelled(c)) yield break;
                // Each step covers 1/(steps - i + 1) of the remaining distance to where the target
                // is now. With 3 steps and 12 m: 3, 3, 3, leaving 3 m for the final step.
                Vector3 to = Vector3.Lerp(c.Pos, t.mainRig.position, 1f / (steps - i + 1));
                Step(c, to, col, 0.5f);
                MC_FxRework.Ring(c.Pos, Flat(t.mainRig.position - c.Pos), new Color(1f, 1f, 1f, 0.5f), 0.4f + i * 0.3f, 1.2f + i * 0.6f, 0.2f);
                // The waits shrink as 0.1/(i + 1), 0.1, 0.05, 0.033 s, so he speeds up.
                yield return new WaitForSeconds(0.1f / (i + 1));     // picking up speed
            }
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The target is allowed more room here than in Frame Trap, 4 m from the plan, before
            // the rule breaks.
            if ((t.mainRig.position - planned).magnitude > 4f && RuleBroken(c, "TARGET MOVED")) yield break;
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            Step(c, t.mainRig.position - dir * 1.0f, col, 0.6f);
            Vector3 hit = t.mainRig.position;
            MC_FxRework.Ring(c.Pos + dir * 0.6f, dir, Color.white, 0.3f, 4.5f, 0.35f);
            MC_FxRework.Ring(c.Pos + dir * 0.6f, dir, col, 0.2f, 3f, 0.45f);
            MC_FxPlus.Glow(hit, Color.white, 4f, 0.2f);
            MC_Fx3.Punch(hit, dir, col, 3f);
            MC_Fx3.AirBlast(c.Pos, dir, 9f, 25f, Color.white, 2f);
            MC_FxPlus.Streaks(hit, Color.white, 40, 16f, 0.35f, 0.07f, 0f); MC_Feel.PlayBass(hit);
            // The main hit is amount × power, with heavy knockback along dir.
            MC_AnimeKit.Hurt(c, t, c.amount * power, dir * 30f, 6f);
            if (B(c, action, "t1"))                     // the boom passes through and on
                foreach (DataHandler f in MC_AnimeKit.Foes(c, hit + dir * 3f, 3f)) if (f != t) MC_AnimeKit.Hurt(c, f, c.amount * 0.4f * power, dir * 18f, 4f);
            MC_CamShake.ShakeDir(dir, 0.45f, 0.35f);
            MC_Vfx.HitStop(0.12f);
        }

        // "Frame Field": film frames circle him; enemies inside are hurt and framed, each at most once
        // per frame time plus a second
        static IEnumerator Field(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            // Between 3 and 16 panels, on a radius of at least 1.5.
            int n = Mathf.Clamp(c.count, 3, 16);
            float r = Mathf.Max(1.5f, c.radius);
            float secs = Mathf.Max(0.5f, c.duration);
            float trap = Mathf.Max(0.2f, F(c, action, "o1"));
            MC_NaoyaState.For(c.data, col).Add(1);
            List<GameObject> panels = new List<GameObject>();
            for (int i = 0; i < n; i++) panels.Add(MC_ProjFx.Panel(c.Pos, 0.9f, 1.35f, 0f));
            Dictionary<DataHandler, float> last = new Dictionary<DataHandler, float>();
            float end = Time.time + secs;
            float spin = 0f;
            MC_ProjFx.Click(c.Pos);
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // The circle turns 40 degrees a second, scaled by frame time.
                spin += Time.deltaTime * 40f;        // the film frames circle the zone for its whole life
                Vector3 p = c.Pos;
                for (int i = 0; i < n; i++)
                {
                    if (panels[i] == null) continue;
                    Vector3 dir = Quaternion.AngleAxis(spin + i * 360f / n, Vector3.up) * Vector3.forward;
                    float wave = Mathf.Sin(Time.time * 2f + i) * 0.15f;
                    panels[i].transform.position = p + dir * r + Vector3.up * (0.6f + wave);   // they drift up and down
                    panels[i].transform.rotation = Quaternion.LookRotation(dir);
                    // Each panel grows in from zero width: the first is full after 1/6 s, and the
                    // eleventh (i = 10) after about 0.42 s.
                    float grow = Mathf.Clamp01((secs - (end - Time.time)) * 6f - i * 0.15f);   // they come up a few at a time
                    panels[i].transform.localScale = new Vector3(0.9f * grow, 1.35f, 1f);
                }
                foreach (DataHandler f in MC_AnimeKit.Foes(c, p, r))
                {
                    float at;
                    // A foe is hit again only after the frame time plus one second: with a 1 s
                    // frame, every 2 s.
                    if (last.TryGetValue(f, out at) && Time.time - at < trap + 1f) continue;
                    last[f] = Time.time;
                    MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f);
                    MC_ProjFrame.Make(c.data, f, trap, true, 1f, col);
                    MC_FxPlus.Beam(new[] { p + Vector3.up * 0.6f, f.mainRig.position }, col, 0.04f, 0.2f, 0.7f);
                }
                yield return null;
            }
            foreach (GameObject g in panels)
                if (g != null) { MC_ProjFx.Shards(g.transform.position, new Vector3(0.9f, 1.35f, 0.1f), col, 8, 4f); UnityEngine.Object.Destroy(g); }
        }

        // "Frame Throw": he steps in, holds the target in a frame and throws it at the biggest enemy
        // cluster (or straight ahead); the landing hits everyone near it
        static IEnumerator Throw(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
            if (t == null) yield break;
            MC_NaoyaState s = MC_NaoyaState.For(c.data, col);
            // With t1 the stacks are spent before this cast's stack is added. throwPower is 1 +
            // 0.25 per stack spent.
            int spent = B(c, action, "t1") ? s.Spend() : 0;       // spends accelerated frames for power
            float throwPower = 1f + 0.25f * spent;
            if (spent > 0) MC_FloatText.Show(c.data.mainRig.transform, "x" + spent + " SPENT", Color.white);
            s.Add(1);
            Vector3 go = t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1f;   // step in
            // He only steps in when more than 1.5 m from the set-back spot.
            if ((go - c.Pos).magnitude > 1.5f) Step(c, go, col, 0.4f);
            // The 2 s frame holds the target until Launch. If no frame is made, there is no throw.
            MC_ProjFrame lock_ = MC_ProjFrame.Make(c.data, t, 2f, false, 1f, col);     // seize it and hold it
            if (lock_ == null) yield break;
            yield return new WaitForSeconds(0.3f);             // a beat before the throw
            // A frame object that has ended since the hold reads as null under Unity's check, and
            // the throw is dropped.
            if (!MC_PFx.Alive(t) || lock_ == null) yield break;
            // Without a cluster, the aim is 10 m straight ahead.
            Vector3 aim = c.Pos + c.Forward * 10f;       // default: down the aim
            int most = 0;
            foreach (DataHandler p in MC_AnimeKit.Foes(c, c.Pos, 25f))   // the biggest cluster within 25m wins
            {
                if (p == t) continue;
                // The count includes the candidate itself. The comparison is strictly greater, so
                // on a tie the first cluster found wins.
                int near = MC_AnimeKit.Foes(c, p.mainRig.position, 3f).Count;
                if (near > most) { most = near; aim = p.mainRig.position; }
            }
            Vector3 dir = aim - t.mainRig.position; dir.y = 0f; dir = dir.normalized;
            // The hold is released first, or the impulse would act on a body still pinned by the
            // frame.
            lock_.Launch();                             // release the hold so the throw controls it
            float power = Mathf.Max(5f, F(c, action, "o1"));
            // Push strength is at least 5, with 30% of it upward: 22 gives 22 forward and 6.6 up.
            MC_UnitOps.Impulse(t, dir * power + Vector3.up * power * 0.3f);
            MC_FxRework.Ring(t.mainRig.position, dir, Color.white, 0.3f, 1.6f, 0.2f);
            // ride it out: it ends on the cluster, when it stops, or after 1.4s
            float t0 = Time.time;
            // The flight ends when another foe is within 1.8 m, when it is under 2 m/s after the
            // first 0.35 s, or after 1.4 s.
            while (Time.time < t0 + 1.4f && lock_ != null && MC_PFx.Alive(t))
            {
                bool near = false;
                foreach (DataHandler f in MC_AnimeKit.Foes(c, t.mainRig.position, 1.8f)) if (f != t) { near = true; break; }
                if (near) break;
                if (Time.time - t0 > 0.35f && t.mainRig.velocity.magnitude < 2f) break;   // it hit something and stopped
                yield return null;
            }
            // If the thrown target died, the impact is placed at the aim point.
            Vector3 end = MC_PFx.Alive(t) ? t.mainRig.position : aim;
            // The frame is broken with 0 damage; the landing hit below does the harm.
            if (lock_ != null) lock_.Shatter(0f, c, false);
            MC_FxPlus.Shockwave(MC_PFx.Ground(end), 0.3f, 3.5f, col, 0.4f);
            // Every foe within 3 of the landing is hit, the thrown target included.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, end, 3f))    // the landing hits everyone near it
                MC_AnimeKit.Hurt(c, f, c.amount * throwPower, Flat(f.mainRig.position - end) * 8f, 3f);
            MC_CamShake.Shake(0.25f, 0.25f);
        }

        // "Time Cell Moon Palace": a domain over a radius with a grid on the ground and a moon overhead.
        // Everyone inside takes damage that grows with how fast they move, and those faster than o1 are
        // framed. t1 darkens the sky; t2 hangs film cells in the air.
        static IEnumerator MoonPalace(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            Vector3 here = c.Pos;
            Vector3 g = MC_PFx.Ground(here);
            // The domain radius is at least 3.
            float r = Mathf.Max(3f, c.radius);
            float secs = Mathf.Max(0.5f, c.duration);
            float limit = Mathf.Max(0.5f, F(c, action, "o1"));
            float dps = c.amount;
            MC_Banner.Show("DOMAIN EXPANSION: TIME CELL MOON PALACE", col);
            MC_PostFx look = B(c, action, "t1")
                ? MC_PostFx.Make("MoonPalace", -55f, new Color(0.72f, 0.78f, 0.95f), 25f, 0.5f,
                    new Color(0.02f, 0.03f, 0.08f), 0.2f, 0.4f, new Color(0.6f, 0.68f, 0.95f))
                : null;
            // the moon: a bright disc with a wider coloured glow, high up behind the domain
            Vector3 moonPos = g + Vector3.up * (r * 2.2f + 10f) - c.Forward * r;
            // The moon sits r × 2.2 + 10 above the ground point and r back against his facing: r
            // 10 puts it 32 up and 10 behind. Both glows outlive the domain by 0.5 s.
            MC_FxPlus.Glow(moonPos, new Color(0.95f, 0.97f, 1f), r * 1.4f, secs + 0.5f, false);
            MC_FxPlus.Glow(moonPos, col, r * 2.6f, secs + 0.5f, false);
            // the ground grid over the circle, dividing it into squares
            float step = 2f;
            // Grid lines every 2 m from -r to r. Each a gives one line along z and one along x, so
            // together they mark squares.
            for (float a = -r; a <= r; a += step)
            {
                // Half the chord across the circle at offset a: r 10 and a 6 give e 8, so the line
                // runs from -8 to 8.
                float e = Mathf.Sqrt(Mathf.Max(0f, r * r - a * a));
                MC_FxPlus.Beam(new[] { MC_PFx.Ground(g + new Vector3(a, 0f, -e)) + Vector3.up * 0.05f,
                                       MC_PFx.Ground(g + new Vector3(a, 0f, e)) + Vector3.up * 0.05f },
                               new Color(col.r, col.g, col.b, 0.6f), 0.05f, secs, 0.7f);
                MC_FxPlus.Beam(new[] { MC_PFx.Ground(g + new Vector3(-e, 0f, a)) + Vector3.up * 0.05f,
                                       MC_PFx.Ground(g + new Vector3(e, 0f, a)) + Vector3.up * 0.05f },
                               new Color(col.r, col.g, col.b, 0.6f), 0.05f, secs, 0.7f);
            }
            // the cells hanging in the air (t2): three rings of 14, 11 and 8
            List<GameObject> cells = new List<GameObject>();
            // With t2, three rings of panels, 14 + 11 + 8 = 33. SpinCells reads them back in the
            // same order.
            if (B(c, action, "t2"))
                for (int k = 0; k < 3; k++)
                    for (int n = 14 - k * 3, i = 0; i < n; i++) cells.Add(MC_ProjFx.Panel(g, 1.4f, 2.1f, secs + 0.5f));
            // Started even when the list is empty, in which case it only waits out the time.
            R.StartCoroutine(SpinCells(cells, g, r, secs));   // not tied to the hit loop
            R.StartCoroutine(MC_AnimeKit.Domain(c, here, r, secs, col, 0.2f, list =>
            {
                foreach (DataHandler d in list)
                {
                    // Frozen units inside take no damage and are not framed.
                    if (MC_Freeze.IsFrozen(d)) continue;   // frozen solid - nothing
                    float spd = d.mainRig.velocity.magnitude;
                    // damage grows with how fast they're moving
                    float hit = dps * 0.2f * Mathf.Clamp(spd / 2.5f, 0.1f, 3f);
                    // Each callback deals amount × 0.2 × speed/2.5, with the speed factor clamped
                    // to 0.1..3. At amount 20, 5 m/s gives 8; standing still gives 0.4.
                    MC_AnimeKit.Hurt(c, d, hit, Vector3.zero, 0f);
                    // a body moving in here leaves afterimages
                    if (spd > 1f && UnityEngine.Random.value < 0.3f)
                        MC_ProjFx.Ghost(d.unit, d.mainRig.position, Quaternion.identity, Vector3.zero,
                            new Color(col.r, col.g, col.b, 0.5f), 0.15f, 0f, false, 10);
                    // Anyone faster than o1 gets a 1 s frame on each callback, with no check for a
                    // frame already in place.
                    if (spd > limit) MC_ProjFrame.Make(c.data, d, 1f, true, 1f, col);
                }
            }));
            // The coroutine waits the domain's length, then only fades the sky. Cells and the hit
            // loop end on their own timers.
            yield return new WaitForSeconds(secs);
            if (look != null) look.End(0.6f);
        }

        // the cells in the dome keep turning (bands alternate direction) and grow in, three bands
        // at rising heights
        static IEnumerator SpinCells(List<GameObject> cells, Vector3 g, float r, float secs)
        {
            float end = Time.time + secs, t0 = Time.time;
            while (Time.time < end)
            {
                // i walks the whole list across bands, so band sizes must match the 14/11/8
                // creation order. The i < cells.Count test stops at the list's end.
                int i = 0;
                for (int band = 0; band < 3; band++)
                    for (int n = 14 - band * 3, k = 0; k < n && i < cells.Count; k++, i++)
                    {
                        GameObject cell = cells[i];
                        if (cell == null) continue;
                        // Bands turn at 8, 13 and 18 degrees a second, the middle one backward. k
                        // spreads each band evenly.
                        Vector3 d = Quaternion.AngleAxis((Time.time - t0) * (8f + band * 5f) * (band % 2 == 0 ? 1f : -1f) + k * 360f / n, Vector3.up) * Vector3.forward;
                        // With r 10 the bands sit 9.8, 9.0 and 8.2 out, and 1.5, 4.1 and 6.7 up.
                        cell.transform.position = g + d * r * (0.98f - band * 0.08f) + Vector3.up * (1.5f + band * 2.6f);
                        cell.transform.rotation = Quaternion.LookRotation(d);
                        // Panels grow in over about a third of a second, each 0.05 later than the
                        // one before it in its band.
                        float grow = Mathf.Clamp01((Time.time - t0) * 3f - k * 0.05f);
                        cell.transform.localScale = new Vector3(1.4f * grow, 2.1f, 1f);
                    }
                yield return null;
            }
            foreach (GameObject cell in cells)
                if (cell != null) { MC_ProjFx.Shards(cell.transform.position, new Vector3(1.4f, 2.1f, 0.1f), MC_ProjFx.Blue, 6, 3f); UnityEngine.Object.Destroy(cell); }
        }

        // Cursed Spirit Naoya: a timed form with an accelerating aura, optional growth (radius),
        // a paper-white look and glowing eyes. t1 glitches at 24 frames a second, t2 starts him at
        // full acceleration.
        static void CursedSpirit(MC_AbilityCtx c, string action)
        {
            Color col = Col(c);
            Color paper = new Color(0.85f, 0.84f, 0.9f);
            float secs = Mathf.Max(0.5f, c.duration);
            // formUntil is set on the host, which times the form.
            c.host.formUntil = Time.time + secs;
            // he accelerates the whole time he's the spirit
            MC_AnimeKit.Aura(c, secs, col, 1.3f, c.amount / 100f, 0.25f);
            // Growth only when radius is positive and he is not already giant: radius 30 scales
            // him to 1.3.
            if (c.radius > 0f && !c.host.giant) c.host.StartCoroutine(c.host.Giant(1f + c.radius / 100f, secs));
            MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(paper, false, 0.8f), secs);
            MC_Vfx.GlowEyes(c.unit, new Color(0.8f, 0.9f, 1f), secs);
            MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.15f, 0.15f, 0.2f, 0.6f), secs, 15f, 0.8f, 1.5f);
            MC_FxPlus.Pillar(c.Feet, col, 1.2f, 9f, 0.8f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, col, 0.6f);
            MC_Banner.Show("CURSED SPIRIT", paper);
            MC_NaoyaState st = MC_NaoyaState.For(c.data, col);
            // t2 fills his stacks up to the current cap and holds them for the form's length.
            if (B(c, action, "t2")) { st.holdUntil = Time.time + secs; st.Add(st.max); }
            if (B(c, action, "t1")) R.StartCoroutine(Glitch(c.data, col, secs));   // 24 FPS in and out
        }
        // t1 - the spirit flickers: afterimages and dark glitch fragments every two frames
        static IEnumerator Glitch(DataHandler d, Color col, float secs)
        {
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                // The loop runs every two frames, about 0.083 s. Half the passes leave an
                // afterimage lasting three frames.
                if (UnityEngine.Random.value < 0.5f)
                    MC_ProjFx.Ghost(d.unit, d.mainRig.position, Quaternion.identity,
                        UnityEngine.Random.insideUnitSphere * 0.12f,
                        new Color(col.r, col.g, col.b, 0.45f), Frame * 3f, 0f, false, 14);
                // a short dark glitch fragment where he was
                if (UnityEngine.Random.value < 0.08f)
                {
                    // About 8% of passes draw a short dark three-point line within 0.5 m of him.
                    Vector3 at = d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.5f;
                    Vector3 spread = UnityEngine.Random.onUnitSphere * 0.3f;
                    MC_FxPlus.Beam(new[] { at - spread, at + UnityEngine.Random.insideUnitSphere * 0.1f, at + spread },
                        new Color(0.08f, 0.06f, 0.1f, 0.9f), 0.04f, 0.5f, 0.7f);
                }
                yield return new WaitForSeconds(Frame * 2f);
            }
        }

        /// <summary>
        /// The order is load-bearing: Options registers settings by index into this array, and Run
        /// rejects any name not listed here.
        /// </summary>
        public static readonly string[] Names = new[] { "24 FPS Dash", "Frame Trap", "Frame Shatter", "Projection Acceleration",
            "Afterimage Barrage", "Supersonic Punch", "Rule Breaker", "Planned Dodge", "Frame Field",
            "Frame Throw", "Time Cell Moon Palace", "Cursed Spirit Naoya",
            "Frame Sync", "Rule Enforcement", "Projection Mode", "Frame Skip" };
    }
}
