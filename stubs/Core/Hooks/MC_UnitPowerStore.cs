// Stand-in for the core plug-in (garneno.unitcreator): the "Unit Powers" store, typed fields kept per
// unit blueprint under "section.field" keys, with the editor sections that packs register.
using System;
using System.Collections.Generic;
using System.Globalization;
using GarneNo.Database;
using GarneNo.Fields;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_UnitPowerStore
    {
        /// <summary>One editor field of a section: its key, kind, label and default value.</summary>
        public class Def
        {
            public string Key;
            public UI_FieldType Type;
            public string Label;
            public object Default;
            /// <summary>For a link to a database item (unit, weapon, projectile ...), the item's kind.</summary>
            public AssetType? Asset;
        }

        public static readonly string[] AuraKinds = { "Heal allies", "Hurt enemies", "Haste allies", "Slow enemies", "Shield allies", "Knock enemies up" };
        public static readonly string[] DeathKinds = { "Explode", "Spawn units", "Revive pulse", "Damage zone" };
        public static readonly string[] AiPresets = { "Game default", "Keep distance", "Charge in", "Hold position", "Flee when hurt" };
        /// <summary>Boss phase aura: 0 keeps the unit's aura, 1 turns it off, 2 and up pick AuraKinds[n - 2].</summary>
        public static readonly string[] PhaseAuras = BuildPhaseAuras();

        static string[] BuildPhaseAuras()
        {
            var l = new List<string> { "No change", "Off" };
            l.AddRange(AuraKinds);
            return l.ToArray();
        }

        static readonly List<Action<List<KeyValuePair<string, Def[]>>>> adders = new List<Action<List<KeyValuePair<string, Def[]>>>>();
        static List<KeyValuePair<string, Def[]>> sections;
        static Dictionary<string, Def> defs;
        static readonly Dictionary<UnitBlueprint, Dictionary<string, string>> store = new Dictionary<UnitBlueprint, Dictionary<string, string>>();

        /// <summary>Bumped on every change of the field list or of a blueprint's values (the editor rebuilds on a change).</summary>
        public static int Version { get; private set; }

        // ----- field definitions ------------------------------------------------
        public static Def D(string key, UI_FieldType type, string label, object def)
        {
            return new Def { Key = key, Type = type, Label = label, Default = def };
        }

        /// <summary>A link to a database item, stored as its id ("" = none).</summary>
        public static Def L(string key, AssetType asset, string label)
        {
            return new Def { Key = key, Type = UI_FieldType.Text, Label = label, Default = "", Asset = asset };
        }

        /// <summary>A link to a weapon.</summary>
        public static Def W(string key, string label)
        {
            return L(key, AssetType.Weapon, label);
        }

        /// <summary>Registers a callback that adds (or changes) editor sections. Keys are "id|Title".</summary>
        public static void AddSections(Action<List<KeyValuePair<string, Def[]>>> add)
        {
            if (add == null || adders.Contains(add)) return;
            adders.Add(add);
            InvalidateFields();
        }

        /// <summary>Drops the built field list; it is built again from the callbacks on next use.</summary>
        public static void InvalidateFields()
        {
            sections = null;
            defs = null;
            Version++;
        }

        /// <summary>Every section in order, as the callbacks built it.</summary>
        public static List<KeyValuePair<string, Def[]>> Sections
        {
            get
            {
                if (sections != null) return sections;
                var list = new List<KeyValuePair<string, Def[]>>();
                foreach (var add in adders.ToArray())
                {
                    try { add(list); }
                    catch (Exception e) { MC_Debug.Caught("sections " + add.Method.Name, e); }
                }
                var map = new Dictionary<string, Def>();
                foreach (var kv in list)
                {
                    if (kv.Key == null || kv.Value == null) continue;
                    string id = SectionId(kv.Key);
                    foreach (Def d in kv.Value) if (d != null && d.Key != null) map[id + "." + d.Key] = d;
                }
                sections = list;
                defs = map;
                return sections;
            }
        }

        public static string SectionId(string sectionKey)
        {
            int bar = sectionKey.IndexOf('|');
            return bar < 0 ? sectionKey : sectionKey.Substring(0, bar);
        }

        public static string SectionTitle(string sectionKey)
        {
            int bar = sectionKey.IndexOf('|');
            return bar < 0 ? sectionKey : sectionKey.Substring(bar + 1);
        }

        public static Def DefOf(string key)
        {
            if (defs == null) { var _ = Sections; }
            Def d;
            return key != null && defs.TryGetValue(key, out d) ? d : null;
        }

        // ----- per-blueprint values ---------------------------------------------
        /// <summary>The blueprint's stored values (string form), or null when it has none and create is false.</summary>
        public static Dictionary<string, string> Get(UnitBlueprint bp, bool create)
        {
            if (bp == null) return null;
            Dictionary<string, string> d;
            if (!store.TryGetValue(bp, out d) && create)
            {
                d = new Dictionary<string, string>();
                store[bp] = d;
            }
            return d;
        }

        /// <summary>The stored text of a key, or null when nothing is stored.</summary>
        public static string Raw(UnitBlueprint bp, string key)
        {
            var d = Get(bp, false);
            string s;
            return d != null && key != null && d.TryGetValue(key, out s) ? s : null;
        }

        public static void Set(UnitBlueprint bp, string key, object value)
        {
            if (bp == null || key == null) return;
            Get(bp, true)[key] = Format(value);
            Version++;
        }

        /// <summary>
        /// The value of a field in its own type (bool, int, float, Vector3 or string): the stored
        /// value, else the pack's default for it (FieldDefault), else the field's own default.
        /// </summary>
        public static object Value(UnitBlueprint bp, string key)
        {
            Def def = DefOf(key);
            string raw = Raw(bp, key);
            if (raw != null) return def != null ? Parse(raw, def) : raw;
            return DefaultOf(bp, key, def);
        }

        static object DefaultOf(UnitBlueprint bp, string key, Def def)
        {
            int dot = key.LastIndexOf('.');
            if (dot > 0 && MC_Hooks.FieldDefault != null)
            {
                object o = MC_Hooks.FieldDefault(bp, key.Substring(0, dot), key.Substring(dot + 1));
                if (o != null) return def != null ? Parse(Format(o), def) : o;
            }
            return def != null ? def.Default : null;
        }

        public static string S(UnitBlueprint bp, string key)
        {
            object v = Value(bp, key);
            return v == null ? "" : (v as string ?? Format(v));
        }

        public static float F(UnitBlueprint bp, string key) { return ToFloat(Value(bp, key)); }

        public static int I(UnitBlueprint bp, string key) { return Mathf.RoundToInt(ToFloat(Value(bp, key))); }

        public static bool B(UnitBlueprint bp, string key)
        {
            object v = Value(bp, key);
            if (v is bool) return (bool)v;
            if (v is string) return ToBool((string)v);
            return v != null && !(v is Vector3) && ToFloat(v) != 0f;
        }

        public static Vector3 V(UnitBlueprint bp, string key)
        {
            object v = Value(bp, key);
            if (v is Vector3) return (Vector3)v;
            return v is string ? ToVector((string)v) : Vector3.zero;
        }

        /// <summary>Whether the blueprint has any section switched on.</summary>
        public static bool HasPowers(UnitBlueprint bp)
        {
            var d = Get(bp, false);
            if (d == null) return false;
            foreach (var kv in d)
                if (kv.Key.EndsWith(".enabled") && ToBool(kv.Value)) return true;
            return false;
        }

        /// <summary>Brings a blueprint's stored values into their fields' forms (after a bulk edit).</summary>
        public static void ApplyBlueprint(UnitBlueprint bp)
        {
            var d = Get(bp, false);
            if (d == null) return;
            foreach (string key in new List<string>(d.Keys))
            {
                Def def = DefOf(key);
                if (def != null) d[key] = Format(Parse(d[key], def));
            }
            Version++;
        }

        /// <summary>
        /// An editor write: the pack's FieldWrite may take it over (true); otherwise the value is stored.
        /// </summary>
        public static void Write(UnitBlueprint bp, string section, string field, object value)
        {
            if (bp == null) return;
            bool handled = false;
            if (MC_Hooks.FieldWrite != null)
            {
                try { handled = MC_Hooks.FieldWrite(bp, section, field, value); }
                catch (Exception e) { MC_Debug.Caught("FieldWrite " + section + "." + field, e); }
            }
            if (!handled) Set(bp, section + "." + field, value);
        }

        // ----- database links ---------------------------------------------------
        /// <summary>The database item a stored id names (an encoded id or an item name), or null.</summary>
        public static object ItemById(string id, AssetType type)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var db = MC_DatabaseMaster.Ensure();
            return db.GetItemByEncodedId(id, type) ?? db.GetOwnItemByName(id, type) ?? db.GetItemByName(id, type);
        }

        public static UnitBlueprint UnitById(string id)
        {
            return ItemById(id, AssetType.Unit) as UnitBlueprint;
        }

        // ----- text forms -------------------------------------------------------
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Format(object value)
        {
            if (value == null) return "";
            if (value is Vector3)
            {
                var v = (Vector3)value;
                return v.x.ToString(Inv) + "," + v.y.ToString(Inv) + "," + v.z.ToString(Inv);
            }
            if (value is Color)
            {
                var c = (Color)value;
                return c.r.ToString(Inv) + "," + c.g.ToString(Inv) + "," + c.b.ToString(Inv);
            }
            return Convert.ToString(value, Inv);
        }

        static object Parse(string raw, Def def)
        {
            switch (def.Type)
            {
                case UI_FieldType.Toggle: return ToBool(raw);
                case UI_FieldType.Number: return ToFloat(raw);
                case UI_FieldType.Dropdown:
                case UI_FieldType.Int: return Mathf.RoundToInt(ToFloat(raw));
                case UI_FieldType.Vector3: return ToVector(raw);
                default:
                    if (def.Default is float) return ToFloat(raw);
                    if (def.Default is int) return Mathf.RoundToInt(ToFloat(raw));
                    if (def.Default is bool) return ToBool(raw);
                    if (def.Default is Vector3) return ToVector(raw);
                    return raw;
            }
        }

        static float ToFloat(object v)
        {
            if (v == null) return 0f;
            if (v is float) return (float)v;
            if (v is int) return (int)v;
            if (v is bool) return (bool)v ? 1f : 0f;
            if (v is double) return (float)(double)v;
            string s = v as string;
            if (s == null) return 0f;
            s = s.Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1f;
            float f;
            return float.TryParse(s, NumberStyles.Float, Inv, out f) ? f : 0f;
        }

        static bool ToBool(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            bool b;
            if (bool.TryParse(s, out b)) return b;
            float f;
            return float.TryParse(s, NumberStyles.Float, Inv, out f) && f != 0f;
        }

        static Vector3 ToVector(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3.zero;
            string[] p = s.Trim('(', ')', ' ').Split(',');
            var v = Vector3.zero;
            for (int i = 0; i < 3 && i < p.Length; i++) v[i] = ToFloat(p[i]);
            return v;
        }
    }
}
