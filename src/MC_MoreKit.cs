/*
 * Holds a table of ability definitions and the dispatcher that carries them out for a unit in
 * battle. Entries builds one catalog record per ability through A, each with a name, a category,
 * an aim mode, a description and up to four labelled default numbers. Run later receives an
 * MC_AbilityCtx carrying the tuned numbers and switches on the action name. Short effects are
 * applied inside Run, while longer ones are private coroutines started on the shared runner R or
 * on the caster's MC_UnitPowers host. Per-unit state lives on that host (stage, stance, form
 * timer, dodge bonus) and in string-keyed timed buffs, and a name with no case makes Run return
 * false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Ability Workshop v2 - more real anime abilities (Attack on Titan, Hunter x Hunter, Chainsaw Man, Mob Psycho 100, Solo Leveling, Fire Force, JoJo, Marvel and DC)</summary>
    public static class MC_MoreKit
    {
        /// <summary>
        /// String category labels. Series and many entries reuse these constants, so an entry's
        /// category and the Series list hold identical strings without retyping. Other entries pass
        /// literal strings instead, and several of those, including the general ones such as
        /// "Transform", "Attack" and "Summon", do not appear in Series.
        /// </summary>
        public const string AT = "Attack on Titan";
        public const string HX = "Hunter x Hunter";
        public const string CM = "Chainsaw Man";
        public const string MP = "Mob Psycho";
        public const string SL = "Solo Leveling";
        public const string FF = "Fire Force";
        public const string JO = "JoJo";
        public const string MV = "Marvel & DC";
        public const string OPM = "One Punch Man";
        public const string BC = "Black Clover";
        public const string SW = "Star Wars";
        public const string AV = "Avatar";
        /// <summary>
        /// Twelve series labels, listed in an order that differs from the order of the constant
        /// declarations above.
        /// </summary>
        public static readonly string[] Series =
        {
            AT,
            HX,
            CM,
            MP,
            SL,
            FF,
            JO,
            MV,
            OPM,
            SW,
            AV,
            BC,
        };

        /// <summary>
        /// Built once when the class is first used. Each A call fills the slots in the fixed order
        /// amount, radius, duration, count, and a null label leaves a slot unlabelled with its
        /// default of zero. Labels do not always match slot names: for the timed form the radius
        /// slot holds a grow percentage and the int count slot holds the tired time in seconds, and
        /// TimedForm reads them that way. Every Name must match a case string in Run character for
        /// character; the final group of entries has no case there, so Run returns false for them.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            // general new mechanics
            A(
                "Ascend (next stage)",
                "Transform",
                AbAim.Self,
                "Powers up to the next transformation stage (up to 3): permanently stronger, faster and tougher. Slots can require a stage.",
                null,
                0f,
                null,
                0f,
                "Aura lasts (s)",
                6f
            ),
            A(
                "Switch stance",
                "Transform",
                AbAim.Self,
                "Swaps between Offensive (faster, harder hits) and Defensive (takes much less damage). Slots can require a stance."
            ),
            A(
                "Parry stance",
                "Control",
                AbAim.Self,
                "For a moment, any hit is parried: melee swings are stopped as they start (the blade lunges out and knocks the weapon away), then the attacker takes the damage instead and it appears behind them.",
                "Counter damage",
                60f,
                null,
                0f,
                "Parry window (s)",
                1.5f
            ),
            A(
                "Launcher (air combo)",
                "Attack",
                AbAim.Target,
                "Launches the target into the air, follows it up with hits, then slams it into the ground.",
                "Damage per hit",
                25f,
                "Range (m)",
                6f,
                null,
                0f,
                "Air hits",
                5
            ),
            A("Hover", "Movement", AbAim.Self, "Floats in the air for a while, gliding a little faster (it can still fight).", null, 0f, null, 0f, "Lasts (s)", 4f),
            // general summons
            A(
                "Sword Rain",
                "Summon",
                AbAim.Ground,
                "Glowing blades appear in the sky and rain down on the circle, each one hurting whoever it hits.",
                "Damage per blade",
                40f,
                "Radius (m)",
                4f,
                null,
                0f,
                "Blades",
                12
            ),
            A(
                "Spectral Blades",
                "Summon",
                AbAim.Self,
                "Glowing blades circle it and cut every enemy that comes close.",
                "Damage per second",
                40f,
                "Reach (m)",
                2.5f,
                "Lasts (s)",
                8f,
                "Blades",
                4
            ),
            // ===== Attack on Titan =====
            A(
                "ODM Gear",
                AT,
                AbAim.Target,
                "Fires grapple hooks, swings in at high speed and slashes the target.",
                "Damage",
                90f,
                "Range (m)",
                30f
            ),
            A(
                "Titan Hardening",
                AT,
                AbAim.Self,
                "Crystal skin: takes almost no damage for a while, but moves slower.",
                "Damage reduction %",
                80f,
                null,
                0f,
                "Lasts (s)",
                6f
            ),
            A(
                "Colossal Steam",
                AT,
                AbAim.Self,
                "Releases scalding steam that burns and pushes back everything around it.",
                "Damage per second",
                30f,
                "Radius (m)",
                6f,
                "Lasts (s)",
                4f
            ),
            // ===== Hunter x Hunter =====
            A(
                "Godspeed",
                HX,
                AbAim.Self,
                "Lightning reflexes: very fast, and it instantly strikes any enemy that comes close.",
                "Strike damage",
                40f,
                "Strike range (m)",
                4f,
                "Lasts (s)",
                6f
            ),
            A("Jajanken - Paper", HX, AbAim.Target, "Fires a ball of aura that explodes on the target.", "Damage", 140f, "Blast radius (m)", 3.5f),
            A("Jajanken - Scissors", HX, AbAim.Target, "An aura blade slash that cuts a line of enemies.", "Damage", 90f, "Length (m)", 10f),
            A(
                "Chain Jail",
                HX,
                AbAim.Target,
                "Chains bind the target: it can't move or attack.",
                null,
                0f,
                "Range (m)",
                20f,
                "Bound for (s)",
                4f
            ),
            // ===== Chainsaw Man =====
            A(
                "Chainsaw Dash",
                CM,
                AbAim.Target,
                "Revs up and tears through a line of enemies, leaving them bleeding.",
                "Damage",
                80f,
                "Dash length (m)",
                10f,
                "Bleed time (s)",
                5f
            ),
            A(
                "Blood Rush",
                CM,
                AbAim.Self,
                "Drinks blood: heals from the damage it deals and moves faster; every kill nearby heals it and extends the frenzy.",
                "Lifesteal %",
                60f,
                null,
                0f,
                "Lasts (s)",
                6f
            ),
            // ===== Mob Psycho 100 =====
            A("Psychic Slam", MP, AbAim.Ground, "Lifts every enemy in the area with its mind, then slams them into the ground.", "Damage", 80f, "Radius (m)", 6f),
            A(
                "???%",
                MP,
                AbAim.Self,
                "Emotional explosion: a huge psychic blast, stronger when it is badly hurt, then a power-up.",
                "Damage",
                150f,
                "Blast radius (m)",
                8f,
                "Power-up lasts (s)",
                8f
            ),
            // ===== Solo Leveling =====
            A(
                "Arise",
                SL,
                AbAim.Self,
                "Raises dead enemies nearby as shadow soldiers on its side.",
                "Revive health %",
                60f,
                "Radius (m)",
                10f,
                null,
                0f,
                "Shadows",
                3
            ),
            A("Shadow Exchange", SL, AbAim.Self, "Swaps to the farthest ally in an instant and erupts in a shadow blast.", "Damage", 70f, "Blast radius (m)", 3f),
            // ===== Fire Force =====
            A("Fire Jet Dash", FF, AbAim.Target, "Blasts fire from its feet to rocket through enemies, setting them alight.", "Damage", 70f, "Dash length (m)", 12f, "Burn time (s)", 4f),
            // ===== Demon Slayer =====
            A(
                "Sun Breathing - Thirteenth Form",
                "Demon Slayer",
                AbAim.Self,
                "All twelve sun forms in one endless chain: it flashes between enemies around it, cutting each with a fiery slash.",
                "Damage per slash",
                50f,
                "Reach (m)",
                8f,
                null,
                0f,
                "Slashes",
                6
            ),
            A(
                "Moon Breathing",
                "Demon Slayer",
                AbAim.Target,
                "A fan of purple crescent moons that tear through enemies.",
                "Damage per moon",
                45f,
                "Length (m)",
                12f,
                null,
                0f,
                "Moons",
                5
            ),
            // ===== Dragon Ball =====
            A(
                "Ultra Instinct",
                "Dragon Ball",
                AbAim.Self,
                "Silver aura: dodges almost every attack, moves faster, and counter-strikes enemies that get close.",
                "Dodge chance %",
                85f,
                null,
                0f,
                "Lasts (s)",
                8f
            ),
            A(
                "Fusion",
                "Dragon Ball",
                AbAim.Self,
                "Fuses with the nearest ally into one far stronger warrior for a while.",
                "Power %",
                100f,
                "Ally within (m)",
                8f,
                "Lasts (s)",
                12f
            ),
            // ===== JoJo =====
            A(
                "King Crimson",
                JO,
                AbAim.Target,
                "Erases time: the screen cracks red, enemies' attacks miss and their futures flicker ahead of them. When time returns, every enemy nearby has already been cut and King Crimson's arm is through the target's chest.",
                "Damage",
                80f,
                "Radius (m)",
                8f,
                "Erase time (s)",
                1.5f
            ),
            A(
                "Summon Stand",
                JO,
                AbAim.Self,
                "Its Stand appears behind it, guards it and darts out at any enemy near it with afterimage jab combos, ending in a launching punch every few jabs.",
                "Damage per punch",
                8f,
                "Reach (m)",
                4f,
                "Lasts (s)",
                8f
            ),
            // ===== Marvel & DC =====
            A("Mjolnir Throw", MV, AbAim.Target, "Hurls the hammer through every enemy in a line, and it flies back again.", "Damage", 90f, "Range (m)", 20f),
            A("Hulk Smash", MV, AbAim.Target, "Leaps onto the target and smashes the ground in a huge shockwave.", "Damage", 200f, "Blast radius (m)", 6f),
            A(
                "Heat Vision",
                MV,
                AbAim.Target,
                "Its eyes glow, then twin burning red beams fire at the target, hurting everything along them.",
                "Damage",
                160f,
                "Beam length (m)",
                20f,
                "Beam time (s)",
                1.5f
            ),
            A(
                "Bullet Time",
                MV,
                AbAim.Self,
                "Moves so fast the world crawls: enemies and their shots nearby nearly stop, it speeds up, and every hit it lands is held until time snaps back.",
                "Slow %",
                85f,
                "Radius (m)",
                15f,
                "Lasts (s)",
                4f
            ),
            // ===== extra general =====
            A(
                "Transformation (timed form)",
                "Transform",
                AbAim.Self,
                "A powered-up form for a while: new colour, bigger, stronger and faster. Slots set to 'While transformed' only work in this form. Tired afterwards.",
                "Power boost %",
                60f,
                "Grow %",
                25f,
                "Lasts (s)",
                12f,
                "Tired for (s)",
                4
            ),
            A(
                "Copy Technique",
                "Control",
                AbAim.Self,
                "Copies the last ability an enemy nearby used and fires it back with its own settings (Sharingan, Rika).",
                "Power %",
                100f,
                "Watch range (m)",
                25f
            ),
            // ===== general attacks =====
            A(
                "Grab and Throw",
                "Attack",
                AbAim.Target,
                "Lunges at the closest enemy, swings it overhead and hurls it into the biggest group of enemies.",
                "Damage",
                90f,
                "Grab range (m)",
                3f
            ),
            A(
                "Ground Slam Waves",
                "Attack",
                AbAim.Self,
                "Slams the ground and sends shockwaves rippling outward that knock up everything they pass.",
                "Damage per wave",
                50f,
                "Wave reach (m)",
                12f,
                null,
                0f,
                "Waves",
                3
            ),
            // ===== Jujutsu Kaisen =====
            A(
                "Mahoraga's Wheel",
                "Jujutsu Kaisen",
                AbAim.Self,
                "The Eight-Handled Wheel turns: it adapts right away to everything that hit it recently and keeps adapting fast for a while.",
                "Turn speed (x)",
                3f,
                null,
                0f,
                "Lasts (s)",
                20f
            ),
            A(
                "Black Flash Chain",
                "Jujutsu Kaisen",
                AbAim.Target,
                "Black Flash after Black Flash: each one hits harder than the last.",
                "Damage per flash",
                70f,
                "Range (m)",
                20f,
                null,
                0f,
                "Flashes",
                4
            ),
            A("World-Cutting Slash", "Jujutsu Kaisen", AbAim.Target, "A slash that cuts space itself: ignores adaptation, armor and every damage reduction.", "Damage", 300f, "Length (m)", 30f),
            A(
                "Domain Amplification",
                "Jujutsu Kaisen",
                AbAim.Self,
                "Wraps itself in its domain: blocks most technique damage and breaks enemy domains around it.",
                "Technique damage blocked %",
                80f,
                "Breaks domains within (m)",
                8f,
                "Lasts (s)",
                8f
            ),
            // ===== One Punch Man =====
            A(
                "Consecutive Normal Punches",
                "One Punch Man",
                AbAim.Target,
                "Hundreds of 'normal' punches in a blur of afterimage fists.",
                "Damage per punch",
                12f,
                "Range (m)",
                30f,
                null,
                0f,
                "Punches",
                30
            ),
            A("Serious Table Flip", "One Punch Man", AbAim.Ground, "Flips the ground like a table: every enemy in the area is launched sky-high, and the slab crashes down on the far side.", "Damage", 60f, "Radius (m)", 9f),
            // ===== Naruto =====
            A("Kirin", "Naruto", AbAim.Ground, "Gathers a storm cloud, then drops a giant lightning dragon on the target.", "Damage", 220f, "Blast radius (m)", 5f),
            A(
                "Truth-Seeking Orbs",
                "Naruto",
                AbAim.Self,
                "Black orbs float behind it and fly at enemies one by one.",
                "Damage per orb",
                70f,
                "Range (m)",
                15f,
                "Lasts (s)",
                10f,
                "Orbs",
                6
            ),
            // ===== Marvel =====
            A(
                "Web Shot",
                MV,
                AbAim.Target,
                "Webs the target to the ground: it can barely move or attack.",
                null,
                0f,
                "Range (m)",
                25f,
                "Stuck for (s)",
                4f
            ),
            A("Web Zip", MV, AbAim.Target, "Zips in on a web line and kicks the target away.", "Damage", 60f, "Range (m)", 25f),
            A("Sling Ring Portal", MV, AbAim.Ground, "Opens a portal under the enemies and drops them out of the sky.", "Damage", 40f, "Radius (m)", 4f),
            A(
                "Mirror Dimension",
                MV,
                AbAim.Self,
                "Folds the world around it: enemies nearby slow down and keep getting folded away to somewhere else inside, while it fights normally.",
                "Slow %",
                60f,
                "Radius (m)",
                10f,
                "Lasts (s)",
                6f
            ),
            // ===== Star Wars =====
            A("Force Push", SW, AbAim.Target, "A wave of the Force that throws everything in front of it away and turns enemy shots back.", "Damage", 30f, "Reach (m)", 9f),
            A("Force Choke", SW, AbAim.Target, "A raised hand: the target is lifted off the ground by an unseen grip on its throat and takes damage every second it is held.", "Damage per second", 40f, "Range (m)", 20f, "Lasts (s)", 3f),
            A(
                "Force Lightning",
                SW,
                AbAim.Target,
                "Streams of lightning from both hands into the target, spraying enemies in front of it and jumping between enemies.",
                "Damage per second",
                60f,
                "Range (m)",
                14f,
                "Lasts (s)",
                3f,
                "Jumps",
                2
            ),
            A("Lightsaber Throw", SW, AbAim.Target, "Throws a spinning lightsaber through every enemy in a line; it comes back.", "Damage", 80f, "Range (m)", 16f),
            // ===== Avatar =====
            A("Earthbending Pillar", AV, AbAim.Target, "A crack races to the target and a pillar of rock bursts out under it and launches it.", "Damage", 70f, "Range (m)", 25f),
            A("Firebending Blast", AV, AbAim.Target, "A roaring cone of fire that sets enemies alight.", "Damage", 50f, "Reach (m)", 7f, "Burn time (s)", 4f),
            A("Waterbending Whip", AV, AbAim.Target, "A lashing water whip that knocks enemies back and slows them.", "Damage", 55f, "Length (m)", 10f),
            A(
                "Airbending Tornado",
                AV,
                AbAim.Self,
                "Spins up a tornado around itself that drags enemies in, spins them up and throws them away.",
                "Damage per second",
                15f,
                "Radius (m)",
                5f,
                "Lasts (s)",
                4f
            ),
            A(
                "Avatar State",
                AV,
                AbAim.Self,
                "Glowing eyes and all four elements at once: much stronger, faster and tougher, with elements orbiting it.",
                "Power %",
                80f,
                "Orbit reach (m)",
                3f,
                "Lasts (s)",
                10f
            ),
            // ===== general summons / control =====
            A(
                "Shadow Clones (with abilities)",
                "Summon",
                AbAim.Self,
                "Makes copies of itself that use all of its abilities too. Clones can't make more clones, and vanish in smoke when they lose half their health or time runs out.",
                "Clone health %",
                40f,
                null,
                0f,
                "Lasts (s)",
                15f,
                "Clones",
                3
            ),
            A(
                "Reflect Barrier",
                "Control",
                AbAim.Self,
                "A shimmering barrier: enemy shots that reach it turn around and fly back at whoever fired them.",
                null,
                0f,
                "Radius (m)",
                4f,
                "Lasts (s)",
                3f
            ),
            A("Step Back in Time", "Control", AbAim.Self, "Jumps back to where it was a few seconds ago, with the health it had then (if that was more).", null, 0f, null, 0f, "Rewind (s)", 3f),
            A("Mark Target", "Control", AbAim.Target, "Marks an enemy: this unit's hits on it do bonus damage while the mark lasts.", "Bonus damage %", 50f, "Range (m)", 30f, "Lasts (s)", 8f),
            A(
                "Life Link",
                "Support",
                AbAim.Self,
                "Links its life to the nearest allies: damage taken by any of them is shared out.",
                "Damage shared %",
                50f,
                "Ally within (m)",
                15f,
                "Lasts (s)",
                12f,
                "Allies",
                1
            ),
            // ===== Jujutsu Kaisen domains =====
            A("Coffin of the Iron Mountain", "Jujutsu Kaisen", AbAim.Self, "Domain expansion: the battlefield becomes a volcano; every enemy inside burns and lava erupts around them.", "Burn per second", 35f, "Domain radius (m)", 10f, "Lasts (s)", 5f),
            A("Self-Embodiment of Perfection", "Jujutsu Kaisen", AbAim.Self, "Domain expansion: giant hands reach in; every enemy inside has its soul touched: hurt and slowed.", "Damage per second", 30f, "Domain radius (m)", 10f, "Lasts (s)", 5f),
            // ===== more JoJo =====
            A("Knife Throw (The World)", JO, AbAim.Target, "Throws a fan of knives; with 'stops time first' they hang frozen in the air, then all strike at once.", "Damage per knife", 30f, "Range (m)", 25f, null, 0f, "Knives", 8),
            A("Road Roller", JO, AbAim.Target, "ROAD ROLLER DA! A steamroller drops from the sky onto the target, then a Stand barrage pounds it into the ground.", "Crush damage", 200f, "Crush radius (m)", 4f),
            A("Killer Queen - Bomb", JO, AbAim.Target, "Touches the target and turns it into a bomb: it blows up from the inside when the fuse runs out, or when it's hit again.", "Blast damage", 120f, "Blast radius (m)", 3f, "Fuse (s)", 4f),
            A("Bites the Dust", JO, AbAim.Self, "*click* Time rewinds: its team goes back to where it was a few seconds ago, with the health it had then.", null, 0f, "Radius (m)", 30f, "Rewind (s)", 4f),
            A("Emerald Splash", JO, AbAim.Target, "Hierophant Green fires a storm of glowing emeralds.", "Damage per gem", 12f, "Range (m)", 20f, "Net lasts (s)", 3f, "Gems", 20),
            A("Crossfire Hurricane", JO, AbAim.Target, "Magician's Red hurls ankhs of fire that burn whatever they hit.", "Damage per ankh", 60f, "Range (m)", 20f, "Burn time (s)", 3f, "Ankhs", 3),
            A("Hamon Overdrive", JO, AbAim.Target, "Sunlight Yellow Overdrive: a rippling barrage of sunlight energy, deadly to the undead.", "Damage", 120f, "Range (m)", 8f),
            A("Silver Chariot Rush", JO, AbAim.Target, "Silver Chariot and its afterimages surround the target in a storm of rapier thrusts.", "Damage per stab", 6f, "Range (m)", 6f, null, 0f, "Stabs", 30),
            A("Sticky Fingers", JO, AbAim.Target, "Zips open the ground, travels inside it, and bursts out under the target with a barrage. Arrivederci.", "Damage", 120f, "Range (m)", 20f),
            A("Made in Heaven", JO, AbAim.Self, "Time accelerates: the whole battle speeds up, and it moves even faster than that.", null, 0f, null, 0f, "Lasts (real s)", 6f),
            A(
                "Gold Experience Requiem",
                JO,
                AbAim.Self,
                "Every attack on it returns to zero: hits never land, attackers are thrown back, and enemies who come close are sent back where they came from.",
                null,
                0f,
                "Ally radius (m)",
                6f,
                "Lasts (s)",
                6f
            ),
        };

        /// <summary>Runs one of this kit's abilities. False if the name isn't ours (engine handles it)</summary>
        public static bool Run(MC_AbilityCtx c, AbAction action)
        {
            // pos and feet are read once, when Run starts. Effects applied on the spot use them,
            // while the closures handed to Domain or Aura read c.Pos again each time they fire, so
            // their pushes and searches follow the caster after it moves.
            Vector3 pos = c.Pos;
            Vector3 feet = c.Feet;
            // Dispatch is by exact name string. A case that breaks early, such as Ascend at stage
            // 3 or Chain Jail with no target, still falls through to the final return true, so the
            // use counts as handled even though nothing happened.
            switch (action.Name)
            {
                case "Ascend (next stage)":
                {
                    // Stage is kept on the caster's MC_UnitPowers host, so it persists between
                    // uses; once it has reached 3, further uses do nothing.
                    MC_UnitPowers host = c.host;
                    if (host.stage >= 3)
                        break;
                    // Incremented before it is read, so the first cast produces stage 1 and picks
                    // the first colour below.
                    host.stage++;
                    int stage = host.stage;
                    Color col = Col(
                        c,
                        stage == 1
                            ? new Color(1f, 0.85f, 0.2f)
                            : stage == 2
                                ? new Color(1f, 0.95f, 0.5f)
                                : new Color(1f, 0.6f, 0.1f)
                    );
                    // One buff under the key "mc_stage" whose values grow with the stage. Worked
                    // values: stage 1 gives 1.15, 0.25, 0.12; stage 2 gives 1.3, 0.5, 0.24; stage
                    // 3 gives 1.45, 0.75, 0.36, the third being capped by Mathf.Min at 0.6, which
                    // stage 3 never reaches. The last argument is the same 99999 used for other
                    // battle-long effects here, and each stage calls Set again on the same key.
                    // The ?. skips the call when For returns null.
                    MC_TimedBuff.For(c.data)?.Set("mc_stage", 1f + 0.15f * stage, 0.25f * stage, Mathf.Min(0.6f, 0.12f * stage), 99999f);
                    // Aura length comes from the entry's duration slot (default 6) with a
                    // one-second floor, so a zero duration still shows a brief aura.
                    MC_AnimeKit.Aura(c, Mathf.Max(1f, c.duration), col, 1f, 0f, 0f, 0f, 0f);
                    MC_Vfx.Lightning(pos + Vector3.up * 20f, feet, col, 0.4f, 0.5f, 14);
                    MC_Banner.Show("STAGE " + stage, col);
                    // Heals a fifth of maximum health for each stage gained; across all three
                    // stages that adds up to 60% of max health.
                    MC_PFx.Heal(c.data, c.data.maxHealth * 0.2f);
                    break;
                }
                case "Switch stance":
                {
                    MC_UnitPowers host = c.host;
                    // Only a stance of exactly 1 flips to 2 (defensive); every other value,
                    // whatever the host held before, becomes 1 (offensive).
                    host.stance = host.stance == 1 ? 2 : 1;
                    bool offensive = host.stance == 1;
                    Color col = offensive ? new Color(1f, 0.3f, 0.2f) : new Color(0.3f, 0.6f, 1f);
                    // Both stances write the same "mc_stance" key with the battle-long 99999
                    // length. Offensive passes 1.2, 0.3, 0; defensive passes 0.85, 0, 0.4.
                    MC_TimedBuff.For(c.data)?.Set("mc_stance", offensive ? 1.2f : 0.85f, offensive ? 0.3f : 0f, offensive ? 0f : 0.4f, 99999f);
                    MC_Vfx.Ring(feet, col, 3f, 60);
                    MC_FloatText.Show(c.data.mainRig.transform, offensive ? "OFFENSIVE STANCE" : "DEFENSIVE STANCE", col);
                    break;
                }
                case "Parry stance":
                {
                    // Reuses an MC_Parry already on the unit or adds one the first time, then
                    // overwrites its fields, so casting again while a window is open restarts the
                    // window with the new damage and colour rather than stacking.
                    MC_Parry parry = c.unit.GetComponent<MC_Parry>() ?? c.unit.gameObject.AddComponent<MC_Parry>();
                    // The window is an absolute time stamp at least 0.2 s ahead even if duration
                    // is zero; with the default 1.5 s it ends 1.5 s after the cast.
                    parry.until = Time.time + Mathf.Max(0.2f, c.duration);
                    parry.damage = c.amount;
                    parry.colour = Col(c, new Color(0.85f, 0.9f, 1f));
                    // The status mark is given the raw duration, not the 0.2 s floor, so with a
                    // zero duration the mark and the parry window differ in length.
                    MC_StatusRunner.Mark(c.data, c.duration, parry.colour);
                    MC_FloatText.Show(c.data.mainRig.transform, "PARRY", parry.colour);
                    break;
                }
                case "Launcher (air combo)":
                    // Longer effects run on R, the shared runner, because a static class cannot
                    // own coroutines itself; each coroutine keeps the ctx and reads c.Pos and
                    // other fields as it goes.
                    R.StartCoroutine(Launcher(c));
                    break;
                case "Hover":
                    // Hover length has a 0.3 s floor; with the default 4 s the caster hovers for 4
                    // s.
                    MC_Hover.For(c.data, Mathf.Max(0.3f, c.duration));
                    MC_Vfx.Ring(feet, Col(c, new Color(0.7f, 0.9f, 1f)), 2f, 40);
                    break;
                case "Sword Rain":
                    R.StartCoroutine(SwordRain(c));
                    break;
                case "Spectral Blades":
                    R.StartCoroutine(SpectralBlades(c));
                    break;
                case "ODM Gear":
                    R.StartCoroutine(Odm(c));
                    break;
                case "Titan Hardening":
                    // The damage reduction percent becomes a 0..1 fraction by clamping amount/100:
                    // 80 gives 0.8 and anything over 100 stays at 1. It goes in the sixth
                    // argument, while the fourth is a fixed 0.8 on every cast.
                    MC_AnimeKit.Aura(
                        c,
                        Mathf.Max(0.5f, c.duration),
                        Col(c, new Color(0.7f, 0.95f, 1f)),
                        0.8f,
                        0f,
                        Mathf.Clamp01(c.amount / 100f),
                        0f,
                        0f
                    );
                    MC_Vfx.Burst(pos, new Color(0.8f, 1f, 1f), 80, 4f, 0.4f, 0.8f, 0.3f, 0.2f);
                    break;
                case "Colossal Steam":
                {
                    // The steam stream is tied to the caster's rig for the raw duration, while the
                    // damage domain below uses a 0.5 s floor.
                    MC_Vfx.Stream(c.data.mainRig.transform, new Color(0.9f, 0.9f, 0.9f), 120f, c.duration, 1.2f, 4f, -0.5f, 1f);
                    // Per-call damage is a quarter of the per-second amount, the same 0.25 that is
                    // passed to Domain below; the default 30 gives 7.5 per call. It is captured
                    // once here and the closure reuses it on every call.
                    float per = c.amount * 0.25f;
                    R.StartCoroutine(
                        MC_AnimeKit.Domain(
                            c,
                            pos,
                            c.radius,
                            Mathf.Max(0.5f, c.duration),
                            Col(c, new Color(1f, 0.5f, 0.3f)),
                            0.25f,
                            delegate(List<DataHandler> inside)
                            {
                                // Each unit the domain reports is hurt for the captured amount and
                                // pushed along its flattened offset from the caster's current
                                // position, scaled by 3.
                                foreach (DataHandler f in inside)
                                    MC_AnimeKit.Hurt(c, f, per, MC_AnimeKit.Flat(f.mainRig.position - c.Pos) * 3f, 0.5f);
                            }
                        )
                    );
                    break;
                }
                case "Godspeed":
                {
                    Color col = Col(c, new Color(0.6f, 0.85f, 1f));
                    MC_StayUpright.For(c.data, c.duration);
                    MC_Vfx.Trail(c.data.mainRig.transform, col, 0.5f, 0.35f, c.duration);
                    // last is captured by the closure below and holds the time of the previous
                    // strike; it starts at 0, so a strike can happen on the first call.
                    float last = 0f;
                    MC_AnimeKit.Aura(
                        c,
                        Mathf.Max(0.5f, c.duration),
                        col,
                        1.6f,
                        0.2f,
                        0f,
                        0f,
                        0f,
                        delegate()
                        {
                            // Limits strikes to one every 0.5 s. last is only updated when a
                            // target is found, so a call with nobody in range does not delay the
                            // next strike.
                            if (Time.time - last < 0.5f)
                                return;
                            // Looks for the nearest enemy within the strike range around the
                            // caster's position at the moment of the call.
                            DataHandler t = MC_PQ.Nearest(c.Pos, c.radius, true, c.Team);
                            if (t != null)
                            {
                                last = Time.time;
                                // Each strike is its own DashThrough at a single target for the
                                // full amount; with the 0.5 s gap, at most about 12 strikes fit in
                                // the default 6 s.
                                R.StartCoroutine(
                                    MC_AnimeKit.DashThrough(
                                        c,
                                        new List<DataHandler>()
                                        {
                                            t,
                                        },
                                        c.amount,
                                        col,
                                        0f,
                                        null
                                    )
                                );
                            }
                        },
                        0.15f
                    );
                    break;
                }
                case "Jajanken - Paper":
                {
                    // Damage and radius are copied into locals that the arrival callback captures.
                    float dmg = c.amount;
                    float rad = c.radius;
                    // The orb starts one forward step ahead of the caster and is given the target
                    // found within 40 m, with the point 20 m straight ahead passed alongside it.
                    // On arrival at point at, Explode uses the captured damage and radius with a
                    // force of 600.
                    R.StartCoroutine(
                        MC_AnimeKit.Fly(
                            c,
                            MC_AnimeKit.Orb(Col(c, new Color(1f, 0.9f, 0.4f)), 0.8f),
                            pos + c.Forward,
                            MC_AnimeKit.Target(c, 40f),
                            pos + c.Forward * 20f,
                            25f,
                            delegate(Vector3 at)
                            {
                                MC_AnimeKit.Explode(c, at, dmg, rad, 600f);
                            }
                        )
                    );
                    break;
                }
                case "Jajanken - Scissors":
                    // The aim comes from a target searched 5 m beyond the slash length, so an
                    // enemy just outside the cut still steers it; the wave length itself is
                    // c.radius (default 10).
                    R.StartCoroutine(
                        MC_AnimeKit.Wave(
                            c,
                            MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f)),
                            c.radius,
                            2.5f,
                            c.amount,
                            26f,
                            Col(c, new Color(1f, 0.9f, 0.4f)),
                            5f,
                            1f,
                            null
                        )
                    );
                    break;
                case "Chain Jail":
                {
                    // Needs a target within the Range slot; with none the case ends without
                    // effect, and Run still returns true.
                    DataHandler t = MC_AnimeKit.Target(c, c.radius);
                    if (t == null)
                        break;
                    Color col = Col(c, new Color(0.8f, 0.8f, 0.9f));
                    // The bind is a timed buff keyed "mc_chainjail" with a 0.3 s floor, while the
                    // chain visual beside it runs for the raw duration.
                    MC_TimedBuff.For(t)?.Set("mc_chainjail", 0.02f, -0.95f, 0f, Mathf.Max(0.3f, c.duration));
                    R.StartCoroutine(Chains(t, col, c.duration));
                    MC_Vfx.Lightning(pos, t.mainRig.position, col, 0.06f, 0.4f, 10, 0.2f);
                    MC_FloatText.Show(t.mainRig.transform, "BOUND", col);
                    break;
                }
                case "Chainsaw Dash":
                {
                    // Bleed time is copied out of the ctx before the dash; each unit the dash hits
                    // gets Burn at 15 for that many seconds plus a dark red burst.
                    float bleed = c.duration;
                    Color col = Col(c, new Color(0.9f, 0.15f, 0.1f));
                    MC_AnimeKit.DashLine(
                        c,
                        MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, 30f)),
                        c.radius,
                        c.amount,
                        col,
                        delegate(DataHandler d)
                        {
                            MC_AnimeKit.Burn(c, d, 15f, bleed);
                            MC_Vfx.Burst(d.mainRig.position, new Color(0.6f, 0f, 0f), 50, 6f, 0.25f, 0.6f, 1f, 0.2f);
                        }
                    );
                    break;
                }
                case "Blood Rush":
                    // The lifesteal percent goes to MC_LifelinkRunner unscaled, with a 0.5 s floor
                    // on the length; the aura beside it uses the same length and colour.
                    MC_LifelinkRunner.Start(c.unit, c.amount, Mathf.Max(0.5f, c.duration), Col(c, new Color(0.8f, 0.05f, 0.1f)));
                    MC_AnimeKit.Aura(c, Mathf.Max(0.5f, c.duration), Col(c, new Color(0.8f, 0.05f, 0.1f)), 1.3f, 0.2f, 0f, 0f, 0f);
                    break;
                case "Psychic Slam":
                // Both names are handed to MC_MobKit.Run with the same ctx and action; no effect
                // is applied here for them.
                case "???%":
                    MC_MobKit.Run(c, action);
                    break;
                case "Arise":
                {
                    Color col = Col(c, new Color(0.35f, 0.2f, 0.85f));
                    MC_Banner.Show("ARISE", col);
                    MC_Vfx.Ring(feet, col, c.radius, 120);
                    // raised counts successful revivals and is capped by the Shadows slot; a count
                    // of 0 raises nobody.
                    int raised = 0;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        // Only dead units of another team that still have a unit and rig qualify.
                        // Once the cap is met every remaining unit is skipped, but the loop still
                        // walks the whole list.
                        if (raised >= c.count || d == null || !d.Dead || d.team == c.Team || d.unit == null || d.mainRig == null)
                            continue;
                        // Distance is measured in 3D from the cast point, so height difference
                        // counts against the radius.
                        if ((d.mainRig.position - pos).magnitude > c.radius)
                            continue;
                        // The health fraction is the amount clamped to 1..100 and divided by 100,
                        // so the default 60 revives at 0.6. A failed revival does not use up a
                        // slot.
                        if (!MC_BodySnapshot.ReviveInPlace(d.unit, c.Team, Mathf.Clamp(c.amount, 1f, 100f) / 100f))
                            continue;
                        raised++;
                        // The shadow stream and glowing eyes are given 99999 s, so they stay on
                        // the raised unit for the rest of the battle.
                        MC_Vfx.Stream(d.mainRig.transform, new Color(0.1f, 0.05f, 0.2f), 30f, 99999f, 0.4f, 1f, -0.3f, 0.4f);
                        MC_Vfx.GlowEyes(d.unit, col, 99999f);
                        MC_FxRework.Arise(d.mainRig.position, col);
                        MC_Vfx.Burst(d.mainRig.position, col, 50, 4f, 0.4f, 0.8f, -0.3f, 0.2f);
                    }
                    break;
                }
                case "Shadow Exchange":
                {
                    // Picks the unit farthest from the caster among those Near returns within 40
                    // m, ignoring the caster itself; farthest starts at 0, so any unit at a
                    // positive distance can win.
                    DataHandler far = null;
                    float farthest = 0f;
                    foreach (DataHandler d in MC_AbilityKit.Near(c, pos, 40f, true))
                    {
                        float dist = (d.mainRig.position - pos).magnitude;
                        if (d != c.data && dist > farthest)
                        {
                            farthest = dist;
                            far = d;
                        }
                    }
                    if (far == null)
                        break;
                    // The landing spot is 1.2 m in front of that unit along its flattened facing.
                    Vector3 spot = far.mainRig.position + MC_AnimeKit.Flat(far.mainRig.transform.forward) * 1.2f;
                    MC_Vfx.Burst(pos, new Color(0.1f, 0.05f, 0.2f), 60, 4f, 0.5f, 0.6f, 0.3f, 0.2f);
                    // Teleport takes a displacement, so the offset from the current position to
                    // the spot is passed; the burst before it marks the place left behind, and the
                    // blast after it is centred on the arrival spot with force 700.
                    MC_UnitOps.Teleport(c.data, spot - pos);
                    MC_AnimeKit.Explode(c, spot, c.amount, c.radius, 700f);
                    break;
                }
                case "Fire Jet Dash":
                {
                    // Same pattern as the chainsaw dash, but with Burn at 20 for the Burn time
                    // slot and a trail fixed at 0.6 s.
                    float burn = c.duration;
                    Color col = Col(c, new Color(1f, 0.45f, 0.1f));
                    MC_Vfx.Trail(c.data.mainRig.transform, col, 0.8f, 0.5f, 0.6f);
                    MC_AnimeKit.DashLine(
                        c,
                        MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, 30f)),
                        c.radius,
                        c.amount,
                        col,
                        delegate(DataHandler d)
                        {
                            MC_AnimeKit.Burn(c, d, 20f, burn);
                        }
                    );
                    break;
                }
                case "Sun Breathing - Thirteenth Form":
                    R.StartCoroutine(SunForms(c));
                    break;
                case "Moon Breathing":
                {
                    Color col = Col(c, new Color(0.6f, 0.3f, 1f));
                    Vector3 dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f));
                    // The moon count is clamped to 1..12.
                    int n = Mathf.Clamp(c.count, 1, 12);
                    for (int i = 0; i < n; i++)
                    {
                        // the moons fan out across 70 degrees
                        float angle = n == 1 ? 0f : Mathf.Lerp(-35f, 35f, (float)i / (n - 1));
                        // Angles spread evenly from -35 to 35 degrees: with 5 moons they are -35,
                        // -17.5, 0, 17.5 and 35. A single moon goes straight along the aim, since
                        // n - 1 would be zero. Each moon starts its own Wave with the full damage
                        // amount.
                        R.StartCoroutine(
                            MC_AnimeKit.Wave(
                                c,
                                Quaternion.AngleAxis(angle, Vector3.up) * dir,
                                c.radius,
                                2f,
                                c.amount,
                                20f,
                                col,
                                3f,
                                1f,
                                null
                            )
                        );
                    }
                    break;
                }
                case "Ultra Instinct":
                {
                    Color col = Col(c, new Color(0.85f, 0.9f, 1f));
                    // Writes the dodge bonus and its expiry straight onto the host, so a second
                    // cast overwrites both rather than adding to them.
                    c.host.dodgeBonus = c.amount;
                    c.host.dodgeBonusUntil = Time.time + c.duration;
                    MC_AnimeKit.Aura(c, Mathf.Max(0.5f, c.duration), col, 1.3f, 0.3f, 0f, 0f, 0f);
                    MC_Banner.Show("ULTRA INSTINCT", col);
                    break;
                }
                case "Fusion":
                    R.StartCoroutine(Fusion(c));
                    break;
                case "King Crimson":
                {
                    // The target search reaches 30 m regardless of the Radius slot, which only
                    // sets how far the freeze reaches.
                    DataHandler t = MC_AnimeKit.Target(c, 30f);
                    Color col = Col(c, new Color(0.9f, 0.1f, 0.2f));
                    MC_Banner.Show("TIME ERASED", col);
                    // Every enemy within Radius gets the "mc_kc" buff for the erase time, floored
                    // at 0.2 s, whether or not a target was found.
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, pos, c.radius))
                        MC_TimedBuff.For(f)?.Set("mc_kc", 0.02f, -0.95f, 0f, Mathf.Max(0.2f, c.duration));
                    if (t != null)
                    {
                        // appears behind the target
                        Vector3 spot = t.mainRig.position + MC_AnimeKit.Flat(t.mainRig.transform.forward) * -1.3f;
                        // The spot is 1.3 m behind the target, opposite its facing. The caster is
                        // moved there by displacement, then the hit pushes the target away from
                        // that spot at 6x, with 2 in the last argument.
                        MC_UnitOps.Teleport(c.data, spot - pos);
                        MC_AnimeKit.Hurt(c, t, c.amount, MC_AnimeKit.Flat(t.mainRig.position - spot) * 6f, 2f);
                        MC_Vfx.Burst(t.mainRig.position, col, 60, 7f, 0.35f, 0.6f, 0.3f, 0.2f);
                    }
                    // pos was read before the teleport, so the flash marks where the caster stood,
                    // not where it landed.
                    MC_Vfx.Flash(pos, col, 15f, 6f, 0.4f);
                    break;
                }
                case "Summon Stand":
                    R.StartCoroutine(Stand(c));
                    break;
                case "Mjolnir Throw":
                    R.StartCoroutine(Mjolnir(c));
                    break;
                case "Hulk Smash":
                    R.StartCoroutine(HulkSmash(c));
                    break;
                case "Heat Vision":
                    // The aim target is searched 10 m beyond the beam length, and the beam time
                    // has a 0.2 s floor.
                    R.StartCoroutine(
                        MC_AnimeKit.Beam(
                            c,
                            MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 10f)),
                            c.radius,
                            0.35f,
                            c.amount,
                            0.2f,
                            Mathf.Max(0.2f, c.duration),
                            Col(c, new Color(1f, 0.1f, 0.05f)),
                            6f,
                            null
                        )
                    );
                    break;
                case "Bullet Time":
                {
                    Color col = Col(c, new Color(0.6f, 0.75f, 1f));
                    MC_Banner.Show("BULLET TIME", col);
                    // Slow is clamped to 0..98 percent, so the first buff value 1 - slow never
                    // drops below 0.02. The default 85 gives 0.15 and -0.85.
                    float slow = Mathf.Clamp(c.amount, 0f, 98f) / 100f;
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, pos, c.radius))
                    {
                        MC_TimedBuff.For(f)?.Set("mc_bullettime", 1f - slow, -slow, 0f, Mathf.Max(0.3f, c.duration));
                        MC_StatusRunner.Mark(f, c.duration, col);
                    }
                    // The caster's own upright, trail and aura effects use the raw or lightly
                    // floored duration, independent of how many enemies were caught.
                    MC_StayUpright.For(c.data, c.duration);
                    MC_Vfx.Trail(c.data.mainRig.transform, col, 0.4f, 0.4f, c.duration);
                    MC_AnimeKit.Aura(c, Mathf.Max(0.3f, c.duration), col, 1.6f, 0.4f, 0f, 0f, 0f);
                    break;
                }
                case "Transformation (timed form)":
                    R.StartCoroutine(TimedForm(c));
                    break;
                case "Coffin of the Iron Mountain":
                {
                    float burn = c.amount;
                    R.StartCoroutine(
                        MC_AnimeKit.Domain(
                            c,
                            pos,
                            c.radius,
                            Mathf.Max(0.5f, c.duration),
                            Col(c, new Color(1f, 0.45f, 0.1f)),
                            0.5f,
                            delegate(List<DataHandler> inside)
                            {
                                foreach (DataHandler f in inside)
                                {
                                    MC_AnimeKit.Burn(c, f, burn, 1.2f);
                                    MC_FxPlus.Streaks(f.mainRig.position, new Color(1f, 0.5f, 0.1f), 6, 4f, 0.4f, 0.1f, -0.3f);
                                }
                            }
                        )
                    );
                    break;
                }
                case "Self-Embodiment of Perfection":
                {
                    float dps = c.amount;
                    R.StartCoroutine(
                        MC_AnimeKit.Domain(
                            c,
                            pos,
                            c.radius,
                            Mathf.Max(0.5f, c.duration),
                            Col(c, new Color(0.7f, 0.6f, 1f)),
                            0.5f,
                            delegate(List<DataHandler> inside)
                            {
                                foreach (DataHandler f in inside)
                                {
                                    MC_AnimeKit.Hurt(c, f, dps * 0.5f, Vector3.zero, 0f);
                                    MC_TimedBuff.For(f)?.Set("mc_soul", 0.5f, -0.3f, 0f, 0.6f);
                                    MC_FxPlus.Glow(f.mainRig.position, new Color(0.75f, 0.65f, 1f), 1.5f, 0.3f, false);
                                }
                            }
                        )
                    );
                    break;
                }
                case "Copy Technique":
                    CopyTechnique(c);
                    break;
                case "Grab and Throw":
                    R.StartCoroutine(GrabThrow(c));
                    break;
                case "Ground Slam Waves":
                    R.StartCoroutine(SlamWaves(c));
                    break;
                case "Mahoraga's Wheel":
                {
                    Color col = new Color(1f, 0.82f, 0.35f);
                    // MC_Adaptation.Add gives the unit's wheel component. tempUntil only ever
                    // moves later, so recasting extends the fast-adapt period but never shortens
                    // it, and it lasts at least 1 s.
                    MC_Adaptation wheel = MC_Adaptation.Add(c.unit);
                    wheel.tempUntil = Mathf.Max(wheel.tempUntil, Time.time + Mathf.Max(1f, c.duration));
                    // Turn speed has a floor of 1, and the default entry gives 3; TurnAll(6) is
                    // then called once on every cast.
                    wheel.tempSpeed = Mathf.Max(1f, c.amount);
                    wheel.TurnAll(6f);
                    MC_Banner.Show("EIGHT-HANDLED WHEEL", col);
                    MC_Vfx.Ring(feet, col, 3f, 80);
                    MC_Vfx.Flash(pos + Vector3.up, col, 10f, 5f, 0.4f);
                    MC_Vfx.Burst(pos + Vector3.up, col, 60, 5f, 0.3f, 0.6f, 0f, 0.6f);
                    break;
                }
                case "Black Flash Chain":
                    R.StartCoroutine(BlackFlashChain(c));
                    break;
                case "World-Cutting Slash":
                    R.StartCoroutine(WorldSlash(c));
                    break;
                case "Domain Amplification":
                {
                    Color col = Col(c, new Color(0.6f, 0.85f, 1f));
                    // The blocked fraction is the amount clamped to 0..100 over 100 (80 gives
                    // 0.8). The same 0.5 s floored length goes to the amplify hook, the domain
                    // protection and the look.
                    MC_CombatHooks.Amplify(c.unit, Mathf.Clamp(c.amount, 0f, 100f) / 100f, Mathf.Max(0.5f, c.duration));
                    MC_DomainRules.Protect(c.data, Mathf.Max(0.5f, c.duration), "DOMAIN AMPLIFICATION");
                    MC_FormLook.Begin(
                        c.data,
                        c.bp,
                        MC_FormLook.Simple(new Color(0.7f, 0.9f, 1f), false, 0.8f),
                        Mathf.Max(0.5f, c.duration)
                    );
                    // BreakNear returns how many domains it broke within Radius of the cast point,
                    // and the floating text reads DOMAIN BROKEN only when that count is above
                    // zero.
                    int broken = MC_DomainClash.BreakNear(c.Team, pos, c.radius);
                    MC_FloatText.Show(c.data.mainRig.transform, broken > 0 ? "DOMAIN BROKEN" : "DOMAIN AMPLIFICATION", col);
                    MC_Vfx.Stream(c.data.mainRig.transform, col, 50f, c.duration, 0.2f, 0.6f, 0f, 0.6f);
                    MC_Vfx.Ring(feet, col, c.radius, 90);
                    MC_Vfx.Flash(pos, col, c.radius, 4f, 0.3f);
                    break;
                }
                case "Consecutive Normal Punches":
                    R.StartCoroutine(NormalPunches(c));
                    break;
                case "Serious Table Flip":
                    R.StartCoroutine(TableFlip(c));
                    break;
                case "Kirin":
                    R.StartCoroutine(Kirin(c));
                    break;
                case "Truth-Seeking Orbs":
                    R.StartCoroutine(TruthOrbs(c));
                    break;
                case "Web Shot":
                {
                    DataHandler t = MC_AnimeKit.Target(c, c.radius);
                    if (t == null)
                        break;
                    Color web = new Color(0.95f, 0.95f, 0.95f);
                    // The web bolt runs from 0.3 m above the caster to the target's rig.
                    MC_PFx.Bolt(pos + Vector3.up * 0.3f, t.mainRig.position, web, 0.05f, 0.35f);
                    // Sticking is a "mc_webbed" buff with a 0.3 s floor, and the ground disc is
                    // destroyed after the same floored time.
                    MC_TimedBuff.For(t)?.Set("mc_webbed", 0.05f, -0.7f, 0f, Mathf.Max(0.3f, c.duration));
                    MC_StatusRunner.Mark(t, c.duration, web);
                    MeshRenderer disc = MC_PFx.NewDisc("MC_Web", new Color(1f, 1f, 1f, 0.6f));
                    MC_PFx.SetDisc(disc, MC_PFx.Ground(t.mainRig.position) + Vector3.up * 0.03f, 1f, new Color(1f, 1f, 1f, 0.6f));
                    UnityEngine.Object.Destroy(disc.gameObject, Mathf.Max(0.3f, c.duration));
                    // Chains are drawn for at most one second even when the web lasts longer.
                    R.StartCoroutine(Chains(t, web, Mathf.Min(1f, c.duration)));
                    MC_FloatText.Show(t.mainRig.transform, "WEBBED", web);
                    break;
                }
                case "Web Zip":
                    R.StartCoroutine(WebZip(c));
                    break;
                case "Sling Ring Portal":
                    R.StartCoroutine(SlingRing(c));
                    break;
                case "Mirror Dimension":
                {
                    Color col = Col(c, new Color(1f, 0.6f, 0.2f));
                    // Slow is clamped to 0..95 percent and the second buff value is scaled by 0.6,
                    // so the default 60 gives 0.4 and -0.36.
                    float slow = Mathf.Clamp(c.amount, 0f, 95f) / 100f;
                    MC_Banner.Show("MIRROR DIMENSION", col);
                    MC_CombatHud.Tint(col, c.duration);
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, pos, c.radius))
                    {
                        MC_TimedBuff.For(f)?.Set("mc_mirror", 1f - slow, -slow * 0.6f, 0f, Mathf.Max(0.3f, c.duration));
                        MC_StatusRunner.Mark(f, c.duration, col);
                    }
                    // The rings are centred on the feet at cast time and stay there for the whole
                    // duration, even if the caster moves or dies.
                    R.StartCoroutine(Kaleidoscope(feet, c.radius, c.duration, col));
                    break;
                }
                case "Force Push":
                {
                    Color col = Col(c, new Color(0.75f, 0.85f, 1f));
                    // The cone aims at a target searched 5 m past its reach, with 70 in the
                    // argument after the reach and no hit callback; the ground ring is drawn at
                    // 60% of the reach.
                    MC_AnimeKit.Cone(
                        c,
                        MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f)),
                        c.radius,
                        70f,
                        c.amount,
                        20f,
                        5f,
                        col,
                        null,
                        0
                    );
                    MC_Vfx.Ring(feet, col, c.radius * 0.6f, 50);
                    break;
                }
                case "Force Choke":
                    R.StartCoroutine(ForceChoke(c));
                    break;
                case "Force Lightning":
                    R.StartCoroutine(ForceLightning(c));
                    break;
                case "Lightsaber Throw":
                    R.StartCoroutine(SaberThrow(c));
                    break;
                case "Earthbending Pillar":
                    R.StartCoroutine(Pillar(c));
                    break;
                case "Firebending Blast":
                {
                    float burn = c.duration;
                    Color col = Col(c, new Color(1f, 0.4f, 0.05f));
                    // Built like the push cone, but with 45 in place of 70, and every unit hit
                    // gets Burn at 15 for the captured burn time.
                    MC_AnimeKit.Cone(
                        c,
                        MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f)),
                        c.radius,
                        45f,
                        c.amount,
                        6f,
                        2f,
                        col,
                        delegate(DataHandler d)
                        {
                            MC_AnimeKit.Burn(c, d, 15f, burn);
                        },
                        0
                    );
                    MC_Vfx.Burst(pos + c.Forward, new Color(1f, 0.8f, 0.2f), 80, c.radius * 2f, 0.5f, 0.5f, -0.3f, 0.3f);
                    break;
                }
                case "Waterbending Whip":
                {
                    Color col = Col(c, new Color(0.3f, 0.6f, 1f));
                    R.StartCoroutine(
                        MC_AnimeKit.Wave(
                            c,
                            MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f)),
                            c.radius,
                            1.6f,
                            c.amount,
                            22f,
                            col,
                            8f,
                            2f,
                            delegate(DataHandler d)
                            {
                                // Every unit the whip hits gets a fixed 3 s "mc_soaked" buff,
                                // whatever the entry's settings.
                                MC_TimedBuff.For(d)?.Set("mc_soaked", 0.6f, -0.2f, 0f, 3f);
                            }
                        )
                    );
                    MC_Vfx.Burst(pos + c.Forward, col, 60, 6f, 0.25f, 0.6f, 1f, 0.4f);
                    break;
                }
                case "Airbending Tornado":
                    R.StartCoroutine(Tornado(c));
                    break;
                case "Avatar State":
                    R.StartCoroutine(AvatarState(c));
                    break;
                case "Shadow Clones (with abilities)":
                    ShadowClones(c);
                    break;
                case "Reflect Barrier":
                    R.StartCoroutine(ReflectBarrier(c));
                    break;
                case "Step Back in Time":
                {
                    Color col = Col(c, new Color(0.4f, 0.8f, 1f));
                    Vector3 back;
                    // Rewind asks the host for the position it held c.duration seconds ago; if it
                    // returns false, the case ends with nothing drawn.
                    if (!c.host.Rewind(c.duration, out back))
                        break;
                    Vector3 now = c.Pos;
                    MC_Vfx.Burst(now, col, 40, 3f, 0.3f, 0.6f, 0f, 0.5f);
                    MC_Vfx.Lightning(now, back, col, 0.1f, 0.5f, 12, 0.6f);
                    // Moves by the displacement from the current position to the recorded one,
                    // then clears the caster's debuffs.
                    MC_UnitOps.Teleport(c.data, back - now);
                    MC_TimedBuff.For(c.data)?.ClearDebuffs();
                    MC_Vfx.Ring(MC_PFx.Ground(back), col, 2.5f, 60);
                    MC_Vfx.Flash(back, col, 8f, 4f, 0.3f);
                    MC_FloatText.Show(c.data.mainRig.transform, "REWIND", col);
                    break;
                }
                case "Mark Target":
                {
                    DataHandler t = MC_AnimeKit.Target(c, c.radius);
                    if (t == null || t.unit == null)
                        break;
                    Color col = Col(c, new Color(1f, 0.15f, 0.15f));
                    // The bonus becomes a multiplier of 1 plus the amount over 100, with negative
                    // amounts treated as 0, so the default 50 gives 1.5. The length has a 0.5 s
                    // floor, while the ring above the target uses the raw duration.
                    MC_CombatHooks.Mark(t.unit, c.unit, 1f + Mathf.Max(0f, c.amount) / 100f, Mathf.Max(0.5f, c.duration));
                    R.StartCoroutine(MarkVisual(t, col, c.duration));
                    MC_FloatText.Show(t.mainRig.transform, "MARKED", col);
                    break;
                }
                case "Life Link":
                {
                    Color col = Col(c, new Color(0.4f, 1f, 0.6f));
                    // Candidates come from Near within Radius. The caster is removed and the rest
                    // are sorted by squared distance, which gives the same order as distance
                    // without a square root.
                    List<DataHandler> allies = MC_AbilityKit.Near(c, c.Pos, c.radius, true);
                    allies.Remove(c.data);
                    // nearest allies first
                    allies.Sort(
                        (x, y) =>
                            (x.mainRig.position - c.Pos).sqrMagnitude.CompareTo(
                                (y.mainRig.position - c.Pos).sqrMagnitude
                            )
                    );
                    int linked = 0;
                    foreach (DataHandler ally in allies)
                    {
                        // The cap is max(1, count), so an Allies setting of 0 still links one ally
                        // when one is near.
                        if (linked >= Mathf.Max(1, c.count))
                            break;
                        if (ally.unit == null)
                            break;
                        linked++;
                        // Each link gets the shared fraction (amount clamped 0..100, over 100) and
                        // a 0.5 s floored length, while the beam visual uses the raw duration.
                        MC_CombatHooks.Link(c.unit, ally.unit, Mathf.Clamp(c.amount, 0f, 100f) / 100f, Mathf.Max(0.5f, c.duration));
                        R.StartCoroutine(LinkVisual(c.data, ally, col, c.duration));
                    }
                    MC_FloatText.Show(c.data.mainRig.transform, linked > 0 ? "LIFE LINK" : "NO ALLY TO LINK", col);
                    break;
                }
                default:
                    // Unknown names return false so the caller can pass the ability to another
                    // handler.
                    return false;
            }
            // Every matched case ends here, including those that broke out early.
            return true;
        }

        #region methods

        /// <summary>
        /// Builds one catalog record, with optional slot pairs defaulting to a null label and a
        /// zero value. The use mode is derived from the aim: Target and Ground abilities get
        /// AbUse.BothMods and Self abilities get AbUse.SelfOnly, so no entry here picks its use
        /// mode directly.
        /// </summary>
        private static AbAction A(
            string name,
            string cat,
            AbAim aim,
            string desc,
            string amountLabel = null,
            float amount = 0f,
            string radiusLabel = null,
            float radius = 0f,
            string durationLabel = null,
            float duration = 0f,
            string countLabel = null,
            int count = 0
        )
        {
            return MC_AbilityCatalog.Make(
                name,
                cat,
                aim,
                desc,
                aim == AbAim.Target || aim == AbAim.Ground ? AbUse.BothMods : AbUse.SelfOnly,
                amountLabel,
                amount,
                radiusLabel,
                radius,
                durationLabel,
                duration,
                countLabel,
                count
            );
        }

        /// <summary>
        /// Returns MC_AbilityKit.Runner, read afresh on each access. Every coroutine in this class
        /// that is not started on a host goes through it.
        /// </summary>
        private static MC_KitRunner R
        {
            get
            {
                return MC_AbilityKit.Runner;
            }
        }

        /// <summary>
        /// Passes the ctx and the ability's default colour to MC_AnimeKit.Col. Most abilities call
        /// it with their own default, though a few cases use fixed colours instead.
        /// </summary>
        private static Color Col(MC_AbilityCtx c, Color def)
        {
            return MC_AnimeKit.Col(c, def);
        }

#endregion
        #region abilities

        // summon a few real copies you can command. they never get copies of their own
        private static void ShadowClones(MC_AbilityCtx c)
        {
            // Before spawning, the clone count is clamped to 1..8 and the health percent to
            // 1..100, and true is passed as the last argument.
            Color smoke = new Color(0.85f, 0.85f, 0.85f);
            List<GameObject> made = MC_UnitOps.SpawnUnits(
                c.bp,
                Mathf.Clamp(c.count, 1, 8),
                c.Pos,
                c.Forward,
                c.Team,
                Mathf.Clamp(c.amount, 1f, 100f),
                true
            );
            foreach (GameObject go in made)
            {
                // Each clone gets an MC_IsClone stamp whose expiry is at least 1 s ahead.
                go.AddComponent<MC_IsClone>().until = Time.time + Mathf.Max(1f, c.duration);
                Unit u = go.GetComponent<Unit>();
                if (u != null && u.data != null && u.data.mainRig != null)
                    MC_Vfx.Burst(u.data.mainRig.position, smoke, 40, 3f, 0.6f, 0.8f, -0.2f, 0.6f);
            }
            MC_Vfx.Burst(c.Pos, smoke, 50, 3f, 0.6f, 0.8f, -0.2f, 0.8f);
            // The text shows made.Count, the number of units SpawnUnits returned.
            MC_FloatText.Show(c.data.mainRig.transform, "SHADOW CLONES x" + made.Count, Col(c, new Color(1f, 0.6f, 0.2f)));
        }

        // enemy shots that reach the barrier turn around and fly back at whoever fired them
        private static IEnumerator ReflectBarrier(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.6f, 0.9f, 1f));
            // Lasts at least 0.3 s and stops early if the caster dies; either way, both rings are
            // destroyed after the loop.
            float end = Time.time + Mathf.Max(0.3f, c.duration);
            LineRenderer ring = MC_PFx.NewLine("MC_Reflect", col, 0.1f, 48, true);
            LineRenderer ring2 = MC_PFx.NewLine("MC_Reflect", col, 0.06f, 48, true);
            // Ids of shots this barrier has already reversed. A shot is turned only once, so it
            // cannot flip back and forth while it stays inside the radius.
            HashSet<int> turned = new HashSet<int>();
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 at = c.Pos;
                // Both rings follow the caster each frame and turn at 90 degrees per second in
                // opposite directions; the second sits half a radius up at 85% of the radius.
                MC_PFx.SetRing(ring, at, c.radius, Time.time * 90f);
                MC_PFx.SetRing(ring2, at + Vector3.up * c.radius * 0.5f, c.radius * 0.85f, -Time.time * 90f);
                foreach (MC_Shot sh in MC_SceneCache.AllShots())
                {
                    // Skips dead shots, shots already turned and shots with no Holder.
                    if (!sh.Alive || turned.Contains(sh.Id) || sh.Holder == null)
                        continue;
                    if (sh.IsFriendly(c.Team))
                        continue; // leaves its own team's shots alone
                    // A shot counts as reaching the barrier when its centre is within radius plus
                    // its size: with radius 4 and size 0.5 it turns at 4.5 m.
                    if ((sh.position - at).magnitude > c.radius + sh.Size)
                        continue;
                    turned.Add(sh.Id);
                    Unit shooter = sh.Shooter;
                    // Aims back at the shooter's rig if one exists, otherwise at a point 30 m back
                    // along the direction the shot came from.
                    Vector3 back =
                        shooter != null && shooter.data != null && shooter.data.mainRig != null
                            ? shooter.data.mainRig.position
                            : sh.position - sh.velocity.normalized * 30f;
                    sh.Aim(back, sh.ReturnSpeed());
                    // SetOwner moves the shot to the barrier's team, so the IsFriendly test above
                    // now applies to it from this side.
                    sh.SetOwner(c.Team, null);
                    ProjectileHit ph = sh.gameObject.GetComponent<ProjectileHit>();
                    if (ph != null)
                        MC_PFx.ClearUnitsHit(ph);
                    MC_Vfx.Burst(sh.position, col, 12, 4f, 0.15f, 0.3f, 0, 0.1f);
                    MC_PFx.Note("reflected");
                }
                yield return null;
            }
            UnityEngine.Object.Destroy(ring.gameObject);
            UnityEngine.Object.Destroy(ring2.gameObject);
        }

        private static IEnumerator MarkVisual(DataHandler t, Color col, float seconds)
        {
            // A four-point line loop 0.9 m above the head, or above the main rig if there is no
            // head, spinning at 180 degrees per second; it stops when time ends or the target
            // dies.
            LineRenderer lr = MC_PFx.NewLine("MC_Mark", col, 0.06f, 4, true);
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                Transform at = t.head != null ? t.head : t.mainRig.transform;
                MC_PFx.SetRing(lr, at.position + Vector3.up * 0.9f, 0.3f, Time.time * 180f);
                yield return null;
            }
            UnityEngine.Object.Destroy(lr.gameObject);
        }

        private static IEnumerator LinkVisual(DataHandler a, DataHandler b, Color col, float seconds)
        {
            // A two-point line between the two rigs, redrawn every frame; it ends when time runs
            // out or either unit dies.
            LineRenderer lr = MC_Vfx.Line("MC_LifeLink", new Color(col.r, col.g, col.b, 0.6f), 0.05f, 2);
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(a) && MC_PFx.Alive(b))
            {
                lr.SetPosition(0, a.mainRig.position);
                lr.SetPosition(1, b.mainRig.position);
                yield return null;
            }
            UnityEngine.Object.Destroy(lr.gameObject);
        }

        // a powered-up form for a while: new glow colour, bigger, stronger and faster, then tired
        private static IEnumerator TimedForm(MC_AbilityCtx c)
        {
            // Length is floored at 1 s. Power and grow come from the amount and radius slots as
            // fractions, so the defaults 60 and 25 give 0.6 and 0.25.
            float seconds = Mathf.Max(1f, c.duration);
            float power = Mathf.Max(0f, c.amount) / 100f;
            float grow = Mathf.Max(0f, c.radius) / 100f;
            Color colour = Col(c, new Color(1f, 0.85f, 0.2f));
            // marks the form as active until it ends
            c.host.formUntil = Time.time + seconds;
            MC_Banner.Show("TRANSFORM", colour);
            MC_Vfx.Lightning(c.Pos + Vector3.up * 25f, c.Feet, colour, 0.35f, 0.5f, 14);
            MC_Vfx.Flash(c.Pos, colour, 12f, 6f, 0.4f);
            MC_Vfx.Burst(c.Pos, colour, 120, 8f, 0.4f, 0.8f, -0.2f, 0.6f);
            MC_CamShake.Shake(0.2f, 0.4f);
            MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(colour, true, 1f), seconds);
            // Grows only if the growth is over 1% and the host is not already giant, so no second
            // Giant coroutine is started. A growth of 0.25 gives scale factor 1.25 for the form's
            // length.
            if (grow > 0.01f && !c.host.giant)
                c.host.StartCoroutine(c.host.Giant(1f + grow, seconds));
            // With power 0.6 the aura values are 1.24, 0.36 and min(0.5, 0.18) = 0.18.
            MC_AnimeKit.Aura(c, seconds, colour, 1f + power * 0.4f, power * 0.6f, Mathf.Min(0.5f, power * 0.3f), 0f, 0f);
            float end = Time.time + seconds;
            // Polls every 0.25 s, so the end can come up to a quarter second late, and stops at
            // once if the unit dies.
            while (Time.time < end && MC_PFx.Alive(c.data))
                yield return new WaitForSeconds(0.25f);
            // Cleared even after death, so the form no longer counts as active.
            c.host.formUntil = 0f;
            // Tiredness uses the count slot as whole seconds; a count of 0 skips it, and a dead
            // unit is not made tired.
            if (MC_PFx.Alive(c.data) && c.count > 0)
            {
                MC_TimedBuff.For(c.data)?.Set("mc_tired", 0.6f, -0.4f, 0f, c.count);
                MC_FloatText.Show(c.data.mainRig.transform, "EXHAUSTED", new Color(0.7f, 0.7f, 0.7f));
                MC_Vfx.Burst(c.Pos, new Color(0.5f, 0.5f, 0.5f), 30, 1.5f, 0.4f, 1f, -0.3f, 0.4f);
            }
        }

        /// <summary>
        /// Finds a recent slot use by a nearby enemy and fires that same slot from the caster a
        /// moment later.
        /// </summary>
        private static void CopyTechnique(MC_AbilityCtx c)
        {
            MC_UnitPowers from = null;
            // newest use first; Copy Technique itself can't be copied
            int usedSlot = 0;
            // Walks SlotUses from the end; the first use that passes every filter wins and the
            // loop stops.
            for (int i = MC_UnitPowers.SlotUses.Count - 1; i >= 0; i--)
            {
                KeyValuePair<MC_UnitPowers, int> use = MC_UnitPowers.SlotUses[i];
                MC_UnitPowers up = use.Key;
                // Skips null entries, the caster's own uses and units without data or a rig.
                if (up == null || up == c.host || up.Data == null || up.Data.mainRig == null)
                    continue;
                // Only enemies with a blueprint can be copied, because the slot's action is read
                // from that blueprint.
                if (up.Data.team == c.Team || up.Blueprint == null)
                    continue;
                float at;
                // Age is checked through SlotUseTimes, which is keyed by unit, so the time tested
                // is the one stored for that unit rather than for this particular use; units
                // missing from the map pass. Anything over 30 s old is skipped.
                if (MC_UnitPowers.SlotUseTimes.TryGetValue(up, out at) && Time.time - at > 30f)
                    continue;
                // The enemy must be within the Watch range slot (default 25 m) of the caster at
                // this moment.
                if ((up.Data.mainRig.position - c.Pos).magnitude > c.radius)
                    continue;
                // The key passed to MC_UnitPowerStore.I is built as "ab" + slot + ".action" (for
                // slot 2, "ab2.action"), and the result is looked up in the catalog.
                AbAction theirs = MC_AbilityCatalog.Action(
                    MC_UnitPowerStore.I(up.Blueprint, "ab" + use.Value + ".action")
                );
                // Refusing Copy Technique itself means the caster never fires another copier's
                // copy.
                if (theirs.Name == "Copy Technique")
                    continue;
                from = up;
                usedSlot = use.Value;
                break;
            }
            Color eye = new Color(0.9f, 0.1f, 0.1f);
            if (from == null)
            {
                MC_FloatText.Show(c.data.mainRig.transform, "NOTHING TO COPY", Color.grey);
                return;
            }
            // The chosen slot's action is looked up a second time for the floating text.
            AbAction copied = MC_AbilityCatalog.Action(
                MC_UnitPowerStore.I(from.Blueprint, "ab" + usedSlot + ".action")
            );
            MC_FloatText.Show(c.data.mainRig.transform, "COPIED: " + copied.Name.ToUpperInvariant(), eye);
            MC_Vfx.GlowEyes(c.unit, eye, 1.5f);
            MC_Vfx.Lightning(from.Data.mainRig.position, c.Pos, eye, 0.04f, 0.3f, 8, 0.3f);
            // The copy fires on the host after a delay. Power is amount/100 with a 0.1 floor, so
            // the default 100 fires at 1.0 and an amount of 5 still fires at 0.1.
            c.host.StartCoroutine(
                CopyLater(c.host, from.Blueprint, usedSlot, Mathf.Max(0.1f, c.amount / 100f))
            );
        }

        private static IEnumerator CopyLater(
            MC_UnitPowers host,
            UnitBlueprint from,
            int slot,
            float power
        )
        {
            // After 0.35 s the host and its unit are checked again, since either may be gone by
            // then. Fire then runs the enemy's slot number with the enemy's blueprint passed as
            // the last argument.
            yield return new WaitForSeconds(0.35f);
            if (host != null && MC_PFx.Alive(host.Data))
                MC_AbilityKit.Fire(host, slot, false, power, from);
        }

        // grabs the closest enemy, holds it overhead, then throws it into the biggest group of enemies
        private static IEnumerator GrabThrow(MC_AbilityCtx c)
        {
            // Grab reach is the Radius slot plus 1 m (4 m by default); with no target or no rig
            // list the routine ends silently.
            DataHandler t = MC_PQ.Nearest(c.Pos, c.radius + 1f, true, c.Team);
            if (t == null || t.allRigs == null)
                yield break;
            Color col = Col(c, new Color(1f, 0.7f, 0.3f));
            MC_FloatText.Show(c.data.mainRig.transform, "GRAB!", col);
            MC_AnimeKit.Root(c, 0.9f);
            MC_StayUpright.For(c.data, 1.2f);
            // Hold height scales with the caster's vertical scale, floored at 0.6, so a caster at
            // scale 2 holds the target 4 m up.
            float size = Mathf.Max(0.6f, c.unit.transform.localScale.y);
            float t0 = Time.time;
            // For 0.6 s, each physics step sets every rigidbody of the target to ten times its
            // offset from the hold point, pulling it there quickly; either unit dying cuts this
            // short.
            while (Time.time < t0 + 0.6f && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                Vector3 hold = c.Pos + Vector3.up * 2f * size;
                foreach (Rigidbody rb in t.allRigs.AllRigs)
                    if (rb != null)
                        rb.velocity = (hold - t.mainRig.position) * 10f;
                yield return new WaitForFixedUpdate();
            }
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data))
                yield break;
            Vector3 aim = c.Pos + c.Forward * 10f;
            // The default aim is 10 m ahead. Every enemy within 25 m other than the held one is
            // scored by how many enemies lie within 3 m of it; the highest score wins, and ties
            // keep the earlier one.
            int most = 0;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 25f))
            {
                if (f == t)
                    continue;
                int around = MC_AnimeKit.Foes(c, f.mainRig.position, 3f).Count;
                if (around > most)
                {
                    most = around;
                    aim = f.mainRig.position;
                }
            }
            // a throw that lands on the aim point in 0.8s
            Vector3 start = t.mainRig.position;
            // Launch velocity for a 0.8 s flight: v = (aim - start)/T - g*T/2, with T = 0.8.
            // Example with gravity (0, -9.81, 0) and an aim 8 m ahead on level ground: 10 m/s
            // forward and 3.92 m/s up, which brings the body back to start height at 0.8 s.
            Vector3 launch = (aim - start) / 0.8f - 0.5f * Physics.gravity * 0.8f;
            foreach (Rigidbody rb in t.allRigs.AllRigs)
                if (rb != null)
                    rb.velocity = launch;
            MC_Vfx.Burst(start, col, 30, 6f, 0.35f, 0.6f, 0.3f, 0.2f);
            MC_Vfx.Trail(t.mainRig.transform, col, 0.5f, 0.3f, 1f);
            float land = Time.time + 0.8f;
            Vector3 last = start;
            // During the flight, each frame's step from last to now is checked with
            // MC_InfinityGuard.HoldsShot, and the body is stopped when that reports true; the loop
            // ends after 0.8 s or once the target is gone.
            while (Time.time < land && t != null && t.mainRig != null)
            {
                Vector3 now = t.mainRig.position;
                if (MC_InfinityGuard.HoldsShot(last, ref now, c.Team, c.unit, 1.2f, false))
                    MC_InfinityGuard.StopBody(t);
                last = t.mainRig.position;
                yield return null;
            }
            if (t == null || t.mainRig == null)
                yield break;
            // Landing hurts the thrown unit for full damage with no push, and every other enemy
            // within 2.8 m for 60%, pushed outward at 8 with 4 in the last argument.
            Vector3 at = t.mainRig.position;
            MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, at, 2.8f))
                if (f != t)
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.6f, MC_AnimeKit.Flat(f.mainRig.position - at) * 8f, 4f);
            MC_Vfx.Crater(MC_PFx.Ground(at), 1.8f);
            MC_Vfx.Burst(at, new Color(0.6f, 0.5f, 0.4f), 60, 6f, 0.4f, 0.7f, 1f, 0.6f);
            MC_CamShake.Shake(0.25f, 0.3f);
        }

        private static IEnumerator SlamWaves(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.9f, 0.75f, 0.5f));
            // Hops up, then waits 0.45 s for the slam; if the caster dies in between, nothing
            // follows.
            MC_UnitOps.Impulse(c.data, Vector3.up * 8f);
            yield return new WaitForSeconds(0.45f);
            if (!MC_PFx.Alive(c.data))
                yield break;
            MC_CamShake.Shake(0.3f, 0.4f);
            MC_Vfx.Crater(c.Feet, 1.5f);
            // Waves are clamped to 1..6. Each one starts 0.3 s after the previous, from the feet
            // position at that moment, so several waves can be in flight at once.
            int n = Mathf.Clamp(c.count, 1, 6);
            for (int i = 0; i < n; i++)
            {
                R.StartCoroutine(OneWave(c, c.Feet, col));
                yield return new WaitForSeconds(0.3f);
            }
        }

        private static IEnumerator OneWave(MC_AbilityCtx c, Vector3 ground, Color col)
        {
            LineRenderer ring = MC_PFx.NewLine("MC_SlamWave", col, 0.35f, 64, true);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Reach has a 2 m floor.
            float reach = Mathf.Max(2f, c.radius);
            float nextDust = 0f;
            // Each wave lasts 0.9 s, with the front radius running linearly from 0.5 m to reach
            // while its colour fades. With reach 12, at 0.45 s the front is at 6.25 m.
            for (float t = 0f; t < 0.9f; t += Time.deltaTime)
            {
                float dist = Mathf.Lerp(0.5f, reach, t / 0.9f);
                MC_PFx.SetRing(ring, ground + Vector3.up * 0.1f, dist, 0f);
                MC_PFx.SetColour(ring, new Color(col.r, col.g, col.b, 1f - t / 0.9f));
                foreach (DataHandler f in MC_AnimeKit.Foes(c, ground, dist + 0.8f))
                {
                    Vector3 away = f.mainRig.position - ground;
                    away.y = 0;
                    // A unit is hit when the Foes query finds it within dist + 0.8 and its flat
                    // distance is no less than dist - 0.8 (5.45 to 7.05 m in that example); the
                    // hit set allows one hit per unit per wave.
                    if (away.magnitude < dist - 0.8f || !hit.Add(f))
                        continue;
                    MC_AnimeKit.Hurt(c, f, c.amount, MC_AnimeKit.Flat(away) * 6f, 7f);
                }
                // Dust puffs appear every 0.06 s at a random point on the current front.
                if (Time.time >= nextDust)
                {
                    nextDust = Time.time + 0.06f;
                    Vector3 on =
                        ground
                        + Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up)
                            * Vector3.forward
                            * dist;
                    MC_Vfx.Burst(
                        on,
                        new Color(0.6f, 0.52f, 0.42f),
                        6,
                        2f,
                        0.4f,
                        0.6f,
                        0.5f,
                        0.3f
                    );
                }
                yield return null;
            }
            UnityEngine.Object.Destroy(ring.gameObject);
        }

        // Black Flash after Black Flash, each one hitting harder than the last
        private static IEnumerator BlackFlashChain(MC_AbilityCtx c)
        {
            // The first target is searched within Range plus 5 m; at each flash a dead one is
            // replaced by the nearest enemy, and the chain stops if there is none.
            DataHandler t = MC_AnimeKit.Target(c, c.radius + 5f);
            Color red = new Color(1f, 0.1f, 0.15f);
            int n = Mathf.Clamp(c.count, 1, 10);
            // Stays upright for 0.4 s per flash plus 0.5 s, a little longer than the 0.35 s
            // spacing between flashes.
            MC_StayUpright.For(c.data, n * 0.4f + 0.5f);
            for (int i = 0; i < n; i++)
            {
                if (!MC_PFx.Alive(c.data))
                    yield break;
                if (!MC_PFx.Alive(t))
                {
                    t = MC_PQ.Nearest(c.Pos, c.radius + 5f, true, c.Team);
                    if (t == null)
                        yield break;
                }
                // blinks right next to the target each time
                Vector3 at = t.mainRig.position;
                // The blink spot is 1.1 m short of the target on the caster's side; the teleport
                // is skipped when the caster is already within 1.5 m.
                Vector3 spot = at - MC_AnimeKit.Flat(at - c.Pos) * 1.1f;
                if ((spot - c.Pos).magnitude > 1.5f)
                    MC_UnitOps.Teleport(c.data, spot - c.Pos);
                // Each flash adds half the base damage: with 70 and 4 flashes the hits are 70,
                // 105, 140 and 175, 490 in all. The push grows as 4 + 2i and the last argument as
                // 2 + i.
                float size = c.amount * (1f + 0.5f * i);
                MC_AnimeKit.Hurt(c, t, size, MC_AnimeKit.Flat(at - c.Pos) * (4f + i * 2f), 2f + i);
                // Six black bolts and red sparks in random directions, reaching 0.4 m farther with
                // each flash.
                for (int k = 0; k < 6; k++)
                {
                    Vector3 end2 = UnityEngine.Random.onUnitSphere * (1.5f + i * 0.4f);
                    MC_PFx.Bolt(
                        at,
                        at + end2,
                        new Color(0, 0, 0, 0.95f),
                        0.12f,
                        0.25f
                    );
                    MC_Vfx.Lightning(at, at + end2 * 0.8f, red, 0.06f, 0.2f, 6, 0.4f);
                }
                MC_Vfx.Flash(at, red, 8f, 6f, 0.2f);
                MC_Vfx.HitStop(0.05f);
                MC_FloatText.Show(t.mainRig.transform, "BLACK FLASH x" + (i + 1), red);
                MC_CamShake.Shake(0.1f + i * 0.04f, 0.15f);
                yield return new WaitForSeconds(0.35f);
            }
        }

        private static IEnumerator WorldSlash(MC_AbilityCtx c)
        {
            // The direction comes from a target searched 5 m past the slash length.
            DataHandler t = MC_AnimeKit.Target(c, c.radius + 5f);
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            // The cut runs from 2 m behind the caster to Radius ahead, 0.4 m up; a faint line
            // shows it for 0.25 s before the cut lands.
            Vector3 a = c.Pos + Vector3.up * 0.4f - dir * 2f;
            Vector3 b = c.Pos + Vector3.up * 0.4f + dir * c.radius;
            Color white = new Color(1, 1, 1);
            MC_PFx.Bolt(a, b, new Color(1, 1, 1, 0.5f), 0.04f, 0.3f);
            MC_Banner.Show("WORLD-CUTTING SLASH", new Color(0.9f, 0.15f, 0.2f));
            yield return new WaitForSeconds(0.25f);
            MC_PFx.Bolt(a, b, white, 0.25f, 0.5f);
            MC_PFx.Bolt(
                a + Vector3.up * 0.05f,
                b + Vector3.up * 0.05f,
                new Color(0, 0, 0, 0.9f),
                0.06f,
                1.2f
            );
            MC_Vfx.Flash((a + b) * 0.5f, white, c.radius, 6f, 0.25f);
            MC_CamShake.Shake(0.35f, 0.4f);
            // IgnoreDefences is a static flag on MC_CombatHooks that is turned on only around the
            // hurt loop, and the try/finally resets it even if a call throws. There is no yield
            // inside, so no other coroutine runs while it is set.
            MC_CombatHooks.IgnoreDefences = true;
            try
            {
                // Candidates come from a circle around the midpoint with radius/2 + 3, which
                // covers both ends: with length 30 the segment is 32 m, so each end is 16 m from
                // the middle, inside the 18 m circle. Only units within 1.8 m of the segment are
                // then hit and pushed sideways.
                foreach (
                    DataHandler f in MC_AnimeKit.Foes(
                        c,
                        (a + b) * 0.5f,
                        c.radius * 0.5f + 3f
                    )
                )
                {
                    if (MC_AnimeKit.SegDist(f.mainRig.position, a, b) > 1.8f)
                        continue;
                    MC_AnimeKit.Hurt(c, f, c.amount, Vector3.Cross(Vector3.up, dir) * 4f, 2f);
                    MC_Vfx.Burst(
                        f.mainRig.position,
                        new Color(.6f, 0, 0),
                        40,
                        5f,
                        0.25f,
                        0.5f,
                        1f,
                        0.2f
                    );
                }
            }
            finally
            {
                MC_CombatHooks.IgnoreDefences = false;
            }
        }

        private static IEnumerator NormalPunches(MC_AbilityCtx c)
        {
            // Needs a target within the Range slot.
            DataHandler t = MC_AnimeKit.Target(c, c.radius);
            if (t == null)
                yield break;
            // blinks to the target, then the barrage
            Vector3 spot = t.mainRig.position - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.1f;
            // Blinks to 1.1 m short of the target, skipped when already within 1.5 m, the same
            // rule as the flash chain.
            if ((spot - c.Pos).magnitude > 1.5f)
                MC_UnitOps.Teleport(c.data, spot - c.Pos);
            MC_Banner.Show("CONSECUTIVE NORMAL PUNCHES", new Color(1f, 0.9f, 0.3f));
            // The routine waits for the barrage to finish; the punch count is clamped to 1..80,
            // and each punch uses the full per-punch amount.
            yield return MC_AnimeKit.Barrage(
                c,
                t,
                Mathf.Clamp(c.count, 1, 80),
                c.amount,
                0.04f,
                Col(c, new Color(1f, 0.95f, 0.8f)),
                6f
            );
        }

        private static IEnumerator TableFlip(MC_AbilityCtx c)
        {
            // The centre is the target within 40 m or a point 6 m ahead, dropped to ground level.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 spot =
                t != null ? t.mainRig.position : c.Pos + c.Forward * 6f;
            Vector3 centre = MC_PFx.Ground(spot);
            Color wood = new Color(0.45f, 0.35f, 0.25f);
            MC_Banner.Show("SERIOUS TABLE FLIP", new Color(1f, 0.9f, 0.3f));
            GameObject slab = MC_PQ2.Prim(PrimitiveType.Cube, wood, false);
            slab.transform.position = centre;
            // The slab spans 1.6x the radius on each horizontal side.
            slab.transform.localScale = new Vector3(c.radius * 1.6f, 0.6f, c.radius * 1.6f);
            // Every enemy in the circle is hurt once at the start, with no horizontal push and 26
            // in the last argument; the slab motion afterwards is only visual.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, c.radius))
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 26f);
            MC_CamShake.Shake(0.5f, 0.6f);
            MC_Vfx.Burst(centre, wood, 150, c.radius * 2f, 0.6f, 1f, 1f, c.radius * 0.8f);
            // t2 advances 1.4 per second, so the flip takes about 0.71 s. The slab rises on a sine
            // arc to radius*0.8 at the midpoint (7.2 m for the default 9) while turning 180
            // degrees about the horizontal axis across the caster's facing. If the slab object is
            // gone, the routine stops.
            for (float t2 = 0f; t2 < 1f; t2 += Time.deltaTime * 1.4f)
            {
                if (slab == null)
                    yield break;
                slab.transform.position =
                    centre + Vector3.up * Mathf.Sin(t2 * Mathf.PI) * c.radius * 0.8f;
                slab.transform.rotation = Quaternion.AngleAxis(
                    t2 * 180f,
                    Vector3.Cross(Vector3.up, c.Forward)
                );
                yield return null;
            }
            MC_Vfx.Crater(centre, c.radius * 0.8f);
            MC_CamShake.Shake(0.3f, 0.3f);
            UnityEngine.Object.Destroy(slab);
        }

        private static IEnumerator Kirin(MC_AbilityCtx c)
        {
            // The strike point is the target within 50 m, or a point 8 m ahead, dropped to the
            // ground.
            DataHandler t = MC_AnimeKit.Target(c, 50f);
            Vector3 at =
                MC_PFx.Ground(
                    t != null
                        ? t.mainRig.position
                        : c.Pos + c.Forward * 8f
                );
            Color bolt = Col(c, new Color(0.6f, 0.75f, 1f));
            // the cloud gathers above, then the dragon strikes
            MeshRenderer cloud = MC_PFx.NewDisc(
                "MC_Cloud",
                new Color(.15f, .15f, .18f, 0.8f)
            );
            MC_FloatText.Show(c.data.mainRig.transform, "KIRIN", bolt);
            // For 1.2 s the cloud disc sits 30 m up and widens from 3 to 10.2; each frame has a
            // 10% chance of a small bolt inside it.
            for (float t2 = 0f; t2 < 1.2f; t2 += Time.deltaTime)
            {
                MC_PFx.SetDisc(cloud, at + Vector3.up * 30f, 3f + t2 * 6f, new Color(.15f, .15f, .18f, 0.8f));
                if (UnityEngine.Random.value < 0.1f)
                {
                    Vector3 from =
                        at
                        + Vector3.up * 30f
                        + UnityEngine.Random.insideUnitSphere * 6f;
                    MC_Vfx.Lightning(
                        from,
                        from + UnityEngine.Random.onUnitSphere * 4f,
                        bolt,
                        0.08f,
                        0.2f,
                        6,
                        0.6f
                    );
                }
                yield return null;
            }
            // After the charge, the strike point is grounded under the target again if the target
            // still has a rig.
            if (t != null && t.mainRig != null)
                at = MC_PFx.Ground(t.mainRig.position); // tracks a target that moved away
            // Four bolts, each lerped 25% further toward white and 0.1 thinner, from 0.6 down to
            // 0.3.
            for (int k = 0; k < 4; k++)
                MC_Vfx.Lightning(
                    at + Vector3.up * 30f,
                    at,
                    Color.Lerp(bolt, Color.white, k * .25f),
                    0.6f - k * .1f,
                    0.6f,
                    18,
                    1.6f
                );
            MC_Vfx.Flash(at + Vector3.up, Color.white, 30, 8, 0.4f);
            MC_FxRework.Dragon(at + Vector3.up * 30f, at, bolt);
            // Damage lands through Explode at the strike point with force 1000; the cloud is
            // destroyed 0.6 s later.
            MC_AnimeKit.Explode(c, at, c.amount, c.radius, 1000f);
            MC_CamShake.Shake(0.5f, 0.5f);
            UnityEngine.Object.Destroy(cloud.gameObject, 0.6f);
        }

        private static IEnumerator TruthOrbs(MC_AbilityCtx c)
        {
            // The orb count is clamped to 1..12.
            int n = Mathf.Clamp(c.count, 1, 12);
            List<GameObject> orbs = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                GameObject o = MC_PQ2.Prim(
                    PrimitiveType.Sphere,
                    new Color(.02f, .02f, .03f),
                    false
                );
                o.transform.localScale = Vector3.one * 0.4f;
                orbs.Add(o);
            }
            Color purple = new Color(0.5f, 0.3f, 0.8f);
            float end = Time.time + Mathf.Max(1f, c.duration);
            float nextShot = Time.time + 0.8f;
            // Ends when time runs out, the caster dies or every orb has been fired.
            while (Time.time < end && MC_PFx.Alive(c.data) && orbs.Count > 0)
            {
                // they float in a row behind it, then go one by one
                Vector3 baseP = c.Pos - c.Forward * 0.8f + Vector3.up * 0.8f;
                Vector3 side = Vector3.Cross(Vector3.up, c.Forward);
                for (int i = 0; i < orbs.Count; i++)
                {
                    // Lanes centre the row on the caster: with 6 orbs the offsets run from -1.125
                    // to 1.125 m in 0.45 m steps. Outer orbs sit lower by 0.3 per metre of lane,
                    // and all bob on a sine. Because the count drops as orbs are fired, the
                    // remaining row re-centres.
                    float lane = (i - (orbs.Count - 1) * 0.5f) * 0.45f;
                    Vector3 spot =
                        baseP
                        + side * lane
                        + Vector3.up
                            * (Mathf.Sin(Time.time * 2f + i) * 0.15f - Mathf.Abs(lane) * 0.3f);
                    // Each orb eases 20% of the way to its spot per frame instead of snapping
                    // there.
                    orbs[i].transform.position = Vector3.Lerp(
                        orbs[i].transform.position,
                        spot,
                        0.2f
                    );
                }
                // The first shot comes 0.8 s after the cast. The timer is reset whether or not a
                // target is found, so with nobody in Range the next check comes 0.7 s later.
                if (Time.time >= nextShot)
                {
                    nextShot = Time.time + 0.7f;
                    DataHandler t = MC_PQ.Nearest(
                        c.Pos,
                        c.radius,
                        true,
                        c.Team
                    );
                    if (t != null)
                    {
                        // The last orb in the row is removed from the list before it flies, so the
                        // cleanup below never destroys an orb in flight. The point Range ahead is
                        // passed along with the target.
                        GameObject fired = orbs[orbs.Count - 1];
                        orbs.RemoveAt(orbs.Count - 1);
                        float dmg = c.amount;
                        R.StartCoroutine(
                            MC_AnimeKit.Fly(
                                c,
                                fired,
                                fired.transform.position,
                                t,
                                fired.transform.position + c.Forward * c.radius,
                                22f,
                                delegate(Vector3 at)
                                {
                                    // Each orb explodes with the full amount in a 2 m blast with
                                    // force 500.
                                    MC_AnimeKit.Explode(c, at, dmg, 2f, 500f);
                                    MC_Vfx.Burst(
                                        at,
                                        purple,
                                        30,
                                        5f,
                                        0.35f,
                                        0.6f,
                                        0.3f,
                                        0.2f
                                    );
                                }
                            )
                        );
                    }
                }
                yield return null;
            }
            // Only orbs never fired remain in the list here.
            foreach (GameObject o in orbs)
                UnityEngine.Object.Destroy(o);
        }

        private static IEnumerator WebZip(MC_AbilityCtx c)
        {
            // Needs a target within the Range slot.
            DataHandler t = MC_AnimeKit.Target(c, c.radius);
            if (t == null)
                yield break;
            Color web = new Color(0.95f, 0.95f, 0.95f);
            LineRenderer line = MC_Vfx.Line("MC_Web", web, 0.04f, 2);
            MC_StayUpright.For(c.data, 1f);
            Vector3 to = t.mainRig.position - c.Pos;
            // Launch speed is 2.2x the distance capped at 28, plus 4 up: a target 10 m away gives
            // 22.
            MC_UnitOps.Impulse(
                c.data,
                to.normalized * Mathf.Min(28f, to.magnitude * 2.2f)
                    + Vector3.up * 4f
            );
            float t0 = Time.time;
            // The web line is drawn for up to 0.5 s and cut short once the caster is within 1.6 m
            // of the target.
            while (Time.time < t0 + 0.5f && MC_PFx.Alive(c.data) && MC_PFx.Alive(t))
            {
                line.SetPosition(0, c.Pos + Vector3.up * 0.3f);
                line.SetPosition(1, t.mainRig.position);
                if ((t.mainRig.position - c.Pos).magnitude < 1.6f)
                    break;
                yield return null;
            }
            UnityEngine.Object.Destroy(line.gameObject);
            if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                // If both are alive, the kick does the full amount with a push of 14 away from the
                // caster and 5 in the last argument.
                MC_AnimeKit.Hurt(
                    c,
                    t,
                    c.amount,
                    MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 14f,
                    5f
                );
                MC_Vfx.Burst(t.mainRig.position, web, 30, 6f, 0.35f, 0.6f, 0.3f, 0.2f);
                MC_FloatText.Show(t.mainRig.transform, "THWIP!", web);
            }
        }

        private static IEnumerator SlingRing(MC_AbilityCtx c)
        {
            // The portal centre is the target within 40 m or a point 6 m ahead, grounded.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 centre =
                MC_PFx.Ground(
                    t != null
                        ? t.mainRig.position
                        : c.Pos + c.Forward * 6f
                );
            Color spark = Col(c, new Color(1f, 0.6f, 0.15f));
            LineRenderer ring = MC_PFx.NewLine("MC_Portal", spark, 0.2f, 64, true);
            // For 0.6 s the portal ring grows from 0 to Radius, turning 720 degrees per unit of
            // t2, with sparks on its edge in about half the frames.
            for (float t2 = 0f; t2 < 0.6f; t2 += Time.deltaTime)
            {
                MC_PFx.SetRing(ring, centre + Vector3.up * 0.05f, c.radius * (t2 / 0.6f), t2 * 720f);
                if (UnityEngine.Random.value < 0.5f)
                    MC_Vfx.Burst(
                        centre
                            + Quaternion.AngleAxis(
                                    UnityEngine.Random.value * 360f,
                                    Vector3.up
                                )
                                * Vector3.forward
                                * c.radius
                                * (t2 / 0.6f),
                        spark,
                        4,
                        3f,
                        0.1f,
                        0.3f,
                        0.5f,
                        0.05f
                    );
                yield return null;
            }
            // A second ring is placed 16 m above the centre.
            Vector3 high = centre + Vector3.up * 16f;
            LineRenderer top = MC_PFx.NewLine("MC_Portal", spark, 0.2f, 64, true);
            MC_PFx.SetRing(top, high, c.radius, 0);
            // Each enemy in the circle is moved to the upper ring, keeping its horizontal offset
            // from the centre so the group keeps its layout; the displacement is destination minus
            // current position. Damage is dealt at once with no push.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, c.radius))
            {
                Vector3 drop = f.mainRig.position - centre;
                MC_UnitOps.Teleport(
                    f,
                    high + new Vector3(drop.x, 0, drop.z) - f.mainRig.position
                );
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0); // the drop is the hit
            }
            // The lower ring is removed after 0.6 s, and the upper one 0.5 s after that.
            yield return new WaitForSeconds(0.6f);
            UnityEngine.Object.Destroy(ring.gameObject);
            UnityEngine.Object.Destroy(top.gameObject, 0.5f);
        }

        // spinning rings for the mirror dimension
        private static IEnumerator Kaleidoscope(
            Vector3 ground,
            float radius,
            float seconds,
            Color col
        )
        {
            List<LineRenderer> rings = new List<LineRenderer>();
            for (int i = 0; i < 4; i++)
                rings.Add(
                    MC_PFx.NewLine(
                        "MC_Mirror",
                        new Color(col.r, col.g, col.b, .5f),
                        0.08f,
                        6,
                        true
                    )
                );
            float end = Time.time + seconds;
            // Runs for the full time whatever happens to the caster.
            while (Time.time < end)
            {
                // The rings are stacked 1.4 m apart starting 0.5 m up, each 18% smaller than the
                // one below (1, 0.82, 0.64, 0.46 of the radius), alternating spin direction at 40
                // degrees per second with a 15 degree offset per ring.
                for (int i = 0; i < rings.Count; i++)
                    MC_PFx.SetRing(
                        rings[i],
                        ground + Vector3.up * (0.5f + i * 1.4f),
                        radius * (1f - i * 0.18f),
                        Time.time * (i % 2 == 0 ? 40f : -40f) + i * 15f
                    );
                yield return null;
            }
            foreach (LineRenderer r in rings)
                UnityEngine.Object.Destroy(r.gameObject);
        }

        // lifts the target and hurts it while it is held
        private static IEnumerator ForceChoke(MC_AbilityCtx c)
        {
            // Needs a target within the Range slot.
            DataHandler t = MC_AnimeKit.Target(c, c.radius);
            if (t == null)
                yield break;
            Color col = Col(c, new Color(0.3f, 0.3f, 0.35f));
            // Length is floored at 0.5 s. The caster is rooted, and the target hovers and gets a
            // "mc_choke" buff, all for that same length.
            float seconds = Mathf.Max(0.5f, c.duration);
            MC_AnimeKit.Root(c,seconds);
            MC_Hover.For(t, seconds);
            MC_TimedBuff.For(t)?.Set("mc_choke", 0.02f, -0.95f, 0f, seconds);
            MC_FloatText.Show(t.mainRig.transform, "CHOKED", col);
            float end = Time.time + seconds;
            // Ticks every 0.25 s for a quarter of the per-second amount: the default 40 gives 10
            // per tick, about 40 per second. Either unit dying ends it.
            while (Time.time < end && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                MC_AnimeKit.Hurt(
                    c,
                    t,
                    c.amount * 0.25f,
                    Vector3.zero,
                    0f
                ); // quarter a tick
                if (t.head != null)
                    MC_Vfx.Burst(
                        t.head.position,
                        new Color(0.5f, 0.5f, .6f),
                        4,
                        1f,
                        0.15f,
                        0.3f,
                        0,
                        0.1f
                    );
                yield return new WaitForSeconds(0.25f);
            }
        }

        private static IEnumerator ForceLightning(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, c.radius);
            if (t == null)
                yield break;
            Color col = Col(c, new Color(0.55f, 0.6f, 1f));
            // Length is floored at 0.3 s; the caster is rooted for it and kept upright 0.3 s
            // longer.
            float seconds = Mathf.Max(0.3f, c.duration);
            MC_AnimeKit.Root(c,seconds);
            MC_StayUpright.For(c.data, seconds + 0.3f);
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Retargets when the target dies or is more than 3 m beyond Range; the margin lets
                // a target step past the edge without forcing a switch.
                if (!MC_PFx.Alive(t) || (t.mainRig.position - c.Pos).magnitude > c.radius + 3f)
                {
                    t = MC_PQ.Nearest(c.Pos, c.radius, true, c.Team);
                    if (t == null)
                        yield break;
                }
                MC_Vfx.Lightning(
                    c.data.rightHand != null
                        ? c.data.rightHand.position
                        : c.data.mainRig.transform.position,
                    t.mainRig.position,
                    col,
                    0.08f,
                    0.1f,
                    10,
                    0.5f
                );
                // The main stream ticks every 0.1 s for a tenth of the amount, so the per-second
                // figure holds: 60 gives 6 per tick.
                MC_AnimeKit.Hurt(
                    c,
                    t,
                    c.amount * 0.1f,
                    Vector3.zero,
                    0f
                ); // a tenth a tick
                // and it jumps to the NEXT enemy, which is where the 'jumps' slot counts come in
                HashSet<DataHandler> seen = new HashSet<DataHandler>()
                {
                    t,
                };
                DataHandler cur = t;
                // Up to count jumps, clamped to 0..6. Each jump looks for the nearest enemy within
                // 4 m of the last link and stops on none or on one already in the chain; jumps do
                // 6% of the amount per tick.
                for (
                    int i = 0;
                    i < Mathf.Clamp(c.count, 0, 6);
                    i++
                )
                {
                    DataHandler next = MC_PQ.Nearest(
                        cur.mainRig.position,
                        4f,
                        true,
                        c.Team
                    );
                    if (next == null || !seen.Add(next))
                        break;
                    MC_Vfx.Lightning(
                        cur.mainRig.position,
                        next.mainRig.position,
                        col,
                        0.05f,
                        0.1f,
                        8,
                        0.4f
                    );
                    MC_AnimeKit.Hurt(
                        c,
                        next,
                        c.amount * 0.06f,
                        Vector3.zero,
                        0f
                    );
                    cur = next;
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        // throws a spinning lightsaber out along a line, then it flies back
        private static IEnumerator SaberThrow(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(1f, 0.15f, 0.1f));
            // The saber is a cube primitive with an additive material registered through
            // MC_OwnedMaterial, stretched into a 1.3 m blade.
            GameObject saber = MC_PQ2.Prim(PrimitiveType.Cube, Color.white, false);
            saber.GetComponent<MeshRenderer>().material = MC_OwnedMaterial.On(saber, new Material(MC_Vfx.LineAdditive));
            saber.GetComponent<MeshRenderer>().material.SetColor("_TintColor", col);
            saber.transform.localScale = new Vector3(0.08f, 0.08f, 1.3f);
            MC_Vfx.Trail(saber.transform, col, 0.4f, 0.15f, 3f);
            Vector3 dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f));
            Vector3 start = c.Pos + Vector3.up * 0.4f;
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Two legs, out and back; the hit set is cleared for each leg, so a unit can be hit
            // once going out and once coming back.
            for (int leg = 0; leg < 2; leg++)
            {
                hit.Clear();
                Vector3 from = leg == 0 ? start : start + dir * c.radius;
                // t grows by 22/Radius per second, so each leg takes Radius/22 s: 16 m takes about
                // 0.73 s. A Radius below 1 is treated as 1.
                for (float t = 0f; t < 1f; t += Time.deltaTime * 22f / Mathf.Max(1f, c.radius))
                {
                    if (saber == null)
                        yield break;
                    // The return leg heads for the caster's current position while it lives, and
                    // otherwise back to the launch point.
                    Vector3 to =
                        leg == 0
                            ? start + dir * c.radius
                            : MC_PFx.Alive(c.data)
                                ? c.Pos + Vector3.up * 0.4f
                                : start;
                    Vector3 next = Vector3.Lerp(from, to, t);
                    // If MC_InfinityGuard holds the saber, it hangs there through Hang, is then
                    // destroyed, and the throw ends.
                    if (MC_InfinityGuard.HoldsShot(saber.transform.position, ref next, c.Team, c.unit, 1.4f, true))
                    {
                        yield return MC_InfinityGuard.Hang(saber.transform, next, c.Team, c.unit, 1.4f);
                        if (saber != null)
                            UnityEngine.Object.Destroy(saber);
                        yield break;
                    }
                    saber.transform.position = next;
                    saber.transform.rotation = Quaternion.AngleAxis(Time.time * 1400f, Vector3.up);
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, saber.transform.position, 1.4f))
                        if (hit.Add(f))
                        {
                            // The push follows the leg: along the throw going out, back toward the
                            // caster on the return.
                            MC_AnimeKit.Hurt(c, f, c.amount, dir * (leg == 0 ? 4f : -4f), 1f);
                            MC_Vfx.Burst(f.mainRig.position, col, 20, 5f, 0.15f, 0.3f, 0.3f, 0.2f);
                        }
                    yield return null;
                }
            }
            UnityEngine.Object.Destroy(saber);
        }

        // rock up out of the ground and throw them
        private static IEnumerator Pillar(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, c.radius);
            if (t == null)
                yield break;
            // The pillar is MC_CrushEarth...
            yield return MC_Crush2.EarthPillar(c, t, c.amount, 22f);
        }

        // a tornado around it that spins enemies up and throws them away
        private static IEnumerator Tornado(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.85f, 0.95f, 1f));
            float seconds = Mathf.Max(0.5f, c.duration);
            MC_Vfx.Stream(c.data.mainRig.transform, col, 160f, seconds, 0.3f, 3f, -1.5f, c.radius * 0.6f);
            List<LineRenderer> rings = new List<LineRenderer>();
            // Five rings stacked 0.9 m apart, widening from 35% to 99% of Radius, following the
            // feet each frame and spinning at 500 degrees per second with a 40 degree stagger.
            for (int i = 0; i < 5; i++)
                rings.Add(
                    MC_PFx.NewLine(
                        "MC_Tornado",
                        new Color(col.r, col.g, col.b, 0.45f),
                        0.08f,
                        32,
                        true
                    )
                );
            float end = Time.time + seconds;
            float nextHit = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 g = c.Feet;
                for (int i = 0; i < rings.Count; i++)
                    MC_PFx.SetRing(
                        rings[i],
                        g + Vector3.up * (0.3f + i * 0.9f),
                        c.radius * (0.35f + i * 0.16f),
                        Time.time * 500f + i * 40f
                    );
                if (Time.time >= nextHit)
                {
                    // Hits every 0.3 s for 0.3x the per-second amount (15 gives 4.5 per hit). The
                    // push is the outward flat offset plus that offset turned 90 degrees, so units
                    // are flung outward and sideways at once, with 4 in the last argument.
                    nextHit = Time.time + 0.3f;
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, c.radius))
                    {
                        Vector3 away = MC_AnimeKit.Flat(
                            f.mainRig.position - c.Pos
                        );
                        MC_AnimeKit.Hurt(
                            c,
                            f,
                            c.amount * 0.3f,
                            (away + Vector3.Cross(Vector3.up, away)) * 6f,
                            4f
                        );
                    }
                }
                yield return null;
            }
            foreach (LineRenderer r in rings)
                UnityEngine.Object.Destroy(r.gameObject);
        }

        // glowing eyes, every element orbiting it, and it hits everything that comes close
        private static IEnumerator AvatarState(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.75f, 0.95f, 1f));
            float seconds = Mathf.Max(1f, c.duration);
            // Power is amount/100; with 80 the aura values are 1.4, 0.56 and min(0.6, 0.32) =
            // 0.32.
            float power = Mathf.Max(0f, c.amount) / 100f;
            MC_Banner.Show("AVATAR STATE", col);
            MC_Vfx.GlowEyes(c.unit, Color.white, seconds);
            MC_Vfx.Flash(c.Pos, col, 15f, 7f, 0.5f);
            MC_AnimeKit.Aura(
                c,
                seconds,
                col,
                1f + power * 0.5f,
                power * 0.7f,
                Mathf.Min(0.6f, power * 0.4f),
                0f,
                0f
            );
            // Four element colours, one orb for each.
            Color[] elements =
            {
                new Color(1f, 0.4f, 0.1f),
                new Color(0.3f, 0.6f, 1f),
                new Color(0.5f, 0.4f, 0.3f),
                new Color(0.9f, 0.95f, 1f),
            };
            List<GameObject> orbs = new List<GameObject>();
            foreach (Color e in elements)
                orbs.Add(MC_Vfx.Orb(e, 0.35f));
            float end = Time.time + seconds;
            float nextHit = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                for (int i = 0; i < orbs.Count; i++)
                {
                    // The four orbs sit 90 degrees apart and circle at 200 degrees per second on a
                    // ring 0.6x the radius, bobbing up and down by 0.3 of that ring at twice the
                    // angle.
                    float a = (Time.time * 200f + i * 90f) * Mathf.Deg2Rad;
                    orbs[i].transform.position =
                        c.Pos
                        + new Vector3(
                                Mathf.Cos(a),
                                0.3f * Mathf.Sin(a * 2f),
                                Mathf.Sin(a)
                            )
                            * c.radius
                            * 0.6f
                        + Vector3.up * 0.4f;
                }
                if (Time.time >= nextHit)
                {
                    // Every 0.5 s, each enemy within Radius takes 20 x (1 + power), a fixed base
                    // that is not drawn from the amount slot: power 0.8 gives 36. Integer
                    // Random.Range excludes its upper bound, so the burst colour is always one of
                    // the four elements.
                    nextHit = Time.time + 0.5f;
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, c.radius))
                    {
                        MC_AnimeKit.Hurt(
                            c,
                            f,
                            20f * (1f + power),
                            MC_AnimeKit.Flat(f.mainRig.position - c.Pos) * 3f,
                            1f
                        );
                        MC_Vfx.Burst(
                            f.mainRig.position,
                            elements[UnityEngine.Random.Range(0, 4)],
                            10,
                            4f,
                            0.2f,
                            0.3f,
                            0.3f,
                            0.2f
                        );
                    }
                }
                yield return null;
            }
            foreach (GameObject o in orbs)
                UnityEngine.Object.Destroy(o);
        }

        private static IEnumerator Launcher(MC_AbilityCtx c)
        {
            // Needs a target within Range plus 2 m.
            DataHandler t = MC_AnimeKit.Target(c, c.radius + 2f);
            if (t == null)
                yield break;
            Color col = Col(c, new Color(1f, 0.7f, 0.3f));
            // Opening uppercut: full damage, no horizontal push, 16 in the last argument, then a
            // 0.15 s beat.
            MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 16f); // bottom uppercut
            MC_Vfx.Burst(t.mainRig.position, col, 40, 6f, 0.35f, 0.6f, 0.3f, 0.2f);
            yield return new WaitForSeconds(0.15f);
            // Both hover, the caster 0.2 s longer than the target, and the caster is moved to 1 m
            // above the target and 1.2 m back toward its own side.
            MC_Hover.For(c.data, 1.6f);
            MC_Hover.For(t, 1.4f);
            Vector3 over = t.mainRig.position + Vector3.up * 1f;
            Vector3 spot = over - MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 1.2f;
            MC_UnitOps.Teleport(c.data, spot - c.Pos);
            // Waits for the barrage; the hit count comes from the Air hits slot clamped to 1..20.
            yield return MC_AnimeKit.Barrage(
                c,
                t,
                Mathf.Clamp(c.count, 1, 20),
                c.amount,
                0.12f,
                col,
                6f
            );
            if (MC_PFx.Alive(t))
            {
                // A living target is driven down at 25; 0.35 s later the slam does twice the
                // amount where it lies.
                MC_UnitOps.Impulse(t, Vector3.down * 25f);
                MC_Banner.Show("AIR COMBO", col);
            }
            yield return new WaitForSeconds(0.35f);
            if (t != null && t.mainRig != null)
            {
                MC_AnimeKit.Hurt(c, t, c.amount * 2f, Vector3.zero, 0); // the slam is the big one
                MC_Vfx.Crater(MC_PFx.Ground(t.mainRig.position), 2f);
                MC_Vfx.Ring(MC_PFx.Ground(t.mainRig.position), col, 3f, 50);
                MC_CamShake.Shake(0.2f, 0.25f);
            }
        }

        // glowing blades rain down on the circle
        private static IEnumerator SwordRain(MC_AbilityCtx c)
        {
            // The circle's centre is the target within 40 m, or a point 6 m ahead.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 centre =
                t != null ? t.mainRig.position : c.Pos + c.Forward * 6f;
            Color col = Col(c, new Color(0.7f, 0.85f, 1f));
            // Blades are clamped to 1..40 and dropped one every 0.06 s at a random grounded point
            // in the circle, so the default 12 take about 0.72 s to launch. Each blade runs its
            // own FallingBlade on R.
            int n = Mathf.Clamp(c.count, 1, 40);
            for (int i = 0; i < n; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * c.radius;
                Vector3 at = MC_PFx.Ground(
                    centre + new Vector3(off.x, 0, off.y)
                );
                R.StartCoroutine(FallingBlade(c, at, col));
                yield return new WaitForSeconds(0.06f);
            }
        }

        private static IEnumerator FallingBlade(MC_AbilityCtx c, Vector3 ground, Color col)
        {
            // An additive cube blade with a short trail that fades to transparent.
            GameObject blade = MC_PQ2.Prim(PrimitiveType.Cube, Color.white, false);
            blade.GetComponent<MeshRenderer>().material = MC_OwnedMaterial.On(blade, new Material(MC_Vfx.LineAdditive));
            blade.GetComponent<MeshRenderer>().material.SetColor("_TintColor", col);
            blade.transform.localScale = new Vector3(0.12f, 1.6f, 0.35f);
            TrailRenderer tr = blade.AddComponent<TrailRenderer>();
            tr.material = MC_Vfx.SoftTrail;
            tr.time = 0.2f;
            tr.widthMultiplier = 0.3f;
            tr.startColor = col;
            tr.endColor = new Color(col.r, col.g, col.b, 0);
            Vector3 top = ground + Vector3.up * 14f;
            // Falls from 14 m to 0.6 m above ground. t advances 2.8 per second (about 0.36 s in
            // all), and the position uses t squared, so it starts slow and speeds up.
            for (float t = 0f; t < 1f; t += Time.deltaTime * 2.8f)
            {
                if (blade == null)
                    yield break;
                blade.transform.position = Vector3.Lerp(
                    top,
                    ground + Vector3.up * 0.6f,
                    t * t
                ); // accelerates
                yield return null;
            }
            // Impact hurts every enemy within 1.3 m of the landing point for the full amount; the
            // blade is destroyed 1.5 s later.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, ground, 1.3f))
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 1f);
            MC_Vfx.Burst(
                ground + Vector3.up * 0.3f,
                col,
                20,
                4f,
                0.25f,
                0.4f,
                0.3f,
                0.2f
            );
            UnityEngine.Object.Destroy(blade, 1.5f);
        }

        private static IEnumerator SpectralBlades(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.6f, 0.85f, 1f));
            // The blade count is clamped to 1..10.
            int n = Mathf.Clamp(c.count, 1, 10);
            List<GameObject> blades = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                GameObject b = MC_Vfx.Orb(col, 0.35f);
                b.transform.localScale = new Vector3(0.15f, 0.15f, 1.1f);
                blades.Add(b);
            }
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            float tick = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                float spin = Time.time * 240f;
                for (int i = 0; i < n; i++)
                {
                    // Blades are spaced 360/n degrees apart on a ring at 0.8x Radius and spin at
                    // 240 degrees per second, each turned along the circle's tangent (-z, x).
                    float a = (spin + 360f * i / n) * Mathf.Deg2Rad;
                    Vector3 off =
                        new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a))
                        * c.radius
                        * 0.8f;
                    blades[i].transform.position =
                        c.Pos + off + Vector3.up * 0.3f;
                    blades[i].transform.rotation = Quaternion.LookRotation(
                        new Vector3(-off.z, 0, off.x)
                    );
                }
                // Damage ticks once 0.3 s of frame time has built up, for 0.3x the per-second
                // amount (40 gives 12 per tick). Each tick hits everything within the full Radius,
                // which extends past the blade ring at 0.8x.
                tick += Time.deltaTime;
                if (tick >= 0.3f)
                {
                    tick = 0f;
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, c.radius))
                    {
                        MC_AnimeKit.Hurt(
                            c,
                            f,
                            c.amount * 0.3f,
                            MC_AnimeKit.Flat(f.mainRig.position - c.Pos) * 1.5f,
                            0f
                        );
                        MC_Vfx.Burst(
                            f.mainRig.position,
                            col,
                            10,
                            4f,
                            0.2f,
                            0.3f,
                            0.3f,
                            0.2f
                        );
                    }
                }
                yield return null;
            }
            foreach (GameObject o in blades)
                UnityEngine.Object.Destroy(o);
        }

        private static IEnumerator Odm(MC_AbilityCtx c)
        {
            // Needs a target within the Range slot.
            DataHandler t = MC_AnimeKit.Target(c, c.radius);
            if (t == null)
                yield break;
            Color wire = new Color(0.75f, 0.75f, 0.8f);
            // side is perpendicular to the flat line toward the target; the hooks sit 2 m to each
            // side of the target and 3 m above it.
            Vector3 side = Vector3.Cross(
                Vector3.up,
                MC_AnimeKit.Flat(t.mainRig.position - c.Pos)
            );
            Vector3 hookA = t.mainRig.position + side * 2f + Vector3.up * 3f;
            Vector3 hookB = t.mainRig.position - side * 2f + Vector3.up * 3f;
            LineRenderer la = MC_Vfx.Line("MC_ODM", wire, 0.04f, 2);
            LineRenderer lb = MC_Vfx.Line("MC_ODM", wire, 0.04f, 2);
            MC_StayUpright.For(c.data, 1f);
            Vector3 to = t.mainRig.position - c.Pos;
            // Launch speed is twice the distance capped at 30, plus 6 up: a target 12 m away gives
            // 24.
            MC_UnitOps.Impulse(
                c.data,
                to.normalized * Mathf.Min(30f, to.magnitude * 2f)
                    + Vector3.up * 6f
            );
            MC_Vfx.Burst(
                c.Pos,
                new Color(.9f, .9f, .9f),
                40,
                4f,
                0.6f,
                0.6f,
                -0.2f,
                0.2f
            );
            float t0 = Time.time;
            // For 0.45 s the hook lines run from the caster's moving position to the hook points,
            // which stay fixed even if the target moves.
            while (
                Time.time < t0 + 0.45f
                && MC_PFx.Alive(c.data)
            )
            {
                // two hook lines from it to either side above the target
                la.SetPosition(0, c.Pos);
                la.SetPosition(1, hookA);
                lb.SetPosition(0, c.Pos);
                lb.SetPosition(1, hookB);
                yield return null;
            }
            UnityEngine.Object.Destroy(la.gameObject);
            UnityEngine.Object.Destroy(lb.gameObject);
            // The slash only happens if the target is still alive; the callback knocks each unit
            // hit upward at 6.
            if (MC_PFx.Alive(t))
                yield return MC_AnimeKit.DashThrough(
                    c,
                    new List<DataHandler>()
                    {
                        t,
                    },
                    c.amount,
                    Col(c, new Color(0.85f, 0.9f, 1f)),
                    0f,
                    delegate(DataHandler d) // knocked up after the slash
                    {
                        MC_UnitOps.Impulse(d, Vector3.up * 6f);
                    }
                );
        }

        // wraps a target in glowing chains that stay while it lasts
        private static IEnumerator Chains(DataHandler t, Color col, float seconds)
        {
            // Redrawn every 0.1 s: three bolts from ground points 1.5 m out, 120 degrees apart and
            // rotating at 40 degrees per second, up to 0.3 m above the rig.
            float end = Time.time + seconds;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                Vector3 at = t.mainRig.position;
                for (int i = 0; i < 3; i++)
                    MC_PFx.Bolt(
                        MC_PFx.Ground(at)
                            + Quaternion.AngleAxis(
                                    i * 120f + Time.time * 40f,
                                    Vector3.up
                                )
                                * Vector3.forward
                                * 1.5f,
                        at + Vector3.up * 0.3f,
                        col,
                        0.05f,
                        0.12f
                    );
                yield return new WaitForSeconds(0.1f);
            }
        }

        private static IEnumerator PsychicSlam(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 at =
                t != null ? t.mainRig.position : c.Pos + c.Forward * 5f;
            List<DataHandler> foes = MC_AnimeKit.Foes(c, at, c.radius);
            Color col = Col(c, new Color(0.7f, .9f, 1f));
            foreach (DataHandler f in foes)
            { // lift, a beat, then slam
                MC_UnitOps.Impulse(f, Vector3.up * 12f);
                MC_Vfx.Stream(f.mainRig.transform, col, 30f, 0.9f, 0.3f, 1f, 0f, 0.5f);
            }
            yield return new WaitForSeconds(0.9f);
            foreach (DataHandler f in foes)
                if (MC_PFx.Alive(f))
                    MC_UnitOps.Impulse(f, Vector3.down * 28f);
            yield return new WaitForSeconds(0.35f);
            foreach (DataHandler f in foes)
            {
                if (f == null || f.mainRig == null)
                    continue;
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0); // the impact is the hit
                MC_Vfx.Crater(MC_PFx.Ground(f.mainRig.position), 1.2f);
            }
            MC_CamShake.Shake(0.25f, 0.3f);
        }

        // a chain of fiery slashes at the nearest enemies, dashing through them every other slash
        private static IEnumerator SunForms(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(1f, 0.45f, 0.1f));
            // Upright and trail times scale with the raw count at 0.35 s per slash, the same
            // spacing as the loop.
            MC_StayUpright.For(c.data, c.count * 0.35f + 0.5f);
            MC_Vfx.Trail(c.data.mainRig.transform, col, 0.6f, 0.4f, c.count * 0.35f + 0.3f);
            // Slashes are clamped to 1..13.
            for (int i = 0; i < Mathf.Clamp(c.count, 1, 13); i++)
            {
                if (!MC_PFx.Alive(c.data))
                    yield break;
                // Each slash aims at the nearest enemy within reach plus 4 m; with none, it steps
                // round by 60 degrees per slash from the facing.
                DataHandler t = MC_PQ.Nearest(c.Pos, c.radius + 4f, true, c.Team);
                Vector3 to =
                    t != null
                        ? MC_AnimeKit.Flat(t.mainRig.position - c.Pos)
                        : Quaternion.AngleAxis(i * 60f, Vector3.up) * c.Forward;
                // Slash colours alternate between the base colour and 60% toward yellow; each unit
                // a Wave hits gets Burn at 10 for 2 s.
                R.StartCoroutine(
                    MC_AnimeKit.Wave(
                        c,
                        to,
                        c.radius,
                        3f,
                        c.amount,
                        24f,
                        Color.Lerp(col, new Color(1f, .9f, 0.3f), i % 2 == 0 ? 0f : 0.6f),
                        3f,
                        2f,
                        delegate(DataHandler d) // sets them alight
                        {
                            MC_AnimeKit.Burn(c, d, 10f, 2);
                        }
                    )
                );
                // On odd slashes with a target, it also dashes through for half damage, no farther
                // than 0.6 of the reach or the target's distance plus 1.5: with reach 8 and an
                // enemy 3 m away that is 4.5.
                if (t != null && i % 2 == 1) // every other slash is a dash through them
                    MC_AnimeKit.DashLine(
                        c,
                        to,
                        Mathf.Min(c.radius * .6f, (t.mainRig.position - c.Pos).magnitude + 1.5f),
                        c.amount * 0.5f,
                        col
                    );
                yield return new WaitForSeconds(0.35f);
            }
        }

        // the nearest ally merges in, it grows and hits much harder, and the ally steps back out when it ends
        private static IEnumerator Fusion(MC_AbilityCtx c)
        {
            DataHandler partner = null;
            // best starts at Radius, so only units within it qualify; the closest one other than
            // the caster that has a unit becomes the partner.
            float best = c.radius;
            foreach (DataHandler u in MC_AbilityKit.Near(c, c.Pos, c.radius, true))
            {
                float d = (u.mainRig.position - c.Pos).magnitude;
                if (u != c.data && u.unit != null && d <= best)
                {
                    best = d;
                    partner = u;
                }
            }
            Color col = Col(c, new Color(1f, 0.85f, 0.2f));
            if (partner == null)
            {
                MC_FloatText.Show(c.data.mainRig.transform, "NO FUSION PARTNER", col);
                yield break;
            }
            MC_Banner.Show("FUSION - HA!", col);
            MC_Vfx.Lightning(c.Pos, partner.mainRig.position, col, 0.2f, 0.5f, 14, 0.4f);
            GameObject ga = partner.unit.gameObject;
            MC_Vfx.Burst(partner.mainRig.position, col, 80, 6f, 0.35f, 0.6f, 0.3f, 0.2f);
            // The partner's game object is deactivated for the fusion rather than destroyed, and
            // the caster heals half its max health.
            ga.SetActive(false);
            MC_PFx.Heal(c.data, c.data.maxHealth * 0.5f);
            float power = Mathf.Max(0f, c.amount) / 100f;
            // Grows to 1.3x unless already giant. With power 1.0 the aura values are 1.5, 1.0 and
            // 0.3.
            if (!c.host.giant) // unless it is already grown
                c.host.StartCoroutine(c.host.Giant(1.3f, Mathf.Max(0.5f, c.duration)));
            MC_AnimeKit.Aura(c, Mathf.Max(0.5f, c.duration), col, 1f + power * .5f, power, Mathf.Min(.6f, power * .3f), 0f, 0f);
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            // Polls every 0.25 s until time is up or the caster dies.
            while (Time.time < end && MC_PFx.Alive(c.data))
                yield return new WaitForSeconds(0.25f);
            // Unity's null check on the object also catches a partner destroyed in the meantime.
            if (ga == null)
                yield break;
            ga.SetActive(true);
            Unit pu = ga.GetComponent<Unit>();
            if (pu != null && pu.data != null && pu.data.mainRig != null)
            {
                // If the caster survived, the partner reappears 1.5 m to its right; otherwise the
                // partner is damaged for its health plus 99999, so it does not outlive the fusion.
                if (MC_PFx.Alive(c.data))
                {
                    Vector3 spot = c.Pos + Vector3.Cross(Vector3.up, c.Forward) * 1.5f;
                    MC_UnitOps.Teleport(pu.data, spot - pu.data.mainRig.position);
                    MC_Vfx.Burst(spot, col, 60, 5f, 0.35f, 0.6f, 0.3f, 0.2f);
                }
                else
                    MC_PFx.Damage(
                        pu.data,
                        pu.data.health + 99999f,
                        Vector3.up,
                        null
                    );
            }
        }

        private static IEnumerator Stand(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(.6f, .4f, 1f));
            // The stand is an empty parent holding a capsule body and a sphere head. Their
            // colliders are destroyed so the stand has no physical contact, and both share one
            // additive material at half brightness.
            GameObject stand = new GameObject("MC_Stand");
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(stand.transform, false);
            Material m = MC_OwnedMaterial.On(body, new Material(MC_Vfx.LineAdditive));
            m.SetColor("_TintColor", new Color(col.r * .5f, col.g * .5f, col.b * .5f, .45f));
            body.GetComponent<MeshRenderer>().material = m;
            body.transform.localScale = new Vector3(.7f, .9f, .5f);
            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(head.GetComponent<Collider>());
            head.transform.SetParent(stand.transform, false);
            head.GetComponent<MeshRenderer>().material = m;
            head.transform.localPosition = new Vector3(0, 1.1f, 0);
            head.transform.localScale = Vector3.one * .45f;
            MC_Vfx.Stream(stand.transform, col, 30, c.duration, 0.3f, 1f, -0.3f, 0.6f);
            MC_Banner.Show("STAND!", col);
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            float next = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 side = Vector3.Cross(Vector3.up, c.Forward);
                Vector3 want =
                    c.Pos
                    + side * .8f
                    - c.Forward * .5f
                    + Vector3.up * (.6f + Mathf.Sin(Time.time * 3f) * .1f);
                // A new GameObject starts at the origin, so on the first frame the stand snaps to
                // its spot instead of sliding in from there. After that it eases 25% per frame
                // toward a point 0.8 m to the right of the caster and 0.5 m behind it.
                stand.transform.position = Vector3.Lerp(
                    stand.transform.position == Vector3.zero
                        ? want
                        : stand.transform.position,
                    want,
                    0.25f
                );
                // Looks for the nearest enemy within Reach of the stand itself, not of the caster.
                DataHandler t = MC_PQ.Nearest(
                    stand.transform.position,
                    c.radius,
                    true,
                    c.Team
                );
                if (t != null)
                {
                    stand.transform.rotation = Quaternion.LookRotation(
                        MC_AnimeKit.Flat(t.mainRig.position - stand.transform.position)
                    );
                    // Jabs every 0.08 s at most, each for the full per-punch amount: the default 8
                    // gives up to about 100 damage per second.
                    if (Time.time >= next)
                    {
                        next = Time.time + 0.08f;
                        MC_PFx.Bolt(
                            stand.transform.position
                                + stand.transform.right * UnityEngine.Random.Range(-0.4f, 0.4f)
                                + Vector3.up * 0.3f,
                            t.mainRig.position
                                + UnityEngine.Random.insideUnitSphere * 0.3f,
                            col,
                            0.15f,
                            0.07f
                        );
                        MC_Vfx.Burst(
                            t.mainRig.position,
                            col,
                            4,
                            4f,
                            0.2f,
                            0.2f,
                            0,
                            0.2f
                        );
                        MC_AnimeKit.Hurt(
                            c,
                            t,
                            c.amount,
                            MC_AnimeKit.Flat(t.mainRig.position - stand.transform.position) * 0.6f,
                            0
                        );
                    }
                }
                yield return null;
            }
            // The stand is destroyed 0.1 s after the loop ends.
            UnityEngine.Object.Destroy(stand, 0.1f);
        }

        private static IEnumerator Mjolnir(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.55f, 0.75f, 1f));
            // A plain orb stands in for the hammer and is destroyed after both legs.
            GameObject hammer = MC_Vfx.Orb(new Color(0.6f, 0.65f, 0.75f), 0.7f);
            Vector3 dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, c.radius + 5f));
            Vector3 start = c.Pos + Vector3.up * 0.4f;
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // out, then it flies back
            for (int leg = 0; leg < 2; leg++)
            {
                hit.Clear();
                Vector3 from = leg == 0 ? start : start + dir * c.radius;
                float t = 0f;
                while (t < 1f)
                {
                    if (hammer == null)
                        yield break;
                    // t grows before the Lerp, so each leg ends exactly at its end point. Speed is
                    // 30/Radius per second, so 20 m takes about 0.67 s.
                    t += Time.deltaTime * 30f / Mathf.Max(1f, c.radius);
                    Vector3 to =
                        leg == 0
                            ? start + dir * c.radius
                            : MC_PFx.Alive(c.data)
                                ? c.Pos + Vector3.up * 0.4f
                                : start;
                    hammer.transform.position = Vector3.Lerp(from, to, t);
                    // Each enemy within 1.3 m is hit once per leg, pushed at 8 along the throw
                    // going out and back toward the caster on the return, with a bolt from the sky
                    // onto each unit hit.
                    foreach (
                        DataHandler f in MC_AnimeKit.Foes(
                            c,
                            hammer.transform.position,
                            1.3f
                        )
                    ) // it passes through all
                        if (hit.Add(f))
                        {
                            MC_AnimeKit.Hurt(
                                c,
                                f,
                                c.amount,
                                dir * (leg == 0 ? 8f : -8f),
                                3f
                            );
                            MC_Vfx.Lightning(
                                f.mainRig.position + Vector3.up * 12f,
                                f.mainRig.position,
                                col,
                                0.15f,
                                0.3f,
                                10,
                                0.6f
                            );
                        }
                    // About 30% of frames add a short crackle around the hammer.
                    if (UnityEngine.Random.value < 0.3f)
                        MC_Vfx.Lightning(
                            hammer.transform.position,
                            hammer.transform.position + UnityEngine.Random.onUnitSphere * 1.5f,
                            col,
                            0.04f,
                            0.1f,
                            5,
                            0.3f
                        );
                    yield return null;
                }
            }
            UnityEngine.Object.Destroy(hammer);
        }

        private static IEnumerator HulkSmash(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            Color col = Col(c, new Color(.3f, .9f, .3f));
            // Leaps only if a target is within 30 m: the flat direction to it is scaled by 1.4x
            // the distance capped at 20, plus 12 up.
            if (t != null)
            { // leap onto the target
                Vector3 away = t.mainRig.position - c.Pos;
                MC_UnitOps.Impulse(
                    c.data,
                    MC_AnimeKit.Flat(away) * Mathf.Min(20f, away.magnitude * 1.4f)
                        + Vector3.up * 12f
                );
            }
            // After 0.8 s the smash lands at the caster's feet wherever it ended up, even if there
            // was no target, with force 1400.
            yield return new WaitForSeconds(0.8f);
            if (!MC_PFx.Alive(c.data))
                yield break;
            MC_Banner.Show("SMASH!", col);
            MC_AnimeKit.Explode(c, c.Feet, c.amount, c.radius, 1400f);
            MC_Vfx.Crater(c.Feet, c.radius * 0.8f);
            MC_CamShake.Shake(0.45f, 0.5f);
        }

#endregion
    }
}
