using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarneNo
{
    /// <summary>
    /// A domain standing in the arena. While it is open the lighting takes the domain's ambient
    /// colour and fog, and the zone grows out from its centre. When it ends it is cut away from the
    /// top down, or shrinks away if that cannot be done.
    /// </summary>
    public class MC_DomainScene : MonoBehaviour
    {
        public float seconds = 4f;
        public float fullRadius = 10f;
        public Color colour = Color.white;

        /// <summary>Set once the dissolve has begun; the fades read it.</summary>
        internal bool Dissolving;

        /// <summary>When this returns true the domain ends early.</summary>
        public Func<bool> broken;

        /// <summary>The clash this domain is part of, if any.</summary>
        public MC_DomainClash clash;

        float endAt = -1f;
        MC_DomainDissolve dissolve;
        bool dissolveTried;
        /// <summary>
        /// Infinity puts every point below the cut until Begin sets it.
        /// </summary>
        internal float CutY = float.PositiveInfinity;
        internal float CutBand = 1.5f;

        /// <summary>
        /// Runs while it is standing, with (position, radius).
        /// </summary>
        public Action<Vector3, float> tick;
        public float tickEvery = 0.3f;
        float nextTick;

        /// <summary>Called once, when the expansion reaches its full size.</summary>
        public Action onGrown;
        bool grownDone;

        public Color ambient = Color.grey;
        public Color fog = Color.black;

        float start;

        static int active;
        static Color savedAmbient;
        static bool savedFog;
        static Color savedFogColour;
        static float savedFogDensity;
        static FogMode savedFogMode;
        static AmbientMode savedAmbientMode;
        bool lit;

        /// <summary>
        /// Whether any domain is standing right now.
        /// </summary>
        public static bool AnyOpen()
        {
            // Counts a domain until its object is destroyed, including while it dissolves.
            return UnityEngine.Object.FindObjectOfType<MC_DomainScene>() != null;
        }

        /// <summary>
        /// Whether someone standing here should feel this domain. Two domains occupy the same place
        /// while they collide, and each should look like the one that hit them hardest there.
        /// </summary>
        public bool Owns(Vector3 p)
        {
            // With no clash a domain owns everywhere. In a clash it needs strictly more than half
            // the visibility at p.
            return clash == null || clash.Visibility(p) > 0.5f;
        }

        void Start()
        {
            start = Time.time;
            transform.localScale = Vector3.one * 0.01f;

            // The instant of it: a flash, a kick, and the sky going out.
            MC_FxPlus.Shockwave(transform.position, 0.3f, fullRadius * 1.2f, Color.white, 0.6f);
            MC_CamShake.Shake(0.25f, 0.4f);

            Darken(true);
        }

        // Domains share the match lighting. The first one to open saves it and the last one to close
        // restores it, so overlapping domains never save out each other's lighting.
        void Darken(bool on)
        {
            try
            {
                // lit keeps each domain to one count, so the second call from OnDestroy after the
                // ending does nothing. If MC_Feel.TryActive holds at Start, the domain never
                // darkens and never takes a count.
                if (on && !lit && !MC_Feel.TryActive)
                {
                    lit = true;
                    // Only the first domain to open saves the match lighting. Later ones just
                    // write their own over the live settings.
                    if (active++ == 0)
                    {
                        savedAmbient = RenderSettings.ambientLight;
                        savedAmbientMode = RenderSettings.ambientMode;
                        savedFog = RenderSettings.fog;
                        savedFogColour = RenderSettings.fogColor;
                        savedFogDensity = RenderSettings.fogDensity;
                        savedFogMode = RenderSettings.fogMode;
                    }
                    RenderSettings.ambientMode = AmbientMode.Flat;
                    RenderSettings.ambientLight = ambient;
                    RenderSettings.fog = true;
                    RenderSettings.fogMode = FogMode.Exponential;
                    RenderSettings.fogColor = fog;
                    RenderSettings.fogDensity = 0.012f;
                }
                else if (!on && lit)
                {
                    lit = false;
                    // The last one to close puts back what the first one saved. The count is
                    // floored at zero.
                    if (--active <= 0)
                    {
                        active = 0;
                        RenderSettings.ambientMode = savedAmbientMode;
                        RenderSettings.ambientLight = savedAmbient;
                        RenderSettings.fog = savedFog;
                        RenderSettings.fogColor = savedFogColour;
                        RenderSettings.fogDensity = savedFogDensity;
                        RenderSettings.fogMode = savedFogMode;
                    }
                }
            }
            catch (System.Exception) { }
        }

        void Update()
        {
            // Once the battle is no longer live the domain goes at once, with no dissolve.
            // OnDestroy still restores the lighting.
            if (!MC_BattleEnd.Live)
            {
                Destroy(gameObject);
                return;
            }

            float age = Time.time - start;
            // endAt is set only once. The lighting comes back as the ending starts, not when the
            // object goes.
            if ((age >= seconds || (broken != null && broken())) && endAt < 0f)
            {
                endAt = Time.time;
                Darken(false);
            }

            float grow = Mathf.Clamp01(age / 0.5f);
            // Full size after 0.5 s, eased out. At 0.25 s grow is 0.5 and scale is 1 - 0.5³ =
            // 0.875.
            float scale = 1f - Mathf.Pow(1f - grow, 3f);

            if (endAt >= 0f)
            {
                // If the geometry couldn't be cut apart, the old flat shrink carries the scene.
                // Nothing ever just goes out.
                if (!dissolveTried)
                {
                    // Begin is tried only once. If it returns null, the flat shrink below runs
                    // every frame instead.
                    dissolveTried = true;
                    dissolve = MC_DomainDissolve.Begin(this);
                }

                // The ending lasts 1.3 s with a dissolve and 0.4 s with the shrink. At u = 1 the
                // object is destroyed.
                float span = dissolve != null ? MC_DomainDissolve.Seconds : 0.4f;
                float u = Mathf.Clamp01((Time.time - endAt) / span);
                if (u >= 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                if (dissolve != null) dissolve.Step(u);
                else scale *= 1f - u;
            }

            // Never below 0.01, the size it starts at.
            transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);

            // Fires once, when the expansion first reaches full size.
            if (!grownDone && grow >= 1f && endAt < 0f)
            {
                grownDone = true;
                // A failing callback is swallowed so it cannot stop the rest of Update.
                try { onGrown?.Invoke(); } catch (Exception) { }
            }

            // Held back until it has reached full size — the zone is there by then.
            if (endAt < 0f && grow >= 1f && tick != null && Time.time >= nextTick)
            {
                nextTick = Time.time + tickEvery;
                try { tick(transform.position, fullRadius); } catch (Exception) { }
            }
        }

        void OnDestroy()
        {
            Darken(false);
            // Runs however the object ends, so the copied meshes and the cut ring are released
            // even when the dissolve is cut short.
            dissolve?.Finish();
        }
    }

    /// <summary>
    /// Makes a domain disappear AS GEOMETRY rather than fading out whole. Every cuttable mesh is
    /// copied, its triangles sorted by height, and a border sweeping down hides them from the top.
    /// What cannot be cut is switched off when the border passes it.
    /// </summary>
    internal class MC_DomainDissolve
    {
        internal const float Seconds = 1.3f;

        MC_DomainScene scene;

        // Keyed to the ground rather than the domain: the sweep runs from above the tallest part
        // down to just below the floor.
        float top;
        float bottom;

        readonly List<Clip> clips = new List<Clip>();
        readonly List<Renderer> pops = new List<Renderer>();

        LineRenderer edge;
        Color glow;
        float nextSpark;

        internal static MC_DomainDissolve Begin(MC_DomainScene s)
        {
            try
            {
                var d = new MC_DomainDissolve { scene = s };
                d.Take();
                // The band is 15% of the radius, held between 1 and 4. A radius of 10 gives 1.5.
                s.CutBand = Mathf.Clamp(s.fullRadius * 0.15f, 1f, 4f);
                // The fades start cutting from the top at once.
                s.CutY = d.top;
                s.Dissolving = true;
                return d;
            }
            catch (Exception e)
            {
                MC_Debug.Caught("domain dissolve", e);
                return null;
            }
        }

        void Take()
        {
            var root = scene.transform;
            float ground = root.position.y;
            bottom = ground - 0.3f;
            // The border starts at least this high, and is raised to the top of what is drawn,
            // but never past a cap above the floor.
            top = ground + scene.fullRadius * 0.85f;

            // Cap on where the border may start. For radius 10 on ground 0, the start is at least
            // 8.5 and at most 27, before the 0.2 headroom.
            float startCap = ground + scene.fullRadius * 2.5f + 2f;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                // Renderers on inactive objects are not returned, and disabled ones are skipped,
                // so neither is cut nor put out.
                if (r == null || !r.enabled) continue;
                Bounds b = r.bounds;
                // Particle bounds never raise the start height.
                if (!(r is ParticleSystemRenderer))
                    top = Mathf.Max(top, Mathf.Min(b.max.y, startCap));

                // A mesh with its own fade is cut by that fade; splitting its mesh here too would
                // fight over the same surface.
                if (r.GetComponent<MC_DomainFade>() != null) continue;

                var mf = r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
                Mesh src = mf != null ? mf.sharedMesh : null;
                // Only readable meshes at least a unit tall, with at most 40000 vertices, are cut,
                // and no more than 60 of them. Everything else falls through to pops.
                if (src != null && src.isReadable && b.size.y >= 1f && src.vertexCount <= 40000
                    && clips.Count < 60)
                {
                    Clip c = MakeClip(r, mf, src);
                    if (c != null) { clips.Add(c); continue; }
                }
                // Particles, ribbons, anything with no triangles to cut: switched off when the
                // border reaches them.
                pops.Add(r);
            }

            // A little headroom, so the border starts above everything.
            top += 0.2f;

            glow = MC_FxPlus.Hot(new Color(scene.colour.r, scene.colour.g, scene.colour.b, 1f),
                scene.colour.grayscale < 0.3f ? 0.55f : 0.3f);
            edge = MC_FxPlus.MakeLoop("MC_DomainCut", glow,
                Mathf.Clamp(scene.fullRadius * 0.02f, 0.12f, 0.4f), 72);
            // Stays off until Step first places it on the wall.
            edge.enabled = false;
        }

        // ---------------------------------------------------------------------------

        static Clip MakeClip(Renderer r, MeshFilter mf, Mesh src)
        {
            // Works on a copy so the shared mesh asset is left alone. The copy goes onto the
            // filter only after every submesh has passed.
            var m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + " (dissolve)";

            var verts = m.vertices;
            var xf = r.transform.localToWorldMatrix;
            var ys = new float[verts.Length];
            // Heights are world y, taken once when the dissolve begins.
            for (int i = 0; i < verts.Length; i++) ys[i] = xf.MultiplyPoint3x4(verts[i]).y;

            int subs = m.subMeshCount;
            var c = new Clip { mesh = m, tris = new int[subs][], ys = new float[subs][],
                shown = new int[subs], r = r };

            for (int s = 0; s < subs; s++)
            {
                // Only triangle lists can be cut.
                if (m.GetTopology(s) != MeshTopology.Triangles)
                {
                    // The filter still holds the original, so only the copy needs destroying. The
                    // renderer then goes to pops.
                    UnityEngine.Object.Destroy(m);
                    return null;
                }
                int[] tris = m.GetTriangles(s);
                int n = tris.Length / 3;
                var ky = new float[n];
                var order = new int[n];
                for (int t = 0; t < n; t++)
                {
                    // A triangle's key is the mean height of its corners. Corners at 0, 1 and 2
                    // give 1.
                    ky[t] = (ys[tris[t * 3]] + ys[tris[t * 3 + 1]] + ys[tris[t * 3 + 2]]) / 3f;
                    order[t] = t;
                }
                // Sorted once, so the border moves by removing from the end rather than by re-deciding
                // every triangle every frame.
                Array.Sort(ky, order);

                var sorted = new int[n * 3];
                for (int t = 0; t < n; t++)
                {
                    sorted[t * 3] = tris[order[t] * 3];
                    sorted[t * 3 + 1] = tris[order[t] * 3 + 1];
                    sorted[t * 3 + 2] = tris[order[t] * 3 + 2];
                }
                c.tris[s] = sorted;
                c.ys[s] = ky;
                c.shown[s] = n;
            }

            mf.sharedMesh = m;
            return c;
        }

        // ---------------------------------------------------------------------------

        internal void Step(float t)
        {
            if (scene == null) return;

            // Triangles are hidden once their middle is above a point a little below the cut.
            float cut = Mathf.Lerp(top, bottom, Mathf.SmoothStep(0f, 1f, t));
            scene.CutY = cut;
            // With a band of 1.5, lo sits 0.525 below the cut.
            float lo = cut - scene.CutBand * 0.35f;

            foreach (Clip c in clips)
            {
                if (c.mesh == null || c.r == null) continue;
                bool any = false;
                for (int s = 0; s < c.tris.Length; s++)
                {
                    float[] ky = c.ys[s];
                    int show = c.shown[s];
                    while (show > 0 && ky[show - 1] >= lo) show--;
                    if (show != c.shown[s])
                    {
                        c.shown[s] = show;
                        c.mesh.SetTriangles(c.tris[s], 0, show * 3, s, false, 0);
                    }
                    any |= show > 0;
                }
                // A renderer with no triangles left in any submesh is switched off.
                if (!any) c.r.forceRenderingOff = true;
            }

            // Things that could not be cut are put out when the border reaches them; the first few
            // big enough to notice go up in a puff.
            int popped = 0;
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = pops.Count - 1; i >= 0; i--)
            {
                Renderer r = pops[i];
                if (r == null) { pops.RemoveAt(i); continue; }
                Bounds b = r.bounds;
                if (b.center.y >= lo)
                {
                    r.forceRenderingOff = true;
                    var ps = r as ParticleSystemRenderer;
                    if (ps != null)
                    {
                        var sys = ps.GetComponent<ParticleSystem>();
                        if (sys != null) sys.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    else if (popped < 3 && b.size.magnitude > 0.6f)
                    {
                        popped++;
                        // Dust, not light: the domain's own palette going up in smoke.
                        MC_Vfx.Burst(b.center, glow, 8, 2.5f, 0.18f, 0.45f, -0.2f,
                            Mathf.Clamp(b.extents.magnitude * 0.6f, 0.2f, 2f));
                    }
                    pops.RemoveAt(i);
                }
            }

            if (edge != null)
            {
                // Where the border cuts the wall: a horizontal slice of the dome of radius fullRadius.
                float R = scene.fullRadius;
                // h is the middle of the band, measured from the domain's origin.
                float h = cut - scene.CutBand * 0.5f - scene.transform.position.y;
                // Radius 10 and h = 4 give u = 0.5 and a ring of radius 10·√0.75 ≈ 8.66.
                float u = h / Mathf.Max(0.1f, R * 0.8f);
                // Hidden at the floor and once h reaches 0.8 of the radius.
                bool show = u > 0.02f && u < 1f;
                edge.enabled = show;
                if (show)
                {
                    float rr = R * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                    Vector3 c = scene.transform.position + Vector3.up * h;
                    int pts = edge.positionCount;
                    for (int i = 0; i < pts; i++)
                    {
                        // Angles step by 2π/pts and stop short of 2π, so no point repeats the
                        // first.
                        float a = (float)i / pts * Mathf.PI * 2f;
                        edge.SetPosition(i, c + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr));
                    }
                    Color g = glow;
                    // Alpha holds at 0.9 until t = 0.75, then falls to zero. At t = 0.9 it is
                    // 0.36.
                    g.a = 0.9f * Mathf.Clamp01((1f - t) * 4f);
                    edge.startColor = edge.endColor = g;

                    if (Time.time >= nextSpark)
                    {
                        nextSpark = Time.time + 0.07f;
                        float a = UnityEngine.Random.value * Mathf.PI * 2f;
                        MC_Vfx.Burst(c + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr), glow,
                            6, 1.8f, 0.15f, 0.4f, 0.4f, 0.3f);
                    }
                }
            }
        }

        internal void Finish()
        {
            if (edge != null) UnityEngine.Object.Destroy(edge.gameObject);
            foreach (Clip c in clips)
                if (c.mesh != null) UnityEngine.Object.Destroy(c.mesh);
            clips.Clear();
            pops.Clear();
        }

        sealed class Clip
        {
            public Mesh mesh;
            public int[][] tris;
            public float[][] ys;
            public int[] shown;
            public Renderer r;
        }
    }

    /// <summary>
    /// Fades a domain mesh through its vertex alpha: a thin film where a shell faces the camera,
    /// the share of a clash this domain holds, and the dissolve's cut with a glowing band.
    /// </summary>
    public class MC_DomainFade : MonoBehaviour
    {
        public MC_DomainScene scene;
        public bool shell = true;
        public float film = 0.08f;

        Mesh mesh;
        Vector3[] verts;
        Color[] baseCols;
        Color[] cols;

        void Start()
        {
            // This mesh is destroyed along with the component, so it must belong to this object
            // alone. It must also carry one colour per vertex, because the loop reads baseCols at
            // every vertex index.
            mesh = GetComponent<MeshFilter>().sharedMesh;
            verts = mesh.vertices;
            baseCols = mesh.colors;
            cols = new Color[baseCols.Length];
        }

        void LateUpdate()
        {
            Camera cam = MC_CombatHud.Cam();
            if (mesh == null) return;

            // Every vertex is judged in world space.
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            MC_DomainClash clash = scene != null ? scene.clash : null;
            bool clashing = clash != null && clash.Clashing;
            bool dissolving = scene != null && scene.Dissolving;

            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 p = l2w.MultiplyPoint3x4(verts[i]);
                float a = baseCols[i].a;

                if (shell && cam != null)
                {
                    // The vertex's direction from the pivot stands in for its normal, which fits a
                    // shell centred on its pivot.
                    Vector3 n = transform.TransformDirection(verts[i]).normalized;
                    // Facing reaches 1 at a dot of 0.3 and is 0 at -0.05 or below. Parts turned
                    // toward the camera thin to film, and the rim stays full.
                    float facing = Mathf.Clamp01((Vector3.Dot(n, (camPos - p).normalized) + 0.05f) / 0.35f);
                    a *= Mathf.Lerp(1f, film, facing);
                }
                if (clashing) a *= clash.Visibility(p);

                // Below the cut the surface fades in over one band, and the middle of the band
                // glows toward white.
                float lit = 0f;
                if (dissolving)
                {
                    float dy = scene.CutY - p.y;
                    // Alpha is 0 at the cut and full one band below. With a band of 1.5, a vertex
                    // 0.75 below the cut has half.
                    a *= Mathf.Clamp01(dy / scene.CutBand);
                    // Whitening peaks at 0.7 half a band below the cut. It is zero at the cut and
                    // one band below.
                    lit = Mathf.Clamp01(1f - Mathf.Abs(dy - scene.CutBand * 0.5f) / (scene.CutBand * 0.5f)) * 0.7f;
                }
                cols[i] = lit > 0f
                    ? new Color(Mathf.Lerp(baseCols[i].r, 1f, lit), Mathf.Lerp(baseCols[i].g, 1f, lit),
                        Mathf.Lerp(baseCols[i].b, 1f, lit), a)
                    : new Color(baseCols[i].r, baseCols[i].g, baseCols[i].b, a);
            }
            mesh.colors = cols;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }
    }

    /// <summary>
    /// A glow, a spinning white ring and a black hole in the middle of it. Unlit quads billboarded
    /// to the camera, so it reads the same from every angle and tracks its owner.
    /// </summary>
    public class MC_VoidEye : MonoBehaviour
    {
        public float size = 3f;

        Transform halo;
        Transform ring;
        Transform hole;

        void Start()
        {
            halo = Part(MC_FxPlus.GlowTex, new Color(0.85f, 0.92f, 1f, 0.9f), true, size * 3.2f);
            ring = Part(MC_FxPlus.RingTex, Color.white, true, size * 1.35f);
            hole = Part(MC_DomainFx.DiscTex, new Color(0f, 0f, 0.01f, 1f), false, size);
        }

        Transform Part(Texture tex, Color c, bool additive, float s)
        {
            var g = new GameObject("MC_VoidEyePart");
            g.transform.SetParent(transform, false);
            g.transform.localScale = Vector3.one * s;
            g.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MC_FxPlus.Mat(tex, additive);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            MC_DomainFx.Tint(mr, c);
            return g.transform;
        }

        void LateUpdate()
        {
            Camera cam = MC_CombatHud.Cam();
            // hole is made last in Start, so a non-null hole means all three parts exist.
            if (cam == null || hole == null) return;
            Quaternion look = cam.transform.rotation;
            Vector3 toward = (cam.transform.position - transform.position).normalized;

            halo.rotation = look;
            // Spins 40 degrees a second around the view axis.
            ring.rotation = look * Quaternion.Euler(0f, 0f, Time.time * 40f);
            hole.rotation = look;

            halo.position = transform.position;
            // Each layer sits a little nearer the camera than the one behind it: halo, then ring,
            // then hole.
            ring.position = transform.position + toward * 0.05f;
            hole.position = transform.position + toward * 0.1f;
            // Pulses by ±4%, one cycle about every 2.1 s.
            hole.localScale = Vector3.one * size * (1f + Mathf.Sin(Time.time * 3f) * 0.04f);
        }
    }

    /// <summary>
    /// Keeps a body rocking slightly off its rest rotation all the time.
    /// </summary>
    public class MC_DomainWiggle : MonoBehaviour
    {
        public float speed = 1f;
        public float amount = 6f;

        Quaternion start;
        float phase;

        void Start()
        {
            start = transform.localRotation;
            // A random phase keeps copies from rocking in step.
            phase = UnityEngine.Random.value * 10f;
        }

        void Update()
        {
            float t = Time.time * speed + phase;
            // Pitch swings by amount, and roll by half of that at 0.7 the speed, so the two axes
            // drift apart rather than move together.
            transform.localRotation = start * Quaternion.Euler(
                Mathf.Sin(t) * amount,
                0f,
                Mathf.Sin(Time.time * speed * 0.7f + phase) * amount * 0.5f);
        }
    }

    /// <summary>
    /// The line where two clashing domains meet.
    /// </summary>
    public class MC_ClashSeam : MonoBehaviour
    {
        public MC_DomainClash a;
        public MC_DomainClash b;

        LineRenderer glow;
        LineRenderer core;
        LineRenderer groundLine;
        float nextBolt;

        const int Points = 32;

        /// <summary>
        /// The seam is a root object and lives until its Update finds the clash over.
        /// </summary>
        public static void Make(MC_DomainClash a, MC_DomainClash b)
        {
            var go = new GameObject("MC_ClashSeam");
            var seam = go.AddComponent<MC_ClashSeam>();
            seam.a = a;
            seam.b = b;
        }

        void Start()
        {
            Color blend = Color.Lerp(a.colour, b.colour, 0.5f);
            glow = MC_FxPlus.MakeLoop("MC_SeamGlow", MC_FxPlus.Hot(blend, 0.3f), 0.9f, Points);
            glow.loop = false;
            core = MC_FxPlus.MakeLoop("MC_SeamCore", Color.white, 0.22f, Points);
            core.loop = false;
            groundLine = MC_FxPlus.MakeLoop("MC_SeamGround", blend, 0.5f, 2);
            groundLine.loop = false;

            // Kept at their world placement and destroyed with the seam.
            foreach (var l in new[] { glow, core, groundLine }) l.transform.SetParent(transform, true);
        }

        void Update()
        {
            // The seam removes itself once either side is gone, broken or unregistered, or once
            // a's rival is no longer b.
            if (a == null || b == null || a.broken || b.broken || !a.Registered || !b.Registered
                || a.rival != b)
            {
                Destroy(gameObject);
                return;
            }

            // With no chord the lines are hidden this frame, but the seam stays.
            if (!a.SeamChord(out Vector3 mid, out Vector3 dir, out float half))
            { glow.enabled = core.enabled = groundLine.enabled = false; return; }
            glow.enabled = core.enabled = groundLine.enabled = true;
            float rise = half * 0.8f;

            for (int i = 0; i < Points; i++)
            {
                // u runs from -1 to 1 along the chord.
                float u = (i / (float)(Points - 1)) * 2f - 1f;
                // The seam arches. With half 5 it rises to 4 at the middle and meets the chord's
                // height at both ends.
                Vector3 p = mid + dir * u * half + Vector3.up * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)) * rise;
                // Restless, like energy that cannot decide which side it is on.
                Vector3 j = UnityEngine.Random.insideUnitSphere * 0.15f;
                glow.SetPosition(i, p + j);
                core.SetPosition(i, p + j * 0.5f);
            }
            groundLine.SetPosition(0, mid - dir * half + Vector3.up * 0.08f);
            groundLine.SetPosition(1, mid + dir * half + Vector3.up * 0.08f);

            if (Time.time >= nextBolt)
            {
                // At most one bolt every 0.06 s.
                nextBolt = Time.time + 0.06f;
                // A bolt leaking from somewhere along the wall towards one side or the other.
                float u = UnityEngine.Random.Range(-1f, 1f);
                Vector3 from = mid + dir * u * half
                    + Vector3.up * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)) * rise * UnityEngine.Random.value;
                Vector3 toward = MC_AnimeKit.Flat(a.centre - mid).normalized;
                // Half the bolts head toward a's centre in b's colour, and the rest head away from
                // it in a's colour.
                bool towardB = UnityEngine.Random.value < 0.5f;
                Color c = towardB ? b.colour : a.colour;
                MC_Vfx.Lightning(from, from + (towardB ? toward : -toward) * UnityEngine.Random.Range(1f, 3f)
                        + UnityEngine.Random.insideUnitSphere,
                    c, 0.08f, 0.2f, 7, 0.5f);
                MC_FxPlus.Streaks(from, c, 6, 6f, 0.3f, 0.08f, 0.6f);
                if (UnityEngine.Random.value < 0.2f) MC_FxPlus.Glow(from, Color.white, 2.5f, 0.25f, true);
            }
        }
    }
}
