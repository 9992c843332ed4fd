/*
 * Ability coroutines for melee and cyber moves: a grab-and-throw, a barrier that turns enemy shots
 * back, and a cyber set of moves with a RAM and load cost. Every move takes an MC_AbilityCtx for
 * the caster, its position, team and tuning numbers. Each runs as a coroutine that yields per
 * frame or per physics step and re-checks that the caster and target are alive before each phase.
 * Cyber moves are started through Go, which calls Pay first and starts the coroutine on MC_Redo.R
 * only when the cost is met. The drawing helpers orient their shapes from the combat camera and
 * fall back to world axes when there is none, and coroutines that create line renderers destroy
 * them themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // ===================================================== meele redo ==
        private static partial class Basic
        {
            // ----------------------------------------------- Axe ~ GrabThrow
            internal static IEnumerator GrabThrow(MC_AbilityCtx c)
            {
                Color ember = Col(c, new Color(1f, 0.7f, 0.3f));
                // The radius is floored at 1.5, so a radius of 0.8 still searches 2.5 units on the
                // first try and 7.5 on the fallback.
                float reach = Mathf.Max(1.5f, c.radius);
                DataHandler targ = MC_PQ.Nearest(c.Pos, reach + 1f, true, c.Team);
                if (targ == null)
                {
                    // no quarry in range: close to the nearest foe in sight
                    // and seize them - the lunge is part of the move
                    targ = MC_PQ.Nearest(c.Pos, reach + 6f, true, c.Team);
                    if (targ == null) yield break;
                    // The stop point is taken 1 unit back from the target along Fl of the gap, and
                    // its height is held at the caster's own, so the closing move stays level.
                    Vector3 me0 = c.Pos;
                    Vector3 stop = targ.mainRig.position
                        - Fl(targ.mainRig.position - me0) * 1f;
                    stop.y = me0.y;
                    Streak(me0, stop, ember, 0.8f);
                    // The offset passes through SafeOffset before Move, the same clamp Dash uses.
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(me0, stop - me0));
                }
                // If the target has no rigs or the caster has died by now, the move ends before
                // any effect plays.
                if (targ.allRigs == null || !MC_PFx.Alive(c.data)) yield break;
                // the snatch: lean into it, hands close hard, the take rings out
                MC_AnimeKit.Root(c, 1.1f);
                MC_StayUpright.For(c.data, 1.4f);
                Impact(targ.mainRig.position, ember, 0.6f, ImpactStyle.Blunt);
                MC_Vfx.HitStop(0.05f);
                // This scales the carry circle and lift by the caster's height. The floor of 0.6
                // keeps small units lifting their catch clear.
                float big = Mathf.Max(0.6f, c.unit.transform.localScale.y);
                float t0 = Time.time;
                while (Time.time < t0 + 0.55f && MC_PFx.Alive(c.data) && MC_PFx.Alive(targ))
                {
                    // carried up above the wielder's head and turned round,
                    // steered through the physics step so the ragdoll rides it
                    float e = (Time.time - t0) / 0.55f;
                    Vector3 want = c.Pos
                        + Quaternion.AngleAxis(e * 360f, Vector3.up)
                            * (c.Forward * 1.2f * big)
                        + Vector3.up * (1.2f + 1.2f * e) * big;
                    // This is a proportional steer: a body 0.5 units off its goal gets a launch of
                    // 6 toward it, and one already on the goal gets nothing.
                    Launch(targ, (want - targ.mainRig.position) * 12f);
                    yield return new WaitForFixedUpdate();
                }
                if (!MC_PFx.Alive(targ) || !MC_PFx.Alive(c.data)) yield break;
                // released: sent crashing toward a bunch of bodies or, failing
                // that, flung far ahead - the throw always counts
                Vector3 land = c.Pos + c.Forward * 10f;
                int best = 0;
                foreach (DataHandler f in Foes(c, c.Pos, 25f))
                {
                    if (f == targ) continue;
                    int near = Foes(c, f.mainRig.position, 3f).Count;
                    if (near > best) { best = near; land = f.mainRig.position; }
                }
                Vector3 held = targ.mainRig.position;
                // The velocity comes from Arc between the release point and the chosen landing
                // point.
                Launch(targ, Arc(held, land, 0.7f));
                MC_FxPlus.Glow(held, MC_FxPlus.Hot(ember, 0.5f), 1.6f, 0.15f, true);
                MC_FxRework.Ring(held, Fl(land - held), ember, 0.3f, 1.6f, 0.3f);
                MC_Vfx.Trail(targ.mainRig.transform, ember, 0.6f, 0.35f, 1.2f);
                MC_CamShake.Shake(0.1f, 0.15f);
                float t1 = Time.time;
                Vector3 last = held;
                // The flight is watched for at most 1 s, and the loop also stops if the body or
                // its rig is destroyed.
                while (Time.time < t1 + 1.0f && targ != null && targ.mainRig != null)
                {
                    // The 0.3 s grace keeps a body released low from counting as landed on its
                    // first frame. After that, being within 1.2 of the ground below ends the
                    // flight.
                    if (Time.time > t1 + 0.3f
                        && targ.mainRig.position.y - MC_PFx.Ground(targ.mainRig.position).y < 1.2f)
                        break;                                  // down: it bit the ground
                    Vector3 moved = targ.mainRig.position;
                    // Each frame, the path from the last position to the current one goes to
                    // HoldsShot. When it returns true, the body is stopped. last is then re-read,
                    // so a stop is seen on the next check.
                    if (MC_InfinityGuard.HoldsShot(last, ref moved, c.Team, c.unit, 1.2f))
                        MC_InfinityGuard.StopBody(targ);
                    last = targ.mainRig.position;
                    yield return null;
                }
                // From here on, only the target's existence is required. The caster's liveness is
                // not checked again before the damage.
                if (targ == null || targ.mainRig == null) yield break;
                // where it came down (even when it cleared the point)
                Vector3 there = targ.mainRig.position;
                Vector3 dropAt = MC_PFx.Ground(there);
                // The thrown body takes the full amount with no push. Others within 3 take 60% and
                // are pushed away from the impact, so an amount of 100 deals 60 to each bystander.
                Hurt(c, targ, c.amount, Vector3.zero, 0f);
                foreach (DataHandler f in Foes(c, there, 3f))
                {
                    if (f == targ) continue;
                    Hurt(c, f, c.amount * 0.6f, Fl(f.mainRig.position - there) * 8f, 4f);
                }
                Impact(dropAt + Vector3.up * 0.3f, ember, 1.6f, ImpactStyle.Ground);
                MC_HeroFx.Crater(dropAt, 1.6f, ember, -1f);
                Debris(dropAt, ember, 1.5f);
                MC_Feel.PlayBass(dropAt);
                MC_CamShake.Shake(0.3f, 0.35f);
            }

            // ----------------------------------------------- Axe ~ ReflectBarrier
            internal static IEnumerator ReflectBarrier(MC_AbilityCtx c)
            {
                Color spark = Col(c, new Color(0.6f, 0.9f, 1f));
                // Both values are floored: reach at 1.5 and duration at 0.3 s.
                float range = Mathf.Max(1.5f, c.radius);
                float third = Mathf.Max(0.3f, c.duration);
                MC_FxPlus.Glow(c.Pos, Color.white, range, 0.25f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, range * 1.2f, spark, 0.4f);
                MC_FxRework.Ring(c.Pos, Vector3.up, spark, 0.3f, range, 0.35f);
                // The shield visual runs as its own coroutine and is handed a check on the
                // caster's life, so it can end along with the caster instead of on a fixed timer.
                MC_Redo.R.StartCoroutine(MC_FxPlus.Shield(
                    c.Feet, range, third, spark, () => MC_PFx.Alive(c.data),
                    c.data.mainRig.transform));
                // Once a shot is in this set, it is skipped. Without the set, a reflected shot
                // still inside the range would be turned again on every frame until it left.
                HashSet<ProjectileHit> done = new HashSet<ProjectileHit>();
                float stop = Time.time + third;
                // The scan repeats every frame until the duration runs out or the caster is no
                // longer alive.
                while (Time.time < stop && MC_PFx.Alive(c.data))
                {
                    Vector3 me = c.Pos;
                    foreach (ProjectileHit shot in MC_PQ2.Projectiles())
                    {
                        if (shot == null || shot.done || done.Contains(shot)
                            || !shot.gameObject.activeInHierarchy) continue;
                        // foes' shots only: own-team traffic passes untouched
                        Team tm = default(Team);
                        // A shot whose team cannot be read is ignored, the same as a friendly
                        // shot.
                        if (!MC_PFx.TryTeam(shot.gameObject, ref tm) || tm == c.Team) continue;
                        // Distance is measured from the caster's position taken at the start of
                        // the frame.
                        if ((shot.transform.position - me).magnitude > range) continue;
                        MoveTransform mt = shot.GetComponent<MoveTransform>();
                        // Only shots driven by MoveTransform can be turned, because the reflection
                        // rewrites that component's velocity.
                        if (mt == null) continue;
                        done.Add(shot);
                        Unit who = MC_PFx.Shooter(shot.gameObject);
                        // The speed is kept but floored at 10, so a slow shot comes back faster.
                        float speed = Mathf.Max(10f, mt.velocity.magnitude);
                        // The shot is aimed at the shooter's main rig when it can be found.
                        // Otherwise its velocity is simply reversed, so a shot moving at (0,0,-20)
                        // goes back along (0,0,1) at 20.
                        Vector3 back = who != null && who.data != null
                            && who.data.mainRig != null
                            ? (who.data.mainRig.position - shot.transform.position).normalized
                            : (-mt.velocity).normalized;
                        mt.velocity = back * speed;
                        shot.transform.rotation = Quaternion.LookRotation(back);
                        // now ours: it hurts the ranks it flies back into
                        TeamHolder th = shot.GetComponent<TeamHolder>();
                        // The team is switched before the hit list is cleared with ClearUnitsHit.
                        if (th != null) th.team = c.Team;
                        MC_PFx.ClearUnitsHit(shot);
                        Vector3 spot = shot.transform.position;
                        MC_FxPlus.Glow(spot, Color.white, 1f, 0.15f, true);
                        MC_FxRework.Ring(spot, (spot - me).normalized, spark, 0.2f, 1f, 0.25f);
                        MC_Vfx.Trail(shot.transform, spark, 0.12f, 0.2f, 2f);
                    }
                    yield return null;
                }
                // The closing burst needs only the caster's rig to exist, not a passing Alive
                // check.
                if (c.data != null && c.data.mainRig != null)
                {
                    MC_Vfx.Burst(c.Pos, spark, 40, 6f, 0.25f, 0.6f, 0.5f, range * 0.6f);
                    MC_FxPlus.Shockwave(c.Feet, range * 0.8f, range * 1.3f, spark, 0.35f);
                }
            }
        }

        private static partial class Cyber
        {
            // ------------------------------------------------------ the real cost
            internal static bool Pay(MC_AbilityCtx c, string name)
            {
                MC_Cyber cy = MC_Cyber.For(c.data);
                // A caster with no MC_Cyber component pays nothing and the move always goes ahead.
                if (cy == null) return true;                  // unhooked caster
                // Only names listed in QuickHacks spend RAM, and the amount is c.count floored at
                // 0. A failed spend shows the warning and returns false, so Go starts nothing.
                if (System.Array.IndexOf(MC_CyberKit.QuickHacks, name) >= 0
                    && !cy.SpendRam(Mathf.Max(0, c.count)))
                {
                    MC_CyberFx.GlitchText(
                        c.data.mainRig.position + Vector3.up * 2.2f, "NOT ENOUGH RAM",
                        Cyan, 0.6f);
                    return false;
                }
                // Load is added on every successful pay, for quickhacks after their RAM is spent
                // and for other names unconditionally.
                cy.Load(MC_SandeAI.CostLoad(name, MC_CyberKit.Cost(name)));
                return true;
            }

            // ------------------------------------------------------ scene math
            internal static Transform Hand(DataHandler d, bool right = true)
            {
                // If the requested hand is missing, the main rig transform is used, so callers
                // always get a transform when the rig exists.
                Transform h = right ? d.rightHand : d.leftHand;
                return h != null ? h : d.mainRig.transform;
            }

            internal static Vector3 Head(DataHandler d)
            {
                // Without a head bone, a point 0.7 above the main rig stands in.
                return d.head != null ? d.head.position
                    : d.mainRig.position + Vector3.up * 0.7f;
            }

            internal static bool NearCam(Vector3 at, float range)
            {
                Camera cam = MC_CombatHud.Cam();
                // With no camera this is false, so camera-gated effects are skipped.
                return cam != null && ((cam.transform.position - at).magnitude < range);
            }

            internal static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

            internal static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
            {
                // This is a quadratic Bézier: t = 0 gives a, t = 1 gives c, and t = 0.5 gives
                // 0.25a + 0.5b + 0.25c.
                float m = 1f - t;
                return a * (m * m) + b * (2f * m * t) + c * (t * t);
            }

            /// A curve lit as a neon wire: glow cloud, body, hot core.
            internal static void Neon(Vector3[] pts, Color col, float width, float life)
            {
                // Three passes, widest and faintest first. For width 0.1 and life 1, the layers
                // are 0.35 wide for 1 s, 0.1 for 0.9 s and 0.035 for 0.8 s, so the glow fades
                // last.
                MC_FxPlus.Beam(pts, A(col, 0.3f), width * 3.5f, life, 0.8f);
                MC_FxPlus.Beam(pts, col, width, life * 0.9f, 0.75f);
                MC_FxPlus.Beam(pts, MC_FxPlus.Hot(col, 0.9f), width * 0.35f, life * 0.8f, 0.7f);
            }

            internal static void Neon(Vector3 a, Vector3 b, Color col, float width, float life)
            {
                Neon(new[] { a, b }, col, width, life);
            }

            /// A flat grid sheet that snaps up and holds, soft on both ends.
            internal static void HexPanel(Vector3 at, Color col, float size, float life)
            {
                MC_FxAnim a = MC_FxPlus.Piece(
                    "MC_HexPanel", MC_FxPlus.Quad, MC_FxPlus.HexTex,
                    A(col, 0.75f), at, Quaternion.identity, life);
                // The panel faces the camera and grows from half size to full size over its life.
                a.billboard = true;
                a.from = Vector3.one * size * 0.5f;
                a.to = Vector3.one * size;
                a.inFrac = 0.05f; a.outFrac = 0.7f;
                a.easePow = 4f;
            }

            /// Afterimages fanned sideways: one red to one side, one cyan to the other.
            internal static void Split(DataHandler d, float amount, float life)
            {
                if (d == null || d.unit == null) return;
                // The side is the horizontal perpendicular to the body's flattened facing. Without
                // a rig it falls back to world right.
                Vector3 side = d.mainRig != null
                    ? Vector3.Cross(Vector3.up, MC_AnimeKit.Flat(d.mainRig.transform.forward))
                    : Vector3.right;
                MC_FxPlus.GhostUnit(d.unit, side * amount,
                    new Color(1f, 0.1f, 0.25f, 0.45f), life);
                MC_FxPlus.GhostUnit(d.unit, -side * amount,
                    new Color(0.1f, 1f, 1f, 0.45f), life);
            }

            /// A flat reticle drawn around a point, facing the camera: an
            /// open diamond, or a full cross-hair when cross = true.
            internal static void Glyph(Vector3 at, Color col, float size, float life, bool cross)
            {
                Camera cam = MC_CombatHud.Cam();
                // The camera's right and up axes keep the shape flat to the screen.
                Vector3 right = cam != null ? cam.transform.right : Vector3.right;
                Vector3 up = cam != null ? cam.transform.up : Vector3.up;
                if (cross)
                {
                    // The cross is two diagonals through the point, so it reads as an X with arms
                    // of length size along each diagonal.
                    Neon(at - (right + up) * size, at + (right + up) * size, col, 0.07f, life);
                    Neon(at - (right - up) * size, at + (right - up) * size, col, 0.07f, life);
                    return;
                }
                // Five points with the first one repeated close the diamond's outline.
                Neon(new[] {
                    at + up * size, at + right * size, at - up * size, at - right * size,
                    at + up * size
                }, col, 0.05f, life);
            }

            /// A heartbeat trace drawn at a point, facing the camera like any
            /// good overlay; a flat line when flat = true.
            internal static void Heartbeat(Vector3 at, Color col, bool flat, float life)
            {
                Camera cam = MC_CombatHud.Cam();
                Vector3 right = cam != null ? cam.transform.right : Vector3.right;
                // The nine samples span 1.4 units centred on the point along camera right. Heights
                // use world up, not camera up. The spike at index 4 rises 0.45.
                const int n = 9;
                Vector3[] pts = new Vector3[n];
                float[] v = flat
                    ? new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }
                    : new[] { 0f, 0f, 0.05f, -0.1f, 0.45f, -0.3f, 0.08f, 0f, 0f };
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    pts[i] = at + right * ((t - 0.5f) * 1.4f) + Vector3.up * v[i];
                }
                Neon(pts, col, 0.05f, life);
            }

            /// A ring sweeping the height of a rig once over, cyberspacey.
            internal static IEnumerator ScanSweep(DataHandler d, Color col, float seconds, bool up = false)
            {
                // Both loops are made before the sweep and destroyed after it, so they go whether
                // the time runs out or the rig dies.
                LineRenderer lr = MC_FxPlus.MakeLoop("MC_ScanRing", col, 0.06f, 24);
                LineRenderer halo = MC_FxPlus.MakeLoop("MC_ScanHalo", A(col, 0.3f), 0.25f, 24);
                float t0 = Time.time;
                // With seconds at 0 or below, the loop never runs and the loops are removed at
                // once.
                while (Time.time < t0 + seconds && MC_PFx.Alive(d))
                {
                    float e = (Time.time - t0) / seconds;
                    // By default the ring travels from 1.1 above the rig to 0.9 below it. With up
                    // = true it travels the other way.
                    if (up) e = 1f - e;
                    Vector3 at = d.mainRig.position
                        + Vector3.up * Mathf.Lerp(1.1f, -0.9f, e);
                    MC_FxPlus.SetLoop(lr, at, 0.55f, 0f, Time.time * 4f);
                    MC_FxPlus.SetLoop(halo, at, 0.55f, 0f, Time.time * 4f);
                    yield return null;
                }
                UnityEngine.Object.Destroy(lr.gameObject);
                UnityEngine.Object.Destroy(halo.gameObject);
            }

            /// Locking a target: reticle brackets that converge on them and
            /// slam shut over the point, then blink confirmed.
            internal static IEnumerator Brackets(DataHandler t, Color col, float seconds)
            {
                LineRenderer[] lines = new LineRenderer[4];
                for (int i = 0; i < 4; i++)
                    lines[i] = MC_Vfx.Line("MC_LockOn", col, 0.05f, 3);
                float t0 = Time.time;
                while (Time.time < t0 + seconds && MC_PFx.Alive(t))
                {
                    Camera cam = MC_CombatHud.Cam();
                    Vector3 right = cam != null ? cam.transform.right : Vector3.right;
                    Vector3 up = cam != null ? cam.transform.up : Vector3.up;
                    // The brackets close over the first 70% of the time with e² easing, shrinking
                    // from 1.6 to 0.95. After that they blink white for half of every 0.1 s.
                    float e = Mathf.Clamp01((Time.time - t0) / (seconds * 0.7f));
                    float size = Mathf.Lerp(1.6f, 0.95f, e * e);
                    Vector3 centre = t.mainRig.position + Vector3.up * 0.2f;
                    Color c = e >= 1f && Mathf.Repeat(Time.time * 10f, 1f) < 0.5f
                        ? Color.white : col;
                    for (int i = 0; i < 4; i++)
                    {
                        // r and u put the corners, in order, at top-left, top-right, bottom-right
                        // and bottom-left relative to the camera. Each corner is spread 0.7×size
                        // sideways and size vertically.
                        float r = (i == 0 || i == 3) ? -1f : 1f;
                        float u = i < 2 ? 1f : -1f;
                        Vector3 corner = centre + right * (r * size * 0.7f) + up * (u * size);
                        // Each corner is an L shape: one 0.3-long arm points inward horizontally
                        // and one vertically, meeting at the corner point.
                        lines[i].SetPosition(0, corner - right * (r * 0.3f));
                        lines[i].SetPosition(1, corner);
                        lines[i].SetPosition(2, corner - up * (u * 0.3f));
                        lines[i].startColor = lines[i].endColor = c;
                    }
                    yield return null;
                }
                foreach (LineRenderer l in lines)
                    if (l != null) UnityEngine.Object.Destroy(l.gameObject);
            }

            /// Pay the RAM, then run the move; a caster short of RAM does
            /// nothing and everything else carries on.
            internal static void Go(MC_AbilityCtx c, string name,
                Func<MC_AbilityCtx, string, IEnumerator> move)
            {
                if (!Pay(c, name)) return;
                // The move runs on MC_Redo.R, so it carries on after the caller returns.
                MC_Redo.R.StartCoroutine(move(c, name));
            }

            // ----------------------------------------------------------- movement
            /// Slides a body a safe chunk of the way over a few frames, stops at any wall.
            private static IEnumerator Dash(DataHandler d, Vector3 offset, int steps)
            {
                if (!MC_PFx.Alive(d)) yield break;
                // The offset is clamped once from the starting position and then split evenly. An
                // offset of 9 over 3 steps moves 3 per frame, and the dash stops early if the body
                // dies.
                offset = MC_UnitOps.SafeOffset(d.mainRig.position, offset);
                for (int i = 0; i < steps && MC_PFx.Alive(d); i++)
                {
                    MC_UnitOps.Move(d, offset / steps);
                    yield return null;
                }
            }

            // ------------------------------------------------------- berserk
            /// BERSERK: neural overdrive. The rig charges up with glowing
            /// eyes, then the caster hurls themselves at the target, dashes
            /// the rest of the way and slams down on every foe in range.
            /// A burning aura and a heat spike follow.
            internal static IEnumerator Berserk(MC_AbilityCtx c, string name)
            {
                DataHandler me = c.data;
                Color red = MC_AnimeKit.Col(c, new Color(1f, 0.1f, 0.1f));
                // The target may be null. Later steps then aim 4 units ahead instead.
                DataHandler t = MC_AnimeKit.Target(c, 20f);
                Transform body = me.mainRig.transform;
                float rage = Mathf.Max(0.5f, c.duration);
                MC_Vfx.GlowEyes(c.unit, red, rage + 1.5f);
                MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, red, 0.8f, 0.5f, 10f, 0.6f));
                // The screen flash plays only for a possessed caster or one within 14 of the
                // camera.
                if (MC_PossessKeys.IsPossessed(c.unit) || NearCam(c.Pos, 14f))
                    MC_CombatHud.Flash(red, 0.35f, 0.35f);

                float windup = MC_AnimeKit.Charge(c, 0.35f);
                // If Charge returns 0, the wind-up phase and its effects are skipped entirely.
                if (windup > 0f)
                {
                    MC_FxPlus.Shockwave(c.Feet, 3.5f, 0.3f, red, windup);
                    MC_FxPlus.GroundGlow(body, c.Feet, red, 2.5f, windup + 0.2f);
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(body, red, windup, 0.05f, 0.8f));
                    MC_AnimeKit.Root(c, windup);
                    yield return new WaitForSeconds(windup);
                }
                if (!MC_PFx.Alive(me)) yield break;

                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "BERSERK", red, 0.7f);
                Vector3 to = t != null ? t.mainRig.position : c.Pos + c.Forward * 4f;
                MC_StayUpright.For(me, 1.3f);
                Debris(c.Feet, red, 0.6f);
                Shockwave(c.Feet, red, 3f, 0.45f);
                // the hurl: up off the ground and lunging over it
                MC_UnitOps.Impulse(me, Vector3.up * 13f + MC_AnimeKit.Flat(to - c.Pos) * 3f);
                MC_Vfx.Trail(body, red, 0.5f, 0.4f, 1.1f);
                yield return new WaitForSeconds(0.45f);
                if (!MC_PFx.Alive(me)) yield break;

                // dash the rest of the way, stopping just short of the target
                Vector3 leap = (MC_PFx.Alive(t) ? t.mainRig.position : to) - c.Pos;
                leap.y = 0f;
                leap = Vector3.ClampMagnitude(leap - MC_AnimeKit.Flat(leap) * 0.8f, 14f);
                Neon(c.Pos, MC_PFx.Ground(c.Pos + leap) + Vector3.up * 0.5f, red, 0.25f, 0.4f);
                // The coroutine waits for the three-frame Dash to finish before slamming.
                yield return Dash(me, leap, 3);
                // slam down
                MC_UnitOps.Impulse(me, Vector3.down * 30f);
                // The 0.08 s pause lets the downward impulse bring the body down before the hit is
                // measured at the feet.
                yield return new WaitForSeconds(0.08f);
                if (!MC_PFx.Alive(me)) yield break;
                Vector3 hit = c.Feet;
                float range = Mathf.Max(1.5f, c.radius);
                // Every foe within the radius, floored at 1.5, takes the full amount and is pushed
                // outward by 14.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, hit, range))
                    MC_AnimeKit.Hurt(c, f, c.amount, MC_AnimeKit.Flat(f.mainRig.position - hit) * 14f, 6f);
                MC_HeroFx.ImpactFrame(hit, red, 0.9f);
                Impact(hit + Vector3.up * 0.3f, red, range * 0.7f, ImpactStyle.Ground);
                Debris(hit, red, range * 0.4f);
                Shockwave(hit, red, range * 1.5f, 0.45f);
                MC_FxPlus.Pillar(hit, red, range * 0.35f, 4.5f, 0.5f);
                MC_Vfx.Crater(hit, range * 0.4f);
                // and burn on for the rest of the rage
                MC_AnimeKit.Aura(c, rage, red, 1.1f, 0.6f, 0.4f,
                    Mathf.Max(5f, c.amount * 0.08f), 0f, null, 1f);
                MC_FxPlus.Flames(body, red, rage, 35f, 2f, 0.45f, 0.45f);
                MC_Cyber cy = MC_Cyber.For(me);
                // Heat is added only to casters that have an MC_Cyber component.
                if (cy != null) cy.AddHeat(35f);
            }

            // --------------------------------------------------- kerenzikov
            /// KERENZIKOV: time slows, the caster sidesteps in a flicker of
            /// split afterimages and gains dodges, then blinks up to the
            /// nearest foe and runs them through.
            internal static IEnumerator Kerenzikov(MC_AbilityCtx c, string name)
            {
                DataHandler me = c.data;
                Color cyan = MC_AnimeKit.Col(c, Cyan);
                
                // Time dilation
                if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion, true))
                    MC_Vfx.SlowMo(0.3f, 0.45f);
                
                Vector3 start = c.Pos;
                Vector3 bodyFwd = MC_AnimeKit.Flat(me.mainRig.transform.forward);
                // The sidestep is 2.4 units to a randomly chosen side of the body's facing.
                Vector3 side = Vector3.Cross(Vector3.up, bodyFwd) * (UnityEngine.Random.value < 0.5f ? -2.4f : 2.4f);

                MC_Vfx.GlowEyes(c.unit, cyan, 0.8f);
                Split(me, 0.2f, 0.35f);
                
                MC_UnitOps.Teleport(me, side);
                // c.Pos is read again after the teleport, so the line joins the old spot to the
                // new one.
                Neon(start + Vector3.down * 0.4f, c.Pos + Vector3.down * 0.4f, cyan, 0.12f, 0.45f);
                MC_FxPlus.Streaks(start, cyan, 12, 7f, 0.3f, 0.07f, 0.2f);

                MC_Passives.GiveDodges(me, 2, 0.8f, cyan);
                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2f, "KERENZIKOV", cyan, 0.5f);
                
                yield return new WaitForSeconds(0.12f);

                List<DataHandler> foes = MC_AnimeKit.NearestFoes(c, 1, Mathf.Max(2f, c.radius));
                // With no foe near or a non-positive amount, the move ends here, but the sidestep
                // and the dodges already count.
                if (foes.Count == 0 || c.amount <= 0f || !MC_PFx.Alive(me)) yield break;
                
                DataHandler foe = foes[0];
                Vector3 dir = MC_AnimeKit.Flat(foe.mainRig.position - c.Pos);
                Vector3 start2 = c.Pos;
                // The gap stops 1 unit short of the foe and is floored at 0, so a foe 5 units away
                // gives a blink of 4.
                float gap = Mathf.Max(0f, (foe.mainRig.position - c.Pos).magnitude - 1f);
                
                yield return Dash(me, dir * gap, 2);  // the blink to closing range, clamped clear of walls
                // Only the foe is checked here. The caster's liveness is not checked again before
                // the strike.
                if (!MC_PFx.Alive(foe)) yield break;

                Neon(start2, foe.mainRig.position, Pink, 0.1f, 0.3f);
                MC_GameSwing.Toward(me, foe, 0f);
                Slash(foe.mainRig.position, dir, Pink, 1.8f, SlashStyle.Thrust);
                Impact(foe.mainRig.position, Pink, 1.0f, ImpactStyle.Pierce);
                
                MC_AnimeKit.Hurt(c, foe, c.amount, dir * 6f, 1.5f);
            }
        }
    }
}
