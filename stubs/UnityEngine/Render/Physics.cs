// Stand-in for the engine (UnityEngine): Physics. Rays and sweeps answer from a flat ground at height 0
// and nothing else; overlap queries also find the colliders of live objects whose bounds reach into
// the volume. There is no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static Collider s_Ground;
        static readonly List<KeyValuePair<Collider, Collider>> s_Ignored = new List<KeyValuePair<Collider, Collider>>();

        /// <summary>
        /// Only stored: with no simulation nothing in this stub reads it, while Unity applies it to
        /// rigidbodies on every physics step.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // The ground: a wide box whose top face is the plane y = 0, on the "Map" layer where one is named.
        internal static Collider Ground
        {
            // Unity has no built-in ground; this stub builds a hidden one the first time a query
            // needs it, so the first query creates a GameObject.
            get
            {
                if (s_Ground == null)
                {
                    int map = LayerMask.NameToLayer("Map");
                    var go = new GameObject("Ground") { layer = map >= 0 ? map : 0, hideFlags = HideFlags.HideAndDontSave };
                    var box = go.AddComponent<BoxCollider>();
                    box.size = new Vector3(100000f, 10f, 100000f);
                    box.center = new Vector3(0f, -5f, 0f);
                    s_Ground = box;
                }
                return s_Ground;
            }
        }

        static bool GroundInMask(int layerMask) { return (layerMask & (1 << Ground.gameObject.layer)) != 0; }

        // ---- rays ----
        static bool GroundRay(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 dir = direction.normalized;
            if (dir.y >= 0f || origin.y < 0f || !GroundInMask(layerMask)) return false;
            float distance = origin.y / -dir.y;
            if (distance > maxDistance) return false;
            hit = MakeHit(origin + dir * distance, Vector3.up, distance, Ground);
            hit.point = new Vector3(hit.point.x, 0f, hit.point.z);
            return true;
        }

        internal static RaycastHit MakeHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            var hit = new RaycastHit { point = point, normal = normal, distance = distance };
            hit.m_Collider = collider;
            return hit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) { return Raycast(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return Raycast(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return Raycast(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }

        /// <summary>
        /// The layer mask and distance are honoured, but the trigger setting is ignored and only
        /// the ground can be hit, whereas Unity tests the ray against every enabled collider in the
        /// scene.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit hit;
            return GroundRay(origin, direction, maxDistance, layerMask, out hit);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return GroundRay(origin, direction, maxDistance, layerMask, out hitInfo);
        }

        public static bool Raycast(Ray ray) { return Raycast(ray.origin, ray.direction); }
        public static bool Raycast(Ray ray, float maxDistance) { return Raycast(ray.origin, ray.direction, maxDistance); }
        public static bool Raycast(Ray ray, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, maxDistance, layerMask); }
        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray.origin, ray.direction, out hitInfo); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction); }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) { return RaycastAll(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) { return RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }

        /// <summary>
        /// At most one hit, the ground, comes back, while Unity returns every collider the ray
        /// passes through.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit hit;
            return GroundRay(origin, direction, maxDistance, layerMask, out hit) ? new[] { hit } : new RaycastHit[0];
        }

        public static RaycastHit[] RaycastAll(Ray ray) { return RaycastAll(ray.origin, ray.direction); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) { return RaycastAll(ray.origin, ray.direction, maxDistance); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask); }

        public static bool Linecast(Vector3 start, Vector3 end) { return Linecast(start, end, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal); }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit hit;
            return Linecast(start, end, out hit, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) { return Linecast(start, end, out hitInfo, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { return Linecast(start, end, out hitInfo, layerMask, QueryTriggerInteraction.UseGlobal); }

        /// <summary>
        /// Only the ground can block the line here; in Unity any collider between the two points
        /// does.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return GroundRay(start, d, d.magnitude, layerMask, out hitInfo);
        }

        // ---- sphere sweeps: the sphere touches the ground when its centre is one radius above it ----
        static bool GroundSphere(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 dir = direction.normalized;
            if (dir.y >= 0f || origin.y < radius || !GroundInMask(layerMask)) return false;
            float distance = (origin.y - radius) / -dir.y;
            if (distance > maxDistance) return false;
            Vector3 centre = origin + dir * distance;
            hit = MakeHit(new Vector3(centre.x, 0f, centre.z), Vector3.up, distance, Ground);
            return true;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo) { return SphereCast(origin, radius, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return SphereCast(origin, radius, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { return SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }

        /// <summary>
        /// Like the rays, the sweep can only strike the ground and the trigger setting is ignored;
        /// Unity sweeps the sphere against every collider.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return GroundSphere(origin, radius, direction, maxDistance, layerMask, out hitInfo);
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance) { return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance); }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask) { return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask); }

        // ---- overlaps: the ground and the colliders of live objects ----
        static Collider[] Overlapping(Func<Bounds, bool> touches, bool groundTouched, int layerMask, QueryTriggerInteraction qti)
        {
            // A collider counts as touching when its axis-aligned bounds do, so a round or rotated
            // collider near the volume can be returned where Unity, which tests the actual shapes,
            // would not return it.
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var result = new List<Collider>();
            if (groundTouched && GroundInMask(layerMask)) result.Add(Ground);
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c == s_Ground || !c.enabled || (c.isTrigger && !triggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (touches(c.bounds)) result.Add(c);
            }
            return result.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlapping(b => b.SqrDistance(position) <= radius * radius, position.y - radius <= 0f, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius) { return OverlapCapsule(point0, point1, radius, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask) { return OverlapCapsule(point0, point1, radius, layerMask, QueryTriggerInteraction.UseGlobal); }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlapping(b => SegmentToBounds(point0, point1, b) <= radius, Mathf.Min(point0.y, point1.y) - radius <= 0f, layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius) { return CheckSphere(position, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) { return CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        // Distance from a segment to a box, found by stepping along the segment (close enough for overlap tests).
        static float SegmentToBounds(Vector3 a, Vector3 b, Bounds box)
        {
            float best = float.MaxValue;
            const int steps = 16;
            for (int i = 0; i <= steps; i++)
                best = Mathf.Min(best, Mathf.Sqrt(box.SqrDistance(Vector3.Lerp(a, b, i / (float)steps))));
            return best;
        }

        // ---- pairs ----
        public static void IgnoreCollision(Collider collider1, Collider collider2) { IgnoreCollision(collider1, collider2, true); }

        /// <summary>
        /// The pair is only recorded and nothing in this stub reads the list, while in Unity it
        /// stops contacts between the two colliders in the simulation.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            s_Ignored.RemoveAll(p => (p.Key == collider1 && p.Value == collider2) || (p.Key == collider2 && p.Value == collider1));
            if (ignore) s_Ignored.Add(new KeyValuePair<Collider, Collider>(collider1, collider2));
        }
    }
}
