// The pack, the core and the engine keep static state, as in the game: all tests share one start
// (Host.Start) and run one at a time. Setup holds the helpers that the test files share.
using System;
using System.Collections.Generic;
using System.Linq;
using GarneNo;
using Landfall.TABS;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Setup
{
    static int made;

    /// <summary>A unit of its own that stands where it is put, with the body and weapon of a game unit when one is named.</summary>
    public static UnitBlueprint Blank(float health = 1000f, string like = null)
    {
        var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
        bp.name = "Test Unit " + (++made);
        bp.health = health;
        bp.movementSpeedMuiltiplier = 0f;
        if (like != null)
        {
            bp.UnitBase = Host.Unit(like).UnitBase;
            bp.RightWeapon = Host.Unit(like).RightWeapon;
        }
        return bp;
    }

    public static int Act(string name) { return MC_AbilityCatalog.IndexOfAction(name); }
    public static int Trig(string name) { return MC_AbilityCatalog.IndexOfTrigger(name); }

    /// <summary>Slot n of the unit casts the action on the trigger, without a wind-up; pairs are more of the slot's fields.</summary>
    public static UnitBlueprint Slot(UnitBlueprint bp, int n, string action, string trigger, params object[] pairs)
    {
        string s = "ab" + n + ".";
        MC_UnitPowerStore.Set(bp, s + "enabled", true);
        MC_UnitPowerStore.Set(bp, s + "action", Act(action));
        MC_UnitPowerStore.Set(bp, s + "trigger", Trig(trigger));
        MC_UnitPowerStore.Set(bp, s + "windup", false);
        for (int i = 0; i + 1 < pairs.Length; i += 2) MC_UnitPowerStore.Set(bp, s + pairs[i], pairs[i + 1]);
        return bp;
    }

    /// <summary>The battle starts, the body runs; whatever happens, the player lets go, the battle ends and the units are cleared.</summary>
    public static void Battle(Action body)
    {
        try { Host.BeginBattle(); body(); }
        finally { Host.Possess(null); Host.EndBattle(); Host.ClearUnits(); }
    }

    /// <summary>Steps frames until the condition holds (true) or the time is up (false).</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.05f)
        {
            if (done()) return true;
            Host.Run(0.05f);
        }
        return done();
    }

    /// <summary>The texts drawn in the last frame.</summary>
    public static List<string> Drawn() { return GUI.LastFrame.Where(i => i.kind != "Texture").Select(i => i.text).ToList(); }

    /// <summary>A press of the mouse button, held for a frame step.</summary>
    public static void Click(int button)
    {
        Input.SetMouseButton(button, true);
        Host.Run(0.05f);
        Input.SetMouseButton(button, false);
    }

    /// <summary>A click on the button or toggle drawn in the last frame with that text.</summary>
    public static void Click(string text)
    {
        GUI.Item item = GUI.LastFrame.First(i => (i.kind == "Button" || i.kind == "Toggle") && (i.text == text || i.text.StartsWith(text + " (")));
        Input.mousePosition = new Vector3(item.rect.x + item.rect.width / 2f, Screen.height - (item.rect.y + item.rect.height / 2f), 0f);
        Click(0);
        EngineLoop.Step();
    }
}
