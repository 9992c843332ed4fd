/*
 * Coroutines for a set of JoJo-themed abilities, each driven by an MC_AbilityCtx and an argument
 * string from which F reads numeric options ("o1", "o2") and B reads toggles ("t1", "t2"). Most
 * follow the same path: find a target, optionally summon a stand with Pre and Call, spawn effects,
 * deal damage through MC_AnimeKit.Hurt over several yields, and end with a finisher. They check
 * MC_PFx.Alive on the caster, and usually the target, after waits so a death mid-sequence ends the
 * ability early. Stands are dismissed when each routine ends, and MadeInHeaven changes the global
 * Time.timeScale and lights, then restores them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JoJo
        {
            // ================================================== TENDRIL NET
            private static IEnumerator TendrilNet(MC_AbilityCtx c, Color col, Vector3 centre)
            {
                // Radius is 60% of the ability radius but never under 3, e.g. radius 10 gives 6
                // and radius 4 gives 3 rather than 2.4.
                float r = Mathf.Max(3f, c.radius * 0.6f);
                float life = Mathf.Max(1f, c.duration);
                Color tc = new Color(col.r, col.g, col.b, 0.75f);
                // Ten rim points sit 36 degrees apart, and each strand joins a point to the one
                // 144 degrees (four steps) further round, so the ten strands cross into a star
                // over the circle.
                for (int i = 0; i < 10; i++)
                {
                    Vector3 a = centre + Quaternion.AngleAxis(i * 36f, Vector3.up) * Vector3.forward * r + Vector3.up * 0.4f;
                    Vector3 b = centre + Quaternion.AngleAxis(i * 36f + 144f, Vector3.up) * Vector3.forward * r + Vector3.up * 0.4f;
                    // The midpoint is lifted 0.3 above the rim height, so each strand sags into a
                    // shallow arch instead of a straight line.
                    MC_FxPlus.Beam(new[] { a, (a + b) * 0.5f + Vector3.up * 0.3f, b }, tc, 0.08f, life, 0.2f);
                }
                var ring = MC_FxPlus.ShockwavePiece(centre, r, r, tc, life);
                ring.spin = 20f;
                float end = Time.time + life;
                // Every 0.3 s of scaled time, foes inside the circle get the "mc_tendril" buff set
                // again with the same values, so anyone still inside stays affected until the net
                // expires.
                while (Time.time < end)
                {
                    foreach (var f in MC_AnimeKit.Foes(c, centre, r))
                        MC_TimedBuff.For(f)?.Set("mc_tendril", 0.45f, -0.3f, 0f, 0.4f);
                    yield return new WaitForSeconds(0.3f);
                }
            }

            // ================================================ CROSSFIRE major AoE
            internal static IEnumerator Crossfire(MC_AbilityCtx c, string arg)
            {
                // s, the summoned stand, can be null, so every later use of it is guarded and
                // falls back to the caster's position.
                var p = Pre(c, arg, 7);
                Color fire = p.Colour;
                // The target may be null; AimDir still supplies a direction, and the re-aim after
                // the wind-up only happens when a target exists.
                DataHandler main = MC_AnimeKit.Target(c, c.radius + 5f);
                Vector3 aim = MC_AnimeKit.AimDir(c, main);
                var s = Call(c, p, 1.1f, 2.2f);
                // The stand is placed just behind and above the caster, facing a point 5 units
                // ahead along the aim.
                if (s != null) { s.Anchor(c.Pos - aim * 0.4f + Vector3.up * 0.6f, c.Pos + aim * 5f); MC_FxPlus.Flames(s.transform, fire, 1.2f, 60f, 2f, 0.5f, 0.5f); }
                MC_FxPlus.Shockwave(c.Feet, 0.5f, 3f, fire, 0.5f);
                MC_Feel.Scar(c.Feet, 1.6f, MC_Element.Fire);
                // After the wind-up the caster may have died, so the volley is abandoned before
                // the banner shows.
                yield return Wait(c, 0.35f);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_Banner.Show("CROSSFIRE HURRICANE!", fire);
                // The target has moved during the wind-up, so the aim is refreshed before firing.
                if (main != null) aim = MC_AnimeKit.AimDir(c, main);
                Vector3 chest = s != null ? s.transform.position + Vector3.up * 1.1f * s.size : c.Pos + Vector3.up * 0.6f;
                MC_Fx3.FlameJet(chest, aim, 4f, 35f, fire, 0.35f, 1f);
                MC_Vfx.Flash(chest, fire, 10f, 5f, 0.3f);
                // Shot count is clamped to 1..12, spread to 0..160 degrees from "o1", and
                // projectile speed to at least 4 from "o2".
                int n = Mathf.Clamp(c.count, 1, 12);
                float spread = Mathf.Clamp(F(c, arg, "o1"), 0f, 160f);
                float speed = Mathf.Max(4f, F(c, arg, "o2"));
                // The foe list is taken once for the whole volley; foes that die mid-volley are
                // skipped by the Alive check, and foes arriving later are not considered.
                List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, c.radius + 5f);
                for (int i = 0; i < n; i++)
                {
                    // Shots fan evenly across the spread, e.g. 5 shots over 80 degrees fire at
                    // -40, -20, 0, 20 and 40; a single shot goes straight ahead, which also avoids
                    // dividing by n - 1 = 0.
                    Vector3 d = Quaternion.AngleAxis(n == 1 ? 0f : Mathf.Lerp(-spread * 0.5f, spread * 0.5f, (float)i / (n - 1)), Vector3.up) * aim;
                    // best starts at 20, so a shot only homes on a living foe within 20 degrees of
                    // its fan direction, taking the closest one; several shots may pick the same
                    // foe.
                    DataHandler pick = null; float best = 20f;
                    foreach (var f in foes) if (MC_PFx.Alive(f)) { float a = Vector3.Angle(d, Flat(f.mainRig.position - chest)); if (a < best) { best = a; pick = f; } }
                    // The aim leads a moving foe by its velocity times the travel time, e.g. a foe
                    // 12 units away at speed 6 takes 2 s, so a foe moving 1 unit/s is aimed 2
                    // units ahead.
                    if (pick != null) d = Flat(pick.mainRig.position + pick.mainRig.velocity * ((pick.mainRig.position - chest).magnitude / speed) - chest);
                    // Every shot carries the full c.amount, lasts at least 0.5 s, and passes the
                    // "t1" and "t2" toggles on.
                    MC_Ankh.Make(c, chest, d, speed, c.amount, Mathf.Max(0.5f, c.duration), B(c, arg, "t1"), B(c, arg, "t2"), 1.35f);
                    // i % 2 alternates the punching fist between shots.
                    if (s != null) s.Punch(chest + d * 1.4f, i % 2, 0.1f);
                    yield return new WaitForSeconds(0.09f);
                }
                // The stand lingers 0.4 s after the last of n shots, which are 0.09 s apart,
                // before being dismissed.
                yield return new WaitForSeconds(0.4f);
                if (s != null) s.Dismiss();
            }

            // ================================================ HAMON side pick
            private static bool Undead(DataHandler d)
            {
                // The blueprint name is lowercased and checked for substrings, so any name
                // containing a keyword counts; without a unit or blueprint the empty name matches
                // nothing and the result is false.
                string n = d.unit != null && d.unit.unitBlueprint != null ? d.unit.unitBlueprint.name.ToLowerInvariant() : "";
                foreach (string k in new[] { "skeleton", "zombie", "vampire", "ghost", "undead", "mummy", "lich", "reaper", "bone", "necro", "dio", "pillar" })
                    if (n.Contains(k)) return true;
                return false;
            }

            internal static IEnumerator Hamon(MC_AbilityCtx c, string arg)
            {
                // The reach is the ability radius plus 4, but never under 3; without a target
                // nothing happens.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 4f));
                if (t == null) yield break;
                Color sun = MC_AnimeKit.Col(c, new Color(1f, 0.85f, 0.25f));
                // Charge returns the wind-up length; rings spawn every 0.07 s until it ends or the
                // caster dies.
                float charge = MC_AnimeKit.Charge(c, 0.35f);
                float t0 = Time.time;
                while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
                {
                    MC_FxRework.Ring(c.Pos + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.8f), Vector3.up, sun, 0.2f, 0.9f, 0.25f);
                    yield return new WaitForSeconds(0.07f);
                }
                // Both fighters must survive the charge, or the combo never starts.
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                MC_Banner.Show("SUNLIGHT YELLOW OVERDRIVE!", sun);
                Vector3 b = t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1.1f;
                MC_Redo.Streak(c.Pos, b, sun, 0.7f);
                // Teleport takes an offset, so the destination b is converted by subtracting the
                // caster's position.
                MC_UnitOps.Teleport(c.data, b - c.Pos);
                MC_StayUpright.For(c.data, 1.4f);
                // Hit count comes from "o2", clamped to 1..30.
                int hits = Mathf.Clamp(Mathf.RoundToInt(F(c, arg, "o2")), 1, 30);
                // "o1" is a percent bonus against undead, e.g. 50 makes the multiplier 1.5; other
                // targets use 1.
                float bonus = Undead(t) ? 1f + F(c, arg, "o1") / 100f : 1f;
                if (bonus > 1f) MC_WorldText.Show(t.mainRig.position + Vector3.up * 1.8f, "HAMON!", sun, 1.2f, 1f, true);
                for (int i = 0; i < hits && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
                {
                    Vector3 pos = t.mainRig.position; Vector3 d = Flat(pos - c.Pos);
                    Pin(t, "mc_hamon_pin", 0.2f);
                    for (int k = 0; k < 3; k++)
                    {
                        // Three ripples per hit step 0.25 further along the strike direction and
                        // grow in scale.
                        var rp = MC_FxPlus.Piece("MC_HamonRipple", MC_FxPlus.Quad, MC_FxPlus.RingTex, sun, pos + d * (k * 0.25f), Quaternion.LookRotation(d), 0.35f + k * 0.1f);
                        rp.from = Vector3.one * 0.2f; rp.to = Vector3.one * (1.4f + k * 0.7f); // near-one child rings read as a button, start them tiny
                    }
                    MC_Fx3.Punch(pos, d, sun, 0.4f);
                    MC_Vfx.Lightning(pos + Rnd(0.6f), pos + Rnd(0.6f), sun, 0.05f, 0.12f, 6, 0.3f);
                    // Each flurry hit deals 70% of c.amount split across the hits, e.g. 100 over
                    // 10 hits gives 7 each, and the finisher adds 60%, so a full combo totals 130%
                    // times the bonus. If the loop ends early, that share is lost.
                    MC_AnimeKit.Hurt(c, t, c.amount / hits * 0.7f * bonus, d * 0.4f, 0f);
                    // With "t2" each landed hit heals the caster 2% of max health.
                    if (B(c, arg, "t2")) MC_PFx.Heal(c.data, c.data.maxHealth * 0.02f);
                    // With "t1" each hit may chain to other foes within 4 units, each with a 50%
                    // chance, for 30% of a hit's share, applying that foe's own undead bonus.
                    if (B(c, arg, "t1"))
                        foreach (var o in MC_AnimeKit.Foes(c, pos, 4f))
                            if (o != t && UnityEngine.Random.value < 0.5f)
                            { MC_Vfx.Lightning(pos, o.mainRig.position, sun, 0.06f, 0.15f, 8, 0.3f); MC_FxRework.Ring(o.mainRig.position, Vector3.up, sun, 0.2f, 1.2f, 0.3f); MC_AnimeKit.Hurt(c, o, c.amount / hits * 0.3f * (Undead(o) ? 1f + F(c, arg, "o1") / 100f : 1f), Vector3.zero, 0f); }
                    yield return new WaitForSeconds(0.08f);
                }
                // The finisher only lands if both are still alive after the flurry.
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    Vector3 pos = t.mainRig.position; Vector3 d = Flat(pos - c.Pos);
                    MC_Vfx.HitStop(0.1f);
                    MC_HeroFx.ImpactFrame(pos, sun, 1f);
                    MC_Redo.Impact(pos, sun, 2.4f, MC_Redo.ImpactStyle.Energy);
                    for (int k = 0; k < 3; k++) MC_FxPlus.Shockwave(MC_PFx.Ground(pos), 0.3f + k * 0.5f, 3f + k * 1.5f, sun, 0.4f + k * 0.15f);
                    MC_CamShake.ShakeDir(d, 0.3f, 0.25f);
                    MC_AnimeKit.Hurt(c, t, c.amount * 0.6f * bonus, d * 10f, 3f);
                }
            }

            // ================================================== CHARIOT stand
            internal static IEnumerator Chariot(MC_AbilityCtx c, string arg)
            {
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 4f));
                if (t == null) yield break;
                var p = Pre(c, arg, 9);
                Color steel = new Color(0.9f, 0.95f, 1f);
                // Clone stands come from "o1", clamped to 0..8; speed from "o2" is at least 0.2,
                // and stab count is c.count clamped to 1..120.
                int clones = Mathf.Clamp(Mathf.RoundToInt(F(c, arg, "o1")), 0, 8);
                float speed = Mathf.Max(0.2f, F(c, arg, "o2"));
                int stabs = Mathf.Clamp(c.count, 1, 120);
                // The gap between stabs shrinks as speed rises, e.g. speed 1 gives 0.035 s and
                // speed 0.2 gives 0.175 s.
                float gap = 0.035f / speed;
                // Stand life is the whole barrage plus 1.2 s, e.g. 60 stabs at 0.035 s give 3.3 s,
                // so the stands outlive the 0.2 s lead-in, the stabs and the 0.25 s tail.
                float life = stabs * gap + 1.2f;
                List<MC_Stand> all = new List<MC_Stand>();
                var main = Call(c, p, 1f, life); if (main != null) all.Add(main);
                for (int k = 0; k < clones; k++)
                {
                    var cl = Call(c, p, 0.95f, life); if (cl != null) all.Add(cl);
                }
                MC_Banner.Show(p.Finisher, p.Colour);
                yield return Wait(c, 0.2f);
                // One WaitForSeconds is reused for every stab instead of a new one each time.
                WaitForSeconds pause = new WaitForSeconds(gap);
                for (int i = 0; i < stabs && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
                {
                    Vector3 pos = t.mainRig.position;
                    Pin(t, "mc_chariot_pin", gap * 4f);
                    // the whole ring surrounds the foe and hangs over it — a constant hovering presence
                    for (int j = 0; j < all.Count; j++)
                    {
                        if (all[j] == null) continue;
                        // Stands are spaced evenly around the target, e.g. three at 0, 120 and 240
                        // degrees, and the ring turns 60 degrees per second of scaled time, 1.6
                        // units out and 0.5 below the rig.
                        float a = (float)j / Mathf.Max(1, all.Count) * 360f + Time.time * 60f;
                        all[j].Anchor(pos + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * 1.6f + Vector3.down * 0.5f, pos);
                    }
                    // Stands strike in turn by stab index; with no stand the strike comes from a
                    // random point 1.4 units from the target.
                    var at = all.Count > 0 ? all[i % all.Count] : null;
                    Vector3 origin = at != null ? at.FistPos(1) : pos + UnityEngine.Random.onUnitSphere * 1.4f;
                    Vector3 jitter = pos + Rnd(0.3f);
                    if (at != null) at.Punch(jitter, 1, gap * 2f);
                    MC_FxPlus.Beam(new[] { origin, jitter + (jitter - origin).normalized * 0.5f }, steel, 0.07f, 0.12f, 0.8f);
                    MC_FxPlus.Glow(jitter, steel, 0.6f, 0.07f, true);
                    // A cry appears on every fourth stab.
                    if (i % 4 == 0) MC_Stands.Cry(pos + Vector3.up * UnityEngine.Random.Range(0.8f, 1.8f) + Rnd(1f), p.Cry, p.Colour, 0.8f);
                    // Each stab deals the full c.amount, and the finisher deals four times that
                    // with knockback.
                    MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
                    yield return pause;
                }
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    Vector3 pos = t.mainRig.position; Vector3 d = Flat(pos - c.Pos);
                    MC_Redo.Slash(pos, d, steel, 2.2f, MC_Redo.SlashStyle.Cross);
                    MC_Redo.Impact(pos, steel, 1.6f, MC_Redo.ImpactStyle.Pierce);
                    MC_Vfx.HitStop(0.08f);
                    MC_AnimeKit.Hurt(c, t, c.amount * 4f, d * 6f, 2f);
                }
                yield return new WaitForSeconds(0.25f);
                foreach (var s in all) if (s != null) s.Dismiss();
                // With "t1" the caster gets the "mc_chariot" buff once the stands are gone.
                if (B(c, arg, "t1") && MC_PFx.Alive(c.data))
                {
                    MC_WorldText.Show(c.Pos + Vector3.up * 1.8f, "ARMOUR OFF", p.Colour, 1f, 1f, true);
                    MC_Vfx.Burst(c.Pos, new Color(0.6f, 0.62f, 0.66f), 20, 5f, 0.3f, 0.8f, 1.2f, 0.4f);
                    MC_TimedBuff.For(c.data)?.Set("mc_chariot", 1.6f, 0.6f, 0f, 6f);
                }
            }

            // ============================================ STICKY FINGERS stand
            internal static IEnumerator StickyFingers(MC_AbilityCtx c, string arg)
            {
                // The reach is the ability radius plus 6, but never under 3.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 6f));
                if (t == null) yield break;
                var p = Pre(c, arg, 10);
                Color col = p.Colour;
                Color metal = new Color(0.85f, 0.88f, 0.95f);
                Vector3 from = c.Feet;
                Vector3 to = MC_PFx.Ground(t.mainRig.position);
                Vector3 dir = Flat(to - from);
                // side is horizontal and perpendicular to the zip direction, so teeth can stick
                // out to either side of the line.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                float dist = (to - from).magnitude;
                MC_Banner.Show("STICKY FINGERS", col);
                // With "t2" the caster is hidden and given the "mc_zip" buff, then travels along
                // the zip to the target.
                bool travel = B(c, arg, "t2");
                if (travel && c.unit != null) { MC_FxPlus.Shockwave(from, 0.2f, 1.6f, col, 0.3f); MC_PQ2.SetVisible(c.unit.gameObject, false); MC_TimedBuff.For(c.data)?.Set("mc_zip", 1f, 0f, 1f, 1f); }
                // About four teeth per unit of distance, clamped to 4..160, e.g. 10 units gives 40
                // teeth.
                int teeth = Mathf.Clamp(Mathf.RoundToInt(dist * 4f), 4, 160);
                // the zip line left behind: a dark gap with running metal teeth
                MC_FxPlus.Beam(new[] { from + Vector3.up * 0.04f, to + Vector3.up * 0.04f }, new Color(0.05f, 0.05f, 0.1f, 0.85f), 0.3f, 2.4f, 0.3f);
                for (int i = 0; i < teeth; i++)
                {
                    Vector3 tp = MC_PFx.Ground(Vector3.Lerp(from, to, i / (float)teeth)) + Vector3.up * 0.06f;
                    // Teeth alternate sides to form a zipper.
                    float s = i % 2 == 0 ? 0.22f : -0.22f;
                    MC_FxPlus.Beam(new[] { tp, tp + side * s }, metal, 0.08f, 2.4f, 0.3f);
                    if (i % 3 == 0) MC_FxPlus.Glow(tp + Vector3.up * 0.1f, col, 0.8f, 0.12f, true);
                    // Yielding a frame every five teeth spreads the line-building over several
                    // frames.
                    if (i % 5 == 0) yield return null;
                }
                // If the caster died, the hidden model is shown again before exiting so it does
                // not stay invisible.
                if (!MC_PFx.Alive(c.data)) { if (travel && c.unit != null) MC_PQ2.SetVisible(c.unit.gameObject, true); yield break; }
                if (travel)
                {
                    // The landing spot is 0.8 units short of the target along the zip and 1 unit
                    // up; Teleport takes an offset, hence subtracting the rig position.
                    Vector3 spot = to - dir * 0.8f;
                    MC_UnitOps.Teleport(c.data, spot + Vector3.up * 1f - c.data.mainRig.position);
                    if (c.unit != null) MC_PQ2.SetVisible(c.unit.gameObject, true);
                    MC_Redo.Debris(to, col, 0.8f);
                    MC_UnitOps.Impulse(c.data, Vector3.up * 5f);
                }
                if (!MC_PFx.Alive(t)) yield break;
                var s2 = Call(c, p, 1f, 3f);
                // The opening hit deals 20% of c.amount.
                MC_AnimeKit.Hurt(c, t, c.amount * 0.2f, Vector3.zero, 4f);
                MC_Redo.Impact(t.mainRig.position, col, 1.2f, MC_Redo.ImpactStyle.Blunt);
                // With "t1" the target gets the "mc_zipped" buff plus a spinning ring and eight
                // teeth 45 degrees apart at radius 1.2, with the effects timed to 2.2 s.
                if (B(c, arg, "t1"))
                {
                    // bound closed by a zip
                    MC_TimedBuff.For(t)?.Set("mc_zipped", 0.02f, -0.6f, 0f, 2.2f);
                    MC_FxPlus.ShockwavePiece(MC_PFx.Ground(t.mainRig.position), 1.2f, 1.2f, metal, 2.2f).spin = 220f;
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 d8 = Quaternion.AngleAxis(k * 45f, Vector3.up) * Vector3.forward;
                        Vector3 tp = MC_PFx.Ground(t.mainRig.position) + d8 * 1.2f + Vector3.up * 0.06f;
                        MC_FxPlus.Beam(new[] { tp, tp + d8 * 0.25f }, metal, 0.08f, 2.2f, 0.3f);
                    }
                }
                // Rush hits come from "o1", clamped to 1..60; 40% of c.amount is divided between
                // them and the Smash adds 60%.
                int n = Mathf.Clamp(Mathf.RoundToInt(F(c, arg, "o1")), 1, 60);
                yield return Rush(c, s2, p, t, n, 0.05f, c.amount * 0.4f / n, true, 4);
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    Smash(c, s2, p, t, c.amount * 0.6f, 8f, true, MC_Redo.ImpactStyle.Blunt);
                    MC_Redo.Slash(t.mainRig.position, Flat(t.mainRig.position - c.Pos), metal, 1.6f, MC_Redo.SlashStyle.Thrust);
                    MC_Banner.Show(p.Finisher, col);
                }
                yield return new WaitForSeconds(0.4f);
                if (s2 != null) s2.Dismiss();
            }

            // ======================================================= MADE IN HEAVEN
            internal static IEnumerator MadeInHeaven(MC_AbilityCtx c, string arg)
            {
                // Real duration is at least 1 s, the world time scale comes from "o1" clamped to
                // 1..3, and the caster's own value from "o2" is at least 1.
                float seconds = Mathf.Max(1f, c.duration);
                float world = Mathf.Clamp(F(c, arg, "o1"), 1f, 3f);
                float self = Mathf.Max(1f, F(c, arg, "o2"));
                Color col = MC_AnimeKit.Col(c, new Color(0.75f, 0.9f, 1f));
                MC_FxPlus.Pillar(c.Feet, col, 1.2f, 8f, 0.6f);
                MC_Redo.AuraBurst(c.data.mainRig.transform, col, 0.6f);
                yield return Wait(c, 0.4f);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_Banner.Show("MADE IN HEAVEN", col);
                MC_CombatHud.Flash(Color.white, 0.4f, 0.25f);
                MC_FxPlus.Eruption(c.Feet, col, 1f, false);
                MC_Redo.Shockwave(c.Feet, col, 12f, 0.7f);
                // The "Heaven" post effect stays on until look.End at the very end.
                var look = MC_PostFx.Make("Heaven", 15f, new Color(0.88f, 0.95f, 1f), 10f, 0.25f, new Color(0.1f, 0.15f, 0.3f), 0.25f, 0.4f);
                // The previous time scale is saved so it can be restored after the world has been
                // sped up.
                float before = Time.timeScale;
                Time.timeScale = world;
                MC_TimeGuard.Note(world);
                // The buff length is the real duration in scaled seconds, e.g. 10 s at 2x becomes
                // 20.
                MC_TimedBuff.For(c.data)?.Set("mc_heaven", self, 0.5f, 0f, seconds * world);
                // the sun enters the scene: every directional light spins like a clock hand through the minute
                var suns = new List<KeyValuePair<Light, Quaternion>>();
                // With "t1" every directional light is stored with its rotation, so it can be spun
                // and later put back.
                if (B(c, arg, "t1"))
                    foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                        if (l != null && l.type == LightType.Directional) suns.Add(new KeyValuePair<Light, Quaternion>(l, l.transform.rotation));
                // the clock face itself spawns over the hero — a face, not a ring of dots
                LineRenderer clock = MC_FxPlus.MakeLoop("MC_HeavenClock", col, 0.12f, 48);
                // The hand is a two-point line, so looping is turned off.
                LineRenderer hand = MC_FxPlus.MakeLoop("MC_HeavenHand", Color.white, 0.1f, 2); hand.loop = false;
                // The loop runs on unscaled time, so it lasts the chosen real seconds whatever the
                // time scale is.
                float start = Time.unscaledTime, end = start + seconds, nextGhost = 0f, nextStreak = 0f, spin = 0f;
                bool ghosts = B(c, arg, "t2");
                while (Time.unscaledTime < end && MC_PFx.Alive(c.data))
                {
                    // k runs from 0 to 1 over the duration, so lights turn from 120 to 520 degrees
                    // per second and the clock hand from 200 to 1800.
                    float k = (Time.unscaledTime - start) / seconds;
                    // the sun writes off the lights: orbit faster as the minute runs out
                    foreach (var s in suns) if (s.Key != null) s.Key.transform.Rotate(Vector3.right, (120f + 400f * k) * Time.unscaledDeltaTime, Space.World);
                    spin += (200f + 1600f * k) * Time.unscaledDeltaTime;
                    // The clock and hand hover CleaveMax above the caster, and their position is
                    // refreshed every frame.
                    Vector3 at = c.Pos + Vector3.up * CleaveMax;
                    if (clock != null) MC_FxPlus.SetLoop(clock, at, 2.2f, 0f, spin);
                    if (hand != null) { hand.SetPosition(0, at); hand.SetPosition(1, at + Quaternion.AngleAxis(spin, Vector3.up) * Vector3.forward * 2f); }
                    // Ghost timing uses scaled time, so at 2x world speed a ghost appears about
                    // every 0.04 real seconds.
                    if (ghosts && Time.time >= nextGhost && c.unit != null)
                    {
                        nextGhost = Time.time + 0.08f;
                        MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(col.r, col.g, col.b, 0.35f), 0.35f);
                    }
                    if (Time.unscaledTime >= nextStreak)
                    {
                        nextStreak = Time.unscaledTime + 0.25f;
                        // A streak is drawn every 0.25 real seconds, only while horizontal speed
                        // is above 2 (squared speed above 4).
                        Vector3 v = c.data.mainRig.velocity; v.y = 0f;
                        if (v.sqrMagnitude > 4f) MC_Redo.Streak(c.Pos - v.normalized * 2f, c.Pos, col, 0.4f);
                    }
                    yield return null;
                }
                foreach (var s in suns) if (s.Key != null) s.Key.transform.rotation = s.Value;
                // The time scale is only restored if it still equals world, so a change made by
                // something else meanwhile is kept. The saved value is reused only when it lies
                // strictly between 0.01 and world, e.g. 0.5 returns 0.5, while 0 or a value of
                // world or more gives 1.
                if (Mathf.Approximately(Time.timeScale, world))
                {
                    Time.timeScale = before > 0.01f && before < world ? before : 1f;
                    MC_TimeGuard.Restored(Time.timeScale);
                }
                if (clock != null) UnityEngine.Object.Destroy(clock.gameObject);
                if (hand != null) UnityEngine.Object.Destroy(hand.gameObject);
                MC_CombatHud.Flash(Color.white, 0.3f, 0.3f);
                look.End(0.4f);
            }
        }
    }
}
