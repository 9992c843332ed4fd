/*
 * Movement and force abilities, each written as a coroutine that takes an MC_AbilityCtx and reads
 * its radius, duration, amount and count. Most abilities first show wind-up effects and wait for
 * the charge time. They then check again that the caster, and any picked target, are still alive
 * before they act. Leap and Retreat launch the caster on an arc and wait in Landing until it
 * touches down. SpawnWall builds each piece with a prop or with Slab, and RiseSink raises it,
 * holds it and sinks it, adding it to MC_UnitOps.world and removing it again. Longer-lived effects
 * run as separate coroutines started on MC_Redo.R.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // ------- BASIC ACTIONS: FORCE, MOVEMENT -------
        static partial class Basic
        {
            // ================= 3D AURA: PUPPET STRINGS =================
            internal static IEnumerator MindControl(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.85f, 0.35f, 1f));
                // The control lasts at least 0.5 s, and the pick range is never below 3, whatever
                // the context holds.
                float dur = Mathf.Max(0.5f, c.duration);
                var tgt = Pick(c, Mathf.Max(3f, c.radius));
                // The spell stops when nothing is picked or when the picked unit is already on the
                // caster's team, so it never works on an ally.
                if (tgt == null || tgt.team == c.Team) yield break;
                float ch = Ch(c, 0.3f);
                MC_Vfx.GlowEyes(c.unit, col, ch + 0.8f);
                // Wind-up effects and the wait happen only for a positive charge time; with zero
                // charge the link fires in the same frame.
                if (ch > 0)
                {
                    MC_FxPlus.Glow(HeadPos(c.data), col, 1.2f, ch, false);
                    MC_FxRework.Ring(HeadPos(tgt) + Vector3.up * 0.3f, Vector3.up, col, 1.5f, 0.3f, ch);
                    yield return new WaitForSeconds(ch);
                }
                // Checked again after the wait because either unit may have died during the
                // charge, or the target may already be on the caster's side.
                if (!MC_PFx.Alive(tgt) || !MC_PFx.Alive(c.data) || tgt.team == c.Team) yield break;
                var from = HeadPos(c.data); var to = HeadPos(tgt);
                // The ribbon passes through a midpoint raised 0.6 above the halfway point, so it
                // bows upward between the two heads.
                MC_FxRework.Ribbon(new[] { from, Vector3.Lerp(from, to, 0.5f) + Vector3.up * 0.6f, to }, col, 0.25f, 0.5f);
                MC_Vfx.Lightning(from, to, col, 0.06f, 0.35f, 10, 0.3f);
                MC_FxPlus.Glow(to, Color.white, 1.6f, 0.25f, true);
                MC_FxRework.Ring(to, Vector3.up, col, 0.3f, 1.6f, 0.4f);
                MC_Vfx.GlowEyes(tgt.unit, col, dur);
                // real control: it fights for you
                MC_StatusRunner.Apply(tgt, MC_StatusRunner.Kind.Enraged, dur, 0f, c.Pos, col, c.Team);
                MC_Redo.R.StartCoroutine(MC_FxPlus.TintBody(tgt.unit, col, dur, 0.35f, 2f, 0.4f));
                // little halo above their head for the whole spell
                var halo = MC_PFx.NewLine("MC_MindHalo", col, 0.05f, 24, true);
                var inner = MC_PFx.NewLine("MC_MindHalo", Color.white, 0.03f, 24, true);
                Object.Destroy(halo.gameObject, dur + 0.5f);
                Object.Destroy(inner.gameObject, dur + 0.5f);
                float end = Time.time + dur;
                // The halo stays while time is left, the target lives and both line objects still
                // exist; whichever fails first ends it.
                while (Time.time < end && MC_PFx.Alive(tgt) && halo != null && inner != null)
                {
                    var hp = HeadPos(tgt) + Vector3.up * 0.55f;
                    // The last argument grows with Time.time at 200 per second for the outer ring
                    // and -300 for the inner one, which sits 0.08 higher with a smaller radius.
                    MC_PFx.SetRing(halo, hp, 0.38f, Time.time * 200f);
                    MC_PFx.SetRing(inner, hp + Vector3.up * 0.08f, 0.22f, -Time.time * 300f);
                    yield return null;
                }
                // On an early exit the rings are removed at once instead of waiting for the
                // scheduled destroy.
                if (halo != null) Object.Destroy(halo.gameObject);
                if (inner != null) Object.Destroy(inner.gameObject);
            }

            // ================= 3D KIT: PUSH =================
            internal static IEnumerator PushWave(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.75f, 0.9f, 1f));
                // Cone length is at least 2. The pick at range 40 is used only to aim.
                float len = Mathf.Max(2f, c.radius);
                var t = Pick(c, 40f);
                float ch = Ch(c, 0.2f);
                if (ch > 0)
                {
                    var pt = c.Pos + c.Forward * 0.6f + Vector3.up * 0.3f;
                    MC_FxPlus.Glow(pt, col, 1.2f, ch, false);
                    MC_FxSwirl.Make(null, col, 1.2f, 0.2f, ch, 3, 600f, pt);
                    yield return new WaitForSeconds(ch);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // Aims at the picked unit while it lives; otherwise the wave goes along the
                // caster's facing.
                var dir = MC_PFx.Alive(t) ? Fl(t.mainRig.position - c.Pos) : c.Forward;
                var origin = c.Pos + Vector3.up * 0.2f;
                // Blast strength is amount / 40 clamped to 0.6–2: amount 100 gives 2.5, which
                // clamps to 2, and amount 20 gives 0.5, which clamps to 0.6.
                MC_Fx3.AirBlast(origin, dir, len, 40f, col, Mathf.Clamp(c.amount / 40f, 0.6f, 2f));
                MC_Redo.Slash(origin + dir * 1.2f, dir, col, 2f, MC_Redo.SlashStyle.Crescent);
                MC_Waves.Ring(origin + dir * len * 0.5f, len * 0.6f, 0.4f, 0.15f);
                // Four shockwaves at 1/5, 2/5, 3/5 and 4/5 of the length along dir, each 0.5 wider
                // than the one before.
                for (int k = 0; k < 4; k++)
                    MC_FxPlus.Shockwave(MC_PFx.Ground(origin + dir * len * (k + 1) / 5f), 0.2f,
                        1f + k * 0.5f, Dust, 0.4f);
                MC_CamShake.ShakeDir(dir, 0.2f, 0.25f);
                // Projectiles within len and 40° of dir are removed with a burst. Only those whose
                // TeamHolder shows the caster's team are spared; projectiles without a TeamHolder
                // are removed as well.
                foreach (var m in MC_SceneCache.Shots())
                {
                    if (m == null) continue;
                    var off = m.transform.position - origin;
                    var team = m.GetComponent<TeamHolder>();
                    if (off.magnitude > len || Vector3.Angle(dir, Fl(off)) > 40f) continue;
                    if (team != null && team.team == c.Team) continue;
                    MC_Vfx.Burst(m.transform.position, col, 6, 3f, 0.12f, 0.25f, 0f, 0.2f);
                    MC_PFx.Kill(m.gameObject);
                }
                // cone sweep: displacement applied over the first part of the life
                var cone = new List<DataHandler>();
                // Foes are collected once, at fire time, so a unit that enters the cone during the
                // sweep is not hit.
                foreach (var d in Foes(c, origin, len))
                    if (Vector3.Angle(dir, Fl(d.mainRig.position - origin)) <= 40f) cone.Add(d);
                var hit = new HashSet<DataHandler>();
                // The sweep lasts about 0.25 s. The front grows from 1 to len + 1 over the first
                // 0.22 s, so nearer foes are struck first; for len 10 at e = 0.11 the front is 10
                // × 0.5 + 1 = 6.
                for (float e = 0; e <= 0.25f; e += Time.deltaTime)
                {
                    var front = len * Mathf.Clamp01(e / 0.22f) + 1f;
                    foreach (var d in cone)
                    {
                        // The hit set makes sure each foe is hurt once, and dead units are
                        // skipped.
                        if (!MC_PFx.Alive(d) || hit.Contains(d)) continue;
                        if (FlatDist(d.mainRig.position, origin) > front) continue;
                        hit.Add(d);
                        // Knockback along dir is 10 + amount × 0.05, so amount 100 pushes with 15.
                        Hurt(c, d, c.amount, dir * (10f + c.amount * 0.05f), 5f);
                        // Only the first eight hits spawn an impact effect.
                        if (hit.Count <= 8) MC_Redo.Impact(d.mainRig.position, col, 0.6f, MC_Redo.ImpactStyle.Blunt);
                    }
                    yield return null;
                }
            }

            // ================= 3D KIT: SHRINK =================
            internal static IEnumerator Shrink(MC_AbilityCtx c, AbAction a)
            {
                var col = Col(c, new Color(1f, 0.45f, 0.85f));
                float r = Mathf.Max(2f, c.radius);
                float dur = Mathf.Max(0.3f, c.duration);
                // amount is read as a percent clamped to 5–90, so scale runs from 0.05 to 0.9;
                // amount 40 gives 0.4.
                float scale = Mathf.Clamp(c.amount, 5f, 90f) / 100f;
                var centre = Centre(c, a);
                // With no explicit target and no foes around the chosen centre, the spell moves
                // its centre onto a picked unit within r + 12, if there is one.
                if (c.target <= 0 && Foes(c, centre, r).Count == 0)
                {
                    var near = Pick(c, r + 12f);
                    if (near != null) centre = near.mainRig.position;
                }
                var gp = MC_PFx.Ground(centre);
                float ch = Ch(c, 0.3f);
                // The ground circle stays for the charge time plus 0.8 s.
                MC_FxForms.Circle(gp, col, r * 2f, ch + 0.8f);
                if (ch > 0)
                {
                    MC_FxPlus.Shockwave(gp, r * 1.1f, r * 0.9f, col, ch);
                    yield return new WaitForSeconds(ch);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_FxPlus.Shockwave(gp, r * 1.2f, 0.2f, col, 0.45f);
                MC_FxPlus.Shockwave(gp, r, 0.1f, Color.white, 0.35f);
                MC_FxRework.Vortex(centre, col, r, 0.5f, true);
                MC_Feel.PlayHit(MC_Element.Arcane, centre, 0.7f);
                int n = 0;
                foreach (var d in Foes(c, centre, r))
                {
                    MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Shrink, dur, scale, centre, col, Team.Red);
                    // The timed buff uses the key "mc_shrunk" with 1 − scale × 0.6 and −scale ×
                    // 0.5 for dur seconds; scale 0.4 gives 0.76 and −0.2. No buff is set when
                    // MC_TimedBuff.For returns null.
                    var tb = MC_TimedBuff.For(d); tb?.Set("mc_shrunk", 1f - scale * 0.6f, -scale * 0.5f, 0f, dur);
                    // The counter is compared before it is incremented, so the first ten foes get
                    // visual effects and the rest get only the status and the buff.
                    if (n++ >= 10) continue;
                    var p = d.mainRig.position;
                    MC_FxPlus.Pillar(MC_PFx.Ground(p), col, 0.5f, 4f, 0.4f);
                    MC_FxRework.Ring(HeadPos(d) + Vector3.up, Vector3.up, col, 1.4f, 0.2f, 0.4f);
                    MC_FxRework.Poof(p, 0.6f);
                    // Copied to a local so the delayed callback keeps this foe.
                    var victim = d;
                    // A second poof plays when the shrink ends, but only if the foe is still alive
                    // then.
                    MC_PQ.Later(dur, () =>
                    {
                        if (MC_PFx.Alive(victim))
                            MC_FxRework.Poof(victim.mainRig.position, 0.6f);
                    });
                }
            }

            // ================= 3D ROSTER: DASH =================
            static IEnumerator Landing(MC_AbilityCtx c, float flight)
            {
                // Returns once the caster seems to have landed: after 60% of the flight time, with
                // vertical speed at most 0.5 and height under 1.4. It gives up at flight + 0.5 s
                // or when the caster dies. For flight 0.55 the earliest landing is at 0.33 s and
                // the cap is 1.05 s.
                float t0 = Time.time;
                while (MC_PFx.Alive(c.data) && Time.time < t0 + flight + 0.5f)
                {
                    if (Time.time > t0 + flight * 0.6f && c.data.mainRig.velocity.y <= 0.5f && Height(c) < 1.4f) break;
                    yield return null;
                }
            }

            /// <summary>
            /// Dashes the caster a short way toward a picked unit, or along its facing when there
            /// is none, and shoves that unit if the dash ends close to it.
            /// </summary>
            internal static IEnumerator DashAt(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.8f, 0.9f, 1f));
                var t = Pick(c, 60f);
                float ch = Ch(c, 0.15f);
                if (ch > 0)
                {
                    MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.4f, Dust, 0.25f);
                    MC_FxPlus.Glow(c.Feet + Vector3.up * 0.3f, col, 1f, ch, false);
                    yield return new WaitForSeconds(ch);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // Reach is 3 + amount / 6 clamped to 3–20; amount 60 gives 13.
                float max = Mathf.Clamp(3f + c.amount / 6f, 3f, 20f);
                var from = c.Pos;
                bool hasTarget = MC_PFx.Alive(t);
                var dir = hasTarget ? Fl(t.mainRig.position - from) : c.Forward;
                // With a target the dash stops 1.2 short of it and goes no further than the reach;
                // without one it covers 60% of the reach. The floor below stops a negative gap, so
                // a target 1 away gives −0.2, which is raised to 0.5.
                float gap = hasTarget ? Mathf.Min(FlatDist(t.mainRig.position, from) - 1.2f, max) : max * 0.6f;
                gap = Mathf.Max(0.5f, gap);
                // The final displacement comes from MC_UnitOps.SafeOffset, not straight from dir ×
                // gap.
                var offset = MC_UnitOps.SafeOffset(from, dir * gap);
                MC_StayUpright.For(c.data, 0.5f);
                MC_Redo.R.StartCoroutine(MC_FxRework.Afterimages(c.data, col, 0.18f, 0.04f));
                MC_Redo.Streak(from, from + offset, col, 1f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(from), 0.2f, 1.6f, Dust, 0.3f);
                var moved = Vector3.zero;
                // Over about 0.14 s, each frame works out how far along the offset the caster
                // should be by the end of that frame and moves only the difference from what has
                // already been applied.
                for (float f = 0f; f < 0.14f && MC_PFx.Alive(c.data); f += Time.deltaTime)
                {
                    var want = offset * Mathf.Clamp01((f + Time.deltaTime) / 0.14f);
                    MC_UnitOps.Move(c.data, want - moved);
                    moved = want;
                    yield return null;
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                // The remainder is applied after the loop, so the total move always equals offset
                // even when the last frame stopped short of the full fraction.
                MC_UnitOps.Move(c.data, offset - moved);
                Launch(c.data, dir * 5f);
                var to = c.Pos;
                MC_FxPlus.Shockwave(MC_PFx.Ground(to), 0.2f, 2f, Dust, 0.35f);
                MC_FxPlus.Glow(to, col, 1.4f, 0.15f, true);
                // The strike lands only if the target is still alive and within 2.8 flat distance
                // of where the dash ended.
                if (MC_PFx.Alive(t) && FlatDist(t.mainRig.position, to) < 2.8f)
                {
                    MC_GameSwing.Toward(c.data, t, 0.25f);
                    // The target is shoved along dir with 2 + amount × 0.03, plus 1.5 upward.
                    MC_UnitOps.Impulse(t, dir * (2f + c.amount * 0.03f) + Vector3.up * 1.5f);
                    MC_Redo.Impact(t.mainRig.position, col, 0.6f, MC_Redo.ImpactStyle.Blunt);
                }
            }

            // ================= 3D ROSTER: LEAP =================
            internal static IEnumerator Leap(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(1f, 0.75f, 0.35f));
                float r = Mathf.Max(1.5f, c.radius);
                var t = Pick(c, 40f);
                // Leap needs a picked unit and does nothing without one.
                if (t == null) yield break;
                float ch = Ch(c, 0.2f);
                if (ch > 0)
                {
                    MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.4f, Dust, 0.25f);
                    MC_FxPlus.Glow(c.Pos, col, 1.2f, ch, false);
                    yield return new WaitForSeconds(ch);
                }
                if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
                var from = c.Pos;
                // Flight time is 0.45 + 0.03 per unit of flat distance, clamped to 0.5–1 s: 10
                // units gives 0.75 s, and 30 units gives 1.35 s, which clamps to 1.
                float t2 = Mathf.Clamp(0.45f + FlatDist(t.mainRig.position, from) * 0.03f, 0.5f, 1f);
                // real prediction: where they'll be when the body lands
                var aim = MC_AimLead.On ? MC_AimLead.Point(t, from, t2, true, c.data) : Lead(t, t2);
                // The landing point is raised above the ground by the caster's current height, but
                // never by less than 0.8.
                var dest = MC_PFx.Ground(aim) + Vector3.up * Mathf.Max(0.8f, Height(c));
                // The offset from the start is passed through SafeOffset, so the arc aims at a
                // point that may differ from the predicted one.
                dest = from + MC_UnitOps.SafeOffset(from, dest - from);
                // Kept upright for the flight plus 0.6 s, which covers the longest wait in Landing
                // (flight + 0.5).
                MC_StayUpright.For(c.data, t2 + 0.6f);
                Launch(c.data, Arc(from, dest, t2));
                MC_FxPlus.Shockwave(MC_PFx.Ground(from), 0.2f, 2.2f, Dust, 0.35f);
                MC_Feel.RaiseDebris(MC_PFx.Ground(from), 0.4f, 0.5f, 5);
                MC_Vfx.Trail(c.data.mainRig.transform, col, 0.5f, 0.3f, t2 + 0.2f);
                yield return Landing(c, t2);
                if (!MC_PFx.Alive(c.data)) yield break;
                var gp = c.Feet;
                MC_Redo.Impact(gp + Vector3.up * 0.3f, col, r * 0.6f, MC_Redo.ImpactStyle.Ground);
                MC_HeroFx.Crater(gp, r * 0.5f, col, -1f);
                MC_FxPlus.Shockwave(gp, 0.3f, r * 1.3f, Dust, 0.5f);
                MC_Feel.PlayBass(gp);
                MC_CamShake.Shake(0.25f, 0.3f);
                // Each foe within r of the landing point is hurt, with a knockback of 5 away from
                // that point.
                foreach (var d in Foes(c, gp, r))
                    Hurt(c, d, c.amount, Fl(d.mainRig.position - gp) * 5f, 6f);
            }

            // ================= 3D ROSTER: RETREAT =================
            internal static IEnumerator Retreat(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.8f, 0.85f, 0.95f));
                var from = c.Pos;
                var away = Vector3.zero;
                // Adds up, for each foe within 10, a vector pointing from that foe toward the
                // caster.
                foreach (var d in Foes(c, from, 10f)) away += Fl(from - d.mainRig.position);
                Vector3 dir;
                // If the sum is near zero, because no foes are close or their pulls cancel, the
                // caster runs from the unit MC_PQ.Nearest returns, or backward when that is null.
                if (away.sqrMagnitude > 0.01f) dir = Fl(away);
                else
                {
                    var near = MC_PQ.Nearest(from, 60f, true, c.Team);
                    dir = near != null ? Fl(from - near.mainRig.position) : -c.Forward;
                }
                // Retreat distance is 3 + amount / 10 clamped to 3–15; amount 50 gives 8.
                float dist = Mathf.Clamp(3f + c.amount / 10f, 3f, 15f);
                var land = from + MC_UnitOps.SafeOffset(from, dir * dist);
                land = MC_PFx.Ground(land) + Vector3.up * Mathf.Max(0.8f, Height(c));
                MC_FxRework.Poof(from, 0.8f);
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, col, 0.6f);
                var shield = MC_TimedBuff.For(c.data);
                // The "mc_retreat" buff lasts 0.85 s and covers the flight and most of the landing
                // wait.
                shield?.Set("mc_retreat", 1f, 0f, 0.5f, 0.85f);
                // 1.05 s equals the 0.55 s flight plus Landing's extra 0.5 s, so the caster stays
                // upright for the longest possible wait.
                MC_StayUpright.For(c.data, 1.05f);
                Launch(c.data, Arc(from, land, 0.55f));
                MC_Redo.Streak(from, land, col, 0.7f);
                MC_Vfx.Trail(c.data.mainRig.transform, col, 0.35f, 0.25f, 0.75f);
                yield return Landing(c, 0.55f);
                if (!MC_PFx.Alive(c.data)) yield break;
                var gp = c.Feet;
                MC_FxPlus.Shockwave(gp, 0.2f, 1.8f, Dust, 0.4f);
                MC_Vfx.Burst(gp + Vector3.up * 0.2f, Dust, 16, 3f, 0.4f, 0.6f, 0.3f, 0.4f);
            }

            // ================= 3D KIT: HOVER =================
            internal static IEnumerator Hover(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.7f, 0.9f, 1f));
                float dur = Mathf.Max(0.3f, c.duration);
                var start = c.Feet;
                MC_FxPlus.Shockwave(start, 0.2f, 3f, Dust, 0.4f);
                MC_FxPlus.Shockwave(start, 0.2f, 2.2f, col, 0.35f);
                MC_Waves.Ring(start + Vector3.up * 0.3f, 3f, 0.4f, 0.1f);
                // A single upward impulse of 7 lifts the caster before the loop starts holding it
                // up.
                MC_UnitOps.Impulse(c.data, Vector3.up * 7f);
                var funnel = MC_TimedBuff.For(c.data);
                // The slot is added to the key, so hovers cast from different slots keep separate
                // buffs.
                funnel?.Set("mc_hover" + c.slot, 1.2f, 0f, 0.15f, dur);
                var gt = c.data.mainRig.transform;
                MC_FxPlus.GroundGlow(gt, start, col, 2.2f, dur);
                MC_Vfx.Stream(gt, col, 25f, dur, 0.2f, 2f, 1f, 0.4f);
                float end = Time.time + dur;
                float nextWash = 0f;
                // The loop steps on WaitForFixedUpdate so its forces are applied once per physics
                // step.
                while (Time.time < end && MC_PFx.Alive(c.data) && c.data.allRigs != null)
                {
                    var gp = c.Feet;
                    foreach (var rig in c.data.allRigs.AllRigs)
                    {
                        if (rig == null) continue;
                        // Every rig gets an acceleration opposite to gravity, and its vertical
                        // speed is cut by 10% each step, which damps bouncing.
                        rig.AddForce(-Physics.gravity, ForceMode.Acceleration);
                        rig.velocity = new Vector3(rig.velocity.x, rig.velocity.y * 0.9f, rig.velocity.z);
                    }
                    // The target height is 2.2 above c.Feet, with a ±0.15 bob from sin(2t). The
                    // main rig is pulled toward it at 30 per unit of height error.
                    float targetY = gp.y + 2.2f + Mathf.Sin(Time.time * 2f) * 0.15f;
                    c.data.mainRig.AddForce(Vector3.up * (targetY - c.Pos.y) * 30f, ForceMode.Acceleration);
                    // A faint dust ring is spawned at most once every 0.3 s.
                    if (Time.time >= nextWash)
                    {
                        nextWash = Time.time + 0.3f;
                        MC_FxPlus.Shockwave(gp, 0.3f, 1.6f, new Color(Dust.r, Dust.g, Dust.b, 0.4f), 0.35f);
                    }
                    yield return new WaitForFixedUpdate();
                }
                if (MC_PFx.Alive(c.data)) MC_FxPlus.Shockwave(c.Feet, 0.2f, 1.8f, col, 0.35f);
            }

            // ================= 3D KIT: WALL =================
            internal static IEnumerator SpawnWall(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.75f, 0.65f, 0.5f));
                var near = MC_PQ.Nearest(c.Pos, 80f, true, c.Team);
                // The wall faces the unit MC_PQ.Nearest returns within 80, or the caster's facing
                // when that is null.
                var dir = near != null ? Fl(near.mainRig.position - c.Pos) : c.Forward;
                // side is the horizontal perpendicular to dir, so the pieces line up across the
                // direction the wall faces.
                var side = Vector3.Cross(Vector3.up, dir).normalized;
                // Between 1 and 20 pieces, spread over a total width of at least 0.5.
                int n = Mathf.Clamp(c.count, 1, 20);
                float width = Mathf.Max(0.5f, c.radius);
                var feet = c.Feet;
                var mid = MC_PFx.Ground(feet + dir * 2.5f);
                // When the "prop" id resolves to a prop, that prop is used for every piece;
                // otherwise each piece is a Slab.
                var prop = MC_UnitOps.AsGameObject(MC_UnitPowerStore.ItemById(c.S("prop"), AssetType.FoliageProp));
                float ch = Ch(c, 0.3f);
                MC_HeroFx.Trench(mid - side * width * 0.5f, mid + side * width * 0.5f, 0.4f, col);
                if (ch > 0)
                {
                    MC_Feel.RaiseDebris(mid, 0.5f, ch, 6);
                    yield return new WaitForSeconds(ch);
                }
                int mapLayer = LayerMask.NameToLayer("Map");
                var order = new List<int>(); for (int i = 0; i < n; i++) order.Add(i);
                // Indices are sorted by their distance from the middle index, so the wall grows
                // from the centre outward. With n = 5 the middle is 2, then come 1 and 3, then 0
                // and 4.
                order.Sort((x, y) => Mathf.Abs(x - (n - 1) / 2f).CompareTo(Mathf.Abs(y - (n - 1) / 2f)));
                float piece = width / n;
                MC_CamShake.Shake(0.15f, 0.3f);
                foreach (var i in order)
                {
                    // Offset along side is (i − middle) × piece width; width 5 with 5 pieces gives
                    // offsets −2, −1, 0, 1, 2.
                    float off = n == 1 ? 0f : (i - (n - 1) / 2f) * piece;
                    var at = MC_PFx.Ground(feet + dir * 2.5f + side * off);
                    GameObject g;
                    float half;
                    if (prop != null)
                    {
                        g = Object.Instantiate(prop, at, Quaternion.LookRotation(dir));
                        // A prop rises from its pivot (half 0). A slab uses half 1.1, which is
                        // half of its 2.2 height.
                        half = 0f;
                    }
                    else
                    {
                        g = Slab(dir, piece, col, mapLayer);
                        half = 1.1f;
                    }
                    // Each piece is registered in MC_UnitOps.world; RiseSink takes it out again
                    // when it sinks.
                    MC_UnitOps.world.Add(g);
                    MC_Redo.R.StartCoroutine(RiseSink(g, at, half, c.duration));
                    MC_Redo.Debris(at, col, 0.8f);
                    foreach (var u in Foes(c, at, Mathf.Max(0.8f, piece * 0.7f)))
                        MC_UnitOps.Impulse(u, dir * 6f + Vector3.up * 5f);
                    // 0.04 s between pieces gives the centre-out ripple.
                    yield return new WaitForSeconds(0.04f);
                }
            }

            /// <summary>
            /// Builds an invisible, collidable cube that is 96% of the slot width (leaving small
            /// gaps), 2.2 tall and 0.6 thick, faced along dir. A rock child carries the visible
            /// look.
            /// </summary>
            static GameObject Slab(Vector3 dir, float width, Color col, int mapLayer)
            {
                var root = GameObject.CreatePrimitive(PrimitiveType.Cube);
                root.name = "MC_Wall";
                root.transform.rotation = Quaternion.LookRotation(dir);
                root.transform.localScale = new Vector3(width * 0.96f, 2.2f, 0.6f);
                var rend = root.GetComponent<Renderer>();
                // Only the renderer is turned off; the collider that CreatePrimitive adds stays,
                // so the hidden cube is what blocks units.
                if (rend != null) rend.enabled = false;
                // NameToLayer returns −1 when no "Map" layer exists, and the cube then keeps its
                // default layer.
                if (mapLayer >= 0) root.layer = mapLayer;
                var rock = MC_Rocks.Make(root.transform.position, 1f);
                rock.transform.SetParent(root.transform, false);
                rock.transform.localPosition = Vector3.zero;
                // A random flip of half the rocks by 180° about the vertical axis varies the look.
                rock.transform.localRotation = Random.value < 0.5f ? Quaternion.identity : Quaternion.Euler(0, 180, 0);
                // This scale is local, so it multiplies the parent cube's scale.
                rock.transform.localScale = new Vector3(1.2f, 1.1f, 1.6f);
                MC_Rocks.Rim(rock, col);
                return root;
            }

            // The real terrain trick: rise out of the ground, hold, sink back down.
            static IEnumerator RiseSink(GameObject piece, Vector3 at, float halfHeight, float life)
            {
                // down sits a full height plus 0.2 below the raised position. A slab's top
                // therefore starts 0.2 under the ground point, and a prop starts 0.2 below it.
                var up = at + Vector3.up * halfHeight;
                var down = up - Vector3.up * (halfHeight * 2f + 0.2f);
                // rise fast, easing out at the top
                float t = 0f;
                while (t < 0.25f && piece != null)
                {
                    // Quadratic ease-out, e = 1 − (1 − x)²; halfway through the 0.25 s rise (x =
                    // 0.5) the piece is already 75% of the way up.
                    float e = 1f - (1f - t / 0.25f) * (1f - t / 0.25f);
                    piece.transform.position = Vector3.Lerp(down, up, e);
                    yield return null; t += Time.deltaTime;
                }
                if (piece == null) yield break;
                // Snapped to the exact top, because the loop can end a frame short of e = 1.
                piece.transform.position = up;
                MC_FxPlus.Shockwave(at, 0.2f, 1.2f, Dust, 0.35f);
                // With life of zero or less the piece stays up for good and remains in
                // MC_UnitOps.world.
                if (life <= 0f) yield break;
                yield return new WaitForSeconds(life);
                if (piece != null)
                {
                    MC_Feel.RaiseDebris(at, 0.4f, 0.5f, 4);
                    MC_FxRework.Smoke(at + Vector3.up * 0.3f, new Color(Dust.r, Dust.g, Dust.b, 0.5f), 0.4f, 0.8f, 25f);
                }
                t = 0f;
                // Sinks linearly over 0.5 s, and stops early if the piece has been destroyed
                // elsewhere.
                while (t < 0.5f && piece != null)
                {
                    piece.transform.position = Vector3.Lerp(up, down, t / 0.5f);
                    yield return null; t += Time.deltaTime;
                }
                if (piece != null) { MC_UnitOps.world.Remove(piece); Object.Destroy(piece); }
            }

            // ================= 3D ROSTER: SUMMON =================
            internal static IEnumerator SummonUnits(MC_AbilityCtx c)
            {
                var col = Col(c, new Color(0.75f, 0.6f, 1f));
                var spawn = c.Pos + c.Forward * 1.5f;
                float ch = Ch(c, 0.5f);
                MC_Feel.Portal(MC_PFx.Ground(spawn), col, 1.6f);
                if (ch > 0)
                {
                    MC_FxPlus.Glow(c.Pos + Vector3.up, col, 1.2f, ch, false);
                    MC_FxSwirl.Make(null, col, 2f, 0.3f, ch, 3, 500f, spawn);
                    yield return new WaitForSeconds(ch);
                }
                // Summoning needs a host, and a caster still alive after the charge.
                if (!MC_PFx.Alive(c.data) || c.host == null) yield break;
                // poof in: ring of light where each new one appears
                var before = new HashSet<DataHandler>(c.host.summoned);
                c.host.Summon(c.S("unit"), c.count, spawn, col);
                foreach (var ny in c.host.summoned)
                {
                    if (ny == null || before.Contains(ny)) continue;
                    // Falls back to the spawn point for a new unit that has no main rig.
                    var pos = ny.mainRig != null ? ny.mainRig.position : spawn;
                    var gp = MC_PFx.Ground(pos);
                    MC_FxPlus.Pillar(gp, col, 0.6f, 6f, 0.7f);
                    MC_FxPlus.Glow(pos, Color.white, 1.6f, 0.2f, true);
                    MC_FxPlus.Shockwave(gp, 0.2f, 2f, col, 0.4f);
                    MC_FxRework.Poof(pos, 0.9f);
                    if (ny.unit != null)
                        MC_Redo.R.StartCoroutine(MC_FxPlus.TintBody(ny.unit, col, 1.2f, 0.6f, 0f, 0.8f));
                }
            }

            /// <summary>
            /// Builds an empty root with three cube parts: a blade of length len running forward
            /// from the origin (centred at len / 2), a cross-guard at the origin and a grip 0.14
            /// behind it. With trail on, a child at the blade tip carries a trail.
            /// </summary>
            static GameObject LightBlade(Color col, float len, bool trail)
            {
                var root = new GameObject("MC_LightBlade");
                BladePart(root, col, new Vector3(0.05f, 0.2f, len), Vector3.forward * len * 0.5f);
                BladePart(root, col, new Vector3(0.06f, 0.45f, 0.06f), Vector3.zero);
                BladePart(root, col, new Vector3(0.05f, 0.05f, 0.25f), Vector3.back * 0.14f);
                if (trail)
                {
                    var tip = new GameObject("MC_BladeTip");
                    tip.transform.SetParent(root.transform, false);
                    tip.transform.localPosition = Vector3.forward * len;
                    MC_Vfx.Trail(tip.transform, col, 0.14f, 0.18f, 30f);
                }
                return root;
            }

            /// <summary>
            /// Each part is a cube from MC_PQ2.Prim whose material is replaced by a new additive
            /// material wrapped by MC_OwnedMaterial.On and tinted through "_TintColor", then placed
            /// and scaled in the root's local space.
            /// </summary>
            static void BladePart(GameObject root, Color col, Vector3 scale, Vector3 at)
            {
                var part = MC_PQ2.Prim(PrimitiveType.Cube, Color.white, false);
                var r = part.GetComponent<MeshRenderer>();
                r.material = MC_OwnedMaterial.On(part, new Material(MC_Vfx.LineAdditive));
                r.material.SetColor("_TintColor", col);
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = at;
                part.transform.localScale = scale;
            }
        }
    }
}
