// Through the pack as the start joins it (Host): time stop and freeze,
// beam struggles, playable characters under possession, and the battle HUDs and debug lines.
using System;
using System.Collections.Generic;
using System.Linq;
using GarneNo;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using static Setup;

public class ScreenJobsTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so Host.Start runs once before each
    /// test method.
    /// </summary>
    public ScreenJobsTests() { Host.Start(); }

    // A unit with the body of a game unit that walks as that unit does.
    static UnitBlueprint Moving(string like)
    {
        // Blank is given 1000 and the game unit's name. The only change made afterwards is the
        // speed multiplier.
        UnitBlueprint bp = Blank(1000f, like);
        // The multiplier is set to 1 after Blank, whatever Blank left there, so the unit moves at
        // the named unit's own pace.
        bp.movementSpeedMuiltiplier = 1f;
        return bp;
    }

    /// <summary>
    /// Writes each key and value through MC_UnitPowerStore.Set in the order given. It returns the
    /// same blueprint, so calls can nest, as in With(Blank(), ("boss.enabled", true)).
    /// </summary>
    static UnitBlueprint With(UnitBlueprint bp, params (string key, object value)[] fields)
    {
        foreach (var f in fields) MC_UnitPowerStore.Set(bp, f.key, f.value);
        return bp;
    }

    // Slot 1 fires at battle start on the nearest enemy; more are more of its fields.
    static UnitBlueprint Opening(UnitBlueprint bp, string action, params object[] more)
    {
        // The slot's fields always start with "target", 1, and the extra pairs follow. For
        // example, Opening(bp, "Kamehameha", "windup", true) passes target, 1, windup, true to
        // Slot.
        return Slot(bp, 1, action, "At battle start", new object[] { "target", 1 }.Concat(more).ToArray());
    }

    // ------------------------------------------------------------------ time stop and freeze

    [Fact]
    public void TimeStop_HoldsFoesAndTheirHits_ThenLandsTheHitsWhenTimeResumes()
    {
        // Out of each other's reach, so the only blow is the one below.
        Unit user = Host.Spawn(Opening(Blank(), "Time Stop"), new Vector3(-3f, 0f, 0f), Team.Red);
        // At x = 3 the foe is 6 apart from the user at x = -3.
        Unit foe = Host.Spawn(Blank(), new Vector3(3f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
            Assert.True(RunUntil(() => MC_Hooks.TimeStopped(), 3f));

            // While time is stopped, the foe is frozen and the hooks report busy. The foe's
            // routine is held but the user's is not, so only the caster keeps acting.
            Assert.True(MC_Freeze.IsFrozen(foe.data));
            Assert.True(MC_Hooks.Busy());
            Assert.True(MC_Hooks.RoutineHeld(foe.data));
            Assert.False(MC_Hooks.RoutineHeld(user.data));
            float before = foe.data.health;
            // A hit on the frozen foe returns 0 and leaves its health as it was, because the blow
            // is kept back rather than dealt.
            Assert.Equal(0f, MC_CombatHooks.Hit(foe.data, 30f, Vector3.right, user));
            Assert.Equal(before, foe.data.health);

            // The 5 s wait covers the whole stop. The extra 0.05 s run gives the release a tick to
            // take effect before the checks.
            Assert.True(RunUntil(() => !MC_Hooks.TimeStopped(), 5f));
            Host.Run(0.05f);
            Assert.False(MC_Freeze.IsFrozen(foe.data));
            // The held blow lands at the Time Stop's "Held damage x" (1.25 unless set).
            Assert.Equal(before - 30f * 1.25f, foe.data.health, 2);
        });
    }

    // A frozen caster's routine is held in all its steps: the cuts of an open domain, run as a
    // routine of the domain's, stop with it (even on a foe frozen too) and go on when time resumes.
    [Fact]
    public void TimeStop_HoldsTheNestedStepsOfAFrozenCastersAbility()
    {
        // The Shrine caster stands 3 from the red unit at the origin, inside its radius of 8. The
        // Time Stop user at x = -12 is 15 from the caster, inside its radius of 30. It fires once
        // (maxUses 1) on a 2 s timer, so cuts have already landed before time stops.
        Unit caster = Host.Spawn(Slot(Blank(), 1, "Malevolent Shrine", "At battle start", "amount", 5f, "radius", 8f, "duration", 10f), new Vector3(3f, 0f, 0f), Team.Blue);
        Host.Spawn(Blank(), new Vector3(0f, 0f, 0f), Team.Red);
        Host.Spawn(Slot(Blank(), 1, "Time Stop", "Every X seconds", "value", 2f, "maxUses", 1, "radius", 30f), new Vector3(-12f, 0f, 0f), Team.Red);
        int cuts = 0;
        // Counts every hit whose source is the caster and returns false each time. It is inserted
        // at index 0 so it sees hits before the other intercepts.
        MC_HitIntercept count = (DataHandler victim, ref float damage, Unit by, int kind) => { if (by == caster) cuts++; return false; };
        MC_Hooks.Intercepts.Insert(0, count);
        try
        {
            Battle(() =>
            {
                Assert.True(RunUntil(() => MC_Hooks.TimeStopped(), 5f));
                // At least one cut landed before the stop. The count is then cleared so the loop
                // below sees only hits made during the stop.
                Assert.True(cuts > 0);
                cuts = 0;
                // Steps 0.05 s at a time for as long as time is stopped. Any cut from the caster
                // in that span fails the test.
                while (MC_Hooks.TimeStopped())
                {
                    Assert.Equal(0, cuts);
                    Host.Run(0.05f);
                }
                // Once time resumes, a new cut must land within 1 s, which shows the held steps
                // went on rather than being dropped.
                Assert.True(RunUntil(() => cuts > 0, 1f));
            });
        }
        finally { MC_Hooks.Intercepts.Remove(count); }
    }

    [Fact]
    public void AFrozenAttackersBlowOnAMovingUnitNeverHappens()
    {
        Unit held = Host.Spawn(Host.Unit("Peasant"), new Vector3(-3f, 0f, 0f), Team.Red);
        Unit free = Host.Spawn(Host.Unit("Peasant"), new Vector3(3f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
            // A fresh object serves as the key, so ReleaseAll below lets go of only this hold.
            object key = new object();
            MC_Freeze.HoldUnit(held.data, key, Time.time + 10f);
            float before = free.data.health;
            // A blow dealt by the held attacker returns 0.
            Assert.Equal(0f, MC_CombatHooks.Hit(free.data, 20f, Vector3.right, held));
            MC_Freeze.ReleaseAll(key);
            Host.Run(0.1f);
            // Even after the release and 0.1 s more, the moving unit's health is unchanged, so the
            // blow was dropped, not kept for later.
            Assert.Equal(before, free.data.health);
        });
    }

    [Fact]
    public void APlainHold_LetsHitsThroughAtOnce_IsNoTimeStop_AndLetsGoOnTheNextTick()
    {
        Unit held = Host.Spawn(Host.Unit("Peasant"), new Vector3(-3f, 0f, 0f), Team.Red);
        Unit by = Host.Spawn(Host.Unit("Peasant"), new Vector3(3f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
            object key = new object();
            // Asked not to bank and to scale by half: the hit lands at once and unscaled.
            MC_Freeze.HoldUnit(held.data, key, Time.time + 10f, false, 0.5f);
            float before = held.data.health;
            // The hit returns the full 20 despite the 0.5 passed above, and health is checked at
            // the end as exactly 20 lower.
            Assert.Equal(20f, MC_CombatHooks.Hit(held.data, 20f, Vector3.left, by));
            Assert.False(MC_Hooks.TimeStopped());
            Assert.False(MC_Hooks.RoutineHeld(held.data));
            // Impulses are held only on the held unit; the attacker's are not touched.
            Assert.True(MC_Hooks.ImpulseHeld(held.data, Vector3.up));
            Assert.False(MC_Hooks.ImpulseHeld(by.data, Vector3.up));

            // ReleaseUnit does not unfreeze at once. The unit stays frozen until a 0.02 s tick has
            // run.
            MC_Freeze.ReleaseUnit(held.data, key);
            Assert.True(MC_Freeze.IsFrozen(held.data));
            Host.Run(0.02f);
            Assert.False(MC_Freeze.IsFrozen(held.data));
            Assert.Equal(before - 20f, held.data.health, 2);
        });
    }

    [Fact]
    public void ZeroProtection_BlocksItsChargesThenLetsBlowsThrough()
    {
        Unit guarded = Host.Spawn(Host.Unit("Peasant"), new Vector3(-3f, 0f, 0f), Team.Red);
        Unit by = Host.Spawn(Host.Unit("Peasant"), new Vector3(3f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
            // With a count of 2, the first two hits return 0 and the third gets through with
            // damage above 0.
            MC_TimeStop.Protect(guarded.data, null, 10f, 2, false);
            Assert.Equal(0f, MC_CombatHooks.Hit(guarded.data, 10f, Vector3.left, by));
            Assert.Equal(0f, MC_CombatHooks.Hit(guarded.data, 10f, Vector3.left, by));
            Assert.True(MC_CombatHooks.Hit(guarded.data, 10f, Vector3.left, by) > 0f);
        });
    }

    // ------------------------------------------------------------------ beam struggles

    // A Kamehameha (red) and a Galick Gun (blue) unit facing each other, spawned in that order
    // unless blueFirst.
    static (Unit a, Unit b) Beams(object[] a, object[] b, bool blueFirst = false)
    {
        UnitBlueprint red = Opening(Moving("Peasant"), "Kamehameha", a), blue = Opening(Moving("Peasant"), "Galick Gun", b);
        // When blueFirst is set, blue is spawned before red. Otherwise y stays null, and the ??
        // spawns blue after red. Either way the pair is returned as (red, blue).
        Unit y = blueFirst ? Host.Spawn(blue, new Vector3(6f, 0f, 0f), Team.Blue) : null;
        Unit x = Host.Spawn(red, new Vector3(-6f, 0f, 0f), Team.Red);
        return (x, y ?? Host.Spawn(blue, new Vector3(6f, 0f, 0f), Team.Blue));
    }

    static bool Struggling(int n) { return MC_Core.DebugText().Contains("beam struggles: " + n); }

    [Fact]
    public void OpposingBeams_LockIntoAStruggleShownOnScreen_UntilItIsDecided()
    {
        // With their wind-ups on: the beams start after the lead-in and still carry the moves' names.
        var (a, b) = Beams(new object[] { "windup", true }, new object[] { "windup", true });
        Battle(() =>
        {
            // Struggling reads the count from the debug line, so the struggle is judged by what
            // that line shows.
            Assert.True(RunUntil(() => Struggling(1), 4f));
            Assert.Contains("Domains open: no, domain clash: none, beam struggles: 1", MC_Core.DebugText());
            Assert.True(MC_Hooks.Busy());
            // A nonzero state for the red unit marks it as in the struggle. It returns to 0 once
            // the struggle is decided, checked at the end.
            Assert.NotEqual(0, MC_BeamClash.StateOf(a));
            // One more short run lets a frame be drawn before Drawn is read.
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
        // BeamClashes is a setting outside this test, so its value is saved and restored in
        // finally.
        bool was = MC_CombatHooks.BeamClashes.Value;
        try
        {
            // The two cases reach the same result by different routes. With bySlot true, red's
            // slot sets noClash while the setting stays on. With bySlot false, the slot's noClash
            // is false and the setting is turned off.
            if (!bySlot) MC_CombatHooks.BeamClashes.Value = false;
            var (a, b) = Beams(new object[] { "noClash", bySlot }, new object[0]);
            Battle(() =>
            {
                // 40 steps of 0.1 s cover 4 s, and no struggle may show at any step.
                for (int i = 0; i < 40; i++)
                {
                    Host.Run(0.1f);
                    Assert.True(Struggling(0));
                }
                // Both casters end below full health, so the beams passed each other and struck.
                Assert.True(a.data.health < a.data.maxHealth && b.data.health < b.data.maxHealth);
            });
        }
        finally { MC_CombatHooks.BeamClashes.Value = was; }
    }

    // Whichever beam's routine ends the match, the loser takes its loss: the loss text over it and
    // the backlash of its own beam.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AFarStrongerBeamWinsTheStruggle_AndTheLoserTakesTheBacklash(bool blueFirst)
    {
        // The stalemate chance is saved here and put back in finally.
        float stale = MC_CombatHooks.StalemateChanceCfg.Value;
        var backlash = new List<float>();
        // Records the damage of any hit whose victim is its own source, which is how the backlash
        // of a unit's own beam shows up.
        Action<DataHandler, Unit, int, float, string> note = (victim, by, kind, damage, ability) => { if (by != null && victim == by.data) backlash.Add(damage); };
        MC_Hooks.HitLanding += note;
        try
        {
            MC_CombatHooks.StalemateChanceCfg.Value = 0f;
            // +900% clash power: side A holds about 91% of the power, so it wins unless a
            // roll falls in the top ~1%.
            UnityEngine.Random.InitState(10);
            // The banner is cleared first, so the text read later comes from this match.
            MC_Banner.Text = null;
            var (a, b) = Beams(new object[] { "clashPower", 900f }, new object[0], blueFirst);
            Battle(() =>
            {
                Assert.True(RunUntil(() => Struggling(1), 4f));
                // Float texts are filtered by this time so older ones cannot match. The x > 3
                // filter picks texts over the blue caster at x = 6.
                float decided = Time.time;
                Assert.True(RunUntil(() => Struggling(0), 12f));
                Assert.Equal("Kamehameha  WINS", MC_Banner.Text);
                Host.Run(0.2f);
                // Kamehameha burns: its loser reads "INCINERATED".
                Assert.Contains(MC_FloatText.Live, e => e.born >= decided && e.at.x > 3f && e.text == "INCINERATED");
                Assert.NotEmpty(backlash);
                // Both beams are done after the winner's extra second: none is left registered.
                Host.Run(2f);
                // A range of 50 reaches well past the 12 between the casters, so false means no
                // enemy beam is left near either one.
                Assert.False(MC_BeamClash.EnemyBeamNear(Team.Red, b.data.mainRig.position, 50f));
                Assert.False(MC_BeamClash.EnemyBeamNear(Team.Blue, a.data.mainRig.position, 50f));
            });
        }
        finally
        {
            MC_Hooks.HitLanding -= note;
            MC_CombatHooks.StalemateChanceCfg.Value = stale;
        }
    }

    [Fact]
    public void WhenACasterFallsMidStruggle_TheStruggleEnds_AndTheOtherBeamRunsOut()
    {
        var (a, b) = Beams(new object[0], new object[0]);
        Battle(() =>
        {
            Assert.True(RunUntil(() => Struggling(1), 4f));
            // Ten times the blue caster's full health ensures it falls in a single hit.
            MC_CombatHooks.Hit(b.data, b.data.maxHealth * 10f, Vector3.right, a, 3);
            Host.Run(0.1f);
            Assert.True(Struggling(0));
            // Waits up to 8 s for EnemyBeamNear, checked for Blue around the red caster, to turn
            // false: the red beam has run out on its own.
            Assert.True(RunUntil(() => !MC_BeamClash.EnemyBeamNear(Team.Blue, a.data.mainRig.position, 50f), 8f));
        });
    }

    // ------------------------------------------------------------------ playable characters under possession

    const string Hero = "All Might (Prime \u2014 Playable)";

    // A text over a unit that came up after the given time.
    static bool Said(float since, string part) { return MC_FloatText.Live.Any(e => e.born >= since && e.text.Contains(part)); }

    [Fact]
    public void APossessedPlayableHero_WaitsForItsKeys_ShowsThem_AndCastsOnAPress()
    {
        // The two units start 2.4 apart, close enough for an unheld hero to smash at once.
        Unit hero = Host.Spawn(Host.Unit(Hero), new Vector3(-1.2f, 0f, 0f), Team.Red);
        Host.Spawn(Host.Unit("Squire"), new Vector3(1.2f, 0f, 0f), Team.Blue);
        Host.Possess(hero);
        Battle(() =>
        {
            float start = Time.time;
            Host.Run(1f);
            // Left to itself it would smash at once (the test below); held, it waits.
            Assert.False(Said(start, "SMASH"));
            var shown = Drawn();
            // In the drawn list, each ability's key label follows its name, so the entry after the
            // name is read as its key.
            Assert.Equal("Left mouse", shown[shown.IndexOf("One For All Combo") + 1]);
            Assert.Equal("Right mouse", shown[shown.IndexOf("Texas Smash") + 1]);

            float click = Time.time;
            Click(1);
            // The right-mouse press must bring the Texas Smash call within 1 s.
            Assert.True(RunUntil(() => Said(click, "TEXAS SMASH!"), 1f));
        });
    }

    [Fact]
    public void ALeftPlayableHeroCastsOnItsAiTriggers()
    {
        // Not possessed, the same setup must bring a smash call within 1.5 s with no input.
        Host.Spawn(Host.Unit(Hero), new Vector3(-1.2f, 0f, 0f), Team.Red);
        Host.Spawn(Host.Unit("Squire"), new Vector3(1.2f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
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
        var bp = Blank(1000f, "Squire");
        // The flag is written only in the playable case, and the possession is the same in both.
        if (playable) With(bp, (MC_MightPlay.Flag, 1));
        Unit held = Host.Spawn(bp, new Vector3(-0.8f, 0f, 0f), Team.Red);
        Unit foe = Host.Spawn(Host.Unit("Peasant"), new Vector3(0.8f, 0f, 0f), Team.Blue);
        Host.Possess(held);
        Battle(() =>
        {
            float full = foe.data.health;
            Host.Run(2f);
            // The foe, 1.6 away, is untouched after 2 s exactly when the unit is playable.
            // Otherwise the possessed unit's weapon keeps hitting it.
            Assert.Equal(playable, foe.data.health == full);
        });
    }

    [Fact]
    public void AKeyPressedWhileItsSlotCools_SaysNotReady()
    {
        Unit hero = Host.Spawn(Host.Unit(Hero), new Vector3(-4f, 0f, 0f), Team.Red);
        Host.Spawn(Host.Unit("Peasant"), new Vector3(4f, 0f, 0f), Team.Blue);
        Host.Possess(hero);
        Battle(() =>
        {
            Click(1);   // Texas Smash (right mouse), 4 s cooldown
            Host.Run(0.5f);
            // Half a second after the first press, no not-ready text is up yet, so the first press
            // was taken.
            Assert.DoesNotContain(MC_FloatText.Live, e => e.text.StartsWith("NOT READY"));
            Click(1);
            // A second press within the 4 s cooldown brings up the not-ready text right away.
            Assert.Contains(MC_FloatText.Live, e => e.text.StartsWith("NOT READY"));
        });
    }

    // ------------------------------------------------------------------ the battle HUDs and debug lines

    [Fact]
    public void TheTeamHud_ListsEachSidesAbilityUnits_InItsOwnColumn()
    {
        UnitBlueprint left = Slot(Blank(), 1, "Time Stop", "Enemy within X metres"), right = Slot(Blank(), 1, "Kamehameha", "Enemy within X metres");
        Host.Spawn(left, new Vector3(-9f, 0f, 0f), Team.Red);
        Host.Spawn(right, new Vector3(9f, 0f, 0f), Team.Blue);
        Host.Spawn(Host.Unit("Peasant"), new Vector3(9f, 0f, 3f), Team.Blue);
        Battle(() =>
        {
            Host.Run(0.1f);
            var labels = GUI.LastFrame.Where(i => i.kind == "Label").ToList();
            // Single makes each ability unit's name appear in exactly one label.
            var l = labels.Single(i => i.text.Contains("<b>" + left.Name + "</b>"));
            var r = labels.Single(i => i.text.Contains("<b>" + right.Name + "</b>"));
            // The red unit's label sits left of the screen's middle, and the blue unit's sits
            // right of it.
            Assert.True(l.rect.x < Screen.width / 2f && r.rect.x > Screen.width / 2f);
            // Two words give initials, one word its first three letters.
            Assert.Contains(labels, i => i.text == "<size=11>TS</size>");
            Assert.Contains(labels, i => i.text == "<size=11>Kam</size>");
            // The Peasant has no slots, so it gets no row.
            Assert.DoesNotContain(labels, i => i.text.Contains("<b>Peasant</b>"));

            bool was = MC_CombatHooks.TeamHud.Value;
            // With the team HUD off, one 0.05 s run is enough for its rows to vanish. The setting
            // is restored in finally either way.
            MC_CombatHooks.TeamHud.Value = false;
            try { Host.Run(0.05f); }
            finally { MC_CombatHooks.TeamHud.Value = was; }
            Assert.DoesNotContain(Drawn(), t => t.Contains("<b>" + left.Name + "</b>"));
        });
    }

    [Fact]
    public void TheBossBar_NamesLivingBosses_AndCallsTheirPhases()
    {
        // The tyrant has a boss title and a phase set below 50 health. The nameless boss has only
        // the boss flag, so its own name is shown instead.
        var tyrant = With(Blank(), ("boss.enabled", true), ("boss.title", "The Tyrant"), ("phase1.enabled", true), ("phase1.healthBelow", 50f));
        var nameless = With(Blank(), ("boss.enabled", true));
        Host.OpenEditor(tyrant);
        Host.CloseEditor();
        Unit boss = Host.Spawn(tyrant, new Vector3(-6f, 0f, 0f), Team.Red);
        Unit other = Host.Spawn(nameless, new Vector3(6f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
            Host.Run(0.1f);
            // Both bosses appear on the bar before any phase is called.
            Assert.Contains("THE TYRANT", Drawn());
            Assert.Contains(nameless.Name.ToUpper(), Drawn());
            Assert.DoesNotContain(Drawn(), t => t.Contains("PHASE"));

            // Twice its full health kills the nameless boss in one hit, and its name is gone from
            // the bar by the end.
            MC_CombatHooks.Hit(other.data, other.data.maxHealth * 2f, Vector3.up, boss, 3);
            Host.Run(0.1f);
            while (boss.data.health > boss.data.maxHealth * 0.45f) MC_CombatHooks.Hit(boss.data, boss.data.maxHealth * 0.1f, Vector3.up, other, 3);
            Host.Run(0.3f);
            Assert.Contains(Drawn(), t => t.EndsWith("PHASE 2"));
            Assert.DoesNotContain(nameless.Name.ToUpper(), Drawn());
        });
    }

    // Under the scene's main camera, as the game's battle has it.
    [Fact]
    public void TheAbilityHud_PutsOneBlockASlotOverUnitsThatAskForIt()
    {
        // Builds a blueprint with Time Stop in slot 1 and Kamehameha in slot 2, and sets the
        // powerset.hud flag as asked.
        UnitBlueprint Two(bool hud) => With(Slot(Slot(Blank(), 1, "Time Stop", "Enemy within X metres"), 2, "Kamehameha", "Enemy within X metres"), ("powerset.hud", hud));
        Host.Spawn(Two(true), new Vector3(-8f, 0f, 0f), Team.Red);
        Host.Spawn(Two(false), new Vector3(8f, 0f, 0f), Team.Blue);
        Battle(() =>
        {
            Host.Run(0.1f);
            // Only the red unit asked for the HUD. Its two slots give two 14 by 14 blocks, and the
            // blue unit adds none.
            int blocks = GUI.LastFrame.Count(i => i.kind == "Texture" && Mathf.Approximately(i.rect.width, 14f) && Mathf.Approximately(i.rect.height, 14f));
            Assert.Equal(2, blocks);
        });
    }

    [Fact]
    public void TheSlotTimeline_PlotsTimedSlots_DescribesTheRest_AndCloses()
    {
        // Slot 2 is timed: cooldown 4, value 0, first firing at 10. Slot 1 fires on an enemy
        // within range and has no fixed times.
        var bp = Slot(Slot(Blank(), 1, "Time Stop", "Enemy within X metres"), 2, "Kamehameha", "Every X seconds", "cooldown", 4f, "value", 0f, "firstDelay", 10f);
        try
        {
            MC_SlotTools.ShowTimeline(bp);
            // A 0.02 s run lets the opened timeline draw once before it is read.
            Host.Run(0.02f);
            var shown = Drawn();
            Assert.Contains(shown, t => t.Contains("First 30 seconds"));
            Assert.Contains("1. Time Stop", shown);
            Assert.Contains("2. Kamehameha", shown);
            // The untimed Time Stop is described in a "whenever:" line. The timed Kamehameha is
            // left out of that line and plotted as ticks.
            Assert.Contains(shown, t => t.Contains("whenever: ") && t.Contains("Time Stop"));
            Assert.DoesNotContain(shown, t => t.Contains("whenever: ") && t.Contains("Kamehameha"));
            // Every 4 s from 10 s: ticks at 10, 14, 18, 22, 26 and 30.
            Assert.Equal(6, GUI.LastFrame.Count(i => i.kind == "Texture" && i.rect.width == 8f && i.rect.height == 14f));

            // After the Close button, the timeline's heading is gone from the drawn text.
            Click("Close");
            Assert.DoesNotContain(Drawn(), t => t.Contains("First 30 seconds"));
        }
        finally { MC_SlotTimeline.Open(null); Input.mousePosition = Vector3.zero; }
    }
}
