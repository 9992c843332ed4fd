/*
 * Copies a fixed table of old-to-new ability names into a non-public static dictionary on
 * MC_StableIds, reached by reflection, and logs a warning if that dictionary can't be found.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Registers save-compatibility renames so units saved under an old ability
    // name load with the current one.
    internal static class MC_AddonRenames
    {
        private static readonly string[,] Map = new string[,]
        {
            { "Raikoho#2", "Raikoho" },
            { "Time Rewind#2", "Time Rewind" },
            { "Danger Sense#2", "Danger Sense" },
            { "Crazy Diamond: Restore", "Crazy Diamond: Restore Ally" },
        };

        internal static void Register()
        {
            // Gives null if the field is missing, is not static and non-public, or is not a
            // string-to-string dictionary.
            Dictionary<string, string> dict = typeof(MC_StableIds)
                .GetField("Renamed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null) as Dictionary<string, string>;
            if (dict == null)
            {
                Debug.LogWarning("UC++ Addons : renamed abilities could not be registered; "
                    + "units saved with them fall back to the first ability.");
                return;
            }
            // Entries already in the dictionary win; a duplicate old name keeps its existing
            // mapping.
            for (int i = 0; i < Map.GetLength(0); i++)
                if (!dict.ContainsKey(Map[i, 0])) dict[Map[i, 0]] = Map[i, 1];
        }
    }
}
