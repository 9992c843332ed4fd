/*
 * Ability coroutines, each driven by an MC_AbilityCtx: it reads the context's colour, radius,
 * count, duration and amount, draws ribbons, glows and shockwaves, and deals damage through Hurt
 * and MC_AnimeKit.Burn between yields. Most of them re-check MC_PFx.Alive(c.data) after a yield
 * and stop when the caster has died, so later steps can assume a living caster. Small private
 * helpers build shared shapes: MoonLine and SetMoon draw the travelling blades of MoonBreathing,
 * Wings serves ButterflySting, JaggedCut serves CrazyCutting, and Engine and Saws provide sound
 * and hand-mounted models for a chainsaw sequence. No state is kept between calls; everything
 * lives in locals of the running coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Mixed
        {
            internal static IEnumerator Rengoku(MC_AbilityCtx c)
            {
                // Col appears in every ability with a per-ability default colour as its second
                // argument.
                Color col = Col(c, new Color(1f, 0.42f, 0.08f));
                DataHandler t;
                // The aim distance grows with radius but is at least 14 (8 + 6); t receives the
                // chosen target, or null.
                Vector3 aim = AimPoint(c, Mathf.Max(8f, c.radius) + 6f, out t);
                // A zero charge skips the wind-up block entirely and the dash starts at once.
                float charge = Charge(c, 0.4f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_FxPlus.Flames(c.data.mainRig.transform, col, charge + 0.3f, 110f, CrossMax, 0.6f, 0.6f);
                    MC_FxPlus.GroundGlow(c.data.mainRig.transform, c.Feet, col, 3f, charge + 0.2f).pulse = 0.5f;
                    MC_FxPlus.Shockwave(c.Feet, 3f, 0.4f, col, charge);
                    yield return Wait(charge);
                    // After the wind-up the aim is refreshed to the target's current position, so
                    // a foe that moved during the charge is still tracked.
                    if (t != null && MC_PFx.Alive(t)) aim = t.mainRig.position;
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 dir = Flat(aim - c.Pos);
                Vector3 from = c.Pos;
                // reach is at least 4 whatever radius is set; DashEnd decides where the dash
                // actually stops.
                float reach = Mathf.Max(4f, c.radius);
                Vector3 to = DashEnd(from, dir, reach);
                // Victims are gathered on the from→to line, 2 wide, before the caster moves, so
                // the list reflects where foes stood when the dash began.
                List<DataHandler> hits = OnLine(c, from, to, 2f);
                MoveTo(c, to);
                // side is used both to spread the spirals and to choose the knockback side for
                // each victim.
                Vector3 side = Side(dir);
                // one blazing spiral from start to target, plus a second counter spiral
                int n = 36;
                // sgn 0 draws the main spiral and sgn 1 draws a second one half a turn out of
                // phase, in a lighter orange and a thinner width.
                for (int sgn = 0; sgn < 2; sgn++)
                {
                    Vector3[] pts = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        // u runs from 0 to 1 across the 36 points, so the first point sits at the
                        // start and the last at the caster's landing spot.
                        float u = i / (float)(n - 1);
                        // u * 6π makes three full turns along the path; adding sgn * π puts the
                        // second spiral opposite the first.
                        float a = u * Mathf.PI * 2f * 3f + sgn * Mathf.PI;
                        // The radius widens along the path: at u = 0 it is 1.3 * (0.4 + 0.6 * sin
                        // 0.3) ≈ 0.75, and at u = 1 it is 1.3 * (0.4 + 0.6 * sin 1.87) ≈ 1.27.
                        float amp = 1.3f * (0.4f + 0.6f * Mathf.Sin(u * Mathf.PI * 0.5f + 0.3f));
                        // c.Pos is already the post-dash position here, so the spiral spans the
                        // distance actually travelled rather than the planned end point.
                        pts[i] = Vector3.Lerp(from, c.Pos, u)
                            + Up * 0.4f
                            + side * Mathf.Cos(a) * amp
                            + Up * Mathf.Sin(a) * amp;
                    }
                    Ribbon(pts, sgn == 0 ? col : new Color(1f, 0.65f, 0.15f), sgn == 0 ? 0.9f : 0.6f, 0.9f);
                }
                // A straight hot line along the spiral's axis marks the centre of the trail.
                Ribbon(new[] { from + Up * 0.4f, c.Pos + Up * 0.4f }, FireCore, 0.5f, 0.6f);
                // A dark, low, wide ribbon laid on the ground under the path lasts 3 s, longer
                // than the bright trails above it.
                Ribbon(new[] { MC_PFx.Ground(from) + Up * 0.05f, MC_PFx.Ground(c.Pos) + Up * 0.05f },
                    new Color(0.1f, 0.05f, 0.02f, 0.7f), 1.2f, 3f);
                // The jet points backwards from just behind the caster, with a length equal to the
                // distance dashed but capped at 6.
                MC_Fx3.FlameJet(c.Pos - dir * 0.5f, -dir, Mathf.Min(6f, (c.Pos - from).magnitude), 25f, col, 0.5f, 1f);
                MC_Feel.Embers(Vector3.Lerp(from, c.Pos, 0.5f), (c.Pos - from).magnitude * 0.5f, 1.5f);
                // core detonation built from the flame primitives, plus one fire nova
                MC_FxPlus.Glow(c.Pos + dir + Up * 0.6f, col, 6f, 0.5f);
                MC_FxPlus.Glow(c.Pos + dir + Up * 0.6f, FireCore, 3f, 0.35f, true);
                MC_FxRework.FireNova(c.Feet, 3.5f, col);
                MC_Vfx.Flash(c.Pos, col, 12f, 6f, 0.4f);
                MC_CamShake.Shake(0.22f, 0.3f);
                MC_Feel.PlayHit(MC_Element.Fire, c.Pos, 1f);
                // Burn time has a floor of 0.5 s, so a zero duration still applies a short burn.
                float burn = Mathf.Max(0.5f, c.duration);
                // The 0.12 s pause lets the detonation visuals play before damage lands.
                yield return new WaitForSeconds(0.12f);
                foreach (DataHandler h in hits)
                {
                    // Victims collected before the dash may have died meanwhile; those are
                    // skipped.
                    if (MC_PFx.Alive(h))
                    {
                        // The sign of the dot product puts each victim on one side of the dash
                        // line: a foe on the +side side is pushed 4 that way, any other is pushed
                        // 4 the opposite way, and every victim also gets 3 along the dash
                        // direction.
                        Hurt(c, h, c.amount, side * ((Vector3.Dot(h.mainRig.position - from, side) > 0f) ? 4f : -4f) + dir * 3f, 2.5f);
                        MC_AnimeKit.Burn(c, h, 20f, burn);
                        Slash(h.mainRig.position, dir, col, 1.5f, SlashStyle.Crescent);
                    }
                }
            }

            internal static IEnumerator Kagura(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.4f, 0.08f));
                // life and reach have floors of 0.5 s and 1.5 so small context values still give a
                // visible dance.
                float life = Mathf.Max(0.5f, c.duration);
                float reach = Mathf.Max(1.5f, c.radius);
                Transform core = c.data.mainRig.transform;
                MC_FxPlus.Flames(core, col, life, 90f, 2.4f, 0.5f, 0.55f);
                MC_Feel.Haze(core, col, life, 1.2f);
                // repeat the basic flame-sword arc in bursts around the caster
                float end = Time.time + life; int beat = 0;
                // The loop runs one burst roughly every 0.25 s, so a 1 s life gives about four
                // bursts before the finale.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    Vector3 mid = c.Pos + Up * 0.3f;
                    // Each burst turns 67° further around the caster; for example, burst 4 faces
                    // 268° from c.Forward.
                    Vector3 fwd = Quaternion.AngleAxis(beat * 67f, Vector3.up) * c.Forward;
                    // beat % 3 - 1 cycles the tilt through -35°, 0° and +35°, so consecutive arcs
                    // lean differently.
                    Vector3 nrm = Vector3.Cross(Quaternion.AngleAxis((beat % 3 - 1) * 35f, fwd) * Vector3.up, fwd).normalized;
                    // The three passes share the arc's centre, facing and tilt and differ in
                    // radius factor, angle arguments, point count, colour and width, which layers
                    // a faint wide glow, a main flame and a thin hot core.
                    Ribbon(Arc(mid, fwd, nrm, reach, 0f, 300f, 26), new Color(col.r, col.g, col.b, 0.45f), 0.9f, 0.45f);
                    Ribbon(Arc(mid, fwd, nrm, reach, 20f, 300f, 22), col, 0.4f, 0.4f);
                    Ribbon(Arc(mid, fwd, nrm, reach * 1.02f, 60f, 290f, 18), FireCore, 0.12f, 0.35f);
                    // Foes in range are hit on every burst, so one foe standing inside the circle
                    // takes damage about four times a second.
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, c.Pos, reach + 0.5f))
                    {
                        Hurt(c, h, c.amount, Flat(h.mainRig.position - c.Pos) * 2f, 1f);
                        MC_AnimeKit.Burn(c, h, 8f, 2f);
                        MC_FxPlus.Glow(h.mainRig.position, col, 1.6f, 0.25f, true);
                    }
                    // The shockwave and hit sound come on even bursts only, so they pulse at half
                    // the damage rate.
                    if (beat % 2 == 0)
                    {
                        MC_FxPlus.Shockwave(c.Feet, 0.3f, reach + 0.5f, col, 0.35f);
                        MC_Feel.PlayHit(MC_Element.Fire, c.Pos, 0.6f);
                    }
                    beat++;
                    yield return new WaitForSeconds(0.25f);
                }
                // A dead caster gets no finale.
                if (!MC_PFx.Alive(c.data)) yield break;
                // finale: a closing ring of fire and one long burst
                Vector3 afterLoc = c.Pos + Up * 1.2f - c.Forward * 0.4f;
                Ribbon(Arc(afterLoc, Up, Side(c.Forward), reach * 1.2f, 0f, 360f, 32), col, 0.7f, 0.9f);
                Ribbon(Arc(afterLoc, Up, Side(c.Forward), reach * 1.2f, 0f, 360f, 32), FireCore, 0.2f, 0.7f);
                MC_FxPlus.Glow(afterLoc, col, reach * 3f, 0.6f);
                MC_FxRework.FireNova(c.Feet, reach + 1f, col);
                // The finale reaches 0.5 further than the bursts and knocks foes back 7 instead of
                // 2.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, c.Pos, reach + 1f))
                {
                    Hurt(c, h, c.amount, Flat(h.mainRig.position - c.Pos) * 7f, 3f);
                    MC_AnimeKit.Burn(c, h, 10f, 3f);
                }
                MC_CamShake.Shake(0.18f, 0.25f);
            }

            internal static IEnumerator SunThirteen(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.5f, 0.1f));
                float reach = Mathf.Max(3f, c.radius);
                // The count is clamped to 1..13 steps.
                int n = Mathf.Clamp(c.count, 1, 13);
                Vector3 home = c.Pos;
                // Upright time and flame time both scale with steps at 0.13 s each, close to the
                // per-step wait of 0.12 s plus margin.
                MC_StayUpright.For(c.data, n * 0.13f + 1f);
                MC_FxPlus.Flames(c.data.mainRig.transform, col, n * 0.13f + 0.5f, 90f, 2.4f, 0.5f, 0.55f);
                List<Vector3> stops = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    if (!MC_PFx.Alive(c.data)) yield break;
                    // Foes are searched around the starting point home, not the caster's current
                    // spot, so the sequence stays within reach of where it began.
                    List<DataHandler> foes = MC_AnimeKit.Foes(c, home, reach);
                    // i % foes.Count cycles through the foes found: with three foes, steps 0..12
                    // strike foe 0, 1, 2, 0, 1, … in turn.
                    DataHandler h = foes.Count > 0 ? foes[i % foes.Count] : null;
                    // With no foe the caster slashes in place, each step turned 30° further from
                    // its forward.
                    Vector3 dir = h != null ? Flat(h.mainRig.position - c.Pos) : Quaternion.AngleAxis(i * 30f, Vector3.up) * c.Forward;
                    if (h != null)
                    {
                        Vector3 prev = c.Pos;
                        // The caster lands 1.2 short of the foe along the approach, shifted 0.6 to
                        // alternate sides on even and odd steps.
                        MoveTo(c, h.mainRig.position - dir * 1.2f + Side(dir) * (i % 2 == 0 ? 0.6f : -0.6f));
                        Ribbon(new[] { prev + Up * 0.4f, c.Pos + Up * 0.4f }, new Color(col.r, col.g, col.b, 0.5f), 0.5f, 0.5f);
                    }
                    // The tilt about dir is -60 + (i * 47 mod 120): steps 0..3 give -60°, -13°,
                    // +34° and -39°, so no two neighbouring cuts match.
                    Vector3 nrm = Quaternion.AngleAxis(-60f + (i * 47f % 120f), dir) * Vector3.up;
                    Vector3 mid = c.Pos + dir * 0.9f + Up * 0.3f;
                    Crescent(mid, dir, nrm, 2f, 220f, col, 0.5f);
                    Ribbon(Arc(mid, dir, Vector3.Cross(nrm, dir).normalized, 2.25f, -90f, 90f, 14), FireCore, 0.12f, 0.4f);
                    // Each cut's centre is stored so the star outline can be traced after the last
                    // step.
                    stops.Add(mid);
                    if (h != null)
                    {
                        Hurt(c, h, c.amount, dir * 3f, 1.5f);
                        MC_AnimeKit.Burn(c, h, 10f, 2f);
                        MC_FxPlus.Glow(h.mainRig.position, FireCore, 2f, 0.25f, true);
                    }
                    MC_Feel.PlayHit(MC_Element.Fire, c.Pos, 0.6f);
                    yield return new WaitForSeconds(0.12f);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // close the star and finish with a rising pillar of flame
                if (stops.Count >= 2) { stops.Add(stops[0]); Ribbon(stops.ToArray(), col, 0.5f, 1.0f); }
                // The finale is placed at home, where the sequence began, wherever the dashes
                // ended.
                Vector3 at = home + Up * 4f;
                MC_FxPlus.Glow(at, col, reach * 2.2f, 1f);
                MC_FxPlus.Glow(at, FireCore, reach, 0.8f, true);
                MC_FxPlus.Pillar(MC_PFx.Ground(home), col, 1.5f, 8f, 0.8f);
                MC_FxRework.FireNova(MC_PFx.Ground(home), reach, col);
                MC_SeriesLook.Ultimate(home, col, false);
                MC_CamShake.Shake(0.25f, 0.35f);
            }

            internal static IEnumerator MoonBreathing(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.62f, 0.3f, 1f));
                // Blades travel at least 4 units.
                float len = Mathf.Max(4f, c.radius);
                DataHandler pick;
                Vector3 dir = Flat(AimPoint(c, len + 5f, out pick) - c.Pos);
                // The count is clamped to 1..12 blades.
                int n = Mathf.Clamp(c.count, 1, 12);
                Vector3 origin = c.Pos + Up * 0.3f;
                Crescent(origin + dir * 0.6f, dir, Vector3.up, 3f, 170f, col, 0.5f);
                MC_Vfx.Flash(origin, col, 10f, 5f, 0.3f);
                MC_Feel.PlayWords("moon", new[] { "swoosh", "whoosh", "swing" }, origin, 1f, 0.8f);
                // several half-moon blades fan out and march forward together; each is a
                // thick arc plus a brighter thin arc as the hot core
                HashSet<DataHandler> done = new HashSet<DataHandler>();
                Vector3[] fw = new Vector3[n], nm = new Vector3[n];
                LineRenderer[] blade = new LineRenderer[n], inner = new LineRenderer[n];
                for (int i = 0; i < n; i++)
                {
                    // Blades fan evenly over -35°..+35°; for n = 3 the yaws are -35°, 0° and +35°.
                    // n == 1 is handled separately because i / (n - 1) would divide by zero.
                    float yaw = n == 1 ? 0f : Mathf.Lerp(-35f, 35f, i / (float)(n - 1));
                    fw[i] = Quaternion.AngleAxis(yaw, Vector3.up) * dir;
                    // Each blade gets its own random roll about its heading, kept for the whole
                    // flight.
                    nm[i] = Quaternion.AngleAxis(UnityEngine.Random.Range(-40f, 40f), fw[i]) * Vector3.up;
                    blade[i] = MoonLine(col, 0.55f);
                    inner[i] = MoonLine(MC_FxPlus.Hot(col, 0.85f), 0.14f);
                }
                // One 12-entry buffer is refilled for every SetMoon call, so each blade gets 12
                // points.
                Vector3[] buf = new Vector3[12];
                // At a speed of 26 per second a 4-unit flight takes about 0.15 s; nextBits starts
                // at 0 so sparks may appear on the first frame.
                float speed = 26f, gone = 0f, nextBits = 0f;
                try
                {
                    while (gone < len)
                    {
                        // Distance advances by frame time, so flight time does not depend on frame
                        // rate.
                        gone += speed * Time.deltaTime;
                        // bits is true at most once every 0.06 s and gates the stray cut marks for
                        // all blades on that frame.
                        bool bits = Time.time >= nextBits;
                        if (bits) nextBits = Time.time + 0.06f;
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 centre = origin + fw[i] * gone;
                            SetMoon(blade[i], buf, centre, fw[i], nm[i], 1.6f, 150f);
                            // The inner line sits 0.05 ahead with a slightly larger radius and a
                            // narrower span, so it reads as the hot edge of the blade.
                            SetMoon(inner[i], buf, centre + fw[i] * 0.05f, fw[i], nm[i], 1.62f, 120f);
                            foreach (DataHandler h in MC_AnimeKit.Foes(c, centre, 1.6f))
                                if (done.Add(h))
                                {
                                    Hurt(c, h, c.amount, fw[i] * 4f, 1f);
                                    Crescent(h.mainRig.position, fw[i], nm[i], 1.2f, 150f, col, 0.35f);
                                    MC_SeriesLook.Blood(h.mainRig.position, 0.6f);
                                }
                            // each blade sheds stray double cut marks as it travels
                            if (bits && UnityEngine.Random.value < 0.6f)
                            {
                                Vector3 at = centre + UnityEngine.Random.insideUnitSphere * 1.4f;
                                MC_SlashVary.Arc(MC_SlashVary.Look.Double, c.data, at, UnityEngine.Random.onUnitSphere,
                                    UnityEngine.Random.onUnitSphere, UnityEngine.Random.Range(0.25f, 0.55f), 140f,
                                    MC_FxPlus.Hot(col, 0.4f), 0.3f, 0.12f);
                            }
                        }
                        yield return null;
                    }
                }
                finally
                {
                    // The line objects are destroyed when the flight ends or the iterator is
                    // disposed early; MoonLine has already scheduled them for destruction after 3
                    // s.
                    for (int i = 0; i < n; i++)
                    {
                        // Null checks cover lines already destroyed by the 3 s timer.
                        if (blade[i] != null) UnityEngine.Object.Destroy(blade[i].gameObject);
                        if (inner[i] != null) UnityEngine.Object.Destroy(inner[i].gameObject);
                    }
                }
            }

            private static LineRenderer MoonLine(Color col, float width)
            {
                LineRenderer lr = MC_Vfx.Line("MC_MoonBlade", col, width, 12);
                // The width curve tapers both tips to 5% of the full width and peaks at the middle
                // of the line.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.05f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.05f));
                UnityEngine.Object.Destroy(lr.gameObject, 3f);
                return lr;
            }

            // a half-moon arc of radius `r` spanning `deg` degrees, bulging along `fwd`
            // with its apex at `centre`
            private static void SetMoon(LineRenderer lr, Vector3[] buf, Vector3 centre, Vector3 fwd, Vector3 normal, float r, float deg)
            {
                // A line already destroyed by its timer is skipped.
                if (lr == null) return;
                // side lies in the arc's plane, perpendicular to fwd, so normal sets the blade's
                // tilt.
                Vector3 side = Vector3.Cross(normal, fwd).normalized;
                for (int i = 0; i < buf.Length; i++)
                {
                    // Angles run evenly from -deg/2 to +deg/2; with deg 150 and 12 points the step
                    // is about 13.6°.
                    float a = Mathf.Lerp(-deg * 0.5f, deg * 0.5f, i / (float)(buf.Length - 1)) * Mathf.Deg2Rad;
                    // The circle's centre is r behind centre, so angle 0 lands exactly on centre.
                    // For r 1.6 and deg 150 the tips sit about 1.19 behind the apex and 1.55 to
                    // each side.
                    buf[i] = centre - fwd * r + (fwd * Mathf.Cos(a) + side * Mathf.Sin(a)) * r;
                }
                lr.SetPositions(buf);
            }

            private static void Wings(Vector3 at, Vector3 facing, Color col, float size, float life)
            {
                Vector3 side = Side(facing);
                // s = -1 and +1 pick the left and right sides; w = 0 is the larger upper wing and
                // w = 1 a lower wing at 0.65 scale.
                for (int s = -1; s <= 1; s += 2)
                    for (int w = 0; w < 2; w++)
                    {
                        float big = w == 0 ? 1f : 0.65f;
                        // Upper wings tilt upward by 0.8 and lower ones downward by 0.5 against
                        // the sideways axis.
                        Vector3 axis = (side * s + Up * (w == 0 ? 0.8f : -0.5f)).normalized;
                        Vector3 thin = Vector3.Cross(axis, Flat(facing)).normalized;
                        // Offsetting by one semi-axis makes each ellipse's inner tip touch at, so
                        // all four wings meet at one point.
                        Vector3 rootC = at + axis * size * 0.55f * big;
                        Vector3[] to = new Vector3[16];
                        for (int i = 0; i < 16; i++)
                        {
                            // Dividing by 15 over 16 points makes the last point equal the first,
                            // closing the outline.
                            float a = i / 15f * Mathf.PI * 2f;
                            // The ellipse's semi-axes are 0.55 * size along the wing and 0.32 *
                            // size across it, both scaled by big.
                            to[i] = rootC + axis * Mathf.Cos(a) * size * 0.55f * big + thin * Mathf.Sin(a) * size * 0.32f * big;
                        }
                        Ribbon(to, col, 0.12f * size, life);
                        MC_FxPlus.Glow(rootC, new Color(col.r, col.g, col.b, 0.5f), size * big, life);
                    }
            }

            internal static IEnumerator ButterflySting(MC_AbilityCtx c)
            {
                // With no target within 25 the ability does nothing.
                DataHandler t = MC_AnimeKit.Target(c, 25f);
                if (t == null) yield break;
                Color col = Col(c, new Color(0.7f, 0.45f, 1f));
                Color poison = new Color(0.55f, 0.15f, 0.75f, 0.7f);
                float charge = Charge(c, 0.2f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    Wings(c.Pos + Up * 0.4f - c.Forward * 0.3f, c.Forward, col, 1.4f, charge + 0.3f);
                    yield return Wait(charge);
                }
                // Both caster and target must have survived the wind-up.
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                // one swift dash through the target
                Vector3 from = c.Pos;
                Vector3 dir = Flat(t.mainRig.position - from);
                // The caster stops 1 short of the target, while the trail is drawn to 1.6 beyond
                // it, so the strike looks like it passed through.
                MoveTo(c, t.mainRig.position - dir * 1.0f);
                Vector3 to = t.mainRig.position + dir * 1.6f;
                Ribbon(new[] { from + Up * 0.3f, to }, new Color(col.r, col.g, col.b, 0.35f), 0.45f, 0.4f);
                Ribbon(new[] { c.Pos + Up * 0.3f, to }, MC_FxPlus.Hot(col, 0.9f), 0.08f, 0.35f);
                MC_FxPlus.Glow(t.mainRig.position, Color.white, 1.4f, 0.2f, true);
                MC_FxPlus.Streaks(t.mainRig.position + dir * 0.4f, col, 16, 9f, 0.3f, 0.06f, 0.4f);
                // The strike deals a fixed 10 with no extra parameter; c.amount goes into the Burn
                // call below instead.
                Hurt(c, t, 10f, dir * 1.5f, 0f);
                MC_AnimeKit.Burn(c, t, c.amount, Mathf.Max(0.5f, c.duration));
                // poison wings fan behind the struck foe
                float pois = Mathf.Min(3f, Mathf.Max(0.5f, c.duration));
                Vector3 at = t.mainRig.position + Up * 0.5f;
                // The wings face away from the caster, opening on the far side of the struck foe.
                Wings(at, -dir, poison, 1f, 1.2f);
                MC_FxPlus.Puffs(t.mainRig.transform, poison, pois, 10f, 0.5f, 0.6f);
                // The body tint needs the target's unit, so it is skipped when there is none.
                if (t.unit != null) MC_FxRework.Go(MC_FxPlus.TintBody(t.unit, new Color(0.6f, 0.25f, 0.85f), pois, 0.45f, 2f, 0.4f));
                yield return new WaitForSeconds(0.18f);
                if (MC_PFx.Alive(c.data))
                {
                    // the caster settles back along its own path, wings trailing behind it
                    Vector3 settleFrom = c.Pos; MoveTo(c, DashEnd(c.Pos, -dir, 3.5f));
                    Ribbon(Serpent(settleFrom + Up * 0.4f, c.Pos + Up * 0.4f, 0.5f, 1f, 0f, 12),
                        new Color(col.r, col.g, col.b, 0.6f), 0.25f, 0.5f);
                    Wings(c.Pos + Up * 0.4f, dir, new Color(col.r, col.g, col.b, 0.6f), 0.9f, 0.4f);
                }
            }

            // a jagged cut along a direction: a zigzag ribbon, plus a wider faint
            // straight line through it
            private static void JaggedCut(Vector3 at, Vector3 along, Color col, float len)
            {
                Vector3 dirN = along.normalized;
                // Crossing with a random direction gives a random perpendicular, so each cut
                // zigzags in a different plane.
                Vector3 perp = Vector3.Cross(dirN, UnityEngine.Random.onUnitSphere).normalized;
                Vector3[] pts = new Vector3[9];
                for (int i = 0; i < 9; i++)
                {
                    // t spans -0.5..0.5 over the 9 points, so the cut is centred on at with total
                    // length len.
                    float t = i / 8f - 0.5f;
                    // Even and odd points alternate ±0.12 off the line, making the zigzag.
                    pts[i] = at + dirN * t * len + perp * (i % 2 == 0 ? 0.12f : -0.12f);
                }
                Ribbon(pts, col, 0.16f, 0.30f);
                Ribbon(new[] { pts[0], pts[8] }, new Color(col.r, col.g, col.b, 0.35f), 0.4f, 0.25f);
            }

            internal static IEnumerator CrazyCutting(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.65f, 0.75f, 0.85f));
                float reach = Mathf.Max(2f, c.radius);
                // The count is clamped to 1..12 rounds.
                int rounds = Mathf.Clamp(c.count, 1, 12);
                MC_StayUpright.For(c.data, rounds * 0.09f + 0.5f);
                for (int r = 0; r < rounds && MC_PFx.Alive(c.data); r++)
                {
                    // Each round turns 137° further: rounds 0..3 face 0°, 137°, 274° and 51° from
                    // forward, spreading the slashes around the caster.
                    Vector3 dir = Quaternion.AngleAxis(r * 137f, Vector3.up) * c.Forward;
                    Vector3 nrm = Quaternion.AngleAxis(UnityEngine.Random.Range(-25f, 25f), dir) * Vector3.up;
                    Ribbon(Arc(c.Pos + Up * 0.2f, dir, Vector3.Cross(nrm, dir).normalized, reach * 0.8f, 0f, 200f, 14), col, 0.25f, 0.25f);
                    // The second arc faces backwards, lower in radius and 0.3 higher, so each
                    // round shows a cut in front and behind.
                    Ribbon(Arc(c.Pos + Up * 0.5f, -dir, Vector3.Cross(nrm, -dir).normalized, reach * 0.65f, 0f, 200f, 14), MC_FxPlus.Hot(col, 0.5f), 0.18f, 0.25f);
                    int hits = 0;
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, c.Pos, reach))
                    {
                        // The post-increment lets foes 0..7 through and breaks at the ninth,
                        // capping each round at 8 victims.
                        if (hits++ >= 8) break;
                        Vector3 p = h.mainRig.position;
                        Vector3 f = Flat(p - c.Pos);
                        // Two cuts cross each foe, one to each side with a random vertical lean.
                        JaggedCut(p, Side(f) + Up * UnityEngine.Random.Range(-0.8f, 0.8f), col, 1.8f);
                        JaggedCut(p, -Side(f) + Up * UnityEngine.Random.Range(-0.8f, 0.8f), col, 1.8f);
                        Hurt(c, h, c.amount, f * 1.2f, 0f);
                        MC_FxPlus.Streaks(p, Color.white, 6, 6f, 0.2f, 0.05f, 0.5f);
                        // Blood appears only on the last round's victims.
                        if (r == rounds - 1) MC_SeriesLook.Blood(p, 0.7f);
                    }
                    if (r % 2 == 0)
                        MC_Feel.PlayWords("crazycut", new[] { "sword", "slash", "swing", "swoosh" }, c.Pos, 0.7f, 1.2f);
                    yield return new WaitForSeconds(0.08f);
                }
                // A caster who died mid-sequence gets no closing spin.
                if (MC_PFx.Alive(c.data))
                {
                    Slash(c.Pos + Up * 0.3f, c.Forward, col, reach, SlashStyle.Spin);
                    MC_FxPlus.Shockwave(c.Feet, 0.3f, reach, col, 0.4f);
                }
            }

            internal static IEnumerator ExplodingBlood(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.3f, 0.45f));
                float life = Mathf.Max(0.5f, c.duration);
                float reach = Mathf.Max(1.5f, c.radius);
                Transform core = c.data.mainRig.transform;
                // The eruption's size is a quarter of reach.
                MC_FxPlus.Eruption(c.Feet, col, reach / 4f, true);
                MC_FxPlus.Flames(core, col, life, 80f, 2.4f, 0.55f, 0.55f);
                MC_SeriesLook.Blood(c.Pos, 1.2f);
                for (int i = 0; i < 5; i++)
                {
                    // Five serpent ribbons spread 72° apart form a star around the feet.
                    Vector3 d = Quaternion.AngleAxis(i * 72f, Vector3.up) * c.Forward;
                    Ribbon(Serpent(c.Feet + Up * 0.2f, c.Feet + d * reach + Up * 0.2f, 0.6f, 0.5f, 0f, 10), col, 0.6f, 0.8f);
                }
                MC_FxPlus.Shockwave(c.Feet, 0.3f, reach, col, 0.6f);
                // sustained: foes are drained, allies mended, and damage taken sets off a blood burst
                float end = Time.time + life; float lastHp = c.data.health; float nextBurst = 0f;
                // Ticks come every 0.5 s until the duration ends or the caster dies.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, c.Pos, reach))
                    {
                        // Foes take half the amount each tick with no knockback, about amount per
                        // second.
                        Hurt(c, h, c.amount * 0.5f, Vector3.zero, 0f);
                        MC_FxPlus.Glow(h.mainRig.position, col, 1.5f, 0.35f);
                    }
                    // Only nearby units below full health are healed, by a quarter of amount per
                    // tick.
                    foreach (DataHandler h in MC_AbilityKit.Near(c, c.Pos, reach, true))
                        if (h.health < h.maxHealth)
                        {
                            MC_PFx.Heal(h, c.amount * 0.25f);
                            MC_FxPlus.Streaks(h.mainRig.position, new Color(1f, 0.7f, 0.8f), 3, 1.5f, 0.5f, 0.06f, -0.6f);
                        }
                    MC_FxPlus.Shockwave(c.Feet, reach * 0.3f, reach, new Color(col.r, col.g, col.b, 0.5f), 0.45f);
                    // A burst fires when health fell by more than 1 since the last tick, e.g. 100
                    // to 97. With a 0.6 s cooldown and 0.5 s ticks, bursts come at most every
                    // other tick.
                    if (lastHp - c.data.health > 1f && Time.time >= nextBurst)
                    {
                        nextBurst = Time.time + 0.6f;
                        MC_FxPlus.Glow(c.Pos, col, reach * 1.2f, 0.3f, true);
                        MC_FxRework.FireNova(c.Feet, reach * 0.7f, col);
                        foreach (DataHandler h in MC_AnimeKit.Foes(c, c.Pos, reach * 0.7f)) Hurt(c, h, c.amount, Flat(h.mainRig.position - c.Pos) * 4f, 1f);
                    }
                    // Updating every tick means only damage taken in the last 0.5 s counts;
                    // healing only raises health and never triggers a burst.
                    lastHp = c.data.health;
                    yield return new WaitForSeconds(0.5f);
                }
            }

            internal static IEnumerator ObscuringClouds(MC_AbilityCtx c)
            {
                Color mist = Col(c, new Color(0.85f, 0.88f, 0.95f));
                float life = Mathf.Max(0.5f, c.duration);
                float reach = Mathf.Max(2f, c.radius);
                // amount is read as a percentage: 40 gives a factor of 0.6, 100 or more gives 0,
                // and negative values give 1.
                float slow = Mathf.Clamp01(1f - c.amount / 100f);
                // The cloud is fixed at the cast position; at and g stay put even if the caster
                // walks away.
                Vector3 at = c.Pos; Vector3 g = MC_PFx.Ground(at);
                // The host runs the invisibility coroutine for the same life; without a host this
                // step is skipped.
                if (c.host != null) c.host.StartCoroutine(c.host.Invisible(life, mist));
                // The null-conditional skips the buff if For returns no buff holder.
                MC_TimedBuff.For(c.data)?.Set("mc_mistwalk", 1.3f, 0.15f, 0f, life);
                MC_FxRework.Smoke(g + Up, new Color(mist.r, mist.g, mist.b, 0.55f), life, reach * 0.9f, 50f);
                MC_FxPlus.Shockwave(g, 0.5f, reach, new Color(mist.r, mist.g, mist.b, 0.6f), 0.8f);
                MC_FxPlus.GroundGlow(null, g, new Color(mist.r, mist.g, mist.b, 0.35f), reach * 2.2f, life);
                float end = Time.time + life;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, at, reach))
                        MC_TimedBuff.For(h)?.Set("mc_mist", slow, -0.3f, 0f, 0.7f);
                    if (c.unit != null)
                    {
                        // Each tick a ghost image of the caster is cast toward a random flat point
                        // within 0.7 of reach around the cloud's ground point.
                        Vector3 wisp = g + Flat(UnityEngine.Random.insideUnitSphere) * reach * 0.7f;
                        MC_FxPlus.GhostUnit(c.unit, Flat(wisp - c.Pos) * (wisp - c.Pos).magnitude, new Color(mist.r, mist.g, mist.b, 0.3f), 0.5f);
                    }
                    MC_FxPlus.Shockwave(g, reach * 0.6f, reach, new Color(mist.r, mist.g, mist.b, 0.25f), 0.6f);
                    yield return new WaitForSeconds(0.5f);
                }
            }

            // engine sound for a chainsaw sequence
            private static void Engine(Vector3 at, float volume, float pitch)
            {
                MC_Feel.PlayWords("chainsaw", new[] { "chainsaw", "saw", "drill", "motor", "engine", "grind" }, at, volume, pitch);
            }

            // running saws at hands/head for the sequence, returned so they can be removed
            private static List<Transform> Saws(MC_AbilityCtx c, float life, float size)
            {
                List<Transform> made = new List<Transform>();
                // The left hand, right hand and head each get a saw; missing ones are skipped, so
                // the list can be shorter than three.
                foreach (Transform hand in new[] { c.data.leftHand, c.data.rightHand, c.data.head })
                {
                    if (hand == null) continue;
                    // Each model is given a life of at least 0.3 s.
                    GameObject s = MC_SeriesLook.Model.Chainsaw(1f, Mathf.Max(0.3f, life));
                    // worldPositionStays false keeps the model's local pose, so it sits at the
                    // hand's origin.
                    s.transform.SetParent(hand, false);
                    made.Add(s.transform);
                    // Growth runs on MC_Redo.R rather than the caller, so it does not depend on
                    // the calling coroutine. The head saw grows to 75% of size.
                    MC_Redo.R.StartCoroutine(Grow(s.transform, hand == c.data.head ? size * 0.75f : size, 0.15f));
                    MC_SeriesLook.Blood(hand.position, 0.5f);
                }
                return made;
            }
        }
    }
}
