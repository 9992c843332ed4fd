using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class DragonBall
        {
            /// <summary>
            /// CONSECUTIVE NORMAL PUNCHES. The caster closes in, then lands a fast
            /// flurry of light hits and finishes with one heavy strike.
            /// </summary>
            internal static IEnumerator NormalPunches(MC_AbilityCtx c)
            {
                var t = Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                Color col = Col(c, new Color(1f, 0.95f, 0.8f));
                int n = Mathf.Clamp(c.count, 5, 80);
                float gap = 0.03f;

                // The flurry needs to be close, so this closes the last stretch itself.
                Vector3 from = c.Pos;
                Vector3 near = t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1.1f;
                // Teleports only when the stand-off point is more than 1.5 away. from was taken
                // before the teleport, so the streak runs from the old position to the new one.
                if ((near - c.Pos).magnitude > 1.5f)
                {
                    // Every duration here is n * gap plus a margin, so the upright hold, the
                    // caster's hold and the stun all outlast the flurry.
                    MC_StayUpright.For(c.data, n * gap + 0.8f);
                    MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, near - c.Pos));
                    Streak(from, c.Pos, col, 0.8f);
                }
                Hold(c, n * gap + 0.4f);

                // The target is locked in place for the flurry.
                MC_HeroKits.Stun(t, n * gap + 0.3f);

                MC_Banner.Show("CONSECUTIVE NORMAL PUNCHES", new Color(1f, 0.9f, 0.3f));

                // Each punch lands off to one side, a streak of light from the fist
                // to a point on the body.
                float start = Time.time;
                int done = 0;
                // n - 1 punches make up the flurry, and the closing strike is the nth. At n = 80
                // and gap 0.03 the flurry lasts about 79 * 0.03 = 2.37 s.
                while (done < n - 1 && Alive(t) && Alive(c.data))
                {
                    Vector3 side = Vector3.Cross(Vector3.up,
                                                 Flat(t.mainRig.position - c.Pos));
                    // This inner loop catches up on every punch due since the last frame. At a low
                    // frame rate several punches land in one frame, so the total stays tied to
                    // time rather than frame count.
                    while (done < n - 1 && Time.time >= start + done * gap)
                    {
                        Vector3 fist = c.Pos
                                       + Vector3.up * UnityEngine.Random.Range(0.1f, 0.6f)
                                       + side * UnityEngine.Random.Range(-0.45f, 0.45f);
                        Vector3 body = t.mainRig.position
                                       + UnityEngine.Random.insideUnitSphere * 0.55f;
                        MC_FxPlus.Beam(new[] { fist, body },
                                    new Color(col.r, col.g, col.b, 0.7f),
                                    0.24f, 0.09f, 0.7f);
                        MC_FxPlus.Glow(body, col, 0.9f, 0.08f);
                        // The heavier impact lands on one punch in four and the
                        // rest stay light.
                        if (done % 4 == 0) Impact(body, col, 0.5f, ImpactStyle.Blunt);

                        float dmg = c.amount;
                        Hurt(c, t, dmg, Flat(t.mainRig.position - c.Pos) * 0.3f, 0.2f);
                        done++;
                    }
                    // The camera takes the barrage too, but on a beat, not per punch.
                    if (done % 8 == 0) MC_CamShake.Shake(0.05f, 0.05f);
                    yield return null;
                }
                if (!Alive(t) || !Alive(c.data)) yield break;

                // The closing hit that finishes the flurry.
                Vector3 d = Flat(t.mainRig.position - c.Pos);
                MC_Vfx.HitStop(0.06f);
                MC_HeroFx.ImpactFrame(t.mainRig.position, col, 1f);
                MC_HeroKits.Strike(c, t, c.amount * 5f, d * 16f, 5f, col, MC_Element.Physical, false);
                Impact(t.mainRig.position, col, 1.5f, ImpactStyle.Blunt);
                MC_Fx3.AirBlast(c.Pos, d, 8f, 30f, col, 1f);
                MC_CamShake.ShakeDir(d, 0.25f, 0.25f);
            }

            // TABLE FLIP. A patch of ground is raised, turned upside down and
            // slammed back down. No real ground is destroyed, so this is a slab
            // that flips on a hinge and then vanishes.
            internal static IEnumerator TableFlip(MC_AbilityCtx c)
            {
                var t = Target(c, 40f);
                // The slab is rad * 2 on a side, so clamping rad also clamps the slab between 6
                // and 30 wide.
                float rad = Mathf.Clamp(c.radius, 3f, 15f);
                Vector3 centre = MC_PFx.Ground(t != null ? t.mainRig.position
                                                         : c.Pos + c.Forward * (rad + 2f));
                Vector3 dir = Flat(centre - c.Pos);
                Color dirt = new Color(0.45f, 0.35f, 0.25f);
                Color grass = new Color(0.35f, 0.5f, 0.25f);
                Color gold = Col(c, new Color(1f, 0.9f, 0.3f));

                // The wind-up, and the ground starting to stir.
                float cast = Charge(c, 0.3f);
                Hold(c, cast + 0.8f);
                Shockwave(centre, new Color(0.3f, 0.25f, 0.2f, 0.8f), rad, 0.4f);
                MC_Feel.RaiseDebris(centre, rad * 0.2f, cast + 0.3f, 16);
                if (cast > 0f) { MC_CamShake.Shake(0.08f, cast); yield return Wait(cast); }
                if (!Alive(c.data)) yield break;

                MC_Banner.Show("SERIOUS TABLE FLIP", gold);

                // The slab: the ground's own colours, hinged on one edge.
                var slab = new GameObject("MC_TableSlab");
                // A timed destroy in case the coroutine is stopped early. Both the flip loop and
                // the cleanup below check the slab for null.
                UnityEngine.Object.Destroy(slab, 3f);
                Prop(slab.transform, PrimitiveType.Cube, dirt,
                     Vector3.zero, new Vector3(rad * 2f, 0.8f, rad * 2f));
                // The slab is 0.8 thick, so its top face is at 0.4. The 0.06 grass layer centred
                // at 0.42 sits just proud of it.
                Prop(slab.transform, PrimitiveType.Cube, grass,
                     Vector3.up * 0.42f, new Vector3(rad * 2f, 0.06f, rad * 2f));
                // Pivot on the far edge; the near side rises as it turns over.
                Vector3 hinge = centre + dir * rad;
                Vector3 axis = Vector3.Cross(Vector3.up, dir);
                Quaternion face = Quaternion.LookRotation(dir);

                // Anyone standing on it when it comes up gets thrown off it.
                foreach (var e in Foes(c, centre + Vector3.up, rad + 0.5f))
                    Hurt(c, e, c.amount, dir * 6f, 26f);

                // And it kicks up debris and dust as it lifts.
                Debris(centre, dirt, rad * 0.35f);
                MC_FxRework.Smoke(centre, new Color(0.55f, 0.45f, 0.35f, 0.7f),
                                  1.5f, rad, 40f);
                MC_CamShake.Shake(0.5f, 0.6f);

                float t0 = Time.time;
                while (Time.time < t0 + 0.7f && slab != null)
                {
                    float f = (Time.time - t0) / 0.7f;
                    // The square of f makes the slab start slowly and speed up as it turns. Its
                    // centre sits at hinge + turn * (-dir * rad). At f = 0 that is centre. At f =
                    // 1 the half turn gives hinge + dir * rad, which is centre + dir * rad * 2,
                    // the same point as land below.
                    Quaternion turn = Quaternion.AngleAxis(180f * f * f, axis);
                    slab.transform.SetPositionAndRotation(
                        hinge + turn * (-dir * rad), turn * face);
                    yield return null;
                }
                // It comes down on the far side, and lands hard.
                Vector3 land = centre + dir * rad * 2f;
                Impact(land, dirt, rad * 0.4f, ImpactStyle.Ground);
                Debris(land, dirt, rad * 0.3f);
                MC_HeroFx.Crater(land, rad * 0.6f, new Color(0, 0, 0, 0));
                foreach (var e in Foes(c, land, rad * 0.8f))
                    Hurt(c, e, c.amount * 0.5f, dir * 6f, 4f);
                MC_CamShake.Shake(0.4f, 0.4f);
                yield return Wait(1f);
                if (slab != null)
                {
                    MC_FxRework.Smoke(land, new Color(0.55f, 0.45f, 0.35f, 0.6f),
                                      1f, rad, 30f);
                    UnityEngine.Object.Destroy(slab);
                }
            }

            // "THE RULERS AUTHORITY" lifts every foe in range into the air at once,
            // holds them stunned under arcs of lightning, then slams them down.
            internal static IEnumerator RulersAuthority(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.55f, 0.4f, 1f));
                float rad = Mathf.Max(2f, c.radius);
                float hold = Mathf.Max(0.3f, c.duration);

                // The charge-up: a glow over her hands and a ripple at her feet.
                float power = Charge(c, 0.3f);
                Hold(c, power + hold + 0.3f);
                MC_FxPlus.GlowPiece(Hands(c, 0.5f) + Vector3.up * 0.5f, col, 1.4f,
                                    power + hold).pulse = 0.4f;
                MC_SeriesLook.BendingRipple(c.Feet, rad, power + hold);
                if (power > 0f) yield return Wait(power);
                if (!Alive(c.data)) yield break;

                // The list is taken once. Later passes skip foes that have died rather than
                // searching again.
                var foes = Foes(c, c.Pos, rad);
                foreach (var f in foes)
                {
                    // The lift, with each foe held stunned in the air.
                    MC_UnitOps.Impulse(f, Vector3.up * 10f);
                    MC_Hover.For(f, hold);
                    // The stun runs 0.6 s past the hover, so foes are still stunned through the
                    // slam and the landing.
                    MC_HeroKits.Stun(f, hold + 0.6f);
                    var go = MC_FxPlus.GlowPiece(f.mainRig.position,
                                                 new Color(col.r, col.g, col.b, 0.45f),
                                                 CrossMax, hold + 0.2f, false);
                    go.follow = f.mainRig.transform;
                    go.pulse = 0.4f;
                    MC_FxRework.Ring(MC_PFx.Ground(f.mainRig.position), Vector3.up,
                                     col, 0.3f, 1.8f, 0.4f);
                }

                // Lightning from her hands to the foes while they hang.
                float end = Time.time + hold;
                while (Time.time < end && Alive(c.data))
                {
                    var hand = Hands(c, 0.5f) + Vector3.up * 0.5f;
                    foreach (var f in foes)
                        if (Alive(f) && UnityEngine.Random.value < 0.5f)
                            MC_Vfx.Lightning(hand, f.mainRig.position,
                                             new Color(col.r, col.g, col.b, 0.6f),
                                             0.03f, 0.12f, 6, 0.3f);
                    yield return Wait(0.1f);
                }

                // And the slam back down.
                foreach (var f in foes)
                {
                    if (!Alive(f)) continue;
                    MC_HoverStop(f);
                    MC_UnitOps.Impulse(f, Vector3.down * 35f);
                }
                MC_CamShake.Shake(0.3f, 0.4f);
                // The short wait lets the foes fall before damage and craters are placed at the
                // ground under them.
                yield return Wait(0.2f);

                foreach (var f in foes)
                {
                    if (!Alive(f)) continue;
                    Vector3 at = MC_PFx.Ground(f.mainRig.position);
                    Hurt(c, f, c.amount, Vector3.zero);
                    Impact(at, col, 1.3f, ImpactStyle.Ground);
                    MC_HeroFx.Crater(at, 1.2f, new Color(col.r, col.g, col.b, 0.4f));
                }
            }

            // ============ KI BLAST AND THE SPIRIT BOMB ============

            // One flying sphere: optionally homing, stopped by map geometry, a
            // foe or the ground, and set off where it stops.
            static IEnumerator KiShot(MC_AbilityCtx c, GameObject orb, Vector3 from, Vector3 dir,
                DataHandler homeOn, float speed, float range, float turn, float hitRadius,
                System.Action<Vector3, DataHandler> boom)
            {
                if (orb == null) yield break;
                orb.transform.position = from;
                MC_Incoming.Track(orb.transform, c.Team);
                // A near-zero direction cannot be normalized, so the caster's facing is used
                // instead.
                dir = dir.sqrMagnitude > 0.001f ? dir.normalized : c.Forward;
                float travelled = 0f;
                DataHandler hit = null;
                float stalled = 0f;
                while (orb != null && travelled < range)
                {
                    var pos = orb.transform.position;
                    if (turn > 0f && Alive(homeOn))
                        dir = Vector3.RotateTowards(
                            dir, (homeOn.mainRig.position - pos).normalized,
                            turn * Mathf.Deg2Rad * Time.deltaTime, 0f);

                    float step = speed * Time.deltaTime;
                    // Map geometry in the way stops the sphere where it hits.
                    if (Physics.Raycast(pos, dir, out var hitInfo,
                            step + 0.1f, MC_UnitOps.MapMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        orb.transform.position = hitInfo.point;
                        break;
                    }
                    var before = pos;
                    pos += dir * step;
                    // A sphere held by an infinity guard does not advance; held
                    // too long, it goes off where it is.
                    bool infinited = MC_InfinityGuard.HoldsShot(
                        before, ref pos, c.Team, c.unit, hitRadius);
                    orb.transform.position = pos;
                    if (infinited)
                    {
                        // Time spent held is added to stalled, and travelled does not grow while
                        // held, so a held sphere never runs out its range. After 0.8 s held it
                        // breaks out and goes off where it hangs.
                        if ((stalled += Time.deltaTime) > 0.8f) break;
                        yield return null;
                        continue;
                    }
                    travelled += step;

                    foreach (var d in Foes(c, pos, hitRadius))
                    {
                        hit = d;
                        break;
                    }
                    // First contact with a body stops it.
                    if (hit != null) break;
                    // Ground it meets of its own accord also stops it.
                    if (pos.y < MC_PFx.Ground(pos).y + 0.05f) break;
                    yield return null;
                }
                // The sphere is removed before boom runs, and boom always gets the stop point. hit
                // is null unless a foe stopped it. If the orb was destroyed from outside, boom
                // never fires.
                if (orb != null)
                {
                    var end = orb.transform.position;
                    UnityEngine.Object.Destroy(orb);
                    boom?.Invoke(end, hit);
                }
            }

            // SPIRIT BOMB. The orb grows over her hands while sparks streak into
            // it, then flies at the target and detonates in a large blast.
            internal static IEnumerator SpiritBomb(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.5f, 0.85f, 1f));
                float rad = Mathf.Max(3f, c.radius);
                // With rad = 3 the size is 2.1, and with rad = 10 it is 7. It never falls below 2
                // or goes above 8.
                float size = Mathf.Clamp(rad * 0.7f, 2f, 8f);

                // CHARGING. The ball grows on screen while sparks arc into it.
                float charge = Charge(c, Mathf.Max(0.5f, c.duration));
                Hold(c, charge + 0.4f);
                // The ball sits well above her hands, so the light is plainly visible.
                var anchor = new Func<Vector3>(() => c.Pos + Vector3.up * (3f + size * 0.6f));
                var orb = MC_Vfx.Orb(col, 0.3f);
                MC_FxRework.SwirlOn(orb, col, 0.7f, 6);
                orb.transform.position = anchor();
                var g = MC_FxPlus.GlowPiece(anchor(), col, size * CrossMax, charge + 0.6f, false);
                g.follow = orb.transform;
                g.inFrac = 0.3f;
                g.outFrac = 0.1f;
                var chargeStart = Time.time;
                float sparkAt = 0f;

                // If charge is 0 this loop never runs, which also keeps the divide below from
                // seeing zero.
                while (Time.time < chargeStart + charge && Alive(c.data) && orb != null)
                {
                    float f = (Time.time - chargeStart) / charge;   // 0..1 as it grows
                    orb.transform.position = anchor();
                    // The scale follows the square root of f, so the ball grows fast early. At f =
                    // 0.25 it is already halfway from 0.3 to size.
                    orb.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, size, Mathf.Sqrt(f));
                    // Sparks streaking INTO it.
                    if (Time.time >= sparkAt)
                    {
                        sparkAt = Time.time + 0.06f;
                        var p0 = orb.transform.position;
                        var src = p0 + Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(10f, 25f)
                            + Vector3.up * UnityEngine.Random.Range(-4f, 8f);
                        MC_FxPlus.Beam(new[] { src, Vector3.Lerp(src, p0, 0.5f) + Vector3.up * 3f, p0 },
                                       new Color(col.r, col.g, col.b, 0.7f), 0.10f,
                                       0.35f, 0.7f);
                        if (UnityEngine.Random.value < 0.3f)
                            MC_Vfx.Lightning(p0 + UnityEngine.Random.onUnitSphere * size * 0.6f,
                                             p0 + UnityEngine.Random.onUnitSphere * size * 0.6f,
                                             Color.white, 0.05f, 0.15f, 6, 0.3f);
                        MC_CamShake.Shake(0.02f + f * 0.05f, 0.1f);
                    }
                    yield return null;
                }
                if (orb == null) yield break;
                if (!Alive(c.data)) { UnityEngine.Object.Destroy(orb); yield break; }
                // This snaps the ball to full size in case the charge loop ended before f reached
                // 1.
                orb.transform.localScale = Vector3.one * size;

                // AIM. At the target's predicted position, or ahead and down
                // when there is none.
                var t = Target(c, 60f);
                Vector3 d;
                if (t != null)
                {
                    d = Lead(t, orb.transform.position, 13f) - orb.transform.position;
                }
                else d = c.Forward * 15f + Vector3.down * 4f;
                MC_HeroFx.Say(c.data, "HAAAAA!!", col, 1.3f, 1f);

                MC_Vfx.Flash(orb.transform.position, col, 16f, 6f, 0.3f);
                // Damage is read once here, before the flight, and the blast uses this value.
                float dmg = c.amount;
                // Speed 13 matches the lead time used for the aim. It homes at up to 25° per
                // second over 70 units, and its hit radius grows with the ball.
                yield return KiShot(c, orb, orb.transform.position, d,
                    t, 13f, 70f, 25f, size * 0.5f + 0.5f, (at, hit) =>
                {
                    var here = MC_PFx.Ground(at);
                    MC_CombatHud.Flash(Color.white, 0.55f, 0.3f);
                    MC_SeriesLook.Ultimate(at, col, false);
                    MC_HeroFx.ImpactFrame(at, col, 1.5f);
                    // The billow scaled to the blast, then the spokes on top of it.
                    Dome(here + Vector3.up, col, rad * 1.2f, 1.4f, 0.6f);
                    MC_FxPlus.Glow(at, Color.white, rad * 3f, 0.5f);
                    MC_FxRework.BigBang(here + Vector3.up, rad, col);
                    MC_FxPlus.Pillar(here, col, rad * 0.6f, rad * 5f, 1.2f);
                    MC_FxPlus.Shockwave(here, 1f, rad * 2.2f, col, 0.9f);
                    MC_FxPlus.Shockwave(here, 0.5f, rad * 1.4f, Color.white, 0.6f);
                    Debris(here, col, rad * 0.5f);
                    MC_Feel.RaiseDebris(here, rad * 0.3f, 2f, 30);
                    MC_HeroFx.Crater(here, rad * 0.7f, new Color(col.r, col.g, col.b, 0.7f));
                    Blast(c, here + Vector3.up, rad, dmg, 25f, 10f);
                    MC_CamShake.Shake(0.6f, 0.6f);
                });
            }
        }

        private static partial class Heroes
        {
            // ================================ SHARED ================================

            internal static float W(MC_AbilityCtx c, float seconds) =>
                MC_AnimeKit.Charge(c, seconds);

            internal static DataHandler T(MC_AbilityCtx c, float range) =>
                MC_AnimeKit.Target(c, range);

            internal static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) =>
                MC_AnimeKit.Foes(c, at, r);

            internal static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg,
                                      Vector3 push = default(Vector3), float up = 0f)
            { MC_AnimeKit.Hurt(c, d, dmg, push, up); }

            internal static bool Alive(DataHandler d) => MC_PFx.Alive(d);
            /// <summary>
            /// A vector with a flat length under 0.01 (sqrMagnitude 1e-4) has no usable heading, so
            /// Vector3.forward stands in for it.
            /// </summary>
            internal static Vector3 Fl(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward; }
            /// <summary>
            /// Cross(up, forward) points right, so this is the flat right-hand side of dir.
            /// </summary>
            internal static Vector3 Side(Vector3 dir) => Vector3.Cross(Vector3.up, Fl(dir)).normalized;

            internal static IEnumerator Wait(float seconds)
            {
                // This is timed by Time.time, so it follows the time scale. It ends on the first
                // frame at or past the end, up to one frame late.
                float end = Time.time + seconds;
                while (Time.time < end) yield return null;
            }

            internal static Vector3 Head(DataHandler d) =>
                d.head != null ? d.head.position : d.mainRig.position + Vector3.up * 0.6f;

            internal static Vector3 HandPos(MC_AbilityCtx c, bool right = true)
            {
                var h = right ? c.data.rightHand : c.data.leftHand;
                return h != null ? h.position : c.Pos + Vector3.up * 0.25f + c.Forward * 0.6f;
            }

            /// <summary>Where a target will be in <paramref name="seconds"/>, from its
            /// flat velocity capped at 8.</summary>
            internal static Vector3 Lead(DataHandler t, float seconds)
            {
                if (t == null || t.mainRig == null) return Vector3.zero;
                var vel = t.mainRig.velocity;
                vel.y = 0f;
                // Only flat velocity is used, capped at 8. A target moving at 10 predicted 0.5 s
                // ahead is placed 8 * 0.5 = 4 units along. A missing target or rig gives
                // Vector3.zero, the world origin.
                return t.mainRig.position + Vector3.ClampMagnitude(vel, 8f) * seconds;
            }

            internal static Vector3 AimAt(MC_AbilityCtx c, DataHandler t, float ahead) =>
                t != null ? t.mainRig.position : c.Pos + c.Forward * ahead;

            /// <summary>The same colour with a different alpha.</summary>
            internal static Color A(Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

            /// <summary>A handful of crackles striking out at random angles, the way
            /// sparks throw themselves off a blade. Local, so it never has to care which
            /// way the wielder is facing.</summary>
            internal static void Sparks(Vector3 at, Color col, float reach, int n, float width = 0.04f)
            {
                for (int k = 0; k < n; k++)
                    MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * reach,
                                     col, width, 0.18f, 6, reach * 0.3f);
            }

            /// <summary>A crackling shell around a unit: every <paramref name="every"/>
            /// seconds an arc slips off a random point near its body.</summary>
            internal static IEnumerator Cowl(DataHandler d, Color col, float seconds, float every, float reach)
            {
                float end = Time.time + seconds;
                // The first arc fires at once, then one every 'every' seconds until time runs out
                // or the unit dies.
                while (Time.time < end && Alive(d))
                {
                    // Bleed out: an arc slipping off the surface.
                    var origin = d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.6f;
                    MC_Vfx.Lightning(origin, origin + UnityEngine.Random.onUnitSphere * reach,
                                     col, 0.035f, 0.12f, 5, 0.25f);
                    yield return Wait(every);
                }
            }

            /// <summary>A wind tunnel along a line: spinning rings that shift from
            /// white to the field's colour and widen downstream, an air blast over
            /// the same cone, and a wave ring part way along.</summary>
            internal static void WindTunnel(Vector3 origin, Vector3 dir, float reach, float width,
                                            Color col, float power)
            {
                dir = dir.normalized;
                for (int k = 0; k < 5; k++)
                {
                    // f steps 0, 0.25, 0.5, 0.75, 1. Rings spread over the first 85% of the reach,
                    // their inner radius grows from 0.15 to 0.45 of width and their outer from 0.5
                    // to 1.2, and alpha drops from 0.85 to 0.5.
                    float f = k / 4f;
                    var at = origin + dir * reach * f * 0.85f;
                    var c = A(Color.Lerp(Color.white, col, f), 0.85f - f * 0.35f);
                    // Thin at the mouth, wider further along.
                    var sph = MC_FxRework.RingPiece(at, dir, c,
                                 width * (0.15f + f * 0.30f), width * (0.50f + f * 0.70f),
                                 0.30f + f * 0.20f);
                    sph.spin = (k % 2 == 0) ? 240f : -240f;
                }
                MC_Fx3.AirBlast(origin, dir, reach,
                                Mathf.Clamp(Mathf.Atan2(width, reach) * Mathf.Rad2Deg * 2f, 10f, 120f),
                                col, power);
                MC_Waves.Ring(origin + dir * reach * 0.3f, width * 1.5f, 0.4f, 0.08f * power);
            }

            /// <summary>Foes in a cone ahead of him, for the move that fans a beam out
            /// rather than walking it down one line.</summary>
            internal static List<DataHandler> InCone(MC_AbilityCtx c, Vector3 origin, Vector3 dir,
                                                     float reach, float angleDeg)
            {
                var outv = new List<DataHandler>();
                dir = Fl(dir);
                foreach (var d in Foes(c, origin, reach))
                {
                    var to = d.mainRig.position - origin;
                    // The angle test uses half the cone on the flat plane. Foes closer than 2 are
                    // always included, since a flat heading at such short range is unreliable.
                    if (Vector3.Angle(Fl(to), dir) <= angleDeg * 0.5f || to.magnitude < 2f)
                        outv.Add(d);
                }
                return outv;
            }

            /// <summary>Foes along a segment, within a width each side.</summary>
            internal static List<DataHandler> OnLine(MC_AbilityCtx c, Vector3 a, Vector3 b, float width)
            {
                var outv = new List<DataHandler>();
                var mid = (a + b) * 0.5f;
                // The search sphere around the midpoint, with radius half the length plus width
                // plus 1, covers the whole strip. The exact segment distance then filters it.
                foreach (var d in Foes(c, mid, (b - a).magnitude * 0.5f + width + 1f))
                    if (MC_AnimeKit.SegDist(d.mainRig.position, a, b) <= width)
                        outv.Add(d);
                return outv;
            }

            /// <summary>Carries a unit along a path for <paramref name="seconds"/>,
            /// keeping it upright so nothing tips over.</summary>
            internal static IEnumerator Carry(DataHandler d, Func<float, Vector3> path, float seconds)
            {
                float t0 = Time.time;
                // Upright is held 0.3 s longer than the carry so the unit does not tip right as it
                // is released.
                MC_StayUpright.For(d, seconds + 0.3f);
                while (Time.time < t0 + seconds && Alive(d))
                {
                    // f is clamped to 0..1 so path is never asked for a point past its end.
                    float f = Mathf.Clamp01((Time.time - t0) / seconds);
                    var delta = path(f) - d.mainRig.position;
                    MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, delta));
                    yield return null;
                }
            }

            /// <summary>The common shape of a timed hit: damage, then an impact and a
            /// camera punch scaled to the size, and an impact frame for strong hits.</summary>
            internal static void Smash(MC_AbilityCtx c, DataHandler t, float dmg, Vector3 push, float up,
                                       Color col, ImpactStyle style, float size)
            {
                if (!Alive(t)) return;
                var at = t.mainRig.position;
                // The caster only swings toward targets closer than 4.
                if ((at - c.Pos).magnitude < 4f) MC_GameSwing.Toward(c.data, t, 0.25f);
                Hurt(c, t, dmg, push, up);
                MC_Redo.Impact(at, col, size, style);
                MC_CamShake.PunchToward(at, 0.15f + size * 0.04f, 0.25f);
                // The impact frame is only for hits of 150 or more. Its strength is dmg / 250
                // clamped to 0.5..1.3, so 150 gives 0.6, 250 gives 1 and 325 or more gives 1.3.
                if (dmg >= 150f) MC_HeroFx.ImpactFrame(at, col,
                                                       Mathf.Clamp(dmg / 250f, 0.5f, 1.3f));
            }
        }
    }
}
