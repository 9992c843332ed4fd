/*
 * Registers a persistent runner object and two callbacks: Defence adjusts incoming damage from the
 * cut and dodge end times, and Tiles builds possession HUD tiles for the dash and the time left in
 * the form.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_DavidPlay
    {
        internal static void Dodge(DataHandler d, float secs)
        {
            // A later call replaces the end time, even with a shorter one.
            dodge[d] = Time.time + secs;
        }

        // ---------- patches ----------

        // Damage hook: a monowire cut takes more, a dodge takes none.
        static bool Defence(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            try
            {
                if (victim == null || damage <= 0f) return false;
                if (cut.TryGetValue(victim, out float c) && Time.time < c) damage *= 1.3f;  // the monowire left a mark
                // The cut's 1.3x is applied first, and a live dodge then zeroes the damage; every
                // path returns false, so only damage is changed.
                if (dodge.TryGetValue(victim, out float dg) && Time.time < dg) damage = 0f;
            }
            catch (Exception e) { MC_PatchGuard.Fail("DavidPlay.Defence", e); }
            return false;
        }

        static MC_PossessHud.Tile[] Tiles(Unit u)
        {
            if (u == null || u.data == null || !Is(u.unitBlueprint)) return null;
            var list = new List<MC_PossessHud.Tile>();
            MC_DavidBody body = u.GetComponent<MC_DavidBody>();
            if (body != null) list.Add(new MC_PossessHud.Tile { Name = "Sande dash", Key = "Shift", Fill = body.DashFill, Colour = Lime });
            if (InSkeleton(u.data) && skeletonLen.TryGetValue(u.data, out float len))
            {
                // The key shows seconds rounded up, and len is floored at 0.1 s in the fill
                // division.
                float left = skeleton[u.data] - Time.time;
                list.Add(new MC_PossessHud.Tile { Name = "Cyberskeleton", Key = Mathf.CeilToInt(left) + "s", Fill = Mathf.Clamp01(left / Mathf.Max(0.1f, len)), Colour = Violet });
            }
            return list.ToArray();
        }

        // ===================== lifecycle =====================

        public static void Install(Harmony h)
        {
            try
            {
                GameObject go = new GameObject("MC_DavidPlayRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<MC_DavidPlayRunner>();
                MC_Hooks.Defences.Add(Defence);
                MC_PossessHud.Extras.Add(Tiles);
            }
            catch (Exception e) { Debug.LogWarning("UC++ : David Playable hooks failed: " + e.Message); }
        }
    }
}
