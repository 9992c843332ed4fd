/*
 * Runs a set of scripted combat abilities and draws their visuals. Run looks up an ability by name
 * and hands it to a handler; most handlers are Unity coroutines started on the shared kit runner
 * so they can wait across frames. Steal moves abilities or traits from enemies into a per-unit
 * MC_AFOState component, which Give, Overload and the Stack damage multiplier read later. Search
 * writes timed marks into a static dictionary that the Marked damage hook checks; Install
 * registers that hook once. Tendrils, streams, lumps and portals come from shared helpers that
 * build line renderers or primitives, register them in MC_UnitOps.world and destroy them when
 * their effect ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using GarneNo;
using UnityEngine;

namespace GarneNo
{
    // My Hero Academia: All For One: Steal / Give Quirk, Quirk Overload,
    // Air Cannon, Combo Arm, Rivet Stab, Spearhead Fingers, Forced Quirk Activation, Warp Gate, and
    // the Hero and Villain kits (Search, Shock Absorption, Super Regeneration, Black Lightning,
    // Decay Touch, Hardening Skin, Spring Leap, Radio Waves).
    public static class MC_AFO8
    {
        /// <summary>
        /// These display names are also lookup keys. Run switches on them, and Options registers
        /// Steal's settings under NSteal. An AbAction built in Entries reaches its handler only if
        /// its Name equals one of these constants.
        /// </summary>
        public const string NSteal    = "All For One: Steal";
        public const string NGive     = "Give Quirk";
        public const string NOverload = "Quirk Overload";
        public const string NAirCannon= "Air Cannon";
        public const string NCombo    = "Kamino Combo Arm";
        public const string NRivet    = "Rivet Stab";
        public const string NSpear    = "Spearhead Fingers";
        public const string NForced   = "Forced Quirk Activation";
        public const string NWarp     = "Warp Gate";
        public const string NSearch   = "Search";
        public const string NAbsorb   = "Shock Absorption";
        public const string NRegen    = "Super Regeneration";
        public const string NLightning= "Black Lightning Chain";
        public const string NDecay    = "Decay Touch";
        public const string NHarden   = "Hardening Skin";
        public const string NSpring   = "Spring Leap";
        public const string NRadio    = "Radio Waves";

        /// <summary>
        /// Run handles this name by calling MC_AFOArm.On directly and returning at once, with no
        /// coroutine.
        /// </summary>
        public const string NArm      = "Quirk Arm";
        const string HA = "My Hero Academia";
        /// <summary>
        /// Shared with other classes through internal access: Red for streams and hits, Purple
        /// (alpha 0.8) for smoke and tendrils, Ink as the dark base colour of tendrils and spikes.
        /// </summary>
        internal static readonly Color Red    = new Color(1f, 0.08f, 0.12f);
        internal static readonly Color Purple = new Color(0.32f, 0.12f, 0.45f, 0.8f);
        internal static readonly Color Ink    = new Color(0.06f, 0.03f, 0.08f);
        /// <summary>
        /// Guards Install so the Marked hook goes into MC_Hooks.AttackMods only once, however many
        /// Steal or Search casts call it.
        /// </summary>
        static bool installed;
        /// <summary>
        /// Each material is created on first use and then shared by every line, lump or portal.
        /// Per-object colour therefore comes from line colours or a MaterialPropertyBlock, never
        /// from edits to these materials.
        /// </summary>
        static Material lineMat, lumpMat, portalMat;

        /// <summary>
        /// Maps a marked victim to the team that marked it and the Time.time when the mark expires.
        /// Search overwrites an existing entry, so a re-mark takes the newer team and expiry.
        /// Marked removes an expired entry only when that victim is next looked up.
        /// </summary>
        static readonly Dictionary<DataHandler, KeyValuePair<Team, float>> marks = new Dictionary<DataHandler, KeyValuePair<Team, float>>();

        /// <summary>
        /// One steal candidate for Mass Steal. A scripted slot sets vp and slot and leaves ability
        /// null. A game ability sets ability to the blueprint's child prefab and leaves vp null.
        /// TakeBest tells the two kinds apart by checking ability.
        /// </summary>
        struct Cand
        {
            public MC_UnitPowers vp;
            public int slot;
            public GameObject ability;
            public DataHandler from;
            public float power;
            public float fit;
        }

        /// <summary>
        /// Every coroutine in this class is started on this shared runner and not on the casting
        /// unit, so each one checks for itself whether its units are still alive.
        /// </summary>
        static MC_KitRunner R => MC_AbilityKit.Runner;

        // ---------------- entries ----------------
        public static readonly AbAction[] Entries = {
            // --- All For One ---
            MC_AnimeKit.A(NSteal, HA, AbAim.Foe,
                "All For One: tendrils grab the target and rip a quirk out of it in a red stream: one of its "
                + "abilities or a trait (parry, speed, toughness, regen). Stealing, Mass Steal and "
                + "game-ability stealing are set in this ability's options.",
                "Damage", 80, "Reach (m)", 9, "Channel (s)", 1.2f),
            MC_AnimeKit.A(NGive, HA, AbAim.Self, "Pushes a stolen quirk into the nearest ally (it uses that ability on its own), or a burst of power if he has none.", null, 0, "Reach (m)", 12),
            MC_AnimeKit.A(NOverload, HA, AbAim.Foe, "Fires up to three stolen quirks at once. With none, an Air Cannon.", null, 0, null, 0, null, 0, "Quirks", 3),
            MC_AnimeKit.A(NAirCannon, HA, AbAim.Foe, "A huge pressure blast from the palm: a cone of shockwaves that flattens everything in a line. Stronger with each stolen quirk.", "Damage", 140, "Length (m)", 16),
            MC_AnimeKit.A(NCombo, HA, AbAim.Foe, "Kinetic Boost, Spring-like Bones, Strength Enhancer x4 and Air Cannon: the arm swells into a spiked mass and lands one colossal punch.", "Damage", 520, "Shockwave (m)", 22),
            MC_AnimeKit.A(NRivet, HA, AbAim.Foe, "Rivet Stab + Strength Enhancer: a lunge with a swollen spiked fist that drills through guards.", "Damage", 180, "Lunge (m)", 8),
            MC_AnimeKit.A(NSpear, HA, AbAim.Foe, "Black finger tendrils stretch out, skewer the enemies around the target and yank them in.", "Damage", 70, "Reach (m)", 14, null, 0, "Tendrils", 5),
            MC_AnimeKit.A(NForced, HA, AbAim.Foe, "Tendrils jab the target and force its quirks off: its abilities fire wildly and the overload hurts it.", "Damage", 90, "Reach (m)", 10, null, 0, "Forced casts", 2),
            MC_AnimeKit.A(NWarp, HA, AbAim.Foe, "Kurogiri's Warp Gate: steps through a black portal behind the target, or swallows the target and drops it far away in the air.", "Fall damage", 60, "Throw distance (m)", 14),
            // --- Hero and Villain (Ragdoll, Nomu, Kurogiri) ---
            MC_AnimeKit.A(NSearch, HA, AbAim.Self, "Ragdoll's Search: marks every enemy around; his team hits marked units 25% harder.", null, 0, "Range (m)", 40, "Lasts (s)", 12),
            MC_AnimeKit.A(NAbsorb, HA, AbAim.Self, "Nomu's Shock Absorption: takes much less damage for the duration.", "Reduction %", 35, null, 0, "Lasts (s)", 999),
            MC_AnimeKit.A(NRegen, HA, AbAim.Self, "Nomu's Super Regeneration: flesh knits back together over a few seconds.", "Healing", 600, null, 0, "Over (s)", 5),
            MC_AnimeKit.A(NLightning, HA, AbAim.Foe, "Black lightning that leaps from enemy to enemy.", "Damage", 90, "Jump range (m)", 7, null, 0, "Jumps", 5),
            MC_AnimeKit.A(NDecay, HA, AbAim.Foe, "A touch of decay: the target crumbles and the decay spreads through the ground around it.", "Damage per second", 30, "Spread (m)", 5, "Lasts (s)", 3),
            MC_AnimeKit.A(NHarden, HA, AbAim.Self, "Hardened skin: blocks nearly everything for a short time.", "Reduction %", 80, null, 0, "Lasts (s)", 3),
            MC_AnimeKit.A(NSpring, HA, AbAim.Foe, "Spring-like Bones: leaps high and crashes down on the target.", "Damage", 150, "Splash (m)", 4),
            MC_AnimeKit.A(NRadio, HA, AbAim.Self, "Radio waves and infrared: pings that find everything; shadow clones caught in them are destroyed.", null, 0, "Range (m)", 20, "Lasts (s)", 8),
            MC_AnimeKit.A(NArm, HA, AbAim.Self,
                "Dark smoke rolls off him for the battle; his right arm mutates (swollen plates, red "
                + "spikes) only while he stacks quirks on it for a combo.", null, 0, null, 0, "Lasts (s)", 999),
        };
        // ---------------- options ----------------
        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Option keys t1, t2, o1, o2 and t3 are read back by Steal and TakeBest through
            // MC_AbilityOptions.B, F and I. The o2 choice index is the mode TakeBest switches on:
            // 0 best fit, 1 strongest, 2 random.
            reg[NSteal] = new[] {
                MC_AbilityOptions.O("t1", "Really takes the quirk", true,
                    "The victim loses that ability (or its parry, speed, toughness) for the battle and All "
                    + "For One can use it, give it away or stack it into his combo moves. Off = the steal "
                    + "look and damage only."),
                MC_AbilityOptions.O("t2", "Mass Steal", false,
                    "Grabs several enemies at once but keeps only ONE stolen ability at a time (a new steal "
                    + "replaces the old one)."),
                MC_AbilityOptions.O("o1", "Mass Steal targets (2-8)", 4f, "How many enemies a Mass Steal grabs at once."),
                MC_AbilityOptions.Choice("o2", "Mass Steal keeps", 0,
                    new[] { "Best fit", "Strongest", "Random" },
                    "Best fit scores power and how well it fills gaps in his kit; Strongest takes the "
                    + "hardest hitter; Random picks any."),
                MC_AbilityOptions.O("t3", "Can take the game's own abilities", true,
                    "Also steals a game unit's own abilities (assassin poof, crow wings...). They move onto "
                    + "All For One and use their own triggers."),
            };
        }


        // ---------------- ability list ----------------

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // A missing action, context, data handler or main rig returns false before any handler
            // runs.
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            // The target is checked once here. Foe-aimed abilities start only while it is alive,
            // but their coroutines check it again after each wait.
            var t = c.data.targetData; bool foe = MC_PFx.Alive(t);
            switch (a.Name)
            {
                case NSteal:
                    // The case returns true even when no living target let the coroutine start.
                    // True therefore means the name was recognised, not that anything happened.
                    if (foe) R.StartCoroutine(Steal(c, t)); return true;
                case NGive:
                    Give(c); return true;
                case NOverload:
                    if (foe) R.StartCoroutine(Overload(c, t)); return true;
                case NAirCannon:
                    if (foe) R.StartCoroutine(AirCannon(c, t, 1f)); return true;
                case NCombo:
                    if (foe) R.StartCoroutine(Combo(c, t)); return true;
                case NRivet:
                    if (foe) R.StartCoroutine(Rivet(c, t)); return true;
                case NSpear:
                    if (foe) R.StartCoroutine(Spear(c, t)); return true;
                case NForced:
                    if (foe) R.StartCoroutine(Forced(c, t)); return true;
                case NWarp:
                    if (foe) R.StartCoroutine(Warp(c, t)); return true;
                case NSearch:
                    R.StartCoroutine(Search(c)); return true;
                case NAbsorb:
                    Absorb(c); return true;
                case NRegen:
                    R.StartCoroutine(Regen(c)); return true;
                case NLightning:
                    if (foe) R.StartCoroutine(Lightning(c, t)); return true;
                case NDecay:
                    if (foe) R.StartCoroutine(Decay(c, t)); return true;
                case NHarden:
                    R.StartCoroutine(Harden(c)); return true;
                case NSpring:
                    if (foe) R.StartCoroutine(Spring(c, t)); return true;
                case NRadio:
                    R.StartCoroutine(Radio(c)); return true;
                case NArm:
                    // Shows the mutated arm for the battle. The coroutines also call MC_AFOArm.On
                    // and use its result to pulse or swell the arm.
                    MC_AFOArm.On(c.data); return true;
            }
            // Only names that match none of the constants get here.
            return false;
        }

        static void Install()
        {
            // The static flag makes the hook registration happen once per run of the program, not
            // once per caster.
            if (installed) return;
            installed = true;
            // Marked then runs for every damage event passed through AttackMods and can scale the
            // damage by reference.
            MC_Hooks.AttackMods.Add(Marked);
        }

        // Search marks
        static void Marked(DataHandler victim, Landfall.TABS.Unit damager, int kind, ref float damage)
        {
            // Bail out early on a null victim or damager, since the lookups below need both.
            if (victim == null || damager == null || damager.data == null) return;
            if (!marks.TryGetValue(victim, out var m)) return;
            // Expiry is checked on use. A stale mark is removed here instead of by a timer, and it
            // adds no bonus on that hit.
            if (Time.time > m.Value) { marks.Remove(victim); return; }
            // Only hits from the marking team get the bonus. For example, 100 damage from that
            // team becomes 125, while the victim's own allies or a third team still deal 100.
            if (damager.data.team == m.Key) damage *= 1.25f;
        }

        /// <summary>
        /// Returns the unit's MC_AFOState and adds one if there is none, so the first steal or give
        /// creates the store. Null comes back only when the data handler or its unit is missing.
        /// </summary>
        internal static MC_AFOState State(DataHandler d)
        {
            if (d == null || d.unit == null) return null;
            return d.unit.GetComponent<MC_AFOState>() ?? d.unit.gameObject.AddComponent<MC_AFOState>();
        }

        /// <summary>
        /// Damage multiplier from stored quirks, read without creating state: 1 with no
        /// MC_AFOState. With Count 3 it gives 1 + 0.12 × 3 = 1.36, so a 140-damage Air Cannon hits
        /// for 190.4.
        /// </summary>
        static float Stack(MC_AbilityCtx c)
        {
            var s = c.data.unit.GetComponent<MC_AFOState>();
            return 1f + 0.12f * (s != null ? s.Count : 0);
        }

        static Vector3 Hand(DataHandler d)
        {
            // Without a right-hand transform the point is set 0.3 m up and 0.5 m forward of the
            // main rig, so streams and fists still have an anchor on units with no hand.
            return d.rightHand != null ? d.rightHand.position : d.mainRig.position + Vector3.up * 0.3f + d.mainRig.transform.forward * 0.5f;
        }
        static Vector3 Chest(DataHandler d)
        {
            return d.mainRig.position + Vector3.up * 0.25f;
        }
        static Vector3 Flat(Vector3 v)
        {
            // Drops the vertical part and normalises. A vector with squared length 0.001 or less,
            // for example two units stacked on each other, falls back to world forward instead of
            // giving a zero direction.
            v.y = 0; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
        }

        // one line renderer, bent by hand (alpha-blended sprite material)
        internal static LineRenderer Line(Color a, Color b, float w0, float w1, int points = 2)
        {
            // Every line is registered in MC_UnitOps.world. The caller owns the line and destroys
            // it, usually through Kill or at the end of the coroutine that drew it.
            var go = new GameObject("UCPP_AFOLine");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = points;
            lr.startWidth = w0; lr.endWidth = w1;
            // Shader.Find runs only on the first call; after that every line shares lineMat.
            if (lineMat == null) lineMat = new Material(Shader.Find("Sprites/Default"));
            lr.sharedMaterial = lineMat;
            lr.startColor = a; lr.endColor = b;
            lr.numCapVertices = 2;
            MC_UnitOps.world.Add(go);
            return lr;
        }

        /// <summary>
        /// Spreads the renderer's points along a to b, out to fraction k of the way, so k below 1
        /// draws a tendril that is still growing. It needs positionCount of at least 2, because it
        /// divides by n − 1.
        /// </summary>
        static void Bend(LineRenderer lr, Vector3 a, Vector3 b, float k, float wave, float phase)
        {
            int n = lr.positionCount;
            Vector3 side = Vector3.Cross(Flat(b - a), Vector3.up);
            for (int j = 0; j < n; j++)
            {
                // Example: 10 points and k = 0.5 put point 9 halfway from a to b, and the rest
                // evenly between.
                float f = j / (float)(n - 1) * k;
                var p = Vector3.Lerp(a, b, f);
                // The sideways wave is multiplied by sin(f·π), so it is zero at the start and,
                // when k = 1, at the end as well; the line stays pinned to both hands while its
                // middle writhes. The phase argument animates the wave over time.
                p += side * Mathf.Sin(f * 9f + phase) * wave * Mathf.Sin(f * Mathf.PI);
                // Adds an upward arch of 0.6 times the wave height, shaped by the same envelope.
                p += Vector3.up * Mathf.Sin(f * Mathf.PI) * wave * 0.6f;
                lr.SetPosition(j, p);
            }
        }

        // a red stream pulled from one unit's chest into another's hand
        static IEnumerator Transfer(DataHandler from, DataHandler to, float seconds)
        {
            // Two 12-point lines, a wide strand and a thin bright core, bent along the same path
            // each frame so the core sits inside the strand.
            var strand = Line(new Color(1f, 0.1f, 0.15f, 0.9f), new Color(1f, 0.35f, 0.35f, 0.6f), 0.09f, 0.05f, 12);
            var core = Line(new Color(1f, 0.85f, 0.85f, 0.9f), new Color(1f, 0.3f, 0.3f, 0.5f), 0.03f, 0.02f, 12);
            float t0 = Time.time, nextOrb = 0f;
            // Runs for the given seconds, or until the source dies or the receiver loses its rig.
            // The lines are destroyed after the loop in every case.
            while (Time.time < t0 + seconds && MC_PFx.Alive(from) && to != null && to.mainRig != null)
            {
                var a = Chest(from);
                var b = Hand(to);
                float phase = Time.time * 12f;
                Bend(strand, a, b, 1f, 0.25f, phase);
                Bend(core, a, b, 1f, 0.25f, phase);
                float w = 0.07f + 0.05f * Mathf.Sin(Time.time * 30f);
                // Only startWidth pulses, with w between 0.02 and 0.12 scaled by 1.4; the end
                // width stays as created.
                strand.startWidth = w * 1.4f;
                // Starts an Orb coroutine at most every 0.07 s, so a 1.2 s channel launches about
                // 17 orbs.
                if (Time.time > nextOrb)
                {
                    nextOrb = Time.time + 0.07f;
                    R.StartCoroutine(Orb(from, to));
                    MC_Vfx.Burst(a, new Color(1f, 0.1f, 0.12f, 0.9f), 3, 1.5f, 0.12f, 0.35f, -0.2f, 0.2f);
                }
                yield return null;
            }
            Object.Destroy(strand.gameObject);
            Object.Destroy(core.gameObject);
        }

        static IEnumerator Orb(DataHandler from, DataHandler to)
        {
            float t0 = Time.time;
            // Each orb gets a fixed random sideways offset. It is scaled by sin(k·π), so the orb
            // leaves the chest and reaches the hand exactly but bows out in between.
            Vector3 jitter = Random.insideUnitSphere * 0.4f;
            while (Time.time < t0 + 0.35f && from != null && from.mainRig != null && to != null && to.mainRig != null)
            {
                // k runs from 0 to 1 over the orb's 0.35 s flight.
                float k = (Time.time - t0) / 0.35f;
                MC_FxPlus.Glow(Vector3.Lerp(Chest(from), Hand(to), k) + jitter * Mathf.Sin(k * Mathf.PI), new Color(1f, 0.12f, 0.15f, 0.9f), 0.35f, 0.08f, false);
                yield return null;
            }
            // The arrival flash appears only if the receiver still has a rig. It still fires when
            // the source died in flight.
            if (to != null && to.mainRig != null)
                MC_FxPlus.Glow(Hand(to), new Color(1f, 0.2f, 0.2f), 0.6f, 0.15f, false);
        }

        // a tendril that grows from one unit's hand to another's chest and follows it
        static IEnumerator Reach(DataHandler from, DataHandler to, float seconds, LineRenderer[] keep, int index, Color col)
        {
            // The line goes from the dark Ink base at the hand to the given colour at the far end.
            var lr = Line(Ink, col, 0.11f, 0.05f, 10);
            // Writes the line into the caller's array at once, so the caller can Kill it at any
            // time. This coroutine never destroys it: when its loop ends the line stays frozen
            // until the caller's Kill.
            keep[index] = lr;
            float t0 = Time.time, phase = Random.value * 6f;
            while (Time.time < t0 + seconds && lr != null && MC_PFx.Alive(from) && to != null && to.mainRig != null)
            {
                // The tendril reaches full length 0.18 s after it starts.
                float k = Mathf.Clamp01((Time.time - t0) / 0.18f);
                Bend(lr, Hand(from), Chest(to), k, 0.35f, phase + Time.time * 5f);
                yield return null;
            }
        }

        static void Kill(LineRenderer[] lines)
        {
            // Skips null entries, such as slots whose Reach coroutine has not run yet or lines
            // already destroyed by Unity.
            foreach (var lr in lines)
                if (lr != null) Object.Destroy(lr.gameObject);
        }

        static void Smoke(Vector3 at, int n, float size)
        {
            // Two bursts: purple particles, then half as many darker and larger ones. n = 3
            // therefore gives 3 plus 1 particles after integer division.
            MC_Vfx.Burst(at, Purple, n, 1.2f, size, 1f, -0.3f, 0.6f);
            MC_Vfx.Burst(at, new Color(0.05f, 0.03f, 0.07f, 0.8f), n / 2, 0.8f, size * 1.2f, 1.1f, -0.25f, 0.5f);
        }

        static void Stun(DataHandler d, float seconds)
        {
            // Stun is a timed buff stored under the "mc_stun" key with zero numeric values for the
            // given seconds. Nothing happens when MC_TimedBuff.For returns null.
            MC_TimedBuff.For(d)?.Set("mc_stun", 0f, 0f, 0f, seconds);
        }

        // ---------------- All For One ----------------

        static IEnumerator Steal(MC_AbilityCtx c, DataHandler t)
        {
            // Install must run before any steal so the Marked hook exists. Steal itself adds no
            // marks; Search does.
            Install();
            // Reach is at least 3 m. A target farther off ends the coroutine with no effect, even
            // though Run already returned true.
            float reach = Mathf.Max(3f, c.radius);
            if ((t.mainRig.position - c.data.mainRig.position).magnitude > reach) yield break;

            var targets = new List<DataHandler> { t };
            bool mass = MC_AbilityOptions.B(c, NSteal, "t2");
            if (mass)
            {
                // The target count comes from option o1, rounded and clamped to 2–8, and includes
                // the main target. With o1 = 4 the main target is kept and the three nearest other
                // living foes within reach are added.
                int max = Mathf.Clamp(Mathf.RoundToInt(MC_AbilityOptions.F(c, NSteal, "o1")), 2, 8);
                var others = new List<DataHandler>();
                foreach (var f in MC_AnimeKit.Foes(c, c.Pos, reach))
                    if (f != t && MC_PFx.Alive(f)) others.Add(f);
                // Sorting by squared distance keeps the nearest foes when there are more than max
                // allows.
                others.Sort((x, y) => (x.mainRig.position - c.Pos).sqrMagnitude.CompareTo((y.mainRig.position - c.Pos).sqrMagnitude));
                for (int i = 0; i < others.Count && targets.Count < max; i++) targets.Add(others[i]);
            }

            // The channel uses c.duration clamped to 0.5–3 s, and the same value sets stuns,
            // streams, tints and damage ticks.
            float channel = Mathf.Clamp(c.duration, 0.5f, 3f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Grab, 0.2f, 1f, channel, NSteal);
            // Three tendrils per target at index i·3 + j, so one Kill call removes all of them.
            var lines = new LineRenderer[3 * targets.Count];
            for (int i = 0; i < targets.Count; i++)
                for (int j = 0; j < 3; j++)
                    R.StartCoroutine(Reach(c.data, targets[i], channel + 0.2f, lines, i * 3 + j, Red));
            yield return new WaitForSeconds(0.2f);
            // If the main target died during the 0.2 s wind-up, the whole steal is cancelled, even
            // in Mass Steal where the others may still be alive.
            if (!MC_PFx.Alive(t)) { Kill(lines); yield break; }

            MC_AnimeKit.Root(c, channel);
            foreach (var v in targets)
            {
                if (!MC_PFx.Alive(v)) continue;
                Stun(v, channel);
                R.StartCoroutine(Transfer(v, c.data, channel));
            }
            float t0 = Time.time, nextTick = 0f;
            foreach (var v in targets)
                if (MC_PFx.Alive(v) && v.unit != null)
                    R.StartCoroutine(MC_FxPlus.TintBody(v.unit, Red, channel, 0.35f, 8f, 0.3f));
            // The channel ends early when the caster dies or no grabbed unit is alive.
            while (Time.time < t0 + channel && MC_PFx.Alive(c.data))
            {
                bool any = false;
                // Damage ticks every 0.15 s, starting at once because nextTick begins at 0.
                bool tick = Time.time >= nextTick;
                if (tick) nextTick = Time.time + 0.15f;
                foreach (var v in targets)
                {
                    if (!MC_PFx.Alive(v)) continue;
                    any = true;
                    MC_FxPlus.Glow(Chest(v), new Color(1f, 0.1f, 0.15f, 0.5f), 1.1f + 0.3f * Mathf.Sin(Time.time * 20f), 0.1f, false);
                    // Each tick deals amount·0.15/channel, so the whole channel adds up to about
                    // the full amount. For example, 80 damage over 1.2 s is 10 per tick for about
                    // 8 ticks.
                    if (tick) MC_AnimeKit.Hurt(c, v, c.amount * 0.15f / channel, Vector3.zero, 0f);
                }
                if (!any) break;
                yield return null;
            }
            Kill(lines);
            // A caster who died during the channel takes nothing; the tendrils are already gone.
            if (!MC_PFx.Alive(c.data)) yield break;

            MC_FxPlus.Glow(Hand(c.data), Red, 2.2f, 0.4f, true);
            MC_Vfx.Burst(Hand(c.data), Red, 30, 4f, 0.2f, 0.5f, 0f, 0.3f);
            MC_CamShake.Shake(0.12f, 0.2f);
            MC_Vfx.HitStop(0.08f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, Red, 0.35f);
            MC_FloatText.Show(c.data.mainRig.transform, "MINE", Red);

            // With option t1 off, the steal stops at the visuals and damage. Otherwise Mass Steal
            // keeps one ability across all grabbed units, and a single steal takes from the main
            // target, even if that target died during the channel, as long as its handler is not
            // null.
            if (MC_AbilityOptions.B(c, NSteal, "t1"))
            {
                if (mass) TakeBest(c, targets);
                else if (t != null) Take(c, t);
            }
        }

        // Mass Steal: picks one ability among all grabbed units and keeps only that one
        static void TakeBest(MC_AbilityCtx c, List<DataHandler> targets)
        {
            // Builds a profile of the caster's own blueprint: how many enabled slots have each
            // AbAim, and which categories they cover.
            var st = State(c.data);
            var aims = new Dictionary<AbAim, int>();
            var cats = new HashSet<string>();
            UnitBlueprint own = c.host != null ? c.host.Blueprint : null;
            if (own != null)
            {
                // Slots are checked from ab1 to ab32; only those marked enabled in the blueprint
                // count.
                for (int s = 1; s <= 32; s++)
                {
                    if (!MC_UnitPowerStore.B(own, "ab" + s + ".enabled")) continue;
                    var act = MC_AbilityEd.MainAction(own, "ab" + s);
                    aims[act.Aim] = (aims.TryGetValue(act.Aim, out var n) ? n : 0) + 1;
                    cats.Add(act.Category ?? "");
                }
            }
            // The most frequent aim among the caster's own slots becomes the common aim. With no
            // blueprint, or no enabled slot, it stays Self.
            AbAim common = AbAim.Self;
            int most = -1;
            foreach (var p in aims)
                if (p.Value > most) { most = p.Value; common = p.Key; }

            // Gathers every enabled, unsealed scripted slot on every grabbed unit as a candidate.
            var cands = new List<Cand>();
            foreach (var v in targets)
            {
                if (v == null || v.unit == null) continue;
                var vp = v.unit.GetComponent<MC_UnitPowers>();
                if (vp != null && vp.Blueprint != null)
                {
                    for (int s = 1; s <= 32; s++)
                    {
                        if (!MC_UnitPowerStore.B(vp.Blueprint, "ab" + s + ".enabled") || MC_AbilityKit.IsSealed(vp, s)) continue;
                        var act = MC_AbilityEd.MainAction(vp.Blueprint, "ab" + s);
                        // Power is the action's amount with a floor of 20, so a zero-damage
                        // utility ability still scores 20.
                        float power = Mathf.Max(20f, act.Amount);
                        float fit = 1f;
                        // A candidate whose aim differs from the caster's common aim gets ×1.3,
                        // and one in a category the caster already has gets ×1.2. Example: amount
                        // 90 with both gives 90 × 1.56 = 140.4 under Best fit. Both bonuses apply
                        // only when the caster has a blueprint.
                        if (own != null && act.Aim != common) fit *= 1.3f;
                        if (own != null && cats.Contains(act.Category ?? "")) fit *= 1.2f;
                        cands.Add(new Cand { vp = vp, slot = s, from = v, power = power, fit = fit });
                    }
                }
                // Option t3 is read per victim inside the loop. Game abilities are taken only from
                // units without MC_UnitPowers.
                bool vanilla = MC_AbilityOptions.B(c, NSteal, "t3");
                var bp = v.unit.unitBlueprint;
                if (vanilla && bp != null && bp.objectsToSpawnAsChildren != null && vp == null)
                {
                    foreach (var go in bp.objectsToSpawnAsChildren)
                        if (go != null && go.GetComponent<SpecialAbility>() != null)
                            cands.Add(new Cand { ability = go, from = v, power = 40f, fit = 1f });
                }
            }
            // With no candidates at all, this becomes a normal single steal from targets[0], the
            // main target, which may fall back to a trait.
            if (cands.Count == 0) { Take(c, targets[0]); return; }

            int mode = MC_AbilityOptions.I(c, NSteal, "o2");
            int pick = 0;
            // Mode 2 picks uniformly. Otherwise mode 1 scores power alone and any other value
            // scores power × fit. The strict comparison keeps the earliest candidate on a tie.
            if (mode == 2) pick = Random.Range(0, cands.Count);
            else
            {
                float best = -1f;
                for (int i = 0; i < cands.Count; i++)
                {
                    float score = mode == 1 ? cands[i].power : cands[i].power * cands[i].fit;
                    if (score > best) { best = score; pick = i; }
                }
            }
            var k = cands[pick];
            // Mass Steal keeps exactly one ability, so stored quirks and held game abilities are
            // dropped before the new one is added.
            st.quirks.Clear();
            st.DropVanilla();
            if (k.ability != null)
            {
                // If taking a game ability fails, the function returns with the old quirks already
                // cleared and no "STOLEN" text.
                if (!TakeVanilla(c.data, k.from, k.ability, st)) return;
            }
            else
            {
                // The victim's slot is sealed so it can no longer use it, and the blueprint plus
                // slot go into the caster's state for Give, Overload and Stack.
                MC_AbilityKit.Seal(k.vp, k.slot);
                st.Add(k.vp.Blueprint, k.slot);
            }
            // The text shows the prefab name without "(Clone)" for a game ability, or the slot
            // action's Name for a scripted one.
            MC_FloatText.Show(c.data.mainRig.transform, "STOLEN: " + (k.ability != null ? k.ability.name.Replace("(Clone)", "").Trim() : MC_AbilityEd.MainAction(k.vp.Blueprint, "ab" + k.slot).Name), Red);
        }

        // moves one of the game's own abilities from the victim onto the stealer
        static bool TakeVanilla(DataHandler me, DataHandler from, GameObject prefab, MC_AFOState s)
        {
            try
            {
                // Instances are named after their prefab plus "(Clone)", so both sides are
                // stripped and trimmed before comparing.
                string name = prefab.name.Replace("(Clone)", "").Trim();
                foreach (var sa in from.unit.GetComponentsInChildren<SpecialAbility>(true))
                {
                    if (sa != null && sa.gameObject.name.Replace("(Clone)", "").Trim() == name)
                    {
                        // Only the first matching child is destroyed, so a victim with two copies
                        // of one ability keeps the other.
                        Object.Destroy(sa.gameObject);
                        break;
                    }
                }
                // A fresh copy of the blueprint prefab is made as a child of the stealer at its
                // position and rotation. The destroyed instance on the victim is not moved.
                var go = Object.Instantiate(prefab, me.unit.transform.position, me.unit.transform.rotation, me.unit.transform);
                foreach (var tc in go.GetComponentsInChildren<TeamColor>())
                    tc.SetTeamColor(me.team);
                // Kept in held so DropVanilla can remove it when a later Mass Steal replaces it.
                s.held.Add(go);
                return true;
            }
            catch (System.Exception e)
            {
                // Any exception while moving the ability is logged as a warning and reported as
                // false. Destruction on the victim may already have happened by then.
                Debug.LogWarning("UC++ : All For One could not take the game ability '" + prefab.name + "': " + e.Message);
                return false;
            }
        }

        // single steal: a random ability, or a trait if the victim has none
        static void Take(MC_AbilityCtx c, DataHandler t)
        {
            var st = State(c.data);
            var vp = t.unit != null ? t.unit.GetComponent<MC_UnitPowers>() : null;
            if (vp != null && vp.Blueprint != null)
            {
                // Only enabled slots not already sealed can be stolen, so repeated steals on one
                // victim work through its slots one by one.
                var slots = new List<int>();
                for (int s = 1; s <= 32; s++)
                    if (MC_UnitPowerStore.B(vp.Blueprint, "ab" + s + ".enabled") && !MC_AbilityKit.IsSealed(vp, s))
                        slots.Add(s);
                if (slots.Count > 0)
                {
                    int slot = slots[Random.Range(0, slots.Count)];
                    MC_AbilityKit.Seal(vp, slot);
                    st.Add(vp.Blueprint, slot);
                    return;
                }
            }
            // A victim with no stealable slot gives up one of four traits, chosen uniformly: 0
            // parry, 1 speed, 2 toughness, 3 regeneration.
            int trait = Random.Range(0, 4);
            var mine = MC_TimedBuff.For(c.data);
            var theirs = MC_TimedBuff.For(t);
            switch (trait)
            {
                case 0:
                    // The caster gains parry of 60 % of the victim's blueprint skill, at least 15.
                    // For example, skill 50 gives 30, while the victim gets −100.
                    float skill = t.unit != null ? MC_Guard.Skill(t.unit.unitBlueprint) : 0f;
                    MC_Guard.Bonus(c.data, Mathf.Max(15f, skill * 0.6f));
                    MC_Guard.Bonus(t, -100f);
                    break;
                case 1:
                    // Speed and toughness are opposite timed buffs on the two units, each lasting
                    // 999 s. Nothing happens for a unit whose MC_TimedBuff.For returns null.
                    mine?.Set("afo_speed", 1.25f, 0.15f, 0f, 999f);
                    theirs?.Set("afo_slowed", 0.7f, 0f, 0f, 999f);
                    break;
                case 2:
                    mine?.Set("afo_tough", 1f, 0f, 0.15f, 999f);
                    theirs?.Set("afo_frail", 1f, 0f, -0.2f, 999f);
                    break;
                default:
                    // Regeneration is added straight to the state as 8 more per step of whatever
                    // reads st.regen. Unlike the other traits, the victim loses nothing.
                    st.regen += 8f;
                    break;
            }
            // Only trait steals reach this count; a slot steal returns above.
            st.traits++;
        }

        static void Smack(Vector3 at, Vector3 dir, float big)
        {
            // big scales every part of the impact. big = 1 gives 0.09 s hit stop and 22 streaks;
            // big = 2, as Combo uses, gives 0.15 s and 36.
            MC_Vfx.HitStop(0.03f + 0.06f * big);
            MC_CamShake.Shake(0.12f * big, 0.12f + 0.15f * big);
            MC_FxPlus.Glow(at, Color.white, 1f + big * 1.5f, 0.15f, true);
            MC_FxPlus.Glow(at, Red, 0.8f + big, 0.3f, false);
            MC_FxPlus.Streaks(at, new Color(1f, 0.25f, 0.25f), Mathf.RoundToInt(8f + 14f * big), 9f, 0.3f, 0.07f, 0.4f);
            MC_Fx3.Punch(at, dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward, Red, 0.6f + 0.7f * big);
        }

        static IEnumerator Dash(MC_AbilityCtx c, Vector3 offset, int steps)
        {
            // Splits the offset into equal per-frame moves, one step each frame. For example, 10 m
            // over 5 steps moves 2 m a frame. Max(1, steps) avoids dividing by zero.
            Vector3 step = offset / Mathf.Max(1, steps);
            for (int i = 0; i < steps && MC_PFx.Alive(c.data); i++)
            {
                // Each step goes through SafeOffset from the current position, so the dash path is
                // adjusted step by step, not planned ahead.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, step));
                // A ghost image is left on every other step.
                if (c.data.unit != null && i % 2 == 0)
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, new Color(0.3f, 0.05f, 0.1f, 0.4f), 0.3f);
                Smoke(c.Feet + Vector3.up * 0.2f, 3, 0.4f);
                yield return null;
            }
        }

        static IEnumerator Gather(DataHandler d, float seconds, Color col)
        {
            float t0 = Time.time;
            while (Time.time < t0 + seconds && MC_PFx.Alive(d))
            {
                // k runs from 0 to 1 over the gather time: the hand glow brightens and grows while
                // the spawn sphere shrinks from 1.3 m to 0.8 m.
                float k = (Time.time - t0) / seconds;
                var hand = Hand(d);
                MC_FxPlus.Glow(hand, new Color(col.r, col.g, col.b, 0.4f + 0.4f * k), 0.5f + k, 0.1f, false);
                var p = hand + Random.onUnitSphere * (1.3f - k * 0.5f);
                // Each particle streak covers three quarters of the way toward the hand, so the
                // energy seems to be drawn in.
                MC_FxPlus.Beam(new[] { p, Vector3.Lerp(p, hand, 0.75f) }, new Color(0.25f, 0.05f, 0.3f, 0.7f), 0.03f, 0.12f, 0.7f);
                yield return new WaitForSeconds(0.04f);
            }
        }

        /// <summary>
        /// Chooses the nearest living unit other than the caster from MC_AbilityKit.Near within
        /// max(3, radius). Because best starts at that radius and shrinks, only closer units can
        /// replace the choice.
        /// </summary>
        static void Give(MC_AbilityCtx c)
        {
            DataHandler ally = null;
            float best = Mathf.Max(3f, c.radius);
            foreach (var d in MC_AbilityKit.Near(c, c.Pos, best, true))
            {
                if (d == c.data || !MC_PFx.Alive(d)) continue;
                float dist = (d.mainRig.position - c.Pos).magnitude;
                if (dist < best) { best = dist; ally = d; }
            }
            // With no ally in range nothing happens: no pose, stream or text.
            if (ally == null) return;

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Reach, 0.15f, 1f, 0.8f, NGive);
            R.StartCoroutine(Transfer(c.data, ally, 0.8f));
            MC_FloatText.Show(ally.mainRig.transform, "QUIRK GIVEN", Red);
            if (ally.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(ally.unit, Red, 1.2f, 0.3f, 6f, 0.3f));

            // State() adds an empty MC_AFOState if needed, so a caster who never stole still
            // reaches the buff path below.
            var st = State(c.data);
            var vp = ally.unit != null ? ally.unit.GetComponent<MC_UnitPowers>() : null;
            // A real quirk is handed over only if the ally has MC_UnitPowers to host it.
            // Otherwise, or with nothing stored, the ally gets the 12 s "afo_gift" buff instead.
            if (vp != null && st.Count > 0 && st.quirks.Count > 0)
            {
                // The last stored quirk, the most recent steal, is removed from the caster, so
                // Stack and Overload lose it too.
                var q = st.quirks[st.quirks.Count - 1];
                st.quirks.RemoveAt(st.quirks.Count - 1);
                // The quirk lives in a new MC_GivenQuirk component on the ally, pointing at the
                // ally's powers and the source blueprint and slot. Each give adds another such
                // component.
                var given = ally.unit.gameObject.AddComponent<MC_GivenQuirk>();
                given.host = vp;
                given.bp = q.bp;
                given.slot = q.slot;
                return;
            }
            MC_TimedBuff.For(ally)?.Set("afo_gift", 1.2f, 0.25f, 0.15f, 12f);
            MC_FxPlus.Glow(Chest(ally), Red, 1.6f, 0.5f, false);
            MC_FxPlus.Shockwave(MC_PFx.Ground(ally.mainRig.position), 0.2f, 2f, Red, 0.4f);
        }

        static IEnumerator Overload(MC_AbilityCtx c, DataHandler t)
        {
            var st = c.data.unit.GetComponent<MC_AFOState>();
            // With no state or no stored quirks this waits on an Air Cannon at normal scale and
            // ends.
            if (st == null || st.quirks.Count == 0)
            {
                yield return AirCannon(c, t, 1f);
                yield break;
            }
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Charge, 0.3f, 1f, 0.6f, null);
            var arm = MC_AFOArm.On(c.data);
            if (arm != null) arm.Pulse(2f, 1.2f);
            MC_Banner.Show("ALL FOR ONE", Red);
            MC_FxPlus.Glow(Chest(c.data), Red, 2.5f, 0.5f, true);
            Smoke(c.Feet, 30, 0.9f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, new Color(0.3f, 0.05f, 0.15f), 0.4f);
            MC_CamShake.Shake(0.15f, 0.3f);
            yield return new WaitForSeconds(0.35f);

            // Quirks are drawn at random without replacement from a copy, so the stored list stays
            // whole and no quirk fires twice in one overload.
            var list = new List<MC_AFOState.Quirk>(st.quirks);
            // Fires at least one and at most the count setting, capped by how many quirks are
            // stored. For example, count 3 with 2 quirks fires 2.
            int n = Mathf.Min(Mathf.Max(1, c.count), list.Count);
            for (int i = 0; i < n; i++)
            {
                int pick = Random.Range(0, list.Count);
                var q = list[pick];
                list.RemoveAt(pick);
                // A quirk fires only with a blueprint and a casting host; otherwise the pick is
                // used up and only the 0.25 s wait passes.
                if (q.bp != null && c.host != null)
                {
                    MC_FxPlus.Glow(Hand(c.data), Red, 1.4f, 0.2f, true);
                    // The stolen slot fires through the caster's own host, with the source
                    // blueprint passed in so the victim's action definition is used.
                    MC_AbilityKit.Fire(c.host, q.slot, false, 1f, q.bp);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        static IEnumerator AirCannon(MC_AbilityCtx c, DataHandler t, float scale)
        {
            var arm = MC_AFOArm.On(c.data);
            if (arm != null) arm.Pulse(1.6f, 1f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Blast, 0.35f, 1f, 0.5f, NAirCannon);
            MC_AnimeKit.Root(c, 0.8f);
            R.StartCoroutine(Gather(c.data, 0.35f, new Color(0.85f, 0.9f, 1f)));
            yield return new WaitForSeconds(0.35f);
            if (!MC_PFx.Alive(c.data)) yield break;

            // Aims at the living target on the ground plane, or straight ahead from the caster's
            // facing if the target died during the 0.35 s gather.
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
            // Length is at least 6 m. Damage grows with Stack and with scale, so Overload's
            // fallback at scale 1 equals a normal cast.
            float len = Mathf.Max(6f, c.radius) * scale;
            float dmg = c.amount * Stack(c) * scale;
            Vector3 origin = Hand(c.data);
            // Rings overlap, so this set makes sure each foe is hurt once per blast.
            var hit = new HashSet<DataHandler>();
            MC_Vfx.HitStop(0.05f * scale);
            MC_CamShake.Shake(0.3f * scale, 0.35f);
            MC_CamShake.FovPunch(-6f * scale, 0.35f);
            MC_Waves.Ring(origin, 2.5f * scale, 0.4f, 0.8f);
            MC_FxPlus.Glow(origin, Color.white, 2f * scale, 0.15f, true);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            for (int i = 1; i <= 10; i++)
            {
                float along = len * i / 10f;
                // The cone widens with distance. With length 16 the ten rings sit 1.6 m apart, and
                // the last has radius 1 + 16 × 0.3 = 5.8 m.
                float rad = 1f + along * 0.3f;
                Vector3 center = origin + dir * along;
                var ring = new Vector3[15];
                for (int j = 0; j < ring.Length; j++)
                {
                    // Dividing by Length − 1 places the last of the 15 points at 2π, on top of the
                    // first, which closes the drawn ring.
                    float ang = j * Mathf.PI * 2f / (ring.Length - 1);
                    ring[j] = center + (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang)) * rad * 0.6f;
                }
                MC_FxPlus.Beam(ring, new Color(0.9f, 0.95f, 1f, 0.55f), 0.1f, 0.25f, 0.7f);
                MC_FxPlus.Glow(center, new Color(0.9f, 0.95f, 1f, 0.35f), rad * 1.6f, 0.25f, false);
                MC_Vfx.Burst(MC_PFx.Ground(center) + Vector3.up * 0.15f, MC_Crush2.Dust, 12, 3f + rad, 0.6f, 0.8f, 0.05f, rad * 0.6f);
                MC_PFx.Pulse(MC_PFx.Ground(center), 0.2f, rad, new Color(1f, 1f, 1f, 0.5f), 0.1f, 0.35f);
                // Hits use the ring's full radius around its centre, while the drawn ring uses 0.6
                // of that radius.
                foreach (var f in MC_AnimeKit.Foes(c, center, rad))
                {
                    if (!hit.Add(f)) continue;
                    MC_AnimeKit.Hurt(c, f, dmg, dir * (16f * scale), 5f * scale);
                    MC_FxPlus.Streaks(Chest(f), Color.white, 10, 8f, 0.25f, 0.06f, 0.3f);
                }
                // Rings go out one every 0.025 s, so the blast sweeps forward over about a quarter
                // second instead of landing all at once.
                yield return new WaitForSeconds(0.025f);
            }
            MC_Vfx.Crater(MC_PFx.Ground(origin + dir * len), 1.5f * scale);
            MC_Rocks.Burst(MC_PFx.Ground(origin + dir * len) + Vector3.up * 0.3f, 8, 6f, 0.2f);
        }

        static IEnumerator Combo(MC_AbilityCtx c, DataHandler t)
        {
            var arm = MC_AFOArm.On(c.data);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Charge, 1.2f, 1f, 0.6f, NCombo);
            MC_AnimeKit.Root(c, 1.4f);
            MC_FloatText.Show(c.data.mainRig.transform, "Kinetic Boost x Spring-like Bones x Strength Enhancer x4 x Air Cannon", Red);
            var lumps = new List<GameObject>();
            float t0 = Time.time;
            // The 1.2 s charge grows the arm's swell from 1 to 3.4 and, each frame with 30 %
            // chance, adds a lump, up to 12.
            while (Time.time < t0 + 1.2f && MC_PFx.Alive(c.data))
            {
                float k = (Time.time - t0) / 1.2f;
                if (arm != null) arm.swell = 1f + k * 2.4f;
                if (lumps.Count < 12 && Random.value < 0.3f) lumps.Add(Lump(c.data));
                var hand = Hand(c.data);
                for (int i = 0; i < lumps.Count; i++)
                {
                    if (lumps[i] == null) continue;
                    // Lumps are placed along their own random up axes away from the hand, so they
                    // spread out as k grows.
                    lumps[i].transform.position = hand + lumps[i].transform.up * (0.25f + 0.25f * k);
                    lumps[i].transform.localScale = Vector3.one * (0.25f + 0.4f * k);
                }
                if (Random.value < 0.3f) Smoke(hand, 4, 0.5f);
                if (Random.value < 0.2f) MC_Vfx.Lightning(hand, hand + Random.onUnitSphere * 0.9f, Red, 0.04f, 0.15f, 4, 0.3f);
                MC_CamShake.Shake(0.03f + 0.07f * k, 0.1f);
                yield return null;
            }
            // If either unit died while charging, the lumps and arm swell are reset and no punch
            // happens.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                Clear(lumps);
                if (arm != null) arm.swell = 1f;
                yield break;
            }

            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            float dist = (t.mainRig.position - c.Pos).magnitude;
            if (dist > 2.5f)
            {
                MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), 0.3f, 3f, Red, 0.3f);
                // Beyond 2.5 m the caster dashes toward the target, stopping 1.8 m short and
                // covering at most 14 m, in 6 frames.
                yield return Dash(c, dir * Mathf.Min(dist - 1.8f, 14f), 6);
            }
            Clear(lumps);
            if (arm != null) arm.swell = 1f;
            if (!MC_PFx.Alive(c.data)) yield break;

            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.05f, 1f, 0.5f, NCombo);
            Vector3 fist = Hand(c.data);
            float dmg = c.amount * Stack(c);
            Smack(fist, dir, 2f);
            MC_Vfx.HitStop(0.12f);
            MC_CamShake.Shake(0.6f, 0.7f);
            MC_CamShake.FovPunch(-12f, 0.5f);
            MC_FxPlus.Glow(fist, new Color(1f, 0.95f, 0.9f), 6f, 0.4f, true);
            MC_FxPlus.Glow(fist, Red, 4f, 0.6f, false);
            MC_Waves.Ring(fist, 8f, 0.7f, 1.2f);
            // The target takes the full hit only if it is within 4 m after the dash. A target that
            // moved away is spared while the shockwave below still lands.
            if (MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < 4f)
                MC_AnimeKit.Hurt(c, t, dmg, dir * 30f, 10f);
            // The shockwave zone is centred half the wave length ahead of the fist with radius 0.6
            // × wave. With radius 22 that is 11 m ahead and 13.2 m wide, hitting everyone but the
            // target for 45 % damage.
            float wave = Mathf.Max(8f, c.radius);
            foreach (var f in MC_AnimeKit.Foes(c, fist + dir * wave * 0.5f, wave * 0.6f))
                if (f != t) MC_AnimeKit.Hurt(c, f, dmg * 0.45f, Flat(f.mainRig.position - c.Pos) * 18f, 6f);

            Vector3 side = Vector3.Cross(Vector3.up, dir);
            for (int m = 1; m <= 8; m++)
            {
                Vector3 g = MC_PFx.Ground(fist + dir * wave * m / 8f);
                MC_Vfx.Burst(g + Vector3.up * 0.2f, MC_Crush2.Dust, 24, 6f, 1f, 1f, 0.05f, 1.5f + m * 0.4f);
                MC_PFx.Pulse(g, 0.3f, 2f + m, new Color(1f, 1f, 1f, 0.6f), 0.15f, 0.5f);
                var ring = new Vector3[17];
                for (int p = 0; p < ring.Length; p++)
                {
                    // Same closed-ring layout as Air Cannon, with 17 points; each ring is 0.5 m
                    // wider than the one before it.
                    float ang = p * Mathf.PI * 2f / (ring.Length - 1);
                    ring[p] = g + Vector3.up + (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang)) * (1f + m * 0.5f);
                }
                MC_FxPlus.Beam(ring, new Color(1f, 0.9f, 0.9f, 0.5f), 0.14f, 0.35f, 0.7f);
            }
            MC_Vfx.Crater(MC_PFx.Ground(fist + dir * 2f), 4f);
            MC_Rocks.Burst(MC_PFx.Ground(fist + dir * 2f), 24, 10f, 0.25f);
        }

        /// <summary>
        /// Destroys each surviving lump after a smoke puff at its position, then empties the list
        /// so later code sees no stale entries.
        /// </summary>
        static void Clear(List<GameObject> gs)
        {
            foreach (var g in gs)
            {
                if (g == null) continue;
                AshOrSmoke(g.transform.position);
                Object.Destroy(g);
            }
            gs.Clear();
        }

        static void AshOrSmoke(Vector3 at)
        {
            Smoke(at, 3, 0.3f);
        }

        static GameObject Lump(DataHandler d)
        {
            // The lump is a plain sphere with its collider destroyed, so it cannot push units or
            // block hits.
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(go.GetComponent<Collider>());
            var rend = go.GetComponent<Renderer>();
            if (lumpMat == null) lumpMat = new Material(Shader.Find("Standard"));
            rend.sharedMaterial = lumpMat;
            // The colour goes through a property block, so the shared lumpMat stays untouched and
            // each lump picks brown or grey on its own.
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", Random.value < 0.5f ? new Color(0.35f, 0.25f, 0.2f) : new Color(0.22f, 0.22f, 0.26f));
            rend.SetPropertyBlock(block);
            go.transform.rotation = Random.rotation;
            go.transform.position = Hand(d);
            go.transform.localScale = Vector3.one * 0.2f;
            MC_UnitOps.world.Add(go);
            return go;
        }

        static IEnumerator Rivet(MC_AbilityCtx c, DataHandler t)
        {
            float reach = Mathf.Max(3f, c.radius);
            // Allows 2 m past the reach, since the lunge closes the gap. A farther target ends the
            // coroutine with no effect.
            if ((t.mainRig.position - c.Pos).magnitude > reach + 2f) yield break;
            var arm = MC_AFOArm.On(c.data);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Lunge, 0.3f, 1f, 0.3f, NRivet);
            if (arm != null) arm.swell = 1.8f;
            R.StartCoroutine(Gather(c.data, 0.3f, Red));
            yield return new WaitForSeconds(0.3f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                if (arm != null) arm.swell = 1f;
                yield break;
            }
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            float dist = (t.mainRig.position - c.Pos).magnitude;
            // Past 1.8 m the caster dashes to 1.4 m from the target over 5 frames.
            if (dist > 1.8f) yield return Dash(c, dir * (dist - 1.4f), 5);

            // The stab lands only if the target is within 2.6 m after the dash. A miss shows only
            // smoke at the hand.
            if (MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < 2.6f)
            {
                MC_AnimeKit.Hurt(c, t, c.amount * Stack(c), dir * 12f, 2f);
                MC_HeroKits.Stun(t, 0.4f);
                Vector3 at = Chest(t);
                Smack(at, dir, 1f);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 sd = (dir + Random.insideUnitSphere * 0.5f).normalized;
                    // Eight spikes burst roughly along the lunge direction, scattered by up to
                    // half a unit sphere, each 1.3–2.0 m long.
                    R.StartCoroutine(Spike(at, sd, 1.3f + Random.value * 0.7f, 0.45f));
                }
                MC_Vfx.Burst(at, new Color(0.6f, 0.02f, 0.05f), 24, 5f, 0.15f, 0.5f, 0.6f, 0.2f);
                MC_SeriesLook.Blood(at + dir * 0.4f, 1f);
            }
            else
            {
                Smoke(Hand(c.data), 8, 0.4f);
            }
            yield return new WaitForSeconds(0.3f);
            if (arm != null) arm.swell = 1f;
        }

        static IEnumerator Spike(Vector3 from, Vector3 dir, float length, float life)
        {
            var lr = Line(Ink, Red, 0.08f, 0.01f, 2);
            float t0 = Time.time;
            while (Time.time < t0 + life && lr != null)
            {
                // A spike grows to full length in 0.06 s and shrinks over the last 40 % of its
                // life. With life 0.45 the shrinking starts at 0.27 s.
                float grow = Mathf.Clamp01((Time.time - t0) / 0.06f);
                float fade = 1f - Mathf.Clamp01((Time.time - t0 - life * 0.6f) / (life * 0.4f));
                lr.SetPosition(0, from);
                lr.SetPosition(1, from + dir * length * grow * fade);
                yield return null;
            }
            if (lr != null) Object.Destroy(lr.gameObject);
        }

        static IEnumerator Spear(MC_AbilityCtx c, DataHandler t)
        {
            // Reach is at least 4 m. Extra victims must be within a fixed 5 m of the target and
            // also within reach of the caster.
            float reach = Mathf.Max(4f, c.radius);
            if ((t.mainRig.position - c.Pos).magnitude > reach) yield break;
            var foes = new List<DataHandler> { t };
            foreach (var f in MC_AnimeKit.Foes(c, t.mainRig.position, 5f))
            {
                // The list is capped at max(1, count) including the main target, so count 5 means
                // the target plus up to 4 others.
                if (foes.Count >= Mathf.Max(1, c.count)) break;
                if (f != t && (f.mainRig.position - c.Pos).magnitude < reach) foes.Add(f);
            }
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Reach, 0.2f, 1f, 0.8f, NSpear);
            yield return new WaitForSeconds(0.15f);
            var lines = new LineRenderer[foes.Count];
            for (int i = 0; i < foes.Count; i++)
                R.StartCoroutine(Reach(c.data, foes[i], 0.9f, lines, i, new Color(0.35f, 0.05f, 0.08f)));
            yield return new WaitForSeconds(0.2f);

            bool first = true;
            foreach (var f in foes)
            {
                if (!MC_PFx.Alive(f)) continue;
                MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f);
                MC_Vfx.Burst(Chest(f), new Color(0.6f, 0.02f, 0.05f), 12, 3f, 0.12f, 0.4f, 0.5f, 0.15f);
                MC_SeriesLook.Blood(Chest(f), 0.6f);
                MC_HeroKits.Stun(f, 0.7f);
                // Only the first living victim triggers hit stop and camera shake.
                if (first)
                {
                    first = false;
                    MC_Vfx.HitStop(0.06f);
                    MC_CamShake.Shake(0.15f, 0.2f);
                }
            }
            yield return new WaitForSeconds(0.15f);

            float t0 = Time.time;
            while (Time.time < t0 + 0.4f && MC_PFx.Alive(c.data))
            {
                foreach (var f in foes)
                {
                    if (!MC_PFx.Alive(f)) continue;
                    Vector3 pull = c.Pos - f.mainRig.position;
                    // Only victims farther than 1.6 m are pulled. The flat pull runs at 20 m/s and
                    // is clamped to leave 1.4 m, so no one is dragged into the caster.
                    if (pull.magnitude > 1.6f)
                        MC_UnitOps.Move(f, Vector3.ClampMagnitude(Flat(pull) * 20f * Time.deltaTime, pull.magnitude - 1.4f));
                }
                yield return null;
            }
            Kill(lines);
        }

        static IEnumerator Forced(MC_AbilityCtx c, DataHandler t)
        {
            // Reach is at least 3 m. A farther target ends the coroutine with no effect.
            if ((t.mainRig.position - c.Pos).magnitude > Mathf.Max(3f, c.radius)) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Reach, 0.15f, 1f, 1f, NForced);
            var lines = new LineRenderer[3];
            R.StartCoroutine(Reach(c.data, t, 1.2f, lines, 0, Purple));
            R.StartCoroutine(Reach(c.data, t, 1.2f, lines, 1, Red));
            R.StartCoroutine(Reach(c.data, t, 1.2f, lines, 2, Red));
            yield return new WaitForSeconds(0.25f);
            if (!MC_PFx.Alive(t)) { Kill(lines); yield break; }

            MC_HeroKits.Stun(t, 0.3f);
            if (t.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(t.unit, Red, 1.2f, 0.35f, 10f, 0.4f));
            MC_FloatText.Show(t.mainRig.transform, "OVERLOAD", Red);
            var vp = t.unit != null ? t.unit.GetComponent<MC_UnitPowers>() : null;
            var slots = new List<int>();
            // Only enabled, unsealed slots of a target with MC_UnitPowers can be forced. Game
            // units get the damage and effects only.
            if (vp != null && vp.Blueprint != null)
            {
                for (int s = 1; s <= 32; s++)
                    if (MC_UnitPowerStore.B(vp.Blueprint, "ab" + s + ".enabled") && !MC_AbilityKit.IsSealed(vp, s))
                        slots.Add(s);
            }
            // At least one forced cast. Damage is split evenly across casts, so 90 damage over 2
            // casts is 45 each, 0.3 s apart.
            int casts = Mathf.Max(1, c.count);
            for (int n = 0; n < casts && MC_PFx.Alive(t); n++)
            {
                Vector3 at = Chest(t);
                MC_FxPlus.Glow(at, n % 2 == 0 ? Red : Purple, 1.8f, 0.2f, true);
                for (int e = 0; e < 3; e++)
                    MC_Vfx.Lightning(at, at + Random.onUnitSphere * 1.6f, Red, 0.06f, 0.2f, 6, 0.4f);
                MC_FxPlus.Streaks(at, Red, 10, 6f, 0.25f, 0.06f, 0f);
                if (slots.Count > 0)
                    MC_AbilityKit.Fire(vp, slots[Random.Range(0, slots.Count)], false, 0.5f, null);
                MC_AnimeKit.Hurt(c, t, c.amount / casts, MC_ShigaExt.Flat(Random.onUnitSphere) * 2f, 1f);
                MC_Vfx.HitStop(0.03f);
                yield return new WaitForSeconds(0.3f);
            }
            MC_HeroKits.Stun(t, 0.6f);
            Kill(lines);
        }

        // ---------------- Warp Gate ----------------

        static GameObject Portal(Vector3 ground, float size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The portal is a flattened cylinder with its collider destroyed; it starts at scale
            // 0.1 and Iris opens it.
            Object.Destroy(go.GetComponent<Collider>());
            var rend = go.GetComponent<Renderer>();
            if (portalMat == null)
            {
                portalMat = new Material(Shader.Find("Sprites/Default"));
                portalMat.color = new Color(0.05f, 0.02f, 0.08f, 0.92f);
            }
            rend.sharedMaterial = portalMat;
            go.transform.position = ground + Vector3.up * 0.03f;
            go.transform.localScale = new Vector3(0.1f, 0.01f, 0.1f);
            MC_UnitOps.world.Add(go);
            Smoke(ground + Vector3.up * 0.2f, 20, 0.7f);
            MC_FxPlus.Glow(ground + Vector3.up * 0.2f, Purple, size * 1.4f, 0.8f, false);
            // Iris owns the portal's lifetime and destroys it after 1.4 s. The returned object is
            // only for changing its pose right away.
            R.StartCoroutine(Iris(go, size, 1.4f));
            return go;
        }

        static IEnumerator Iris(GameObject g, float size, float life)
        {
            float t0 = Time.time;
            while (g != null && Time.time < t0 + life)
            {
                float age = Time.time - t0;
                // Opens over 0.15 s, stays fully open, then closes over the last 0.2 s. With life
                // 1.4 at age 1.3 the scale factor is 0.1 / 0.2 = 0.5.
                float open = age < 0.15f ? age / 0.15f : age > life - 0.2f ? (life - age) / 0.2f : 1f;
                float r = size * Mathf.Clamp01(open);
                g.transform.localScale = new Vector3(r, 0.01f, r);
                g.transform.Rotate(Vector3.up, 200f * Time.deltaTime, Space.Self);
                if (Random.value < 0.4f)
                    MC_Vfx.Burst(g.transform.position + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward * r * 0.5f, Purple, 2, 0.6f, 0.4f, 0.6f, -0.3f, 0.1f);
                yield return null;
            }
            if (g != null) Object.Destroy(g);
        }

        static IEnumerator Warp(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.2f, 1f, 0.5f, NWarp);
            // A target within 5 m is always swallowed. Beyond 5 m there is a 60 % chance to step
            // through behind it instead.
            if ((t.mainRig.position - c.Pos).magnitude > 5f && Random.value < 0.6f)
            {
                // step through behind the target
                Portal(c.Feet, 2f);
                yield return new WaitForSeconds(0.35f);
                if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
                // The exit point is 1.6 m past the target, on the flat line from the caster
                // through it.
                Vector3 behind = t.mainRig.position + Flat(t.mainRig.position - c.Pos) * 1.6f;
                Portal(MC_PFx.Ground(behind), 2f);
                yield return new WaitForSeconds(0.1f);
                if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
                // Moving through SafeOffset lets the final spot differ from the planned one, so
                // the punch direction is worked out again from the new position.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, behind - c.Pos));
                Smoke(c.Pos, 16, 0.6f);
                yield return new WaitForSeconds(0.1f);
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.05f, 1f, 0.3f, null);
                    Vector3 dir = Flat(t.mainRig.position - c.Pos);
                    MC_AnimeKit.Hurt(c, t, c.amount, dir * 8f, 2f);
                    Smack(Chest(t), dir, 0.7f);
                }
                yield break;
            }

            // swallow the target and drop it from the air
            Portal(MC_PFx.Ground(t.mainRig.position), 2.4f);
            MC_HeroKits.Stun(t, 0.8f);
            float t0 = Time.time;
            while (Time.time < t0 + 0.35f && MC_PFx.Alive(t))
            {
                // For 0.35 s the target is pushed downward each frame so it seems to sink into the
                // portal.
                MC_UnitOps.Impulse(t, Vector3.down * 1.5f);
                yield return null;
            }
            if (!MC_PFx.Alive(t)) yield break;
            // The throw goes away from the caster by max(5, radius) metres and 7 m up. With radius
            // 14 the target lands about 14 m out, dropped from height.
            Vector3 throwBy = Flat(t.mainRig.position - c.Pos) * Mathf.Max(5f, c.radius) + Vector3.up * 7f;
            MC_UnitOps.Move(t, MC_UnitOps.SafeOffset(t.mainRig.position, throwBy));
            var exit = Portal(t.mainRig.position + Vector3.up * 0.5f, 2.2f);
            // The exit portal is flipped 180° about X so it hangs open downward above the target.
            if (exit != null) exit.transform.rotation = Quaternion.Euler(180f, 0f, 0f);
            MC_UnitOps.Impulse(t, Vector3.down * 6f);
            t0 = Time.time;
            // Waits up to 2 s. After the first 0.3 s it also stops once vertical speed drops below
            // 1, which is taken as the landing.
            while (Time.time < t0 + 2f && MC_PFx.Alive(t) && !(Time.time > t0 + 0.3f && Mathf.Abs(t.mainRig.velocity.y) < 1f))
                yield return null;
            if (MC_PFx.Alive(t))
            {
                Vector3 g = MC_PFx.Ground(t.mainRig.position);
                // Fall damage is the full amount and is dealt even if the 2 s limit ran out before
                // the target landed.
                MC_AnimeKit.Hurt(c, t, c.amount, Vector3.zero, 0f);
                MC_Vfx.Burst(g + Vector3.up * 0.2f, MC_Crush2.Dust, 20, 4f, 0.6f, 0.8f, 0.05f, 0.8f);
                MC_FxPlus.Shockwave(g, 0.2f, 2.5f, new Color(0.6f, 0.55f, 0.5f), 0.3f);
                MC_CamShake.Shake(0.15f, 0.2f);
            }
        }

        // ---------------- Hero and Villain kits ----------------

        static IEnumerator Search(MC_AbilityCtx c)
        {
            // Registers the damage hook that makes the marks count.
            Install();
            float range = Mathf.Max(5f, c.radius);
            // Range is at least 5 m and the marks last at least 2 s, both measured from the cast,
            // not from the 0.3 s delay.
            float until = Time.time + Mathf.Max(2f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.3f, 1f, 0.6f, NSearch);
            yield return new WaitForSeconds(0.3f);
            MC_PFx.Pulse(c.Feet, 0.5f, range, new Color(1f, 0.15f, 0.2f, 0.6f), 0.12f, 1.2f);
            MC_FxPlus.Shockwave(c.Feet, 0.5f, range, new Color(1f, 0.15f, 0.2f, 0.5f), 0.8f);
            var found = MC_AnimeKit.Foes(c, c.Pos, range);
            foreach (var f in found)
            {
                // Each foe found is marked for the caster's team until the shared expiry time.
                marks[f] = new KeyValuePair<Team, float>(c.data.team, until);
                MC_Vfx.Lightning(Chest(c.data) + Vector3.up * 0.4f, Chest(f), new Color(1f, 0.15f, 0.2f, 0.5f), 0.02f, 0.3f, 6, 0.2f);
            }
            MC_FloatText.Show(c.data.mainRig.transform, "SEARCH: " + found.Count, Red);
            // This loop keeps glowing over the marked units until expiry even if the caster dies.
            // The marks in the dictionary do not depend on it.
            while (Time.time < until)
            {
                foreach (var f in found)
                    if (MC_PFx.Alive(f))
                        MC_FxPlus.Glow(f.mainRig.position + Vector3.up * 1.4f, new Color(1f, 0.1f, 0.15f, 0.7f), 0.35f, 0.5f, true);
                yield return new WaitForSeconds(0.5f);
            }
        }

        static void Absorb(MC_AbilityCtx c)
        {
            // The reduction option is clamped to 0–80 % and sent as a fraction: 35 gives 0.35, 120
            // is cut to 0.8.
            float cut = Mathf.Clamp(c.amount, 0f, 80f) / 100f;
            // Applied as one timed buff, at least 1 s long, with no coroutine to maintain it.
            MC_TimedBuff.For(c.data)?.Set("afo_absorb", 1f, 0f, cut, Mathf.Max(1f, c.duration));
            MC_FxPlus.Glow(Chest(c.data), new Color(0.4f, 0.3f, 0.5f, 0.5f), 1.8f, 0.4f, false);
            MC_FxPlus.Shockwave(c.Feet, 1.5f, 0.3f, new Color(0.4f, 0.3f, 0.5f), 0.4f);
            if (c.data.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(0.35f, 0.25f, 0.45f), 1.2f, 0.4f, 4f, 0.2f));
        }

        static IEnumerator Regen(MC_AbilityCtx c)
        {
            float secs = Mathf.Max(1f, c.duration);
            // Healing comes in ticks 0.25 s apart. 600 over 5 s is 20 ticks of 30, which stop
            // early if the caster dies.
            float per = c.amount / (secs / 0.25f);
            MC_FloatText.Show(c.data.mainRig.transform, "REGENERATION", new Color(0.8f, 0.15f, 0.2f));
            if (c.data.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(0.6f, 0.1f, 0.12f), secs, 0.25f, 3f, 0.2f));
            float t0 = Time.time;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                MC_PFx.Heal(c.data, per);
                Vector3 a = Chest(c.data) + Random.insideUnitSphere * 0.4f;
                MC_Vfx.Burst(a, new Color(0.55f, 0.08f, 0.1f, 0.9f), 5, 0.8f, 0.14f, 0.5f, -0.1f, 0.1f);
                MC_FxPlus.Glow(a, new Color(0.9f, 0.2f, 0.25f, 0.5f), 0.4f, 0.2f, false);
                Vector3 b = Chest(c.data) + Random.insideUnitSphere * 0.35f;
                MC_FxPlus.Beam(new[] { a, b }, new Color(0.7f, 0.1f, 0.12f, 0.7f), 0.03f, 0.2f, 0.7f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        static IEnumerator Lightning(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Reach, 0.25f, 1f, 0.6f, NLightning);
            float t0 = Time.time;
            while (Time.time < t0 + 0.25f && MC_PFx.Alive(c.data))
            {
                Vector3 hand = Hand(c.data);
                MC_Vfx.Lightning(hand, hand + Random.onUnitSphere * 0.5f, new Color(0.75f, 0.2f, 1f), 0.03f, 0.08f, 4, 0.3f);
                yield return new WaitForSeconds(0.04f);
            }
            var done = new HashSet<DataHandler>();
            Vector3 from = Hand(c.data);
            DataHandler cur = t;
            float dmg = c.amount * Stack(c);
            // The loop runs for i from 0 to count inclusive, so count 5 means the first target
            // plus up to 5 jumps. The chain ends early when no new foe is found.
            for (int i = 0; i <= Mathf.Max(0, c.count) && MC_PFx.Alive(cur); i++)
            {
                // Units already hit are tracked so the chain never jumps back to them.
                done.Add(cur);
                Vector3 at = Chest(cur);
                MC_Vfx.Lightning(from, at, new Color(0.04f, 0.02f, 0.05f), 0.18f, 0.4f, 12, 0.6f);
                MC_Vfx.Lightning(from, at, new Color(0.75f, 0.2f, 1f), 0.06f, 0.35f, 12, 0.7f);
                MC_Vfx.Lightning(from, at, Red, 0.03f, 0.3f, 10, 0.8f);
                MC_AnimeKit.Hurt(c, cur, dmg, Flat(at - from) * 3f, 1f);
                MC_HeroKits.Stun(cur, 0.3f);
                MC_Vfx.Burst(at, new Color(0.7f, 0.2f, 1f), 14, 4f, 0.08f, 0.3f, 0f, 0.1f);
                MC_FxPlus.Glow(at, new Color(0.8f, 0.4f, 1f), 1.2f, 0.12f, true);
                if (i == 0)
                {
                    MC_Vfx.HitStop(0.05f);
                    MC_CamShake.Shake(0.15f, 0.2f);
                }
                from = at;
                // Each jump deals 15 % less than the one before: 90, 76.5, 65.0, 55.3, 47.0, 39.9
                // for five jumps.
                dmg *= 0.85f;
                DataHandler next = null;
                // The next link is the nearest unhit foe within max(2, radius) of the current hit,
                // measured from the last chest position.
                float best = Mathf.Max(2f, c.radius);
                foreach (var f in MC_AnimeKit.Foes(c, at, best))
                {
                    float dist = (f.mainRig.position - at).magnitude;
                    if (!done.Contains(f) && dist < best) { best = dist; next = f; }
                }
                cur = next;
                yield return new WaitForSeconds(0.08f);
            }
        }

        static IEnumerator Decay(MC_AbilityCtx c, DataHandler t)
        {
            // Decay is a touch: it works only within a fixed 4 m, whatever the radius setting.
            if ((t.mainRig.position - c.Pos).magnitude > 4f) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Grab, 0.15f, 1f, 0.5f, NDecay);
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(t)) yield break;

            Vector3 g = MC_PFx.Ground(t.mainRig.position);
            Color ash = new Color(0.55f, 0.52f, 0.5f, 0.9f);
            float secs = Mathf.Max(1f, c.duration);
            float reach = Mathf.Max(1f, c.radius);
            Smack(Chest(t), Vector3.zero, 0.5f);
            MC_HeroKits.Stun(t, 0.5f);
            if (t.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(t.unit, new Color(0.45f, 0.42f, 0.4f), secs, 0.45f, 0f, 0f));
            R.StartCoroutine(MC_Shiga8.Web(g, reach, secs * 0.6f, MC_Shiga8.Crack, 10));
            float t0 = Time.time, next = 0f;
            while (Time.time < t0 + secs)
            {
                float k = (Time.time - t0) / secs;
                // The decay zone grows linearly from 0.5 m to the full reach over the whole
                // duration.
                float r = Mathf.Lerp(0.5f, reach, k);
                if (Time.time > next)
                {
                    // Effects and damage tick every 0.25 s. Crack decals are placed only in the
                    // first half, so later ticks only add ash.
                    next = Time.time + 0.25f;
                    if (k < 0.5f)
                        MC_Decals.Place(g, "crack", new Color(0.2f, 0.18f, 0.17f, 0.9f), r * 2f, secs + 3f, false, -1f);
                    // Six ash puffs sit 60° apart on the growing edge. The set turns 90° over the
                    // duration.
                    for (int e = 0; e < 6; e++)
                        MC_Vfx.Burst(MC_PFx.Ground(g + Quaternion.Euler(0f, e * 60f + k * 90f, 0f) * Vector3.forward * r) + Vector3.up * 0.1f, ash, 4, 1f, 0.3f, 0.8f, -0.2f, 0.3f);
                    foreach (var f in MC_AnimeKit.Foes(c, g, r))
                    {
                        // Each tick deals a quarter of the per-second amount, and the touched
                        // target takes double. At 30 per second other foes take 7.5 per tick, or
                        // 30/s, and the target 60/s. The loop keeps going even if the caster dies.
                        MC_AnimeKit.Hurt(c, f, c.amount * 0.25f * (f == t ? 2f : 1f), Vector3.zero, 0f);
                        MC_Vfx.Burst(Chest(f), ash, 6, 1f, 0.15f, 0.6f, 0.2f, 0.3f);
                    }
                }
                yield return null;
            }
        }

        static IEnumerator Harden(MC_AbilityCtx c)
        {
            float secs = Mathf.Max(0.5f, c.duration);
            // The buff lasts at least 0.5 s. The reduction option is clamped to 0–95 % and sent as
            // a fraction, so 80 gives 0.8.
            MC_TimedBuff.For(c.data)?.Set("afo_harden", 0.8f, 0f, Mathf.Clamp(c.amount, 0f, 95f) / 100f, secs);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Guard, 0.1f, 1f, secs, NHarden);
            if (c.data.unit != null)
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(0.3f, 0.3f, 0.35f), secs, 0.6f, 0f, 0.1f));
            MC_FxPlus.Glow(Chest(c.data), Color.white, 1.4f, 0.15f, true);
            MC_FxPlus.Streaks(Chest(c.data), new Color(0.7f, 0.7f, 0.75f), 10, 5f, 0.25f, 0.05f, 0.5f);
            float t0 = Time.time;
            // Health is sampled every 0.15 s. A drop of more than 1 since the last sample is shown
            // as sparks on the hardened skin.
            float hp = c.data.health;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                if (c.data.health < hp - 1f)
                {
                    Vector3 at = Chest(c.data) + Random.insideUnitSphere * 0.3f;
                    MC_FxPlus.Streaks(at, new Color(1f, 0.85f, 0.5f), 8, 6f, 0.2f, 0.04f, 0.6f);
                    MC_FxPlus.Glow(at, Color.white, 0.6f, 0.08f, true);
                }
                hp = c.data.health;
                MC_FxPlus.Glow(Chest(c.data), new Color(0.3f, 0.3f, 0.34f, 0.35f), 1.6f, 0.2f, false);
                yield return new WaitForSeconds(0.15f);
            }
            Smoke(Chest(c.data), 6, 0.3f);
        }

        static IEnumerator Spring(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Crouch, 0.3f, 1f, 0.6f, NSpring);
            MC_AnimeKit.Root(c, 0.3f);
            yield return new WaitForSeconds(0.28f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;

            MC_PFx.Pulse(c.Feet, 0.2f, 2.5f, new Color(1f, 1f, 1f, 0.5f), 0.1f, 0.4f);
            MC_FxPlus.Shockwave(c.Feet, 0.2f, 3f, new Color(0.8f, 0.75f, 0.7f), 0.3f);
            MC_Vfx.Burst(c.Feet + Vector3.up * 0.1f, MC_Crush2.Dust, 24, 4f, 0.7f, 0.8f, 0.1f, 0.8f);
            MC_Vfx.Crater(c.Feet, 0.8f);
            // ballistic jump that lands on the target in 0.8 s
            Vector3 to = t.mainRig.position - c.Pos;
            // The horizontal launch speed covers the offset in exactly 0.8 s. The vertical speed
            // adds 0.5·g·T to cancel gravity. With level ground and g = 9.81 it is 3.92 m/s,
            // peaking about 0.78 m up.
            Vector3 v = to / 0.8f;
            v.y = to.y / 0.8f + 0.5f * -Physics.gravity.y * 0.8f;
            // The rig's current velocity is subtracted so the result matches the computed launch
            // velocity, not that velocity added to existing motion.
            MC_UnitOps.Impulse(c.data, v - c.data.mainRig.velocity);
            float t0 = Time.time;
            while (Time.time < t0 + 0.8f && MC_PFx.Alive(c.data))
            {
                if (c.data.unit != null && Random.value < 0.25f)
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, new Color(0.3f, 0.05f, 0.1f, 0.3f), 0.25f);
                // True only on the frame that crosses 60 % of the flight (0.48 s), so the slam
                // pose plays once.
                if (Time.time > t0 + 0.8f * 0.6f && Time.time - Time.deltaTime <= t0 + 0.8f * 0.6f)
                    MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.1f, 1f, 0.3f, null);
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;

            // Landing damage hits at the caster's feet after 0.8 s even if the target moved or
            // died. Splash radius is at least 1 m.
            Vector3 land = c.Feet;
            float splash = Mathf.Max(1f, c.radius);
            foreach (var f in MC_AnimeKit.Foes(c, land, splash))
                MC_AnimeKit.Hurt(c, f, c.amount * Stack(c), Flat(f.mainRig.position - land) * 10f, 7f);
            Smack(land + Vector3.up * 0.4f, Vector3.down, 1f);
            MC_FxPlus.Shockwave(land, 0.3f, splash * 1.4f, new Color(0.7f, 0.65f, 0.6f), 0.45f);
            MC_Vfx.Crater(land, splash * 0.6f);
            MC_Rocks.Burst(land + Vector3.up * 0.3f, 14, 7f, 0.2f);
            MC_CamShake.Shake(0.3f, 0.35f);
        }

        static IEnumerator Radio(MC_AbilityCtx c)
        {
            // Range is at least 3 m and the scan lasts at least 1 s; it pings once a second while
            // the caster lives.
            float range = Mathf.Max(3f, c.radius);
            float until = Time.time + Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.3f, 1f, 0.6f, NRadio);
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                MC_PFx.Pulse(c.Feet, 0.3f, range, new Color(1f, 0.2f, 0.25f, 0.35f), 0.06f, 0.9f);
                MC_FxPlus.Glow(c.data.mainRig.position + Vector3.up * 0.6f, new Color(1f, 0.1f, 0.15f, 0.6f), 0.5f, 0.3f, false);
                foreach (var f in MC_AnimeKit.Foes(c, c.Pos, range))
                {
                    MC_FxPlus.Glow(f.mainRig.position + Vector3.up * 1.2f, new Color(1f, 0.2f, 0.25f, 0.5f), 0.25f, 0.6f, false);
                    // Foes carrying MC_IsClone are destroyed by a 9999-damage hit; other foes are
                    // only highlighted.
                    if (f.unit != null && f.unit.GetComponent<MC_IsClone>() != null)
                    {
                        MC_FxPlus.Glow(Chest(f), Red, 1f, 0.3f, true);
                        MC_FxPlus.Streaks(Chest(f), Red, 12, 6f, 0.3f, 0.05f, 0.3f);
                        MC_AnimeKit.Hurt(c, f, 9999f, Vector3.zero, 0f);
                    }
                }
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
