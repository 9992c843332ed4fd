/*
 * Turns a fixed table of eight anime weapon definitions into melee presets and registers a "w4"
 * signature behaviour whose weapon picker covers those eight plus two presets that are expected to
 * exist already. The static constructor fills the table, a lazily built pair of dictionaries looks
 * entries up by name or model, and Register does all the side effects. Register adds the behaviour
 * definition, then one preset per table entry (stats, model behaviour and w4 behaviour), and then
 * appends w4 kinds 8 and 9 to the two named presets. The kind numbers depend on table order and on
 * the picker label order.
 */
using System.Collections.Generic;

namespace GarneNo
{
    /// <summary>Batch 4 theme: famous anime weapons - Kurapika's Judgment Chain, Killua's yo-yos,
    /// the ODM gear blades, the thunder spears, Guts's Dragon Slayer, Excalibur, the Murasame and the
    /// chainsaw arms. Each weapon becomes a melee preset with its model and its own kind of the "w4"
    /// signature behaviour, and is listed in the Anime Weapons tab. The Inverted Spear of Heaven and
    /// Playful Cloud presets get their own signature kinds added as well.</summary>
    public static class MC_Weapons4
    {
        /// <summary>
        /// Weapon table. An entry's position is its w4 kind, so Judgment Chain is kind 0 and
        /// Chainsaw Arms is kind 7. Reordering or inserting entries shifts every kind number and
        /// the picker labels with them.
        /// </summary>
        public static readonly MC_Weapons2.Def[] All;

        /// <summary>
        /// Matched with == against preset names in Upgrade, so the text must equal the existing
        /// preset's name exactly, case included. It also heads the ninth picker label.
        /// </summary>
        public const string InvertedName = "Inverted Spear of Heaven";
        public const string CloudName = "Playful Cloud";

        /// <summary>
        /// Both maps go from a string to a position in All. They are filled only once, by Index.
        /// </summary>
        static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
        static readonly Dictionary<string, int> byModel = new Dictionary<string, int>();
        /// <summary>
        /// Set before the loop in Index, so later calls return at once.
        /// </summary>
        static bool indexed;

        /// <summary>
        /// Forwards to MC_MeleePresets.B so the table below can write stat entries as B(key,
        /// "name=value", ...).
        /// </summary>
        static KeyValuePair<string, string[]> B(string key, params string[] values) { return MC_MeleePresets.B(key, values); }

        /// <summary>
        /// Runs before any static member of this class is used, so All is already filled whenever
        /// Index, DefByName or Register reads it.
        /// </summary>
        static MC_Weapons4()
        {
            All = new MC_Weapons2.Def[]
            {
                new MC_Weapons2.Def
                {
                    // Stats is handed unchanged to the preset built in Register. Colour, Colour2
                    // and Model go into that preset's model behaviour.
                    Name = "Judgment Chain", Model = "Judgment Chain",
                    Colour = "1,0.8,0.25", Colour2 = "0.1,0.1,0.16",
                    Len = 0.6f, Grip = 0.18f, Want = 0.6f,
                    Desc = "Kurapika's chain. A thin dowsing chain swings toward the strongest enemy; every few seconds the Judgment Chain flies out to it and the Chain Jail locks round it: bound, silenced and unable to use its abilities for a while.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "0.7"), B("_damage", "55"), B("reach", "multiplier=1.5"),
                        B("sweetspot", "tipMultiplier=1.4", "baseMultiplier=0.7"),
                        B("hitvisual", "style=3", "colour=1,0.8,0.3", "size=0.9"),
                        B("trailplus", "endColour=0.4,0.6,1", "widthMultiplier=1.2", "glow=true")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "Killua Yo-yos", Model = "Killua Yo-yo",
                    Colour = "0.35,0.65,1", Colour2 = "0.15,0.15,0.2",
                    Len = 0.5f, Grip = 0.88f, Want = 0.5f,
                    Desc = "Heavy steel yo-yos on a string. Hurled at enemies they hit like a hammer and spin round the target. Now and then Killua goes Godspeed: blue lightning crackles over him and he flashes from enemy to enemy, striking each one.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "0.55"), B("_damage", "48"), B("element", "element=2", "strength=0.5"),
                        B("knockback", "mode=0", "force=10"),
                        B("hitvisual", "style=6", "colour=0.4,0.7,1", "size=0.9"),
                        B("trailplus", "endColour=0.7,0.9,1", "widthMultiplier=1.1", "glow=true")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "ODM Gear Blades", Model = "ODM Blade",
                    Colour = "0.75,0.82,0.9", Colour2 = "0.1,0.4,0.25",
                    Len = 0.9f, Grip = 0.12f, Want = 0.9f,
                    Desc = "Omni-directional mobility gear. Fires twin grapple cables into the enemy, reels in with bursts of gas, then lands in a spinning slash that cuts everyone round it. Fast quick cuts the rest of the time.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "0.45"), B("_damage", "50"), B("combo", "steps=4", "damagePerStep=10", "speedPerStep=12"),
                        B("crit", "chance=20", "multiplier=2", "colour=0.8,0.95,1"),
                        B("hitvisual", "style=2", "colour=0.85,0.95,1", "size=0.9"),
                        B("trailplus", "endColour=0.7,0.85,1", "widthMultiplier=1", "glow=false")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "Thunder Spears", Model = "Thunder Spear",
                    Colour = "1,0.5,0.12", Colour2 = "0.2,0.2,0.22",
                    Len = 1.1f, Grip = 0.3f, Want = 1.1f,
                    Desc = "Explosive lances. Thrown at an enemy they stick in it, blink red, and blow up a moment later in a smoky orange blast that hurts everyone close.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "1.1"), B("_damage", "70"), B("reach", "multiplier=1.4"),
                        B("lunge", "force=7", "minDistance=2", "maxDistance=5", "upward=0"),
                        B("hitvisual", "style=7", "colour=1,0.55,0.15", "size=1"),
                        B("trailplus", "endColour=0.4,0.4,0.4", "widthMultiplier=1", "glow=false")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "Dragon Slayer", Model = "Dragon Slayer",
                    Colour = "0.45,0.45,0.5", Colour2 = "0.1,0.08,0.08",
                    Len = 2.1f, Grip = 0.1f, Want = 1.7f, Two = true,
                    Desc = "Guts' slab of iron, too big to be a sword. Very slow, but each swing cleaves everything in a wide arc, throws up a wave of dust and rock, knocks big enemies off balance and showers armour sparks. Every third swing splits the ground in a line.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "3"), B("_damage", "340"),
                        B("timing", "attackRate=0.65", "swingForce=1.8", "recoveryPause=0.1"),
                        B("cleave", "radius=3.8", "arc=200", "damagePercent=75", "maxTargets=8", "colour=0.8,0.75,0.7"),
                        B("heavy", "every=2", "damageMultiplier=1.5", "knockback=7", "shake=0.8"),
                        B("knockback", "mode=0", "force=18"),
                        B("armourbreak", "perHit=12", "max=60"),
                        B("hitvisual", "style=5", "colour=1,0.85,0.6", "size=1.6"),
                        B("impact", "hitStop=0.1", "shake=0.7", "fovPunch=3"),
                        B("decal", "size=1.6", "lasts=14")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "Excalibur", Model = "Excalibur",
                    Colour = "1,0.85,0.35", Colour2 = "0.15,0.35,0.9",
                    Len = 1.3f, Grip = 0.1f, Want = 1.2f, Sound = "hum",
                    Desc = "The sword of promised victory. Every ten seconds or so the wielder raises it: gold light gathers in a column, then Excalibur Morgan fires a huge golden beam that burns everything in a long line.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "0.75"), B("_damage", "95"),
                        B("crit", "chance=15", "multiplier=2", "colour=1,0.9,0.4"),
                        B("cleave", "radius=2.4", "arc=110", "damagePercent=50", "maxTargets=4", "colour=1,0.9,0.5"),
                        B("hitvisual", "style=10", "colour=1,0.9,0.5", "size=1.2"),
                        B("trailplus", "endColour=1,1,0.7", "widthMultiplier=1.5", "glow=true")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "Murasame", Model = "Murasame",
                    Colour = "0.85,0.05,0.15", Colour2 = "0.06,0.04,0.08",
                    Len = 1.15f, Grip = 0.11f, Want = 1.1f,
                    Desc = "The cursed sword. The first cut on an enemy is a death sentence: black veins spread over its body and three seconds later it dies, whatever its health. Only one enemy at a time can be cursed, and the sword needs a few seconds before it curses again.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "0.6"), B("_damage", "35"), B("bleed", "damagePerSecond=4", "duration=3"),
                        B("hitvisual", "style=9", "colour=0.6,0,0.12", "size=1"),
                        B("trailplus", "endColour=0.35,0,0.12", "widthMultiplier=1.2", "glow=true")
                    }
                },
                new MC_Weapons2.Def
                {
                    Name = "Chainsaw Arms", Model = "Chainsaw Arm",
                    Colour = "1,0.45,0.1", Colour2 = "0.12,0.12,0.14",
                    Len = 0.6f, Grip = 0.3f, Want = 0.3f, Fists = true, Sound = "rev",
                    Desc = "Pull the cord and saw blades tear out of both forearms and the head. Very fast shredding hits with sparks, a revving engine and a spray of blood (switch the blood off in the weapon's signature settings), and the wielder heals as it shreds.",
                    Stats = new KeyValuePair<string, string[]>[]
                    {
                        B("_cooldown", "0.3"), B("_damage", "26"), B("combo", "steps=6", "damagePerStep=6", "speedPerStep=10"),
                        B("lifesteal", "percent=5"), B("bleed", "damagePerSecond=6", "duration=3"),
                        B("hitvisual", "style=1", "colour=1,0.35,0.2", "size=0.8")
                    }
                }
            };
        }

        /// <summary>
        /// Builds the lookup maps on first use. With a repeated Name or Model, the indexer
        /// assignment keeps the later position, so the earlier entry could not be found that way.
        /// </summary>
        static void Index()
        {
            if (indexed) return;
            indexed = true;
            for (int i = 0; i < All.Length; i++) { byName[All[i].Name] = i; byModel[All[i].Model] = i; }
        }

        public static MC_Weapons2.Def DefByModel(string model)
        {
            Index();
            // Returns null both for a null model and for one not in the table.
            int i;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return model != null && byModel.TryGetValue(model, out i) ? All[i] : null;
        }

        public static MC_Weapons2.Def DefByName(string name)
        {
            Index();
            int i;
            // Same rule as DefByModel, keyed on Name.
            return name != null && byName.TryGetValue(name, out i) ? All[i] : null;
        }

        /// <summary>
        /// Builds the picker's option text: one "Name - description" label per table entry, then
        /// the two extra presets, all joined with "/". The labels come in the same order as the
        /// kinds, so position 8 is the Inverted Spear and position 9 is Playful Cloud, matching the
        /// kinds passed to Upgrade below.
        /// </summary>
        static string Labels()
        {
            List<string> l = new List<string>();
            // Slashes in a description become " or " and colons become commas, so "/" appears only
            // between labels and ":" only after the "Weapon" prefix. For example, Judgment Chain's
            // "locks round it: bound" becomes "locks round it, bound".
            for (int i = 0; i < All.Length; i++) l.Add(All[i].Name + " - " + All[i].Desc.Replace("/", " or ").Replace(":", ","));
            l.Add(InvertedName + " - Cancels techniques, a hit strips the target's buffs and cracks any domain it stands in, with a grey shatter of glass.");
            l.Add(CloudName + " - Every third swing the three-section staff unfolds and whips out wide with raw force and a ripple of bent air.");
            return string.Join("/", l.ToArray());
        }

        /// <summary>
        /// Appends a w4 behaviour to the first preset in MC_MeleePresets.All with this exact name.
        /// If no preset matches, nothing happens and nothing is reported.
        /// </summary>
        static void Upgrade(string presetName, int kind)
        {
            foreach (MC_MeleePresets.Preset p in MC_MeleePresets.All)
                if (p.Name == presetName)
                {
                    // Uses the same defaults as the new presets: full strength, with range and
                    // cooldown at 0, which the field labels describe as "use default".
                    p.Behaviours.Add(MC_MeleePresets.B("w4", "kind=" + kind, "power=100", "range=0", "cooldown=0", "blood=true"));
                    // Stops after the first match, so a second preset with the same name is left
                    // without the behaviour.
                    return;
                }
        }

        /// <summary>
        /// Not guarded against repeats. A second call adds the behaviour definition again, a second
        /// set of eight presets, names and tab entries, and another w4 behaviour on each upgraded
        /// preset.
        /// </summary>
        public static void Register()
        {
            Index();
            // The "kind" combo box gets its options from Labels(). The other four fields match the
            // parameter names that the presets below write into their w4 behaviour.
            MC_MeleeKit.BDef d = MC_MeleeKit.B("w4", "Anime Weapon Signature (chains, yo-yos, ODM gear, thunder spears, Dragon Slayer, Excalibur, Murasame, chainsaws...)", typeof(MC_Weapon4Move), 1,
                MC_MeleeKit.F("kind", Fields.UI_FieldType.ComboBox, "Weapon:" + Labels()),
                MC_MeleeKit.F("power", MC_MeleeKit.Fl, "Signature Strength %"),
                MC_MeleeKit.F("range", MC_MeleeKit.Fl, "Signature Range (m, 0 = default)"),
                MC_MeleeKit.F("cooldown", MC_MeleeKit.Fl, "Signature Cooldown (s, 0 = default)"),
                MC_MeleeKit.F("blood", MC_MeleeKit.Bo, "Chainsaw: Blood Spray (off = sparks only)"));
            d.Desc = "What makes each anime weapon of this batch special: the Chain Jail, Godspeed yo-yos, ODM grapple and spin, thunder spears, Dragon Slayer quakes, Excalibur Morgan, the Murasame curse and the chainsaw transformation, plus the Inverted Spear's dispel and Playful Cloud's unfolding staff. Pick the weapon; Strength scales it, Range and Cooldown override its defaults.";
            // Added before any preset that uses the w4 key is created.
            MC_MeleeKit.Add(d);
            for (int i = 0; i < All.Length; i++)
            {
                MC_Weapons2.Def wd = All[i];
                MC_MeleePresets.Preset p = new MC_MeleePresets.Preset(wd.Name, wd.Stats);
                // The model is stored as the number returned by MC_MeleeModel.Index for the
                // entry's Model string, not as the name itself.
                p.Behaviours.Add(MC_MeleePresets.B("model", "model=" + MC_MeleeModel.Index(wd.Model), "colour=" + wd.Colour, "colour2=" + wd.Colour2, "effects=true"));
                // kind is the table position i, which keeps this preset paired with its label in
                // the picker.
                p.Behaviours.Add(MC_MeleePresets.B("w4", "kind=" + i, "power=100", "range=0", "cooldown=0", "blood=true"));
                MC_MeleePresets.All.Add(p);
                MC_AddonPresets.MeleeNames.Add(wd.Name);
                // Lists the weapon under the "Anime Weapons" tab in the item picker.
                MC_PickerCategories.AddToTab(AssetType.Item, wd.Name, "Anime Weapons");
            }
            // Runs after the loop and searches the whole preset list. The Inverted Spear and
            // Playful Cloud presets must already be in MC_MeleePresets.All by the time Register
            // runs, or they silently get no signature.
            Upgrade(InvertedName, 8);
            Upgrade(CloudName, 9);
        }
    }
}
