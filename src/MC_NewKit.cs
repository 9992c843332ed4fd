/*
 * Defines a catalogue of click-activated abilities and how each one plays out in a fight. A static
 * table holds every move's display name, series tab, aim mode, description and default numbers.
 * Options registers per-move slot settings under the exact display names. Run is the dispatcher:
 * it turns a chosen entry into effects, either instantly or by starting a coroutine on the shared
 * runner. Moves read their numbers from the context (amount, radius, duration, count) and their
 * toggles and values from option keys, so a key read in a move has to match one registered for
 * that name. Private helpers at the end wrap targeting, damage, stuns, falling objects and wavy
 * beam lines, and every move goes through them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// More abilities:
    /// moves from several anime series, plus some originals.
    /// </summary>
    public static class MC_NewKit
    {
        /// <summary>
        /// Names the series use in the mod's Abilities browser tabs.
        /// </summary>
        public const string HA = "My Hero Academia",
            JO = "JoJo",
            JJ = "Jujutsu Kaisen",
            OR = "Originals";

        /// <summary>
        /// A one-element array of series names. The readonly modifier only fixes which array the
        /// field points to; callers can still overwrite its elements.
        /// </summary>
        public static readonly string[] Series = { "Originals" };

        /// <summary>
        /// Forwards to MC_AnimeKit.A without changing any argument. Entries pass label/value pairs
        /// in a fixed order: amount, radius, duration, count. A pair is skipped with null and zero
        /// so that a later pair can still be set, as Cluster does to reach its blast count without
        /// a duration.
        /// </summary>
        private static AbAction A(string name, string cat, AbAim aim, string desc,
            string amountLabel = null, float amount = 0f, string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
            => MC_AnimeKit.A(name, cat, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);

        /// <summary>
        /// This series' click-moves, in the order they appear in the Abilities browser.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            A("United States of Smash", HA, AbAim.Self,
                "Leaps sky-high, then dives fist-first onto the target: " +
                "a crater, a pillar of wind and everything around thrown away.",
                "Damage", 300, "Blast radius (m)", 7f),
            A("St. Louis Smash", HA, AbAim.Self,
                "A spinning air kick: a wide blade of wind slices forward and launches everything it hits.",
                "Damage", 90, "Length (m)", 12f),
            A("Manchester Smash", HA, AbAim.Self,
                "Somersaults over the target and brings the heel down like an axe: " +
                "shockwave and stone spikes.",
                "Damage", 130, "Blast radius (m)", 4f),
            A("Blackwhip", HA, AbAim.Self,
                "Black tendrils lash out, grab enemies and yank them in, leaving them tangled.",
                "Damage", 30, "Range (m)", 15f, "Tangled for (s)", 1.5f, "Whips", 3),
            A("Smokescreen", HA, AbAim.Around,
                "Pours out a cloud of thick smoke: it vanishes inside it " +
                "and enemies stumble around slowed and half-blind.",
                "Slow %", 50, "Radius (m)", 6f, "Lasts (s)", 6f),
            A("Stun Grenade", HA, AbAim.GroundFlasher,
                "A blinding white explosion: everything caught in it is stunned.",
                "Damage", 40, "Radius (m)", 5f, "Stun (s)", 2f),
            A("Cluster", HA, AbAim.Self,
                "A chain of explosions that marches across the ground to the target.",
                "Damage per blast", 35, "Length (m)", 12f, null, 0, "Blasts", 8),
            A("Jet Burn", HA, AbAim.Self,
                "Rockets in on a jet of fire and drives a burning fist through the target.",
                "Damage", 140, "Range (m)", 15f, "Burn time (s)", 4f),
            A("Prominence Burn", HA, AbAim.Self,
                "Hellfire at full power: a towering beam of white-hot flame.",
                "Damage", 400, "Beam length (m)", 18f, "Beam time (s)", 1.2f),
            A("Heaven-Piercing Ice Wall", HA, AbAim.Self,
                "A glacier erupts across the battlefield, encasing everything in its path in ice.",
                "Damage", 60, "Length (m)", 16f, "Frozen for (s)", 4f),
            A("Flashfreeze Heatwave", HA, AbAim.GroundFlasher,
                "Freezes the area solid, then detonates it with a blast of heat: ice and fire in one explosion.",
                "Damage", 180, "Radius (m)", 5f),
            A("Decay", HA, AbAim.Around,
                "Touches the ground: decay spreads outward in a widening ring, crumbling everything it reaches.",
                "Damage per second", 25, "Reach (m)", 10f, "Spreads for (s)", 3f),
            A("Cremation", HA, AbAim.Self,
                "A rolling wall of blue flames that sets everything alight " +
                "and leaves the ground burning blue: anything that walks in catches fire.",
                "Burn per second", 35, "Reach (m)", 8f, "Burn time (s)", 5f),
            A("Recipro Burst", HA, AbAim.Self,
                "Engines in its legs roar: a blur of kicks through several enemies.",
                "Damage", 70, "Range (m)", 20f, null, 0, "Kicks", 4),
            A("Red Riot Unbreakable", HA, AbAim.Around,
                "Hardens into jagged rock: takes almost no damage for a while, a bit slower.",
                "Damage reduction %", 85, null, 0f, "Lasts (s)", 6f),
            A("Dark Shadow", HA, AbAim.Self,
                "A giant shadow beast bursts out of it and rakes the enemies in front with its claws.",
                "Damage", 110, "Reach (m)", 7f),
            A("Overhaul", HA, AbAim.Self,
                "Slaps the ground and rebuilds it into a fan of stone spikes that skewer and launch.",
                "Damage", 70, "Length (m)", 12f, null, 0, "Spikes", 9),

            A("Star Finger", JO, AbAim.Self,
                "Star Platinum's finger shoots out like a spear and pierces everything in a line.",
                "Damage", 120, "Length (m)", 9f),
            A("The Hand - Erase", JO, AbAim.Self,
                "The Hand scrapes away space: the target is pulled right in front of it and takes the erasure.",
                "Damage", 80, "Range (m)", 15f),
            A("Crazy Diamond - Restore", JO, AbAim.Around,
                "DORA! Crazy Diamond fixes everything: allies around it are healed.",
                "Heal (HP)", 150, "Radius (m)", 8f),
            A("Life Shot", JO, AbAim.Self,
                "Gold Experience punches life into the target: its mind races ahead of its body, so it crawls " +
                "and feels every hit far harder.",
                "Damage", 60, "Range (m)", 5f, "Lasts (s)", 4f),
            A("Stone Free - String Net", JO, AbAim.Self,
                "Strings unravel from its body, bind several enemies in a net and drag them in " +
                "to a Stone Free punch.",
                "Damage", 40, "Range (m)", 14f, "Bound for (s)", 2.5f, "Enemies", 3),
            A("Tusk Act 4", JO, AbAim.Self,
                "An infinite-rotation nail bullet: the spin follows the target and keeps tearing at it.",
                "Damage per second", 50, "Range (m)", 25f, "Lasts (s)", 4f),
            A("Love Train", JO, AbAim.Around,
                "D4C hides in the gap between dimensions: for a while, every hit on it or allies near it " +
                "is thrown back at the attacker.",
                null, 0, "Ally radius (m)", 6f, "Lasts (s)", 5f),
            A("Golden Spin", JO, AbAim.Self,
                "Throws a spinning steel ball that drills through a line of enemies and comes back.",
                "Damage", 90, "Range (m)", 20f),
            A("Hermit Purple", JO, AbAim.Self,
                "Thorny purple vines snare the target and pour Hamon into it.",
                "Damage", 90, "Range (m)", 12f, "Held for (s)", 1.5f),
            A("Echoes Act 3 - Freeze", JO, AbAim.Self,
                "3 FREEZE! The target becomes so heavy it is crushed into the ground and can't move.",
                "Damage", 40, "Range (m)", 15f, "Pinned for (s)", 3f),
            A("Heavy Weather", JO, AbAim.Around,
                "Weather Report calls a storm: rain soaks enemies around it and lightning strikes them again and again.",
                "Damage per strike", 50, "Radius (m)", 12f, "Lasts (s)", 6f),
            A("Purple Haze Virus", JO, AbAim.GroundFlasher,
                "Purple Haze's capsules shatter: a killer virus cloud eats away at every enemy inside.",
                "Damage per second", 60, "Radius (m)", 4f, "Lasts (s)", 4f),
            A("Whitesnake - Disc Steal", JO, AbAim.Self,
                "Whitesnake pulls a disc out of the target's head: it can't use abilities, hits weakly and is dazed.",
                null, 0, "Range (m)", 6f, "Lasts (s)", 8f),

            A("Maximum Meteor", JJ, AbAim.GroundFlasher,
                "A burning meteor falls onto the target (its landing spot follows the target as it falls): " +
                "a blast that sets everything ablaze, strongest at the centre.",
                "Damage", 350, "Blast radius (m)", 7f, "Burn time (s)", 4f),
            A("Ember Insects", JJ, AbAim.Self,
                "A swarm of burning insects flies at enemies and bursts into flame.",
                "Damage per insect", 30, "Range (m)", 18f, null, 0, "Insects", 6),
            A("Disaster Flames - Volcano", JJ, AbAim.GroundFlasher,
                "The ground under the target cracks and glows, then erupts in a volcano.",
                "Damage", 160, "Radius (m)", 4f, "Burn time (s)", 4f),
            A("Idle Transfiguration", JJ, AbAim.Self,
                "Touches the soul and reshapes the body: the target is twisted into a grotesque shape " +
                "(bloated, noodle-armed, lopsided, melted...) and torn, left slow, weak and clumsy while it lasts. " +
                "Pick the shape and strength in the slot's options.",
                "Damage", 200, "Range (m)", 4f, "Reshaped for (s)", 5f),
            A("Ratio Technique", JJ, AbAim.Self,
                "Draws the 7:3 line down the target, steps in and strikes the weak point for a critical hit.",
                "Damage", 90, "Range (m)", 4f, null, 0, "Critical (x)", 3),
            A("Overtime", JJ, AbAim.Around,
                "Loosens the tie: overtime begins, much stronger and faster for a while.",
                "Power %", 60, null, 0f, "Lasts (s)", 10f),
            A("Straw Doll - Hairpin", JJ, AbAim.GroundFlasher,
                "Nails fly into enemies, then all detonate at once.",
                "Damage per nail", 45, "Radius (m)", 5f, null, 0, "Nails", 6),
            A("Piercing Blood", JJ, AbAim.Self,
                "Compresses blood between its palms and fires it as a needle-thin beam faster than sound.",
                "Damage", 160, "Length (m)", 25f),
            A("Supernova", JJ, AbAim.Around,
                "Orbs of blood circle it, then burst into a spray of piercing blood rays.",
                "Damage per ray", 40, "Reach (m)", 8f, null, 0, "Orbs", 8),

            A("Max Elephant", JJ, AbAim.Self,
                "A giant shadow elephant rises and floods the field with a crushing wave of water, " +
                "then slams down where it stood.",
                "Damage", 80, "Length (m)", 12f),
            A("Pure Love Cannon", JJ, AbAim.Self,
                "Rika manifests behind it and the two fire a colossal beam of cursed energy together.",
                "Damage", 450, "Beam length (m)", 25f, "Beam time (s)", 1.5f),
            A("Jackpot", JJ, AbAim.Around,
                "Spins the pachinko: on a jackpot it regenerates so fast it is practically immortal for a while.",
                "Heal per second", 60, null, 0f, "Lasts (s)", 8f),
            A("Simple Domain", JJ, AbAim.Around,
                "Draws a small circle: any enemy that steps inside is cut down instantly.",
                "Damage", 80, "Radius (m)", 3f, "Lasts (s)", 5f),
            A("Inverted Spear of Heaven", JJ, AbAim.Self,
                "A stab that cancels techniques: ignores every defence and shuts the target's abilities off.",
                "Damage", 150, "Range (m)", 6f, "Abilities off for (s)", 4f),

            A("Black Hole", OR, AbAim.GroundFlasher,
                "Opens a singularity: everything around is dragged in and crushed, then it collapses.",
                "Damage per second", 40, "Radius (m)", 7f, "Lasts (s)", 4f),
            A("Stellar Detonation", OR, AbAim.Around,
                "Grows a small star overhead, then detonates it.",
                "Damage", 300, "Blast radius (m)", 9f, "Charge (s)", 1.5f),
            A("Chrono Rift", OR, AbAim.GroundFlasher,
                "Tears open a zone of slow time: enemies inside crawl, trailing afterimages.",
                "Slow %", 80, "Radius (m)", 6f, "Lasts (s)", 5f),
            A("Orbital Strike", OR, AbAim.Self,
                "Locks a targeting reticle on the target, then a beam from orbit vaporises the spot.",
                "Damage", 250, "Radius (m)", 3f, "Lock-on (s)", 1.2f),
            A("Meteor Shower", OR, AbAim.GroundFlasher,
                "The sky opens over the circle and burning meteors crash down across it for a few seconds, " +
                "each one hurting whoever is near where it lands.",
                "Damage per meteor", 80, "Radius (m)", 8f, "Lasts (s)", 2f, "Meteors", 10),
            A("Phoenix Rebirth", OR, AbAim.Around,
                "Bursts into flame with wings of fire: heals a share of its health and burns everything around.",
                "Heal %", 50, "Fire radius (m)", 5f, "Burn time (s)", 3f),
            A("Thunder God's Judgment", OR, AbAim.Around,
                "Lightning bolts rain on every enemy around it, one after another.",
                "Damage per bolt", 60, "Radius (m)", 10f, null, 0, "Bolts", 8),
            A("Blood Moon", OR, AbAim.Around,
                "A red moon rises: allies hit harder and enemies take more damage and lose their nerve.",
                "Power %", 40, "Radius (m)", 15f, "Lasts (s)", 8f),
            A("Dragon Spirit", OR, AbAim.Self,
                "A dragon of fire coils out of it and tears through a line of enemies.",
                "Damage", 120, "Length (m)", 25f, "Burn time (s)", 3f),
            A("Crystal Prison", OR, AbAim.Self,
                "Encases the target in a crystal, then shatters it, cutting everything nearby.",
                "Damage", 150, "Range (m)", 20f, "Trapped for (s)", 2.5f),
            A("Soul Harvest", OR, AbAim.Around,
                "Reaps every weakened enemy around it and drinks their souls to heal.",
                "Reaps below health %", 25, "Radius (m)", 8f, null, 0, "Heal per soul", 50),
            A("Void Rift", OR, AbAim.Self,
                "Tears a rift in space: shadowy tendrils drag enemies toward it and rend them.",
                "Damage per second", 35, "Pull range (m)", 8f, "Lasts (s)", 3f),
            A("Starfall Blade", OR, AbAim.Self,
                "A colossal sword of light falls from the sky onto the target.",
                "Damage", 260, "Radius (m)", 4f),
            A("Earthquake Fissure", OR, AbAim.Self,
                "Splits the ground in a line: a fissure tears open and throws enemies into the air.",
                "Damage", 100, "Length (m)", 15f),

            // --- Jujutsu Kaisen: 24-frame Projection Sorcery techniques ---------------
            A("24 FPS Dash", JJ, AbAim.Self,
                "Splits a second into 24 frames and dashes straight through the target in stop-motion, " +
                "leaving a line-art afterimage in every frame. Enemies it passes are trapped in frames.",
                "Damage", 60, "Distance (m)", 12f, "Framed for (s)", 1f),
            A("Frame Trap", JJ, AbAim.Self,
                "Closes in and touches the target: it becomes a flat frame of film, stuck in place, " +
                "and every hit it takes is held until the glass breaks.",
                "Touch damage", 20, "Range (m)", 6f, "Framed for (s)", 1.5f),
            A("Frame Shatter", JJ, AbAim.Around,
                "Breaks every frame it made at once: the stored hits land together and the glass cuts.",
                "Bonus damage per frame", 80, "Range (m)", 30f),
            A("Projection Acceleration", JJ, AbAim.Around,
                "Speeds up with every use of Projection Sorcery: each stack makes it faster and harder hitting, " +
                "with afterimages trailing it. Stacks fade when it stops using it.",
                "Speed per stack %", 12, null, 0f, "Keeps its stacks for (s)", 8f, "Stacks gained", 2),
            A("Afterimage Barrage", JJ, AbAim.Self,
                "Line-art afterimages appear all around the target and strike from every side, " +
                "then the real one lands the last blow.",
                "Damage per hit", 25, "Range (m)", 15f, null, 0, "Afterimages", 6),
            A("Supersonic Punch", JJ, AbAim.Self,
                "Accelerates frame by frame toward the target, re-aiming every frame, " +
                "until it breaks the sound barrier and punches with a sonic boom.",
                "Damage", 220, "Range (m)", 15f),
            A("Rule Breaker", JJ, AbAim.Around,
                "Enforces the 24-frame rule: any enemy that hits it in melee is frozen in a frame.",
                "Damage it still takes %", 50, null, 0f, "Lasts (s)", 6f),
            A("Planned Dodge", JJ, AbAim.Around,
                "Plans its movement ahead: the next attacks miss as it steps aside, leaving an afterimage, " +
                "and melee attackers are framed.",
                null, 0, null, 0f, "Ready for (s)", 5f, "Dodges", 2),
            A("Frame Field", JJ, AbAim.Around,
                "Film frames circle it: any enemy that steps inside is touched and trapped in a frame.",
                "Touch damage", 20, "Radius (m)", 3.5f, "Lasts (s)", 6f, "Frames", 8),
            A("Frame Throw", JJ, AbAim.Self,
                "Traps the target in a frame, then throws the frame like a card into the biggest group " +
                "of enemies, where it shatters.",
                "Damage", 120, "Range (m)", 6f),
            A("Time Cell Moon Palace", JJ, AbAim.Around,
                "Domain expansion: every cell of every enemy inside must follow the 24-frame rule. " +
                "Moving tears them apart (faster means more damage) and moving too fast freezes them in a frame.",
                "Damage per second (moving)", 40, "Domain radius (m)", 10f, "Lasts (s)", 6f),
            A("Cursed Spirit Naoya", JJ, AbAim.Around,
                "Becomes a cursed spirit: pale and cracked, its outline glitching at 24 frames a second. " +
                "Stronger, faster, starts at full acceleration. Slots set to 'While transformed' only work in this form.",
                "Power %", 50, "Grow %", 15f, "Lasts (s)", 12f),
            A("Frame Sync", JJ, AbAim.Around,
                "Puts nearby allies on the 24-frame rule too: they gain acceleration stacks, move faster " +
                "and their hits can trap enemies in frames.",
                "Speed per stack %", 12, "Radius (m)", 8f, "Lasts (s)", 8f, "Stacks given", 3),
            A("Rule Enforcement", JJ, AbAim.Around,
                "For a while, any enemy near it that moves faster than the 24-frame rule allows is frozen in a frame.",
                "Touch damage", 20, "Radius (m)", 6f, "Lasts (s)", 5f),
            A("Projection Mode", JJ, AbAim.Around,
                "Lives at 24 frames a second for a while: it snaps forward frame by frame, faster every second, " +
                "touching and framing every enemy it passes. Moves through stopped time at a small cost. " +
                "Ends with a sonic-boom finisher that spends its speed.",
                "Damage per touch", 30, "Finisher range (m)", 12f, "Lasts (s)", 8f),
            A("Frame Skip", JJ, AbAim.Around,
                "Only exists on some frames: hits often land on a frame it isn't in and pass straight through, " +
                "each leaving a pane of glass where it was. " +
                "When it ends the panes fly at the nearest enemies and shatter.",
                "Chance to skip a hit %", 50, null, 0f, "Lasts (s)", 6f, "Most panes", 8),
            A("Chimera Shadow Garden", JJ, AbAim.Around,
                "Domain expansion: the ground becomes a sea of shadow. Enemies inside sink and slow, " +
                "shadow hands grab at them, shikigami strike from the dark, and the caster slips through " +
                "the shadows to appear behind them.",
                "Damage", 25, "Domain radius (m)", 10f, "Lasts (s)", 6f),
            A("Idle Death Gamble", JJ, AbAim.Around,
                "Domain expansion: a pachinko parlour of lights and falling balls. Every second the caster " +
                "rolls for the jackpot; on a win it heals fully and becomes nearly unkillable, regenerating for a while.",
                "Damage", 15, "Domain radius (m)", 10f, "Lasts (s)", 8f),
            A("Deadly Sentencing", JJ, AbAim.Around,
                "Domain expansion: a courtroom. The nearest enemy is put on trial; the verdict is confiscation " +
                "(its abilities are taken away) or the death penalty (the executioner's sword).",
                "Damage", 30, "Domain radius (m)", 9f, "Lasts (s)", 6f),
            A("Horizon of the Captivating Skandha", JJ, AbAim.Around,
                "Domain expansion: a sunny beach by the sea. Endless shikigami fish swarm every enemy inside, " +
                "biting again and again.",
                "Damage per fish", 8, "Domain radius (m)", 10f, "Lasts (s)", 6f),
            A("Custom Domain", JJ, AbAim.Around,
                "Domain expansion you design: choose its effect, how often it hits, barrier or open, " +
                "how dark it gets, floating shapes, a grid on the floor, and whether it heals allies. " +
                "Uses the slot's colour.",
                "Damage per hit", 20, "Domain radius (m)", 10f, "Lasts (s)", 6f),
            A("Hollow Wicker Basket", JJ, AbAim.Around,
                "A woven barrier technique: blocks domain sure-hits for a while, at the cost of moving more slowly.",
                "Slower while held %", 30, null, 0f, "Lasts (s)", 6f),
            A("Falling Blossom Emotion", JJ, AbAim.Around,
                "An anti-domain technique: blocks domain sure-hits and automatically strikes back at anything that touches it.",
                "Counter damage", 40, null, 0f, "Lasts (s)", 6f),

            // ----------------------------------------------------------------------
            // Mob Psycho 100
            // ----------------------------------------------------------------------
            A("Mob 100% (Classic)", "Mob Psycho", AbAim.Around,
                "Old entry, kept so saved units still work: now Mob 100% with a Classic meter emotion. " +
                "A counter over its head climbs from 0% to 100% (faster when it is hurt). " +
                "At 50% the ground lifts around it; at 100% its emotion bursts out: Rage, Sadness or " +
                "Resolve, with a shimmering psychic aura and waves of pressure. Nearly dead at 100%, it goes to ???%.",
                "Pressure wave damage", 40, null, 0f, "Lasts (s)", 15f),
            A("Psychic Barrier", "Mob Psycho", AbAim.Around,
                "A psychic bubble: it takes much less damage and can't be knocked over, " +
                "shots reaching it are stopped dead and enemies pressing against it are shoved away.",
                "Damage blocked %", 50, null, 0f, "Lasts (s)", 6f),
            A("Telekinetic Crush", "Mob Psycho", AbAim.Self,
                "Lifts an enemy into the air and crushes it as the space around it closes in, then flings it away.",
                "Damage", 120, "Range (m)", 15f, "Held for (s)", 1.5f),
            A("Debris Storm", "Mob Psycho", AbAim.Around,
                "Tears rocks out of the ground, lifts them into a ring overhead, then hurls them one after another at enemies.",
                "Damage per rock", 35, "Range (m)", 20f, null, 0, "Rocks", 8),
            A("Psychic Lance", "Mob Psycho", AbAim.Self,
                "A streak of rainbow psychic light wrapped in lightning, straight through everything in a line.",
                "Damage", 90, "Length (m)", 16f),

            A("Space Ripper Stingy Eyes", JO, AbAim.Self,
                "Two needle-thin jets of fluid fire from its eyes and pierce everything in a line.",
                "Damage", 110, "Length (m)", 16f),
            A("Vaporization Freezing", JO, AbAim.Self,
                "Grabs a close enemy and freezes it solid from the inside: it can't move until the ice breaks.",
                "Damage", 70, "Range (m)", 3f, "Frozen for (s)", 2.5f),
            A("Star Platinum Smash", JO, AbAim.Self,
                "Star Platinum steps out and throws one full-power punch that launches the target.",
                "Damage", 180, "Range (m)", 3.5f),
            A("Life Giver", JO, AbAim.Self,
                "Gold Experience turns stones into snakes that strike at nearby enemies: each bite hurts and slows.",
                "Damage per bite", 45, "Range (m)", 10f, "Slowed for (s)", 3f, "Snakes", 3),
            A("Life Mend", JO, AbAim.Around,
                "Gold Experience makes new flesh: the most hurt ally nearby (or itself) is healed.",
                "Heal (HP)", 140, "Radius (m)", 8f),
        };

        /// <summary>Builds one option for a move.</summary>
        private static MC_AbilityOptions.Opt O(string key, string label, object def, string tip = null)
            => new MC_AbilityOptions.Opt { Key = key, Label = label, Default = def, Tip = tip };

        /// <summary>
        /// Builds a Stand move's option list. Three stand settings always come first, then any
        /// move-specific extras in the order given. Stand() reads the "stand" key as an integer,
        /// and 0 there means the move's own Stand. The unit and colour keys are defined here too;
        /// they are read through MC_StandsAb.Resolve with the context.
        /// </summary>
        private static MC_AbilityOptions.Opt[] StandOpts(params MC_AbilityOptions.Opt[] more)
        {
            // Defaults matter: 0 picks the built-in Stand, an empty string means no custom unit,
            // and true keeps the unit's own colours.
            var list = new List<MC_AbilityOptions.Opt>
            {
                O("stand", "Stand", 0, "Which Stand appears (Automatic = this ability's own Stand)."),
                O("standUnit", "Stand unit (None = glowing double)", "",
                    "Any unit can be the Stand: it floats behind its user and does the work."),
                O("standNatural", "Stand unit keeps its own colours", true,
                    "Off: the Stand unit glows in the Stand colour instead."),
            };
            // Extras are appended after the shared three, so a move's own keys such as "t1" or
            // "o1" never collide with the stand keys.
            list.AddRange(more);
            return list.ToArray();
        }

        /// <summary>
        /// Fills the registry keyed by exact move name; a name that differs from the Entries table
        /// by one character gets no options. The dictionary indexer replaces any earlier list for
        /// the same name, so whichever assignment runs last for a name wins. The three delegated
        /// calls at the end therefore run after this kit's own entries. Toggles registered with a
        /// bool default are read back with B, and numeric ones with F.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Star Finger gets only the shared stand settings and no extras.
            reg["Star Finger"] = StandOpts();
            // Read back in the Erase case: on, the target is teleported next to the caster; off,
            // it stays where it is.
            reg["The Hand - Erase"] = StandOpts(O("t1", "Pulls the target in (off: erases the gap and leaves it)", true));
            reg["Crazy Diamond - Restore"] = StandOpts(O("t1", "Also clears burns, freezes and slows", true));
            // Percentage default 100. Life Shot divides it by 100 and stores it as the extra
            // damage fraction, so 100 becomes 1.0.
            reg["Life Shot"] = StandOpts(O("o1", "Extra damage it feels (%)", 100f));
            reg["Stone Free - String Net"] = StandOpts(O("t1", "Drags the bound enemies in", true));
            reg["Tusk Act 4"] = StandOpts(O("t1", "The rotation follows the target", true));
            reg["Love Train"] = StandOpts(O("t1", "Allies nearby are protected too", true));
            reg["Hermit Purple"] = StandOpts(O("t1", "Pulls the target in", true));
            // Multiplier on the delayed crush hit. With the default 1 and amount 40, the pin deals
            // 40.
            reg["Echoes Act 3 - Freeze"] = StandOpts(O("o1", "Crush damage when it lands (x)", 1f));
            // o1 sets the spacing between lightning strikes and o2 the slow percentage applied to
            // soaked enemies. HeavyWeather clamps both.
            reg["Heavy Weather"] = StandOpts(O("o1", "Seconds between strikes", 0.6f), O("o2", "Rain slow %", 30f));
            // Rounded and clamped to 1..12 in the virus case; it only changes how many capsule
            // flashes are drawn, not the damage.
            reg["Purple Haze Virus"] = StandOpts(O("o1", "Capsules", 6f));
            reg["Whitesnake - Disc Steal"] = StandOpts(O("o1", "Daze (s)", 1.5f));

            // Jackpot options: o1 is the payout chance, clamped to 0..100 when rolled. t1 halves
            // the remaining cooldown after a miss.
            reg["Jackpot"] = new[]
            {
                O("o1", "Jackpot chance %", 40f, "Chance that the spin pays out."),
                O("t1", "On a miss it can spin again next time sooner", true),
            };
            // Pull strength is a ceiling on the per-tick impulse. t1 decides whether the hole ends
            // in a damaging blast.
            reg["Black Hole"] = new[]
            {
                O("o1", "Pull strength", 8f), O("t1", "Collapses in a final blast", true),
            };
            // Only decides whether afterimages are drawn on slowed enemies; the slow itself always
            // applies.
            reg["Chrono Rift"] = new[] { O("t1", "Enemies leave afterimages", true) };
            reg["Blood Moon"] = new[] { O("t1", "Enemies are struck with fear", true) };

            // These run after this kit's own registrations, so their lists take effect for any
            // names they share with the lists above.
            MC_Naoya.Options(reg);
            MC_DomainKit.Options(reg);
            MC_MobKit.Options(reg);
        }

        /// <summary>
        /// Which Stand appears for a move: its own by default, or the one its slot picks. When the slot
        /// names a custom unit it stands in for the drawing too.
        /// </summary>
        private static MC_Stand Stand(MC_AbilityCtx c, string action, string name, Color colour, string cry,
            float size = 1.1f, float seconds = 1.2f)
        {
            // Any failure while resolving or summoning is swallowed here. The move then goes on
            // without a visible Stand instead of aborting halfway through its effects.
            try
            {
                // Integer pick from the slot. 0 means the move's built-in Stand; any other value
                // is handed to MC_StandsAb.Resolve as a preset index.
                int pick = MC_AbilityOptions.I(c, action, "stand");
                MC_StandPreset preset;
                // For the automatic choice, a preset is built from this move's own name, colour
                // and cry. The finisher text is the name in upper case followed by "!", so "The
                // Hand" becomes "THE HAND!".
                if (pick == 0)
                {
                    // the move's own Stand; a unit picked in the slot stands in for it
                    preset = new MC_StandPreset
                    {
                        Name = name, Colour = colour, Accent = Color.white,
                        Cry = cry, Finisher = name.ToUpperInvariant() + "!",
                    };
                    // Resolve is consulted only to borrow a custom unit chosen in the slot. The
                    // drawing keeps this move's name, colour and cry.
                    var custom = MC_StandsAb.Resolve(0, 1, c);
                    if (custom != null && custom.Unit != null)
                    { preset.Unit = custom.Unit; preset.Natural = custom.Natural; }
                }
                else
                    preset = MC_StandsAb.Resolve(pick, 1, c);

                // A missing or hidden preset yields null. Callers check for null before anchoring
                // or punching with the Stand, so a hidden Stand just means no figure.
                if (preset == null || preset.Hidden) return null;
                // Size and seconds come from the caller. Most moves pass about 1.1 for size and
                // 0.9 to 1.2 seconds.
                return MC_Stand.Summon(c.data, preset, size, seconds);
            }
            catch (System.Exception e)
            {
                // Logs only the message text and returns null, the same result as a hidden Stand.
                UnityEngine.Debug.LogWarning("UC++ : stand: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Shorthands that read a numeric or toggle option for the given move name and key from the
        /// slot in the context.
        /// </summary>
        private static float F(MC_AbilityCtx c, string a, string k) => MC_AbilityOptions.F(c, a, k);
        private static bool B(MC_AbilityCtx c, string a, string k) => MC_AbilityOptions.B(c, a, k);

        /// <summary>
        /// Runs one of this kit's moves; false when the move isn't one of them.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Array.IndexOf compares with Equals against this kit's table. An action from another
            // table is refused here, and the caller can then try another kit.
            if (System.Array.IndexOf(Entries, a) < 0) return false;
            // Delegated kits get first claim in a fixed order: Naoya, domains, domain defences,
            // Mob. The first one that returns true ends the call, so a name one of them handles
            // never reaches the switch below.
            if (MC_Naoya.Run(c, a)) return true;
            if (MC_DomainKit.Run(c, a)) return true;
            if (MC_DomainRules.Defence(c, a)) return true;
            if (MC_MobKit.Run(c, a)) return true;
            // The switch compares the exact display name, so a rename in Entries has to be
            // mirrored in its case label.
            string n = a.Name;

            // Short moves run inline; multi-step ones are started as coroutines on R. Either way
            // Run returns before those coroutines finish.
            switch (n)
            {
                case "United States of Smash":
                    R.StartCoroutine(UnitedStates(c));
                    break;

                case "St. Louis Smash":
                {
                    // Col lets the slot's colour override this default green.
                    var col = Col(c, new Color(0.7f, 1f, 0.6f));
                    // Aim is given a search range five metres past the kick length, so a target a
                    // little beyond the blade still sets the direction.
                    var dir = Aim(c, c.radius + 5f);
                    MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, c.data, c.Pos + Vector3.up * 0.3f,
                        dir, Vector3.up, 2f, 300f, col, 0.35f, 0.6f);
                    MC_FxRework.Go(MC_FxRework_Crackle(c, col, 0.5f));
                    // The wave travels along the aim direction and never shorter than 3 m. With
                    // the default 12 m length it deals amount (90) to what it hits.
                    R.StartCoroutine(MC_AnimeKit.Wave(c, dir, Mathf.Max(3f, c.radius), 4.5f, c.amount,
                        26f, col, 6f, 9f, null));
                    // A translucent white ring at the caster marks the kick's release point.
                    MC_FxRework.Ring(c.Pos, dir, new Color(1, 1, 1, 0.7f), 0.5f, 3f, 0.3f);
                    break;
                }

                case "Manchester Smash":
                    R.StartCoroutine(Manchester(c));
                    break;

                case "Blackwhip":
                    R.StartCoroutine(Blackwhip(c));
                    break;

                case "Smokescreen":
                {
                    // Converts the slow percentage into the value passed to Set. Amount 50 gives
                    // 0.5; any amount of 100 or more clamps to 0. The duration never drops below
                    // half a second.
                    float slow = Mathf.Clamp01(1f - c.amount / 100f), secs = Mathf.Max(0.5f, c.duration);
                    var at = c.Feet;
                    // Two smoke layers at different heights make the cloud. Particle counts grow
                    // with radius: at 6 m the lower layer gets 40 + 72 = 112.
                    MC_FxRework.Smoke(at + Vector3.up * 0.6f, new Color(0.75f, 0.75f, 0.78f, 0.85f),
                        secs, Mathf.Max(1.5f, c.radius * 0.6f), 40 + c.radius * 12);
                    MC_FxRework.Smoke(at + Vector3.up * 1.6f, new Color(0.85f, 0.85f, 0.88f, 0.7f),
                        secs, Mathf.Max(1.5f, c.radius * 0.7f), 20 + c.radius * 6);
                    // it disappears into its own cloud; everyone caught in it is slowed
                    c.host.StartCoroutine(c.host.Invisible(secs,
                        new Color(0.8f, 0.8f, 0.85f)));
                    // MC_AnimeKit.Domain hands the delegate a list of units. Each call sets a
                    // 0.6-second smoke slow on every unit in the list, so the slow lapses about
                    // 0.6 s after a unit stops being listed.
                    R.StartCoroutine(MC_AnimeKit.Domain(c, at, Mathf.Max(1f, c.radius), secs,
                        new Color(0.75f, 0.75f, 0.8f, 0.4f), 0.4f,
                        delegate (System.Collections.Generic.List<DataHandler> list)
                        {
                            foreach (var d in list)
                                MC_TimedBuff.For(d)?.Set("mc_smoke", slow, -0.4f, 0f, 0.6f);
                        }));
                    break;
                }

                case "Stun Grenade":
                {
                    // Spot searches 30 m for a target; with none, the grenade lands 6 m in front
                    // of the caster.
                    var at = Spot(c, 30f, 6f);
                    var flat = MC_PFx.Ground(at);
                    // Two glows and a flash give the white-out; their sizes scale with radius (3x,
                    // 5x and 4x).
                    MC_FxPlus.Glow(at, Color.white, c.radius * 3f, 0.5f, true);
                    MC_FxPlus.Glow(at, new Color(1f, 0.95f, 0.8f), c.radius * 5f, 0.35f, false);
                    MC_Vfx.Flash(at, Color.white, c.radius * 4f, 10f, 0.4f);
                    MC_FxPlus.Shockwave(flat, 0.3f, c.radius * 1.3f, Color.white, 0.5f);
                    MC_Fx3.Fireball(at, c.radius * 0.6f, new Color(1f, 0.85f, 0.5f));
                    // Flashes the combat HUD white as well as the world.
                    MC_CombatHud.Flash(Color.white, 0.25f, 0.15f);
                    // Every foe inside the radius is both damaged and stunned for the duration.
                    foreach (var d in Foes(c, at, c.radius))
                    {
                        // The push points away from the blast centre on the ground plane, scaled
                        // by 4, with a small upward kick of 1.
                        Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 4, 1f);
                        Stun(d, c.duration);
                    }
                    MC_CamShake.Shake(0.25f, 0.3f);
                    break;
                }

                case "Cluster":
                    R.StartCoroutine(Cluster(c));
                    break;

                case "Jet Burn":
                {
                    // The target must be within at least 3 m or the range. With none, the case
                    // breaks and no effects or damage happen.
                    var foe = T(c, Mathf.Max(3f, c.radius));
                    if (foe == null) break;
                    var fire = Col(c, new Color(1f, 0.45f, 0.1f));
                    float secs = c.duration;
                    // The flame jet points opposite the target direction, drawn as exhaust behind
                    // the caster as it rushes forward.
                    MC_Fx3.FlameJet(c.Pos, -Flat(foe.mainRig.position - c.Pos), 4f, 35f, fire, 0.4f, 1.2f);
                    MC_FxPlus.Flames(c.data.mainRig.transform, fire, 1f, 90f, 2.2f, 0.5f, 0.5f);
                    // DashThrough is handed a one-foe list. The delegate runs when that foe is
                    // reached and adds a burn, a punch effect, a fireball and an impulse outward
                    // plus upward.
                    R.StartCoroutine(MC_AnimeKit.DashThrough(c, new List<DataHandler> { foe }, c.amount,
                        fire, 0f, delegate (DataHandler d)
                        {
                            // Burn deals 25 per tick-rate unit for the slot's burn time; secs was
                            // captured before the delegate, so it uses the value from cast time.
                            MC_AnimeKit.Burn(c, d, 25f, secs);
                            MC_Fx3.Punch(d.mainRig.position,
                                Flat(d.mainRig.position - c.Pos), fire, 2f);
                            MC_Fx3.Fireball(d.mainRig.position, 2f, fire);
                            MC_UnitOps.Impulse(d, Flat(d.mainRig.position - c.Pos) * 16f + Vector3.up * 5f);
                        }));
                    break;
                }

                case "Prominence Burn":
                {
                    var fire = Col(c, new Color(1f, 0.85f, 0.55f));
                    // Body flames outlast the beam by one second and the pillar by 0.8 s, so fire
                    // lingers after the beam ends.
                    MC_FxPlus.Flames(c.data.mainRig.transform, new Color(1f, 0.45f, 0.1f),
                        c.duration + 1f, 120f, 3f, 0.7f, 0.7f);
                    MC_FxPlus.Pillar(c.Feet, new Color(1f, 0.5f, 0.1f), 1.5f, 8f, c.duration + 0.8f);
                    // Beam length is at least 5 m and beam time at least 0.2 s. The search range
                    // for aiming is ten metres past the length.
                    R.StartCoroutine(MC_AnimeKit.Beam(c, Aim(c, c.radius + 10f), Mathf.Max(5f, c.radius),
                        2.4f, c.amount, 0.6f, Mathf.Max(0.2f, c.duration), fire, 20f, null));
                    MC_Feel.Embers(c.Pos, 6f, c.duration + 2f);
                    break;
                }

                // --- Ice
                case "Heaven-Piercing Ice Wall":
                    R.StartCoroutine(Glacier(c));
                    break;

                case "Flashfreeze Heatwave":
                    R.StartCoroutine(Heatwave(c));
                    break;

                // --- Decay
                case "Decay":
                    R.StartCoroutine(Decay(c));
                    break;

                case "Cremation":
                {
                    var blue = Col(c, new Color(0.3f, 0.55f, 1f));
                    float dps = c.amount, burn = Mathf.Max(0.5f, c.duration);
                    // The cone spreads 50 degrees and hits once with half the per-second value.
                    // Every unit it touches also gets a burn at the full value for the burn time.
                    // With 35 burn per second, the initial hit is 17.5.
                    MC_AnimeKit.Cone(c, Aim(c, c.radius + 5f), Mathf.Max(3f, c.radius), 50f, dps * 0.5f,
                        5f, 2f, blue, delegate (DataHandler d) { MC_AnimeKit.Burn(c, d, dps, burn); }, 1);
                    MC_FxPlus.Flames(c.data.mainRig.transform, blue, 1.5f, 70f, 2f, 0.4f, 0.45f);
                    // Leaves a fire scar half the reach ahead of the caster's feet, sized at 0.4
                    // of the reach.
                    MC_Feel.Scar(c.Feet + c.Forward * c.radius * 0.5f, c.radius * 0.4f, MC_Element.Fire);
                    break;
                }

                case "Recipro Burst":
                {
                    var col = Col(c, new Color(0.4f, 0.7f, 1f));
                    // Count is clamped to 1..10 kicks, each on one of the nearest foes within at
                    // least 3 m.
                    var foes = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 10), Mathf.Max(3f, c.radius));
                    // Feet may be missing on some rigs, so the body transform stands in for each
                    // foot.
                    MC_FxPlus.Flames(c.data.footLeft != null ? c.data.footLeft : c.data.mainRig.transform,
                        col, 1.2f, 80f, 0.8f, 0.15f, 0.3f);
                    MC_FxPlus.Flames(c.data.footRight != null ? c.data.footRight : c.data.mainRig.transform,
                        col, 1.2f, 80f, 0.8f, 0.15f, 0.3f);
                    MC_FxReworkAb.DashFx(c, col, 1f);
                    // DashThrough visits the foes with a 0.12 s gap. At each one the delegate
                    // draws a thin slash across the dash line and launches the foe outward and up.
                    R.StartCoroutine(MC_AnimeKit.DashThrough(c, foes, c.amount, col, 0.12f,
                        delegate (DataHandler d)
                        {
                            MC_SlashVary.Arc(MC_SlashVary.Look.Thin, c.data, d.mainRig.position,
                                Flat(d.mainRig.position - c.Pos),
                                Vector3.Cross(Flat(d.mainRig.position - c.Pos), Vector3.up), 1.4f, 200f, col, 0.25f, 0.4f);
                            MC_UnitOps.Impulse(d, Flat(d.mainRig.position - c.Pos) * 12f + Vector3.up * 8f);
                        }));
                    break;
                }

                case "Red Riot Unbreakable":
                {
                    var crimson = Col(c, new Color(0.85f, 0.2f, 0.15f));
                    // Duration floors at half a second so the hardening never vanishes on the same
                    // frame.
                    float secs = Mathf.Max(0.5f, c.duration);
                    // The damage-reduction percentage goes into Aura as a 0..1 fraction; 85
                    // becomes 0.85.
                    MC_AnimeKit.Aura(c, secs, crimson, 0.85f, 0.2f, Mathf.Clamp01(c.amount / 100f), 0f, 0f, null, 1f);
                    // Hardening, the body tint and the aura all share the same seconds, so they
                    // end together.
                    MC_FxRework.Hardening(c.data, secs);
                    MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(0.6f, 0.2f, 0.15f), secs, 0.5f, 0f, 0.4f));
                    MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, crimson, 0.4f);
                    MC_Feel.RaiseDebris(c.Feet, 0.5f, 0.6f, 8);
                    Shout(c, "UNBREAKABLE!", crimson);
                    break;
                }

                case "Dark Shadow":
                    R.StartCoroutine(DarkShadow(c));
                    break;

                case "Overhaul":
                    R.StartCoroutine(Overhaul(c));
                    break;

                case "Star Finger":
                {
                    // The finger is a straight segment starting 0.6 m in front of the chest, at
                    // least 2 m long.
                    var steel = new Color(0.55f, 0.35f, 1f);
                    var d = Aim(c, c.radius + 3f);
                    var star = Stand(c, n, "Star Platinum", steel, "ORA!", 1.1f, 0.9f);
                    Vector3 from = c.Pos + Vector3.up * 0.4f + d * 0.6f, to = from + d * Mathf.Max(2f, c.radius);
                    // The Stand may be null when hidden or when summoning failed; the hit still
                    // lands without it.
                    if (star != null) { star.Anchor(c.Pos + d * 0.6f, to); star.Punch(to, 0, 0.25f); }
                    MC_FxPlus.Beam(new[] { from, to }, steel, 0.35f, 0.4f, 0.7f);
                    MC_FxPlus.Beam(new[] { from, to }, Color.white, 0.1f, 0.3f, 0.7f);
                    MC_FxPlus.Glow(to, steel, 2f, 0.3f, true);
                    // Scans every unit instead of using Foes, because the hit test is distance to
                    // the finger segment rather than to a point.
                    foreach (var foe in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(foe) || foe.team == c.Team) continue;
                        float along = MC_AnimeKit.SegDist(foe.mainRig.position, from, to);
                        // Only units within 0.9 m of the segment are hit; everything past that is
                        // skipped. Each unit is hit once per cast.
                        if (along > 0.9f) continue;
                        Hurt(c, foe, c.amount, d * 10f, 2f);
                        MC_Vfx.Burst(foe.mainRig.position, steel, 25, 6, 0.25f, 0.4f, 0.3f, 0.2f);
                    }
                    // A short hit-stop sells the impact once, after every hit has been applied.
                    MC_Vfx.HitStop(0.08f);
                    break;
                }

                case "The Hand - Erase":
                {
                    // Range is at least 3 m. With no target, nothing happens, not even the Stand.
                    var foe = T(c, Mathf.Max(3f, c.radius));
                    if (foe == null) break;
                    var handBlue = new Color(0.35f, 0.5f, 1f);
                    var hand = Stand(c, n, "The Hand", handBlue, "Za Hando!", 1.1f, 0.9f);

                    // The target position and flat direction are taken once, so the erase lines
                    // are drawn to where the target stood at cast time.
                    var foeAt = foe.mainRig.position; var dir = Flat(foeAt - c.Pos);
                    if (hand != null) { hand.Anchor(c.Pos + dir * 0.6f, foeAt); hand.Punch(c.Pos + dir * 2f, 1, 0.2f); }
                    var at = c.Pos + dir * 1.5f + Vector3.up * 0.3f;
                    var side = Vector3.Cross(Vector3.up, dir);
                    // One dark wide line for the erased strip and two thin blue edges offset 0.32
                    // m to each side.
                    MC_FxPlus.Beam(new[] { at, foeAt + Vector3.up * 0.3f },
                        new Color(0, 0, 0.02f, 0.95f), 0.6f, 0.9f, 0.7f);
                    MC_FxPlus.Beam(new[] { at + side * 0.32f, foeAt + side * 0.32f + Vector3.up * 0.3f },
                        handBlue, 0.08f, 0.6f, 0.7f);
                    MC_FxPlus.Beam(new[] { at - side * 0.32f, foeAt - side * 0.32f + Vector3.up * 0.3f },
                        handBlue, 0.08f, 0.6f, 0.7f);

                    // Teleport takes a displacement, which is why the target's own position is
                    // subtracted. The target ends up 1.4 m in front of the caster along the
                    // original direction.
                    if (B(c, n, "t1"))
                        MC_UnitOps.Teleport(foe, c.Pos + dir * 1.4f - foeAt);
                    MC_FxPlus.Glow(foe.mainRig.position, handBlue, 2.5f, 0.3f, true);
                    // The damage lands with no push, so the target stays where the erase placed
                    // it.
                    Hurt(c, foe, c.amount, Vector3.zero, 0.5f);
                    // The fixed 0.6 s stun does not depend on the slot's numbers.
                    Stun(foe, 0.6f);
                    MC_FloatText.Show(foe.mainRig.transform, "ERASED", handBlue);
                    break;
                }

                case "Crazy Diamond - Restore":
                {
                    var pink = new Color(1f, 0.55f, 0.85f);
                    var diamond = Stand(c, n, "Crazy Diamond", pink, "DORA!", 1.1f, 1f);
                    if (diamond != null) diamond.Punch(c.Pos + c.Forward * 1.5f, 0, 0.15f);
                    // Read once before the loop so every ally gets the same cleanse decision.
                    bool cleanse = B(c, n, "t1");
                    foreach (var d in MC_PFx.Units())
                    {
                        // Only living members of the caster's team count, and the caster itself
                        // qualifies when it is within the radius.
                        if (!MC_PFx.Alive(d) || d.team != c.Team) continue;
                        // Distance is measured in 3D from the caster's position.
                        if ((d.mainRig.position - c.Pos).magnitude > c.radius) continue;
                        MC_PFx.Heal(d, c.amount);
                        // Ends every status runner on the ally except the Shock and Unbreakable
                        // kinds, so those two survive a cleanse.
                        if (cleanse)
                            foreach (var r in d.unit.GetComponents<MC_StatusRunner>())
                                if (r.kind != MC_StatusRunner.Kind.Shock &&
                                    r.kind != MC_StatusRunner.Kind.Unbreakable)
                                    r.End();
                        // Four pink sparkles at random spots within 0.6 m of each healed ally.
                        for (int i = 0; i < 4; i++)
                            MC_FxPlus.Glow(d.mainRig.position + Random.insideUnitSphere * 0.6f, pink,
                                0.7f, 0.5f, true);
                        MC_FxRework.Cube(d.mainRig.position, 0.9f, pink, 0.4f);
                    }
                    MC_FxPlus.Shockwave(c.Feet, 0.3f, c.radius, pink, 0.6f);
                    break;
                }

                case "Life Shot":
                {
                    // Range is at least 2 m; with no target the case ends without effect.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var gold = new Color(1f, 0.85f, 0.25f);
                    var geb = Stand(c, n, "Gold Experience", gold, "MUDA!", 1.1f, 0.9f);
                    if (geb != null) { geb.Anchor(c.Pos + Flat(foe.mainRig.position - c.Pos) * 0.5f, foe.mainRig.position); geb.Punch(foe.mainRig.position, 0, 0.15f); }
                    float secs = Mathf.Max(0.5f, c.duration);
                    Hurt(c, foe, c.amount, Vector3.zero, 0.5f);
                    // Slows the target for the full duration through the shared timed-buff channel
                    // under its own key, so it does not overwrite other slows.
                    MC_TimedBuff.For(foe)?.Set("mc_lifeshot", 0.2f, -0.6f, 0f, secs);
                    // Reuses an existing MC_Vulnerable component if there is one. A second Life
                    // Shot overwrites its fields and restarts the timer instead of stacking.
                    var ls = foe.unit.GetComponent<MC_Vulnerable>() ?? foe.unit.gameObject.AddComponent<MC_Vulnerable>();
                    // o1 percent becomes a fraction: 100 becomes 1.0, and a negative setting
                    // clamps to 0. The caster is recorded as the one who applied it.
                    ls.extra = Mathf.Max(0f, F(c, n, "o1")) / 100f; ls.until = Time.time + secs; ls.by = c.unit;
                    // The afterimage and sparkle visuals run for the same seconds as the debuff.
                    R.StartCoroutine(LifeShotLook(foe, secs));
                    MC_FloatText.Show(foe.mainRig.transform, "TOO SLOW...", gold);
                    break;
                }

                case "Stone Free - String Net":
                    R.StartCoroutine(StringNet(c, n));
                    break;

                case "Tusk Act 4":
                    R.StartCoroutine(Tusk(c, n));
                    break;

                case "Love Train":
                {
                    var shield = new Color(1f, 0.95f, 0.75f);
                    // Duration floors at half a second for both the protection and the light
                    // curtain.
                    float secs = Mathf.Max(0.5f, c.duration);
                    var d4c = Stand(c, n, "D4C", new Color(0.45f, 0.55f, 1f), "Dojyaaan!");
                    Shout(c, "LOVE TRAIN", shield);
                    foreach (var ally in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(ally) || ally.team != c.Team) continue;
                        // The caster always qualifies. Other allies are included only when the t1
                        // toggle is on.
                        if (ally != c.data && !B(c, n, "t1")) continue;
                        // Allies also have to be within the radius, measured from the caster.
                        if (ally != c.data && ((ally.mainRig.position - c.Pos).magnitude) > c.radius) continue;
                        // MC_TimeStop.Protect is what makes the move work, called for each
                        // protected unit with the caster as owner.
                        MC_TimeStop.Protect(ally, c.data, secs, 0, true);
                        // A shield dome is drawn at each protected unit's feet and attached to its
                        // body.
                        MC_FxRework.Go(MC_FxPlus.Shield(MC_PFx.Ground(ally.mainRig.position), 1f, secs,
                            new Color(1f, 0.95f, 0.75f, 0.35f), null, ally.mainRig.transform));
                    }
                    // The curtain follows the caster only, even when allies are protected too.
                    R.StartCoroutine(LightCurtain(c.data, secs, shield));
                    break;
                }

                case "Golden Spin":
                    R.StartCoroutine(GoldenSpin(c));
                    break;

                case "Hermit Purple":
                    R.StartCoroutine(HermitPurple(c, n));
                    break;

                case "Echoes Act 3 - Freeze":
                {
                    // Range is at least 3 m; with no target the case ends early.
                    var foe = T(c, Mathf.Max(3f, c.radius));
                    if (foe == null) break;
                    var echoes = new Color(0.3f, 1f, 0.5f);
                    var frog = Stand(c, n, "Echoes Act 3", echoes, "S-H-I-T!", 0.9f, 1f);
                    // Pin duration floors at 0.3 s.
                    if (frog != null) frog.Punch(foe.mainRig.position, 0, 0.2f); var secs = Mathf.Max(0.3f, c.duration);
                    MC_FloatText.Show(foe.mainRig.transform, "3 FREEZE!", echoes);
                    // A strong downward impulse slams the target to the ground before the hold
                    // starts.
                    MC_UnitOps.Impulse(foe, Vector3.down * 25f); var at = MC_PFx.Ground(foe.mainRig.position);
                    MC_FxPlus.Shockwave(at, 0.3f, 2.5f, echoes, 0.5f); MC_Feel.Scar(at, 1.4f, MC_Element.Sonic); MC_Feel.RaiseDebris(at, 0.6f, 0.6f, 8);
                    // The hold and the crush hit wait 0.25 s, so the slam can land first, and are
                    // skipped if the target died meanwhile. The hold ends secs after that delay,
                    // not after the cast.
                    MC_PQ.Later(0.25f, delegate { if (MC_PFx.Alive(foe)) { MC_Freeze.HoldUnit(foe, "echoes", Time.time + secs, false, 1f); 
                        // Crush damage is amount times o1. Negative o1 clamps to zero damage; with
                        // amount 40 and o1 1.5 it deals 60.
                        Hurt(c, foe, c.amount * Mathf.Max(0f, F(c, n, "o1")), Vector3.zero); MC_StatusFx.Show(foe, "mark", secs); } });
                    // Draws pressure rings under the target every 0.35 s while it is pinned and
                    // alive.
                    R.StartCoroutine(Pressed(foe, at, secs, echoes));
                    break;
                }

                case "Heavy Weather":
                    R.StartCoroutine(HeavyWeather(c, n));
                    break;

                case "Purple Haze Virus":
                {
                    var purple = Col(c, new Color(0.7f, 0.3f, 1f));
                    // Aims at a target within 25 m, or 6 m ahead when there is none.
                    var at = Spot(c, 25f, 6f);
                    // The returned Stand is not kept; only its appearance matters here.
                    Stand(c, n, "Purple Haze", purple, "UBASHAAA!", 1.1f, 1f);
                    // Capsule count from the slot, rounded and clamped to 1..12: a setting of 6.4
                    // gives 6.
                    int n2 = Mathf.Clamp(Mathf.RoundToInt(F(c, n, "o1")), 1, 12);
                    for (int i = 0; i < n2; i++)
                    {
                        // Each capsule bursts at a random spot within 60% of the radius, half a
                        // metre up.
                        var spot = at + Flat(Random.onUnitSphere) * Random.value * c.radius * 0.6f
                            + Vector3.up * 0.5f;
                        MC_FxPlus.Glow(spot, purple, 0.8f, 0.3f, true);
                        MC_Vfx.Burst(spot, new Color(0.9f, 0.9f, 1f), 8, 4, 0.08f, 0.3f, 1f, 0.05f);
                    }
                    MC_FxRework.PoisonFx(MC_PFx.Ground(at), Mathf.Max(1f, c.radius), Mathf.Max(0.5f, c.duration), purple);
                    // The zone runner does all of the damage: amount for the duration within the
                    // radius, against units not on the caster's team, credited to the caster's
                    // unit.
                    MC_ZoneRunner.Create(MC_PFx.Ground(at), Mathf.Max(1f, c.radius), Mathf.Max(0.5f, c.duration),
                        c.amount, 0f, null, null, c.Team, true, c.unit, purple);
                    break;
                }

                case "Whitesnake - Disc Steal":
                {
                    // Range is at least 2 m; with no target the case ends early.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var white = new Color(0.85f, 0.85f, 0.95f);
                    var white_snake = Stand(c, n, "Whitesnake", white, "...", 1.1f, 1f);
                    // Uses the head bone when the rig has one, otherwise a point 0.8 m above the
                    // body.
                    var mouth = foe.head != null ? foe.head.position
                        : foe.mainRig.position + Vector3.up * 0.8f;
                    if (white_snake != null) { white_snake.Anchor(c.Pos + Flat(foe.mainRig.position - c.Pos) * 0.7f, mouth); white_snake.Punch(mouth, 0, 0.3f); }
                    float secs = Mathf.Max(0.5f, c.duration);
                    // Adds or reuses the silence marker and sets its end time. A repeat cast
                    // extends or shortens it to the new end rather than adding time.
                    var sil = foe.unit.GetComponent<MC_Silenced>() ?? foe.unit.gameObject.AddComponent<MC_Silenced>();
                    sil.until = Time.time + secs;
                    // A mild slow and a lowered second value for the duration, under the disc key.
                    MC_TimedBuff.For(foe)?.Set("mc_disc", 0.85f, -0.5f, 0f, secs);
                    // The daze length comes from o1 and is independent of the silence duration;
                    // Stun floors it at 0.1 s.
                    Stun(foe, F(c, n, "o1"));
                    var disc = MC_FxRework.Disc(white, 0.35f);
                    disc.transform.position = mouth; // the disc starts at the target's head and floats to its new owner
                    // Faces the disc toward the caster and tips it 90 degrees so it reads as a
                    // flat disc.
                    disc.transform.rotation = Quaternion.LookRotation(Flat(c.Pos - mouth)) * Quaternion.Euler(90f, 0f, 0f);
                    // FloatDisc caps its own lifetime at 6 seconds even when the silence lasts
                    // longer.
                    R.StartCoroutine(FloatDisc(disc.transform, c.data, secs));
                    MC_FloatText.Show(foe.mainRig.transform, "DISC STOLEN", white);
                    break;
                }

                case "Maximum Meteor":
                    R.StartCoroutine(MaxMeteor(c));
                    break;

                case "Ember Insects":
                {
                    var fire = Col(c, new Color(1f, 0.5f, 0.15f));
                    // Foes are gathered once at cast time, within at least 3 m of the caster.
                    var foes = Foes(c, c.Pos, Mathf.Max(3f, c.radius));
                    // Insect count is clamped to 1..20.
                    int n2 = Mathf.Clamp(c.count, 1, 20);
                    float dmg = c.amount;
                    for (int i = 0; i < n2; i++)
                    {
                        // Insects are spread round-robin over the foes. With 6 insects and 4 foes
                        // the targets are 0, 1, 2, 3, 0, 1; with no foes each insect flies to a
                        // fallback point ahead.
                        var foe = foes.Count > 0 ? foes[i % foes.Count] : null;
                        var bug = MC_AnimeKit.Orb(fire, 0.25f);
                        MC_FxPlus.Flames(bug.transform, fire, 6f, 40f, 0.3f, 0.08f, 0.15f);
                        var start = c.Pos + Vector3.up * 0.8f + Random.insideUnitSphere * 0.8f;
                        // The Fly enumerator is created now but Later only starts driving it after
                        // a delay of 0.08 s per insect. Later insects also fly slightly faster (14
                        // + i).
                        R.StartCoroutine(Later(i * 0.08f,
                            MC_AnimeKit.Fly(c, bug, start, foe,
                                start + c.Forward * 12f + Random.insideUnitSphere * 3f, 14f + i,
                                delegate (Vector3 at)
                                {
                                    MC_Fx3.Fireball(at, 1.2f, fire);
                                    // Each burst hits everything within 1.5 m of where the insect
                                    // lands, so one insect can damage several foes and a foe can
                                    // be hit by several insects.
                                    foreach (var d in Foes(c, at, 1.5f))
                                    {
                                        Hurt(c, d, dmg, Flat(d.mainRig.position - at) * 3f, 1f);
                                        MC_AnimeKit.Burn(c, d, 10f, 2f);
                                    }
                                }, false, 0f, 40f)));
                    }
                    break;
                }

                case "Disaster Flames - Volcano":
                    R.StartCoroutine(Volcano(c));
                    break;

                case "Idle Transfiguration":
                {
                    // Range is at least 2 m; the reshaping itself happens in the coroutine.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var soul = Col(c, new Color(0.45f, 0.6f, 0.75f));
                    R.StartCoroutine(Transfigure(c, foe, soul));
                    break;
                }

                case "Ratio Technique":
                {
                    // Range is at least 2 m; with no target nothing happens.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var gold = Col(c, new Color(1f, 0.85f, 0.3f));
                    R.StartCoroutine(Ratio(c, foe, gold));
                    break;
                }

                case "Overtime":
                {
                    var gold = Col(c, new Color(1f, 0.8f, 0.3f));
                    // Duration floors at half a second.
                    float secs = Mathf.Max(0.5f, c.duration);
                    // The power percentage enters Aura as a fraction: 60 becomes 0.6.
                    MC_AnimeKit.Aura(c, secs, gold, 1.25f, c.amount / 100f, 0.15f, 0f, 0f, null, 1f);
                    MC_FxPlus.Flames(c.data.mainRig.transform, gold, secs, 30f, 1.6f, 0.4f, 0.35f);
                    MC_FxPlus.Pillar(c.Feet, gold, 0.8f, 5f, 0.6f);
                    Shout(c, "OVERTIME", gold);
                    break;
                }

                case "Straw Doll - Hairpin":
                    R.StartCoroutine(Hairpin(c));
                    break;

                case "Piercing Blood":
                {
                    // Slot colour overrides the blood red.
                    var red = Col(c, new Color(0.85f, 0.05f, 0.1f));
                    MC_FxPlus.Glow(HandPos(c), red, 1.2f, 0.5f, true);
                    // The swirl sits on the right hand when the rig has one.
                    MC_FxSwirl.Make(c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform,
                        red, 0.25f, 0.1f, 0.5f, 3, 1200f, default(Vector3));
                    // A thin (0.28), short-lived (0.35 s) beam, at least 5 m long, unlike the
                    // wide, long beams of Prominence Burn and Pure Love Cannon.
                    R.StartCoroutine(MC_AnimeKit.Beam(c, Aim(c, c.radius + 10f), Mathf.Max(5f, c.radius),
                        0.28f, c.amount, 0.45f, 0.35f, red, 8f, null));
                    break;
                }

                case "Supernova":
                    R.StartCoroutine(Supernova(c));
                    break;

                case "Max Elephant":
                    R.StartCoroutine(MaxElephant(c));
                    break;

                case "Pure Love Cannon":
                {
                    var pink = Col(c, new Color(1f, 0.6f, 0.95f));
                    // The manifestation point is 1.5 m behind the caster and 2.5 m up.
                    var manif = c.Pos - c.Forward * 1.5f + Vector3.up * 2.5f; // behind the caster
                    MC_FxPlus.Glow(manif, new Color(0.9f, 0.85f, 1f), 7f, c.duration + 1.4f, false);
                    MC_FxSwirl.Make(null, pink, 2.5f, 3.5f, c.duration + 1.2f, 6, 120f, manif);
                    MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.8f, 0.75f, 0.9f, 0.6f),
                        c.duration + 1f, 25, 1.5f, 2f);
                    Shout(c, "RIKA!", pink);
                    // The widest beam in the kit (3.2), at least 5 m long and lasting at least 0.2
                    // s.
                    R.StartCoroutine(MC_AnimeKit.Beam(c, Aim(c, c.radius + 10f), Mathf.Max(5f, c.radius),
                        3.2f, c.amount, 0.9f, Mathf.Max(0.2f, c.duration), pink, 30f, null));
                    break;
                }

                case "Jackpot":
                    R.StartCoroutine(Jackpot(c, n));
                    break;

                case "Simple Domain":
                    R.StartCoroutine(SimpleDomain(c));
                    break;

                case "Inverted Spear of Heaven":
                {
                    // Range is at least 2 m; with no target the case ends.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var stone = Col(c, new Color(0.75f, 0.8f, 0.9f));
                    var origin = c.Pos;
                    var dir = Flat(foe.mainRig.position - origin);
                    // Teleports the caster to 1.2 m short of the target along the flat line to it;
                    // the displacement is measured from the caster's position at the start of the
                    // move.
                    MC_UnitOps.Teleport(c.data, foe.mainRig.position - dir * 1.2f - origin);
                    var to = foe.mainRig.position;
                    MC_FxPlus.Beam(new[] { to - dir * 1.5f + Vector3.up * 0.2f,
                        to + dir * 2.5f + Vector3.up * 0.2f }, stone, 0.1f, 0.4f, 0.7f);
                    MC_FxPlus.Beam(new[] { to - dir * 1.5f + Vector3.up * 0.2f,
                        to + dir * 2.5f + Vector3.up * 0.2f }, Color.white, 0.04f, 0.3f, 0.7f);
                    MC_FxPlus.Glow(to, Color.white, 2.5f, 0.25f, true);
                    MC_FxRework.Ring(to, dir, stone, 0.3f, 1.8f, 0.3f);
                    // The flag is set only around this one Hurt call. finally clears it even if
                    // Hurt throws, so later damage from anything else is not left ignoring
                    // defences.
                    MC_CombatHooks.IgnoreDefences = true;
                    try { Hurt(c, foe, c.amount, dir * 6f, 1f); }
                    finally { MC_CombatHooks.IgnoreDefences = false; }
                    // The silence lasts at least half a second, and a repeat cast resets the end
                    // time.
                    var sil = foe.unit.GetComponent<MC_Silenced>() ?? foe.unit.gameObject.AddComponent<MC_Silenced>();
                    sil.until = Time.time + Mathf.Max(0.5f, c.duration);
                    MC_FloatText.Show(foe.mainRig.transform, "TECHNIQUE NULLIFIED", stone);
                    // Hit-stop after the stab and silence have both been applied.
                    MC_Vfx.HitStop(0.08f);
                    break;
                }

                // Originals
                case "Black Hole":
                    // Originals that need time to play out run as coroutines; the name is passed
                    // along where options are read.
                    R.StartCoroutine(BlackHole(c, n));
                    break;

                case "Stellar Detonation":
                    R.StartCoroutine(Stellar(c));
                    break;

                case "Chrono Rift":
                    R.StartCoroutine(ChronoRift(c, n));
                    break;

                case "Orbital Strike":
                    R.StartCoroutine(Orbital(c));
                    break;

                case "Meteor Shower":
                    R.StartCoroutine(MeteorShower(c));
                    break;

                case "Phoenix Rebirth":
                {
                    // Slot colour overrides the fire orange.
                    var hot = Col(c, new Color(1f, 0.5f, 0.1f));
                    // Heals a percentage of max health, clamped to 0..100%: 50% of 400 is 200.
                    MC_PFx.Heal(c.data, c.data.maxHealth * Mathf.Clamp(c.amount, 0f, 100f) / 100f);
                    // Draws the fire wings on the caster for 2 seconds.
                    R.StartCoroutine(Wings(c.data, hot, 2f));
                    MC_FxRework.FireNova(c.Feet, Mathf.Max(1f, c.radius), hot);
                    MC_FxPlus.Pillar(c.Feet, hot, 1.2f, 10f, 1f);
                    MC_FxPlus.Glow(c.Pos, new Color(1f, 0.85f, 0.4f), 6f, 0.5f, true);
                    // Foes are gathered once, within the radius of the caster's position.
                    foreach (var d in Foes(c, c.Pos, c.radius))
                    {
                        // The fire burst deals a fixed 30 and does not use amount, which goes to
                        // the heal instead.
                        Hurt(c, d, 30f, Flat(d.mainRig.position - c.Pos) * 8f, 3f);
                        // The burn uses the slot's burn time.
                        MC_AnimeKit.Burn(c, d, 20f, c.duration);
                    }
                    Shout(c, "REBIRTH", hot);
                    break;
                }

                case "Thunder God's Judgment":
                    R.StartCoroutine(Judgment(c));
                    break;

                case "Blood Moon":
                    R.StartCoroutine(BloodMoon(c, n));
                    break;

                case "Dragon Spirit":
                    R.StartCoroutine(DragonSpirit(c));
                    break;

                case "Crystal Prison":
                    R.StartCoroutine(CrystalPrison(c));
                    break;

                case "Soul Harvest":
                    R.StartCoroutine(SoulHarvest(c));
                    break;

                case "Void Rift":
                    R.StartCoroutine(VoidRift(c));
                    break;

                case "Starfall Blade":
                    R.StartCoroutine(Starfall(c));
                    break;

                case "Earthquake Fissure":
                    R.StartCoroutine(Fissure(c));
                    break;

                case "Space Ripper Stingy Eyes":
                {
                    var hot = new Color(0.95f, 0.95f, 1f);
                    // Aim search range is 3 m past the jet length.
                    var dir = Aim(c, c.radius + 3f);
                    // The jets start at eye height, 0.75 m up, and 0.2 m forward of the body.
                    var origin = c.data.mainRig.transform.position + Vector3.up * 0.75f + dir * 0.2f;
                    var end = origin + dir * Mathf.Max(3f, c.radius);
                    // Two parallel jets 0.16 m apart, one on each side of the centre line.
                    var side = Vector3.Cross(Vector3.up, dir) * 0.08f;
                    MC_FxPlus.Beam(new[] { origin - side, end - side }, hot, 0.06f, 0.25f, 0.7f);
                    MC_FxPlus.Beam(new[] { origin + side, end + side }, hot, 0.06f, 0.25f, 0.7f);
                    MC_FxPlus.Glow(origin, Color.white, 0.6f, 0.15f, true);
                    foreach (var d in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(d) || d.team == c.Team) continue;
                        // Only enemies within 0.6 m of the jets' line are hit, measured at the jets' height.
                        if (MC_AnimeKit.SegDist(d.mainRig.position + Vector3.up * 0.75f, origin, end) > 0.6f) continue;
                        // Each enemy near the line is hit once, with a small push along the jets
                        // and no upward kick.
                        Hurt(c, d, c.amount, dir * 4f);
                        MC_FxPlus.Streaks(d.mainRig.position, hot, 10, 6, 0.2f, 0.05f, 0.5f);
                    }
                    break;
                }

                case "Vaporization Freezing":
                {
                    // Range is at least 2 m; with no target the case ends.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var ice = new Color(0.7f, 0.9f, 1f);
                    // Freeze duration floors at 0.3 s.
                    float secs = Mathf.Max(0.3f, c.duration);
                    // Damage lands with no push or lift, so the frozen target stays in place.
                    Hurt(c, foe, c.amount, Vector3.zero, 0f);
                    // A fresh object key makes this hold distinct from every other hold on the
                    // unit, so the thaw releases only this freeze.
                    object key = new object();
                    MC_Freeze.HoldUnit(foe, key, Time.time + secs);
                    // Later waits secs and then runs Thaw with the same key, so the release
                    // matches the hold's end time.
                    R.StartCoroutine(Later(secs, Thaw(foe, key, ice)));
                    MC_FxPlus.Glow(foe.mainRig.position, ice, 2.2f, 0.4f, true);
                    MC_FxPlus.Streaks(foe.mainRig.position, ice, 18, 3f, 0.6f, 0.08f, -0.2f);
                    MC_WorldText.Show(foe.mainRig.position + Vector3.up * 1.6f, "FROZEN", ice, 0.9f, 1f, true, default(Vector3));
                    break;
                }

                case "Star Platinum Smash":
                {
                    // Range is at least 2 m; with no target the case ends.
                    var foe = T(c, Mathf.Max(2f, c.radius));
                    if (foe == null) break;
                    var steel = new Color(0.55f, 0.35f, 1f);
                    var dir = MC_AnimeKit.Flat(foe.mainRig.position - c.Pos);
                    // The Stand is anchored 1.1 m in front of the target, facing it.
                    var star = Stand(c, n, "Star Platinum", steel, "ORA!", 1.15f, 0.9f);
                    if (star != null) { star.Anchor(foe.mainRig.position - dir * 1.1f, foe.mainRig.position); star.Punch(foe.mainRig.position, 1, 0.16f); }
                    // A strong push along the line from caster to target (18) plus an upward kick
                    // of 5 gives the launch.
                    Hurt(c, foe, c.amount, dir * 18f, 5f);
                    MC_FxPlus.Glow(foe.mainRig.position, Color.white, 2.6f, 0.2f, true);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(foe.mainRig.position), 0.3f, 3.5f, steel, 0.4f);
                    MC_Stands.Cry(foe.mainRig.position + Vector3.up * 1.6f, "ORA!", steel, 1.3f);
                    MC_Vfx.HitStop(0.1f);
                    break;
                }

                case "Life Giver":
                {
                    var air = new Color(0.35f, 0.8f, 0.35f);
                    // Snake count is clamped to 1..6, on the nearest foes within at least 3 m.
                    var foes = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 6), Mathf.Max(3f, c.radius));
                    var gy = Stand(c, n, "Gold Experience", new Color(0.95f, 0.85f, 0.25f), "MUDA!", 1.05f, 1f);
                    foreach (var foe in foes)
                    {
                        // Each snake starts within 0.6 m of the caster's ground spot, with its
                        // height pinned just above the ground.
                        var at = MC_PFx.Ground(c.Pos) + Random.insideUnitSphere.normalized * 0.6f;
                        at.y = MC_PFx.Ground(c.Pos).y + 0.1f;
                        // A three-point line arching 0.6 m up at its midpoint, from the snake's
                        // start to the foe.
                        MC_FxPlus.Beam(new[] { at, Vector3.Lerp(at, foe.mainRig.position, 0.5f) + Vector3.up * 0.6f,
                            foe.mainRig.position }, air, 0.12f, 0.35f, 0.7f);
                        Hurt(c, foe, c.amount, MC_AnimeKit.Flat(foe.mainRig.position - c.Pos) * 1.5f);
                        // Slows each bitten foe for at least half a second.
                        MC_TimedBuff.For(foe)?.Set("mc_lifegiver", 0.6f, -0.2f, 0f, Mathf.Max(0.5f, c.duration));
                        MC_FxPlus.Glow(foe.mainRig.position, air, 1f, 0.25f, false);
                    }
                    break;
                }

                case "Life Mend":
                {
                    var gold = new Color(0.95f, 0.85f, 0.25f);
                    // Starts from the caster and its own health fraction. An ally is chosen only
                    // if its fraction is strictly lower, so on a tie the caster or the earlier
                    // ally is kept.
                    var mend = c.data;
                    // A caster with no max health counts as full (1.0), so any hurt ally in range
                    // is chosen over it.
                    float most = c.data.maxHealth > 0 ? c.data.health / c.data.maxHealth : 1f;
                    foreach (var ally in MC_PFx.Units())
                    {
                        // Allies with no max health are skipped so the division below never
                        // divides by zero.
                        if (!MC_PFx.Alive(ally) || ally.team != c.Team || ally.maxHealth <= 0) continue;
                        // Range floors at 2 m. Example: caster at 80%, ally A at 50%, ally B at
                        // 30%, both in range, gives B.
                        if ((ally.mainRig.position - c.Pos).magnitude > Mathf.Max(2f, c.radius)) continue;
                        float frac = ally.health / ally.maxHealth;
                        if (frac < most) { most = frac; mend = ally; }
                    }
                    var gg = Stand(c, n, "Gold Experience", gold, "MUDA!", 1.05f, 1f);
                    // Heals a flat amount, not a fraction of health.
                    MC_PFx.Heal(mend, c.amount);
                    MC_FxPlus.Glow(mend.mainRig.position, gold, 1.8f, 0.5f, false);
                    MC_FxPlus.Streaks(mend.mainRig.position, new Color(0.45f, 0.85f, 0.4f), 14, 2f, 0.8f, 0.08f, -0.5f);
                    break;
                }
                
                // A name in Entries with no case here makes Run report false, as if the move were
                // not this kit's.
                default:
                    return false;
            }

            // True even when a case broke early for lack of a target: the move counts as handled.
            return true;
        }

        // the coroutine runner
        private static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// Slot colour if one is set, otherwise the given default, resolved through
        /// MC_AnimeKit.Col.
        /// </summary>
        private static Color Col(MC_AbilityCtx c, Color def) => MC_AnimeKit.Col(c, def);

        // United States of Smash
        private static IEnumerator UnitedStates(MC_AbilityCtx c)
        {
            // The target is picked before the jump with a long 60 m range.
            var col = Col(c, new Color(0.6f, 1f, 0.45f));
            var foe = T(c, 60f);
            Shout(c, "UNITED STATES OF...", col);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, new Color(0.85f, 0.8f, 0.7f), 0.5f);
            MC_Feel.RaiseDebris(c.Feet, 0.8f, 0.6f, 10);
            // Launches the caster straight up, and MC_StayUpright keeps it upright for 1.4 s of
            // the flight.
            MC_UnitOps.Impulse(c.data, Vector3.up * 28f);
            MC_StayUpright.For(c.data, 1.4f);
            MC_Vfx.Trail(c.data.mainRig.transform, col, 0.6f, 0.4f, 1.3f);
            MC_FxRework.Go(MC_FxPlus.Crackle(c.data.mainRig.transform, col, 1.2f, 0.05f, 1.2f));
            // Airborne time before the dive. If the caster died in the air, nothing more happens.
            yield return new WaitForSeconds(0.6f);
            if (!MC_PFx.Alive(c.data)) yield break;
            // Re-targets if the first target died or was never found.
            if (foe == null || !MC_PFx.Alive(foe)) foe = T(c, 60f);
            // Without any target the impact lands 6 m ahead of the caster's current position.
            var at = MC_PFx.Ground(foe != null ? foe.mainRig.position : c.Pos + c.Forward * 6f);
            // Teleport takes a displacement, so the caster's position is subtracted; it arrives
            // 1.2 m above the impact point.
            MC_UnitOps.Teleport(c.data, at + Vector3.up * 1.2f - c.Pos);
            Shout(c, "SMASH!!", col);
            MC_Fx3.Punch(at + Vector3.up * 0.8f, Vector3.down, col, 3.5f);
            MC_FxPlus.Pillar(at, Color.white, c.radius * 0.5f, 25f, 0.8f);
            MC_FxPlus.Pillar(at, col, c.radius * 0.35f, 20f, 0.9f);
            MC_FxPlus.Shockwave(at, 0.5f, c.radius * 1.6f, Color.white, 0.6f);
            MC_FxPlus.Shockwave(at, 0.5f, c.radius * 1.2f, col, 0.8f);
            // The eruption size is radius / 3 clamped to 0.8..3: a radius of 7 gives about 2.33.
            MC_FxPlus.Eruption(at, new Color(0.7f, 0.62f, 0.5f),
                Mathf.Clamp(c.radius / 3f, 0.8f, 3f), true);
            MC_Feel.Scar(at, c.radius * 0.7f, MC_Element.Sonic);
            MC_Feel.PlayBass(at);
            // Every foe in the radius takes amount with a strong outward push (25) and lift (12).
            foreach (var d in Foes(c, at, c.radius))
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 25f, 12f);
            MC_Vfx.HitStop(0.15f);
            MC_CamShake.Shake(0.6f, 0.6f);
        }

        // Manchester Smash
        private static IEnumerator Manchester(MC_AbilityCtx c)
        {
            var col = Col(c, new Color(0.6f, 1f, 0.45f));
            // The target is searched within 30 m; without one the somersault aims 5 m ahead.
            var foe = T(c, 30f);
            var at = foe != null ? foe.mainRig.position : c.Pos + c.Forward * 5f;
            // The hop goes up 16 and toward the target; landing is forced by a teleport rather
            // than by physics.
            MC_UnitOps.Impulse(c.data, Vector3.up * 16f + Flat(at - c.Pos) * 6f);
            MC_StayUpright.For(c.data, 1f);
            MC_Vfx.Trail(c.data.mainRig.transform, col, 0.4f, 0.3f, 0.8f);
            yield return new WaitForSeconds(0.45f);
            if (!MC_PFx.Alive(c.data)) yield break;
            // The target's position is refreshed after the hop only if it is still alive;
            // otherwise the old point is used.
            if (foe != null && MC_PFx.Alive(foe)) at = foe.mainRig.position;
            var ground = MC_PFx.Ground(at);
            MC_UnitOps.Teleport(c.data, ground + Vector3.up * 1.5f - c.Pos);
            MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, c.data, ground + Vector3.up * 2f, Vector3.down,
                Vector3.Cross(c.Forward, Vector3.up), 2f, 160f, col, 0.3f, 0.6f);
            MC_FxPlus.Shockwave(ground, 0.3f, c.radius * 1.5f, col, 0.5f);
            // Eight spikes at 45-degree steps on a ring at 0.7 of the radius: with radius 4 they
            // stand 2.8 m out.
            for (int i = 0; i < 8; i++)
            {
                var dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                MC_Fx3.RockSpike(MC_PFx.Ground(ground + dir * c.radius * 0.7f), 1.4f, 0.6f, 1.5f);
            }
            MC_Feel.Scar(ground, c.radius * 0.6f, MC_Element.Sonic);
            // Foes in the radius are pushed out with 8 and thrown up with 9.
            foreach (var d in Foes(c, ground, c.radius))
                Hurt(c, d, c.amount, Flat(d.mainRig.position - ground) * 8f, 9f);
            MC_CamShake.Shake(0.4f, 0.4f);
            MC_Vfx.HitStop(0.1f);
        }

        // Blackwhip
        private static IEnumerator Blackwhip(MC_AbilityCtx c)
        {
            var dark = new Color(0.05f, 0.05f, 0.06f, 0.95f);
            var hero = Col(c, new Color(0.4f, 1f, 0.5f));
            // Whip count is clamped to 1..8 on the nearest foes within at least 3 m.
            var targets = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 8), Mathf.Max(3f, c.radius));
            var hand = HandPos(c);
            foreach (var foe in targets)
            {
                // Each whip gets a random phase so whips cast together do not overlap exactly.
                var pts = Wavy(hand, foe.mainRig.position, 0.6f, 3f, 20, Random.value * 6f);
                MC_FxPlus.Beam(pts, dark, 0.22f, 0.7f, 0.7f);
                MC_FxPlus.Beam(pts, hero, 0.06f, 0.5f, 0.7f);
            }
            // Whips are drawn first; the pull follows 0.15 s later.
            yield return new WaitForSeconds(0.15f);
            foreach (var foe in targets)
            {
                // Foes that died, or a caster that died, in the gap are skipped.
                if (!MC_PFx.Alive(foe) || !MC_PFx.Alive(c.data)) continue;
                // The pull aims from the foe toward a point on the caster's side along the flat
                // caster-to-foe line.
                var to = c.Pos + Flat(foe.mainRig.position - c.Pos) * 1.5f - foe.mainRig.position;
                // Pull strength is three times the gap but capped at 25, with a small lift of 3.
                MC_UnitOps.Impulse(foe, to.normalized * Mathf.Min(25f, to.magnitude * 3f) + Vector3.up * 3f);
                Hurt(c, foe, c.amount, Vector3.zero);
                // The stun uses the slot's tangle time, and the binding line is drawn for the same
                // duration.
                Stun(foe, c.duration);
                MC_FxPlus.Beam(Wavy(foe.mainRig.position, foe.mainRig.position + Vector3.up * 0.2f,
                    0.4f, 6f, 12, 0f), dark, 0.15f, c.duration, 0.7f);
            }
        }

        // Cluster
        private static IEnumerator Cluster(MC_AbilityCtx c)
        {
            var fire = Col(c, new Color(1f, 0.6f, 0.15f));
            var dir = Aim(c, c.radius + 5f);
            // Blast count is clamped to at least 2, which keeps the divisor below nonzero.
            int n = Mathf.Clamp(c.count, 2, 20);
            float len = Mathf.Max(3f, c.radius);
            for (int i = 0; i < n; i++)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                // Blasts are evenly spaced from 1.5 m out to 1.5 + length. With length 12 and 8
                // blasts the spacing is about 1.71 m: 1.5, 3.21 … 13.5.
                var at = MC_PFx.Ground(c.Pos + dir * (1.5f + len * i / (n - 1f))) + Vector3.up * 0.4f;
                MC_Fx3.Fireball(at, 1.5f, fire);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, 1.8f, fire, 0.3f);
                // Each blast hits within 1.8 m, so neighbouring blasts overlap and a foe standing
                // between two can be hit by both.
                foreach (var d in Foes(c, at, 1.8f))
                    Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 4f + dir * 4f, 3f);
                MC_CamShake.Shake(0.08f, 0.1f);
                // 0.07 s between blasts: 8 blasts take about half a second.
                yield return new WaitForSeconds(0.07f);
            }
        }

        // Heaven-Piercing Ice Wall
        private static IEnumerator Glacier(MC_AbilityCtx c)
        {
            var dir = Aim(c, c.radius + 5f);
            var side = Vector3.Cross(Vector3.up, dir);
            // Length floors at 4 m, and the number of steps is length / 1.2 rounded: 16 m gives 13
            // steps.
            float len = Mathf.Max(4f, c.radius);
            int steps = Mathf.RoundToInt(len / 1.2f);
            var hit = new HashSet<DataHandler>();
            MC_FxRework.FrostWave(c.Feet, 2f);
            for (int i = 0; i < steps; i++)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                // f runs from 1/steps up to exactly 1, so the last cluster sits at full length.
                float f = (i + 1f) / steps;
                var at = MC_PFx.Ground(c.Pos + dir * len * f);
                // Ice grows taller along the line, from 2 to 6 m.
                float h = Mathf.Lerp(2f, 6f, f);
                MC_Fx3.IceCluster(at, Mathf.Lerp(1.2f, 2.4f, f), 5f, 0f);
                MC_Fx3.Spike(at + side * 0.8f, (Vector3.up + side * 0.3f).normalized, h, 1f, 5f, 0f);
                MC_Fx3.Spike(at - side * 0.8f, (Vector3.up - side * 0.3f).normalized, h*0.8f, 0.9f, 5f, 0.02f);
                MC_Fx3.Spike(at, Vector3.up, h*1.2f, 1.2f, 5f, 0.04f);
                // The hit radius widens slightly along the line, from about 2.5 to 3.5 m.
                foreach (var d in Foes(c, at, 2.5f + f))
                {
                    // The set makes each foe take the damage and freeze only once, however many
                    // steps reach it.
                    if (!hit.Add(d)) continue;
                    Hurt(c, d, c.amount, Vector3.up * 2f, 4f);
                    Ice(d, c.duration, c.Pos);
                }
                MC_CamShake.Shake(0.1f, 0.1f);
                yield return new WaitForSeconds(0.04f);
            }
        }

        // Flashfreeze Heatwave
        private static IEnumerator Heatwave(MC_AbilityCtx c)
        {
            // Aims at a target within 30 m, or 6 m ahead.
            var at = Spot(c, 30f, 6f);
            var flat = MC_PFx.Ground(at);
            MC_FxRework.FrostWave(flat, Mathf.Max(1f, c.radius));
            // A short 0.7 s freeze that matches the wait before the heat blast.
            foreach (var d in Foes(c, at, c.radius))
                Ice(d, 0.7f, at);
            yield return new WaitForSeconds(0.7f);
            var fire = new Color(1f, 0.5f, 0.15f);
            MC_Fx3.Fireball(at, c.radius, fire);
            MC_FxRework.BigBang(flat + Vector3.up, c.radius, fire);
            MC_FxRework.Steam(flat, c.radius * 0.8f, 2f);
            MC_FxPlus.Streaks(flat + Vector3.up, new Color(0.8f, 0.95f, 1f), 40, 12f, 0.5f, 0.1f, 1f);
            // Foes are gathered again at the blast, so anyone who walked in during the freeze is
            // hit too.
            foreach (var d in Foes(c, at, c.radius))
            {
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 18f, 7f);
                // Adds a fixed 15-per-second burn for 3 s on top of the blast.
                MC_AnimeKit.Burn(c, d, 15f, 3f);
            }
            MC_CamShake.Shake(0.5f, 0.5f);
        }

        // Decay
        private static IEnumerator Decay(MC_AbilityCtx c)
        {
            var dust = new Color(0.55f, 0.5f, 0.45f);
            var glow = Col(c, new Color(0.7f, 0.3f, 0.35f));
            // The centre is fixed at the caster's feet at cast time; the ring does not follow the
            // caster.
            Vector3 centre = c.Feet;
            // next starts at zero, so the first pulse happens on the first frame.
            float secs = Mathf.Max(0.5f, c.duration), reach = Mathf.Max(2f, c.radius), next = 0;
            MC_FxPlus.Glow(HandPos(c), glow, 1.5f, 0.4f, true);
            float t0 = Time.time;
            var touched = new HashSet<DataHandler>();
            while (Time.time < t0 + secs)
            {
                // The front grows linearly from 0 to full reach over the duration: reach 10 over 3
                // s is about 3.3 m per second.
                float now = reach * Mathf.Clamp01((Time.time - t0) / secs);
                if (Time.time >= next)
                {
                    // Pulses every 0.2 s while the front itself is recomputed each frame.
                    next = Time.time + 0.2f;
                    // Six crack segments in random directions per pulse, each trailing 1.5 m
                    // behind the front and lasting past the spread.
                    for (int i = 0; i < 6; i++)
                    {
                        var dir = Quaternion.AngleAxis(Random.value * 360f, Vector3.up) * Vector3.forward;
                        var from = MC_PFx.Ground(centre + dir * Mathf.Max(0f, now - 1.5f)) + Vector3.up * 0.04f;
                        var to = MC_PFx.Ground(centre + dir * now) + Vector3.up * 0.04f;
                        MC_FxPlus.Beam(new[] { from, to }, new Color(0.12f, 0.08f, 0.08f, 0.9f), 0.12f,
                            secs + 2f, 0.7f);
                        MC_Vfx.Burst(to + Vector3.up * 0.2f, dust, 6, 1f, 0.35f, 1.2f, -0.2f, 0.3f);
                    }
                    MC_FxPlus.Shockwave(centre, Mathf.Max(0.1f, now - 0.5f), now,
                        new Color(glow.r, glow.g, glow.b, 0.5f), 0.3f);
                    // Hits foes within half a metre past the front, so the band already covered
                    // keeps taking damage too.
                    foreach (var d in Foes(c, centre, now + 0.5f))
                    {
                        // 0.2 of amount per pulse, at five pulses per second, works out to amount
                        // per second: with 25 that is 5 per pulse.
                        Hurt(c, d, c.amount * 0.2f, Vector3.zero);
                        MC_TimedBuff.For(d)?.Set("mc_decay", 0.6f, -0.2f, 0f, 1f);
                        // The tint and dust puff happen only on a foe's first contact; damage and
                        // slow repeat every pulse.
                        if (touched.Add(d))
                        {
                            MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.45f, 0.4f, 0.38f), 3f, 0.5f, 0f, 0.4f));
                            MC_FxPlus.Puffs(d.mainRig.transform, dust, 2f, 20, 0.6f, 0.8f);
                        }
                    }
                }
                // Yields every frame so the front's size stays smooth between pulses.
                yield return null;
            }
        }

        // Dark Shadow
        private static IEnumerator DarkShadow(MC_AbilityCtx c)
        {
            var dark = new Color(0.08f, 0.04f, 0.12f, 0.95f);
            var glow = Col(c, new Color(1f, 0.9f, 0.2f));
            var dir = Aim(c, c.radius + 5f);
            // The beast's head hovers 3.5 m up, slightly forward of the caster.
            var head = c.Pos + Vector3.up * 3.5f + dir * 0.5f;
            MC_FxPlus.Glow(head, new Color(0.15f, 0.05f, 0.25f, 0.9f), 5f, 1f, false);
            MC_FxPlus.Glow(head + dir * 0.6f + Vector3.Cross(Vector3.up, dir) * 0.4f, glow, 0.7f, 1f, true);
            MC_FxPlus.Glow(head + dir * 0.6f - Vector3.Cross(Vector3.up, dir) * 0.4f, glow, 0.7f, 1f, true);
            MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.1f, 0.05f, 0.15f, 0.8f),
                1.2f, 60, 1.8f, 3f);
            Shout(c, "DARK SHADOW!", new Color(0.5f, 0.3f, 0.8f));
            // A short build-up before the claws. If the caster dies in it, the attack is
            // cancelled.
            yield return new WaitForSeconds(0.25f);
            if (!MC_PFx.Alive(c.data)) yield break;
            var side = Vector3.Cross(Vector3.up, dir);
            // Two claw swipes from opposite sides, 0.2 s apart.
            for (int claw = 0; claw < 2; claw++)
            {
                // The left swipe comes down from one side, the right from the other, each angled
                // downward.
                var from = (claw == 0 ? side + Vector3.down : -side + Vector3.down).normalized;
                var at = c.Pos + dir * c.radius * 0.45f + Vector3.up * 1.5f;
                // Three parallel arcs 0.4 m apart make each claw's rake.
                for (int k = -1; k <= 1; k++)
                    MC_SlashVary.Arc(MC_SlashVary.Look.Claw, c.data, at + side * k * 0.4f, from,
                        Vector3.Cross(from, dir).normalized, c.radius * 0.5f, 120f,
                        new Color(0.35f, 0.15f, 0.55f), 0.35f, 0.25f);
                // Each swipe is an 80-degree cone dealing half the amount, so a foe caught by both
                // takes the full amount.
                MC_AnimeKit.Cone(c, dir, Mathf.Max(2f, c.radius), 80f, c.amount * 0.5f, 8f, 4f,
                    new Color(0.2f, 0.1f, 0.3f), null, 0);
                yield return new WaitForSeconds(0.2f);
            }
        }

        // Overhaul
        private static IEnumerator Overhaul(MC_AbilityCtx c)
        {
            var glow = Col(c, new Color(0.9f, 0.3f, 0.3f));
            var dir = Aim(c, c.radius + 5f);
            // Spike count is clamped to 3..20.
            int n = Mathf.Clamp(c.count, 3, 20);
            float len = Mathf.Max(3f, c.radius);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f, glow, 0.4f);
            var hit = new HashSet<DataHandler>();
            for (int i = 0; i < n; i++)
            {
                float f = (i + 1f) / n;
                // Each spike is turned randomly within 30 degrees of the aim, which fans the
                // spikes out.
                var dirs = Quaternion.AngleAxis(Mathf.Lerp(-30f, 30f, Random.value), Vector3.up) * dir;
                var at = MC_PFx.Ground(c.Pos + dirs * len * f);
                // Spikes further out are taller, from 1.5 to 3.5.
                MC_Fx3.RockSpike(at, Mathf.Lerp(1.5f, 3.5f, f), 0.7f, 2f);
                MC_FxPlus.GroundGlow(null, at, glow, 1.5f, 0.6f);
                foreach (var d in Foes(c, at, 1.8f))
                {
                    // A foe is damaged only by the first spike that reaches it.
                    if (hit.Add(d)) Hurt(c, d, c.amount, dir * 3f, 10f);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        // Life Shot: afterimages and sparkles while it lasts
        private static IEnumerator LifeShotLook(DataHandler t, float secs)
        {
            // Stops when the time runs out or the target dies, whichever comes first.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                // translucent copies a little ahead of it until the effect expires
                MC_FxPlus.GhostUnit(t.unit, Flat(t.mainRig.transform.forward) * 1.2f,
                    new Color(1f, 0.9f, 0.4f, 0.3f), 0.4f);
                // Sparkles around
                MC_FxPlus.Glow(MC_PFx.Ground(t.mainRig.position) + Flat(Random.onUnitSphere)
                    * Random.Range(0.3f, 1.2f) + Vector3.up * 0.15f,
                    Random.value < 0.5f ? new Color(1f, 0.85f, 0.3f) : new Color(0.5f, 1f, 0.4f), 0.4f, 1.5f, true);
                // A fresh ghost and sparkle every 0.3 s; each glow lasts 1.5 s, so several
                // overlap.
                yield return new WaitForSeconds(0.3f);
            }
        }

        // Stone Free - String Net
        private static IEnumerator StringNet(MC_AbilityCtx c, string action)
        {
            var thread = new Color(0.55f, 0.75f, 1f);
            // The Stand's return value is unused; only its appearance matters.
            Stand(c, action, "Stone Free", thread, "ORA!", 1f, 1.2f);
            // Enemy count is clamped to 1..8 on the nearest foes within at least 3 m.
            var foes = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 8), Mathf.Max(3f, c.radius));
            var hand = HandPos(c);
            // The bind time floors at 0.3 s and also sets how long the string lines are shown.
            float secs = Mathf.Max(0.3f, c.duration);
            foreach (var d in foes) // a string to each
            {
                MC_FxPlus.Beam(new[] { hand, d.mainRig.position }, thread, 0.04f, secs, 0.7f);
                // Every bound foe is held under the same key until the bind ends.
                MC_Freeze.HoldUnit(d, "stonefree", Time.time + secs, false);
                Hurt(c, d, c.amount, Vector3.zero);
            }
            // Every pair of bound foes is also linked: n foes give n(n-1)/2 strands, so 3 foes
            // give 3.
            for (int i = 0; i < foes.Count; i++)
                for (int j = i + 1; j < foes.Count; j++)
                    MC_FxPlus.Beam(new[] { foes[i].mainRig.position, foes[j].mainRig.position },
                        new Color(0.7f, 0.85f, 1f, 0.7f), 0.03f, secs, 0.7f);
            // The pull happens only after the bind expires.
            yield return new WaitForSeconds(secs);
            // No drag if the toggle is off or the caster died during the bind.
            if (!B(c, action, "t1") || !MC_PFx.Alive(c.data)) yield break;
            foreach (var d in foes) // drag them in
            {
                if (!MC_PFx.Alive(d)) continue;
                var to = c.Pos - d.mainRig.position;
                // Pull strength is three times the distance, capped at 22, with a lift of 3.
                MC_UnitOps.Impulse(d, to.normalized * Mathf.Min(22f, to.magnitude * 3f) + Vector3.up * 3f);
                MC_FxPlus.Beam(new[] { c.Pos, d.mainRig.position }, thread, 0.05f, 0.3f, 0.7f);
            }
        }

        // Tusk Act 4
        private static IEnumerator Tusk(MC_AbilityCtx c, string action)
        {
            var gold = Col(c, new Color(1f, 0.8f, 0.3f));
            Stand(c, action, "Tusk Act 4", new Color(1f, 0.75f, 0.85f), "ORA ORA!", 1f, 1f);
            var foe = T(c, Mathf.Max(3f, c.radius));
            // Returns before firing if no target is found; the Stand has already appeared by then.
            if (foe == null) yield break;
            var shot = MC_AnimeKit.Orb(gold, 0.25f);
            MC_FxSwirl.Make(shot.transform, gold, 0.3f, 0.3f, 3f, 3, 1600f, default(Vector3)); // spin
            var hit = foe.mainRig.position; bool arrived = false;
            // Waits for the flight to finish. The callback records that the shot arrived and
            // where, and that point anchors the spin.
            yield return MC_AnimeKit.Fly(c, shot, HandPos(c), foe, c.Pos + c.Forward * 20f, 30f, delegate (Vector3 at) { arrived = true; hit = at; }, false, 0f, 40f);
            // Ends if the shot never arrived or the target died while it was in flight.
            if (!arrived || !MC_PFx.Alive(foe)) yield break;
            float secs = Mathf.Max(0.5f, c.duration); bool follow = B(c, action, "t1");
            // When following, the spin is attached to the target; otherwise it stays fixed where
            // the shot hit.
            MC_FxSwirl.Make(follow ? foe.mainRig.transform : null, gold, 0.8f, 0.5f, secs, 6, 1400, hit).spiral = true;
            MC_FloatText.Show(foe.mainRig.transform, "INFINITE ROTATION", gold);
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(foe))
            {
                var at = foe.mainRig.position;
                // In fixed mode, moving more than 2.5 m from the impact point ends the effect
                // early.
                if (!follow && (at - hit).magnitude > 2.5f) break;
                // A quarter of amount every 0.25 s adds up to amount per second: 50 gives 12.5 a
                // tick.
                Hurt(c, foe, c.amount * 0.25f, Vector3.zero); // tear at the wound
                // The 0.3 s hold is refreshed every 0.25 s tick, so it stays on without gaps until
                // the loop ends.
                MC_TimedBuff.For(foe)?.Set("mc_tusk", 0.3f, -0.5f, 0f, 0.3f); // keep it still
                MC_FxPlus.Streaks(at, gold, 6, 6f, 0.25f, 0.06f, 0f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        // The shield "curtain" around a user
        private static IEnumerator LightCurtain(DataHandler user, float secs, Color light)
        {
            // Draws short pillars at random points 1.5–3 m around the user every 0.12 s until the
            // time runs out or the user dies.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(user))
            {
                MC_FxPlus.Pillar(MC_PFx.Ground(user.mainRig.position + Flat(Random.onUnitSphere) * Random.Range(1.5f, 3f)), light, 0.25f, 6f, 0.6f);
                yield return new WaitForSeconds(0.12f);
            }
        }

        // Golden Spin
        private static IEnumerator GoldenSpin(MC_AbilityCtx c)
        {
            var gold = Col(c, new Color(1f, 0.85f, 0.35f));
            // Aim search range is 3 m past the throw length.
            var dir = Aim(c, c.radius + 3f);
            var orb = MC_AnimeKit.Orb(new Color(0.85f, 0.85f, 0.9f), 0.4f);
            MC_FxSwirl.Make(orb.transform, gold, 0.4f, 0.4f, 5f, 4, 1500f, default(Vector3));
            var from = HandPos(c);
            var far = from + dir * Mathf.Max(3f, c.radius);
            // Outbound leg: no target, a point at the full range, and the damage amount passed in,
            // so Fly handles hitting along the line.
            yield return MC_AnimeKit.Fly(c, orb, from, null, far, 26f, null, true, c.amount, Mathf.Max(3f, c.radius));
            // The ball only comes back if the caster is still alive.
            if (!MC_PFx.Alive(c.data)) yield break;
            var back = MC_AnimeKit.Orb(new Color(0.85f, 0.85f, 0.9f), 0.4f);
            MC_FxSwirl.Make(back.transform, gold, 0.4f, 0.4f, 5f, 4, 1500f, default(Vector3));
            // The return leg uses a second ball, flies to the caster and deals no damage.
            yield return MC_AnimeKit.Fly(c, back, far, c.data, c.Pos, 26f, null, false, 0f, 40f);
            MC_FxPlus.Glow(c.Pos, gold, 1.5f, 0.3f, true);
        }

        // Hermit Purple
        private static IEnumerator HermitPurple(MC_AbilityCtx c, string action)
        {
            var purple = new Color(0.65f, 0.3f, 0.85f);
            var hamon = Col(c, new Color(1f, 0.85f, 0.3f));
            // Range is at least 3 m; with no target the move ends.
            var foe = T(c, Mathf.Max(3f, c.radius));
            if (foe == null) yield break;
            // The hold time floors at 0.3 s and sets both the hold and the loop's end.
            float secs = Mathf.Max(0.3f, c.duration);
            float end = Time.time + secs;
            // The target is held for exactly the loop's lifetime.
            MC_Freeze.HoldUnit(foe, "hermit", end);
            float tick = 0f;
            // The loop ends early if either the target or the caster dies.
            while (Time.time < end && MC_PFx.Alive(foe) && MC_PFx.Alive(c.data))
            {
                // The vine is redrawn every 0.05 s with a phase tied to time, so it seems to
                // writhe.
                var pts = Wavy(HandPos(c), foe.mainRig.position, 0.35f, 5f, 18, Time.time * 6f);
                MC_FxPlus.Beam(pts, purple, 0.12f, 0.12f, 0.7f);
                // Lightning and damage fire at most every 0.2 s, while the vine redraws four times
                // as often.
                if (Time.time >= tick)
                {
                    tick = Time.time + 0.2f;
                    MC_Vfx.Lightning(HandPos(c), foe.mainRig.position, hamon, 0.06f, 0.15f,10, 0.4f);
                    // About secs / 0.2 ticks each deal amount × 0.2 × 0.2 / secs, so the hold adds up to
                    // roughly a fifth of c.amount. The closing hit below adds the other four
                    // fifths. With 90 damage over 1.5 s that is 2.4 per tick and 72 at the end.
                    Hurt(c, foe, c.amount * 0.2f * 0.2f / Mathf.Max(0.2f, secs) * 1f, Vector3.zero);
                    MC_FxPlus.Glow(foe.mainRig.position, hamon, 1.2f, 0.15f, true);
                }
                yield return new WaitForSeconds(0.05f);
            }
            // The closing hit happens even if the caster died, as long as the target lives.
            if (MC_PFx.Alive(foe))
            {
                Hurt(c, foe, c.amount * 0.8f, Vector3.zero, 1f);
                // The pull toward the caster needs the toggle on and the caster alive.
                if (B(c, action, "t1") && MC_PFx.Alive(c.data))
                {
                    var to = c.Pos - foe.mainRig.position;
                    // Pull strength is three times the gap, capped at 20, with a lift of 2.
                    MC_UnitOps.Impulse(foe, to.normalized * Mathf.Min(20f, to.magnitude * 3f) + Vector3.up * 2f);
                }
            }
        }

        // Pressed
        private static IEnumerator Pressed(DataHandler t, Vector3 g, float secs, Color green)
        {
            // The g parameter goes unused; rings follow the target's current ground position every
            // 0.35 s.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(t))
            {
                var at = MC_PFx.Ground(t.mainRig.position);
                MC_FxRework.Ring(at + Vector3.up * 0.05f, Vector3.up, green, 1.2f, 0.3f, 0.4f);
                yield return new WaitForSeconds(0.35f);
            }
        }

        // Heavy Weather
        private static IEnumerator HeavyWeather(MC_AbilityCtx c, string action)
        {
            var sky = new Color(0.6f, 0.75f, 1f);
            // Weather Report is summoned with the default size and time.
            Stand(c, action, "Weather Report", new Color(0.85f, 0.9f, 1f), "...");
            float secs = Mathf.Max(0.5f, c.duration);
            // Strike spacing is at least 0.15 s.
            float every = Mathf.Max(0.15f, F(c, action, "o1"));
            // The rain slow value is 1 minus the percentage: 30 gives 0.7.
            float slow = Mathf.Clamp01(1f - F(c, action, "o2") / 100f);
            var sky_pos = c.Pos + Vector3.up * 14f;
            MC_FxRework.Smoke(sky_pos, new Color(0.25f, 0.27f, 0.32f, 0.9f), secs,
                Mathf.Max(3f, c.radius * 0.6f), 50f); // clouds
            // one long, wide stream of rain falling for the whole storm
            var rainGo = new GameObject("MC_Rain");
            rainGo.transform.position = sky_pos;
            MC_Vfx.Stream(rainGo.transform, new Color(0.7f, 0.8f, 1f, 0.7f), 300, secs, 0.05f, 0f, 4f, Mathf.Max(2f, c.radius));
            // Scheduled to be destroyed 3 s after the storm's duration, even if the loop ends
            // early on the caster's death.
            Object.Destroy(rainGo, secs + 3f);
            float end = Time.time + secs, next = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // The rain follows the caster, 14 m overhead.
                rainGo.transform.position = c.Pos + Vector3.up * 14f;
                // The soak is reapplied every 0.3 s tick with a 0.6 s duration, so it lapses
                // shortly after a foe leaves the radius.
                foreach (var d in Foes(c, c.Pos, c.radius))
                    MC_TimedBuff.For(d)?.Set("mc_soaked", slow, -0.1f, 0f, 0.6f);
                // Strikes are checked only once per 0.3 s tick, so a spacing below 0.3 still gives
                // one strike per tick: 0.15 behaves like 0.3, while 0.6 strikes every other tick.
                if (Time.time >= next)
                {
                    next = Time.time + every;
                    var foes = Foes(c, c.Pos, c.radius);
                    if (foes.Count > 0)
                    {
                        // The struck foe is chosen at random each time, so the same foe can be hit
                        // repeatedly.
                        var d = foes[Random.Range(0, foes.Count)]; // lightning on a random soaked enemy
                        MC_FxRework.Strike(MC_PFx.Ground(d.mainRig.position), sky, 0.7f);
                        Hurt(c, d, c.amount, Vector3.zero, 1f);
                        Stun(d, 0.3f);
                    }
                }
                yield return new WaitForSeconds(0.3f);
            }
        }

        // Disc Steal: the disc floats over its new owner until time runs out or the owner dies
        private static IEnumerator FloatDisc(Transform disc, DataHandler owner, float secs)
        {
            // Lifetime is the shorter of the silence and 6 seconds.
            float end = Time.time + Mathf.Min(secs, 6f);
            while (Time.time < end && disc != null && MC_PFx.Alive(owner))
            {
                var spot = owner.mainRig.position + Vector3.up * 1.6f + Vector3.right * 0.4f;
                // Eases toward the spot by a fraction of the gap each frame, rather than snapping
                // to it.
                disc.position = Vector3.Lerp(disc.position, spot, Time.deltaTime * 4f);
                yield return null;
            }
            // The disc is removed as soon as the loop ends, whatever ended it.
            if (disc != null) Object.Destroy(disc.gameObject);
        }

        // Maximum Meteor
        private static IEnumerator MaxMeteor(MC_AbilityCtx c)
        {
            var fire = Col(c, new Color(1f, 0.45f, 0.1f));
            // Aims with a 1.4 s lead, matching the fall time, so a moving target is still under
            // the meteor when it lands.
            var at = MC_PFx.Ground(Spot(c, 50f, 6f, 1.4f)); // lands where the target is heading
            // The blast radius floors at 2 m.
            float r = Mathf.Max(2f, c.radius);
            Shout(c, "MAXIMUM: METEOR", fire);
            // Rock size is 0.9 of the radius clamped to 2..9: radius 7 gives a 6.3 m rock.
            var rock = Rock(Mathf.Clamp(r * 0.9f, 2f, 9f));
            MC_FxPlus.Flames(rock.transform, fire, 2f, 160f, 3f, rock.transform.localScale.x * 0.6f,
                rock.transform.localScale.x * 0.8f);
            MC_FxPlus.Puffs(rock.transform, new Color(0.2f, 0.18f, 0.16f, 0.8f), 2f, 40, rock.transform.localScale.x, 0.2f);
            MC_Vfx.Trail(rock.transform, fire, rock.transform.localScale.x, 0.6f, 2f);
            MC_FxRework.Ring(at + Vector3.up * 0.05f, Vector3.up, fire, r, r * 0.8f, 1.4f);
            // Starts 40 m up, offset sideways by a random direction.
            var from = at + Vector3.up * 40f + Flat(Random.onUnitSphere) * 10f;
            bool landed = false;
            // Waits for the fall. landed is set only when Fall reaches the ground; if a guard
            // catches the rock, the rest of the move is skipped.
            yield return Fall(rock.transform, from, at, 1.4f, delegate { landed = true; }, true, c, r);
            if (!landed) yield break;
            // The explosion deals the damage, strongest at the centre by way of Explode. The burn
            // below comes on top of it.
            MC_AnimeKit.Explode(c, at + Vector3.up * 0.5f, c.amount, r, 1200f);
            MC_FxPlus.Eruption(at, fire, Mathf.Clamp(r / 2.5f, 1f, 4f), true);
            MC_FxPlus.Pillar(at, fire, r * 0.5f, 15f, 1f);
            MC_FxPlus.Shockwave(at, 0.5f, r * 1.8f, fire, 0.8f);
            MC_Feel.Scar(at, r * 0.8f, MC_Element.Fire); // scorch mark
            MC_Feel.Embers(at, r * 1.2f, 3f);
            MC_Feel.PlayBass(at);
            // Foes in the blast radius are set alight for the slot's burn time at 25 per second.
            foreach (var d in Foes(c, at, r))
                MC_AnimeKit.Burn(c, d, 25f, c.duration);
            MC_CamShake.Shake(0.7f, 0.7f);
            MC_Vfx.HitStop(0.12f);
        }

        // Volcano
        private static IEnumerator Volcano(MC_AbilityCtx c)
        {
            var fire = Col(c, new Color(1f, 0.4f, 0.05f));
            // A 0.6 s lead matches the delay before the eruption.
            var at = MC_PFx.Ground(Spot(c, 30f, 6f, 0.6f));
            float r = Mathf.Max(1f, c.radius);
            MC_FxPlus.GroundGlow(null, at, fire, r * 2.2f, 0.9f);
            // Seven glowing cracks spread 51 degrees apart around the vent.
            for (int i = 0; i < 7; i++)
            {
                var dir = Quaternion.AngleAxis(i * 51f, Vector3.up) * Vector3.forward;
                MC_FxPlus.Beam(new[] { at + Vector3.up * 0.05f, at + dir * r + Vector3.up * 0.05f }, fire, 0.15f, 1f, 0.7f);
            }
            MC_Feel.RaiseDebris(at, 0.6f, 0.6f, 8);
            // The warning delay; the eruption is not cancelled if the caster dies in it.
            yield return new WaitForSeconds(0.6f);
            MC_FxPlus.Pillar(at, fire, r * 0.6f, 12f, 1.2f);
            MC_FxPlus.Eruption(at, fire, Mathf.Clamp(r / 2f, 1f, 3f), true);
            MC_Fx3.FlameJet(at, Vector3.up, 8f, 40f, fire, 0.8f, 1.6f);
            MC_Feel.Scar(at, r, MC_Element.Fire);
            // The hit test is centred one metre above the ground point.
            foreach (var d in Foes(c, at + Vector3.up, r))
            {
                // Foes are pushed out slightly and thrown high (14), then burn at 25 per second.
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 4f, 14f);
                MC_AnimeKit.Burn(c, d, 25f, c.duration);
            }
            MC_CamShake.Shake(0.4f, 0.4f);
        }

        // Idle Transfiguration
        private static IEnumerator Transfigure(MC_AbilityCtx c, DataHandler t, Color soul)
        {
            var hand = HandPos(c);
            MC_FxPlus.Glow(hand, soul, 1.5f, 0.4f, true);
            MC_FxPlus.Beam(Wavy(hand, t.mainRig.position, 0.2f, 4f, 10, 0f), soul, 0.08f, 0.4f, 0.7f);
            // Holds the target for 0.8 s, which covers the 0.6 s touch before the reshape.
            MC_Freeze.HoldUnit(t, "transfig", Time.time + 0.8f);
            MC_FxRework.Go(MC_FxPlus.TintBody(t.unit, new Color(0.4f, 0.5f, 0.65f), 1.5f, 0.6f, 10f, 0.4f));
            // Six short dark scratches at random points on the body.
            for (int i = 0; i < 6; i++) // tearing at the body
            {
                var pt = t.mainRig.position + Random.insideUnitSphere * 0.5f;
                var d = Random.onUnitSphere * 0.25f;
                MC_FxPlus.Beam(new[] { pt - d, pt + d }, new Color(0.1f, 0.05f, 0.1f, 0.9f), 0.04f, 1.2f, 0.7f);
            }
            yield return new WaitForSeconds(0.6f);
            // The reshape is skipped if the target died during the touch.
            if (!MC_PFx.Alive(t)) yield break;
            // MC_ReshapeMoves.Victim applies the chosen shape and strength from the slot's
            // options.
            MC_ReshapeMoves.Victim(c, t, soul); // bloated, noodle-armed, melted away or whatever form it was given
            Hurt(c, t, c.amount, Vector3.up * 2f, 2f);
            MC_Vfx.Burst(t.mainRig.position, new Color(0.5f, 0.05f, 0.1f), 50, 5f, 0.25f, 0.8f, 1.2f, 0.4f);
            MC_FxPlus.Glow(t.mainRig.position, soul, 3f, 0.3f, true);
        }

        // Ratio Technique
        private static IEnumerator Ratio(MC_AbilityCtx c, DataHandler t, Color gold)
        {
            var at = t.mainRig.position;
            var top = at + Vector3.up * 1f;
            var bottom = at - Vector3.up * 0.8f;
            // Lerp at 0.7 from the top (+1 m) to the bottom (-0.8 m) puts the mark about 0.26 m
            // below the body centre.
            var weak = Vector3.Lerp(top, bottom, 0.7f); // marked at 7:3
            // The mark is drawn across the target, square to the caster's line of approach.
            var side = Vector3.Cross(Vector3.up, Flat(at - c.Pos));
            MC_FxPlus.Beam(new[] { top, bottom }, gold, 0.04f, 0.6f, 0.7f);
            MC_FxPlus.Beam(new[] { weak - side * 0.35f, weak + side * 0.35f }, new Color(1f, 0.3f, 0.2f), 0.06f, 0.6f, 0.7f);
            MC_FxPlus.Glow(weak, new Color(1f, 0.3f, 0.2f), 0.7f, 0.6f, true);
            MC_FloatText.Show(t.mainRig.transform, "7 : 3", gold);
            yield return new WaitForSeconds(0.25f);
            // Both caster and target must survive the 0.25 s marking, or the strike is skipped.
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The caster teleports to 1.1 m in front of the target on its own side.
            MC_UnitOps.Teleport(c.data, t.mainRig.position - Flat(t.mainRig.position - c.Pos) * 1.1f - c.Pos);
            var f = Flat(t.mainRig.position - c.Pos);
            MC_SlashVary.Arc(MC_SlashVary.Look.Thin, c.data, t.mainRig.position, side,
                Vector3.Cross(side, f).normalized, 1.2f, 160f, gold, 0.3f, 0.4f);
            MC_Fx3.Punch(t.mainRig.position, f, gold, 2f);
            // Damage is multiplied by the count, with at least 1: 90 x 3 = 270, and a count of 0
            // still deals 90.
            Hurt(c, t, c.amount * Mathf.Max(1, c.count), f * 10f, 3f);
            MC_FloatText.Show(t.mainRig.transform, "CRITICAL", new Color(1f, 0.3f, 0.2f));
            MC_Vfx.HitStop(0.12f);
        }

        // Straw Doll - Hairpin
        private static IEnumerator Hairpin(MC_AbilityCtx c)
        {
            var cursed = Col(c, new Color(0.35f, 0.55f, 1f));
            // Aims at a target within 25 m, or 6 m ahead.
            var at = Spot(c, 25f, 6f);
            var foes = Foes(c, at, Mathf.Max(1f, c.radius));
            // Nail count is clamped to 1..20.
            int n = Mathf.Clamp(c.count, 1, 20);
            var group = new List<DataHandler>();  // the nailed ones
            var hand = HandPos(c);
            // With no foes in the area, no nails are thrown and nothing detonates.
            for (int i = 0; i < n && foes.Count > 0; i++)
            {
                // Nails go round-robin, so the group list repeats foes. With 6 nails and 4 foes,
                // the first two foes are listed twice and detonate twice.
                var d = foes[i % foes.Count];
                var spot = d.mainRig.position + Random.insideUnitSphere * 0.3f;
                MC_FxPlus.Beam(new[] { hand, spot }, new Color(0.8f, 0.8f, 0.85f), 0.03f, 0.2f, 0.7f);
                MC_FxPlus.Glow(spot, new Color(0.85f, 0.85f, 0.9f), 0.35f, 0.6f, true);
                group.Add(d);
            }
            MC_FloatText.Show(c.data.mainRig.transform, "HAIRPIN", cursed);
            // Half a second passes between nailing and the detonation.
            yield return new WaitForSeconds(0.5f);
            foreach (var d in group) // every nail detonates
            {
                if (!MC_PFx.Alive(d)) continue;
                var pt = d.mainRig.position;
                MC_FxPlus.Glow(pt, cursed, 2f, 0.3f, true);
                MC_Vfx.Burst(pt, cursed, 20, 6, 0.25f, 0.4f, 0.2f, 0.2f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(pt), 0.2f, 1.5f, cursed, 0.3f);
                // Each detonation pushes in a random direction.
                Hurt(c, d, c.amount, Random.onUnitSphere * 3f, 2f);
            }
            MC_CamShake.Shake(0.15f, 0.2f);
        }

        // Supernova
        private static IEnumerator Supernova(MC_AbilityCtx c)
        {
            var blood = Col(c, new Color(0.8f, 0.05f, 0.1f));
            // Orb count is clamped to 2..16.
            int n = Mathf.Clamp(c.count, 2, 16);
            var orbs = new List<GameObject>();
            for (int i = 0; i < n; i++) orbs.Add(MC_AnimeKit.Orb(blood, 0.35f));
            float born = Time.time;
            // The orbs circle for 0.7 s, ending early if the caster dies.
            while (Time.time < born + 0.7f && MC_PFx.Alive(c.data))
            {
                // Turns at 400 degrees a second, with the orbs evenly spaced 360/n degrees apart.
                float a = (Time.time - born) * 400f;
                for (int i = 0; i < n; i++) // circling the caster
                {
                    if (orbs[i] != null) orbs[i].transform.position = c.Pos + Vector3.up * 0.5f +
                        Quaternion.AngleAxis(a + i * 360f / n, Vector3.up) * Vector3.forward * 1.4f;
                }
                yield return null;
            }
            // Foes are counted once, when the orbs burst.
            var foes = Foes(c, c.Pos, Mathf.Max(2f, c.radius)); // headcount at the burst
            for (int i = 0; i < n; i++)
            {
                // Skips any orb that has already been destroyed.
                if (orbs[i] == null) continue;
                var at = orbs[i].transform.position;
                Object.Destroy(orbs[i]);
                MC_Vfx.Burst(at, blood, 15, 5, 0.15f, 0.5f, 1.5f, 0.1f);
                for (int f = 0; f < 3; f++) // 3 rays each
                {
                    // Only the first of each orb's three rays has a target: foe i modulo the
                    // count. With 8 orbs and 3 foes the targets run 0, 1, 2, 0, 1, 2, 0, 1; the
                    // other rays are for show.
                    DataHandler foe = foes.Count > 0 && f == 0 ? foes[(i + f) % foes.Count] : null;
                    // cosmetic when no one is near
                    var to = foe != null ? foe.mainRig.position
                        : at + (Flat(at - c.Pos) + Random.insideUnitSphere * 0.5f).normalized * c.radius;
                    MC_FxPlus.Beam(new[] { at, to }, blood, 0.08f, 0.35f, 0.7f);
                    if (foe != null && MC_PFx.Alive(foe))
                        Hurt(c, foe, c.amount, Flat(to - at) * 3f, 1f);
                }
            }
            MC_CamShake.Shake(0.2f, 0.25f);
        }

        // Max Elephant
        private static IEnumerator MaxElephant(MC_AbilityCtx c)
        {
            var water = Col(c, new Color(0.3f, 0.6f, 1f));
            var dir = Aim(c, c.radius + 5f);
            // The elephant rises 2.5 m ahead of the caster and 5 m up.
            var up = c.Pos + dir * 2.5f + Vector3.up * 5f;
            MC_Feel.Portal(MC_PFx.Ground(c.Pos + dir * 2.5f), new Color(0.05f, 0.03f, 0.08f), 3f);
            MC_FxPlus.Glow(up, new Color(0.08f, 0.06f, 0.12f, 0.95f), 6f, 1.6f, false);
            MC_FxPlus.Glow(up + dir * 1.8f + Vector3.up * 0.5f, new Color(0.9f, 0.9f, 1f), 0.5f, 1.6f, true);
            MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.1f, 0.08f, 0.14f, 0.7f),
                1f, 40, 1.4f, 2f);
            MC_Banner.Show("MAX ELEPHANT", water);
            // Half a second of build-up; a dead caster cancels the wave.
            yield return new WaitForSeconds(0.5f);
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_Vfx.Burst(up, water, 120, 8, 0.4f, 1f, 2f, 1f);
            MC_FxRework.Smoke(up, new Color(0.7f, 0.85f, 1f, 0.6f), 0.6f, 1.6f, 80);
            // Waits for the wave to finish. Every unit it reaches is also soaked: a 0.6 slow for 3
            // s.
            yield return MC_AnimeKit.Wave(c, dir, Mathf.Max(3f, c.radius), 6f, c.amount,
                14f, water, 14f, 4f,
                delegate (DataHandler d) { MC_TimedBuff.For(d)?.Set("mc_soaked", 0.6f, -0.2f, 0f, 3f); });
        }

        // Pachinko
        private static IEnumerator Jackpot(MC_AbilityCtx c, string action)
        {
            var gold = new Color(1f, 0.85f, 0.25f);
            var green = new Color(0.4f, 1f, 0.5f);
            var body = c.data.mainRig.transform;
            string[] reels = { "7", "BAR", "♦", "7", "CHERRY", "7" };
            // Six random reel readouts, 0.12 s apart, as the spin animation.
            for (int i = 0; i < 6; i++) // the reels spin
            {
                MC_FloatText.Show(body, reels[Random.Range(0, reels.Length)] + "  " +
                    reels[Random.Range(0, reels.Length)] + "  " + reels[Random.Range(0, reels.Length)], gold);
                MC_FxPlus.Glow(body.position + Vector3.up * 2f, i % 2 == 0 ? gold : green, 1.4f, 0.15f, true);
                yield return new WaitForSeconds(0.12f);
            }
            // A caster that died during the spin gets no result.
            if (!MC_PFx.Alive(c.data)) yield break;
            // Rolls 0..100 against the chance, clamped to 0..100. With 40, a roll below 40 pays
            // out; 0 never pays and 100 always does.
            if (Random.value * 100f >= Mathf.Clamp(F(c, action, "o1"), 0f, 100f)) // no payout
            {
                MC_FloatText.Show(body, "MISS...", new Color(0.7f, 0.7f, 0.7f));
                // On a miss with the toggle on, the cooldown for the slot is cut by 0.5.
                if (B(c, action, "t1") && c.host != null) c.host.CutCooldown(c.slot, 0.5f);
                yield break;
            }
            // Jackpot duration floors at half a second.
            float secs = Mathf.Max(0.5f, c.duration);
            MC_Banner.Show("JACKPOT!", gold);
            MC_FloatText.Show(body, "7  7  7", gold);
            // Heal per second is passed into Aura together with the duration.
            MC_AnimeKit.Aura(c, secs, green, 1.2f, 0.3f, 0.2f, c.amount, 0f, null, 1f);
            MC_FxPlus.Pillar(c.Feet, gold, 1.2f, 10f, 1f);
            MC_FxPlus.Orbit(body, gold, secs, 6, 1.4f, 220f, true);
            MC_FxPlus.Flames(body, green, secs, 40f, 2f, 0.5f, 0.4f);
            for (int i = 0; i < 20; i++)
                MC_FxPlus.Glow(c.Pos + Random.insideUnitSphere * 3f + Vector3.up * 2f,
                    i % 2 == 0 ? gold : green, 0.6f, 1f, true);
        }

        // Simple Domain: a small area that also guards the caster while it lasts
        private static IEnumerator SimpleDomain(MC_AbilityCtx c)
        {
            var steel = Col(c, new Color(0.7f, 0.85f, 1f));
            // Duration floors at 0.5 s and radius at 1 m.
            float secs = Mathf.Max(0.5f, c.duration), r = Mathf.Max(1f, c.radius);
            var ring = MC_PFx.NewLine("MC_SimpleDomain", steel, 0.08f, 48, true);
            // Remembers when each foe was last cut, so the same foe is not hit on every tick.
            var last = new Dictionary<DataHandler, float>();
            float end = Time.time + secs;
            // Registers domain protection on the caster for the whole duration.
            MC_DomainRules.Protect(c.data, secs, "SIMPLE DOMAIN");
            MC_FloatText.Show(c.data.mainRig.transform, "SIMPLE DOMAIN", steel);
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // The ring is redrawn at the caster's feet each tick, so the domain moves with the
                // caster.
                MC_PFx.SetRing(ring, c.Feet, r, Time.time * 20f);
                foreach (var d in Foes(c, c.Pos, r))
                {
                    // A foe already cut less than 0.6 s ago is skipped; with 0.1 s ticks a foe
                    // standing inside is cut about every 0.6–0.7 s.
                    if (last.TryGetValue(d, out float hit) && Time.time - hit < 0.6f) continue;
                    last[d] = Time.time;
                    var at = d.mainRig.position;
                    var edge = Flat(at - c.Pos);
                    var side = Vector3.Cross(Vector3.up, edge);
                    MC_FxPlus.Beam(new[] { at - side * 1.2f + Vector3.up * 0.4f,
                        at + side * 1.2f - Vector3.up * 0.2f }, Color.white, 0.06f, 0.25f, 0.7f);
                    MC_FxPlus.Glow(at, steel, 1.4f, 0.2f, true);
                    // Each cut deals full amount and pushes the foe out from the caster.
                    Hurt(c, d, c.amount, edge * 6f, 1f);
                }
                yield return new WaitForSeconds(0.1f);
            }
            // The ring object is removed once the loop ends, whether by time or by the caster's
            // death.
            Object.Destroy(ring.gameObject);
        }

        // Black Hole (with optional collapse at the end)
        private static IEnumerator BlackHole(MC_AbilityCtx c, string action)
        {
            // The hole hangs 1.5 m above the aim point.
            var at = Spot(c, 30f, 6f) + Vector3.up * 1.5f;
            // Pull strength is clamped to zero or more; the radius floors at 2 m and the duration
            // at 0.5 s.
            float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(0.5f, c.duration),
                pull = Mathf.Max(0f, F(c, action, "o1"));
            var fire = Col(c, new Color(1f, 0.55f, 0.2f));
            MC_FxPlus.Glow(at, new Color(0f, 0f, 0f, 1f), 2.2f, secs + 0.3f);
            // Three tilted discs at staggered sizes, tints and spin speeds form the accretion
            // disc.
            for (int i = 0; i < 3; i++) // spinning accretion disc
            {
                var disc = MC_FxPlus.Piece("MC_Accretion", MC_FxPlus.Quad, MC_FxPlus.RingTex,
                    Color.Lerp(fire, Color.white, i * 0.25f), at,
                    Quaternion.Euler(70f + i * 8f, i * 40f, 0f), secs);
                disc.from = Vector3.one * (3f + i);
                disc.to = Vector3.one * (4f + i * 1.2f);
                disc.spin = 300f - i * 60f;
                disc.inFrac = 0.1f;
                disc.outFrac = 0.15f;
            }
            MC_FxRework.Vortex(at, new Color(0.4f, 0.25f, 0.6f), r, secs, true);
            float end = Time.time + secs;
            // Pulls and hurts every 0.1 s for the full duration.
            while (Time.time < end)
            {
                foreach (var d in Foes(c, at, r))
                {
                    var to = at - d.mainRig.position;
                    // Pull is twice the distance but never more than the pull option: with pull 8,
                    // a foe 3 m away gets 6 and one 6 m away gets 8.
                    MC_UnitOps.Impulse(d, to.normalized * Mathf.Min(pull, to.magnitude * 2f));
                    // A tenth of amount every 0.1 s adds up to amount per second.
                    Hurt(c, d, c.amount * 0.1f, Vector3.zero); // crushed while pulled in
                }
                yield return new WaitForSeconds(0.1f);
            }
            // The collapse blast deals full amount and throws foes outward.
            if (B(c, action, "t1")) // final collapse
            {
                MC_FxRework.BigBang(at, r * 0.7f, new Color(0.7f, 0.5f, 1f));
                foreach (var d in Foes(c, at, r))
                    Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 15f, 6f);
                MC_CamShake.Shake(0.5f, 0.5f);
            }
        }

        // Stellar Detonation
        private static IEnumerator Stellar(MC_AbilityCtx c)
        {
            var star = Col(c, new Color(1f, 0.9f, 0.6f));
            // Charge time floors at 0.3 s and the blast radius at 2 m.
            float charge = Mathf.Max(0.3f, c.duration), r = Mathf.Max(2f, c.radius);
            // Holds the caster in place for the charge plus 0.2 s.
            MC_AnimeKit.Root(c, charge + 0.2f);
            var sun = MC_AnimeKit.Orb(star, 0.3f);
            MC_FxSwirl.Make(sun.transform, new Color(1f, 0.6f, 0.2f), 0.5f, 2f, charge, 6, 300f, default(Vector3));
            float t0 = Time.time;
            // Grows the star for the charge time, ending early if the caster dies.
            while (Time.time < t0 + charge && MC_PFx.Alive(c.data))
            {
                float f = (Time.time - t0) / charge;
                sun.transform.position = c.Pos + Vector3.up * 4f;
                // The star scales linearly from 0.3 to 2.5 over the charge.
                sun.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2.5f, f);
                if (Random.value < 0.3f) MC_FxPlus.Glow(sun.transform.position, star, 3f + f * 6f, 0.2f, true);
                yield return null;
            }
            // The blast happens where the star last stood, or at the caster if the star is gone.
            var at = sun != null ? sun.transform.position : c.Pos;
            Object.Destroy(sun);
            MC_FxPlus.Glow(at, Color.white, r * 4f, 0.5f, true);
            MC_FxRework.BigBang(MC_PFx.Ground(at) + Vector3.up, r, star);
            MC_CombatHud.Flash(Color.white, 0.4f, 0.2f);
            MC_Vfx.Flash(at, star, r * 4f, 10f, 0.5f);
            // Explode applies the damage over the radius from the ground point one metre up.
            MC_AnimeKit.Explode(c, MC_PFx.Ground(at) + Vector3.up, c.amount, r, 1200f);
            MC_CamShake.Shake(0.7f, 0.6f);
        }

        // Chrono Rift
        private static IEnumerator ChronoRift(MC_AbilityCtx c, string action)
        {
            var time = Col(c, new Color(0.55f, 0.85f, 1f));
            var at = Spot(c, 30f, 6f);
            var flat = MC_PFx.Ground(at);
            float r = Mathf.Max(1f, c.radius), secs = Mathf.Max(0.5f, c.duration),
                slow = Mathf.Clamp01(1f - c.amount / 100f);
            for (int i = 0; i < 3; i++) // clock rings
            {
                var ring = MC_FxPlus.Piece("MC_ChronoRing", MC_FxPlus.Quad, MC_FxPlus.RingTex,
                    time, flat + Vector3.up * (0.05f + i * 1.2f), Quaternion.Euler(90f, 0f, 0f), secs);
                // Three rings of shrinking size, stacked 1.2 m apart, spinning in alternate
                // directions.
                ring.from = ring.to = Vector3.one * r * (2.2f - i * 0.5f);
                ring.spin = i % 2 == 0 ? 30f : -60f;
                ring.inFrac = 0.05f;
                ring.outFrac = 0.1f;
            }
            bool ghosts = B(c, action, "t1");
            // The clock hand advances 30 degrees a tick; at 0.2 s ticks it turns fully every 2.4
            // s.
            float end = Time.time + secs, hand = 0f;
            while (Time.time < end)
            {
                hand += 30f;
                var tip = flat + Quaternion.AngleAxis(hand, Vector3.up) * Vector3.forward * r * 0.9f;
                MC_FxPlus.Beam(new[] { flat + Vector3.up * 0.06f, tip + Vector3.up * 0.06f }, // second hand
                    time, 0.08f, 0.25f, 0.7f);
                // The slow is refreshed every 0.2 s with a 0.4 s duration, so it ends soon after a
                // foe leaves.
                foreach (var d in Foes(c, at, r))
                {
                    MC_TimedBuff.For(d)?.Set("mc_chrono", slow, -0.6f, 0f, 0.4f);
                    if (ghosts) MC_FxPlus.GhostUnit(d.unit, Vector3.zero,
                        new Color(time.r, time.g, time.b, 0.25f), 0.6f);
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        // Orbital Strike
        private static IEnumerator Orbital(MC_AbilityCtx c)
        {
            Color red = new Color(1f, 0.15f, 0.15f), beam = Col(c, new Color(0.7f, 0.9f, 1f));
            // Picks a target within 60 m; without one, the strike lands 8 m ahead.
            var foe = T(c, 60f);
            var at = foe != null ? foe.mainRig.position : c.Pos + c.Forward * 8f;
            // Lock-on time floors at 0.2 s and the radius at 1 m.
            float lockOn = Mathf.Max(0.2f, c.duration), r = Mathf.Max(1f, c.radius);
            float t0 = Time.time, next = 0f;
            while (Time.time < t0 + lockOn)
            {
                // While locking on, the point tracks the target if it lives; after that it stays
                // fixed.
                if (foe != null && MC_PFx.Alive(foe)) at = foe.mainRig.position;
                if (Time.time >= next)
                {
                    next = Time.time + 0.15f;
                    float f = (Time.time - t0) / lockOn;
                    var flat = MC_PFx.Ground(at) + Vector3.up * 0.06f;
                    // As f goes from 0 to 1, the reticle shrinks from twice the radius to one
                    // radius.
                    MC_FxRework.Ring(flat, Vector3.up, red, r * (2f - f), r * 1.6f - r * f, 0.16f);
                    MC_FxPlus.Beam(new[] { flat + Vector3.left * r, flat + Vector3.right * r }, red, 0.04f, 0.16f, 0.7f);
                    MC_FxPlus.Beam(new[] { flat + Vector3.back * r, flat + Vector3.forward * r }, red, 0.04f, 0.16f, 0.7f);
                    MC_FxPlus.Beam(new[] { flat + Vector3.up * 60f, flat },
                        new Color(1f, 0.3f, 0.3f, 0.4f), 0.03f, 0.16f, 0.7f);
                }
                yield return null;
            }
            var ground = MC_PFx.Ground(at);
            // MC_InfinityGuard.BeamEnd returns where the beam from 80 m up stops, which can be
            // short of the ground.
            var end = MC_InfinityGuard.BeamEnd(ground + Vector3.up * 80f, ground, c.Team, c.unit, r);
            // Counts as cut when the end lies more than 1 cm from the ground point.
            bool cut = (end - ground).sqrMagnitude > 0.0001f; // the beam was stopped short by a guard
            MC_FxPlus.Beam(new[] { ground + Vector3.up * 80f, end }, beam, r * 1.6f, 0.8f, 0.7f);
            MC_FxPlus.Beam(new[] { ground + Vector3.up * 80f, end }, Color.white, r * 0.6f, 0.6f, 0.7f);
            // Ground effects appear only when the beam actually reaches the ground.
            if (!cut)
            {
                MC_FxPlus.Pillar(ground, beam, r, 30f, 0.8f);
                MC_FxPlus.Shockwave(ground, 0.3f, r * 2.5f, beam, 0.6f);
                MC_Feel.Scar(ground, r, MC_Element.Force);
            }
            MC_FxPlus.Glow(cut ? end : ground + Vector3.up, Color.white, r * 5f, 0.4f, true);
            // The explosion happens where the beam ended, so a stopped beam explodes at the guard.
            MC_AnimeKit.Explode(c, cut ? end : ground + Vector3.up * 0.5f, c.amount, r, 900f);
            MC_CamShake.Shake(0.5f, 0.5f);
        }

        // Meteor Shower
        private static IEnumerator MeteorShower(MC_AbilityCtx c)
        {
            var fire = Col(c, new Color(1f, 0.5f, 0.15f));
            // A 0.8 s lead matches each meteor's fall time.
            var centre = MC_PFx.Ground(Spot(c, 40f, 6f, 0.8f));
            // Radius floors at 2 m and duration at 0.3 s.
            float r = Mathf.Max(2f, c.radius), secs = Mathf.Max(0.3f, c.duration), dmg = c.amount;
            // Meteor count is clamped to 1..40.
            int n = Mathf.Clamp(c.count, 1, 40);
            for (int i = 0; i < n; i++)
            {
                var at = MC_PFx.Ground(centre + Flat(Random.onUnitSphere) * Random.value * r);
                var rock = Rock(Random.Range(0.7f, 1.4f));
                MC_FxPlus.Flames(rock.transform, fire, 1.5f, 70f, 1.2f, 0.4f, 0.6f);
                MC_Vfx.Trail(rock.transform, fire, 0.6f, 0.4f, 1.5f);
                // Every meteor falls from the same slanted offset, so the shower comes in at one
                // angle.
                var from = at + Vector3.up * 30f + new Vector3(8f, 0f, 4f); // falls at a slant
                var land = at;
                // Each fall runs as its own coroutine, so meteors overlap; the callback hurts foes
                // within 2.2 m of its landing point.
                R.StartCoroutine(Fall(rock.transform, from, at, 0.8f, delegate
                {
                    MC_Fx3.Fireball(land + Vector3.up * 0.3f, 2f, fire);
                    MC_FxPlus.Shockwave(land, 0.2f, 2.5f, fire, 0.4f);
                    MC_Feel.Scar(land, 1f, MC_Element.Fire);
                    foreach (var d in Foes(c, land, 2.2f))
                        Hurt(c, d, dmg, Flat(d.mainRig.position - land) * 6f, 5f);
                    MC_CamShake.Shake(0.1f, 0.15f);
                }, true, c, 2.2f));
                // Meteors start secs / n apart: 10 meteors over 2 s are 0.2 s apart.
                yield return new WaitForSeconds(secs / n);
            }
        }

        // Phoenix Wings
        private static IEnumerator Wings(DataHandler d, Color fire, float secs)
        {
            // Redraws both wings every 0.08 s until the time ends or the unit dies.
            float end = Time.time + secs;
            while (Time.time < end && MC_PFx.Alive(d))
            {
                var tr = d.mainRig.transform;
                var back = Flat(tr.forward); var right = Vector3.Cross(Vector3.up, back);
                var shoulder = tr.position - back * 0.3f + Vector3.up * 0.4f;
                // Flap offset swings ±0.4 and grows toward the wing tip.
                float flap = Mathf.Sin(Time.time * 6f) * 0.4f;
                for (int side = -1; side <= 1; side += 2)
                {
                    var pts = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                    {
                        float f = i / 7f;
                        // Eight points per wing, spanning 2.4 m out, arched by a half sine and
                        // swept slightly back.
                        pts[i] = shoulder + right * side * f * 2.4f
                            + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 0.8f + flap * f) - back * f * 0.5f;
                    }
                    MC_FxPlus.Beam(pts, fire, 0.5f, 0.15f, 0.7f);
                    MC_FxPlus.Beam(pts, new Color(1f, 0.85f, 0.4f), 0.15f, 0.12f, 0.7f);
                }
                yield return new WaitForSeconds(0.08f);
            }
        }

        // Thunder God's Judgment
        private static IEnumerator Judgment(MC_AbilityCtx c)
        {
            var bolt = Col(c, new Color(0.75f, 0.85f, 1f));
            // Bolt count is clamped to 1..30.
            int n = Mathf.Clamp(c.count, 1, 30);
            // The cloud lasts long enough for every bolt: 0.15 s each plus 0.5 s.
            MC_FxRework.Smoke(c.Pos + Vector3.up * 20f, new Color(0.2f, 0.2f, 0.25f, 0.9f), 0.15f * n + 0.5f, 6f, 40f);
            for (int i = 0; i < n; i++)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                var foes = Foes(c, c.Pos, Mathf.Max(2f, c.radius));
                // The barrage stops as soon as no foe is left in range, even if bolts remain.
                if (foes.Count == 0) break;
                // The target is picked at random for each bolt, so one foe can take several.
                var d = foes[Random.Range(0, foes.Count)];
                MC_FxRework.Strike(MC_PFx.Ground(d.mainRig.position), bolt, 1f);
                Hurt(c, d, c.amount, Vector3.zero, 2f);
                Stun(d, 0.4f);
                yield return new WaitForSeconds(0.12f);
            }
        }

        // Blood Moon
        private static IEnumerator BloodMoon(MC_AbilityCtx c, string action)
        {
            var red = Col(c, new Color(0.9f, 0.1f, 0.12f));
            // Duration floors at 0.5 s and radius at 2 m.
            float secs = Mathf.Max(0.5f, c.duration), r = Mathf.Max(2f, c.radius);
            // A screen tint that is ended with a fade after the moon sets.
            var look = MC_PostFx.Make("BloodMoon", -10f, new Color(1f, 0.6f, 0.6f), 15f, 0.35f,
                new Color(0.3f, 0f, 0f), 0f, 0.5f, new Color(1f, 0.45f, 0.4f));
            var moon = c.Pos + Vector3.up * 30f - c.Forward * 20f;
            MC_FxPlus.Glow(moon, red, 18f, secs);
            MC_FxPlus.Glow(moon, new Color(1f, 0.6f, 0.5f), 10f, secs);
            MC_Banner.Show("BLOOD MOON", red);
            bool frightens = B(c, action, "t1");
            // Every unit in range is sorted by team once at cast time; units that arrive later are
            // not affected.
            foreach (var d in MC_PFx.Units())
            {
                if (!MC_PFx.Alive(d)) continue;
                if ((d.mainRig.position - c.Pos).magnitude > r) continue;
                if (d.team == c.Team)
                {
                    // Allies get a power buff of amount/100: 40 gives 0.4, for the full duration.
                    MC_TimedBuff.For(d)?.Set("mc_bloodmoon", 1.1f, c.amount / 100f, 0f, secs);
                    MC_Vfx.GlowEyes(d.unit, red, secs);
                }
                else
                {
                    // Enemies take extra damage of amount/100 through a reused MC_Vulnerable
                    // component, which overwrites any Life Shot values on them.
                    var v = d.unit.GetComponent<MC_Vulnerable>() ?? d.unit.gameObject.AddComponent<MC_Vulnerable>();
                    v.extra = c.amount / 100f;
                    v.until = Time.time + secs;
                    v.by = c.unit;
                    // Fear lasts at most 2 seconds, even during a longer moon.
                    if (frightens) MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Frighten,
                        Mathf.Min(2f, secs), 0f, c.Pos, red);
                }
            }
            // Waits out the duration before fading the screen tint.
            yield return new WaitForSeconds(secs);
            if (look != null) look.End(0.6f);
        }

        // Dragon Spirit
        private static IEnumerator DragonSpirit(MC_AbilityCtx c)
        {
            var fire = Col(c, new Color(1f, 0.45f, 0.1f));
            var dir = Aim(c, c.radius + 5f);
            var side = Vector3.Cross(Vector3.up, dir);
            // Length floors at 5 m.
            float len = Mathf.Max(5f, c.radius), burn = c.duration;
            var body = new List<Vector3>();
            var hit = new HashSet<DataHandler>();
            float travelled = 0f;
            var origin = c.Pos + Vector3.up * 1f;
            Shout(c, "DRAGON SPIRIT", fire);
            while (travelled < len)
            {
                // The head advances at 22 m per second of frame time, so the travel takes length /
                // 22 seconds.
                travelled += 22f * Time.deltaTime;
                // The head weaves sideways by ±1.5 m and bobs between 0.2 and 1.8 m above the
                // start height.
                var head = origin + dir * travelled + side * Mathf.Sin(travelled * 0.6f) * 1.5f
                    + Vector3.up * (1f + Mathf.Sin(travelled * 0.4f) * 0.8f);
                body.Insert(0, head);
                // Only the newest 26 positions are kept, so the body trails a fixed number of
                // frames behind the head.
                if (body.Count > 26) body.RemoveAt(body.Count - 1);
                if (body.Count > 1)
                {
                    MC_FxPlus.Beam(body.ToArray(), fire, 1.2f, 0.08f, 0.7f);
                    MC_FxPlus.Beam(body.ToArray(), new Color(1f, 0.85f, 0.4f), 0.4f, 0.06f, 0.7f);
                }
                MC_FxPlus.Glow(head, fire, 2.5f, 0.1f, true);
                foreach (var d in Foes(c, head, 2f))
                {
                    // Each foe is hurt and burned only once, on first contact with the head.
                    if (!hit.Add(d)) continue;
                    Hurt(c, d, c.amount, dir * 8f, 5f);
                    MC_AnimeKit.Burn(c, d, 20f, burn);
                    MC_Fx3.Fireball(d.mainRig.position, 1.5f, fire);
                }
                yield return null;
            }
            // A final fireball where the head stopped.
            if (body.Count > 0) MC_Fx3.Fireball(body[0], 2.5f, fire);
        }

        // Crystal Prison
        private static IEnumerator CrystalPrison(MC_AbilityCtx c)
        {
            // Range is at least 3 m; with no target the move ends.
            var foe = T(c, Mathf.Max(3f, c.radius));
            if (foe == null) yield break;
            var crystal = Col(c, new Color(0.8f, 0.6f, 1f));
            // Trap time floors at 0.3 s.
            float secs = Mathf.Max(0.3f, c.duration);
            var at = MC_PFx.Ground(foe.mainRig.position);
            MC_Freeze.HoldUnit(foe, "crystal", Time.time + secs);
            MC_Fx3.IceCluster(at, 2.2f, secs, 0f);
            for (int i = 0; i < 6; i++)
            {
                var dir = (Vector3.up + Flat(Random.onUnitSphere) * 0.5f).normalized;
                MC_Fx3.Spike(at + Flat(Random.onUnitSphere) * 0.4f, dir,
                    Random.Range(1.6f, 2.6f), 0.7f, secs, i * 0.03f);
            }
            MC_FxPlus.Glow(foe.mainRig.position, crystal, 3f, secs, true);
            MC_FloatText.Show(foe.mainRig.transform, "IMPRISONED", crystal);
            yield return new WaitForSeconds(secs);
            // After the trap, the shatter centres on the target if alive, or just above where it
            // was trapped.
            var pt = MC_PFx.Alive(foe) ? foe.mainRig.position : at + Vector3.up;
            MC_FxPlus.Streaks(pt, crystal, 60, 14f, 0.5f, 0.12f, 1f); // shatter into shards
            MC_FxPlus.Glow(pt, Color.white, 4f, 0.3f, true);
            MC_FxPlus.Shockwave(at, 0.3f, 4f, crystal, 0.4f);
            foreach (var d in Foes(c, pt, 3f))
                Hurt(c, d, (d == foe ? c.amount : c.amount * 0.4f), Flat(d.mainRig.position - pt) * 6f, 3f);
        }

        // Soul Harvest
        private static IEnumerator SoulHarvest(MC_AbilityCtx c)
        {
            var soul = Col(c, new Color(0.55f, 1f, 0.85f));
            // The threshold percentage becomes a fraction: 25 reaps foes at or below 25% health.
            float below = Mathf.Clamp(c.amount, 0f, 100f) / 100f;
            // The heal per soul comes from the count field, with a minimum of zero.
            float heal = Mathf.Max(0, c.count);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, Mathf.Max(1f, c.radius), soul, 0.6f);
            MC_SlashVary.Arc(MC_SlashVary.Look.Ring, c.data, c.Pos + Vector3.up * 0.5f,
                        c.Forward, Vector3.up, Mathf.Max(1f, c.radius) * 0.6f, 330f, new Color(0.3f, 0.9f, 0.7f), 0.5f, 0.5f);
            int reaped = 0;
            foreach (var d in Foes(c, c.Pos, Mathf.Max(1f, c.radius)))
            {
                // Health is divided by at least 1, so a foe with no max health is not divided by
                // zero.
                if (d.health / Mathf.Max(1f, d.maxHealth) > below) continue;
                var from = d.mainRig.position;
                // Deals the foe's remaining health plus a large margin, so one hit finishes it.
                MC_PFx.Damage(d, d.health + 99999f, Vector3.up, c.unit);
                reaped++;
                var orb = MC_AnimeKit.Orb(soul, 0.35f);
                MC_FxPlus.Flames(orb.transform, soul, 3f, 30f, 0.5f, 0.1f, 0.2f);
                // Each soul flies back to the caster and heals on arrival, but only if the caster
                // is still alive then.
                R.StartCoroutine(MC_AnimeKit.Fly(c, orb, from + Vector3.up, c.data, c.Pos, 10f,
                    delegate (Vector3 at)
                    {
                        if (MC_PFx.Alive(c.data))
                        {
                            MC_PFx.Heal(c.data, heal);
                            MC_FxPlus.Glow(c.Pos, soul, 1.5f, 0.3f, true);
                        }
                    }, false, 0f, 40f));
                // Reaps are spaced 0.08 s apart.
                yield return new WaitForSeconds(0.08f);
            }
            if (reaped > 0) MC_FloatText.Show(c.data.mainRig.transform, "SOULS x" + reaped, soul);
        }

        // Void Rift
        private static IEnumerator VoidRift(MC_AbilityCtx c)
        {
            var voidCol = Col(c, new Color(0.5f, 0.2f, 0.9f));
            // The rift sits half a metre above the aim point: a target within 30 m, or 6 m ahead.
            var at = Spot(c, 30f, 6f) + Vector3.up * 0.5f;
            float secs = Mathf.Max(0.5f, c.duration), r = Mathf.Max(1f, c.radius);
            // The rift's kink bends square to the caster's line toward it.
            var edge = Vector3.Cross(Vector3.up, Flat(at - c.Pos));
            var top = at + Vector3.up * 2.5f;
            var bottom = at - Vector3.up * 0.4f;
            MC_FxPlus.Beam(new[] { top, at + edge * 0.4f + Vector3.up * 1f, bottom }, voidCol, 0.9f, secs, 0.7f);
            MC_FxPlus.Beam(new[] { top, at + edge * 0.4f + Vector3.up * 1f, bottom }, new Color(0, 0, 0.02f, 1f), 0.45f, secs, 0.7f);
            MC_FxPlus.Glow(at + Vector3.up, voidCol, 4f, secs);
            float end = Time.time + secs;
            // Runs for the full duration.
            while (Time.time < end)
            {
                foreach (var d in Foes(c, at, r)) // drag them in
                {
                    var to = at - d.mainRig.position;
                    // Pull is 1.5 times the distance, capped at 6.
                    MC_UnitOps.Impulse(d, to.normalized * Mathf.Min(6f, to.magnitude * 1.5f));
                    // 0.15 of amount each 0.15 s adds up to amount per second.
                    Hurt(c, d, c.amount * 0.15f, Vector3.zero);
                    MC_FxPlus.Beam(Wavy(at + Vector3.up, d.mainRig.position, 0.5f, 3f, 12,
                        Time.time * 4f), new Color(0.1f, 0.03f, 0.15f, 0.9f), 0.1f, 0.15f, 0.7f);
                }
                yield return new WaitForSeconds(0.15f);
            }
            MC_FxRework.Vortex(at + Vector3.up, voidCol, 2f, 0.4f, true);
        }

        // Starfall Blade
        private static IEnumerator Starfall(MC_AbilityCtx c)
        {
            var light = Col(c, new Color(1f, 0.95f, 0.7f));
            // Targets within 50 m; without one the blade lands 8 m ahead.
            var foe = T(c, 50f);
            var at = MC_PFx.Ground(foe != null ? foe.mainRig.position
                : c.Pos + c.Forward * 8f); // or straight ahead
            float r = Mathf.Max(1f, c.radius);
            // The warning ring is shown for 0.9 s, the blade's fall time.
            MC_FxRework.Ring(at + Vector3.up * 0.05f, Vector3.up, light, r * 1.2f, r, 0.9f); // warning ring
            var sky = new GameObject("MC_StarfallBlade");
            var skyPos = at + Vector3.up * 40f;
            sky.transform.position = skyPos;
            MC_FxSwirl.Make(sky.transform, light, 1.5f, 1.5f, 1f, 3, 300f, default(Vector3));
            float t0 = Time.time;
            while (Time.time < t0 + 0.9f) // the blade falls
            {
                float f = (Time.time - t0) / 0.9f;
                // f squared makes the blade speed up as it falls.
                var p = Vector3.Lerp(skyPos, at, f * f);
                sky.transform.position = p;
                // The blade is drawn pointing up from its landing point, with the cross-guard 8 m
                // up.
                var tip = p + Vector3.up * 10f; var pommel = p + Vector3.up * 8f;
                var guard = Vector3.right * 2f;
                MC_FxPlus.Beam(new[] { p, tip + Vector3.up*2f }, light, 1.2f, 0.06f, 0.7f);
                MC_FxPlus.Beam(new[] { p, tip }, Color.white, 0.4f, 0.06f, 0.7f);
                MC_FxPlus.Beam(new[] { pommel - guard, pommel + guard }, light, 0.5f, 0.06f, 0.7f);
                yield return null;
            }
            Object.Destroy(sky);
            MC_FxPlus.Beam(new[] { at, at + Vector3.up * 12f }, light, 1.2f, 1.5f, 0.7f);
            MC_FxPlus.Beam(new[] { at + Vector3.up * 8f - Vector3.right * 2f, at + Vector3.up * 8f + Vector3.right * 2f }, light, 0.5f, 1.5f, 0.7f);
            MC_FxPlus.Pillar(at, light, r * 0.6f, 20f, 0.8f);
            MC_FxPlus.Shockwave(at, 0.5f, r * 2f, light, 0.6f);
            MC_FxPlus.Glow(at + Vector3.up, Color.white, r * 4f, 0.4f, true);
            MC_Feel.Scar(at, r * 0.6f, MC_Element.Void);
            MC_Feel.RaiseDebris(at, 1f, 1f, 12);
            // Everyone in the radius is hurt once on impact and thrown out.
            foreach (var d in Foes(c, at, r))
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at) * 12f, 6f);
            MC_CamShake.Shake(0.5f, 0.5f);
            MC_Vfx.HitStop(0.1f);
        }

        // Earthquake Fissure
        private static IEnumerator Fissure(MC_AbilityCtx c)
        {
            var glow = Col(c, new Color(1f, 0.45f, 0.15f));
            var dir = Aim(c, c.radius + 5f);
            var side = Vector3.Cross(Vector3.up, dir);
            // Length floors at 3 m.
            float len = Mathf.Max(3f, c.radius);
            // The number of segments is length / 0.9 rounded: 15 m gives 17.
            int steps = Mathf.RoundToInt(len / 0.9f);
            // The crack starts one metre ahead of the caster.
            var prev = MC_PFx.Ground(c.Pos + dir);
            var hit = new HashSet<DataHandler>();
            for (int i = 1; i <= steps; i++)
            {
                // Each segment point jitters up to half a metre sideways, so the crack zigzags.
                var at = MC_PFx.Ground(c.Pos + dir * (1f + len * i / steps)
                    + side * Random.Range(-0.5f, 0.5f));
                MC_FxPlus.Beam(new[] { prev + Vector3.up * 0.04f, at + Vector3.up * 0.04f },
                    new Color(0.08f, 0.04f, 0.02f, 0.95f), 0.5f, 4f, 0.7f);
                MC_FxPlus.Beam(new[] { prev + Vector3.up * 0.05f, at + Vector3.up * 0.05f }, glow, 0.15f, 2f, 0.7f);
                // Rock spikes flank every second segment.
                if (i % 2 == 0)
                {
                    MC_Fx3.RockSpike(at + side * 1f, 1f, 0.6f, 2.5f);
                    MC_Fx3.RockSpike(at - side * 1f, 1.2f, 0.6f, 2.5f);
                }
                MC_Vfx.Burst(at + Vector3.up * 0.3f, new Color(0.5f, 0.42f, 0.35f), 10, 3f, 0.3f, 0.8f, 1.5f, 0.4f);
                foreach (var d in Foes(c, at, 1.8f))
                {
                    // Each foe takes the hit once, with a high throw of 12.
                    if (hit.Add(d)) Hurt(c, d, c.amount, Vector3.zero, 12f); // crack + crumble
                }
                MC_CamShake.Shake(0.08f, 0.1f);
                // Each segment starts from where the previous one ended.
                prev = at;
                yield return new WaitForSeconds(0.04f);
            }
        }

        // Vaporization Freezing: lets the target go when the ice breaks
        private static IEnumerator Thaw(DataHandler d, object key, Color ice)
        {
            // Releases only the hold made with this key, then shows shards if the unit is still
            // alive.
            MC_Freeze.ReleaseUnit(d, key);
            if (MC_PFx.Alive(d))
                MC_FxPlus.Streaks(d.mainRig.position, ice, 14, 5f, 0.4f, 0.08f, 0.8f);
            yield break;
        }

        // runs a coroutine after a delay
        private static IEnumerator Later(float delay, IEnumerator then)
        {
            // A delay of zero or less starts the coroutine at once.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // Yielding the enumerator makes Unity run it to completion inside this one.
            yield return then;
        }

        // crackle around the kicking foot
        private static IEnumerator MC_FxRework_Crackle(MC_AbilityCtx c, Color col, float seconds)
        {
            // Uses the right foot when present, otherwise the body.
            var foot = c.data.footRight != null ? c.data.footRight : c.data.mainRig.transform;
            yield return MC_FxPlus.Crackle(foot, col, seconds, 0.05f, 0.7f);
        }

        // drops an object from the sky; a guard can hold it up before it lands
        private static IEnumerator Fall(Transform obj, Vector3 from, Vector3 to, float seconds, System.Action land,
            bool spin = true, MC_AbilityCtx c = null, float reach = 1f)
        {
            float t0 = Time.time;
            while (obj != null && Time.time < t0 + seconds)
            {
                // f squared speeds the fall up toward the end.
                float f = (Time.time - t0) / seconds;
                var at = Vector3.Lerp(from, to, f * f);
                // The guard is checked only when a context was given. It may move the target point
                // and claim the object.
                if (c != null && MC_InfinityGuard.HoldsShot(obj.position, ref at, c.Team, c.unit, reach, true))
                {
                    // While held, the object hangs there; afterwards it bursts into rocks and is
                    // removed. land is never called, so callers treat the drop as not having
                    // landed.
                    yield return MC_InfinityGuard.Hang(obj, at, c.Team, c.unit, reach);
                    if (obj != null)
                    {
                        MC_Rocks.Burst(obj.position, 8, 6f, 0.25f);
                        Object.Destroy(obj.gameObject);
                    }
                    yield break;
                }
                obj.position = at;
                if (spin) obj.Rotate(160f * Time.deltaTime, 70f * Time.deltaTime, 0f);
                yield return null;
            }
            // The falling object is removed before land runs, so the callback sees only the impact
            // point.
            if (obj != null) Object.Destroy(obj.gameObject);
            land?.Invoke();
        }

        /// <summary>
        /// The context is unused; every shout goes to the shared banner.
        /// </summary>
        private static void Shout(MC_AbilityCtx c, string text, Color col) => MC_Banner.Show(text, col);

        // helpers..
        private static Vector3 Flat(Vector3 v) => MC_AnimeKit.Flat(v);
        /// <summary>
        /// The target search within the given range; every targeted move treats null as no target.
        /// </summary>
        private static DataHandler T(MC_AbilityCtx c, float range) => MC_AnimeKit.Target(c, range);
        /// <summary>
        /// Aim direction toward the nearest target in range as found by T, computed by
        /// MC_AnimeKit.AimDir.
        /// </summary>
        private static Vector3 Aim(MC_AbilityCtx c, float range) => MC_AnimeKit.AimDir(c, T(c, range));

        /// <summary>
        /// A point to aim at: the target's position with lead seconds of its movement added, or a
        /// point ahead of the caster when no target is in range.
        /// </summary>
        private static Vector3 Spot(MC_AbilityCtx c, float range, float ahead = 6f, float lead = 0f)
        {
            var foe = T(c, range);
            // Without a target, the point is ahead metres in front of the caster.
            if (foe == null) return c.Pos + c.Forward * ahead;
            return MC_AimLead.Point(foe, c.Pos, lead, false, null);
        }

        private static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) => MC_AnimeKit.Foes(c, at, r);

        private static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
            => MC_AnimeKit.Hurt(c, d, dmg, push, up);

        private static MC_TimedBuff Bound(DataHandler d) => MC_TimedBuff.For(d);
        /// <summary>
        /// Every stun in this file uses the same buff key, so a new stun replaces the old one
        /// instead of stacking. It lasts at least 0.1 s.
        /// </summary>
        private static void Stun(DataHandler d, float seconds)
        { Bound(d)?.Set("mc_stun", 0.1f, -0.9f, 0f, Mathf.Max(0.1f, seconds)); }
        /// <summary>
        /// Ice status lasts at least 0.2 s, and the direction is taken from the given point.
        /// </summary>
        private static void Ice(DataHandler d, float seconds, Vector3 from)
        {
            MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Ice, Mathf.Max(0.2f, seconds), 0f, from,
                new Color(0.7f, 0.95f, 1f));
        }

        /// <summary>
        /// Uses the right hand when the rig has one, otherwise a point half a metre in front of the
        /// body.
        /// </summary>
        private static Vector3 HandPos(MC_AbilityCtx c)
            => c.data.rightHand != null ? c.data.rightHand.position : c.Pos + c.Forward * 0.5f;

        /// <summary>
        /// A squashed sphere with its collider removed, so it never blocks units. It is destroyed
        /// after 15 s in any case.
        /// </summary>
        private static GameObject Rock(float size)
        {
            var rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(rock.GetComponent<Collider>());
            rock.GetComponent<MeshRenderer>().sharedMaterial = MC_Debris.RockMat;
            rock.transform.localScale = new Vector3(size, size * 0.85f, size * 0.95f);
            rock.transform.rotation = Random.rotation;
            Object.Destroy(rock, 15f);
            return rock;
        }

        /// <summary>
        /// Builds n points from a to b that wiggle sideways and up. Sin(fπ) pins both ends to a and
        /// b exactly. n must be at least 2; otherwise f divides by zero.
        /// </summary>
        private static Vector3[] Wavy(Vector3 a, Vector3 b, float amp, float waves, int n, float phase)
        {
            var axis = (b - a).normalized;
            var perp = Vector3.Cross(Vector3.up, axis);
            // When a to b is nearly vertical, the cross product fails, so world right is used
            // instead.
            if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
            var up = Vector3.Cross(axis, perp);
            var pts = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float f = i / (float)(n - 1);
                float env = Mathf.Sin(f * Mathf.PI);
                // The sideways wave has waves half-cycles over the line; the up wave runs at 0.7
                // of that with 0.6 of the amplitude. With amp 0.6, the midpoint swings at most 0.6
                // m sideways.
                pts[i] = Vector3.Lerp(a, b, f)
                    + (perp * Mathf.Sin(f * Mathf.PI * waves + phase)
                    + up * Mathf.Cos(f * Mathf.PI * waves * 0.7f + phase) * 0.6f) * amp * env;
            }
            return pts;
        }
    }
}
