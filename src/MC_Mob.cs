/*
 * Runs named psychic techniques for a unit. Run matches the action name and checks a rage-stage
 * gate through Need for the stronger moves. It then starts the matching coroutine on the shared
 * runner R, or passes support moves to Support. Offensive coroutines pick foes through
 * MC_AnimeKit, play a pose, draw effects frame by frame, and deal damage scaled by Boost, which
 * grows with the rage stage. Lifted or built props travel as Ammo: Lift takes them with gravity
 * off, Steer moves them, and callers turn gravity back on to release them. Two static collections
 * persist across casts: a hand material per colour, and the set of units waiting for the 100%
 * mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Psychic techniques: telekinetic lifting and throwing, lances, ink lashes,
    // ground eruptions, support moves and the 100% transformation.
    public static class MC_Mob
    {
        /// <summary>
        /// R reads MC_AbilityKit.Runner on every access, and every coroutine in this class, nested
        /// lashes and throws included, is started on that one runner.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Psy tints stage-0 attacks, support effects and the 100% mode; InkRed is used only by the
        /// ink lash.
        /// </summary>
        internal static readonly Color Psy = new Color(0.72f, 0.88f, 1f);
        internal static readonly Color PsyDeep = new Color(0.25f, 0.45f, 1f);
        internal static readonly Color InkRed = new Color(0.75f, 0.02f, 0.08f);

        /// <summary>
        /// Returns false for null input or an unknown name, so the caller can offer the action
        /// elsewhere. Returns true once a name is recognised, including when the stage gate refuses
        /// it, so a blocked technique is consumed rather than passed on.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            IEnumerator x;
            switch (a.Name)
            {
                case "Psychic Lance": x = Lance(c); break;
                case "Telekinetic Crush": x = Crush(c); break;
                // Gated cases return true without starting anything when the rage stage is too
                // low.
                case "Ink Lash": if (!Need(c, 1)) return true; x = InkLash(c); break;
                case "Psychic Grasp": if (!Need(c, 1)) return true; x = Grasp(c); break;
                case "Rainbow Lightning Lance": if (!Need(c, 2)) return true; x = RainbowLances(c); break;
                case "Earth Pillars": if (!Need(c, 2)) return true; x = Pillars(c); break;
                case "Planet Crack": if (!Need(c, 3)) return true; x = PlanetCrack(c); break;
                case "Rainbow Nova": if (!Need(c, 3)) return true; x = Nova(c); break;
                case "Gravity Collapse": if (!Need(c, 4)) return true; x = Collapse(c); break;
                // The seven support names share one branch and return Support's own result, which
                // comes from the other kits.
                case "Mob 100%":
                case "Psychic Hold":
                case "Psychic Barrier":
                case "Spoon Bend":
                case "Gentle Push":
                case "Body Improvement Club":
                case "Dimple":
                    return Support(c, a);
                default: return false;
            }
            // Only offensive cases reach this point; each starts exactly one coroutine per cast.
            R.StartCoroutine(x);
            return true;
        }

        /// <summary>
        /// Stage thresholds used by Run: 1 for Ink Lash and Psychic Grasp, 2 for Rainbow Lightning
        /// Lance and Earth Pillars, 3 for Planet Crack and Rainbow Nova, 4 for Gravity Collapse.
        /// The test itself lives in MC_MobRage.Allows.
        /// </summary>
        private static bool Need(MC_AbilityCtx c, int stage)
        {
            return MC_MobRage.Allows(c, stage);
        }

        private static int Stage(MC_AbilityCtx c)
        {
            return MC_MobRage.StageOf(c.data);
        }

        /// <summary>
        /// Damage multiplier, linear in the stage: stage 0 gives 1.0, stage 2 gives 1.7, stage 4
        /// gives 2.4.
        /// </summary>
        private static float Boost(MC_AbilityCtx c)
        {
            return 1f + 0.35f * Stage(c);
        }

        // ------------------------------------------------------------------ maths helpers

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > .001f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// Same colour with its alpha replaced; used to fade every tint in this file.
        /// </summary>
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
        /// <summary>
        /// Mathf.Repeat wraps the hue into 0 to 1, so passing a growing Time.time gives a cycling
        /// rainbow at full brightness.
        /// </summary>
        private static Color Hue(float h, float s = .55f) { return Color.HSVToRGB(Mathf.Repeat(h, 1f), s, 1f); }

        /// <summary>
        /// Stage 0 gives Psy, stages 1 and 2 a fixed pink, and stage 3 or more a rainbow whose hue
        /// completes a full cycle every two seconds of Time.time.
        /// </summary>
        private static Color Tone(MC_AbilityCtx c)
        {
            int s = Stage(c);
            if (s < 1) return Psy;
            if (s < 3) return new Color(1f, .55f, .6f);
            return Hue(Time.time * .5f, .35f);
        }

        /// <summary>
        /// Aim and hit point for a unit, 0.2 above its main rig.
        /// </summary>
        private static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * .2f; }

        /// <summary>
        /// Without a right-hand transform it uses a point 0.4 to the rig's right and 0.3 ahead of
        /// the chest, so hand effects still have an origin.
        /// </summary>
        private static Vector3 RHand(DataHandler d)
        {
            return d.rightHand != null ? d.rightHand.position : (Chest(d) + d.mainRig.transform.right * .4f + d.mainRig.transform.forward * .3f);
        }

        /// <summary>
        /// Caster-alive check; every timed loop here tests it and stops or skips its finish when
        /// the caster dies.
        /// </summary>
        private static bool Ok(MC_AbilityCtx c) { return MC_PFx.Alive(c.data); }

        private static void Pose(MC_AbilityCtx c, MC_PoseLib.Arch arch, float wind, float hold, string name)
        {
            MC_PoseLib.Play(c.data, arch, wind, 1f, hold, name);
        }

        /// <summary>
        /// With a target, aims at its rig position. Without one, aims dist ahead along the caster's
        /// flattened facing, so straight-line moves still fire forward.
        /// </summary>
        private static Vector3 Aim(MC_AbilityCtx c, DataHandler t, float dist)
        {
            return t != null ? t.mainRig.position : c.Pos + Flat(c.data.mainRig.transform.forward) * dist;
        }

        /// <summary>
        /// A per-frame spring with damping: each call pushes by the offset times stiff times the
        /// frame time, minus 12% of current velocity. Example: 2 m short of the goal with stiff 60
        /// at 60 fps, the push is 2 toward the goal, less 0.12 of the velocity. It has to be called
        /// every frame for as long as the hold lasts. Dead units are ignored.
        /// </summary>
        private static void Hold(DataHandler d, Vector3 goal, float stiff)
        {
            if (!MC_PFx.Alive(d)) return;
            Vector3 v = goal - d.mainRig.position;
            MC_UnitOps.Impulse(d, v * stiff * Time.deltaTime - d.mainRig.velocity * .12f);
        }

        /// <summary>
        /// A soft glow on every call, plus a 40% chance per call of a small white spark within half
        /// the size of the point, which makes the flicker.
        /// </summary>
        private static void Shimmer(Vector3 at, Color col, float size)
        {
            MC_FxPlus.Glow(at, A(col, .35f), size, .08f, false);
            if (UnityEngine.Random.value < .4f)
                MC_FxPlus.Glow(at + UnityEngine.Random.insideUnitSphere * size * .5f, A(Color.white, .8f), .15f, .15f, true);
        }

        // ------------------------------------------------------------------ telekinesis ammo

        private sealed class Ammo { public Rigidbody rb; public float size; public bool built; }

        /// <summary>
        /// Prefers an existing prop from MC_Impact.TakeProp within range; its size is the bounds
        /// extents length clamped to 0.4–3. Failing that, it tears up ground and builds a rock.
        /// Gravity is off either way so Steer can float it. Callers must switch gravity back on to
        /// drop or throw it.
        /// </summary>
        private static Ammo Lift(Vector3 near, float range, float fallbackSize)
        {
            Bounds b = default(Bounds);
            Rigidbody rb = MC_Impact.TakeProp(near, range, ref b);
            if (rb != null)
            {
                rb.useGravity = false;
                return new Ammo { rb = rb, size = Mathf.Clamp(b.extents.magnitude, .4f, 3f) };
            }
            // A random horizontal direction (Flat falls back to forward when it is near vertical)
            // at 1 to 0.6×range from the anchor, snapped to the ground.
            Vector3 g = MC_PFx.Ground(near + Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(1f, range * .6f));
            MC_Crush2.Rip(g, fallbackSize);
            GameObject go = MC_Rocks.Make(g + Vector3.up * .3f, fallbackSize);
            go.AddComponent<SphereCollider>().radius = .4f;
            Rigidbody r = go.AddComponent<Rigidbody>();
            // Rock mass grows with its size: 0.5 gives 10, 0.8 gives 16.
            r.mass = 20f * fallbackSize;
            r.useGravity = false;
            // Built rocks remove themselves after 14 s whether or not they were thrown or
            // released; props taken from the scene carry no such timer.
            UnityEngine.Object.Destroy(go, 14f);
            return new Ammo { rb = r, size = fallbackSize, built = true };
        }

        /// <summary>
        /// Eases velocity toward the offset times k at a rate of 8 × frame time, so k acts as a
        /// gain. Example: 2 m from the goal with k = 6, it heads for 12 m/s. Spin drifts slowly
        /// toward a random axis. Ammo whose body is gone is skipped.
        /// </summary>
        private static void Steer(Ammo a, Vector3 goal, float k)
        {
            if (a?.rb == null) return;
            a.rb.velocity = Vector3.Lerp(a.rb.velocity, (goal - a.rb.position) * k, Time.deltaTime * 8f);
            a.rb.angularVelocity = Vector3.Lerp(a.rb.angularVelocity, UnityEngine.Random.onUnitSphere * 2f, Time.deltaTime);
        }

        // Fire lifted ammo at a foe, hurting every foe it passes through.
        private static IEnumerator Hurl(MC_AbilityCtx c, Ammo a, DataHandler t, float dmg, Color col)
        {
            // Only ammo that still has a body can fly.
            if (a?.rb == null) yield break;
            // A live target's chest, or 10 m ahead along the caster's facing.
            Vector3 goal = MC_PFx.Alive(t) ? Chest(t) : (a.rb.position + Flat(c.data.mainRig.transform.forward) * 10f);
            // Flight time is distance / 32 + 0.4 s, clamped to 0.3–2 s. Example: 16 m gives 0.9 s,
            // so damage checks continue a little past arrival.
            float flight = Mathf.Clamp((goal - a.rb.position).magnitude / 32f + .4f, .3f, 2f);
            // Launched once at 32 m/s in a straight line and not steered after that; a moving
            // target can be missed.
            a.rb.velocity = (goal - a.rb.position).normalized * 32f;
            // Each foe takes damage at most once per throw, even if the piece stays inside it for
            // several frames.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float end = Time.time + flight;
            while (Time.time < end && a.rb != null)
            {
                Shimmer(a.rb.position, col, a.size * 1.2f);
                foreach (DataHandler e in MC_AnimeKit.Foes(c, a.rb.position, 1.2f + a.size))
                {
                    if (!hit.Add(e)) continue;
                    MC_AnimeKit.Hurt(c, e, dmg, a.rb.velocity.normalized * 8f, 3f);
                    MC_Fx3.Punch(Chest(e), a.rb.velocity.normalized, col, .6f);
                    MC_CamShake.Shake(.1f, .12f);
                }
                yield return null;
            }
            // Gravity comes back after the flight, so the piece falls wherever it ended.
            if (a.rb != null) a.rb.useGravity = true;
        }

        // ------------------------------------------------------------------ psychic clawing

        private static readonly Dictionary<Color, Material> handMats = new Dictionary<Color, Material>();

        /// <summary>
        /// One material per exact colour, rebuilt if the cached one has been destroyed.
        /// </summary>
        private static Material HandMat(Color col)
        {
            Material m;
            if (!handMats.TryGetValue(col, out m) || m == null)
            {
                m = new Material(Shader.Find("Standard"));
                m.color = new Color(col.r, col.g, col.b, .35f);
                // Standard-shader transparent setup: mode 3 (Transparent), One / OneMinusSrcAlpha
                // blending, no depth writes, premultiplied alpha keyword and transparent render
                // queue 3000. Together these let the 0.35 alpha show through.
                m.SetFloat("_Mode", 3f);
                m.SetInt("_SrcBlend", 1);
                m.SetInt("_DstBlend", 10);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", col * .8f);
                m.renderQueue = 3000;
                handMats[col] = m;
            }
            return m;
        }

        /// <summary>
        /// Visual-only primitive: its collider is removed so it never pushes units. It uses the
        /// shared material with shadows off, and its local transform is set after parenting with
        /// worldPositionStays false.
        /// </summary>
        private static Transform Piece(Transform parent, PrimitiveType type, Material m, Vector3 pos, Vector3 scale, Vector3 rot = default)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.GetComponent<Renderer>().sharedMaterial = m;
            g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localEulerAngles = rot;
            g.transform.localScale = scale;
            return g.transform;
        }

        // A big psychic hand: flat palm block, four finger capsules, a thumb.
        private sealed class Hand
        {
            /// <summary>
            /// Scaling and destroying this root scales and removes every piece of the hand.
            /// </summary>
            public Transform root;
            /// <summary>
            /// Finger pivots in build order: four fingers, then the thumb at index 4, which Curl
            /// relies on.
            /// </summary>
            public readonly List<Transform> fingers = new List<Transform>();
        }

        /// <summary>
        /// The root's uniform scale sets the size of the whole hand, and the root is destroyed
        /// after life seconds.
        /// </summary>
        private static Hand PsyHand(Vector3 at, Color col, float scale, float life)
        {
            Hand h = new Hand();
            GameObject r = new GameObject("MC_MobHand");
            r.transform.position = at;
            r.transform.localScale = Vector3.one * scale;
            UnityEngine.Object.Destroy(r, life);
            h.root = r.transform;
            Material m = HandMat(col);
            Piece(h.root, PrimitiveType.Cube, m, Vector3.zero, new Vector3(.9f, 1f, .3f));
            // Finger pivots are spaced 0.22 apart from x = −0.33 to 0.33 along the palm's top
            // edge.
            for (int i = 0; i < 4; i++)
            {
                Transform f = new GameObject("k").transform;
                f.SetParent(h.root, false);
                f.localPosition = new Vector3(-.33f + i * .22f, .5f, 0f);
                Piece(f, PrimitiveType.Capsule, m, new Vector3(0f, .35f, 0f), new Vector3(.18f, .36f, .18f));
                h.fingers.Add(f);
            }
            // The thumb pivot sits at the palm's side, tilted −40° on z, the same angle Curl uses
            // when k is 0.
            Transform th = new GameObject("t").transform;
            th.SetParent(h.root, false);
            th.localPosition = new Vector3(.5f, -.1f, 0f);
            th.localEulerAngles = new Vector3(0f, 0f, -40f);
            Piece(th, PrimitiveType.Capsule, m, new Vector3(0f, .3f, 0f), new Vector3(.2f, .3f, .2f));
            h.fingers.Add(th);
            return h;
        }

        /// <summary>
        /// k = 0 is open and k = 1 closed: each pivot turns 95·k degrees about x. The thumb's z
        /// angle also moves from −40° to +10°.
        /// </summary>
        private static void Curl(Hand h, float k)
        {
            if (h.root == null) return;
            for (int i = 0; i < h.fingers.Count; i++)
                h.fingers[i].localEulerAngles = new Vector3(95f * k, 0f, i == 4 ? -40f + 50f * k : 0f);
        }

        /// <summary>
        /// A grab in three phases. The hand drops onto the target and closes over 0.25 s. The
        /// target is then swung in a speeding circle around the caster, striking foes it passes.
        /// Finally it is hurled toward another foe or straight outward, and the hand opens and
        /// fades.
        /// </summary>
        private static IEnumerator Grasp(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 14f);
            if (t == null) yield break;
            Color col = Tone(c);
            // Swing radius is at least 2 m, and the swing time is the duration clamped to 0.6–4 s.
            float swingR = Mathf.Max(2f, c.radius), secs = Mathf.Clamp(c.duration, .6f, 4f);
            Pose(c, MC_PoseLib.Arch.TricepLift, .2f, secs + .4f, "Mob Grasp");
            // The hand's life is the swing time plus 3 s, which outlasts the closing, swing and
            // release phases.
            Hand h = PsyHand(Chest(t) + Vector3.up * 2f, col, 2f, secs + 3f);
            float k = 0f;
            while (k < 1f && MC_PFx.Alive(t) && h.root != null)
            {
                // k reaches 1 after 0.25 s, which ends the closing loop.
                k += Time.deltaTime / .25f;
                h.root.position = Vector3.Lerp(h.root.position, Chest(t) + Vector3.up * .3f, Time.deltaTime * 14f);
                // Faces along the flattened caster-to-target line, flipped 180° about its own x
                // axis.
                h.root.rotation = Quaternion.LookRotation(Flat(t.mainRig.position - c.Pos), Vector3.up) * Quaternion.Euler(180f, 0f, 0f);
                Curl(h, k);
                yield return null;
            }
            if (!MC_PFx.Alive(t) || !Ok(c)) yield break;
            MC_FxPlus.Glow(Chest(t), Color.white, 1f, .08f, true);
            HashSet<DataHandler> smashed = new HashSet<DataHandler>();
            // Starting angle of the caster-to-target offset in the xz plane, so the orbit begins
            // where the target already stands.
            float t0 = Time.time, ang = Mathf.Atan2(t.mainRig.position.z - c.Pos.z, t.mainRig.position.x - c.Pos.x);
            while (Time.time < t0 + secs && Ok(c) && MC_PFx.Alive(t))
            {
                // Angular speed ramps from 5 rad/s to 9 rad/s over the swing.
                ang += Time.deltaTime * (5f + 4f * (Time.time - t0) / secs);
                Vector3 orbit = c.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * swingR + Vector3.up * 1.6f;
                // Stiffness 90 keeps the target close to the moving orbit point, 1.6 m up.
                Hold(t, orbit, 90f);
                if (h.root != null)
                {
                    h.root.position = Chest(t) + Vector3.up * .2f;
                    h.root.rotation = Quaternion.LookRotation(Flat(t.mainRig.position - c.Pos), Vector3.up) * Quaternion.Euler(180f, 0f, 0f);
                }
                MC_FxPlus.Glow(Chest(t), A(col, .3f), 1.4f, .1f, false);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, Chest(t), 1.6f))
                {
                    // The held target is skipped, and each other foe is struck once per grab at
                    // 0.6 × amount × Boost.
                    if (foe == t || !smashed.Add(foe)) continue;
                    Vector3 outward = Flat(foe.mainRig.position - c.Pos);
                    MC_AnimeKit.Hurt(c, foe, c.amount * .6f * Boost(c), outward * 10f, 3f);
                    MC_Fx3.Punch(Chest(foe), outward, col, .6f);
                    MC_CamShake.Shake(.1f, .1f);
                }
                yield return null;
            }
            if (MC_PFx.Alive(t) && Ok(c))
            {
                // The new target search can return the held unit itself; in that case the throw
                // falls back to straight outward from the caster.
                DataHandler behind = MC_AnimeKit.Target(c, 30f);
                Vector3 heave;
                if (behind != null && behind != t)
                    heave = (Chest(behind) - Chest(t)).normalized;
                else
                    heave = Flat(t.mainRig.position - c.Pos);
                // Full damage, with 26 knockback along the heave and 3 upward.
                MC_AnimeKit.Hurt(c, t, c.amount * Boost(c), heave * 26f + Vector3.up * 3f, 0f);
                MC_Fx3.AirBlast(Chest(t), heave, 3f, 30f, col, 1f);
                MC_CamShake.ShakeDir(heave, .2f, .2f);
            }
            // The hand may already have expired; if it exists it is opened before its short fade.
            if (h.root != null)
            {
                Curl(h, 0f);
                MC_FxPlus.Glow(h.root.position, A(col, .6f), 2f, .3f, false);
                UnityEngine.Object.Destroy(h.root.gameObject, .15f);
            }
        }

        // ------------------------------------------------------------------ offensive overrides

        // Point: a short fingertip charge, then a single thick bolt that hurts
        // every foe along its line.
        private static IEnumerator Lance(MC_AbilityCtx c)
        {
            // The foe search reaches 4 m past the bolt length.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(6f, c.radius) + 4f);
            float len = Mathf.Max(6f, c.radius);
            Color col = Tone(c);
            Pose(c, MC_PoseLib.Arch.FingerPoint, .3f, .45f, "Mob Point");
            float end = Time.time + .3f;
            while (Time.time < end && Ok(c))
            {
                Vector3 h = RHand(c.data);
                // Glow size is 0.9 − 1.5 × time left, growing from 0.45 at the start of the 0.3 s
                // charge to 0.9 at the end.
                MC_FxPlus.Glow(h, A(col, .7f), .4f + (end - Time.time) * -1.5f + .5f, .06f, false);
                // Sparks start on a 1 m sphere around the hand and run 80% of the way in, so they
                // appear to converge.
                Vector3 p = h + UnityEngine.Random.onUnitSphere;
                MC_FxPlus.Beam(new[] { p, Vector3.Lerp(p, h, .8f) }, A(Hue(UnityEngine.Random.value), .7f), .03f, .1f);
                // With 0.04 s steps, the charge draws about eight frames of sparks.
                yield return new WaitForSeconds(.04f);
            }
            if (!Ok(c)) yield break;
            Vector3 from = RHand(c.data);
            // Aims 0.2 above the target's rig position, or straight ahead without one.
            Vector3 dir = (Aim(c, t, len) + Vector3.up * .2f - from).normalized;
            // The bolt always spans len, whether the target is nearer or farther.
            Vector3 to = from + dir * len;
            LanceFx(from, to, col, .45f, .35f);
            MC_FxPlus.Glow(from, Color.white, 1.2f, .1f, true);
            MC_Vfx.Flash(from, col, 6f, 4f, .2f);
            MC_CamShake.ShakeDir(dir, .15f, .2f);
            MC_HeroFx.Trench(MC_PFx.Ground(from + dir * 1.5f), MC_PFx.Ground(to), .5f, A(col, .6f));
            float dmg = c.amount * Boost(c);
            // A sphere around the midpoint with radius half the length plus 1 covers the whole
            // segment; SegDist then keeps only foes whose chest is within 1 m of the line.
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, (from + to) * .5f, len * .5f + 1f))
            {
                if (MC_AnimeKit.SegDist(Chest(foe), from, to) >= 1f) continue;
                MC_AnimeKit.Hurt(c, foe, dmg, dir * 6f, 1.5f);
                MC_FxPlus.Glow(Chest(foe), Color.white, .8f, .07f, true);
                MC_FxPlus.Streaks(Chest(foe), Hue(UnityEngine.Random.value), 8, 7f, .3f, .05f, .2f);
            }
        }

        // An arm-thick line: a hard white core, a coloured corona, and a helix
        // of rainbow strands spiralling its length.
        private static void LanceFx(Vector3 from, Vector3 to, Color core, float width, float life)
        {
            // Draws effects only; nothing here hurts anyone.
            Vector3 d = to - from;
            float len = d.magnitude;
            // Segments shorter than 0.1 m are skipped, which also avoids dividing by a near-zero
            // length.
            if (len < .1f) return;
            Vector3 dir = d / len;
            // sx is perpendicular to the bolt and to up, with right used when the bolt is near
            // vertical. sy completes the frame that the helix turns in.
            Vector3 sx = Vector3.Cross(dir, Vector3.up).sqrMagnitude > .01f ? Vector3.Cross(dir, Vector3.up).normalized : Vector3.right;
            Vector3 sy = Vector3.Cross(dir, sx);
            // A narrow white core, then a wider, longer-lived coloured corona over it.
            MC_FxPlus.Beam(new[] { from, to }, Color.white, width * .45f, life, .7f);
            MC_FxPlus.Beam(new[] { from, to }, A(core, .6f), width * 1.3f, life * 1.2f, .7f);
            // Two points per metre, clamped to 8–60: a 10 m bolt gets 20 segments.
            int n = Mathf.Clamp(Mathf.RoundToInt(len * 2f), 8, 60);
            for (int strand = 0; strand < 3; strand++)
            {
                Vector3[] pts = new Vector3[n + 1];
                for (int j = 0; j <= n; j++)
                {
                    // Phase advances 2.2 rad per metre; the three strands are offset by 2.094 rad
                    // (a third of a turn), so they wind evenly around the bolt.
                    float k = (float)j / n, ph = k * len * 2.2f + strand * 2.094f;
                    pts[j] = from + d * k + (sx * Mathf.Cos(ph) + sy * Mathf.Sin(ph)) * width * .9f;
                }
                // Strand hues sit a third of the wheel apart and drift over time.
                MC_FxPlus.Beam(pts, A(Hue(strand / 3f + Time.time * .3f, .55f), .85f), width * .18f, life * 1.1f, .7f);
            }
            // Three short lightning arcs start at random points within the first 80% of the bolt.
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = from + d * UnityEngine.Random.Range(0f, .8f);
                MC_Vfx.Lightning(at, at + d * UnityEngine.Random.Range(.1f, .2f) + UnityEngine.Random.insideUnitSphere * width,
                    Hue(UnityEngine.Random.value), .04f, life * .7f, 5, width * .6f);
            }
        }

        /// <summary>
        /// The target is lifted 3 m and shaken while debris circles closer. The debris then slams
        /// into its chest, followed by a hit-stop, a squash, damage driven down toward the ground
        /// and, shortly after, a crater.
        /// </summary>
        private static IEnumerator Crush(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
            if (t == null) yield break;
            Color col = Tone(c);
            float hold = Mathf.Clamp(c.duration, .6f, 4f);
            Pose(c, MC_PoseLib.Arch.TricepLift, .25f, hold + .3f, "Mob Crush");
            MC_FloatText.Show(t.mainRig.transform, "...", Psy);
            Vector3 lift = t.mainRig.position + Vector3.up * 3f;
            var ammo = new List<Ammo>();
            // Pieces lifted: 2 plus the stage, so stage 0 gives 2 and stage 3 gives 5. The count
            // is read again on each loop test.
            for (int i = 0; i < 2 + Stage(c); i++)
                ammo.Add(Lift(t.mainRig.position, 9f, UnityEngine.Random.Range(.4f, .7f)));
            float t0 = Time.time, nextRing = 0f;
            while (Time.time < t0 + hold && Ok(c) && MC_PFx.Alive(t))
            {
                float k = (Time.time - t0) / hold;
                // Jitter around the lift point grows with progress, up to 0.1 m at the end of the
                // hold.
                Hold(t, lift + UnityEngine.Random.insideUnitSphere * .1f * k, 60f);
                // The mc_tkhold buff is set again every frame for as long as the hold runs.
                MC_TimedBuff.For(t)?.Set("mc_tkhold", 0f, -1f, 0f, .2f);
                Shimmer(Chest(t), col, 1.6f);
                for (int i = 0; i < ammo.Count; i++)
                {
                    // Pieces are spaced evenly around the target and the ring turns at 3 rad/s.
                    float ph = i * Mathf.PI * 2f / ammo.Count + Time.time * 3f;
                    // Orbit radius shrinks from 4 m to 1.2 m over the hold, with a small vertical
                    // wobble at twice the angle.
                    Vector3 orb = Chest(t) + new Vector3(Mathf.Cos(ph), .3f * Mathf.Sin(ph * 2f), Mathf.Sin(ph)) * Mathf.Lerp(4f, 1.2f, k);
                    Steer(ammo[i], orb, 6f);
                }
                // A shockwave and a lightning arc every 0.25 s; the ring starts at 3 m and narrows
                // as k rises.
                if (Time.time >= nextRing)
                {
                    nextRing = Time.time + .25f;
                    MC_FxPlus.Shockwave(Chest(t), 3f - k, .2f, A(col, .45f), .25f);
                    MC_Vfx.Lightning(Chest(t) + UnityEngine.Random.onUnitSphere * 1.5f, Chest(t), A(col, .8f), .03f, .1f, 4, .2f);
                }
                yield return null;
            }
            // On abort the pieces get gravity back so they drop instead of hanging in the air.
            if (!MC_PFx.Alive(t) || !Ok(c)) { foreach (Ammo a in ammo) if (a?.rb != null) a.rb.useGravity = true; yield break; }
            Vector3 p = Chest(t);
            // Velocity is 12 × the offset, covering it in about 1/12 s, which matches the 0.08 s
            // wait before the impact effects.
            foreach (Ammo a in ammo) if (a?.rb != null) { a.rb.velocity = (p - a.rb.position) * 12f; a.rb.useGravity = true; }
            yield return new WaitForSeconds(.08f);
            if (!MC_PFx.Alive(t)) yield break;
            p = Chest(t);
            MC_Vfx.HitStop(.08f);
            MC_HeroFx.ImpactFrame(p, col, 1f);
            MC_FxPlus.Glow(p, Color.white, 2.5f, .1f, true);
            MC_FxPlus.Shockwave(p, .2f, 4f, A(col, .6f), .3f);
            MC_Vfx.Burst(p, A(new Color(.5f, .45f, .4f), .9f), 25, 8f, .3f, .6f, 1f, .4f);
            MC_Crush2.Squash(t, .5f, .6f, false);
            // Outward from the caster and tipped downward, then normalised, so the knockback of 18
            // drives the target into the ground.
            Vector3 pin = (Flat(t.mainRig.position - c.Pos) + Vector3.down * .6f).normalized; // into the ground
            MC_AnimeKit.Hurt(c, t, c.amount * Boost(c), pin * 18f, 0f);
            MC_CamShake.Shake(.25f, .25f);
            yield return new WaitForSeconds(.35f);
            // Crater radius is 1.6 + 0.4 × stage, appearing 0.35 s after the hit.
            if (MC_PFx.Alive(t)) MC_Vfx.Crater(MC_PFx.Ground(t.mainRig.position), 1.6f + .4f * Stage(c));
        }

        // Stage 1 Ink Lash: red tendrils reach out from the ground, strike the
        // nearest foes and drag them toward the caster.
        private static IEnumerator InkLash(MC_AbilityCtx c)
        {
            // Lash count is 1–8, and the search radius is at least 3 m.
            int n = Mathf.Clamp(c.count, 1, 8);
            float span = Mathf.Max(3f, c.radius);
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, span);
            if (foes.Count == 0) yield break;
            // Nearest first, so the early lashes go to the closest foes.
            foes.Sort((DataHandler x, DataHandler y) =>
                (x.mainRig.position - c.Pos).sqrMagnitude.CompareTo((y.mainRig.position - c.Pos).sqrMagnitude));
            Pose(c, MC_PoseLib.Arch.SoulGrabUnder, .15f, .6f, "Mob Lash");
            var root = MC_PFx.Ground(c.Pos);
            MC_FxPlus.GroundGlow(null, root, A(InkRed, .6f), 2.5f, 1f);
            // Targets cycle through the sorted list, and no foe gets more than two lashes.
            // Example: 3 foes with count 8 give 6 lashes, nearest, second, third, then the same
            // order again. Each lash runs as its own coroutine, 0.1 s apart.
            for (int i = 0; i < n && i < foes.Count * 2; i++)
            {
                R.StartCoroutine(Lash(c, foes[i % foes.Count], root, c.amount * Boost(c), i));
                yield return new WaitForSeconds(.1f);
            }
        }

        /// <summary>
        /// The tendril reaches the target in 0.18 s, strikes, then drags the target toward the
        /// caster for 0.4 s.
        /// </summary>
        private static IEnumerator Lash(MC_AbilityCtx c, DataHandler t, Vector3 root, float dmg, int seed)
        {
            // Even and odd seeds bow to opposite sides, so consecutive lashes fan out.
            float side = seed % 2 == 0 ? 1f : -1f;
            float k = 0f;
            while (k < 1f && MC_PFx.Alive(t))
            {
                k += Time.deltaTime / .18f;
                Vector3 tip = Vector3.Lerp(root, Chest(t), Mathf.Min(1f, k));
                // d is the flattened reach direction and sx the horizontal sideways axis, flipped
                // by side.
                Vector3 d = Flat(tip - root), sx = Vector3.Cross(Vector3.up, d) * side;
                Vector3[] pts = new Vector3[8];
                for (int j = 0; j < 8; j++)
                {
                    float u = j / 7f;
                    // The sine term is zero at both ends and peaks mid-way: 1.4 m sideways and 1.2
                    // m up.
                    pts[j] = Vector3.Lerp(root, tip, u) + sx * Mathf.Sin(u * Mathf.PI) * 1.4f
                        + Vector3.up * Mathf.Sin(u * Mathf.PI) * 1.2f; // arced, like a flung paint tendril
                }
                // A dark, wide underlay with a thinner red line drawn over it.
                MC_FxPlus.Beam(pts, new Color(.08f, 0f, .02f, .95f), .22f, .12f, .3f);
                MC_FxPlus.Beam(pts, A(InkRed, .85f), .12f, .14f, .3f);
                yield return null;
            }
            if (!MC_PFx.Alive(t)) yield break;
            // No knockback here, because the drag loop below does the moving.
            MC_AnimeKit.Hurt(c, t, dmg, Vector3.zero, 1f);
            MC_SeriesLook.Blood(Chest(t), .4f);
            MC_FxPlus.Glow(Chest(t), InkRed, 1.2f, .15f, false);
            float end = Time.time + .4f;
            while (Time.time < end && MC_PFx.Alive(t) && Ok(c))
            {
                // The drag goal is 1.5 m from the caster on the target's own side and 0.5 m up,
                // with stiffness 25.
                Hold(t, c.Pos + Flat(t.mainRig.position - c.Pos) * 1.5f + Vector3.up * .5f, 25f);
                MC_FxPlus.Beam(new[] { root + Vector3.up * .3f, Chest(t) }, A(InkRed, .8f), .1f, .05f, .7f);
                yield return null;
            }
        }

        /// <summary>
        /// Foes within 28 m are listed once. After a charge, n lances fire 0.06 s apart, each at
        /// the next foe in that list. Each lance pierces along its line and chains lightning to
        /// nearby foes.
        /// </summary>
        private static IEnumerator RainbowLances(MC_AbilityCtx c)
        {
            int n = Mathf.Clamp(c.count, 1, 7);
            float chain = Mathf.Max(2f, c.radius);
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, 28f);
            if (foes.Count == 0) yield break;
            Pose(c, MC_PoseLib.Arch.RainbowLift, .4f, .6f, "Mob Rainbow");
            // The charge has 8 steps of 0.05 s, the orbs growing each step, and only the last step
            // passes true to Glow.
            for (int i = 0; i < 8 && Ok(c); i++)
            {
                for (int l = 0; l < n; l++)
                {
                    // Lances fan out 0.5 rad apart centred on zero: n = 3 gives −0.5, 0 and 0.5.
                    float off = (l - (n - 1) * .5f) * .5f;
                    MC_FxPlus.Glow(c.Pos + Vector3.up * 1.6f + c.data.mainRig.transform.right * Mathf.Sin(off) * 1.4f
                        + Vector3.up * Mathf.Cos(off) * .6f, A(Hue(l / (float)n), .7f), .3f + i * .06f, .08f, i == 7);
                }
                yield return new WaitForSeconds(.05f);
            }
            float dmg = c.amount * Boost(c);
            HashSet<DataHandler> struck = new HashSet<DataHandler>();
            for (int i = 0; i < n && Ok(c); i++)
            {
                // The list is in the order Foes returned it, and it wraps when there are more
                // lances than foes. Foes that have died are skipped.
                DataHandler primary = foes[i % foes.Count];
                if (!MC_PFx.Alive(primary)) continue;
                Color col = Hue(i / (float)n);
                float off = (i - (n - 1) * .5f) * .5f;
                Vector3 muzzle = c.Pos + Vector3.up * 1.6f + c.data.mainRig.transform.right * Mathf.Sin(off) * 1.4f;
                Vector3 chest = Chest(primary);
                // The beam runs 4 m past the chest so it pierces foes behind.
                Vector3 d = (chest - muzzle).normalized, end = chest + d * 4f;
                LanceFx(muzzle, end, col, .35f, .3f);
                // Beam hits are not limited to once per cast; a foe on several lines is struck by
                // each lance.
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, (muzzle + end) * .5f, Vector3.Distance(muzzle, end) * .5f + 1f))
                    if (MC_AnimeKit.SegDist(Chest(foe), muzzle, end) < .9f)
                    {
                        MC_AnimeKit.Hurt(c, foe, dmg, d * 5f, 1f);
                        struck.Add(foe);
                    }
                // Chain lightning reaches foes within chain of the primary at half damage. The
                // struck set limits each foe to one chain hit per cast and excludes anyone a beam
                // already struck.
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, chest, chain))
                    if (foe != primary && struck.Add(foe))
                    {
                        MC_Vfx.Lightning(chest, Chest(foe), col, .07f, .3f, 8, .5f);
                        MC_Vfx.Lightning(chest, Chest(foe), Color.white, .03f, .25f, 8, .4f);
                        MC_AnimeKit.Hurt(c, foe, dmg * .5f, Vector3.zero, .5f);
                    }
                MC_CamShake.Shake(.1f, .12f);
                yield return new WaitForSeconds(.06f);
            }
        }

        /// <summary>
        /// A row of rock eruptions runs from the caster toward the aim point. Later ones are
        /// larger, and each foe is launched once.
        /// </summary>
        private static IEnumerator Pillars(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            float len = Mathf.Max(4f, c.radius);
            // Eruption count is 3–16, and the row is at least 4 m long.
            int n = Mathf.Clamp(c.count, 3, 16);
            Vector3 dir = Flat(Aim(c, t, len) - c.Pos);
            Color col = Tone(c);
            Pose(c, MC_PoseLib.Arch.FingerRaise, .25f, .8f, "Mob Raise");
            yield return new WaitForSeconds(.2f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            for (int i = 0; i < n && Ok(c); i++)
            {
                // u runs from 1/n to 1, so the last pillar lands at the full length. Example: n =
                // 4 and len = 8 place pillars at 2, 4, 6 and 8 m.
                float u = (i + 1f) / n;
                Vector3 p = MC_PFx.Ground(c.Pos + dir * len * u + Vector3.Cross(Vector3.up, dir) * UnityEngine.Random.Range(-.6f, .6f));
                // Size grows from about 0.6 to 1.1 and height from about 2.5 to 5 along the row.
                float size = .6f + u * .5f, h = 2.5f + u * 2.5f;
                R.StartCoroutine(MC_Crush2.Erupt(p, size, h, 0f, 1.6f, A(col, .6f), null, dir, 10f));
                MC_FxPlus.Shockwave(p, .2f, size * 2f, A(new Color(.5f, .45f, .4f), .5f), .3f);
                // Knockback is mostly upward (14), with 3 along the row.
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, p, size + 1f))
                    if (hit.Add(foe))
                        MC_AnimeKit.Hurt(c, foe, c.amount * Boost(c), dir * 3f + Vector3.up * 14f, 10f);
                MC_CamShake.Shake(.06f, .08f);
                yield return new WaitForSeconds(.07f);
            }
        }

        /// <summary>
        /// A wavy crack tears from the caster toward the aim point in steps. Each step cuts and
        /// trenches from the previous point, with side eruptions, occasional craters, debris and
        /// upward hits that land once per foe.
        /// </summary>
        private static IEnumerator PlanetCrack(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 50f);
            // The action's count sets the crack width here, at least 1.
            float len = Mathf.Max(8f, c.radius), width = Mathf.Max(1f, c.count);
            Vector3 dir = Flat(Aim(c, t, len) - c.Pos), side = Vector3.Cross(Vector3.up, dir);
            Color col = Tone(c);
            Pose(c, MC_PoseLib.Arch.FingerRaise, .45f, 1.4f, "Mob Raise");
            MC_HeroFx.Say(c.data, "...", Psy, .8f, .8f);
            MC_CamShake.Shake(.1f, .5f);
            yield return new WaitForSeconds(.45f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float gap = 1.5f;
            // Steps are about one per 1.5 m, clamped to 6–40: a 12 m crack takes 8.
            int steps = Mathf.Clamp(Mathf.RoundToInt(len / gap), 6, 40);
            Vector3 last = MC_PFx.Ground(c.Pos + dir * 1f);
            for (int i = 1; i <= steps && Ok(c); i++)
            {
                float u = (float)i / steps;
                // The sine wobble swings 0.8 m sideways, 9 rad over the whole length, about 1.4
                // waves.
                Vector3 p = MC_PFx.Ground(c.Pos + dir * len * u + side * Mathf.Sin(u * 9f) * .8f);
                MC_HeroFx.Cut(last, p, A(col, .9f), width * .25f);
                MC_HeroFx.Trench(last, p, width * .6f, A(col, .5f));
                // Every second step raises rocks on both sides, each pushed outward.
                if (i % 2 == 0)
                {
                    for (int s = -1; s <= 1; s += 2)
                        R.StartCoroutine(MC_Crush2.Erupt(p + side * s * width * .6f, width * .45f, 1.6f, 0f, 2.2f,
                            A(col, .4f), null, side * s, 25f));
                }
                // A crater every sixth step.
                if (i % 6 == 0) MC_Vfx.Crater(p, 2.2f);
                MC_FxPlus.Glow(p + Vector3.up * .3f, A(col, .7f), width, .2f, false);
                MC_Vfx.Burst(p + Vector3.up * .2f, A(new Color(.45f, .4f, .35f), .9f), 6, 6f, .3f, .6f, 1.5f, width * .4f);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, p, width + .8f))
                    if (hit.Add(foe))
                        MC_AnimeKit.Hurt(c, foe, c.amount * Boost(c),
                            side * Mathf.Sign(Vector3.Dot(foe.mainRig.position - p, side)) * 4f + Vector3.up * 16f, 12f);
                MC_Impact.Break(p + Vector3.up * .5f, Vector3.up, 30f, c.data);
                MC_CamShake.Shake(.12f, .1f);
                last = p;
                yield return new WaitForSeconds(.035f);
            }
            // The closing bass plays at the last point reached, which is short of the full length
            // if the caster died.
            MC_Feel.PlayBass(last);
        }

        // Stage 3: the rainbow detonation ring with a drifting-debris start.
        private static IEnumerator Nova(MC_AbilityCtx c)
        {
            // Radius is at least 4 m, and the charge is the duration clamped to 0.6–4 s.
            float r = Mathf.Max(4f, c.radius), charge = Mathf.Clamp(c.duration, .6f, 4f);
            Pose(c, MC_PoseLib.Arch.TelekinesisCharge, .4f, charge + .5f, "Mob Nova");
            // Rooted and kept upright slightly longer than the charge, covering the release.
            MC_AnimeKit.Root(c, charge + .3f);
            MC_StayUpright.For(c.data, charge + .6f);
            MC_CombatHud.Tint(new Color(.15f, .1f, .2f), charge + .5f);
            var drift = new List<Ammo>();
            // Three pieces are lifted within 0.7 r and drift upward during the charge, then are
            // flung out by the blast.
            for (int i = 0; i < 3; i++) drift.Add(Lift(c.Pos, r * .7f, UnityEngine.Random.Range(.4f, .8f)));
            MC_FxAnim sphere = MC_FxPlus.GlowPiece(c.Pos + Vector3.up, Color.white, 1f, charge + .3f, false);
            // Health is recorded at the start of the charge to detect interruption.
            float hp = c.data.health, t0 = Time.time;
            while (Time.time < t0 + charge && Ok(c))
            {
                float k = (Time.time - t0) / charge;
                // The caster floats from 1 m to 2 m above the ground as the charge fills.
                Hold(c.data, MC_PFx.Ground(c.Pos) + Vector3.up * (1f + k), 30f);
                Color cur = Hue(Time.time * .8f, .45f);
                // The charging sphere grows from 1.5 to r/2 and cycles its hue.
                if (sphere != null) { sphere.colour = A(cur, .5f); sphere.transform.localScale = Vector3.one * Mathf.Lerp(1.5f, r * .5f, k); }
                MC_FxPlus.Glow(c.Pos + Vector3.up, A(cur, .4f), Mathf.Lerp(1f, r * .4f, k), .06f, false);
                Vector3 p = c.Pos + UnityEngine.Random.onUnitSphere * r * .6f;
                MC_FxPlus.Beam(new[] { p, Vector3.Lerp(p, c.Pos + Vector3.up, .6f) }, A(Hue(UnityEngine.Random.value), .6f), .05f, .15f, .7f);
                foreach (Ammo a in drift) if (a?.rb != null) Steer(a, a.rb.position + Vector3.up * .5f + UnityEngine.Random.insideUnitSphere * .2f, 2f);
                // The charge is cancelled if health has fallen more than 20% of max since it
                // began. Example: max 1000, starting at 800, it breaks below 600.
                if (c.data.health < hp - c.data.maxHealth * .2f)
                {
                    MC_FloatText.Show(c.data.mainRig.transform, "INTERRUPTED", Color.white);
                    foreach (Ammo a in drift) if (a?.rb != null) a.rb.useGravity = true;
                    yield break;
                }
                yield return null;
            }
            if (!Ok(c)) { foreach (Ammo a in drift) if (a?.rb != null) a.rb.useGravity = true; yield break; }
            Vector3 here = c.Pos + Vector3.up;
            MC_Vfx.HitStop(.12f);
            MC_HeroFx.ImpactFrame(here, Hue(Time.time), 1.4f);
            MC_CombatHud.Flash(Color.white, .6f, .25f);
            // Six rings from 0.7 r to 1.3 r, each a sixth further around the hue wheel and
            // slightly slower.
            for (int i = 0; i < 6; i++)
                MC_FxPlus.Shockwave(MC_PFx.Ground(here), .5f, r * (.7f + i * .12f), A(Hue(i / 6f), .55f), .5f + i * .06f);
            MC_FxPlus.Glow(here, Color.white, r * .8f, .25f, true);
            MC_Vfx.Flash(here, Color.white, r * 3f, 8f, .4f);
            MC_Waves.Ring(here, r * 1.5f, .6f, .2f);
            MC_Vfx.Crater(MC_PFx.Ground(here), Mathf.Min(5f, r * .4f));
            MC_CamShake.Shake(.6f, .5f);
            MC_Feel.PlayBass(here);
            foreach (Ammo a in drift)
                if (a?.rb != null) { a.rb.useGravity = true; a.rb.velocity = (a.rb.position - here).normalized * 30f + Vector3.up * 6f; }
            for (int i = 0; i < 8; i++)
            {
                // Eight breaks, one every 45°, at half the radius.
                Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                MC_Impact.Break(here + d * r * .5f, d, 40f, c.data);
            }
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, here, r))
            {
                // Falloff goes from 1 at the centre to 0.4 at the edge; a foe at r/2 gets 0.7 of
                // both damage and knockback.
                float fall = 1f - Mathf.Clamp01(Vector3.Distance(foe.mainRig.position, here) / r) * .6f;
                MC_AnimeKit.Hurt(c, foe, c.amount * fall * Boost(c), Flat(foe.mainRig.position - here) * 20f * fall, 8f);
            }
        }

        // Stage 4: a black hole pulls foes and debris in, then bursts and
        // slams everything inside the radius down.
        private static IEnumerator Collapse(MC_AbilityCtx c)
        {
            // A black hole forms between the caster and a target and pulls in foes and debris for
            // a fixed 1.8 s. Then it bursts, scattering the debris and hitting every foe inside
            // the radius downward.
            float r = Mathf.Max(5f, c.radius);
            DataHandler t = MC_AnimeKit.Target(c, r * 1.5f);
            // 60% of the way toward the target, or 6 m ahead without one, and 3 m up.
            Vector3 core = (t != null ? Vector3.Lerp(c.Pos, t.mainRig.position, .6f) : c.Pos + Flat(c.data.mainRig.transform.forward) * 6f) + Vector3.up * 3f;
            float secs = 1.8f;
            Pose(c, MC_PoseLib.Arch.TricepLift, .3f, secs + .4f, "Mob Collapse");
            MC_CombatHud.Tint(new Color(0f, 0f, 0f), secs + .4f);
            GameObject hole = MC_Vfx.Orb(Color.black, 1.2f, true);
            hole.transform.position = core;
            MC_FxAnim rim = MC_FxPlus.GlowPiece(core, Color.white, 2.5f, secs + .2f, false);
            var ammo = new List<Ammo>();
            // Four pieces are lifted around a point 3 m below the core, the height the caster
            // stands at.
            for (int i = 0; i < 4; i++) ammo.Add(Lift(core + Vector3.down * 3f, r, UnityEngine.Random.Range(.5f, .9f)));
            float t0 = Time.time;
            while (Time.time < t0 + secs && Ok(c))
            {
                float k = (Time.time - t0) / secs;
                if (rim != null) rim.colour = A(Hue(Time.time * 1.2f, .6f), .7f);
                hole.transform.localScale = Vector3.one * Mathf.Lerp(.5f, 2.2f, k);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, core, r))
                {
                    // Pull stiffness rises from 8 to 40; foes entering the radius mid-pull are
                    // caught too.
                    Hold(foe, core, Mathf.Lerp(8f, 40f, k));
                    MC_TimedBuff.For(foe)?.Set("mc_collapse", .3f, -.5f, 0f, .3f);
                }
                // Debris steering gain rises from 3 to 9 as the pull tightens.
                foreach (Ammo a in ammo) Steer(a, core + UnityEngine.Random.insideUnitSphere * .6f, 3f + 6f * k);
                if (UnityEngine.Random.value < .5f)
                {
                    Vector3 p = core + UnityEngine.Random.onUnitSphere * r * .7f;
                    MC_FxPlus.Beam(new[] { p, Vector3.Lerp(p, core, .7f) }, A(Hue(UnityEngine.Random.value), .7f), .05f, .12f, .7f);
                }
                yield return null;
            }
            // There is no early exit after the loop: the burst follows whether the loop ran its
            // full time or ended because Ok failed.
            if (hole != null) UnityEngine.Object.Destroy(hole);
            MC_Vfx.HitStop(.15f);
            MC_HeroFx.ImpactFrame(core, Color.white, 1.6f);
            MC_CombatHud.Flash(Color.white, .8f, .3f);
            MC_FxPlus.Glow(core, Color.white, r, .3f, true);
            for (int i = 0; i < 5; i++)
                MC_FxPlus.Shockwave(MC_PFx.Ground(core), .3f, r * (.6f + i * .15f), A(Hue(i / 5f), .6f), .5f);
            MC_Vfx.Crater(MC_PFx.Ground(core), Mathf.Min(6f, r * .35f));
            MC_CamShake.Shake(.8f, .6f);
            MC_Feel.PlayBass(core);
            foreach (Ammo a in ammo)
                if (a?.rb != null) { a.rb.useGravity = true; a.rb.velocity = UnityEngine.Random.onUnitSphere * 12f + Vector3.up * 6f; }
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, core, r))
            {
                // Every foe in the radius is knocked straight down with force 8 and squashed.
                MC_AnimeKit.Hurt(c, foe, c.amount * Boost(c), Vector3.down * 8f, 0f);
                MC_Crush2.Squash(foe, .6f, .7f, false);
            }
        }

        // ------------------------------------------------------------------ support techniques

        // Every non-offensive technique: pose and look here, the effect in the other kits.
        private static bool Support(MC_AbilityCtx c, AbAction a)
        {
            // Each case only plays a pose or a visual.
            switch (a.Name)
            {
                case "Psychic Barrier":
                    Pose(c, MC_PoseLib.Arch.HugOpen, .15f, .8f, "Mob Barrier");
                    R.StartCoroutine(BarrierLook(c));
                    break;
                case "Spoon Bend":
                    Pose(c, MC_PoseLib.Arch.FingerPoint, .2f, .7f, "Mob Point");
                    R.StartCoroutine(Spoon(c));
                    break;
                case "Psychic Hold":
                    Pose(c, MC_PoseLib.Arch.TelekinesisCharge, .2f, Mathf.Max(1f, c.duration), "Mob Hold");
                    MC_HeroFx.Say(c.data, "Please stop.", Psy, .7f, 1.2f);
                    MC_Waves.Ring(c.Pos, Mathf.Max(2f, c.radius), .4f, .1f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), .3f, Mathf.Max(2f, c.radius), A(Psy, .5f), .5f);
                    break;
                case "Gentle Push":
                    Pose(c, MC_PoseLib.Arch.HugOpen, .12f, .5f, "Mob Push");
                    MC_Waves.Ring(c.Pos, Mathf.Max(2f, c.radius), .5f, .08f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(c.Pos), .5f, Mathf.Max(2f, c.radius), A(Psy, .35f), .6f);
                    break;
                case "Body Improvement Club":
                    Pose(c, MC_PoseLib.Arch.BicepSwell, .2f, .8f, "Mob Flex");
                    MC_HeroFx.Say(c.data, "Body Improvement Club!", new Color(1f, .85f, .6f), .8f, 1.4f);
                    R.StartCoroutine(Sweat(c, Mathf.Max(1f, c.duration)));
                    break;
                case "Dimple":
                    // Dimple plays a pose with no name.
                    Pose(c, MC_PoseLib.Arch.FingerPoint, .2f, .5f, null);
                    break;
                case "Mob 100%":
                    // The 100% watcher starts only when MC_MobKit.IsClassic returns false for this
                    // name.
                    if (!MC_MobKit.IsClassic(c, a.Name)) R.StartCoroutine(HundredWatch(c));
                    break;
            }
            // The first kit to return true wins and the rest are not asked; that result goes back
            // to Run.
            return MC_Redo.Run(c, a) || MC_MobKit.Run(c, a) || MC_MobRageKit.Run(c, a);
        }

        /// <summary>
        /// Runs for at least 0.5 s, adding a pale sparkle every 0.15 s around the caster.
        /// </summary>
        private static IEnumerator BarrierLook(MC_AbilityCtx c)
        {
            float end = Time.time + Mathf.Max(.5f, c.duration);
            MC_FxPlus.Glow(c.Pos, Color.white, 3f, .1f, true);
            MC_Waves.Ring(c.Pos, 2f, .3f, .06f);
            while (Time.time < end && Ok(c))
            {
                MC_FxPlus.Glow(c.Pos + UnityEngine.Random.onUnitSphere * 1.5f, A(Hue(UnityEngine.Random.value, .25f), .5f), .5f, .25f, false);
                yield return new WaitForSeconds(.15f);
            }
        }

        /// <summary>
        /// Builds a small steel spoon, holds it 0.3 m above the hand facing forward, and bends its
        /// neck partway through.
        /// </summary>
        private static IEnumerator Spoon(MC_AbilityCtx c)
        {
            GameObject root = new GameObject("MC_Spoon");
            // The root is destroyed after 1.6 s, just after the 1.4 s loop, even if the caster
            // dies.
            UnityEngine.Object.Destroy(root, 1.6f);
            // A new material is made each cast and destroyed 2 s later, after the spoon is gone.
            Material steel = new Material(Shader.Find("Standard")) { color = new Color(.85f, .87f, .9f) };
            steel.SetFloat("_Metallic", .9f);
            steel.SetFloat("_Glossiness", .85f);
            Piece(root.transform, PrimitiveType.Cube, steel, new Vector3(0f, -.08f, 0f), new Vector3(.025f, .16f, .01f));
            Transform neck = new GameObject("neck").transform;
            neck.SetParent(root.transform, false);
            Piece(neck, PrimitiveType.Cube, steel, new Vector3(0f, .06f, 0f), new Vector3(.022f, .12f, .01f));
            Piece(neck, PrimitiveType.Sphere, steel, new Vector3(0f, .15f, 0f), new Vector3(.05f, .07f, .02f));
            float t = 0f;
            while (t < 1.4f && root != null && Ok(c))
            {
                t += Time.deltaTime;
                root.transform.position = RHand(c.data) + Vector3.up * .3f;
                root.transform.rotation = Quaternion.LookRotation(c.data.mainRig.transform.forward);
                // Mathf.SmoothStep clamps its input, so the neck stays straight until 0.3 s, eases
                // to 150° by 0.8 s, then holds.
                neck.localEulerAngles = new Vector3(Mathf.SmoothStep(0f, 150f, (t - .3f) / .5f), 0f, 0f);
                if (t > .3f && t < .8f) MC_FxPlus.Glow(root.transform.position, A(Psy, .5f), .25f, .05f, false);
                yield return null;
            }
            UnityEngine.Object.Destroy(steel, 2f);
        }

        /// <summary>
        /// Cool-blue streaks rise from the caster every 0.25 s for secs.
        /// </summary>
        private static IEnumerator Sweat(MC_AbilityCtx c, float secs)
        {
            float end = Time.time + secs;
            while (Time.time < end && Ok(c))
            {
                MC_FxPlus.Streaks(c.Pos + Vector3.up * 1.1f, new Color(.7f, .85f, 1f), 2, 2f, .4f, .04f, 2f);
                yield return new WaitForSeconds(.25f);
            }
        }

        // Units already waiting for their rage stage before going to 100%.
        private static readonly HashSet<DataHandler> watching = new HashSet<DataHandler>();

        // Waits until the unit reaches the first rage stage, then runs the 100% mode once.
        private static IEnumerator HundredWatch(MC_AbilityCtx c)
        {
            // HashSet.Add returns false when this unit is already waiting, so repeated casts do
            // not start a second watcher.
            if (!watching.Add(c.data)) yield break;
            float give = Time.time + 120f; // the rite can wait out a whole fight
            while (Ok(c) && Stage(c) < 1 && Time.time < give) yield return new WaitForSeconds(.2f);
            // Hundred runs nested inside this coroutine, so the unit leaves the waiting set only
            // after the 100% mode ends.
            if (Ok(c) && Stage(c) >= 1) yield return Hundred(c);
            // Once removed, the unit can start another watcher on a later cast.
            watching.Remove(c.data);
        }

        /// <summary>
        /// Lasts up to 14 s, ending early if the caster dies or drops below stage 1. While active
        /// it hovers the caster, keeps up to five floating pieces circling, and throws the oldest
        /// one every 1.4 s.
        /// </summary>
        private static IEnumerator Hundred(MC_AbilityCtx c)
        {
            MC_HeroFx.Say(c.data, "100%", Color.white, 1.4f, 2f);
            MC_Vfx.HitStop(.12f);
            MC_CombatHud.Flash(Color.white, .6f, .3f);
            MC_FxPlus.Pillar(c.Feet, A(Psy, .8f), 1.6f, 30f, 2f);
            MC_FxPlus.Shockwave(c.Feet, .5f, 10f, A(Psy, .6f), .7f);
            MC_Waves.Ring(c.Pos, 10f, .6f, .2f);
            MC_CamShake.Shake(.5f, .8f);
            MC_Feel.PlayBass(c.Pos);
            Pose(c, MC_PoseLib.Arch.FlexThrowOpen, .4f, 1.2f, "Mob Hundred");
            float len = 14f;
            MC_StayUpright.For(c.data, len);
            MC_FxPlus.Puffs(c.data.mainRig.transform, A(Psy, .45f), len, 30f, 1.2f, 3.5f);
            MC_FxPlus.Flames(c.data.mainRig.transform, A(Color.white, .8f), len, 50f, 3.2f, .5f, .5f);
            var orbit = new List<Ammo>();
            // Lifting starts at once; the first throw waits 1.5 s so pieces can gather.
            float nextLift = Time.time, nextThrow = Time.time + 1.5f, end = Time.time + len;
            while (Time.time < end && Ok(c) && Stage(c) >= 1)
            {
                Vector3 g = MC_PFx.Ground(c.Pos);
                // Hover: below 1.4 m above ground, the push is the shortfall × 18 × frame time,
                // damped by 5% of vertical speed. Example: at 0.4 m the shortfall is 1.
                if (c.Pos.y - g.y < 1.4f)
                    MC_UnitOps.Impulse(c.data, Vector3.up * (1.4f - (c.Pos.y - g.y)) * 18f * Time.deltaTime
                        - Vector3.up * c.data.mainRig.velocity.y * .05f);
                // Drops pieces whose body is gone, for example built rocks removed by their 14 s
                // timer.
                orbit.RemoveAll((Ammo a) => a?.rb == null);
                // One new piece every 0.6 s, up to five.
                if (Time.time >= nextLift && orbit.Count < 5)
                {
                    nextLift = Time.time + .6f;
                    orbit.Add(Lift(c.Pos, 14f, UnityEngine.Random.Range(.4f, .8f)));
                }
                for (int i = 0; i < orbit.Count; i++)
                {
                    // Pieces are spaced evenly on a 3.2 m ring turning at 1.2 rad/s, bobbing half
                    // a metre at twice the angle.
                    float ph = i * Mathf.PI * 2f / Mathf.Max(1, orbit.Count) + Time.time * 1.2f;
                    Steer(orbit[i], c.Pos + new Vector3(Mathf.Cos(ph) * 3.2f, 1.2f + Mathf.Sin(ph * 2f) * .5f, Mathf.Sin(ph) * 3.2f), 5f);
                    Shimmer(orbit[i].rb.position, Psy, orbit[i].size);
                }
                // The throw timer resets every 1.4 s even when no foe is found.
                if (Time.time >= nextThrow && orbit.Count > 0)
                {
                    nextThrow = Time.time + 1.4f;
                    DataHandler foe = MC_AnimeKit.Target(c, 30f);
                    if (foe != null)
                    {
                        // The oldest piece is removed from the ring so Hurl alone steers it.
                        // Damage is 60 + 40 × stage, so 100 at stage 1.
                        Ammo a = orbit[0];
                        orbit.RemoveAt(0);
                        R.StartCoroutine(Hurl(c, a, foe, 60f + 40f * Stage(c), Psy));
                    }
                }
                if (UnityEngine.Random.value < .15f)
                    MC_FxPlus.Glow(c.Pos + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up,
                        A(Hue(UnityEngine.Random.value, .2f), .5f), .4f, .3f, true);
                yield return null;
            }
            // Pieces still circling get gravity back and fall when the mode ends.
            foreach (Ammo a in orbit) if (a?.rb != null) a.rb.useGravity = true;
        }
    }
}
