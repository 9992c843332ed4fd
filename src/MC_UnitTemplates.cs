using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.IO;
using UnityEngine;
using Landfall.TABS;
using GarneNo.Database;

namespace GarneNo
{
    // Reusable unit templates: a snapshot of every Unit Power plus the basic
    // blueprint stats, stored in MC_UnitTemplates.dat (one entry per line,
    // tab-separated). Applying one copies it onto the selected unit.
    public static class MC_UnitTemplates
    {
        /// <summary>
        /// Null until first read through Entries, and Load sets it before reading, so the file is
        /// read at most once per session.
        /// </summary>
        static List<KeyValuePair<string, Dictionary<string,string>>> entries;

        // Set when the file could not be read in full, so it is not rewritten from a partial list.
        static bool loadFailed;

        static string FilePath
        {
            get { return Path.Combine(MCInit._instance.Path_ContentRoot, "MC_UnitTemplates.dat"); }
        }

        static List<KeyValuePair<string, Dictionary<string,string>>> Entries
        {
            get { if (entries == null) Load(); return entries; }
        }

        /// <summary>
        /// The list is created before reading, so a missing file or a read error leaves it empty or
        /// holding the lines read so far, never null.
        /// </summary>
        static void Load()
        {
            entries = new List<KeyValuePair<string, Dictionary<string,string>>>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] f = line.Split('\t');
                    // Each line is a name followed by tab-separated key=value fields. Lines with
                    // an empty name, blank lines included, are skipped.
                    if (f.Length < 1 || f[0].Length == 0) continue;
                    var d = new Dictionary<string,string>();
                    for (int i = 1; i < f.Length; i++)
                    {
                        int eq = f[i].IndexOf('=');
                        // The field splits at the first '=' only, so values may contain '='.
                        // Fields with no '=' or an empty key are dropped.
                        if (eq <= 0) continue;
                        string key = f[i].Substring(0, eq);
                        // The saved side goes through MC_StableIds to get back
                        // the value used in this session.
                        d[key] = MC_StableIds.FromSaved(key, f[i].Substring(eq + 1));
                    }
                    entries.Add(new KeyValuePair<string, Dictionary<string,string>>(f[0], d));
                }
            }
            catch (Exception e) { loadFailed = true; Debug.LogWarning("UC++ : could not read unit templates: " + e.Message); }
        }

        static void Write()
        {
            var lines = new List<string>();
            foreach (var kv in Entries)
            {
                var f = new List<string>();
                f.Add(kv.Key);
                // Tabs and newlines in values become spaces because they separate fields and
                // entries in the file.
                foreach (var p in kv.Value)
                {
                    // Values go through MC_StableIds so a template still works
                    // in another session.
                    f.Add(p.Key + "=" + MC_StableIds.ToSaved(p.Key, p.Value).Replace("\t", " ").Replace("\n", " "));
                }
                lines.Add(string.Join("\t", f.ToArray()));
            }
            // Rewrites the whole file from the in-memory list.
            if (loadFailed) throw new IOException("the template file could not be read in full, so it was left unchanged");
            File.WriteAllLines(FilePath, lines.ToArray());
        }

        /// <summary>
        /// Looks for a field first, then a property, public or not. Returns null when the blueprint
        /// has neither, and callers then skip that stat.
        /// </summary>
        static MemberInfo Member(string name)
        {
            Type t = typeof(UnitBlueprint);
            MemberInfo m = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m == null) m = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return m;
        }

        // Base stats a template carries, in a stable order.
        static readonly string[] Stats = { "health", "sizeMultiplier", "massMultiplier",
            "damageMultiplier", "attackSpeedMultiplier", "movementSpeedMuiltiplier",
            "balanceMultiplier", "balanceForceMultiplier" };

        // The dropdown behind "Unit Templates": a "(choose)" entry, the two
        // actions, then one application entry per saved template.
        public static string[] Options
        {
            get
            {
                var options = new List<string>(
                    new string[] { "(choose)", "Save this unit as a new template", "Delete the newest template" });
                foreach (var t in Entries) options.Add("Apply - " + t.Key);
                return options.ToArray();
            }
        }

        /// <summary>
        /// Option 0 is "(choose)" and is ignored. 1 saves, 2 deletes, and 3 and up apply the
        /// template at option - 3, matching the order of Options.
        /// </summary>
        public static void Pick(UnitBlueprint unit, int option)
        {
            if (unit == null || option <= 0) return;
            try
            {
                if (option == 1) { SaveFrom(unit); return; }
                if (option == 2)
                {
                    if (Entries.Count == 0) { MCCreator._instance.Message_OK("There are no templates yet."); return; }
                    // Saves append, so the newest template is the last entry.
                    string removed = Entries[Entries.Count - 1].Key;
                    Entries.RemoveAt(Entries.Count - 1);
                    Write();
                    MC_UnitPowerStore.InvalidateFields();
                    MCCreator._instance.Message_OK("Deleted the template \"" + removed + "\". Reopen the unit to refresh the list.");
                    return;
                }
                // Everything after the two actions applies an entry.
                int index = option - 3;
                // An option past the end of the list, as from a dropdown built before a delete,
                // does nothing.
                if (index < Entries.Count) ApplyTo(unit, Entries[index]);
            }
            catch (Exception e)
            {
                Debug.LogWarning("UC++ : template: " + e);
                MCCreator._instance.Message_OK("The template could not be used: " + e.Message);
            }
        }

        // Snapshots the selected unit's Unit Powers and base stats as a new template.
        static void SaveFrom(UnitBlueprint unit)
        {
            var d = new Dictionary<string,string>();
            var data = MC_UnitPowerStore.Get(unit, false);
            if (data != null)
                foreach (var kv in data)
                    // A template is a snapshot, not a switch: drop the saver's
                    // "which template was applied" marker so editing one unit
                    // never retunes the units it was applied to.
                    if (!kv.Key.StartsWith("templates.")) d["p:" + kv.Key] = kv.Value;
            foreach (string name in Stats)
            {
                MemberInfo m = Member(name);
                // Only float values are kept. A missing member, an unreadable property or another
                // type leaves the stat out of the template.
                object value = m is FieldInfo ? ((FieldInfo)m).GetValue(unit)
                    : m is PropertyInfo && ((PropertyInfo)m).CanRead ? ((PropertyInfo)m).GetValue(unit, null) : null;
                // Invariant culture keeps the decimal point the same whatever the machine's
                // locale, matching the parse in ApplyTo.
                if (value is float) d["s:" + name] = ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            string unitKey = "Unit";
            // Falls back to "Unit" if the name lookup throws.
            try { unitKey = MC_Names.Pretty(unit.Entity.Name); } catch (Exception) { }
            // The name is the unit plus month, day and hour-minute. Two saves in the same minute
            // get the same name, which is allowed since entries are kept by position.
            string stamp = (unitKey + " " + DateTime.Now.ToString("MMM d HH-mm")).Replace("/", "-").Replace(":", "-").Replace("\t", " ");
            Entries.Add(new KeyValuePair<string, Dictionary<string,string>>(stamp, d));
            Write();
            MC_UnitPowerStore.InvalidateFields();
            MCCreator._instance.Message_OK("Saved the template \"" + stamp + "\" (all Unit Powers and its basic stats).\nOpen another unit and pick it under Unit Powers > Unit Templates (reopen the unit to refresh the list).");
        }

        // Copies a template onto the selected unit, replacing its Unit Powers.
        static void ApplyTo(UnitBlueprint unit, KeyValuePair<string, Dictionary<string,string>> t)
        {
            var data = MC_UnitPowerStore.Get(unit, true);
            // Powers missing from the template are removed. Base stats missing from it keep their
            // current values.
            data.Clear();
            foreach (var kv in t.Value)
            {
                // "p:" keys are Unit Powers and "s:" keys are base stats. The prefix is stripped,
                // and any other key is ignored.
                if (kv.Key.StartsWith("p:"))
                {
                    data[kv.Key.Substring(2)] = kv.Value;
                }
                else if (kv.Key.StartsWith("s:"))
                {
                    float f;
                    // Unparseable numbers are skipped rather than failing the whole apply.
                    if (!float.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) continue;
                    MemberInfo m = Member(kv.Key.Substring(2));
                    // Written only to float fields or to writable float properties.
                    if (m is FieldInfo && ((FieldInfo)m).FieldType == typeof(float))
                        ((FieldInfo)m).SetValue(unit, f);
                    else if (m is PropertyInfo && ((PropertyInfo)m).CanWrite && ((PropertyInfo)m).PropertyType == typeof(float))
                        ((PropertyInfo)m).SetValue(unit, f, null);
                }
            }
            MC_UnitPowerStore.ApplyBlueprint(unit);
            MC_EditorTools.RequestPanelRedraw();
            // A display refresh that throws doesn't stop the apply.
            try { MCModelViewer._instance.RefreshDisplay(); } catch (Exception) { }
            MC_Banner.Show("Template applied", new Color(1f, 0.85f, 0.3f));
        }
    }
}
