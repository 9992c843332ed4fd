// Stand-in for the game (Landfall.TABS): the game's own base content that it loads at start:
// a few plain units (each with a unit base), melee and ranged weapons, a projectile, props (a helmet
// and blank clothing placeholders), the unit editor's colour palette, a faction, and the battle
// scene's main camera with the possession controller on it. Load() builds them once (switched-off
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

        // The clothing items by name, as blank placeholders (their art is not here).
        static readonly string[] Clothing =
        {
            "Ancient_Sandals_Low", "Ancient_WristGuard002", "ArmBandana001", "Asia_Belt001", "Asia_Belt002",
            "Asia_Belt004", "Asia_Belt005", "Asia_Clothing001", "Asia_dobokpants001", "asia_katanaback_001",
            "Asia_Pants002", "Asia_Pants003", "Asia_Scarf001", "Asia_Shirt001", "Asia_Shoes002",
            "Asia_Shoes003", "Beanie002", "Boots001", "Boots002", "Coat001", "CrazyHair001",
            "Crusader_Knight_Cape", "Crusader_Knight_KneeArmor", "Crusader_Knight_ThighArmor",
            "Crusader_Priest_Gown", "DadHair001", "davinci_hair001", "egyptian_collar001",
            "egyptian_hair001", "ElvisJacket001", "evil_assassin_helmet001", "evil_firebat_hair001",
            "evil_slicey_skull001", "Farmer_Coat001", "Farmer_Halfling_Hair001", "GladiatorSleeve001",
            "Glasses003", "Good_Elephantrider_earrings001", "good_gauntlet_circlet001",
            "good_gauntlet_glove001", "Good_TimeNinjaTorso001", "halloween_candle_neck001",
            "Halloween_swordcaster_hair001", "Halloween_Vampire_Hair001", "HippieHair003", "Hoodie001",
            "Hoodie003", "KarateBandana001", "KarateGiPants001", "KarateGiShirt001", "KarateGiShirt002",
            "legacy_darkpeasant_vest001", "legacy_flagbearer_shoes001", "legacy_jacket001",
            "legacy_shirt001", "legacy_superboxer_hair001", "legacy_superpeasant_hair001",
            "legacy_Thor_hair001", "LongShirt001", "Mask001", "MCHelmet001", "MCHelmet002",
            "Medieval_Cape002", "Medieval_ElbowArmor002_L", "Medieval_ElbowArmor_Both", "Medieval_Pants002",
            "Medieval_ShoulderPad001", "MelonHat001", "misc_choker001", "misc_egyptiancollar002",
            "misc_mask_001", "misc_monsterfoot001", "misc_nightgownpants_001", "MiscSunglasses",
            "neon_Choker002", "ottomanian_scarf001", "Pants003", "Pirate_Belt002", "Pirate_Coat001",
            "Pirate_Hair004", "pirate_Queen_armbands001", "pirate_Queen_skirt001", "Pirate_Shirt004",
            "Pirate_Vest001", "PonyTail001", "raptorrider_hair001", "Renaissance_Leggings001",
            "RockabillyHair001", "RockabillyHair002", "SailorCaptainCap001", "SailorHat001", "Scarf001",
            "Shirt001", "ShirtRolled001", "Shoes001", "Shorts001", "SkeletonMask002", "Sneaker001",
            "Spidermage_coat001", "sporty_headband001", "sporty_wristband001", "SquidHat001", "Suit",
            "SunHat001", "TankTop001", "TornJeans001", "TrackPants001", "TrackSuit001", "Tribal_Hair001",
            "TribalWaist001", "Turban001", "VigilanteBoots001", "Viking_Belt001", "Viking_Boots001",
            "Viking_Cape001", "Viking_ChestArmor001", "Viking_Hair004", "Viking_Helmet005",
            "Viking_Helmet006", "Viking_Pants001", "Viking_ShoulderPelt001", "Viking_Wrist002",
            "Western_ballnchain_pants001", "western_beard001", "western_beard002", "western_beard003",
            "western_hair001", "western_hair003", "WetSuit001", "wilnyl_Gloves001", "wilnyl_hair001",
            "WinterSuit001", "WrestlingOutfit001"
        };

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

            GameObject sword = Melee("Sword", 1.1f, 1.6f, 60f, 40);
            GameObject spear = Melee("Spear", 2.0f, 2.4f, 50f, 30);
            GameObject club = Melee("Club", 0.7f, 1.2f, 40f, 20);
            GameObject bullet = Prefab("Bullet");
            bullet.AddComponent<MoveTransform>().selfImpulse = new Vector3(0f, 0f, 120f);
            bullet.AddComponent<ProjectileHit>().damage = 90f;
            Mesh(bullet, PrimitiveType.Sphere, new Vector3(0.04f, 0.04f, 0.04f));
            Projectiles.Add(bullet);

            GameObject bow = Ranged("Bow", arrow, 25f, 2f, new Vector3(0.05f, 1.0f, 0.1f), 60);
            GameObject musket = Ranged("Musket", bullet, 35f, 4f, new Vector3(0.06f, 0.06f, 1.3f), 120);
            Ranged("Flintlock Pistol", bullet, 18f, 3f, new Vector3(0.05f, 0.05f, 0.35f), 50);

            GameObject helmet = Prefab("Helmet");
            helmet.AddComponent<CharacterItem>().Entity.Name = "Helmet";
            Mesh(helmet, PrimitiveType.Sphere, new Vector3(0.38f, 0.2f, 0.38f));
            Props.Add(helmet);
            foreach (string name in Clothing)
            {
                GameObject prop = Prefab(name);
                prop.AddComponent<CharacterItem>().Entity.Name = name;
                Props.Add(prop);
            }

            Unit("Peasant", 70f, 40, null, null);
            Unit("Squire", 120f, 60, sword, helmet);
            Unit("Spearman", 100f, 60, spear, null);
            Unit("Clubber", 90f, 50, club, null);
            Unit("Archer", 80f, 60, bow, null);
            Unit("Musketeer", 80f, 80, musket, null);

            // The scene's main camera overlooks the field; the player possesses units through it.
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraAbilityPossess>();
            camera.transform.position = new Vector3(0f, 5f, -15f);
            camera.transform.LookAt(Vector3.zero);
            UnityEngine.Object.DontDestroyOnLoad(camera);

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

        static GameObject Melee(string name, float length, float reach, float damage, int cost)
        {
            GameObject w = Prefab(name);
            WeaponItem item = w.AddComponent<WeaponItem>();
            item.Entity.Name = name;
            item.cost = cost;
            w.AddComponent<Holdable>();
            w.AddComponent<MeleeWeapon>().maxRange = reach;
            w.AddComponent<CollisionWeapon>().damage = damage;
            Mesh(w, PrimitiveType.Cube, new Vector3(0.08f, length, 0.08f));
            Weapons.Add(w);
            return w;
        }

        // A ranged weapon: shots of the given projectile leave from a shoot position at its tip.
        static GameObject Ranged(string name, GameObject projectile, float range, float cooldown, Vector3 size, int cost)
        {
            GameObject w = Prefab(name);
            WeaponItem item = w.AddComponent<WeaponItem>();
            item.Entity.Name = name;
            item.cost = cost;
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

        static void Unit(string name, float health, int cost, GameObject weapon, GameObject prop)
        {
            UnitBlueprint bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.name = name;
            bp.Entity.Name = name;
            bp.health = health;
            bp.unitCost = cost;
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
