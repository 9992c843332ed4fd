/*
 * Holds a fixed table of fourteen melee weapon definitions and turns them into presets. Each entry
 * gives a display name, a model name, two colours, size numbers, optional flags, a description and
 * stat blocks. Lookups by name or by model use two dictionaries that are built lazily from the
 * table on first use. Register first adds an editor behaviour, w6, whose kind dropdown lists the
 * table's entries in order. It then builds one preset per entry from the entry's stats plus a
 * model block and a w6 block whose kind is the entry's index, and lists each preset by name.
 */
using System.Collections.Generic;
using GarneNo.Fields;
using UnityEngine;

namespace GarneNo
{
    // Another fourteen anime weapons. Their signature moves live in MC_Weapon6Move.
    public static class MC_Weapons6
    {
        /// <summary>
        /// Short local alias so table rows can write B(key, values); it forwards to
        /// MC_MeleePresets.B and returns the key paired with its value strings.
        /// </summary>
        static KeyValuePair<string, string[]> B(string key, params string[] values) { return MC_MeleePresets.B(key, values); }

        /// <summary>
        /// Order matters here: Register stores each entry's index as its kind and builds the
        /// dropdown in the same order, so inserting or moving an entry changes the kind number that
        /// every later preset stores. Each Stats array opens with _cooldown and _damage as bare
        /// numbers, followed by named blocks written as name=value strings. Colours are
        /// comma-separated numbers. Name and Model can differ: Tomahawks uses model Tomahawk, and
        /// Sword of Kusanagi uses model Kusanagi, which is why there are two lookups.
        /// </summary>
        public static readonly MC_Weapons2.Def[] All = new MC_Weapons2.Def[]
        {
            new MC_Weapons2.Def { Name = "Gravity Hammer", Model = "Gravity Hammer", Colour = "0.55,0.4,1", Colour2 = "0.2,0.2,0.26", Len = 1.8f, Grip = 0.12f, Want = 1.5f, Two = true,
                Desc = "A hammer with a gravity core. Hits shove hard, and every nine seconds or so a slam drags every enemy close in toward the head before it bursts.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "2.4"), B("_damage", "260"),
                    B("knockback", "mode=0", "force=14"),
                    B("cleave", "radius=3", "arc=140", "damagePercent=50", "maxTargets=4"),
                    B("hitvisual", "style=7", "colour=0.6,0.45,1", "size=1.3"),
                    B("trailplus", "endColour=0.35,0.2,0.8", "widthMultiplier=1.3", "glow=true"),
                }},

            new MC_Weapons2.Def { Name = "Vampire Fang", Model = "Vampire Fang", Colour = "0.85,0.08,0.18", Colour2 = "0.12,0.08,0.1", Len = 0.95f, Grip = 0.1f, Want = 0.95f,
                Desc = "A curved scimitar shaped like a fang. It heals the wielder with every hit, and when blood is drawn it goes into a five second Blood Frenzy: much faster attacks.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.55"), B("_damage", "55"),
                    B("lifesteal", "percent=12"),
                    B("bleed", "damagePerSecond=5", "duration=3"),
                    B("hitvisual", "style=9", "colour=0.85,0.05,0.15", "size=1"),
                    B("trailplus", "endColour=0.5,0,0.1", "widthMultiplier=1.1", "glow=true"),
                }},

            new MC_Weapons2.Def { Name = "Thorn Vine Blade", Model = "Thorn Vine Blade", Colour = "0.4,0.85,0.3", Colour2 = "0.3,0.2,0.1", Len = 1.05f, Grip = 0.1f, Want = 1.05f,
                Desc = "A blade of living vine. Hits root the enemy and make it bleed; every ten seconds or so thorns burst out of the ground around the nearest enemies.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.65"), B("_damage", "60"),
                    B("bleed", "damagePerSecond=6", "duration=4"),
                    B("hitvisual", "style=9", "colour=0.4,0.9,0.3", "size=1"),
                    B("trailplus", "endColour=0.2,0.6,0.15", "widthMultiplier=1.1", "glow=true"),
                }},

            new MC_Weapons2.Def { Name = "Frost Axe", Model = "Frost Axe", Colour = "0.6,0.9,1", Colour2 = "0.25,0.18,0.12", Len = 1.25f, Grip = 0.12f, Want = 1.2f,
                Desc = "A heavy axe rimed with ice. Hits chill, and every third hit a cone of frost bursts out of the blade and slows everyone in it.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "1.1"), B("_damage", "120"),
                    B("element", "element=1", "strength=1.1"),
                    B("cleave", "radius=2.4", "arc=100", "damagePercent=50", "maxTargets=3"),
                    B("hitvisual", "style=8", "colour=0.7,0.95,1", "size=1.1"),
                }},

            new MC_Weapons2.Def { Name = "Void Scythe", Model = "Void Scythe", Colour = "0.5,0.2,0.95", Colour2 = "0.06,0.05,0.1", Len = 1.9f, Grip = 0.35f, Want = 1.6f, Two = true,
                Desc = "A scythe that cuts holes in the world. Every ten seconds or so it opens a black hole on the nearest enemy: everything near is dragged in for two seconds, then it bursts.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "1.3"), B("_damage", "125"),
                    B("cleave", "radius=3.2", "arc=160", "damagePercent=60", "maxTargets=5"),
                    B("reach", "multiplier=1.3"),
                    B("hitvisual", "style=9", "colour=0.55,0.2,1", "size=1.1"),
                    B("trailplus", "endColour=0.2,0,0.4", "widthMultiplier=1.2", "glow=true"),
                }},

            new MC_Weapons2.Def { Name = "Pharaoh Khopesh", Model = "Pharaoh Khopesh", Colour = "1,0.8,0.25", Colour2 = "0.15,0.3,0.7", Len = 0.95f, Grip = 0.1f, Want = 0.95f,
                Desc = "A sickle-sword of gold and lapis. Every nine seconds or so a sandstorm swirls round the wielder: enemies in it are slowed, cannot use abilities and are scoured for a few seconds.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.6"), B("_damage", "60"),
                    B("crit", "chance=14", "multiplier=2", "colour=1,0.85,0.4"),
                    B("hitvisual", "style=3", "colour=1,0.85,0.35", "size=1"),
                    B("trailplus", "endColour=0.9,0.6,0.2", "widthMultiplier=1.1", "glow=true"),
                }},

            new MC_Weapons2.Def { Name = "Katar", Model = "Katar", Colour = "0.82,0.84,0.9", Colour2 = "0.35,0.15,0.1", Len = 0.5f, Grip = 0.35f, Want = 0.4f, Fists = true,
                Desc = "A punch dagger. Very fast hits with a high chance to crit, and every six seconds or so the wielder lunges at an enemy and drives the blade in.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.3"), B("_damage", "34"),
                    B("combo", "steps=4", "damagePerStep=6", "speedPerStep=10"),
                    B("crit", "chance=30", "multiplier=2.2", "colour=1,0.9,0.8"),
                    B("hitvisual", "style=3", "colour=1,0.9,0.8", "size=0.8"),
                }},

            new MC_Weapons2.Def { Name = "Tomahawks", Model = "Tomahawk", Colour = "0.7,0.72,0.78", Colour2 = "0.4,0.25,0.12", Len = 0.7f, Grip = 0.25f, Want = 0.65f,
                Desc = "A pair of throwing axes. Fast chops up close, and every five seconds or so a spinning tomahawk is thrown at an enemy that is further away.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.4"), B("_damage", "42"),
                    B("combo", "steps=3", "damagePerStep=8", "speedPerStep=8"),
                    B("hitvisual", "style=3", "colour=1,0.9,0.7", "size=0.9"),
                }},

            new MC_Weapons2.Def { Name = "Naginata", Model = "Naginata", Colour = "0.85,0.87,0.92", Colour2 = "0.3,0.12,0.12", Len = 2f, Grip = 0.3f, Want = 1.8f, Two = true,
                Desc = "A long curved glaive. Great reach, and every third swing is a sweeping arc that cuts everyone around the wielder.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.9"), B("_damage", "95"),
                    B("reach", "multiplier=1.5"),
                    B("cleave", "radius=3.4", "arc=150", "damagePercent=55", "maxTargets=5"),
                    B("hitvisual", "style=3", "colour=1,0.95,0.9", "size=1"),
                }},

            new MC_Weapons2.Def { Name = "Macuahuitl", Model = "Macuahuitl", Colour = "0.12,0.1,0.14", Colour2 = "0.55,0.35,0.15", Len = 1f, Grip = 0.15f, Want = 1f,
                Desc = "A wooden club studded with obsidian. Every hit makes the target bleed, and every fourth hit the glass shards burst out and cut everyone close.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.7"), B("_damage", "75"),
                    B("bleed", "damagePerSecond=7", "duration=4"),
                    B("hitvisual", "style=9", "colour=0.4,0.4,0.5", "size=1"),
                }},

            new MC_Weapons2.Def { Name = "Sai", Model = "Sai", Colour = "0.75,0.78,0.85", Colour2 = "0.15,0.12,0.12", Len = 0.55f, Grip = 0.3f, Want = 0.45f, Fists = true,
                Desc = "Twin forked daggers for catching blades. Now and then a hit on the wielder is caught and turned aside completely, with a counter cut.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.3"), B("_damage", "32"),
                    B("combo", "steps=4", "damagePerStep=5", "speedPerStep=10"),
                    B("hitvisual", "style=3", "colour=1,1,1", "size=0.8"),
                }},

            new MC_Weapons2.Def { Name = "Kris", Model = "Kris", Colour = "0.6,0.9,0.4", Colour2 = "0.2,0.12,0.08", Len = 0.6f, Grip = 0.12f, Want = 0.55f,
                Desc = "A wavy-bladed dagger. Every hit poisons: damage over four seconds that stacks with each new hit.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.35"), B("_damage", "30"),
                    B("combo", "steps=3", "damagePerStep=6", "speedPerStep=10"),
                    B("hitvisual", "style=9", "colour=0.5,0.9,0.3", "size=0.8"),
                }},

            new MC_Weapons2.Def { Name = "Sakabato", Model = "Sakabato", Colour = "0.85,0.86,0.9", Colour2 = "0.12,0.1,0.1", Len = 1f, Grip = 0.1f, Want = 1f,
                Desc = "A reverse-blade sword. Hits knock enemies back, and every eight seconds or so the wielder leaps in with a diving slash that shakes the ground.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.5"), B("_damage", "62"),
                    B("knockback", "mode=0", "force=9"),
                    B("combo", "steps=3", "damagePerStep=10", "speedPerStep=12"),
                    B("hitvisual", "style=3", "colour=1,1,1", "size=1"),
                }},

            new MC_Weapons2.Def { Name = "Sword of Kusanagi", Model = "Kusanagi", Colour = "0.65,0.85,0.45", Colour2 = "0.15,0.1,0.18", Len = 1.2f, Grip = 0.1f, Want = 1.2f,
                Desc = "The snake sword. Every nine seconds or so the blade shoots out far down the line to the target, piercing everything on the way and poisoning it.",
                Stats = new KeyValuePair<string, string[]>[]
                {
                    B("_cooldown", "0.7"), B("_damage", "70"),
                    B("reach", "multiplier=1.3"),
                    B("hitvisual", "style=9", "colour=0.55,0.9,0.4", "size=1"),
                    B("trailplus", "endColour=0.3,0.6,0.2", "widthMultiplier=1.1", "glow=true"),
                }},
        };

        /// <summary>
        /// Maps a display name to its position in All; it is filled only by Index.
        /// </summary>
        static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
        /// <summary>
        /// Maps a model name to its position in All; it is also filled only by Index.
        /// </summary>
        static readonly Dictionary<string, int> byModel = new Dictionary<string, int>();
        /// <summary>
        /// Set before the maps are filled and never reset, so Index builds them only once.
        /// </summary>
        static bool indexed;

        /// <summary>
        /// Builds both maps on the first call; every later call returns at once. Duplicate names or
        /// models do not throw: the later entry's index overwrites the earlier one in the map.
        /// </summary>
        static void Index()
        {
            if (indexed) return;
            indexed = true;
            // Uses indexer assignment rather than Add, which is why a duplicate key replaces the
            // earlier entry instead of raising an error.
            for (int i = 0; i < All.Length; i++) { byName[All[i].Name] = i; byModel[All[i].Model] = i; }
        }

        /// <summary>
        /// Returns null for a null or unknown model instead of throwing. The null test comes first
        /// because Dictionary.TryGetValue throws on a null key. Example: "Tomahawk" finds the
        /// Tomahawks entry, but "Tomahawks" finds nothing here.
        /// </summary>
        public static MC_Weapons2.Def DefByModel(string model) { Index(); int i; return model != null && byModel.TryGetValue(model, out i) ? All[i] : null; }
        /// <summary>
        /// Works like DefByModel but is keyed by display name, so "Tomahawks" finds the entry here
        /// and "Tomahawk" does not.
        /// </summary>
        public static MC_Weapons2.Def DefByName(string name) { Index(); int i; return name != null && byName.TryGetValue(name, out i) ? All[i] : null; }

        /// <summary>
        /// Builds the dropdown option text: one "Name - Desc" item per entry, in table order,
        /// joined with "/".
        /// </summary>
        static string Labels()
        {
            List<string> l = new List<string>();
            // "/" separates the items in the joined string, so any "/" inside a description
            // becomes " or " and cannot split one item into two. Colons become commas, so the only
            // colon left in the field spec is the one after "Weapon". Example: "Blood Frenzy: much
            // faster attacks" becomes "Blood Frenzy, much faster attacks".
            foreach (MC_Weapons2.Def d in All) l.Add(d.Name + " - " + d.Desc.Replace("/", " or ").Replace(":", ","));
            // The item count equals the number of entries in All, and item i describes All[i],
            // which is the same i that Register writes as kind.
            return string.Join("/", l.ToArray());
        }

        /// <summary>
        /// Index runs first so the lookups work from here on. Nothing checks for an earlier call,
        /// so every call adds the behaviour description and all fourteen presets again.
        /// </summary>
        public static void Register()
        {
            Index();
            // The behaviour exposes four fields: a kind dropdown built from Labels, strength as a
            // percentage, and range and cooldown, whose labels say that 0 keeps the default.
            MC_MeleeKit.BDef desc = MC_MeleeKit.B("w6",
                "Weapon Signature, batch 2 (gravity hammer, vampire fang, thorn vine, frost axe, void scythe, khopesh, katar, tomahawks, naginata, macuahuitl, sai, kris, sakabato, kusanagi)",
                typeof(MC_Weapon6Move), 1,
                MC_MeleeKit.F("kind", UI_FieldType.DropDown, "Weapon:" + Labels()),
                MC_MeleeKit.F("power", MC_MeleeKit.Fl, "Signature Strength %"),
                MC_MeleeKit.F("range", MC_MeleeKit.Fl, "Signature Range (m, 0 = default)"),
                MC_MeleeKit.F("cooldown", MC_MeleeKit.Fl, "Signature Cooldown (s, 0 = default)"));
            // The longer description names each signature in the same order as the table, from the
            // gravity slam of the first entry to the snake sword of the last.
            desc.Desc = "What makes each weapon of this batch special: the gravity slam, the blood frenzy, thorns, "
                + "the frost cone, the black hole, the sandstorm, the lunge, the thrown axe, the sweep, the "
                + "glass burst, the parry, the poison, the diving slash and the snake sword.";
            MC_MeleeKit.Add(desc);

            // Builds one preset per table entry, named after that entry.
            for (int i = 0; i < All.Length; i++)
            {
                MC_Weapons2.Def d = All[i];
                // The preset starts from the entry's own stat blocks, and the model and w6 blocks
                // are appended after them.
                MC_MeleePresets.Preset p = new MC_MeleePresets.Preset(d.Name, d.Stats);
                // The model is stored as the number MC_MeleeModel.Index returns for the model
                // name, not as the name itself, together with both colours and effects switched
                // on.
                p.Behaviours.Add(MC_MeleePresets.B("model",
                    "model=" + MC_MeleeModel.Index(d.Model),
                    "colour=" + d.Colour, "colour2=" + d.Colour2, "effects=true"));
                // kind is the loop index i, which ties this preset to the i-th dropdown item.
                // Power 100 means full strength, and range 0 and cooldown 0 leave the defaults in
                // place, as the field labels state.
                p.Behaviours.Add(MC_MeleePresets.B("w6",
                    "kind=" + i, "power=100", "range=0", "cooldown=0"));
                // The preset goes into the shared preset list, its name into the melee name list,
                // and the same name into the "Anime Weapons" tab of the Throwable picker.
                MC_MeleePresets.All.Add(p);
                MC_AddonPresets.MeleeNames.Add(d.Name);
                MC_PickerCategories.AddToTab(AssetType.Throwable, d.Name, "Anime Weapons");
            }
        }
    }
}
