/*
 * Coroutine abilities run once per cast. Each reads its settings from the ability context, spawns
 * effects, hurts foes found through MC_AnimeKit, and yields until its time or steps run out. The
 * JujutsuB pair share per-caster stacks through MC_NaoyaState: Enforce adds one, Mode adds one
 * each second and may spend them all on a closing sonic boom. The Mixed helpers turn a centre,
 * directions and angles into point arrays that Ribbon draws as beams, and the water and lightning
 * routines combine these with caster movement through MC_UnitOps. Most routines check after their
 * waits that the caster is still alive and stop early if not.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        static partial class JujutsuB
        {
            // A ring around the caster: any foe inside that moves faster than the limit is hurt and
            // caught in a frame for the trap time.
            internal static IEnumerator Enforce(MC_AbilityCtx c)
            {
                Color col = NCol(c);
                // Radius is floored at 1.5 and duration at 0.5, so a zero or negative context
                // value still gives a visible ring and a short run; for example, radius 0 gives r
                // = 1.5.
                float r = Mathf.Max(1.5f, c.radius), a = Mathf.Max(0.5f, c.duration);
                // The limit is compared against each foe's rig speed, so it is in units per
                // second. The 0.5 floor means a zero option still spares foes drifting slower than
                // that.
                float limit = Mathf.Max(0.5f, MC_AbilityOptions.F(c, "Rule Enforcement", "o1"));
                float trap = Mathf.Max(0.2f, MC_AbilityOptions.F(c, "Rule Enforcement", "o2"));
                // Adds one stack to the caster's shared state, which Mode can later spend on its
                // finisher.
                MC_NaoyaState.For(c.data, col).Add(1);
                MC_HeroFx.Say(c.data, "24 frames. Follow the rule.", col, 0.75f, 1.3f);
                MC_ProjFx.Click(c.Pos);
                var outer = MC_PFx.NewLine("MC_JJBReelOut", col, 0.07f, 48, true);
                var inner = MC_PFx.NewLine("MC_JJBReelIn", col, 0.07f, 48, true);
                var panes = new List<GameObject>();
                // The panes are given a lifetime one second longer than the loop, and the finally
                // block shatters and destroys any that remain. The loops check for null in case a
                // pane is already gone.
                for (int i = 0; i < 6; i++) { var p = MC_ProjFx.Panel(c.Pos, 0.7f, 1.05f, a + 1f); panes.Add(p); }
                // Both timers start at zero, so the pane step and the foe scan both fire on the
                // first iteration.
                float end = Time.time + a, nextCheck = 0f;
                int frame = 0; float nextFrame = 0f;
                try
                {
                    // The loop ends when the duration runs out or Ok(c) fails; either way, control
                    // leaves through the finally block, which removes the visuals.
                    while (Time.time < end && Ok(c))
                    {
                        Vector3 fE = c.Feet + Vector3.up * 0.06f;
                        MC_PFx.SetRing(outer, fE, r, 0f);
                        MC_PFx.SetRing(inner, fE, r * 0.9f, 0f);
                        // Pane steps run at a fixed eight per second (every 0.125 s), independent
                        // of frame rate, and each step advances frame.
                        if (Time.time >= nextFrame)
                        {
                            nextFrame = Time.time + 0.125f;
                            frame++;
                            for (int i = 0; i < panes.Count; i++)
                            {
                                if (panes[i] == null) continue;
                                // Each step turns the ring by 7.5 degrees, and the six panes sit
                                // 60 degrees apart; one full turn takes 48 steps, which is six
                                // seconds.
                                Vector3 dir = Quaternion.AngleAxis(frame * 7.5f + i * 60f, Vector3.up) * Vector3.forward;
                                panes[i].transform.position = fE + dir * r * 0.95f + Vector3.up * 0.6f;
                                // Each pane's forward axis points along the ring's tangent at its
                                // position.
                                panes[i].transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir));
                            }
                            // On every second step (four times a second), a short white tick is
                            // drawn from 0.9r to the rim.
                            if (frame % 2 == 0)
                            {
                                // Because frame is even here, the angle is a multiple of 30
                                // degrees, so the ticks cycle through twelve fixed clock
                                // positions.
                                Vector3 d = Quaternion.AngleAxis(frame * 15f, Vector3.up) * Vector3.forward;
                                MC_FxPlus.Beam(new[] { fE + d * r * 0.9f, fE + d * r }, Color.white, 0.12f, 0.15f, 0.7f);
                            }
                        }
                        if (Time.time >= nextCheck)
                        {
                            // The foe scan runs ten times a second rather than every frame.
                            nextCheck = Time.time + 0.1f;
                            foreach (var d in MC_AnimeKit.Foes(c, c.Pos, r))
                            {
                                // Foes already held in a frame or frozen are skipped, so a caught
                                // foe is not hurt again on every scan. Once freed, it can be
                                // caught again if it is still too fast.
                                if (MC_ProjFrame.Of(d) != null || MC_Freeze.IsFrozen(d)) continue;
                                // With limit 3, a foe moving at 4 is punished, while one moving at
                                // exactly 3 is spared.
                                if (d.mainRig.velocity.magnitude <= limit) continue;
                                MC_AnimeKit.Hurt(c, d, c.amount, Vector3.zero, 0f);
                                MC_ProjFrame.Make(c.data, d, trap, true, 1f, col);
                                MC_FxPlus.Glow(d.mainRig.position, Color.white, 1.6f, 0.12f, true);
                                MC_ProjFx.Click(d.mainRig.position);
                                MC_FloatText.Show(d.mainRig.transform, "TOO FAST", col);
                            }
                        }
                        yield return null;
                    }
                }
                finally
                {
                    Object.Destroy(outer.gameObject); Object.Destroy(inner.gameObject);
                    foreach (var p in panes) if (p != null) { MC_ProjFx.Shards(p.transform.position, new Vector3(0.7f, 1.05f, 0.1f), col, 4, 2f); Object.Destroy(p); }
                }
            }

            /// <summary>
            /// Shared palette colours used by the JujutsuB routines.
            /// </summary>
            internal static readonly Color Blue = new Color(.25f, .55f, 1f), RedC = new Color(1f, .1f, .12f),
                Ink = new Color(.02f, .02f, .03f), Gold = new Color(1f, .82f, .35f), Blood = new Color(.8f, .03f, .08f),
                Flesh = new Color(.76f, .62f, .6f), Soul = new Color(.55f, .65f, .8f);

            // Projection mode: the caster gains a stack every second and, when driving, races at the
            // nearest foe, hurting and sometimes framing what it passes. Optionally ends with a stepped
            // approach and a sonic boom on a target, scaled by the stacks spent.
            internal static IEnumerator Mode(MC_AbilityCtx c)
            {
                Color col = NCol(c);
                DataHandler me = c.data;
                float a = Mathf.Max(1f, c.duration);
                float baseSpeed = Mathf.Max(2f, MC_AbilityOptions.F(c, "Projection Mode", "o1"));
                // Option t1 enables racing at foes, and t4 makes the step ghosts visible (alpha
                // 0.5 instead of 0).
                bool drive = MC_AbilityOptions.B(c, "Projection Mode", "t1");
                bool ghosts = MC_AbilityOptions.B(c, "Projection Mode", "t4");
                var state = MC_NaoyaState.For(me, col);
                float end = Time.time + a;
                // holdUntil is set to one second after the mode ends, and it is renewed each time
                // a stack is gained.
                state.holdUntil = end + 1f;
                state.Add(1);
                MC_Banner.Show("PROJECTION SORCERY", col);
                MC_ProjFx.Click(c.Pos);
                MC_FxPlus.Glow(c.Pos, Color.white, 5f, 0.15f, true);
                MC_FxRework.Ring(c.Pos, Vector3.up, Color.white, 0.4f, 4.5f, 0.35f);
                MC_ProjFx.Shards(c.Pos + Vector3.up * 0.8f, new Vector3(1.6f, 1.8f, 1.6f), col, 14, 3f);
                MC_CamShake.FovPunch(6f, 0.35f);
                MC_StayUpright.For(me, a + 0.5f);
                var trail = MC_Vfx.Trail(me.mainRig.transform, new Color(col.r, col.g, col.b, .8f), 0.3f, 0.18f, a + 0.3f);
                // Records when each foe was last hit by the sweep, giving every foe a one-second
                // cooldown.
                var touched = new Dictionary<DataHandler, float>();
                // The first extra stack comes after one second. nextHit starts at 0, so the first
                // punch is not delayed.
                float nextStack = Time.time + 1f, nextHit = 0f;
                int frame = 0;
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    frame++;
                    if (Time.time >= nextStack)
                    {
                        nextStack = Time.time + 1f;
                        // One stack per second; a five-second mode adds about four stacks on top
                        // of the one added at the start.
                        state.holdUntil = end + 1f; state.Add(1);
                        MC_ProjFx.Click(c.Pos);
                        MC_FxRework.Ring(c.Pos, Vector3.up, new Color(1f, 1f, 1f, .6f), 0.3f, 2f, 0.2f);
                    }
                    // Speed climbs with the stacks up to a cap.
                    float b = Mathf.Min(28f, baseSpeed + state.stacks * 1.8f);
                    // feet is the position before this iteration's step. Together with now it
                    // forms the segment that the sweep below tests foes against.
                    Vector3 feet = c.Pos;
                    // Racing happens only with t1 set and the unit not possessed. Otherwise the
                    // caster gets the mode buff below instead.
                    bool race = drive && !MC_PossessKeys.IsPossessed(c.unit);
                    var near = MC_AnimeKit.NearestFoes(c, 1, 40f);
                    DataHandler target = near.Count > 0 ? near[0] : null;
                    if (!race)
                    {
                        // The buff value grows by 0.15 per stack; 4 stacks give 2.0. It lasts for
                        // the time remaining in the mode, at least 0.1 s.
                        MC_TimedBuff.For(me)?.Set("mc_projectionmode", 1.4f + state.stacks * 0.15f, 0.15f, 0f, Mathf.Max(0.1f, end - Time.time));
                    }
                    if (target != null && race)
                    {
                        Vector3 toFoe = MC_AnimeKit.Flat(target.mainRig.position - feet);
                        // This short 0.15 s buff is refreshed on every racing iteration, so it
                        // lapses soon after racing stops.
                        MC_TimedBuff.For(me)?.Set("mc_projdrive", 0.05f, 0f, 0f, 0.15f);
                        float gap = (target.mainRig.position - feet).magnitude;
                        // Beyond 1.4 units the caster steps closer; within that range it punches
                        // instead.
                        if (gap > 1.4f)
                        {
                            // The step covers two Frames at speed b, capped at gap - 1.2 so it
                            // stops about 1.2 units short. With baseSpeed 6 and 3 stacks, b = 6 +
                            // 5.4 = 11.4; the cap of 28 is reached once stacks reach (28 -
                            // baseSpeed) / 1.8.
                            NStep(c, feet + toFoe * Mathf.Min(gap - 1.2f, b * JujutsuB.Frame * 2f), new Color(col.r, col.g, col.b, ghosts ? .5f : 0f), 0.2f);
                        }
                        else if (Time.time >= nextHit)
                        {
                            // The punch interval shrinks by 0.03 per stack from 0.3 and never
                            // drops below two Frames; 5 stacks give 0.15 s if two Frames is
                            // shorter than that.
                            nextHit = Time.time + Mathf.Max(Frame * 2f, 0.3f - state.stacks * 0.03f);
                            MC_GameSwing.Toward(me, target, 0.25f);
                            MC_Fx3.Punch(target.mainRig.position, toFoe, col, 1f + state.stacks * 0.1f);
                            MC_AnimeKit.Hurt(c, target, c.amount, toFoe * 2f, 0.3f);
                            // The frame chance is 0.1 plus 0.07 per stack, capped at 0.6; 3 stacks
                            // give 0.31, and 8 or more give the cap.
                            if (MC_ProjFrame.Of(target) == null && Random.value < Mathf.Min(0.6f, 0.1f + state.stacks * 0.07f))
                            {
                                MC_ProjFrame.Make(me, target, 1f, true, 1.15f, col);
                            }
                        }
                    }
                    Vector3 now = c.Pos;
                    // A foe is hit by the sweep only if it is within 2.2 units of the new position
                    // and within 1.3 units of the path just travelled.
                    foreach (var d in MC_AnimeKit.Foes(c, now, 2.2f))
                    {
                        if (touched.TryGetValue(d, out float at) && Time.time - at < 1f) continue;
                        if (MC_AnimeKit.SegDist(d.mainRig.position, feet, now) > 1.3f) continue;
                        touched[d] = Time.time;
                        MC_AnimeKit.Hurt(c, d, c.amount * 0.6f, MC_AnimeKit.Flat(d.mainRig.position - now) * 3f, 0.5f);
                        MC_FxPlus.Glow(d.mainRig.position, Color.white, 1.2f, 0.12f, true);
                        // The sweep's frame chance is 0.08 plus 0.06 per stack, capped at 0.5,
                        // which is reached at 7 stacks.
                        if (MC_ProjFrame.Of(d) == null && Random.value < Mathf.Min(0.5f, 0.08f + state.stacks * 0.06f))
                            MC_ProjFrame.Make(me, d, 0.9f, true, 1.1f, col);
                    }
                    // On every twelfth iteration, if the caster moved more than 0.1 units, a
                    // short-lived panel is left facing the direction of travel.
                    if (frame % 12 == 0 && (now - feet).sqrMagnitude > .01f)
                        MC_ProjFx.Panel(now + Vector3.up * .8f, .7f, 1.05f, .35f).transform.rotation = Quaternion.LookRotation(MC_AnimeKit.Flat(now - feet));
                    // The loop runs once per two Frames rather than every rendered frame, so the
                    // step lengths and cooldowns above assume that period.
                    yield return Wait(Frame * 2f);
                }
                if (trail != null) Object.Destroy(trail, .3f);
                // Sets the mode buff back to 1.0 for a moment, replacing the boosted value.
                MC_TimedBuff.For(me)?.Set("mc_projectionmode", 1.0f, 0f, 0f, 0.01f);

                // The finisher runs only if option t2 is set and the caster survived the mode.
                if (!MC_PFx.Alive(me) || !MC_AbilityOptions.B(c, "Projection Mode", "t2")) yield break;
                DataHandler victim = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (victim == null) yield break;
                // All stacks are spent on the boom. Power grows by 0.25 per stack, so 6 stacks
                // give 2.5, and the boom deals 3 × amount × 2.5 = 7.5 × amount.
                int spent = state.Spend();
                float power = 1f + 0.25f * spent;
                Vector3 start = c.Pos;
                for (int i = 1; i <= 4; i++)
                {
                    if (!MC_PFx.Alive(me) || !MC_PFx.Alive(victim)) yield break;
                    // The target point is one unit short of the victim on the side of the start.
                    // It is recomputed on every step, so the approach follows a moving victim.
                    Vector3 at = victim.mainRig.position - MC_AnimeKit.Flat(victim.mainRig.position - start) * 1f;
                    // Four steps land at a quarter, half, three quarters and the full way, each
                    // one Frame apart.
                    NStep(c, Vector3.Lerp(start, at, i / 4f), col, 0.5f);
                    yield return Wait(Frame);
                }
                MC_WorldText.Show(victim.mainRig.position + Vector3.up * 1.6f, "x" + spent + " SONIC BOOM", Color.white, 1f, 0.9f, true, Vector3.zero);
                SonicBoom(c, victim, c.amount * 3f * power, col, true);
            }
        }

        static partial class Mixed
        {
            static int hunting;

            static Vector3 Up { get { return Vector3.up; } }

            // A run of points that sweeps an arc in a plane given by two perpendicular directions around a
            // fixed centre.
            static Vector3[] Arc(Vector3 centre, Vector3 a, Vector3 b, float r, float fromDeg, float toDeg, int n)
            {
                // Callers pass 14 to 20 points. The first and last points sit exactly at fromDeg
                // and toDeg.
                var p = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    float deg = Mathf.Lerp(fromDeg, toDeg, i / (float)(n - 1)) * Mathf.Deg2Rad;
                    // Direction a is the 0-degree axis and b the 90-degree axis, so an arc from
                    // -85 to 85 is centred on a.
                    p[i] = centre + (a * Mathf.Cos(deg) + b * Mathf.Sin(deg)) * r;
                }
                return p;
            }

            // A serpent ribbon that bows side to side while rising and falling, travelling along a
            // path, with the amplitude easing down towards both ends.
            static Vector3[] Serpent(Vector3 from, Vector3 to, float amp, float waves, float phase, int n)
            {
                Vector3 delta = to - from;
                // side is the horizontal perpendicular to the path. For a purely vertical path the
                // cross product is zero, so world right is used instead.
                Vector3 side = Vector3.Cross(Vector3.up, delta).normalized;
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;

                var p = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    // The envelope is 0.2 at both ends and 1.0 at the midpoint, so the ribbon
                    // swells in the middle.
                    float envelope = Mathf.Sin(t * Mathf.PI) * 0.8f + 0.2f;
                    // waves counts full cycles along the path. The sideways sine and vertical
                    // cosine are a quarter cycle apart, so the points corkscrew, with the vertical
                    // swing at 0.6 of the sideways one.
                    float ang = t * Mathf.PI * 2f * waves + phase;
                    p[i] = Vector3.Lerp(from, to, t)
                         + side * Mathf.Sin(ang) * amp * envelope
                         + Vector3.up * Mathf.Cos(ang) * amp * 0.6f * envelope;
                }
                return p;
            }

            // One curved slash, bright at the core and wider in a dim aura behind it in the same colour.
            static void Crescent(Vector3 centre, Vector3 fwd, Vector3 normal, float r, float deg, Color col, float life)
            {
                // b lies perpendicular to both normal and fwd, so the arc spans ±deg/2 about fwd
                // in the plane normal to normal.
                Vector3 a = fwd.normalized, b = Vector3.Cross(normal, a).normalized;
                // Three layers are drawn: a faint wide aura that lasts longest, a core at 0.22r,
                // and a thin hot edge just outside r over a narrower ±0.42·deg span.
                Ribbon(Arc(centre, a, b, r, -deg * 0.5f, deg * 0.5f, 18), new Color(col.r, col.g, col.b, 0.35f), r * 0.55f, life * 1.1f);
                Ribbon(Arc(centre, a, b, r, -deg * 0.5f, deg * 0.5f, 18), col, r * 0.22f, life);
                Ribbon(Arc(centre, a, b, r * 1.02f, -deg * 0.42f, deg * 0.42f, 14), MC_FxPlus.Hot(col, 0.85f), r * 0.07f, life * 0.8f);
            }
            // A drawn curve through the given points.
            static void Ribbon(Vector3[] pts, Color col, float width, float life)
            {
                // Fewer than two points draw nothing.
                if (pts == null || pts.Length < 2) return;
                MC_FxPlus.Beam(pts, col, width, life, 0.75f);
            }

            /// <summary>
            /// Returns a horizontal unit vector. A vertical or zero input falls back to world
            /// forward, so callers always get a usable direction.
            /// </summary>
            static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }
            /// <summary>
            /// For a forward direction this gives world right: the right-hand side of the flattened
            /// direction.
            /// </summary>
            static Vector3 Side(Vector3 dir) { return Vector3.Cross(Vector3.up, Flat(dir)).normalized; }
            static Vector3 DashEnd(Vector3 from, Vector3 dir, float dist)
            {
                RaycastHit hit;
                // A wall on the Map layer stops the dash 0.8 units short of the hit point.
                if (Physics.Raycast(from, dir, out hit, dist, LayerMask.GetMask("Map")))
                    return hit.point - dir * 0.8f;
                return from + dir * dist;
            }
            static void MoveTo(MC_AbilityCtx c, Vector3 to) { MC_StayUpright.For(c.data, 0.8f); MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, to - c.Pos)); }
            static List<DataHandler> OnLine(MC_AbilityCtx c, Vector3 a, Vector3 b, float width)
            {
                // The search circle is centred on the segment and reaches both ends plus the width
                // and a 0.5 margin. It is then trimmed by true distance to the segment.
                var list = MC_AnimeKit.Foes(c, (a + b) * .5f, Vector3.Distance(a, b) * .5f + width + .5f);
                // Walking backwards lets RemoveAt work without skipping the next entry.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (MC_AnimeKit.SegDist(list[i].mainRig.position, a, b) > width) list.RemoveAt(i);
                }
                return list;
            }
            static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f) { MC_AnimeKit.Hurt(c, d, dmg, push, up); }
            static Color Col(MC_AbilityCtx c, Color def) { return MC_AnimeKit.Col(c, def); }
            static float Charge(MC_AbilityCtx c, float s) { return MC_AnimeKit.Charge(c, s); }
            /// <summary>
            /// Yields nothing when s is zero or less.
            /// </summary>
            static IEnumerator Wait(float s) { if (s > 0) yield return new WaitForSeconds(s); }
            /// <summary>
            /// With no target in range, the aim point is at most 8 units ahead of the caster.
            /// </summary>
            static Vector3 AimPoint(MC_AbilityCtx c, float range, out DataHandler t) { t = MC_AnimeKit.Target(c, range); return t != null ? t.mainRig.position : c.Pos + c.Forward * Mathf.Min(range, 8f); }
            static void Stun(DataHandler d, float seconds) { var tb = MC_TimedBuff.For(d); tb?.Set("mc_stun", 0.05f, -0.95f, 0f, Mathf.Max(0.1f, seconds)); }

            // A wide water crescent with a foam rim and a spray of droplets at its tip.
            static void WaterCut(Vector3 centre, Vector3 fwd, Vector3 normal, float r, Color col)
            {
                Crescent(centre, fwd, normal, r, 170f, col, 0.55f);
                Vector3 side = Vector3.Cross(normal, fwd).normalized;
                // A foam arc spans ±70 degrees, slightly outside the crescent's radius, and
                // droplets burst at its tip.
                Ribbon(Arc(centre, fwd.normalized, side, r * 1.12f, -70f, 70f, 14), Foam, r * 0.08f, 0.45f);
                MC_Vfx.Burst(centre + fwd.normalized * r, Foam, 18, 5f, 0.16f, 0.6f, 1.4f, 0.4f);
            }

            // A straight water dash drawn as a rolling wheel, cutting every foe along the line once,
            // then finishing with an upward cut where the dash stops.
            internal static IEnumerator WaterWheel(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.25f, 0.6f, 1f));
                DataHandler target;
                // The aim search range is 6 beyond the radius, with the radius term floored at 6.
                // Aim only sets the direction; the dash length is set separately below.
                Vector3 aim = AimPoint(c, Mathf.Max(6f, c.radius) + 6f, out target);
                Vector3 dir = Flat(aim - c.Pos);
                float len = Mathf.Max(3f, c.radius);
                float charge = Charge(c, 0.25f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_FxPlus.Shockwave(c.Feet, 2.4f, 0.4f, col, charge);
                    // During wind-up, a 330-degree ring around the feet is drawn for as long as
                    // the charge lasts.
                    Ribbon(Arc(c.Feet + Up * 0.3f, dir, Side(dir), 1.4f, 0f, 330f, 20), col, 0.35f, charge + 0.1f);
                    yield return Wait(charge);
                }
                if (!MC_PFx.Alive(c.data)) yield break;

                Vector3 from = c.Pos, to = DashEnd(from, dir, len);
                const float wheelRadius = 1.5f;
                const int pointCount = 40;
                var rim = new Vector3[pointCount];
                var crest = new Vector3[pointCount];
                // The wheel makes one turn per 3 units of dash, at least 1.5 turns; a 9-unit dash
                // gives 3 turns.
                float turns = Mathf.Max(1.5f, (to - from).magnitude / 3f);
                for (int i = 0; i < pointCount; i++)
                {
                    float t = i / (float)(pointCount - 1);
                    float ang = t * turns * Mathf.PI * 2f;
                    Vector3 hub = Vector3.Lerp(from, to, t) + Up * 0.6f;
                    // The hub moves along the dash while the rim traces an ellipse 1.25 times
                    // wider along dir than it is tall, standing in the vertical plane of travel.
                    rim[i] = hub + dir * Mathf.Sin(ang) * wheelRadius * 1.25f + Up * Mathf.Cos(ang) * wheelRadius;
                    crest[i] = rim[i] + Up * 0.2f;
                }
                Ribbon(rim, new Color(col.r, col.g, col.b, 0.4f), 1.5f, 0.9f);
                Ribbon(rim, col, 0.6f, 0.8f);
                Ribbon(crest, Foam, 0.18f, 0.6f);
                MC_Feel.PlayWords("water", new[] { "water", "splash", "wave" }, from, 1f, 1f);

                // One set covers both the dash and the finishing cut, so no foe is damaged twice.
                var cut = new HashSet<DataHandler>();
                MC_StayUpright.For(c.data, 0.8f);
                const float dashTime = 0.32f;
                float t0 = Time.time;
                Vector3 last = from;
                while (Time.time < t0 + dashTime && MC_PFx.Alive(c.data))
                {
                    // The fraction stays below 1 inside the loop, so the caster may stop just
                    // short of to. The finisher therefore uses the actual position.
                    Vector3 next = Vector3.Lerp(from, to, (Time.time - t0) / dashTime);
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, next - c.Pos));
                    // Each frame tests the segment between the previous point and the new one, so
                    // a fast dash cannot pass a foe between frames.
                    foreach (var d in OnLine(c, last, next, 1.8f))
                    {
                        if (!cut.Add(d)) continue;
                        Hurt(c, d, c.amount, dir * 5f, 3f);
                        WaterCut(d.mainRig.position, dir, Side(dir), 1.3f, col);
                        MC_SeriesLook.Blood(d.mainRig.position, 0.5f);
                    }
                    last = next;
                    yield return null;
                }
                if (!MC_PFx.Alive(c.data)) yield break;

                Vector3 stop = c.Pos;
                Vector3 cutAt = stop + dir * 0.8f + Up * 0.4f;
                // With Up as the forward axis, this crescent stands vertically across the dash
                // line, reading as an upward cut.
                Crescent(cutAt, Up, Side(dir), 2.4f, 200f, col, 0.6f);
                Ribbon(Arc(cutAt, Up, dir, 2.65f, -100f, 100f, 18), Foam, 0.16f, 0.5f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(stop + dir), 0.3f, CleaveMax, col, 0.5f);
                MC_Vfx.Burst(stop + dir, Foam, 40, 7f, 0.2f, 0.8f, 1.6f, 0.5f);
                // Only foes not already cut during the dash take this hit.
                foreach (var d in MC_AnimeKit.Foes(c, stop + dir * 1.5f, 2f))
                {
                    if (cut.Add(d)) Hurt(c, d, c.amount, dir * 5f, 2f);
                }
                // The camera shakes only if at least one foe was hit.
                if (cut.Count > 0) MC_CamShake.Shake(0.12f, 0.2f);
            }

            // The caster flows from foe to foe as a water serpent, cutting each one in turn, and ends
            // with a splash where it comes to rest.
            internal static IEnumerator ConstantFlux(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.25f, 0.6f, 1f));
                // Up to count foes (clamped to 1–12) within 25 units, taken nearest first.
                var foes = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 12), 25f);
                if (foes.Count == 0) yield break;
                float charge = Charge(c, 0.2f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_FxPlus.Glow(c.Pos, col, 3f, charge + 0.1f, false);
                    Ribbon(Arc(c.Pos, Up, c.Forward, 1.2f, 0f, 340f, 20), col, 0.3f, charge + 0.1f);
                    yield return Wait(charge);
                }
                // Upright time scales with the chain length, 0.14 s per foe plus 0.8 s.
                MC_StayUpright.For(c.data, foes.Count * 0.14f + 0.8f);
                float phase = 0f;
                Vector3 head = c.Pos;
                foreach (var d in foes)
                {
                    if (!MC_PFx.Alive(c.data)) yield break;
                    if (!MC_PFx.Alive(d)) continue;
                    Vector3 start = c.Pos;
                    Vector3 dir = Flat(d.mainRig.position - start);
                    // The caster lands 1.2 units past the foe on its far side. The serpent is
                    // drawn to where the caster actually ended up.
                    MoveTo(c, d.mainRig.position + dir * 1.2f);
                    Vector3[] body = Serpent(start + Up * 0.4f, c.Pos + Up * 0.4f, 1.1f, 1.2f, phase, 22);
                    // With 1.2 waves, a body ends at phase + 1.2 × 2π = phase + 7.539823, so each
                    // new serpent picks up the wave where the last one stopped.
                    phase += 7.539823f;
                    Ribbon(body, new Color(col.r, col.g, col.b, 0.4f), 1.6f, 1.1f);
                    Ribbon(body, col, 0.7f, 1f);
                    var crest = new Vector3[body.Length];
                    for (int i = 0; i < body.Length; i++) crest[i] = body[i] + Up * 0.25f;
                    Ribbon(crest, Foam, 0.18f, 0.8f);
                    Hurt(c, d, c.amount, dir * 4f, 2f);
                    // The cut's normal is tilted upward, so the crescent is angled rather than
                    // flat.
                    WaterCut(d.mainRig.position, dir, Vector3.Cross(dir, Up) + Up * 0.4f, 1.4f, col);
                    MC_Feel.PlayWords("water", new[] { "water", "splash", "wave" }, d.mainRig.position, 0.8f, 1.1f);
                    head = c.Pos;
                    // A fixed 0.12 s pause separates each link of the chain.
                    yield return new WaitForSeconds(0.12f);
                }
                MC_FxPlus.Glow(head + Up, col, 5f, 0.5f, false);
                MC_FxPlus.Glow(head + Up, Foam, 2.5f, 0.35f, true);
                MC_FxPlus.Shockwave(MC_PFx.Ground(head), 0.3f, 4f, col, 0.55f);
                MC_Vfx.Burst(head, Foam, 50, 8f, 0.22f, 0.8f, 1.5f, 0.6f);
                MC_CamShake.Shake(0.15f, 0.25f);
            }

            // Lightning steps past up to six nearby foes, then the path flashes and every foe passed
            // is struck at once.
            internal static IEnumerator Sixfold(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.88f, 0.25f));
                // Only the six nearest foes are collected, but up to count steps are taken,
                // cycling through them. With 3 foes and count 7, the first foe is passed three
                // times and struck three times.
                var near = MC_AnimeKit.NearestFoes(c, 6, 25f);
                if (near.Count == 0) yield break;
                float charge = Charge(c, 0.35f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_ThunderFx.Stance(c, col, charge);
                    yield return Wait(charge);
                }
                int n = Mathf.Clamp(c.count, 1, 12);
                MC_StayUpright.For(c.data, n * 0.08f + 1f);
                var path = new List<Vector3> { c.Pos };
                var struck = new List<DataHandler>();
                var dirs = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    if (!MC_PFx.Alive(c.data)) yield break;
                    DataHandler d = near[i % near.Count];
                    // A dead foe is skipped with no entry, which keeps path, struck and dirs in
                    // step with one another.
                    if (!MC_PFx.Alive(d)) continue;
                    Vector3 start = c.Pos;
                    Vector3 dir = Flat(d.mainRig.position - start);
                    // Landing points alternate 0.9 units to either side of each foe, giving a
                    // zigzag path.
                    MoveTo(c, d.mainRig.position + dir * 1.3f + Side(dir) * (i % 2 == 0 ? 0.9f : -0.9f));
                    MC_ThunderFx.Streak(start, c.Pos, col, 0.85f);
                    MC_CombatHud.Flash(new Color(1f, 0.97f, 0.75f), 0.14f, 0.06f);
                    path.Add(c.Pos);
                    struck.Add(d);
                    dirs.Add(dir);
                    yield return new WaitForSeconds(0.07f);
                }
                if (!MC_PFx.Alive(c.data)) yield break;

                for (int i = 0; i + 1 < path.Count; i++)
                {
                    MC_Vfx.Lightning(path[i], path[i + 1], Color.white, 0.14f, 0.45f, 10, 0.5f);
                    // A second, fainter bolt links each point to the one two ahead, wrapping to
                    // the start by modulo; with four points, the bolt from point 2 goes to point
                    // 0.
                    MC_Vfx.Lightning(path[i] + Up * 0.4f, path[(i + 2) % path.Count] + Up * 0.4f, col, 0.07f, 0.35f, 10, 0.6f);
                }
                MC_FxPlus.Glow(c.Pos, col, 6f, 0.5f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 6f, col, 0.6f);
                MC_Feel.Scar(c.Feet, 2.5f, MC_Element.Lightning);
                MC_Vfx.HitStop(0.08f);
                MC_CamShake.Shake(0.22f, 0.3f);
                MC_Feel.Thunder(c.Pos);
                // Damage lands 0.22 s after the flash, once the path has been drawn.
                yield return new WaitForSeconds(0.22f);
                // struck[i] and dirs[i] come from the same step. Slash styles alternate between
                // Cleave and Crescent by index.
                for (int i = 0; i < struck.Count; i++)
                {
                    if (!MC_PFx.Alive(struck[i])) continue;
                    Vector3 at = struck[i].mainRig.position;
                    Hurt(c, struck[i], c.amount, dirs[i] * 3f, 2f);
                    MC_Redo.Slash(at, dirs[i], MC_FxPlus.Hot(col, 0.4f), 1.4f,
                        i % 2 == 0 ? MC_Redo.SlashStyle.Cleave : MC_Redo.SlashStyle.Crescent);
                    MC_FxPlus.Glow(at, col, 2.4f, 0.3f, true);
                    MC_FxPlus.Streaks(at, col, 14, 8f, 0.3f, 0.08f, 0.6f);
                }
            }
        }
    }
}
