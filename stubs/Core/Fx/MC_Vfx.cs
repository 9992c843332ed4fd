// Stand-in for the core plug-in (garneno.unitcreator): MC_Vfx, the core's basic effect set — particle
// bursts and streams, lightning, flash lights, trails, glowing orbs and eyes, craters, rings, domes,
// and the hit-stop and slow-motion time effects.
using System;
using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Vfx
    {
        static Material lineAdditive, additive, softTrail;

        public static Material LineAdditive { get { return lineAdditive ?? (lineAdditive = MC_FxPlus.Mat(MC_FxPlus.SoftLine, true)); } }
        public static Material Additive { get { return additive ?? (additive = MC_FxPlus.Mat(MC_FxPlus.GlowTex, true)); } }
        public static Material SoftTrail { get { return softTrail ?? (softTrail = MC_FxPlus.Mat(MC_FxPlus.SoftLine, false)); } }

        // ---------- time ----------

        /// <summary>Time scale is held down until this unscaled time.</summary>
        public static float FrozenUntil, SlowUntil;
        static float slowScale = 1f;
        static MC_FxHost timeHost;   // the host running the time routine, while it runs

        /// <summary>Freezes the game almost still for a few real seconds.</summary>
        public static void HitStop(float secs)
        {
            FrozenUntil = Mathf.Max(FrozenUntil, Time.unscaledTime + secs);
            StartTime();
        }

        public static void SlowMo(float scale, float secs)
        {
            slowScale = Mathf.Clamp(scale, 0.01f, 1f);
            SlowUntil = Mathf.Max(SlowUntil, Time.unscaledTime + secs);
            StartTime();
        }

        /// <summary>The battle ended: hit stop and slow motion end with it (the time routine puts the scale back to 1 on its next step).</summary>
        internal static void BattleEnded()
        {
            FrozenUntil = SlowUntil = 0f;
        }

        static void StartTime()
        {
            if (timeHost != null) return;
            timeHost = MC_FxHost.Get();
            timeHost.StartCoroutine(TimeRoutine());
        }

        static IEnumerator TimeRoutine()
        {
            while (Time.unscaledTime < FrozenUntil || Time.unscaledTime < SlowUntil)
            {
                Time.timeScale = Time.unscaledTime < FrozenUntil ? 0.05f : slowScale;
                yield return null;
            }
            Time.timeScale = 1f;
            timeHost = null;
        }

        // ---------- particles ----------

        public static void Burst(Vector3 at, Color col, int count, float speed, float size, float life, float gravity = 0f, float spread = 0f)
        {
            var ps = FxKit.Puff("MC_Burst", at, col, count, speed, size, life, gravity);
            var shape = ps.shape;
            shape.radius = spread;
        }

        public static ParticleSystem Stream(Transform on, Color col, float rate, float secs, float size, float speed, float gravity, float radius)
        {
            return FxKit.Stream("MC_Stream", on, col, rate, secs, size, speed, gravity, radius);
        }

        /// <summary>A ring of particles around a point on the ground, thrown out to the radius.</summary>
        public static void Ring(Vector3 at, Color col, float radius, int count)
        {
            var root = FxKit.Obj("MC_VfxRing", at);
            var lr = FxKit.Line(root, col, 0.08f, 0);
            Vector3[] pts = FxKit.Circle(at + Vector3.up * 0.05f, Vector3.up, radius, Mathf.Max(8, count));
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            var ps = FxKit.Puff("MC_VfxRingBits", at, col, count, radius / 0.6f, 0.12f, 0.6f);
            ps.transform.SetParent(root.transform, true);
            FxKit.Life(root, 0.6f, 0.3f);
        }

        // ---------- lines ----------

        public static void Lightning(Vector3 from, Vector3 to, Color col, float width, float life, int segments = 8, float jitter = 0.3f)
        {
            var lr = FxKit.Line("MC_Lightning", FxKit.Jagged(from, to, segments, jitter), col, width);
            FxKit.Life(lr, life, 0.3f);
        }

        public static LineRenderer Line(string name, Color col, float width, int count)
        {
            var lr = FxKit.Line(FxKit.Obj(name, Vector3.zero), col, width, count);
            lr.sharedMaterial = new Material(LineAdditive) { color = col };
            return lr;
        }

        public static TrailRenderer Trail(Transform on, Color col, float width = 0.3f, float time = 0.3f, float life = 1f)
        {
            if (on == null) return null;
            var go = FxKit.Obj("MC_Trail", on.position);
            go.transform.SetParent(on, true);
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = time;
            tr.startWidth = width; tr.endWidth = 0f;
            tr.startColor = col; tr.endColor = FxKit.Alpha(col, 0f);
            tr.sharedMaterial = new Material(SoftTrail) { color = col };
            UnityEngine.Object.Destroy(go, life + time);
            return tr;
        }

        // ---------- lights and orbs ----------

        public static void Flash(Vector3 at, Color col, float intensity = 6f, float range = 4f, float life = 0.2f)
        {
            FxKit.Light(at, col, intensity, range, life);
        }

        /// <summary>A glowing ball with a light; the caller places it and owns its life.</summary>
        public static GameObject Orb(Color col, float size, bool loop = false)
        {
            var go = FxKit.Prim(PrimitiveType.Sphere, "MC_Orb", Vector3.zero, Vector3.one * size, col);
            var l = go.AddComponent<Light>();
            l.color = col;
            l.range = size * 6f;
            l.intensity = 2f;
            if (loop)
            {
                var a = go.AddComponent<MC_FxAnim>();
                a.colour = col;
                a.from = a.to = Vector3.one * size;
                a.pulse = 0.1f;
                a.inFrac = a.outFrac = 0f;
                a.life = float.MaxValue;
            }
            return go;
        }

        public static void GlowEyes(Unit unit, Color col, float secs)
        {
            if (unit == null || unit.data == null) return;
            Transform head = unit.data.head != null ? unit.data.head : unit.transform;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 at = head.position + head.forward * 0.15f + head.right * 0.06f * side + head.up * 0.05f;
                var eye = FxKit.Prim(PrimitiveType.Sphere, "MC_GlowEye", at, Vector3.one * 0.05f, col);
                eye.transform.SetParent(head, true);
                UnityEngine.Object.Destroy(eye, secs);
            }
        }

        /// <summary>A body aura in one of a few styles: 0 particles, 1 rising flames, 2 dark smoke, 3 sparks.</summary>
        public static void AuraStyle(Transform on, Color col, float secs, int style)
        {
            if (on == null) return;
            switch (style)
            {
                case 1: MC_FxPlus.Flames(on, col, secs, 40f, 2f, 0.4f, 0.4f); break;
                case 2: MC_FxPlus.Puffs(on, col, secs, 20f, 0.8f, 1.2f); break;
                case 3: MC_FxPlus.Orbit(on, col, secs, 6, 0.8f, 1.5f); break;
                default: Stream(on, col, 30f, secs, 0.25f, 1f, -0.3f, 0.5f); break;
            }
        }

        // ---------- ground ----------

        public static void Crater(Vector3 at, float radius, bool quiet = false)
        {
            var disc = FxKit.Prim(PrimitiveType.Cylinder, "MC_Crater", at + Vector3.up * 0.01f,
                                  new Vector3(radius * 2f, 0.01f, radius * 2f), new Color(0.12f, 0.1f, 0.08f, 0.9f));
            FxKit.Life(disc, 8f, 0.7f);
            if (quiet) return;
            MC_Rocks.Burst(at, Mathf.Clamp(Mathf.RoundToInt(radius * 4f), 3, 20), 4f + radius, 0.15f + radius * 0.05f);
        }

        /// <summary>A dome over a point for some seconds, or until stop says so; run as a coroutine.</summary>
        public static IEnumerator Dome(Vector3 at, float radius, float secs, Color col, Func<bool> stop = null)
        {
            return MC_FxPlus.Shield(at, radius, secs, col, stop, null);
        }
    }
}
