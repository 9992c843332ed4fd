// The start: does the hosts' part through Host (loader, engine frames, game content, editor,
// a short battle) and prints what the core and the pack did. Every number below is read back
// from the core's and the pack's state after the run.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GarneNo;
using GarneNo.Database;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// Runs one full pass in order: start, catalog and premade listing, editor, a short battle, then
/// battle end. Each section prints values read back after the step before it.
/// </summary>
class Program
{
    // The two premades that fight (any two premades from the pack can be named on the command line).
    static string first = "Gojo Satoru", second = "Ryomen Sukuna";

    /// <summary>
    /// Returns 1 when either named premade cannot be found and 0 after the battle-end report. A
    /// single argument is ignored and both defaults stay.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length >= 2) { first = args[0]; second = args[1]; }

        Section("Start: the loader starts the core and the pack; the game loads its content");
        Host.Start();
        Console.WriteLine("Plug-ins started: " + string.Join(", ", Chainloader.Plugins.Keys));
        Console.WriteLine("Loader root: " + Host.Root);

        Section("Core log (MC_Log)");
        foreach (string line in MC_Log.Lines) Console.WriteLine("  " + line);

        Section("Catalog");
        Console.WriteLine("categories " + MC_AbilityCatalog.Categories.Length
            + ", actions " + Count(MC_Hooks.ActionNames)
            + ", triggers " + Count(MC_Hooks.TriggerNames)
            + ", conditions " + Count(MC_Hooks.ConditionNames)
            + ", targets " + Count(MC_Hooks.TargetNames)
            + ", presets " + MC_AbilityCatalog.Presets.Length);

        Section("Premade units");
        // When no IsPremade predicate is set, the filter keeps nothing, so the list prints 0
        // premades instead of throwing.
        List<UnitBlueprint> premades = MC_DatabaseMaster._instance.db.UnitList.OfType<UnitBlueprint>()
            .Where(bp => MC_Hooks.IsPremade != null && MC_Hooks.IsPremade(bp.Name)).ToList();
        Console.WriteLine(premades.Count + " premades: " + string.Join(", ", premades.Select(bp => bp.Name)));

        // Host.Unit gives null for a name it cannot find, which is checked next. When both are
        // missing, only the first name is reported.
        UnitBlueprint a = Host.Unit(first), b = Host.Unit(second);
        if (a == null || b == null)
        {
            Console.WriteLine("No premade called " + (a == null ? first : second));
            return 1;
        }

        Section("Editor on " + a.Name);
        MCCreator editor = Host.OpenEditor(a);
        // Rows whose Head flag is set count as section headers and all others as fields, so the
        // two counts add up to the editor's row total.
        Console.WriteLine("fields " + editor.Rows.Count(r => !r.Head) + ", section headers " + editor.Rows.Count(r => r.Head)
            + "; the pack gave " + editor.PackLabels + " labels and " + editor.PackHeaders + " headers");
        // Read before CloseEditor, so GUI.LastFrame still holds the editor's frame. The same
        // property is read again after the battle for the HUD.
        Console.WriteLine("editor frame drew " + GUI.LastFrame.Count + " items: "
            + string.Join(", ", GUI.LastFrame.GroupBy(i => i.kind).Select(g => g.Count() + " " + g.Key)));
        foreach (var item in GUI.LastFrame.Where(i => i.kind == "Button" || i.kind == "Window").Take(8))
            Console.WriteLine("  " + item.kind + " \"" + item.text + "\"");
        Host.CloseEditor();

        Section("Battle: " + a.Name + " (red) against " + b.Name + " (blue), 20 s of game time");
        var dealt = new Dictionary<Unit, float>();
        var taken = new Dictionary<Unit, float>();
        // Subscribed before the units spawn, so no hit in the battle is missed. The loss counts as
        // taken for the victim, and as dealt for the damager unless it hit itself; a hit with no
        // victim still counts as dealt.
        MC_Hooks.HitTaken += (victim, damager, kind, lost) =>
        {
            if (victim != null && victim.unit != null) taken[victim.unit] = Get(taken, victim.unit) + lost;
            if (damager != null && (victim == null || victim.unit != damager)) dealt[damager] = Get(dealt, damager) + lost;
        };
        Unit ua = Host.Spawn(a, new Vector3(-6f, 0f, 0f), Team.Red);
        Unit ub = Host.Spawn(b, new Vector3(6f, 0f, 0f), Team.Blue);
        Host.BeginBattle();
        // Game time runs slower while a move slows it down, so frames are stepped until 20 s of
        // battle time have passed (at most 40 s of frames).
        for (int i = 0; i < 80 && MC_Battle.Seconds < 20f; i++) Host.Run(0.5f);
        Console.WriteLine(MC_Core.DebugText().TrimEnd());
        Console.WriteLine("blocks and parries: " + MC_BlockEvents.Count);
        foreach (Unit u in new[] { ua, ub })
        {
            string name = MC_CombatHooks.UnitName(u);
            // Log entries are matched to a unit by the name UnitName returns and grouped by
            // ability, so three casts of one move print as that move x3.
            var used = MC_BattleLog.Entries.Where(e => e.unit == name).GroupBy(e => e.ability)
                .Select(g => g.Key + " x" + g.Count());
            Console.WriteLine(name + ": abilities used: " + (used.Any() ? string.Join(", ", used) : "none")
                + "; damage dealt " + Get(dealt, u).ToString("0") + ", taken " + Get(taken, u).ToString("0")
                + "; health " + u.data.health.ToString("0") + "/" + u.data.maxHealth.ToString("0")
                + (u.data.Dead ? "; died" : "; alive"));
        }

        Section("HUD text in the last battle frame");
        foreach (var item in GUI.LastFrame)
            if (item.kind != "Texture" && !string.IsNullOrEmpty(item.text)) Console.WriteLine("  " + item.text.Replace("\n", " | "));

        Section("Battle end");
        // Counted before EndBattle, so the printed pair shows how many scene objects ending the
        // battle removed.
        int objects = UnityEngine.Object.FindObjectsOfType<GameObject>().Length;
        Host.EndBattle();
        Console.WriteLine("battle running: " + MC_Battle.InBattleNow()
            + "; per-battle collections cleared: " + MC_BattleReset.LastClearedCollections + " of " + MC_BattleReset.Tracked
            + " (" + MC_BattleReset.LastClearedEntries + " entries)"
            + "; scene objects " + objects + " -> " + UnityEngine.Object.FindObjectsOfType<GameObject>().Length);
        Console.WriteLine("errors caught by the core: " + MC_Debug.Errors
            + (MC_PatchGuard.Failures.Count > 0 ? "; failing patches: " + string.Join(", ", MC_PatchGuard.Failures.Keys) : ""));
        return 0;
    }

    /// <summary>
    /// A hook list that was never set counts as 0 instead of throwing.
    /// </summary>
    static int Count(Func<string[]> names) { return names != null ? names().Length : 0; }

    /// <summary>
    /// A unit that never dealt or took damage reads as 0.
    /// </summary>
    static float Get(Dictionary<Unit, float> map, Unit u) { float v; return map.TryGetValue(u, out v) ? v : 0f; }

    static void Section(string title) { Console.WriteLine(); Console.WriteLine("== " + title); }
}
