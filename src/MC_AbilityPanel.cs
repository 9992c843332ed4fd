/*
 * Drives the editor panel for a unit's ability slots and passives: it decides which fields and
 * folders are visible, overrides their labels, tooltips and folder headers, fills the dropdown
 * pickers, and reacts when certain fields are written. Every value is read from and written to the
 * active unit's tag store through MC_UnitPowerStore under keys shaped "slot.field" (for example
 * "ab3.trigger"). The editor addresses those same values as parameters "MCU:ab3:trigger" and
 * groups "MCU_ab3". Parse and PassiveField turn a parameter name back into slot and field, and
 * most queries then look up the slot's trigger and main action. Writes that change what should be
 * on screen ask MC_EditorTools for a redraw, either of one slot's group or of the whole panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Landfall.TABS;
using GarneNo.Fields;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    /// <summary>
    /// Wires the fixed ability slots (params "MCU:ab1:*") into the editor: slot labels become the ability name,
    /// choice fields are shown, hidden when they don't apply,
    /// and a short explanation is attached to every part of a slot. All values live in unit tags (MC_UnitPowerStore),
    /// so none of this needs new asset fields.
    /// </summary>
    public static class MC_AbilityPanel
    {
        // slots are "ab1".."ab32", parameters "MCU:ab3:triggerValue", groups "MCU_ab3"
        const string ParamPrefix = "MCU:ab";
        /// <summary>
        /// Group names carry the slot number straight after this prefix, so GroupPrefix +
        /// slot.Substring(2) turns slot "ab3" into "MCU_ab3". Every slot-level redraw request below
        /// builds its target that way.
        /// </summary>
        const string GroupPrefix = "MCU_ab";

        /// <summary>Copy slot: holds the last copied slot's values between slots and units.</summary>
        static Dictionary<string, string> slotClipboard;

        /// <summary>
        /// Read again on every access, so each query follows whichever asset the creator has open
        /// right now. It is null when no creator instance exists or the active asset is not a unit
        /// blueprint, and callers then show the field or keep the default text.
        /// </summary>
        static UnitBlueprint Unit
        {
            get { return MCCreatorController._instance != null ? MCCreatorController._instance.ActiveAsset as UnitBlueprint : null; }
        }

        /// <summary>
        /// Splits a passive parameter such as "MCU:psv2:kind" into slot "psv2" and field "kind". It
        /// returns false for null, for other prefixes, and for names that do not have exactly one
        /// colon after "MCU:", so "MCU:psv2" and "MCU:psv2:a:b" are both rejected. Both out values
        /// stay null on failure.
        /// </summary>
        static bool PassiveField(string param, out string slot, out string field)
        {
            slot = field = null;
            if (param == null || !param.StartsWith("MCU:psv")) return false;
            var parts = param.Substring("MCU:".Length).Split(':');
            if (parts.Length != 2) return false;
            slot = parts[0];
            field = parts[1];
            return true;
        }

        /// <summary>
        /// Does the same split as PassiveField for ability parameters: "MCU:ab12:radius" gives slot
        /// "ab12" and field "radius". The check is a plain prefix test, so any two-part name
        /// starting with "MCU:ab" is accepted, whatever follows the prefix.
        /// </summary>
        static bool Parse(string param, out string slot, out string field)
        {
            slot = field = null;
            if (param == null || !param.StartsWith(ParamPrefix)) return false;
            var parts = param.Substring("MCU:".Length).Split(':');
            if (parts.Length != 2) return false;
            slot = parts[0];
            field = parts[1];
            return true;
        }

        /// <summary>The main action of a slot.</summary>
        public static AbAction MainAction(UnitBlueprint u, string slot)
        {
            // Reads the tag "<slot>.action", e.g. "ab3.action", and hands the stored number to the
            // catalogue unchanged. How that number maps to an action is decided by
            // MC_AbilityCatalog.Action.
            return MC_AbilityCatalog.Action(MC_UnitPowerStore.I(u, slot + ".action"));
        }

        /// <summary>A combo extra action of a slot, or null when it has none.</summary>
        public static AbAction Combo(UnitBlueprint u, string slot, int n)
        {
            // Combo actions are stored one-based so that 0 can mean none. A stored 2 gives index
            // 1, the second catalogue action, while a stored 0 gives -1. Callers here pass n as 2
            // or 3, which reads the tags "ab3.action2" and "ab3.action3".
            int i = MC_UnitPowerStore.I(u, slot + ".action" + n) - 1;
            // Negative or too-large indices both yield null instead of indexing out of the array.
            return i < 0 || i >= MC_AbilityCatalog.Actions.Length ? null : MC_AbilityCatalog.Actions[i];
        }

        public static AbTrigger Trigger(UnitBlueprint u, string slot)
        {
            // The stored trigger number goes to the catalogue without a shift. The AI trigger
            // handled in Visible is instead stored one-based and shifted by hand.
            return MC_AbilityCatalog.Trigger(MC_UnitPowerStore.I(u, slot + ".trigger"));
        }

        /// <summary>
        /// Decides whether the editor shows a parameter or folder. Checks run from broad to narrow:
        /// the search filter, extra slot folders, extra passive folders, extra ability folders,
        /// passive fields, and then ability fields. Any name this class does not recognise falls
        /// through to true.
        /// </summary>
        public static bool Visible(string param)
        {
            if (!MC_EditorTools.TabShows(param)) return false;   // the search filter hides anything that doesn't match
            // slots that aren't shown yet stay hidden
            int groupIdx;
            // For a folder such as "MCU_ab9", the number after the prefix is compared with
            // ShownSlots. If the unit shows 6 slots, groups 1 to 6 pass this check and "MCU_ab9"
            // is hidden. A name whose tail is not a number skips this test.
            if (param != null && param.StartsWith(GroupPrefix) && int.TryParse(param.Substring(GroupPrefix.Length), out groupIdx)
                && Unit != null && groupIdx > MC_AbilityCatalog.ShownSlots(Unit)) return false;
            // an extra passive only shows once an earlier one (or itself) is switched on, so the passives show as they're needed
            int psvGroup;
            // Substring(7) strips "MCU_psv". Passives 1 to 4 always pass this check. "MCU_psv6"
            // hides unless psv5 or psv6 is enabled, so switching one passive on reveals exactly
            // the next one.
            if (param != null && param.StartsWith("MCU_psv") && int.TryParse(param.Substring(7), out psvGroup) && Unit != null && psvGroup > 4
                && !MC_UnitPowerStore.B(Unit, "psv" + (psvGroup - 1) + ".enabled") && !MC_UnitPowerStore.B(Unit, "psv" + psvGroup + ".enabled")) return false;
            // extra ability folders ("MCX_ab1_beam" etc) only show on slots that apply
            if (param != null && param.StartsWith("MCX_ab"))
            {
                // Cutting the first four characters "MCX_" leaves e.g. "ab1_beam", which splits
                // into slot "ab1" and folder "beam".
                var u = Unit;
                var p = param.Substring(4).Split('_');
                var sl = p[0];
                // Without a unit nothing can be checked, so the folder stays visible.
                if (u == null) return true;
                if (!MC_UnitPowerStore.B(u, sl + ".enabled")) return false;
                // A name with no underscore gives an empty folder name. That reaches the final
                // rule and shows whenever the slot is enabled.
                string folder = p.Length > 1 ? p[1] : "";
                var act = MainAction(u, sl);
                if (folder == "domain") return MC_DomainRules.IsDomainAbility(act);
                // Beam folders depend only on wording: "beam" anywhere in the main action's name
                // or description qualifies, ignoring case. A null action hides the folder.
                if (folder == "beam") return act != null && (act.Name + " " + act.Desc).ToLowerInvariant().Contains("beam");
                // The listed folders show only when the slot's own advanced flag or the
                // editor-wide advanced view is on. Any other folder name shows whenever the slot
                // is enabled.
                return !(folder == "casting" || folder == "cost" || folder == "transformed" || folder == "combo" || folder == "modifiers" || folder == "conditions") || MC_UnitPowerStore.B(u, sl + ".advanced") || MC_EditorTools.AdvancedView;
            }
            // passives: fields only show for the chosen kind
            string psvSlot, psvField;
            if (PassiveField(param, out psvSlot, out psvField))
            {
                var u = Unit;
                // The enabled toggle must stay visible while the passive is off, or it could never
                // be switched back on.
                if (u == null || psvField == "enabled") return true;
                if (!MC_UnitPowerStore.B(u, psvSlot + ".enabled")) return false;
                if (psvField == "kind" || psvField == "advanced") return true;
                // Whether a field applies depends on the chosen kind, as answered by
                // MC_Passives.Uses. Either advanced switch overrides that and shows every field of
                // an enabled passive.
                return MC_Passives.Uses(MC_UnitPowerStore.I(u, psvSlot + ".kind"), psvField) || MC_UnitPowerStore.B(u, psvSlot + ".advanced") || MC_EditorTools.AdvancedView;
            }
            string slot, field;
            // Parameters outside the ability slots are left visible for other code to handle.
            if (!Parse(param, out slot, out field)) return true;
            var unit = Unit;
            // On a switched-off slot only enabled and preset stay visible. ApplyPreset also
            // switches the slot on, so either field can bring the slot back.
            if (unit == null || field == "enabled" || field == "preset") return true;
            if (!MC_UnitPowerStore.B(unit, slot + ".enabled")) return false;   // slot is off: hide its body
            var trigger = Trigger(unit, slot);
            var main = MainAction(unit, slot);
            // named ability options first: their parameter names are free text ("tokenCount" ...)
            if (MC_AbilityOptions.IsOptKey(field)) return MC_AbilityOptions.Has(main.Name, field);
            // ORs together the usage flags of the main action and of up to two combo actions, so a
            // shared field shows if any of them needs it. For example, if the main action uses
            // Weapon and combo 2 uses Projectile, both the weapon and the projectile fields are
            // shown.
            AbUse used = main.Uses | (Combo(unit, slot, 2) != null ? Combo(unit, slot, 2).Uses : AbUse.None)
                                   | (Combo(unit, slot, 3) != null ? Combo(unit, slot, 3).Uses : AbUse.None);
            switch (field)
            {
                case "value": return trigger.HasValue;
                case "value2": return trigger.Value2Label != null;
                case "condValue": int cv = MC_UnitPowerStore.I(unit, slot + ".condition"); return cv != 0 && cv != 12 && cv != 13 && (cv < 39 || cv > 44);   // conditions 0, 12, 13 and 39-44 take no value
                case "cond3Value": case "cond4Value": int cj = MC_UnitPowerStore.I(unit, slot + ".condition" + field.Substring(4, 1)); return cj != 0 && cj != 12 && cj != 13 && cj < 39 || cj > 44;
                case "condition4": return MC_UnitPowerStore.I(unit, slot + ".condition3") != 0;   // the fourth condition only shows once the third is set
                case "cooldown": return trigger.HasCooldown;
                // The per-action numbers (amount, radius, duration, count, target) consult only
                // the main action, unlike the shared fields further down, which use the combined
                // flags.
                case "amount": return main.Uses_(AbUse.Amount);
                case "radius": return main.Uses_(AbUse.Radius);
                case "duration": return main.Uses_(AbUse.Duration);
                case "count": return main.Uses_(AbUse.Count);
                case "target": return main.Uses_(AbUse.Target);
                // The third action and the combo delay matter only once a second action exists.
                case "action3": case "comboDelay": return Combo(unit, slot, 2) != null;
                // Applies the same key-trigger test as aiTrigger below: the key picker appears
                // only for those two trigger numbers.
                case "possessKey": int pj = MC_UnitPowerStore.I(unit, slot + ".trigger"); return pj == 62 || pj == 63;
                case "aiTrigger": { int ht = MC_UnitPowerStore.I(unit, slot + ".trigger"); return ht == 62 || ht == 63; }   // only relevant to key-triggers
                // aiTrigger is stored one-based: 0 means none and gives hi = -1, which hides the
                // value. A stored 5 reads catalogue trigger index 4.
                case "aiValue": { int hv = MC_UnitPowerStore.I(unit, slot + ".trigger"), hi = MC_UnitPowerStore.I(unit, slot + ".aiTrigger") - 1; return (hv == 62 || hv == 63) && hi >= 0 && hi < MC_AbilityCatalog.Triggers.Length && MC_AbilityCatalog.Triggers[hi].HasValue; }   // only once its trigger picks one (and only for key-triggers)
                case "onHit": case "onMiss": case "onKill": return !MC_UnitPowerStore.B(unit, slot + ".rotation");   // outcome actions are decided by the hit, not cycled with rotation
                case "repeatGap": return MC_UnitPowerStore.I(unit, slot + ".repeat") > 1;   // nothing to gap until the ability actually repeats
                case "projectile": return (used & AbUse.Projectile) != 0;
                case "weapon": return (used & AbUse.Weapon) != 0;
                case "unit": return (used & AbUse.UnitUse) != 0;
                case "prop": return (used & AbUse.Prop) != 0;
                case "effect": return (used & AbUse.Effect) != 0;
                case "condValue2": return MC_UnitPowerStore.I(unit, slot + ".condition") == 27;  // enemy count extra: whose team
                case "cond2Value": return MC_UnitPowerStore.I(unit, slot + ".condition2") != 0;  // the second condition only shows once one is chosen
                case "cond2Value2": return MC_UnitPowerStore.I(unit, slot + ".condition2") == 27; // second condition's own whose-team extra
                case "condJoin": return MC_UnitPowerStore.I(unit, slot + ".condition2") != 0;
                case "escalate": return MC_UnitPowerStore.I(unit, slot + ".repeat") > 1;          // nothing to escalate while the slot fires once
                case "shareRadius": return MC_UnitPowerStore.I(unit, slot + ".shareAllies") > 0;  // only matters when it shares
                case "comboWindow": return MC_UnitPowerStore.I(unit, slot + ".comboAfter") != 0;
                case "chainDelay": return MC_UnitPowerStore.I(unit, slot + ".chainTo") != 0;      // pick a slot above first
                // Below 100 the roll can fail, so this field appears. At 100 or more it hides.
                case "pity": return MC_UnitPowerStore.F(unit, slot + ".chance") < 100f;
                // A positive charge shows the over-time field; 0 or less hides it.
                case "overchargeTime": return MC_UnitPowerStore.F(unit, slot + ".charge") > 0f;
                case "overchargeMax": return MC_UnitPowerStore.F(unit, slot + ".charge") > 0f && MC_UnitPowerStore.F(unit, slot + ".overchargeTime") > 0f;  // a cap needs an over-time to be reached
                case "fxTexture": return MC_UnitPowerStore.I(unit, slot + ".fxParticles") == 6;  // the texture path only applies with the "custom texture" option
            }
            // Fields with no rule here, such as chance or maxUses, show whenever the slot is
            // enabled.
            return true;
        }

        /// <summary>Label override for a slot's parameter, or null to keep the default.</summary>
        public static string Label(string param)
        {
            // Passive labels depend on the stored kind. Without a unit, null keeps the editor's
            // own label.
            string psvSlot, psvField;
            if (PassiveField(param, out psvSlot, out psvField))
            {
                var u = Unit;
                return u == null ? null : MC_Passives.FieldLabel(MC_UnitPowerStore.I(u, psvSlot + ".kind"), psvField);
            }
            string slot, field;
            // A null return anywhere below tells ApplyLabel to leave the built label as it is.
            if (!Parse(param, out slot, out field)) return null;
            var unit = Unit;
            if (unit == null) return null;
            var main = MainAction(unit, slot);
            // named options (projectile names, sound names...) label from the action, before the generic cases
            if (MC_AbilityOptions.IsOptKey(field)) return MC_AbilityOptions.Label(main.Name, field);
            switch (field)
            {
                case "value": return Trigger(unit, slot).ValueLabel;  // the trigger owns its meaning (rate, chance, range...)
                case "value2": return Trigger(unit, slot).Value2Label;
                case "condValue":
                    // The stored condition is clamped into the catalogue's range, so an
                    // out-of-range number still names a real condition. With 45 conditions, a
                    // stored 60 labels as condition 44, and a negative number labels as condition
                    // 0.
                    int ci = Mathf.Clamp(MC_UnitPowerStore.I(unit, slot + ".condition"), 0, MC_AbilityCatalog.Conditions.Length - 1);
                    return "  ...value: " + MC_AbilityCatalog.Conditions[ci];
                case "amount": return main.AmountLabel;
                case "radius": return main.RadiusLabel;
                case "duration": return main.DurationLabel;
                case "count": return main.CountLabel;
                // There are only two phrasings: AtCenter actions read "Centred on", and every
                // other aim kind reads "Aimed at".
                case "target": return main.Aim == AbAim.AtCenter ? "Centred on" : "Aimed at";
            }
            return null;
        }

        /// <summary>Tooltip shown on each part of a slot.</summary>
        public static string Tip(string param)
        {
            // Passive parameters fail Parse here, so unlike Label and Visible, passives get no
            // tooltip from this method.
            string slotId, field;
            if (!Parse(param, out slotId, out field)) return null;
            var unit = Unit;
            if (unit == null) return null;
            var a = MainAction(unit, slotId);
            if (MC_AbilityOptions.IsOptKey(field)) return MC_AbilityOptions.Tip(a.Name, field);   // ability-specific parts explain themselves
            // Fields that share one explanation are grouped into a single case. For example,
            // trigger and value both describe the chosen trigger, and the four extra-condition
            // fields share one text.
            switch (field)
            {
                case "enabled": return "Turns this ability slot on. Abilities only run in battles (and test fights).";
                case "preset": return "Fills this slot with a ready-made ability. You can tweak it afterwards.";
                case "trigger": case "value": return "When it fires: " + Trigger(unit, slotId).Desc;
                case "cooldown": return "Seconds to wait before this trigger can fire again.";
                case "value2": return "The trigger's second setting: " + Trigger(unit, slotId).Desc;
                case "condition": case "condValue": return "An extra condition: the trigger only fires while this is true (on top of the trigger itself).";
                case "chance": return "Chance the ability actually fires each time the trigger goes off (100 = always).";
                case "firstDelay": return "The ability can't fire before this many seconds into the battle.";
                case "maxUses": return "Fires at most this many times per battle. 0 = no limit.";
                case "action": return a.Name + ": " + a.Desc;
                case "target": return "Who the action is aimed at (or which unit the circle is centred on). Auto picks what suits the action.";
                case "action2": return "A second action fired by the same trigger. It uses its own standard settings; only the unit, weapon, projectile, prop and status effect below are shared.";
                case "action3": return "A third action fired by the same trigger, after the second.";
                case "formAction": return "While the unit is transformed (Bankai, Super Saiyan, Sage Mode, a timed form...), this slot fires this ability instead: a stronger or different move unlocked by the form. Set the slot's condition to 'While transformed' to make it only usable in the form.";
                case "formPower": return "Extra power for this slot while the unit is transformed (damage, healing and so on). 50 = half again as strong.";
                case "formCd": return "This slot's cooldown while the unit is transformed, as a % of normal. 50 = twice as often.";
                case "possessKey": return "The key or mouse button that fires this slot while you possess the unit.";
                case "aiTrigger": return "While nobody possesses the unit (it fights in an AI army), this slot uses this trigger instead of its key. (only the key): the AI never uses it.";
                case "aiValue": return "The value for the 'When not possessed' trigger (range, health %, seconds...). 0 uses that trigger's default.";
                case "advanced": return "Shows the rarely used folders for this slot: casting and repeats, cost and power, and transformed power-ups.";
                case "smart": return "Before firing, checks it would do something: an enemy in range (that matches 'Only on'), a clear line for beams, someone hurt for heals, not already transformed. If not, it waits and checks again in half a second instead of using its cooldown.";
                case "targetFilter": return "Only fires at (and aims at) enemies like this. With smart casting on, it waits until one is in range.";
                case "condition3": case "condition4": case "cond3Value": case "cond4Value": return "More conditions, joined like the first two (all of them, or any of them).";
                case "rotation": return "Each time the slot fires it uses the next of its actions: the main one, then 'Then also', then the third, then back to the start.";
                case "onHit": return "If the ability lands a hit within 1.5 s, this action fires (with its standard numbers).";
                case "onMiss": return "If the ability hits nothing within 1.5 s, this action fires.";
                case "onKill": return "If the ability kills an enemy within 1.5 s, this action fires (takes priority over 'If it hits').";
                case "modSize": return "Makes its area bigger (or smaller).";
                case "modCopies": return "Casts this many extra copies at other enemies, each 60% as strong.";
                case "modChain": return "Each hit jumps on to this many more nearby enemies for half damage, as a lightning arc.";
                case "modLifesteal": return "Heals the caster by this share of the damage its hits deal.";
                case "modStatus": return "Every hit also applies this.";
                case "modPierce": return "Each hit also strikes the enemy just behind the target for 60%.";
                case "modHoming": return "Beams turn to follow their target much faster; flying shots that lose their target pick up the nearest enemy ahead.";
                case "modEcho": return "A second after it fires, it happens again at half power.";
                case "mastery": return "Every second use this battle it gains a level (up to 5): 8% stronger and 5% faster cooldown per level. Shown on the possession hotbar.";
                case "fxSize": return "How big this ability's wind-up, release and impact effects are (100 = normal). Looks only: damage and reach don't change.";
                case "fxColour2": return "A second colour mixed into its sparks and impact (all 0 = just the slot colour, white-hot at the core).";
                case "fxParticles": return "What its hits throw out. Auto picks by element (embers for dark, stars for ice and holy, sparks for the rest). Custom texture uses a PNG you put in the CustomFX folder.";
                case "fxTexture": return "The name of a PNG in BepInEx/plugins/GarneNo-UnitCreator/CustomFX (without .png). White shapes on a transparent background work best; the slot colour tints them.";
                case "fxImpact": return "How big its hits look: Auto scales with damage; None shows no impact effect; Small, Big and Huge fix the size.";
                case "domLevel": return "Incomplete: no barrier, 60% reach, weaker in a clash and its sure-hit only lands in the first 2.5 s. Complete: the normal domain. Barrierless: no barrier, 180% reach and stronger in a clash (a domain without a barrier has the edge over one with walls). Auto is complete.";
                case "domType": return "Barrier domains have walls: enemies caught inside are held in, enemies outside can break the wall, and barriers are stronger in a clash. Open domains have no walls but a wide reach. Auto: open for Malevolent Shrine, barrier for the rest.";
                case "domRefine": return "How refined the domain is. In a domain clash the more refined domain usually wins (the caster's health counts too). It also makes the barrier harder to break from outside.";
                case "domSureHit": return "How long the domain's sure-hit keeps landing after it opens. 0 = for as long as the domain lasts.";
                case "domAllies": return "Allies standing inside also get the caster's boost (faster, stronger, tougher, slowly healing).";
                case "domBurnout": return "After the domain ends or breaks, the caster can't open a domain again for this long.";
                case "domScenery": return "Build the domain's world. Off: only a glowing ring on the ground (the rules still apply).";
                case "clashPower": return "Extra weight in beam struggles for this slot's beam, on top of its damage per second. 100 = counts double; -50 = half.";
                case "noClash": return "This slot's beam passes through enemy beams instead of locking into a struggle.";
                case "anim": return "Whether this move plays its body animation (a pose on the unit's own limbs). Ability default: on for moves that have one (most do), off for the rest. On: a move without its own pose gets a generic one. Off: never. Needs Settings > UC++ > ABILITY OVERHAUL > Ability poses (on by default).";
                case "comboDelay": return "Seconds between the actions of the combo. 0 fires them all at once.";
                case "colour": return "Colour of the rings, bolts and flashes this ability draws.";
                case "fx": return "An extra game effect spawned on the unit whenever this ability fires.";
                case "sound": return "A sound played whenever this ability fires.";
                case "shout": return "Text that pops up over the unit whenever this ability fires.";
                case "tools": return "Try the ability on the preview unit, copy it to a free slot, move it up or down, or clear the slot.";
                case "hpCost": return "Spends this much of its own max health every time it fires (it never kills itself: the slot waits instead).";
                case "overheat": return "Firing it again soon after makes it this much weaker per use; it cools down over a few seconds.";
                case "chainTo": case "chainDelay": return "Fires another slot automatically after this one (that slot can chain on again).";
                case "shareCd": return "When this fires, the chosen slots go back on cooldown too.";
                // A null tip means ApplyLabel adds no tooltip component for the field.
                default: return null;
            }
        }

        /// <summary>Custom header text for a slot/passive folder group (shows the choice made), null to use the default name.</summary>
        public static string Header(string groupParam)
        {
            // passives: folders are named MCU_psvN
            if (groupParam != null && groupParam.StartsWith("MCU_psv") && Unit != null)
            {
                // Substring(4) turns "MCU_psv3" into "psv3", and Substring(3) of that gives the
                // "3" shown in the header.
                var psvSlot = groupParam.Substring(4);
                if (!MC_UnitPowerStore.B(Unit, psvSlot + ".enabled")) return "Passive " + psvSlot.Substring(3) + "   (off)";
                int psvKind = MC_UnitPowerStore.I(Unit, psvSlot + ".kind");
                // The category sits inside a rich-text colour tag so it renders dimmed.
                // ApplyHeader turns rich text on for the header text so the tag is not shown
                // literally.
                return "Passive " + psvSlot.Substring(3) + ":  " + MC_Passives.NameOf(psvKind) + "  <color=#ffffffaa>(" + MC_Passives.Category(psvKind) + ")</color>";
            }
            if (groupParam == null || !groupParam.StartsWith(GroupPrefix)) return null;
            // For "MCU_ab12" this gives slot "ab12" and number "12".
            var slot = groupParam.Substring(4);
            var num = slot.Substring(2);
            var unit = Unit;
            if (unit == null) return null;
            if (!MC_UnitPowerStore.B(unit, slot + ".enabled")) return "Ability " + num + "   (off)";
            var issues = MC_EditorTools.SlotWarnings(unit, slot);
            // Only the first warning from SlotWarnings is printed, followed by a count of the rest
            // in a reddish colour tag. Three warnings show the first one plus "(+2)"; no warnings
            // leaves just the summary.
            return "Ability " + num + ":  " + Describe(unit, slot) + (issues.Count > 0 ? "   <color=#ff7766>! " + issues[0] + (issues.Count > 1 ? " (+" + (issues.Count - 1) + ")" : "") + "</color>" : "");
        }

        /// <summary>Short one-line summary of a slot, used by possession hotbars too.</summary>
        public static string Describe(UnitBlueprint u, string slot)
        {
            var trigger = Trigger(u, slot);
            // When the trigger takes a value, its Short text is the format string and the
            // formatted value fills {0}. A stored 2.46 prints as "2.5" and 3.0 as "3", through
            // Num.
            string trig = trigger.HasValue ? string.Format(CultureInfo.InvariantCulture, trigger.Short, Num(MC_UnitPowerStore.F(u, slot + ".value"))) : trigger.Short;
            int trigId = MC_UnitPowerStore.I(u, slot + ".trigger");
            // Key triggers replace that text completely, dropping any value, and append the name
            // of the key MC_PossessKeys has bound for this slot.
            if (trigId == 62 || trigId == 63) trig = trigger.Short + " " + MC_PossessKeys.Names[MC_PossessKeys.KeyFor(u, slot)];   // key triggers show their key
            var main = MainAction(u, slot).Name;
            // Combo actions are appended in order, and the loop stops at the first missing one. A
            // slot with no second action therefore never lists a third, and a full combo reads "A
            // + B + C".
            for (int i = 2; i <= 3; i++) { var c = Combo(u, slot, i); if (c == null) break; main += " + " + c.Name; }
            // The result is the trigger text, then "  >  ", then the action chain.
            return trig + "  >  " + main;
        }

        static string Num(float v)
        {
            // Values within 0.01 of a whole number print with no decimals; others print with at
            // most one. So 3.004 gives "3", 2.46 gives "2.5" and 2.0 gives "2". The invariant
            // culture keeps a dot as the decimal separator whatever the system locale.
            return v.ToString(Mathf.Abs(v - Mathf.Round(v)) < 0.01f ? "0" : "0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>Retired ability names: still recognised, but listed as "Retired" in the picker.</summary>
        static readonly HashSet<string> RetiredNames = new HashSet<string>
        {
            "Sandevistan (Overclocked)", "Mob 100% (Classic)", "Star Finger", "Space Ripper Stingy Eyes", "Life Giver", "Ten Shadows - Divine Dogs"
        };

        /// <summary>
        /// Matches names exactly and case-sensitively against RetiredNames; null counts as not
        /// retired. Retired actions stay in the picker and only their category changes.
        /// </summary>
        static bool Retired(string action)
        {
            return action != null && RetiredNames.Contains(action);
        }

        /// <summary>Dropdown contents for a slot's option fields: descriptions and categories for the tooltip and the picker.</summary>
        public static bool OptionInfo(string param, out string[] cats, out string[] descs)
        {
            // Both arrays start null, and false means the field has no picker information. On
            // success either array may still be null: conditions supply only categories, and
            // targets and presets supply only descriptions.
            cats = descs = null;
            string slot, field;
            if (PassiveField(param, out slot, out field))
            {
                if (field != "kind") return false;
                cats = new string[MC_Passives.Kinds.Length];
                descs = new string[cats.Length];
                // Passive kinds get one entry per kind, with each index matching the stored kind
                // number.
                for (int i = 0; i < cats.Length; i++) { cats[i] = MC_Passives.Category(i); descs[i] = MC_Passives.OneLine(i); }
                return true;
            }
            if (!Parse(param, out slot, out field)) return false;
            switch (field)
            {
                case "action": case "action2": case "action3": case "formAction":
                    bool extra = field != "action";   // action2/action3 and formAction can be switched off
                    var cats2 = new List<string>();
                    var descs2 = new List<string>();
                    // Optional pickers put a blank "none" entry first, which shifts every action
                    // down by one. That matches Combo's one-based storage, where 0 means no extra
                    // action. The main action list has no such entry, so its positions are
                    // catalogue indices.
                    if (extra) { cats2.Add(""); descs2.Add("No extra action."); }
                    foreach (var a in MC_AbilityCatalog.Actions)
                    {
                        cats2.Add(Retired(a.Name) ? "Retired" : a.Category);
                        // Each description is followed by the keyword tags from Tags, which may be
                        // empty.
                        descs2.Add(a.Desc + Tags(a));
                    }
                    cats = cats2.ToArray();
                    descs = descs2.ToArray();
                    return true;
                case "trigger":
                    // Trigger entries line up with catalogue indices, and each category comes from
                    // TriggerCategory by index.
                    descs = Array.ConvertAll(MC_AbilityCatalog.Triggers, delegate(AbTrigger t) { return t.Desc; });
                    cats = new string[MC_AbilityCatalog.Triggers.Length];
                    for (int i = 0; i < cats.Length; i++) cats[i] = TriggerCategory(i);
                    return true;
                case "condition": case "condition2":
                    cats = new string[MC_AbilityCatalog.Conditions.Length];
                    for (int i = 0; i < cats.Length; i++) cats[i] = ConditionCategory(i);
                    return true;
                case "target":
                    descs = MC_AbilityCatalog.TargetDescs;
                    return true;
                case "preset":
                    // The extra first entry makes index 0 mean "leave as is". This matches
                    // HandleWrite, which applies Presets[pick - 1] only for picks of 1 or more.
                    var presetDescs = new List<string> { "Leave the slot as it is." };
                    foreach (var pr in MC_AbilityCatalog.Presets) presetDescs.Add(pr.Desc);
                    descs = presetDescs.ToArray();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps trigger indices to picker headings by fixed catalogue position. Any index not
        /// listed here lands under "Reactions".
        /// </summary>
        static string TriggerCategory(int i)
        {
            switch (i)
            {
                case 0: case 4: case 10: case 25: return "Timing";
                case 1: case 11: case 54: return "Health";
                case 2: case 9: case 14: case 16: case 17: case 18: case 19: case 49: return "Enemies";
                case 3: case 6: return "Life and death";
                case 5: case 12: case 29: case 30: case 31: case 32: case 55: return "Getting hit";
                case 7: case 13: case 15: case 23: case 40: return "Allies";
                case 8: case 22: case 28: case 33: case 46: case 57: case 58: return "Its attacks";
                case 20: case 21: case 24: case 44: case 45: return "Movement";
                case 26: case 27: case 53: return "Defence";
                case 34: case 35: case 36: case 37: case 38: return "Status";
                case 41: case 42: case 43: case 52: case 56: return "Abilities";
                case 47: case 48: return "Summons";
                case 50: case 51: return "Team";
                case 59: case 79: case 80: case 81: case 82: case 86: case 88: return "Domains";
                case 61: case 62: case 63: case 64: case 65: return "Keys and possession";
                case 66: case 67: case 68: case 87: return "Beam struggles";
                default: return "Reactions";
            }
        }

        /// <summary>
        /// Checks run top to bottom, so the first match wins. Indices 14 and 34 to 37 match nothing
        /// and fall through to "Abilities", 38 goes to "Team", and everything from 42 upward is
        /// "Domains".
        /// </summary>
        static string ConditionCategory(int i)
        {
            if (i == 0) return "Basic";
            if (i == 1 || i == 2) return "Health";
            if (i == 3 || i == 4) return "Enemies";
            if (i == 5 || i == 6 || i == 27 || i == 38) return "Team";
            if (i == 7) return "Timing";
            if (i >= 8 && i <= 11) return "Reactions";
            if (i == 12 || i == 13) return "Forms";
            if (i >= 15 && i <= 24) return "Target";
            if (i == 25 || i == 26) return "Status";
            if (i >= 28 && i <= 31) return "Movement";
            if (i == 32 || i == 33) return "Its weapon";
            if (i >= 39 && i <= 41) return "Beam struggles";
            if (i >= 42) return "Domains";
            return "Abilities";
        }

        /// <summary>Applies labels/tooltips once a slot's fields have been built.</summary>
        public static void ApplyLabel(MC_UIData data)
        {
            // Runs after a field has been built. Parameters outside the ability slots, passives
            // included, are left untouched here.
            if (data == null || data.FieldItem == null || data.FieldItem.fieldObject == null || !data.ParamName.StartsWith(ParamPrefix)) return;
            var obj = data.FieldItem.fieldObject;
            var tip = Tip(data.ParamName);
            var tooltip = obj.GetComponent<MC_Tooltip>();
            // A tooltip component is added once and reused on later builds; only its text is
            // replaced.
            if (tip != null)
            {
                if (tooltip == null) tooltip = obj.AddComponent<MC_Tooltip>();
                tooltip.text = tip;
            }
            string label = Label(data.ParamName);
            // Boolean fields keep their built label and also skip the dropdown step below.
            if (label == null || data.ParamType == UI_FieldType.Boolean) return;
            var text = obj.GetComponentInChildren<Text>(true);
            if (text == null) return;
            text.supportRichText = true;
            text.raycastTarget = true;                            // so the hover bubble catches mouse-overs on the label
            // The grey question mark flags labels that carry a tooltip. The test is on the
            // component, so a component left from an earlier build still earns the mark.
            text.text = label + (tooltip != null ? " <color=#ffffff88>?</color>" : "");
            // Reached only for non-boolean fields with an overridden label, so option fields get
            // their dropdown after the label text is set.
            ApplyChoices(data, obj, label);
        }

        /// <summary>Option fields (projectile names, animation names ...) use a searchable dropdown instead of a typed name.</summary>
        static void ApplyChoices(MC_UIData data, GameObject field, string label)
        {
            string slot, key;
            // Only ability option keys get a dropdown; everything else keeps its plain input.
            if (!Parse(data.ParamName, out slot, out key) || !MC_AbilityOptions.IsOptKey(key)) return;
            var unit = Unit;
            if (unit == null) return;
            var choices = MC_AbilityOptions.Choices(MainAction(unit, slot).Name, key);
            var input = field.GetComponentInChildren<InputField>(true);
            var existing = input != null ? input.GetComponent<MC_ChoiceButton>() : null;
            if (choices == null || input == null) { if (existing != null) existing.Off(input); return; }   // action switched to one without pickable options
            // The stored float is rounded and clamped to the choice list. With 4 choices, 2.6
            // selects index 3, a stored 9 selects 3, and a negative value selects 0.
            int current = Mathf.Clamp(Mathf.RoundToInt(MC_UnitPowerStore.F(unit, slot + "." + key)), 0, choices.Length - 1);
            // Reusing an existing button component keeps repeated builds from stacking dropdowns
            // on the same input.
            var button = existing != null ? existing : input.gameObject.AddComponent<MC_ChoiceButton>();
            // The callback captures the unit and slot from when the field was built, stores the
            // pick as a float under "slot.key", and redraws that slot's group.
            button.On(input, label, choices, current, delegate(int pick)
            {
                MC_UnitPowerStore.Set(unit, slot + "." + key, (float)pick);
                MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));   // refresh the slot's header (name line)
            });
        }

        /// <summary>Shows the custom header text on a slot/passive folder.</summary>
        public static void ApplyHeader(MC_UIGroup group)
        {
            // The header text is computed first. Groups with no custom text, a hidden head or no
            // field object keep their default name.
            var text = Header(group.ParamName);
            if (text == null || group.FieldItem == null || !group.FieldItem.HeadVisible || group.FieldItem.fieldObject == null) return;
            // The header text is found through a child named "Name". Rich text is enabled so the
            // colour tags from Header render.
            var nameT = group.FieldItem.fieldObject.transform.FindChildRecursive("Name");
            var t = nameT != null ? nameT.GetComponent<Text>() : null;
            if (t != null) { t.supportRichText = true; t.text = text; }
        }

        /// <summary>
        /// Editor writes arrive boxed. Ints pass through, floats are rounded to the nearest whole
        /// number, and any other type gives 0, which preset, tools and theme all treat as no pick.
        /// </summary>
        static int ToInt(object value)
        {
            if (value is int) return (int)value;
            if (value is float) return Mathf.RoundToInt((float)value);
            return 0;
        }

        /// <summary>
        /// Builds hashtag keywords by substring search over the lowercased name and description,
        /// plus checks on category, aim and usage flags. Each tag is added at most once, in fixed
        /// order. Because "fires" contains "fire", a description saying it fires a shot gets both
        /// #ranged and #fire.
        /// </summary>
        static string Tags(AbAction a)
        {
            string d = (a.Name + " " + a.Desc).ToLowerInvariant();
            var t = new List<string>();
            if (d.Contains("beam")) t.Add("#beam");
            if (d.Contains("dash") || d.Contains("blink") || d.Contains("teleport") || d.Contains("steps behind") || d.Contains("rushes")) t.Add("#dash");
            if (a.Category == "Movement" || d.Contains("dash") || d.Contains("blink") || d.Contains("teleport") || d.Contains("leap") || d.Contains("jumps") || d.Contains("flies")) t.Add("#mobility");
            if (a.Category == "Attack" || d.Contains("damage") || d.Contains("hurts") || d.Contains("explod") || d.Contains("kills") || d.Contains("strikes")) t.Add("#damage");
            // #single needs self aim with no radius, while the #aoe rule below needs a radius with
            // any other aim, so no action gets both.
            if (a.Aim == AbAim.Self && !a.Uses_(AbUse.Radius)) t.Add("#single");
            if (a.Uses_(AbUse.Projectile) || d.Contains("beam") || d.Contains("shot") || d.Contains("throws") || d.Contains("fires") || d.Contains("from afar") || d.Contains("projectile")) t.Add("#ranged");
            if (d.Contains("shield") || d.Contains("block") || d.Contains("barrier") || d.Contains("dodge") || d.Contains("invulnerab") || d.Contains("less damage") || d.Contains("armor") || d.Contains("armour")) t.Add("#defense");
            if (a.Uses_(AbUse.Radius) && a.Aim != AbAim.Self) t.Add("#aoe");
            if (d.Contains("heal") || d.Contains("regen")) t.Add("#heal");
            if (a.Category == "Transform" || d.Contains("stronger") || d.Contains("faster") || d.Contains("power")) t.Add("#buff");
            if (a.Category == "Summon" || d.Contains("summon") || d.Contains("raise") || d.Contains("clone")) t.Add("#summon");
            if (d.Contains("freeze") || d.Contains("stun") || d.Contains("slow") || d.Contains("fear") || d.Contains("bind") || d.Contains("can't move")) t.Add("#control");
            if (d.Contains("fire") || d.Contains("flame") || d.Contains("burn")) t.Add("#fire");
            if (d.Contains("lightning") || d.Contains("thunder")) t.Add("#lightning");
            if (d.Contains("domain")) t.Add("#domain");
            // An empty string when nothing matched, so untagged descriptions gain no trailing
            // text.
            return t.Count > 0 ? "  <color=#ffffff66>" + string.Join(" ", t.ToArray()) + "</color>" : "";
        }

        /// <summary>True when the panel handled the value (so the unit shouldn't store it itself).</summary>
        public static bool HandleWrite(UnitBlueprint unit, string slot, string field, object value)
        {
            // Cases that return false leave storing the value to the caller, and several compare
            // the incoming value with the stored one so they act only on a real change. An action
            // write runs this block on every write, changed or not, and then also reaches the
            // action case below.
            if (field == "action")
            {
                MC_AbilityOptions.Clear(unit, slot);           // per-action options don't carry over to another action
                MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));   // the slot's header names its action
            }
            switch (field)
            {
                case "preset":
                    int presetIdx = ToInt(value);
                    // Picks are one-based over the built-in presets and continue into the library.
                    // With 10 presets, pick 3 applies Presets[2], pick 11 applies library entry 0
                    // and pick 12 applies library entry 1.
                    if (presetIdx > 0 && presetIdx <= MC_AbilityCatalog.Presets.Length) ApplyPreset(unit, slot, MC_AbilityCatalog.Presets[presetIdx - 1]);
                    // picks beyond the built-in presets are your own saves
                    else if (presetIdx > MC_AbilityCatalog.Presets.Length) MC_AbilityLibrary.Apply(unit, slot, presetIdx - MC_AbilityCatalog.Presets.Length - 1);
                    // Preset and tools are commands rather than settings, so returning true keeps
                    // the pick itself from being stored.
                    return true;
                case "tools":
                    int op = ToInt(value);
                    if (op > 0) DoTool(unit, slot, op);
                    return true;
                case "theme":
                    int tv = ToInt(value);                           // one-click colours for the slot
                    // Index 0 of ThemeColours is never applied, so a pick of 0 does nothing, and
                    // picks past the end are ignored.
                    if (tv > 0 && tv < MC_AbilityCatalog.ThemeColours.Length)
                    {
                        MC_UnitPowerStore.Set(unit, slot + ".colour", MC_AbilityCatalog.ThemeColours[tv]);
                        MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));
                    }
                    return true;
                case "comboAfter": case "chainTo":        // assigning a slot number must rebuild (unlocks/hides the delay fields)
                    if (!Equals(MC_UnitPowerStore.Value(unit, slot + "." + field), value)) MC_EditorTools.RequestPanelRedraw();
                    // Returns false, so the new slot number is still stored normally after the
                    // redraw request.
                    return false;
                case "trigger":                       // filling in the trigger's defaults for its own extra fields
                    int ti = ToInt(value);
                    // Defaults are filled only when the trigger actually changes, so picking the
                    // same trigger again keeps tuned values.
                    if (ti != MC_UnitPowerStore.I(unit, slot + ".trigger"))
                    {
                        var t = MC_AbilityCatalog.Trigger(ti);
                        if (t.HasValue) MC_UnitPowerStore.Set(unit, slot + ".value", t.Value);
                        if (t.HasCooldown) MC_UnitPowerStore.Set(unit, slot + ".cooldown", t.Cooldown);
                        if (t.Value2Label != null) MC_UnitPowerStore.Set(unit, slot + ".value2", t.Value2);  // reset the trigger's own 2nd value
                        MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));   // the slot's header names its trigger
                    }
                    return false;
                case "action":                        // filling in the action's own numbers
                    int ai = ToInt(value);
                    // Only the quantities the new action uses are reset to its defaults; the other
                    // stored numbers keep their old values.
                    if (ai != MC_UnitPowerStore.I(unit, slot + ".action"))
                    {
                        var a = MC_AbilityCatalog.Action(ai);
                        if (a.Uses_(AbUse.Amount)) MC_UnitPowerStore.Set(unit, slot + ".amount", a.Amount);
                        if (a.Uses_(AbUse.Radius)) MC_UnitPowerStore.Set(unit, slot + ".radius", a.Radius);
                        if (a.Uses_(AbUse.Duration)) MC_UnitPowerStore.Set(unit, slot + ".duration", a.Duration);
                        if (a.Uses_(AbUse.Count)) MC_UnitPowerStore.Set(unit, slot + ".count", a.Count);
                        MC_UnitPowerStore.Set(unit, slot + ".target", 0);   // back on auto, so the new action's natural aim applies
                        MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));   // the slot's header names its action
                    }
                    return false;
                case "value": case "enabled": case "action2": case "action3": case "advanced": case "condition":   // show/hide their dependents
                    if (!Equals(MC_UnitPowerStore.Value(unit, slot + "." + field), value))
                    {
                        int slotNum;
                        // Slots 1 to 6 redraw only their own group. Toggling a slot numbered above
                        // 6, or one whose number does not parse, redraws the whole panel.
                        if (field == "enabled" && (!int.TryParse(slot.Substring(2), out slotNum) || slotNum > 6)) MC_EditorTools.RequestPanelRedraw();  // toggling an extra slot changes which slots are on offer
                        else MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));
                    }
                    return false;
            }
            return false;
        }

        static void ClearSlot(UnitBlueprint unit, string slot)
        {
            // Removes every tag whose key starts with "slot.". That covers "ab3.action" and
            // "ab3.enabled" but not "ab30.action", because the dot must follow the slot name
            // directly. Keys are collected first because a dictionary cannot be changed while it
            // is being enumerated.
            var tags = MC_UnitPowerStore.Get(unit, true);
            var keys = new List<string>();
            foreach (var k in tags.Keys) if (k.StartsWith(slot + ".")) keys.Add(k);
            foreach (var k in keys) tags.Remove(k);
        }

        /// <summary>Fills a slot with a ready-made ability (the slot is cleared and switched on first).</summary>
        public static void ApplyPreset(UnitBlueprint unit, string slot, AbPreset preset)
        {
            // Clearing first means nothing from the slot's previous ability survives alongside the
            // preset's values.
            ClearSlot(unit, slot);
            var tags = MC_UnitPowerStore.Get(unit, true);
            // Enabled is set before the pairs, so a preset pair for enabled would overwrite it.
            tags[slot + ".enabled"] = "True";
            foreach (var pair in preset.Pairs)
            {
                // Each pair has the form "field=value". Only the first '=' splits the pair, so the
                // value may contain further '=' signs.
                int eq = pair.IndexOf('=');
                string key = slot + "." + pair.Substring(0, eq);
                // The stored text is whatever MC_StableIds.FromSaved returns for the saved value
                // under the full key.
                tags[key] = MC_StableIds.FromSaved(key, pair.Substring(eq + 1));
            }
            MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));
        }

        /// <summary>Clears a slot's values (editor tools build a new ability in the slot).</summary>
        internal static void ClearSlotPublic(UnitBlueprint unit, string slot)
        {
            ClearSlot(unit, slot);
        }

        /// <summary>A slot's settings as a dict with local keys ("action", "trigger", ...), enabled included.</summary>
        internal static Dictionary<string, string> SlotValues(UnitBlueprint unit, string slot)
        {
            var d = new Dictionary<string, string>();
            foreach (var kv in MC_UnitPowerStore.Get(unit, true))
                if (kv.Key.StartsWith(slot + ".")) d[kv.Key.Substring(slot.Length + 1)] = kv.Value;
            return d;
        }

        static void CopySlot(UnitBlueprint unit, string from, string to)
        {
            // The source is read before the target is cleared, so copying a slot onto itself
            // leaves its values intact.
            var d = SlotValues(unit, from);
            ClearSlot(unit, to);
            var tags = MC_UnitPowerStore.Get(unit, true);
            foreach (var kv in d) tags[to + "." + kv.Key] = kv.Value;
        }

        /// <summary>Swaps two slots' settings (enabled flags included).</summary>
        internal static void SwapSlots(UnitBlueprint unit, string a, string b)
        {
            // Both slots are captured before either is cleared. Each slot receives the other's
            // complete settings, and keys that only one slot had do not linger in the other.
            var da = SlotValues(unit, a);
            var db = SlotValues(unit, b);
            ClearSlot(unit, a);
            ClearSlot(unit, b);
            var tags = MC_UnitPowerStore.Get(unit, true);
            foreach (var kv in da) tags[b + "." + kv.Key] = kv.Value;
            foreach (var kv in db) tags[a + "." + kv.Key] = kv.Value;
        }

        /// <summary>The slot menu: copy between slots, move up/down, clear; test tools when an ability is on.</summary>
        static void DoTool(UnitBlueprint unit, string slot, int op)
        {
            // op is the tools pick passed on from HandleWrite, which only forwards values above 0.
            // The slot number is the text after "ab".
            int n = int.Parse(slot.Substring(2));
            switch (op)
            {
                case 1: MC_AbilityKit.TryInPreview(n); break;
                case 2:                                                  // copy to the first free slot (skips slots that aren't shown yet)
                    // A target must be switched off and numbered at most one past the shown slots.
                    // With 6 shown, ab1 to ab7 qualify, so a copy can fill one slot beyond the
                    // shown range.
                    for (int i = 1; i <= 32; i++)
                        if (i != n && !MC_UnitPowerStore.B(unit, "ab" + i + ".enabled") && i <= MC_AbilityCatalog.ShownSlots(unit) + 1)
                        { CopySlot(unit, slot, "ab" + i); MC_EditorTools.RequestPanelRedraw(); return; }
                    // Reached when no slot qualifies, which also happens when every free slot is
                    // beyond the shown range.
                    MCCreator._instance.Message_OK("All 32 ability slots are in use.");
                    break;
                case 3: case 4:                                          // move the ability up/down a slot (repeat to move more)
                    // Moving swaps the slot with its neighbour, so the neighbour's ability moves
                    // the other way. The first slot cannot go up, and the last shown slot cannot
                    // go down.
                    int to = op == 3 ? n - 1 : n + 1;
                    if (to >= 1 && to <= MC_AbilityCatalog.ShownSlots(unit)) { SwapSlots(unit, slot, "ab" + to); MC_EditorTools.RequestPanelRedraw(); }
                    break;
                case 5: ClearSlot(unit, slot); MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2)); break;
                case 6: MC_AbilityLibrary.Save(SlotValues(unit, slot)); break;   // your library grows
                case 7: MC_AbilityLibrary.CopyAll(MC_UnitPowerStore.Get(unit, true)); break;   // every ability -> clipboard, paste in another unit
                case 8: if (MC_AbilityLibrary.PasteAll(MC_UnitPowerStore.Get(unit, true))) MC_EditorTools.RequestPanelRedraw(); break;
                case 9: MC_AbilityLibrary.Randomise(unit, slot); MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2)); break;   // fills the slot with a random ability
                case 10: MC_FeelAb.PreviewSounds(unit, slot); break;   // play the slot's sound
                // The clipboard is static, so it stays filled when the editor switches units. It
                // holds local keys, so it pastes into any slot number.
                case 11: slotClipboard = SlotValues(unit, slot); MCCreator._instance.Message_OK("Copied " + MainAction(unit, slot).Name + ". Use \"Paste into this slot\" on any slot of any unit."); break;
                case 12:
                    if (slotClipboard == null) { MCCreator._instance.Message_OK("Nothing copied yet: use \"Copy this slot\" first."); break; }
                    // Paste replaces the whole slot with the copy, its enabled flag included.
                    ClearSlot(unit, slot);
                    foreach (var kv in slotClipboard) MC_UnitPowerStore.Get(unit, true)[slot + "." + kv.Key] = kv.Value;
                    MC_EditorTools.RequestPanelRedraw(GroupPrefix + slot.Substring(2));
                    break;
                case 13:                                        // tune the existing balance (cooldowns, damage, charging)
                    // The picker starts with no selection (-1). The chosen balance applies to the
                    // whole unit, so the whole panel is redrawn.
                    MC_EditorTools.OpenOptionPicker("Balance the unit to", MC_SlotTools.BalanceNames, -1, delegate(int pick) { MC_SlotTools.Balance(unit, pick); MC_EditorTools.RequestPanelRedraw(); });
                    break;
                case 14:                                        // visual tempo graph: when each slot hits
                    MC_SlotTools.ShowTimeline(unit);
                    break;
            }
        }
    }
}
