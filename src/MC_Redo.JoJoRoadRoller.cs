/*
 * Four ability coroutines (road roller drop, delayed bomb, area rewind, gem barrage) plus the
 * helpers that build their props and ground marks. Each of the four reads its tuning from the
 * context and id, calls Pre for a preset and colour and Call for the summoned figure, then yields
 * across frames so every stage plays out over time instead of in one frame. Damage, buffs and
 * state writes happen between those yields, so any unit may have died or been destroyed by the
 * next step; most stages re-check liveness and null before touching it. Side animations such as
 * the post-effect fade and the clock hands run as separate coroutines started alongside the main
 * one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace GarneNo {

public static partial class MC_Redo {
    private static partial class JoJo {
        internal static IEnumerator Roller(MC_AbilityCtx c, string id) {
            var tgt = MC_AnimeKit.Target(c, 40f);
            var preset = Pre(c, id, 2);
            var col = preset.Colour;
            // Prop size follows the radius: 3.5 gives 1, 7 gives 2, 14 or more caps at 3, and 1
            // floors at 0.7.
            var scale = Mathf.Clamp(c.radius / 3.5f, 0.7f, 3f);
            var drop = Mathf.Max(8f, F(c, id, "o2"));
            // Fall time is sqrt(2h/g) with g = 45, clamped to 0.5–1.4 s; drop 8 gives about 0.6 s,
            // 20 gives about 0.94 s, and 45 or more hits the 1.4 cap.
            var fall = Mathf.Clamp(Mathf.Sqrt(2f * drop / 45f), 0.5f, 1.4f);
            // Jotaro jumps in after it; it falls ON НИХ, by its own momentum.
            var drift = tgt != null
                ? Flat(tgt.mainRig.velocity) * tgt.mainRig.velocity.magnitude is var mom
                    ? Vector3.ClampMagnitude(mom, 6f) * fall * 0.7f
                    : Vector3.zero
                : Vector3.zero;
            // The landing point leads a moving target by its flattened velocity times its speed,
            // capped at 6 and scaled by fall*0.7; with no target it lands 6 units ahead of the
            // caster.
            var land = MC_PFx.Ground(tgt != null ? tgt.mainRig.position + drift : c.Pos + c.Forward * 6f);
            // The hit count sets the length of the riding loop below (0.055 s per hit) and the
            // crush stun; it is clamped to 0–60.
            int hits = Mathf.Clamp(Mathf.RoundToInt(F(c, id, "o1")), 0, 60);

            if (B(c, id, "t2")) {
                MC_Banner.Show("ZA WARUDO!", col);
                var look = MC_PostFx.Make("Roller", -85f, new Color(0.9f, 0.88f, 1f),
                    15f, 0.3f, Color.black, 0.1f, 0.15f);
                // Time stops for the foes under it, by their own ability vocabulary.
                foreach (var f in MC_AnimeKit.Foes(c, land, c.radius + 4f)) {
                    // The stop buff lasts fall + 0.8 s, so it runs past the impact; the post
                    // effect ends 0.1 s sooner, at fall + 0.7.
                    MC_TimedBuff.For(f)?.Set("mc_roller_stop", 0.02f, -0.95f, 0f, fall + 0.8f);
                }
                R.StartCoroutine(EndLook(look, fall + 0.7f));
            }

            // Jotaro in the sky while it falls — the crane shot.
            var s = Call(c, preset, 1.2f, fall + hits * 0.055f + 2.5f);
            if (MC_PFx.Alive(c.data)) {
                MC_UnitOps.Impulse(c.data, Vector3.up * 9f);
                Streak(c.Pos, c.Pos + Vector3.up * 4f, col, 0.5f);
            }
            if (B(c, id, "t3")) MC_Banner.Show("ROAD ROLLER DA!", new Color(1f, 0.85f, 0.15f));

            // back points from the caster toward the landing point; start sits drop above land and
            // drop*0.35 back toward the caster, so the roller comes in on a slant.
            var back = Flat(land - c.Pos);
            var roller = BuildRoller(scale);
            var start = land + Vector3.up * drop - back * drop * 0.35f;
            var top = land + Vector3.up * 1.2f * scale;
            roller.transform.position = start;
            // The roller starts nose down 35° with a random roll of up to 20° and settles to an 8°
            // tilt on landing.
            var rot0 = Quaternion.LookRotation(back) * Quaternion.Euler(-35f, 0f, Random.Range(-20f, 20f));
            var rot1 = Quaternion.LookRotation(back) * Quaternion.Euler(8f, 0f, 0f);
            roller.transform.rotation = rot0;
            var shadow = MC_FxPlus.GroundGlow(null, land, new Color(0f, 0f, 0f, 0.65f),
                4f * scale, fall + 3f);
            MC_FxPlus.ShockwavePiece(land, c.radius, c.radius * 0.95f,
                new Color(col.r, col.g, col.b, 0.6f), fall).spin = 90f;
            float t0 = Time.time;
            // p runs 0 to 1 over the fall; p*p eases the position in like a gravity drop, while
            // the rotation turns linearly and the shadow grows from 1.5 to 4.5 times scale.
            while (Time.time < t0 + fall && roller != null) {
                float p = (Time.time - t0) / fall;
                roller.transform.position = Vector3.Lerp(start, top, p * p);
                roller.transform.rotation = Quaternion.Slerp(rot0, rot1, p);
                if (shadow != null) shadow.transform.localScale = Vector3.one * Mathf.Lerp(1.5f, 4.5f, p) * scale;
                if (s != null) s.Anchor(roller.transform.position + Vector3.up * 1.6f * scale, land);
                yield return null;
            }
            // If the roller object was destroyed during the fall, the whole ability stops here and
            // no impact damage or riding follows.
            if (roller == null) yield break;
            // Snapping to the end pose covers the last frame, which the loop may leave short of p
            // = 1.
            roller.transform.position = top;
            roller.transform.rotation = rot1;
            MC_HeroFx.ImpactFrame(land + Vector3.up, col, 1.2f);
            Impact(land + Vector3.up * 0.5f, new Color(0.85f, 0.75f, 0.55f), 2.5f * scale, ImpactStyle.Ground);
            Debris(land, col, 2f * scale);
            MC_Vfx.Crater(land, c.radius * 0.8f);
            Shockwave(land, new Color(0.75f, 0.65f, 0.5f), c.radius * 1.8f, 0.6f);
            MC_CamShake.Shake(0.45f, 0.5f);
            MC_CamShake.FovPunch(8f, 0.35f);
            MC_Feel.PlayBass(land);
            // Crush stun lasts as long as the riding loop plus 0.8 s; 20 hits give 20*0.055 + 0.8
            // = 1.9 s.
            var stun = hits * 0.055f + 0.8f;
            foreach (var f in MC_AnimeKit.Foes(c, land, c.radius))
            {
                // Full damage with knockback straight outward from the landing point, 5 per unit
                // of flattened direction.
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - land) * 5f, 1f);
                MC_TimedBuff.For(f)?.Set("mc_crushed", 0.05f, -0.8f, 0f, stun);
            }
            // Jotaro UP ON TOP of it — the summon arm becomes his ride — and
            // the RIDING is the punching: arms shoot out of the deck, again
            // and again, like the manga's worst hour.
            var deck = top + Vector3.up * 1.3f * scale;
            if (MC_PFx.Alive(c.data)) {
                // The teleport takes an offset, so subtracting the current position puts the
                // caster 0.6 above the deck; the upright hold lasts the stun plus 0.5 s.
                MC_UnitOps.Teleport(c.data, deck + Vector3.up * 0.6f - c.data.mainRig.position);
                MC_StayUpright.For(c.data, stun + 0.5f);
            }
            var ghost = col;
            ghost.a = 0.55f;
            // The loop stops early when the caster dies or the roller is gone, so fewer than hits
            // rounds may land.
            for (int i = 0; i < hits && MC_PFx.Alive(c.data) && roller != null; i++) {
                var from = deck + Vector3.up * 1.3f;
                if (s != null) {
                    s.Anchor(deck + Vector3.up * 0.4f - back * 0.3f, deck + back);
                    // i % 2 alternates the two fists each round.
                    s.Punch(deck + Rnd(0.6f), i % 2, 0.05f);
                    from = s.transform.position + Vector3.up * 0.6f * s.size;
                }
                for (int g = 0; g < 4; g++) MC_Stands.Ghost( // afterimage ride
                    Vector3.Lerp(from, deck + Rnd(0.8f), Random.Range(0.5f, 1f)),
                    Quaternion.identity, ghost, 0.22f, 0.09f);
                MC_FxPlus.Glow(deck + Rnd(0.6f), Color.white, 0.9f, 0.08f);
                // The arm doesn't wind up, it's ALREADY there between hits:
                roller.transform.position = top + Vector3.down *
                    Mathf.Min(0.6f, i * 0.012f) * scale + Rnd(0.07f); // sinks a little as the flattened tarp wears thin
                // A cry appears on rounds 0, 3, 6 and so on; the small shake and shockwave below
                // fire on rounds 0, 5, 10 and so on.
                if (i % 3 == 0) MC_Stands.Cry(deck + Vector3.up * Random.Range(1f, 2.2f) + Rnd(1.2f),
                    preset.Cry, col, Random.Range(0.8f, 1.3f));
                if (i % 5 == 0) {
                    MC_CamShake.Shake(0.08f, 0.08f);
                    MC_FxPlus.Shockwave(land, 0.5f, c.radius * 0.8f, new Color(0.7f, 0.6f, 0.45f, 0.5f), 0.3f);
                }
                // Each round re-scans foes in 0.8 of the radius and deals 8% of amount with no
                // knockback; 20 rounds add 1.6 times amount on top of the impact hit.
                foreach (var f in MC_AnimeKit.Foes(c, land, c.radius * 0.8f))
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.08f, Vector3.zero, 0f);
                yield return new WaitForSeconds(0.055f);
            }
            if (s != null) s.Dismiss(); // the shooting ends; the steamroller remains

            // THEN he unrolls it: metal under stone, everything loose goes UP.
            bool toss = B(c, id, "t1");
            if (toss) {
                // The explosion reaches 1.2 times the radius with a force of 800 and kicks the
                // caster up and back toward their side.
                MC_AnimeKit.Explode(c, land + Vector3.up, F(c, id, "o3"), c.radius * 1.2f, 800f);
                Impact(land + Vector3.up, new Color(1f, 0.55f, 0.15f), 3f * scale, ImpactStyle.Blast);
                MC_CamShake.Shake(0.35f, 0.4f);
                if (MC_PFx.Alive(c.data)) MC_UnitOps.Impulse(c.data, Vector3.up * 8f - back * 4f);
            }
            // With the toss the roller and shadow vanish almost at once; otherwise they linger 2
            // s.
            if (roller != null) UnityEngine.Object.Destroy(roller, toss ? 0.05f : 2f);
            if (shadow != null) UnityEngine.Object.Destroy(shadow.gameObject, toss ? 0.05f : 2f);
        }

        /// <summary>
        /// The null check covers a post effect destroyed before the wait ends; End fades it over
        /// 0.3 s.
        /// </summary>
        private static IEnumerator EndLook(MC_PostFx look, float after) {
            yield return new WaitForSeconds(after);
            if (look != null) look.End(0.3f);
        }

        // Yellow body on a steel drum.
        private static GameObject BuildRoller(float s) {
            // Every offset and size is multiplied by s, so the whole model scales uniformly about
            // the root.
            var root = new GameObject("MC_RoadRoller");
            var t = root.transform;
            var yellow = new Color(0.95f, 0.78f, 0.1f, 1f);
            var dark = new Color(0.12f, 0.12f, 0.13f, 1f);
            var mat = MC_Stands.Solid;
            MC_Stands.Part(t, MC_Stands.Cube, mat, yellow, new Vector3(0f, 0.2f, -0.6f) * s, new Vector3(2.2f, 1.3f, 2.8f) * s, default, true); // engine block
            MC_Stands.Part(t, MC_Stands.Cube, mat, yellow, new Vector3(0f, 1.25f, -1.1f) * s, new Vector3(1.6f, 1.1f, 1.4f) * s, default, true); // cab
            MC_Stands.Part(t, MC_Stands.Cube, mat, new Color(0.25f, 0.35f, 0.45f, 1f), new Vector3(0f, 1.3f, -0.38f) * s, new Vector3(1.3f, 0.7f, 0.05f) * s, default, true); // cab glass
            MC_Stands.Part(t, MC_Stands.Cube, mat, dark, new Vector3(0f, 0.75f, 0.85f) * s, new Vector3(2.3f, 0.25f, 0.25f) * s, default, true); // fender
            MC_Stands.Part(t, MC_Stands.Cube, mat, dark, new Vector3(0f, -0.4f, -1.6f) * s, new Vector3(2.4f, 0.8f, 0.8f) * s, default, true); // exhaust stack
            var drum = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The cylinder primitive comes with a collider; it is destroyed (Unity removes it at
            // the end of the frame) so the drum is visual only.
            UnityEngine.Object.Destroy(drum.GetComponent<Collider>());
            drum.transform.SetParent(t, false);
            drum.transform.localPosition = new Vector3(0f, -0.1f, 1.4f) * s;
            // Rolling 90° about z lays the cylinder on its side, so its axis runs across the body
            // like a drum.
            drum.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            drum.transform.localScale = new Vector3(1.6f, 1.15f, 1.6f) * s;
            var dr = drum.GetComponent<MeshRenderer>();
            dr.sharedMaterial = mat;
            // The property block tints this renderer grey while the shared material stays
            // unchanged for the other parts.
            var dprops = new MaterialPropertyBlock();
            dprops.SetColor("_Color", new Color(0.55f, 0.56f, 0.58f, 1f));
            dr.SetPropertyBlock(dprops);
            return root;
        }

        // ====================== KILLER QUEEN ======================
        internal static IEnumerator KillerQueen(MC_AbilityCtx c, string id) {
            // Search range is radius + 6, but never below 3.
            var t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius + 6f));
            var p = Pre(c, id, 6);
            var col = p.Colour;
            // Pretty faces AROUND it first.
            int bb = Mathf.Clamp(Mathf.RoundToInt(F(c, id, "o2")), 0, 6);
            // These spawn before the target check, so they appear even when there is no target;
            // the count is clamped to 0–6.
            for (int i = 0; i < bb; i++) MC_HeartAttack.Make(c, c.Pos + Rnd(1.2f), c.amount * 0.6f);
            if (t == null || t.unit == null) yield break;
            var s = Call(c, p, 1f, 1.4f);
            var at = t.mainRig.position;
            var dir = Flat(at - c.Pos);
            if (s != null) s.Anchor(at - dir * 1.1f, at);
            Streak(c.Pos + Vector3.up * 0.5f, at - dir * 1.1f, col, 0.5f);
            // After the wait the target may be dead or gone, so liveness is re-checked and its
            // position re-read before the mark lands.
            yield return Wait(c, 0.18f);
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            at = t.mainRig.position;
            if (s != null) s.Punch(at, 1, 0.2f);
            MC_FxPlus.Glow(at, col, CrossMax, 0.3f);
            MC_FxPlus.Glow(at, Color.white, 1.2f, 0.12f);
            MC_FxRework.Ring(at, dir, col, 0.2f, 1.8f, 0.35f);
            MC_Stands.Cry(at + Vector3.up * 1.5f, "SHIAA!", col, 1.1f);

            // Destroy is deferred to the end of the frame, so the old component still exists while
            // the new one is added.
            var old = t.unit.GetComponent<MC_KQBomb>();
            if (old != null) UnityEngine.Object.Destroy(old); // ONE button at a time — you can't have two deaths
            var bomb = t.unit.gameObject.AddComponent<MC_KQBomb>();
            // Radius is at least 1, fuse at least 0.5 s and the self multiplier at least 1, so
            // zero or negative settings still give a working bomb.
            var r = Mathf.Max(1f, c.radius);
            var fuse = Mathf.Max(0.5f, c.duration);
            bomb.owner = c.data; bomb.data = t; bomb.ctx = c;
            bomb.until = Time.time + fuse; bomb.damage = c.amount;
            bomb.selfMult = Mathf.Max(1f, F(c, id, "o1"));
            bomb.radius = r; bomb.onTouch = B(c, id, "t1");
            bomb.chain = B(c, id, "t2"); bomb.colour = col;
            // nextPulse starts at 0, so the first pass pulses at once.
            float start = Time.time, nextPulse = 0f;
            var last = at;
            // The comparison uses Unity's null, so the loop ends as soon as the component is
            // destroyed, whether by its own tick or by a later cast replacing it.
            while (bomb != null) { // the tick lives in MC_KQBomb; we only watch and flash.
                // last keeps the final known position, so the closing blast plays where the target
                // was even if it died.
                if (MC_PFx.Alive(t)) last = t.mainRig.position;
                if (Time.time >= nextPulse) { // pulses quicken as the fuse runs out: rings + a flashing core
                    float left = Mathf.Clamp01(1f - (Time.time - start) / fuse);
                    // The pulse gap shrinks with the fuse left: 0.5 s at the start, 0.325 s
                    // halfway, 0.15 s at the end.
                    nextPulse = Time.time + Mathf.Lerp(0.15f, 0.5f, left);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(last), r * 0.6f, r,
                        new Color(col.r, col.g, col.b, 0.55f), 0.3f);
                    MC_FxPlus.Glow(last, col, 1f, 0.2f);
                }
                // Three seconds past the fuse the watch gives up without any closing effects.
                if (Time.time > start + fuse + 3f) yield break; // belt and braces
                yield return null;
            }
            // Survived the fuse (died to something else, or the rider left) -
            // the boom still plants, because the ABILITY is still allowed to.
            if (t != null && t.unit != null && t.unit.GetComponent<MC_KQBomb>() != null) yield break; // still cooking
            MC_HeroFx.ImpactFrame(last, col, 1f);
            Impact(last, new Color(1f, 0.55f, 0.25f), r * 0.9f, ImpactStyle.Blast);
            Shockwave(MC_PFx.Ground(last), col, r * 1.7f, 0.45f);
            MC_FxPlus.Pillar(MC_PFx.Ground(last), new Color(1f, 0.6f, 0.3f), r * 0.5f, r * 2.5f, 0.4f);
        }

        // ====================== BITES THE DUST ======================
        internal static IEnumerator BitesTheDust(MC_AbilityCtx c, string id) {
            MC_Rewind.Want();
            // The rewind reaches back at least 0.5 s; the radius is at least 3.
            float back = Mathf.Max(0.5f, c.duration);
            var p = Pre(c, id, 6);
            var col = p.Colour;
            float r = Mathf.Max(3f, c.radius);
            var s = Call(c, p, 1f, 2.4f);
            if (s != null) { s.Anchor(c.Pos + c.Forward * 0.6f + Vector3.up * 0.3f, c.Pos + c.Forward * 3f); s.Punch(c.Pos + c.Forward * 1f + Vector3.up * 0.6f, 1, 0.3f); }
            MC_WorldText.Show(c.Pos + Vector3.up * 1.9f, "*click*", col, 1.2f, 0.8f); // the finger snap
            yield return Wait(c, 0.3f);
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_Banner.Show("BITES THE DUST", col);
            // The sky cracks: the world STOPS, the colours age back a shade, and the
            // rewind is LOUD — ghosts racing back the way they came, the arena showing
            // its clock face on the ground, each one snapping to the pose it had.
            var look = MC_PostFx.Make("Rewind", -55f, new Color(0.85f, 0.88f, 1f),
                10f, 0.35f, new Color(0.15f, 0.05f, 0.2f), 0.4f, 0.15f);
            if (B(c, id, "t4")) ClockFace(c.Feet, col, 1.5f, Mathf.Clamp(r * 0.3f, 3f, 8f));
            var who = new List<DataHandler>();
            // Caught units are the living ones within r of the caster, on the caster's team, or on
            // any team when the t3 check passes.
            foreach (var u in MC_PFx.Units()) if (MC_PFx.Alive(u) && (u.mainRig.position - c.Pos).magnitude <= r
                    && (u.team == c.Team || B(c, id, "t3"))) who.Add(u);
            var snaps = new List<MC_Rewind.Snap>();
            // Snapshots are taken once, before the race, and stay index-aligned with who; both
            // lists are used in that order below.
            foreach (var u in who) snaps.Add(MC_Rewind.At(u, back));
            // THE RACE: for a beat, the ghosts run AT each unit — a trail of versions
            // of the body going back the way it came, each one a little older.
            for (int step = 0; step < 5; step++) {
                // At most the first 30 units get ghosts; the restore below still covers all of
                // them.
                for (int i = 0; i < who.Count && i < 30; i++) {
                    var u = who[i]; var sn = snaps[i];
                    if (!MC_PFx.Alive(u) || u.unit == null || sn == null || sn.pos == null || sn.pos.Length == 0) continue;
                    var rigs = u.allRigs.AllRigs;
                    if (rigs == null || rigs.Length == 0 || rigs[0] == null) continue;
                    // Only the first rig's offset is used to place the ghost of the whole unit.
                    var nudge = (sn.pos[0] - rigs[0].position) * ((step + 1) / 6f); // walk it back along
                    MC_FxPlus.GhostUnit(u.unit, nudge, new Color(col.r, col.g, col.b, 0.3f), 0.3f);
                }
                yield return new WaitForSeconds(0.09f);
            }
            MC_FxPlus.Shockwave(c.Feet, r, 0.3f, col, 0.45f);
            int n = 0;
            for (int i = 0; i < who.Count; i++) {
                var u = who[i]; var sn = snaps[i];
                if (!MC_PFx.Alive(u) || sn == null) continue;
                var rigs = u.allRigs.AllRigs;
                var from = u.mainRig.position;
                // Rigs are restored only when the snapshot has one entry per rig; positions and
                // rotations are set and velocities zeroed so the unit does not carry old momentum.
                if (B(c, id, "t2") && sn.pos.Length == rigs.Length) {
                    for (int k = 0; k < rigs.Length; k++) if (rigs[k] != null) {
                        rigs[k].position = sn.pos[k]; rigs[k].rotation = sn.rot[k];
                        rigs[k].velocity = Vector3.zero; rigs[k].angularVelocity = Vector3.zero;
                    }
                    MC_FxPlus.Beam(new[] { from, u.mainRig.position }, new Color(col.r, col.g, col.b, 0.6f), 0.2f, 0.6f, 0.7f);
                }
                if (B(c, id, "t1")) {
                    bool mine = u.team == c.Team;
                    // Health only moves in the caster's favour: an ally at 50 with 80 in the
                    // snapshot goes back to 80, a foe at 60 with 30 goes to 30; it never rises
                    // above maxHealth.
                    if (( mine && sn.health > u.health) || (!mine && sn.health < u.health))
                        u.health = Mathf.Min(u.maxHealth, sn.health);
                }
                MC_FxPlus.Glow(u.mainRig.position, col, 2.2f, 0.4f);
                // n counts every living unit with a snapshot, whether or not anything was
                // restored.
                n++;
            }
            MC_CombatHud.Flash(col, 0.25f, 0.2f);
            MC_FloatText.Show(c.data.mainRig.transform, n + " rewound", col);
            yield return new WaitForSeconds(0.6f);
            look.End(0.4f);
            if (s != null) s.Dismiss();
        }
        // A clock face on the ground: two sweeping hands and the hour ticks, for BITES THE DUST.
        private static void ClockFace(Vector3 ground, Color colour, float seconds, float radius) {
            var face = MC_FxPlus.ShockwavePiece(ground, radius, radius, colour, seconds);
            // The outer ring stays still while the inner one turns at -30.
            face.spin = 0f; face.inFrac = 0.1f; face.outFrac = 0.3f;
            MC_FxPlus.ShockwavePiece(ground, radius * 0.7f, radius * 0.7f,
                new Color(colour.r, colour.g, colour.b, 0.5f), seconds).spin = -30f;
            // Twelve ticks 30° apart; i % 3 == 0 picks the four at 0, 90, 180 and 270°, which
            // start further in (0.72 of radius) and are drawn thicker.
            for (int i = 0; i < 12; i++) { // the hour ticks, long ones at the cardinals
                var d = Quaternion.AngleAxis(i * 30f, Vector3.up) * Vector3.forward;
                float inner = i % 3 == 0 ? 0.72f : 0.8f;
                MC_FxPlus.Beam(new[] { ground + d * radius * inner + Vector3.up * 0.08f,
                                       ground + d * radius * 0.92f + Vector3.up * 0.08f },
                    colour, i % 3 == 0 ? 0.2f : 0.12f, seconds, 0.3f);
            }
            R.StartCoroutine(ClockHands(ground, colour, seconds, radius));
        }
        /// <summary>
        /// Each hand is a two-point line rebuilt every frame from elapsed time; both are destroyed
        /// when time runs out or either is lost.
        /// </summary>
        private static IEnumerator ClockHands(Vector3 ground, Color colour, float seconds, float radius) {
            var big = MC_FxPlus.MakeLoop("MC_ClockHand", colour, 0.2f, 2);
            var small = MC_FxPlus.MakeLoop("MC_ClockHand", Color.white, 0.14f, 2);
            // Turning off looping keeps each hand an open segment from the centre.
            big.loop = small.loop = false;
            float t0 = Time.time;
            while (Time.time < t0 + seconds && big != null && small != null) {
                float p = Time.time - t0;
                // Negative angles about up turn both hands counter-clockwise seen from above: the
                // big hand at 1080°/s (three turns a second), the small at 90°/s; over 1.5 s that
                // is 4.5 turns and 135°.
                var bd = Quaternion.AngleAxis(-p * 1080f, Vector3.up) * Vector3.forward; // CLOCK HANDS OF CHRONOS
                var sd = Quaternion.AngleAxis(-p * 90f, Vector3.up) * Vector3.forward;
                big.SetPosition(0, ground + Vector3.up * 0.1f);
                big.SetPosition(1, ground + Vector3.up * 0.1f + bd * radius * 0.75f);
                small.SetPosition(0, ground + Vector3.up * 0.12f);
                small.SetPosition(1, ground + Vector3.up * 0.12f + sd * radius * 0.5f);
                yield return null;
            }
            if (big != null) UnityEngine.Object.Destroy(big.gameObject);
            if (small != null) UnityEngine.Object.Destroy(small.gameObject);
        }

        // ====================== EMERALD SPLASH ======================
        internal static IEnumerator EmeraldSplash(MC_AbilityCtx c, string id) {
            var p = Pre(c, id, 8);
            var col = p.Colour;
            var main = MC_AnimeKit.Target(c, c.radius + 5f);
            var aim = MC_AnimeKit.AimDir(c, main);
            var s = Call(c, p, 1.05f, 2.4f);
            if (s != null) s.Anchor(c.Pos + aim * 0.8f + Vector3.up * 0.3f, c.Pos + aim * 5f);
            MC_FxSwirl.Make(c.data.mainRig.transform, col, 1.6f, 0.6f, 0.6f, 4, 360f, default);
            // During the charge the glow sits between the two fists and grows by 3 per second,
            // re-emitted every 0.05 s.
            float charge = MC_AnimeKit.Charge(c, 0.4f);
            float t0 = Time.time;
            while (Time.time < t0 + charge && MC_PFx.Alive(c.data)) {
                MC_FxPlus.Glow(s != null ? (s.FistPos(0) + s.FistPos(1)) * 0.5f : c.Pos + aim * 0.8f,
                    col, 0.6f + (Time.time - t0) * 3f, 0.1f);
                yield return new WaitForSeconds(0.05f);
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_Banner.Show(p.Finisher, col);
            // Aim is refreshed after the charge so the barrage tracks where the main target moved.
            if (main != null) aim = MC_AnimeKit.AimDir(c, main);
            Vector3 muzzle = s != null ? (s.FistPos(0) + s.FistPos(1)) * 0.5f : c.Pos + Vector3.up * 0.5f + aim * 0.8f;
            MC_FxPlus.Glow(muzzle, Color.white, 2.5f, 0.2f);
            MC_Vfx.Flash(muzzle, col, 10f, 5f, 0.3f);
            // Shot count is clamped to 1–60 and spread to 0–160°; each shot is yawed randomly
            // within ±spread/2 and tilted up by -0.06 to 0.14 before normalising.
            int count = Mathf.Clamp(c.count, 1, 60);
            float spread = Mathf.Clamp(F(c, id, "o1"), 0f, 160f);
            float speed = Mathf.Max(5f, F(c, id, "o2"));
            bool homing = B(c, id, "t1");
            // The foe list is captured once, so units arriving later are not chosen and ones that
            // die stay in the list.
            var foes = MC_AnimeKit.Foes(c, c.Pos, c.radius + 5f);
            for (int i = 0; i < count; i++) {
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 from = s != null ? s.FistPos(i % 2) : c.Pos + Vector3.up * 0.5f + aim * 0.8f;
                var d = (Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread) * 0.5f, Vector3.up) * aim
                         + Vector3.up * UnityEngine.Random.Range(-0.06f, 0.14f)).normalized;
                // Even shots go to the main target when one exists; odd shots pick a random foe
                // from the list, or fall back to main, which may be null.
                var w = (i % 2 == 0 && main != null) ? main
                      : (foes.Count > 0 ? foes[UnityEngine.Random.Range(0, foes.Count)] : main);
                MC_Gem.Make(c, from, d, speed, c.amount, w, homing, col);
                // A punch shows on every third shot and a glow on every fourth; at 0.022 s per
                // shot, 60 shots take about 1.3 s.
                if (i % 3 == 0 && s != null) s.Punch(from + d * 1.2f, i % 2, 0.08f);
                if (i % 4 == 0) MC_FxPlus.Glow(from, col, 1.2f, 0.08f);
                yield return new WaitForSeconds(0.022f);
            }
            // The net goes to the ground under the main target, or half the radius ahead along the
            // aim when there is none.
            if (B(c, id, "t2")) R.StartCoroutine(TendrilNet(c, col,
                main != null ? MC_PFx.Ground(main.mainRig.position) : MC_PFx.Ground(c.Pos + aim * c.radius * 0.5f)));
            yield return new WaitForSeconds(0.5f);
            if (s != null) s.Dismiss();
        }
    }
}
}
