/*
 * Defines Mob Psycho's castable moves and runs them. Entries holds each move's stats. Rage and
 * Swaps decide, through Pool, which move names are offered at a given Rage stage and emotion. Run
 * checks that a chosen entry belongs to Entries, gates it by Stage and MC_MobRage.Allows, then
 * either applies a one-frame effect or starts a coroutine on the shared runner R. Each effect
 * reads its numbers from the MC_AbilityCtx passed in (amount, radius, duration, count), floors or
 * clamps them, and finds targets through Foes and Allies. Emotion 1 is Sadness and 3 is
 * Compassion; any other value falls back to the Rage versions and colour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace GarneNo
{
    /// Mob Psycho's moves: the Rage line by stage, with the Sadness and Compassion versions swapped in
    /// by his current emotion.
    public static class MC_MobMoves
    {
        /// <summary>
        /// MP is the owner name that A passes to MC_AnimeKit.A for every entry built below.
        /// </summary>
        private const string MP = "Mob Psycho";
        /// <summary>
        /// Every coroutine move is started on this runner, so it keeps running after Run returns;
        /// each loop checks the caster's state itself where it needs to.
        /// </summary>
        private static MC_KitRunner R => MC_AbilityKit.Runner;

        /// <summary>
        /// A fills in MP, so each entry only gives name, aim, description and up to four label and
        /// value pairs in the order amount, radius, duration, count.
        /// </summary>
        private static AbAction A(string name, AbAim aim, string desc, string amountLabel = null,
            float amount = 0f, string radiusLabel = null, float radius = 0f,
            string durationLabel = null, float duration = 0f, string countLabel = null, int count = 0)
        {
            // Entries pass null and 0 for the stat slots they do not use, as Crimson Stomp does
            // for duration and count.
            return MC_AnimeKit.A(name, MP, aim, desc, amountLabel, amount, radiusLabel, radius,
                durationLabel, duration, countLabel, count);
        }

        /// <summary>
        /// Run accepts only actions found in this array. The name string of each entry must match a
        /// case in Run's switch and in Stage, or the move is refused or given stage 4.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            A("Gentle Push", AbAim.Self, "A soft wave that moves every enemy back without hurting them. Mob gets a little space, and its counter climbs a little.", null, 0f, "Radius (m)", 8f, null, 0f, "Push strength", 18),
            A("Psychic Catch", AbAim.Self, "Every enemy shot flying into a ring around it stops in mid-air for a moment, then flies back at the shooters; allies knocked over are set back on their feet.", null, 0f, "Radius (m)", 10f, "Shots held for (s)", 1.5f),
            A("Ink Lash", AbAim.Nearest, "Rage stage 1+. Red ink whips out of its shadow, lashes the nearest enemies and drags them in.", "Damage", 90f, "Range (m)", 10f, null, 0f, "Lashes", 3),
            A("Rage Fists", AbAim.Self, "Rage stage 1+. Its fists burn red: for a while every enemy that gets close is hit with a psychic shockwave punch.", "Damage per punch", 45f, "Reach (m)", 2.8f, "Lasts (s)", 6f),
            A("Spoon Storm", AbAim.Self, "Rage stage 1+. Dozens of bent spoons rise around it, orbit, then fly into every enemy near.", "Damage per spoon", 14f, "Radius (m)", 12f, null, 0f, "Spoons", 30),
            A("Crimson Stomp", AbAim.Self, "Rage stage 1+. It stamps once: a red crack ring races out and knocks everything over.", "Damage", 120f, "Radius (m)", 9f),
            A("Earth Pillars", AbAim.Nearest, "Rage stage 2+. A line of stone columns bursts up toward the enemy, throwing everything along it into the air.", "Damage", 110f, "Length (m)", 18f, null, 0f, "Pillars", 8),
            A("Overflow Aura", AbAim.Self, "Rage stage 2+. A rainbow shell of power: anything touching it is burned and thrown back, and it takes less damage.", "Damage per second", 55f, "Radius (m)", 3f, "Lasts (s)", 6f),
            A("Psychic Tsunami", AbAim.Nearest, "Rage stage 2+. A rolling wall of earth and rubble sweeps across the arena, carrying enemies with it.", "Damage", 140f, "Length (m)", 25f, null, 0f, "Width (m)", 10),
            A("Psychic Gravity Well", AbAim.Nearest, "Rage stage 2+. A slow black point drifts into the enemies, pulling them together and grinding them, then bursts.", "Damage per second", 70f, "Pull radius (m)", 8f, "Lasts (s)", 4f),
            A("Rainbow Nova", AbAim.Self, "Rage stage 3+. Two seconds of charging (it can be interrupted), then a giant rainbow blast: the strongest burst outside ???%.", "Damage", 420f, "Radius (m)", 14f, "Charge (s)", 2f),
            A("Telekinetic Meteor", AbAim.Nearest, "Rage stage 3+. Tears a huge chunk off the arena, lifts it into the sky and drops it on the biggest group of enemies.", "Damage", 360f, "Impact radius (m)", 7f),
            A("Arena Lift", AbAim.Nearest, "Rage stage 3+. The ground under the enemies rises as one slab, hangs, then slams back down.", "Damage", 220f, "Slab radius (m)", 9f, "Held up for (s)", 1.2f),
            A("Shockwave Clap", AbAim.Nearest, "Rage stage 3+. One clap flattens everything in a wide cone in front of it.", "Damage", 260f, "Reach (m)", 16f, null, 0f, "Cone width (degrees)", 70),
            A("Void Step", AbAim.Self, "Rage stage 4 (???). Each step erases the ground under it and any weaker enemy close by; stronger ones are torn into.", "Erases up to max health / damage", 400f, "Radius (m)", 3.5f, "Lasts (s)", 6f),
            A("Monochrome Pulse", AbAim.Self, "Rage stage 4 (???). A grey wave freezes enemies into colourless statues, which then crumble.", "Damage", 350f, "Radius (m)", 16f, "Frozen for (s)", 2.5f),
            A("Absolute Barrier", AbAim.Self, "Rage stage 4 (???). For a few seconds anything that touches it simply disappears: shots, blows and weaker enemies.", "Erases up to max health / damage", 500f, "Radius (m)", 2.5f, "Lasts (s)", 4f),
            A("Silent Scream", AbAim.Self, "Rage stage 4 (???). A soundless white-out: every enemy on the field is stunned, then hit all at once.", "Damage", 300f, "Radius (m)", 60f, "Stun (s)", 2.5f),
            A("Gravity Collapse", AbAim.Self, "Rage stage 4 (???). Everything around it is crushed into a single point in a black and rainbow implosion.", "Damage", 500f, "Radius (m)", 20f),
            A("Tear Rain", AbAim.Self, "100% Sadness, stage 1+. A cold rain falls around it: enemies under it are slowed, weakened and soaked.", "Damage per second", 20f, "Radius (m)", 12f, "Lasts (s)", 6f),
            A("Heavy Heart", AbAim.Nearest, "100% Sadness, stage 1+. Grief weighs the target and those near it to the ground: pinned, hurting and barely able to fight.", "Damage per second", 35f, "Radius (m)", 5f, "Lasts (s)", 4f),
            A("Drowning Grief", AbAim.Self, "100% Sadness, stage 3+. A blue flood rolls out from it, lifting enemies and holding them under.", "Damage per second", 80f, "Radius (m)", 15f, "Lasts (s)", 4f),
            A("Grey Downpour", AbAim.Self, "100% Sadness, stage 3+. The whole sky opens: blue lightning strikes all over the field and every enemy is weakened.", "Damage per strike", 120f, "Radius (m)", 30f, "Lasts (s)", 5f, "Strikes", 20),
            A("Warm Light", AbAim.Self, "100% Compassion, stage 1+. A warm glow heals allies around it and clears their debuffs.", "Heal", 250f, "Radius (m)", 10f),
            A("Shared Strength", AbAim.Self, "100% Compassion, stage 1+. Golden threads link it to its allies: they move faster, hit harder and take less damage.", "Attack bonus %", 30f, "Radius (m)", 12f, "Lasts (s)", 8f),
            A("Lifeline Barrier", AbAim.Self, "100% Compassion, stage 3+. A golden dome forms over every ally near it, taking most of the damage for them.", "Damage taken reduced by (%)", 70f, "Radius (m)", 14f, "Lasts (s)", 5f),
            A("Healing Bloom", AbAim.Self, "100% Compassion, stage 3+. A huge flower of light opens over the field: every ally is healed, every enemy pushed back.", "Heal (% of max health)", 40f, "Radius (m)", 30f),
        };

        /// <summary>
        /// Sad tints the Sadness moves and is returned by EmotionColour for emotion 1.
        /// </summary>
        private static readonly Color Sad = new Color(0.35f, 0.55f, 1f);
        /// <summary>
        /// Kind tints the Compassion moves and is returned by EmotionColour for emotion 3.
        /// </summary>
        private static readonly Color Kind = new Color(1f, 0.85f, 0.45f);

        /// The moves he may cast at each Rage stage.
        public static readonly string[][] Rage = new string[][]
        {
            new string[0],
            new[] { "Rage Burst", "Psychic Crush Field", "Psychic Grasp", "Telekinetic Shield Wall", "Aura Spike", "Ink Lash", "Rage Fists", "Spoon Storm", "Crimson Stomp" },
            new[] { "Ground Uplift", "Tree of Anger", "Debris Hurricane", "Rainbow Lightning Lance", "Uproot", "Earth Pillars", "Overflow Aura", "Psychic Tsunami", "Psychic Gravity Well" },
            new[] { "Sky Shatter", "Black Hole Grip", "Erase", "Psychic Rain", "Spirit Crush", "Planet Crack", "Rainbow Nova", "Telekinetic Meteor", "Arena Lift", "Shockwave Clap" },
            new[] { "Breaking Reality", "Void Step", "Monochrome Pulse", "Absolute Barrier", "Silent Scream", "Gravity Collapse" },
        };

        /// Pairs of rows, Sadness first, then Compassion: the moves replaced at each stage (two per
        /// stage), then the moves that replace them.
        private static readonly string[][] Swaps = new[]
        {
            new[] { "Rage Fists", "Crimson Stomp", "Overflow Aura", "Uproot", "Shockwave Clap", "Arena Lift", "Absolute Barrier", "Void Step" },
            new[] { "Tear Rain", "Heavy Heart", "Tear Rain", "Heavy Heart", "Drowning Grief", "Grey Downpour", "Drowning Grief", "Grey Downpour" },
            new[] { "Rage Fists", "Spoon Storm", "Overflow Aura", "Psychic Gravity Well", "Rainbow Nova", "Spirit Crush", "Gravity Collapse", "Silent Scream" },
            new[] { "Warm Light", "Shared Strength", "Warm Light", "Shared Strength", "Lifeline Barrier", "Healing Bloom", "Lifeline Barrier", "Healing Bloom" },
        };

        /// The moves for a stage, with two of them swapped when the emotion is Sadness (1) or
        /// Compassion (3).
        public static string[] Pool(int stage, int emotion)
        {
            // Rage has five rows, stage 0 through 4, and row 0 is empty. Clamping keeps any stage
            // outside 0..4 on a real row: stage 7 reads row 4, and stage -2 reads the empty row.
            string[] basePool = Rage[Mathf.Clamp(stage, 0, 4)];
            // sw picks the first of a pair of Swaps rows: 0 for Sadness (rows 0 and 1), 2 for
            // Compassion (rows 2 and 3), and -1 for any other emotion, which means no swap.
            int sw = emotion == 1 ? 0 : (emotion == 3 ? 2 : -1);
            // Stage 0 has nothing to replace. An unswapped pool is the shared Rage row itself, not
            // a copy, so callers must not write into the result.
            if (sw < 0 || stage < 1) return basePool;
            // In each pair the first row names the moves to replace and the second row their
            // replacements, two columns per stage. Stage s uses columns (s-1)*2 and (s-1)*2+1.
            string[] from = Swaps[sw], to = Swaps[sw + 1];
            // Cloning leaves the Rage row untouched, because the swap writes only into the copy.
            string[] copy = (string[])basePool.Clone();
            for (int i = 0; i < 2; i++)
            {
                // Worked example: stage 2 with Sadness reads columns 2 and 3, turning Overflow
                // Aura into Tear Rain and Uproot into Heavy Heart. Stage 1 with Compassion turns
                // Rage Fists into Warm Light and Spoon Storm into Shared Strength.
                int at = Array.IndexOf(copy, from[(stage - 1) * 2 + i]);
                // A name not present in this stage's row leaves the copy unchanged at that column.
                // For example, Compassion at stage 3 replaces Rainbow Nova and Spirit Crush only
                // where it finds them.
                if (at >= 0) copy[at] = to[(stage - 1) * 2 + i];
            }
            return copy;
        }

        /// The colour for a given emotion, falling back to the rage colour.
        public static Color EmotionColour(int emotion, Color rage)
        {
            // Only emotions 1 and 3 have their own colour; every other value, including 0, returns
            // the rage colour the caller passed in.
            switch (emotion)
            {
                case 1: return Sad;
                case 3: return Kind;
            }
            return rage;
        }

        /// The rage colour, tinted by his current emotion.
        private static Color RageCol(MC_AbilityCtx c)
        {
            // Of can give null here, and the next line treats null the same as an inactive rage.
            MC_MobRage rage = MC_MobRage.Of(c.data);
            // The emotion tint applies only while a rage component exists and reports Active;
            // otherwise the plain MC_MobRage.Red is used.
            Color own = rage != null && rage.Active ? EmotionColour(rage.emotion, MC_MobRage.Red) : MC_MobRage.Red;
            // The chosen base colour still goes through MC_AnimeKit.Col with the context, as Calm
            // and the Sadness and Compassion moves do with theirs.
            return MC_AnimeKit.Col(c, own);
        }

        /// <summary>
        /// Calm is the colour for the two stage 0 moves and is based on MC_MobKit.Psychic, whatever
        /// the emotion.
        /// </summary>
        private static Color Calm(MC_AbilityCtx c) { return MC_AnimeKit.Col(c, MC_MobKit.Psychic); }
        /// <summary>
        /// Need is the stage gate Run uses, passing MC_MobRage.Allows the stage that Stage returns
        /// for the move.
        /// </summary>
        private static bool Need(MC_AbilityCtx c, int stage) { return MC_MobRage.Allows(c, stage); }
        private static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }
        /// <summary>
        /// up is an extra lift handed through to MC_AnimeKit.Hurt; callers give a flat push and set
        /// the lift separately.
        /// </summary>
        private static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
        {
            MC_AnimeKit.Hurt(c, d, dmg, push, up);
        }
        private static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) { return MC_AnimeKit.Foes(c, at, r); }
        /// <summary>
        /// Allies keeps every unit from MC_PFx.Units that is alive, on the caster's team, and
        /// within r of the point, measured in 3D from mainRig. The caster passes this test while
        /// alive, so callers that want others only skip c.data themselves, as Catch does.
        /// </summary>
        private static List<DataHandler> Allies(MC_AbilityCtx c, Vector3 at, float r)
        {
            var list = new List<DataHandler>();
            foreach (DataHandler d in MC_PFx.Units())
            {
                if (MC_PFx.Alive(d) && d.team == c.Team && (d.mainRig.position - at).magnitude <= r) list.Add(d);
            }
            return list;
        }

        private static Vector3 Dir(MC_AbilityCtx c, DataHandler t)
        {
            // With no target the caster's forward is used. The vector is flattened, so every aimed
            // move heads along the ground plane.
            Vector3 d = Flat(t != null ? t.mainRig.position - c.Pos : c.Forward);
            // A flat vector shorter than 0.1 (squared length 0.01), such as a target straight
            // above or below, gives no usable heading, so Vector3.forward is used instead of
            // normalizing a near-zero vector.
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
        }

        /// Erases a unit whose max health is within the cap; anything stronger is hurt for part of it.
        private static void EraseOrHurt(MC_AbilityCtx c, DataHandler d, float cap, Vector3 push)
        {
            // The test uses max health, not current health, so a wounded strong unit is only hurt.
            // With cap 400, a unit of max health 300 is erased, while one of max health 800 takes
            // 400 * 0.35 = 140 damage with the caller's push and a lift of 3.
            if (d.maxHealth <= cap)
            {
                MC_MobKit.Watercolour(d.mainRig.position, 1.1f, 0.9f);
                MC_FxPlus.Glow(d.mainRig.position, Color.white, 2f, 0.3f, true);
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Color.white, 0.5f, 1f, 0f, 0.4f));
                // Damage of current health plus 99999 exceeds the health left, so the erase goes
                // through Hurt like any other hit; the push is straight up instead of the caller's
                // push.
                Hurt(c, d, d.health + 99999f, Vector3.up);
                return;
            }
            Hurt(c, d, cap * 0.35f, push, 3f);
        }

        /// A primitive without a collider, used to build his props.
        private static GameObject Part(Transform parent, PrimitiveType type, Color col, Vector3 pos, Vector3 scale,
            bool glow, float life = 5f)
        {
            // Removing the collider keeps these props from physically touching units or shots.
            var o = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            // A parented part lives as long as its parent, since destroying a GameObject destroys
            // its children too; only a loose part gets its own destroy after life seconds.
            if (parent != null) o.transform.SetParent(parent, false);
            else UnityEngine.Object.Destroy(o, life);
            // Position and scale are set after parenting with worldPositionStays false, so they
            // are local to the parent, or world values for a loose part.
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            var mr = o.GetComponent<MeshRenderer>();
            // The material comes from MC_ModelKit.Mat by colour and glow, and shadow casting is
            // turned off on the part.
            mr.sharedMaterial = MC_ModelKit.Mat(col, glow);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return o;
        }

        // ------------------------------------------------------------ dispatch

        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Array.IndexOf checks that a is in Entries; false tells the caller this method did
            // not handle the action.
            if (Array.IndexOf(Entries, a) < 0) return false;
            // Stage 0 moves skip the gate. For the rest, a refused gate still returns true, so the
            // cast counts as handled even though nothing runs.
            int stage = Stage(a.Name);
            if (stage > 0 && !Need(c, stage)) return true;

            // Gentle Push and Warm Light finish within this call. Every other move starts a
            // coroutine on R that runs over later frames after Run has returned true.
            switch (a.Name)
            {
                case "Gentle Push": GentlePush(c); break;
                case "Psychic Catch": R.StartCoroutine(Catch(c)); break;
                case "Ink Lash": R.StartCoroutine(InkLash(c)); break;
                case "Rage Fists": R.StartCoroutine(RageFists(c)); break;
                case "Spoon Storm": R.StartCoroutine(SpoonStorm(c)); break;
                case "Crimson Stomp": R.StartCoroutine(Stomp(c)); break;
                case "Earth Pillars": R.StartCoroutine(Pillars(c)); break;
                case "Overflow Aura": R.StartCoroutine(Overflow(c)); break;
                case "Psychic Tsunami": R.StartCoroutine(Tsunami(c)); break;
                case "Psychic Gravity Well": R.StartCoroutine(Well(c)); break;
                case "Rainbow Nova": R.StartCoroutine(Nova(c)); break;
                case "Telekinetic Meteor": R.StartCoroutine(Meteor(c)); break;
                case "Arena Lift": R.StartCoroutine(Lift(c)); break;
                case "Shockwave Clap": R.StartCoroutine(Clap(c)); break;
                case "Void Step": R.StartCoroutine(VoidStep(c)); break;
                case "Monochrome Pulse": R.StartCoroutine(Mono(c)); break;
                case "Absolute Barrier": R.StartCoroutine(Barrier(c)); break;
                case "Silent Scream": R.StartCoroutine(Scream(c)); break;
                case "Gravity Collapse": R.StartCoroutine(Collapse(c)); break;
                case "Tear Rain": R.StartCoroutine(TearRain(c)); break;
                case "Heavy Heart": R.StartCoroutine(HeavyHeart(c)); break;
                case "Drowning Grief": R.StartCoroutine(Drowning(c)); break;
                case "Grey Downpour": R.StartCoroutine(Downpour(c)); break;
                case "Warm Light": WarmLight(c); break;
                case "Shared Strength": R.StartCoroutine(SharedStrength(c)); break;
                case "Lifeline Barrier": R.StartCoroutine(Lifeline(c)); break;
                case "Healing Bloom": R.StartCoroutine(Bloom(c)); break;
                // default is reached only by an Entries name with no case here, and it returns
                // false just as an unknown action does.
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Stage gives the Rage stage a move needs; any name not listed, including all five stage 4
        /// moves, falls to 4. Tear Rain, Heavy Heart, Warm Light and Shared Strength need 1, and
        /// the other four emotion moves need 3, even though Pool also offers them at stages 2 and
        /// 4.
        /// </summary>
        private static int Stage(string name)
        {
            switch (name)
            {
                case "Gentle Push": case "Psychic Catch":
                    return 0;
                case "Spoon Storm": case "Heavy Heart": case "Crimson Stomp": case "Ink Lash":
                case "Rage Fists": case "Warm Light": case "Tear Rain": case "Shared Strength":
                    return 1;
                case "Earth Pillars": case "Overflow Aura": case "Psychic Tsunami": case "Psychic Gravity Well":
                    return 2;
                case "Grey Downpour": case "Healing Bloom": case "Arena Lift": case "Rainbow Nova":
                case "Telekinetic Meteor": case "Shockwave Clap": case "Drowning Grief": case "Lifeline Barrier":
                    return 3;
                default:
                    return 4;
            }
        }

        // ------------------------------------------------------------ calm (any stage)

        /// A ring of force pushes every enemy back without damage, and his counter climbs a little
        /// while it is still at stage 0.
        private static void GentlePush(MC_AbilityCtx c)
        {
            Color col = Calm(c);
            // Floors keep a zero stat from giving an empty ring: radius at least 2, push strength
            // at least 4. The entry's count of 18 becomes the outward impulse.
            float r = Mathf.Max(2f, c.radius);
            float str = Mathf.Max(4f, c.count);
            Vector3 ground = c.Feet;
            MC_FloatText.Show(c.data.mainRig.transform, "sorry...", col);
            MC_FxRework.Ring(ground + Vector3.up * 0.05f, Vector3.up, col, 0.4f, r, 0.6f);
            MC_FxPlus.Shockwave(ground, 0.4f, r, new Color(col.r, col.g, col.b, 0.5f), 0.7f);
            MC_Waves.Ring(c.Pos, r, 0.5f, 0.05f);
            MC_FxPlus.Streaks(c.Pos, new Color(0.8f, 0.9f, 1f, 0.6f), 24, 7f, 0.4f, 0.06f, 0f);
            foreach (DataHandler d in Foes(c, c.Pos, r))
            {
                // Push is the flat direction away from the caster, normalized; a foe at the
                // caster's exact spot gives a zero vector and gets only the upward part.
                Vector3 push = Flat(d.mainRig.position - c.Pos).normalized;
                // No Hurt call is made, so enemies are moved without damage: each gets str outward
                // plus 2 up, so 18 out and 2 up with the entry's values.
                MC_UnitOps.Impulse(d, push * str + Vector3.up * 2f);
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.6f, 0.75f, 1f), 0.6f, 0.25f, 0f, 0.4f));
            }
            // The counter is read from the caster's unit. Only while it is at stage 0 does each
            // cast add 6, capped at 99, so a value of 95 becomes 99 rather than 101.
            MC_MobCounter c0 = c.data.unit.GetComponent<MC_MobCounter>();
            if (c0 != null && c0.stage == 0) c0.value = Mathf.Min(99f, c0.value + 6f);
        }

        /// Every enemy shot coming into the ring is held in the air for a moment, then destroyed;
        /// allies around him are steadied on their feet.
        private static IEnumerator Catch(MC_AbilityCtx c)
        {
            Color col = Calm(c);
            float r = Mathf.Max(2f, c.radius);
            // hold has a floor of 0.3 seconds; the entry's 1.5 is used as given.
            float hold = Mathf.Max(0.3f, c.duration);
            // A fresh key object tags this cast's frozen shots, so ReleaseAll(key) later frees
            // only these and not shots held under another cast's key.
            object key = new object();
            var held = new List<MC_Shot>();
            MC_FxRework.Ring(c.Feet + Vector3.up * 0.05f, Vector3.up, col, 0.3f, r, 0.5f);
            MC_FloatText.Show(c.data.mainRig.transform, "careful!", col);
            // Coming gives the shots it finds for this position, radius and team; ToArray takes a
            // snapshot before any shot is frozen or collected.
            foreach (MC_Shot s in MC_ShotGuard.Coming(c.Pos, r, c.Team, 0.12f).ToArray())
            {
                if (!s.Alive) continue;
                MC_Freeze.HoldShot(s.gameObject, key);
                held.Add(s);
                // The glow follows the shot's transform for the hold time, so it stays on the shot
                // while it hangs.
                MC_FxAnim g = MC_FxPlus.GlowPiece(s.position, col, 0.9f, hold, false);
                g.follow = s.transform;
                MC_MobKit.RainbowBolt(c.Pos + Vector3.up * 0.5f, s.position, 0.02f);
            }
            // Allies includes the caster, so he is skipped here; other allies in range are kept
            // upright for 1.5 seconds and hover for 0.6.
            foreach (DataHandler d in Allies(c, c.Pos, r))
            {
                if (d == c.data) continue;
                MC_StayUpright.For(d, 1.5f);
                MC_Hover.For(d, 0.6f);
                MC_FxPlus.Glow(d.mainRig.position, col, 1.2f, 0.5f, false);
            }
            // Everything above happens in the first frame and the coroutine then sleeps for the
            // hold, so only shots caught at cast time are held.
            yield return new WaitForSeconds(hold);
            // Release runs first, then each held shot still alive bursts and is killed, so a
            // caught shot ends here instead of resuming its flight.
            MC_Freeze.ReleaseAll(key);
            foreach (MC_Shot s in held)
            {
                if (s.Alive)
                {
                    MC_Vfx.Burst(s.position, col, 8, 2f, 0.15f, 0.4f, 1f, 0.2f);
                    s.Kill();
                }
            }
        }

        // ------------------------------------------------------------ Rage (stages 1-4)

        /// Ink spills out of his shadow at each of the nearest few, whips over and drags them in.
        private static IEnumerator InkLash(MC_AbilityCtx c)
        {
            Color red = RageCol(c);
            // The ink keeps about half of the red channel and very little green or blue, which
            // gives a dark tint of whatever RageCol returned.
            Color ink = new Color(red.r * 0.55f, red.g * 0.08f, red.b * 0.1f, 1f);
            // Count is clamped to 1..8 lashes and range is floored at 3; with the entry's values
            // this asks for the 3 nearest foes within 10.
            List<DataHandler> targets = MC_AnimeKit.NearestFoes(c,
                Mathf.Clamp(c.count, 1, 8), Mathf.Max(3f, c.radius));
            // With no target the move ends before any effect is spawned.
            if (targets.Count == 0) yield break;
            MC_SeriesLook.InkPuddle(c.Feet, 2.2f, 2f);
            var lines = new List<LineRenderer>();
            // One 16-point line is made per target in the same order, so lines[i] always pairs
            // with targets[i].
            foreach (DataHandler _ in targets) lines.Add(MC_Vfx.Line("MC_InkLash", ink, 0.22f, 16));
            // The whole lash lasts 0.7 seconds; the tips reach their targets after reachTime, 0.25
            // seconds.
            float t0 = Time.time, reachTime = 0.25f;
            bool struck = false;
            // The loop ends early if the caster dies, and the line cleanup after it still runs.
            while (Time.time < t0 + 0.7f && MC_PFx.Alive(c.data))
            {
                // p is the reach fraction. At 0.1 seconds p is 0.4, so every point of every line
                // sits within the first 40 percent of the way to its target.
                float p = Mathf.Clamp01((Time.time - t0) / reachTime);
                Vector3 from = c.Feet + Vector3.up * 0.1f;
                for (int i = 0; i < targets.Count; i++)
                {
                    if (lines[i] == null || !MC_PFx.Alive(targets[i])) continue;
                    Vector3 to = targets[i].mainRig.position;
                    // side is the horizontal perpendicular to the lash and is used for the
                    // sideways wiggle.
                    Vector3 side = Vector3.Cross(Vector3.up, Flat(to - from)).normalized;
                    for (int k = 0; k < 16; k++)
                    {
                        // f runs from 0 at the shadow to p at the tip. The lash arcs up to 1.5 at
                        // its middle and wiggles sideways by up to 0.35, and the wiggle shrinks to
                        // nothing toward the target end.
                        float f = k / 15f * p;
                        lines[i].SetPosition(k, Vector3.Lerp(from, to, f)
                            + Vector3.up * Mathf.Sin(f * Mathf.PI) * 1.5f
                            + side * Mathf.Sin(f * 12f + Time.time * 25f + i) * 0.35f * (1f - f));
                    }
                    // Width holds at 0.3 until the tips arrive, then thins to 0.1 over the next
                    // 0.45 seconds, which is the rest of the 0.7.
                    lines[i].widthMultiplier = Mathf.Lerp(0.3f, 0.1f, Mathf.Clamp01((Time.time - t0 - reachTime) / 0.45f));
                }
                // struck makes the hit happen once, on the first frame p reaches 1, while the loop
                // keeps drawing for the remaining time.
                if (!struck && p >= 1f)
                {
                    struck = true;
                    foreach (DataHandler d in targets)
                    {
                        if (!MC_PFx.Alive(d)) continue;
                        // The push points from the target back toward the caster, which drags the
                        // enemy in: 9 along the ground toward him and 3 up.
                        Vector3 push = Flat(c.Pos - d.mainRig.position).normalized;
                        Hurt(c, d, c.amount, push * 9f, 3f);
                        MC_SeriesLook.Blood(d.mainRig.position, 0.8f);
                        MC_FxPlus.Streaks(d.mainRig.position, ink, 12, 6f, 0.35f, 0.08f, 1f);
                        MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, ink, 0.6f, 0.5f, 0f, 0.4f));
                    }
                    MC_CamShake.Shake(0.1f, 0.15f);
                }
                yield return null;
            }
            // Lines still present are destroyed when the loop ends, whether it ended on time or on
            // the caster's death.
            foreach (LineRenderer l in lines) if (l != null) UnityEngine.Object.Destroy(l.gameObject);
        }

        /// His fists glow red and every enemy that gets near gets punched with a shockwave, on and off
        /// for the length of the buff.
        private static IEnumerator RageFists(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            // The buff lasts at least 1 second with a reach of at least 1.5; the entry gives 6
            // seconds and 2.8.
            float life = Mathf.Max(1f, c.duration);
            float reach = Mathf.Max(1.5f, c.radius);
            MC_FloatText.Show(c.data.mainRig.transform, "RAGE FISTS", col);
            var glows = new List<MC_FxAnim>();
            // Each hand present gets a pulsing glow and flames for the buff's life. A missing hand
            // is skipped, and punches thrown from it start at the body position.
            foreach (Transform h in new[] { c.data.leftHand, c.data.rightHand })
            {
                if (h == null) continue;
                MC_FxAnim g = MC_FxPlus.GlowPiece(h.position, col, 0.9f, life, true);
                g.follow = h;
                g.pulse = 0.4f;
                glows.Add(g);
                MC_FxPlus.Flames(h, col, life, 30f, 0.6f, 0.15f, 0.2f);
            }
            // next starts at 0, so the first check happens on the first frame.
            float end = Time.time + life, next = 0f;
            bool left = false;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                if (Time.time >= next)
                {
                    // Target is asked for a foe within reach, and the distance is checked again
                    // here; only a foe inside reach triggers a punch.
                    DataHandler d = MC_AnimeKit.Target(c, reach);
                    if (d != null && (d.mainRig.position - c.Pos).magnitude <= reach)
                    {
                        // After a punch the next one waits 0.45 seconds; with no foe in reach the
                        // check repeats every 0.1. Over 6 seconds that allows about 14 punches, at
                        // 0, 0.45, and so on up to 5.85.
                        next = Time.time + 0.45f;
                        // left flips on each punch, so the hands alternate, starting with the
                        // left.
                        left = !left;
                        Transform h = left ? c.data.leftHand : c.data.rightHand;
                        Vector3 at = h != null ? h.position : c.Pos;
                        Vector3 push = (d.mainRig.position - c.Pos).normalized;
                        // The caster is nudged 3 toward the target with each punch, while the
                        // target is pushed 14 away and lifted 5; both use the flattened direction.
                        MC_UnitOps.Impulse(c.data, Flat(push) * 3f);
                        Hurt(c, d, c.amount, Flat(push) * 14f, 5f);
                        MC_HeroFx.ImpactFrame(d.mainRig.position, col, 0.5f);
                        MC_FxPlus.Shockwave(d.mainRig.position, 0.2f, 2.4f, col, 0.25f);
                        MC_SlashVary.Arc(MC_SlashVary.Look.Generic, c.data, d.mainRig.position, push,
                            Vector3.up, 1.1f, 120f, col, 0.2f, 0.2f);
                        MC_Vfx.Burst(d.mainRig.position, Color.white, 18, 7f, 0.2f, 0.25f, 0f, 0.2f);
                        MC_MobKit.RainbowBolt(at, d.mainRig.position + push * 2f, 0.04f);
                        MC_CamShake.PunchToward(d.mainRig.position, 0.12f, 0.12f);
                    }
                    else next = Time.time + 0.1f;
                }
                yield return null;
            }
        }

        /// A bent spoon: a steel handle and bowl with a glowing inner bowl.
        private static GameObject Spoon(Color col)
        {
            // The root is destroyed after 6 seconds and its parts go with it, so a spoon left over
            // by any path is removed.
            var sp = new GameObject("MC_Spoon");
            UnityEngine.Object.Destroy(sp, 6f);
            Color steel = new Color(0.82f, 0.84f, 0.88f);
            // The handle is a flattened cylinder tilted 25 degrees behind the bowl, and the bowl
            // is a squashed steel sphere.
            Part(sp.transform, PrimitiveType.Cylinder, steel, new Vector3(0f, 0f, -0.12f),
                new Vector3(0.03f, 0.012f, 0.24f), false).transform.localEulerAngles = new Vector3(25f, 0f, 0f);
            Part(sp.transform, PrimitiveType.Sphere, steel, new Vector3(0f, 0.04f, 0.05f),
                new Vector3(0.09f, 0.03f, 0.13f), false);
            // A slightly larger glowing sphere at the same spot forms the coloured inner bowl.
            GameObject bowl = Part(sp.transform, PrimitiveType.Sphere, col, new Vector3(0f, 0.04f, 0.05f),
                new Vector3(0.13f, 0.05f, 0.17f), true);
            // The material is then replaced using only the RGB of col, which gives it full alpha.
            bowl.GetComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(
                new Color(col.r, col.g, col.b), true);
            // Scaling the root by 1.6 scales every part together.
            sp.transform.localScale = Vector3.one * 1.6f;
            return sp;
        }

        private static IEnumerator SpoonStorm(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            // Spoon count is clamped to 6..60 and radius is floored at 3; the entry gives 30
            // spoons and 12.
            int n = Mathf.Clamp(c.count, 6, 60);
            float r = Mathf.Max(3f, c.radius);
            MC_Banner.Show("SPOON STORM", col);
            var spoons = new List<GameObject>();
            // Spoons start at the world origin, where new GameObjects are placed, and the orbit's
            // per-frame lerp then draws them toward their slots.
            for (int i = 0; i < n; i++) spoons.Add(Spoon(col));
            MC_FxSwirl.Make(c.data.mainRig.transform, col, 2.5f, 1.2f, 1.1f, 3, 6f);
            float t0 = Time.time;
            // The orbit phase lasts 1.1 seconds and ends early if the caster dies.
            while (Time.time < t0 + 1.1f && MC_PFx.Alive(c.data))
            {
                float k = (Time.time - t0) / 1.1f;
                for (int i = 0; i < spoons.Count; i++)
                {
                    if (spoons[i] == null) continue;
                    // Spoons start evenly spaced at 360/n degrees and spin faster as k goes from 0
                    // to 1, from 300 to 700 degrees per second.
                    float a = i * 360f / n + Time.time * (300f + k * 400f);
                    // Radii cycle 1.4, 1.9, 2.4 by i % 3 and heights step by 0.35 with i % 4, all
                    // rising by k, so the spoons form layered rings that climb during the orbit.
                    float rr = 1.4f + (i % 3) * 0.5f;
                    Vector3 at = c.Pos + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * rr
                        + Vector3.up * (0.6f + (i % 4) * 0.35f + k);
                    // Moving 30 percent of the way each frame smooths the path instead of
                    // snapping. The rotation faces along the orbit and rolls up to 90 degrees.
                    spoons[i].transform.position = Vector3.Lerp(spoons[i].transform.position, at, 0.3f);
                    spoons[i].transform.rotation = Quaternion.LookRotation(
                        Quaternion.AngleAxis(a + 90f, Vector3.up) * Vector3.forward)
                        * Quaternion.Euler(0f, 0f, k * 90f);
                }
                yield return null;
            }
            // Targets are gathered once, after the orbit, around the caster's position at that
            // time.
            List<DataHandler> foes = Foes(c, c.Pos, r);
            // With no enemy in range every spoon bursts and is destroyed, and no damage is dealt.
            if (foes.Count == 0)
            {
                foreach (GameObject s in spoons)
                {
                    if (s != null) { MC_Vfx.Burst(s.transform.position, col, 4, 2f, 0.1f, 0.3f, 1f, 0.2f); UnityEngine.Object.Destroy(s); }
                }
                yield break;
            }
            MC_CamShake.Shake(0.08f, 0.2f);
            for (int i = 0; i < spoons.Count; i++)
            {
                // Spoons are dealt round-robin: with 30 spoons and 4 foes, foes 0 and 1 get 8 each
                // and foes 2 and 3 get 7. Each launch waits 0.02 seconds more than the last, so
                // the final spoon leaves 0.58 seconds after the first.
                if (spoons[i] != null) R.StartCoroutine(SpoonFly(c, spoons[i], foes[i % foes.Count], col, i * 0.02f));
            }
        }

        private static IEnumerator SpoonFly(MC_AbilityCtx c, GameObject s, DataHandler t, Color col, float delay)
        {
            yield return new WaitForSeconds(delay);
            // If the spoon was destroyed during the delay, start falls back to the caster's
            // position, which is used later for the push direction.
            Vector3 start = s != null ? s.transform.position : c.Pos;
            // The flight takes 0.3 seconds, and the loop stops early if the spoon is gone or the
            // target dies.
            float t0 = Time.time, life = 0.3f;
            if (s != null) MC_Vfx.Trail(s.transform, col, 0.08f, 0.15f, 0.5f);
            while (s != null && MC_PFx.Alive(t) && Time.time < t0 + life)
            {
                float f = (Time.time - t0) / life;
                // The end point is re-read from the target every frame, so the spoon homes on a
                // moving foe; f*f makes it accelerate.
                Vector3 at = t.mainRig.position + Vector3.up * 0.3f;
                Vector3 now = Vector3.Lerp(start, at, f * f);
                // MC_InfinityGuard may change now. When HoldsShot reports true, the spoon is
                // handed to Hang and this flight stops once Hang is done.
                if (MC_InfinityGuard.HoldsShot(s.transform.position, ref now, c.Team, c.unit, 0.6f))
                {
                    yield return MC_InfinityGuard.Hang(s.transform, now, c.Team, c.unit, 0.6f);
                    break;
                }
                s.transform.position = now;
                s.transform.rotation = Quaternion.LookRotation((at - start).normalized);
                yield return null;
            }
            // Impact happens after the loop however it ended: the spoon bursts and is destroyed,
            // and the target, if still alive, takes c.amount with a small push away from the
            // spoon's start.
            if (s != null)
            {
                MC_Vfx.Burst(s.transform.position, Color.white, 5, 4f, 0.08f, 0.2f, 0f, 0.2f);
                UnityEngine.Object.Destroy(s);
            }
            if (MC_PFx.Alive(t))
            {
                Hurt(c, t, c.amount, Flat(t.mainRig.position - start).normalized * 2f, 0.5f);
            }
        }

        /// A shock ring races out red and everything standing close is launched up and back.
        private static IEnumerator Stomp(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            // Radius has a floor of 3; the entry's 9 is used as given.
            float r = Mathf.Max(3f, c.radius);
            // The caster hops up 5, charges, then is driven down 14 for the slam;
            // MC_AnimeKit.Charge gives the wait from the base 0.32 seconds.
            MC_UnitOps.Impulse(c.data, Vector3.up * 5f);
            MC_SeriesLook.Charge(c, c.Pos, col, 0.3f, MC_Element.Earth);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.32f));
            // A caster who died during the charge cancels the slam.
            if (!MC_PFx.Alive(c.data)) yield break;
            Vector3 at = c.Feet;
            MC_UnitOps.Impulse(c.data, Vector3.down * 14f);
            MC_Vfx.Crater(at, 1.6f);
            MC_Feel.PlayBass(at);
            MC_Vfx.HitStop(0.06f);
            MC_CamShake.Shake(0.3f, 0.35f);
            MC_Decals.Place(at, "crack", new Color(0.9f, 0.15f, 0.15f, 0.8f), 3f, 15f, true);
            // hit records each foe the first time a ring reaches it, so no foe is damaged twice.
            var hit = new HashSet<DataHandler>();
            // Rings grow by 1.2 from radius 1 up to r. With r = 9 they sit at 1, 2.2, 3.4, 4.6,
            // 5.8, 7.0 and 8.2, seven rings 0.025 seconds apart.
            for (float rr = 1f; rr <= r; rr += 1.2f)
            {
                MC_FxPlus.Shockwave(at, rr - 0.6f, rr, col, 0.3f);
                // The number of decals grows with the ring, round(rr * 1.6): 2 at radius 1 and 13
                // at 8.2. Every third spot also throws rocks, and the rr * 17 offset rotates each
                // ring so the cracks do not line up.
                int n = Mathf.RoundToInt(rr * 1.6f);
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = MC_PFx.Ground(at + Quaternion.AngleAxis(i * 360f / n + rr * 17f, Vector3.up)
                        * Vector3.forward * rr);
                    MC_Decals.Place(p, "crack", new Color(0.1f, 0.04f, 0.04f, 0.9f), 1.2f, 12f);
                    if (i % 3 == 0) MC_Rocks.Burst(p, 2, 5f, 0.12f);
                }
                // Foes is queried at the full ring radius, so each ring also returns the inner
                // foes already hit; the hit set filters those out.
                foreach (DataHandler d in Foes(c, at, rr))
                {
                    if (!hit.Add(d)) continue;
                    // Damage falls from full to 60 percent by the ring that first reaches the foe.
                    // With 120 damage and r = 9, ring 1 deals about 115 and ring 8.2 about 76.
                    Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.6f, rr / r),
                        Flat(d.mainRig.position - at).normalized * 6f, 9f);
                    MC_StayUpright.For(d, 0f);
                }
                yield return new WaitForSeconds(0.025f);
            }
        }

        /// Columns of stone rise under the enemy one after the other down a line toward it, and throw
        /// everything near them into the air.
        private static IEnumerator Pillars(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            // The target is searched within 40. With none, Dir uses the caster's forward and the
            // pillars run straight ahead over the full length.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 dir = Dir(c, t);
            float len = Mathf.Max(5f, c.radius);
            int n = Mathf.Clamp(c.count, 3, 16);
            MC_Banner.Show("EARTH PILLARS", col);
            // With a target, the line is resized to end just past it: flat distance plus 1.5, kept
            // between 3 and the configured length plus 6. A target 10 away with the entry's 18
            // gives 11.5.
            if (t != null) len = Mathf.Clamp(Vector3.ProjectOnPlane(t.mainRig.position - c.Pos, Vector3.up).magnitude + 1.5f, 3f, Mathf.Max(len, 3f) + 6f);
            var hit = new HashSet<DataHandler>();
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
            {
                // f runs from 0 to 1 along the line; Max(1, n-1) guards the division, though n is
                // at least 3.
                float f = i / (float)Mathf.Max(1, n - 1);
                // Pillars start 1.5 out from the caster and alternate 0.5 to either side of the
                // line.
                Vector3 at = MC_PFx.Ground(c.Pos + dir * (1.5f + (len - 1.5f) * f) + side * (i % 2 == 0 ? 0.5f : -0.5f));
                // In the last 40 percent of the line the pillars bend toward the live target,
                // landing on it at f = 1.
                if (t != null && MC_PFx.Alive(t) && f > 0.6f)
                {
                    at = MC_PFx.Ground(Vector3.Lerp(at, t.mainRig.position, (f - 0.6f) / 0.4f));
                }
                // Pillars grow toward the far end: size from 0.45 to 0.85 and height from 2.2 to
                // 4.8.
                float size = 0.45f + f * 0.4f;
                Vector3 spot = at;
                // Erupt runs as its own coroutine and gets a callback that damages foes within
                // size + 1.3 of this pillar's spot. The lambda captures this pillar's spot and f
                // plus the shared hit set, so each foe is struck by at most one pillar.
                R.StartCoroutine(MC_Crush2.Erupt(spot, size, 2.2f + f * 2.6f, 0.05f, 2.6f, col,
                    () =>
                    {
                        foreach (DataHandler d in Foes(c, spot, size + 1.3f))
                        {
                            if (!hit.Add(d)) continue;
                            MC_Crush2.Squash(d, 0.2f, 0.25f, false);
                            // The throw mixes 3 along the line with 2 away from the pillar, and
                            // the lift rises from 16 at the first pillar to 22 at the last.
                            Hurt(c, d, c.amount, dir * 3f + Flat(d.mainRig.position - spot).normalized * 2f, 16f + f * 6f);
                        }
                    }, dir, 10f));
                // Pillars start 0.08 seconds apart, and the line stops if the caster dies.
                yield return new WaitForSeconds(0.08f);
            }
        }

        /// A rainbow shell that hurts and throws anything that touches it, lasting a while, and he
        /// takes less damage meanwhile.
        private static IEnumerator Overflow(MC_AbilityCtx c)
        {
            float life = Mathf.Max(1f, c.duration);
            float r = Mathf.Max(1.5f, c.radius);
            // The caster's timed buff is set under the id mc_overflow for the aura's life; its
            // numeric arguments go to MC_TimedBuff as they are.
            var buff = MC_TimedBuff.For(c.data);
            if (buff != null) buff.Set("mc_overflow", 1.1f, 0.2f, 0.25f, life);
            MC_FloatText.Show(c.data.mainRig.transform, "OVERFLOW", Color.white);
            MC_Crush2.OverflowAura(c.data, life, r);
            // Damage ticks every 0.25 seconds, and each tick deals a quarter of amount, so amount
            // is damage per second: the entry's 55 gives 13.75 per tick.
            float end = Time.time + life, tick = 0.25f, next = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                if (Time.time >= next)
                {
                    next = Time.time + tick;
                    Vector3 at = c.Pos;
                    // Foes are searched from the caster's current position on each tick, with 0.6
                    // of slack beyond the shell radius.
                    foreach (DataHandler d in Foes(c, at, r + 0.6f))
                    {
                        Vector3 push = Flat(d.mainRig.position - at).normalized;
                        // Every tick also shoves each foe 10 outward and 2 up, so a foe that stays
                        // close is pushed again and again.
                        Hurt(c, d, c.amount * 0.25f, push * 10f, 2f);
                        MC_MobKit.RainbowBolt(at + Vector3.up * 0.5f + push * 0.5f, d.mainRig.position, 0.04f);
                        MC_FxPlus.Glow(d.mainRig.position, Color.HSVToRGB(UnityEngine.Random.value, 0.25f, 1f), 1f, 0.2f, true);
                        MC_Waves.Ring(d.mainRig.position, 1.2f, 0.25f, 0.05f);
                    }
                }
                yield return null;
            }
        }

        /// A wall of rubble made of rocks sweeps from him toward the enemy, throwing everyone it
        /// touches along for the ride.
        private static IEnumerator Tsunami(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 dir = Dir(c, t);
            // Length is floored at 8, and width, read from count, is floored at 3; the entry
            // carries its width of 10 as an int in the count slot.
            float len = Mathf.Max(8f, c.radius), width = Mathf.Max(3f, c.count);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            MC_Banner.Show("PSYCHIC TSUNAMI", col);
            MC_SeriesLook.Charge(c, c.Pos, col, 0.4f, MC_Element.Earth);
            // A fixed 0.4 second wind-up. After it the wave runs to its full length whatever the
            // caster's state.
            yield return new WaitForSeconds(0.4f);
            // Rock count is width * 1.2 rounded and clamped to 5..18, so width 10 gives 12 rocks.
            int n = Mathf.Clamp(Mathf.RoundToInt(width * 1.2f), 5, 18);
            var wall = new List<GameObject>();
            for (int i = 0; i < n; i++) wall.Add(MC_MobKit.Rock(c.Pos, UnityEngine.Random.Range(0.6f, 1.2f), col));
            var caught = new HashSet<DataHandler>();
            // The wave starts 1.5 ahead of the caster's feet, and its head advances 14 per second,
            // so a length of 25 takes about 1.8 seconds.
            Vector3 start = c.Feet + dir * 1.5f;
            float travelled = 0f, nextFx = 0f;
            while (travelled < len)
            {
                travelled += 14f * Time.deltaTime;
                Vector3 head = MC_PFx.Ground(start + dir * travelled);
                for (int i = 0; i < wall.Count; i++)
                {
                    if (wall[i] == null) continue;
                    // Rocks spread evenly from -width/2 to +width/2 around the head. Height is 1.6
                    // higher in the middle than at the edges and bobs with a sine.
                    float f = (i / (float)Mathf.Max(1, n - 1) - 0.5f) * width;
                    wall[i].transform.position = head + side * f + Vector3.up
                        * (0.8f + Mathf.Sin(Time.time * 9f + i) * 0.5f + (1f - Mathf.Abs(f) / width) * 1.6f);
                    wall[i].transform.Rotate(Vector3.Cross(Vector3.up, dir), 500f * Time.deltaTime, Space.World);
                }
                // Dust bursts, crack decals and camera shake fire at most every 0.06 seconds,
                // however fast frames come.
                if (Time.time >= nextFx)
                {
                    nextFx = Time.time + 0.06f;
                    MC_Vfx.Burst(head + side * UnityEngine.Random.Range(-width, width) * 0.5f,
                        new Color(0.45f, 0.38f, 0.32f, 0.9f), 6, 5f, 0.3f, 0.6f, 1f, 0.5f);
                    MC_Decals.Place(head + side * UnityEngine.Random.Range(-width, width) * 0.4f, "crack",
                        new Color(0.12f, 0.06f, 0.05f, 0.85f), 2f, 12f);
                    MC_CamShake.Shake(0.06f, 0.08f);
                }
                // Foes within half the width plus 1 of the head are caught unless they are more
                // than 2 ahead of it along the travel direction, so the wave takes them only as it
                // arrives. Each foe is hurt once, through caught, but pushed every frame it stays
                // in the wave, which carries it along.
                foreach (DataHandler d in Foes(c, head, width * 0.5f + 1f))
                {
                    if (Vector3.Dot(d.mainRig.position - head, dir) > 2f) continue;
                    if (caught.Add(d)) Hurt(c, d, c.amount, dir * 6f, 4f);
                    MC_PFx.Push(d, dir * 60f + Vector3.up * 15f);
                }
                yield return null;
            }
            // At the end the rocks burst and vanish, and every caught foe still alive is thrown
            // forward 8 and down 4.
            MC_FxPlus.Shockwave(MC_PFx.Ground(start + dir * len), 0.5f, width * 0.6f, col, 0.5f);
            foreach (GameObject w in wall) if (w != null) { MC_Rocks.Burst(w.transform.position, 3, 6f, 0.2f); UnityEngine.Object.Destroy(w); }
            foreach (DataHandler d in caught)
            {
                if (MC_PFx.Alive(d)) MC_UnitOps.Impulse(d, dir * 8f + Vector3.down * 4f);
            }
        }

        /// A dark point of force drifts toward the enemies, pulls them in and grinds them for a few
        /// seconds, then bursts.
        private static IEnumerator Well(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            // Life is at least 1 second and pull radius at least 2; the entry gives 4 and 8.
            float life = Mathf.Max(1f, c.duration), r = Mathf.Max(2f, c.radius);
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            // The core starts 3 toward the target, or straight ahead with no target, at a height
            // of 1.2.
            Vector3 at = c.Pos + Dir(c, t) * 3f + Vector3.up * 1.2f;
            var core = MC_AnimeKit.Orb(new Color(0.05f, 0.02f, 0.08f), 0.9f);
            core.transform.position = at;
            MC_FxAnim g = MC_FxPlus.GlowPiece(at, new Color(0.6f, 0.2f, 1f), 3f, life + 0.3f, true);
            g.follow = core.transform;
            g.pulse = 0.3f;
            MC_FxRework.Vortex(MC_PFx.Ground(at), new Color(0.5f, 0.25f, 0.9f), r, life);
            float end = Time.time + life, nextTick = 0f;
            // The loop runs until the life ends or the core is gone.
            while (Time.time < end && core != null)
            {
                // The core drifts 3 per second toward the average position of foes within twice
                // the pull radius, held 1.2 above it; with none in that range it stays where it
                // is.
                List<DataHandler> near = Foes(c, at, r * 2f);
                if (near.Count > 0)
                {
                    Vector3 mid = Vector3.zero;
                    foreach (DataHandler d in near) mid += d.mainRig.position;
                    mid /= near.Count;
                    at = Vector3.MoveTowards(at, mid + Vector3.up * 1.2f, 3f * Time.deltaTime);
                }
                core.transform.position = at;
                core.transform.localScale = Vector3.one * (0.9f + Mathf.Sin(Time.time * 10f) * 0.15f);
                foreach (DataHandler d in Foes(c, at, r))
                {
                    Vector3 pull = at - d.mainRig.position;
                    // Pull strength fades near the core: the full 45 at 1.5 or more away, half at
                    // 0.75, and zero at the centre, so the pull eases off as foes reach it.
                    MC_PFx.Push(d, pull.normalized * 45f * Mathf.Clamp01(pull.magnitude / 1.5f));
                }
                if (Time.time >= nextTick)
                {
                    // Grinding ticks every 0.25 seconds on foes within 2.2 of the core, each
                    // taking a quarter of amount, so the entry's 70 per second gives 17.5 per
                    // tick.
                    nextTick = Time.time + 0.25f;
                    foreach (DataHandler d in Foes(c, at, 2.2f))
                    {
                        Hurt(c, d, c.amount * 0.25f, Vector3.zero);
                        MC_Vfx.Burst(d.mainRig.position, new Color(0.6f, 0.3f, 1f), 6, 2f, 0.15f, 0.3f, 0f, 0.2f);
                    }
                    MC_MobKit.RainbowBolt(at + UnityEngine.Random.onUnitSphere * r * 0.7f, at, 0.03f);
                }
                yield return null;
            }
            if (core != null) UnityEngine.Object.Destroy(core);
            MC_FxPlus.Glow(at, Color.white, 4f, 0.3f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, r, new Color(0.6f, 0.3f, 1f), 0.4f);
            MC_MobKit.Watercolour(at, 2f, 1f);
            MC_CamShake.Shake(0.2f, 0.25f);
            // The closing burst hits foes within 60 percent of the pull radius for the full
            // amount; with r = 8 that is 4.8.
            foreach (DataHandler d in Foes(c, at, r * 0.6f))
            {
                Hurt(c, d, c.amount, Flat(d.mainRig.position - at).normalized * 10f, 6f);
            }
        }

        /// Charges (interruptible), then a rainbow blast the size of a district: his strongest cast.
        private static IEnumerator Nova(MC_AbilityCtx c)
        {
            // charge comes from MC_AnimeKit.Charge applied to the duration, floored at 0.5. The
            // root, upright and hover timers run slightly past it, so the caster stays set until
            // the blast.
            float charge = MC_AnimeKit.Charge(c, Mathf.Max(0.5f, c.duration));
            float r = Mathf.Max(4f, c.radius);
            MC_Banner.Show("RAINBOW NOVA", Color.white);
            MC_AnimeKit.Root(c, charge + 0.1f);
            MC_StayUpright.For(c.data, charge + 0.6f);
            Transform host = c.data.mainRig.transform;
            MC_FxSwirl.Make(host, Color.white, r * 0.6f, 0.4f, charge, 6, 10f);
            MC_Feel.RaiseDebris(c.Feet, 1.4f, charge + 0.5f, 20);
            MC_Hover.For(c.data, charge + 0.4f);
            float t0 = Time.time;
            // The charge is checked every 0.04 seconds. A dead caster cancels without a message;
            // an interruption reported by the host since t0 shows text, is noted for this slot and
            // cancels before any blast.
            while (Time.time < t0 + charge)
            {
                if (!MC_PFx.Alive(c.data)) yield break;
                if (c.host != null && c.host.Interrupted(t0))
                {
                    MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", new Color(1f, 0.4f, 0.3f));
                    c.host.NoteInterrupted(c.slot);
                    yield break;
                }
                // f runs from 0 to 1 over the charge. Bolts start up to 4 away and close in to 1,
                // and the glow and shake grow with f.
                float f = (Time.time - t0) / charge;
                if (UnityEngine.Random.value < 0.5f)
                {
                    MC_MobKit.RainbowBolt(c.Pos + UnityEngine.Random.onUnitSphere * (1f + 3f * (1f - f)), c.Pos, 0.03f + f * 0.04f);
                }
                MC_FxPlus.Glow(c.Pos, Color.HSVToRGB((Time.time * 2f) % 1f, 0.4f, 1f), 0.6f + f * 2.5f, 0.06f, f > 0.5f);
                MC_CamShake.Shake(0.03f + f * 0.12f, 0.06f);
                yield return new WaitForSeconds(0.04f);
            }
            // The blast is centred on the caster's position at the end of the charge.
            Vector3 at = c.Pos;
            Vector3 g = MC_PFx.Ground(at);
            MC_Vfx.HitStop(0.12f);
            MC_CombatHud.Flash(Color.white, 0.8f, 0.3f);
            MC_InvertSphere.Make(at, r * 2f, 0.08f, 0.3f);
            // Six shockwaves step the hue by 1/6 and the radius from 0.6r to 1.1r.
            for (int i = 0; i < 6; i++)
            {
                MC_FxPlus.Shockwave(g, 0.5f, r * (0.6f + i * 0.1f), Color.HSVToRGB(i / 6f, 0.75f, 1f), 0.5f + i * 0.08f);
            }
            MC_FxPlus.Glow(at, Color.white, r * 1.2f, 0.35f, true);
            MC_FxPlus.Pillar(g, Color.white, r * 0.25f, 30f, 0.8f);
            MC_MobKit.Watercolour(at, r * 0.5f, 1.5f);
            MC_Vfx.Crater(g, r * 0.3f);
            MC_SeriesLook.Aftermath(g, r * 0.6f, MC_Element.Light, Color.white);
            MC_Feel.PlayBass(at);
            MC_CamShake.Shake(0.6f, 0.6f);
            for (int i = 0; i < 12; i++)
            {
                MC_MobKit.RainbowBolt(at, at + Flat(UnityEngine.Random.onUnitSphere).normalized * r
                    + Vector3.up * UnityEngine.Random.Range(0f, 3f), 0.08f);
            }
            // Damage falls from full at the centre to 55 percent at the edge. With 420 damage and
            // r 14, a foe 7 away takes 420 * 0.775 = 325.5.
            foreach (DataHandler d in Foes(c, at, r))
            {
                Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.55f, (d.mainRig.position - at).magnitude / r),
                    Flat(d.mainRig.position - at).normalized * 22f, 10f);
            }
        }

        /// One rock is torn out, goes up into the sky, moves over the biggest group of enemies and
        /// crashes down on them.
        private static IEnumerator Meteor(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            float r = Mathf.Max(2f, c.radius);
            // The aim point is the foe within 50 that has the most foes within r around it. Ties
            // keep the first foe found, because the comparison is strict.
            DataHandler best = null;
            int bestPeople = -1;
            foreach (DataHandler d in Foes(c, c.Pos, 50f))
            {
                int p = Foes(c, d.mainRig.position, r).Count;
                if (p > bestPeople) { bestPeople = p; best = d; }
            }
            // With no foe within 50 the move ends before anything is spawned.
            if (best == null) yield break;
            MC_Banner.Show("TELEKINETIC METEOR", col);
            // The rock is torn from 4 behind the caster, on the side away from the target, and
            // starts 2 below the ground.
            Vector3 tear = MC_PFx.Ground(c.Pos + Dir(c, best) * -4f);
            GameObject rock = MC_MobKit.Rock(tear - Vector3.up * 2f, r * 0.55f, col);
            MC_Decals.Place(tear, "crack", new Color(0.08f, 0.04f, 0.03f, 0.95f), r * 1.2f, 25f);
            MC_Rocks.Burst(tear, 14, 9f, 0.3f);
            MC_Feel.RaiseDebris(tear, 1.4f, 1.5f, 18);
            MC_CamShake.Shake(0.3f, 0.6f);
            Vector3 sky = tear + Vector3.up * 22f;
            float t0 = Time.time;
            while (rock != null && Time.time < t0 + 1.1f)
            {
                float f = (Time.time - t0) / 1.1f;
                // The rise to 22 above the tear uses f * (2 - f), fast at first and slowing near
                // the top, over 1.1 seconds.
                rock.transform.position = Vector3.Lerp(tear, sky, f * (2f - f));
                rock.transform.Rotate(20f * Time.deltaTime, 40f * Time.deltaTime, 0f);
                if (UnityEngine.Random.value < 0.3f) MC_MobKit.RainbowBolt(c.Pos + Vector3.up, rock.transform.position, 0.04f);
                yield return null;
            }
            // The landing spot is fixed now: the ground under the chosen foe, or 10 ahead of the
            // caster if that foe has died.
            Vector3 ground = MC_PFx.Ground(MC_PFx.Alive(best) ? best.mainRig.position : c.Pos + c.Forward * 10f);
            MC_FxRework.Ring(ground + Vector3.up * 0.05f, Vector3.up, col, r, r * 1.05f, 0.9f);
            // If the rock is gone, from falls back to the sky point. The rock then slides to 26
            // above the landing spot in 0.35 seconds.
            Vector3 from = rock != null ? rock.transform.position : sky, above = ground + Vector3.up * 26f;
            t0 = Time.time;
            while (rock != null && Time.time < t0 + 0.35f)
            {
                rock.transform.position = Vector3.Lerp(from, above, (Time.time - t0) / 0.35f);
                yield return null;
            }
            t0 = Time.time;
            if (rock != null) MC_Vfx.Trail(rock.transform, col, r * 0.8f, 0.4f, 1f);
            while (rock != null && Time.time < t0 + 0.5f)
            {
                float f = (Time.time - t0) / 0.5f;
                // The fall takes 0.5 seconds with f * f, so it speeds up into the impact.
                rock.transform.position = Vector3.Lerp(above, ground, f * f);
                rock.transform.Rotate(200f * Time.deltaTime, 0f, 120f * Time.deltaTime);
                yield return null;
            }
            if (rock != null) UnityEngine.Object.Destroy(rock);
            MC_Vfx.HitStop(0.08f);
            MC_FxPlus.Eruption(ground, col, r / 3f, true);
            MC_FxPlus.Shockwave(ground, 0.5f, r * 1.6f, col, 0.6f);
            MC_Vfx.Crater(ground, r * 0.6f);
            MC_Rocks.Burst(ground, 24, 14f, 0.35f);
            MC_SeriesLook.Aftermath(ground, r, MC_Element.Earth, col);
            MC_Feel.PlayBass(ground);
            MC_CamShake.Shake(0.55f, 0.6f);
            // Damage falls off to half at the edge. With 360 damage and r 7, a foe 3.5 out takes
            // 270.
            foreach (DataHandler d in Foes(c, ground, r))
            {
                float f = (d.mainRig.position - ground).magnitude / r;
                Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.5f, f), Flat(d.mainRig.position - ground).normalized * 14f, 12f);
            }
        }

        /// The ground under the target rises as a slab carrying the enemies on it, hangs, then slams
        /// back down.
        private static IEnumerator Lift(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            // Slab radius is floored at 3 and hang time at 0.3; the entry gives 9 and 1.2.
            float r = Mathf.Max(3f, c.radius), hang = Mathf.Max(0.3f, c.duration);
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            // Without a target within 40 the move does nothing.
            if (t == null) yield break;
            Vector3 at = MC_PFx.Ground(t.mainRig.position);
            MC_Banner.Show("ARENA LIFT", col);
            // The slab's thickness is 0.45 of its radius, clamped to 1.5..4. Its 8 second destroy
            // removes it even if this coroutine stops before the end.
            GameObject slab = MC_Crush2.Chunk(at, r, Mathf.Clamp(r * 0.45f, 1.5f, 4f), col);
            UnityEngine.Object.Destroy(slab, 8f);
            MC_Crush2.Rip(at, Mathf.Min(r * 0.5f, 3f));
            for (int i = 0; i < 16; i++)
            {
                Vector3 p = MC_PFx.Ground(at + Quaternion.AngleAxis(i * 22.5f, Vector3.up) * Vector3.forward * r);
                MC_Decals.Place(p, "crack", new Color(0.1f, 0.05f, 0.04f, 0.95f), 2f, 20f);
            }
            // Riders are the foes on the slab at cast time, and later arrivals are not carried;
            // the final hit uses a fresh search.
            List<DataHandler> riders = Foes(c, at, r);
            MC_CamShake.Shake(0.25f, 1f);
            float t0 = Time.time;
            Vector3 top = at + Vector3.up * 7f;
            while (Time.time < t0 + 0.9f && slab != null)
            {
                float f = (Time.time - t0) / 0.9f;
                // The slab rises 7 in 0.9 seconds on the ease-out curve f * (2 - f).
                Vector3 y = Vector3.Lerp(at - Vector3.up * 0.35f, top, f * (2f - f));
                slab.transform.position = y + Vector3.up * 0.2f;
                foreach (DataHandler d in riders)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    MC_Hover.For(d, 0.2f);
                    Vector3 cling = new Vector3(d.mainRig.position.x, y.y + 1.2f, d.mainRig.position.z);
                    // Each frame a rider is given 40 percent of its offset to a point 1.2 above
                    // the slab's level, keeping its x and z, so it follows the slab without
                    // snapping.
                    MC_UnitOps.Teleport(d, (cling - d.mainRig.position) * 0.4f);
                }
                if (UnityEngine.Random.value < 0.4f)
                {
                    MC_Rocks.Burst(y + Flat(UnityEngine.Random.onUnitSphere).normalized * r, 2, 3f, 0.25f);
                }
                yield return null;
            }
            // During the hang the slab bobs by 0.1, and the riders' hover is refreshed every frame
            // with a 0.2 duration.
            float hangEnd = Time.time + hang;
            while (Time.time < hangEnd && slab != null)
            {
                slab.transform.position = top + Vector3.up * Mathf.Sin(Time.time * 8f) * 0.1f;
                foreach (DataHandler d in riders)
                {
                    if (MC_PFx.Alive(d)) MC_Hover.For(d, 0.2f);
                }
                if (UnityEngine.Random.value < 0.25f)
                {
                    MC_MobKit.RainbowBolt(c.Pos + Vector3.up, top + Flat(UnityEngine.Random.onUnitSphere) * r, 0.05f);
                }
                yield return null;
            }
            t0 = Time.time;
            // The slam takes 0.22 seconds with f * f, and each frame riders are given 60 percent
            // of the vertical gap to 1 above the slab.
            while (Time.time < t0 + 0.22f && slab != null)
            {
                float f = (Time.time - t0) / 0.22f;
                Vector3 y = Vector3.Lerp(top, at - Vector3.up * 0.3f, f * f);
                slab.transform.position = y;
                foreach (DataHandler d in riders)
                {
                    if (MC_PFx.Alive(d)) MC_UnitOps.Teleport(d, new Vector3(0f, y.y + 1f - d.mainRig.position.y, 0f) * 0.6f);
                }
                yield return null;
            }
            MC_Vfx.HitStop(0.1f);
            MC_FxPlus.Shockwave(at, r * 0.8f, r * 1.8f, col, 0.6f);
            MC_Rocks.Burst(at, 30, 12f, 0.35f);
            MC_SeriesLook.Aftermath(at, r, MC_Element.Earth, col);
            MC_Feel.PlayBass(at);
            MC_CamShake.Shake(0.6f, 0.6f);
            // The hit goes to every foe within r + 1 of the centre at impact, riders or not, for
            // the full amount pushed down.
            foreach (DataHandler d in Foes(c, at, r + 1f))
            {
                Hurt(c, d, c.amount, Vector3.down * 4f, 1f);
            }
            // The slab lingers 1.2 seconds after the slam.
            if (slab != null) UnityEngine.Object.Destroy(slab, 1.2f);
        }

        /// Both hands come together and a wave of breaking air goes out in a cone, shoving and hitting
        /// the enemies in it.
        private static IEnumerator Clap(MC_AbilityCtx c)
        {
            Color col = RageCol(c);
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            Vector3 dir = Dir(c, t);
            // Reach is at least 4, and the cone angle, read from count, is clamped to 20..160
            // degrees; the entry gives 16 and 70.
            float reach = Mathf.Max(4f, c.radius), angle = Mathf.Clamp(c.count, 20f, 160f);
            // The caster is rooted through the wind-up, and MC_AnimeKit.Charge turns the base 0.35
            // seconds into the wait.
            MC_AnimeKit.Root(c, 0.6f);
            Vector3 hands = c.Pos + dir * 0.6f + Vector3.up * 0.4f;
            MC_FxPlus.Glow(hands + Vector3.Cross(Vector3.up, dir) * 0.8f, col, 1f, 0.35f, true);
            MC_FxPlus.Glow(hands - Vector3.Cross(Vector3.up, dir) * 0.8f, col, 1f, 0.35f, true);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.35f));
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_FloatText.Show(c.data.mainRig.transform, "*CLAP*", Color.white);
            MC_Vfx.HitStop(0.07f);
            MC_Vfx.Flash(hands, Color.white, 10f, 6f, 0.2f);
            MC_FxPlus.Glow(hands, Color.white, 3f, 0.2f, true);
            MC_Fx3.AirBlast(c.Pos, dir, reach, angle, col, 2.2f);
            MC_Fx3.AirBlast(c.Pos, dir, reach * 0.7f, angle * 0.8f, Color.white, 1.4f);
            MC_CamShake.ShakeDir(dir, 0.45f, 0.4f);
            Vector3 at = c.Feet;
            // Crack decals fill the cone in rows every 1.5 from 2 out to reach, with spots every 2
            // across the row's half width tan(angle / 2) * d. At 70 degrees and d = 10 the half
            // width is 7, which gives eight spots, each placed with a 45 percent chance.
            for (float d = 2f; d <= reach; d += 1.5f)
            {
                float half = Mathf.Tan(angle * 0.5f * Mathf.Deg2Rad) * d;
                for (float w = -half; w <= half; w += 2f)
                {
                    Vector3 p = MC_PFx.Ground(at + dir * d + Vector3.Cross(Vector3.up, dir) * w);
                    if (UnityEngine.Random.value < 0.45f) MC_Decals.Place(p, "crack", new Color(0.12f, 0.06f, 0.05f, 0.8f), 1.5f, 12f);
                }
            }
            // A foe counts if it is within reach and its flat direction is within half the angle
            // of dir, so 35 degrees to either side at 70.
            foreach (DataHandler d in Foes(c, c.Pos, reach))
            {
                Vector3 off = Flat(d.mainRig.position - c.Pos);
                if (Vector3.Angle(dir, off) > angle * 0.5f) continue;
                // Damage falls to 60 percent at the edge of reach. The hit carries a slight
                // downward push, and a separate impulse slams the foe down 10 and out 12.
                Hurt(c, d, c.amount * Mathf.Lerp(1f, 0.6f, off.magnitude / reach),
                    off.normalized * 6f - Vector3.up * 2f);
                MC_UnitOps.Impulse(d, Vector3.down * 10f + off.normalized * 12f);
                MC_Rocks.Burst(MC_PFx.Ground(d.mainRig.position), 4, 5f, 0.15f);
            }
        }

        /// For a while every step cracks the ground under him; enemies close by are erased or hurt and
        /// pushed away.
        private static IEnumerator VoidStep(MC_AbilityCtx c)
        {
            // The move lasts at least 1 second with a radius of at least 1.5; the entry gives 6
            // and 3.5.
            float life = Mathf.Max(1f, c.duration), r = Mathf.Max(1.5f, c.radius);
            MC_FloatText.Show(c.data.mainRig.transform, "...", Color.white);
            float end = Time.time + life;
            Vector3 last = c.Feet;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 at = c.Feet;
                // A step fires when the feet have moved more than 0.8 since the last step, or on a
                // 15 percent chance per 0.15 second check, so standing still fires about once a
                // second.
                if ((at - last).magnitude > 0.8f || UnityEngine.Random.value < 0.15f)
                {
                    last = at;
                    MC_Decals.Place(at, "crack", new Color(0.02f, 0.02f, 0.03f, 0.98f), r * 1.1f, 25f);
                    MC_FxPlus.Shockwave(at, 0.2f, r, new Color(1f, 1f, 1f, 0.6f), 0.3f);
                    MC_Vfx.Burst(at, new Color(0.05f, 0.05f, 0.06f), 10, 2f, 0.25f, 0.6f, -1f, r * 0.5f);
                    MC_Waves.Ring(at, r, 0.3f, 0.06f);
                    // Each step runs EraseOrHurt on every foe within r, with c.amount as the cap.
                    // The entry's 400 erases foes with up to 400 max health and deals 140 to
                    // stronger ones on each step that catches them.
                    foreach (DataHandler d in Foes(c, c.Pos, r))
                    {
                        EraseOrHurt(c, d, c.amount, Flat(d.mainRig.position - c.Pos).normalized * 8f);
                    }
                    // Enemy shots in reach are erased too.
                    foreach (MC_Shot s in MC_SceneCache.AllShots())
                    {
                        // A shot is skipped unless it is alive, strictly inside r and not friendly
                        // to the caster's team; the rest are killed.
                        if (!s.Alive || (s.position - c.Pos).magnitude >= r || s.IsFriendly(c.Team)) continue;
                        MC_FxPlus.Glow(s.position, Color.white, 0.6f, 0.15f, true);
                        s.Kill();
                    }
                }
                yield return new WaitForSeconds(0.15f);
            }
        }

        /// A grey wave spreads over the field and freezes every enemy it reaches into a colourless
        /// statue; after the hold the statues crumble and take the damage.
        private static IEnumerator Mono(MC_AbilityCtx c)
        {
            // Radius is at least 3 and freeze at least 0.5 seconds; the entry gives 16 and 2.5.
            float r = Mathf.Max(3f, c.radius), hold = Mathf.Max(0.5f, c.duration);
            Vector3 from = c.Pos, g = MC_PFx.Ground(from);
            MC_Banner.Show("MONOCHROME", Color.white);
            // The grey screen effect is made only while the ScreenFx hook is on, so grey can be
            // null when the move ends.
            MC_PostFx grey = MC_CombatHooks.On(MC_CombatHooks.ScreenFx)
                ? MC_PostFx.Make("MC_MonoPulse", -100f, Color.white, 35f, 0.35f, Color.black, 0.1f, 0.3f)
                : null;
            // key groups this cast's frozen units, so ReleaseAll frees only them.
            object key = new object();
            var statues = new List<DataHandler>();
            float t0 = Time.time;
            while (Time.time < t0 + 0.6f)
            {
                // The wave front grows linearly from 0 to r over 0.6 seconds, so halfway, at 0.3
                // seconds, it is at r / 2. The pulse is drawn as a band 0.6 wide behind the front.
                float p = r * (Time.time - t0) / 0.6f;
                MC_PFx.Pulse(g, Mathf.Max(0.1f, p - 0.6f), p, new Color(0.85f, 0.85f, 0.85f, 0.8f), 0.3f, 0.15f);
                foreach (DataHandler d in Foes(c, from, p))
                {
                    // statues keeps each foe from being frozen twice as the front keeps covering
                    // it on later frames.
                    if (statues.Contains(d)) continue;
                    statues.Add(d);
                    // The hold lasts until one second past the planned release; ReleaseAll(key) is
                    // called after the wait, before that time.
                    MC_Freeze.HoldUnit(d, key, Time.time + hold + 1f);
                    MC_SeriesLook.GreyOut(d, hold + 0.5f);
                    MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.6f, 0.6f, 0.6f), hold + 0.3f, 0.9f, 0f, 0.4f));
                    MC_Vfx.Burst(d.mainRig.position, new Color(0.8f, 0.8f, 0.8f), 8, 2f, 0.15f, 0.4f, 0f, 0.2f);
                }
                yield return null;
            }
            // The freeze wait starts after the 0.6 second sweep, so foes caught early stay frozen
            // up to 0.6 seconds longer than late ones.
            yield return new WaitForSeconds(hold);
            MC_Freeze.ReleaseAll(key);
            MC_CamShake.Shake(0.35f, 0.4f);
            // Statues still alive crumble into shards and take the full amount, with no falloff by
            // distance.
            foreach (DataHandler d in statues)
            {
                if (!MC_PFx.Alive(d)) continue;
                Vector3 pos = d.mainRig.position;
                MC_ProjFx.Shards(pos, Vector3.one * 0.8f, new Color(0.7f, 0.7f, 0.7f), 10, 5f);
                MC_Rocks.Burst(pos, 5, 4f, 0.15f);
                MC_MobKit.Watercolour(pos, 1f, 0.8f);
                Hurt(c, d, c.amount, Vector3.down);
            }
            if (grey != null) grey.End(0.8f);
        }

        /// A white dome goes up around him for a moment: incoming shots are destroyed and enemies
        /// touching it are erased or hurt.
        private static IEnumerator Barrier(MC_AbilityCtx c)
        {
            // The barrier lasts at least 0.5 seconds with a radius of at least 1; the entry gives
            // 4 and 2.5.
            float life = Mathf.Max(0.5f, c.duration), r = Mathf.Max(1f, c.radius);
            var buff = MC_TimedBuff.For(c.data);
            if (buff != null) buff.Set("mc_absolute", 1f, 0f, 1f, life);
            MC_FxAnim dome = MC_FxPlus.Piece("MC_AbsoluteBarrier", MC_Stands.Sphere, MC_FxPlus.HexTex,
                new Color(1f, 1f, 1f, 0.35f), c.Pos, Quaternion.identity, life);
            // The dome shrinks in scale from 2.4r to 2r and follows the caster's main rig for its
            // life.
            dome.from = Vector3.one * r * 2.4f;
            dome.to = Vector3.one * r * 2f;
            dome.follow = c.data.mainRig.transform;
            dome.uvScroll = new Vector2(0.05f, 0.1f);
            dome.inFrac = 0.05f;
            dome.outFrac = 0.10f;
            MC_InvertSphere.Make(c.Pos, r * 2f, 0.05f, 0.15f);
            float end = Time.time + life;
            // Every 0.1 seconds, around the caster's current position, shots from Coming within r
            // + 0.3 are killed and foes within r + 0.4 go through EraseOrHurt.
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                Vector3 at = c.Pos;
                foreach (MC_Shot s in MC_ShotGuard.Coming(at, r + 0.3f, c.Team, 0.2f).ToArray())
                {
                    if (!s.Alive) continue;
                    MC_FxPlus.Glow(s.position, Color.white, 1f, 0.15f, true);
                    MC_Vfx.Burst(s.position, Color.black, 6, 2f, 0.12f, 0.3f, 0f, 0.2f);
                    s.Kill();
                }
                foreach (DataHandler d in Foes(c, at, r + 0.4f))
                {
                    // A foe too strong to erase is hurt on every tick it stays inside: with cap
                    // 500 that is 175 per 0.1 seconds, and the push of 12 shoves it outward.
                    EraseOrHurt(c, d, c.amount, Flat(d.mainRig.position - at).normalized * 12f);
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// A white-out: every enemy in range is stunned, then takes its damage all at once when the
        /// stun ends.
        private static IEnumerator Scream(MC_AbilityCtx c)
        {
            // Radius is at least 5 and stun at least 0.5 seconds; the entry gives 60 and 2.5.
            float r = Mathf.Max(5f, c.radius), stun = Mathf.Max(0.5f, c.duration);
            Vector3 at = c.Pos;
            object key = new object();
            MC_CombatHud.Flash(Color.white, 1f, 0.8f);
            // Slow motion plays only while its combat hook is on.
            if (MC_CombatHooks.On(MC_CombatHooks.SlowMotion)) MC_Vfx.SlowMo(0.2f, 0.4f);
            MC_InvertSphere.Make(at, r, 0.15f, 0.4f);
            MC_FxPlus.Pillar(MC_PFx.Ground(at), Color.white, 2f, 40f, 1.4f);
            MC_Waves.Ring(at, r * 0.5f, 1f, 0.2f);
            // The caught list is fixed at cast time. Everyone in it is held under the key until
            // stun + 1 and shown white for the stun.
            List<DataHandler> caught = Foes(c, at, r);
            foreach (DataHandler d in caught)
            {
                MC_Freeze.HoldUnit(d, key, Time.time + stun + 1f, true);
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Color.white, stun, 0.7f, 0f, 0.4f));
                MC_Vfx.GlowEyes(d.unit, Color.white, stun);
            }
            yield return new WaitForSeconds(stun);
            // Damage lands while the units are still held, and the key is released afterwards. The
            // push direction is measured from the cast position.
            foreach (DataHandler d in caught)
            {
                if (MC_PFx.Alive(d)) Hurt(c, d, c.amount, Flat(d.mainRig.position - at).normalized * 6f, 4f);
            }
            MC_Freeze.ReleaseAll(key);
            foreach (DataHandler d in caught)
            {
                // A caught unit may have been destroyed during the stun, so null entries and
                // missing rigs are skipped before drawing.
                if (d == null || d.mainRig == null) continue;
                MC_FxPlus.Glow(d.mainRig.position, Color.white, 1.6f, 0.2f, true);
                MC_FxPlus.Shockwave(MC_PFx.Ground(d.mainRig.position), 0.2f, 2f, Color.white, 0.3f);
            }
            MC_CamShake.Shake(0.5f, 0.5f);
            MC_Feel.PlayBass(at);
        }

        /// Everything around one point is pulled into it, then crushed in a black flash with every
        /// colour in it.
        private static IEnumerator Collapse(MC_AbilityCtx c)
        {
            // Radius is at least 5. The point sits 3 ahead of and 2 above the caster and stays
            // fixed for the whole move.
            float r = Mathf.Max(5f, c.radius);
            Vector3 point = c.Pos + c.Forward * 3f + Vector3.up * 2f;
            MC_Banner.Show("GRAVITY COLLAPSE", Color.white);
            GameObject core = MC_AnimeKit.Orb(Color.black, 0.3f);
            core.transform.position = point;
            MC_FxRework.Vortex(MC_PFx.Ground(point), new Color(0.3f, 0.1f, 0.5f), r, 1.6f);
            MC_FxSwirl.Make(core.transform, Color.white, r, 0.3f, 1.4f, 8, 12f);
            // Only foes within r of the point at cast time are pulled and later hurt.
            List<DataHandler> caught = Foes(c, point, r);
            float t0 = Time.time;
            while (Time.time < t0 + 1.4f)
            {
                // Over 1.4 seconds the core grows in scale from 0.3 to 1.9 and the pull
                // strengthens. Each frame a foe is given 2 percent of its offset to the point at
                // the start, rising to 20 percent at the end, with hover refreshed.
                float p = (Time.time - t0) / 1.4f;
                if (core != null) core.transform.localScale = Vector3.one * (0.3f + p * 1.6f);
                foreach (DataHandler d in caught)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    MC_Hover.For(d, 0.2f);
                    Vector3 to = point - d.mainRig.position;
                    MC_UnitOps.Teleport(d, to * Mathf.Lerp(0.02f, 0.2f, p));
                }
                if (UnityEngine.Random.value < 0.6f)
                {
                    MC_MobKit.RainbowBolt(point + UnityEngine.Random.onUnitSphere * r * (1f - p * 0.6f), point, 0.05f);
                }
                MC_CamShake.Shake(0.05f + p * 0.15f, 0.06f);
                yield return null;
            }
            if (core != null) UnityEngine.Object.Destroy(core);
            MC_Vfx.HitStop(0.12f);
            MC_CombatHud.Flash(Color.black, 0.7f, 0.25f);
            // After the flash, survivors are squashed, then take the full amount with a random
            // push of 8 and a lift of 8.
            foreach (DataHandler d in caught)
            {
                if (MC_PFx.Alive(d)) MC_Crush2.Squash(d, 0.3f, 0.4f, true);
            }
            MC_Crush2.Force(MC_PFx.Ground(point), 2.5f, Color.white);
            MC_InvertSphere.Make(point, 6f, 0.05f, 0.3f);
            MC_FxPlus.Glow(point, Color.white, 6f, 0.3f, true);
            for (int i = 0; i < 5; i++)
            {
                MC_FxPlus.Shockwave(MC_PFx.Ground(point), 0.3f, 4f + i * 2.5f, Color.HSVToRGB(i / 5f, 0.6f, 1f), 0.4f + i * 0.1f);
            }
            MC_MobKit.Watercolour(point, 3f, 1.5f);
            MC_Feel.PlayBass(point);
            MC_CamShake.Shake(0.7f, 0.6f);
            foreach (DataHandler d in caught)
            {
                if (!MC_PFx.Alive(d)) continue;
                Hurt(c, d, c.amount, UnityEngine.Random.onUnitSphere * 8f, 8f);
            }
        }

        // ------------------------------------------------------------ Sadness

        /// A cold rain falls around him for a while: every enemy under it is slowed and hurt each tick.
        private static IEnumerator TearRain(MC_AbilityCtx c)
        {
            // The Sadness moves take their colour from Sad rather than RageCol.
            Color col = MC_AnimeKit.Col(c, Sad);
            float r = Mathf.Max(3f, c.radius), life = Mathf.Max(1f, c.duration);
            MC_FloatText.Show(c.data.mainRig.transform, "...", col);
            // The rain stays where it was cast and does not follow the caster, though the caster's
            // death stops it.
            Vector3 centre = c.Pos;
            MC_FxPlus.GlowPiece(centre + Vector3.up * 8f,
                new Color(0.25f, 0.3f, 0.45f, 0.6f), r * 2f, life, false).pulse = 0.05f;
            float end = Time.time + life, next = 0f;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                // Six short falling streaks are drawn every 0.05 seconds at random points in the
                // circle, 8 above the centre.
                for (int i = 0; i < 6; i++)
                {
                    Vector3 from = centre + Flat(UnityEngine.Random.insideUnitSphere) * r + Vector3.up * 8f;
                    MC_FxPlus.Beam(new[] { from, from + Vector3.down * 2.2f },
                        new Color(0.6f, 0.75f, 1f, 0.5f), 0.025f, 0.12f, 0.7f);
                }
                if (Time.time >= next)
                {
                    // Damage ticks every 0.5 seconds at half of amount, so amount is per second:
                    // 20 gives 10 per tick.
                    next = Time.time + 0.5f;
                    foreach (DataHandler d in Foes(c, centre, r))
                    {
                        // The slow lasts 0.7 seconds and is reapplied on each 0.5 second tick, so
                        // it holds while a foe stays under the rain and wears off within 0.7
                        // seconds after it leaves. The ?. skips units for which For returns null.
                        MC_TimedBuff.For(d)?.Set("mc_tearrain", 0.55f, -0.35f, 0f, 0.7f);
                        Hurt(c, d, c.amount * 0.5f, Vector3.zero);
                        MC_Vfx.Burst(MC_PFx.Ground(d.mainRig.position) + Vector3.up * 0.05f,
                            new Color(0.6f, 0.75f, 1f, 0.7f), 4, 2f, 0.08f, 0.3f, 1f, 0.2f);
                    }
                    MC_PFx.Pulse(MC_PFx.Ground(centre), 0.3f, r,
                        new Color(col.r, col.g, col.b, 0.35f), 0.08f, 0.5f);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// Grief pins the target and those close to it to the ground for a while: pushed down, slowed
        /// hard, and hurt the whole time.
        private static IEnumerator HeavyHeart(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Sad);
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            // Without a foe within 30 the move ends at once.
            if (t == null) yield break;
            float r = Mathf.Max(1.5f, c.radius), life = Mathf.Max(0.5f, c.duration);
            Vector3 at = t.mainRig.position;
            // The caught list is taken once, around the target's position at cast time, and the
            // slow buff and tint are set for the full life up front.
            var caught = Foes(c, at, r);
            MC_SeriesLook.PressureSlab(MC_PFx.Ground(at), r);
            MC_FxRework.Ring(MC_PFx.Ground(at) + Vector3.up * 0.05f, Vector3.up, col, r, r, life);
            foreach (DataHandler d in caught)
            {
                MC_TimedBuff.For(d)?.Set("mc_heavyheart", 0.15f, -0.6f, 0f, life);
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, col, life, 0.45f, 2f, 0.4f));
            }
            float end = Time.time + life;
            // Every 0.25 seconds each living caught foe is pushed down 60 and takes a quarter of
            // amount: 35 per second gives 8.75 per tick, 16 ticks over 4 seconds. The loop checks
            // only time, so it runs its full length whatever happens to the caster.
            while (Time.time < end)
            {
                foreach (DataHandler d in caught)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    MC_PFx.Push(d, Vector3.down * 60f);
                    Hurt(c, d, c.amount * 0.25f, Vector3.zero);
                }
                MC_CamShake.Shake(0.03f, 0.1f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// A blue flood rolls out around him: every enemy in it is lifted, slowed and hurt each tick
        /// for as long as it lasts.
        private static IEnumerator Drowning(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Sad);
            float r = Mathf.Max(4f, c.radius), life = Mathf.Max(1f, c.duration);
            Vector3 at = c.Feet;
            MC_Banner.Show("DROWNING GRIEF", col);
            MC_FxPlus.Shockwave(at, 0.5f, r, new Color(0.3f, 0.5f, 1f, 0.7f), 0.8f);
            MC_FxAnim flood = MC_FxPlus.Piece("MC_GriefFlood", MC_Stands.Sphere, MC_MobKit.Holo,
                new Color(0.25f, 0.45f, 0.95f, 0.3f), at, Quaternion.identity, life + 0.5f);
            // The flood sphere grows from 1 by 0.2 by 1 to a disc 2r wide and 2.2 tall.
            flood.from = new Vector3(1f, 0.2f, 1f);
            flood.to = new Vector3(r * 2f, 2.2f, r * 2f);
            flood.uvScroll = new Vector2(0.05f, 0.2f);
            flood.inFrac = 0.2f;
            flood.outFrac = 0.2f;
            // Caught foes are fixed at cast time. Each 0.25 second tick refreshes hover for 0.3
            // and the slow for 0.4, both longer than the tick, so both hold without gaps until the
            // flood ends.
            var caught = Foes(c, at, r);
            float end = Time.time + life;
            while (Time.time < end)
            {
                foreach (DataHandler d in caught)
                {
                    if (!MC_PFx.Alive(d)) continue;
                    MC_Hover.For(d, 0.3f);
                    MC_TimedBuff.For(d)?.Set("mc_drown", 0.2f, -0.5f, 0f, 0.4f);
                    // Each tick deals a quarter of amount, so 80 per second gives 20 per tick.
                    Hurt(c, d, c.amount * 0.25f, Vector3.zero);
                    MC_Vfx.Burst(d.mainRig.position + Vector3.up * 0.5f,
                        new Color(0.7f, 0.85f, 1f, 0.7f), 3, 1.5f, 0.1f, 0.5f, -0.6f, 0.2f);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// The sky goes grey: every enemy in range is weakened for the whole time, and blue lightning
        /// strikes one spot after another, mostly on enemies.
        private static IEnumerator Downpour(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Sad);
            float r = Mathf.Max(5f, c.radius), life = Mathf.Max(1f, c.duration);
            // Strike count is clamped to 3..60 and radius is floored at 5; the entry gives 20
            // strikes over 5 seconds within 30.
            int strikes = Mathf.Clamp(c.count, 3, 60);
            MC_Banner.Show("GREY DOWNPOUR", col);
            MC_PostFx sky = MC_CombatHooks.On(MC_CombatHooks.ScreenFx)
                ? MC_PostFx.Make("MC_Downpour", -60f, new Color(0.7f, 0.8f, 1f), 15f, 0.4f,
                    new Color(0f, 0.05f, 0.15f), 0.1f, 0.6f)
                : null;
            // The weakening is set once, for the whole life, on foes in range at the start; later
            // arrivals are not weakened but can still be struck.
            foreach (DataHandler d in Foes(c, c.Pos, r))
            {
                MC_TimedBuff.For(d)?.Set("mc_downpour", 0.75f, -0.4f, 0f, life);
            }
            // gap spreads the strikes evenly over the life: 5 seconds over 20 strikes puts them
            // 0.25 seconds apart.
            float gap = life / strikes;
            for (int i = 0; i < strikes; i++)
            {
                var near = Foes(c, c.Pos, r);
                // When foes are in range, a strike lands on a random one 70 percent of the time;
                // otherwise it hits a random ground point within r of the caster.
                Vector3 at = MC_PFx.Ground(near.Count > 0 && UnityEngine.Random.value < 0.7f
                    ? near[UnityEngine.Random.Range(0, near.Count)].mainRig.position
                    : c.Pos + Flat(UnityEngine.Random.insideUnitSphere) * r);
                MC_Vfx.Lightning(at + Vector3.up * 25f + UnityEngine.Random.insideUnitSphere * 3f, at,
                    new Color(0.6f, 0.75f, 1f), 0.18f, 0.35f, 14, 1.2f);
                MC_Vfx.Flash(at, col, 10f, 5f, 0.2f);
                MC_Feel.Thunder(at);
                MC_Decals.Place(at, "crack", new Color(0.1f, 0.15f, 0.3f, 0.8f), 1.6f, 10f, true);
                // Each strike deals the full amount to every foe within 2.5 of its point, so foes
                // standing close together can share one bolt.
                foreach (DataHandler d in Foes(c, at, 2.5f))
                {
                    Hurt(c, d, c.amount, Vector3.zero, 3f);
                }
                yield return new WaitForSeconds(gap);
            }
            // The screen effect, when there is one, fades out after the last strike's wait.
            if (sky != null) sky.End(1f);
        }

        // ------------------------------------------------------------ Compassion

        /// A warm flash around him: every ally in range, him included, is healed and has its debuffs
        /// cleared.
        private static void WarmLight(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Kind);
            float r = Mathf.Max(2f, c.radius);
            Vector3 at = c.Feet;
            MC_FxPlus.Shockwave(at, 0.4f, r, col, 0.9f);
            MC_FxPlus.Glow(c.Pos, col, 3f, 0.6f, true);
            MC_FxPlus.Pillar(at, new Color(1f, 0.95f, 0.75f), 0.8f, 6f, 0.8f);
            // Allies includes the caster, so he heals himself by amount too; the connecting bolt
            // is drawn only to the others.
            foreach (DataHandler d in Allies(c, c.Pos, r))
            {
                MC_PFx.Heal(d, c.amount);
                // ClearDebuffs runs only on units for which MC_TimedBuff.For returns a component.
                MC_TimedBuff.For(d)?.ClearDebuffs();
                MC_FxAnim g = MC_FxPlus.GlowPiece(d.mainRig.position, col, 1.4f, 0.6f, false);
                g.follow = d.mainRig.transform;
                MC_Vfx.Burst(d.mainRig.position, new Color(1f, 0.95f, 0.7f), 10, 1.5f, 0.15f, 0.8f, -0.5f, 0.2f);
                if (d != c.data) MC_PFx.Bolt(c.Pos, d.mainRig.position, col, 0.04f, 0.4f);
            }
        }

        /// Every ally around him is buffed for a while, and golden threads link him to each of them.
        private static IEnumerator SharedStrength(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Kind);
            float r = Mathf.Max(2f, c.radius), life = Mathf.Max(1f, c.duration);
            // The attack bonus is amount read as a percentage, clamped to 0..300 and divided by
            // 100, so the entry's 30 becomes 0.3.
            float bonus = Mathf.Clamp(c.amount, 0f, 300f) / 100f;
            // Allies are gathered once at cast, caster included. All of them get the buff for its
            // life, and the threads are redrawn every 0.25 seconds to those still alive other than
            // the caster.
            var allies = Allies(c, c.Pos, r);
            foreach (DataHandler d in allies)
            {
                MC_TimedBuff.For(d)?.Set("mc_shared", 1.2f, bonus, 0.2f, life);
                MC_FxPlus.Flames(d.mainRig.transform, col, life, 20f, 1.4f, 0.3f, 0.3f);
            }
            MC_FloatText.Show(c.data.mainRig.transform, "TOGETHER", col);
            float end = Time.time + life;
            while (Time.time < end && MC_PFx.Alive(c.data))
            {
                foreach (DataHandler d in allies)
                {
                    if (d == c.data || !MC_PFx.Alive(d)) continue;
                    MC_FxPlus.Beam(new[] { c.Pos + Vector3.up * 0.4f, d.mainRig.position + Vector3.up * 0.2f },
                        new Color(col.r, col.g, col.b, 0.5f), 0.04f, 0.3f, 0.7f);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// A golden dome over every ally around him that reduces the damage they take while it holds.
        private static IEnumerator Lifeline(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Kind);
            float r = Mathf.Max(2f, c.radius), life = Mathf.Max(1f, c.duration);
            // The reduction is amount read as a fraction clamped to 0..1, so 70 becomes 0.7.
            float pct = Mathf.Clamp01(c.amount / 100f);
            MC_Banner.Show("LIFELINE", col);
            // Each ally in range, caster included, gets the buff and a hex dome that follows it
            // for the buff's life.
            foreach (DataHandler d in Allies(c, c.Pos, r))
            {
                MC_TimedBuff.For(d)?.Set("mc_lifeline", 1f, 0f, pct, life);
                MC_FxAnim dome = MC_FxPlus.Piece("MC_Lifeline", MC_Stands.Sphere, MC_FxPlus.HexTex,
                    new Color(col.r, col.g, col.b, 0.25f), d.mainRig.position, Quaternion.identity, life);
                dome.from = Vector3.one * 0.5f;
                dome.to = Vector3.one * 2.6f;
                dome.follow = d.mainRig.transform;
                dome.uvScroll = new Vector2(0.05f, 0.05f);
                dome.inFrac = 0.1f;
                dome.outFrac = 0.15f;
                MC_PFx.Bolt(c.Pos, d.mainRig.position, col, 0.05f, 0.5f);
            }
            // The coroutine does all its work before this first yield, so it finishes inside the
            // StartCoroutine call.
            yield break;
        }

        /// Petals of light open in the sky over him: every ally in the radius is healed by a share of
        /// their max health, and every enemy is pushed back.
        private static IEnumerator Bloom(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, Kind);
            float r = Mathf.Max(5f, c.radius);
            // The heal is a percentage of max health clamped to 0..100, so the entry's 40 heals an
            // ally with 500 max health by 200.
            float pct = Mathf.Clamp(c.amount, 0f, 100f) / 100f;
            Vector3 sky = c.Pos + Vector3.up * 12f;
            MC_Banner.Show("HEALING BLOOM", col);
            var petals = new List<MC_FxAnim>();
            // Eight petals sit 45 degrees apart around the sky point 12 above the caster, each
            // tilted 70 degrees.
            for (int i = 0; i < 8; i++)
            {
                Quaternion rot = Quaternion.AngleAxis(i * 45f, Vector3.up) * Quaternion.Euler(70f, 0f, 0f);
                MC_FxAnim m = MC_FxPlus.Piece("MC_BloomPetal", MC_Stands.Sphere, MC_FxPlus.GlowTex,
                    new Color(1f, 0.85f, 0.6f, 0.5f), sky + rot * Vector3.up * 2.5f, rot, 2.2f);
                m.from = new Vector3(0.2f, 0.2f, 0.2f);
                m.to = new Vector3(2f, 4.5f, 0.5f);
                m.inFrac = 0.4f;
                m.outFrac = 0.3f;
                petals.Add(m);
            }
            MC_FxPlus.Glow(sky, Color.white, 5f, 2f, true);
            // Allies and foes are gathered after the 0.8 second bloom, around where the caster
            // stands at that moment.
            yield return new WaitForSeconds(0.8f);
            MC_CombatHud.Flash(new Color(1f, 0.95f, 0.7f), 0.4f, 0.4f);
            MC_FxPlus.Shockwave(c.Feet, 0.5f, r, col, 1.2f);
            for (int i = 0; i < 16; i++)
            {
                MC_FxPlus.Beam(new[] { sky, MC_PFx.Ground(c.Pos + Flat(UnityEngine.Random.insideUnitSphere) * r) },
                    new Color(1f, 0.92f, 0.7f, 0.6f), 0.15f, 0.6f, 0.7f);
            }
            foreach (DataHandler d in Allies(c, c.Pos, r))
            {
                MC_PFx.Heal(d, d.maxHealth * pct);
                MC_FxPlus.Pillar(MC_PFx.Ground(d.mainRig.position), col, 0.6f, 5f, 0.8f);
            }
            foreach (DataHandler d in Foes(c, c.Pos, r))
            {
                // Enemies are only pushed, 9 outward and 3 up, and take no damage.
                MC_UnitOps.Impulse(d, Flat(d.mainRig.position - c.Pos).normalized * 9f + Vector3.up * 3f);
            }
        }
    }
}
