/*
 * Looks up meshes by name in a dictionary filled once, lazily, on the first lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Kits3Domain
    {
        private static Dictionary<string, Mesh> meshes;
        private static Material toon, toonFlat;

        public static Mesh Mesh(string name)
        {
            if (meshes == null)
            {
                // Assigned before Load runs, so a failed load is only logged, never retried, and
                // later lookups see whatever entries were added.
                meshes = new Dictionary<string, Mesh>();
                try { Load(); }
                catch (System.Exception e) { Debug.LogWarning("UC++ : domain models: " + e.Message); }
            }
            Mesh m;
            // A missing name returns null instead of throwing.
            meshes.TryGetValue(name, out m);
            return m;
        }
    }
}
