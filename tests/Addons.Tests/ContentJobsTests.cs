// The pack's content, through the start (Host.Start) and the core's hooks: premade units and
// their faction, message and list filter, melee/projectile/stand presets, the premade guns, the
// anime weapon packs, costumes and looks, the FX preview and the save guard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarneNo;
using GarneNo.Assets;
using GarneNo.Database;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using static Setup;

/// <summary>
/// The pack's content is tested through the core's own hooks. Each test restores what it changes,
/// such as settings, deleted premades and event handlers, so later tests see the same starting
/// content.
/// </summary>
public class ContentJobsTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each test method, not once
    /// for the class.
    /// </summary>
    public ContentJobsTests() { Host.Start(); }

    static MC_DatabaseMaster Db { get { return MC_DatabaseMaster._instance; } }
    /// <summary>
    /// The folder is read on every use rather than cached, because StartGuardOn swaps MCInit's save
    /// path for a moment and then puts it back.
    /// </summary>
    static string Saved { get { return MCInit._instance.Path_SaveFiles; } }

    /// <summary>
    /// The `as` cast gives null both when no item has that name and when the item is not a
    /// GameObject, so callers test for null instead of catching an exception.
    /// </summary>
    static GameObject OwnWeapon(string name) { return Db.GetOwnItemByName(name, AssetType.Weapon) as GameObject; }

    /// <summary>A unit of the player's own, copied from a game unit; Forget takes it out again.</summary>
    static UnitBlueprint NewUnit(string name)
    {
        // The clone starts from the Squire's blueprint by GUID, so the new unit has a real body
        // and weapon; the cast throws if the clone is not a UnitBlueprint.
        var bp = (UnitBlueprint)MC_AssetHandler._instance.CloneAsset(Db.GetItemGUID(Host.Unit("Squire"), AssetType.Unit), AssetType.Unit);
        Db.SetItemName(bp, name, AssetType.Unit);
        return bp;
    }

    /// <summary>
    /// The GUID is looked up while the object is still alive; destroying it first would leave
    /// nothing to look up, and the database entry would stay.
    /// </summary>
    static void Forget(UnityEngine.Object item, AssetType type)
    {
        Db.RemoveItemFromDatabase(Db.GetItemGUID(item, type), type);
        UnityEngine.Object.Destroy(item);
    }

    /// <summary>
    /// For example, "Gojo Satoru" maps to Saved/MC_UNIT_Gojo Satoru.mc, the file that the premade
    /// and save-guard tests look for.
    /// </summary>
    static string UnitFile(string name) { return Path.Combine(Saved, "MC_UNIT_" + name + ".mc"); }
    static string Marker { get { return Path.Combine(Saved, "premades_v9.done"); } }
    /// <summary>
    /// Each line starts with a premade's name followed by a tab, which ForgetRecord relies on.
    /// </summary>
    static string SigFile { get { return Path.Combine(Saved, "premades_sigs.dat"); } }
    static Faction Legends { get { return Db.GetOwnItemByName(MC_Premades.FactionName, AssetType.Faction) as Faction; } }

    /// <summary>Drops the pack's record (fingerprint) of a premade's save, as on a computer that never made it.</summary>
    static void ForgetRecord(string name)
    {
        // ReadAllLines reads the whole file into an array before WriteAllLines truncates it, so
        // the lazy filter never reads a half-written file. The tab after the name keeps "Example 2
        // - Duelist" from also dropping a line for a longer name that begins the same way.
        File.WriteAllLines(SigFile, File.ReadAllLines(SigFile).Where(l => !l.StartsWith(name + "\t")));
    }

    /// <summary>The player deletes a premade: out of the game's list, its save gone, the faction's stale entry dropped.</summary>
    static void DeletePremade(string name)
    {
        // The blueprint is fetched before Forget destroys it, so the faction filter below can
        // still compare against it.
        UnitBlueprint bp = Host.Unit(name);
        // Arrays cannot shrink, so the faction gets a new array without the unit; otherwise it
        // would keep a reference to a destroyed blueprint.
        Legends.Units = Legends.Units.Where(u => u != bp).ToArray();
        Forget(bp, AssetType.Unit);
        File.Delete(UnitFile(name));
    }

    /// <summary>Deleting the marker and loading the unit lists again makes missing premades again.</summary>
    static void RemakeMissing()
    {
        // With the marker present, EnsurePremades does not remake anything (DeletedPremade test),
        // so it is deleted first.
        File.Delete(Marker);
        MC_Hooks.EnsurePremades();
    }

    // ----- premade units, faction, message, list filter -----------------------------------

    [Fact]
    public void Premades_AreMadeWithTheirKitsAndFiledUnderTheFaction()
    {
        Faction faction = Legends;
        Assert.NotNull(faction);
        // Only the player's own blueprints whose names the hooks treat as premades are collected;
        // game units are left out.
        var premades = Db.db.UnitList.OfType<UnitBlueprint>().Where(bp => Db.IsOwn(bp) && MC_Hooks.IsPremade(bp.Name)).ToList();
        Assert.NotEmpty(premades);
        // If a unit were filed twice, Distinct would shrink the count below the array length.
        Assert.Equal(faction.Units.Length, faction.Units.Distinct().Count());
        foreach (UnitBlueprint bp in premades)
        {
            Assert.Contains(bp, faction.Units);
            Assert.Equal(9, MC_UnitPowerStore.I(bp, "premade.version"));
            Assert.True(MC_UnitPowerStore.B(bp, "ab1.enabled"), bp.Name + " has no first slot");
            Assert.True(File.Exists(UnitFile(bp.Name)), bp.Name + " is not saved");
        }
        // The padded name still matches, so leading and trailing spaces do not stop a name from
        // counting as a premade.
        Assert.False(MC_Hooks.IsPremade("Squire"));
        Assert.True(MC_Hooks.IsPremade(" Gojo Satoru "));
        // A base that matches no game unit ("ninja", "samurai") passes to the next one.
        Assert.Same(Host.Unit("Squire").UnitBase, Host.Unit("Naoya Zenin").UnitBase);
    }

    /// <summary>
    /// Both rows keep edits on. With (false, true) the untouched premade is rewritten to version 9;
    /// with (true, true) the edited one stays at 8.
    /// </summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void OldPremade_IsRewrittenUnlessThePlayerEditedItAndKeepsEdits(bool edited, bool keepEdits)
    {
        const string name = "Example 4 - Juggernaut";
        UnitBlueprint bp = Host.Unit(name);
        // The wildcard matches every earlier backup of this premade, so the NotEmpty check below
        // can only pass on a backup made in this run.
        string backups = Path.Combine(MCInit._instance.Path_BackupFiles, "Premades"), backup = "MC_UNIT_" + name + "_before_v9_*.mc";
        if (Directory.Exists(backups)) foreach (string f in Directory.GetFiles(backups, backup)) File.Delete(f);
        // Any message left over from earlier work is taken and dropped, so the checks below see
        // only this run's message.
        MC_Hooks.TakeMessage();
        try
        {
            // Version 8 makes the premade look older than the current version 9, so remaking must
            // either rewrite it or keep it.
            MC_UnitPowerStore.Set(bp, "premade.version", 8);
            // Saving through the core's own save path is what marks the unit as edited by the
            // player in this test.
            if (edited) MC_SaveLoad._instance.Save(Db.GetItemGUID(bp, AssetType.Unit), AssetType.Unit, name, name);
            MC_CombatHooks.KeepPremadeEdits.Value = keepEdits;
            RemakeMissing();

            bool kept = edited && keepEdits;
            // Worked through: edited=true, keepEdits=true gives kept=true, so the version stays 8.
            // Any other combination gives 9.
            Assert.Equal(kept ? 8 : 9, MC_UnitPowerStore.I(bp, "premade.version"));
            // A backup is expected whether or not the unit was rewritten.
            Assert.NotEmpty(Directory.GetFiles(backups, backup));
            if (kept)
            {
                // When the edit is kept, the notice shows in the editor that opens the unit; it is
                // no longer waiting in TakeMessage.
                MCCreator editor = Host.OpenEditor(bp);
                Assert.Contains(name, editor.Messages.Last());
                Assert.Null(MC_Hooks.TakeMessage());
            }
            else Assert.Null(MC_Hooks.TakeMessage());
        }
        finally
        {
            Host.CloseEditor();
            // Edits are turned off so that this remake always brings the premade back to version
            // 9. The setting is then left on, which is the state the theory rows start from.
            MC_CombatHooks.KeepPremadeEdits.Value = false;
            RemakeMissing();
            MC_CombatHooks.KeepPremadeEdits.Value = true;
        }
        Assert.Equal(9, MC_UnitPowerStore.I(bp, "premade.version"));
    }

    [Fact]
    public void DeletedPremade_IsMadeAgainOnlyOnceTheMarkerIsDeleted()
    {
        const string name = "Example 5 - Storm Mage";
        DeletePremade(name);
        try
        {
            // The marker is still there, so this call must not remake the deleted unit.
            MC_Hooks.EnsurePremades();
            Assert.Null(Host.Unit(name));
        }
        finally { RemakeMissing(); }
        Assert.Contains(Host.Unit(name), Legends.Units);
    }

    [Fact]
    public void PlayersOwnUnitUnderAPremadesName_IsLeftAlone()
    {
        const string name = "Example 2 - Duelist";
        DeletePremade(name);
        // Dropping the record leaves nothing that ties the name to the pack, so the new unit looks
        // like the player's own.
        ForgetRecord(name);
        UnitBlueprint mine = NewUnit(name);
        try
        {
            RemakeMissing();
            // The unit was never stamped, so reading the version gives 0.
            Assert.Equal(0, MC_UnitPowerStore.I(mine, "premade.version"));
            Assert.DoesNotContain(mine, Legends.Units);
            Assert.Contains(MC_Log.Lines, l => l.Contains("your unit \"" + name + "\""));
        }
        finally
        {
            // The player's unit goes first, so the remake can bring the real premade back under
            // its name.
            Forget(mine, AssetType.Unit);
            RemakeMissing();
        }
        Assert.Contains(Host.Unit(name), Legends.Units);
    }

    static List<UnitBlueprint> Shown(MonoBehaviour browser)
    {
        // Populate is public but is reached by reflection, and "shown" is private. If either is
        // renamed, the lookup is null and this throws instead of failing an assert.
        browser.GetType().GetMethod("Populate").Invoke(browser, null);
        return (List<UnitBlueprint>)browser.GetType().GetField("shown", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser);
    }

    [Fact]
    public void LocalListFilter_HidesPremadesOnlyInUnitBrowsers_UnlessTheSettingShowsThem()
    {
        UnitBlueprint mine = NewUnit("T2 Own Unit"), gojo = Host.Unit("Gojo Satoru");
        var host = new GameObject("T2 browsers");
        try
        {
            // The content database still lists premades; hiding them is done only by the unit
            // browsers.
            Assert.Contains(gojo, new DM.ContentDatabase().GetUserUnitBlueprintsByNamePartAndType("", Landfall.TABS.Workshop.WorkshopTypeFilter.Unit));
            // Both browsers sit on one host object, so destroying the host in finally removes them
            // both.
            List<UnitBlueprint> shown = Shown(host.AddComponent<FactionCreatorUnitBrowser>());
            Assert.Contains(mine, shown);
            Assert.DoesNotContain(shown, bp => MC_Hooks.IsPremade(bp.Name));
            // With the setting on, a second browser type must list a premade again; finally turns
            // the setting back off for later tests.
            MC_CombatHooks.ShowPremadesLocal.Value = true;
            Assert.Contains(gojo, Shown(host.AddComponent<CustomContentUnitBrowser>()));
        }
        finally
        {
            MC_CombatHooks.ShowPremadesLocal.Value = false;
            UnityEngine.Object.Destroy(host);
            Forget(mine, AssetType.Unit);
        }
    }

    // ----- melee, projectile and stand presets --------------------------------------------

    [Fact]
    public void MeleePresets_MakeEachAnimeWeaponWithItsOwnModel()
    {
        Assert.NotEmpty(MC_AddonPresets.MeleeNames);
        foreach (string name in MC_AddonPresets.MeleeNames)
        {
            GameObject w = OwnWeapon(name);
            Assert.True(w != null, name + " was not made");
            // The `true` argument includes inactive children, so a disabled model still counts
            // toward Single.
            MC_MeleeModel[] models = w.GetComponentsInChildren<MC_MeleeModel>(true);
            Assert.Single(models);
            // The weapon's model index must equal the index of the model that the preset names,
            // not just any model.
            Assert.Equal(MC_MeleeModel.Index(MC_AddonPresets.ModelOf(name)), models[0].model);
            Assert.Null(w.GetComponentInChildren<MC_MeleeInvisible>(true));
        }
        Assert.Contains(MC_ProjectilePresets.All, p => p.Name == "Smart Bullet");
    }

    // Every face of Zangetsu's cleaver blade faces outwards.
    [Fact]
    public void Zangetsu_BladeFacesOutwards()
    {
        // Blank gives the holder no movement, so it stays at the spawn point.
        var holder = Blank();
        holder.RightWeapon = OwnWeapon("Zangetsu");
        Host.Spawn(holder, Vector3.zero, Team.Red);
        try
        {
            // Half a second of frames gives the spawned weapon time to build its mesh before the
            // search.
            Host.Run(0.5f);
            // First throws if no mesh named MC_Cleaver exists, which also fails the test.
            Mesh blade = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Select(f => f.sharedMesh).First(m => m != null && m.name == "MC_Cleaver");
            Vector3[] v = blade.vertices;
            int[] t = blade.triangles;
            Vector3 centre = blade.bounds.center;
            // For each triangle, the cross product of two edges gives its winding normal, which
            // must point away from the mesh's bounds centre. For example, with the centre at the
            // origin, corners (1,0,0), (1,1,0) and (1,0,1) give the normal (1,0,0); the centroid
            // is (1,1/3,1/3), and the dot product is 1, so the test passes.
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), (v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f - centre) > 0f);
        }
        finally { Host.ClearUnits(); }
    }

    [Theory]
    [InlineData(0, false, "The World", false)]
    [InlineData(13, false, "The World", true)]
    [InlineData(13, true, "The World", false)]
    public void StandPreset_FollowsTheSlotsPickAndCustomStandUnit(int pick, bool customUnit, string name, bool hidden)
    {
        UnitBlueprint bp = NewUnit("T2 Stand User");
        try
        {
            if (customUnit)
            {
                // The stand unit is stored as an encoded entity GUID, and standNatural is turned
                // off alongside it.
                MC_UnitPowerStore.Set(bp, "ab1.standUnit", MC_Compat.EncodeID(Host.Unit("Mahoraga").Entity.GUID));
                MC_UnitPowerStore.Set(bp, "ab1.standNatural", false);
            }
            MC_StandPreset p = MC_StandsAb.Resolve(pick, 2, new MC_AbilityCtx { bp = bp, slot = "ab1" });
            Assert.Equal(name, p.Name);
            // Pick 13 comes back hidden unless a custom stand unit is set; pick 0 is never hidden.
            Assert.Equal(hidden, p.Hidden);
            // Without a custom unit, the resolved preset has no unit and counts as natural.
            Assert.Equal(customUnit ? Host.Unit("Mahoraga") : null, p.Unit);
            Assert.Equal(!customUnit, p.Natural);
        }
        finally { Forget(bp, AssetType.Unit); }
    }

    // ----- premade guns ---------------------------------------------------------------------

    [Fact]
    public void Guns_AreMadeFromGameGunsWithTheirOwnNumbersAndProjectiles()
    {
        foreach (MC_Guns2.Def d in MC_Guns2.All)
        {
            GameObject w = OwnWeapon(d.Name);
            Assert.True(w != null, d.Name + " was not made");
            var rw = w.GetComponentInChildren<RangeWeapon>(true);
            // The gun's figures are clamped to at least 1. For example, a definition with Mag 0
            // must give magSize 1, and Pellets 8 gives 8.
            Assert.Equal(Math.Max(1, d.Mag), rw.magSize);
            Assert.Equal(Math.Max(1, d.Pellets), rw.numberOfObjects);
            Assert.Equal(d.Cooldown, rw.internalCooldown);
            // A definition with no projectile must leave the gun with nothing to spawn. Otherwise
            // it must spawn the very projectile object made for it, not a copy.
            if (d.Projectile == null) Assert.Null(rw.ObjectToSpawn);
            else Assert.Same(Db.GetOwnItemByName(d.Projectile, AssetType.Projectile), rw.ObjectToSpawn);
            Assert.NotNull(w.GetComponentInChildren<MC_GunModel>(true));
        }
    }

    [Fact]
    public void DeletedGun_StaysDeleted_ButAGunMarkedMadeAndNeverSavedIsMadeAgain()
    {
        const string name = "Railgun";
        string mark = Path.Combine(Saved, "premade_guns_v1.dat");
        // Both the database entry and the save file are removed, as when a player deletes the gun.
        Forget(OwnWeapon(name), AssetType.Weapon);
        File.Delete(Path.Combine(Saved, "MC_WEAPON_" + name + ".mc"));
        try
        {
            MC_Hooks.EnsurePremades();
            Assert.Null(OwnWeapon(name));
        }
        finally
        {
            // Removing the "#repair" lines from the gun marker file is what lets the next
            // EnsurePremades make the gun again.
            File.WriteAllLines(mark, File.ReadAllLines(mark).Where(l => !l.StartsWith("#repair")));
            MC_Hooks.EnsurePremades();
        }
        GameObject gun = OwnWeapon(name);
        Assert.NotNull(gun);
        // Remaking the gun must not add a second "Railgun Slug"; the gun must use the single one
        // that exists.
        var slugs = Db.db.ProjectileList.Where(p => Db.IsOwn(p) && p.name == "Railgun Slug").ToList();
        Assert.Single(slugs);
        Assert.Same(slugs[0], gun.GetComponentInChildren<RangeWeapon>(true).ObjectToSpawn);
    }

    // ----- anime weapon packs ---------------------------------------------------------------

    [Fact]
    public void AnimeWeapons_GetTheirSignatureAndAnIconDrawnFromTheirModel()
    {
        // Three seconds of frames run before any check, so work done over several frames has
        // finished by then.
        Host.Run(3f);
        for (int i = 0; i < MC_Weapons2.All.Length; i++)
        {
            GameObject w = OwnWeapon(MC_Weapons2.All[i].Name);
            Assert.True(w != null, MC_Weapons2.All[i].Name + " was not made");
            // The signature kind equals the weapon's position in All, so reordering All changes
            // each weapon's kind.
            Assert.Equal(i, w.GetComponentInChildren<MC_Weapon2Move>(true).kind);
        }
        // Every weapon with a melee model is checked, including those made by the melee presets,
        // not only those in All.
        foreach (GameObject w in Db.db.WeaponList.Where(w => w.GetComponentInChildren<MC_MeleeModel>(true) != null))
            Assert.True(w.GetComponent<WeaponItem>().Entity.SpriteIcon != null, w.name + " has no icon");
    }

    [Fact]
    public void AnimeWeapon_SignatureMoveStrikesInBattle()
    {
        UnitBlueprint bp = NewUnit("T2 Kusarigama User");
        bp.RightWeapon = OwnWeapon("Kusarigama");
        bp.LeftWeapon = null;
        var moves = new List<string>();
        // Every landed hit records its ability name, so the check below only needs "Kusarigama" to
        // appear once.
        Action<DataHandler, Unit, int, float, string> note = (victim, by, kind, damage, ability) => moves.Add(ability);
        MC_Hooks.HitLanding += note;
        try
        {
            // The units stand 7 units apart on the z axis, so the move has to reach across that
            // gap to land.
            Host.Spawn(bp, new Vector3(0f, 0f, -3f), Team.Red);
            Host.Spawn(Host.Unit("Squire"), new Vector3(0f, 0f, 4f), Team.Blue);
            Battle(() =>
            {
                Host.Run(3f);
                Assert.Contains("Kusarigama", moves);
            });
        }
        finally
        {
            // The handler is removed even when the test fails; otherwise later tests would keep
            // adding to this list.
            MC_Hooks.HitLanding -= note;
            Forget(bp, AssetType.Unit);
        }
    }

    [Fact]
    public void Kusanagi_StrikesAFoeBesideItsLine()
    {
        UnitBlueprint bp = NewUnit("T2 Kusanagi User");
        bp.RightWeapon = OwnWeapon("Sword of Kusanagi");
        bp.LeftWeapon = null;
        var struck = new List<DataHandler>();
        Action<DataHandler, Unit, int, float, string> note = (victim, by, kind, damage, ability) => { if (ability == "Kusanagi") struck.Add(victim); };
        MC_Hooks.HitLanding += note;
        try
        {
            Host.Spawn(bp, new Vector3(0f, 0f, -3f), Team.Red);
            Host.Spawn(Host.Unit("Squire"), new Vector3(0f, 0f, 5f), Team.Blue);
            // The first foe sits straight ahead at x=0. This one is offset 0.6 to the side and one
            // step further back, so only a strike that reaches beside the line can hit it.
            Unit beside = Host.Spawn(Host.Unit("Squire"), new Vector3(0.6f, 0f, 6f), Team.Blue);
            Battle(() =>
            {
                // RunUntil stops as soon as any Kusanagi hit lands, and fails after 3 seconds
                // without one.
                Assert.True(RunUntil(() => struck.Count > 0, 3f));
                Assert.Contains(beside.data, struck);
            });
        }
        finally
        {
            MC_Hooks.HitLanding -= note;
            Forget(bp, AssetType.Unit);
        }
    }

    // ----- costumes and looks ---------------------------------------------------------------

    [Fact]
    public void Costumes_DressKnownPremadesAsTheySpawn()
    {
        try
        {
            // The units spawn far from the origin, at z 40 and 44, away from units placed by other
            // tests.
            Unit maho = Host.Spawn(Host.Unit("Mahoraga"), new Vector3(0f, 0f, 40f), Team.Red);
            Unit gojo = Host.Spawn(Host.Unit("Gojo Satoru"), new Vector3(0f, 0f, 44f), Team.Red);
            Host.Run(1.2f);
            Assert.NotNull(maho.GetComponent<MC_CostumeParts>());
            Assert.NotNull(maho.GetComponent<MC_MahoragaWheel>());
            Assert.NotNull(gojo.GetComponent<MC_CostumeSeen>());
            // Gojo is marked as seen by the costume code but gets no costume parts.
            Assert.Null(gojo.GetComponent<MC_CostumeParts>());
        }
        finally { Host.ClearUnits(); }
    }

    [Theory]
    [InlineData("Mahito (Instant Spirit Body)", 0.72f, 0.8f, 0.9f, false)]
    [InlineData("Gojo Satoru", 0.97f, 0.9f, 0.86f, true)]
    [InlineData("Example 1 - Healer", 0.95f, 0.79f, 0.66f, false)]
    public void PremadeLooks_TakeTheTintElseTheSkinElseADefault_AndEyesOnlyWhenGiven(string name, float r, float g, float b, bool eyes)
    {
        UnitBlueprint bp = Host.Unit(name);
        Vector3 body = MC_UnitPowerStore.V(bp, "looks.bodyColour");
        // The floats are compared exactly, so the stored colour must be exactly these values and
        // not a nearby blend.
        Assert.Equal(new[] { r, g, b }, new[] { body.x, body.y, body.z });
        Assert.Equal(eyes, MC_UnitPowerStore.Raw(bp, "looks.eyeColour") != null);
    }

    // ----- FX preview -------------------------------------------------------------------------

    [Fact]
    public void FxPreview_OpensFromTheEditorAndPlaysTheSlotOnThePreviewModel()
    {
        UnitBlueprint gojo = Host.Unit("Gojo Satoru");
        try
        {
            Host.OpenEditor(gojo);
            Click("FX");
            // The FX button toggles the preview; MC_FxPreview.Instance outlives the test, so
            // finally closes it if it was left open.
            Assert.True(MC_FxPreview.Instance.Open);
            Assert.Contains("FX PREVIEW", Drawn());
            Click("IMPACT");
            string action = MC_AbilityPanel.MainAction(gojo, "ab1").Name;
            // A played phase shows as a label starting with the slot's main action name and " - ".
            Assert.Contains(GUI.LastFrame, i => i.kind == "Label" && i.text.StartsWith(action + " - "));
        }
        finally
        {
            if (MC_FxPreview.Instance.Open) MC_FxPreview.Instance.Toggle();
            Host.CloseEditor();
        }
    }

    [Fact]
    public void FxPreview_NeedsAPreviewModel_LoopsOnItsOwn_AndClosingStopsTheLoop()
    {
        UnitBlueprint gojo = Host.Unit("Gojo Satoru");
        string action = MC_AbilityPanel.MainAction(gojo, "ab1").Name;
        try
        {
            Host.OpenEditor(gojo);
            Click("FX");
            // Clearing the viewer removes the preview model, so RELEASE has nothing to play on and
            // shows a notice instead.
            MCModelViewer._instance.Clear();
            Click("RELEASE");
            Assert.Contains("No preview model to play it on.", Drawn());
            MCModelViewer._instance.RefreshDisplay();
            // The label has two spaces after "[ ]"; Click matches the whole text, or that text
            // followed by " (".
            Click("[ ]  Loop all phases");
            Host.Run(0.2f);
            Assert.Contains(GUI.LastFrame, i => i.kind == "Label" && i.text.StartsWith(action + " - "));
            Click("FX");
            // Closing and reopening must show the loop toggle unchecked again, which shows that
            // closing stopped the loop.
            Click("FX");
            Assert.Contains("[ ]  Loop all phases", Drawn());
        }
        finally
        {
            if (MC_FxPreview.Instance.Open) MC_FxPreview.Instance.Toggle();
            Host.CloseEditor();
        }
    }

    // ----- save guard ---------------------------------------------------------------------------

    static string MirrorDir()
    {
        // The mirror folder is named after the folder that holds the BepInEx root. For example, a
        // root at .../Game/BepInEx gives persistentDataPath/UCPP Unit Backup/Game, so each install
        // gets its own folder.
        string inst = new DirectoryInfo(BepInEx.Paths.BepInExRootPath).Parent.Name;
        return Path.Combine(Path.Combine(Application.persistentDataPath, "UCPP Unit Backup"), inst);
    }

    static void WaitFor(Func<bool> done)
    {
        // Polls up to 200 × 50 ms, about 10 seconds, then returns without failing; callers assert
        // on their own afterwards.
        for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
    }

    static string Read(string file)
    {
        // A file that is missing, or locked while the guard writes it, reads as null, so WaitFor
        // simply polls again.
        try { return File.Exists(file) ? File.ReadAllText(file) : null; }
        catch (IOException) { return null; }
    }

    [Fact]
    public void SaveGuard_MirrorsSavedUnitsOutsideTheModFolder()
    {
        // 31 seconds of frames run before each mirror check in these tests.
        Host.Run(31f);
        string mirror = MirrorDir();
        // Only file names are kept, so the same names can be looked up in the mirror folder.
        string[] units = Directory.GetFiles(Saved, "MC_UNIT_*.mc").Select(Path.GetFileName).ToArray();
        Assert.NotEmpty(units);
        WaitFor(() => units.All(f => File.Exists(Path.Combine(mirror, f))));
        foreach (string f in units) Assert.True(File.Exists(Path.Combine(mirror, f)), f + " is not mirrored");
        Assert.True(File.Exists(Path.Combine(mirror, "README.md")));
    }

    [Fact]
    public void SaveGuard_MirrorTakesChangedUnits_ButNeverAnEmptyFileOverAFullOne()
    {
        string mine = Path.Combine(Saved, "MC_UNIT_T2 Guard.mc"), flag = Path.Combine(Saved, "MC_UNIT_T2 Flag.mc");
        string copy = Path.Combine(MirrorDir(), Path.GetFileName(mine));
        try
        {
            File.WriteAllText(mine, "first");
            Host.Run(31f);
            WaitFor(() => Read(copy) == "first");
            File.WriteAllText(mine, "second, longer");
            Host.Run(31f);
            WaitFor(() => Read(copy) == "second, longer");
            Assert.Equal("second, longer", Read(copy));
            File.WriteAllText(mine, "");
            // The flag file is a new unit file. Once its copy shows up, the guard has made a pass
            // after the file was emptied.
            File.WriteAllText(flag, "x");
            Host.Run(31f);
            WaitFor(() => Read(Path.Combine(MirrorDir(), Path.GetFileName(flag))) == "x");
            // The extra wait gives that same pass time to finish writing before the last check.
            Thread.Sleep(300);
            // The empty file must not replace the longer copy already in the mirror.
            Assert.Equal("second, longer", Read(copy));
        }
        finally
        {
            // File.Delete does not throw on a missing file; the mirrored copies are left in place.
            File.Delete(mine);
            File.Delete(flag);
        }
    }

    /// <summary>The pack's start once more (the first thing AddonPlugin.Awake does), on the given SavedFiles.</summary>
    static void StartGuardOn(string saved)
    {
        // The runner is internal to the pack, so it is found by name. If it were renamed, runner
        // would be null and the calls below would throw.
        Type runner = typeof(AddonPlugin).Assembly.GetType("GarneNo.MC_SaveGuardAddonRunner");
        // Runners that already exist are remembered, so only the ones this call creates are
        // destroyed.
        var before = new HashSet<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(runner));
        string real = MCInit._instance.Path_SaveFiles;
        // The real save path is swapped in for the start call and restored in finally, even if
        // Start throws.
        MCInit._instance.Path_SaveFiles = saved;
        try { runner.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        finally
        {
            MCInit._instance.Path_SaveFiles = real;
            foreach (UnityEngine.Object r in UnityEngine.Object.FindObjectsOfType(runner))
                if (!before.Contains(r)) UnityEngine.Object.DestroyImmediate(((Component)r).gameObject);
        }
    }

    [Fact]
    public void SaveGuard_PutsUnitsBackIntoAnEmptiedSavedFiles_ButLeavesAnyUnitsThere()
    {
        // The names are read before anything else, so these are the units the mirror must hold.
        string[] units = Directory.GetFiles(Saved, "MC_UNIT_*.mc").Select(Path.GetFileName).ToArray();
        Host.Run(31f);
        WaitFor(() => units.All(f => File.Exists(Path.Combine(MirrorDir(), f))));
        string wiped = Path.Combine(Host.Root, "T2 wiped"), partial = Path.Combine(Host.Root, "T2 partial");
        Directory.CreateDirectory(wiped);
        Directory.CreateDirectory(partial);
        // The wiped folder holds a weapon save but no unit saves; the partial folder already holds
        // one unit.
        File.WriteAllText(Path.Combine(wiped, "MC_WEAPON_Kamutoke.mc"), "mine");
        File.WriteAllText(Path.Combine(partial, "MC_UNIT_Mine.mc"), "mine");

        StartGuardOn(wiped);
        StartGuardOn(partial);

        // Every mirrored unit must come back into the folder that had none, while the weapon file
        // keeps its own contents.
        foreach (string f in units) Assert.True(File.Exists(Path.Combine(wiped, f)), f + " was not put back");
        Assert.Equal("mine", File.ReadAllText(Path.Combine(wiped, "MC_WEAPON_Kamutoke.mc")));
        // The README belongs in the mirror and is not copied into the save folder.
        Assert.False(File.Exists(Path.Combine(wiped, "README.md")));
        // A folder that already has a unit is left alone, so the partial folder keeps exactly the
        // one unit it had.
        Assert.Single(Directory.GetFiles(partial, "MC_UNIT_*.mc"));
    }
}
