/*
 * Builds ability coroutines and the procedural models they use for blood, curse and soul moves.
 * Each coroutine takes an MC_AbilityCtx and reads its color, radius, count, amount and duration
 * with set floors or clamps. It winds up with a charge time, checks Ok(c) after the waits, and
 * only then spawns effects and calls MC_AnimeKit.Hurt or impulses on foes. RikaModel and FleshLump
 * build figures from primitive parts under a root created with a lifetime; Rika and PureLove raise
 * a RikaModel and later pass it to Melt. SoulBody runs synchronously and starts Reshape, which
 * keeps polling the caster's health for as long as Ok(c) holds.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using HarmonyLib;
using UCPP.Abilities;
using MC = GarneNo.MC_GenericAbilities;
using Corruption.Scripts;
using System.Linq;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JujutsuB
        {
            // red thrust toward the aimed foe, knockback on contact
            internal static IEnumerator PiercingBlood(MC_AbilityCtx c)
            {
                // Col gets the context and a default red; the color it returns tints every blood
                // effect below.
                Color blood = MC_AnimeKit.Col(c, new Color(0.85f, 0.05f, 0.1f));
                // The thrust is never shorter than 5 units: radius 3 gives 5, radius 8 gives 8.
                float len = Mathf.Max(5f, c.radius);
                Vector3 h1 = Hand(c, 0.55f);
                // A wind-up of zero or less skips the glow, the ring and the wait, so the thrust
                // fires at once.
                float cw = MC_AnimeKit.Charge(c, 0.45f);
                // Root lasts 0.3 s past the wind-up so that it still holds on the frame of the
                // thrust.
                if (cw > 0f) { MC_AnimeKit.Root(c, cw + 0.3f);
                    MC_FxAnim sw = MC_FxPlus.GlowPiece(h1, blood, 0.5f, cw + 0.05f, true);
                    // The hand glow grows from 0.15 to 0.6 scale while spinning.
                    sw.from = Vector3.one * 0.15f; sw.to = Vector3.one * 0.6f; sw.spin = 900f;
                    MC_FxRework.Ring(h1, c.Forward, blood, 0.6f, 0.1f, cw);
                    yield return Wait(cw); }
                // After the wind-up, nothing fires unless Ok(c) still holds.
                if (!Ok(c)) yield break;
                // The search reaches 5 units past the thrust length, so a foe just beyond the tip
                // can still be aimed at.
                var tg = MC_AnimeKit.Target(c, len + 5f);
                // The hand point is taken again after the wait, because the caster may have moved
                // during the wind-up.
                Vector3 h2 = Hand(c, 0.6f);
                // With a target the direction points from the hand to its main rig and keeps its
                // vertical part, so the thrust can tilt up or down; without one it is c.Forward.
                Vector3 d = tg != null ? (tg.mainRig.position - h2).normalized : c.Forward;
                Vector3 tipp = h2 + d * len;
                // the thrust path: a white core inside a red aura
                MC_FxPlus.Beam(new[] { h2, tipp }, Color.white, 0.07f, 0.35f, 0.7f);
                // Three layered beams share the same path: a white core 0.07 wide, the blood color
                // at 0.22, and a 0.35-alpha aura at 0.6.
                MC_FxPlus.Beam(new[] { h2, tipp }, blood, 0.22f, 0.5f, 0.7f);
                MC_FxPlus.Beam(new[] { h2, tipp }, new Color(blood.r, blood.g, blood.b, 0.35f), 0.6f, 0.25f, 0.7f);
                MC_FxRework.Ring(h2 + d * 0.4f, d, Color.white, 0.2f, 1.6f, 0.25f);
                MC_FxRework.Ring(h2 + d * 1.4f, d, blood, 0.2f, 1.1f, 0.3f);
                MC_Fx3.AirBlast(h2, d, 3f, 15f, new Color(1f, 0.85f, 0.85f), 1f);
                MC_Feel.PlayWords("sonicboom", new[] { "boom", "crack", "whoosh" }, h2, 0.7f, 1.3f);
                MC_CamShake.ShakeDir(d, 0.2f, 0.2f);
                // thin sweep through the lane — one hit per foe in it
                foreach (var e in MC_AnimeKit.Foes(c, (h2 + tipp) * 0.5f, len * 0.5f + 2f))
                    if (MC_AnimeKit.SegDist(e.mainRig.position, h2, tipp) <= 0.9f)
                    { Vector3 at = e.mainRig.position;
                        // Foes come from a sphere around the midpoint with radius len/2+2, which
                        // is 4.5 for len 5 and encloses the whole segment. SegDist of 0.9 or less
                        // trims this to the lane. The position is saved before Hurt, so the
                        // effects appear where the hit landed even after the d*8 knockback moves
                        // the foe.
                        MC_AnimeKit.Hurt(c, e, c.amount, d * 8f, 0.5f);
                        MC_FxPlus.Glow(at, Color.white, 1.2f, 0.12f, true);
                        MC_FxPlus.Streaks(at + d * 0.3f, blood, 20, 10f, 0.4f, 0.06f, 1.5f);
                        MC_SeriesLook.Blood(at, 0.8f); }
                // This raycast only places impact effects where the thrust meets the Map layer; it
                // does not shorten the lane used for the hits above.
                if (Physics.Raycast(h2, d, out var hit, len, LayerMask.GetMask("Map")))
                { MC_FxPlus.Glow(hit.point, blood, 1.5f, 0.3f, true);
                    MC_Vfx.Burst(hit.point, blood, 20, 5f, 0.15f, 0.5f, 1f, 0.2f); }
            }

            // Maximum Blood: orbit, then a burst along four angled beams
            internal static IEnumerator Supernova(MC_AbilityCtx c)
            {
                Color blood = MC_AnimeKit.Col(c, new Color(0.8f, 0.05f, 0.1f));
                // Clamping count limits the orbs to between 2 and 16: count 0 gives 2 and count 40
                // gives 16.
                int n = Mathf.Clamp(c.count, 2, 16);
                float reach = Mathf.Max(2f, c.radius);
                var orbs = new List<GameObject>();
                // Each orb is destroyed after 4 s regardless, so orbs left behind by an early exit
                // still disappear.
                for (int i = 0; i < n; i++) { GameObject o = MC_Vfx.Orb(blood, 0.32f, true);
                    UnityEngine.Object.Destroy(o, 4f); orbs.Add(o); }
                // The orbit lasts at least 0.3 s.
                float secs = Mathf.Max(0.3f, MC_AnimeKit.Charge(c, 0.8f));
                // The loop ends when the charge time runs out or Ok(c) turns false, and all
                // positions are recomputed every frame.
                for (float t0 = Time.time; Time.time < t0 + secs && Ok(c); ) {
                    float f = (Time.time - t0) / secs;
                    // The angle is elapsed time times a speed that rises from 200 to 900 as f goes
                    // 0→1, so the spin speeds up. With secs 0.8 at f 0.5, the elapsed time is 0.4
                    // and the speed 550, so the angle is 220°. The radius shrinks from 2.2 to 1.2.
                    float ay = (Time.time - t0) * Mathf.Lerp(200f, 900f, f);
                    float rad = Mathf.Lerp(2.2f, 1.2f, f);
                    // Orbs are spaced 360/n degrees apart, 90° for n=4. Each bobs at 0.5±0.3
                    // height, offset by its index so they are not in step.
                    for (int i = 0; i < n; i++)
                        if (orbs[i] != null)
                            orbs[i].transform.position = c.Pos + Vector3.up * (0.5f + Mathf.Sin(f * 6f + i) * 0.3f)
                                + Quaternion.AngleAxis(ay + i * 360f / n, Vector3.up) * Vector3.forward * rad;
                    yield return null;
                }
                // If Ok(c) is false the orbs are removed and no burst or damage happens.
                if (!Ok(c)) { foreach (var o in orbs) Kill(o); yield break; }
                // Targets are gathered once and reused for every beam of every orb.
                var targets = MC_AnimeKit.Foes(c, c.Pos, reach);
                MC_FxPlus.Glow(c.Pos, blood, 3f, 0.3f, false);
                MC_CamShake.Shake(0.25f, 0.3f);
                for (int i = 0; i < n; i++) {
                    // An orb that is already gone, for example past its 4 s lifetime, fires no
                    // beams.
                    if (orbs[i] == null) continue;
                    // The position is read before Destroy because it is the origin of the burst
                    // and the beams.
                    Vector3 o = orbs[i].transform.position;
                    UnityEngine.Object.Destroy(orbs[i]);
                    MC_FxPlus.Glow(o, Color.white, 1f, 0.12f, true);
                    MC_Vfx.Burst(o, blood, 12, 5f, 0.15f, 0.5f, 1.5f, 0.1f);
                    // four beams from each orb — the first aims at a target when there is one
                    Vector3 f = o - c.Pos; f.y = 0f; f = f.sqrMagnitude > 0.01f ? f.normalized : c.Forward;
                    // f is the orb's outward horizontal direction; it falls back to c.Forward when
                    // the orb sits within 0.1 of the center horizontally. Untargeted beams fan out
                    // at (j-2)*18 degrees (-36, -18, 0 and 18) with a random upward tilt between
                    // -0.15 and 0.25, and run for reach.
                    for (int j = 0; j < 4; j++) {
                        // Only the first beam of an orb may take a target, chosen as targets[i %
                        // Count]: with 3 targets and 5 orbs, the orbs pick targets 0, 1, 2, 0, 1.
                        var tg = targets.Count > 0 && j == 0 ? targets[i % targets.Count] : null;
                        // A targeted beam ends 1.5 units past the foe along the line from the orb,
                        // so the segment passes through its rig. A dead target falls back to the
                        // fan direction.
                        Vector3 end = tg != null && MC_PFx.Alive(tg)
                            ? tg.mainRig.position + (tg.mainRig.position - o).normalized * 1.5f
                            : o + (Quaternion.AngleAxis((j - 2) * 18f, Vector3.up) * f + Vector3.up * Random.Range(-0.15f, 0.25f)).normalized * reach;
                        MC_FxPlus.Beam(new[] { o, end }, blood, 0.07f, 0.4f, 0.7f);
                        MC_FxPlus.Beam(new[] { o, end }, Color.white, 0.02f, 0.2f, 0.7f);
                        // Every beam tests every target within 0.7 of its segment. A foe crossed
                        // by several beams or orbs takes c.amount from each.
                        foreach (var e in targets)
                            if (MC_PFx.Alive(e) && MC_AnimeKit.SegDist(e.mainRig.position, o, end) <= 0.7f)
                            { MC_AnimeKit.Hurt(c, e, c.amount, MC_AnimeKit.Flat(end - o) * 3f, 1f);
                                MC_FxPlus.Streaks(e.mainRig.position, blood, 8, 6f, 0.3f, 0.05f, 1.5f); }
                    }
                }
                // The closing shockwave at the feet spreads out to reach.
                MC_FxPlus.Shockwave(c.Feet, 0.5f, reach, blood, 0.45f);
            }

            // Rika: a pale giant with a grin and pink eyes, a quadruped at each side
            internal static GameObject RikaModel(float size, float life)
            {
                // All parts go under this root's transform, so the offsets below are local and
                // still unscaled.
                var root = Root("MC_JJBRika", Vector3.zero, Quaternion.identity, life);
                Transform t = root.transform;
                var hair = new Color(0.82f, 0.8f, 0.86f);
                Part(t, PrimitiveType.Sphere, hair, new Vector3(0f, 2.2f, 0f), new Vector3(2.2f, CrossMax, 1.8f));
                Part(t, PrimitiveType.Sphere, hair, new Vector3(0f, 3.8f, 0.4f), new Vector3(1.7f, 1.6f, 1.6f));
                // A dark slab on the front of the head forms the mouth, with six white teeth set
                // just in front of it.
                Part(t, PrimitiveType.Cube, new Color(0.12f, 0.02f, 0.05f), new Vector3(0f, 3.45f, 1.15f), new Vector3(1.1f, 0.35f, 0.2f));
                // The teeth step 0.18 apart, from x=-0.45 to x=0.45.
                for (int i = 0; i < 6; i++) Part(t, PrimitiveType.Cube, Color.white, new Vector3(-0.45f + i * 0.18f, 3.6f, 1.22f), new Vector3(0.08f, 0.14f, 0.06f));
                // Dark sockets sit at z 1.05; the pink eyes sit slightly further out at z 1.2, so
                // they show in front of the sockets.
                Part(t, PrimitiveType.Sphere, Ink, new Vector3(-0.4f, 4.1f, 1.05f), Vector3.one * 0.3f);
                Part(t, PrimitiveType.Sphere, Ink, new Vector3(0.4f, 4.1f, 1.05f), Vector3.one * 0.3f);
                Eye(t, new Vector3(-0.4f, 4.1f, 1.2f), 0.08f, new Color(1f, 0.5f, 0.9f), life);
                Eye(t, new Vector3(0.4f, 4.1f, 1.2f), 0.08f, new Color(1f, 0.5f, 0.9f), life);
                // s takes only -1 and 1, which mirrors the arm and the quadruped on each side.
                for (int s = -1; s <= 1; s += 2) {
                    // The capsule is tipped 60° forward, and its roll is mirrored by s.
                    Part(t, PrimitiveType.Capsule, hair, new Vector3(s * 1.5f, CrossMax, 0.9f), new Vector3(0.5f, 1.1f, 0.5f), new Vector3(60f, 0f, s * -20f));
                    // quadruped: torso + four legs
                    var body = Part(t, PrimitiveType.Sphere, hair, new Vector3(s * 1.7f, 2.2f, 2f), new Vector3(0.8f, 0.5f, 0.9f));
                    // The legs are parented to the torso sphere, so their offsets and sizes are
                    // scaled by its 0.8×0.5×0.9.
                    for (int l = 0; l < 4; l++) Part(body.transform, PrimitiveType.Cube, hair, new Vector3(-0.35f + l * 0.23f, -0.1f, 0.6f), new Vector3(0.12f, 0.15f, 0.6f), new Vector3(20f, 0f, 0f));
                }
                // Scaling the root after building lets the whole figure scale as one: 0.9 in Rika
                // and 1 in PureLove.
                t.localScale = Vector3.one * size;
                return root;
            }

            internal static IEnumerator Rika(MC_AbilityCtx c)
            {
                Color love = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.95f));
                // Rika stands on the ground 1.6 units behind the caster.
                Vector3 stand = MC_PFx.Ground(c.Pos - c.Forward * 1.6f);
                MC_HeroFx.Say(c.data, "Rika.", love, 0.9f, 1.2f);
                MC_SeriesLook.InkPuddle(stand, 4f, 2f);
                // The model is given a 3 s lifetime.
                var rika = RikaModel(0.9f, 3f);
                rika.transform.rotation = Quaternion.LookRotation(c.Forward);
                // The rise is awaited and takes at least 0.2 s.
                yield return Emerge(rika.transform, stand, 4f, Mathf.Max(0.2f, MC_AnimeKit.Charge(c, 0.5f)));
                // If Ok(c) fails after the rise, Rika melts away with no knockback and no summon.
                if (!Ok(c)) { Melt(rika, 3f); yield break; }
                Vector3 chest = stand + Vector3.up * 3.1f + c.Forward * 1f;
                MC_Waves.Ring(chest, 8f, 0.6f, 0.15f);
                MC_FxRework.Ring(chest, c.Forward, love, 0.4f, 4f, 0.5f);
                MC_FxRework.Ring(chest, c.Forward, Color.white, 0.3f, 2.5f, 0.4f);
                MC_FxPlus.Shockwave(c.Feet, 0.5f, 6f, love, 0.6f);
                MC_CamShake.Shake(0.35f, 0.5f);
                // Foes within 6 units are pushed outward by 9 and upward by 3. They take no damage
                // here.
                foreach (var e in MC_AnimeKit.Foes(c, c.Pos, 6f))
                    MC_UnitOps.Impulse(e, MC_AnimeKit.Flat(e.mainRig.position - c.Pos) * 9f + Vector3.up * 3f);
                // At least one unit is summoned 2 units ahead; the amount passed is clamped to
                // 5–300, so 500 becomes 300.
                SummonHere(c, Mathf.Max(1, c.count), c.Pos + c.Forward * 2f, Mathf.Clamp(c.amount, 5f, 300f), love, null);
                // Rika stays for 0.8 s after the summon before melting.
                yield return Wait(0.8f);
                Melt(rika, 3f);
            }

            internal static IEnumerator PureLove(MC_AbilityCtx c)
            {
                Color love = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.95f));
                // The target search reaches 10 units beyond the radius, and AimDir turns the
                // result into the beam direction.
                var tg = MC_AnimeKit.Target(c, c.radius + 10f);
                Vector3 d = MC_AnimeKit.AimDir(c, tg);
                // The beam is held for at least 0.2 s.
                float hold = Mathf.Max(0.2f, c.duration);
                float cw = MC_AnimeKit.Charge(c, 0.9f);
                Vector3 stand = MC_PFx.Ground(c.Pos - d * 1.8f);
                MC_HeroFx.Say(c.data, "I love you, Rika.", love, 0.85f, 1.4f);
                // The model lives for charge + hold + 2 s, so it outlasts the beam: with a charge
                // of 0.9 and a hold of 1 it lives 3.9 s.
                var rika = RikaModel(1f, cw + hold + 2f);
                rika.transform.rotation = Quaternion.LookRotation(d);
                // The rise runs as its own coroutine on MC_Redo.R and is not awaited, so the beam
                // charges while Rika rises.
                MC_Redo.R.StartCoroutine(Emerge(rika.transform, stand, 4f, 0.35f));
                // The halo lasts the charge and the hold plus 0.6 s and is ended early once the
                // beam returns.
                MC_FxAnim halo = MC_FxPlus.GlowPiece(stand + Vector3.up * 3f, new Color(0.95f, 0.85f, 1f, 0.7f), 8f, cw + hold + 0.6f, false);
                halo.pulse = 0.3f;
                MC_FxSwirl.Make((Transform)null, love, 3.5f, 1f, cw + 0.2f, 6, 200f, c.Pos + d * 1f + Vector3.up * 0.4f);
                MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.8f, 0.75f, 0.9f, 0.6f), cw + hold, 25f, 1.5f, 2f);
                // The beam is awaited: it is at least 5 long and 3.4 wide, deals c.amount, and
                // uses the charge and hold from above.
                yield return MC_AnimeKit.Beam(c, d, Mathf.Max(5f, c.radius), 3.4f, c.amount, cw, hold, love, 30f);
                End(halo, 0.3f);
                // The trench runs from 2 units ahead of the caster to the far end of the beam.
                MC_HeroFx.Trench(c.Pos + d * 2f, c.Pos + d * Mathf.Max(5f, c.radius), 2.2f, new Color(love.r, love.g, love.b, 0.6f));
                yield return Wait(0.4f); Melt(rika, 3f);
            }

            // Maximum Uzumaki: one vortex charges at the hand, a black hole down the aim
            internal static IEnumerator Uzumaki(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.35f, 0.15f, 0.5f));
                int spirits = Mathf.Clamp(c.count, 1, 20);
                float dmg = c.amount * spirits;   // total vortex damage = per spirit x count
                MC_HeroFx.Say(c.data, "Maximum: Uzumaki.", col, 0.9f, 1.4f);
                // The charge lasts at least 0.3 s, and Root covers it plus 1 s.
                float cw = Mathf.Max(0.3f, MC_AnimeKit.Charge(c, 1f));
                MC_AnimeKit.Root(c, cw + 1f);
                Vector3 h = Hand(c, 0.8f);
                var wisps = new List<GameObject>();
                var starts = new List<Vector3>();
                // At most 10 wisps are shown, but up to 20 spirits still scale the damage, the
                // vortex size and the beam width.
                int count = Mathf.Min(spirits, 10);
                // The wisps start on a ring of radius 4 around the caster, evenly spaced: 36°
                // apart when there are 10.
                for (int i = 0; i < count; i++) { Vector3 st = MC_PFx.Ground(c.Pos + Quaternion.AngleAxis(i * 360f / count, Vector3.up) * Vector3.forward * 4f);
                    MC_SeriesLook.InkPuddle(st, 1.2f, cw);
                    GameObject w = MC_Vfx.Orb(new Color(0.15f, 0.05f, 0.2f), 0.4f, true);
                    // Each wisp is destroyed after charge + 1 s regardless, in case the loop below
                    // ends early.
                    UnityEngine.Object.Destroy(w, cw + 1f);
                    wisps.Add(w); starts.Add(st); }
                var parts = new List<MC_FxAnim>();
                // BlueOrb fills parts with its pieces, which are ended after the charge.
                GameObject vortex = BlueOrb(h, col, 0.3f, cw + 0.1f, parts);
                for (float t0 = Time.time; Time.time < t0 + cw && Ok(c); ) {
                    float f = (Time.time - t0) / cw;
                    h = Hand(c, 0.8f);   // the vortex tracks the hand
                    // The vortex scale grows from 1 to 2 + 0.1*spirits over the charge: with 10
                    // spirits it ends at 3.
                    if (vortex != null) { vortex.transform.position = h; vortex.transform.localScale = Vector3.one * (1f + f * (1f + spirits * 0.1f)); }
                    // spirits rise from the ink puddles around the caster and swirl inward
                    for (int i = 0; i < wisps.Count; i++)
                        if (wisps[i] != null) wisps[i].transform.position = Vector3.Lerp(starts[i] + Vector3.up * 0.5f, h,
                            f) + Quaternion.AngleAxis(f * 720f + i * 360f / wisps.Count, Vector3.up) * Vector3.forward * Mathf.Lerp(4f, 0.2f, f) * (1f - f);
                    // Each wisp moves from above its puddle toward the hand while circling two
                    // full turns. Its offset radius is lerp(4, 0.2, f)*(1-f), which reaches 0 at
                    // f=1, so every wisp ends at the hand.
                    yield return null;
                }
                // Cleanup runs whether the loop ended because the time ran out or because Ok(c)
                // failed.
                foreach (var w in wisps) Kill(w);
                foreach (MC_FxAnim p in parts) End(p, 0.05f);
                Kill(vortex);
                if (!Ok(c)) yield break;
                // The target is chosen again after the charge, so the aim follows where the foe is
                // now.
                var tg = MC_AnimeKit.Target(c, c.radius + 10f);
                Vector3 d = MC_AnimeKit.AimDir(c, tg);
                float len = Mathf.Max(5f, c.radius);
                h = Hand(c, 0.8f);
                Vector3 rt = Vector3.Cross(Vector3.up, d), up = Vector3.Cross(d, rt);
                // the black hole: a knotted darkness spiralling down the aim
                for (int i = 0; i < 3; i++) {
                    // Each strand has 24 points and makes four full turns (1440°) along the
                    // length. The three strands are offset by 120°, and their radius is 1.2 +
                    // 0.05*spirits, reaching 2.2 at 20 spirits.
                    var sp = new Vector3[24];
                    for (int k = 0; k < sp.Length; k++) { float x = k / (float)(sp.Length - 1);
                        float a = (x * 1440f + i * 120f) * Mathf.Deg2Rad;
                        sp[k] = h + d * x * len + (rt * Mathf.Cos(a) + up * Mathf.Sin(a)) * (1.2f + spirits * 0.05f); }
                    // The first strand is near-black; the other two use the ability color.
                    MC_FxPlus.Beam(sp, i == 0 ? new Color(0.05f, 0f, 0.08f, 0.9f) : col, 0.25f, 1f, 0.7f);
                }
                MC_FxPlus.Glow(h, Color.white, 3f, 0.2f, true);
                // The following beam has no charge and holds 0.8 s. Its width is 1.6 +
                // 0.15*spirits capped at 4, so 10 spirits give 3.1 and 20 give 4. It deals the
                // summed damage.
                MC_CamShake.Shake(0.3f, 0.5f);
                // the beam widens with the spirit count
                yield return MC_AnimeKit.Beam(c, d, len, Mathf.Clamp(1.6f + spirits * 0.15f, 1.6f, 4f), dmg, 0f, 0.8f, col, 18f);
            }

            internal static IEnumerator Meteor(MC_AbilityCtx c)
            {
                Color fire = MC_AnimeKit.Col(c, new Color(1f, 0.45f, 0.1f));
                // The target search reaches 50 units; with no target the impact point is 10 units
                // ahead.
                var tg = MC_AnimeKit.Target(c, 50f);
                float r = Mathf.Max(2f, c.radius);
                Vector3 at = MC_PFx.Ground(tg != null ? tg.mainRig.position : c.Pos + c.Forward * 10f);
                MC_HeroFx.Say(c.data, "Maximum: Meteor.", fire, 1f, 1.5f);
                // The rock size is r*0.9 clamped to 2.5–9, so r 2 gives 2.5.
                float size = Mathf.Clamp(r * 0.9f, 2.5f, 9f);
                // The rock starts 40 units up, shifted sideways by a flattened random vector
                // scaled by 8.
                Vector3 sky = at + Vector3.up * 40f + MC_AnimeKit.Flat(Random.onUnitSphere) * 8f;
                GameObject rock = MC_Rocks.Make(sky, size, fire);
                // The rock is destroyed after 5 s regardless, which also ends the fall loop if the
                // fall outlasts it.
                UnityEngine.Object.Destroy(rock, 5f);
                MC_FxPlus.Flames(rock.transform, fire, 2.5f, 160f, size * 0.8f, size * 0.5f, size * 0.7f);
                MC_FxPlus.Puffs(rock.transform, new Color(0.2f, 0.18f, 0.16f, 0.8f), 2.5f, 40f, size, 0.2f);
                MC_Vfx.Trail(rock.transform, fire, size, 0.6f, 2.5f);
                MC_FxAnim heat = Held(rock.transform, sky, new Color(1f, 0.55f, 0.2f, 0.6f), size * 2.5f, 3f, false);
                MC_FxAnim warn = MC_FxPlus.GroundGlow(null, at, new Color(1f, 0.2f, 0.05f, 0.5f), r * 2f, 2.5f);
                // The fall takes at least 0.5 s.
                float fall = Mathf.Max(0.5f, MC_AnimeKit.Charge(c, 1f));
                for (float t0 = Time.time; Time.time < t0 + fall && rock != null; ) {
                    float f = (Time.time - t0) / fall;
                    // During the first 60% of the fall the impact point eases toward a living
                    // target's ground position; after that it stays fixed.
                    if (f < 0.6f && tg != null && MC_PFx.Alive(tg)) at = Vector3.Lerp(at, MC_PFx.Ground(tg.mainRig.position),
                        Time.deltaTime * 6f);
                    if (warn != null) warn.transform.position = at + Vector3.up * 0.05f;
                    // Using f*f makes the rock speed up as it falls, and it stops 0.3*size above
                    // the ground.
                    rock.transform.position = Vector3.Lerp(sky, at + Vector3.up * size * 0.3f, f * f);
                    rock.transform.Rotate(new Vector3(40f, 25f, 10f) * Time.deltaTime);
                    yield return null;
                }
                End(warn, 0.1f); End(heat, 0.1f); Kill(rock);
                MC_FxPlus.Glow(at + Vector3.up, Color.white, r * 2f, 0.25f, true);
                MC_FxPlus.Eruption(at, fire, Mathf.Clamp(r / 2.5f, 1f, 4f), true);
                MC_Fx3.Fireball(at + Vector3.up, r, fire);
                MC_FxPlus.Pillar(at, fire, r * 0.5f, 15f, 1f);
                MC_FxPlus.Shockwave(at, 0.5f, r * 1.8f, fire, 0.8f);
                MC_Redo.Debris(at, fire, Mathf.Clamp(r * 0.5f, 1.5f, 4f));
                MC_HeroFx.Crater(at, r * 0.6f, new Color(1f, 0.4f, 0.1f, 0.7f), 10f);
                MC_Feel.Scar(at, r * 0.8f, MC_Element.Fire);
                MC_Feel.Embers(at, r * 1.2f, 3f);
                MC_Feel.PlayBass(at);
                foreach (var e in MC_AnimeKit.Foes(c, at, r))
                { float f = 1f - 0.5f * Mathf.Clamp01((e.mainRig.position - at).magnitude / r);
                    // Damage falls off from full at the center to half at the edge: a foe at r/2
                    // gets f = 0.75 of c.amount. Knockback points away from the impact point.
                    MC_AnimeKit.Hurt(c, e, c.amount * f, MC_AnimeKit.Flat(e.mainRig.position - at) * 14f, 8f);
                    // The burn lasts at least 0.5 s.
                    MC_AnimeKit.Burn(c, e, 25f, Mathf.Max(0.5f, c.duration)); }
                MC_HeroFx.ImpactFrame(at + Vector3.up, fire, 1.1f);
                MC_CamShake.Shake(0.7f, 0.7f);
                MC_Vfx.HitStop(0.12f);
            }

            // soul body: a soul passive on the caster, marked by a ghost, a ring and a "SOUL" tag
            internal static void SoulBody(MC_AbilityCtx c)
            {
                // The ghost, ring, tag and watcher only appear when Ensure returns a passive and
                // the context has a unit.
                if (MC_HeroPassive.Ensure(c, MC_HeroPassive.Kind.SoulBody, Soul) == null || c.unit == null) return;
                MC_FxPlus.GhostUnit(c.unit, Vector3.up * 0.4f, new Color(Soul.r, Soul.g, Soul.b, 0.6f), 0.8f);
                MC_FxPlus.Glow(c.Pos, Soul, 2.5f, 0.5f, false);
                MC_FxRework.Ring(c.Pos, Vector3.up, Soul, 0.3f, 1.6f, 0.5f);
                MC_FloatText.Show(c.data.mainRig.transform, "SOUL", Soul);
                // Reshape runs on its own coroutine, so SoulBody returns at once.
                MC_Redo.R.StartCoroutine(Reshape(c));
            }
            // the body jiggles whenever it takes a hit, at most every half second
            private static IEnumerator Reshape(MC_AbilityCtx c)
            {
                // last holds the previous health sample; next is the earliest time another
                // reaction may fire.
                float last = c.data.health, next = 0f;
                // body is only used to keep the loop running while the unit's transform exists.
                Transform body = c.unit != null ? c.unit.transform : null;
                while (Ok(c) && body != null)
                {
                    // A reaction needs a drop of more than 1 health since the last sample and the
                    // half-second cooldown to have passed.
                    if (c.data.health < last - 1f && Time.time >= next)
                    { next = Time.time + 0.5f;
                        MC_FxRework.Ring(c.Pos, Vector3.up, new Color(Soul.r, Soul.g, Soul.b, 0.6f), 0.5f, 1.3f, 0.3f);
                        MC_FxPlus.Streaks(c.Pos, Soul, 8, 2f, 0.4f, 0.07f, 0);
                        // After the 0.35 s wait, last is reset to the current health, so damage
                        // taken during the wait becomes the new baseline and does not trigger
                        // another reaction.
                        MC_Reshape.Jiggle(c.data, 0.22f, 0.5f); yield return Wait(0.35f); }
                    last = c.data.health;
                    // Health is sampled every 0.1 s.
                    yield return Wait(0.1f);
                }
            }
            private static IEnumerator Squash(Transform t, float secs)
            {
                // The starting scale is restored at the end, or when the time runs out.
                Vector3 baseScale = t.localScale;
                float t0 = Time.time;
                while (t != null && Time.time < t0 + secs)
                {
                    float x = (Time.time - t0) / secs;
                    // q traces three decaying half-waves: at x=1/6, q = 0.25*(5/6) ≈ 0.21, so x
                    // and z grow about 21% while y shrinks as much.
                    float q = Mathf.Sin(x * Mathf.PI * 3f) * (1f - x) * 0.25f;
                    t.localScale = new Vector3(baseScale.x * (1f + q), baseScale.y * (1f - q), baseScale.z * (1f + q));
                    yield return null;
                }
                if (t != null) t.localScale = baseScale;
            }

            internal static GameObject FleshLump(float size, float life)
            {
                var root = Root("MC_JJBFlesh", Vector3.zero, Quaternion.identity, life);
                Transform t = root.transform;
                // Five blobs sit at random points within 0.35 of the origin, with y made
                // non-negative plus 0.3 so they rest above it. Each blends Flesh toward a greyer
                // pink by a random amount.
                for (int i = 0; i < 5; i++) { Vector3 p = Random.insideUnitSphere * 0.35f; p.y = Mathf.Abs(p.y) + 0.3f;
                    Part(t, PrimitiveType.Sphere, Color.Lerp(Flesh, new Color(0.6f, 0.4f, 0.42f), Random.value),
                        p, Vector3.one * Random.Range(0.45f, 0.75f)); }
                // Three capsules stick out along random upward directions; FromToRotation turns
                // each capsule's long axis onto its direction.
                for (int i = 0; i < 3; i++) { Vector3 dir = Random.onUnitSphere; dir.y = Mathf.Abs(dir.y);
                    Part(t, PrimitiveType.Capsule, Flesh, dir * 0.5f + Vector3.up * 0.4f, new Vector3(0.1f, 0.3f, 0.1f),
                        Quaternion.FromToRotation(Vector3.up, dir).eulerAngles); }
                // Two small dark dots sit on the front of the lump.
                Part(t, PrimitiveType.Sphere, Ink, new Vector3(0.1f, 0.75f, 0.32f), Vector3.one * 0.1f);
                Part(t, PrimitiveType.Sphere, Ink, new Vector3(-0.12f, 0.6f, 0.36f), Vector3.one * 0.08f);
                // Scaling comes after building so the whole lump scales together.
                t.localScale = Vector3.one * size;
                return root;
            }
        }

    }
}
