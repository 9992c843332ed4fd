/*
 * Six coroutine moves that share per-unit timing dictionaries with the rest of the partial class.
 * Monowire sweeps an arc in front of the caster and marks each enemy it crosses in cut, which
 * Defence reads to raise damage taken for 5 s. Overclock records an end time in overclock, pays
 * c.amount of self-damage each second and cuts cooldowns every half second. Skeleton sets skeleton
 * and skeletonLen, runs Field every frame while the form lasts and calls Expel when it ends. Well
 * records its victims in well with a hold time, and Crush doubles damage on anyone Held and
 * removes them from well.
 */
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_DavidPlay
    {
        static System.Collections.IEnumerator Monowire(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Reach is clamped to 3–12 m and scaled by the square root of size: radius 6 at size 4
            // gives 12 m.
            float reach = Mathf.Clamp(c.radius, 3f, 12f) * Mathf.Sqrt(size);

            DataHandler unused;
            // fwd is the sweep's centre line, fixed for the whole move even if the caster turns.
            Vector3 fwd = MC_MightPlay.Aim(c, reach + 3f, out unused, true);
            // The pose lasts wind plus sweep plus 0.25 s of recovery, 0.68 s in all.
            float wind = 0.15f, sweep = 0.28f;
            MC_MightPlay.Pose(d, "DavWire", wind + sweep + 0.25f,
                K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.6f, 0.3f, -0.25f), 1f).At(MC_Pose.Limb.ArmL, GuardL, 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0.08f, 0, -0.04f), 0.5f),
                K(0.22f).At(MC_Pose.Limb.ArmR, new Vector3(0.62f, 0.32f, -0.3f), 1f).At(MC_Pose.Limb.ArmL, GuardL, 0.6f),
                K(0.62f).At(MC_Pose.Limb.ArmR, new Vector3(-0.6f, 0.25f, 0.45f), 1f)
                    .At(MC_Pose.Limb.ArmL, new Vector3(-0.1f, 0.1f, -0.2f), 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(-0.1f, 0, 0.1f), 0.6f),
                K(1f).At(MC_Pose.Limb.ArmR, GuardR, 0.5f).At(MC_Pose.Limb.ArmL, GuardL, 0.5f));

            // wind-up: the wire hangs from the fist, a glow in the hand
            float t0 = Time.time;
            // The wind-up ends early if the caster dies, and the sweep loop then does nothing
            // either.
            while (Time.time < t0 + wind && MC_PFx.Alive(d))
            {
                Vector3 hand = MC_MightPlay.Hand(d, true, fwd);
                MC_FxPlus.Beam(new Vector3[] { hand, hand + Vector3.down * 0.4f + fwd * 0.2f, hand + Vector3.down * 0.7f - fwd * 0.1f }, Wire, 0.03f, 0.05f, 0.7f);
                MC_FxPlus.Glow(hand, Wire, 0.4f, 0.05f, false);
                yield return null;
            }

            // The sweep. Cuts are judged along the plane of the wire at that angle, so it matches what you see.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            t0 = Time.time;
            // The damage pass runs before the k check, so the final angle of 115 degrees is still
            // tested on the last frame before the loop breaks.
            while (MC_PFx.Alive(d))
            {
                float k = Mathf.Clamp01((Time.time - t0) / sweep);
                // Over sweep seconds, the angle runs from -115 to 115 degrees about world up,
                // relative to fwd.
                float span = Mathf.Lerp(-115f, 115f, k);
                Vector3 hand = MC_MightPlay.Hand(d, true, fwd);

                // the wire: the length of it behind the head, lagged and dipped
                Vector3[] pts = new Vector3[9];
                for (int i = 0; i < pts.Length; i++)
                {
                    // back goes from 0 to 1 along the wire. Point 0 sits at the hand, and point 8
                    // sits at full reach from the chest, 35 degrees behind the current angle and
                    // 0.2 m low. A sine lift peaks at 0.25 m midway.
                    float back = (float)i / (pts.Length - 1);
                    Vector3 dir = Quaternion.AngleAxis(span - back * 35f, Vector3.up) * fwd;
                    pts[i] = Vector3.Lerp(hand, Chest(d) + dir * reach + Vector3.down * 0.2f, back)
                           + Vector3.up * Mathf.Sin(back * Mathf.PI) * 0.25f;
                }
                MC_FxPlus.Beam(pts, Wire, 0.06f, 0.12f, 0.7f);
                MC_FxPlus.Beam(pts, MC_MightPlay.A(Yellow, 0.6f), 0.02f, 0.08f, 0.7f);

                // Cuts use the unlagged current angle, not the trailing wire points.
                Vector3 plane = Quaternion.AngleAxis(span, Vector3.up) * fwd;
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, d.mainRig.position, reach + 0.5f))
                {
                    // An enemy counts when j, the Flat of its offset with plane as the second
                    // argument, lies within 30 degrees of the current sweep direction.
                    Vector3 j = MC_MightPlay.Flat(foe.mainRig.position - d.mainRig.position, plane);
                    // hit keeps each enemy to one cut per sweep, however many frames it stays in
                    // the band.
                    if (hit.Contains(foe) || Vector3.Angle(j, plane) > 30f) continue;

                    hit.Add(foe);
                    MC_AnimeKit.Hurt(c, foe, c.amount, j * 6f, 1f);
                    // Burn takes 8% of amount for 3 s, and the bleed takes 6% for duration, at
                    // least 1 s.
                    MC_AnimeKit.Burn(c, foe, c.amount * 0.08f, 3f);
                    R.StartCoroutine(MC_Kits4.Bleed(c, foe, c.amount * 0.06f, Mathf.Max(1f, c.duration)));
                    // Marks the enemy for 5 s; Defence multiplies its damage taken by 1.3 until
                    // then.
                    cut[foe] = Time.time + 5f;

                    MC_FxStyle.Impact(Chest(foe), Wire, 0.8f, plane, MC_FxStyle.Family.Lightning);
                    MC_FxPlus.Streaks(Chest(foe), Wire, 8, 8f, 0.3f, 0.04f, 0.8f);
                    MC_FloatText.Show(foe.mainRig.transform, "CUT", Wire);
                }
                if (k >= 1f) break;
                yield return null;
            }

            // Nothing more is drawn if the caster died; hit stop and shake only follow when at
            // least one enemy was cut.
            if (!MC_PFx.Alive(d)) yield break;
            MC_FxStyle.Slash(Chest(d), fwd, Vector3.up, reach, 230f, Wire, 0.35f, -1, MC_FxStyle.Family.Lightning);
            if (hit.Count > 0) { MC_Vfx.HitStop(0.05f); if (player) MC_CamShake.Shake(0.15f, 0.2f); }
        }

        static System.Collections.IEnumerator Overclock(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            // Duration is clamped to 2–20 s and also drives the buff, spine, screen effect and
            // tint lengths.
            float secs = Mathf.Clamp(c.duration, 2f, 20f);
            float until = Time.time + secs;

            // The entry is removed after the loop, whether it ended on time or on the caster's
            // death.
            overclock[d] = until;
            MC_TimedBuff.For(d)?.Set("mc_dav_overclock", 1.3f, 0.5f, 0f, secs);        // faster swings, quicker reloads
            MC_Banner.Show("IMMUNOSUPPRESSANT", Laser);
            MC_FxPlus.Glow(Chest(d), Laser, 2f, 0.2f, true);
            MC_FxStyle.Shockwave(MC_PFx.Ground(d.mainRig.position), Laser, 3f, 0.4f, MC_FxStyle.Family.Cyber);
            MC_DavidBody.Spine(d, secs);
            if (player) { MC_SandeScreen.Show(secs, true); MC_CamShake.Shake(0.2f, 0.3f); }
            if (d.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(d.unit, Laser, secs, 0.35f, 6f, 0.3f));

            // The timers step by fixed amounts, so a late frame does not shift the cadence, though
            // each frame handles at most one step of each.
            float nextTick = Time.time + 1f, nextCd = Time.time + 0.5f;
            while (Time.time < until && MC_PFx.Alive(d))
            {
                // An 8 s run cuts cooldowns at 0.5 s through 7.5 s, 15 times, since the loop stops
                // at 8 s.
                if (Time.time >= nextCd) { nextCd += 0.5f; c.host?.ReduceCooldowns(0.5f); }    // cooldowns at double speed

                if (Time.time >= nextTick)
                {
                    // Self-damage of c.amount, floored at zero, lands each second: an 8 s run with
                    // 6 ticks at 1 s through 7 s, 42 in all.
                    nextTick += 1f;
                    // The side effect: the suppressants cost something every second.
                    MC_PFx.Damage(d, Mathf.Max(0f, c.amount), Vector3.zero, null);
                    // Three sparks per tick around the chest, the first in magenta.
                    for (int b = 0; b < 3; b++)
                    {
                        Vector3 p = Chest(d) + UnityEngine.Random.insideUnitSphere * 0.5f;
                        MC_FxStyle.Lightning(p, p + UnityEngine.Random.onUnitSphere * 0.6f, b == 0 ? Magenta : Laser, 0.03f, MC_FxStyle.Family.Cyber);
                    }
                }
                yield return null;
            }
            overclock.Remove(d);
        }

        // ===================== Cyberskeleton =====================

        static System.Collections.IEnumerator Skeleton(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            // A second cast while the form is still active ends at once without changing anything.
            if (InSkeleton(d)) yield break;

            bool player = Player(c);
            float size = Size(d);
            // The form lasts 5–60 s.
            float secs = Mathf.Clamp(c.duration, 5f, 60f);

            MC_AnimeKit.Root(c, 0.9f);
            MC_StayUpright.For(d, 1.2f);

            // A short pose: arms out to shoulder height while the frame unfolds.
            MC_MightPlay.Pose(d, "DavSkeleton", 1.0f,
                K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.5f, 0.1f, 0.1f), 1f)
                    .At(MC_Pose.Limb.ArmL, new Vector3(-0.5f, 0.1f, 0.1f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, 0.05f, -0.08f), 0.5f),
                K(0.7f).At(MC_Pose.Limb.ArmR, new Vector3(0.65f, 0.45f, 0), 1f)
                    .At(MC_Pose.Limb.ArmL, new Vector3(-0.65f, 0.45f, 0), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, 0.08f, -0.1f), 0.5f),
                K(1f).At(MC_Pose.Limb.ArmR, GuardR, 0.5f).At(MC_Pose.Limb.ArmL, GuardL, 0.5f));
            // lift off
            MC_MightPlay.Push(d, Vector3.up * 4f);
            MC_DavidBody.Spine(d, 1.5f);

            // Scanner sweep while the frame finishes unfolding.
            float t0 = Time.time;
            int i = 0;
            // The scanner runs for 0.8 s and spawns a ring and spark every third frame, so how
            // many appear depends on frame rate.
            while (Time.time < t0 + 0.8f && MC_PFx.Alive(d))
            {
                if (i % 3 == 0)
                {
                    Vector3 at = Chest(d);
                    // Only multiples of 3 reach here, so i % 2 alternates the ring between violet
                    // and cyan on each spawn.
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, at + UnityEngine.Random.insideUnitSphere * 0.4f,
                                   UnityEngine.Random.rotation, Vector3.one * 3.5f * size, Vector3.one * 0.6f * size, 0.25f,
                                   MC_MightPlay.A(i % 2 == 0 ? Violet : Cyan, 0.8f));
                    Emp(at, 0.9f * size, 1);
                }
                i++;
                yield return null;
            }
            // Death during the unfold ends the move before any form state is written, so nothing
            // needs undoing.
            if (!MC_PFx.Alive(d)) yield break;

            // The frame locks on.
            float until = Time.time + secs;
            // skeleton holds the end time and skeletonLen the full length; Tiles uses both for the
            // remaining fraction, and InSkeleton compares the end time with now.
            skeleton[d] = until;
            skeletonLen[d] = secs;
            // formUntil is only ever pushed later here, never earlier.
            if (c.host != null) c.host.formUntil = Mathf.Max(c.host.formUntil, until);

            MC_Banner.Show("ARASAKA CYBERSKELETON", Violet);
            MC_Vfx.Flash(Chest(d), Violet, 12f, 5f, 0.3f);
            MC_FxStyle.Shockwave(MC_PFx.Ground(d.mainRig.position), Violet, 5f * size, 0.5f, MC_FxStyle.Family.Cyber);
            MC_HeroFx.ImpactFrame(Chest(d), Violet, 0.8f);
            if (player) { MC_CamShake.Shake(0.35f, 0.4f); MC_CamShake.FovPunch(6f, 0.4f); }

            // ---------- the power boost and the walking magnetic field ----------
            // A timed buff for the whole form, and he stays upright while it lasts.
            MC_TimedBuff.For(d)?.Set("mc_dav_skeleton", 1.15f, 0.3f, 0.35f, secs);
            // Upright is held for the whole form length.
            MC_StayUpright.For(d, secs);

            // Thruster rings pulsing under his feet and at his shoulders, coils along his arms and back.
            float seed = UnityEngine.Random.value * 5f;
            // Starting at zero makes the coils draw on the first frame.
            float nextFrame = 0f;
            while (Time.time < until && MC_PFx.Alive(d))
            {
                float now = Time.time;
                // until - secs is the start time, so life fades in over 0.3 s and out over the
                // last 0.5 s: 0.25 s before the end it is 0.5.
                float life = Mathf.Clamp01(Mathf.Min((now - (until - secs)) / 0.3f, (until - now) / 0.5f));

                Vector3 hips = d.mainRig.position;
                // Falls back to the main rig transform when there is no torso.
                Transform torso = d.torso != null ? d.torso : d.mainRig.transform;
                Vector3 feet = hips - Vector3.up * 0.75f * size;

                // the walking motors: two counter rings under the feet, one ring at each shoulder
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ring, feet, Quaternion.Euler(0, now * 300f, 0),
                                  Vector3.one * 1.1f * size, MC_MightPlay.A(Violet, 0.75f), life, seed);
                // A second, smaller ring 0.15 m lower spins the opposite way at 380 degrees per
                // second.
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ring, feet - Vector3.up * 0.15f, Quaternion.Euler(0, -now * 380f, 0),
                                  Vector3.one * 0.75f * size, MC_MightPlay.A(Cyan, 0.7f), life, seed + 1f);
                // s takes the values -1 and 1, giving one ring per shoulder, 0.3*size to each side
                // and 0.22*size up, spinning in opposite directions about the torso's right axis.
                for (int s = -1; s <= 1; s += 2)
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Ring, torso.position + Vector3.up * 0.22f * size + torso.right * s * 0.3f * size,
                                      Quaternion.AngleAxis(now * 500f * s, torso.right)
                                      * Quaternion.FromToRotation(Vector3.up, torso.right),
                                      Vector3.one * 0.35f * size, MC_MightPlay.A(Cyan, 0.8f), life, seed + 2f + s);

                // the coils: from each shoulder to its hand, and a line down the back
                if (now >= nextFrame)
                {
                    // Coils redraw about every 0.09 s instead of every frame.
                    nextFrame = now + 0.09f;
                    Vector3 sh = torso.position + Vector3.up * 0.22f * size + torso.right * 0.3f * size;
                    Vector3 sh2 = torso.position + Vector3.up * 0.22f * size - torso.right * 0.3f * size;
                    Vector3 back = torso.position - d.mainRig.transform.forward * 0.18f * size;
                    Color coil = MC_MightPlay.A(Violet, 0.7f);
                    Vector3[] armR = { sh, Vector3.Lerp(sh, MC_MightPlay.Hand(d, true, torso.forward), 0.5f) + Vector3.up * 0.05f, MC_MightPlay.Hand(d, true, torso.forward) };
                    Vector3[] armL = { sh2, Vector3.Lerp(sh2, MC_MightPlay.Hand(d, false, torso.forward), 0.5f) + Vector3.up * 0.05f, MC_MightPlay.Hand(d, false, torso.forward) };
                    // The back line zigzags through the left shoulder, upper back, right shoulder
                    // and lower back.
                    Vector3[] spine = { sh2, back + Vector3.up * 0.2f * size, sh, back - Vector3.up * 0.35f * size };
                    MC_FxPlus.Beam(armR, coil, 0.035f, 0.12f, 0.7f);
                    MC_FxPlus.Beam(armL, coil, 0.035f, 0.12f, 0.7f);
                    MC_FxPlus.Beam(spine, coil, 0.03f, 0.12f, 0.7f);
                    // About one in three coil redraws adds a spark at the feet.
                    if (UnityEngine.Random.value < 0.3f) Emp(feet, 0.6f * size, 1);
                }

                // An exception from Field is passed to MC_PatchGuard.Fail, and the form loop keeps
                // running.
                try { Field(c, d, size); } catch (Exception e) { MC_PatchGuard.Fail("DavidPlay.Field", e); }
                yield return null;
            }

            // Off-line: every object still held is pushed back out first, then the frame releases him.
            skeleton.Remove(d);
            // The entry is removed before Expel, and Expel runs even when the caster has died,
            // throwing any held shots back.
            Expel(c, d);
            if (MC_PFx.Alive(d))
            {
                // Cuts formUntil down to now only when it still lies ahead, ending the host's form
                // along with the frame.
                if (c.host != null && c.host.formUntil > Time.time) c.host.formUntil = Time.time;
                MC_FloatText.Show(d.mainRig.transform, "Cyberskeleton offline", Violet);
                MC_FxStyle.Burst(Chest(d), Violet, 1.5f, MC_FxStyle.Family.Cyber);
                MC_FxPlus.Streaks(Chest(d), Cyan, 16, 8f, 0.4f, 0.05f, 1f);
            }
        }

        /// <summary>Anti-Gravity Blitz Slam: thrusters lift him, he dives to the point at the crosshair and slams down in a dome.</summary>
        static System.Collections.IEnumerator Blitz(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            // r is clamped to 2–12 m and scaled by the square root of size.
            float size = Size(d), r = Mathf.Clamp(c.radius, 2f, 12f) * Mathf.Sqrt(size);

            DataHandler mark;
            Vector3 goal = AimAt(c, 30f, out mark);
            // The landing is the ground under the marked enemy, or else under the aim point. A
            // landing more than 32 m away is replaced by ground 30 m along the Flat of that offset
            // with c.Forward.
            Vector3 landing = mark != null ? MC_PFx.Ground(mark.mainRig.position) : MC_PFx.Ground(goal);
            // keep the landing within reach
            if ((landing - d.mainRig.position).magnitude > 32f) landing = MC_PFx.Ground(d.mainRig.position + MC_MightPlay.Flat(landing - d.mainRig.position, c.Forward) * 30f);
            MC_StayUpright.For(d, 1.2f);

            // wind-up: spin-up, a dive posture while he climbs
            MC_MightPlay.Pose(d, "DavBlitz", 0.9f,
                K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.3f, 0.55f, 0), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.3f, 0.55f, 0), 1f),
                K(0.4f).At(MC_Pose.Limb.ArmR, new Vector3(0.12f, 0.1f, 0.7f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.12f, 0.1f, 0.7f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, -0.05f, 0.25f), 0.6f),
                K(1f).At(MC_Pose.Limb.ArmR, GuardR, 0.5f).At(MC_Pose.Limb.ArmL, GuardL, 0.5f));
            // This upward push plus the 0.28 s wait is the climb before the dive.
            MC_MightPlay.Push(d, Vector3.up * 9f);                            // thrusters burn to clear the deck
            Vector3 feet = d.mainRig.position - Vector3.up * 0.8f * size;
            MC_SigFx.Shape(MC_SigFx.Form.Ring, feet, Quaternion.identity, Vector3.one * 0.5f, Vector3.one * 3f * size, 0.35f, MC_MightPlay.A(Violet, 0.85f));
            // A ring at the landing point shows the slam radius before the dive.
            MC_SigFx.Shape(MC_SigFx.Form.Ring, landing + Vector3.up * 0.1f, Quaternion.identity, Vector3.one * r * 2f, Vector3.one * r * 0.5f, 0.45f, MC_MightPlay.A(Cyan, 0.7f));

            yield return new WaitForSeconds(0.28f);
            // Death during the climb cancels the dive.
            if (!MC_PFx.Alive(d)) yield break;

            // The dive: straight to the landing point in eight steps, leaving afterimages.
            Vector3 start = d.mainRig.position, end = landing + Vector3.up * 0.9f * size;
            // The dive takes eight frames, each moving by the offset to the next lerp point, so
            // the path ends 0.9*size above the landing even if he was pushed off line.
            int steps = 8;
            for (int i = 1; i <= steps && MC_PFx.Alive(d); i++)
            {
                float a = i / (float)steps;
                Vector3 p = Vector3.Lerp(start, end, a);
                // The same value every step, since start and end are fixed before the loop.
                Vector3 flat = (end - start).normalized;
                MC_UnitOps.Move(d, p - d.mainRig.position);
                Ghost(d, 0.35f);

                // A needle on every even step, four over the dive.
                if (i % 2 == 0)
                    MC_SigFx.Shape(MC_SigFx.Form.Needle, d.mainRig.position, Quaternion.LookRotation(-flat), Vector3.one * 0.5f * size,
                                   new Vector3(1.6f, 1.6f, 3.5f) * size, 0.3f, MC_MightPlay.A(Violet, 0.7f));
                yield return null;
            }
            // Nothing lands if the caster died during the dive.
            if (!MC_PFx.Alive(d)) yield break;

            // Impact: a dome over the landing point.
            MC_Vfx.HitStop(0.1f);
            MC_FxStyle.Dome(landing, r, Violet, 0.6f, MC_FxStyle.Family.Cyber);
            MC_SigFx.Shape(MC_SigFx.Form.Ball, landing, Quaternion.identity, new Vector3(r * 0.3f, r * 0.15f, r * 0.3f),
                           new Vector3(r * 1.8f, r * 0.9f, r * 1.8f), 0.45f, MC_MightPlay.A(Cyan, 0.45f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, landing + Vector3.up * 0.2f, Quaternion.identity, Vector3.one,
                           Vector3.one * r * 2.6f, 0.5f, Violet);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, landing + Vector3.up * 0.5f, Quaternion.identity, Vector3.one, Vector3.one * r * 2f, 0.45f, MC_MightPlay.A(Cyan, 0.8f), default, 0, 0.08f);
            MC_FxStyle.Shockwave(landing, Violet, r * 1.5f, 0.5f, MC_FxStyle.Family.Cyber);
            MC_FxStyle.Crack(landing, r * 0.8f, Violet, 2.5f, MC_FxStyle.Family.Cyber);
            MC_Feel.RaiseDebris(landing, 1.2f * size, 1.2f, 16);
            MC_HeroFx.ImpactFrame(landing + Vector3.up, Violet, 0.9f);
            Emp(landing + Vector3.up * 0.5f, r * 0.5f, 5);
            MC_CamShake.Shake(player ? 0.6f : 0.3f, 0.5f);

            foreach (DataHandler f in MC_AnimeKit.Foes(c, landing, r))
            {
                // Falloff runs from 1 at the centre to 0.5 at the edge: 2.5 m out with r 5 gives
                // 0.75x.
                float falloff = 1f - Mathf.Clamp01((f.mainRig.position - landing).magnitude / r) * 0.5f;
                // Knockback points outward from the landing via Flat with Vector3.forward, scaled
                // by 8.
                MC_AnimeKit.Hurt(c, f, c.amount * falloff, MC_MightPlay.Flat(f.mainRig.position - landing, Vector3.forward) * 8f, 9f);
            }
        }

        static System.Collections.IEnumerator Well(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            // Radius is clamped to 3–15 m and the hold to 1–8 s.
            float r = Mathf.Clamp(c.radius, 3f, 15f), secs = Mathf.Clamp(c.duration, 1f, 8f);

            DataHandler mark;
            Vector3 goal = AimAt(c, 30f, out mark);
            // The core floats 2.6 m above the ground under the marked enemy or the aim point.
            Vector3 core = (mark != null ? MC_PFx.Ground(mark.mainRig.position) : MC_PFx.Ground(goal)) + Vector3.up * 2.6f;
            // The hand and beam are placed once, at cast time.
            Vector3 hand = MC_MightPlay.Hand(d, true, core - c.Pos);

            MC_MightPlay.Pose(d, "DavWell", 0.6f,
                K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.1f, 0.4f, 0.85f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.1f, 0.4f, 0.85f), 1f),
                K(1f).At(MC_Pose.Limb.ArmR, GuardR, 0.5f).At(MC_Pose.Limb.ArmL, GuardL, 0.5f));
            MC_FxPlus.Beam(new Vector3[] { hand, core }, MC_MightPlay.A(Violet, 0.8f), 0.12f, 0.3f, 0.7f);
            MC_FxPlus.Glow(hand, Violet, 1f, 0.15f, true);
            MC_Banner.Show("GRAVITY WELL", Violet);
            if (player) MC_CamShake.Shake(0.15f, 0.2f);

            // nextTick starts at t0, so the first damage tick lands on the first frame.
            float t0 = Time.time, seed = UnityEngine.Random.value * 5f, nextTick = t0;
            // The well runs its full time whatever happens to the caster.
            while (Time.time < t0 + secs)
            {
                // Fades in over 0.25 s and out over the last 0.3 s.
                float now = Time.time, life = Mathf.Clamp01(Mathf.Min((now - t0) / 0.25f, (t0 + secs - now) / 0.3f));
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, core, Quaternion.identity, Vector3.one * 1.1f, new Color(0.04f, 0.02f, 0.08f, 0.95f), life, seed);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, core, Quaternion.identity, Vector3.one * 1.6f, MC_MightPlay.A(Violet, 0.35f), life, seed + 1f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Vortex, core, Quaternion.Euler(15f, now * 360f, 0f), new Vector3(r * 0.5f, r * 0.12f, r * 0.5f), MC_MightPlay.A(Cyan, 0.6f), life, seed + 2f);

                if (now >= nextTick)
                {
                    nextTick = now + 0.25f;
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, core, UnityEngine.Random.rotation, Vector3.one * r * 1.4f, Vector3.one * 0.6f, 0.3f, MC_MightPlay.A(Violet, 0.6f));
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, core, r))
                    {
                        // held until a little after the well ends
                        float until;
                        // The hold ends 0.6 s after this well; a longer hold from an overlapping
                        // well is kept, never shortened.
                        well[f] = Mathf.Max(well.TryGetValue(f, out until) ? until : 0f, t0 + secs + 0.6f);
                        // The 0.35 s stun is refreshed on every 0.25 s tick, so it stays on while
                        // the enemy is in range.
                        MC_TimedBuff.For(f)?.Set("mc_stun", 0f, 0f, 0f, 0.35f);
                        // Ticks come about four per second for secs seconds, so the total is near
                        // amount: 60 over 3 s is 5 per tick across 12 or 13 ticks.
                        MC_AnimeKit.Hurt(c, f, c.amount * 0.25f / Mathf.Max(1f, secs), Vector3.zero, 0f);
                    }
                }

                // The pull runs every frame, separate from the damage ticks.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, core, r))
                {
                    if (f.allRigs == null || f.allRigs.AllRigs == null) continue;
                    foreach (Rigidbody rb in f.allRigs.AllRigs)
                    {
                        if (rb == null) continue;
                        Vector3 toward = (core - rb.position) * 4f + UnityEngine.Random.insideUnitSphere * 0.5f;
                        // Each frame moves 25% of the way toward a velocity of four times the
                        // offset to the core plus jitter: a body 2 m away is drawn toward about 8
                        // m/s.
                        rb.velocity = Vector3.Lerp(rb.velocity, toward, 0.25f);
                    }
                }
                yield return null;
            }
            MC_FxStyle.Burst(core, Violet, 1.4f, Fam);
        }

        // Cyberskeleton Gravity Crush: the field gathers above the area, then comes down on it. Enemies held in a
        // Gravity Well take double and are released from it.
        static System.Collections.IEnumerator Crush(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Radius is clamped to 4–18 m, then scaled by the square root of size.
            float r = Mathf.Clamp(c.radius, 4f, 18f) * Mathf.Sqrt(size);

            DataHandler mark;
            Vector3 goal = AimAt(c, 25f, out mark);
            Vector3 point = mark != null ? MC_PFx.Ground(mark.mainRig.position) : MC_PFx.Ground(goal);
            // A point more than 25 m from the caster is replaced by the ground under the caster.
            if ((point - d.mainRig.position).magnitude > 25f) point = MC_PFx.Ground(d.mainRig.position);

            MC_AnimeKit.Root(c, 0.75f);
            MC_MightPlay.Pose(d, "DavCrush", 1.3f,
                K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.25f, 0.85f, 0.1f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.25f, 0.85f, 0.1f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, 0.04f, -0.1f), 0.5f),
                K(0.5f).At(MC_Pose.Limb.ArmR, new Vector3(0.25f, 0.9f, 0.05f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.25f, 0.9f, 0.05f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, 0.05f, -0.12f), 0.5f),
                K(0.62f).At(MC_Pose.Limb.ArmR, new Vector3(0.2f, -0.2f, 0.6f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.2f, -0.2f, 0.6f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, -0.1f, 0.25f), 0.7f),
                K(1f).At(MC_Pose.Limb.ArmR, GuardR, 0.5f).At(MC_Pose.Limb.ArmL, GuardL, 0.5f));
            MC_Banner.Show("GRAVITY CRUSH", Violet);
            if (player) MC_CamShake.FovPunch(-8f, 0.7f);

            // the field gathers: rings sinking onto the area
            float t0 = Time.time;
            int n = 0;
            // The gather lasts 0.75 s. Every third frame a ring sinks from 8 m toward 3 m above
            // the point as k goes from 0 to 1, and the ground ring grows brighter.
            while (Time.time < t0 + 0.75f && MC_PFx.Alive(d))
            {
                float k = (Time.time - t0) / 0.75f;
                if (n % 3 == 0)
                {
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, point + Vector3.up * (8f - 5f * k), Quaternion.identity, Vector3.one * r * 2.4f,
                                   Vector3.one * r * 1.6f, 0.25f, MC_MightPlay.A(n % 2 == 0 ? Violet : Cyan, 0.4f + 0.4f * k));
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, point + Vector3.up * 0.1f, Quaternion.identity, Vector3.one * r * 2.2f,
                                   Vector3.one * r * 1.8f, 0.2f, MC_MightPlay.A(Violet, 0.3f + 0.5f * k));
                    Emp(Chest(d) + Vector3.up * 0.6f * size, 0.8f * size, 1);
                }
                n++;
                yield return null;
            }
            // Death during the gather cancels the press.
            if (!MC_PFx.Alive(d)) yield break;

            // The press comes down.
            MC_Vfx.HitStop(0.16f);
            MC_HeroFx.ImpactFrame(point + Vector3.up, Violet, 1.4f);
            MC_FxStyle.Dome(point, r, Violet, 0.9f, Fam);
            MC_InvertSphere.Make(point + Vector3.up * r * 0.3f, r * 1.4f, 0.06f, 0.3f);
            MC_SigFx.Shape(MC_SigFx.Form.Ball, point + Vector3.up * r * 0.6f, Quaternion.identity, new Vector3(r * 2.2f, r * 1.2f, r * 2.2f),
                           new Vector3(r * 2.4f, r * 0.15f, r * 2.4f), 0.4f, MC_MightPlay.A(new Color(0.15f, 0.05f, 0.3f), 0.7f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, point + Vector3.up * 0.2f, Quaternion.identity, Vector3.one, Vector3.one * r * 3f, 0.7f, Violet);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, point + Vector3.up * 0.5f, Quaternion.identity, Vector3.one, Vector3.one * r * 2.2f, 0.6f, MC_MightPlay.A(Cyan, 0.8f), default, 0, 0.1f);
            MC_FxStyle.Shockwave(point, Violet, r * 1.7f, 0.6f, Fam);
            MC_FxStyle.Crack(point, r * 1.1f, Violet, 3.5f, Fam);
            MC_HeroFx.Crater(point, r * 0.85f, Violet, -1f);
            MC_Feel.RaiseDebris(point, 1.8f * size, 1.6f, 30);
            MC_Vfx.Flash(point + Vector3.up * 2f, Violet, 18f, 7f, 0.35f);
            Emp(point + Vector3.up, r * 0.6f, 8);
            MC_CamShake.Shake(0.9f, 0.8f);

            int crushed = 0;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, point, r))
            {
                // Read before the well entry is removed below, so this enemy gets both the double
                // damage and the harder drop.
                bool held = Held(f);
                // The same falloff as Blitz, from 1 at the centre to 0.5 at the edge.
                float falloff = 1f - Mathf.Clamp01((f.mainRig.position - point).magnitude / r) * 0.5f;
                MC_AnimeKit.Hurt(c, f, c.amount * falloff * (held ? 2f : 1f), MC_MightPlay.Flat(f.mainRig.position - point, Vector3.forward) * 3f, 0f);
                if (f.allRigs != null && f.allRigs.AllRigs != null)
                    foreach (Rigidbody rb in f.allRigs.AllRigs)
                    {
                        if (rb == null) continue;
                        // Horizontal speed drops to 20%, and vertical speed is set to -30 for held
                        // enemies and -18 for the rest.
                        rb.velocity = new Vector3(rb.velocity.x * 0.2f, held ? -30f : -18f, rb.velocity.z * 0.2f);
                    }
                // Every enemy in the radius is stunned for 1.2 s, held or not.
                MC_TimedBuff.For(f)?.Set("mc_stun", 0f, 0f, 0f, 1.2f);
                if (held)
                {
                    crushed++;
                    // Removing the entry ends the hold, so a later press does not double this
                    // enemy again until another well holds it.
                    well.Remove(f);
                    MC_FxStyle.Impact(Chest(f), Violet, 1.4f, Vector3.down, Fam);
                }
            }
            if (crushed > 0) MC_FloatText.Show(d.mainRig.transform, "CRUSHED x" + crushed.ToString(), Violet);
        }
    }
}
