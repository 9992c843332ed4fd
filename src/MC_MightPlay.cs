/*
 * Runs a possessable character's abilities as coroutines. Run rejects unusable contexts and
 * blueprints without the play flag, then matches the ability name to a coroutine started on the
 * shared kit runner. Most coroutines follow one pattern: play a keyframed pose, wait out a windup,
 * check the unit is still alive, re-aim, spawn air and gold effects, then hurt foes found near
 * sample points. The shared helpers turn a context into aim directions, chest and hand positions
 * and a size factor that scales most radii. The combo keeps each handler's step and last swing
 * time in two dictionaries between calls, and Install adds a Harmony prefix that stops possessed
 * playable units' weapons from auto-attacking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo  // UC++'s compiled classes live in GarneNo
{
    // All Might as a playable character: his abilities, run when the unit carries the play flag.
    public static class MC_MightPlay
    {
        /// <summary>
        /// Blueprint power key checked by Is; a unit counts as this character only when its raw
        /// value is exactly the string "1".
        /// </summary>
        public const string Flag = "play.might";
        /// <summary>
        /// These three names appear both in Entries and in Run's switch, so changing one string
        /// without the other stops that ability from dispatching.
        /// </summary>
        public const string NCombo = "One For All Combo";
        public const string NNebraska = "Nebraska Smash";
        public const string NBlows = "300 Mighty Blows";
        /// <summary>
        /// Category label passed to every entry in Entries.
        /// </summary>
        const string HA = "My Hero Academia";
        /// <summary>
        /// Effect family passed to every MC_FxStyle and MC_SigFx.Pop call, so all of this
        /// character's styled effects share one look.
        /// </summary>
        const MC_FxStyle.Family Fam = MC_FxStyle.Family.HeroAcademia;
        /// <summary>
        /// Gold is used for shouts, glows, lightning and impact frames; Air, below, is a slightly
        /// translucent white used for rings, cones and wind.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.84f, 0.28f);
        internal static readonly Color Air = new Color(0.92f, 0.96f, 1f, 0.8f);

        /// <summary>
        /// Three descriptors, each built from a name, the category, a nearest-foe aim mode, a
        /// description and label/value pairs such as "Damage", 45. Run also matches five more names
        /// that take no entry here.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            MC_AnimeKit.A(NCombo, HA, AbAim.Nearest,
                "Made for possession (left click): left jab, right jab, then a heavy hook with a sonic boom. " +
                "Even a miss fires a short burst of compressed air.",
                "Damage", 45f, "Reach (m)", 3.5f),
            MC_AnimeKit.A(NNebraska, HA, AbAim.Nearest,
                "Whips his arm round like a windmill: a tornado in front of him drags enemies in, then flings them away.",
                "Damage", 180f, "Pull radius (m)", 7f, "Pulls for (s)", 2f),
            MC_AnimeKit.A(NBlows, HA, AbAim.Nearest,
                "A rush of punches too fast to follow while he walks forward, then one last straight that blows everything in front away.",
                "Total damage", 420f, "Reach (m)", 3.5f, "Lasts (s)", 2.5f),
        };

        /// <summary>
        /// Every coroutine in this class, including nested charge effects and the landing pillar,
        /// is started through this runner.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// A null blueprint returns false before the store is read.
        /// </summary>
        public static bool Is(UnitBlueprint bp)
        {
            return bp != null && MC_UnitPowerStore.Raw(bp, Flag) == "1";
        }

        // Possessed units aim with the camera.
        internal static bool Player(MC_AbilityCtx c)
        {
            // Decides camera-based aiming in Aim, plus the extra pushes and camera shakes that
            // only a possessed unit gets.
            return c.unit != null && MC_PossessKeys.IsPossessed(c.unit);
        }

        /// <summary>
        /// Returns true as soon as a coroutine is started, not when it ends. Dry-run contexts,
        /// missing data or main rig and blueprints without the flag all return false, so each
        /// coroutine can rely on c.data and its mainRig at the moment it starts.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.dry || c.data == null || c.data.mainRig == null || !Is(c.bp))
                return false;
            // Names are matched exactly and case-sensitively; any name not listed falls to the
            // default and returns false.
            switch (a.Name)
            {
                case NCombo: R.StartCoroutine(Combo(c)); return true;
                case "Texas Smash": R.StartCoroutine(Texas(c)); return true;
                case "Detroit Smash": R.StartCoroutine(Detroit(c)); return true;
                case "New Hampshire Smash": R.StartCoroutine(Hampshire(c)); return true;
                case NNebraska: R.StartCoroutine(Nebraska(c)); return true;
                case "Carolina Smash": R.StartCoroutine(Carolina(c)); return true;
                case NBlows: R.StartCoroutine(Blows(c)); return true;
                case "United States of Smash": R.StartCoroutine(Smash(c)); return true;
                default: return false;
            }
        }

        // ---------------------------------------------------------------- shared helpers

        // Horizontal direction out of any vector; falls back to `fallback` when it has no horizontal part.
        internal static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            // v is a copy, so zeroing its y does not touch the caller's vector.
            v.y = 0f;
            // The 0.001 threshold is on the squared length, about 0.03 m of horizontal part; for
            // example (0, 5, 0) has none and yields the fallback.
            return v.sqrMagnitude > 0.001f ? v.normalized : fallback;
        }

        /// <summary>
        /// Two modes. A possessed unit picks, among foes within range of its position, the one
        /// whose direction from the camera makes the smallest angle with the camera's forward, but
        /// only under 14 degrees: with foes at 10 and 20 degrees the first is picked, and with none
        /// under 14 t stays null and the camera direction is used. Other units use their current
        /// target if alive, otherwise the nearest foe in range. t always leaves as the chosen
        /// handler or null.
        /// </summary>
        internal static Vector3 Aim(MC_AbilityCtx c, float range, out DataHandler t, bool flat = true)
        {
            t = null;
            if (Player(c))
            {
                Camera cam = MC_CombatHud.Cam();
                // Without a camera the unit's own position and forward stand in, so the angle test
                // still works.
                Vector3 eye = cam != null ? cam.transform.position : c.Pos;
                Vector3 look = cam != null ? cam.transform.forward : c.Forward;
                float best = 14f;
                List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, range);
                for (int i = 0; i < foes.Count; i++)
                {
                    // The angle is measured from the camera, not the unit, so the picked foe is
                    // the one nearest the view centre.
                    float ang = Vector3.Angle(look, foes[i].mainRig.position - eye);
                    if (ang < best) { best = ang; t = foes[i]; }
                }
                // Once a foe is picked the direction runs from the unit to it, not from the
                // camera.
                Vector3 d = t != null ? t.mainRig.position - c.Pos : look;
                // Flat mode drops pitch and falls back to the unit's forward when the direction is
                // straight up or down.
                if (flat) return Flat(d, c.Forward);
                d.Normalize();
                // Mostly horizontal, a bit of the camera's pitch: straight up looks wrong and straight down
                // puts the gust in the ground (caught in playtest).
                d.y = Mathf.Clamp(d.y, -0.35f, 0.45f);
                // The clamp works on y before renormalizing, so pitch is limited; for example (0,
                // 0.8, 0.6) becomes (0, 0.45, 0.6) and then (0, 0.6, 0.8).
                return d.normalized;
            }
            // An alive current target wins over a fresh nearest-foe search within range.
            t = MC_PFx.Alive(c.data.targetData) ? c.data.targetData : MC_AbilityKit.PickTarget(c, AbAim.Nearest, range);
            // With no target at all the unit simply faces its own forward.
            return t != null ? Flat(t.mainRig.position - c.Pos, c.Forward) : c.Forward;
        }

        // Chest-ish aim point for a handler (animated characters' mainRig sits at feet).
        internal static Vector3 Chest(DataHandler d)
        {
            // The lift scales with Size, so a unit of scale 2 aims 0.6 m above its mainRig.
            return d.mainRig.position + Vector3.up * 0.3f * Size(d);
        }

        internal static float Size(DataHandler d)
        {
            // Handlers without a unit count as size 1.
            if (d.unit == null) return 1f;
            // Scale is clamped to 0.6..3, so a unit scaled 5 counts as 3; most radii use the
            // square root, which caps their growth at about 1.73 times.
            return Mathf.Clamp(d.unit.transform.localScale.y, 0.6f, 3f);
        }

        internal static Vector3 Hand(DataHandler d, bool right, Vector3 dir)
        {
            Transform hand = right ? d.rightHand : d.leftHand;
            // Without a hand transform the point sits 0.6 m along dir from the chest.
            return hand != null ? hand.position : Chest(d) + dir * 0.6f;
        }

        /// <summary>
        /// Returns the same colour with only its alpha replaced.
        /// </summary>
        internal static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        internal static void Push(DataHandler d, Vector3 v)
        {
            // Nothing happens for a dead handler or one whose rig list is missing.
            if (!MC_PFx.Alive(d) || d.allRigs == null || d.allRigs.AllRigs == null) return;
            // VelocityChange ignores mass, so every rigidbody gets the same velocity change and
            // the ragdoll moves as one piece instead of pulling apart.
            foreach (Rigidbody rb in d.allRigs.AllRigs)
                if (rb != null) rb.AddForce(v, ForceMode.VelocityChange);
        }

        // Name-drop text over the unit's head.
        static void Shout(DataHandler d, string text)
        {
            MC_FloatText.Show(d.mainRig.transform, text, Gold);
        }

        // Lightning across a radius — the air cracking around a charging punch.
        internal static void Crackle(Vector3 at, float size, int n, float width)
        {
            // Each bolt runs from a random point inside 0.4 of size to a random point on the full
            // size sphere; about one bolt in five gets a random hue at 0.55 saturation, the rest
            // are gold.
            for (int i = 0; i < n; i++)
            {
                Vector3 from = at + UnityEngine.Random.insideUnitSphere * (size * 0.4f);
                Vector3 to = at + UnityEngine.Random.onUnitSphere * size;
                Color c = UnityEngine.Random.value < 0.2f
                    ? Color.HSVToRGB(UnityEngine.Random.value, 0.55f, 1f) : Gold;
                MC_FxStyle.Lightning(from, to, c, width, Fam);
            }
        }

        static void Dust(Vector3 at, int n, float spread)
        {
            // The burst sits 0.15 m above the ground under at; spread is passed twice, once added
            // to 4 and once as the last argument.
            MC_Vfx.Burst(MC_PFx.Ground(at) + Vector3.up * 0.15f, MC_Crush2.Dust, n, 4f + spread, 0.8f, 1.0f, 0.05f, spread);
        }

        // Flat ring with its normal along `dir`, so a travelling wave is a wall of air and not a floor disc.
        // Zero dir = point burst (up).
        internal static void Boom(Vector3 at, Vector3 dir, float r, float life, Vector3 vel = default(Vector3), float delay = 0f)
        {
            // A near-zero dir would give FromToRotation no target, so it falls back to up and the
            // ring lies flat as a point burst.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up);
            // The ring grows from 0.3 of r to r over its life; vel and delay are passed straight
            // through.
            MC_SigFx.Shape(MC_SigFx.Form.Ring, at, rot, Vector3.one * r * 0.3f, Vector3.one * r, life, Air, vel, 0f, delay);
        }

        // Swirling point that grows at the fist during a charge — "it is going to hit, stay out".
        static IEnumerator ChargePoint(DataHandler d, bool right, float seconds, float size)
        {
            // Runs until seconds have passed or the handler dies, one tick every 0.045 s, so a
            // 0.14 s windup gives about four ticks.
            float t0 = UnityEngine.Time.time;
            int i = 0;
            while (UnityEngine.Time.time < t0 + seconds && MC_PFx.Alive(d))
            {
                // t goes from 0 to 1 over the charge: glow alpha rises from 0.45 to 0.9 and glow
                // size from 0.4 to 1.5 times size.
                float t = (UnityEngine.Time.time - t0) / seconds;
                Vector3 dir = d.mainRig.transform.forward;
                Vector3 h = Hand(d, right, dir);
                // The hand position is read on every tick, so the glow follows the fist as the
                // pose moves it.
                MC_FxPlus.Glow(h, A(Gold, 0.45f + 0.45f * t), (0.4f + 1.1f * t) * size, 0.08f, i % 3 == 0);
                // Every other tick a randomly tilted ring shrinks from 1.6 times size to almost
                // nothing, so the air looks drawn into the fist.
                if (i % 2 == 0)
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, h, Quaternion.FromToRotation(Vector3.up, UnityEngine.Random.onUnitSphere),
                        Vector3.one * 1.6f * size, Vector3.one * 0.08f, 0.2f, A(Air, 0.7f));
                // Lightning only on every third tick, so the charge crackles rather than flickers
                // on every frame.
                if (i % 3 == 0) Crackle(h, 0.5f * size, 1, 0.035f);
                i++;
                yield return new WaitForSeconds(0.045f);
            }
        }


        // Pose keys: {t, limb, offset, strength}, `t` as a fraction of the pose's length.

        internal static MC_Pose.Key K(float t) { return new MC_Pose.Key { t = t }; }

        internal static void Pose(DataHandler d, string name, float seconds, params MC_Pose.Key[] keys)
        {
            // The config value is a percentage: 150 gives 1.5 and a MaxAccel of 360; values clamp
            // to 0.2..3, and a missing setting leaves 1.
            float k = MC_FrameCfg.AbilityPoseStrength != null
                ? Mathf.Clamp(MC_FrameCfg.AbilityPoseStrength.Value / 100f, 0.2f, 3f) : 1f;
            // Every pose here shares the same blend times and spring settings; only the name, keys
            // and acceleration cap differ.
            MC_Pose.Def d_ = new MC_Pose.Def { Name = "Mp" + name, Keys = keys,
                BlendIn = 0.05f, BlendOut = 0.15f, Stiffness = 300f, Damping = 24f, MaxAccel = 240f * k };
            // seconds is the pose length, and every key time is a fraction of it.
            MC_Pose.Play(d, d_, seconds, 0.95f);
        }

        // ---------------------------------------------------------------- One For All Combo

        static IEnumerator Combo(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float now = UnityEngine.Time.time;
            bool had = lastSwing.TryGetValue(d, out float last);
            // Non-possessed units drop any call within 0.75 s of their last swing; possessed units
            // are never throttled, so clicks always register.
            if (!player && had && now < last + 0.75f) yield break;
            // The ternary below reads prev only after TryGetValue has filled it.
            int prev;
            // The step advances only when the last swing was within 1.1 s, otherwise it resets to
            // 0: swings at 0, 0.5 and 1.0 s give steps 0, 1, 2 (left jab, right jab, hook), and a
            // pause of 1.2 s starts again at the left jab.
            int s = had && now < last + 1.1f && step.TryGetValue(d, out prev) ? prev + 1 : 0;
            // Both dictionaries are written before the windup wait, so a second click during the
            // windup already sees this swing.
            step[d] = s;
            lastSwing[d] = now;
            int kind = s % 3;
            bool heavy = kind == 2;
            // kind 0 uses the left arm; kinds 1 and 2 use the right.
            bool right = kind != 0;                                      // L, R, then a right hook
            float windup = heavy ? 0.14f : 0.06f;
            float total = windup + (heavy ? 0.32f : 0.2f);
            // at is the windup as a fraction of the pose: 0.06 of 0.26 is about 0.23 for a jab and
            // 0.14 of 0.46 about 0.30 for the hook, so the strike key starts exactly when the
            // windup wait ends.
            float at = windup / total;
            // sign mirrors every sideways offset, so left and right punches are the same motion
            // reflected.
            float sign = right ? 1f : -1f;
            var strike = right ? MC_Pose.Limb.RightArm : MC_Pose.Limb.LeftArm;
            var brace = right ? MC_Pose.Limb.LeftArm : MC_Pose.Limb.RightArm;

            // windup: arm back and up; hooks wind the whole chest into it
            Vector3 pull = heavy ? new Vector3(0.38f * sign, 0.2f, -0.3f) : new Vector3(0.22f * sign, 0.1f, 0.05f);
            // The extended fist position; heavy hooks end a little higher and less far to the side
            // than jabs.
            Vector3 through = heavy ? new Vector3(0.05f * sign, 0.28f, 0.95f) : new Vector3(0.06f * sign, 0.22f, 0.9f);
            // Four keys: the arm is held pulled back until the windup fraction, reaches through a
            // quarter of the way into the rest, then settles 40% of the way toward the guard while
            // the other arm keeps guarding.
            Pose(d, heavy ? "Hook" : "Jab", total,
                K(0f).At(strike, pull).At(brace, right ? GuardL : GuardR, 0.7f).At(MC_Pose.Limb.Torso, new Vector3(0f, 0f, heavy ? -0.06f : 0f), 0.5f),
                K(at).At(strike, pull).At(brace, right ? GuardL : GuardR, 0.7f),
                K(at + (1f - at) * 0.25f).At(strike, through).At(brace, new Vector3(-0.2f * sign, 0.05f, 0.1f), 0.7f).At(MC_Pose.Limb.Torso, new Vector3(0f, 0f, heavy ? 0.18f : 0.08f), 0.6f),
                K(1f).At(strike, Vector3.Lerp(through, right ? GuardR : GuardL, 0.4f), 1f).At(brace, right ? GuardL : GuardR, 0.6f));

            // Only the hook gets the body flare and a charge glow lasting exactly its windup.
            if (heavy)
            {
                MC_MightBody.Flare(d, 0.5f);
                R.StartCoroutine(ChargePoint(d, right, windup, 0.6f));
            }
            yield return new WaitForSeconds(windup);
            // The unit can die during any wait, so every wait in this class is followed by an
            // alive check.
            if (!MC_PFx.Alive(d)) yield break;

            // Aiming happens after the windup, so the punch follows a target that moved during it.
            Vector3 forward = Aim(c, 8f, out DataHandler sight, true);
            float sz = Size(d);
            // reach = radius clamped to 2..8, times 1.5 for the hook, times the square root of
            // size; radius 3 at size 1 gives 3 for a jab and 4.5 for the hook.
            float reach = Mathf.Clamp(c.radius, 2f, 8f) * (heavy ? 1.5f : 1f) * Mathf.Sqrt(sz);
            // A possessed unit steps into the punch; other units stay where their own movement
            // puts them.
            if (player) Push(d, forward * (heavy ? 2.5f : 1.2f));

            Vector3 fist = Hand(d, right, forward);
            // Each foe is hurt at most once even though the three probe spheres overlap.
            var caught = new HashSet<DataHandler>();
            // Starts midway along the reach and ends at the last foe hit, where the hook's impact
            // effects are placed.
            Vector3 hity = fist + forward * reach * 0.5f;
            for (int i = 1; i <= 3; i++)
            {
                // Probes sit at a third, two thirds and the full reach from the chest, with radii
                // 1.15, 1.4 and 1.65 (times 1.3 for the hook), so the far end of the punch catches
                // the widest area.
                Vector3 at2 = Chest(d) + forward * reach * (i / 3f);     // generous: catch it along the way
                foreach (DataHandler f in MC_AnimeKit.Foes(c, at2, (0.9f + 0.25f * i) * (heavy ? 1.3f : 1f)))
                    if (caught.Add(f))
                    {
                        hity = f.mainRig.position;
                        // The hook deals 2.4 times the amount and knocks back at 14 instead of 5.
                        MC_AnimeKit.Hurt(c, f, c.amount * (heavy ? 2.4f : 1f), forward * (heavy ? 14f : 5f), heavy ? 4f : 1f);
                    }
            }
            // Wind, boom and punch effects fire whether or not anything was caught, so a miss
            // still shows the burst of air.
            MC_SigFx.Wind(fist, forward, reach, heavy ? 45f : 25f, Air, heavy ? 1.6f : 0.5f);
            Boom(fist + forward * 0.4f, forward, (heavy ? 1.7f : 0.7f) * sz, 0.25f);
            MC_Fx3.Punch(fist, forward, Gold, heavy ? 1.2f : 0.5f);
            if (heavy)
            {
                Boom(fist + forward * 1.2f, forward, 2.4f * sz, 0.35f, forward * reach * 2f, 0.05f);
                Crackle(fist, 1.1f * sz, 4, 0.06f);
                MC_FxPlus.Streaks(fist, Air, 14, 12f, 0.3f, 0.07f, 0.1f);
            }
            // Hit stop and shake only on contact; a hook that hits nothing still gives a possessed
            // player a smaller shake through the else branch.
            if (caught.Count > 0)
            {
                MC_Vfx.HitStop(heavy ? 0.08f : 0.025f);
                if (player || heavy) MC_CamShake.Shake(heavy ? 0.25f : 0.06f, heavy ? 0.25f : 0.1f);
                if (heavy) { MC_HeroFx.ImpactFrame(hity, Gold, 0.7f); MC_FxStyle.Impact(hity, Gold, 1.2f, forward, Fam); }
            }
            else if (heavy && player) MC_CamShake.Shake(0.08f, 0.12f);
        }

        // ---------------------------------------------------------------- Texas Smash

        static IEnumerator Texas(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            // The release lands at 0.3 / 0.75 = 0.4 of the pose, which is when the charge wait
            // ends.
            const float charge = 0.3f, total = 0.75f;
            float execute = charge / total;
            // Root is called for the charge plus 0.12 s, which also covers the snap forward.
            MC_AnimeKit.Root(c, charge + 0.12f);
            // The pulled-back pose is held to the release fraction, the right arm snaps fully
            // forward by 0.52 of the pose, about 0.39 s, and then relaxes toward a guard.
            Pose(d, "Texas", total,
                K(0f).At(MC_Pose.Limb.RightArm, new Vector3(0.32f, 0.2f, -0.45f), 1f)
                     .At(MC_Pose.Limb.LeftArm, new Vector3(-0.15f, 0.25f, 0.5f), 0.8f)
                     .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.04f, -0.08f), 0.6f)
                     .At(MC_Pose.Limb.RightHand, new Vector3(0.12f, 0f, -0.18f), 0.6f)
                     .At(MC_Pose.Limb.LeftHand, new Vector3(-0.12f, 0f, 0.2f), 0.6f),
                K(execute).At(MC_Pose.Limb.RightArm, new Vector3(0.34f, 0.22f, -0.5f), 1f)
                     .At(MC_Pose.Limb.LeftArm, new Vector3(-0.15f, 0.25f, 0.5f), 0.8f)
                     .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.05f, -0.1f), 0.6f)
                     .At(MC_Pose.Limb.RightHand, new Vector3(0.12f, 0f, -0.18f), 0.6f)
                     .At(MC_Pose.Limb.LeftHand, new Vector3(-0.12f, 0f, 0.2f), 0.6f),
                K(execute + 0.12f).At(MC_Pose.Limb.RightArm, new Vector3(0.05f, 0.26f, 1f), 1f)
                     .At(MC_Pose.Limb.LeftArm, new Vector3(-0.28f, 0.1f, -0.15f), 0.8f)
                     .At(MC_Pose.Limb.Torso, new Vector3(0f, 0f, 0.2f), 0.7f)
                     .At(MC_Pose.Limb.RightHand, new Vector3(0.12f, 0f, -0.18f), 0.6f)
                     .At(MC_Pose.Limb.LeftHand, new Vector3(-0.12f, 0f, 0.2f), 0.6f),
                K(1f).At(MC_Pose.Limb.RightArm, new Vector3(0.08f, 0.24f, 0.9f), 0.7f)
                     .At(MC_Pose.Limb.LeftArm, GuardL, 0.5f));
            Shout(d, "TEXAS SMASH!");
            MC_MightBody.Flare(d, 0.6f);
            // The charge glow lasts exactly as long as the wait below.
            R.StartCoroutine(ChargePoint(d, true, charge, 0.9f));
            yield return new WaitForSeconds(charge);
            if (!MC_PFx.Alive(d)) yield break;

            // Reach clamps to 8..40 m, far longer than the melee abilities.
            float reach = Mathf.Clamp(c.radius, 8f, 40f);
            // Aim is not flattened here, so a possessed player can tilt the blast up or down; the
            // search reaches 5 m past the blast.
            Vector3 dir = Aim(c, reach + 5f, out DataHandler tip, false);
            float sz = Size(d);
            // Width of the blast at the fist, growing with the unit's size.
            float width = 2.2f * Mathf.Sqrt(sz);
            // The cone and rings start at the right hand, or at the chest fallback when there is
            // no hand.
            Vector3 nozzle = Hand(d, true, dir);
            // along points the cone and helix down the aim; side turns ring normals onto the aim
            // so the rings stand across the column.
            Quaternion along = Quaternion.LookRotation(dir);
            Quaternion side = Quaternion.FromToRotation(Vector3.up, dir);

            // a cone of compressed air: narrow at the hand, opening toward the far end
            MC_SigFx.Shape(MC_SigFx.Form.Cone, nozzle, along,
                new Vector3(width * 0.5f, width * 0.5f, reach * 0.2f), new Vector3(width * 2f, width * 2f, reach),
                0.45f, A(Air, 0.75f));
            // the blast going: a train of rings travelling along the aim, each growing as it goes
            // (perpendicular to the aim, so the column is a wave of air, not a floor disc)
            for (int i = 0; i < 6; i++)
                MC_SigFx.Shape(MC_SigFx.Form.Ring, nozzle + dir * 0.5f * i, side,
                    Vector3.one * width * 0.5f, Vector3.one * width * 1.7f, 0.5f, Air, dir * reach * 1.6f, 0f, i * 0.05f);
            // A slower helix, lasting 1.3 s, lingers after the faster cone and rings.
            MC_SigFx.Shape(MC_SigFx.Form.Helix, nozzle, along,
                new Vector3(width * 0.8f, width * 0.8f, reach * 0.3f), new Vector3(width * 1.2f, width * 1.2f, reach),
                1.3f, A(Air, 0.55f));
            Boom(nozzle + dir * 0.6f, dir, 2.2f * width, 0.3f);
            MC_FxPlus.Glow(nozzle, new Color(1, 1, 1, 0.85f), 2.6f * sz, 0.18f, true);
            Crackle(nozzle, 1f, 3, 0.05f);
            MC_CamShake.Shake(0.3f, 0.3f);
            MC_CamShake.FovPunch(-6f, 0.3f);

            // step along the column, hitting foes and clearing enemy shots as it passes
            var hits = new HashSet<DataHandler>();
            // The unit's own object goes to EnemyShots, which receives it as the shooter to leave
            // out.
            GameObject self = d.unit != null ? d.unit.gameObject : null;
            // Samples are at most 1.5 m apart: reach 8 gives 6 steps of about 1.33 m, reach 40
            // gives 27.
            int steps = Mathf.CeilToInt(reach / 1.5f);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 to = nozzle + dir * (reach * i / steps);
                // Each sample hurts foes within the blast width, and the hits set makes sure each
                // foe takes the blast once.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, to, width))
                    if (hits.Add(f))
                    {
                        // Full on the aimed target, three quarters on the rest.
                        MC_AnimeKit.Hurt(c, f, c.amount * (f == tip ? 1f : 0.75f), dir * 18f, 3f);
                    }
                // Shots are searched one metre wider than foes, and each one found gets a pop and
                // is destroyed.
                foreach (ProjectileHit shot in MC_PQ2.EnemyShots(to, width + 1f, self))
                {
                    // Allied/neutral fire is left alone: eating an ally's arrow reads as a bug.
                    MC_SigFx.Pop(shot.transform.position, Air, 0.6f, Fam);
                    UnityEngine.Object.Destroy(shot.gameObject);
                }
                // Dust only where the sample is within 1.5 m of the ground, and only on even
                // steps.
                if (to.y - MC_PFx.Ground(to).y < 1.5f && i % 2 == 0) Dust(to, 5, width * 0.4f);
                // The sweep yields after every third sample, so a 27-step blast reaches its far
                // end over 9 frames instead of in a single frame.
                if (i % 3 == 0) yield return null;
            }
            // One hit stop for the whole blast, however many foes it struck.
            if (hits.Count > 0) MC_Vfx.HitStop(0.06f);
        }

        // ---------------------------------------------------------------- Detroit Smash

        static IEnumerator Detroit(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            // Aim is taken once, before the jump; the slam lands along this direction even if the
            // target moves.
            Vector3 dir = Aim(c, 15f, out DataHandler tgt, true);
            float size = Size(d);
            // Radius clamps to 3..12 and grows with the square root of size.
            float radius = Mathf.Clamp(c.radius, 3f, 12f) * Mathf.Sqrt(size);
            // Arms are held overhead until 0.42 of the pose and slammed down by 0.55.
            Pose(d, "Detroit", 0.95f,
                K(0f).At(MC_Pose.Limb.RightArm, new Vector3(0.15f, 0.9f, 0.1f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.15f, 0.9f, 0.1f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, 0.05f, -0.1f), 0.6f),
                K(0.42f).At(MC_Pose.Limb.RightArm, new Vector3(0.12f, 0.95f, 0.05f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.12f, 0.95f, 0.05f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, 0.06f, -0.12f), 0.6f),
                K(0.55f).At(MC_Pose.Limb.RightArm, new Vector3(0.12f, -0.3f, 0.75f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.12f, -0.3f, 0.75f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.15f, 0.25f), 0.8f),
                K(1f).At(MC_Pose.Limb.RightArm, new Vector3(0.12f, -0.2f, 0.6f), 0.6f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.12f, -0.2f, 0.6f), 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.1f, 0.15f), 0.5f));
            Shout(d, "DETROIT SMASH!");
            MC_MightBody.Flare(d, 1f);
            // fast launch without stealing their control: a bare force burst, not an aim-drag sled
            Push(d, dir * 4.5f + Vector3.up * 5.5f);
            // Dust at the feet marks the takeoff.
            Dust(c.Feet, 8, 0.6f);
            // a gold glow and crackle above him as he goes up
            float t0 = UnityEngine.Time.time;
            // For 0.4 s, while he rises, a glow and crackle follow a point 0.9 m (times size)
            // above his chest.
            while (UnityEngine.Time.time < t0 + 0.4f && MC_PFx.Alive(d))
            {
                Vector3 waist = Chest(d) + Vector3.up * 0.9f * size;
                MC_FxPlus.Glow(waist, A(Gold, 0.7f), 1.4f * size, 0.08f, true);
                Crackle(waist, 0.8f * size, 1, 0.045f);
                yield return new WaitForSeconds(0.05f);
            }
            // A downward velocity change ends the rise and drives him into the ground.
            Push(d, Vector3.down * 8f);
            t0 = UnityEngine.Time.time;
            while (UnityEngine.Time.time < t0 + 0.35f && MC_PFx.Alive(d) && !d.isGrounded) yield return null;
            // The wait above ends on landing or after 0.35 s, whichever comes first, so a unit
            // that never lands still strikes.
            if (!MC_PFx.Alive(d)) yield break;

            // The impact point is 1.4 m times size ahead of where he is after the fall, dropped to
            // the ground.
            Vector3 g = MC_PFx.Ground(c.Pos + dir * 1.4f * size);
            // Two counter-spinning domes rise from the ground: a wide one of air and a narrower,
            // taller gold one.
            MC_SigFx.Shape(MC_SigFx.Form.Ball, g, Quaternion.identity, new Vector3(radius * 0.3f, 2f, radius * 0.3f),
                new Vector3(radius * 0.7f, 13f * size, radius * 0.7f), 0.9f, A(Air, 0.8f), default, 260f);
            // The gold dome spins at -320 against the air dome's 260, so the two turn opposite
            // ways.
            MC_SigFx.Shape(MC_SigFx.Form.Ball, g, Quaternion.identity, new Vector3(radius * 0.15f, 3f, radius * 0.15f),
                new Vector3(radius * 0.35f, 16f * size, radius * 0.35f), 0.7f, A(Gold, 0.7f), default, -320f);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, g + Vector3.up * 0.15f, Quaternion.identity,
                Vector3.one * 0.8f, Vector3.one * radius * 2.2f, 0.6f, Air);          // wave along the ground
            MC_SigFx.Shape(MC_SigFx.Form.Ring, g + Vector3.up * 0.4f, Quaternion.identity,
                Vector3.one * 0.5f, Vector3.one * (radius) * 1.6f, 0.55f, A(Gold, 0.8f), default, 0f, 0.08f);
            MC_FxStyle.Shockwave(g, Air, radius * 1.2f, 0.5f, Fam);
            MC_FxStyle.Crack(g, radius * 0.8f, Gold, 2.5f, Fam);
            MC_HeroFx.Crater(g, radius * 0.6f, Gold);
            MC_Feel.RaiseDebris(g, 1.2f * size, 1.2f, 18);
            MC_FxRework.Vortex(g, Air, radius, 0.9f);
            Dust(g, 24, radius * 0.5f);
            MC_Vfx.Flash(g + Vector3.up, Gold, 12f, 5f, 0.25f);
            Crackle(g + Vector3.up * 0.5f, radius * 0.5f, 5, 0.07f);
            MC_CamShake.Shake(0.5f, 0.45f);
            MC_HeroFx.ImpactFrame(g + Vector3.up, Gold, player ? 1f : 0.6f);

            int n = 0;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, g, radius))
            {
                // Damage falls off to half at the edge: k = 1 - 0.5 * distance / radius, clamped;
                // with radius 6, a foe 3 m out takes 0.75 of the amount.
                float k = 1f - Mathf.Clamp01((f.mainRig.position - g).magnitude / radius) * 0.5f;
                // Foes are thrown horizontally away from the impact; one standing exactly on it is
                // thrown along the aim.
                Vector3 away = Flat(f.mainRig.position - g, dir);
                MC_AnimeKit.Hurt(c, f, c.amount * k, away * 6f, 14f);
                n++;
            }
            if (n > 0) MC_Vfx.HitStop(0.08f);
        }

        // ---------------------------------------------------------------- Hampshire Smash

        static IEnumerator Hampshire(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            float size = Size(d);
            // Dash length clamps to 6..30 m.
            float dist = Mathf.Clamp(c.radius, 6f, 30f);
            // This first direction only sets up the pose; it is replaced after the short wait.
            Vector3 dir = Aim(c, dist + 5f, out DataHandler snap, true);
            Pose(d, "Hampshire", 0.75f,
                K(0f).At(MC_Pose.Limb.RightArm, new Vector3(0.12f, 0.1f, 0.25f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.12f, 0.1f, 0.25f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.1f, 0.2f), 0.7f)
                    .At(MC_Pose.Limb.RightHand, new Vector3(0.05f, 0.25f, -0.1f), 0.6f)
                    .At(MC_Pose.Limb.LeftHand, new Vector3(-0.05f, 0.25f, -0.1f), 0.6f),
                K(0.8f).At(MC_Pose.Limb.RightArm, new Vector3(0.10f, 0.15f, 0.7f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.10f, 0.15f, 0.7f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.05f, 0.25f), 0.7f),
                K(1f).At(MC_Pose.Limb.RightArm, GuardR, 0.6f).At(MC_Pose.Limb.LeftArm, GuardL, 0.6f));
            Shout(d, "NEW HAMPSHIRE SMASH!");
            MC_MightBody.Flare(d, 0.8f);
            yield return new WaitForSeconds(0.1f);
            if (!MC_PFx.Alive(d)) yield break;

            // re-aim at the moment he commits: he turns to face where he's going
            dir = Aim(c, dist + 5f, out snap, true);
            // The burst sits behind the chest, opposite the dash, as if the air is expelled
            // backward.
            Vector3 nozzle = Chest(d) - dir * 0.6f * size;
            // Wind points backward, against the dash.
            MC_SigFx.Wind(nozzle, -dir, 5f, 50f, Air, 1.2f);                      // pull the air in before the burst
            Boom(nozzle, -dir, 2.4f * size, 0.35f);
            MC_FxStyle.Burst(nozzle, Air, 1.2f * size, Fam);
            MC_CamShake.Shake(0.2f, 0.2f);

            // Keeps him upright for 0.7 s, long enough to cover the 16-frame dash.
            MC_StayUpright.For(d, 0.7f);
            // The dash takes 16 frames of dist/16 each: a 16 m dash moves 1 m per frame.
            int steps = 16;
            Vector3 stepV = dir * dist / steps;
            Vector3 crash = Vector3.zero;
            bool crashed = false;
            // Only the map layer can stop the dash.
            int mapMask = LayerMask.GetMask("Map");
            for (int i = 0; i < steps && MC_PFx.Alive(d); i++)
            {
                Vector3 stern = Chest(d);
                // The ray looks one step plus a body margin ahead, so the dash stops before the
                // move would carry him into the terrain.
                if (Physics.Raycast(stern, dir, stepV.magnitude + 0.8f * size, mapMask))
                {
                    crash = stern + dir * 0.8f * size; crashed = true; break;
                }
                // Foes are searched just ahead of the chest; finding any ends the dash there.
                var foes = MC_AnimeKit.Foes(c, stern + dir * 0.9f * size, 1.6f * size);
                // The first foe in the returned list becomes the crash point.
                if (foes.Count > 0) { crash = foes[0].mainRig.position; crashed = true; break; }
                // Each frame moves the unit by the offset SafeOffset returns for one step from
                // c.Pos.
                MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(c.Pos, stepV));
                if (i % 2 == 0)
                {
                    // a boom at his back: cone, ring and an afterimage
                    MC_SigFx.Shape(MC_SigFx.Form.Cone, stern - dir * 0.4f, Quaternion.LookRotation(-dir),
                        new Vector3(0.6f, 0.6f, 0.6f) * size, new Vector3(2.2f, 2.2f, 2.6f) * size, 0.3f, A(Air, 0.6f));
                    Boom(stern - dir * 0.8f, dir, 1.6f * size, 0.3f);
                    if (d.unit != null)
                        MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(1f, 0.9f, 0.6f, 0.3f), 0.22f);
                }
                Crackle(stern, 0.7f * size, 1, 0.04f);
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;

            // A dash that meets nothing keeps its momentum as a push and ends with a boom and no
            // damage.
            if (!crashed)
            {
                Push(d, dir * 4f);
                Boom(Chest(d) + dir, dir, 2f * size, 0.3f);
                yield break;
            }
            // A small recoil back from the crash.
            Push(d, -dir * 2f);
            // The crash radius is fixed at 3.5 m times the square root of size, independent of
            // c.radius.
            float radius = 3.5f * Mathf.Sqrt(size);
            MC_SigFx.Shape(MC_SigFx.Form.Ball, crash, UnityEngine.Random.rotation, Vector3.one * 0.6f,
                Vector3.one * radius * 1.6f, 0.3f, new Color(1, 1, 1, 0.8f));
            // a shock front along the dash, then one rising
            Boom(crash, dir, radius * 2f, 0.4f);
            Boom(crash, Vector3.up, radius * 1.6f, 0.45f, default(Vector3), 0.05f);
            MC_FxStyle.Burst(crash, Gold, 2.2f * size, Fam);
            MC_FxStyle.Shockwave(MC_PFx.Ground(crash), Air, radius * 1.4f, 0.4f, Fam);
            Crackle(crash, radius * 0.6f, 4, 0.06f);
            MC_FxPlus.Streaks(crash, Air, 20, 14f, 0.35f, 0.08f, 0.2f);
            MC_CamShake.Shake(0.35f, 0.35f);
            int n = 0;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, crash, radius))
            {
                // The first foe in the list takes the full amount and every other one 60%.
                MC_AnimeKit.Hurt(c, f, c.amount * (n == 0 ? 1f : 0.6f), dir * 20f, 6f);
                n++;
            }
            if (n > 0) { MC_Vfx.HitStop(0.08f); MC_HeroFx.ImpactFrame(crash, Gold, 0.8f); }
        }

        // ---------------------------------------------------------------- Nebraska Smash

        static IEnumerator Nebraska(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            float size = Size(d);
            // Pull radius clamps to 3..14 m; the tornado's lifetime below clamps to 1..4 s.
            float pull = Mathf.Clamp(c.radius, 3f, 14f);
            float secs = Mathf.Clamp(c.duration, 1f, 4f);
            // This direction only orients the windup rings at the hand; the tornado is placed
            // after a re-aim.
            Vector3 dir0 = Aim(c, 14f, out DataHandler seed, true);

            // The right arm circles like a windmill, then raises; keyframes at fixed fractions of the pose.
            MC_AnimeKit.Root(c, 0.7f);
            // Four arm positions (up, forward, down, back) that the keys cycle through to draw a
            // circle.
            Vector3[] spokes = {
                new Vector3(0.30f, 0.9f, 0.1f), new Vector3(0.30f, 0.35f, 0.8f),
                new Vector3(0.30f, -0.35f, 0.35f), new Vector3(0.30f, 0.15f, -0.45f) };
            var keys = new List<MC_Pose.Key>();
            // Nine keys at 0, 0.1 ... 0.8 take the arm round the four spokes twice, and the key at
            // 1 ends with the arm raised forward.
            for (int i = 0; i <= 8; i++)
                keys.Add(K(i / 10f).At(MC_Pose.Limb.RightArm, spokes[i % 4], 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.25f, 0.1f, 0.2f), 0.7f)
                    .At(MC_Pose.Limb.RightHand, new Vector3(0.15f, 0f, 0.05f), 0.6f)
                    .At(MC_Pose.Limb.LeftHand, new Vector3(-0.15f, 0f, -0.05f), 0.6f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.05f, 0.05f), 0.5f));
            keys.Add(K(1f).At(MC_Pose.Limb.RightArm, new Vector3(0.10f, 0.30f, 0.90f), 0.8f)
                .At(MC_Pose.Limb.LeftArm, GuardL, 0.5f));
            Pose(d, "Nebraska", 0.8f, keys.ToArray());
            Shout(d, NNebraska.ToUpperInvariant() + "!");
            MC_MightBody.Flare(d, 1f);

            // the wind winds up along his arm before the tornado forms
            float w0 = UnityEngine.Time.time;
            // For 0.5 s a ring appears at the right hand every 0.06 s, its normal along the unit's
            // right.
            while (UnityEngine.Time.time < w0 + 0.5f && MC_PFx.Alive(d))
            {
                Vector3 h = Hand(d, true, dir0);
                MC_SigFx.Shape(MC_SigFx.Form.Ring, h, Quaternion.FromToRotation(Vector3.up, d.mainRig.transform.right), Vector3.one * 0.4f,
                    Vector3.one * 1.2f * size, 0.18f, A(Air, 0.6f));
                yield return new WaitForSeconds(0.06f);
            }
            if (!MC_PFx.Alive(d)) yield break;

            // Re-aimed after the windup, so the tornado lands where the target is now.
            dir0 = Aim(c, 14f, out DataHandler mark, true);
            // The tornado goes at the target's distance clamped to 4..9 m, or 5.5 m with no
            // target: a target 12 m away gives 9, then scaled by the square root of size.
            float range = mark != null ? Mathf.Clamp(Vector3.Distance(mark.mainRig.position, c.Pos), 4f, 9f) : 5.5f;
            Vector3 g = MC_PFx.Ground(c.Pos + dir0 * range * Mathf.Sqrt(size));
            // Tornado height and width scale with the unit's size.
            float H = 10f * size;
            // Funnel width grows with the square root of size, while its height grows linearly.
            float width = 1.6f * Mathf.Sqrt(size);
            MC_CamShake.Shake(0.25f, 0.3f);
            MC_FxStyle.Shockwave(g, Air, width * 2f, 0.4f, Fam);

            float start = UnityEngine.Time.time;
            // Independent timers: dust every 0.08 s, pull every 0.1 s, damage every 0.25 s;
            // starting at 0 makes all three fire on the first frame.
            float nextPull = 0f, nextHurt = 0f, nextDust = 0f;
            // A random seed per tornado, offset per shape below, so two tornadoes don't swirl
            // identically.
            float seed2 = UnityEngine.Random.value * 5f;
            while (UnityEngine.Time.time < start + secs)
            {
                float age = UnityEngine.Time.time - start;
                // fade is 1 on the first frame, drops to 0 by 0.25 s, stays 0, then climbs back to
                // 1 over the last 0.3 s.
                float fade = Mathf.Clamp01(Mathf.Max(1f - age / 0.25f, 1f - (start + secs - UnityEngine.Time.time) / 0.3f));
                float now = UnityEngine.Time.time;

                // Inner funnel plus stacked vortex rings, alternating direction
                MC_SigFx.ShapeNow(MC_SigFx.Form.Column, g, Quaternion.Euler(0f, now * 380f, 0f),
                    new Vector3(width * 0.9f, H, width * 0.9f), A(Air, 0.7f), fade, seed2);
                // Four rings stacked at 0, 1/4, 1/2 and 3/4 of the height, alternating air and
                // gold and spin direction.
                for (int i = 0; i < 4; i++)
                {
                    float y = H * i / 4f;
                    // Radii widen upward: 0.9, 1.45, 2.0 and 2.55 times the width, so the funnel
                    // flares at the top.
                    float r = width * (0.9f + i * 0.55f);
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Vortex, g + Vector3.up * y,
                        Quaternion.Euler(0f, (i % 2 == 0 ? -1f : 1f) * now * 420f + i * 40f, 0f),
                        new Vector3(r, r * 0.6f, r), i % 2 == 0 ? A(Air, 0.8f) : A(Gold, 0.55f), fade, seed2 + i);
                }
                MC_SigFx.ShapeNow(MC_SigFx.Form.Helix, g, Quaternion.LookRotation(Vector3.up, Vector3.forward) * Quaternion.Euler(0f, 0f, now * 300f),
                    new Vector3(width * 1.6f, width * 1.6f, H), A(Air, 0.6f), fade, seed2 + 7f);
                // Dust spawns at a random point 1 to 2.5 widths from the eye, and debris puffs at
                // a random height up the funnel.
                if (now >= nextDust)
                {
                    nextDust = now + 0.08f;
                    Vector3 off = UnityEngine.Random.insideUnitCircle.normalized * width * UnityEngine.Random.Range(1f, 2.5f);
                    Dust(g + new Vector3(off.x, 0f, off.y), 4, 0.5f);
                    MC_Vfx.Burst(g + Vector3.up * UnityEngine.Random.Range(0.5f, H * 0.6f), MC_Crush2.Dust, 3, 3f, 0.5f, 0.8f, -0.3f, width);
                }

                // Pull runs ten times a second, and only every 0.25 s does it also count as a
                // damage tick.
                if (now >= nextPull)
                {
                    nextPull = now + 0.1f;
                    bool tick = now >= nextHurt;
                    if (tick) nextHurt = now + 0.25f;
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, g, pull))
                    {
                        // The horizontal vector toward the eye, so height never affects the pull.
                        Vector3 to = (g - f.mainRig.position); to.y = 0f;
                        float dist = to.magnitude;
                        // A foe right on the eye gets no inward direction, avoiding a divide by
                        // zero.
                        Vector3 inward = dist > 0.01f ? to / dist : Vector3.zero;
                        // Swirl around the eye, a slight lift, and a pull inward until close.
                        Vector3 force = Vector3.Cross(Vector3.up, inward) * 1.2f + Vector3.up * 0.5f
                            + (dist > 1.2f ? inward * 2f : Vector3.zero);
                        // Force per pull: 1.2 swirling around the eye, 0.5 up, and 2 inward only
                        // while the foe is over 1.2 m out.
                        MC_UnitOps.Impulse(f, force);
                        // Each tick deals 4% of the amount; a 2 s tornado gives about eight ticks,
                        // roughly a third of the amount, before the final blast.
                        if (tick) MC_AnimeKit.Hurt(c, f, c.amount * 0.04f, Vector3.zero, 0f);
                    }
                }
                yield return null;
            }
            // blast out, trailing air
            MC_SigFx.Shape(MC_SigFx.Form.Ring, g + Vector3.up * 0.5f, Quaternion.identity, Vector3.one * width,
                Vector3.one * pull * 2.2f, 0.5f, Air);
            // The second ring sits at mid-height and starts 0.06 s later.
            MC_SigFx.Shape(MC_SigFx.Form.Ring, g + Vector3.up * H * 0.5f, Quaternion.identity, Vector3.one * width,
                Vector3.one * pull * 1.6f, 0.5f, A(Gold, 0.7f), default, 0f, 0.06f);
            MC_FxStyle.Shockwave(g, Air, pull * 1.2f, 0.5f, Fam);
            Dust(g, 20, pull * 0.4f);
            MC_CamShake.Shake(0.35f, 0.35f);
            int n = 0;
            // The final blast reaches 10% past the pull radius and deals the full amount, throwing
            // foes horizontally out from the eye.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, g, pull * 1.1f))
            {
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - g, dir0) * 16f, 9f);
                n++;
            }
            if (n > 0) MC_Vfx.HitStop(0.06f);
        }

        // ---------------------------------------------------------------- Carolina Smash

        static IEnumerator Carolina(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Initial aim for the pose; it is taken again after the short wait.
            Vector3 dir = Aim(c, 12f, out DataHandler tgt, true);
            Pose(d, "Carolina", 0.7f,
                K(0f).At(MC_Pose.Limb.RightArm, new Vector3(-0.25f, 0.6f, 0.35f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(0.25f, 0.6f, 0.35f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, 0.04f, -0.08f), 0.5f),
                K(0.4f).At(MC_Pose.Limb.RightArm, new Vector3(-0.28f, 0.65f, 0.3f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(0.28f, 0.65f, 0.3f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, 0.05f, -0.1f), 0.5f),
                K(0.55f).At(MC_Pose.Limb.RightArm, new Vector3(0.5f, -0.15f, 0.7f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.5f, -0.15f, 0.7f), 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.08f, 0.2f), 0.7f),
                K(1f).At(MC_Pose.Limb.RightArm, GuardR, 0.5f).At(MC_Pose.Limb.LeftArm, GuardL, 0.5f));
            Shout(d, "CAROLINA SMASH!");
            MC_MightBody.Flare(d, 0.7f);
            // Both fists charge for 0.25 s, longer than the 0.12 s wait, so the glow carries into
            // the lunge.
            R.StartCoroutine(ChargePoint(d, true, 0.25f, 0.6f));
            R.StartCoroutine(ChargePoint(d, false, 0.25f, 0.6f));
            yield return new WaitForSeconds(0.12f);
            if (!MC_PFx.Alive(d)) yield break;

            // The target found here decides whether he lunges.
            dir = Aim(c, 12f, out tgt, true);
            // The lunge: five steps to ~1.5 m short of a near target; otherwise a possessed unit dashes forward.
            bool lunged = false;
            // A lunge happens only toward a target less than 11 m away, measured between main
            // rigs.
            if (tgt != null)
            {
                Vector3 gap = tgt.mainRig.position - d.mainRig.position;
                if (gap.magnitude < 11f)
                {
                    lunged = true;
                    Vector3 stop = tgt.mainRig.position - dir * 1.5f * size;   // just short of it, measured on the real gap
                    // The step is horizontal only, a fifth of the way per frame, so he covers the
                    // gap in five frames without leaving the ground.
                    Vector3 step = stop - d.mainRig.position; step.y = 0f; step /= 5f;
                    for (int i = 0; i < 5 && MC_PFx.Alive(d); i++)
                    {
                        if (d.unit != null)
                            MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(1f, 0.9f, 0.6f, 0.3f), 0.2f);
                        MC_UnitOps.Move(d, MC_UnitOps.SafeOffset(d.mainRig.position, step));
                        yield return null;
                    }
                }
            }
            // Without a lunge, a possessed unit still dashes forward; other units strike from
            // where they stand.
            if (!lunged && player)
            {
                Push(d, dir * 8f);
                yield return new WaitForSeconds(0.08f);
            }
            // A short beat after the approach before the strike.
            yield return new WaitForSeconds(0.1f);
            if (!MC_PFx.Alive(d)) yield break;

            // The slashes cross 1.3 m times size in front of the chest.
            Vector3 cross = Chest(d) + dir * 1.3f * size;
            float w = 1.9f * size;
            // an X of two slashes, one gold and one of air
            MC_FxStyle.Slash(cross, dir, Quaternion.AngleAxis(45f, dir) * Vector3.up, w, 160f, Gold, 0.3f, -1f, Fam);
            MC_FxStyle.Slash(cross, dir, Quaternion.AngleAxis(-45f, dir) * Vector3.up, w, 160f, Air, 0.3f, -1f, Fam);
            Boom(cross, dir, 2f * size, 0.3f);
            Boom(cross + dir, dir, 2.8f * size, 0.35f, dir * 10f, 0.05f);        // a heavier punch behind it
            MC_SigFx.Wind(cross, dir, 6f, 40f, Air, 1.2f);
            Crackle(cross, 1f * size, 4, 0.06f);
            MC_CamShake.Shake(0.3f, 0.3f);

            bool caught = false;
            // Foes are hit within 2.6 m times size of a point just past the cross.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, cross + dir * 0.6f, 2.6f * size))
            {
                caught = true;
                string nm = MC_Pose.CurrentName(f);
                // A foe counts as guarding when its current pose name contains "Guard" in any
                // case.
                bool guard = nm != null && nm.IndexOf("Guard", StringComparison.OrdinalIgnoreCase) >= 0;
                // The foe's current pose is released before the stun is applied.
                MC_Pose.Release(f, true);
                MC_TimedBuff tb = MC_TimedBuff.For(f);
                // Foes without a timed buff component get no stun; the last argument is 1.4 for
                // guarding foes and 0.8 otherwise.
                tb?.Set("mc_stun", 0f, 0f, 0f, guard ? 1.4f : 0.8f);
                if (guard)
                {
                    MC_FloatText.Show(f.mainRig.transform, "GUARD BROKEN", Gold);
                    MC_SigFx.Pop(Chest(f), Gold, 1.2f, Fam);
                }
                // At or below a quarter of max health the foe is executed: with max health 400 and
                // health 90, it takes 90 plus the amount.
                if (f.health <= f.maxHealth * 0.25f)
                {
                    // Damage of the foe's full health plus the amount, so the execute still
                    // finishes it if the hit is reduced along the way.
                    MC_AnimeKit.Hurt(c, f, f.health + c.amount, dir * 18f, 6f);
                    MC_FloatText.Show(f.mainRig.transform, "EXECUTE", Gold);
                    MC_HeroFx.ImpactFrame(Chest(f), Gold, 1f);
                    MC_FxStyle.Burst(Chest(f), Gold, 1.8f, Fam);
                    MC_Vfx.HitStop(0.12f);
                }
                else MC_AnimeKit.Hurt(c, f, c.amount, dir * 12f, 3f);
            }
            if (caught)
            {
                MC_Vfx.HitStop(0.07f);
                MC_HeroFx.ImpactFrame(cross, Gold, player ? 0.8f : 0.5f);
            }
        }

        // ---------------------------------------------------------------- 300 Mighty Blows

        static IEnumerator Blows(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Duration clamps to 1..4 s.
            float secs = Mathf.Clamp(c.duration, 1f, 4f);
            // 16 blows a second, rounded: 2.5 s gives 40 blows, 0.0625 s apart.
            int n = Mathf.RoundToInt(secs * 16f);                                // ~16 blows a second
            float every = secs / n;
            // Reach clamps to 2..6 m and grows with the square root of size.
            float reach = Mathf.Clamp(c.radius, 2f, 6f) * Mathf.Sqrt(size);
            var keys = new List<MC_Pose.Key>();
            // n+1 keys spaced at i/(n+1), alternating arms, with a sine on the height so
            // consecutive punches land at different levels.
            for (int i = 0; i <= n; i++)
            {
                bool right = i % 2 == 0;
                float s2 = right ? 1f : -1f;
                Vector3 active = new Vector3(0.08f * s2, 0.18f + 0.15f * Mathf.Sin(i * 1.7f), 0.95f);
                Vector3 idle = new Vector3(-0.2f * s2, 0.15f, 0.15f);
                // The punching arm is at full strength while the other drops back to a low idle.
                keys.Add(K((float)i / (n + 1)).At(right ? MC_Pose.Limb.RightArm : MC_Pose.Limb.LeftArm, active, 1f)
                    .At(right ? MC_Pose.Limb.LeftArm : MC_Pose.Limb.RightArm, idle, 1f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.03f, 0.1f), 0.5f));
            }
            keys.Add(K(1f).At(MC_Pose.Limb.RightArm, new Vector3(0.05f, 0.3f, 1f), 1f)
                .At(MC_Pose.Limb.LeftArm, GuardL, 0.6f)
                .At(MC_Pose.Limb.Torso, new Vector3(0f, 0f, 0.2f), 0.7f));
            // The pose runs 0.35 s longer than the rush to cover the final straight.
            Pose(d, "Blows", secs + 0.35f, keys.ToArray());
            Shout(d, NBlows.ToUpperInvariant() + "!");
            // Flare and upright hold slightly outlast the pose.
            MC_MightBody.Flare(d, secs + 0.4f);
            MC_StayUpright.For(d, secs + 0.5f);

            Vector3 dir = Aim(c, reach + 4f, out DataHandler snap, true);
            // The rush deals 70% of the amount in total and the final straight 30%: amount 420
            // with 40 blows gives 7.35 per blow, 294 for the rush and 126 for the straight.
            float per = c.amount * 0.7f / n;                                     // blows alone; final provides the rest
            for (int i = 0; i < n && MC_PFx.Alive(d); i++)
            {
                // Re-aim every fifth blow so the rush tracks a moving target.
                if (i % 5 == 0) dir = Aim(c, reach + 4f, out snap, true);
                // A small forward push every fourth blow keeps him walking into the enemy.
                if (i % 4 == 0) Push(d, dir * 0.8f);                             // a little lunge holding the line
                Vector3 core = Chest(d) + Vector3.up * 0.2f;
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                // fistA alternates sides of the chest and fistB lands at a random point ahead, so
                // each streak is a different punch.
                Vector3 fistA = core + side * (i % 2 == 0 ? 0.25f : -0.25f) * size;
                Vector3 fistB = Chest(d) + dir * reach * UnityEngine.Random.Range(0.45f, 0.8f)
                    + side * UnityEngine.Random.Range(-0.7f, 0.7f) * size + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.5f) * size;
                MC_FxPlus.Beam(new[] { fistA, fistB }, new Color(1f, 0.95f, 0.8f, 0.5f), 0.12f * size, 0.08f, 0.7f);
                MC_FxPlus.Glow(fistB, i % 7 == 0 ? Color.white : Gold, 0.5f * size, 0.08f, i % 3 == 0);
                // a small air boom at every other fist
                if (i % 2 == 0) Boom(fistB, dir, 0.7f * size, 0.18f);
                // Wind and lightning only on every eighth blow.
                if (i % 8 == 0) { MC_SigFx.Wind(Chest(d), dir, reach * 1.6f, 35f, Air, 0.6f); Crackle(fistB, 0.6f * size, 1, 0.04f); }
                bool any = false;
                // Foes come from a sphere ahead of him, then only those within 60 degrees of the
                // aim, measured horizontally, are hit.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, Chest(d) + dir * reach * 0.6f, reach * 0.75f))
                    if (Vector3.Angle(Flat(f.mainRig.position - d.mainRig.position, dir), dir) < 60f)
                    {
                        any = true;
                        MC_AnimeKit.Hurt(c, f, per, dir * 1.2f, 0.4f);           // tiny knock per punch
                    }
                // Hit feedback is thinned out by blow number, so 16 hit stops a second don't
                // freeze the game.
                if (any)
                {
                    if (i % 4 == 0) MC_Vfx.HitStop(0.012f);
                    if (player) MC_CamShake.Shake(0.05f, 0.06f);
                    if (i % 3 == 0) MC_Fx3.Punch(fistB, dir, Gold, 0.35f);
                }
                // The blow loop is timed, not frame-based, so the blow count stays the same at any
                // frame rate.
                yield return new WaitForSeconds(every);
            }
            if (!MC_PFx.Alive(d)) yield break;

            // the last blow: one straight through, everything along the line goes
            yield return new WaitForSeconds(0.1f);
            // One last re-aim for the straight after the short pause.
            dir = Aim(c, reach + 4f, out snap, true);
            Vector3 fist = Hand(d, true, dir);
            // The straight reaches three times the rush reach.
            float range = reach * 3f;
            // the straight punch: a forward cone of air, then rings of air following it
            MC_SigFx.Shape(MC_SigFx.Form.Cone, fist, Quaternion.LookRotation(dir),
                new Vector3(0.8f, 0.8f, range * 0.2f) * size, new Vector3(2.4f, 2.4f, range) * size, 0.35f, A(Air, 0.7f));
            Boom(fist + dir * 0.5f, dir, 2.6f * size, 0.35f);
            Boom(fist + dir * 1.5f, dir, 3.4f * size, 0.4f, dir * range * 2f, 0.05f);
            MC_FxPlus.Glow(fist, Color.white, 2.2f * size, 0.15f, true);
            Crackle(fist, 1.2f * size, 5, 0.07f);
            MC_CamShake.Shake(0.5f, 0.4f);
            MC_CamShake.FovPunch(-7f, 0.3f);
            int hit = 0;
            // The foe query is centred on the middle of the punch line with a radius of half its
            // length plus 1.5 m, so it covers both ends.
            var plane = Chest(d) + dir * range * 0.5f;
            // half is the distance from the line a foe's chest must be within to count.
            float halfLength = range * 0.5f + 1.5f, half = 1.8f * size;
            foreach (DataHandler f in MC_AnimeKit.Foes(c, plane, halfLength))
                if (MC_AnimeKit.SegDist(Chest(f), Chest(d), Chest(d) + dir * range) < half)
                {
                    // Only foes whose chest is close to the line segment from his chest are hit.
                    hit++;
                    MC_AnimeKit.Hurt(c, f, c.amount * 0.3f, dir * 20f, 6f);
                }
            if (hit > 0) { MC_Vfx.HitStop(0.1f); MC_HeroFx.ImpactFrame(fist + dir * 2f, Gold, 1f); }
        }

        // ---------------------------------------------------------------- United States of Smash

        static IEnumerator Smash(MC_AbilityCtx c)
        {
            DataHandler d = c.data;
            bool player = Player(c);
            float size = Size(d);
            // Radius clamps to 6..14 m and grows with the square root of size.
            float radius = Mathf.Clamp(c.radius, 6f, 14f) * Mathf.Sqrt(size);
            // Only the picked foe is used; the direction Aim returns is dropped.
            Aim(c, 30f, out DataHandler aimPick, true);
            // Only a possessed unit asks MC_NaoyaAim for an aim point.
            Vector3? aiming = player ? MC_NaoyaAim.AimPoint() : null;
            // Landing point, in order: the ground under the foe Aim picked, the player's aim
            // point, the ground under the nearest foe within 30 m, or the ground 10 m ahead. The
            // third case also stores that foe in aimPick.
            Vector3 point = aimPick != null ? MC_PFx.Ground(aimPick.mainRig.position)
                : aiming.HasValue ? aiming.Value
                : MC_PFx.Alive(aimPick = MC_AbilityKit.PickTarget(c, AbAim.Nearest, 30f)) ? MC_PFx.Ground(aimPick.mainRig.position)
                : MC_PFx.Ground(d.mainRig.position + d.mainRig.transform.forward * 10f);

            Shout(d, "UNITED STATES OF SMASH!");
            MC_Banner.Show("UNITED STATES OF SMASH", Gold);
            MC_MightBody.Flare(d, 2.5f);
            MC_StayUpright.For(d, 3f);

            // The takeoff spot is taken before the launch, so the ground effects stay where he
            // left.
            Vector3 spot = MC_PFx.Ground(d.mainRig.position);
            // He lifts off; a ring of air bursts under him.
            Push(d, Vector3.up * 17f);
            // A ring 7 m wide bursts at the takeoff spot as he rises.
            MC_SigFx.Shape(MC_SigFx.Form.Ring, spot + Vector3.up * 0.1f, Quaternion.identity, Vector3.one,
                Vector3.one * 7f, 0.5f, Air);
            MC_FxStyle.Shockwave(spot, Air, 5f, 0.4f, Fam);
            Dust(spot, 20, 2f);
            MC_CamShake.Shake(0.3f, 0.3f);

            // Everything after this wait happens in the air, so it checks he is still alive first.
            yield return new WaitForSeconds(0.55f);     // level off, rest, then the wind up
            if (!MC_PFx.Alive(d)) yield break;

            // The long pose: right arm all the way up, pulled back, then forward, one beat of holding still.
            Pose(d, "USSWind", 1.4f,
                K(0f).At(MC_Pose.Limb.RightArm, new Vector3(0.4f, 0.6f, -0.45f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.2f, 0.2f, 0.6f), 0.8f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, 0f, -0.12f), 0.6f),
                K(0.7f).At(MC_Pose.Limb.RightArm, new Vector3(0.42f, 0.65f, -0.5f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.2f, 0.2f, 0.6f), 0.8f),
                K(0.8f).At(MC_Pose.Limb.RightArm, new Vector3(0.05f, -0.2f, 1f), 1f)
                    .At(MC_Pose.Limb.LeftArm, new Vector3(-0.3f, 0.1f, -0.1f), 0.8f)
                    .At(MC_Pose.Limb.Torso, new Vector3(0f, -0.1f, 0.25f), 0.8f),
                K(1f).At(MC_Pose.Limb.RightArm, new Vector3(0.05f, -0.25f, 0.95f), 0.8f));
            // The charge glow lasts the same 1 s as the hover loop below.
            R.StartCoroutine(ChargePoint(d, true, 1f, 1.5f));
            MC_CamShake.FovPunch(-12f, 1.2f);

            float t0 = UnityEngine.Time.time;
            // For 1 s each rigidbody keeps 65% of its velocity each frame, so after ten frames
            // about 1.3% is left and he hangs in the air.
            while (UnityEngine.Time.time < t0 + 1f && MC_PFx.Alive(d))
            {
                float t = (UnityEngine.Time.time - t0) / 1f;
                if (d.allRigs != null && d.allRigs.AllRigs != null)
                    foreach (Rigidbody rb in d.allRigs.AllRigs)
                        if (rb != null)
                            rb.velocity = Vector3.Lerp(rb.velocity, Vector3.zero, 0.35f); // arrested, not stopped dead
                // The first 0.03 s of every 0.15 s window fires, marking the landing point with a
                // ring that shrinks from twice the radius while its gold grows more opaque.
                if (Mathf.Repeat(UnityEngine.Time.time - t0, 0.15f) < 0.03f)
                {
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, point + Vector3.up * 0.1f, Quaternion.identity,
                        Vector3.one * radius * 2f, Vector3.one * radius * 0.4f, 0.3f, A(Gold, 0.5f + 0.4f * t));
                    Crackle(Chest(d), 1.5f * size, 2, 0.05f);
                    MC_SigFx.Shape(MC_SigFx.Form.Ring, Chest(d), UnityEngine.Random.rotation,
                        Vector3.one * 3f * size, Vector3.one * 0.3f, 0.2f, A(Air, 0.6f));
                }
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;

            // The dive starts wherever the hover left him and ends 1 m (times size) above the
            // landing point.
            Vector3 start = d.mainRig.position;
            Vector3 end = point + Vector3.up * 1f * size;
            // Nine frames of travel, so the dive is near instant.
            const int steps = 9;
            for (int i = 1; i <= steps && MC_PFx.Alive(d); i++)
            {
                Vector3 to = Vector3.Lerp(start, end, (float)i / steps);
                // The direction is measured from the start, so every frame's effects point the
                // same way.
                Vector3 dir = (to - start).normalized;
                // Moving by the gap from his current position, not by a fixed step, lands each
                // frame exactly on its lerp point even if physics nudged him.
                MC_UnitOps.Move(d, to - d.mainRig.position);
                if (d.unit != null)
                    MC_FxPlus.GhostUnit(d.unit, Vector3.zero, new Color(1f, 0.9f, 0.6f, 0.35f), 0.25f);
                if (i % 2 == 0)
                {
                    Boom(d.mainRig.position, dir, 2.2f * size, 0.3f);
                    MC_SigFx.Shape(MC_SigFx.Form.Cone, d.mainRig.position, Quaternion.LookRotation(-dir),
                        Vector3.one * 0.8f * size, new Vector3(2.5f, 2.5f, 4f) * size, 0.3f, A(Air, 0.6f));
                }
                yield return null;
            }
            if (!MC_PFx.Alive(d)) yield break;

            Vector3 g = point;
            // The landing opens with a longer hit stop than any other ability here.
            MC_Vfx.HitStop(0.15f);
            MC_HeroFx.ImpactFrame(g + Vector3.up, Gold, 1.4f);
            MC_FxStyle.Dome(g, radius, Air, 0.9f, Fam);
            // The landing: an inverted dome of air, two expanding rings, cracks, a crater and debris.
            MC_SigFx.Shape(MC_SigFx.Form.Ball, g, Quaternion.identity,
                new Vector3(radius * 0.4f, radius * 0.2f, radius * 0.4f), new Vector3(radius * 2.2f, radius * 1.1f, radius * 2.2f),
                0.6f, new Color(1, 1, 1, 0.6f));
            // The gold ring rises a little higher and starts 0.1 s after the air ring.
            MC_SigFx.Shape(MC_SigFx.Form.Ring, g + Vector3.up * 0.2f, Quaternion.identity, Vector3.one,
                Vector3.one * radius * 3f, 0.7f, Air);
            MC_SigFx.Shape(MC_SigFx.Form.Ring, g + Vector3.up * 0.6f, Quaternion.identity, Vector3.one,
                Vector3.one * radius * 2.2f, 0.6f, A(Gold, 0.8f), default, 0f, 0.1f);
            MC_FxStyle.Shockwave(g, Air, radius * 1.6f, 0.6f, Fam);
            MC_FxStyle.Crack(g, radius, Gold, 3.5f, Fam);
            MC_HeroFx.Crater(g, radius * 0.8f, Gold);
            MC_Feel.RaiseDebris(g, 1.8f * size, 1.6f, 30);
            Dust(g, 40, radius * 0.6f);
            MC_Vfx.Flash(g + Vector3.up * 2f, Gold, 20f, 7f, 0.35f);
            Crackle(g + Vector3.up, radius * 0.6f, 8, 0.08f);
            MC_CamShake.Shake(0.9f, 0.8f);
            MC_CamShake.FovPunch(8f, 0.5f);
            // A pillar of air at the centre.
            R.StartCoroutine(Pillar(g, 18f * size, 2.4f * Mathf.Sqrt(size), 1.6f));

            // Damage falls off to half at the edge; foes are thrown outward.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, g, radius))
            {
                // Same falloff as the Detroit slam: full damage at the centre, half at the edge.
                float k = 1f - Mathf.Clamp01((f.mainRig.position - g).magnitude / radius) * 0.5f;
                // A foe exactly at the centre is thrown along world forward.
                Vector3 away = Flat(f.mainRig.position - g, Vector3.forward);
                MC_AnimeKit.Hurt(c, f, c.amount * k, away * 10f, 16f);
            }
        }

        // Spinning column of air at the landing point; stops by itself after `secs`.
        static IEnumerator Pillar(Vector3 g, float H, float W, float secs)
        {
            float start = UnityEngine.Time.time;
            float seed = UnityEngine.Random.value * 5f;
            // Runs for secs regardless of the caster, because it is started as its own coroutine
            // on the runner.
            while (UnityEngine.Time.time < start + secs)
            {
                float age = UnityEngine.Time.time - start;
                // fade is 1 at first, drops to 0 by 0.2 s, then climbs back to 1 over the last 0.4
                // s.
                float fade = Mathf.Clamp01(Mathf.Max(1f - age / 0.2f, 1f - (start + secs - UnityEngine.Time.time) / 0.4f));
                float now = UnityEngine.Time.time;
                // Two columns spin opposite ways at 420 and 520; the gold one is half as wide and
                // a tenth taller.
                MC_SigFx.ShapeNow(MC_SigFx.Form.Column, g, Quaternion.Euler(0f, now * 420f, 0f),
                    new Vector3(W, H, W), A(Air, 0.75f), fade, seed);
                MC_SigFx.ShapeNow(MC_SigFx.Form.Column, g, Quaternion.Euler(0f, -now * 520f, 0f),
                    new Vector3(W * 0.5f, H * 1.1f, W * 0.5f), A(Gold, 0.6f), fade, seed + 2f);
                // Four rings up the pillar, widening from 1.1 to 2.9 times W and alternating air
                // and gold.
                for (int i = 0; i < 4; i++)
                {
                    float r = W * (1.1f + i * 0.6f);
                    MC_SigFx.ShapeNow(MC_SigFx.Form.Vortex, g + Vector3.up * (H * i / 4f),
                        Quaternion.Euler(0f, (i % 2 == 0 ? -1f : 1f) * now * 480f + i * 40f, 0f),
                        new Vector3(r, r * 0.6f, r), i % 2 == 0 ? A(Air, 0.8f) : A(Gold, 0.55f), fade, seed + i);
                }
                yield return null;
            }
        }

        // ---------------------------------------------------------------------------- wiring

        public static void Install(Harmony h)
        {
            // Any exception is only logged as a warning, so a failed patch leaves the runner
            // object in place without the attack hook.
            try
            {
                // The object is kept across scene loads.
                GameObject rgo = new GameObject("MC_MightPlayRunner");
                UnityEngine.Object.DontDestroyOnLoad(rgo);
                rgo.AddComponent<MC_MightPlayRunner>();
                // AttackPrefix runs before WeaponHandler.Attack.
                h.Patch(AccessTools.Method(typeof(WeaponHandler), "Attack"), prefix: new HarmonyMethod(typeof(MC_MightPlay), nameof(AttackPrefix)));
            }
            catch (Exception e) { Debug.LogWarning("UC++ : All Might Playable hooks failed: " + e.Message); }
        }

        // While a playable character is possessed, his own weapons don't auto-attack:
        // the abilities do the fighting.
        static bool AttackPrefix(WeaponHandler __instance)
        {
            // Under Harmony a prefix returning false skips the original Attack, and returning true
            // lets it run.
            try
            {
                Unit u = MC_PossessKeys.Current;
                // Weapons not under the currently possessed unit's root are always left alone.
                if (u == null || __instance == null || __instance.transform.root != u.transform.root)
                    return true;
                // The attack is skipped when the possessed unit carries this flag or one of three
                // other characters' play flags.
                return !(Is(u.unitBlueprint) || MC_AizenPlay.Is(u.unitBlueprint)
                    || MC_DavidPlay.Is(u.unitBlueprint) || MC_DabiPlay.Is(u.unitBlueprint));
            }
            catch (Exception ex) { MC_PatchGuard.Fail("MightPlay.Attack", ex); return true; }
        }

        /// <summary>
        /// Combo step per handler; the dictionary is handed to MC_BattleReset.Track, which returns
        /// it for use here.
        /// </summary>
        static readonly Dictionary<DataHandler, int> step = MC_BattleReset.Track(new Dictionary<DataHandler, int>());
        /// <summary>
        /// Time of each handler's last combo swing, read for both the AI throttle and the 1.1 s
        /// chain window.
        /// </summary>
        static readonly Dictionary<DataHandler, float> lastSwing = MC_BattleReset.Track(new Dictionary<DataHandler, float>());
        /// <summary>
        /// Guard arm offsets, mirrored in x, used as the rest position at the end of several poses.
        /// </summary>
        static readonly Vector3 GuardR = new Vector3(0.18f, 0.15f, 0.35f), GuardL = new Vector3(-0.18f, 0.15f, 0.35f);
    }
}
