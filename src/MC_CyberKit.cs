/*
 * Defines a set of Cyberpunk-series abilities as AbAction entries, gives each a fixed cost,
 * registers extra choices for some of them, and carries out a triggered action. Run is the entry
 * point. It ignores actions that are not in Entries and charges RAM for quickhacks through the
 * unit's MC_Cyber state. It then passes a cost-derived load to that state and switches on the
 * action name to either apply effects at once or start a coroutine. Most coroutines run on the
 * shared kit runner and check that their units are still alive after each wait, because either
 * side can die mid-sequence. Every quickhack except Ping goes through Hack, which waits out an
 * upload before applying the named effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Cyberpunk kit: Sandevistan with selectable models (overclocked burns its own health), Kerenzikov,
    // Berserk, Short Circuit / Overheat / Cyberware Malfunction / Reboot Optics / Synapse Burnout /
    // Cyberpsychosis / Suicide / System Reset / Contagion / Ping (RAM based quickhacks), Mantis
    // Blades, Gorilla Arms, Monowire + Projectile Launch System, Optical Camo, Reinforced Tendons and
    // the Relic glitch. RAM is the Cyberpunk charge and the kit's shared heat bar sits on top.
    public static class MC_CyberKit
    {
        /// <summary>
        /// The series name that A stamps on every entry; Series lists it as the kit's single
        /// series.
        /// </summary>
        public const string CP = "Cyberpunk";
        public static readonly string[] Series = { CP };
        public static readonly Color Cyan = new Color(0.2f, 0.95f, 1f), Pink = new Color(1f, 0.25f, 0.65f), Yellow = new Color(0.98f, 0.93f, 0.2f);

        /// <summary>
        /// Wraps MC_AnimeKit.A with the series fixed to CP, so each entry only supplies its name,
        /// aim, description and whichever labelled amount, radius, duration and count slots it
        /// uses.
        /// </summary>
        private static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0, string radiusLabel = null, float radius = 0,
            string durationLabel = null, float duration = 0, string countLabel = null, int count = 0) =>
            MC_AnimeKit.A(name, CP, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);

        /// <summary>
        /// The names here must match the strings checked in Cost, QuickHacks and Run's switch. For
        /// quickhacks the count slot is the RAM price that Run spends. Suicide's amount slot is
        /// read in Hack as a health-percent threshold rather than as damage.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            A("Sandevistan", AbAim.Self, "Time slows to a crawl for everyone else: enemies, their shots and effects barely move while it moves at full speed, leaving a chain of rainbow afterimages. Builds heat. When time snaps back, every enemy it hit is cut again for part of what it lost. Model: Overclocked runs longer and stronger but burns its own health.", "Slow %", 90f, durationLabel: "Lasts (s)", duration: 5f),
            A("Sandevistan (Overclocked)", AbAim.Self, "Old entry, kept so saved units still work: now Sandevistan with Model: Overclocked. A longer, stronger Sandevistan that burns its own health every second and pushes it toward cyberpsychosis.", "Slow %", 95f, durationLabel: "Lasts (s)", duration: 8f, countLabel: "Health lost per second %", count: 2),
            A("Kerenzikov", AbAim.Self, "A burst of reflex: time slows for a heartbeat as it slides out of the way, slips the next hits and counterattacks the nearest enemy.", "Counter damage", 90f, "Counter range (m)", 6f),
            A("Berserk", AbAim.TargetEnemy, "Leaps and slams down among the enemies, then rages: tougher, regenerating and hitting harder for a while. Red HUD flash. Builds heat.", "Slam damage", 140f, "Slam radius (m)", 4f, "Rage lasts (s)", 6f),

            A("Short Circuit", AbAim.TargetEnemy, "Quickhack: an electric burst through the target's systems. Cybernetic and armoured units take far more. Costs RAM.", "Damage", 80f, "Range (m)", 30f, countLabel: "RAM", count: 3),
            A("Overheat", AbAim.TargetEnemy, "Quickhack: the target's cyberware overheats and it bursts into flames, setting enemies next to it alight. Costs RAM.", "Burn per second", 35f, "Range (m)", 30f, "Burns for (s)", 5f, "RAM", 3),
            A("Cyberware Malfunction", AbAim.TargetEnemy, "Quickhack: the target's abilities stop working for a while. Costs RAM.", null, 0f, "Range (m)", 30f, "Abilities off for (s)", 6f, "RAM", 4),
            A("Reboot Optics", AbAim.TargetEnemy, "Quickhack: the target goes blind, flailing and barely able to land a hit. Costs RAM.", null, 0f, "Range (m)", 30f, "Blind for (s)", 5f, "RAM", 3),
            A("Synapse Burnout", AbAim.TargetEnemy, "Quickhack: fries the target's nervous system; the lower its health, the more damage. Costs RAM.", "Base damage", 60f, "Range (m)", 30f, countLabel: "RAM", count: 5),
            A("Cyberpsychosis", AbAim.TargetEnemy, "Quickhack: the target snaps and turns on its own allies in a frenzy for a while. Costs RAM.", null, 0f, "Range (m)", 30f, "Lasts (s)", 6f, "RAM", 6),
            A("Suicide", AbAim.TargetEnemy, "Quickhack: a weakened target takes itself out. A healthy one is only stunned, and half the RAM comes back. Costs RAM.", "Works below health %", 35f, "Range (m)", 30f, countLabel: "RAM", count: 7),
            A("System Reset", AbAim.TargetEnemy, "Quickhack: the target's systems shut down and it drops, knocked out. Costs RAM.", null, 0f, "Range (m)", 30f, "Out for (s)", 8f, "RAM", 6),
            A("Contagion", AbAim.TargetEnemy, "Quickhack: a poison virus that eats at the target and keeps jumping to enemies near it (up to six); a body it kills spreads it to two more. Costs RAM.", "Poison per second", 20f, "Spread range (m)", 5f, "Lasts (s)", 6f, "RAM", 4),
            A("Ping", AbAim.Self, "Quickhack: marks every enemy around; allies hit marked enemies harder. Costs RAM.", "Extra damage taken %", 30f, "Radius (m)", 20f, "Marked for (s)", 8f, "RAM", 2),

            A("Mantis Blades", AbAim.TargetEnemy, "Blades unfold from its forearms: it leaps at a distant enemy and slashes on landing. Crits, and the cut bleeds.", "Damage", 120f, "Leap range (m)", 14f, "Bleeds for (s)", 4f),
            A("Gorilla Arms", AbAim.TargetEnemy, "Charges a punch with reinforced arms, lunges in and sends the target flying (enemies behind it are hit too), then slams the ground.", "Damage", 150f, "Slam radius (m)", 3f),
            A("Monowire", AbAim.TargetEnemy, "A glowing wire whip with long reach: one wide sweep cuts through everything in front.", "Damage", 70f, "Reach (m)", 7f),
            A("Projectile Launch System", AbAim.TargetEnemy, "A grenade from a forearm launcher: explosive, EMP, incendiary or chemical (see the options).", "Damage", 90f, "Blast radius (m)", 4f, "Zone lasts (s)", 4f),
            A("Optical Camo", AbAim.Self, "Turns invisible for a while; its first hit out of camo is a critical.", null, 0f, null, 0f, "Invisible for (s)", 5f, "Critical (x)", 3),
            A("Reinforced Tendons", AbAim.TargetEnemy, "A boosted double jump: leaps high and lands next to an enemy with a shockwave.", "Landing damage", 50f, "Leap range (m)", 14f),
            A("Relic Glitch", AbAim.Self, "The Relic flares: glitching red and cyan, faster and harder hitting for a while, and every so often it glitch-steps into a nearby enemy and strikes.", "Power %", 50f, durationLabel: "Lasts (s)", duration: 8f),
        };

        /// <summary>
        /// Looks up a fixed cost by name. Any quickhack costs 1 and any name not listed costs 0, so
        /// "Monowire" gives 6, "Ping" gives 1 and an unknown name gives 0. Run feeds this value to
        /// MC_SandeAI.CostLoad.
        /// </summary>
        public static int Cost(string action)
        {
            if (action == "Sandevistan") return 8;
            if (action == "Sandevistan (Overclocked)") return 12;
            if (action == "Berserk") return 8;
            if (action == "Kerenzikov") return 4;
            if (action == "Mantis Blades" || action == "Gorilla Arms" || action == "Monowire" || action == "Projectile Launch System") return 6;
            if (action == "Optical Camo" || action == "Reinforced Tendons") return 3;
            if (action == "Relic Glitch") return 5;
            return Array.IndexOf(QuickHacks, action) >= 0 ? 1 : 0;
        }

        /// <summary>
        /// The action names that Run charges RAM for. Because none of them has its own case in
        /// Run's switch, they all reach Hack through the default branch.
        /// </summary>
        public static readonly string[] QuickHacks = { "Short Circuit", "Overheat", "Cyberware Malfunction", "Reboot Optics", "Synapse Burnout",
            "Cyberpsychosis", "Suicide", "System Reset", "Contagion", "Ping" };

        /// <summary>
        /// Coroutines started through R run on MC_AbilityKit.Runner, not on the casting unit's host
        /// (Optical Camo uses c.host instead).
        /// </summary>
        private static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// Registers option lists under action names. The "o" keys are choice indexes that the
        /// actions read back with MC_AbilityOptions.I, as Monowire and Launcher do with "o1". The
        /// "t" keys are on/off toggles with the given defaults.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // The third argument of Choice is the default index, so Afterimages starts on "Blue to
            // green (anime)".
            reg["Sandevistan"] = new[] {
                MC_AbilityOptions.Choice("o1", "Afterimages", 3, new[] { "Rainbow", "Green", "Slot colour", "Blue to green (anime)" }),
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Allies move at full speed too", Default = false },
                MC_AbilityOptions.Choice("o2", "Model", 0, MC_Sande.Models,
                    "Mk.1 to Mk.5 replace the slot's slow % and length: each slows time more and runs longer. Overclocked: 95% slow for 8 s, burns 2% of its health a second and pushes it toward cyberpsychosis."),
                new MC_AbilityOptions.Opt { Key = "t2", Label = "Dashes between enemies (hits land when time snaps back)", Default = true },
                new MC_AbilityOptions.Opt { Key = "t3", Label = "Steps around shots or catches them", Default = true },
                new MC_AbilityOptions.Opt { Key = "t4", Label = "Staggers afterwards (nosebleed, open to attack)", Default = true },
                new MC_AbilityOptions.Opt { Key = "t5", Label = "Overclocked below 30% health: last stand, then it drops", Default = true } };
            // The old overclocked entry gets the very same array, so both names show and share one
            // option list.
            reg["Sandevistan (Overclocked)"] = reg["Sandevistan"];
            // Element defaults to index 1, Shock. The index order must match the switch in
            // Monowire.
            reg["Monowire"] = new[] { MC_AbilityOptions.Choice("o1", "Element", 1, new[] { "None", "Shock", "Burn", "Poison" }) };
            // Grenade defaults to Explosive. The order must match the cols array and the switch in
            // Launcher.
            reg["Projectile Launch System"] = new[] {
                MC_AbilityOptions.Choice("o1", "Grenade", 0, new[] { "Explosive", "EMP", "Incendiary", "Chemical" }) };
        }

        /// <summary>
        /// Returns false only when the action belongs to no entry in this kit, so a caller can try
        /// other kits. Every handled action returns true, including a quickhack that was refused
        /// for lack of RAM.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (Array.IndexOf(Entries, a) < 0) return false;
            var cyber = MC_Cyber.For(c.data);
            // RAM is charged only when the unit has MC_Cyber state, so units without it cast
            // quickhacks for free. The price is c.count with negatives treated as 0. If SpendRam
            // refuses, the unit only shows a warning and the action counts as handled.
            if (cyber != null && Array.IndexOf(QuickHacks, a.Name) >= 0 && !cyber.SpendRam(Mathf.Max(0, c.count)))
            {
                MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "NOT ENOUGH RAM", Cyan, 0.6f);
                return true;
            }
            // This load is applied to every action in the kit, not only to quickhacks, and only
            // after the RAM check has passed.
            if (cyber != null) cyber.Load(MC_SandeAI.CostLoad(a.Name, Cost(a.Name)));

            switch (a.Name)
            {
                // The last argument tells MC_Sande whether this is the old overclocked entry.
                case "Sandevistan": R.StartCoroutine(MC_Sande.Run(c, a.Name, false)); break;
                case "Sandevistan (Overclocked)": R.StartCoroutine(MC_Sande.Run(c, a.Name, true)); break;
                // Runs at once rather than as a coroutine. Its search range never drops below 2 m.
                case "Kerenzikov": Kerenzikov(c.data, c.amount, Mathf.Max(2f, c.radius), c.unit); break;
                case "Berserk": R.StartCoroutine(Berserk(c)); break;
                case "Mantis Blades": R.StartCoroutine(Mantis(c)); break;
                case "Gorilla Arms": R.StartCoroutine(Gorilla(c)); break;
                case "Monowire": Monowire(c, a.Name); break;
                case "Projectile Launch System": Launcher(c, a.Name); break;
                case "Optical Camo":
                {
                    // The crit window lasts 0.5 s longer than the invisibility. Its multiplier
                    // comes from the count slot, with a floor of 1.
                    float secs = Mathf.Max(0.5f, c.duration);
                    c.host.StartCoroutine(c.host.Invisible(secs, Cyan));
                    MC_Passives.GiveCamoCrit(c.data, secs + 0.5f, Mathf.Max(1, c.count));
                    MC_CyberFx.Scan(c.data, Cyan, 0.6f);
                    MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2f, "CAMO", Cyan, 0.5f);
                    break;
                }
                case "Reinforced Tendons": R.StartCoroutine(Tendons(c)); break;
                case "Relic Glitch":
                {
                    // pw turns the percent slot into a fraction, so 50 gives 0.5, an aura scale of
                    // 1.2 and an attack boost of 0.5.
                    DataHandler me = c.data; float secs = Mathf.Max(0.5f, c.duration); float pw = c.amount / 100f;
                    Color red = new Color(1f, 0.15f, 0.2f);
                    MC_CyberFx.Glitch(0.5f, 1f); MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "RELIC", red, 0.8f);
                    // The tick closure captures me and fires every 0.6 s while the aura lasts, so
                    // it checks that me is alive before rescanning in a randomly chosen red or
                    // cyan.
                    MC_AnimeKit.Aura(c, secs, red, 1f + pw * 0.4f, attack: pw,
                        tick: () => { if (MC_PFx.Alive(me)) MC_CyberFx.Scan(me, UnityEngine.Random.value < 0.5f ? red : Cyan, 0.25f); }, tickEvery: 0.6f);
                    break;
                }
                // Every quickhack name lands here, because none has its own case above.
                default: R.StartCoroutine(Hack(c, a.Name)); break;
            }
            return true;
        }

        // ---- public hook: Kerenzikov can be used elsewhere ----

        // Kerenzikov as a function: slide out of the way, hit the nearest foe. damage <= 0 dodge only.
        public static void Kerenzikov(DataHandler me, float damage, float range, Landfall.TABS.Unit by)
        {
            // Nothing happens for a dead unit, not even the dodge.
            if (!MC_PFx.Alive(me)) return;
            // Slow motion plays only while the SlowMotion combat hook is on.
            if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion, true)) MC_Vfx.SlowMo(0.3f, 0.45f);
            // Crossing up with the flattened forward gives a horizontal sideways vector. The
            // random sign picks left or right, 2.2 m away. Teleport takes this as an offset, and
            // the ghost is left at the old spot first.
            Vector3 side = MC_AnimeKit.Flat(me.mainRig.transform.forward);
            Vector3 perp = Vector3.Cross(Vector3.up, side) * (UnityEngine.Random.value < 0.5f ? -2.2f : 2.2f);
            MC_ProjFx.GhostHere(me, Cyan, 0.5f, 0.3f, true); MC_UnitOps.Teleport(me, perp);
            MC_CyberFx.GlitchText(me.mainRig.position + Vector3.up * 2f, "KERENZIKOV", Cyan, 0.5f);
            // best starts at range, so only enemies strictly closer than range can be picked. With
            // a range of 6 and foes at 4 m and 5 m, the one at 4 m wins. With none in range, t
            // stays null and no counter happens.
            DataHandler t = null; float best = range;
            foreach (DataHandler u in MC_PFx.Units()) if (MC_PFx.Alive(u) && u.team != me.team && (u.mainRig.position - me.mainRig.position).magnitude < best)
                { best = (u.mainRig.position - me.mainRig.position).magnitude; t = u; }
            // With damage at or below zero, or no foe in range, the call is only a sidestep.
            if (t != null && damage > 0)
            {
                MC_Vfx.Trail(me.mainRig.transform, Pink, 0.2f, 0.25f, 0.4f);
                // Damage, the melee effect and the pushed direction all point flat from the new
                // position toward the target.
                MC_PFx.Damage(t, damage, MC_AnimeKit.Flat(t.mainRig.position - me.mainRig.position), by);
                MC_MeleeFx.Play(3, t.mainRig.position, MC_AnimeKit.Flat(t.mainRig.position - me.mainRig.position), Pink, 1f);
            }
        }

        // ---- actions ----

        private static IEnumerator Berserk(MC_AbilityCtx c)
        {
            Color red = new Color(1f, 0.1f, 0.1f);
            // Looks for a target within 20 m. Without one, the leap aims 4 m straight ahead.
            DataHandler t = MC_AnimeKit.Target(c, 20f);
            Vector3 spot = t != null ? t.mainRig.position : c.Pos + c.Forward * 4f;
            MC_CombatHud.Flash(red, 0.35f, 0.35f);
            MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "BERSERK", red, 0.7f);
            // The leap combines a fixed upward push of 14 with a horizontal part built from the
            // flattened direction to the landing spot, scaled by 1.2.
            MC_UnitOps.Impulse(c.data, Vector3.up * 14f + MC_AnimeKit.Flat(spot - c.Pos) * 1.2f);
            MC_Vfx.Trail(c.data.mainRig.transform, red, 0.4f, 0.4f, 1f);
            yield return new WaitForSeconds(0.55f);
            // After the 0.55 s rise, the unit is slammed down only if it survived. The hit lands
            // 0.15 s later at wherever its feet are by then, not at the aimed spot.
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_UnitOps.Impulse(c.data, Vector3.down * 25f);
            yield return new WaitForSeconds(0.15f);
            Vector3 at = c.Feet;
            // Each foe in the radius takes the slam amount and is knocked flat and outward from
            // the landing point.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, c.radius))
                MC_AnimeKit.Hurt(c, d, c.amount, MC_AnimeKit.Flat(d.mainRig.position - at) * 14f, 6f);
            MC_SeriesLook.Impact(c, at, Vector3.down, red, MC_Element.Earth, 1.3f);
            MC_Vfx.Crater(at, c.radius * 0.4f); MC_Rocks.Burst(at, 12, 9f, 0.25f);
            // The rage lasts at least 0.5 s. Its regeneration is 8% of the slam damage with a
            // floor of 5, so 140 gives 11.2.
            float secs = Mathf.Max(0.5f, c.duration);
            MC_AnimeKit.Aura(c, secs, red, 1.1f, 0.6f, 0.4f, regen: Mathf.Max(5f, c.amount * 0.08f));
            // The heat is added only after the slam and rage, and only when the unit has MC_Cyber
            // state.
            MC_Cyber cyber = MC_Cyber.For(c.data); if (cyber != null) cyber.AddHeat(35f);
        }

        private static IEnumerator Hack(MC_AbilityCtx c, string name)
        {
            // Ping needs no target. Every other hack needs a foe within the range slot, with a
            // floor of 5 m, and otherwise ends here without an effect.
            DataHandler t = name == "Ping" ? null : MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
            if (name != "Ping" && t == null) yield break;
            DataHandler me = c.data;
            // The upload starts at the right hand, or at the main rig when the unit has no right
            // hand.
            Transform hand = me.rightHand != null ? me.rightHand : me.mainRig.transform;

            if (name == "Ping")
            {
                MC_CyberFx.GlitchText(me.mainRig.position + Vector3.up * 2.2f, "PING", Cyan, 0.5f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, c.radius, Cyan, 0.8f);
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, c.radius))
                {
                    // Each foe in the radius gets an "mc_ping" timed buff. Its third value is the
                    // negated amount fraction clamped to 0..1, so 30 gives -0.3. The ?. skips
                    // units for which For returns null.
                    MC_TimedBuff.For(d)?.Set("mc_ping", 1f, 0f, -Mathf.Clamp01(c.amount / 100f), Mathf.Max(0.5f, c.duration));
                    MC_StatusRunner.Mark(d, Mathf.Max(0.5f, c.duration), Cyan);
                    MC_CyberFx.Scan(d, Cyan, 0.5f);
                }
                yield break;
            }

            const float upload = 0.8f;
            // Yielding the nested enumerator makes this coroutine wait until the 0.8 s upload
            // finishes. The target can die in that time, which is why it is checked again right
            // after.
            yield return MC_CyberFx.Upload(hand, t, upload, name);
            if (!MC_PFx.Alive(t)) yield break;
            Vector3 at = t.mainRig.position;
            MC_CyberFx.Scan(t, Cyan, 0.6f);
            switch (name)
            {
                case "Short Circuit":
                {
                    // A target with passive 50 gets a multiplier of 1 plus its value as a percent,
                    // floored at 1.5. A maximum health of 1500 or more multiplies that by 1.5
                    // again. With a value of 80 and 2000 max health, the multiplier is 1.8 × 1.5 =
                    // 2.7, so 80 damage becomes 216.
                    float mult = MC_Passives.Has(t, 50, out float tv, out float ttp) ? 1f + Mathf.Max(50f, tv) / 100f : 1f; if (t.maxHealth >= 1500f) mult *= 1.5f;
                    for (int i = 0; i < 5; i++) MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 1.5f, Cyan, 0.08f, 0.3f, 10, 0.5f);
                    MC_AnimeKit.Hurt(c, t, c.amount * mult, Vector3.up, 1f);
                    // The hit adds a half-second "mc_stun" buff.
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.5f);
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "SHORT CIRCUIT", Cyan, 0.6f);
                    break;
                }
                case "Overheat":
                {
                    MC_AnimeKit.Burn(c, t, c.amount, Mathf.Max(0.5f, c.duration));
                    MC_Fx3.Fireball(at, 1.2f, new Color(1f, 0.45f, 0.1f));
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "OVERHEAT", new Color(1f, 0.5f, 0.15f), 0.6f);
                    break;
                }
                case "Cyberware Malfunction":
                {
                    // Reuses the unit's existing MC_Silenced component or adds one. Writing until
                    // replaces any earlier expiry, so a recast restarts the timer rather than
                    // stacking.
                    var sil = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                    sil.until = Time.time + Mathf.Max(0.5f, c.duration);
                    MC_StatusRunner.Mark(t, c.duration, Yellow);
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "MALFUNCTION", Yellow, 0.6f);
                    break;
                }
                case "Reboot Optics":
                {
                    // Blindness is a timed buff lasting at least 0.5 s. The dark mark is only its
                    // visible sign.
                    MC_TimedBuff.For(t)?.Set("mc_blind", 0.7f, -0.7f, 0f, Mathf.Max(0.5f, c.duration));
                    MC_StatusRunner.Mark(t, c.duration, new Color(0.1f, 0.1f, 0.1f));
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "REBOOT OPTICS", Cyan, 0.6f);
                    break;
                }
                case "Synapse Burnout":
                {
                    // low is the fraction of health missing, and the division has a floor of 1 so
                    // a zero max health cannot divide by zero. Damage runs from 1x to 4x: 60 base
                    // at 25% health gives low 0.75 and 60 × 3.25 = 195.
                    float low = 1f - Mathf.Clamp01(t.health / Mathf.Max(1f, t.maxHealth));
                    MC_AnimeKit.Hurt(c, t, c.amount * (1f + 3f * low), Vector3.up, 1f);
                    MC_FxPlus.Glow(at + Vector3.up * 0.6f, Pink, 1.5f, 0.4f, true);
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "SYNAPSE BURNOUT", Pink, 0.6f);
                    break;
                }
                case "Cyberpsychosis":
                {
                    // Frenzy is applied with the caster's team passed along.
                    MC_StatusRunner.Apply(t, MC_StatusRunner.Kind.Frenzy, Mathf.Max(0.5f, c.duration), 0f, at, new Color(1f, 0.15f, 0.2f), c.Team);
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "CYBERPSYCHOSIS", new Color(1f, 0.15f, 0.2f), 0.7f);
                    break;
                }
                case "Suicide":
                {
                    // The threshold is the amount slot as a percent of max health. At 35% and 400
                    // max health, the kill happens at 140 health or less. Adding 99999 to current
                    // health makes sure the hit is lethal.
                    if (t.health <= t.maxHealth * c.amount / 100f)
                    {
                        MC_AnimeKit.Hurt(c, t, t.health + 99999f, Vector3.up, 0f);
                        MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "FLATLINED", new Color(1f, 0.2f, 0.25f), 0.8f);
                    }
                    else
                    {
                        // A healthy target is only stunned, and half the RAM comes back.
                        MC_Cyber cyber = MC_Cyber.For(c.data);
                        // Gives back half of the RAM slot, capped at ramMax, so a price of 7
                        // returns 3.5.
                        if (cyber != null) cyber.ram = Mathf.Min(cyber.ramMax, cyber.ram + Mathf.Max(0, c.count) * 0.5f);
                        MC_TimedBuff.For(t)?.Set("mc_stun", 0.2f, -0.6f, 0f, 1f);
                        MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "HACK FAILED", Cyan, 0.5f);
                    }
                    break;
                }
                case "System Reset":
                {
                    // The stun lasts the duration slot with a 0.5 s floor, and a small downward
                    // push drops the target.
                    MC_TimedBuff.For(t)?.Set("mc_stun", 0.02f, -0.98f, 0f, Mathf.Max(0.5f, c.duration));
                    MC_UnitOps.Impulse(t, Vector3.down * 4f);
                    MC_CyberFx.GlitchText(at + Vector3.up * 1.8f, "SYSTEM RESET", Cyan, 0.7f);
                    break;
                }
                case "Contagion":
                {
                    // Two jumps let the virus pass along a chain of at most three targets.
                    R.StartCoroutine(Contagion(c, t, 2));
                    break;
                }
            }
        }

        // A virus on the target: poison ticks, then it hops on to one foe near it while jumps remain.
        private static IEnumerator Contagion(MC_AbilityCtx c, DataHandler t, int jumps)
        {
            Color green = new Color(0.4f, 1f, 0.3f);
            MC_CyberFx.GlitchText(t.mainRig.position + Vector3.up * 1.8f, "CONTAGION", green, 0.6f);
            // Runs for the duration slot with a 0.5 s floor, or until the target dies, whichever
            // comes first.
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            while (Time.time < end && MC_PFx.Alive(t))
            {
                // Each tick deals half the amount and there are two ticks a second, so the "per
                // second" slot holds: 20 gives 10 per tick, 20 a second.
                MC_AnimeKit.Hurt(c, t, c.amount * 0.5f, Vector3.zero); MC_Vfx.Burst(t.mainRig.position, green, 6, 2f, 0.12f, 0.5f, 0.3f, 0.2f);
                yield return new WaitForSeconds(0.5f);
            }
            // A carrier with no jumps left just ends. Otherwise the spread happens whether the
            // carrier died or outlasted the timer.
            if (jumps <= 0) yield break;
            // Falls back to the caster's position if the carrier or its rig is already gone.
            Vector3 from = t != null && t.mainRig != null ? t.mainRig.position : c.Pos;
            // Only the first eligible foe in spread range (at least 2 m) is infected, because of
            // the break below. It starts a new chain link with one jump fewer.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, from, Mathf.Max(2f, c.radius)))
            {
                // The search is centred on the carrier, so a carrier that is still alive can show
                // up in its own list.
                if (d == t) continue;
                MC_CyberFx.Stream(from, d.mainRig.position, green, 0.4f);
                R.StartCoroutine(Contagion(c, d, jumps - 1));
                break;
            }
        }

        /// <summary>
        /// Gives each existing hand one box that lasts the given time. It is parented to the hand
        /// so it follows the arm, and shifted by half its 0.9 m length so it sticks out past the
        /// hand.
        /// </summary>
        private static void Blades(DataHandler d, float seconds)
        {
            Transform[] hands = { d.leftHand, d.rightHand };
            foreach (Transform h in hands)
            {
                if (h == null) continue;
                var blade = MC_SeriesLook.Model.Box(new Color(0.95f, 0.35f, 0.6f), new Vector3(0.04f, 0.9f, 0.12f), seconds);
                blade.transform.SetParent(h, false); blade.transform.localPosition = new Vector3(0f, 0.45f, 0f);
                MC_Vfx.Trail(blade.transform, Pink, 0.12f, 0.2f, seconds);
            }
        }

        private static IEnumerator Mantis(MC_AbilityCtx c)
        {
            // Needs a target within the leap range slot, with a floor of 3 m, and otherwise ends
            // before any blades appear.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null) yield break;
            Blades(c.data, 2.5f);
            MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2f, "MANTIS BLADES", Pink, 0.5f);
            MC_UnitOps.Impulse(c.data, Vector3.up * 9f + MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.4f);
            MC_Vfx.Trail(c.data.mainRig.transform, Cyan, 0.3f, 0.35f, 0.8f);
            yield return new WaitForSeconds(0.45f);
            // After the 0.45 s jump, both units must still be alive before the landing cut.
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            Vector3 awayDir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
            // Teleport takes an offset, so subtracting c.Pos moves the caster to 1.1 m short of
            // the target along the line from its own position.
            MC_UnitOps.Teleport(c.data, (t.mainRig.position - awayDir * 1.1f) - c.Pos);
            // There is a 35% chance of a crit, which doubles the damage: 120 becomes 240.
            bool crit = UnityEngine.Random.value < 0.35f;
            MC_SlashVary.Arc(MC_SlashVary.Look.Double, c.data, t.mainRig.position, awayDir, Vector3.up, 1.6f, 200f, Pink, 0.3f, 0.5f);
            MC_AnimeKit.Hurt(c, t, c.amount * (crit ? 2f : 1f), awayDir * 6f, 2f);
            if (crit) MC_CyberFx.GlitchText(t.mainRig.position + Vector3.up * 1.8f, "CRIT", Pink, 0.5f);
            MC_SeriesLook.Blood(t.mainRig.position, 1f);
            R.StartCoroutine(Bleed(c, t, Mathf.Max(0.5f, c.duration)));
        }

        /// <summary>
        /// Waits before every tick, so the first bleed lands 0.5 s in. Each tick deals 8% of the
        /// amount, so 120 over 4 s gives about eight ticks of 9.6.
        /// </summary>
        private static IEnumerator Bleed(MC_AbilityCtx c, DataHandler t, float secs)
        {
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                yield return new WaitForSeconds(0.5f);
                MC_AnimeKit.Hurt(c, t, c.amount * 0.08f, Vector3.zero);
                MC_Vfx.Burst(t.mainRig.position, new Color(0.6f, 0f, 0.05f), 5, 2f, 0.1f, 0.4f, 1f, 0.2f);
            }
        }

        private static IEnumerator Gorilla(MC_AbilityCtx c)
        {
            // Uses a fixed 6 m target range. The radius slot is used only for the ground slam.
            DataHandler t = MC_AnimeKit.Target(c, 6f);
            if (t == null) yield break;
            Transform hand = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
            MC_SeriesLook.Charge(c, hand.position, Yellow, 0.4f, MC_Element.Earth);
            yield return new WaitForSeconds(0.4f);
            // After the 0.4 s charge-up at the hand, the punch lands only if the target is still
            // alive.
            if (!MC_PFx.Alive(t)) yield break;
            Vector3 dir = MC_AnimeKit.Flat(t.mainRig.position - c.Pos);
            MC_Fx3.Punch(t.mainRig.position, dir, Yellow, 2f);
            MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero);
            // A strong horizontal push plus a lift launches the target away from the caster.
            MC_UnitOps.Impulse(t, dir * 30f + Vector3.up * 10f);
            MC_SeriesLook.Impact(c, t.mainRig.position, dir, Yellow, MC_Element.Earth);
            yield return new WaitForSeconds(0.25f);
            // The slam lands 0.25 s later at the caster's feet for 40% of the damage (150 gives
            // 60). The launched target is hit again if it is still inside the radius.
            Vector3 at = c.Feet;
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, c.radius))
                MC_AnimeKit.Hurt(c, d, c.amount * 0.4f, MC_AnimeKit.Flat(d.mainRig.position - at) * 10f, 4f);
            MC_FxPlus.Shockwave(at, 0.3f, c.radius * 1.3f, Yellow, 0.4f);
            MC_Vfx.Crater(at, c.radius * 0.35f);
        }

        // A glowing wire whip with long reach: one sweep cuts everything in front.
        private static void Monowire(MC_AbilityCtx c, string action)
        {
            // The stored choice is clamped to 0..3, so any saved index still maps to an element.
            int element = Mathf.Clamp(MC_AbilityOptions.I(c, action, "o1"), 0, 3);
            // Burn is orange and poison is green, while None and Shock both use cyan.
            Color col = element == 2 ? new Color(1f, 0.5f, 0.15f) : element == 3 ? new Color(0.4f, 1f, 0.3f) : Cyan;
            // Aims toward a target slightly beyond the reach, found within the radius plus 3 m.
            Vector3 aim = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 3f));
            // A coloured arc with a thinner white one just inside it. Both use the same reach
            // floor of 2 m as the damage cone.
            MC_MeleeFx.Arc(c.Pos + Vector3.up * 0.3f, aim, Mathf.Max(2f, c.radius), 170f, col, 0.08f, 0.35f);
            MC_MeleeFx.Arc(c.Pos + Vector3.up * 0.32f, aim, Mathf.Max(2f, c.radius) * 0.97f, 170f, Color.white, 0.03f, 0.25f);
            // The callback runs for each foe the cone hits and adds the element's extra effect.
            // Poison reuses Bleed for 3 s, and None adds nothing.
            MC_AnimeKit.Cone(c, aim, Mathf.Max(2f, c.radius), 85f, c.amount, 6f, 1f, col, d =>
            {
                switch (element)
                {
                    case 1: MC_TimedBuff.For(d)?.Set("mc_stun", 0.1f, -0.9f, 0f, 0.6f);
                        MC_Vfx.Lightning(d.mainRig.position, d.mainRig.position + UnityEngine.Random.onUnitSphere, col, 0.05f, 0.2f, 10, 0.5f); break;
                    case 2: MC_AnimeKit.Burn(c, d, c.amount * 0.2f, 3f); break;
                    case 3: R.StartCoroutine(Bleed(c, d, 3f)); break;
                }
            }, 2);
        }

        // A glowing projectile from the forearm launcher arcs to the mark and blows up as the chosen grenade.
        private static void Launcher(MC_AbilityCtx c, string action)
        {
            // The choice is clamped to 0..3 and picks both the colour from cols and the case
            // below, so the two must keep the option order.
            int kind = Mathf.Clamp(MC_AbilityOptions.I(c, action, "o1"), 0, 3);
            Color[] cols = { new Color(1f, 0.6f, 0.2f), Cyan, new Color(1f, 0.35f, 0.05f), new Color(0.45f, 1f, 0.3f) };
            Color col = cols[kind];
            Transform hand = c.data.leftHand != null ? c.data.leftHand : c.data.mainRig.transform;
            GameObject orb = MC_AnimeKit.Orb(col, 0.25f);
            // The radius has a floor of 1 m and the lingering time a floor of 1 s.
            float dmg = c.amount; float rad = Mathf.Max(1f, c.radius); float secs = Mathf.Max(1f, c.duration);
            MC_FxPlus.Glow(hand.position, col, 0.8f, 0.15f, true);
            // The orb leaves the left hand, or the main rig when there is none. It flies at a
            // target within 40 m, or at a point 12 m ahead when there is none, and the lambda runs
            // where it lands.
            R.StartCoroutine(MC_AnimeKit.Fly(c, orb, hand.position, MC_AnimeKit.Target(c, 40f), c.Pos + c.Forward * 12f, 22f, at =>
            {
                // g is the impact point snapped to the ground, used for effects and zones that sit
                // on the floor.
                Vector3 g = MC_PFx.Ground(at);
                switch (kind)
                {
                    case 1: // EMP: silences
                        MC_FxPlus.Shockwave(g, 0.3f, rad, Cyan, 0.4f); MC_CyberFx.Glitch(0.15f, 0.5f);
                        foreach (DataHandler d in MC_AnimeKit.Foes(c, at, rad))
                        {
                            // Uses the same passive 50 multiplier as Short Circuit on half damage,
                            // and silences each foe for the lingering time.
                            float mult = MC_Passives.Has(d, 50, out float v, out float to) ? 1f + Mathf.Max(50f, v) / 100f : 1f;
                            MC_AnimeKit.Hurt(c, d, dmg * 0.5f * mult); (d.unit.GetComponent<MC_Silenced>() ?? d.unit.gameObject.AddComponent<MC_Silenced>()).until = Time.time + secs;
                            MC_Vfx.Lightning(at, d.mainRig.position, Cyan, 0.06f, 0.25f, 10, 0.5f);
                        }
                        break;
                    case 2: // Incendiary: a blast, then the ground keeps burning
                        // 60% of the damage as a blast, then a burning zone on the ground at 25%
                        // of the damage for the lingering time.
                        MC_AnimeKit.Explode(c, at, dmg * 0.6f, rad, 600f); MC_ZoneRunner.Create(g, rad, secs, dmg * 0.25f, 0f, null, null, c.Team, true, c.unit, new Color(1f, 0.4f, 0.1f));
                        MC_Fx3.Fireball(at, rad * 0.6f, col);
                        break;
                    case 3: // Chemical: poison cloud
                        // No blast, only a poison zone at 30% of the damage.
                        MC_ZoneRunner.Create(g, rad, secs, dmg * 0.3f, 0f, null, null, c.Team, true, c.unit, col);
                        MC_FxRework.PoisonFx(g, rad, secs, col);
                        break;
                    default: // Explosive
                        // The full damage as one blast. This is also where out-of-range choices
                        // would land, although the clamp already prevents them.
                        MC_AnimeKit.Explode(c, at, dmg, rad, 600f);
                        MC_SeriesLook.Impact(c, at, Vector3.up, col, MC_Element.Fire);
                        break;
                }
            }, false, 0f, 40f));
        }

        private static IEnumerator Tendons(MC_AbilityCtx c)
        {
            // Uses the leap range slot with a 3 m floor. With no target, the leap heads 6 m
            // straight ahead.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            Vector3 spot = t != null ? t.mainRig.position : c.Pos + c.Forward * 6f;
            // Burst of jump energy at both feet
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 2f, Cyan, 0.3f);
            MC_UnitOps.Impulse(c.data, Vector3.up * 13f + MC_AnimeKit.Flat(spot - c.Pos) * 1.3f);
            MC_Vfx.Trail(c.data.mainRig.transform, Cyan, 0.25f, 0.4f, 1f);
            yield return new WaitForSeconds(0.35f);
            // The second jump fires 0.35 s after the first, and only if the caster is still alive.
            if (MC_PFx.Alive(c.data))
            {
                MC_FxPlus.Shockwave(c.Pos - Vector3.up * 0.5f, 0.2f, 1.5f, Pink, 0.25f);
                MC_UnitOps.Impulse(c.data, Vector3.up * 6f); // second jump
            }
            yield return new WaitForSeconds(0.5f);
            if (!MC_PFx.Alive(c.data)) yield break;
            // The landing hit uses a fixed 2.5 m radius, because the radius slot holds the leap
            // range. Each foe takes the full amount and is pushed outward.
            Vector3 at = c.Feet;
            foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 2.5f))
                MC_AnimeKit.Hurt(c, d, c.amount, MC_AnimeKit.Flat(d.mainRig.position - at) * 8f, 3f);
            MC_FxPlus.Shockwave(at, 0.3f, 3f, Cyan, 0.35f);
        }
    }
}
