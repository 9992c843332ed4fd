// Stand-in for the core plug-in (garneno.unitcreator): MC_FxPlus, the core's main effect kit — glows,
// shockwave rings, beams, streaks, pillars, flames and puffs, ghosts and tints of units, animated
// pieces, and the procedural textures and meshes they draw with.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_FxPlus
    {
        /// <summary>Units whose body tint is owned by an effect, with the time the tint ends.</summary>
        public static Dictionary<Unit, float> Tinting = new Dictionary<Unit, float>();

        // ---------- textures, meshes, materials ----------

        static Texture2D glowTex, ringTex, hexTex, starTex, softLine;
        static Mesh quad, dome, skyDome;

        public static Texture2D Make(int w, int h, Func<float, float, float> alpha, TextureWrapMode wrap)
        {
            var tex = new Texture2D(w, h);
            tex.wrapMode = wrap;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float a = Mathf.Clamp01(alpha((x + 0.5f) / w, (y + 0.5f) / h));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            return tex;
        }

        static float Radius(float u, float v) { return new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f; }

        public static Texture2D GlowTex
        {
            get { return glowTex ?? (glowTex = Make(64, 64, (u, v) => { float r = 1f - Radius(u, v); return r * r; }, TextureWrapMode.Clamp)); }
        }

        public static Texture2D RingTex
        {
            get { return ringTex ?? (ringTex = Make(64, 64, (u, v) => 1f - Mathf.Abs(Radius(u, v) - 0.85f) / 0.15f, TextureWrapMode.Clamp)); }
        }

        public static Texture2D HexTex
        {
            get
            {
                return hexTex ?? (hexTex = Make(64, 64, (u, v) =>
                {
                    // Distance to the nearest edge of a hexagonal cell, as a thin bright outline.
                    float x = u * 4f, y = v * 4f / 0.866f;
                    float fx = x - Mathf.Floor(x) - 0.5f, fy = y - Mathf.Floor(y) - 0.5f;
                    float d = Mathf.Max(Mathf.Abs(fx) * 0.866f + Mathf.Abs(fy) * 0.5f, Mathf.Abs(fy));
                    return Mathf.Clamp01((d - 0.4f) / 0.1f);
                }, TextureWrapMode.Repeat));
            }
        }

        public static Texture2D StarTex
        {
            get
            {
                return starTex ?? (starTex = Make(64, 64, (u, v) =>
                {
                    float dx = Mathf.Abs(u - 0.5f), dy = Mathf.Abs(v - 0.5f);
                    float r = Radius(u, v);
                    return Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - Mathf.Min(dx, dy) * 12f) + Mathf.Clamp01(1f - r * 4f);
                }, TextureWrapMode.Clamp));
            }
        }

        public static Texture2D SoftLine
        {
            get { return softLine ?? (softLine = Make(4, 32, (u, v) => 1f - Mathf.Abs(v - 0.5f) * 2f, TextureWrapMode.Clamp)); }
        }

        public static Mesh Quad
        {
            get
            {
                if (quad != null) return quad;
                quad = new Mesh { name = "MC_Quad" };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                return quad;
            }
        }

        /// <summary>A half sphere, open at the bottom.</summary>
        public static Mesh Dome { get { return dome ?? (dome = Hemisphere("MC_Dome", false)); } }

        /// <summary>A half sphere facing inward, for skies seen from inside.</summary>
        public static Mesh SkyDome { get { return skyDome ?? (skyDome = Hemisphere("MC_SkyDome", true)); } }

        static Mesh Hemisphere(string name, bool inward)
        {
            const int rings = 8, sides = 16;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            // One colour per vertex: white, with the ring at the ground transparent (a feathered edge).
            var cols = new List<Color>();
            for (int r = 0; r <= rings; r++)
            {
                float lat = r * Mathf.PI * 0.5f / rings;
                for (int s = 0; s <= sides; s++)
                {
                    float lon = s * Mathf.PI * 2f / sides;
                    verts.Add(new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon)) * 0.5f);
                    uvs.Add(new Vector2((float)s / sides, (float)r / rings));
                    cols.Add(new Color(1f, 1f, 1f, r == 0 ? 0f : 1f));
                }
            }
            var tris = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = r * (sides + 1) + s, b = a + sides + 1;
                    if (inward) tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    else tris.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 });
                }
            var m = new Mesh { name = name };
            m.vertices = verts.ToArray();
            m.uv = uvs.ToArray();
            m.colors = cols.ToArray();
            m.triangles = tris.ToArray();
            return m;
        }

        public static Material Mat(Texture tex, bool additive)
        {
            var m = FxKit.Mat(Color.white, tex);
            m.name = additive ? "MC_FxAdditive" : "MC_FxAlpha";
            return m;
        }

        public static Gradient FadeGradient()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>True for a colour light enough to glow additively.</summary>
        public static bool Bright(Color c)
        {
            return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b > 0.5f;
        }

        /// <summary>The colour pushed toward white by amount, keeping its alpha.</summary>
        public static Color Hot(Color c, float amount)
        {
            Color h = Color.Lerp(c, Color.white, Mathf.Clamp01(amount));
            h.a = c.a;
            return h;
        }

        // ---------- pieces ----------

        public static MC_FxAnim Piece(string name, Mesh mesh, Texture tex, Color col, Vector3 at, Quaternion rot, float life)
        {
            return Build<MC_FxAnim>(name, mesh, tex, col, at, rot, life);
        }

        static T Build<T>(string name, Mesh mesh, Texture tex, Color col, Vector3 at, Quaternion rot, float life) where T : MC_FxAnim
        {
            var go = FxKit.Obj(name, at);
            go.transform.rotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = FxKit.Mat(col, tex);
            var a = go.AddComponent<T>();
            a.colour = col;
            a.life = Mathf.Max(0.01f, life);
            return a;
        }

        public static MC_GlowPiece GlowPiece(Vector3 at, Color col, float size, float life, bool inPlace = false, bool unlit = false)
        {
            var g = Build<MC_GlowPiece>("MC_GlowPiece", Quad, GlowTex, col, at, Quaternion.identity, life);
            g.billboard = true;
            // In place: the glow holds its size; otherwise it swells into it.
            g.from = Vector3.one * size * (inPlace ? 1f : 0.4f);
            g.to = Vector3.one * size;
            return g;
        }

        public static void Glow(Vector3 at, Color col, float size, float life, bool inPlace = false, bool unlit = false,
                                bool additive = false, bool strong = false, bool inward = false)
        {
            var g = Build<MC_Glow>("MC_Glow", Quad, GlowTex, col, at, Quaternion.identity, life);
            g.billboard = true;
            float s = size * (strong ? 1.3f : 1f);
            // Inward glows shrink onto the point; the rest swell out of it.
            g.from = Vector3.one * (inward ? s : inPlace ? s : s * 0.3f);
            g.to = Vector3.one * (inward ? s * 0.2f : s);
            g.inFrac = 0.05f;
            g.outFrac = 0.6f;
        }

        public static MC_FxAnim GroundGlow(Transform follow, Vector3 at, Color col, float size, float life)
        {
            var g = Piece("MC_GroundGlow", Quad, GlowTex, col, at + Vector3.up * 0.05f, Quaternion.Euler(90f, 0f, 0f), life);
            g.from = g.to = Vector3.one * size;
            if (follow != null) { g.follow = follow; g.offset = at - follow.position + Vector3.up * 0.05f; }
            return g;
        }

        public static MC_FxAnim ShockwavePiece(Vector3 at, float from, float to, Color col, float life)
        {
            var ring = Piece("MC_Shockwave", Quad, RingTex, col, at + Vector3.up * 0.05f, Quaternion.Euler(90f, 0f, 0f), life);
            ring.from = Vector3.one * from * 2f;
            ring.to = Vector3.one * to * 2f;
            ring.inFrac = 0.02f;
            ring.outFrac = 0.5f;
            return ring;
        }

        /// <summary>A flat ring on the ground that grows from one radius to another and fades.</summary>
        public static void Shockwave(Vector3 at, float from, float to, Color col, float life = 0.5f)
        {
            ShockwavePiece(at, from, to, col, life);
        }

        public static void Beam(Vector3[] points, Color col, float width, float life, float fadeFrom = 0.5f)
        {
            if (points == null || points.Length < 2) return;
            var lr = FxKit.Line("MC_Beam", points, col, width);
            FxKit.Life(lr, life, fadeFrom);
        }

        public static MC_BeamAnim BeamPiece(Vector3[] points, Color col, float width, float life, float outFrac)
        {
            var lr = FxKit.Line("MC_BeamPiece", points, col, width);
            var b = lr.gameObject.AddComponent<MC_BeamAnim>();
            b.colour = col;
            b.width = width;
            b.life = Mathf.Max(0.01f, life);
            b.outFrac = outFrac;
            return b;
        }

        /// <summary>Short lines thrown out from a point: all round at spread 1, closer about straight up below it.</summary>
        public static void Streaks(Vector3 at, Color col, int count, float speed, float life, float width, float gravity = 0f, float spread = 1f)
        {
            var root = FxKit.Obj("MC_Streaks", at);
            for (int i = 0; i < Mathf.Max(1, count); i++)
            {
                Vector3 dir = Vector3.Slerp(Vector3.up, UnityEngine.Random.onUnitSphere, Mathf.Clamp01(spread));
                Vector3 end = at + dir * speed * life + Vector3.down * gravity * life * life * 0.5f * 9.81f;
                var seg = FxKit.Line("MC_Streak", new[] { Vector3.Lerp(at, end, 0.4f), end }, col, width);
                seg.transform.SetParent(root.transform, true);
            }
            FxKit.Life(root, life, 0.3f);
        }

        public static void Pillar(Vector3 at, Color col, float radius, float height, float life)
        {
            var go = FxKit.Prim(PrimitiveType.Cylinder, "MC_Pillar", at + Vector3.up * height * 0.5f,
                                new Vector3(radius * 2f, height * 0.5f, radius * 2f), col);
            FxKit.Life(go, life, 0.4f);
        }

        public static void Eruption(Vector3 at, Color col, float scale, bool big = false)
        {
            float s = scale * (big ? 1.6f : 1f);
            Pillar(at, col, 0.4f * s, 4f * s, 0.8f);
            Shockwave(at, 0.2f * s, 2.5f * s, col, 0.6f);
            FxKit.Puff("MC_Eruption", at, col, Mathf.RoundToInt(16 * s), 6f * s, 0.3f * s, 0.9f, 1f);
        }

        public static ParticleSystem Flames(Transform on, Color col, float secs, float rate, float speed, float size = 0.4f, float spread = 0.4f)
        {
            return FxKit.Stream("MC_Flames", on, col, rate, secs, size, speed, -0.2f, spread);
        }

        public static ParticleSystem Puffs(Transform on, Color col, float secs, float rate, float size, float rise)
        {
            return FxKit.Stream("MC_Puffs", on, col, rate, secs, size, rise, 0f, 0.3f);
        }

        /// <summary>Glowing motes circling a transform for some seconds.</summary>
        public static void Orbit(Transform on, Color col, float secs, int count, float radius, float speed, bool flat = false)
        {
            if (on == null) return;
            var ring = Piece("MC_Orbit", null, null, col, on.position, Quaternion.identity, secs);
            ring.follow = on;
            // Small speeds are turns per second, larger ones degrees per second.
            ring.spin = Mathf.Abs(speed) < 20f ? speed * 360f : speed;
            ring.inFrac = ring.outFrac = 0f;
            for (int i = 0; i < Mathf.Max(1, count); i++)
            {
                float a = i * 360f / Mathf.Max(1, count);
                Vector3 p = Quaternion.Euler(flat ? 0f : a * 0.5f, a, 0f) * Vector3.forward * radius;
                var mote = FxKit.Prim(PrimitiveType.Sphere, "MC_OrbitMote", on.position + p, Vector3.one * 0.12f, col);
                mote.transform.SetParent(ring.transform, true);
            }
        }

        /// <summary>A see-through copy of a unit's meshes, left where it stood.</summary>
        public static void GhostUnit(Unit unit, Vector3 offset, Color col, float life = 0.3f)
        {
            if (unit == null) return;
            var root = FxKit.Obj("MC_Ghost", unit.transform.position + offset);
            int n = 0;
            foreach (MeshFilter mf in unit.GetComponentsInChildren<MeshFilter>())
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var part = FxKit.Obj("MC_GhostPart", mf.transform.position + offset);
                part.transform.rotation = mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = FxKit.Mat(col);
                part.transform.SetParent(root.transform, true);
                n++;
            }
            if (n == 0)
            {
                var body = FxKit.Prim(PrimitiveType.Capsule, "MC_GhostPart", root.transform.position + Vector3.up, new Vector3(0.6f, 1f, 0.6f), col);
                body.transform.SetParent(root.transform, true);
            }
            FxKit.Life(root, life, 0f);
        }

        /// <summary>Tints a unit's renderers toward a colour for some seconds; run as a coroutine.</summary>
        public static IEnumerator TintBody(Unit unit, Color col, float secs, float strength, float pulse = 0f, float fadeIn = 0.4f)
        {
            if (unit == null) yield break;
            var renderers = unit.GetComponentsInChildren<Renderer>();
            var block = new MaterialPropertyBlock();
            float t0 = Time.time, end = t0 + Mathf.Max(0f, secs);
            while (unit != null && Time.time < end)
            {
                Tinting[unit] = end;
                float t = Time.time - t0;
                float k = strength * Mathf.Clamp01(fadeIn > 0f ? t / fadeIn : 1f) * Mathf.Clamp01((end - Time.time) / 0.2f);
                if (pulse > 0f) k *= 0.75f + 0.25f * Mathf.Sin(t * pulse * Mathf.PI * 2f);
                foreach (Renderer r in renderers)
                {
                    if (r == null) continue;
                    Color baseCol = r.sharedMaterial != null ? r.sharedMaterial.color : Color.white;
                    block.SetColor("_Color", Color.Lerp(baseCol, col, k));
                    r.SetPropertyBlock(block);
                }
                yield return null;
            }
            foreach (Renderer r in renderers) if (r != null) r.SetPropertyBlock(null);
            if (unit != null) Tinting.Remove(unit);
        }

        /// <summary>Small sparks of lightning around a transform for some seconds; run as a coroutine.</summary>
        public static IEnumerator Crackle(Transform on, Color col, float secs, float every = 0.06f, float radius = 0.6f)
        {
            float end = Time.time + secs;
            while (on != null && Time.time < end)
            {
                Vector3 a = on.position + UnityEngine.Random.insideUnitSphere * radius;
                Vector3 b = on.position + UnityEngine.Random.insideUnitSphere * radius;
                MC_Vfx.Lightning(a, b, col, 0.03f, Mathf.Max(0.05f, every * 2f), 4, radius * 0.2f);
                yield return new WaitForSeconds(Mathf.Max(0.01f, every));
            }
        }

        /// <summary>A dome shield over a point (or following a transform) until its time is up or stop says so.</summary>
        public static IEnumerator Shield(Vector3 at, float radius, float secs, Color col, Func<bool> stop = null, Transform follow = null)
        {
            var dome = Piece("MC_Shield", Dome, HexTex, col, at, Quaternion.identity, secs);
            dome.from = dome.to = Vector3.one * radius * 2f;
            dome.inFrac = 0.1f; dome.outFrac = 0.2f;
            if (follow != null) { dome.follow = follow; dome.offset = at - follow.position; }
            while (dome != null && (stop == null || !stop())) yield return null;
            if (dome != null) UnityEngine.Object.Destroy(dome.gameObject);
        }

        // ---------- loops ----------

        public static LineRenderer MakeLoop(string name, Color col, float width, int points = 48)
        {
            var lr = FxKit.Line(FxKit.Obj(name, Vector3.zero), col, width, points);
            lr.loop = points > 2;
            return lr;
        }

        /// <summary>Lays a loop line out as a circle (tilted by degrees about x, turned by spin about y).</summary>
        public static void SetLoop(LineRenderer lr, Vector3 centre, float radius, float tilt, float spin)
        {
            if (lr == null) return;
            int n = lr.positionCount;
            Quaternion q = Quaternion.Euler(tilt, spin, 0f);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / Mathf.Max(1, n);
                lr.SetPosition(i, centre + q * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
            lr.transform.position = centre;
        }
    }
}
