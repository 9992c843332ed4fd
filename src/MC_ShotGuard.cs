/*
 * Finds live hostile projectiles from the scene cache that will soon reach a sphere or a box, by
 * testing the path each shot covers in the next ahead seconds. Both queries fill and return one
 * shared static list, which the next call of either clears, so callers must use or copy the result
 * first.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // Projectile awareness for defense: anything heading for you soon, or
    // flying through a narrow wall-shaped box.
    public static class MC_ShotGuard
    {
        private static readonly List<MC_Shot> found = new List<MC_Shot>();

        public static List<MC_Shot> Coming(Vector3 centre, float radius, Team team, float ahead = 0.12f)
        {
            found.Clear();
            foreach (MC_Shot s in MC_SceneCache.AllShots())
            {
                if (!s.Alive || s.IsFriendly(team)) continue;
                Vector3 p = s.position, q = p + s.velocity * ahead;
                // A hit when the path's nearest point lies within radius plus the shot's size.
                if (MC_AnimeKit.SegDist(centre, p, q) <= radius + s.Size) found.Add(s);
            }
            return found;
        }

        public static List<MC_Shot> ThroughWall(Vector3 centre, Vector3 right, Vector3 fwd, float halfWidth, float halfHeight, float halfDepth, Team team, float ahead = 0.12f)
        {
            found.Clear();
            foreach (MC_Shot s in MC_SceneCache.AllShots())
            {
                if (!s.Alive || s.IsFriendly(team)) continue;
                Vector3 seg = s.position, v = s.velocity * ahead;
                float size = s.Size;
                for (int i = 0; i <= 6; i++)
                {
                    // Samples seven points from 0 to 1 along the path and tests each against the
                    // box half extents along fwd, right and world y, each padded by the shot size.
                    Vector3 o = seg + v * (i / 6f) - centre;
                    if (Mathf.Abs(Vector3.Dot(o, fwd)) > halfDepth + size) continue;
                    if (Mathf.Abs(Vector3.Dot(o, right)) > halfWidth + size) continue;
                    if (Mathf.Abs(o.y) > halfHeight + size) continue;
                    found.Add(s); break;
                }
            }
            return found;
        }
    }
}
