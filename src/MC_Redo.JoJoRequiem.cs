/*
 * Stand-style ability coroutines run an effect over time, each driven by an MC_AbilityCtx that
 * supplies the caster, team, position, radius, duration and amount. Each one uses the shared
 * helpers of the enclosing classes to summon an MC_Stand, spawns visual effects, then loops with
 * yield until its duration ends, the caster dies or the target dies. At the end it dismisses the
 * stand or destroys what it created. Per-ability options are read through F and B using short keys
 * such as "o1" and "t1" together with the ability id a. Damage goes through MC_AnimeKit.Hurt, and
 * crowd control goes through MC_Freeze, MC_TimedBuff, MC_TimeStop and Pin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using GarneNo;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JoJo
        {
            /// <summary>
            /// Gives the caster, and optionally nearby allies, MC_TimeStop protection for at least
            /// one second. While that lasts, a halo spins over the caster and every 0.6 s the
            /// nearest enemy within 2.5 units is pushed away and pinned. The 0.35 s wind-up comes
            /// after the pillar effect, and the caster is checked again before the stand is
            /// summoned.
            /// </summary>
            internal static IEnumerator Requiem(MC_AbilityCtx c, string a)
            {
                // A duration of zero or less still gives a 1 s effect, because of the floor.
                float seconds = Mathf.Max(1f, c.duration);
                MC_StandPreset preset = Pre(c, a, 11);
                Color Gold = preset.Colour;
                MC_FxPlus.Pillar(c.Feet, Gold, 1f, 7f, 0.6f);
                yield return Wait(c, 0.35f);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_Banner.Show("GOLD EXPERIENCE REQUIEM", Gold);
                MC_Stand stand = Call(c, preset, 1.2f, seconds);
                MC_FxPlus.Eruption(c.Feet, Gold, 0.9f, false);
                MC_FxPlus.Shockwave(c.Feet, 8f, 0.3f, Gold, 0.6f);
                MC_FxPlus.Orbit(c.data.mainRig.transform, preset.Accent, seconds, 7, 1.3f, 1.4f);
                MC_FxPlus.Flames(c.data.mainRig.transform, Gold, seconds, 45f, 2.4f);
                // The "o1" value is rounded to a whole number, so 2.6 becomes 3. It is passed to
                // every Protect call unchanged, as is the "t1" flag.
                int overdrive = Mathf.RoundToInt(F(c, a, "o1"));
                bool time = B(c, a, "t1");
                // The caster is protected first, with itself as the source. The ally loop below
                // skips the caster so it is not protected twice.
                MC_TimeStop.Protect(c.data, c.data, seconds, overdrive, time);
                if (B(c, a, "t2"))
                {
                    // Only live teammates within max(2, radius) of the caster count. A radius of 0
                    // still reaches allies up to 2 units away.
                    foreach (var ally in MC_PFx.Units()) if (MC_PFx.Alive(ally) && ally != c.data && ally.team == c.Team && (ally.mainRig.position - c.Pos).magnitude <= Mathf.Max(2f, c.radius))
                    {
                        MC_TimeStop.Protect(ally, c.data, seconds, overdrive, time);
                        MC_FxPlus.Glow(ally.mainRig.position, Gold, 2f, 0.4f);
                        MC_FxPlus.Beam(new[] { c.Pos, ally.mainRig.position }, new Color(Gold.r, Gold.g, Gold.b, 0.5f), 0.1f, 0.5f, 0.7f);
                    }
                }
                LineRenderer halo = MC_FxPlus.MakeLoop("MC_RequiemHalo", Gold, 0.08f);
                // nextPush starts at 0, so the first push check passes on the first frame of the
                // loop.
                float end = Time.time + seconds, nextPush = 0f, spin = 0f;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    spin += 90f * Time.deltaTime;
                    // spin grows by 90 degrees per second. The halo is placed 1.4 units above the
                    // caster each frame and follows it as it moves.
                    if (halo != null) MC_FxPlus.SetLoop(halo, c.Pos + Vector3.up * 1.4f, 0.45f, 0f, spin);
                    if (Time.time >= nextPush)
                    {
                        nextPush = Time.time + 0.6f;
                        // The nearest unit within 2.5 units of the caster is fetched with the
                        // caster's team. The shown code does not reveal how the other flags filter
                        // the result.
                        DataHandler near = MC_PQ.Nearest(c.Pos, 2.5f, true, c.Team, false, null);
                        if (near != null)
                        {
                            Vector3 away = Flat(near.mainRig.position - c.Pos);
                            if (stand != null)
                            {
                                stand.Anchor(c.Pos + away * 0.8f, near.mainRig.position);
                                // Zero Perspective: each strike is a fingertip push.
                                stand.Punch(near.mainRig.position, 1, 0.15f);
                            }
                            MC_FxRework.Ring(near.mainRig.position, away, Gold, 0.3f, 1.8f, 0.35f);
                            MC_FxPlus.Glow(near.mainRig.position, Gold, 1.8f, 0.25f, strong: true);
                            // The push is the Flat offset scaled by 12, plus an upward 3, so the
                            // target is also lifted a little. The same pin id "mc_ger_zero" is
                            // reused on each hit.
                            MC_UnitOps.Impulse(near, away * 12f + Vector3.up * 3f);
                            Pin(near, "mc_ger_zero", 0.6f);
                        }
                        else if (stand != null) stand.Anchor(null, null);
                    }
                    yield return null;
                }
                // Runs when the duration ends or the caster dies. The halo and the stand are the
                // only objects this coroutine removes itself.
                if (halo != null) Object.Destroy(halo.gameObject);
                if (stand != null) stand.Dismiss();
            }
            private static Vector3 HandPos(MC_AbilityCtx c)
            {
                // Falls back to the main rig when the unit has no right hand, so callers always
                // get a position.
                return (c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform).position;
            }
            // A helical beam that basically whips between the two points.
            private static Vector3[] Wavy(Vector3 from, Vector3 to, float amp, float waves, int n, float phase, float twist = 0f)
            {
                // The points run from "from" to "to". They are offset along two axes at right
                // angles to the line, and the offset is scaled by a sine hump that is zero at both
                // ends, so the beam always starts and finishes exactly on the endpoints.
                var pts = new Vector3[n];
                Vector3 v = to - from;
                // The side axis is up crossed with the line. If the line is nearly vertical this
                // cross product is near zero, so the axis falls back to world right.
                Vector3 side = Vector3.Cross(Vector3.up, v).normalized;
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                // The second axis is at right angles to both the line and side. Giving it a 0.6
                // weight below makes the helix elliptical rather than circular.
                Vector3 side2 = Vector3.Cross(v, side).normalized;
                for (int i = 0; i < n; i++)
                {
                    // t goes from 0 to 1 over the n points. With n = 12 the points step by 1/11,
                    // and hump peaks at t = 0.5.
                    float t = i / (float)(n - 1), hump = Mathf.Sin(t * Mathf.PI);
                    // With waves = 3 the offset completes three full turns along the length. Phase
                    // shifts the turns over time, and twist sets strands apart, for example 2.1
                    // rad apart for three strands.
                    float wave = t * waves * Mathf.PI * 2f + phase;
                    pts[i] = from + v * t + (side * Mathf.Sin(wave + twist) + side2 * Mathf.Cos(wave + twist) * 0.6f) * amp * hump;
                }
                return pts;
            }
            /// <summary>
            /// Heals every live ally within max(2, radius), the caster included, after a ground
            /// punch and a shockwave. It can also end status effects on them. The stand is held for
            /// 2 s and dismissed 0.65 s after the heal.
            /// </summary>
            internal static IEnumerator CrazyDiamond(MC_AbilityCtx c, string a)
            {
                MC_StandPreset preset = Own(c, a, "Crazy Diamond", new Color(1f, 0.55f, 0.85f), "DORA", "DORARARA!");
                Color Pink = preset.Colour;
                float reach = Mathf.Max(2f, c.radius);
                MC_Stand stand = Call(c, preset, 1.1f, 2f);
                yield return Ready(c, stand, Pink, 0.3f);
                if (!MC_PFx.Alive(c.data)) yield break;
                if (stand != null) stand.Punch(c.Feet + c.Forward * 1.2f, 1, 0.15f);
                MC_Stands.Cry(c.Pos + Vector3.up * 2f, preset.Finisher, Pink, 1.3f);
                MC_Redo.Impact(c.Feet + c.Forward * 1.2f, Pink, 1.2f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Shockwave(c.Feet, Pink, reach, 0.6f);
                MC_FxPlus.Shockwave(c.Feet, reach * 0.3f, reach * 0.8f, Color.white, 0.4f);
                bool cleanse = B(c, a, "t1");
                var allies = new List<DataHandler>();
                // The allies are chosen before the 0.15 s wait. Anyone who dies during the wait is
                // skipped by the liveness check below, and anyone who walks in is not added.
                foreach (DataHandler ally in MC_PFx.Units()) if (MC_PFx.Alive(ally) && ally.team == c.Team && (ally.mainRig.position - c.Pos).magnitude <= reach) allies.Add(ally);
                // Works on allies at a distance: a beam, then the heal.
                yield return new WaitForSeconds(0.15f);
                foreach (DataHandler ally in allies) if (MC_PFx.Alive(ally))
                {
                    Vector3 spot = ally.mainRig.position;
                    MC_FxPlus.Streaks(spot, Pink, 16, -5f, 0.35f, 0.08f, 0f);
                    MC_FxRework.Cube(spot, 1.1f, Pink, 0.5f);
                    MC_FxPlus.Glow(spot, Pink, 2f, 0.4f, strong: true);
                    // The caster is in the list, because the team filter has no self-exclusion,
                    // but gets no beam since it would run from the caster to itself.
                    if (ally != c.data) MC_FxPlus.Beam(new[] { c.Pos + Vector3.up * 0.5f, spot }, new Color(Pink.r, Pink.g, Pink.b, 0.5f), 0.08f, 0.4f, 0.7f);
                    // Heal where they stand, the way the cure spell does.
                    MC_PFx.Heal(ally, c.amount);
                    // With "t1" set, every MC_StatusRunner on the ally is ended except those of
                    // kind Purify or Cure.
                    if (cleanse && ally.unit != null) foreach (var sr in ally.unit.GetComponents<MC_StatusRunner>())
                        if (sr.kind != MC_StatusRunner.Kind.Purify && sr.kind != MC_StatusRunner.Kind.Cure) sr.End();
                }
                yield return new WaitForSeconds(0.5f);
                if (stand != null) stand.Dismiss();
            }
            internal static IEnumerator Echoes(MC_AbilityCtx c, string a)
            {
                // Ends at once, summoning nothing, when no target is found within max(3, radius).
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (target == null) yield break;
                MC_StandPreset preset = Own(c, a, "Echoes Act 3", new Color(0.3f, 1f, 0.5f), "S-H-I-T", "3 FREEZE!");
                Color Green = preset.Colour;
                MC_Stand stand = Call(c, preset, 0.9f, 1.6f);
                // The stand is placed one Flat step back from the target toward the caster's side
                // and raised 0.6, facing the target.
                if (stand != null) stand.Anchor(target.mainRig.position - Flat(target.mainRig.position - c.Pos) * 1f + Vector3.up * 0.6f, target.mainRig.position);
                MC_Redo.Streak(c.Pos + Vector3.up * 0.5f, target.mainRig.position, Green, 0.4f);
                yield return Wait(c, 0.2f);
                // Either unit dying during the 0.2 s wait cancels the ability before any damage or
                // hold.
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data)) yield break;
                // 3 FREEZE! - gravity hauls the target down and it may not leave.
                float secs = Mathf.Max(0.3f, c.duration);
                if (stand != null) stand.Punch(target.mainRig.position, 0, 0.2f);
                MC_Stands.Cry(target.mainRig.position + Vector3.up * 1.8f, "3 FREEZE!", Green, 1.6f);
                MC_SeriesLook.PressureSlab(MC_PFx.Ground(target.mainRig.position), 1.6f);
                // A downward impulse of 25 pulls the target to the ground. After 0.12 s the target
                // is checked again, so a unit that dies from the slam gets no hold.
                MC_UnitOps.Impulse(target, Vector3.down * 25f);
                yield return new WaitForSeconds(0.12f);
                if (!MC_PFx.Alive(target)) yield break;
                // The weight lands.
                Vector3 spotB = MC_PFx.Ground(target.mainRig.position);
                MC_HeroFx.ImpactFrame(spotB + Vector3.up, Green, 0.8f);
                MC_Redo.Impact(spotB + Vector3.up * 0.3f, Green, 1.5f, MC_Redo.ImpactStyle.Ground);
                MC_Feel.Scar(spotB, 1.6f, MC_Element.Stand);
                MC_Redo.Debris(spotB, Green, 1f);
                MC_CamShake.Shake(0.2f, 0.25f);
                // No movement period - STOP! in effect - which is the whole point.
                MC_Freeze.HoldUnit(target, "echoes", Time.time + secs);
                // Damage is amount times "o1", clamped so a negative option gives zero damage
                // rather than healing. For example, amount 40 with o1 = 1.5 deals 60.
                MC_AnimeKit.Hurt(c, target, c.amount * Mathf.Max(0f, F(c, a, "o1")), Vector3.zero, 0f);
                // Visible slam ring, refreshed while held.
                float end = Time.time + secs;
                // A new ring piece is spawned every 0.35 s at the target's ground point, shrinking
                // from CleaveMax to 1.4 in scale. With secs = 1 this makes about three rings.
                while (Time.time < end && MC_PFx.Alive(target))
                {
                    Vector3 spot = MC_PFx.Ground(target.mainRig.position);
                    MC_FxAnim w = MC_FxPlus.Piece("MC_EchoesWeight", MC_FxPlus.Quad, MC_FxPlus.RingTex, Green, spot + Vector3.up * 0.1f, Quaternion.Euler(90f, 0f, 0f), 0.35f);
                    w.from = Vector3.one * CleaveMax; w.to = Vector3.one * 1.4f;
                    MC_FxPlus.Glow(spot + Vector3.up * 2f, Green, 0.6f, 0.2f);
                    yield return new WaitForSeconds(0.35f);
                }
                if (stand != null) stand.Dismiss();
            }
            /// <summary>
            /// Throws an orb that travels out to a point at most range away and hits each foe on
            /// its path once at full damage. It then flies back toward the caster's hand, hitting
            /// foes again at half damage, and is destroyed at the end.
            /// </summary>
            internal static IEnumerator GoldenSpin(MC_AbilityCtx c, string a)
            {
                Color Gold = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.35f));
                float range = Mathf.Max(3f, c.radius);
                GameObject ball = MC_Vfx.Orb(new Color(0.85f, 0.85f, 0.9f), 0.45f, true);
                MC_FxSwirl.Make(ball.transform, Gold, 0.5f, 0.4f, 6f, 4, 1500f, default(Vector3));
                // It forms in the hand.
                float charge = MC_AnimeKit.Charge(c, 0.3f);
                float t0 = Time.time;
                // While charging, the orb is moved to the hand every 0.05 s. The loop ends early
                // if the orb is destroyed elsewhere or the caster dies.
                while (Time.time < t0 + charge && ball != null && MC_PFx.Alive(c.data))
                {
                    ball.transform.position = HandPos(c) + c.Forward * 0.3f;
                    MC_FxRework.Ring(ball.transform.position, c.Forward, Gold, 0.3f, 0.9f, 0.15f);
                    yield return new WaitForSeconds(0.05f);
                }
                // A destroyed orb needs no cleanup. A dead caster leaves a live orb, so it is
                // destroyed before quitting.
                if (ball == null) yield break;
                if (!MC_PFx.Alive(c.data))
                {
                    Object.Destroy(ball);
                    yield break;
                }
                // Targets are searched up to 3 units past range, but the throw itself never goes
                // further than range along dir.
                DataHandler target = MC_AnimeKit.Target(c, range + 3f);
                Vector3 from = HandPos(c) + c.Forward * 0.3f;
                // The aim leads a moving target by 0.15 s of its velocity. With no target the
                // throw goes straight along the caster's forward direction.
                Vector3 aim = target != null ? target.mainRig.position + target.mainRig.velocity * 0.15f : from + c.Forward * range;
                Vector3 dir = (aim - from).normalized;
                Vector3 far = from + dir * range;
                var hit = new HashSet<DataHandler>();
                // OUT: it climbs out along the throw and runs the line.
                float speed = 28f;
                Vector3 at = from;
                int frame = 0;
                // The out pass stops once within 0.5 units of the end point (0.25 squared). At 28
                // units/s a range of 7 takes about a quarter of a second.
                while ((at - far).sqrMagnitude > 0.25f && ball != null)
                {
                    at = Vector3.MoveTowards(at, far, speed * Time.deltaTime);
                    ball.transform.position = at;
                    if (frame++ % 3 == 0) MC_FxRework.Ring(at, dir, Gold, 0.4f, 0.9f, 0.3f);
                    // hit.Add returns false for a unit already struck, so each foe takes the
                    // outbound damage at most once.
                    foreach (DataHandler unit in MC_AnimeKit.Foes(c, at, 1f))
                        if (hit.Add(unit))
                        {
                            MC_AnimeKit.Hurt(c, unit, c.amount, dir * 6f, 1.5f);
                            MC_Redo.Impact(unit.mainRig.position, Gold, 1f, MC_Redo.ImpactStyle.Pierce);
                            MC_FxPlus.Streaks(unit.mainRig.position, Gold, 14, 8f, 0.3f, 0.08f, 0.2f);
                        }
                    yield return null;
                }
                // Clearing the set lets the same foes be hit once more on the return pass.
                hit.Clear();
                // IN: and it comes back to hand for the second pass.
                float back = 0f;
                // The return is capped at 3 s. Because home is read from the hand every frame, the
                // orb chases a moving caster, and the cap stops it chasing forever.
                while (ball != null && MC_PFx.Alive(c.data) && back < 3f)
                {
                    back += Time.deltaTime;
                    Vector3 home = HandPos(c);
                    at = Vector3.MoveTowards(at, home, speed * Time.deltaTime);
                    ball.transform.position = at;
                    if (frame++ % 3 == 0) MC_FxRework.Ring(at, (home - at).normalized, Gold, 0.4f, 0.9f, 0.3f);
                    foreach (DataHandler unit in MC_AnimeKit.Foes(c, at, 1f)) if (hit.Add(unit))
                        {
                            MC_AnimeKit.Hurt(c, unit, c.amount * 0.5f, (home - at).normalized * 4f, 1f);
                            MC_Redo.Impact(unit.mainRig.position, Gold, 0.8f, MC_Redo.ImpactStyle.Pierce);
                        }
                    // The orb counts as back when within about 0.63 units of the hand (0.4
                    // squared). The break comes after the hit check, so that last frame can still
                    // damage.
                    if ((at - home).sqrMagnitude < 0.4f) break;
                    yield return null;
                }
                if (ball != null)
                {
                    MC_FxPlus.Glow(ball.transform.position, Gold, 1.5f, 0.3f, strong: true);
                    Object.Destroy(ball);
                }
            }
            /// <summary>
            /// A storm lasting at least 0.5 s follows the caster. It slows every foe in range
            /// through a timed buff refreshed every 0.3 s, and strikes one random foe with
            /// lightning every "o1" seconds, floored at 0.15 s. Seven stacked arcs are drawn first,
            /// and the caster is checked after the 0.35 s wind-up.
            /// </summary>
            internal static IEnumerator HeavyWeather(MC_AbilityCtx c, string a)
            {
                MC_StandPreset preset = Own(c, a, "Weather Report", new Color(0.85f, 0.9f, 1f), "...", "HEAVY WEATHER!");
                Color Sky = MC_AnimeKit.Col(c, new Color(0.6f, 0.75f, 1f));
                float secs = Mathf.Max(0.5f, c.duration), range = Mathf.Max(3f, c.radius);
                float every = Mathf.Max(0.15f, F(c, a, "o1"));
                // The "o2" value is a percentage reduction. For example, 30 gives a factor of 0.7,
                // and values above 100 clamp to 0.
                float slow = Mathf.Clamp01(1f - F(c, a, "o2") / 100f);
                MC_Stand stand = Call(c, preset, 1.1f, secs + 0.5f);
                // Seven coloured arcs, stacked over the storm.
                Color[] gates = { new Color(1f, 0.2f, 0.2f, 0.5f), new Color(1f, 0.55f, 0.15f, 0.5f), new Color(1f, 0.95f, 0.2f, 0.5f),
                    new Color(0.3f, 1f, 0.35f, 0.5f), new Color(0.25f, 0.6f, 1f, 0.5f), new Color(0.35f, 0.3f, 1f, 0.5f), new Color(0.75f, 0.35f, 1f, 0.5f) };
                Vector3 side = Vector3.Cross(Vector3.up, c.Forward);
                for (int g = 0; g < gates.Length; g++)
                {
                    // Each arc is 0.35 narrower than the one before. With range 3 the widths run
                    // from 2.7 down to 0.6, and the range floor of 3 keeps the innermost one
                    // positive.
                    float w = range * 0.9f - g * 0.35f;
                    var arc = new Vector3[17];
                    for (int i = 0; i < arc.Length; i++)
                    {
                        float ang = Mathf.PI * i / (arc.Length - 1);
                        // The 17 points trace a half ellipse in the caster's side and up plane,
                        // with an angle from 0 to pi, a width of w and a height of 0.8 w.
                        arc[i] = c.Feet + side * Mathf.Cos(ang) * w + Vector3.up * Mathf.Sin(ang) * w * 0.8f;
                    }
                    // The arcs last as long as the storm but never more than 3 s.
                    MC_FxPlus.Beam(arc, gates[g], 0.35f, Mathf.Min(secs, 3f), 0.4f);
                }
                yield return Wait(c, 0.35f);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_Banner.Show("HEAVY WEATHER", Sky);
                Vector3 cloudSpot = c.Pos + Vector3.up * 14f;
                MC_FxRework.Smoke(cloudSpot, new Color(0.18f, 0.19f, 0.24f, 0.9f), secs, range * 0.7f, 60f);
                GameObject rainGo = new GameObject("MC_Rain");
                rainGo.transform.position = cloudSpot;
                MC_Vfx.Stream(rainGo.transform, new Color(0.7f, 0.8f, 1f, 0.7f), 300f, secs, 0.05f, 0f, 4f, range);
                // The rain object is destroyed 3 s after the storm would end. The null check below
                // covers the case where it is gone first.
                Object.Destroy(rainGo, secs + 3f);
                float end = Time.time + secs, next = 0f, nextSoak = 0f;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    // The rain emitter is moved to 14 units above the caster each frame so it
                    // follows them.
                    if (rainGo != null) rainGo.transform.position = c.Pos + Vector3.up * 14f;
                    // Wet: heavier going.
                    if (Time.time >= nextSoak)
                    {
                        nextSoak = Time.time + 0.3f;
                        // Every foe in range gets the "mc_soaked" buff again each time. Foes for
                        // which MC_TimedBuff.For returns null are skipped.
                        foreach (DataHandler foe in MC_AnimeKit.Foes(c, c.Pos, range))
                            MC_TimedBuff.For(foe)?.Set("mc_soaked", slow, -0.1f, 0f, 0.6f);
                    }
                    if (Time.time >= next)
                    {
                        next = Time.time + every;
                        List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, range);
                        if (foes.Count > 0)
                        {
                            // A new random foe is picked for each strike, so the same foe can be
                            // struck twice in a row.
                            DataHandler bolt = foes[Random.Range(0, foes.Count)];
                            Vector3 spot = MC_PFx.Ground(bolt.mainRig.position);
                            // The bolt starts 14 units above the target's ground point with a
                            // random offset. Two bolts, a wide coloured one and a thin white one,
                            // share that same start.
                            Vector3 sky = spot + Vector3.up * 14f + Rnd(2f);
                            MC_Redo.Bolt(sky, spot, Sky, 0.35f);
                            MC_Redo.Bolt(sky, spot, Color.white, 0.12f);
                            MC_Vfx.Flash(spot + Vector3.up, Sky, 12f, 6f, 0.15f);
                            MC_Redo.Impact(spot + Vector3.up * 0.5f, Sky, 1.2f, MC_Redo.ImpactStyle.Energy);
                            MC_Feel.Thunder(spot);
                            MC_AnimeKit.Hurt(c, bolt, c.amount, Vector3.zero, 1f);
                            Pin(bolt, "mc_weather_stun", 0.3f);
                        }
                    }
                    yield return null;
                }
                if (stand != null) stand.Dismiss();
            }
            // HP: wrap them in purple strands - they are held still and crushed.
            internal static IEnumerator HermitPurple(MC_AbilityCtx c, string a)
            {
                // Ends at once when no target is within max(3, radius).
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (target == null) yield break;
                Color Purple = new Color(0.65f, 0.3f, 0.85f);
                Color Hamon = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.3f));
                // Reaches out from the hand like rope. Arrival point is the target's last position so it never flies past a dead target.
                float reach = 0f;
                // reach rises from 0 to 1 over about 0.18 s. Each frame three wavy strands are
                // drawn from the hand to a tip moving toward the target.
                while (reach < 1f && MC_PFx.Alive(target) && MC_PFx.Alive(c.data))
                {
                    reach += Time.deltaTime / 0.18f;
                    Vector3 tip = Vector3.Lerp(HandPos(c), target.mainRig.position, Mathf.Clamp01(reach));
                    for (int strand = 0; strand < 3; strand++)
                        MC_FxPlus.Beam(Wavy(HandPos(c), tip, 0.30f, 3.0f, 12, Time.time * 8f, strand * 2.1f), Purple, 0.1f, 0.05f, 0.7f);
                    yield return null;
                }
                // Either unit dying while the strands reach out cancels the ability before the
                // hold.
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data)) yield break;
                float secs = Mathf.Max(0.3f, c.duration);
                float end = Time.time + secs;
                // Bound: held in place.
                MC_Freeze.HoldUnit(target, "hermit", end);
                MC_FxPlus.Glow(target.mainRig.position, Purple, 2f, 0.25f, strong: true);
                // The tick damage is split so the ticks add up to about 0.4 of amount. For
                // example, secs 1 gives 5 ticks of 0.08 amount each, and the final squeeze adds
                // the other 0.6.
                int ticks = Mathf.Max(1, Mathf.RoundToInt(secs / 0.2f));
                float tick = 0f;
                while (Time.time < end && MC_PFx.Alive(target) && MC_PFx.Alive(c.data))
                {
                    Vector3 tip = HandPos(c);
                    // Purple strands from the hand to the body, and the hamon through them.
                    Vector3 mid = target.mainRig.position;
                    for (int strand = 0; strand < 3; strand++)
                    {
                        Vector3[] pts = Wavy(tip, mid, 0.30f, 3.0f, 14, Time.time * 6f, strand * 2.1f);
                        MC_FxPlus.Beam(pts, Purple, 0.1f, 0.06f, 0.7f);
                        // Some strands fray into tendrils.
                        if (strand == 0) for (int k = 2; k < pts.Length - 1; k += 3)
                                MC_FxPlus.Beam(new[] { pts[k], pts[k] + Rnd(0.15f) + Vector3.up * 0.1f }, Purple, 0.05f, 0.06f, 0.7f);
                    }
                    MC_FxRework.Ring(mid + Vector3.up * Random.Range(-0.5f, 0.5f), Vector3.up, Purple, 0.6f, 0.5f, 0.1f);
                    // tick starts at 0, so the first hamon hit lands on the first pass. After that
                    // it fires every 0.2 s while the loop waits 0.05 s per pass.
                    if (Time.time >= tick)
                    {
                        tick = Time.time + 0.2f;
                        // Hamon going in along all of it - a visible hit each tick, not a hidden one.
                        MC_Vfx.Lightning(tip, mid, Hamon, 0.07f, 0.15f, 12, 0.4f);
                        MC_AnimeKit.Hurt(c, target, c.amount * 0.4f / ticks, Vector3.zero, 0f);
                        MC_FxPlus.Glow(mid, Hamon, 1.2f, 0.15f, strong: true);
                    }
                    yield return new WaitForSeconds(0.05f);
                }
                // It is pulled tight: the last of the hamon.
                if (MC_PFx.Alive(target))
                {
                    Vector3 squeezeAt = target.mainRig.position;
                    MC_Redo.Impact(squeezeAt, Hamon, 1.4f, MC_Redo.ImpactStyle.Energy);
                    MC_AnimeKit.Hurt(c, target, c.amount * 0.6f, Vector3.zero, 1f);
                    // With "t1" set and the caster alive, the target is yanked toward the caster.
                    // The pull speed is three times the distance but at most 20, plus a small
                    // lift, so a target 4 units away gets 12.
                    if (B(c, a, "t1") && MC_PFx.Alive(c.data))
                    {
                        Vector3 back = c.Pos - squeezeAt;
                        MC_UnitOps.Impulse(target, back.normalized * Mathf.Min(20f, back.magnitude * 3f) + Vector3.up * 2f);
                        MC_FxPlus.Beam(Wavy(HandPos(c), squeezeAt, 0.1f, 2f, 10, 0f), Purple, 0.12f, 0.25f, 0.7f);
                    }
                }
            }
            internal static IEnumerator LifeShot(MC_AbilityCtx c, string a)
            {
                // Ends at once when no target is within max(2, radius).
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
                if (target == null) yield break;
                MC_StandPreset preset = Own(c, a, "Gold Experience", new Color(1f, 0.85f, 0.25f), "MUDA", "MUDA!");
                Color Gold = preset.Colour;
                Color Leaf = new Color(0.45f, 1f, 0.4f);
                // Close in.
                MC_Stand stand = Call(c, preset, 1.1f, 1.4f);
                Vector3 face = Flat(target.mainRig.position - c.Pos);
                if (stand != null) stand.Anchor(target.mainRig.position - face * 1.1f, target.mainRig.position);
                yield return Ready(c, stand, Gold, 0.25f);
                // The target's unit is also required, because the buff, the MC_Vulnerable
                // component and the ghost effect below all use it.
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data) || target.unit == null) yield break;
                Vector3 hitAt = target.mainRig.position;
                if (stand != null) stand.Punch(hitAt, 0, 0.15f);
                // The touch: flash, burst, and one big frame where it lands.
                MC_Vfx.HitStop(0.08f);
                MC_HeroFx.ImpactFrame(hitAt, Gold, 0.8f);
                MC_Redo.Impact(hitAt, Gold, 1.4f, MC_Redo.ImpactStyle.Energy);
                MC_FxPlus.Streaks(hitAt, Leaf, 20, 6f, 0.5f, 0.1f, 0.4f);
                MC_Stands.Cry(hitAt + Vector3.up * 1.7f, preset.Finisher, Gold, 1.2f);
                float secs = Mathf.Max(0.5f, c.duration);
                MC_AnimeKit.Hurt(c, target, c.amount, Vector3.zero, 0.5f);
                // They lose much of their agility for the duration.
                MC_TimedBuff.For(target)?.Set("mc_lifeshot", 0.2f, -0.6f, 0f, secs);
                // An existing MC_Vulnerable is reused, and its values are overwritten rather than
                // added to. A second cast therefore resets the timer and the bonus.
                MC_Vulnerable v = target.unit.GetComponent<MC_Vulnerable>() ?? target.unit.gameObject.AddComponent<MC_Vulnerable>();
                // The "o1" value is a percentage. For example, 25 gives extra = 0.25, and negative
                // values clamp to 0.
                v.extra = Mathf.Max(0f, F(c, a, "o1")) / 100f;
                v.until = Time.time + secs; v.by = c.unit;
                MC_FloatText.Show(target.mainRig.transform, "TOO SLOW...", Gold);
                yield return new WaitForSeconds(0.3f);
                if (stand != null) stand.Dismiss();
                // Leave a coloured trace on their body so everyone watching can see why they suddenly do not keep up.
                float end = Time.time + secs;
                // The trail effect runs for the same secs after the stand is dismissed, spawning a
                // ghost and a glow every 0.3 s until the target dies or time runs out.
                while (Time.time < end && MC_PFx.Alive(target))
                {
                    MC_FxPlus.GhostUnit(target.unit, Flat(target.mainRig.transform.forward) * 1.4f, new Color(1f, 0.9f, 0.4f, 0.35f), 0.4f);
                    MC_FxPlus.Glow(MC_PFx.Ground(target.mainRig.position) + Flat(Random.onUnitSphere) * Random.Range(0.3f, 1.2f) + Vector3.up * 0.15f,
                        Random.value < 0.5f ? Gold : Leaf, 0.45f, 1.5f, strong: true);
                    yield return new WaitForSeconds(0.3f);
                }
            }
        }

    }
}
