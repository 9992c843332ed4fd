/*
 * Binds by reflection to MC_TeacherParry in this assembly. Look resolves its Watch and Open
 * methods, its Sources list and its nested SourceFn type once, on the first call to any public
 * method. AddSource wraps a given method as a SourceFn delegate and appends it to Sources. Watch
 * and Open forward to the found methods and swallow any exception.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace GarneNo
{
    // ─── Teacher's passive parry                                            ───
    // Soft run-time binding: method handles + SourceFn delegate only, so a
    // missing type or a signature change degrades instead of throwing.
    internal static class MC_TeacherLink
    {
        private static bool looked;
        private static MethodInfo watch, open;
        private static System.Collections.IList sources;
        private static Type fnType;

        private static void Look()
        {
            if (looked) return;
            // Set before the lookup, so a failed or partial lookup is never retried.
            looked = true;
            try
            {
                Type t = typeof(MC_Hooks).Assembly.GetType("GarneNo.MC_TeacherParry");
                if (t == null) return;
                BindingFlags b = BindingFlags.Public | BindingFlags.Static;
                watch = t.GetMethod("Watch", b);
                open = t.GetMethod("Open", b);
                sources = t.GetField("Sources", b)?.GetValue(null) as System.Collections.IList;
                fnType = t.GetNestedType("SourceFn");
            }
            catch (Exception e)
            {
                // Clearing watch makes AddSource refuse all sources after a failed lookup, even if
                // open was already found.
                watch = null;
                UnityEngine.Debug.LogWarning("UC++ Addons : Teacher parry link: " + e.Message);
            }
        }

        public static bool AddSource(MethodInfo m)
        {
            Look();
            // AddSource also requires watch, not just sources and fnType.
            if (watch == null || sources == null || fnType == null || m == null) return false;
            try { sources.Add(Delegate.CreateDelegate(fnType, m)); return true; }
            catch (Exception e) { UnityEngine.Debug.LogWarning("UC++ Addons : Teacher parry source: " + e.Message); return false; }
        }

        public static void Watch(DataHandler d) { Look(); try { watch?.Invoke(null, new object[] { d }); } catch (Exception) { } }
        public static bool Open(DataHandler d, float seconds)
        {
            Look();
            if (open == null) return false;
            // Returns true whenever the call did not throw, whatever the target did. The third
            // argument is always null.
            try { open.Invoke(null, new object[] { d, seconds, null }); return true; }
            catch (Exception) { return false; }
        }
    }
}
