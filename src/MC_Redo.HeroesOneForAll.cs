/*
 * Coroutines for a set of hero abilities. Each one reads its settings from an MC_AbilityCtx
 * (amount, radius, duration, count, and the caster in data) and clamps them before use. Each
 * ability then yields frame by frame or through Wait, and most of them re-check Alive on the
 * caster and the target after a pause so they stop once either is gone. Longer-lived pieces, such
 * as limb lightning, the whip strands and the landing carry, run as separate coroutines on
 * MC_Redo.R beside the caller. Rope and Lay are shared line helpers: Whip and Erasure create a
 * rope with Rope, reshape it every frame with Lay and destroy it afterward. DangerSense keeps one
 * sensing loop per unit through the sensing set, and FaJin consumes and zeroes the Moved value of
 * the One For All passive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Heroes
        {
            /// <summary>One For All. Amount is the percentage: a timed movement buff, lightning over the
            /// limbs and an aura for the duration; past a fifth the body takes damage every second.</summary>
            internal static IEnumerator OfaPercent(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, Green);
                // Amount is clamped to 1–100 and scaled to 0.01–1, so 50 gives a pct of 0.5 and
                // anything over 100 gives 1. Every size, speed and cost below scales from pct.
                float pct = Mathf.Clamp(c.amount, 1f, 100f) / 100f;
                // The half-second floor keeps a zero or negative duration from ending the hold
                // before it starts.
                float life = Mathf.Max(0.5f, c.duration);
                var me = c.data;

                // The buff is keyed per ability slot and set with 1+pct and pct*2 for life
                // seconds, for example 1.5 and 1.0 at 50%. The ?. skips it when For yields null.
                MC_TimedBuff.For(me)?.Set("mc_anime_" + c.slot, 1f + pct, pct * 2f, 0f, life);
                // The label shows the clamped percentage, so an amount of 150 reads 100%.
                MC_WorldText.Show(Head(me) + Vector3.up, Mathf.RoundToInt(pct * 100f) + "%", col,
                    0.8f + pct * 0.8f, 1.4f);
                MC_Redo.Shockwave(c.Feet, col, 2f + pct * 6f, 0.45f);
                MC_FxPlus.Glow(c.Pos, col, 1.5f + pct * 4f, 0.35f);

                // Debris and camera shake appear only from 45% up.
                if (pct >= 0.45f)
                {
                    MC_Redo.Debris(c.Feet, col, 0.6f + pct);
                    MC_CamShake.Shake(0.15f + pct * 0.3f, 0.35f);
                }
                // lightning over the limbs for the whole hold
                MC_Redo.R.StartCoroutine(LimbLightning(me, col, life, Mathf.Lerp(0.2f, 0.035f, pct),
                    pct > 0.2f ? new Color(1f, 0.25f, 0.2f) : (Color?)null));

                // aura: flames plus a flickering light for the whole hold
                MC_FxPlus.Flames(me.mainRig.transform, A(col, 0.5f), life,
                    8f + pct * 50f, 1.6f + pct, 0.3f + pct * 0.2f);
                // The light is parented without keeping its world position, so it sits at the
                // rig's origin and follows it. Its range grows from 3 at 0% to 8 at 100%.
                var glow = new GameObject("MC_OfaLight").AddComponent<Light>();
                glow.transform.SetParent(me.mainRig.transform, false);
                glow.color = col;
                glow.range = 3f + pct * 5f;
                glow.shadows = LightShadows.None;
                // Both timers start now: the hold ends life seconds later, and the first health
                // tick comes one second in rather than on the first frame.
                float end = Time.time + life;
                float nextTick = Time.time + 1f;
                // The loop ends early if the caster dies. The buff and flames were already given
                // their own lifetime; this loop only drives the light and the ticks.
                while (Time.time < end && Alive(me))
                {
                    // Intensity flickers by ±0.4 around 1.2+2·pct with a sine at 20 rad/s, for
                    // example 2.2 ± 0.4 at 50%.
                    glow.intensity = 1.2f + pct * 2f + Mathf.Sin(Time.time * 20f) * 0.4f;
                    if (Time.time >= nextTick)
                    {
                        // The next tick is set from the current time, so a long frame delays later
                        // ticks instead of firing several at once.
                        nextTick = Time.time + 1f;
                        if (pct > 0.2f) // the body pays past a fifth
                        {
                            // The drain per second is maxHealth·(pct−0.2)·0.04. At 50% with 1000
                            // max health that is 12, and at 100% it is 32. The floor of 1 means
                            // this cost alone never kills.
                            me.health = Mathf.Max(1f, me.health - me.maxHealth * (pct - 0.2f) * 0.04f);
                            MC_FxPlus.Streaks(me.mainRig.position,
                                new Color(0.7f, 0.05f, 0.08f), 4 + Mathf.RoundToInt(pct * 8f), 3f, 0.35f, 0.06f);
                        }
                        // high caps send a small quake every second
                        if (pct >= 0.45f)
                            MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position), 0.2f, 1.5f + pct * 2f,
                                A(col, 0.6f), 0.3f);
                    }
                    yield return null;
                }
                // Unity's null check is false if the light was already destroyed along with its
                // parent rig, so the destroy is skipped in that case.
                if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
            }

            /// <summary>Danger Sense. Sets the passive's reach and, with a chance of radius percent (at most 90),
            /// sidesteps an enemy shot heading for you; own-team shots are ignored.</summary>
            internal static IEnumerator DangerSense(MC_AbilityCtx c)
            {
                Color col = Color.white;
                // The passive's reach is set before the early exit below, so a repeat cast still
                // updates it.
                var p = OfaPassive(c, MC_AnimeKit.Col(c, Green)); if (p != null) p.reach = Mathf.Clamp(c.radius, 0f, 90f);

                var me = c.data;
                var head = Head(me);
                MC_FxPlus.Glow(head + Vector3.up * 0.3f, col, 1.6f, 0.3f);
                MC_FxRework.Ring(head, Vector3.up, col, 0.2f, 3f, 0.4f);
                // Six lightning spokes at 60° steps fan out around the head.
                for (int i = 0; i < 6; i++)
                {
                    var dir = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward;
                    MC_Vfx.Lightning(head + Vector3.up * 0.2f, head + Vector3.up * 0.5f + dir * 0.9f,
                        col, 0.04f, 0.25f, 4, 0.25f);
                }

                if (!sensing.Add(me)) yield break; // a second cast just sharpens the first
                // Radius doubles as the dodge chance in percent, capped at 90. A radius of 40
                // gives 0.4, and at the cap some shots still get through.
                float chance = Mathf.Clamp(c.radius, 0f, 90f) / 100f;
                // Shots already judged are kept here so each shot gets one roll, not one per 0.1 s
                // poll.
                var seen = new HashSet<MoveTransform>();
                float nextClean = Time.time + 5f;
                while (Alive(me))
                {
                    var at = me.mainRig.position;
                    foreach (var m in MC_SceneCache.Shots())
                    {
                        if (m == null || seen.Contains(m)) continue;
                        var to = at - m.transform.position;
                        // Only shots within 6 units (36 squared) and moving at least 1 unit per
                        // second are considered.
                        if (to.sqrMagnitude > 36f || m.velocity.sqrMagnitude < 1f) continue;
                        var theirs = m.GetComponent<TeamHolder>();
                        // A shot with no TeamHolder counts as an enemy shot.
                        if (theirs != null && theirs.team == me.team) continue;
                        var v = m.velocity.normalized;
                        // The shot must be heading toward the unit, meaning its direction and the
                        // vector from the shot to the unit point the same way.
                        if (Vector3.Dot(v, to) <= 0f) continue;
                        // With v normalized, the length of the cross product is the distance from
                        // the unit to the shot's line of flight. Passes wider than 1.2 are
                        // ignored.
                        if (Vector3.Cross(v, to).magnitude > 1.2f) continue;

                        // The shot is marked seen before the roll, so a failed roll is never
                        // retried on later polls.
                        seen.Add(m);
                        if (UnityEngine.Random.value >= chance) continue;
                        var h = Head(me);
                        MC_FxPlus.Glow(h + Vector3.up * 0.3f, col, 1.2f, 0.25f);
                        MC_Vfx.Lightning(h, h + Vector3.up * 0.7f + UnityEngine.Random.onUnitSphere * 0.3f,
                            col, 0.035f, 0.15f, 4, 0.2f);
                        MC_FxPlus.GhostUnit(me.unit, Vector3.zero, new Color(0.6f, 1f, 0.7f, 0.5f));
                        // Crossing up with the shot's direction gives a vector perpendicular to
                        // up, and the sidestep is scaled by 1.6 toward a randomly chosen side.
                        var dodge = Vector3.Cross(Vector3.up, Fl(v)) * (UnityEngine.Random.value < 0.5f ? -1.6f : 1.6f);
                        MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(at, dodge));
                        // At most one dodge happens per poll; any other threatening shots are
                        // still unseen and get checked on the next poll.
                        break;
                    }
                    if (Time.time >= nextClean)
                    {
                        nextClean = Time.time + 5f;
                        // Every 5 seconds the destroyed shots are dropped, so the set holds only
                        // live ones.
                        seen.RemoveWhere(m => m == null);
                    }
                    yield return Wait(0.1f);
                }
                // Clearing the entry after death lets a later cast start a fresh loop.
                sensing.Remove(me);
            }

            /// <summary>Fa Jin. Spends the movement stored by One For All (or the current speed) for up to
            /// triple damage, then dashes to the target and strikes.</summary>
            internal static IEnumerator FaJin(MC_AbilityCtx c)
            {
                Color col = Color.Lerp(MC_AnimeKit.Col(c, Green), new Color(1f, 0.95f, 0.4f), 0.45f);
                // The range passed is radius+6, but never below 4.
                var foe = T(c, Mathf.Max(4f, c.radius + 6f));
                if (foe == null) yield break;

                float movedSpent = 0f;
                var p = MC_HeroPassive.Of(c.data);
                // Stored movement is consumed: Moved is reset to zero so the next Fa Jin starts
                // from nothing.
                if (p != null && p.kind == MC_HeroPassive.Kind.OneForAll) { movedSpent = p.Moved; p.Moved = 0f; }
                // Current speed counts as speed×4 when that is larger, so 5 units per second gives
                // 20.
                movedSpent = Mathf.Max(movedSpent, c.data.mainRig.velocity.magnitude * 4f);
                // For example, Moved 45 gives 1+45/30 = 2.5, and anything at or above 60 gives 3.
                float mult = 1f + Mathf.Min(movedSpent, 60f) / 30f;   // up to 3.0x
                // f maps the 1–3 multiplier onto 0–1 for the effects, so 2.5 gives 0.75.
                float f = (mult - 1f) / 2f;
                float charge = W(c, 0.25f);

                // Between 3 and 8 rings are stacked 0.35 apart with alternating spin. An f of 0.75
                // gives 3+round(3.75) = 7.
                int rings = 3 + Mathf.RoundToInt(f * 5f);
                for (int i = 0; i < rings; i++)
                    MC_FxRework.RingPiece(c.Feet + Vector3.up * (0.2f + i * 0.35f), Vector3.up,
                        A(col, 0.8f), 1.4f - i * 0.1f, 0.5f, 0.25f + charge).spin = i % 2 == 0 ? 400f : -400f;
                MC_Redo.Gather(c.data.mainRig.transform, col, 1f + f * 2f, Mathf.Max(0.1f, charge));
                // The wait is skipped entirely when the wind-up is zero.
                if (charge > 0f) yield return Wait(charge);
                // Either side may have died during the wind-up.
                if (!Alive(foe) || !Alive(c.data)) yield break;

                var origin = c.Pos;
                // The destination is pulled back from the foe along its line to the start, so the
                // dash stops short of the foe.
                var dest = foe.mainRig.position - Fl(foe.mainRig.position - origin) * 1f;
                MC_Redo.Streak(origin, dest, col, 1f + f);
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, dest - c.Pos));
                // The hit direction is taken after the move, from where the caster actually ended
                // up.
                var dir = Fl(foe.mainRig.position - c.Pos);
                MC_WorldText.Show(Head(c.data) + Vector3.up, "FA JIN x" + mult.ToString("0.0"),
                    col, 0.9f, 1.2f);
                // Damage is amount·mult and knockback is 14+6·mult along dir, for example 29 at a
                // mult of 2.5.
                Smash(c, foe, c.amount * mult, dir * (14f + mult * 6f), 4f, col,
                    MC_Redo.ImpactStyle.Energy, 1f + f * 1.5f);
                for (int i = 0; i < 3; i++)
                    MC_FxRework.Ring(foe.mainRig.position, dir, A(col, 0.8f - i * 0.2f),
                        0.3f, 1.5f + i * (1f + f), 0.3f + i * 0.08f);
                Sparks(foe.mainRig.position, col, 1f + f, 3 + Mathf.RoundToInt(f * 4f));
                MC_Redo.Shockwave(MC_PFx.Ground(foe.mainRig.position), col, 2f + f * 3f, 0.45f);
            }

            /// <summary>Gearshift. Lunges around the target in ever quicker hits; the last one is
            /// the hardest and blasts it away.</summary>
            internal static IEnumerator Gearshift(MC_AbilityCtx c)
            {
                // The range passed is the radius, but never below 5.
                var foe = T(c, Mathf.Max(5f, c.radius));
                if (foe == null) yield break;
                Color col = MC_AnimeKit.Col(c, Green);
                Color hot = new Color(1f, 0.95f, 0.5f);
                // At least 2 hits keeps hits−1 from being zero in k below.
                int hits = Mathf.Clamp(c.count, 2, 20);
                // The upright time covers the whole run: hits·0.15 plus half a second.
                MC_StayUpright.For(c.data, hits * 0.15f + 0.5f);

                for (int i = 0; i < hits; i++)
                {
                    if (!Alive(foe) || !Alive(c.data)) break;
                    // k runs from 0 to 1 over the hits and drives color, ring spin and the wait.
                    // With 5 hits it is 0, 0.25, 0.5, 0.75 and 1.
                    float k = i / (float)(hits - 1);
                    var col_i = Color.Lerp(col, hot, k);
                    MC_FxRework.RingPiece(c.Pos, Vector3.up, A(col_i, 0.7f), 0.6f, 1f + k, 0.2f)
                        .spin = 300f + k * 1500f;
                    // Steps of 137° with ±20° jitter spread the lunge spots around the foe at 1.1
                    // units instead of repeating one side.
                    var off = Quaternion.AngleAxis(i * 137f + UnityEngine.Random.Range(-20f, 20f), Vector3.up)
                              * Vector3.forward * 1.1f;
                    // a lunge is one streak plus a move to a safe spot beside the target
                    var origin = c.Pos;
                    var to = foe.mainRig.position + off;
                    MC_Redo.Streak(origin, to, col_i, 0.7f + k * 0.8f);
                    // The move is measured from where this lunge starts to the spot beside the
                    // foe.
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(origin, to - origin));
                    bool last = i == hits - 1;
                    // away points from the lunge spot through the foe, so knockback sends the foe
                    // away from the caster.
                    var away = -off.normalized;
                    if (last)
                    {
                        // The final hit deals double the amount with a knockback of 20.
                        Smash(c, foe, c.amount * 2f, away * 20f, 7f, hot,
                            MC_Redo.ImpactStyle.Blast, 2f);
                        WindTunnel(foe.mainRig.position - away, away, 5f, 2.5f, col_i, 1f);
                    }
                    else
                    {
                        // lighter hits with a small knockback between the lunges
                        Hurt(c, foe, c.amount, away * 3f, 1.5f);
                        // The impact style alternates between two values by even or odd hit index.
                        MC_Redo.Impact(foe.mainRig.position, col_i, 0.7f + k * 0.5f,
                            (MC_Redo.ImpactStyle)(i % 2 == 0 ? 0 : 3));
                        MC_GameSwing.Toward(c.data, foe, 0.25f);
                    }
                    // With 5 hits the waits are 0.16, 0.13, 0.10, 0.07 and 0.04 s.
                    yield return Wait(Mathf.Lerp(0.16f, 0.04f, k)); // gears up
                }
            }

            /// <summary>Float Smash. Rises above the target, dives onto it and shakes the ground;
            /// others nearby take half damage and are thrown outward.</summary>
            internal static IEnumerator FloatSmash(MC_AbilityCtx c)
            {
                // The range passed is 30 regardless of radius.
                var foe = T(c, 30f);
                if (foe == null) yield break;
                Color col = MC_AnimeKit.Col(c, Green);
                // The splash radius is at least 2, and the shockwave and crater scale from it.
                float r = Mathf.Max(2f, c.radius);
                var start = c.Pos;
                // The peak is 7 units above the point Lead returns, fixed at launch.
                var above = Lead(foe, 0.8f) + Vector3.up * 7f;
                // The rise lasts at least 0.35 s.
                float rise = Mathf.Max(0.35f, W(c, 0.7f));
                MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.9f, 0.95f, 0.95f, 0.4f), rise, 20f, 0.8f, -0.5f);
                float t0 = Time.time;
                // Starting at zero makes the first frame spawn a ring, then one every 0.1 s after
                // that.
                float nextRing = 0f;
                MC_StayUpright.For(c.data, rise + 0.6f);
                while (Time.time < t0 + rise && Alive(c.data))
                {
                    float k = (Time.time - t0) / rise;
                    // Smoothstep eases the rise in and out: k 0.25 gives 0.156 and k 0.5 gives
                    // 0.5.
                    float s = k * k * (3f - 2f * k);
                    // The sine adds an arc that peaks 1.5 units above the straight path at
                    // mid-rise and fades to zero at the top.
                    var at = Vector3.Lerp(start, above, s) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.5f;
                    // Each frame moves by the gap from where the caster is now, so any drift is
                    // corrected.
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, at - c.Pos));
                    if (Time.time >= nextRing)
                    {
                        nextRing = Time.time + 0.1f;
                        MC_FxRework.RingPiece(c.Pos + Vector3.down * 1f, Vector3.up, A(Air, 0.5f), 0.4f, 1.6f, 0.4f)
                            .spin = 200f;
                    }
                    yield return null;
                }
                if (!Alive(c.data)) yield break;

                // The landing point is fixed here: the ground under the foe if it is alive,
                // otherwise the ground under the caster.
                var ground = MC_PFx.Ground(Alive(foe) ? foe.mainRig.position : c.Pos);
                MC_FxPlus.Glow(c.Pos, col, 2.5f, 0.25f);
                // The dive start is captured so the lambda uses a fixed top rather than the moving
                // position.
                var top = c.Pos;
                MC_Redo.R.StartCoroutine(Cowl(c.data, col, 0.4f, 0.03f, 0.8f));
                // Yielding on the carry waits for the 0.2 s dive to finish. The u*u term
                // accelerates toward a spot 1.1 above the ground.
                yield return MC_Redo.R.StartCoroutine(Carry(c.data,
                    u => Vector3.Lerp(top, ground + Vector3.up * 1.1f, u * u), 0.2f));
                if (!Alive(c.data)) yield break;

                MC_Redo.Streak(top, ground, col, 1.5f);
                // The main foe takes full damage straight down, and is skipped if it died during
                // the dive.
                if (Alive(foe))
                    Smash(c, foe, c.amount, Vector3.down * 10f, 0f, col, MC_Redo.ImpactStyle.Ground, 2f);
                MC_Redo.Shockwave(ground, col, r * 1.6f, 0.45f);
                MC_HeroFx.Crater(ground, r * 0.6f, A(col, 0.5f), -1f);
                MC_Redo.Debris(ground, col, 1.4f);
                MC_CamShake.Shake(0.45f, 0.4f);
                // Others within r of the landing point take half damage and are pushed outward
                // from it at 14. The main target is excluded by reference.
                foreach (var other in Foes(c, ground, r))
                {
                    if (other != foe)
                        Hurt(c, other, c.amount * 0.5f, Fl(other.mainRig.position - ground) * 14f, 6f);
                }
            }

            /// <summary>A world-space line used as a rope, whip or scarf.</summary>
            internal static LineRenderer Rope(string name, Color col, float width, int points)
            {
                // The caller owns the new GameObject and must destroy it; Whip and Erasure do so
                // when they finish.
                var lr = new GameObject(name).AddComponent<LineRenderer>();
                lr.sharedMaterial = MC_Stands.Solid;
                lr.positionCount = points;
                lr.widthMultiplier = width;
                lr.numCapVertices = 3;
                lr.startColor = lr.endColor = col;
                // World space means the positions Lay sets are absolute, not relative to this
                // object.
                lr.useWorldSpace = true;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                return lr;
            }

            /// <summary>Lays a rope from a to b with a wave that is strongest in the middle.</summary>
            internal static void Lay(LineRenderer lr, Vector3 a, Vector3 b, float amp, float phase)
            {
                int n = lr.positionCount;
                var d = b - a;
                var side = Vector3.Cross(d.normalized, Vector3.up);
                // When a to b is nearly vertical or zero length the cross product is tiny, so a
                // fixed side axis is used instead.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                // up is perpendicular to both the rope and side, giving a second axis for the
                // wave.
                var up = Vector3.Cross(side, d.normalized);
                for (int i = 0; i < n; i++)
                {
                    // This needs at least two points; k runs from 0 to 1 along the rope.
                    float k = i / (float)(n - 1);
                    // The envelope is 0 at both ends and 1 in the middle, so the ends sit exactly
                    // on a and b.
                    float env = Mathf.Sin(k * Mathf.PI);
                    lr.SetPosition(i, Vector3.Lerp(a, b, k)
                        + (side * Mathf.Sin(k * 9f + phase) + up * Mathf.Cos(k * 7f + phase) * 0.6f) * amp * env);
                }
            }

            /// <summary>Blackwhip. Lashes out at the nearest foes one after another, pulls each in and
            /// binds it for the duration.</summary>
            internal static IEnumerator Blackwhip(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, Green);
                float reach = Mathf.Max(4f, c.radius);
                // Between 1 and 8 targets are taken within reach, which is at least 4.
                var targets = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 8), reach);
                // With no target nothing happens, not even the hand effect.
                if (targets.Count == 0) yield break;

                // Falls back to the rig when there is no right hand.
                var hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
                MC_FxPlus.Flames(hand, new Color(0.05f, 0.05f, 0.05f, 0.9f), 0.8f, 50f, 0.6f, 0.2f, 0.35f);
                Sparks(hand.position, col, 0.6f, 3, 0.03f);
                yield return Wait(W(c, 0.15f));
                // The bind lasts at least 0.3 s.
                float tangle = Mathf.Max(0.3f, c.duration);
                foreach (var foe in targets)
                {
                    // Each whip runs on its own, started 0.05 s apart, so this coroutine finishes
                    // while they are still binding.
                    MC_Redo.R.StartCoroutine(Whip(c, foe, col, tangle));
                    yield return Wait(0.05f);
                }
            }

            private static IEnumerator Whip(MC_AbilityCtx c, DataHandler foe, Color col, float tangle)
            {
                // A 16-point dark rope that tapers from full width to 35% at the tip.
                var lr = Rope("MC_Blackwhip", new Color(0.04f, 0.04f, 0.05f), 0.13f, 16);
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.35f));
                // A random phase keeps parallel whips from waving in step.
                float phase = UnityEngine.Random.value * 6f;

                // lash out
                float t0 = Time.time;
                while (Time.time < t0 + 0.18f && Alive(foe) && Alive(c.data))
                {
                    float k = (Time.time - t0) / 0.18f;
                    var hand = HandPos(c, true);
                    // The tip travels from hand to foe over 0.18 s while the wave amplitude
                    // shrinks from 0.8 to 0.4.
                    Lay(lr, hand, Vector3.Lerp(hand, foe.mainRig.position, k), 0.8f * (1f - k * 0.5f),
                        phase + Time.time * 25f);
                    yield return null;
                }

                // hit and reel in
                if (Alive(foe) && Alive(c.data))
                {
                    // The hit carries no knockback; the reel-in supplies the movement.
                    Hurt(c, foe, c.amount, Vector3.zero, 1f);
                    MC_Redo.Impact(foe.mainRig.position, col, 0.7f, MC_Redo.ImpactStyle.Dark);
                    MC_FxPlus.Beam(new[] { HandPos(c, true), foe.mainRig.position }, A(col, 0.8f), 0.05f, 0.25f, 0.7f);
                    float t1 = Time.time;
                    while (Time.time < t1 + 0.35f && Alive(foe) && Alive(c.data))
                    {
                        Lay(lr, HandPos(c, true), foe.mainRig.position, 0.08f, Time.time * 30f);
                        // The foe is pulled toward a point 1.4 in front of the caster and left
                        // alone once it is within 1.5 of that point.
                        var pull = c.Pos + c.Forward * 1.4f - foe.mainRig.position;
                        // The push each frame is min(dist·5, 22)·dt·5 toward that point plus a
                        // small lift. At a distance of 3 and 60 fps that is about 1.25.
                        if (pull.magnitude > 1.5f)
                            MC_UnitOps.Impulse(foe, pull.normalized * Mathf.Min(pull.magnitude * 5f, 22f) * Time.deltaTime * 5f
                                + Vector3.up * Time.deltaTime * 6f);
                        yield return null;
                    }
                }
                // The rope is removed before the bind, whether or not the reel-in ran its full
                // time.
                if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
                // If the caster died but the foe lives, the bind still applies.
                if (!Alive(foe)) yield break;

                // bind: a coil wound around the target for the duration
                MC_TimedBuff.For(foe)?.Set("mc_stun", 0.05f, -0.95f, 0f, tangle);
                // The coil follows the foe, not the caster, and lasts the whole bind.
                var coil = Rope("MC_BlackwhipCoil", new Color(0.04f, 0.04f, 0.05f), 0.07f, 24);
                float end = Time.time + tangle;
                while (Time.time < end && Alive(foe))
                {
                    var at = foe.mainRig.position;
                    for (int i = 0; i < 24; i++)
                    {
                        // Dividing by 23 makes the 24 points span 0 to 1.
                        float k = i / 23f;
                        // 6π gives three turns, and adding time spins the coil at 2 rad/s.
                        float ang = k * Mathf.PI * 6f + Time.time * 2f;
                        // The coil rises from 0.7 below to 0.7 above the foe's rig at a radius of
                        // 0.38.
                        coil.SetPosition(i, at + new Vector3(Mathf.Cos(ang) * 0.38f, -0.7f + k * 1.4f, Mathf.Sin(ang) * 0.38f));
                    }
                    yield return null;
                }
                if (coil != null) UnityEngine.Object.Destroy(coil.gameObject);
            }

            /// <summary>Smokescreen. A cloud that hides the caster and slows and jostles foes inside it.</summary>
            internal static IEnumerator Smokescreen(MC_AbilityCtx c)
            {
                // The cloud lasts at least half a second.
                float life = Mathf.Max(0.5f, c.duration);
                float r = Mathf.Max(2f, c.radius);
                // Amount is the slow in percent: 30 gives 0.7, 100 or more gives 0, and a negative
                // amount clamps to 1.
                float slow = Mathf.Clamp01(1f - c.amount / 100f);
                // The cloud is anchored at the cast spot and does not follow the caster.
                var ground = c.Feet;
                var smoke = new Color(0.72f, 0.72f, 0.75f, 0.85f);
                MC_FxPlus.Shockwave(ground, 0.3f, r, new Color(0.8f, 0.8f, 0.82f, 0.6f), 0.6f);
                MC_FxRework.Poof(c.Pos, 2f);
                MC_FxRework.Smoke(ground + Vector3.up * 1f, smoke, life, r * 0.6f, 30f + r * 8f);
                // Six side puffs at 60° steps and 0.7·r out widen the cloud.
                for (int i = 0; i < 6; i++)
                {
                    var off = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * r * 0.7f;
                    MC_FxRework.Smoke(ground + off + Vector3.up * 0.6f, A(smoke, 0.75f), life, r * 0.45f, 12f + r * 2f);
                }
                // Invisibility needs a host and runs for the cloud's life on its own coroutine.
                if (c.host != null)
                    c.host.StartCoroutine(c.host.Invisible(life, new Color(0.8f, 0.8f, 0.85f)));

                float end = Time.time + life;
                // Starting at zero fires the first tick right away.
                float nextTick = 0f;
                // Caster death ends the ticks early; the smoke effects keep their own lifetime.
                while (Time.time < end && Alive(c.data))
                {
                    if (Time.time >= nextTick)
                    {
                        // Ticks come every 0.4 s with a 0.6 s buff, so foes who stay inside stay
                        // slowed between ticks.
                        nextTick = Time.time + 0.4f;
                        foreach (var foe in Foes(c, ground, r))
                        {
                            MC_TimedBuff.For(foe)?.Set("mc_smoke", slow, -0.4f, 0f, 0.6f);
                            // On each tick, each foe has a one-in-four chance of a shove of 3 in a
                            // random direction.
                            if (UnityEngine.Random.value < 0.25f)
                                MC_UnitOps.Impulse(foe, Fl(UnityEngine.Random.onUnitSphere) * 3f);
                        }
                        MC_FxPlus.Shockwave(ground, r * 0.6f, r, new Color(0.75f, 0.75f, 0.78f, 0.3f), 0.5f);
                    }
                    yield return null;
                }
            }

            /// <summary>Erasure. Silences and slows every foe in range, then snares the nearest with a
            /// scarf, pulls it in and stuns it.</summary>
            internal static IEnumerator Erasure(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, new Color(0.95f, 0.1f, 0.1f));
                float r = Mathf.Max(2f, c.radius);
                // Silence, slow and eye glow all last at least 0.5 s.
                float secs = Mathf.Max(0.5f, c.duration);
                MC_Vfx.GlowEyes(c.unit, red, secs);
                MC_FxPlus.Glow(Head(c.data), red, 1.5f, 0.3f);
                MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.1f, 0.1f, 0.12f, 0.4f), 0.6f, 15f, 0.7f, 2f);
                // Foes are gathered after the wind-up, around wherever the caster then stands.
                yield return Wait(W(c, 0.2f));
                if (!Alive(c.data)) yield break;

                var foes = Foes(c, c.Pos, r);
                MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, A(red, 0.7f), 0.3f, r, 0.45f);
                MC_Vfx.Flash(Head(c.data), red, 6f, 3f, 0.3f);
                // An existing MC_Silenced is reused and its until overwritten, so a recast resets
                // a running silence to now+secs.
                foreach (var foe in foes)
                {
                    MC_FxPlus.Beam(new[] { Head(c.data), Head(foe) }, A(red, 0.7f), 0.04f, 0.5f, 0.7f);
                    MC_FxPlus.Glow(Head(foe), red, 0.9f, 0.4f);
                    (foe.unit.GetComponent<MC_Silenced>() ?? foe.unit.gameObject.AddComponent<MC_Silenced>())
                        .until = Time.time + secs;
                    MC_TimedBuff.For(foe)?.Set("mc_erasure", 1f, -0.4f, 0f, secs);
                    MC_StatusRunner.Mark(foe, secs, red);
                }

                // The scarf target comes from T and may not be among those silenced.
                var target = T(c, r);
                if (target == null) yield break;
                // A 14-point scarf, destroyed after the pull.
                var scarf = Rope("MC_CaptureScarf", new Color(0.78f, 0.78f, 0.74f), 0.1f, 14);

                // throw the scarf
                float t0 = Time.time;
                // The throw takes 0.2 s. The pull then runs 0.4 s toward a point 1.3 in front,
                // stops within 1.4, is capped at 20 and, unlike the whip, adds no lift.
                while (Time.time < t0 + 0.2f && Alive(target) && Alive(c.data))
                {
                    float k = (Time.time - t0) / 0.2f;
                    var hand = HandPos(c, true);
                    Lay(scarf, hand, Vector3.Lerp(hand, target.mainRig.position, k), 0.5f, Time.time * 20f);
                    yield return null;
                }

                // pull the target in
                float t1 = Time.time;
                while (Time.time < t1 + 0.4f && Alive(target) && Alive(c.data))
                {
                    Lay(scarf, HandPos(c, true), target.mainRig.position, 0.05f, 0f);
                    var pull = c.Pos + c.Forward * 1.3f - target.mainRig.position;
                    if (pull.magnitude > 1.4f)
                        MC_UnitOps.Impulse(target, pull.normalized * Mathf.Min(pull.magnitude * 5f, 20f) * Time.deltaTime * 5f);
                    yield return null;
                }
                if (scarf != null) UnityEngine.Object.Destroy(scarf.gameObject);

                if (Alive(target))
                {
                    // The stun is a fixed 1 s, not tied to secs.
                    MC_TimedBuff.For(target)?.Set("mc_stun", 0.05f, -0.95f, 0f, 1f);
                    MC_Redo.Impact(target.mainRig.position, red, 0.8f, MC_Redo.ImpactStyle.Blunt);
                }
            }
        }
    }
}
