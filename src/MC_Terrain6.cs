/*
 * Runs four ground-and-throw abilities, choosing one by matching the action's name, and hosts the
 * timed ones as coroutines on a shared runner. Forward, Arc and Land are shared: a flat direction
 * toward the target, a launch velocity that reaches a point in a set time under gravity, and area
 * damage plus effects at the impact point. Boulder moves its slab along that parabola by setting
 * positions each frame. Prop instead drives a real rigidbody with velocities, and falls back to
 * Boulder when no prop is found. Wall builds a collider with rock children, raises it, pushes out
 * units caught inside, waits, then sinks and destroys it.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using Object = UnityEngine.Object;

namespace GarneNo
{
    /// <summary>Terrain and throwing abilities: a torn-up boulder, stone spikes, an earth wall and a thrown map prop.</summary>
    public static class MC_Terrain6
    {
        /// <summary>
        /// These names are both the labels in Entries and the keys Run compares against, so each
        /// constant keeps the two in step.
        /// </summary>
        public const string NBoulder = "Rip and Throw Boulder", NSpikes = "Stone Spikes", NWall = "Earth Wall", NProp = "Throw Map Prop";
        /// <summary>
        /// A static class cannot start coroutines itself, so they run on this runner object.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Returns true for any of the four names even when the target is dead and nothing happens;
        /// it returns false only for other names. Wall is the only one started without a live
        /// target.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            DataHandler t = c.data.targetData;
            if (a.Name == NBoulder) { if (MC_PFx.Alive(t)) R.StartCoroutine(Boulder(c, t)); return true; }
            if (a.Name == NSpikes) { if (MC_PFx.Alive(t)) Spikes(c, t); return true; }
            if (a.Name == NWall) { R.StartCoroutine(Wall(c, t)); return true; }
            if (a.Name == NProp) { if (MC_PFx.Alive(t)) R.StartCoroutine(Prop(c, t)); return true; }
            return false;
        }

        // ---------- shared landing ----------
        private static Vector3 Forward(MC_AbilityCtx c, DataHandler t)
        {
            // With no target, the caster's own facing is used. The zero-length fallback covers a
            // target straight above or below.
            Vector3 f = t != null && t.mainRig != null ? t.mainRig.position - c.data.mainRig.position : c.data.mainRig.transform.forward; f.y = 0f;
            return f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
        }
        /// <summary>
        /// Horizontal speed covers the gap in exactly time seconds, and the extra 0.5·g·time lifts
        /// it so gravity brings it back to the target height. For level ground, time 0.7 and g
        /// 9.81, vy is about 3.43, and 3.43·0.7 − 4.905·0.49 ≈ 0.
        /// </summary>
        private static Vector3 Arc(Vector3 from, Vector3 to, float time) { var v = (to - from) / time; v.y = (to.y - from.y) / time + 0.5f * -Physics.gravity.y * time; return v; }
        /// <summary>
        /// Each hurt unit is knocked outward horizontally at strength 8. A unit exactly at the
        /// centre gets a zero push, because normalizing a zero vector yields zero.
        /// </summary>
        private static void Land(MC_AbilityCtx c, Vector3 at, float damage, float radius)
        {
            Vector3 land = MC_PFx.Ground(at);
            foreach (var u in MC_PQ.Within(land, radius, true, c.data.team, false))
            { if (!MC_PFx.Alive(u)) continue; Vector3 o2 = u.mainRig.position - land; o2.y = 0f; MC_AnimeKit.Hurt(c, u, damage, o2.normalized * 8f, 5f); }
            MC_Vfx.Crater(land, radius * 0.6f);
            MC_Rocks.Burst(land + Vector3.up * 0.3f, 14, 7f, 0.22f);
            MC_Vfx.Burst(land + Vector3.up * 0.2f, MC_Crush2.Dust, 24, 4f, 0.8f, 0.9f, 0.1f, radius * 0.5f);
            MC_CamShake.Shake(0.2f, 0.25f);
        }

        // ---------- Rip and Throw Boulder : tear a rock out of the ground, hurl it ----------
        private static IEnumerator Boulder(MC_AbilityCtx c, DataHandler t)
        {
            // Scaled by the caster's height, floored at 0.6 so small units still throw a usable
            // rock.
            float size = Mathf.Max(0.6f, c.unit.transform.localScale.y);
            Vector3 fwd = Forward(c, t), pit = MC_PFx.Ground(c.data.mainRig.position + fwd * 1.3f * size);

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Quake, 0.35f, 1f, 0.5f);
            MC_Crush2.Rip(pit, 1.4f * size);
            GameObject slab = MC_Crush2.Chunk(pit, 0.9f * size, 0.8f * size);            // the piece that was torn up
            MC_Rocks.Burst(pit, 10, 5f, 0.18f);

            // Ends after 0.5 s, or early if the slab is gone or the caster dies.
            float t0 = Time.time; while (Time.time < t0 + 0.5f && slab != null && MC_PFx.Alive(c.data))  // lifted overhead
            {
                // Smoothstep easing: f = 0.25 gives e ≈ 0.156, f = 0.5 gives 0.5, so the lift
                // starts and ends slowly.
                float f = (Time.time - t0) / 0.5f, e = f * f * (3f - 2f * f);
                // Recomputed each frame so the slab follows a caster that moves while lifting.
                Vector3 over = c.data.mainRig.position + Vector3.up * 1.6f * size + fwd * 0.2f;
                slab.transform.position = Vector3.Lerp(pit, over, e);
                slab.transform.Rotate(Vector3.right, 90f * Time.deltaTime, Space.Self); yield return null;
            }
            if (slab == null) yield break;
            // A dead caster or target destroys the slab rather than leaving it hanging in the air.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) { Object.Destroy(slab); yield break; }

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.OverheadSlam, 0.06f);                 // the throw
            // The lead time, 0.7 s, must match both the Arc time and the flight loop length so the
            // slab arrives where the aim was predicted.
            Vector3 start = slab.transform.position, aim = MC_AimLead.Point(t, start, 0.7f, false, c.data);
            Vector3 v = Arc(start, aim, 0.7f);
            // Position is set from the closed-form parabola rather than by physics, so the path is
            // exact. The last frame lands just short of 0.7 s, close to the aim point.
            t0 = Time.time; while (Time.time < t0 + 0.7f && slab != null)
            { float e = Time.time - t0; slab.transform.position = start + v * e + 0.5f * Physics.gravity * e * e; slab.transform.Rotate(new Vector3(1f, 0.3f, 0f), 240f * Time.deltaTime, Space.Self); yield return null; }
            if (slab == null) yield break;
            Vector3 at = slab.transform.position; Object.Destroy(slab);
            Land(c, at, c.amount, Mathf.Max(1f, c.radius));
            // Four loose rigidbody fragments scatter from the impact and are destroyed after 6 s.
            for (int i = 0; i < 4; i++)                                                   // it came apart on landing
            {
                GameObject rb = MC_Crush2.Boulder(MC_PFx.Ground(at) + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f,
                    UnityEngine.Random.Range(0.25f, 0.45f) * size);
                var body = rb.AddComponent<Rigidbody>(); rb.AddComponent<SphereCollider>(); body.mass = 30f;
                body.velocity = (UnityEngine.Random.insideUnitSphere + Vector3.up) * 4f; Object.Destroy(rb, 6f);
            }
        }

        // ---------- Stone Spikes : rock under the target and the nearest enemies around it ----------
        private static void Spikes(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.GroundStomp, 0.2f);
            var near = MC_PQ.Within(t.mainRig.position, Mathf.Max(1f, c.radius), true, c.data.team, false);
            // Sorted by squared distance from the target, so the nearest units receive pillars
            // first when the cap cuts the list.
            near.Sort((x, y) =>
            {
                Vector3 ax = x.mainRig.position - t.mainRig.position, ay = y.mainRig.position - t.mainRig.position;
                return ax.sqrMagnitude.CompareTo(ay.sqrMagnitude);
            });
            // Zero or negative counts default to 5, and the result is clamped to 1–12, so 20
            // becomes 12.
            int cap = Mathf.Clamp(c.count > 0 ? c.count : 5, 1, 12);
            // A dead entry still uses up one of the capped slots.
            for (int i = 0; i < near.Count && i < cap; i++) if (MC_PFx.Alive(near[i])) R.StartCoroutine(MC_Crush2.EarthPillar(c, near[i], c.amount, 16f));
        }

        // ---------- Earth Wall : a slab that rises between here and the enemy, then crumbles ----------
        private static IEnumerator Wall(MC_AbilityCtx c, DataHandler t)
        {
            Vector3 fwd = Forward(c, t);
            // The wall stands 40% of the way to the target, kept between 2 and 5 m: at 10 m it is
            // 4 m out, at 20 m it is 5 m out, and with no target it is 3 m out.
            float gap = t != null && t.mainRig != null ? Mathf.Clamp((t.mainRig.position - c.data.mainRig.position).magnitude * 0.4f, 2f, 5f) : 3f;
            Vector3 centre = MC_PFx.Ground(c.data.mainRig.position + fwd * gap);
            // A duration of zero or less means 6 s, then clamped to 1–30 s.
            float width = Mathf.Clamp(c.radius, 2f, 14f), lasts = Mathf.Clamp(c.duration > 0f ? c.duration : 6f, 1f, 30f);

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.WideSpell, 0.2f);
            var anchor = new GameObject("MC_EarthWall");
            // Facing fwd makes local x run across the approach line (the width) and local z the
            // thickness. The anchor starts 3 m underground.
            anchor.transform.SetPositionAndRotation(centre - Vector3.up * 3f, Quaternion.LookRotation(fwd, Vector3.up));
            anchor.layer = LayerMask.NameToLayer("Map");
            var bc = anchor.AddComponent<BoxCollider>();
            // Centre raised by half the height, so the collider spans from the anchor origin up to
            // 3 m.
            bc.size = new Vector3(width, 3f, 0.9f); bc.center = new Vector3(0f, 1.5f, 0f);
            // About one rock per 1.1 m: width 6 gives round(5.45) = 5 pieces, and never fewer than
            // 2.
            int pieces = Mathf.Max(2, Mathf.RoundToInt(width / 1.1f));
            for (int i = 0; i < pieces; i++)
            {
                // Centres of equal slices: piece 0 of 5 across 6 m sits at 0.6 − 3 = −2.4.
                float x = (i + 0.5f) / pieces * width - width * 0.5f;
                var r = MC_Crush2.Rock("chunk", Vector3.zero, Quaternion.identity, Vector3.one);
                // Passing false keeps the values set next as local to the anchor, and the children
                // are destroyed with it.
                r.transform.SetParent(anchor.transform, false);
                r.transform.localPosition = new Vector3(x, 3f * UnityEngine.Random.Range(0.85f, 1.05f), UnityEngine.Random.Range(-0.1f, 0.1f));
                r.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-6f, 6f));
                r.transform.localScale = new Vector3(width / pieces * 0.75f, 3f * UnityEngine.Random.Range(0.9f, 1.1f), 0.7f);
            }
            MC_UnitOps.world.Add(anchor); MC_Crush2.Crack(centre, width * 0.6f, 12f);

            float t0 = Time.time, raise = 0.35f;                                          // up out of the ground
            while (Time.time < t0 + raise && anchor != null)
            {
                // Rises linearly over 0.35 s, shedding one debris burst per frame somewhere along
                // its length.
                float f = (Time.time - t0) / raise; anchor.transform.position = centre - Vector3.up * 3f * (1f - f);
                MC_Rocks.Burst(centre + anchor.transform.right * UnityEngine.Random.Range(-width, width) * 0.5f, 1, 4f, 0.12f); yield return null;
            }
            if (anchor == null) yield break;
            // Snapped to its final height because the last frame usually stops short of f = 1.
            anchor.transform.position = centre;
            foreach (var u in MC_PFx.Units())
                if (MC_PFx.Alive(u) && u.mainRig != null)
                {
                    // Units inside the footprint (|x| under half the width, |z| under 0.8) are
                    // shoved out along the wall's forward axis with an upward kick. Those with z
                    // of −0.01 or more go toward the target side, and the rest go back.
                    Vector3 lp = anchor.transform.InverseTransformPoint(u.mainRig.position);
                    if (Mathf.Abs(lp.x) < width * 0.5f && Mathf.Abs(lp.z) < 0.8f)
                        MC_UnitOps.Impulse(u, anchor.transform.forward * Mathf.Sign(lp.z + 0.01f) * 6f + Vector3.up * 4f);
                }
            MC_Vfx.Burst(centre + Vector3.up * 0.3f, MC_Crush2.Dust, 30, 4f, 0.9f, 0.9f, 0.1f, width * 0.4f);

            yield return new WaitForSeconds(lasts);
            if (anchor == null) yield break;
            // After the wait, it sinks 3 m linearly over 0.6 s, with a 40% chance of debris each
            // frame, and is then destroyed.
            t0 = Time.time; const float sink = 0.6f;
            while (Time.time < t0 + sink && anchor != null)
            {
                float f = (Time.time - t0) / sink; anchor.transform.position = centre - Vector3.up * 3f * f;
                if (UnityEngine.Random.value < 0.4f) MC_Rocks.Burst(centre + Vector3.up * 3f * (1f - f) + anchor.transform.right * UnityEngine.Random.Range(-width, width) * 0.5f, 2, 3f, 0.16f);
                yield return null;
            }
            if (anchor != null) Object.Destroy(anchor);
        }

        public static readonly AbAction[] Entries = new[]
        {
            MC_AnimeKit.A(NBoulder, "Attack", AbAim.NearestEnemy, "Tears a slab of ground out of the floor (leaving a hole), lifts it overhead and hurls it at the target; it smashes into rubble where it lands.", "Damage", 120, "Splash radius (m)", 3f),
            MC_AnimeKit.A(NSpikes, "Attack", AbAim.NearestEnemy, "Stamps the ground: stone spikes burst up under the target and the enemies around it, launching them.", "Damage", 90, "Radius (m)", 6f, countLabel: "Spikes", count: 5),
            MC_AnimeKit.A(NWall, "Support", AbAim.NearestEnemy, "Raises a wall of rock between it and the enemy that stops shots and units, then crumbles.", null, 0f, "Wall width (m)", 6f, "Lasts (s)", 6f),
            MC_AnimeKit.A(NProp, "Attack", AbAim.NearestEnemy, "Rips a tree, rock or crate already on the map out of the ground and throws it at the target. Props go back when the battle ends.", "Damage", 100, "Reach for props (m)", 8f),
        };

        // ---------- Throw Map Prop : rip something already on the map and throw it ----------
        private static IEnumerator Prop(MC_AbilityCtx c, DataHandler t)
        {
            // Prop search reach is clamped to 2–20 m.
            float range = Mathf.Clamp(c.radius, 2f, 20f);
            Bounds b = default(Bounds);
            // The call fills b with the prop's bounds, which later size the hole, the lift height
            // and the impact radius.
            Rigidbody slab = MC_Impact.TakeProp(c.data.mainRig.position, range, ref b);
            // Runs Boulder as a nested coroutine, then ends, so this ability never does both.
            if (slab == null) { yield return Boulder(c, t); yield break; }                 // nothing movable nearby — a rock it is

            float size = Mathf.Max(0.6f, c.unit.transform.localScale.y);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.ThrowUp, 0.25f, 1f, 0.5f);
            MC_Rocks.Burst(new Vector3(b.center.x, b.min.y, b.center.z), 10, 5f, 0.18f); // dust where it came out
            // The hole is 1.2 times the prop's larger horizontal half-extent.
            MC_Crush2.Rip(MC_PFx.Ground(b.center), Mathf.Max(b.extents.x, b.extents.z) * 1.2f);

            // With gravity off, the velocity steering alone holds the prop up.
            slab.useGravity = false;                                                      // lift by setting velocity
            float t0 = Time.time;
            while (Time.time < t0 + 0.6f && slab != null && MC_PFx.Alive(c.data))
            {
                // Raised by the prop's half-height so its bottom clears the caster.
                Vector3 over = c.data.mainRig.position + Vector3.up * (1.6f * size + b.extents.y);
                // Proportional steering: 2 m off target gives 16 m/s, shrinking as it closes.
                // Waiting for each fixed step keeps this in line with physics.
                slab.velocity = (over - slab.worldCenterOfMass) * 8f;                     // settle onto the point, move the mass with it
                slab.angularVelocity = Vector3.ClampMagnitude(slab.angularVelocity, 2f);
                yield return new WaitForFixedUpdate();
            }
            if (slab == null) yield break;
            // Gravity is restored before the alive check, so an abandoned prop still falls.
            slab.useGravity = true;
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.OverheadSlam, 0.06f);
            Vector3 start = slab.worldCenterOfMass, aim = MC_AimLead.Point(t, start, 0.8f, false, c.data);
            // Gravity is back on, so the real physics follows the same parabola Arc assumed, over
            // 0.8 s.
            slab.velocity = Arc(start, aim, 0.8f);
            slab.angularVelocity = UnityEngine.Random.onUnitSphere * 3f;
            t0 = Time.time;
            while (Time.time < t0 + 1.5f && slab != null)                                  // stop at impact
            {
                Vector3 p = slab.worldCenterOfMass;
                // The first 0.25 s are ignored so the check cannot fire while the prop is still at
                // the caster. After that, the flight stops once the centre is within max(0.8,
                // half-height) of the ground or the Within query finds any unit near it.
                if (Time.time > t0 + 0.25f && (p.y - MC_PFx.Ground(p).y < Mathf.Max(0.8f, b.extents.y) ||
                    MC_PQ.Within(p, Mathf.Max(1f, b.extents.magnitude), true, c.data.team, false).Count > 0)) break;
                yield return new WaitForFixedUpdate();
            }
            // Damage lands even if the 1.5 s limit ran out, but not if the prop was destroyed in
            // flight.
            if (slab != null) Land(c, slab.worldCenterOfMass, c.amount, Mathf.Max(1.5f, b.extents.magnitude + 0.5f));
        }
    }
}
