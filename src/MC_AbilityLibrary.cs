/*
 * Keeps a personal library of saved ability slots in a text file under the content root, one
 * ability per line: its name, then tab-separated key=value fields. Entries loads the file lazily
 * and caches it; Save appends a line and drops the cache so the next read includes it; Apply
 * copies one entry's fields into a slot of a unit. A separate in-memory clipboard copies and
 * pastes a unit's entire ability set, and the remaining helpers estimate a cost multiplier from
 * enabled slots and fill a slot with random settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    public static class MC_AbilityLibrary
    {
        private static string FilePath =>
            Path.Combine(MCInit._instance.Path_ContentRoot, "MC_AbilityLibrary.dat");

        /// <summary>
        /// Null means not loaded yet; Save sets it back to null to force a reload.
        /// </summary>
        private static List<KeyValuePair<string, Dictionary<string, string>>> entries;
        /// <summary>
        /// Stays null until CopyAll runs and lasts for the whole session.
        /// </summary>
        private static Dictionary<string, string> clipboard;

        public static List<KeyValuePair<string, Dictionary<string, string>>> Entries
        {
            get { if (entries == null) Load(); return entries; }
        }

        /// <summary>
        /// Names keeps Entries' order, so a position in this list can be passed straight to Apply
        /// as its index.
        /// </summary>
        public static string[] Names
        {
            get
            {
                List<string> names = new List<string>();
                foreach (KeyValuePair<string, Dictionary<string, string>> e in Entries)
                    names.Add("* " + e.Key);
                return names.ToArray();
            }
        }

        /// <summary>
        /// A missing file leaves an empty list. On a read error the warning is logged and whatever
        /// lines were parsed before it stay in the list.
        /// </summary>
        private static void Load()
        {
            entries = new List<KeyValuePair<string, Dictionary<string, string>>>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] parts = line.Split('\t');
                    // A line with only a name and no fields is skipped; "Fireball\taction=3"
                    // yields name "Fireball" with action "3".
                    if (parts.Length < 2) continue;
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    for (int p = 1; p < parts.Length; p++)
                    {
                        int eq = parts[p].IndexOf('=');
                        // Splits at the first '=', so values may contain '=' while fields with no
                        // key are ignored; a repeated key keeps its last value. FromSaved reverses
                        // the ToSaved conversion done in Save.
                        if (eq > 0)
                        {
                            string _k = parts[p].Substring(0, eq);
                            values[_k] = MC_StableIds.FromSaved(_k, parts[p].Substring(eq + 1));
                        }
                    }
                    entries.Add(new KeyValuePair<string, Dictionary<string, string>>(parts[0], values));
                }
            }
            catch (Exception ex) { Debug.LogWarning("UC++ : could not read the ability library: " + ex.Message); }
        }

        /// <summary>Save the current slot's ability (action, trigger, settings) under a derived name.</summary>
        public static void Save(Dictionary<string, string> slotValues)
        {
            try
            {
                string actionText; int actionIndex = 0;
                // A missing or unparsable action leaves actionIndex at 0, since TryParse writes 0
                // on failure.
                string actionRaw = slotValues.TryGetValue("action", out actionText) ? actionText : "0";
                int.TryParse(actionRaw, out actionIndex);
                string name = MC_AbilityCatalog.Action(actionIndex).Name;
                // A non-empty shout is appended, e.g. "Fireball (Burn!)".
                string shout; if (slotValues.TryGetValue("shout", out shout) && !string.IsNullOrEmpty(shout))
                    name = name + " (" + shout + ")";
                // The name is the first tab-separated field of one line, so it must not contain a
                // tab or a line break.
                name = name.Replace("/", "-").Replace(":", "-").Replace("\t", " ").Replace("\n", " ");

                List<string> parts = new List<string> { name };
                foreach (KeyValuePair<string, string> kv in slotValues)
                {
                    // Preset, tools and theme keys are not stored with the ability.
                    if (kv.Key == "preset" || kv.Key == "tools" || kv.Key == "theme") continue;
                    parts.Add(kv.Key + "=" + MC_StableIds.ToSaved(kv.Key, kv.Value).Replace("\t", " ").Replace("\n", " "));
                }
                // Appending means saving the same name twice adds a second line rather than
                // replacing the first.
                File.AppendAllText(FilePath, string.Join("\t", parts.ToArray()) + Environment.NewLine);
                entries = null;
                MC_UnitPowerStore.InvalidateFields();
                MCCreator._instance.Message_OK("Saved \"" + name + "\" to your ability library.\n" +
                    "It appears at the end of the Preset list (reopen the unit to refresh the list).");
            }
            catch (Exception ex) { Debug.LogWarning("UC++ : could not save to the ability library: " + ex.Message); }
        }

        /// <summary>
        /// Indices outside the library are ignored. The slot is cleared first so fields from its
        /// previous ability do not linger; each stored key gets the slot prefix, so "action"
        /// applied to "ab3" becomes "ab3.action", and the slot is forced on.
        /// </summary>
        public static void Apply(UnitBlueprint unit, string slot, int index)
        {
            if (index < 0 || index >= Entries.Count) return;
            MC_AbilityPanel.ClearSlotPublic(unit, slot);
            Dictionary<string, string> all = MC_UnitPowerStore.Get(unit, true);
            foreach (KeyValuePair<string, string> kv in Entries[index].Value) all[slot + "." + kv.Key] = kv.Value;
            all[slot + ".enabled"] = "True";
            MC_EditorTools.RequestPanelRedraw();
        }

        /// <summary>
        /// Copies every key beginning with "ab" or "powerset.", replacing any earlier copy.
        /// </summary>
        public static void CopyAll(Dictionary<string, string> all)
        {
            clipboard = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in all)
                if (kv.Key.StartsWith("ab") || kv.Key.StartsWith("powerset.")) clipboard[kv.Key] = kv.Value;
            MCCreator._instance.Message_OK("Copied all abilities and ability settings. Use \"Paste all abilities\" on another unit.");
        }

        /// <summary>
        /// Removes all matching keys before writing the copy, so slots the source unit lacked are
        /// emptied rather than kept; returns false only when nothing has been copied.
        /// </summary>
        public static bool PasteAll(Dictionary<string, string> all)
        {
            if (clipboard == null) { MCCreator._instance.Message_OK("Nothing copied yet: use \"Copy all abilities\" on a unit first."); return false; }
            List<string> remove = new List<string>();
            foreach (string k in all.Keys) if (k.StartsWith("ab") || k.StartsWith("powerset.")) remove.Add(k);
            foreach (string k in remove) all.Remove(k);
            foreach (KeyValuePair<string, string> kv in clipboard) all[kv.Key] = kv.Value;
            return true;
        }

        /// <summary>Fair-cost estimate: the chassis' own value, weighted up for the special
        /// abilities it carries.</summary>
        public static int WithAbilities(UnitBlueprint unit, int fair)
        {
            // Each enabled slot adds 0.12, plus 0.15 if ultimate and 0.08 if its action index is
            // 38 or more; two enabled slots, one of them ultimate with action 40, give 1.47,
            // turning a fair cost of 100 into 147.
            float extra = 1f;
            for (int i = 1; i <= 32; i++)
            {
                string pre = "ab" + i;
                if (!MC_UnitPowerStore.B(unit, pre + ".enabled")) continue;
                extra += 0.12f;
                if (MC_UnitPowerStore.B(unit, pre + ".ultimate")) extra += 0.15f;
                if (MC_UnitPowerStore.I(unit, pre + ".action") >= 38) extra += 0.08f;
            }
            return Mathf.RoundToInt(fair * extra);
        }

        public static void Randomise(UnitBlueprint unit, string slot)
        {
            MC_AbilityPanel.ClearSlotPublic(unit, slot);
            Dictionary<string, string> all = MC_UnitPowerStore.Get(unit, true);
            // Integer Random.Range excludes its upper bound, so every action index can be picked.
            int a = UnityEngine.Random.Range(0, MC_AbilityCatalog.Actions.Length);
            AbAction act = MC_AbilityCatalog.Actions[a];
            // Trigger 0 appears three times in ten entries, so it is chosen about 30% of the time.
            int[] funnyTriggers = new int[] { 0, 0, 0, 2, 1, 4, 5, 9, 14, 20 };
            int tr = funnyTriggers[UnityEngine.Random.Range(0, funnyTriggers.Length)];
            AbTrigger trigger = MC_AbilityCatalog.Trigger(tr);

            all[slot + ".enabled"] = "True";
            all[slot + ".action"] = a.ToString();
            all[slot + ".trigger"] = tr.ToString();
            // Value, cooldown and second value are written only when the trigger defines them,
            // using the catalog defaults.
            if (trigger.HasValue) all[slot + ".value"] = MC_Abilities.Format(trigger.Value);
            if (trigger.HasCooldown) all[slot + ".cooldown"] = MC_Abilities.Format(trigger.Cooldown);
            if (trigger.Value2Label != null) all[slot + ".value2"] = MC_Abilities.Format(trigger.Value2);
            all[slot + ".amount"] = MC_Abilities.Format(act.Amount);
            all[slot + ".radius"] = MC_Abilities.Format(act.Radius);
            all[slot + ".duration"] = MC_Abilities.Format(act.Duration);
            all[slot + ".count"] = act.Count.ToString();
            // Starting the range at 1 means ThemeColours[0] is never picked.
            Vector3 colour = MC_AbilityCatalog.ThemeColours[UnityEngine.Random.Range(1, MC_AbilityCatalog.ThemeColours.Length)];
            all[slot + ".colour"] = MC_Abilities.Format(colour);
            if (UnityEngine.Random.value < 0.4f)
            {
                int a2 = UnityEngine.Random.Range(0, MC_AbilityCatalog.Actions.Length);
                // In 40% of cases a second action is added, stored as its index plus one, so its
                // value ranges from 1 to the action count.
                all[slot + ".action2"] = (a2 + 1).ToString();
            }
        }
    }
}
