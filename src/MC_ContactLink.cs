/*
 * Looks up a static HitFrom(Vector3, Vector3, float) method on MC_MeleeRuntime by reflection,
 * caches it, and calls it, returning the result as IDisposable or null.
 */
using System;
using UnityEngine;

namespace GarneNo
{
    public static class MC_ContactLink
    {
        static bool looked;
        static System.Reflection.MethodInfo seg;

        /// <summary>
        /// The point form passes the same position as both ends of the segment.
        /// </summary>
        public static IDisposable From(Vector3 at, float radius) { return From(at, at, radius); }

        public static IDisposable From(Vector3 a, Vector3 b, float radius)
        {
            // The lookup runs only once; if it fails, seg stays null and every later call returns
            // null without retrying.
            if (!looked)
            {
                looked = true;
                try
                {
                    var t = typeof(MC_MeleeRuntime);
                    seg = t.GetMethod("HitFrom", new[] { typeof(Vector3), typeof(Vector3), typeof(float) });
                }
                catch (Exception) { seg = null; }
            }
            if (seg == null) return null;
            try { return seg.Invoke(null, new object[] { a, b, radius }) as IDisposable; }
            catch (Exception) { return null; }
        }
    }
}
