// Stand-in for the core plug-in (garneno.unitcreator): the plug-in itself and the points where the
// core raises the pack's hooks (start, unit lists, battle start, battle end, debug text).
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using GarneNo.Database;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>The core plug-in. The loader starts it before any pack that depends on it.</summary>
    [BepInPlugin("garneno.unitcreator", "Unit Creator (core stand-in)", "1.0.0")]
    public class MC_CorePlugin : BaseUnityPlugin
    {
        void Awake()
        {
            MC_Core.Init(Config);
        }

        Landfall.TABS.GameState.GameState lastState = Landfall.TABS.GameState.GameState.PlacementState;

        // Start runs on the first frame, after every plug-in's Awake, so the packs have registered.
        void Start()
        {
            MC_Core.Start(null);
        }

        // Follows the game's state: entering battle starts the core's battle, leaving it ends it.
        // Units that join a running battle are scanned when they appear.
        void Update()
        {
            var gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            if (gsm != null && gsm.GameState != lastState)
            {
                lastState = gsm.GameState;
                if (lastState == Landfall.TABS.GameState.GameState.BattleState) MC_Core.BattleStart();
                else MC_Core.BattleEnd();
            }
            if (MC_Battle.InBattleNow()) MC_Core.ScanNew();
            MC_CombatState.Tick();
        }

        void OnGUI()
        {
            if (MC_Battle.InBattleNow()) MC_Hooks.Each(MC_Hooks.BattleHud, "BattleHud");
        }
    }

    /// <summary>Entry points where the core raises the hooks.</summary>
    public static class MC_Core
    {
        static bool started, listening;
        static readonly HashSet<Unit> scanned = new HashSet<Unit>();

        /// <summary>Sets up the core's config file (the given one, else its own) and its singletons. Called by the plug-in's Awake.</summary>
        public static void Init(BepInEx.Configuration.ConfigFile config)
        {
            if (MC_Cfg.File == null)
                MC_Cfg.File = config ?? new BepInEx.Configuration.ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "garneno.unitcreator.cfg"), true);
            MCInit.Ensure();
            MC_DatabaseMaster.Ensure();
            MC_CombatHooks.Install();
            if (!listening)
            {
                listening = true;
                GameContent.UnitListsLoaded += UnitListsLoaded;
            }
        }

        /// <summary>
        /// Raises Installed, patches the game's damage into the hit chain, then calls every Patch
        /// installer with the given Harmony instance (made when null and Harmony is loaded). Runs once.
        /// </summary>
        public static void Start(object harmony)
        {
            if (started) return;
            started = true;
            Init(null);
            MCCreator.Ensure();
            MC_Hooks.Each(MC_Hooks.Installed, "Installed");
            if (harmony == null)
            {
                Type ht = Type.GetType("HarmonyLib.Harmony, 0Harmony");
                if (ht != null) harmony = Activator.CreateInstance(ht, "garneno.unitcreator");
            }
            MC_GameDamage.Install(harmony);
            MC_Hooks.RunPatch(harmony);
            MC_Log.Info("core: installed, " + MC_Hooks.Patch.Count + " patch installer(s) run, game damage " + (MC_GameDamage.Installed ? "patched into the hit chain" : "not patched"));
        }

        /// <summary>The unit lists were (re)loaded: refreshes the database and asks the packs for their premades.</summary>
        public static void UnitListsLoaded()
        {
            ReadGameContent();
            MC_DatabaseMaster.Ensure().Refresh();
            MC_Hooks.Each(MC_Hooks.EnsurePremades, "EnsurePremades");
            MC_DatabaseMaster._instance.Refresh();
        }

        /// <summary>Files what the game loaded (units, weapons, projectiles, props, factions) as game items and takes its colour palette.</summary>
        static void ReadGameContent()
        {
            var db = MC_DatabaseMaster.Ensure();
            if (GameContent.Palette != null) MC_Compat.ColorPalette = GameContent.Palette;
            foreach (UnitBlueprint u in GameContent.Units) db.AddItem(u, AssetType.Unit, false);
            foreach (GameObject w in GameContent.Weapons) db.AddItem(w, AssetType.Weapon, false);
            foreach (GameObject p in GameContent.Projectiles) db.AddItem(p, AssetType.Projectile, false);
            foreach (GameObject p in GameContent.Props) db.AddItem(p, AssetType.Prop, false);
            foreach (Faction f in GameContent.Factions) db.AddItem(f, AssetType.Faction, false);
        }

        /// <summary>Starts a battle: every unit in the scene is scanned once (UnitScanned).</summary>
        public static void BattleStart()
        {
            if (MC_Battle.InBattleNow()) return;
            MC_Battle.Begin();
            MC_Hooks.Stopped = false;
            scanned.Clear();
            ScanNew();
        }

        /// <summary>Scans the units that appeared since the last scan (summons, clones ...).</summary>
        public static void ScanNew()
        {
            foreach (Unit u in MC_SceneCache.Units()) ScanUnit(u);
        }

        /// <summary>Scans one unit (also for units that join a running battle). A unit is scanned once per battle.</summary>
        public static void ScanUnit(Unit unit)
        {
            if (unit == null || (unit.data != null && unit.data.Dead) || (MCModelViewer._instance != null && MCModelViewer._instance.Shows(unit)) || !scanned.Add(unit)) return;
            MC_Hooks.Each(MC_Hooks.UnitScanned, "UnitScanned", unit);
        }

        /// <summary>Ends the battle: BattleEnded, then every tracked per-battle collection is cleared and hit stop and slow motion end.</summary>
        public static void BattleEnd()
        {
            if (!MC_Battle.InBattleNow()) return;
            MC_BattleEnd.Live = false;
            MC_Hooks.Each(MC_Hooks.BattleEnded, "BattleEnded");
            MC_BattleReset.ClearAll();
            MC_CombatHooks.ClearBattle();
            MC_Vfx.BattleEnded();
            MC_Hooks.Stopped = true;
            MC_Battle.End();
        }

        /// <summary>Ends a test run in the editor.</summary>
        public static void TestEnded()
        {
            MC_Hooks.Each(MC_Hooks.TestCleanup, "TestCleanup");
        }

        /// <summary>The core's debug page: its own lines, then each pack's.</summary>
        public static string DebugText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Battle: " + (MC_Battle.InBattleNow() ? "running, " + MC_Battle.Seconds.ToString("0.0") + " s" : "stopped")
                + ", units scanned: " + scanned.Count + ", hits: " + MC_CombatHooks.Hits + ", deaths: " + MC_CombatHooks.Deaths);
            if (MC_Hooks.DebugLines != null)
                foreach (Action<StringBuilder> d in MC_Hooks.DebugLines.GetInvocationList())
                {
                    try { d(sb); } catch (Exception e) { sb.AppendLine("(" + d.Method.Name + " failed: " + e.Message + ")"); }
                }
            return sb.ToString();
        }
    }
}
