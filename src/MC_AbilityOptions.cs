using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using BlueprintSpawner;
using MC_Harmony;
namespace GarneNo
{
// The options that actions care about: knives, rate, size, knockback and the colours.
public static class MC_AbilityOptions
{
    // Option row: Key, short label, default, and the tooltip. The value is stored per slot
    // under Key; choice options also carry the names of their choices.
    public class Opt { public string Key, Label; public object Default; public string Tip; public string[] Choices; }
    public static Opt O(string key, string label, object def, string tip = null)
        { return new Opt { Key = key, Label = label, Default = def, Tip = tip }; }
    /// <summary>
    /// Stays null until Registry is first read; after that, every lookup goes through this one
    /// dictionary.
    /// </summary>
    static Dictionary<string, Opt[]> registry;
    // Built lazily on first use.
    static Dictionary<string, Opt[]> Registry { get { if (registry != null) return registry; Dictionary<string, Opt[]> reg = new Dictionary<string, Opt[]>();
        reg["Summon Stand"] = new[] { O("stand", "Stand", 1, "Which Stand appears: its colour, battle cry and finisher."), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Stand size x", 1f), O("o2", "Punch every (s)", 0.3f, "How often the Stand throws a jab combo at enemies in reach."), O("o3", "Guard: damage blocked %", 25f, "The Stand shields its user from this much of every hit."), O("o4", "Finisher every N punches (0 = off)", 12f, "A big launching punch after this many jabs."), O("t1", "Menacing aura (ゴゴゴ)", true), O("t2", "Shouts its battle cry", true) };
        reg["Rapid Barrage"] = new[] { O("stand", "Stand", 1, "The Stand that throws the barrage (Automatic = a plain barrage)."), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Finisher damage x", 5f, "The last punch hits this many times harder than a normal one."), O("o2", "Finisher launch force", 16f), O("o3", "Stand size x", 1f), O("o4", "Barrage speed x", 1f), O("t1", "Battle-cry text bursts (ORA ORA...)", true), O("t2", "Hit pause on the finisher", true), O("t3", "Rushes in to reach the target", true) };
        reg["Time Stop"] = new[] { O("stand", "Stand", 2, "The Stand that appears while time is stopped (Automatic = none)."), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Knives thrown when time stops", 0f, "Knives leave its hand, hang frozen in the air, then all strike when time moves again."), O("o2", "Its speed in stopped time x", 1.4f), O("o3", "Inverted sphere size (m)", 30f, "The colour-inverted sphere that sweeps out when time stops."), O("o4", "Held damage x", 1.25f, "Damage dealt during the stop lands all at once when time resumes, multiplied by this."), O("o5", "Knife damage", 40f), O("t1", "Freeze shots in the air", true), O("t2", "Hold damage until time resumes", true, "Always on: every hit on a frozen unit lands when it moves again."), O("t3", "Allies keep moving too", false), O("t4", "Grey world", true, "Drains the colour from everything while time is stopped."), O("t5", "Countdown ('1 second has passed...')", true), O("t6", "Other time-stoppers can move in stopped time", true) };
        reg["King Crimson"] = new[] { O("stand", "Stand", 5), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Appears this far behind the target (m)", 1.3f), O("o2", "Its speed during the erase x", 1.5f), O("t1", "The world fades into a starry void", true, "Everything beyond the fight sinks into red-black space while time is erased."), O("o3", "How dark the void gets (%)", 85f), O("t5", "Red paths show where enemies will move", true, "Glowing red lines with running beads, like the user's view of erased time."), O("t6", "Cracked glass as time skips in and out", true, "A short crack and shatter at the start and the end only."), O("t2", "Afterimages show where enemies were going", true), O("t3", "Enemy attacks miss during the erase", true), O("t4", "The Stand appears for the cut", true) };
        reg["Knife Throw (The World)"] = new[] { O("o1", "Spread (degrees)", 40f), O("o2", "Knife speed", 35f), O("t1", "Stops time first (1.5 s)", false, "The knives hang frozen, then all strike at once."), O("t2", "Knives home in", false) };
        reg["Road Roller"] = new[] { O("stand", "Stand", 2), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Barrage hits on top", 12f), O("o2", "Drop height (m)", 25f), O("o3", "Explosion damage", 100f), O("t1", "Explodes at the end", true), O("t2", "Stops time first", false), O("t3", "Shouts 'ROAD ROLLER DA!'", true) };
        reg["Killer Queen - Bomb"] = new[] { O("stand", "Stand", 6), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Damage to the bomb itself x", 2f, "The touched target takes this much more than enemies caught in the blast."), O("o2", "Sheer Heart Attack tanks", 0f, "Little skull tanks that chase enemies and blow up."), O("t1", "Detonates early when it hits the target again", true), O("t2", "Blast chains to enemies touching the target", false) };
        reg["Bites the Dust"] = new[] { O("stand", "Stand", 6), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("t1", "Restores health", true), O("t2", "Restores positions", true), O("t3", "Rewinds enemies too (they lose their gains)", false), O("t4", "Clock face", true) };
        reg["Emerald Splash"] = new[] { O("stand", "Stand", 8), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Spread (degrees)", 50f), O("o2", "Gem speed", 25f), O("t1", "Gems home in", true), O("t2", "Tendril net (slows enemies in the area)", false) };
        reg["Crossfire Hurricane"] = new[] { O("stand", "Stand", 7), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Spread (degrees)", 30f), O("o2", "Ankh speed", 18f), O("t1", "Splits into small ankhs on hit", false), O("t2", "Leaves burning ground", true) };
        reg["Hamon Overdrive"] = new[] { O("o1", "Bonus damage to undead %", 200f, "Skeletons, zombies, vampires, ghosts and the like."), O("o2", "Ripple barrage hits", 5f), O("t1", "Ripple spreads to enemies nearby", true), O("t2", "Heals itself a little per hit", false) };
        reg["Silver Chariot Rush"] = new[] { O("stand", "Stand", 9), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Afterimage copies", 3f), O("o2", "Stab speed x", 1f), O("t1", "Sheds its armour: faster afterwards", true) };
        reg["Sticky Fingers"] = new[] { O("stand", "Stand", 10), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Barrage hits (ARI ARI)", 10f), O("t1", "Zips the target into the ground (stuck)", true), O("t2", "Travels underground to the target", true) };
        reg["Made in Heaven"] = new[] { O("o1", "World speed x", 1.6f, "Everything in the battle runs this much faster."), O("o2", "Its own speed x", 2.2f, "On top of the world speed."), O("t1", "Day and night race by", true), O("t2", "Afterimages", true) };
        reg["Gold Experience Requiem"] = new[] { O("stand", "Stand", 11), O("standUnit", "Stand unit (None = glowing double)", "", "Any unit can be the Stand: it floats behind its user and does the punching."), O("standNatural", "Stand unit keeps its own colours", true, "Off: the Stand unit glows in the Stand colour instead."), O("o1", "Hits it can return to zero (0 = all)", 0f), O("t1", "Attackers are thrown back to where they came from", true), O("t2", "Also protects allies within the radius", false) };
        // The field is assigned before the kits below run, so any of them that reads Registry gets
        // this same dictionary back instead of starting a second build.
        registry = reg;
        // Each kit is handed the same dictionary after the built-in rows are in place, so whatever
        // it does to the entries happens after them.
        MC_NewKit.Options(registry);
        MC_CyberKit.Options(registry);
        MC_HeroKits.Options(registry);
        MC_Luffy.Options(registry);
        MC_Tools2.Options(registry);
        MC_ReshapeMoves.Options(registry);
        MC_Weapons4Ab.Options(registry);
        MC_Kits2.Options(registry);
        MC_Kits3.Options(registry);
        MC_Kits4.Options(registry);
        MC_Moves5.Options(registry);
        MC_AFO8.Options(registry);
        return registry; } }

    // Every option key any unit might have - so the options can be cleared from a slot.
    public static readonly string[] Keys = { "stand", "standUnit", "standNatural",
        "o1", "o2", "o3", "o4", "o5", "t1", "t2", "t3", "t4", "t5", "t6" };
    /// <summary>
    /// Matches a bare field name such as "o3", not the slot-prefixed form. Anything outside the
    /// fourteen names in Keys returns false.
    /// </summary>
    public static bool IsOptKey(string field) { return Array.IndexOf(Keys, field) >= 0; }
    // The ONE catalogue lookup: the option's row, or null when the action has none.
    static Opt Find(string action, string key)
    {
        Opt[] rows;
        // A null action, or one with no registry entry, yields null. Reading Registry here is what
        // triggers the lazy build on the first lookup.
        if (action == null || !Registry.TryGetValue(action, out rows)) return null;
        // Linear scan in array order, so when an action has two rows with the same key, the first
        // one is returned.
        foreach (Opt o in rows) if (o.Key == key) return o;
        return null;
    }
    /// <summary>
    /// True only when the action has a row for this key.
    /// </summary>
    public static bool Has(string action, string key) { return Find(action, key) != null; }
    /// <summary>
    /// Null both for an unknown action or key and for a row created by O, which leaves Choices
    /// unset.
    /// </summary>
    public static string[] Choices(string action, string key) { Opt o = Find(action, key); return o == null ? null : o.Choices; }
    // A choice option: the value is an index, stored as a float default.
    public static Opt Choice(string key, string label, int def, string[] choices, string tip = null)
        { return new Opt { Key = key, Label = label, Default = (float)def, Tip = tip, Choices = choices }; }
    /// <summary>
    /// Null when there is no row, so callers must handle a missing label.
    /// </summary>
    public static string Label(string action, string key) { Opt o = Find(action, key); return o == null ? null : o.Label; }
    /// <summary>
    /// Null when there is no row or when the row was created without a tip.
    /// </summary>
    public static string Tip(string action, string key) { Opt o = Find(action, key); return o == null ? null : o.Tip; }
    // What the slot's action shows when the unit has no stored value: the catalogue default.
    public static object Default(UnitBlueprint unit, string slot, string key)
    {
        // Resolves the action name from the slot's stored ".action" value through the store and
        // the catalog, then looks up this key under that action.
        string action = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(unit, slot + ".action")).Name;
        // If the slot's action has no row for this key, the method returns null rather than a
        // default.
        Opt o = Find(action, key);
        return o == null ? null : o.Default;
    }
    // Option keys are stored as <slot>.<Key> so slots don't overwrite each other.
    // Remove a unit's stored option values for a slot (so old values don't leak).
    public static void Clear(UnitBlueprint unit, string slot)
    {
        // When the store returns null for this unit, there is nothing to clear and the method
        // returns.
        Dictionary<string, string> s = MC_UnitPowerStore.Get(unit, false); if (s == null) return;
        // For slot "2", this removes "2.stand" through "2.t6". Keys that are absent are skipped
        // without error, and other slots' entries are untouched.
        foreach (string f in Keys) s.Remove(slot + "." + f);
    }
    // What an action actually reads: the unit's stored value, else the catalogue default.
    static string Raw(MC_AbilityCtx c, string key)
    {
        // A null context or a context without a blueprint reads as having no stored value, so the
        // caller falls back to the default.
        Dictionary<string, string> s = c == null || c.bp == null ? null : MC_UnitPowerStore.Get(c.bp, false);
        string raw;
        // The lookup key is the context's slot joined to the option key, for example slot "1" with
        // "o4" gives "1.o4".
        return s != null && s.TryGetValue(c.slot + "." + key, out raw) ? raw : null;
    }
    /// <summary>
    /// The context parameter is not read here; the default comes only from the action's row.
    /// </summary>
    static object Def(MC_AbilityCtx c, string action, string key)
    { Opt o = Find(action, key); return o == null ? null : o.Default; }
    public static float F(MC_AbilityCtx c, string action, string key)
    {
        string raw = Raw(c, key); float v;
        // Parsing uses the invariant culture with the Float style, so "0.5" gives 0.5. "0,5" does
        // not parse because that style has no thousands separators, so it falls through to the
        // default.
        if (raw != null && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
        object d = Def(c, action, key);
        // An int default such as the Stand index 2 becomes 2f. A missing row or a non-numeric
        // default such as "" gives 0f.
        return d is float ? (float)d : d is int ? (int)d : 0f;
    }
    public static bool B(MC_AbilityCtx c, string action, string key)
    {
        string raw = Raw(c, key);
        // Once any value is stored, only "True", "true" and "1" read as true. Any other string,
        // such as "yes", reads as false and never reaches the default.
        if (raw != null) return raw == "True" || raw == "true" || raw == "1";
        object d = Def(c, action, key);
        // Falls back to the row's default. A missing row or a non-bool default reads as false.
        return d is bool && (bool)d;
    }
    public static int I(MC_AbilityCtx c, string action, string key)
    {
        string raw = Raw(c, key); int v;
        // int.TryParse uses the integer style, so a stored "2.0" fails to parse and the method
        // falls back to the default.
        if (raw != null && int.TryParse(raw, out v)) return v;
        object d = Def(c, action, key);
        // Choice defaults are stored as floats and are rounded here, so 3f gives 3 and 2.5f gives
        // 2 under Unity's round-half-to-even. A missing row gives 0.
        return d is int ? (int)d : d is float ? Mathf.RoundToInt((float)d) : 0;
    }
}

}
