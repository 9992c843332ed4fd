/*
 * Section lists here are keyed as "id|Title", and each field's value is later read back under a
 * key made from the section id and the field name, such as "aura.kind" or "ab3.enabled". Summary
 * and Attach therefore depend on the ids and field names that Add declares staying in step.
 * Register passes Add to MC_UnitPowerStore as a delegate rather than calling it. It subscribes
 * Summary, EditorTick and UnitScanned with +=, but sets FieldDefault and FieldWrite with plain =.
 * Attach keeps a short-lived cache, per blueprint, of which behaviours a unit needs, so repeated
 * scans of units sharing one blueprint do not ask the same questions again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Landfall.TABS;
using GarneNo.Fields;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Registers the unit-editor sections for abilities, passives, aura, death effect, berserker
    /// curve, AI, cyberware and boss phases, and attaches the live behaviours to scanned units.</summary>
    public static class MC_UnitPowerSections
    {
        /// <summary>
        /// Triggers and Actions read the catalog arrays on every access rather than holding their
        /// own copy. The dropdown labels in Add are built from whatever those arrays contain at the
        /// moment Add runs.
        /// </summary>
        private static string[] Triggers { get { return MC_AbilityCatalog.TriggerNames; } }
        private static string[] Actions { get { return MC_AbilityCatalog.ActionNames; } }

        /// <summary>
        /// Add is only handed over here as a callback, so the section list is built whenever the
        /// store invokes it, not during Register itself. The Mech2 and Mech3 registrations run
        /// after this class's own hooks are in place.
        /// </summary>
        public static void Register()
        {
            MC_UnitPowerStore.AddSections(Add);
            MC_Hooks.Summary += Summary;
            // FieldDefault and FieldWrite are assigned with = rather than subscribed with +=,
            // unlike Summary above, so each of these hooks holds this class's handler as set here.
            MC_Hooks.FieldDefault = FieldDefault;
            MC_Hooks.FieldWrite = FieldWrite;
            // The editor tick goes straight to MC_UnitPowers.PollKeys with no wrapper in this
            // class.
            MC_Hooks.EditorTick += MC_UnitPowers.PollKeys;
            MC_PossessKeys.Hook();
            // Attach runs for each scanned unit and decides, per blueprint, whether the passive
            // and power behaviours must be added.
            MC_Hooks.UnitScanned += Attach;
            MC_Mech2.Register();
            MC_Mech3.Register();
        }

        /// <summary>
        /// Appends one readable line per active feature to the caller's list. Stored dropdown
        /// values are used as indexes into the name arrays, and each index is clamped into the
        /// array's range first, so an out-of-range stored value shows the first or last name
        /// instead of throwing. For example, with five aura names a stored 9 clamps to index 4 and
        /// a stored -1 to index 0.
        /// </summary>
        private static void Summary(UnitBlueprint unit, List<string> list)
        {
            if (MC_UnitPowerStore.B(unit, "aura.enabled"))
                list.Add("Aura: " + MC_UnitPowerStore.AuraKinds[Mathf.Clamp(MC_UnitPowerStore.I(unit, "aura.kind"), 0, MC_UnitPowerStore.AuraKinds.Length - 1)]);
            if (MC_UnitPowerStore.B(unit, "death.enabled"))
                list.Add("On death: " + MC_UnitPowerStore.DeathKinds[Mathf.Clamp(MC_UnitPowerStore.I(unit, "death.kind"), 0, MC_UnitPowerStore.DeathKinds.Length - 1)]);

            // The eight passive slots scanned here are the same psv1 to psv8 sections that Add
            // registers. Disabled slots are skipped before their kind is looked up.
            for (int i = 1; i <= 8; i++)
            {
                if (!MC_UnitPowerStore.B(unit, "psv" + i + ".enabled")) continue;
                string kind = MC_Passives.Kinds[Mathf.Clamp(MC_UnitPowerStore.I(unit, "psv" + i + ".kind"), 0, MC_Passives.Kinds.Length - 1)];
                // Only the text before the first opening parenthesis is kept, trimmed. A kind
                // named "Name (detail)" appears in the summary as "Name", while a kind without a
                // parenthesis appears whole.
                list.Add("Passive: " + kind.Split('(')[0].Trim());
            }

            // The cyberware line appears only when some points are used; a unit with none gets no
            // line at all, whatever its capacity.
            int cyberUsed = MC_Cyber.Used(unit);
            if (cyberUsed > 0)
            {
                // Capacity is floored at 1, so a stored capacity of 0 or below is treated as 1
                // both in the text and in the risk thresholds.
                float cap = Mathf.Max(1f, MC_UnitPowerStore.F(unit, "cyber.capacity"));
                // Warnings use the unrounded capacity, even though the display is rounded. With
                // capacity 20: 15 used shows no warning, 16 is above 15 (the 75 percent mark) and
                // gets the risk note, and 21 is above 20 and is flagged as overloaded.
                list.Add("Cyberware: " + cyberUsed + " / " + Mathf.RoundToInt(cap) + " capacity"
                         + (cyberUsed > cap ? " - OVERLOADED: cyberpsychosis risk high" : (cyberUsed > cap * 0.75f ? " - cyberpsychosis risk" : ""))); }
            if (MC_UnitPowerStore.B(unit, "curve.enabled")) list.Add("Berserker");
            // Preset index 0 is treated as no AI change and produces no line; only positive stored
            // values are shown. The clamp still guards indexes past the end of AiPresets.
            if (MC_UnitPowerStore.I(unit, "ai.preset") > 0)
                list.Add("AI: " + MC_UnitPowerStore.AiPresets[Mathf.Clamp(MC_UnitPowerStore.I(unit, "ai.preset"), 0, MC_UnitPowerStore.AiPresets.Length - 1)]);
            // All 32 ability slots are checked, whatever slot count the powerset section says is
            // shown. Each enabled slot is described from its own "abN" key prefix.
            for (int i = 1; i <= 32; i++)
            {
                if (MC_UnitPowerStore.B(unit, "ab" + i + ".enabled")) list.Add("Ability: " + MC_AbilityPanel.Describe(unit, "ab" + i));
            }
            // The phase count starts at 1 for the base fight and adds one per enabled phase
            // section, so the reported count runs from 1 to 4. For example, with phase1 and phase3
            // enabled and phase2 disabled, the summary reads "Boss, 3 phases". The phase sections
            // are ignored entirely unless boss.enabled is set.
            if (MC_UnitPowerStore.B(unit, "boss.enabled"))
            {
                int phases = 1;
                for (int i = 1; i <= 3; i++) if (MC_UnitPowerStore.B(unit, "phase" + i + ".enabled")) phases++;
                list.Add("Boss, " + phases + " phases");
            }
        }

        /// <summary>Ability-panel defaults for option fields (all but the stand unit).</summary>
        private static object FieldDefault(UnitBlueprint unit, string section, string field)
        {
            // Any section whose id does not start with "ab" gets null from this handler. Of the
            // ids Add registers, only the ability slots ab1 to ab32 pass this test.
            if (!section.StartsWith("ab")) return null;
            // The cast to object lets the conditional expression pair MC_AbilityOptions.Default's
            // result with null. A field that is not an option key also yields null.
            return MC_AbilityOptions.IsOptKey(field) && field != "standUnit" ? (object)MC_AbilityOptions.Default(unit, section, field) : null;
        }

        /// <summary>
        /// Returns true when this class has consumed the write. Template picks always count as
        /// handled; ability sections return whatever the ability panel reports, and every other
        /// section returns false.
        /// </summary>
        private static bool FieldWrite(UnitBlueprint unit, string section, string field, object value)
        {
            if (section == "templates")
            {
                // Picking a template never fails here. A value that cannot be converted leaves the
                // index at 0, and the conversion exception is swallowed. For example, "2" becomes
                // 2 and "abc" becomes 0. Convert.ToInt32 also gives 0 for null, and it rounds
                // fractional numbers to the nearest even whole number, so 2.5 becomes 2.
                int index = 0;
                try { index = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); } catch (Exception) { }
                // The pick is applied even when conversion failed, so a bad value selects template
                // index 0.
                MC_UnitTemplates.Pick(unit, index);
                return true;
            }
            // Because && short-circuits, HandleWrite is only called for sections whose id starts
            // with "ab".
            return section.StartsWith("ab") && MC_AbilityPanel.HandleWrite(unit, section, field, value);
        }

        /// <summary>
        /// Cached bitmask per blueprint. Bit 1 is always set, bit 2 means the passives behaviour is
        /// wanted, and bit 4 means the powers behaviour is wanted. For example, a blueprint with
        /// passives but no powers caches 3.
        /// </summary>
        private static readonly Dictionary<UnitBlueprint, int> wants = new Dictionary<UnitBlueprint, int>();
        /// <summary>
        /// Unscaled time of the last cache clear, so slow motion or a zero time scale does not
        /// stretch the cache lifetime.
        /// </summary>
        private static float wantsAt;

        private static void Attach(Unit unit)
        {
            UnitBlueprint bp = unit.unitBlueprint;
            // The whole cache is dropped once more than one second of unscaled time has passed
            // since the last clear, or once it holds over 5000 blueprints. Age is measured from
            // the last clear, not from when an entry was added. An entry stored at 10.9 s after a
            // clear at 10.0 s is therefore discarded by the first Attach after 11.0 s. In either
            // case a cached answer is at most about a second old.
            if (Time.unscaledTime - wantsAt > 1f || wants.Count > 5000) { wants.Clear(); wantsAt = Time.unscaledTime; }
            int want;
            // On a miss, both questions are asked of the blueprint once and the combined mask is
            // stored, so further units of the same blueprint within the window reuse it.
            if (!wants.TryGetValue(bp, out want))
            {
                want = 1 | (MC_Passives.Wants(bp) ? 2 : 0) | (MC_UnitPowerStore.HasPowers(bp) ? 4 : 0);
                wants[bp] = want;
            }
            // Each component is added only if the unit does not already carry one, so scanning the
            // same unit twice does not stack duplicates. Init receives the unit immediately after
            // the component is created. Passives are set up before powers.
            if ((want & 2) != 0 && unit.GetComponent<MC_Passives>() == null) unit.gameObject.AddComponent<MC_Passives>().Init(unit);
            if ((want & 4) != 0 && unit.GetComponent<MC_UnitPowers>() == null) unit.gameObject.AddComponent<MC_UnitPowers>().Init(unit);
        }

        /// <summary>
        /// Each entry pairs an "id|Title" key with its field definitions. The id before the bar is
        /// the prefix that Summary, FieldDefault and FieldWrite match on. Dropdown labels take the
        /// form "Label:option/option/...", and Summary shows that the stored value of a dropdown
        /// such as aura.kind is used as an index into the same array the label was built from.
        /// </summary>
        private static void Add(List<KeyValuePair<string, MC_UnitPowerStore.Def[]>> sections)
        {
            // The only field in this section defaults to 0. Writes to this section are intercepted
            // by the templates branch of FieldWrite, which applies the chosen template.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("templates|Unit Templates", new[]
            {
                MC_UnitPowerStore.D("pick", UI_FieldType.Dropdown, "Template:" + string.Join("/", MC_UnitTemplates.Options), 0),
            }));
            // The aura starts disabled. Summary reads only its enabled and kind fields; the kind
            // list comes from MC_UnitPowerStore.AuraKinds, the same array Summary indexes.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("aura|Aura", new[]
            {
                MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                MC_UnitPowerStore.D("kind", UI_FieldType.Dropdown, "Type:" + string.Join("/", MC_UnitPowerStore.AuraKinds), 0),
                MC_UnitPowerStore.D("radius", UI_FieldType.Number, "Radius", 6f),
                MC_UnitPowerStore.D("strength", UI_FieldType.Number, "Strength (hp/s, % or push)", 15f),
                MC_UnitPowerStore.D("effect", UI_FieldType.Dropdown, "StatusEffect", 0),
                MC_UnitPowerStore.D("colour", UI_FieldType.Vector3, "Colour R,G,B (0-1)", new Vector3(0.3f, 1f, 0.45f)),
                MC_UnitPowerStore.D("includeSelf", UI_FieldType.Toggle, "AffectsSelf", true),
                MC_UnitPowerStore.D("showCircle", UI_FieldType.Toggle, "Show its circle on the ground", false),
            }));
            // The death effect starts disabled, and its kind list is MC_UnitPowerStore.DeathKinds,
            // which Summary also indexes. The unit field defaults to an empty name; its label says
            // None means the same unit.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("death|Death Effect", new[]
            {
                MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                MC_UnitPowerStore.D("kind", UI_FieldType.Dropdown, "Type:" + string.Join("/", MC_UnitPowerStore.DeathKinds), 0),
                MC_UnitPowerStore.D("damage", UI_FieldType.Number, "Damage (explode / zone per s)", 120f),
                MC_UnitPowerStore.D("radius", UI_FieldType.Number, "Radius", 5f),
                MC_UnitPowerStore.D("unit", UI_FieldType.UnitName, "Unit (None = same unit)", ""),
                MC_UnitPowerStore.D("count", UI_FieldType.Int, "Count", 2),
                MC_UnitPowerStore.D("delay", UI_FieldType.Number, "Delay / zone duration", 1.5f),
                MC_UnitPowerStore.D("healthPercent", UI_FieldType.Number, "RiseWithHealth %", 50f),
                MC_UnitPowerStore.D("colour", UI_FieldType.Vector3, "Colour R,G,B (0-1)", new Vector3(1f, 0.5f, 0.1f)),
            }));
            // The multipliers are labelled as values at zero health. Summary only checks
            // curve.enabled and prints "Berserker" without the numbers.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("curve|Berserker (stats vs health)", new[]
            {
                MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                MC_UnitPowerStore.D("damageAtZero", UI_FieldType.Number, "MeleeDamage x at 0 HP", 2f),
                MC_UnitPowerStore.D("attackAtZero", UI_FieldType.Number, "AttackSpeed x at 0 HP", 1.5f),
                MC_UnitPowerStore.D("moveAtZero", UI_FieldType.Number, "MoveSpeed x at 0 HP", 1.3f),
                MC_UnitPowerStore.D("sizeAtZero", UI_FieldType.Number, "Size x at 0 HP", 1f),
            }));
            // The preset defaults to index 0, which Summary treats as no AI change.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("ai|AI Behaviour", new[]
            {
                MC_UnitPowerStore.D("preset", UI_FieldType.Dropdown, "Preset:" + string.Join("/", MC_UnitPowerStore.AiPresets), 0),
                MC_UnitPowerStore.D("fleeDistance", UI_FieldType.Number, "FleeDistance", 6f),
                MC_UnitPowerStore.D("fleeBelow", UI_FieldType.Number, "FleeWhenHealthBelow %", 0f),
            }));
            // The adaptation section is added only if the list does not already hold a key
            // starting with "adapt|". This means a section with that id placed in the list before
            // this point is kept, and this one is not added. Null keys are skipped by the check
            // rather than throwing.
            if (!sections.Exists(kv => kv.Key != null && kv.Key.StartsWith("adapt|")))
                sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("adapt|Adaptation (Mahoraga wheel)", new[]
                {
                    MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                    MC_UnitPowerStore.D("mode", UI_FieldType.Dropdown, "Adapts to:Each attack type/Each attacker/Both", 2),
                    MC_UnitPowerStore.D("hitsPerTurn", UI_FieldType.Int, "Hits per wheel turn", 3),
                    MC_UnitPowerStore.D("turnTime", UI_FieldType.Number, "Fastest turn (s between turns)", 1f),
                    MC_UnitPowerStore.D("perTurn", UI_FieldType.Number, "Damage reduction per turn (%)", 30f),
                    MC_UnitPowerStore.D("max", UI_FieldType.Number, "Max reduction (%, 100 = full immunity)", 99f),
                    MC_UnitPowerStore.D("heal", UI_FieldType.Number, "Heal on each turn (% of max health)", 8f),
                    MC_UnitPowerStore.D("counter", UI_FieldType.Number, "Hits harder vs foes it adapted to (% at full)", 150f),
                    MC_UnitPowerStore.D("forget", UI_FieldType.Number, "Forgets after (s without that hit, 0 = never)", 0f),
                    MC_UnitPowerStore.D("wheel", UI_FieldType.Toggle, "Show the wheel over its head", true),
                }));
            // This registers 32 ability slots, ab1 to ab32, the same range Summary scans. All of
            // them share one field layout and differ only in the number in their id.
            for (int i = 1; i <= 32; i++)
            {
                // Most dropdowns default to index 0, while possessKey defaults to 4. The aiTrigger
                // label puts an extra "(only the key)" option before the trigger names, so its
                // indexes are shifted by one against the trigger dropdown: 0 means only the key,
                // and 1 means Triggers[0]. standUnit is the one option that FieldDefault refuses
                // to supply a default for.
                sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("ab" + i + "|Ability " + i, new[]
                {
                    MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                    MC_UnitPowerStore.D("preset", UI_FieldType.Dropdown, "Preset:" + string.Join("/", MC_AbilityCatalog.PresetNames), 0),
                    MC_UnitPowerStore.D("trigger", UI_FieldType.Dropdown, "Trigger:" + string.Join("/", Triggers), 0),
                    MC_UnitPowerStore.D("value", UI_FieldType.Number, "Trigger value", 6f),
                    MC_UnitPowerStore.D("value2", UI_FieldType.Number, "Trigger value 2", 10f),
                    MC_UnitPowerStore.D("cooldown", UI_FieldType.Number, "Cooldown (s)", 5f),
                    MC_UnitPowerStore.D("condition", UI_FieldType.Dropdown, "Only if:" + string.Join("/", MC_AbilityCatalog.Conditions), 0),
                    MC_UnitPowerStore.D("condValue", UI_FieldType.Number, "Condition value", 50f),
                    MC_UnitPowerStore.D("chance", UI_FieldType.Number, "Chance %", 100f),
                    MC_UnitPowerStore.D("firstDelay", UI_FieldType.Number, "Not before (s into battle)", 0f),
                    MC_UnitPowerStore.D("maxUses", UI_FieldType.Int, "Max uses (0 = unlimited)", 0),
                    MC_UnitPowerStore.D("energy", UI_FieldType.Number, "Energy cost (0 = free)", 0f),
                    MC_UnitPowerStore.D("ultimate", UI_FieldType.Toggle, "Ultimate (needs a full ultimate meter)", false),
                    MC_UnitPowerStore.D("charge", UI_FieldType.Number, "Charge-up (s, 0 = none; full charge = double power)", 0f),
                    MC_UnitPowerStore.D("comboAfter", UI_FieldType.Dropdown, MC_AbilityCatalog.SlotChoices("Only right after", "None"), 0),
                    MC_UnitPowerStore.D("comboWindow", UI_FieldType.Number, "Combo window (s)", 3f),
                    MC_UnitPowerStore.D("needsStage", UI_FieldType.Int, "Needs transformation stage (0 = any; Mob's rage stages count)", 0),
                    MC_UnitPowerStore.D("rageBoost", UI_FieldType.Number, "Enraged variant: stronger per rage stage (%)", 0f),
                    MC_UnitPowerStore.D("needsStance", UI_FieldType.Dropdown, "Needs stance:Any/Offensive/Defensive", 0),
                    MC_UnitPowerStore.D("growth", UI_FieldType.Number, "Stronger each use (%)", 0f),
                    MC_UnitPowerStore.D("team", UI_FieldType.Toggle, "Team-up (ally nearby with the same move = double power)", false),
                    MC_UnitPowerStore.D("hpCost", UI_FieldType.Number, "Health cost (% of max, 0 = none)", 0f),
                    MC_UnitPowerStore.D("vow", UI_FieldType.Dropdown, "Binding vow:" + string.Join("/", MC_HeroCore.Vows), 0),
                    MC_UnitPowerStore.D("overheat", UI_FieldType.Number, "Overheat (% weaker per quick reuse)", 0f),
                    MC_UnitPowerStore.D("chainTo", UI_FieldType.Dropdown, MC_AbilityCatalog.SlotChoices("Then fires", "None"), 0),
                    MC_UnitPowerStore.D("chainDelay", UI_FieldType.Number, "Chain delay (s)", 0.6f),
                    MC_UnitPowerStore.D("shareCd", UI_FieldType.Dropdown, MC_AbilityCatalog.SlotChoices("Also puts on cooldown", "None/All other slots"), 0),
                    MC_UnitPowerStore.D("action", UI_FieldType.Dropdown, "Action:" + string.Join("/", Actions), 0),
                    MC_UnitPowerStore.D("target", UI_FieldType.Dropdown, "Target:" + string.Join("/", MC_AbilityCatalog.Targets), 0),
                    MC_UnitPowerStore.D("amount", UI_FieldType.Number, "Amount", 60f),
                    MC_UnitPowerStore.D("radius", UI_FieldType.Number, "Radius", 6f),
                    MC_UnitPowerStore.D("duration", UI_FieldType.Number, "Duration", 4f),
                    MC_UnitPowerStore.D("count", UI_FieldType.Int, "Count", 2),
                    MC_UnitPowerStore.L("unit", AssetType.Unit, "Unit"),
                    MC_UnitPowerStore.L("weapon", AssetType.Mele, "Weapon"),
                    MC_UnitPowerStore.L("projectile", AssetType.Projectile, "Projectile"),
                    MC_UnitPowerStore.L("prop", AssetType.Prop, "Prop (None = stone wall)"),
                    MC_UnitPowerStore.D("effect", UI_FieldType.Dropdown, "StatusEffect", 0),
                    MC_UnitPowerStore.D("action2", UI_FieldType.Dropdown, "Then also:" + string.Join("/", MC_AbilityCatalog.ComboNames), 0),
                    MC_UnitPowerStore.D("action3", UI_FieldType.Dropdown, "And then:" + string.Join("/", MC_AbilityCatalog.ComboNames), 0),
                    MC_UnitPowerStore.D("comboDelay", UI_FieldType.Number, "Combo delay (s, 0 = together)", 0.4f),
                    MC_UnitPowerStore.D("colour", UI_FieldType.Vector3, "Colour R,G,B (0-1)", new Vector3(1f, 0.85f, 0.3f)),
                    MC_UnitPowerStore.D("theme", UI_FieldType.Dropdown, "Colour theme:" + string.Join("/", MC_AbilityCatalog.ThemeNames), 0),
                    MC_UnitPowerStore.L("fx", AssetType.Status, "Extra effect"),
                    MC_UnitPowerStore.D("sound", UI_FieldType.File, "Sound", ""),
                    MC_UnitPowerStore.D("volume", UI_FieldType.Number, "Sound volume", 1f),
                    MC_UnitPowerStore.D("pitch", UI_FieldType.Number, "Sound pitch", 1f),
                    MC_UnitPowerStore.D("shout", UI_FieldType.Text, "Shout text", ""),
                    MC_UnitPowerStore.D("banner", UI_FieldType.Toggle, "Big name banner", false),
                    MC_UnitPowerStore.D("tools", UI_FieldType.Dropdown, "Slot tools:" + string.Join("/", MC_AbilityCatalog.Tools), 0),
                    MC_UnitPowerStore.D("intensity", UI_FieldType.Dropdown, "Effects:" + string.Join("/", MC_Feel.IntensityNames), 0),
                    MC_UnitPowerStore.D("soundSet", UI_FieldType.Dropdown, "Sound set:" + string.Join("/", MC_Feel.SoundSetNames), 0),
                    MC_UnitPowerStore.D("windup", UI_FieldType.Toggle, "Wind-up before it fires (off: fires instantly, no charge, chant or lead-in)", true),
                    MC_UnitPowerStore.D("stand", UI_FieldType.Dropdown, "Stand:" + string.Join("/", MC_Stands.Names), 0),
                    MC_UnitPowerStore.L("standUnit", AssetType.Unit, "Stand unit"),
                    MC_UnitPowerStore.D("standNatural", UI_FieldType.Toggle, "Stand unit keeps its own colours", true),
                    MC_UnitPowerStore.D("o1", UI_FieldType.Number, "Option 1", 0f),
                    MC_UnitPowerStore.D("o2", UI_FieldType.Number, "Option 2", 0f),
                    MC_UnitPowerStore.D("o3", UI_FieldType.Number, "Option 3", 0f),
                    MC_UnitPowerStore.D("o4", UI_FieldType.Number, "Option 4", 0f),
                    MC_UnitPowerStore.D("o5", UI_FieldType.Number, "Option 5", 0f),
                    MC_UnitPowerStore.D("t1", UI_FieldType.Toggle, "Toggle 1", false),
                    MC_UnitPowerStore.D("t2", UI_FieldType.Toggle, "Toggle 2", false),
                    MC_UnitPowerStore.D("t3", UI_FieldType.Toggle, "Toggle 3", false),
                    MC_UnitPowerStore.D("t4", UI_FieldType.Toggle, "Toggle 4", false),
                    MC_UnitPowerStore.D("t5", UI_FieldType.Toggle, "Toggle 5", false),
                    MC_UnitPowerStore.D("t6", UI_FieldType.Toggle, "Toggle 6", false),
                    MC_UnitPowerStore.D("condValue2", UI_FieldType.Number, "Condition value 2", 1f),
                    MC_UnitPowerStore.D("condition2", UI_FieldType.Dropdown, "And also:" + string.Join("/", MC_AbilityCatalog.Conditions), 0),
                    MC_UnitPowerStore.D("cond2Value", UI_FieldType.Number, "Second condition value", 50f),
                    MC_UnitPowerStore.D("cond2Value2", UI_FieldType.Number, "Second condition value 2", 1f),
                    MC_UnitPowerStore.D("condJoin", UI_FieldType.Dropdown, "Combine:Both must be true (AND)/Either one (OR)", 0),
                    MC_UnitPowerStore.D("pity", UI_FieldType.Number, "Pity: chance % added per failed roll", 0f),
                    MC_UnitPowerStore.D("stacks", UI_FieldType.Int, "Stacks (0 = off; uses saved up, one per cooldown)", 0),
                    MC_UnitPowerStore.D("castTime", UI_FieldType.Number, "Cast time (s; a solid hit cancels it)", 0f),
                    MC_UnitPowerStore.D("repeat", UI_FieldType.Int, "Fires this many times", 1),
                    MC_UnitPowerStore.D("repeatGap", UI_FieldType.Number, "Gap between repeats (s)", 0.3f),
                    MC_UnitPowerStore.D("escalate", UI_FieldType.Number, "Each repeat stronger by (%)", 0f),
                    MC_UnitPowerStore.D("randomAction", UI_FieldType.Toggle, "Random action: one of its actions each time", false),
                    MC_UnitPowerStore.D("overchargeTime", UI_FieldType.Number, "Overcharge: keep charging up to (s)", 0f),
                    MC_UnitPowerStore.D("overchargeMax", UI_FieldType.Number, "Overcharge: max power (x)", 3f),
                    MC_UnitPowerStore.D("priority", UI_FieldType.Int, "Priority (higher fires first)", 0),
                    MC_UnitPowerStore.D("sacrifice", UI_FieldType.Dropdown, "Sacrifice:None/Nearest ally's health/One of its summons", 0),
                    MC_UnitPowerStore.D("shareAllies", UI_FieldType.Int, "Also cast by this many allies nearby", 0),
                    MC_UnitPowerStore.D("shareRadius", UI_FieldType.Number, "Allies within (m)", 8f),
                    MC_UnitPowerStore.D("cdOnKill", UI_FieldType.Number, "Cooldown cut per kill (s)", 0f),
                    MC_UnitPowerStore.D("cdOnHit", UI_FieldType.Number, "Cooldown cut per hit dealt (s)", 0f),
                    MC_UnitPowerStore.D("cdOnBlock", UI_FieldType.Number, "Cooldown cut per block (s)", 0f),
                    MC_UnitPowerStore.D("taunt", UI_FieldType.Text, "Taunt lines (split with |)", ""),
                    MC_UnitPowerStore.D("camera", UI_FieldType.Dropdown, "Camera:None/Zoom in/Zoom and slow motion", 0),
                    MC_UnitPowerStore.D("chargeSound", UI_FieldType.File, "Charge sound", ""),
                    MC_UnitPowerStore.D("releaseSound", UI_FieldType.File, "Release sound", ""),
                    MC_UnitPowerStore.D("hitSound", UI_FieldType.File, "Hit sound", ""),
                    MC_UnitPowerStore.D("hidden", UI_FieldType.Toggle, "Hide from the ability bars", false),
                    MC_UnitPowerStore.D("formAction", UI_FieldType.Dropdown, "While transformed, becomes:" + string.Join("/", MC_AbilityCatalog.ComboNames), 0),
                    MC_UnitPowerStore.D("formPower", UI_FieldType.Number, "Power while transformed (%)", 0f),
                    MC_UnitPowerStore.D("formCd", UI_FieldType.Number, "Cooldown while transformed (% of normal)", 100f),
                    MC_UnitPowerStore.D("clashPower", UI_FieldType.Number, "Beam struggle power (%)", 0f),
                    MC_UnitPowerStore.D("noClash", UI_FieldType.Toggle, "Never beam struggle", false),
                    MC_UnitPowerStore.D("possessKey", UI_FieldType.Dropdown, "Key:" + string.Join("/", MC_PossessKeys.Choices), 4),
                    MC_UnitPowerStore.D("domType", UI_FieldType.Dropdown, "Domain type:Auto/Barrier (walls)/Open (no walls)", 0),
                    MC_UnitPowerStore.D("domRefine", UI_FieldType.Number, "Domain refinement", 100f),
                    MC_UnitPowerStore.D("domSureHit", UI_FieldType.Number, "Sure-hit lasts (s, 0 = the whole domain)", 0f),
                    MC_UnitPowerStore.D("domAllies", UI_FieldType.Toggle, "Allies inside get its domain buff", false),
                    MC_UnitPowerStore.D("domBurnout", UI_FieldType.Number, "Burnout after it ends (s)", 6f),
                    MC_UnitPowerStore.D("domScenery", UI_FieldType.Toggle, "Show its scenery (off: just a ring)", true),
                    MC_UnitPowerStore.D("domLevel", UI_FieldType.Dropdown, "Domain level:Auto (complete)/Incomplete (no barrier, short reach)/Complete/Barrierless (huge reach)", 0),
                    MC_UnitPowerStore.D("advanced", UI_FieldType.Toggle, "Show advanced options", false),
                    MC_UnitPowerStore.D("smart", UI_FieldType.Toggle, "Smart casting (waits instead of firing into nothing)", true),
                    MC_UnitPowerStore.D("targetFilter", UI_FieldType.Dropdown, "Only on:" + string.Join("/", MC_SlotTools.Filters), 0),
                    MC_UnitPowerStore.D("condition3", UI_FieldType.Dropdown, "Third condition:" + string.Join("/", MC_AbilityCatalog.Conditions), 0),
                    MC_UnitPowerStore.D("cond3Value", UI_FieldType.Number, "Third condition value", 0f),
                    MC_UnitPowerStore.D("condition4", UI_FieldType.Dropdown, "Fourth condition:" + string.Join("/", MC_AbilityCatalog.Conditions), 0),
                    MC_UnitPowerStore.D("cond4Value", UI_FieldType.Number, "Fourth condition value", 0f),
                    MC_UnitPowerStore.D("rotation", UI_FieldType.Toggle, "Rotate through its actions (A, then B, then C) instead of firing them together", false),
                    MC_UnitPowerStore.D("onHit", UI_FieldType.Dropdown, "If it hits, then:" + string.Join("/", MC_AbilityCatalog.ComboNames), 0),
                    MC_UnitPowerStore.D("onMiss", UI_FieldType.Dropdown, "If it misses, then:" + string.Join("/", MC_AbilityCatalog.ComboNames), 0),
                    MC_UnitPowerStore.D("onKill", UI_FieldType.Dropdown, "If it kills, then:" + string.Join("/", MC_AbilityCatalog.ComboNames), 0),
                    MC_UnitPowerStore.D("modSize", UI_FieldType.Number, "Size +%", 0f),
                    MC_UnitPowerStore.D("modCopies", UI_FieldType.Int, "Extra copies (at other enemies)", 0),
                    MC_UnitPowerStore.D("modChain", UI_FieldType.Int, "Chains to this many more enemies", 0),
                    MC_UnitPowerStore.D("modLifesteal", UI_FieldType.Number, "Lifesteal %", 0f),
                    MC_UnitPowerStore.D("modStatus", UI_FieldType.Dropdown, "On hit:" + string.Join("/", MC_SlotTools.Statuses), 0),
                    MC_UnitPowerStore.D("modPierce", UI_FieldType.Toggle, "Pierces (also hits the enemy behind)", false),
                    MC_UnitPowerStore.D("modHoming", UI_FieldType.Toggle, "Homing (beams and shots track targets)", false),
                    MC_UnitPowerStore.D("modEcho", UI_FieldType.Toggle, "Echoes a second later at half power", false),
                    MC_UnitPowerStore.D("mastery", UI_FieldType.Toggle, "Mastery: stronger with every use this battle", false),
                    MC_UnitPowerStore.D("fxSize", UI_FieldType.Number, "Effect size (%)", 100f),
                    MC_UnitPowerStore.D("fxColour2", UI_FieldType.Vector3, "Second colour R,G,B (0-1, all 0 = none)", UnityEngine.Vector3.zero),
                    MC_UnitPowerStore.D("fxParticles", UI_FieldType.Dropdown, "Hit particles:" + string.Join("/", MC_FxStyle.ParticleNames), 0),
                    MC_UnitPowerStore.D("fxImpact", UI_FieldType.Dropdown, "Impact:" + string.Join("/", MC_FxStyle.ImpactNames), 0),
                    MC_UnitPowerStore.D("fxTexture", UI_FieldType.Text, "Custom texture (PNG name in CustomFX)", ""),
                    MC_UnitPowerStore.D("anim", UI_FieldType.Dropdown, "Animation:Ability default/On/Off", 0),
                    MC_UnitPowerStore.D("aiTrigger", UI_FieldType.Dropdown, "When not possessed:(only the key)/" + string.Join("/", Triggers), 0),
                    MC_UnitPowerStore.D("aiValue", UI_FieldType.Number, "When not possessed: value", 0f),
                }));
            }
            // The slot count defaults to 6, and its label range of 6 to 32 matches the 32 ability
            // sections registered above. Summary still scans all 32 slots, whatever this value is.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("powerset|Ability Settings", new[]
            {
                MC_UnitPowerStore.D("slotCount", UI_FieldType.Int, "Ability slots shown (6-32; + SLOT in the toolbar adds one)", 6),
                MC_UnitPowerStore.D("haste", UI_FieldType.Number, "Ability haste (% faster cooldowns)", 0f),
                MC_UnitPowerStore.D("energyGain", UI_FieldType.Number, "Energy gain (x)", 1f),
                MC_UnitPowerStore.D("ultGain", UI_FieldType.Number, "Ultimate meter gain (x)", 1f),
                MC_UnitPowerStore.D("dodge", UI_FieldType.Number, "Dodge chance (%)", 0f),
                MC_UnitPowerStore.D("natural", UI_FieldType.Toggle, "Natural move use for this unit (same as Move timing: Natural)", false),
                MC_UnitPowerStore.D("timing", UI_FieldType.Dropdown, "Move timing (Default follows Settings > UC++ > Natural move use):Default/Natural/Timed", 0),
                MC_UnitPowerStore.D("interrupt", UI_FieldType.Toggle, "Big hits interrupt its charge-ups and beams", false),
                MC_UnitPowerStore.D("interruptAt", UI_FieldType.Number, "Interrupting hit (% of max health)", 15f),
                MC_UnitPowerStore.D("auraStyle", UI_FieldType.Dropdown, "Aura style:" + string.Join("/", MC_AbilityCatalog.AuraStyles), 0),
                MC_UnitPowerStore.D("eyeGlow", UI_FieldType.Toggle, "Eyes glow while powered up", true),
                MC_UnitPowerStore.D("hud", UI_FieldType.Toggle, "Show ability bars over it in battle", true),
                MC_UnitPowerStore.D("gcd", UI_FieldType.Number, "Global cooldown between its abilities (s)", 0f),
                MC_UnitPowerStore.D("role", UI_FieldType.Dropdown, "Role (Healers first / Protect / AI look for healers):Auto (guess)/Healer/Not a healer", 0),
                MC_UnitPowerStore.D("hitStop", UI_FieldType.Toggle, "Hit stop on heavy hits", true),
                MC_UnitPowerStore.D("cinematic", UI_FieldType.Toggle, "Slow-mo and banner for ultimates", true),
                MC_UnitPowerStore.D("revenge", UI_FieldType.Number, "Revenge (% stronger per ally that falls nearby)", 0f),
                MC_UnitPowerStore.D("revengeRange", UI_FieldType.Number, "Revenge range (m)", 12f),
                MC_UnitPowerStore.D("stanceTimer", UI_FieldType.Number, "Swap stance every (s, 0 = only by ability)", 0f),
            }));
            // Capacity defaults to 20. Summary floors it at 1 and warns above 75 percent and above
            // 100 percent of it, that is above 15 and above 20 points used at the default.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("cyber|Cyberware (Cyberpunk)", new[]
            {
                MC_UnitPowerStore.D("capacity", UI_FieldType.Number, "Cyberware capacity (points; over it, cyberpsychosis builds much faster)", 20f),
                MC_UnitPowerStore.D("ram", UI_FieldType.Number, "RAM (spent by quickhacks)", 10f),
                MC_UnitPowerStore.D("ramRegen", UI_FieldType.Number, "RAM back per second", 1f),
                MC_UnitPowerStore.D("psychoGain", UI_FieldType.Number, "Cyberpsychosis build-up (x, 0 = never)", 1f),
                MC_UnitPowerStore.D("psychoSeconds", UI_FieldType.Number, "Cyberpsychosis lasts (s)", 12f),
                MC_UnitPowerStore.D("meters", UI_FieldType.Toggle, "Show RAM, heat and cyberpsychosis bars over it", true),
                MC_UnitPowerStore.D("psychoStages", UI_FieldType.Toggle, "Cyberpsychosis: Glitching (40%) and Slipping (70%) stages before it snaps", true),
                MC_UnitPowerStore.D("psychoAllies", UI_FieldType.Toggle, "Cyberpsychosis: turns on its own allies too", true),
                MC_UnitPowerStore.D("psychoFlatline", UI_FieldType.Toggle, "Cyberpsychosis: flatlines (dies) if it lasts twice as long as set", true),
                MC_UnitPowerStore.D("psychoBanner", UI_FieldType.Toggle, "Cyberpsychosis: show the CYBERPSYCHO banner", true),
                MC_UnitPowerStore.D("psychoTalk", UI_FieldType.Toggle, "Cyberpsychosis: an ally with Talk Down can calm it", true),
            }));
            // There are eight passive slots, psv1 to psv8, matching the loop in Summary.
            for (int i = 1; i <= 8; i++)
            {
                // The kind list is MC_Passives.Kinds, the array Summary indexes and then trims at
                // the first parenthesis. Each slot starts disabled with a 30 percent chance and no
                // cooldown.
                sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("psv" + i + "|Passive " + i, new[]
                {
                    MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                    MC_UnitPowerStore.D("kind", UI_FieldType.Dropdown, "Type:" + string.Join("/", MC_Passives.Kinds), 0),
                    MC_UnitPowerStore.D("power", UI_FieldType.Number, "Strength (see the type)", 30f),
                    MC_UnitPowerStore.D("value2", UI_FieldType.Number, "Second value (see the type)", 5f),
                    MC_UnitPowerStore.D("radius", UI_FieldType.Number, "Radius (m)", 4f),
                    MC_UnitPowerStore.D("chance", UI_FieldType.Number, "Chance %", 30f),
                    MC_UnitPowerStore.D("cooldown", UI_FieldType.Number, "Cooldown (s)", 0f),
                    MC_UnitPowerStore.D("mode", UI_FieldType.Dropdown, "Mode (Deflector / Counter):Deflect | Strike/Reflect at the shooter | Cast slot/Destroy", 0),
                    MC_UnitPowerStore.D("colour", UI_FieldType.Vector3, "Colour R,G,B (0-1)", new UnityEngine.Vector3(0.5f, 0.8f, 1f)),
                    MC_UnitPowerStore.D("advanced", UI_FieldType.Toggle, "Show advanced options", false),
                }));
            }
            // A single dropdown whose index 0 is labelled Auto. Its remaining options come from
            // MC_Tiers.Names.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("tier|Tier", new[]
            {
                MC_UnitPowerStore.D("level", UI_FieldType.Dropdown, "Power tier (Auto = the premade's own, none for others):" + string.Join("/", MC_Tiers.Names), 0),
            }));
            // Parry skill defaults to index 0, labelled Auto from the power tier. The custom skill
            // value of 50 is labelled as a 0 to 100 number.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("guard|Blocks & Parries", new[]
            {
                MC_UnitPowerStore.D("custom", UI_FieldType.Dropdown, "Parry skill:Auto (from the power tier)/Custom (below)", 0),
                MC_UnitPowerStore.D("skill", UI_FieldType.Number, "Custom parry skill (0-100)", 50f),
                MC_UnitPowerStore.D("style", UI_FieldType.Dropdown, "Block style:" + string.Join("/", MC_Guard.StyleNames), 0),
            }));
            // Both the wind-up and grab dropdowns default to index 0. The grab chance label counts
            // it per melee hit, with a default of 20.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("move|Moves", new[]
            {
                MC_UnitPowerStore.D("windup", UI_FieldType.Dropdown, "Melee wind-up (Auto = by weapon):" + string.Join("/", MC_Moves.WindNames), 0),
                MC_UnitPowerStore.D("grab", UI_FieldType.Dropdown, "Grab:" + string.Join("/", MC_Moves.GrabNames), 0),
                MC_UnitPowerStore.D("grabChance", UI_FieldType.Number, "Grab chance % (per melee hit)", 20f),
                MC_UnitPowerStore.D("grabDamage", UI_FieldType.Number, "Grab damage", 60f),
                MC_UnitPowerStore.D("air", UI_FieldType.Dropdown, "Air moves (chase enemies in the air):" + string.Join("/", MC_Moves.AirNames), 0),
            }));
            // The boss section starts disabled. Summary counts the phase sections below only when
            // this section's enabled field is set.
            sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("boss|Boss", new[]
            {
                MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                MC_UnitPowerStore.D("title", UI_FieldType.Text, "BarTitle (empty = unit name)", ""),
                MC_UnitPowerStore.D("colour", UI_FieldType.Vector3, "BarColour R,G,B (0-1)", new Vector3(0.85f, 0.15f, 0.15f)),
                MC_UnitPowerStore.D("shockDamage", UI_FieldType.Number, "PhaseShockwaveDamage", 40f),
                MC_UnitPowerStore.D("shockRadius", UI_FieldType.Number, "PhaseShockwaveRadius", 8f),
                MC_UnitPowerStore.D("invulnerable", UI_FieldType.Number, "InvulnerableDuringChange (s)", 1.5f),
            }));
            // These are the default health thresholds for the three phase sections, taken by i -
            // 1. For example, phase2 starts below 33 percent unless it is edited.
            float[] defaults = { 66f, 33f, 10f };
            for (int i = 1; i <= 3; i++)
            {
                // Ids run phase1 to phase3, but titles run Boss Phase 2 to 4, because the base
                // fight is counted as the first phase, just as Summary starts its count at 1.
                // Every phase section starts disabled, with its threshold taken from the defaults
                // array.
                sections.Add(new KeyValuePair<string, MC_UnitPowerStore.Def[]>("phase" + i + "|Boss Phase " + (i + 1), new[]
                {
                    MC_UnitPowerStore.D("enabled", UI_FieldType.Toggle, "Enabled", false),
                    MC_UnitPowerStore.D("healthBelow", UI_FieldType.Number, "StartsBelowHealth %", defaults[i - 1]),
                    MC_UnitPowerStore.W("weapon", "SwitchToWeapon"),
                    MC_UnitPowerStore.D("grow", UI_FieldType.Number, "Grow %", 15f),
                    MC_UnitPowerStore.D("heal", UI_FieldType.Number, "Heal % of max", 0f),
                    MC_UnitPowerStore.D("attack", UI_FieldType.Number, "AttackSpeedBonus %", 25f),
                    MC_UnitPowerStore.D("move", UI_FieldType.Number, "MoveSpeedBonus %", 10f),
                    MC_UnitPowerStore.D("unit", UI_FieldType.UnitName, "SummonUnit", ""),
                    MC_UnitPowerStore.D("count", UI_FieldType.Int, "SummonCount", 2),
                    MC_UnitPowerStore.D("aura", UI_FieldType.Dropdown, "Aura:" + string.Join("/", MC_UnitPowerStore.PhaseAuras), 0),
                    MC_UnitPowerStore.D("auraStrength", UI_FieldType.Number, "AuraStrength", 20f),
                    MC_UnitPowerStore.D("tint", UI_FieldType.Toggle, "Change body colour", false),
                    MC_UnitPowerStore.D("tintColour", UI_FieldType.Vector3, "Body colour R,G,B (0-1)", new Vector3(1f, 0.3f, 0.2f)),
                }));
            }
        }
    }
}
