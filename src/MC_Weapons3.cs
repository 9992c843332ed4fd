/*
 * Defines a fixed table of fifteen melee weapon definitions and registers them with the melee kit.
 * Register adds one "w3" behaviour group whose weapon dropdown is built from the table. It then
 * turns each definition into a preset that carries its stats, a model behaviour and a w3 behaviour
 * pointing back at its own table index. DefByName and DefByModel find definitions through two
 * dictionaries that Index fills on first use, so lookups do not depend on Register having run.
 */
using System.Collections.Generic;
using GarneNo.Fields;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Weapons3
    {
        /// <summary>
        /// Array order matters: Register writes each definition's position as kind=i, and the
        /// dropdown lists options in the same order. Inserting or reordering entries changes which
        /// weapon an existing kind value selects, so new definitions belong at the end.
        /// </summary>
        public static readonly MC_Weapons2.Def[] All =
        {
            new MC_Weapons2.Def
            {
                // Colour and Colour2 are comma-separated component strings passed to the model
                // behaviour as they are. Stats is a list of a key plus "name=value" strings and
                // becomes the preset's starting behaviours. Desc appears in the dropdown label
                // after Labels rewrites it.
                Name = "Getsuga Zangetsu", Model = "Getsuga Cleaver", Colour = "0.95,0.15,0.1", Colour2 = "0.06,0.04,0.05",
                Len = 1.65f, Grip = 0.13f, Want = 1.5f,
                Desc = "Huge black cleaver with an ember edge. Every third swing hurls Getsuga Tensho, a black and red crescent that cuts everyone in its path and scars the ground.",
                Stats = new[] { B("_cooldown", "1.4"), B("_damage", "150"), B("cleave", "radius=2.6", "arc=110", "damagePercent=50", "maxTargets=4", "colour=0.9,0.1,0.1"), B("heavy", "every=3", "damageMultiplier=1.6", "knockback=4", "shake=0.4"), B("hitvisual", "style=9", "colour=0.9,0.1,0.1", "size=1.3"), B("impact", "hitStop=0.05", "shake=0.3"), B("trailplus", "endColour=0.15,0.02,0.05", "widthMultiplier=1.5", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Senbonzakura", Model = "Senbonzakura", Colour = "1,0.55,0.75",
                Len = 1.05f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "The blade scatters into a swarm of up to two thousand pink petals that fly to the enemy, circle it and shred it, then come back to the hilt and form the blade again.",
                Stats = new[] { B("_cooldown", "0.8"), B("_damage", "80"), B("combo", "steps=3", "damagePerStep=12", "speedPerStep=15"), B("hitvisual", "style=2", "colour=1,0.55,0.75", "size=1"), B("trailplus", "endColour=1,0.75,0.9", "widthMultiplier=1.2", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Water Nichirin Blade", Model = "Water Nichirin", Colour = "0.15,0.7,0.95", Colour2 = "0.04,0.1,0.3",
                Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "Water Breathing. Every third swing is a Water Surface Slash, a wide flat cut with a rolling wave. Every sixth is Constant Flux, a spinning whirl of water ribbons that carries the wielder through the enemy.",
                Stats = new[] { B("_cooldown", "0.7"), B("_damage", "85"), B("combo", "steps=4", "damagePerStep=10", "speedPerStep=15"), B("hitvisual", "style=8", "colour=0.3,0.75,1", "size=1"), B("trailplus", "endColour=0.7,0.95,1", "widthMultiplier=1.4", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Thunder Nichirin Blade", Model = "Thunder Nichirin", Colour = "1,0.85,0.15", Colour2 = "0.15,0.12,0.04",
                Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "Thunderbreathing. When an enemy is at range the wielder vanishes in a frozen frame and appears behind it with the sword already swung (Thunderclap and Flash), leaving a yellow lightning streak that cuts everything on the line.",
                Stats = new[] { B("_cooldown", "0.8"), B("_damage", "80"), B("element", "element=2", "strength=0.7"), B("crit", "chance=20", "multiplier=2", "colour=1,0.9,0.2"), B("hitvisual", "style=6", "colour=1,0.9,0.2", "size=1"), B("trailplus", "endColour=1,1,0.6", "widthMultiplier=1.2", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Wado Ichimonji", Model = "Wado Ichimonji", Colour = "0.35,1,0.55", Colour2 = "0.9,0.92,0.95",
                Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "Zoro's white sword. Onigiri: it dashes through the enemy in a flash, leaving afterimages and green slash arcs, and cuts everything on the way.",
                Stats = new[] { B("_cooldown", "0.7"), B("_damage", "90"), B("crit", "chance=20", "multiplier=2", "colour=0.4,1,0.6"), B("hitvisual", "style=2", "colour=0.4,1,0.6", "size=1"), B("trailplus", "endColour=0.5,1,0.7", "widthMultiplier=1.3", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Sandai Kitetsu", Model = "Sandai Kitetsu", Colour = "0.85,0.1,0.3", Colour2 = "0.06,0.04,0.06",
                Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "The cursed blade that thirsts for blood. Each hit stacks a curse (up to six) that makes the next cuts deeper, and every hit costs the wielder a little health.",
                Stats = new[] { B("_cooldown", "0.7"), B("_damage", "95"), B("bleed", "damagePerSecond=6", "duration=3"), B("hitvisual", "style=9", "colour=0.85,0.1,0.3", "size=1.1"), B("trailplus", "endColour=0.45,0.05,0.2", "widthMultiplier=1.3", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Enma", Model = "Enma", Colour = "0.9,0.1,0.1", Colour2 = "0.05,0.03,0.05",
                Len = 1.05f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "The black blade that drinks haki from its wielder: every swing costs a little health. Every third swing it releases a haki-coated flying slash with red lightning.",
                Stats = new[] { B("_cooldown", "0.9"), B("_damage", "110"), B("pierce", "chance=100"), B("hitvisual", "style=9", "colour=0.8,0.05,0.1", "size=1.1"), B("trailplus", "endColour=0.05,0.0,0.05", "widthMultiplier=1.4", "glow=false") }
            },
            new MC_Weapons2.Def
            {
                Name = "Santoryu Three Swords", Model = "Santoryu Katana", Colour = "0.3,1,0.45", Colour2 = "0.95,0.95,0.98",
                Len = 1f, Grip = 0.11f, Want = 1f, Sheath = true,
                Desc = "Three-sword style: a sword in each hand and a third held in the mouth. Dashes through enemies (Onigiri), every third swing is a triple slash, and every seventh calls the ghost arms of Asura, six extra arms that cut everything around.",
                Stats = new[] { B("_cooldown", "0.6"), B("_damage", "85"), B("combo", "steps=4", "damagePerStep=10", "speedPerStep=15"), B("double", "chance=35", "delay=0.12"), B("hitvisual", "style=3", "colour=0.4,1,0.6", "size=1"), B("trailplus", "endColour=0.4,1,0.6", "widthMultiplier=1.3", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Gum-Gum Gears", Model = "Gear Glove", Colour = "1,0.78,0.62", Colour2 = "0.85,0.15,0.15",
                Len = 0.45f, Grip = 0.25f, Want = 0.3f, Fists = true,
                Desc = "Rubber fists with gears. Gear Second: steam pours off the body and every attack is faster. Gear Third: every fourth punch is a giant swollen fist that slams everyone in front. Below half health, Gear Fifth: white and cartoonish, every hit squashes the enemy and bounces it away.",
                Stats = new[] { B("_cooldown", "0.6"), B("_damage", "60"), B("_range", "4.5"), B("reach", "multiplier=1.6"), B("hitvisual", "style=4", "colour=1,0.85,0.6", "size=1") }
            },
            new MC_Weapons2.Def
            {
                Name = "Samehada", Model = "Samehada", Colour = "0.35,0.65,1", Colour2 = "0.88,0.88,0.84",
                Len = 1.5f, Grip = 0.12f, Want = 1.5f,
                Desc = "The sword that eats chakra. Each hit drains ability energy from the enemy and briefly silences it, sucks blue chakra out of it into the blade, heals the wielder, refills some of its energy and charges its next ability. The scales flex as the blade fills, and a full blade cuts much deeper.",
                Stats = new[] { B("_cooldown", "1.3"), B("_damage", "130"), B("cleave", "radius=2.4", "arc=100", "damagePercent=50", "maxTargets=3", "colour=0.4,0.7,1"), B("hitvisual", "style=8", "colour=0.4,0.7,1", "size=1.2"), B("trailplus", "endColour=0.3,0.5,1", "widthMultiplier=1.4", "glow=true") }
            },
            new MC_Weapons2.Def
            {
                Name = "Kubikiribocho", Model = "Kubikiribocho", Colour = "0.8,0.12,0.12", Colour2 = "0.7,0.72,0.78",
                Len = 1.6f, Grip = 0.12f, Want = 1.5f, Two = true,
                Desc = "Executioner's cleaver. Heavy cuts chip the blade away, and the blood it draws grows it back piece by piece in a mist of red. A whole blade cuts hardest.",
                Stats = new[] { B("_cooldown", "1.9"), B("_damage", "210"), B("heavy", "every=2", "damageMultiplier=1.6", "knockback=5", "shake=0.5"), B("cleave", "radius=3", "arc=130", "damagePercent=60", "maxTargets=5", "colour=0.8,0.1,0.1"), B("lifesteal", "percent=8"), B("hitvisual", "style=5", "colour=0.8,0.1,0.1", "size=1.3"), B("impact", "hitStop=0.07", "shake=0.45") }
            },
            new MC_Weapons2.Def
            {
                Name = "Hiraishin Kunai", Model = "Hiraishin Kunai", Colour = "1,0.85,0.2", Colour2 = "0.15,0.15,0.2",
                Len = 0.45f, Grip = 0.22f, Want = 0.4f,
                Desc = "Minato's marked three-pronged kunai. From range the wielder throws one that sticks in the ground or the enemy with a glowing seal, then vanishes in a yellow flash and appears beside it with a slash (Flying Thunder God).",
                Stats = new[] { B("_cooldown", "0.45"), B("_damage", "50"), B("crit", "chance=25", "multiplier=2", "colour=1,0.9,0.2"), B("double", "chance=40", "delay=0.1"), B("hitvisual", "style=0", "colour=1,0.9,0.3", "size=0.8") }
            },
            new MC_Weapons2.Def
            {
                Name = "Madara's Gunbai", Model = "Gunbai", Colour = "0.75,0.1,0.1", Colour2 = "0.08,0.06,0.08",
                Len = 1.2f, Grip = 0.15f, Want = 1.2f,
                Desc = "War fan. Throws arrows, bolts and spells straight back at whoever fired them, with a ripple in the air. Every third swing is a wind blast: a spiralling gust that blows everyone in front off their feet and turns shots aside.",
                Stats = new[] { B("_cooldown", "1.1"), B("_damage", "90"), B("block", "chance=40", "reductionPercent=50", "angle=160", "alsoRanged=false"), B("knockback", "mode=0", "force=14"), B("hitvisual", "style=5", "colour=0.9,0.9,1", "size=1.1") }
            },
            new MC_Weapons2.Def
            {
                Name = "Dragon Slayer Gauntlets", Model = "Dragon Gauntlets", Colour = "1,0.5,0.1", Colour2 = "0.55,0.08,0.05",
                Len = 0.5f, Grip = 0.3f, Want = 0.3f, Fists = true,
                Desc = "Flaming gauntlets. Punches burn. At range the wielder takes a breath and unleashes Fire Dragon's Roar: a cone of flame with the silhouette of a dragon's head that burns everything in front.",
                Stats = new[] { B("_cooldown", "0.6"), B("_damage", "65"), B("element", "element=0", "strength=0.8"), B("hitvisual", "style=7", "colour=1,0.5,0.1", "size=1.2"), B("impact", "hitStop=0.04", "shake=0.2") }
            },
            new MC_Weapons2.Def
            {
                Name = "Ruyi Jingu Bang", Model = "Ruyi Staff", Colour = "0.8,0.1,0.08", Colour2 = "0.95,0.75,0.25",
                Len = 1.6f, Grip = 0.38f, Want = 1.8f, Two = true,
                Desc = "The monkey king's staff. At range it shoots out to many times its length in a blur, drives through the enemy and rings the air on impact, then snaps back to the hand.",
                Stats = new[] { B("_cooldown", "0.9"), B("_damage", "75"), B("_range", "4.5"), B("reach", "multiplier=1.6"), B("knockback", "mode=0", "force=12"), B("hitvisual", "style=4", "colour=1,0.7,0.3", "size=1") }
            }
        };

        /// <summary>
        /// Forwards to MC_MeleePresets.B so the stat pairs here have the same shape the presets
        /// use; for example B("bleed", "damagePerSecond=6", "duration=3") passes the key "bleed"
        /// and a two-element values array.
        /// </summary>
        static KeyValuePair<string, string[]> B(string key, params string[] values) { return MC_MeleePresets.B(key, values); }

        /// <summary>
        /// Maps each definition's Name to its index in All; only Index fills it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> byName = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Maps each definition's Model to its index in All; Model is also the string handed to
        /// MC_MeleeModel.Index when presets are built.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> byModel = new System.Collections.Generic.Dictionary<string, int>();
        static bool indexed;

        /// <summary>
        /// Builds both maps once. Keys are set through the indexer, so if two definitions shared a
        /// name or model, the later index would replace the earlier one rather than throwing as Add
        /// would.
        /// </summary>
        static void Index()
        {
            if (indexed) return;
            indexed = true;
            for (int i = 0; i < All.Length; i++) { byName[All[i].Name] = i; byModel[All[i].Model] = i; }
        }

        /// <summary>
        /// Returns the definition whose Model matches under the dictionary's default,
        /// case-sensitive string comparison, or null for a null or unknown model.
        /// </summary>
        public static MC_Weapons2.Def DefByModel(string model)
        {
            Index();
            int i;
            // The null check must come first, because TryGetValue throws ArgumentNullException on
            // a null key.
            return model != null && byModel.TryGetValue(model, out i) ? All[i] : null;
        }
        /// <summary>
        /// Works like DefByModel but matches on Name, with the same null and unknown handling; for
        /// example "Enma" returns All[6].
        /// </summary>
        public static MC_Weapons2.Def DefByName(string name)
        {
            Index();
            int i;
            return name != null && byName.TryGetValue(name, out i) ? All[i] : null;
        }

        /// <summary>
        /// Builds the dropdown option text: one "Name - Desc" entry per definition, in array order,
        /// joined with "/", so option i is All[i].
        /// </summary>
        static string Labels()
        {
            var n = new string[All.Length];
            // A slash inside a description would split it into extra options, so each becomes " or
            // ". Colons become commas so they cannot clash with the colon after "Weapon" in the
            // field spec; for example the fan's "wind blast: a spiralling gust" turns into "wind
            // blast, a spiralling gust".
            for (int i = 0; i < All.Length; i++) n[i] = All[i].Name + " - " + All[i].Desc.Replace("/", " or ").Replace(":", ",");
            return string.Join("/", n);
        }

        /// <summary>
        /// The presets, melee names and picker entries for these weapons exist only after this
        /// runs. The behaviour group is added first, then one preset per definition.
        /// </summary>
        public static void Register()
        {
            Index();
            // The w3 group is bound to MC_Weapon3Move and has four fields: kind, a dropdown whose
            // option index is the table index, plus power, range and cooldown floats. The labels
            // treat 0 range or 0 cooldown as the weapon's default.
            var g = MC_MeleeKit.B("w3", "Anime Weapon Signature (Getsuga, Senbonzakura, Nichirin, Zoro, gears, Samehada...)", typeof(MC_Weapon3Move), 1,
                MC_MeleeKit.F("kind", UI_FieldType.Dropdown, "Weapon:" + Labels()), MC_MeleeKit.F("power", MC_MeleeKit.Fl, "Signature Strength %"),
                MC_MeleeKit.F("range", MC_MeleeKit.Fl, "Signature Range (m, 0 = default)"), MC_MeleeKit.F("cooldown", MC_MeleeKit.Fl, "Signature Cooldown (s, 0 = default)"));
            g.Desc = "What makes each anime weapon of the second batch special: flying slashes, the petal swarm, dashes, the Zoro swords, gears, chakra drain, regrowing blades, teleport kunai, reflecting fans, dragon breath and the stretching staff. Pick the weapon; Strength scales it, Range and Cooldown override its defaults.";
            MC_MeleeKit.Add(g);
            for (int i = 0; i < All.Length; i++)
            {
                var w = All[i];
                // Each preset starts from the definition's own stat pairs and is named after the
                // weapon.
                var p = new MC_MeleePresets.Preset(w.Name, w.Stats);
                // The model behaviour gets the index MC_MeleeModel.Index returns for the
                // definition's Model, plus both colours. If Colour2 is null, string concatenation
                // gives "colour2=" with an empty value.
                p.Behaviours.Add(MC_MeleePresets.B("model", "model=" + MC_MeleeModel.Index(w.Model), "colour=" + w.Colour, "colour2=" + w.Colour2, "effects=true"));
                // Links the preset to its signature move by table position, at 100% strength, with
                // range and cooldown at 0 so the weapon's own defaults apply.
                p.Behaviours.Add(MC_MeleePresets.B("w3", "kind=" + i, "power=100", "range=0", "cooldown=0"));
                // The same weapon name goes into the preset list, the melee name list and the
                // "Anime Weapons" tab of the Effects picker, keeping all three in step with All.
                MC_MeleePresets.All.Add(p);
                MC_AddonPresets.MeleeNames.Add(w.Name);
                MC_PickerCategories.AddToTab(AssetType.Effects, w.Name, "Anime Weapons");
            }
        }
    }
}
