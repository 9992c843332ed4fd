// Stand-in for the core plug-in (garneno.unitcreator): MC_InfinityGuard and MC_InfinityField, the core's
// "infinity" barrier: a unit that guards keeps a sphere around it in which its foes' shots, thrown
// things and beams stop short.
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_InfinityGuard
    {
        private class Sphere { public DataHandler owner; public Vector3 centre; public float radius; public float seen; }

        // Guards are renewed every frame by their owner and drop when no longer renewed.
        private static readonly Dictionary<DataHandler, Sphere> guards = new Dictionary<DataHandler, Sphere>();

        public static bool Active
        {
            get { Prune(); return guards.Count > 0; }
        }

        public static void Guard(DataHandler owner, Vector3 centre, float radius)
        {
            if (!MC_PFx.Alive(owner)) return;
            if (!guards.TryGetValue(owner, out Sphere s)) guards[owner] = s = new Sphere { owner = owner };
            s.centre = centre;
            s.radius = radius;
            s.seen = Time.time;
        }

        private static void Prune()
        {
            var gone = new List<DataHandler>();
            foreach (var kv in guards)
                if (Time.time - kv.Value.seen > 0.25f || !MC_PFx.Alive(kv.Key)) gone.Add(kv.Key);
            foreach (DataHandler d in gone) guards.Remove(d);
        }

        private static IEnumerable<Sphere> Foes(Team team, Unit by)
        {
            Prune();
            foreach (Sphere s in guards.Values)
                if (s.owner.team != team && (by == null || s.owner.unit != by)) yield return s;
        }

        // Where the segment a..b first enters the sphere grown by reach, if it does.
        private static bool Enters(Vector3 a, Vector3 b, Sphere s, float reach, out Vector3 at)
        {
            at = b;
            float r = s.radius + reach;
            if ((a - s.centre).magnitude <= r) { at = a; return true; }
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.0001f) return false;
            d /= len;
            float along = Vector3.Dot(s.centre - a, d);
            Vector3 closest = a + d * Mathf.Clamp(along, 0f, len);
            float miss = (closest - s.centre).magnitude;
            if (miss > r) return false;
            float back = Mathf.Sqrt(Mathf.Max(0f, r * r - miss * miss));
            float t = Mathf.Clamp(along - back, 0f, len);
            if (along - back > len) return false;
            at = a + d * t;
            return true;
        }

        // A foe's shot moving from 'from' to 'to' this frame: when it meets a guard, 'to' becomes the
        // spot where it is held and the answer is true. A natural block (the guard's own stop)
        // shows its ripple.
        public static bool HoldsShot(Vector3 from, ref Vector3 to, Team team, Unit by, float reach, bool naturalBlock = true)
        {
            foreach (Sphere s in Foes(team, by))
            {
                if (!Enters(from, to, s, reach, out Vector3 at)) continue;
                to = at;
                if (naturalBlock) MC_PFx.Pulse(at, 0.05f, 0.4f, new Color(0.8f, 0.9f, 1f, 0.6f), 0.02f, 0.25f);
                return true;
            }
            return false;
        }

        // The end of a foe's beam from 'from' to 'to': cut where it meets a guard.
        public static Vector3 BeamEnd(Vector3 from, Vector3 to, Team team, Unit by, float width)
        {
            Vector3 end = to;
            float best = (to - from).magnitude;
            foreach (Sphere s in Foes(team, by))
            {
                if (!Enters(from, to, s, width, out Vector3 at)) continue;
                float d = (at - from).magnitude;
                if (d < best) { best = d; end = at; }
            }
            return end;
        }

        // Holds a caught object where it was stopped, shaking, until the guard drops or 1.5 s pass.
        public static IEnumerator Hang(Transform obj, Vector3 at, Team team, Unit by, float reach)
        {
            float end = Time.time + 1.5f;
            while (obj != null && Time.time < end)
            {
                bool held = false;
                foreach (Sphere s in Foes(team, by))
                    if ((at - s.centre).magnitude <= s.radius + reach + 0.5f) held = true;
                if (!held) yield break;
                obj.position = at + Random.insideUnitSphere * 0.03f;
                yield return null;
            }
        }

        // True when d keeps a guard up against the attacker's team.
        public static bool Repels(DataHandler d, Unit by)
        {
            if (d == null || by == null || by.data == null) return false;
            Prune();
            return guards.TryGetValue(d, out Sphere s) && by.data.team != d.team
                && (by.data.mainRig == null || (by.data.mainRig.position - s.centre).magnitude > s.radius * 0.5f);
        }

        // The unit standing at a point, if any.
        public static Unit UnitAt(Vector3 at)
        {
            Unit best = null;
            float near = 1.5f;
            foreach (DataHandler d in MC_PFx.Units())
            {
                float dist = (d.mainRig.position - at).magnitude;
                if (dist < near) { near = dist; best = d.unit; }
            }
            return best;
        }

        public static void StopBody(DataHandler d)
        {
            if (!MC_PFx.Alive(d)) return;
            foreach (Rigidbody rb in MC_PFx.Rigs(d))
                if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        public static void ClearTrail(GameObject go)
        {
            if (go == null) return;
            foreach (TrailRenderer t in go.GetComponentsInChildren<TrailRenderer>()) if (t != null) t.Clear();
        }

        // A thrown unit: stopped dead if it flies into a guard of the thrower's foes within seconds.
        public static IEnumerator WatchThrown(DataHandler d, float seconds, Team team, Unit by)
        {
            float end = Time.time + seconds;
            Vector3 last = MC_PFx.Alive(d) ? d.mainRig.position : Vector3.zero;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                Vector3 now = d.mainRig.position;
                Vector3 held = now;
                if (HoldsShot(last, ref held, team, by, 0.5f, true)) { StopBody(d); yield break; }
                last = now;
                yield return null;
            }
        }
    }

    public static class MC_InfinityField
    {
        private static readonly Dictionary<int, float> heldSince = new Dictionary<int, float>();

        // Holds a shot that is inside the field: it stops where it is, and drops after holdFor seconds.
        public static bool Hold(MC_Shot shot, Vector3 centre, float radius, float holdFor, bool fx)
        {
            if (shot == null || !shot.Alive) return false;
            if ((shot.position - centre).magnitude > radius + shot.Size)
            {
                heldSince.Remove(shot.Id);
                return false;
            }
            if (!heldSince.TryGetValue(shot.Id, out float since)) heldSince[shot.Id] = since = Time.time;
            shot.velocity = Vector3.zero;
            if (fx && since == Time.time) MC_PFx.Pulse(shot.position, 0.05f, 0.5f, new Color(0.8f, 0.9f, 1f, 0.6f), 0.02f, 0.3f);
            if (Time.time - since >= holdFor)
            {
                heldSince.Remove(shot.Id);
                shot.Kill();
            }
            return true;
        }
    }
}
