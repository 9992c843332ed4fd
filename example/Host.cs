// The hosts' part, shared by the start (Program.cs) and the tests: a temporary root for the
// loader's folders, the loader starting the core and the pack, engine frames, the game's content
// and unit lists, spawning units, the battle's start and end, the player's possessing a unit, and
// the unit editor.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GarneNo;
using GarneNo.Database;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

public static class Host
{
    static bool started;
    static readonly List<Unit> spawned = new List<Unit>();

    /// <summary>The temporary folder the loader's paths sit under.</summary>
    public static string Root { get; private set; }

    /// <summary>The seed the engine's random numbers start from.</summary>
    const int Seed = 1234;

    /// <summary>
    /// Once per process: sets the loader's folders under a fresh temporary root, lets the loader
    /// start the core and the pack (the engine calls their Awake), steps a frame so their Start
    /// runs (the core raises Installed and Patch), then has the game load its content and unit
    /// lists (the core raises EnsurePremades) and steps another frame.
    /// Every call (each test begins with one) then starts the engine's random numbers again from
    /// the same seed, so what a run rolls does not hang on what ran before it.
    /// </summary>
    public static void Start()
    {
        if (!started)
        {
            started = true;
            Root = Path.Combine(Path.GetTempPath(), "addons-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Paths.SetRoot(Root);
            Application.persistentDataPath = Path.Combine(Root, "persistent");
            Chainloader.Start(typeof(MC_CorePlugin).Assembly, typeof(AddonPlugin).Assembly);
            EngineLoop.Step();
            GameContent.Load();
            EngineLoop.Step();
        }
        UnityEngine.Random.InitState(Seed);
    }

    /// <summary>A unit blueprint by name from the core's database (premade or game unit); null if none.</summary>
    public static UnitBlueprint Unit(string name)
    {
        MC_DatabaseMaster db = MC_DatabaseMaster._instance;
        if (db == null) return null;
        foreach (IDatabaseEntity e in db.db.UnitList)
        {
            var bp = e as UnitBlueprint;
            if (bp != null && bp.Name == name) return bp;
        }
        return null;
    }

    /// <summary>Spawns one unit of the blueprint through the game, facing the centre of the field.</summary>
    public static Unit Spawn(UnitBlueprint bp, Vector3 position, Team team)
    {
        Vector3 look = new Vector3(-position.x, 0f, -position.z);
        Quaternion rotation = look.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(look) : Quaternion.identity;
        GameObject[] made = bp.Spawn(position, rotation, team, 1f, null);
        Unit unit = made != null && made.Length > 0 ? made[0].GetComponent<Unit>() : null;
        if (unit != null) spawned.Add(unit);
        return unit;
    }

    static GameStateManager State { get { return ServiceLocator.GetService<GameStateManager>(); } }

    /// <summary>The game enters battle; one frame later the core has scanned every unit.</summary>
    public static void BeginBattle()
    {
        State.EnterBattleState();
        EngineLoop.Step();
    }

    /// <summary>The game goes back to placing units; one frame later the core has ended its battle.</summary>
    public static void EndBattle()
    {
        State.EnterPlacementState();
        EngineLoop.Step();
    }

    /// <summary>Steps engine frames for the given game time.</summary>
    public static void Run(float seconds)
    {
        EngineLoop.Run(seconds);
    }

    /// <summary>Destroys every unit spawned so far and steps a frame.</summary>
    public static void ClearUnits()
    {
        foreach (Unit u in spawned)
            if (u != null) UnityEngine.Object.Destroy(u.gameObject);
        spawned.Clear();
        EngineLoop.Step();
    }

    /// <summary>The player takes the unit over through the scene's possession camera; null lets go.</summary>
    public static void Possess(Unit unit)
    {
        Camera.main.GetComponent<CameraAbilityPossess>().currentUnit = unit;
    }

    /// <summary>Opens the core's unit editor on the blueprint and steps one frame (the editor asks the pack's hooks and draws its windows).</summary>
    public static MCCreator OpenEditor(UnitBlueprint bp)
    {
        MCCreator editor = MCCreator.OpenEditor(bp);
        EngineLoop.Step();
        return editor;
    }

    /// <summary>Closes the unit editor and steps one frame.</summary>
    public static void CloseEditor()
    {
        MCCreator.CloseEditor();
        EngineLoop.Step();
    }
}
