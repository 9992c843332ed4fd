// Start-up, the ability catalog, the ability editor panel, the ability library,
// the unit-editor sections, unit templates, save-compatibility renames and the Harmony patches,
// through the hooks and entry points the core uses.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GarneNo;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using static Setup;

/// <summary>
/// xUnit calls Dispose after every test, which closes an editor that a test left open, even after a
/// failed assertion.
/// </summary>
public class EditorJobsTests : IDisposable
{
    public EditorJobsTests() { Host.Start(); }

    public void Dispose() { if (MCCreator.IsOpen) Host.CloseEditor(); }

    // ----- helpers ------------------------------------------------------------------------------

    static MCCreator.Row Row(MCCreator ed, string param) { return ed.Rows.FirstOrDefault(r => r.Param == param); }

    // The editor as the core asks it: is the field shown for the unit open in the editor.
    static bool Shows(string param) { return MC_Hooks.FieldVisible(param); }

    /// <summary>
    /// Unity's FindObjectsOfType returns only active objects, so a hidden piece is not counted.
    /// </summary>
    static int Flying(string name) { return UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name); }

    /// <summary>
    /// Lives in the content root, not in the save folder.
    /// </summary>
    static string LibraryFile { get { return Path.Combine(MCInit._instance.Path_ContentRoot, "MC_AbilityLibrary.dat"); } }

    // Replaces the library file and drops the pack's cached copy so it is read again.
    static void SetLibrary(params string[] lines)
    {
        // A call with no lines deletes the file, so SetLibrary() in a finally leaves no library
        // behind.
        if (lines.Length == 0) File.Delete(LibraryFile); else File.WriteAllLines(LibraryFile, lines);
        // Clears the private static cache so the next read loads the file again. Without this, the
        // pack keeps serving the entries it read earlier.
        typeof(MC_AbilityLibrary).GetField("entries", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }

    // ----- start-up ----------------------------------------------------------------------

    [Fact]
    public void Startup_RegistersThePackWithTheCore()
    {
        // The pack must be registered with BepInEx's chainloader under this plugin GUID.
        Assert.True(Chainloader.Plugins.ContainsKey("garneno.unitcreator.addons"));
        Assert.NotEmpty(MC_Hooks.ActionNames());
        Assert.Contains(MC_UnitPowerStore.Sections, s => s.Key.StartsWith("ab1|"));
        Assert.NotNull(MC_AbilityEd.DescribeHook);
        // At least one patch must be registered with the core.
        Assert.True(MC_Hooks.Patch.Count > 0);
    }

    [Fact]
    public void Register_AgainAddsNothing()
    {
        // The sum of the three hook chains is taken before registering again, so any addition to
        // any chain is caught.
        int chain = MC_Hooks.Intercepts.Count + MC_Hooks.Defences.Count + MC_Hooks.AttackMods.Count;
        // GetInvocationList needs at least one handler on Died, which registration is expected to
        // have added.
        int died = MC_Hooks.Died.GetInvocationList().Length, patches = MC_Hooks.Patch.Count;
        // A second registration, as a repeated start would run it.
        MC_AddonInit.Register();
        Assert.Equal(chain, MC_Hooks.Intercepts.Count + MC_Hooks.Defences.Count + MC_Hooks.AttackMods.Count);
        Assert.Equal(died, MC_Hooks.Died.GetInvocationList().Length);
        Assert.Equal(patches, MC_Hooks.Patch.Count);
    }

    // ----- the ability catalog -----------------------------------------------------------

    [Fact]
    public void Catalog_JoinsBaseActionsAndEveryKitUnderKnownCategories()
    {
        string[] names = MC_Hooks.ActionNames();
        // Base actions come first, so the catalog starts with the first base one.
        Assert.Equal("Dash at enemy", names[0]);
        Assert.Contains(MC_AnimeKit.Entries[0].Name, names);
        // Kits are appended in the order they join, so the last kit's last entry ends the list.
        Assert.Equal(MC_DabiPlay.Entries.Last().Name, names.Last());   // the last kit joined comes last
        // Every action's category must be one of the known categories.
        foreach (AbAction a in MC_AbilityCatalog.Actions) Assert.Contains(a.Category, MC_AbilityCatalog.Categories);
        Assert.NotEmpty(MC_Hooks.TriggerNames());
    }

    // Saved units and presets name actions and triggers ("@Name"): a name must be unique and exist.
    [Fact]
    public void Catalog_NamesAreUniqueAndPresetsNameRealEntries()
    {
        // Presets and saves refer to actions by name, so a repeated name would make a lookup
        // ambiguous.
        Assert.Equal(MC_AbilityCatalog.ActionNames.Length, MC_AbilityCatalog.ActionNames.Distinct().Count());
        Assert.Equal(MC_AbilityCatalog.TriggerNames.Length, MC_AbilityCatalog.TriggerNames.Distinct().Count());
        foreach (AbPreset p in MC_AbilityCatalog.Presets)
            foreach (string pair in p.Pairs.Where(x => x.Contains("=@")))
            {
                // Splits a pair such as "trigger=@On death" into the key "trigger" and, from two
                // characters after '=', the name "On death".
                string key = pair.Substring(0, pair.IndexOf('=')), name = pair.Substring(pair.IndexOf('=') + 2);
                // Only the "trigger" key names a trigger. Every other key with "=@" is treated as
                // an action name.
                int found = key == "trigger" ? Trig(name) : Act(name);
                // A negative result from Act or Trig means the name is not in the catalog.
                Assert.True(found >= 0, p.Name + ": " + pair);
            }
    }

    [Fact]
    public void SlotName_IsTheActionStoredUnderThatSlot()
    {
        var bp = Slot(Blank(), 1, "Shockwave", "Every X seconds");
        // Slot 3 gets an action without being switched on, so its name still appears in the
        // choice.
        MC_UnitPowerStore.Set(bp, "ab3.action", Act("Meteor"));
        MC_UnitPowerStore.Set(bp, "ab1.chainTo", 3);            // choices: None, Slot 1, Slot 2, Slot 3 ...
        var ed = Host.OpenEditor(bp);
        // The row's value shows more text after three spaces and a bracket. Only the part before
        // that is compared.
        Assert.Equal("Slot 3 (Meteor)", Row(ed, "MCU:ab1:chainTo").Value.Split("   (")[0]);
    }

    // ----- the ability editor panel ------------------------------------------------------

    [Fact]
    public void Panel_ShowsTheSlotsOwnFieldsLabelsAndHeader()
    {
        var bp = Slot(Blank(), 1, "Shockwave", "On death");
        AbAction shock = MC_AbilityCatalog.Actions[Act("Shockwave")];
        var ed = Host.OpenEditor(bp);
        // The header reads "Ability", the slot number, the trigger's short text, then the action
        // name after "  >  ".
        Assert.StartsWith("Ability 1:  " + MC_AbilityCatalog.Triggers[Trig("On death")].Short + "  >  Shockwave", Row(ed, "MCU_ab1").Label);
        Assert.StartsWith(shock.AmountLabel, Row(ed, "MCU:ab1:amount").Label);
        Assert.Contains(shock.Desc, Row(ed, "MCU:ab1:action").Value);     // the action's tooltip
        Assert.Null(Row(ed, "MCU:ab1:duration"));                           // Shockwave has no duration
        Assert.Null(Row(ed, "MCU:ab1:value"));                              // "On death" takes no value
        Assert.Equal("Ability 2   (off)", Row(ed, "MCU_ab2").Label);
        Assert.NotNull(Row(ed, "MCU:ab2:enabled"));                         // an off slot keeps its switch
        Assert.Null(Row(ed, "MCU:ab2:action"));
        Assert.Null(Row(ed, "MCU_ab7"));                                    // beyond the slots shown
    }

    [Fact]
    public void Describe_ShowsTheValueAndListsCombosUpToTheFirstGap()
    {
        // Stored combo values are the catalog index plus one, because 0 means none.
        var bp = Slot(Blank(), 1, "Shockwave", "Every X seconds");
        string every = MC_AbilityCatalog.Triggers[Trig("Every X seconds")].Short;
        MC_UnitPowerStore.Set(bp, "ab1.value", 4f);
        MC_UnitPowerStore.Set(bp, "ab1.action3", Act("Leap") + 1);     // a third action without a second
        // Setting action3 without action2 leaves a gap, so only Shockwave is listed. The trigger's
        // short text is formatted with 4f, which shows as "4".
        Assert.Equal(string.Format(every, "4") + "  >  Shockwave", MC_AbilityEd.Describe(bp, "ab1"));
        MC_UnitPowerStore.Set(bp, "ab1.value", 1.5f);
        MC_UnitPowerStore.Set(bp, "ab1.action2", Act("Meteor") + 1);
        // Once action2 fills the gap, all three are listed in slot order. 1.5f shows as "1.5".
        Assert.Equal(string.Format(every, "1.5") + "  >  Shockwave + Meteor + Leap", MC_AbilityEd.Describe(bp, "ab1"));
    }

    // Conditions 0, 12, 13 and 39-44 take no value (the third condition too); passives past the
    // fourth show once the one before is on.
    [Fact]
    public void Visibility_ConditionValuesAndLaterPassives()
    {
        var bp = Slot(Blank(), 1, "Shockwave", "Every X seconds");
        Host.OpenEditor(bp);
        for (int c = 0; c < MC_AbilityCatalog.Conditions.Length; c++)
        {
            // Both condition fields get the same value, so one number checks both of them.
            MC_UnitPowerStore.Set(bp, "ab1.condition", c);
            MC_UnitPowerStore.Set(bp, "ab1.condition3", c);
            // A condition takes a value unless it is 0, 12, 13 or in the range 39 to 44.
            bool takes = !(c == 0 || c == 12 || c == 13 || (c >= 39 && c <= 44));
            Assert.True(takes == Shows("MCU:ab1:condValue"), MC_AbilityCatalog.Conditions[c]);
            Assert.True(takes == Shows("MCU:ab1:cond3Value"), MC_AbilityCatalog.Conditions[c]);
        }
        MC_UnitPowerStore.Set(bp, "ab1.enabled", false);
        Assert.False(Shows("MCU:ab1:condValue"));                           // an off slot hides its body
        // The first four passives are always shown.
        Assert.True(Shows("MCU_psv4"));
        Assert.False(Shows("MCU_psv5"));
        // Switching on passive 4 reveals passive 5 and nothing beyond it.
        MC_UnitPowerStore.Set(bp, "psv4.enabled", true);
        Assert.True(Shows("MCU_psv5"));
        Assert.False(Shows("MCU_psv6"));
    }

    // Extra action pickers list "none" first, so a stored combo n is catalog action n - 1.
    [Fact]
    public void OptionInfo_ExtraActionPickersStartWithNone()
    {
        string[] cats, descs;
        Assert.True(MC_AbilityEd.OptionInfo("MCU:ab1:action", out cats, out descs));
        // The main action picker has exactly one entry per catalog action, with no "none".
        Assert.Equal(MC_AbilityCatalog.Actions.Length, cats.Length);
        Assert.True(MC_AbilityEd.OptionInfo("MCU:ab1:action2", out cats, out descs));
        Assert.Equal(MC_AbilityCatalog.Actions.Length + 1, cats.Length);
        int meteor = Act("Meteor");
        // Because of the leading "none", Meteor's description sits one place after its catalog
        // index.
        Assert.StartsWith(MC_AbilityCatalog.Actions[meteor].Desc, descs[meteor + 1]);
        Assert.True(MC_AbilityEd.OptionInfo("MCU:ab1:preset", out cats, out descs));
        // The preset picker is shifted the same way, so the first preset is at position 1.
        Assert.Equal(MC_AbilityCatalog.Presets[0].Desc, descs[1]);
    }

    // A changed trigger or action fills in its own numbers; writing the same one again keeps the user's.
    [Fact]
    public void Writes_FillTheNewTriggersAndActionsDefaultsOnlyOnAChange()
    {
        var bp = Slot(Blank(), 1, "Shockwave", "Every X seconds");
        AbTrigger below = MC_AbilityCatalog.Triggers[Trig("Health below X %")];
        MC_UnitPowerStore.Write(bp, "ab1", "trigger", Trig("Health below X %"));
        // The first write of this trigger fills its default value.
        Assert.Equal(below.Value, MC_UnitPowerStore.F(bp, "ab1.value"));
        MC_UnitPowerStore.Write(bp, "ab1", "value", 30f);
        // Writing the same trigger again counts as no change, so the user's 30 stays.
        MC_UnitPowerStore.Write(bp, "ab1", "trigger", Trig("Health below X %"));
        Assert.Equal(30f, MC_UnitPowerStore.F(bp, "ab1.value"));

        AbAction meteor = MC_AbilityCatalog.Actions[Act("Meteor")];
        // A non-default target is set so the check can show the action change resets it.
        MC_UnitPowerStore.Set(bp, "ab1.target", 2);
        MC_UnitPowerStore.Write(bp, "ab1", "action", Act("Meteor"));
        Assert.Equal(meteor.Amount, MC_UnitPowerStore.F(bp, "ab1.amount"));
        Assert.Equal(meteor.Duration, MC_UnitPowerStore.F(bp, "ab1.duration"));
        // A new action puts the target back to 0 along with its own amount and duration.
        Assert.Equal(0, MC_UnitPowerStore.I(bp, "ab1.target"));
        Assert.Equal(Act("Meteor"), MC_UnitPowerStore.I(bp, "ab1.action"));
    }

    [Fact]
    public void PresetPick_ReplacesTheSlotAndIsNotStored()
    {
        var bp = Slot(Blank(), 1, "Shockwave", "On death");
        MC_UnitPowerStore.Set(bp, "ab1.taunt", "old");                   // no preset sets a taunt
        AbPreset preset = MC_AbilityCatalog.Presets[0];
        // Takes the action name from the first preset's "action=@" pair.
        string action = preset.Pairs.First(p => p.StartsWith("action=@")).Substring("action=@".Length);
        // Pick 1 is the first preset, because pick 0 is taken.
        MC_UnitPowerStore.Write(bp, "ab1", "preset", 1);
        Assert.Equal(Act(action), MC_UnitPowerStore.I(bp, "ab1.action"));
        Assert.True(MC_UnitPowerStore.B(bp, "ab1.enabled"));
        // The pick itself is not stored, so the picker shows no preset afterwards.
        Assert.Null(MC_UnitPowerStore.Raw(bp, "ab1.preset"));
        // The whole slot is replaced, so a field the preset does not set is cleared.
        Assert.Null(MC_UnitPowerStore.Raw(bp, "ab1.taunt"));
    }

    // ----- the ability library -----------------------------------------------------------

    [Fact]
    public void Library_SavedSlotComesBackAsAPresetOnAnotherUnit()
    {
        SetLibrary();
        try
        {
            var from = Slot(Blank(), 1, "Meteor", "Every X seconds");
            MC_UnitPowerStore.Set(from, "ab1.shout", "Boom");
            // Tool 6 saves the slot to the library.
            MC_UnitPowerStore.Write(from, "ab1", "tools", 6);                 // "save to my library"
            // Library entries are named with "* ", then the action, then the shout in brackets.
            Assert.Equal(new[] { "* Meteor (Boom)" }, MC_AbilityEd.LibraryNamesHook());
            // The action is saved by its name, not by its index, so later catalog changes do not
            // shift it.
            Assert.Contains("action=@Meteor", File.ReadAllText(LibraryFile));   // saved by name
            Assert.Equal("* Meteor (Boom)", MC_AbilityCatalog.PresetNames.Last());

            var to = Blank();
            // Library entries follow the built-in presets. For example, with 10 presets, pick 11
            // is the first library entry.
            MC_UnitPowerStore.Write(to, "ab2", "preset", MC_AbilityCatalog.Presets.Length + 1);
            Assert.True(MC_UnitPowerStore.B(to, "ab2.enabled"));
            Assert.Equal(Act("Meteor"), MC_UnitPowerStore.I(to, "ab2.action"));
            Assert.Equal("Boom", MC_UnitPowerStore.S(to, "ab2.shout"));
        }
        finally { SetLibrary(); }
    }

    // One entry a line: lines without fields are skipped, values may hold '=', and line breaks in a
    // saved shout do not split its entry.
    [Fact]
    public void Library_KeepsOneEntryALine()
    {
        // The lines in order are one without tab fields, an empty one, and one whose shout value
        // holds '=' and which ends in a field without '='.
        SetLibrary("Broken", "", "Mine\taction=@Leap\tshout=a=b\tnoequals");
        try
        {
            // Only the third line yields an entry.
            Assert.Equal(new[] { "* Mine" }, MC_AbilityEd.LibraryNamesHook());
            var bp = Blank();
            MC_UnitPowerStore.Write(bp, "ab1", "preset", MC_AbilityCatalog.Presets.Length + 1);
            Assert.Equal(Act("Leap"), MC_UnitPowerStore.I(bp, "ab1.action"));
            Assert.Equal("a=b", MC_UnitPowerStore.S(bp, "ab1.shout"));
            // A pick past the last library entry leaves the slot off and stores nothing.
            MC_UnitPowerStore.Write(bp, "ab2", "preset", MC_AbilityCatalog.Presets.Length + 2);   // past the end
            Assert.False(MC_UnitPowerStore.B(bp, "ab2.enabled"));
            Assert.Null(MC_UnitPowerStore.Raw(bp, "ab2.preset"));

            // The shout contains a line break.
            MC_UnitPowerStore.Set(bp, "ab1.shout", "Two\nlines");
            MC_UnitPowerStore.Write(bp, "ab1", "tools", 6);
            // The break shows as a space in the name, and the library still holds one entry per
            // saved slot.
            Assert.Equal(new[] { "* Mine", "* Leap (Two lines)" }, MC_AbilityEd.LibraryNamesHook());
        }
        finally { SetLibrary(); }
    }

    // Paste all replaces the target's abilities: its own slots absent from the copy end up empty.
    [Fact]
    public void PasteAll_ReplacesEveryAbilityButKeepsOtherPowers()
    {
        var from = Slot(Blank(), 1, "Meteor", "On death");
        var to = Slot(Blank(), 4, "Leap", "On death");
        MC_UnitPowerStore.Set(to, "aura.enabled", true);
        // Tool 7 copies every ability of the source unit.
        MC_UnitPowerStore.Write(from, "ab1", "tools", 7);
        // Tool 8 pastes them onto the target.
        MC_UnitPowerStore.Write(to, "ab4", "tools", 8);
        Assert.Equal(Act("Meteor"), MC_UnitPowerStore.I(to, "ab1.action"));
        Assert.True(MC_UnitPowerStore.B(to, "ab1.enabled"));
        // Slot 4 of the target is not in the copy, so it ends up off.
        Assert.False(MC_UnitPowerStore.B(to, "ab4.enabled"));
        // Powers other than abilities are not touched by the paste.
        Assert.True(MC_UnitPowerStore.B(to, "aura.enabled"));
    }

    // Fair cost: +12% a switched-on slot, +15% an ultimate, +8% a kit action (past the base ones).
    [Fact]
    public void FairCost_WeighsSlotsUltimatesAndKitActions()
    {
        var bp = Slot(Blank(), 1, "Meteor", "On death");
        Slot(bp, 2, MC_AnimeKit.Entries[0].Name, "On death");
        MC_UnitPowerStore.Set(bp, "ab2.ultimate", true);
        Slot(bp, 3, "Leap", "On death");
        MC_UnitPowerStore.Set(bp, "ab3.enabled", false);
        // The sum is 1000 times (1 + 0.12 + 0.12 + 0.15 + 0.08), which rounds to 1470. Slot 1 adds
        // 12%, slot 2 adds 12% for being on, 15% as an ultimate and 8% as a kit action, and the
        // switched-off slot 3 adds nothing.
        Assert.Equal(Mathf.RoundToInt(1000 * (1f + 0.12f + 0.12f + 0.15f + 0.08f)), MC_AbilityEd.WithAbilitiesHook(bp, 1000));
        var ed = Host.OpenEditor(bp);
        // The editor's first summary line gives the same figure, worked out from the unit's own
        // cost.
        Assert.Equal("Fair cost: " + MC_AbilityEd.WithAbilitiesHook(bp, bp.GetUnitCost(true)), ed.SummaryLines[0]);
    }

    // ----- unit-editor sections and unit mechanics fields --------------------------------

    [Fact]
    public void Sections_RegisterEveryPowerAndSummariseTheSwitchedOnOnes()
    {
        // Section keys carry an id, as in "ab1|...". SectionId takes it out of the key.
        var ids = MC_UnitPowerStore.Sections.Select(s => MC_UnitPowerStore.SectionId(s.Key)).ToList();
        foreach (string id in new[] { "templates", "aura", "death", "curve", "ai", "ab1", "ab32", "powerset", "cyber", "psv8", "boss", "phase3" })
            Assert.Contains(id, ids);
        var bp = Slot(Blank(), 2, "Meteor", "On death");
        // The first passive kind whose label holds a bracket, so the summary's trimming of that
        // label can be checked.
        int kind = Array.FindIndex(MC_Passives.Kinds, k => k.Contains("("));
        MC_UnitPowerStore.Set(bp, "aura.enabled", true);
        MC_UnitPowerStore.Set(bp, "aura.kind", 99);                     // out of range: the last kind
        MC_UnitPowerStore.Set(bp, "psv3.enabled", true);
        MC_UnitPowerStore.Set(bp, "psv3.kind", kind);
        MC_UnitPowerStore.Set(bp, "boss.enabled", true);
        MC_UnitPowerStore.Set(bp, "phase1.enabled", true);
        MC_UnitPowerStore.Set(bp, "phase3.enabled", true);
        var lines = Host.OpenEditor(bp).SummaryLines;
        Assert.Contains("Aura: " + MC_UnitPowerStore.AuraKinds.Last(), lines);
        // The summary uses the kind's label up to the bracket, trimmed.
        Assert.Contains("Passive: " + MC_Passives.Kinds[kind].Split('(')[0].Trim(), lines);
        Assert.Contains("Ability: " + MC_AbilityEd.Describe(bp, "ab2"), lines);
        // Phases 1 and 3 are switched on and phase 2 is not, and the line reads "3 phases".
        Assert.Contains("Boss, 3 phases", lines);
        // Nothing that is switched off, or never set, appears in the summary.
        Assert.DoesNotContain(lines, l => l.StartsWith("On death") || l.StartsWith("AI:") || l == "Berserker");
    }

    /// <summary>
    /// Capacity is the ware's cost times capacityPerCost, and usage is the cost times the number of
    /// slots. One slot over double the cost is half of capacity, one slot over the cost is full,
    /// and two slots over the cost are double.
    /// </summary>
    [Theory]
    [InlineData(1, 2f, "")]                                          // half the capacity: no note
    [InlineData(1, 1f, " - cyberpsychosis risk")]                    // above 75% of it
    [InlineData(2, 1f, " - OVERLOADED: cyberpsychosis risk high")]   // above it
    public void CyberwareSummary_WarnsNearAndOverCapacity(int slots, float capacityPerCost, string note)
    {
        // The first catalog action whose cyberware cost is above 1.
        string ware = MC_AbilityCatalog.ActionNames.First(n => MC_CyberKit.Cost(n) > 1);
        var bp = Blank();
        for (int i = 1; i <= slots; i++) Slot(bp, i, ware, "On death");
        MC_UnitPowerStore.Set(bp, "cyber.capacity", MC_CyberKit.Cost(ware) * capacityPerCost);
        // The capacity is shown rounded to a whole number.
        string line = "Cyberware: " + MC_CyberKit.Cost(ware) * slots + " / " + Mathf.RoundToInt(MC_CyberKit.Cost(ware) * capacityPerCost) + " capacity";
        Assert.Contains(line + note, Host.OpenEditor(bp).SummaryLines);
    }

    // Option fields (o1..t6) follow the slot's action: its label, its default, shown only when it has one.
    [Fact]
    public void OptionFields_TakeTheActionsLabelAndDefault()
    {
        var bp = Slot(Blank(), 1, "Time Stop", "On death");
        var ed = Host.OpenEditor(bp);
        // The o2 row takes its label from the Time Stop action.
        Assert.StartsWith("Its speed in stopped time x", Row(ed, "MCU:ab1:o2").Label);
        // The field is filled with that action's default, 1.4.
        Assert.Equal(1.4f, MC_UnitPowerStore.F(bp, "ab1.o2"));
        MC_UnitPowerStore.Write(bp, "ab1", "action", Act("Shockwave"));
        Assert.False(Shows("MCU:ab1:o2"));
        // After the change to Shockwave, which has no o2 option, the field goes back to 0 and is
        // hidden.
        Assert.Equal(0f, MC_UnitPowerStore.F(bp, "ab1.o2"));
    }

    // Each resistance preset is one choice of its dropdown, shown and summed up under its own name.
    [Fact]
    public void ResistancePresets_ShowEachPickUnderItsOwnName()
    {
        var bp = Blank();
        // Starts at 1, so preset 0 is not checked.
        for (int p = 1; p < MC_Mech2.ResistPresets.Length; p++)
        {
            MC_UnitPowerStore.Set(bp, "m2types.preset", p);
            // Opened afresh for every preset, so the rows and summary follow the current pick.
            var ed = Host.OpenEditor(bp);
            Assert.Equal(MC_Mech2.ResistPresets[p], Row(ed, "MCU:m2types:preset").Value);
            Assert.Contains("Resistances: " + MC_Mech2.ResistPresets[p], ed.SummaryLines);
        }
    }

    [Fact]
    public void ScannedUnits_GetTheirPowersOnce()
    {
        var plain = Host.Spawn(Blank(), new Vector3(-40f, 0f, 30f), Team.Red);
        var powered = Host.Spawn(Slot(Blank(), 1, "Meteor", "On death"), new Vector3(-42f, 0f, 30f), Team.Red);
        try
        {
            // A unit with no stored powers gets no MC_UnitPowers component.
            MC_Hooks.UnitScanned(plain);
            MC_Hooks.UnitScanned(powered);
            // A second scan of the same unit must not add another component.
            MC_Hooks.UnitScanned(powered);
            Assert.Null(plain.GetComponent<MC_UnitPowers>());
            Assert.Single(powered.GetComponents<MC_UnitPowers>());
        }
        finally { Host.ClearUnits(); }
    }

    // ----- unit templates ----------------------------------------------------------------

    [Fact]
    public void Templates_SaveAUnitAndApplyItToAnother()
    {
        int before = MC_UnitTemplates.Options.Length;
        var from = Slot(Blank(), 1, "Meteor", "On death");
        from.health = 333f;
        MC_UnitPowerStore.Set(from, "aura.enabled", true);
        // A pick already stored on the source lets the check at the end show that the template
        // does not carry it.
        MC_UnitPowerStore.Set(from, "templates.pick", 0);
        var to = Slot(Blank(), 3, "Leap", "On death");
        try
        {
            // Pick 1 saves the unit as a template.
            MC_UnitPowerStore.Write(from, "templates", "pick", 1);            // save
            Assert.Equal(before + 1, MC_UnitTemplates.Options.Length);
            // With no templates, there are 3 options, so the first template sits at index 3. The
            // value of "before" is therefore the newest template's index.
            MC_UnitPowerStore.Write(to, "templates", "pick", before);          // apply the newest
            Assert.Equal(333f, to.health);
            Assert.True(MC_UnitPowerStore.B(to, "aura.enabled"));
            Assert.Equal(Act("Meteor"), MC_UnitPowerStore.I(to, "ab1.action"));
            // Slot 3 of the target, which is not in the template, is gone altogether.
            Assert.Null(MC_UnitPowerStore.Raw(to, "ab3.enabled"));            // its own powers are replaced
            Assert.Null(MC_UnitPowerStore.Raw(to, "templates.pick"));         // the marker is not carried
        }
        finally
        {
            // Pick 2 deletes the newest template, so the count is back to what it was.
            MC_UnitPowerStore.Write(from, "templates", "pick", 2);            // delete the newest
        }
        Assert.Equal(before, MC_UnitTemplates.Options.Length);
    }

    [Fact]
    public void Templates_BadPicksChangeNothingAndAreNotStored()
    {
        var bp = Blank();
        int before = MC_UnitTemplates.Options.Length;
        // A pick that is not a number is ignored.
        MC_UnitPowerStore.Write(bp, "templates", "pick", "abc");
        MC_UnitPowerStore.Write(bp, "templates", "pick", MC_UnitTemplates.Options.Length + 5);
        Assert.Equal(before, MC_UnitTemplates.Options.Length);
        // Neither bad pick stored anything for the unit.
        Assert.Null(MC_UnitPowerStore.Get(bp, false));
        Assert.Equal(3, before);                                        // no template saved yet
        Host.OpenEditor(bp);
        MC_UnitPowerStore.Write(bp, "templates", "pick", 2);
        // With no templates, pick 2 only reports that there is none to delete.
        Assert.Equal("There are no templates yet.", MCCreator._instance.Messages.Last());
    }

    [Fact]
    public void Templates_AFileThatCouldNotBeReadIsNotRewritten()
    {
        string file = Path.Combine(MCInit._instance.Path_ContentRoot, "MC_UnitTemplates.dat");
        string[] saved = { "Kept\ts:health=50" };
        File.WriteAllLines(file, saved);
        FieldInfo entries = typeof(MC_UnitTemplates).GetField("entries", BindingFlags.Static | BindingFlags.NonPublic);
        FieldInfo failed = typeof(MC_UnitTemplates).GetField("loadFailed", BindingFlags.Static | BindingFlags.NonPublic);
        entries.SetValue(null, null);
        try
        {
            // Holding the file open with FileShare.None makes loading fail, leaving only the three
            // fixed options.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(3, MC_UnitTemplates.Options.Length);
            // Trying to save after the failed load must leave the file as it was.
            MC_UnitPowerStore.Write(Blank(), "templates", "pick", 1);            // save
            Assert.Equal(saved, File.ReadAllLines(file));
        }
        finally
        {
            File.Delete(file);
            // Clears the cache and the failure flag, so later tests load templates from scratch.
            entries.SetValue(null, null);
            failed.SetValue(null, false);
        }
    }

    // ----- save-compatibility renames ---------------------------------------------------

    // A slot saved (here in the ability library) under an ability's old name is labelled and
    // fires under its current one.
    [Fact]
    public void Renames_ASlotSavedUnderAnOldNameIsTheCurrentAbility()
    {
        // A library line naming an action under an old name.
        SetLibrary("Old\taction=@Raikoho#2\ttrigger=@At battle start");
        try
        {
            var bp = Blank();
            MC_UnitPowerStore.Write(bp, "ab1", "preset", MC_AbilityCatalog.Presets.Length + 1);
            MC_UnitPowerStore.Set(bp, "ab1.windup", false);
            // The editor's header shows the current name.
            Assert.Contains(">  Raikoho", Row(Host.OpenEditor(bp), "MCU_ab1").Label);
            // The editor is closed before the battle.
            Host.CloseEditor();
            Host.Spawn(bp, new Vector3(-2f, 0f, 30f), Team.Red);
            Host.Spawn(Blank(), new Vector3(2f, 0f, 30f), Team.Blue);
            Battle(() =>
            {
                Host.Run(1f);
                // In battle, the hit is logged under the current name.
                Assert.Contains(MC_BattleLog.Entries, e => e.ability == "Raikoho");
            });
        }
        finally { SetLibrary(); }
    }

    // ----- the Harmony patches ----------------------------------------------------------

    [Fact]
    public void FrozenUnit_DoesNotAttack()
    {
        var unit = Host.Spawn(Blank(), new Vector3(40f, 0f, 30f), Team.Blue);
        int swings = 0;
        // Counts every attack that actually runs.
        unit.AddAttackAction((p, r, d) => swings++);
        object key = new object();
        try
        {
            unit.Attack(Vector3.zero, null, Vector3.forward);
            Assert.Equal(1, swings);
            // The hold is tied to the key object and lasts until ten seconds from now.
            MC_Freeze.HoldUnit(unit.data, key, Time.time + 10f);
            unit.Attack(Vector3.zero, null, Vector3.forward);
            // While the hold is on, Attack runs no attack action.
            Assert.Equal(1, swings);
        }
        finally { MC_Freeze.ReleaseUnit(unit.data, key); Host.ClearUnits(); }
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Unit), "Attack"));
        // Two installs of the prefix still leave exactly one of them on Unit.Attack.
        Assert.Single(patches.Prefixes, p => p.PatchMethod.DeclaringType == typeof(MC_Freeze));   // Awake and Patch both install it
    }

    [Fact]
    public void BrokenArmourPiece_FliesOffInsteadOfACopy()
    {
        var unit = Host.Spawn(Blank(), new Vector3(44f, 0f, 30f), Team.Blue);
        try
        {
            var piece = new GameObject("T1 Plate");
            piece.transform.SetParent(unit.transform, false);
            // Gives the piece a mesh filter and a renderer.
            piece.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            piece.AddComponent<MeshRenderer>();
            var armour = unit.gameObject.AddComponent<MC_BodyDamage>();
            armour.unit = unit;
            // Narrows the pieces to the new one. This only works if Pieces returns the list the
            // component itself uses.
            armour.Pieces().RemoveAll(p => p != piece);
            int flying = Flying("MC_ArmorPiece");
            // Breaking the piece hides it, and one more object named "MC_ArmorPiece" flies off.
            armour.BreakPiece(unit.data, null);
            Assert.False(piece.activeSelf);
            Assert.Equal(flying + 1, Flying("MC_ArmorPiece"));
            // Unity names copies with "(Clone)", so a zero count shows that no copy was made.
            Assert.Equal(0, Flying("T1 Plate(Clone)"));
        }
        finally { Host.ClearUnits(); }
    }
}
