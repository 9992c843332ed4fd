// Stand-in for the core plug-in (garneno.unitcreator): its content database (the game's items plus
// the user's own), cloning, save files, picker tabs and the compatibility helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GarneNo.Database;
using GarneNo.Database.Data;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo.Database.Data
{
    /// <summary>The database's lists, as the editor's pickers show them.</summary>
    public class MC_ContentLists
    {
        public readonly List<GameObject> WeaponList = new List<GameObject>();
        public readonly List<GameObject> ProjectileList = new List<GameObject>();
        public readonly List<GameObject> CharacterPropList = new List<GameObject>();
        public readonly List<IDatabaseEntity> UnitList = new List<IDatabaseEntity>();
    }
}

namespace GarneNo.Database
{
    public class MC_DatabaseMaster
    {
        public static MC_DatabaseMaster _instance;

        /// <summary>The item lists.</summary>
        public MC_ContentLists db = new MC_ContentLists();

        class Entry
        {
            public UnityEngine.Object item;
            public DatabaseID id;
            public string kind;
            public string name;
            public bool own;
        }

        readonly List<Entry> entries = new List<Entry>();
        /// <summary>Own items get ids under this mod id; numbers count up.</summary>
        public const int OwnModId = 1000;
        int nextOwn = 1;
        int nextGame = 1;

        public static MC_DatabaseMaster Ensure()
        {
            if (_instance == null) _instance = new MC_DatabaseMaster();
            return _instance;
        }

        /// <summary>The list an asset type belongs to: unit, weapon, projectile, prop, effect or faction.</summary>
        public static string KindOf(AssetType type)
        {
            string n = type.ToString().ToLowerInvariant();
            if (n.StartsWith("unit") || n == "blueprint" || n == "character") return "unit";
            if (n.Contains("projectile")) return "projectile";
            if (n.StartsWith("weapon") || n.StartsWith("mele") || n == "prefab" || n == "item" || n == "throwable") return "weapon";
            if (n.Contains("prop") || n.Contains("body") || n.Contains("cloth")) return "prop";
            if (n == "status" || n == "fx" || n.StartsWith("effect")) return "effect";
            if (n.StartsWith("faction")) return "faction";
            return n;
        }

        /// <summary>Adds a game item (own = false) or a user item (own = true); keeps the id the item's entity has, else gives one.</summary>
        public DatabaseID AddItem(UnityEngine.Object item, AssetType type, bool own)
        {
            Entry e = Find(item);
            if (e != null) return e.id;
            DatabaseEntity entity = EntityOf(item);
            DatabaseID id = entity != null && (entity.GUID.m_ID != 0 || entity.GUID.m_modID != 0) && !Taken(entity.GUID)
                ? entity.GUID
                : own ? new DatabaseID(OwnModId, nextOwn++) : new DatabaseID(0, nextGame++);
            if (entity != null) entity.GUID = id;
            e = new Entry { item = item, id = id, kind = KindOf(type), own = own, name = entity != null && !string.IsNullOrEmpty(entity.Name) ? entity.Name : item.name };
            entries.Add(e);
            Refresh();
            return id;
        }

        bool Taken(DatabaseID id) { foreach (Entry e in entries) if (e.id.Equals(id)) return true; return false; }

        /// <summary>Rebuilds the lists from the entries (destroyed items drop out).</summary>
        public void Refresh()
        {
            entries.RemoveAll(e => e.item == null);
            var l = new MC_ContentLists();
            foreach (Entry e in entries)
            {
                var go = e.item as GameObject;
                switch (e.kind)
                {
                    case "unit": if (e.item is IDatabaseEntity) l.UnitList.Add((IDatabaseEntity)e.item); break;
                    case "weapon": if (go != null) l.WeaponList.Add(go); break;
                    case "projectile": if (go != null) l.ProjectileList.Add(go); break;
                    case "prop": if (go != null) l.CharacterPropList.Add(go); break;
                }
            }
            db = l;
        }

        public List<GameObject> GetGameObjList(string list)
        {
            string n = (list ?? "").ToLowerInvariant();
            if (n.StartsWith("projectile")) return db.ProjectileList;
            if (n.StartsWith("weapon")) return db.WeaponList;
            if (n.Contains("prop") || n.Contains("cloth")) return db.CharacterPropList;
            return new List<GameObject>();
        }

        Entry Find(object item)
        {
            if (item == null) return null;
            foreach (Entry e in entries) if (ReferenceEquals(e.item, item)) return e;
            return null;
        }

        static DatabaseEntity EntityOf(object item)
        {
            if (item is UnitBlueprint) return ((UnitBlueprint)item).Entity;
            if (item is Faction) return ((Faction)item).Entity;
            var go = item as GameObject;
            if (go != null)
            {
                var w = go.GetComponent<WeaponItem>();
                if (w != null) return w.Entity;
                var c = go.GetComponent<CharacterItem>();
                if (c != null) return c.Entity;
            }
            return null;
        }

        public DatabaseID GetItemGUID(object item, AssetType type)
        {
            Entry e = Find(item);
            if (e != null) return e.id;
            DatabaseEntity entity = EntityOf(item);
            return entity != null ? entity.GUID : default(DatabaseID);
        }

        public UnityEngine.Object GetItemByGUID(DatabaseID id, AssetType type)
        {
            string kind = KindOf(type);
            Entry any = null;
            foreach (Entry e in entries)
            {
                if (!e.id.Equals(id) || e.item == null) continue;
                if (e.kind == kind) return e.item;
                if (any == null) any = e;
            }
            return any != null ? any.item : null;
        }

        /// <summary>An item by its encoded id ("mod:number", see MC_Compat.EncodeID).</summary>
        public UnityEngine.Object GetItemByEncodedId(string encoded, AssetType type)
        {
            DatabaseID id;
            return MC_Compat.TryDecodeID(encoded, out id) ? GetItemByGUID(id, type) : null;
        }

        public UnityEngine.Object GetOwnItemByName(string name, AssetType type)
        {
            string kind = KindOf(type);
            foreach (Entry e in entries) if (e.own && e.kind == kind && e.item != null && e.name == name) return e.item;
            return null;
        }

        /// <summary>A user item of any kind by name.</summary>
        public UnityEngine.Object GetOwnItemByName(string name)
        {
            foreach (Entry e in entries) if (e.own && e.item != null && e.name == name) return e.item;
            return null;
        }

        public UnityEngine.Object GetItemByName(string name, AssetType type)
        {
            string kind = KindOf(type);
            foreach (Entry e in entries) if (e.kind == kind && e.item != null && e.name == name) return e.item;
            return null;
        }

        public object GetItemByIndex(int index, AssetType type)
        {
            string kind = KindOf(type);
            int i = 0;
            foreach (Entry e in entries)
            {
                if (e.kind != kind || e.item == null) continue;
                if (i++ == index) return e.item;
            }
            return null;
        }

        public string GetDisplayNameFromItem(object item, AssetType type)
        {
            Entry e = Find(item);
            if (e != null) return e.name;
            DatabaseEntity entity = EntityOf(item);
            if (entity != null && !string.IsNullOrEmpty(entity.Name)) return entity.Name;
            var o = item as UnityEngine.Object;
            return o != null ? o.name : "";
        }

        public void SetItemName(object item, string name, AssetType type)
        {
            Entry e = Find(item);
            if (e != null) e.name = name;
            DatabaseEntity entity = EntityOf(item);
            if (entity != null) entity.Name = name;
            var o = item as UnityEngine.Object;
            if (o != null) o.name = name;
        }

        public bool IsOwn(object item)
        {
            Entry e = Find(item);
            return e != null && e.own;
        }

        public bool IsGameItem(object item, AssetType type)
        {
            Entry e = Find(item);
            return e != null && !e.own && e.kind == KindOf(type);
        }

        public void RemoveItemFromDatabase(DatabaseID id, AssetType type)
        {
            string kind = KindOf(type);
            entries.RemoveAll(e => e.id.Equals(id) && e.kind == kind);
            Refresh();
        }

        /// <summary>A copy of a GameObject item, added as the user's own.</summary>
        public GameObject CloneItemGameObject(DatabaseID id, AssetType type)
        {
            var source = GetItemByGUID(id, type) as GameObject;
            if (source == null) return null;
            var copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            copy.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(copy);
            AddItem(copy, type, true);
            return copy;
        }

        internal UnityEngine.Object CloneAny(DatabaseID id, AssetType type)
        {
            UnityEngine.Object source = GetItemByGUID(id, type);
            if (source == null) return null;
            if (source is GameObject) return CloneItemGameObject(id, type);
            UnityEngine.Object copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            DatabaseEntity from = EntityOf(source), to = EntityOf(copy);
            if (to != null && from != null && ReferenceEquals(to, from))
            {
                // A shallow copy shares the entity record: give the copy its own.
                if (copy is UnitBlueprint) ((UnitBlueprint)copy).Entity = to = new DatabaseEntity { Name = from.Name, SpriteIcon = from.SpriteIcon };
                else if (copy is Faction) ((Faction)copy).Entity = to = new DatabaseEntity { Name = from.Name, SpriteIcon = from.SpriteIcon };
            }
            if (to != null) to.GUID = default(DatabaseID);
            AddItem(copy, type, true);
            return copy;
        }
    }

    /// <summary>Writes the user's items to save files ("MC_&lt;KIND&gt;_&lt;name&gt;.mc" in MCInit's save folder).</summary>
    public class MC_SaveLoad
    {
        static MC_SaveLoad instance;
        public static MC_SaveLoad _instance { get { return instance ?? (instance = new MC_SaveLoad()); } }

        static string FileOf(AssetType type, string fileName)
        {
            return Path.Combine(MCInit.Ensure().Path_SaveFiles, "MC_" + MC_DatabaseMaster.KindOf(type).ToUpperInvariant() + "_" + fileName + ".mc");
        }

        public void Save(DatabaseID id, AssetType type, string name, string fileName)
        {
            var db = MC_DatabaseMaster.Ensure();
            UnityEngine.Object item = db.GetItemByGUID(id, type);
            var sb = new StringBuilder();
            sb.AppendLine("name=" + name);
            sb.AppendLine("id=" + MC_Compat.EncodeID(id));
            sb.AppendLine("kind=" + MC_DatabaseMaster.KindOf(type));
            var bp = item as UnitBlueprint;
            if (bp != null)
            {
                sb.AppendLine("s:health=" + bp.health.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("s:sizeMultiplier=" + bp.sizeMultiplier.ToString(CultureInfo.InvariantCulture));
                var powers = MC_UnitPowerStore.Get(bp, false);
                if (powers != null)
                    foreach (var kv in powers) sb.AppendLine("p:" + kv.Key + "=" + MC_StableIds.ToSaved(kv.Key, kv.Value).Replace("\n", " "));
            }
            string path = FileOf(type, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        public void DeleteSave(DatabaseID id, AssetType type)
        {
            string dir = MCInit.Ensure().Path_SaveFiles;
            if (!Directory.Exists(dir)) return;
            string want = "id=" + MC_Compat.EncodeID(id);
            foreach (string f in Directory.GetFiles(dir, "MC_" + MC_DatabaseMaster.KindOf(type).ToUpperInvariant() + "_*.mc"))
                if (Array.IndexOf(File.ReadAllLines(f), want) >= 0) File.Delete(f);
        }
    }
}

namespace GarneNo.Assets
{
    /// <summary>Clones database items into new user items.</summary>
    public class MC_AssetHandler
    {
        static MC_AssetHandler instance;
        public static MC_AssetHandler _instance { get { return instance ?? (instance = new MC_AssetHandler()); } }

        public object CloneAsset(DatabaseID id, AssetType type)
        {
            return MC_DatabaseMaster.Ensure().CloneAny(id, type);
        }
    }
}

namespace GarneNo
{
    /// <summary>The core's folders.</summary>
    public class MCInit
    {
        public static MCInit _instance;
        public string Path_ContentRoot, Path_SaveFiles, Path_BackupFiles;

        public static MCInit Ensure()
        {
            if (_instance != null) return _instance;
            string root = BepInEx.Paths.BepInExRootPath;
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "UnitCreator");
            var i = new MCInit { Path_ContentRoot = Path.Combine(Path.Combine(root, "plugins"), "UnitCreator") };
            i.Path_SaveFiles = Path.Combine(i.Path_ContentRoot, "SavedFiles");
            i.Path_BackupFiles = Path.Combine(i.Path_ContentRoot, "Backups");
            Directory.CreateDirectory(i.Path_SaveFiles);
            Directory.CreateDirectory(i.Path_BackupFiles);
            _instance = i;
            return i;
        }
    }

    /// <summary>Extra tabs in the editor's item pickers.</summary>
    public static class MC_PickerCategories
    {
        static readonly Dictionary<string, List<KeyValuePair<string, string>>> tabs = new Dictionary<string, List<KeyValuePair<string, string>>>();

        /// <summary>Lists the named item under a tab of the picker for its kind.</summary>
        public static void AddToTab(AssetType type, string itemName, string tab)
        {
            List<KeyValuePair<string, string>> l;
            if (!tabs.TryGetValue(tab, out l)) tabs[tab] = l = new List<KeyValuePair<string, string>>();
            var e = new KeyValuePair<string, string>(MC_DatabaseMaster.KindOf(type), itemName);
            if (!l.Contains(e)) l.Add(e);
        }
    }

    public static class MC_Compat
    {
        /// <summary>The game's unit editor colour palette (set by the game's editor when it loads).</summary>
        public static UnitEditorColorPalette ColorPalette;

        public static string EncodeID(DatabaseID id)
        {
            return id.m_modID.ToString(CultureInfo.InvariantCulture) + ":" + id.m_ID.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryDecodeID(string text, out DatabaseID id)
        {
            id = default(DatabaseID);
            if (string.IsNullOrEmpty(text)) return false;
            string[] p = text.Split(':');
            int mod, n;
            if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out mod)
                || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return false;
            id = new DatabaseID(mod, n);
            return true;
        }

        /// <summary>The first of the game's own projectiles, the template new projectiles copy.</summary>
        public static GameObject BasicProjectileTemplate()
        {
            var db = MC_DatabaseMaster.Ensure();
            foreach (GameObject p in db.db.ProjectileList)
                if (p != null && !db.IsOwn(p)) return p;
            return null;
        }
    }

    public static class MC_Names
    {
        /// <summary>A display name: no "(Clone)", no underscores, trimmed; the first letter upper-case.</summary>
        public static string Pretty(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string n = name.Replace("(Clone)", "").Replace('_', ' ').Trim();
            while (n.Contains("  ")) n = n.Replace("  ", " ");
            return n.Length > 0 ? char.ToUpperInvariant(n[0]) + n.Substring(1) : n;
        }
    }
}
