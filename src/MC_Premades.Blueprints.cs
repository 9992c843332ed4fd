/*
 * Writes premade hero definitions onto unit blueprints. Dress copies a Hero's stats, weapon and
 * outfit (through Clothe) onto the blueprint. It then empties the blueprint's power-store page,
 * keeping one eye entry, and rewrites it as looks, effects, numbered "abN." ability slots and
 * "psvN." passive slots. AddTerrain, AddMoves and AddSignatures each walk a list of made
 * blueprints and skip any without an entity, any already carrying their "premade.*" marker and any
 * whose name is not in their table. For the rest they set the marker, add keys on top of what the
 * page already holds and save the unit. AddTerrain looks for free slots after the ones already
 * enabled on the page, such as those Dress writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using GarneNo.Database;
using UnityEngine;

namespace GarneNo
{
    // Premade heroes: their clothes, looks, abilities and passives written onto unit blueprints.
    public static partial class MC_Premades
    {
        private static readonly HashSet<string> theirs = new HashSet<string>();

        /// <summary>
        /// One ability entry of a hero; Dress writes its fields under the "abN." prefix of the slot
        /// it lands in.
        /// </summary>
        private class Slot
        {
            /// <summary>
            /// Matched by exact name against MC_AbilityCatalog.Actions; a name with no match is
            /// logged and skipped without using up a slot number.
            /// </summary>
            public string action;
            public int trigger;
            public float value;
            public float cooldown;
            public bool ultimate;
            // Further fields of the slot, by key.
            public readonly Dictionary<string, object> extra = new Dictionary<string, object>();
        }

        /// <summary>
        /// A hero definition that Dress turns into blueprint values and power-store keys.
        /// </summary>
        private class Hero
        {
            /// <summary>
            /// Used as the key into the workshop outfits (with " (Clan Head)" stripped), Reworked
            /// and Skins, and in every log message.
            /// </summary>
            public string name;
            public string[] bases;
            public float health;
            public float size = 1f, speed = 1f;
            public string weapon = "";              // catalog weapon name, or "fists"
            public Color colour;                    // the Looks colour: trail, steps, afterimages, abilities
            public Color? tint;                     // body colour; null falls back to the skin
            public Color? skin;
            public Color? eyes;
            /// <summary>
            /// Any value of 0 or more is written by Dress. With -1 and a neutral eye entry already
            /// on the page, Mathf.Max(0, -1) makes Dress write 0.
            /// </summary>
            public int eyeStyle = -1;               // base eye shape; -1 keeps the rig's own
            public float tintStrength = 0.45f;
            /// <summary>
            /// Written unchanged as the int keys powerset.auraStyle, looks.footsteps, looks.weather
            /// and looks.deathLook.
            /// </summary>
            public int aura = 0, steps = 0, weather = 0, death = 0;
            public bool trail, afterimages, lastStand;
            /// <summary>
            /// Written to powerset.dodge only when it is above 0.
            /// </summary>
            public float dodge;                     // chance the unit sidesteps a hit outright; 0 = none
            /// <summary>
            /// List order gives the slot numbers: the first slot that resolves becomes ab1, the
            /// next ab2, and so on. Slots past 32 are dropped.
            /// </summary>
            public readonly List<Slot> slots = new List<Slot>();
            /// <summary>
            /// Each array is read by index as kind, power, value2, radius, chance, so it needs at
            /// least five entries. Only the first eight are written.
            /// </summary>
            public readonly List<float[]> passives = new List<float[]>();
            /// <summary>
            /// Written raw after the aura and eye-glow keys, so these can override those. Dodge,
            /// last-stand and slot keys written later win over the same keys here.
            /// </summary>
            public readonly Dictionary<string, object> unitExtra = new Dictionary<string, object>();
            public string[] outfit;                 // the worn props/"~blueprint" specs; see Clothe
        }

        // Colour slots filled on a worn prop.
        private const int ColourSlots = 12;

        /// <summary>
        /// Builds the blueprint's worn props from outfit specs. Each spec that resolves adds one
        /// cloned body piece and one PropItemData at matching indices. Unknown items are logged and
        /// skipped. The blueprint's props and prop data are replaced only when at least one clone
        /// was made, so a list where everything fails leaves the existing props as they were.
        /// </summary>
        private static void Clothe(UnitBlueprint bp, Hero h)
        {
            MC_DatabaseMaster db = MC_DatabaseMaster._instance;
            var clones = new List<GameObject>();
            var datas = new List<PropItemData>();

            string[] specs;
            // A workshop outfit under the hero's name takes precedence over h.outfit. Stripping "
            // (Clan Head)" lets "Naoya Zenin (Clan Head)" use the "Naoya Zenin" entry.
            foreach (string spec in MC_WorkshopLooks.Outfits.TryGetValue(h.name.Replace(" (Clan Head)", ""), out specs) ? specs : h.outfit)
            {
                // This form gives exact colour indices, scale, offset and equip slot instead of
                // deriving them.
                if (spec.StartsWith("~"))
                {
                    // A whole body piece as "~prop|colours|scale|offset|equip".
                    string[] f = spec.Substring(1).Split('|');
                    // A leading "#" picks the prop by id.
                    GameObject q = f[0].StartsWith("#") ? PropById(f[0]) : Prop(f[0]);
                    // A spec with fewer than five "|" fields is reported the same way as a missing
                    // item.
                    if (q == null || f.Length < 5)
                    {
                        Debug.LogWarning($"UC++ : premade {h.name}: no clothing item called {f[0]}");
                        continue;
                    }
                    // The clone is made through the item's GUID in the body-piece database, not by
                    // copying the prefab object itself.
                    GameObject c = db.CloneItemGameObject(db.GetItemGUID(q, AssetType.BodyPieces),
                        AssetType.BodyPieces);
                    if (c == null)
                        continue;
                    var d = new PropItemData();
                    // Colours, scale, offset and slot.
                    string[] cs = f[1].Length == 0 ? new string[0] : f[1].Split(',');
                    // An empty colour field gives zero-length colour and team-colour arrays;
                    // team-colour flags all stay false.
                    d.m_colors = new int[cs.Length];
                    d.m_isTeamColor = new bool[cs.Length];
                    for (int i = 0; i < cs.Length; i++)
                        d.m_colors[i] = int.Parse(cs[i], CultureInfo.InvariantCulture);
                    // Scale and offset each need three comma-separated numbers, parsed with the
                    // invariant culture so "0.5" reads the same under any locale. A malformed
                    // number throws out of Clothe.
                    float[] s = Array.ConvertAll(f[2].Split(','),
                        x => float.Parse(x, CultureInfo.InvariantCulture));
                    float[] pos = Array.ConvertAll(f[3].Split(','),
                        x => float.Parse(x, CultureInfo.InvariantCulture));
                    d.m_scale = new Vector3(s[0], s[1], s[2]);
                    d.m_positionOffset = new Vector3(pos[0], pos[1], pos[2]);
                    // The equip slot is given as the integer value of UnitRig.EquipType.
                    d.m_equip = (UnitRig.EquipType)int.Parse(f[4], CultureInfo.InvariantCulture);
                    clones.Add(c);
                    datas.Add(d);
                    continue;
                }
                // Splits at the first space only, so the colour part keeps everything after it.
                // For example, "Hat|Hat_L #ff0000/#00ff00" gives the names "Hat|Hat_L" and the
                // colours "#ff0000/#00ff00".
                string[] p = spec.Split(new[] { ' ' }, 2);
                GameObject prefab = null;
                // Alternatives are tried left to right. The first found replaces p[0], so the side
                // check below uses the name that actually matched.
                foreach (string alt in p[0].Split('|'))     // "Hat" with a "Hat_L" beside it stands in
                {
                    prefab = Prop(alt);
                    if (prefab != null) { p[0] = alt; break; }
                }
                if (prefab == null)
                {
                    Debug.LogWarning($"UC++ : premade {h.name}: no clothing item called {p[0]}");
                    continue;
                }

                GameObject clone = db.CloneItemGameObject(db.GetItemGUID(prefab, AssetType.BodyPieces),
                    AssetType.BodyPieces);
                if (clone == null)
                    continue;

                var data = new PropItemData();
                // Sides come by name: a trailing "_L"/"_R", or "left"/"right" anywhere in it;
                // anything else mounts on the head.
                string nm = p[0].ToLowerInvariant();
                // "Glove_L" gives Wield_L, "RightPauldron" gives Wield_R through "right", and
                // "Hat" gives HeadMount. The "_l"/"left" test runs first, so a name matching both
                // sides goes to the left hand.
                data.m_equip = nm.EndsWith("_l") || nm.Contains("left") ? UnitRig.EquipType.Wield_L
                    : nm.EndsWith("_r") || nm.Contains("right") ? UnitRig.EquipType.Wield_R
                    : UnitRig.EquipType.HeadMount;
                // With no colour part, the prop's colour arrays are left unset.
                if (p.Length > 1)
                {
                    // One hex throughout, or one per material, the last repeating to fill every slot.
                    var idx = new List<int>();
                    // Each "/" piece is parsed by ColorUtility, which takes forms such as
                    // "#rrggbb". Pieces it rejects are skipped, and the rest become indices
                    // through PaletteIndex.
                    foreach (string hex in p[1].Split('/'))
                        if (ColorUtility.TryParseHtmlString(hex.Trim(), out Color c))
                            idx.Add(PaletteIndex(c));
                    if (idx.Count > 0)
                    {
                        data.m_colors = new int[ColourSlots];
                        data.m_isTeamColor = new bool[ColourSlots];
                        // With "#ff0000/#00ff00", slot 0 gets the first index and slots 1 through
                        // 11 all get the second. A single hex fills all twelve.
                        for (int i = 0; i < ColourSlots; i++)
                            data.m_colors[i] = idx[Mathf.Min(i, idx.Count - 1)];
                    }
                }
                clones.Add(clone);
                datas.Add(data);
            }

            // Existing props stay in place unless at least one clone was made.
            if (clones.Count > 0)
            {
                bp.m_props = clones.ToArray();
                bp.m_propData = datas.ToArray();
            }
        }

        /// <summary>
        /// Overwrites health, size and speed. "fists" empties both hands. Any other non-empty name
        /// sets the right hand and clears the left, but only if the weapon is found; an empty name
        /// keeps the rig's weapons. Dress then rebuilds the power-store page from the hero.
        /// </summary>
        private static void Dress(UnitBlueprint bp, Hero h)
        {
            bp.health = h.health;
            bp.sizeMultiplier = h.size;
            bp.movementSpeedMuiltiplier = h.speed;

            if (h.weapon == "fists")
            {
                bp.RightWeapon = null;
                bp.LeftWeapon = null;
            }
            else if (!string.IsNullOrEmpty(h.weapon))
            {
                GameObject w = Weapon(h.weapon);
                if (w != null) { bp.RightWeapon = w; bp.LeftWeapon = null; }
            }

            // Clothe runs only when a workshop outfit or h.outfit exists.
            if (h.outfit != null || MC_WorkshopLooks.Outfits.ContainsKey(h.name.Replace(" (Clan Head)", "")))
                Clothe(bp, h);

            // Start from a clean page, keeping only the neutral eye entry.
            var page = MC_UnitPowerStore.Get(bp, true);
            // The only key that survives the page reset below.
            const string unitEyeStyle = "edeye.neutral";
            string eyeStyle = null;
            // When no page comes back, nothing is cleared and eyeStyle stays null.
            page?.TryGetValue(unitEyeStyle, out eyeStyle);
            page?.Clear();
            if (page != null && eyeStyle != null)
                page[unitEyeStyle] = eyeStyle;
            // Runs when the hero sets an eye style or the page already had a neutral eye entry. A
            // failure is logged, and the rest of Dress still runs.
            if (h.eyeStyle >= 0 || eyeStyle != null)
            {
                try
                {
                    MC_Ed2Fields.Write("MCE2:eyeStyle", bp, Mathf.Max(0, h.eyeStyle), -1, -1);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"UC++ : premade {h.name}: eye style not set: {e.Message}");
                }
            }
            // Stamps the page with the shared premade version. Heroes in Reworked also get their
            // own version from HeroVer.
            MC_UnitPowerStore.Set(bp, "premade.version", Version);
            if (Reworked.Contains(h.name))
                MC_UnitPowerStore.Set(bp, "premade.hero", HeroVer(h.name));

            // The Looks colour without alpha. The same vector colours the trail, footsteps,
            // afterimages and every ability slot.
            Vector3 top = new Vector3(h.colour.r, h.colour.g, h.colour.b);
            MC_UnitPowerStore.Set(bp, "looks.enabled", true);
            MC_UnitPowerStore.Set(bp, "looks.trail", h.trail);
            MC_UnitPowerStore.Set(bp, "looks.trailColour", top);
            MC_UnitPowerStore.Set(bp, "looks.footsteps", h.steps);
            MC_UnitPowerStore.Set(bp, "looks.weather", h.weather);
            MC_UnitPowerStore.Set(bp, "looks.deathLook", h.death);
            MC_UnitPowerStore.Set(bp, "looks.footColour", top);

            // Body colour: the hero's tint, else its skin, else a known skin tone, else a default.
            Color body = h.tint ?? h.skin ?? (Skins.TryGetValue(h.name, out Color known) ? known : new Color(0.95f, 0.79f, 0.66f));
            // Body tint is always switched on at full strength. Darth Vader, with no tint or skin
            // set, would take the dark suit colour from Skins. A hero in none of them gets the
            // default tone.
            MC_UnitPowerStore.Set(bp, "looks.bodyTint", true);
            MC_UnitPowerStore.Set(bp, "looks.bodyColour", new Vector3(body.r, body.g, body.b));
            MC_UnitPowerStore.Set(bp, "looks.bodyStrength", 1f);
            // Eye colour keys exist only when the hero sets eyes, since the cleared page no longer
            // holds earlier ones.
            if (h.eyes.HasValue)
            {
                MC_UnitPowerStore.Set(bp, "looks.eyes", true);
                MC_UnitPowerStore.Set(bp, "looks.eyeColour", new Vector3(h.eyes.Value.r, h.eyes.Value.g, h.eyes.Value.b));
            }
            // Afterimages also turn on the effects page and dust, tinted with the Looks colour.
            if (h.afterimages)
            {
                MC_UnitPowerStore.Set(bp, "mvfx.enabled", true);
                MC_UnitPowerStore.Set(bp, "mvfx.afterimages", true);
                MC_UnitPowerStore.Set(bp, "mvfx.afterColour", top);
                MC_UnitPowerStore.Set(bp, "mvfx.dust", true);
            }
            MC_UnitPowerStore.Set(bp, "powerset.auraStyle", h.aura);
            MC_UnitPowerStore.Set(bp, "powerset.eyeGlow", false);
            // Written after the aura and eye-glow keys, so entries here can override them.
            foreach (var ex in h.unitExtra)
                MC_UnitPowerStore.Set(bp, ex.Key, ex.Value);
            if (h.dodge > 0f)
                MC_UnitPowerStore.Set(bp, "powerset.dodge", h.dodge);
            if (h.lastStand)
            {
                MC_UnitPowerStore.Set(bp, "body.enabled", true);
                MC_UnitPowerStore.Set(bp, "body.lastStand", true);
            }

            // The next slot number to fill. After the loop it is one past the last written slot.
            int n = 1;
            foreach (Slot s in h.slots)
            {
                // At most 32 ability slots are written; later entries are dropped.
                if (n > 32) break;
                // The slot stores the catalog position of the first action with this name, not the
                // name itself.
                int ai = Array.FindIndex(MC_AbilityCatalog.Actions, a => a.Name == s.action);
                if (ai < 0) { Debug.LogWarning($"UC++ : premade {h.name}: no ability called {s.action}"); continue; }
                AbAction ab = MC_AbilityCatalog.Actions[ai];
                string p = "ab" + n + ".";
                MC_UnitPowerStore.Set(bp, p + "enabled", true);
                MC_UnitPowerStore.Set(bp, p + "action", ai);
                MC_UnitPowerStore.Set(bp, p + "trigger", s.trigger);
                MC_UnitPowerStore.Set(bp, p + "value", s.value);
                MC_UnitPowerStore.Set(bp, p + "cooldown", s.cooldown);
                // Only the fields the action declares it uses are written, each taken from the
                // catalog's own values for that action.
                if (ab.Uses_(AbUse.Amount)) MC_UnitPowerStore.Set(bp, p + "amount", ab.Amount);
                if (ab.Uses_(AbUse.Radius)) MC_UnitPowerStore.Set(bp, p + "radius", ab.Radius);
                if (ab.Uses_(AbUse.Duration)) MC_UnitPowerStore.Set(bp, p + "duration", ab.Duration);
                if (ab.Uses_(AbUse.Count)) MC_UnitPowerStore.Set(bp, p + "count", ab.Count);
                MC_UnitPowerStore.Set(bp, p + "colour", top);
                if (s.ultimate)
                    MC_UnitPowerStore.Set(bp, p + "ultimate", true);
                foreach (var kv in s.extra)
                    MC_UnitPowerStore.Set(bp, p + kv.Key, kv.Value);
                // A form power turns the slot's advanced fields on.
                if (s.extra.ContainsKey("formPower"))
                    MC_UnitPowerStore.Set(bp, p + "advanced", true);
                // n advances only after a slot is written, so skipped names leave no gaps. Nine
                // written slots end with n = 10 and a slotCount of 9; three slots still give a
                // slotCount of 6.
                n++;
            }
            // The mana strip reads the persisted slot count only: without this a spawner hero
            // fights with six ticks whatever its kit holds.
            MC_UnitPowerStore.Set(bp, "powerset.slotCount", Mathf.Max(6, n - 1));

            // The passives, one "psv" page each, up to eight.
            for (int i = 0; i < h.passives.Count && i < 8; i++)
            {
                // Index 0 is rounded to the int kind, and indices 1 through 4 are copied as
                // floats.
                float[] f = h.passives[i];
                string p = "psv" + (i + 1) + ".";
                MC_UnitPowerStore.Set(bp, p + "enabled", true);
                MC_UnitPowerStore.Set(bp, p + "kind", Mathf.RoundToInt(f[0]));
                MC_UnitPowerStore.Set(bp, p + "power", f[1]);
                MC_UnitPowerStore.Set(bp, p + "value2", f[2]);
                MC_UnitPowerStore.Set(bp, p + "radius", f[3]);
                MC_UnitPowerStore.Set(bp, p + "chance", f[4]);
            }
        }

        // Terrain moves added to these heroes: ability name, trigger, value, cooldown.
        private static readonly Dictionary<string, object[][]> PremadeTerrain = new Dictionary<string, object[][]>
        {
            { "Aang", new[] {
                new object[] { "Earth Wall", ShotIncoming, 0f, 12f },
                new object[] { "Rip and Throw Boulder", EnemyFar, 8f, 9f },
                new object[] { "Stone Spikes", Crowd, 3f, 12f } } },
            { "Hulk", new[] {
                new object[] { "Rip and Throw Boulder", EnemyFar, 8f, 9f },
                new object[] { "Throw Map Prop", Every, 12f, 12f } } },
            { "Shigeo Kageyama (Mob)", new[] {
                new object[] { "Throw Map Prop", EnemyFar, 8f, 10f } } },
            { "Darth Vader", new[] {
                new object[] { "Throw Map Prop", EnemyFar, 8f, 12f } } },
            { "Eren Yeager", new[] {
                new object[] { "Rip and Throw Boulder", EnemyFar, 10f, 12f } } },
            { "Saitama", new[] {
                new object[] { "Rip and Throw Boulder", EnemyFar, 12f, 20f } } },
        };

        /// <summary>
        /// Adds table-listed terrain abilities to the first free ability slots of each matching
        /// hero, then saves the unit. The e[1] entry is unboxed as int, and e[2] and e[3] as float.
        /// Table entries must hold exactly those types: a literal 8 in place of 8f throws
        /// InvalidCastException, which is caught and logged per unit.
        /// </summary>
        private static void AddTerrain(List<UnitBlueprint> made)
        {
            MC_DatabaseMaster db = MC_DatabaseMaster._instance;
            foreach (UnitBlueprint bp in made)
            {
                try
                {
                    // A unit that already has the terrain marker is skipped, so running this again
                    // adds nothing.
                    if (bp == null || bp.Entity == null || MC_UnitPowerStore.I(bp, "premade.terrain") > 0)
                        continue;
                    string name = bp.Entity.Name;
                    if (!PremadeTerrain.TryGetValue(name, out var ents))
                        continue;
                    // Set before any slot is written, so a throw later in this block still leaves
                    // the marker on.
                    MC_UnitPowerStore.Set(bp, "premade.terrain", 1);    // done: never added twice
                    // hi starts from the stored slot count so the new count never shrinks.
                    int j = 1, hi = MC_UnitPowerStore.I(bp, "powerset.slotCount");
                    foreach (object[] e in ents)
                    {
                        // An ability name missing from the catalog is skipped silently and uses no
                        // slot.
                        int ai = Array.FindIndex(MC_AbilityCatalog.Actions, a => a.Name == (string)e[0]);
                        if (ai < 0)
                            continue;
                        // j carries over between entries. If ab1 through ab4 are enabled, Aang's
                        // three moves land in ab5, ab6 and ab7, and hi becomes 7.
                        while (j <= 32 && MC_UnitPowerStore.B(bp, "ab" + j + ".enabled"))
                            j++;
                        // Once all 32 slots are taken, the remaining entries are dropped.
                        if (j > 32)
                            break;
                        AbAction ab = MC_AbilityCatalog.Actions[ai];
                        string p = "ab" + j + ".";
                        MC_UnitPowerStore.Set(bp, p + "enabled", true);
                        MC_UnitPowerStore.Set(bp, p + "action", ai);
                        MC_UnitPowerStore.Set(bp, p + "trigger", (int)e[1]);
                        MC_UnitPowerStore.Set(bp, p + "value", (float)e[2]);
                        MC_UnitPowerStore.Set(bp, p + "cooldown", (float)e[3]);
                        // Unlike Dress, all four catalog fields are written whatever the action
                        // uses, and no slot colour is set.
                        MC_UnitPowerStore.Set(bp, p + "amount", ab.Amount);
                        MC_UnitPowerStore.Set(bp, p + "radius", ab.Radius);
                        MC_UnitPowerStore.Set(bp, p + "duration", ab.Duration);
                        MC_UnitPowerStore.Set(bp, p + "count", ab.Count);
                        hi = Mathf.Max(hi, j);
                        j++;
                    }
                    // Mirrors Dress: never fewer than six mana ticks.
                    MC_UnitPowerStore.Set(bp, "powerset.slotCount", Mathf.Max(6, hi));
                    // Edited(name) is read before the save, and its negation is passed to Remember
                    // afterwards.
                    bool sticky = Edited(name);
                    // The unit is saved under its database GUID, with its name used for both name
                    // arguments.
                    MC_SaveLoad._instance.Save(db.GetItemGUID(bp, AssetType.Units), AssetType.Units, name, name);
                    Remember(name, !sticky);
                }
                catch (Exception e)
                {
                    // One failing unit is logged and the loop moves on to the next.
                    Debug.LogWarning($"UC++ : terrain moves for {(bp != null && bp.Entity != null ? bp.Entity.Name : "?")}: {e.Message}");
                }
            }
        }

        // Move styles per hero: windup, grab, air.
        private static readonly Dictionary<string, int[]> PremadeMoves = new Dictionary<string, int[]>
        {
            { "Hulk",                        new[] { 4, 1, 0 } },
            { "All Might",                   new[] { 4, 2, 2 } },
            { "All Might (Young)",           new[] { 3, 2, 2 } },
            { "All Might (Weakened)",        new[] { 3, 0, 0 } },
            { "All For One (Prime)",         new[] { 3, 1, 0 } },
            { "Tomura Shigaraki (League)",   new[] { 2, 1, 0 } },
            { "Tomura Shigaraki (Awakened)", new[] { 3, 1, 1 } },
            { "All For One (Old)",           new[] { 3, 1, 0 } },
            { "Monkey D. Luffy",             new[] { 3, 3, 2 } },
            { "Goku",                        new[] { 2, 0, 2 } },
            { "Vegeta",                      new[] { 2, 0, 2 } },
            { "Saitama",                     new[] { 1, 0, 0 } },
            { "Ryomen Sukuna",               new[] { 2, 2, 2 } },
            { "Yuji Itadori",                new[] { 3, 1, 2 } },
            { "Eren Yeager",                 new[] { 4, 2, 0 } },
            { "Adam Smasher",                new[] { 4, 1, 0 } },
            { "Maine",                       new[] { 4, 2, 0 } },
            { "Darth Vader",                 new[] { 3, 4, 0 } },
            { "Shigeo Kageyama (Mob)",       new[] { 0, 4, 0 } },
            { "Levi Ackerman",               new[] { 2, 0, 2 } },
            { "Killua Zoldyck",              new[] { 2, 0, 1 } },
            { "Izuku Midoriya",              new[] { 3, 0, 2 } },
            { "Gojo Satoru (Young)",         new[] { 3, 0, 1 } },
            { "Gojo Satoru (Shinjuku)",      new[] { 3, 0, 1 } },
            { "Ryomen Sukuna (Shinjuku)",    new[] { 3, 0, 1 } },
            { "Ryomen Sukuna (Heian)",       new[] { 3, 0, 1 } },
            { "Mahoraga",                    new[] { 3, 0, 1 } },
            { "Yuji Itadori (Shinjuku)",     new[] { 3, 0, 1 } },
            { "Mahito (Instant Spirit Body)",new[] { 3, 0, 1 } },
            { "Shoto Todoroki (Final War)",  new[] { 3, 0, 1 } },
            { "Izuku Midoriya (Dark Deku)",  new[] { 3, 0, 2 } },
            { "Izuku Midoriya (Final War)",  new[] { 3, 0, 2 } },
            { "Katsuki Bakugo",              new[] { 3, 0, 1 } },
            { "Katsuki Bakugo (Pro)",        new[] { 3, 0, 1 } },
            { "Endeavor",                    new[] { 3, 0, 1 } },
            { "Endeavor (Flame Hero)",       new[] { 3, 0, 1 } },
            { "Naruto Uzumaki",              new[] { 3, 0, 2 } },
            { "Jotaro Kujo",                 new[] { 3, 2, 0 } },
            { "Thor",                        new[] { 4, 0, 1 } },
            { "Gon Freecss",                 new[] { 4, 0, 0 } },
        };

        /// <summary>
        /// Writes a matching hero's windup, grab and air styles from its triple, plus a fixed 20
        /// grab chance and 60 grab damage, then saves the unit. Hulk's { 4, 1, 0 } gives windup 4,
        /// grab 1 and air 0.
        /// </summary>
        private static void AddMoves(List<UnitBlueprint> made)
        {
            MC_DatabaseMaster db = MC_DatabaseMaster._instance;
            foreach (UnitBlueprint bp in made)
            {
                try
                {
                    // The moves marker makes this a one-time step per unit.
                    if (bp == null || bp.Entity == null || MC_UnitPowerStore.I(bp, "premade.moves") > 0)
                        continue;
                    string name = bp.Entity.Name;
                    if (!PremadeMoves.TryGetValue(name, out var m))
                        continue;
                    MC_UnitPowerStore.Set(bp, "premade.moves", 1);
                    MC_UnitPowerStore.Set(bp, "move.windup", m[0]);
                    MC_UnitPowerStore.Set(bp, "move.grab", m[1]);
                    MC_UnitPowerStore.Set(bp, "move.grabChance", 20f);
                    MC_UnitPowerStore.Set(bp, "move.grabDamage", 60f);
                    MC_UnitPowerStore.Set(bp, "move.air", m[2]);
                    bool sticky = Edited(name);
                    MC_SaveLoad._instance.Save(db.GetItemGUID(bp, AssetType.Units), AssetType.Units, name, name);
                    Remember(name, !sticky);
                }
                catch (Exception e)
                {
                    // Failures are logged per unit and do not stop the loop.
                    Debug.LogWarning($"UC++ : moves for {(bp != null && bp.Entity != null ? bp.Entity.Name : "?")}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Gives each hero listed in MC_Tiers.SigOrder its signature passive, with kind 97 plus its
        /// position, so position 2 gives kind 99. The passive goes into the first free psv slot
        /// with fixed power 30, value2 5, radius 4 and chance 30. The unit is then saved.
        /// </summary>
        private static void AddSignatures(List<UnitBlueprint> made)
        {
            MC_DatabaseMaster db = MC_DatabaseMaster._instance;
            foreach (UnitBlueprint bp in made)
            {
                try
                {
                    if (bp == null || bp.Entity == null || MC_UnitPowerStore.I(bp, "premade.sig") > 0)
                        continue;
                    string name = bp.Entity.Name;
                    int t = System.Array.IndexOf(MC_Tiers.SigOrder, name);
                    if (t < 0)
                        continue;
                    int kind = 97 + t;      // the signature kinds start at 97
                    int free = -1;
                    // Remembers the first disabled slot, but a matching kind in any enabled slot
                    // cancels the add. With psv1 holding another kind, psv2 free and psv3 holding
                    // this kind, free is 2 after j = 2 and becomes 0 at j = 3.
                    for (int j = 1; j <= 8; j++)
                    {
                        if (MC_UnitPowerStore.B(bp, "psv" + j + ".enabled") && MC_UnitPowerStore.I(bp, "psv" + j + ".kind") == kind)
                        { free = 0; break; }        // already has it: the marker still goes on
                        if (free < 0 && !MC_UnitPowerStore.B(bp, "psv" + j + ".enabled"))
                            free = j;
                    }
                    MC_UnitPowerStore.Set(bp, "premade.sig", 1);    // the marker goes on however it is filled
                    // free stays -1 when all eight slots are enabled with other kinds. Then
                    // nothing is added, but the marker is still set and the unit is still saved.
                    if (free > 0)
                    {
                        string p = "psv" + free + ".";
                        MC_UnitPowerStore.Set(bp, p + "enabled", true);
                        MC_UnitPowerStore.Set(bp, p + "kind", kind);
                        MC_UnitPowerStore.Set(bp, p + "power", 30f);
                        MC_UnitPowerStore.Set(bp, p + "value2", 5f);
                        MC_UnitPowerStore.Set(bp, p + "radius", 4f);
                        MC_UnitPowerStore.Set(bp, p + "chance", 30f);
                    }
                    bool sticky = Edited(name);
                    MC_SaveLoad._instance.Save(db.GetItemGUID(bp, AssetType.Units), AssetType.Units, name, name);
                    Remember(name, !sticky);
                }
                catch (Exception e)
                {
                    // Failures are logged per unit, and the loop carries on.
                    Debug.LogWarning($"UC++ : signature passive for {(bp != null && bp.Entity != null ? bp.Entity.Name : "?")}: {e.Message}");
                }
            }
        }

        private static readonly HashSet<string> Looks3 = new HashSet<string>
        {
            "Ichigo Kurosaki", "Byakuya Kuchiki", "Naruto Uzumaki", "Sasuke Uchiha", "Pain",
            "Monkey D. Luffy", "Tomura Shigaraki (League)", "Izuku Midoriya", "Izuku Midoriya (Dark Deku)",
            "Izuku Midoriya (Final War)",
            "Katsuki Bakugo", "Katsuki Bakugo (Pro)", "Endeavor", "Endeavor (Flame Hero)",
            "Shoto Todoroki", "Shoto Todoroki (Final War)",
            "Itachi Uchiha", "DIO", "Jotaro Kujo", "Giorno Giovanna", "Josuke Higashikata",
            "Tanjiro Kamado", "Zenitsu Agatsuma",
            "David Martinez", "V", "Rebecca", "Goku", "Vegeta",
            "Tomura Shigaraki (Awakened)",
        };

        private static readonly HashSet<string> Weapons7 = new HashSet<string>
        {
            "Aizen (Kyoka Suigetsu)", "Aizen (Hogyoku Chrysalis)", "Aizen (Hogyoku Butterfly)", "Aizen (Final)",
            "Byakuya Kuchiki", "Sasuke Uchiha", "Itachi Uchiha", "Trafalgar Law", "Kyojuro Rengoku",
            "Zenitsu Agatsuma", "Aki Hayakawa", "Darth Vader", "Thor", "Sung Jinwoo", "Aang", "Mahoraga",
        };

        // Shoto Todoroki's ice and fire colours.
        private static readonly Vector3 TodoIce = new Vector3(0.65f, 0.9f, 1f);
        private static readonly Vector3 TodoFire = new Vector3(1f, 0.42f, 0.08f);

        // Heroes whose page is stamped with their own version.
        private static readonly HashSet<string> Reworked = new HashSet<string>
        {
            "Naoya Zenin (Clan Head)", "Gojo Satoru", "Ryomen Sukuna", "Mahito", "Gon Freecss", "Izuku Midoriya",
            "Goku", "Vegeta", "Piccolo", "Shigeo Kageyama (Mob)", "Ichigo Kurosaki", "Monkey D. Luffy",
            "David Martinez", "Roronoa Zoro", "All Might", "Shoto Todoroki", "Saitama", "Tanjiro Kamado",
            "Naruto Uzumaki", "Levi Ackerman", "Lucy", "Rebecca", "Maine", "Adam Smasher",
            "Johnny Silverhand", "V", "Yuji Itadori", "Megumi Fushiguro", "Jogo", "Hakari Kinji",
            "Hiromi Higuruma",
            "Naoya Zenin", "Gojo Satoru (Young)", "Gojo Satoru (Shinjuku)", "Ryomen Sukuna (Shinjuku)",
            "Ryomen Sukuna (Heian)", "Mahoraga", "Yuji Itadori (Shinjuku)", "Mahito (Instant Spirit Body)",
            "Sasuke Uchiha", "Itachi Uchiha", "Pain", "Trafalgar Law", "Byakuya Kuchiki",
            "Eren Yeager", "Zenitsu Agatsuma", "Kyojuro Rengoku", "Killua Zoldyck",
            "DIO", "Jotaro Kujo", "Giorno Giovanna", "Sung Jinwoo", "The Flash",
            "Darth Vader", "Aang", "Thor", "Hulk", "Dagon",
            "Tomura Shigaraki (League)", "Izuku Midoriya (Dark Deku)", "Izuku Midoriya (Final War)",
            "Katsuki Bakugo", "Katsuki Bakugo (Pro)", "Endeavor", "Endeavor (Flame Hero)",
            "Shoto Todoroki (Final War)",
            "Josuke Higashikata", "Tomura Shigaraki (Awakened)", "Enrico Pucci", "Julius Novachrono",
            "Lich", "Revchi Salik", "Lucius Zogratis",
            "Aizen (Kyoka Suigetsu)", "Aizen (Hogyoku Chrysalis)", "Aizen (Hogyoku Butterfly)",
            "Aizen (Final)", "Ichigo (Bankai)", "Ichigo (Hollow Mask)", "Ichigo (Vasto Lorde)",
            "Denji (Chainsaw Man)", "Makima", "Power",
            "Aki Hayakawa",
        };

        // Skin tones for heroes that bring no tint or skin of their own.
        private static readonly Dictionary<string, Color> Skins = new Dictionary<string, Color>
        {
            { "Monkey D. Luffy", new Color(0.86f, 0.64f, 0.47f) },
            { "Roronoa Zoro", new Color(0.840f, 0.620f, 0.450f) },
            { "Trafalgar Law", new Color(0.800f, 0.600f, 0.440f) },
            { "Gon Freecss", new Color(0.900f, 0.700f, 0.520f) },
            { "Eren Yeager", new Color(0.920f, 0.740f, 0.600f) },
            { "Ryomen Sukuna", new Color(0.930f, 0.760f, 0.640f) },
            { "DIO", new Color(0.980f, 0.880f, 0.800f) },
            { "Killua Zoldyck", new Color(0.980f, 0.880f, 0.800f) },
            { "Byakuya Kuchiki", new Color(0.980f, 0.880f, 0.800f) },
            { "Darth Vader", new Color(0.10f, 0.10f, 0.12f) },          // his suit
            { "The Flash", new Color(0.75f, 0.12f, 0.12f) },            // his suit
            { "Jogo", new Color(0.88f, 0.84f, 0.76f) },
        };
    }
}
