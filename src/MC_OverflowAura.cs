/*
 * Draws a timed aura around a unit: seven tapered line streams spiral upward from the ground
 * around the unit's rig and are recoloured every frame, while separate timers add haze, ground
 * rings, rising pebbles and small rainbow bolts. Init must run first to set the unit, lifetime and
 * radius and to create the lines. Update then rebuilds each stream through the shared pts buffer
 * and destroys the object once the unit or its rig is gone, the unit is no longer alive, or the
 * time is up.
 */
using UnityEngine;

namespace GarneNo
{
    public class MC_OverflowAura : MonoBehaviour
    {
        private const int Streams = 7, Points = 9;
        private readonly LineRenderer[] lines = new LineRenderer[Streams];
        private readonly float[] phase = new float[Streams], reach = new float[Streams];
        private readonly Vector3[] pts = new Vector3[Points];
        private DataHandler d;
        private float end, radius, nextRing, nextHaze, nextPebble, nextBolt, born;
        /// <summary>
        /// Static, so it is built once and shared by every aura's lines: width 0.3 at the root,
        /// full width a quarter of the way along, zero at the tip.
        /// </summary>
        private static AnimationCurve taper;

        public void Init(DataHandler unit, float secs, float r)
        {
            // Lifetime is at least 0.5 s and radius at least 1, so Init(unit, 0f, 0.2f) still
            // lasts half a second with rings of radius 1.
            d = unit; born = Time.time; end = Time.time + Mathf.Max(0.5f, secs); radius = Mathf.Max(1f, r);
            if (taper == null) taper = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0f));
            for (int i = 0; i < Streams; i++)
            {
                Color col = Color.HSVToRGB(i / (float)Streams, 0.3f, 1f); col.a = 0.55f;
                LineRenderer lr = MC_PFx.NewLine("MC_OverflowStream", col, 0.09f, Points);
                lr.widthCurve = taper; lr.transform.SetParent(transform, true);
                lines[i] = lr; phase[i] = i * 0.9f + Random.value; reach[i] = Random.Range(0.32f, 0.5f);
            }
        }

        private void Update()
        {
            if (d == null || d.mainRig == null || !MC_PFx.Alive(d) || Time.time >= end) { Destroy(gameObject); return; }
            float t = Time.time;
            // Ramps in over 0.3 s after Init and out over the last 0.4 s; for example, 0.2 s
            // before the end it gives 1 × 0.5 = 0.5.
            float fade = Mathf.Clamp01((t - born) / 0.3f) * Mathf.Clamp01((end - t) / 0.4f);
            Vector3 pos = d.mainRig.position, gd = MC_PFx.Ground(pos);
            // Rig height above ground, clamped to 0.6–3, sets how high the stream tips climb:
            // ground + 0.5 + 1.9·hh.
            float hh = Mathf.Clamp(pos.y - gd.y, 0.6f, 3f);
            for (int i = 0; i < Streams; i++)
            {
                LineRenderer lr = lines[i]; if (lr == null) continue;
                // Streams sit about 51.4° apart and sway ±25°; w advances each stream's own phase
                // at 3.2 rad/s.
                float az = i * (360f / Streams) + Mathf.Sin(t * 0.7f + i) * 25f, w = phase[i] + t * 3.2f;
                for (int j = 0; j < Points; j++)
                {
                    // f runs from 0 at the root to 1 at the tip, so each stream turns 70° further
                    // around and its radius shrinks to 65% of reach, plus a small wobble.
                    float f = j / (float)(Points - 1);
                    float a = (az + f * 70f + Mathf.Sin(w - f * 4f) * 18f) * Mathf.Deg2Rad;
                    float r = reach[i] * (1f - f * 0.35f) + Mathf.Sin(w * 1.3f - f * 6f) * 0.06f;
                    float y = gd.y + 0.1f + f * (hh * 1.9f + 0.4f);
                    pts[j] = new Vector3(pos.x + Mathf.Cos(a) * r, y, pos.z + Mathf.Sin(a) * r);
                }
                // pts is reused for every stream and is fully rewritten before each call.
                lr.SetPositions(pts);
                Color c = Color.HSVToRGB(Mathf.Repeat(i / (float)Streams + t * 0.15f, 1f), 0.28f, 1f);
                // Only the start colour carries the fade; the tip is always transparent white.
                c.a = (0.35f + 0.2f * Mathf.Sin(w * 0.8f)) * fade; lr.startColor = c; lr.endColor = new Color(1f, 1f, 1f, 0f);
            }

            // The timers start at zero, so every effect fires on the first Update.
            if (t >= nextHaze) { nextHaze = t + 0.35f; MC_Waves.Haze(pos + Vector3.up * 0.5f, 2.4f, 0.5f); }
            if (t >= nextRing)
            {
                nextRing = t + 0.55f;
                Color c = Color.HSVToRGB(Mathf.Repeat(t * 0.2f, 1f), 0.25f, 1f); c.a = 0.3f;
                MC_FxRework.Ring(gd + Vector3.up * 0.05f, Vector3.up, c, 0.5f, radius, 0.8f);
                if (Random.value < 0.5f) MC_FxRework.Ring(pos + Vector3.up * Random.Range(-0.3f, 0.6f), Vector3.up, new Color(1f, 1f, 1f, 0.22f), 0.5f, 0.9f, 0.45f);
            }
            if (t >= nextPebble && !MC_FxBudget.Slow)   // pebbles shot skyward from the surrounding ground
            {
                // A higher quality gives shorter gaps: quality 1 or above gives 0.09 s, and 0.25
                // or below gives 0.36 s.
                nextPebble = t + 0.09f / Mathf.Clamp(MC_CombatHooks.Quality, 0.25f, 1f);
                Vector2 c = Random.insideUnitCircle * radius * 0.8f;
                Vector3 g = MC_PFx.Ground(pos + new Vector3(c.x, 0f, c.y));
                GameObject rock = MC_Rocks.Make(g + Vector3.up * 0.05f, Random.Range(0.05f, 0.15f), new Color(0.9f, 0.9f, 1f));
                MC_RockBit rb = rock.AddComponent<MC_RockBit>();
                rb.vel = Vector3.up * Random.Range(1.2f, 2.8f); rb.gravity = -1.2f;
                rb.spin = Random.insideUnitSphere * 120f; rb.ground = g.y - 10f; rb.life = Random.Range(1.2f, 2f);
                MC_FxBudget.Track(rock);
            }
            if (t >= nextBolt)   // little rainbow dust bolts shooting out of it
            {
                // The random gap of 0.25–0.6 s keeps the bolts irregular.
                nextBolt = t + Random.Range(0.25f, 0.6f);
                Vector3 s = pos + Random.onUnitSphere * 0.4f;
                MC_MobKit.RainbowBolt(s, s + Random.onUnitSphere * 0.8f + Vector3.up * 0.4f, 0.025f);
            }
        }
    }

}
