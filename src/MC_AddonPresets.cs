/*
 * Adds an addon set of melee weapon presets and projectile presets to the shared preset lists, and
 * answers which model a named weapon is drawn with. Register first installs the melee runtime's
 * freeze test and declares extra behaviour parts in MC_MeleeKit. It then appends melee presets to
 * MC_MeleePresets.All, noting the list's count beforehand so that only the appended presets get a
 * model part, are recorded in MeleeNames and are filed under WeaponTab. After that it runs the
 * Register methods of MC_Weapons2 through MC_Weapons7 and appends projectile presets. The Models
 * table links preset names to a model name and colour; IsFists and ModelOf ask MC_Weapons2 first
 * and fall back to that table.
 */
using System;
using System.Collections.Generic;
using GarneNo.Actions;
using GarneNo.Conditions;

namespace GarneNo
{
    // The addon pack's melee weapons and projectiles, all built from existing behaviours.
    public static class MC_AddonPresets
    {
        /// <summary>
        /// Picker tab name that Register passes to MC_PickerCategories.AddToTab for every melee
        /// preset it appends in its own list below.
        /// </summary>
        public const string WeaponTab = "Anime Weapons";

        /// <summary>
        /// Starts empty and is filled only by Register's loop, in the order the presets were
        /// appended, so reading it before Register has run yields no names.
        /// </summary>
        public static readonly List<string> MeleeNames = new List<string>();

        /// <summary>
        /// Key is the exact preset name (default, case-sensitive string comparison); value.Key is
        /// the model name handed to MC_MeleeModel.Index and value.Value is an "r,g,b" colour in the
        /// 0-1 range. Every melee preset appended in Register has an entry, and many share the
        /// "Fists" model told apart only by colour. The model name can differ from the preset name,
        /// for example "Bankai Blade" is drawn as "Tensa Zangetsu" and "Satori Katana" as "Katana".
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, string>> Models = new Dictionary<string, KeyValuePair<string, string>>
        {
            {"Kamutoke", new KeyValuePair<string, string>("Kamutoke", "0.75,0.85,1")},
            {"Sword of Extermination", new KeyValuePair<string, string>("Sword of Extermination", "1,0.95,0.8")},
            {"Inverted Spear of Heaven", new KeyValuePair<string, string>("Inverted Spear of Heaven", "0.3,0.3,0.35")},
            {"Playful Cloud", new KeyValuePair<string, string>("Playful Cloud", "0.75,0.12,0.08")},
            {"Zangetsu", new KeyValuePair<string, string>("Zangetsu", "0.8,0.82,0.86")},
            {"Power Pole", new KeyValuePair<string, string>("Power Pole", "0.8,0.12,0.08")},
            {"Gon's Fishing Rod", new KeyValuePair<string, string>("Fishing Rod", "0.35,0.55,0.3")},
            {"Bankai Blade", new KeyValuePair<string, string>("Tensa Zangetsu", "0.85,0.05,0.1")},
            {"Starburst Swords", new KeyValuePair<string, string>("Elucidator", "0.1,0.1,0.12")},
            {"Satori Katana", new KeyValuePair<string, string>("Katana", "0.9,0.9,0.95")},
            {"Thermal Katana", new KeyValuePair<string, string>("Thermal Katana", "1,0.45,0.1")},
            {"Electric Katana", new KeyValuePair<string, string>("Electric Katana", "0.4,0.8,1")},
            {"Mantis Blades", new KeyValuePair<string, string>("Mantis Blade", "1,0.25,0.65")},
            {"Sledgehammer", new KeyValuePair<string, string>("Sledgehammer", "0.4,0.4,0.45")},
            {"Baseball Bat", new KeyValuePair<string, string>("Baseball Bat", "0.75,0.58,0.35")},
            {"Monowire", new KeyValuePair<string, string>("Monowire", "1,0.55,0.15")},
            {"Gorilla Knuckles", new KeyValuePair<string, string>("Gorilla Knuckles", "1,0.6,0.2")},
            {"Sukuna's Fists", new KeyValuePair<string, string>("Fists", "0.85,0.08,0.12")},
            {"Full Cowl Fists", new KeyValuePair<string, string>("Fists", "0.4,1,0.5")},
            {"Saiyan Fists", new KeyValuePair<string, string>("Fists", "1,0.85,0.3")},
            {"Black Flash Fists", new KeyValuePair<string, string>("Fists", "0.85,0.05,0.12")},
            {"Divergent Fist", new KeyValuePair<string, string>("Fists", "0.4,0.6,1")},
            {"One Punch", new KeyValuePair<string, string>("Fists", "1,0.95,0.7")},
            {"Gum-Gum Fists", new KeyValuePair<string, string>("Fists", "1,0.8,0.6")},
            {"Gear 5 Fists", new KeyValuePair<string, string>("Fists", "1,1,1")},
            {"Haki Fists", new KeyValuePair<string, string>("Fists", "0.3,0.1,0.45")},
            {"Jajanken", new KeyValuePair<string, string>("Fists", "1,0.85,0.4")},
            {"Godspeed Fists", new KeyValuePair<string, string>("Fists", "0.6,0.85,1")},
            {"Rasengan Palm", new KeyValuePair<string, string>("Fists", "0.4,0.75,1")},
            {"Gentle Fist", new KeyValuePair<string, string>("Fists", "0.85,0.85,1")},
            {"Kaioken Fists", new KeyValuePair<string, string>("Fists", "1,0.15,0.1")},
            {"Detroit Smash", new KeyValuePair<string, string>("Fists", "0.5,1,0.5")},
            {"Explosion Gauntlets", new KeyValuePair<string, string>("Fists", "1,0.6,0.2")},
            {"Ora Ora Fists", new KeyValuePair<string, string>("Fists", "0.6,0.4,1")},
            {"Iron Body", new KeyValuePair<string, string>("Fists", "0.7,0.7,0.75")},
            {"Telekinetic Fists", new KeyValuePair<string, string>("Fists", "0.75,0.85,1")},
            {"Drunken Fist", new KeyValuePair<string, string>("Fists", "1,0.8,0.5")},
            {"Consecutive Normal Punches", new KeyValuePair<string, string>("Fists", "1,0.95,0.7")},
            {"Rage Psychic Fists", new KeyValuePair<string, string>("Fists", "1,0.3,0.3")}
        };

        // Replaces any invisible or model behaviour with the weapon's own model and colour.
        private static void GiveModel(MC_MeleePresets.Preset p)
        {
            KeyValuePair<string, string> model;
            // A preset whose name is not in Models is left exactly as it was, so no model part is
            // added and any invisible part it carries stays in place.
            if (!Models.TryGetValue(p.Name, out model)) return;
            // Both "invisible" and "model" parts are dropped before the new one is added, so a
            // preset ends with a single model part. Because "Telekinetic Fists" and "Rage Psychic
            // Fists" both have Models entries, the invisible part with hide=true written in their
            // presets is removed here.
            p.Behaviours.RemoveAll(delegate (KeyValuePair<string, string[]> b) { return b.Key == "invisible" || b.Key == "model"; });
            // Writes the model as the index MC_MeleeModel.Index returns for the model name, uses
            // the table colour as the first colour, a fixed dark grey as the second and turns
            // effects on; grip, angle and size are not written. For "Thermal Katana" this gives
            // model=Index("Thermal Katana") and colour=1,0.45,0.1.
            p.Behaviours.Add(MC_MeleePresets.B("model", "model=" + MC_MeleeModel.Index(model.Key), "colour=" + model.Value, "colour2=0.2,0.2,0.22", "effects=true"));
        }

        /// <summary>
        /// MC_Weapons2 decides for any name it holds, even when this class also lists it. Otherwise
        /// the result is true only for a Models entry whose model is Fists, Gorilla Knuckles,
        /// Mantis Blade or Monowire. The test looks at the model name, not the preset name, so
        /// "Mantis Blades" is true through its "Mantis Blade" model. "Zangetsu" is false, and a
        /// name found in neither place is false.
        /// </summary>
        public static bool IsFists(string name)
        {
            if (MC_Weapons2.Has(name)) return MC_Weapons2.IsFists(name);
            // Filled by TryGetValue and read only when the lookup succeeds, because the &&
            // short-circuits before model.Key is read.
            KeyValuePair<string, string> model;
            return Models.TryGetValue(name, out model) && (model.Key == "Fists" || model.Key == "Gorilla Knuckles" || model.Key == "Mantis Blade" || model.Key == "Monowire");
        }

        // The model a weapon is drawn with, or null when it has none.
        public static string ModelOf(string name)
        {
            // The same order as IsFists: a name MC_Weapons2 holds is answered there, and this
            // table is only the fallback.
            if (MC_Weapons2.Has(name)) return MC_Weapons2.ModelOf(name);
            KeyValuePair<string, string> model;
            // Returns the model name rather than the preset name, so "Starburst Swords" gives
            // "Elucidator", and every "Fists" entry gives the same string.
            return Models.TryGetValue(name, out model) ? model.Key : null;
        }

        // Adds the addon's behaviour parts, melee presets and projectile presets.
        public static void Register()
        {
            // The melee runtime calls this delegate with a DataHandler to ask whether it is
            // frozen, and the delegate forwards to MC_Freeze.IsFrozen. Assigning it replaces any
            // delegate FrozenCheck held before.
            MC_MeleeRuntime.FrozenCheck = delegate (DataHandler d) { return MC_Freeze.IsFrozen(d); };
            // Read before the AddRange below so the loop at the end covers only the presets
            // appended in this call. For example, if All held 20 presets, the 39 appended here sit
            // at indexes 20 to 58.
            var added = MC_MeleePresets.All.Count;
            // Custom weapon parts used by the presets below.
            MC_MeleeKit.Add(MC_MeleeKit.B("blackflash", "Black Flash (rare black-red crit)", typeof(MC_MeleeBlackFlash), 2,
                MC_MeleeKit.F("chance", MC_MeleeKit.Fl, "Chance %"),
                MC_MeleeKit.F("multiplier", MC_MeleeKit.Fl, "Damage Multiplier"),
                MC_MeleeKit.F("speedSeconds", MC_MeleeKit.Fl, "Speed Rush (s)")));
            // Self-cost part. "Kaioken Fists" sets only percentPerHit=1.5, while "Detroit Smash"
            // sets all three fields: 3 percent of max health per hit, and 30 percent slower
            // attacks for 3 seconds.
            MC_MeleeKit.Add(MC_MeleeKit.B("selfcost", "Costs Its Own Health", typeof(MC_MeleeSelfCost), 2,
                MC_MeleeKit.F("percentPerHit", MC_MeleeKit.Fl, "Health Lost Per Hit (% of max)"),
                MC_MeleeKit.F("slowAttackPercent", MC_MeleeKit.Fl, "Slower Attacks Afterwards %"),
                MC_MeleeKit.F("slowSeconds", MC_MeleeKit.Fl, "For (s)")));
            // Squash part. Among these presets only "Gear 5 Fists" uses it, with bounce=18.
            MC_MeleeKit.Add(MC_MeleeKit.B("squash", "Cartoon Squash (bouncy hits)", typeof(MC_MeleeSquash), 2,
                MC_MeleeKit.F("bounce", MC_MeleeKit.Fl, "Bounce Force")));
            // Flurry part, used by seven presets. "hits" is the only integer field here, and the
            // rest are floats or a colour. Going by the field labels, "Consecutive Normal Punches"
            // (chance=100, hits=15, damagePercent=8) adds 15 extra hits on every attack, each at 8
            // percent of the hit, which is 120 percent of the hit in total.
            MC_MeleeKit.Add(MC_MeleeKit.B("flurry", "Flurry (rush of extra punches)", typeof(MC_MeleeFlurry), 2,
                MC_MeleeKit.F("chance", MC_MeleeKit.Fl, "Chance %"),
                MC_MeleeKit.F("hits", MC_MeleeKit.In, "Extra Hits"),
                MC_MeleeKit.F("damagePercent", MC_MeleeKit.Fl, "Damage % Of Hit Each"),
                MC_MeleeKit.F("finisherKnock", MC_MeleeKit.Fl, "Finisher Knockback"),
                MC_MeleeKit.F("colour", MC_MeleeKit.V3, "Colour R,G,B (0-1)")));
            // Rage part. It is used only by "Rage Psychic Fists", with damagePerStage=35 and
            // knockPerStage=6.
            MC_MeleeKit.Add(MC_MeleeKit.B("ragefists", "Rage Psychic Fists (grow with Mob's rage stage)", typeof(MC_MeleeRageFists), 2,
                MC_MeleeKit.F("damagePerStage", MC_MeleeKit.Fl, "Damage +% Per Rage Stage"),
                MC_MeleeKit.F("knockPerStage", MC_MeleeKit.Fl, "Knockback Per Rage Stage")));
            // Model part. Its dropdown lists MC_MeleeModel.Names joined by "/" after "Model:", and
            // GiveModel fills its model field with MC_MeleeModel.Index of the model name, along
            // with colour, colour2 and effects. The grip, angle and size fields are declared for
            // editing but are not written by GiveModel.
            MC_MeleeKit.Add(MC_MeleeKit.B("model", "Anime Weapon Model (its own look and aura)", typeof(MC_MeleeModel), 3,
                MC_MeleeKit.F("model", Fields.UI_FieldType.Dropdown3, "Model:" + string.Join("/", MC_MeleeModel.Names)),
                MC_MeleeKit.F("colour", MC_MeleeKit.V3, "Colour R,G,B (0-1)"),
                MC_MeleeKit.F("colour2", MC_MeleeKit.V3, "Second Colour R,G,B (0-1)"),
                MC_MeleeKit.F("effects", MC_MeleeKit.Bo, "Aura And Signature Effects"),
                MC_MeleeKit.F("grip", MC_MeleeKit.Fl, "Grip Offset (m, + toward the tip)"),
                MC_MeleeKit.F("angle", MC_MeleeKit.V3, "Turn X,Y,Z (degrees)"),
                MC_MeleeKit.F("size", MC_MeleeKit.Fl, "Size (% of its real length)")));
            // Invisible part. Presets can name it with hide=true, but GiveModel strips it from any
            // preset that has a Models entry, and here that is every melee preset.
            MC_MeleeKit.Add(MC_MeleeKit.B("invisible", "Invisible Weapon (only its effects show)", typeof(MC_MeleeInvisible), 3,
                MC_MeleeKit.F("hide", MC_MeleeKit.Bo, "Hide The Weapon Model")));
            // Each Preset is a name followed by parts written as key plus "field=value" strings.
            // The underscore keys (_cooldown, _damage, _range) sit beside part keys, and other
            // keys such as blackflash, selfcost, squash, flurry, ragefists and invisible match
            // parts declared above in MC_MeleeKit. A field a part declares but a preset omits is
            // not written, as with "Bankai Blade", which has no _cooldown, and the selfcost entry
            // of "Kaioken Fists". Names must match the Models keys exactly, or GiveModel gives
            // that preset no model.
            MC_MeleePresets.All.AddRange(new[]
            {
                new MC_MeleePresets.Preset("Kamutoke",
                    MC_MeleePresets.B("_cooldown", "1"), MC_MeleePresets.B("_damage", "75"), MC_MeleePresets.B("_range", "3.5"),
                    MC_MeleePresets.B("element", "element=2", "strength=1"),
                    MC_MeleePresets.B("chain", "chance=100", "jumps=3", "range=6", "damagePercent=60", "colour=0.75,0.85,1"),
                    MC_MeleePresets.B("hitvisual", "style=14", "colour=0.8,0.9,1", "size=1.3"),
                    MC_MeleePresets.B("impact", "hitStop=0.05", "shake=0.3", "fovPunch=4")),
                new MC_MeleePresets.Preset("Sword of Extermination",
                    MC_MeleePresets.B("_cooldown", "1.1"), MC_MeleePresets.B("_damage", "110"),
                    MC_MeleePresets.B("cleave", "radius=2.6", "arc=120", "damagePercent=60", "maxTargets=4", "colour=1,0.95,0.8"),
                    MC_MeleePresets.B("heavy", "every=3", "damageMultiplier=2.5", "knockback=6", "shake=0.5", "colour=1,0.95,0.8"),
                    MC_MeleePresets.B("slash", "every=4", "speed=28", "range=12", "damagePercent=70", "width=2.2", "onlyAtFullHealth=false", "colour=1,0.97,0.85"),
                    MC_MeleePresets.B("hitvisual", "style=10", "colour=1,0.95,0.8", "size=1.3"),
                    MC_MeleePresets.B("decal", "size=1.4", "lasts=20", "colour=0.3,0.25,0.2", "slashMark=true"),
                    MC_MeleePresets.B("trailplus", "endColour=1,0.9,0.6", "widthMultiplier=1.4", "glow=true")),
                new MC_MeleePresets.Preset("Inverted Spear of Heaven",
                    MC_MeleePresets.B("_cooldown", "0.6"), MC_MeleePresets.B("_damage", "70"),
                    MC_MeleePresets.B("pierce", "chance=100"),
                    MC_MeleePresets.B("crit", "chance=25", "multiplier=2", "colour=0.3,0.3,0.35"),
                    MC_MeleePresets.B("lunge", "force=10", "minDistance=2", "maxDistance=6", "upward=0.5"),
                    MC_MeleePresets.B("hitvisual", "style=15", "colour=0.25,0.25,0.3", "size=1"),
                    MC_MeleePresets.B("trailplus", "endColour=0.2,0.2,0.25", "widthMultiplier=0.8", "glow=false")),
                new MC_MeleePresets.Preset("Playful Cloud",
                    MC_MeleePresets.B("_cooldown", "1.1"), MC_MeleePresets.B("_damage", "95"),
                    MC_MeleePresets.B("heavy", "every=2", "damageMultiplier=2.5", "knockback=8", "shake=0.6", "colour=1,0.5,0.3"),
                    MC_MeleePresets.B("knockback", "mode=0", "force=22"),
                    MC_MeleePresets.B("shockwave", "chance=50", "radius=3", "damagePercent=40", "force=12", "colour=1,0.6,0.4"),
                    MC_MeleePresets.B("earthshatter", "chance=30", "radius=3", "damagePercent=50", "launch=8"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=1,0.5,0.3", "size=1.3")),
                new MC_MeleePresets.Preset("Zangetsu",
                    MC_MeleePresets.B("_cooldown", "1"), MC_MeleePresets.B("_damage", "100"),
                    MC_MeleePresets.B("cleave", "radius=2.4", "arc=100", "damagePercent=50", "maxTargets=3", "colour=0.3,0.05,0.1"),
                    MC_MeleePresets.B("slash", "every=3", "speed=32", "range=16", "damagePercent=80", "width=2.6", "onlyAtFullHealth=false", "colour=0.85,0.85,1"),
                    MC_MeleePresets.B("hitvisual", "style=9", "colour=0.3,0.05,0.1", "size=1.3"),
                    MC_MeleePresets.B("trailplus", "endColour=0.6,0.75,1", "widthMultiplier=1.5", "glow=true")),
                new MC_MeleePresets.Preset("Power Pole",
                    MC_MeleePresets.B("_cooldown", "0.9"), MC_MeleePresets.B("_damage", "70"), MC_MeleePresets.B("_range", "4.5"),
                    MC_MeleePresets.B("reach", "multiplier=1.8"),
                    MC_MeleePresets.B("stretch", "every=4", "multiplier=3.5", "holdSeconds=0.35"),
                    MC_MeleePresets.B("knockback", "mode=0", "force=12"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.6,0.25", "size=1")),
                new MC_MeleePresets.Preset("Gon's Fishing Rod",
                    MC_MeleePresets.B("_cooldown", "1"), MC_MeleePresets.B("_damage", "45"), MC_MeleePresets.B("_range", "6"),
                    MC_MeleePresets.B("reach", "multiplier=2.6"),
                    MC_MeleePresets.B("stretch", "every=3", "multiplier=2.5", "holdSeconds=0.5"),
                    MC_MeleePresets.B("knockback", "mode=3", "force=10"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.85,0.4", "size=0.8")),
                new MC_MeleePresets.Preset("Sukuna's Fists",
                    MC_MeleePresets.B("_cooldown", "0.5"), MC_MeleePresets.B("_damage", "65"),
                    MC_MeleePresets.B("blackflash", "chance=10", "multiplier=2.5", "speedSeconds=4"),
                    MC_MeleePresets.B("bleed", "damagePerSecond=8", "duration=3"),
                    MC_MeleePresets.B("combo", "steps=3", "damagePerStep=10", "speedPerStep=15"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=0.85,0.08,0.12", "size=1")),
                new MC_MeleePresets.Preset("Full Cowl Fists",
                    MC_MeleePresets.B("_cooldown", "0.55"), MC_MeleePresets.B("_damage", "60"),
                    MC_MeleePresets.B("flurry", "chance=20", "hits=6", "damagePercent=15", "finisherKnock=14", "colour=0.4,1,0.5"),
                    MC_MeleePresets.B("element", "element=2", "strength=0.4"),
                    MC_MeleePresets.B("hitvisual", "style=6", "colour=0.4,1,0.5", "size=1")),
                new MC_MeleePresets.Preset("Saiyan Fists",
                    MC_MeleePresets.B("_cooldown", "0.5"), MC_MeleePresets.B("_damage", "60"),
                    MC_MeleePresets.B("flurry", "chance=30", "hits=8", "damagePercent=12", "finisherKnock=16", "colour=1,0.85,0.3"),
                    MC_MeleePresets.B("combo", "steps=4", "damagePerStep=10", "speedPerStep=15"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=1,0.85,0.3", "size=1.1")),
                new MC_MeleePresets.Preset("Black Flash Fists",
                    MC_MeleePresets.B("_cooldown", "0.5"), MC_MeleePresets.B("_damage", "55"),
                    MC_MeleePresets.B("blackflash", "chance=8", "multiplier=2.5", "speedSeconds=4"),
                    MC_MeleePresets.B("combo", "steps=3", "damagePerStep=10", "speedPerStep=15"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=0.15,0.05,0.1", "size=0.9"),
                    MC_MeleePresets.B("impact", "hitStop=0.03", "shake=0.15")),
                new MC_MeleePresets.Preset("Divergent Fist",
                    MC_MeleePresets.B("_cooldown", "0.55"), MC_MeleePresets.B("_damage", "50"),
                    MC_MeleePresets.B("echo", "delay=0.3", "damagePercent=70", "colour=0.4,0.6,1"),
                    MC_MeleePresets.B("blackflash", "chance=4", "multiplier=2.5", "speedSeconds=3"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=0.5,0.7,1", "size=0.9")),
                new MC_MeleePresets.Preset("One Punch",
                    MC_MeleePresets.B("_cooldown", "2.5"), MC_MeleePresets.B("_damage", "150"),
                    MC_MeleePresets.B("chargeup", "chargeSeconds=3", "maxMultiplier=2", "colour=1,0.95,0.7"),
                    MC_MeleePresets.B("timing", "attackRate=0.7", "swingForce=1", "recoveryPause=0"),
                    MC_MeleePresets.B("launch", "force=45"),
                    MC_MeleePresets.B("shockwave", "chance=100", "radius=3", "damagePercent=40", "force=14", "colour=1,1,0.9"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=1,0.95,0.8", "size=1.5"),
                    MC_MeleePresets.B("impact", "hitStop=0.12", "shake=0.8", "fovPunch=4")),
                new MC_MeleePresets.Preset("Gum-Gum Fists",
                    MC_MeleePresets.B("_cooldown", "0.7"), MC_MeleePresets.B("_damage", "55"), MC_MeleePresets.B("_range", "4.5"),
                    MC_MeleePresets.B("reach", "multiplier=1.6"),
                    MC_MeleePresets.B("stretch", "every=3", "multiplier=2.2", "holdSeconds=0.45"),
                    MC_MeleePresets.B("flurry", "chance=25", "hits=10", "damagePercent=12", "finisherKnock=12", "colour=1,0.8,0.6"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.85,0.6", "size=1")),
                new MC_MeleePresets.Preset("Gear 5 Fists",
                    MC_MeleePresets.B("_cooldown", "0.8"), MC_MeleePresets.B("_damage", "70"), MC_MeleePresets.B("_range", "4"),
                    MC_MeleePresets.B("reach", "multiplier=2"),
                    MC_MeleePresets.B("squash", "bounce=18"),
                    MC_MeleePresets.B("hitvisual", "style=16", "colour=1,1,1", "size=1.4"),
                    MC_MeleePresets.B("glow", "colour=1,1,1", "intensity=1.5", "range=3", "pulseSpeed=3")),
                new MC_MeleePresets.Preset("Haki Fists",
                    MC_MeleePresets.B("_cooldown", "0.6"), MC_MeleePresets.B("_damage", "70"),
                    MC_MeleePresets.B("pierce", "chance=100"),
                    MC_MeleePresets.B("shieldbreak", "multiplier=2", "disarmChance=20"),
                    MC_MeleePresets.B("hitvisual", "style=9", "colour=0.15,0.05,0.2", "size=1.1"),
                    MC_MeleePresets.B("glow", "colour=0.2,0.05,0.3", "intensity=1", "range=2", "pulseSpeed=1")),
                new MC_MeleePresets.Preset("Jajanken",
                    MC_MeleePresets.B("_cooldown", "0.8"), MC_MeleePresets.B("_damage", "70"),
                    MC_MeleePresets.B("heavy", "every=3", "damageMultiplier=3", "knockback=4", "shake=0.5", "colour=1,0.85,0.4"),
                    MC_MeleePresets.B("slash", "every=5", "speed=24", "range=10", "damagePercent=80", "width=1.6", "onlyAtFullHealth=false", "colour=1,0.9,0.5"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.9,0.5", "size=1.1")),
                new MC_MeleePresets.Preset("Godspeed Fists",
                    MC_MeleePresets.B("_cooldown", "0.4"), MC_MeleePresets.B("_damage", "45"),
                    MC_MeleePresets.B("element", "element=2", "strength=0.6"),
                    MC_MeleePresets.B("stun", "duration=0.4"),
                    MC_MeleePresets.B("chain", "chance=100", "jumps=1", "range=5", "damagePercent=60", "colour=0.6,0.8,1"),
                    MC_MeleePresets.B("hitvisual", "style=6", "colour=0.6,0.85,1", "size=1"),
                    MC_MeleePresets.B("glow", "colour=0.6,0.85,1", "intensity=2", "range=3", "pulseSpeed=5")),
                new MC_MeleePresets.Preset("Rasengan Palm",
                    MC_MeleePresets.B("_cooldown", "1.4"), MC_MeleePresets.B("_damage", "80"),
                    MC_MeleePresets.B("flurry", "chance=100", "hits=6", "damagePercent=12", "finisherKnock=16", "colour=0.4,0.75,1"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=0.4,0.75,1", "size=1.2"),
                    MC_MeleePresets.B("glow", "colour=0.4,0.75,1", "intensity=2", "range=2.5", "pulseSpeed=6")),
                new MC_MeleePresets.Preset("Gentle Fist",
                    MC_MeleePresets.B("_cooldown", "0.5"), MC_MeleePresets.B("_damage", "40"),
                    MC_MeleePresets.B("silence", "duration=3"),
                    MC_MeleePresets.B("weaken", "attackPercent=30", "duration=4"),
                    MC_MeleePresets.B("hitvisual", "style=10", "colour=0.85,0.85,1", "size=0.8")),
                new MC_MeleePresets.Preset("Kaioken Fists",
                    MC_MeleePresets.B("_cooldown", "0.6"), MC_MeleePresets.B("_damage", "60"),
                    MC_MeleePresets.B("form", "trigger=2", "healthBelow=50", "hitsNeeded=8", "seconds=10", "damageMultiplier=1.6", "speedPercent=50", "weaponScale=1", "colour=1,0.15,0.1", "once=false"),
                    MC_MeleePresets.B("momentum", "speedPerHit=10", "maxStacks=10", "decayAfter=3"),
                    MC_MeleePresets.B("selfcost", "percentPerHit=1.5"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.2,0.15", "size=1"),
                    MC_MeleePresets.B("glow", "colour=1,0.15,0.1", "intensity=2", "range=3", "pulseSpeed=4")),
                new MC_MeleePresets.Preset("Detroit Smash",
                    MC_MeleePresets.B("_cooldown", "2.5"), MC_MeleePresets.B("_damage", "200"),
                    MC_MeleePresets.B("shockwave", "chance=100", "radius=4", "damagePercent=50", "force=16", "colour=0.5,1,0.5"),
                    MC_MeleePresets.B("selfcost", "percentPerHit=3", "slowAttackPercent=30", "slowSeconds=3"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=0.6,1,0.6", "size=1.5"),
                    MC_MeleePresets.B("impact", "hitStop=0.1", "shake=0.6", "fovPunch=3")),
                new MC_MeleePresets.Preset("Explosion Gauntlets",
                    MC_MeleePresets.B("_cooldown", "0.8"), MC_MeleePresets.B("_damage", "60"),
                    MC_MeleePresets.B("element", "element=0", "strength=1"),
                    MC_MeleePresets.B("explode", "damage=40", "radius=2", "force=300", "fxScale=0.6"),
                    MC_MeleePresets.B("heavy", "every=5", "damageMultiplier=3", "knockback=6", "shake=0.6", "colour=1,0.6,0.2"),
                    MC_MeleePresets.B("hitvisual", "style=7", "colour=1,0.6,0.2", "size=1.2")),
                new MC_MeleePresets.Preset("Ora Ora Fists",
                    MC_MeleePresets.B("_cooldown", "0.6"), MC_MeleePresets.B("_damage", "55"),
                    MC_MeleePresets.B("finisher", "hitsNeeded=6", "window=2.5", "style=0", "damageMultiplier=2.5", "colour=0.6,0.4,1"),
                    MC_MeleePresets.B("flurry", "chance=35", "hits=12", "damagePercent=12", "finisherKnock=14", "colour=0.6,0.4,1"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=0.6,0.4,1", "size=1")),
                new MC_MeleePresets.Preset("Iron Body",
                    MC_MeleePresets.B("_cooldown", "1"), MC_MeleePresets.B("_damage", "80"),
                    MC_MeleePresets.B("timing", "attackRate=0.8", "swingForce=1.2", "recoveryPause=0"),
                    MC_MeleePresets.B("block", "chance=40", "reductionPercent=60", "angle=180", "alsoRanged=true"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=0.7,0.7,0.75", "size=1")),
                new MC_MeleePresets.Preset("Telekinetic Fists",
                    MC_MeleePresets.B("_cooldown", "0.9"), MC_MeleePresets.B("_damage", "60"), MC_MeleePresets.B("_range", "6"),
                    MC_MeleePresets.B("reach", "multiplier=3"),
                    MC_MeleePresets.B("invisible", "hide=true"),
                    MC_MeleePresets.B("knockback", "mode=0", "force=14"),
                    MC_MeleePresets.B("hitvisual", "style=16", "colour=0.75,0.85,1", "size=1.1")),
                new MC_MeleePresets.Preset("Drunken Fist",
                    MC_MeleePresets.B("_cooldown", "0.7"), MC_MeleePresets.B("_damage", "55"),
                    MC_MeleePresets.B("retreat", "chance=40", "force=6"),
                    MC_MeleePresets.B("parry", "chance=25", "cooldown=1.5", "counter=true", "stagger=4"),
                    MC_MeleePresets.B("double", "chance=30", "delay=0.25"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.8,0.5", "size=0.9")),
                new MC_MeleePresets.Preset("Consecutive Normal Punches",
                    MC_MeleePresets.B("_cooldown", "1.5"), MC_MeleePresets.B("_damage", "40"),
                    MC_MeleePresets.B("flurry", "chance=100", "hits=15", "damagePercent=8", "finisherKnock=18", "colour=1,0.95,0.7"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.95,0.7", "size=0.8")),
                new MC_MeleePresets.Preset("Bankai Blade",
                    MC_MeleePresets.B("_damage", "120"),
                    MC_MeleePresets.B("form", "trigger=0", "healthBelow=50", "hitsNeeded=10", "seconds=0", "damageMultiplier=1.8", "speedPercent=40", "weaponScale=1.4", "colour=0.5,0.05,0.1", "once=true"),
                    MC_MeleePresets.B("slash", "every=3", "speed=30", "range=14", "damagePercent=70", "width=2.4", "onlyAtFullHealth=false", "colour=0.15,0.05,0.1"),
                    MC_MeleePresets.B("hitvisual", "style=9", "colour=0.3,0.05,0.1", "size=1.2")),
                new MC_MeleePresets.Preset("Starburst Swords",
                    MC_MeleePresets.B("_cooldown", "0.5"), MC_MeleePresets.B("_damage", "60"),
                    MC_MeleePresets.B("finisher", "hitsNeeded=16", "window=3", "style=0", "damageMultiplier=3", "colour=0.4,0.8,1"),
                    MC_MeleePresets.B("combo", "steps=4", "damagePerStep=10", "speedPerStep=15"),
                    MC_MeleePresets.B("hitvisual", "style=3", "colour=0.5,0.85,1", "size=1"),
                    MC_MeleePresets.B("trailplus", "endColour=0.2,0.5,1", "widthMultiplier=1.2", "glow=true")),
                new MC_MeleePresets.Preset("Rage Psychic Fists",
                    MC_MeleePresets.B("_cooldown", "0.8"), MC_MeleePresets.B("_damage", "60"), MC_MeleePresets.B("_range", "5"),
                    MC_MeleePresets.B("reach", "multiplier=2.5"),
                    MC_MeleePresets.B("invisible", "hide=true"),
                    MC_MeleePresets.B("ragefists", "damagePerStage=35", "knockPerStage=6"),
                    MC_MeleePresets.B("knockback", "mode=0", "force=10"),
                    MC_MeleePresets.B("hitvisual", "style=16", "colour=1,0.3,0.3", "size=1.1")),
                new MC_MeleePresets.Preset("Satori Katana",
                    MC_MeleePresets.B("_cooldown", "0.8"), MC_MeleePresets.B("_damage", "100"),
                    MC_MeleePresets.B("crit", "chance=30", "multiplier=2.5", "colour=1,0.25,0.65"),
                    MC_MeleePresets.B("combo", "steps=3", "damagePerStep=15", "speedPerStep=20"),
                    MC_MeleePresets.B("bleed", "damagePerSecond=8", "duration=3"),
                    MC_MeleePresets.B("hitvisual", "style=2", "colour=1,0.3,0.7", "size=1"),
                    MC_MeleePresets.B("trailplus", "endColour=0.2,0.95,1", "widthMultiplier=1.3", "glow=true")),
                new MC_MeleePresets.Preset("Thermal Katana",
                    MC_MeleePresets.B("_cooldown", "0.9"), MC_MeleePresets.B("_damage", "95"),
                    MC_MeleePresets.B("element", "element=0", "strength=1"),
                    MC_MeleePresets.B("hitvisual", "style=7", "colour=1,0.5,0.15", "size=1.1"),
                    MC_MeleePresets.B("glow", "colour=1,0.45,0.1", "intensity=2", "range=3", "pulseSpeed=2"),
                    MC_MeleePresets.B("trailplus", "endColour=1,0.2,0", "widthMultiplier=1.3", "glow=true")),
                new MC_MeleePresets.Preset("Electric Katana",
                    MC_MeleePresets.B("_cooldown", "0.9"), MC_MeleePresets.B("_damage", "95"),
                    MC_MeleePresets.B("element", "element=2", "strength=1"),
                    MC_MeleePresets.B("hitvisual", "style=6", "colour=0.2,0.95,1", "size=1.1"),
                    MC_MeleePresets.B("glow", "colour=0.2,0.95,1", "intensity=2", "range=3", "pulseSpeed=6"),
                    MC_MeleePresets.B("trailplus", "endColour=0.6,0.3,1", "widthMultiplier=1.3", "glow=true")),
                new MC_MeleePresets.Preset("Mantis Blades",
                    MC_MeleePresets.B("_cooldown", "0.6"), MC_MeleePresets.B("_damage", "80"),
                    MC_MeleePresets.B("lunge", "force=12", "minDistance=3", "maxDistance=10", "upward=4"),
                    MC_MeleePresets.B("crit", "chance=35", "multiplier=2.2", "colour=1,0.25,0.65"),
                    MC_MeleePresets.B("bleed", "damagePerSecond=10", "duration=4"),
                    MC_MeleePresets.B("double", "chance=100", "delay=0.15"),
                    MC_MeleePresets.B("hitvisual", "style=3", "colour=1,0.3,0.7", "size=1"),
                    MC_MeleePresets.B("trailplus", "endColour=0.2,0.95,1", "widthMultiplier=1.2", "glow=true")),
                new MC_MeleePresets.Preset("Gorilla Knuckles",
                    MC_MeleePresets.B("_cooldown", "1"), MC_MeleePresets.B("_damage", "110"),
                    MC_MeleePresets.B("chargeup", "chargeSeconds=2.5", "maxMultiplier=2.5", "colour=0.98,0.93,0.2"),
                    MC_MeleePresets.B("knockback", "mode=0", "force=22"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=0.98,0.93,0.2", "size=1.3"),
                    MC_MeleePresets.B("impact", "hitStop=0.06", "shake=0.4", "fovPunch=2")),
                new MC_MeleePresets.Preset("Sledgehammer",
                    MC_MeleePresets.B("_cooldown", "2.2"), MC_MeleePresets.B("_damage", "220"),
                    MC_MeleePresets.B("knockback", "mode=1", "force=18"),
                    MC_MeleePresets.B("heavy", "every=2", "damageMultiplier=1.8", "knockback=4", "shake=0.5"),
                    MC_MeleePresets.B("hitvisual", "style=5", "colour=1,0.9,0.6", "size=1.4"),
                    MC_MeleePresets.B("decal", "size=1.3", "lasts=10")),
                new MC_MeleePresets.Preset("Baseball Bat",
                    MC_MeleePresets.B("_cooldown", "1.2"), MC_MeleePresets.B("_damage", "90"),
                    MC_MeleePresets.B("knockback", "mode=1", "force=20"),
                    MC_MeleePresets.B("uppercut", "every=3", "force=16", "hopWithIt=false"),
                    MC_MeleePresets.B("hitvisual", "style=4", "colour=1,0.95,0.8", "size=1.1"),
                    MC_MeleePresets.B("impact", "hitStop=0.05", "shake=0.25")),
                new MC_MeleePresets.Preset("Monowire",
                    MC_MeleePresets.B("_cooldown", "1.1"), MC_MeleePresets.B("_damage", "75"), MC_MeleePresets.B("_range", "6"),
                    MC_MeleePresets.B("reach", "multiplier=3"),
                    MC_MeleePresets.B("cleave", "radius=5", "arc=160", "damagePercent=80", "maxTargets=6", "colour=0.2,0.95,1"),
                    MC_MeleePresets.B("element", "element=2", "strength=0.6"),
                    MC_MeleePresets.B("hitvisual", "style=6", "colour=0.2,0.95,1", "size=1"))
            });
            // Count is re-read on each pass, but nothing is added to All inside the loop, so the
            // range is fixed at the presets appended above.
            for (var i = added; i < MC_MeleePresets.All.Count; i++)
            {
                // Runs before the name is recorded, so by the time the preset reaches MeleeNames
                // and the picker tab it already carries its model part and has lost any invisible
                // part.
                GiveModel(MC_MeleePresets.All[i]);
                // Only these appended presets are recorded here, so presets that were in All
                // before Register ran do not appear in MeleeNames.
                MeleeNames.Add(MC_MeleePresets.All[i].Name);
                // Files each appended preset under WeaponTab as an AssetType.Melee entry, keyed by
                // the same name used for Models and MeleeNames.
                MC_PickerCategories.AddToTab(AssetType.Melee, MC_MeleePresets.All[i].Name, WeaponTab);
            }
            // These run after the loop, so anything they put into MC_MeleePresets.All falls
            // outside the range the loop just covered and gets no model, MeleeNames entry or tab
            // from this method. The projectile presets are appended only after all six have
            // returned.
            MC_Weapons2.Register();
            MC_Weapons3.Register();
            MC_Weapons4.Register();
            MC_Weapons5.Register();
            MC_Weapons6.Register();
            MC_Weapons7.Register();
            // Projectile presets.
            MC_ProjectilePresets.All.AddRange(new[]
            {
                new MC_ProjectilePresets.Preset("Smart Bullet", "Cyberpunk smart gun: locks on and curves into the target, leaving a cyan trail.",
                    MC_ProjectilePresets.B("homing", "turnSpeed=360", "range=60", "startDelay=0.05"),
                    MC_ProjectilePresets.B("trail", "width=0.05", "length=0.3", "colour=0.2,0.95,1", "opacity=1")),
                new MC_ProjectilePresets.Preset("Tech Shot", "Cyberpunk tech gun: charges up, then punches through armour and several enemies.",
                    MC_ProjectilePresets.B("chargeshot", "chargeTime=1", "maxDamage=250", "maxSize=1.5"),
                    MC_ProjectilePresets.B("pierce", "pierceCount=4", "damageFalloff=10", "speedFalloff=0"),
                    MC_ProjectilePresets.B("armourbreak", "perHit=15", "max=60"),
                    MC_ProjectilePresets.B("trail", "width=0.08", "length=0.4", "colour=0.98,0.93,0.2", "opacity=1")),
                new MC_ProjectilePresets.Preset("Power Shot", "Cyberpunk power gun: bullets ricochet off the ground, walls and into more enemies.",
                    MC_ProjectilePresets.B("ricochet", "bounces=3", "range=12", "damageKept=70"),
                    MC_ProjectilePresets.B("wallbounce", "bounces=3", "keep=0.8"),
                    MC_ProjectilePresets.B("trail", "width=0.05", "length=0.25", "colour=1,0.85,0.4", "opacity=1")),
                new MC_ProjectilePresets.Preset("Hand Cannon", "One huge charged shot that knocks the target flat.",
                    MC_ProjectilePresets.B("chargeshot", "chargeTime=1.5", "maxDamage=400", "maxSize=2"),
                    MC_ProjectilePresets.B("knockdown", "force=20"),
                    MC_ProjectilePresets.B("shake", "amount=0.3", "duration=0.25"),
                    MC_ProjectilePresets.B("trail", "width=0.15", "length=0.4", "colour=1,0.6,0.2", "opacity=1")),
                new MC_ProjectilePresets.Preset("Throwing Knife", "Flies out and comes back to the thrower.",
                    MC_ProjectilePresets.B("return", "maxDistance=18", "returnSpeed=30"),
                    MC_ProjectilePresets.B("bleed", "damagePerSecond=6", "duration=3"),
                    MC_ProjectilePresets.B("trail", "width=0.04", "length=0.3", "colour=1,0.25,0.65", "opacity=0.8")),
                new MC_ProjectilePresets.Preset("EMP Grenade", "Arasaka EMP: lobbed, then a blue burst that stuns and shuts off abilities.",
                    MC_ProjectilePresets.B("lob", "arcHeight=6", "range=40"),
                    MC_ProjectilePresets.B("explode", "damage=30", "radius=4", "force=150", "fxScale=0.6"),
                    MC_ProjectilePresets.B("silence", "duration=5"),
                    MC_ProjectilePresets.B("stun", "duration=1"),
                    MC_ProjectilePresets.B("flash")),
                new MC_ProjectilePresets.Preset("Neon Trail", "Pink and cyan neon trails behind the shot.",
                    MC_ProjectilePresets.B("trail", "width=0.08", "length=0.6", "colour=1,0.25,0.65", "opacity=1"),
                    MC_ProjectilePresets.B("lighttrail", "interval=0.05", "lasts=0.4", "colour=0.2,0.95,1"))
            });
        }
    }
}
