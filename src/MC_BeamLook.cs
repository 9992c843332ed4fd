using Unity.Entities;
using HarmonyLib;
using UnityEngine;

namespace GarneNo {
    /// <summary>
    /// The look for a thread: a waving ribbon down a line between two points, a glowing core, and light
    /// along it. Reusable — anything that throws or steadies a thread asks for one and calls Tick.
    /// </summary>
    public class MC_BeamLook {
        /// <summary>
        /// Point count for the four main layers. The constructor passes it to MC_Vfx.Line and Tick
        /// writes exactly this many positions.
        /// </summary>
        const int N = 24;
        readonly LineRenderer outer, mid, flow, core;
        readonly Material flowMat;
        readonly Color colour;
        readonly float width;
        float age = 0f;
        public float Struggle;
        float nextSplash;
        readonly bool shaded;
        float nextRing;
        Vector3 lastA, lastB;

        static Texture2D flowTex;
        /// <summary>
        /// Built once and shared by every beam. HideAndDontSave keeps it across scenes and out of
        /// saved assets.
        /// </summary>
        static Texture2D FlowTex {
            get {
                if (flowTex != null) return flowTex;
                flowTex = new Texture2D(64, 16, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave };
                for (int u = 0; u < 64; u++) {
                    // graded bands along the beam, with a longer dim stretch in each gap
                    float band = Mathf.Pow(0.5f + 0.5f * Mathf.Sin((u / 64f) * Mathf.PI * 4f), 3f);
                    // A faster ripple, seven cycles across the width, so the bands don't look
                    // uniform.
                    float breath = 0.5f + 0.5f * Mathf.Sin((u / 64f) * Mathf.PI * 14f + 1f);
                    for (int v = 0; v < 16; v++) {
                        // 0 on the outer rows, 1 in the middle. Squared, it gives a soft edge
                        // across the ribbon. Peak alpha is 0.25+0.6+0.15 = 1.
                        float edge = 1f - Mathf.Abs(v / 15f - 0.5f) * 2f;
                        float a = Mathf.Clamp01(edge * edge * (0.25f + 0.6f * band + 0.15f * breath));
                        flowTex.SetPixel(u, v, new Color(1f, 1f, 1f, a));
                    }
                }
                // Rebuilds the mipmaps after SetPixel, since the texture was created with mips.
                flowTex.Apply(true);
                return flowTex;
            }
        }

        // spirals: the living twist of the beam. They stretch between the two points, are tapered so each
        // fades into a point, and are phased half a turn apart — so the beam reads as something alive
        // braiding in space rather than a flat ribbon.
        readonly LineRenderer[] spirals = new LineRenderer[2];
        readonly Light[] lights = new Light[2];
        float fade = 1f;
        float mul = 1f;

        public MC_BeamLook(Color colour, float width) {
            this.colour = colour;

            this.width = width;
            // a thick bundle of beaming light: the mass of it carrying the colour, a wider
            // pale skirt round it for volume, and a white core in the middle.
            outer = MC_Vfx.Line("MC_BeamOuter", new Color(colour.r, colour.g, colour.b, 0.35f), width * 1.6f, N);
            mid = MC_Vfx.Line("MC_BeamMid", colour, width, N);
            // the hot core
            core = MC_Vfx.Line("MC_BeamCore", Color.white, width * 0.4f, N);
            // the current flowing up it, paler than the beam's own colour. A shaded
            // beam streams along the beam and wobbles, by uniforms the shader owns.
            flow = MC_Vfx.Line("MC_BeamFlow", Color.Lerp(colour, Color.white, 0.55f), width * 0.85f, N);
            // Decided once per beam. Shaded beams animate through shader uniforms, the rest
            // through texture offset in Tick.
            shaded = MC_FxMat.HasBundle;
            // The fallback gets its own material copy, so per-beam scale and offset never touch a
            // shared one. Done destroys it.
            flowMat = shaded ? MC_FxMat.Instance(MC_FxMat.Kind.BeamFlow, "beam") : new Material(MC_FxPlus.Mat(FlowTex, true));
            flow.sharedMaterial = flowMat;
            // Tile repeats the texture by length, with the repeat count set by mainTextureScale
            // each Tick.
            flow.textureMode = shaded ? LineTextureMode.Stretch : LineTextureMode.Tile;
            // narrow at the source, thick over most of the length (so it never reads as a single line),
            // and a little wider again where it lands
            var wave = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.07f, 1.0f), new Keyframe(0.88f, 1.0f), new Keyframe(1f, 1.2f));
            outer.widthCurve = wave;
            mid.widthCurve = wave;
            flow.widthCurve = wave;
            core.widthCurve = new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.08f, 1f), new Keyframe(1f, 0.85f));
            for (int k = 0; k < spirals.Length; k++) {
                // 72 points, matching seg in Tick.
                spirals[k] = MC_Vfx.Line("MC_BeamSpiral", Color.Lerp(colour, Color.white, 0.35f), width * 0.16f, 72);
                spirals[k].widthCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.1f, 1f), new Keyframe(0.9f, 1f), new Keyframe(1f, 0.3f));
            }
            // light laid along it so the surroundings are actually lit by it
            for (int k = 0; k < lights.Length; k++) {
                var lo = new GameObject("MC_BeamLight");
                var l = lo.AddComponent<Light>();
                l.color = colour;
                // Reach grows with width, e.g. width 0.5 gives range 8.
                l.range = 6f + width * 4f;
                l.intensity = 2.5f;
                l.shadows = LightShadows.None;
                lights[k] = l;
            }
        }

        /// <summary>a = wand, b = target. widthMul lets a weaker watcher draw a thinner line.</summary>
        public void Tick(Vector3 a, Vector3 b, float widthMul) {
            age += Time.deltaTime;
            mul = widthMul;
            lastA = a;
            lastB = b;
            Vector3 d = b - a;
            float len = d.magnitude;
            // A zero-length beam falls back to forward so the frame below never normalises a zero
            // vector.
            Vector3 fwd = len > 0.001f ? d / len : Vector3.forward;
            Vector3 right = Vector3.Cross(fwd, Vector3.up);
            // For a near-vertical beam the cross with up collapses, so world right is used
            // instead.
            if (right.sqrMagnitude < 1e-3f) right = Vector3.Cross(fwd, Vector3.right);
            right.Normalize();
            // right and up now form a frame around the beam axis.
            Vector3 up = Vector3.Cross(fwd, right);

            for (int k = 0; k < N; k++) {
                float f = k / (float)(N - 1);
                Vector3 p = a + d * f;
                // Sine envelope is zero at both ends, so the wobble never moves the endpoints off
                // a and b.
                float env = Mathf.Sin(f * Mathf.PI);
                // the wave travels along the beam, so it never carries a fixed bow
                float wphase = f * len * 1.4f - age * 26f;
                // Struggle 1 multiplies the wobble by 3.5.
                Vector3 wob = (right * Mathf.Sin(wphase) + up * Mathf.Cos(wphase * 0.8f))
                              * width * 0.13f * env * (1f + Struggle * 2.5f);
                outer.SetPosition(k, p + wob);
                // Mid takes a quarter of the wobble; flow and core stay on the straight line.
                mid.SetPosition(k, p + wob * 0.25f);
                flow.SetPosition(k, p);
                core.SetPosition(k, p);
            }

            // the spirals, each phased apart, so while it holds there is still something to watch
            int seg = 72;
            for (int s = 0; s < spirals.Length; s++) {
                var sp = spirals[s];
                if (sp == null) continue;
                for (int k = 0; k < seg; k++) {
                    float f = k / (float)(seg - 1);
                    // Twist count scales with len/width, with width floored at 0.3 so thin beams
                    // don't coil wildly. s·π puts the two spirals half a turn apart.
                    float phase = f * len / Mathf.Max(0.3f, width) * 3.2f - age * 16f + s * Mathf.PI;
                    // Radius breathes between 0.7 and 1.0 of 0.62·width.
                    float r = width * 0.62f * (0.85f + 0.15f * Mathf.Sin(f * 9f + age * 7f));
                    sp.SetPosition(k, a + d * f + (right * Mathf.Cos(phase) + up * Mathf.Sin(phase)) * r);
                }
                sp.widthMultiplier = width * (0.16f) * fade * mul;
            }

            // touched every frame, or its lifetime would cut the beam off mid-thread
            foreach (var l in new[] { outer, mid, flow, core, spirals[0], spirals[1] })
                if (l != null) MC_FxLease.Renew(l.gameObject, 0.6f);
            foreach (var l in lights)
                if (l != null) MC_FxLease.Renew(l.gameObject, 0.6f);

            // each layer shimmers in width at its own rate, so the beam stays a steady light rather than a flicker
            float lvl = fade * mul;
            outer.widthMultiplier = width * 1.6f * lvl * (1f + Mathf.Sin(age * 45f) * 0.08f);
            mid.widthMultiplier = width * lvl * (1f + Mathf.Sin(age * 30f + 1f) * 0.06f);
            flow.widthMultiplier = width * 0.85f * lvl;
            core.widthMultiplier = width * 0.4f * lvl * (1f + Mathf.Sin(age * 38f) * 0.25f);
            // One texture repeat per 2.5 widths and never fewer than one, e.g. len 10 and width 1
            // gives 4.
            flowMat.mainTextureScale = new Vector2(Mathf.Max(1f, len / Mathf.Max(0.3f, width * 2.5f)), 1f);
            if (shaded) {
                flowMat.SetFloat("_Wobble", Mathf.Clamp01(Struggle));
                flowMat.SetFloat("_Scroll", -3.0f - Struggle * 3f);
            } else // the texture runs along the beam, so it must slide along it.
                flowMat.mainTextureOffset = new Vector2(-age * (5f), 0f);

            // where it meets the target: a burst every so often
            if (Time.time >= nextSplash && fade > 0.9f) {
                nextSplash = Time.time + 0.18f;
                MC_ImpactKit.Hit(null, b, fwd, 0.25f + Struggle * 0.3f, MC_Element.None, colour, null);
            }

            for (int k = 0; k < lights.Length; k++) {
                if (lights[k] == null) continue;
                // With two lights they sit at 1/3 and 2/3 of the way from a to b.
                lights[k].transform.position = Vector3.Lerp(a, b, (k + 1) / (float)(lights.Length + 1));
                // Capped at mul 1.6, so intensity never exceeds 4.
                lights[k].intensity = 2.5f * fade * Mathf.Min(1.6f, mul);
            }

            // A ring every 0.22 s, just ahead of the source.
            if (Time.time >= nextRing && fade > 0.9f) {
                nextRing = Time.time + 0.22f;
                MC_FxRework.Ring(a + fwd * width * 0.6f, fwd, new Color(colour.r, colour.g, colour.b, 0.6f), width * 0.5f, width * 1.9f, 0.28f);
            }
        }

        /// <summary>Keeps the look alive without advancing the beam's age: the pulse holds still while
        /// the endpoints settle, then Fade melts it out once they are home.</summary>
        public void Hold() {
            foreach (var l in new[] { outer, mid, flow, core, spirals[0], spirals[1] })
                if (l != null) MC_FxLease.Renew(l.gameObject, 0.6f);
            foreach (var l in lights)
                if (l != null) MC_FxLease.Renew(l.gameObject, 0.6f);
        }

        /// <summary>1 = held at full, 0 = gone. The free path eases this over a moment so the mote never
        /// snaps off in mid-air.</summary>
        public void Fade(float k) {
            // Re-ticks at the last endpoints, which also advances age and can still splash while
            // fade is above 0.9. Before any Tick, both endpoints are the origin.
            fade = Mathf.Clamp01(k);
            Tick(lastA, lastB, mul);
        }

        /// <summary>
        /// Destroys everything this beam made. The shared flow texture is kept for other beams.
        /// </summary>
        public void Done() {
            foreach (var l in new[] { outer, mid, flow, core, spirals[0], spirals[1] })
                if (l != null) Object.Destroy(l.gameObject);
            foreach (var l in lights)
                if (l != null) Object.Destroy(l.gameObject);
            if (flowMat != null) Object.Destroy(flowMat);
        }
    }
}
