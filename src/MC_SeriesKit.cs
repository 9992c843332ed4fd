/*
 * Builds a catalogue of anime-style combat powers and runs whichever one a unit casts. Each entry
 * comes from A, for an aimed power with labelled sliders, or from U, for a summon that creates
 * units or copies. Run first offers the action to MC_MobRageKit, then accepts only actions found
 * in Entries, applies MC_MobRageKit.Variant, and switches on the entry's Name. Each case either
 * acts at once or starts a coroutine on the shared runner R, reading amount, radius, duration and
 * count from the context and clamping them. Two pieces of static state are shared across casts:
 * the stealDepth counter, which stops taken abilities from taking again, and the absorbed set of
 * bodies already consumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    /// <summary>
    /// Anime powers. Every one is an addon ability: it lives in the unit
    /// creator's ability list and runs in the battle, on the unit that owns it.
    /// Amounts, radii, durations and counts are sliders shown on the entry.
    /// </summary>
    public static class MC_SeriesKit
    {
        #region The universes (the category names the options are stored under)

        /// <summary>
        /// Each of these strings is passed as the category argument of A or U, so entries of one
        /// universe share the same category value.
        /// </summary>
        private const string MP = "Mob Psycho";
        private const string JJ = "Jujutsu Kaisen";
        private const string CM = "Chainsaw Man";
        private const string HX = "Hunter x Hunter";
        private const string OP = "One Piece";
        private const string DS = "Demon Slayer";
        private const string HA = "My Hero Academia";
        private const string SL = "Solo Leveling";

        #endregion

        /// <summary>
        /// Nesting counter for Steal: it is raised before MC_AbilityKit.Fire and lowered in the
        /// finally block. While a taken ability is running, any Steal that ability reaches returns
        /// at once instead of taking again.
        /// </summary>
        private static int stealDepth;

        #region Entry builders (match the Set Ability then->Use->Do shape)

        /// <summary>A power with the given aim and its labelled sliders.</summary>
        static AbAction A(string name, string cat, AbAim aim, string desc,
            string amountLabel = null, float amount = 0f,
            string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f,
            string countLabel = null, int count = 0)
        {
            // Every argument is passed through unchanged to MC_AnimeKit.A. A slider whose label is
            // left null keeps its zero value.
            return MC_AnimeKit.A(name, cat, aim, desc,
                amountLabel, amount, radiusLabel, radius,
                durationLabel, duration, countLabel, count);
        }

        /// <summary>A summon (Unit then Create / Copy).</summary>
        static AbAction U(string name, string cat, string desc,
            string amountLabel, float amount, string countLabel, int count)
        {
            // A summon is always aimed as Area and always uses AbUse.CreateCopies. Its radius and
            // duration slots are passed as null and zero, so the entry carries only its amount
            // slider and its count slider.
            return MC_AbilityCatalog.Make(name, cat, AbAim.Area, desc,
                AbUse.CreateCopies, amountLabel, amount, null, 0f, null, 0f,
                countLabel, count);
        }
        #endregion

        #region The catalogue

        /// <summary>The series powers.</summary>
        public static readonly AbAction[] Entries = new[]
        {
            // ---------------- Mob Psycho ----------------

            A("Telekinetic Throw", MP, AbAim.Target,
              "Lifts several enemies into the air, holds them there helpless, then hurls them all at the target: the thrown and the target are both hurt.",
              "Damage", 70, "Range (m)", 15, "Held for (s)", 1.2f,
              "Enemies lifted", 3),
            A("Crushing Pressure", MP, AbAim.Area,
              "Pushes down on everything around it: enemies are pinned to the ground, barely able to move, and crushed bit by bit.",
              "Damage per second", 25, "Radius (m)", 7, "Lasts (s)", 3),
            A("Salt Splash", MP, AbAim.Target,
              "A handful of salt thrown in a short cone: cheap, quick, knocks enemies back. Spirits (ghosts, skeletons, curses and the like) take triple.",
              "Damage", 25, "Reach (m)", 4),
            A("Talk Down", MP, AbAim.Target,
              "Picks the strongest enemy nearby and talks at it: it stops fighting for a while. A weak enough enemy is convinced and joins this side.",
              "Joins if its max health is at most", 300, "Range (m)", 12, "Stops fighting for (s)", 4),
            A("Lend Power", MP, AbAim.Area,
              "Lends psychic power to allies nearby: they glow with its aura, hit harder and faster, and enemies that crowd them are shoved back.",
              "Power %", 40, "Radius (m)", 8, "Lasts (s)", 8),
            A("Possession", MP, AbAim.Target,
              "Jumps into an enemy and takes it over: it fights for this side while the caster hides inside it, safe. When the host dies (or time runs out) it pops back out.",
              null, 0, "Range (m)", 8, "Lasts (s, 0 = until the host dies)", 0),
            A("Spirit Absorption", MP, AbAim.Area,
              "Drinks in the spirits of the fallen around it: grows bigger, heals and hits harder for each body.",
              "Heal per body", 60, "Radius (m)", 12, null, 0, "Bodies at most", 5),
            A("Psychic Vortex", MP, AbAim.Area,
              "Psychic blades spin up around it, then launch one at a time at the nearest enemies.",
              "Damage per blade", 35, "Range (m)", 20, null, 0, "Blades", 6),
            A("Explosive Spirals", MP, AbAim.Target,
              "Fires orbs of energy that corkscrew through the air and explode on the target.",
              "Damage per orb", 40, "Blast radius (m)", 2.5f, null, 0, "Orbs", 4),
            A("Spirit World", MP, AbAim.Target,
              "Drags the target into an illusion of a dark world: it stands frozen, hurting itself, until the illusion breaks.",
              "Damage per second", 30, "Range (m)", 12, "Trapped for (s)", 3),
            A("Teleport Flurry", MP, AbAim.Target,
              "Blinks around the target again and again, striking from a new side every time.",
              "Damage per strike", 30, "Range (m)", 15, null, 0, "Strikes", 6),
            A("Power Steal", MP, AbAim.Area,
              "Takes the strongest ability of the nearest enemy that has any and uses it at once as its own.",
              "Power %", 100, "Range (m)", 20),
            A("Energy Sphere", MP, AbAim.Target,
              "Gathers a huge ball of psychic energy overhead, then drops it on the target.",
              "Damage", 280, "Blast radius (m)", 6, "Charge (s)", 1.5f),
            A("Inspire", MP, AbAim.Area,
              "Strikes a heroic pose: allies nearby are inspired, cleared of debuffs, healed a little, and move and attack faster.",
              "Speed %", 20, "Radius (m)", 10, "Lasts (s)", 6),
            A("Muscle Flex", MP, AbAim.Area,
              "Flexes: enemies nearby can't help but come at it, while its trained body shrugs off much of the damage.",
              "Damage reduction %", 50, "Pulls enemies within (m)", 8, "Lasts (s)", 5),

            // ---------------- Jujutsu Kaisen ----------------

            A("Reverse Cursed Technique", JJ, AbAim.Area,
              "Turns cursed energy positive: heals quickly over a few seconds and burns, freezes and slows fall away.",
              "Heal", 300, null, 0, "Over (s)", 3),
            U("Divine Dogs", JJ,
              "Shadow wolves rise out of its shadow and hunt the nearest enemies. Pick a Unit for the dogs (None = shadowy copies).",
              "Dog health %", 40, "Dogs", 2),
            A("Toad", JJ, AbAim.Target,
              "A shadow toad's tongue snaps out, wraps the target and drags it to the caster.",
              "Damage", 30, "Range (m)", 16, "Held for (s)", 1),
            A("Rabbit Escape", JJ, AbAim.Area,
              "A flood of shadow rabbits pours out: the caster vanishes in the crowd and enemies around stumble, slowed and confused.",
              "Slow %", 50, "Radius (m)", 6, "Lasts (s)", 3),
            U("Mahoraga", JJ,
              "The summoning ritual: the strongest shikigami appears under its wheel and adapts to what hurts it. The ritual costs the caster a share of its health. Pick a Unit for Mahoraga (None = a giant copy).",
              "Ritual cost (% of health)", 50, "Shikigami", 1),
            A("Manji Kick", JJ, AbAim.Area,
              "Ready to counter: the next melee attacker is kicked back hard.",
              "Counter damage", 90, null, 0, "Ready for (s)", 4),
            A("Cursed Speech - Explode", JJ, AbAim.Area,
              "\"Explode.\" Every enemy around it bursts. Speaking costs its own health.",
              "Damage", 120, "Radius (m)", 7, null, 0, "Health cost %", 8),
            A("Cursed Speech - Crush", JJ, AbAim.Area,
              "\"Get crushed.\" Every enemy around it is slammed into the ground and pinned. Costs its own health.",
              "Damage", 60, "Radius (m)", 7, "Pinned for (s)", 2, "Health cost %", 6),
            A("Uzumaki", JJ, AbAim.Target,
              "Compresses every stored cursed spirit into one spiral and fires it as a beam. More spirits, more damage.",
              "Damage per spirit", 40, "Beam length (m)", 22, null, 0, "Spirits", 6),
            A("Copy", JJ, AbAim.Area,
              "Copies a technique from the nearest enemy that has one and uses it on the spot.",
              "Power %", 100, "Range (m)", 20),
            U("Rika", JJ,
              "Rika manifests behind the caster with a scream that throws nearby enemies back, and fights for it. Pick a Unit for Rika (None = a big copy).",
              "Health %", 100, "Count", 1),

            // ---------------- Chainsaw Man ----------------

            A("Chainsaw Form", CM, AbAim.Area,
              "Pulls the cord: chainsaws burst from its head and arms. Faster, harder hits, and it drinks from what it cuts.",
              "Power %", 50, null, 0, "Lasts (s)", 10),
            A("Blood Drink", CM, AbAim.Area,
              "Finds a body nearby and drinks its blood: heals the set amount. Needs a body within range.",
              "Heal", 150, "Range (m)", 6),
            A("Blood Hammer", CM, AbAim.Target,
              "Forms a giant hammer out of its own blood and smashes the ground at the target.",
              "Damage", 160, "Blast radius (m)", 4, null, 0, "Health cost %", 5),
            A("Blood Spear", CM, AbAim.Target,
              "Throws a spear of hardened blood that goes straight through a line of enemies.",
              "Damage", 110, "Length (m)", 20, null, 0, "Health cost %", 4),
            A("Bang", CM, AbAim.Target,
              "Points a finger: \"Bang.\" The target is crushed from far away. A weak ally nearby is spent for it, or the caster pays in health.",
              "Damage", 400, "Range (m)", 40, null, 0, "Health cost % (no ally)", 15),
            A("Control", CM, AbAim.Area,
              "Marks the enemies around it. Any marked enemy that dies in that time gets back up on this side.",
              "Revive health %", 50, "Radius (m)", 10, "Marked for (s)", 8),
            A("Future Devil", CM, AbAim.Area,
              "Sees the future: the next attacks miss as it steps out of the way.",
              null, 0, null, 0, "Ready for (s)", 6, "Dodges", 3),
            A("Fox Devil", CM, AbAim.Target,
              "\"Kon.\" A giant fox head bursts from the ground and bites down on the target.",
              "Damage", 200, "Bite radius (m)", 3),
            A("Gun Devil", CM, AbAim.AnyPoint,
              "Bullets rain across the area from nowhere, hitting everything in it again and again.",
              "Damage per bullet", 15, "Radius (m)", 9, "Lasts (s)", 2, "Bullets", 40),
            A("Devil Contract", CM, AbAim.Area,
              "Signs a contract: pays a share of its max health for good, and is much stronger for the rest of the battle.",
              "Power %", 60, null, 0, null, 0, "Health paid %", 30),

            // ---------------- Hunter x Hunter ----------------

            A("Bungee Gum", HX, AbAim.Target,
              "Sticks gum to the target and lets it snap back: the target is yanked straight into a strike from the caster.",
              "Damage", 50, "Range (m)", 18, "Stuck for (s)", 1),
            A("Emperor Time", HX, AbAim.Area,
              "Eyes turn scarlet: every Nen type at once, much stronger and faster, but it burns its own life each second.",
              "Power %", 80, null, 0, "Lasts (s)", 8,
              "Health lost per second %", 3),
            A("Needle Control", HX, AbAim.Target,
              "A needle in the target's head: it fights for this side for a while.",
              null, 0, "Range (m)", 15, "Controlled for (s)", 6),
            A("Skill Hunter", HX, AbAim.Area,
              "Opens the book: steals an ability from the nearest enemy that has one and uses it.",
              "Power %", 100, "Range (m)", 20),
            A("Hundred-Type Guanyin", HX, AbAim.Target,
              "A colossal golden statue rises behind it and its palms rain down on every enemy in the area.",
              "Damage per palm", 60, "Radius (m)", 8, null, 0, "Palms", 10),
            A("Absorb", HX, AbAim.Target,
              "Kills a weakened enemy outright and absorbs it: heals and grows stronger for the rest of the battle.",
              "Kills below health %", 30, "Range (m)", 4, null, 0, "Power gained %", 15),
            A("Vow", HX, AbAim.Area,
              "Swears a Nen vow: much more power for a while, but it takes more damage too.",
              "Power %", 100, null, 0, "Lasts (s)", 8, "Extra damage taken %", 50),

            // ---------------- One Piece ----------------

            A("Gear Fifth", OP, AbAim.Area,
              "The Drums of Liberation, then a rubber cartoon: white hair, a laughing aura, and white rubber arms that grab, squash and bounce the enemies around it away.",
              "Bounce damage", 30, "Radius (m)", 5, "Lasts (s)", 10),
            A("Armament Haki", OP, AbAim.Area,
              "Coats itself in black armament: harder hits that go through every defence, and it takes less damage.",
              "Damage reduction %", 30, null, 0, "Lasts (s)", 8),

            // ---------------- Demon Slayer ----------------

            A("Total Concentration", DS, AbAim.Area,
              "Breathes steadily: regenerates and moves faster for a while.",
              "Heal per second", 20, null, 0, "Lasts (s)", 8),

            // ---------------- My Hero Academia ----------------

            A("One For All %", HA, AbAim.Area,
              "Pick how much: higher percent hits much harder and faster, but every second it hurts its own body.",
              "Percent", 45, null, 0, "Lasts (s)", 8),

            // ---------------- Solo Leveling ----------------

            A("Ruler's Authority", SL, AbAim.Area,
              "Grips everything around with invisible hands, lifts it high and slams it down.",
              "Damage", 90, "Radius (m)", 8, "Held for (s)", 1),
        };

        #endregion

        #region Dispatch

        /// <summary>
        /// Runs a series ability. Anything it does not own is declined and the
        /// caller falls through.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // MC_MobRageKit gets the first chance at every action, even one that is not in
            // Entries. When it claims the action, nothing below runs and true is returned.
            if (MC_MobRageKit.Run(c, a))
            {
                return true;
            }

            // Array.IndexOf compares with Equals, so an action not found in the catalogue is
            // declined here. The caller then falls through to whatever handles it next.
            if (Array.IndexOf(Entries, a) < 0)
            {
                return false;
            }

            // Called for every action this kit owns, after MobRage has declined it and before any
            // case reads the context.
            MC_MobRageKit.Variant(c, a);

            // The branch is picked by the exact Name string of the entry. Coroutine cases return
            // true as soon as the coroutine is started, and it keeps running on R after this call.
            switch (a.Name)
            {
                // --- Mob Psycho ---

                case "Telekinetic Throw":
                    // Lifts, holds and hurls the nearest enemies; the hold length and the damage
                    // both come from the context.
                    R.StartCoroutine(Throw(c));
                    break;
                case "Crushing Pressure":
                {
                    MC_AbilityCtx me = c;
                    // Falls back to MC_MobKit.Psychic when no colour is set on the entry.
                    Color col = Col(me, MC_MobKit.Psychic);
                    float dps = me.amount;
                    MC_FxPlus.Shockwave(me.Feet, me.radius, 0.3f, col, 0.5f);
                    MC_SeriesLook.BendingRipple(me.Feet, me.radius, Mathf.Max(0.5f, me.duration));
                    MC_SeriesLook.Mark(me.Feet, MC_Element.Crush, col, me.radius);
                    // The area lasts at least 0.5 s and is tinted with the same colour at 0.3
                    // alpha. Each call of the delegate deals a quarter of the per-second slider to
                    // every unit in the list: 25 per second gives 6.25 per call. It also pushes
                    // each unit down by 6 and re-sets the short mc_pressure buff.
                    R.StartCoroutine(MC_AnimeKit.Domain(me, me.Feet, me.radius,
                        Mathf.Max(0.5f, me.duration),
                        new Color(col.r, col.g, col.b, 0.3f), 0.25f,
                        delegate(List<DataHandler> list)
                        {
                            foreach (DataHandler d in list)
                            {
                                MC_TimedBuff.For(d)?.Set("mc_pressure", 0.05f, -0.8f, 0f, 0.4f);
                                MC_UnitOps.Impulse(d, Vector3.down * 6f);
                                Hurt(me, d, dps * 0.25f, Vector3.zero);
                            }
                        }));
                    MC_CamShake.Shake(0.2f, 0.4f);
                    break;
                }
                case "Salt Splash":
                {
                    MC_AbilityCtx me = c;
                    float dmg = me.amount;
                    // The target search reaches radius plus 4 m, so an enemy just beyond the cone
                    // still steers its aim. The cone's own length is the radius, floored at 2 m.
                    MC_AnimeKit.Cone(me, Aim(me, me.radius + 4f), Mathf.Max(2f, me.radius),
                        60f, 0f, 9f, 2f, new Color(0.95f, 0.95f, 0.95f),
                        delegate(DataHandler d)
                        {
                            // A unit whose name holds a spirit word takes triple, so 25 becomes
                            // 75; every other unit takes the slider as it stands.
                            Hurt(me, d, IsSummon(d) ? dmg * 3f : dmg, Vector3.zero);
                            MC_Vfx.Burst(d.mainRig.position, Color.white, 20, 4f, 0.12f, 0.4f, 0.3f, 0.2f);
                        });
                    break;
                }
                case "Talk Down":
                    TalkDown(c);
                    break;
                case "Lend Power":
                {
                    Color col = Col(c, new Color(0.4f, 0.7f, 1f));
                    // k is the Power slider as a fraction: 40 gives 0.4, so each unit's buff is
                    // set with 1.16 and 0.4 for at least 0.5 s.
                    float k = c.amount / 100f;
                    // Every unit Near returns gets the buff, a matching aura and a bolt from the
                    // caster; one pulse at the caster's feet follows the loop.
                    foreach (DataHandler d in MC_AbilityKit.Near(c, c.Pos, c.radius, true))
                    {
                        MC_TimedBuff.For(d)
                            ?.Set("mc_lend", 1f + k * 0.4f, k, 0f, Mathf.Max(0.5f, c.duration));
                        MC_Vfx.AuraStyle(d.mainRig.transform, col, Mathf.Max(0.5f, c.duration), 1);
                        MC_PFx.Bolt(c.Pos, d.mainRig.position, col, 0.06f, 0.3f);
                    }
                    MC_PFx.Pulse(c.Feet, 0.3f, c.radius, col, 0.25f, 0.6f);
                    break;
                }
                case "Possession":
                    R.StartCoroutine(Possess(c));
                    break;
                case "Spirit Absorption":
                    SpiritAbsorb(c);
                    break;
                case "Psychic Vortex":
                    R.StartCoroutine(Vortex(c));
                    break;
                case "Explosive Spirals":
                    R.StartCoroutine(Spirals(c));
                    break;
                case "Spirit World":
                    R.StartCoroutine(SpiritWorld(c));
                    break;
                case "Teleport Flurry":
                    R.StartCoroutine(Flurry(c));
                    break;
                case "Power Steal":
                    Steal(c, a.Name); // steals the strongest enabled ability of a nearby enemy
                    break;
                case "Energy Sphere":
                    R.StartCoroutine(Sphere(c));
                    break;
                case "Inspire":
                {
                    Color col = Col(c, new Color(1f, 0.9f, 0.4f));
                    // Inspire passes its fraction straight through: 20% gives 1.2 and 0.2 on the
                    // mc_inspire buff.
                    float k = c.amount / 100f;
                    foreach (DataHandler d in MC_AbilityKit.Near(c, c.Pos, c.radius, true))
                    {
                        MC_TimedBuff.For(d)
                            ?.Set("mc_inspire", 1f + k, k, 0f, Mathf.Max(0.5f, c.duration));
                        // The mark uses the raw duration, while the buff is floored at 0.5 s.
                        MC_StatusRunner.Mark(d, c.duration, col);
                    }
                    MC_FxPlus.Glow(c.Pos + Vector3.up, col, 3f, 0.5f, true);
                    MC_FloatText.Show(c.data.mainRig.transform, "INSPIRED!", col);
                    break;
                }
                case "Muscle Flex":
                {
                    Color col = Col(c, new Color(1f, 0.6f, 0.4f));
                    // One floored length, at least 0.5 s, is shared by the buff, the aura and the
                    // taunt so that they end together.
                    float dur = Mathf.Max(0.5f, c.duration);
                    MC_TimedBuff tm = MC_TimedBuff.For(c.data);
                    if (tm != null)
                    {
                        // The reduction slider becomes a fraction clamped to 0..1, so 50 gives 0.5
                        // and 150 gives 1. When no MC_TimedBuff is found, only the buff is
                        // skipped.
                        tm.Set("mc_flex", 0.8f, 0f, Mathf.Clamp01(c.amount / 100f), dur);
                    }
                    MC_Vfx.AuraStyle(c.data.mainRig.transform, col, dur, 0);
                    MC_PFx.Pulse(c.Feet, 0.3f, c.radius, col, 0.3f, 0.5f);
                    // The taunt pulls the enemies that were in the radius at cast time, for the
                    // same floored duration.
                    R.StartCoroutine(Taunt(c, c.radius, dur));
                    break;
                }

                // --- Jujutsu Kaisen ---

                case "Reverse Cursed Technique":
                    R.StartCoroutine(Rct(c));
                    break;
                case "Divine Dogs":
                    // The dog health percent is clamped to 5..300. It only matters when no Unit is
                    // picked and copies of the caster are made.
                    SummonOr(c, c.count, Mathf.Clamp(c.amount, 5f, 300f),
                        new Color(0.15f, 0.15f, 0.2f));
                    break;
                case "Toad":
                    // The puddle is placed 1.2 m ahead of the caster. Passing true makes Tongue
                    // draw a line instead of the gum strand.
                    MC_SeriesLook.InkPuddle(c.Feet + c.Forward * 1.2f, 1.6f, 1f);
                    R.StartCoroutine(Tongue(c, new Color(0.25f, 0.3f, 0.2f), true));
                    break;
                case "Rabbit Escape":
                {
                    float seconds = Mathf.Max(0.5f, c.duration);
                    // The slow becomes a speed factor: 50% gives 0.5, and any slider of 100 or
                    // more gives 0, because the result is clamped to 0..1.
                    float spd = Mathf.Clamp01(1f - c.amount / 100f);
                    c.host.StartCoroutine(c.host.Invisible(seconds, Color.white));
                    // Thirty white bursts are scattered at random inside the radius, just above
                    // the ground, to form the cloud of rabbits.
                    for (int i = 0; i < 30; i++)
                    {
                        MC_Vfx.Burst(
                            c.Feet + Flat(UnityEngine.Random.insideUnitSphere) * c.radius + Vector3.up * 0.3f,
                            Color.white, 6, 3f, 0.25f, 0.8f, 0.3f, 0.2f);
                    }
                    // Only enemies inside the radius at cast time are slowed; the caster's
                    // invisibility runs on c.host for the same seconds.
                    foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, c.radius))
                    {
                        MC_TimedBuff.For(d)?.Set("mc_rabbits", spd, -0.5f, 0f, seconds);
                    }
                    break;
                }
                case "Mahoraga":
                {
                    // "all gods are subject to me": the wheel above, then out of the ground
                    Color gold = new Color(0.95f, 0.9f, 0.7f);
                    MC_Banner.Show("WITH THIS TREASURE I SUMMON...", gold);
                    MC_SeriesLook.Ultimate(c.Pos, gold, false);
                    MC_FxPlus.Pillar(c.Feet, gold, 2f, 12f, 1.5f);
                    MC_Vfx.Flash(c.Pos, gold, 14f, 6f, 0.5f);
                    // The ritual cost, a percent of max health, is paid before the summon appears.
                    // SelfCost never leaves less than 1 health, so paying it cannot kill the
                    // caster.
                    SelfCost(c, c.amount);
                    // The health percent is fixed at 100 whatever the slider says, and copies are
                    // made 1.6 times normal size when no Unit is picked.
                    SummonOr(c, c.count, 100f, new Color(0.9f, 0.9f, 0.85f), 1.6f);
                    MC_CamShake.Shake(0.4f, 0.6f);
                    break;
                }
                case "Manji Kick":
                {
                    // A new MC_Parry is added on every cast, so casting again while one is still
                    // ready adds a second component beside the first.
                    MC_Parry p = c.data.unit.gameObject.AddComponent<MC_Parry>();
                    // The counter stays ready for at least 0.5 s, counted from Time.time at cast.
                    p.until = Time.time + Mathf.Max(0.5f, c.duration);
                    p.damage = c.amount;
                    p.colour = Col(c, new Color(1f, 0.4f, 0.3f));
                    MC_FloatText.Show(c.data.mainRig.transform, "READY", p.colour);
                    break;
                }
                case "Cursed Speech - Explode":
                case "Cursed Speech - Crush":
                {
                    // Both speech cases share one body; the Crush form is told apart only by the
                    // name suffix.
                    bool crush = a.Name.EndsWith("Crush");
                    MC_AbilityCtx me = c;
                    Color mark = Col(me, crush
                        ? new Color(0.6f, 0.4f, 1f)
                        : new Color(1f, 0.5f, 0.2f));
                    MC_FloatText.Show(me.data.mainRig.transform,
                        crush ? "GET CRUSHED" : "EXPLODE", mark);
                    MC_SeriesLook.SpeechMark(me.data, mark, me.radius);
                    MC_PFx.Pulse(me.Feet, 0.3f, me.radius, mark, 0.4f, 0.4f);
                    // The enemies are gathered once, at cast time, and every one of them is hit in
                    // the same frame.
                    List<DataHandler> foes = MC_AnimeKit.Foes(me, me.Pos, me.radius);
                    foreach (DataHandler d in foes)
                    {
                        if (crush)
                        {
                            // slammed down, pinned and glued
                            Hurt(me, d, me.amount, Vector3.down * 10f);
                            Stun(d, me.duration);
                            MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position),
                                0.2f, 1.5f, mark, 0.4f);
                        }
                        else
                        {
                            // Explode pushes each enemy away from the caster by 8 times the
                            // flattened offset, plus 4 upward, and places a fireball on it.
                            Hurt(me, d, me.amount,
                                Flat(d.mainRig.position - me.Pos) * 8f, 4f);
                            MC_Fx3.Fireball(d.mainRig.position, 1.5f, mark);
                        }
                    }
                    // The count slider is the health price in percent. It is paid after the
                    // enemies are hit, and it is paid even when no enemy was in range.
                    SelfCost(me, me.count);
                    break;
                }
                case "Uzumaki":
                {
                    MC_AbilityCtx me = c;
                    Color col = Col(me, new Color(0.3f, 0.15f, 0.4f));
                    // The damage grows with the spirit count: 40 per spirit with 6 spirits gives
                    // 240. A count of 0 is raised to 1, which gives 40.
                    float dmg = me.amount * Mathf.Max(1, me.count);
                    // The aim searches radius plus 10 m for a target, while the beam itself is the
                    // radius long, floored at 5 m.
                    R.StartCoroutine(MC_AnimeKit.Beam(me, Aim(me, me.radius + 10f),
                        Mathf.Max(5f, me.radius), 2.2f, dmg, 1f, 0.8f, col, 18f));
                    MC_FxRework.SwirlOn(me.data.mainRig.gameObject, col, 1f, 6);
                    MC_SeriesLook.CursedFlames(me.data.mainRig.transform, 1.8f, 1.2f);
                    MC_SeriesLook.Charge(me, me.Pos + me.Forward + Vector3.up * 0.5f,
                        col, 1f, MC_Element.Dark);
                    MC_SeriesLook.Ultimate(me.Pos, col, false);
                    break;
                }
                case "Copy":
                    Steal(c, a.Name); // copies a technique and uses it at once
                    break;
                case "Rika":
                    SummonOr(c, c.count, Mathf.Clamp(c.amount, 5f, 300f),
                        new Color(0.9f, 0.85f, 1f));
                    break;

                // --- Chainsaw Man ---

                case "Chainsaw Form":
                {
                    MC_AbilityCtx me = c;
                    Color col = Col(me, new Color(0.9f, 0.15f, 0.1f));
                    // p is the power fraction: 50% gives 0.5.
                    float p = me.amount / 100f;
                    // Saws are attached to both hands and the head. A missing part is skipped, and
                    // the head's saw is smaller, 0.6 against 0.8.
                    Transform[] hp = new[] { me.data.leftHand, me.data.rightHand, me.data.head };
                    for (int i = 0; i < hp.Length; i++)
                    {
                        Transform hand = hp[i];
                        if (hand != null)
                        {
                            GameObject saw = MC_SeriesLook.Model.Chainsaw(
                                hand == me.data.head ? 0.6f : 0.8f,
                                Mathf.Max(0.5f, me.duration));
                            saw.transform.SetParent(hand, false);
                        }
                    }
                    // The aura is set with 1 + p/2 and p. Each call of its delegate cuts every
                    // enemy within 2.2 m for 8 + 20p and heals the caster by 4 + 10p per enemy
                    // hit; p = 0.5 gives 18 damage and 9 healing each.
                    MC_AnimeKit.Aura(me, Mathf.Max(0.5f, me.duration), col,
                        1f + p * 0.5f, p, 0.15f, 0f, 0f,
                        delegate
                        {
                            foreach (DataHandler d in MC_AnimeKit.Foes(me, me.Pos, 2.2f))
                            {
                                Hurt(me, d, 8f + 20f * p, Vector3.zero);
                                MC_PFx.Heal(me.data, 4f + 10f * p); // each cut drinks a bit
                                MC_SeriesLook.Blood(d.mainRig.position, 0.6f);
                                MC_Vfx.Burst(d.mainRig.position,
                                    new Color(1f, 0.8f, 0.4f), 6, 7f, 0.06f, 0.2f, 0.3f, 0.2f);
                            }
                        }, 0.3f);
                    break;
                }
                case "Blood Drink":
                {
                    // Any dead unit counts as a body, whatever its team. When none is within
                    // range, the case breaks out with no effect and no text shown.
                    DataHandler near = NearestCorpse(c, c.radius);
                    if (near == null)
                    {
                        break;
                    }
                    MC_PFx.Bolt(near.mainRig.position, c.Pos, new Color(0.7f, 0f, 0.05f), 0.1f, 0.5f);
                    // The heal is the full amount, whichever body was found.
                    MC_PFx.Heal(c.data, c.amount);
                    MC_FloatText.Show(c.data.mainRig.transform,
                        "+" + Mathf.RoundToInt(c.amount), new Color(1f, 0.2f, 0.2f));
                    break;
                }
                case "Blood Hammer":
                {
                    // The strike point is the target's predicted spot within 30 m, with no lead.
                    // With no target it is 6 m in front of the caster.
                    Vector3 at = Spot(c, 30f);
                    Color col = new Color(0.7f, 0.02f, 0.05f);
                    // The blood price is paid before the hammer lands, as the count slider in
                    // percent of max health.
                    SelfCost(c, c.count);
                    GameObject hammer = MC_SeriesLook.Model.Hammer(col, 1.6f, 1f);
                    hammer.transform.position = MC_PFx.Ground(at) + Vector3.up * 0.2f;
                    // The tiny forward offset keeps LookRotation from receiving a zero vector when
                    // the strike point is straight under the caster. The extra 70° about x tips
                    // the hammer head toward the ground.
                    hammer.transform.rotation = Quaternion.LookRotation(
                        Flat(at - c.Pos) + Vector3.forward * 0.001f) * Quaternion.Euler(70f, 0f, 0f);
                    MC_SeriesLook.Blood(at, 1.5f);
                    MC_SeriesLook.Impact(c, at, Vector3.down, col, MC_Element.Crush, 1f);
                    // The blast deals the amount within the radius; 600 is passed to Explode as it
                    // stands.
                    MC_AnimeKit.Explode(c, at, c.amount, c.radius, 600f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, c.radius * 1.4f, col, 0.5f);
                    MC_Vfx.Burst(at, col, 60, 9f, 0.3f, 0.8f, 0.3f, 0.2f);
                    MC_CamShake.Shake(0.3f, 0.3f);
                    break;
                }
                case "Blood Spear":
                    // The health price comes first; the dash line and the wave then each call Aim
                    // for themselves, with a range of radius plus 5 m.
                    SelfCost(c, c.count);
                    MC_AnimeKit.DashLine(c, Aim(c, c.radius + 5f), 0f, 0f,
                        new Color(0.7f, 0.02f, 0.05f));
                    // The wave is the radius long, floored at 3 m, and each unit it hits gets a
                    // blood splash from the delegate.
                    R.StartCoroutine(MC_AnimeKit.Wave(c, Aim(c, c.radius + 5f),
                        Mathf.Max(3f, c.radius), 1f, c.amount, 40f, new Color(0.7f, 0.02f, 0.05f),
                        3f, 0f, d => MC_SeriesLook.Blood(d.mainRig.position, 0.8f)));
                    break;
                case "Bang":
                    Bang(c);
                    break;
                case "Control":
                    R.StartCoroutine(Control(c));
                    break;
                case "Future Devil":
                    // The dodge count is clamped to 1..20 and the ready window is floored at 0.5
                    // s.
                    MC_Passives.GiveDodges(c.data, Mathf.Clamp(c.count, 1, 20),
                        Mathf.Max(0.5f, c.duration), Col(c, new Color(0.9f, 0.6f, 0.2f)));
                    MC_FloatText.Show(c.data.mainRig.transform, "I SEE IT",
                        Col(c, new Color(0.9f, 0.6f, 0.2f)));
                    break;
                case "Fox Devil":
                {
                    // The 0.35 s lead matches the delay before the bite resolves, so the bite is
                    // aimed where a moving target is expected to be.
                    Vector3 at = Spot(c, 30f, 0.35f);
                    Color col = Col(c, new Color(1f, 0.7f, 0.3f));
                    MC_FloatText.Show(c.data.mainRig.transform, "KON", col);
                    // The head is scaled by the bite radius, floored at 1.5.
                    GameObject fox = MC_SeriesLook.Model.FoxHead(
                        new Color(0.95f, 0.55f, 0.2f), Mathf.Max(1.5f, c.radius), 1.2f);
                    // The head faces up, and its up axis points back toward the caster. The tiny
                    // forward term avoids a zero vector when the point is under the caster.
                    fox.transform.rotation = Quaternion.LookRotation(Vector3.up,
                        Flat(c.Pos - at) + Vector3.forward * 0.001f);
                    // The head starts one radius below the ground and rises to 0.6 radius above
                    // the ground in 0.3 s, eased by Rise.
                    R.StartCoroutine(Rise(fox.transform,
                        MC_PFx.Ground(at) + Vector3.up * c.radius * 0.6f, 0.3f,
                        MC_PFx.Ground(at) + Vector3.down * c.radius));
                    MC_FxPlus.Pillar(MC_PFx.Ground(at), col, c.radius, 5f, 0.6f);
                    // Enemies are looked up inside the delayed delegate, so whoever stands in the
                    // circle when the bite resolves is hit, not whoever stood there at cast.
                    MC_PQ.Later(0.35f, delegate
                    {
                        foreach (DataHandler d in Within(c, at, c.radius))
                        {
                            Hurt(c, d, c.amount, Vector3.up * 6f, 3f);
                        }
                        MC_SeriesLook.Impact(c, at, Vector3.down, col, MC_Element.Crush, 1f);
                        MC_SeriesLook.Blood(at, 1.2f);
                    });
                    break;
                }
                case "Gun Devil":
                    R.StartCoroutine(GunRain(c));
                    break;
                case "Devil Contract":
                {
                    Color col = new Color(0.5f, 0f, 0.1f);
                    // The price is clamped to 1..90%: a slider of 30 leaves 0.7 of max health, so
                    // 1000 becomes 700. Each further cast multiplies again, and two casts leave
                    // 0.49.
                    float pct = Mathf.Clamp(c.count, 1, 90) / 100f;
                    c.data.maxHealth *= 1f - pct; // the price, paid up front
                    // Current health is clipped so that it never exceeds the reduced maximum.
                    c.data.health = Mathf.Min(c.data.health, c.data.maxHealth);
                    float k = c.amount / 100f;
                    MC_TimedBuff tc = MC_TimedBuff.For(c.data);
                    if (tc != null)
                    {
                        // lasts for the rest of the fight
                        tc.Set("mc_contract", 1f + k * 0.4f, k, 0.1f, 9999f);
                    }
                    MC_Vfx.GlowEyes(c.unit, col, 9999f);
                    MC_Banner.Show("CONTRACT SIGNED", col);
                    MC_Vfx.Flash(c.Pos, col, 10f, 5f, 0.4f);
                    break;
                }

                // --- Hunter x Hunter ---

                case "Bungee Gum":
                    R.StartCoroutine(Tongue(c, Col(c, new Color(1f, 0.55f, 0.8f)), false));
                    break;
                case "Emperor Time":
                {
                    MC_AbilityCtx me = c;
                    // When the entry sets no colour, the crimson shown is the fallback.
                    Color col = Col(me, new Color(1f, 0.1f, 0.15f)); // the crimson
                    float k = me.amount / 100f;
                    // The life drain is clamped to 0..50% of max health per call of the aura
                    // delegate: 3 gives 0.03, so a unit with 1000 max health loses 30 each call.
                    float drain = Mathf.Clamp(me.count, 0, 50) / 100f;
                    MC_Vfx.GlowEyes(me.unit, col, Mathf.Max(0.5f, me.duration));
                    MC_SeriesLook.NenAura(me.data, col, Mathf.Max(0.5f, me.duration));
                    MC_AnimeKit.Aura(me, Mathf.Max(0.5f, me.duration), col,
                        1f + k * 0.5f, k, 0.25f, 0f, 0f,
                        delegate
                        {
                            if (MC_PFx.Alive(me.data))
                            {
                                // The drain is floored at 1 health, so the power never kills its
                                // own caster.
                                me.data.health = Mathf.Max(1f, me.data.health - me.data.maxHealth * drain);
                            }
                        });
                    break;
                }
                case "Needle Control":
                {
                    // The search reaches at least 3 m. With no target in range nothing is spent or
                    // shown.
                    DataHandler d = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                    if (d != null)
                    {
                        Color col = Col(c, new Color(0.6f, 0.3f, 0.9f));
                        MC_PFx.Bolt(c.Pos, d.mainRig.position, col, 0.03f, 0.3f);
                        // The control lasts at least 0.5 s. The status carries the caster's
                        // position and team so that the target fights for that team.
                        MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Control,
                            Mathf.Max(0.5f, c.duration), 0f, c.Pos, col, c.Team);
                    }
                    break;
                }
                case "Skill Hunter":
                    Steal(c, a.Name); // takes an ability and uses it
                    break;
                case "Hundred-Type Guanyin":
                    R.StartCoroutine(Guanyin(c));
                    break;
                case "Absorb":
                {
                    MC_AbilityCtx me = c;
                    DataHandler d = MC_AnimeKit.Target(me, Mathf.Max(2f, me.radius));
                    // The target must be at or below the threshold share of its max health: with
                    // 30% and 1000 max health, 300 passes and 301 does not. A failed check ends
                    // the cast with nothing spent.
                    if (d == null || d.health > d.maxHealth * me.amount / 100f)
                    {
                        break;
                    }
                    Color col = Col(me, new Color(0.3f, 0.8f, 0.4f));
                    // Health plus 9999 is more than the target has left, so the hit is meant to
                    // finish it.
                    Hurt(me, d, d.health + 9999f, Vector3.zero);
                    // The gain is clamped to 1..100%. At 15 the caster heals 15% of its max health
                    // and grows by 1.045, up to Grow's cap of 3.
                    float take = Mathf.Clamp(me.count, 1, 100) / 100f;
                    MC_PFx.Heal(me.data, me.data.maxHealth * take);
                    Grow(me.data, 1f + take * 0.3f);
                    MC_TimedBuff tb = MC_TimedBuff.For(me.data);
                    if (tb != null)
                    {
                        // The key holds the frame number, so absorbs cast on different frames keep
                        // separate lasting buffs that stack, while a second absorb in the same
                        // frame overwrites the first.
                        tb.Set("mc_absorb_" + Time.frameCount, 1f + take * 0.3f, take, 0f, 9999f);
                    }
                    MC_Vfx.Burst(d.mainRig.position, col, 50, 6f, 0.3f, 0.6f, 0.3f, 0.2f);
                    MC_PFx.Bolt(d.mainRig.position, me.Pos, col, 0.12f, 0.4f);
                    break;
                }
                case "Vow":
                {
                    MC_AbilityCtx me = c;
                    Color col = Col(me, new Color(0.9f, 0.9f, 1f));
                    float p = me.amount / 100f;
                    MC_TimedBuff tv = MC_TimedBuff.For(me.data);
                    if (tv != null)
                    {
                        // Power 100 gives 1.3 and 1. The third value is the damage-taken slider
                        // made negative and clamped to 0..200%, so 50 gives −0.5.
                        tv.Set("mc_vow", 1f + p * 0.3f, p,
                            -Mathf.Clamp(me.count, 0, 200) / 100f, Mathf.Max(0.5f, me.duration));
                    }
                    MC_SeriesLook.NenAura(me.data, col, Mathf.Max(0.5f, me.duration));
                    MC_FloatText.Show(me.data.mainRig.transform, "VOW", col);
                    break;
                }

                // --- One Piece ---

                case "Gear Fifth":
                {
                    MC_AbilityCtx me = c;
                    Color col = Col(me, Color.white);
                    float dur = Mathf.Max(0.5f, me.duration);
                    float dmg = me.amount;
                    float r = me.radius;
                    MC_Banner.Show("GEAR FIFTH", col);
                    // Made out of rubber, and a cartoon floats about it: the
                    // arms reach out and bounce whatever crowds it away
                    MC_SeriesLook.Cartoon(me.data, dur);
                    // The aura is set with 1.3 and 0.5 for at least 0.5 s. Each call of its
                    // delegate pushes every enemy in the radius away by 14 and up by 9, deals the
                    // bounce damage and squashes it.
                    MC_AnimeKit.Aura(me, dur, col, 1.3f, 0.5f, 0.3f, 0f, 0f,
                        delegate
                        {
                            foreach (DataHandler d in MC_AnimeKit.Foes(me, me.Pos, r))
                            {
                                Hurt(me, d, dmg, Flat(d.mainRig.position - me.Pos) * 14f, 9f);
                                Squash(d);
                            }
                        }, 1.2f);
                    break;
                }
                case "Armament Haki":
                {
                    MC_AbilityCtx me = c;
                    Color col = Col(me, new Color(0.1f, 0.05f, 0.15f));
                    float dur = Mathf.Max(0.5f, me.duration);
                    MC_TimedBuff tx = MC_TimedBuff.For(me.data);
                    if (tx != null)
                    {
                        // The damage reduction becomes a fraction clamped to 0..1, set next to the
                        // fixed 1 and 0.2.
                        tx.Set("mc_haki", 1f, 0.2f,
                            Mathf.Clamp01(me.amount / 100f), dur);
                    }
                    // The haki passive, the arcs and the aura all share the floored duration, so
                    // they end together.
                    MC_Passives.GiveHaki(me.data, dur);
                    MC_SeriesLook.HakiArcs(me.data, dur);
                    MC_Vfx.AuraStyle(me.data.mainRig.transform, col, dur, 0);
                    break;
                }
                case "Total Concentration":
                    // The heal-per-second slider is handed to Aura as it stands, next to the 1.25
                    // speed factor, for at least 0.5 s.
                    MC_AnimeKit.Aura(c, Mathf.Max(0.5f, c.duration),
                        Col(c, new Color(0.7f, 0.9f, 1f)), 1.25f, 0.15f, 0f, c.amount);
                    break;
                case "One For All %":
                {
                    // The percent is clamped to 1..100 and used as a fraction; 45 gives 0.45, so
                    // the aura is set with 1.45 and 0.9.
                    float pct = Mathf.Clamp(c.amount, 1f, 100f) / 100f;
                    Color col = Col(c, new Color(0.4f, 1f, 0.4f));
                    DataHandler me = c.data;
                    MC_FloatText.Show(me.mainRig.transform,
                        Mathf.RoundToInt(pct * 100f) + "%", col);
                    MC_AnimeKit.Aura(c, Mathf.Max(0.5f, c.duration), col,
                        1f + pct, pct * 2f, 0f, 0f, 0f,
                        delegate
                        {
                            if (MC_PFx.Alive(me) && pct > 0.2f)
                            {
                                // Only above 20% does the body take harm: each call costs max
                                // health times (pct − 0.2) times 0.04. At 45% that is 1% of max
                                // health, at 100% it is 3.2%, and health never drops below 1.
                                me.health = Mathf.Max(1f, me.health - me.maxHealth * (pct - 0.2f) * 0.04f);
                            }
                        });
                    break;
                }

                // --- Solo Leveling ---

                case "Ruler's Authority":
                    // Lifts every enemy in the radius, holds it there, then slams it down for the
                    // damage slider.
                    R.StartCoroutine(LiftSlam(c));
                    break;

                // Reached only when an owned entry's Name matches no case; the action is then
                // declined.
                default:
                    return false;
            }

            // Returned for every matched case, even when the power found no target and did
            // nothing.
            return true;
        }
        #endregion

        #region Options

        /// <summary>
        /// Nothing to pick: every power is a single mode, so the amounts and
        /// counts on its entry are the whole configuration.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg) { }

        #endregion

        #region Helpers

        /// <summary>
        /// Read afresh on every use, so each coroutine here runs on whatever MC_AbilityKit.Runner
        /// holds at that moment.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Used with a fallback colour wherever the entry may set its own colour.
        /// </summary>
        static Color Col(MC_AbilityCtx c, Color def) { return MC_AnimeKit.Col(c, def); }
        static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }
        /// <summary>
        /// Picks the target within range and turns it into a direction. When Target finds none,
        /// that null is handed to AimDir as it stands.
        /// </summary>
        static Vector3 Aim(MC_AbilityCtx c, float range) { return MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, range)); }

        /// <summary>Predicted point on the target (or a short lead ahead if unseen).</summary>
        static Vector3 Spot(MC_AbilityCtx c, float range, float lead = 0f)
        {
            DataHandler d = MC_AnimeKit.Target(c, range);
            // A seen target gives MC_AimLead's point led by the given seconds. With no target in
            // range the point is 6 m straight ahead of the caster.
            return d != null ? MC_AimLead.Point(d, c.Pos, lead) : c.Pos + c.Forward * 6f;
        }

        static List<DataHandler> Within(MC_AbilityCtx c, Vector3 at, float r)
        {
            // Returns the same enemy list as MC_AnimeKit.Foes around any point, not only around
            // the caster.
            return MC_AnimeKit.Foes(c, at, r);
        }

        /// <summary>Delegates to MC_AnimeKit.Hurt.</summary>
        static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
        {
            MC_AnimeKit.Hurt(c, d, dmg, push, up);
        }

        static void Stun(DataHandler d, float seconds)
        {
            // Every stun on a unit uses the one key mc_stun. Its length is floored at 0.1 s, so
            // even a zero-second stun takes effect.
            MC_TimedBuff tb = MC_TimedBuff.For(d);
            if (tb != null)
            {
                tb.Set("mc_stun", 0.1f, -0.9f, 0f, Mathf.Max(0.1f, seconds));
            }
        }

        static void SelfCost(MC_AbilityCtx c, float percent)
        {
            // A zero or negative percent, or a dead caster, pays nothing and shows no burst.
            if (percent <= 0f || !MC_PFx.Alive(c.data))
            {
                return;
            }
            // The cost is a share of max health, not of current health: 8% of 500 is 40. It stops
            // at 1 health, so paying can never kill.
            c.data.health = Mathf.Max(1f, c.data.health - c.data.maxHealth * percent / 100f);
            MC_Vfx.Burst(c.Pos, new Color(0.7f, 0f, 0.05f), 15, 4f, 0.15f, 0.5f, 0.3f, 0.2f);
        }

        /// <summary>
        /// Lower-case fragments matched as substrings: "skelet" covers skeleton and skeletal, and
        /// both spellings of spectre are listed.
        /// </summary>
        static readonly string[] SpiritWords =
            { "ghost", "spirit", "skelet", "undead", "curse", "phantom", "wraith",
              "spectre", "specter", "zombie", "demon", "vampire", "mummy" };

        /// <summary>
        /// Spirits for the Salt Splash triple: read from the blueprint's name
        /// (or the unit's, when there is no blueprint).
        /// </summary>
        static bool IsSummon(DataHandler d)
        {
            // A handler with no unit is never treated as a spirit.
            if (d.unit == null)
            {
                return false;
            }
            // The blueprint name is preferred over the unit's own name; either one is lower-cased
            // so the match ignores case.
            string n = (d.unit.unitBlueprint != null
                ? d.unit.unitBlueprint.name : d.unit.name).ToLowerInvariant();
            foreach (string w in SpiritWords)
            {
                if (n.Contains(w))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Grows the unit a little and keeps it bigger.</summary>
        static void Grow(DataHandler d, float factor)
        {
            // Called with null or unit-less data, it returns without changing anything.
            if (d == null || d.unit == null)
            {
                return;
            }
            Transform t = d.unit.transform;
            // Vector3.Min caps each axis at 3 on its own: a scale of 2.9 grown by 1.05 stops at 3
            // rather than 3.045.
            t.localScale = Vector3.Min(t.localScale * factor, Vector3.one * 3f);
        }

        /// <summary>A short squash-and-stretch wobble on a unit.</summary>
        static void Squash(DataHandler d)
        {
            // The wobble runs on R, so the caller returns at once.
            R.StartCoroutine(SquashAnim(d));
        }

        static IEnumerator SquashAnim(DataHandler d)
        {
            if (d == null || d.unit == null)
            {
                yield break;
            }
            Transform t = d.unit.transform;
            // The scale at the start is kept so that it can be restored exactly when the wobble
            // ends.
            Vector3 baseScale = t.localScale;
            float t0 = Time.time;
            while (t != null && Time.time < t0 + 0.6f)
            {
                float u = (Time.time - t0) / 0.6f;
                // Two full sine cycles decay to nothing over 0.6 s. At u = 0.125 the factor is
                // 0.875 × 0.35 ≈ 0.31, so x and z reach 1.31 times base while y drops to 0.69
                // times base.
                float w = Mathf.Sin(u * Mathf.PI * 4f) * (1f - u) * 0.35f;
                t.localScale = new Vector3(
                    baseScale.x * (1f + w),
                    baseScale.y * (1f - w),
                    baseScale.z * (1f + w));
                yield return null;
            }
            if (t != null)
            {
                // If the transform was destroyed mid-wobble, the restore is skipped.
                t.localScale = baseScale;
            }
        }

        /// <summary>Summons via the unit or, when none is picked, copies of self.</summary>
        static void SummonOr(MC_AbilityCtx c, int count, float healthPercent, Color colour, float size = 1f)
        {
            // A named Unit from the entry's options wins. When the name is null or empty, copies
            // of the caster's own blueprint are made instead.
            string name = c.S("unit");
            // Summons appear 2 m in front of the caster, on the puddle drawn at the ground below
            // that point.
            Vector3 at = c.Pos + c.Forward * 2f;
            MC_SeriesLook.InkPuddle(MC_PFx.Ground(at), 2.2f * size, 1.5f);
            if (!string.IsNullOrEmpty(name))
            {
                c.host.Summon(name, count, at, colour);
            }
            else
            {
                // Only the copy path uses the health percent and the size factor; the named-unit
                // path passes count, point and colour only.
                c.host.SummonCopies(c.bp, count, at, healthPercent, colour, 0f, size);
            }
        }

        /// <summary>The closest fallen body within range, or null.</summary>
        static DataHandler NearestCorpse(MC_AbilityCtx c, float range)
        {
            DataHandler best = null;
            // The search starts at the range itself and the test is strict, so a body exactly at
            // range is not found; each closer body lowers the bar.
            float near = range;
            foreach (Unit unit in MC_SceneCache.Units())
            {
                // Only dead units with a main rig count, and both teams' dead are included.
                if (unit == null || unit.data == null || !unit.data.Dead || unit.data.mainRig == null)
                {
                    continue;
                }
                float dist = (unit.data.mainRig.position - c.Pos).magnitude;
                if (dist < near)
                {
                    near = dist;
                    best = unit.data;
                }
            }
            return best;
        }

        /// <summary>Pulls nearby enemies toward the caster for a while.</summary>
        static IEnumerator Taunt(MC_AbilityCtx c, float radius, float seconds)
        {
            // The enemies are gathered once, so one that walks into the radius later is not
            // pulled.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, radius);
            float end = Time.time + seconds;
            // The pull stops early if the caster dies.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                foreach (DataHandler d in foes)
                {
                    if (MC_PFx.Alive(d))
                    {
                        // Every 0.1 s each living enemy is pushed along the flattened offset
                        // toward the caster, times 12.
                        MC_PFx.Push(d, Flat(c.Pos - d.mainRig.position) * 12f);
                    }
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>Eases a transform to a position.</summary>
        static IEnumerator Rise(Transform t, Vector3 to, float seconds, Vector3? from = null)
        {
            if (t == null)
            {
                yield break;
            }
            // Without a start point, the transform's current position is used.
            Vector3 f = from ?? t.position;
            t.position = f;
            float t0 = Time.time;
            while (t != null && Time.time < t0 + seconds)
            {
                float u = (Time.time - t0) / seconds;
                // Ease-out: at the halfway time it has covered 1 − 0.25 = 0.75 of the way.
                t.position = Vector3.Lerp(f, to, 1f - (1f - u) * (1f - u));
                yield return null;
            }
            if (t != null)
            {
                // Snaps to the end point, because the last frame's u is below 1.
                t.position = to;
            }
        }

        #endregion

        #region The powers

        static IEnumerator Throw(MC_AbilityCtx c)
        {
            Color col = Col(c, MC_MobKit.Psychic);
            // Up to the count slider, clamped to 1..10, of the nearest enemies within the radius,
            // floored at 3 m. None found ends the power with nothing shown.
            List<DataHandler> lifted = MC_AnimeKit.NearestFoes(c,
                Mathf.Clamp(c.count, 1, 10), Mathf.Max(3f, c.radius));
            if (lifted.Count == 0)
            {
                yield break;
            }
            float hold = Mathf.Max(0.3f, c.duration);
            foreach (DataHandler d in lifted)
            {
                // Each lifted enemy hovers for the hold, stays stunned 0.3 s longer, and gets an
                // upward kick of 7.
                MC_Hover.For(d, hold);
                Stun(d, hold + 0.3f);
                MC_SeriesLook.Lifted(d, hold + 0.4f);
                MC_UnitOps.Impulse(d, Vector3.up * 7f);
            }
            yield return new WaitForSeconds(hold);
            // The target is picked only after the hold, out to radius plus 10 m, so it can be a
            // unit that came near while the others hung in the air.
            DataHandler target = MC_AnimeKit.Target(c, c.radius + 10f);
            foreach (DataHandler d in lifted)
            {
                if (!MC_PFx.Alive(d))
                {
                    continue;
                }
                // A thrown unit that is itself the target, or a missing target, is hurled 6 m in
                // the caster's forward direction instead.
                Vector3 at = target != null && target != d
                    ? target.mainRig.position
                    : d.mainRig.position + c.Forward * 6f;
                // The throw is an impulse of 30 toward the aim point.
                MC_UnitOps.Impulse(d, (at - d.mainRig.position).normalized * 30f);
                // The extra watch on the thrown unit is started only while MC_InfinityGuard is
                // active.
                if (MC_InfinityGuard.Active)
                {
                    MC_AbilityKit.Runner.StartCoroutine(
                        MC_InfinityGuard.WatchThrown(d, 0.6f, c.Team, c.unit));
                }
                MC_PFx.Bolt(d.mainRig.position, at, col, 0.05f, 0.25f);
                // Each thrown unit is held in its own local for the delayed delegate.
                DataHandler thrown = d;
                MC_PQ.Later(0.3f, delegate
                {
                    if (MC_PFx.Alive(thrown))
                    {
                        Hurt(c, thrown, c.amount, Vector3.zero);
                    }
                    // The target is hurt once for every thrown unit that reaches it: three lifted
                    // at 70 damage can deal 210 to it.
                    if (target != null && target != thrown && MC_PFx.Alive(target))
                    {
                        // the thrown body lands on the target too
                        Hurt(c, target, c.amount, Flat(target.mainRig.position - c.Pos) * 6f, 2f);
                        MC_SeriesLook.Impact(c, target.mainRig.position,
                            Flat(target.mainRig.position - c.Pos), col, MC_Element.Crush, 0.8f);
                    }
                });
            }
            MC_CamShake.Shake(0.2f, 0.3f);
        }

        static void TalkDown(MC_AbilityCtx c)
        {
            DataHandler best = null;
            // The strongest enemy is the one with the highest max health; on a tie the first one
            // found is kept.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Mathf.Max(3f, c.radius)))
            {
                if (best == null || d.maxHealth > best.maxHealth)
                {
                    best = d;
                }
            }
            if (best == null)
            {
                return;
            }
            Color col = Col(c, new Color(0.95f, 0.85f, 0.4f));
            MC_FloatText.Show(c.data.mainRig.transform, "LISTEN HERE...", col);
            // The threshold compares max health, not current health: 300 joins at the default
            // slider, 301 is only stunned. A handler with no unit is never converted.
            if (best.maxHealth <= c.amount && best.unit != null)
            {
                MC_TeamSwitch.Switch(best.unit, c.Team);
                MC_FloatText.Show(best.mainRig.transform, "CONVINCED", col);
            }
            else
            {
                Stun(best, Mathf.Max(0.5f, c.duration));
                MC_FloatText.Show(best.mainRig.transform, "...?", col);
            }
            // The mark is shown in both outcomes, for at least 0.5 s.
            MC_StatusRunner.Mark(best, Mathf.Max(0.5f, c.duration), col);
        }

        static IEnumerator Possess(MC_AbilityCtx c)
        {
            // The search reaches at least 2 m; without a host that has a unit, nothing happens.
            DataHandler host = MC_AnimeKit.Target(c, Mathf.Max(2f, c.radius));
            if (host == null || host.unit == null)
            {
                yield break;
            }
            Color col = Col(c, new Color(0.4f, 1f, 0.6f));
            DataHandler me = c.data;
            // The host's team is kept so that it can be handed back when the possession ends.
            Team before = host.team;
            MC_PFx.Bolt(me.mainRig.position, host.mainRig.position, col, 0.15f, 0.4f);
            MC_TeamSwitch.Switch(host.unit, c.Team);
            MC_Vfx.GlowEyes(host.unit, col, 999f);
            MC_FloatText.Show(host.mainRig.transform, "POSSESSED", col);
            // A duration of 0 means no time limit; the possession then ends only when the host or
            // the caster dies.
            float end = c.duration > 0f ? Time.time + c.duration : float.MaxValue;
            // the caster sits inside, untargetable, until the host gives out
            c.host.StartCoroutine(c.host.Invisible(
                Mathf.Min(120f, c.duration > 0f ? c.duration : 120f), col));
            // Every 0.2 s the caster is held still by a short buff and moved into the host, 0.5 m
            // above its rig.
            while (MC_PFx.Alive(me) && MC_PFx.Alive(host) && Time.time < end)
            {
                MC_TimedBuff.For(me)?.Set("mc_possess", 0.05f, -0.95f, 1f, 0.5f);
                // Teleport is given an offset from the caster's current position, not a target
                // point.
                MC_UnitOps.Teleport(me, host.mainRig.position + Vector3.up * 0.5f - me.mainRig.position);
                yield return new WaitForSeconds(0.2f);
            }
            // A dead host keeps its new team; only a living host is switched back.
            if (MC_PFx.Alive(host) && host.unit != null)
            {
                MC_TeamSwitch.Switch(host.unit, before);
            }
            if (MC_PFx.Alive(me))
            {
                MC_Vfx.Burst(me.mainRig.position, col, 40, 6f, 0.3f, 0.6f, 0.3f, 0.2f);
                MC_FloatText.Show(me.mainRig.transform, "OUT!", col);
            }
        }

        /// <summary>
        /// Handed to MC_BattleReset.Track at creation. Each body consumed is added here, so it is
        /// skipped by any later cast while it stays in the set.
        /// </summary>
        static readonly HashSet<DataHandler> absorbed = MC_BattleReset.Track(new HashSet<DataHandler>());

        static void SpiritAbsorb(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.4f, 1f, 0.6f));
            // The body budget is clamped to 1..30 and counted down as bodies are taken.
            int budget = Mathf.Clamp(c.count, 1, 30);
            foreach (Unit unit in MC_SceneCache.Units())
            {
                if (budget <= 0)
                {
                    break;
                }
                // Any dead unit with a main rig qualifies, whatever its team, unless it has
                // already been absorbed.
                if (unit == null || unit.data == null || !unit.data.Dead
                    || unit.data.mainRig == null || absorbed.Contains(unit.data))
                {
                    continue;
                }
                // The distance test is strict, so a body exactly at the radius is still taken.
                if ((unit.data.mainRig.position - c.Pos).magnitude > c.radius)
                {
                    continue;
                }
                absorbed.Add(unit.data);
                budget--;
                MC_PFx.Bolt(unit.data.mainRig.position, c.Pos, col, 0.1f, 0.5f);
                MC_Vfx.Burst(unit.data.mainRig.position, col, 20, 4f, 0.2f, 0.5f, 0.3f, 0.2f);
                // Each body heals the amount and grows the caster by 1.05: five bodies give about
                // 1.28 times the scale, capped at 3.
                MC_PFx.Heal(c.data, c.amount);
                Grow(c.data, 1.05f);
                MC_TimedBuff tb = MC_TimedBuff.For(c.data);
                if (tb != null)
                {
                    // The key holds the body's instance ID, so each body adds its own lasting buff
                    // instead of replacing the last.
                    tb.Set("mc_spirit_" + unit.GetInstanceID(), 1.02f, 0.05f, 0f, 9999f);
                }
            }
            // The glow is shown only if the budget went down, that is, when at least one body was
            // taken.
            if (budget < Mathf.Clamp(c.count, 1, 30))
            {
                MC_FxPlus.Glow(c.Pos, col, 3f, 0.6f, false);
            }
        }

        static IEnumerator Vortex(MC_AbilityCtx c)
        {
            Color col = Col(c, MC_MobKit.Psychic);
            // The blade count is clamped to 1..16.
            int n = Mathf.Clamp(c.count, 1, 16);
            List<GameObject> blades = new List<GameObject>();
            for (int i = 0; i < n; i++)
            {
                blades.Add(MC_AnimeKit.Orb(col, 0.25f));
            }
            // they gather around first
            float spin = Time.time + 0.8f;
            // For 0.8 s the blades only orbit, unless the caster dies first.
            while (Time.time < spin && MC_PFx.Alive(c.data))
            {
                Place(c, blades, 1.6f);
                yield return null;
            }
            for (int i = 0; i < blades.Count; i++)
            {
                // A target is chosen afresh for each blade, so later blades go to whoever is
                // nearest at launch.
                DataHandler d = MC_AnimeKit.Target(c, c.radius);
                GameObject orb = blades[i];
                if (orb != null)
                {
                    float dmg = c.amount;
                    // Each blade flies at 30 toward its target. With none, it flies toward the
                    // point one radius ahead of where it was launched.
                    R.StartCoroutine(MC_AnimeKit.Fly(c, orb, orb.transform.position, d,
                        orb.transform.position + c.Forward * c.radius, 30f,
                        delegate(Vector3 at)
                        {
                            // On arrival the blade hurts every enemy within 1.2 m, pushing it away
                            // from the caster by 4 times the flattened offset.
                            foreach (DataHandler h in Within(c, at, 1.2f))
                            {
                                Hurt(c, h, dmg, Flat(h.mainRig.position - c.Pos) * 4f);
                            }
                            MC_Vfx.Burst(at, col, 12, 5f, 0.15f, 0.3f, 0.3f, 0.2f);
                            MC_MobKit.RainbowBolt(at + UnityEngine.Random.onUnitSphere * 0.6f, at);
                        }));
                    // The 0.15 s gap between launches happens only after a blade that still
                    // existed; a destroyed orb skips both the launch and the wait.
                    float next = Time.time + 0.15f;
                    while (Time.time < next)
                    {
                        // the rest spin on
                        Place(c, blades.GetRange(i + 1, blades.Count - i - 1), 1.6f);
                        yield return null;
                    }
                }
            }
        }

        static void Place(MC_AbilityCtx c, List<GameObject> blades, float r)
        {
            if (!MC_PFx.Alive(c.data))
            {
                return;
            }
            for (int i = 0; i < blades.Count; i++)
            {
                if (blades[i] != null)
                {
                    // The ring turns at 300° per second, and the blades are spaced evenly around
                    // it: 6 blades sit 60° apart.
                    float a = Time.time * 300f + i * 360f / blades.Count;
                    blades[i].transform.position = c.Pos + Vector3.up * 0.6f
                        + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * r;
                }
            }
        }

        static IEnumerator Spirals(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(1f, 0.6f, 0.2f));
            // The target is searched out to 40 m. With none, the orbs aim at a point 15 m ahead,
            // fixed at cast time.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 to = t != null ? t.mainRig.position : c.Pos + c.Forward * 15f;
            // The orb count is clamped to 1..12. Each orb's starting angle is an even share of the
            // circle, and the orbs leave 0.08 s apart.
            int n = Mathf.Clamp(c.count, 1, 12);
            for (int i = 0; i < n; i++)
            {
                R.StartCoroutine(Helix(c, c.Pos + Vector3.up * 0.8f,
                    t != null ? t : null, to, i * 360f / n, col));
                yield return new WaitForSeconds(0.08f);
            }
        }

        static IEnumerator Helix(MC_AbilityCtx c, Vector3 from, DataHandler t, Vector3 fallback,
            float phase, Color col)
        {
            GameObject orb = MC_AnimeKit.Orb(col, 0.35f);
            float t0 = Time.time;
            Vector3 to = fallback;
            // The flight time is fixed from the starting distance at 18 m per second, floored at 1
            // m: 18 m away takes 1 s, even if a homing target then moves.
            float dist = Mathf.Max(1f, (to - from).magnitude);
            float secs = dist / 18f;
            while (orb != null && Time.time < t0 + secs)
            {
                // While the target lives, the end point follows it; after it dies the last known
                // point is kept.
                if (t != null && MC_PFx.Alive(t))
                {
                    to = t.mainRig.position;
                }
                float u = (Time.time - t0) / secs;
                Vector3 dir = (to - from).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                Vector3 up = Vector3.Cross(dir, side);
                // Three full turns are made over the flight, offset by the orb's phase.
                float a = phase * Mathf.Deg2Rad + u * Mathf.PI * 6f;
                // The corkscrew radius shrinks from 0.8 m to zero, so every orb meets the end
                // point exactly.
                orb.transform.position = Vector3.Lerp(from, to, u)
                    + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * 0.8f * (1f - u);
                yield return null;
            }
            if (orb != null)
            {
                UnityEngine.Object.Destroy(orb);
            }
            // The blast goes off at the last end point even if the orb was destroyed before
            // arrival.
            MC_AnimeKit.Explode(c, to, c.amount, c.radius, 300f);
            MC_Fx3.Fireball(to, c.radius * 0.5f, col);
            MC_SeriesLook.Impact(c, to, Vector3.up, col, MC_Element.Physical, 0.6f);
        }

        static IEnumerator SpiritWorld(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null)
            {
                yield break;
            }
            Color col = Col(c, new Color(0.2f, 0.05f, 0.25f));
            // The trap lasts at least 0.5 s, and the search reaches at least 3 m.
            float end = Time.time + Mathf.Max(0.5f, c.duration);
            MC_FloatText.Show(t.mainRig.transform, "TRAPPED", col);
            MC_SeriesLook.GreyOut(t, Mathf.Max(0.5f, c.duration));
            while (MC_PFx.Alive(t) && Time.time < end)
            {
                // A 0.4 s stun re-applied every 0.25 s overlaps the next one, so the target never
                // gets free between ticks.
                Stun(t, 0.4f);
                // A quarter of the per-second slider every 0.25 s, credited to the target's own
                // unit: 30 per second over 3 s gives 7.5 a tick, about 90 in all.
                MC_PFx.Damage(t, c.amount * 0.25f, Vector3.up, t.unit);
                MC_FxPlus.Glow(t.mainRig.position, col, 2.5f, 0.3f, false);
                yield return new WaitForSeconds(0.25f);
            }
        }

        static IEnumerator Flurry(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null)
            {
                yield break;
            }
            Color col = Col(c, new Color(0.85f, 0.85f, 1f));
            // Strike count clamped to 1..20. The loop ends early if the target or the caster dies.
            int n = Mathf.Clamp(c.count, 1, 20);
            for (int i = 0; i < n && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                // Each strike comes from a random direction, 1.3 m out from the target.
                Vector3 a = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward * 1.3f;
                Vector3 to = t.mainRig.position + a;
                MC_FxRework.BlinkOut(c.data, col);
                // Teleport takes the offset from the caster to the new point.
                MC_UnitOps.Teleport(c.data, to - c.Pos);
                MC_FxRework.BlinkIn(c.data, col);
                // The push runs from the caster's new spot through the target, 4 outward plus 1
                // up, and the strikes are spaced 0.12 s apart.
                Hurt(c, t, c.amount, -a.normalized * 4f, 1f);
                MC_Fx3.Punch(t.mainRig.position, -a.normalized, col);
                yield return new WaitForSeconds(0.12f);
            }
        }

        static void Steal(MC_AbilityCtx c, string name)
        {
            // A power reached from inside a steal does nothing, so a taken Steal, Copy or Skill
            // Hunter cannot chain.
            if (stealDepth > 0)
            {
                return; // no stealing what you have stolen
            }
            Color col = Col(c, new Color(0.9f, 0.3f, 0.9f));
            // Up to the 6 nearest enemies within the radius, floored at 3 m, are tried in order
            // until one yields an ability.
            foreach (DataHandler d in MC_AnimeKit.NearestFoes(c, 6, Mathf.Max(3f, c.radius)))
            {
                // Only enemies whose unit has MC_UnitPowers with a blueprint can be taken from.
                MC_UnitPowers p = d.unit != null ? d.unit.GetComponent<MC_UnitPowers>() : null;
                if (p == null || p.Blueprint == null)
                {
                    continue;
                }
                // the strongest enabled ability it has
                int pick = 0;
                float best = -1f;
                // Slots 1 to 32 are read as ab1 to ab32. Strength is the amount slider of an
                // enabled slot, and on a tie the lower slot is kept.
                for (int i = 1; i <= 32; i++)
                {
                    if (MC_UnitPowerStore.B(p.Blueprint, "ab" + i + ".enabled"))
                    {
                        float v = MC_UnitPowerStore.F(p.Blueprint, "ab" + i + ".amount");
                        if (v > best)
                        {
                            best = v;
                            pick = i;
                        }
                    }
                }
                // Slot 0 means no enabled slot was found, so the next enemy is tried.
                if (pick == 0)
                {
                    continue;
                }
                MC_PFx.Bolt(d.mainRig.position, c.Pos, col, 0.1f, 0.4f);
                MC_FloatText.Show(c.data.mainRig.transform, name.ToUpperInvariant() + "!", col);
                // The depth is raised only around the fire, and the finally lowers it even if
                // firing throws.
                stealDepth++;
                try
                {
                    // the pick is a slot of that enemy's blueprint, so pass
                    // that blueprint along with it
                    MC_AbilityKit.Fire(c.host, pick, false,
                        Mathf.Max(0.1f, c.amount / 100f), p.Blueprint);
                }
                finally
                {
                    stealDepth--;
                }
                // Only the first enemy with an ability is taken from; the rest are left alone.
                return;
            }
            // Shown only when every candidate was passed over.
            MC_FloatText.Show(c.data.mainRig.transform, "NOTHING TO TAKE", col);
        }

        static IEnumerator Sphere(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.7f, 0.85f, 1f));
            GameObject orb = MC_AnimeKit.Orb(col, 0.5f);
            float t0 = Time.time;
            // The charge lasts at least 0.3 s and the orb hovers 4 m above the caster.
            float charge = Mathf.Max(0.3f, c.duration);
            MC_SeriesLook.Charge(c, c.Pos + Vector3.up * 4f, col, charge, MC_Element.Energy);
            while (orb != null && Time.time < t0 + charge && MC_PFx.Alive(c.data))
            {
                float u = (Time.time - t0) / charge;
                orb.transform.position = c.Pos + Vector3.up * 4f;
                // The orb grows from 0.5 to 0.6 of the blast radius: a 6 m radius ends at 3.6.
                orb.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, c.radius * 0.6f, u);
                yield return null;
            }
            // Only a destroyed orb cancels the drop; a caster that dies mid-charge still lets it
            // fly.
            if (orb == null)
            {
                yield break;
            }
            // Damage and radius are read here, before the flight starts, for the impact delegate.
            float dmg = c.amount;
            float rad = c.radius;
            // Flies at 16 toward the target within 50 m, or with none, toward a point 15 m ahead
            // of the caster.
            R.StartCoroutine(MC_AnimeKit.Fly(c, orb, orb.transform.position,
                MC_AnimeKit.Target(c, 50f), c.Pos + c.Forward * 15f, 16f,
                delegate(Vector3 at)
                {
                    MC_AnimeKit.Explode(c, at, dmg, rad, 600f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, rad * 1.5f, col, 0.6f);
                    MC_SeriesLook.Impact(c, at, Vector3.down, col, MC_Element.Energy, 1.2f);
                    MC_SeriesLook.Aftermath(at, rad, MC_Element.Energy, col);
                    MC_SeriesLook.Ultimate(at, col, false);
                }));
        }

        static IEnumerator Rct(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.9f, 1f, 0.95f));
            MC_TimedBuff me = MC_TimedBuff.For(c.data);
            // Reverse Cursed Technique: heal over the slider's seconds
            float secs = Mathf.Max(0.3f, c.duration);
            // The heal is split into quarter-second ticks: 3 s gives 12 ticks of 25 for a 300
            // heal. Any length gives at least one tick.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(secs / 0.25f));
            MC_Vfx.AuraStyle(c.data.mainRig.transform, col, secs, 2);
            // a smoke burst as the flourish, under the soft aura above
            MC_SeriesLook.HealSmoke(c.data, secs + 0.5f);
            // the cure for the unit's own damage over time: burning and frozen
            foreach (MC_StatusRunner r in c.data.unit.GetComponents<MC_StatusRunner>())
            {
                // Only burn and freeze statuses are removed; other MC_StatusRunner kinds stay.
                if (r.kind == MC_StatusRunner.Kind.Burn || r.kind == MC_StatusRunner.Kind.Freeze)
                {
                    UnityEngine.Object.Destroy(r);
                }
            }
            // Healing stops if the caster dies, so a cut-short cast heals only the ticks that ran.
            for (int i = 0; i < ticks && MC_PFx.Alive(c.data); i++)
            {
                MC_PFx.Heal(c.data, c.amount / ticks);
                yield return new WaitForSeconds(secs / ticks);
            }
        }

        static IEnumerator Tongue(MC_AbilityCtx c, Color col, bool tongue)
        {
            // The search reaches at least 3 m; with no target nothing happens.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
            if (t == null)
            {
                yield break;
            }
            // Damage and a stun of at least 0.3 s land at once, before the pull starts.
            Hurt(c, t, c.amount, Vector3.zero);
            Stun(t, Mathf.Max(0.3f, c.duration));
            // Only the tongue form makes a line renderer; the gum form draws its strand with
            // MC_SeriesLook.Gum instead.
            LineRenderer lr = tongue ? MC_PFx.NewLine("MC_Tongue", col, 0.2f) : null;
            // Bungee Gum: a strand of gum from the caster to the target
            if (!tongue)
            {
                MC_SeriesLook.Gum(c.data.mainRig.transform, t.mainRig.transform,
                    0.6f, col);
            }
            // The pull always lasts 0.6 s, whatever the duration slider, and stops early if either
            // unit dies.
            float end = Time.time + 0.6f;
            while (Time.time < end && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
            {
                if (lr != null)
                {
                    lr.SetPosition(0, c.Pos);
                    lr.SetPosition(1, t.mainRig.position);
                }
                // Every frame the target is pushed toward the caster with a fixed strength of 60
                // along the unit direction.
                MC_PFx.Push(t, (c.Pos - t.mainRig.position).normalized * 60f);
                yield return null;
            }
            if (lr != null)
            {
                UnityEngine.Object.Destroy(lr.gameObject);
            }
        }

        static void Bang(MC_AbilityCtx c)
        {
            // The search reaches at least 5 m; with no target, no ally is spent and no health is
            // paid.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
            if (t == null)
            {
                return;
            }
            Color col = Col(c, new Color(0.85f, 0.1f, 0.1f));
            MC_FloatText.Show(c.data.mainRig.transform, "BANG", col);
            // the sacrifice: a weak ally nearby, or the caster pays in health
            DataHandler weak = null;
            // The weakest ally by max health within 10 m is chosen. The caster is left out even
            // when Near returns it.
            foreach (DataHandler d in MC_AbilityKit.Near(c, c.Pos, 10f, true))
            {
                if (d != c.data && (weak == null || d.maxHealth < weak.maxHealth))
                {
                    weak = d;
                }
            }
            if (weak != null)
            {
                // Health plus 9999 is more than the ally has left; the damage is credited to no
                // unit.
                MC_PFx.Damage(weak, weak.health + 9999f, Vector3.up, null);
                MC_Vfx.Burst(weak.mainRig.position, col, 30, 5f, 0.25f, 0.5f, 0.3f, 0.2f);
            }
            else
            {
                // With no ally to spend, the caster pays the count slider in percent of max
                // health, never below 1.
                SelfCost(c, c.count);
            }
            // the bang lands after the sacrifice
            MC_PQ.Later(0.45f, delegate
            {
                // A target that died before the shot lands takes nothing and no effects are shown.
                if (MC_PFx.Alive(t))
                {
                    // a slab presses down where it lands
                    MC_SeriesLook.PressureSlab(MC_PFx.Ground(t.mainRig.position), 1.4f);
                    MC_SeriesLook.Impact(c, t.mainRig.position, Vector3.down, col,
                        MC_Element.Dark, 1.3f);
                    MC_SeriesLook.Blood(t.mainRig.position, 1.2f);
                    Hurt(c, t, c.amount, Vector3.down * 8f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.2f, 2.5f, col, 0.4f);
                    MC_Vfx.Burst(t.mainRig.position, col, 60, 8f, 0.3f, 0.6f, 0.3f, 0.2f);
                }
            });
        }

        static IEnumerator Control(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.95f, 0.8f, 0.4f));
            // The marks go only to enemies in the radius at cast time; the list shrinks as they
            // are handled.
            List<DataHandler> marked = MC_AnimeKit.Foes(c, c.Pos, c.radius);
            float seconds = Mathf.Max(0.5f, c.duration);
            // The caster's team is kept now, so revived units join that team even if the caster
            // changes side later.
            Team team = c.Team;
            foreach (DataHandler d in marked)
            {
                MC_StatusRunner.Mark(d, seconds, col);
            }
            // chains from the caster to every marked body
            MC_SeriesLook.Chains(c.data.mainRig.transform, marked, seconds,
                new Color(0.35f, 0.3f, 0.25f));
            MC_PFx.Pulse(c.Feet, 0.3f, c.radius, col, 0.2f, 0.6f);
            float end = Time.time + seconds;
            // Checks every 0.2 s and ends early once every mark has been handled.
            while (Time.time < end && marked.Count > 0)
            {
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                for (int i = marked.Count - 1; i >= 0; i--)
                {
                    DataHandler d = marked[i];
                    if (d == null || d.unit == null)
                    {
                        marked.RemoveAt(i);
                        continue;
                    }
                    if (d.Dead)
                    {
                        marked.RemoveAt(i);
                        // Revive health is clamped to 1..100% and passed as a fraction. The text
                        // is shown only when the revive succeeds.
                        if (MC_BodySnapshot.ReviveInPlace(d.unit, team,
                            Mathf.Clamp(c.amount, 1f, 100f) / 100f))
                        {
                            MC_FloatText.Show(d.mainRig.transform, "OBEY", col);
                        }
                    }
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        static IEnumerator GunRain(MC_AbilityCtx c)
        {
            // The rain centres on the target's spot within 40 m, or 6 m ahead with none, fixed at
            // cast time.
            Vector3 centre = Spot(c, 40f);
            int n = Mathf.Clamp(c.count, 1, 200);
            // The bullets are spread evenly over the duration: 2 s and 40 bullets give 0.05 s
            // apart. The count is clamped to 1..200, the duration floored at 0.3 s.
            float gap = Mathf.Max(0.3f, c.duration) / n;
            Color col = new Color(1f, 0.85f, 0.4f);
            for (int i = 0; i < n; i++)
            {
                Vector3 at = MC_PFx.Ground(centre
                    + Flat(UnityEngine.Random.insideUnitSphere) * c.radius);
                MC_SeriesLook.Tracer(at + new Vector3(UnityEngine.Random.Range(-4f, 4f), 14f,
                    UnityEngine.Random.Range(-4f, 4f)), at);
                // Every sixth bullet, counting from the first, leaves a mark on the ground.
                if (i % 6 == 0)
                {
                    MC_SeriesLook.Mark(at, MC_Element.Crush, col, 0.4f);
                }
                // Each bullet hurts every enemy within 0.9 m of where it lands.
                foreach (DataHandler d in Within(c, at, 0.9f))
                {
                    Hurt(c, d, c.amount, Vector3.down);
                }
                yield return new WaitForSeconds(gap);
            }
        }

        static IEnumerator Guanyin(MC_AbilityCtx c)
        {
            Color gold = Col(c, new Color(1f, 0.82f, 0.3f));
            // The pillar and the hands grow with the palm count, 0.15 per palm.
            MC_FxPlus.Pillar(c.Feet - c.Forward * 2f, gold, 2.5f, 12f, 1.5f + c.count * 0.15f);
            MC_Banner.Show("HUNDRED-TYPE GUANYIN BODHISATTVA", gold);
            GameObject hands = MC_SeriesLook.Model.PrayingHands(gold, 3f, 2f + c.count * 0.15f);
            hands.transform.position = c.Feet - c.Forward * 3f + Vector3.up * 5f;
            hands.transform.rotation = Quaternion.LookRotation(c.Forward);
            MC_SeriesLook.Ultimate(c.Pos, gold, false);
            // The centre is the target's spot with a 0.5 s lead, matching the wait before the
            // palms start.
            Vector3 centre = Spot(c, 40f, 0.5f);
            yield return new WaitForSeconds(0.5f);
            // The palm count is clamped to 1..40, and each palm comes 0.12 s after the last.
            for (int i = 0; i < Mathf.Clamp(c.count, 1, 40); i++)
            {
                // The enemies are gathered afresh for each palm, so palms keep landing on whoever
                // is still inside the circle.
                List<DataHandler> foes = Within(c, centre, c.radius);
                // A palm lands under a random enemy in the circle. With none left, it lands at a
                // random point within the radius.
                Vector3 at = MC_PFx.Ground(foes.Count > 0
                    ? foes[UnityEngine.Random.Range(0, foes.Count)].mainRig.position
                    : centre + Flat(UnityEngine.Random.insideUnitSphere) * c.radius);
                GameObject palm = MC_SeriesLook.Model.Hand(gold, 1.8f, 0.6f, false);
                palm.transform.rotation = Quaternion.Euler(90f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Each palm drops from 7 m above the point to 0.4 m in 0.1 s.
                R.StartCoroutine(Rise(palm.transform, at + Vector3.up * 0.4f, 0.1f,
                    at + Vector3.up * 7f));
                MC_FxPlus.Shockwave(at, 0.3f, 2.2f, gold, 0.35f);
                // The damage is dealt as the palm appears, to every enemy within 1.8 m, not when
                // the drop ends.
                foreach (DataHandler d in Within(c, at, 1.8f))
                {
                    Hurt(c, d, c.amount, Vector3.down * 10f);
                }
                MC_CamShake.Shake(0.15f, 0.15f);
                yield return new WaitForSeconds(0.12f);
            }
        }

        static IEnumerator LiftSlam(MC_AbilityCtx c)
        {
            Color col = Col(c, new Color(0.5f, 0.4f, 1f));
            // The enemies are gathered once, at cast time; the same list is slammed after the
            // hold.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, c.radius);
            float hold = Mathf.Max(0.3f, c.duration);
            foreach (DataHandler d in foes)
            {
                // An upward kick of 10, then a hover for the hold, at least 0.3 s, and a stun 0.5
                // s longer so they are still helpless as they fall.
                MC_UnitOps.Impulse(d, Vector3.up * 10f);
                MC_Hover.For(d, hold);
                Stun(d, hold + 0.5f);
                MC_Vfx.AuraStyle(d.mainRig.transform, col, hold, 1);
            }
            MC_SeriesLook.BendingRipple(c.Feet, c.radius, hold);
            yield return new WaitForSeconds(hold);
            foreach (DataHandler d in foes)
            {
                if (MC_PFx.Alive(d))
                {
                    // Only enemies still alive are driven down, with an impulse of 35.
                    MC_UnitOps.Impulse(d, Vector3.down * 35f);
                    // the hit lands as it comes down
                    DataHandler hit = d;
                    // Damage and impact land in a delayed delegate, after the fall, and only if
                    // that unit is still alive.
                    MC_PQ.Later(0.25f, delegate
                    {
                        if (MC_PFx.Alive(hit))
                        {
                            Hurt(c, hit, c.amount, Vector3.zero);
                            MC_SeriesLook.Impact(c, hit.mainRig.position, Vector3.down,
                                col, MC_Element.Crush, 0.6f);
                        }
                    });
                }
            }
            MC_CamShake.Shake(0.3f, 0.4f);
        }
        #endregion
    }
}
