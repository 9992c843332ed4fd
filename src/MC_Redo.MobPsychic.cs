/*
 * Psychic-themed abilities for mobs, each written as a Unity coroutine that takes an MC_AbilityCtx
 * and pairs each tuning value read from it through Def with its own fallback number. Most
 * abilities follow the same shape: gather foes around the caster, spawn visuals, run a per-frame
 * or per-tick loop that ends on a timer or when the caster dies, then finish with a burst of
 * damage or effects. Work that must outlive the calling coroutine (outlines, beam segments,
 * flings, the pressure field edge) is started on MC_Redo.R instead of being yielded. Where several
 * effects share one cast, they share a HashSet of hit units, so each unit is damaged at most once
 * per cast.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Mob
        {
            /// <summary>
            /// Returns the i-th of n slots on a ring above the caster that turns at 70 degrees per
            /// second. Odd slots sit 0.6 farther out (3.0 against 2.4), and i % 3 picks one of
            /// three heights stepped 0.45 apart above CrossMax. Example: i = 1, n = 4 at Time.time
            /// 0 gives angle 90, radius 3.0 and height CrossMax + 0.45. An n of zero makes the
            /// angle non-finite.
            /// </summary>
            static Vector3 RingSpot(MC_AbilityCtx c, int i, int n)
            {
                float ang = i * 360f / n + Time.time * 70f;
                return c.Pos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * (2.4f + i % 2 * 0.6f) + Vector3.up * (CrossMax + i % 3 * 0.45f);
            }

            /// <summary>
            /// Flies object r along an arc from where it is now to a led position on t, then
            /// destroys it and damages foes where it lands. Flight time is distance / 30, clamped
            /// to 0.15–0.6 seconds: 9 units gives 0.3 s, and anything past 18 units gives 0.6 s.
            /// Lead gets the same flight time, so the aim point is predicted for the moment of
            /// arrival.
            /// </summary>
            static IEnumerator Hurl(MC_AbilityCtx c, GameObject r, global::DataHandler t, float dmg, Color col, bool burning)
            {
                Vector3 from = r.transform.position;
                float flight = Mathf.Clamp((t.mainRig.position - from).magnitude / 30f, 0.15f, 0.6f);
                Vector3 aim = Lead(t, flight);
                MC_Vfx.Trail(r.transform, new Color(col.r, col.g, col.b, 0.7f), 0.35f, 0.2f, flight + 0.3f);
                float t0 = Time.time;
                while (r != null && Time.time < t0 + flight)
                {
                    float prog = (Time.time - t0) / flight;
                    // Lerp moves it along the straight line, and sin(prog·π) adds a hump that
                    // peaks 1.2 units up at prog 0.5 and falls back to zero at both ends.
                    r.transform.position = Vector3.Lerp(from, aim, prog) + Vector3.up * Mathf.Sin(prog * Mathf.PI) * 1.2f;
                    r.transform.Rotate(500f * Time.deltaTime, 300f * Time.deltaTime, 0f);
                    yield return null;
                }
                // If something else destroyed the object in flight, no impact or damage happens.
                if (r == null) yield break;
                // The landing point is the object's last position, not aim; the loop exits before
                // prog reaches 1, so it can sit slightly short of the aim point.
                Vector3 land = r.transform.position;
                Object.Destroy(r);
                MC_Redo.Impact(land, col, 1.1f, MC_Redo.ImpactStyle.Ground);
                MC_Rocks.Burst(land, 7, 6f, 0.18f);
                foreach (global::DataHandler f in MC_AnimeKit.Foes(c, land, 1.8f))
                {
                    // Knockback points away from the caster, not away from the landing point, and
                    // is flattened before being scaled by 8.
                    MC_AnimeKit.Hurt(c, f, dmg, Flat(f.mainRig.position - c.Pos) * 8f, 2f);
                    if (burning) MC_AnimeKit.Burn(c, f, dmg * 0.2f, 2f);
                }
            }

            /// <summary>
            /// Seizes one target, swings it around the caster for secs seconds, and hits bystanders
            /// it sweeps through. It then hurls the target at another foe and deals area damage
            /// where it lands. Rage must allow it and a target must exist within 30 units, or
            /// nothing happens.
            /// </summary>
            internal static IEnumerator Grasp(MC_AbilityCtx c)
            {
                if (!MC_MobRage.Allows(c, 1)) yield break;
                global::DataHandler t = MC_AnimeKit.Target(c, 30f);
                if (t == null) yield break;
                Color col = Psy(c);
                bool prism = Prism(c);
                float st = Boost(c);
                float secs = Def(c.duration, 1.6f);
                float rad = Def(c.radius, 3.5f);
                float dmg = Def(c.amount, 120f) * st;
                GameObject hand = MC_SeriesLook.Model.Hand(Color.Lerp(col, Color.white, 0.3f), 1.3f, secs + 1.5f, false);
                hand.transform.position = t.mainRig.position;
                MC_FxPlus.GlowPiece(hand.transform.position, new Color(col.r, col.g, col.b, 0.5f), 2.2f, secs + 0.3f, false).follow = hand.transform;
                Bolts(c.Pos + Vector3.up * 0.5f, t.mainRig.position, col, prism, 0.06f);
                MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, secs + 0.5f, 1.1f, prism, c.data, null, null));
                MC_Redo.R.StartCoroutine(Outline(t.mainRig.transform, col, secs + 0.3f, 0.8f, prism, t, null, null));
                MC_Vfx.Trail(t.mainRig.transform, new Color(col.r, col.g, col.b, 0.7f), 0.6f, 0.3f, secs + 0.6f);
                // The stun runs 0.6 s past the swing so the target is still helpless during the
                // throw that follows.
                Stun(t, secs + 0.6f);
                HashSet<global::DataHandler> hit = new HashSet<global::DataHandler>();
                // The orbit starts from the target's current bearing around the caster, so the
                // first frame does not yank it to a fixed side.
                float ang = Vector3.SignedAngle(Vector3.forward, Flat(t.mainRig.position - c.Pos), Vector3.up);
                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    // At 540 degrees per second, the default 1.6 s swing turns the target about
                    // 2.4 times around the caster.
                    ang += 540f * Time.deltaTime;
                    Vector3 p = c.Pos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * rad + Vector3.up * 1.6f;
                    MC_Hover.For(t, 0.2f);
                    // Only half the gap to the orbit point is passed each frame, so the target
                    // chases the moving point smoothly instead of snapping to it.
                    MC_UnitOps.Teleport(t, (p - t.mainRig.position) * 0.5f);
                    if (hand != null)
                    {
                        hand.transform.position = t.mainRig.position + Vector3.up * 0.3f;
                        hand.transform.rotation = Quaternion.LookRotation(Flat(c.Pos - t.mainRig.position));
                    }
                    foreach (global::DataHandler f in MC_AnimeKit.Foes(c, t.mainRig.position, 1.9f))
                    {
                        // The held target is excluded, and hit.Add returns false for repeats, so
                        // each bystander takes the half-damage sweep hit only once per cast.
                        if (f != t && hit.Add(f))
                        {
                            MC_AnimeKit.Hurt(c, f, dmg * 0.5f, Flat(f.mainRig.position - c.Pos) * 14f, 4f);
                            MC_Redo.Impact(f.mainRig.position, col, 1f, MC_Redo.ImpactStyle.Blunt);
                        }
                    }
                    yield return null;
                }
                // The hand is removed after a short delay even when the loop ended early because a
                // unit died.
                if (hand != null) Object.Destroy(hand, 0.25f);
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                global::DataHandler next = null;
                // The throw target is the first foe in the returned list other than the held unit,
                // within 25 units of the caster; list order decides, not distance.
                foreach (global::DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 25f))
                    if (f != t) { next = f; break; }
                // With no other foe, the target is thrown 10 units along the caster's facing.
                Vector3 aim = next != null ? Lead(next, 0.3f) : t.mainRig.position + c.Forward * 10f;
                Vector3 dir = (aim - t.mainRig.position).normalized;
                MC_UnitOps.Impulse(t, dir * 30f + Vector3.up * 5f);
                MC_FxPlus.Glow(t.mainRig.position, Color.white, 2f, 0.15f, true);
                MC_CamShake.ShakeDir(dir, 0.25f, 0.2f);
                float t1 = Time.time;
                // Waits until the target comes within 2 units of the aim point (squared distance
                // 4) or 0.9 seconds pass, whichever is first.
                while (Time.time < t1 + 0.9f && MC_PFx.Alive(t) && (t.mainRig.position - aim).sqrMagnitude > 4f)
                    yield return null;
                if (!MC_PFx.Alive(t)) yield break;
                Vector3 land = t.mainRig.position;
                MC_Redo.Impact(land, col, 1.6f, MC_Redo.ImpactStyle.Ground);
                MC_Redo.Debris(MC_PFx.Ground(land), col, 1.2f);
                // The thrown unit takes full damage, and foes within 2.8 of the landing take 60%,
                // knocked outward from the landing point.
                MC_AnimeKit.Hurt(c, t, dmg, dir * 6f, 0f);
                foreach (global::DataHandler f in MC_AnimeKit.Foes(c, land, 2.8f))
                    if (f != t) MC_AnimeKit.Hurt(c, f, dmg * 0.6f, Flat(f.mainRig.position - land) * 10f, 4f);
            }

            /// <summary>
            /// Lifts every foe within rad of the caster for secs seconds, keeps them bobbing at
            /// fixed anchors with three pebbles circling under each, then releases them. The foe
            /// list is captured once at the start, so units that walk in later are not held.
            /// </summary>
            internal static IEnumerator Hold(MC_AbilityCtx c)
            {
                Color col = Psy(c);
                bool prism = Prism(c);
                float rad = Def(c.radius, 7f);
                float secs = Def(c.duration, 3f);
                MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, col, 0.5f, rad, 0.6f);
                MC_Waves.Ring(c.Pos, rad, 0.4f, 0.06f);
                MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, secs, 1f, prism, c.data, null, null));
                List<global::DataHandler> list = MC_AnimeKit.Foes(c, c.Pos, rad);
                List<Vector3> anchors = new List<Vector3>();
                List<GameObject> pebbles = new List<GameObject>();
                foreach (global::DataHandler f in list)
                {
                    // anchors and pebbles are parallel to list: foe i owns anchor i and pebbles
                    // i*3 to i*3+2, so all three lists must be built in this same loop.
                    anchors.Add(f.mainRig.position + Vector3.up * 1.4f);
                    // The null-conditional skips units that have no timed-buff component.
                    MC_TimedBuff.For(f)?.Set("mc_psyhold", 0.05f, -0.9f, 0f, secs);
                    MC_Redo.R.StartCoroutine(Outline(f.mainRig.transform, col, secs, 0.8f, prism, f, null, null));
                    MC_FxRework.Go(MC_FxPlus.TintBody(f.unit, new Color(0.55f, 0.7f, 1f), secs, 0.3f, 4f, 0.3f));
                    Bolts(c.Pos + Vector3.up * 0.5f, f.mainRig.position, col, prism, 0.025f);
                    Vector3 ground = MC_PFx.Ground(f.mainRig.position);
                    for (int i = 0; i < 3; i++)
                    {
                        GameObject r = MC_MobKit.Rock(ground + Quaternion.AngleAxis(i * 120f, Vector3.up) * Vector3.forward * 0.6f, Random.Range(0.1f, 0.2f), col);
                        // Each pebble destroys itself secs + 3 seconds later, which is why the
                        // loop below null-checks them.
                        Object.Destroy(r, secs + 3f);
                        pebbles.Add(r);
                    }
                }
                float t0 = Time.time;
                float nextRing = 0f;
                while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
                {
                    // ring turns true at most once every 0.5 seconds; nextRing starts at 0, so the
                    // first frame always draws rings.
                    bool ring = Time.time >= nextRing;
                    if (ring) nextRing = Time.time + 0.5f;
                    for (int i = 0; i < list.Count; i++)
                    {
                        global::DataHandler f = list[i];
                        // Dead foes are skipped with continue rather than removed, which keeps
                        // index i lined up with anchors and pebbles.
                        if (!MC_PFx.Alive(f)) continue;
                        // Each foe bobs ±0.12 around its anchor, phase-shifted by its index so
                        // they do not move in step.
                        Vector3 p = anchors[i] + Vector3.up * Mathf.Sin(Time.time * 2f + i) * 0.12f;
                        MC_Hover.For(f, 0.2f);
                        // Closing 15% of the gap per frame makes the lift a gentle float rather
                        // than a jump.
                        MC_UnitOps.Teleport(f, (p - f.mainRig.position) * 0.15f);
                        for (int k = 0; k < 3; k++)
                        {
                            GameObject r = pebbles[i * 3 + k];
                            if (r != null)
                            {
                                // Each pebble eases 10% per frame toward a point 0.6 out and 1.1
                                // below its foe, with the slots 120 degrees apart and turning at
                                // 40 degrees per second.
                                r.transform.position = Vector3.Lerp(r.transform.position, f.mainRig.position + Quaternion.AngleAxis(k * 120f + Time.time * 40f, Vector3.up) * Vector3.forward * 0.6f + Vector3.down * 1.1f, 0.1f);
                                r.transform.Rotate(20f * Time.deltaTime, 35f * Time.deltaTime, 0f);
                            }
                        }
                        if (ring)
                            MC_FxRework.Ring(f.mainRig.position + Vector3.down * 1.2f, Vector3.up, new Color(col.r, col.g, col.b, 0.5f), 0.3f, 1.1f, 0.4f);
                    }
                    yield return null;
                }
                // Only foes that survived the hold get the landing shockwave.
                foreach (global::DataHandler f in list)
                    if (MC_PFx.Alive(f))
                        MC_FxPlus.Shockwave(MC_PFx.Ground(f.mainRig.position), 0.2f, 1.2f, Dust, 0.3f);
                foreach (GameObject r in pebbles) Drop(r, 1.5f);
            }

            /// <summary>
            /// Fires a straight psychic beam after an optional charge; stage above 0 lengthens it
            /// by 1.3× and widens it from 1.1 to 1.5. The target is picked before the charge within
            /// len + 4, but the direction is taken after it, falling back to the caster's facing if
            /// the target died.
            /// </summary>
            internal static IEnumerator Lance(MC_AbilityCtx c)
            {
                int stage = Stage(c);
                Color col = Psy(c);
                bool prism = Prism(c);
                float len = Def(c.radius, 16f) * (stage > 0 ? 1.3f : 1f);
                float dmg = Def(c.amount, 90f) * Boost(c);
                float width = stage > 0 ? 1.5f : 1.1f;
                global::DataHandler target = MC_AnimeKit.Target(c, len + 4f);
                Vector3 origin = c.Pos + Vector3.up * 0.4f + c.Forward * 0.5f;
                // A charge of zero skips both the charge visuals and the wait.
                float charge = MC_AnimeKit.Charge(c, 0.3f);
                if (charge > 0f)
                {
                    MC_SeriesLook.Charge(c, origin, col, charge, MC_Element.Psychic);
                    MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, charge + 0.4f, 0.9f, prism, c.data, null, null));
                    yield return new WaitForSeconds(charge);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                Vector3 from = c.Pos + Vector3.up * 0.4f;
                Vector3 dir = target != null && MC_PFx.Alive(target) ? (target.mainRig.position - from).normalized : c.Forward;
                // Shared by all beams of this cast, so a unit crossed by both the main and a side
                // beam is damaged only by whichever reaches it first.
                HashSet<global::DataHandler> hit = new HashSet<global::DataHandler>();
                MC_Redo.R.StartCoroutine(LanceLine(c, from, dir, len, dmg, col, width, prism, hit));
                if (prism)
                {
                    // Prism adds two side beams at ±8 degrees with 90% length, half damage and 60%
                    // width, each in a fixed hue.
                    MC_Redo.R.StartCoroutine(LanceLine(c, from, Quaternion.AngleAxis(8f, Vector3.up) * dir, len * 0.9f, dmg * 0.5f, Color.HSVToRGB(0.85f, 0.5f, 1f), width * 0.6f, true, hit));
                    MC_Redo.R.StartCoroutine(LanceLine(c, from, Quaternion.AngleAxis(-8f, Vector3.up) * dir, len * 0.9f, dmg * 0.5f, Color.HSVToRGB(0.5f, 0.5f, 1f), width * 0.6f, true, hit));
                }
                MC_FxPlus.Glow(from, Color.white, 2.2f, 0.2f, true);
                MC_UnitOps.Impulse(c.data, -dir * 3f);
                MC_CamShake.ShakeDir(dir, 0.3f, 0.25f);
            }

            /// <summary>
            /// Draws one beam and sweeps its damaging tip from start to end over 0.12 seconds. Any
            /// enemy unit within 1.1 × width of the segment already covered is hurt once, with hit
            /// shared with the other beams of the cast.
            /// </summary>
            static IEnumerator LanceLine(MC_AbilityCtx c, Vector3 from, Vector3 dir, float len, float dmg, Color col, float width, bool rainbow, HashSet<global::DataHandler> hit)
            {
                Vector3 to = from + dir * len;
                Vector3 mid = (from + to) * 0.5f;
                MC_FxRework.Ribbon(new Vector3[] { from, to }, new Color(col.r, col.g, col.b, 0.6f), 0.95f * width, 0.5f);
                MC_FxRework.Ribbon(new Vector3[] { from, to }, Color.white, 0.32f * width, 0.4f);
                Camera cam = MC_CombatHud.Cam();
                Vector3 toward = cam != null ? mid - cam.transform.position : Vector3.forward;
                // dir × (toward × dir) is the view direction with its component along the beam
                // removed, so the quad faces the camera while staying lined up with the beam.
                Vector3 normal = Vector3.Cross(dir, Vector3.Cross(toward, dir));
                // When there is no camera view or it looks straight down the beam, that vector is
                // near zero, so a sideways normal from the world up axis is used instead.
                if (normal.sqrMagnitude < 1e-4f) normal = Vector3.Cross(dir, Vector3.up);
                normal.Normalize();
                MC_FxAnim piece = MC_FxPlus.Piece("MC_MobLance", MC_FxPlus.Quad, MC_MobKit.Holo, new Color(1f, 1f, 1f, 0.75f), mid, Quaternion.LookRotation(normal, Vector3.Cross(normal, dir)), 0.5f);
                // The quad spans the full beam length and thins from 0.45 × width to 0.05 over its
                // lifetime.
                piece.from = new Vector3(len, 0.45f * width, 1f);
                piece.to = new Vector3(len, 0.05f, 1f);
                piece.uvScroll = new Vector2(1.4f, 0f);
                for (int i = 0; i < 3; i++) Bolts(from, to, col, rainbow, 0.06f);
                int n = 0;
                // Samples every 2.2 units starting at 2; a 16-unit beam samples at 2, 4.2, 6.4,
                // 8.6, 10.8, 13 and 15.2.
                for (float d = 2f; d < len; d += 2.2f)
                {
                    Vector3 p = from + dir * d;
                    Vector3 ground = MC_PFx.Ground(p);
                    // Cracks appear only where the beam runs within 1.6 units of the ground. n
                    // counts only those samples, so rock bursts fall on every other qualifying
                    // one.
                    if (p.y - ground.y < 1.6f)
                    {
                        MC_Decals.Place(ground, "crack", new Color(0.1f, 0.08f, 0.08f, 0.9f), 1.6f, 10f, false, -1f);
                        if (n++ % 2 == 0) MC_Rocks.Burst(ground, 2, 5f, 0.15f);
                    }
                }
                float t0 = Time.time;
                bool done = false;
                while (!done)
                {
                    // The loop always runs at least once. The pass that reaches prog 1 does not
                    // yield, so the end impact plays in the same frame as the final damage check.
                    float prog = Mathf.Clamp01((Time.time - t0) / 0.12f);
                    done = prog >= 1f;
                    Vector3 tip = Vector3.Lerp(from, to, prog);
                    MC_FxPlus.Glow(tip, Color.white, 1.4f * width, 0.1f, true);
                    foreach (global::DataHandler f in MC_PFx.Units())
                    {
                        // Units on the caster's team and dead units are ignored; friend or foe is
                        // decided by comparing team values.
                        if (!MC_PFx.Alive(f) || f.team == c.Team) continue;
                        if (MC_AnimeKit.SegDist(f.mainRig.position, from, tip) > 1.1f * width) continue;
                        if (!hit.Add(f)) continue;
                        MC_AnimeKit.Hurt(c, f, dmg, dir * 10f, 2f);
                        MC_Redo.Impact(f.mainRig.position, col, 0.9f, MC_Redo.ImpactStyle.Pierce);
                    }
                    if (!done) yield return null;
                }
                MC_Redo.Impact(to, col, 1f, MC_Redo.ImpactStyle.Energy);
            }

            /// <summary>
            /// Shields the caster for secs seconds with a buff, an upright hold, a bubble and a
            /// dome. Each frame it kills incoming shots within 2.4, and every 0.35 s it pushes foes
            /// within 2 units away; at stage above 0 that push also deals thorns damage.
            /// </summary>
            internal static IEnumerator Barrier(MC_AbilityCtx c)
            {
                global::DataHandler me = c.data;
                int stage = Stage(c);
                Color col = Psy(c);
                bool prism = Prism(c);
                float secs = Def(c.duration, 6f);
                float amt = Def(c.amount, 50f);
                // Stage raises the amount by half and caps it at 90: 50 becomes 75, and 80 becomes
                // 90 instead of 120.
                if (stage > 0) amt = Mathf.Min(90f, amt * 1.5f);
                // The amount maps to a 0–1 fraction, so 75 passes 0.75 and anything at or above
                // 100 passes 1.
                MC_TimedBuff.For(me)?.Set("mc_mobbarrier", 1f, 0f, Mathf.Clamp01(amt / 100f), secs);
                MC_StayUpright.For(me, secs);
                Transform at = me.mainRig.transform;
                MC_Redo.R.StartCoroutine(Outline(at, col, secs, 1.1f, prism, me, null, null));
                MC_FxAnim bubble = MC_FxPlus.Piece("MC_MobBubble", MC_FxPlus.Quad, MC_FxPlus.RingTex, new Color(col.r, col.g, col.b, 0.55f), at.position, Quaternion.identity, secs);
                bubble.follow = at;
                bubble.billboard = true;
                bubble.from = Vector3.one * 1f;
                bubble.to = Vector3.one * 4.2f;
                bubble.inFrac = 0.06f;
                bubble.outFrac = 0.08f;
                bubble.easePow = 4f;
                bubble.pulse = 0.04f;
                bubble.pulseSpeed = 5f;
                MC_FxAnim dome = MC_FxPlus.GlowPiece(at.position, new Color(col.r, col.g, col.b, 0.12f), 4f, secs, false);
                dome.follow = at;
                MC_FxPlus.GroundGlow(at, c.Feet, new Color(col.r, col.g, col.b, 0.4f), 3.5f, secs);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.4f, col, 0.35f);
                if (stage > 0) MC_Passives.GiveReflect(me, secs, 3f, col);
                // Thorns read the unstaged amount: with the default 50 it is 15 before Boost,
                // whatever the stage.
                float thorns = Def(c.amount, 50f) * 0.3f * Boost(c);
                float end = Time.time + secs;
                float nextShove = 0f;
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    Vector3 me2 = me.mainRig.position;
                    // The shots are copied to an array first, so calling Kill inside the loop
                    // works on a fixed snapshot.
                    foreach (MC_Shot s in MC_ShotGuard.Coming(me2, 2.4f, me.team, 0.15f).ToArray())
                    {
                        if (s == null || !s.Alive) continue;
                        // The deflection flash is placed 2.1 units from the caster toward the
                        // shot, on the bubble's surface.
                        Vector3 at2 = me2 + (s.position - me2).normalized * 2.1f;
                        MC_FxRework.Ring(at2, (at2 - me2).normalized, col, 0.15f, 1.2f, 0.3f);
                        MC_FxPlus.Glow(at2, Color.white, 0.9f, 0.12f, true);
                        Bolts(at2, at2 + Random.onUnitSphere * 0.8f, col, prism, 0.04f);
                        s.Kill();
                    }
                    // nextShove starts at 0, so foes already pressed against the caster are shoved
                    // on the first frame.
                    if (Time.time >= nextShove)
                    {
                        nextShove = Time.time + 0.35f;
                        foreach (global::DataHandler f in MC_AnimeKit.Foes(c, me2, 2f))
                        {
                            Vector3 outward = Flat(f.mainRig.position - me2);
                            MC_FxRework.Ring(me2 + outward * 1.9f + Vector3.up * 0.3f, outward, col, 0.2f, 1.4f, 0.3f);
                            if (stage > 0)
                            {
                                MC_AnimeKit.Hurt(c, f, thorns, outward * 9f, 2f);
                                Bolts(me2, f.mainRig.position, col, prism, 0.05f);
                            }
                            else MC_UnitOps.Impulse(f, outward * 9f + Vector3.up * 2f);
                        }
                    }
                    yield return null;
                }
                if (MC_PFx.Alive(me))
                {
                    MC_FxPlus.Glow(me.mainRig.position, Color.white, 3f, 0.2f, false);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position), 0.5f, 3f, col, 0.3f);
                }
            }

            /// <summary>
            /// Lifts the nearest foes, holds them in the air on rock chunks, then flings each at
            /// one chosen target one after another. Stage above 0 triples the count (default 3
            /// becomes 9), clamped to 1–30, and widens the radius by 1.5×.
            /// </summary>
            internal static IEnumerator Throw(MC_AbilityCtx c)
            {
                int stage = Stage(c);
                Color col = Psy(c);
                bool prism = Prism(c);
                int count = Mathf.Clamp(DefI(c.count, 3) * (stage > 0 ? 3 : 1), 1, 30);
                float rad = Def(c.radius, 15f) * (stage > 0 ? 1.5f : 1f);
                float dmg = Def(c.amount, 70f) * Boost(c);
                float hold = Def(c.duration, 1.2f);
                List<global::DataHandler> lifted = MC_AnimeKit.NearestFoes(c, count, rad);
                if (lifted.Count == 0) yield break;
                global::DataHandler target = null;
                // The target is the nearest foe within rad + 10 that is not being lifted.
                foreach (global::DataHandler f in MC_AnimeKit.Foes(c, c.Pos, rad + 10f))
                    if (!lifted.Contains(f) && (target == null || (f.mainRig.position - c.Pos).sqrMagnitude < (target.mainRig.position - c.Pos).sqrMagnitude))
                        target = f;
                // With no outside foe, the last lifted unit becomes the target and leaves the
                // lifted list. This needs at least two lifted, so someone is still thrown; a lone
                // lifted unit is flung 8 units along the caster's facing.
                if (target == null && lifted.Count > 1)
                {
                    target = lifted[lifted.Count - 1];
                    lifted.RemoveAt(lifted.Count - 1);
                }
                MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, hold + 0.6f, 1f, prism, c.data, null, null));
                // chunks and anchors run parallel to lifted by index, filled in the same loop.
                List<GameObject> chunks = new List<GameObject>();
                List<Vector3> anchors = new List<Vector3>();
                foreach (global::DataHandler f in lifted)
                {
                    Vector3 ground = MC_PFx.Ground(f.mainRig.position);
                    chunks.Add(Chunk(ground, 0.55f, col, hold + 3f));
                    // Each foe floats to a random height 2 to 2.8 above where it stood.
                    anchors.Add(f.mainRig.position + Vector3.up * Random.Range(2f, 2.8f));
                    MC_Redo.R.StartCoroutine(Outline(f.mainRig.transform, col, hold + 0.5f, 0.8f, prism, f, null, null));
                    MC_FxRework.Go(MC_FxPlus.TintBody(f.unit, new Color(0.55f, 0.7f, 1f), hold + 0.5f, 0.3f, 6f, 0.2f));
                    Stun(f, hold + 0.5f);
                    Bolts(c.Pos + Vector3.up * 0.5f, f.mainRig.position, col, prism, 0.03f);
                }
                MC_CamShake.Shake(0.1f, 0.3f);
                float t0 = Time.time;
                while (Time.time < t0 + hold && MC_PFx.Alive(c.data))
                {
                    for (int i = 0; i < lifted.Count; i++)
                    {
                        global::DataHandler f = lifted[i];
                        if (!MC_PFx.Alive(f)) continue;
                        Vector3 p = anchors[i] + Vector3.up * Mathf.Sin(Time.time * 3f + i) * 0.15f;
                        MC_Hover.For(f, 0.2f);
                        MC_UnitOps.Teleport(f, (p - f.mainRig.position) * 0.2f);
                        if (chunks[i] != null)
                        {
                            // The chunk eases 25% per frame toward a spot 0.95 below its unit, so
                            // it looks like the unit rides on it.
                            chunks[i].transform.position = Vector3.Lerp(chunks[i].transform.position, f.mainRig.position + Vector3.down * 0.95f, 0.25f);
                            chunks[i].transform.Rotate(0f, 40f * Time.deltaTime, 0f);
                        }
                    }
                    yield return null;
                }
                // If the caster died during the hold, the chunks are dropped and nothing is
                // thrown.
                if (!MC_PFx.Alive(c.data))
                {
                    foreach (GameObject ch in chunks) Drop(ch, 1.5f);
                    yield break;
                }
                MC_CamShake.Shake(0.2f, 0.3f);
                for (int i = 0; i < lifted.Count; i++)
                {
                    if (MC_PFx.Alive(lifted[i]))
                    {
                        // The aim is worked out again for each unit, so if the target dies
                        // mid-volley the remaining units go forward instead.
                        Vector3 aim = target != null && MC_PFx.Alive(target) ? Lead(target, 0.3f) : lifted[i].mainRig.position + c.Forward * 8f;
                        MC_Redo.R.StartCoroutine(Fling(c, lifted[i], chunks[i], aim, dmg, col));
                        // The 0.06 s gap comes only after a living unit is flung; dead ones have
                        // their chunk dropped with no wait.
                        yield return new WaitForSeconds(0.06f);
                    }
                    else Drop(chunks[i], 1.5f);
                }
            }

            /// <summary>
            /// Crushes an area around the caster's feet for secs seconds. Every 0.25 s it slows,
            /// pushes down, squashes and damages each foe inside, then ends with a final slam.
            /// Stage above 0 widens the radius by 1.6× and adds a crater and a larger rock burst.
            /// </summary>
            internal static IEnumerator Pressure(MC_AbilityCtx c)
            {
                int stage = Stage(c);
                Color col = Psy(c);
                bool prism = Prism(c);
                float rad = Def(c.radius, 7f) * (stage > 0 ? 1.6f : 1f);
                float dps = Def(c.amount, 25f) * Boost(c);
                float secs = Def(c.duration, 3f);
                Vector3 at = c.Feet;
                // This first shockwave plays before the charge, as a warning of the area.
                MC_FxPlus.Shockwave(at, rad * 1.4f, rad * 0.9f, col, 0.3f);
                float charge = MC_AnimeKit.Charge(c, 0.25f);
                if (charge > 0f) yield return new WaitForSeconds(charge);
                if (!MC_PFx.Alive(c.data)) yield break;
                // The center is read again after the charge because the caster may have moved.
                at = c.Feet;
                MC_Feel.PlayBass(at);
                MC_CamShake.Shake(0.3f, 0.4f);
                MC_UnitOps.Impulse(c.data, Vector3.down * 4f);
                MC_Decals.Place(at, "crack", new Color(0.1f, 0.08f, 0.1f, 0.9f), rad * 0.8f, secs + 6f, false, -1f);
                MC_FxPlus.Shockwave(at, 0.3f, rad, col, 0.4f);
                MC_SeriesLook.BendingRipple(at, rad, secs);
                MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, secs, 1.1f, prism, c.data, null, null));
                bool stopped = false;
                // The field edge gets a lambda over the local stopped flag; setting it true after
                // the loop is how the edge learns the field has ended.
                MC_Redo.R.StartCoroutine(MC_FxRework.FieldEdge(at, rad, secs, col, () => stopped));
                HashSet<global::DataHandler> marked = new HashSet<global::DataHandler>();
                float end = Time.time + secs;
                // Each tick deals a quarter of dps, so damage comes to dps per second: the default
                // 25 gives 6.25 per tick and about 75 over 3 seconds. The slow buff lasts 0.4 s,
                // longer than a tick, so it stays refreshed while a foe is inside and fades soon
                // after it leaves.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    foreach (global::DataHandler f in MC_AnimeKit.Foes(c, at, rad))
                    {
                        MC_TimedBuff.For(f)?.Set("mc_pressure", 0.05f, -0.8f, 0f, 0.4f);
                        MC_UnitOps.Impulse(f, Vector3.down * 6f);
                        MC_Crush2.Squash(f, 0.35f, 0.25f, false);
                        MC_AnimeKit.Hurt(c, f, dps * 0.25f, Vector3.zero, 0f);
                        MC_FxRework.Ring(f.mainRig.position + Vector3.up * 1.4f, Vector3.up, new Color(col.r, col.g, col.b, 0.6f), 1.1f, 0.25f, 0.25f);
                        // The crack, rocks and dust play only the first time a unit is caught,
                        // tracked by marked.
                        if (marked.Add(f))
                        {
                            Vector3 g = MC_PFx.Ground(f.mainRig.position);
                            MC_Decals.Place(g, "crack", new Color(0.08f, 0.06f, 0.08f, 0.9f), 2f, secs + 5f, false, -1f);
                            MC_Rocks.Burst(g, 3, 2f, 0.1f);
                            MC_FxPlus.Shockwave(g, 0.2f, 1.6f, Dust, 0.3f);
                        }
                    }
                    // Half of the ticks, on average, also burst a single rock at a random spot
                    // within 0.9 × rad of the center.
                    if (Random.value < 0.5f)
                        MC_Rocks.Burst(MC_PFx.Ground(at + Flat(Random.insideUnitSphere) * rad * 0.9f), 1, 1.5f, 0.08f);
                    yield return new WaitForSeconds(0.25f);
                }
                stopped = true;
                // The final slam hits only foes inside at the end, for half a second's worth of
                // dps.
                foreach (global::DataHandler f in MC_AnimeKit.Foes(c, at, rad))
                {
                    MC_AnimeKit.Hurt(c, f, dps * 0.5f, Vector3.down * 12f, 0f);
                    MC_Crush2.Force(MC_PFx.Ground(f.mainRig.position), 1.1f, col);
                }
                MC_FxPlus.Shockwave(at, rad, 0.4f, col, 0.35f);
                MC_CamShake.Shake(0.25f, 0.3f);
                if (stage > 0)
                {
                    MC_Vfx.Crater(at, rad * 0.5f);
                    MC_SeriesLook.Impact(c, at + Vector3.up, Vector3.down, col, MC_Element.Earth, 1.6f);
                    MC_Rocks.Burst(at, 20, 10f, 0.3f);
                }
            }
        }
    }
}
