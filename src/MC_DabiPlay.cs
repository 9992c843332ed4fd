/*
 * Turns units whose blueprint carries the play.dabi flag into a blue-fire caster. Run matches an
 * ability name from the Entries panel to one of twelve coroutines, starts it on the shared kit
 * runner and returns at once. Most coroutines play a pose, wait through a wind-up while rechecking
 * that the caster lives, read the aim again, then deal damage through Hit or MC_AnimeKit, with
 * FireGround, Crescent, CannonTrail and Decoy running beside them as helpers. Per-unit state lives
 * in dictionaries keyed by DataHandler: the Phosphor end time feeds Mul and Fire so later casts
 * hit harder and burn whiter, and the dodge and melt deadlines are read by Defence when damage
 * arrives. Install must run once to create the persistent runner object and register Defence and
 * the HUD tiles; Core and Aura are the sustained per-unit effects exposed for other code to drive.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace GarneNo
{
    using Limb = MC_Pose.Limb;

    /// <summary>
    /// Dabi (My Hero Academia, Toya Todoroki) made playable.
    /// Left click = Cremation Palm Volley, the crafted basic: the left palm cups a small
    /// ball of cobalt fire and throws it as a fast crescent that sweeps round, scorching
    /// everything in a wide arc, then the right palm does the same, and the third, done
    /// with both palms, is a huge crescent that leaves a line of fire along the ground.
    /// Space = Flashfire Jet Burn, his one great move: his feet plant, the white-blue fire
    /// condenses on his fist, and an upward thrust of the palm fires a white-blue plasma line
    /// that pierces everything it touches and explodes against whatever it hits. He re-aims
    /// at the moment of the thrust, so it reads honestly after a dodge.
    /// Everything beyond his basic is the panel this file publishes: Phosphor Ignition:
    /// his chest core goes white-hot, which makes him faster, his casts quicker and his
    /// fire hotter, at the price of a little burn on himself. Cremation Cannon: draws the
    /// heat out of his core into both hands and throws a white-blue torrent that lays a
    /// burning ground behind it. Cremation Grasp: the finisher, white-hot so it lands. Wall
    /// of Cremation: a wall of fire that walks ahead and burns. Blue-Flame Step: blue
    /// bursts from his heels that throw him the way he was going, with a decoy pillar left
    /// behind. Thermal Nova: heat from his core flung out so hard it throws back what it touches.
    /// Spider Web: burning threads from his palms. Vanishing Fist Blitz: Step into a Grasp.
    /// Hell Minefield: rune circles on the ground that erupt in pillars of fire. Dance
    /// Continues: his ultimate: he burns away some of his own health in a white supernova
    /// that blankets the battlefield in pillars of blue fire, never less than one health left.
    /// </summary>
    public static class MC_DabiPlay
    {
        /// <summary>
        /// Blueprint setting that Is compares against the string "1"; any other stored value,
        /// including none at all, leaves the unit ordinary and makes Run decline every ability.
        /// </summary>
        public const string Flag = "play.dabi";
        /// <summary>
        /// These display names double as dispatch keys: Run switches on AbAction.Name, so changing
        /// one of these strings changes both the panel entry and the case that runs it, and any
        /// stored reference to the old text stops matching.
        /// </summary>
        public const string NPalm = "Cremation Palm Volley";
        public const string NJet = "Flashfire Jet Burn";
        public const string NPhosphor = "Phosphor Ignition";
        public const string NSpider = "Hell Spider Web";
        public const string NVanish = "Vanishing Fist Blitz";
        public const string NWall = "Wall of Cremation";
        public const string NMines = "Hell Minefield";
        public const string NCannon = "Cremation Cannon";
        public const string NStep = "Blue-Flame Step";
        public const string NGrasp = "Cremation Grasp";
        public const string NNova = "Thermal Nova";
        public const string NDance = "The Dance Continues";

        /// <summary>
        /// Group label given to all twelve panel entries so they are listed together.
        /// </summary>
        private const string HA = "My Hero Academia";
        /// <summary>
        /// Effect family passed to the MC_FxStyle and MC_SigFx calls, so slashes, bursts, impacts
        /// and pops from every ability share one flame look.
        /// </summary>
        private const MC_FxStyle.Family Fam = MC_FxStyle.Family.Flame;

        /// <summary>
        /// Base palm colour outside Phosphor; Fire blends from it toward Hot.
        /// </summary>
        internal static readonly Color Cobalt = new Color(0f, 0.40f, 1.00f);
        /// <summary>
        /// Lighter blue used for rings, streaks and glows, and, pushed 45% toward Hot, as the
        /// Phosphor base colour inside Fire.
        /// </summary>
        internal static readonly Color Azure = new Color(0.00f, 0.75f, 1.00f);
        /// <summary>
        /// Near-white plasma colour: the end point of every Fire blend and the inner core of beams,
        /// balls and flames.
        /// </summary>
        internal static readonly Color Hot = new Color(0.88f, 1.00f, 1.00f);
        /// <summary>
        /// Dull blue-grey used for the smoke streaks behind the dashes, the decoy's end and the
        /// ultimate's aftermath.
        /// </summary>
        private static readonly Color Smoke = new Color(0.25f, 0.32f, 0.50f);

        /// <summary>
        /// The panel's entries: name, group, aim, description and the tuning values.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            MC_AnimeKit.A(NPalm, HA, AbAim.Cone,
                "Made for possession (left click): left palm, right palm, each a fast crescent of blue fire, then a two-handed sweep whose huge crescent scorches the ground.", "Damage", 45f, "Reach (m)", 9f),
            MC_AnimeKit.A(NJet, HA, AbAim.Cone,
                "Plants his feet, white fire condenses on his fist, then a palm thrust fires a white-blue plasma line that pierces everything on it and blows up at the end.", "Damage", 200f, "Range (m)", 40f),
            MC_AnimeKit.A(NPhosphor, HA, AbAim.SelfRing,
                "His chest core erupts white-hot: faster, quicker casting and hotter fire (even more as his health drops), at the price of burning himself every second.", "Self burn / s", 12f, null, 0f, "Lasts (s)", 12f),
            MC_AnimeKit.A(NSpider, HA, AbAim.Cone,
                "Ten thin white-blue threads from his fingertips fan out and scissor across the field, cutting and burning, leaving glowing scorch lines.", "Damage per thread", 30f, "Reach (m)", 18f, "Burn time (s)", 3f, "Threads", 10),
            MC_AnimeKit.A(NVanish, HA, AbAim.Cone,
                "Jets of blue fire from his back throw him at the target (hits miss him on the way), then a point-blank Flashfire burst launches it skyward.", "Damage", 170f, "Range (m)", 16f),
            MC_AnimeKit.A(NWall, HA, AbAim.Cone,
                "Sweeps his arms out and slams his palms forward: a towering wall of blue fire marches ahead, burning everything it passes and enemy shots in the air.", "Burn per second", 40f, "Width (m)", 12f, "Lasts (s)", 3f),
            MC_AnimeKit.A(NMines, HA, AbAim.Cone,
                "Presses a palm to the ground: blue runes glow under the enemies near the target, then each erupts in a pillar of blue fire.", "Damage per pillar", 140f, "Range (m)", 18f, null, 0f, "Pillars", 6),
            MC_AnimeKit.A(NCannon, HA, AbAim.Cone,
                "Prominence Burn: draws his core's heat into both hands and unleashes a torrent of white-blue fire that can win a beam struggle and leaves the ground burning.", "Total damage", 600f, "Length (m)", 45f, "Fires for (s)", 3f),
            MC_AnimeKit.A(NStep, HA, AbAim.SelfRing,
                "Blue fire bursts from his soles and throws him the way he is moving (hits miss him for a moment); a decoy pillar of blue fire stays behind and burns whoever chases him.", "Decoy burn / s", 30f, "Dash (m)", 8f, "Decoy lasts (s)", 3f),
            MC_AnimeKit.A(NGrasp, HA, AbAim.Cone,
                "Lunges and grabs the enemy by the face, holds it as his palm turns white-hot, then detonates point-blank. An enemy below the execute line is cremated outright.", "Damage", 220f, "Reach (m)", 4f, "Execute below (% health)", 25f),
            MC_AnimeKit.A(NNova, HA, AbAim.SelfRing,
                "Crosses his arms over his core, then flings them wide: a sphere of white-blue fire and superheated air burns and throws back everything round him and sends enemy shots back at their shooters.", "Damage", 120f, "Radius (m)", 8f),
            MC_AnimeKit.A(NDance, HA, AbAim.SelfRing,
                "His core overloads: cracks of white light, a vortex of fire round him, then a blue-white supernova that blankets a huge area in pillars of fire. It burns away about 35% of his own health, but never kills him.", "Damage", 500f, "Radius (m)", 16f)
        };

        /// <summary>
        /// True only for a non-null blueprint whose stored flag is exactly "1"; Run and Tiles both
        /// gate on this one check.
        /// </summary>
        public static bool Is(UnitBlueprint bp)
        {
            return bp != null && MC_UnitPowerStore.Raw(bp, Flag) == "1";
        }

        /// <summary>
        /// Whether the cast comes from a possessing player rather than a bot; player casts get
        /// camera shake, recoil pushes, crosshair aiming and beam steering, bot casts get none of
        /// them.
        /// </summary>
        private static bool Player(MC_AbilityCtx c) { return MC_MightPlay.Player(c); }

        /// <summary>When Phosphor Ignition ends, per unit.</summary>
        private static readonly Dictionary<DataHandler, float> phosphor = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Full length of the current Phosphor, stored beside its end time so the HUD tile can show
        /// how much of it is left as a fill fraction.
        /// </summary>
        private static readonly Dictionary<DataHandler, float> phosphorLen = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>
        /// Every coroutine in this class, nested helpers included, is started on this shared
        /// runner, so each keeps going on its own after the code that started it has returned.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Resting hand offsets, mirrored on x, that almost every pose ends on at key 1; in the
        /// single-palm volley the idle hand holds its guard for the whole swing.
        /// </summary>
        private static readonly Vector3 GuardR = new Vector3(0.22f, 0.15f, 0.25f);
        private static readonly Vector3 GuardL = new Vector3(-0.22f, 0.15f, 0.25f);

        /// <summary>
        /// Entry point for the ability panel and possession input. It returns true as soon as the
        /// coroutine is started, not when the ability finishes, so the result says only that this
        /// class took the cast, never whether anything was hit.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Dry runs, a missing context and a unit with no main rig are refused before the flag
            // check, because every coroutine reads c.data.mainRig.
            if (a == null || c == null || c.dry || c.data == null || c.data.mainRig == null) return false;
            if (!Is(c.bp)) return false;
            // Exact string match on the entry's name; any other name falls to default and returns
            // false.
            switch (a.Name)
            {
                case NPalm: R.StartCoroutine(Palm(c)); return true;
                case NJet: R.StartCoroutine(Jet(c)); return true;
                case NPhosphor: R.StartCoroutine(Phosphor(c)); return true;
                case NSpider: R.StartCoroutine(Spider(c)); return true;
                case NVanish: R.StartCoroutine(Vanish(c)); return true;
                case NWall: R.StartCoroutine(Wall(c)); return true;
                case NMines: R.StartCoroutine(Mines(c)); return true;
                case NCannon: R.StartCoroutine(Cannon(c)); return true;
                case NStep: R.StartCoroutine(Step(c)); return true;
                case NGrasp: R.StartCoroutine(Grasp(c)); return true;
                case NNova: R.StartCoroutine(Nova(c)); return true;
                case NDance: R.StartCoroutine(Dance(c)); return true;
                default: return false;
            }
        }

        /// <summary>Phosphor is up: callers read it for their own fire colours and damage.</summary>
        public static bool InPhosphor(DataHandler d)
        {
            float end;
            // Phosphor counts as up only while the stored end time is still ahead; once it passes,
            // this already reads false even before the Phosphor coroutine removes the entry.
            return d != null && phosphor.TryGetValue(d, out end) && Time.time < end;
        }

        /// <summary>Health fraction: Dabi's phosphor burns hotter the worse he is hurt.</summary>
        internal static float Hp(DataHandler d)
        {
            // Clamped to 0..1; a null unit or one without positive max health counts as full
            // health, so Mul and Core treat it as unhurt.
            return d != null && d.maxHealth > 0f ? Mathf.Clamp01(d.health / d.maxHealth) : 1f;
        }

        /// <summary>One of his palm colours: cobalt mixing toward his white plasma.</summary>
        internal static Color Fire(DataHandler d, float hot = 0f)
        {
            // The base is Cobalt normally and, during Phosphor, Azure pushed 45% toward Hot; hot
            // then blends that base further toward Hot, clamped to 0..1. The big sweep's 0.35 is
            // about a third of the way to white, the Cannon's 0.5 halfway.
            return Color.Lerp(InPhosphor(d) ? Color.Lerp(Azure, Hot, 0.45f) : Cobalt, Hot, Mathf.Clamp01(hot));
        }

        internal static float Mul(DataHandler d)
        {
            // Outside Phosphor the multiplier is exactly 1. Inside, it is 1.4 raised by up to half
            // again as health falls: full health gives 1.4, half health 1.4 × 1.25 = 1.75, and
            // near zero about 2.1.
            return InPhosphor(d) ? 1.4f * (1f + 0.5f * (1f - Hp(d))) : 1f;
        }

        /// <summary>
        /// Thin forwards to MC_MightPlay: chest point, body size scale, a pose key at a normalised
        /// time, and a flattened direction with a fallback for when the flat part vanishes.
        /// </summary>
        private static Vector3 Chest(DataHandler d) { return MC_MightPlay.Chest(d); }
        private static float Size(DataHandler d) { return MC_MightPlay.Size(d); }
        private static MC_Pose.Key K(float t) { return MC_MightPlay.K(t); }
        private static Vector3 Flat(Vector3 v, Vector3 fallback) { return MC_MightPlay.Flat(v, fallback); }

        // ---------------------------------------------------------------
        // Palm aim: the unit ahead if there is one, otherwise a living crosshair,
        // otherwise wherever he is facing, so possession and bots both read.
        // ---------------------------------------------------------------
        private static Vector3 AimAt(MC_AbilityCtx c, float range, out DataHandler target)
        {
            // A unit found by MC_MightPlay.Aim within range wins for bots and players alike; only
            // its target output is used here, the returned direction is discarded.
            MC_MightPlay.Aim(c, range, out target, false);
            if (target != null) return Chest(target);
            if (Player(c))
            {
                Vector3? aim = MC_NaoyaAim.AimPoint();
                // The crosshair point is accepted up to 1.5 times the range, so for a 20 m ability
                // a point 28 m away still counts but one 35 m away does not.
                if (aim.HasValue && (aim.Value - c.Pos).magnitude <= range * 1.5f) return aim.Value;
                Camera cam = MC_CombatHud.Cam();
                // With no usable crosshair point the shot goes range metres along the camera's
                // view, so it still follows where the player is looking.
                if (cam != null) return cam.transform.position + cam.transform.forward * range;
            }
            // Bots, and players without a camera, fall back to a point range metres along the
            // unit's forward.
            return c.Pos + c.Forward * range;
        }

        /// <summary>Damage with a touch of burn so his fire keeps hurting after the palm has passed.</summary>
        private static void Hit(MC_AbilityCtx c, DataHandler e, float dmg, Vector3 push, float up, float burnSecs)
        {
            // Phosphor scales both the hit and its burn, so callers pass base damage. Example at
            // boost 1: 45 damage hurts for 45 and adds a burn of max(5, 6.75) = 6.75 for burnSecs;
            // a 20-damage hit still gets the burn floor of 5.
            float boost = Mul(c.data);
            MC_AnimeKit.Hurt(c, e, dmg * boost, push, up);
            // burnSecs of zero or less skips the burn, which is how a caller asks for a plain hit.
            if (burnSecs > 0f) MC_AnimeKit.Burn(c, e, Mathf.Max(5f, dmg * 0.15f) * boost, burnSecs);
        }

        /// <summary>Ground that is burning: tall unsteady flames, cobalt with a white core, enemies scorched.</summary>
        private static int liveFields;

        /// <summary>
        /// Burning patch used by the Cannon trail and the ultimate. It scatters 3 to 8 flames
        /// inside 80% of the radius (radius 2 gives 5), draws them every frame, and from 0.25 s on
        /// hurts each foe in the radius for half of dps every half second, so dps is a per-second
        /// rate.
        /// </summary>
        private static IEnumerator FireGround(MC_AbilityCtx c, Vector3 at, float radius, float secs, float dps)
        {
            // Global cap shared by all casters: while 24 patches are alive, a new request ends at
            // once and leaves no patch at all.
            if (liveFields >= 24) yield break;
            liveFields++;
            // The finally decrements the counter when the loop ends or an exception escapes the
            // body, so the cap counts only live patches.
            try
            {
                MC_Feel.Scar(at, radius * 0.8f, MC_Element.Fire);
                int flames = Mathf.Clamp(Mathf.RoundToInt(radius * 2.5f), 3, 8);
                Vector3[] spots = new Vector3[flames];
                for (int i = 0; i < flames; i++)
                {
                    Vector2 r = Random.insideUnitCircle * radius * 0.8f;
                    spots[i] = at + new Vector3(r.x, 0.05f, r.y);
                }
                // One random seed per patch so neighbouring patches don't flicker in step; each
                // flame adds its own index to it.
                float seed = Random.value * 9f;
                float t0 = Time.time;
                float nextTick = t0 + 0.25f;
                while (Time.time < t0 + secs)
                {
                    float t = Time.time;
                    // Fade is the smaller of a 0.2 s ramp-in and a 0.6 s ramp-out, clamped: for a
                    // 5 s patch at 4.7 s in it is min(23.5, 0.5) = 0.5.
                    float fade = Mathf.Clamp01(Mathf.Min((t - t0) / 0.20f, (t0 + secs - t) / 0.6f));
                    for (int i = 0; i < flames; i++)
                    {
                        // Flame height wobbles between 0.35 and 1.05 with a phase offset of 1.7
                        // rad per flame, and each flame is lifted by 40% of its height so its base
                        // stays near the ground.
                        float flick = 0.7f + 0.35f * Mathf.Sin(t * 9f + i * 1.7f);
                        MC_SigFx.ShapeNow(MC_SigFx.Form.Flame, spots[i] + Vector3.up * flick * 0.4f, Quaternion.identity,
                            new Vector3(0.5f, flick, 0.5f), MC_MightPlay.A(Cobalt, 0.75f), fade, seed + i);
                    }
                    if (t >= nextTick)
                    {
                        // The next tick is scheduled from now rather than from the previous tick,
                        // so a slow frame stretches the gap instead of bunching two hits together.
                        nextTick = t + 0.5f;
                        MC_FxPlus.Streaks(spots[Random.Range(0, flames)], Azure, 3, 2.5f, 0.6f, 0.05f, -0.5f);
                        foreach (DataHandler e in MC_AnimeKit.Foes(c, at, radius))
                        {
                            MC_AnimeKit.Hurt(c, e, dps * 0.5f, Vector3.zero, 0f);
                            MC_FxRework.OnBurn(e, 1f);
                        }
                    }
                    yield return null;
                }
            }
            finally { liveFields--; }
        }

        // ---------------------------------------------------------------
        // Left click: Palm crescent. Left palm, right palm, then both.
        // ---------------------------------------------------------------

        private static Dictionary<DataHandler, int> step = MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// Combo state for the volley: step holds each unit's swing count and lastSwing when it
        /// last threw; Palm reads both to choose left palm, right palm or the big sweep.
        /// </summary>
        private static Dictionary<DataHandler, float> lastSwing = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// Time until which Defence turns incoming damage to zero; Vanish sets it 0.45 s ahead and
        /// Step 0.3 s ahead.
        /// </summary>
        private static readonly Dictionary<DataHandler, float> dodge = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// Time until which the unit takes 20% more damage; CannonTrail sets it 4 s ahead for foes
        /// near the beam, and Defence reads it.
        /// </summary>
        private static readonly Dictionary<DataHandler, float> melt = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        private static IEnumerator Palm(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float now = Time.time;
            bool fresh = lastSwing.TryGetValue(d, out float last);
            // Bots are held to one swing per 0.6 s; players aren't, so fast clicking only shortens
            // the gaps between their swings.
            if (!player && fresh && now < last + 0.6f) yield break;
            // The count carries on only if the last swing was under 1.1 s ago and a count exists;
            // otherwise it restarts at 0. Swings at 0, 0.5 and 1.0 s give 0, 1 and 2 (left, right,
            // sweep), the next at 1.4 s gives 3 and wraps to left, and a 1.2 s pause restarts at
            // left.
            int n = fresh && now < last + 1.1f && step.TryGetValue(d, out int prev) ? prev + 1 : 0;
            step[d] = n;
            lastSwing[d] = now;
            // menu 0 is the left palm, 1 the right palm, 2 the two-handed sweep; sx mirrors the
            // single-palm poses and tips the crescent to that side.
            int menu = n % 3;
            bool big = menu == 2;
            bool right = menu == 1;
            float sx = right ? 1f : -1f;
            float size = Size(d);
            float windup = big ? 0.16f : 0.07f;
            float total = big ? 0.5f : 0.3f;
            // The throw key sits at windup/total of the pose: 0.07/0.3 ≈ 0.23 for a palm and
            // 0.16/0.5 = 0.32 for the sweep, so the pose's thrust lines up with the wait below.
            float firePose = windup / total;
            if (!big)
            {
                MC_MightPlay.Pose(d, "DabPalm", total, new[]
                {
                    // one palm comes back across, the other cocked behind
                    K(0f).At(right ? Limb.HandR : Limb.HandL, new Vector3(0.30f * sx, 0.25f, -0.05f), 1f).At(right ? Limb.HandL : Limb.HandR, right ? GuardL : GuardR, 0.6f).At(Limb.Torso, new Vector3(0.05f * sx, 0f, -0.02f), 0.5f),
                    K(firePose).At(right ? Limb.HandR : Limb.HandL, new Vector3(0.30f * sx, 0.25f, -0.05f), 1f).At(right ? Limb.HandL : Limb.HandR, right ? GuardL : GuardR, 0.6f),
                    K(firePose + (1f - firePose) * 0.30f).At(right ? Limb.HandR : Limb.HandL, new Vector3(0.05f * sx, 0.32f, 0.9f), 1f).At(right ? Limb.HandL : Limb.HandR, right ? GuardL : GuardR, 0.6f).At(Limb.Torso, new Vector3(-0.06f * sx, 0f, 0.10f), 0.6f),
                    K(1f).At(right ? Limb.HandR : Limb.HandL, Vector3.Lerp(new Vector3(0.05f * sx, 0.32f, 0.9f), right ? GuardR : GuardL, 0.5f), 1f).At(right ? Limb.HandL : Limb.HandR, right ? GuardL : GuardR, 0.6f)
                });
            }
            else
            {
                MC_MightPlay.Pose(d, "DabSweep", total, new[]
                {
                    // both palms gather to one side, then sweep flat across to the other
                    K(0f).At(Limb.HandR, new Vector3(0.60f, 0.30f, 0.05f), 1f).At(Limb.HandL, new Vector3(0.30f, 0.32f, 0.25f), 1f).At(Limb.Torso, new Vector3(0.10f, 0f, -0.05f), 0.6f),
                    K(firePose).At(Limb.HandR, new Vector3(0.62f, 0.32f, 0f), 1f).At(Limb.HandL, new Vector3(0.32f, 0.34f, 0.2f), 1f),
                    K(firePose + (1f - firePose) * 0.35f).At(Limb.HandR, new Vector3(-0.30f, 0.32f, 0.80f), 1f).At(Limb.HandL, new Vector3(-0.60f, 0.30f, 0.50f), 1f).At(Limb.Torso, new Vector3(-0.10f, 0f, 0.12f), 0.7f),
                    K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
                });
            }
            yield return new WaitForSeconds(windup);
            // A caster who died during the wind-up throws nothing; every ability rechecks life
            // after its waits in the same way.
            if (!MC_PFx.Alive(d)) yield break;
            DataHandler target;
            // Aim is taken after the wind-up with a fixed 14 m search and used as a direction, so
            // the throw follows a target that moved while the palm was drawn back.
            Vector3 aim = MC_MightPlay.Aim(c, 14f, out target, true);
            Color col = Fire(d, big ? 0.35f : 0.12f);
            // The sweep starts 0.6 m in front of the chest; a single palm starts 0.3 m past that
            // hand along the aim.
            Vector3 from = big ? Chest(d) + aim * 0.6f : MC_MightPlay.Hand(d, right, aim) + aim * 0.3f;
            MC_Fx3.FlameJet(from, aim, big ? 3.5f : 2.2f, big ? 60f : 30f, col, 0.25f, big ? 1.2f : 0.8f);
            if (player)
            {
                // Player casts get a small forward push and a shake, more than three times
                // stronger on the sweep.
                MC_MightPlay.Push(d, aim * 1.2f);
                MC_CamShake.Shake(big ? 0.2f : 0.06f, 0.12f);
            }
            // Reach is the panel radius clamped to 4..20 m, times 1.4 on the sweep: the default 9
            // gives 9 m for a palm and 12.6 m for the sweep. Width grows with the square root of
            // size (2.6 or 4.5 at size 1) and damage doubles on the sweep.
            float w = Mathf.Clamp(c.radius, 4f, 20.0f) * (big ? 1.4f : 1f);
            R.StartCoroutine(Crescent(c, from, aim, w, (big ? 4.5f : 2.6f) * Mathf.Sqrt(size), c.amount * (big ? 2f : 1f), col, big, sx));
        }

        /// <summary>
        /// Moves one slash along dir at 40 m/s (34 for the sweep) until it has travelled reach,
        /// hitting each foe once within 55% of the width of its current point. A 9 m palm crescent
        /// lives about 9/40 ≈ 0.23 s, only a handful of frames.
        /// </summary>
        private static IEnumerator Crescent(MC_AbilityCtx c, Vector3 from, Vector3 dir, float reach, float width,
            float dmg, Color col, bool big, float tilt)
        {
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float speed = big ? 34f : 40f;
            float gone = 0f;
            Vector3 pos = from;
            int frame = 0;
            // The crescent's plane: vertical, tipped back the way he threw it.
            Vector3 normal = Quaternion.AngleAxis(big ? 0f : 25f * tilt, dir) * Vector3.up;
            while (gone < reach)
            {
                float step = speed * Time.deltaTime;
                pos += dir * step;
                gone += step;
                // the leading edge of his fire: a thin bright arc with a trail behind it
                if (frame % 2 == 0)
                {
                    // Slashes are drawn on even frames and streaks on every fourth to keep the
                    // effect count down; the hit check below runs on every frame.
                    MC_FxStyle.Slash(pos, dir, normal, width * 0.5f, big ? 160f : 120f, col, 0.14f, -1f, Fam);
                    if (big) MC_FxStyle.Slash(pos - dir * 0.25f, dir, normal, width * 0.42f, 140f, Hot, 0.10f, -1f, Fam);
                }
                if (frame % 4 == 0) MC_FxPlus.Streaks(pos, Azure, 3, 3f, 0.45f, 0.06f, -0.6f);
                // Only the sweep scars the ground, every sixth frame, which is the line of fire it
                // leaves behind.
                if (big && frame % 6 == 0) MC_Feel.Scar(MC_PFx.Ground(pos), 0.8f, MC_Element.Fire);
                foreach (DataHandler e in MC_AnimeKit.Foes(c, pos, width * 0.55f))
                {
                    if (!hit.Add(e)) continue;
                    // Knockback and lift are larger on the sweep, 12 and 4 against 6 and 1.5;
                    // every crescent hit also burns for 2 s through Hit.
                    Hit(c, e, dmg, dir * (big ? 12f : 6f), big ? 4.0f : 1.5f, 2f);
                    MC_SigFx.Pop(Chest(e), col, big ? 0.8f : 0.5f, Fam);
                }
                frame++;
                yield return null;
            }
            // The closing burst marks where the sweep ran out of reach; single palms simply stop.
            if (big) MC_FxStyle.Burst(pos, col, 1.2f, Fam);
        }

        // ---------------------------------------------------------------
        // Space: Flashfire Jet Burn.
        // Plant, gather white plasma on the fist, then a palm thrust fires a white-blue
        // line to the target (or where he is facing) and detonates against whatever stops
        // it. He re-aims at the last moment, so a dodge during the wind-up doesn't save the target.
        // ---------------------------------------------------------------
        private static IEnumerator Jet(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Range is the panel radius clamped to 10..80 m, so the default 40 is used as is.
            float range = Mathf.Clamp(c.radius, 10f, 80f);
            // Gather matches the pose: key 0.45 of the 0.6 s pose falls at 0.27 s, and the hand
            // drives forward between 0.27 and 0.33 s.
            const float Gather = 0.27f;
            // Rooted for 0.5 s, longer than the gather, so the thrust fires from where he started.
            MC_AnimeKit.Root(c, 0.5f);
            MC_MightPlay.Pose(d, "DabJet", 0.6f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.30f, 0.25f, -0.3f), 1f).At(Limb.HandL, new Vector3(-0.15f, 0.30f, 0.5f), 1f).At(Limb.Torso, new Vector3(0.06f, -0.02f, -0.05f), 0.6f),
                K(0.45f).At(Limb.HandR, new Vector3(0.32f, 0.26f, -0.32f), 1f).At(Limb.HandL, new Vector3(-0.15f, 0.30f, 0.5f), 1f),
                K(0.55f).At(Limb.HandR, new Vector3(0.05f, 0.32f, 0.95f), 1f).At(Limb.HandL, new Vector3(-0.30f, 0.20f, -0.1f), 1f).At(Limb.Torso, new Vector3(-0.05f, -0.03f, 0.15f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });

            DataHandler target;
            // This first aim only places the gathering glow at the hand; the shot uses the second
            // aim taken after the gather.
            Vector3 aim = AimAt(c, range, out target);
            float t0 = Time.time;
            int frame = 0;
            while (Time.time < t0 + Gather && MC_PFx.Alive(d))
            {
                float prog = (Time.time - t0) / Gather;
                Vector3 at = MC_MightPlay.Hand(d, true, aim - c.Pos);
                // The white ball grows from 0.15 to 0.35 × size while the blue shell shrinks from
                // 0.70 to 0.35 × size, so the two meet at the end of the gather.
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * ((0.15f + 0.20f * prog) * size),
                    Hot, 1f, 3f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * ((0.70f - 0.35f * prog) * size),
                    MC_MightPlay.A(Fire(d, 0f), 0.4f), 1f, 4f);
                if (frame++ % 3 == 0)
                {
                    // He draws the white plasma in, so small rings of fire pull into the fist
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, at, Random.rotation, Vector3.one * (1.2f * size),
                        Vector3.one * 0.10f, 0.14f, MC_MightPlay.A(Azure, 0.8f));
                }
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            // re-aim at the last second: dodges during the wind-up don't dodge the shot
            aim = AimAt(c, range, out target);
            Vector3 from = MC_MightPlay.Hand(d, true, aim - c.Pos);
            // The direction runs from the hand to the aim point, so it can tilt up or down toward
            // a chest; the start is then moved 0.3 m out of the palm.
            Vector3 dir = (aim - from).normalized;
            from += dir * 0.3f;
            // the line stops at the first wall, not through it
            Vector3 end = from + dir * range;
            RaycastHit hit;
            // Only the Map layer stops the line; units never block it, which is what lets it
            // pierce.
            if (Physics.Raycast(from, dir, out hit, range, LayerMask.GetMask("Map"))) end = hit.point;
            Color col = Fire(d, 0.3f);

            // The line itself: a fat bright core, a cobalt jacket and a trembling hot outer.
            MC_FxPlus.Beam(new[] { from, end }, MC_MightPlay.A(Cobalt, 0.9f), 0.9f * size, 0.35f, 0.7f);
            MC_FxPlus.Beam(new[] { from, end }, MC_MightPlay.A(Azure, 0.85f), 0.5f * size, 0.28f, 0.7f);
            MC_FxPlus.Beam(new[] { from, end }, MC_MightPlay.A(Hot, 1.0f), 0.2f * size, 0.22f, 0.7f);
            // and a thrust on it, so the palm thrust reads
            Quaternion fwd = Quaternion.FromToRotation(Vector3.up, dir);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, from + dir * 0.5f, fwd, Vector3.one * 0.3f,
                Vector3.one * (3.5f * size), 0.30f, Hot);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, from + dir * 1.4f, fwd, Vector3.one * 0.3f,
                Vector3.one * (2.4f * size), 0.30f, MC_MightPlay.A(Azure, 0.8f), Vector3.zero, 0f, 0.05f);
            // the fire rolling out of the hand, on the line
            MC_SigFx.Shape(MC_SigFx.Form.Flame, from, Quaternion.LookRotation(dir),
                new Vector3(0.4f, 0.4f, 0.5f) * size, new Vector3(1.5f, 1.5f, 4f) * size, 0.25f, MC_MightPlay.A(col, 0.7f));
            MC_Vfx.Flash(from, Hot, 8f, 4f, 0.2f);
            MC_Vfx.HitStop(0.05f);
            if (player)
            {
                MC_CamShake.Shake(0.25f, 0.2f);
                // Player recoil pushes him back along the line.
                MC_MightPlay.Push(d, -dir * 3f);
            }

            HashSet<DataHandler> gone = new HashSet<DataHandler>();
            // A sphere round the midpoint, radius half the length plus 1.5 m, gathers candidates;
            // the exact test keeps only foes whose chest lies within 1.1 × size of the segment.
            foreach (DataHandler e in MC_AnimeKit.Foes(c, (from + end) * 0.5f, (end - from).magnitude * 0.5f + 1.5f))
            {
                if (MC_AnimeKit.SegDist(Chest(e), from, end) >= 1.1f * size) continue;
                gone.Add(e);
                // Each pierced foe takes full damage, a 28-strength push along the line and 2.5 s
                // of burn, and is recorded so the end blast passes it over.
                Hit(c, e, c.amount, dir * 28f, 7f, 2.5f);
                MC_SigFx.Pop(Chest(e), Hot, 0.7f, Fam);
            }
            // The end blast goes off whether the line hit a wall or simply ran to full range.
            MC_SigFx.Blast(end, 2.5f, col);
            MC_Fx3.Fireball(end, 1.6f, col);
            MC_Feel.Scar(MC_PFx.Ground(end), 1.2f, MC_Element.Fire);
            foreach (DataHandler e in MC_AnimeKit.Foes(c, end, 2.6f))
            {
                if (gone.Contains(e)) continue;
                // Foes within 2.6 m of the end that were not pierced take half damage, pushed
                // outward on the flat; the dir fallback covers a foe standing right on the end
                // point.
                Hit(c, e, c.amount * 0.5f, Flat(e.mainRig.position - end, dir) * 14f, 5f, 2f);
            }
        }

        // ---------------------------------------------------------------
        // Phosphor Ignition: his core goes white-hot. Faster, quicker to cast, hotter fire,
        // and a price: the fire burns him too.
        // ---------------------------------------------------------------
        private static IEnumerator Phosphor(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            // A second cast while it runs does nothing at all: it neither refreshes nor lengthens
            // the timer.
            if (InPhosphor(d)) yield break;
            bool player = Player(c);
            float size = Size(d);
            // Length is c.duration clamped to 3..30 s, so the panel's 12 stays 12.
            float secs = Mathf.Clamp(c.duration, 3f, 30f);
            MC_AnimeKit.Root(c, 0.75f);
            MC_StayUpright.For(d, 1f);
            MC_MightPlay.Pose(d, "DabPhosphor", 1f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.08f, 0.25f, 0.22f), 1f).At(Limb.HandL, new Vector3(-0.08f, 0.22f, 0.22f), 1f).At(Limb.Torso, new Vector3(0f, -0.03f, 0.10f), 0.6f),
                K(0.50f).At(Limb.HandR, new Vector3(0.06f, 0.24f, 0.20f), 1f).At(Limb.HandL, new Vector3(-0.06f, 0.22f, 0.20f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.12f), 0.6f),
                K(0.65f).At(Limb.HandR, new Vector3(0.6f, 0.35f, -0.1f), 1f).At(Limb.HandL, new Vector3(-0.6f, 0.35f, -0.1f), 1f).At(Limb.Torso, new Vector3(0f, 0.08f, -0.16f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            // The core: it brightens, the body round him goes white, and flames tear off it.
            MC_FxPlus.Flames(d.mainRig.transform, Azure, 1.2f, 140f, 3f, 0.7f, 0.7f);
            float t0 = Time.time;
            int frame = 0;
            // The 0.6 s charge grows the chest ball; if he dies during it, the state below is
            // never written and no Phosphor starts.
            while (Time.time < t0 + 0.6f && MC_PFx.Alive(d))
            {
                float prog = (Time.time - t0) / 0.6f;
                Vector3 at = Chest(d) + d.mainRig.transform.forward * 0.12f * size;
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * ((0.2f + 0.5f * prog) * size),
                    Hot, 1f, 5f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * ((0.4f + 0.9f * prog) * size),
                    MC_MightPlay.A(Azure, 0.35f), 1f, 6f);
                if (frame++ % 4 == 0) MC_SigFx.Shape(MC_SigFx.Form.Ring, c.Feet + Vector3.up * 0.1f,
                    Quaternion.identity, Vector3.one * (4f * size), Vector3.one * (0.8f * size), 0.25f,
                    MC_MightPlay.A(Azure, 0.7f));
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            // From here InPhosphor is true, so every later cast reads Mul and Fire at their
            // Phosphor values; the timer starts after the charge, not at the press.
            phosphor[d] = Time.time + secs;
            phosphorLen[d] = secs;
            MC_Banner.Show("PHOSPHOR", Hot);
            MC_Vfx.Flash(Chest(d), Hot, 14f, 6f, 0.3f);
            MC_FxStyle.Shockwave(c.Feet, Azure, 6f * size, 0.5f, Fam);
            MC_HeroFx.ImpactFrame(Chest(d), Azure, 0.8f);
            MC_FxPlus.Pillar(c.Feet, Azure, 1.4f * size, 8f, 1.2f);
            if (player)
            {
                MC_CamShake.Shake(0.35f, 0.4f);
                MC_CamShake.FovPunch(6f, 0.4f);
            }
            // The mechanic: faster, lighter (so he keeps the speed), quicker to cast.
            MC_TimedBuff.For(d)?.Set("mc_dabi_phos", 1.35f, 0.5f, 0f, secs);
            // White flames off him for the whole spell, and the body round him burns azure
            MC_FxPlus.Flames(d.mainRig.transform, Hot, secs, 60f, 2.4f, 0.45f, 0.5f);
            MC_Feel.Haze(d.mainRig.transform, Azure, secs, 2.5f);
            // The tint runs as its own coroutine for the whole length and is skipped when the
            // handler has no unit.
            if (d.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(d.unit, Azure, secs, 0.30f, 2.0f, 0.6f));
            // The first self-burn lands one second after ignition, not at once.
            float nextBurn = Time.time + 1f;
            float nextHelix = 0f;
            // Ends as soon as the timer runs out or he dies, whichever comes first; the end time
            // is read every frame, so writing a new value into phosphor for him moves the end too.
            while (InPhosphor(d) && MC_PFx.Alive(d))
            {
                // A white helix climbing off him now and then: the spell's tell, and it reads from afar.
                if (Time.time >= nextHelix)
                {
                    nextHelix = Time.time + 0.35f;
                    MC_SigFx.Shape(MC_SigFx.Form.Helix, c.Feet, Quaternion.Euler(0f, Random.value * 360f, 0f),
                        new Vector3(0.8f, 0.5f, 0.8f) * size, new Vector3(1.4f, 3.0f, 1.4f) * size, 0.5f,
                        MC_MightPlay.A(Azure, 0.55f), Vector3.up * 2f, 360f);
                }
                if (Time.time >= nextBurn)
                {
                    nextBurn = Time.time + 1f;
                    // The cost: a little burn every second. Never enough to kill him.
                    float cost = Mathf.Min(c.amount, d.health - 1f);
                    if (cost > 0.5f) MC_PFx.Damage(d, cost, Vector3.zero, null);
                    MC_FxRework.OnBurn(d, 0.6f);
                }
                yield return null;
            }
            // Removing the entry makes InPhosphor false at once even if he died early; phosphorLen
            // is left behind and only read while InPhosphor holds.
            phosphor.Remove(d);
            if (MC_PFx.Alive(d))
            {
                MC_FloatText.Show(d.mainRig.transform, "Phosphor fades", Azure);
                MC_FxPlus.Streaks(Chest(d), Azure, 14, 6f, 0.5f, 0.06f, -0.4f);
            }
        }

        // ---------------------------------------------------------------
        // Hell Spider Web: white-blue threads from his fingertips, fanned out and
        // scissored across the field, each one cutting and burning what it touches.
        // ---------------------------------------------------------------
        private static IEnumerator Spider(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Thread count is c.count clamped to 3..16 and reach is c.radius clamped to 6..40 m;
            // root and pose both cover the 0.6 s sweep plus 0.35 s.
            int n = Mathf.Clamp(c.count, 3, 16);
            float reach = Mathf.Clamp(c.radius, 6f, 40f);
            const float Sweep = 0.6f;
            MC_AnimeKit.Root(c, Sweep + 0.35f);
            MC_MightPlay.Pose(d, "DabSpider", Sweep + 0.35f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.25f, 0.4f, 0.55f), 1f).At(Limb.HandL, new Vector3(-0.25f, 0.4f, 0.55f), 1f).At(Limb.Torso, new Vector3(0f, -0.03f, 0.10f), 0.5f),
                K(0.25f).At(Limb.HandR, new Vector3(0.20f, 0.36f, 0.80f), 1f).At(Limb.HandL, new Vector3(-0.20f, 0.36f, 0.80f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.14f), 0.6f),
                K(0.85f).At(Limb.HandR, new Vector3(0.32f, 0.32f, 0.75f), 1f).At(Limb.HandL, new Vector3(-0.32f, 0.32f, 0.75f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.14f), 0.6f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            DataHandler target;
            Vector3 aim = AimAt(c, reach, out target);
            // The fan is centred on the flat direction to the aim point, with his forward as
            // fallback when the aim is straight above or below him.
            Vector3 fwd = Flat(aim - c.Pos, c.Forward);
            for (int h = 0; h < 2; h++) MC_FxPlus.Glow(MC_MightPlay.Hand(d, h == 0, fwd), Hot, 0.5f * size, 0.20f, true);
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(d)) yield break;

            // One hit set per thread: an enemy can be cut by several threads in one cast, but by
            // each thread only once.
            HashSet<DataHandler>[] hit = new HashSet<DataHandler>[n];
            for (int i = 0; i < n; i++) hit[i] = new HashSet<DataHandler>();
            // The first half of the threads leave the left hand and the rest the right; with 10
            // threads that is 5 and 5, with 3 it is 1 left and 2 right.
            int half = Mathf.Max(1, n / 2);
            float t0 = Time.time;
            float nextMark = 0f;
            int frame = 0;
            int wound = 0;
            while (Time.time < t0 + Sweep && MC_PFx.Alive(d))
            {
                float prog = (Time.time - t0) / Sweep;
                bool draw = frame++ % 2 == 0;
                bool mark = Time.time >= nextMark;
                if (mark) nextMark = Time.time + 0.1f;
                Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
                for (int i = 0; i < n; i++)
                {
                    bool right = i >= half;
                    int lane = right ? i - half : i;
                    // two hands, each fanning its own arc, scissoring in toward one another
                    Vector3 palm = MC_MightPlay.Hand(d, right, fwd) + side * ((lane - 2) * 0.04f);
                    // The base angle spans -40° to +40° across all threads, then each hand's
                    // threads slide 18° in opposite directions over the sweep: left-hand ones from
                    // -18° to +18°, right-hand ones from +18° to -18°, so the fans scissor through
                    // each other. With 10 threads, thread 0 starts at -58° and thread 9 at +58°.
                    float spread = Mathf.Lerp(-40f, 40f, n > 1 ? (float)i / (n - 1) : 0.5f)
                        + Mathf.Lerp(-18f, 18f, prog) * (right ? -1f : 1f);
                    Vector3 weave = Quaternion.AngleAxis(spread, Vector3.up) * fwd;
                    // Tips land at 85%, 92.5% or 100% of reach by i % 3, snapped to the ground, so
                    // the ends are ragged rather than a clean arc.
                    Vector3 tip = MC_PFx.Ground(c.Pos + weave * reach * (0.85f + 0.075f * (i % 3))) + Vector3.up * 0.05f;
                    if (draw)
                    {
                        // the thread itself: a white-hot core and a cooler blue jacket around it
                        MC_FxPlus.Beam(new[] { palm, tip }, MC_MightPlay.A(Hot, 0.95f), 0.06f * size, 0.06f, 0.7f);
                        // Only every other thread gets the wider blue jacket, which halves the
                        // outer beams drawn.
                        if (i % 2 == 0) MC_FxPlus.Beam(new[] { palm, tip }, MC_MightPlay.A(Azure, 0.55f), 0.14f * size, 0.06f, 0.7f);
                    }
                    if (mark)
                    {
                        MC_FxPlus.Glow(tip, MC_MightPlay.A(Azure, 0.7f), 0.35f, 1.5f);
                        if (i % 3 == 0) MC_Feel.Scar(tip, 0.35f, MC_Element.Fire);
                    }
                    float len = (tip - palm).magnitude;
                    foreach (DataHandler e in MC_AnimeKit.Foes(c, (palm + tip) * 0.5f, len * 0.5f + 1f))
                    {
                        // A chest within 0.7 × size of the thread counts; the thread moves every
                        // frame, so a foe it crosses later in the sweep is still hit, but only on
                        // the first crossing.
                        if (hit[i].Contains(e) || MC_AnimeKit.SegDist(Chest(e), palm, tip) >= 0.7f * size) continue;
                        hit[i].Add(e);
                        wound++;
                        // Burn length is c.duration with a 0.5 s floor, so a zero duration still
                        // leaves a short burn.
                        Hit(c, e, c.amount, weave * 3f, 1f, Mathf.Max(0.5f, c.duration));
                        MC_SigFx.Pop(Chest(e), Hot, 0.4f, Fam);
                    }
                }
                yield return null;
            }
            // wound counts hits across all threads; the player's shake comes once, at the end, and
            // only if something was cut.
            if (player && wound > 0) MC_CamShake.Shake(0.15f, 0.15f);
        }

        // ---------------------------------------------------------------
        // Vanishing Fist Blitz: Step into a Grasp. Blue fire throws him at the target
        // (hits miss him while he is doing it), then the point-blank Flashfire burst.
        // ---------------------------------------------------------------
        private static IEnumerator Vanish(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Reach is 4..30 m. The dash covers the flat distance to the aim point, stopping 0.9 m
            // short of a target, capped at reach and floored at 1.5 m: a target 10 m away gives
            // 9.1 m, one 1.2 m away still gives 1.5 m.
            float reach = Mathf.Clamp(c.radius, 4f, 30f);
            DataHandler target;
            Vector3 aim = AimAt(c, reach, out target);
            Vector3 dir = Flat(aim - c.Pos, c.Forward);
            Vector3 flat = aim - c.Pos; flat.y = 0f;
            float dist = Mathf.Min(reach, flat.magnitude - (target != null ? 0.9f : 0f));
            dist = Mathf.Max(1.5f, dist);
            Color col = Fire(d, 0.3f);
            MC_StayUpright.For(d, 0.8f);
            MC_MightPlay.Pose(d, "DabVanish", 0.6f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.25f, 0.25f, -0.2f), 1f).At(Limb.HandL, new Vector3(-0.30f, 0.20f, -0.25f), 1f).At(Limb.Torso, new Vector3(0f, -0.05f, 0.15f), 0.6f),
                K(0.20f).At(Limb.HandR, new Vector3(0.1f, 0.30f, 0.95f), 1f).At(Limb.HandL, new Vector3(-0.30f, 0.20f, -0.3f), 1f).At(Limb.Torso, new Vector3(0f, -0.06f, 0.22f), 0.7f),
                K(0.7f).At(Limb.HandR, new Vector3(0.1f, 0.32f, 0.95f), 1f).At(Limb.HandL, new Vector3(-0.30f, 0.20f, -0.3f), 1f).At(Limb.Torso, new Vector3(0f, -0.06f, 0.22f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            // He is the one throwing himself: untouchable while he is moving.
            dodge[d] = Time.time + 0.45f;
            // The jet goes where the feet are, for the whole dash, not just the start
            MC_Fx3.FlameJet(Chest(d) - dir * 0.3f, -dir, 3f, 30f, col, 0.35f, 1.2f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, Chest(d) - dir * 0.4f, Quaternion.FromToRotation(Vector3.up, dir),
                Vector3.one * 0.3f, Vector3.one * (2.2f * size), 0.25f, MC_MightPlay.A(Azure, 0.85f));
            // A short beat between the launch jet and the first move.
            yield return new WaitForSeconds(0.06f);
            // Seven one-frame moves, each from his current position to the next evenly spaced
            // point on the line from where he started, so any drift on one frame is taken up by
            // the next.
            int steps = 7;
            Vector3 from = d.mainRig.position;
            for (int i = 1; i <= steps && MC_PFx.Alive(d); i++)
            {
                Vector3 to = from + dir * dist * i / steps;
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, to - d.mainRig.position));
                MC_Fx3.FlameJet(Chest(d) - dir * 0.4f, -dir, 2.2f, 25f, col, 0.15f, 0.9f);
                MC_FxPlus.Streaks(Chest(d) - dir * 0.5f, Smoke, 4, 3f, 0.6f, 0.1f, -0.3f);
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            // The point-blank burst: the Flashfire in miniature, through and behind the target
            Vector3 at = MC_PFx.Alive(target) ? Chest(target) : Chest(d) + dir * 1.2f;
            MC_Vfx.HitStop(0.08f);
            MC_SigFx.Blast(at, 2.8f, col);
            MC_Fx3.Fireball(at, 1.4f, Hot);
            MC_FxStyle.Impact(at, col, 1.6f, dir, Fam);
            MC_HeroFx.ImpactFrame(at, Hot, 0.7f);
            MC_FxPlus.Pillar(MC_PFx.Ground(at), Azure, 1f, 6f, 0.6f);
            if (player) MC_CamShake.Shake(0.35f, 0.25f);
            // Everyone within 2.8 m of the burst is hit: the chosen target for full damage,
            // bystanders for 60%, all with a strong upward lift of 15.
            foreach (DataHandler e in MC_AnimeKit.Foes(c, at, 2.8f))
                Hit(c, e, c.amount * (e == target ? 1f : 0.6f), dir * 6f, 15f, 2.5f);
        }

        // ---------------------------------------------------------------
        // Wall of Cremation: blue fire walking ahead, tall and burning.
        // ---------------------------------------------------------------
        private static IEnumerator Wall(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Width is 4..30 m and lifetime 1..8 s; dps is fixed with Mul at cast time, so
            // Phosphor starting or ending while the wall walks doesn't change it.
            float width = Mathf.Clamp(c.radius, 4f, 30f);
            float secs = Mathf.Clamp(c.duration, 1f, 8f);
            float dps = c.amount * Mul(d);
            MC_AnimeKit.Root(c, 0.5f);
            MC_MightPlay.Pose(d, "DabWall", 0.7f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.65f, 0.30f, 0.1f), 1f).At(Limb.HandL, new Vector3(-0.65f, 0.30f, 0.1f), 1f).At(Limb.Torso, new Vector3(0f, 0.04f, -0.08f), 0.5f),
                K(0.40f).At(Limb.HandR, new Vector3(0.68f, 0.32f, 0.05f), 1f).At(Limb.HandL, new Vector3(-0.68f, 0.32f, 0.05f), 1f),
                K(0.50f).At(Limb.HandR, new Vector3(0.20f, 0.30f, 0.85f), 1f).At(Limb.HandL, new Vector3(-0.20f, 0.30f, 0.85f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.14f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            yield return new WaitForSeconds(0.3f);
            if (!MC_PFx.Alive(d)) yield break;

            DataHandler aim;
            // Direction comes from an aim taken after the 0.3 s wind-up, flattened with his
            // forward as fallback; the wall starts 2.5 m ahead and walks 14 m over its lifetime,
            // so a 3 s wall moves about 4.7 m/s.
            Vector3 fwd = Flat(MC_MightPlay.Aim(c, 20f, out aim, true), c.Forward);
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 start = c.Pos + fwd * 2.5f;
            float travel = 14f;
            for (int h = 0; h < 2; h++) MC_Fx3.FlameJet(MC_MightPlay.Hand(d, h == 0, fwd), fwd, 3f, 40f, Fire(d, 0f), 0.3f, 1.1f);
            MC_FxStyle.Shockwave(c.Feet + fwd * 1.5f, Azure, 3f, 0.3f, Fam);
            if (player) MC_CamShake.Shake(0.25f, 0.3f);
            // His own unit's object is handed to the shot query; it is null when the handler has
            // no unit.
            GameObject self = d.unit != null ? d.unit.gameObject : null;
            // Roughly one column per 1.4 m, clamped to 5..16: width 12 gives round(8.57) = 9
            // columns, and width 30 would give 21 but is held to 16.
            int cols = Mathf.Clamp(Mathf.RoundToInt(width / 1.4f), 5, 16);
            float seed = Random.value * 9f;
            float t0 = Time.time;
            float nextTick = t0;
            float nextScar = t0;
            int frame = 0;
            while (Time.time < t0 + secs)
            {
                float t = Time.time;
                float u = (t - t0) / secs;
                float fade = Mathf.Clamp01(Mathf.Min((t - t0) / 0.2f, (t0 + secs - t) / 0.4f));
                Vector3 center = start + fwd * travel * u;
                // Shot clearing runs on every third frame only, checked at each column.
                bool killShots = frame++ % 3 == 0;

                for (int i = 0; i < cols; i++)
                {
                    // Columns spread evenly from one edge to the other; cols is at least 5, so
                    // cols - 1 is never zero.
                    float lat = Mathf.Lerp(-width * 0.5f, width * 0.5f, i / (float)(cols - 1));
                    Vector3 at = MC_PFx.Ground(center + side * lat);
                    float flick = (3.4f + 0.8f * Mathf.Sin(t * 7f + i * 1.3f)) * Mathf.Sqrt(size);
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Flame, at + Vector3.up * flick * 0.4f, Quaternion.identity,
                        new Vector3(1.6f, flick, 1.6f), MC_MightPlay.A(Cobalt, 0.8f), fade, seed + i);
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Flame, at + Vector3.up * flick * 0.25f, Quaternion.identity,
                        new Vector3(0.9f, flick * 0.6f, 0.9f), MC_MightPlay.A(Hot, 0.7f), fade, seed + i + 50f);
                    if (killShots)
                    {
                        // a pillar stops shots too: they hit the wall and are gone
                        foreach (ProjectileHit p in MC_PQ2.EnemyShots(at + Vector3.up * 1.5f, 1.8f, self))
                        {
                            MC_SigFx.Pop(p.transform.position, Azure, 0.4f, Fam);
                            // Enemy shots within 1.8 m of a point 1.5 m above a column are
                            // destroyed outright.
                            Object.Destroy(p.gameObject);
                        }
                    }
                }
                if (t >= nextScar)
                {
                    nextScar = t + 0.30f;
                    Vector3 at = MC_PFx.Ground(center + side * Random.Range(-width * 0.5f, width * 0.5f));
                    MC_Feel.Scar(at, 0.9f, MC_Element.Fire);
                    MC_FxPlus.Streaks(at + Vector3.up, Azure, 5, 4f, 0.6f, 0.07f, -0.6f);
                }
                if (t >= nextTick)
                {
                    // Damage ticks every 0.5 s starting on the first frame; each tick deals half
                    // of dps, so dps is per second.
                    nextTick = t + 0.5f;
                    foreach (DataHandler e in MC_AnimeKit.Foes(c, center, width * 0.5f + 1.5f))
                    {
                        Vector3 rel = e.mainRig.position - center;
                        // Box test in the wall's own frame: within 1.6 m in front of or behind its
                        // current line and no farther sideways than half the width plus 0.5 m. A
                        // foe 2 m ahead is missed this tick and reached soon after as the wall
                        // advances.
                        if (Mathf.Abs(Vector3.Dot(rel, fwd)) >= 1.6f || Mathf.Abs(Vector3.Dot(rel, side)) >= width * 0.5f + 0.5f) continue;
                        // Hurt is called directly because dps already carries Mul; going through
                        // Hit would boost it a second time.
                        MC_AnimeKit.Hurt(c, e, dps * 0.5f, fwd * 5f, 1f);
                        MC_FxRework.OnBurn(e, 2f);
                    }
                }
                yield return null;
            }
        }

        // ---------------------------------------------------------------
        // Hell Minefield: runes on the ground under the enemies, then a pillar of
        // cobalt flame under each one.
        // ---------------------------------------------------------------
        private static IEnumerator Mines(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Pillar count is c.count clamped to 1..12 and the aim range c.radius clamped to 6..40
            // m.
            int mines = Mathf.Clamp(c.count, 1, 12);
            float range = Mathf.Clamp(c.radius, 6f, 40f);
            MC_AnimeKit.Root(c, 0.6f);
            MC_MightPlay.Pose(d, "DabMines", 1.2f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.20f, 0.20f, 0.30f), 1f).At(Limb.HandL, GuardL, 0.5f),
                K(0.20f).At(Limb.HandR, new Vector3(0.15f, -0.15f, 0.55f), 1f).At(Limb.HandL, new Vector3(-0.25f, 0.20f, 0f), 1f).At(Limb.Torso, new Vector3(0f, -0.08f, 0.20f), 0.7f),
                K(0.70f).At(Limb.HandR, new Vector3(0.15f, -0.15f, 0.55f), 1f).At(Limb.HandL, new Vector3(-0.25f, 0.20f, 0f), 1f).At(Limb.Torso, new Vector3(0f, -0.08f, 0.20f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(d)) yield break;

            DataHandler target;
            // Runes centre on the aim point snapped to the ground; only foes within 7 m of it are
            // candidates, sorted nearest first.
            Vector3 ground = MC_PFx.Ground(AimAt(c, range, out target));
            List<DataHandler> near = MC_AnimeKit.Foes(c, ground, 7f);
            near.Sort((a, b) => ((a.mainRig.position - ground).sqrMagnitude).CompareTo((b.mainRig.position - ground).sqrMagnitude));

            // A rune under each of the nearest enemies, the rest in a ring round the target
            List<Vector3> spots = new List<Vector3>();
            // The nearest foes each get a rune under their feet, up to the pillar count.
            for (int i = 0; i < near.Count && spots.Count < mines; i++) spots.Add(MC_PFx.Ground(near[i].mainRig.position));
            // Leftover pillars go on a 2.6 m ring round the aim point in 360/mines degree steps
            // offset by 20°. With 6 pillars and 2 foes the ring spots sit at 20°, 80°, 140° and
            // 200°; with no foes at all the first leftover sits at the centre.
            for (int i = 0; spots.Count < mines; i++)
            {
                float ang = i * 360f / Mathf.Max(1, mines) + 20f;
                spots.Add(MC_PFx.Ground(ground + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * (i == 0 && near.Count == 0 ? 0f : 2.6f)));
            }
            Vector3 hand = MC_PFx.Ground(MC_MightPlay.Hand(d, true, Flat(ground - c.Pos, c.Forward)));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, hand + Vector3.up * 0.05f, Quaternion.identity, Vector3.one * 0.3f,
                Vector3.one * (2.5f * size), 0.35f, MC_MightPlay.A(Azure, 0.8f));
            MC_FxPlus.Glow(hand + Vector3.up * 0.2f, Hot, 0.6f, 0.3f, true);

            // They light, pulsing faster and faster: the tell
            float t0 = Time.time;
            float seed = Random.value * 9f;
            // The 0.8 s tell pulses at a rate rising from 10 to 40 rad/s while the rings shrink
            // from 1.8 to 1.4; rune spots are fixed, so a foe who walks off its rune before the
            // eruption escapes it.
            while (Time.time < t0 + 0.8f)
            {
                float prog = (Time.time - t0) / 0.8f;
                float pulse = 0.6f + 0.4f * Mathf.Sin(Time.time * Mathf.Lerp(10f, 40f, prog));
                for (int i = 0; i < spots.Count; i++)
                {
                    Vector3 at = spots[i] + Vector3.up * 0.05f;
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Ring, at, Quaternion.Euler(0f, Time.time * 200f + i * 30f, 0f),
                        Vector3.one * (1.8f - 0.4f * prog), MC_MightPlay.A(Hot, 0.85f), pulse, seed + i);
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Disc, at, Quaternion.identity, new Vector3(1.8f, 1f, 1.8f),
                        MC_MightPlay.A(Azure, 0.35f), pulse, seed + i + 20f);
                }
                yield return null;
            }
            Color col = Fire(d, 0.25f);
            // Pillars erupt one after another 0.06 s apart; with 6 pillars the last goes up about
            // 0.3 s after the first.
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 at = spots[i];
                MC_FxPlus.Pillar(at, Azure, 1.2f, 9f, 0.9f);
                MC_SigFx.Shape(MC_SigFx.Form.Column, at, Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f),
                    new Vector3(1.4f, 8f, 1.4f), 0.6f, MC_MightPlay.A(Hot, 0.8f));
                MC_SigFx.Blast(at + Vector3.up * 0.5f, 1.6f, col);
                MC_Feel.Scar(at, 1f, MC_Element.Fire);
                // Each pillar hits every foe within 2.2 m with no push but a lift of 16; pillars
                // share no hit set, so a foe where two circles overlap takes both.
                foreach (DataHandler e in MC_AnimeKit.Foes(c, at, 2.2f)) Hit(c, e, c.amount, Vector3.zero, 16f, 2.5f);
                if (player) MC_CamShake.Shake(0.15f, 0.12f);
                yield return new WaitForSeconds(0.06f);
            }
        }

        // ---------------------------------------------------------------
        // Cremation Cannon: draws the heat out of his core, then unleashes a line
        // of white-blue fire that burns a field behind it.
        // ---------------------------------------------------------------
        private static IEnumerator Cannon(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Beam length is 10..80 m and firing time 1..6 s.
            float len = Mathf.Clamp(c.radius, 10f, 80f);
            float secs = Mathf.Clamp(c.duration, 1f, 6f);
            const float Charge = 0.7f;
            // The whole cast is the 0.7 s charge plus the firing time plus 0.3 s of recovery;
            // root, pose and haze use it, and the upright hold runs 0.3 s beyond.
            float total = Charge + secs + 0.3f;
            MC_AnimeKit.Root(c, total);
            MC_StayUpright.For(d, total + 0.3f);
            // The pose's thrust key sits at Charge/total: 3 s of firing gives a 4 s total and the
            // hands shoot out at 0.175 of the pose, which is 0.7 s in.
            float fire = Charge / total;
            MC_MightPlay.Pose(d, "DabCannon", total, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.10f, 0.24f, 0.20f), 1f).At(Limb.HandL, new Vector3(-0.10f, 0.24f, 0.20f), 1f).At(Limb.Torso, new Vector3(0f, 0.02f, -0.06f), 0.5f),
                K(fire * 0.8f).At(Limb.HandR, new Vector3(0.12f, 0.26f, 0.22f), 1f).At(Limb.HandL, new Vector3(-0.12f, 0.26f, 0.22f), 1f),
                K(fire).At(Limb.HandR, new Vector3(0.15f, 0.32f, 0.9f), 1f).At(Limb.HandL, new Vector3(-0.15f, 0.32f, 0.9f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.18f), 0.7f),
                K(0.95f).At(Limb.HandR, new Vector3(0.15f, 0.32f, 0.9f), 1f).At(Limb.HandL, new Vector3(-0.15f, 0.32f, 0.9f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.18f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            MC_Banner.Show("PROMINENCE BURN", Hot);
            MC_Feel.Haze(d.mainRig.transform, Azure, total, 3f);
            if (player) MC_CamShake.FovPunch(-6f, Charge);
            // The gathering: heat from the whole body pulling into his hands
            float t0 = Time.time;
            int frame = 0;
            DataHandler target;
            // The charge aim is read once, so the hands keep drawing toward that first point even
            // if the target moves; the beam takes a fresh aim afterwards.
            Vector3 aim = AimAt(c, len, out target);
            while (Time.time < t0 + Charge && MC_PFx.Alive(d))
            {
                float prog = (Time.time - t0) / Charge;
                Vector3 dir = aim - c.Pos;
                Vector3 core = Chest(d) + d.mainRig.transform.forward * 0.12f * size;
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, core, Quaternion.identity, Vector3.one * ((0.5f - 0.25f * prog) * size),
                    Hot, 1f, 7f);
                for (int h = 0; h < 2; h++)
                {
                    Vector3 hand = MC_MightPlay.Hand(d, h == 0, dir);
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, hand, Quaternion.identity, Vector3.one * ((0.15f + 0.35f * prog) * size),
                        MC_MightPlay.A(Azure, 0.7f), 1f, 8f + h);
                    // wisps being pulled in, from the core out to the palm
                    if (frame % 2 == 0) MC_FxPlus.Beam(new[] { core, Vector3.Lerp(core, hand, 0.5f) + Random.insideUnitSphere * 0.1f, hand },
                        MC_MightPlay.A(Hot, 0.8f), 0.05f * size, 0.08f, 0.7f);
                }
                if (frame % 4 == 0)
                {
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, c.Feet + Vector3.up * 0.1f, Quaternion.identity,
                        Vector3.one * (5f * size), Vector3.one * size, 0.25f, MC_MightPlay.A(Azure, 0.6f));
                }
                frame++;
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            // The beam goes where his hands point NOW, to the last second, and holds for its time.
            aim = AimAt(c, len, out target);
            Vector3 from = c.Pos + Vector3.up * 0.25f;
            Vector3 dir0 = (aim - from).normalized;
            // Players get a steering function that recomputes the aim from the current crosshair
            // or camera whenever the beam calls it; bots get null and hold the opening direction.
            System.Func<float, Vector3> fire2 = player ? (System.Func<float, Vector3>)(_ =>
            {
                DataHandler t;
                return (AimAt(c, len, out t) - (c.Pos + Vector3.up * 0.25f)).normalized;
            }) : null;
            MC_Vfx.Flash(Chest(d), Hot, 14f, 6f, 0.3f);
            if (player) MC_CamShake.Shake(0.40f, 0.4f);
            // The trail is started alongside the beam for the same firing time and not awaited.
            R.StartCoroutine(CannonTrail(c, secs, len));
            // The cast waits on the beam, so it ends when the beam does; damage is amount × Mul,
            // read once here.
            yield return R.StartCoroutine(MC_AnimeKit.Beam(c, dir0, len, 2.2f * Mathf.Sqrt(size), c.amount * Mul(d), 0f, secs, Fire(d, 0.5f), 14f, fire2));
        }

        /// <summary>The ground the cannon leaves behind it, burning while it fires.</summary>
        private static IEnumerator CannonTrail(MC_AbilityCtx c, float secs, float len)
        {
            DataHandler d = c.data;
            float t0 = Time.time;
            float nextField = t0 + 0.3f;
            // Every 0.1 s for the firing time it re-traces the line from a fresh aim, stopped at
            // the first Map hit, and marks each foe whose main rig is within 2 m of it as melted
            // for the next 4 s.
            while (Time.time < t0 + secs && MC_PFx.Alive(d))
            {
                DataHandler aim;
                Vector3 from = AimAt(c, len, out aim);
                Vector3 origin = c.Pos + Vector3.up * 0.25f;
                Vector3 dir = (from - origin).normalized;
                Vector3 end = origin + dir * len;
                RaycastHit hit;
                if (Physics.Raycast(origin, dir, out hit, len, LayerMask.GetMask("Map"))) end = hit.point;
                foreach (DataHandler e in MC_AnimeKit.Foes(c, (origin + end) * 0.5f, (end - origin).magnitude * 0.5f + 2f))
                    if (MC_AnimeKit.SegDist(e.mainRig.position, origin, end) < 2f) melt[e] = Time.time + 4f;
                if (Time.time >= nextField)
                {
                    // A burning patch is dropped at the line's end about every half second from
                    // 0.3 s on, so a 3 s cannon leaves around six; each burns 5 s at amount × 0.04
                    // × Mul per second, 24 at the default 600 outside Phosphor.
                    nextField = Time.time + 0.45f;
                    R.StartCoroutine(FireGround(c, MC_PFx.Ground(end), 2f, 5f, c.amount * 0.04f * Mul(d)));
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        // ---------------------------------------------------------------
        // Blue-Flame Step: the fire where his feet are, and the hit never lands.
        // ---------------------------------------------------------------
        /// <summary>Where he is asking to go: the WASD keys, relative to the camera's flat forward.</summary>
        internal static Vector3 WishDir()
        {
            // No camera means no direction, and Step then picks one of its own.
            Camera cam = MC_CombatHud.Cam();
            if (cam == null) return Vector3.zero;
            // Camera axes are flattened and renormalised so looking down doesn't shorten or tilt
            // the dash.
            Vector3 fwd = cam.transform.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 right = cam.transform.right; right.y = 0f; right.Normalize();
            float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            Vector3 dir = fwd * z + right * x;
            // Opposite keys cancel to zero; two keys give a diagonal rescaled to length 1, so W
            // with D is (forward + right)/√2.
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero;
        }

        private static IEnumerator Step(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Dash length is c.radius clamped to 3..20 m.
            float dist = Mathf.Clamp(c.radius, 3f, 20f);
            // Follow the player's own feet when they steer; only when there is nothing to
            // steer by do we pick a strafe, so the dash still goes somewhere instead of
            // staying put.
            Vector3 dir = player ? WishDir() : Vector3.zero;
            if (dir == Vector3.zero)
            {
                DataHandler t;
                Vector3 fwd = MC_MightPlay.Aim(c, 30f, out t, true);
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                Vector3 strafe = side.normalized * (Random.value < 0.5f ? 1f : -1f);
                // With nothing to steer by, a player backs straight away from the aim; a bot picks
                // a random side and adds half a step backward, normalised, so it slides out about
                // 63° off straight back.
                dir = player ? -Flat(fwd, c.Forward) : (strafe - Flat(fwd, c.Forward) * 0.5f).normalized;
            }
            Color col = Fire(d, 0.25f);
            // Feet are read before any movement, so the decoy stays where he launched from.
            Vector3 feet = c.Feet;
            // His own thrust throws him: hits mid-dash don't know they found him on the way
            dodge[d] = Time.time + 0.3f;
            MC_StayUpright.For(d, 0.5f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, feet + Vector3.up * 0.1f, Quaternion.identity,
                Vector3.one * 0.4f, Vector3.one * (3f * size), 0.3f, MC_MightPlay.A(Azure, 0.85f));
            // Blue rockets under both soles for the dash itself: this is what throws him.
            MC_Fx3.FlameJet(Chest(d), -dir, 2.5f, 35f, col, 0.3f, 1.1f);
            MC_FxPlus.Streaks(feet + Vector3.up * 0.3f, Smoke, 8, 4f, 0.7f, 0.12f, -0.3f);
            if (player) MC_CamShake.Shake(0.08f, 0.1f);
            // Decoy length is c.duration clamped to 0.5..10 s and its dps includes Mul at launch;
            // it runs on its own and keeps burning after the dash ends.
            R.StartCoroutine(Decoy(c, feet, Mathf.Clamp(c.duration, 0.5f, 10f), c.amount * Mul(d)));
            // Five one-frame moves along the line, each from his current position to the next
            // waypoint, as in Vanish but with no target.
            int steps = 5;
            Vector3 from = d.mainRig.position;
            for (int i = 1; i <= steps && MC_PFx.Alive(d); i++)
            {
                Vector3 to = from + dir * dist * i / steps;
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, to - d.mainRig.position));
                MC_Fx3.FlameJet(Chest(d) - dir * 0.3f, -dir, 1.6f, 25f, col, 0.12f, 0.8f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Flame, d.mainRig.position - dir * 0.6f, Quaternion.LookRotation(Vector3.up),
                    new Vector3(0.6f, 1.4f, 0.6f) * size, MC_MightPlay.A(Cobalt, 0.6f), 0.7f, i);
                yield return null;
            }
            if (MC_PFx.Alive(d)) MC_FxPlus.Streaks(c.Feet + Vector3.up * 0.2f, Azure, 6, 3f, 0.4f, 0.06f, -0.4f);
        }

        /// <summary>
        /// A standing flame at the launch point: every 0.5 s from 0.2 s on, each foe within 2.4 m
        /// takes half of dps, so dps is per second. Nothing here checks the caster, so it burns its
        /// full length even if he dies.
        /// </summary>
        private static IEnumerator Decoy(MC_AbilityCtx c, Vector3 at, float secs, float dps)
        {
            MC_FxPlus.Pillar(at, Azure, 0.9f, 5f, 0.5f);
            MC_Feel.Scar(at, 0.9f, MC_Element.Fire);
            float seed = Random.value * 9f;
            float t0 = Time.time;
            float nextTick = t0 + 0.2f;
            while (Time.time < t0 + secs)
            {
                float t = Time.time;
                // Ramps in over 0.15 s and out over the last 0.5 s.
                float fade = Mathf.Clamp01(Mathf.Min((t - t0) / 0.15f, (t0 + secs - t) / 0.5f));
                float flick = 3.2f + 0.4f * Mathf.Sin(t * 8f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Flame, at + Vector3.up * flick * 0.45f, Quaternion.identity,
                    new Vector3(1.1f, flick, 1.1f), MC_MightPlay.A(Cobalt, 0.8f), fade, seed);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Flame, at + Vector3.up * flick * 0.3f, Quaternion.identity,
                    new Vector3(0.55f, flick * 0.7f, 0.55f), MC_MightPlay.A(Hot, 0.75f), fade, seed + 1f);
                if (t >= nextTick)
                {
                    nextTick = t + 0.5f;
                    MC_FxPlus.Streaks(at + Vector3.up * 2f, Azure, 3, 2f, 0.6f, 0.05f, -0.8f);
                    foreach (DataHandler e in MC_AnimeKit.Foes(c, at, 2.4f))
                    {
                        MC_AnimeKit.Hurt(c, e, dps * 0.5f, Vector3.zero, 0f);
                        MC_FxRework.OnBurn(e, 1.5f);
                    }
                }
                yield return null;
            }
            MC_FxPlus.Streaks(at + Vector3.up, Smoke, 8, 2f, 1f, 0.12f, -0.4f);
        }

        // ---------------------------------------------------------------
        // Cremation Grasp: the execute. He closes, takes the face, lets it glow, and
        // detonates point-blank. A weakened enemy is cremated whole.
        // ---------------------------------------------------------------
        private static IEnumerator Grasp(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Reach is 2..10 m; the search looks 1.5 m farther, then drops a target whose flat
            // distance exceeds reach + 1.2 m, so a unit at the very edge of the search is not
            // grabbed from too far away.
            float reach = Mathf.Clamp(c.radius, 2f, 10f);
            DataHandler t;
            Vector3 dir = MC_MightPlay.Aim(c, reach + 1.5f, out t, true);
            if (t != null) { Vector3 r = t.mainRig.position - c.Pos; r.y = 0f; if (r.magnitude > reach + 1.2f) t = null; }
            Color col = Fire(d, 0.4f);
            MC_StayUpright.For(d, 1.4f);
            MC_MightPlay.Pose(d, "DabGrasp", 1.3f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.25f, 0.30f, 0.10f), 1f).At(Limb.HandL, GuardL, 0.5f),
                K(0.1f).At(Limb.HandR, new Vector3(0.10f, 0.42f, 0.85f), 1f).At(Limb.HandL, new Vector3(-0.20f, 0.20f, 0f), 1f).At(Limb.Torso, new Vector3(0f, -0.03f, 0.15f), 0.6f),
                K(0.80f).At(Limb.HandR, new Vector3(0.10f, 0.42f, 0.85f), 1f).At(Limb.HandL, new Vector3(-0.20f, 0.20f, 0f), 1f).At(Limb.Torso, new Vector3(0f, -0.03f, 0.15f), 0.6f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            // Close the gap
            Vector3 from = d.mainRig.position;
            // He closes to 1.1 m short of the target, or lunges 1.5 m at the air, never more than
            // reach, in three one-frame moves along the aim direction.
            float go = t != null ? Mathf.Max(0f, (t.mainRig.position - from).magnitude - 1.1f) : 1.5f;
            go = Mathf.Min(go, reach);
            for (int i = 1; i <= 3 && MC_PFx.Alive(d); i++)
            {
                Vector3 to = from + dir * go * i / 3f;
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, to - d.mainRig.position));
                MC_Fx3.FlameJet(Chest(d) - dir * 0.3f, -dir, 1.4f, 25f, col, 0.1f, 0.7f);
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            // No live target after the lunge ends the cast with a flare and no damage.
            if (!MC_PFx.Alive(t))
            {
                // took nobody: the flare in the air instead
                Vector3 air = MC_MightPlay.Hand(d, true, dir);
                MC_Fx3.FlameJet(air, dir, 1.6f, 40f, col, 0.2f, 0.8f);
                MC_SigFx.Pop(air + dir * 0.4f, Azure, 0.5f, Fam);
                yield break;
            }
            if (player) MC_CamShake.FovPunch(-9f, 0.7f);
            MC_Feel.Haze(d.mainRig.transform, Hot, 0.8f, 1.4f);
            // The grasp: he holds it, the palm goes from blue to white, smoke curling off his hand.
            float t0 = Time.time;
            int frame = 0;
            // The hold lasts 0.6 s and ends early if either dies; a target that died here still
            // gets the detonation at its body below, but never the execute.
            while (Time.time < t0 + 0.6f && MC_PFx.Alive(d) && MC_PFx.Alive(t))
            {
                float prog = (Time.time - t0) / 0.6f;
                Vector3 hand = MC_MightPlay.Hand(d, true, dir);
                Vector3 head = hand + dir * 0.35f * size;
                // Held: a short stun, renewed every frame while the face is in the hand.
                MC_TimedBuff.For(t)?.Set("mc_stun", 0f, 0f, 0f, 0.3f);
                // The body: it is pulled toward his hand as his grip closes
                if (t.allRigs != null && t.allRigs.AllRigs != null)
                {
                    Vector3 pull = (head - Chest(t));
                    // Each rig's velocity is eased 40% per frame toward ten times the gap between
                    // the point ahead of his palm and the target's chest, which drags the whole
                    // body toward his hand.
                    foreach (Rigidbody r in t.allRigs.AllRigs)
                        if (r != null) r.velocity = Vector3.Lerp(r.velocity, pull * 10f, 0.4f);
                }
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, hand, Quaternion.identity, Vector3.one * ((0.18f + 0.35f * prog) * size),
                    Hot, 1f, 21f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, hand, Quaternion.identity, Vector3.one * ((0.5f + 0.5f * prog) * size),
                    MC_MightPlay.A(Azure, 0.35f), 1f, 22f);
                // Every third frame: a crackle from hand to face and a burn tick on the held unit.
                if (frame % 3 == 0)
                {
                    Vector3 at = Chest(t) + Vector3.up * 0.35f;
                    MC_FxStyle.Lightning(hand, at + Random.insideUnitSphere * 0.4f, MC_MightPlay.A(Hot, 0.9f), 0.05f, Fam);
                    MC_FxPlus.Streaks(hand, Azure, 3, 3f, 0.3f, 0.05f, -0.5f);
                    MC_FxRework.OnBurn(t, 0.5f);
                }
                frame++;
                yield return null;
            }
            // The holder must be alive and the held body still present; the held unit itself may
            // already be dead.
            if (!MC_PFx.Alive(d) || t == null || t.mainRig == null) yield break;
            // Re-read the man at detonation, not arm's length: the hand might have come away.
            Vector3 at2 = Chest(t);

            // The execute: the enemy is still alive and under the limit (the same number the
            // panel offers), and then there is nothing left of it but smoke.
            bool exec = MC_PFx.Alive(t) && Hp(t) * 100f < Mathf.Clamp(c.duration, 0f, 90f);
            MC_Vfx.HitStop(0.1f);
            MC_SigFx.Blast(at2, 2.4f, col);
            MC_Fx3.Fireball(at2, 1.5f, Hot);
            MC_FxStyle.Impact(at2, col, 1.8f, dir, Fam);
            MC_HeroFx.ImpactFrame(at2, Hot, exec ? 1f : 0.7f);
            MC_Vfx.Flash(at2, Hot, 10f, 5f, 0.2f);
            if (player) MC_CamShake.Shake(0.35f, 0.25f);
            // The threshold is c.duration read as a percentage, clamped to 0..90: at the panel's
            // 25, a target at 20% health (20 < 25) is executed and one at 30% takes the normal
            // hit.
            if (exec)
            {
                // The execute hurts for current health plus 50 instead of a scaled hit, so
                // Phosphor plays no part in it.
                MC_AnimeKit.Hurt(c, t, t.health + 50f, dir * 30f, 6f);
                MC_FloatText.Show(t.mainRig.transform, "CREMATED", Hot);
                MC_FxPlus.Pillar(MC_PFx.Ground(at2), Azure, 1f, 6f, 0.7f);
                MC_Feel.Scar(MC_PFx.Ground(at2), 1.2f, MC_Element.Fire);
            }
            else Hit(c, t, c.amount, dir * 30f, 6f, 3f);
            // Bystanders within 2.2 m of the detonation take 35% and are pushed outward on the
            // flat.
            foreach (DataHandler e in MC_AnimeKit.Foes(c, at2, 2.2f))
                if (e != t) Hit(c, e, c.amount * 0.35f, Flat(e.mainRig.position - at2, dir) * 12f, 3f, 2f);
        }

        // ---------------------------------------------------------------
        // Thermal Nova: heat thrown out so hard it throws things back, and turns shots.
        // ---------------------------------------------------------------
        private static IEnumerator Nova(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Radius is c.radius clamped to 3..25 m.
            float r = Mathf.Clamp(c.radius, 3f, 25f);
            MC_AnimeKit.Root(c, 0.6f);
            MC_StayUpright.For(d, 0.9f);
            MC_MightPlay.Pose(d, "DabNova", 0.8f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(-0.12f, 0.26f, 0.22f), 1f).At(Limb.HandL, new Vector3(0.12f, 0.24f, 0.22f), 1f).At(Limb.Torso, new Vector3(0f, -0.04f, 0.10f), 0.6f),
                K(0.35f).At(Limb.HandR, new Vector3(-0.10f, 0.25f, 0.20f), 1f).At(Limb.HandL, new Vector3(0.10f, 0.23f, 0.20f), 1f).At(Limb.Torso, new Vector3(0f, -0.05f, 0.12f), 0.6f),
                K(0.50f).At(Limb.HandR, new Vector3(0.7f, 0.38f, 0f), 1f).At(Limb.HandL, new Vector3(-0.7f, 0.38f, 0f), 1f).At(Limb.Torso, new Vector3(0f, 0.06f, -0.12f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            float t0 = Time.time;
            // 0.28 s gather at the chest, matching the crossed-arms key at 0.35 of the 0.8 s pose;
            // the arms fling wide by 0.5 of it, 0.4 s in.
            while (Time.time < t0 + 0.28f && MC_PFx.Alive(d))
            {
                float prog = (Time.time - t0) / 0.28f;
                Vector3 at = Chest(d) + d.mainRig.transform.forward * 0.12f * size;
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * ((0.2f + 0.4f * prog) * size),
                    Hot, 1f, 31f);
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            Vector3 centre = Chest(d);
            Vector3 feet = c.Feet;
            Color col = Fire(d, 0.4f);
            MC_Vfx.Flash(centre, Hot, 12f, 6f, 0.25f);
            // The sphere of heat: a white core, a wall of cobalt fire at its edge
            MC_SigFx.Shape(MC_SigFx.Form.Ball, centre, Quaternion.identity, Vector3.one * 0.5f,
                Vector3.one * (r * 2f), 0.45f, MC_MightPlay.A(Azure, 0.3f));
            MC_SigFx.Shape(MC_SigFx.Form.Ball, centre, Quaternion.identity, Vector3.one * 0.3f,
                Vector3.one * (r * 1.2f), 0.3f, MC_MightPlay.A(Hot, 0.45f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, feet + Vector3.up * 0.15f, Quaternion.identity,
                Vector3.one * 0.5f, Vector3.one * (r * 2.1f), 0.45f, MC_MightPlay.A(Hot, 0.85f));
            MC_SigFx.Shape(MC_SigFx.Form.Ring, centre, Quaternion.Euler(90f, 0f, 0f), Vector3.one * 0.5f,
                Vector3.one * (r * 1.8f), 0.4f, MC_MightPlay.A(Azure, 0.7f));
            MC_FxStyle.Shockwave(feet, Azure, r, 0.45f, Fam);
            MC_FxStyle.Burst(centre, col, 1.6f, Fam);
            MC_Feel.Scar(feet, r * 0.35f, MC_Element.Fire);
            if (player)
            {
                MC_CamShake.Shake(0.35f, 0.3f);
                MC_CamShake.FovPunch(5f, 0.3f);
            }
            // The shockwave: it travels outward over a third of a second, so the hits and the
            // deflections both start at the centre rather than arriving all at once.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            GameObject self = d.unit != null ? d.unit.gameObject : null;
            int turned = 0;
            t0 = Time.time;
            int frame = 0;
            // The wave runs 0.35 s plus one frame so its last frame reaches the full radius.
            while (Time.time < t0 + 0.35f + Time.deltaTime)
            {
                // Reach starts at 15% of r and hits r after 0.85 × 0.35 ≈ 0.30 s; with r = 8 it
                // grows from 1.2 m.
                float reach = r * Mathf.Clamp01((Time.time - t0) / 0.35f + 0.15f);
                foreach (DataHandler e in MC_AnimeKit.Foes(c, centre, reach))
                {
                    // Each foe is hit once, when the front first passes over it.
                    if (!hit.Add(e)) continue;
                    Vector3 push = Flat(e.mainRig.position - centre, c.Forward);
                    Hit(c, e, c.amount, push * 18f, 5f, 3f);
                    MC_SigFx.Pop(Chest(e), Hot, 0.5f, Fam);
                }
                // Enemy shots in the sphere go back where they came from
                foreach (MC_Shot s in MC_SceneCache.AllShots())
                {
                    // Missing, dead and friendly shots are skipped; a shot counts as inside when
                    // its centre is within reach plus its own size.
                    if (s == null || !s.Alive || s.IsFriendly(d.team)) continue;
                    if ((s.position - centre).magnitude > reach + s.Size) continue;
                    Unit owner = s.Shooter;
                    Vector3 was = s.position;
                    // The shot heads back toward its shooter's main rig if that still exists,
                    // otherwise straight outward to a point 30 m beyond where it is.
                    Vector3 target = owner != null && owner.data != null && owner.data.mainRig != null
                        ? owner.data.mainRig.position : s.position + (s.position - centre).normalized * 30f;
                    s.Aim(target, s.ReturnSpeed(1.3f, 12f));
                    // The shot is handed to his team and his unit object as it turns.
                    s.SetOwner(d.team, self);
                    // Every turned shot counts toward the total shown at the end, but only the
                    // first 12 get a pop effect.
                    if (++turned > 12) continue;
                    MC_SigFx.Pop(was, Azure, 0.35f, Fam);
                }
                if (frame++ % 3 == 0) MC_FxPlus.Streaks(feet + Vector3.up * 0.5f + Random.insideUnitSphere * reach * 0.8f, Azure, 4, 5f, 0.4f, 0.06f, -0.5f);
                yield return null;
            }
            if (turned > 0) MC_FloatText.Show(d.mainRig.transform, "DEFLECTED x" + turned, Azure);
        }

        // ---------------------------------------------------------------
        // The Dance Continues: his ultimate.
        // ---------------------------------------------------------------
        private static IEnumerator Dance(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Radius is 6..40 m; the 1.5 s wind-up is followed by root and upright holds that last
            // a little beyond it.
            float r = Mathf.Clamp(c.radius, 6f, 40f);
            const float Wind = 1.5f;
            MC_AnimeKit.Root(c, Wind + 0.6f);
            MC_StayUpright.For(d, Wind + 0.8f);
            MC_MightPlay.Pose(d, "DabDance", Wind + 0.5f, new[]
            {
                K(0f).At(Limb.HandR, new Vector3(0.10f, 0.25f, 0.20f), 1f).At(Limb.HandL, new Vector3(-0.10f, 0.25f, 0.20f), 1f),
                K(0.25f).At(Limb.HandR, new Vector3(0.75f, 0.45f, -0.05f), 1f).At(Limb.HandL, new Vector3(-0.75f, 0.45f, -0.05f), 1f).At(Limb.Torso, new Vector3(0f, 0.08f, -0.18f), 0.7f),
                K(0.9f).At(Limb.HandR, new Vector3(0.78f, 0.50f, -0.08f), 1f).At(Limb.HandL, new Vector3(-0.78f, 0.50f, -0.08f), 1f).At(Limb.Torso, new Vector3(0f, 0.10f, -0.20f), 0.7f),
                K(1f).At(Limb.HandR, GuardR, 0.5f).At(Limb.HandL, GuardL, 0.5f)
            });
            MC_Banner.Show("THE DANCE CONTINUES", Hot);
            if (player)
            {
                // Slow motion and the zoom are for the possessing player only; bots cast it in
                // real time.
                MC_Vfx.SlowMo(0.55f, 1.1f);
                MC_CamShake.FovPunch(-8f, Wind);
            }
            // His body glows: his own fire pouring through him, before any of it is thrown.
            if (d.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(d.unit, Hot, Wind + 0.3f, 0.55f, 6f, 1f));
            MC_Feel.Haze(d.mainRig.transform, Hot, Wind + 0.5f, 3.5f);
            MC_FxPlus.Flames(d.mainRig.transform, Hot, Wind, 160f, 3f, 0.7f, 0.6f);
            // A ball of white-hot light grows at his chest
            float t0 = Time.time;
            int frame = 0;
            float seed = Random.value * 9f;
            while (Time.time < t0 + Wind && MC_PFx.Alive(d))
            {
                float t = Time.time;
                float prog = (t - t0) / Wind;
                Vector3 core = Chest(d) + d.mainRig.transform.forward * 0.12f * size;
                // The flicker speeds up from 10 to 40 rad/s across the wind-up.
                float flicker = 0.85f + 0.15f * Mathf.Sin(t * Mathf.Lerp(10f, 40f, prog));
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, core, Quaternion.identity, Vector3.one * ((0.25f + 0.9f * prog) * size * flicker),
                    Hot, 1f, seed);
                // Cracks of light reaching out from the core: they flick from point to point
                // as he charges, which is what the eye reads as a man gathering himself.
                float reach = (1.5f + 2.5f * prog) * size;
                MC_SigFx.ShapeNow(MC_SigFx.Form.Vortex, core, Quaternion.Euler(0f, Time.time * 420f, 0f),
                    new Vector3(reach, reach * 0.8f, reach), MC_MightPlay.A(Azure, 0.5f), Mathf.Clamp01(prog * 3f), seed + 1f);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, core, Quaternion.identity, Vector3.one * reach * 1.1f,
                    MC_MightPlay.A(Cobalt, 0.18f + 0.15f * prog), 1f, seed + 2f);
                if (frame % 3 == 0)
                {
                    // Every third frame a bolt goes to a random hand, foot or the head; a missing
                    // limb leaves a null slot, and drawing it just skips that frame's bolt.
                    Transform[] pts = { d.rightHand, d.leftHand, d.footRight != null ? d.footRight.transform : null,
                                        d.footLeft != null ? d.footLeft.transform : null, d.head };
                    Transform bolt = pts[Random.Range(0, pts.Length)];
                    if (bolt != null) MC_FxStyle.Lightning(core, bolt.position, MC_MightPlay.A(Hot, 0.95f), 0.04f, Fam);
                    MC_FxPlus.Streaks(c.Feet + Random.insideUnitSphere * reach, Azure, 3, 4f, 0.8f, 0.06f, -1.2f);
                }
                if (frame % 8 == 0)
                {
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, c.Feet + Vector3.up * 0.1f, Quaternion.identity,
                        Vector3.one * (r * 0.6f), Vector3.one * size, 0.3f, MC_MightPlay.A(Hot, 0.6f));
                }
                if (player && frame % 10 == 0) MC_CamShake.Shake(0.05f + 0.15f * prog, 0.15f);
                frame++;
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;
            Vector3 at = Chest(d);
            Vector3 ground = c.Feet;
            Color col = Fire(d, 0.5f);
            MC_Vfx.HitStop(0.12f);
            MC_Vfx.Flash(at, Hot, 30f, 12f, 0.5f);
            MC_HeroFx.ImpactFrame(at, Hot, 1f);
            MC_FxStyle.Dome(ground, r, Azure, 1.4f, Fam);
            MC_FxStyle.Shockwave(ground, Hot, r * 1.2f, 0.7f, Fam);
            MC_SigFx.Shape(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one,
                Vector3.one * (r * 1.6f), 0.6f, MC_MightPlay.A(Hot, 0.55f));
            MC_SigFx.Blast(at, r * 0.4f, col);
            MC_Feel.Scar(ground, r * 0.45f, MC_Element.Fire);
            if (player)
            {
                MC_CamShake.Shake(0.80f, 0.8f);
                MC_CamShake.FovPunch(10f, 0.5f);
            }
            // Mul is read once after the wind-up, so damage, burns and fire patches all use its
            // value at release.
            float boost = Mul(d);
            foreach (DataHandler e in MC_AnimeKit.Foes(c, at, r))
            {
                Vector3 flat = e.mainRig.position - at;
                float dist = flat.magnitude;
                // Damage falls linearly from full at the centre to half at the edge: with r = 16
                // and a foe 8 m away the falloff is 0.75, so 375 at the panel's 500 outside
                // Phosphor.
                float falloff = 1f - 0.5f * Mathf.Clamp01(dist / r);
                Vector3 push = Flat(e.mainRig.position - at, c.Forward);
                MC_AnimeKit.Hurt(c, e, c.amount * falloff * boost, push * 22f, 9f);
                // Every foe hit also burns for 4 s at 4% of amount, scaled by the same boost.
                MC_AnimeKit.Burn(c, e, c.amount * 0.04f * boost, 4f);
            }
            // The cost of the spell: a slice of his own health, fire burning his body
            // from inside, but never enough to kill him.
            float cost = Mathf.Min(d.maxHealth * 0.35f, d.health - 1f);
            if (cost > 0.5f) MC_PFx.Damage(d, cost, Vector3.zero, null);
            // One pillar per about 1.4 m of radius, clamped to 6..20: r = 16 gives round(11.2) =
            // 11.
            int pillars = Mathf.Clamp(Mathf.RoundToInt(r * 0.7f), 6, 20);
            for (int i = 0; i < pillars; i++)
            {
                Vector2 rr = Random.insideUnitCircle * r * 0.9f;
                Vector3 at2 = MC_PFx.Ground(ground + new Vector3(rr.x, 0f, rr.y));
                MC_FxPlus.Pillar(at2, i % 3 == 0 ? Hot : Azure, Random.Range(0.8f, 1.6f), Random.Range(7f, 13f), 1.1f);
                MC_Feel.Scar(at2, Random.Range(0.8f, 1.6f), MC_Element.Fire);
                // Every fourth pillar also leaves a burning patch for 6 s; these count toward
                // FireGround's limit of 24, so some may not appear when many patches are already
                // burning.
                if (i % 4 == 0) R.StartCoroutine(FireGround(c, at2, 2.2f, 6f, c.amount * 0.03f * boost));
                // Yields after every third pillar so the spawns spread over a few frames.
                if (i % 3 == 0) yield return null;
            }
            if (MC_PFx.Alive(d)) MC_FxPlus.Streaks(Chest(d), Smoke, 20, 5f, 1.5f, 0.15f, -0.3f);
        }

        // ---------------------------------------------------------------
        // Sustained: the core, the phosphor aura, the burning aftermath
        // ---------------------------------------------------------------
        internal static void Core(DataHandler d)
        {
            // Draws the chest core for one call, sized by Phosphor and by missing health; embers
            // and haze are rate-limited per unit through nextEmber and nextHaze, so calling this
            // often doesn't spawn them on every call.
            float size = Size(d);
            bool hot = InPhosphor(d);
            float hp = Hp(d);
            float flicker = 0.85f + 0.15f * Mathf.Sin(Time.time * (hot ? 14f : 6f));
            // layered is 1 at full health outside Phosphor and 1.6 inside it, plus up to 0.6 more
            // as health falls: half health without Phosphor gives 1.3.
            float layered = (hot ? 1.6f : 1f) + 0.6f * (1f - hp);
            Vector3 at = Chest(d) + d.mainRig.transform.forward * 0.13f * size;
            MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * (0.13f * size * layered * flicker),
                Hot, 1f, 11f);
            MC_SigFx.ShapeNow(MC_SigFx.Form.Ball, at, Quaternion.identity, Vector3.one * (0.30f * size * layered),
                MC_MightPlay.A(hot ? Azure : Cobalt, 0.4f), 1f, 12f);
            // Embers off the body now and then, denser while the core is white
            float now = Time.time;
            if (!nextEmber.TryGetValue(d, out float due) || now >= due)
            {
                // Embers every 0.08 s in Phosphor and every 0.25 s otherwise; a unit with no entry
                // yet spawns them at once.
                nextEmber[d] = now + (hot ? 0.08f : 0.25f);
                // Falls back to the main rig when there is no torso transform.
                Transform torso = d.torso != null ? d.torso : d.mainRig.transform;
                MC_FxPlus.Streaks(torso.position + Vector3.up * 0.25f * size + torso.right * (Random.value < 0.5f ? 1f : -1f) * 0.3f * size,
                    hot ? Hot : Azure, 2, 1.5f, 0.6f, 0.05f, -0.8f);
                Transform h = Random.value < 0.5f ? d.rightHand : d.leftHand;
                if (h != null && Random.value < 0.5f) MC_FxPlus.Glow(h.position, MC_MightPlay.A(Hot, 0.6f), 0.12f * size, 0.15f);
            }
            if (!nextHaze.TryGetValue(d, out float haze) || now >= haze)
            {
                // Haze lasts 1.1 s and is renewed every second, so one haze overlaps the next
                // slightly.
                nextHaze[d] = now + 1f;
                MC_Feel.Haze(d.mainRig.transform, Azure, 1.1f, 1.6f * size);
            }
        }

        /// <summary>
        /// Next ember and haze times per unit, read and written only by Core.
        /// </summary>
        private static Dictionary<DataHandler, float> nextEmber = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        private static Dictionary<DataHandler, float> nextHaze = MC_BattleReset.Track(new Dictionary<DataHandler, float>());

        /// <summary>A ring of heat round him: enemies close by take a little fire damage.</summary>
        internal static void Aura(DataHandler d)
        {
            // Each call deals a fixed 6 × Mul to every enemy within 2.6 × size of his main rig, so
            // the caller's call rate sets the damage rate; the 0.5 push points away from him.
            float size = Size(d);
            float r = 2.6f * size;
            float dps = 6f * Mul(d);
            foreach (DataHandler e in MC_PFx.Units())
            {
                // Dead units and anything on his own team are skipped; distance is compared
                // squared so no square root is taken.
                if (!MC_PFx.Alive(e) || e.team == d.team) continue;
                Vector3 rel = e.mainRig.position - d.mainRig.position;
                if (rel.sqrMagnitude >= r * r) continue;
                MC_PFx.Damage(e, dps, rel.normalized * 0.5f, d.unit);
                MC_FxRework.OnBurn(e, 0.8f);
            }
        }

        /// <summary>Whoever the cannon has melted takes more damage; he takes none mid-dash.</summary>
        private static bool Defence(DataHandler victim, ref float damage, Unit damager, int kind)
        {
            // Adjusts damage in place and returns false on every path. Melt multiplies first and
            // the dodge then zeroes, so a melted unit that is mid-dash still takes nothing; a 100
            // hit on a melted unit becomes 120.
            try
            {
                // Null victims and zero or negative damage are left as they came.
                if (victim == null || damage <= 0f) return false;
                if (melt.TryGetValue(victim, out float until) && Time.time < until) damage *= 1.2f;
                // Every hit mid-dash finds him already gone, so it whiffs.
                if (dodge.TryGetValue(victim, out float slip) && Time.time < slip) damage = 0f;
            }
            catch (System.Exception ex) { MC_PatchGuard.Fail("DabiPlay.Defence", ex); }
            // An exception is reported through MC_PatchGuard.Fail, and the damage keeps whatever
            // change was already applied before it.
            return false;
        }

        // ---------------------------------------------------------------
        // The panel on his body: what he has left and for how long.
        // ---------------------------------------------------------------
        private static MC_PossessHud.Tile[] Tiles(Unit u)
        {
            // Units that aren't Dabi get null rather than an empty array.
            if (u == null || u.data == null || !Is(u.unitBlueprint)) return null;
            List<MC_PossessHud.Tile> t = new List<MC_PossessHud.Tile>();
            MC_DabiBody body = u.GetComponent<MC_DabiBody>();
            // The jets tile appears only when the unit carries an MC_DabiBody component, and its
            // fill comes straight from it.
            if (body != null) t.Add(new MC_PossessHud.Tile { Name = "Blue jets", Key = "Space", Fill = body.JetFill, Colour = Azure });
            float len;
            // InPhosphor being true guarantees phosphor holds an entry for this unit, so the
            // lookup below finds it. With 4.3 s left of 12 the tile reads "5s" with fill 0.36; the
            // 0.1 floor keeps a zero length from dividing by zero.
            if (InPhosphor(u.data) && phosphorLen.TryGetValue(u.data, out len))
            {
                float left = phosphor[u.data] - Time.time;
                t.Add(new MC_PossessHud.Tile { Name = "Phosphor", Key = Mathf.CeilToInt(left) + "s",
                    Fill = Mathf.Clamp01(left / Mathf.Max(0.1f, len)), Colour = Hot });
            }
            return t.ToArray();
        }

        /// <summary>
        /// Creates one runner object that survives scene loads and registers Defence and Tiles with
        /// the shared hook lists; a failure is logged as a warning and leaves whatever was added
        /// before it in place.
        /// </summary>
        public static void Install(Harmony h)
        {
            try
            {
                GameObject host = new GameObject("MC_DabiPlayRunner");
                Object.DontDestroyOnLoad(host);
                host.AddComponent<MC_DabiPlayRunner>();
                MC_Hooks.Defences.Add(Defence);
                MC_PossessHud.Extras.Add(Tiles);
            }
            catch (System.Exception e) { Debug.LogWarning("UC++ : Dabi Playable hooks failed: " + e.Message); }
        }
    }
}
