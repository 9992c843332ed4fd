// Stand-in for the core plug-in (garneno.unitcreator): the core's smaller effect parts — rocks and
// rock bits, debris material, ground decals, named effect textures and materials, the effect budget,
// swirls, leases, form effects, owner tags, billboards, owned materials and meshes, the glow and
// trail marker components, the inverted sphere and map scars.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Rocks
    {
        static readonly Color Stone = new Color(0.42f, 0.38f, 0.34f);
        static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();

        /// <summary>A low-poly rock mesh shaped by a seed (an octahedron with jittered corners).</summary>
        public static Mesh Get(int seed)
        {
            Mesh m;
            if (meshes.TryGetValue(seed, out m) && m != null) return m;
            var rnd = new System.Random(seed);
            Func<float> r = () => 0.35f + (float)rnd.NextDouble() * 0.3f;
            var v = new[]
            {
                new Vector3(r(), 0f, 0f), new Vector3(-r(), 0f, 0f), new Vector3(0f, r(), 0f),
                new Vector3(0f, -r(), 0f), new Vector3(0f, 0f, r()), new Vector3(0f, 0f, -r())
            };
            m = new Mesh { name = "MC_Rock" + seed };
            m.vertices = v;
            m.triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 };
            m.RecalculateNormals();
            meshes[seed] = m;
            return m;
        }

        /// <summary>A rock at a point, size across; the caller owns it.</summary>
        public static GameObject Make(Vector3 at, float size, Color col = default(Color))
        {
            var go = new GameObject("MC_Rock");
            go.transform.position = at;
            go.transform.rotation = UnityEngine.Random.rotation;
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = Get(UnityEngine.Random.Range(0, 16));
            go.AddComponent<MeshRenderer>().sharedMaterial = col.a > 0f ? FxKit.Mat(col) : MC_Debris.RockMat;
            return go;
        }

        /// <summary>A glowing shell over a rock.</summary>
        public static void Rim(GameObject rock, Color col)
        {
            if (rock == null) return;
            var mf = rock.GetComponentInChildren<MeshFilter>();
            var rim = new GameObject("MC_RockRim");
            rim.transform.SetParent(mf != null ? mf.transform : rock.transform, false);
            rim.transform.localScale = Vector3.one * 1.08f;
            rim.AddComponent<MeshFilter>().sharedMesh = mf != null ? mf.sharedMesh : Get(0);
            rim.AddComponent<MeshRenderer>().sharedMaterial = FxKit.Mat(FxKit.Alpha(col, 0.5f), MC_FxPlus.GlowTex);
        }

        /// <summary>Rocks thrown up from a point that fall back and are gone after a while.</summary>
        public static void Burst(Vector3 at, int count, float speed, float size)
        {
            for (int i = 0; i < count; i++)
            {
                var rock = Make(at + Vector3.up * 0.1f, size * UnityEngine.Random.Range(0.6f, 1.3f));
                var bit = rock.AddComponent<MC_RockBit>();
                Vector3 dir = UnityEngine.Random.insideUnitSphere * 0.6f;
                dir.y = 1f;
                bit.vel = dir.normalized * speed * UnityEngine.Random.Range(0.6f, 1.1f);
                bit.spin = UnityEngine.Random.insideUnitSphere * 300f;
                bit.ground = at.y;
                bit.life = 2.5f;
            }
        }
    }

    /// <summary>Moves a thrown bit under gravity until it lands, spins it, and destroys it after its life.</summary>
    public class MC_RockBit : MonoBehaviour
    {
        public Vector3 vel;
        public Vector3 spin;
        public float gravity = 18f;
        public float ground = float.NaN;   // floor height; sampled under the bit when left unset
        public float life = 2f;
        float age;

        void Start()
        {
            if (float.IsNaN(ground)) ground = MC_PFx.Ground(transform.position).y;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            vel.y -= gravity * dt;
            Vector3 p = transform.position + vel * dt;
            if (p.y <= ground)
            {
                p.y = ground;
                vel = Vector3.zero;
                spin = Vector3.zero;
            }
            transform.position = p;
            if (spin != Vector3.zero) transform.rotation = Quaternion.Euler(spin * dt) * transform.rotation;
            if (age >= life) Destroy(gameObject);
        }
    }

    public static class MC_Debris
    {
        static Material rockMat;
        public static Material RockMat { get { return rockMat ?? (rockMat = FxKit.Mat(new Color(0.42f, 0.38f, 0.34f))); } }
    }

    /// <summary>The core's baked rock meshes by name (the table ships in its asset data, absent here).</summary>
    public static class MC_Crush2Mesh
    {
        public class Data
        {
            public float[] v;      // flat x,y,z vertex list
            public int[] stone;    // triangle corners of the outer faces
            public int[] broken;   // triangle corners of the broken faces
        }

        public static readonly Dictionary<string, Data> All = new Dictionary<string, Data>();
    }

    public static class MC_Decals
    {
        static BepInEx.Configuration.ConfigEntry<bool> decals;

        /// <summary>The core's ground-decal option (on by default).</summary>
        public static bool On
        {
            get
            {
                if (decals == null && MC_Cfg.File != null)
                    decals = MC_Cfg.File.Bind("Effects", "Ground marks", true, "Cracks, scorch marks and other marks left on the ground.");
                return decals == null || decals.Value;
            }
        }

        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        /// <summary>A flat mark on the ground ("crack", "blood", "circle", "scorch", a glyph ...) that fades at the end of its life.</summary>
        public static void Place(Vector3 at, string kind, Color col, float size, float life, bool glow = false, float angle = -1f)
        {
            if (!On) return;
            float a = angle < 0f ? UnityEngine.Random.value * 360f : angle;
            var d = MC_FxPlus.Piece("MC_Decal_" + kind, MC_FxPlus.Quad, Tex(kind), col, at + Vector3.up * 0.03f, Quaternion.Euler(90f, a, 0f), life);
            d.from = d.to = Vector3.one * size;
            d.inFrac = 0.02f;
            d.outFrac = 0.3f;
            if (glow) d.pulse = 0.05f;
        }

        static Texture2D Tex(string kind)
        {
            Texture2D t;
            if (kind != null && textures.TryGetValue(kind, out t)) return t;
            t = MC_FxMat.Has(kind) ? MC_FxMat.Tex(kind) : MC_FxPlus.GlowTex;
            if (kind != null) textures[kind] = t;
            return t;
        }
    }

    /// <summary>Named effect textures, shaders and materials.</summary>
    public static class MC_FxMat
    {
        public enum Kind { Particle, Additive, AlphaBlend, Flame, BeamFlow }

        static readonly Dictionary<string, Texture2D> made = new Dictionary<string, Texture2D>();

        static Func<float, float, float> Maker(string name)
        {
            switch (name)
            {
                case "glow": case "aura": case "soft": return (u, v) => { float r = 1f - Radius(u, v); return r * r; };
                case "ring": case "shock": return (u, v) => 1f - Mathf.Abs(Radius(u, v) - 0.85f) / 0.15f;
                case "star": case "spark": return (u, v) => Mathf.Clamp01(1f - Radius(u, v)) * Mathf.Clamp01(1f - Mathf.Min(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 12f);
                case "ember": return (u, v) => Mathf.Clamp01(1f - Radius(u, v) * 1.5f);
                case "flame": case "smoke": return (u, v) => Mathf.Clamp01(1f - Radius(u, v)) * (0.6f + 0.4f * Mathf.PerlinNoise(u * 6f, v * 6f));
                case "noise": return (u, v) => Mathf.PerlinNoise(u * 8f, v * 8f);
                case "crack": return (u, v) => Mathf.Clamp01(1f - Mathf.Abs(Mathf.PerlinNoise(u * 5f, v * 5f) - 0.5f) * 20f) * Mathf.Clamp01(1f - Radius(u, v));
                case "blood": case "scorch": case "circle": return (u, v) => Mathf.Clamp01((1f - Radius(u, v)) * 3f);
                default: return null;
            }
        }

        static float Radius(float u, float v) { return new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f; }

        public static bool Has(string name)
        {
            return !string.IsNullOrEmpty(name) && (made.ContainsKey(name) || Maker(name) != null);
        }

        public static Texture2D Tex(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D t;
            if (made.TryGetValue(name, out t) && t != null) return t;
            var f = Maker(name);
            if (f == null) return null;
            t = MC_FxPlus.Make(64, 64, f, TextureWrapMode.Clamp);
            t.name = name;
            made[name] = t;
            return t;
        }

        /// <summary>A shader from the core's effect bundle, by name; null when the engine does not have it.</summary>
        public static Shader Bundled(string name)
        {
            return Shader.Find(name);
        }

        public static bool HasBundle { get { return Bundled("UCPP/CelFx") != null; } }

        public static Material Get(Kind kind, string tex)
        {
            var m = MC_FxPlus.Mat(Tex(tex), kind == Kind.Additive || kind == Kind.Flame || kind == Kind.Particle);
            m.name = "MC_FxMat_" + kind + "_" + tex;
            return m;
        }

        public static Material Instance(Kind kind, string tex)
        {
            return Get(kind, tex);
        }

        /// <summary>Gives a particle system the material of a kind and texture.</summary>
        public static void Flipbook(ParticleSystem ps, Kind kind, string tex)
        {
            if (ps == null) return;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r != null) r.sharedMaterial = Get(kind, tex);
        }

        /// <summary>The colour pushed toward white by amount, keeping its alpha.</summary>
        public static Color WhiteHot(Color c, float amount)
        {
            return MC_FxPlus.Hot(c, amount);
        }
    }

    /// <summary>The effect budget: how many tracked effect objects live, and how much detail a spot gets.</summary>
    public static class MC_FxBudget
    {
        public const int MaxLive = 400;
        static readonly List<GameObject> tracked = new List<GameObject>();

        public static int Live
        {
            get { tracked.RemoveAll(g => g == null); return tracked.Count; }
        }

        public static bool Allow() { return Live < MaxLive; }

        /// <summary>True when the frame rate is low.</summary>
        public static bool Slow { get { return Time.unscaledDeltaTime > 1f / 30f; } }

        public static void Track(GameObject go)
        {
            if (go != null) tracked.Add(go);
        }

        /// <summary>0.25..1: full detail near the camera and under budget, less far away or when crowded.</summary>
        public static float Detail(Vector3 at)
        {
            float d = 1f;
            Camera cam = Camera.main;
            if (cam != null) d = Mathf.Clamp01(1.5f - Vector3.Distance(cam.transform.position, at) / 60f);
            d *= Mathf.Clamp01(1.5f - (float)Live / MaxLive);
            return Mathf.Clamp(d, 0.25f, 1f);
        }

        public static int Particles(int count, Vector3 at)
        {
            return Mathf.Max(1, Mathf.RoundToInt(count * Detail(at)));
        }
    }

    /// <summary>Motes swirling around a point or transform for some seconds.</summary>
    public class MC_FxSwirl : MonoBehaviour
    {
        public Transform on;
        public Vector3 at;
        public float radius, width, life, speed;
        public bool spiral;
        float age;
        readonly List<Transform> motes = new List<Transform>();

        public static MC_FxSwirl Make(Transform on, Color col, float radius, float width, float secs, int count = 4, float speed = 360f,
                                      Vector3 at = default(Vector3))
        {
            var go = FxKit.Obj("MC_FxSwirl", on != null ? on.position : at);
            var s = go.AddComponent<MC_FxSwirl>();
            // Small speeds are turns per second, larger ones degrees per second.
            s.on = on; s.at = at; s.radius = radius; s.width = width; s.life = Mathf.Max(0.01f, secs);
            s.speed = Mathf.Abs(speed) < 20f ? speed * 360f : speed;
            for (int i = 0; i < Mathf.Max(1, count); i++)
            {
                var m = FxKit.Prim(PrimitiveType.Sphere, "MC_SwirlMote", go.transform.position, Vector3.one * Mathf.Max(0.02f, width * 0.5f), col);
                m.transform.SetParent(go.transform, true);
                s.motes.Add(m.transform);
            }
            s.Place();
            return s;
        }

        bool following;

        void Start()
        {
            following = on != null;
        }

        void Update()
        {
            age += Time.deltaTime;
            // A swirl on a transform ends with it.
            if (age >= life || (following && on == null)) { Destroy(gameObject); return; }
            Place();
        }

        void Place()
        {
            if (on != null) transform.position = on.position;
            float r = spiral ? radius * (1f - Mathf.Clamp01(age / life)) : radius;
            for (int i = 0; i < motes.Count; i++)
            {
                if (motes[i] == null) continue;
                float a = (age * speed + i * 360f / motes.Count) * Mathf.Deg2Rad;
                motes[i].position = transform.position + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a * 0.5f) * width, Mathf.Sin(a) * r);
            }
        }
    }

    /// <summary>Keeps an effect object alive only while it is renewed.</summary>
    public class MC_FxLease : MonoBehaviour
    {
        public float until;

        public static void Renew(GameObject go, float secs)
        {
            if (go == null) return;
            var l = go.GetComponent<MC_FxLease>() ?? go.AddComponent<MC_FxLease>();
            l.until = Time.time + secs;
        }

        /// <summary>This frame's share of a physics step, for forces added every frame.</summary>
        public static float FrameShare()
        {
            return Time.fixedDeltaTime > 0f ? Mathf.Clamp(Time.deltaTime / Time.fixedDeltaTime, 0f, 3f) : 1f;
        }

        void Update()
        {
            if (Time.time > until) Destroy(gameObject);
        }
    }

    public static class MC_FxForms
    {
        public static void Circle(Vector3 at, Color col, float size, float life)
        {
            var c = MC_FxPlus.Piece("MC_FormCircle", MC_FxPlus.Quad, MC_FxPlus.RingTex, col, at + Vector3.up * 0.04f, Quaternion.Euler(90f, 0f, 0f), life);
            c.from = c.to = Vector3.one * size;
            c.spin = 60f;
        }

        public static void FormBurst(Vector3 feet, Transform body, Color col, float size)
        {
            MC_FxPlus.Shockwave(feet, 0.2f, 2.5f * size, col, 0.5f);
            MC_FxPlus.Pillar(feet, col, 0.6f * size, 4f * size, 0.6f);
            if (body != null) MC_FxPlus.Glow(body.position, col, 2f * size, 0.3f, false);
        }

        public static void Blink(DataHandler d, Vector3 from, Vector3 to, Color col)
        {
            if (d != null && d.unit != null) MC_FxPlus.GhostUnit(d.unit, from - d.unit.transform.position, FxKit.Alpha(col, 0.5f), 0.3f);
            MC_FxPlus.Beam(new[] { from + Vector3.up, to + Vector3.up }, col, 0.15f, 0.25f, 0.2f);
            MC_FxPlus.Glow(to + Vector3.up, col, 1.2f, 0.2f, false);
        }
    }

    /// <summary>Marks an effect object with the unit whose ability made it.</summary>
    public class MC_FxOwnerTag : MonoBehaviour
    {
        public DataHandler owner;
    }

    /// <summary>Marks a glow that holds while a move is charged.</summary>
    public class MC_HoldGlow : MC_Glow
    {
    }

    /// <summary>A trail following a projectile.</summary>
    public class MC_ProjectileTrail : MonoBehaviour
    {
        public TrailRenderer trail;
    }

    /// <summary>A camera-facing quad under a parent.</summary>
    public static class MC_Billboard
    {
        public static void Make(Transform parent, string tex, Color col, float size, float angle, float pulse)
        {
            if (parent == null) return;
            var b = MC_FxPlus.Piece("MC_Billboard_" + tex, MC_FxPlus.Quad, MC_FxMat.Tex(tex) ?? MC_FxPlus.GlowTex, col, parent.position, Quaternion.identity, float.MaxValue);
            b.transform.SetParent(parent, true);
            b.billboard = true;
            b.angle = angle;
            b.pulse = pulse;
            b.from = b.to = Vector3.one * size;
            b.inFrac = b.outFrac = 0f;
        }
    }

    /// <summary>Turns its object about the vertical axis to face the camera, optionally mirrored and swaying.</summary>
    public class MC_UprightBillboard : MonoBehaviour
    {
        public bool mirror;
        public float sway;

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 d = cam.transform.position - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) return;
            if (mirror) d = -d;
            transform.rotation = Quaternion.LookRotation(d) * Quaternion.Euler(0f, 0f, sway * Mathf.Sin(Time.time * 2f));
        }
    }

    /// <summary>Destroys a material with the object that owns it.</summary>
    public class MC_OwnedMaterial : MonoBehaviour
    {
        public readonly List<Material> materials = new List<Material>();

        public static Material On(GameObject go, Material mat)
        {
            if (go == null || mat == null) return mat;
            var o = go.GetComponent<MC_OwnedMaterial>() ?? go.AddComponent<MC_OwnedMaterial>();
            o.materials.Add(mat);
            return mat;
        }

        void OnDestroy()
        {
            foreach (Material m in materials) if (m != null) Destroy(m);
        }
    }

    /// <summary>Destroys a mesh with the object that owns it.</summary>
    public class MC_OwnedMesh : MonoBehaviour
    {
        public Mesh mesh;

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }
    }

    public static class MC_InvertSphere
    {
        /// <summary>A colour-inverting sphere that sweeps out to a radius over life.</summary>
        public static void Make(Vector3 at, float radius, float grow, float life)
        {
            var s = MC_FxPlus.Piece("MC_InvertSphere", MC_Stands.Sphere, null, new Color(1f, 1f, 1f, 0.5f), at, Quaternion.identity, life);
            s.from = Vector3.one * radius * 2f * Mathf.Clamp01(grow);
            s.to = Vector3.one * radius * 2f;
            s.inFrac = 0f;
            s.outFrac = 0.4f;
        }
    }

    /// <summary>The marks the core leaves on the map.</summary>
    public static class MC_MapScar
    {
        /// <summary>Withered ground around a point: a dark decal and drifting ash.</summary>
        public static void Decay(Vector3 at, float reach)
        {
            MC_Decals.Place(at, "scorch", new Color(0.15f, 0.12f, 0.1f, 0.8f), reach * 2f, 20f);
            FxKit.Puff("MC_Ash", at + Vector3.up * 0.2f, new Color(0.3f, 0.28f, 0.26f, 0.6f), Mathf.RoundToInt(6 + reach * 2f), 0.6f, 0.2f, 2f, -0.05f);
        }
    }
}
