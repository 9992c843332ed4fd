// Stand-in for the core plug-in (garneno.unitcreator): the ability catalog (actions, triggers,
// presets and the other editor lists) that packs fill, with the names derived from it.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>What an action aims at.</summary>
    public enum AbAim
    {
        None, Self, Target, Point, Foe, Around, Area, Signpost, Rstand, TargetEnemy, Enemy, Rarget,
        Ground, EnemyPoint, GroundFlasher, Caster, Aimed, Rself, Cone, Unit, Field, World, Passive, SelfRing,
        One, ALL_ENEMIES, SelfOK, SelfGround, Ally, Zone, TARGET_ALLY, Sweep, SelfTarget,
        NoTarget, AtCenter, AnyPoint, ALL_ALLIES,
        SELF = Self,
        // The pack tests Nearest where it tests Signpost elsewhere (MC_Redo_Basic vs MC_AbilityKit): one aim, the nearest enemy.
        Nearest = Signpost, NearestEnemy = Signpost,
    }

    /// <summary>What an action uses (which editor fields it needs and how it is cast).</summary>
    [Flags]
    public enum AbUse
    {
        None = 0,
        Amount = 1, Radius = 2, Duration = 4, Count = 8,
        Target = 16, Projectile = 32, Weapon = 64, UnitUse = 128, Prop = 256, Effect = 512,
        HandsFree = 1024, Cast = 2048, Melee = 4096, Summon = 8192, PickPoint = 16384, UseNow = 32768, SelfOnly = 65536,

        AMOUNT = Amount, RADIUS = Radius, DURATION = Duration, COUNT = Count,
        Unit = UnitUse, NeedsUnits = UnitUse, NeedsWeapon = Weapon, WallReady = Prop, Move = Target,
        SummonUnit = Summon | UnitUse, CreateCopies = Summon | UnitUse, BothMods = Target | SelfOnly,
    }

    public class AbAction
    {
        public string Name, Category, Desc;
        public AbAim Aim;
        /// <summary>The use flags, with Amount/Radius/Duration/Count set for each number the action labels.</summary>
        public AbUse Uses;
        public string AmountLabel, RadiusLabel, DurationLabel, CountLabel;
        public float Amount, Radius, Duration;
        public int Count;

        public bool Uses_(AbUse use) { return (Uses & use) != 0; }

        public override string ToString() { return Name; }
    }

    public class AbTrigger
    {
        public string Name, Desc, ValueLabel, Short, Value2Label;
        public float Value, Cooldown, Value2;
        public bool HasCooldown;
        public bool HasValue { get { return ValueLabel != null; } }

        public override string ToString() { return Name; }
    }

    public class AbPreset
    {
        public string Name, Desc;
        /// <summary>"key=value" pairs; "@Name" values name an action or trigger.</summary>
        public string[] Pairs;
    }

    public static class MC_AbilityCatalog
    {
        public static AbAction[] Actions = new AbAction[0];
        public static AbTrigger[] Triggers = new AbTrigger[0];
        public static AbPreset[] Presets = new AbPreset[0];
        public static string[] Categories = new string[0];
        public static string[] Conditions = new string[0];
        public static string[] Targets = new string[0];
        public static string[] TargetDescs = new string[0];
        public static string[] Tools = new string[0];
        public static string[] ThemeNames = new string[0];
        public static Vector3[] ThemeColours = new Vector3[0];
        public static string[] AuraStyles = new string[0];

        static AbAction[] namedActions;
        static string[] actionNames, comboNames;
        static AbTrigger[] namedTriggers;
        static string[] triggerNames;

        public static string[] ActionNames
        {
            get
            {
                if (namedActions != Actions)
                {
                    namedActions = Actions;
                    actionNames = Array.ConvertAll(Actions, a => a != null ? a.Name : "");
                    var combo = new List<string> { "None" };
                    combo.AddRange(actionNames);
                    comboNames = combo.ToArray();
                }
                return actionNames;
            }
        }

        /// <summary>"None" then every action: combo fields store the action's index plus one.</summary>
        public static string[] ComboNames
        {
            get { var _ = ActionNames; return comboNames; }
        }

        public static string[] TriggerNames
        {
            get
            {
                if (namedTriggers != Triggers)
                {
                    namedTriggers = Triggers;
                    triggerNames = Array.ConvertAll(Triggers, t => t != null ? t.Name : "");
                }
                return triggerNames;
            }
        }

        /// <summary>"(none)", the catalog presets, then the user's library entries (preset index - 1 - Presets.Length).</summary>
        public static string[] PresetNames
        {
            get
            {
                var l = new List<string> { "(none)" };
                foreach (AbPreset p in Presets) l.Add(p != null ? p.Name : "");
                string[] lib = null;
                try { lib = MC_AbilityEd.LibraryNamesHook != null ? MC_AbilityEd.LibraryNamesHook() : null; }
                catch (Exception e) { MC_Debug.Caught("library names", e); }
                if (lib != null) l.AddRange(lib);
                return l.ToArray();
            }
        }

        public static T[] Join<T>(T[] a, T[] b)
        {
            if (a == null) return b ?? new T[0];
            if (b == null) return a;
            var c = new T[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }

        public static AbAction Make(string name, string cat, AbAim aim, string desc, AbUse use,
            string amountLabel, float amount, string radiusLabel, float radius,
            string durationLabel, float duration, string countLabel, int count)
        {
            AbUse uses = use;
            if (amountLabel != null) uses |= AbUse.Amount;
            if (radiusLabel != null) uses |= AbUse.Radius;
            if (durationLabel != null) uses |= AbUse.Duration;
            if (countLabel != null) uses |= AbUse.Count;
            return new AbAction
            {
                Name = name, Category = cat, Aim = aim, Desc = desc, Uses = uses,
                AmountLabel = amountLabel, Amount = amount, RadiusLabel = radiusLabel, Radius = radius,
                DurationLabel = durationLabel, Duration = duration, CountLabel = countLabel, Count = count,
            };
        }

        public static AbAction A(string name, string cat, AbAim aim, string desc, AbUse use,
            string amountLabel, float amount, string radiusLabel, float radius,
            string durationLabel, float duration, string countLabel, int count)
        {
            return Make(name, cat, aim, desc, use, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);
        }

        public static AbTrigger T(string name, string desc, string valueLabel, float value, string shortText,
            bool hasCooldown, float cooldown, string value2Label, float value2)
        {
            return new AbTrigger
            {
                Name = name, Desc = desc, ValueLabel = valueLabel, Value = value, Short = shortText,
                HasCooldown = hasCooldown, Cooldown = cooldown, Value2Label = value2Label, Value2 = value2,
            };
        }

        public static AbPreset P(string name, string desc, string[] pairs)
        {
            return new AbPreset { Name = name, Desc = desc, Pairs = pairs ?? new string[0] };
        }

        /// <summary>The action at a stored index; an index out of range falls back to the first action.</summary>
        public static AbAction Action(int index)
        {
            if (index >= 0 && index < Actions.Length && Actions[index] != null) return Actions[index];
            return Actions.Length > 0 ? Actions[0] : Make("None", "", AbAim.None, "", AbUse.None, null, 0f, null, 0f, null, 0f, null, 0);
        }

        /// <summary>The trigger at a stored index; an index out of range falls back to the first trigger.</summary>
        public static AbTrigger Trigger(int index)
        {
            if (index >= 0 && index < Triggers.Length && Triggers[index] != null) return Triggers[index];
            return Triggers.Length > 0 ? Triggers[0] : T("None", "", null, 0f, "None", false, 0f, null, 0f);
        }

        public static int IndexOfAction(string name)
        {
            for (int i = 0; i < Actions.Length; i++) if (Actions[i] != null && Actions[i].Name == name) return i;
            return -1;
        }

        public static int IndexOfTrigger(string name)
        {
            for (int i = 0; i < Triggers.Length; i++) if (Triggers[i] != null && Triggers[i].Name == name) return i;
            return -1;
        }

        public const int MaxSlots = 32, MinSlots = 6;

        /// <summary>How many ability slots the editor shows for a unit: its slot count (6-32), and at least up to its highest switched-on slot.</summary>
        public static int ShownSlots(UnitBlueprint bp)
        {
            int n = MC_UnitPowerStore.I(bp, "powerset.slotCount");
            for (int i = MaxSlots; i > n; i--)
                if (MC_UnitPowerStore.B(bp, "ab" + i + ".enabled")) { n = i; break; }
            return Mathf.Clamp(n, MinSlots, MaxSlots);
        }

        /// <summary>A dropdown label: "label:" then the given leading choices ('/' separated), then one choice per slot.</summary>
        public static string SlotChoices(string label, string leading)
        {
            var l = new List<string>();
            if (!string.IsNullOrEmpty(leading)) l.AddRange(leading.Split('/'));
            for (int i = 1; i <= MaxSlots; i++) l.Add("Slot " + i);
            return label + ":" + string.Join("/", l.ToArray());
        }

        /// <summary>Announces a catalog change: the editor fields (their dropdowns list the catalog) are rebuilt.</summary>
        public static void Changed()
        {
            namedActions = null;
            namedTriggers = null;
            MC_UnitPowerStore.InvalidateFields();
        }
    }

    /// <summary>Stored values that name catalog entries are saved by name ("@Name"), so they survive reordering.</summary>
    public static class MC_StableIds
    {
        /// <summary>Old action names and their current names (packs add to it).</summary>
        static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>();

        static string Field(string key)
        {
            int dot = key == null ? -1 : key.LastIndexOf('.');
            return dot < 0 ? key : key.Substring(dot + 1);
        }

        static bool IsAction(string f) { return f == "action"; }
        static bool IsCombo(string f) { return f == "action2" || f == "action3" || f == "formAction" || f == "onHit" || f == "onMiss" || f == "onKill"; }
        static bool IsTrigger(string f) { return f == "trigger"; }
        static bool IsTriggerPlusOne(string f) { return f == "aiTrigger"; }

        /// <summary>A loaded value: "@Name" becomes the entry's index (an unknown name falls back to the first entry).</summary>
        public static string FromSaved(string key, string saved)
        {
            if (saved == null || !saved.StartsWith("@")) return saved;
            string f = Field(key), name = saved.Substring(1);
            string now;
            for (int hops = 0; hops < 8 && Renamed.TryGetValue(name, out now); hops++) name = now;
            int i;
            if (IsAction(f)) { i = MC_AbilityCatalog.IndexOfAction(name); return Math.Max(0, i).ToString(); }
            if (IsCombo(f)) { i = MC_AbilityCatalog.IndexOfAction(name); return (i + 1).ToString(); }
            if (IsTrigger(f)) { i = MC_AbilityCatalog.IndexOfTrigger(name); return Math.Max(0, i).ToString(); }
            if (IsTriggerPlusOne(f)) { i = MC_AbilityCatalog.IndexOfTrigger(name); return (i + 1).ToString(); }
            return saved;
        }

        /// <summary>A value to save: an index of an action or trigger becomes "@Name".</summary>
        public static string ToSaved(string key, string value)
        {
            string f = Field(key);
            float v;
            if (value == null || !float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return value;
            int i = Mathf.RoundToInt(v);
            if (IsCombo(f) || IsTriggerPlusOne(f)) { if (i <= 0) return "0"; i--; }
            else if (!IsAction(f) && !IsTrigger(f)) return value;
            if (IsAction(f) || IsCombo(f)) return i < MC_AbilityCatalog.Actions.Length ? "@" + MC_AbilityCatalog.Actions[i].Name : value;
            return i < MC_AbilityCatalog.Triggers.Length ? "@" + MC_AbilityCatalog.Triggers[i].Name : value;
        }
    }

    public static class MC_Abilities
    {
        /// <summary>A number or colour in the store's text form ("12.5", "1,0.85,0.3").</summary>
        public static string Format(object value)
        {
            return MC_UnitPowerStore.Format(value);
        }
    }
}
