// Stand-in for the core plug-in (garneno.unitcreator): MC_Fx3, MC_Waves and MC_ProjFx — the core's
// punch, fireball, flame jet, air blast, ice and spike effects, the heat-haze rings, and the frame
// (projection) look's panels, ghosts, shards and colours.
using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Fx3
    {
        static readonly Color Ice = new Color(0.75f, 0.92f, 1f, 0.85f);
        static readonly Color Stone = new Color(0.45f, 0.4f, 0.36f);

        public static void Punch(Vector3 at, Vector3 dir, Color col, float size = 1f)
        {
            Vector3 d = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
            MC_FxPlus.Glow(at, col, size, 0.15f, false);
            MC_FxRework.Ring(at, d, col, 0.2f * size, 1.2f * size, 0.25f);
            MC_FxPlus.Streaks(at, col, Mathf.RoundToInt(4 + 4 * size), 6f * size, 0.2f, 0.04f);
        }

        public static void Fireball(Vector3 at, float size, Color col)
        {
            MC_FxPlus.Glow(at, col, size * 2f, 0.35f, false);
            MC_Vfx.Burst(at, col, Mathf.RoundToInt(20 * Mathf.Max(0.5f, size)), 4f * size, 0.4f * size, 0.6f, -0.3f, size * 0.3f);
            MC_Vfx.Flash(at, col, 6f, size * 4f, 0.3f);
        }

        /// <summary>A cone of flame from a point along a direction.</summary>
        public static void FlameJet(Vector3 from, Vector3 dir, float length, float angle, Color col, float width, float life)
        {
            Vector3 d = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
            var ps = FxKit.Particles("MC_FlameJet", from, col, width, length / Mathf.Max(0.1f, life), life);
            ps.transform.rotation = Quaternion.LookRotation(d);
            var shape = ps.shape;
            shape.angle = angle * 0.5f;
            ps.Emit(Mathf.RoundToInt(10 + length * 4f));
            Object.Destroy(ps.gameObject, life + 0.2f);
            MC_FxPlus.Beam(new[] { from, from + d * length }, FxKit.Alpha(col, col.a * 0.5f), width, life, 0.4f);
        }

        public static void AirBlast(Vector3 from, Vector3 dir, float reach, float angle, Color col, float power)
        {
            Vector3 d = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
            for (int i = 1; i <= 3; i++)
            {
                float at = reach * i / 3f;
                float r = Mathf.Tan(angle * 0.5f * Mathf.Deg2Rad) * at;
                MC_FxRework.Ring(from + d * at, d, FxKit.Alpha(col, col.a * 0.5f), r * 0.5f, r, 0.2f + 0.1f * i);
            }
            MC_FxPlus.Streaks(from, col, Mathf.RoundToInt(6 + power * 4f), reach * 2f, 0.25f, 0.04f);
        }

        public static void IceCluster(Vector3 at, float size, float life, float delay = 0f)
        {
            for (int i = 0; i < 5; i++)
            {
                Vector3 lean = (Vector3.up + Random.insideUnitSphere * 0.5f).normalized;
                Spike(at + FxKit.Flat(Random.insideUnitSphere) * size * 0.4f, lean, size * Random.Range(0.6f, 1.2f), size * 0.3f, life, delay);
            }
        }

        public static void RockSpike(Vector3 at, float height, float width, float life)
        {
            var go = FxKit.Prim(PrimitiveType.Cube, "MC_RockSpike", at + Vector3.up * height * 0.5f, new Vector3(width, height, width), Stone);
            go.transform.rotation = Quaternion.Euler(Random.Range(-10f, 10f), Random.Range(0f, 360f), Random.Range(-10f, 10f));
            FxKit.Life(go, life, 0.8f);
        }

        /// <summary>An ice spike leaning along dir; it appears after delay and lasts life.</summary>
        public static void Spike(Vector3 at, Vector3 dir, float height, float width, float life, float delay = 0f)
        {
            if (delay > 0f) { MC_FxHost.Run(Later(delay, () => Spike(at, dir, height, width, life))); return; }
            Vector3 d = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.up;
            var go = FxKit.Prim(PrimitiveType.Cube, "MC_IceSpike", at + d * height * 0.5f, new Vector3(width, height, width), Ice);
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d);
            FxKit.Life(go, life, 0.8f);
        }

        static IEnumerator Later(float secs, System.Action act)
        {
            yield return new WaitForSeconds(secs);
            act();
        }

        /// <summary>A stretchy arm from the unit's hand out to a point and back; run as a coroutine.</summary>
        public static IEnumerator RubberPunch(DataHandler d, Vector3 at, Color col, float secs)
        {
            Transform hand = MC_FxRework.Hand(d, true);
            if (hand == null) yield break;
            var lr = FxKit.Line("MC_RubberArm", new[] { hand.position, hand.position }, col, 0.15f);
            float t0 = Time.time, half = Mathf.Max(0.02f, secs);
            while (hand != null && Time.time < t0 + half * 2f)
            {
                float t = (Time.time - t0) / half;
                float k = t <= 1f ? t : 2f - t;
                lr.SetPosition(0, hand.position);
                lr.SetPosition(1, Vector3.Lerp(hand.position, at, k));
                yield return null;
            }
            Object.Destroy(lr.gameObject);
        }
    }

    public static class MC_Waves
    {
        /// <summary>A heat-haze ring: a faint ring that grows to radius over life.</summary>
        public static void Ring(Vector3 at, float radius, float life, float strength)
        {
            var ring = MC_FxRework.RingPiece(at, Vector3.up, new Color(1f, 1f, 1f, Mathf.Clamp01(strength * 2f)), radius * 0.1f, radius, life);
            ring.name = "MC_WaveRing";
        }

        public static void Haze(Vector3 at, float size, float life)
        {
            var h = MC_FxPlus.Piece("MC_Haze", MC_Stands.Sphere, MC_FxPlus.GlowTex, new Color(1f, 1f, 1f, 0.08f), at, Quaternion.identity, life);
            h.from = Vector3.one * size * 0.5f;
            h.to = Vector3.one * size;
        }
    }

    public static class MC_ProjFx
    {
        public static readonly Color Blue = new Color(0.35f, 0.6f, 1f);
        public static readonly Color CounterCol = new Color(1f, 0.35f, 0.3f);
        public static readonly Color RewindCol = new Color(0.75f, 0.5f, 1f);

        static Material frameMat, crackedMat;

        public static Material FrameMat { get { return frameMat ?? (frameMat = FxKit.Mat(new Color(0.6f, 0.8f, 1f, 0.35f), MC_FxPlus.HexTex)); } }

        public static Material CrackedMat
        {
            get
            {
                if (crackedMat != null) return crackedMat;
                crackedMat = FxKit.Mat(new Color(0.8f, 0.9f, 1f, 0.5f), MC_FxMat.Tex("shock"));
                return crackedMat;
            }
        }

        /// <summary>The shutter click of a frame taken: a small white flash.</summary>
        public static void Click(Vector3 at)
        {
            MC_FxPlus.Glow(at, Color.white, 0.6f, 0.08f, true);
        }

        /// <summary>A see-through frame panel standing at a point for some seconds; caller may turn it.</summary>
        public static GameObject Panel(Vector3 at, float width, float height, float life)
        {
            var go = new GameObject("MC_FramePanel");
            go.transform.position = at;
            go.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(FrameMat);
            go.transform.localScale = new Vector3(width, height, 1f);
            FxKit.Life(go, life, 0.6f);
            return go;
        }

        public static void Glass(Vector3 at)
        {
            Shards(at, Vector3.one * 0.2f, new Color(0.85f, 0.95f, 1f, 0.8f), 8, 3f);
        }

        public static void Shards(Vector3 at, Vector3 size, Color col, int count, float speed)
        {
            var root = FxKit.Obj("MC_Shards", at);
            for (int i = 0; i < count; i++)
            {
                var s = FxKit.Prim(PrimitiveType.Cube, "MC_Shard", at + Random.insideUnitSphere * 0.2f,
                                   Vector3.Scale(size, new Vector3(Random.Range(0.5f, 1f), Random.Range(0.5f, 1f), 0.1f)), col);
                s.transform.rotation = Random.rotation;
                var bit = s.AddComponent<MC_RockBit>();
                bit.vel = Random.onUnitSphere * speed + Vector3.up * speed * 0.5f;
                bit.spin = Random.insideUnitSphere * 400f;
                bit.life = 1.2f;
                s.transform.SetParent(root.transform, true);
            }
            Object.Destroy(root, 1.3f);
        }

        public static void FilmStrip(Vector3 from, Vector3 to, Color col, float life)
        {
            float len = Vector3.Distance(from, to);
            int n = Mathf.Clamp(Mathf.RoundToInt(len / 1.2f), 1, 30);
            for (int i = 0; i <= n; i++)
            {
                var p = Panel(Vector3.Lerp(from, to, (float)i / n) + Vector3.up * 0.9f, 0.9f, 1.3f, life);
                if (to != from) p.transform.rotation = Quaternion.LookRotation(FxKit.Side(to - from));
                p.GetComponent<MeshRenderer>().sharedMaterial.color = FxKit.Alpha(col, 0.4f);
            }
        }

        /// <summary>A ghost of a unit at a pose, offset and facing a way, fading over life.</summary>
        public static void Ghost(Unit unit, Vector3 at, Quaternion rot, Vector3 offset, Color col, float life, float fadeIn,
                                 bool outline = false, int frames = 0)
        {
            if (unit == null) return;
            MC_FxPlus.GhostUnit(unit, at - unit.transform.position + offset, col, life);
            if (outline) MC_FxPlus.Glow(at + offset + Vector3.up, col, 1.2f, Mathf.Min(life, 0.2f), true);
        }

        public static void GhostHere(DataHandler d, Color col, float life, float alpha, bool frame = false)
        {
            if (d == null || d.unit == null) return;
            MC_FxPlus.GhostUnit(d.unit, Vector3.zero, FxKit.Alpha(col, Mathf.Clamp01(alpha * 3f)), life);
            if (frame) Panel(FxKit.Pos(d), 1f, 1.6f, life);
        }
    }
}
