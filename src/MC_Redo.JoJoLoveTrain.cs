/*
 * Defines ability coroutines, each driven by an MC_AbilityCtx whose fields (Pos, Forward, Team,
 * radius, duration, amount, count) set where effects land, which team is affected and how long and
 * hard they act. Most of them resolve a preset through Own, summon it with Call, and steer it with
 * Anchor and Punch before the hit. They then spawn effects, pick units from MC_PFx.Units by team
 * and distance, and apply damage, holds or buffs. After each yield they check MC_PFx.Alive again
 * and stop early once the caster or a needed target is gone. Byakurai takes no id and summons
 * nothing, and its hit is instant.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JoJo
        {
            /// <summary>
            /// Protects the caster for secs, and also each living teammate within c.radius when B
            /// with key t1 passes. It then keeps dropping pillars around the caster until secs run
            /// out or the caster dies.
            /// </summary>
            internal static IEnumerator LoveTrain(MC_AbilityCtx c, string id)
            {
                MC_StandPreset preset = Own(c, id, "D4C", new Color(0.45f, 0.55f, 1f),
                    "Dojyaaan", "LOVE TRAIN!");
                Color light = MC_AnimeKit.Col(c, new Color(1f, 0.95f, 0.75f));
                // The floor keeps both the protection and the pillar loop from being zero length,
                // so a duration of 0 still gives 0.5 s.
                float secs = Mathf.Max(0.5f, c.duration);

                // (1) the stand comes out, then every ally in range is protected for the same time
                Call(c, preset, 1.1f, secs);
                yield return Wait(c, 0.3f);
                // The caster may have died during the wait, and then nobody is protected.
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_Banner.Show("LOVE TRAIN", light);
                MC_FxPlus.Pillar(c.Feet, light, 1.4f, 14f, 0.7f);
                MC_CombatHud.Flash(light, 0.3f, 0.2f);
                MC_Redo.Shockwave(c.Feet, light, Mathf.Max(2f, c.radius), 0.6f);
                foreach (DataHandler h in MC_PFx.Units())
                {
                    // Each unit in the scene is visited, and the team check alone keeps foes out.
                    if (!MC_PFx.Alive(h) || h.team != c.Team) continue;
                    // The caster skips both the B gate and the range test, so it is protected even
                    // when t1 is off.
                    if (h != c.data)
                    {
                        if (!B(c, id, "t1")) continue;
                        // The range test uses the raw c.radius, while the shockwave above uses at
                        // least 2. With a radius of 1, allies 1.5 away see the ring but get no
                        // protection.
                        if ((h.mainRig.position - c.Pos).magnitude > c.radius) continue;
                    }
                    MC_TimeStop.Protect(h, c.data, secs, 0, true);
                    // The shield is given the ally's rig transform as its last argument, so it is
                    // placed per ally rather than only at the caster.
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Shield(MC_PFx.Ground(h.mainRig.position),
                        1f, secs, new Color(light.r, light.g, light.b, 0.35f), null, h.mainRig.transform));
                    // The caster gets no beam, because a line from itself to itself would be
                    // empty.
                    if (h != c.data)
                        MC_FxPlus.Beam(new[] { c.Pos + Vector3.up, h.mainRig.position },
                            new Color(light.r, light.g, light.b, 0.6f), 0.12f, 0.5f, 0.7f);
                }
                // (2) pillars circling the user while it lasts
                float end = Time.time + secs;
                // The angle grows by 47 degrees every 0.12 s, so the pillars, 2.2 units out, don't
                // repeat a spot. After 8 steps the angle is 376, which is 16 degrees past the
                // first pillar.
                float ang = 0f;
                // The protections were given secs when they were applied, so they are not cut
                // short when this loop ends.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    ang += 47f;
                    MC_FxPlus.Pillar(MC_PFx.Ground(c.Pos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * 2.2f),
                        light, 0.3f, 7f, 0.6f);
                    yield return new WaitForSeconds(0.12f);
                }
            }

            /// <summary>
            /// Throws a volley of capsules in arcs at a point near the target. At the aim point it
            /// then leaves smoke, a poison effect and a zone that lasts secs.
            /// </summary>
            internal static IEnumerator PurpleHaze(MC_AbilityCtx c, string id)
            {
                MC_StandPreset preset = Own(c, id, "Purple Haze", new Color(0.7f, 0.3f, 1f),
                    "UBASHAAA", "UBASHAAA!");
                Color purple = MC_AnimeKit.Col(c, preset.Colour);
                // The aim leads the target by half a second of velocity, so a target moving at 4
                // units/s is aimed 2 units ahead. With no target in 25 units, the point is 6 units
                // in front of the caster.
                DataHandler target = MC_AnimeKit.Target(c, 25f);
                Vector3 at = MC_PFx.Ground(target != null
                    ? target.mainRig.position + target.mainRig.velocity * 0.5f
                    : c.Pos + c.Forward * 6f);
                // Keeps the cloud and the scatter from collapsing when radius is 0.
                float r = Mathf.Max(1f, c.radius);
                float secs = Mathf.Max(0.5f, c.duration);

                // Call comes first so the stand exists before it is placed between the caster and
                // the aim point, 0.8 along Flat of that offset.
                MC_Stand stand = Call(c, preset, 1.15f, 1.6f);
                if (stand != null) stand.Anchor(c.Pos + Flat(at - c.Pos) * 0.8f + Vector3.up * 0.2f, at);
                MC_Stands.Cry(c.Pos + Vector3.up * 2f, preset.Finisher, purple, 1.3f);
                yield return Ready(c, stand, purple, 0.3f);
                if (!MC_PFx.Alive(c.data)) yield break;

                // The capsule count is F for key o1, rounded and clamped to 1..12. So 3.6 gives 4,
                // 0 gives 1 and 20 gives 12.
                int caps = Mathf.Clamp(Mathf.RoundToInt(F(c, id, "o1")), 1, 12);
                Vector3[] from = new Vector3[caps], to = new Vector3[caps];
                GameObject[] balls = new GameObject[caps];
                for (int i = 0; i < caps; i++)
                {
                    // The second argument alternates between 0 and 1, so consecutive capsules
                    // start from different FistPos slots. Without a stand they all start 0.6 above
                    // the caster.
                    from[i] = stand != null ? stand.FistPos(i % 2) : c.Pos + Vector3.up * 0.6f;
                    // Each capsule lands within about 0.6 r of the aim point, in a random
                    // direction, 0.3 units up.
                    to[i] = at + Flat(Random.onUnitSphere) * Random.value * r * 0.6f
                        + Vector3.up * 0.3f;
                    balls[i] = MC_Vfx.Orb(purple, 0.18f, true);
                    if (stand != null) stand.Punch(from[i] + Flat(at - c.Pos) * 1.2f, i % 2, 0.1f);
                }
                // The flight takes 0.45 s, and every capsule shares the same clock so they land
                // together.
                float t0 = Time.time;
                float fly = 0.45f;
                while (Time.time < t0 + fly)
                {
                    // f runs from 0 toward 1. The sine term lifts each capsule into an arc that
                    // peaks 2 units up at f = 0.5 and drops back to its line at the end.
                    float f = (Time.time - t0) / fly;
                    for (int i = 0; i < caps; i++)
                        if (balls[i] != null)
                            balls[i].transform.position = Vector3.Lerp(from[i], to[i], f)
                                + Vector3.up * Mathf.Sin(f * Mathf.PI) * 2f;
                    yield return null;
                }
                // The landing glow and burst play at every landing spot, even where the orb was
                // already gone.
                for (int i = 0; i < caps; i++)
                {
                    if (balls[i] != null) Object.Destroy(balls[i]);
                    MC_FxPlus.Glow(to[i], purple, 1.2f, 0.3f, true);
                    MC_Vfx.Burst(to[i], new Color(0.9f, 0.9f, 1f), 10, 5f, 0.08f, 0.35f, 1f, 0.05f);
                }
                // the cloud where the capsules landed
                Vector3 n = MC_PFx.Ground(at);
                MC_Redo.Impact(n + Vector3.up * 0.5f, purple, r * 0.5f, MC_Redo.ImpactStyle.Dark);
                MC_FxRework.Smoke(n + Vector3.up * 0.6f, new Color(0.45f, 0.15f, 0.55f, 0.6f), secs, r * 0.8f, 45f);
                MC_FxRework.PoisonFx(n, r, secs, purple);
                // The zone takes its radius, lifetime, amount, team and owner from the context, so
                // it lasts as long as the smoke and poison effects made just above.
                MC_ZoneRunner.Create(n, r, secs, c.amount, 0f, null, null, c.Team, true, c.unit, purple);
                // Only the stand is dismissed here. The smoke, poison and zone were created with
                // secs and run on their own.
                yield return new WaitForSeconds(0.4f);
                if (stand != null) stand.Dismiss();
            }

            /// <summary>
            /// Charges, then stretches a beam of length len over about 0.1 s, hurting each foe the
            /// growing segment reaches once.
            /// </summary>
            internal static IEnumerator StarFinger(MC_AbilityCtx c, string id)
            {
                MC_StandPreset preset = Own(c, id, "Star Platinum", new Color(0.55f, 0.35f, 1f),
                    "ORA", "STAR FINGER!");
                Color purple = preset.Colour;
                // The beam is at least 2 long, and the target search reaches 3 farther so a target
                // just past the tip can still steer the aim.
                float len = Mathf.Max(2f, c.radius);
                DataHandler target = MC_AnimeKit.Target(c, len + 3f);
                Vector3 dir = MC_AnimeKit.AimDir(c, target);
                MC_Stand stand = Call(c, preset, 1.1f, 1.2f);

                if (stand != null) stand.Anchor(c.Pos + dir * 0.6f, c.Pos + dir * len);
                // During the charge the fist glow grows by 2 per second of charge from a size of
                // 0.5, redrawn every 0.04 s.
                float charge = MC_AnimeKit.Charge(c, 0.25f);
                float t0 = Time.time;
                while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
                {
                    MC_FxPlus.Glow(stand != null ? stand.FistPos(0) : c.Pos + dir * 0.8f + Vector3.up * 0.4f,
                        Color.white, 0.5f + (Time.time - t0) * 2f, 0.08f, true);
                    yield return new WaitForSeconds(0.04f);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                if (target != null)
                {
                    // Adds the unit direction to the target to the current aim and normalizes the
                    // sum, which gives the bisector of the two. If they are 90 degrees apart, the
                    // result is 45 degrees from each.
                    Vector3 pv = (target.mainRig.position - c.Pos).normalized + dir;
                    dir = pv.normalized;
                    dir = Flat(dir);
                }
                // The beam starts 0.4 up and 0.6 ahead of the caster, and its far end is exactly
                // len farther along dir.
                Vector3 from = c.Pos + Vector3.up * 0.4f + dir * 0.6f;
                Vector3 to = from + dir * len;
                if (stand != null) stand.Punch(to, 0, 0.25f);
                MC_Stands.Cry(c.Pos + Vector3.up * 2f, preset.Finisher, purple, 1.3f);
                // Both beams start with both points at from. The loop below moves only point 1,
                // which is how the beam appears to grow.
                MC_BeamAnim beam = MC_FxPlus.BeamPiece(new[] { from, from }, purple, 0.4f, 0.45f, 0.7f);
                MC_BeamAnim core = MC_FxPlus.BeamPiece(new[] { from, from }, Color.white, 0.12f, 0.4f, 0.7f);
                LineRenderer lr = beam != null ? beam.GetComponent<LineRenderer>() : null;
                LineRenderer lr2 = core != null ? core.GetComponent<LineRenderer>() : null;
                // The segment is tested again every frame, so this set makes sure a foe is hurt
                // only once per cast.
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                float grow = 0f;
                bool first = true;
                while (grow < 1f)
                {
                    // grow advances by deltaTime / 0.1, so the beam reaches full length in about
                    // 0.1 s, 6 frames at 60 fps. The Min makes the last frame land exactly on to
                    // and ends the loop.
                    grow = Mathf.Min(1f, grow + Time.deltaTime / 0.1f);
                    Vector3 tip = Vector3.Lerp(from, to, grow);
                    if (lr != null) lr.SetPosition(1, tip);
                    if (lr2 != null) lr2.SetPosition(1, tip);
                    foreach (DataHandler h in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(h) || h.team == c.Team || hit.Contains(h)) continue;
                        // A foe counts as hit when its rig is within 0.9 of the segment from the
                        // start to the current tip.
                        if (MC_AnimeKit.SegDist(h.mainRig.position, from, tip) > 0.9f) continue;
                        hit.Add(h);
                        MC_AnimeKit.Hurt(c, h, c.amount, dir * 10f, 2f);
                        MC_Redo.Impact(h.mainRig.position, purple, 1.2f, MC_Redo.ImpactStyle.Pierce);
                        // Only the first hit of the cast triggers the hit stop and the impact
                        // frame, so several hits in one frame don't stack pauses.
                        if (first)
                        {
                            first = false;
                            MC_Vfx.HitStop(0.08f);
                            MC_HeroFx.ImpactFrame(h.mainRig.position, purple, 0.7f);
                        }
                    }
                    yield return null;
                }
                MC_FxPlus.Glow(to, purple, 2.2f, 0.3f, true);
                yield return new WaitForSeconds(0.3f);
                if (stand != null) stand.Dismiss();
            }

            /// <summary>
            /// Threads the nearest foes, holds and hurts them for secs while the net is drawn, and
            /// optionally reels them in and smashes one.
            /// </summary>
            internal static IEnumerator StringNet(MC_AbilityCtx c, string id)
            {
                MC_StandPreset preset = Own(c, id, "Stone Free", new Color(0.55f, 0.75f, 1f),
                    "ORA", "ORAAA!");
                Color thread = preset.Colour;
                // Takes up to count foes, clamped to 1..8, within at least 3 units.
                List<DataHandler> foes = MC_AnimeKit.NearestFoes(c,
                    Mathf.Clamp(c.count, 1, 8), Mathf.Max(3f, c.radius));
                // With no foes the cast ends before anything is summoned.
                if (foes.Count == 0) yield break;
                float secs = Mathf.Max(0.3f, c.duration);
                // The last argument is secs + 1.5, longer than the hold window.
                MC_Stand stand = Call(c, preset, 1.0f, secs + 1.5f);

                // (1) the threads come out
                float reach = 0f;
                while (reach < 1f && MC_PFx.Alive(c.data))
                {
                    // reach fills in about 0.2 s. The thread end is clamped to 1 because the last
                    // frame can push reach past it.
                    reach += Time.deltaTime / 0.2f;
                    foreach (DataHandler f in foes)
                    {
                        if (!MC_PFx.Alive(f)) continue;
                        // The beams are short-lived and made again every frame. The end point
                        // slides from the caster toward the foe, and the phase is based on
                        // Time.time so the wave moves.
                        MC_FxPlus.Beam(Wavy(c.Pos + Vector3.up * 0.4f,
                            Vector3.Lerp(c.Pos, f.mainRig.position, Mathf.Clamp01(reach)),
                            0.15f, 2f, 8, Time.time * 10f), thread, 0.05f, 0.05f, 0.7f);
                    }
                    yield return null;
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // (2) the net lands - every caught foe is held and hurt
                foreach (DataHandler f in foes)
                {
                    if (!MC_PFx.Alive(f)) continue;
                    // The hold lasts until an absolute time, Time.time + secs, under the key
                    // stonefree.
                    MC_Freeze.HoldUnit(f, "stonefree", Time.time + secs);
                    // The hit uses zero force and zero of the last argument, so the held foe is
                    // not pushed off.
                    MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f);
                    MC_FxPlus.Glow(f.mainRig.position, thread, 1.4f, 0.25f, true);
                }
                float end = Time.time + secs;
                // Every 0.1 s this draws a thread from the caster to each living foe and a ring at
                // a random height on it.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    Vector3 core = c.Pos + Vector3.up * 0.4f;
                    for (int i = 0; i < foes.Count; i++)
                    {
                        if (!MC_PFx.Alive(foes[i])) continue;
                        Vector3 p = foes[i].mainRig.position;
                        MC_FxPlus.Beam(new[] { core, p }, thread, 0.04f, 0.12f, 0.7f);
                        MC_FxRework.Ring(p + Vector3.up * Random.Range(-0.4f, 0.5f), Vector3.up,
                            thread, 0.55f, 0.45f, 0.12f);
                        // j starts after i, so each pair is linked only once. Four living foes
                        // give 6 links.
                        for (int j = i + 1; j < foes.Count; j++)
                            if (MC_PFx.Alive(foes[j]))
                                MC_FxPlus.Beam(new[] { p, foes[j].mainRig.position },
                                    new Color(0.7f, 0.85f, 1f, 0.7f), 0.03f, 0.12f, 0.7f);
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                // (3) the threads go taut and reel each foe in;
                // (4) the first one that comes in close is smashed.
                if (!B(c, id, "t1") || !MC_PFx.Alive(c.data))
                {
                    if (stand != null) stand.Dismiss();
                    yield break;
                }
                foreach (DataHandler f in foes)
                {
                    if (!MC_PFx.Alive(f)) continue;
                    Vector3 toMe = c.Pos - f.mainRig.position;
                    // The pull grows by 3 per unit of distance, capped at 22, plus a fixed 3
                    // upward. A foe 5 away gets 15, and one 10 away gets 22.
                    MC_UnitOps.Impulse(f, toMe.normalized * Mathf.Min(22f, toMe.magnitude * 3f)
                        + Vector3.up * 3f);
                    MC_FxPlus.Beam(new[] { c.Pos, f.mainRig.position }, thread, 0.06f, 0.3f, 0.7f);
                }
                yield return new WaitForSeconds(0.3f);
                foreach (DataHandler f in foes)
                {
                    if (!MC_PFx.Alive(f)) continue;
                    // Only foes that came within 3 units in the 0.3 s are eligible. The break
                    // means at most one foe, the first in list order, is smashed.
                    if ((f.mainRig.position - c.Pos).magnitude < 3f)
                    {
                        Smash(c, stand, preset, f, c.amount,
                            8f, false, MC_Redo.ImpactStyle.Blunt);
                        break;
                    }
                }
                yield return new WaitForSeconds(0.3f);
                if (stand != null) stand.Dismiss();
            }

            /// <summary>
            /// Needs a target within max(3, radius) before anything is summoned. It then wipes the
            /// space up to that target, optionally pulls it next to the caster, and hurts and pins
            /// it.
            /// </summary>
            internal static IEnumerator TheHand(MC_AbilityCtx c, string id)
            {
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (target == null) yield break;
                MC_StandPreset preset = Own(c, id, "The Hand", new Color(0.35f, 0.5f, 1f),
                    "ORA", "ZA HANDO!");
                Color blue = preset.Colour;
                MC_Stand stand = Call(c, preset, 1.1f, 1.4f);
                // This direction only places the stand. It is worked out again after the wait,
                // since the target may have moved.
                Vector3 d = Flat(target.mainRig.position - c.Pos);
                if (stand != null) stand.Anchor(c.Pos + d * 0.6f, target.mainRig.position);
                yield return Ready(c, stand, blue, 0.25f);
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data)) yield break;
                // (1) the swing toward the target
                Vector3 p0 = c.Pos;
                Vector3 p1 = target.mainRig.position;
                d = Flat(p1 - p0);
                Vector3 side = Vector3.Cross(Vector3.up, d);
                if (stand != null) stand.Punch(p0 + d * 2f + side * 0.6f, 1, 0.2f);
                MC_Stands.Cry(c.Pos + Vector3.up * 2f, preset.Finisher, blue, 1.2f);
                // (2) the swipe erases the space up to the target
                MC_Redo.Slash(c.Pos + d * 1.4f + Vector3.up * 0.3f,
                    d, blue, 1.8f, MC_Redo.SlashStyle.Crescent);
                Vector3 top = c.Pos + d * 1.5f + Vector3.up * 0.3f;
                MC_FxPlus.Beam(new[] { top, p1 + Vector3.up * 0.3f },
                    new Color(0f, 0f, 0.02f, 0.95f), 0.6f, 0.9f, 0.7f);
                MC_FxPlus.Beam(new[] { top + side * 0.32f, p1 + side * 0.32f + Vector3.up * 0.3f },
                    blue, 0.08f, 0.6f, 0.7f);
                MC_FxPlus.Beam(new[] { top - side * 0.32f, p1 - side * 0.32f + Vector3.up * 0.3f },
                    blue, 0.08f, 0.6f, 0.7f);
                // The sphere scales from 2.2 down to 0.1 at the target, which is why from and to
                // are set right after it is made.
                MC_FxAnim erase = MC_FxPlus.Piece("MC_HandErase", MC_Stands.Sphere,
                    MC_FxPlus.GlowTex, new Color(0f, 0f, 0.03f, 0.9f), p1,
                    Quaternion.identity, 0.35f);
                erase.from = Vector3.one * 2.2f;
                erase.to = Vector3.one * 0.1f;
                MC_FxPlus.Shockwave(MC_PFx.Ground(p1), 2f, 0.2f, blue, 0.3f);
                // (3) optionally the target is pulled in front of the user, then hurt and stunned
                if (B(c, id, "t1"))
                {
                    MC_UnitOps.Teleport(target, (c.Pos + d * 1.4f) - p1);
                    MC_FxPlus.Glow(c.Pos + d * 1.4f, blue, 2.5f, 0.3f, true);
                }
                // The hit, the 0.6 s pin and the text apply whether or not the pull happened.
                MC_Vfx.HitStop(0.06f);
                MC_AnimeKit.Hurt(c, target, c.amount, Vector3.zero, 0.5f);
                Pin(target, "mc_hand_stun", 0.6f);
                MC_FloatText.Show(target.mainRig.transform, "ERASED", blue);
                yield return new WaitForSeconds(0.4f);
                if (stand != null) stand.Dismiss();
            }

            /// <summary>
            /// Needs a target. It charges a nail, flies it at the target, and then spins it there,
            /// hurting on a fixed tick.
            /// </summary>
            internal static IEnumerator Tusk(MC_AbilityCtx c, string id)
            {
                MC_StandPreset preset = Own(c, id, "Tusk Act 4", new Color(1f, 0.75f, 0.85f),
                    "ORA", "ORA ORA!");
                Color gold = MC_AnimeKit.Col(c, new Color(1f, 0.8f, 0.3f));
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (target == null) yield break;
                MC_Stand stand = Call(c, preset, 1.0f, 1.4f);
                // (1) charge the nail
                float charge = MC_AnimeKit.Charge(c, 0.3f);
                float t0 = Time.time;
                while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
                {
                    // The charge rings follow HandPos every 0.04 s, so they track the caster while
                    // it moves.
                    MC_FxRework.Ring(HandPos(c), c.Forward, gold, 0.5f, 0.15f, 0.12f);
                    yield return new WaitForSeconds(0.04f);
                }
                if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(target)) yield break;
                if (stand != null) stand.Punch(target.mainRig.position, 0, 0.12f);
                // (2) the nail flies at the target
                GameObject nail = MC_Vfx.Orb(gold, 0.25f, true);
                MC_FxSwirl.Make(nail.transform, gold, 0.3f, 0.3f, 3f, 3, 1600f);
                bool arrived = false;
                // hit defaults to the target's position. The callback replaces it with the point
                // the nail reached and sets arrived.
                Vector3 hit = target.mainRig.position;
                yield return MC_AnimeKit.Fly(c, nail, HandPos(c), target,
                    c.Pos + c.Forward * 20f, 34f, delegate(Vector3 at) { arrived = true; hit = at; },
                    false, 0f, 40f);
                // If Fly finishes without the callback, or the target died in flight, there is no
                // drill.
                if (!arrived || !MC_PFx.Alive(target)) yield break;
                MC_Redo.Impact(hit, gold, 1.3f, MC_Redo.ImpactStyle.Pierce);
                // (3) the spin drills at the struck spot (or follows the target), hurting each tick
                float e = Mathf.Max(0.5f, c.duration);
                bool follow = B(c, id, "t1");
                // With t1 the swirl is given the target's transform. Without it the swirl is given
                // null and the struck spot.
                MC_FxSwirl.Make(follow ? target.mainRig.transform : null, gold, 1.1f, 0.4f, e, 6, 1400f, hit).spiral = true;
                MC_FloatText.Show(target.mainRig.transform, "INFINITE ROTATION", gold);
                float end = Time.time + e;
                float tick = 0.25f;
                float ang = 0f;
                while (Time.time < end && MC_PFx.Alive(target))
                {
                    Vector3 at3 = target.mainRig.position;
                    // Without follow, the drill ends once the target is more than 2.5 units from
                    // the struck spot.
                    if (!follow && (at3 - hit).magnitude > 2.5f) break;   // shook off
                    Vector3 spot = follow ? at3 : hit;
                    ang += 50f;
                    MC_FxAnim rot = MC_FxPlus.Piece("MC_TuskSpin", MC_FxPlus.Quad,
                        MC_FxPlus.RingTex, gold, spot, Quaternion.Euler(90f, ang, 0f), 0.3f);
                    rot.from = Vector3.one * 2.4f;
                    rot.to = Vector3.one * 0.4f;
                    rot.spin = 720f;
                    MC_FxPlus.Streaks(spot, gold, 6, 6f, 0.25f, 0.06f, 0f);
                    // Each tick deals amount × 0.25. With e = 2 the ticks fall at 0, 0.25 … 1.75,
                    // so 8 ticks deal 2 × amount in total.
                    MC_AnimeKit.Hurt(c, target, c.amount * tick);
                    MC_TimedBuff target_ = MC_TimedBuff.For(target);
                    // The buff is set again every tick, and its last argument (0.3) is longer than
                    // the 0.25 s tick.
                    target_?.Set("mc_tusk", 0.3f, -0.5f, 0f, 0.3f);
                    yield return new WaitForSeconds(tick);
                }
            }

            /// <summary>
            /// Needs a target within max(2, radius). It strikes at the neck, then silences, slows
            /// and pins the target, and a disc drifts to the caster's side.
            /// </summary>
            internal static IEnumerator Whitesnake(MC_AbilityCtx c, string id)
            {
                DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
                if (target == null) yield break;
                MC_StandPreset preset = Own(c, id, "Whitesnake", new Color(0.85f, 0.85f, 0.95f),
                    "...", "YOUR DISC IS MINE.");
                Color white = preset.Colour;
                MC_Stand stand = Call(c, preset, 1.1f, 1.6f);
                // the strike goes for the neck, the stand on the throw line
                Vector3 neck = target.head != null
                    ? target.head.position : target.mainRig.position + Vector3.up * 0.8f;
                if (stand != null) stand.Anchor(target.mainRig.position
                    - Flat(target.mainRig.position - c.Pos) * 1f, neck);
                MC_Redo.Streak(c.Pos + Vector3.up * 0.5f, target.mainRig.position, white, 0.4f);
                yield return Wait(c, 0.25f);
                // The unit check comes before GetComponent below, which needs target.unit.
                if (!MC_PFx.Alive(target) || !MC_PFx.Alive(c.data) || target.unit == null) yield break;
                // The neck is found again after the wait, so the punch lands where the target is
                // now.
                neck = target.head != null
                    ? target.head.position : target.mainRig.position + Vector3.up * 0.8f;
                if (stand != null) stand.Punch(neck, 0, 0.35f);
                MC_Vfx.HitStop(0.06f);
                MC_FxPlus.Glow(neck, Color.white, 2.5f, 0.25f, true);
                MC_FxRework.Ring(neck, Flat(c.Pos - neck), white, 0.2f, 1.4f, 0.3f);
                MC_FxPlus.Puffs(target.mainRig.transform, new Color(0.9f, 0.9f, 1f, 0.5f), 1f, 20f, 0.6f, 1f);
                // (1) silenced, slowed and stunned for the window
                float secs = Mathf.Max(0.5f, c.duration);
                // An existing component is reused, so casting again resets its until time instead
                // of adding a second one.
                MC_Silenced silence = target.unit.GetComponent<MC_Silenced>()
                                      ?? target.unit.gameObject.AddComponent<MC_Silenced>();
                silence.until = Time.time + secs;
                MC_TimedBuff velDisc = MC_TimedBuff.For(target);
                velDisc?.Set("mc_disc", 0.85f, -0.5f, 0f, secs);
                // The pin length comes from F for key o1, not from secs.
                Pin(target, "mc_stun", F(c, id, "o1"));
                MC_FloatText.Show(target.mainRig.transform, "DISC STOLEN", white);
                // (2) the stolen disc floats over to the user's side
                GameObject disc = MC_FxRework.Disc(white, 0.4f);
                disc.transform.position = neck;
                // The disc follows for at most 6 s, even when secs is longer.
                float end = Time.time + Mathf.Min(secs, 6f);
                float spin = 0f;
                while (Time.time < end && disc != null && MC_PFx.Alive(c.data))
                {
                    spin += 180f * Time.deltaTime;
                    Vector3 want = c.Pos + Vector3.up * 1.6f + Vector3.Cross(Vector3.up, c.Forward) * 0.5f;
                    // Each frame closes a deltaTime × 4 share of the gap, so the disc eases toward
                    // a point 1.6 up and 0.5 to the side, and it keeps following as the caster
                    // moves.
                    disc.transform.position = Vector3.Lerp(disc.transform.position, want, Time.deltaTime * 4f);
                    disc.transform.rotation = Quaternion.Euler(0f, spin, 75f);
                    yield return null;
                }
                // The null check covers a disc destroyed elsewhere while it followed.
                if (disc != null)
                {
                    MC_FxPlus.Glow(disc.transform.position, white, 1f, 0.25f, false);
                    Object.Destroy(disc);
                }
                if (stand != null) stand.Dismiss();
            }

            /// <summary>
            /// Charges lightning at the hand, then fires one instant bolt of at least 5 units and
            /// hurts every foe near it.
            /// </summary>
            internal static IEnumerator Byakurai(MC_AbilityCtx c)
            {
                Color white = MC_AnimeKit.Col(c, new Color(0.9f, 0.95f, 1f));
                Color blue = new Color(0.6f, 0.75f, 1f);
                float len = Mathf.Max(5f, c.radius);
                float charge = MC_AnimeKit.Charge(c, 0.2f);
                float t0 = Time.time;
                while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
                {
                    Vector3 hand = HandPos(c);
                    MC_FxPlus.Glow(hand, white, 0.4f + (Time.time - t0) * 3f, 0.06f, true);
                    // Each 0.04 s a short arc is drawn from a random point near the hand into the
                    // hand. The glow grows by 3 per second of charge.
                    MC_Vfx.Lightning(hand + Rnd(0.5f), hand, blue, 0.03f, 0.08f, 4, 0.2f);
                    yield return new WaitForSeconds(0.04f);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // The target is chosen after the charge, so it reflects where units are at the
                // moment of firing.
                DataHandler target = MC_AnimeKit.Target(c, len + 5f);
                Vector3 from = HandPos(c);
                // The aim leads the target by 0.05 s of velocity. With no target it goes straight
                // along Forward.
                Vector3 dir = (target != null
                    ? (target.mainRig.position + target.mainRig.velocity * 0.05f) - from
                    : c.Forward).normalized;
                Vector3 end = from + dir * len;
                RaycastHit rh;
                // Only the Map layer can stop the bolt. Foes past the wall fall outside the
                // shorter segment unless they are within 0.9 of its end.
                if (Physics.Raycast(from, dir, out rh, len, LayerMask.GetMask("Map")))
                    end = rh.point;
                MC_Redo.Bolt(from, end, white, 0.3f);
                MC_Redo.Bolt(from, end, blue, 0.1f);
                MC_FxPlus.Beam(new[] { from, end }, Color.white, 0.12f, 0.2f, 0.7f);
                MC_Vfx.Flash(from, white, 10f, 6f, 0.15f);
                MC_FxPlus.Glow(from, Color.white, 1.4f, 0.15f, true);
                MC_Redo.Impact(end, white, 1f, MC_Redo.ImpactStyle.Pierce);
                bool first = true;
                foreach (DataHandler h in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(h) || h.team == c.Team) continue;
                    // Every foe within 0.9 of the segment is hurt in this single pass, and there
                    // is no per-frame test.
                    if (MC_AnimeKit.SegDist(h.mainRig.position, from, end) > 0.9f) continue;
                    MC_AnimeKit.Hurt(c, h, c.amount, dir * 4f, 0.5f);
                    MC_Redo.Impact(h.mainRig.position, white, 1.1f, MC_Redo.ImpactStyle.Pierce);
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(h.mainRig.transform, white, 0.4f, 0.08f, 0.6f));
                    // The hit stop plays only for the first foe hit.
                    if (first) { first = false; MC_Vfx.HitStop(0.05f); }
                }
            }
        }
    }
}
