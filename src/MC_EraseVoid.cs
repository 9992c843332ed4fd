/*
 * Builds two self-running combat effects centred on the camera. MC_EraseVoid.Make spawns a holder
 * at the camera, and Build hangs a back-facing dark sphere, a one-shot star burst and six nebula
 * quads under it. Its LateUpdate keeps the holder on the camera, turns the nebulae and drives one
 * alpha value that ApplyAlpha pushes into the renderers. End switches that alpha from fading in to
 * a 0.35 s fade-out with growth, after which the object destroys itself. MC_EraseTrails.Make
 * creates a line pair and four beads for each living foe, up to 30, and redraws them every frame
 * until its time runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Erase's void, around the camera: a dark back-dome, a few tinted nebulae facing the camera and a scatter of stars. Fades in on its own and fades out after End.</summary>
    public class MC_EraseVoid : MonoBehaviour
    {
        /// <summary>
        /// Returns null when neither MC_CombatHud.Cam() nor Camera.main yields a camera, so callers
        /// must check. mpb is created before Build because Build ends by calling ApplyAlpha.
        /// </summary>
        public static MC_EraseVoid Make(float darkness, Color tint)
        {
            var cam = MC_CombatHud.Cam() ?? Camera.main;
            if (cam == null) return null;
            var go = new GameObject("MC_EraseVoid");
            go.transform.position = cam.transform.position;
            var v = go.AddComponent<MC_EraseVoid>();
            v.darkness = Mathf.Clamp01(darkness);
            v.mpb = new MaterialPropertyBlock();
            v.Build(tint);
            return v;
        }

        static Material domeMat;

        static Material DomeMat
        {
            get
            {
                // One material, made lazily and shared by every void. It alpha-blends, culls front
                // faces so only the inside of the sphere shows, and writes no depth. Queue 2900
                // places it after opaque geometry but before the default transparent queue of
                // 3000.
                if (domeMat == null)
                {
                    domeMat = new Material(Shader.Find("Hidden/Internal-Colored"));
                    domeMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    domeMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    domeMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front);
                    domeMat.SetInt("_ZWrite", 0);
                    domeMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                    domeMat.renderQueue = 2900;
                    domeMat.hideFlags = HideFlags.HideAndDontSave;
                }
                return domeMat;
            }
        }

        MeshRenderer dome;
        ParticleSystem stars;
        readonly List<Transform> nebulae = new List<Transform>();
        readonly List<Color> nebulaCols = new List<Color>();
        MaterialPropertyBlock mpb;
        /// <summary>
        /// darkness is the dome's peak opacity (0..1). alpha starts at 0 and scales everything
        /// ApplyAlpha sets.
        /// </summary>
        float darkness, alpha;
        bool ending;
        /// <summary>
        /// Climbs from 0 to 1 over 0.35 s of unscaled time once End has been called.
        /// </summary>
        float endT;

        void Build(Color tint)
        {
            // the dome: a giant back-facing sphere
            var go = new GameObject("MC_EraseDome");
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * 140f;
            go.AddComponent<MeshFilter>().sharedMesh = MC_Stands.Sphere;
            dome = go.AddComponent<MeshRenderer>();
            dome.sharedMaterial = DomeMat;
            dome.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dome.receiveShadows = false;

            // the scatter
            var sgo = new GameObject("MC_EraseStars");
            sgo.transform.SetParent(transform, false);
            stars = sgo.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before the main module is edited, because Unity
            // rejects a duration change while it is playing.
            stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = stars.main;
            m.loop = false;
            m.duration = 0.1f;
            m.playOnAwake = false;
            // A near-endless lifetime, zero speed and local space keep the burst's stars fixed
            // around the holder as it follows the camera.
            m.startLifetime = 9999f;
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.45f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.9f), new Color(0.75f, 0.85f, 1f));
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.maxParticles = 1200;
            var emission = stars.emission;
            emission.rateOverTime = 0f;
            // 700 stars scaled by the particle setting clamped to 0.3..1.5. A setting of 1 gives
            // 700, 0.1 gives 210 and 3 gives 1050, all within maxParticles 1200.
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(700 * Mathf.Clamp(MC_CombatHooks.Particles, 0.3f, 1.5f))) });
            var shape = stars.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 62f;
            // A thickness of 0.1 emits only from the outer tenth of the sphere, so stars lie
            // roughly 55.8 to 62 units from the centre.
            shape.radiusThickness = 0.1f;
            var r = sgo.GetComponent<ParticleSystemRenderer>();
            r.material = MC_Vfx.Additive;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Caps each star at 2% of the viewport however close it comes.
            r.maxParticleSize = 0.02f;
            stars.Play();

            // a few nebulae: big camera-facing planes with faint tinted cores
            for (int i = 0; i < 6; i++)
            {
                // Yaws are spaced 60° apart with ±20° jitter and pitches run from -10° to 45°, so
                // the six quads ring the camera at 60 units.
                var dir = Quaternion.Euler(Random.Range(-10f, 45f), i * 60f + Random.Range(-20f, 20f), 0f) * Vector3.forward;
                // Nebulae 0 and 3 are purple; the others are the tint blended halfway with deep
                // red.
                var col = i % 3 == 0 ? new Color(0.45f, 0.1f, 0.5f) : Color.Lerp(tint, new Color(0.5f, 0.02f, 0.08f), 0.5f);
                var n = MC_FxPlus.Piece("MC_EraseNebula", MC_FxPlus.Quad, MC_FxPlus.GlowTex, col,
                    transform.position + dir * 60f, Quaternion.identity, 9999f);
                n.transform.SetParent(transform, true);
                n.enabled = false;
                n.transform.localScale = Vector3.one * Random.Range(35f, 60f);
                nebulae.Add(n.transform);
                nebulaCols.Add(col);
            }
            // Runs once at alpha 0, so the dome starts transparent, the stars hidden and the
            // nebulae invisible before the first LateUpdate.
            ApplyAlpha();
        }

        /// <summary>The void grows, fades out and goes.</summary>
        public void End() { ending = true; }

        void LateUpdate()
        {
            var cam = MC_CombatHud.Cam() ?? Camera.main;
            if (cam != null)
            {
                // Quads are re-aimed along the camera-to-quad line each frame because the holder
                // only moves and never rotates.
                transform.position = cam.transform.position;
                foreach (var n in nebulae)
                    if (n != null) n.rotation = Quaternion.LookRotation(n.position - cam.transform.position);
            }
            if (ending)
            {
                // After 0.175 s, endT is 0.5, alpha 0.5 and scale 1.4; at endT 1 the holder
                // reaches scale 1.8 and is destroyed, and the return skips ApplyAlpha.
                endT += Time.unscaledDeltaTime / 0.35f;
                alpha = Mathf.Clamp01(1f - endT);
                transform.localScale = Vector3.one * (1f + endT * 0.8f);
                if (endT >= 1f) { Destroy(gameObject); return; }
            }
            else alpha = Mathf.MoveTowards(alpha, 1f, Time.unscaledDeltaTime / 0.25f);
            ApplyAlpha();
        }

        void ApplyAlpha()
        {
            if (dome != null)
            {
                // Clearing the block leaves _Color as the only override each frame.
                mpb.Clear();
                mpb.SetColor("_Color", new Color(0.03f, 0f, 0.025f, darkness * alpha));
                dome.SetPropertyBlock(mpb);
            }
            if (stars != null)
                stars.GetComponent<ParticleSystemRenderer>().enabled = alpha > 0.05f;
            for (int i = 0; i < nebulae.Count; i++)
            {
                if (nebulae[i] == null) continue;
                var mr = nebulae[i].GetComponent<MeshRenderer>();
                var pb = new MaterialPropertyBlock();
                var c = nebulaCols[i];
                // The stored colour is halved, and alpha peaks at 0.35 when the void is fully in.
                pb.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, 0.35f * alpha));
                mr.SetPropertyBlock(pb);
            }
        }
    }

    /// <summary>Erase's ribbons: a glowing sine line from each beaten foe, with glowing beads travelling along it, for a set time.</summary>
    public class MC_EraseTrails : MonoBehaviour
    {
        /// <summary>
        /// State for one foe: the foe, a thin line and a wide glow sharing the same 16 points, and
        /// the beads that run along them.
        /// </summary>
        class Trail
        {
            public global::DataHandler d;
            public LineRenderer line, glow;
            public readonly List<MC_FxAnim> beads = new List<MC_FxAnim>();
        }

        readonly List<Trail> trails = new List<Trail>();
        Color colour;
        float until;

        /// <summary>
        /// Foes that are not alive are skipped, and no more than 30 trails are made. Lifetime and
        /// bead motion use scaled Time.time, unlike the void's unscaled fades.
        /// </summary>
        public static MC_EraseTrails Make(List<global::DataHandler> foes, Color colour, float seconds)
        {
            var go = new GameObject("MC_EraseTrails");
            var r = go.AddComponent<MC_EraseTrails>();
            r.colour = colour;
            r.until = Time.time + seconds;
            foreach (var d in foes)
            {
                if (!MC_PFx.Alive(d) || r.trails.Count >= 30) continue;
                var t = new Trail { d = d };
                // 16 points to match the n used in LateUpdate.
                t.glow = MC_Vfx.Line("MC_EraseTrailGlow", new Color(colour.r, colour.g, colour.b, 0.35f), 0.35f, 16);
                t.line = MC_Vfx.Line("MC_EraseTrail", colour, 0.07f, 16);
                t.glow.transform.SetParent(go.transform, true);
                t.line.transform.SetParent(go.transform, true);
                for (int i = 0; i < 4; i++)
                {
                    var b = MC_FxPlus.GlowPiece(d.mainRig.position, new Color(1f, 0.85f, 0.45f), 0.45f, 9999f, false);
                    b.from = b.to = Vector3.one * 0.45f;
                    b.inFrac = b.outFrac = 0.0001f;
                    b.transform.SetParent(go.transform, true);
                    t.beads.Add(b);
                }
                r.trails.Add(t);
            }
            return r;
        }

        void LateUpdate()
        {
            if (Time.time >= until) { Destroy(gameObject); return; }
            float now = Time.time;
            // line and bead positions are set here in world space each frame
            foreach (var t in trails)
            {
                bool alive = MC_PFx.Alive(t.d);
                // A dead foe's trail is hidden but kept, and shows again if MC_PFx.Alive reports
                // it alive later.
                t.line.enabled = t.glow.enabled = alive;
                foreach (var b in t.beads) b.gameObject.SetActive(alive);
                if (!alive) continue;
                var from = t.d.mainRig.position;
                var v = t.d.mainRig.velocity; v.y = 0f;
                // runs along the foe's motion; if standing, along its facing, gently arcing down
                var toward = v.magnitude > 0.5f ? Vector3.ClampMagnitude(v * 1.4f, 7f)
                                                : MC_AnimeKit.Flat(t.d.mainRig.transform.forward) * 3f;
                // Horizontal perpendicular used for the sideways bulge.
                var side = Vector3.Cross(Vector3.up, toward.normalized);
                const int n = 16;
                for (int i = 0; i < n; i++)
                {
                    float f = i / (float)(n - 1);
                    // At f = 0.5 the point is halfway along, 0.3 sideways and 0.15 down; the end
                    // sits 0.3 below the tip.
                    var p = from + toward * f + side * Mathf.Sin(f * Mathf.PI) * 0.3f + Vector3.down * 0.3f * f;
                    t.line.SetPosition(i, p);
                    t.glow.SetPosition(i, p);
                }
                for (int i = 0; i < t.beads.Count; i++)
                {
                    // Each bead loops every 1.25 s, a quarter phase apart from the next. They use
                    // the line's own formula, so they stay on the curve.
                    float f = Mathf.Repeat(now * 0.8f + i / (float)t.beads.Count, 1f);
                    t.beads[i].transform.position = from + toward * f + side * Mathf.Sin(f * Mathf.PI) * 0.3f + Vector3.down * 0.3f * f;
                }
            }
        }
    }
}
