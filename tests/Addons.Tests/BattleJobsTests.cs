// Abilities firing on their triggers, passives and meters on the hit chain,
// domains (sure hit, clash) and the battle-end clean-up, through the pack as the start joins it.
using System;
using System.Linq;
using GarneNo;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using static Setup;

public class BattleJobsTests
{
    public BattleJobsTests() { Host.Start(); }

    // ----- set-up helpers ----------------------------------------------------------------------

    // Passive slot 1 of the unit holds the passive whose catalog entry starts with the name.
    static UnitBlueprint Passive(UnitBlueprint bp, string kind, params object[] pairs)
    {
        const string s = "psv1.";
        MC_UnitPowerStore.Set(bp, s + "enabled", true);
        MC_UnitPowerStore.Set(bp, s + "kind", Array.FindIndex(MC_Passives.Kinds, k => k.StartsWith(kind + " (")));
        for (int i = 0; i + 1 < pairs.Length; i += 2) MC_UnitPowerStore.Set(bp, s + pairs[i], pairs[i + 1]);
        return bp;
    }

    static Unit At(UnitBlueprint bp, float x, Team team) { return Host.Spawn(bp, new Vector3(x, 0f, 0f), team); }

    // One hit through the core's chain; returns the health the victim lost.
    static float Hit(Unit victim, float damage, Unit by, int kind)
    {
        return MC_CombatHooks.Hit(victim.data, damage, Vector3.forward, by, kind, null);
    }

    static int Fired(string ability) { return MC_BattleLog.Entries.Count(e => e.ability == ability); }

    // ----- abilities firing in battle on their triggers -------------------------------

    [Fact]
    public void AbilityFiresOnItsTriggerHurtsTheFoeAndIsCreditedToItsSlot()
    {
        var bp = Slot(Blank(), 1, "Shockwave", "At battle start", "amount", 80f, "radius", 6f);
        var caster = At(bp, -2f, Team.Red);
        var foe = At(Blank(), 2f, Team.Blue);
        // The foe is to lose only what the slot's hits take. The name makes the hit a lightning
        // hit, and a typed hit has a 15% roll for its type's own status (a shock whose ticks are
        // the caster's, not the slot's), so that setting is off while this battle runs.
        bool typeStatuses = MC_Mech2Cfg.TypeStatuses.Value;
        MC_Mech2Cfg.TypeStatuses.Value = false;
        try
        {
            Battle(() =>
            {
                Host.Run(2f);
                float lost = foe.data.maxHealth - foe.data.health;
                Assert.Equal(1, Fired("Shockwave"));
                Assert.True(lost > 0f);
                Assert.Equal(caster.data.maxHealth, caster.data.health);
                Assert.Equal(lost, MC_FightReadout.DamageOf(bp, 1), 2);
            });
        }
        finally { MC_Mech2Cfg.TypeStatuses.Value = typeStatuses; }
    }

    // A slot aimed at the most expensive enemy strikes the one that costs more, its weapon counted.
    [Fact]
    public void PriciestTargetIsTheEnemyThatCostsMoreWithItsWeapon()
    {
        At(Slot(Blank(), 1, "Lightning strike", "Every X seconds", "value", 1f, "target", Array.IndexOf(MC_AbilityCatalog.Targets, "Most expensive enemy")), 0f, Team.Red);
        var cheap = At(Blank(), 3f, Team.Blue);
        var armed = Blank();
        armed.RightWeapon = Host.Unit("Musketeer").RightWeapon;
        var dear = At(armed, -6f, Team.Blue);
        Battle(() =>
        {
            Host.Run(3.5f);
            Assert.True(Fired("Lightning strike") >= 2);
            Assert.Equal(cheap.data.maxHealth, cheap.data.health);
            Assert.True(dear.data.health < dear.data.maxHealth);
        });
    }

    [Fact]
    public void DeathTriggerFiresOnceAsTheUnitDies()
    {
        var caster = At(Slot(Blank(), 1, "Self-destruct", "On death", "amount", 80f, "radius", 6f), -2f, Team.Red);
        var foe = At(Blank(), 2f, Team.Blue);
        Battle(() =>
        {
            Host.Run(1f);
            Assert.Equal(0, Fired("Self-destruct"));
            Hit(caster, 5000f, null, 0);
            Host.Run(0.5f);
            Assert.True(caster.data.Dead);
            Assert.Equal(1, Fired("Self-destruct"));
            Assert.True(foe.data.health < foe.data.maxHealth);
        });
    }

    [Fact]
    public void WhenHitTriggerWaitsUntilItsDamageTotalIsReached()
    {
        var caster = At(Slot(Blank(), 1, "Rage", "When hit", "value", 100f), -3f, Team.Red);
        var foe = At(Blank(), 3f, Team.Blue);
        Battle(() =>
        {
            Host.Run(0.5f);
            Hit(caster, 40f, foe, 0);
            Host.Run(0.5f);
            Assert.Equal(0, Fired("Rage"));
            Hit(caster, 70f, foe, 0);
            Host.Run(0.5f);
            Assert.Equal(1, Fired("Rage"));
        });
    }

    [Fact]
    public void TimerSlotStopsAtItsMaxUses()
    {
        At(Slot(Blank(), 1, "Rage", "Every X seconds", "value", 0.5f, "maxUses", 2), -3f, Team.Red);
        At(Blank(), 3f, Team.Blue);
        Battle(() =>
        {
            Host.Run(3f);
            Assert.Equal(2, Fired("Rage"));
        });
    }

    [Fact]
    public void BlockTriggerFiresWhenTheCoreReportsABlock()
    {
        var caster = At(Slot(Blank(), 1, "Rage", "When it blocks", "value", 1f), -3f, Team.Red);
        var foe = At(Blank(), 3f, Team.Blue);
        Battle(() =>
        {
            Host.Run(0.5f);
            Assert.Equal(0, Fired("Rage"));
            MC_BlockEvents.Fire(caster.data, foe, caster.data.mainRig.position, false);
            Host.Run(0.5f);
            Assert.Equal(1, Fired("Rage"));
        });
    }

    [Fact]
    public void MovingConditionHoldsTheSlotWhileTheUnitStandsStill()
    {
        var bp = Slot(Blank(), 1, "Rage", "Every X seconds", "value", 0.5f,
            "condition", Array.IndexOf(MC_AbilityCatalog.Conditions, "It is moving"));
        var unit = At(bp, -3f, Team.Red);
        At(Blank(), 3f, Team.Blue);
        Battle(() =>
        {
            Host.Run(1.5f);
            Assert.Equal(0, Fired("Rage"));
            unit.data.mainRig.velocity = new Vector3(3f, 0f, 0f);
            Host.Run(1.5f);
            Assert.True(Fired("Rage") > 0);
        });
    }

    // The pack counts a kill when the hit's damage is at least the victim's health as HitLanding
    // sees it: the core raises HitLanding before the health is lowered.
    [Fact]
    public void KillCutsTheCooldownButAHitThatLeavesTheFoeStandingDoesNot()
    {
        var caster = At(Slot(Blank(), 1, "Rage", "Every X seconds", "value", 20f, "cdOnKill", 30f), -3f, Team.Red);
        var foe = At(Blank(100f), 3f, Team.Blue);
        Battle(() =>
        {
            Host.Run(0.5f);
            Hit(foe, 60f, caster, 0);
            Host.Run(0.5f);
            Assert.Equal(0, Fired("Rage"));
            Hit(foe, 60f, caster, 0);
            Host.Run(0.5f);
            Assert.True(foe.data.Dead);
            Assert.Equal(1, Fired("Rage"));
        });
    }

    // ----- passives and meters on the hit chain ---------------------------------------

    [Fact]
    public void AttackerPassiveRaisesItsHits()
    {
        var attacker = At(Passive(Blank(), "Critical Hits", "chance", 100f, "power", 3f), -3f, Team.Red);
        var victim = At(Blank(), 3f, Team.Blue);
        Battle(() => Assert.Equal(30f, Hit(victim, 10f, attacker, 0), 2));
    }

    [Fact]
    public void DamageCapHoldsUnlessTheAttackerHasHaki()
    {
        var victim = At(Passive(Blank(), "Damage Cap", "power", 20f), 0f, Team.Blue);
        var plain = At(Blank(), -4f, Team.Red);
        var haki = At(Passive(Blank(), "Haki"), 4f, Team.Red);
        Battle(() =>
        {
            Assert.Equal(victim.data.maxHealth * 0.2f, Hit(victim, 500f, plain, 0), 2);
            Assert.Equal(300f, Hit(victim, 300f, haki, 0), 2);
        });
    }

    [Fact]
    public void ArmorPlatesBlockWholeHitsButAreNotSpentOnScratches()
    {
        var victim = At(Passive(Blank(), "Armor Plates", "power", 2f), 0f, Team.Blue);
        var foe = At(Blank(), -4f, Team.Red);
        Battle(() =>
        {
            Assert.Equal(5f, Hit(victim, 5f, foe, 0), 2);     // under 2% of max health: no plate spent
            Assert.Equal(0f, Hit(victim, 100f, foe, 0));
            Assert.Equal(0f, Hit(victim, 100f, foe, 0));
            Assert.Equal(100f, Hit(victim, 100f, foe, 0), 2); // both plates gone
        });
    }

    [Fact]
    public void MagicNullStopsAbilityHitsAndMultipliesWeaponHits()
    {
        var victim = At(Passive(Blank(), "Magic Null", "power", 2f), 0f, Team.Blue);
        var foe = At(Blank(), -4f, Team.Red);
        Battle(() =>
        {
            Assert.Equal(0f, Hit(victim, 100f, foe, 2));
            Assert.Equal(200f, Hit(victim, 100f, foe, 0), 2);
        });
    }

    [Fact]
    public void ThornsReturnMeleeDamageButNotAbilityDamage()
    {
        var victim = At(Passive(Blank(), "Thorns", "power", 50f), 0f, Team.Blue);
        var foe = At(Blank(), -4f, Team.Red);
        Battle(() =>
        {
            Hit(victim, 100f, foe, 2);
            Assert.Equal(foe.data.maxHealth, foe.data.health);
            Hit(victim, 100f, foe, 0);
            Assert.Equal(foe.data.maxHealth - 50f, foe.data.health, 2);
        });
    }

    [Fact]
    public void MartyrHealsNearbyAlliesWhenItDies()
    {
        var martyr = At(Passive(Blank(), "Martyr", "power", 150f, "radius", 5f), 0f, Team.Blue);
        var ally = At(Blank(), 2f, Team.Blue);
        var foe = At(Blank(), -4f, Team.Red);
        Battle(() =>
        {
            ally.data.health = 500f;
            Hit(martyr, 5000f, foe, 0);
            Assert.True(martyr.data.Dead);
            Assert.Equal(650f, ally.data.health, 2);
        });
    }

    // Netrunner spreads 40% of an ability hit to the next foe; Bodyguard, the kind after it, does not.
    [Theory]
    [InlineData("Signature: Netrunner", 40f)]
    [InlineData("Signature: Bodyguard", 0f)]
    public void OnlyNetrunnerSpreadsAbilityHitsToTheNextFoe(string signature, float spread)
    {
        var attacker = At(Passive(Blank(), signature), -3f, Team.Red);
        var first = At(Blank(), 0f, Team.Blue);
        var next = At(Blank(), 3f, Team.Blue);
        Battle(() =>
        {
            Hit(first, 100f, attacker, 2);
            Host.Run(0.2f);
            Assert.Equal(spread, next.data.maxHealth - next.data.health, 1);
        });
    }

    [Fact]
    public void FinalCutCutsDownAFoeBelowItsSetPercent()
    {
        At(Slot(Blank(), 1, "Final Cut", "At battle start", "amount", 10f, "radius", 14f, "duration", 60f), -3f, Team.Red);
        var foe = At(Blank(), 2f, Team.Blue);
        foe.data.health = 500f;
        Battle(() =>
        {
            Host.Run(1.5f);
            Assert.True(foe.data.Dead);
        });
    }

    // With the reworked moves off, Hermit Purple's ticks and closing hit add up to its damage once.
    [Fact]
    public void HermitPurpleDealsItsDamageOnce()
    {
        At(Slot(Blank(), 1, "Hermit Purple", "At battle start", "amount", 90f, "radius", 12f, "duration", 1.5f), -3f, Team.Red);
        var foe = At(Blank(5000f), 2f, Team.Blue);
        bool reworked = MC_CombatHooks.ReworkedMoves.Value, typeStatuses = MC_Mech2Cfg.TypeStatuses.Value;
        MC_CombatHooks.ReworkedMoves.Value = false;
        MC_Mech2Cfg.TypeStatuses.Value = false;
        try
        {
            Battle(() =>
            {
                Host.Run(3f);
                Assert.InRange(foe.data.maxHealth - foe.data.health, 80f, 117f);
            });
        }
        finally { MC_CombatHooks.ReworkedMoves.Value = reworked; MC_Mech2Cfg.TypeStatuses.Value = typeStatuses; }
    }

    // With the reworked moves off, a Suicide hack on a healthy foe stuns it and gives half its RAM back,
    // and Mahoraga with no unit picked summons copies at 1.6 times the size.
    [Fact]
    public void StockSuicideHackAndMahoragaKeepTheirPromises()
    {
        var hacker = Slot(Blank(), 1, "Suicide", "At battle start", "amount", 35f, "radius", 30f, "count", 6);
        MC_UnitPowerStore.Set(hacker, "cyber.ram", 10f);
        MC_UnitPowerStore.Set(hacker, "cyber.ramRegen", 0f);
        var me = At(hacker, -3f, Team.Red);
        var summoner = At(Slot(Blank(), 1, "Mahoraga", "At battle start", "amount", 0f, "count", 1), -5f, Team.Red);
        var foe = At(Blank(), 3f, Team.Blue);
        bool reworked = MC_CombatHooks.ReworkedMoves.Value;
        MC_CombatHooks.ReworkedMoves.Value = false;
        try
        {
            Battle(() =>
            {
                Host.Run(2f);
                Assert.False(foe.data.Dead);
                Assert.Equal(7f, MC_Cyber.For(me.data).ram, 2);
                var copies = MC_PFx.Units().Where(d => d.team == Team.Red && d != me.data && d != summoner.data).ToList();
                var sizes = copies.Select(d => d.unit.transform.localScale.y).ToList();
                foreach (DataHandler d in copies) UnityEngine.Object.Destroy(d.unit.gameObject);
                Assert.NotEmpty(sizes);
                Assert.All(sizes, size => Assert.Equal(1.6f, size, 2));
            });
        }
        finally { MC_CombatHooks.ReworkedMoves.Value = reworked; }
    }

    [Fact]
    public void ZenkaiFromABigHitMakesTheSaiyanHitHarder()
    {
        var saiyan = At(Slot(Blank(), 1, "Saiyan Blood", "At battle start", "t2", true), -3f, Team.Red);
        var foe = At(Blank(), 3f, Team.Blue);
        Battle(() =>
        {
            Host.Run(1f);
            Assert.Equal(1, Fired("Saiyan Blood"));
            float before = Hit(foe, 100f, saiyan, 0);
            Hit(saiyan, saiyan.data.maxHealth * 0.25f, foe, 0);
            float after = Hit(foe, 100f, saiyan, 0);
            Assert.Equal(before * 1.1f, after, 2);
        });
    }

    [Fact]
    public void ChainsawBloodFillsFromKillsAndPaysOutAsAHealOnTheNextCast()
    {
        var devil = At(Slot(Blank(), 1, "Future Devil", "At battle start"), -3f, Team.Red);
        var fodder = Enumerable.Range(0, 4).Select(i => At(Blank(10f), 3f + 2f * i, Team.Blue)).ToArray();
        Battle(() =>
        {
            Host.Run(1f);
            Assert.Equal(1, Fired("Future Devil"));
            foreach (Unit f in fodder) Hit(f, 10f, devil, 0);
            devil.data.health = 500f;
            devil.GetComponent<MC_UnitPowers>().TryFire(1);
            Assert.Equal(500f + devil.data.maxHealth * 0.15f, devil.data.health, 2);
        });
    }

    // ----- domains -------------------------------------------------------------------

    const float Slash = 20f;

    static UnitBlueprint Shrine(float radius = 8f, float seconds = 4f)
    {
        return Slot(Blank(), 1, "Malevolent Shrine", "At battle start", "amount", Slash, "radius", radius, "duration", seconds);
    }

    // A unit with powers whose dodge undoes every hit it takes (its slot never fires here).
    static UnitBlueprint Dodger()
    {
        var bp = Slot(Blank(), 1, "Rage", "On death");
        MC_UnitPowerStore.Set(bp, "powerset.dodge", 100f);
        return bp;
    }

    [Fact]
    public void DomainSureHitLandsThroughADodge()
    {
        At(Shrine(), 0f, Team.Red);
        var foe = At(Dodger(), 4f, Team.Blue);
        Battle(() =>
        {
            Host.Run(3f);
            Assert.Equal(1, Fired("Malevolent Shrine"));
            // A dodge undoes each hit at its next 0.2 s tick, so without the sure hit at most the
            // last slash or two would still show.
            Assert.True(foe.data.maxHealth - foe.data.health > 4 * Slash);
        });
    }

    [Fact]
    public void ProtectedFoeIsKeptOutOfTheSureHit()
    {
        At(Shrine(), 0f, Team.Red);
        var guarded = At(Blank(), 4f, Team.Blue);
        var open = At(Blank(), -4f, Team.Blue);
        Battle(() =>
        {
            MC_DomainRules.Protect(guarded.data, 10f, "TEST GUARD");
            Host.Run(3f);
            Assert.True(open.data.health < open.data.maxHealth);
            Assert.Equal(guarded.data.maxHealth, guarded.data.health);
        });
    }

    [Fact]
    public void DomainClashIsLostByTheSideWhoseCasterIsHurt()
    {
        var red = At(Shrine(8f, 10f), -5f, Team.Red);
        At(Shrine(8f, 10f), 5f, Team.Blue);
        float length = MC_CombatHooks.DomainClashLengthCfg.Value;
        MC_CombatHooks.DomainClashLengthCfg.Value = 0.3f;
        try
        {
            Battle(() =>
            {
                MC_DomainClash redSide = null;
                for (int i = 0; i < 50 && (redSide == null || MC_DomainClash.LeadClash() != null); i++)
                {
                    Host.Run(0.1f);
                    MC_DomainClash lead = MC_DomainClash.LeadClash();
                    if (lead == null) continue;
                    redSide = lead.team == Team.Red ? lead : lead.rival;
                    Assert.Contains("domain clash: Malevolent Shrine", MC_Core.DebugText());
                    Hit(red, 30f, null, 0);
                }
                Assert.NotNull(redSide);
                // Pushed back to the edge, not a verdict at the time limit.
                Assert.True(redSide.broken && redSide.lowest <= 0.05f);
                Host.Run(0.2f);
                Assert.False(MC_DomainClash.InsideTeamDomain(new Vector3(-5f, 0f, 0f), Team.Red));
                Assert.True(MC_DomainClash.InsideTeamDomain(new Vector3(5f, 0f, 0f), Team.Blue));
            });
        }
        finally { MC_CombatHooks.DomainClashLengthCfg.Value = length; }
    }

    [Fact]
    public void DomainsFarApartDoNotClash()
    {
        At(Shrine(8f, 10f), -15f, Team.Red);
        At(Shrine(8f, 10f), 15f, Team.Blue);
        Battle(() =>
        {
            Host.Run(2f);
            Assert.True(MC_DomainClash.InsideTeamDomain(new Vector3(-15f, 0f, 0f), Team.Red));
            Assert.True(MC_DomainClash.InsideTeamDomain(new Vector3(15f, 0f, 0f), Team.Blue));
            Assert.Null(MC_DomainClash.LeadClash());
        });
    }

    [Fact]
    public void ClosedDomainBreaksUnderPressureFromOutsideItsWall()
    {
        var caster = At(Slot(Blank(), 1, "Infinite Void", "At battle start", "radius", 6f, "duration", 10f), 0f, Team.Red);
        At(Blank(20000f), 7f, Team.Blue);
        Battle(() =>
        {
            Host.Run(1.3f);
            Assert.True(MC_DomainClash.InsideTeamDomain(caster.data.mainRig.position, Team.Red));
            Host.Run(2f);
            Assert.False(MC_DomainClash.InsideTeamDomain(caster.data.mainRig.position, Team.Red));
            Assert.Contains(MC_FloatText.Live, e => e.text == "BARRIER BROKEN FROM OUTSIDE");
        });
    }

    // ----- battle-end clean-up -------------------------------------------------------

    [Fact]
    public void BattleEndClearsDomainsClashesAndHeroState()
    {
        var saiyan = At(Slot(Blank(), 1, "Saiyan Blood", "At battle start"), 0f, Team.Red);
        At(Shrine(8f, 30f), -5f, Team.Red);
        At(Shrine(8f, 30f), 5f, Team.Blue);
        try
        {
            Host.BeginBattle();
            Host.Run(1.5f);
            Assert.NotNull(saiyan.GetComponent<MC_HeroPassive>());
            Assert.True(MC_HeroCore.FirstUse(saiyan.data, "ab9"));
            Assert.NotNull(MC_DomainClash.LeadClash());
            Assert.True(MC_DomainScene.AnyOpen());
            Host.EndBattle();
            Assert.Null(saiyan.GetComponent<MC_HeroPassive>());
            Assert.True(MC_HeroCore.FirstUse(saiyan.data, "ab9"));
            Assert.Null(MC_DomainClash.LeadClash());
            Assert.False(MC_DomainScene.AnyOpen());
            Assert.False(MC_DomainClash.InsideTeamDomain(new Vector3(5f, 0f, 0f), Team.Blue));
            Assert.Contains("Domains open: no, domain clash: none", MC_Core.DebugText());
        }
        finally { Host.EndBattle(); Host.ClearUnits(); }
    }
}
