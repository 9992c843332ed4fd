// Stand-in for the core plug-in (garneno.unitcreator): the shared plumbing of the effect helpers — a
// hidden host object that runs their coroutines and draws the screen effects, a fade-over-life
// component, and the small builders (objects, materials, lines, primitives, particles, lights) that
// MC_FxPlus, MC_Vfx and the others share.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>The hidden object that runs effect coroutines and draws the screen effects.</summary>
    public class MC_FxHost : MonoBehaviour
    {
        static MC_FxHost instance;

        public static MC_FxHost Get()
        {
            if (instance == null)
            {
                var go = new GameObject("MC_FxHost");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_FxHost>();
            }
            return instance;
        }

        public static Coroutine Run(IEnumerator routine)
        {
            return routine == null ? null : Get().StartCoroutine(routine);
        }

        void LateUpdate()
        {
            MC_CamShake.Tick();
        }

        void OnGUI()
        {
            MC_PostFx.Draw();
            MC_CrackOverlay.Draw();
            MC_WorldText.Draw();
            MC_FloatText.Draw();
            MC_Banner.Draw();
        }
    }

    /// <summary>Fades the colours of the renderers, lines and lights on its object and destroys it at the end of its life;
    /// its age stands still while a pack freezes the effect (MC_Hooks.FxFrozen).</summary>
    public class MC_FxFade : MonoBehaviour
    {
        public float life = 1f;
        public float fadeFrom = 0.5f;   // fraction of life after which the fade starts
        public float age;
        LineRenderer[] lines;
        Renderer[] renderers;
        Light[] lights;
        Color[] lineStart, lineEnd, rendColour;
        float[] lightIntensity;

        void Start()
        {
            lines = GetComponentsInChildren<LineRenderer>();
            lineStart = new Color[lines.Length]; lineEnd = new Color[lines.Length];
            for (int i = 0; i < lines.Length; i++) { lineStart[i] = lines[i].startColor; lineEnd[i] = lines[i].endColor; }
            renderers = GetComponentsInChildren<MeshRenderer>();
            rendColour = new Color[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
                rendColour[i] = renderers[i].sharedMaterial != null ? renderers[i].sharedMaterial.color : Color.white;
            lights = GetComponentsInChildren<Light>();
            lightIntensity = new float[lights.Length];
            for (int i = 0; i < lights.Length; i++) lightIntensity[i] = lights[i].intensity;
        }

        void Update()
        {
            if (FxKit.Frozen(this, null)) return;
            age += Time.deltaTime;
            float t = life > 0f ? age / life : 1f;
            float k = t <= fadeFrom ? 1f : Mathf.Clamp01(1f - (t - fadeFrom) / Mathf.Max(0.0001f, 1f - fadeFrom));
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] == null) continue;
                lines[i].startColor = FxKit.Alpha(lineStart[i], lineStart[i].a * k);
                lines[i].endColor = FxKit.Alpha(lineEnd[i], lineEnd[i].a * k);
            }
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].sharedMaterial != null)
                    renderers[i].sharedMaterial.color = FxKit.Alpha(rendColour[i], rendColour[i].a * k);
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null) lights[i].intensity = lightIntensity[i] * k;
            if (age >= life) Destroy(gameObject);
        }
    }

    /// <summary>Keeps its object at a transform (plus an offset) until that transform is gone.</summary>
    public class MC_FxFollow : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset;

        void LateUpdate()
        {
            if (target == null || FxKit.Frozen(this, target)) return;
            transform.position = target.position + offset;
        }
    }

    /// <summary>The small builders the effect helpers share.</summary>
    internal static class FxKit
    {
        static Shader shader;

        public static Shader Shader
        {
            get
            {
                if (shader == null) shader = Shader.Find("Sprites/Default");
                return shader;
            }
        }

        public static Color Alpha(Color c, float a) { c.a = a; return c; }

        public static Material Mat(Color c)
        {
            var m = new Material(Shader);
            m.color = c;
            return m;
        }

        public static Material Mat(Color c, Texture tex)
        {
            var m = Mat(c);
            if (tex != null) m.mainTexture = tex;
            return m;
        }

        public static GameObject Obj(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            MC_Hooks.TagFx?.Invoke(go);
            return go;
        }

        /// <summary>True while a pack holds this effect still (a time stop), asked with the owner it was
        /// tagged with, its place, and what it follows (else the object it sits on).</summary>
        public static bool Frozen(Component c, Transform follow)
        {
            if (MC_Hooks.FxFrozen == null) return false;
            var tag = c.GetComponentInParent<MC_FxOwnerTag>();
            return MC_Hooks.FxFrozen(tag != null ? tag.owner : null, c.transform.position, follow != null ? follow : c.transform.parent);
        }

        /// <summary>Gives the object a life: it fades after fadeFrom of it and is destroyed at its end.</summary>
        public static T Life<T>(T c, float life, float fadeFrom = 0.5f) where T : Component
        {
            if (c == null) return c;
            var f = c.gameObject.GetComponent<MC_FxFade>() ?? c.gameObject.AddComponent<MC_FxFade>();
            f.life = Mathf.Max(0.01f, life);
            f.fadeFrom = fadeFrom;
            return c;
        }

        public static GameObject Life(GameObject go, float life, float fadeFrom = 0.5f)
        {
            if (go != null) Life(go.transform, life, fadeFrom);
            return go;
        }

        public static LineRenderer Line(GameObject go, Color c, float width, int count)
        {
            var lr = go.GetComponent<LineRenderer>() ?? go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.sharedMaterial = Mat(c);
            lr.startColor = c; lr.endColor = c;
            lr.startWidth = width; lr.endWidth = width;
            lr.positionCount = Mathf.Max(0, count);
            return lr;
        }

        public static LineRenderer Line(string name, Vector3[] pts, Color c, float width)
        {
            Vector3 at = pts != null && pts.Length > 0 ? pts[0] : Vector3.zero;
            var lr = Line(Obj(name, at), c, width, pts != null ? pts.Length : 0);
            if (pts != null) lr.SetPositions(pts);
            return lr;
        }

        public static Vector3[] Circle(Vector3 centre, Vector3 normal, float radius, int points)
        {
            points = Mathf.Max(3, points);
            Quaternion q = Quaternion.FromToRotation(Vector3.up, normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up);
            var pts = new Vector3[points + 1];
            for (int i = 0; i <= points; i++)
            {
                float a = i * Mathf.PI * 2f / points;
                pts[i] = centre + q * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            }
            return pts;
        }

        public static Vector3[] Jagged(Vector3 from, Vector3 to, int segments, float jitter)
        {
            segments = Mathf.Max(1, segments);
            var pts = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                pts[i] = Vector3.Lerp(from, to, (float)i / segments);
                if (i > 0 && i < segments) pts[i] += UnityEngine.Random.insideUnitSphere * jitter;
            }
            return pts;
        }

        public static GameObject Prim(PrimitiveType type, string name, Vector3 at, Vector3 scale, Color c)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.position = at;
            go.transform.localScale = scale;
            var r = go.GetComponent<MeshRenderer>();
            if (r != null) r.sharedMaterial = Mat(c);
            MC_Hooks.TagFx?.Invoke(go);
            return go;
        }

        public static Mesh PrimMesh(PrimitiveType type)
        {
            var go = GameObject.CreatePrimitive(type);
            var mf = go.GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            UnityEngine.Object.DestroyImmediate(go);
            if (m == null) m = new Mesh { name = type.ToString() };
            return m;
        }

        public static ParticleSystem Particles(string name, Vector3 at, Color c, float size, float speed, float lifetime)
        {
            var go = Obj(name, at);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = c;
            main.startSize = size;
            main.startSpeed = speed;
            main.startLifetime = lifetime;
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null) r.sharedMaterial = Mat(c);
            return ps;
        }

        /// <summary>One-off particles: emitted at once, object gone after their lifetime.</summary>
        public static ParticleSystem Puff(string name, Vector3 at, Color c, int count, float speed, float size, float life, float gravity = 0f)
        {
            var ps = Particles(name, at, c, size, speed, life);
            var main = ps.main;
            main.gravityModifier = gravity;
            var em = ps.emission;
            em.rateOverTime = 0f;
            ps.Emit(Mathf.Max(1, count));
            // A life (no fade) rather than a delayed destroy, so a time stop can hold it.
            Life(ps, Mathf.Max(0.05f, life), 1f);
            return ps;
        }

        /// <summary>A stream of particles on a transform for some seconds; gone when they have died out.</summary>
        public static ParticleSystem Stream(string name, Transform on, Color c, float rate, float secs, float size, float speed, float gravity, float radius)
        {
            Vector3 at = on != null ? on.position : Vector3.zero;
            float life = 0.6f;
            var ps = Particles(name, at, c, size, speed, life);
            if (on != null) ps.transform.SetParent(on, true);
            var main = ps.main;
            main.duration = Mathf.Max(0.05f, secs);
            main.gravityModifier = gravity;
            var em = ps.emission;
            em.rateOverTime = rate;
            var shape = ps.shape;
            shape.radius = radius;
            ps.Play();
            Life(ps, Mathf.Max(0.05f, secs) + life, 1f);
            return ps;
        }

        public static Light Light(Vector3 at, Color c, float intensity, float range, float life)
        {
            var go = Obj("MC_FxLight", at);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            Life(go, life, 0f);
            return l;
        }

        /// <summary>The world position of a unit's body, or its object's position.</summary>
        public static Vector3 Pos(DataHandler d)
        {
            if (d == null) return Vector3.zero;
            if (d.mainRig != null) return d.mainRig.position;
            return d.unit != null ? d.unit.transform.position : Vector3.zero;
        }

        public static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        public static Vector3 Side(Vector3 dir)
        {
            Vector3 s = Vector3.Cross(Vector3.up, dir);
            return s.sqrMagnitude > 0.0001f ? s.normalized : Vector3.right;
        }
    }
}
