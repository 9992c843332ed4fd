/*
 * Registers fourteen ability entries in four category groups, along with their per-ability
 * options, wind-up families and wind-up colours, and routes a cast to the coroutine that plays it.
 * Run first checks that the action is one of Entries, then starts the matching coroutine on the
 * shared runner R, so each effect runs as a Unity coroutine that outlives the call. The coroutines
 * and helper wrappers live in the other parts of this partial class. They share one piece of
 * state, the bankai end-time table: TensaZangetsu writes it, the Getsuga moves read it through
 * InBankai, and Mugetsu removes the caster's entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Attack on Titan / Bleach / Naruto / Dragon Ball ability packs: the ODM cable moves and the Ackerman
// awakening in Attack on Titan; Bankai, the Getsuga family and Mugetsu in Bleach; the clone barrage,
// the Giant Rasengan and Nine-Tails Chakra Mode in Naruto; Final Shine, Final Impact and the Prince's
// Pride in Dragon Ball.
namespace GarneNo
{
    public static partial class MC_Kits4
    {
        /// <summary>
        /// Category strings handed to A as the second argument of each entry; they group the
        /// entries and are not used for dispatch.
        /// </summary>
        private const string AT = "Attack on Titan", BL = "Bleach", NA = "Naruto", DB = "Dragon Ball";
        /// <summary>
        /// These display names are also the keys: Run, WindFamily, WindColour and the options
        /// registry all switch on these exact strings, so renaming one means matching it in every
        /// one of those places.
        /// </summary>
        public const string NAckerman = "Ackerman Awakening", NSpin = "Levi Spin", NNape = "Nape Strike", NEvade = "ODM Evasion";
        public const string NTensa = "Bankai - Tensa Zangetsu", NBlack = "Getsuga Tensho - Black", NJujisho = "Getsuga Jujisho", NMugetsu = "Mugetsu";
        public const string NBarrage = "Uzumaki Barrage", NGiant = "Giant Rasengan", NKurama = "Nine-Tails Chakra Mode";
        public const string NShine = "Final Shine Attack", NImpact = "Final Impact", NPride = "Prince's Pride";

        /// <summary>
        /// Shared coroutine host; every ability coroutine in this class is started on it rather
        /// than on the caster.
        /// </summary>
        internal static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        // builds an entry through the shared anime constructor
        private static AbAction A(string name, string cat, AbAim aim, string desc,
            string amountLabel = null, float amount = 0f, string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        { return MC_AnimeKit.A(name, cat, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count); }

        // ---- options ----
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Keys are read back through MC_AbilityOptions.B with the same ability name. For
            // Tensa, t1 gates the flash-step loop and t2 gates recording the bankai end time,
            // which is the only thing that makes the Getsuga moves bigger.
            reg[NTensa] = new MC_AbilityOptions.Opt[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Flash-steps next to enemies", Default = true },
                new MC_AbilityOptions.Opt { Key = "t2", Label = "Getsuga moves turn black and bigger", Default = true } };
            // Gates both the drain debuff after Mugetsu and the removal of the caster's bankai
            // entry.
            reg[NMugetsu] = new MC_AbilityOptions.Opt[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Drained of power afterwards", Default = true } };
            // Read once at cast by LeviSpin; when off, units passed during the reel-in are not
            // cut.
            reg[NSpin] = new MC_AbilityOptions.Opt[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Cuts enemies on the way in", Default = true } };
            // Read by KuramaMode; with it off the mode is only the cloak and aura.
            reg[NKurama] = new MC_AbilityOptions.Opt[] {
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Chakra arm grabs far enemies", Default = true } };
        }

        // ---- dispatch ----
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Returns false when the action is not one of this pack's Entries, as found by
            // Array.IndexOf, so a null context, a null action or another pack's action is not
            // claimed here.
            if (c == null || ReferenceEquals(a, null) || Array.IndexOf(Entries, a) < 0) return false;
            // A dead caster still counts as handled: true is returned without starting anything.
            if (!MC_PFx.Alive(c.data)) return true;
            switch (a.Name)
            {
                case NAckerman: R.StartCoroutine(Ackerman(c)); break;
                case NSpin: R.StartCoroutine(LeviSpin(c)); break;
                case NNape: R.StartCoroutine(NapeStrike(c)); break;
                case NEvade: R.StartCoroutine(Evasion(c)); break;
                case NTensa: R.StartCoroutine(TensaZangetsu(c)); break;
                case NBlack: R.StartCoroutine(BlackGetsuga(c)); break;
                case NJujisho: R.StartCoroutine(Jujisho(c)); break;
                case NMugetsu: R.StartCoroutine(Mugetsu(c)); break;
                case NBarrage: R.StartCoroutine(UzumakiBarrage(c)); break;
                case NGiant: R.StartCoroutine(GiantRasengan(c)); break;
                case NKurama: R.StartCoroutine(KuramaMode(c)); break;
                case NShine: R.StartCoroutine(FinalShine(c)); break;
                case NImpact: R.StartCoroutine(FinalImpact(c)); break;
                case NPride: R.StartCoroutine(Pride(c)); break;
            }
            // True means the action was claimed, whether or not a coroutine was started.
            return true;
        }

        /// <summary>
        /// Side hook that ignores this pack's own entries and reacts only to an ability named "Sage
        /// Mode", adding an aura effect; exceptions from starting it are caught and logged instead
        /// of reaching the caller.
        /// </summary>
        public static void Note(MC_AbilityCtx c, AbAction a)
        {
            if (c == null || ReferenceEquals(a, null) || c.data == null) return;
            try
            {
                // The charge time from Charge(c, 1f) is passed to the aura, and the duration is
                // floored at 1 second.
                if (a.Name == "Sage Mode") R.StartCoroutine(MC_Kits4Fx.SageAura(c.data, MC_AnimeKit.Charge(c, 1f), Mathf.Max(1f, c.duration)));
            }
            catch (Exception e) { MC_Log.Info("UC++ : kits4 note: " + e.Message); }
        }

        /// <summary>
        /// Maps each of the fourteen names to a wind-up family; any other name gives null.
        /// </summary>
        public static MC_WindUps.Family? WindFamily(string name)
        {
            switch (name)
            {
                case NSpin: case NNape: case NEvade: case NAckerman: return MC_WindUps.Family.Tech;
                case NTensa: case NBlack: case NJujisho: case NMugetsu: return MC_WindUps.Family.Breathing;
                case NKurama: case NBarrage: case NGiant: return MC_WindUps.Family.Chakra;
                case NShine: case NPride: case NImpact: return MC_WindUps.Family.Ki;
                default: return null;
            }
        }

        /// <summary>
        /// Writes colour and returns true for this pack's names; for any other name colour is left
        /// untouched and false is returned. Unlike WindFamily, the chakra group splits here: Kurama
        /// gets gold while the barrage and the Giant Rasengan share the Rasengan blue.
        /// </summary>
        public static bool WindColour(string name, ref Color colour)
        {
            switch (name)
            {
                case NSpin: case NNape: case NEvade: case NAckerman: colour = Steel; return true;
                case NTensa: case NBlack: case NJujisho: case NMugetsu: colour = GetsugaRed; return true;
                case NBarrage: case NGiant: colour = RasenBlue; return true;
                case NKurama: colour = KuramaGold; return true;
                case NShine: colour = ShineGreen; return true;
                case NImpact: colour = ImpactGold; return true;
                case NPride: colour = PrinceViolet; return true;
                default: return false;
            }
        }

        // ---- entries ----
        public static readonly AbAction[] Entries = {
            A(NAckerman, AT, AbAim.Self, "Battle start: the Ackerman power wakes in a flash behind its eyes. It moves and swings faster for the whole battle, and sidesteps blows more often.",
                "Attack speed %", 25f, "Dodge chance %", 20f, "Lasts (s)", 600f, null, 0),
            A(NSpin, AT, AbAim.Target, "Fires both ODM cables into the target and reels in spinning like a drill: a whirl of blades that cuts everything on the way, carves the target over and over, then kicks off it.",
                "Damage per cut", 45f, "Range (m)", 26f, null, 0f, "Cuts on the target", 6),
            A(NNape, AT, AbAim.Target, "Hooks in above the target, swings up and over it and drops on the back of its neck in one spinning cut. The bigger the target is than itself, the deeper the cut.",
                "Damage", 170f, "Range (m)", 26f, null, 0f, "Extra damage vs bigger units %", 100),
            A(NEvade, AT, AbAim.Self, "A cable shoots out to the side and the gas fires: it zips out of harm in a cloud of steam and can't be touched for a moment.",
                null, 0f, "Distance (m)", 7f, "Untouchable for (s)", 0.6f, null, 0),
            A(NTensa, BL, AbAim.Self, "\"BANKAI!\" A pillar of black and red reiatsu, and it stands in the black coat of Tensa Zangetsu: far faster, flash-stepping next to enemies in a blur of afterimages, and every Getsuga it throws turns black, bigger and stronger while it lasts.",
                "Speed %", 80f, "Release blast radius (m)", 5f, "Lasts (s)", 30f, null, 0),
            A(NBlack, BL, AbAim.Target, "A huge black crescent with a blood-red edge tears down the field, cutting everything in its path and scarring the ground. Twice the size in Bankai.",
                "Damage", 210f, "Length (m)", 22f, null, 0f, null, 0),
            A(NJujisho, BL, AbAim.Target, "Two Getsuga at once in a cross: the X flies at the target and bursts open where it hits.",
                "Damage", 170f, "Length (m)", 18f, null, 0f, "Burst radius (m)", 3),
            A(NMugetsu, BL, AbAim.Target, "The Final Getsuga Tensho: its hair grows long, it becomes the Getsuga itself, and a wall of black swallows everything ahead. Afterwards it is drained of power for a while (option).",
                "Damage", 900f, "Reach (m)", 20f, "Drained for (s)", 15f, null, 0),
            A(NBarrage, NA, AbAim.Target, "Clones pop out of the smoke round the target: \"U! ZU! MA! KI!\", kicking it up into the air, then it drops a heel on it from above: \"NARUTO UZUMAKI BARRAGE!\"",
                "Damage per kick", 30f, "Range (m)", 14f, null, 0f, "Clones", 4),
            A(NGiant, NA, AbAim.Target, "A clone helps it shape a Rasengan as big as itself; it rushes the target and grinds it into the ground: a crater and a blast that hurls everyone near away.",
                "Damage", 280f, "Blast radius (m)", 4.5f, null, 0f, null, 0),
            A(NKurama, NA, AbAim.Self, "Nine-Tails Chakra Mode: a golden flame cloak with black seals. Faster, tougher and healing, and a chakra arm shoots out to grab enemies far away and drag them in.",
                "Power %", 60f, "Arm reach (m)", 14f, "Lasts (s)", 20f, null, 0),
            A(NShine, DB, AbAim.Target, "A ball of green ki charges in one palm and is fired as a thick green beam (it can clash with other beams).",
                "Damage", 280f, "Beam length (m)", 26f, "Beam time (s)", 1.3f, null, 0),
            A(NImpact, DB, AbAim.Target, "Rushes in and slams a palm into the target: a point-blank golden beam that blasts it far away along with everyone behind it (it can clash with other beams).",
                "Damage", 240f, "Beam length (m)", 18f, "Beam time (s)", 0.8f, null, 0),
            A(NPride, DB, AbAim.Self, "\"I am the prince of all Saiyans!\" Its pride flares: a roaring purple-gold aura, a burst of healing, and it hits much harder for a while. It refuses to back down: it shrugs off part of every hit while it lasts.",
                "Power %", 50f, "Heal % of max health", 15f, "Lasts (s)", 15f, null, 0),
        };

        // ---- colours ----
        internal static readonly Color Steel = new Color(0.82f, 0.9f, 1f), GetsugaRed = new Color(0.95f, 0.08f, 0.12f);
        /// <summary>
        /// Fill colour for the Getsuga crescents, the Mugetsu pillars and dome, and half of the
        /// Tensa charge streaks.
        /// </summary>
        internal static readonly Color GetsugaBlack = new Color(0.05f, 0.015f, 0.03f, 0.95f);
        internal static readonly Color RasenBlue = new Color(0.45f, 0.78f, 1f), KuramaGold = new Color(1f, 0.72f, 0.15f);
        /// <summary>
        /// NarutoOrange is never a WindColour result; it is only the base colour for the barrage,
        /// passed through Col like the others.
        /// </summary>
        internal static readonly Color NarutoOrange = new Color(1f, 0.55f, 0.12f), ShineGreen = new Color(0.35f, 1f, 0.4f);
        internal static readonly Color ImpactGold = new Color(1f, 0.88f, 0.35f), PrinceViolet = new Color(0.62f, 0.32f, 1f);
        /// <summary>
        /// Grey for every ODM rope, used as-is and not passed through Col.
        /// </summary>
        private static readonly Color Cable = new Color(0.75f, 0.78f, 0.82f);
        /// <summary>
        /// Semi-transparent orange for the clone ghosts.
        /// </summary>
        private static readonly Color CloneTint = new Color(1f, 0.62f, 0.25f, 0.75f);

        // Bankai end times per unit, cleared when a battle resets
        private static readonly Dictionary<DataHandler, float> bankai = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// True only while the current time is before the stored end. Entries are not removed when
        /// they expire, so a stale entry simply reads false. Example: a Bankai cast at Time.time
        /// 100 lasting 30 s stores 130, so this is true at 129.9 and false at 130.
        /// </summary>
        internal static bool InBankai(DataHandler d) { float t; return d != null && bankai.TryGetValue(d, out t) && Time.time < t; }
    }
}
