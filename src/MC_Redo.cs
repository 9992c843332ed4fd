/*
 * Registers reworked abilities by their display names. Each name is paired with a delegate that
 * takes an MC_AbilityCtx and an AbAction and starts the matching routine in Basic, Cyber or
 * DragonBall. RegisterBasic, RegisterCyber and RegisterDragonBall are flat lists of Add or
 * AddGeneric calls, and none of them depends on another having run first. Most delegates pass an
 * enumerator to R.StartCoroutine, and a few call their target directly. Float caps and two static
 * collections, one keyed from name to delegate and one a set of names, are shared by the whole
 * class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Reworked abilities.  Each entry point keeps the ability's original name, so
    /// existing ability references keep working.
    /// </summary>
    public static partial class MC_Redo
    {
        /// <summary>
        /// One static Mesh is held for the whole class rather than one per ability call.
        /// </summary>
        private static Mesh cone;

        // ---- caps ----------------------------------------------------------------
        private const float CrescentMax = 3f;
        /// <summary>
        /// Each ability has its own cap value. For example, Cleave at 3.2 is larger than Cross at
        /// 2.6, and Flurry and Thrust share 2.2.
        /// </summary>
        private const float CrossMax = 2.6f;
        private const float CleaveMax = 3.2f;
        private const float FlurryMax = 2.2f;
        private const float SpinMax = 4.5f;
        private const float ThrustMax = 2.2f;
        /// <summary>
        /// These two caps are internal rather than private, so other types in the assembly can read
        /// them. ArcMax equals SpinMax at 4.5.
        /// </summary>
        internal const float ArcMax = 4.5f;
        internal const float SlashArcMax = 4f;
        /// <summary>
        /// Maps an ability name to the delegate that runs it. Because the key is the plain string,
        /// a lookup must match the registered name exactly, punctuation included, as in "Launcher
        /// (air combo)".
        /// </summary>
        private static Dictionary<string, System.Action<MC_AbilityCtx, AbAction>> moves;
        /// <summary>
        /// Holds names only, with no delegates, so it can record group membership for a name
        /// without storing a second copy of the action.
        /// </summary>
        private static HashSet<string> generic;

        // ------------------------------------------------------------------ basic attacks

        private static void RegisterBasic()
        {
            // The lambda parameter a is ignored here. Only routines that need the AbAction, such
            // as FireNova, Fear, Freeze, Shrink, HealBurst, ShieldAllies and WarCry, receive it.
            AddGeneric("Shockwave", (c, a) => R.StartCoroutine(Basic.Shockwave(c)));
            AddGeneric("Ground slam", (c, a) => R.StartCoroutine(Basic.GroundSlam(c)));
            AddGeneric("Fire nova", (c, a) => R.StartCoroutine(Basic.FireNova(c, a)));
            AddGeneric("Volley", (c, a) => R.StartCoroutine(Basic.Volley(c)));
            AddGeneric("Whirlwind", (c, a) => R.StartCoroutine(Basic.Whirlwind(c)));
            AddGeneric("Execute", (c, a) => R.StartCoroutine(Basic.Execute(c)));
            AddGeneric("Self-destruct", (c, a) => R.StartCoroutine(Basic.SelfDestruct(c)));
            AddGeneric("Poison cloud", (c, a) => R.StartCoroutine(Basic.PoisonCloud(c)));
            // Registered with Add rather than AddGeneric, so it stays out of whatever group
            // AddGeneric builds. Grab and Throw, Ground Slam Waves, Launcher, Reflect Barrier,
            // Hover, Spectral Blades, Sword Rain and the three stage or form entries are the only
            // basic abilities that use Add.
            Add("Grab and Throw", (c, a) => R.StartCoroutine(Basic.GrabThrow(c)));
            Add("Ground Slam Waves", (c, a) => R.StartCoroutine(Basic.SlamWaves(c)));
            Add("Launcher (air combo)", (c, a) => R.StartCoroutine(Basic.Launcher(c)));
            AddGeneric("Fear", (c, a) => R.StartCoroutine(Basic.Fear(c, a)));
            AddGeneric("Freeze", (c, a) => R.StartCoroutine(Basic.Freeze(c, a)));
            AddGeneric("Mind control", (c, a) => R.StartCoroutine(Basic.MindControl(c)));
            AddGeneric("Push wave", (c, a) => R.StartCoroutine(Basic.PushWave(c)));
            AddGeneric("Shrink enemies", (c, a) => R.StartCoroutine(Basic.Shrink(c, a)));
            Add("Reflect Barrier", (c, a) => R.StartCoroutine(Basic.ReflectBarrier(c)));
            AddGeneric("Dash at enemy", (c, a) => R.StartCoroutine(Basic.DashAt(c)));
            AddGeneric("Leap", (c, a) => R.StartCoroutine(Basic.Leap(c)));
            AddGeneric("Retreat", (c, a) => R.StartCoroutine(Basic.Retreat(c)));
            Add("Hover", (c, a) => R.StartCoroutine(Basic.Hover(c)));
            AddGeneric("Spawn wall", (c, a) => R.StartCoroutine(Basic.SpawnWall(c)));
            AddGeneric("Summon units", (c, a) => R.StartCoroutine(Basic.SummonUnits(c)));
            Add("Spectral Blades", (c, a) => R.StartCoroutine(Basic.SpectralBlades(c)));
            Add("Sword Rain", (c, a) => R.StartCoroutine(Basic.SwordRain(c)));
            AddGeneric("Heal burst", (c, a) => R.StartCoroutine(Basic.HealBurst(c, a)));
            AddGeneric("Rage", (c, a) => R.StartCoroutine(Basic.Rage(c)));
            AddGeneric("Shield allies", (c, a) => R.StartCoroutine(Basic.ShieldAllies(c, a)));
            AddGeneric("War cry", (c, a) => R.StartCoroutine(Basic.WarCry(c, a)));
            AddGeneric("Go invisible", (c, a) => R.StartCoroutine(Basic.Invisible(c)));
            Add("Power Up (charge)", (c, a) => R.StartCoroutine(Basic.PowerUp(c)));
            // The only basic entry not wrapped in R.StartCoroutine. Basic.Ascend(c) is called
            // directly, so whatever it does finishes inside this delegate call.
            Add("Ascend (next stage)", (c, a) => Basic.Ascend(c));
            Add("Transformation (timed form)", (c, a) => R.StartCoroutine(Basic.TimedForm(c)));
        }

        // ------------------------------------------------------------------ cyberpunk

        private static void RegisterCyber()
        {
            // hacks
            Add("Short Circuit", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, MC_CyberKit.Cyan), Cyber.ShortCircuit));
            // Each hack passes the same three things to Cyber.Hack: the ability's own name from
            // a.Name, a colour run through MC_AnimeKit.Col with the context, and a method group
            // for the effect. Overheat uses an inline orange (1, 0.45, 0.1) instead of a named kit
            // colour.
            Add("Overheat", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, new Color(1f, 0.45f, 0.1f)), Cyber.Overheat));
            Add("Cyberware Malfunction", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, MC_CyberKit.Yellow), Cyber.Malfunction));
            Add("Reboot Optics", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, MC_CyberKit.Cyan), Cyber.RebootOptics));
            Add("Synapse Burnout", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, MC_CyberKit.Pink), Cyber.SynapseBurnout));
            Add("Cyberpsychosis", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, new Color(1f, 0.12f, 0.18f)), Cyber.Psychosis));
            // Suicide uses the same red (1, 0.12, 0.18) as Cyberpsychosis. Only the effect method
            // differs between the two.
            Add("Suicide", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, new Color(1f, 0.12f, 0.18f)), Cyber.Suicide));
            Add("System Reset", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, MC_CyberKit.Cyan), Cyber.SystemReset));
            Add("Contagion", (c, a) => Cyber.Hack(c, a.Name, MC_AnimeKit.Col(c, new Color(0.45f, 1f, 0.3f)), Cyber.Contagion));

            // Ping takes just the context and the name, with no colour or effect delegate, unlike
            // the hacks above it.
            Add("Ping", (c, a) => Cyber.Ping(c, a.Name));

            // cyberware
            Add("Berserk", (c, a) => Cyber.Go(c, a.Name, Cyber.Berserk));
            // Each cyberware entry calls Cyber.Go with the name and an effect method group. This
            // is the same shape as the hacks, but without a colour argument.
            Add("Kerenzikov", (c, a) => Cyber.Go(c, a.Name, Cyber.Kerenzikov));
            Add("Mantis Blades", (c, a) => Cyber.Go(c, a.Name, Cyber.Mantis));
            Add("Gorilla Arms", (c, a) => Cyber.Go(c, a.Name, Cyber.Gorilla));
            Add("Monowire", (c, a) => Cyber.Go(c, a.Name, Cyber.Monowire));
            Add("Projectile Launch System", (c, a) => Cyber.Go(c, a.Name, Cyber.Launcher));
            Add("Optical Camo", (c, a) => Cyber.Go(c, a.Name, Cyber.Camo));
            Add("Reinforced Tendons", (c, a) => Cyber.Go(c, a.Name, Cyber.Tendons));
            Add("Relic Glitch", (c, a) => Cyber.Go(c, a.Name, Cyber.Relic));
            // Both Sandevistan entries share one method. The bool selects the overclocked variant:
            // false here, true for "Sandevistan (Overclocked)".
            Add("Sandevistan", (c, a) => Cyber.Sandevistan(c, a.Name, false));
            Add("Sandevistan (Overclocked)", (c, a) => Cyber.Sandevistan(c, a.Name, true));
            Add("Time Skip Strike", (c, a) => Cyber.TimeSkip(c));

            // attacks
            Add("Cyberarm Launcher", (c, a) => Cyber.Strain(c, Cyber.ArmLauncher(c)));
            // C# evaluates the argument first. Cyber.SmartPistol(c) has therefore already run and
            // returned its value before Cyber.Strain receives it.
            Add("Smart Pistol", (c, a) => Cyber.Strain(c, Cyber.SmartPistol(c)));
            Add("Synaptic Accelerator", (c, a) => Cyber.Strain(c, Cyber.Synaptic(c)));
            // Immunosuppressant goes straight to Cyber.Immuno without passing through Strain,
            // unlike the three attacks above it.
            Add("Immunosuppressant", (c, a) => Cyber.Immuno(c));

            // force
            Add("Force Push", (c, a) => R.StartCoroutine(Cyber.ForcePush(c)));
            // The force abilities take only the context, and each returned enumerator is handed to
            // R.StartCoroutine.
            Add("Force Choke", (c, a) => R.StartCoroutine(Cyber.ForceChoke(c)));
            Add("Force Lightning", (c, a) => R.StartCoroutine(Cyber.ForceLightning(c)));
            Add("Lightsaber Throw", (c, a) => R.StartCoroutine(Cyber.SaberThrow(c)));
            Add("Infinite Mass Punch", (c, a) => R.StartCoroutine(Cyber.MassPunch(c)));
            Add("Phasing", (c, a) => R.StartCoroutine(Cyber.Phasing(c)));
            Add("Speed Tornado", (c, a) => R.StartCoroutine(Cyber.Tornado(c)));
        }


        // ------------------------------------------------------------------ DBZ

        private static void RegisterDragonBall()
        {
            // Every DragonBall entry ignores the AbAction except Saiyan Blood.
            Add("Big Bang Attack", (c, a) => R.StartCoroutine(DragonBall.BigBang(c)));
            Add("Destructo Disc", (c, a) => R.StartCoroutine(DragonBall.DestructoDisc(c)));
            Add("Ki Blast Barrage", (c, a) => R.StartCoroutine(DragonBall.KiBarrage(c)));

            // blasts
            Add("Light Grenade", (c, a) => R.StartCoroutine(DragonBall.LightGrenade(c)));
            // The blast entries take only the context, as the other coroutine entries do.
            Add("Hellzone Grenade", (c, a) => R.StartCoroutine(DragonBall.Hellzone(c)));
            Add("Spirit Bomb", (c, a) => R.StartCoroutine(DragonBall.SpiritBomb(c)));

            // mobility / melee / stretch / systems
            Add("Instant Transmission", (c, a) => R.StartCoroutine(DragonBall.InstantTransmission(c)));
            // The mobility, melee and system abilities are each started as a coroutine from their
            // DragonBall routine with the context alone.
            Add("Afterimage", (c, a) => R.StartCoroutine(DragonBall.Afterimage(c)));
            Add("Solar Flare", (c, a) => R.StartCoroutine(DragonBall.SolarFlare(c)));
            Add("Flying Nimbus", (c, a) => R.StartCoroutine(DragonBall.Nimbus(c)));
            Add("Dragon Fist", (c, a) => R.StartCoroutine(DragonBall.DragonFist(c)));
            Add("Meteor Combo", (c, a) => R.StartCoroutine(DragonBall.MeteorCombo(c)));
            Add("Power Pole Extend", (c, a) => R.StartCoroutine(DragonBall.PowerPole(c)));
            Add("Stretch Arm Grab", (c, a) => R.StartCoroutine(DragonBall.StretchGrab(c)));
            Add("Hakai", (c, a) => R.StartCoroutine(DragonBall.Hakai(c)));
            Add("Final Explosion", (c, a) => R.StartCoroutine(DragonBall.FinalExplosion(c)));
            Add("Eye Beams", (c, a) => R.StartCoroutine(DragonBall.EyeBeams(c)));
            Add("Instant Kamehameha", (c, a) => R.StartCoroutine(DragonBall.InstantKamehameha(c)));
            Add("Gamma Burst Flash", (c, a) => R.StartCoroutine(DragonBall.GammaBurst(c)));

            // transformations
            Add("Super Saiyan", (c, a) => R.StartCoroutine(DragonBall.SuperSaiyan(c)));
            // Each transformation tier has its own routine, and none of these registrations passes
            // a tier number.
            Add("Super Saiyan 2", (c, a) => R.StartCoroutine(DragonBall.SuperSaiyan2(c)));
            Add("Super Saiyan 3", (c, a) => R.StartCoroutine(DragonBall.SuperSaiyan3(c)));
            Add("Super Saiyan Blue", (c, a) => R.StartCoroutine(DragonBall.SuperSaiyanBlue(c)));
            Add("Ultra Ego", (c, a) => R.StartCoroutine(DragonBall.UltraEgo(c)));
            Add("Ultra Instinct", (c, a) => R.StartCoroutine(DragonBall.UltraInstinct(c)));
            Add("Kaioken", (c, a) => R.StartCoroutine(DragonBall.Kaioken(c)));
            Add("Majin Vegeta", (c, a) => R.StartCoroutine(DragonBall.MajinVegeta(c)));
            Add("Orange Piccolo", (c, a) => R.StartCoroutine(DragonBall.OrangePiccolo(c)));
            // Namekian Body is called directly instead of being started as a coroutine, so it
            // completes within this delegate call.
            Add("Namekian Body", (c, a) => DragonBall.NamekianBody(c));
            // Saiyan Blood is the one DragonBall entry that passes the AbAction through, and it is
            // also called directly instead of through R.StartCoroutine.
            Add("Saiyan Blood", (c, a) => DragonBall.SaiyanBlood(c, a));
            Add("Great Ape", (c, a) => R.StartCoroutine(DragonBall.GreatApe(c)));

            // Fusion and Multiform take only the context and are started like the other coroutine
            // entries.
            Add("Fusion", (c, a) => R.StartCoroutine(DragonBall.Fusion(c)));
            Add("Multiform", (c, a) => R.StartCoroutine(DragonBall.Multiform(c)));

            // The last four entries are also registered by RegisterDragonBall, each as a coroutine
            // built from the context alone.
            Add("Weighted Clothing Drop", (c, a) => R.StartCoroutine(DragonBall.WeightsOff(c)));
            Add("Consecutive Normal Punches", (c, a) => R.StartCoroutine(DragonBall.NormalPunches(c)));
            Add("Serious Table Flip", (c, a) => R.StartCoroutine(DragonBall.TableFlip(c)));
            Add("Ruler's Authority", (c, a) => R.StartCoroutine(DragonBall.RulersAuthority(c)));
        }
    }
}
