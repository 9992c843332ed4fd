/*
 * Coroutines for several mixed-element abilities, each driven by one MC_AbilityCtx. Each one
 * floors the context's radius, duration or count so that zero or negative settings still play, and
 * some run an optional charge wait first. They then spawn their visuals and either strike once or
 * poll foes on a Time.time loop, yielding between ticks. The only state is local to each call.
 * MeteorShower launches one Meteor coroutine per rock, and CrystalCage and FireWings are drawing
 * helpers used by CrystalPrison and PhoenixRebirth. Every ability is an IEnumerator, so it only
 * runs when started as a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    //  ====================== MIXED ======================
    public static partial class MC_Redo
    {
        static partial class Mixed
        {
            // ----------------------------- BLACK HOLE -----------------------------
            internal static IEnumerator BlackHole(MC_AbilityCtx c)
            {
                DataHandler t;
                // The hole's center sits 1.5 units above the point AimPoint returns for a range of
                // 30.
                Vector3 at = AimPoint(c, 30f, out t) + Up * 1.5f;
                // Both values are floored, so a context radius of 0 still gives radius 2 and a
                // duration of 0 still gives a 0.5 second hole.
                float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(0.5f, c.duration);
                // The value returned for the "o1" key is floored at zero, so a negative setting
                // gives no pull at all rather than a push outward.
                float pull = Mathf.Max(0f, MC_AbilityOptions.F(c, "Black Hole", "o1"));
                bool collapse = MC_AbilityOptions.B(c, "Black Hole", "t1");
                Color disk = Col(c, new Color(1f, 0.55f, 0.2f));
                Color jet = new Color(0.65f, 0.4f, 1f);

                // A windup plays only when the returned charge time is positive, and the hole
                // waits that long. A charge of zero opens it at once.
                float charge = Charge(c, 0.35f);
                if (charge > 0f)
                {
                    MC_FxPlus.Glow(at, new Color(0f, 0f, 0f, 1f), 0.8f, charge + 0.1f, false);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), r * 1.4f, 0.3f, new Color(0.5f, 0.35f, 0.8f, .7f), charge);
                    MC_FxRework.Vortex(at, jet, r * 0.6f, charge, true);
                    yield return Wait(charge);
                }
                // Both dark glows last secs + 0.3, so they outlive the pull loop by 0.3 seconds.
                MC_FxPlus.Glow(at, new Color(0f, 0f, 0f, 1f), CrossMax, secs + 0.3f, false);
                MC_FxPlus.Glow(at, new Color(0.02f, 0f, 0.04f, 0.9f), 3.6f, secs + 0.3f, false);
                // accretion disk: hot near, dim far
                Quaternion tilt = Quaternion.Euler(72f, UnityEngine.Random.Range(0f, 360f), 0f);
                // The three disk rings share the random tilt, and the second and third add a roll
                // of 30 and 60 degrees so they do not lie on top of each other.
                RingPiece(at, tilt, disk, 6f, secs, 260f);
                RingPiece(at, tilt * Quaternion.Euler(0f, 0f, 30f), MC_FxPlus.Hot(disk, 0.6f), 4.4f, secs, -340f);
                RingPiece(at, tilt * Quaternion.Euler(4f, 0f, 60f), new Color(disk.r, disk.g * 0.6f, disk.b, 0.6f), 8f, secs, 180f);
                // event horizon ring circling the caster line
                RingPiece(at, Quaternion.LookRotation(Flat(c.Pos - at)), Color.white, 3f, secs, 90f);
                // jets either pole
                Vector3 axis = tilt * Vector3.forward;
                // The jets run 9 units each way along tilt * forward, which is the axis of the
                // tilted disk rings.
                MC_FxPlus.Beam(new[] { at, at + axis * 9f }, jet, 0.5f, secs, 0.2f);
                MC_FxPlus.Beam(new[] { at, at - axis * 9f }, jet, 0.5f, secs, 0.2f);
                MC_FxRework.Vortex(at, new Color(0.4f, 0.25f, 0.6f), r, secs, true);
                MC_Feel.PlayBass(at);

                // The loop is timed by the clock and waits 0.1 s per pass, giving about ten damage
                // ticks a second. With secs 3 that is about 30 ticks of amount * 0.1, roughly
                // three times amount in total.
                float end = Time.time + secs;
                // Starting at 0 makes the first pass spawn an infall ring at once.
                float nextRing = 0f;
                while (Time.time < end)
                {
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, at, r))
                    {
                        Vector3 inward = at - d.mainRig.position;
                        // The pull is capped at twice the foe's distance. With pull 10, a foe 1
                        // unit away gets an impulse of 2 and one 8 units away gets the full 10. A
                        // foe exactly at the center has a zero inward vector, and normalizing it
                        // gives zero.
                        MC_UnitOps.Impulse(d, inward.normalized * Mathf.Min(pull, inward.magnitude * 2f));
                        // The tick passes a zero direction vector, unlike the outward vector the
                        // collapse hit uses.
                        Hurt(c, d, c.amount * 0.1f, Vector3.zero, 0f);
                    }
                    if (Time.time >= nextRing) // accretion rings falling in
                    {
                        // Rings are spaced 0.3 s apart while passes come every 0.1 s, so roughly
                        // every third pass spawns one.
                        nextRing = Time.time + 0.3f;
                        MC_FxPlus.Shockwave(MC_PFx.Ground(at), r, 0.4f, new Color(disk.r, disk.g, disk.b, 0.35f), 0.3f);
                        MC_FxPlus.Streaks(at + UnityEngine.Random.onUnitSphere * r * 0.8f, disk,
                                          4, -6f, 0.4f, 0.06f, 0f);
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                // The collapse option adds a final blast after the pull ends, following a 0.12 s
                // pause.
                if (collapse)
                {
                    yield return new WaitForSeconds(0.12f);
                    MC_FxRework.BigBang(at, r * 0.7f, new Color(0.7f, 0.5f, 1f));
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, r * 1.6f, Color.white, 0.6f);
                    MC_FxRework.Ring(at, Up, disk, 0.5f, r * 1.4f, 0.5f);
                    MC_HeroFx.ImpactFrame(at, jet, 1.1f);
                    // Foes are queried again after the pause, so only those still inside r take
                    // the full amount, thrown outward along the flattened offset scaled by 15.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, at, r))
                        Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 15f, 6f);
                    MC_CamShake.Shake(0.5f, 0.5f);
                }
            }

            // ------------------------------ BLOOD MOON ------------------------------
            internal static IEnumerator BloodMoon(MC_AbilityCtx c)
            {
                Color red = Col(c, new Color(0.9f, 0.1f, 0.12f));
                // Radius and duration are floored like the other abilities. The radius here is
                // measured from the caster, not from an aim point.
                float secs = Mathf.Max(0.5f, c.duration), r = Mathf.Max(2f, c.radius);
                bool fear = MC_AbilityOptions.B(c, "Blood Moon", "t1");
                // The screen look is kept so it can be ended with a 0.6 s fade at the close. If it
                // is null, that fade is skipped.
                MC_PostFx look = MC_PostFx.Make("BloodMoon", -10f, new Color(1f, 0.6f, 0.6f), 15f, 0.35f,
                                                new Color(0.3f, 0f, 0f), 0f, 0.5f, new Color(1f, 0.45f, 0.4f));
                MC_Banner.Show("BLOOD MOON", red);

                // the full moon rising: a disc sweeping over the sky and settling overhead-behind.
                Vector3 low = c.Pos - c.Forward * 26f + Up * 6f, high = c.Pos - c.Forward * 20f + Up * 26f;
                // The three moon pieces are kept as references so the rise loop can move them.
                // Each lasts secs + 0.5.
                MC_FxAnim halo = MC_FxPlus.GlowPiece(low, red, 26f, secs + 0.5f, false);
                MC_FxAnim disc = MC_FxPlus.GlowPiece(low, new Color(1f, 0.55f, 0.45f), 12f, secs + 0.5f, false);
                MC_FxAnim rim = RingPiece(low, Quaternion.LookRotation(c.Forward), MC_FxPlus.Hot(red, .3f), 14f, secs + 0.5f, 6f);
                MC_Feel.PlayBass(c.Pos);
                float t0 = Time.time;
                // The rise takes one real second, eased by SmoothStep. At 0.25 s the blend is
                // 0.25² × (3 − 0.5) ≈ 0.156 of the way up, and at 0.5 s it is exactly halfway.
                while (Time.time < t0 + 1f) // rise
                {
                    Vector3 at = Vector3.Lerp(low, high, Mathf.SmoothStep(0f, 1f, Time.time - t0));
                    // Each piece is checked every frame, so a missing or already destroyed piece
                    // is simply not moved.
                    if (halo != null)
                        halo.transform.position = at;
                    if (disc != null)
                        disc.transform.position = at;
                    if (rim != null)
                        rim.transform.position = at;
                    // Yielding null advances the rise once per frame.
                    yield return null;
                }

                // blessing and curse
                foreach (DataHandler d in MC_PFx.Units())
                {
                    // Dead units, units with no unit component, and units farther than r from the
                    // caster at the end of the rise are skipped.
                    if (!MC_PFx.Alive(d) || d.unit == null || (d.mainRig.position - c.Pos).magnitude > r)
                        continue;
                    if (d.team == c.Team)
                    {
                        // Allies get a timed entry under "mc_bloodmoon" for secs, with amount /
                        // 100 as one of its values (amount 25 gives 0.25).
                        MC_TimedBuff.For(d)?.Set("mc_bloodmoon", 1.1f, c.amount / 100f, 0f, secs);
                        MC_Vfx.GlowEyes(d.unit, red, secs);
                        MC_FxPlus.Pillar(MC_PFx.Ground(d.mainRig.position), red, 0.7f, 10f, 0.8f);
                    }
                    else
                    {
                        // An existing MC_Vulnerable is reused when present, so a second cast
                        // overwrites extra, until and by rather than adding another component.
                        MC_Vulnerable v = d.unit.GetComponent<MC_Vulnerable>() ?? d.unit.gameObject.AddComponent<MC_Vulnerable>();
                        v.extra = c.amount / 100f;
                        v.until = Time.time + secs;
                        v.by = c.unit;
                        // The body tint is capped at 4 seconds, even for longer moons.
                        MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(.5f, 0f, .05f), Mathf.Min(secs, 4f), .4f, 1.5f, .4f));
                        // Only with the fear option, foes get a Shake status capped at 2 seconds.
                        if (fear)
                            MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Shake, Mathf.Min(2f, secs), 0f, c.Pos, red, Landfall.TABS.Team.Red);
                    }
                }
                MC_FxPlus.Shockwave(c.Feet, 0.5f, r, red, 0.8f);

                // The one-second rise is already spent, so the wait is secs − 1, floored at 0. For
                // secs 6 the look ends 5 s after the rise, and for secs 0.5 it ends right after
                // it.
                yield return new WaitForSeconds(Mathf.Max(0f, secs - 1f)); // fade held out
                if (look != null)
                    look.End(0.6f);
            }

            // ----------------------------- CHRONO RIFT -----------------------------
            internal static IEnumerator ChronoRift(MC_AbilityCtx c)
            {
                Color time = Col(c, new Color(0.55f, 0.85f, 1f));
                DataHandler t;
                Vector3 at = AimPoint(c, 30f, out t);
                // The ground point is lifted 0.06 so the flat rings and ribbons draw above the
                // ground.
                Vector3 g = MC_PFx.Ground(at) + Up * 0.06f;
                float r = Mathf.Max(1f, c.radius), secs = Mathf.Max(0.5f, c.duration);
                // The result is clamped to [0,1]. Amount 120 gives 0, a full stop, and amount −20
                // gives 1.2 clamped to 1, which is no slow.
                float slow = Mathf.Clamp01(1f - c.amount / 100f); // amount 80 -> speed 0.2
                bool ghosts = MC_AbilityOptions.B(c, "Chrono Rift", "t1");

                Quaternion flat = Quaternion.Euler(90f, 0f, 0f); // ground on the XZ plane
                // The outer ring is drawn at 2.2r and the half-alpha inner ring at 1.7r.
                RingPiece(g, flat, time, r * 2.2f, secs, 20f);
                RingPiece(g + Up * 0.02f, flat, new Color(time.r, time.g, time.b, 0.5f), r * 1.7f, secs, -45f);
                // Twelve marks are placed 30 degrees apart. Every third one (0, 3, 6, 9) is
                // thicker and runs inward from 0.85r to 0.65r instead of 0.75r.
                for (int i = 0; i < 12; i++) // clock ticks
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 30f, Vector3.up) * Vector3.forward;
                    Ribbon(new[] { g + dir * r * 0.85f, g + dir * r * (i % 3 == 0 ? 0.65f : 0.75f) },
                           time, i % 3 == 0 ? 0.14f : 0.08f, secs);
                }
                Vector3[] face = new Vector3[8]; // the clock face arcing out of the tile
                for (int i = 0; i < 8; i++)
                    face[i] = g + Up * (i * 0.45f) + Side(c.Forward) * (i % 2 == 0 ? .12f : -.12f);
                // A thin white core and a wider half-alpha ribbon share the same points.
                Ribbon(face, Color.white, 0.12f, secs);
                Ribbon(face, new Color(time.r, time.g, time.b, 0.5f), 0.6f, secs);
                MC_FxPlus.Glow(g + Up * 1.5f, time, 3f, secs, false);
                MC_Feel.PlayWords("clock", new[] { "clock", "tick", "chime", "bell" }, g, 1f, 0.8f);

                // Passes come every 0.2 s. The minute hand gains 36 degrees per pass, so it turns
                // fully in 10 passes (2 s), and the hour hand gains 3, so it turns fully in 120
                // passes (24 s).
                float end = Time.time + secs;
                float minute = 0f, hour = 0f;
                while (Time.time < end)
                {
                    minute += 36f;
                    hour += 3f; // hands sweep
                    Vector3 h1 = g + Quaternion.AngleAxis(minute, Vector3.up) * Vector3.forward * r * .8f;
                    Vector3 h2 = g + Quaternion.AngleAxis(hour, Vector3.up) * Vector3.forward * r * .5f;
                    // Hand ribbons live 0.22 s, just longer than a pass, so each new hand appears
                    // before the old one fades.
                    Ribbon(new[] { g, h1 }, time, .1f, .22f);
                    Ribbon(new[] { g, h2 }, MC_FxPlus.Hot(time, .5f), .18f, .22f);
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, at, r))
                    {
                        // The entry is reapplied every pass with a 0.4 s life, twice the pass
                        // length. The slow therefore holds while a foe stays inside and lapses
                        // shortly after it leaves or the rift ends.
                        MC_TimedBuff.For(d)?.Set("mc_chrono", slow, -0.6f, 0f, 0.4f);
                        if (ghosts && d.unit != null)
                            MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(time.r, time.g, time.b, .25f), .6f);
                    }
                    yield return new WaitForSeconds(0.2f);
                }
                MC_FxPlus.Shockwave(g, r, 0.2f, time, 0.35f);
            }

            // ------------------------------ CRYSTAL ------------------------------
            // a hexagonal cage of ice pillars locking a tile in place
            static void CrystalCage(Vector3 g, float r, float h, Color col, float life)
            {
                // Seven points make six sides, because index 6 lands at 360 degrees, back on index
                // 0, which closes the hexagon when drawn as one ribbon.
                Vector3[] bottom = new Vector3[7], top = new Vector3[7];
                for (int i = 0; i < 7; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * r;
                    bottom[i] = g + dir + Up * 0.1f;
                    // The top ring is pulled in to 0.85r and raised to h, so the cage tapers.
                    top[i] = g + dir * 0.85f + Up * h;
                }
                Ribbon(bottom, col, 0.1f, life);
                Ribbon(top, col, 0.1f, life);
                for (int i = 0; i < 6; i++) // the six corner struts
                    Ribbon(new[] { bottom[i], top[i], g + Up * (h + r * 0.8f) }, col, 0.07f, life);
            }

            internal static IEnumerator CrystalPrison(MC_AbilityCtx c)
            {
                // The target search radius is at least 3. With no target, the ability ends before
                // any effect plays.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null)
                    yield break;
                Color crystal = Col(c, new Color(0.8f, 0.6f, 1f));
                // The hold is floored at 0.3 s and drives the freeze, the ice, the cage and the
                // wait below.
                float hold = Mathf.Max(0.3f, c.duration);
                Vector3 g = MC_PFx.Ground(t.mainRig.position);
                Ribbon(new[] { Hand(c, true), t.mainRig.position }, crystal, .08f, .2f);
                // The target is held until Time.time + hold under the "crystal" key.
                MC_Freeze.HoldUnit(t, "crystal", Time.time + hold, false, 1f);
                MC_Fx3.IceCluster(g, 2.2f, hold, 0f);

                // crystal lances erupting around and over the body
                for (int i = 0; i < 8; i++)
                {
                    Vector3 up = (Up + Flat(UnityEngine.Random.onUnitSphere) * 0.5f).normalized;
                    MC_Fx3.Spike(g + Flat(UnityEngine.Random.onUnitSphere) * .6f, up,
                                 UnityEngine.Random.Range(1.6f, 2.8f), .7f, hold, i * .03f);
                }
                CrystalCage(g, 1f, 2.4f, crystal, hold);
                MC_FxPlus.Glow(t.mainRig.position, crystal, CleaveMax, hold, false);
                MC_FxPlus.Shockwave(g, 0.2f, 2f, crystal, 0.3f);
                MC_Feel.PlayWords("crystal", new[] { "crystal", "ice", "glass", "freez" }, g, 1f, 1f);

                // The shatter only happens after the full hold has passed.
                yield return new WaitForSeconds(hold);

                // the cage shatters outward; the body rides the blast
                Vector3 where = MC_PFx.Alive(t) ? t.mainRig.position : g + Up;
                MC_FxPlus.Streaks(where, crystal, 60, 14f, 0.5f, 0.12f, 1f);
                MC_FxPlus.Glow(where, Color.white, 4f, 0.3f, true);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                    Ribbon(new[] { where, where + (d + Up * UnityEngine.Random.Range(-.3f, .5f)) * 3f },
                           MC_FxPlus.Hot(crystal, .4f), .12f, .3f);
                }
                MC_FxPlus.Shockwave(g, 0.3f, 4f, crystal, 0.4f);
                MC_CamShake.Shake(0.18f, 0.2f);
                foreach (DataHandler d in MC_AnimeKit.Foes(c, where, 3f))
                {
                    // The held target takes the full amount and bystanders within 3 take 40%, so
                    // amount 50 gives 20 to each bystander. All of them are pushed outward along
                    // their flattened offset scaled by 6.
                    Hurt(c, d, d == t ? c.amount : c.amount * 0.4f, Flat(d.mainRig.position - where) * 6f, 3f);
                    MC_SeriesLook.Blood(d.mainRig.position, .5f);
                }
            }

            // ---------------------------- DRAGON SPIRIT ----------------------------
            internal static IEnumerator DragonSpirit(MC_AbilityCtx c)
            {
                Color fire = Col(c, new Color(1f, 0.45f, 0.1f));
                // The line length is floored at 5 and the burn time at 0.5.
                float len = Mathf.Max(5f, c.radius), burn = Mathf.Max(0.5f, c.duration);
                DataHandler t;
                // The aim range reaches 5 past the line length.
                Vector3 aim = AimPoint(c, len + 5f, out t);
                float charge = Charge(c, 0.35f);
                if (charge > 0f)
                {
                    // The caster is rooted for the whole charge.
                    MC_AnimeKit.Root(c, charge);
                    Vector3[] circle = new Vector3[24];
                    for (int i = 0; i < 24; i++) // the circle at the toes
                    {
                        // The angle covers 4π over 24 points, which is two turns, while the height
                        // rises to 3. This gives a spiral of radius 1.2 around the feet.
                        float a = i / 23f * Mathf.PI * 4f;
                        circle[i] = c.Feet + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.2f + Up * (i / 23f * 3f);
                    }
                    Ribbon(circle, fire, .7f, charge + .3f);
                    MC_FxPlus.Flames(c.data.mainRig.transform, fire, charge + .2f, 90f, CrossMax, .6f, .6f);
                    yield return Wait(charge);
                    // After the windup, the aim moves to the target's current position if it is
                    // still alive, following its movement during the charge.
                    if (t != null && MC_PFx.Alive(t))
                        aim = t.mainRig.position;
                }
                Vector3 dir = Flat(aim - c.Pos);
                // The head starts 2.5 above the caster and heads for a point len ahead at a height
                // of 0.6.
                Vector3 from = c.Pos + Up * 2.5f, to = c.Pos + dir * len + Up * 0.6f, side = Side(dir);

                // the dragon head: three fire ribbons spiraling down the line
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                MC_Feel.PlayHit(MC_Element.Fire, c.Pos, 1f);
                // Travel time is len / 28 clamped to [0.25, 0.9]. Len 5 gives 0.18, raised to
                // 0.25; len 14 gives 0.5; len 30 gives 1.07, capped at 0.9.
                float secs = Mathf.Clamp(len / 28f, 0.25f, 0.9f);
                float t0 = Time.time;
                Vector3 last = from;
                while (Time.time < t0 + secs)
                {
                    float p = (Time.time - t0) / secs;
                    // The head weaves 1.4 sideways over one and a half sine cycles and 0.6
                    // vertically over one cycle. Both offsets are zero at p 0 and p 1.
                    Vector3 head = Vector3.Lerp(from, to, p)
                                 + side * Mathf.Sin(p * Mathf.PI * 3f) * 1.4f
                                 + Up * Mathf.Sin(p * Mathf.PI * 2f) * 0.6f;
                    // Each step draws only the segment from the previous head position, so the
                    // body builds up as a chain.
                    Ribbon(new[] { last, head }, fire, 1.6f, .9f);
                    Ribbon(new[] { last, head }, FireCore, .5f, .7f);
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, head, 2f))
                        if (hit.Add(d))
                        {
                            Hurt(c, d, c.amount, dir * 6f, 3f);
                            MC_AnimeKit.Burn(c, d, 20f, burn);
                            MC_FxPlus.Glow(d.mainRig.position, FireCore, 2f, .25f, true);
                        }
                    last = head;
                    // With 0.03 s steps, a 0.5 s flight draws about 16 segments.
                    yield return new WaitForSeconds(0.03f);
                }
                // The finale sits at the last drawn head. The loop exits before p reaches 1, so
                // this is near `to` but not exactly on it.
                Vector3 end = last;
                MC_FxPlus.Glow(end, fire, 5f, .6f, false);
                MC_FxPlus.Glow(end, FireCore, 2.4f, .4f, true);
                // head rears back, wings of fire, plume toward the sky
                Ribbon(new[] { end, end - dir * 1.2f + Up * 1.4f + side * .6f }, FireCore, .25f, .6f);
                Ribbon(new[] { end, end - dir * 1.2f + Up * 1.4f - side * .6f }, FireCore, .25f, .6f);
                Ribbon(new[] { end, end + Up * 7f + dir * 2f }, fire, 1.4f, .6f);
                MC_FxRework.FireNova(MC_PFx.Ground(end), 3.5f, fire);
                MC_Feel.Embers(Vector3.Lerp(c.Pos, end, .5f), len * .5f, 1.5f);
                MC_CamShake.Shake(0.25f, 0.3f);
            }

            // ----------------------------- FISSURE -----------------------------
            internal static IEnumerator Fissure(MC_AbilityCtx c)
            {
                Color glow = Col(c, new Color(1f, 0.45f, 0.1f));
                float len = Mathf.Max(4f, c.radius);
                Vector3 aim = AimPoint(c, len + 5f, out _);
                Vector3 dir = Flat(aim - c.Pos), side = Side(dir);
                // The rip's first burst and shake play before the charge wait, not after it.
                MC_FxPlus.Shockwave(c.Feet, .3f, 2.5f, new Color(.5f, .42f, .35f), .4f);
                MC_Feel.PlayHit(MC_Element.Earth, c.Feet, 1f); // ground rips
                MC_CamShake.Shake(0.2f, 0.3f);
                float charge = Charge(c, 0.15f);
                if (charge > 0f)
                    yield return Wait(charge);

                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                // The step count is len / 1.2 rounded and clamped to [3, 30]. Len 4 gives 3, len
                // 12 gives 10, and len 50 gives 42, capped at 30.
                int steps = Mathf.Clamp(Mathf.RoundToInt(len / 1.2f), 3, 30);
                // The crack starts 0.8 ahead of the feet.
                Vector3 last = MC_PFx.Ground(c.Feet + dir * 0.8f);
                for (int i = 1; i <= steps; i++)
                {
                    // Each point advances len / steps beyond that start and is jittered ±0.4
                    // sideways before being snapped to the ground. The final point is 0.8 + len
                    // ahead.
                    Vector3 p = MC_PFx.Ground(c.Feet + dir * (0.8f + len * i / steps)
                                              + side * UnityEngine.Random.Range(-0.4f, 0.4f));
                    // the crack: dark chasm ribbon with glowing magma at its core
                    Ribbon(new[] { last + Up * 0.05f, p + Up * 0.05f }, new Color(0.08f, 0.05f, 0.03f, .9f), .9f, 4f);
                    Ribbon(new[] { last + Up * 0.07f, p + Up * 0.07f }, glow, .25f, 3f);
                    // Spikes rise 0.9 to each side on every even step only.
                    if (i % 2 == 0)
                    {
                        MC_Fx3.RockSpike(p + side * .9f, UnityEngine.Random.Range(.8f, 1.6f), .6f, 2.5f);
                        MC_Fx3.RockSpike(p - side * .9f, UnityEngine.Random.Range(.8f, 1.6f), .6f, 2.5f);
                    }
                    Debris(p, new Color(.45f, .38f, .3f), 0.6f);
                    // Foes are checked within 1.8 of a point half a unit above each crack point.
                    // The set limits each foe to one hit per cast.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, p + Up * .5f, 1.8f))
                        if (hit.Add(d))
                        {
                            Hurt(c, d, c.amount, dir * 2f, 9f); // thrown uphill out of the rip
                            MC_FxPlus.Glow(d.mainRig.position, glow, 1.5f, .25f, false);
                        }
                    last = p;
                    yield return new WaitForSeconds(0.035f); // the crack races forward
                }
                // The final eruption sits at the last crack point.
                MC_FxPlus.Eruption(last, glow, 1.2f, true);
                MC_Feel.Scar(last, 2f, MC_Element.Fire);
                MC_FxPlus.Shockwave(last, .3f, 3f, glow, .5f);
                MC_CamShake.Shake(0.3f, 0.35f);
            }

            // --------------------------- METEOR SHOWER ---------------------------
            internal static IEnumerator MeteorShower(MC_AbilityCtx c)
            {
                Color fire = Col(c, new Color(1f, 0.5f, 0.15f));
                DataHandler t;
                Vector3 aim = AimPoint(c, 40f, out t);
                float r = Mathf.Max(2f, c.radius);
                // The meteor count is clamped to [1, 40].
                int n = Mathf.Clamp(c.count, 1, 40);
                float secs = Mathf.Max(0.3f, c.duration);
                Vector3 g = MC_PFx.Ground(aim);
                // Meteors come from behind the caster and above: −forward × 0.5 plus up,
                // normalized.
                Vector3 skyDir = (-c.Forward * 0.5f + Up).normalized;
                MC_FxPlus.Glow(g + skyDir * 30f, new Color(1f, 0.3f, .1f, .6f), 30f, secs + 1f, false);
                MC_FxRework.Ring(g + Up * 0.06f, Up, fire, r, r, secs + .6f);

                // Launches are spaced evenly over secs, so secs 2 with 8 meteors gives one every
                // 0.25 s.
                float gap = secs / n;
                for (int i = 0; i < n; i++)
                {
                    // Each launch re-centers on the target while it is alive.
                    if (t != null && MC_PFx.Alive(t))
                        g = MC_PFx.Ground(t.mainRig.position);
                    List<DataHandler> foes = MC_AnimeKit.Foes(c, g, r);
                    // Even-numbered meteors land on a random foe when any are in range. Odd ones,
                    // or any meteor when no foes are in range, land at a random scatter within r.
                    Vector3 land = foes.Count > 0 && i % 2 == 0
                        ? MC_PFx.Ground(foes[UnityEngine.Random.Range(0, foes.Count)].mainRig.position)
                        : MC_PFx.Ground(g + Flat(UnityEngine.Random.insideUnitSphere) * UnityEngine.Random.Range(0f, r));
                    // Each meteor runs as its own coroutine, so rocks keep falling while later
                    // ones launch. The shower itself ends after its last gap, not when its rocks
                    // land.
                    R.StartCoroutine(Meteor(c, land, skyDir, fire));
                    yield return new WaitForSeconds(gap);
                }
            }
            static IEnumerator Meteor(MC_AbilityCtx c, Vector3 land, Vector3 skyDir, Color fire)
            {
                MC_FxPlus.Shockwave(land, 1.8f, 0.4f, fire, 0.4f); // the warning ring
                // The rock starts 28 units out along the sky direction, jittered a little per
                // meteor.
                Vector3 from = land + (skyDir + Flat(UnityEngine.Random.insideUnitSphere) * 0.2f).normalized * 28f;
                // the rock itself: a burning dark boulder
                GameObject rock = MC_Rocks.Make(from, UnityEngine.Random.Range(.6f, .9f), fire);
                MC_FxPlus.Flames(rock.transform, fire, 1f, 60f, 1.2f, .4f, .5f);
                MC_Vfx.Trail(rock.transform, fire, .8f, .4f, 1f);
                // The 2 s delayed destroy is a backstop. The loop also stops early if the rock is
                // already gone.
                UnityEngine.Object.Destroy(rock, 2f);
                // Every rock takes 0.4 s to fall, however far it travels.
                float t0 = Time.time, fall = 0.4f;
                while (rock != null && Time.time < t0 + fall)
                {
                    rock.transform.position = Vector3.Lerp(from, land, (Time.time - t0) / fall);
                    rock.transform.Rotate(400f * Time.deltaTime, 200f * Time.deltaTime, 0f);
                    yield return null;
                }
                // The rock is removed on landing. The explosion below fires at the landing point
                // even if the rock vanished early.
                if (rock != null)
                    UnityEngine.Object.Destroy(rock);
                MC_AnimeKit.Explode(c, land + Up * 0.3f, c.amount, 2.2f, 500f);
                Debris(land, new Color(.4f, .3f, .25f), 0.8f);
                MC_HeroFx.Crater(land, 1.4f, new Color(1f, .4f, .1f, .6f), -1f);
                MC_CamShake.Shake(0.12f, 0.15f);
            }

            // -------------------------- PHOENIX REBIRTH --------------------------
            // burning wings spread behind the unit
            static void FireWings(DataHandler d, Color col, float span, float life)
            {
                // Wings are rooted 0.5 above and 0.3 behind the rig, facing the way the rig faces.
                Vector3 root = d.mainRig.position + Up * 0.5f - d.mainRig.transform.forward * 0.3f;
                Vector3 side = Side(d.mainRig.transform.forward);
                // k takes the values −1 and +1 to mirror the wing to each side, with five feathers
                // per wing.
                for (int k = -1; k <= 1; k += 2)
                    for (int i = 0; i < 5; i++)
                    {
                        float f = i / 4f;
                        // The top feather (f 0) reaches span outward and 0.9 span up. The bottom
                        // one (f 1) reaches 0.8 span outward and droops to 0.2 span below the
                        // root.
                        Vector3 tip = root + side * k * span * (0.5f + 0.5f * (1f - f * 0.4f))
                                    + Up * span * (0.9f - f * 1.1f);
                        Vector3 mid = root + side * k * span * 0.45f + Up * span * (0.55f - f * 0.3f);
                        // Feathers alternate between the given color and FireCore, and narrow from
                        // 0.45 to 0.30.
                        Ribbon(new[] { root, mid, tip }, i % 2 == 0 ? col : FireCore, .45f - f * .15f, life);
                    }
            }

            internal static IEnumerator PhoenixRebirth(MC_AbilityCtx c)
            {
                Color fire = Col(c, new Color(1f, 0.5f, 0.1f));
                float r = Mathf.Max(1f, c.radius);
                // The phoenix charge uses 0.4, and the caster is rooted while it lasts.
                float charge = Charge(c, 0.4f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_FxPlus.Flames(c.data.mainRig.transform, fire, charge + .2f, 140f, CrossMax, .9f, .7f);
                    MC_FxPlus.Glow(c.Pos, fire, 3f, charge + .1f, false);
                    yield return Wait(charge);
                }
                // If the caster died during the charge, nothing else happens.
                if (!MC_PFx.Alive(c.data))
                    yield break;
                // The heal is amount percent of max health, clamped to [0, 100]. Amount 40 with a
                // max of 500 heals 200, and amount 150 heals the full max.
                MC_PFx.Heal(c.data, c.data.maxHealth * Mathf.Clamp(c.amount, 0f, 100f) / 100f); // rebirth
                MC_FxRework.FireNova(c.Feet, r, fire); // death fire and the flare of rebirth
                MC_FxPlus.Pillar(c.Feet, fire, 1.4f, 12f, 1f);
                MC_FxPlus.Glow(c.Pos, new Color(1f, 0.85f, 0.4f), 7f, .5f, true);
                MC_FxPlus.Shockwave(c.Feet, .3f, r * 1.3f, fire, .6f);
                MC_HeroFx.ImpactFrame(c.Pos, fire, 1f);
                MC_Feel.PlayWords("phoenix", new[] { "bird", "screech", "hawk", "eagle" }, c.Pos, 1f, 1f);
                MC_Feel.PlayHit(MC_Element.Fire, c.Pos, 1f);
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, r))
                {
                    // Foes within r take a fixed 30 damage, not scaled by amount, and a burn of at
                    // least 0.5 s.
                    Hurt(c, d, 30f, Flat(d.mainRig.position - c.Pos) * 8f, 3f);
                    MC_AnimeKit.Burn(c, d, 20f, Mathf.Max(0.5f, c.duration));
                }
                // wings keep beating for a couple of seconds, flame lifting the form
                for (int k = 0; k < 4 && MC_PFx.Alive(c.data); k++)
                {
                    // The span alternates between CrossMax and 2.2 across four beats 0.45 s apart,
                    // about 1.8 s in all. Each set of wings lives 0.55 s, overlapping the next by
                    // 0.1 s, and the beats stop early if the caster dies.
                    FireWings(c.data, fire, k % 2 == 0 ? CrossMax : 2.2f, .55f);
                    yield return new WaitForSeconds(0.45f);
                }
            }
        }
    }
}
