/*
 * Ability coroutines and hack payloads for the Cyber set, each driven by an MC_AbilityCtx whose
 * data, radius, duration, amount, count and position set targeting, timing and damage.
 * ForceLightning, Phasing and Tornado loop until a time deadline or the caster's death, yielding
 * between ticks and dealing damage per tick. MassPunch runs a timed lap and then lands one strike.
 * A hack goes through Hack, which picks a target and calls Pay before starting HackRun; HackRun
 * plays the wind-up, checks again that both bodies live, then calls a payload such as
 * ShortCircuit, Overheat, Malfunction, RebootOptics or SynapseBurnout. Payloads with lasting
 * effects start their own coroutine on MC_Redo.R and return at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using GarneNo;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // ================================ CYBER ================================
        private static partial class Cyber
        {
            // FORCE LIGHTNING: both hands arc to the nearest live foe and FOLLOW it while it's in reach, switching to a new one when it dies or escapes. Foes in the same line take a thinner bolt; each forked jump to a fresh foe deals 60% damage.
            internal static IEnumerator ForceLightning(MC_AbilityCtx c)
            {
                var me = c.data;
                // Reach has a floor of 3, so a radius of 0 or 2 still gives a 3-unit range.
                float reach = Mathf.Max(3f, c.radius);
                var target = MC_AnimeKit.Target(c, reach);
                if (target == null) yield break;
                Color col = MC_AnimeKit.Col(c, new Color(0.55f, 0.6f, 1f));
                // The channel lasts at least 0.3 s, even when the duration is zero or negative.
                float secs = Mathf.Max(0.3f, c.duration);
                float wind = MC_AnimeKit.Charge(c, 0.2f);
                // The root covers the wind-up and the channel, and the upright hold lasts 0.3 s
                // longer than both.
                MC_AnimeKit.Root(c, secs + wind);
                MC_StayUpright.For(me, secs + wind + 0.3f);
                // A wind-up of zero or less skips the crackles and the wait. Otherwise each hand's
                // crackle runs as its own coroutine while this one waits out the same time.
                if (wind > 0f)
                {
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(Hand(me, true), col, wind, 0.04f, 0.4f));
                    MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(Hand(me, false), col, wind, 0.04f, 0.4f));
                    yield return new WaitForSeconds(wind);
                }
                // Damage per tick is 10% of amount. For example, amount 50 gives 5 to the main
                // target, 2.5 to each foe in the line and 3 to each fork.
                float per = c.amount * 0.1f;
                float end = Time.time + secs;
                // The set is made once and cleared every tick, so a foe can be forked again on
                // later ticks.
                var done = new HashSet<DataHandler>();
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    // The target is replaced when it dies or is more than reach + 3 from the
                    // caster. With reach 3, a target 6.5 units away is dropped.
                    if (!MC_PFx.Alive(target) ||
                        (target.mainRig.position - c.Pos).magnitude > reach + 3f)
                    {
                        // If no foe is left within reach, the channel ends before its deadline.
                        var near = MC_AnimeKit.NearestFoes(c, 1, reach);
                        if (near.Count == 0) break;
                        target = near[0];
                    }
                    Vector3 at = target.mainRig.position;
                    // This flattened direction is used for the knock-back and as the axis of the
                    // 25° line cone.
                    Vector3 away = MC_AnimeKit.Flat(at - c.Pos);
                    for (int h = 0; h < 2; h++)
                    {
                        // Pass 0 uses the hand picked by true and pass 1 the other, so each hand
                        // gets a main bolt and a thin white side branch.
                        Vector3 from = Hand(me, h == 0).position;
                        MC_Vfx.Lightning(from, at, col, 0.09f, 0.12f, 12, 0.6f);
                        // The branch starts at a random point 40–70% along the main bolt and ends
                        // at a spot within 0.9 of the target.
                        MC_Vfx.Lightning(Vector3.Lerp(from, at, UnityEngine.Random.Range(0.4f, 0.7f)),
                            at + UnityEngine.Random.insideUnitSphere * 0.9f, Color.white, 0.04f, 0.1f, 6, 0.4f);
                    }
                    MC_FxPlus.Glow(at, col, 1.2f, 0.12f, true);
                    MC_Vfx.Flash(Hand(me, true).position, col, 5f, 3f, 0.1f);
                    MC_AnimeKit.Hurt(c, target, per, away * 0.6f, 0f);
                    var st = MC_TimedBuff.For(target);
                    // The shock is set again on every tick. The null-conditional skips it for a
                    // body that has no MC_TimedBuff.
                    st?.Set("mc_flshock", 0.4f, -0.6f, 0f, 0.25f);
                    foreach (var extra in MC_AnimeKit.Foes(c, c.Pos, reach))
                    {
                        if (extra == target) continue;
                        // Only foes within 25° of the main bolt on the flat plane count as in
                        // line. A foe 30° off takes no extra hit on this tick.
                        if (Vector3.Angle(away, MC_AnimeKit.Flat(extra.mainRig.position - c.Pos)) >= 25f) continue;
                        MC_Vfx.Lightning(Hand(me, true).position, extra.mainRig.position, col, 0.05f, 0.1f, 9, 0.5f);
                        MC_AnimeKit.Hurt(c, extra, per * 0.5f, away * 0.4f, 0f);
                    }
                    // FORKED LIGHTNING — up to count bounces (at most 6) at 0.6x: each jumps to the nearest foe not yet struck.
                    done.Clear(); done.Add(target);
                    DataHandler hop = target;
                    // Bounces are capped at count clamped to 0–6, so a negative count gives no
                    // forks.
                    for (int j = 0; j < Mathf.Clamp(c.count, 0, 6); j++)
                    {
                        DataHandler next = null;
                        // Each hop takes the first unstruck foe that Foes yields within 4 of the
                        // current hop, not within 4 of the main target.
                        foreach (var f in MC_AnimeKit.Foes(c, hop.mainRig.position, 4f))
                        {
                            if (done.Contains(f)) continue;
                            next = f;
                            break;
                        }
                        if (next == null) break;
                        done.Add(next);
                        MC_Vfx.Lightning(hop.mainRig.position, next.mainRig.position, col, 0.06f, 0.1f, 8, 0.4f);
                        MC_AnimeKit.Hurt(c, next, per * 0.6f, Vector3.zero, 0f);
                        // The chain then jumps from the foe just struck, so a long chain can reach
                        // well beyond 4 units of the main target.
                        hop = next;
                    }
                    yield return zap;
                }
            }

            // A blade of light — a tinted rim around a white core, on a grey hilt.
            private static GameObject Saber(Color col, float life)
            {
                // The root owns the hilt, the three blade lines and the tip, so moving or
                // destroying it moves or destroys the whole saber.
                var root = new GameObject("MC_Lightsaber");
                MC_SeriesLook.Model.Box(new Color(0.55f, 0.55f, 0.6f),
                    new Vector3(0.06f, 0.06f, 0.30f), life).transform.SetParent(root.transform, false);
                // Widths pair with colours by index: a 0.30 faint rim, a 0.11 full-colour blade
                // and a 0.045 white core, all on the same endpoints.
                float[] wid = { 0.30f, 0.11f, 0.045f };
                Color[] cols = { A(col, 0.35f), col, Color.white };
                for (int k = 0; k < 3; k++)
                {
                    var lr = MC_Vfx.Line("MC_SaberBlade", cols[k], wid[k], 2);
                    // Each line uses local space, so the blade follows the root as it turns or
                    // moves.
                    lr.useWorldSpace = false;
                    lr.transform.SetParent(root.transform, false);
                    lr.SetPosition(0, new Vector3(0f, 0f, 0.15f));
                    lr.SetPosition(1, new Vector3(0f, 0f, 1.25f));
                }
                var tip = new GameObject("MC_SaberTip");
                tip.transform.SetParent(root.transform, false);
                // The trail anchor sits at 1.15, close to the blade's end at 1.25, so the trail
                // follows the sweep of the blade's tip.
                tip.transform.localPosition = new Vector3(0f, 0f, 1.15f);
                MC_Vfx.Trail(tip.transform, col, 0.35f, 0.12f, life);
                // The root is destroyed after life seconds, and its children go with it.
                UnityEngine.Object.Destroy(root, life);
                return root;
            }

            // MASS PUNCH — run a short lap of steps around the approach, then land beside the target and strike: a white strike flash, a punch blast, and the game's swing poses the blow.
            internal static IEnumerator MassPunch(MC_AbilityCtx c)
            {
                var me = c.data;
                // The target search uses c.radius as given, with no floor as the other abilities
                // have.
                var target = MC_AnimeKit.Target(c, c.radius);
                if (target == null) yield break;
                Color col = MC_AnimeKit.Col(c, Speed);
                MC_StayUpright.For(me, 2f);
                MC_Vfx.Trail(me.mainRig.transform, col, 0.5f, 0.4f, 1.5f);          // a rush with nothing behind it is no rush
                MC_Vfx.Trail(me.mainRig.transform, SpeedRed, 0.25f, 0.3f, 1.5f);

                // A wind-up of zero or less skips the lap, and the caster goes straight to the
                // landing.
                float wind = MC_AnimeKit.Charge(c, 0.4f);
                if (wind > 0f)
                {
                    Vector3 o = c.Pos;
                    Vector3 fwd = MC_AnimeKit.Flat(target.mainRig.position - o);
                    Vector3 side = Vector3.Cross(Vector3.up, fwd);
                    // The waypoints come from the start position and facing, with side pointing
                    // right of fwd: 5 back and 4 right, 9 back, 5 back and 4 left, then 3 back.
                    Vector3[] lap = { o - fwd * 5f + side * 4f, o - fwd * 9f, o - fwd * 5f - side * 4f, o - fwd * 3f };
                    // The lap stops early if the caster dies. The check after the loop then ends
                    // the rush.
                    for (int i = 0; i < lap.Length && MC_PFx.Alive(me); i++)
                    {
                        Vector3 from = c.Pos;
                        MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(from, lap[i] - from));
                        // Each streak runs from the position read before the move to the one read
                        // after it. The last argument rises 0.15 per step: 0.6, 0.75, 0.9, 1.05.
                        MC_Redo.Streak(from, c.Pos, col, 0.6f + 0.15f * i);
                        // Each of the four steps waits a quarter of the wind-up. A 0.4 s wind-up
                        // gives 0.1 s steps.
                        yield return new WaitForSeconds(wind / lap.Length);
                    }
                }

                // A death mid-wind-up ends the rush.
                if (!MC_PFx.Alive(me) || !MC_PFx.Alive(target)) yield break;
                // Land just short of the target, facing it.
                Vector3 ahead = c.Pos;
                Vector3 face = MC_AnimeKit.Flat(target.mainRig.position - ahead);
                // The landing spot is 1.1 units short of the target, along the flat line from the
                // caster's post-lap position.
                Vector3 spot = target.mainRig.position - face * 1.1f;
                MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(ahead, spot - ahead));
                MC_Redo.Streak(ahead, c.Pos, col, 1.5f);
                // The strike point is read again after the move, so the effects land where the
                // target stands now.
                Vector3 at2 = target.mainRig.position;
                MC_GameSwing.Toward(me, target, 0f);
                MC_HeroFx.ImpactFrame(at2, col, 1.4f);
                MC_CamShake.FovPunch(9f, 0.35f);
                MC_FxPlus.Glow(at2, Color.white, 6f, 0.3f, true);                   // the STRIKE FLASH: filled on frame one, not ramped
                MC_Fx3.Punch(at2, face, col, 3.5f);                                 // the BLOW: before the knock-back
                MC_Fx3.AirBlast(at2, face, 16f, 40f, col, 2.2f);
                MC_Redo.Impact(at2, col, 2.5f, MC_Redo.ImpactStyle.Energy);
                MC_Redo.Shockwave(MC_PFx.Ground(at2), col, 8f, 0.45f);
                MC_Redo.Debris(MC_PFx.Ground(at2), col, 1.2f);
                // The main target takes the full amount, pushed 40 along the strike line.
                MC_AnimeKit.Hurt(c, target, c.amount, face * 40f, 10f);
                // ...and whatever shares the line gets a thinner coat of the same lesson.
                foreach (var extra in MC_AnimeKit.Foes(c, at2, 12f))
                {
                    if (extra == target) continue;
                    // A foe within 2 of the 12-unit line ahead takes 35%. Any other foe within 3
                    // of the impact takes 30%, pushed outward. With amount 100 that is 35 and 30.
                    // A foe that meets both tests gets only the line hit.
                    if (MC_AnimeKit.SegDist(extra.mainRig.position, at2, at2 + face * 12f) < 2f)
                        MC_AnimeKit.Hurt(c, extra, c.amount * 0.35f, face * 20f, 5f);
                    else if ((extra.mainRig.position - at2).magnitude < 3f)
                        MC_AnimeKit.Hurt(c, extra, c.amount * 0.3f, MC_AnimeKit.Flat(extra.mainRig.position - at2) * 15f, 4f);
                }
            }

            // PHASING — dodges everything for the duration and shocks whatever it passes through, then releases a burst around itself.
            internal static IEnumerator Phasing(MC_AbilityCtx c)
            {
                var me = c.data;
                Color col = MC_AnimeKit.Col(c, new Color(1f, 0.9f, 0.5f));
                // Phasing lasts at least 0.2 s.
                float secs = Mathf.Max(0.2f, c.duration);
                var st = MC_TimedBuff.For(me);
                st?.Set("mc_phasing", 1.15f, 0f, 1f, secs);
                MC_Passives.GiveDodges(me, 99, secs, col);
                // The host is optional. When it exists, its dodge bonus is set to 100 until the
                // phase ends.
                if (c.host != null) { c.host.dodgeBonus = 100f; c.host.dodgeBonusUntil = Time.time + secs; }
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f, col, 0.4f);
                MC_FxPlus.Glow(c.Pos, col, 2f, 0.3f, false);
                float end = Time.time + secs;
                // nextHit starts at 0, so the first loop pass makes contact hits at once.
                float nextHit = 0f;
                bool flip = false;
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    // flip swaps every 0.05 s tick, so the ghost images alternate between the two
                    // tints.
                    flip = !flip;
                    MC_FxPlus.GhostUnit(c.unit, UnityEngine.Random.insideUnitSphere * 0.18f,
                        flip ? A(col, 0.35f) : A(SpeedRed, 0.25f), 0.08f);
                    // Each tick has a 40% chance of a short spark.
                    if (UnityEngine.Random.value < 0.4f)                 // the dimension refusing the mass
                    {
                        Vector3 sp = c.Pos + UnityEngine.Random.insideUnitSphere * 0.6f;
                        MC_Vfx.Lightning(sp, sp + UnityEngine.Random.onUnitSphere * 0.6f, col, 0.03f, 0.08f, 4, 0.3f);
                    }
                    if (Time.time >= nextHit)                            // contact range: bodies pass THROUGH each other
                    {
                        // Contact hits come every 0.3 s at a flat 15, not scaled by c.amount. A 1
                        // s phase gives about four rounds.
                        nextHit = Time.time + 0.3f;
                        foreach (var foe in MC_AnimeKit.Foes(c, c.Pos, 1.4f))
                        {
                            MC_AnimeKit.Hurt(c, foe, 15f, Vector3.zero, 0f);
                            MC_TimedBuff.For(foe)?.Set("mc_phased", 0.5f, -0.3f, 0f, 0.5f);
                            MC_Vfx.Lightning(c.Pos, foe.mainRig.position, col, 0.03f, 0.1f, 5, 0.2f);
                        }
                    }
                    yield return new WaitForSeconds(0.05f);
                }
                // If the caster dies while phased, there is no release.
                if (!MC_PFx.Alive(me)) yield break;
                // The release: its damage grows with the time spent phased.
                float kept = 40f + 10f * secs;
                // The release hits foes within 3 for 40 + 10 × secs, so a 2 s phase deals 60 to
                // each.
                foreach (var foe in MC_AnimeKit.Foes(c, c.Pos, 3f))
                {
                    MC_AnimeKit.Hurt(c, foe, kept, MC_AnimeKit.Flat(foe.mainRig.position - c.Pos) * 8f, 2f);
                }
                MC_Redo.Impact(c.Pos, col, 1.2f, MC_Redo.ImpactStyle.Energy);
                MC_Redo.Shockwave(c.Feet, col, 3.5f, 0.45f);
            }

            // Lays a loop's points out as a flat circle around the centre, turned by spin.
            private static void SetRing(LineRenderer lr, Vector3 centre, float r, float spin)
            {
                // The renderer's existing point count is used, and the points are spaced evenly
                // over a full turn from spin. With 28 points they sit about 12.9° apart.
                int n = lr.positionCount;
                for (int k = 0; k < n; k++)
                {
                    float a = spin + k / (float)n * Mathf.PI * 2f;
                    lr.SetPosition(k, centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
            }

            /// <summary>
            /// Spins a funnel of six rings around a ground centre. The caster orbits inside it
            /// while foes in radius are pulled, swirled and hurt, and at the end the funnel bursts
            /// outward.
            /// </summary>
            internal static IEnumerator Tornado(MC_AbilityCtx c)
            {
                var me = c.data;
                Color col = MC_AnimeKit.Col(c, Speed);
                // Duration has a floor of 0.5 and radius a floor of 2.
                float secs = Mathf.Max(0.5f, c.duration);
                float rad = Mathf.Max(2f, c.radius);
                var target = MC_AnimeKit.Target(c, rad + 8f);
                // The centre is the target's ground point, or with no target a point 0.6 × rad
                // ahead of the caster. With rad 5 that is 3 units ahead.
                Vector3 centre = MC_PFx.Ground(target != null ? target.mainRig.position : (c.Pos + c.Forward * rad * 0.6f));
                // The caster orbits at 55% of the funnel radius, inside the pull area.
                float runR = rad * 0.55f;
                MC_StayUpright.For(me, secs + 0.5f);
                MC_Vfx.Trail(me.mainRig.transform, col, 0.6f, 0.5f, secs);
                MC_Vfx.Trail(me.mainRig.transform, SpeedRed, 0.3f, 0.35f, secs);

                Color ca = A(col, 0.45f);
                Color cb = A(Color.white, 0.45f);
                var rings = new LineRenderer[6];
                for (int k = 0; k < 6; k++)
                    rings[k] = MC_FxPlus.MakeLoop("MC_SpeedTornado", k % 2 == 0 ? ca : cb, 0.18f + k * 0.05f, 28);

                // Each pull round deals 20% of amount every 0.2 s, about the full amount per
                // second to a foe that stays inside.
                float per = c.amount * 0.2f;
                float start = Time.time;
                float end = start + secs;
                // The orbit angle starts at the caster's current bearing from the centre, so the
                // first step does not cut across the funnel.
                float ang = Mathf.Atan2(c.Pos.z - centre.z, c.Pos.x - centre.x);
                float nextGhost = 0f, nextBolt = 0f, nextPull = 0f;
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    // At 16 rad/s the caster makes about 2.5 laps a second. Y is dropped from the
                    // run, so only horizontal motion is asked for.
                    ang += Time.deltaTime * 16f;                                    // drawn INTO the storm, orbiting at run radius
                    Vector3 at = centre + new Vector3(Mathf.Cos(ang) * runR, 0f, Mathf.Sin(ang) * runR);
                    Vector3 run = at - c.Pos; run.y = 0f;
                    MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(c.Pos, run));
                    // grow rises from 0 to 1 over 0.4 s and scales the ring heights and radii.
                    // Ring k ends at height 0.2 + 0.8k with radius rad × (0.3 + 0.14k); with rad 5
                    // the top ring sits at 4.2 with radius 5.
                    float grow = Mathf.Clamp01((Time.time - start) / 0.4f);         // the funnel ACCUMULATES — rings grow up the column
                    for (int k = 0; k < 6; k++)
                        SetRing(rings[k], centre + Vector3.up * (0.2f + k * 0.8f * grow),
                            rad * (0.3f + 0.14f * k) * grow, Time.time * (9f - k));
                    if (Time.time >= nextGhost)
                    {
                        nextGhost = Time.time + 0.05f;
                        MC_FxPlus.GhostUnit(c.unit, Vector3.zero, A(col, 0.5f), 0.25f);
                    }
                    if (Time.time >= nextBolt)
                    {
                        nextBolt = Time.time + 0.08f;
                        float a = UnityEngine.Random.value * Mathf.PI * 2f;
                        float h = UnityEngine.Random.Range(0.3f, 4f);
                        // Each bolt starts at half the radius and a random height. It ends 0.8 rad
                        // further around, at 0.6 of the radius and 0.8 higher.
                        Vector3 p0 = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rad * 0.5f + Vector3.up * h;
                        Vector3 p1 = centre + new Vector3(Mathf.Cos(a + 0.8f), 0f, Mathf.Sin(a + 0.8f)) * rad * 0.6f + Vector3.up * (h + 0.8f);
                        MC_Vfx.Lightning(p0, p1, col, 0.06f, 0.18f, 6, 0.3f);
                    }
                    if (Time.time >= nextPull)
                    {
                        nextPull = Time.time + 0.2f;
                        MC_Vfx.Burst(centre + Vector3.up * 0.2f, new Color(0.7f, 0.65f, 0.55f, 0.6f),
                            5, 4f, 0.5f, 0.6f, -0.05f, rad * 0.6f);
                        foreach (var foe in MC_AnimeKit.Foes(c, centre, rad))
                        {
                            // The inward pull is flattened. The swirl is at right angles to it,
                            // and the impulse mixes 1.5 inward, 2.5 around and 1.8 upward.
                            Vector3 pull = centre - foe.mainRig.position; pull.y = 0f;
                            Vector3 swirl = Vector3.Cross(Vector3.up, pull).normalized;
                            MC_UnitOps.Impulse(foe, pull.normalized * 1.5f + swirl * 2.5f + Vector3.up * 1.8f);
                            MC_AnimeKit.Hurt(c, foe, per, Vector3.zero, 0f);
                        }
                    }
                    yield return null;
                }
                // The rings are destroyed before the death check, so a dead caster still leaves
                // none behind.
                foreach (var lr in rings) UnityEngine.Object.Destroy(lr.gameObject);
                if (!MC_PFx.Alive(me)) yield break;
                // The funnel bursts outward.
                foreach (var foe in MC_AnimeKit.Foes(c, centre, rad * 1.2f))
                {
                    MC_AnimeKit.Hurt(c, foe, c.amount * 0.5f,
                        MC_AnimeKit.Flat((foe.mainRig.position - centre)) * 14f, 6f);
                }
                MC_Redo.Shockwave(centre, col, rad * 1.4f, 0.45f);
                MC_Redo.Impact(centre + Vector3.up * 1.5f, col, rad * 0.4f, MC_Redo.ImpactStyle.Blunt);
            }

            // ---------------- the hack payloads ----------------
            // Aims at a foe in reach and pays the cost; the wind-up beams run from the hand to the target, then the lock-on shows, the target is scanned, and the payload lands.
            internal static void Hack(MC_AbilityCtx c, string name, Color col,
                Action<MC_AbilityCtx, DataHandler, Color> payload)
            {
                // Contagion uses a fixed reach of 30. Every other hack uses the radius with a
                // floor of 5.
                float reach = name == "Contagion" ? 30f : Mathf.Max(5f, c.radius);
                var target = MC_AnimeKit.Target(c, reach);
                // Pay runs only once a target is found, so a cast with no target costs nothing.
                if (target == null || !Pay(c, name)) return;
                // The sequence runs on MC_Redo.R, so Hack returns before the payload lands.
                MC_Redo.R.StartCoroutine(HackRun(c, name, target, col, payload));
            }

            private static IEnumerator HackRun(MC_AbilityCtx c, string name, DataHandler t, Color col,
                Action<MC_AbilityCtx, DataHandler, Color> payload)
            {
                float wind = MC_AnimeKit.Charge(c, 0.6f);
                if (wind > 0f)
                {
                    // The brackets last 0.15 s longer than the wind-up and overlap the lock-on.
                    MC_Redo.R.StartCoroutine(Brackets(t, col, wind + 0.15f));
                    MC_Redo.R.StartCoroutine(ScanSweep(t, col, wind, false));
                    var hand = Hand(c.data, true);
                    float t0 = Time.time;
                    // The beam loop stops as soon as the target or the caster dies.
                    while (Time.time < t0 + wind && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                    {
                        // THE BEAM POURS OUT of the hand: packets SPAWN at it and run down to the target
                        Vector3 from = hand.position;
                        Vector3 to = t.mainRig.position;
                        // side is a 0.12 horizontal offset at right angles to the beam, which
                        // splits it into two parallel strands.
                        Vector3 side = Vector3.Cross(Vector3.up, (to - from).normalized) * 0.12f;
                        MC_FxPlus.Beam(new[] { from + side, to + side }, A(col, 0.5f), 0.03f, 0.1f, 0.5f);
                        MC_FxPlus.Beam(new[] { from - side, to - side }, A(col, 0.5f), 0.03f, 0.1f, 0.5f);
                        // pr cycles from 0 to 1 3.5 times a second. The second packet runs half a
                        // cycle behind it on the other strand.
                        float pr = Mathf.Repeat((Time.time - t0) * 3.5f, 1f);
                        MC_FxPlus.Glow(Vector3.Lerp(from, to, pr) + side, Color.white, 0.3f, 0.1f, false);
                        MC_FxPlus.Glow(Vector3.Lerp(from, to, Mathf.Repeat(pr + 0.5f, 1f)) - side, col, 0.3f, 0.1f, false);
                        yield return tick;
                    }
                }
                // The target or the caster died mid-wind-up: no payload
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                Vector3 at = t.mainRig.position;
                HexPanel(at + Vector3.up * 0.3f, col, CrossMax, 0.45f);        // the LOCK-ON
                MC_FxPlus.Glow(at, col, 2.2f, 0.25f, true);
                Split(t, 0.12f, 0.2f);
                MC_CyberFx.Scan(t, col, 0.5f);
                MC_CyberFx.GlitchText(at + Vector3.up * 1.9f, name.ToUpperInvariant(), col, 0.55f);
                // The payload gets the same context, target and colour, and runs only after the
                // checks above.
                payload(c, t, col);
            }

            // SHORT CIRCUIT: eight bolts fan into the body and one cuts down from above; it hits harder on a body carrying passive 50 and on heavy bodies, then stuns briefly.
            internal static void ShortCircuit(MC_AbilityCtx c, DataHandler t, Color col)
            {
                Vector3 at = t.mainRig.position;
                // Passive 50 multiplies by 1 + max(50, pct)/100, so by at least 1.5; pct 80 gives
                // 1.8. A body with maxHealth of 1500 or more gets a further ×1.5, so both together
                // give 2.25 or more.
                float mult = (MC_Passives.Has(t, 50, out float pct, out float _) ? 1f + Mathf.Max(50f, pct) / 100f : 1f)
                    * (t.maxHealth >= 1500f ? 1.5f : 1f);
                for (int k = 0; k < 8; k++)                          // eight branches, fanned over the body
                {
                    // The branch starts lie on a 1.4-unit ring every 45°, alternating 1.2 above
                    // and 0.6 below the body.
                    Vector3 f = at + Quaternion.AngleAxis(k * 45f, Vector3.up) * Vector3.forward * 1.4f
                        + Vector3.up * (k % 2 == 0 ? 1.2f : -0.6f);
                    MC_Vfx.Lightning(f, at, col, 0.08f, 0.35f, 8, 0.35f);
                }
                MC_Vfx.Lightning(at + Vector3.up * 4f, at, Color.white, 0.12f, 0.3f, 10, 0.4f);   // the bolt cutting DOWN from above
                MC_Redo.Impact(at, col, 1.3f, MC_Redo.ImpactStyle.Energy);
                MC_FxPlus.Streaks(at, Color.white, 16, 9f, 0.3f, 0.07f, 0.4f);
                MC_Vfx.Flash(at, col, 8f, 5f, 0.2f);
                MC_Redo.R.StartCoroutine(MC_FxPlus.Crackle(t.mainRig.transform, col, 0.9f, 0.05f, 0.8f));
                MC_AnimeKit.Hurt(c, t, c.amount * mult, Vector3.up, 1.5f);
                // The hit ends in a 0.7 s stun tag, skipped on a body with no MC_TimedBuff.
                MC_TimedBuff.For(t)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.7f);
            }

            // OVERHEAT: the body is tinted and glows five times, then bursts into flame and sets nearby foes alight.
            internal static void Overheat(MC_AbilityCtx c, DataHandler t, Color col)
                => MC_Redo.R.StartCoroutine(OverheatRun(c, t, col));

            private static IEnumerator OverheatRun(MC_AbilityCtx c, DataHandler t, Color col)
            {
                MC_FxRework.Go(MC_FxPlus.TintBody(t.unit, col, 0.6f, 0.7f, 18f, 0.8f));
                // The five pulses, 0.08 s apart, take about 0.4 s. The glow size grows from 0.6 to
                // 1.4, and the pulses stop early if the target dies.
                for (int k = 0; k < 5 && MC_PFx.Alive(t); k++)
                {
                    MC_FxPlus.Glow(t.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.4f, col, 0.6f + k * 0.2f, 0.2f, false);
                    MC_FxPlus.Streaks(t.mainRig.position, new Color(1f, 0.8f, 0.3f), 3, 3f, 0.3f, 0.05f, -0.8f);
                    yield return new WaitForSeconds(0.08f);
                }
                if (!MC_PFx.Alive(t)) yield break;                  // gone before the rupture: nothing to burn
                Vector3 at = t.mainRig.position;
                // The burn lasts at least 0.5 s.
                float secs = Mathf.Max(0.5f, c.duration);
                MC_Redo.Impact(at, col, 1.4f, MC_Redo.ImpactStyle.Blast);
                MC_Fx3.Fireball(at, 1.3f, col);
                MC_FxPlus.Flames(t.mainRig.transform, col, secs, 45f, 2f, 0.4f, 0.45f);
                // The target burns for the full amount over secs and also takes half the amount at
                // once.
                MC_AnimeKit.Burn(c, t, c.amount, secs);
                MC_AnimeKit.Hurt(c, t, c.amount * 0.5f, Vector3.up, 1f);
                foreach (var foe in MC_AnimeKit.Foes(c, at, 2.5f))
                {
                    // Foes within 2.5 other than the target burn for half the amount over half the
                    // time.
                    if (foe == t) continue;
                    MC_AnimeKit.Burn(c, foe, c.amount * 0.5f, secs * 0.5f);
                    MC_FxPlus.Glow(foe.mainRig.position, col, 1f, 0.3f, false);
                }
            }

            // MALFUNCTION: silences the target, jolts it briefly and sets its limbs sparking and twitching for the duration.
            internal static void Malfunction(MC_AbilityCtx c, DataHandler t, Color col)
            {
                float secs = Mathf.Max(0.5f, c.duration);
                // An existing MC_Silenced is reused rather than stacked. Setting until replaces
                // any earlier end time, so a new cast sets the end to now plus secs.
                var sil = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                sil.until = Time.time + secs;
                MC_TimedBuff.For(t)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.4f);                       // a short shock, not a lock
                MC_StatusRunner.Mark(t, secs, col);
                Glyph(Head(t) + Vector3.up * 0.9f, Red, 0.3f, 0.9f, true);
                MC_Vfx.Burst(t.mainRig.position, col, 30, 7f, 0.12f, 0.4f, 1f, 0.2f);
                // The sparking runs on its own coroutine for secs, so the payload returns at once.
                MC_Redo.R.StartCoroutine(MalfunctionRun(t, col, secs));
            }

            private static IEnumerator MalfunctionRun(DataHandler t, Color col, float secs)
            {
                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    // Half the time a hand is picked, either one at even odds. Otherwise the main
                    // rig is used.
                    Transform part = UnityEngine.Random.value < 0.5f ? Hand(t, UnityEngine.Random.value < 0.5f) : t.mainRig.transform;
                    MC_FxPlus.Streaks(part.position, col, 6, 6f, 0.25f, 0.05f, 1.2f);
                    MC_Vfx.Lightning(part.position, part.position + UnityEngine.Random.onUnitSphere * 0.7f,
                        col, 0.04f, 0.15f, 5, 0.3f);
                    // The part may have no Rigidbody, in which case the twitch is skipped but the
                    // sparks still show.
                    var rb = part.GetComponent<Rigidbody>();
                    if (rb != null) rb.AddForce(UnityEngine.Random.onUnitSphere * 5f, ForceMode.VelocityChange);
                    // Each 0.45 s pulse has a 40% chance of a short Split.
                    if (UnityEngine.Random.value < 0.4f)
                        Split(t, 0.07f, 0.1f);
                    yield return new WaitForSeconds(0.45f);
                }
            }

            // REBOOT OPTICS: blinds the target for the duration: slowed, a dark veil over its head, static flickers and flailing hands.
            internal static void RebootOptics(MC_AbilityCtx c, DataHandler t, Color col)
            {
                float secs = Mathf.Max(0.5f, c.duration);
                var b = MC_TimedBuff.For(t);
                // The blind tag lasts the whole duration and is skipped on a body with no
                // MC_TimedBuff.
                b?.Set("mc_blind", 0.7f, -0.7f, 0f, secs);      // slowed
                MC_StatusRunner.Mark(t, secs, new Color(0.1f, 0.1f, 0.1f));
                MC_Redo.R.StartCoroutine(BlindRun(t, col, secs));
            }

            private static IEnumerator BlindRun(DataHandler t, Color col, float secs)
            {
                // Without a head transform, the veil and the flickers use the main rig.
                Transform head = t.head != null ? t.head : t.mainRig.transform;
                var veil = MC_FxPlus.GlowPiece(head.position, new Color(0.02f, 0.02f, 0.03f, 0.9f), 1f, secs, false);
                // The veil follows the head for its secs lifetime, so it stays put as the body
                // moves.
                veil.follow = head;
                veil.outFrac = 0.1f;
                float end = Time.time + secs;
                float nextFlail = 0f;
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    // Each 0.1 s tick shows three white flickers near the head.
                    for (int k = 0; k < 3; k++)
                        MC_FxPlus.Glow(head.position + UnityEngine.Random.insideUnitSphere * 0.3f, UnityEngine.Color.white, 0.12f, 0.08f, false);
                    if (UnityEngine.Random.value < 0.3f)
                    {
                        Camera cam = MC_CombatHud.Cam();
                        // The static line lies along the camera's right vector, so it reads as
                        // level on screen. With no camera it uses world right.
                        Vector3 across = cam != null ? cam.transform.right : Vector3.right;
                        Vector3 p = head.position + Vector3.up * UnityEngine.Random.Range(-0.15f, 0.15f);
                        MC_FxPlus.Beam(new[] { p - across * 0.4f, p + across * 0.4f }, col, 0.03f, 0.1f, 0.5f);
                    }
                    if (Time.time >= nextFlail)
                    {
                        // One random hand is flung every 0.5 s, if it has a Rigidbody.
                        nextFlail = Time.time + 0.5f;
                        var rb = Hand(t, UnityEngine.Random.value < 0.5f).GetComponent<Rigidbody>();
                        if (rb != null) rb.AddForce(UnityEngine.Random.onUnitSphere * 7f, ForceMode.VelocityChange);
                    }
                    yield return new WaitForSeconds(0.1f);
                }
            }

            // SYNAPSE BURNOUT: bolts run from the head to every limb and the core; the more hurt the target already is, the harder it lands, and a kill gets its own flash.
            internal static void SynapseBurnout(MC_AbilityCtx c, DataHandler t, Color col)
            {
                Vector3 at = Head(t);
                // Missing limbs are skipped, and the bolt to the core is drawn in any case.
                foreach (Transform limb in new[] { t.leftHand, t.rightHand, t.footLeft, t.footRight })
                {
                    if (limb != null)
                        MC_Vfx.Lightning(at, limb.position, col, 0.07f, 0.45f, 9, 0.25f);
                }
                MC_Vfx.Lightning(at, t.mainRig.position, Color.white, 0.05f, 0.35f, 6, 0.2f);
                // lost is the share of health already gone. maxHealth has a floor of 1 to avoid
                // dividing by zero. At 250 of 1000 health, lost is 0.75 and the hit deals amount ×
                // 3.25; at full health it deals amount × 1.
                float lost = 1f - Mathf.Clamp01(t.health / Mathf.Max(1f, t.maxHealth));
                MC_FxPlus.Glow(at, col, 1.6f + lost * 1.5f, 0.4f, true);
                MC_Redo.Impact(at, col, 1f + lost, MC_Redo.ImpactStyle.Energy);
                MC_AnimeKit.Hurt(c, t, c.amount * (1f + 3f * lost), Vector3.up, 1f);
                // Life is checked right after the hit, so the kill flash plays only when the
                // target is dead once this damage lands.
                if (!MC_PFx.Alive(t))
                {
                    MC_HeroFx.ImpactFrame(at, col, 0.6f);
                    MC_FxPlus.Glow(at, Color.white, 3f, 0.3f, true);
                }
            }
        }
    }
}
