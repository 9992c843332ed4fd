/*
 * Turns an ability's name into a running coroutine. Each ability builds short-lived creatures and
 * props out of Unity primitives, plays effects, and damages, moves or buffs the bodies that the
 * helper kits return. Run validates the context, picks the coroutine by exact name and starts it
 * on the shared runner R. From then on, each coroutine advances one frame or one timed wait at a
 * time, and most of them re-check that the caster or target is still alive after each wait. Every
 * spawned prop hangs off a Root object that destroys itself after a set lifetime, so a coroutine
 * that stops early still leaves nothing behind for long. The domain abilities hand a lambda to
 * MC_AnimeKit.Domain, and that lambda keeps its timers and flags in captured locals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Jujutsu Kaisen, original takes: Yuji's Black Flash cycle, Megumi's shikigami, Mahito's
    /// soul art, Jogo's lava, and Hakari's slot machine. Bodies are built from primitives so nothing
    /// hangs on someone else's rig, and every loop is time-boxed.</summary>
    public static class MC_JJK
    {
        /// <summary>
        /// The palette is shared by every ability here. Wherever a translucent version is needed,
        /// the alpha is swapped in through A rather than stored as a separate colour.
        /// </summary>
        static readonly Color CursedBlue = new Color(0.35f, 0.55f, 1f);
        static readonly Color BlackRed = new Color(0.9f, 0.05f, 0.1f);
        static readonly Color Shade = new Color(0.03f, 0.03f, 0.05f);
        static readonly Color Flesh = new Color(0.62f, 0.42f, 0.42f);
        static readonly Color SoulBlue = new Color(0.55f, 0.75f, 1f);
        static readonly Color Lava = new Color(1f, 0.42f, 0.08f);
        static readonly Color Rock = new Color(0.16f, 0.13f, 0.12f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
        static readonly Color FeverCol = new Color(0.35f, 1f, 0.55f);
        /// <summary>
        /// Cache of generated materials, keyed by the text of both colours plus the gloss value.
        /// Parts that look the same reuse one Material instead of creating a new one per primitive.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        /// <summary>
        /// Every coroutine in this class is started through this runner, so their lifetime is tied
        /// to that host object and not to the spawned props.
        /// </summary>
        static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }

        /// <summary>
        /// Returns false when the context is incomplete or the name is unknown. It returns true as
        /// soon as the coroutine is started, long before the ability finishes.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // The coroutines dereference c.data.mainRig almost at once, so a missing rig is
            // rejected here rather than inside a started coroutine.
            if (a == null || c == null || c.data == null || c.data.mainRig == null) { return false; }
            IEnumerator co;
            // The match is on the exact name string, so a change in spelling or case on the action
            // side makes Run return false.
            switch (a.Name)
            {
                case "Divergent Fist": co = Divergent(c); break;
                case "Black Flash": co = BlackFlash(c); break;
                case "Black Flash Chain": co = FlashChain(c); break;
                case "Divine Dogs": co = Dogs(c); break;
                case "Nue": co = NueDive(c); break;
                case "Max Elephant": co = Elephant(c); break;
                // These three abilities also receive the action name, which they use as the key
                // when reading their per-ability options (t1, o1, o2).
                case "Chimera Shadow Garden": co = Garden(c, a.Name); break;
                case "Body Repel": co = Repel(c); break;
                case "Polymorphic Soul Isomer": co = Isomer(c); break;
                case "Self-Embodiment of Perfection": co = Perfection(c); break;
                case "Ember Insects": co = Insects(c); break;
                case "Disaster Flames - Volcano": co = Volcano(c); break;
                case "Maximum Meteor": co = Meteor(c); break;
                case "Coffin of the Iron Mountain": co = Coffin(c); break;
                case "Jackpot": co = Jackpot(c); break;
                case "Idle Death Gamble": co = Gamble(c, a.Name); break;
                case "Deadly Sentencing": co = Sentencing(c, a.Name); break;
                default: return false;
            }
            // The coroutine is started only after a case has matched; the default case returns
            // before this line, so an unknown name starts nothing.
            R.StartCoroutine(co);
            return true;
        }

        // ---------------------------------------------------------------- shared bits

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// Returns a copy of the colour with only the alpha replaced; the RGB channels, including
        /// any values above 1 used for glow, are kept.
        /// </summary>
        static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
        /// <summary>
        /// Aim point for hits and effects: 0.2 units above the main rig position.
        /// </summary>
        static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.2f; }
        /// <summary>
        /// Falls back to a point beside the chest, 0.4 to the rig's right and 0.3 forward, when the
        /// data has no right-hand transform.
        /// </summary>
        static Vector3 RHand(DataHandler d) { return d.rightHand != null ? d.rightHand.position : Chest(d) + d.mainRig.transform.right * 0.4f + d.mainRig.transform.forward * 0.3f; }
        /// <summary>
        /// Liveness check for the caster. Coroutines call it after their waits so that a dead
        /// caster ends the ability.
        /// </summary>
        static bool Ok(MC_AbilityCtx c) { return MC_PFx.Alive(c.data); }
        /// <summary>
        /// Every pose here is played with the same fixed 1f for the third timing argument; only
        /// wind-up and hold vary per call.
        /// </summary>
        static void Pose(MC_AbilityCtx c, MC_PoseLib.Arch arch, float wind, float hold, string name) { MC_PoseLib.Play(c.data, arch, wind, 1f, hold, name); }

        /// <summary>
        /// With a target, this returns the target's rig position. Without one, it returns a point
        /// dist ahead of the caster along the flattened facing, so aimed abilities still land
        /// somewhere.
        /// </summary>
        static Vector3 Aim(MC_AbilityCtx c, DataHandler t, float dist)
        {
            return t != null ? t.mainRig.position : c.Pos + Flat(c.data.mainRig.transform.forward) * dist;
        }

        /// <summary>
        /// Example: two calls with the same Shade colour, black glow and gloss 0.9 produce the same
        /// key and share one material.
        /// </summary>
        static Material Mat(Color col, Color glow, float gloss = 0.2f)
        {
            string key = col.ToString() + glow.ToString() + gloss;
            Material m;
            // The m == null test uses Unity's overloaded equality, so a cached material that has
            // since been destroyed is rebuilt instead of returned.
            if (!mats.TryGetValue(key, out m) || m == null)
            {
                // Built on the built-in Standard shader, whose _Glossiness and _EmissionColor
                // properties are set below.
                m = new Material(Shader.Find("Standard"));
                m.color = col; m.SetFloat("_Glossiness", gloss);
                // Emission is switched on only when some glow channel exceeds 0.01, so Color.black
                // glows stay plain, non-emissive materials.
                if (glow.maxColorComponent > 0.01f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", glow); }
                mats[key] = m;
            }
            return m;
        }

        // ---------------------------------------------------------------- beast building blocks

        /// <summary>Low-poly part on a parent. Local pivots make gaits and lunges readable.</summary>
        static Transform Part(Transform parent, PrimitiveType type, Material m, Vector3 pos, Vector3 scale, Vector3 rot = default(Vector3))
        {
            // Builds one visible piece of a prop and returns its transform, so callers can keep it
            // and animate it.
            GameObject g = GameObject.CreatePrimitive(type);
            // The primitive's collider is removed, so beast parts never push or block units; all
            // damage here comes from explicit foe queries instead.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            Renderer r = g.GetComponent<Renderer>(); r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // worldPositionStays is false, so pos, rot and scale below are read in the parent's
            // local space, including the root's overall scale.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos; g.transform.localEulerAngles = rot; g.transform.localScale = scale;
            return g.transform;
        }

        /// <summary>
        /// Empty transform used as a joint. Rotating it swings every child Part around this point
        /// instead of around the part's centre.
        /// </summary>
        static Transform Pivot(Transform parent, Vector3 pos, Vector3 rot = default(Vector3))
        {
            Transform piv = new GameObject("pivot").transform;
            piv.SetParent(parent, false); piv.localPosition = pos; piv.localEulerAngles = rot;
            return piv;
        }

        /// <summary>
        /// The root faces the flattened face direction, and Destroy with a delay removes it after
        /// life seconds even if the animating coroutine stops.
        /// </summary>
        static Transform Root(string name, Vector3 at, Vector3 face, float scale, float life)
        {
            GameObject g = new GameObject("MC_JJK_" + name);
            g.transform.position = at;
            // Flat keeps the root upright: even a face vector that points up or down yields a
            // level heading, and a nearly vertical one yields world forward.
            g.transform.rotation = Quaternion.LookRotation(Flat(face), Vector3.up);
            g.transform.localScale = Vector3.one * scale;
            UnityEngine.Object.Destroy(g, life);
            return g.transform;
        }

        /// <summary>Dark growing ellipse on the ground; the kit leans on this kind of cue a lot.</summary>
        static IEnumerator Puddle(Vector3 ground, float radius, float seconds)
        {
            // The root's own lifetime is seconds + 1, a fallback in case this loop is never
            // finished.
            Transform p = Root("Puddle", ground + Vector3.up * 0.03f, Vector3.forward, 1f, seconds + 1f);
            // Both discs start at 0.1 scale; the loop below overwrites the scale on the first
            // frame.
            Transform disc = Part(p, PrimitiveType.Cylinder, Mat(Shade, Color.black, 0.9f), Vector3.zero, new Vector3(0.1f, 0.005f, 0.1f));
            Transform rim = Part(p, PrimitiveType.Cylinder, Mat(new Color(0.08f, 0.08f, 0.14f), new Color(0.05f, 0.07f, 0.25f), 0.9f), Vector3.down * 0.004f, new Vector3(0.1f, 0.004f, 0.1f));
            float t = 0f;
            // Ends when the time runs out or the root is destroyed from outside.
            while (t < seconds && p != null)
            {
                t += Time.deltaTime;
                // Once the fight stops, the remaining time is cut to 0.35 s, just enough for the
                // fade-out ramp below to play.
                if (seconds - t > 0.35f && !MC_AnimeKit.FightOn()) { seconds = t + 0.35f; }
                // The fade-in covers the first 0.25 s and the fade-out the last 0.35 s. With
                // seconds = 1.2, t = 0.1 gives 0.4; t = 1.0 gives 1 × 0.2 / 0.35 ≈ 0.57.
                float grow = Mathf.Min(1f, t / 0.25f) * Mathf.Min(1f, (seconds - t) / 0.35f);
                // The Unity cylinder is one unit across at scale 1, so doubling the radius gives
                // the scale for that width. A 3 % wobble at about 1.1 Hz keeps the pool alive.
                float r = radius * 2f * grow * (1f + Mathf.Sin(t * 7f) * 0.03f);
                // The rim is scaled 12 % wider and sits just under the disc, so only its edge
                // shows as a blue-tinted ring.
                disc.localScale = new Vector3(r, 0.005f, r * 0.92f); rim.localScale = new Vector3(r * 1.12f, 0.004f, r * 1.05f);
                yield return null;
            }
            // Removed at once rather than waiting for the Root lifetime, so the puddle vanishes as
            // soon as the fade ends.
            if (p != null) { UnityEngine.Object.Destroy(p.gameObject); }
        }

        /// <summary>Burst of ink-dark rising from a puddle; used whenever a beast appears or vanishes.</summary>
        static void ShadowSplash(Vector3 at, float size)
        {
            // Particle count, speed and size all scale with size. At size 1 the burst has 14
            // particles; at 0.7 it has Mathf.RoundToInt(9.8) = 10.
            MC_Vfx.Burst(at, A(Shade, 0.9f), Mathf.RoundToInt(14f * size), 5f * size, 0.18f * size, 0.5f, 1.2f, 0.3f * size);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, 1.6f * size, A(new Color(0.15f, 0.2f, 0.5f), 0.5f), 0.35f);
        }

        /// <summary>
        /// Holder for one primitive creature. The builders fill in the joints, and Gait, Flap and
        /// the ability coroutines rotate them each frame.
        /// </summary>
        class Beast
        {
            public Transform root, body, head, tail;
            public readonly List<Transform> legs = new List<Transform>();
            public readonly List<Transform> wings = new List<Transform>();
            public readonly List<Transform> trunk = new List<Transform>();
            public Vector3 bodyRest, headRest;
            /// <summary>
            /// root is destroyed by its Root lifetime or by Sink, and Unity's null check then makes
            /// Gone true. Every loop that animates a beast tests this.
            /// </summary>
            public bool Gone { get { return root == null; } }
        }

        /// <summary>Low-poly wolf: rounded body, four animated legs, pricked ears, tail, glowing eyes.
        /// Stands on four feet along its own forward axis.</summary>
        static Beast Wolf(Vector3 at, Vector3 face, bool white, float scale, float life)
        {
            // Built at the given spot and pushed out of the ground later by Emerge. life is a hard
            // cap on how long the dog can exist.
            Beast b = new Beast { root = Root("DivineDog", at, face, scale, life) };
            Color furC = white ? new Color(0.88f, 0.88f, 0.9f) : new Color(0.04f, 0.04f, 0.05f);
            Color dark = white ? new Color(0.6f, 0.62f, 0.68f) : new Color(0.01f, 0.01f, 0.02f);
            Material fur = Mat(furC, Color.black, 0.35f), shade = Mat(dark, Color.black, 0.3f);
            Material eye = white ? Mat(new Color(0.3f, 0.6f, 1f), new Color(0.5f, 0.9f, 2.5f), 0.2f) : Mat(Color.white, new Color(2.2f, 2.2f, 2.4f), 0.2f);
            // The body sits 0.6 above the root, so a root placed on the ground puts the feet near
            // the ground. bodyRest stores this height for the bob in Gait.
            b.body = Pivot(b.root, new Vector3(0f, 0.6f, 0f));
            b.bodyRest = b.body.localPosition;
            Part(b.body, PrimitiveType.Capsule, fur, Vector3.zero, new Vector3(0.36f, 0.48f, 0.38f), new Vector3(90f, 0f, 0f));
            Part(b.body, PrimitiveType.Sphere, fur, new Vector3(0f, 0.04f, 0.3f), new Vector3(0.44f, 0.46f, 0.42f));
            Part(b.body, PrimitiveType.Sphere, shade, new Vector3(0f, 0.17f, 0.12f), new Vector3(0.3f, 0.16f, 0.6f), new Vector3(-8f, 0f, 0f));
            b.head = Pivot(b.body, new Vector3(0f, 0.2f, 0.5f));
            b.headRest = b.head.localEulerAngles;
            Part(b.head, PrimitiveType.Sphere, fur, new Vector3(0f, 0.05f, 0.05f), new Vector3(0.3f, 0.27f, 0.34f));
            Part(b.head, PrimitiveType.Cube, fur, new Vector3(0f, -0.01f, 0.24f), new Vector3(0.14f, 0.12f, 0.24f), new Vector3(8f, 0f, 0f));
            Part(b.head, PrimitiveType.Cube, shade, new Vector3(0f, 0.01f, 0.36f), new Vector3(0.07f, 0.06f, 0.04f));
            // i takes only the values −1 and 1, which mirrors each ear and eye across the centre
            // line.
            for (int i = -1; i <= 1; i += 2)
            {
                Part(b.head, PrimitiveType.Cube, fur, new Vector3(0.09f * i, 0.22f, 0f), new Vector3(0.07f, 0.17f, 0.05f), new Vector3(-12f, 0f, -14f * i));
                Part(b.head, PrimitiveType.Sphere, eye, new Vector3(0.075f * i, 0.09f, 0.17f), new Vector3(0.055f, 0.04f, 0.04f));
            }
            // Leg order is front-left, front-right, back-left, back-right (even i on the left, i <
            // 2 at the front). Gait and the elephant's kneel rely on this order.
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -0.13f : 0.13f, fwd = i < 2 ? 0.3f : -0.3f;
                // The pivot sits at the hip, with the capsule hung 0.27 below it, so rotating the
                // pivot about X swings the whole leg.
                Transform leg = Pivot(b.body, new Vector3(side, -0.05f, fwd));
                Part(leg, PrimitiveType.Capsule, fur, new Vector3(0f, -0.27f, 0f), new Vector3(0.11f, 0.27f, 0.11f));
                Part(leg, PrimitiveType.Sphere, shade, new Vector3(0f, -0.53f, 0.04f), new Vector3(0.12f, 0.06f, 0.15f));
                b.legs.Add(leg);
            }
            // The tail is built pitched to −35, the same X angle Gait writes every frame, so there
            // is no jump when the gait starts.
            b.tail = Pivot(b.body, new Vector3(0f, 0.08f, -0.5f), new Vector3(-35f, 0f, 0f));
            Part(b.tail, PrimitiveType.Capsule, fur, new Vector3(0f, 0f, -0.22f), new Vector3(0.1f, 0.22f, 0.1f), new Vector3(90f, 0f, 0f));
            return b;
        }

        /// <summary>Low-poly nue: dark bird, long wings, two glowing eyes. Flies along +Z.</summary>
        static Beast Bird(Vector3 at, Vector3 face, float scale, float life)
        {
            // The bird's root sits at the body centre, with no ground offset, since it only flies.
            Beast b = new Beast { root = Root("Nue", at, face, scale, life) };
            Material body = Mat(new Color(0.06f, 0.06f, 0.09f), Color.black, 0.4f);
            Material hot = Mat(new Color(0.85f, 0.85f, 0.8f), Color.black, 0.5f);
            Material eye = Mat(new Color(0.6f, 0.8f, 1f), new Color(0.6f, 1.2f, 3f), 0.2f);
            b.body = Pivot(b.root, Vector3.zero);
            b.bodyRest = Vector3.zero;
            Part(b.body, PrimitiveType.Sphere, body, Vector3.zero, new Vector3(0.5f, 0.42f, 0.75f));
            b.head = Pivot(b.body, new Vector3(0f, 0.15f, 0.4f));
            Part(b.head, PrimitiveType.Sphere, body, Vector3.zero, new Vector3(0.34f, 0.32f, 0.32f));
            Part(b.head, PrimitiveType.Cube, hot, new Vector3(0f, 0.02f, 0.14f), new Vector3(0.26f, 0.18f, 0.06f));
            Part(b.head, PrimitiveType.Cube, Mat(new Color(0.75f, 0.6f, 0.2f), Color.black, 0.2f), new Vector3(0f, -0.06f, 0.22f), new Vector3(0.07f, 0.12f, 0.14f), new Vector3(30f, 0f, 0f));
            // Left wing (i = −1) is added first and right wing second, so wings[0] is the left
            // wing in Flap and in the dive pose.
            for (int i = -1; i <= 1; i += 2)
            {
                Part(b.head, PrimitiveType.Sphere, eye, new Vector3(0.07f * i, 0.05f, 0.18f), Vector3.one * 0.05f);
                // The wing pivot sits at the shoulder, with the panels reaching outward along ±X,
                // so rotating the pivot about Z raises and lowers the whole wing.
                Transform w = Pivot(b.body, new Vector3(0.22f * i, 0.12f, 0.05f));
                Part(w, PrimitiveType.Cube, body, new Vector3(0.5f * i, 0f, 0f), new Vector3(0.95f, 0.04f, 0.5f));
                Part(w, PrimitiveType.Cube, body, new Vector3(1.1f * i, 0f, -0.12f), new Vector3(0.5f, 0.03f, 0.38f), new Vector3(0f, 15f * i, 0f));
                Part(w, PrimitiveType.Cube, eye, new Vector3(0.7f * i, 0.025f, 0.15f), new Vector3(1.1f, 0.01f, 0.03f));
                b.wings.Add(w);
                Part(b.body, PrimitiveType.Capsule, hot, new Vector3(0.1f * i, -0.35f, 0.05f), new Vector3(0.05f, 0.12f, 0.05f));
            }
            // Three tail feathers at k = −1, 0, 1, fanned ±12° about Y.
            b.tail = Pivot(b.body, new Vector3(0f, 0f, -0.35f));
            for (int k = -1; k <= 1; k++)
            {
                Part(b.tail, PrimitiveType.Cube, body, new Vector3(k * 0.08f, 0f, -0.25f), new Vector3(0.1f, 0.02f, 0.45f), new Vector3(0f, k * 12f, 0f));
            }
            return b;
        }

        /// <summary>Low-poly elephant: barrel body, trunk of segments, four posts. Faces +Z.</summary>
        static Beast Mammoth(Vector3 at, Vector3 face, float scale, float life)
        {
            // The body is 1.45 up, so the long legs reach the ground at the root's height.
            Beast b = new Beast { root = Root("MaxElephant", at, face, scale, life) };
            Material hide = Mat(new Color(0.05f, 0.05f, 0.07f), Color.black, 0.35f);
            Material skin = Mat(new Color(0.11f, 0.11f, 0.15f), Color.black, 0.3f);
            Material tusk = Mat(new Color(0.92f, 0.9f, 0.82f), Color.black, 0.6f);
            Material eye = Mat(Color.white, new Color(1.6f, 1.8f, 2.4f), 0.2f);
            b.body = Pivot(b.root, new Vector3(0f, 1.45f, 0f));
            b.bodyRest = b.body.localPosition;
            Part(b.body, PrimitiveType.Capsule, hide, Vector3.zero, new Vector3(1.3f, 1.05f, 1.25f), new Vector3(90f, 0f, 0f));
            Part(b.body, PrimitiveType.Sphere, skin, new Vector3(0f, 0.45f, 0f), new Vector3(1f, 0.5f, 1.7f));
            b.head = Pivot(b.body, new Vector3(0f, 0.3f, 1.05f));
            Part(b.head, PrimitiveType.Sphere, hide, Vector3.zero, new Vector3(0.95f, 0.95f, 0.85f));
            for (int s = -1; s <= 1; s += 2)
            {
                Part(b.head, PrimitiveType.Cube, skin, new Vector3(0.55f * s, -0.05f, -0.15f), new Vector3(0.07f, 0.85f, 0.7f), new Vector3(0f, -25f * s, 0f));
                Part(b.head, PrimitiveType.Capsule, tusk, new Vector3(0.22f * s, -0.45f, 0.4f), new Vector3(0.09f, 0.35f, 0.09f), new Vector3(-55f, 0f, 0f));
                Part(b.head, PrimitiveType.Sphere, eye, new Vector3(0.3f * s, 0.12f, 0.36f), Vector3.one * 0.07f);
            }
            // The trunk is a chain: each segment is parented to the one before and placed 0.5
            // below that segment's pivot. Giving every segment the same pitch therefore curls the
            // whole trunk.
            Transform parent = b.head; Vector3 at2 = new Vector3(0f, -0.15f, 0.42f);
            for (int i = 0; i < 3; i++)
            {
                Transform seg = Pivot(parent, at2, new Vector3(25f, 0f, 0f));
                // The segments taper from 0.26 to 0.21 to 0.16 thick; the last one is the tip that
                // Elephant fires from.
                float w = 0.26f - i * 0.05f;
                Part(seg, PrimitiveType.Capsule, hide, new Vector3(0f, -0.25f, 0f), new Vector3(w, 0.3f, w));
                b.trunk.Add(seg);
                parent = seg; at2 = new Vector3(0f, -0.5f, 0f);
            }
            // Same leg order as the wolf, so legs[0] and legs[1] are the front pair that Elephant
            // kneels.
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -0.48f : 0.48f, fwd = i < 2 ? 0.55f : -0.55f;
                Transform leg = Pivot(b.body, new Vector3(side, -0.4f, fwd));
                Part(leg, PrimitiveType.Capsule, hide, new Vector3(0f, -0.55f, 0f), new Vector3(0.42f, 0.6f, 0.42f));
                b.legs.Add(leg);
            }
            b.tail = Pivot(b.body, new Vector3(0f, 0.2f, -1.2f), new Vector3(-20f, 0f, 0f));
            Part(b.tail, PrimitiveType.Capsule, hide, new Vector3(0f, -0.3f, 0f), new Vector3(0.06f, 0.3f, 0.06f));
            return b;
        }

        /// <summary>Run cycle, legs alternating in diagonal pairs (the real wolf gait).</summary>
        static void Gait(Beast b, float t, float speed, float swing = 38f)
        {
            // Safe to call on a destroyed beast, because it returns before touching any joint.
            if (b.Gone) { return; }
            for (int i = 0; i < b.legs.Count; i++)
            {
                // Legs 0 and 3 (front-left, back-right) move together, and the other diagonal
                // moves half a cycle later.
                float phase = (i == 0 || i == 3) ? 0f : Mathf.PI;
                // Each leg swings about X by up to swing degrees. With speed 16 one stride takes
                // about 0.39 s.
                b.legs[i].localEulerAngles = new Vector3(Mathf.Sin(t * speed + phase) * swing, 0f, 0f);
            }
            // The absolute sine makes the body rise twice per leg cycle, once per footfall,
            // peaking 0.06 above its rest height.
            if (b.body != null) { b.body.localPosition = b.bodyRest + Vector3.up * Mathf.Abs(Mathf.Sin(t * speed)) * 0.06f; }
            // Holds the built −35 pitch and wags side to side ±25° at 70 % of the gait rate.
            if (b.tail != null) { b.tail.localEulerAngles = new Vector3(-35f, Mathf.Sin(t * speed * 0.7f) * 25f, 0f); }
        }

        static void Flap(Beast b, float t, float speed, float amp)
        {
            if (b.Gone) { return; }
            for (int i = 0; i < b.wings.Count; i++)
            {
                // The left wing's angle is negated, so both wings rise and fall as mirror images.
                float dir = i == 0 ? -1f : 1f;
                b.wings[i].localEulerAngles = new Vector3(0f, 0f, Mathf.Sin(t * speed) * amp * dir);
            }
        }

        /// <summary>Rises (or sinks) a beast's whole body out of the ground over a few frames.</summary>
        static IEnumerator Emerge(Transform root, Vector3 ground, float depth, float secs, bool down)
        {
            // Moves root on a straight vertical line between ground and depth below it; the first
            // frame already uses the advanced time.
            float t = 0f;
            while (t < secs && root != null)
            {
                t += Time.deltaTime;
                // SmoothStep clamps, so even when t overshoots secs on the last frame, k stays
                // within 0..1.
                float k = Mathf.SmoothStep(0f, 1f, t / secs);
                // With down set, k runs from 1 to 0, so the root starts at ground level and ends
                // depth below it.
                if (down) { k = 1f - k; }
                // Writes the whole world position, so the root also snaps to ground's X and Z, not
                // only its height.
                root.position = ground + Vector3.down * depth * (1f - k);
                yield return null;
            }
        }

        /// <summary>
        /// Sizes the puddle, splash and sink depth by the root's uniform scale; x stands in for all
        /// axes since Root scales evenly.
        /// </summary>
        static IEnumerator Sink(Beast b, float secs)
        {
            if (b.Gone) { yield break; }
            Vector3 ground = MC_PFx.Ground(b.root.position);
            // The puddle outlives the sink by 0.5 s, so the beast disappears into a pool that is
            // still visible.
            R.StartCoroutine(Puddle(ground, 1.4f * b.root.localScale.x, secs + 0.5f));
            ShadowSplash(ground, b.root.localScale.x);
            // Yielding the IEnumerator runs Emerge to completion inside this coroutine before the
            // destroy below.
            yield return Emerge(b.root, ground, 2.2f * b.root.localScale.x, secs, true);
            if (!b.Gone) { UnityEngine.Object.Destroy(b.root.gameObject); }
        }

        // ---------------------------------------------------------------- Yuji

        static IEnumerator Divergent(MC_AbilityCtx c)
        {
            // Searches 2 units beyond the reach, so a target slightly out of reach is still pulled
            // in by the gap-close below.
            float reach = Mathf.Max(2f, c.radius);
            DataHandler t = MC_AnimeKit.Target(c, reach + 2f);
            if (t == null) { yield break; }
            Color col = MC_AnimeKit.Col(c, CursedBlue);
            Pose(c, MC_PoseLib.Arch.Punch, 0.12f, 0.35f, "Yuji Divergent");
            MC_FxPlus.Glow(RHand(c.data), A(col, 0.8f), 0.7f, 0.15f, false);
            // The wait matches the pose's 0.12 wind-up, so the first hit lands as the punch
            // extends.
            yield return new WaitForSeconds(0.12f);
            // Both sides are re-checked after the wait; either dying cancels the combo.
            if (!Ok(c) || !MC_PFx.Alive(t)) { yield break; }
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            float d = Vector3.Distance(c.Pos, t.mainRig.position);
            // Example: at distance 4 the caster moves 2.9 along dir and stops 1.1 from the target.
            if (d > 1.4f) // closes the gap so both hits land
            {
                MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(col, 0.35f), 0.25f);
                MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, dir * (d - 1.1f)));
            }
            Vector3 p1 = Chest(t);
            // The first hit does 40 % of the amount with light knockback. The delayed second hit
            // below does 90 % and a larger push.
            MC_AnimeKit.Hurt(c, t, c.amount * 0.4f, dir * 2f, 0f);
            MC_Fx3.Punch(p1, dir, col, 0.5f);
            MC_FxPlus.Glow(p1, Color.white, 0.8f, 0.07f, true);
            MC_CamShake.Shake(0.06f, 0.08f);
            MC_FxRework.Ring(p1, dir, A(col, 0.8f), 0.9f, 0.15f, 0.25f);
            yield return new WaitForSeconds(0.25f); // the delay is the Divergent's whole personality
            // Only the target is re-checked before the second hit, so it still lands if the caster
            // died during the 0.25 s gap.
            if (!MC_PFx.Alive(t)) { yield break; }
            Vector3 p2 = Chest(t);
            MC_AnimeKit.Hurt(c, t, c.amount * 0.9f, dir * 7f, 2f);
            MC_FxPlus.Glow(p2, col, 2f, 0.18f, false);
            MC_FxPlus.Glow(p2, Color.white, 1.1f, 0.08f, true);
            MC_Fx3.AirBlast(p2 - dir * 0.3f, dir, 2.5f, 25f, col, 0.8f);
            MC_FxPlus.Streaks(p2, col, 14, 9f, 0.3f, 0.06f, 0.2f);
            MC_Vfx.HitStop(0.05f);
            MC_CamShake.Shake(0.12f, 0.14f);
        }

        /// <summary>Shared blow-up burst used by both Black Flash casts.</summary>
        static void Spark(MC_AbilityCtx c, DataHandler t, float dmg, Vector3 dir, float big)
        {
            // The burst is centred on the target's chest. big (0 to 1) scales the flash length,
            // hit-stop, knockback, bolt count and glow size together.
            Vector3 at = Chest(t);
            MC_CombatHud.Flash(Color.black, 0.5f, 0.08f + 0.04f * big);
            MC_HeroFx.ImpactFrame(at, BlackRed, 0.8f + big * 0.4f);
            MC_Vfx.HitStop(0.08f + 0.04f * big);
            // Knockback grows from 8 × dir at big 0 to 12 × dir at big 1.
            MC_AnimeKit.Hurt(c, t, dmg, dir * (8f + 4f * big), 3f);
            // Bolt count is 6 + RoundToInt(big × 4): 6 at big 0, 8 at 0.5, 10 at 1.
            for (int i = 0; i < 6 + Mathf.RoundToInt(big * 4f); i++)
            {
                // Adding 0.8 × dir to a random unit vector skews the bolts to spray mostly along
                // the blow.
                Vector3 end = at + (UnityEngine.Random.onUnitSphere + dir * 0.8f).normalized * UnityEngine.Random.Range(1.2f, 2.6f + big);
                // Every third bolt is drawn red, the rest black.
                MC_Vfx.Lightning(at, end, i % 3 == 0 ? BlackRed : Color.black, 0.07f, 0.22f, 6, 0.35f);
            }
            MC_FxPlus.Glow(at, BlackRed, 2.2f + big, 0.2f, false);
            MC_FxPlus.Glow(at, Color.white, 1f, 0.06f, true);
            MC_Fx3.Punch(at, dir, BlackRed, 0.9f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 3f + big, A(BlackRed, 0.5f), 0.3f);
            MC_CamShake.ShakeDir(dir, 0.25f + 0.1f * big, 0.25f);
            MC_Feel.Thunder(at);
        }

        static IEnumerator BlackFlash(MC_AbilityCtx c)
        {
            // Reach is at least 2, and the search looks 3 units past it.
            float reach = Mathf.Max(2f, c.radius);
            DataHandler t = MC_AnimeKit.Target(c, reach + 3f);
            if (t == null) { yield break; }
            Pose(c, MC_PoseLib.Arch.Punch, 0.3f, 0.5f, "Yuji Black Flash");
            // Flicker loop lasting about 0.3 s with a bolt every 0.04 s, about seven or eight
            // sparks on the hand, ending early if the caster dies.
            float end = Time.time + 0.3f; // the red/black flicker being imitated
            while (Time.time < end && Ok(c))
            {
                Vector3 h = RHand(c.data);
                MC_Vfx.Lightning(h, h + UnityEngine.Random.onUnitSphere * 0.5f, UnityEngine.Random.value < 0.4f ? BlackRed : Color.black, 0.03f, 0.08f, 3, 0.15f);
                yield return new WaitForSeconds(0.04f);
            }
            if (!Ok(c) || !MC_PFx.Alive(t)) { yield break; }
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            float d = Vector3.Distance(c.Pos, t.mainRig.position);
            // Same gap-close as the Divergent Fist: the caster lands 1.1 short of the target when
            // farther than 1.4.
            if (d > 1.4f)
            {
                MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(BlackRed, 0.4f), 0.3f);
                MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, dir * (d - 1.1f)));
            }
            // A single cast uses the full amount and the largest burst (big = 1).
            Spark(c, t, c.amount, dir, 1f);
            MC_HeroFx.Say(c.data, "BLACK FLASH", BlackRed, 1f, 1f);
        }

        static IEnumerator FlashChain(MC_AbilityCtx c)
        {
            // At least one hit is thrown, even when count is zero or negative.
            int n = Mathf.Max(1, c.count);
            float range = Mathf.Max(4f, c.radius);
            // last holds the body struck on the previous step, for the scoring below.
            DataHandler last = null;
            MC_HeroFx.Say(c.data, "Black Flash...", BlackRed, 0.8f, 1f);
            for (int i = 0; i < n; i++)
            {
                if (!Ok(c)) { yield break; }
                List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, range);
                DataHandler t = null;
                float best = float.MaxValue;
                foreach (DataHandler f in foes) // prefers a different body from the last hit
                {
                    // The 30-unit penalty is on squared distance. A previous target at 2 m scores
                    // 34, so it loses to another foe at 5 m (25) but beats one at 6 m (36).
                    float s = (f.mainRig.position - c.Pos).sqrMagnitude + (f == last ? 30f : 0f);
                    if (s < best) { best = s; t = f; }
                }
                // When no foe is left in range, the chain ends early.
                if (t == null) { yield break; }
                last = t;
                // Even steps punch and odd steps kick.
                Pose(c, i % 2 == 0 ? MC_PoseLib.Arch.Punch : MC_PoseLib.Arch.Kick, 0.08f, 0.15f, "Yuji Black Flash");
                yield return new WaitForSeconds(0.1f);
                if (Ok(c) && MC_PFx.Alive(t))
                {
                    Vector3 dir = Flat(t.mainRig.position - c.Pos);
                    float d = Vector3.Distance(c.Pos, t.mainRig.position);
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(BlackRed, 0.35f), 0.25f);
                    MC_FxPlus.Beam(new[] { c.Pos, t.mainRig.position - dir }, A(Color.black, 0.8f), 0.12f, 0.15f, 0.7f);
                    if (d > 1.4f) { MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, dir * (d - 1.1f))); }
                    // Burst size ramps from 0 on the first hit to 1 on the last. With n = 3 it is
                    // 0, 0.5, 1; a single hit gets 1.
                    float big = n > 1 ? (float)i / (n - 1) : 1f;
                    // Damage rises 25 % per step: amount × 1, 1.25, 1.5 for three hits.
                    Spark(c, t, c.amount * (1f + 0.25f * i), dir, big);
                    Transform head = t.mainRig.transform;
                    // Shows the running hit count, 1x, 2x, …, over the struck body.
                    MC_FloatText.Show(head, (i + 1) + "x", BlackRed);
                    yield return new WaitForSeconds(0.28f);
                    t = null;
                }
            }
        }

        // ---------------------------------------------------------------- Megumi

        static IEnumerator Dogs(MC_AbilityCtx c)
        {
            // One to six dogs, whatever count holds.
            int n = Mathf.Clamp(c.count, 1, 6);
            Pose(c, MC_PoseLib.Arch.Nine, 0.3f, 0.6f, "Megumi Dogs");
            MC_HeroFx.Say(c.data, "Divine Dogs.", new Color(0.6f, 0.7f, 1f), 0.8f, 1.2f);
            // Bite damage is 30 plus half the amount, with the amount capped at 300. Amount 100
            // gives 80; anything from 300 up gives 180.
            float bite = 30f + Mathf.Clamp(c.amount, 0f, 300f) * 0.5f;
            for (int i = 0; i < n; i++)
            {
                // Integer division spaces the dogs outward in pairs: i = 0 at −1.2, i = 1 at +1.2,
                // i = 2 at −2.4, i = 3 at +2.4 along the caster's right.
                Vector3 off = c.data.mainRig.transform.right * (i % 2 == 0 ? -1.2f : 1.2f) * (1 + i / 2);
                Vector3 at = MC_PFx.Ground(c.Pos + off + c.data.mainRig.transform.forward * 0.8f);
                // Each dog runs its own coroutine, so the cast ends while the dogs are still
                // hunting. Odd-indexed dogs are white.
                R.StartCoroutine(Dog(c, at, i % 2 == 1, bite));
                yield return new WaitForSeconds(0.15f);
            }
        }

        static IEnumerator Dog(MC_AbilityCtx c, Vector3 ground, bool white, float bite)
        {
            R.StartCoroutine(Puddle(ground, 1f, 1.2f));
            ShadowSplash(ground, 0.8f);
            // Built 1.5 below the ground and raised by Emerge. The 14 s lifetime is an outer bound
            // past the 10 s give-up.
            Beast b = Wolf(ground + Vector3.down * 1.5f, c.data.mainRig.transform.forward, white, 1.15f, 14f);
            yield return Emerge(b.root, ground, 1.5f, 0.45f, false);
            // A dog stops after three bites, after 10 s, when it is destroyed, when the caster
            // dies, or when no target is found.
            int bites = 3;
            float t = 0f, give = Time.time + 10f;
            DataHandler prey = null;
            while (bites > 0 && Time.time < give && !b.Gone && Ok(c))
            {
                // Picks a new target when the current one dies or is missing, searching up to 30
                // units.
                if (prey == null || !MC_PFx.Alive(prey))
                {
                    prey = MC_AnimeKit.Target(c, 30f);
                    if (prey == null) { break; }
                }
                Vector3 to = prey.mainRig.position - b.root.position; to.y = 0f;
                float d = to.magnitude;
                Vector3 dir = Flat(to);
                // Turns toward the prey with a frame-rate-scaled slerp rather than snapping.
                b.root.rotation = Quaternion.Slerp(b.root.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 10f);
                // Farther than 2.2 it runs; inside that it lunges.
                if (d > 2.2f)
                {
                    t += Time.deltaTime;
                    Gait(b, t, 16f);
                    // Moves at most 9 units per second and never past the prey's distance.
                    Vector3 step = b.root.position + dir * Mathf.Min(d, 9f * Time.deltaTime);
                    // Re-grounded from one unit above each frame so the dog follows terrain
                    // height.
                    b.root.position = MC_PFx.Ground(step + Vector3.up);
                    if (UnityEngine.Random.value < 0.15f) { MC_Vfx.Burst(b.root.position, A(Shade, 0.5f), 2, 1f, 0.15f, 0.4f, -0.5f, 0.2f); }
                    yield return null;
                }
                else
                {
                    // A lunging bite: the body pitches through the leap, then the head dips in.
                    Vector3 from = b.root.position, land = MC_PFx.Ground(prey.mainRig.position - dir * 0.6f + Vector3.up);
                    float lunge = 0f;
                    while (lunge < 1f && !b.Gone)
                    {
                        // The leap takes 0.22 s, peaks 0.9 high at its midpoint, and pitches the
                        // body from −25° to 20°.
                        lunge += Time.deltaTime / 0.22f;
                        b.root.position = Vector3.Lerp(from, land, lunge) + Vector3.up * Mathf.Sin(lunge * Mathf.PI) * 0.9f;
                        b.body.localEulerAngles = new Vector3(Mathf.Lerp(-25f, 20f, lunge), 0f, 0f);
                        // Legs sweep from −40° to 40° through the leap. The next Gait call
                        // overwrites them.
                        foreach (Transform leg in b.legs) { leg.localEulerAngles = new Vector3(-40f + 80f * lunge, 0f, 0f); }
                        yield return null;
                    }
                    // The dog can be destroyed by its lifetime mid-leap. Stopping here skips the
                    // final Sink, which Sink itself would also skip.
                    if (b.Gone) { yield break; }
                    b.body.localEulerAngles = Vector3.zero; b.head.localEulerAngles = new Vector3(25f, 0f, 0f);
                    if (MC_PFx.Alive(prey))
                    {
                        Vector3 m = Chest(prey);
                        MC_AnimeKit.Hurt(c, prey, bite, dir * 3f, 1f);
                        MC_SeriesLook.Blood(m, 0.4f);
                        MC_FxPlus.Glow(m, Color.white, 0.6f, 0.06f, true);
                        MC_Fx3.Punch(m, dir, white ? new Color(0.8f, 0.85f, 1f) : new Color(0.2f, 0.2f, 0.35f), 0.4f);
                        // Applies a short buff under the key mc_dogbite; the same key is reused on
                        // every bite.
                        MC_TimedBuff tb = MC_TimedBuff.For(prey); if (tb != null) { tb.Set("mc_dogbite", 0.6f, -0.1f, 0f, 1f); }
                    }
                    // The bite counts even if the prey died during the leap.
                    bites--;
                    yield return new WaitForSeconds(0.35f);
                    if (!b.Gone) { b.head.localEulerAngles = Vector3.zero; }
                    // Back off a step and keep circling.
                    Vector3 back = b.root.position - dir * 1.8f + Vector3.Cross(Vector3.up, dir) * UnityEngine.Random.Range(-1.5f, 1.5f);
                    float bk = 0f; Vector3 st = b.root.position;
                    // 0.25 s hop back with a 0.4 arc, grounded at its destination.
                    while (bk < 1f && !b.Gone) { bk += Time.deltaTime / 0.25f; b.root.position = Vector3.Lerp(st, MC_PFx.Ground(back + Vector3.up), bk) + Vector3.up * Mathf.Sin(bk * Mathf.PI) * 0.4f; yield return null; }
                }
            }
            // Reached by every way out of the loop, so the dog always sinks unless it is already
            // gone.
            yield return Sink(b, 0.5f);
        }

        static IEnumerator NueDive(MC_AbilityCtx c)
        {
            // The whole dive needs a target within 40 units.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            if (t == null) { yield break; }
            Pose(c, MC_PoseLib.Arch.Nine, 0.25f, 0.5f, "Megumi Nue");
            MC_HeroFx.Say(c.data, "Nue.", new Color(0.6f, 0.8f, 1f), 0.8f, 1f);
            Vector3 ground = MC_PFx.Ground(c.Pos + c.data.mainRig.transform.forward * 1f);
            R.StartCoroutine(Puddle(ground, 1.2f, 1f));
            ShadowSplash(ground, 1f);
            // The bird spawns just under the ground at 1.5 scale and faces the target. Its 8 s
            // lifetime caps the climb, wheel, dive and retreat.
            Beast b = Bird(ground + Vector3.down * 0.5f, Flat(t.mainRig.position - c.Pos), 1.5f, 8f);
            // Climb, wheel overhead, then stoop.
            float time = 0f;
            // Climb goal: 6 above the summoning spot and 1.5 behind it, away from the target.
            Vector3 up = ground + Vector3.up * 6f - Flat(t.mainRig.position - c.Pos) * 1.5f;
            Vector3 st = b.root.position;
            while (time < 0.7f && !b.Gone)
            {
                time += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, time / 0.7f);
                b.root.position = Vector3.Lerp(st, up, k);
                // Starts nose-up by 30° and levels out as the climb completes. The heading is
                // recomputed every frame from the target's current position.
                b.root.rotation = Quaternion.LookRotation(Flat(t.mainRig.position - c.Pos)) * Quaternion.Euler(-30f * (1f - k), 0f, 0f);
                Flap(b, time, 14f, 50f);
                yield return null;
            }
            // The circling phase lasts 0.6 s and covers 1.5π radians (270°) on a 1.6-radius circle
            // around the point where the climb ended.
            float wheel = 0f;
            Vector3 centre = b.root.position;
            while (wheel < 0.6f && !b.Gone && MC_PFx.Alive(t))
            {
                wheel += Time.deltaTime;
                float ang = wheel / 0.6f * Mathf.PI * 1.5f;
                Vector3 spot = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 1.6f;
                Vector3 d0 = spot - b.root.position;
                b.root.position = spot;
                // Faces along the frame's movement and banks 25° into the turn.
                if (d0.sqrMagnitude > 0.0001f) { b.root.rotation = Quaternion.LookRotation(d0.normalized) * Quaternion.Euler(0f, 0f, -25f); }
                Flap(b, wheel, 9f, 30f);
                if (UnityEngine.Random.value < 0.25f) { MC_Vfx.Lightning(b.root.position, b.root.position + UnityEngine.Random.onUnitSphere * 1.4f, new Color(0.6f, 0.85f, 1f), 0.04f, 0.1f, 4, 0.25f); }
                yield return null;
            }
            if (b.Gone) { yield break; }
            Vector3 from = b.root.position;
            float dive = 0f;
            // If the target died during the wheel, the dive falls back to the ground under the
            // bird.
            Vector3 hit = t != null && MC_PFx.Alive(t) ? t.mainRig.position : MC_PFx.Ground(from);
            while (dive < 1f && !b.Gone)
            {
                dive += Time.deltaTime / 0.28f;
                if (MC_PFx.Alive(t)) { hit = t.mainRig.position; }
                // Squaring the progress makes the stoop accelerate into the target over 0.28 s.
                // hit keeps following the target while it lives.
                Vector3 to = Vector3.Lerp(from, hit, dive * dive);
                Vector3 d0 = to - b.root.position;
                if (d0.sqrMagnitude > 0.0001f) { b.root.rotation = Quaternion.LookRotation(d0.normalized); }
                b.root.position = to;
                // Both wings are folded back (±55° about Y) for the whole stoop.
                foreach (Transform w in b.wings) { w.localEulerAngles = new Vector3(0f, w == b.wings[0] ? 55f : -55f, 0f); }
                MC_FxPlus.Glow(to, new Color(0.6f, 0.85f, 1f), 0.7f, 0.12f, false);
                yield return null;
            }
            // The stun lasts at least 0.2 s; the blast radius is at least 1.
            float radius = Mathf.Max(1f, c.radius), stun = Mathf.Max(0.2f, c.duration);
            Vector3 impact = MC_PFx.Ground(hit);
            MC_Vfx.Lightning(hit + Vector3.up * 12f, hit, Color.white, 0.25f, 0.3f, 12, 0.8f);
            MC_Vfx.Lightning(hit + Vector3.up * 10f, hit, new Color(0.5f, 0.8f, 1f), 0.15f, 0.35f, 10, 1.1f);
            for (int i = 0; i < 6; i++)
            {
                MC_Vfx.Lightning(hit, impact + Flat(UnityEngine.Random.onUnitSphere) * radius * UnityEngine.Random.Range(0.6f, 1.3f),
                    new Color(0.6f, 0.85f, 1f), 0.06f, 0.25f, 6, 0.3f);
            }
            MC_Vfx.Flash(hit, new Color(0.6f, 0.85f, 1f), radius * 4f, 6f, 0.25f);
            MC_FxPlus.Glow(hit, Color.white, radius * 1.5f, 0.12f, true);
            MC_FxPlus.Shockwave(impact, 0.3f, radius * 1.4f, A(new Color(0.5f, 0.8f, 1f), 0.6f), 0.35f);
            MC_Feel.Thunder(hit);
            MC_CamShake.Shake(0.25f, 0.25f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, hit, radius))
            {
                // The dive's target takes the full amount; anyone else in the blast takes 60 %.
                float k = f == t ? 1f : 0.6f;
                MC_AnimeKit.Hurt(c, f, c.amount * k, Flat(f.mainRig.position - hit) * 4f, 1f);
                // The stun is applied as a timed buff under the key mc_stun for the stun duration.
                MC_TimedBuff tb = MC_TimedBuff.For(f); if (tb != null) { tb.Set("mc_stun", 0f, 0f, 0f, stun); }
                MC_FloatText.Show(f.mainRig.transform, "STUNNED", new Color(0.6f, 0.85f, 1f));
            }
            // It does not stay. It flies home, up and away.
            Vector3 retreat = b.root != null ? b.root.position : hit; float back = 0f;
            while (back < 0.6f && !b.Gone)
            {
                back += Time.deltaTime;
                // Rises 8 units per second for 0.6 s, about 4.8 units, before vanishing in a
                // shadow burst.
                b.root.position = retreat + Vector3.up * back * 8f;
                b.root.rotation = Quaternion.LookRotation(Vector3.up + b.root.forward * 0.3f);
                Flap(b, back, 16f, 55f);
                yield return null;
            }
            if (!b.Gone)
            {
                MC_Vfx.Burst(b.root.position, A(Shade, 0.8f), 18, 3f, 0.3f, 0.6f, -0.2f, 0.6f);
                UnityEngine.Object.Destroy(b.root.gameObject);
            }
        }

        /// <summary>Max Elephant: a long water pillar from the trunk.</summary>
        static IEnumerator Elephant(MC_AbilityCtx c)
        {
            // A missing target is allowed: Aim then picks a point 8 ahead.
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            Vector3 aim = Aim(c, t, 8f);
            Vector3 dir = Flat(aim - c.Pos);
            // The water path is at least 4 long.
            float len = Mathf.Max(4f, c.radius);
            Pose(c, MC_PoseLib.Arch.Nine, 0.35f, 1.6f, "Megumi Elephant");
            MC_HeroFx.Say(c.data, "Max Elephant.", new Color(0.6f, 0.75f, 1f), 0.9f, 1.2f);
            // Cross(up, dir) points to the caster's right, so the elephant appears 1.5 ahead and
            // 2.4 to the right of the caster.
            Vector3 ground = MC_PFx.Ground(c.Pos + dir * 1.5f + Vector3.Cross(Vector3.up, dir) * 2.4f);
            R.StartCoroutine(Puddle(ground, 3.2f, 1.6f));
            ShadowSplash(ground, 2.2f);
            MC_CamShake.Shake(0.15f, 0.6f);
            // Built 5 below the ground at 1.6 scale. The 9 s lifetime caps the rise, spray, slam
            // and sink.
            Beast b = Mammoth(ground + Vector3.down * 5f, dir, 1.6f, 9f);
            yield return Emerge(b.root, ground, 5f, 0.8f, false);
            if (b.Gone) { yield break; }
            MC_FxPlus.Shockwave(ground, 0.5f, 5f, A(new Color(0.2f, 0.25f, 0.45f), 0.5f), 0.4f);
            // Trunk lifts and aims, then fires.
            float lift = 0f;
            // Over 0.4 s every trunk segment pitches from 25° to −55°. The segments are chained,
            // so the bends add up and the trunk swings forward and up.
            while (lift < 1f && !b.Gone)
            {
                lift += Time.deltaTime / 0.4f;
                for (int i = 0; i < b.trunk.Count; i++) { b.trunk[i].localEulerAngles = new Vector3(Mathf.Lerp(25f, -55f, lift), 0f, 0f); }
                b.head.localEulerAngles = new Vector3(Mathf.Lerp(0f, -12f, lift), 0f, 0f);
                yield return null;
            }
            if (b.Gone) { yield break; }
            Color water = new Color(0.35f, 0.6f, 1f);
            // The water's ground path starts 1.5 ahead of the caster, not at the elephant, so the
            // spray arcs from the trunk onto the caster's line of aim.
            Vector3 start = MC_PFx.Ground(c.Pos + dir * 1.5f);
            // Each foe takes damage only once per spray, while the push and slow are reapplied on
            // every tick.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            float flood = 0f, tick = 0f;
            while (flood < 1.2f && !b.Gone)
            {
                flood += Time.deltaTime;
                // The tip is the last, thinnest segment.
                Transform tip = b.trunk[b.trunk.Count - 1];
                // The nozzle point is 0.6 along the tip's local down axis, scaled by the root's
                // scale to reach the end of the segment.
                Vector3 from = tip.position + tip.up * -0.6f * b.root.localScale.x;
                // The front of the spray advances evenly along the aim over 1.2 s. With len = 6,
                // at 0.6 s it is 3 units out.
                float prog = Mathf.Lerp(0f, len, flood / 1.2f);
                Vector3 to = start + dir * prog;
                MC_FxPlus.Beam(new[] { from, Vector3.Lerp(from, to, 0.5f) + Vector3.up * 2f, to + Vector3.up * 0.5f }, A(water, 0.75f), 0.7f, 0.12f, 0.7f);
                tick -= Time.deltaTime;
                // Effects and hits run every 0.08 s, not every frame.
                if (tick <= 0f)
                {
                    tick = 0.08f;
                    MC_FxPlus.Streaks(to + Vector3.up * 0.4f, water, 10, 7f, 0.4f, 0.12f, 1.2f);
                    MC_Vfx.Burst(to + Vector3.up * 0.3f, A(Color.white, 0.8f), 6, 4f, 0.3f, 0.4f, 1.5f, 1.2f);
                    // Heavy on the leading edge.
                    MC_FxPlus.Shockwave(to, 0.5f, 2.2f, A(water, 0.5f), 0.3f);
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, to, 2.4f))
                    {
                        MC_UnitOps.Impulse(f, dir * 4f + Vector3.up * 0.8f);
                        MC_TimedBuff tb = MC_TimedBuff.For(f); if (tb != null) { tb.Set("mc_flood", 0.5f, -0.2f, 0f, 1.5f); }
                        // HashSet.Add returns true only the first time, which is the one moment
                        // damage is dealt to that foe.
                        if (hit.Add(f)) { MC_AnimeKit.Hurt(c, f, c.amount * 0.5f, dir * 6f, 1f); }
                    }
                }
                yield return null;
            }
            if (b.Gone) { yield break; }
            // Rear up on the front legs, then slam down.
            lift = 0f;
            // Over 0.35 s the body pitches up to −28° on a quarter-sine while both front legs
            // (indices 0 and 1) bend to −30°.
            while (lift < 1f && !b.Gone)
            {
                lift += Time.deltaTime / 0.35f;
                b.body.localEulerAngles = new Vector3(-28f * Mathf.Sin(lift * Mathf.PI * 0.5f), 0f, 0f);
                Transform fl = b.legs[0], fr = b.legs[1];
                Vector3 kneel = new Vector3(-30f * lift, 0f, 0f);
                fr.localEulerAngles = kneel; fl.localEulerAngles = kneel;
                yield return null;
            }
            lift = 0f;
            // A fast 0.12 s drop from −28° to 6° forward for the slam.
            while (lift < 1f && !b.Gone)
            {
                lift += Time.deltaTime / 0.12f;
                b.body.localEulerAngles = new Vector3(Mathf.Lerp(-28f, 6f, lift), 0f, 0f);
                yield return null;
            }
            if (b.Gone) { yield break; }
            // The slam lands 2.2 ahead of the elephant's root along the aim.
            Vector3 crater = MC_PFx.Ground(b.root.position + dir * 2.2f);
            MC_HeroFx.Crater(crater, 3f, A(new Color(0.2f, 0.3f, 0.6f), 0.5f), -1f);
            MC_FxPlus.Shockwave(crater, 0.5f, 7f, A(water, 0.6f), 0.5f);
            MC_Waves.Ring(crater, 6f, 0.5f, 0.1f);
            MC_Vfx.Burst(crater + Vector3.up * 0.3f, A(water, 0.9f), 40, 9f, 0.35f, 0.6f, 1.6f, 1.5f);
            MC_CamShake.Shake(0.4f, 0.35f);
            MC_Feel.PlayBass(crater);
            // A 4.5-unit circle takes 1.2 × amount, a push away from the crater, and a 0.8 s stun.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, crater, 4.5f))
            {
                MC_AnimeKit.Hurt(c, f, c.amount * 1.2f, Flat(f.mainRig.position - crater) * 7f, 3f);
                MC_TimedBuff tb = MC_TimedBuff.For(f); if (tb != null) { tb.Set("mc_stun", 0f, 0f, 0f, 0.8f); }
            }
            yield return new WaitForSeconds(0.5f);
            // The 0.5 s pause keeps the slam pose visible before the beast sinks.
            yield return Sink(b, 0.9f);
        }

        // ---------------------------------------------------------------- Chimera Shadow Garden

        static IEnumerator Garden(MC_AbilityCtx c, string n)
        {
            // Domain colour, with a blue default passed to MC_AnimeKit.Col.
            Color col = MC_AnimeKit.Col(c, new Color(0.3f, 0.42f, 0.95f));
            Vector3 hub = c.Pos;
            float r = Mathf.Max(3f, c.radius);
            // Option t1 enables the shadow-step teleport.
            bool slip = MC_AbilityOptions.B(c, n, "t1");
            // Option o1 is a percentage, clamped to 0..1 here.
            float wolf = Mathf.Clamp01(MC_AbilityOptions.F(c, n, "o1") / 100f);
            // Timers start 1.5 s and 0.6 s after the cast. The lambda below reads and moves them
            // forward through the closure.
            float nextSlip = Time.time + 1.5f, nextDog = Time.time + 0.6f;
            bool white = false;
            Pose(c, MC_PoseLib.Arch.King, 0.4f, 1f, "Megumi Domain");
            MC_HeroFx.Say(c.data, "Domain Expansion... Chimera Shadow Garden.", col, 0.9f, 1.8f);
            // The puddle covers the domain and lasts 1.2 s longer than it.
            R.StartCoroutine(Puddle(MC_PFx.Ground(hub), r, Mathf.Max(0.5f, c.duration) + 1.2f));
            // Each time Domain invokes the callback, every listed body is slowed, tethered by a
            // dark beam and hurt by the full amount.
            yield return MC_AnimeKit.Domain(c, hub, r, Mathf.Max(0.5f, c.duration), col, 0.4f, list =>
            {
                foreach (DataHandler f in list)
                {
                    MC_TimedBuff tb = MC_TimedBuff.For(f); if (tb != null) { tb.Set("mc_shadowsink", 0.5f, -0.2f, 0f, 0.6f); }
                    Vector3 m = MC_PFx.Ground(f.mainRig.position);
                    MC_FxPlus.Beam(new[] { m, m + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.2f, f.mainRig.position },
                        new Color(0.02f, 0.02f, 0.05f, 0.95f), 0.15f, 0.4f, 0.2f);
                    MC_AnimeKit.Hurt(c, f, c.amount, Vector3.down * 2f, 0f);
                }
                // Chance per callback is max(0.35, o1 × 2). Option 10 gives 0.35; option 50 or
                // more makes a dog certain once the 0.9 s gap has passed.
                if (list.Count > 0 && Time.time >= nextDog && UnityEngine.Random.value < Mathf.Max(0.35f, wolf * 2f))
                {
                    // Dogs alternate between black and white.
                    nextDog = Time.time + 0.9f; white = !white;
                    R.StartCoroutine(Lunge(c, list[UnityEngine.Random.Range(0, list.Count)], white, c.amount * 2.5f));
                }
                // Needs option t1, at least one body, a live caster, and at least 2.5 s since the
                // last step.
                if (slip && list.Count > 0 && Time.time >= nextSlip && Ok(c))
                {
                    nextSlip = Time.time + 2.5f;
                    DataHandler t = list[UnityEngine.Random.Range(0, list.Count)];
                    // The teleport destination is 1.4 behind the chosen body, against its
                    // flattened facing.
                    Vector3 behind = t.mainRig.position + Flat(t.mainRig.transform.forward) * -1.4f;
                    ShadowSplash(c.Pos, 0.8f);
                    // Teleport takes an offset here, so the destination minus the current position
                    // is passed.
                    MC_UnitOps.Teleport(c.data, behind - c.Pos);
                    ShadowSplash(behind, 0.8f);
                }
            });
        }

        static IEnumerator Lunge(MC_AbilityCtx c, DataHandler t, bool white, float dmg)
        {
            if (!MC_PFx.Alive(t)) { yield break; }
            // Random horizontal approach direction. The wolf rises 2.6 away from the target on the
            // opposite side and leaps along dir.
            Vector3 dir = Flat(UnityEngine.Random.onUnitSphere);
            Vector3 ground = MC_PFx.Ground(t.mainRig.position - dir * 2.6f);
            ShadowSplash(ground, 0.7f);
            // Only 0.8 below ground, so it is visible almost at once. Its 3 s lifetime covers the
            // whole lunge.
            Beast b = Wolf(ground + Vector3.down * 0.8f, dir, white, 1.1f, 3f);
            float lunge = 0f; Vector3 st = b.root.position;
            while (lunge < 1f && !b.Gone)
            {
                lunge += Time.deltaTime / 0.35f;
                // The landing spot tracks a live target every frame. If the target dies, the wolf
                // finishes on a fixed point 2.6 ahead.
                Vector3 land = MC_PFx.Alive(t) ? MC_PFx.Ground(t.mainRig.position) : st + dir * 2.6f;
                // 0.35 s leap with a 1.4-unit arc and a body pitch from −35° to 30°.
                b.root.position = Vector3.Lerp(st, land, lunge) + Vector3.up * Mathf.Sin(lunge * Mathf.PI) * 1.4f;
                b.body.localEulerAngles = new Vector3(Mathf.Lerp(-35f, 30f, lunge), 0f, 0f);
                yield return null;
            }
            if (MC_PFx.Alive(t))
            {
                MC_AnimeKit.Hurt(c, t, dmg, dir * 6f, 2f);
                MC_SeriesLook.Blood(Chest(t), 0.4f);
                MC_Fx3.Punch(Chest(t), dir, new Color(0.25f, 0.3f, 0.6f), 0.7f);
            }
            if (!b.Gone)
            {
                ShadowSplash(b.root.position, 0.7f);
                // Sinks 1.6 into the ground over 0.25 s before being destroyed.
                yield return Emerge(b.root, MC_PFx.Ground(b.root.position), 1.6f, 0.25f, true);
                if (!b.Gone) { UnityEngine.Object.Destroy(b.root.gameObject); }
            }
        }

        // ---------------------------------------------------------------- Mahito

        static Material FleshMat { get { return Mat(Flesh, new Color(0.08f, 0.02f, 0.02f), 0.55f); } }

        /// <summary>A flesh spike that grows from one point towards another, holds, then retracts.</summary>
        static IEnumerator Spike(Vector3 from, Vector3 to, float thick, float hold)
        {
            // Grows from from to to, holds for hold seconds, then shrinks back to from.
            Vector3 axis = to - from;
            float len = axis.magnitude;
            // Spikes shorter than 0.05 are skipped entirely.
            if (len < 0.05f) { yield break; }
            Transform root = Root("FleshSpike", from, Vector3.forward, 1f, hold + 1f);
            // Turns the root so its local up points along the spike, letting the growth below work
            // purely along local Y.
            root.rotation = Quaternion.FromToRotation(Vector3.up, axis / len);
            // Starts almost flat, at 0.01 height, so nothing shows before the first frame.
            Transform seg = Part(root, PrimitiveType.Capsule, FleshMat, Vector3.zero, new Vector3(thick, 0.01f, thick));
            Transform tip = Part(root, PrimitiveType.Cube, Mat(new Color(0.85f, 0.75f, 0.7f), Color.black, 0.6f), Vector3.zero, Vector3.one * thick * 0.7f, new Vector3(45f, 0f, 45f));
            float grow = 0f;
            while (grow < 1f && root != null)
            {
                // Grows in 0.08 s. The thickness tapers by up to 40 % as it extends.
                grow += Time.deltaTime / 0.08f;
                float cur = len * Mathf.Min(1f, grow);
                // A Unity capsule is 2 units tall at scale 1, so a height scale of cur × 0.5 gives
                // length cur. Centring it at cur × 0.5 keeps its base at from.
                seg.localScale = new Vector3(thick * (1f - 0.4f * grow), cur * 0.5f, thick * (1f - 0.4f * grow));
                seg.localPosition = Vector3.up * cur * 0.5f;
                // The bone-coloured tip rides on the growing end.
                tip.localPosition = Vector3.up * cur;
                yield return null;
            }
            yield return new WaitForSeconds(hold);
            grow = 0f; // then it recoils
            while (grow < 1f && root != null)
            {
                // Retracts in 0.2 s at a fixed 60 % thickness. The height is kept above 0.01 so
                // the scale never reaches zero.
                grow += Time.deltaTime / 0.2f;
                float cur = len * (1f - grow);
                seg.localScale = new Vector3(thick * 0.6f, Mathf.Max(0.01f, cur * 0.5f), thick * 0.6f);
                seg.localPosition = Vector3.up * cur * 0.5f;
                tip.localPosition = Vector3.up * cur;
                yield return null;
            }
            if (root != null) { UnityEngine.Object.Destroy(root.gameObject); }
        }

        static IEnumerator Repel(MC_AbilityCtx c)
        {
            // Searches slightly beyond the spike reach. Without a target, the fan aims 5 ahead.
            DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius) + 2f);
            Vector3 dir = Flat(Aim(c, t, 5f) - c.Pos);
            float reach = Mathf.Max(2f, c.radius);
            // Between 3 and 16 spikes, whatever count holds.
            int n = Mathf.Clamp(c.count, 3, 16);
            Pose(c, MC_PoseLib.Arch.Flick, 0.2f, 0.7f, "Mahito Repel");
            // Four glows of growing size, 0.05 s apart, as a wind-up.
            for (int i = 0; i < 4 && Ok(c); i++) { MC_FxPlus.Glow(RHand(c.data), A(Flesh, 0.8f), 0.5f + i * 0.15f, 0.08f, false); yield return new WaitForSeconds(0.05f); }
            if (!Ok(c)) { yield break; }
            Vector3 hand = RHand(c.data);
            // Sideways axis for the fan, pointing to the caster's right.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            HashSet<DataHandler> pierced = new HashSet<DataHandler>();
            MC_SeriesLook.Blood(hand, 0.4f);
            for (int i = 0; i < n; i++) // a forest of them, fanned out ahead of him
            {
                // fan runs from 0 to 1 across the spikes, so they spread evenly from left to right
                // of the aim.
                float fan = n > 1 ? (float)i / (n - 1) : 0.5f;
                // Example with reach 4: each end is 2.8 to 4 ahead, up to 1.8 to either side (side
                // × ±0.5 × 3.6), and between 0.6 below and 0.5 above the hand.
                Vector3 end = hand + dir * reach * UnityEngine.Random.Range(0.7f, 1f)
                            + side * (fan - 0.5f) * reach * 0.9f
                            + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.5f);
                R.StartCoroutine(Spike(hand, end, UnityEngine.Random.Range(0.12f, 0.22f), 0.35f));
                // A coarse sphere query around the spike's midpoint, refined on the next line to
                // bodies whose chest lies within 0.7 of the spike's line.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, (hand + end) * 0.5f, reach * 0.6f))
                {
                    if (MC_AnimeKit.SegDist(Chest(f), hand, end) >= 0.7f) { continue; }
                    // A body crossed by several spikes is hurt and skewered only once per cast.
                    if (pierced.Add(f))
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount, dir * 4f, 1f);
                        MC_SeriesLook.Blood(Chest(f), 0.6f);
                        MC_TimedBuff tb = MC_TimedBuff.For(f); if (tb != null) { tb.Set("mc_skewer", 0.1f, 0f, 0f, 0.4f); }
                    }
                }
            }
            MC_CamShake.ShakeDir(dir, 0.15f, 0.15f);
            MC_Vfx.HitStop(0.04f);
        }

        /// <summary>Grey lump of flesh with stubby limbs, thrown by the Isomer.</summary>
        static Transform Lump(Vector3 at, float size, float life)
        {
            // Built at the given size. The life argument removes it even if its throw never
            // finishes.
            Transform root = Root("SoulIsomer", at, Vector3.forward, size, life);
            for (int i = 0; i < 10; i++)
            {
                // Ten flesh spheres of random size, scattered within 0.3 of the centre, form an
                // irregular blob.
                Part(root, PrimitiveType.Sphere, FleshMat, UnityEngine.Random.insideUnitSphere * 0.3f, Vector3.one * UnityEngine.Random.Range(0.3f, 0.5f));
            }
            for (int i = 0; i < 5; i++) // pale stubs to read as limbs
            {
                Vector3 o = UnityEngine.Random.onUnitSphere;
                // Each stub is turned so its length points outward along its random direction.
                Part(root, PrimitiveType.Capsule, FleshMat, o * 0.35f, new Vector3(0.08f, 0.2f, 0.08f), Quaternion.FromToRotation(Vector3.up, o).eulerAngles);
            }
            return root;
        }

        static IEnumerator Isomer(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 30f);
            if (t == null) { yield break; }
            // One to six lumps are thrown.
            int n = Mathf.Clamp(c.count, 1, 6);
            float rad = Mathf.Max(1f, c.radius);
            Pose(c, MC_PoseLib.Arch.Throw, 0.3f, 0.5f, "Mahito Isomer");
            MC_HeroFx.Say(c.data, "Polymorphic Soul Isomer.", SoulBlue, 0.8f, 1.2f);
            yield return new WaitForSeconds(0.25f);
            for (int i = 0; i < n && Ok(c); i++)
            {
                Vector3 launch = RHand(c.data) + Vector3.up * 0.4f;
                // The first lump goes straight at the target. Later ones are scattered up to half
                // the radius around it. With a dead target, they fall 8 ahead of the hand.
                Vector3 goal = (MC_PFx.Alive(t) ? t.mainRig.position : launch + c.data.mainRig.transform.forward * 8f)
                             + Flat(UnityEngine.Random.onUnitSphere) * (i == 0 ? 0f : rad * 0.5f);
                // Damage per lump is amount / √n. With n = 4 each lump does half the amount, so
                // four hits on one body total twice the amount.
                R.StartCoroutine(Lob(c, launch, goal, rad, c.amount / Mathf.Sqrt(n)));
                yield return new WaitForSeconds(0.15f);
            }
        }

        static IEnumerator Lob(MC_AbilityCtx c, Vector3 start, Vector3 goal, float rad, float dmg)
        {
            Transform lump = Lump(start, 0.8f, 4f);
            // The arc peaks 2 plus a fifth of the throw distance above the straight line: a
            // 10-unit throw peaks 4 high. Every throw takes 0.55 s.
            float t = 0f, secs = 0.55f, height = 2f + Vector3.Distance(start, goal) * 0.2f;
            while (t < 1f && lump != null)
            {
                t += Time.deltaTime / secs;
                lump.position = Vector3.Lerp(start, goal, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * height;
                // Random spin plus a fast scale pulse, so the lump tumbles and throbs in flight.
                lump.Rotate(UnityEngine.Random.insideUnitSphere * 600f * Time.deltaTime);
                lump.localScale = Vector3.one * 0.8f * (1f + Mathf.Sin(Time.time * 25f) * 0.08f);
                yield return null;
            }
            // The lump is destroyed before the impact effects; the landing uses goal, not its last
            // position.
            if (lump != null) { UnityEngine.Object.Destroy(lump.gameObject); }
            Vector3 ground = MC_PFx.Ground(goal);
            MC_SeriesLook.Blood(goal, 1.2f);
            MC_FxPlus.Glow(goal, A(Flesh, 0.9f), rad, 0.2f, false);
            MC_FxPlus.Shockwave(ground, 0.3f, rad * 1.2f, A(new Color(0.6f, 0.2f, 0.25f), 0.6f), 0.35f);
            // Nine spikes burst from just above the ground, angled 0.1 to 0.9 upward.
            for (int i = 0; i < 9; i++) // it bursts into the ground as it lands
            {
                Vector3 d = (Flat(UnityEngine.Random.onUnitSphere) + Vector3.up * UnityEngine.Random.Range(0.1f, 0.9f)).normalized;
                R.StartCoroutine(Spike(ground + Vector3.up * 0.2f, ground + d * rad * UnityEngine.Random.Range(0.6f, 1f),
                    UnityEngine.Random.Range(0.12f, 0.25f), 0.4f));
            }
            MC_CamShake.Shake(0.15f, 0.2f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, goal, rad))
            {
                // Falloff runs from 1 at the centre to 0.5 at the edge of rad.
                float falloff = 1f - Mathf.Clamp01(Vector3.Distance(f.mainRig.position, goal) / rad) * 0.5f;
                MC_AnimeKit.Hurt(c, f, dmg * falloff, Flat(f.mainRig.position - goal) * 5f, 2f);
            }
        }

        static IEnumerator Grab(MC_AbilityCtx c, DataHandler d, float dmg)
        {
            if (!MC_PFx.Alive(d)) { yield break; }
            Vector3 ground = MC_PFx.Ground(d.mainRig.position);
            Vector3 face = Flat(UnityEngine.Random.onUnitSphere);
            // The hand starts 3 below the ground, set back 0.6 from the body along face. Its 3 s
            // lifetime bounds the whole grab.
            Hand h = BigHand(ground + Vector3.down * 3f - face * 0.6f, face, 1.6f, 3f);
            float t = 0f;
            while (t < 1f && h.root != null)
            {
                t += Time.deltaTime / 0.35f;
                // Rises over 0.35 s with smooth easing and ends level with the ground.
                h.root.position = ground + Vector3.down * 3f * (1f - Mathf.SmoothStep(0f, 1f, t)) - face * 0.6f;
                yield return null;
            }
            t = 0f;
            // Squeeze over 0.18 s: every finger curls to 100° about X, and the thumb (index 4)
            // also swings in Z from −40° to 10°.
            while (t < 1f && h.root != null) // squeeze
            {
                t += Time.deltaTime / 0.18f;
                for (int i = 0; i < h.fingers.Count; i++)
                {
                    h.fingers[i].localEulerAngles = new Vector3(100f * t, 0f, i == 4 ? -40f + 50f * t : 0f);
                }
                yield return null;
            }
            if (MC_PFx.Alive(d))
            {
                // Damage with no knockback, plus a buff under the key mc_soulgrip for 0.8 s.
                MC_AnimeKit.Hurt(c, d, dmg, Vector3.zero, 0f);
                MC_TimedBuff tb = MC_TimedBuff.For(d); if (tb != null) { tb.Set("mc_soulgrip", 0f, -0.5f, 0f, 0.8f); }
                MC_FxPlus.Glow(Chest(d), SoulBlue, 1.6f, 0.25f, true);
                MC_SeriesLook.Blood(Chest(d), 0.5f);
            }
            yield return new WaitForSeconds(0.5f);
            t = 0f;
            // Drops 10 units per second for 0.3 s, about 3 units, then is destroyed.
            while (t < 1f && h.root != null) { t += Time.deltaTime / 0.3f; h.root.position += Vector3.down * Time.deltaTime * 10f; yield return null; }
            if (h.root != null) { UnityEngine.Object.Destroy(h.root.gameObject); }
        }

        /// <summary>
        /// The four fingers come first and the thumb last, so index 4 is the thumb.
        /// </summary>
        class Hand
        {
            public Transform root;
            public readonly List<Transform> fingers = new List<Transform>();
        }

        static Hand BigHand(Vector3 at, Vector3 face, float scale, float life)
        {
            Hand h = new Hand { root = Root("SoulHand", at, face, scale, life) };
            Material m = Mat(new Color(0.55f, 0.5f, 0.68f), new Color(0.12f, 0.1f, 0.3f), 0.4f);
            Part(h.root, PrimitiveType.Cube, m, new Vector3(0f, 0.5f, 0f), new Vector3(0.9f, 1f, 0.3f));
            Part(h.root, PrimitiveType.Capsule, m, new Vector3(0f, -0.3f, 0f), new Vector3(0.6f, 0.6f, 0.3f));
            for (int i = 0; i < 4; i++)
            {
                // Fingers sit 0.22 apart from −0.33 to 0.33, each on a knuckle pivot on top of the
                // palm.
                Transform f = Pivot(h.root, new Vector3(-0.33f + i * 0.22f, 1f, 0f));
                // Lengths peak in the middle: 0.38 − |i − 1.5| × 0.05 gives 0.305 for the outer
                // fingers and 0.355 for the inner two.
                Part(f, PrimitiveType.Capsule, m, new Vector3(0f, 0.35f, 0f), new Vector3(0.18f, 0.38f - Mathf.Abs(i - 1.5f) * 0.05f, 0.18f));
                h.fingers.Add(f);
            }
            // The thumb pivot is angled −40° about Z, matching the starting Z angle Grab animates
            // from.
            Transform thumb = Pivot(h.root, new Vector3(0.5f, 0.3f, 0f), new Vector3(0f, 0f, -40f));
            Part(thumb, PrimitiveType.Capsule, m, new Vector3(0f, 0.3f, 0f), new Vector3(0.2f, 0.3f, 0.2f));
            h.fingers.Add(thumb);
            return h;
        }

        /// <summary>Self-Embodiment of Perfection: a steady soul drain, and a giant hand rising to grip
        /// each body in the domain every so often.</summary>
        static IEnumerator Perfection(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, new Color(0.7f, 0.6f, 1f));
            // The amount is split per callback: a quarter as steady drain, and 0.8 per hand grab.
            float dps = c.amount;
            // Per-body time of the next allowed grab, carried across callbacks through the
            // closure.
            Dictionary<DataHandler, float> next = new Dictionary<DataHandler, float>();
            Pose(c, MC_PoseLib.Arch.King, 0.4f, 1f, "Mahito Domain");
            MC_HeroFx.Say(c.data, "Domain Expansion... Self-Embodiment of Perfection.", col, 0.9f, 1.8f);
            yield return MC_AnimeKit.Domain(c, c.Pos, Mathf.Max(3f, c.radius), Mathf.Max(0.5f, c.duration), col, 0.5f, list =>
            {
                foreach (DataHandler f in list)
                {
                    // Every listed body takes a quarter of the amount each time the callback runs.
                    MC_AnimeKit.Hurt(c, f, dps * 0.25f, Vector3.zero, 0f);
                    MC_TimedBuff tb = MC_TimedBuff.For(f); if (tb != null) { tb.Set("mc_soul", 0.5f, -0.3f, 0f, 0.6f); }
                    float due;
                    // A body gets its first hand as soon as it is listed, and another hand every
                    // 1.6 s while it stays in the domain.
                    if (!next.TryGetValue(f, out due) || Time.time >= due)
                    {
                        next[f] = Time.time + 1.6f;
                        R.StartCoroutine(Grab(c, f, dps * 0.8f));
                    }
                }
            });
        }

        // ---------------------------------------------------------------- Jogo

        static IEnumerator Insects(MC_AbilityCtx c)
        {
            // One to fourteen insects, with a search radius of at least 4.
            int n = Mathf.Clamp(c.count, 1, 14);
            float rad = Mathf.Max(4f, c.radius);
            Pose(c, MC_PoseLib.Arch.Cast, 0.25f, 0.8f, "Jogo Insects");
            // Targets are chosen once at cast. Insects are dealt to them in turn by i %
            // foes.Count, so three foes and seven insects give 3, 2 and 2.
            List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, rad);
            // Nothing is spawned when no foe is in range.
            if (foes.Count == 0) { yield break; }
            for (int i = 0; i < n && Ok(c); i++)
            {
                Vector3 birth = c.Pos + Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.6f;
                MC_FxPlus.Glow(birth, Lava, 0.6f, 0.15f, false);
                R.StartCoroutine(Bug(c, birth, foes[i % foes.Count]));
                yield return new WaitForSeconds(0.08f);
            }
        }

        static Beast Insect(Vector3 at, float life)
        {
            // Insects are built at 0.6 scale. Their life argument removes them even if the flight
            // never ends.
            Beast b = new Beast { root = Root("EmberInsect", at, Vector3.forward, 0.6f, life) };
            Material shell = Mat(new Color(0.25f, 0.08f, 0.02f), new Color(0.6f, 0.15f, 0f), 0.6f);
            Material belly = Mat(Lava, new Color(3f, 1.2f, 0.2f), 0.2f);
            Material wing = Mat(new Color(1f, 0.6f, 0.2f), new Color(1.5f, 0.6f, 0.1f), 0.2f);
            b.body = Pivot(b.root, Vector3.zero);
            Part(b.body, PrimitiveType.Capsule, shell, Vector3.zero, new Vector3(0.18f, 0.25f, 0.18f), new Vector3(90f, 0f, 0f));
            Part(b.body, PrimitiveType.Sphere, belly, new Vector3(0f, 0f, -0.2f), new Vector3(0.2f, 0.18f, 0.28f));
            Part(b.body, PrimitiveType.Sphere, shell, new Vector3(0f, 0.02f, 0.25f), Vector3.one * 0.14f);
            for (int i = -1; i <= 1; i += 2)
            {
                Transform w = Pivot(b.body, new Vector3(0.06f * i, 0.08f, 0.05f));
                Part(w, PrimitiveType.Cube, wing, new Vector3(0.18f * i, 0f, -0.05f), new Vector3(0.32f, 0.01f, 0.12f), new Vector3(0f, -20f * i, 0f));
                b.wings.Add(w);
            }
            return b;
        }

        static IEnumerator Bug(MC_AbilityCtx c, Vector3 start, DataHandler t)
        {
            Beast b = Insect(start, 4f);
            // Random unit offset. Scaled by a half-sine below, it bows each flight path
            // differently.
            Vector3 side = UnityEngine.Random.onUnitSphere;
            // Each flight takes 0.7 to 1.0 s, so a volley arrives staggered.
            float k = 0f, secs = 0.7f + UnityEngine.Random.Range(0f, 0.3f);
            Vector3 last = start;
            while (k < 1f && !b.Gone)
            {
                k += Time.deltaTime / secs;
                // If the target dies, the insect drifts toward a point one unit along world
                // forward from the last target point.
                Vector3 target = MC_PFx.Alive(t) ? Chest(t) : last + Vector3.forward;
                // k² pulls the insect in faster near the end; side bows the path by up to 1.5 at
                // mid-flight, and a small vertical wiggle is added.
                Vector3 to = Vector3.Lerp(start, target, k * k) + side * Mathf.Sin(k * Mathf.PI) * 1.5f + Vector3.up * Mathf.Sin(k * Mathf.PI * 3f) * 0.2f;
                Vector3 d0 = to - b.root.position;
                if (d0.sqrMagnitude > 0.0001f) { b.root.rotation = Quaternion.LookRotation(d0.normalized); }
                b.root.position = to;
                Flap(b, Time.time, 60f, 40f);
                if (UnityEngine.Random.value < 0.3f) { MC_FxPlus.Glow(to, A(Lava, 0.7f), 0.25f, 0.2f, false); }
                // last keeps the most recent aim point, which the flight's finishing burst uses.
                last = target;
                yield return null;
            }
            if (!b.Gone) { UnityEngine.Object.Destroy(b.root.gameObject); }
            // The impact burst plays at the last aim point even when the target is dead, but
            // damage and burning apply only to a live target.
            MC_FxPlus.Glow(last, Color.white, 0.6f, 0.06f, true);
            MC_FxPlus.Glow(last, Lava, 1.4f, 0.25f, false);
            MC_FxPlus.Streaks(last, Lava, 8, 6f, 0.3f, 0.06f, 0.3f);
            if (MC_PFx.Alive(t))
            {
                MC_AnimeKit.Hurt(c, t, c.amount, Flat(t.mainRig.position - start) * 1.5f, 0f);
                MC_AnimeKit.Burn(c, t, c.amount * 0.15f, 2f);
            }
        }

        /// <summary>Volcano: a rising stone cone with a molten vent becomes an eruption at its mouth.</summary>
        static Transform Cone(Vector3 ground, float r, float life)
        {
            Transform root = Root("Volcano", ground, Vector3.forward, 1f, life);
            Material rock = Mat(Rock, new Color(0.15f, 0.04f, 0f), 0.15f);
            Material glow = Mat(Lava, new Color(3f, 1f, 0.15f), 0.2f);
            // Five stacked rock rings form the cone.
            int rings = 5;
            for (int i = 0; i < rings; i++)
            {
                // Ring diameters shrink from 2r at the base to 2r × 0.4 = 0.8r at the top ring,
                // with each ring r × 0.22 higher and turned 25° more.
                float t = (float)i / rings, ring = r * 2f * (1f - t * 0.75f);
                Part(root, PrimitiveType.Cylinder, rock, new Vector3(0f, r * 0.22f * i, 0f), new Vector3(ring, r * 0.13f, ring), new Vector3(0f, i * 25f, 0f));
            }
            // The molten vent disc sits at the cone's top.
            Part(root, PrimitiveType.Cylinder, glow, new Vector3(0f, r * 0.22f * rings - r * 0.05f, 0f), new Vector3(r * 0.45f, 0.06f, r * 0.45f));
            for (int i = 0; i < 4; i++) // cracks of molten rock
            {
                float a = i * 90f + 20f;
                // Four cracks, 90° apart starting at 20°, each placed around the cone and leaning
                // 30°.
                Part(root, PrimitiveType.Cube, glow, Quaternion.Euler(0f, a, 0f) * new Vector3(0f, r * 0.5f, r * 0.6f), new Vector3(0.12f, r * 0.9f, 0.05f), new Vector3(-30f, a, 0f));
            }
            return root;
        }

        static IEnumerator Volcano(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 40f);
            // Radius of at least 1.5; the burn lasts at least 0.5 s.
            float rad = Mathf.Max(1.5f, c.radius), burn = Mathf.Max(0.5f, c.duration);
            Vector3 ground = MC_PFx.Ground(Aim(c, t, 6f));
            Pose(c, MC_PoseLib.Arch.Wave, 0.25f, 0.8f, "Jogo Volcano");
            // Six glowing cuts fan out from the centre at roughly 60° apart, each jittered by up
            // to ±15°.
            for (int i = 0; i < 6; i++) // cracks in the ground first
            {
                float a = i * 60f + UnityEngine.Random.Range(-15f, 15f);
                Vector3 o = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                MC_HeroFx.Cut(ground + o * 0.3f, ground + o * rad * 1.1f, Lava, 0.18f);
            }
            MC_FxPlus.GroundGlow(null, ground, A(Lava, 0.6f), rad * 1.2f, 0.9f);
            MC_CamShake.Shake(0.08f, 0.7f);
            // The 0.7 s warning is the target's chance to leave.
            yield return new WaitForSeconds(0.7f);
            // Only a target still within twice the radius pulls the spot. Even then the spot moves
            // 60 % of the way toward it, not all the way.
            if (MC_PFx.Alive(t) && Vector3.Distance(MC_PFx.Ground(t.mainRig.position), ground) < rad * 2f)
            {
                ground = Vector3.Lerp(ground, MC_PFx.Ground(t.mainRig.position), 0.6f); // closer fix on the mark
            }
            // The cone is 0.7 × rad in size, buried rad × 1.2 deep, and lives 4 s.
            Transform cone = Cone(ground + Vector3.down * rad * 1.2f, rad * 0.7f, 4f);
            // The rise runs in parallel and lasts 0.18 s; the eruption fires 0.15 s in, just
            // before the cone is fully up.
            R.StartCoroutine(Emerge(cone, ground, rad * 1.2f, 0.18f, false));
            yield return new WaitForSeconds(0.15f);
            // The mouth point is rad × 0.8 above the ground.
            Vector3 mouth = ground + Vector3.up * rad * 0.8f;
            MC_FxPlus.Eruption(ground, Lava, Mathf.Clamp(rad / 3f, 0.6f, 3f), true);
            MC_FxPlus.Pillar(ground, Lava, rad * 0.45f, rad * 4f, 1.1f);
            MC_Fx3.FlameJet(mouth, Vector3.up, rad * 2f, 25f, Lava, 0.8f, 1.2f);
            MC_FxPlus.Shockwave(ground, 0.4f, rad * 1.6f, A(Lava, 0.6f), 0.4f);
            MC_Vfx.Burst(mouth, Lava, 40, 10f, 0.35f, 1f, 2.2f, 0.5f);
            MC_Feel.PlayBass(ground);
            MC_CamShake.Shake(0.35f, 0.35f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, ground, rad))
            {
                // Full damage with a push away from the vent plus a burn of 10 % of the amount per
                // its unit, for the burn time.
                MC_AnimeKit.Hurt(c, f, c.amount, Flat(f.mainRig.position - ground) * 3f, 9f);
                MC_AnimeKit.Burn(c, f, c.amount * 0.1f, burn);
            }
            MC_Feel.Scar(ground, rad * 0.8f, MC_Element.Fire);
            yield return new WaitForSeconds(1.6f);
            // Sinks the cone back over 0.6 s, 1.6 s after the eruption, if its lifetime has not
            // already removed it.
            if (cone != null) { yield return Emerge(cone, ground, rad * 1.2f, 0.6f, true); }
        }

        /// <summary>The meteor itself: a rock with a fire mantle, glowing from within.</summary>
        static Transform Rockball(Vector3 at, float r, float life)
        {
            // The whole rock is scaled by r, so its parts are laid out in unit sizes.
            Transform root = Root("Meteor", at, Vector3.forward, r, life);
            Material rock = Mat(Rock, new Color(0.2f, 0.05f, 0f), 0.1f);
            Material fire = Mat(Lava, new Color(4f, 1.3f, 0.2f), 0.2f);
            // A glowing core 1.9 across, with 14 rock plates 0.8 out from the centre pointing
            // outward.
            Part(root, PrimitiveType.Sphere, fire, Vector3.zero, Vector3.one * 1.9f);
            for (int i = 0; i < 14; i++)
            {
                Vector3 o = UnityEngine.Random.onUnitSphere;
                Part(root, PrimitiveType.Cube, rock, o * 0.8f, new Vector3(UnityEngine.Random.Range(0.6f, 1f), UnityEngine.Random.Range(0.5f, 0.9f), 0.4f),
                    Quaternion.LookRotation(o).eulerAngles + new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 90f)));
            }
            return root;
        }

        static IEnumerator Meteor(MC_AbilityCtx c)
        {
            DataHandler t = MC_AnimeKit.Target(c, 50f);
            // Radius of at least 2; the burn lasts at least 0.5 s.
            float rad = Mathf.Max(2f, c.radius), burn = Mathf.Max(0.5f, c.duration);
            Pose(c, MC_PoseLib.Arch.Cast, 0.4f, 1.6f, "Jogo Meteor");
            MC_HeroFx.Say(c.data, "Maximum: Meteor!", Lava, 1f, 1.4f);
            Vector3 goal = MC_PFx.Ground(Aim(c, t, 8f));
            // Starts 40 above the impact point and 18 back toward the caster's side, so it falls
            // in at a slant.
            Vector3 sky = goal + Vector3.up * 40f - Flat(goal - c.Pos) * 18f;
            // The rock scales to 0.55 of the radius and lives 6 s, well past its 1.6 s fall.
            Transform m = Rockball(sky, rad * 0.55f, 6f);
            MC_FxPlus.Flames(m, Lava, 3f, 120f, rad * 0.8f, rad * 0.5f, rad * 0.4f);
            MC_CombatHud.Tint(new Color(0.5f, 0.15f, 0f), 1.8f);
            // Descent timed from where it actually appears to the point it is aimed at.
            float t0 = 0f, secs = 1.6f;
            while (t0 < 1f && m != null)
            {
                t0 += Time.deltaTime / secs;
                // A live target pulls the goal toward itself at a rate of 2 per second, so a
                // target can outrun the impact point, but only slowly.
                if (MC_PFx.Alive(t)) { goal = Vector3.Lerp(goal, MC_PFx.Ground(t.mainRig.position), Time.deltaTime * 2f); }
                // A tightening, brightening glow on the impact point.
                MC_FxPlus.GroundGlow(null, goal, A(Lava, 0.25f + 0.4f * t0), rad * (1.5f - 0.5f * t0) , 0.05f);
                // t0² makes the fall accelerate. The end point follows the moving goal each frame.
                m.position = Vector3.Lerp(sky, goal, t0 * t0);
                m.Rotate(new Vector3(40f, 15f, 0f) * Time.deltaTime);
                if (UnityEngine.Random.value < 0.3f) { MC_FxPlus.Glow(m.position + UnityEngine.Random.insideUnitSphere * rad * 0.5f, A(Lava, 0.7f), rad * 0.6f, 0.4f, false); }
                yield return null;
            }
            // The rock is removed at impact; everything after this is the landing effects.
            if (m != null) { UnityEngine.Object.Destroy(m.gameObject); }
            MC_HeroFx.ImpactFrame(goal, Lava, 1.3f);
            MC_Vfx.HitStop(0.12f);
            MC_HeroFx.Crater(goal, rad * 0.8f, A(Lava, 0.8f), -1f);
            MC_FxPlus.Eruption(goal, Lava, Mathf.Clamp(rad / 2.5f, 1f, 3.5f), true);
            MC_FxPlus.Pillar(goal, Lava, rad * 0.6f, rad * 5f, 1.4f);
            MC_FxPlus.Shockwave(goal, 0.5f, rad * 2.2f, A(Lava, 0.7f), 0.6f);
            MC_Waves.Ring(goal, rad * 2f, 0.6f, 0.15f);
            MC_Vfx.Flash(goal, Lava, rad * 4f, 8f, 0.4f);
            MC_Vfx.Burst(goal + Vector3.up, Lava, 70, 14f, 0.45f, 1.3f, 2f, rad * 0.4f);
            MC_CamShake.Shake(0.7f, 0.6f);
            MC_Feel.PlayBass(goal);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, goal, rad))
            {
                // Falloff runs from 1 at the centre to 0.4 at the edge; knockback is scaled by the
                // same factor.
                float falloff = 1f - Mathf.Clamp01(Vector3.Distance(f.mainRig.position, goal) / rad) * 0.6f;
                MC_AnimeKit.Hurt(c, f, c.amount * falloff, Flat(f.mainRig.position - goal) * 12f * falloff, 8f);
                // A small burn of 5 % of the amount is applied on top.
                MC_AnimeKit.Burn(c, f, c.amount * 0.05f, burn);
            }
            MC_Feel.Scar(goal, rad, MC_Element.Fire);
        }

        static IEnumerator Coffin(MC_AbilityCtx c)
        {
            Color col = MC_AnimeKit.Col(c, new Color(1f, 0.45f, 0.1f));
            // The amount is used directly as the per-callback burn. The first pop waits 0.8 s.
            float burn = c.amount, nextPop = Time.time + 0.8f;
            Pose(c, MC_PoseLib.Arch.King, 0.4f, 1f, "Jogo Domain");
            MC_HeroFx.Say(c.data, "Domain Expansion... Coffin of the Iron Mountain.", col, 0.9f, 1.8f);
            yield return MC_AnimeKit.Domain(c, c.Pos, Mathf.Max(3f, c.radius), Mathf.Max(0.5f, c.duration), col, 0.5f, list =>
            {
                foreach (DataHandler f in list)
                {
                    // Every listed body gets a 1.2 s burn each time the callback runs.
                    MC_AnimeKit.Burn(c, f, burn, 1.2f);
                    MC_FxPlus.Streaks(f.mainRig.position, Lava, 4, 4f, 0.4f, 0.1f, -0.3f);
                }
                // At most one eruption every 0.7 s, under a random body in the domain.
                if (list.Count > 0 && Time.time >= nextPop)
                {
                    nextPop = Time.time + 0.7f;
                    DataHandler t = list[UnityEngine.Random.Range(0, list.Count)];
                    R.StartCoroutine(Pop(c, t, burn * 2f)); // ground glows, then erupts
                }
            });
        }

        static IEnumerator Pop(MC_AbilityCtx c, DataHandler t, float dmg)
        {
            // The spot is fixed when Pop starts, so a body that moves during the 0.4 s glow
            // escapes it.
            Vector3 ground = MC_PFx.Ground(t.mainRig.position);
            MC_FxPlus.GroundGlow(null, ground, A(Lava, 0.7f), 1.6f, 0.45f);
            yield return new WaitForSeconds(0.4f);
            MC_FxPlus.Eruption(ground, Lava, 0.7f, true);
            MC_FxPlus.Pillar(ground, Lava, 0.8f, 6f, 0.8f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, ground, 1.8f))
            {
                // Anyone within 1.8 of the spot when it erupts takes the hit, not only the body it
                // was aimed at.
                MC_AnimeKit.Hurt(c, f, dmg, Vector3.zero, 6f);
            }
        }

        // ---------------------------------------------------------------- Hakari

        static readonly string[] Faces = { "1", "3", "4", "6", "7", "8" };

        /// <summary>
        /// speed holds the degrees per second for each of the three drums. SpinReel reads it and
        /// Roll writes it, which is how Roll stops a drum.
        /// </summary>
        class Reel
        {
            public Transform root;
            public readonly Transform[] drums = new Transform[3];
            /// <summary>
            /// All drums spin at 900° per second until Roll sets one to zero.
            /// </summary>
            public readonly float[] speed = { 900f, 900f, 900f };
        }

        static Reel BuildReel(Vector3 at, Vector3 face, float scale, float life)
        {
            // The slot frame is flat, 3.6 wide and 1.6 tall, facing the face direction passed in.
            Reel r = new Reel { root = Root("SlotReel", at, face, scale, life) };
            Material frame = Mat(new Color(0.15f, 0.12f, 0.08f), new Color(0.6f, 0.45f, 0.1f), 0.8f);
            Material gold = Mat(Gold, new Color(3f, 2.3f, 0.6f), 0.2f);
            Part(r.root, PrimitiveType.Cube, frame, Vector3.zero, new Vector3(3.6f, 1.6f, 0.2f));
            Part(r.root, PrimitiveType.Cube, gold, Vector3.up * 0.85f, new Vector3(3.7f, 0.1f, 0.25f));
            Part(r.root, PrimitiveType.Cube, gold, Vector3.down * 0.85f, new Vector3(3.7f, 0.1f, 0.25f));
            Color[] faces = { new Color(1f, 0.2f, 0.2f), Gold, new Color(0.3f, 0.7f, 1f), Color.white, new Color(0.3f, 1f, 0.4f), new Color(1f, 0.4f, 0.9f) };
            for (int i = 0; i < 3; i++)
            {
                // Three drums, 1.1 apart, sit 0.35 in front of the frame.
                Transform piv = Pivot(r.root, new Vector3((i - 1) * 1.1f, 0f, 0.35f));
                for (int f = 0; f < 6; f++)
                {
                    // Six face pivots, 60° apart about X, form a hexagonal drum. Each face's glow
                    // is its colour × 1.2.
                    Transform fp = Pivot(piv, Vector3.zero, new Vector3(f * 60f, 0f, 0f));
                    Part(fp, PrimitiveType.Cube, Mat(faces[f], faces[f] * 1.2f, 0.5f), new Vector3(0f, 0f, 0.45f), new Vector3(0.9f, 0.5f, 0.05f));
                }
                r.drums[i] = piv;
            }
            return r;
        }

        /// <summary>
        /// Spins every drum by its own speed. A drum Roll has stopped at zero stays still while the
        /// others keep turning. The loop ends after secs or when the reel is gone.
        /// </summary>
        static IEnumerator SpinReel(Reel r, float secs)
        {
            float t = 0f;
            while (r.root != null && t < secs)
            {
                t += Time.deltaTime;
                for (int i = 0; i < 3; i++)
                {
                    r.drums[i].Rotate(Vector3.right, r.speed[i] * Time.deltaTime, Space.Self);
                }
                yield return null;
            }
        }

        /// <summary>Stops the three drums one at a time, leaving on 777 when it should.</summary>
        static IEnumerator Roll(MC_AbilityCtx c, Reel r, float chance, Action<bool> done)
        {
            // Win or loss is decided up front from chance; the faces below are then chosen to
            // match that outcome.
            bool win = UnityEngine.Random.value < chance;
            string a = Faces[UnityEngine.Random.Range(0, Faces.Length)];
            // A 45 % chance copies the first face into the second; otherwise it is random and may
            // still match.
            string b = UnityEngine.Random.value < 0.45f ? a : Faces[UnityEngine.Random.Range(0, Faces.Length)]; // reach for Riichi
            string cc = Faces[UnityEngine.Random.Range(0, Faces.Length)];
            // A win always shows 7-7-7.
            if (win) { cc = b = a = "7"; }
            else if (a == b && b == cc) { cc = a == "8" ? "1" : "8"; } // three of a kind without a win is broken up
            float w = 0.35f;
            // Speeds are reset to full so a reel stopped by an earlier roll spins again; Gamble
            // rolls the same reel many times.
            for (int i = 0; i < 3; i++) { r.speed[i] = 900f; }
            yield return new WaitForSeconds(w);
            string[] got = { a, b, cc };
            // Drums stop left to right. Each one shows its face in world text with a glow, gold
            // for a 7.
            for (int i = 0; i < 3; i++)
            {
                if (r.root == null) { yield break; }
                r.speed[i] = 0f;
                r.drums[i].localEulerAngles = Vector3.zero; // the first face is built at zero, so this lands readable
                Vector3 at = r.drums[i].position + r.root.forward * 0.6f;
                MC_WorldText.Show(at, got[i], got[i] == "7" ? Gold : Color.white, 1.2f, 0.9f, true);
                MC_FxPlus.Glow(at, got[i] == "7" ? Gold : A(Color.white, 0.6f), 0.8f, 0.15f, true);
                // When the first two faces match, the second stop adds a RIICHI! banner and 0.35 s
                // more suspense.
                if (i == 1 && a == b)
                {
                    MC_WorldText.Show(r.root.position + Vector3.up * 1.4f, "RIICHI!", new Color(1f, 0.3f, 0.3f), 1.1f, 0.8f, true);
                    yield return new WaitForSeconds(0.35f); // that little pause is the whole gag
                }
                yield return new WaitForSeconds(0.18f);
            }
            // Total time is 0.35 + 3 × 0.18 = 0.89 s, or 1.24 s after a Riichi. The callback runs
            // only if the reel survived every stop.
            done(win);
        }

        static void Fever(MC_AbilityCtx c, float secs)
        {
            MC_Banner.Show("JACKPOT!!", Gold);
            MC_HeroFx.Say(c.data, "♪ Fever time ♪", FeverCol, 1f, 1.5f);
            // A full heal at the start of Fever, then smaller heals from the loop.
            MC_PFx.Heal(c.data, c.data.maxHealth);
            MC_TimedBuff tb = MC_TimedBuff.For(c.data);
            // Applies a buff under the key mc_jackpot for the whole Fever time.
            if (tb != null) { tb.Set("mc_jackpot", 1.3f, 0.3f, 0.6f, secs); }
            MC_CombatHud.Flash(new Color(1f, 0.9f, 0.5f), 0.35f, 0.3f);
            MC_FxPlus.Pillar(c.Feet, Gold, 1.4f, 14f, 1.2f);
            MC_FxPlus.Shockwave(c.Feet, 0.4f, 7f, FeverCol, 0.6f);
            MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.95f, 0.95f, 1f, 0.5f), secs, 25f, 1.1f, 2.5f);
            MC_FxPlus.Orbit(c.data.mainRig.transform, Gold, secs, 6, 1.4f, 260f, true);
            MC_FxPlus.Flames(c.data.mainRig.transform, FeverCol, secs, 40f, 2f, 0.45f, 0.4f);
            MC_Costume.Jackpot(c.data);
            // The beat loop runs separately, so Fever returns at once.
            R.StartCoroutine(FeverLoop(c, secs));
        }

        static IEnumerator FeverLoop(MC_AbilityCtx c, float secs)
        {
            // Each beat lasts 0.24 s and stops early if the caster dies.
            float end = Time.time + secs;
            int beat = 0;
            Color[] disco = { Gold, FeverCol, new Color(1f, 0.35f, 0.8f), new Color(0.35f, 0.7f, 1f) };
            while (Time.time < end && Ok(c))
            {
                // Heals 6 % of max health every beat, about 25 % per second.
                MC_PFx.Heal(c.data, c.data.maxHealth * 0.06f);
                Color col = disco[beat % disco.Length];
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.2f, A(col, 0.55f), 0.3f);
                MC_FxPlus.Glow(c.Pos + Vector3.up * 0.4f, A(col, 0.5f), 1.8f, 0.2f, false);
                // On even beats: bass, a pose (clap on every fourth beat, jump otherwise) and
                // streaks. The colours cycle every beat.
                if (beat % 2 == 0)
                {
                    MC_Feel.PlayBass(c.Pos);
                    Pose(c, beat % 4 == 0 ? MC_PoseLib.Arch.Clap : MC_PoseLib.Arch.Jump, 0.05f, 0.2f, "Hakari Dance");
                    MC_FxPlus.Streaks(c.Pos + Vector3.up, col, 6, 5f, 0.4f, 0.08f, -0.2f);
                }
                beat++; yield return new WaitForSeconds(0.24f);
            }
        }

        static void Miss(MC_AbilityCtx c)
        {
            MC_TimedBuff tb = MC_TimedBuff.For(c.data);
            // A 4 s consolation buff under the key mc_hakari_miss.
            if (tb != null) { tb.Set("mc_hakari_miss", 1.15f, 0.15f, 0.1f, 4f); }
            MC_FxPlus.Glow(c.Pos + Vector3.up, A(Gold, 0.5f), 1.4f, 0.3f, false);
            MC_FloatText.Show(c.data.mainRig.transform, "miss... +buff", A(Color.white, 0.8f));
        }

        /// <summary>Jackpot: Hakari rolls a slot, and a 7-7-7 is the whole Fever Time. A miss still buys
        /// him a small buff.</summary>
        static IEnumerator Jackpot(MC_AbilityCtx c)
        {
            Pose(c, MC_PoseLib.Arch.Clap, 0.2f, 1.2f, "Hakari Jackpot");
            Vector3 at = c.Pos + Vector3.up * 2.6f;
            // The reel is turned toward the main camera, flattened so it stays upright. Without a
            // camera it faces the caster's forward direction.
            Reel r = BuildReel(at, Flat(Camera.main != null ? (Camera.main.transform.position - at) : c.data.mainRig.transform.forward), 0.45f, 3f);
            // The spin's 3 s and the reel's 3 s lifetime outlast the roll's 0.89 to 1.24 s.
            R.StartCoroutine(SpinReel(r, 3f));
            bool won = false;
            // Option o1 is the win chance in percent.
            float chance = Mathf.Clamp01(MC_AbilityOptions.F(c, "Jackpot", "o1") / 100f);
            // Waits for the roll to finish. The lambda copies the result into won because the
            // coroutine cannot return a value.
            yield return Roll(c, r, chance, w => { won = w; });
            if (!Ok(c)) { yield break; }
            if (won) { Fever(c, Mathf.Max(0.5f, c.duration)); }
            else
            {
                Miss(c);
                // With option t1 and a host set, a miss cuts this slot's cooldown, passing 0.5.
                if (MC_AbilityOptions.B(c, "Jackpot", "t1") && c.host != null) { c.host.CutCooldown(c.slot, 0.5f); }
            }
        }

        /// <summary>Idle Death Gamble: his domain is a slot floor, rolling on a loop, and the first 7-7-7
        /// opens Fever Time for the rest of the domain and a little longer.</summary>
        static IEnumerator Gamble(MC_AbilityCtx c, string n)
        {
            Color gold = MC_AnimeKit.Col(c, Gold);
            // o1 is the win chance per roll in percent. o2 is extra Fever time after the domain
            // ends, never below zero.
            float chance = Mathf.Clamp01(MC_AbilityOptions.F(c, n, "o1") / 100f);
            float after = Mathf.Max(0f, MC_AbilityOptions.F(c, n, "o2"));
            float secs = Mathf.Max(0.5f, c.duration), r = Mathf.Max(3f, c.radius);
            // won, rolling and nextRoll are shared with the lambdas below through the closure.
            Vector3 centre = c.Pos; bool won = false, rolling = false;
            float nextRoll = Time.time + 1f;
            Pose(c, MC_PoseLib.Arch.King, 0.4f, 1f, "Hakari Domain");
            MC_HeroFx.Say(c.data, "Domain Expansion... Idle Death Gamble.", gold, 0.9f, 1.8f);
            Vector3 at = centre + Vector3.up * 6f;
            // The reel sits 6 above the centre at 1.2 scale. It lives and spins 1.5 s longer than
            // the domain.
            Reel reel = BuildReel(at, Flat(Camera.main != null ? (Camera.main.transform.position - at) : Vector3.forward), 1.2f, secs + 1.5f);
            R.StartCoroutine(SpinReel(reel, secs + 1.5f));
            yield return MC_AnimeKit.Domain(c, centre, r, secs, gold, 0.5f, list =>
            {
                // Every listed body takes the full amount each time the callback runs.
                foreach (DataHandler f in list) { MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f); }
                // Silver coins raining across the floor.
                for (int i = 0; i < 3; i++)
                {
                    MC_FxPlus.Streaks(centre + Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(0f, r) + Vector3.up * 7f,
                        new Color(0.85f, 0.88f, 0.95f), 2, 2f, 0.8f, 0.12f, 3f);
                }
                // Starts a roll only when none is running, no win has happened, at least 1.2 s
                // have passed since the last roll ended, and the caster is alive.
                if (won || rolling || Time.time < nextRoll || !Ok(c)) { return; }
                rolling = true;
                R.StartCoroutine(Roll(c, reel, chance, w =>
                {
                    // The gate is reopened before the liveness check, so a roll that ends while
                    // the caster is down does not block later ones.
                    rolling = false; nextRoll = Time.time + 1.2f;
                    if (!Ok(c)) { return; }
                    if (w)
                    {
                        won = true;
                        MC_CombatHud.Tint(new Color(0.3f, 0.25f, 0f), 0.8f);
                        // The first win starts Fever for the domain's length plus o2, and won
                        // stops any further rolls.
                        Fever(c, secs + after);
                    }
                    else { Miss(c); }
                }));
            });
        }

        // ---------------------------------------------------------------- Higuruma

        /// <summary>The gavel itself: a small hammer coming down over the verdict.</summary>
        static IEnumerator Gavel(Vector3 at)
        {
            // The gavel starts 3 above the spot at 1.4 scale and is removed after 2 s.
            Transform root = Root("Gavel", at + Vector3.up * 3f, Vector3.forward, 1.4f, 2f);
            Material wood = Mat(new Color(0.35f, 0.2f, 0.1f), Color.black, 0.5f);
            Material band = Mat(Gold, new Color(0.8f, 0.6f, 0.1f), 0.8f);
            // The swing pivot is 1.2 to the side, and the head is 1.2 back on the other side of
            // it. At angle zero the head hangs right over the spot.
            Transform swing = Pivot(root, new Vector3(1.2f, 0f, 0f));
            Part(swing, PrimitiveType.Capsule, wood, new Vector3(-0.6f, 0f, 0f), new Vector3(0.08f, 0.6f, 0.08f), new Vector3(0f, 0f, 90f));
            Part(swing, PrimitiveType.Cylinder, wood, new Vector3(-1.2f, 0f, 0f), new Vector3(0.35f, 0.3f, 0.35f));
            Part(swing, PrimitiveType.Cylinder, band, new Vector3(-1.2f, 0f, 0f), new Vector3(0.37f, 0.06f, 0.37f));
            float t = 0f;
            while (t < 1f && root != null)
            {
                t += Time.deltaTime / 0.5f;
                // Swings from −60° to 0° over 0.5 s. Squaring t speeds it up into the strike.
                swing.localEulerAngles = new Vector3(0f, 0f, Mathf.Lerp(-60f, 0f, t * t));
                yield return null;
            }
        }

        /// <summary>Higuruma's Executioner's Sword: silver, edge down, drawn up and brought straight down.</summary>
        static Transform Sword(DataHandler d, float life)
        {
            // Created at the right hand, facing the caster's forward, and removed after life
            // seconds. The blade runs along the root's local Z.
            Transform root = Root("Executioner", RHand(d), d.mainRig.transform.forward, 1f, life);
            Material steel = Mat(new Color(0.95f, 0.95f, 1f), new Color(1.2f, 1.2f, 1.4f), 0.9f);
            Material gold = Mat(Gold, new Color(0.8f, 0.6f, 0.1f), 0.8f);
            Part(root, PrimitiveType.Cube, steel, new Vector3(0f, 0f, 1.1f), new Vector3(0.18f, 0.03f, 2f));
            Part(root, PrimitiveType.Cube, gold, new Vector3(0f, 0f, 0.05f), new Vector3(0.55f, 0.08f, 0.08f));
            Part(root, PrimitiveType.Capsule, Mat(new Color(0.15f, 0.1f, 0.08f), Color.black, 0.2f), new Vector3(0f, 0f, -0.2f), new Vector3(0.07f, 0.2f, 0.07f), new Vector3(90f, 0f, 0f));
            return root;
        }

        static IEnumerator Sentencing(MC_AbilityCtx c, string n)
        {
            Color gold = MC_AnimeKit.Col(c, new Color(0.95f, 0.8f, 0.4f));
            // The domain lasts at least 2.5 s, enough for the 0.6 + 1.4 + 0.5 s trial sequence.
            float r = Mathf.Max(3f, c.radius), secs = Mathf.Max(2.5f, c.duration);
            Vector3 hub = c.Pos;
            Pose(c, MC_PoseLib.Arch.King, 0.4f, 1f, "Higuruma Domain");
            MC_HeroFx.Say(c.data, "Domain Expansion... Deadly Sentencing.", gold, 0.9f, 1.8f);
            // The domain runs in parallel and is not awaited, so the trial below plays while it
            // ticks 30 % of the amount on every listed body.
            R.StartCoroutine(MC_AnimeKit.Domain(c, hub, r, secs, gold, 1f, list =>
            {
                foreach (DataHandler f in list) { MC_AnimeKit.Hurt(c, f, c.amount * 0.3f, Vector3.zero, 0f); }
            }));
            yield return new WaitForSeconds(0.6f); // the verdict circle opens
            // The defendant is whoever Target picks within the domain radius. With no one there,
            // nothing more happens.
            DataHandler t = MC_AnimeKit.Target(c, r);
            if (t == null || !Ok(c)) { yield break; }
            MC_FloatText.Show(t.mainRig.transform, "ON TRIAL", gold);
            MC_FxPlus.Beam(new[] { t.mainRig.position + Vector3.up * 4f, t.mainRig.position }, new Color(1f, 0.9f, 0.5f, 0.7f), 0.6f, 2f, 0.3f);
            // Holds the defendant until 1.9 s from now, which covers the 1.4 s charge and the 0.5
            // s gavel.
            MC_Freeze.HoldUnit(t, c, Time.time + 1.9f); // the charge lands first
            // Picks one charge at random for display; it has no effect on the verdict.
            string[] charges = { "Charge: assault", "Charge: unlawful killing", "Charge: property damage", "Charge: trespass" };
            MC_WorldText.Show(t.mainRig.position + Vector3.up * 2.2f, charges[UnityEngine.Random.Range(0, charges.Length)], gold, 0.8f, 1.6f);
            yield return new WaitForSeconds(1.4f);
            if (!MC_PFx.Alive(t) || !Ok(c)) { yield break; }
            R.StartCoroutine(Gavel(t.mainRig.position));
            yield return new WaitForSeconds(0.5f); // the gavel falls
            MC_Feel.PlayWords("gavel", new[] { "gavel", "knock", "wood" }, t.mainRig.position);
            MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.3f, 3f, gold, 0.4f);
            MC_CamShake.Shake(0.12f, 0.15f);
            // Option o1 is the death chance in percent.
            float deathChance = Mathf.Clamp01(MC_AbilityOptions.F(c, n, "o1") / 100f);
            // With option t1, there is a 15 % chance of acquittal before the verdict roll, which
            // ends the ability with no penalty.
            if (MC_AbilityOptions.B(c, n, "t1") && UnityEngine.Random.value < 0.15f)
            {
                MC_Banner.Show("NOT GUILTY", Color.white);
                yield break;
            }
            if (UnityEngine.Random.value < deathChance)
            {
                MC_Banner.Show("DEATH PENALTY", new Color(1f, 0.3f, 0.3f));
                Transform sword = Sword(c.data, 1.6f);
                MC_FxPlus.Glow(sword.position, Color.white, 2f, 0.3f, true);
                Pose(c, MC_PoseLib.Arch.Blade, 0.25f, 0.4f, "Higuruma Execute");
                float lift = 0f;
                // For 0.3 s the sword follows the hand, pointing mostly up and slightly forward.
                while (lift < 0.3f && sword != null && Ok(c)) // drawn up first
                {
                    lift += Time.deltaTime;
                    sword.position = RHand(c.data);
                    sword.rotation = Quaternion.LookRotation(Vector3.up * 0.9f + c.data.mainRig.transform.forward * 0.3f);
                    yield return null;
                }
                if (!MC_PFx.Alive(t) || !Ok(c)) { yield break; }
                Vector3 cut = t.mainRig.position, dir = Flat(cut - c.Pos);
                MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(gold, 0.4f), 0.3f);
                // The caster teleports to 1.3 short of the defendant along the line between them.
                MC_UnitOps.Teleport(c.data, MC_UnitOps.SafeOffset(c.Pos, cut - dir * 1.3f - c.Pos));
                if (sword != null) { sword.position = RHand(c.data); sword.rotation = Quaternion.LookRotation(Vector3.down * 0.6f + dir); }
                MC_SlashVary.Arc(MC_SlashVary.Look.Heavy, c.data, cut + Vector3.up * 0.5f, Vector3.down, dir, 2.5f, 160f, Color.white, 0.4f, 0.6f);
                MC_FxPlus.Beam(new[] { cut + Vector3.up * 6f, cut }, gold, 1.4f, 0.4f, 0.7f);  // the verdict lands
                MC_FxPlus.Glow(cut, Color.white, 6f, 0.3f, true);
                MC_HeroFx.ImpactFrame(cut, gold, 1.2f);
                MC_CamShake.Shake(0.4f, 0.4f);
                MC_Vfx.HitStop(0.15f);
                MC_SeriesLook.Blood(cut, 1.4f);
                // The execution deals 8 × the amount in one hit with a downward push.
                MC_AnimeKit.Hurt(c, t, c.amount * 8f, Vector3.down * 6f, 0f);
            }
            else // powers confiscated instead
            {
                // Option o2 is the confiscation time, at least 1 s.
                float secs2 = Mathf.Max(1f, MC_AbilityOptions.F(c, n, "o2"));
                MC_Banner.Show("GUILTY - CONFISCATION", gold);
                // An existing MC_Silenced component on the unit is reused, else one is added.
                // Setting until then extends or shortens it to this verdict.
                MC_Silenced gag = t.unit.GetComponent<MC_Silenced>() ?? t.unit.gameObject.AddComponent<MC_Silenced>();
                gag.until = Time.time + secs2;
                MC_TimedBuff tb = MC_TimedBuff.For(t); if (tb != null) { tb.Set("mc_confiscated", 0.9f, -0.5f, 0f, secs2); }
                MC_FloatText.Show(t.mainRig.transform, "CONFISCATED", gold);
                Vector3 seal = Chest(t);
                MC_FxPlus.Beam(new[] { seal, seal + Vector3.up * 1.5f, seal + Vector3.up * 2.4f }, A(gold, 0.8f), 0.2f, 0.6f, 0.7f);
                // A gold cube icon appears 2.4 above the chest for 1.4 s. The body is tinted grey
                // for the confiscation time.
                Transform icon = Root("Confiscated", seal + Vector3.up * 2.4f, Vector3.forward, 0.5f, 1.4f);
                Part(icon, PrimitiveType.Cube, Mat(Gold, new Color(1.5f, 1.1f, 0.3f), 0.9f), Vector3.zero, Vector3.one, new Vector3(45f, 0f, 45f));
                MC_FxPlus.Glow(seal + Vector3.up * 2.4f, gold, 1.5f, 1f, true);
                MC_FxPlus.TintBody(t.unit, new Color(0.5f, 0.5f, 0.5f), secs2, 0.5f);
            }
        }
    }
}
