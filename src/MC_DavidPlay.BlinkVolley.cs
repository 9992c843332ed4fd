/*
 * Two moves that walk a list of picked enemies. Blink gets up to a clamped number of targets from
 * Picks, then for each one in turn moves the unit past the target, waits one frame, draws an
 * arcing trail from the old chest to the new one and strikes with alternating arms, the final pick
 * taking 1.5x damage and the heavier knockback. Volley shows rings on up to 8 locks and waits 0.3
 * s. It then releases a grid of rounds 35 ms apart and steers each one every frame toward its
 * lock, or toward the aim point once the lock is gone, until it hits, reaches the ground or 3.5 s
 * have passed.
 */
using Landfall.TABS;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_DavidPlay
    {
        // Sandevistan Blink Rush: blinks behind each picked enemy in turn and strikes, alternating hands.
        static System.Collections.IEnumerator Blink(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Radius is clamped to 5–30 m and the target count to 1–8; the 45 degree cone only
            // filters when Picks finds a player camera.
            List<DataHandler> list = Picks(c, Mathf.Clamp(c.radius, 5f, 30f), Mathf.Clamp(c.count, 1, 8), 45f);
            // With no target the move ends before any pose or upright hold is started; only a
            // player sees the text.
            if (list.Count == 0) { if (player) MC_FloatText.Show(d.mainRig.transform, "no target", Cyan); yield break; }

            MC_DavidBody.Spine(d, 1.5f);
            // The upright hold grows with the list: four targets give 0.6 + 4 * 0.2 = 1.4 s.
            MC_StayUpright.For(d, 0.6f + list.Count * 0.2f);

            for (int i = 0; i < list.Count && MC_PFx.Alive(d); i++)
            {
                DataHandler foe = list[i];
                if (!MC_PFx.Alive(foe)) continue;

                bool last = i == list.Count - 1;
                // Taken before the move, so the trail starts from where the unit stood.
                Vector3 from = Chest(d);

                // land just behind the target
                Vector3 stand = foe.mainRig.position - MC_MightPlay.Flat(foe.mainRig.position - d.mainRig.position,
                                                     d.mainRig.transform.forward) * -1.1f * size;
                // The minus sign and the -1.1 cancel, so stand is the target position plus the
                // Flat result times 1.1*size, on the target's far side from the caster.
                Vector3 dash = stand - d.mainRig.position;
                // Raises the dash so it ends at least 0.9*size above the ground under stand:
                // ground at 0, size 1 and the unit at y 2 give a dash.y no lower than -1.1.
                dash.y = Mathf.Max(dash.y, MC_PFx.Ground(stand).y + 0.9f * size - d.mainRig.position.y);

                Ghost(d, 0.6f);
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, dash));   // move the unit; the ghost stays
                // One frame lets the move take effect before the new chest is read; both units are
                // checked again after it.
                yield return null;
                if (!MC_PFx.Alive(d) || !MC_PFx.Alive(foe)) continue;

                Vector3 to = Chest(d);
                int steps = 6;
                Vector3[] path = new Vector3[steps + 1];
                // Seven points run from the old chest to the new one, lifted by a sine that peaks
                // at 0.4 m on the middle point (s = 3).
                for (int s = 0; s <= steps; s++)
                    path[s] = Vector3.Lerp(from, to, s / (float)steps) + Vector3.up * Mathf.Sin(Mathf.PI * s / steps) * 0.4f;

                // afterimage trail
                Color rainbow = Neon(i * 0.21f);
                // Each blow moves 0.21 along the Neon ramp, and the same colour is reused for the
                // punch and impact of that blow.
                MC_FxPlus.Beam(path, MC_MightPlay.A(rainbow, 0.75f), 0.1f, 0.4f, 0.7f);

                Vector3 hit = MC_MightPlay.Flat(foe.mainRig.position - d.mainRig.position, d.mainRig.transform.forward);
                // Even indices strike with the right arm, so the first, third and fifth blows are
                // right-handed.
                bool right = i % 2 == 0;
                float sx = right ? 1f : -1f;
                // Over 0.18 s the striking arm starts out to its side, reaches forward by 40% with
                // a torso lean, then eases toward its guard.
                MC_MightPlay.Pose(d, "DavBlink", 0.18f,
                    K(0f).At(right ? MC_Pose.Limb.ArmR : MC_Pose.Limb.ArmL, new Vector3(0.35f * sx, 0.25f, 0), 1f),
                    K(0.4f).At(right ? MC_Pose.Limb.ArmR : MC_Pose.Limb.ArmL, new Vector3(0.05f * sx, 0.25f, 0.9f), 1f)
                        .At(MC_Pose.Limb.Torso, new Vector3(0, 0, 0.12f), 0.5f),
                    K(1f).At(right ? MC_Pose.Limb.ArmR : MC_Pose.Limb.ArmL, right ? GuardR : GuardL, 0.6f));

                Vector3 f = Chest(foe);
                // The last blow gets 1.5x damage, a knockback scale of 14 instead of 6 and a final
                // argument of 4 instead of 1.5.
                MC_AnimeKit.Hurt(c, foe, c.amount * (last ? 1.5f : 1f), hit * (last ? 14f : 6f), last ? 4f : 1.5f);
                MC_Fx3.Punch(f, hit, rainbow, last ? 1.1f : 0.7f);
                MC_FxStyle.Impact(f, rainbow, last ? 1.4f : 0.8f, hit, MC_FxStyle.Family.Cyber);
                Emp(f, 0.7f * size, last ? 4 : 2);
                MC_Vfx.HitStop(last ? 0.08f : 0.03f);
                if (player) MC_CamShake.Shake(last ? 0.3f : 0.1f, 0.15f);

                yield return new WaitForSeconds(0.1f);          // cycle time, in seconds
            }
        }

        static System.Collections.IEnumerator Volley(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);

            float range = Mathf.Clamp(c.radius, 8f, 60f);
            // At most 8 locks; with a player camera they must lie within 35 degrees of its
            // forward, otherwise the nearest 8 are taken.
            List<DataHandler> locks = Picks(c, range, 8, 35f);

            DataHandler unused;
            // goal is where rounds head when their lock is null or dead, and dir, from the caster
            // toward it, sets the launch heading.
            Vector3 goal = AimAt(c, range, out unused);
            Vector3 dir = (goal - c.Pos).normalized;
            MC_MightPlay.Pose(d, "DavVolley", 1.1f,
                K(0f).At(MC_Pose.Limb.ArmR, new Vector3(0.1f, 0.3f, 0.85f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.05f, 0.28f, 0.6f), 0.7f),
                K(1f).At(MC_Pose.Limb.ArmR, new Vector3(0.1f, 0.32f, 0.85f), 1f).At(MC_Pose.Limb.ArmL, new Vector3(-0.05f, 0.28f, 0.6f), 0.7f));

            // outline the locks
            Vector3 mouth = Chest(d);
            foreach (DataHandler f in locks)
            {
                // Each ring's up axis is turned to point from the target's chest back toward the
                // caster's chest.
                Vector3 t = Chest(f), off = (mouth - t).normalized;
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, off);
                MC_SigFx.Shape(MC_SigFx.Form.Ring, Chest(f), rot, Vector3.one * 1.8f, Vector3.one * 0.7f, 0.35f, MC_MightPlay.A(Laser, 0.8f));
                MC_SigFx.Shape(MC_SigFx.Form.Ring, Chest(f), rot, Vector3.one * 0.7f, Vector3.one * 0.6f, 0.5f, MC_MightPlay.A(Cyan, 0.9f), default, 0, 0.3f);
            }
            if (player && locks.Count > 0) MC_FloatText.Show(d.mainRig.transform, "LOCKED x" + locks.Count.ToString(), Cyan);
            yield return new WaitForSeconds(0.3f);
            // If the caster dies during the 0.3 s wait, no rounds are fired.
            if (!MC_PFx.Alive(d)) yield break;

            // A grid of rounds: square rows and columns, each round assigned to a lock in turn.
            int count = Mathf.Clamp(c.count, 1, 32);
            // side is the grid width: 16 rounds make a 4x4 grid, and 10 make 4 columns over 3 rows
            // with the last row only partly filled.
            int side = Mathf.CeilToInt(Mathf.Sqrt(count));
            Vector3[] pos = new Vector3[count], vel = new Vector3[count];
            DataHandler[] aim = new DataHandler[count];
            float[] born = new float[count];
            bool[] live = new bool[count];
            float start = Time.time;
            Vector3 across = Vector3.Cross(Vector3.up, dir).normalized;

            for (int i = 0; i < count; i++)
            {
                int col = i % side, row = i / side;
                // Offsets are centred on the grid: with side 4, columns sit at -0.525, -0.175,
                // 0.175 and 0.525, and rows run from -0.3 to 0.3 in steps of 0.2.
                float dx = (col - (side - 1) * 0.5f) * 0.35f, dy = (row - (side - 1) * 0.5f) * 0.2f;
                // Rounds cycle through the locks: with 3 locks, rounds 0, 3, 6 and so on share the
                // first one.
                aim[i] = locks.Count > 0 ? locks[i % locks.Count] : null;
                born[i] = start + i * 0.035f;   // 35 ms apart, the pattern that reads as one steady flight
                // Each launch velocity is 20 m/s along dir, fanned sideways by its column and
                // tilted up by 0.35 plus its row offset.
                vel[i] = (dir + across * dx + Vector3.up * (0.35f + dy)).normalized * 20f;
            }

            // alive counts every round not yet finished, fired or not, so the loop cannot end
            // while rounds are still waiting to launch.
            int fired = 0, alive = count;
            while (alive > 0 && Time.time < start + 3.5f)
            {
                float now = Time.time, dt = Time.deltaTime;

                // Every round whose launch time has passed is released this frame, so a long frame
                // can release several at once, all from the current right-hand position.
                while (fired < count && now >= born[fired] && MC_PFx.Alive(d))
                {
                    Vector3 hand = MC_MightPlay.Hand(d, true, dir);
                    pos[fired] = hand + dir * 0.3f;
                    live[fired] = true;
                    MC_FxPlus.Glow(pos[fired], fired % 2 == 0 ? Cyan : Orange, 0.4f, 0.05f, false);
                    fired++;
                }
                // When the caster dies before all rounds are out, the unfired ones are written off
                // so alive can reach zero.
                if (fired < count && !MC_PFx.Alive(d)) { alive -= count - fired; fired = count; }

                for (int i = 0; i < fired; i++)
                {
                    if (!live[i]) continue;
                    float age = now - born[i];
                    Vector3 at = MC_PFx.Alive(aim[i]) ? Chest(aim[i]) : goal;
                    // Launch is fast and straight, then every round curves onto its lock instead of arcing up.
                    float speed = Mathf.Min(38f, 20f + age * 40f);
                    // Speed ramps from 20 m/s to its cap of 38 m/s by age 0.45 s, and the turn
                    // rate from 3 to 16 radians per second over the first 0.4 s.
                    float turn = Mathf.Lerp(3f, 16f, Mathf.Clamp01(age / 0.4f));
                    // RotateTowards limits both the turn this frame and the speed change, which is
                    // capped at 60 * dt.
                    vel[i] = Vector3.RotateTowards(vel[i], (at - pos[i]).normalized * speed, turn * dt, 60f * dt);
                    Vector3 to = pos[i] + vel[i] * dt;
                    Color col = i % 2 == 0 ? Cyan : Orange;
                    MC_FxPlus.Beam(new Vector3[] { pos[i], to }, MC_MightPlay.A(col, 0.85f), 0.045f, 0.18f, 0.7f);
                    pos[i] = to;

                    bool gone = false;
                    // A round within 0.7 m of its live lock's chest deals full damage to that
                    // lock. Otherwise it bursts for 0.6x on every foe within 1.2 m when it reaches
                    // ground level, or, only when its lock is null or dead, when it comes within
                    // 0.6 m of goal.
                    if (MC_PFx.Alive(aim[i]) && (Chest(aim[i]) - to).magnitude < 0.7f)
                    { MC_AnimeKit.Hurt(c, aim[i], c.amount, vel[i].normalized * 2f, 0.3f); gone = true; }
                    else if (to.y <= MC_PFx.Ground(to).y + 0.1f || (MC_PFx.Alive(aim[i]) ? false : (goal - to).magnitude < 0.6f))
                    {
                        // hit the ground or reached the aim point: burst where it is
                        foreach (DataHandler f in MC_AnimeKit.Foes(c, to, 1.2f)) MC_AnimeKit.Hurt(c, f, c.amount * 0.6f, Vector3.up, 0.3f);
                        gone = true;
                    }

                    if (gone)
                    {
                        // live is cleared first, so each round lowers alive exactly once.
                        live[i] = false; alive--; MC_SigFx.Pop(to, col, 0.5f, Fam); MC_FxPlus.Streaks(to, col, 5, 6f, 0.2f, 0.04f, 0.5f);
                        // Only every fourth round index shakes the player's camera.
                        if (player && i % 4 == 0) MC_CamShake.Shake(0.04f, 0.05f);
                    }
                }
                yield return null;
            }
        }
    }
}
