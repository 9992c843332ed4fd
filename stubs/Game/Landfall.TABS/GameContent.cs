// Stand-in for the game (Landfall.TABS): the game's own base content that it loads at start:
// a few plain units (each with a unit base), melee and ranged weapons, a projectile, a prop,
// the unit editor's colour palette and a faction. Load() builds them once (switched-off
// prefabs) and then announces that the unit lists are loaded.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public static class GameContent
    {
        public static readonly List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public static readonly List<GameObject> Weapons = new List<GameObject>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<GameObject> Props = new List<GameObject>();
        public static readonly List<Faction> Factions = new List<Faction>();
        public static UnitEditorColorPalette Palette;

        public static bool Loaded { get; private set; }

        // Raised each time the unit lists (re)load.
        public static event Action UnitListsLoaded;

        // Loads the base content (the first time) and raises UnitListsLoaded.
        public static void Load()
        {
            if (!Loaded)
            {
                Build();
                Loaded = true;
            }
            if (UnitListsLoaded != null) UnitListsLoaded();
        }

        static void Build()
        {
            Palette = ScriptableObject.CreateInstance<UnitEditorColorPalette>();
            Palette.name = "UnitEditorColorPalette";
            Color[] colors = { Color.white, Color.black, Color.red, Color.blue, Color.green, Color.yellow, new Color(0.5f, 0.5f, 0.5f), new Color(0.55f, 0.35f, 0.2f) };
            var swatches = new ColorPaletteData[colors.Length];
            for (int i = 0; i < colors.Length; i++) swatches[i] = new ColorPaletteData { m_color = colors[i], ColorIndex = i };
            Palette.Colors = swatches;
            Palette.ColorPaletteParentCatagories = new[]
            {
                new UnitEditorColorPalette.ParentCatagories
                {
                    name = "Basic",
                    colorPaletteCatagories = new[] { new UnitEditorColorPalette.ColorPaletteCatagory { name = "Colours", Colors = swatches } }
                }
            };

            GameObject arrow = Prefab("Arrow");
            arrow.AddComponent<MoveTransform>().selfImpulse = new Vector3(0f, 0f, 40f);
            arrow.AddComponent<ProjectileHit>().damage = 40f;
            Mesh(arrow, PrimitiveType.Cube, new Vector3(0.05f, 0.05f, 0.7f));
            Projectiles.Add(arrow);

            GameObject sword = Melee("Sword", 1.1f, 1.6f, 60f);
            GameObject spear = Melee("Spear", 2.0f, 2.4f, 50f);
            GameObject club = Melee("Club", 0.7f, 1.2f, 40f);
            GameObject bullet = Prefab("Bullet");
            bullet.AddComponent<MoveTransform>().selfImpulse = new Vector3(0f, 0f, 120f);
            bullet.AddComponent<ProjectileHit>().damage = 90f;
            Mesh(bullet, PrimitiveType.Sphere, new Vector3(0.04f, 0.04f, 0.04f));
            Projectiles.Add(bullet);

            GameObject bow = Ranged("Bow", arrow, 25f, 2f, new Vector3(0.05f, 1.0f, 0.1f));
            GameObject musket = Ranged("Musket", bullet, 35f, 4f, new Vector3(0.06f, 0.06f, 1.3f));
            Ranged("Flintlock Pistol", bullet, 18f, 3f, new Vector3(0.05f, 0.05f, 0.35f));

            GameObject helmet = Prefab("Helmet");
            helmet.AddComponent<CharacterItem>().Entity.Name = "Helmet";
            Mesh(helmet, PrimitiveType.Sphere, new Vector3(0.38f, 0.2f, 0.38f));
            Props.Add(helmet);

            Unit("Peasant", 70f, null, null);
            Unit("Squire", 120f, sword, helmet);
            Unit("Spearman", 100f, spear, null);
            Unit("Clubber", 90f, club, null);
            Unit("Archer", 80f, bow, null);
            Unit("Musketeer", 80f, musket, null);

            Faction f = ScriptableObject.CreateInstance<Faction>();
            f.name = "Medieval";
            f.Entity.Name = "Medieval";
            f.Units = Units.ToArray();
            Factions.Add(f);
        }

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        static void Mesh(GameObject on, PrimitiveType shape, Vector3 size)
        {
            GameObject mesh = GameObject.CreatePrimitive(shape);
            mesh.name = on.name + "_Mesh";
            UnityEngine.Object.DestroyImmediate(mesh.GetComponent<Collider>());
            mesh.transform.SetParent(on.transform, false);
            mesh.transform.localScale = size;
        }

        static GameObject Melee(string name, float length, float reach, float damage)
        {
            GameObject w = Prefab(name);
            w.AddComponent<WeaponItem>().Entity.Name = name;
            w.AddComponent<Holdable>();
            w.AddComponent<MeleeWeapon>().maxRange = reach;
            w.AddComponent<CollisionWeapon>().damage = damage;
            Mesh(w, PrimitiveType.Cube, new Vector3(0.08f, length, 0.08f));
            Weapons.Add(w);
            return w;
        }

        // A ranged weapon: shots of the given projectile leave from a shoot position at its tip.
        static GameObject Ranged(string name, GameObject projectile, float range, float cooldown, Vector3 size)
        {
            GameObject w = Prefab(name);
            w.AddComponent<WeaponItem>().Entity.Name = name;
            w.AddComponent<Holdable>();
            RangeWeapon rw = w.AddComponent<RangeWeapon>();
            rw.ObjectToSpawn = projectile;
            rw.maxRange = range;
            rw.internalCooldown = cooldown;
            Mesh(w, PrimitiveType.Cube, size);
            var tip = new GameObject("ShootPosition");
            tip.transform.SetParent(w.transform, false);
            tip.transform.localPosition = new Vector3(0f, 0f, size.z * 0.5f);
            tip.AddComponent<ShootPosition>();
            Weapons.Add(w);
            return w;
        }

        static void Unit(string name, float health, GameObject weapon, GameObject prop)
        {
            UnitBlueprint bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.name = name;
            bp.Entity.Name = name;
            bp.health = health;
            bp.UnitBase = Prefab("Humanoid");
            bp.RightWeapon = weapon;
            if (prop != null)
            {
                bp.m_props = new[] { prop };
                bp.m_propData = new[] { new PropItemData() };
            }
            Units.Add(bp);
        }
    }
}
