/*
 * Close and mid-range moves plus the timed Overdrive wrapper. Combo keeps per-unit step and
 * lastSwing, so repeated casts cycle through a left hook, a right hook, then the Crusher blast,
 * which Combo starts and waits on. Cannon tracks the aim point for 0.32 s, then flies a homing
 * shell until it detonates and applies blast damage, burn and bleed around it. Overdrive starts
 * MC_Sande.Run and schedules StopAfter, which calls MC_Sande.Flush only if the same key still
 * identifies the run.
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
        static System.Collections.IEnumerator Combo(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);

            // chained with the left click: a short window continues the string; the third swing is the crusher
            float now = Time.time;
            // Non-player casts within 0.7 s of the last swing are dropped; a player's clicks
            // always go on.
            if (!player && lastSwing.TryGetValue(d, out float started) && now < started + 0.7f) yield break; // still swinging

            // The string continues when the previous swing started under 1.1 s ago and a step is
            // stored; otherwise it restarts at 0. Swings at 0, 0.5 and 1.0 s give steps 0, 1 and
            // 2, and a click at 3 s starts over.
            int prev = lastSwing.TryGetValue(d, out started) && now < started + 1.1f && step.TryGetValue(d, out int p) ? p + 1 : 0;
            // step keeps counting past 2, so prev % 3 maps step 3 back to a left hook.
            step[d] = prev; lastSwing[d] = now;

            // Steps 2, 5, 8 and so on run Crusher as a nested coroutine and wait for it.
            if (prev % 3 == 2) { yield return R.StartCoroutine(Crusher(c)); yield break; }
            // Step 0 uses the left arm (sx -1) and step 1 the right.
            bool right = prev % 3 == 1;

            float sx = right ? 1f : -1f;
            // span = 0.07 / 0.3, about 0.233: the arm holds the guard for that fraction of the 0.3
            // s pose, then reaches the strike at about 0.46.
            float swing = 0.07f, hold = 0.3f;
            // keys are [0,1] fractions of the frame, not seconds
            float span = swing / hold;
            Vector3 guard = new Vector3(0.45f * sx, 0.2f, 0.05f);    // hand out to the side, elbow up: the hook wind-up
            Vector3 strike = new Vector3(-0.1f * sx, 0.25f, 0.85f);  // crossing the body, reaching past it
            MC_Pose.Limb arm = right ? MC_Pose.Limb.ArmR : MC_Pose.Limb.ArmL;
            MC_Pose.Limb free = right ? MC_Pose.Limb.ArmL : MC_Pose.Limb.ArmR;
            MC_MightPlay.Pose(d, "DavHook", hold,
                K(0f).At(arm, guard, 1f).At(free, right ? GuardL : GuardR, 0.7f).At(MC_Pose.Limb.Torso, new Vector3(0.05f * sx, 0, 0), 0.5f),
                K(span).At(arm, guard, 1f).At(free, right ? GuardL : GuardR, 0.7f),
                K(span + (1f - span) * 0.3f).At(arm, strike, 1f).At(free, right ? GuardL : GuardR, 0.7f).At(MC_Pose.Limb.Torso, new Vector3(-0.08f * sx, 0, 0.1f), 0.6f),
                K(1f).At(arm, Vector3.Lerp(strike, right ? GuardR : GuardL, 0.5f), 1f).At(free, right ? GuardL : GuardR, 0.6f));
            // Damage waits out the wind-up; a dead caster stops here.
            yield return new WaitForSeconds(swing);
            if (!MC_PFx.Alive(d)) yield break;

            DataHandler unused;
            Vector3 fwd = MC_MightPlay.Aim(c, 7f, out unused, true);
            // Reach is clamped to 2–6 m and scaled by the square root of size.
            float size = Size(d), reach = Mathf.Clamp(c.radius, 2f, 6f) * Mathf.Sqrt(size);
            if (player) MC_MightPlay.Push(d, fwd * 1.5f);

            Vector3 hand = MC_MightPlay.Hand(d, right, fwd);
            // hit2 starts one unit of fwd ahead of the hand and ends on the chest of the last
            // enemy struck.
            bool struck = false; Vector3 hit2 = hand + fwd;
            // Enemies are taken from a sphere of radius 0.6*reach centred 0.55*reach ahead of the
            // chest: with reach 3, a 1.8 m sphere 1.65 m out.
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, Chest(d) + fwd * reach * 0.55f, reach * 0.6f))
            {
                struck = true; hit2 = Chest(foe);
                // Knockback is forward plus a sideways 0.4 across the body: Cross(up, fwd) points
                // right of fwd, so a left hook (sx -1) pushes right and a right hook pushes left.
                MC_AnimeKit.Hurt(c, foe, c.amount, (fwd + Vector3.Cross(Vector3.up, fwd) * -sx * 0.4f) * 6f, 1f);
            }

            // the whole swing in two cheap drawn shapes
            MC_Fx3.Punch(hand + fwd * 0.3f, fwd, right ? Yellow : Cyan, 0.6f);
            MC_FxPlus.Streaks(hand + fwd * 0.3f, right ? Yellow : Cyan, 8, 9f, 0.25f, 0.05f, 0.6f);
            if (struck)
            {
                Emp(hit2, 0.6f * size, 2);
                MC_Vfx.HitStop(0.03f);
                if (player) MC_CamShake.Shake(0.07f, 0.1f);
            }
        }

        // Third swing of the Gorilla Crusher Combo: the retracting shotgun ends in one point-blank blast that
        // throws everyone standing in front of it off the feet.
        static System.Collections.IEnumerator Crusher(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);

            DataHandler unused;
            float size = Size(d);
            // span = 0.12 / 0.45, about 0.267, so the forward key lines up with the 0.12 s wait
            // before the blast.
            float span = 0.12f / 0.45f;
            MC_MightPlay.Pose(d, "DavCrusher", 0.45f,
                K(0f)
                    .At(MC_Pose.Limb.ArmR, new Vector3(0.25f, 0.3f, 0.2f), 1f)
                    .At(MC_Pose.Limb.ArmL, GuardL, 0.6f),

                K(span)
                    .At(MC_Pose.Limb.ArmR, new Vector3(0.08f, 0.32f, 0.8f), 1f)
                    .At(MC_Pose.Limb.ArmL, GuardL, 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, 0, 0.08f), 0.5f),

                K(span + 0.1f)
                    .At(MC_Pose.Limb.ArmR, new Vector3(0.12f, 0.55f, 0.55f), 1f)
                    .At(MC_Pose.Limb.ArmL, GuardL, 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0, 0.02f, -0.1f), 0.6f),

                K(1f)
                    .At(MC_Pose.Limb.ArmR, GuardR, 0.6f)
                    .At(MC_Pose.Limb.ArmL, GuardL, 0.6f));
            yield return new WaitForSeconds(0.12f);
            if (!MC_PFx.Alive(d)) yield break;

            Vector3 fwd = MC_MightPlay.Aim(c, 8f, out unused, true);
            Vector3 mouth = MC_MightPlay.Hand(d, true, fwd) + fwd * 0.35f;
            // The blast reach is fixed at 6 m times the square root of size; c.radius plays no
            // part.
            float reach = 6f * Mathf.Sqrt(size);
            MC_FxPlus.Glow(mouth, Color.white, 1.6f * size, 0.08f, true);
            MC_SigFx.Shape(MC_SigFx.Form.Needle, mouth, Quaternion.LookRotation(fwd), new Vector3(0.3f, 0.3f, 0.6f) * size,
                           new Vector3(1.4f, 1.4f, 3f) * size, 0.18f, MC_MightPlay.A(Orange, 0.85f));
            MC_SigFx.Shape(MC_SigFx.Form.Needle, mouth, Quaternion.LookRotation(fwd), new Vector3(0.6f, 0.6f, 1f) * size,
                           new Vector3(2.2f, 2.2f, reach) * size, 0.3f, MC_MightPlay.A(new Color(0.75f, 0.72f, 0.7f), 0.45f));
            // the pellets
            for (int m = 0; m < 14; m++)
            {
                // Fourteen drawn pellet lines, each within 0.22 of fwd and 60–100% of reach long;
                // they deal no damage themselves.
                Vector3 pellet = (fwd + UnityEngine.Random.insideUnitSphere * 0.22f).normalized;
                MC_FxPlus.Beam(new Vector3[] { mouth, mouth + pellet * reach * UnityEngine.Random.Range(0.6f, 1f) }, MC_MightPlay.A(Yellow, 0.8f), 0.035f, 0.08f, 0.7f);
            }
            MC_CamShake.Shake(player ? 0.3f : 0.15f, 0.25f);

            bool hit = false;
            // The sphere finds candidates, and each must then lie within 30 degrees of fwd from
            // the mouth and within reach.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, Chest(d) + fwd * reach * 0.5f, reach * 0.6f))
            {
                Vector3 diff = Chest(f) - mouth;
                float dist = diff.magnitude;
                if (Vector3.Angle(diff, fwd) > 30f || dist > reach) continue;

                hit = true;
                // Falloff goes from 1 at the mouth to 0.5 at reach: 3 m out of 6 gives 0.75, so
                // 2.6 * 0.75 = 1.95x amount.
                float fall = Mathf.Lerp(1f, 0.5f, dist / reach);
                MC_AnimeKit.Hurt(c, f, c.amount * 2.6f * fall, fwd * 16f * fall, 3f);
                MC_FxStyle.Impact(Chest(f), Orange, 1f, fwd, Fam);
            }
            if (hit)
            {
                MC_Vfx.HitStop(0.08f);
                MC_HeroFx.ImpactFrame(mouth + fwd, Orange, 0.6f);
            }
            // Recoil pushes a player back after the blast.
            if (player) MC_MightPlay.Push(d, -fwd * 2f);
        }

        static IEnumerator Cannon(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);

            MC_MightPlay.Pose(d, "DavCannon", 0.65f,
                K(0)   // aim: arm thrown out, hand up to eye level
                    .At(MC_Pose.Limb.ArmL, new Vector3(-0.12f, 0.32f, 0.8f), 1f)
                    .At(MC_Pose.Limb.ArmR, new Vector3(0.05f, 0.2f, 0.45f), 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(-0.04f, 0, 0), 0.4f),
                K(0.6f)
                    .At(MC_Pose.Limb.ArmL, new Vector3(-0.12f, 0.34f, 0.82f), 1f)
                    .At(MC_Pose.Limb.ArmR, new Vector3(0.05f, 0.2f, 0.45f), 0.6f),
                K(0.7f)   // release: the arm snaps up with the recoil
                    .At(MC_Pose.Limb.ArmL, new Vector3(-0.15f, 0.42f, 0.6f), 1f)
                    .At(MC_Pose.Limb.ArmR, GuardR, 0.5f),
                K(1f)
                    .At(MC_Pose.Limb.ArmL, GuardL, 0.6f)
                    .At(MC_Pose.Limb.ArmR, GuardR, 0.5f));

            // Rangefinder sweep, 0.32s: ray + dot, following the crosshair.
            float t0 = Time.time;
            DataHandler mark = null;
            Vector3 goal = c.Pos;
            // The aim is re-read each frame for 0.32 s; mark and goal keep the values from the
            // last frame.
            while (Time.time < t0 + 0.32f && MC_PFx.Alive(d))
            {
                goal = AimAt(c, 45f, out mark);
                Vector3 hand = MC_MightPlay.Hand(d, false, goal - c.Pos);
                MC_FxPlus.Beam(new Vector3[] { hand, goal }, MC_MightPlay.A(Laser, 0.7f), 0.02f, 0.05f, 0.7f);
                MC_FxPlus.Glow(hand, Laser, 0.5f * size, 0.06f, false);
                MC_FxPlus.Glow(goal, Laser, 0.35f, 0.06f, true); // the dot where the sweep lands
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;

            // Launch: a shell from the arm. It homes on whoever it locked.
            Vector3 from = MC_MightPlay.Hand(d, false, goal - c.Pos);
            // dir is fixed at launch and later also orients the blast knockback.
            Vector3 dir = (goal - from).normalized;
            MC_FxPlus.Glow(from, Orange, 1.2f * size, 0.12f, true);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, from, Quaternion.FromToRotation(Vector3.up, dir), Vector3.one * 0.2f, Vector3.one * 1.2f, 0.25f, Orange);
            if (player) { MC_CamShake.Shake(0.08f, 0.12f); MC_MightPlay.Push(d, -dir * 1f); }

            // The shell starts at 40 m/s.
            Vector3 pos = from, vel = dir * 40f;
            float flown = 0f;
            Vector3 boom = pos;

            // The shell flies at most 70 m of path.
            while (flown < 70f)
            {
                // Homing turns at most 3 radians per second and never changes speed, since the
                // magnitude delta is 0.
                if (MC_PFx.Alive(mark)) vel = Vector3.RotateTowards(vel, (Chest(mark) - pos).normalized * vel.magnitude, 3f * Time.deltaTime, 0f);
                Vector3 to = pos + vel * Time.deltaTime;

                MC_FxPlus.Beam(new Vector3[] { pos, to }, MC_MightPlay.A(Orange, 0.8f), 0.08f, 0.15f, 0.7f);
                MC_FxPlus.Beam(new Vector3[] { pos - vel.normalized * 0.4f, pos }, MC_MightPlay.A(new Color(0.6f, 0.6f, 0.6f), 0.4f), 0.16f, 0.5f, 0.7f);
                MC_FxPlus.Glow(to, Yellow, 0.35f, 0.05f, false);
                flown += (to - pos).magnitude; pos = to; boom = pos;

                // Detonate on arrival, on the ground, or on touching a body.
                bool hit = pos.y <= MC_PFx.Ground(pos).y + 0.15f || (MC_PFx.Alive(mark) && (Chest(mark) - pos).magnitude < 0.9f);
                // Any enemy within 0.9 m also sets the shell off.
                if (!hit)
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, pos, 0.9f)) { hit = true; break; }
                if (hit) break;
                // Without a live mark, the shell stops within 0.8 m of goal.
                if (!MC_PFx.Alive(mark) && (goal - pos).magnitude < 0.8f) break;
                yield return null;
            }

            // Warhead.
            float blast = Mathf.Clamp(c.radius, 1.5f, 8f);
            // The blast radius is c.radius clamped to 1.5–8 m.
            MC_SigFx.Blast(boom, blast, Orange);
            MC_Vfx.Flash(boom, Orange, 8f, 4f, 0.2f);
            MC_FxPlus.Streaks(boom, Yellow, 24, 16f, 0.4f, 0.06f, 0.8f);
            MC_FxStyle.Shockwave(MC_PFx.Ground(boom), Orange, blast * 1.4f, 0.4f, MC_FxStyle.Family.Cyber);
            MC_CamShake.Shake(0.35f, 0.3f);

            foreach (DataHandler f in MC_AnimeKit.Foes(c, boom, blast))
            {
                // Falloff runs from 1 at the centre to 0.5 at the blast edge.
                float falloff = 1f - Mathf.Clamp01((f.mainRig.position - boom).magnitude / blast) * 0.5f;
                MC_AnimeKit.Hurt(c, f, c.amount * falloff, MC_MightPlay.Flat(f.mainRig.position - boom, dir) * 9f, 4f);
                MC_AnimeKit.Burn(c, f, c.amount * 0.06f, 3f);            // the shell leaves sparks
                R.StartCoroutine(MC_Kits4.Bleed(c, f, c.amount * 0.04f, 3f));
            }
        }

        // ===================== the Sandevistan =====================

        static void Overdrive(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            // Does nothing while a run is already going for this unit.
            if (MC_Sande.Running(d)) return;

            // The run lasts 1–12 s.
            float secs = Mathf.Clamp(c.duration, 1f, 12f);
            MC_DavidBody.Spine(d, secs);
            R.StartCoroutine(MC_Sande.Run(c, "Sandevistan", false));

            // Hold it for the chosen time, then let go. Same teardown the key uses.
            object key = MC_Sande.KeyOf(d);
            // If KeyOf returns null, no timed stop is scheduled.
            if (key != null) R.StartCoroutine(StopAfter(d, key, secs));
        }

        static IEnumerator StopAfter(DataHandler d, object key, float secs)
        {
            float t0 = Time.time;
            while (Time.time < t0 + secs)
            {
                // When the key for d changes, the timer quits without calling Flush, so it never
                // stops a different run.
                if (MC_Sande.KeyOf(d) != key) yield break;
                yield return null;
            }
            if (MC_Sande.KeyOf(d) == key) MC_Sande.Flush(d);
        }
    }
}
