/*
 * Holds a table of named melee weapon definitions, each giving a model name, colours, length, grip
 * and wanted-length figures, hand flags, an optional sound type and a list of stat behaviours.
 * Lookups by weapon name or by model name use dictionaries that are filled on first use. A miss
 * here falls through to the MC_Weapons3 to MC_Weapons7 packs, and the public accessors return
 * fixed defaults when nothing matches. Register adds the "w2" signature behaviour, whose weapon
 * choice list is built from the table. It then turns every entry into a melee preset carrying
 * model and w2 behaviours and lists it under a picker tab. MC_Weapons2Fx holds one-shot effect
 * helpers, and MC_W2Fade fades out and removes the crack lines those helpers create.
 */
using System.Collections.Generic;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    // Anime weapon pack - named weapons, each its own model, stats and signature
    //
    // Each weapon is a model override with its own proportions and grip, the "w2"
    // signature with its own feel, and a tuned attack stack.
    public static class MC_Weapons2
    {
        /// <summary>
        /// One weapon's data, shared as a type with the other packs because their DefByName and
        /// DefByModel results are assigned to it here. Colour strings are comma-separated RGB text
        /// that Register passes into the model behaviour unchanged.
        /// </summary>
        public class Def
        {
            public string Name;
            public string Model;
            public string Desc;
            public string Colour;
            /// <summary>
            /// Used as the colour2 parameter for every entry that does not set its own; no entry in
            /// All overrides it.
            /// </summary>
            public string Colour2 = "0.2,0.2,0.22";
            /// <summary>
            /// Returned by Length, Grip and WantLength for a matching model. Those accessors return
            /// 1, 0.11 and 1.1 instead when the model is unknown.
            /// </summary>
            public float Len, Grip, Want;
            /// <summary>
            /// Fists is read both by weapon name (IsFists) and by model (FistLike); Two feeds
            /// TwoHanded and Sheath feeds Sheathed. Sheath already defaults to false, so the
            /// Rapier's explicit Sheath = false changes nothing.
            /// </summary>
            public bool Fists, Two, Sheath;
            public string Sound;           // none / hum / whine / sizzle
            /// <summary>
            /// Pairs of behaviour key and "name=value" strings, handed as they are to the Preset
            /// constructor in Register.
            /// </summary>
            public KeyValuePair<string, string[]>[] Stats;
        }

        /// <summary>
        /// Short alias so the table entries can call B directly while still building pairs through
        /// MC_MeleePresets.B.
        /// </summary>
        static KeyValuePair<string, string[]> B(string key, params string[] values)
        { return MC_MeleePresets.B(key, values); }

        /// <summary>
        /// An entry's position in this array is its kind number: Register writes "kind=" + i,
        /// KindOfModel returns i and Labels lists entries in the same order. Inserting or
        /// reordering entries therefore changes which weapon a given kind number refers to.
        /// </summary>
        public static readonly Def[] All =
        {
            new Def { Name = "Kusarigama", Model = "Kusarigama", Colour = "0.62,0.52,0.36", Len = 0.9f, Grip = 0.1f, Want = 0.9f,
                Desc = "Sickle on a chain. Every few seconds it hurls the blade out on its chain and drags the enemy in, stunned.",
                Stats = new[] { B("_cooldown","0.9"),B("_damage","70"),B("_range","3.5"),
                    B("crit","chance=15","multiplier=1.8"), B("hitvisual","style=2","colour=0.8,0.85,0.9","size=0.9"),
                    B("trailplus","endColour=0.7,0.7,0.8","widthMultiplier=1","glow=false") } },

            new Def { Name = "Bullwhip", Model = "Bullwhip", Colour = "0.45,0.27,0.14", Len = 2.2f, Grip = 0.06f, Want = 1.6f,
                Desc = "Long reach, cracks like thunder every third swing, and a lash can wrap a leg and trip the enemy.",
                Stats = new[] { B("_cooldown","0.75"),B("_damage","45"),B("_range","6"),
                    B("reach","multiplier=2.4"), B("sweetspot","tipMultiplier=1.6","baseMultiplier=0.5"),
                    B("bleed","damagePerSecond=5","duration=3"), B("hitvisual","style=1","colour=0.9,0.8,0.6","size=0.8") } },

            new Def { Name = "Nunchaku", Model = "Nunchaku", Colour = "0.9,0.75,0.2", Len = 0.8f, Grip = 0.2f, Want = 0.8f,
                Desc = "Fast combo that gets quicker with every hit. Every fourth swing it spins the second stick around the wielder, hitting everyone close.",
                Stats = new[] { B("_cooldown","0.4"),B("_damage","38"),
                    B("combo","steps=5","damagePerStep=10","speedPerStep=15","knockPerStep=10"),
                    B("double","chance=35","delay=0.12"), B("hitvisual","style=4","colour=1,0.9,0.5","size=0.8"),
                    B("impact","hitStop=0.02","shake=0.1") } },

            new Def { Name = "Zweihander", Model = "Zweihander", Colour = "0.85,0.87,0.92", Len = 1.7f, Grip = 0.1f, Want = 1.5f,
                Desc = "Huge two-handed greatsword: slow, wide arcs. Every third swing is a sweeping cut that knocks everyone in front off their feet.",
                Stats = new[] { B("_cooldown","2.3"),B("_damage","230"),
                    B("timing","attackRate=0.85","swingForce=1.6","recoveryPause=0"),
                    B("cleave","radius=3.2","arc=180","damagePercent=65","maxTargets=5","colour=0.95,0.95,1"),
                    B("heavy","every=3","damageMultiplier=1.8","knockback=4","shake=0.5"),
                    B("hitvisual","style=3","colour=1,0.95,0.85","size=1.3"),
                    B("impact","hitStop=0.06","shake=0.4","fovPunch=2") } },

            new Def { Name = "War Halberd", Model = "War Halberd", Colour = "0.7,0.72,0.78", Len = 2.1f, Grip = 0.4f, Want = 2.0f, Two = true,
                Desc = "Pole axe with a spike and a hook. Thrusts forward; every second swing the hook drags the target in and knocks it down, which also pulls riders off their mounts.",
                Stats = new[] { B("_cooldown","1.5"),B("_damage","140"),B("_range","5"),
                    B("reach","multiplier=1.9"), B("lunge","force=8","minDistance=2","maxDistance=6","upward=0.3"),
                    B("sweetspot","tipMultiplier=1.5","baseMultiplier=0.7"),
                    B("hitvisual","style=0","colour=1,1,0.9","size=1") } },

            new Def { Name = "Tonfa Pair", Model = "Tonfa", Colour = "0.9,0.35,0.15", Len = 0.5f, Grip = 0.3f, Want = 0.3f, Fists = true,
                Desc = "A baton in each hand. Blocks and parries; a successful guard readies a counter punch that hits much harder and stuns.",
                Stats = new[] { B("_cooldown","0.4"),B("_damage","42"),
                    B("parry","chance=40","cooldown=1","counter=true","stagger=3"),
                    B("block","chance=35","reductionPercent=50","angle=150","alsoRanged=false"),
                    B("combo","steps=3","damagePerStep=12","speedPerStep=15"),
                    B("hitvisual","style=4","colour=1,0.6,0.3","size=0.8") } },

            new Def { Name = "Fencer's Rapier", Model = "Rapier", Colour = "0.9,0.9,0.95", Len = 1.15f, Grip = 0.08f, Want = 1.1f, Sheath = false,
                Desc = "Quick lunging thrusts that pierce armour. Every hit stacks a bleed (up to five); the fifth stack bursts the wound open.",
                Stats = new[] { B("_cooldown","0.55"),B("_damage","55"),B("_range","3.2"),
                    B("timing","attackRate=1.3","swingForce=1.25","recoveryPause=0"),
                    B("pierce","chance=100"), B("lunge","force=7","minDistance=1.5","maxDistance=5","upward=0"),
                    B("parry","chance=35","cooldown=1.2","counter=true","stagger=3"),
                    B("hitvisual","style=0","colour=1,0.85,0.85","size=0.7") } },

            new Def { Name = "Hunter's Boomerang", Model = "Boomerang", Colour = "0.75,0.5,0.25", Len = 0.7f, Grip = 0.2f, Want = 0.7f,
                Desc = "Thrown at enemies at range. It curves out to the target, cuts it, and swings back, cutting it a second time on the way home.",
                Stats = new[] { B("_cooldown","1"),B("_damage","70"),
                    B("hitvisual","style=2","colour=1,0.8,0.5","size=0.9") } },

            new Def { Name = "Chakram", Model = "Chakram", Colour = "1,0.75,0.2", Len = 0.55f, Grip = 0.2f, Want = 0.5f,
                Desc = "Ring blade. Thrown, it ricochets between up to three enemies and then flies back to the hand.",
                Stats = new[] { B("_cooldown","0.8"),B("_damage","55"),
                    B("hitvisual","style=3","colour=1,0.85,0.3","size=0.9"),
                    B("trailplus","endColour=1,0.6,0.1","widthMultiplier=1.2","glow=true") } },

            new Def { Name = "Bulwark Shield", Model = "Tower Shield", Colour = "0.25,0.45,0.85", Len = 0.9f, Grip = 0.5f, Want = 0.8f,
                Desc = "Tower shield used as a weapon. Blocks hits and stops arrows, shield-bashes after a block, and every third swing slams a cone in front, stunning it.",
                Stats = new[] { B("_cooldown","1.3"),B("_damage","60"),
                    B("block","chance=65","reductionPercent=75","angle=170","alsoRanged=true"),
                    B("g_bash","onBlock=true","onParry=true","cooldown=1.5","radius=2.5","angle=120","force=8","damagePercent=60"),
                    B("charge","minDistance=7","speedMultiplier=2","seconds=1.2","cooldown=8","damagePercent=40","knock=8"),
                    B("hitvisual","style=5","colour=0.5,0.7,1","size=1") } },

            new Def { Name = "Gauntlet Cannon", Model = "Gauntlet Cannon", Colour = "1,0.6,0.2", Len = 0.5f, Grip = 0.4f, Want = 0.3f, Fists = true,
                Desc = "Armoured fist with a cannon in the knuckles. Every third punch fires a blast that explodes on the first enemy it meets.",
                Stats = new[] { B("_cooldown","0.75"),B("_damage","75"),
                    B("knockback","mode=0","force=14"), B("hitvisual","style=7","colour=1,0.6,0.2","size=1.1"),
                    B("impact","hitStop=0.05","shake=0.3","fovPunch=1") } },

            new Def { Name = "Wolf Claws", Model = "Wolf Claws", Colour = "0.85,0.9,1", Len = 0.55f, Grip = 0.15f, Want = 0.3f, Fists = true,
                Desc = "Three blades on each fist. Very fast slashes that leave triple claw marks, bleed, and heal the wielder.",
                Stats = new[] { B("_cooldown","0.32"),B("_damage","30"),
                    B("combo","steps=5","damagePerStep=8","speedPerStep=12"),
                    B("lifesteal","percent=12"), B("bleed","damagePerSecond=5","duration=3"),
                    B("hitvisual","style=1","colour=0.9,0.9,1","size=0.8") } },

            new Def { Name = "Morning Star Flail", Model = "Morning Star", Colour = "0.45,0.45,0.5", Len = 1.0f, Grip = 0.2f, Want = 1.0f,
                Desc = "Spiked ball on a chain. Every second swing it whirls the ball around the wielder, then smashes it down on the nearest enemy, breaking its armour.",
                Stats = new[] { B("_cooldown","1.8"),B("_damage","170"),
                    B("velocity","fullSpeed=14","maxBonusPercent=100"),
                    B("armourbreak","perHit=10","max=50"),
                    B("knockback","mode=0","force=12"),
                    B("hitvisual","style=5","colour=0.9,0.9,0.9","size=1.1"),
                    B("impact","hitStop=0.05","shake=0.35") } },

            new Def { Name = "Reaper's Scythe", Model = "Scythe", Colour = "0.55,0.2,0.85", Len = 1.9f, Grip = 0.35f, Want = 1.9f, Two = true,
                Desc = "Long reaping scythe that cuts everyone around the wielder in a wide sweep. Each kill heals the wielder.",
                Stats = new[] { B("_cooldown","1.6"),B("_damage","120"),B("_range","4"),
                    B("reach","multiplier=1.5"),
                    B("cleave","radius=3.4","arc=270","damagePercent=70","maxTargets=8","colour=0.6,0.2,0.9"),
                    B("hitvisual","style=9","colour=0.6,0.2,0.9","size=1.2") } },

            new Def { Name = "Kanabo", Model = "Kanabo", Colour = "1,0.45,0.15", Len = 1.5f, Grip = 0.12f, Want = 1.5f, Two = true,
                Desc = "Enormous spiked ogre club. Slow, but its heavy hits crack the ground open and throw everyone nearby into the air.",
                Stats = new[] { B("_cooldown","2.6"),B("_damage","260"),B("_knock","320"),
                    B("heavy","every=2","damageMultiplier=1.8","knockback=5","shake=0.7"),
                    B("knockback","mode=0","force=14"),
                    B("hitvisual","style=5","colour=1,0.6,0.3","size=1.5"),
                    B("impact","hitStop=0.09","shake=0.6","fovPunch=3"),
                    B("decal","size=1.4","lasts=12") } },

            new Def { Name = "Energy Blade", Model = "Energy Blade", Colour = "0.3,0.8,1", Len = 1.1f, Grip = 0.1f, Want = 1.1f, Sound = "hum",
                Desc = "Blade of pure light. Cuts and parries cleanly, and deflects incoming arrows and bolts straight back at whoever fired them.",
                Stats = new[] { B("_cooldown","0.6"),B("_damage","85"),
                    B("crit","chance=20","multiplier=2","colour=0.4,0.8,1"),
                    B("parry","chance=35","cooldown=1","counter=true","stagger=3"),
                    B("hitvisual","style=2","colour=0.4,0.85,1","size=1"),
                    B("trailplus","endColour=0.2,0.5,1","widthMultiplier=1.3","glow=true") } },

            new Def { Name = "Spirit Swords", Model = "Spirit Sword", Colour = "0.7,0.9,1", Len = 0.9f, Grip = 0.11f, Want = 0.9f, Sound = "hum",
                Desc = "A sword with four spectral blades circling the wielder. They take turns darting at enemies, cutting through and returning.",
                Stats = new[] { B("_cooldown","0.9"),B("_damage","70"),
                    B("hitvisual","style=2","colour=0.7,0.9,1","size=1"),
                    B("trailplus","endColour=0.4,0.6,1","widthMultiplier=1.2","glow=true") } },

            new Def { Name = "Ice Katana", Model = "Ice Katana", Colour = "0.6,0.9,1", Len = 1.0f, Grip = 0.11f, Want = 1.0f, Sheath = true, Sound = "whine",
                Desc = "Frost katana. Every hit chills the enemy; the third chill in a row freezes it solid, and frozen enemies shatter for triple damage.",
                Stats = new[] { B("_cooldown","0.8"),B("_damage","85"),
                    B("element","element=1","strength=1.2"),
                    B("shatter","multiplier=3"),
                    B("hitvisual","style=8","colour=0.7,0.95,1","size=1.1"),
                    B("trailplus","endColour=0.5,0.8,1","widthMultiplier=1.3","glow=true") } },

            new Def { Name = "Fire Katana", Model = "Fire Katana", Colour = "1,0.45,0.1", Len = 1.0f, Grip = 0.11f, Want = 1.0f, Sheath = true, Sound = "sizzle",
                Desc = "Blazing katana. Hits set the enemy ablaze and leave flames behind, and every third swing throws a crescent of fire. Wield it with the Ice Katana for a Todoroki-style pair.",
                Stats = new[] { B("_cooldown","0.8"),B("_damage","85"),
                    B("element","element=0","strength=1.2"),
                    B("flames","chance=30","radius=1.5","seconds=3","dps=12","colour=1,0.5,0.1"),
                    B("hitvisual","style=7","colour=1,0.5,0.15","size=1.1"),
                    B("trailplus","endColour=1,0.2,0","widthMultiplier=1.3","glow=true") } },
        };

        /// <summary>
        /// Maps a weapon Name to its index in All. If two entries share a name, the later one wins
        /// because the indexer overwrites.
        /// </summary>
        static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
        /// <summary>
        /// Maps a model string to its index in All. Weapon and model names can differ, for example
        /// "Tonfa Pair" uses model "Tonfa".
        /// </summary>
        static readonly Dictionary<string, int> byModel = new Dictionary<string, int>();
        /// <summary>
        /// Set once the two dictionaries are filled, so later Index calls return straight away.
        /// </summary>
        static bool indexed;
        /// <summary>
        /// Every lookup and Register call this first, so no caller has to fill the dictionaries in
        /// a particular order.
        /// </summary>
        static void Index()
        {
            if (indexed) return;
            indexed = true;
            for (int i = 0; i < All.Length; i++)
            {
                byName[All[i].Name] = i;
                byModel[All[i].Model] = i;
            }
        }

        /// <summary>
        /// Finds a definition by model name. It tries this file's table first, then asks
        /// MC_Weapons3, 4, 5, 6 and 7 in that order, and returns the first non-null result.
        /// </summary>
        static Def ByModel(string model)
        {
            Index();
            int i;
            // The null test comes first because Dictionary.TryGetValue throws on a null key. A
            // null model skips the local table but is still passed on to the other packs.
            if (model == null || !byModel.TryGetValue(model, out i))
            {
                Def e = MC_Weapons3.DefByModel(model);
                // If packs 3 to 6 all return null, whatever MC_Weapons7 returns is the final
                // answer, which is null when no pack knows the model.
                if (e == null) { e = MC_Weapons4.DefByModel(model); if (e == null) { e = MC_Weapons5.DefByModel(model); if (e == null) { e = MC_Weapons6.DefByModel(model); if (e == null) return MC_Weapons7.DefByModel(model); } } }
                return e;
            }
            return All[i];
        }
        /// <summary>
        /// Same search order as ByModel, but keyed on the weapon's display name.
        /// </summary>
        static Def ByName(string name)
        {
            Index();
            int i;
            if (name == null || !byName.TryGetValue(name, out i))
            {
                Def e = MC_Weapons3.DefByName(name);
                if (e == null) { e = MC_Weapons4.DefByName(name); if (e == null) { e = MC_Weapons5.DefByName(name); if (e == null) { e = MC_Weapons6.DefByName(name); if (e == null) return MC_Weapons7.DefByName(name); } } }
                return e;
            }
            return All[i];
        }

        /// <summary>
        /// True when any pack, not only this table, defines the name.
        /// </summary>
        public static bool Has(string weaponName) { return ByName(weaponName) != null; }
        /// <summary>
        /// A name no pack knows gives false here and null from ModelOf and Describe.
        /// </summary>
        public static bool IsFists(string weaponName) { Def d = ByName(weaponName); return d != null && d.Fists; }
        public static string ModelOf(string weaponName) { Def d = ByName(weaponName); return d == null ? null : d.Model; }
        public static string Describe(string weaponName) { Def d = ByName(weaponName); return d == null ? null : d.Desc; }

        /// <summary>
        /// Worked case: Length("Bullwhip") gives 2.2, while Length of an unknown model gives 1.
        /// Grip, WantLength, the flags and SoundType fall back the same way, to 0.11, 1.1, false
        /// and null.
        /// </summary>
        public static float Length(string model) { Def d = ByModel(model); return d == null ? 1f : d.Len; }
        public static float Grip(string model) { Def d = ByModel(model); return d == null ? 0.11f : d.Grip; }
        public static bool TwoHanded(string model) { Def d = ByModel(model); return d != null && d.Two; }
        public static bool Sheathed(string model) { Def d = ByModel(model); return d != null && d.Sheath; }
        public static bool FistLike(string model) { Def d = ByModel(model); return d != null && d.Fists; }
        public static string SoundType(string model) { Def d = ByModel(model); return d == null ? null : d.Sound; }
        public static float WantLength(string model) { Def d = ByModel(model); return d == null ? 1.1f : d.Want; }
        /// <summary>
        /// Only searches this file's table, with no fallback to other packs, and returns the index
        /// or -1. For example "Nunchaku" gives 2 and "Tonfa" gives 5, but the weapon name "Tonfa
        /// Pair" gives -1.
        /// </summary>
        public static int KindOfModel(string model) { Index(); int i; return model != null && byModel.TryGetValue(model, out i) ? i : -1; }

        /// <summary>
        /// Builds the option text that follows "Weapon:" in the kind field, with one "Name - Desc"
        /// entry per weapon joined by "/".
        /// </summary>
        static string Labels()
        {
            string[] l = new string[All.Length];
            // Each "/" in a description becomes " or " and each ":" becomes "," so a description
            // cannot add extra separators to the option text. Every Desc must be non-null, or
            // Replace throws.
            for (int i = 0; i < All.Length; i++) l[i] = All[i].Name + " - " + All[i].Desc.Replace("/", " or ").Replace(":", ",");
            return string.Join("/", l);
        }

        /// <summary>
        /// Nothing here guards against a second call, so calling Register again appends the
        /// behaviour, presets, names and tab entries a second time.
        /// </summary>
        public static void Register()
        {
            Index();
            // The kind choice, strength percentage, range and cooldown fields make up the
            // signature's settings. Range and cooldown use 0 to mean the default, as their labels
            // state.
            MC_MeleeKit.Add(MC_MeleeKit.B("w2", "Melee Weapon Signature (kusarigama, whip, boomerang, scythe, spirit swords...)", typeof(MC_Weapon2Move),
                1, new[]
            {
                MC_MeleeKit.F("kind", Fields.UI_FieldType.Choice, "Weapon:" + Labels()),
                MC_MeleeKit.F("power", MC_MeleeKit.Fl, "Signature Strength %"),
                MC_MeleeKit.F("range", MC_MeleeKit.Fl, "Signature Range (m, 0 = default)"),
                MC_MeleeKit.F("cooldown", MC_MeleeKit.Fl, "Signature Cooldown (s, 0 = default)")
            }));

            for (int i = 0; i < All.Length; i++)
            {
                Def d = All[i];
                // The preset takes the weapon's display name and its tuned stat list.
                MC_MeleePresets.Preset p = new MC_MeleePresets.Preset(d.Name, d.Stats);
                // The model string is converted to a numeric index through MC_MeleeModel.Index,
                // and both colours travel as text parameters.
                p.Behaviours.Add(MC_MeleePresets.B("model",
                    "model=" + MC_MeleeModel.Index(d.Model), "colour=" + d.Colour, "colour2=" + d.Colour2, "effects=true"));
                // Links the preset to this table through kind=i, with full strength and default
                // range and cooldown.
                p.Behaviours.Add(MC_MeleePresets.B("w2", "kind=" + i, "power=100", "range=0", "cooldown=0"));
                MC_MeleePresets.All.Add(p);
                // The name is also added to the addon melee name list and placed under the "Anime
                // Weapons" picker tab.
                MC_AddonPresets.MeleeNames.Add(d.Name);
                MC_PickerCategories.AddToTab(AssetType.MeleeWeaponPreset, d.Name, "Anime Weapons");
            }
        }
    }

    // ---------------- Effect library + one-shot animations ----------------
    public static class MC_Weapons2Fx
    {
        // Ground rupture, fan of glowing fissures with hot rings - kanabo
        public static void Crack(Vector3 centre, float radius, Color glow, int count)
        {
            // Everything below is placed relative to the centre snapped to the ground.
            Vector3 g = MC_PFx.Ground(centre);
            // A random starting angle so successive cracks do not line up the same way.
            float spin = Random.value * 360f;
            for (int i = 0; i < count; i++)
            {
                // Fissures are spread evenly and then jittered by up to 14 degrees. With count 6
                // and spin 30 they sit near 30, 90, 150 and so on. A count of 0 skips the loop, so
                // the division never runs.
                float a = (spin + i * 360f / count + Random.Range(-14f, 14f)) * Mathf.Deg2Rad;
                Vector3 d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Horizontal perpendicular to the fissure direction, used for the sideways wobble.
                Vector3 side = new Vector3(-d.z, 0, d.x);
                // Each fissure runs between 0.7 and 1.2 times the radius.
                float len = radius * Random.Range(0.7f, 1.2f);
                LineRenderer lr = MC_Vfx.Line("MC_W2Crack", glow, 0.16f, 7);
                lr.numCornerVertices = 0;
                // Seven points with t running 0, 1/6, up to 1.
                for (int p = 0; p < 7; p++)
                {
                    float t = p / 6f;
                    // The sideways jitter is scaled by t, so the first point stays on the centre
                    // and the wobble grows toward the tip, up to 0.28 on either side.
                    Vector3 pos = g + d * (len * t) + side * (Random.Range(-0.28f, 0.28f) * t);
                    // Each point is snapped to the ground and raised 0.06 so the line sits just
                    // above the surface.
                    pos = MC_PFx.Ground(pos) + Vector3.up * 0.06f;
                    lr.SetPosition(p, pos);
                }
                // The fade component lives on the line's own object, so when it destroys itself
                // after 2.6 s the line goes with it.
                lr.gameObject.AddComponent<MC_W2Fade>().Setup(lr, 2.6f);
            }
            MC_Vfx.Burst(g + Vector3.up * 0.2f, glow, 14, 5f, 0.3f, 0.6f, 1f, radius * 0.3f);
            MC_FxPlus.Shockwave(g, 0.3f, radius, glow, 0.4f);
            // The eruption size is radius / 3 kept within 0.5 to 1.6. A radius of 3 gives 1, a
            // radius of 6 is capped at 1.6 and a radius of 1 is raised to 0.5.
            MC_FxPlus.Eruption(g, glow, Mathf.Clamp(radius / 3f, 0.5f, 1.6f), true);
        }

        // Small bright impact pop
        public static void Spark(Vector3 at, Color c)
        {
            MC_Vfx.Flash(at, c, 4f, 3f, 0.12f);
            MC_FxPlus.Glow(at, Color.white, 0.8f, 0.14f, true);
            MC_FxPlus.Streaks(at, c, 6, 6f, 0.25f, 0.05f, 0f);
        }

        // Three parallel slashes across the target - claws
        public static void ClawMarks(Vector3 at, Vector3 dir, Color c)
        {
            // Only the horizontal part of the direction matters. A near-vertical or zero direction
            // (horizontal length below 0.1) falls back to world forward.
            Vector3 f = new Vector3(dir.x, 0, dir.z);
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            f.Normalize();
            // Horizontal axis across the facing, used to space the three slashes.
            Vector3 side = Vector3.Cross(Vector3.up, f);
            // One shared roll for all three slashes keeps them parallel.
            float roll = Random.Range(-60f, 60f);
            for (int i = -1; i <= 1; i++)
                MC_HeroKits.InkSlash(at + side * (i * 0.16f) + Vector3.up * (i * 0.05f), 1.5f, roll, c, 0.25f);
            MC_FxPlus.Streaks(at, c, 5, 4f, 0.25f, 0.04f, 0f);
        }

        // Flat ring burst around the wielder
        public static void Ring(Vector3 at, Color c, float to, float life)
        {
            // Both parts grow to the same final size. With to = 4 the ring starts at 1 and the
            // ground shockwave starts at 0.8.
            MC_FxRework.Ring(at, Vector3.up, c, to * 0.25f, to, life);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), to * 0.2f, to, c, life);
        }

        /// <summary>
        /// Ice hit burst in a fixed pale blue. A frozen hit gets more particles (16 instead of 7),
        /// a stronger glow and a ground shockwave that a plain chill does not get.
        /// </summary>
        public static void Frost(Vector3 at, bool frozen)
        {
            Color c = new Color(0.65f, 0.92f, 1f);
            MC_Vfx.Burst(at, c, frozen ? 16 : 7, frozen ? 6f : 3f, 0.25f, 0.55f, 0.4f, 0.25f);
            MC_FxPlus.Glow(at, c, frozen ? 2.2f : 1.2f, 0.25f, true);
            if (frozen) MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 2.2f, c, 0.4f);
        }

        /// <summary>
        /// Fire hit burst in a fixed orange, with a warmer glow.
        /// </summary>
        public static void Embers(Vector3 at)
        {
            Color c = new Color(1f, 0.5f, 0.12f);
            MC_Vfx.Burst(at, c, 9, 5f, 0.22f, 0.55f, -0.4f, 0.2f);
            MC_FxPlus.Glow(at, new Color(1f, 0.7f, 0.25f), 1.3f, 0.2f, true);
        }

        // Glowing wisp missile heading at a transform
        public static void Wisp(Vector3 from, Transform to, Color c)
        {
            // The glow piece's follow field is set to the target transform, and the streaks start
            // from the launch point.
            MC_FxPlus.GlowPiece(from, c, 0.9f, 0.5f, true).follow = to;
            MC_FxPlus.Streaks(from, c, 8, 3f, 0.6f, 0.06f, -1f);
        }
    }

    /// <summary>
    /// Fades a line renderer's colour alpha and width over a set time, then destroys the object it
    /// sits on.
    /// </summary>
    public class MC_W2Fade : MonoBehaviour
    {
        LineRenderer lr; float life, age; Color c0;
        public void Setup(LineRenderer line, float seconds)
        {
            // Lifetime is at least 0.1 s. The starting colour is captured here so every frame
            // fades from the original colour, not from an already faded one. If Setup is never
            // called, life stays 0 and the first Update destroys the object.
            lr = line; life = Mathf.Max(0.1f, seconds); c0 = line.startColor;
        }
        void Update()
        {
            age += Time.deltaTime;
            // Also ends early if the line has been destroyed elsewhere.
            if (lr == null || age >= life) { Destroy(gameObject); return; }
            // Alpha falls as 1 - k squared: it is still 0.75 at half life (k = 0.5) and drops
            // fastest near the end.
            float k = age / life, a = 1f - k * k;
            Color c = new Color(c0.r, c0.g, c0.b, c0.a * a);
            lr.startColor = c; lr.endColor = c;
            // Width shrinks linearly from 0.16 down to 0.064 at the end, so it ignores whatever
            // width the line had before the fade started.
            lr.widthMultiplier = 0.16f * (1f - k * 0.6f);
        }
    }
}
