using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Landfall.TABS;
using GarneNo.Assets;
using GarneNo.Database;
using GarneNo.TabsUnitInfo;
using UnityEngine;

namespace GarneNo
{
    /// <summary>A faction of ready-made characters, filed under UC++ Legends.</summary>
    public static partial class MC_Premades
    {
        public static bool IsPremade(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (names == null)
            {
                names = new HashSet<string> { FactionName };
                foreach (Hero h in Roster())
                {
                    names.Add(h.name);
                }
            }
            // The set is built on the first call and kept, and it always holds FactionName. Null
            // or empty gives false. Only the argument is trimmed, so names from Roster must
            // already be trimmed to match.
            return names.Contains(name.Trim());
        }

        // Makes the premades that are missing, updates the ones an older
        // version wrote, and files them all under the faction. Units of
        // somebody else that carry a premade's name are left alone.
        public static void Ensure()
        {
            try
            {
                string dir = MCInit._instance.Path_SaveFiles;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return;
                }
                if (!PaletteReady())
                {
                    // The palette that names their colours is not loaded yet;
                    // try again once it is.
                    MC_PremadeRetry.Schedule();
                    return;
                }
                // The anime weapons first, so the characters finished below
                // can carry them.
                EnsureWeapons(dir);
                MC_WeaponIcons.MakeAll();
                // Both flags are true only when their marker file is absent. That happens on a
                // first run, after a run with failures, or after the player deletes the file.
                bool version = !File.Exists(Path.Combine(dir, Marker));
                bool rework = !File.Exists(Path.Combine(dir, HeroMarker));
                MC_DatabaseMaster master = MC_DatabaseMaster._instance;
                List<UnitBlueprint> finished = new List<UnitBlueprint>();
                int added = 0, updated = 0, failed = 0;
                Exception firstFailure = null;
                List<string> keptEdits = new List<string>();
                LoadSigs();

                foreach (Hero h in Roster())
                {
                    try
                    {
                        UnitBlueprint existing = master.GetOwnItemByName(h.name, AssetType.Unit) as UnitBlueprint;
                        if (existing != null)
                        {
                            // A unit under a premade's name that is not a premade
                            // belongs to somebody else: not finished, not stamped,
                            // not added to the faction.
                            if (NotAPremade(existing, h.name))
                            {
                                // The message is logged only when Add reports the name as new.
                                // Repeated runs in one session do not repeat it.
                                if (theirs.Add(h.name))
                                {
                                    MC_Log.Info("UC++ : your unit \"" + h.name + "\" has the same name as a premade; it is left as it is and that premade is not made.");
                                }
                                continue;
                            }
                            // An existing premade can count as old only while Marker is missing.
                            // Once a run with no failures writes Marker, these units are not
                            // rewritten again until someone deletes that file.
                            bool wasOld = version && MC_UnitPowerStore.I(existing, "premade.version") < Version;
                            bool wasOldHero = rework && Reworked.Contains(h.name)
                                && MC_UnitPowerStore.I(existing, "premade.hero") < HeroVer(h.name);
                            if (wasOld || wasOldHero)
                            {
                                // The old save is backed up before it is overwritten.
                                BackUp(h.name);
                                // One the player has edited is kept as it is while
                                // the setting asks for that.
                                if (Edited(h.name) && (MC_CombatHooks.KeepPremadeEdits == null
                                    || MC_CombatHooks.KeepPremadeEdits.Value))
                                {
                                    // A kept unit still goes into finished below, so it stays
                                    // filed under the faction.
                                    keptEdits.Add(h.name);
                                }
                                else
                                {
                                    Dress(existing, h);
                                    MC_SaveLoad._instance.Save(master.GetItemGUID(existing, AssetType.Unit), AssetType.Unit, h.name, h.name);
                                    updated++;
                                    Remember(h.name, true);
                                }
                            }
                            // With wrote false, any fingerprint already recorded is kept. So a
                            // kept edit still differs from the record on the next start, and
                            // Edited stays true. After a rewrite, the call above has already
                            // stored the new fingerprint, so this call changes nothing.
                            Remember(h.name, false);
                            if (!finished.Contains(existing)) finished.Add(existing);
                            continue;
                        }
                        // With Marker present, a premade that has a fingerprint but no unit was
                        // made once and has since been deleted. It is not made again until Marker
                        // is deleted.
                        if (!version && sigs.ContainsKey(h.name))
                        {
                            // Already made once and there is no update to force.
                            continue;
                        }
                        UnitBlueprint made = Make(h);
                        if (made != null)
                        {
                            finished.Add(made);
                            added++;
                            Remember(h.name, true);
                        }
                    }
                    catch (Exception e)
                    {
                        failed++;
                        firstFailure = firstFailure ?? e;
                        UnityEngine.Debug.LogWarning("UC++ : premade " + h.name + " skipped: " + e.Message);
                    }
                }

                SyncFaction(finished);
                AddSignatures(finished);
                AddMoves(finished);
                AddTerrain(finished);
                // Fingerprints are saved even when some premades failed, so the ones that were
                // written are recognised on the next start.
                SaveSigs();
                // Both markers are written only when every premade succeeded. A single failure
                // makes the next start repeat the version and rework checks for all of them.
                if (failed == 0)
                {
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    File.WriteAllText(Path.Combine(dir, Marker),
                        "UC++ premade characters (version " + 9 +
                        ") were set up on " + now +
                        ". Delete this file to have any missing ones made again.");
                    File.WriteAllText(Path.Combine(dir, HeroMarker),
                        "Reworked hero premades (version 15) set up on " + now + ". Delete this file to rebuild them again.");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("UC++ : " + failed + " premade(s) failed; they are tried again on the next start. First error: " + firstFailure);
                }
                MC_Log.Info("UC++ : premade characters: " + added + " added, " + updated + " updated, " + keptEdits.Count + " kept with your edits, " + finished.Count + " in faction '" + FactionName + "'");
                if (keptEdits.Count > 0)
                {
                    KeptMessage = "These premades have your own changes, so this update left them as they were: " +
                        string.Join(", ", keptEdits.ToArray()) +
                        ".\nTo get the new versions, turn off \"Keep my edits to premades\" in Settings > UC++ and delete " +
                        Marker + " and " + HeroMarker + " from SavedFiles.";
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("UC++ : premade characters: " + e);
            }
        }

        // Makes the anime weapons the premades carry, each cloned from the
        // base weapon nearest its length and given its preset, once.
        static void EnsureWeapons(string dir)
        {
            string path = Path.Combine(dir, "premade_weapons_v" + WeaponsVersion + ".dat");
            // The list written by the set before this one.
            string oldPath = Path.Combine(dir, "premade_weapons.dat");
            var done = ReadLines(path);
            var had = ReadLines(oldPath);
            MC_DatabaseMaster master = MC_DatabaseMaster._instance;
            int made = 0, rebuilt = 0;
            foreach (string name in MC_AddonPresets.MeleeNames)
            {
                GameObject old = null;
                // A name already in the current list is never touched again, whether it was made,
                // adopted or skipped as deleted.
                if (done.Contains(name))
                {
                    continue;
                }
                try
                {
                    GameObject existing = master.GetOwnItemByName(name, AssetType.Weapon) as GameObject;
                    if (existing != null)
                    {
                        if (!had.Contains(name))
                        {
                            // Made outside the old list: taken as it is.
                            done.Add(name);
                            continue;
                        }
                        // Made under the old set: thrown away and made again, once
                        // its replacement has been cloned.
                        old = existing;
                    }
                    else if (had.Contains(name))
                    {
                        // Made under the old set and deleted since: not made again.
                        done.Add(name);
                        continue;
                    }
                    // ApplyPreset takes a position in MC_MeleePresets.All, so the name must be
                    // found there.
                    int idx = MC_MeleePresets.All.FindIndex(p => p.Name == name);
                    GameObject basew = WeaponBase(name);
                    // The name is not added to done, so it is tried again on the next start. The
                    // same goes for a null clone or an exception.
                    if (idx < 0 || basew == null)
                    {
                        UnityEngine.Debug.LogWarning("UC++ : weapon " + name + ": no base weapon found");
                        continue;
                    }
                    GameObject clone = MC_AssetHandler._instance.CloneAsset(
                        master.GetItemGUID(basew, AssetType.Weapon), AssetType.Weapon) as GameObject;
                    if (clone == null)
                    {
                        continue;
                    }
                    if (old != null)
                    {
                        DatabaseID wid = master.GetItemGUID(old, AssetType.Weapon);
                        MC_SaveLoad._instance.DeleteSave(wid, AssetType.Weapon);
                        master.RemoveItemFromDatabase(wid, AssetType.Weapon);
                        // Each deletion counts here. The weapon also counts in made once it is
                        // saved.
                        rebuilt++;
                    }
                    master.SetItemName(clone, name, AssetType.Weapon);
                    MC_MeleeKit.ApplyPreset(clone, idx);
                    MC_SaveLoad._instance.Save(
                        master.GetItemGUID(clone, AssetType.Weapon), AssetType.Weapon, name, name);
                    done.Add(name);
                    made++;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("UC++ : weapon " + name + " skipped: " + e);
                }
            }
            try
            {
                // The whole list is rewritten on each start. A failed write is ignored, and this
                // start's additions to done are then not on disk.
                File.WriteAllLines(path, new List<string>(done).ToArray());
            }
            catch (Exception)
            {
            }
            if (made > 0)
            {
                MC_Log.Info("UC++ : made " + made + " weapon(s) under 'Anime Weapons' (" + rebuilt + " rebuilt with their own models)");
            }
        }

        static HashSet<string> ReadLines(string path)
        {
            HashSet<string> s = new HashSet<string>();
            try
            {
                if (File.Exists(path))
                {
                    // A missing or unreadable file gives an empty set, and duplicate lines
                    // collapse into one.
                    s.UnionWith(File.ReadAllLines(path));
                }
            }
            catch (Exception)
            {
            }
            return s;
        }

        static float WantLength(string model)
        {
            switch (model)
            {
                case "Power Pole":
                case "Playful Cloud":
                    return 2.2f;
                case "Fishing Rod":
                case "Kamutoke":
                    return 1.8f;
                case "Zangetsu":
                case "Sword of Extermination":
                case "Sledgehammer":
                    return 1.5f;
                case "Inverted Spear of Heaven":
                    return 0.7f;
                case "Baseball Bat":
                    return 1.0f;
                default:
                    return MC_Weapons2.WantLength(model);
            }
        }

        // The weapon a preset is made from: the fist reference for fists,
        // otherwise the plain melee weapon whose length is nearest the model's.
        static GameObject WeaponBase(string name)
        {
            MC_DatabaseMaster master = MC_DatabaseMaster._instance;
            bool naked = MC_AddonPresets.IsFists(name);
            // A name with no model is sized as a Katana.
            float want = WantLength(MC_AddonPresets.ModelOf(name) ?? "Katana");
            GameObject fallback = null;
            float score = float.MaxValue;
            foreach (GameObject w in master.db.WeaponList)
            {
                if (w == null)
                {
                    continue;
                }
                WeaponItem winfo = w.GetComponent<WeaponItem>();
                // Only weapons whose mod ID lies from -2 to 0 are considered. The same range is
                // used for props, units and named weapons below.
                if (winfo == null || winfo.Entity == null || winfo.Entity.GUID.m_modID > 0 || winfo.Entity.GUID.m_modID < -2)
                {
                    continue;
                }
                string label = (w.name + " " + master.GetDisplayNameFromItem(w, AssetType.Weapon)).ToLowerInvariant();
                if (naked)
                {
                    // The first fist reference found is returned at once, without comparing
                    // lengths.
                    if (label.Contains("fistreference") || label.Contains("fist reference"))
                    {
                        return w;
                    }
                    continue;
                }
                if (w.GetComponentInChildren<MeleeWeapon>(true) == null || w.GetComponentInChildren<RangeWeapon>(true) != null)
                {
                    continue;
                }
                if (label.Contains("shield"))
                {
                    continue;
                }
                float len = Length(w);
                if (len <= 0.2f)
                {
                    continue;
                }
                // Nearest by absolute difference, and on a tie the earlier weapon stays. With a
                // wanted length of 1.5, weapons of 1.2 and 1.9 are 0.3 and 0.4 away, so the 1.2
                // one is chosen.
                float dist = Mathf.Abs(len - want);
                if (dist < score)
                {
                    score = dist;
                    fallback = w;
                }
            }
            // This pass does not skip shields, so the shortest melee item over 0.05 wins whatever
            // its label.
            if (naked && fallback == null)
            {
                // No fist model in this game; use the smallest melee weapon there is.
                float least = float.MaxValue;
                foreach (GameObject w in master.db.WeaponList)
                {
                    if (w == null || w.GetComponentInChildren<MeleeWeapon>(true) == null || w.GetComponentInChildren<RangeWeapon>(true) != null)
                    {
                        continue;
                    }
                    WeaponItem winfo = w.GetComponent<WeaponItem>();
                    if (winfo == null || winfo.Entity == null || winfo.Entity.GUID.m_modID > 0 || winfo.Entity.GUID.m_modID < -2)
                    {
                        continue;
                    }
                    float len = Length(w);
                    if (len > 0.05f && len < least)
                    {
                        least = len;
                        fallback = w;
                    }
                }
            }
            return fallback;
        }

        static float Length(GameObject w)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
            {
                // Effect renderers are left out so they do not count toward the length.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                {
                    continue;
                }
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                Mesh m = skinned != null ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null)
                {
                    continue;
                }
                // lossyScale folds in every parent's scale, so a mesh of size 1 under a parent
                // scaled by 2 measures 2.
                Vector3 size = Vector3.Scale(m.bounds.size, r.transform.lossyScale);
                // Every mesh's bounds are centred on the origin and positions are ignored.
                // Encapsulate therefore gives the largest size on each axis rather than the span
                // of the whole model. For example, sizes (0.1, 1.2, 0.1) and (0.5, 0.2, 0.1) give
                // (0.5, 1.2, 0.1), and the length is 1.2.
                Bounds local = new Bounds(Vector3.zero, size);
                if (!any)
                {
                    b = local;
                    any = true;
                }
                else
                {
                    b.Encapsulate(local);
                }
            }
            if (!any)
            {
                // Zero means no mesh was found. WeaponBase's 0.2 and 0.05 limits drop such
                // weapons.
                return 0f;
            }
            return Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        }

        // The premades' colours are entries of this game's palette; until the
        // palette is loaded they cannot be set.
        static bool PaletteReady()
        {
            try
            {
                UnitEditorColorPalette p = MC_Compat.ColorPalette;
            // An exception while reading the palette also counts as not ready, so Ensure schedules
            // a retry.
            return p != null && p.Colors != null && p.Colors.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Keeps the finished premades filed under the faction, and files new
        // ones as they are made.
        static void SyncFaction(List<UnitBlueprint> made)
        {
            // With nothing finished, no faction is looked up or created.
            if (made.Count == 0)
            {
                return;
            }
            MC_DatabaseMaster master = MC_DatabaseMaster._instance;
            Faction f = master.GetOwnItemByName(FactionName, AssetType.Faction) as Faction;
            if (f != null)
            {
                // Units already in the faction stay, including ones that are not premades. The
                // save happens only when something was added.
                List<UnitBlueprint> list = new List<UnitBlueprint>(f.Units ?? new UnitBlueprint[0]);
                int before = list.Count;
                foreach (UnitBlueprint b in made)
                {
                    if (b != null && !list.Contains(b))
                    {
                        list.Add(b);
                    }
                }
                if (list.Count != before)
                {
                    f.Units = list.ToArray();
                    MC_SaveLoad._instance.Save(master.GetItemGUID(f, AssetType.Faction), AssetType.Faction, FactionName, FactionName);
                    MC_Log.Info("UC++ : added " + (list.Count - before) + " premade(s) to '" + FactionName + "'");
                }
                return;
            }
            // Create the faction from a copy of the first one and file the premades in it.
            object first = master.GetItemByIndex(0, AssetType.Faction);
            Faction nf = MC_AssetHandler._instance.CloneAsset(master.GetItemGUID(first, AssetType.Faction), AssetType.Faction) as Faction;
            if (nf != null)
            {
                // The copied faction's units are replaced, so the new faction holds only the
                // finished premades.
                nf.Units = made.ToArray();
                master.SetItemName(nf, FactionName, AssetType.Faction);
                MC_SaveLoad._instance.Save(master.GetItemGUID(nf, AssetType.Faction), AssetType.Faction, FactionName, FactionName);
            }
        }

        // The save file of a unit, by its name.
        static string SaveFile(string name)
        {
            // The name goes into the path as it is, so it must be valid in a file name.
            return Path.Combine(MCInit._instance.Path_SaveFiles, "MC_UNIT_" + name + ".mc");
        }

        // Premade fingerprints: one line per premade, "name<tab>MD5 of the
        // save file", kept in the save folder, so a save the player has
        // changed since it was written can be told apart.
        static string Fingerprint(string path)
        {
            if (!File.Exists(path))
            {
                // Null means no save. Remember then records nothing, and Edited counts it as
                // untouched.
                return null;
            }
            using (MD5 md5 = MD5.Create())
            {
                // MD5 gives 16 bytes. BitConverter writes them as "9E-10-…", and removing the
                // dashes leaves 32 upper-case hex characters.
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            }
        }

        static void LoadSigs()
        {
            // The table is reset before reading, so a read that fails partway leaves only the
            // lines read so far.
            sigs = new Dictionary<string, string>();
            try
            {
                string p = Path.Combine(MCInit._instance.Path_SaveFiles, SigFile);
                if (!File.Exists(p))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(p))
                {
                    // The line is split at the first tab. A line with no tab, or one that starts
                    // with a tab, is skipped, and a later line for the same name replaces an
                    // earlier one.
                    int t = line.IndexOf('\t');
                    if (t > 0)
                    {
                        sigs[line.Substring(0, t)] = line.Substring(t + 1);
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("UC++ : premade fingerprints: " + e.Message);
            }
        }

        static void SaveSigs()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in sigs)
                {
                    lines.Add(kv.Key + "\t" + kv.Value);
                }
                // The file is rewritten from the whole table each time. Names whose saves are gone
                // keep their lines.
                File.WriteAllLines(Path.Combine(MCInit._instance.Path_SaveFiles, SigFile), lines.ToArray());
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("UC++ : premade fingerprints: " + e.Message);
            }
        }

        // Records the save on disk: always after this class wrote it,
        // otherwise only when nothing is recorded for it yet.
        static void Remember(string name, bool wrote)
        {
            string now = Fingerprint(SaveFile(name));
            if (now != null && (wrote || !sigs.ContainsKey(name)))
            {
                sigs[name] = now;
            }
        }

        // A way to tell a fighter not made for this faction from one a past
        // version of it wrote: one not recorded on this computer and carrying
        // none of the premade field values.
        static bool NotAPremade(UnitBlueprint unit, string name)
        {
            try
            {
                // A recorded fingerprint alone marks it as a premade, even when its fields are
                // empty.
                if (sigs != null && sigs.ContainsKey(name))
                {
                    return false;
                }
                if (MC_UnitPowerStore.I(unit, "premade.version") > 0)
                {
                    return false;
                }
                Dictionary<string, string> vals = MC_UnitPowerStore.Get(unit, false);
                return vals == null || vals.Count == 0;
            }
            catch (Exception)
            {
                // Any error counts as a premade, so the unit goes through the update path instead
                // of being skipped.
                return false;
            }
        }

        // True when the premade's save differs from the one recorded for it;
        // no record or no save counts as untouched.
        public static bool Edited(string name)
        {
            if (sigs == null)
            {
                LoadSigs();
            }
            string was;
            if (!sigs.TryGetValue(name, out was))
            {
                return false;
            }
            string now = Fingerprint(SaveFile(name));
            // A record with no save file counts as unedited. Otherwise any byte difference counts
            // as an edit.
            return now != null && now != was;
        }

        // Copies a file that is about to be overwritten into BackupFiles, so
        // nobody loses their own premade edits to an update by accident.
        static void BackUp(string name)
        {
            try
            {
                string src = SaveFile(name);
                if (!File.Exists(src))
                {
                    return;
                }
                string dir = Path.Combine(MCInit._instance.Path_BackupFiles, "Premades");
                Directory.CreateDirectory(dir);
                // The name carries the version and the time to the second, for example
                // "MC_UNIT_<name>_before_v9_yyyyMMdd_HHmmss.mc". A second backup in the same
                // second replaces the first.
                File.Copy(src, Path.Combine(dir, "MC_UNIT_" + name + "_before_v" + 9 +
                    "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mc"), true);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("UC++ : premade backup of " + name + ": " + e.Message);
            }
        }

        /// <summary>A template for premades: the first vanilla unit whose name
        /// contains one of the keys, tried in order, else the first unit in
        /// the game.</summary>
        internal static UnitBlueprint Template(params string[] bases)
        {
            List<UnitBlueprint> candidates = new List<UnitBlueprint>();
            foreach (IDatabaseEntity entity in MC_DatabaseMaster._instance.db.UnitList)
            {
                UnitBlueprint u = (UnitBlueprint)entity;
                if (u != null && u.UnitBase != null)
                {
                    candidates.Add(u);
                }
            }
            // Keys are tried in order, and each key searches every unit. An earlier key wins over
            // a unit listed earlier.
            foreach (string key in bases)
            {
                foreach (UnitBlueprint u in candidates)
                {
                    string nm = (u.Entity != null && !string.IsNullOrEmpty(u.Entity.Name)) ? u.Entity.Name : u.name;
                    // Contains is case-sensitive and the name is lowered, so keys must be lower
                    // case to match.
                    if (nm.ToLowerInvariant().Contains(key) && u.Entity != null && u.Entity.GUID.m_modID <= 0 && u.Entity.GUID.m_modID >= -2)
                    {
                        return u;
                    }
                }
            }
            // The fallback is the first unit with a UnitBase, with no mod ID check. It is null
            // only when there is none.
            return candidates.Count > 0 ? candidates[0] : null;
        }

        // Named weapons to look for, in preference order, separated by | ;
        // each is searched for in the vanilla weapons by display name. A key
        // starting with = names a weapon of this mod by its own name first,
        // and the rest is only searched when that weapon is missing.
        static GameObject Weapon(string keys)
        {
            MC_DatabaseMaster master = MC_DatabaseMaster._instance;
            if (keys.StartsWith("="))
            {
                int bar = keys.IndexOf('|');
                // For "=Blade|katana|sword", first is "Blade". If this mod has no weapon by that
                // name, "katana" and then "sword" are searched.
                string first = bar >= 0 ? keys.Substring(1, bar - 1) : keys.Substring(1);
                GameObject owned = master.GetOwnItemByName(first, AssetType.Weapon) as GameObject;
                if (owned != null || bar < 0)
                {
                    // A lone "=Name" returns null when the weapon is missing, with no vanilla
                    // search.
                    return owned;
                }
                keys = keys.Substring(bar + 1);
            }
            foreach (string key in keys.Split('|'))
            {
                foreach (GameObject w in master.db.WeaponList)
                {
                    if (w == null)
                    {
                        continue;
                    }
                    WeaponItem info = w.GetComponent<WeaponItem>();
                    if (info == null || info.Entity == null || info.Entity.GUID.m_modID > 0 || info.Entity.GUID.m_modID < -2)
                    {
                        continue;
                    }
                    string name = master.GetDisplayNameFromItem(w, AssetType.Weapon).ToLowerInvariant();
                    // Keys must be lower case, because the display name is lowered and Contains is
                    // case-sensitive.
                    if (name.Contains(key))
                    {
                        return w;
                    }
                }
            }
            return null;
        }

        static UnitBlueprint Make(Hero h)
        {
            MC_DatabaseMaster master = MC_DatabaseMaster._instance;
            UnitBlueprint u = null;
            Exception failure = null;
            // The hero's own bases are tried first, then a squire and a
            // peasant; an error is kept so the retry on the next start has
            // one to report.
            List<string> order = new List<string>(h.bases);
            order.Add("squire");
            order.Add("peasant");
            for (int i = 0; i < order.Count; i++)
            {
                // Template takes the first of the keys left that matches a game unit, and falls back
                // to the first unit only when none does. A later key is reached only when a clone
                // fails or has no Entity.
                UnitBlueprint baseTemplate = Template(order.GetRange(i, order.Count - i).ToArray());
                if (baseTemplate == null)
                {
                    continue;
                }
                try
                {
                    u = MC_AssetHandler._instance.CloneAsset(
                        master.GetItemGUID(baseTemplate, AssetType.Unit), AssetType.Unit) as UnitBlueprint;
                }
                catch (Exception e)
                {
                    failure = e;
                    u = null;
                }
                if (u != null && u.Entity != null)
                {
                    break;
                }
                u = null;
            }
            if (u == null)
            {
                if (failure != null)
                {
                    // Only the last error is thrown, and only when no clone succeeded. With no
                    // template at all, null is returned and Ensure does not count a failure.
                    throw failure;
                }
                return null;
            }
            master.SetItemName(u, h.name, AssetType.Unit);
            Dress(u, h);
            MC_SaveLoad._instance.Save(master.GetItemGUID(u, AssetType.Unit), AssetType.Unit, h.name, h.name);
            return u;
        }

        // A cosmetic piece wanted by its saved ID, "{mod}/{id}" after a
        // one-character prefix.
        static GameObject PropById(string key)
        {
            // The prefix character is dropped unread. For "@-1/42", mod is -1 and id is 42. A key
            // with no slash or a non-number part throws.
            string[] p = key.Substring(1).Split('/');
            int mod = int.Parse(p[0], CultureInfo.InvariantCulture);
            int id = int.Parse(p[1], CultureInfo.InvariantCulture);
            foreach (GameObject gameObject in MC_DatabaseMaster._instance.db.CharacterPropList)
            {
                CharacterItem character = gameObject == null ? null : gameObject.GetComponent<CharacterItem>();
                if (character != null && character.Entity != null && character.Entity.GUID.m_modID == mod && character.Entity.GUID.m_ID == id)
                {
                    return gameObject;
                }
            }
            return null;
        }

        // A vanilla cosmetic piece by name, with or without its CP_ prefix;
        // a name with no piece in this game gives null.
        static GameObject Prop(string name)
        {
            // The table is built on the first call and never rebuilt.
            if (propsByName == null)
            {
                propsByName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject gameObject in MC_DatabaseMaster._instance.db.CharacterPropList)
                {
                    if (gameObject == null)
                    {
                        continue;
                    }
                    CharacterItem character = gameObject.GetComponent<CharacterItem>();
                    if (character == null || character.Entity == null || character.Entity.GUID.m_modID > 0 || character.Entity.GUID.m_modID < -2)
                    {
                        continue;
                    }
                    // Names are stored without "(Clone)", case-insensitively. The first piece with
                    // a given name wins.
                    string key = gameObject.name.Replace("(Clone)", "").Trim();
                    if (!propsByName.ContainsKey(key))
                    {
                        propsByName[key] = gameObject;
                    }
                }
            }
            GameObject hit;
            // The plain name is tried first, then the name with CP_ in front.
            if (propsByName.TryGetValue(name, out hit) || propsByName.TryGetValue("CP_" + name, out hit))
            {
                return hit;
            }
            return null;
        }

        // The colour indices of the palette's plain swatches: entries of the
        // first category type whose category names no special finish and
        // whose material does not glow. Worked out once.
        static HashSet<int> Plain()
        {
            // The set is kept even when building it failed. An empty set then makes PaletteIndex
            // consider every swatch for the rest of the session.
            if (plain != null)
            {
                return plain;
            }
            plain = new HashSet<int>();
            StringBuilder report = new StringBuilder();
            try
            {
                foreach (UnitEditorColorPalette.ParentCatagories parent in MC_Compat.ColorPalette.ColorPaletteParentCatagories)
                {
                    foreach (UnitEditorColorPalette.ColorPaletteCatagory category in parent.colorPaletteCatagories)
                    {
                        // The default value is the enum's zero entry. Categories of any other type
                        // contribute nothing.
                        if (category.Cataogry != default(UnitEditorColorPalette.ColorPaletteCatagory.CatagoryType) || category.Colors == null)
                        {
                            continue;
                        }
                        string label = (parent.name + "/" + category.name).ToLowerInvariant();
                        // Matching is by substring on the lowered "parent/category" label. Any
                        // category whose label contains one of these words is skipped whole.
                        bool special = label.Contains("glow") || label.Contains("neon") || label.Contains("emiss") || label.Contains("light")
                            || label.Contains("metal") || label.Contains("shin") || label.Contains("special") || label.Contains("magic")
                            || label.Contains("glass") || label.Contains("gold");
                        int count = 0;
                        foreach (ColorPaletteData entry in category.Colors)
                        {
                            if (!special && !Glows(entry.m_material))
                            {
                                plain.Add(entry.ColorIndex);
                                count++;
                            }
                        }
                        report.Append(label).Append(' ').Append(count).Append('/').Append(category.Colors.Length).Append("; ");
                    }
                }
                MC_Log.Info("UC++ : premade clothing colours use " + plain.Count + " plain swatches (" + report + ")");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("UC++ : palette categories unavailable: " + e.Message);
            }
            return plain;
        }

        // True for a material that shines or glows rather than showing a
        // plain colour.
        static bool Glows(Material m)
        {
            if (m == null)
            {
                // A swatch with no material is treated as plain.
                return false;
            }
            string shader = m.shader != null ? m.shader.name.ToLowerInvariant() : "";
            if (shader.Contains("unlit") || shader.Contains("emiss") || shader.Contains("glow") || shader.Contains("additive") || shader.Contains("particle"))
            {
                return true;
            }
            if (m.IsKeywordEnabled("_EMISSION"))
            {
                return true;
            }
            if (m.HasProperty("_EmissionColor"))
            {
                Color emission = m.GetColor("_EmissionColor");
                // Emission counts when the channel sum exceeds 0.1. For example, (0.05, 0.05,
                // 0.05) sums to 0.15 and glows.
                if (emission.r + emission.g + emission.b > 0.1f)
                {
                    return true;
                }
            }
            // Only a metallic value above 0.5 counts. Exactly 0.5 is plain.
            if (m.HasProperty("_Metallic") && m.GetFloat("_Metallic") > 0.5f)
            {
                return true;
            }
            return false;
        }

        // The palette entry nearest a colour, by a distance weighted for how
        // bright each channel looks; only plain swatches are considered when
        // there are any.
        static int PaletteIndex(Color want)
        {
            ColorPaletteData[] colors = MC_Compat.ColorPalette.Colors;
            HashSet<int> allowed = Plain();
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < colors.Length; i++)
            {
                // The filter applies only when Plain found swatches. An empty set lets every entry
                // through.
                if (allowed.Count > 0 && !allowed.Contains(colors[i].ColorIndex))
                {
                    continue;
                }
                Color c = colors[i].m_color;
                // The weights 0.3, 0.59 and 0.11 make green differences count most and blue least.
                // Wanting (1, 0, 0), a swatch of (0.8, 0.1, 0.1) scores 0.04·0.3 + 0.01·0.59 +
                // 0.01·0.11 = 0.019.
                float distance = (c.r - want.r) * (c.r - want.r) * 0.3f
                    + (c.g - want.g) * (c.g - want.g) * 0.59f
                    + (c.b - want.b) * (c.b - want.b) * 0.11f;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            // The result is a position in Colors, not a ColorIndex. It is -1 when no entry
            // qualified, and on a tie the earlier entry stays.
            return best;
        }
    }
}
