/*
 * Works out how each blow should land and turns that into changes to damage, status effects,
 * guards, limbs, combos, beam clashes and mounts. Per-unit settings are read from the unit
 * blueprint's stored fields into a cached Cfg, and Register hooks the handlers below into MC_Hooks
 * and Harmony once. On a hit, Attack scales damage by the victim's resistance to the attacker's
 * damage type and leaves that type in lastVictim/lastType for Taken. Taken then rolls limbs, combo
 * timing and status effects. GuardDefend runs on the defence side for parries and broken guards.
 * Several caches are registered with MC_BattleReset.Track, and most are also cleared outright when
 * they pass a size cap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Landfall.TABS;
using GarneNo.Fields;
using UnityEngine;

namespace GarneNo {
    /// <summary>
    /// Mechanics 2: what a fight FEELS like, not what it does to a bar. A unit blueprint carries a guard with a
    /// read, a stamina that breaks, weapons and abilities with their own kind, resistances to those kinds, status
    /// effects a blow can hang on the target, and—if it likes—limbs it can lose for good.
    /// </summary>
    public static class MC_Mech2 {
        #region Kinds

        /// <summary>
        /// Damage type indices. They index TypeNames, TypeColours, Cfg.res and each
        /// ResistPresetTaken row, so all of these must keep this same order.
        /// </summary>
        public const int TNeutral = 0, TSlash = 1, TBlunt = 2, TPierce = 3, TFire = 4, TIce = 5,
            TLightning = 6, TKi = 7, TCursed = 8;

        /// <summary>
        /// Besides labelling enums, these names form stored field keys ("m2types.res" + name), so
        /// renaming one changes which stored value Read and Summary look up.
        /// </summary>
        public static readonly string[] TypeNames = {
            "Neutral", "Slash", "Blunt", "Pierce", "Fire", "Ice", "Lightning", "Ki", "Cursed"
        };

        /// <summary>
        /// Status indices into StatusNames and StatusColours. 0 means no status, and Apply ignores
        /// it.
        /// </summary>
        public const int SNone = 0, SBleed = 1, SBurn = 2, SFreeze = 3, SShock = 4, SPoison = 5, SFear = 6, SCharm = 7;
        public static readonly string[] StatusNames = { "None", "Bleed", "Burn", "Freeze", "Shock", "Poison", "Fear", "Charm" };

        /// <summary>
        /// One colour per status, in StatusNames order. Apply uses it for the floating text and for
        /// the effects it spawns.
        /// </summary>
        internal static readonly Color[] StatusColours = {
            Color.white, new Color(0.8f, 0.05f, 0.08f), new Color(1f, 0.45f, 0.1f), new Color(0.6f, 0.9f, 1f),
            new Color(1f, 0.95f, 0.35f), new Color(0.45f, 1f, 0.3f), new Color(0.55f, 0.2f, 0.8f), new Color(1f, 0.45f, 0.8f)
        };

        /// <summary>
        /// One colour per damage type, in TypeNames order.
        /// </summary>
        internal static readonly Color[] TypeColours = {
            Color.white, new Color(0.9f, 0.9f, 1f), new Color(0.85f, 0.7f, 0.5f), new Color(0.8f, 0.85f, 0.9f),
            new Color(1f, 0.45f, 0.1f), new Color(0.6f, 0.9f, 1f), new Color(1f, 0.95f, 0.35f),
            new Color(0.45f, 0.8f, 1f), new Color(0.55f, 0.15f, 0.75f)
        };

        // Resistance presets: what a fighter of that sort takes in each type (%). Applied on top of the fields.
        public static readonly string[] ResistPresets = {
            "None", "Armoured", "Fire elemental", "Ice elemental", "Storm spirit",
            "Stone - golem", "Cursed spirit", "Beast (fur and hide)", "Machine"
        };

        /// <summary>
        /// Percent of each type taken, one row per ResistPresets entry and one column per type.
        /// Read multiplies the chosen row into Cfg.res, so an Armoured unit takes 70/100 = 0.7 of a
        /// Slash hit before its own fields apply.
        /// </summary>
        private static readonly float[][] ResistPresetTaken = {
            //        neut  slash blunt pierce fire    ice     lightning ki      cursed
            new[] {
                100f, 100f, 100f, 100f, 100f, 100f, 100f, 100f, 100f
            }, // None
            new[] {
                100f, 70f, 110f, 85f, 100f, 100f, 115f, 100f, 100f
            }, // Armoured
            new[] {
                100f, 90f, 100f, 90f, 0f, 150f, 100f, 100f, 100f
            }, // Fire elemental
            new[] {
                100f, 100f, 120f, 100f, 150f, 0f, 100f, 100f, 100f
            }, // Ice elemental
            new[] {
                100f, 80f, 100f, 80f, 100f, 120f, 0f, 120f, 100f
            }, // Storm spirit
            new[] {
                100f, 50f, 130f, 50f, 80f, 110f, 80f, 100f, 100f
            }, // Stone / golem
            new[] {
                100f, 75f, 75f, 75f, 100f, 100f, 100f, 150f, 25f
            }, // Cursed spirit
            new[] {
                100f, 115f, 100f, 100f, 130f, 70f, 100f, 100f, 100f
            }, // Beast
            new[] {
                100f, 85f, 100f, 80f, 100f, 110f, 175f, 100f, 100f
            } // Machine
        };

        #endregion

        #region Settings

        /// <summary>
        /// The resolved mechanics settings of one unit. A default instance (Plain) stands for units
        /// with no stored data.
        /// </summary>
        internal sealed class Cfg {
            /// <summary>0 Follow the setting, 1 Always, 2 Never (limbs: 1 Never, 2 Easily).</summary>
            public int parryMode, staminaMode, limbMode;

            /// <summary>
            /// These defaults survive only when Read finds no store entry, or when Read throws
            /// before reaching the field.
            /// </summary>
            public float parryChance = 35f, parryReflect = 50f;
            public float staminaMax = 100f;
            public int weaponType; // 0 = none / Neutral, else TypeNames index
            /// <summary>
            /// Read maps a stored 0 ("Auto") to -1 here and 1..9 to type indices 0..8.
            /// </summary>
            public int abilityType = -1; // -1 = Automatic: the element already on the ability
            /// <summary>
            /// Damage multiplier per type index. Index 0 (Neutral) is never rewritten by Read, so
            /// it stays 1.
            /// </summary>
            public readonly float[] res = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
            public int status; // what a hit may cause
            public float statusChance = 25f, statusTime = 3f, statusPower = 1f;
            public bool statusImmune;
            /// <summary>
            /// Set only when Read got through every field without an exception.
            /// </summary>
            public bool any;

            /// <summary>
            /// Mode 1 forces parries on and mode 2 forces them off; mode 0 defers to the global
            /// MC_Mech2Cfg switch.
            /// </summary>
            public bool ParryOn => parryMode == 1 || (parryMode == 0 && MC_Mech2Cfg.On(MC_Mech2Cfg.Parry));
            public bool StaminaOn => staminaMode == 1 || (staminaMode == 0 && MC_Mech2Cfg.On(MC_Mech2Cfg.Stamina));
            /// <summary>
            /// Limbs use a different enum order from parry and stamina: 2 ("Easily") forces it on,
            /// 1 ("Never") forces it off.
            /// </summary>
            public bool LimbsOn => limbMode == 2 || (limbMode == 0 && MC_Mech2Cfg.On(MC_Mech2Cfg.Limbs));
        }

        /// <summary>
        /// The shared settings returned for null handlers and for blueprints without stored data.
        /// </summary>
        static readonly Cfg Plain = new Cfg();
        /// <summary>
        /// Per-handler cache of resolved settings, cleared through MC_BattleReset.Track between
        /// battles.
        /// </summary>
        static readonly Dictionary<DataHandler, Cfg> cfgs = MC_BattleReset.Track(new Dictionary<DataHandler, Cfg>());
        // -1 unknown / 0 no / 1 yes. Cached: the field exists only when the UC++ core does.
        private static int crossFields = -1;
        /// <summary>
        /// Resolves a handler's settings once and then serves them from cfgs. A null handler gets
        /// Plain and is not cached.
        /// </summary>
        internal static Cfg For(DataHandler d) {
            if (d == null) {
                return Plain;
            }

            if (cfgs.TryGetValue(d, out var c)) {
                return c;
            }

            // A handler without a unit reads as a null blueprint, which yields Plain. That Plain
            // is cached like any other result.
            c = Read(d.unit != null ? d.unit.unitBlueprint : null);
            // Crude cap: past 800 handlers the whole cache is dropped and refilled on demand.
            if (cfgs.Count > 800) {
                cfgs.Clear();
            }

            cfgs[d] = c;
            return c;
        }

        internal static Cfg For(Unit u) => u != null ? For(u.data) : Plain;

        /// <summary>
        /// Builds a Cfg from the blueprint's stored fields, clamping enum values into range so
        /// later array lookups cannot go out of bounds.
        /// </summary>
        static Cfg Read(UnitBlueprint bp) {
            // No store entry at all means the unit keeps every default, and the shared instance is
            // returned.
            if (bp == null || MC_UnitPowerStore.Get(bp, false) == null) {
                return Plain;
            }

            var c = new Cfg();
            try {
                c.parryMode = MC_UnitPowerStore.I(bp, "m2guard.parry");
                c.parryChance = MC_UnitPowerStore.F(bp, "m2guard.parryChance");
                c.parryReflect = MC_UnitPowerStore.F(bp, "m2guard.parryReflect");
                c.staminaMode = MC_UnitPowerStore.I(bp, "m2guard.stamina");
                var sm = MC_UnitPowerStore.F(bp, "m2guard.staminaMax");
                // A stored 0 (the field's default, labelled "0 = 100") or a negative value falls
                // back to 100.
                c.staminaMax = sm > 0f ? sm : 100f;
                c.limbMode = MC_UnitPowerStore.I(bp, "m2guard.limbs");
                c.weaponType = Mathf.Clamp(MC_UnitPowerStore.I(bp, "m2types.weapon"), 0, TypeNames.Length - 1);
                // Clamping to 0..9 and then subtracting 1 turns the stored enum into -1..8. For
                // example, a stored 5 gives 4, which is Fire, and a stored 0 gives -1 (automatic).
                c.abilityType = Mathf.Clamp(MC_UnitPowerStore.I(bp, "m2types.ability"), 0, TypeNames.Length) - 1;
                // An out-of-range preset index clamps to the nearest row instead of throwing.
                var preset = ResistPresetTaken[Mathf.Clamp(MC_UnitPowerStore.I(bp, "m2types.preset"), 0,
                    ResistPresetTaken.Length - 1)];
                for (var t = 1; t < TypeNames.Length; t++) {
                    // The field is a resistance percentage: weak = max(0, 1 - r/100). With r = 50
                    // on the Armoured preset, Slash gives 0.5 × 70 / 100 = 0.35. With r = -50 it
                    // gives 1.5 × 0.7 = 1.05. Any r ≥ 100 gives 0, which is immunity whatever the
                    // preset says.
                    var weak = Mathf.Max(0f, 1f - MC_UnitPowerStore.F(bp, "m2types.res" + TypeNames[t]) / 100f);
                    c.res[t] = weak * preset[t] / 100f;
                }

                c.status = Mathf.Clamp(MC_UnitPowerStore.I(bp, "m2status.kind"), 0, StatusNames.Length - 1);
                c.statusChance = MC_UnitPowerStore.F(bp, "m2status.chance");
                // Durations below 0.3 s are raised to 0.3 s, the same floor Apply uses.
                c.statusTime = Mathf.Max(0.3f, MC_UnitPowerStore.F(bp, "m2status.seconds"));
                // Strength is stored as a percent, so 100 becomes 1.0. Negative values become 0.
                c.statusPower = Mathf.Max(0f, MC_UnitPowerStore.F(bp, "m2status.power") / 100f);
                c.statusImmune = MC_UnitPowerStore.B(bp, "m2status.immune");
                c.any = true;
            } catch (Exception e) {
                Debug.LogWarning("UC++ : mechanics settings of a unit: " + e.Message);
            }

            return c;
        }

        #endregion

        #region Sections

        static bool registered;

        /// <summary>
        /// Wires all handlers into MC_Hooks, the melee kit and Harmony. The registered flag makes
        /// repeat calls no-ops. A Harmony failure is only logged, and the MC_Hooks handlers stay
        /// registered.
        /// </summary>
        public static void Register() {
            if (registered) {
                return;
            }

            registered = true;
            MC_Mech2Cfg.Init();
            MC_UnitPowerStore.AddSections(AddSections);
            MC_Hooks.Summary += Summary;
            MC_Hooks.AttackMods.Add(Attack); // the resistance multiply
            MC_Hooks.Defences.Add(GuardDefend); // parry and guard break
            MC_Hooks.Intercepts.Add(ClashIntercept); // an opposing beam cutting through
            MC_Hooks.HitTaken += Taken;
            MC_Hooks.Died += Died;
            MC_Hooks.Guarded += Guarded;
            MC_Hooks.UnitScanned += Scanned;
            // Adds two weapon blocks: a per-weapon damage type (read back through
            // MC_M2WeaponType.Of in TypeOf) and per-weapon on-hit statuses.
            MC_MeleeKit.Add(MC_MeleeKit.B("m2type", "Damage Type (mechanics)", typeof(MC_M2WeaponType), 0,
                MC_MeleeKit.F("type", UI_FieldType.Enum, "Type:" + string.Join("/", TypeNames))));
            MC_MeleeKit.Add(MC_MeleeKit.B("m2status", "Status Effects On Hit", typeof(MC_M2WeaponStatus), 2,
                MC_MeleeKit.F("kind", UI_FieldType.Enum, "Its hits cause:" + string.Join("/", StatusNames)),
                MC_MeleeKit.F("chance", MC_MeleeKit.Fl, "Chance %"),
                MC_MeleeKit.F("seconds", MC_MeleeKit.Fl, "Lasts (s)"),
                MC_MeleeKit.F("power", MC_MeleeKit.Fl, "Strength %")));
            try {
                // One Harmony instance for every patch below. Each Patch call guards itself, so
                // one missing target does not stop the rest.
                var hm = new Harmony("garneno.ucpp.mech2");
                // The ability whose hit is being dealt, recorded before and restored after each ability hit.
                Patch(hm, AccessTools.Method(typeof(MC_AnimeKit), "Hurt",
                    new[] { typeof(MC_AbilityCtx), typeof(DataHandler), typeof(float), typeof(Vector3), typeof(float) }),
                    nameof(BeforeHurt), nameof(AfterHurt));
                // A move named like a beam gets a probe; a real beam run takes it off again.
                Patch(hm, AccessTools.Method(typeof(MC_AnimeKit), "RunNow"),
                    nameof(BeforeRun), null);
                // BeforeBeam removes the probe that BeforeRun attached when the ability turns out
                // to run as a real beam.
                Patch(hm, AccessTools.Method(typeof(MC_AnimeKit), "Beam"),
                    nameof(BeforeBeam), null);
                // The last ability that ran, for the damage type and the hit read.
                Patch(hm, AccessTools.Method(typeof(MC_UnitPowers), "DoAction"),
                    null, "AfterDoAction", typeof(MC_UnitPowers));
                // Prefix that makes a broken guard stop blocking projectiles.
                Patch(hm, AccessTools.Method(typeof(BlockMove), "ProjectileBlock"),
                    nameof(BeforeProjectileBlock), null);
            } catch (Exception e) {
                Debug.LogWarning("UC++ : mechanics hooks failed: " + e.Message);
            }
        }

        /// <summary>
        /// Applies one prefix and/or postfix, looked up by method name on owner (MC_Mech2 by
        /// default). That is how the DoAction postfix can live on MC_UnitPowers. A null target or a
        /// failed patch is logged and skipped.
        /// </summary>
        static void Patch(Harmony h, MethodBase target, string prefix, string postfix, Type owner = null) {
            if (target == null) {
                Debug.LogWarning("UC++ : mechanics hook target missing (" + (prefix ?? postfix) + ")");
                return;
            }

            try {
                var o = owner ?? typeof(MC_Mech2);
                h.Patch(target,
                    prefix == null ? null : new HarmonyMethod(o, prefix),
                    postfix == null ? null : new HarmonyMethod(o, postfix),
                    null, null);
            } catch (Exception e) {
                Debug.LogWarning("UC++ : mechanics hook " + target.Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Turns a params list into an array, for inline section definitions.
        /// </summary>
        static MC_UnitPowerStore.Def[] Defs(params MC_UnitPowerStore.Def[] d) => d;

        static MC_UnitPowerStore.Def D(string key, UI_FieldType type, string label, object def) =>
            MC_UnitPowerStore.D(key, type, label, def);

        // The field only exists when the UC++ core does.
        internal static bool CrossFields {
            get {
                // The reflection lookup runs once, and the answer is kept in crossFields as 1 or
                // 0.
                if (crossFields < 0) {
                    crossFields = typeof(MC_UnitPowerStore).GetField("CrossSectionFields",
                        BindingFlags.Public | BindingFlags.Static) != null
                        ? 1
                        : 0;
                }

                return crossFields == 1;
            }
        }

        /// <summary>
        /// Adds this file's editor sections to the blueprint store's section list. The list is
        /// mutated in place, and existing entries are replaced rather than reordered.
        /// </summary>
        static void AddSections(List<KeyValuePair<string, MC_UnitPowerStore.Def[]>> sections) {
            var kinds = string.Join("/", TypeNames);
            // Index of the first section whose key starts with "guard|", or -1 when there is none.
            var g = sections.FindIndex(kv => kv.Key != null && kv.Key.StartsWith("guard|")); // the plugin's own guard section

            // Two layouts hold the same six guard and limb settings: appended to the existing
            // guard section with full dotted keys, or in a section of their own.
            if (CrossFields && g >= 0) {
                // Merged onto the unit's existing guard section, which keeps its place in the list.
                var l = new List<MC_UnitPowerStore.Def>(sections[g].Value);
                l.Add(D("m2guard.parry", UI_FieldType.Enum, "Swing-back parry:Follow the setting/Always/Never", 0));
                l.Add(D("m2guard.parryChance", UI_FieldType.Float, "Swing-back parry chance %", 35f));
                l.Add(D("m2guard.parryReflect", UI_FieldType.Float, "Swing-back parry reflects % of the hit", 50f));
                l.Add(D("m2guard.stamina", UI_FieldType.Enum, "Guard stamina and guard break:Follow the setting/Always/Never", 0));
                l.Add(D("m2guard.staminaMax", UI_FieldType.Float, "Guard stamina (0 = 100)", 0f));
                // Writes the widened array back at the same index, so the guard section keeps its
                // place in the editor.
                sections[g] = new KeyValuePair<string, MC_UnitPowerStore.Def[]>(sections[g].Key, l.ToArray());
                // In the merged layout the limb setting gets its own small section, because it is
                // not part of the guard section.
                sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m2limbs|Limbs", Defs(
                    D("m2guard.limbs", UI_FieldType.Enum, "Losing limbs:Follow the setting/Never/Easily", 0))));
            } else {
                sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m2guard|Parry, Stamina and Limbs", Defs(
                    D("parry", UI_FieldType.Enum, "Parry (perfect block):Follow the setting/Always/Never", 0),
                    D("parryChance", UI_FieldType.Float, "Parry chance when swinging back %", 35f),
                    D("parryReflect", UI_FieldType.Float, "A parry reflects % of the hit", 50f),
                    D("stamina", UI_FieldType.Enum, "Guard stamina and guard break:Follow the setting/Always/Never", 0),
                    D("staminaMax", UI_FieldType.Float, "Guard stamina (0 = 100)", 0f),
                    D("limbs", UI_FieldType.Enum, "Losing limbs:Follow the setting/Never/Easily", 0))));
            }

            // Weapon and ability pickers. The ability enum has one extra leading "Auto" entry,
            // which Read removes with its -1 shift.
            var tdef = new List<MC_UnitPowerStore.Def> {
                D("weapon", UI_FieldType.Enum, "Weapon hits are:" + kinds, 0),
                D("ability", UI_FieldType.Enum, "Ability hits are:Auto (from the ability's element)/" + kinds, 0)
            };
            // One resistance field per non-Neutral type, named "res" + type name, which matches
            // the keys Read and Summary build.
            for (var t = 1; t < TypeNames.Length; t++) {
                tdef.Add(D("res" + TypeNames[t], UI_FieldType.Float, TypeNames[t] + " resistance % (negative = weak to it, 100 = immune)", 0f));
            }

            tdef.Add(D("preset", UI_FieldType.Enum, "Resistance preset (stacks with the fields above):" + string.Join("/", ResistPresets), 0));

            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m2types|Damage Types and Resistances", tdef.ToArray()));
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m2status|Status Effects On Hit", Defs(
                D("kind", UI_FieldType.Enum, "Its hits cause:" + string.Join("/", StatusNames), 0),
                D("chance", UI_FieldType.Float, "Chance %", 25f),
                D("seconds", UI_FieldType.Float, "Lasts (s)", 3f),
                D("power", UI_FieldType.Float, "Strength %", 100f),
                D("immune", UI_FieldType.Toggle, "Immune to these status effects", false))));
            // The combo and mount sections are appended after the status section, so the
            // per-ability pass below sees them too.
            AddComboSection(sections);
            AddMountSection(sections);
            // Each ability gets a damage-type pick of its own.
            var dmg = D("m2type", UI_FieldType.Enum, "Damage type of its hits:Unit's setting/" + kinds, 0);
            // Makes a chained move (a finisher, say) hinge on whether this one landed.
            var chainIf = D("chainIf", UI_FieldType.Enum, "Its chain (Then fires) goes on:Always/Only if this move hit", 0);
            // The chained slot's own cooldown.
            var chainCd = D("chainCd", UI_FieldType.Enum,
                "The chained slot's own cooldown:Fires anyway (as before)/"
                    + "Skipped while cooling down/Restarts (one shared cooldown)", 0);
            // Appends the three per-ability fields to every section whose id is "ab" followed by a
            // digit (for example "ab1"). The Length > 2 check guards id[2], and ids such as "ab"
            // or "abx" are skipped.
            for (var i = 0; i < sections.Count; i++) {
                var id = sections[i].Key.Split('|')[0];
                if (id.Length > 2 && id.StartsWith("ab") && char.IsDigit(id[2])) {
                    var cur = sections[i].Value;
                    // Copies into a new array three longer, because section arrays are replaced
                    // rather than resized.
                    var a = new MC_UnitPowerStore.Def[cur.Length + 3];
                    Array.Copy(cur, a, cur.Length);
                    a[cur.Length] = dmg;
                    a[cur.Length + 1] = chainIf;
                    a[cur.Length + 2] = chainCd;
                    sections[i] = new KeyValuePair<string, MC_UnitPowerStore.Def[]>(sections[i].Key, a);
                }
            }
        }

        /// <summary>
        /// Adds short lines describing this unit's mechanics to a summary list. Only settings
        /// forced on or set away from their defaults are listed.
        /// </summary>
        static void Summary(UnitBlueprint bp, List<string> list) {
            // Only mode 1 ("Always") is listed. "Follow the setting" depends on the global switch,
            // so it is left out.
            if (MC_UnitPowerStore.I(bp, "m2guard.parry") == 1) {
                list.Add("Parries (" + Mathf.RoundToInt(MC_UnitPowerStore.F(bp, "m2guard.parryChance")) + "%)");
            }

            if (MC_UnitPowerStore.I(bp, "m2guard.stamina") == 1) {
                list.Add("Guard stamina");
            }

            var w = MC_UnitPowerStore.I(bp, "m2types.weapon");
            if (w > 0 && w < TypeNames.Length) {
                list.Add("Weapon hits: " + TypeNames[w]);
            }

            var p = MC_UnitPowerStore.I(bp, "m2types.preset");
            if (p > 0 && p < ResistPresets.Length) {
                list.Add("Resistances: " + ResistPresets[p]);
            }

            for (var t = 1; t < TypeNames.Length; t++) {
                var r = MC_UnitPowerStore.F(bp, "m2types.res" + TypeNames[t]);
                // The sign picks the word. A stored -50 for Slash reads "Slash weakness 50%", and
                // 30 reads "Slash resistance 30%".
                if (r != 0f) {
                    list.Add(TypeNames[t] + (r > 0 ? " resistance " : " weakness ") + Mathf.RoundToInt(Mathf.Abs(r)) + "%");
                }
            }

            var s = MC_UnitPowerStore.I(bp, "m2status.kind");
            if (s > 0 && s < StatusNames.Length) {
                list.Add("Hits cause " + StatusNames[s] + " (" + Mathf.RoundToInt(MC_UnitPowerStore.F(bp, "m2status.chance")) + "%)");
            }

            ComboSummary(bp, list);
            MountSummary(bp, list);
        }

        #endregion

        #region Damage types

        // The ability whose hit is being dealt, so damage can be attributed to the right kind.
        internal static MC_AbilityCtx hurting;

        /// <summary>
        /// Saves the previous context in Harmony's __state so a nested Hurt call restores the outer
        /// ability when it returns.
        /// </summary>
        static void BeforeHurt(MC_AbilityCtx c, out MC_AbilityCtx __state) {
            __state = hurting;
            hurting = c;
        }

        /// <summary>
        /// Restores whatever was current before this Hurt call, which is null outside any ability
        /// hit.
        /// </summary>
        static void AfterHurt(MC_AbilityCtx __state) => hurting = __state;

        // What kind a unit's damage of a given source is. kind: 0 melee, 1 projectile, 2 ability.
        internal static int TypeOf(Unit damager, int kind) {
            // Resolves the damage type of one blow. kind 2 uses the ability chain, kinds 0 and 1
            // use the weapon chain, and anything else is Neutral.
            if (damager == null) {
                return TNeutral;
            }

            var c = For(damager);
            if (kind == 2) {
                var h = hurting; // the ability currently being hurt with
                // The recorded context is used only when it belongs to this damager. Another
                // unit's ability hit falls through to the unit-level settings.
                if (h != null && h.unit == damager) {
                    // memoised per live ability context
                    if (ctxType.TryGetValue(h, out var known)) {
                        return known;
                    }

                    var type = AbilityType(h, c);
                    // Past 300 contexts the memo is wiped, and then this result is stored.
                    if (ctxType.Count > 300) {
                        ctxType.Clear();
                    }

                    ctxType[h] = type;
                    return type;
                }

                if (c.abilityType >= 0) {
                    return c.abilityType;
                }

                // Without a live context, the unit's fixed ability type wins. Otherwise the
                // current ability's name is guessed (defaulting to Ki) when auto types are on, or
                // the blow is Neutral.
                return AutoTypes ? AutoAbilityType(damager, MC_CombatHooks.CurrentAbility) : TNeutral;
            }

            if (kind == 0 || kind == 1) {
                // A per-weapon type from the melee kit block overrides the unit-level setting.
                int own = MC_M2WeaponType.Of(damager);
                if (own > 0) {
                    return own;
                }

                // The auto guess is used only when the unit's weapon type is 0 and auto types are
                // on. Otherwise weaponType is returned as is, and 0 means Neutral.
                return c.weaponType > 0 || !AutoTypes ? c.weaponType : AutoWeaponType(damager, kind == 1);
            }

            return TNeutral;
        }

        // Memoised on the ability context: one ability hit resolves this for every enemy it lands on.
        static readonly Dictionary<MC_AbilityCtx, int> ctxType = new Dictionary<MC_AbilityCtx, int>();

        // The kind behind one ability hit: the ability's own damage type (a modded field), then the
        // unit's ability kind, then the ability's name, then the element the ability deals.
        static int AbilityType(MC_AbilityCtx c, Cfg dc) {
            // Per-slot override. A stored 0 means "Unit's setting", and 1..9 map to types 0..8, so
            // a stored 1 explicitly picks Neutral.
            if (c.bp != null && !string.IsNullOrEmpty(c.slot) && c.slot.StartsWith("ab")) {
                var dmg = MC_UnitPowerStore.I(c.bp, c.slot + ".m2type");
                if (dmg > 0) {
                    return Mathf.Clamp(dmg - 1, 0, TypeNames.Length - 1);
                }
            }

            if (dc.abilityType >= 0) {
                return dc.abilityType;
            }

            try {
                // The library action behind the slot, used below for its name and element. It is
                // null when the context has no blueprint or slot.
                var lib = c.bp != null && c.slot != null
                    ? MC_AbilityCatalog.Action(MC_UnitPowerStore.I(c.bp, c.slot + ".action"))
                    : null;
                if (AutoTypes) {
                    // The ability's own NAME speaks first: a fire move that happens to deal knockback
                    // or some healing is a fire move.
                    var byName = GuessType(lib != null ? lib.Name : MC_CombatHooks.CurrentAbility);
                    if (byName != TNeutral) {
                        return byName;
                    }
                }

                // The element decides last. Poison maps to Cursed, arcane casts to Ki and Earth to
                // Blunt, and any other element falls through to Neutral.
                switch (MC_FeelAb.ElementOf(c, lib)) {
                    case MC_Element.Fire: return TFire;
                    case MC_Element.Ice: return TIce;
                    case MC_Element.Lightning: return TLightning;
                    case MC_Element.Poison: return TCursed;
                    case MC_Element.ArcaneCast: return TKi;
                    case MC_Element.Earth: return TBlunt;
                }
            } catch (Exception) {
                // Neutral for now.
            }

            return TNeutral;
        }

        /// <summary>The plugin's auto guesses. Its assets say which damage type a weapon or ability is;
        /// turn it off if it misreads a unit.</summary>
        internal static bool AutoTypes => MC_Mech2Cfg.On(MC_Mech2Cfg.DamageTypesAuto);

        // First match wins, so the kinds and their word lists are in priority order: curse words are
        // never fire, and a spear is pierce however fiery its name. "!" marks a whole-word match
        // (for words too short or too common to allow anywhere in a longer one).
        static readonly KeyValuePair<int, string[]>[] TypeWords = {
            new KeyValuePair<int, string[]>(TCursed, new[] {
                "curse", "demon", "hollow", "shadow", "necro", "soul", "void", "malevolent", "reaper",
                "grudge", "hex!", "dark", "death"
            }),
            new KeyValuePair<int, string[]>(TFire, new[] {
                "fire", "flam", "burn", "lava", "magma", "blaze", "inferno", "ember", "hinokami", "katon",
                "phoenix", "pyro", "torch", "volcan", "meteor", "explo", "bomb", "napalm", "incend", "sun!",
                "heat"
            }),
            new KeyValuePair<int, string[]>(TIce, new[] {
                "ice!", "icy", "icicle", "frost", "freez", "frozen", "snow", "cryo", "glacier", "blizzard",
                "frigid"
            }),
            new KeyValuePair<int, string[]>(TLightning, new[] {
                "lightning", "thunder", "bolt", "shock", "tesla", "spark", "storm", "chidori", "raikiri",
                "kirin", "electr", "zeus", "volt"
            }),
            new KeyValuePair<int, string[]>(TKi, new[] {
                "ki!", "kamehameha", "energy", "laser", "plasma", "beam", "rasengan", "cero", "spirit",
                "chakra", "galick", "aura", "mana!", "magic", "arcane", "wizard", "mage!", "orb!", "psychic",
                "nen!", "chi!", "qi!", "blast"
            }),
            new KeyValuePair<int, string[]>(TPierce, new[] {
                "spear", "lance", "pike", "rapier", "arrow", "bow!", "longbow", "crossbow", "gun", "rifle",
                "pistol", "musket", "bullet", "sniper", "harpoon", "javelin", "kunai", "needle", "thrust",
                "stab", "trident", "dart", "revolver", "minigun", "shotgun", "railgun", "pitchfork", "skewer",
                "impale", "piercing", "archer"
            }),
            new KeyValuePair<int, string[]>(TSlash, new[] {
                "sword", "katana", "blade", "axe", "scythe", "knife", "dagger", "claw", "slash", "cut!",
                "sabre", "saber", "cleaver", "sickle", "glaive", "halberd", "zangetsu", "getsuga", "chainsaw",
                "saw!", "wado", "kitetsu", "enma", "nichirin", "slice", "rend!", "cleave", "machete",
                "zweihander", "longsword", "greatsword", "dismantle", "scissor", "talon", "fang", "samehada",
                "kubikiribocho", "murasame", "excalibur"
            }),
            new KeyValuePair<int, string[]>(TBlunt, new[] {
                "hammer", "mace", "club", "fist", "punch", "kick", "staff", "shield", "kanabo", "flail",
                "nunchaku", "tonfa", "rock", "boulder", "stone", "smash", "slam", "crush", "quake", "earth",
                "gauntlet", "log!", "cannon", "catapult", "morningstar", "maul", "brawl", "headbutt",
                "stomp", "uppercut", "jab!"
            })
        };

        /// <summary>
        /// Memo from name to guessed type. Neutral results are stored as well, so unreadable names
        /// are not re-split.
        /// </summary>
        static readonly Dictionary<string, int> guessed = new Dictionary<string, int> {};

        /// <summary>
        /// Guesses a damage kind from words in a name the game or a mod has already given a thing: an
        /// ability's display name, a weapon prefab's name. Returns TNeutral when there is nothing to go on.
        /// </summary>
        internal static int GuessType(string name) {
            // Finds the first type whose word list matches, scanning types in TypeWords order and
            // words in list order. Results are memoised per exact name string.
            if (string.IsNullOrEmpty(name)) {
                return TNeutral;
            }

            if (guessed.TryGetValue(name, out var g)) {
                return g;
            }

            var words = Words(name);
            var kind = TNeutral;
            // The outer loop stops as soon as a type is found, so an earlier list wins. "IceSpear"
            // splits to "ice" and "spear", and "ice!" in the Ice list matches before Pierce is
            // reached.
            for (var k = 0; k < TypeWords.Length && kind == TNeutral; k++) {
                foreach (var w in TypeWords[k].Value) {
                    // Plain entries match the start of a word, so "flam" matches "flames". "!"
                    // entries must equal the whole word, so "bow!" matches "bow" but not "bowl". A
                    // prefix must start the word: "hellfire" does not match "fire".
                    var whole = w.EndsWith("!");
                    var word = whole ? w.Substring(0, w.Length - 1) : w;
                    foreach (var part in words) {
                        if (whole ? part == word : part.StartsWith(word, StringComparison.Ordinal)) {
                            kind = TypeWords[k].Key;
                            break;
                        }
                    }

                    if (kind != TNeutral) {
                        break;
                    }
                }
            }

            // Past 600 names the memo is wiped before this result is added.
            if (guessed.Count > 600) {
                guessed.Clear();
            }

            guessed[name] = kind;
            return kind;
        }

        // Lower-cased words out of CamelCase and snake_case asset names.
        static List<string> Words(string name) {
            // Splits a name into lower-case words at every non-letter and at each lower-to-upper
            // change. "FlameSword_01" gives "flame" and "sword", digits are dropped, and an
            // all-caps run like "HTMLBlade" stays one word, "htmlblade".
            var list = new List<string>();
            var b = new StringBuilder();
            var last = ' ';
            foreach (var c in name) {
                var letter = char.IsLetter(c);
                // A split happens before a non-letter, or before an upper-case letter that follows
                // a lower-case one. last keeps the original character so its case can be checked.
                if (!letter || (char.IsUpper(c) && char.IsLower(last))) {
                    if (b.Length > 0) {
                        list.Add(b.ToString());
                        b.Length = 0;
                    }
                }

                if (letter) {
                    b.Append(char.ToLowerInvariant(c));
                }

                last = c;
            }

            if (b.Length > 0) {
                list.Add(b.ToString());
            }

            return list;
        }

        // Cached two seconds: the hold scan is a few transform lookups, and damage events come in bursts.
        static readonly Dictionary<Unit, KeyValuePair<float, int>> autoWeapon =
            MC_BattleReset.Track(new Dictionary<Unit, KeyValuePair<float, int>> {});

        /// <summary>
        /// Guesses a weapon's type from the names of the held objects, trying the right hand first
        /// and then the left.
        /// </summary>
        static int AutoWeaponType(Unit u, bool ranged) {
            if (u == null) {
                return TNeutral;
            }

            // A guess less than 2 seconds old (by Time.time) is reused without looking at the
            // hands again.
            if (autoWeapon.TryGetValue(u, out var cached) && Time.time - cached.Key < 2f) {
                return cached.Value;
            }

            var kind = TNeutral;
            try {
                Holdable r = u.holdingHandler != null ? u.holdingHandler.rightObject : null,
                    l = u.holdingHandler != null ? u.holdingHandler.leftObject : null;
                if (r != null) {
                    kind = GuessType(r.name);
                }

                if (kind == TNeutral && l != null) {
                    kind = GuessType(l.name);
                }

                // Example: a bow unit named "UnitWeapon" reads nothing, so a ranged hit becomes
                // Pierce. An empty-handed melee unit becomes Blunt. A melee unit holding something
                // unnamed stays Neutral.
                if (kind == TNeutral) {
                    // Nothing readable in the held names: a ranged hit is pierce, bare hands are blunt.
                    kind = ranged ? TPierce :
                        r == null && l == null ? TBlunt : TNeutral;
                }
            } catch (Exception) {
                // The unit is already half-gone: Neutral for now.
            }

            // Fallbacks and the Neutral from a caught exception are cached too, for the same 2
            // seconds.
            autoWeapon[u] = new KeyValuePair<float, int>(Time.time, kind);
            return kind;
        }

        /// <summary>
        /// Guesses an ability's type from its name and, only when it has no name, from the
        /// right-hand object. It returns Ki when neither says anything.
        /// </summary>
        static int AutoAbilityType(Unit u, string ability) {
            var kind = GuessType(ability); // the ability's own name is the truest thing it says
            if (kind != TNeutral) {
                return kind;
            }

            if (string.IsNullOrEmpty(ability) && u != null && u.holdingHandler != null) {
                var r = u.holdingHandler.rightObject;
                kind = r != null ? GuessType(r.name) : TNeutral;
                if (kind != TNeutral) {
                    return kind;
                }
            }

            return TKi; // an ability is the magic of a unit that has one: Ki unless it says otherwise
        }

        /// <summary>A victim's multiplier for an incoming kind: 0.5 resists, 1.5 is weak, 0 is immune.</summary>
        internal static float Resist(DataHandler victim, int type) {
            // Returns 1 for Neutral, for out-of-range types and whenever damage types are switched
            // off. Otherwise it returns the victim's multiplier, such as 0.35 for a resisted hit.
            if (type <= 0 || type >= TypeNames.Length || !MC_Mech2Cfg.On(MC_Mech2Cfg.DamageTypes)) {
                return 1f;
            }

            return For(victim).res[type];
        }

        /// <summary>
        /// Handoff from Attack to Taken: the victim and type of the last attack modifier call.
        /// Taken reads it only when its victim matches.
        /// </summary>
        static DataHandler lastVictim;
        static int lastType;

        /// <summary>
        /// Attack-modifier hook. It multiplies damage by the victim's resistance to the blow's type
        /// and shows a throttled RESIST, WEAK or IMMUNE label.
        /// </summary>
        static void Attack(DataHandler victim, Unit damager, int kind, ref float damage) {
            // Reset on every call, before any early return, so Taken never sees a type left over
            // from an earlier blow to the same victim.
            lastType = TNeutral;
            lastVictim = victim;
            if (!MC_Mech2Cfg.On(MC_Mech2Cfg.DamageTypes) || damager == null || damage <= 0f) {
                return;
            }

            var type = TypeOf(damager, kind);
            lastType = type;
            if (type == TNeutral) {
                return;
            }

            var m = For(victim).res[type];
            if (Mathf.Approximately(m, 1f)) {
                return;
            }

            // A multiplier of 0 zeroes the blow, for example when resistance is 100% or the preset
            // column is 0.
            damage *= m;
            // Only clear deviations are labelled. 0.85 or 1.15 pass silently, while 0.7 or 1.5
            // show text.
            if (Mathf.Abs(m - 1f) >= 0.2f && victim.mainRig != null) {
                // The label is throttled per victim to once every 0.8 s.
                if (!resistText.TryGetValue(victim, out var ok) || Time.time >= ok) {
                    resistText[victim] = Time.time + 0.8f;
                    // At or below 0.001 counts as immune, above 1 as weak, and anything else as
                    // resisted.
                    var what = m <= 0.001f ? "IMMUNE" : m > 1f ? "WEAK!" : "RESIST";
                    var col = m > 1f ? new Color(1f, 0.55f, 0.15f) : new Color(0.7f, 0.75f, 0.8f);
                    MC_FloatText.Show(victim.mainRig.transform, what + " (" + TypeNames[type].ToUpperInvariant() + ")", col);
                }
            }
        }

        // Roughly once a second per victim is plenty.
        static readonly Dictionary<DataHandler, float> resistText = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        #endregion

        #region Status effects

        // A victim catches at most one status per 0.9 s.
        static readonly Dictionary<DataHandler, float> statusLock = MC_BattleReset.Track(new Dictionary<DataHandler, float> {});

        /// <summary>
        /// Runs after damage lands. It rolls limbs and combo timing, then at most one status effect
        /// per victim per 0.9 s.
        /// </summary>
        static void Taken(DataHandler victim, Unit damager, int kind, float lost) {
            try {
                // Picks up the type Attack resolved for this same victim, then clears the handoff
                // so an unrelated later hit reads Neutral.
                var blowType = victim == lastVictim ? lastType : TNeutral;
                lastVictim = null;
                if (lost <= 0f || !MC_PFx.Alive(victim)) {
                    return;
                }

                // Limbs and combos are handled before the damager and status checks, so they still
                // run for self-hits, when there is no damager and when statuses are off.
                LimbHit(victim, damager, kind, lost, blowType);
                ComboHit(damager, lost);
                if (damager == null || damager.data == victim || !MC_Mech2Cfg.On(MC_Mech2Cfg.Statuses)) {
                    return;
                }

                // While the victim's lock is still ahead of Time.time, no status roll happens at
                // all.
                if (statusLock.TryGetValue(victim, out var t) && Time.time < t) {
                    return; // one roll per victim while the lock lasts
                }

                var c = For(damager);
                // With statusChance 25, the unit's own status fires when Random.value × 100 < 25.
                // If that roll fails, the else branch still gets its own 15% roll for the damage
                // type's status.
                if (c.status > 0 && UnityEngine.Random.value * 100f < c.statusChance) {
                    statusLock[victim] = Time.time + 0.9f;
                    Apply(c.status, victim, damager, c.statusTime, c.statusPower, lost);
                } else if (blowType != TNeutral && MC_Mech2Cfg.On(MC_Mech2Cfg.TypeStatuses) && UnityEngine.Random.value < 0.15f) {
                    // The damage kind's own effect, at a low rate, once TypeStatuses is on.
                    var s = blowType == TFire ? SBurn : blowType == TIce ? SFreeze :
                        blowType == TLightning ? SShock : blowType == TSlash ? SBleed : SNone;
                    if (s != SNone) {
                        statusLock[victim] = Time.time + 0.9f;
                        // Type-based statuses use a fixed 2.5 s at 0.7 strength, whatever the
                        // unit's status settings.
                        Apply(s, victim, damager, 2.5f, 0.7f, lost);
                    }
                }
            } catch (Exception e) {
                MC_PFx.Note("mech2 hit: " + e.Message);
            }
        }

        /// <summary>
        /// Applies a status to a unit, for a hit or an ability alike. Immune units are skipped.
        /// </summary>
        public static void Apply(int status, DataHandler victim, Unit by, float seconds, float power, float hitSize) {
            // Dead or unit-less victims, units marked immune in their settings and status values
            // outside 1..7 are ignored.
            if (!MC_PFx.Alive(victim) || victim.unit == null || For(victim).statusImmune ||
                status <= 0 || status >= StatusNames.Length) {
                return;
            }

            power = Mathf.Max(0.05f, power);
            seconds = Mathf.Max(0.3f, seconds);
            // Effect size comes from the hit. A 100 damage hit gives max(4, 12) = 12 and a 20
            // damage hit gives 4. The value is capped at 120 and then scaled by power.
            var size = Mathf.Clamp(Mathf.Max(4f, hitSize * 0.12f), 4f, 120f) * power;
            var col = StatusColours[status];
            // Freeze, fear and charm are applied from the attacker's position when it is known,
            // and from the victim's own position otherwise.
            var pos = by != null && by.data != null && by.data.mainRig != null
                ? by.data.mainRig.position
                : victim.mainRig.position;
            switch (status) {
                case SBleed: {
                    // An existing bleeding component is reused, so repeated bleeds add to the same
                    // one.
                    var b = victim.unit.GetComponent<MC_Bleeding>() ?? victim.unit.gameObject.AddComponent<MC_Bleeding>();
                    b.Add(size, seconds, alreadyScaled: true, by: by);
                    MC_SeriesLook.Blood(victim.mainRig.position, 0.5f);
                    break;
                }

                case SBurn:
                    MC_Burning.Ignite(victim.unit, size, seconds, 2, 0f, by);
                    MC_FxRework.OnBurn(victim, seconds);
                    MC_FxStyle.Fire(victim.mainRig.position, col, 0.5f, 0.6f, MC_FxStyle.Family.Mage);
                    break;
                case SFreeze:
                    // Freeze lasts at most 2.5 s before scaling by power clamped to 0.5..1.5. A 3
                    // s freeze at power 2 lasts 2.5 × 1.5 = 3.75 s.
                    MC_StatusRunner.Apply(victim, MC_StatusRunner.Kind.Freeze, Mathf.Min(seconds, 2.5f) * Mathf.Clamp(power, 0.5f, 1.5f),
                        0f, pos, col);
                    break;
                case SShock:
                    MC_M2Shock.Add(victim, by, seconds, size);
                    break;
                case SPoison:
                    MC_M2Poison.Add(victim, by, seconds, size * 0.6f);
                    break;
                case SFear:
                    MC_StatusRunner.Apply(victim, MC_StatusRunner.Kind.Flee, seconds, 0f, pos, col);
                    break;
                case SCharm:
                    // Charm only works on an enemy of a known attacker that is not a boss. The
                    // victim is confused toward the attacker's team for at most 4 s.
                    if (by != null && by.data != null && victim.team != by.data.team && !IsBoss(victim)) {
                        MC_StatusRunner.Apply(victim, MC_StatusRunner.Kind.Confuse, Mathf.Min(seconds, 4f), 0f, pos, col, by.data.team);
                        MC_FxStyle.Impact(victim.mainRig.position + Vector3.up * 0.5f, col, 0.4f, Vector3.up, MC_FxStyle.Family.Mage);
                    }

                    // Charm returns early, so it never shows the floating status text, even when
                    // it took hold.
                    return;
                default:
                    return;
            }

            if (victim.mainRig != null) {
                MC_FloatText.Show(victim.mainRig.transform, StatusNames[status].ToUpperInvariant(), col);
            }
        }

        /// <summary>
        /// A unit counts as a boss when its blueprint has stored data with "boss.enabled" set.
        /// </summary>
        static bool IsBoss(DataHandler d) {
            var bp = d.unit != null ? d.unit.unitBlueprint : null;
            return bp != null && MC_UnitPowerStore.Get(bp, false) != null && MC_UnitPowerStore.B(bp, "boss.enabled");
        }

        /// <summary>A kill counts for the killer's running combo, and a dying mount drops its rider.</summary>
        static void Died(DataHandler victim, Unit killer) {
            ComboKill(killer);
            MountDied(victim);
        }

        static void Scanned(Unit unit) => MountScan(unit);

        #endregion

        #region Stamina and guard break

        /// <summary>
        /// Parry colour (gold) and guard-break colour (orange-red) for effects and text.
        /// </summary>
        static readonly Color ParryCol = new Color(1f, 0.85f, 0.35f), BreakCol = new Color(1f, 0.35f, 0.15f);

        // The last hit stop, in unscaled time: one at most every 0.6 s.
        static float lastHitStop;

        /// <summary>
        /// Runs before a unit's guard resists: a perfect parry bounces the hit back at its author, and a
        /// guard broken by an empty stamina bar takes a quarter more. Returning true swallows the hit whole, so
        /// the counter lands without the parrier scratching.
        /// </summary>
        static bool GuardDefend(DataHandler victim, ref float damage, Unit damager, int kind) {
            // A broken guard takes a quarter more from every kind of blow, including projectiles
            // and reflected hits, because this runs before the early exits. 40 becomes 50.
            var g = MC_M2Guard.Get(victim, false);
            if (g != null && g.Broken) {
                damage *= 1.25f;
            }

            // Only live melee blows (kind 0) from a known attacker can be parried.
            if (reflecting || kind != 0 || damager == null || damager.data == null || damage <= 0f) {
                return false; // melee only; reflections never parry
            }

            var c = For(victim);
            // A unit whose guard is broken cannot parry until the guard recovers.
            if (!c.ParryOn || (g != null && g.Broken)) {
                return false;
            }

            // The guard is created here if missing, because the parry timing lives on it.
            g = MC_M2Guard.Get(victim, true);
            if (g == null || Time.time < g.parryReady || !g.Swinging()) {
                return false; // the read: only a unit swinging back parries, and not twice in a row
            }

            // The attacker must be in front. A dot of at least 0.2 between facing and attacker
            // direction on the ground plane is about 78° either side of straight ahead.
            var toAttacker = damager.data.mainRig.position - victim.mainRig.position;
            var flat = new Vector3(toAttacker.x, 0f, toAttacker.z);
            var face = victim.mainRig.transform.forward;
            face.y = 0f;
            if (flat.sqrMagnitude < 0.0001f || Vector3.Dot(face.normalized, flat.normalized) < 0.2f) {
                return false; // the attack came from behind: nothing to parry with
            }

            // One chance per read: parried or not, the next attempt waits for the next swing.
            g.parryReady = Time.time + 1.2f;
            // Example: parryChance 35 parries when Random.value × 100 < 35.
            if (UnityEngine.Random.value * 100f >= c.parryChance) {
                return false;
            }

            Parried(victim, damager, damage, c.parryReflect, flat.normalized);
            damage = 0f;
            return true;
        }

        /// <summary>The attacker is flung back through its own blow, for as much as it would have dealt.</summary>
        static void Parried(DataHandler victim, Unit attacker, float damage, float reflectPercent, Vector3 dir) {
            // Effects are placed halfway between the two units, 0.4 m up.
            var at = (victim.mainRig.position + attacker.data.mainRig.position) * 0.5f + Vector3.up * 0.4f;
            MC_FxStyle.Impact(at, ParryCol, 0.7f, -dir, MC_FxStyle.Family.Knight);
            MC_FxPlus.Streaks(at, ParryCol, 12, 9f, 0.3f, 0.07f, 0.6f);
            MC_Vfx.Flash(at, ParryCol, 5f, 3f, 0.15f);
            MC_FloatText.Show(victim.mainRig.transform, "PARRY!", ParryCol);
            // Hit stop uses unscaled time, so it is not slowed by itself, and it is limited to
            // once per 0.6 s across all parries.
            if (Time.unscaledTime - lastHitStop > 0.6f && MC_CombatHooks.On(MC_CombatHooks.HitStop, true)) {
                lastHitStop = Time.unscaledTime;
                MC_Vfx.HitStop(0.05f);
            }

            MC_HeroKits.Stun(attacker.data, 0.8f); // the swing dies: the striker is open
            MC_UnitOps.Impulse(attacker.data, dir * 4f + Vector3.up * 1.5f);
            // Example: a 40 damage blow with 50% reflect sends 20 back. A reflect of 0 or below
            // sends nothing.
            var back = damage * Mathf.Max(0f, reflectPercent) / 100f;
            if (back > 0f) {
                // Set around the reflected damage so GuardDefend lets it through unparried.
                // finally clears the flag even if Damage throws.
                reflecting = true; // the reflected hit must not be parried back
                try {
                    MC_PFx.Damage(attacker.data, back, dir, victim.unit);
                } finally {
                    reflecting = false;
                }
            }

            // Reported as a block event.
            MC_BlockEvents.Fire(victim, attacker, at, true);
        }

        /// <summary>
        /// True only while a parry's reflected damage is being dealt.
        /// </summary>
        static bool reflecting;

        /// <summary>Drains a guard's stamina for a blow it has blocked (less for a parry), if that is its setting.</summary>
        static void Guarded(DataHandler d, bool parry) {
            // Guard stamina is only drained for living units whose settings turn stamina on.
            if (!MC_PFx.Alive(d) || !For(d).StaminaOn) {
                return;
            }

            // A parried blow costs 8 stamina and a plain block 18.
            MC_M2Guard.Get(d, true)?.Drain(parry ? 8f : 18f);
        }

        /// <summary>
        /// A broken guard no longer blocks projectiles.
        /// </summary>
        static bool BeforeProjectileBlock(BlockMove __instance, ref bool __result) {
            // Harmony prefix. Returning false with __result false skips the original block for a
            // broken guard. Every other case, including a caught exception, runs the original.
            try {
                if (__instance == null) {
                    return true;
                }

                // The guard is looked up on the DataHandler found under the blocker's root object.
                var dh = __instance.transform.root.GetComponentInChildren<DataHandler>();
                var g = MC_M2Guard.Get(dh, false);
                if (g != null && g.Broken) {
                    __result = false;
                    return false;
                }
            } catch (Exception) {
            }

            return true;
        }

        #endregion

        #region Limbs

        /// <summary>Melee and ability blows can cost the victim a limb, if that is its setting.</summary>
        static void LimbHit(DataHandler victim, Unit damager, int kind, float lost, int type) {
            // Projectile hits and handlers without a unit never reach the limb logic.
            if (kind == 1 || victim.unit == null) {
                return; // projectiles take no limbs
            }

            var c = For(victim);
            if (!c.LimbsOn) {
                return;
            }

            // The last argument marks "Easily" mode (limbMode 2).
            MC_M2Limbs.Get(victim).Hit(damager, lost, type, c.limbMode == 2);
        }

        #endregion

        #region Combos

        /// <summary>
        /// Number of combo steps. The section builder and ComboSummary both loop 1..ComboSteps.
        /// </summary>
        internal const int ComboSteps = 6;

        /// <summary>The conditions a step can carry.</summary>
        internal static readonly string[] ComboConds = {
            "Always", "The last step hit", "An enemy is within 5 m", "Its target is below half health",
            "It is below half health", "The last step killed"
        };

        // MC_UnitPowers's running combos, so a landed hit can be seen by the unit that threw it.
        internal static readonly Dictionary<Unit, MC_UnitPowers> comboRunning =
            MC_BattleReset.Track(new Dictionary<Unit, MC_UnitPowers>());

        /// <summary>
        /// Builds the combo editor section: a starting slot, then a slot and a condition for each
        /// of steps 2..ComboSteps, then timing and cooldown options.
        /// </summary>
        static void AddComboSection(List<KeyValuePair<string, MC_UnitPowerStore.Def[]>> sections) {
            var l = new List<MC_UnitPowerStore.Def>();
            l.Add(D("enabled", UI_FieldType.Toggle, "Enabled", false));
            var slots = MC_AbilityCatalog.SlotChoices("Starts with (fires by its own trigger)", "None");
            var conds = string.Join("/", ComboConds);
            // Step 1 has no condition, because it fires by its own trigger.
            l.Add(D("step1", UI_FieldType.Enum, slots, 0));
            for (var i = 2; i <= ComboSteps; i++) {
                l.Add(D("step" + i, UI_FieldType.Enum, MC_AbilityCatalog.SlotChoices("Step " + i, "None"), 0));
                l.Add(D("cond" + i, UI_FieldType.Enum, "Step " + i + " only if:" + conds, 0));
            }

            l.Add(D("gap", UI_FieldType.Float, "Time between steps (s)", 0.5f));
            l.Add(D("onFail", UI_FieldType.Enum, "When a step's condition fails:Stop the combo/Skip that step", 0));
            l.Add(D("bonus", UI_FieldType.Float, "Extra power per step %", 10f));
            l.Add(D("cooldown", UI_FieldType.Float, "Combo cooldown (s)", 0f));
            // What the chain does with each step's own cooldown.
            l.Add(D("stepCd", UI_FieldType.Enum, "Steps' own cooldowns:Restart them (as before)/Skip a step still cooling down/Leave them alone (only the combo cooldown)", 0));
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>(
                "m2combo|Combo Chain (slots in order)", l.ToArray()));
        }

        static void ComboSummary(UnitBlueprint bp, List<string> list) {
            if (!MC_UnitPowerStore.B(bp, "m2combo.enabled")) {
                return;
            }

            var b = new StringBuilder("Combo chain:");
            for (var i = 1; i <= ComboSteps; i++) {
                var a = MC_UnitPowerStore.I(bp, "m2combo.step" + i);
                if (a > 0) {
                    // Lists only steps with a slot picked, by stored slot number, so steps 1 and 3
                    // set to 2 and 5 read "Combo chain: 2 5".
                    b.Append(' ').Append(a);
                }
            }

            list.Add(b.ToString());
        }

        /// <summary>
        /// Records the time of the damager's latest landed hit on its running combo, for the "last
        /// step hit" condition.
        /// </summary>
        static void ComboHit(Unit damager, float lost) {
            if (damager != null && comboRunning.TryGetValue(damager, out var p) && p != null) {
                p.m2HitAt = Time.time;
            }
        }

        /// <summary>
        /// Records the time of the killer's latest kill on its running combo, for the "last step
        /// killed" condition.
        /// </summary>
        static void ComboKill(Unit killer) {
            if (killer != null && comboRunning.TryGetValue(killer, out var p) && p != null) {
                p.m2KillAt = Time.time;
            }
        }

        #endregion

        #region Beam clashes

        /// <summary>
        /// Unlike GuessType, these are plain substrings of the lower-cased name, so multi-word
        /// entries like "final flash" also match.
        /// </summary>
        static readonly string[] BeamWords =
            { "beam", "laser", "kamehameha", "cero", "cannon", "galick", "masenko", "final flash", "gamma burst",
              "hollow purple", "big bang", "buster" };

        // Beams the ability library runs as beams: keeps a move with "beam" in its name out.
        internal static readonly HashSet<string> realBeams = new HashSet<string>();

        /// <summary>
        /// A name counts as a beam when it contains one of BeamWords and has not already been seen
        /// running as a real beam.
        /// </summary>
        static bool IsBeamName(string name) {
            if (string.IsNullOrEmpty(name) || realBeams.Contains(name)) {
                return false;
            }

            var lower = name.ToLowerInvariant();
            foreach (var w in BeamWords) {
                if (lower.Contains(w)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Harmony prefix on RunNow. It attaches a beam probe to beam-named moves when both
        /// beam-clash switches are on and the run is not dry. Each qualifying run adds one more
        /// probe component.
        /// </summary>
        static void BeforeRun(MC_AbilityCtx c, AbAction a) {
            try {
                if (c == null || a == null || c.unit == null || c.data == null || c.dry ||
                    !MC_Mech2Cfg.On(MC_Mech2Cfg.AllBeamClashes) || !MC_CombatHooks.On(MC_CombatHooks.BeamClashes, true) ||
                    !IsBeamName(a.Name)) {
                    return;
                }

                c.unit.gameObject.AddComponent<MC_M2BeamProbe>().Begin(c, a.Name);
            } catch (Exception e) {
                MC_PFx.Note("mech2 beam probe: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony prefix on Beam. A probe for this same context proves the move is a genuine beam,
        /// so its name goes into realBeams and later runs of it are not probed.
        /// </summary>
        static void BeforeBeam(MC_AbilityCtx c) {
            if (c == null || c.unit == null) {
                return;
            }

            foreach (var p in c.unit.GetComponents<MC_M2BeamProbe>()) {
                if (p.ctx == c) {
                    realBeams.Add(p.beamName);
                    p.Stop(); // a genuine beam: no probe needed
                }
            }
        }

        // Units whose beam was cut, and until when their ability damage is stopped.
        internal static readonly Dictionary<Unit, float> beamCut = MC_BattleReset.Track(new Dictionary<Unit, float> {});

        /// <summary>
        /// Intercepts ability damage (kind 2) from a unit whose beam was cut while its cut time is
        /// still ahead. The Count check skips the lookup when no beam is cut.
        /// </summary>
        static bool ClashIntercept(DataHandler victim, ref float damage, Unit damager, int kind) =>
            kind == 2 && damager != null && beamCut.Count > 0 && beamCut.TryGetValue(damager, out var t) && Time.time < t;

        #endregion

        #region Mounts

        // Units already checked for a mount.
        static readonly HashSet<Unit> mountChecked = MC_BattleReset.Track(new HashSet<Unit>());

        /// <summary>
        /// Listed only when mounting is enabled and a mount unit id is stored.
        /// </summary>
        static void MountSummary(UnitBlueprint bp, List<string> list) {
            if (MC_UnitPowerStore.B(bp, "m2mount.enabled") && MC_UnitPowerStore.S(bp, "m2mount.unit") != "") {
                list.Add("Rides another unit");
            }
        }

        static void MountScan(Unit unit) {
            // HashSet.Add returns false for a unit already checked, so each unit is examined once
            // until the set is cleared or it is removed below.
            if (unit == null || !mountChecked.Add(unit)) {
                return;
            }

            // Past 2000 units the set is wiped, which lets any unit be examined again.
            if (mountChecked.Count > 2000) {
                mountChecked.Clear();
            }

            if (!MC_Mech2Cfg.On(MC_Mech2Cfg.Mounts) || unit.data == null || unit.data.Dead ||
                unit.GetComponent<MC_M2Steed>() != null) {
                return;
            }

            // Outside a battle (and not in a trial run) the mark is removed, so the same unit is
            // examined again on a later scan.
            if (!MC_Battle.InBattleNow() && !MC_Feel.TryActive) {
                mountChecked.Remove(unit); // re-read once a fight is on
                return;
            }

            var bp = unit.unitBlueprint;
            if (bp == null || MC_UnitPowerStore.Get(bp, false) == null || !MC_UnitPowerStore.B(bp, "m2mount.enabled")) {
                return; // this one rides nothing
            }

            var mount = MC_UnitPowerStore.ItemById(MC_UnitPowerStore.S(bp, "m2mount.unit"), AssetType.Unit)
                as UnitBlueprint;
            // A missing mount, or a blueprint set to ride itself, is ignored.
            if (mount == null || mount == bp) {
                return;
            }

            // The mount size is clamped to 0.2..10 times before the rider component sets up the
            // mount.
            unit.gameObject.AddComponent<MC_M2Rider>().Begin(unit, bp, mount,
                Mathf.Clamp(MC_UnitPowerStore.F(bp, "m2mount.size"), 0.2f, 10f),
                MC_UnitPowerStore.F(bp, "m2mount.height"), MC_UnitPowerStore.B(bp, "m2mount.light"));
        }

        static void MountDied(DataHandler victim) {
            if (victim == null || victim.unit == null) {
                return;
            }

            // When a unit carrying a steed component dies, its rider is made to dismount.
            var s = victim.unit.GetComponent<MC_M2Steed>();
            if (s != null && s.rider != null) {
                s.rider.Dismount(true);
            }
        }

        // Marks a unit as already checked for a mount.
        internal static void NoteChecked(Unit u) {
            // Lets other code mark a unit so MountScan skips it.
            if (u != null) {
                mountChecked.Add(u);
            }
        }

        static void AddMountSection(List<KeyValuePair<string, MC_UnitPowerStore.Def[]>> sections) {
            // The mount editor section. Its keys sit under "m2mount.", matching what MountScan and
            // MountSummary read.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("m2mount|Ride Another Unit (any unit as a mount)", new[] {
                D("enabled", UI_FieldType.Toggle, "Enabled", false),
                MC_UnitPowerStore.L("unit", AssetType.Unit, "Rides on (any unit)"),
                D("size", UI_FieldType.Float, "Mount size x", 1f),
                D("height", UI_FieldType.Float, "Seat height offset (m)", 0f),
                D("light", UI_FieldType.Toggle, "Light rider (the mount doesn't tip over)", true),
                D("steer", UI_FieldType.Enum, "Steers its mount (the mount goes for the rider's target):"
                    + "Follow the setting/Always/Never", 0),
                D("climb", UI_FieldType.Enum, "Climbs on a free mount already on the field:"
                    + "Follow the setting/Always/Never", 0)
            }));
        }

        #endregion
    }
}
