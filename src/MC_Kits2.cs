/*
 * Builds the sixteen ability entries and runs them. Run accepts only an action found in Entries,
 * does nothing more for a dead caster, and dispatches by name. The two stance abilities are set up
 * at once; the rest run as coroutines started on the shared runner R. Many coroutines follow the
 * same order: pick a target, root the caster and wait out a windup from W, check that the caster
 * (and often the target) is still alive, aim again, then play effects and deal damage through Hurt
 * or Smash. Note, Temper, WindFamily and WindColour answer name lookups for the balance meter and
 * windup visuals. Options registers toggles that the abilities read back through
 * MC_AbilityOptions.B.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS.AI.Components;
using UnityEngine;
using GarneNo;

namespace GarneNo
{
    /// <summary>
    /// Full kits for My Hero Academia (Half-Cold Half-Hot, Ice Slide, Hell Spider, Muscle Form,
    /// Texas/Carolina/Oklahoma Smash), One Piece (Onigiri, Lion Song, 108 Pound Phoenix, Asura)
    /// and Naruto (Mangekyo Sharingan, Tsukuyomi, Crow Clone, Great Fireball, Totsuka Blade).
    /// </summary>
    public static class MC_Kits2
    {
        /// <summary>
        /// Category strings passed as the second argument of each entry in Entries; every entry
        /// uses one of these three.
        /// </summary>
        private const string HA = "My Hero Academia", OP = "One Piece", NA = "Naruto";

        /// <summary>
        /// These names are the display names in Entries, the cases Run switches on, the keys used
        /// by Options and MC_AbilityOptions.B, and cases in Temper, WindFamily and WindColour, so
        /// changing one string changes all of those lookups together.
        /// </summary>
        public const string NHalf = "Half-Cold Half-Hot", NSlide = "Ice Slide", NSpider = "Hell Spider", NMuscle = "Muscle Form";
        public const string NTexas = "Texas Smash", NCarolina = "Carolina Smash", NOklahoma = "Oklahoma Smash";
        public const string NOnigiri = "Onigiri", NLion = "Lion Song", NPhoenix = "108 Pound Phoenix", NAsura = "Asura - Nine Swords";
        public const string NSharingan = "Mangekyo Sharingan", NTsukuyomi = "Tsukuyomi", NCrow = "Crow Clone",
                            NFireball = "Fire Style - Great Fireball", NTotsuka = "Totsuka Blade";

        /// <summary>
        /// The runner that starts every coroutine here. It is read from MC_AbilityKit.Runner on
        /// each use, so it must be set before Run starts a coroutine ability, or StartCoroutine is
        /// called on null.
        /// </summary>
        internal static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// Builds one entry by forwarding to MC_AnimeKit.A. Each stat is a label plus a value; the
        /// entries below pass null and 0 for slots they leave empty. This overload sits beside the
        /// A(Color, float) helper further down, and the argument types decide which one is called.
        /// </summary>
        private static AbAction A(string name, string cat, AbAim aim, string desc, string amountLabel = null, float amount = 0, string radiusLabel = null, float radius = 0, string durationLabel = null, float duration = 0, string countLabel = null, int count = 0)
            => MC_AnimeKit.A(name, cat, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);

        /// <summary>
        /// The labels describe how the coroutines below read c.amount, c.radius, c.duration and
        /// c.count. For example, Totsuka's count of 30 is the health percent below which it seals,
        /// and Half-Cold Half-Hot's 20 becomes a 0.2 reduction. Run looks actions up in this array
        /// with Array.IndexOf, so an AbAction not found here is refused.
        /// </summary>
        public static readonly AbAction[] Entries = {
            A(NHalf, HA, AbAim.Self,
                "Battle start: its right side breathes frost and its left side burns. Every ice move chills it and every fire move heats it (a meter shows the balance). Swinging between the two keeps it Balanced: faster and tougher. Leaning too far one way frosts it over or overheats it and slows it down. Enemies who stay close are chilled on its right and singed on its left.",
                "Balanced: damage reduction %", 20, "Touch reach (m)", 1.6f, "Lasts (s)", 600),
            A(NSlide, HA, AbAim.EnemyPoint, "Stamps a ramp of ice that races ahead and rides it up and over the field to the target; everyone on the path is frozen, and it lands in a burst of frost.", "Damage", 50, "Length (m)", 18, "Frozen for (s)", 2),
            A(NSpider, HA, AbAim.EnemyPoint, "Flashfire Fist: thin threads of flame shoot from its fingertips and rake down through everything ahead, cutting and burning.", "Damage per thread", 35, "Reach (m)", 12, "Burn time (s)", 3, "Threads", 5),
            A(NMuscle, HA, AbAim.Self, "\"I AM HERE!\" It swells into its hero form: bigger, a golden glow, steam venting off its muscles, faster and far tougher, and allies nearby take heart. When the form runs out, or its health falls too low, it deflates in a gust of steam into its thin true form and coughs blood (option).", "Attack speed %", 40, "Allies inspired within (m)", 8, "Lasts (s)", 120),
            A(NTexas, HA, AbAim.EnemyPoint, "A lightning-fast jab: a narrow tunnel of wind pressure screams down the field and blasts through everything on its line.", "Damage", 130, "Length (m)", 22, null, 0, null, 0),
            A(NCarolina, HA, AbAim.EnemyPoint, "Leaps at the target with its arms crossed and chops them apart: an X of wind pressure that cuts and hurls everything round the target.", "Damage", 180, "Blast radius (m)", 3.5f, null, 0, null, 0),
            A(NOklahoma, HA, AbAim.Self, "Spins its whole body in a heartbeat: a tornado of wind bursts out round it and hurls every enemy around away.", "Damage", 90, "Radius (m)", 5, null, 0, null, 0),
            A(NOnigiri, OP, AbAim.EnemyPoint, "Three-sword style: crosses all three blades and dashes clean through the target; a heartbeat later the cuts open in green arcs on everyone it passed.", "Damage", 150, "Range (m)", 14, null, 0, null, 0),
            A(NLion, OP, AbAim.EnemyPoint, "One-sword iai: it is suddenly past the target, blade already back in the sheath. The guard clicks home, then the cut opens.", "Damage", 230, "Range (m)", 10, null, 0, null, 0),
            A(NPhoenix, OP, AbAim.EnemyPoint, "Spins all three swords and hurls a storm of flying air blades that rip a lane across the field.", "Damage per blade", 70, "Length (m)", 22, null, 0, "Blades", 3),
            A(NAsura, OP, AbAim.EnemyPoint, "Its spirit splits into three faces and six arms holding nine swords; it crosses the field in one dash that cuts every enemy near the line nine times over.", "Damage", 330, "Reach (m)", 12, null, 0, null, 0),
            A(NSharingan, NA, AbAim.Self, "Battle start: the pinwheel of the Mangekyo turns in its eyes. It moves and strikes faster, and its other techniques come back sooner.", "Cooldowns faster %", 30, null, 0, "Lasts (s)", 600),
            A(NTsukuyomi, NA, AbAim.EnemyPoint, "Locks eyes with the target and the world turns red and black: it hangs frozen inside the illusion, tormented for what feels like days, then staggers out.", "Damage per second", 45, "Range (m)", 25, "Trapped for (s)", 4),
            A(NCrow, NA, AbAim.Self, "It was a clone: the body bursts into a flock of crows and it reappears behind the nearest enemy. The crows mob enemies nearby, pecking and blinding them (slower attacks).", "Damage per crow", 12, "Radius (m)", 7, "Blinded for (s)", 3, "Crows", 14),
            A(NFireball, NA, AbAim.EnemyPoint, "Hand seals, a deep breath, then a huge rolling fireball that bursts into a sea of flame.", "Damage", 140, "Blast radius (m)", 3.5f, "Burn time (s)", 3, null, 0),
            A(NTotsuka, NA, AbAim.EnemyPoint, "Its Susanoo rises and thrusts the Sword of Totsuka, a blade of liquid light: whatever it pierces is drawn into the gourd and sealed in an endless dream. A target left below the seal line is sealed away for good.", "Damage", 420, "Range (m)", 14, null, 0, "Seals below health %", 30),
        };

        /// <summary>
        /// Series colours. Most abilities pass them through Col together with the context.
        /// HalfColdHalfHot, the crow-clone eye glow and WindColour use them as they are.
        /// </summary>
        internal static readonly Color IceBlue = new Color(0.65f, 0.9f, 1f);
        internal static readonly Color FireOrange = new Color(1f, 0.42f, 0.08f);
        internal static readonly Color ZoroGreen = new Color(0.3f, 1f, 0.45f);
        internal static readonly Color SharinganRed = new Color(0.9f, 0.05f, 0.08f);
        internal static readonly Color MightGold = new Color(1f, 0.82f, 0.25f);
        /// <summary>
        /// A translucent white used for the air-pressure streaks, blasts and shockwaves of the
        /// smash moves.
        /// </summary>
        internal static readonly Color Wind = new Color(0.92f, 0.97f, 1f, 0.85f);

        /// <summary>
        /// Registers per-ability toggles under the ability name; abilities read each one back with
        /// MC_AbilityOptions.B(c, name, key). Assigning by index replaces any set registered
        /// earlier under the same name, so calling this twice does no harm.
        /// </summary>
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // t1 becomes h.slows and t2 becomes h.touch in HalfColdHalfHot.
            reg[NHalf] = new[] { new MC_AbilityOptions.Opt { Key = "t1", Label = "Leaning too far frosts or overheats it (slower)", Default = true },
                                 new MC_AbilityOptions.Opt { Key = "t2", Label = "Chills and singes enemies close by", Default = true } };
            reg[NMuscle] = new[] { new MC_AbilityOptions.Opt { Key = "t1", Label = "Deflates into its true form when it ends", Default = true },
                                   new MC_AbilityOptions.Opt { Key = "o1", Label = "Ends early below health %", Default = 20f, Tip = "0 = only when the time runs out." },
                                   new MC_AbilityOptions.Opt { Key = "t2", Label = "Grows bigger", Default = true } };
            // Read in CrowClone: when it is off, or no enemy is near, the clone steps 4 m straight
            // back instead of going behind an enemy.
            reg[NCrow] = new[] { new MC_AbilityOptions.Opt { Key = "t1", Label = "Reappears behind the nearest enemy", Default = true } };
            // Read in Totsuka: when it is off, seal is always false, so the target is pierced and
            // hurt but never pulled, shrunk or killed outright.
            reg[NTotsuka] = new[] { new MC_AbilityOptions.Opt { Key = "t1", Label = "Weakened targets are sealed away", Default = true } };
        }

        /// <summary>
        /// Returns false only for a null context, a null action or an action not in Entries,
        /// meaning this kit does not handle it. A recognised action with a dead caster still
        /// returns true and is used up without effect.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (c == null || a == null || Array.IndexOf(Entries, a) < 0) return false;
            if (!MC_PFx.Alive(c.data)) return true;
            // Coroutine abilities are started on R rather than run here, so Run returns at once
            // and the ability plays out over later frames. HalfColdHalfHot and MuscleForm finish
            // their setup before Run returns.
            switch (a.Name)
            {
                case NHalf: HalfColdHalfHot(c); break;
                case NSlide: R.StartCoroutine(IceSlide(c)); break;
                case NSpider: R.StartCoroutine(HellSpider(c)); break;
                case NMuscle: MuscleForm(c); break;
                case NTexas: R.StartCoroutine(Texas(c)); break;
                case NCarolina: R.StartCoroutine(Carolina(c)); break;
                case NOklahoma: R.StartCoroutine(Oklahoma(c)); break;
                case NOnigiri: R.StartCoroutine(Onigiri(c)); break;
                case NLion: R.StartCoroutine(LionSong(c)); break;
                case NPhoenix: R.StartCoroutine(Phoenix(c)); break;
                case NAsura: R.StartCoroutine(Asura(c)); break;
                case NSharingan: R.StartCoroutine(Sharingan(c)); break;
                case NTsukuyomi: R.StartCoroutine(Tsukuyomi(c)); break;
                case NCrow: R.StartCoroutine(CrowClone(c)); break;
                case NFireball: R.StartCoroutine(GreatFireball(c)); break;
                case NTotsuka: R.StartCoroutine(Totsuka(c)); break;
            }
            return true;
        }

        // Nudges the Half-Cold Half-Hot meter after a use.
        public static void Note(MC_AbilityCtx c, AbAction a)
        {
            // Needs the unit's data; without it the call is ignored.
            if (c == null || a == null || c.data == null) return;
            // Any exception is logged and swallowed, so a meter failure never reaches the caller.
            try
            {
                MC_HalfHalf h = MC_HalfHalf.Of(c.data);
                // A unit without a meter is skipped.
                if (h != null)
                {
                    // Using Ice Slide passes -1 to Tip and Hell Spider passes +1; a name that
                    // Temper maps to 0 leaves the meter alone.
                    int t = Temper(a.Name);
                    if (t != 0) h.Tip(t);
                }
            }
            catch (Exception e) { MC_Log.Info("UC++ : kits2 note: " + e.Message); }
        }

        // Which side of Half-Cold Half-Hot a move leans toward: -1 = cold (ice), 1 = hot (fire), 0 = neither.
        internal static int Temper(string name)
        {
            // Names not declared in this class are matched as plain strings, so they must spell
            // the other abilities' names exactly or those moves stop tipping the meter.
            switch (name)
            {
                case "Ice Wall": case "Heaven-Piercing Ice Wall": case NSlide: case "Freeze": case "Ice Age": return -1;
                case "Jet Burn": case "Hellflame": case "Cremation": case "Prominence Burn": case NSpider: return 1;
                default: return 0;
            }
        }

        // The windup family for one of these techniques, or null if it isn't one of ours.
        public static MC_WindUps.Family? WindFamily(string name)
        {
            // The ice/fire group and the blade group both map to Breathing; only their trailing
            // comments tell them apart. Any name not listed, including the two stance abilities
            // NHalf and NMuscle, gets null.
            switch (name)
            {
                case NSlide: case "Hellflame": case NSpider: case "Ice Wall": case "Heaven-Piercing Ice Wall": case "Flashfreeze Heatwave":
                    return MC_WindUps.Family.Breathing;                                                         // breathe ice/fire
                case NLion: case NOnigiri: case NPhoenix: case NAsura: case "Three-Sword Tornado":
                    return MC_WindUps.Family.Breathing;                                                         // blade hits
                case NTexas: case NCarolina: case NOklahoma:
                    return MC_WindUps.Family.Heavy;                                                             // smash
                case NTsukuyomi: case NCrow: case NFireball: case NTotsuka: case NSharingan:
                    return MC_WindUps.Family.Chakra;                                                            // ninja techniques
            }
            return null;
        }

        // A per-move tint for the windup cloud / particles, or false to keep the one from the spec.
        public static bool WindColour(string name, ref Color colour)
        {
            // Overwrites colour and returns true for a listed name. For any other name, colour is
            // left as passed in and false is returned. There is no context here, so the raw series
            // colours are used without Col. Flashfreeze Heatwave gets its own fixed mix instead of
            // a series colour.
            switch (name)
            {
                case NSlide: case "Ice Wall": case "Heaven-Piercing Ice Wall": colour = IceBlue; return true;
                case "Hellflame": case NSpider: colour = FireOrange; return true;
                case "Flashfreeze Heatwave": colour = new Color(0.85f, 0.75f, 0.9f); return true;
                case NLion: case NOnigiri: case NPhoenix: case NAsura: case "Three-Sword Tornado": colour = ZoroGreen; return true;
                case NTsukuyomi: case NTotsuka: case NSharingan: case NCrow: colour = SharinganRed; return true;
                case NFireball: colour = FireOrange; return true;
            }
            return false;
        }

        // ---------- helpers ----------

        internal static Color Col(MC_AbilityCtx c, Color series) { return MC_AnimeKit.Col(c, series); }
        /// <summary>
        /// Every liveness check below goes through here or directly through MC_PFx.Alive; both ask
        /// the same thing.
        /// </summary>
        internal static bool Alive(DataHandler d) { return MC_PFx.Alive(d); }
        /// <summary>
        /// May return null. Several coroutines call it twice, once before the windup and again
        /// after it, so they aim at whoever is in range when the move fires.
        /// </summary>
        internal static DataHandler T(MC_AbilityCtx c, float range) { return MC_AnimeKit.Target(c, range); }
        internal static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) { return MC_AnimeKit.Foes(c, at, r); }
        internal static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0) { MC_AnimeKit.Hurt(c, d, dmg, push, up); }
        /// <summary>
        /// The windup time MC_AnimeKit.Charge gives for a base length in seconds. Callers treat a
        /// result of 0 or less as no windup and skip the root and the wait.
        /// </summary>
        internal static float W(MC_AbilityCtx c, float seconds) { return MC_AnimeKit.Charge(c, seconds); }
        /// <summary>
        /// Projects onto the ground plane and normalizes. Anything with squared length under 1e-4
        /// returns Vector3.forward instead of a zero or NaN vector; for example, Fl((0,5,0)) for a
        /// target straight overhead gives (0,0,1).
        /// </summary>
        internal static Vector3 Fl(Vector3 v) { v.y = 0; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// The right-hand perpendicular on the ground: for dir (0,0,1), Cross(up, forward) is
        /// (1,0,0).
        /// </summary>
        internal static Vector3 Side(Vector3 dir) { return Vector3.Cross(Vector3.up, Fl(dir)).normalized; }
        /// <summary>
        /// Polls Time.time once per frame until the end time. When seconds is 0 or less the loop
        /// body never runs.
        /// </summary>
        internal static IEnumerator Wait(float seconds) { float end = Time.time + seconds; while (Time.time < end) yield return null; }
        /// <summary>
        /// Without a head bone, uses a point 0.6 m above the main rig.
        /// </summary>
        internal static Vector3 Head(DataHandler d) { return d.head != null ? d.head.position : d.mainRig.position + Vector3.up * 0.6f; }
        internal static Vector3 HandPos(MC_AbilityCtx c, bool right = true)
        {
            Transform h = right ? c.data.rightHand : c.data.leftHand;
            // Without the chosen hand bone, falls back to a point a little above the body and 0.6
            // m in front.
            return h != null ? h.position : c.Pos + Vector3.up * 0.25f + c.Forward * 0.6f;
        }
        internal static float Scale(DataHandler d)
        {
            // The unit's world height scale clamped to 0.5–4, or 1 when there is no data or unit.
            // A unit scaled 6 gives 4, one scaled 0.2 gives 0.5. The coroutines multiply hit
            // widths and effect offsets by this.
            return d != null && d.unit != null ? Mathf.Clamp(d.unit.transform.lossyScale.y, 0.5f, 4f) : 1f;
        }
        /// <summary>
        /// Returns the same colour with a new alpha; used for the fading lines and ghost tints.
        /// </summary>
        internal static Color A(Color c, float alpha) { return new Color(c.r, c.g, c.b, alpha); }

        internal static List<DataHandler> OnLine(MC_AbilityCtx c, Vector3 a, Vector3 b, float width)
        {
            List<DataHandler> hit = new List<DataHandler>();
            Vector3 mid = (a + b) * 0.5f;
            // The broad-phase circle sits on the midpoint with radius half the length plus width
            // plus 1, so every point within width of the segment lies inside it. For a=(0,0,0),
            // b=(10,0,0) and width 1.4, the query covers 7.4 m around (5,0,0), and the farthest
            // qualifying point is 6.4 m away.
            foreach (DataHandler d in Foes(c, mid, (b - a).magnitude * 0.5f + width + 1f))
                if (MC_AnimeKit.SegDist(d.mainRig.position, a, b) <= width) hit.Add(d);
            return hit;
        }
        internal static List<DataHandler> InCone(MC_AbilityCtx c, Vector3 origin, Vector3 dir, float reach, float angleDeg)
        {
            List<DataHandler> hit = new List<DataHandler>();
            dir = Fl(dir);
            foreach (DataHandler d in Foes(c, origin, reach))
            {
                Vector3 to = d.mainRig.position - origin;
                // Compares flat directions, so height does not matter. A half-angle of angleDeg/2
                // is allowed: 60 accepts up to 30° either side. Anything closer than 2 m is kept
                // at any angle.
                if (Vector3.Angle(Fl(to), dir) <= angleDeg * 0.5f || to.magnitude < 2f) hit.Add(d);
            }
            return hit;
        }

        // Moves the unit along a path over the given time, kept upright the whole way.
        internal static IEnumerator Carry(DataHandler d, Func<float, Vector3> path, float seconds)
        {
            // The path is in absolute positions. Each frame the unit moves by the gap between
            // path(p) and where its rig is, and SafeOffset may shorten that step.
            float t0 = Time.time;
            // Upright is held 0.3 s past the move so the landing does not tip it.
            MC_StayUpright.For(d, seconds + 0.3f);
            // Stops on time or on death. The last frame before time runs out sets where it ends,
            // which can fall a little short of path(1).
            while (Time.time < t0 + seconds && Alive(d))
            {
                float p = Mathf.Clamp01((Time.time - t0) / seconds);
                Vector3 want = path(p) - d.mainRig.position;
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, want));
                yield return null;
            }
        }
        // A melee hit: turns toward a close target, hurts it, an impact and a camera punch
        // see it, and a hard enough hit freezes the frame.
        internal static void Smash(MC_AbilityCtx c, DataHandler t, float dmg, Vector3 push, float up, Color col,
                                   MC_Redo.ImpactStyle style, float size)
        {
            // A dead target is ignored entirely, with no effects.
            if (!Alive(t)) return;
            Vector3 at = t.mainRig.position;
            // Turns toward the target only when it is within 4 m.
            if ((at - c.Pos).magnitude < 4f) MC_GameSwing.Toward(c.data, t, 0.25f);
            Hurt(c, t, dmg, push, up);
            MC_Redo.Impact(at, col, size, style);
            // The punch grows with size: size 1.6 gives 0.15 + 0.064 = 0.214.
            MC_CamShake.PunchToward(at, 0.15f + size * 0.04f, 0.25f);
            // Only hits of 150 or more freeze the frame, with strength dmg/250 clamped to 0.5–1.3.
            // A hit of 180 gives 0.72; 420 gives 1.68, clamped to 1.3.
            if (dmg >= 150f) MC_HeroFx.ImpactFrame(at, col, Mathf.Clamp(dmg / 250f, 0.5f, 1.3f));
        }

        // ---------- My Hero Academia ----------

        private static void MuscleForm(MC_AbilityCtx c)
        {
            // Lasts at least 3 s whatever the duration slot says.
            float time = Mathf.Max(3f, c.duration);
            Color gold = Col(c, MightGold);
            MC_MuscleForm m = c.data.unit.GetComponent<MC_MuscleForm>();
            // Recasting while a form is active, meaning the component exists and is not deflated,
            // only pushes its end time to the later of the two and returns. The transformation is
            // never restarted mid-form.
            if (m != null && !m.deflated) { m.until = Mathf.Max(m.until, Time.time + time); return; }
            // A deflated component is reused; only a missing one is added before Begin.
            if (m == null) m = c.data.unit.gameObject.AddComponent<MC_MuscleForm>();
            m.Begin(c, gold, time);
        }

        // Texas Smash: a long fast jab - the target is picked straight away, the hero holds
        // for a heartbeat and then fires one long tunnel of round wind pressure out to full
        // range. Everything on the line is hit, every one of a crowd, not just the first.
        private static IEnumerator Texas(MC_AbilityCtx c)
        {
            Color gold = Col(c, MightGold);
            // The lane length comes from the radius slot, clamped to 6–50 m (22 in the entry).
            float len = Mathf.Clamp(c.radius, 6f, 50f);
            DataHandler t = T(c, len + 5f);
            float hold = W(c, 0.15f);
            // The root lasts 0.1 s past the hold, so the caster is still planted when the blast
            // leaves.
            if (hold > 0) { MC_AnimeKit.Root(c, hold + 0.1f);
                MC_Redo.Gather(c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform, gold, 0.9f, hold);
                yield return Wait(hold); }
            if (!Alive(c.data)) yield break;
            // Picks again after the hold, so a target that moved or died in the meantime is
            // replaced.
            t = T(c, len + 5f);
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            // Turns toward a target only when it is within 3 m.
            if (t != null && (t.mainRig.position - c.Pos).magnitude < 3f) MC_GameSwing.Toward(c.data, t, 0.25f);
            MC_HeroFx.Say(c.data, "TEXAS SMASH!", gold, 1f, 1.2f);
            Vector3 from = HandPos(c) + dir * 0.4f;
            Vector3 end = from + dir * len;
            // Chooses between cel-shaded air rings and plain ring pieces for the rings below.
            bool cel = MC_FxStyle.IsCel(MC_FxStyle.Family.GoldenWillAllMight);
            // the push of a held palm through the air: a line of round rings down the lane
            MC_Redo.Impact(from, gold, 1.2f, MC_Redo.ImpactStyle.Blunt);
            MC_Vfx.HitStop(0.05f);
            // Nine rings with f stepping 0, 1/8 … 1. They sit along the first 92% of the lane and
            // widen from 0.5 to 1.3: ring 4 has f = 0.5, sits 46% down the lane and has radius
            // 0.9. Plain rings alternate spin direction.
            for (int i = 0; i < 9; i++)
            {
                float f = i / 8f;
                Vector3 at = Vector3.Lerp(from, end, f * 0.92f);
                float r = Mathf.Lerp(0.5f, 1.3f, f);
                if (cel) MC_CelKit.AirRing(at, dir, Color.Lerp(Color.white, gold, f * 0.5f), r, 0.25f + f * 0.2f,
                    MC_FxStyle.Ramp.ChromeFocus);
                else { var ring = MC_FxRework.RingPiece(at, dir, A(Color.Lerp(Color.white, gold, f), 0.8f - f * 0.4f), r * 0.4f, r, 0.25f + f * 0.2f);
                    ring.spin = i % 2 == 0 ? 300f : -300f; }
            }
            MC_Redo.Streak(from, end, Wind, 1.3f);
            MC_Fx3.AirBlast(from, dir, len, 10f, Wind, 1.6f);
            MC_HeroFx.Trench(c.Feet + dir * 1.5f, c.Feet + dir * len * 0.75f, 0.9f, A(gold, 0.45f));
            MC_CamShake.ShakeDir(dir, 0.3f, 0.3f);
            // The hit width scales with the caster: 1.4 m at scale 1, 2.8 m at scale 2. Each foe
            // OnLine returns takes the full amount, pushed hard along the lane and up.
            foreach (DataHandler d in OnLine(c, from, end, 1.4f * Scale(c.data))) {
                Hurt(c, d, c.amount, dir * 26f, 5f);
                MC_Redo.Impact(d.mainRig.position, Color.white, 1f, MC_Redo.ImpactStyle.Blunt); }
            // The debris lands at the far end of the lane a beat after the blast.
            yield return Wait(0.2f);
            MC_Redo.Debris(MC_PFx.Ground(end), gold, 1f);
        }

        // Carolina Smash: runs straight at the target, then crosses its arms and chops.
        private static IEnumerator Carolina(MC_AbilityCtx c)
        {
            Color gold = Col(c, MightGold);
            // The blast radius is clamped to 1.5–10 m.
            float r = Mathf.Clamp(c.radius, 1.5f, 10f);
            // Uses a fixed 18 m search, not the radius slot. With no target the move does nothing
            // at all.
            DataHandler t = T(c, 18f);
            if (t == null) yield break;
            MC_HeroFx.Say(c.data, "CAROLINA...", gold, 0.9f, 1.0f);
            float gather = W(c, 0.12f);
            if (gather > 0) { MC_AnimeKit.Root(c, gather);
                // the run-in is a push against the ground: a heave of dust under its feet
                MC_FxRework.Smoke(c.Feet, new Color(0.85f, 0.8f, 0.7f, 0.6f), 0.3f, 1f, 40f);
                yield return Wait(gather); }
            // Aborts if either side died during the windup.
            if (!Alive(c.data) || !Alive(t)) yield break;
            Vector3 from = c.Pos, dir = Fl(t.mainRig.position - from);
            // The landing point is 1.1 m short of the target, on the caster's side.
            Vector3 to = t.mainRig.position - dir * 1.1f;
            // the leap itself: a ballistic hop over the span with a shockwave at take-off
            float span = (to - from).magnitude;
            // The height of the hop is a fifth of the span, clamped to 0.8–3 m: a 10 m span hops 2
            // m, a 2 m span still hops 0.8 m.
            float hop = Mathf.Clamp(span * 0.2f, 0.8f, 3.0f);
            MC_Redo.Shockwave(MC_PFx.Ground(from), Wind, 2.5f, 0.35f);
            // Waits for Carry to finish. The flight time is span/22 clamped to 0.12–0.45 s: a 5 m
            // span takes about 0.23 s, and a 10 m span (0.45…) clamps to 0.45. Sin(p·π) puts the
            // top of the hop at mid-flight.
            yield return R.StartCoroutine(Carry(c.data, delegate(float p) {
                return Vector3.Lerp(from, to, p) + Vector3.up * Mathf.Sin(p * Mathf.PI) * hop; },
                Mathf.Clamp(span / 22f, 0.12f, 0.45f)));
            if (!Alive(c.data)) yield break;
            // If the target died in flight, the blow lands at to + dir, 0.1 m short of where the
            // target stood at take-off.
            Vector3 arrive = Alive(t) ? t.mainRig.position : to + dir;
            dir = Fl(arrive - c.Pos);
            Vector3 side = Side(dir);
            MC_HeroFx.Say(c.data, "SMASH!!", gold, 1.1f, 1.2f);
            // the X, and the round shockwave and push of air it detonates into
            Vector3 at = arrive + Vector3.up * 0.6f;
            // Side is turned ±45° about the facing direction to give the two arms of the X.
            Vector3 d1 = Quaternion.AngleAxis(45f, dir) * side, d2 = Quaternion.AngleAxis(-45f, dir) * side;
            MC_FxStyle.Slash(at, dir, d1, r * 0.75f, 160f, Color.white, 0.32f, 0.5f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Slash(at, dir, d2, r * 0.75f, 160f, gold, 0.32f, 0.5f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Shockwave(MC_PFx.Ground(arrive), gold, r * 1.6f, 0.45f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_Redo.Impact(at, gold, 1.6f, MC_Redo.ImpactStyle.Blunt);
            MC_Fx3.AirBlast(at, dir, r * 2.0f, 70f, Wind, 1.4f);
            MC_CamShake.PunchToward(arrive, 0.35f, 0.3f);
            // The target takes the full amount through Smash, which at the entry's 180 also
            // freezes the frame.
            if (Alive(t)) Smash(c, t, c.amount, dir * 18f, 7f, gold, MC_Redo.ImpactStyle.Blunt, 1.6f);
            // Others within r take 60% of the amount, pushed outward from the impact and partly
            // forward.
            foreach (DataHandler d in Foes(c, arrive, r))
                if (d != t) { Vector3 away = Fl(d.mainRig.position - arrive);
                    Hurt(c, d, c.amount * 0.6f, (away + dir * 0.5f).normalized * 16f, 5f); }
            MC_Redo.Debris(MC_PFx.Ground(arrive), gold, 0.9f);
        }

        // Oklahoma Smash: body spins, wind tornado, everyone around hurled outwards.
        private static IEnumerator Oklahoma(MC_AbilityCtx c)
        {
            Color gold = Col(c, MightGold);
            // The spin radius is clamped to 2–12 m.
            float r = Mathf.Clamp(c.radius, 2f, 12f);
            MC_HeroFx.Say(c.data, "OKLAHOMA SMASH!", gold, 1f, 1.2f);
            // A fixed 0.55 s root covers the windup and most of the 0.45 s spin.
            MC_AnimeKit.Root(c, 0.55f);
            float gather = W(c, 0.1f);
            if (gather > 0) yield return Wait(gather);
            if (!Alive(c.data)) yield break;
            Vector3 at = c.Feet;
            bool cel = MC_FxStyle.IsCel(MC_FxStyle.Family.GoldenWillAllMight);
            if (cel) MC_FxStyle.Aura(c.data.mainRig.transform, Wind, 0.55f, MC_FxStyle.Family.GoldenWillAllMight);
            float t0 = Time.time;
            int ring = 0;
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            while (Time.time < t0 + 0.45f && Alive(c.data))
            {
                // u runs from 0 to 1 over the 0.45 s spin.
                float u = (Time.time - t0) / 0.45f;
                // the spin opens outward ring by ring: every ring is a round burst pushing
                // away from the plate
                if (ring < 6 && u >= ring / 6f)
                {
                    Vector3 ringAt = at + Vector3.up * (0.2f + ring * 0.45f);
                    if (cel) MC_CelKit.AirRing(ringAt, Vector3.up, Color.Lerp(Color.white, gold, 0.3f),
                        r * (0.4f + ring * 0.1f), 0.35f, MC_FxStyle.Ramp.ChromeFocus);
                    else { var ring2 = MC_FxRework.RingPiece(ringAt, Vector3.up, A(Color.Lerp(Color.white, gold, 0.4f), 0.7f),
                        0.6f, r * (0.4f + ring * 0.1f), 0.35f); ring2.spin = 700f; }
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, A(gold, 0.6f), 0.25f); ring++;
                }
                // The reach grows from half of r to r over the spin: with r = 5, 2.5 m at the
                // start and 3.75 m halfway. The HashSet lets each foe be hurt once, however many
                // frames it stays inside.
                foreach (DataHandler d in Foes(c, at, r * Mathf.Lerp(0.5f, 1f, u)))
                    if (hit.Add(d))
                    {
                        Vector3 away = Fl(d.mainRig.position - at);
                        Vector3 side = Vector3.Cross(Vector3.up, away);
                        // The push is mostly outward with a sideways part, giving the throw a
                        // swirl.
                        Hurt(c, d, c.amount, (away * 0.8f + side * 0.4f).normalized * 20f, 7f);
                        MC_Redo.Impact(d.mainRig.position, Color.white, 0.9f, MC_Redo.ImpactStyle.Blunt);
                    }
                yield return null;
            }
            // These closing shockwaves play after the loop whether it ended on time or because the
            // caster died.
            MC_FxStyle.Shockwave(at, gold, r * 1.3f, 0.5f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Shockwave(at, Color.white, r, 0.35f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Smoke(at + Vector3.up * 0.3f, new Color(0.85f, 0.8f, 0.72f, 0.6f), 0.6f, r * 0.5f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_CamShake.Shake(0.35f, 0.3f);
        }

        // ---------- Naruto ----------

        private static Vector3 Eyes(DataHandler d)
        {
            // Places the point just in front of the head; with no head, 0.7 m above the main rig.
            return d.head != null ? d.head.position + d.head.forward * 0.12f + Vector3.up * 0.04f : d.mainRig.position + Vector3.up * 0.7f;
        }

        // Mangekyo Sharingan: eyes glow + faster cooldowns while alive.
        private static IEnumerator Sharingan(MC_AbilityCtx c)
        {
            // Lasts at least 3 s, and the loop also ends early if the caster dies.
            float time = Mathf.Max(3f, c.duration);
            Color red = Col(c, SharinganRed);
            MC_Vfx.GlowEyes(c.unit, red, time);
            MC_K2Glyph.Make(MC_Kits2Fx.Pinwheel, Eyes(c.data) + c.Forward * 0.25f, 0.55f, 1.1f, 260f, c.data.head);
            // the eyes catch the light: a flare and a round burst front on, and a handful
            // of glints a few seconds apart
            MC_FxPlus.Glow(Eyes(c.data), red, 1.2f, 0.4f, true);
            MC_FxStyle.Shockwave(c.Feet, red, 3f, 0.4f, MC_FxStyle.Family.SharinganItachi);
            float end = Time.time + time;
            float nextGlint = 0f;
            // Ticks every 0.5 s.
            while (Time.time < end && Alive(c.data))
            {
                MC_TimedBuff tb = MC_TimedBuff.For(c.data);
                // The timed buff is set again on every tick under the same key.
                if (tb != null) tb.Set("mc_sharingan", 1.08f, 0.12f, 0f, 0.7f);
                // Each tick passes amount/100 × 0.5 to ReduceCooldowns, with the amount clamped to
                // 0–100. The entry's 30 gives 0.15 per tick, and the largest is 0.5.
                if (c.host != null) c.host.ReduceCooldowns(Mathf.Clamp(c.amount, 0f, 100f) / 100f * 0.5f);
                // nextGlint starts at 0, so the first tick glints, and later glints come 5–9 s
                // apart at random.
                if (Time.time >= nextGlint)
                {
                    nextGlint = Time.time + UnityEngine.Random.Range(5f, 9f);
                    MC_FxPlus.Glow(Eyes(c.data), red, 0.5f, 0.3f, true);
                }
                yield return Wait(0.5f);
            }
        }

        // Tsukuyomi: lock eyes, world goes red and black, target frozen in the illusion.
        private static IEnumerator Tsukuyomi(MC_AbilityCtx c)
        {
            Color red = Col(c, SharinganRed);
            // Range is clamped to 4–60 m and the trap lasts at least 0.5 s.
            float range = Mathf.Clamp(c.radius, 4f, 60f);
            float secs = Mathf.Max(0.5f, c.duration);
            DataHandler t = T(c, range);
            if (t == null) yield break;
            // The caster's eyes glow for the whole trap plus one more second.
            MC_Vfx.GlowEyes(c.unit, red, secs + 1f);
            MC_K2Glyph.Make(MC_Kits2Fx.Pinwheel, Eyes(c.data) + Fl(t.mainRig.position - c.Pos) * 0.3f, 0.7f, 0.9f, 520f, c.data.head);
            float gather = W(c, 0.3f);
            if (gather > 0) { MC_AnimeKit.Root(c, gather); yield return Wait(gather); }
            // Either side dying during the windup cancels the move before any damage.
            if (!Alive(c.data) || !Alive(t)) yield break;
            MC_HeroFx.Say(c.data, "TSUKUYOMI", red, 1f, 1.6f);
            MC_Vfx.HitStop(0.08f);
            // the genjutsu is cast through a red lens over everything, with one clean beam
            // tying both of them to the effect
            MC_CombatHud.Flash(new Color(0.6f, 0f, 0.05f), 0.35f, 0.35f);
            MC_FxPlus.Beam(new[] { Eyes(c.data), Head(t) }, A(red, 0.6f), 0.06f, 0.25f, 0.7f);
            // the dreamscape: one round dome of red, a single red sun turning overhead
            Vector3 over = MC_PFx.Ground(t.mainRig.position);
            // The target's scale sizes the dome and the red sun, so a big unit gets a bigger
            // dreamscape.
            float ts = Scale(t);
            MC_FxStyle.Dome(over, 2.6f * ts, new Color(0.55f, 0.02f, 0.06f), secs, MC_FxStyle.Family.SharinganItachi);
            MC_K2Glyph.Make(MC_Kits2Fx.Pinwheel, over + Vector3.up * (4.5f * ts), 3.0f * ts, secs, 25f, null);
            MC_FxPlus.Glow(over + Vector3.up * (4.5f * ts), new Color(0.6f, 0f, 0.05f), 6f * ts, secs, false);
            // Stunned and kept upright for the whole trap.
            MC_HeroKits.Stun(t, secs);
            MC_StayUpright.For(t, secs);
            // the victim is held in the lens the whole time: a fresh dark impact each beat,
            // the red drift rising off it, and damage spread gently over the trap
            float end = Time.time + secs;
            // Ends early if either the caster or the target dies.
            while (Time.time < end && Alive(t) && Alive(c.data))
            {
                Vector3 held = t.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.4f;
                MC_Redo.Impact(held, new Color(0.05f, 0.02f, 0.04f), 0.7f, MC_Redo.ImpactStyle.Dark);
                MC_FxPlus.Glow(held, red, 0.8f, 0.2f, true);
                // Half the amount every 0.5 s makes the amount per second: 45 over 4 s is 8 ticks
                // of 22.5, so 180 in all.
                Hurt(c, t, c.amount * 0.5f, Vector3.zero, 0f);
                // The stun is renewed each tick with the time left (at least 0.1 s), so it lapses
                // together with the trap.
                MC_HeroKits.Stun(t, Mathf.Max(0.1f, end - Time.time));
                yield return Wait(0.5f);
            }
            // A survivor gets a parting timed buff; the values passed are set under the
            // "mc_tsukuyomi" key.
            if (Alive(t))
            {
                MC_TimedBuff tb = MC_TimedBuff.For(t);
                if (tb != null) tb.Set("mc_tsukuyomi", 0.6f, -0.3f, 0f, 2f);
                MC_FxStyle.Shockwave(MC_PFx.Ground(t.mainRig.position), red, 2.5f, 0.35f, MC_FxStyle.Family.SharinganItachi);
            }
        }

        // Crow Clone: the caster vanishes into crows, reappears behind the nearest enemy, crows mob.
        private static IEnumerator CrowClone(MC_AbilityCtx c)
        {
            // The crow radius is clamped to 2–20 m.
            float radius = Mathf.Clamp(c.radius, 2f, 20f);
            Vector3 from = c.Pos;
            // a short-lived buff while the body turns into crows
            MC_TimedBuff.For(c.data)?.Set("mc_crowclone", 1f, 0f, 0.9f, 0.4f);
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(0.1f, 0.08f, 0.12f, 0.7f), 0.3f);
            // The crows spawn at the old position before the teleport, using the count, radius,
            // amount and duration slots.
            MC_Kits2Fx.Crows(c, from + Vector3.up * 0.5f, c.count, radius, c.amount, c.duration);
            // Reappear behind the nearest enemy.
            DataHandler near = MC_PQ.Nearest(from, radius + 6f, true, c.Team);
            if (near != null && MC_AbilityOptions.B(c, NCrow, "t1"))
            {
                Vector3 away = Fl(near.mainRig.position - from);
                // The destination is 1.6 m past the enemy on the line from the start, so it ends
                // up behind the enemy as seen from where it was.
                Vector3 dest = near.mainRig.position + away * 1.6f;
                // Flat keeps the jump level, and SafeOffset may shorten it.
                Vector3 offset = MC_UnitOps.SafeOffset(from, MC_UnitOps.Flat(dest - from));
                MC_UnitOps.Teleport(c.data, offset);
            }
            else
            {
                // The fallback is 4 m straight backwards.
                Vector3 offset = MC_UnitOps.SafeOffset(from, -c.Forward * 4f);
                MC_UnitOps.Teleport(c.data, offset);
            }
            // Burst of crows where he arrives.
            yield return null;
            if (!Alive(c.data)) yield break;
            Vector3 to = c.Pos;
            MC_FxStyle.Smoke(to + Vector3.up * 0.4f, new Color(0.05f, 0.04f, 0.06f, 0.8f), 0.4f, 0.9f, MC_FxStyle.Family.SharinganItachi);
            MC_FxPlus.Streaks(to + Vector3.up * 0.6f, new Color(0.08f, 0.06f, 0.1f), 8, 4f, 0.4f, 0.06f, 1f);
            MC_Vfx.GlowEyes(c.unit, SharinganRed, 1.2f);
            if (near != null && Alive(near)) MC_GameSwing.Toward(c.data, near, 0.25f);
        }

        // Fire Style - Great Fireball: hands together, breath, then the fireball against one target.
        private static IEnumerator GreatFireball(MC_AbilityCtx c)
        {
            Color fire = Col(c, FireOrange);
            // The burst radius is clamped to 1.5–10 m and the burn lasts at least 0.5 s.
            float boomR = Mathf.Clamp(c.radius, 1.5f, 10f);
            float burn = Mathf.Max(0.5f, c.duration);
            DataHandler t = T(c, 30f);
            MC_HeroFx.Say(c.data, "FIRE STYLE...", fire, 0.8f, 1f);
            float gather = W(c, 0.35f);
            // During the windup a glow pulses between the hands at least every 0.1 s; a windup
            // shorter than that pulses once per windup length.
            if (gather > 0)
            {
                // The root lasts 0.2 s past the gather, covering the breath.
                MC_AnimeKit.Root(c, gather + 0.2f);
                float g0 = Time.time;
                while (Time.time < g0 + gather && Alive(c.data))
                {
                    MC_FxPlus.Glow(Vector3.Lerp(HandPos(c), HandPos(c, false), 0.5f), fire, 0.4f, 0.12f, true);
                    yield return Wait(Mathf.Min(0.1f, gather));
                }
            }
            if (!Alive(c.data)) yield break;
            // Aims again after the windup, at whoever is within 30 m then.
            t = T(c, 30f);
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            // The mouth is taken as just below and ahead of the Eyes point.
            Vector3 mouth = Eyes(c.data) - Vector3.up * 0.12f + dir * 0.3f;
            MC_HeroFx.Say(c.data, "GREAT FIREBALL!", fire, 1f, 1.2f);
            // the breath: one jet of flame out of the throat
            MC_Fx3.FlameJet(mouth, dir, 2.5f, 25f, fire, 0.3f, 1.3f);
            // With a target the ball flies to just past it (at most 30 m); without one it
            // flies a fixed 14 m.
            float range = t != null ? Mathf.Min(MC_UnitOps.Flat(t.mainRig.position - c.Pos).magnitude + 1f, 30f) : 14f;
            // the ball bursts where it stops: on a hit, on a stop, or at the far end
            float dmg = c.amount;
            // One shared flag for the closure below and the fallback at the end.
            bool burst = false;
            // burst guards it so one ball is one blast
            Action<Vector3> boom = delegate(Vector3 at)
            {
                if (burst) return;
                burst = true;
                Vector3 ground = MC_PFx.Ground(at);
                // Several layered effects mark the burst: a burst, a fireball, a shockwave at 1.5×
                // the radius, a fire scar and a camera punch.
                MC_FxStyle.Burst(at, fire, boomR, MC_FxStyle.Family.SharinganItachi);
                MC_Fx3.Fireball(at, boomR, fire);
                MC_FxStyle.Shockwave(ground, fire, boomR * 1.5f, 0.45f, MC_FxStyle.Family.SharinganItachi);
                MC_Feel.Scar(ground, boomR * 0.7f, MC_Element.Fire);
                MC_CamShake.PunchToward(at, 0.35f, 0.3f);
                // Four fire patches at random flat directions, 0.3 m up to 0.8 of the radius from
                // the centre, each lasting the burn time.
                for (int i = 0; i < 4; i++) MC_FxStyle.Fire(ground +
                    Fl(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(0.3f, boomR * 0.8f) +
                    Vector3.up * 0.2f, fire, 0.7f, burn, MC_FxStyle.Family.GoldenWillAllMight);
                // Every foe in the radius takes the full amount with no falloff, plus a burn of a
                // fifth of it: 140 gives a 28 burn for 3 s.
                foreach (DataHandler d in Foes(c, at, boomR))
                {
                    Hurt(c, d, dmg, Fl(d.mainRig.position - at) * 10f, 4f);
                    MC_AnimeKit.Burn(c, d, dmg * 0.2f, burn);
                }
            };
            // Waits for the shot to fly. A hit on a unit bursts at that unit's position; the plain
            // boom delegate is passed as the other callback. Either way the flag keeps it to one
            // blast.
            yield return R.StartCoroutine(MC_Redo.Shot(c, mouth, dir, 15f, range,
                Mathf.Clamp(boomR * 0.55f, 0.6f, 3f), fire, MC_Redo.ShotStyle.Flame,
                delegate(DataHandler hit) { boom(hit.mainRig.position); },
                boom, 1));
            // If the shot ended without calling either callback, the blast happens at the full
            // range point ahead of the mouth.
            if (!burst) boom(mouth + dir * range);
        }

        // Totsuka Blade: pierces the target; a weakened target is drawn into the gourd and sealed.
        private static IEnumerator Totsuka(MC_AbilityCtx c)
        {
            // The Sword of Totsuka: its Susanoo rises up behind it, it summons the giant
            // gourd, and the blade is a bar of pure red - pierce it through the target and
            // the judgement closes the gourd.
            Color red = Col(c, new Color(1f, 0.35f, 0.15f));
            Color core = new Color(1f, 0.85f, 0.6f);
            // Range is clamped to 4–40 m; with no target in range the move does nothing.
            float range = Mathf.Clamp(c.radius, 4f, 40f);
            DataHandler t = T(c, range);
            if (t == null) yield break;
            // The caster's scale places the gourd and the blade root, so they stay beside a big
            // unit.
            float sc = Scale(c.data);
            MC_SusanooFx.Make(c.data, red, 2.6f);
            MC_HeroFx.Say(c.data, "SWORD OF TOTSUKA", red, 1f, 1.8f);
            // A fixed 1.4 s root covers the windup and the strike.
            MC_AnimeKit.Root(c, 1.4f);
            MC_TimedBuff.For(c.data)?.Set("mc_totsuka", 1f, 0f, 0.5f, 2.4f);
            // the gourd, held beside the hero
            GameObject gourd = new GameObject("MC_K2Gourd");
            Material mat = MC_SeriesLook.Model.Mat(new Color(0.65f, 0.28f, 0.12f));
            for (int i = 0; i < 2; i++)
            {
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());
                sphere.transform.SetParent(gourd.transform, false);
                sphere.transform.localPosition = Vector3.up * (i * 0.55f);
                sphere.transform.localScale = Vector3.one * (i == 0 ? 0.75f : 0.5f);
                sphere.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            UnityEngine.Object.Destroy(gourd, 3f);
            // The windup lasts at least 0.3 s even when W returns less.
            float ready = Mathf.Max(0.3f, W(c, 0.6f));
            float s0 = Time.time;
            while (Time.time < s0 + ready && Alive(c.data))
            {
                // The gourd follows the caster each frame, to its right and 1.6 m up at scale 1.
                // The null check covers the gourd's 3 s lifetime running out first.
                if (gourd != null) gourd.transform.position = c.Pos + Side(c.Forward) * 1.4f * sc + Vector3.up * 1.6f * sc;
                yield return null;
            }
            if (!Alive(c.data)) yield break;
            if (!Alive(t)) yield break;
            // The blade root is above the caster and slightly to its right.
            Vector3 from = c.Pos + Vector3.up * 2.4f * sc + Side(c.Forward) * 0.8f * sc;
            // The target's unit and its local scale are saved before the try, so the finally block
            // can put the scale back after the shrink.
            Vector3 tScale = t.unit != null ? t.unit.transform.localScale : Vector3.one;
            Landfall.TABS.Unit tUnit = t.unit;
            LineRenderer blade = MC_Vfx.Line("MC_K2Totsuka", red, 0.35f, 8);
            LineRenderer bladeCore = MC_Vfx.Line("MC_K2TotsukaCore", core, 0.12f, 8);
            // The finally block runs on every exit from here, including the early yield break when
            // the target dies mid-thrust.
            try
            {
                // The blade tip reaches the target over 0.14 s.
                float shoot = 0.14f;
                float f0 = Time.time;
                while (Time.time < f0 + shoot && Alive(t))
                {
                    float wf = (Time.time - f0) / shoot;
                    LayBlade(blade, bladeCore, from, Vector3.Lerp(from, t.mainRig.position, wf));
                    yield return null;
                }
                if (!Alive(t)) yield break;
                MC_Vfx.HitStop(0.08f);
                MC_HeroFx.ImpactFrame(t.mainRig.position, red, 1.1f);
                MC_Redo.Impact(t.mainRig.position, red, 1.6f, MC_Redo.ImpactStyle.Energy);
                Hurt(c, t, c.amount, Vector3.zero);
                // Sealing needs the option on, a target still alive after the hit, and health
                // below the count slot as a percent (clamped 0–100). maxHealth above 0 rules out
                // dividing by zero. With maxHealth 1000, health 250 after the hit is 25%, under
                // the default 30, so it seals.
                bool seal = MC_AbilityOptions.B(c, NTotsuka, "t1") && Alive(t) && t.maxHealth > 0 && t.health / t.maxHealth * 100f < Mathf.Clamp(c.count, 0, 100);
                // A short stun holds the target in place while the pull begins.
                MC_HeroKits.Stun(t, 0.8f);
                // it is drawn up into the gourd: the blade follows it in
                float p0 = Time.time;
                float pull = 0.7f;
                Vector3 start = t.mainRig.position;
                // The pull lasts 0.7 s and stops only if the caster dies. pf² starts slow and
                // speeds up toward the blade root.
                while (Time.time < p0 + pull && Alive(c.data))
                {
                    float pf = (Time.time - p0) / pull;
                    // When sealing, the blade tip stays on the target as it is dragged; otherwise
                    // only the tip slides back from the target to the root.
                    Vector3 tp = seal && Alive(t) ? t.mainRig.position : Vector3.Lerp(start, from, pf * pf);
                    if (seal && Alive(t))
                    {
                        Vector3 want = Vector3.Lerp(start, from, pf * pf) - t.mainRig.position;
                        // SafeOffset may shorten the drag, so the blade follows wherever the
                        // target actually ends up.
                        MC_UnitOps.Move(t, MC_UnitOps.SafeOffset(t.mainRig.position, want));
                        MC_FxPlus.Streaks(t.mainRig.position, red, 2, -4f, 0.3f, 0.05f, 0f);
                        if (t.unit != null)
                            t.unit.transform.localScale = Vector3.Lerp(t.unit.transform.localScale, Vector3.one * 0.05f, 4f * Time.deltaTime);
                    }
                    LayBlade(blade, bladeCore, from, tp);
                    yield return null;
                }
                if (seal && Alive(t))
                {
                    MC_HeroFx.Say(c.data, "SEALED", red, 0.9f, 1.4f);
                    MC_FxPlus.Glow(from, core, 2.5f, 0.4f, true);
                    MC_FxStyle.Portal(MC_PFx.Ground(from), red, 1.2f, MC_FxStyle.Family.SharinganItachi);
                    // health + maxHealth + 99999 is more than the target has left, so the seal
                    // always kills.
                    Hurt(c, t, t.health + t.maxHealth + 99999f, Vector3.zero);
                }
            }
            finally
            {
                // The scale is put back only if the target is still alive, so a sealed (dead)
                // target stays shrunk.
                if (tUnit != null && MC_PFx.Alive(t)) tUnit.transform.localScale = tScale; // a survivor is not left shrunk
                if (blade != null) UnityEngine.Object.Destroy(blade.gameObject);
                if (bladeCore != null) UnityEngine.Object.Destroy(bladeCore.gameObject);
            }
        }
        private static void LayBlade(LineRenderer blade, LineRenderer core, Vector3 from, Vector3 to)
        {
            // The point count is taken from blade. Core must have at least as many points; both
            // lines here are made with 8.
            int n = blade.positionCount;
            Vector3 fwd = (to - from).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            for (int i = 0; i < n; i++)
            {
                // u runs 0 to 1 from root to tip.
                float u = (float)i / (n - 1);
                // The wobble's amplitude is 0.06 × (1 − u), so it is largest at the root and zero
                // at the tip, and the tip always sits exactly on the target. Both lines get the
                // same points, so the core stays centred.
                Vector3 pt = Vector3.Lerp(from, to, u) + side * Mathf.Sin(u * 9f + Time.time * 18f) * 0.06f * (1 - u);
                blade.SetPosition(i, pt);
                core.SetPosition(i, pt);
            }
        }

        // Half-Cold Half-Hot: ice on the right side, fire on the left, one meter between them.
        // Kept between them it is balanced: tougher. Leaning too far either way can slow it
        // (option), and enemies close by are chilled and singed (option).
        private static void HalfColdHalfHot(MC_AbilityCtx c)
        {
            // Lasts at least 5 s.
            float time = Mathf.Max(5f, c.duration);
            // Without a meter, the move does nothing.
            MC_HalfHalf h = MC_HalfHalf.Ensure(c.data);
            if (h == null) return;
            // A recast overwrites the end time and every setting, unlike MuscleForm, which only
            // extends its end time.
            h.until = Time.time + time;
            // The amount slot is clamped to 0–80 percent and stored as a fraction: the entry's 20
            // gives 0.2, and 95 gives 0.8.
            h.reduction = Mathf.Clamp(c.amount, 0f, 80f) / 100f;
            // The touch reach is clamped to 0.5–4 m.
            h.reach = Mathf.Clamp(c.radius, 0.5f, 4f);
            h.slows = MC_AbilityOptions.B(c, NHalf, "t1");
            h.touch = MC_AbilityOptions.B(c, NHalf, "t2");
            // The context is kept on the meter, which may use it later.
            h.owner = c;
            MC_HeroFx.Say(c.data, "HALF-COLD HALF-HOT", Color.Lerp(IceBlue, FireOrange, 0.5f), 0.9f, 1.6f);
            Vector3 f = c.Feet;
            // Frost goes on +side (the right) and fire on −side (the left), matching the entry
            // text.
            Vector3 side = Side(c.Forward);
            MC_FxRework.FrostWave(f + side * 0.8f, 2.4f);
            MC_FxStyle.Fire(f - side * 0.8f + Vector3.up * 0.4f, FireOrange, 1.2f, 0.8f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Shockwave(f, IceBlue, 3.2f, 0.45f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Shockwave(f, FireOrange, 2.6f, 0.4f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_Fx3.IceCluster(f + side * 1f, 0.8f, 2f);
        }

        // Ice Slide: a ramp of ice grows ahead, the hero rides it up and over onto the target,
        // everyone along the route is frozen, and the landing throws a burst of frost.
        private static IEnumerator IceSlide(MC_AbilityCtx c)
        {
            Color ice = Col(c, IceBlue);
            // The slide length is clamped to 4–40 m and the freeze lasts at least 0.3 s.
            float len = Mathf.Clamp(c.radius, 4f, 40f);
            float freeze = Mathf.Max(0.3f, c.duration);
            DataHandler t = T(c, len + 4f);
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            MC_FxRework.FrostWave(c.Feet, 1.8f);
            MC_FxRework.Smoke(c.Pos, new Color(0.9f, 0.96f, 1f, 0.55f), 0.4f, 0.7f, 25f);
            float gather = W(c, 0.15f);
            if (gather > 0) { MC_AnimeKit.Root(c, gather); yield return Wait(gather); }
            if (!Alive(c.data)) yield break;
            // Re-aim at the moment it slides, not where it knelt - and run as far as the
            // target actually is.
            t = T(c, len + 4f);
            dir = MC_AnimeKit.AimDir(c, t);
            Vector3 start = c.Pos;
            float dist = len;
            // With a target the slide stops 1.2 m short of it, clamped to 2 m up to len: a target
            // 10 m away gives 8.8 m, and one 2.5 m away gives 1.3, raised to 2. Without a target
            // it runs the full len.
            if (t != null) { var g = MC_UnitOps.Flat(t.mainRig.position - start); dist = Mathf.Clamp(g.magnitude - 1.2f, 2f, len); }
            Vector3 end = start + dir * dist;
            // The peak scales with the distance (a gentle hop for a short slide).
            float peak = Mathf.Clamp(dist * 0.18f, 1.2f, 3f);
            float sc = Scale(c.data);
            Vector3 side = Side(dir);
            Func<float, Vector3> path = delegate(float p)
            {
                return Vector3.Lerp(start, end, p) + Vector3.up * (Mathf.Sin(p * Mathf.PI) * peak);
            };
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // The ride takes dist/26 s, clamped to 0.25–0.9: 8.8 m takes 0.34 s and 18 m takes
            // 0.69 s.
            float ride = Mathf.Clamp(dist / 26f, 0.25f, 0.9f);
            float t0 = Time.time;

            // The dash itself lays the icicle, grid stop by grid stop as the hero climbs,
            // and freezes everyone on the stretch it has just crossed.
            float laid = 0f, grid = 0.75f;
            // Upright is held 0.4 s past the ride so the landing does not tip the caster.
            MC_StayUpright.For(c.data, ride + 0.4f);
            Vector3 prev = start;
            while (Time.time < t0 + ride && Alive(c.data))
            {
                float p = Mathf.Clamp01((Time.time - t0) / ride);
                Vector3 want = path(p) - c.data.mainRig.position;
                // Moves toward the absolute arc point each frame; SafeOffset may shorten the step.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.data.mainRig.position, want));

                // Fill every grid stop up to where it has got, and a little past its feet.
                float need = Mathf.Min(1f, p + 0.12f) * dist;
                while (laid < need)
                {
                    laid += grid;
                    // laid/dist can pass 1 on the last step; the Clamp01 below keeps that spike's
                    // arc height at 0.
                    float at = laid / dist;
                    Vector3 ground = MC_PFx.Ground(start + dir * laid);
                    // Each spike is the arc height plus 0.7 m, so it rises just under where the
                    // rider passes.
                    float h = Mathf.Sin(Mathf.Clamp01(at) * Mathf.PI) * peak + 0.7f;
                    Vector3 col = ground + side * UnityEngine.Random.Range(-0.25f, 0.25f);
                    MC_Fx3.Spike(col, (Vector3.up + dir * 0.55f).normalized, h + 0.6f, 1.1f * sc, freeze + 1.5f);
                    // 60% of stops get a pair of shorter flank spikes leaning outward.
                    if (UnityEngine.Random.value < 0.6f)
                    {
                        Vector3 a = ground + side * 0.9f * sc;
                        MC_Fx3.Spike(a, (Vector3.up + side * 0.6f + dir * 0.3f).normalized, h * 0.6f + 0.4f, 0.6f * sc, freeze + 1.2f);
                        Vector3 b = ground - side * 0.9f * sc;
                        MC_Fx3.Spike(b, (Vector3.up - side * 0.6f + dir * 0.3f).normalized, h * 0.6f + 0.4f, 0.6f * sc, freeze + 1.2f);
                    }
                    if (MC_FxStyle.IsCel(MC_FxStyle.Family.GoldenWillAllMight))
                        MC_CelKit.Particles.Emit(0, MC_FxStyle.Ramp.DryIceBlue, ground + Vector3.up * 0.3f,
                            side * UnityEngine.Random.Range(-2f, 2f) + Vector3.up * 1.2f, 0.7f, 0.6f, ice);
                }

                Vector3 now = c.data.mainRig.position;
                // Tests the ground segment crossed since the last frame, 1.7 m wide at scale 1, so
                // fast frames leave no gaps. The HashSet means a foe is hurt and frozen once for
                // the whole ride.
                foreach (DataHandler d in OnLine(c, MC_PFx.Ground(prev), MC_PFx.Ground(now), 1.7f * sc))
                    if (hit.Add(d))
                    {
                        // Pushes the foe sideways toward whichever side of the path it stands on.
                        Hurt(c, d, c.amount, side * (Vector3.Dot(d.mainRig.position - now, side) > 0f ? 3f : -3f), 3f);
                        MC_AnimeKit.Freeze(d, freeze, now);
                        MC_Fx3.IceCluster(MC_PFx.Ground(d.mainRig.position), 1f, freeze);
                    }
                MC_FxRework.Smoke(now - dir * 0.4f,
                    new Color(0.92f, 0.97f, 1f, 0.5f), 0.12f, 0.5f, 30f);
                // Keeps this frame's position as the next frame's segment start.
                prev = now;
                yield return null;
            }

            if (!Alive(c.data)) yield break;
            // Landing burst: a nova of ice throwing out.
            Vector3 land = MC_PFx.Ground(c.data.mainRig.position);
            MC_FxRework.FrostWave(land, 3f);
            MC_FxStyle.Shockwave(land, ice, 3.6f, 0.45f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_FxStyle.Crack(land, 2.2f, ice, 1.6f, MC_FxStyle.Family.GoldenWillAllMight);
            MC_Redo.Impact(land + Vector3.up * 0.5f, ice, 1.2f, MC_Redo.ImpactStyle.Ground);
            // Six spikes about 60° apart with ±15° jitter, 1.6 m out, each starting a little later
            // than the one before.
            for (int i = 0; i < 6; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 60f + UnityEngine.Random.Range(-15f, 15f), Vector3.up) * Vector3.forward;
                MC_Fx3.Spike(land + d * 1.6f, (Vector3.up + d * 0.7f).normalized, UnityEngine.Random.Range(1.2f, 2f), 0.7f, freeze + 0.8f, i * 0.02f);
            }
            MC_CamShake.Shake(0.25f, 0.25f);
            // The landing catches foes within 2.6 m who were not already hit on the ride, for 80%
            // of the amount.
            foreach (DataHandler d in Foes(c, land, 2.6f))
                if (hit.Add(d))
                {
                    Hurt(c, d, c.amount * 0.8f, Fl(d.mainRig.position - land) * 6f, 3f);
                    MC_AnimeKit.Freeze(d, freeze, land);
                    MC_Fx3.IceCluster(MC_PFx.Ground(d.mainRig.position), 1f, freeze);
                }
        }

        // Hell Spider: threads of flame shoot from the fingertips and rake down through
        // everything ahead before burning themselves out.
        private static IEnumerator HellSpider(MC_AbilityCtx c)
        {
            Color fire = Col(c, FireOrange);
            Color core = new Color(1f, 0.92f, 0.6f);
            // Reach is clamped to 3–30 m, burn lasts at least 0.5 s, and the thread count is
            // clamped to 1–9.
            float reach = Mathf.Clamp(c.radius, 3f, 30f);
            float burn = Mathf.Max(0.5f, c.duration);
            int threads = Mathf.Clamp(c.count, 1, 9);
            DataHandler t = T(c, reach + 4f);
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            // The left fingertips.
            Vector3 fingers = HandPos(c, false);
            MC_FxPlus.Glow(fingers, fire, 1.1f, 0.3f, true);
            MC_FxPlus.Flames(c.data.leftHand != null ? c.data.leftHand : c.data.mainRig.transform, fire, 1.4f, 60f, 1f, 0.15f, 0.25f);
            float gather = W(c, 0.25f);
            // The root covers the windup plus 0.7 s, about the length of the 0.69 s thread phase.
            MC_AnimeKit.Root(c, gather + 0.7f);
            if (gather > 0) yield return Wait(gather);
            if (!Alive(c.data)) yield break;
            // The threads aim where the finger is pointed now, not where it formed.
            t = T(c, reach + 4f);
            // Aims again after the windup at whoever is in range now.
            dir = MC_AnimeKit.AimDir(c, t);
            MC_HeroFx.Say(c.data, "HELL SPIDER", fire, 0.8f, 1.2f);
            bool cel = MC_FxStyle.IsCel(MC_FxStyle.Family.GoldenWillAllMight);

            // Each thread is a line that shoots out, fanned across the aim, rakes down
            // through the field, then fades out.
            LineRenderer[] lines = new LineRenderer[threads];
            Vector3[] tips = new Vector3[threads];
            float[] yaw = new float[threads];
            for (int i = 0; i < threads; i++)
            {
                // The threads fan evenly across ±28°: 5 threads sit at −28, −14, 0, 14 and 28. A
                // single thread goes straight ahead, with no divide by zero.
                yaw[i] = threads == 1 ? 0 : Mathf.Lerp(-28f, 28f, i / (float)(threads - 1));
                // Line renderers exist only in the non-cel style. In cel style lines[i] stays null
                // and lightning bolts draw the threads instead.
                if (!cel) { lines[i] = MC_Vfx.Line("MC_K2Spider", fire, 0.07f, 10); lines[i].widthCurve =
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.35f)); }
            }
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Three phases: 0.16 s growing out, 0.38 s raking down, then 0.15 s fading, 0.69 s in
            // all.
            float shoot = 0.16f, rake = 0.38f;
            float t0 = Time.time;
            float nextFx = 0f;
            try
            {
                while (Time.time < t0 + shoot + rake + 0.15f && Alive(c.data))
                {
                    float f = Time.time - t0;
                    // grow runs 0 to 1 during the shoot phase; swing runs 0 to 1 during the rake
                    // and stays at 1 in the fade.
                    float grow = Mathf.Clamp01(f / shoot);
                    float swing = Mathf.Clamp01((f - shoot) / rake);
                    // The threads start from wherever the fingertips are now.
                    fingers = HandPos(c, false);
                    bool dust = Time.time >= nextFx;   // effects at most every 0.05 s
                    if (dust) nextFx = Time.time + 0.05f;
                    for (int i = 0; i < threads; i++)
                    {
                        Vector3 aimD = Quaternion.AngleAxis(yaw[i], Vector3.up) * dir;
                        // While it rakes, the tip drops from above down into the ground,
                        // never below it.
                        float lift = Mathf.Lerp(1.4f, -0.3f, swing * swing);
                        Vector3 end = c.Pos + aimD * reach * grow + Vector3.up * lift;
                        Vector3 ground = MC_PFx.Ground(end);
                        if (end.y < ground.y + 0.05f) end.y = ground.y + 0.05f;
                        tips[i] = end;
                        if (lines[i] != null)
                        {
                            for (int j = 0; j < 10; j++)
                            {
                                float u = j / 9f;
                                // Ten points from the fingertips to the tip, bowed 0.4 m upward in
                                // the middle. The bow flattens as the rake goes on, and a small
                                // sideways shimmer is added on top.
                                Vector3 p = Vector3.Lerp(fingers, end, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 0.4f * (1f - swing);
                                p += Side(aimD) * Mathf.Sin(u * 13f + Time.time * 30f + i) * 0.05f;
                                lines[i].SetPosition(j, p);
                            }
                            // Stays at 1 until the fade phase, then falls linearly to 0 over 0.15
                            // s.
                            float fade = 1f - Mathf.Clamp01((f - shoot - rake) / 0.15f);
                            lines[i].startColor = A(core, fade);
                            lines[i].endColor = A(fire, fade);
                        }
                        if (dust)
                        {
                            // A bolt or streaks at the tip, and a scorch once the rake is
                            // well along.
                            if (cel) MC_FxStyle.Lightning(fingers, end, fire, 0.07f, MC_FxStyle.Family.GoldenWillAllMight);
                            else MC_FxPlus.Streaks(end, fire, 2, 3f, 0.25f, 0.05f, 0.3f);
                            // Scorch marks only start once the rake is past 60%.
                            if (swing > 0.6f) MC_Feel.Scar(ground, 0.4f, MC_Element.Fire);
                        }
                        // One HashSet covers all threads, so a foe crossed by several threads is
                        // hurt and burned once. The burn is 40% of the amount.
                        foreach (DataHandler d in OnLine(c, fingers, end, 0.7f))
                            if (hit.Add(d))
                            {
                                Hurt(c, d, c.amount, aimD * 4f, 1f);
                                MC_AnimeKit.Burn(c, d, c.amount * 0.4f, burn);
                                MC_FxStyle.Impact(d.mainRig.position, fire, 0.8f, aimD, MC_FxStyle.Family.GoldenWillAllMight);
                                MC_Fx3.Fireball(d.mainRig.position, 0.7f, fire);
                            }
                    }
                    yield return null;
                }
            }
            finally
            {
                // The lines are destroyed on every exit, including the caster dying mid-rake.
                foreach (LineRenderer l in lines) if (l != null) UnityEngine.Object.Destroy(l.gameObject);
            }
            // Each thread finishes in a hand-sized burst of fire where it died.
            for (int i = 0; i < threads; i++)
                MC_FxStyle.Fire(MC_PFx.Ground(tips[i]) + Vector3.up * 0.2f, fire, 0.6f, Mathf.Min(burn, 2f), MC_FxStyle.Family.GoldenWillAllMight);
        }

        // Drives the hero along a straight line, adding every enemy it passes to the cut
        // list (each only once).
        private static IEnumerator DashThrough(MC_AbilityCtx c, Vector3 dir, float travel, float seconds, float width, List<DataHandler> cut, Color ghost)
        {
            // moved counts the distance actually covered, so a step that SafeOffset shortens costs
            // extra frames rather than being lost.
            float moved = 0f;
            float nextGhost = 0f;
            Vector3 prev = c.data.mainRig.position;
            // kept upright for the run
            MC_StayUpright.For(c.data, seconds + 0.3f);
            // Stops within 5 cm of the full distance, when the caster dies, or when movement is
            // fully blocked (the break below).
            while (moved < travel - 0.05f && Alive(c.data))
            {
                // Each step is travel × frame time / seconds, with a 0.008 s floor on frame time,
                // capped at what is left. For 12 m over 0.15 s at 60 fps that is about 1.33 m per
                // frame, so about 9 frames.
                float step = Mathf.Min(travel - moved, travel * Mathf.Max(Time.deltaTime, 0.008f) / seconds);
                Vector3 want = dir * step;
                Vector3 offset = MC_UnitOps.SafeOffset(c.data.mainRig.position, want);
                if (offset.sqrMagnitude < 1e-4f) break;
                MC_UnitOps.Move(c.data, offset);
                moved += offset.magnitude;
                Vector3 now = c.data.mainRig.position;
                // Tests the segment just crossed and appends each new foe once, in the order they
                // were passed. The caller owns the cut list and reads it after this coroutine
                // ends.
                foreach (DataHandler d in OnLine(c, prev, now, width))
                    if (!cut.Contains(d)) cut.Add(d);
                // A ghost image is left at most every 0.03 s.
                if (Time.time >= nextGhost) { nextGhost = Time.time + 0.03f; MC_FxPlus.GhostUnit(c.unit, Vector3.zero, ghost, 0.4f); }
                prev = now;
                yield return null;
            }
        }

        // ---------- One Piece ----------

        // Onigiri: a three-sword dash through the line, everyone it passed is cut a moment later.
        private static IEnumerator Onigiri(MC_AbilityCtx c)
        {
            Color green = Col(c, ZoroGreen);
            // Range is clamped to 4–30 m; with no target the move does nothing.
            float range = Mathf.Clamp(c.radius, 4f, 30f);
            DataHandler t = T(c, range + 2f);
            if (t == null) yield break;
            float sc = Scale(c.data);
            MC_HeroFx.Say(c.data, "ONI...", green, 1f, 1.0f);
            MC_Weapons3Fx.Cross(c.Pos + Vector3.up * 0.9f * sc + c.Forward * 0.5f, c.Forward, green, 3, 0.9f * sc);
            float gather = W(c, 0.2f);
            if (gather > 0) { MC_AnimeKit.Root(c, gather); yield return Wait(gather); }
            if (!Alive(c.data) || !Alive(t)) yield break;
            Vector3 start = c.Pos;
            Vector3 dir = Fl(t.mainRig.position - start);
            // Overshoots the target by 2.6 m at scale 1, capped at range + 3: a target 8 m away
            // gives 10.6 m, and with range 14 one 15 m away gives 17.6, capped to 17.
            float dist = Mathf.Min(MC_UnitOps.Flat(t.mainRig.position - start).magnitude + 2.6f * sc, range + 3f);
            List<DataHandler> cut = new List<DataHandler>();
            MC_Vfx.Flash(start + Vector3.up, green, 8f, 5f, 0.15f);
            // Waits for a 0.15 s dash 1.6 m wide at scale 1, collecting everyone it passes.
            yield return R.StartCoroutine(DashThrough(c, dir, dist, 0.15f, 1.6f * sc, cut, A(green, 0.7f)));
            if (!Alive(c.data)) yield break;
            Vector3 end = c.data.mainRig.position;
            // the three blades are one streak along the dash
            Vector3 up = Vector3.up * 0.9f * sc;
            MC_Weapons3Fx.Streak(start + up, end + up, green);
            // everyone it passed is cut a moment later, not all at once
            yield return Wait(0.22f);
            MC_HeroFx.Say(c.data, "GIRI!", green, 1.1f, 1.2f);
            MC_Vfx.HitStop(0.06f);
            MC_CamShake.ShakeDir(dir, 0.3f, 0.25f);
            // Only those still alive are cut, each for the full amount, in the order the dash
            // passed them.
            foreach (DataHandler d in cut)
                if (Alive(d))
                {
                    Vector3 at = d.mainRig.position + Vector3.up * 0.4f;
                    MC_Weapons3Fx.Cross(at, dir, green, 3, 1.8f * sc);
                    MC_Redo.Impact(at, green, 1.1f, MC_Redo.ImpactStyle.Pierce, dir);
                    Hurt(c, d, c.amount, dir * 9f, 3f);
                }
            // The closing freeze frame needs at least one cut and an amount of 150 or more.
            if (cut.Count > 0 && c.amount >= 150f) MC_HeroFx.ImpactFrame(end + up, green, 0.8f);
        }

        // Lion Song: an instant thrust onto the target, blade drawn then locked, then the strike.
        private static IEnumerator LionSong(MC_AbilityCtx c)
        {
            Color green = Col(c, ZoroGreen);
            // Range is clamped to 3–30 m; with no target the move does nothing.
            float range = Mathf.Clamp(c.radius, 3f, 30f);
            DataHandler t = T(c, range + 2f);
            if (t == null) yield break;
            float sc = Scale(c.data);
            // A fixed 0.4 s root plus a windup based on 0.3 s.
            MC_AnimeKit.Root(c, 0.4f);
            MC_FxPlus.Glow(HandPos(c) + Vector3.up * 0.1f, Color.white, 0.9f, 0.25f, true);
            float gather = W(c, 0.3f);
            if (gather > 0) yield return Wait(gather);
            if (!Alive(c.data) || !Alive(t)) yield break;
            Vector3 start = c.Pos;
            Vector3 dir = Fl(t.mainRig.position - start);
            // The destination is 2.4 m past the target at scale 1. The move is kept flat, and
            // SafeOffset may shorten it, so end is where the caster really lands.
            Vector3 dest = t.mainRig.position + dir * 2.4f * sc;
            Vector3 fwd = MC_UnitOps.Flat(dest - start);
            Vector3 offset = MC_UnitOps.SafeOffset(start, fwd);
            Vector3 end = start + offset;
            // The victims are gathered along the straight path before the teleport, because the
            // teleport itself crosses no frames.
            List<DataHandler> cut = OnLine(c, start, end, 1.3f * sc);
            MC_FxPlus.GhostUnit(c.unit, Vector3.zero, A(Color.white, 0.6f), 0.5f);
            MC_UnitOps.Teleport(c.data, offset);
            Vector3 up = Vector3.up * 0.9f * sc;
            // the whole approach is white and single: one streak and one slash
            MC_Weapons3Fx.Streak(start + up, end + up, Color.white);
            MC_FxStyle.Slash(end + up, dir, Side(dir), 1.6f * sc, 150f, Color.white, 0.18f, 0.25f, MC_FxStyle.Family.ThreeSwordZoro);
            MC_HeroFx.Say(c.data, "SHISHI SONSON", green, 0.9f, 1.4f);
            // the necessary beat, as written: the blade drawn, then the guard clicking home
            yield return Wait(0.5f);
            MC_HeroFx.Say(c.data, "*click*", Color.white, 0.6f, 0.8f);
            MC_Vfx.HitStop(0.09f);
            MC_CamShake.ShakeDir(dir, 0.35f, 0.25f);
            // The target is added even if a shortened teleport missed it on the line.
            if (!cut.Contains(t)) cut.Add(t);
            // the cut opens onto EVERYONE it passed, not just the target: the strike reads
            // as one full pass. The target takes the full hit, the rest a lighter share.
            foreach (DataHandler d in cut)
                if (Alive(d))
                {
                    Vector3 at = d.mainRig.position + Vector3.up * 0.4f;
                    // a white diagonal slash per cut with a green one over it
                    Vector3 slash = Quaternion.AngleAxis(35f, dir) * Side(dir);
                    MC_FxStyle.Slash(at, dir, slash, 1.8f * sc, 170f, Color.white, 0.3f, 0.55f, MC_FxStyle.Family.ThreeSwordZoro);
                    MC_FxStyle.Slash(at, dir, slash, 1.5f * sc, 150f, green, 0.35f, 0.35f, MC_FxStyle.Family.ThreeSwordZoro);
                    // The target takes the full amount and everyone else half: 230 against 115.
                    // Only the target's hit reaches Smash's 150 freeze-frame threshold.
                    float dmg = (d == t) ? c.amount : c.amount * 0.5f;
                    // The push is backward, toward the side the caster came from.
                    Smash(c, d, dmg, -dir * 6f, 2f, green, MC_Redo.ImpactStyle.Pierce, 1.3f);
                }
        }

        // 108 Pound Phoenix: spins all three swords and fires a storm of flying air blades forward.
        private static IEnumerator Phoenix(MC_AbilityCtx c)
        {
            Color green = Col(c, ZoroGreen);
            // The lane length is clamped to 6–50 m and the blade count to 1–9.
            float len = Mathf.Clamp(c.radius, 6f, 50f);
            int n = Mathf.Clamp(c.count, 1, 9);
            DataHandler t = T(c, len + 4f);
            Vector3 dir = MC_AnimeKit.AimDir(c, t);
            float sc = Scale(c.data);
            MC_HeroFx.Say(c.data, "108 POUND PHOENIX!", green, 1f, 1.4f);
            MC_AnimeKit.Root(c, 0.6f);
            // spins up the three swords with a short flash per blade
            for (int i = 0; i < 3; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 120f, Vector3.up) * dir;
                MC_FxStyle.Slash(c.Pos + Vector3.up * 0.9f * sc, d, Vector3.up, 1.4f * sc, 120f, green, 0.25f, 0.3f, MC_FxStyle.Family.ThreeSwordZoro);
            }
            float gather = W(c, 0.25f);
            if (gather > 0) yield return Wait(gather);
            if (!Alive(c.data)) yield break;
            // Aims again after the windup; MC_AimLead.Turn may then adjust the direction.
            t = T(c, len + 4f);
            dir = MC_AnimeKit.AimDir(c, t);
            dir = MC_AimLead.Turn(t, c.Pos, dir, 30f, 0.0f, false, c.data);
            Vector3 from = c.Pos + Vector3.up * 0.8f * sc + dir * 0.8f;
            MC_Weapons3Fx.WindSpiral(from, dir, Mathf.Min(len * 0.4f, 8f), green, 0.5f);
            MC_CamShake.ShakeDir(dir, 0.25f, 0.3f);
            // The amount is read once, before the blades fly.
            float dmg = c.amount;
            for (int i = 0; i < n; i++)
            {
                // The blades fan across ±9°: 3 blades fly at −9, 0 and 9.
                float spread = n == 1 ? 0f : Mathf.Lerp(-9f, 9f, i / (float)(n - 1));
                // d is declared inside the loop, so each delegate below keeps its own blade's
                // direction for the push and the cross.
                Vector3 d = Quaternion.AngleAxis(spread, Vector3.up) * dir;
                // Each blade flies as its own shot, fanned slightly across the aim.
                R.StartCoroutine(MC_Redo.Shot(c, from, d, 30f, len, 1.5f * sc, green, MC_Redo.ShotStyle.Blade,
                    delegate(DataHandler hit) { Hurt(c, hit, dmg, d * 10f, 3f);
                        MC_Weapons3Fx.Cross(hit.mainRig.position + Vector3.up * 0.4f, d, green, 2, 1.5f); }, null, 99));
                // Blades leave 0.07 s apart. The shots are not awaited, so this coroutine ends
                // after the last launch while they fly on.
                yield return Wait(0.07f);
            }
        }

        // Asura - Nine Swords: three faces, six arms, nine swords rising behind him, then one
        // long dash through the enemy line that cuts each of its targets nine times.
        private static IEnumerator Asura(MC_AbilityCtx c)
        {
            Color green = Col(c, ZoroGreen);
            Color ghost = new Color(0.45f, 1f, 0.6f, 0.75f);
            Color shadow = new Color(0.05f, 0.2f, 0.08f);
            // Reach is clamped to 4–30 m. Having no target does not stop the move; the dash then
            // runs the full reach along the aim.
            float reach = Mathf.Clamp(c.radius, 4f, 30f);
            DataHandler t = T(c, reach + 3f);
            float sc = Scale(c.data);
            // The arm list is created before the try, so the finally block can destroy whatever
            // arms were made, on any exit.
            List<LineRenderer> arms = new List<LineRenderer>();
            try
            {
                MC_HeroFx.Say(c.data, "KYUTORYU... ASURA", green, 1.1f, 1.8f);
                MC_FxStyle.Aura(c.data.mainRig.transform, shadow, 1.4f, MC_FxStyle.Family.ThreeSwordZoro);
                MC_HeroFx.ImpactFrame(c.Pos + Vector3.up * sc, green, 0.7f);
                for (int i = 0; i < 6; i++) arms.Add(MC_Weapons3Fx.GhostArm(ghost));
                // The hold lasts at least 0.35 s, and the root covers it plus 0.1 s.
                float hold = Mathf.Max(0.35f, W(c, 0.7f));
                MC_AnimeKit.Root(c, hold + 0.1f);
                float t0 = Time.time;
                float nextFace = 0f;
                // Without a torso, the arms hang off the main rig.
                Transform torso = c.data.torso != null ? c.data.torso.transform : c.data.mainRig.transform;
                while (Time.time < t0 + hold && Alive(c.data))
                {
                    float f = Time.time - t0;
                    // The arms grow from the shoulders to full length over the first 0.2 s.
                    PoseAsura(c, arms, torso, f, sc, Mathf.Clamp01(f / 0.2f));
                    // Every 0.1 s, two faint copies offset to either side stand in for the extra
                    // faces.
                    if (Time.time >= nextFace)
                    {
                        nextFace = Time.time + 0.1f;
                        Vector3 sideways = Side(c.Forward);
                        MC_FxPlus.GhostUnit(c.unit, sideways * 0.35f * sc, A(ghost, 0.35f), 0.15f);
                        MC_FxPlus.GhostUnit(c.unit, -sideways * 0.35f * sc, A(ghost, 0.35f), 0.15f);
                    }
                    yield return null;
                }
                if (!Alive(c.data)) yield break;
                t = T(c, reach + 3f);
                Vector3 dir = MC_AnimeKit.AimDir(c, t);
                Vector3 start = c.Pos;
                // With a target it dashes 3 m past it at scale 1, capped at reach + 4: a target 10
                // m away gives 13 m. Without a target it dashes the full reach.
                float dist = t != null ? Mathf.Min(MC_UnitOps.Flat(t.mainRig.position - start).magnitude + 3f * sc, reach + 4f) : reach;
                List<DataHandler> cut = new List<DataHandler>();
                MC_HeroFx.Say(c.data, "ICHIBUGIN!", green, 1.2f, 1.4f);
                MC_Vfx.HitStop(0.06f);
                // The dash runs alongside this coroutine, so the arms keep posing for 0.22 s while
                // it moves.
                Coroutine dash = R.StartCoroutine(DashThrough(c, dir, dist, 0.2f, 2.2f * sc, cut, A(green, 0.6f)));
                float d0 = Time.time;
                while (Time.time < d0 + 0.22f && Alive(c.data))
                {
                    // Passing time since t0 keeps the arm sway continuous with the hold.
                    PoseAsura(c, arms, torso, Time.time - t0, sc, 1f);
                    yield return null;
                }
                // Yielding the Coroutine object waits for the dash to finish before the trails are
                // drawn.
                yield return dash;
                Vector3 end = c.data.mainRig.position;
                // Two trails along the dash: green and ghost.
                Vector3 up = Vector3.up * 0.9f * sc;
                MC_Weapons3Fx.Streak(start + up, end + up, green);
                MC_Weapons3Fx.Streak(start + up * 1.4f, end + up * 1.4f, ghost);
                // The crosses on the targets land with the cut, a moment after the dash.
                yield return Wait(0.25f);
                MC_CamShake.Shake(0.5f, 0.35f);
                MC_HeroFx.ImpactFrame(end + up, green, 1.1f);
                // Each living foe the dash passed gets three crosses and a full-amount Smash; at
                // the entry's 330 every one also freezes the frame.
                foreach (DataHandler d in cut)
                    if (Alive(d))
                    {
                        Vector3 at = d.mainRig.position + Vector3.up * 0.4f;
                        MC_Weapons3Fx.Cross(at, dir, green, 3, 2.2f * sc);
                        MC_Weapons3Fx.Cross(at + Vector3.up * 0.3f, -dir, ghost, 3, 1.8f * sc);
                        MC_Weapons3Fx.Cross(at - Vector3.up * 0.2f, Side(dir), green, 3, 2f * sc);
                        Smash(c, d, c.amount, dir * 12f, 6f, green, MC_Redo.ImpactStyle.Pierce, 1.6f);
                    }
            }
            finally
            {
                // Arms are destroyed on every exit, including the caster dying during the hold.
                foreach (LineRenderer l in arms) if (l != null) UnityEngine.Object.Destroy(l.gameObject);
            }
        }
        private static void PoseAsura(MC_AbilityCtx c, List<LineRenderer> arms, Transform torso, float e, float s, float grow)
        {
            Vector3 fwd = MC_UnitOps.Flat(c.data.mainRig.transform.forward);
            // Falls back to world forward when the body faces straight up or down.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            for (int i = 0; i < arms.Count; i++)
            {
                if (arms[i] == null) continue;
                // Arms 0–2 go on one side and arms 3–5 mirror them on the other.
                float mirror = i < 3 ? 1f : -1f;
                int band = i % 3;
                // band (0, 1 or 2) raises the shoulder: 0.1, 0.25 and 0.4 m at scale 1.
                Vector3 shoulder = torso.position + side * 0.3f * s * mirror + Vector3.up * (0.1f + 0.15f * band) * s;
                // Each band swings out further from the side direction: 30°, 70° and 110°, with
                // ±8° of sway offset per arm.
                Vector3 point = Quaternion.AngleAxis((30f + band * 40f + Mathf.Sin(e * 3f + i) * 8f) * mirror, Vector3.up) * (side * mirror);
                // The hands rise 0.4, 0.75 or 1.1 m by band and lean 0.3 m forward, all scaled by
                // s. grow shrinks the whole reach, so at 0 the hands sit on the shoulders.
                Vector3 fingers = shoulder + (point * 1.2f + Vector3.up * (0.4f + band * 0.35f) + fwd * 0.3f) * s * grow;
                MC_Weapons3Fx.PoseArm(arms[i], shoulder, fingers, Vector3.up * 0.3f);
            }
        }
    }
}
