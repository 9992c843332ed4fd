/*
 * Runs seven named abilities for one character. Run matches the action's name against the
 * constants and either does the work at once or starts a coroutine on the shared runner R, which
 * plays the ability out in steps of one 1/24 s frame. Freeze Frame Kick, Jump Cut, Final Cut and
 * Director's Cut add acceleration stacks on MC_NaoyaState, and the first three move the unit with
 * Step. Frame Cancel and Double Exposure only write state. Cancel empties the plan queue and opens
 * a dodge window on MC_NaoyaGuard. Exposure stores a context that the melee hook later hands back
 * through Echo. Most coroutines check again after a wait that the caster and the target are alive,
 * and stop quietly if not.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Naoya's further abilities: Frame Cancel, Frame Rewind, Double
    /// Exposure, Freeze Frame Kick, Jump Cut, Final Cut and Director's Cut.
    /// </summary>
    public static class MC_NaoyaMore
    {
        /// <summary>
        /// These strings are both the listed names in Entries and the keys that Run switches on, so
        /// changing one changes both at once.
        /// </summary>
        public const string NCancel = "Frame Cancel",
            NRewind = "Frame Rewind", NExposure = "Double Exposure",
            NKick = "Freeze Frame Kick",
            NJump = "Jump Cut", NFinal = "Final Cut", NDirector = "Director's Cut";

        /// <summary>
        /// One film frame, about 0.0417 s. Waits are counted in multiples of it; for example, Frame
        /// * 4f is about 0.167 s.
        /// </summary>
        private const float Frame = 1f / 24f;
        /// <summary>
        /// The coroutines are started on this runner because this class is static and has no
        /// MonoBehaviour of its own to run them.
        /// </summary>
        private static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// The labelled values line up with what Run reads: the first is c.amount, the second
        /// c.radius, the third c.duration and the count is c.count. A null label leaves that slot
        /// unused.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            MC_AnimeKit.A(NCancel, "Jujutsu Kaisen", AbAim.Self,
                "Drops the plan it is in the middle of: the rest of that move " +
                "and any queued moves are cut, it stays where it is and is not " +
                "frozen for breaking the rule. It slips aside once as a planned " +
                "dodge, at the cost of one acceleration stack.",
                null, 0f, null, 0f,
                "Dodge window (s)", 0.8f, "Dodges", 1),
            MC_AnimeKit.A(NRewind, "Jujutsu Kaisen", AbAim.Self,
                "Plays back its last moments: a gold copy of itself runs along " +
                "the path it just took, cutting every enemy that path touched.",
                "Damage", 70f, "Hit width (m)", 1.8f,
                "Replays the last (s)", 1.5f, null, 0),
            MC_AnimeKit.A(NExposure, "Jujutsu Kaisen", AbAim.Self,
                "Double exposure: for a while every melee hit it lands is " +
                "repeated a beat later by an afterimage, hitting the same " +
                "enemy again.",
                "Echo damage", 25f, null, 0f, "Lasts (s)", 8f, null, 0),
            MC_AnimeKit.A(NKick, "Jujutsu Kaisen", AbAim.Enemy,
                "Three quick steps and a kick that lands on a single frame: " +
                "the target is held in a frame, taking extra damage from every " +
                "hit until it breaks.",
                "Damage", 110f, "Range (m)", 12f, "Held for (s)", 1.2f, null, 0),
            MC_AnimeKit.A(NJump, "Jujutsu Kaisen", AbAim.Enemy,
                "A jump cut: the picture flashes white and it is already " +
                "behind the target, cutting it.",
                "Damage", 90f, "Reach (m)", 18f, null, 0f, null, 0),
            MC_AnimeKit.A(NFinal, "Jujutsu Kaisen", AbAim.Enemy,
                "The last cut: it steps to the weakest enemy in reach and cuts " +
                "through it. An enemy below the health threshold is cut down " +
                "outright; a healthier one just takes the damage.",
                "Damage", 140f, "Reach (m)", 14f,
                "Cuts down enemies below %", 30f, null, 0),
            MC_AnimeKit.A(NDirector, "Jujutsu Kaisen", AbAim.Self,
                "Director's cut: everyone else drops to a crawl while it runs " +
                "at 24 frames a second, fully accelerated, with afterimages " +
                "everywhere. When the take ends every enemy in the scene takes " +
                "the cuts that were made.",
                "Damage when it ends", 80f, "Radius (m)", 40f,
                "Lasts (s)", 6f, null, 0),
        };

        /// <summary>
        /// Returns false when the context, its data or the rig is missing, or when the name matches
        /// none of the seven cases. True only means the ability was started: a coroutine may still
        /// end early, for example when no target is in range.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null ||
                c.data.mainRig == null) return false;
            switch (a.Name)
            {
                case NCancel:
                    // The window has a floor of 0.3 s and the dodge count a floor of 1, so a zero
                    // duration or count still gives one short dodge. Cancel's return value is
                    // ignored here.
                    Cancel(c.data, MC_Naoya.Counter(c),
                        Mathf.Max(0.3f, c.duration), Mathf.Max(1, c.count));
                    return true;
                case NRewind: R.StartCoroutine(Rewind(c)); return true;
                case NExposure: Exposure(c); return true;
                case NKick: R.StartCoroutine(Kick(c)); return true;
                case NJump: R.StartCoroutine(Jump(c)); return true;
                case NFinal: R.StartCoroutine(Final(c)); return true;
                case NDirector: R.StartCoroutine(Director(c)); return true;
                default: return false;
            }
        }

        private static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }

        /// <summary>A step: an afterimage left where he was, him moved to
        /// where he lands, and a line drawn between the two.</summary>
        private static void Step(MC_AbilityCtx c, Vector3 to, Color col,
            float ghostLife)
        {
            // The afterimage is laid down before the teleport so that it marks the starting spot.
            // Teleport is given the offset to - from, not the destination.
            MC_ProjFx.GhostHere(c.data, col, ghostLife, 0.12f, true);
            Vector3 from = c.Pos;
            MC_UnitOps.Teleport(c.data, to - from);
            MC_FxPlus.Beam(new[] { from, to }, new Color(col.r, col.g, col.b,
                0.5f), 0.05f, 0.15f, 0.7f);
        }

        // ==================== CANCEL / REWIND ====================

        /// <summary>Frame Cancel: drops the plan and its queued moves,
        /// sheds a stack and opens a dodge window. Returns false if there
        /// was no plan to drop.</summary>
        public static bool Cancel(DataHandler d, Color col, float window,
            int dodges)
        {
            // A dead unit gets nothing and reports that no plan was dropped.
            if (!MC_PFx.Alive(d)) return false;
            var s = d.unit.GetComponent<MC_NaoyaState>();
            bool wasPlanning = s != null && s.planning;
            if (s != null)
            {
                // cancelled becomes true only when a plan was actually running. The queue is
                // cleared and one stack is shed either way.
                s.cancelled = wasPlanning;
                s.queue.Clear();
                if (s.stacks > 0) s.stacks--;
            }
            var g = MC_NaoyaGuard.For(d);
            g.colour = col;
            g.dodgeUntil = Time.time + window;
            // Max keeps a larger dodge count left over from an earlier grant instead of lowering
            // it. The window's end time, by contrast, is simply overwritten.
            g.dodgesLeft = Mathf.Max(g.dodgesLeft, dodges);
            g.dodgeFrames = false; // a cancel needs no perfect beat
            MC_ProjFx.GhostHere(d, col, 0.5f, 0.2f, true);
            MC_FxRework.Ring(d.mainRig.position, Vector3.up, col, 0.3f,
                2f, 0.3f);
            MC_FloatText.Show(d.mainRig.transform, "FRAME CANCEL", col);
            MC_ProjFx.Click(d.mainRig.position);
            // Reports only whether a plan was in progress; the dodge window and the effects are
            // applied regardless.
            return wasPlanning;
        }

        /// <summary>The path he just came, played back as a trail, and
        /// every enemy on it that hasn't already been hit is cut.</summary>
        private static IEnumerator Rewind(MC_AbilityCtx c)
        {
            Color col = MC_Naoya.Rewind(c);
            // Called for its side effect: it ensures the state and trail components exist and sets
            // the stack colour before the path is read.
            MC_NaoyaState.For(c.data, MC_AnimeKit.Col(c, MC_ProjFx.Blue));
            var trail = MC_NaoyaTrail.For(c.data);
            // Asks the trail for the positions recorded over the last duration seconds, with a
            // floor of 0.3 s.
            var path = trail.Last(Mathf.Max(0.3f, c.duration));
            Vector3 here = c.Pos;
            // Fewer than three samples is too little path to replay. Instead, 13 evenly spaced
            // points are laid along a straight 6 m line ending at the current position, with i /
            // 12 running from 0 to 1.
            if (path.Count < 3)
            {
                // Nothing recorded yet: lay a short run behind him.
                Vector3 back = here - Flat(c.data.mainRig.transform.forward) * 6f;
                path.Clear();
                for (int i = 0; i <= 12; i++)
                    path.Add(Vector3.Lerp(back, here, i / 12f));
            }
            // The current position is appended so the replay ends exactly where he stands.
            path.Add(here);

            MC_FloatText.Show(c.data.mainRig.transform, "REWIND", col);
            MC_FxRework.Ring(here, Vector3.up, col, 0.3f, 2.4f, 0.4f);
            MC_ProjFx.Click(here);
            var beam = new Vector3[path.Count];
            for (int i = 0; i < path.Count; i++)
                beam[i] = MC_PFx.Ground(path[i]) + Vector3.up * 0.12f;
            // The beam lasts one Frame per point plus 0.4 s, so it stays visible for the whole
            // replay. For example, 36 points give 1.5 s + 0.4 s = 1.9 s.
            MC_FxPlus.Beam(beam, new Color(col.r, col.g, col.b, 0.45f),
                0.04f, path.Count * Frame + 0.4f, 0.7f);

            // The hit width has a floor of 0.8 m. It is the greatest distance an enemy's rig can
            // be from the current path segment and still be hit.
            float width = Mathf.Max(0.8f, c.radius);
            // The set ensures each enemy takes the cut at most once per rewind, even when several
            // segments pass close to it.
            var hit = new HashSet<DataHandler>();
            // The path is walked one segment per Frame, so replaying n points takes about (n - 1)
            // / 24 s. Each segment is tested against every living unit of another team.
            for (int i = 1; i < path.Count; i++)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 at = path[i];
                // A ghost is spawned only at every third point, offset from the live unit to that
                // point.
                if (i % 3 == 0)
                    MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity,
                        at - c.Pos, col, 0.3f, 0.15f, false, 14);
                foreach (var d in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(d) || d.team == c.Team || hit.Contains(d))
                        continue;
                    if (MC_AnimeKit.SegDist(d.mainRig.position, path[i - 1],
                        at) > width) continue;
                    hit.Add(d);
                    // The knockback follows the segment's flattened direction, scaled to 4.
                    MC_AnimeKit.Hurt(c, d, c.amount,
                        Flat(at - path[i - 1]).normalized * 4f, 1f);
                    MC_FxPlus.Glow(d.mainRig.position, col, 1.6f, 0.15f, true);
                    MC_Naoya.FrameHit(col, d);
                }
                yield return new WaitForSeconds(Frame);
            }
            MC_FxRework.Ring(here, Vector3.up, col, 0.3f, 2f, 0.3f);
        }

        // ==================== EXPOSURE ====================

        /// <summary>Double exposure: for a while every hit he lands is played
        /// again a beat later by an afterimage.</summary>
        private static void Exposure(MC_AbilityCtx c)
        {
            // The Rewind colour is kept for the echo effects. The For call on the next line also
            // resets the stack colour.
            Color col = MC_Naoya.Rewind(c);
            var s = MC_NaoyaState.For(c.data, MC_AnimeKit.Col(c,
                MC_ProjFx.Blue));
            // The effect lasts at least 1 s and deals at least 1 damage. A later cast overwrites
            // all four fields, so only the newest context and damage apply.
            s.exposureUntil = Time.time + Mathf.Max(1f, c.duration);
            s.exposureDamage = Mathf.Max(1f, c.amount);
            // The stored context supplies the attacker and the attacker's position for every echo
            // until exposureUntil passes.
            s.exposureCtx = c;
            s.exposureColour = col;
            MC_FloatText.Show(c.data.mainRig.transform, "DOUBLE EXPOSURE", col);
            MC_ProjFx.GhostHere(c.data, col, 0.5f, 0.2f, true);
            MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.3f, 2.2f, 0.35f);
        }

        /// <summary>Called from the melee hook: what he hits while it's on
        /// gets hit again a beat later, from an afterimage.</summary>
        internal static void Echo(MC_NaoyaState s, DataHandler victim)
        {
            // Skips the echo after expiry, before any Exposure cast, within 0.25 s of the previous
            // echo, or on a dead victim. The throttle is kept per state, so when several enemies
            // are hit within 0.25 s, only the first hit echoes.
            if (s == null || Time.time > s.exposureUntil ||
                s.exposureCtx == null || Time.time < s.nextEcho ||
                !MC_PFx.Alive(victim)) return;
            s.nextEcho = Time.time + 0.25f;
            R.StartCoroutine(EchoRoutine(s, victim));
        }

        private static IEnumerator EchoRoutine(MC_NaoyaState s,
            DataHandler victim)
        {
            MC_AbilityCtx c = s.exposureCtx;
            Color col = s.exposureColour;
            // The victim's position is taken now, before the wait, to place the afterimage; the
            // later punch and hit use its position at that later time.
            Vector3 at = victim.mainRig.position;
            // The direction runs from caster to victim, flattened. When the two are under 0.1 m
            // apart, the caster's facing is used instead so that Normalize has a usable vector.
            Vector3 dir = Flat(at - c.Pos);
            if (dir.sqrMagnitude < 0.01f)
                dir = Flat(c.data.mainRig.transform.forward);
            dir.Normalize();
            // The afterimage is placed 1.3 m short of the victim, on the caster's side.
            MC_ProjFx.Ghost(c.unit, c.Pos, Quaternion.identity,
                at - dir * 1.3f - c.Pos, col, 0.3f, 0.18f, true, 14);
            // Four frames, about 0.167 s, is the beat between the real hit and its echo.
            yield return new WaitForSeconds(Frame * 4f);
            if (!MC_PFx.Alive(victim) || !MC_PFx.Alive(c.data)) yield break;
            MC_Fx3.Punch(victim.mainRig.position, dir, col, 1.2f);
            MC_AnimeKit.Hurt(c, victim, s.exposureDamage, dir * 2f, 0.4f);
            MC_FloatText.Show(victim.mainRig.transform, "ECHO", col);
        }

        // ==================== CUT ====================

        /// <summary>Freeze Frame Kick: three steps toward the target, then a
        /// kick that holds it in a frame.</summary>
        private static IEnumerator Kick(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, MC_ProjFx.Blue);
            // The target search range has a floor of 3 m.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            MC_NaoyaState.For(c.data, col).Add(1);
            MC_CombatHud.Flash(Color.white, 0.2f, 0.05f);
            // Each step covers 1/4, then 1/3, then 1/2 of the gap left. Against a target standing
            // 12 m away he moves 3 m, 3 m and 3 m and ends 3 m short, which is a quarter of any
            // starting gap. The target's position is read again at each step.
            for (int i = 0; i < 3; i++)
            {
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                Vector3 near = Vector3.Lerp(c.Pos, t.mainRig.position,
                    1f / (3 - i + 1));
                Step(c, near, col, 0.4f);
                yield return new WaitForSeconds(Frame * 2f);
            }
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // If he ends on top of the target, his facing supplies the kick direction.
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            if (dir.sqrMagnitude < 0.01f)
                dir = Flat(c.data.mainRig.transform.forward);
            dir.Normalize();
            MC_Fx3.Punch(t.mainRig.position, dir, Color.white, 2.2f);
            MC_AnimeKit.Hurt(c, t, c.amount, dir * 8f, 2f);
            // The hold time has a floor of 0.3 s.
            MC_ProjFrame.Make(c.data, t, Mathf.Max(0.3f, c.duration),
                true, 1.5f, col);
            MC_FloatText.Show(t.mainRig.transform, "FREEZE FRAME", col);
            MC_Vfx.HitStop(0.08f);
            MC_CamShake.ShakeDir(dir, 0.3f, 0.25f);
        }

        /// <summary>Jump Cut: straight past the target, then a cut.</summary>
        private static IEnumerator Jump(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, MC_ProjFx.Blue);
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            MC_NaoyaState.For(c.data, col).Add(1);
            Vector3 from = c.Pos;
            // This is the flattened direction of approach. The landing point is 1.3 m beyond the
            // target along it, so he ends up behind the target.
            Vector3 faceTo = Flat(t.mainRig.position - from).normalized;
            Vector3 to = t.mainRig.position + faceTo * 1.3f;
            MC_CombatHud.Flash(Color.white, 0.55f, 0.08f);
            MC_ProjFx.FilmStrip(MC_PFx.Ground(from), MC_PFx.Ground(to), col, 0.6f);
            Step(c, to, col, 0.45f);
            MC_ProjFx.Click(to);
            // Two frames pass before the cut, during which the target may move or die.
            yield return new WaitForSeconds(Frame * 2f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The cut and its knockback point back toward where he came from.
            Vector3 dir = -faceTo;
            MC_Fx3.Punch(t.mainRig.position, dir, Color.white, 2f);
            MC_AnimeKit.Hurt(c, t, c.amount, dir * 6f, 1f);
            MC_FloatText.Show(t.mainRig.transform, "CUT", col);
            MC_Naoya.FrameHit(col, t);
        }

        /// <summary>Final Cut: moves to the weakest enemy in reach first,
        /// and cuts it down outright if it is below the threshold.</summary>
        private static IEnumerator Final(MC_AbilityCtx c)
        {
            Color col = MC_Naoya.Counter(c);
            // The reach has a floor of 4 m.
            float reach = Mathf.Max(4f, c.radius);
            // The threshold comes from duration in percent, clamped to 5..90. Zero or less uses 30,
            // giving 0.3.
            float below = Mathf.Clamp(c.duration > 0f ? c.duration : 30f,
                5f, 90f) / 100f;
            DataHandler t = null;
            // 99 is above any ratio in which health does not exceed maxHealth, so the first living
            // foe is always taken. After that, the foe with the lowest health/maxHealth wins, and
            // on a tie the earlier foe is kept. maxHealth has a floor of 1 so the division never
            // uses zero.
            float low = 99f;
            foreach (var d in MC_AnimeKit.Foes(c, c.Pos, reach))
            {
                float r = d.health / Mathf.Max(1f, d.maxHealth);
                if (!MC_PFx.Alive(d) || r >= low) continue;
                low = r;
                t = d;
            }
            if (t == null) yield break;
            MC_NaoyaState.For(c.data, MC_AnimeKit.Col(c, MC_ProjFx.Blue)).Add(1);
            // He lands 1.2 m from the target, on his own side of it.
            Vector3 near = t.mainRig.position + Flat(c.Pos - t.mainRig.position)
                .normalized * 1.2f;
            MC_CombatHud.Flash(Color.white, 0.4f, 0.06f);
            Step(c, near, col, 0.5f);
            yield return new WaitForSeconds(Frame * 3f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            Vector3 at = t.mainRig.position;
            Vector3 dir = Flat(at - c.Pos).normalized;
            // The threshold is checked after the three-frame wait, against current health. For
            // example, with a threshold of 0.3, 200 health out of 1000 gives 0.2, which is at or
            // below 0.3, so the foe is cut down.
            bool done = t.health / Mathf.Max(1f, t.maxHealth) <= below;
            // Three slash panels are fanned at -60, 0 and 60 degrees around the cut direction,
            // each lasting four frames.
            for (int i = 0; i < 3; i++)
            {
                var slash = MC_ProjFx.Panel(at + Vector3.up * 0.9f
                    + Random.insideUnitSphere * 0.2f, 0.4f, 1.6f,
                    Frame * 4f);
                slash.transform.rotation = Quaternion.LookRotation(dir)
                    * Quaternion.Euler(0f, 0f, i * 60f - 60f);
            }
            MC_Fx3.Punch(at, dir, Color.white, 3f);
            // Below the threshold: what is left of it, plus the cut.
            float amount = done ? t.health + c.amount : c.amount;
            // Continuing the example, with 200 health left and 140 damage the hit is for 340,
            // which is more than the foe has left. A foe above the threshold takes only the 140.
            MC_AnimeKit.Hurt(c, t, amount, dir * 10f, 2f);
            MC_FloatText.Show(t.mainRig.transform, done ? "FINAL CUT" : "CUT", col);
            MC_Vfx.HitStop(done ? 0.14f : 0.06f);
            MC_CamShake.ShakeDir(dir, done ? 0.5f : 0.25f, 0.3f);
        }

        // ==================== BUFF ====================

        /// <summary>Director's Cut: enemies in reach are slowed and he runs
        /// at full acceleration while it lasts; when it ends every enemy in
        /// reach is hit.</summary>
        private static IEnumerator Director(MC_AbilityCtx c)
        {
            Color col = MC_Naoya.Rewind(c);
            // The span has a floor of 2 s and the reach a floor of 8 m.
            float span = Mathf.Max(2f, c.duration);
            float reach = Mathf.Max(8f, c.radius);
            var s = MC_NaoyaState.For(c.data,
                MC_AnimeKit.Col(c, MC_ProjFx.Blue));
            // The maximum is raised to at least 6 but never lowered, and holdUntil blocks stack
            // decay for the whole span. Add(s.max) then fills the stacks and sets off the max
            // burst, but only if they were below the maximum.
            s.max = Mathf.Max(s.max, 6);
            s.holdUntil = Time.time + span;
            s.Add(s.max);
            MC_Banner.Show("DIRECTOR'S CUT", col);
            MC_CombatHud.Flash(Color.white, 0.5f, 0.1f);
            MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.5f, 10f, 0.6f);
            // The null-conditional call skips the buff when For returns no buff component.
            MC_TimedBuff.For(c.data)?.Set("mc_naoya_director", 1.5f, 0.6f,
                0.25f, span);
            float end = Time.time + span;
            float nextSlow = 0f, nextGhost = 0f;
            // The loop ends when the span runs out or the caster dies. yield return null makes it
            // check on every rendered frame.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                if (Time.time >= nextSlow)
                {
                    // The slow is applied again every 0.4 s with a 0.6 s lifetime, so each
                    // application overlaps the next and the slow does not lapse between them. Foes
                    // that come into reach are caught at the next application.
                    nextSlow = Time.time + 0.4f;
                    foreach (var d in MC_AnimeKit.Foes(c, c.Pos, reach))
                        MC_TimedBuff.For(d)?.Set("mc_naoya_director_slow",
                            0.33f, -0.6f, 0f, 0.6f);
                }
                if (Time.time >= nextGhost)
                {
                    // An afterimage is spawned every 0.125 s, eight a second, whether he is moving
                    // or not.
                    nextGhost = Time.time + 0.125f;
                    MC_ProjFx.GhostHere(c.data, col, 0.3f, 0.14f, true);
                }
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_CombatHud.Flash(Color.white, 0.6f, 0.1f);
            // The final hit goes to foes within reach of where he stands when the span ends, not
            // where the cast began. A foe he is standing on gets a fixed forward direction.
            foreach (var d in MC_AnimeKit.Foes(c, c.Pos, reach))
            {
                Vector3 dir = Flat(d.mainRig.position - c.Pos);
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                MC_Fx3.Punch(d.mainRig.position, dir.normalized, Color.white,
                    1.8f);
                MC_AnimeKit.Hurt(c, d, c.amount, dir.normalized * 6f, 1.5f);
            }
            MC_Vfx.HitStop(0.1f);
        }
    }
}
