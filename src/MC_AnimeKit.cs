/*
 * Core of the anime move kit. It holds the series labels and colours, the catalog of move entries,
 * wind-ups that play before a move, and shared helpers for damage, bursts, burns, auras, orb
 * flights and crescent waves. WindUp picks a wind-up from the move's kind, plays it, then calls
 * RunNow. Moves find units with Target and Foes and damage them through Hurt, which names the
 * damage after the move while the damage call runs. Static state is shared by every caster: the
 * cached game-mode service, the last hit-stop time and the squash scale tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;

namespace GarneNo
{
    public static partial class MC_AnimeKit
    {
        /// <summary>
        /// Looked up on first use by FightOn and kept for later calls.
        /// </summary>
        static GameModeService modeService;

        /// <summary>
        /// Series labels used as catalog categories and as keys for SeriesColour.
        /// </summary>
        public const string DS = "Demon Slayer", DB = "Dragon Ball", BL = "Bleach", NA = "Naruto",
                     OP = "One Piece", JJ = "Jujutsu Kaisen", HA = "My Hero Academia", MO = "More Anime", FL = "The Flash";

        /// <summary>
        /// Unscaled time of the last hit stop. It is shared by every caster, so heavy hits anywhere
        /// are spaced at least 0.4 s apart.
        /// </summary>
        internal static float lastHitStop;

        /// <summary>
        /// Eight labels. MO is left out of this list.
        /// </summary>
        public static readonly string[] Series = { DS, DB, BL, NA, OP, JJ, HA, FL };

        // What a known move looks like winding up.
        internal enum Wind { None, Lightning, Clap, Charge, Breath, PowerUp, Domain }

        /// <summary>
        /// Maps a move name to its wind-up kind by exact match. Any name not listed gets None.
        /// </summary>
        internal static Wind WindOf(string name)
        {
            switch (name)
            {
                case "Thunderclap and Flash": case "Thunderclap - Sixfold": case "Chidori":
                case "Speed Blitz": case "Bullet Time": case "Infinite Mass Punch":
                case "Lightning Throw": case "Flash Step": case "Instant Transmission":
                case "Godspeed": case "Mjolnir Throw": case "Fire Jet Dash": case "Chainsaw Dash":
                    return Wind.Lightning;
                // Listed on purpose with the same result as the default.
                case "King Crimson":
                    return Wind.None;
                case "Heat Vision": case "Hulk Smash": case "Jajanken - Paper":
                    return Wind.Charge;
                case "Sun Breathing - Thirteenth Form": case "Moon Breathing":
                    return Wind.Breath;
                case "Ascend (next stage)":
                case "Titan Hardening": case "Gon-san (Adult Form)": case "Blindfold Off":
                case "Majin Vegeta": case "Super Saiyan 2": case "Super Saiyan 3": case "Orange Piccolo":
                case "Ultra Instinct": case "Super Saiyan Blue": case "Ultra Ego":
                case "Instant Spirit Body of Distorted Killing": case "One For All - Full Cowl":
                case "???%": case "Fusion":
                    return Wind.PowerUp;
                // A separate case with the same result as the group above.
                case "Arise":
                    return Wind.PowerUp;
                case "Room - Shambles": case "Boogie Woogie":
                    return Wind.Clap;
                // A second charge group, alongside the three names above.
                case "Black Flash": case "Big Bang Attack": case "Rasengan": case "Rasenshuriken":
                case "Hollow Purple": case "Detroit Smash": case "Serious Punch": case "Blue":
                case "Fuga": case "Red":
                    return Wind.Charge;
                case "Water Wheel": case "Hinokami Kagura": case "Butterfly Sting":
                case "Constant Flux": case "Crazy Cutting": case "Flame Breathing - Rengoku":
                    return Wind.Breath;
                case "Kaioken": case "Susanoo": case "Hollow Mask": case "Speed Force":
                case "Gear Second": case "Gear Fourth": case "Titan Shift": case "Super Saiyan":
                case "Sage Mode": case "Bankai":
                    return Wind.PowerUp;
                // Names in this group get the domain wind-up.
                case "Chimera Shadow Garden": case "Custom Domain": case "Infinite Void":
                case "Malevolent Shrine": case "Idle Death Gamble": case "Deadly Sentencing":
                case "Coffin of the Iron Mountain": case "Self-Embodiment of Perfection":
                case "Horizon of the Captivating Skandha":
                    return Wind.Domain;
            }
            return Wind.None;
        }

        // Winds up for a beat before the move so it reads as being charged, then goes on.
        internal static IEnumerator WindUp(MC_AbilityCtx c, AbAction a, Wind kind)
        {
            // The series colour is the default. A custom context colour replaces it.
            Color col = Col(c, SeriesColour(a.Category));
            float seconds;
            // Wind-up length by kind. Charge, Breath and None fall through to 0.45 s.
            switch (kind)
            {
                case Wind.Lightning: seconds = 0.5f; break;
                case Wind.Clap: seconds = 0.35f; break;
                case Wind.Domain: seconds = 0.9f; break;
                case Wind.PowerUp: seconds = 0.7f; break;
                default: seconds = 0.45f; break;
            }
            // Charge, power-up and breath moves get a wind-up family of their own.
            bool uniqueMoves = kind == Wind.Charge || kind == Wind.PowerUp || kind == Wind.Breath;
            // A wind-up family is used only for charge, power-up and breath moves, and only when
            // wind-ups are enabled.
            MC_WindUps.Family family = MC_WindUps.Enabled && uniqueMoves ? MC_WindUps.FamilyOf(a) : MC_WindUps.Family.None;
            // Which look the wind-up takes; Style means the series' shared one.
            MC_WindUps.Look look = MC_WindUps.Look.Style;
            // Lightning and domain moves can take a shared look. Others keep Style.
            if (MC_WindUps.Enabled && uniqueMoves)
                look = MC_WindUps.Choose(c, a, family, MC_FeelAb.StyleOf(a));
            else if (MC_WindUps.Enabled && (kind == Wind.Lightning || kind == Wind.Domain))
                look = MC_WindUps.ChooseShared(c, a, kind == Wind.Domain);
            // Any look other than Style replaces the built-in effects below.
            bool unique = look != MC_WindUps.Look.Style;
            // The family scales the wind-up time before the root and upright holds are set from
            // it.
            if (family != MC_WindUps.Family.None) seconds *= MC_WindUps.Timing(family);
            // Pose the body and hold it still and upright through the wind-up.
            MC_AbilityPoses.Play(c, a, seconds);
            // The root lasts 0.05 s past the wind-up and the upright hold 0.3 s past it.
            Root(c, seconds + 0.05f);
            MC_StayUpright.For(c.data, seconds + 0.3f);
            Transform body = c.data.mainRig.transform;
            // t0 marks the start. The clap branch moves it later to end the loop.
            float t0 = Time.time;
            if (unique)
            {
                // With a family, no colour is passed, so the family picks its own.
                MC_WindUps.Play(look, family, c, a, seconds, MC_FeelAb.Size(c, a),
                                family != MC_WindUps.Family.None ? (Color?)null : col);
                if (kind == Wind.Lightning && a.Name.StartsWith("Thunderclap"))
                    MC_ThunderFx.Stance(c, col, seconds);
                else if (kind == Wind.Domain)
                    MC_FloatText.Show(body, "DOMAIN EXPANSION", col);
            }

            // A value of -1 matches no case, so unique looks skip the built-in starting effects.
            switch (unique ? (Wind)(-1) : kind)
            {
                case Wind.Lightning:
                    MC_Vfx.Stream(body, col, 90f, seconds, 0.2f, 3f, 0f, 0.6f);
                    if (a.Name.StartsWith("Thunderclap")) MC_ThunderFx.Stance(c, col, seconds);
                    break;
                case Wind.Charge:
                    MC_Vfx.Stream(body, col, 50f, seconds, 0.15f, -2.5f, 0f, 1.2f);
                    break;
                case Wind.PowerUp:
                    MC_Vfx.Stream(body, col, 120f, seconds, 0.3f, -3.5f, 0f, 2f);
                    MC_FxPlus.Flames(body, col, seconds + 0.1f, 70f, 2f, 0.45f, 0.45f);
                    break;
                case Wind.Breath:
                    MC_Vfx.Stream(c.data.head != null ? c.data.head : body, new Color(0.9f, 0.95f, 1f), 40f, seconds, 0.25f, 1.5f, -0.2f, 0.15f);
                    break;
                case Wind.Domain:
                    MC_FloatText.Show(body, "DOMAIN EXPANSION", col);
                    MC_Vfx.Stream(body, col, 80f, seconds, 0.35f, -5f, 0f, 3f);
                    break;
            }
            // Kept apart from t0 because the clap moves t0. Interrupts still measure from the real
            // start.
            float windStart = Time.time;
            // Steps every 0.05 s, not every frame, until the wind-up time runs out.
            while (Time.time < t0 + seconds)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                // On an interrupt, the move never runs and the slot is noted as interrupted.
                if (c.host != null && c.host.Interrupted(windStart))
                {
                    MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
                    c.host?.NoteInterrupted(c.slot);
                    yield break;
                }
                // Progress from 0 to 1 over the wind-up.
                float p = (Time.time - t0) / seconds;
                Vector3 pos = c.Pos;
                // Unique looks pose the body every step.
                if (unique) MC_WindUps.Pose(look, c, MC_FeelAb.Size(c, a), 2.5f, p);
                switch (unique ? (Wind)(-1) : kind)
                {
                    case Wind.Lightning:
                        if (UnityEngine.Random.value < 0.5f)
                            MC_Vfx.Lightning(MC_PFx.Ground(pos) + UnityEngine.Random.insideUnitSphere * 1.2f,
                                             pos + UnityEngine.Random.insideUnitSphere * 0.5f, col, 0.04f, 0.12f, 6, 0.25f);
                        break;
                    case Wind.Clap:
                        // The clap fires once, after 70% of the wind-up, and needs both hands.
                        if (p > 0.7f && c.data.leftHand != null && c.data.rightHand != null)
                        {
                            MC_Vfx.Burst((c.data.leftHand.position + c.data.rightHand.position) * 0.5f, Color.white, 30, 4f, 0.25f, 0.3f, 0f, 0.2f);
                            MC_Vfx.Flash(pos, Color.white, 6f, 5f, 0.15f);
                            MC_FloatText.Show(body, "*CLAP*", Color.white);
                            p = 2f; // stop re-clapping
                            // With t0 far in the past the loop would end anyway. The check after
                            // the wait adds a 0.12 s beat after the clap.
                            t0 = -100f;
                        }
                        break;
                    case Wind.Charge:
                        // Without a right hand, the body is used, 0.5 m ahead along its flat
                        // forward.
                        Vector3 hand = (c.data.rightHand != null ? c.data.rightHand : body).position + Flat(body.forward) * 0.5f;
                        // Over the head, not down at the hips: high charges read as being built.
                        hand.y = Mathf.Max(hand.y, pos.y + 0.45f);
                        // Energy gathering feeding into the hand, not a uniform halo.
                        if (UnityEngine.Random.value < 0.6f)
                        {
                            // Sparks start 1.6 m out and close in to 0.6 m as the charge builds.
                            Vector3 outer = hand + UnityEngine.Random.onUnitSphere * Mathf.Lerp(1.6f, 0.6f, p);
                            MC_FxPlus.Beam(new[] { outer, Vector3.Lerp(outer, hand, 0.7f) }, col, 0.04f, 0.1f, 0.7f);
                        }
                        // The glow grows from 0.3 to 1.2 over the wind-up.
                        MC_FxPlus.Glow(hand, col, 0.3f + p * 0.9f, 0.08f, p > 0.6f);
                        break;
                    case Wind.PowerUp:
                        // The ground pulse grows from 0.5 to 3 and the shake strengthens with
                        // progress.
                        MC_PFx.Pulse(MC_PFx.Ground(pos), 0.3f, 2.5f * p + 0.5f, col, 0.1f, 0.2f);
                        MC_CamShake.Shake(0.03f + p * 0.05f, 0.1f);
                        break;
                    case Wind.Domain:
                        // The pulse shrinks from the move's radius plus 0.3 down to 0.3.
                        MC_PFx.Pulse(MC_PFx.Ground(pos), c.radius * (1f - p) + 0.3f, 0.2f, col, 0.1f, 0.2f);
                        break;
                }
                yield return new WaitForSeconds(0.05f);
                // Only the clap sets p to 2. This adds a short beat and then leaves the loop.
                if (p >= 2f) { yield return new WaitForSeconds(0.12f); break; }
            }
            // Power-ups end with a burst whether or not a unique look played.
            if (kind == Wind.PowerUp)
            {
                MC_Vfx.Burst(c.Pos, col, 150, 9f, 0.5f, 0.8f, -0.2f, 0.5f);
                MC_Vfx.Ring(MC_PFx.Ground(c.Pos), col, 6f, 120);
                MC_Vfx.Flash(c.Pos, col, 12f, 8f, 0.5f);
                MC_CamShake.Shake(0.2f, 0.35f);
            }
            // A caster who died on the last step never starts the move.
            if (!MC_PFx.Alive(c.data)) yield break;
            // Runs the move once the wind-up is over. Recovery follows with the same kind.
            RunNow(c, a);
            MC_Recovery.AfterKit(c, a, kind);
        }

        /// <summary>
        /// Colour for a series label, with one extra category string sharing a colour. Any other
        /// label gives white.
        /// </summary>
        internal static Color SeriesColour(string series)
        {
            if (series == DS) return new Color(0.3f, 0.6f, 1f);
            if (series == DB) return new Color(1f, 0.85f, 0.2f);
            if (series == BL || series == "Black Clover") return new Color(0.6f, 0.05f, 0.15f);
            if (series == NA) return new Color(0.4f, 0.75f, 1f);
            if (series == OP) return new Color(1f, 0.5f, 0.3f);
            if (series == JJ) return new Color(0.4f, 0.3f, 1f);
            if (series == HA) return new Color(0.4f, 1f, 0.5f);
            if (series == FL) return new Color(1f, 0.8f, 0.1f);
            return Color.white;
        }

        /// <summary>
        /// The runner that starts coroutines such as aura routines and overlapping orb flights.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Drops height and normalises. A vector that is almost zero becomes forward, so callers
        /// always get a usable direction.
        /// </summary>
        internal static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// Aims by signpost. Ranges under 5 m are raised to 5.
        /// </summary>
        internal static DataHandler Target(MC_AbilityCtx c, float range = 60f)
        {
            return MC_AbilityKit.PickTarget(c, AbAim.Signpost, Mathf.Max(5f, range));
        }

        /// <summary>
        /// With no target, the caster's own forward is used.
        /// </summary>
        internal static Vector3 AimDir(MC_AbilityCtx c, DataHandler t)
        {
            return t != null ? Flat(t.mainRig.position - c.Pos) : c.Forward;
        }

        /// <summary>
        /// Passes false as the last flag to Near.
        /// </summary>
        internal static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 centre, float r)
        {
            return MC_AbilityKit.Near(c, centre, r, false);
        }

        /// <summary>
        /// The catalog. Fields are given in the order amount, radius, duration and count. One entry
        /// writes its damage as 60/5f, which is 12. The divine dogs entry is made directly, to
        /// summon a unit.
        /// </summary>
        public static readonly AbAction[] Entries = {
            // ---- Demon Slayer ----
            A("Water Wheel","Demon Slayer",AbAim.None,"Flips forward with a spinning wave of water that cuts everything in its path.","Damage",60,"Length (m)",8),
            A("Constant Flux","Demon Slayer",AbAim.None,"A flowing water dragon: dashes from enemy to enemy, slicing each one.","Damage per enemy",45,null,0,null,0,"Enemies",4),
            A("Thunderclap and Flash","Demon Slayer",AbAim.None,"Vanishes in a lightning dash straight through the target, cutting all in the way.","Damage",120,"Dash length (m)",14),
            A("Thunderclap - Sixfold","Demon Slayer",AbAim.None,"Six lightning dashes between enemies in the blink of an eye.","Damage per hit",50,null,0,null,0,"Dashes",6),
            A("Flame Breathing - Rengoku","Demon Slayer",AbAim.None,"A blazing charge that cuts and sets everything in its path on fire.","Damage",150,"Charge length (m)",12,"Burn time (s)",4),
            A("Hinokami Kagura","Demon Slayer",AbAim.Self,"A spinning fire dance that burns everything in reach, ending in a blazing halo that blasts everything back.","Damage per hit",25,"Reach (m)",3,"Dance time (s)",2),
            A("Butterfly Sting","Demon Slayer",AbAim.None,"Darts in, stabs the target with deadly poison, then flutters back out of reach.","Poison per second",20,null,0,"Poison time (s)",6),
            A("Obscuring Clouds","Demon Slayer",AbAim.Self,"Fades into a thick mist and moves faster inside it; enemies in the mist are slowed and hit weaker.","Slow %",50,"Mist radius (m)",6,"Lasts (s)",5),
            A("Crazy Cutting","Demon Slayer",AbAim.Self,"Wild double-blade slashes at every enemy nearby.","Damage per slash",15,"Radius (m)",4,null,0,"Slashes each",4),
            A("Exploding Blood","Demon Slayer",AbAim.Self,"Sets its blood alight: burns enemies around it and heals allies, and the blood explodes whenever it is wounded.","Burn per second",25,"Radius (m)",5,"Lasts (s)",5),
            A("Demon Regeneration","Demon Slayer",AbAim.Self,"A demon's body: its wounds close and it heals the set amount every second for a while.","Heal per second",40,null,0,"Lasts (s)",5),

            // ---- Dragon Ball ----
            A("Kamehameha","Dragon Ball",AbAim.None,"Cups its hands at its side and charges, then fires a huge blue energy beam that hurts everything along its length.","Damage",220,"Beam length (m)",25,"Beam time (s)",1.5f),
            A("Final Flash","Dragon Ball",AbAim.None,"Arms spread, a long charge of golden ki, then both palms forward: an enormous golden beam that hurts everything along it. Slow to charge, but far stronger than Galick Gun.","Damage",320,"Beam length (m)",30,"Beam time (s)",1.6f),
            A("Galick Gun","Dragon Ball",AbAim.None,"Vegeta's signature: a quick purple energy beam that hurts everything along it. Weaker than Final Flash, but much shorter.","Damage",160,"Beam length (m)",22,"Beam time (s)",1.0f),
            A("Special Beam Cannon","Dragon Ball",AbAim.None,"A slow charge, then a thin drilling beam that pierces everything.","Damage",260,"Beam length (m)",40),
            A("Spirit Bomb","Dragon Ball",AbAim.None,"Gathers a giant energy sphere overhead, then hurls it.","Damage",400,"Blast radius (m)",7,"Charge time (s)",2.5f),
            A("Destructo Disc","Dragon Ball",AbAim.None,"A spinning energy disc that slices through every enemy it passes.","Damage",150,"Range (m)",30),
            A("Big Bang Attack","Dragon Ball",AbAim.None,"A fast energy sphere that explodes on the target.","Damage",180,"Blast radius (m)",5),
            A("Ki Blast Barrage","Dragon Ball",AbAim.None,"Fires a storm of small energy blasts at the enemies ahead.","Damage per blast",20,"Range (m)",30,null,0,"Blasts",12),
            A("Instant Transmission","Dragon Ball",AbAim.None,"Teleports behind the target and punches it away.","Damage",80,"Max range (m)",60),
            A("Solar Flare","Dragon Ball",AbAim.Self,"A blinding flash: enemies around it are stunned.",null,0,"Radius (m)",8,"Stun time (s)",2),
            A("Kaioken","Dragon Ball",AbAim.Self,"Huge speed and power, but it burns its own health.","Power %",80,null,0,"Lasts (s)",6),
            A("Super Saiyan","Dragon Ball",AbAim.Self,"Golden transformation: stronger, faster and tougher for a while.","Power %",60,null,0,"Lasts (s)",10),
            A("Afterimage","Dragon Ball",AbAim.Self,"Leaves an afterimage and sidesteps: takes no damage for a moment.",null,0,null,0,"Dodge time (s)",1),

            // ---- Bleach ----
            A("Getsuga Tensho","Bleach",AbAim.None,"A black and red crescent of energy that tears through a line of enemies.","Damage",150,"Length (m)",18),
            A("Bankai","Bleach",AbAim.Self,"Releases its true power: a blast of force, then stronger and tougher for a while.","Power %",70,"Blast radius (m)",5,"Lasts (s)",12),
            A("Senbonzakura","Bleach",AbAim.Point,"A storm of a thousand blade petals chases the enemies, shredding everything inside, then collapses onto the target.","Damage per second",40,"Radius (m)",5,"Lasts (s)",4),
            A("Cero","Bleach",AbAim.None,"A Hollow's blast: red spiritual energy gathers at the hand and fires as a beam that hurts everything along it.","Damage",180,"Beam length (m)",22,"Beam time (s)",1.0f),
            A("Flash Step","Bleach",AbAim.None,"Steps behind the target faster than the eye can follow and cuts.","Damage",70,"Max range (m)",30),
            A("Byakurai","Bleach",AbAim.None,"A thin bolt of white lightning that pierces a line.","Damage",110,"Length (m)",30),
            A("Hollow Mask","Bleach",AbAim.Self,"Puts on the mask: much faster and stronger for a short time.","Power %",80,null,0,"Lasts (s)",6),
            A("Raikoho Storm","Bleach",AbAim.Point,"Lightning crashes down on the area, stunning those it hits.","Damage",90,"Radius (m)",4,"Stun time (s)",1),

            // ---- Naruto ----
            A("Rasengan","Naruto",AbAim.None,"Rushes in and drives a spinning sphere into the target, blasting it away.","Damage",150,"Max range (m)",25),
            A("Rasenshuriken","Naruto",AbAim.None,"Throws a whirling sphere that bursts into a shredding dome.","Damage",220,"Dome radius (m)",5,"Dome time (s)",1.5f),
            A("Shadow Clone Jutsu","Naruto",AbAim.Self,"A hand sign and a puff of smoke: clones of itself join the fight. Each clone has part of its health (Clone health %) and cannot make more clones.","Clone health %",30,null,0,null,0,"Clones",3),
            A("Chidori","Naruto",AbAim.None,"A lightning-charged thrust straight through the target, stunning it.","Damage",140,"Dash length (m)",12,"Stun time (s)",1),
            A("Amaterasu","Naruto",AbAim.None,"Black flames burst on the target and keep burning it for a long time, spreading to enemies who touch it.","Burn per second",25,null,0,"Burn time (s)",10),
            A("Susanoo","Naruto",AbAim.Self,"A giant spectral warrior shields it and swipes at enemies in front.","Swipe damage",60,"Swipe reach (m)",5,"Lasts (s)",8),
            A("Almighty Push","Naruto",AbAim.Self,"Repels everything around it with enormous force.","Damage",50,"Radius (m)",10),
            A("Universal Pull","Naruto",AbAim.None,"Yanks the target straight to itself and holds it for a moment.",null,0,"Range (m)",25,"Hold time (s)",1),
            A("Chibaku Tensei","Naruto",AbAim.Point,"A black core pulls rocks and enemies up into a sphere of stone in the sky, then drops them all.","Damage on landing",80,"Radius (m)",6,"Hold time (s)",3),
            A("Kamui","Naruto",AbAim.None,"Warps the target far away, away from its team.","Send distance (m)",35,"Range (m)",25),
            A("Sage Mode","Naruto",AbAim.Self,"Draws in nature energy: heals over time and hits harder.","Heal per second",20,null,0,"Lasts (s)",10),

            // ---- One Piece ----
            A("Gum-Gum Pistol","One Piece",AbAim.None,"A stretching punch that hits from range and knocks the target back.","Damage",70,"Range (m)",15),
            A("Gum-Gum Gatling","One Piece",AbAim.None,"A blur of rubber fists: arms stretch out and rain punches on the target, each one hurting for the set damage.","Damage per punch",60/5f,"Range (m)",12,null,0,"Punches",15),
            A("Gear Second","One Piece",AbAim.Self,"Pumps its blood: much faster and stronger, and throws Jet punches at anything near. Costs a little health while it lasts.","Power %",60,null,0,"Lasts (s)",8),
            A("Gear Fourth","One Piece",AbAim.Self,"Inflates into Boundman: bigger, Haki-hardened and bouncing, much harder hitting, and throws Kong punches at anything near.","Power %",60,null,0,"Lasts (s)",8),
            A("Conqueror's Haki","One Piece",AbAim.Self,"A wave of willpower: weak enemies faint, the rest are terrified.","Faint below health %",25,"Radius (m)",10,"Fear time (s)",3),
            A("Three-Sword Tornado","One Piece",AbAim.None,"A spinning sword tornado that cuts and lifts enemies in a line.","Damage",90,"Length (m)",12),
            A("Diable Jambe","One Piece",AbAim.None,"Dashes in with a blazing kick that launches and burns the target.","Damage",90,"Max range (m)",20,"Burn time (s)",3),
            A("Room - Shambles","One Piece",AbAim.Self,"Opens a room and scrambles the places of every enemy inside it, twice.",null,0,"Room radius (m)",8),
            A("Seismic Quake","One Piece",AbAim.None,"Cracks the air: a line of quakes rips forward through the ground.","Damage per quake",60,"Length (m)",16),

            // ---- Jujutsu Kaisen ----
            A("Black Flash","Jujutsu Kaisen",AbAim.None,"A punch that sparks black lightning and hits far harder than normal.","Damage",160,"Range (m)",6),
            A("Divergent Fist","Jujutsu Kaisen",AbAim.None,"A punch followed a moment later by a second, stronger shock.","Damage",60,"Range (m)",5),
            A("Blue","Jujutsu Kaisen",AbAim.Point,"A point of attraction that drags enemies together and crushes them.","Damage",90,"Radius (m)",6,"Lasts (s)",1.5f),
            A("Red","Jujutsu Kaisen",AbAim.None,"A repelling blast that throws enemies outward with huge force.","Damage",100,"Blast radius (m)",5),
            A("Hollow Purple","Jujutsu Kaisen",AbAim.None,"An imaginary mass that erases everything in a wide line.","Damage",500,"Length (m)",30),
            A("Infinite Void","Jujutsu Kaisen",AbAim.Self,"Domain expansion: every enemy inside is frozen and takes extra damage.",null,0,"Domain radius (m)",10,"Lasts (s)",4),
            A("Malevolent Shrine","Jujutsu Kaisen",AbAim.Self,"Domain expansion: endless slashes cut every enemy inside.","Damage per slash",15,"Domain radius (m)",10,"Lasts (s)",4),
            A("Boogie Woogie","Jujutsu Kaisen",AbAim.None,"Claps and swaps places with the target, leaving it dazed.",null,0,"Range (m)",30,"Daze time (s)",1),
            A("Cleave","Jujutsu Kaisen",AbAim.None,"An invisible slash that cuts harder the tougher the target is.","Damage + % of max health",40,"Range (m)",10),
            A("Dismantle","Jujutsu Kaisen",AbAim.None,"A fan of invisible flying slashes: each one cuts every enemy it crosses and scores the ground.","Damage per slash",35,"Reach (m)",10,null,0,"Slashes",5),
            MC_AbilityCatalog.Make("Ten Shadows - Divine Dogs","Jujutsu Kaisen",AbAim.Self,"Two shadow wolves leap toward the enemy; the summoned dogs appear where they land. Pick a Unit for the dogs (None = shadow copies of itself).",AbUse.SummonUnit,null,0,null,0,null,0,"Dogs",2),
            A("Nue","Jujutsu Kaisen",AbAim.None,"A shadow bird dives onto the target with a lightning strike that stuns.","Damage",90,"Splash radius (m)",2.5f,"Stun time (s)",1.2f),
            A("Resonance","Jujutsu Kaisen",AbAim.None,"Hammers a nail into the target: the damage echoes into every enemy near it.","Damage",60,"Echo radius (m)",6),
            A("Cursed Speech - Don't Move","Jujutsu Kaisen",AbAim.Self,"A cursed command: every enemy around it locks rigid and can't move or attack.",null,0,"Radius (m)",10,"Hold time (s)",2),
            A("Fuga","Jujutsu Kaisen",AbAim.None,"Open: a flaming arrow that bursts into a huge fire blast.","Damage",250,"Blast radius (m)",6,"Burn time (s)",4),

            // ---- My Hero Academia ----
            A("Detroit Smash","My Hero Academia",AbAim.None,"A colossal punch: a cone of wind blasts everything ahead.","Damage",150,"Reach (m)",10),
            A("Delaware Smash","My Hero Academia",AbAim.None,"A flick of air pressure that hurls enemies back at long range.","Damage",30,"Length (m)",20),
            A("AP Shot","My Hero Academia",AbAim.None,"An explosive blast at the target that also rockets itself backwards.","Damage",110,"Blast radius (m)",3),
            A("Howitzer Impact","My Hero Academia",AbAim.None,"Rockets onto the target and spins into a huge explosion.","Damage",200,"Blast radius (m)",5),
            A("Ice Wall","My Hero Academia",AbAim.None,"A wall of ice races forward and freezes everything it reaches.","Damage",30,"Length (m)",14,"Freeze time (s)",3),
            A("Hellflame","My Hero Academia",AbAim.None,"A sweeping blast of fire that burns everything in front of it.","Burn per second",30,"Reach (m)",9,"Burn time (s)",4),
            A("Erasure","My Hero Academia",AbAim.Self,"Erases quirks: enemies nearby can't use abilities and attack slower, and the capture scarf drags the nearest one in, stunned.",null,0,"Radius (m)",10,"Lasts (s)",5),
            A("Zero Gravity","My Hero Academia",AbAim.Point,"Makes enemies weightless, then lets them crash down.","Damage on landing",70,"Radius (m)",5,"Float time (s)",2.5f),

            // ---- The Flash ----
            A("Speed Force","The Flash",AbAim.Self,"Taps the Speed Force: runs and attacks far faster, crackling with lightning.","Speed %",150,null,0,"Lasts (s)",8),
            A("Lightning Throw","The Flash",AbAim.None,"Builds up speed and hurls a bolt of lightning at the target.","Damage",180,"Range (m)",35),
            A("Infinite Mass Punch","The Flash",AbAim.None,"Runs a lap, then charges at near light speed into a punch with the force of a star that also blasts everything in line behind the target.","Damage",260,"Run-up range (m)",30),
            A("Speed Mirage","The Flash",AbAim.Self,"Moves so fast it leaves copies of itself: can't be hit for a moment.","Copy health %",15,null,0,"Dodge time (s)",1.5f,"Copies",2),
            A("Speed Tornado","The Flash",AbAim.Self,"Runs circles around the enemies to whip up a tornado that sucks in, lifts and hurts them, then flings them out.","Damage per second",30,"Radius (m)",6,"Lasts (s)",3),
            A("Phasing","The Flash",AbAim.Self,"Vibrates its molecules: attacks and shots pass right through it, and it ends in a burst that knocks back enemies close by.",null,0,null,0,"Lasts (s)",2.5f),
            A("Speed Blitz","The Flash",AbAim.Self,"Strikes every enemy nearby before they can blink.","Damage per hit",40,"Radius (m)",12,null,0,"Max targets",8),
            A("Speed Steal","The Flash",AbAim.Self,"Steals the speed of enemies nearby: they slow down, it speeds up.","Steal %",50,"Radius (m)",8,"Lasts (s)",5),

            // ---- More Anime ----
            A("Time Stop","JoJo",AbAim.Self,"ZA WARUDO! A colour-inverting sphere sweeps out and time stops: everything freezes, even shots in the air, and every hit lands at once when time resumes.",null,0,"Radius (m)",60,"Lasts (s)",3),
            A("Rapid Barrage","JoJo",AbAim.None,"Stand Rush: its Stand unleashes a storm of afterimage fists (ORA ORA ORA...) and ends with one launching punch.","Damage per punch",10,"Range (m)",6,null,0,"Punches",20),
            A("Serious Punch","One Punch Man",AbAim.None,"One punch. Obliterates everything in a huge cone.","Damage",2000,"Reach (m)",20),
            A("Jajanken - Rock","Hunter x Hunter",AbAim.None,"It gathers its aura into one fist while charging, then lands a single enormous punch on the target.","Damage",300,"Range (m)",8,"Charge time (s)",1),
            A("Titan Shift","Attack on Titan",AbAim.Self,"Lightning strikes and it becomes a titan for a while, stamping enemies around its feet.","Growth %",150,"Lightning radius (m)",5,"Lasts (s)",12),
        };

        /// <summary>
        /// Moves aimed at nothing or at a point are picked at a point. Self-aimed moves are used at
        /// once.
        /// </summary>
        internal static AbAction A(string name, string cat, AbAim aim, string desc,
                          string amountLabel = null, float amount = 0, string radiusLabel = null, float radius = 0,
                          string durationLabel = null, float duration = 0, string countLabel = null, int count = 0)
        {
            AbUse use = (aim == AbAim.None || aim == AbAim.Point) ? AbUse.PickPoint : AbUse.UseNow;
            return MC_AbilityCatalog.Make(name, cat, aim, desc, use, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);
        }

        /// <summary>
        /// A context colour within 0.02 per channel of the default (1, 0.85, 0.3) counts as unset
        /// and gives the series colour. For example, (1, 0.84, 0.31) gives the series colour.
        /// </summary>
        internal static Color Col(MC_AbilityCtx c, Color series)
        {
            // The default colour means "use the moveset's own".
            Color defaultColour = new Color(1f, 0.85f, 0.3f);
            bool defaultCol = Mathf.Abs(c.colour.r - defaultColour.r) < 0.02f && Mathf.Abs(c.colour.g - defaultColour.g) < 0.02f && Mathf.Abs(c.colour.b - defaultColour.b) < 0.02f;
            return defaultCol ? series : c.colour;
        }

        // Damages a unit for this move, pushing it and pausing the game a moment on a heavy hit.
        internal static void Hurt(MC_AbilityCtx c, DataHandler d, float damage, Vector3 push = default(Vector3), float up = 0f)
        {
            // Dead units take nothing, and neither do units an infinity guard repels from the
            // caster.
            if (!MC_PFx.Alive(d)) return;
            if (c != null && c.unit != null && MC_InfinityGuard.Repels(d, c.unit)) return;
            // A frozen caster only hurts others who are frozen too.
            if (c != null && c.data != d && MC_Freeze.IsFrozen(c.data) && !MC_Freeze.IsFrozen(d)) return;
            // The current name is saved. It is replaced only when empty or "Powers", so an outer
            // name that is already set is kept.
            string before = MC_CombatHooks.CurrentAbility;
            if (before == null || before == "Powers") MC_CombatHooks.CurrentAbility = AbilityName(c);
            try
            {
                // Direction is the normalised push, or straight up when there is no push.
                MC_PFx.Damage(d, damage, push.sqrMagnitude > 0.0001f ? push.normalized : Vector3.up, c.unit);
            }
            finally
            {
                // Restored in finally, so a failed damage call does not leave this move's name
                // behind.
                MC_CombatHooks.CurrentAbility = before;
            }
            // A hit stop needs 150 damage or more, 0.4 s of real time since the last one, and the
            // unit's hitStop setting on. A context with no unit settings gets none.
            if (damage >= 150f && Time.unscaledTime - lastHitStop > 0.4f && c.bp != null && MC_UnitPowerStore.B(c.bp, "powerset.hitStop"))
            {
                lastHitStop = Time.unscaledTime;
                MC_Vfx.HitStop(0.06f);
            }
            // The impulse uses the full push plus up, not the normalised direction.
            if (push.sqrMagnitude > 0.0001f || up > 0f) MC_UnitOps.Impulse(d, push + Vector3.up * up);
        }

        /// <summary>
        /// Without unit settings or a slot the name is "Ability". Otherwise it comes from the
        /// slot's stored action index.
        /// </summary>
        internal static string AbilityName(MC_AbilityCtx c)
        {
            if (c == null || c.bp == null || c.slot == null) return "Ability";
            return MC_AbilityCatalog.Action(MC_UnitPowerStore.I(c.bp, c.slot + ".action")).Name;
        }

        // Distance from a point to the segment a-b.
        internal static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            // t is where p projects onto a-b, clamped to the segment. For example, a (0,0,0), b
            // (10,0,0) and p (12,0,1) give t = 1 and distance √2 ≈ 1.41. A zero-length segment
            // measures from a.
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        // Resting scale of each body while a squash on it runs, and when the latest one ends, so a
        // squash that starts over a running one keeps the resting scale, not a squashed one.
        static readonly Dictionary<Transform, Vector3> restScale = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// End time of the latest squash on each body. Paired with restScale and cleared only by
        /// the matching EndSquash.
        /// </summary>
        static readonly Dictionary<Transform, float> squashEnd = new Dictionary<Transform, float>();

        // The body's resting scale, for a squash of the given seconds starting now.
        internal static Vector3 BeginSquash(Transform t, float seconds)
        {
            Vector3 rest;
            float end;
            // If a squash is still running, its saved rest scale is kept. Otherwise the current
            // scale is taken. For example, a squash started at 0 for 0.5 s and another at 0.2 s
            // share the first rest scale, and the second ends at 0.7.
            if (!(squashEnd.TryGetValue(t, out end) && Time.time < end && restScale.TryGetValue(t, out rest)))
                rest = t.localScale;
            restScale[t] = rest;
            // The end time is always replaced by the newest squash's end.
            squashEnd[t] = Time.time + seconds;
            return rest;
        }

        // The squash that was to end then is over; when it is the latest, the resting scale is dropped.
        internal static void EndSquash(Transform t, float end)
        {
            float last;
            // The exact end must match, so an older squash ending does not drop the rest scale
            // while a newer one runs.
            if (squashEnd.TryGetValue(t, out last) && last == end) { squashEnd.Remove(t); restScale.Remove(t); }
        }

        internal static void Root(MC_AbilityCtx c, float seconds)
        {
            // Every root uses the same buff key with a move factor of 0.05.
            MC_TimedBuff.For(c.data)?.Set("mc_channel", 0.05f, 0f, 0f, seconds); // stand still while it lands
        }

        internal static void Burn(MC_AbilityCtx c, DataHandler d, float dps, float seconds)
        {
            // Nothing happens for dead units, units without a unit object, or a zero or negative
            // rate or time.
            if (!MC_PFx.Alive(d) || d.unit == null || dps <= 0f || seconds <= 0f) return;
            // A burn that just appears reads as damage from nowhere. Engulf it in fire.
            if (MC_CombatHooks.StatusLooks) MC_FxRework.OnBurn(d, seconds);
            // An existing bleed component is reused, so burns are added to one component per unit.
            var burn = d.unit.GetComponent<MC_Bleeding>() ?? d.unit.gameObject.AddComponent<MC_Bleeding>();
            // The caster's unit is passed with the burn.
            burn.Add(dps, seconds, true, c.unit);
        }

        internal static void Freeze(DataHandler d, float seconds, Vector3 from)
        {
            // Freezes last at least 0.2 s and use a pale ice colour.
            MC_StatusRunner.Apply(d, MC_StatusRunner.Kind.Freeze, Mathf.Max(0.2f, seconds), 0f, from,
                                  new Color(0.6f, 0.9f, 1f, 0.95f), Team.Team1);
        }

        internal static void Explode(MC_AbilityCtx c, Vector3 at, float damage, float radius, float force = 600f)
        {
            // The caster's team and unit go to the explosion. The sixth argument is a quarter of
            // the radius, at least 0.4.
            MC_ExplosionHelper.Explode(at, damage, radius, force, null, Mathf.Max(0.4f, radius / 4f), null, true, c.Team, c.unit);
            // The fireball defaults to orange unless the context's colour is a custom one.
            MC_Fx3.Fireball(at, radius, Col(c, new Color(1f, 0.6f, 0.2f)));
        }

        // A timed buff with a glowing aura. Regen heals and drain costs a share of max health
        // every quarter second; tick runs every tickEvery seconds.
        internal static void Aura(MC_AbilityCtx c, float seconds, Color colour,
                                  float move, float attack = 0f, float reduction = 0f,
                                  float regen = 0f, float drainPercent = 0f, Action tick = null, float tickEvery = 1f)
        {
            // The buff key includes the slot, so auras from different slots use separate keys.
            MC_TimedBuff.For(c.data)?.Set("mc_anime_" + c.slot, move, attack, reduction, seconds);
            // Visuals, regen, drain and ticks run on the runner for the same seconds as the buff.
            R.StartCoroutine(AuraRoutine(c, seconds, colour, regen, drainPercent, tick, tickEvery));
        }

        static IEnumerator AuraRoutine(MC_AbilityCtx c, float seconds, Color colour,
                                       float regen, float drain, Action tick, float tickEvery)
        {
            Transform body = c.data.mainRig.transform;
            // Style 0 is used when there are no unit settings.
            int style = (c.bp != null) ? MC_UnitPowerStore.I(c.bp, "powerset.auraStyle") : 0;
            // Signature transformations carry their move's own look over the aura.
            bool signature = style == 0 && MC_TransformFx.Play(AbilityName(c), c, colour, seconds);
            // When a transformation's own look played, the generic aura, ring and flash are
            // skipped.
            if (!signature)
            {
                MC_Vfx.AuraStyle(body, colour, seconds, style);
                MC_Vfx.Ring(MC_PFx.Ground(c.Pos), colour, 3f, 60);
                MC_Vfx.Flash(c.Pos, colour, 8f, 4f, 0.4f);
            }
            // Eyes glow when there are no unit settings or the eyeGlow flag is on.
            if (c.bp == null || MC_UnitPowerStore.B(c.bp, "powerset.eyeGlow")) MC_Vfx.GlowEyes(c.unit, MC_TransformFx.EyeColour(AbilityName(c), colour), seconds);
            // A light parented to the body follows it. It is destroyed when the loop ends.
            Light glow = new GameObject("MC_AuraLight").AddComponent<Light>();
            glow.transform.SetParent(body, false);
            glow.color = colour; glow.range = 5f; glow.intensity = 1.8f;
            glow.shadows = LightShadows.None;

            float end = Time.time + seconds;
            // The first tick comes after one interval, not at the start.
            float nextTick = Time.time + tickEvery;
            float nextFx = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                if (Time.time >= nextFx)
                {
                    // Regen and drain step every 0.25 s, so each step applies a quarter of the
                    // per-second amount.
                    nextFx = Time.time + 0.25f;
                    if (!signature) MC_PFx.Pulse(MC_PFx.Ground(c.Pos), 0.3f, 1.4f, new Color(colour.r, colour.g, colour.b, 0.7f), 0.06f, 0.4f);
                    // For example, regen 40 heals 10 per step.
                    if (regen > 0f) MC_PFx.Heal(c.data, regen * 0.25f);
                    // Drain takes a percent of max health per second. For example, max 1000 at 5%
                    // costs 12.5 per step. It stops once health is at or below 10% of max.
                    if (drain > 0f && c.data.health > c.data.maxHealth * 0.1f) c.data.health -= (c.data.maxHealth * drain / 100f) * 0.25f;
                }
                if (tick != null && Time.time >= nextTick) { nextTick = Time.time + tickEvery; tick(); }
                // The light flickers between 1.2 and 2.0.
                glow.intensity = 1.6f + Mathf.Sin(Time.time * 12f) * 0.4f;
                yield return null;
            }
            // The check covers a light already destroyed along with the body.
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
        }

        internal static GameObject Orb(Color colour, float size)
        {
            // Passes true as the third argument to MC_Vfx.Orb.
            return MC_Vfx.Orb(colour, size, true);
        }

        // Flies an orb at the target or the fallback point, then calls arrive where it ends.
        internal static IEnumerator Fly(MC_AbilityCtx c, GameObject orb, Vector3 start, DataHandler target,
                                        Vector3 fallback, float speed, Action<Vector3> arrive, bool pierce = false, float pierceDamage = 0f, float range = 40f)
        {
            orb.transform.position = start;
            // The flight is announced to MC_Incoming with the caster's team.
            MC_Incoming.Track(orb.transform, c.Team);
            if (MC_SigCast.Active(c))
            {
                Light lit = orb.GetComponentInChildren<Light>();
                Color g = lit != null ? lit.color : Col(c, new Color(0.3f, 0.5f, 1f));
                // A light colour with high red, mid green and low blue counts as gold and gets the
                // fire dress. Otherwise the dress is energy or dark by brightness.
                bool gold = g.r > 0.8f && g.g > 0.25f && g.g < 0.75f && g.b < 0.35f;
                MC_SigFx.Dress(orb.transform, g, gold ? 2.4f : 1.7f,
                    gold ? MC_SigFx.Shot.Fire : (MC_FxPlus.Bright(g) ? MC_SigFx.Shot.Energy : MC_SigFx.Shot.Dark),
                    range / Mathf.Max(1f, speed) + 2f, MC_SigCast.Fam(c));
            }
            float travelled = 0f;
            // The starting heading is flat. Piercing shots aim at the target's intercept, others
            // at its position, and with no target at the fallback.
            Vector3 fwd = Flat((target != null ? (pierce ? MC_AimLead.Intercept(target, start, speed, false, null)
                               : target.mainRig.position) : fallback) - start);
            // Piercing shots hit each unit only once.
            var hit = new HashSet<DataHandler>();
            float held = 0f;
            while (orb != null && travelled < range)
            {
                // A homing shot picks the nearest foe once its target is gone.
                if (c.homing && !pierce && (target == null || !MC_PFx.Alive(target)))
                    target = MC_PQ.Nearest(orb.transform.position, 15f, true, c.Team, false, null);
                // A non-piercing shot chases a living target. Otherwise it runs on along its
                // heading.
                Vector3 dest = target != null && MC_PFx.Alive(target) && !pierce ? target.mainRig.position : orb.transform.position + fwd;
                // One frame's move at speed. For example, 40 m/s at 60 fps is about 0.67 m.
                Vector3 step = (dest - orb.transform.position).normalized * speed * Time.deltaTime;
                // Non-piercing shots keep turning. Piercing shots keep their first heading.
                if (!pierce) fwd = step.normalized;
                Vector3 here = orb.transform.position;
                Vector3 next = here + step;
                // A shot held by an infinity guard stays where it is held.
                if (MC_InfinityGuard.HoldsShot(here, ref next, c.Team, c.unit, orb.transform.localScale.x * 0.5f + 0.8f, true))
                {
                    // The guard may move next. The orb goes there without adding to the distance
                    // travelled.
                    orb.transform.position = next;
                    // It gives up once it has been held for a moment.
                    if ((held += Time.deltaTime) > 0.8f) break;
                    // A held frame skips the hit and arrival checks.
                    yield return null;
                    continue;
                }
                orb.transform.position = next;
                // Range counts only free moves, so a held shot does not use up its range.
                travelled += step.magnitude;
                if (pierce)
                {
                    foreach (DataHandler u in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(u) || u.team == c.Team || hit.Contains(u)) continue;
                        // A piercing hit lands within half the orb's scale plus 0.8 m.
                        if ((u.mainRig.position - orb.transform.position).magnitude <= orb.transform.localScale.x * 0.5f + 0.8f)
                        {
                            hit.Add(u);
                            MC_AnimeKit.Hurt(c, u, pierceDamage, fwd * 5f, 2f);
                            MC_Vfx.Burst(u.mainRig.position, Color.white, 30, 6f, 0.3f, 0.4f, 0.3f, 0.2f);
                        }
                    }
                } else if (target == null ? (orb.transform.position - fallback).magnitude < 0.8f
                                          : (orb.transform.position - dest).magnitude < 0.8f) break;
                // Non-piercing shots stop within 0.8 m of the fallback or of the target's position
                // this frame.
                yield return null;
            }
            // Arrival also fires when the range runs out or a guard holds the shot too long. In
            // every case it fires at the orb's last position, after the orb is destroyed.
            if (orb != null) { Vector3 at = orb.transform.position; UnityEngine.Object.Destroy(orb); arrive?.Invoke(at); }
        }

        // A crescent sweeping forward, hitting each foe once.
        internal static IEnumerator Wave(MC_AbilityCtx c, Vector3 dir, float length, float width,
                                         float damage, float speed, Color colour, float push, float up,
                                         Action<DataHandler> extra = null)
        {
            // The direction is led toward where targets will be, using the wave's length and
            // speed.
            dir = MC_AimLead.Turn(c, c.Pos, dir, length, speed, 0f, false);
            var dress = MC_FxRework.WaveDress(MC_CombatHooks.CurrentAbility, colour, width);
            // The origin is fixed 0.3 m below the caster, so the wave does not follow it
            // afterwards.
            Vector3 origin = c.Pos + Vector3.down * 0.3f;
            float travelled = 0f;
            // Side is flat and at right angles to dir. It spreads the crescent and measures
            // sideways hits.
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            var glow = MC_Vfx.Line("MC_WaveGlow", new Color(colour.r, colour.g, colour.b, 0.5f), 0.9f, 13);
            var band = MC_Vfx.Line("MC_Wave", colour, 0.4f, 13);
            var core = MC_Vfx.Line("MC_WaveCore", Color.white, 0.12f, 13);
            var sparks = new GameObject("MC_WaveSparks");
            // The stream lasts as long as the wave's travel plus 0.1 s. For example, 18 m at 30
            // m/s gives 0.7 s.
            MC_Vfx.Stream(sparks.transform, colour, 140f, length / Mathf.Max(1f, speed) + 0.1f, 0.3f, 1.5f, 0f, width * 0.4f);
            MC_Vfx.Flash(c.Pos, colour, 8f, 4f, 0.25f);
            var hit = new HashSet<DataHandler>();
            // A random id lets the clash code follow this slash across frames.
            int slashId = UnityEngine.Random.Range(1, int.MaxValue);
            while (travelled < length)
            {
                // The edge moves at speed each frame, up to length.
                travelled += speed * Time.deltaTime;
                Vector3 edge = origin + dir * travelled;
                // Noted as a slash so clashes can meet it.
                MC_BeamClash.NoteSlash(slashId, c.Team, edge + Vector3.up * 0.5f, width * 0.5f);
                sparks.transform.position = edge + Vector3.up * 0.5f;
                for (int i = 0; i < 13; i++)
                {
                    float u = (i - 6) / 6f; // -1..1 across the wave
                    // The crescent's ends lag 0.35 widths behind and sit at ground height. Its
                    // middle leads and rises 0.7 m. For example, u = ±1 is back 0.35 widths at
                    // height 0, and u = 0 is forward at 0.7 m.
                    Vector3 p = edge + side * u * width * 0.5f - dir * (u * u) * width * 0.35f + Vector3.up * (1f - u * u) * 0.7f;
                    band.SetPosition(i, p);
                    glow.SetPosition(i, p - dir * 0.1f);
                    core.SetPosition(i, p + dir * 0.05f);
                }
                // The dress reads the band's points through GetPosition.
                dress.Tick(edge, dir, side, band.GetPosition);
                foreach (DataHandler d in MC_PFx.Units())
                {
                    if (!MC_PFx.Alive(d) || d.team == c.Team || hit.Contains(d)) continue;
                    Vector3 rel = d.mainRig.position - edge;
                    // A hit needs the unit within half the width plus 0.4 m sideways, 1.4 m along
                    // the travel, and 3 m in height of the edge.
                    if (Mathf.Abs(Vector3.Dot(rel, side)) <= width * 0.5f + 0.4f && Mathf.Abs(Vector3.Dot(rel, dir)) <= 1.4f && Mathf.Abs(rel.y) < 3f)
                    {
                        // Marked before Hurt, so each foe is hit once even if it stays in the
                        // edge.
                        hit.Add(d);
                        MC_AnimeKit.Hurt(c, d, damage, dir * push, up);
                        MC_Vfx.Burst(d.mainRig.position, colour, 25, 5f, 0.25f, 0.4f, 0.3f, 0.2f);
                        extra?.Invoke(d);
                    }
                }
                yield return null;
            }
            // A burst marks the wave's end point at full length.
            MC_Vfx.Burst(origin + dir * length + Vector3.up * 0.5f, colour, 40, 4f, 0.3f, 0.5f, 0.3f, 0.2f);
            UnityEngine.Object.Destroy(band.gameObject);
            UnityEngine.Object.Destroy(glow.gameObject);
            UnityEngine.Object.Destroy(core.gameObject);
            // The spark holder lasts 1.5 s longer, so emitted particles can finish.
            UnityEngine.Object.Destroy(sparks, 1.5f);
            dress.Done();
        }
    }
}
