/*
 * Answers whether a hostile projectile is on course to pass close to a given point. Two pools feed
 * it: a dictionary of scene projectiles, rebuilt from the scene cache at most every 0.15 s of
 * unscaled time, and a list of transforms registered through Track. Each Near call refreshes the
 * pools, re-measures every shot's velocity once per frame, then tests each shot against the point.
 * A shot whose team was never resolved counts as hostile.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Hostile projectiles - mod shots, game projectiles and explicitly tracked transforms - and
    /// whether one of them will reach a body.
    /// </summary>
    public static class MC_Incoming
    {
        /// <summary>
        /// Keyed by the shot's GameObject instance ID, so a projectile keeps its Shot, and with it
        /// its last sample and velocity, across refreshes.
        /// </summary>
        private static readonly Dictionary<int, Shot> shots = new Dictionary<int, Shot>();
        /// <summary>
        /// Not keyed, so tracking one transform twice adds two entries; entries leave only once the
        /// transform is destroyed or inactive in the hierarchy.
        /// </summary>
        private static readonly List<Shot> tracked = new List<Shot>();
        private static float next;
        /// <summary>
        /// Largest sideways miss, in world units and before adding the shot's size, that still
        /// counts as reaching the body.
        /// </summary>
        private const float BodyReach = 2f;

        public static void Track(Transform t, Team team)
        {
            if (t == null) return;
            // The caller's team is taken as known, so Measure never looks up a TeamHolder for
            // tracked shots.
            tracked.Add(new Shot { t = t, known = true, team = team, last = t.position, lastTime = Time.time });
        }

        private class Shot
        {
            public Transform t;
            public MoveTransform move;
            public Rigidbody body;
            public bool known;
            public Team team;
            public float size;
            public Vector3 last, vel;
            public float lastTime;
        }

        private static Shot Wrap(Component c, float size = 0f)
        {
            int id = c.gameObject.GetInstanceID();
            Shot s;
            if (!shots.TryGetValue(id, out s))
            {
                s = new Shot
                {
                    t = c.transform,
                    move = c.GetComponentInParent<MoveTransform>(),
                    body = c.GetComponentInParent<Rigidbody>(),
                    size = size,
                    last = c.transform.position,
                    lastTime = Time.time
                };
                // Without a TeamHolder the team stays unknown, and Measure retries the lookup each
                // time it runs.
                TeamHolder th = c.GetComponentInParent<TeamHolder>();
                if (th != null) { s.known = true; s.team = th.team; }
                shots[id] = s;
            }
            return s;
        }

        private static void Refresh()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.15f;
            var alive = new HashSet<int>();
            foreach (MC_Shot s in MC_SceneCache.AllShots())
                if (s.Alive) alive.Add(Wrap(s.transform, s.Size).t.gameObject.GetInstanceID());
            foreach (ProjectileHit p in MC_SceneCache.ProjectileHits())
            {
                if (p == null || !p.isActiveAndEnabled) continue;
                alive.Add(Wrap(p).t.gameObject.GetInstanceID());
            }
            var gone = new List<int>();
            // Shots not seen active in this pass, or whose transform is destroyed, are dropped;
            // keys are collected first because the dictionary cannot change while it is being
            // enumerated.
            foreach (var kv in shots)
                if (!alive.Contains(kv.Key) || kv.Value.t == null) gone.Add(kv.Key);
            foreach (int k in gone) shots.Remove(k);
            tracked.RemoveAll(s => s.t == null || !s.t.gameObject.activeInHierarchy);
        }

        private static void Measure(Shot s)
        {
            if (!s.known)
            {
                TeamHolder th = s.t.GetComponentInParent<TeamHolder>();
                if (th != null) { s.known = true; s.team = th.team; }
            }
            Vector3 now = s.t.position;
            float dt = Time.time - s.lastTime;
            // Velocity comes from the MoveTransform, then from a non-kinematic Rigidbody, each
            // only above 0.5 units a second, and otherwise from the position change since the last
            // sample.
            if (s.move != null && s.move.velocity.sqrMagnitude > 0.25f) s.vel = s.move.velocity;
            else if (s.body != null && !s.body.isKinematic && s.body.velocity.sqrMagnitude > 0.25f)
                s.vel = s.body.velocity;
            else if (dt > 0.0001f)
            {
                Vector3 v = (now - s.last) / dt;
                // A slow difference is accepted only once more than 0.3 s have passed; until then
                // the method returns without moving the sample, so displacement builds up.
                // Example: 0.1 units in 0.5 s gives 0.2 u/s, under the floor but taken.
                if (v.sqrMagnitude > 0.25f || dt > 0.3f) s.vel = v;
                else return;
            }
            s.last = now;
            s.lastTime = Time.time;
        }

        private static bool Coming(Shot s, Team mine, Vector3 pos, float range)
        {
            if (s.t == null || (s.known && s.team == mine)) return false;
            float speed = s.vel.magnitude;
            if (speed < 0.5f) return false;
            Vector3 p = s.t.position, dir = s.vel / speed;
            Vector3 rel = pos - p;
            // Distance ahead along the flight line; zero or less means the shot is level with or
            // past the point.
            float along = Vector3.Dot(rel, dir);
            if (along <= 0f) return false;
            // Closest approach of the flight line; with size 0 it must pass within 2 units.
            if ((p + dir * along - pos).magnitude > BodyReach + s.size) return false;
            float gate = range + s.size;
            if (rel.magnitude <= gate) return true;
            // Otherwise a hit only if the stretch flown in span seconds comes within the gate. At
            // 60 fps span is about 0.025 s, so a 200 u/s shot sweeps 5 units; span never exceeds
            // 0.05 s.
            float span = Mathf.Min(0.05f, 1.5f * Mathf.Max(Time.deltaTime, 0.008f));
            return MC_AnimeKit.SegDist(pos, p, p + s.vel * span) <= gate;
        }

        /// <summary>True if a hostile projectile will reach this body within about 'range'.</summary>
        public static bool Near(Team mine, Vector3 pos, float range)
        {
            Refresh();
            // Measuring once per frame, however many bodies call Near, keeps finite differences
            // from being taken over zero-length gaps.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                foreach (Shot s in shots.Values) if (s.t != null) Measure(s);
                foreach (Shot s in tracked) if (s.t != null) Measure(s);
            }
            foreach (Shot s in shots.Values) if (Coming(s, mine, pos, range)) return true;
            foreach (Shot s in tracked) if (Coming(s, mine, pos, range)) return true;
            return false;
        }
        private static int frame = -1;
    }
}
