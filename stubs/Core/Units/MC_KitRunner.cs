// Stand-in for the core plug-in (garneno.unitcreator): MC_KitRunner, the object that runs the ability
// kits' coroutines, the unit whose ability is running, and the effect scope (size and second colour)
// that a running ability sets for the effects it makes.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public class MC_KitRunner : MonoBehaviour
    {
        private static MC_KitRunner instance;

        public static MC_KitRunner Instance
        {
            get
            {
                if (instance == null) instance = new GameObject("MC_KitRunner").AddComponent<MC_KitRunner>();
                return instance;
            }
        }

        public static MC_KitRunner Inst { get { return Instance; } }

        // The unit whose ability is running right now; effects made meanwhile belong to it.
        public static DataHandler Owner;

        // The effect scope of the running ability, innermost last.
        private static readonly List<KeyValuePair<float, Color?>> scopes = new List<KeyValuePair<float, Color?>>();

        public static float FxSize { get { return scopes.Count > 0 ? scopes[scopes.Count - 1].Key : 1f; } }
        public static Color? FxColour2 { get { return scopes.Count > 0 ? scopes[scopes.Count - 1].Value : null; } }

        public static void BeginFx(float size, Color? colour2)
        {
            scopes.Add(new KeyValuePair<float, Color?>(size, colour2));
        }

        public static void EndFx()
        {
            if (scopes.Count > 0) scopes.RemoveAt(scopes.Count - 1);
        }
    }
}
