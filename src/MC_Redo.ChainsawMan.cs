/*
 * Coroutines and helpers for a set of blood and chainsaw abilities, each one driven by an
 * MC_AbilityCtx and stepped frame by frame with Time.time. Most abilities share one shape: pick an
 * aim point or target, spend the wind-up from Charge while re-aiming, check that the wielder still
 * lives, then deal hits through Hurt or Explode and stack effects. Per-cast HashSets make sure
 * each foe is struck once per pass. The watched and marked lists are walked backwards so entries
 * can be removed mid-scan. Grow, SawBite, SelfCost and Hand are small helpers used by several
 * abilities.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
namespace GarneNo
{
    public static partial class MC_Redo
    {
        static partial class Mixed
        {
            /// <summary>
            /// Scales t from 0.1 up to 1.15 times size across the given seconds, then snaps it to
            /// exactly size. For example, with size 2 and 0.2 seconds, the scale at 0.1 s is 2 ×
            /// 0.625 = 1.25. The loop also ends early once the transform is destroyed. If seconds
            /// is zero the loop never runs, so there is no division by zero.
            /// </summary>
            static System.Collections.IEnumerator Grow(Transform t, float size, float seconds)
            {
                float t0 = Time.time;
                while (t != null && Time.time < t0 + seconds)
                {
                    t.localScale = Vector3.one * size * Mathf.Lerp(0.1f, 1.15f, (Time.time - t0) / seconds);
                    yield return null;
                }
                // The snap removes the up-to-15% overshoot that the last frame may leave.
                if (t != null) t.localScale = Vector3.one * size;
            }
            /// <summary>
            /// Only effects, no damage. Counts grow with size: at 1.2 there are round(16.8) = 17
            /// streaks and round(28.8) = 29 blood bits.
            /// </summary>
            static void SawBite(Vector3 at, Vector3 dir, float size)
            {
                // each tooth of a grinding chain cuts its own small wound
                MC_FxPlus.Streaks(at, Spark, Mathf.RoundToInt(14 * size), 10f, 0.25f, 0.06f, 1.2f);
                MC_Vfx.Burst(at, BloodRed, Mathf.RoundToInt(24 * size), 7f, 0.18f, 0.6f, 1.5f, 0.2f);
                MC_SeriesLook.Blood(at, 0.6f * size);
                JaggedCut(at, Side(dir) + Up * 0.6f, new Color(1f, 0.25f, 0.2f), 1.6f * size);
            }
            // -- shared self-cost: some of the wielder's own life given up --
            static void SelfCost(MC_AbilityCtx c, float percent)
            {
                // A zero or negative percent, or a dead wielder, costs nothing.
                if (percent <= 0f || !MC_PFx.Alive(c.data)) return;
                // The cost is a share of max health, floored at 1 so it can never kill. For
                // example, with max 200, health 30 and 20%, the result is 30 − 40 = −10, which
                // becomes 1.
                c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * percent / 100f);
                MC_Vfx.Burst(c.Pos, BloodRed, 18, 4f, 0.15f, 0.5f, 1.2f, 0.2f);
            }
            static Vector3 Hand(MC_AbilityCtx c, bool right)
            {
                // A missing hand transform falls back to a point 0.3 above the body position.
                Transform h = right ? c.data.rightHand : c.data.leftHand;
                return h != null ? h.position : c.Pos + Up * 0.3f;
            }
            // Chainsaw dash: a crouching wind-up, then a fast dash that cuts everything along the way
            internal static IEnumerator ChainsawDash(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.9f, 0.15f, 0.1f));
                // The reach passed to AimPoint is max(6, radius) + 10, and targ is filled as an
                // out value for re-aiming later.
                DataHandler targ; Vector3 aim = AimPoint(c, Mathf.Max(6f, c.radius) + 10f, out targ);
                // Bleed lasts at least half a second, even when duration is zero.
                float bleed = Mathf.Max(0.5f, c.duration);
                Saws(c, 1.6f, 0.85f);
                Engine(c.Pos, 1f, 1f);
                // The rest of the method uses the value from Charge as the wind-up time; zero or
                // less skips the crouch.
                float windUp = Charge(c, 0.3f);
                if (windUp > 0f)
                {
                    // the crouch holds him in place
                    MC_AnimeKit.Root(c, windUp);
                    float t0 = Time.time;
                    // Sparks fly from both hands every 0.05 s, and the crouch ends early if the
                    // wielder dies.
                    while (Time.time < t0 + windUp && MC_PFx.Alive(c.data))
                    {
                        MC_FxPlus.Streaks(Hand(c, true), Spark, 4, 6f, 0.2f, 0.05f, 1f);
                        MC_FxPlus.Streaks(Hand(c, false), Spark, 4, 6f, 0.2f, 0.05f, 1f);
                        yield return new WaitForSeconds(0.05f);
                    }
                    // After the crouch the aim is re-read from the live target, so a target that
                    // moved is still followed.
                    if (targ != null && MC_PFx.Alive(targ)) aim = targ.mainRig.position;
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // The dash covers at least 3 units along the flattened aim direction, and DashEnd
                // settles the end point.
                Vector3 dir = Flat(aim - c.Pos), from = c.Pos, to = DashEnd(from, dir, Mathf.Max(3f, c.radius));
                Engine(from, 1.1f, 1.2f);
                // Each foe is cut at most once per dash, however many frames it stays on the path.
                HashSet<DataHandler> cut = new HashSet<DataHandler>();
                MC_StayUpright.For(c.data, 0.8f);
                // The dash lasts 0.28 s, and last holds the previous sample point for the hit
                // sweep.
                float secs = 0.28f, s0 = Time.time; Vector3 last = from;
                while (Time.time < s0 + secs && MC_PFx.Alive(c.data))
                {
                    Vector3 d = Vector3.Lerp(from, to, (Time.time - s0) / secs);
                    // The wielder moves by the gap between where he is and where the lerp says he
                    // should be, passed through SafeOffset, so the path can fall short of `to`.
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, d - c.Pos));
                    MC_FxPlus.Streaks(c.Pos + dir * 0.6f, Spark, 5, 8f, 0.2f, 0.05f, 1f);
                    // The hit test sweeps the segment from the last frame's point to this one, 1.6
                    // wide, so a fast frame does not skip foes between samples.
                    foreach (DataHandler f in OnLine(c, last, d, 1.6f))
                        if (cut.Add(f))
                        {
                            // The push is sideways: the dot product tells which side of the dash
                            // line the foe is on, and it is shoved 5 units further that way, off
                            // the path.
                            Hurt(c, f, c.amount, Side(dir) * (Vector3.Dot(f.mainRig.position - d, Side(dir)) > 0f ? 5f : -5f), 2f);
                            MC_AnimeKit.Burn(c, f, 15f, bleed);  // the cuts bleed on
                            SawBite(f.mainRig.position, dir, 1.2f);
                            MC_Vfx.Burst(f.mainRig.position, BloodRed, 40, 5f, 0.25f, 0.9f, 2f, 0.3f);
                            // A short hit stop runs for each new victim.
                            MC_Vfx.HitStop(0.03f);
                        }
                    last = d;
                    yield return null;
                }
                // The trail runs from the start to the wielder's actual end position, which may
                // differ from the planned end point.
                Vector3 a = MC_PFx.Ground(from) + Up * 0.05f, b = MC_PFx.Ground(c.Pos) + Up * 0.05f;
                Ribbon(new Vector3[] { from + Up * 0.4f, c.Pos + Up * 0.4f },
                    new Color(col.r, col.g, col.b, 0.45f), 1.4f, 0.5f);
                JaggedCut((from + c.Pos) * 0.5f + Up * 0.4f, c.Pos - from, col, (c.Pos - from).magnitude);
                Ribbon(new Vector3[] { a, b }, new Color(0.3f, 0f, 0.02f, 0.8f), 0.8f, 4f);
                // The finishing cross slash and the shake only play when at least one foe was cut.
                if (cut.Count > 0)
                {
                    MC_Redo.Slash(c.Pos + Up * 0.3f, dir, col, 1.8f, MC_Redo.SlashStyle.Cross);
                    MC_CamShake.Shake(0.18f, 0.25f);
                }
            }
            // Chainsaw form: saws spin around the wielder for the whole duration, cutting the foes
            // close by and giving a little life back with every hit.
            internal static IEnumerator ChainsawForm(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.9f, 0.15f, 0.1f));
                // p is amount / 100. For example, an amount of 50 gives p = 0.5, so each tick
                // deals 8 + 10 = 18 damage and heals 4 + 5 = 9.
                float secs = Mathf.Max(0.5f, c.duration), p = c.amount / 100f;
                Transform body = c.data.mainRig.transform;
                float windUp = Charge(c, 0.3f);
                if (windUp > 0f)
                {
                    MC_AnimeKit.Root(c, windUp);  // the pull-cord wind-up holds him in place
                    MC_FxRework.Smoke(c.Pos + Up * 0.4f, new Color(0.25f, 0.25f, 0.25f, 0.7f), windUp + 0.3f, 0.6f, 40f);
                    Engine(c.Pos, 0.9f, 0.8f);
                    // The wind-up holds the wielder while smoke and the engine play; then the life
                    // check guards against death during it.
                    yield return Wait(windUp);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // The saw transforms returned here are reused inside the aura callback.
                var saws = Saws(c, secs, 1f);
                Engine(c.Pos, 1.2f, 1f);
                // a roaring start: a blood burst, a red glow, a shockwave ring, an impact frame,
                // flames on the body and a camera shake
                MC_SeriesLook.Blood(c.Pos, 1.6f);
                MC_Vfx.Burst(c.Pos + Up * 0.6f, BloodRed, 60, 7f, 0.25f, 0.9f, 1.8f, 0.3f);
                MC_FxPlus.Glow(c.Pos, col, 4f, 0.4f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, col, 0.5f);
                MC_HeroFx.ImpactFrame(c.Pos, col, 0.7f);
                MC_FxPlus.Flames(body, new Color(0.5f, 0.02f, 0.04f), secs, 40f, 2.2f, 0.5f, 0.5f);
                MC_CamShake.Shake(0.15f, 0.25f);
                // Aura receives a callback that runs the cutting; the third argument grows with p,
                // so a stronger cast scales it up.
                MC_AnimeKit.Aura(c, secs, col, 1f + p * 0.5f, p, 0.15f, 0f, 0f, () =>
                {
                    // Saws can be destroyed before the aura ends, so null entries are skipped;
                    // about half the saws spark on any given call.
                    foreach (Transform d in saws)
                        if (d != null && Random.value < 0.5f)
                            MC_FxPlus.Streaks(d.position + d.up * 0.5f, Spark, 4, 6f, 0.2f, 0.05f, 1f); // the cutting heads showing sparks
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 2.4f))
                    {
                        Hurt(c, f, 8f + 20f * p, Vector3.zero, 0f);
                        // Healing is paid per foe hit, so a crowd heals more than a single foe
                        // does.
                        MC_PFx.Heal(c.data, 4f + 10f * p);  // each hit sucks a little life back
                        SawBite(f.mainRig.position, Flat(f.mainRig.position - c.Pos), 0.6f);  // the saws bite at every victim
                    }
                }, 0.3f);
            }
            // Blood Rush: a red pulse blooms around the wielder, and every nearby foe that dies
            // makes it last a second longer and gives a little life back.
            internal static IEnumerator BloodRush(MC_AbilityCtx c)
            {
                Color red = Col(c, new Color(0.8f, 0.05f, 0.1f));
                float secs = Mathf.Max(0.5f, c.duration);
                Transform body = c.data.mainRig.transform;
                // life steal for the duration
                MC_LifelinkRunner.Start(c.unit, c.amount, secs, red);
                // The buff key "mc_bloodrush" is reused below, so later calls refresh the same
                // buff instead of stacking new ones.
                MC_TimedBuff.For(c.data)?.Set("mc_bloodrush", 1.35f, 0.25f, 0f, secs);
                MC_FxPlus.Glow(c.Pos, red, 4f, 0.4f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, red, 0.5f);
                MC_SeriesLook.Blood(c.Pos, 1.2f);
                MC_Vfx.Trail(body, new Color(0.7f, 0.02f, 0.05f, 0.8f), 0.5f, 0.35f, secs);
                List<DataHandler> watched = new List<DataHandler>();
                // nextPulse starts at 0 so the first loop pulses at once.
                float end = Time.time + secs, nextPulse = 0f;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    if (Time.time >= nextPulse)
                    {
                        // Pulses are 0.6 s apart, but the loop only checks every 0.2 s, so the
                        // real spacing can stretch a little.
                        nextPulse = Time.time + 0.6f;
                        if (c.unit != null)  // the pulse breathes through the whole body, not just the torso
                            MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, red, 0.5f, 0.55f, 3f, 0.4f));
                        MC_FxPlus.Shockwave(c.Feet, 0.3f, 1.8f, new Color(red.r, red.g, red.b, 0.6f), 0.35f);
                        MC_FxPlus.Streaks(c.Pos, red, 6, 3f, 0.4f, 0.06f, 1f);
                    }
                    // Walking backwards keeps the indices valid while entries are removed.
                    for (int i = watched.Count - 1; i >= 0; i--)
                    {
                        DataHandler w = watched[i];
                        // Destroyed units are dropped without counting as kills.
                        if (w == null || w.mainRig == null) { watched.RemoveAt(i); continue; }
                        if (w.Dead)
                        {
                            watched.RemoveAt(i);
                            // Each death adds a second and refreshes the buff to the time left.
                            // For example, a 5 s rush with a kill at 2 s ends at 6 s, and the buff
                            // is reset to 4 s.
                            end += 1f;
                            MC_TimedBuff.For(c.data)?.Set("mc_bloodrush", 1.35f, 0.25f, 0f, end - Time.time);
                            // Each kill heals 8% of max health.
                            MC_PFx.Heal(c.data, c.data.maxHealth * 0.08f);  // a little life back
                            MC_SeriesLook.Blood(w.mainRig.position, 1.4f);
                            Ribbon(Serpent(w.mainRig.position, c.Pos, 0.4f, 1.5f, 0f, 12), red, 0.25f, 0.5f);
                            MC_FxPlus.Glow(c.Pos, red, 2.5f, 0.3f, true);
                        }
                    }
                    // Foes within 4 units join the list once and stay in it even after leaving the
                    // range, so a foe that came close and died later still counts.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 4f))
                        if (!watched.Contains(f)) watched.Add(f);
                    yield return new WaitForSeconds(0.2f);
                }
            }
            // Blood Hammer: a great crimson hammer rises, coils, then crashes down for a quake -- paid in blood
            internal static IEnumerator BloodHammer(MC_AbilityCtx c)
            {
                Color col = Col(c, BloodRed);
                DataHandler targ; Vector3 aim = AimPoint(c, 30f, out targ);
                // c.count is the share of life paid, in percent, taken before the hammer appears.
                SelfCost(c, c.count);
                // the hammer's size and reach follow the radius
                float size = Mathf.Clamp(c.radius * 0.45f, 1.2f, 3.5f);
                float reach = 1.9f * size;
                GameObject hammer = MC_SeriesLook.Model.Hammer(col, size, 3f);
                Vector3 dir = Flat(aim - c.Pos), pivot = c.Pos;
                hammer.transform.position = pivot;
                // The hammer starts tilted 35 degrees back along the aim.
                hammer.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(-35f, 0f, 0f);
                // it grows in over a fifth of a second
                MC_Redo.R.StartCoroutine(Grow(hammer.transform, size, 0.2f));
                Ribbon(Serpent(c.Pos, c.Pos + Up * reach, 0.5f, 2f, 0f, 16), col, 0.25f, 0.6f);
                MC_Vfx.Burst(c.Pos + Up * reach, BloodRed, 30, 3f, 0.2f, 0.6f, 1.5f, 0.6f);
                float w = Charge(c, 0.35f), t0 = Time.time;
                while (Time.time < t0 + w && MC_PFx.Alive(c.data) && hammer != null)
                {
                    if (targ != null && MC_PFx.Alive(targ)) aim = targ.mainRig.position;
                    dir = Flat(aim - c.Pos);
                    hammer.transform.position = c.Pos;
                    // Over the wind-up the tilt goes from −35 to −50, which is where the swing
                    // below begins.
                    hammer.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(-35f - 15f * (Time.time - t0) / w, 0f, 0f);
                    yield return null;
                }
                // If the hammer is gone or the wielder died, whatever model remains is removed
                // before leaving.
                if (hammer == null || !MC_PFx.Alive(c.data)) { if (hammer != null) Object.Destroy(hammer); yield break; }
                if (targ != null && MC_PFx.Alive(targ)) { aim = targ.mainRig.position; dir = Flat(aim - c.Pos); }
                // close on the target, then swing down flat onto its own level -- a hammer aimed at an enemy
                // across a gap of ground still crashes where you pointed, not into your feet
                float over = (MC_PFx.Ground(aim) - MC_PFx.Ground(c.Pos)).magnitude;
                // Within reach + 0.5 the wielder is the pivot. Farther away, the pivot sits reach
                // short of the target's ground point and 0.8 up, so the head lands on the target.
                // For example, a target 10 away with reach 3.42 puts the pivot 6.58 out.
                pivot = over <= reach + 0.5f ? c.Pos : MC_PFx.Ground(aim) - dir * reach + Up * 0.8f;
                float s0 = Time.time;
                while (Time.time < s0 + 0.2f && hammer != null)
                {
                    // Squaring p eases the swing in, so the hammer speeds up as it falls from −50
                    // to 95 degrees.
                    float p = (Time.time - s0) / 0.2f;
                    hammer.transform.position = pivot;
                    hammer.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(Mathf.Lerp(-50f, 95f, p * p), 0f, 0f);
                    yield return null;
                }
                // The impact spot is the ground under the point one reach ahead of the pivot.
                Vector3 spot = MC_PFx.Ground(pivot + dir * reach);
                // The hammer stays 0.6 s after the strike so it is seen resting on the ground.
                if (hammer != null) Object.Destroy(hammer, 0.6f);
                float rad = Mathf.Max(1.5f, c.radius);
                // The blast radius is at least 1.5, with a force of 500.
                MC_AnimeKit.Explode(c, spot + Up * 0.3f, c.amount, rad, 500f);
                MC_Redo.Impact(spot + Up * 0.5f, col, 2.5f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Debris(spot, new Color(0.4f, 0.05f, 0.05f), 1.5f);
                MC_SeriesLook.Blood(spot, 2.4f);
                MC_HeroFx.Crater(spot, rad * 0.8f, new Color(0.6f, 0f, 0.05f, 0.6f), -1f);
                // Eight spikes sit 45 degrees apart, each jittered by up to ±10 degrees, at 0.6 of
                // the radius from the spot.
                for (int i = 0; i < 8; i++) // blood spikes radiating from the impact
                {
                    Vector3 outd = Quaternion.AngleAxis(i * 45f + Random.Range(-10f, 10f), Vector3.up) * dir;
                    Vector3 spot2 = spot + outd * rad * 0.6f;
                    Ribbon(new[] { spot2, spot2 + (outd * 0.4f + Up).normalized * Random.Range(1.2f, 2.2f) },
                        col, 0.35f, 1.2f);
                }
                MC_FxPlus.Shockwave(spot, 0.3f, rad * 1.5f, col, 0.55f);
                MC_HeroFx.ImpactFrame(spot, col, 0.9f);
                MC_CamShake.Shake(0.35f, 0.35f);
            }
            // Blood Spear: hand blood thickens until a spear forms and is thrown
            internal static IEnumerator BloodSpear(MC_AbilityCtx c)
            {
                Color col = Col(c, BloodRed);
                // len is both the flight distance and the base of the aim reach, and is never
                // below 4.
                float len = Mathf.Max(4f, c.radius);
                DataHandler targ; Vector3 aim = AimPoint(c, len + 5f, out targ);
                SelfCost(c, c.count);
                // The blade is parented to the shaft and set 1.4 forward, so it moves and scales
                // with the spear.
                GameObject spear = MC_SeriesLook.Model.Box(col, new Vector3(0.14f, 0.14f, 2.4f), 4f);
                GameObject blade = MC_SeriesLook.Model.Box(MC_FxPlus.Hot(col, 0.2f), new Vector3(0.28f, 0.06f, 0.6f), 4f);
                blade.transform.SetParent(spear.transform, false);
                blade.transform.localPosition = new Vector3(0f, 0f, 1.4f);
                float w = Charge(c, 0.3f), t0 = Time.time;
                while (Time.time < t0 + w && MC_PFx.Alive(c.data) && spear != null)
                {
                    if (targ != null && MC_PFx.Alive(targ)) aim = targ.mainRig.position;
                    // A zero wind-up skips this loop entirely, so w is never used as a divisor at
                    // zero.
                    float p = (Time.time - t0) / w;
                    Vector3 hand = Hand(c, true) + Up * 0.4f;
                    spear.transform.position = hand;
                    spear.transform.rotation = Quaternion.LookRotation(Flat(aim - c.Pos));
                    // Only the length grows, from 0.1 to full, as the blood thickens in the hand.
                    spear.transform.localScale = new Vector3(1f, 1f, Mathf.Lerp(0.1f, 1f, p));
                    if (Random.value < 0.4f) MC_Vfx.Burst(spear.transform.position, BloodRed, 4, -2f, 0.1f, 0.3f, 0f, 0.8f);
                    yield return null;
                }
                if (spear == null || !MC_PFx.Alive(c.data)) { if (spear != null) Object.Destroy(spear); yield break; }
                // The scale is reset in case the wind-up ended before p reached 1.
                spear.transform.localScale = Vector3.one;
                if (targ != null && MC_PFx.Alive(targ)) aim = targ.mainRig.position;
                // The throw starts 0.4 above the body, flat along the aim, not from the hand.
                Vector3 from = c.Pos + Up * 0.4f, dir = Flat(aim - from);
                spear.transform.position = from;
                spear.transform.rotation = Quaternion.LookRotation(dir);
                MC_Vfx.Trail(spear.transform, col, 0.3f, 0.25f, 1.5f);
                // the throw sound
                MC_Feel.PlayWords("spear", new[] { "throw", "whoosh", "spear" }, from, 1f, 1f);
                HashSet<DataHandler> stuck = new HashSet<DataHandler>();
                float gone = 0f; Vector3 at = from;
                float speed = 45f;  // a thrown spear, not a slow drifting one
                // The spear flies at 45 units a second until it has covered len. For example, len
                // 6 at 60 fps means steps of 0.75 and about 8 frames of flight.
                while (gone < len && spear != null)
                {
                    float step = speed * Time.deltaTime;
                    // A ray the length of this frame's step against the "Map" layer stops the
                    // spear before it enters level geometry.
                    if (Physics.Raycast(at, dir, step, LayerMask.GetMask("Map"))) break;
                    at += dir * step; gone += step;
                    spear.transform.position = at;
                    // Foes within 1.3 of the head are pierced once each and knocked along the
                    // flight direction.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, at, 1.3f))
                        if (stuck.Add(f))
                        {
                            Hurt(c, f, c.amount, dir * 9f, 1.5f);
                            MC_Redo.Impact(f.mainRig.position, col, 0.9f, MC_Redo.ImpactStyle.Pierce);
                            MC_Vfx.Burst(f.mainRig.position + dir * 0.4f, BloodRed, 30, 8f, 0.18f, 0.6f, 1.5f, 0.2f);
                        }
                    yield return null;
                }
                if (spear != null)
                {
                    // The landing spot is the ground below wherever the spear stopped, whether it
                    // hit a wall or ran its full length.
                    Vector3 spot = MC_PFx.Ground(at);  // planted where it stops
                    spear.transform.position = spot + Up * 0.7f - dir * 0.6f;
                    spear.transform.rotation = Quaternion.LookRotation((dir + Vector3.down * 0.8f).normalized); // leaned, buried
                    Object.Destroy(spear, 1.2f);
                    // Six spikes ring the spear 60 degrees apart.
                    for (int i = 0; i < 6; ++i)  // blood spikes around the planted spear
                    {
                        Vector3 outd = Quaternion.AngleAxis(i * 60f, Vector3.up) * dir;
                        Ribbon(new[] { spot + outd * 0.3f, spot + (outd + Up * 1.4f) * 0.9f },
                            col, 0.22f, 0.9f);
                    }
                    MC_SeriesLook.Blood(spot, 1.2f);
                    MC_FxPlus.Shockwave(spot, 0.2f, 2.2f, col, 0.4f);
                    // Foes near the landing take half damage, and the shared stuck set keeps
                    // already-pierced foes from being hit again.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, spot, 1.8f))
                        if (stuck.Add(f)) Hurt(c, f, c.amount * 0.5f, Vector3.zero, 3f);  // impaled on arrival
                }
            }
            // Bang: the weakest ally close by is bled dry (or else the wielder pays in his own blood),
            // the charge is aimed from his finger at the target, then a beam crashes down on it.
            internal static IEnumerator Bang(MC_AbilityCtx c)
            {
                // The target is looked for within max(5, radius); with none, the ability does
                // nothing.
                DataHandler targ = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
                if (targ == null) yield break;
                Color col = Col(c, new Color(0.85f, 0.1f, 0.1f));
                // the blood to draw: the weakest ally within range other than the wielder, else the wielder's own
                DataHandler ally = null;
                // "Weakest" here means the lowest max health, not the lowest current health, and
                // the wielder is excluded.
                foreach (DataHandler m in MC_AbilityKit.Near(c, c.Pos, 10f, true))
                    if (m != c.data && (ally == null || m.maxHealth < ally.maxHealth)) ally = m;
                Vector3 finger = Hand(c, true) + c.Forward * 0.3f;
                if (ally != null)
                {
                    Ribbon(Serpent(ally.mainRig.position, finger, 0.4f, 1f, 0f, 12), new Color(0.3f, 0f, 0.05f, 0.8f), 0.2f, 0.6f);
                    MC_Vfx.Burst(ally.mainRig.position, new Color(0.15f, 0.05f, 0.05f), 30, 4f, 0.25f, 0.8f, -0.5f, 0.5f);
                    // The damage is the ally's whole current health plus 9999, so the chosen ally
                    // is drained outright.
                    MC_PFx.Damage(ally, ally.health + 9999f, Vector3.up, null);
                }
                else SelfCost(c, c.count);
                // held: a red bolt runs from the finger to the target
                float w = Charge(c, 0.45f), t0 = Time.time;
                // The glow lives w + 0.15 s so it covers the whole hold.
                MC_FxAnim dot = MC_FxPlus.GlowPiece(finger, col, 0.6f, w + 0.15f, true);
                while (Time.time < t0 + w && MC_PFx.Alive(c.data) && MC_PFx.Alive(targ))
                {
                    // Every 0.04 s the finger point is re-aimed toward the target's flat
                    // direction, and the bolt is redrawn to it.
                    finger = Hand(c, true) + Flat(targ.mainRig.position - c.Pos) * 0.3f;
                    if (dot != null) dot.transform.position = finger;
                    MC_PFx.Bolt(finger, targ.mainRig.position, new Color(1f, 0.15f, 0.1f, 0.6f), 0.015f, 0.05f);
                    yield return new WaitForSeconds(0.04f);
                }
                // If either side died during the hold, nothing fires.
                if (!MC_PFx.Alive(targ) || !MC_PFx.Alive(c.data)) yield break;
                // "BANG" as the hand lets go
                MC_FloatText.Show(c.data.mainRig.transform, "BANG", col);
                MC_FxPlus.Glow(finger, Color.white, 1.6f, 0.15f, true);
                MC_Vfx.Flash(finger, col, 6f, 5f, 0.15f);
                MC_FxRework.Ring(finger, Flat(targ.mainRig.position - c.Pos), col, 0.2f, 1.2f, 0.25f);
                // a short beat before the strike
                yield return new WaitForSeconds(0.25f);
                // The target is checked again after the 0.25 s beat.
                if (!MC_PFx.Alive(targ)) yield break;
                Vector3 head = targ.mainRig.position, spot = MC_PFx.Ground(head);
                // Two beams fall from 14 above the ground: a wide translucent one and a thin white
                // core.
                MC_FxPlus.Beam(new[] { spot + Up * 14f, spot },
                    new Color(col.r, col.g, col.b, 0.5f), 3f, 0.3f, 0.7f);
                MC_FxPlus.Beam(new[] { spot + Up * 14f, spot }, Color.white, 0.6f, 0.2f, 0.7f);
                MC_SeriesLook.PressureSlab(spot, 1.6f);
                // The strike pushes the target straight down.
                Hurt(c, targ, c.amount, Vector3.down * 8f, 0f);
                MC_Redo.Impact(head, col, 2f, MC_Redo.ImpactStyle.Dark);
                MC_HeroFx.Crater(spot, 2f, new Color(0.5f, 0f, 0f, 0.6f), -1f);
                MC_SeriesLook.Blood(head, 1.4f);
                MC_Redo.Debris(spot, col, 1f);
                MC_HeroFx.ImpactFrame(head, col, 1f);
                MC_CamShake.Shake(0.3f, 0.3f);
            }
            // a glowing eye: three rings turned to its facing, the innermost the hottest
            static void EyeRings(Vector3 at, Vector3 facing, Color col, float size, float life)
            {
                // The rings are flat-faced to the facing, with radii of 0.3–0.35, 0.65–0.7 and
                // 1.0–1.05 times size; only the innermost is drawn hot.
                Vector3 f = Flat(facing);
                for (int g = 0; g < 3; ++g)
                    MC_FxRework.Ring(at, f, g == 0 ? MC_FxPlus.Hot(col, 0.4f) : col,
                        size * (0.3f + g * 0.35f), size * (0.35f + g * 0.35f), life);
            }
            // Control: marks the foes in range; any that die while marked rise again on the wielder's
            // team, and the living ones show glowing eyes every second.
            internal static IEnumerator Control(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.95f, 0.78f, 0.35f));
                // The radius is at least 2, and the mark lasts at least half a second.
                float r = Mathf.Max(2f, c.radius), mark = Mathf.Max(0.5f, c.duration);
                // The team is read once at cast, and every revived foe joins it.
                Team team = c.Team;
                EyeRings(c.Pos + Up * 0.8f + c.Forward * 0.5f, c.Forward, col, 1.2f, 0.8f);
                for (int i = 0; i < 3; ++i)
                    MC_FxPlus.Shockwave(c.Feet, 0.3f + i * 0.4f, r * (0.6f + i * 0.2f), col, 0.6f + i * 0.15f);
                MC_SeriesLook.Ultimate(c.Pos, col, false);
                // Only foes in range at the moment of casting are marked; later arrivals are never
                // added.
                List<DataHandler> marked = MC_AnimeKit.Foes(c, c.Pos, r);
                foreach (DataHandler m in marked) MC_StatusRunner.Mark(m, mark, col);
                // The chains last at most 2.5 s, even when the mark lasts longer.
                MC_SeriesLook.Chains(c.data.mainRig.transform, marked, Mathf.Min(mark, 2.5f), new Color(0.35f, 0.3f, 0.25f));
                float end = Time.time + mark, nextEye = 0f;
                // The loop ends early once no marked foe is left.
                while (Time.time < end && marked.Count > 0)
                {
                    // Eyes are drawn once per second, while the loop itself ticks every 0.2 s.
                    bool eyes = Time.time >= nextEye;
                    if (eyes) nextEye = Time.time + 1f;
                    for (int i = marked.Count - 1; i >= 0; --i)
                    {
                        DataHandler m = marked[i];
                        if (m == null || m.unit == null || m.mainRig == null) { marked.RemoveAt(i); continue; }
                        if (m.Dead)
                        {
                            marked.RemoveAt(i);
                            // The revive share is amount clamped to 1–100, then divided by 100.
                            // For example, amount 40 gives 0.4, and amount 0 gives 0.01. The
                            // effects play only when ReviveInPlace reports success.
                            if (MC_BodySnapshot.ReviveInPlace(m.unit, team, Mathf.Clamp(c.amount, 1f, 100f) / 100f))
                            {
                                MC_FxPlus.Pillar(MC_PFx.Ground(m.mainRig.position), col, 0.8f, 5f, 0.7f);
                                EyeRings(m.mainRig.position + Up * 1.4f, c.Pos - m.mainRig.position, col, 0.6f, 1.2f);
                                // The 99999 s glow keeps the eyes lit for as long as the revived
                                // unit lasts.
                                MC_Vfx.GlowEyes(m.unit, col, 99999f);
                                MC_FloatText.Show(m.mainRig.transform, "OBEY", col);
                            }
                        }
                        else if (eyes)
                            EyeRings(m.mainRig.position + Up * 1.3f, c.Pos - m.mainRig.position,
                                new Color(col.r, col.g, col.b, 0.7f), 0.35f, 0.9f);
                    }
                    yield return new WaitForSeconds(0.2f);
                }
            }
            /// <summary>
            /// Draws an eye outline across the facing's side axis. The two 12-point arcs span −size
            /// to size, bulging up and down by a sine that peaks at 0.45 × size in the middle, with
            /// a ring and a hot glow at the center.
            /// </summary>
            static void Eye(Vector3 at, Vector3 facing, Color col, float size, float life)
            {
                // nrm is the horizontal normal to the side axis; it gives the ring's facing.
                Vector3 side = Side(facing), nrm = Vector3.Cross(side, Up);
                Vector3[] up = new Vector3[12], dn = new Vector3[12];
                for (int i = 0; i < 12; ++i)
                {
                    float f = i / 11f, across = (f - 0.5f) * 2f * size, lift = Mathf.Sin(f * Mathf.PI) * size * 0.45f;
                    up[i] = at + side * across + Up * lift;
                    dn[i] = at + side * across - Up * lift;
                }
                Ribbon(up, col, 0.1f * size, life); Ribbon(dn, col, 0.1f * size, life);
                MC_FxRework.Ring(at, nrm, col, size * 0.25f, size * 0.32f, life);
                MC_FxPlus.Glow(at, MC_FxPlus.Hot(col, 0.5f), size * 0.5f, life, true);
            }
        }
    }
}
