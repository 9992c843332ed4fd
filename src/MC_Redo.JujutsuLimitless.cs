/*
 * Provides ability routines for a nested helper class, in two groups. The coroutines each take an
 * MC_AbilityCtx, play a charge-up, stop early when Ok(c) fails after a wait, then find foes
 * through MC_AnimeKit.Foes and damage them through MC_AnimeKit.Hurt. Red and PointBlank both end
 * in the shared RedBlast detonation. SixEyes is a plain method that starts InfinityShell on
 * MC_Redo.R. Dog, Bird and ToadModel build creature models from primitive parts and place glowing
 * eyes with Eye.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static GarneNo.MC_Fx3;
namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JujutsuB
        {
            /// <summary>
            /// Charges, then holds a growing orb for secs seconds while ringed rocks orbit it and
            /// nearby foes are pulled in and hurt on a timer. It finishes with a burst that hurts
            /// only foes close to the centre.
            /// </summary>
            internal static IEnumerator MaxBlue(MC_AbilityCtx c)
            {
                DataHandler t = MC_AnimeKit.Target(c, 45f);
                Color col = MC_AnimeKit.Col(c, Blue);
                // The radius is never below 4, even when the context gives a smaller one.
                float r = Mathf.Max(4f, c.radius);
                // With no target within 45, the orb sits 8 units ahead of the caster, projected to
                // the ground.
                Vector3 ground = MC_PFx.Ground(t != null ? t.mainRig.position : c.Pos + c.Forward * 8f);
                Vector3 centre = ground + Vector3.up * CleaveMax;
                MC_HeroFx.Say(c.data, "Maximum Output: Blue.", col, 1f, 1.5f);
                MC_Waves.Haze(centre, 3f, 0.6f);
                MC_FxPlus.Glow(centre, col, 2f, 0.4f, true);
                yield return Wait(MC_AnimeKit.Charge(c, 0.35f));
                if (!Ok(c)) yield break;
                // The hold lasts at least 0.8 seconds; the orb's own life is 0.2 s longer so it
                // outlasts the loop.
                float secs = Mathf.Max(0.8f, c.duration);
                List<MC_FxAnim> parts = new List<MC_FxAnim>();
                GameObject orb = BlueOrb(centre, col, 1.4f, secs + 0.2f, parts);
                // This requires BlueOrb to have added at least three pieces to parts; pieces 0 and
                // 2 are resized every frame below.
                MC_FxAnim core = parts[0], halo = parts[2];
                MC_Vfx.Flash(centre, col, r * 2f, 6f, 0.4f);
                MC_FxPlus.Shockwave(ground, r * 1.3f, 0.5f, col, 0.7f);
                MC_CamShake.FovPunch(8f, 0.5f);
                // The rock count scales with radius and is clamped to 6..16; r=4 gives
                // round(5.6)=6, r=10 gives 14, and r=20 gives 28, clamped to 16.
                int count = Mathf.Clamp(Mathf.RoundToInt(r * 1.4f), 6, 16);
                List<Transform> rocks = new List<Transform>(); List<float> rockR = new List<float>();
                                                               for (int i = 0; i < count; i++)
                {
                    float rr = UnityEngine.Random.Range(r * 0.4f, r);
                    // Rocks are spaced evenly by angle (360/count apart), each at a random radius
                    // between 0.4r and r from the ground point.
                    Vector3 a = ground + Quaternion.AngleAxis(i * 360f / count, Vector3.up) * Vector3.forward * rr;
                    GameObject rock = MC_Rocks.Make(a, UnityEngine.Random.Range(0.4f, 1.1f), col);
                    // This timed destroy removes the rock even if the coroutine is stopped before
                    // the cleanup after the loop runs.
                    UnityEngine.Object.Destroy(rock, secs + 1.5f);
                    // rockR keeps each rock's starting radius at the same index as its transform
                    // in rocks.
                    rocks.Add(rock.transform); rockR.Add(rr);
                    MC_Feel.RaiseDebris(a, 0.6f, 0.6f, 4);
                }
                Vector3[] buf = new Vector3[4];
                // Setting nextTick and nextLine to 0 makes both timed branches fire on the first
                // frame.
                float start = Time.time, end = start + secs, nextTick = 0f, nextLine = 0f;
                while (Time.time < end && Ok(c))
                {
                    // p runs from 0 to 1 over the hold.
                    float p = (Time.time - start) / secs;
                    // The square root front-loads growth: at p=0.25 the scale is already halfway
                    // from 1.4 to CleaveMax.
                    float sc = Mathf.Lerp(1.4f, CleaveMax, Mathf.Sqrt(p));
                    // The orb was created at size 1.4, so dividing by 1.4 turns sc into a
                    // multiplier on that size.
                    if (orb != null) orb.transform.localScale = Vector3.one * (sc / 1.4f);
                    // Giving from and to the same value holds these pieces at a size tied to sc
                    // instead of animating between two sizes.
                    core.from = core.to = Vector3.one * sc * 1.2f;
                    halo.from = halo.to = Vector3.one * sc * 4.5f;
                    for (int i = 0; i < rocks.Count; i++)
                    {
                        if (rocks[i] == null) continue;
                        // Each rock's angle advances at 140+9i degrees per second, so rocks drift
                        // apart, starting from their even spacing.
                        float a = (Time.time - start) * (140f + i * 9f) + i * 360f / rocks.Count;
                        // The orbit radius moves from the start radius toward 0.7*sc and reaches
                        // it at p=0.625, because 0.625*1.6 clamps to 1.
                        float rr = Mathf.Lerp(rockR[i], sc * 0.7f, Mathf.Clamp01(p * 1.6f));
                        // The sine term adds a vertical bob whose height grows with sc,
                        // phase-shifted per rock by i.
                        Vector3 at = centre + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * rr + Vector3.up * Mathf.Sin(a * 0.05f + i) * sc * 0.4f;
                        // Lerping by deltaTime*4 eases each rock toward its orbit point instead of
                        // snapping it there.
                        rocks[i].position = Vector3.Lerp(rocks[i].position, at, Time.deltaTime * 4f);
                        rocks[i].Rotate(new Vector3(200f, 140f, 90f) * Time.deltaTime);
                    }
                    // The pull covers 1.2r around the centre, which is wider than the damage range
                    // early in the hold.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, centre, r * 1.2f))
                    {
                        Vector3 inward = centre - d.mainRig.position;
                        Vector3 swirl = Vector3.Cross(Vector3.up, inward.normalized) * 5f;
                        // The inward pull strengthens with distance (10 + 2*dist, so 20 at 5
                        // units) and adds a sideways swirl of 5 and an upward 3. The deltaTime
                        // factor makes the total push per second independent of frame rate.
                        MC_UnitOps.Impulse(d, (inward.normalized * (10f + inward.magnitude * 2f) + swirl + Vector3.up * 3f) * Time.deltaTime * 3f);
                    }
                    // Every 0.25 s foes take a quarter of amount, roughly amount per second. The
                    // range is sc*1.4 but never below 2.5.
                    if (Time.time >= nextTick)
                    {
                        nextTick = Time.time + 0.25f;
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, centre, Mathf.Max(2.5f, sc * 1.4f)))
                        {
                            MC_AnimeKit.Hurt(c, d, c.amount * 0.25f, Vector3.zero, 0f);
                            MC_FxPlus.Glow(d.mainRig.position, col, 1.2f, 0.15f, true);
                        }
                        MC_CamShake.Shake(0.1f, 0.25f);
                    }
                    // Every 0.05 s inflow lines are drawn, and with 40% chance debris rises at a
                    // random flat offset 1..r from the ground point.
                    if (Time.time >= nextLine)
                    {
                        nextLine = Time.time + 0.05f;
                        Inflow(centre, r, col, 0.1f, 0.35f, buf);
                        if (UnityEngine.Random.value < 0.4f) MC_Feel.RaiseDebris(ground + MC_AnimeKit.Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(1f, r), 0.7f, 0.8f, 5);
                    }
                    yield return null;
                }
                // Effects run after the loop whether it ended by time or because Ok(c) failed.
                foreach (MC_FxAnim a in parts) End(a, 0.15f);
                Kill(orb);
                // Rocks still alive burst into dust and are destroyed; entries already destroyed
                // are skipped.
                foreach (Transform tr in rocks) if (tr != null) { MC_Vfx.Burst(tr.position, new Color(0.45f, 0.4f, 0.35f), 8, 6f, 0.2f, 0.6f, 1f, 0.2f); UnityEngine.Object.Destroy(tr.gameObject); }
                MC_FxPlus.Glow(centre, Color.white, 7f, 0.25f, true);
                SphereRings(centre, col, 0.5f, r, 0.5f);
                MC_Waves.Ring(centre, r * 1.3f, 0.6f, 0.15f);
                // The final hit reaches only within half the radius, for half of amount, pushing
                // foes downward.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, centre, r * 0.5f)) MC_AnimeKit.Hurt(c, d, c.amount * 0.5f, Vector3.down * 6f, 0f);
                MC_HeroFx.Crater(ground, r * 0.5f, new Color(0.3f, 0.55f, 1f, 0.6f), -1f);
                Debris(ground, col, 2f);
                MC_Feel.PlayBass(centre);
                MC_CamShake.Shake(0.4f, 0.4f);
            }
            /// <summary>
            /// Charges a red node at the hand, then fires an orb that RedBlast detonates where the
            /// flight ends.
            /// </summary>
            internal static IEnumerator Red(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, RedC);
                float r = Mathf.Max(2f, c.radius), dmg = c.amount;
                // Falls back to the main rig when there is no right hand.
                Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
                float charge = MC_AnimeKit.Charge(c, 0.35f);
                // A charge of 0 skips the root and wind-up entirely.
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    // The node grows from 0.2 to full size over the charge, with easePow 1.
                    MC_FxAnim node = Held(hand, hand.position, col, 0.8f, charge + 0.05f, true);
                    node.from = Vector3.one * 0.2f; node.to = Vector3.one; node.easePow = 1f;
                    Vector3[] buf = new Vector3[4];
                    float end = Time.time + charge;
                    // Inflow lines are redrawn every 0.04 s until the charge ends or Ok(c) fails.
                    while (Time.time < end && Ok(c)) { Inflow(hand.position, 1.6f, col, 0.04f, 0.15f, buf); yield return Wait(0.04f); }
                }
                if (!Ok(c)) yield break;
                DataHandler t = MC_AnimeKit.Target(c, 40f);
                Vector3 at = Hand(c, 0.9f);
                MC_FxPlus.Glow(at, Color.white, 2f, 0.15f, true);
                MC_FxRework.Ring(at, c.Forward, col, 0.2f, 1.6f, 0.25f);
                GameObject orb = MC_Vfx.Orb(col, 0.6f, true);
                MC_FxAnim halo = Held(orb.transform, at, new Color(col.r, col.g, col.b, 0.5f), 2.4f, 3f, false);
                halo.pulse = 0.4f; halo.pulseSpeed = 25f;
                // The fallback stop point is 16 units ahead of the caster.
                Vector3 stop = c.Pos + c.Forward * 16f;
                // Fly moves the orb from at toward t or stop and hands a position to this
                // callback, which ends the halo and detonates there. The flattened direction from
                // caster to that point is used as the fallback push.
                yield return MC_AnimeKit.Fly(c, orb, at, t, stop, 38f, (Vector3 p) =>
                {
                    End(halo, 0.05f);
                    RedBlast(c, p, r, dmg, col, MC_AnimeKit.Flat(p - c.Pos));
                }, false, 0f, 40f);
                // The halo and orb are ended here after Fly returns, whether or not the callback
                // ran.
                End(halo, 0.05f);
                Kill(orb);
            }
            /// <summary>
            /// Detonates at a point: layered glows, rings, streaks and debris, then every foe
            /// within r takes dmg with a flat outward knockback of 30.
            /// </summary>
            internal static void RedBlast(MC_AbilityCtx c, Vector3 at, float r, float dmg, Color col, Vector3 dir)
            {
                MC_FxPlus.Glow(at, Color.white, r * 1.4f, 0.2f, true);
                MC_FxPlus.Glow(at, col, r * 2.4f, 0.6f, false);
                MC_FxPlus.Glow(at, new Color(0.3f, 0.0f, 0.02f, 0.8f), r * 1.1f, 0.35f, false);
                SphereRings(at, col, 0.3f, r * 1.2f, 0.45f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, r * 1.6f, col, 0.55f);
                MC_Waves.Ring(at, r * 1.5f, 0.5f, 0.14f);
                MC_FxPlus.Streaks(at, col, 60, 24f, 0.45f, 0.12f, 0f);
                MC_Vfx.Flash(at, col, r * 3f, 7f, 0.35f);
                // Debris size scales with radius, clamped to 1..3.
                Debris(MC_PFx.Ground(at), col, Mathf.Clamp(r * 0.4f, 1f, 3f));
                foreach (DataHandler d in MC_AnimeKit.Foes(c, at, r))
                {
                    Vector3 away = d.mainRig.position - at;
                    // Foes closer than 0.2 units (squared distance 0.04) have no usable outward
                    // direction, so the given dir is used instead.
                    away = away.sqrMagnitude > 0.04f ? away.normalized : dir;
                    MC_AnimeKit.Hurt(c, d, dmg, MC_AnimeKit.Flat(away) * 30f, 7f);
                }
                MC_HeroFx.ImpactFrame(at, col, 0.9f);
                MC_Feel.PlayBass(at);
                MC_CamShake.ShakeDir(dir, 0.4f, 0.4f);
            }
            /// <summary>
            /// Blinks beside a target within 35, blasts at point-blank range, then hits foes
            /// further along a 35° cone in the aim direction for half damage. It does nothing
            /// without a target.
            /// </summary>
            internal static IEnumerator PointBlank(MC_AbilityCtx c)
            {
                DataHandler t = MC_AnimeKit.Target(c, 35f);
                if (t == null) yield break;
                Color col = MC_AnimeKit.Col(c, RedC);
                float r = Mathf.Max(2f, c.radius);
                Vector3 stand = MC_HeroKits.Beside(c, t, 1.3f, false);
                Streak(c.Pos, stand, new Color(0.6f, 0.75f, 1f), 0.8f);
                MC_HeroKits.Blink(c, stand, new Color(0.6f, 0.75f, 1f));
                MC_AnimeKit.Root(c, 0.4f);
                MC_HeroFx.Say(c.data, "Reversal: Red.", col, 0.8f, 1.1f);
                Vector3 at = Hand(c, 0.9f);
                MC_FxAnim mote = MC_FxPlus.GlowPiece(at, col, 1.2f, 0.4f, true);
                // A brief hit stop marks the blink before the charge.
                MC_Vfx.HitStop(0.06f);
                MC_Waves.Haze(at, 1.5f, 0.3f);
                yield return Wait(MC_AnimeKit.Charge(c, 0.18f));
                End(mote, 0.05f);
                if (!Ok(c)) yield break;
                // Aims at the target if it is still alive after the charge, otherwise at the
                // caster's forward.
                Vector3 dir = MC_PFx.Alive(t) ? MC_AnimeKit.Flat(t.mainRig.position - c.Pos) : c.Forward;
                Vector3 from = Hand(c, 0.9f);
                RedBlast(c, from, r, c.amount, col, dir);
                MC_Fx3.AirBlast(from, dir, r * 2.2f, 35f, col, 2.5f);
                MC_FxRework.Ring(from + dir * 1.5f, dir, Color.white, 0.4f, r * 0.9f, 0.3f);
                MC_FxRework.Ring(from + dir * 3.5f, dir, col, 0.4f, r * 0.7f, 0.4f);
                MC_HeroFx.Trench(c.Pos + dir * 1f, c.Pos + dir * r * 2.2f, 1.4f, new Color(1f, 0.2f, 0.2f, 0.6f));
                // Candidates come from a circle centred r ahead. The distance check skips foes
                // within r of from, the radius RedBlast just hit, so the cone adds damage only
                // beyond it. With r=2, a foe 3 units straight ahead is hit, but one 1.5 units
                // ahead is not.
                foreach (DataHandler d in MC_AnimeKit.Foes(c, from + dir * r, r * 1.2f))
                    if ((d.mainRig.position - from).magnitude > r && Vector3.Angle(dir, MC_AnimeKit.Flat(d.mainRig.position - from)) < 35f)
                        MC_AnimeKit.Hurt(c, d, c.amount * 0.5f, dir * 24f, 5f);
                MC_Vfx.HitStop(0.1f);
            }
            /// <summary>
            /// Turns on the passive through MC_HeroPassive.Ensure and plays its activation effects.
            /// It returns early when Ensure gives null or the context has no unit.
            /// </summary>
            internal static void SixEyes(MC_AbilityCtx c)
            {
                Color eyes = new Color(0.35f, 0.85f, 1f);
                if (MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.SixEyes, new Color(0.55f, 0.85f, 1f)) == null || c.unit == null) return;
                // The very long duration keeps the eye glow on for practically the whole match.
                MC_Vfx.GlowEyes(c.unit, eyes, 99999f);
                MC_HeroKits.Overload(c.data, 1.2f);
                // The shell radius is never below 1.2.
                float reach = Mathf.Max(1.2f, c.radius);
                SphereRings(c.Pos, new Color(0.8f, 0.92f, 1f, 0.7f), 0.3f, reach, 0.6f);
                MC_Waves.Ring(c.Pos, reach * 1.5f, 0.6f, 0.08f);
                MC_FxPlus.Glow(MC_HeroKits.Head(c.data), eyes, 1.6f, 0.5f, true);
                MC_FloatText.Show(c.data.mainRig.transform, "INFINITY", new Color(0.7f, 0.85f, 1f));
                // This method is not a coroutine itself, so the repeating shell effect runs as a
                // coroutine on MC_Redo.R.
                MC_Redo.R.StartCoroutine(InfinityShell(c, reach));
            }
            /// <summary>
            /// Draws a faint ring of radius reach at a random orientation around the caster every
            /// 1.6 s for as long as Ok(c) holds.
            /// </summary>
            static IEnumerator InfinityShell(MC_AbilityCtx c, float reach)
            {
                Color glass = new Color(0.75f, 0.9f, 1f, 0.22f);
                while (Ok(c))
                {
                    MC_FxRework.Ring(c.Pos, UnityEngine.Random.onUnitSphere, glass, reach * 0.95f, reach, 0.9f);
                    yield return Wait(1.6f);
                }
            }
            /// <summary>
            /// Draws a thin telegraph line, then after the charge cuts along a straight segment,
            /// hurting every foe within 2.2 of it while defences are ignored.
            /// </summary>
            internal static IEnumerator WorldSlash(MC_AbilityCtx c)
            {
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(8f, c.radius) + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                float len = Mathf.Max(8f, c.radius);
                Color red = MC_AnimeKit.Col(c, new Color(0.95f, 0.08f, 0.12f));
                // The segment starts 2 units behind the caster and extends len+2, so it ends len
                // ahead of the caster.
                Vector3 a = c.Pos + Vector3.up * 0.4f - dir * 2f, b = a + dir * (len + 2f);
                MC_FxPlus.Beam(new[] { a, b }, new Color(1f, 1f, 1f, 0.7f), 0.03f, 0.35f, 0.7f);
                MC_Vfx.HitStop(0.05f);
                yield return Wait(MC_AnimeKit.Charge(c, 0.22f));
                if (!Ok(c)) yield break;
                Vector3 off = Vector3.up * 0.08f;
                MC_FxPlus.Beam(new[] { a, b }, Color.white, 0.6f, 0.2f, 0.7f);
                MC_FxPlus.Beam(new[] { a + off, b + off }, red, 0.35f, 1.4f, 0.5f);
                MC_FxPlus.Beam(new[] { a - off, b - off }, red, 0.35f, 1.4f, 0.5f);
                MC_FxPlus.Beam(new[] { a, b }, new Color(0f, 0f, 0f, 0.95f), 0.14f, 1.6f, 0.4f);
                // Slash marks are placed every 3.5 units from 2 up to len; len=8 gives marks at 2
                // and 5.5.
                for (float s = 2f; s < len; s += 3.5f) Slash(a + dir * s, dir, red, 2.4f, SlashStyle.Cleave);
                MC_HeroFx.Trench(MC_PFx.Ground(a + dir * 2f), MC_PFx.Ground(b), 0.8f, new Color(0.7f, 0.02f, 0.05f, 0.9f));
                MC_Vfx.Flash((a + b) * 0.5f, Color.white, len, 6f, 0.3f);
                MC_Waves.Ring((a + b) * 0.5f, len * 0.4f, 0.4f, 0.1f);
                MC_CamShake.Shake(0.45f, 0.45f);
                // The flag stays set only during the damage loop, and finally clears it even if a
                // call inside throws.
                MC_CombatHooks.IgnoreDefences = true;
                try
                {
                    // A circle around the segment's midpoint gathers candidates; the
                    // segment-distance check then keeps only foes within 2.2 of the line.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, (a + b) * 0.5f, len * 0.5f + 3f))
                    {
                        if (MC_AnimeKit.SegDist(d.mainRig.position, a, b) > 2.2f) continue;
                        // The knockback is sideways to the cut, along Cross(up, dir).
                        MC_AnimeKit.Hurt(c, d, c.amount, Vector3.Cross(Vector3.up, dir) * 4f, 2f);
                        Vector3 p = d.mainRig.position;
                        MC_HeroFx.Cut(p - dir * 1.2f + Vector3.up * 0.6f, p + dir * 1.2f - Vector3.up * 0.4f, red, 0.25f);
                        MC_SeriesLook.Blood(p, 1.2f);
                        MC_FxPlus.Streaks(p, Blood, 25, 8f, 0.5f, 0.1f, 1.5f);
                    }
                }
                finally { MC_CombatHooks.IgnoreDefences = false; }
                MC_Vfx.HitStop(0.1f);
                // After 0.45 s, a pale afterimage line is drawn over the cut.
                yield return Wait(0.45f);
                MC_FxPlus.Beam(new[] { a, b }, new Color(1f, 0.85f, 0.85f, 0.8f), 0.12f, 0.25f, 0.7f);
            }
            /// <summary>
            /// Adds a white sphere as a child part and a glow 6 times its size that lives for life.
            /// </summary>
            internal static void Eye(Transform parent, Vector3 pos, float size, Color glow, float life)
            {
                GameObject e = Part(parent, PrimitiveType.Sphere, Color.white, pos, Vector3.one * size);
                Held(e.transform, e.transform.position, glow, size * 6f, life, false);
            }
            /// <summary>
            /// Builds a four-legged model under a root that lasts life. Parts are laid out at unit
            /// scale and the root is scaled by size last, so all offsets scale together.
            /// </summary>
            internal static GameObject Dog(Color fur, Color eyes, float size, float life)
            {
                GameObject go = Root("MC_JJBDog", Vector3.zero, Quaternion.identity, life);
                Transform root = go.transform;
                Part(root, PrimitiveType.Cube, fur, new Vector3(0f, 0.8f, 0f), new Vector3(0.6f, 0.65f, 0.6f), new Vector3(90f, 0f, 0f));
                Part(root, PrimitiveType.Sphere, fur, new Vector3(0f, 1.1f, 0.6f), new Vector3(0.62f, 0.62f, 0.6f));
                Part(root, PrimitiveType.Sphere, fur, new Vector3(0f, 1.35f, 0.9f), new Vector3(0.45f, 0.42f, 0.5f));
                Part(root, PrimitiveType.Capsule, fur, new Vector3(0f, 1.25f, 1.22f), new Vector3(0.2f, 0.18f, 0.4f), new Vector3(8f, 0f, 0f));
                Part(root, PrimitiveType.Capsule, fur, new Vector3(-0.14f, 1.62f, 0.85f), new Vector3(0.1f, 0.3f, 0.08f), new Vector3(0f, 0f, 15f));
                Part(root, PrimitiveType.Capsule, fur, new Vector3(0.14f, 1.62f, 0.85f), new Vector3(0.1f, 0.3f, 0.08f), new Vector3(0f, 0f, -15f));
                // Legs come from the index: even i goes left and odd i goes right, while i<2 goes
                // front and i>=2 goes back.
                for (int i = 0; i < 4; i++) Part(root, PrimitiveType.Capsule, fur, new Vector3(i % 2 == 0 ? -0.2f : 0.2f, 0.35f, i < 2 ? 0.45f : -0.45f), new Vector3(0.13f, 0.7f, 0.13f));
                Part(root, PrimitiveType.Capsule, fur, new Vector3(0f, 1f, -0.85f), new Vector3(0.12f, 0.12f, 0.6f), new Vector3(-30f, 0f, 0f));
                Eye(root, new Vector3(-0.13f, 1.42f, 1.08f), 0.08f, eyes, life);
                Eye(root, new Vector3(0.13f, 1.42f, 1.08f), 0.08f, eyes, life);
                root.localScale = Vector3.one * size;
                return go;
            }
            /// <summary>
            /// Builds a winged model and returns the two wing pivots through out parameters, so a
            /// caller can rotate the wings on their own.
            /// </summary>
            internal static GameObject Bird(float size, float life, out Transform wingL, out Transform wingR)
            {
                GameObject go = Root("MC_JJBNue", Vector3.zero, Quaternion.identity, life);
                Transform root = go.transform;
                Part(root, PrimitiveType.Sphere, Ink, Vector3.zero, new Vector3(0.7f, 0.8f, 1f));
                Part(root, PrimitiveType.Sphere, Ink, new Vector3(0f, 0.4f, 0.45f), new Vector3(0.55f, 0.55f, 0.55f));
                Part(root, PrimitiveType.Sphere, new Color(0.85f, 0.85f, 0.8f), new Vector3(0f, 0.42f, 0.68f), new Vector3(0.42f, 0.4f, 0.15f));
                // Each wing is an empty pivot at the shoulder, with its parts offset outward so
                // that rotating the pivot swings the whole wing.
                wingL = new GameObject("MC_WingL").transform;
                wingL.SetParent(root, false); wingL.localPosition = new Vector3(-0.3f, 0.15f, 0f);
                wingR = new GameObject("MC_WingR").transform;
                wingR.SetParent(root, false); wingR.localPosition = new Vector3(0.3f, 0.15f, 0f);
                Part(wingL, PrimitiveType.Capsule, Ink, new Vector3(-1.1f, 0f, 0f), new Vector3(2.2f, 0.06f, 0.9f));
                Part(wingL, PrimitiveType.Capsule, Ink, new Vector3(-2.3f, 0f, -0.2f), new Vector3(0.6f, 0.05f, 0.6f), new Vector3(0f, 30f, 0f));
                Part(wingR, PrimitiveType.Capsule, Ink, new Vector3(1.1f, 0f, 0f), new Vector3(2.2f, 0.06f, 0.9f));
                Part(wingR, PrimitiveType.Capsule, Ink, new Vector3(2.3f, 0f, -0.2f), new Vector3(0.6f, 0.05f, 0.6f), new Vector3(0f, -30f, 0f));
                Part(root, PrimitiveType.Capsule, Ink, new Vector3(0f, -0.1f, -0.75f), new Vector3(0.6f, 0.05f, 0.5f));
                Eye(root, new Vector3(-0.12f, 0.48f, 0.76f), 0.07f, new Color(1f, 0.9f, 0.5f), life);
                Eye(root, new Vector3(0.12f, 0.48f, 0.76f), 0.07f, new Color(1f, 0.9f, 0.5f), life);
                root.localScale = Vector3.one * size;
                return go;
            }
            /// <summary>
            /// Builds a squat dark model from spheres with a red mouth strip and two glowing eyes,
            /// then scales the root by size.
            /// </summary>
            internal static GameObject ToadModel(float size, float life)
            {
                GameObject go = Root("MC_JJBToad", Vector3.zero, Quaternion.identity, life);
                Transform root = go.transform;
                Color dark = new Color(0.06f, 0.07f, 0.06f);
                Part(root, PrimitiveType.Sphere, dark, new Vector3(0f, 0.55f, 0f), new Vector3(1.5f, 0.95f, 1.6f));
                Part(root, PrimitiveType.Sphere, dark, new Vector3(0f, 0.75f, 0.6f), new Vector3(1.3f, 0.6f, 0.9f));
                Part(root, PrimitiveType.Cube, new Color(0.35f, 0.05f, 0.08f), new Vector3(0f, 0.62f, 1.03f), new Vector3(0.9f, 0.06f, 0.05f));
                Part(root, PrimitiveType.Sphere, dark, new Vector3(-0.4f, 1.12f, 0.55f), Vector3.one * 0.38f);
                Part(root, PrimitiveType.Sphere, dark, new Vector3(0.4f, 1.12f, 0.55f), Vector3.one * 0.38f);
                Part(root, PrimitiveType.Sphere, dark, new Vector3(-0.75f, 0.2f, 0.5f), new Vector3(0.4f, 0.3f, 0.6f));
                Part(root, PrimitiveType.Sphere, dark, new Vector3(0.75f, 0.2f, 0.5f), new Vector3(0.4f, 0.3f, 0.6f));
                Part(root, PrimitiveType.Sphere, dark, new Vector3(-0.8f, 0.3f, -0.5f), new Vector3(0.6f, 0.45f, 0.8f));
                Part(root, PrimitiveType.Sphere, dark, new Vector3(0.8f, 0.3f, -0.5f), new Vector3(0.6f, 0.45f, 0.8f));
                Eye(root, new Vector3(-0.42f, 1.18f, 0.72f), 0.12f, new Color(1f, 0.85f, 0.3f), life);
                Eye(root, new Vector3(0.42f, 1.18f, 0.72f), 0.12f, new Color(1f, 0.85f, 0.3f), life);
                root.localScale = Vector3.one * size;
                return go;
            }
        }
    }
}
