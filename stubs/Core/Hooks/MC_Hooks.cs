// Stand-in for the core plug-in (garneno.unitcreator): the hook board that add-on packs fill in
// and that the core raises at start, in the editor, at battle start, around every hit and at battle end.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>May swallow a hit before it lands (true = the hit does not happen). Also the form of a defence.</summary>
    public delegate bool MC_HitIntercept(DataHandler victim, ref float damage, Unit damager, int kind);

    /// <summary>Changes the damage of a hit that will land.</summary>
    public delegate void MC_AttackMod(DataHandler victim, Unit damager, int kind, ref float damage);

    /// <summary>A list of patch installers: each takes the core's Harmony instance.</summary>
    public sealed class MC_PatchHook
    {
        internal readonly List<Delegate> installers = new List<Delegate>();

        public static MC_PatchHook operator +(MC_PatchHook hook, Delegate installer)
        {
            if (hook == null) hook = new MC_PatchHook();
            if (installer != null) hook.installers.Add(installer);
            return hook;
        }

        public static MC_PatchHook operator -(MC_PatchHook hook, Delegate installer)
        {
            if (hook != null && installer != null) hook.installers.Remove(installer);
            return hook;
        }

        public int Count { get { return installers.Count; } }
    }

    public static class MC_Hooks
    {
        // ----- catalog names the editor shows --------------------------------
        public static Func<string[]> ActionNames;
        public static Func<string[]> TriggerNames;
        public static Func<string[]> ConditionNames;
        public static Func<string[]> TargetNames;

        // ----- editor --------------------------------------------------------
        public static Func<string, bool> FieldVisible;
        public static Action<MC_UIGroup> GroupHeader;
        public static Action<MC_UIData> FieldLabel;
        public static Func<UnitBlueprint, int, string> SlotName;
        public static Func<UnitBlueprint, string, string, object> FieldDefault;
        public static Func<UnitBlueprint, string, string, object, bool> FieldWrite;
        public static Action<UnitBlueprint, Action<string, Action, bool, string>> AbilityButtons;
        public static Func<UnitBlueprint, float, bool> EditorWindows;
        public static Action EditorTick;
        public static Action<GameObject> EditorHost;
        public static Action<UnitBlueprint, List<string>> Summary;
        public static Func<string> TakeMessage;
        public static Action<StringBuilder> DebugLines;

        // ----- unit lists and start-up ----------------------------------------
        public static Func<string, bool> IsPremade;
        public static Action EnsurePremades;
        public static Action Installed;
        public static MC_PatchHook Patch = new MC_PatchHook();

        // ----- battle ---------------------------------------------------------
        public static Action<Unit> UnitScanned;
        public static Action BattleHud;
        public static Action BattleEnded;
        public static Action TestCleanup;
        public static Action<DataHandler, bool> Guarded;
        public static Action<DataHandler, Unit, bool> GuardedBy;
        public static Action<DataHandler> BlockCut;
        public static Func<DataHandler, bool> RoutineHeld;
        public static Func<DataHandler, Vector3, bool> ImpulseHeld;
        public static Func<DataHandler, Vector3, Transform, bool> FxFrozen;
        public static Action<GameObject> TagFx;
        public static Func<bool> TimeStopped;
        public static Func<bool> DomainOpen;
        public static Func<bool> Busy;

        /// <summary>True while no battle is being played (before it starts and after it ends).</summary>
        public static bool Stopped = true;

        // ----- the hit chain, in the order the core runs it --------------------
        public static readonly List<MC_HitIntercept> Intercepts = new List<MC_HitIntercept>();
        public static readonly List<MC_HitIntercept> Defences = new List<MC_HitIntercept>();
        public static readonly List<MC_AttackMod> AttackMods = new List<MC_AttackMod>();
        public static Action<DataHandler, Unit, int, float> HitTaken;
        public static Action<DataHandler, Unit, int, float, string> HitLanding;
        public static Action<DataHandler, Unit> Died;

        /// <summary>Calls every Patch installer with the given Harmony instance (made here from the installer's parameter type when null).</summary>
        public static void RunPatch(object harmony)
        {
            foreach (Delegate d in new List<Delegate>(Patch.installers))
            {
                try
                {
                    object h = harmony;
                    ParameterInfo[] ps = d.Method.GetParameters();
                    if (h == null && ps.Length == 1)
                        h = Activator.CreateInstance(ps[0].ParameterType, "garneno.unitcreator.patch");
                    d.DynamicInvoke(ps.Length == 0 ? null : new[] { h });
                }
                catch (Exception e) { MC_PatchGuard.Fail("Patch " + d.Method.DeclaringType?.Name + "." + d.Method.Name, e); }
            }
        }

        /// <summary>Invokes each listener of a multicast delegate on its own, so one failure does not stop the rest.</summary>
        internal static void Each(Delegate hook, string what, params object[] args)
        {
            if (hook == null) return;
            foreach (Delegate d in hook.GetInvocationList())
            {
                try { d.DynamicInvoke(args); }
                catch (TargetInvocationException e) { MC_Debug.Caught(what + " " + d.Method.Name, e.InnerException ?? e); }
            }
        }
    }
}
