/*
 * Hero abilities run as Unity coroutines. Each takes an ability context, reads its colour, radius,
 * amount, count or duration, picks a target and then spawns effects and deals damage over several
 * frames. Several routines follow the same order: a wind-up wait, a check that the caster is still
 * alive, a fresh target pick, then the strike. The moving blasts step a point forward each frame
 * by speed times Time.deltaTime; the Delaware blast keeps a HashSet so each foe is hurt once, and
 * an air bullet stops at its first hit. Full Cowl shares state across casts through the hero
 * passive's value, which each cast raises one step and which drops back to 5 when the form ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static GarneNo.MC_ModKit;
using static GarneNo.MC_Series;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        static partial class Heroes
        {
            /// <summary>
            /// Builds a primitive with its collider removed, a material chosen by colour and
            /// shadows off. With a parent, pos and rot are local values and no timed destroy is
            /// set, so the caller owns cleanup. Without a parent they are world values and the
            /// object is destroyed after life seconds.
            /// </summary>
            internal static GameObject Prim(PrimitiveType type, Color col, Vector3 pos,
                Vector3 scale, Quaternion rot, float life, Transform parent = null)
            {
                var g = GameObject.CreatePrimitive(type);
                // Unity defers Destroy to the end of the frame, so the collider still exists for
                // the rest of this call.
                Object.Destroy(g.GetComponent<Collider>());
                // worldPositionStays is false, so the position and rotation set next are relative
                // to the parent.
                if (parent != null) { g.transform.SetParent(parent, false); g.transform.localPosition = pos; g.transform.localRotation = rot; }
                else { g.transform.position = pos; g.transform.rotation = rot; Object.Destroy(g, life); }
                // Scale is set after parenting, so it is a local scale in both branches.
                g.transform.localScale = scale;
                var r = g.GetComponent<MeshRenderer>();
                // Assigning sharedMaterial keeps Unity from creating a per-renderer material
                // instance.
                r.sharedMaterial = MC_SeriesLook.Model.Mat(col);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return g;
            }

            // ---- 1. Detroit Smash --------------------------

            internal static IEnumerator Detroit(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                // Reach is never below 4, and targets are searched 5 units past it; a radius of 6
                // gives reach 6 and a search range of 11.
                float reach = Mathf.Max(4f, c.radius);
                var t = T(c, reach + 5f);
                float slow = W(c, 0.2f);
                // The wind-up runs only for a positive value; zero skips straight to the strike.
                if (slow > 0f)
                {
                    MC_AnimeKit.Root(c, slow + 0.1f);
                    // Falls back to the rig transform when the caster has no right hand.
                    Gather(c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform, col, 1.2f, slow);
                    Sparks(HandPos(c, true), col, 0.8f, 4, 0.04f);
                    yield return Wait(slow);
                }
                // The caster can die during the wind-up, and the strike is then dropped.
                if (!Alive(c.data)) yield break;
                // re-pick the target and throw the shockwave at where they went
                t = T(c, reach + 5f);
                var dir = MC_AnimeKit.AimDir(c, t);
                var origin = c.Pos + dir * 0.8f;
                // Only a target closer than 3 units pulls the caster in; a null target skips this.
                if (t != null && (t.mainRig.position - c.Pos).magnitude < 3f)
                    MC_GameSwing.Toward(c.data, t, 0.25f);
                Impact(origin, col, 1.4f, ImpactStyle.Blunt);
                // the wind tunnel: a cylinder of rising air that arrives first
                WindTunnel(origin, dir, reach, reach * 0.45f, col, 1.4f);
                // ...then the plosion tears the ground down the line
                for (int i = 0; i < 4; i++)
                {
                    // Each bolt ends between half and full reach along dir, up to 30% of reach to
                    // either side, and slightly above or below. With reach 6 that is 3 to 6 ahead
                    // and up to 1.8 sideways.
                    var p = origin + dir * reach * Random.Range(0.5f, 1f)
                        + Side(dir) * Random.Range(-1f, 1f) * reach * 0.3f + Vector3.up * Random.Range(-0.3f, 1f);
                    Bolt(origin, p, col, 0.08f);
                }
                MC_HeroFx.Trench(c.Feet + dir, c.Feet + dir * reach, 1.4f, A(col, 0.6f));
                MC_CamShake.ShakeDir(dir, 0.35f, 0.4f);
                foreach (var f in InCone(c, c.Pos, dir, reach, 55f))
                {
                    // The Fl offset from the caster is added to dir before normalising, so foes
                    // off to the side are pushed partly outward and partly forward, at strength
                    // 24.
                    var push = (Fl(f.mainRig.position - c.Pos) + dir).normalized;
                    Hurt(c, f, c.amount, push * 24f, 6f);
                    Impact(f.mainRig.position, col, 1.2f, ImpactStyle.Blunt);
                }
                // The debris comes after a short delay at 80% of reach, so it follows the blast
                // down the line.
                yield return Wait(0.15f);
                Debris(MC_PFx.Ground(origin + dir * reach * 0.8f), col, 1.2f);
            }

            // ---- 2. Delaware Smash --------------------------

            internal static IEnumerator Delaware(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                // The blast always travels at least 6 units.
                float len = Mathf.Max(6f, c.radius);
                var hand = HandPos(c, true) + Vector3.up * 0.1f;
                float slow = W(c, 0.15f);
                if (slow > 0f)
                {
                    MC_FxPlus.GlowPiece(hand, col, 0.8f, slow, true).pulse = 0.5f;
                    Sparks(hand, col, 0.5f, 3, 0.03f);
                    yield return Wait(slow);
                }
                if (!Alive(c.data)) yield break;
                var t = T(c, len + 5f);
                var dir = MC_AnimeKit.AimDir(c, t);
                // The hand is read again because the caster may have moved during the wind-up.
                hand = HandPos(c, true) + Vector3.up * 0.1f;
                // the blast itself: a compressed air core that MOVES
                MC_FxRework.Ring(hand, dir, Color.white, 0.2f, 1.6f, 0.25f);
                MC_FxPlus.Glow(hand, col, 1.5f, 0.2f, true);
                MC_Waves.Ring(hand, 2f, 0.3f, 0.1f);
                // Overlap checks run every frame, so this set keeps a foe from being hurt more
                // than once by the same blast.
                var hit = new HashSet<DataHandler>();
                float gone = 0f, nextRing = 0f;
                var at = hand;
                var core = MC_Vfx.Orb(Air, 0.35f, true);
                while (gone < len)
                {
                    // The core moves 55 units per second, so a 6-unit blast lasts about 0.11 s.
                    // The last step can carry it slightly past len.
                    float step = 55f * Time.deltaTime;
                    at += dir * step; gone += step;
                    if (core != null) core.transform.position = at;
                    // A ring is drawn every 1.4 units of travel, and the first frame draws one
                    // because nextRing starts at 0. Its colour moves from white toward the ability
                    // colour, and its size grows as gone/len nears 1.
                    if (gone >= nextRing)
                    {   // a shockwave RING behind the blast, not a trail
                        nextRing += 1.4f;
                        MC_FxRework.RingPiece(at, dir, A(Color.Lerp(Color.white, col, gone / len), 0.8f), 0.3f, 0.9f + gone / len, 0.35f).spin = 500f;
                    }
                    foreach (var f in Foes(c, at, 1.6f))
                        if (hit.Add(f))
                        {
                            Hurt(c, f, c.amount, dir * 28f, 8f);
                            MC_FxRework.Ring(f.mainRig.position, dir, Color.white, 0.4f, 2.2f, 0.3f);
                            Impact(f.mainRig.position, col, 0.8f, ImpactStyle.Pierce);
                        }
                    yield return null;
                }
                // The orb is removed only after the loop, so it stays at the blast's end point
                // until then.
                if (core != null) Object.Destroy(core);
                Shockwave(MC_PFx.Ground(at), Air, 2.5f, 0.45f);
                MC_Waves.Ring(at, 3f, 0.35f, 0.08f);
            }

            // ---- 3. Manchester Smash --------------------------

            internal static IEnumerator Manchester(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                float r = Mathf.Max(2f, c.radius);
                var t = T(c, 20f);
                // No target within 20 units means the jump never starts.
                if (t == null) yield break;
                var start = c.Pos;
                var land = t.mainRig.position;
                // This direction is fixed at launch. It sets the stop short of the target, the
                // slash and the final placement, even if the target moves.
                var dir = Fl(land - start);
                // the jump: an arc that follows the target
                float flight = 0.45f;
                R.StartCoroutine(Cowl(c.data, col, flight + 0.2f, 0.04f, 0.7f));
                MC_Vfx.Trail(c.data.mainRig.transform, col, 0.5f, 0.3f, flight + 0.2f);
                MC_StayUpright.For(c.data, flight + 0.4f);
                float t0 = Time.time;
                while (Time.time < t0 + flight && Alive(c.data))
                {
                    // k runs from 0 to 1 over the flight. Height is a sine hump of 4.5 plus a
                    // climb of k times 1.5, so at k 0.5 the caster is 5.25 above the straight
                    // path.
                    float k = (Time.time - t0) / flight;
                    // The landing point follows the target while it lives; otherwise it keeps the
                    // last seen position.
                    if (Alive(t)) land = t.mainRig.position;
                    var pos = Vector3.Lerp(start, land - dir * 0.6f, k)
                        + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 4.5f + k * 1.5f);
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, pos - c.Pos));
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                // impact: a straight slash cleaving its way down
                Slash(c.Pos + dir * 0.6f, dir, col, 2.4f, SlashStyle.Cleave);
                var g = MC_PFx.Ground(land);
                Streak(c.Pos, g + Vector3.up * 0.5f, col, 1.2f);
                // After the slash the caster is placed 0.8 back along dir from the ground point
                // and 1.1 above it.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, g - dir * 0.8f + Vector3.up * 1.1f - c.Pos));
                // ...ground cleaved: impact, shockwave and rings
                Impact(g + Vector3.up * 0.4f, col, 2f, ImpactStyle.Ground);
                Shockwave(g, col, r * 1.6f, 0.45f);
                MC_FxRework.Ring(g + Vector3.up * 0.1f, Vector3.up, Color.white, 0.3f, r * 1.2f, 0.35f);
                MC_CamShake.Shake(0.4f, 0.35f);
                // a ring of rock spikes thrown up around the impact
                {
                    // Ten spikes are spaced 36 degrees apart with up to 10 degrees of jitter, at
                    // 55 to 85% of r from the centre; r 4 places them 2.2 to 3.4 out.
                    int n = 10;
                    for (int i = 0; i < n; i++)
                    {
                        var p = Quaternion.AngleAxis(i * 360f / n + Random.Range(-10f, 10f), Vector3.up) * Vector3.forward;
                        MC_Fx3.RockSpike(g + p * r * Random.Range(0.55f, 0.85f), Random.Range(1.4f, 2.4f), 0.6f, 2.5f);
                    }
                }
                MC_Feel.Scar(g, r * 0.6f, MC_Element.Earth);
                foreach (var f in Foes(c, g, r))
                {
                    // The chosen target takes the full amount and others take 60%; an amount of 50
                    // gives bystanders 30.
                    float amt = (f == t ? c.amount : c.amount * 0.6f);
                    Hurt(c, f, amt, Fl(f.mainRig.position - g) * 12f, 9f);
                }
                if (Alive(t)) MC_HeroFx.ImpactFrame(t.mainRig.position, col, 1f);
            }

            // ---- 4. St Louis Smash --------------------------

            internal static IEnumerator StLouis(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                float len = Mathf.Max(5f, c.radius);
                var t = T(c, len + 5f);
                var dir = MC_AnimeKit.AimDir(c, t);
                // the spin that loads it
                Slash(c.Pos + Vector3.up * 0.3f, dir, col, 1.8f, SlashStyle.Spin);
                // A small upward impulse lifts the caster during the loading spin, before the
                // wait.
                MC_UnitOps.Impulse(c.data, Vector3.up * 3f);
                yield return Wait(W(c, 0.12f));
                if (!Alive(c.data)) yield break;
                // The target and direction are picked again after the wait, so the slash goes
                // where the foe is now.
                t = T(c, len + 5f);
                dir = MC_AnimeKit.AimDir(c, t);
                var side = Side(dir);
                var start = c.Pos + Vector3.up * 0.2f;
                // one horizontal slash that hits each foe only once
                float half = 2.5f + len * 0.15f;
                var hit = new HashSet<DataHandler>();
                float gone = 0f, nextDraw = 0f;
                MC_Waves.Ring(start, 2.5f, 0.3f, 0.08f);
                while (gone < len)
                {
                    // The slash front moves 30 units per second from start.
                    gone += 30f * Time.deltaTime;
                    var mid = start + dir * gone;
                    // Ribbons are redrawn on a 0.04 s clock, not every frame; nextDraw starts at
                    // 0, so the first frame draws.
                    if (Time.time >= nextDraw)
                    {
                        nextDraw = Time.time + 0.04f;
                        var arc = MC_FxRework.Arc(mid - dir * half * 0.6f, dir, side, half, -70f, 70f, 12);
                        MC_FxRework.Ribbon(arc, A(col, 0.75f), 0.55f, 0.18f);
                        MC_FxRework.Ribbon(arc, Color.white, 0.18f, 0.12f);
                        // Integer Random.Range excludes its upper bound, so these indices run 0 to
                        // 11.
                        if (Random.value < 0.5f) Bolt(arc[Random.Range(0, 12)], arc[Random.Range(0, 12)], col, 0.05f);
                    }
                    // Foes are tested along a line across the full width at the current front, 1.4
                    // thick; the set lets each one be hit once.
                    foreach (var f in OnLine(c, mid - side * half, mid + side * half, 1.4f))
                        if (hit.Add(f))
                        {
                            Hurt(c, f, c.amount, dir * 6f, 16f);
                            Slash(f.mainRig.position, dir, Color.white, 1.2f, SlashStyle.Crescent);
                            Impact(f.mainRig.position, col, 0.9f, ImpactStyle.Pierce);
                        }
                    yield return null;
                }
                // shockwave expands past travel distance once the slash has ended
                MC_FxRework.Ring(start + dir * len, dir, A(col, 0.6f), half * 0.5f, half * 1.2f, 0.35f);
            }

            // ---- 5. United States of Smash --------------------------

            internal static IEnumerator UnitedStates(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                float r = Mathf.Max(3f, c.radius);
                // A target within 40 units is required before any effect plays.
                var t = T(c, 40f);
                if (t == null) yield break;
                var start = c.Pos;
                // take off: the floor goes, and he goes up
                Shockwave(c.Feet, col, 4f, 0.45f);
                Debris(c.Feet, col, 1f);
                MC_FxPlus.Pillar(c.Feet, A(col, 0.7f), 0.8f, 14f, 0.5f);
                R.StartCoroutine(Cowl(c.data, col, 2f, 0.03f, 1f));
                MC_Vfx.Trail(c.data.mainRig.transform, col, 0.9f, 0.4f, 2f);
                var sky = start + Vector3.up * 16f;
                // Yielding the started coroutine makes this routine wait for it to finish. The
                // curve 1-(1-k)^2 eases out, so at k 0.5 the caster is 75% of the way to the
                // 16-unit peak.
                yield return R.StartCoroutine(Carry(c.data, k => Vector3.Lerp(start, sky, 1f - (1f - k) * (1f - k)), 0.35f));
                // hang -- lightning bolts gather onto him
                float hang = W(c, 0.45f);
                float t0 = Time.time;
                // Upright is held for the hang plus 0.6 s, covering the fall that follows.
                MC_StayUpright.For(c.data, hang + 0.6f);
                while (Time.time < t0 + hang && Alive(c.data))
                {   // stay PINNED in the air: never re-picks a stand spot behind him
                    // Each frame moves the caster by the full gap to sky without SafeOffset, so it
                    // stays fixed at the peak.
                    MC_UnitOps.Move(c.data, sky - c.Pos);
                    // The 30% chance is rolled per frame, so bolt frequency rises with frame rate.
                    if (Random.value < 0.3f)
                        Bolt(c.Pos + Random.onUnitSphere * 4f, c.Pos, col, 0.06f);
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                MC_FxPlus.Glow(c.Pos, col, 5f, 0.4f, true);
                // the fall: he arrives, through the trench and the lot
                var g = MC_PFx.Ground(Alive(t) ? t.mainRig.position : start + c.Forward * 6f);
                var top = c.Pos;
                // k*k eases in, so the fall speeds up over 0.22 s and ends 1.2 above the ground
                // point.
                yield return R.StartCoroutine(Carry(c.data, k => Vector3.Lerp(top, g + Vector3.up * 1.2f, k * k), 0.22f));
                if (!Alive(c.data)) yield break;
                Streak(top, g, col, 2f);
                MC_CombatHud.Flash(Color.white, 0.35f, 0.2f);
                MC_HeroFx.ImpactFrame(g + Vector3.up, col, 1.4f);
                Impact(g + Vector3.up * 0.5f, col, 3.5f, ImpactStyle.Ground);
                // ...and where he lands holds: a pillar of light through the crater
                MC_FxPlus.Pillar(g, Color.white, r * 0.4f, 25f, 0.6f);
                MC_FxPlus.Pillar(g, A(col, 0.8f), r * 0.7f, 18f, 0.9f);
                Shockwave(g, col, r * 2.2f, 0.6f);
                Shockwave(g, Color.white, r * 1.4f, 0.4f);
                MC_HeroFx.Crater(g, r * 0.6f, A(col, 0.6f), -1f);
                MC_Feel.RaiseDebris(g, 2f, 1.5f, 24);
                MC_Feel.PlayBass(g);
                MC_CamShake.Shake(0.8f, 0.6f);
                MC_FxRework.Vortex(g + Vector3.up * 3f, A(Air, 0.6f), r, 0.8f, false);
                foreach (var f in Foes(c, g, r))
                {
                    // Same split as Manchester: full amount to the chosen target, 60% to others.
                    float amt = (f == t ? c.amount : c.amount * 0.6f);
                    Hurt(c, f, amt, Fl(f.mainRig.position - g) * 26f, 12f);
                }
                yield return Wait(0.3f);
                Debris(g, col, 2f);
            }

            // ---- 6. Green Blade Fan / shoot style --------------------------

            internal static IEnumerator ShootStyle(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                // The search range is the radius plus 4, and never below 4.
                var t = T(c, Mathf.Max(4f, c.radius + 4f));
                if (t == null) yield break;
                var from = c.Pos;
                // dash up close to him and finish it
                var to = t.mainRig.position - Fl(t.mainRig.position - from) * 1.1f;
                Streak(from, to, col, 1f);
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, to - c.Pos));
                Sparks(c.Pos, col, 0.8f, 3, 0.04f);
                yield return Wait(W(c, 0.08f));
                // Both caster and target must survive the short wait, or the finisher is dropped.
                if (!Alive(t) || !Alive(c.data)) yield break;
                var d = Fl(t.mainRig.position - c.Pos);
                Slash(c.Pos, d, col, 1.6f, SlashStyle.Spin);
                Slash(t.mainRig.position, d, Color.Lerp(col, Color.white, 0.4f), 2.2f, SlashStyle.Cleave);
                Smash(c, t, c.amount, d * 6f, 18f, col, ImpactStyle.Blunt, 1.4f);
                MC_FxPlus.Pillar(MC_PFx.Ground(t.mainRig.position), A(Air, 0.6f), 0.7f, 8f, 0.45f);
                MC_FxRework.Ring(MC_PFx.Ground(t.mainRig.position) + Vector3.up * 0.1f, Vector3.up, A(col, 0.7f), 0.3f, 2.5f, 0.35f);
                MC_UnitOps.Impulse(c.data, Vector3.up * 4f);
            }

            // ---- 7. Air Force --------------------------

            internal static IEnumerator AirForce(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                // The count is clamped to 1..12, so a count of 0 still fires one shot.
                int shots = Mathf.Clamp(c.count, 1, 12);
                float range = Mathf.Max(5f, c.radius);
                // Shots stop early if the caster dies, and the whole volley ends when no target is
                // in range.
                for (int i = 0; i < shots && Alive(c.data); i++)
                {
                    var t = T(c, range);
                    if (t == null) yield break;
                    // The flag passed to HandPos flips each shot, so shots come from alternating
                    // hands.
                    var hand = HandPos(c, i % 2 == 0) + Vector3.up * 0.1f;
                    // lead it slightly so a moving target has to keep running
                    float eta = (t.mainRig.position - hand).magnitude / 45f;
                    var dir = (Lead(t, eta) - hand).normalized;
                    // the bullet is a shockwave, not a ball
                    MC_FxRework.Ring(hand, dir, Color.white, 0.1f, 1f, 0.2f);
                    MC_FxPlus.Glow(hand, col, 0.9f, 0.15f, true);
                    Sparks(hand, col, 0.4f, 2, 0.03f);
                    // Each bullet runs as its own coroutine, so shots overlap while the volley
                    // continues.
                    R.StartCoroutine(AirBullet(c, hand, dir, range + 3f, col));
                    // Shots are at least 0.08 s apart whatever W returns.
                    yield return Wait(Mathf.Max(0.08f, W(c, 0.2f)));
                }
            }

            static IEnumerator AirBullet(MC_AbilityCtx c, Vector3 from, Vector3 dir, float range, Color col)
            {
                var core = MC_Vfx.Orb(Air, 0.22f, true);
                var at = from;
                float gone = 0f, nextRing = 0f;
                bool done = false;
                // The bullet ends when it covers its range or on its first hit.
                while (gone < range && !done)
                {
                    float step = 45f * Time.deltaTime;
                    at += dir * step; gone += step;
                    if (core != null) core.transform.position = at;
                    if (gone >= nextRing)
                    {
                        nextRing += 1.8f;
                        MC_FxRework.RingPiece(at, dir, A(Color.white, 0.6f), 0.15f, 0.5f, 0.25f).spin = 600f;
                    }
                    // Only the first foe in the list is hurt, and the bullet stops there.
                    var hits = Foes(c, at, 0.9f);
                    if (hits.Count > 0)
                    {
                        Hurt(c, hits[0], c.amount, dir * 16f, 3f);
                        MC_FxRework.Ring(at, dir, Color.white, 0.3f, 2f, 0.3f);
                        Impact(at, col, 0.8f, ImpactStyle.Blunt);
                        MC_Waves.Ring(at, 2f, 0.3f, 0.08f);
                        done = true;
                    }
                    yield return null;
                }
                if (core != null) Object.Destroy(core);
            }

            // ---- 8. The Summation / One For All 100% --------------------------

            /// <summary>Gets or creates the One For All passive, keeping the reach and
            /// level it already held (5% when it is new).</summary>
            static MC_HeroPassive OfaPassive(MC_AbilityCtx c, Color col)
            {
                // Reach and value are captured before Ensure and written back after it, overriding
                // whatever Ensure leaves on them. A passive of another kind is treated as new.
                var existing = MC_HeroPassive.Of(c.data);
                bool keep = existing != null && existing.kind == MC_HeroPassive.Kind.OneForAll;
                float reach = keep ? existing.reach : 0f;
                float value = keep ? existing.value : 5f;
                var p = MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.OneForAll, col);
                if (p != null) { p.reach = reach; p.value = value; }
                return p;
            }

            /// <summary>Lightning jumping between limbs.</summary>
            static IEnumerator LimbLightning(DataHandler d, Color col, float seconds, float every, Color? second = null)
            {
                float end = Time.time + seconds;
                // Missing limbs fall back to a random point within 0.6 of the rig. Picking the
                // same limb twice draws a short arc of 0.7 in a random direction.
                var parts = new[] { d.rightHand, d.leftHand, d.footLeft, d.footRight, d.head };
                while (Time.time < end && Alive(d))
                {
                    var a = parts[Random.Range(0, 5)];
                    var b = parts[Random.Range(0, 5)];
                    var from = a != null ? a.position : d.mainRig.position + Random.insideUnitSphere * 0.6f;
                    var to = b != null && b != a ? b.position : from + Random.onUnitSphere * 0.7f;
                    // When a second colour is given, about 35% of arcs use it.
                    var c = second != null && Random.value < 0.35f ? second.Value : col;
                    MC_Vfx.Lightning(from, to, c, 0.045f, 0.1f, 6, 0.3f);
                    if (Random.value < 0.4f) MC_Vfx.Lightning(from, from + Random.onUnitSphere * 0.5f, c, 0.03f, 0.08f, 4, 0.2f);
                    yield return Wait(every);
                }
            }

            internal static IEnumerator FullCowl(MC_AbilityCtx c)
            {
                var col = MC_AnimeKit.Col(c, Green);
                var p = OfaPassive(c, col);
                if (p == null) yield break;
                // the highest level this cast may reach
                float duration = Mathf.Clamp(c.amount, 5f, 100f);
                // step up to the next level, capped by that limit
                float next = duration;
                // Takes the first entry in OfaSteps above the current value plus 0.5, capped by
                // the limit. If none is higher, next stays at the cap, which can be below the
                // current value.
                foreach (var step in OfaSteps)
                    if (step > p.value + 0.5f) { next = Mathf.Min(step, duration); break; }
                p.value = next;
                // The form lasts at least one second.
                float duration2 = Mathf.Max(1f, c.duration);
                // Power runs 0.05 to 1, and the full form needs a value of at least 100.
                float power = p.value / 100f;
                bool full = p.value >= 100f;
                var red = new Color(1f, 0.2f, 0.15f);
                // the cast beat, level-sized
                float buff2 = 1f + power * 0.6f;
                MC_TimedBuff.For(c.data)?.Set("mc_fullcowl", buff2, power * 0.8f, power * 0.2f, duration2);
                Shockwave(c.Feet, col, 2f + power * 5f, 0.45f);
                MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, Color.white, 0.3f, 2f + power * 3f, 0.3f);
                // The bolt count is 4 plus power times 6 rounded: 4 at 5% and 10 at 100%.
                for (int i = 0; i < 4 + Mathf.RoundToInt(power * 6f); i++)
                    Bolt(c.Feet + Fl(Random.onUnitSphere) * Random.Range(1f, 2.5f + power * 2f),
                        c.Pos + Random.insideUnitSphere * 0.4f, col, 0.06f + power * 0.04f);
                MC_FxPlus.Glow(c.Pos, col, 2f + power * 3f, 0.35f, true);
                MC_Waves.Ring(c.Pos, 3f + power * 6f, 0.4f, 0.05f + power * 0.07f);
                MC_WorldText.Show(Head(c.data) + Vector3.up, "FULL COWL " + Mathf.RoundToInt(p.value) + "%", col, 1f, 1.5f, true);
                StartLimbLightning:
                R.StartCoroutine(LimbLightning(c.data, col, duration2,
                    Mathf.Lerp(0.12f, 0.03f, power), full ? red : (Color?)null));
                MC_FxPlus.Flames(c.data.mainRig.transform, A(col, 0.5f), duration2,
                    10f + power * 40f, 1.8f, 0.3f, 0.3f);
                // trails off all four limbs
                foreach (var part in new[] { c.data.rightHand, c.data.leftHand, c.data.footLeft, c.data.footRight })
                    if (part != null) MC_Vfx.Trail(part, A(col, 0.7f), 0.12f + power * 0.1f, 0.15f, duration2);
                if (full)
                {   // the finished form gets the big call too
                    MC_Banner.Show("ONE FOR ALL 100%", col);
                    MC_HeroFx.ImpactFrame(c.Pos, col, 1f);
                    MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("One For All 100%", col), duration2);
                    MC_Feel.Scar(c.Feet, 2f, MC_Element.Light);
                    MC_CamShake.Shake(0.35f, 0.4f);
                }
                // hold the form until it runs out
                float end = Time.time + duration2;
                while (Time.time < end && Alive(c.data)) yield return Wait(0.5f);
                // The value is reset only if it still equals what this cast set, so a later cast
                // that raised it meanwhile keeps its level.
                if (p != null && p.value == next) p.value = 5f; // drops everything back to 5%
            }
        }
    }
}
