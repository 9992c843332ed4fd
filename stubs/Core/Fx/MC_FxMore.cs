// Stand-in for the core plug-in (garneno.unitcreator): the core's cel look kit (ramps, noise
// textures, meshes, cel particles and effects), cel beams and classic beam dressing, hit feel,
// impact kits and props, melee arcs and look arcs, Stand parts, status and body effects, and polish.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_CelKit
    {
        static Texture2D perlinTex, voronoiTex, streakTex, rampTex;
        static Mesh ballMesh, crackMesh, ringMesh, boltMesh;
        static MC_CelParticles particles;

        /// <summary>The cel look needs the core's effect bundle (its shaders).</summary>
        public static bool Ready { get { return MC_FxMat.HasBundle; } }

        public static Texture2D perlin { get { return perlinTex ?? (perlinTex = MC_FxPlus.Make(64, 64, (u, v) => Mathf.PerlinNoise(u * 6f, v * 6f), TextureWrapMode.Repeat)); } }

        public static Texture2D voronoi
        {
            get
            {
                if (voronoiTex != null) return voronoiTex;
                var rnd = new System.Random(7);
                var pts = new Vector2[12];
                for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());
                voronoiTex = MC_FxPlus.Make(64, 64, (u, v) =>
                {
                    float best = 1f;
                    foreach (Vector2 p in pts) best = Mathf.Min(best, (new Vector2(u, v) - p).magnitude);
                    return Mathf.Clamp01(best * 4f);
                }, TextureWrapMode.Repeat);
                return voronoiTex;
            }
        }

        public static Texture2D streak { get { return streakTex ?? (streakTex = MC_FxPlus.Make(64, 16, (u, v) => Mathf.PerlinNoise(u * 2f, v * 16f), TextureWrapMode.Repeat)); } }

        /// <summary>One row per ramp, dark to light in the ramp's hue.</summary>
        public static Texture2D ramps
        {
            get
            {
                if (rampTex != null) return rampTex;
                int rows = Enum.GetValues(typeof(MC_FxStyle.Ramp)).Length;
                rampTex = new Texture2D(32, rows);
                for (int y = 0; y < rows; y++)
                {
                    Color c = RampColour((MC_FxStyle.Ramp)y);
                    for (int x = 0; x < 32; x++) rampTex.SetPixel(x, y, Color.Lerp(c * 0.3f, Color.Lerp(c, Color.white, 0.6f), x / 31f));
                }
                rampTex.Apply();
                return rampTex;
            }
        }

        public static Mesh ball { get { return ballMesh ?? (ballMesh = FxKit.PrimMesh(PrimitiveType.Sphere)); } }
        public static Mesh crack { get { return crackMesh ?? (crackMesh = MC_FxPlus.Quad); } }
        public static Mesh ring { get { return ringMesh ?? (ringMesh = MC_FxPlus.Quad); } }
        public static Mesh bolt { get { return boltMesh ?? (boltMesh = FxKit.PrimMesh(PrimitiveType.Cylinder)); } }

        public static MC_CelParticles Particles { get { return particles ?? (particles = new MC_CelParticles()); } }

        public static Color RampColour(MC_FxStyle.Ramp r)
        {
            switch (r)
            {
                case MC_FxStyle.Ramp.Fire: return new Color(1f, 0.3f, 0.1f);
                case MC_FxStyle.Ramp.Flame: return new Color(1f, 0.6f, 0.15f);
                case MC_FxStyle.Ramp.Ice: return new Color(0.6f, 0.85f, 1f);
                case MC_FxStyle.Ramp.DryIceBlue: return new Color(0.4f, 0.6f, 1f);
                case MC_FxStyle.Ramp.ChromeFocus: return new Color(0.9f, 0.9f, 0.95f);
                case MC_FxStyle.Ramp.Dark: return new Color(0.2f, 0.1f, 0.25f);
                case MC_FxStyle.Ramp.Nature: return new Color(0.3f, 0.9f, 0.35f);
                case MC_FxStyle.Ramp.Electric: return new Color(1f, 0.95f, 0.3f);
                case MC_FxStyle.Ramp.Holy: return new Color(1f, 0.95f, 0.75f);
                case MC_FxStyle.Ramp.Poison: return new Color(0.6f, 0.3f, 0.9f);
                default: return Color.white;
            }
        }

        /// <summary>The ramp's row in the ramp texture, as the shader reads it (0..1).</summary>
        public static float Row(MC_FxStyle.Ramp r)
        {
            int rows = Enum.GetValues(typeof(MC_FxStyle.Ramp)).Length;
            return ((int)r + 0.5f) / rows;
        }

        static readonly List<GameObject> live = new List<GameObject>();

        /// <summary>True when fewer than n more cel pieces would stay under the live cap.</summary>
        public static bool Room(int n)
        {
            live.RemoveAll(g => g == null);
            return live.Count + n <= 64;
        }

        static MC_FxAnim Piece(string name, Mesh mesh, Color col, Vector3 at, Quaternion rot, float life, MC_FxStyle.Ramp ramp)
        {
            var p = MC_FxPlus.Piece(name, mesh, ramps, Color.Lerp(col, RampColour(ramp), 0.3f), at, rot, life);
            live.Add(p.gameObject);
            return p;
        }

        public static void Shockwave(Vector3 at, Color col, float radius, float life, MC_FxStyle.Ramp ramp)
        {
            var p = Piece("MC_CelShock", ring, col, at + Vector3.up * 0.05f, Quaternion.Euler(90f, 0f, 0f), life, ramp);
            p.from = Vector3.one * radius * 0.2f;
            p.to = Vector3.one * radius * 2f;
        }

        public static void Burst(Vector3 at, Color col, float size, MC_FxStyle.Ramp ramp)
        {
            var p = Piece("MC_CelBurst", ball, col, at, Quaternion.identity, 0.3f, ramp);
            p.from = Vector3.one * size * 0.3f;
            p.to = Vector3.one * size;
        }

        public static void Impact(Vector3 at, Color col, float size, Vector3 dir, MC_FxStyle.Ramp ramp)
        {
            Burst(at, col, size, ramp);
            AirRing(at, dir, col, size, 0.25f, ramp);
        }

        public static void AirRing(Vector3 at, Vector3 dir, Color col, float radius, float life, MC_FxStyle.Ramp ramp)
        {
            Quaternion rot = Quaternion.FromToRotation(Vector3.forward, dir.sqrMagnitude > 0f ? dir : Vector3.up);
            var p = Piece("MC_CelAirRing", ring, col, at, rot, life, ramp);
            p.from = Vector3.one * radius * 0.5f;
            p.to = Vector3.one * radius * 2f;
        }

        public static void Lightning(Vector3 from, Vector3 to, Color col, float width, MC_FxStyle.Ramp ramp)
        {
            MC_Vfx.Lightning(from, to, Color.Lerp(col, RampColour(ramp), 0.3f), width, 0.12f, 6, Vector3.Distance(from, to) * 0.1f);
        }

        public static void Aura(Transform on, Color col, float secs, MC_FxStyle.Ramp ramp)
        {
            if (on == null) return;
            var p = Piece("MC_CelAura", ball, FxKit.Alpha(col, 0.4f), on.position, Quaternion.identity, secs, ramp);
            p.follow = on;
            p.from = p.to = new Vector3(1.2f, 2f, 1.2f);
            p.pulse = 0.05f;
        }

        /// <summary>One frame of a cel sheath around a body: a flame tongue rising from the feet now and then.</summary>
        public static void AuraTick(Transform on, Vector3 feet, float width, MC_FxStyle.Ramp ramp, float time, float seed, float rate)
        {
            if (on == null || UnityEngine.Random.value > rate * Time.deltaTime || !Room(1)) return;
            float a = (time + seed) * 3f + UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 p = feet + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * width * 0.5f;
            Particles.Emit(0, ramp, p, Vector3.up * 2f, width * 0.4f, 0.5f, Color.white);
        }
    }

    /// <summary>The cel particles: single flat blobs in a ramp colour, emitted in layers.</summary>
    public class MC_CelParticles
    {
        public void Emit(int layer, MC_FxStyle.Ramp ramp, Vector3 at, Vector3 vel, float size, float life, Color tint)
        {
            Color c = RampTint(ramp, tint);
            var go = FxKit.Prim(PrimitiveType.Quad, "MC_CelParticle" + layer, at, Vector3.one * size, c);
            var bit = go.AddComponent<MC_RockBit>();
            bit.vel = vel;
            bit.gravity = 0f;
            bit.ground = float.NegativeInfinity;
            bit.life = Mathf.Max(0.02f, life);
        }

        static Color RampTint(MC_FxStyle.Ramp ramp, Color tint)
        {
            Color c = MC_CelKit.RampColour(ramp);
            return new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, tint.a);
        }
    }

    /// <summary>A cel-styled beam: a ribbon between two points redrawn each frame until done.</summary>
    public class MC_CelBeam
    {
        public readonly Color colour;
        public readonly float width;
        LineRenderer ribbon, core;

        public MC_CelBeam(Color col, float width)
        {
            colour = col;
            this.width = width;
        }

        public void Tick(Vector3 from, Vector3 to, float widthMul)
        {
            if (ribbon == null)
            {
                ribbon = FxKit.Line("MC_CelBeam", new[] { from, to }, colour, width);
                core = FxKit.Line("MC_CelBeamCore", new[] { from, to }, Color.white, width * 0.35f);
            }
            ribbon.SetPosition(0, from); ribbon.SetPosition(1, to);
            core.SetPosition(0, from); core.SetPosition(1, to);
            ribbon.startWidth = ribbon.endWidth = width * widthMul;
            core.startWidth = core.endWidth = width * 0.35f * widthMul;
        }

        /// <summary>Fades the beam by t (0 = full, 1 = gone).</summary>
        public void Fade(float t)
        {
            if (ribbon == null) return;
            float k = 1f - Mathf.Clamp01(t);
            ribbon.startColor = ribbon.endColor = FxKit.Alpha(colour, colour.a * k);
            core.startColor = core.endColor = new Color(1f, 1f, 1f, k);
        }

        public void Done()
        {
            if (ribbon != null) UnityEngine.Object.Destroy(ribbon.gameObject);
            if (core != null) UnityEngine.Object.Destroy(core.gameObject);
        }
    }

    /// <summary>The classic beam's extras: sparks along it and a glow at its end, redrawn each tick.</summary>
    public class MC_BeamFx
    {
        public readonly Color colour;
        public readonly float width;
        MC_FxAnim endGlow;
        float nextSpark;

        public MC_BeamFx(Color col, float width)
        {
            colour = col;
            this.width = width;
        }

        public void Tick(Vector3 from, Vector3 to)
        {
            if (endGlow == null)
            {
                endGlow = MC_FxPlus.Piece("MC_BeamEnd", MC_FxPlus.Quad, MC_FxPlus.GlowTex, colour, to, Quaternion.identity, 3600f);
                endGlow.billboard = true;
                endGlow.from = endGlow.to = Vector3.one * width * 3f;
                endGlow.pulse = 0.15f;
            }
            endGlow.transform.position = to;
            if (Time.time < nextSpark) return;
            nextSpark = Time.time + 0.05f;
            MC_FxPlus.Streaks(to, colour, 3, 5f, 0.15f, width * 0.1f);
        }

        public void Done()
        {
            if (endGlow != null) UnityEngine.Object.Destroy(endGlow.gameObject);
        }
    }

    public static class MC_CelHitFeel
    {
        /// <summary>The big-hit feel: a white flash, a ring, and (when asked) a hit-stop and shake.</summary>
        public static void BigHit(Vector3 at, bool shake)
        {
            MC_FxPlus.Glow(at, Color.white, 3f, 0.12f, true);
            MC_FxRework.Ring(at, Vector3.up, Color.white, 0.3f, 3f, 0.25f);
            if (!shake) return;
            MC_Vfx.HitStop(0.06f);
            MC_CamShake.PunchToward(at, 0.3f, 0.25f);
        }
    }

    public static class MC_Polish
    {
        public static void BeamFires(Vector3 at, Vector3 dir, Color col, float width)
        {
            MC_FxRework.Ring(at, dir, col, width * 0.5f, width * 2.5f, 0.3f);
            MC_FxPlus.Streaks(at, col, 6, 6f, 0.2f, width * 0.08f);
        }

        public static void BeamDust(Vector3 from, Vector3 to, float width)
        {
            Vector3 g = MC_PFx.Ground(to);
            if (to.y - g.y > width * 2f + 1f) return;
            FxKit.Puff("MC_BeamDust", g, new Color(0.6f, 0.55f, 0.5f, 0.5f), 4, 2f, width * 0.6f, 0.6f);
        }

        public static void StandArrives(Vector3 at, Color col, float size)
        {
            MC_FxPlus.Glow(at, col, 2f * size, 0.3f, false);
            MC_FxRework.Ring(at, Vector3.up, col, 0.3f * size, 1.5f * size, 0.4f);
        }
    }

    public static class MC_ImpactKit
    {
        /// <summary>A hit's impact look, sized 0..1, tinted by element and colour (and the ability's style when given).</summary>
        public static void Hit(DataHandler on, Vector3 at, Vector3 dir, float size, MC_Element element, Color col, MC_FxStyle style = null)
        {
            if (style != null)
            {
                if (style.impact == 1) return;
                if (style.impact == 2) size = 0.3f; else if (style.impact == 3) size = 0.7f; else if (style.impact == 4) size = 1f;
                size *= style.size;
                if (style.hasColour2) col = Color.Lerp(col, style.colour2, 0.5f);
            }
            float s = Mathf.Max(0.05f, size);
            MC_FxPlus.Glow(at, col, 0.6f + 1.6f * s, 0.15f, false);
            MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(3 + 9 * s), 3f + 6f * s, 0.25f, 0.03f + 0.04f * s);
            if (s > 0.5f) MC_FxRework.Ring(at, dir.sqrMagnitude > 0f ? dir : Vector3.up, col, 0.2f, 1.5f * s, 0.25f);
            if (element == MC_Element.Earth || element == MC_Element.Quake || element == MC_Element.Crush)
                MC_Rocks.Burst(MC_PFx.Ground(at), Mathf.RoundToInt(2 + 4 * s), 3f + 3f * s, 0.15f);
        }

        public static void Aftermath(Vector3 ground, float radius, MC_Element element, Color col)
        {
            string kind = element == MC_Element.Fire ? "scorch" : element == MC_Element.Ice ? "circle" : "crack";
            MC_Decals.Place(ground, kind, FxKit.Alpha(Color.Lerp(col, Color.black, 0.6f), 0.85f), radius * 2f, 10f);
            FxKit.Puff("MC_Aftermath", ground + Vector3.up * 0.2f, new Color(0.6f, 0.55f, 0.5f, 0.5f), Mathf.RoundToInt(4 + radius * 3f), 1.5f, 0.4f, 1.2f);
        }
    }

    public static class MC_Impact
    {
        /// <summary>The nearest loose prop (a rigidbody not on a unit) within range, and its bounds; null when none.</summary>
        public static Rigidbody TakeProp(Vector3 near, float range, ref Bounds box)
        {
            Rigidbody best = null;
            float bestD = range;
            foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb == null || rb.GetComponentInParent<Unit>() != null) continue;
                float d = Vector3.Distance(rb.position, near);
                if (d <= bestD) { bestD = d; best = rb; }
            }
            if (best == null) return null;
            var r = best.GetComponentInChildren<Renderer>();
            box = r != null ? r.bounds : new Bounds(best.position, Vector3.one);
            return best;
        }

        /// <summary>Breaks what is near a point: pushes loose props and throws debris.</summary>
        public static void Break(Vector3 at, Vector3 dir, float force, DataHandler by)
        {
            foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb == null || rb.GetComponentInParent<Unit>() != null) continue;
                if (Vector3.Distance(rb.position, at) > 3f) continue;
                rb.AddForce(dir.normalized * force, ForceMode.VelocityChange);
            }
            MC_Rocks.Burst(at, 5, force * 0.2f, 0.2f);
            Puff(at, dir, 0.5f, 6);
        }

        public static void Puff(Vector3 at, Vector3 away, float size, int count)
        {
            var ps = FxKit.Puff("MC_ImpactPuff", at, new Color(0.7f, 0.68f, 0.65f, 0.6f), count, 1.5f, size, 0.6f);
            if (away.sqrMagnitude > 0f) ps.transform.rotation = Quaternion.LookRotation(away);
        }
    }

    public static class MC_MeleeFx
    {
        /// <summary>A melee hit effect of a kind: 0 parry spark, 1 slash, 2 thrust, 3 heavy.</summary>
        public static void Play(int kind, Vector3 at, Vector3 dir, Color col, float size)
        {
            switch (kind)
            {
                case 0: MC_FxPlus.Streaks(at, col, 8, 5f * size, 0.2f, 0.03f); MC_FxPlus.Glow(at, Color.white, size, 0.1f, true); break;
                case 1: Arc(at, dir, size, 120f, col, 0.05f * size, 0.2f); break;
                case 2: MC_FxPlus.Beam(new[] { at - dir.normalized * size, at + dir.normalized * size * 0.3f }, col, 0.05f * size, 0.15f, 0.2f); break;
                default: MC_Fx3.Punch(at, dir, col, size); break;
            }
        }

        /// <summary>A flat slash arc of some degrees in front of a point.</summary>
        public static void Arc(Vector3 at, Vector3 dir, float radius, float degrees, Color col, float width, float life)
        {
            Vector3 f = FxKit.Flat(dir).sqrMagnitude > 0f ? FxKit.Flat(dir).normalized : Vector3.forward;
            MC_FxPlus.Beam(MC_FxRework.Arc(at, f, Vector3.up, radius, -degrees * 0.5f, degrees * 0.5f, 16), col, width, life, 0.3f);
        }
    }

    /// <summary>A crescent arc of an attack's look: a thick band that sweeps and fades.</summary>
    public class MC_LookArc : MonoBehaviour
    {
        public bool hold;
        public float life = 0.4f;
        float age;

        void Update()
        {
            if (hold) return;
            age += Time.deltaTime;
            if (age >= life) Destroy(gameObject);
        }

        public static Vector3 Point(Vector3 centre, Vector3 forward, Vector3 normal, float radius, float deg)
        {
            Vector3 f = Vector3.ProjectOnPlane(forward, normal).normalized;
            if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
            return centre + Quaternion.AngleAxis(deg, normal) * f * radius;
        }

        /// <summary>The lowest height (relative to centre, per unit radius) the arc reaches.</summary>
        public static float LowPoint(Vector3 forward, Vector3 normal, float degrees)
        {
            float low = 0f;
            for (int i = 0; i <= 16; i++)
            {
                float d = Mathf.Lerp(-degrees * 0.5f, degrees * 0.5f, i / 16f);
                low = Mathf.Min(low, Point(Vector3.zero, forward, normal, 1f, d).y);
            }
            return low;
        }

        /// <summary>Keeps the arc above the ground: lifts the centre, then shrinks the radius if needed.</summary>
        public static void Fit(ref Vector3 centre, Vector3 forward, Vector3 normal, ref float radius, float degrees)
        {
            FitLow(ref centre, LowPoint(forward, normal, degrees), ref radius);
        }

        public static void FitLow(ref Vector3 centre, float low, ref float radius)
        {
            float ground = MC_PFx.Ground(centre).y + 0.1f;
            float bottom = centre.y + low * radius;
            if (bottom >= ground) return;
            float lift = Mathf.Min(ground - bottom, radius * 0.5f);
            centre.y += lift;
            bottom += lift;
            if (bottom < ground && low < 0f) radius = Mathf.Max(0.2f, (centre.y - ground) / -low);
        }

        /// <summary>True for a dark (ink) colour, which is drawn with a light rim.</summary>
        public static bool Ink(Color c) { return c.maxColorComponent < 0.25f; }

        public static Color Lift(Color c) { return MC_FxPlus.Hot(c, 0.35f); }

        public static Color Rim(Color c) { return Color.Lerp(c, Color.white, 0.7f); }

        static Texture2D bladeTex;
        public static Texture2D BladeTex { get { return bladeTex ?? (bladeTex = MC_FxPlus.Make(64, 16, (u, v) => Mathf.Sin(u * Mathf.PI) * (1f - Mathf.Abs(v - 0.5f) * 2f), TextureWrapMode.Clamp)); } }

        public static MC_LookArc Make(Vector3 centre, Vector3 forward, Vector3 normal, float radius, float degrees, float thick,
                                      Color edge, Color body, float life, float sweep, float delay, int profile, bool flip, float grow)
        {
            var go = new GameObject("MC_LookArc");
            go.transform.position = centre;
            go.transform.rotation = Quaternion.LookRotation(forward, normal);
            var arc = go.AddComponent<MC_LookArc>();
            arc.life = Mathf.Max(0.02f, life + delay);
            int n = 20;
            var outer = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float d = Mathf.Lerp(-degrees * 0.5f, degrees * 0.5f, (float)i / n) * (flip ? -1f : 1f);
                outer[i] = Point(centre, forward, normal, radius * (1f + grow), d);
            }
            var bodyLine = FxKit.Line("MC_LookArcBody", outer, body, thick);
            bodyLine.transform.SetParent(go.transform, true);
            var edgeLine = FxKit.Line("MC_LookArcEdge", outer, edge, thick * 0.25f);
            edgeLine.transform.SetParent(go.transform, true);
            return arc;
        }

        public static void Layers(Vector3 centre, Vector3 forward, Vector3 normal, float radius, float degrees, float thick,
                                  Color col, float life, float sweep, float delay, bool flip, float grow, bool glow)
        {
            Make(centre, forward, normal, radius, degrees, thick, Rim(col), col, life, sweep, delay, 0, flip, grow);
            if (glow) Make(centre, forward, normal, radius, degrees, thick * 2f, FxKit.Alpha(col, 0.3f), FxKit.Alpha(col, 0.15f), life, sweep, delay, 1, flip, grow);
        }

        public static void Blade(Vector3 centre, Vector3 forward, Vector3 normal, float radius, float degrees, Color col, float life,
                                 float thickness, float maxRadius, bool sparks)
        {
            float r = Mathf.Min(radius, maxRadius);
            Fit(ref centre, forward, normal, ref r, degrees);
            Layers(centre, forward, normal, r, degrees, thickness, col, life, 0.1f, 0f, false, 0.1f, sparks);
            if (sparks) MC_FxPlus.Streaks(Point(centre, forward, normal, r, degrees * 0.5f), col, 4, 3f, 0.2f, 0.04f);
        }
    }

    public static class MC_Stands
    {
        static Mesh sphere, cube, capsule;
        static Material solid;

        public static Mesh Sphere { get { return sphere ?? (sphere = FxKit.PrimMesh(PrimitiveType.Sphere)); } }
        public static Mesh Cube { get { return cube ?? (cube = FxKit.PrimMesh(PrimitiveType.Cube)); } }
        public static Mesh Capsule { get { return capsule ?? (capsule = FxKit.PrimMesh(PrimitiveType.Capsule)); } }
        public static Material Solid { get { return solid ?? (solid = FxKit.Mat(Color.white)); } }

        /// <summary>The Stand picker's names, by the abilities panel's numbers (0 = the move's own Stand).</summary>
        public static readonly string[] Names =
        {
            "Automatic", "Star Platinum", "The World", "Crazy Diamond", "Gold Experience", "King Crimson", "Killer Queen",
            "Magician's Red", "Hierophant Green", "Silver Chariot", "Sticky Fingers", "Gold Experience Requiem", "Custom"
        };

        public class TemplatePart
        {
            public Vector3 pos, scale;
            public Quaternion rot;
            public Mesh mesh;
            public Material[] mats;
        }

        /// <summary>A part of a Stand's figure under a parent: a mesh in a colour at a local place, size and turn.</summary>
        public static Transform Part(Transform parent, Mesh mesh, Material mat, Color col, Vector3 localPos, Vector3 scale,
                                     Vector3 euler = default(Vector3), bool glow = false)
        {
            var go = new GameObject("MC_StandPart");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var m = mat != null ? new Material(mat) : FxKit.Mat(col);
            m.color = col;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            MC_OwnedMaterial.On(go, m);
            if (glow) go.AddComponent<Light>().color = col;
            return go.transform;
        }

        /// <summary>A unit's figure as template parts (mesh, local place and materials of each of its mesh renderers).</summary>
        public static List<TemplatePart> Template(UnitBlueprint bp)
        {
            if (bp == null) return null;
            GameObject model = bp.UnitBase;
            if (model == null) return null;
            var parts = new List<TemplatePart>();
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var r = mf.GetComponent<MeshRenderer>();
                parts.Add(new TemplatePart
                {
                    pos = model.transform.InverseTransformPoint(mf.transform.position),
                    rot = Quaternion.Inverse(model.transform.rotation) * mf.transform.rotation,
                    scale = mf.transform.lossyScale,
                    mesh = mf.sharedMesh,
                    mats = r != null ? r.sharedMaterials : new Material[0]
                });
            }
            return parts;
        }

        /// <summary>A Stand's shout in the world.</summary>
        public static void Cry(Vector3 at, string text, Color col, float size)
        {
            MC_WorldText.Show(at, text, col, size, 1f, true);
        }

        /// <summary>A ghostly fist: a glowing ball at a point that fades over life.</summary>
        public static void Ghost(Vector3 at, Quaternion rot, Color col, float size, float life)
        {
            var g = MC_FxPlus.Piece("MC_StandGhost", Sphere, MC_FxPlus.GlowTex, FxKit.Alpha(col, col.a * 0.6f), at, rot, life);
            g.from = new Vector3(size, size, size * 1.4f);
            g.to = g.from * 1.2f;
        }
    }

    public static class MC_StatusFx
    {
        /// <summary>A status mark over a unit's head ("stun" stars, "mark" ring, others a glow) for some seconds.</summary>
        public static void Show(DataHandler d, string kind, float secs)
        {
            if (d == null || d.unit == null) return;
            Transform head = d.head != null ? d.head : d.unit.transform;
            Color col = kind == "stun" ? new Color(1f, 0.9f, 0.3f) : kind == "mark" ? new Color(1f, 0.2f, 0.2f) : Color.white;
            var p = MC_FxPlus.Piece("MC_Status_" + kind, MC_FxPlus.Quad, kind == "mark" ? MC_FxPlus.RingTex : MC_FxPlus.StarTex, col,
                                    head.position + Vector3.up * 0.5f, Quaternion.identity, secs);
            p.follow = head;
            p.offset = Vector3.up * 0.5f;
            p.billboard = true;
            p.spin = kind == "stun" ? 180f : 0f;
            p.from = p.to = Vector3.one * 0.4f;
        }
    }

    public static class MC_SusanooFx
    {
        /// <summary>A towering spectral ribcage around a unit for some seconds.</summary>
        public static void Make(DataHandler d, Color col, float secs)
        {
            if (d == null || d.mainRig == null) return;
            var shell = MC_FxPlus.Piece("MC_Susanoo", MC_Stands.Capsule, MC_FxPlus.GlowTex, FxKit.Alpha(col, 0.4f), d.mainRig.position + Vector3.up, Quaternion.identity, secs);
            shell.follow = d.mainRig.transform;
            shell.offset = Vector3.up;
            shell.from = new Vector3(1f, 1.2f, 1f);
            shell.to = new Vector3(2.4f, 2.6f, 2.4f);
            shell.inFrac = 0.15f;
            MC_FxPlus.Flames(d.mainRig.transform, col, secs, 30f, 2f, 0.5f, 0.8f);
        }
    }

    public static class MC_BodyFx
    {
        /// <summary>Tears a body piece loose: it drops off its parent and flies away.</summary>
        public static void Tear(GameObject piece, Vector3 away)
        {
            if (piece == null) return;
            piece.transform.SetParent(null, true);
            var rb = piece.GetComponent<Rigidbody>() ?? piece.AddComponent<Rigidbody>();
            rb.isKinematic = false;
            rb.AddForce(away, ForceMode.VelocityChange);
            FxKit.Puff("MC_Tear", piece.transform.position, new Color(0.6f, 0.05f, 0.05f), 8, 2f, 0.08f, 0.5f, 1f);
        }

        /// <summary>Cuts off the limb of a unit nearest a point.</summary>
        public static void CutLimb(DataHandler d, Vector3 from)
        {
            if (d == null) return;
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (Transform t in new[] { d.leftArm, d.rightArm, d.legLeft, d.legRight, d.head })
            {
                if (t == null) continue;
                float dist = Vector3.Distance(t.position, from);
                if (dist < bestD) { bestD = dist; best = t; }
            }
            if (best != null) Tear(best.gameObject, (best.position - from).normalized * 3f);
        }
    }
}
