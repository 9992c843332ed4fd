/*
 * Runs the hero abilities as coroutines, each taking an MC_AbilityCtx and reading its radius,
 * amount, duration and count with small floors so tiny values still give a usable effect. Most of
 * them pick a target with T, aim with AimDir, wait through a windup, then check that the caster is
 * still alive and aim again before stepping the effect over frames or timed waits. A per-cast
 * HashSet usually keeps each foe from being struck twice by the same cast. No state is shared
 * between abilities; everything lives in locals, so each call must be run as its own coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // --------------------------------------------------------------
        // HEROES
        // --------------------------------------------------------------
        private static partial class Heroes
        {
            // HELLFLAME - stand your ground and torch everything from
            // left to right across a wide cone ahead of you.
            internal static IEnumerator Hellflame(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.35f, 0.05f));
                // The reach never drops below 3, so a radius of 1 still sweeps 3 units; dps is
                // used as given, with no floor.
                float reach = Mathf.Max(3f, c.radius), dps = c.amount;
                float burn = Mathf.Max(0.5f, c.duration);
                // The search reaches 5 units past the flame so a foe just out of range still sets
                // the aim.
                DataHandler t = T(c, reach + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                MC_FxPlus.Glow(HandPos(c, true), fire, 1f, 0.2f, true);
                yield return Wait(W(c, 0.15f));
                if (!Alive(c.data)) yield break;
                // The target is looked up again after the windup because it may have moved or died
                // during the wait.
                t = T(c, reach + 5f);
                dir = MC_AnimeKit.AimDir(c, t);
                float sweep = 0.8f;
                // The caster is held in place for exactly the 0.8 s of the sweep.
                MC_AnimeKit.Root(c, sweep);
                // The cone is queried again every frame, so this set is what keeps each foe to a
                // single hit and burn per cast.
                var lit = new HashSet<DataHandler>();
                float t0 = Time.time, nextJet = 0f;
                while (Time.time < t0 + sweep && Alive(c.data))
                {
                    // p runs from 0 to 1 over the sweep, so the angle goes from -30 degrees at the
                    // start, through 0 at p = 0.5, to +30 degrees at the end.
                    float p = (Time.time - t0) / sweep;
                    // Sweep from one side to the other - the cone turns
                    // so it rolls across a wide arc ahead of you.
                    Vector3 d = Quaternion.AngleAxis(Mathf.Lerp(-30f, 30f, p), Vector3.up) * dir;
                    // A jet is spawned at most every 0.12 s, which comes to about seven jets over
                    // a 0.8 s sweep, depending on the frame rate.
                    if (Time.time >= nextJet)
                    {
                        nextJet = Time.time + 0.12f;
                        MC_Fx3.FlameJet(c.Pos + Vector3.up * 0.2f + d * 0.6f, d, reach,
                            18f, fire, 0.2f, 1.4f);
                        // The scorch mark lands at 70% of the reach along the current sweep angle,
                        // so the marks trail across the arc.
                        MC_Feel.Scar(MC_PFx.Ground(c.Pos + d * reach * 0.7f), 0.8f, MC_Element.Fire);
                    }
                    foreach (DataHandler f in InCone(c, c.Pos, d, reach, 25f))
                    {
                        if (!lit.Add(f)) continue;
                        // Half of dps lands at once, and Burn then applies dps over the burn time
                        // on top of it.
                        Hurt(c, f, dps * 0.5f, d * 4f, 1f);
                        MC_AnimeKit.Burn(c, f, dps, burn);
                        MC_Fx3.Fireball(f.mainRig.position, 0.9f, fire);
                    }
                    yield return null;
                }
                // This line runs whether the loop ended on time or because the caster died.
                MC_Feel.Embers(c.Pos + dir * reach * 0.5f, reach * 0.5f, 1.5f);
            }

            // CREMATION - a ribbon of burning blue fire runs to your
            // full reach and lays a blazing path along the ground.
            internal static IEnumerator Cremation(MC_AbilityCtx c)
            {
                Color blue = MC_AnimeKit.Col(c, new Color(0.3f, 0.55f, 1f));
                // Same floors as Hellflame: a reach of at least 3 and a burn of at least 0.5 s.
                float reach = Mathf.Max(3f, c.radius), dps = c.amount;
                float burn = Mathf.Max(0.5f, c.duration);
                DataHandler a = T(c, reach + 5f);
                // These flames are tied to the caster's rig and show only during the windup.
                MC_FxPlus.Flames(c.data.mainRig.transform, blue, 1.5f, 80f, 2f, 0.45f, 0.45f);
                yield return Wait(W(c, 0.25f));
                if (!Alive(c.data)) yield break;
                a = T(c, reach + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, a);
                Vector3 side = Side(dir);
                // The ribbon starts from where the caster stands after the windup and does not
                // follow them afterwards.
                Vector3 start = c.Feet;
                var lit = new HashSet<DataHandler>();
                var patches = new List<GameObject>();
                // The fire runs out over time rather than appearing
                // everywhere at once.
                float speed = 16f, gone = 0f, nextDraw = 0f;
                // The tip moves 16 units a second, so a reach of 8 is covered in about 0.5 s.
                while (gone < reach && Alive(c.data))
                {
                    gone += speed * Time.deltaTime;
                    // Gets wider the further it has run - a wedge.
                    float half = 1f + gone * 0.35f;
                    Vector3 tip = start + dir * gone;
                    // Drawing is limited to once every 0.07 s, which keeps the number of jets and
                    // patches independent of the frame rate.
                    if (Time.time >= nextDraw)
                    {
                        nextDraw = Time.time + 0.07f;
                        // An upward flame just behind the running tip.
                        Vector3 at = tip - dir * 0.5f;
                        Vector3 up = dir + Vector3.up * 0.7f;
                        MC_Fx3.FlameJet(at, up.normalized, 2.5f, 70f, blue, 0.15f, 1.6f);
                        MC_FxPlus.Glow(tip + Vector3.up * 1f, blue, half * 1.5f, 0.2f, false);
                        // Tiny fires along the way, so walking through
                        // it later means walking through living flame.
                        if (patches.Count < 8)
                        {
                            GameObject pit = new GameObject("MC_BlueFire");
                            pit.transform.position = tip;
                            MC_FxPlus.Flames(pit.transform, blue, burn, 30f, 1.2f, half * 0.6f, 0.5f);
                            // Each patch destroys itself 1.5 s after its flames end, and the list
                            // keeps the reference, which is why the lingering loop checks for
                            // null.
                            UnityEngine.Object.Destroy(pit, burn + 1.5f);
                            patches.Add(pit);
                        }
                    }
                    // The check is a crosswise segment spanning the full wedge width at the tip,
                    // so only foes the front edge passes over are caught.
                    foreach (DataHandler f in OnLine(c, tip - side * half, tip + side * half, 1.2f))
                    {
                        if (!lit.Add(f)) continue;
                        // A direct hit of half dps, followed by the full burn over time.
                        Hurt(c, f, dps * 0.5f, dir * 5f, 2f);
                        MC_AnimeKit.Burn(c, f, dps, burn);
                    }
                    yield return null;
                }
                // The ground itself keeps burning afterwards.
                float end = Time.time + burn;
                while (Time.time < end && Alive(c.data))
                {
                    foreach (GameObject pit in patches)
                    {
                        if (pit == null) continue;
                        // The lit set is shared with the ribbon, so a foe already hit is never
                        // burned again; only newcomers get the shorter burn at 0.6 of the time.
                        foreach (DataHandler f in Foes(c, pit.transform.position, 1.6f))
                            if (lit.Add(f)) MC_AnimeKit.Burn(c, f, dps, burn * 0.6f);
                    }
                    // Patches are checked every 0.4 s rather than every frame.
                    yield return Wait(0.4f);
                }
            }

            // HEATWAVE - fire AND ice done together. Frost rings out
            // first and freezes the foes already in it, then a short
            // hesitation, then a white hot blast with both colours.
            internal static IEnumerator Heatwave(MC_AbilityCtx c)
            {
                // Only the ice colour goes through Col; the fire colour is fixed.
                Color fire = new Color(1f, 0.45f, 0.1f);
                Color ice = MC_AnimeKit.Col(c, Ice);
                float r = Mathf.Max(2f, c.radius);
                DataHandler t = T(c, 30f);
                // With no target within 30 units, the blast centres 6 units ahead of the caster.
                Vector3 centre = (t != null) ? t.mainRig.position : c.Pos + c.Forward * 6f;
                Vector3 g = MC_PFx.Ground(centre);
                // Cold first.
                MC_FxRework.FrostWave(g, r);
                MC_FxPlus.Shockwave(g, 0.3f, r * 1.2f, A(ice, 0.8f), 0.5f);
                // This list is taken once, so only foes inside the radius at this moment get
                // frozen.
                var frozen = Foes(c, centre, r);
                // Eight ice clusters are scattered at random offsets of up to r, each delayed a
                // further 0.03 s.
                for (int i = 0; i < 8; i++)
                    MC_Fx3.IceCluster(g + Fl(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.value * r,
                        0.8f, 1.6f, i * 0.03f);
                foreach (DataHandler f in frozen)
                {
                    MC_AnimeKit.Freeze(f, 1.2f, g);
                    MC_Fx3.IceCluster(MC_PFx.Ground(f.mainRig.position), 1.1f, 1.2f, 0f);
                }
                MC_CamShake.Shake(0.2f, 0.3f);
                // The pause is floored at 0.35 s so there is always a visible gap between the
                // frost and the blast, even when W returns less.
                yield return Wait(Mathf.Max(0.35f, W(c, 0.7f)));
                if (!Alive(c.data)) yield break;
                // Fire second, with the two colours going to war.
                Vector3 up = HandPos(c, false);
                // The jet runs from the hand to the centre, with its length set to exactly the
                // distance between them.
                MC_Fx3.FlameJet(up, (centre - up).normalized, (centre - up).magnitude,
                    15f, fire, 0.25f, 1.5f);
                yield return Wait(0.2f);
                MC_Fx3.Fireball(g + Vector3.up, r, fire);
                MC_FxRework.Steam(g, r, 2f);
                MC_FxRework.Smoke(g + Vector3.up, new Color(0.95f, 0.97f, 1f, 0.8f), 1f, r * 0.7f, 60f);
                MC_Redo.Impact(g + Vector3.up, Color.Lerp(fire, ice, 0.5f), r * 0.8f, MC_Redo.ImpactStyle.Blast);
                MC_Redo.Shockwave(g, ice, r * 1.8f, 0.45f);
                MC_Redo.Shockwave(g, fire, r * 1.4f, 0.45f);
                MC_CamShake.Shake(0.5f, 0.4f);
                // Foes are queried again with a radius 1 larger, so anyone who walked in during
                // the pause is also hit, and those frozen earlier take the full amount as well.
                foreach (DataHandler f in Foes(c, centre, r + 1f))
                    Hurt(c, f, c.amount, Fl(f.mainRig.position - g) * 18f, 8f);
            }

            // ICE WALL - ice towers erupt in a line and pin everyone in
            // it.
            internal static IEnumerator IceWall(MC_AbilityCtx c)
            {
                Color ice = MC_AnimeKit.Col(c, Ice);
                // The wall is at least 4 long, and the freeze lasts at least 0.3 s.
                float len = Mathf.Max(4f, c.radius), freeze = Mathf.Max(0.3f, c.duration);
                DataHandler t = T(c, len + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                MC_FxRework.FrostWave(c.Feet, 2f);
                yield return Wait(W(c, 0.1f));
                if (!Alive(c.data)) yield break;
                // Aiming again after the windup points the wall at where the target is now.
                t = T(c, len + 5f);
                dir = MC_AnimeKit.AimDir(c, t);
                Vector3 side = Side(dir);
                var hit = new HashSet<DataHandler>();
                // The half-width of each row, used both for placing the towers and for the hit
                // segment.
                float half = 2.5f;
                // Rows start 1.5 out and step by 1.3, so a length of 4 gives rows at 1.5 and 2.8
                // only; the next row, at 4.1, is past the end.
                for (float f = 1.5f; f <= len && Alive(c.data); f += 1.3f)
                {
                    Vector3 at = MC_PFx.Ground(c.Feet + dir * f);
                    // A proper WALL - towers across the whole width, all
                    // leaning the way you aimed.
                    for (int r = -2; r <= 2; r++)
                    {
                        Vector3 p = MC_PFx.Ground(at + side * (r * half * 0.45f) +
                            dir * UnityEngine.Random.Range(-0.3f, 0.3f));
                        Vector3 lean = (Vector3.up + dir * 0.35f + side * (r * 0.08f)).normalized;
                        // The towers last half a second longer than the freeze, so the ice is
                        // still standing when foes thaw.
                        MC_Fx3.Spike(p, lean, UnityEngine.Random.Range(1.6f, CrossMax),
                            UnityEngine.Random.Range(0.6f, 0.9f), freeze + 0.5f);
                    }
                    MC_FxPlus.Shockwave(at, 0.2f, half, A(ice, 0.5f), 0.3f);
                    // Later rows overlap the same foes, so the hit set keeps each to a single hit
                    // and freeze.
                    foreach (DataHandler fValue in OnLine(c, at - side * half, at + side * half, 1.2f))
                    {
                        if (!hit.Add(fValue)) continue;
                        Hurt(c, fValue, c.amount, dir * 3f, 2f);
                        MC_AnimeKit.Freeze(fValue, freeze, c.Pos);
                        MC_Fx3.IceCluster(MC_PFx.Ground(fValue.mainRig.position), 1f, freeze, 0f);
                    }
                    // Rows appear 0.05 s apart, so the wall grows outward rather than all at once.
                    yield return Wait(0.05f);
                }
            }

            // GLACIER - a long ice storm sweeping down the map.
            internal static IEnumerator Glacier(MC_AbilityCtx c)
            {
                Color ice = MC_AnimeKit.Col(c, Ice);
                // The storm runs at least 6 units, with a freeze of at least 0.3 s.
                float len = Mathf.Max(6f, c.radius), freeze = Mathf.Max(0.3f, c.duration);
                DataHandler t = T(c, len + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                float wind = W(c, 0.3f);
                MC_FxRework.FrostWave(c.Feet, 3f);
                MC_FxRework.Smoke(c.Pos, new Color(0.9f, 0.95f, 1f, 0.5f), Mathf.Max(0.3f, wind), 0.8f, 20f);
                // The root and wait happen only when W gives a positive windup, and the root lasts
                // 0.2 s past the wait.
                if (wind > 0f) { MC_AnimeKit.Root(c, wind + 0.2f); yield return Wait(wind); }
                if (!Alive(c.data)) yield break;
                t = T(c, len + 5f);
                dir = MC_AnimeKit.AimDir(c, t);
                Vector3 side = Side(dir);
                var hit = new HashSet<DataHandler>();
                MC_CamShake.Shake(0.6f, 0.8f);
                // Rows step by 1.1 from 1.5; u is how far along the line a row sits, from about 0
                // to 1.
                for (float f = 1.5f; f <= len && Alive(c.data); f += 1.1f)
                {
                    float u = f / len;
                    Vector3 at = MC_PFx.Ground(c.Feet + dir * f);
                    // Towers grow from 3 to 9 along the line, plus or minus 15%; with len 6, the
                    // row at 3.7 has u of about 0.62 and a height near 6.7.
                    float tall = Mathf.Lerp(3f, 9f, u) * UnityEngine.Random.Range(0.85f, 1.15f);
                    MC_Fx3.Spike(at, (Vector3.up + dir * 0.25f).normalized, tall, Mathf.Lerp(1.4f, CrossMax, u), freeze + 1f);
                    // The two flanking spikes sit 1.1 to each side, lean outward, and stand at 60%
                    // of the centre height.
                    MC_Fx3.Spike(at + side * 1.1f, (Vector3.up + side * 0.5f).normalized, tall * 0.6f, 1f, freeze + 1f);
                    MC_Fx3.Spike(at - side * 1.1f, (Vector3.up - side * 0.5f).normalized, tall * 0.6f, 1f, freeze + 1f);
                    MC_FxPlus.Shockwave(at, 0.3f, 3f, A(ice, 0.6f), 0.4f);
                    // Only about 40% of rows get a puff of smoke.
                    if (UnityEngine.Random.value < 0.4f)
                        MC_FxRework.Smoke(at + Vector3.up, new Color(0.9f, 0.95f, 1f, 0.6f), 0.6f, 1.2f, 25f);
                    foreach (DataHandler fValue in OnLine(c, at - side * 2.2f, at + side * 2.2f, 1.2f))
                    {
                        if (!hit.Add(fValue)) continue;
                        // The knockback here is straight up, unlike the aimed push of the other
                        // ice abilities.
                        Hurt(c, fValue, c.amount, Vector3.up * 2f, 5f);
                        MC_AnimeKit.Freeze(fValue, freeze, c.Pos);
                        MC_Fx3.IceCluster(MC_PFx.Ground(fValue.mainRig.position), 1.4f, freeze, 0f);
                    }
                    yield return Wait(0.035f);
                }
                // The closing frost ring at the far end runs even if the loop stopped early
                // because the caster died.
                MC_FxRework.FrostWave(MC_PFx.Ground(c.Feet + dir * len), 5f);
            }

            // DECAY - a spreading rot: the ground under you dies, dark
            // streaks lay out in a star, and a rot sits there damaging,
            // slowing and marking foes until the spell has finished.
            internal static IEnumerator Decay(MC_AbilityCtx c)
            {
                Color rot = MC_AnimeKit.Col(c, new Color(0.45f, 0.38f, 0.35f));
                Color red = new Color(0.6f, 0.1f, 0.12f, 0.9f);
                // The radius is at least 2, and the rot lasts at least 0.5 s.
                float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(0.5f, c.duration), dps = c.amount;
                // The rot is centred where the caster stood when casting and stays there.
                Vector3 g = c.Feet;
                MC_AnimeKit.Root(c, 0.5f);
                MC_FxPlus.Glow(g + Vector3.up * 0.2f, red, 1.2f, 0.4f, true);
                MC_Feel.Scar(g, 1f, MC_Element.Necro);
                int rays = 12;
                var tip = new Vector3[rays]; var dirs = new Vector3[rays];
                // The twelve rays start 30 degrees apart, each jittered by up to 12 degrees, and
                // every tip begins at the centre.
                for (int i = 0; i < rays; i++) { tip[i] = g; dirs[i] = Quaternion.AngleAxis(i * 360f / rays + UnityEngine.Random.Range(-12f, 12f), Vector3.up) * Vector3.forward; }
                var touched = new HashSet<DataHandler>();
                float t0 = Time.time, nextStep = 0f, nextTick = 0f;
                while (Time.time < t0 + secs && Alive(c.data))
                {
                    float u = (Time.time - t0) / secs;
                    // The square root makes the rot spread fast and then slow down; with r = 4 it
                    // reaches 2 at a quarter of the duration.
                    float cur = r * Mathf.Sqrt(u);
                    if (Time.time >= nextStep)
                    {
                        nextStep = Time.time + 0.08f;
                        for (int i = 0; i < rays; i++)
                        {
                            Vector3 to = MC_PFx.Ground(g + dirs[i] * cur + Side(dirs[i]) * UnityEngine.Random.Range(-0.35f, 0.35f)) + Vector3.up * 0.04f;
                            // A ray whose new point is less than 0.2 units from its tip is
                            // skipped, so no tiny segments are drawn.
                            if ((to - tip[i]).sqrMagnitude < 0.04f) continue;
                            // The dark streak's lifetime is counted down from secs + 1.5, so every
                            // segment fades about 1.5 s after the spell ends, whenever it was
                            // drawn.
                            MC_FxPlus.Beam(new[] { tip[i], to }, new Color(0.08f, 0.06f, 0.06f, 0.95f), 0.22f, secs + 1.5f - (Time.time - t0), 0.4f);
                            MC_FxPlus.Beam(new[] { tip[i], to }, red, 0.07f, 0.6f, 0.7f);
                            // Each new segment starts from the last end point, building one jagged
                            // connected streak per ray.
                            tip[i] = to;
                            if (UnityEngine.Random.value < 0.3f) MC_Rocks.Burst(to, 2, 1.5f, 0.12f);
                        }
                        MC_FxPlus.Shockwave(g, Mathf.Max(0.2f, cur - 0.6f), cur, A(rot, 0.5f), 0.25f);
                        MC_FxRework.Smoke(MC_PFx.Ground(g + Fl(UnityEngine.Random.onUnitSphere) * cur) + Vector3.up * 0.3f, new Color(0.4f, 0.35f, 0.32f, 0.6f), 0.3f, 0.6f, 15f);
                    }
                    // Ticks come every 0.25 s at a quarter of dps, about dps per second; over 2 s
                    // that is eight ticks, or twice dps in total.
                    if (Time.time >= nextTick)
                    {
                        nextTick = Time.time + 0.25f;
                        // The damage radius is the current spread, not the full radius, so foes
                        // near the edge are reached only later.
                        foreach (DataHandler f in Foes(c, g, cur))
                        {
                            Hurt(c, f, dps * 0.25f, Vector3.zero, 0f);
                            MC_FxPlus.Streaks(f.mainRig.position, rot, 5, 1.5f, 0.6f, 0.08f, 1f);
                            // The tint and the timed buff are applied once per foe, while the
                            // damage repeats every tick.
                            if (touched.Add(f))
                            {
                                MC_FxRework.Go(MC_FxPlus.TintBody(f.unit, new Color(0.35f, 0.3f, 0.28f), secs, 0.6f, 0f, 0.4f));
                                // The buff is skipped when For returns null.
                                MC_TimedBuff.For(f)?.Set("mc_decay", 0.7f, -0.2f, 0f, secs);
                            }
                        }
                    }
                    yield return null;
                }
            }

            // OVERHAUL - a fan of rock spikes tears out along the ground.
            internal static IEnumerator Overhaul(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, new Color(0.9f, 0.15f, 0.2f));
                float len = Mathf.Max(4f, c.radius);
                // Clamping to at least 3 keeps n - 1 from being zero in the angle steps below.
                int n = Mathf.Clamp(c.count, 3, 15);
                DataHandler t = T(c, len + 4f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                MC_AnimeKit.Root(c, 0.4f);
                // All spikes grow from a point 0.8 ahead of the caster, fixed at this moment.
                Vector3 start = MC_PFx.Ground(c.Pos + dir * 0.8f);
                MC_FxPlus.Glow(start + Vector3.up * 0.1f, red, 1.4f, 0.3f, true);
                MC_FxRework.Ring(start + Vector3.up * 0.05f, Vector3.up, red, 0.2f, 2f, 0.3f);
                // No new aim follows this wait, so the fan keeps the direction chosen before the
                // windup.
                yield return Wait(W(c, 0.15f));
                if (!Alive(c.data)) yield break;
                var hit = new HashSet<DataHandler>();
                // The rays are spread evenly from -35 to +35 degrees; n = 3 gives -35, 0 and 35.
                float spread = 70f;
                for (int i = 0; i < n; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(Mathf.Lerp(-spread * 0.5f, spread * 0.5f,
                        (float)i / (n - 1)), Vector3.up) * dir;
                    // These thin beams mark every ray's full length before any spike rises.
                    MC_FxPlus.Beam(new[] { start + Vector3.up * 0.05f,
                        MC_PFx.Ground(start + d * len) + Vector3.up * 0.05f }, red, 0.1f, 0.6f, 0.7f);
                }
                MC_Feel.PlayBass(start);
                // Rows step by 1.4 from 1.2, so a length of 6 gives rows at 1.2, 2.6, 4.0 and 5.4.
                for (float f = 1.2f; f <= len && Alive(c.data); f += 1.4f)
                {
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 d = Quaternion.AngleAxis(Mathf.Lerp(-spread * 0.5f, spread * 0.5f,
                            (float)i / (n - 1)), Vector3.up) * dir;
                        Vector3 g = MC_PFx.Ground(start + d * f);
                        // Spikes get taller toward the far end, as f / len goes to 1.
                        MC_Fx3.RockSpike(g, Mathf.Lerp(1.5f, CleaveMax, f / len), 0.5f, 2f);
                        foreach (DataHandler fValue in Foes(c, g, 1.0f))
                        {
                            // One set covers every ray and row, so a foe in overlapping rays is
                            // struck only once.
                            if (!hit.Add(fValue)) continue;
                            Hurt(c, fValue, c.amount, d * 4f, 13f);
                            MC_Redo.Impact(fValue.mainRig.position, red, 0.8f, MC_Redo.ImpactStyle.Pierce);
                        }
                    }
                    // Debris falls only along the centre line, once per row rather than once per
                    // ray.
                    MC_Redo.Debris(MC_PFx.Ground(start + dir * f), red, 0.4f);
                    MC_CamShake.Shake(0.12f, 0.12f);
                    yield return Wait(0.06f);
                }
            }

            // STUN GRENADE - a flashbang. You throw a live grenade that
            // sails out and goes pop.
            internal static IEnumerator StunGrenade(MC_AbilityCtx c)
            {
                // The blast radius is at least 1.5, and the stun lasts at least 0.2 s.
                float r = Mathf.Max(1.5f, c.radius), stun = Mathf.Max(0.2f, c.duration);
                DataHandler t = T(c, 30f);
                float flight = 0.55f;
                Vector3 from = HandPos(c, true) + Vector3.up * 0.3f;
                // With a target, the landing point comes from Lead with 0.8 s, about the flight
                // plus the bounce; without one, it lands 10 units ahead.
                Vector3 land = MC_PFx.Ground((t != null) ? Lead(t, flight + 0.25f) :
                    c.Pos + c.Forward * 10f) + Vector3.up * 0.15f;
                GameObject can = Prim(PrimitiveType.Cylinder, new Color(0.25f, 0.28f, 0.3f),
                    from, new Vector3(0.18f, 0.22f, 0.18f), Quaternion.identity, 3f);
                MC_Vfx.Trail(can.transform, new Color(1f, 1f, 1f, 0.5f), 0.08f, 0.2f, 2f);
                float t0 = Time.time;
                // The straight lerp plus a sine hump gives an arc that peaks 3 units up at the
                // midpoint; the loop ends early if the can is gone.
                while (Time.time < t0 + flight && can != null)
                {
                    float p = (Time.time - t0) / flight;
                    can.transform.position = Vector3.Lerp(from, land, p) +
                        Vector3.up * Mathf.Sin(p * Mathf.PI) * 3f;
                    can.transform.Rotate(600f * Time.deltaTime, 0f, 300f * Time.deltaTime);
                    yield return null;
                }
                // A short bounce so it is still moving when it goes off.
                Vector3 bounce = land + Fl(land - from) * 0.6f;
                float tb = Time.time;
                while (Time.time < tb + 0.2f && can != null)
                {
                    float p = (Time.time - tb) / 0.2f;
                    can.transform.position = Vector3.Lerp(land, bounce, p) +
                        Vector3.up * Mathf.Sin(p * Mathf.PI) * 0.5f;
                    // The red blink is on for the first half of every 0.08 s period.
                    if (Mathf.Repeat(Time.time, 0.08f) < 0.04f)
                        MC_FxPlus.Glow(can.transform.position, new Color(1f, 0.2f, 0.2f), 0.3f, 0.05f);
                    yield return null;
                }
                // If the can was destroyed early, the blast goes off at the planned bounce point.
                Vector3 boom = (can != null) ? can.transform.position : bounce;
                if (can != null) UnityEngine.Object.Destroy(can);
                Vector3 h = MC_PFx.Ground(boom);
                MC_FxPlus.Glow(boom + Vector3.up * 0.5f, Color.white, r * 3f, 0.5f, true);
                MC_FxPlus.Glow(boom + Vector3.up * 0.5f, new Color(1f, 0.97f, 0.85f), r * 5f, 0.3f, false);
                MC_Vfx.Flash(boom, Color.white, r * 4f, 12f, 0.5f);
                // Three rings face the camera when there is one, otherwise straight up, with alpha
                // 0.8, 0.6 and 0.4 and radii r times 0.8, 1.3 and 1.8.
                for (int i = 0; i < 3; i++)
                    MC_FxRework.Ring(boom + Vector3.up * 0.5f,
                        (MC_CombatHud.Cam() != null) ? (MC_CombatHud.Cam().transform.position - boom) : Vector3.up,
                        A(Color.white, 0.8f - i * 0.2f), 0.3f, r * (0.8f + i * 0.5f), 0.35f + i * 0.15f);
                MC_Redo.Shockwave(h, Color.white, r * 1.3f, 0.45f);
                MC_Waves.Ring(boom, r * 1.5f, 0.4f, 0.1f);
                Camera cam = MC_CombatHud.Cam();
                // The screen only flashes when the camera is within 4 radii of the blast.
                if (cam != null && (cam.transform.position - boom).magnitude < r * 4f)
                    MC_CombatHud.Flash(Color.white, 0.6f, 0.4f);
                MC_CamShake.Shake(0.25f, 0.3f);
                foreach (DataHandler f in Foes(c, boom, r))
                {
                    Hurt(c, f, c.amount, Fl(f.mainRig.position - boom) * 4f, 1f);
                    // The stun is a timed buff plus a white mark, both lasting stun seconds; a
                    // null buff holder is skipped.
                    MC_TimedBuff.For(f)?.Set("mc_stun", 0.05f, -0.95f, 0f, stun);
                    MC_StatusRunner.Mark(f, stun, Color.white);
                    MC_FxPlus.GlowPiece(Head(f) + Vector3.up * 0.4f, Color.white,
                        0.6f, stun, true).spin = 200f;
                }
            }

            // BULLET TIME - while you have it the whole field around you
            // drops to a near crawl EXCEPT you, so foes and enemy shots
            // all hang there.
            internal static IEnumerator BulletTime(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.6f, 0.75f, 1f));
                // The amount is read as a percentage capped at 98, so 75 gives slow = 0.75 and
                // everything else runs at 0.25 speed.
                float slow = Mathf.Clamp(c.amount, 0f, 98f) / 100f;
                float r = Mathf.Max(3f, c.radius), secs = Mathf.Max(0.3f, c.duration);
                DataHandler me = c.data;
                // A fresh key for this cast tags every hold, so ReleaseAll(key) frees only what
                // this cast froze.
                object key = new object();
                // The screen effect exists only when the ScreenFx hook is on; otherwise fx is
                // null, which the ending checks for.
                MC_PostFx fx = MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true)
                    ? MC_PostFx.Make("MC_BulletTime", -55f, new Color(0.75f, 0.85f, 1f),
                        15f, 0.35f, new Color(0f, 0.05f, 0.15f), 0.4f, 0.15f) : null;
                MC_FxRework.Ring(c.Pos, Vector3.up, A(col, 0.8f), 0.3f, r, 0.5f);
                MC_Waves.Ring(c.Pos, r, 0.5f, 0.1f);
                // The field edge runs as its own coroutine on MC_Redo.R and is told to stop once
                // the caster dies.
                MC_Redo.R.StartCoroutine(MC_FxRework.FieldEdge(c.Feet, r, secs, A(col, 0.5f), () => !Alive(me)));
                MC_StayUpright.For(me, secs);
                float end = Time.time + secs, nextHold = 0f, nextGhost = 0f;
                // Starting 99 units away guarantees the first frame is far enough to draw a ghost
                // straight away.
                Vector3 lastGhost = me.mainRig.position + Vector3.up * 99f;
                while (Time.time < end && Alive(me))
                {
                    // Renewed every frame with 0.3 s left, so the self buff lapses shortly after
                    // the loop ends; slow 0.75 gives 1.975 and 0.85.
                    MC_TimedBuff.For(me)?.Set("mc_bullettime_self", 1.6f + slow * 0.5f, 0.4f + slow * 0.6f, 0f, 0.3f);
                    if (Time.time >= nextHold)
                    {
                        // Holds are refreshed every 0.1 s, each running 0.4 s ahead, so foes
                        // inside the field stay held without gaps.
                        nextHold = Time.time + 0.1f;
                        Vector3 at = me.mainRig.position;
                        foreach (DataHandler f in Foes(c, at, r))
                            MC_Freeze.HoldUnit(f, key, Time.time + 0.4f, true);
                        foreach (MoveTransform s in MC_SceneCache.Shots())
                        {
                            // Comparing squared distances avoids a square root for every shot in
                            // the scene.
                            if (s == null || (s.transform.position - at).sqrMagnitude > r * r) continue;
                            TeamHolder th = s.GetComponent<TeamHolder>();
                            // Shots with no TeamHolder, or from another team, are held; the
                            // caster's own team's shots fly on.
                            if (th == null || th.team != me.team) MC_Freeze.HoldShot(s.gameObject, key);
                        }
                    }
                    // Crawl gets 1 - slow each frame, so slow = 0.98 leaves held things at 2%
                    // speed.
                    MC_Freeze.Crawl(key, 1f - slow, Time.deltaTime);
                    // A ghost is drawn at most every 0.06 s, and only after the caster has moved
                    // more than 0.5 units.
                    if (Time.time >= nextGhost && (me.mainRig.position - lastGhost).magnitude > 0.5f)
                    {
                        nextGhost = Time.time + 0.06f;
                        lastGhost = me.mainRig.position;
                        MC_FxPlus.GhostUnit(me.unit, Vector3.zero, A(col, 0.45f), 0.5f);
                    }
                    yield return null;
                }
                // The holds are released before the death check, so they are freed whether the
                // time ran out or the caster died.
                MC_Freeze.ReleaseAll(key);
                if (fx != null) fx.End(0.3f);
                if (!Alive(me)) yield break;
                MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position), r, 0.3f, A(col, 0.7f), 0.35f);
                MC_Vfx.Flash(me.mainRig.position, Color.white, 8f, 4f, 0.2f);
            }
        }
    }
}
