/*
 * Binds by reflection to MC_Traits in this assembly. Look turns each of its four public static
 * methods into a typed delegate once, on first use. Each public wrapper returns false when its
 * delegate could not be made and returns true after calling it, so callers can fall back when the
 * helper is absent.
 */
using System;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // ─── Thin, soft binding onto the shared MC_Traits helpers              ───
    // Every call is guarded: a missing method or a signature change degrades
    // to "no extra visual", never a thrown exception.
    internal static class MC_TraitsLink
    {
        private static bool looked;
        private static Action<DataHandler, Vector3, Vector3, Color> critLook;
        private static Func<DataHandler, DataHandler, float, float, float, float> lifesteal;
        private static Action<Vector3, DataHandler, Color> reflectLook;
        private static Action<DataHandler, Color> parryText;

        private static void Look()
        {
            if (looked) return;
            looked = true;
            try
            {
                Type t = typeof(MC_Hooks).Assembly.GetType("GarneNo.MC_Traits");
                if (t == null) return;
                critLook = Make<Action<DataHandler, Vector3, Vector3, Color>>(t, "CritLook");
                lifesteal = Make<Func<DataHandler, DataHandler, float, float, float, float>>(t, "Lifesteal");
                reflectLook = Make<Action<Vector3, DataHandler, Color>>(t, "ReflectLook");
                parryText = Make<Action<DataHandler, Color>>(t, "ParryText");
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("UC++ Addons : shared traits link: " + e.Message); }
        }

        /// <summary>
        /// Returns null when the method is absent or CreateDelegate rejects its signature. An
        /// exception from GetMethod itself, such as an ambiguous overload, escapes to Look's catch
        /// and leaves every delegate after it in Look's order null.
        /// </summary>
        private static T Make<T>(Type t, string name) where T : class
        {
            MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            if (m == null) return null;
            try { return Delegate.CreateDelegate(typeof(T), m) as T; }
            catch (Exception) { return null; }
        }

        public static bool CritLook(DataHandler victim, Unit by, Color colour)
        {
            Look();
            if (critLook == null || victim == null || victim.mainRig == null) return false;
            // The hit point is 0.4 above the victim's rig.
            Vector3 at = victim.mainRig.position + Vector3.up * 0.4f;
            // The direction runs from the attacker's rig to the hit point and is not normalised.
            // Without an attacker rig it falls back to straight up.
            Vector3 dir = by != null && by.data != null && by.data.mainRig != null
                ? at - by.data.mainRig.position : Vector3.up;
            critLook(victim, at, dir, colour);
            return true;
        }

        public static bool Lifesteal(DataHandler healer, DataHandler victim, float dealt, float percent)
        {
            Look();
            if (lifesteal == null) return false;
            // The percent is clamped, so 150 becomes 100 and −5 becomes 0. The last argument is
            // fixed at 0.25, and the helper's return value is discarded.
            lifesteal(healer, victim, dealt, Mathf.Clamp(percent, 0f, 100f), 0.25f);
            return true;
        }

        public static bool ReflectLook(Vector3 from, DataHandler attacker, Color colour)
        {
            Look();
            if (reflectLook == null) return false;
            reflectLook(from, attacker, colour);
            return true;
        }

        public static bool ParryText(DataHandler d, Color colour)
        {
            Look();
            if (parryText == null) return false;
            parryText(d, colour);
            return true;
        }
    }
}
