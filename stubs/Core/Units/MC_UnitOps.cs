// Stand-in for the core plug-in (garneno.unitcreator): MC_UnitOps, moving, throwing and spawning units,
// and the list of loose world pieces the core clears between battles.
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_UnitOps
    {
        // Loose pieces the pack leaves in the world; cleared when a battle ends.
        public static List<GameObject> world = new List<GameObject>();

        // Layers that block movement: the map (default layer).
        public static int MapMask = 1;

        // A sudden change of velocity on every rig of the body.
        public static void Impulse(DataHandler d, Vector3 velocity)
        {
            if (!MC_PFx.Alive(d)) return;
            // A pack may hold the push for later (a unit frozen in a time stop feels it on release).
            if (MC_Hooks.ImpulseHeld != null && MC_Hooks.ImpulseHeld(d, velocity)) return;
            foreach (Rigidbody rb in MC_PFx.Rigs(d))
                if (rb != null) rb.AddForce(velocity, ForceMode.VelocityChange);
        }

        // Puts the whole body at offset from where it is, stopped.
        public static void Teleport(DataHandler d, Vector3 offset)
        {
            if (!MC_PFx.Alive(d)) return;
            foreach (Rigidbody rb in TopRigs(d)) rb.position += offset;
            MC_TimedBuff.Shifted(d, offset);
            foreach (Rigidbody rb in MC_PFx.Rigs(d))
                if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        // Shifts the whole body by offset, keeping its motion.
        public static void Move(DataHandler d, Vector3 offset)
        {
            if (!MC_PFx.Alive(d)) return;
            foreach (Rigidbody rb in TopRigs(d)) rb.position += offset;
            MC_TimedBuff.Shifted(d, offset);
        }

        // The rigs not carried by another rig of the body (moving these moves the whole body once).
        private static List<Rigidbody> TopRigs(DataHandler d)
        {
            var all = new List<Rigidbody>();
            foreach (Rigidbody rb in MC_PFx.Rigs(d)) if (rb != null) all.Add(rb);
            var top = new List<Rigidbody>();
            foreach (Rigidbody rb in all)
            {
                bool carried = false;
                for (Transform p = rb.transform.parent; p != null && !carried; p = p.parent)
                    foreach (Rigidbody other in all)
                        if (other != rb && other.transform == p) { carried = true; break; }
                if (!carried) top.Add(rb);
            }
            return top;
        }

        // The part of offset from 'from' that stays clear of walls and above the ground.
        public static Vector3 SafeOffset(Vector3 from, Vector3 offset)
        {
            float len = offset.magnitude;
            if (len < 0.0001f) return offset;
            RaycastHit hit;
            if (Physics.Raycast(from, offset / len, out hit, len, MapMask, QueryTriggerInteraction.Ignore))
                offset = offset / len * Mathf.Max(0f, hit.distance - 0.3f);
            Vector3 to = from + offset;
            float floor = MC_PFx.Ground(to).y + 0.1f;
            if (to.y < floor) offset.y += floor - to.y;
            return offset;
        }

        public static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        public static GameObject AsGameObject(object o)
        {
            if (o is GameObject go) return go;
            if (o is Component c) return c.gameObject;
            return null;
        }

        // Spawns count units of bp in a small ring around at, facing fwd, at healthPct percent of their
        // health. noRepeat marks them so their own spawning powers do not copy them again.
        public static List<GameObject> SpawnUnits(UnitBlueprint bp, int count, Vector3 at, Vector3 fwd, Team team, float healthPct, bool noRepeat)
        {
            var made = new List<GameObject>();
            if (bp == null) return made;
            Quaternion rot = Quaternion.LookRotation(Flat(fwd).sqrMagnitude > 0.0001f ? Flat(fwd) : Vector3.forward);
            for (int i = 0; i < count; i++)
            {
                Vector3 p = at;
                if (count > 1)
                {
                    float a = 360f * i / count * Mathf.Deg2Rad;
                    p += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.5f;
                }
                GameObject[] objs = bp.Spawn(MC_PFx.Ground(p) + Vector3.up * 0.1f, rot, team, 1f, null);
                if (objs == null) continue;
                foreach (GameObject g in objs)
                {
                    if (g == null) continue;
                    if (noRepeat) g.AddComponent<MC_NoRepeatPowers>();
                    Unit u = g.GetComponent<Unit>();
                    if (u != null && u.data != null && healthPct > 0f)
                        u.data.health = Mathf.Max(1f, u.data.maxHealth * Mathf.Clamp(healthPct, 0f, 100f) / 100f);
                    made.Add(g);
                }
            }
            return made;
        }
    }

    // Marks a spawned copy: its spawning powers do not spawn further copies.
    public class MC_NoRepeatPowers : MonoBehaviour
    {
    }
}
