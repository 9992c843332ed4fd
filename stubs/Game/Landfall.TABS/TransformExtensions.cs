// Stand-in for the game (Landfall.TABS): its Transform helpers.
using UnityEngine;

namespace Landfall.TABS
{
    public static class TransformExtensions
    {
        // The first transform named name anywhere under t (depth first), or null.
        public static Transform FindChildRecursive(this Transform t, string name)
        {
            if (t == null) return null;
            foreach (Transform child in t)
            {
                if (child.name == name) return child;
                Transform found = child.FindChildRecursive(name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
