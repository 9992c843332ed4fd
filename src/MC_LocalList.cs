/*
 * Hides premade units from the user unit list while either custom unit browser is populating.
 * Prefix and postfix on both Populate methods raise and lower a nesting counter, and a postfix on
 * the content database's user blueprint query filters its result only while that counter is above
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    // While a custom unit browser is populating, premade units are dropped from
    // the user unit list unless the setting to show them is on.
    public static class MC_LocalList
    {
        /// <summary>
        /// Nesting depth of Populate calls; Leave clamps it at zero.
        /// </summary>
        static int inBrowser;

        public static void Install(HarmonyLib.Harmony h)
        {
            try
            {
                Patch(h, typeof(Landfall.TABS.FactionCreatorUnitBrowser), "Populate");
                Patch(h, typeof(Landfall.TABS.CustomContentUnitBrowser), "Populate");
                Debug.Log("UC++ : Local unit list filter installed");
                var gq = AccessTools.Method(typeof(DM.ContentDatabase), "GetUserUnitBlueprintsByNamePartAndType");
                // The query postfix is only added when the method exists; any failure is logged
                // once for the whole install.
                if (gq != null) h.Patch(gq, postfix: new HarmonyMethod(typeof(MC_LocalList), nameof(PostList)));
            }
            catch (Exception e) { Debug.LogWarning("UC++ : local list filter failed: " + e.Message); }
        }

        static void Patch(Harmony h, Type type, string method)
        {
            var m = AccessTools.Method(type, method);
            if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MC_LocalList), nameof(Enter)),
                postfix: new HarmonyMethod(typeof(MC_LocalList), nameof(Leave)));
        }

        static void Enter() { inBrowser++; }
        static void Leave() { inBrowser = Mathf.Max(0, inBrowser - 1); }

        static void PostList(Landfall.TABS.Workshop.WorkshopTypeFilter type,
            ref IEnumerable<Landfall.TABS.UnitBlueprint> __result)
        {
            // The result is left unchanged outside a browser, for non-unit queries, for a null
            // result, or when the show setting is on.
            if (inBrowser <= 0 || type != Landfall.TABS.Workshop.WorkshopTypeFilter.Unit || __result == null) return;
            if (MC_CombatHooks.ShowPremadesLocal != null && MC_CombatHooks.ShowPremadesLocal.Value) return;
            try
            {
                var src = __result.ToList();
                // Null blueprints and blueprints without an entity are kept.
                var kept = src.Where(bp => bp == null || bp.Entity == null || !MC_Premades.IsPremade(bp.Entity.Name)).ToList();
                Debug.Log("UC++ : Local unit list: hid " + (src.Count - kept.Count) + " premades, " + kept.Count + " shown");
                __result = kept;
            }
            catch (Exception e) { Debug.LogWarning("UC++ : local list filter: " + e.Message); }
        }
    }
}
