// Stand-in for the core plug-in (garneno.unitcreator): MC_FxRework, the core's reworked effect set —
// rings, smoke, vortices, novas, body and hand effects, the named move effects, and the dressings
// of beams and waves. Each builds plain engine objects from its inputs (mostly through MC_FxPlus
// and MC_Vfx) that are gone at the end of their life.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_FxRework
    {
        static readonly Color Fire = new Color(1f, 0.45f, 0.1f);
        static readonly Color Frost = new Color(0.7f, 0.9f, 1f);
        static readonly Color Dust = new Color(0.55f, 0.5f, 0.45f, 0.6f);

        /// <summary>Runs an effect coroutine on the effect host.</summary>
        public static Coroutine Go(IEnumerator routine)
        {
            return MC_FxHost.Run(routine);
        }

        // ---------- body helpers ----------

        /// <summary>A unit's hand (right or left), or its body when it has none.</summary>
        public static Transform Hand(DataHandler d, bool right)
        {
            if (d == null) return null;
            Transform h = right ? d.rightHand : d.leftHand;
            if (h != null) return h;
            return d.mainRig != null ? d.mainRig.transform : d.unit != null ? d.unit.transform : null;
        }

        public static Vector3 Head(DataHandler d)
        {
            if (d == null) return Vector3.zero;
            return d.head != null ? d.head.position : FxKit.Pos(d) + Vector3.up * 0.8f;
        }

        /// <summary>The unit's size factor (its scale), 1 for a normal unit.</summary>
        public static float Scale(DataHandler d)
        {
            if (d == null || d.unit == null) return 1f;
            Vector3 s = d.unit.transform.localScale;
            return Mathf.Max(0.1f, (s.x + s.y + s.z) / 3f);
        }

        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>Points on an arc around centre in the plane of forward and up, from one angle to another.</summary>
        public static Vector3[] Arc(Vector3 centre, Vector3 forward, Vector3 up, float radius, float fromDeg, float toDeg, int points)
        {
            points = Mathf.Max(2, points);
            Vector3 f = forward.normalized;
            Vector3 side = Vector3.Cross(up, f).normalized;
            var pts = new Vector3[points];
            for (int i = 0; i < points; i++)
            {
                float a = Mathf.Lerp(fromDeg, toDeg, (float)i / (points - 1)) * Mathf.Deg2Rad;
                pts[i] = centre + (f * Mathf.Cos(a) + side * Mathf.Sin(a)) * radius;
            }
            return pts;
        }

        // ---------- rings, discs, smoke ----------

        public static MC_FxAnim RingPiece(Vector3 at, Vector3 normal, Color col, float from, float to, float life)
        {
            Quaternion rot = Quaternion.FromToRotation(Vector3.forward, normal.sqrMagnitude > 0f ? normal : Vector3.up);
            var ring = MC_FxPlus.Piece("MC_Ring", MC_FxPlus.Quad, MC_FxPlus.RingTex, col, at, rot, life);
            ring.from = Vector3.one * from * 2f;
            ring.to = Vector3.one * to * 2f;
            ring.inFrac = 0.02f;
            ring.outFrac = 0.5f;
            return ring;
        }

        public static void Ring(Vector3 at, Vector3 normal, Color col, float from, float to, float life)
        {
            RingPiece(at, normal, col, from, to, life);
        }

        /// <summary>A flat glowing disc; the caller places it and owns its life.</summary>
        public static GameObject Disc(Color col, float size)
        {
            return FxKit.Prim(PrimitiveType.Cylinder, "MC_Disc", Vector3.zero, new Vector3(size, 0.01f, size), col);
        }

        public static void Smoke(Vector3 at, Color col, float life, float radius, float count)
        {
            var ps = FxKit.Puff("MC_Smoke", at, col, Mathf.Clamp(Mathf.RoundToInt(count), 1, 200), 1f, 0.6f + radius * 0.2f, life, -0.05f);
            var shape = ps.shape;
            shape.radius = radius;
        }

        public static void Poof(Vector3 at, float size)
        {
            FxKit.Puff("MC_Poof", at, new Color(0.9f, 0.9f, 0.9f, 0.7f), Mathf.RoundToInt(10 * Mathf.Max(0.3f, size)), 2f * size, 0.5f * size, 0.5f);
        }

        public static void Steam(Vector3 at, float size, float secs)
        {
            var ps = FxKit.Puff("MC_Steam", at, new Color(0.95f, 0.95f, 1f, 0.5f), Mathf.RoundToInt(20 * Mathf.Max(0.3f, size)), 1.5f, 0.6f * size, secs, -0.2f);
            var shape = ps.shape;
            shape.radius = size;
        }

        public static void Cube(Vector3 at, float size, Color col, float life)
        {
            var go = FxKit.Prim(PrimitiveType.Cube, "MC_FxCube", at, Vector3.one * size, col);
            go.transform.rotation = UnityEngine.Random.rotation;
            FxKit.Life(go, life, 0.3f);
        }

        public static void Vortex(Vector3 at, Color col, float radius, float secs, bool inward = false)
        {
            for (int i = 0; i < 3; i++)
            {
                float r = radius * (1f - i * 0.25f);
                var ring = RingPiece(at + Vector3.up * (0.1f + i * 0.3f), Vector3.up, col, inward ? r : r * 0.3f, inward ? r * 0.2f : r, secs);
                ring.spin = (i % 2 == 0 ? 1f : -1f) * 240f;
            }
        }

        public static void FireNova(Vector3 at, float radius, Color col)
        {
            MC_FxPlus.Shockwave(at, 0.2f, radius, col, 0.5f);
            MC_Vfx.Burst(at + Vector3.up * 0.3f, col, Mathf.RoundToInt(20 + radius * 6f), radius * 3f, 0.3f, 0.5f, -0.2f, radius * 0.2f);
            MC_Vfx.Flash(at + Vector3.up, col, 6f, radius * 2f, 0.3f);
        }

        public static void FrostWave(Vector3 at, float radius)
        {
            MC_FxPlus.Shockwave(at, 0.2f, radius, Frost, 0.6f);
            for (int i = 0; i < 6; i++)
            {
                float a = i * 60f;
                Vector3 p = at + Quaternion.Euler(0f, a, 0f) * Vector3.forward * radius * 0.7f;
                MC_Fx3.Spike(p, Vector3.up, radius * 0.5f, 0.3f, 1.5f);
            }
        }

        public static void BigBang(Vector3 at, float radius, Color col)
        {
            MC_FxPlus.Glow(at, Color.white, radius, 0.4f, false);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.5f, radius * 2f, col, 0.8f);
            RingPiece(at, Vector3.up, col, 0.2f, radius * 1.5f, 0.6f);
            MC_Vfx.Burst(at, col, 60, radius * 3f, 0.4f, 0.8f);
            MC_Vfx.Flash(at, col, 12f, radius * 4f, 0.5f);
        }

        public static void Strike(Vector3 at, Color col, float size)
        {
            MC_Vfx.Lightning(at + Vector3.up * 12f * size, at, col, 0.1f * size, 0.25f, 10, 0.6f * size);
            MC_FxPlus.Shockwave(at, 0.1f, size * 1.5f, col, 0.4f);
            MC_Vfx.Flash(at + Vector3.up, col, 8f, 4f * size, 0.2f);
        }

        public static void Ribbon(Vector3[] points, Color col, float width, float life)
        {
            MC_FxPlus.Beam(points, col, width, life, 0.4f);
        }

        public static void FireRibbon(Vector3 from, Vector3 to, Vector3 side, Color col)
        {
            var pts = new Vector3[9];
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i / 8f;
                pts[i] = Vector3.Lerp(from, to, t) + side * Mathf.Sin(t * Mathf.PI * 2f) * 0.3f;
            }
            MC_FxPlus.Beam(pts, col, 0.25f, 0.4f, 0.3f);
            MC_FxPlus.Beam(pts, MC_FxPlus.Hot(col, 0.6f), 0.08f, 0.3f, 0.3f);
        }

        public static void SpiralHit(Vector3 at, Vector3 dir, Color col)
        {
            Vector3 d = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
            Vector3 side = FxKit.Side(d), up = Vector3.Cross(d, side);
            var pts = new Vector3[24];
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i / 23f, a = t * Mathf.PI * 4f;
                pts[i] = at - d * (1f - t) * 1.5f + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * 0.5f * (1f - t);
            }
            MC_FxPlus.Beam(pts, col, 0.08f, 0.35f, 0.3f);
            MC_FxPlus.Glow(at, col, 1f, 0.2f, false);
        }

        public static void SwirlOn(GameObject orb, Color col, float size, int count)
        {
            if (orb == null) return;
            // The swirl lives as long as the orb (it goes when the orb does), at most a minute.
            MC_FxSwirl.Make(orb.transform, col, size, size * 0.3f, 60f, count, 360f);
        }

        public static void Trench(GameObject orb, Color col, float width)
        {
            if (orb == null) return;
            MC_Vfx.Trail(orb.transform, col, width, 1.2f, 30f);
        }

        // ---------- fields ----------

        public static void PoisonFx(Vector3 at, float radius, float secs, Color col)
        {
            MC_FxPlus.GroundGlow(null, at, FxKit.Alpha(col, 0.4f), radius * 2f, secs);
            var ps = FxKit.Stream("MC_PoisonFx", null, col, 10f + radius * 5f, secs, 0.4f, 0.5f, -0.05f, radius);
            ps.transform.position = at;
        }

        public static IEnumerator FieldEdge(Vector3 at, float radius, float secs, Color col, Func<bool> stop)
        {
            var lr = FxKit.Line("MC_FieldEdge", FxKit.Circle(at + Vector3.up * 0.05f, Vector3.up, radius, 48), col, 0.08f);
            float end = Time.time + secs;
            while (lr != null && Time.time < end && (stop == null || !stop())) yield return null;
            if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
        }

        public static void WindSphere(Vector3 at, float radius, float secs, Color col)
        {
            var s = MC_FxPlus.Piece("MC_WindSphere", MC_Stands.Sphere, MC_FxPlus.GlowTex, FxKit.Alpha(col, col.a * 0.4f), at, Quaternion.identity, secs);
            s.from = Vector3.one * radius * 0.5f;
            s.to = Vector3.one * radius * 2f;
            s.spin = 300f;
        }

        public static void Petals(Vector3 at, float radius, float secs, Color col)
        {
            var ps = FxKit.Stream("MC_Petals", null, col, 20f, secs, 0.15f, 1f, 0.1f, radius);
            ps.transform.position = at + Vector3.up;
        }

        public static void WallRise(Vector3 at, Vector3 dir, Color col)
        {
            Vector3 d = Flat(dir);
            var wall = FxKit.Prim(PrimitiveType.Cube, "MC_WallRise", at + Vector3.up, new Vector3(4f, 2f, 0.4f), col);
            wall.transform.rotation = Quaternion.LookRotation(d);
            FxKit.Life(wall, 3f, 0.7f);
            MC_Rocks.Burst(at, 8, 4f, 0.2f);
        }

        // ---------- units ----------

        public static void OnBurn(DataHandler d, float secs)
        {
            if (d == null || d.mainRig == null) return;
            MC_FxPlus.Flames(d.mainRig.transform, Fire, secs, 25f, 1.5f, 0.3f, 0.4f);
        }

        public static void BlinkOut(DataHandler d, Color col)
        {
            Vector3 at = FxKit.Pos(d);
            MC_FxPlus.Glow(at, col, 1.5f, 0.2f, false);
            MC_Vfx.Burst(at, col, 16, 4f, 0.12f, 0.3f);
        }

        public static void BlinkIn(DataHandler d, Color col)
        {
            Vector3 at = FxKit.Pos(d);
            MC_FxPlus.Glow(at, col, 1.5f, 0.2f, false, false, false, false, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.1f, 1.2f, col, 0.3f);
        }

        public static void Hardening(DataHandler d, float secs)
        {
            if (d == null || d.unit == null) return;
            Go(MC_FxPlus.TintBody(d.unit, new Color(0.1f, 0.1f, 0.12f), secs, 0.8f));
        }

        public static void Arise(Vector3 at, Color col)
        {
            MC_FxPlus.Pillar(MC_PFx.Ground(at), col, 0.5f, 3f, 0.8f);
            MC_Vfx.Burst(at, col, 24, 3f, 0.2f, 0.7f, -0.5f, 0.3f);
        }

        public static void ChokeFx(DataHandler d, float secs)
        {
            if (d == null || d.mainRig == null) return;
            var ring = RingPiece(d.mainRig.position + Vector3.up * 0.4f, Vector3.up, new Color(0.4f, 0.1f, 0.6f), 0.4f, 0.25f, secs);
            ring.follow = d.mainRig.transform;
            ring.offset = Vector3.up * 0.4f;
        }

        public static void CleaveFx(DataHandler d, Vector3 dir, Color col)
        {
            if (d == null) return;
            Vector3 at = FxKit.Pos(d);
            Vector3 side = FxKit.Side(dir);
            for (int i = -1; i <= 1; i++)
                MC_FxPlus.Beam(new[] { at - side + Vector3.up * (i * 0.4f + 1f), at + side + Vector3.up * (i * 0.4f - 1f) }, col, 0.06f, 0.3f, 0.3f);
        }

        public static IEnumerator Crackle(DataHandler d, Transform hand, Color col, float secs)
        {
            return MC_FxPlus.Crackle(hand != null ? hand : d != null && d.mainRig != null ? d.mainRig.transform : null, col, secs, 0.05f, 0.4f);
        }

        /// <summary>Ghost copies of a unit left behind every so often for some seconds.</summary>
        public static IEnumerator Afterimages(DataHandler d, Color col, float secs, float every)
        {
            float end = Time.time + secs;
            while (d != null && d.unit != null && Time.time < end)
            {
                MC_FxPlus.GhostUnit(d.unit, Vector3.zero, col, Mathf.Max(0.15f, every * 3f));
                yield return new WaitForSeconds(Mathf.Max(0.02f, every));
            }
        }

        /// <summary>Motes rising around a transform for some seconds.</summary>
        public static IEnumerator Rising(Transform on, Color col, float secs, bool ring)
        {
            if (on == null) yield break;
            if (ring) Ring(MC_PFx.Ground(on.position), Vector3.up, col, 0.2f, 1.2f, secs);
            var ps = FxKit.Stream("MC_Rising", on, col, 30f, secs, 0.12f, 2f, -0.5f, 0.5f);
            float end = Time.time + secs;
            while (ps != null && Time.time < end) yield return null;
        }

        public static IEnumerator Speedster(DataHandler d, float secs, Color col)
        {
            if (d == null || d.mainRig == null) yield break;
            MC_Vfx.Trail(d.mainRig.transform, col, 0.4f, 0.4f, secs);
            float end = Time.time + secs;
            while (MC_PFx.Alive(d) && Time.time < end)
            {
                MC_Vfx.Lightning(d.mainRig.position, d.mainRig.position + UnityEngine.Random.onUnitSphere * 0.8f, col, 0.03f, 0.1f, 4, 0.1f);
                yield return new WaitForSeconds(0.1f);
            }
        }

        // ---------- named moves ----------

        public static void DashDress(string move, Vector3 from, Vector3 to, Color col)
        {
            var lr = FxKit.Line("MC_Dash_" + move, new[] { from, to }, col, 0.4f);
            FxKit.Life(lr, 0.35f, 0.2f);
            MC_FxPlus.Streaks(from, col, 6, 4f, 0.25f, 0.05f);
        }

        public static void Raikoho(Vector3 at, float radius, Color col)
        {
            for (int i = 0; i < 5; i++)
                Strike(at + new Vector3(UnityEngine.Random.Range(-radius, radius), 0f, UnityEngine.Random.Range(-radius, radius)), col, 1f);
            MC_FxPlus.Shockwave(at, 0.3f, radius, col, 0.6f);
        }

        public static void Dragon(Vector3 from, Vector3 to, Color col)
        {
            var pts = new Vector3[20];
            Vector3 side = FxKit.Side(to - from);
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i / 19f;
                pts[i] = Vector3.Lerp(from, to, t) + side * Mathf.Sin(t * Mathf.PI * 3f) * 2f;
            }
            MC_FxPlus.Beam(pts, col, 1f, 0.8f, 0.5f);
            MC_FxPlus.Beam(pts, MC_FxPlus.Hot(col, 0.7f), 0.3f, 0.6f, 0.5f);
            MC_Vfx.Flash(to, col, 10f, 8f, 0.4f);
        }

        public static IEnumerator StormSky(Vector3 at, float scale)
        {
            var sky = MC_FxPlus.Piece("MC_StormSky", MC_FxPlus.Quad, MC_FxPlus.GlowTex, new Color(0.2f, 0.2f, 0.25f, 0.7f),
                                      at + Vector3.up * 15f, Quaternion.Euler(90f, 0f, 0f), 3f * scale);
            sky.from = sky.to = Vector3.one * 20f * scale;
            float end = Time.time + 3f * scale;
            while (Time.time < end)
            {
                Vector3 p = at + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f)) * scale;
                MC_Vfx.Lightning(p + Vector3.up * 15f, p, new Color(0.8f, 0.85f, 1f), 0.08f, 0.15f, 10, 0.8f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        public static IEnumerator ChibakuFx(Vector3 at, float radius, float secs)
        {
            Vector3 core = at + Vector3.up * radius * 2f;
            var ball = MC_FxPlus.Piece("MC_Chibaku", MC_Stands.Sphere, MC_FxPlus.GlowTex, new Color(0.2f, 0.15f, 0.1f), core, Quaternion.identity, secs);
            ball.from = Vector3.one * 0.3f;
            ball.to = Vector3.one * radius;
            float end = Time.time + secs;
            while (Time.time < end)
            {
                Vector3 p = MC_PFx.Ground(at + UnityEngine.Random.insideUnitSphere * radius * 2f);
                FxKit.Life(FxKit.Line("MC_ChibakuPull", new[] { p, core }, Dust, 0.05f), 0.3f, 0.3f);
                yield return new WaitForSeconds(0.15f);
            }
        }

        public static IEnumerator DismantleFx(Vector3 at, Vector3 dir, float reach, int count, Color col)
        {
            Vector3 d = Flat(dir);
            for (int i = 0; i < count; i++)
            {
                Vector3 p = at + d * UnityEngine.Random.Range(0.5f, reach) + Vector3.up * UnityEngine.Random.Range(0.3f, 2f);
                Vector3 s = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 180f), d) * FxKit.Side(d);
                MC_FxPlus.Beam(new[] { p - s, p + s }, col, 0.05f, 0.25f, 0.2f);
                yield return new WaitForSeconds(0.04f);
            }
        }

        public static IEnumerator WorldSlashFx(Vector3 at, Vector3 dir, float reach)
        {
            Vector3 d = Flat(dir);
            Vector3 side = FxKit.Side(d);
            Vector3 mid = at + d * reach * 0.5f + Vector3.up;
            MC_FxPlus.Beam(new[] { mid - side * reach * 0.5f, mid + side * reach * 0.5f }, Color.white, 0.15f, 0.5f, 0.2f);
            yield return new WaitForSeconds(0.1f);
            MC_FxPlus.Beam(new[] { mid - side * reach * 0.5f, mid + side * reach * 0.5f }, Color.black, 0.3f, 0.8f, 0.4f);
        }

        /// <summary>A spinning star thrown by the caller (which owns its life).</summary>
        public static GameObject Shuriken(Color col, float size)
        {
            var go = FxKit.Prim(PrimitiveType.Cube, "MC_Shuriken", Vector3.zero, new Vector3(size, 0.05f, size), col);
            var a = go.AddComponent<MC_FxAnim>();
            a.colour = col;
            a.from = a.to = go.transform.localScale;
            a.spin = 900f;
            a.inFrac = a.outFrac = 0f;
            a.life = float.MaxValue;
            return go;
        }

        public static MC_BeamDress BeamDress(string ability, Color col, float width, DataHandler caster)
        {
            return new MC_BeamDress(ability, col, width, caster);
        }

        public static MC_WaveDress WaveDress(string ability, Color col, float width)
        {
            return new MC_WaveDress(ability, col, width);
        }
    }

    /// <summary>Extra dressing of a beam: rings along it and a flare at its muzzle.</summary>
    public class MC_BeamDress
    {
        public readonly string ability;
        public readonly Color colour;
        public readonly float width;
        public readonly DataHandler caster;
        readonly List<GameObject> pieces = new List<GameObject>();
        float nextRing;

        public MC_BeamDress(string ability, Color col, float width, DataHandler caster)
        {
            this.ability = ability; colour = col; this.width = width; this.caster = caster;
        }

        public void Fire(Vector3 from, Vector3 dir)
        {
            MC_FxPlus.Glow(from, colour, width * 2.5f, 0.3f, false);
            MC_FxRework.Ring(from, dir, colour, width * 0.5f, width * 2f, 0.3f);
        }

        public void Tick(Vector3 from, Vector3 end)
        {
            if (Time.time < nextRing) return;
            nextRing = Time.time + 0.1f;
            Vector3 d = end - from;
            var ring = MC_FxRework.RingPiece(Vector3.Lerp(from, end, UnityEngine.Random.value), d, colour, width * 0.6f, width * 1.2f, 0.25f);
            pieces.Add(ring.gameObject);
        }

        public void Done()
        {
            foreach (GameObject g in pieces) if (g != null) UnityEngine.Object.Destroy(g);
            pieces.Clear();
        }
    }

    /// <summary>Extra dressing of a ground wave: a glow at its edge and dust behind it.</summary>
    public class MC_WaveDress
    {
        public readonly string ability;
        public readonly Color colour;
        public readonly float width;
        MC_FxAnim glow;
        float nextDust;

        public MC_WaveDress(string ability, Color col, float width)
        {
            this.ability = ability; colour = col; this.width = width;
        }

        public void Tick(Vector3 edge, Vector3 dir, Vector3 side, Func<int, Vector3> point)
        {
            if (glow == null)
            {
                glow = MC_FxPlus.Piece("MC_WaveDress", MC_FxPlus.Quad, MC_FxPlus.GlowTex, FxKit.Alpha(colour, 0.5f), edge, Quaternion.identity, 30f);
                glow.billboard = true;
                glow.from = glow.to = Vector3.one * width;
            }
            glow.transform.position = point != null ? point(6) : edge;
            if (Time.time >= nextDust)
            {
                nextDust = Time.time + 0.1f;
                FxKit.Puff("MC_WaveDust", MC_PFx.Ground(edge), new Color(0.6f, 0.55f, 0.5f, 0.5f), 4, 1f, 0.4f, 0.5f);
            }
        }

        public void Done()
        {
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
        }
    }
}
