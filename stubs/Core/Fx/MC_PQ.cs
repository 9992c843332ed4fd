// Stand-in for the core plug-in (garneno.unitcreator): MC_PQ and MC_PQ2, the core's small queries and
// helpers that its effects lean on (nearest and nearby units, enemy shots, delayed calls, plain
// primitives, visibility), and MC_PB and MC_ExplosionHelper, its area blasts.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_PQ
    {
        /// <summary>Runs an action after some seconds (on the effect host).</summary>
        public static void Later(float secs, Action act)
        {
            if (act == null) return;
            MC_FxHost.Run(LaterRoutine(secs, act));
        }

        static IEnumerator LaterRoutine(float secs, Action act)
        {
            if (secs > 0f) yield return new WaitForSeconds(secs);
            act();
        }

        /// <summary>Living units within range. With byTeam, only foes of team (or, with allies, only members of it).</summary>
        public static List<DataHandler> Within(Vector3 at, float range, bool byTeam, Team team, bool allies = false)
        {
            var list = new List<DataHandler>();
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (byTeam && (d.team == team) != allies) continue;
                if ((d.mainRig.position - at).magnitude <= range) list.Add(d);
            }
            return list;
        }

        /// <summary>The nearest living unit within range (filtered as Within), skipping any listed; null when none.</summary>
        public static DataHandler Nearest(Vector3 at, float range, bool byTeam, Team team, bool allies = false, DataHandler[] skip = null)
        {
            DataHandler best = null;
            float bestD = range;
            foreach (DataHandler d in Within(at, range, byTeam, team, allies))
            {
                if (skip != null && Array.IndexOf(skip, d) >= 0) continue;
                float dist = (d.mainRig.position - at).magnitude;
                if (dist <= bestD) { bestD = dist; best = d; }
            }
            return best;
        }
    }

    public static class MC_PQ2
    {
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>Every live projectile in the scene.</summary>
        public static List<ProjectileHit> Projectiles()
        {
            var list = new List<ProjectileHit>();
            foreach (ProjectileHit p in UnityEngine.Object.FindObjectsOfType<ProjectileHit>())
                if (p != null && !p.done) list.Add(p);
            return list;
        }

        /// <summary>Projectiles within range of a point that are not of self's team.</summary>
        public static List<ProjectileHit> EnemyShots(Vector3 at, float range, GameObject self)
        {
            Team mine = default(Team);
            bool haveTeam = MC_PFx.TryTeam(self, ref mine);
            var list = new List<ProjectileHit>();
            foreach (ProjectileHit p in Projectiles())
            {
                if ((p.transform.position - at).magnitude > range) continue;
                Team theirs = default(Team);
                if (haveTeam && MC_PFx.TryTeam(p.gameObject, ref theirs) && theirs == mine) continue;
                list.Add(p);
            }
            return list;
        }

        public static void SetVisible(GameObject go, bool visible)
        {
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }

        /// <summary>A plain primitive in a colour, with or without its collider; the caller owns it.</summary>
        public static GameObject Prim(PrimitiveType type, Color col, bool collider)
        {
            var go = GameObject.CreatePrimitive(type);
            if (!collider)
            {
                var c = go.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.Destroy(c);
            }
            var r = go.GetComponent<MeshRenderer>();
            if (r != null) r.sharedMaterial = FxKit.Mat(col);
            return go;
        }
    }

    public static class MC_PB
    {
        /// <summary>
        /// An area blast: damage (falling off with distance unless falloff is 0), a push out and up,
        /// foes only unless friendlyFire, and a look when fx is on; onHit runs for each unit struck.
        /// </summary>
        public static void Blast(Vector3 at, float radius, float damage, int falloff, float push, float lift, bool friendlyFire, bool fx,
                                 Team team, Unit by, Color col, float size, Action<DataHandler> onHit = null, float shake = 0f)
        {
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (!friendlyFire && d.team == team) continue;
                if (by != null && d.unit == by) continue;
                Vector3 rel = d.mainRig.position - at;
                float dist = rel.magnitude;
                if (dist > radius) continue;
                float k = falloff == 0 ? 1f : Mathf.Clamp01(1f - dist / Mathf.Max(0.01f, radius));
                Vector3 dir = dist > 0.001f ? rel / dist : Vector3.up;
                MC_PFx.Damage(d, damage * k, dir, by);
                Knock(d, dir * push * k + Vector3.up * lift * k);
                if (onHit != null) onHit(d);
            }
            if (fx)
            {
                MC_Fx3.Fireball(at, size, col);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, radius, col, 0.5f);
            }
            if (shake > 0f) MC_CamShake.Shake(shake, 0.3f);
        }

        public static void Knock(DataHandler d, Vector3 velocity)
        {
            MC_UnitOps.Impulse(d, velocity);
        }
    }

    public static class MC_ExplosionHelper
    {
        /// <summary>
        /// An explosion: damage falling off over the radius and a push of force, sparing the host's
        /// team when spareTeam is set; an effect prefab (or the core's fireball) sized by size.
        /// </summary>
        public static void Explode(Vector3 pos, float damage, float radius, float force, GameObject effect, float size, AudioClip sound,
                                   bool spareTeam, Team hostTeam, Unit hostUnit)
        {
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (spareTeam && d.team == hostTeam) continue;
                Vector3 rel = d.mainRig.position - pos;
                float dist = rel.magnitude;
                if (dist > radius) continue;
                float k = Mathf.Clamp01(1f - dist / Mathf.Max(0.01f, radius));
                Vector3 dir = dist > 0.001f ? rel / dist : Vector3.up;
                MC_PFx.Damage(d, damage * k, dir, hostUnit);
                if (d.mainRig != null) d.mainRig.AddForce((dir + Vector3.up * 0.5f) * force * k, ForceMode.Impulse);
            }
            if (effect != null) MC_PFx.SpawnFx(effect, pos, Quaternion.identity, null, size);
            else MC_Fx3.Fireball(pos, size, new Color(1f, 0.55f, 0.15f));
            if (sound != null) AudioSource.PlayClipAtPoint(sound, pos);
        }
    }
}
