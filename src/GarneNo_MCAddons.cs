/*
 * Provides two static helpers for a game mod. MC_Activity keeps a short-lived shared list of units
 * performing abilities. Each entry is tagged with bit flags inferred from keywords in the
 * ability's name and description, so callers can ask whether a unit is busy or whether a nearby
 * enemy is doing some kind of action. MC_AddonOptionMore installs its More method by reflection
 * onto MC_AbilityEd.OptionMoreHook. That method builds parallel per-row arrays of series, group
 * and detail text for ability lists, or series and groups for passive kinds. Register must run
 * before the hook can deliver anything.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // ================================================================
    //  Who is doing something right now, and what kind of thing it is.
    // ================================================================
    public static class MC_Activity
    {
        /// <summary>
        /// Bits in kinds are 1 beam, 2 dash or blink, 4 domain, 8 form, 16 summon and 32 heal;
        /// until is the Time.time value after which the entry no longer counts.
        /// </summary>
        private struct Entry { public DataHandler who; public int kinds; public float until; }
        /// <summary>
        /// Shared by every query; the readers skip expired entries themselves, and a unit can hold
        /// several overlapping entries.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();

        public static void Mark(DataHandler who, AbAction a, float seconds)
        {
            if (who == null || a == null) return;
            // Name and description are lowercased together, so these keyword tests are
            // case-insensitive substring matches.
            string s = (a.Name + " " + a.Desc).ToLowerInvariant();
            int kinds = 0;
            if (s.Contains("beam") || s.Contains("laser") || s.Contains("ray")) kinds |= 1;
            if (s.Contains("dash") || s.Contains("blink") || s.Contains("teleport")
                || s.Contains("rushes") || s.Contains("zips") || s.Contains("charges")) kinds |= 2;
            if (s.Contains("domain")) kinds |= 4;
            if (MC_FormKit.IsForm(a)) kinds |= 8;
            // The Category and Name tests here run on the original text, so they stay
            // case-sensitive, unlike the tests on s.
            if ((a.Category == "Summon") || a.Name.Contains("Summon") || a.Name.Contains("Clone")
                || s.Contains("summons")) kinds |= 16;
            if (s.Contains("heal")) kinds |= 32;

            // Pruning happens only here, so the list grows only while abilities keep being marked.
            entries.RemoveAll(e => e.who == null || Time.time > e.until);
            entries.Add(new Entry {
                who = who,
                kinds = kinds,
                until = Time.time + Mathf.Clamp(seconds, 0.8f, 12f)
            });
        }

        /// <summary>
        /// True for any unexpired entry of this unit, whatever its kinds.
        /// </summary>
        public static bool Busy(DataHandler who)
        {
            foreach (var e in entries)
                if (e.who == who && Time.time <= e.until) return true;
            return false;
        }

        // An enemy within range currently doing any of the given kinds of action.
        public static bool NearBits(Team mine, Vector3 pos, float range, int bits)
        {
            foreach (var e in entries)
            {
                if (e.who == null || e.who.mainRig == null || e.who.team == mine) continue;
                if (Time.time > e.until) continue;
                if ((e.kinds & bits) == 0) continue;
                // The range is floored at 1, so a requested range of 0.5 still matches anyone
                // within 1 unit.
                if ((e.who.mainRig.position - pos).magnitude <= Mathf.Max(1f, range)) return true;
            }
            return false;
        }

        // kind: 0 any, 1 beam . 2 dash/blink . 3 domain
        public static bool Near(Team mine, Vector3 pos, float range, int kind)
        {
            // Kind 0 or any unlisted number leaves bit at 0, which accepts entries of every kind.
            int bit = kind == 1 ? 1 : kind == 2 ? 2 : kind == 3 ? 4 : 0;
            foreach (var e in entries)
            {
                if (e.who == null || e.who.mainRig == null) continue;
                if (e.who.team == mine) continue;
                if (Time.time > e.until) continue;
                if (bit != 0 && (e.kinds & bit) == 0) continue;
                if ((e.who.mainRig.position - pos).magnitude <= Mathf.Max(1f, range)) return true;
            }
            // Beams and domains that are active right now are asked directly as well.
            if (kind == 1 || kind == 0)
                return MC_BeamClash.EnemyBeamNear(mine, pos, range);
            // These direct checks run only when no recorded entry matched; kind 0 consults beams
            // but not domains, and kind 2 has no direct check.
            if (kind == 3)
                return MC_DomainClash.EnemyDomainNear(mine, pos, range);
            return false;
        }
    }

    // ================================================================
    //  The ABILITIES list, with each ability's details.
    //
    //  Registered as a delegate on MC_AbilityEd.OptionMoreHook, looked up by reflection.
    // ================================================================
    internal static class MC_AddonOptionMore
    {
        /// <summary>
        /// Abilities in this category still get rows, but they are left out of the per-series
        /// tally.
        /// </summary>
        private const string MC_OptionBrowserRetired = "Retired";

        /// <summary>
        /// If the field is missing, this returns quietly; a method whose signature does not fit the
        /// field's delegate type makes CreateDelegate throw, which is logged as a warning.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var hook = typeof(MC_AbilityEd).GetField("OptionMoreHook",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (hook == null) return;
                var more = typeof(MC_AddonOptionMore).GetMethod("More",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, more));
            }
            catch (Exception e)
            {
                Debug.LogWarning("UC++ Addons : option browser details not registered: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false for requests it does not handle, leaving every output null; otherwise
        /// series, groups and details hold one entry per row.
        /// </summary>
        private static bool More(string param, out string[] series, out string[] groups,
            out string[] details, out string[] order)
        {
            series = null; groups = null; details = null; order = null;

            if (param != null && param.StartsWith("MCU:psv") && param.EndsWith(":kind"))
                return PassiveKinds(param, out series, out groups, out order);
            // Only these four ability fields get details; any other or malformed request returns
            // false.
            string field = Field(param);
            if (field != "action" && field != "action2" && field != "action3" && field != "formAction")
                return false;

            var details_ = new List<string>();
            var seriesOf = new List<string>();
            var groupOf = new List<string>();

            // Every field but the first action has an extra leading row with no details.
            if (field != "action") { details_.Add(null); seriesOf.Add(""); groupOf.Add(""); }

            // Abilities counted per series; small series show no group.
            var tally = new System.Collections.Generic.Dictionary<string, int>();
            // Rows follow catalog order, so for the non-first fields row i+1 describes catalog
            // entry i.
            foreach (AbAction a in MC_AbilityCatalog.Actions)
            {
                string ser, grp; MC_AbilitySeries.Of(a, out ser, out grp);
                seriesOf.Add(ser); groupOf.Add(grp);
                details_.Add(Stats(a));
                if (a.Category == MC_OptionBrowserRetired) continue;
                int n; tally[ser] = tally.TryGetValue(ser, out n) ? n + 1 : 1;
            }
            for (int i = 0; i < seriesOf.Count; i++)
            {
                int n; string ser = seriesOf[i];
                // A series counted 8 times loses its groups, while one counted 9 times keeps them;
                // "General" always keeps them.
                if (ser != "General" && tally.TryGetValue(ser, out n) && n < 9) groupOf[i] = "";
            }
            series = seriesOf.ToArray(); groups = groupOf.ToArray(); details = details_.ToArray();
            order = MC_AbilitySeries.Order().ToArray();
            return true;
        }

        /// <summary>
        /// Expects OptionInfo to return kinds and sigs as parallel arrays; only "Signature" rows
        /// are moved under their character's series.
        /// </summary>
        private static bool PassiveKinds(string param, out string[] series, out string[] groups,
            out string[] order)
        {
            series = null; groups = null; order = null;
            string[] kinds, sigs;
            if (!MC_AbilityEd.OptionInfo(param, out kinds, out sigs) || kinds == null || sigs == null)
                return false;
            int n = kinds.Length;
            series = new string[n]; groups = new string[n];
            // The order lists the passive categories first, then the known series order.
            var keep = new List<string>(MC_AbilityEd.PassiveCats);
            for (int i = 0; i < n; i++)
            {
                series[i] = kinds[i];
                groups[i] = "";
                if (kinds[i] != "Signature") continue;
                string who = Character(sigs[i]);
                if (who == null) continue;
                // A series known to MC_AbilitySeries also gets the character as its group; a
                // SmallSeries fallback leaves the group empty.
                string made = MC_AbilitySeries.SeriesOfCharacter(who), bigSeries;
                if (made != null) groups[i] = who;
                else if (SmallSeries.TryGetValue(who, out bigSeries)) made = bigSeries;
                else continue;                             // unknown character: kind stays as is
                series[i] = made;
            }
            keep.AddRange(MC_AbilitySeries.Order());
            order = keep.ToArray();
            return true;
        }

        // The character a "Signature.<name>;..." description names, or null.
        internal static string Character(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return null;
            // Rich-text tags are stripped first, so "<b>Signature.Johnny;x</b>" yields "Johnny",
            // which SameAs maps to "Johnny Silverhand".
            string s = System.Text.RegularExpressions.Regex.Replace(desc, "<[^>]*>", "").Trim();
            if (!s.StartsWith("Signature.")) return null;
            s = s.Substring("Signature.".Length);
            var sep = new char[] { ';', ':' };
            int cut = s.IndexOfAny(sep);
            // A name must be followed by ';' or ':', so "Signature.Gojo" alone yields null.
            if (cut < 0) return null;
            string name = s.Substring(0, cut).Trim();
            string same;
            return SameAs.TryGetValue(name, out same) ? same : name;
        }

        // Signature names that stand for another character.
        private static readonly Dictionary<string, string> SameAs =
            new Dictionary<string, string>
            {
                { "Projection Sorcery", "Naoya" }, { "Naoya Clan Head", "Naoya" },
                { "Johnny", "Johnny Silverhand" }
            };

        // Characters whose series is not known to MC_AbilitySeries.
        private static readonly Dictionary<string, string> SmallSeries =
            new Dictionary<string, string>
            {
                { "Saitama", "One Punch Man" },
                { "Thor", "Marvel & DC" }, { "Hulk", "Marvel & DC" },
                { "The Flash", "The Flash" }, { "Sung Jinwoo", "Solo Leveling" },
                { "Eren", "Attack on Titan" }, { "Levi", "Attack on Titan" },
                { "Darth Vader", "Star Wars" }, { "Aang", "Avatar" }
            };

        // The field name of an "MCU:ab...:<field>" request, or null.
        private static string Field(string param)
        {
            if (param == null || !param.StartsWith("MCU:ab")) return null;
            // "MCU:ab1:action2" splits into ["ab1", "action2"] and returns "action2"; any extra
            // colon makes the count differ from 2 and yields null.
            var parts = param.Substring("MCU:".Length).Split(':');
            return parts.Length == 2 ? parts[1] : null;
        }

        internal static string Stats(AbAction a)
        {
            var parts = new List<string>();
            parts.Add("Aims at: " + Aim(a.Aim));
            Add(parts, a, AbUse.Amount, a.AmountLabel, a.Amount);
            Add(parts, a, AbUse.Radius, a.RadiusLabel, a.Radius);
            Add(parts, a, AbUse.Duration, a.DurationLabel, a.Duration);
            Add(parts, a, AbUse.Count, a.CountLabel, a.Count);
            if (a.Uses_(AbUse.Unit)) parts.Add("uses a unit");
            if (a.Uses_(AbUse.Weapon)) parts.Add("uses a weapon");
            if (a.Uses_(AbUse.Projectile)) parts.Add("uses a projectile");
            // For example: "Aims at: an enemy   -   Damage 2.5   -   uses a projectile".
            return string.Join("   -   ", parts.ToArray());
        }

        private static void Add(List<string> parts, AbAction a, AbUse use, string label, float value)
        {
            // A value is shown only when the ability uses it and it has a label.
            if (!a.Uses_(use) || string.IsNullOrEmpty(label)) return;
            // Uses invariant culture with at most two decimals, so 3.0 prints "3" and 1.234 prints
            // "1.23".
            parts.Add(label + " "
                + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        private static string Aim(AbAim aim)
        {
            if (aim == AbAim.Enemy) return "an enemy";
            if (aim == AbAim.Ally)  return "an ally";
            if (aim == AbAim.Self)  return "itself";
            // Every aim other than Enemy, Ally or Self is described as an area.
            return "an area";
        }
    }
}
