using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Reworked, more-detailed visuals for the big-name moves: glow stacks,
    /// layered shock rings with debris, decals that stay on the ground, smoke,
    /// embers - and per-move looks (ink, flames, hands, chains).
    ///
    /// Detail is scaled by a quality setting, default medium when the setting
    /// is missing.
    /// </summary>
    public static class MC_SeriesLook
    {
        /// 0 = stable/minimal (reworked core only), 1 = medium (+ ambient detail),
        /// 2 = high (+ camera flair).
        public static int Quality => MC_CombatHooks.LookQualityCfg == null
            ? 1 : Mathf.Clamp(Mathf.RoundToInt(MC_CombatHooks.LookQualityCfg.Value), 0, 2);
        /// <summary>
        /// Cinematic needs both the top quality level and the camera-shake toggle. Turning either
        /// off removes all camera flair.
        /// </summary>
        public static bool Cinematic => Quality >= 2 && MC_CombatHooks.On(MC_CombatHooks.CameraShake, true);

        // The shared runner has the MonoBehaviour lifecycle, so coroutines here run
        // without anyone managing them.
        private static MC_KitRunner R => MC_AbilityKit.Runner;

        /// How strong the move was, clamped so a huge hit cannot fry the client.
        public static float Power(MC_AbilityCtx c)
        {
            if (c == null) return 1f;
            // Negative amounts count the same as positive ones. For example, 300 gives 2.5, 60
            // gives 0.5, and 0 is floored to 0.4. A null context counts as a plain 1.
            return Mathf.Clamp(Mathf.Abs(c.amount) / 120f, 0.4f, 2.5f);
        }

        // ===================== milestone moments =====================

        /// A held charge: a ball of light gathers at the origin before release.
        public static void Charge(MC_AbilityCtx c, Vector3 at, Color colour, float seconds, MC_Element e = MC_Element.None)
        {
            float p = Power(c);
            // The floor keeps Core's per-tick division away from zero. It also keeps every charge
            // visible for at least 0.15 s.
            seconds = Mathf.Max(0.15f, seconds);
            MC_FxSwirl.Make(null, colour, 1.4f * p + 0.6f, 0.15f, seconds,
                Quality == 0 ? 1 : 3, 7f, at);
            R.StartCoroutine(Core(at, colour, 0.3f * p, 1.1f * p, seconds));
            if (Quality > 0)
                MC_Vfx.Burst(at, MC_FxMat.WhiteHot(colour, 0.4f), Mathf.RoundToInt(25 * p),
                    -4f, 0.12f, seconds, 0f, 1.6f * p);
            // The last value drops as power rises, from 1.06 at p = 0.4 to 0.85 at p = 2.5.
            MC_FeelAb.PlayElement(c, e, "charge", at, 0.6f, 1.1f - p * 0.1f);
            // The FOV punch needs cinematic mode and a charge at least 1.2 strong. Weaker charges
            // never move the camera.
            if (Cinematic && p >= 1.2f) MC_CamShake.FovPunch(3f * p, seconds + 0.3f);
        }

        static IEnumerator Core(Vector3 at, Color colour, float from, float to, float seconds)
        {
            float t0 = Time.time;
            while (Time.time < t0 + seconds)
            {
                // Progress runs from 0 toward 1. Charge never passes fewer than 0.15 s here, so
                // the division is defined.
                float a = (Time.time - t0) / seconds;
                MC_FxPlus.Glow(at, colour, Mathf.Lerp(from, to, a) * 2.2f, 0.12f, false);
                // The inner glow's last flag turns on only for the final 30% of the charge.
                MC_FxPlus.Glow(at, MC_FxMat.WhiteHot(colour, 0.75f), Mathf.Lerp(from, to, a), 0.12f, a > 0.7f);
                yield return new WaitForSeconds(0.08f);
            }
        }

        /// A hit, done properly: a big headlight, a bigger element flash, a
        /// shockwave ring on the ground, and whatever the element is *made of*
        /// in the world so the arena reads afterwards.
        public static void Impact(MC_AbilityCtx c, Vector3 at, Vector3 dir, Color colour, MC_Element e, float scale = 1f)
        {
            // The scale is applied after Power's clamp, so a caller's scale can push p past 2.5.
            float p = Power(c) * scale;
            Vector3 ground = MC_PFx.Ground(at);

            // layered headlight: a hot bright point + a wide coloured halo
            Color hot = MC_FxMat.WhiteHot(colour, 0.6f);
            // The alpha is forced after WhiteHot, so the core stays partly see-through whatever
            // colour comes in.
            hot.a = 0.7f;
            // The hot core stops growing at size 2.5, which p reaches at about 2.8. The halo keeps
            // growing with p.
            MC_FxPlus.Glow(at, hot, Mathf.Min(2.5f, 0.9f * p), 0.15f, true);
            MC_FxPlus.Glow(at, colour, 3f * p, 0.35f, false);
            MC_FxPlus.Shockwave(ground, 0.2f, 2.2f * p, Color.Lerp(colour, Color.black, 0.6f), 0.5f);

            MC_ImpactKit.Hit(null, at, dir, Mathf.Clamp01(0.35f * p), e, colour);

            if (Quality > 0)
            {
                MC_Waves.Ring(at, 2f + 3f * p, 0.45f, 0.05f + 0.03f * p);
                MC_Vfx.Flash(at, colour, 5f * p, 3f + 2f * p, 0.2f);
            }

            MC_Feel.PlayHit(e, at, Mathf.Clamp01(0.5f + 0.25f * p));
            // A meaningful blow is also a *mass* event: boom + flying debris + real
            // shake + hit-stop. Big threshold so normal hits don't trigger bass spam.
            if (p >= 1.4f)
            {
                MC_Feel.PlayBass(at);
                // The debris count is 8p rounded, so p = 1.4 gives 11 pieces and p = 2.5 gives 20.
                MC_Feel.RaiseDebris(ground, 0.4f * p, 1.2f, Mathf.RoundToInt(8f * p));
            }
            // This runs on every impact, not only the big ones. Its strength and length both grow
            // with p.
            MC_CamShake.Shake(0.06f * p, 0.15f + 0.10f * p);
            if (p >= 2f) MC_CelHitFeel.BigHit(at, true);
            // At scale 1, p tops out at 2.5, which gives 0.0625 s. The 0.09 s cap only bites when
            // scale pushes p to about 3.6 or more.
            if (p >= 1.0f) MC_Vfx.HitStop(Mathf.Min(0.09f, 0.025f * p));

            Mark(ground, e, colour, 1.2f * p);
        }

        /// Leave something on the ground - the difference between a VFX pack
        /// and an anime is that the arena remembers you.
        public static void Aftermath(Vector3 at, float radius, MC_Element e, Color colour)
        {
            Vector3 ground = MC_PFx.Ground(at);
            MC_ImpactKit.Aftermath(ground, radius, e, colour);
            Mark(ground, e, colour, radius);
            // Minimal quality still keeps the aftermath and the ground mark. Only the embers and
            // smoke are dropped.
            if (Quality == 0) return;
            // Each branch returns, so exactly one of embers, dark smoke or grey smoke is spawned.
            if (e == MC_Element.Fire)
            {
                MC_Feel.Embers(ground + Vector3.up * 0.3f, radius, 2.5f);
                return;
            }
            if (e == MC_Element.Darkness)
            {
                MC_FxRework.Smoke(ground + Vector3.up * 0.4f, new Color(0.05f, 0.04f, 0.08f, 0.75f), 2.0f, radius * 0.5f, 20f);
                return;
            }
            MC_FxRework.Smoke(ground + Vector3.up * 0.3f, new Color(0.6f, 0.58f, 0.55f, 0.5f), 1.5f, radius * 0.45f, 15f);
        }

        /// A ground decal sized and tinted by element family. Uses the shared
        /// decal sheet's glyph names.
        public static void Mark(Vector3 ground, MC_Element e, Color colour, float size)
        {
            string glyph;
            Color tint;
            // Darkness reuses the scorch glyph with a near-black violet tint. None and Healing
            // take the caller's colour. Every other element falls to "crack".
            switch (e)
            {
                case MC_Element.Fire:      glyph = "scorch"; tint = new Color(0.10f, 0.08f, 0.06f, 0.85f); break;
                case MC_Element.Ice:       glyph = "frost";  tint = new Color(0.80f, 0.95f, 1.00f, 0.80f); break;
                case MC_Element.Darkness:  glyph = "scorch"; tint = new Color(0.03f, 0.02f, 0.06f, 0.90f); break;
                case MC_Element.None:
                case MC_Element.Healing:   glyph = "circle"; tint = new Color(colour.r, colour.g, colour.b, 0.6f); break;
                default:                   glyph = "crack";  tint = new Color(0.15f, 0.13f, 0.12f, 0.80f); break;
            }
            // The size is floored at 0.6 so small hits still leave a readable mark. The last
            // argument is true only for the tinted-circle elements.
            MC_Decals.Place(ground, glyph, tint, Mathf.Max(0.6f, size), 8f,
                        e == MC_Element.None || e == MC_Element.Healing);
        }

        public static void Blood(Vector3 at, float size)
        {
            // Flat drops the height, so the splat lands up to 0.4 × size away on the ground plane,
            // never above or below it.
            MC_Decals.Place(MC_PFx.Ground(at) + Flat(UnityEngine.Random.insideUnitSphere) * size * 0.4f,
                "blood", new Color(0.45f, 0f, 0.02f, 0.9f), Mathf.Max(0.5f, size), 10f);
            // The particle count scales with size, so a size near 0 gives no particles while the
            // decal is still floored at 0.5.
            MC_Vfx.Burst(at, new Color(0.6f, 0f, 0.03f), Mathf.RoundToInt(18 * size), 5f,
                0.15f, 0.6f, 1.2f, 0.2f);
        }

        public static void Ultimate(Vector3 at, Color colour, bool invert = false)
        {
            MC_CombatHud.Flash(colour, 0.25f, 0.2f);
            // big-hit reaction, toned down below cinematic quality; the camera
            // flair only runs when cinematic.
            MC_CelHitFeel.BigHit(at, !Cinematic);
            // Everything below runs only when cinematic.
            if (!Cinematic) return;
            MC_Vfx.HitStop(0.15f);
            MC_CamShake.FovPunch(6f, 0.8f);
            MC_CamShake.PunchToward(at, 0.4f, 0.4f);
            MC_Letterbox.Show(1.4f);
            // The inversion needs cinematic mode, the caller's request, and the ScreenFx toggle.
            if (invert && MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true))
                MC_InvertSphere.Make(at, 25f, 0.05f, 0.12f);
        }

        // ===================== per-move reworks =====================

        /// Lifted: a held holo aura makes the cast read clearly.
        public static void Lifted(DataHandler d, float seconds)
        {
            MC_MobKit.HoloAura(d, seconds, 0.9f);
        }

        public static void BendingRipple(Vector3 ground, float radius, float seconds)
        {
            R.StartCoroutine(Ripples(ground, radius, seconds));
        }
        static IEnumerator Ripples(Vector3 ground, float radius, float seconds)
        {
            float end = Time.time + seconds;
            // This spawns one wave every 0.45 s until the time runs out. A duration of zero or
            // less spawns nothing.
            while (Time.time < end)
            {
                MC_Waves.Ring(ground + Vector3.up * 0.3f, radius, 0.6f, 0.06f);
                MC_FxPlus.Shockwave(ground, radius, 0.2f, new Color(0.75f, 0.85f, 1f, 0.5f), 0.6f);
                yield return new WaitForSeconds(0.45f);
            }
        }

        /// GREY OUT: a dark aura, a watercolour wash and grey smoke around the target.
        public static void GreyOut(DataHandler d, float seconds)
        {
            if (d == null) return;
            // This expects mainRig to be set whenever d is not null.
            MC_Vfx.AuraStyle(d.mainRig.transform, new Color(0.10f, 0.10f, 0.12f), seconds, 2);
            MC_MobKit.Watercolour(d.mainRig.position, 1.5f, seconds);
            MC_FxRework.Smoke(d.mainRig.position, new Color(0.25f, 0.25f, 0.28f, 0.6f), seconds, 1.2f, 20f);
        }

        /// Cursed flames: a blue layer of fire on the body, plus a dark inner
        /// layer above minimal quality. `size` scales the whole thing.
        public static void CursedFlames(Transform body, float seconds, float size = 1f)
        {
            if (body == null) return;
            MC_FxPlus.Flames(body, new Color(0.08f, 0.15f, 0.55f), seconds, 60f * size, 2.0f * size, 0.45f, 0.5f);
            if (Quality > 0)
                MC_FxPlus.Flames(body, new Color(0.02f, 0.02f, 0.06f), seconds, 35f * size, 1.6f * size, 0.35f, 0.4f);
        }

        public static void HealSmoke(DataHandler d, float seconds)
        {
            if (d != null) MC_FxRework.Smoke(d.mainRig.position, new Color(0.95f, 0.95f, 0.95f, 0.55f), seconds, 0.8f, 25f);
        }

        /// SPEECH MARK: a glow at the speaker's head with staggered rings
        /// spreading out in front of them.
        public static void SpeechMark(DataHandler d, Color colour, float radius)
        {
            if (d == null) return;
            // With no head transform, this falls back to 0.6 above the rig.
            Vector3 at = d.head != null ? d.head.position : d.mainRig.position + Vector3.up * 0.6f;
            MC_FxPlus.Glow(at, colour, 0.8f, 0.4f, true);
            for (int i = 0; i < 3; i++)
            {
                // The three rings start at 0.3, 0.45 and 0.6 s, with radii of 0.6r, 0.8r and 1.0r.
                float delay = 0.3f + i * 0.15f;
                MC_FxRework.Ring(at, d.mainRig.transform.forward, colour, delay,
                    radius * (0.6f + i * 0.2f), 0.5f + i * 0.1f);
            }
            MC_Waves.Ring(at, radius, 0.5f, 0.08f);
        }

        /// INK, proper: a tar puddle on the ground that lingers, plus dark smoke
        /// and an ink splash.
        public static void InkPuddle(Vector3 ground, float size, float seconds)
        {
            // The puddle decal outlasts the smoke by 2 s, so the tar is still there after the
            // smoke clears.
            MC_Decals.Place(ground, "circle", new Color(0.02f, 0.02f, 0.03f, 0.95f), size, seconds + 2f);
            MC_FxRework.Smoke(ground + Vector3.up * 0.2f, new Color(0.02f, 0.02f, 0.04f, 0.8f), seconds, size * 0.5f, 25f);
            MC_Vfx.Burst(ground + Vector3.up * 0.2f, new Color(0.03f, 0.03f, 0.05f), 30, 3f, 0.2f, 0.8f, -0.5f, size * 0.4f);
        }

        /// The Black Flash look: black with red branching lightning.
        public static void BlackFlash(Vector3 at, Vector3 dir)
        {
            Color red = new Color(0.9f, 0.05f, 0.1f);
            for (int i = 0; i < 4; i++)
            {
                Vector3 off = UnityEngine.Random.onUnitSphere * 1.6f;
                // Even-numbered bolts are red and odd-numbered ones are near-black. The four bolts
                // end on a 1.6-unit sphere around the hit.
                MC_Vfx.Lightning(at, at + off, i % 2 == 0 ? red : new Color(0.02f, 0f, 0.02f), 0.12f, 0.3f, 8, 0.4f);
            }
            MC_Waves.Ring(at, 4f, 0.4f, 0.12f);
            // Invert is always requested, but Ultimate still gates it on cinematic mode and
            // ScreenFx.
            Ultimate(at, red, invert: true);
        }

        public static void Tracer(Vector3 from, Vector3 to)
        {
            Color yellow = new Color(1f, 0.85f, 0.4f);
            MC_PFx.Bolt(from, to, yellow, 0.03f, 0.08f); // one bolt, not three
            MC_FxPlus.Glow(from, yellow, 0.6f, 0.06f, true);
        }

        /// BIND: a chain visibly running from the caster to each target.
public static void Chains(Transform from, List<DataHandler> to, float seconds, Color colour)
        {
            // Null entries are skipped, but the list itself must not be null.
            foreach (DataHandler d in to)
                if (d != null) MC_ChainLink.Make(from, d.mainRig.transform, seconds, colour);
        }

        /// CRUSH: the pressure slab.
        public static void PressureSlab(Vector3 ground, float size)
        {
            MC_Crush2.Force(ground, size, new Color(0.85f, 0.8f, 1f));
        }
        static IEnumerator Drop(Transform t, Vector3 to, float seconds, float linger)
        {
            Vector3 from = t.position;
            float t0 = Time.time;
            while (t != null && Time.time < t0 + seconds)
            {
                t.position = Vector3.Lerp(from, to, (Time.time - t0) / seconds);
                yield return null;
            }
            yield return new WaitForSeconds(linger);
            if (t != null) UnityEngine.Object.Destroy(t.gameObject);
        }

        /// An aura with a heat haze on top.
        public static void NenAura(DataHandler d, Color colour, float seconds)
        {
            if (d != null)
            {
                MC_Vfx.AuraStyle(d.mainRig.transform, colour, seconds, 3);
                MC_Feel.Haze(d.mainRig.transform, colour, seconds, 1.2f);
            }
        }

        /// GUM: a stretchy rubber tether that snaps taut and recoils.
        public static void Gum(Transform from, Transform to, float seconds, Color colour)
        {
            R.StartCoroutine(GumLine(from, to, seconds, colour));
        }
        static IEnumerator GumLine(Transform from, Transform to, float seconds, Color colour)
        {
            // The 16 points must match the loop below. Dividing by 15 puts the first point on
            // `from` and the last on `to`.
            LineRenderer lr = MC_PFx.NewLine("MC_Gum", colour, 0.07f, 16);
            float t0 = Time.time;
            // The loop stops early if either end is destroyed. The line is removed either way.
            while (from != null && to != null && Time.time < t0 + seconds)
            {
                float k = (Time.time - t0) / seconds;
                // sags on the way out, snaps straight on the way in
                float sag = Mathf.Lerp(1.2f, 0f, k * k);
                for (int i = 0; i < 16; i++)
                {
                    float u = i / 15f;
                    lr.SetPosition(i, Vector3.Lerp(from.position, to.position, u)
                        + Vector3.down * Mathf.Sin(u * Mathf.PI) * sag);
                }
                yield return null;
            }
            // The recoil burst only fires if the target still exists.
            if (to != null) MC_Vfx.Burst(to.position, colour, 15, 5f, 0.15f, 0.4f, 0.3f, 0.2f);
            if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
        }

        /// Cartoon physics: a white puff and a rubbery squash & stretch.
        public static void Cartoon(DataHandler d, float seconds)
        {
            if (d == null) return;
            MC_FxRework.Smoke(d.mainRig.position + Vector3.up * 0.5f,
                new Color(1f, 1f, 1f, 0.7f), seconds, 1.4f, 18f);
            // The stretch targets d.unit's transform, while the smoke uses mainRig.
            R.StartCoroutine(Stretch(d.unit.transform, 0.8f));
        }
        static IEnumerator Stretch(Transform t, float seconds)
        {
            Vector3 baseScale = MC_AnimeKit.BeginSquash(t, seconds);
            float t0 = Time.time;
            while (t != null && Time.time < t0 + seconds)
            {
                float k = (Time.time - t0) / seconds;
                // bouncy squash & stretch
                float squash = Mathf.Sin(k * Mathf.PI * 3f) * (1f - k) * 0.25f;
                t.localScale = new Vector3(
                    baseScale.x * (1f - squash), baseScale.y * (1f + squash), baseScale.z * (1f - squash));
                yield return null;
            }
            // The captured scale is restored exactly, so any leftover drift from the last frame is
            // cleared.
            if (t != null) t.localScale = baseScale;
            MC_AnimeKit.EndSquash(t, t0 + seconds);
        }

        /// Haki arcs: red lightning traced over the hands while it holds.
        public static void HakiArcs(DataHandler d, float seconds)
        {
            R.StartCoroutine(Arcs(d, seconds));
        }
        static IEnumerator Arcs(DataHandler d, float seconds)
        {
            float end = Time.time + seconds;
            Color red = new Color(0.9f, 0.1f, 0.15f);
            // Liveness is rechecked every 0.25 s tick. Each hand has a 40% chance of an arc per
            // tick.
            while (MC_PFx.Alive(d) && Time.time < end)
            {
                // The hands are read again every tick and missing ones are skipped.
                Transform[] limbs = { d.leftHand, d.rightHand };
                foreach (Transform t in limbs)
                {
                    if (t == null) continue;
                    MC_FxPlus.Glow(t.position, new Color(0.05f, 0.02f, 0.08f), 0.5f, 0.3f, false);
                    if (UnityEngine.Random.value < 0.4f)
                        MC_Vfx.Lightning(t.position, t.position + UnityEngine.Random.onUnitSphere * 0.6f,
                            red, 0.04f, 0.15f, 5, 0.2f);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ===================== model builder =====================
        // Composed primitives instead of asset hunting.
        public static class Model
        {
            /// <summary>
            /// There is one material per exact colour value. Colours that differ by any amount get
            /// separate entries.
            /// </summary>
            static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

            public static Material Mat(Color c)
            {
                // The null check rebuilds the material if Unity has destroyed the cached one.
                if (!mats.TryGetValue(c, out var m) || m == null)
                {
                    m = new Material(Shader.Find("Standard"));
                    m.color = c;
                    m.SetFloat("_Glossiness", 0.25f);
                    // HideAndDontSave keeps the material out of the hierarchy and out of scene
                    // unloads.
                    m.hideFlags = HideFlags.HideAndDontSave;
                    mats[c] = m;
                }
                return m;
            }

            static GameObject Part(Transform parent, PrimitiveType type, Color c,
                Vector3 pos, Vector3 scale, Vector3 euler = default)
            {
                GameObject g = GameObject.CreatePrimitive(type);
                // Removing the collider keeps the models from blocking physics or raycasts. The
                // removal happens at the end of the frame.
                UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                // Passing false keeps the pose values below local to the root.
                g.transform.SetParent(parent, false);
                g.transform.localPosition = pos;
                g.transform.localScale = scale;
                g.transform.localEulerAngles = euler;
                MeshRenderer mr = g.GetComponent<MeshRenderer>();
                mr.sharedMaterial = Mat(c);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return g;
            }

            static GameObject Root(string name, float life)
            {
                GameObject root = new GameObject(name);
                // Children go with the root, so one timer cleans up the whole model.
                UnityEngine.Object.Destroy(root, life);
                return root;
            }

            /// The comedy box - used for items with no better shape.
            public static GameObject Box(Color c, Vector3 size, float life = 5f)
            {
                GameObject root = Root("MC_ModelBox", life);
                Part(root.transform, PrimitiveType.Cube, c, Vector3.zero, size);
                return root;
            }

            /// A fox head: a big head with a snout, jaw and two ears.
            public static GameObject FoxHead(Color fur, float size, float life = 3f)
            {
                GameObject root = Root("MC_FoxHead", life);
                Transform t = root.transform;
                Part(t, PrimitiveType.Sphere, fur, Vector3.zero, new Vector3(1.2f, 1.0f, 1.1f));          // head
                Part(t, PrimitiveType.Cube, fur, new Vector3(0f, -0.15f, 0.75f), new Vector3(0.55f, 0.45f, 0.9f), new Vector3(10f, 0, 0)); // snout
                Part(t, PrimitiveType.Cube, new Color(0.95f, 0.92f, 0.85f), new Vector3(0f, -0.38f, 0.9f), new Vector3(0.45f, 0.12f, 0.7f)); // lower jaw
                Part(t, PrimitiveType.Cube, fur, new Vector3(-0.35f, 0.7f, -0.05f), new Vector3(0.28f, 0.7f, 0.12f), new Vector3(0, 0, 15)); // ears
                Part(t, PrimitiveType.Cube, fur, new Vector3(0.35f, 0.7f, -0.05f), new Vector3(0.28f, 0.7f, 0.12f), new Vector3(0, 0, -15));
                Part(t, PrimitiveType.Sphere, new Color(1f, 0.85f, 0.3f), new Vector3(-0.28f, 0.15f, 0.48f), Vector3.one * 0.14f); // eyes
                Part(t, PrimitiveType.Sphere, new Color(1f, 0.85f, 0.3f), new Vector3(0.28f, 0.15f, 0.48f), Vector3.one * 0.14f);
                Part(t, PrimitiveType.Sphere, Color.black, new Vector3(0f, -0.1f, 1.2f), Vector3.one * 0.12f);  // nose
                // Scaling the root last keeps each part's layout fixed. The size changes the whole
                // model uniformly.
                t.localScale = Vector3.one * size;
                return root;
            }

            /// A hand reaching at the target - the Back Hand.
            public static GameObject Hand(Color c, float size, float life = 3f, bool mirror = false)
            {
                GameObject root = Root("MC_Hand", life);
                Transform t = root.transform;
                Part(t, PrimitiveType.Cube, c, Vector3.zero, new Vector3(1f, 1.1f, 0.3f));                // palm
                for (int i = 0; i < 4; i++)                                                                // fingers
                {
                    // The fingers sit at x = -0.36, -0.12, 0.12 and 0.36. The outer two are 0.7
                    // tall and the middle two 0.85. Each finger's base sits at the palm's top
                    // edge, 0.55.
                    float x = -0.36f + i * 0.24f;
                    float h = i == 0 || i == 3 ? 0.7f : 0.85f;
                    Part(t, PrimitiveType.Cube, c, new Vector3(x, 0.55f + h * 0.5f, 0f),
                        new Vector3(0.2f, h, 0.24f));
                }
                // Mirroring moves the thumb to the other side and flips its angle.
                Part(t, PrimitiveType.Cube, c, new Vector3(mirror ? 0.6f : -0.6f, 0.05f, 0.05f),
                    new Vector3(0.22f, 0.6f, 0.24f), new Vector3(0f, 0f, mirror ? -40f : 40f));          // thumb
                t.localScale = Vector3.one * size;
                return root;
            }

            /// The PRAYING HANDS model: two mirrored hands pressed together.
            public static GameObject PrayingHands(Color c, float size, float life = 3f)
            {
                GameObject root = Root("MC_PrayingHands", life);
                // The hands are built at size 1 so only the root's scale applies. Each hand also
                // has its own timer of the same length.
                GameObject a = Hand(c, 1f, life);
                GameObject b = Hand(c, 1f, life, true);
                a.transform.SetParent(root.transform, false);
                b.transform.SetParent(root.transform, false);
                a.transform.localPosition = new Vector3(-0.18f, 0f, 0f);
                // The ±80° yaws turn the two palms to nearly face each other.
                a.transform.localEulerAngles = new Vector3(0f, 80f, 0f);
                b.transform.localPosition = new Vector3(0.18f, 0f, 0f);
                b.transform.localEulerAngles = new Vector3(0f, -80f, 0f);
                root.transform.localScale = Vector3.one * size;
                return root;
            }

            /// Hammer - a melee-summon item.
            public static GameObject Hammer(Color c, float size, float life = 2f)
            {
                GameObject root = Root("MC_Hammer", life);
                Transform t = root.transform;
                // Unity's cylinder is 2 units tall, so the haft spans y = 0 to 1.8. That reaches
                // into the head, which spans 1.525 to 2.275.
                Part(t, PrimitiveType.Cylinder, Color.Lerp(c, Color.black, 0.4f), new Vector3(0f, 0.9f, 0f), new Vector3(0.18f, 0.9f, 0.18f)); // haft
                Part(t, PrimitiveType.Cube, c, new Vector3(0f, 1.9f, 0f), new Vector3(1.4f, 0.75f, 0.75f));                                    // head
                t.localScale = Vector3.one * size;
                return root;
            }

            public static GameObject Chainsaw(float size, float life = 2f)
            {
                GameObject root = Root("MC_Chainsaw", life);
                Transform t = root.transform;
                Color metal = new Color(0.65f, 0.67f, 0.7f);
                Part(t, PrimitiveType.Cube, metal, new Vector3(0f, 0.6f, 0f), new Vector3(0.12f, 1.2f, 0.04f));
                for (int i = 0; i < 8; i++) // teeth
                    Part(t, PrimitiveType.Cube, new Color(0.3f, 0.3f, 0.32f), new Vector3(0.08f, 0.1f + i * 0.15f, 0f),
                        new Vector3(0.06f, 0.06f, 0.05f), new Vector3(0f, 0f, 45f));
                t.localScale = Vector3.one * size;
                return root;
            }
        }
    }

    /// <summary>
    /// A real chain between two transforms: links are spaced along the line
    /// and hang in a slight sag.
    /// </summary>
    public class MC_ChainLink : MonoBehaviour
    {
        Transform start, end;
        readonly List<Transform> links = new List<Transform>();

        public static void Make(Transform from, Transform to, float seconds, Color colour)
        {
            GameObject go = new GameObject("MC_Chain");
            MC_ChainLink c = go.AddComponent<MC_ChainLink>();
            c.start = from;
            c.end = to;
            Material m = MC_SeriesLook.Model.Mat(colour);
            for (int i = 0; i < 14; i++)
            {
                GameObject link = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(link.GetComponent<Collider>());
                link.GetComponent<MeshRenderer>().sharedMaterial = m;
                link.transform.SetParent(go.transform, false);
                link.transform.localScale = new Vector3(0.06f, 0.14f, 0.22f);
                c.links.Add(link.transform);
            }
            // The lifetime comes from this timer. LateUpdate also removes the chain early if
            // either end disappears.
            UnityEngine.Object.Destroy(go, seconds);
        }

        void LateUpdate()
        {
            if (start == null || end == null) { UnityEngine.Object.Destroy(gameObject); return; }
            Vector3 p0 = start.position, p1 = end.position;
            Vector3 along = p1 - p0;
            // Ends closer than about 0.03 give no usable direction for LookRotation. The links
            // just keep their last pose until the ends separate.
            if (along.sqrMagnitude < 0.001f) return;
            Quaternion rot = Quaternion.LookRotation(along.normalized);
            for (int i = 0; i < links.Count; i++)
            {
                // The links sit at the centres of 14 equal slots, from 1/28 to 27/28, so none
                // lands exactly on an endpoint. The sag peaks at 0.3 in the middle.
                float t = (i + 0.5f) / links.Count;
                // hangs in an arc: highest at the ends, sags in the middle
                Vector3 pos = Vector3.Lerp(p0, p1, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * 0.3f;
                links[i].position = pos;
                // Every other link is rolled 90° so the chain reads as interlocking links.
                links[i].rotation = rot * Quaternion.Euler(0f, 0f, i % 2 == 0 ? 0f : 90f); // alternate so they read as links
            }
        }
    }

    /// <summary>
    /// Cinematic letterbox bars for ultimates. Two thick black bars in at the
    /// top and bottom; screen-space so it sits over the world.
    /// </summary>
    public class MC_Letterbox : MonoBehaviour
    {
        static MC_Letterbox instance;
        static Texture2D black;
        float until;
        float shown;

        public static void Show(float seconds)
        {
            // The bar object is created lazily and survives scene loads, so one instance serves
            // every later call.
            if (instance == null)
            {
                GameObject go = new GameObject("MC_Letterbox");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_Letterbox>();
            }
            // Taking the maximum means a shorter request never cuts a longer one short. Unscaled
            // time keeps hit-stop and timescale changes from stretching the bars.
            instance.until = Mathf.Max(instance.until, Time.unscaledTime + seconds);
        }

        void OnGUI()
        {
            bool on = Time.unscaledTime < until;
            // The bars fade at 4 per second, so they take 0.25 s to slide fully in or out.
            shown = Mathf.MoveTowards(shown, on ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            // Nothing is drawn once the bars have fully faded.
            if (shown <= 0.001f) return;

            // The 1×1 texture is made once and shared by every draw.
            if (black == null)
            {
                black = new Texture2D(1, 1);
                black.SetPixel(0, 0, Color.black);
                black.Apply();
                black.hideFlags = HideFlags.HideAndDontSave;
            }
            // This sets the draw order against other OnGUI scripts. A lower depth draws on top.
            GUI.depth = 500;
            // Each bar covers 9% of the screen at full strength. On a 1080-pixel screen that is
            // about 97 pixels.
            float h = Screen.height * 0.09f * shown;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, h), black); // top
            GUI.DrawTexture(new Rect(0, Screen.height - h, Screen.width, h), black); // bottom
        }
    }
}
