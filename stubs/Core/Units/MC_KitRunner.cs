// Stand-in for the core plug-in (garneno.unitcreator): MC_KitRunner, the object that runs the ability
// kits' coroutines, the unit whose ability is running, and the effect scope (size and second colour)
// that a running ability sets for the effects it makes.
using System.Collections;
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

        // The unit whose ability is running right now; effects made meanwhile belong to it.
        public static DataHandler Owner;

        // Ability routines run here: each keeps the unit that started it as Owner while it steps,
        // and waits while a pack holds that unit's routines (MC_Hooks.RoutineHeld, a time stop);
        // a routine it yields runs as the same unit's. Once the unit has died, only the routines
        // it started dying (its on-death casts) still run as its own.
        public new Coroutine StartCoroutine(IEnumerator routine)
        {
            return base.StartCoroutine(Owned(routine, Owner, Dead(Owner)));
        }

        private static bool Dead(DataHandler d) { return d != null && d.Dead; }

        private static IEnumerator Owned(IEnumerator routine, DataHandler owner, bool startedDead)
        {
            while (true)
            {
                if (owner != null && MC_Hooks.RoutineHeld != null && MC_Hooks.RoutineHeld(owner))
                {
                    yield return null;
                    continue;
                }
                DataHandler prev = Owner;
                if (owner != null && (startedDead || !Dead(owner))) Owner = owner;
                bool more;
                try { more = routine.MoveNext(); }
                finally { Owner = prev; }
                if (!more) yield break;
                yield return routine.Current is IEnumerator nested ? Owned(nested, owner, startedDead) : routine.Current;
            }
        }

        // The effect scope of the running ability, innermost last.
        private static readonly List<KeyValuePair<float, Color?>> scopes = new List<KeyValuePair<float, Color?>>();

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
