/*
 * Holds cyberware abilities, mostly coroutines that take an MC_AbilityCtx, pick a target or aim
 * direction, and may wait out a charge time. They then move the caster through impulses and
 * dashes, deal damage through MC_AnimeKit, and spawn effects. Work that outlasts the ability, such
 * as bleed ticks, grenade flights, scan sweeps and the Sandevistan run, is started as its own
 * coroutine on R, so the ability's coroutine can finish first. After each yield the code checks
 * again with MC_PFx.Alive whether the caster, the target or both are still alive, and stops if
 * they are not, because either may die during any wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        static partial class Cyber
        {
            /// <summary>A glowing blade running the length of a bladed-arm part.</summary>
            static void BladeArm(Transform arm, Color col, float seconds)
            {
                if (arm == null) return;
                // Seven local-space points bend forward along a sine arc. At f = 0.5, y = 0.55 and
                // z = 0.22·sin(0.425π), which is about 0.21, so the blade curves out and then
                // partly back toward the tip.
                var pts = new Vector3[7];
                for (int i = 0; i < 7; i++) { float f = i / 6f; pts[i] = new Vector3(0f, 0.05f + 1f * f, 0.22f * Mathf.Sin(f * Mathf.PI * 0.85f)); }
                // The blade is built from three lines drawn over each other, from wide and faint
                // to thin and hot: a 0.22 halo at 30% alpha, a 0.08 body in the base colour and a
                // 0.025 core.
                float[] w = { 0.22f, 0.08f, 0.025f }; Color[] cs = { A(col, 0.3f), col, MC_FxPlus.Hot(col, 0.9f) };
                for (int i = 0; i < 3; i++)
                {
                    var blade = MC_Vfx.Line("MC_MantisBlade", cs[i], w[i], 7);
                    // Local space plus parenting makes the blade follow the arm without per-frame
                    // updates, and the points stay relative to the hand.
                    blade.useWorldSpace = false; blade.transform.SetParent(arm, false); blade.SetPositions(pts);
                    // The width tapers to 10% at the far end, so every layer narrows to a point.
                    blade.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.1f);
                    UnityEngine.Object.Destroy(blade.gameObject, seconds);
                }
                // The tip marker sits at pts[5] rather than the last point, just short of the
                // blade end.
                var tip = new GameObject("MC_MantisTip"); tip.transform.SetParent(arm, false); tip.transform.localPosition = pts[5];
                MC_Vfx.Trail(tip.transform, col, 0.28f, 0.18f, seconds);
                // The marker outlives the blades by 0.5 s, which leaves room for the trail started
                // just above on its transform, which lasts as long as the blades.
                UnityEngine.Object.Destroy(tip, seconds + 0.5f);
                MC_FxPlus.Glow(arm.position, col, 1.2f, 0.25f, true);
                MC_FxPlus.Streaks(arm.position, col, 8, 6f, 0.25f, 0.06f, 0.2f);
            }

            /// <summary>
            /// A leap, a dash and a two-stage blade combo on one target. Before bleed, the two hits
            /// total c.amount·mult, since 0.6 + 0.4 = 1. A crit doubles mult.
            /// </summary>
            internal static IEnumerator Mantis(MC_AbilityCtx c, string name)
            {
                // The search range is never under 3, even when c.radius is smaller.
                var me = c.data; var t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null) yield break;
                var col = MC_AnimeKit.Col(c, Pink);
                // Both arm blades last CrossMax seconds, independent of how long the combo below
                // takes.
                BladeArm(me.leftHand, col, CrossMax); BladeArm(me.rightHand, col, CrossMax);
                // A charge time of zero skips the wait entirely rather than yielding a zero-length
                // WaitForSeconds.
                float charge = MC_AnimeKit.Charge(c, 0.2f); if (charge > 0f) yield return new WaitForSeconds(charge);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(me)) yield break;

                MC_StayUpright.For(me, 1.2f);
                // The hop is mostly upward (8) with a small push toward the target (2 times the
                // flattened direction). The mid-air pause of 0.38 s follows.
                MC_UnitOps.Impulse(me, Vector3.up * 8f + MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 2f);
                MC_Vfx.Trail(me.mainRig.transform, col, 0.35f, 0.35f, 0.8f);
                yield return new WaitForSeconds(0.38f);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(me)) yield break;

                // The direction is measured again after the leap, because both units may have
                // moved.
                Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                // The dash stops 1.1 units short of the target along the flat direction, so the
                // caster lands beside it rather than inside it.
                Vector3 from = c.Pos, to = t.mainRig.position - dir * 1.1f;
                Neon(from, to, col, 0.15f, 0.35f);
                yield return Dash(me, to - c.Pos, 2);
                if (!MC_PFx.Alive(t)) yield break;

                // There is a 35% chance of a crit per cast. It is rolled once, so both stages
                // share it.
                bool crit = UnityEngine.Random.value < 0.35f; float mult = crit ? 2f : 1f;
                var sp = t.mainRig.position; var side = Vector3.Cross(Vector3.up, dir);
                // Stage 1 — two X-cuts (one in each direction).
                MC_GameSwing.Toward(me, t, 0f); MC_Redo.Slash(sp, dir, col, 2.2f, MC_Redo.SlashStyle.Cross);
                // These two neon strokes cross at sp, each running from high on one side to low on
                // the other, forming the X.
                Neon(sp - side * 1.3f + Vector3.up * 1.1f, sp + side * 1.3f - Vector3.up * 0.9f, col, 0.1f, 0.4f);
                Neon(sp + side * 1.3f + Vector3.up * 1.1f, sp - side * 1.3f - Vector3.up * 0.9f, col, 0.1f, 0.4f);
                MC_Redo.Impact(sp, col, 1.2f, MC_Redo.ImpactStyle.Pierce);
                MC_AnimeKit.Hurt(c, t, c.amount * 0.6f * mult, dir * 3f, 1f); MC_SeriesLook.Blood(sp, 1f);
                if (crit) { MC_HeroFx.ImpactFrame(sp, col, 0.7f); MC_FxPlus.Glow(sp, Color.white, 3.5f, 0.3f, true); MC_CyberFx.GlitchText(sp + Vector3.up * 1.8f, "CRIT", col, 0.5f); }
                yield return new WaitForSeconds(0.14f);
                if (!MC_PFx.Alive(t)) yield break;

                // Stage 2 — cleave from above.
                sp = t.mainRig.position;
                MC_Redo.Slash(sp, dir, col, CrossMax, MC_Redo.SlashStyle.Cleave);
                Neon(MC_PFx.Ground(sp) - dir * 0.3f, sp + Vector3.up * 2f + dir * 0.6f, col, 0.12f, 0.4f);
                MC_AnimeKit.Hurt(c, t, c.amount * 0.4f * mult, dir * 6f, 4f);
                // Bleed while the duration lasts.
                R.StartCoroutine(Bleed(c, t, Mathf.Max(0.5f, c.duration), new Color(0.6f, 0f, 0.05f), c.amount * 0.08f));
            }

            /// <summary>
            /// Deals dmg every 0.5 s until secs have passed or t dies. Both Mantis and the toxic
            /// monowire cut use it.
            /// </summary>
            static IEnumerator Bleed(MC_AbilityCtx c, DataHandler t, float secs, Color col, float dmg)
            {
                float end = Time.time + secs;
                // Time and life are tested before each wait, so one last tick can land up to 0.5 s
                // after end.
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    yield return new WaitForSeconds(0.5f);
                    MC_AnimeKit.Hurt(c, t, dmg, Vector3.zero, 0f);
                    // The burst is only spawned while the target still lives, because mainRig is
                    // read for its position.
                    if (MC_PFx.Alive(t)) MC_Vfx.Burst(t.mainRig.position, col, 5, 2f, 0.1f, 0.4f, 1f, 0.2f);
                }
            }

            /// <summary>
            /// A charged punch with a dash to close distance, a cone hit behind the target, and
            /// then a ground slam around the caster.
            /// </summary>
            internal static IEnumerator Gorilla(MC_AbilityCtx c, string name)
            {
                var me = c.data; var t = MC_AnimeKit.Target(c, 8f);
                if (t == null) yield break;
                var col = MC_AnimeKit.Col(c, Yellow);
                var fist = Hand(me, true);
                float charge = MC_AnimeKit.Charge(c, 0.45f);
                // While charging, the fist glows and crackles, a shockwave plays at the feet, and
                // the caster is rooted for the whole charge.
                if (charge > 0f)
                {
                    var glow = MC_FxPlus.GlowPiece(fist.position, col, 1.4f, charge + 0.1f, true);
                    glow.follow = fist; glow.pulse = 0.4f;
                    R.StartCoroutine(MC_FxPlus.Crackle(fist, col, charge, 0.04f, 0.5f));
                    MC_FxPlus.Shockwave(c.Feet, CrossMax, 0.3f, col, charge);
                    MC_AnimeKit.Root(c, charge);
                    yield return new WaitForSeconds(charge);
                }
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(me)) yield break;

                Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                float gap = (t.mainRig.position - c.Pos).magnitude;
                // A dash happens only when the target is more than 1.6 away, and it ends 1.2
                // short. At a gap of 5 the dash covers 3.8.
                if (gap > 1.6f)
                {
                    var from = c.Pos;
                    yield return Dash(me, dir * (gap - 1.2f), 2);
                    MC_FxPlus.Streaks(from, col, 10, 6f, 0.25f, 0.07f, 0f);
                    if (!MC_PFx.Alive(t)) yield break;
                    // The direction is measured again after the dash so the punch and knockback
                    // aim at where the target is now.
                    dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
                }

                var p = t.mainRig.position;
                MC_GameSwing.Toward(me, t, 0f);
                MC_HeroFx.ImpactFrame(p, col, 1f);
                MC_Fx3.Punch(p, dir, col, 3f);
                MC_Redo.Impact(p, col, 1.6f, MC_Redo.ImpactStyle.Blunt);
                MC_Fx3.AirBlast(p, dir, 8f, 35f, col, 1.5f);
                // The main hit does full amount with strong knockback (30 along dir).
                MC_AnimeKit.Hurt(c, t, c.amount, dir * 30f, 10f);
                // Other foes within 2 of a point 2 units past the target along dir take 35%. The
                // target itself is excluded.
                foreach (var f in MC_AnimeKit.Foes(c, p + dir * 2f, 2f))
                    if (f != t) MC_AnimeKit.Hurt(c, f, c.amount * 0.35f, dir * 14f, 4f);

                // The slam comes 0.22 s later and only needs the caster alive. It can hit the
                // punched target a second time.
                yield return new WaitForSeconds(.22f);
                if (!MC_PFx.Alive(me)) yield break;
                // The slam radius is at least 1.5. Each foe is pushed flat away from the caster's
                // feet with 40% damage.
                var g = c.Feet; float rad = Mathf.Max(1.5f, c.radius);
                foreach (var f in MC_AnimeKit.Foes(c, g, rad))
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.4f, MC_AnimeKit.Flat(f.mainRig.position - g) * 10f, 4f);
                MC_Redo.Impact(g + Vector3.up * 0.2f, col, rad * 0.6f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Debris(g, col, rad * 0.4f);
                MC_Redo.Shockwave(g, col, rad * 1.3f, 0.45f);
                MC_Vfx.Crater(g, rad * 0.35f);
                MC_CamShake.Shake(0.25f, 0.3f);
            }

            /// <summary>
            /// Sweeps a curved wire through a 170° arc in front of the caster over 0.24 s, cutting
            /// each foe once as the arc passes it.
            /// </summary>
            internal static IEnumerator Monowire(MC_AbilityCtx c, string name)
            {
                var me = c.data;
                // Option o1 picks the element, clamped to 0..3: 0 is plain, 1 shock, 2 fire, 3
                // toxic. Only 2 and 3 override the colour.
                int element = Mathf.Clamp(MC_AbilityOptions.I(c, name, "o1"), 0, 3);
                var col = element == 2 ? Fire : element == 3 ? Toxic : MC_AnimeKit.Col(c, Cyan);
                float reach = Mathf.Max(2f, c.radius);
                Vector3 dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, reach + 3f));
                var hand = Hand(me, true);
                float charge = MC_AnimeKit.Charge(c, 0.25f);
                if (charge > 0f)
                {
                    MC_FxPlus.GlowPiece(hand.position, col, 0.9f, charge, true).follow = hand;
                    R.StartCoroutine(MC_FxPlus.Crackle(hand, col, charge, 0.05f, 0.4f));
                    yield return new WaitForSeconds(charge);
                }
                if (!MC_PFx.Alive(me)) yield break;

                var foes = new List<DataHandler>();
                // Candidates are fixed once before the sweep: foes within reach + 0.8 whose flat
                // bearing is within 95° of the aim.
                foreach (var f in MC_AnimeKit.Foes(c, c.Pos, reach + 0.8f))
                    if (Vector3.Angle(dir, MC_AnimeKit.Flat(f.mainRig.position - c.Pos)) <= 95f) foes.Add(f);
                var hit = new HashSet<DataHandler>();
                LineRenderer glow = MC_Vfx.Line("MC_Monowire", A(col, 0.45f), 0.22f, 10);
                LineRenderer core = MC_Vfx.Line("MC_Monowire", MC_FxPlus.Hot(col, 0.8f), 0.05f, 10);
                // A coin flip picks the sweep direction. The same sign flips both the angle path
                // and the side the wire bows toward.
                float side = UnityEngine.Random.value < 0.5f ? 1f : -1f, sweep = 0.24f;
                float t0 = Time.time;
                Vector3 prevTip = c.Pos;
                bool first = true;
                float k = 0f;
                while (k < 1f && MC_PFx.Alive(me))
                {
                    k = Mathf.Clamp01((Time.time - t0) / sweep);
                    // An ease-out curve runs the angle from -85° to 85°, multiplied by side. At k
                    // = 0.5 the eased value is 0.75, giving 42.5°.
                    float ang = Mathf.Lerp(-85f, 85f, 1f - (1f - k) * (1f - k)) * side;
                    Vector3 ddir = Quaternion.AngleAxis(ang, Vector3.up) * dir;
                    Vector3 s = hand.position;
                    Vector3 tip = c.Pos + ddir * reach + Vector3.up * 0.1f;
                    // The control point is pushed sideways by a quarter of reach so the wire
                    // curves between the hand and the tip.
                    Vector3 bow = Vector3.Lerp(s, tip, 0.5f) - Vector3.Cross(Vector3.up, ddir) * (side * reach * 0.25f);
                    for (int i = 0; i < 10; i++)
                    {
                        var pt = Bezier(s, bow, tip, i / 9f);
                        glow.SetPosition(i, pt); core.SetPosition(i, pt);
                    }
                    // From the second frame on, a short beam joins the last tip to the current
                    // one, leaving a streak along the swept path.
                    if (!first) MC_FxPlus.Beam(new[] { prevTip, tip }, A(col, 0.8f), 0.14f, 0.35f, 0.8f);
                    first = false;
                    prevTip = tip;
                    foreach (var f in foes)
                        if (!hit.Contains(f) && MC_PFx.Alive(f))
                        {
                            float fa = Vector3.SignedAngle(dir, MC_AnimeKit.Flat(f.mainRig.position - c.Pos), Vector3.up);
                            // A foe is cut once the signed sweep angle has passed its own bearing,
                            // both measured around the up axis. On the final frame (k ≥ 1) every
                            // remaining candidate is cut.
                            if (!(k >= 1f) && !(side > 0 ? fa <= ang : fa >= ang)) continue;
                            // Entries are added to hit before WireCut runs, so a foe cannot be cut
                            // twice within the sweep.
                            hit.Add(f);
                            WireCut(c, f, ddir, col, element);
                        }
                    yield return null;
                }
                UnityEngine.Object.Destroy(glow.gameObject); UnityEngine.Object.Destroy(core.gameObject);
                MC_MeleeFx.Arc(c.Pos + Vector3.up * 0.3f, dir, reach, 170f, col, 0.08f, 0.35f);
                MC_FxPlus.Glow(prevTip, Color.white, 1.4f, 0.2f, true);
                MC_FxPlus.Streaks(prevTip, col, 10, 7f, 0.25f, 0.06f, 0.3f);
            }

            /// <summary>
            /// Applies one wire hit: a neon slash across the foe perpendicular to the wire, full
            /// amount, and then the element's extra effect. Element 0 adds nothing.
            /// </summary>
            static void WireCut(MC_AbilityCtx c, DataHandler d, Vector3 along, Color col, int element)
            {
                var p = d.mainRig.position;
                Vector3 cut = Vector3.Cross(Vector3.up, along);
                Neon(p - cut * 0.9f + Vector3.up * 0.4f, p + cut * 0.9f - Vector3.up * 0.3f, col, 0.07f, 0.35f);
                MC_Redo.Impact(p, col, 0.7f, MC_Redo.ImpactStyle.Pierce);
                MC_AnimeKit.Hurt(c, d, c.amount, MC_AnimeKit.Flat(p - c.Pos) * 6f, 1f);
                switch (element)
                {
                    case 1: // shock
                        // The "mc_stun" buff is only set when MC_TimedBuff.For returns a non-null
                        // value.
                        MC_TimedBuff.For(d)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.6f);
                        MC_Vfx.Lightning(p, p + UnityEngine.Random.onUnitSphere, col, 0.05f, 0.2f, 10, 0.5f);
                        break;
                    case 2: // fire cut
                        MC_AnimeKit.Burn(c, d, c.amount * 0.2f, 3f);
                        break;
                    case 3: // toxic cut
                        // The toxic cut reuses Bleed for a fixed 3 s at 8% per tick.
                        R.StartCoroutine(Bleed(c, d, 3f, col, c.amount * 0.08f));
                        break;
                }
            }

            /// <summary>
            /// Fires one grenade, or four while a Sandevistan is running on the caster, 0.12 s
            /// apart.
            /// </summary>
            internal static IEnumerator Launcher(MC_AbilityCtx c, string name)
            {
                int kind = Mathf.Clamp(MC_AbilityOptions.I(c, name, "o1"), 0, 3);
                // NearestFoes asks for as many foes as there are shots, within 40.
                int shots = MC_Sande.Running(c.data) ? 4 : 1;
                var foes = MC_AnimeKit.NearestFoes(c, shots, 40f);
                for (int i = 0; i < shots && MC_PFx.Alive(c.data); i++)
                {
                    // Targets cycle with i % Count, so four shots at two foes alternate between
                    // them. With no foes, null makes the grenade fly forward.
                    R.StartCoroutine(Grenade(c, kind, foes.Count > 0 ? foes[i % foes.Count] : null));
                    yield return new WaitForSeconds(0.12f);
                }
            }

            /// <summary>
            /// Flies one orb in a parabola to a led aim point and then detonates there. kind was
            /// clamped to 0..3 by Launcher and is used as an index into cols.
            /// </summary>
            static IEnumerator Grenade(MC_AbilityCtx c, int kind, DataHandler t)
            {
                var cols = new[] { new Color(1f, 0.6f, 0.2f), Cyan, new Color(1f, 0.35f, 0.05f), Toxic };
                var col = cols[kind];
                var from = Hand(c.data, false).position + Vector3.up * 0.1f;
                // Without a target, the aim point is 12 units ahead of the caster.
                Vector3 aim = t != null ? t.mainRig.position : c.Pos + c.Forward * 12f;
                float dist = new Vector2(aim.x - from.x, aim.z - from.z).magnitude;
                // Flight time is horizontal distance over 18, clamped to 0.35..1.2 s. At 12 units
                // it is about 0.67 s.
                float flight = Mathf.Clamp(dist / 18f, 0.35f, 1.2f);
                // The aim leads the target by its flat velocity, capped at 8, times the flight
                // time, so a fast mover is aimed ahead of.
                if (t != null) { var v = t.mainRig.velocity; v.y = 0f; aim += Vector3.ClampMagnitude(v, 8f) * flight; }
                aim = MC_PFx.Ground(aim) + Vector3.up * 0.3f;
                MC_FxPlus.Glow(from, col, 0.9f, 0.15f, true);
                MC_Vfx.Flash(from, col, 4f, 3f, 0.08f);
                var o = MC_Vfx.Orb(col, 0.2f, true);
                // The arc peak grows with distance. At 12 units the height is 1.5 + 1.8 = 3.3.
                float height = 1.5f + dist * 0.15f, t0 = Time.time, nextBlink = 0f;
                while (o != null && Time.time < t0 + flight)
                {
                    float f = (Time.time - t0) / flight;
                    // 4·f·(1−f) is 0 at both ends and 1 at f = 0.5, so the orb reaches height
                    // exactly at mid-flight.
                    o.transform.position = Vector3.Lerp(from, aim, f) + Vector3.up * (height * 4f * f * (1f - f));
                    // A white blink is shown at most every 0.1 s, independent of frame rate.
                    if (Time.time >= nextBlink)
                    {
                        nextBlink = Time.time + 0.1f;
                        MC_FxPlus.Glow(o.transform.position, Color.white, 0.4f, 0.06f, false);
                    }
                    yield return null;
                }
                // Detonate runs even if the orb was destroyed early, so the explosion always
                // happens at aim.
                if (o != null) UnityEngine.Object.Destroy(o);
                Detonate(c, kind, aim, col);
            }

            static void Detonate(MC_AbilityCtx c, int kind, Vector3 at, Color col)
            {
                // Radius and duration are floored at 1 so a zero setting still gives a visible
                // area.
                float power = c.amount, r = Mathf.Max(1f, c.radius), dur = Mathf.Max(1f, c.duration);
                var ground = MC_PFx.Ground(at);
                switch (kind)
                {
                    // Incendiary does a 60% explosion plus a burning zone of 25% power for dur
                    // seconds.
                    case 2: // incendiary
                        MC_AnimeKit.Explode(c, at, power * 0.6f, r, 600f);
                        // The zone carries the caster's team and unit.
                        MC_ZoneRunner.Create(ground, r, dur, power * 0.25f, 0f, null, null, c.Team, true, c.unit, col);
                        MC_FxPlus.Eruption(ground, col, Mathf.Clamp(r / 3f, 0.6f, 2.5f), false);
                        MC_FxPlus.GroundGlow(null, ground, col, r * 2f, dur);
                        break;
                    case 1: // shock
                        {
                            var ball = MC_FxPlus.Piece("MC_EmpBubble", MC_Stands.Sphere, MC_FxPlus.GlowTex, A(col, 0.3f), at, Quaternion.identity, 0.45f);
                            // The bubble scales from 0.4 to the full diameter 2r with a strong
                            // ease.
                            ball.from = Vector3.one * 0.4f; ball.to = Vector3.one * r * 2f; ball.easePow = 4f;
                            MC_Redo.Shockwave(ground, col, r * 1.2f, 0.45f);
                            MC_FxPlus.Shockwave(ground, 0.2f, r * 0.8f, Color.white, 0.35f);
                            if (NearCam(at, 14f)) MC_CyberFx.Glitch(0.2f, 0.6f);
                            foreach (var f in MC_AnimeKit.Foes(c, at, r))
                            {
                                // A foe with passive 50 (Cybernetic) takes at least 1.5× damage; a buff value
                                // of 80 gives 1.8×.
                                float mult = MC_Passives.Has(f, 50, out var dbl, out _) ? 1f + Mathf.Max(dbl, 50f) / 100f : 1f;
                                MC_AnimeKit.Hurt(c, f, power * 0.5f * mult, Vector3.zero, 0f);
                                // Reuses an existing MC_Silenced component when present, otherwise
                                // adds one. Either way its end time is reset to now + dur.
                                var silence = f.unit.GetComponent<MC_Silenced>() ?? f.unit.gameObject.AddComponent<MC_Silenced>();
                                silence.until = Time.time + dur;
                                MC_TimedBuff.For(f)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.6f);
                                MC_Vfx.Lightning(at, f.mainRig.position, col, 0.07f, 0.3f, 10, 0.5f);
                                MC_CyberFx.Scan(f, col, 0.5f);
                            }
                        }
                        break;
                    // Blast is also the fallback for kind 0. It is the only case with camera
                    // shake.
                    default: // blast
                        MC_AnimeKit.Explode(c, at, power, r, 600f);
                        MC_Redo.Impact(at, col, r * 0.5f, MC_Redo.ImpactStyle.Blast);
                        MC_Redo.Debris(ground, col, r * 0.35f);
                        MC_CamShake.Shake(0.15f, 0.25f);
                        break;
                    case 3: // neuro-gas — lingering smog zone
                        // Neuro-gas places a zone of 30% power and deals no explosion damage up
                        // front.
                        MC_ZoneRunner.Create(ground, r, dur, power * 0.3f, 0f, null, null, c.Team, true, c.unit, col);
                        MC_FxRework.PoisonFx(ground, r, dur, col);
                        MC_Vfx.Burst(at, col, 40, r * 1.5f, 0.6f, 0.9f, -0.1f, 0.4f);
                        break;
                }
            }

            /// <summary>
            /// Makes the caster invisible through c.host for at least 0.5 s, flickering ghost
            /// copies until it ends or the caster dies.
            /// </summary>
            internal static IEnumerator Camo(MC_AbilityCtx c, string name)
            {
                var me = c.data;
                var col = MC_AnimeKit.Col(c, Cyan);
                float secs = Mathf.Max(0.5f, c.duration);
                c.host.StartCoroutine(c.host.Invisible(secs, col));
                // The crit grant lasts 0.5 s longer than the invisibility, and its count is at
                // least 1.
                MC_Passives.GiveCamoCrit(me, secs + 0.5f, Mathf.Max(1, c.count));
                R.StartCoroutine(ScanSweep(me, col, 0.4f, true));
                HexPanel(c.Pos, col, 2.4f, 0.5f);
                Split(me, 0.15f, 0.3f);
                MC_FxPlus.Shockwave(c.Feet, 0.2f, 2f, col, 0.4f);
                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2f, "CAMO", col, 0.5f);
                float end = Time.time + secs;
                // One faint ghost is spawned every 0.35 s, so 2 s of camo gives about six.
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, A(col, 0.12f), 0.3f); // flicker glitch
                    yield return new WaitForSeconds(0.35f);
                }
                // The exit effects are skipped if the caster died while hidden.
                if (!MC_PFx.Alive(me)) yield break;
                Split(me, 0.18f, 0.3f);
                MC_FxPlus.Glow(c.Pos, col, 2f, 0.25f, true);
                R.StartCoroutine(ScanSweep(me, col, 0.3f, false));
            }

            /// <summary>
            /// A high leap, a mid-air second jump off a hex step, a dash toward the target, and a
            /// slam that hits everything within 3.
            /// </summary>
            internal static IEnumerator Tendons(MC_AbilityCtx c, string name)
            {
                var me = c.data; var col = MC_AnimeKit.Col(c, Cyan);
                var t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                // Without a target, the landing spot defaults to 6 units ahead.
                Vector3 to = t != null ? t.mainRig.position : c.Pos + c.Forward * 6f;
                float charge = MC_AnimeKit.Charge(c, 0.2f);
                if (charge > 0f) { MC_FxPlus.Shockwave(c.Feet, 2f, 0.3f, col, charge); yield return new WaitForSeconds(charge); }
                if (!MC_PFx.Alive(me)) yield break;

                MC_StayUpright.For(me, 1.3f);
                MC_Redo.Shockwave(c.Feet, col, 2.2f, 0.45f);
                MC_Redo.Debris(c.Feet, col, 0.5f);
                float gap = new Vector2(to.x - c.Pos.x, to.z - c.Pos.z).magnitude;
                // The forward push scales with distance, capped at 10 and halved. A gap of 6 adds
                // 3 to the upward 12.
                MC_UnitOps.Impulse(me, Vector3.up * 12f + MC_AnimeKit.Flat(to - c.Pos) * Mathf.Min(gap, 10f) * 0.5f);
                MC_Vfx.Trail(me.mainRig.transform, col, 0.3f, 0.4f, 1.1f);

                yield return new WaitForSeconds(0.3f);
                if (!MC_PFx.Alive(me)) yield break;
                // The air-step is placed 0.7 below the caster's current, airborne position.
                var air = c.Pos - Vector3.up * 0.7f;
                var bar = MC_FxPlus.Piece("MC_AirStep", MC_FxPlus.Quad, MC_FxPlus.HexTex, A(Pink, 0.8f), air, Quaternion.Euler(90f, 0f, 0f), 0.4f);
                bar.from = Vector3.one * 0.6f; bar.to = Vector3.one * 2.4f;
                MC_FxPlus.Shockwave(air, 0.2f, 1.8f, Pink, 0.3f);
                MC_Vfx.Burst(air, Pink, 20, 5f, 0.12f, 0.3f, 0.5f, 0.2f);
                MC_UnitOps.Impulse(me, Vector3.up * 7f);

                yield return new WaitForSeconds(0.3f);
                if (!MC_PFx.Alive(me)) yield break;
                // With a living target, the landing point is 1.2 short of it on the caster's side.
                // Otherwise it is the original to.
                var here = MC_PFx.Alive(t) ? t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.2f : to;
                Vector3 dest = here - c.Pos; dest.y = 0f;
                // The dash is flattened and limited to max(3, radius) + 4, so it cannot cross the
                // map.
                dest = Vector3.ClampMagnitude(dest, Mathf.Max(3f, c.radius) + 4f);
                Neon(c.Pos, MC_PFx.Ground(c.Pos + dest) + Vector3.up * 0.3f, col, 0.15f, 0.35f);
                yield return Dash(me, dest, 3);
                // A strong downward impulse right after the dash drives the caster into the ground
                // for the slam.
                MC_UnitOps.Impulse(me, Vector3.down * 25f);

                yield return new WaitForSeconds(.12f);
                if (!MC_PFx.Alive(me)) yield break;
                var g = c.Feet;
                foreach (var f in MC_AnimeKit.Foes(c, g, 3f))
                    MC_AnimeKit.Hurt(c, f, c.amount, MC_AnimeKit.Flat(f.mainRig.position - g) * 8f, 5f);
                MC_Redo.Impact(g + Vector3.up * 0.2f, col, 1.4f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Shockwave(g, col, 3.5f, 0.45f);
                MC_Redo.Debris(g, col, 0.7f);
            }

            /// <summary>
            /// A glitching berserk aura for at least 0.5 s that periodically blinks the caster to
            /// the nearest foe and strikes it.
            /// </summary>
            internal static IEnumerator Relic(MC_AbilityCtx c, string name)
            {
                var me = c.data;
                float secs = Mathf.Max(0.5f, c.duration);
                // p is amount as a fraction: 50 gives 0.5, which sets the aura scale to 1.2 and
                // the strike damage to 20 + 20 = 40.
                float p = c.amount / 100f;
                var red = MC_AnimeKit.Col(c, new Color(1f, 0.15f, 0.2f));
                if (NearCam(c.Pos, 15f)) MC_CyberFx.Glitch(0.5f, 1f);
                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "RELIC", red, 0.8f);
                MC_AnimeKit.Aura(c, secs, red, 1f + p * 0.4f, p, 0.15f, 0f, 0f, null, 1f);
                MC_Vfx.GlowEyes(c.unit, red, secs);
                MC_FxPlus.Glow(Head(me), red, 2f, 0.4f, true);
                // Crackles happen every 0.5 s. The first blink-strike comes 1 s in, then every 1.6
                // s.
                float end = Time.time + secs, nextCrack = 0f, nextStep = Time.time + 1f;
                bool flip = false;
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    // Ghost colours alternate red and cyan on each 0.12 s tick.
                    flip = !flip;
                    MC_FxPlus.GhostUnit(c.unit, UnityEngine.Random.insideUnitSphere * 0.15f, flip ? new Color(1f, 0.1f, 0.2f, 0.4f) : new Color(0.1f, 1f, 1f, 0.4f), 0.12f);
                    if (Time.time >= nextCrack)
                    {
                        nextCrack = Time.time + 0.5f;
                        var at = c.Pos + UnityEngine.Random.insideUnitSphere * 0.6f;
                        MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.8f, flip ? Cyan : red, 0.04f, 0.15f, 4, 0.4f);
                    }
                    if (Time.time >= nextStep)
                    {
                        nextStep = Time.time + 1.6f;
                        // Only foes within 3.5 qualify. With none, the step timer still resets and
                        // the next check is 1.6 s later.
                        var foes = MC_AnimeKit.NearestFoes(c, 1, 3.5f);
                        if (foes.Count > 0)
                        {
                            var f = foes[0]; var d = MC_AnimeKit.Flat(f.mainRig.position - c.Pos);
                            Split(me, 0.2f, 0.2f);
                            // The caster moves to 1 unit past the foe on the far side, through
                            // SafeOffset, and strikes back toward it along -d.
                            MC_UnitOps.Move(me, MC_UnitOps.SafeOffset(c.Pos, f.mainRig.position + d * 1f - c.Pos));
                            MC_GameSwing.Toward(me, f, 0f);
                            MC_Redo.Slash(f.mainRig.position, -d, red, 1.4f, MC_Redo.SlashStyle.Flurry);
                            MC_Redo.Impact(f.mainRig.position, Cyan, 0.8f, MC_Redo.ImpactStyle.Energy);
                            MC_AnimeKit.Hurt(c, f, 20f + 40f * p, -d * 5f, 1.5f);
                        }
                    }
                    yield return new WaitForSeconds(0.12f);
                }
            }

            /// <summary>
            /// Starts a Sandevistan run together with its visual show. Both run on R.
            /// </summary>
            internal static void Sandevistan(MC_AbilityCtx c, string name, bool overclock)
            {
                // Because of short-circuit evaluation, Pay is only attempted when no run is
                // active, so a second cast during a run returns before paying.
                if (MC_Sande.Running(c.data) || !Pay(c, name)) return;
                // Overclock is on if the caller asked for it or MC_Sande.OverModel reports it for
                // this ability.
                overclock = overclock || MC_Sande.OverModel(c, name);
                R.StartCoroutine(MC_Sande.Run(c, name, overclock));
                R.StartCoroutine(SandeShow(c, overclock));
            }
        }
    }
}
