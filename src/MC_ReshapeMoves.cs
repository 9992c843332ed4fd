/*
 * Defines Mahito's reshaping moves: six combat forms for the caster, a mode that picks among them,
 * and a routine that reshapes a struck victim. Entries declares each action's aim and default
 * numbers, Options registers the per-slot choices, and Run matches an action name to one coroutine
 * started on the shared runner R. Each form coroutine checks the caster with Ok, applies a tagged
 * MC_Reshape shape, plays effects, damages foes through Hit and ends the same tag when it
 * finishes. Victim and SoulTouch reshape a target and draw a glowing handprint whose two textures
 * are built once and cached. The per-unit cycle counter is passed through MC_BattleReset.Track and
 * is shared by Run and Victim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static class MC_ReshapeMoves
    {
        /// <summary>
        /// These strings are both the action names that Run switches on and the keys Options
        /// registers under, so renaming one changes both. NIdle appears only in Options and Victim,
        /// and Run returns false for it.
        /// </summary>
        public const string NIdle = "Idle Transfiguration";
        public const string NSelf = "Self-Transfiguration";
        public const string NScythe = "Transfiguration - Scythe Arm";
        public const string NFist = "Transfiguration - Giant Fist";
        public const string NReach = "Transfiguration - Reach Arm";
        public const string NSpikes = "Transfiguration - Spike Burst";
        public const string NWings = "Transfiguration - Flesh Wings";
        public const string NBalloon = "Transfiguration - Balloon Body";

        /// <summary>
        /// Effect tints used throughout: Soul for the cursed-energy glow, Flesh and Bone for the
        /// built meshes, Gore for spike tips, blade edges and cracks.
        /// </summary>
        internal static readonly Color Soul = new Color(0.55f, 0.65f, 0.8f);
        internal static readonly Color Flesh = new Color(0.78f, 0.64f, 0.6f);
        internal static readonly Color Bone = new Color(0.86f, 0.83f, 0.78f);
        internal static readonly Color Gore = new Color(0.42f, 0.03f, 0.06f);

        /// <summary>
        /// Passed as the series argument to MC_AnimeKit.A for every entry built through A.
        /// </summary>
        private const string JJ = "Jujutsu Kaisen";

        /// <summary>
        /// The order is load-bearing: an index into this array is the idx Run switches on (0 Scythe
        /// Arm through 5 Balloon Body, which is also the default case), and Options puts Random and
        /// Cycle in front, so option value = index + 2.
        /// </summary>
        private static readonly string[] Forms = { "Scythe Arm", "Giant Fist", "Reach Arm", "Spike Burst", "Flesh Wings", "Balloon Body" };

        /// <summary>
        /// Each entry gives up to four label/value pairs in the order amount, radius, duration,
        /// count. Spike Burst passes a null label with 0 to skip the duration pair so it can still
        /// set a count. Self-Transfiguration's numbers feed every form it picks, rescaled in Run.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            A(NSelf, AbAim.Target, "Mahito reshapes its own body for the fight: a bone scythe arm, a giant fist, an arm that stretches across the field, a burst of flesh spikes, flesh wings or a ballooned body. Pick the form in the slot's options (or Random / Cycle).", "Damage", 140f, "Reach (m)", 4f, "Form lasts (s)", 5f, "Spikes", 10),
            A(NScythe, AbAim.Target, "Its arm stretches and hardens into a long bone scythe that reaps every enemy in reach, again and again while the form lasts.", "Damage per sweep", 90f, "Reach (m)", 3.5f, "Lasts (s)", 5f),
            A(NFist, AbAim.Target, "The arm swells into a giant fist of flesh that slams the target into the ground and flattens everyone around it.", "Damage", 220f, "Splash radius (m)", 2.5f),
            A(NReach, AbAim.Target, "Its arm stretches across the field, grabs the target and drags it back into reach.", "Damage", 80f, "Reach (m)", 10f),
            A(NSpikes, AbAim.Self, "Its body heaves and bursts into flesh spikes in every direction, skewering everyone close.", "Damage", 120f, "Radius (m)", 3.5f, null, 0f, "Spikes", 12),
            A(NWings, AbAim.Target, "Grows wings of stretched flesh, leaps high, glides over the enemy and dives onto it.", "Dive damage", 150f, "Blast radius (m)", 3f, "Glide (s)", 1f),
            A(NBalloon, AbAim.Self, "Blows its body up into a huge wobbling balloon of flesh that soaks up hits, then deflates with a blast that throws enemies back.", "Damage reduction %", 60f, "Deflate push radius (m)", 4f, "Lasts (s)", 5f),
        };

        // position in cycle mode, per unit
        private static readonly Dictionary<DataHandler, int> cycle = MC_BattleReset.Track(new Dictionary<DataHandler, int>());

        /// <summary>
        /// Every coroutine in this class is started on this runner.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Fixes the series to JJ and forwards everything else unchanged; unused label/value pairs
        /// default to null and zero.
        /// </summary>
        private static AbAction A(string name, AbAim aim, string desc, string amountLabel = null, float amount = 0f, string radiusLabel = null, float radius = 0f, string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        {
            return MC_AnimeKit.A(name, JJ, aim, desc, amountLabel, amount, radiusLabel, radius, durationLabel, duration, countLabel, count);
        }
        // ``````````````````````` options ``````````````````````

        public static void Options(Dictionary<string, MC_AbilityOptions.Opt[]> reg)
        {
            // Choice layout: slot 0 is Random, slot 1 is Cycle, slot i + 2 is preset i. Victim
            // decodes the stored value with the same offsets.
            var vict = new string[MC_ReshapePresets.Victim.Length + 2]; vict[0] = "Random"; vict[1] = "Cycle through all";
            // The tip grows by one line per preset, giving each preset's name and its own tip.
            string vtip = "Random picks a new shape each time, Cycle goes through them in order.";
            for (int i = 0; i < MC_ReshapePresets.Victim.Length; i++) { vict[i + 2] = MC_ReshapePresets.Victim[i].Name; vtip += "\n" + MC_ReshapePresets.Victim[i].Name + ": " + MC_ReshapePresets.Victim[i].Tip; }
            // The keys o1, o2, t1 and t2 registered here are the ones Victim reads back with I,
            // Strength and B.
            reg[NIdle] = new[]
            {
                MC_AbilityOptions.Choice("o1", "Shape", 0, vict, vtip),
                new MC_AbilityOptions.Opt { Key = "o2", Label = "Reshape strength %", Default = 100f, Tip = "How far the body is pushed out of shape (and how much the shape weakens it). 100 = full, up to 200." },
                new MC_AbilityOptions.Opt { Key = "t1", Label = "Weakens it to fit the shape", Default = true, Tip = "Slower, weaker and clumsier, depending on the shape." },
                new MC_AbilityOptions.Opt { Key = "t2", Label = "Shape stays until it dies", Default = false },
            };
            // Same Random / Cycle / forms layout as the victim list, so Run subtracts 2 to reach
            // an index into Forms.
            var forms = new string[Forms.Length + 2]; forms[0] = "Random"; forms[1] = "Cycle through all";
            for (int i = 0; i < Forms.Length; i++) forms[i + 2] = Forms[i];
            reg[NSelf] = new[]
            {
                MC_AbilityOptions.Choice("o1", "Form", 0, forms, "Scythe Arm: reaps enemies in reach while it lasts. Giant Fist: one huge slam. Reach Arm: grabs and drags a far enemy in. Spike Burst: skewers everyone close. Flesh Wings: leap, glide and dive. Balloon Body: soaks up damage, then a push blast."),
                new MC_AbilityOptions.Opt { Key = "o2", Label = "Reshape strength %", Default = 100f },
            };
            // One array instance is stored under all six single-form names, so they share the same
            // Opt objects.
            var solo = new[] { new MC_AbilityOptions.Opt { Key = "o2", Label = "Reshape strength %", Default = 100f, Tip = "How far its body stretches and swells for the form." } };
            reg[NScythe] = solo; reg[NFist] = solo; reg[NReach] = solo; reg[NSpikes] = solo; reg[NWings] = solo; reg[NBalloon] = solo;
        }

        /// <summary>
        /// Converts the o2 percentage to a factor clamped to 0.1..2: 150 gives 1.5, 5 gives 0.1,
        /// 300 gives 2. Every caller except MC_Reshape.Apply clamps the result again to 0..1, so
        /// strengths above 100% only deepen the body reshape.
        /// </summary>
        private static float Strength(MC_AbilityCtx c, string action)
        {
            return Mathf.Clamp(MC_AbilityOptions.F(c, action, "o2"), 10f, 200f) / 100f;
        }

        /// <summary>
        /// Returns the unit's stored counter modulo count and stores counter + 1. With count 6 the
        /// calls return 0,1,2,3,4,5 and then 0 again. Max(1, count) keeps a count of zero from
        /// dividing by zero. The key is the caster, so Run's form cycling and Victim's shape
        /// cycling advance the same counter for that unit.
        /// </summary>
        private static int Next(DataHandler d, int count)
        {
            int i; cycle.TryGetValue(d, out i);
            cycle[d] = i + 1;
            return i % Mathf.Max(1, count);
        }

        // ``````````````````````` dispatch ``````````````````````

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // False means the action was not handled here. A null context or action is reported
            // that way rather than throwing.
            if (a == null || c == null) return false;
            switch (a.Name)
            {
                case NSelf:
                {
                    // Value 0 or less picks at random, 1 cycles, and anything past the last form
                    // is clamped to it, so an out-of-range value plays Balloon Body.
                    int pick = MC_AbilityOptions.I(c, NSelf, "o1");
                    // 0 = random, 1 = cycle through all, 2+ the forms in order
                    int idx = pick <= 0 ? UnityEngine.Random.Range(0, Forms.Length) : pick == 1 ? Next(c.data, Forms.Length) : Mathf.Clamp(pick - 2, 0, Forms.Length - 1);
                    // Read once here, so every form in this call uses the same strength.
                    float st = Strength(c, NSelf);
                    // Each form rescales the Self-Transfiguration numbers. With the defaults
                    // (amount 140, radius 4, duration 5, count 10): Scythe gets 91 damage, reach 4
                    // and 5 s. Fist gets 210 damage with a fixed 2.5 m splash. Reach gets 84
                    // damage and reach max(5, 10) = 10. Spikes get 140 damage, radius 3.6 and 10
                    // spikes. Wings get 140 damage with a fixed 3 m blast and 1 s glide. Balloon
                    // gets a fixed 60% reduction and 4 m push for 5 s.
                    switch (idx)
                    {
                        case 0: R.StartCoroutine(Scythe(c, c.amount * 0.65f, Mathf.Max(2.5f, c.radius), Mathf.Max(1f, c.duration), st)); break;
                        case 1: R.StartCoroutine(Fist(c, c.amount * 1.5f, 2.5f, st)); break;
                        case 2: R.StartCoroutine(Reach(c, c.amount * 0.6f, Mathf.Max(5f, c.radius * 2.5f), st)); break;
                        case 3: R.StartCoroutine(Spikes(c, c.amount, Mathf.Max(2f, c.radius * 0.9f), Mathf.Max(4, c.count), st)); break;
                        case 4: R.StartCoroutine(Wings(c, c.amount, 3f, 1f, st)); break;
                        default: R.StartCoroutine(Balloon(c, 60f, 4f, Mathf.Max(1f, c.duration), st)); break;
                    }
                    // True only means a coroutine was started. The form may still stop on its
                    // first step if no target is found or the caster is dead.
                    return true;
                }
                // The single-form actions use their own numbers directly, with floors so a zeroed
                // slot still reaches or lasts a usable amount.
                case NScythe: R.StartCoroutine(Scythe(c, c.amount, Mathf.Max(2f, c.radius), Mathf.Max(1f, c.duration), Strength(c, NScythe))); return true;
                case NFist: R.StartCoroutine(Fist(c, c.amount, Mathf.Max(1f, c.radius), Strength(c, NFist))); return true;
                case NReach: R.StartCoroutine(Reach(c, c.amount, Mathf.Max(3f, c.radius), Strength(c, NReach))); return true;
                case NSpikes: R.StartCoroutine(Spikes(c, c.amount, Mathf.Max(1.5f, c.radius), Mathf.Max(4, c.count), Strength(c, NSpikes))); return true;
                // The glide is clamped to 0.3..3 s. This is the only form whose duration also has
                // an upper bound.
                case NWings: R.StartCoroutine(Wings(c, c.amount, Mathf.Max(1.5f, c.radius), Mathf.Clamp(c.duration, 0.3f, 3f), Strength(c, NWings))); return true;
                case NBalloon: R.StartCoroutine(Balloon(c, c.amount, Mathf.Max(1.5f, c.radius), Mathf.Max(1f, c.duration), Strength(c, NBalloon))); return true;
            }
            // Names not listed above, including NIdle, fall through as unhandled.
            return false;
        }

        /// <summary>
        /// Checked at the start of and during every form loop, so a caster that dies stops its form
        /// on the next check.
        /// </summary>
        private static bool Ok(MC_AbilityCtx c)
        {
            return c != null && MC_PFx.Alive(c.data);
        }

        /// <summary>
        /// Re-read on every access, so a change to the style setting takes effect mid-ability.
        /// </summary>
        private static bool Cel { get { return MC_FxStyle.IsCel(MC_FxStyle.Family.Mahito); } }

        /// <summary>
        /// Both limb lookups fall back to the main rig when the limb is missing. If both fall back,
        /// the hand-to-upper-arm vector is zero, which is why Scythe substitutes the rig's forward.
        /// </summary>
        private static Transform RightHand(DataHandler d)
        {
            return d.rightHand != null ? d.rightHand : d.mainRig.transform;
        }

        private static Transform RightUpper(DataHandler d)
        {
            return d.rightArm != null ? d.rightArm : d.mainRig.transform;
        }

        /// <summary>
        /// Drops the height and normalises the result: (3, 5, 4) becomes (0.6, 0, 0.8). A
        /// near-vertical or zero vector becomes world forward, so callers can always build a
        /// LookRotation or a push from it.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        // ``````````````````````` the victim's side ``````````````````````

        public static void Victim(MC_AbilityCtx c, DataHandler t, Color soul)
        {
            // The victim is reshaped using the caster's NIdle options. Nothing happens if the
            // victim is already dead.
            if (!MC_PFx.Alive(t)) return;
            int pick = MC_AbilityOptions.I(c, NIdle, "o1");
            int n = MC_ReshapePresets.Victim.Length;
            // Random uses the preset helper. Cycle advances the caster's counter, not the
            // victim's, so successive victims of one caster walk through the shapes in order.
            MC_Reshape.Shape sh = pick <= 0 ? MC_ReshapePresets.RandomVictim() : MC_ReshapePresets.VictimShape(pick == 1 ? Next(c.data, n) : pick - 2);
            float str = Strength(c, NIdle);
            bool forever = MC_AbilityOptions.B(c, NIdle, "t2");
            // Permanent shapes pass 0 seconds to the reshape and 9999 to the buff. Timed ones last
            // the slot duration, but at least 1 s.
            float secs = forever ? 0f : Mathf.Max(1f, c.duration);
            // With no caster rig the source becomes the victim's own position, so SoulTouch finds
            // a zero direction and falls back to world forward.
            Vector3 from = c.data != null && c.data.mainRig != null ? c.data.mainRig.position : t.mainRig.position;
            SoulTouch(t, from, soul);
            MC_Reshape.Apply(t, "mahito_idle", sh, secs, str, 0.7f, 0.6f, -1f);
            if (MC_AbilityOptions.B(c, NIdle, "t1"))
            {
                // Strength is clamped to 1 here, so settings above 100% do not slow the victim
                // further. With sh.move 0.6 and strength 0.5 the move factor is Lerp(1, 0.6, 0.5)
                // = 0.8, and the attack term is sh.attack × 0.5.
                float amt = Mathf.Clamp01(str);
                // The null-conditional skips the debuff for units that MC_TimedBuff.For returns
                // null for.
                MC_TimedBuff.For(t)?.Set("mc_transfig", Mathf.Lerp(1f, sh.move, amt), sh.attack * amt, 0f, forever ? 9999f : secs);
            }
            MC_FloatText.Show(t.mainRig.transform, sh.Name.ToUpperInvariant(), soul);
        }

        /// <summary>
        /// Applies a random victim preset at fixed strength 0.8 under the tag "transfigured", with
        /// 0 seconds, the same value Victim uses for shapes that last until death.
        /// </summary>
        public static void Deformed(DataHandler d)
        {
            MC_Reshape.Apply(d, "transfigured", MC_ReshapePresets.RandomVictim(), 0f, 0.8f, 0.5f, 0.3f, -1f);
        }

        /// <summary>
        /// Signed distance from (u, v) to a capsule: the segment a to b thickened by r. The result
        /// is negative inside. h is the clamped projection onto the segment. For a = (0,0), b =
        /// (1,0), r = 0.1 and the point (0.5, 0.3): h = 0.5, the remainder is (0, 0.3), and the
        /// result is 0.2.
        /// </summary>
        private static float Capsule(float u, float v, float ax, float ay, float bx, float by, float r)
        {
            float px = u - ax, py = v - ay, dx = bx - ax, dy = by - ay;
            float h = Mathf.Clamp01((px * dx + py * dy) / (dx * dx + dy * dy));
            float rx = px - dx * h, ry = py - dy * h;
            return Mathf.Sqrt(rx * rx + ry * ry) - r;
        }

        // One soft mitt: a palm with four fingers above it and a thumb to the side.
        private static float HandSd(float u, float v)
        {
            // The palm is an ellipse centred at (0.5, 0.36) with half-axes 0.19 and 0.17. Its
            // normalised radius minus 1, times 0.17, approximates a distance (exact only along v).
            // At the centre the value is -0.17.
            float palm = (Mathf.Sqrt((u - 0.5f) / 0.19f * ((u - 0.5f) / 0.19f) + (v - 0.36f) / 0.17f * ((v - 0.36f) / 0.17f)) - 1f) * 0.17f;
            float fx = Capsule(u, v, 0.37f, 0.5f, 0.31f, 0.8f, 0.045f);
            float fmU = Capsule(u, v, 0.46f, 0.53f, 0.44f, 0.9f, 0.048f);
            float f1 = Capsule(u, v, 0.56f, 0.53f, 0.58f, 0.87f, 0.047f);
            float f2 = Capsule(u, v, 0.64f, 0.49f, 0.72f, 0.74f, 0.042f);
            float th = Capsule(u, v, 0.33f, 0.33f, 0.14f, 0.5f, 0.05f);
            // Taking the minimum of all six distances merges the shapes into one mitt outline.
            return Mathf.Min(th, Mathf.Min(f2, Mathf.Min(f1, Mathf.Min(fmU, Mathf.Min(fx, palm)))));
        }

        /// <summary>
        /// Built lazily on first use and reused for every later handprint.
        /// </summary>
        private static Texture2D handSoft, handHard;

        private static Texture2D HandTex(bool hard)
        {
            // Hard variant: fully opaque once 0.008 UV inside the outline, with a linear fade
            // across that band and zero outside. A point at d = -0.004 gets 0.5.
            if (hard)
                return handHard ?? (handHard = MC_FxPlus.Make(128, 128, (u, v) => Mathf.Clamp01(-HandSd(u, v) / 0.008f), TextureWrapMode.Clamp));
            // Soft variant: a bright rim from exp(-|d|·70) that peaks at 1 on the outline, over a
            // 0.45 interior wash that decays outside. At d = 0.02 both terms are about 0.25.
            return handSoft ?? (handSoft = MC_FxPlus.Make(128, 128, (u, v) =>
            {
                float d = HandSd(u, v);
                float halo = Mathf.Exp(-Mathf.Abs(d) * 70f);
                float wash = d < 0f ? 0.45f : Mathf.Exp(-d * 30f) * 0.45f;
                return Mathf.Max(halo, wash);
            }, TextureWrapMode.Clamp));
        }

        // ``````````````````````` the cursed-energy handprint sealing a victim ``````````````````````

        // A glowing palm lands over the victim, facing the spot it came from,
        // grows, then fades with rings of soul light.
        public static void SoulTouch(DataHandler t, Vector3 from, Color soul)
        {
            // The seal is placed 0.32 m from the victim toward the source and 0.15 m up. The
            // direction is flattened and falls back to world forward when the source is within
            // about 3 cm horizontally.
            if (!MC_PFx.Alive(t)) return;
            Vector3 pos = t.mainRig.transform.position;
            Vector3 dir = from - pos;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            Vector3 at = pos + dir * 0.32f + Vector3.up * 0.15f;
            Quaternion face = Quaternion.LookRotation(-dir, Vector3.up);
            // The cel style uses the crisp mask for the seal. The halo always uses the soft one.
            bool cel = Cel;
            Color glow = new Color(soul.r * 0.8f, soul.g * 0.9f, soul.b, 1f);
            MC_FxAnim seal = MC_FxPlus.Piece("MC_SoulHand", MC_FxPlus.Quad, HandTex(cel), glow, at, face, 0.9f);
            // The seal scales from 0.35 to 0.85, and the halo behind it from 0.6 to 1.6, so the
            // halo stays larger and more diffuse.
            seal.from = Vector3.one * 0.35f;
            seal.to = Vector3.one * 0.85f;
            seal.inFrac = 0.08f; seal.outFrac = 0.55f; seal.easePow = 3f;
            // the soft halo behind it
            MC_FxAnim halo = MC_FxPlus.Piece("MC_SoulHand", MC_FxPlus.Quad, HandTex(false), new Color(soul.r, soul.g, soul.b, 0.6f), pos - dir * 0.25f, face, 0.6f);
            halo.from = Vector3.one * 0.6f;
            halo.to = Vector3.one * 1.6f;
            halo.inFrac = 0.2f; halo.outFrac = 0.8f;
            // The cel style uses the shared Mahito impact and ground shockwave. The other style
            // uses a plain glow and streaks instead.
            if (cel)
            {
                MC_FxStyle.Impact(at, soul, 1.1f, -dir, MC_FxStyle.Family.Mahito);
                MC_FxStyle.Shockwave(MC_PFx.Ground(pos), soul, 2.4f, 0.5f, MC_FxStyle.Family.Mahito);
            }
            else
            {
                MC_FxPlus.Glow(at, soul, 1.4f, 0.3f, false);
                MC_FxPlus.Streaks(pos, soul, 10, 2.5f, 0.45f, 0.07f, 0f);
            }
            // Three rings step back from the victim by 0.1 m each. Later rings are fainter (alpha
            // 0.8, 0.6, 0.4) and larger, and their inFrac is staggered (0.05, 0.17, 0.29).
            for (int i = 0; i < 3; i++)
                MC_FxRework.RingPiece(pos - dir * (0.1f * i), dir, new Color(soul.r, soul.g, soul.b, 0.8f - i * 0.2f), 0.15f, 0.9f + i * 0.45f, 0.45f + i * 0.12f).inFrac = 0.05f + i * 0.12f;
        }

        /// <summary>
        /// Blood is only spawned if the unit is still alive after the hurt is applied.
        /// </summary>
        private static void Hit(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up)
        {
            MC_AnimeKit.Hurt(c, d, dmg, push, up);
            if (MC_PFx.Alive(d)) MC_SeriesLook.Blood(d.mainRig.position, 0.7f);
        }

        /// <summary>
        /// Shared opening of every form: a spoken line, a glow or burst at the caster, a rising
        /// ring and flesh streaks.
        /// </summary>
        private static void Heave(MC_AbilityCtx c, string line)
        {
            MC_HeroFx.Say(c.data, line, Soul, 0.75f, 1.2f);
            if (Cel) MC_FxStyle.Burst(c.Pos, new Color(Soul.r, Soul.g, Soul.b, 0.8f), 0.8f, MC_FxStyle.Family.Mahito);
            else MC_FxPlus.Glow(c.Pos, Soul, 1.8f, 0.3f, false);
            MC_FxRework.Ring(c.Pos, Vector3.up, new Color(Soul.r, Soul.g, Soul.b, 0.7f), 0.3f, 1.4f, 0.4f);
            MC_FxPlus.Streaks(c.Pos, Flesh, 8, 2.5f, 0.35f, 0.07f, 0.8f);
        }

        private static GameObject Root(string name)
        {
            return new GameObject(name);
        }

        // one skewering spear of flesh/bone thrust from a point along a direction
        private static IEnumerator Spike(Vector3 from, Vector3 dir, float length, float thick, float hold)
        {
            // The collider is removed so the visual spike cannot push units; damage is dealt
            // separately by the caller. The timed Destroy at 0.1 + hold + 0.3 s is a fallback that
            // outlasts the roughly hold + 0.21 s animation.
            GameObject spike = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            UnityEngine.Object.Destroy(spike.GetComponent<Collider>());
            spike.name = "MC_ReshapeSpike";
            MeshRenderer rend = spike.GetComponent<MeshRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.sharedMaterial = MC_Stands.Solid;
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            b.SetColor("_Color", Flesh);
            rend.SetPropertyBlock(b);
            UnityEngine.Object.Destroy(spike, 0.1f + hold + 0.3f);
            // Turns the capsule's long Y axis onto dir. Unity's capsule is 2 units tall at scale
            // 1, so a Y scale of len × 0.5 with its centre at len / 2 keeps the base at from and
            // the tip len away.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir);
            float t = 0f;
            // The spike grows in 0.07 s. The loop exits early if the object is destroyed.
            while (t < 0.07f && spike != null)
            {
                t += Time.deltaTime;
                float len = length * Mathf.Clamp01(t / 0.07f);
                spike.transform.SetPositionAndRotation(from + dir * len * 0.5f, rot);
                spike.transform.localScale = new Vector3(thick, Mathf.Max(0.01f, len * 0.5f), thick);
                yield return null;
            }
            // A gore glow sits at the full tip position for the whole hold.
            if (spike != null) MC_FxPlus.Glow(from + dir * length, new Color(Gore.r, Gore.g, Gore.b, 0.9f), thick * 3f, hold, false);
            yield return new WaitForSeconds(hold);
            t = 0f;
            // The spike retracts over 0.14 s toward its base. The 0.01 floor keeps the scale from
            // reaching zero.
            while (t < 0.14f && spike != null)
            {
                t += Time.deltaTime;
                float len = length * (1f - Mathf.Clamp01(t / 0.14f));
                spike.transform.SetPositionAndRotation(from + dir * len * 0.5f, rot);
                spike.transform.localScale = new Vector3(thick, Mathf.Max(0.01f, len * 0.5f), thick);
                yield return null;
            }
            if (spike != null) UnityEngine.Object.Destroy(spike);
        }

        // ``````````````````````` scythe arm: a sickle hand that reaps a foe when one walks into its arc ``````````````````````

        private static GameObject BuildScythe()
        {
            // Built along local +Z so that LookRotation in Scythe points the blade where the
            // forearm points. The haft sits behind the shaft, and the shaft spans z 0.5 to 1.0.
            GameObject root = Root("MC_MahitoScythe");
            Transform t = root.transform;
            // the haft, opposite the blade
            MC_Tools2.Part(t, PrimitiveType.Capsule, Flesh, new Vector3(0f, 0f, 0.3f), new Vector3(0.11f, 0.32f, 0.11f), new Vector3(90f, 0f, 0f));
            // the long straight shaft
            MC_Tools2.Part(t, PrimitiveType.Cube, Bone, new Vector3(0f, 0f, 0.75f), new Vector3(0.08f, 0.08f, 0.5f), Vector3.zero);
            // the curved blade: segments sweeping out and around, each with a dark edge
            for (int i = 0; i < 7; i++)
            {
                // Seven segments trace a 125° arc of radius 0.6 centred at (0.6, 0, 0.95). It
                // starts at the shaft tip (0, 0, 0.95) and ends near (0.94, 0, 1.44). The width
                // tapers from 0.20 to about 0.07 across the last segment.
                float a0 = i / 7f * 125f * Mathf.Deg2Rad;
                float a1 = (i + 1) / 7f * 125f * Mathf.Deg2Rad;
                Vector3 p0 = new Vector3(0.6f - 0.6f * Mathf.Cos(a0), 0f, 0.95f + 0.6f * Mathf.Sin(a0));
                Vector3 p1 = new Vector3(0.6f - 0.6f * Mathf.Cos(a1), 0f, 0.95f + 0.6f * Mathf.Sin(a1));
                Vector3 mid = (p0 + p1) * 0.5f;
                Vector3 along = p1 - p0;
                float yaw = Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg;
                float w = Mathf.Lerp(0.20f, 0.05f, a0 / (125f * Mathf.Deg2Rad));
                // Each segment is lengthened by 8% so neighbours overlap and the curve shows no
                // gaps.
                MC_Tools2.Part(t, PrimitiveType.Cube, Bone, mid, new Vector3(w, 0.035f, along.magnitude * 1.08f), new Vector3(0f, yaw, 0f));
                // The dark edge strip is offset half the segment's width from its centre, so it
                // runs along one rim of the blade.
                Vector3 out0 = Quaternion.Euler(0f, yaw, 0f) * Vector3.left * (w * 0.5f);
                MC_Tools2.Part(t, PrimitiveType.Cube, Gore, mid - out0, new Vector3(0.025f, 0.04f, along.magnitude * 1.02f), new Vector3(0f, yaw, 0f));
            }
            return root;
        }

        private static IEnumerator Scythe(MC_AbilityCtx c, float dmg, float reach, float secs, float str)
        {
            if (!Ok(c)) yield break;
            DataHandler me = c.data;
            Heave(c, "Let's see how far my soul can stretch.");
            // The body reshape lasts 0.3 s longer than the form, so it covers the blade's
            // shrink-away. The timed Destroy on the blade at secs + 2 is a fallback.
            MC_Reshape.Apply(me, "mahito_scythe", MC_ReshapePresets.ScytheArm, secs + 0.3f, str, 0.4f, 0.4f, -1f);
            GameObject blade = BuildScythe();
            UnityEngine.Object.Destroy(blade, secs + 2f);
            float t0 = Time.time;
            float end = t0 + secs;
            // The first swing waits for the charge time, but at least 0.25 s. After that, swings
            // come every 0.75 s.
            float nextSwing = t0 + Mathf.Max(0.25f, MC_AnimeKit.Charge(c, 0.3f));
            float swingStart = -1f;
            float swingSide = 1f;
            // The blade size scales with reach relative to 3.5 m (clamped 0.6..1.8) and with
            // strength. Reach 4 at full strength gives 1.143 × 1.2 ≈ 1.37.
            float size = Mathf.Clamp(reach / 3.5f, 0.6f, 1.8f) * Mathf.Lerp(0.7f, 1.2f, Mathf.Clamp01(str));
            while (Ok(c) && Time.time < end && blade != null)
            {
                Transform hand = RightHand(me);
                Transform upper = RightUpper(me);
                Vector3 raw = hand.position - upper.position;
                if (raw.sqrMagnitude < 0.0001f) raw = me.mainRig.transform.forward;
                // The blade grows in over 0.3 s. The sine term pushes it above a straight ramp
                // mid-growth: at grow 0.5 the scale is 0.625 instead of 0.5.
                float grow = Mathf.Clamp01((Time.time - t0) / 0.3f);
                float ramp = grow >= 1f ? 1f : (1f + Mathf.Sin(grow * Mathf.PI) * 0.25f) * grow;
                float swing = 0f;
                if (swingStart >= 0f)
                {
                    // A swing runs 0.22 s from -80° to +80° along a smoothstep curve, passing 0°
                    // at the midpoint. swingSide mirrors it, and when it finishes swingStart is
                    // reset to -1.
                    float k = (Time.time - swingStart) / 0.22f;
                    swing = k < 1f ? Mathf.Lerp(-80f, 80f, k * k * (3f - 2f * k)) * swingSide : 0f;
                    if (k >= 1f) swingStart = -1f;
                }
                blade.transform.SetPositionAndRotation(hand.position, Quaternion.AngleAxis(swing, Vector3.up) * Quaternion.LookRotation(raw.normalized, Vector3.up));
                blade.transform.localScale = Vector3.one * Mathf.Max(0.01f, ramp * size);
                if (Time.time >= nextSwing)
                {
                    nextSwing = Time.time + 0.75f;
                    // A swing is only spent on a target if a foe is within reach + 0.5. Otherwise
                    // the timer still resets and the blade just rides the arm.
                    List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, reach + 0.5f);
                    if (foes.Count > 0)
                    {
                        DataHandler near = foes[0];
                        MC_GameSwing.Toward(me, near, 0.25f);
                        Vector3 fwd = Flat(near.mainRig.position - c.Pos);
                        swingStart = Time.time;
                        // Flipping the side each swing makes the blade sweep back and forth.
                        swingSide = -swingSide;
                        MC_FxStyle.Slash(c.Pos + Vector3.up * 0.9f, fwd, Vector3.up, reach, 200f, Bone, 0.3f, -1f, MC_FxStyle.Family.Mahito);
                        if (!Cel) MC_FxPlus.Streaks(c.Pos + fwd * reach * 0.6f, Gore, 8, 4f, 0.3f, 0.06f, 1f);
                        for (int i = 0; i < foes.Count; i++)
                        {
                            // Damage falls on every listed foe within 100° of the first foe's
                            // direction. That is a 200° wedge, matching the slash arc, so only
                            // foes roughly behind the caster are spared.
                            if (Vector3.Angle(fwd, Flat(foes[i].mainRig.position - c.Pos)) <= 100f)
                                Hit(c, foes[i], dmg, fwd * 5f, 1f);
                        }
                    }
                }
                yield return null;
            }
            // Reached when the time runs out, the caster dies or the blade is gone. The shape is
            // ended first, then the blade shrinks to nothing over 0.25 s.
            MC_Reshape.End(me, "mahito_scythe");
            float r0 = Time.time;
            while (blade != null && Time.time < r0 + 0.25f)
            {
                float r = (Time.time - r0) / 0.25f;
                if (MC_PFx.Alive(me)) blade.transform.position = RightHand(me).position;
                blade.transform.localScale = Vector3.one * Mathf.Max(0.01f, (1f - r) * size);
                yield return null;
            }
            if (blade != null) UnityEngine.Object.Destroy(blade);
        }

        // ``````````````````````` giant fist ``````````````````````

        private static IEnumerator Fist(MC_AbilityCtx c, float dmg, float splash, float str)
        {
            // Needs a target within 12 m. The shape is applied with no duration, so every exit
            // after this point ends the "mahito_fist" tag itself.
            DataHandler target = MC_AnimeKit.Target(c, 12f);
            if (target == null || !Ok(c)) yield break;
            DataHandler me = c.data;
            Heave(c, "Bigger.");
            MC_Reshape.Apply(me, "mahito_fist", MC_ReshapePresets.GiantFist, 0f, str, 0.35f, 0.5f, 0.07f);
            MC_FxPlus.GlowPiece(RightHand(me).position, Soul, 1.6f, 0.5f, false).follow = RightHand(me);
            yield return new WaitForSeconds(Mathf.Max(0.3f, MC_AnimeKit.Charge(c, 0.45f)));
            // If the caster or target died during the wind-up, the shape is ended before quitting.
            if (!Ok(c) || !MC_PFx.Alive(target)) { MC_Reshape.End(me, "mahito_fist"); yield break; }
            Vector3 from = c.Pos;
            Vector3 dir = Flat(target.mainRig.position - from);
            // The landing point is 1.4 m short of the target on the approach line. The caster only
            // teleports if that point is more than 1.5 m from where it stands.
            Vector3 land = target.mainRig.position - dir * 1.4f;
            if ((land - from).magnitude > 1.5f) MC_UnitOps.Teleport(me, MC_UnitOps.SafeOffset(from, land - from));
            MC_GameSwing.Toward(me, target, 0.25f);
            yield return new WaitForSeconds(0.12f);
            if (MC_PFx.Alive(target))
            {
                Vector3 at = target.mainRig.position;
                Vector3 ground = MC_PFx.Ground(at);
                float size = Mathf.Lerp(0.8f, 1.4f, Mathf.Clamp01(str));
                MC_Vfx.HitStop(0.08f);
                // The target takes full damage, driven forward and down. Other foes within the
                // splash take half damage, pushed outward from the impact.
                Hit(c, target, dmg, dir * 6f + Vector3.down * 4f, 0.5f);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, at, splash))
                {
                    if (foe != target) Hit(c, foe, dmg * 0.5f, Flat(foe.mainRig.position - at) * 6f, 2f);
                }
                MC_FxStyle.Impact(at, Soul, 1.6f * size, dir, MC_FxStyle.Family.Mahito);
                MC_FxStyle.Shockwave(ground, Flesh, splash * 1.3f, 0.45f, MC_FxStyle.Family.Mahito);
                MC_FxStyle.Crack(ground, splash, Gore, 1.8f, MC_FxStyle.Family.Mahito);
                MC_HeroFx.ImpactFrame(at, Soul, 0.8f);
            }
            yield return new WaitForSeconds(0.45f);
            MC_Reshape.End(me, "mahito_fist");
        }

        // ``````````````````````` reach arm: one long stretched arm for grab and pull ``````````````````````

        private static IEnumerator Reach(MC_AbilityCtx c, float dmg, float reach, float str)
        {
            // Looks for a target slightly beyond the reach, then prefers the stretch-arm rig.
            // Without one, it reshapes the body and draws the arm as a flesh beam each frame.
            DataHandler target = MC_AnimeKit.Target(c, reach + 1f);
            if (target == null || !Ok(c)) yield break;
            DataHandler me = c.data;
            Heave(c, "Got you.");
            MC_LuffyRig rig = MC_LuffyRig.For(me);
            MC_LuffyRig.Stretch arm = rig?.Claim(false, target.mainRig.position, false);
            if (arm != null)
            {
                // Mahito-flavoured: pale and slim
                arm.thick = Mathf.Lerp(0.9f, 0.7f, Mathf.Clamp01(str));
                arm.armCol = new Color(0.82f, 0.86f, 0.95f);
                arm.endCol = arm.armCol;
            }
            else MC_Reshape.Apply(me, "mahito_reach", MC_ReshapePresets.ReachArm, 0f, str, 0.15f, 0.35f, -1f);
            Vector3 start = RightHand(me).position;
            float t0 = Time.time;
            bool grasped = false;
            // the reach-out
            while (Ok(c) && MC_PFx.Alive(target) && Time.time < t0 + 0.16f)
            {
                float k = (Time.time - t0) / 0.16f;
                Vector3 at = Vector3.Lerp(start, target.mainRig.position, k);
                if (arm != null) arm.Set(at, Mathf.Sin(k * Mathf.PI) * 0.15f, 0f, 0f);
                else MC_FxPlus.Beam(new[] { RightHand(me).position, at }, Flesh, 0.13f, 0.05f, 0.7f);
                yield return null;
            }
            if (Ok(c) && MC_PFx.Alive(target))
            {
                grasped = true;
                Vector3 hold = target.mainRig.position;
                Hit(c, target, dmg, Vector3.zero, 0f);
                SoulTouch(target, c.Pos, Soul); // the grab marks the soul
                MC_FxStyle.Impact(hold, Flesh, 0.9f, Flat(hold - c.Pos), MC_FxStyle.Family.Mahito);
                // The tug runs horizontally from the target to a point 1.3 m in front of the
                // caster. A target 8 m away gets a 6.7 m tug, so the impulse is about 16
                // horizontal plus 2.5 up.
                Vector3 tug = c.Pos + Flat(hold - c.Pos) * 1.3f - hold;
                tug.y = 0f;
                MC_UnitOps.Impulse(target, tug * 2.4f + Vector3.up * 2.5f);
            }
            // keep hold of the target for a moment while it is pulled in
            float r0 = Time.time;
            // The arm keeps following the target for 0.4 s while it flies in, but only if the grab
            // landed.
            while (grasped && Ok(c) && MC_PFx.Alive(target) && Time.time < r0 + 0.4f)
            {
                Vector3 hold = target.mainRig.position;
                if (arm != null) arm.Set(hold, 0.05f, 0f, 0f);
                else MC_FxPlus.Beam(new[] { RightHand(me).position, hold }, Flesh, 0.13f, 0.05f, 0.7f);
                yield return null;
            }
            // The arm is released and the reshape tag is ended whichever branch ran.
            if (arm != null) arm.Release();
            MC_Reshape.End(me, "mahito_reach");
        }

        // ``````````````````````` spike burst: flesh spears shooting out all around ``````````````````````

        private static IEnumerator Spikes(MC_AbilityCtx c, float dmg, float radius, int count, float str)
        {
            if (!Ok(c)) yield break;
            DataHandler me = c.data;
            Heave(c, "Distortion.");
            // The shape is applied with no duration, so the early-exit path below and the normal
            // end both end the "mahito_spikes" tag.
            MC_Reshape.Apply(me, "mahito_spikes", MC_ReshapePresets.SpikeBody, 0f, str, 0.25f, 0.4f, 0.14f);
            yield return new WaitForSeconds(Mathf.Max(0.2f, MC_AnimeKit.Charge(c, 0.3f)));
            if (!Ok(c)) { MC_Reshape.End(me, "mahito_spikes"); yield break; }
            Transform torso = me.torso != null ? me.torso : me.mainRig.transform;
            Vector3 from = torso.position;
            // Foes are gathered once, here. The same list drives the spike aiming, the damage and
            // the push below, so units that arrive afterwards are untouched.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, from, radius);
            // The spike count is clamped to 4..24. The first spikes go to foes and the rest are
            // random.
            int n = Mathf.Clamp(count, 4, 24);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir;
                float length;
                // A foe spike overshoots its target by 0.4 m. With more foes than spikes, the
                // extra foes are still hit and pushed but get no visible spike.
                if (i < foes.Count && MC_PFx.Alive(foes[i]))
                {
                    Vector3 to = foes[i].mainRig.position - from;
                    dir = to.normalized;
                    length = to.magnitude + 0.4f;
                }
                else
                {
                    // Random spikes spread evenly around the vertical with ±15° jitter, tilted
                    // between -35° and +25° about the X axis.
                    Vector3 di = Quaternion.AngleAxis(i * 360f / n + UnityEngine.Random.Range(-15f, 15f), Vector3.up) * Quaternion.AngleAxis(UnityEngine.Random.Range(-35f, 25f), Vector3.right) * Vector3.forward;
                    dir = di.normalized;
                    length = radius * UnityEngine.Random.Range(0.55f, 1f);
                }
                R.StartCoroutine(Spike(from + dir * 0.2f, dir, length, UnityEngine.Random.Range(0.12f, 0.24f) * Mathf.Lerp(0.8f, 1.2f, Mathf.Clamp01(str)), 0.45f));
            }
            if (Cel) MC_FxStyle.Burst(from, Gore, 1.1f, MC_FxStyle.Family.Mahito);
            else MC_FxPlus.Streaks(from, Gore, 18, 6f, 0.35f, 0.08f, 1f);
            MC_FxStyle.Shockwave(MC_PFx.Ground(from), Flesh, radius, 0.4f, MC_FxStyle.Family.Mahito);
            // The 0.07 s pause matches the spike grow time, so damage lands as the spikes reach
            // full length.
            yield return new WaitForSeconds(0.07f);
            foreach (DataHandler foe in foes)
            {
                if (MC_PFx.Alive(foe))
                {
                    Hit(c, foe, dmg, Vector3.zero, 0f);
                    MC_Freeze.HoldUnit(foe, c, Time.time + 0.35f, false, 1f);
                }
            }
            // The outward push comes 0.4 s later, about when the spikes begin to retract after
            // their 0.45 s hold.
            yield return new WaitForSeconds(0.4f);
            foreach (DataHandler foe in foes)
            {
                if (MC_PFx.Alive(foe)) MC_UnitOps.Impulse(foe, Flat(foe.mainRig.position - from) * 6f + Vector3.up * 2f);
            }
            MC_Reshape.End(me, "mahito_spikes");
        }

        // ``````````````````````` flesh wings: leap, glide over, dive with the blast ``````````````````````

        private static Transform BuildWing(Transform parent, float side)
        {
            // side is -1 for the left wing and +1 for the right, which mirrors every angle.
            Transform root = Root("MC_MahitoWing").transform;
            root.SetParent(parent, false);
            // ribs fanning out, each with a thin membrane of flesh between
            for (int i = 0; i < 4; i++)
            {
                // Ribs fan at 10°, 32°, 54° and 76° with lengths 1.3, 1.12, 0.94 and 0.76.
                // Rotating the capsule by (ang - 90)·side about Z lays its long axis along the rib
                // direction.
                float ang = 10f + i * 22f;
                float len = 1.3f - i * 0.18f;
                Vector3 tip = Quaternion.Euler(0f, 0f, ang * side) * new Vector3(side, 0f, 0f);
                MC_Tools2.Part(root, PrimitiveType.Capsule, Bone, tip * len * 0.5f, new Vector3(0.06f, len * 0.5f, 0.06f), new Vector3(0f, 0f, ang * side - 90f * side));
                // Three membranes, each 11° past its rib, fill the gaps between the four ribs.
                if (i < 3)
                {
                    float angB = ang + 11f;
                    Vector3 tipB = Quaternion.Euler(0f, 0f, angB * side) * new Vector3(side, 0f, 0f);
                    MC_Tools2.Part(root, PrimitiveType.Sphere, Flesh, tipB * len * 0.48f, new Vector3(len * 0.95f, 0.36f, 0.025f), new Vector3(0f, 0f, angB * side));
                }
            }
            return root;
        }

        private static IEnumerator Wings(MC_AbilityCtx c, float dmg, float radius, float glide, float str)
        {
            // Unlike the other targeted forms, this one goes ahead without a target. It then flies
            // along the torso's facing and assumes a 6 m distance.
            DataHandler target = MC_AnimeKit.Target(c, 25f);
            if (!Ok(c)) yield break;
            DataHandler me = c.data;
            Heave(c, "I can fly too.");
            MC_Reshape.Apply(me, "mahito_wings", MC_ReshapePresets.Wings, 0f, str, 0.3f, 0.4f, -1f);
            GameObject root = Root("MC_MahitoWings");
            // Fallback cleanup for the wing root in case the loop never reaches its own Destroy.
            UnityEngine.Object.Destroy(root, glide + 4f);
            Transform left = BuildWing(root.transform, -1f);
            Transform right = BuildWing(root.transform, 1f);
            Transform torso = me.torso != null ? me.torso : me.mainRig.transform;
            float span = Mathf.Lerp(0.7f, 1.2f, Mathf.Clamp01(str));
            float t0 = Time.time;
            float phase = 0f;
            // The leap happens after the charge time (at least 0.25 s), and the dive comes one
            // glide duration later.
            float leapAt = t0 + Mathf.Max(0.25f, MC_AnimeKit.Charge(c, 0.35f));
            float diveAt = leapAt + glide;
            bool leapt = false, dived = false;
            float landBy = float.MaxValue;
            while (Ok(c) && root != null)
            {
                float now = Time.time;
                Vector3 over = Flat(torso.forward);
                if (MC_PFx.Alive(target)) over = Flat(target.mainRig.position - c.Pos);
                // The wings ride just above and behind the torso and face the target, or the
                // torso's flat forward when there is none.
                root.transform.SetPositionAndRotation(torso.position + Vector3.up * 0.25f - over * 0.18f, Quaternion.LookRotation(over, Vector3.up));
                float grow = Mathf.Clamp01((now - t0) / 0.3f);
                root.transform.localScale = Vector3.one * Mathf.Max(0.01f, grow * span);
                // The wings flap faster (13 against 5) and wider (±32° against ±10°) only during
                // the glide between leap and dive.
                phase += Time.deltaTime * (leapt && !dived ? 13f : 5f);
                float flap = 20f + Mathf.Sin(phase) * (leapt && !dived ? 32f : 10f);
                left.localRotation = Quaternion.Euler(0f, 0f, -flap);
                right.localRotation = Quaternion.Euler(0f, 0f, flap);
                if (!leapt && now >= leapAt)
                {
                    leapt = true;
                    float d = MC_PFx.Alive(target) ? Vector3.Distance(target.mainRig.position, c.Pos) : 6f;
                    // The horizontal speed is distance / (glide + 0.6), clamped 3..12, plus 9 up.
                    // A target 10 m away with a 1 s glide gives 6.25.
                    MC_UnitOps.Impulse(me, over * Mathf.Clamp(d / (glide + 0.6f), 3f, 12f) + Vector3.up * 9f);
                    MC_FxStyle.Shockwave(c.Feet, Soul, 2f, 0.35f, MC_FxStyle.Family.Mahito);
                }
                if (leapt && !dived)
                {
                    // During the glide an upward push is applied every frame to keep the caster
                    // aloft until the dive.
                    MC_PFx.Push(me, Vector3.up * 8.5f);
                    if (now >= diveAt)
                    {
                        dived = true;
                        landBy = now + 0.9f;
                        // The dive aims straight at the target, or straight down without one, with
                        // an extra downward kick.
                        Vector3 down = MC_PFx.Alive(target) ? (target.mainRig.position - c.Pos).normalized : Vector3.down;
                        MC_UnitOps.Impulse(me, down * 12f + Vector3.down * 6f);
                    }
                }
                // After the dive the loop ends at the 0.9 s landing deadline, or once more than
                // 0.15 s past the dive time with the caster within 1.3 m of the ground.
                if (dived && (now >= landBy || (now > diveAt + 0.15f && c.Pos.y - MC_PFx.Ground(c.Pos).y < 1.3f))) break;
                yield return null;
            }
            // The landing blast is skipped if the caster died, but the shape is still ended and
            // the wings still fold away.
            if (Ok(c))
            {
                Vector3 at = c.Pos;
                Vector3 ground = MC_PFx.Ground(at);
                MC_Vfx.HitStop(0.06f);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, at, radius))
                    Hit(c, foe, dmg, Flat(foe.mainRig.position - at) * 7f, 3f);
                MC_FxStyle.Impact(at, Soul, 1.4f, Vector3.down, MC_FxStyle.Family.Mahito);
                MC_FxStyle.Shockwave(ground, Flesh, radius * 1.2f, 0.45f, MC_FxStyle.Family.Mahito);
                MC_FxStyle.Crack(ground, radius * 0.8f, Gore, 1.6f, MC_FxStyle.Family.Mahito);
            }
            MC_Reshape.End(me, "mahito_wings");
            float r0 = Time.time;
            while (root != null && Time.time < r0 + 0.3f)
            {
                float r = (Time.time - r0) / 0.3f;
                if (MC_PFx.Alive(me)) root.transform.position = torso.position + Vector3.up * 0.25f;
                root.transform.localScale = Vector3.one * Mathf.Max(0.01f, (1f - r) * span);
                yield return null;
            }
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        // ``````````````````````` balloon body: takes the hits, deflates in a blast ``````````````````````

        private static IEnumerator Balloon(MC_AbilityCtx c, float reduction, float radius, float secs, float str)
        {
            if (!Ok(c)) yield break;
            DataHandler me = c.data;
            Heave(c, "Go on, hit me.");
            // The reshape and the damage buff both last secs. The reduction is clamped to 0..95%
            // and passed as a fraction, so the default 60 becomes 0.6.
            MC_Reshape.Apply(me, "mahito_balloon", MC_ReshapePresets.Balloon, secs, str, 0.5f, 0.25f, -1f);
            MC_TimedBuff.For(me)?.Set("mc_balloon", 0.75f, -0.2f, Mathf.Clamp(reduction, 0f, 95f) / 100f, secs);
            float end = Time.time + secs;
            float last = me.health;
            float nextJiggle = 0f;
            while (Ok(c) && Time.time < end)
            {
                // it jiggles each time it takes a hit
                if (me.health < last - 1f && Time.time >= nextJiggle)
                {
                    nextJiggle = Time.time + 0.3f;
                    MC_Reshape.Jiggle(me, 0.2f, 0.45f);
                    MC_FxRework.Ring(c.Pos, Vector3.up, new Color(Soul.r, Soul.g, Soul.b, 0.6f), 0.6f, 1.6f, 0.3f);
                }
                // last is updated on every poll, so healing is never mistaken for a hit.
                last = me.health;
                yield return new WaitForSeconds(0.08f);
            }
            // Without a living caster there is no deflation blast. The deflation only pushes foes
            // outward (9 horizontal, 3 up) and deals no damage.
            if (!Ok(c)) yield break;
            Vector3 at = c.Pos;
            MC_FxStyle.Smoke(at, new Color(0.7f, 0.72f, 0.78f, 0.7f), 1.2f, 2f, MC_FxStyle.Family.Mahito);
            MC_FxStyle.Shockwave(MC_PFx.Ground(at), Soul, radius, 0.45f, MC_FxStyle.Family.Mahito);
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, at, radius))
                MC_UnitOps.Impulse(foe, Flat(foe.mainRig.position - at) * 9f + Vector3.up * 3f);
        }
    }
}
