// Jobs 16-19 of issue 10, through the pack as the start joins it (Host): time stop and freeze,
// beam struggles, playable characters under possession, and the battle HUDs and debug lines.
using System;
using System.Collections.Generic;
using System.Linq;
using GarneNo;
using Landfall.TABS;
using UnityEngine;
using Xunit;

public class ScreenJobsTests
{
    public ScreenJobsTests() { Host.Start(); }

    // A unit of its own (the body and weapon of a game unit) with the given power fields.
    static UnitBlueprint Make(string name, string body, params (string key, object value)[] fields)
    {
        UnitBlueprint from = Host.Unit(body);
        var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
        bp.name = name;
        bp.Entity.Name = name;
        bp.health = 1000f;
        bp.UnitBase = from.UnitBase;
        bp.RightWeapon = from.RightWeapon;
        foreach (var f in fields) MC_UnitPowerStore.Set(bp, f.key, f.value);
        return bp;
    }

    static UnitBlueprint Still(UnitBlueprint bp) { bp.movementSpeedMuiltiplier = 0f; return bp; }

    static int Act(string name) { return MC_AbilityCatalog.IndexOfAction(name); }

    // One slot that fires at battle start on the nearest enemy, without a wind-up.
    static (string, object)[] Slot(string action, params (string, object)[] more)
    {
        var s = new List<(string, object)> { ("ab1.enabled", true), ("ab1.action", Act(action)), ("ab1.trigger", 4), ("ab1.target", 1), ("ab1.windup", false) };
        s.AddRange(more);
        return s.ToArray();
    }

    static void Battle(Action body)
    {
        try { body(); }
        finally { Host.EndBattle(); Host.ClearUnits(); }
    }

    // Steps frames until the condition holds (true) or the time is up (false).
    static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.05f)
        {
            if (done()) return true;
            Host.Run(0.05f);
        }
        return done();
    }

    static List<string> Drawn() { return GUI.LastFrame.Where(i => i.kind != "Texture").Select(i => i.text).ToList(); }

    // ------------------------------------------------------------------ 16: time stop and freeze

    [Fact]
    public void TimeStop_HoldsFoesAndTheirHits_ThenLandsTheHitsWhenTimeResumes()
    {
        Battle(() =>
        {
            // Out of each other's reach, so the only blow is the one below.
            Unit user = Host.Spawn(Still(Make("T4 Stopper", "Peasant", Slot("Time Stop"))), new Vector3(-3f, 0f, 0f), Team.Red);
            Unit foe = Host.Spawn(Still(Make("T4 Foe", "Peasant")), new Vector3(3f, 0f, 0f), Team.Blue);
            Host.BeginBattle();
            Assert.True(RunUntil(() => MC_Hooks.TimeStopped(), 3f));

            Assert.True(MC_Freeze.IsFrozen(foe.data));
            Assert.True(MC_Hooks.Busy());
            Assert.True(MC_Hooks.RoutineHeld(foe.data));
            Assert.False(MC_Hooks.RoutineHeld(user.data));
            float before = foe.data.health;
            Assert.Equal(0f, MC_CombatHooks.Hit(foe.data, 30f, Vector3.right, user));
            Assert.Equal(before, foe.data.health);

            Assert.True(RunUntil(() => !MC_Hooks.TimeStopped(), 5f));
            Host.Run(0.05f);
            Assert.False(MC_Freeze.IsFrozen(foe.data));
            // The held blow lands at the Time Stop's "Held damage x" (1.25 unless set).
            Assert.Equal(before - 30f * 1.25f, foe.data.health, 2);
        });
    }

    [Fact]
    public void AFrozenAttackersBlowOnAMovingUnitNeverHappens()
    {
        Battle(() =>
        {
            Unit held = Host.Spawn(Host.Unit("Peasant"), new Vector3(-3f, 0f, 0f), Team.Red);
            Unit free = Host.Spawn(Host.Unit("Peasant"), new Vector3(3f, 0f, 0f), Team.Blue);
            Host.BeginBattle();
            object key = new object();
            MC_Freeze.HoldUnit(held.data, key, Time.time + 10f);
            float before = free.data.health;
            Assert.Equal(0f, MC_CombatHooks.Hit(free.data, 20f, Vector3.right, held));
            MC_Freeze.ReleaseAll(key);
            Host.Run(0.1f);
            Assert.Equal(before, free.data.health);
        });
    }

    [Fact]
    public void APlainHold_BanksHitsAtLeastOnce_IsNoTimeStop_AndLetsGoOnTheNextTick()
    {
        Battle(() =>
        {
            Unit held = Host.Spawn(Host.Unit("Peasant"), new Vector3(-3f, 0f, 0f), Team.Red);
            Unit by = Host.Spawn(Host.Unit("Peasant"), new Vector3(3f, 0f, 0f), Team.Blue);
            Host.BeginBattle();
            object key = new object();
            // Asked not to bank and to scale by half: a hold always banks, and never below x1.
            MC_Freeze.HoldUnit(held.data, key, Time.time + 10f, false, 0.5f);
            float before = held.data.health;
            Assert.Equal(0f, MC_CombatHooks.Hit(held.data, 20f, Vector3.left, by));
            Assert.False(MC_Hooks.TimeStopped());
            Assert.False(MC_Hooks.RoutineHeld(held.data));
            Assert.True(MC_Hooks.ImpulseHeld(held.data, Vector3.up));
            Assert.False(MC_Hooks.ImpulseHeld(by.data, Vector3.up));

            MC_Freeze.ReleaseUnit(held.data, key);
            Assert.True(MC_Freeze.IsFrozen(held.data));
            Host.Run(0.02f);
            Assert.False(MC_Freeze.IsFrozen(held.data));
            Assert.Equal(before - 20f, held.data.health, 2);
        });
    }

    [Fact]
    public void AFrozenUnitDoesNotAttack()
    {
        Battle(() =>
        {
            Unit held = Host.Spawn(Host.Unit("Squire"), new Vector3(-0.8f, 0f, 0f), Team.Red);
            Unit free = Host.Spawn(Host.Unit("Squire"), new Vector3(0.8f, 0f, 0f), Team.Blue);
            int heldAttacks = 0, freeAttacks = 0;
            held.AddAttackAction((p, r, d) => heldAttacks++);
            free.AddAttackAction((p, r, d) => freeAttacks++);
            Host.BeginBattle();
            MC_Freeze.HoldUnit(held.data, new object(), Time.time + 10f);
            heldAttacks = 0;
            Host.Run(2f);
            Assert.True(freeAttacks > 0);
            Assert.Equal(0, heldAttacks);
        });
    }

    [Fact]
    public void ZeroProtection_BlocksItsChargesThenLetsBlowsThrough()
    {
        Battle(() =>
        {
            Unit guarded = Host.Spawn(Host.Unit("Peasant"), new Vector3(-3f, 0f, 0f), Team.Red);
            Unit by = Host.Spawn(Host.Unit("Peasant"), new Vector3(3f, 0f, 0f), Team.Blue);
            Host.BeginBattle();
            MC_TimeStop.Protect(guarded.data, null, 10f, 2, false);
            Assert.Equal(0f, MC_CombatHooks.Hit(guarded.data, 10f, Vector3.left, by));
            Assert.Equal(0f, MC_CombatHooks.Hit(guarded.data, 10f, Vector3.left, by));
            Assert.True(MC_CombatHooks.Hit(guarded.data, 10f, Vector3.left, by) > 0f);
        });
    }

    // ------------------------------------------------------------------ 17: beam struggles

    static (Unit a, Unit b) Beams((string, object)[] a, (string, object)[] b)
    {
        Unit x = Host.Spawn(Make("T4 Kame", "Peasant", a), new Vector3(-6f, 0f, 0f), Team.Red);
        Unit y = Host.Spawn(Make("T4 Galick", "Peasant", b), new Vector3(6f, 0f, 0f), Team.Blue);
        Host.BeginBattle();
        return (x, y);
    }

    static bool Struggling(int n) { return MC_Core.DebugText().Contains("beam struggles: " + n); }

    [Fact]
    public void OpposingBeams_LockIntoAStruggleShownOnScreen_UntilItIsDecided()
    {
        Battle(() =>
        {
            // With their wind-ups on: the beams start after the lead-in and still carry the moves' names.
            var (a, b) = Beams(Slot("Kamehameha", ("ab1.windup", true)), Slot("Galick Gun", ("ab1.windup", true)));
            Assert.True(RunUntil(() => Struggling(1), 4f));
            Assert.Contains("Domains open: no, domain clash: none, beam struggles: 1", MC_Core.DebugText());
            Assert.True(MC_Hooks.Busy());
            Assert.NotEqual(0, MC_BeamClash.StateOf(a));
            Host.Run(0.05f);
            var shown = Drawn();
            Assert.Contains("KAMEHAMEHA", shown);
            Assert.Contains("GALICK GUN", shown);
            Assert.Contains("VS", shown);

            Assert.True(RunUntil(() => Struggling(0), 12f));
            Assert.False(MC_Hooks.Busy());
            Assert.Equal(0, MC_BeamClash.StateOf(a));
        });
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ABeamThatMayNotClash_PassesThroughWithoutAStruggle(bool bySlot)
    {
        bool was = MC_CombatHooks.BeamClashes.Value;
        try
        {
            if (!bySlot) MC_CombatHooks.BeamClashes.Value = false;
            Battle(() =>
            {
                var (a, b) = Beams(Slot("Kamehameha", ("ab1.noClash", bySlot)), Slot("Galick Gun"));
                for (int i = 0; i < 40; i++)
                {
                    Host.Run(0.1f);
                    Assert.True(Struggling(0));
                }
                Assert.True(a.data.health < a.data.maxHealth && b.data.health < b.data.maxHealth);
            });
        }
        finally { MC_CombatHooks.BeamClashes.Value = was; }
    }

    [Fact]
    public void AFarStrongerBeamWinsTheStruggle()
    {
        float stale = MC_CombatHooks.StalemateChanceCfg.Value;
        try
        {
            MC_CombatHooks.StalemateChanceCfg.Value = 0f;
            Battle(() =>
            {
                // +900% clash power: side A holds about 91% of the power, so it wins unless a
                // roll falls in the top ~1%.
                UnityEngine.Random.InitState(10);
                MC_Banner.Text = null;
                var (a, b) = Beams(Slot("Kamehameha", ("ab1.clashPower", 900f)), Slot("Galick Gun"));
                Assert.True(RunUntil(() => Struggling(1), 4f));
                Assert.True(RunUntil(() => Struggling(0), 12f));
                Assert.Equal("Kamehameha  WINS", MC_Banner.Text);
                // Both beams are done after the winner's extra second: none is left registered.
                Host.Run(2f);
                Assert.False(MC_BeamClash.EnemyBeamNear(Team.Red, b.data.mainRig.position, 50f));
                Assert.False(MC_BeamClash.EnemyBeamNear(Team.Blue, a.data.mainRig.position, 50f));
            });
        }
        finally { MC_CombatHooks.StalemateChanceCfg.Value = stale; }
    }

    [Fact]
    public void WhenACasterFallsMidStruggle_TheStruggleEnds_AndTheOtherBeamRunsOut()
    {
        Battle(() =>
        {
            var (a, b) = Beams(Slot("Kamehameha"), Slot("Galick Gun"));
            Assert.True(RunUntil(() => Struggling(1), 4f));
            MC_CombatHooks.Hit(b.data, b.data.maxHealth * 10f, Vector3.right, a, 3);
            Host.Run(0.1f);
            Assert.True(Struggling(0));
            Assert.True(RunUntil(() => !MC_BeamClash.EnemyBeamNear(Team.Blue, a.data.mainRig.position, 50f), 8f));
        });
    }

    // ------------------------------------------------------------------ 18: playable characters under possession

    const string Hero = "All Might (Prime \u2014 Playable)";

    // The player takes the unit over (the game's possession camera), before the battle starts.
    static void Possess(Unit u, Action body)
    {
        var c = new GameObject("T4 possession camera").AddComponent<CameraAbilityPossess>();
        c.currentUnit = u;
        try
        {
            Host.Run(0.6f);
            Host.BeginBattle();
            body();
        }
        finally { UnityEngine.Object.Destroy(c.gameObject); }
    }

    static void Click(int button)
    {
        Input.SetMouseButton(button, true);
        Host.Run(0.05f);
        Input.SetMouseButton(button, false);
    }

    // A text over a unit that came up after the given time.
    static bool Said(float since, string part) { return MC_FloatText.Live.Any(e => e.born >= since && e.text.Contains(part)); }

    [Fact]
    public void APossessedPlayableHero_WaitsForItsKeys_ShowsThem_AndCastsOnAPress()
    {
        Battle(() =>
        {
            Unit hero = Host.Spawn(Host.Unit(Hero), new Vector3(-1.2f, 0f, 0f), Team.Red);
            Host.Spawn(Host.Unit("Squire"), new Vector3(1.2f, 0f, 0f), Team.Blue);
            Possess(hero, () =>
            {
                float start = Time.time;
                Host.Run(1f);
                // Left to itself it would smash at once (the test below); held, it waits.
                Assert.False(Said(start, "SMASH"));
                var shown = Drawn();
                Assert.Equal("Left mouse", shown[shown.IndexOf("One For All Combo") + 1]);
                Assert.Equal("Right mouse", shown[shown.IndexOf("Texas Smash") + 1]);

                float click = Time.time;
                Click(1);
                Assert.True(RunUntil(() => Said(click, "TEXAS SMASH!"), 1f));
            });
        });
    }

    [Fact]
    public void ALeftPlayableHeroCastsOnItsAiTriggers()
    {
        Battle(() =>
        {
            Host.Spawn(Host.Unit(Hero), new Vector3(-1.2f, 0f, 0f), Team.Red);
            Host.Spawn(Host.Unit("Squire"), new Vector3(1.2f, 0f, 0f), Team.Blue);
            Host.BeginBattle();
            float start = Time.time;
            // Its smashes call their names as they land.
            Assert.True(RunUntil(() => Said(start, "SMASH"), 1.5f));
        });
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnderPossession_OnlyAPlayableHerosWeaponStopsSwinging(bool playable)
    {
        Battle(() =>
        {
            var bp = playable ? Make("T4 Playable", "Squire", (MC_MightPlay.Flag, 1)) : Make("T4 Plain", "Squire");
            Unit held = Host.Spawn(bp, new Vector3(-0.8f, 0f, 0f), Team.Red);
            Unit foe = Host.Spawn(Host.Unit("Peasant"), new Vector3(0.8f, 0f, 0f), Team.Blue);
            Possess(held, () =>
            {
                float full = foe.data.health;
                Host.Run(2f);
                Assert.Equal(playable, foe.data.health == full);
            });
        });
    }

    [Fact]
    public void AKeyPressedWhileItsSlotCools_SaysNotReady()
    {
        Battle(() =>
        {
            Unit hero = Host.Spawn(Host.Unit(Hero), new Vector3(-4f, 0f, 0f), Team.Red);
            Host.Spawn(Host.Unit("Peasant"), new Vector3(4f, 0f, 0f), Team.Blue);
            Possess(hero, () =>
            {
                Click(1);   // Texas Smash (right mouse), 4 s cooldown
                Host.Run(0.5f);
                Assert.DoesNotContain(MC_FloatText.Live, e => e.text.StartsWith("NOT READY"));
                Click(1);
                Assert.Contains(MC_FloatText.Live, e => e.text.StartsWith("NOT READY"));
            });
        });
    }

    // ------------------------------------------------------------------ 19: the battle HUDs and debug lines

    [Fact]
    public void TheTeamHud_ListsEachSidesAbilityUnits_InItsOwnColumn()
    {
        Battle(() =>
        {
            Host.Spawn(Make("T4 Left", "Peasant", ("ab1.enabled", true), ("ab1.action", Act("Time Stop")), ("ab1.trigger", 2)), new Vector3(-9f, 0f, 0f), Team.Red);
            Host.Spawn(Make("T4 Right", "Peasant", ("ab1.enabled", true), ("ab1.action", Act("Kamehameha")), ("ab1.trigger", 2)), new Vector3(9f, 0f, 0f), Team.Blue);
            Host.Spawn(Host.Unit("Peasant"), new Vector3(9f, 0f, 3f), Team.Blue);
            Host.BeginBattle();
            Host.Run(0.1f);
            var labels = GUI.LastFrame.Where(i => i.kind == "Label").ToList();
            var left = labels.Single(i => i.text.Contains("<b>T4 Left</b>"));
            var right = labels.Single(i => i.text.Contains("<b>T4 Right</b>"));
            Assert.True(left.rect.x < Screen.width / 2f && right.rect.x > Screen.width / 2f);
            // Two words give initials, one word its first three letters.
            Assert.Contains(labels, i => i.text == "<size=11>TS</size>");
            Assert.Contains(labels, i => i.text == "<size=11>Kam</size>");
            Assert.DoesNotContain(labels, i => i.text.Contains("<b>Peasant</b>"));

            bool was = MC_CombatHooks.TeamHud.Value;
            MC_CombatHooks.TeamHud.Value = false;
            try { Host.Run(0.05f); }
            finally { MC_CombatHooks.TeamHud.Value = was; }
            Assert.DoesNotContain(Drawn(), t => t.Contains("<b>T4 Left</b>"));
        });
    }

    [Fact]
    public void TheBossBar_NamesLivingBosses_AndCallsTheirPhases()
    {
        var tyrant = Make("T4 Boss", "Peasant", ("boss.enabled", true), ("boss.title", "The Tyrant"), ("phase1.enabled", true), ("phase1.healthBelow", 50f));
        var nameless = Make("T4 Nameless", "Peasant", ("boss.enabled", true));
        Host.OpenEditor(tyrant);
        Host.CloseEditor();
        Battle(() =>
        {
            Unit boss = Host.Spawn(tyrant, new Vector3(-6f, 0f, 0f), Team.Red);
            Unit other = Host.Spawn(nameless, new Vector3(6f, 0f, 0f), Team.Blue);
            Host.BeginBattle();
            Host.Run(0.1f);
            Assert.Contains("THE TYRANT", Drawn());
            Assert.Contains("T4 NAMELESS", Drawn());
            Assert.DoesNotContain(Drawn(), t => t.Contains("PHASE"));

            MC_CombatHooks.Hit(other.data, other.data.maxHealth * 2f, Vector3.up, boss, 3);
            Host.Run(0.1f);
            while (boss.data.health > boss.data.maxHealth * 0.45f) MC_CombatHooks.Hit(boss.data, boss.data.maxHealth * 0.1f, Vector3.up, other, 3);
            Host.Run(0.3f);
            Assert.Contains(Drawn(), t => t.EndsWith("PHASE 2"));
            Assert.DoesNotContain("T4 NAMELESS", Drawn());
        });
    }

    [Fact]
    public void TheAbilityHud_PutsOneBlockASlotOverUnitsThatAskForIt()
    {
        var camera = new GameObject("T4 camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 5f, -15f);
        camera.transform.LookAt(Vector3.zero);
        var two = new (string, object)[] { ("ab1.enabled", true), ("ab1.action", Act("Time Stop")), ("ab1.trigger", 2), ("ab2.enabled", true), ("ab2.action", Act("Kamehameha")), ("ab2.trigger", 2) };
        try
        {
            Battle(() =>
            {
                Host.Spawn(Make("T4 Hud", "Peasant", two.Append(("powerset.hud", true)).ToArray()), new Vector3(-8f, 0f, 0f), Team.Red);
                Host.Spawn(Make("T4 NoHud", "Peasant", two.Append(("powerset.hud", false)).ToArray()), new Vector3(8f, 0f, 0f), Team.Blue);
                Host.BeginBattle();
                Host.Run(0.1f);
                int blocks = GUI.LastFrame.Count(i => i.kind == "Texture" && Mathf.Approximately(i.rect.width, 14f) && Mathf.Approximately(i.rect.height, 14f));
                Assert.Equal(2, blocks);
            });
        }
        finally { UnityEngine.Object.Destroy(camera); }
    }

    [Fact]
    public void TheSlotTimeline_PlotsTimedSlots_DescribesTheRest_AndCloses()
    {
        var bp = Make("T4 Timeline", "Peasant",
            ("ab1.enabled", true), ("ab1.action", Act("Time Stop")), ("ab1.trigger", 2),
            ("ab2.enabled", true), ("ab2.action", Act("Kamehameha")), ("ab2.trigger", 0), ("ab2.cooldown", 4f), ("ab2.value", 0f), ("ab2.firstDelay", 10f));
        try
        {
            MC_SlotTools.ShowTimeline(bp);
            Host.Run(0.02f);
            var shown = Drawn();
            Assert.Contains(shown, t => t.Contains("First 30 seconds"));
            Assert.Contains("1. Time Stop", shown);
            Assert.Contains("2. Kamehameha", shown);
            Assert.Contains(shown, t => t.Contains("whenever: ") && t.Contains("Time Stop"));
            Assert.DoesNotContain(shown, t => t.Contains("whenever: ") && t.Contains("Kamehameha"));
            // Every 4 s from 10 s: ticks at 10, 14, 18, 22, 26 and 30.
            Assert.Equal(6, GUI.LastFrame.Count(i => i.kind == "Texture" && i.rect.width == 8f && i.rect.height == 14f));

            var close = GUI.LastFrame.Single(i => i.kind == "Button" && i.text == "Close").rect;
            Input.mousePosition = new Vector3(close.x + close.width / 2f, Screen.height - (close.y + close.height / 2f), 0f);
            Click(0);
            Host.Run(0.02f);
            Assert.DoesNotContain(Drawn(), t => t.Contains("First 30 seconds"));
        }
        finally { MC_SlotTimeline.Open(null); Input.mousePosition = Vector3.zero; }
    }
}
