/*
 * Five ability coroutines for mobs, each driven by an MC_AbilityCtx that supplies the caster, its
 * position, and amount, radius and duration values with fallbacks through Def. They share a shape:
 * an optional wind-up whose length MC_AnimeKit.Charge decides, a check that the caster is still
 * alive after waits, a burst of visual and camera effects, and damage dealt through
 * MC_AnimeKit.Hurt. Odm and JajankenRock move the caster toward a target by teleporting it,
 * SeriousPunch hits every foe inside a forward cone, Hardening grants a timed damage cut with
 * glints, and TitanShift grows the caster and stomps nearby foes on a timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using GarneNo.UnitCreator;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        #region mobs

        private static partial class Mob
        {
            readonly static Color Steel = new Color(0.82f, 0.84f, 0.88f);
            readonly static Color SteamCol = new Color(0.95f, 0.95f, 0.95f, 0.6f);
            readonly static Color Dust = new Color(0.45f, 0.4f, 0.35f, 0.7f);
            /// <summary>
            /// The four emotion labels pair by index with the four colours in EmotionCols.
            /// </summary>
            readonly static string[] EmotionNames = { "100% RAGE", "100% SADNESS", "100% RESOLVE", "100% GRATITUDE" };
            readonly static Color[] EmotionCols = { new Color(0.95f, 0.15f, 0.18f), new Color(0.35f, 0.55f, 1f),
                new Color(1f, 0.85f, 0.4f), new Color(0.6f, 1f, 0.65f) };
            readonly static HashSet<DataHandler> absorbed = MC_BattleReset.Track<DataHandler>(new HashSet<DataHandler>());

            // grapple lines hook in beside the target, the caster is reeled in and slashes three times
            internal static IEnumerator Odm(MC_AbilityCtx c)
            {
                // A target within radius, 30 by default, is required; with none the ability ends
                // before any line or effect is made.
                DataHandler t = MC_AnimeKit.Target(c, Def(c.radius, 30));
                if (t == null) yield break;
                DataHandler me = c.data;
                Color blade = MC_AnimeKit.Col(c, new Color(0.85f, 0.9f, 1f));
                Color gas = new Color(0.7f, 0.72f, 0.78f);
                float dmg = Def(c.amount, 90);
                Vector3 toT = Flat(t.mainRig.position - c.Pos);
                Vector3 side = Vector3.Cross(Vector3.up, toT);
                // The hooks sit 2.5 side units to either side of the target and 3.5 above it, with
                // side horizontal and perpendicular to the caster-to-target direction.
                Vector3 hookA = t.mainRig.position + side * 2.5f + Vector3.up * 3.5f;
                Vector3 hookB = t.mainRig.position - side * 2.5f + Vector3.up * 3.5f;
                // two lines, shot out to the hook points first
                LineRenderer la = MC_Vfx.Line("MC_ODM", gas, 0.035f, 2);
                LineRenderer lb = MC_Vfx.Line("MC_ODM", gas, 0.035f, 2);
                // The timed Destroy removes the lines after 3 seconds even if the coroutine is
                // stopped before reaching its own Destroy calls.
                UnityEngine.Object.Destroy(la.gameObject, 3f);
                UnityEngine.Object.Destroy(lb.gameObject, 3f);
                float t0 = Time.time;
                // Over 0.12 seconds each line's far end slides from the caster's hip, 0.2 below
                // c.Pos, out to its hook; the loop ends early if the caster dies.
                while (Time.time < t0 + 0.12f && MC_PFx.Alive(me))
                {
                    float f = (Time.time - t0) / 0.12f;
                    Vector3 o = c.Pos + Vector3.down * 0.2f;
                    la.SetPosition(0, o + side * 0.25f); la.SetPosition(1, Vector3.Lerp(o, hookA, f));
                    lb.SetPosition(0, o - side * 0.25f); lb.SetPosition(1, Vector3.Lerp(o, hookB, f));
                    yield return null;
                }
                MC_FxPlus.Glow(hookA, Color.white, 0.6f, 0.15f, true);
                MC_FxPlus.Glow(hookB, Color.white, 0.6f, 0.15f, true);
                MC_Vfx.Burst(c.Pos - toT * 0.4f, SteamCol, 30, 4f, 0.5f, 0.6f, -0.2f, 0.2f);
                MC_FxPlus.Puffs(me.mainRig.transform, SteamCol, 1f, 30f, 0.5f, 0.5f);
                MC_StayUpright.For(me, 1.2f);
                // the retracting run along an arc
                Vector3 start = c.Pos;
                // Flight time grows with distance at 28 units per second, clamped to 0.25..0.7
                // seconds: 14 units gives 0.5 seconds, 3 units the 0.25 floor and 30 units the 0.7
                // cap.
                float flight = Mathf.Clamp((t.mainRig.position - start).magnitude / 28f, 0.25f, 0.7f);
                t0 = Time.time;
                while (Time.time < t0 + flight && MC_PFx.Alive(me))
                {
                    float f = (Time.time - t0) / flight;
                    // The end point follows the living target each frame, pulled back toward start
                    // by Flat of the offset and raised 0.6.
                    Vector3 live = MC_PFx.Alive(t)
                        ? t.mainRig.position - Flat(t.mainRig.position - start) * 1f + Vector3.up * 0.6f
                        : start + toT * 6f;   // the run carries through if the foe dies mid-flight
                    Vector3 mid = (start + live) * 0.5f + Vector3.up * 3f;   // the path arcs upward
                    // Nested Lerp gives a quadratic Bezier through mid, so at f = 0.5 the caster
                    // passes 1.5 units above the straight line, half of the 3-unit control height.
                    Vector3 p = Vector3.Lerp(Vector3.Lerp(start, mid, f), Vector3.Lerp(mid, live, f), f);
                    MC_Hover.For(me, 0.2f);
                    // Teleport takes an offset from the caster's current position, so each frame
                    // moves it only the step to p; the 0.2-second hover is renewed every frame to
                    // keep it airborne.
                    MC_UnitOps.Teleport(me, MC_UnitOps.SafeOffset(c.Pos, p - c.Pos));
                    Vector3 o = c.Pos + Vector3.down * 0.2f;
                    la.SetPosition(0, o + side * 0.25f); la.SetPosition(1, hookA);
                    lb.SetPosition(0, o - side * 0.25f); lb.SetPosition(1, hookB);
                    yield return null;
                }
                UnityEngine.Object.Destroy(la.gameObject); UnityEngine.Object.Destroy(lb.gameObject);
                // The lines are removed first so nothing is left behind if the caster or target
                // died during the flight; the slashes need both alive.
                if (!MC_PFx.Alive(me) || !MC_PFx.Alive(t)) yield break;
                // the dash, close in, three slashes, the third reversed
                Vector3 at = t.mainRig.position;
                Vector3 dir = Flat(at - start);
                MC_Redo.Streak(start, c.Pos, blade, 0.7f);
                // Slash directions turn by 0, 120 and 240 degrees and grow 1.5, 1.8, 2.1 in size;
                // each hit deals a third of the damage, so the default 90 lands as three hits of
                // 30, and the third, cross-style, knocks four times harder. The run stops once the
                // target dies.
                for (int i = 0; i < 3 && MC_PFx.Alive(t); i++)
                {
                    at = t.mainRig.position;
                    MC_Redo.Slash(at, Quaternion.AngleAxis(i * 120, Vector3.up) * dir, blade,
                        1.5f + i * 0.3f, i == 2 ? MC_Redo.SlashStyle.Cross : MC_Redo.SlashStyle.Cleave);
                    MC_Vfx.Burst(at, Color.white, 12, 6f, 0.08f, 0.25f, 0, 0.2f);
                    MC_AnimeKit.Hurt(c, t, dmg / 3f, dir * 2f, i == 2 ? 4f : 1f);
                    MC_SeriesLook.Blood(at, 0.6f);
                    yield return new WaitForSeconds(0.06f);
                }
                MC_CamShake.PunchToward(at, 0.2f, 0.15f);
                if (MC_PFx.Alive(me))
                {
                    // The caster is thrown back away from the target and upward to close the
                    // combo.
                    MC_UnitOps.Impulse(me, -dir * 8f + Vector3.up * 6f);
                    MC_Vfx.Burst(c.Pos, SteamCol, 20, 3f, 0.4f, 0.5f, -0.2f, 0.2f);
                }
            }

            // crystal skin: damage cut for a while, glints crackling across the body, shattered on the burst
            internal static IEnumerator Hardening(MC_AbilityCtx c)
            {
                DataHandler me = c.data;
                Color crystal = MC_AnimeKit.Col(c, new Color(0.7f, 0.92f, 1f));
                float secs = Def(c.duration, 6f);
                // Amount is a percentage: the default 80 becomes 0.8, and anything over 100 caps
                // at 1 when passed to the timed buff.
                float dr = Def(c.amount, 80);
                MC_TimedBuff.For(me)?.Set("mc_hardening", 0.8f, 0f, Mathf.Clamp01(dr / 100f), secs);
                MC_StayUpright.For(me, secs);
                // The ice cluster lasts at most 2.5 seconds even when the hardening lasts longer.
                MC_Fx3.IceCluster(c.Feet, 1.1f, Mathf.Min(secs, 2.5f), 0f);
                MC_FxRework.Hardening(me, secs);
                MC_FormLook.Begin(me, c.bp, MC_FormLook.Simple(crystal, false, 1f), secs);
                MC_FxRework.Go(MC_FxPlus.TintBody(me.unit, crystal, secs, 0.45f, 0f, 0.35f));
                MC_FxPlus.Glow(c.Pos, Color.white, CrossMax, 0.3f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f, crystal, 0.4f);
                // glints crackle across the limbs while it holds, then it shatters in a burst
                List<Transform> limbs = new List<Transform>();
                // Every non-null rigidbody in the caster's rig list becomes a glint anchor; with
                // no rig list the loop still waits out the duration, just without glints.
                if (me.allRigs != null)
                    foreach (Rigidbody r in me.allRigs.AllRigs) if (r != null) limbs.Add(r.transform);
                float end = Time.time + secs;
                // One glint every 0.6 seconds on a random limb, so the default 6 seconds gives
                // ten. The loop ends early if the caster dies, and the closing shatter burst is
                // then skipped.
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    if (limbs.Count > 0)
                    {
                        Transform l = limbs[UnityEngine.Random.Range(0, limbs.Count)];
                        if (l != null) MC_FxPlus.GlowPiece(l.position, Color.white, 0.6f, 0.25f, true).follow = l;
                    }
                    yield return new WaitForSeconds(0.6f);
                }
                if (MC_PFx.Alive(me))
                {
                    Vector3 hp = me.mainRig.position;
                    MC_Vfx.Burst(hp, crystal, 40, 6f, 0.15f, 0.6f, 1.5f, 0.5f);
                    MC_FxPlus.Glow(hp, Color.white, 2f, 0.2f, true);
                }
            }

            // JAJANKEN ROCK: a charge glowing on the right hand, then the impact crater
            internal static IEnumerator JajankenRock(MC_AbilityCtx c)
            {
                DataHandler me = c.data;
                Color gold = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.3f));
                float dmg = Def(c.amount, 300);
                float range = Def(c.radius, 8f);
                // The wind-up defaults to 1 second and is clamped to 0.3..1.5 before Charge
                // decides the final length; a zero result skips the whole wind-up and goes
                // straight to targeting.
                float charge = MC_AnimeKit.Charge(c, Mathf.Clamp(Def(c.duration, 1f), 0.3f, 1.5f));
                Transform hand = me.rightHand != null ? me.rightHand : me.mainRig.transform;
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge + 0.05f);
                    MC_HeroFx.Say(me, "FIRST COMES ROCK...", gold, 0.9f, 1.6f);
                    MC_SeriesLook.NenAura(me, gold, charge + 0.4f);
                    MC_FxAnim hl = MC_FxPlus.GlowPiece(hand.position, gold, 2.4f, charge + 0.3f, true);
                    hl.follow = hand; hl.from = Vector3.one * 0.15f; hl.inFrac = 0.9f; hl.pulse = 0.25f;
                    MC_Decals.Place(c.Feet, "crack", new Color(0.12f, 0.1f, 0.06f, 0.9f), 2.5f, 10f, false, -1);
                    MC_Feel.RaiseDebris(c.Feet, 0.8f, charge + 0.4f, 10);
                    float t0 = Time.time;
                    // Every 0.12-second tick checks that the caster is alive and whether the host
                    // reports an interruption since t0; an interruption shows a label, records the
                    // slot and ends the ability with no punch.
                    while (Time.time < t0 + charge)
                    {
                        if (!MC_PFx.Alive(me)) yield break;
                        if (c.host != null && c.host.Interrupted(t0))
                        {
                            MC_FloatText.Show(me.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
                            c.host.NoteInterrupted(c.slot);
                            yield break;
                        }
                        MC_FxPlus.Shockwave(c.Feet, 2f, 0.2f, gold, 0.2f);
                        MC_FxSwirl.Make(null, gold, 1.2f, 0.1f, 0.2f, 1, 8f, hand.position);
                        yield return new WaitForSeconds(0.12f);
                    }
                }
                // The target is picked after the wind-up, within range plus 2, 10 by default, so a
                // foe that walked in during the charge can still be hit.
                DataHandler t = MC_AnimeKit.Target(c, range + 2f);
                if (t == null || !MC_PFx.Alive(me)) yield break;
                MC_HeroFx.Say(me, "ROCK!", gold, 0.9f, 1.6f);
                // close in unless already at arm's length
                Vector3 s = c.Pos;
                Vector3 dir0 = Flat(t.mainRig.position - s);
                float gap = (t.mainRig.position - s).magnitude;
                // Beyond 1.4 units the caster teleports along dir0 by gap minus 1.1; with dir0 of
                // unit length, a gap of 6 moves it 4.9 and leaves it 1.1 short of the target.
                // Closer than 1.4 it punches from where it stands.
                if (gap > 1.4f)
                {
                    MC_UnitOps.Teleport(me, MC_UnitOps.SafeOffset(s, dir0 * (gap - 1.1f)));
                    MC_Redo.Streak(s, c.Pos, gold, 0.9f);
                }
                Vector3 at = t.mainRig.position;
                Vector3 g = MC_PFx.Ground(at);
                MC_Vfx.HitStop(0.1f);
                MC_HeroFx.ImpactFrame(at, gold, 1.2f);
                MC_Fx3.Punch(at, dir0, gold, 2.5f);
                MC_Fx3.AirBlast(at, dir0, 7f, 30f, gold, 1.5f);
                MC_Redo.Impact(at, gold, 2f, MC_Redo.ImpactStyle.Blunt);
                MC_Vfx.Crater(g, 1.6f);
                MC_Redo.Debris(g, gold, 1.4f);
                MC_CamShake.PunchToward(at, 0.4f, 0.3f);
                MC_AnimeKit.Hurt(c, t, dmg, dir0 * 22f, 6f);
                // Other foes within 3 units of a point 3 beyond the target take 40% of the damage,
                // 120 of the default 300, with weaker knockback; the main target is excluded so it
                // is not hit twice.
                foreach (DataHandler o in MC_AnimeKit.Foes(c, at + dir0 * 3f, 3f))
                    if (o != t) MC_AnimeKit.Hurt(c, o, dmg * 0.4f, dir0 * 14f, 4f);
            }

            // SERIOUS PUNCH: charge, then one straight punch in a cone, earth splits as it lands, knockback past it
            internal static IEnumerator SeriousPunch(MC_AbilityCtx c)
            {
                DataHandler me = c.data;
                Color col = MC_AnimeKit.Col(c, new Color(1f, 0.96f, 0.85f));
                float dmg = Def(c.amount, 2000);
                float reach = Def(c.radius, 20f);
                // The target is chosen before the charge, within reach plus 5, and only decides
                // the direction at release.
                DataHandler t = MC_AnimeKit.Target(c, reach + 5f);
                MC_AnimeKit.Root(c, 0.9f);
                // The charge asks for a fixed 0.35 seconds; when Charge returns zero, the hand
                // glow, screen tint and wait are all skipped.
                float charge = MC_AnimeKit.Charge(c, 0.35f);
                if (charge > 0f)
                {
                    Transform hand = me.rightHand != null ? me.rightHand : me.mainRig.transform;
                    MC_FxPlus.GlowPiece(hand.position, Color.white, 0.8f, charge + 0.1f, true).follow = hand;
                    MC_CombatHud.Tint(new Color(0, 0, 0, 0.25f), charge);
                    yield return new WaitForSeconds(charge);
                }
                if (!MC_PFx.Alive(me)) yield break;
                // If the target died during the charge, or none was found, the punch goes along
                // the caster's forward direction.
                Vector3 dir = (t != null && MC_PFx.Alive(t))
                    ? Flat(t.mainRig.position - c.Pos) : c.Forward;
                Vector3 fist = c.Pos + dir * 0.6f;
                Vector3 line = c.Feet;
                // the punch
                MC_HeroFx.ImpactFrame(fist, col, 1.6f);
                MC_SeriesLook.Ultimate(fist + dir * 4f, col, true);
                // Slow motion plays only when the SlowMotion combat hook is on, with true passed
                // as its fallback.
                if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion, true))
                    MC_Vfx.SlowMo(0.3f, 0.5f);
                MC_CombatHud.Flash(Color.white, 0.7f, 0.3f);
                MC_CamShake.Shake(0.7f, 0.8f);
                MC_CamShake.FovPunch(16f, 0.9f);
                MC_Feel.PlayBass(fist);
                MC_Fx3.AirBlast(fist, dir, reach, 80f, col, 4f);
                // earth splits along the punch as the wind folds out
                MC_HeroFx.Trench(line + dir * 1f, MC_PFx.Ground(line + dir * reach), 2.5f, col);
                // Steps every 2.5 units from 2 up to reach, so the default 20 gives eight steps at
                // 2, 4.5, ..., 19.5. Ring and crack radius rr grows with s: at s = 2 it is 0.6 + 2
                // × tan 40° × 0.8, about 1.94.
                for (float s = 2f; s <= reach; s += 2.5f)
                {
                    float rr = 0.6f + s * Mathf.Tan(Mathf.Deg2Rad * 40f) * 0.8f;   // cone widens with distance
                    MC_FxRework.Ring(fist + dir * s + Vector3.up * 0.5f, dir,
                        new Color(1f, 1f, 1f, 0.7f), rr * 0.5f, rr, 0.45f + s * 0.01f);
                    Vector3 pt = MC_PFx.Ground(line + dir * s);
                    MC_Rocks.Burst(pt, 3, 10f, 0.25f);
                    MC_Decals.Place(pt, "crack", new Color(0.1f, 0.08f, 0.06f, 0.9f), rr, 15f, false, -1);
                }
                MC_Waves.Ring(fist + dir * reach * 0.5f, reach * 0.6f, 0.6f, 0.12f);
                // Each foe within reach of the caster is checked by its flat direction; any foe
                // more than 40 degrees off dir is skipped, and the rest take full damage, 2000 by
                // default, with strong knockback.
                foreach (DataHandler o in MC_AnimeKit.Foes(c, c.Pos, reach))
                {
                    Vector3 to = Flat(o.mainRig.position - c.Pos);
                    if (Vector3.Angle(dir, to) > 40f) continue;   // +-40 degrees
                    MC_AnimeKit.Hurt(c, o, dmg, dir * 40f, 10f);
                    MC_FxPlus.Glow(o.mainRig.position, Color.white, 1.6f, 0.2f, true);
                }
            }

            // TITAN SHIFT: lightning strikes, a fire burst, the caster grows for a while
            // and stomps nearby foes on a cycle, steam when it ends
            internal static IEnumerator TitanShift(MC_AbilityCtx c)
            {
                DataHandler me = c.data;
                Color col = MC_AnimeKit.Col(c, new Color(1f, 0.92f, 0.45f));
                Color fire = new Color(1f, 0.45f, 0.15f);
                // Growth is a percent size gain: the default 150 gives scale 2.5, and negative
                // growth counts as 0, so scale never drops below 1.
                float growth = Def(c.amount, 150);
                float r = Def(c.radius, 5f);
                float secs = Def(c.duration, 12);
                float ramp = MC_AnimeKit.Charge(c, 0.3f);
                if (ramp > 0f)
                {
                    Transform rh = me.rightHand != null ? me.rightHand : me.mainRig.transform;
                    MC_FxPlus.GlowPiece(rh.position, new Color(0.9f, 0.1f, 0.1f), 0.6f, ramp, false).follow = rh;
                    MC_FxPlus.Pillar(c.Feet, new Color(col.r, col.g, col.b, 0.3f), 0.6f, 25f, ramp + 0.1f);
                    yield return new WaitForSeconds(ramp);
                }
                if (!MC_PFx.Alive(me)) yield break;
                Vector3 ground = c.Feet;
                Vector3 center = c.Pos;
                // Three bolts drop from 30 units above with up to 2 units of jitter; the first is
                // white, and widths fall 0.5, 0.38, 0.26.
                for (int i = 0; i < 3; i++)
                    MC_Vfx.Lightning(center + Vector3.up * 30f + UnityEngine.Random.insideUnitSphere * 2f,
                        ground, i == 0 ? Color.white : col, 0.5f - i * 0.12f, 0.45f, 14, 1.2f);
                MC_FxRework.Strike(ground, col, 1.6f);
                MC_Vfx.Flash(center, col, 20f, 6f, 0.4f);
                MC_CombatHud.Flash(Color.Lerp(col, Color.white, 0.5f), 0.5f, 0.25f);
                MC_Feel.Thunder(center);
                MC_CamShake.Shake(0.5f, 0.6f);
                MC_Fx3.Fireball(center, r * 0.6f, fire);
                MC_FxRework.Steam(ground, r * 0.6f, 3f);
                MC_FxPlus.Shockwave(ground, 0.4f, r * 1.3f, col, 0.5f);
                MC_Vfx.Crater(ground, r * 0.35f);
                // The arrival burst hurts every foe within r, 5 by default, for 80 plus a fifth of
                // growth, which is 110 at the default 150.
                foreach (DataHandler o in MC_AnimeKit.Foes(c, center, r))
                    MC_AnimeKit.Hurt(c, o, 80f + growth * 0.2f, Flat(o.mainRig.position - center) * 15f, 6f);
                float scale = 1f + Mathf.Max(0f, growth) / 100f;
                // The resize only starts when the host is not already giant, so a recast during an
                // active shift does not stack a second resize.
                if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(scale, secs));
                MC_FormLook.Begin(me, c.bp, MC_FormLook.Preset("Titan Shift", col)
                    ?? MC_FormLook.Simple(fire, false, 1f), secs);
                MC_TimedBuff.For(me)?.Set("mc_titan", 1f, 0.3f, 0.3f, secs);
                MC_FxPlus.Puffs(me.mainRig.transform, SteamCol, secs, 7f, 0.7f * scale, 2f);
                // stomp foes close by, on a cycle
                float end = Time.time + secs;
                // Each cycle waits first, so the first stomp comes 1.2 seconds in; a cycle that
                // began before end still runs after its wait, so the last stomp can land up to 1.2
                // seconds past end.
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    yield return new WaitForSeconds(1.2f);
                    if (!MC_PFx.Alive(me)) yield break;
                    Vector3 at = MC_PFx.Ground(me.mainRig.position);
                    // Stomp radius and damage scale with size: at scale 2.5 a stomp reaches 3.75
                    // units and deals 87.5, and with no foe in reach the cycle plays no effects.
                    float br = 1.5f * scale;
                    List<DataHandler> near = MC_AnimeKit.Foes(c, me.mainRig.position, br);
                    if (near.Count == 0) continue;
                    MC_FxPlus.Shockwave(at, 0.3f, br, Dust, 0.4f);
                    MC_Rocks.Burst(at, 4, 5f, 0.2f);
                    MC_CamShake.Shake(0.12f, 0.2f);
                    foreach (DataHandler o in near)
                        MC_AnimeKit.Hurt(c, o, 35f * scale, Flat(o.mainRig.position - at) * 10f, 3f);
                }
                // The closing steam appears only if the caster is still alive when the duration
                // runs out.
                if (MC_PFx.Alive(me)) MC_FxRework.Steam(MC_PFx.Ground(me.mainRig.position), 2, 2f);
            }
        }

        #endregion

    }
}
