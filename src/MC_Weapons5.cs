/*
 * Defines six melee weapons as data, registers each one as a selectable melee preset, and builds
 * each one's model from primitive parts. The All array is the single source. Register walks it to
 * add a "w5" signature behaviour definition whose dropdown lists every entry in array order. It
 * then adds one preset per entry, carrying the entry's stats, a model behaviour and a "w5"
 * behaviour whose kind is that entry's index. DefByName and DefByModel look entries up through two
 * dictionaries filled on first use, and MC_Weapons5Model.Build turns a model string into geometry
 * under a given transform.
 */
using System.Collections.Generic;
using UnityEngine;
using static GarneNo.MC_AddonPresets;
using static GarneNo.MC_MeleePresets;


namespace GarneNo
{
    //==================================================
    // ANIME WEAPON SIGNATURES batch 1: Hyorinmaru, Ryujin Jakka, Kyoka Suigetsu, the Split
    // Soul Katana, the Elucidator/Dark Repulser pair and the Death Scythe. Melee builds,
    // and a Weapon Signature add-on that holds what makes each of them theirs.
    //==================================================

    public static class MC_Weapons5
    {
        /// <summary>
        /// Array order matters: Register writes each entry's position as its "kind" and uses the
        /// same order for the dropdown labels, so inserting or reordering entries changes which
        /// weapon an existing kind value selects. Name and Model are the same string except for the
        /// twin swords, whose Model is "Elucidator Pair".
        /// </summary>
        public static readonly MC_Weapons2.Def[] All = new MC_Weapons2.Def[]
        {
            new MC_Weapons2.Def{ Name = "Hyorinmaru", Model = "Hyorinmaru", Colour = "0.55,0.85,1", Colour2 = "0.9,0.97,1", Len = 1.1f, Grip = 0.11f, Want = 1.1f, Sound = "whine",
                Desc = "The ice dragon sword. Every hit chills the enemy, and every ten seconds or so a dragon of ice rushes at the nearest enemy and slows everything it catches.",
                Stats = new[]
                {
                    B("_cooldown", "0.7"), B("_damage", "80"),
                    B("element", "element=1", "strength=1.3"),
                    B("shatter", "multiplier=2"),
                    B("hitvisual", "style=8", "colour=0.6,0.9,1", "size=1.1"),
                    B("trailplus", "endColour=0.5,0.8,1", "widthMultiplier=1.3", "glow=true"),
                }},
            new MC_Weapons2.Def{ Name = "Ryujin Jakka", Model = "Ryujin Jakka", Colour = "1,0.4,0.08", Colour2 = "0.14,0.1,0.08", Len = 1.3f, Grip = 0.1f, Want = 1.2f,
                Desc = "The flame-wrapped old sword. Hits burn, and every eight seconds or so a ring of fire walls the wielder in: everything close is scorched over a few seconds.",
                Stats = new[]
                {
                    B("_cooldown", "1.0"), B("_damage", "110"),
                    B("element", "element=0", "strength=1.4"),
                    B("cleave", "radius=2.6", "arc=120", "damagePercent=50", "maxTargets=4"),
                    B("hitvisual", "style=7", "colour=1,0.45,0.1", "size=1.2"),
                    B("trailplus", "endColour=1,0.2,0.05", "widthMultiplier=1.4", "glow=true"),
                }},
            new MC_Weapons2.Def{ Name = "Kyoka Suigetsu", Model = "Kyoka Suigetsu", Colour = "0.75,0.72,0.95", Colour2 = "0.2,0.16,0.3", Len = 1.05f, Grip = 0.1f, Want = 1.05f,
                Desc = "The sword of complete hypnosis. Every ten seconds or so the nearest enemy sees only illusions: it is dazed, slowed and cannot use abilities, while mirages of the wielder shimmer around it and the wielder takes less damage.",
                Stats = new[]
                {
                    B("_cooldown", "0.65"), B("_damage", "60"),
                    B("crit", "chance=12", "multiplier=2", "colour=0.8,0.75,1"),
                    B("hitvisual", "style=3", "colour=0.8,0.75,1", "size=1"),
                    B("trailplus", "endColour=0.5,0.4,0.9", "widthMultiplier=1.1", "glow=true"),
                }},
            new MC_Weapons2.Def{ Name = "Split Soul Katana", Model = "Split Soul Katana", Colour = "0.9,0.9,0.95", Colour2 = "0.08,0.08,0.1", Len = 0.85f, Grip = 0.1f, Want = 0.85f,
                Desc = "A short blade that cuts the soul. Every fourth hit slices straight through armour and body: extra damage equal to a slice of the target's maximum health.",
                Stats = new[]
                {
                    B("_cooldown", "0.4"), B("_damage", "45"),
                    B("crit", "chance=25", "multiplier=2", "colour=1,1,1"),
                    B("combo", "steps=3", "damagePerStep=8", "speedPerStep=10"),
                    B("hitvisual", "style=3", "colour=1,1,1", "size=0.9"),
                }},
            new MC_Weapons2.Def{ Name = "Elucidator and Dark Repulser", Model = "Elucidator Pair", Colour = "0.1,0.1,0.14", Colour2 = "0.35,0.85,0.95", Len = 1.05f, Grip = 0.1f, Want = 1.05f,
                Desc = "Twin swords, black and teal. Fast combos, and every twelve seconds or so a Starburst Stream: the wielder dashes at an enemy and cuts it eight times in a blink.",
                Stats = new[]
                {
                    B("_cooldown", "0.4"), B("_damage", "40"),
                    B("combo", "steps=5", "damagePerStep=8", "speedPerStep=14"),
                    B("crit", "chance=15", "multiplier=2", "colour=0.4,0.9,1"),
                    B("hitvisual", "style=3", "colour=0.4,0.9,1", "size=0.9"),
                    B("trailplus", "endColour=0.2,0.7,0.9", "widthMultiplier=1.1", "glow=true"),
                }},
            new MC_Weapons2.Def{ Name = "Death Scythe", Model = "Death Scythe", Colour = "0.55,1,0.45", Colour2 = "0.1,0.1,0.12", Len = 1.9f, Grip = 0.35f, Want = 1.6f, Two = true, Sound = "whine",
                Desc = "A living scythe that eats souls. Each kill feeds it; with three souls the next hit is a Witch Hunter strike for two and a half times the damage, with a green flare.",
                Stats = new[]
                {
                    B("_cooldown", "1.4"), B("_damage", "130"),
                    B("cleave", "radius=3.2", "arc=160", "damagePercent=60", "maxTargets=5"),
                    B("reach", "multiplier=1.3"),
                    B("hitvisual", "style=9", "colour=0.5,1,0.4", "size=1.1"),
                    B("trailplus", "endColour=0.2,0.6,0.2", "widthMultiplier=1.2", "glow=true"),
                }}
        };

        /// <summary>
        /// Maps each Name, and below each Model, to its index in All; filled by Index, never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> byModel = new Dictionary<string, int>();
        /// <summary>
        /// Set before the loop in Index so later calls return at once.
        /// </summary>
        private static bool indexed;

        /// <summary>
        /// Forwards to MC_MeleePresets.B so the Stats initialisers above and Register can write
        /// B(...) without qualifying it.
        /// </summary>
        private static KeyValuePair<string, string[]> B(string key, params string[] values)
        {
            return GarneNo.MC_MeleePresets.B(key, values);
        }

        /// <summary>
        /// Fills both lookup dictionaries once. Each public entry point calls this first, so
        /// lookups work whether or not Register has run.
        /// </summary>
        private static void Index()
        {
            if (indexed) return;
            indexed = true;
            for (int i = 0; i < All.Length; i++)
            {
                // Indexer assignment rather than Add, so a repeated Name or Model keeps the later
                // index instead of throwing.
                byName[All[i].Name] = i;
                byModel[All[i].Model] = i;
            }
        }

        public static MC_Weapons2.Def DefByModel(string model)
        {
            Index();
            int i;
            // A null model returns null without touching the dictionary, because TryGetValue would
            // throw on a null key. An unknown model also gives null.
            return (model != null && byModel.TryGetValue(model, out i)) ? All[i] : null;
        }

        public static MC_Weapons2.Def DefByName(string name)
        {
            Index();
            int i;
            // Same null handling as DefByModel, keyed on the display Name instead. For example,
            // "Elucidator Pair" is only found through DefByModel, and "Elucidator and Dark
            // Repulser" only through this method.
            return (name != null && byName.TryGetValue(name, out i)) ? All[i] : null;
        }

        /// <summary>
        /// Builds the option list for the "kind" dropdown: one "Name - Desc" label per entry,
        /// joined by "/".
        /// </summary>
        private static string Labels()
        {
            List<string> labels = new List<string>();
            // Descriptions contain colons, such as "walls the wielder in:". Replacing "/" with "
            // or " and ":" with "," keeps them from adding separators to a string that is later
            // prefixed with "Weapon:" and split on "/".
            for (int i = 0; i < All.Length; i++) labels.Add(All[i].Name + " - " + All[i].Desc.Replace("/", " or ").Replace(":", ","));
            return string.Join("/", labels.ToArray());
        }

        /// <summary>
        /// Adds the signature behaviour definition first, then one preset per weapon that refers to
        /// it by the key "w5".
        /// </summary>
        public static void Register()
        {
            Index();
            // Declares the "w5" behaviour with four editable fields. The field labels say range
            // and cooldown use 0 to mean the default, and power is a percentage.
            MC_MeleeKit.BDef backing = MC_MeleeKit.B("w5", "Weapon Signature, batch 1 (Hyorinmaru, Ryujin Jakka, Kyoka Suigetsu, Split Soul Katana, Starburst swords, Death Scythe)", typeof(MC_Weapon5Move), 1, MC_MeleeKit.F("kind", GarneNo.Fields.UI_FieldType.Dropdown, "Weapon:" + Labels()), MC_MeleeKit.F("power", MC_MeleeKit.Fl, "Signature Strength %"), MC_MeleeKit.F("range", MC_MeleeKit.Fl, "Signature Range (m, 0 = default)"), MC_MeleeKit.F("cooldown", MC_MeleeKit.Fl, "Signature Cooldown (s, 0 = default)"));
            backing.Desc = "What makes each weapon of this batch special: the ice dragon, the ring of fire, the illusion, the soul cut, the Starburst Stream and the soul-fed scythe.";
            MC_MeleeKit.Add(backing);
            for (int i = 0; i < All.Length; i++)
            {
                MC_Weapons2.Def d = All[i];
                Preset pr = new Preset(d.Name, d.Stats);
                // The model behaviour stores the numeric index that MC_MeleeModel gives for the
                // Model string, not the string itself, along with the two colour strings copied
                // unchanged from the Def.
                pr.Behaviours.Add(B("model", "model=" + MC_MeleeModel.Index(d.Model), "colour=" + d.Colour, "colour2=" + d.Colour2, "effects=true"));
                // kind=i ties the preset to All[i], matching the i-th dropdown option built by
                // Labels. power=100 with range and cooldown at 0 gives the full signature at its
                // default range and cooldown.
                pr.Behaviours.Add(B("w5", "kind=" + i, "power=100", "range=0", "cooldown=0"));
                MC_MeleePresets.All.Add(pr);
                MeleeNames.Add(d.Name);
                // Each weapon is listed under the "Anime Weapons" tab of the melee picker by its
                // display Name.
                MC_PickerCategories.AddToTab(AssetType.Melee, d.Name, "Anime Weapons");
            }
        }
    }

    /// <summary>
    /// Geometry for the six weapons. Each builder adds parts under root, with the grip near y = 0
    /// and the blade or shaft rising toward y = 1.
    /// </summary>
    public static class MC_Weapons5Model
    {
        /// <summary>
        /// Fixed colours shared by several builders, used regardless of the colours passed in.
        /// </summary>
        private static readonly UnityEngine.Color dark = new Color(0.08f, 0.08f, 0.1f);
        private static readonly UnityEngine.Color steel = new Color(0.8f, 0.82f, 0.86f);
        private static readonly UnityEngine.Color gold = new Color(0.9f, 0.72f, 0.25f);

        /// <summary>
        /// kind must be the Model string, not the display Name. Any string that matches no case
        /// adds nothing to root.
        /// </summary>
        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            switch (kind)
            {
                case "Hyorinmaru": Hyorinmaru(root, c1, c2); break;
                case "Ryujin Jakka": RyujinJakka(root, c1, c2); break;
                case "Kyoka Suigetsu": KyokaSuigetsu(root, c1, c2); break;
                case "Split Soul Katana": SplitSoul(root, c1, c2); break;
                case "Elucidator Pair": ElucidatorPair(root, c1, c2); break;
                case "Death Scythe": DeathScythe(root, c1, c2); break;
            }
        }

        /// <summary>
        /// Lays a thin edge blade over the body blade, starting 0.01 higher and ending 0.005 lower.
        /// For Hyorinmaru the body runs from 0.19 to 1.0 and the edge from 0.2 to 0.995, with width
        /// 0.034 + 0.002 = 0.036 and a fixed thickness of 0.003.
        /// </summary>
        private static void BladeWithEdge(Transform root, float y0, float y1, float width, float thick, float curve, Color body, Color edge)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Blade(y0, y1, width, thick, curve, true, false), body, false);
            // The edge part passes true as the final Part argument where the body passes false.
            // Accent parts throughout this class follow the same pattern.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(y0 + 0.01f, y1 - 0.005f, width + 0.002f, 0.003f, curve, true, true), edge, true);
        }

        private static void Hyorinmaru(Transform root, Color c1, Color c2)
        {
            BladeWithEdge(root, 0.19f, 1.0f, 0.034f, 0.009f, 0.03f, new Color(0.85f, 0.95f, 1f), c1);
            // frost spikes along the blade, alternating sides
            float[] positions = new float[] { 0.35f, 0.5f, 0.66f, 0.8f };
            for (int i = 0; i < positions.Length; i++)
            {
                // Even i gives +1 and odd i gives -1, which flips the offset, tilt and roll
                // together. For example, i = 1 puts a spike at y 0.5, z -0.026, rotated (-35, 0,
                // -18).
                float side = (i % 2 == 0) ? 1f : -1f;
                Quaternion rot = Quaternion.Euler(side * 35f, 0f, side * 18f);
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, positions[i], side * 0.026f), new Vector3(0.012f, 0.07f, 0.02f), rot), c1, true);
            }
            // The guard ring sits at y 0.18, just below where the blade starts at 0.19. The two
            // boxes at x ±0.05, tilted ±25 degrees, flare out beside it.
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.18f, 0.05f, 0.012f), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.05f, 0.2f, 0f), new Vector3(0.05f, 0.012f, 0.012f), Quaternion.Euler(0f, 0f, 25f)), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.05f, 0.2f, 0f), new Vector3(0.05f, 0.012f, 0.012f), Quaternion.Euler(0f, 0f, -25f)), c2, false);
            MC_ModelKit.Handle(root, 0f, 0.17f, 0.018f, new Color(0.15f, 0.2f, 0.35f), c1);
            // The pommel ball sits slightly below the handle's 0 start.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.028f, 5), c1, true);
        }

        private static void RyujinJakka(Transform root, Color c1, Color c2)
        {
            // Dark body with a c1 edge, so the passed colour shows as the fire along the edge.
            BladeWithEdge(root, 0.2f, 1.0f, 0.03f, 0.011f, 0.02f, new Color(0.12f, 0.1f, 0.1f), c1);
            // flame wrapping the blade from the guard up
            for (int i = 0; i < 5; i++)
            {
                float side = (i % 2 == 0) ? 1f : -1f;
                // Five flame boxes climb the blade at y = 0.3 + i × 0.13, that is 0.3, 0.43, 0.56,
                // 0.69 and 0.82, alternating faces and tilting 20 degrees toward that face.
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.3f + i * 0.13f, side * 0.0115f), new Vector3(0.005f, 0.06f, 0.004f), Quaternion.Euler(side * 20f, 0f, 0f)), c1, true);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.19f, 0f), new Vector3(0.09f, 0.018f, 0.045f), null), gold, false);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.02f, c2, new Color(0.55f, 0.3f, 0.12f));
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.026f, 5), gold, false);
        }

        private static void KyokaSuigetsu(Transform root, Color c1, Color c2)
        {
            // The largest curve value of the katana builders here, 0.05.
            BladeWithEdge(root, 0.19f, 1.0f, 0.03f, 0.008f, 0.05f, new Color(0.88f, 0.86f, 0.98f), c1);
            // a faint double blade: the illusion
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.24f, 0.95f, 0.03f, 0.002f, 0.05f, true, true), new Color(c1.r, c1.g, c1.b, 0.5f), true);
            // Ring-shaped gold guard at y 0.18, drawn with 18 segments.
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(0f, 0.18f, 0f), 0.06f, 0.04f, 0.008f, 18), gold, false);
            MC_ModelKit.Handle(root, 0f, 0.17f, 0.017f, c2, new Color(0.35f, 0.3f, 0.55f));
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.025f, 5), c1, true);
        }

        private static void SplitSoul(Transform root, Color c1, Color c2)
        {
            // The edge colour is always white, whatever colours are passed in.
            BladeWithEdge(root, 0.22f, 1.0f, 0.034f, 0.008f, 0.04f, new Color(0.9f, 0.9f, 0.95f), Color.white);
            // the soul-cut line through the steel
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.6f, 0f), new Vector3(0.004f, 0.7f, 0.02f), null), dark, false);
            // A dark guard box at y 0.21, just under the blade start at 0.22.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.21f, 0f), new Vector3(0.07f, 0.014f, 0.04f), null), dark, false);
            MC_ModelKit.Handle(root, 0f, 0.2f, 0.018f, c2, new Color(0.6f, 0.05f, 0.08f));
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.024f, 5), new Color(0.6f, 0.05f, 0.08f), false);
        }

        /// <summary>
        /// The main sword is straight (curve 0), with c1 as its body and c2 as its edge; the second
        /// sword is drawn from boxes.
        /// </summary>
        private static void ElucidatorPair(Transform root, Color c1, Color c2)
        {
            BladeWithEdge(root, 0.2f, 1.0f, 0.036f, 0.01f, 0f, c1, c2);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.19f, 0f), new Vector3(0.1f, 0.016f, 0.05f), null), c2, false);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.018f, dark, c2);
            // the second sword, held out angled
            Quaternion tilt = Quaternion.Euler(0f, 0f, 14f);
            // Body and accent strip share the same centre and 14-degree roll. The strip is thinner
            // in x and slightly deeper in z, so it shows on the faces of the tilted second blade.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.1f, 0.62f, -0.03f), new Vector3(0.022f, 0.78f, 0.008f), tilt), new Color(0.75f, 0.95f, 0.98f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.1f, 0.62f, -0.03f), new Vector3(0.004f, 0.76f, 0.01f), tilt), c2, true);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.026f, 5), c2, true);
        }

        /// <summary>
        /// Unlike the sword builders, this one uses no BladeWithEdge; the blade is made from boxes.
        /// </summary>
        private static void DeathScythe(Transform root, Color c1, Color c2)
        {
            // a long shaft with a curved blade at the top
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.017f, 0.017f, 0f, 0.82f, 10), c2, false);
            // Six bands at y 0.08 + i × 0.13 to 0.12 + i × 0.13, so from 0.08–0.12 up to
            // 0.73–0.77, alternating white and dark. Their radius is 0.019 against the shaft's
            // 0.017, so they stand just proud of it.
            for (int i = 0; i < 6; i++) MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.019f, 0.019f, 0.08f + i * 0.13f, 0.12f + i * 0.13f, 10), (i % 2 == 0) ? Color.white : dark, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.86f, 0f), 0.05f, 5), gold, false);
            // the curved scythe blade: a row of tapering segments curling back over the top
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.9f, 0.08f), new Vector3(0.02f, 0.07f, 0.16f), Quaternion.Euler(-12f, 0f, 0f)), steel, false);
            // Each later segment moves further along +z, gets smaller and tilts more, from -12 to
            // -100 degrees, so the blade curls over.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.95f, 0.2f), new Vector3(0.018f, 0.06f, 0.14f), Quaternion.Euler(-40f, 0f, 0f)), steel, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.9f, 0.3f), new Vector3(0.014f, 0.05f, 0.12f), Quaternion.Euler(-75f, 0f, 0f)), steel, false);
            // Only the tip takes c1 and the true flag; the three segments before it are plain
            // steel.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.86f, 0.35f), new Vector3(0.008f, 0.03f, 0.07f), Quaternion.Euler(-100f, 0f, 0f)), c1, true);
            // a small skull with a glowing eye
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.9f, 0.04f), 0.04f, 5), Color.white, false);
            // The eye sits forward of the skull's centre at z 0.04, so it shows on the front face.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.9f, 0.075f), 0.02f, 4), c1, true);
        }
    }
}
