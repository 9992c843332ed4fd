/*
 * Builds and caches faceted rock meshes and one shared stone/broken material pair, then spawns
 * rocks from them, optionally with a tinted rim shell. It also layers decals, dust, rock bursts,
 * shockwaves and camera shake from other FX helpers into crack, pillar and ground-force effects.
 * Erupt is a coroutine that rumbles, raises a pillar and its ring of boulders from below ground,
 * calls an optional callback at impact, then sinks and destroys them. EarthPillar runs a crack
 * toward a target and then yields Erupt with a damage callback. Squash routes every hit on a unit
 * through one MC_Squash2 component, which merges overlapping hits into a single timed scale
 * squash.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GarneNo
{
    // ---- MC_Crush2 ------------------------------------------------
    //  Crush-family FX: shared meshes and materials, cracks, pillars,
    //  boulders and ground shockwaves.
    public static class MC_Crush2
    {
        static MC_KitRunner R => MC_AbilityKit.Runner;

        // ---- mesh bank (built once per name) -----------------------
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        internal static Mesh Get(string name)
        {
            // The `&& m` test uses Unity's object truth check, so a cached mesh that has been
            // destroyed is rebuilt rather than returned.
            if (meshes.TryGetValue(name, out Mesh m) && m) return m;
            // Names missing from the mesh data fall back to a rock chosen by the name's hash code;
            // that result is not stored in this cache.
            if (!MC_Crush2Mesh.All.TryGetValue(name, out var d)) return MC_Rocks.Get(name.GetHashCode());
            // Every index becomes its own vertex, so no two triangles share a vertex and
            // RecalculateNormals gives flat, faceted shading; the vertex count equals the stone
            // plus broken index counts.
            Vector3[] v = new Vector3[d.stone.Length + d.broken.Length];
            int[] ts = new int[d.stone.Length], tb = new int[d.broken.Length];
            int n = 0;
            for (int i = 0; i < d.stone.Length; i++)
            {
                // d.v is a flat x,y,z float array, so stone index 5 reads d.v[15], d.v[16] and
                // d.v[17].
                int k = d.stone[i] * 3;
                v[n] = new Vector3(d.v[k], d.v[k + 1], d.v[k + 2]);
                ts[i] = n++;
            }
            for (int i = 0; i < d.broken.Length; i++)
            {
                int k = d.broken[i] * 3;
                v[n] = new Vector3(d.v[k], d.v[k + 1], d.v[k + 2]);
                tb[i] = n++;
            }
            // Submesh 0 holds the stone faces and submesh 1 the broken faces, matching the order
            // of the two materials from Mats().
            m = new Mesh { name = "MC_Crush2_" + name, hideFlags = HideFlags.HideAndDontSave, vertices = v, subMeshCount = 2 };
            m.SetTriangles(ts, 0);
            m.SetTriangles(tb, 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            meshes[name] = m;
            return m;
        }

        // One stone/broken material pair, shared by every rock.
        static Material[] mats;
        internal static readonly Color Dust = new Color(0.55f, 0.48f, 0.4f, 0.75f);
        /// <summary>
        /// Cel is fixed to false, so the non-cel colours and a gloss of 0.06 are what every rock
        /// gets.
        /// </summary>
        static class Look { public static bool Cel => false; public static Color Stone => Cel ? new Color(0.50f, 0.44f, 0.38f) : new Color(0.44f, 0.40f, 0.36f); public static Color Broken => Cel ? new Color(0.30f, 0.25f, 0.22f) : new Color(0.30f, 0.27f, 0.25f); public static float Gloss => Cel ? 0f : 0.06f; }
        static Material[] Mats()
        {
            // Both materials are rebuilt together if the array is missing or either one has been
            // destroyed.
            if (mats == null || !mats[0] || !mats[1])
            {
                Shader sh = Shader.Find("Standard") ?? Shader.Find("Diffuse");
                mats = new Material[2];
                Color[] cols = { Look.Stone, Look.Broken };
                for (int i = 0; i < 2; i++)
                {
                    mats[i] = new Material(sh) { color = cols[i], hideFlags = HideFlags.HideAndDontSave };
                    // Gloss is set only when the chosen shader exposes _Glossiness, so the Diffuse
                    // fallback just keeps its colour.
                    if (mats[i].HasProperty("_Glossiness")) mats[i].SetFloat("_Glossiness", Look.Gloss);
                }
            }
            return mats;
        }

        /// <summary>
        /// Each call creates a new GameObject that the caller must destroy. Mesh and materials are
        /// shared, so editing the renderer's shared materials changes every rock.
        /// </summary>
        public static GameObject Rock(string mesh, Vector3 pos, Quaternion rot, Vector3 scale, Color? rim = null)
        {
            GameObject o = new GameObject("MC_Crush2Rock");
            o.transform.SetPositionAndRotation(pos, rot);
            o.transform.localScale = scale;
            o.AddComponent<MeshFilter>().sharedMesh = Get(mesh);
            o.AddComponent<MeshRenderer>().sharedMaterials = Mats();
            if (rim.HasValue) Rim(o, rim.Value);
            return o;
        }

        /// <summary>
        /// Rim materials are cached per colour, and the whole cache is cleared once it holds more
        /// than 40 entries before the next one is added.
        /// </summary>
        static readonly Dictionary<Color, Material> rims = new Dictionary<Color, Material>();
        static readonly Material[] rimPair = new Material[2];
        public static void Rim(GameObject rock, Color colour)
        {
            if (!rims.TryGetValue(colour, out Material m) || !m)
            {
                m = new Material(MC_FxPlus.Mat(Texture2D.whiteTexture, true)) { hideFlags = HideFlags.HideAndDontSave };
                // The tint is the colour at 45% brightness with alpha 0.26, and it is applied only
                // when the shader has _TintColor.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(colour.r * 0.45f, colour.g * 0.45f, colour.b * 0.45f, 0.26f));
                if (rims.Count > 40) rims.Clear();
                rims[colour] = m;
            }
            GameObject r = new GameObject("MC_Crush2Rim");
            r.transform.SetParent(rock.transform, false);
            // The child reuses the rock's mesh at 1.1 times its size, so it forms a shell just
            // outside the rock. The same material goes on both submeshes, so stone and broken
            // faces get one rim colour.
            r.transform.localScale = Vector3.one * 1.1f;
            r.AddComponent<MeshFilter>().sharedMesh = rock.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer mr = r.AddComponent<MeshRenderer>();
            rimPair[0] = m;
            rimPair[1] = m;
            mr.sharedMaterials = rimPair;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // ---- small holds -------------------------------------------
        static string Pick(string kind, int count) => $"{kind}{Random.Range(0, count)}";

        // a ground fracture decal with a dust and rock burst
        public static void Crack(Vector3 ground, float size, float life = 12f)
        {
            // With size 1 this places a 2.6-wide decal, 10 dust particles and 5 rocks; the dust
            // and rock counts come from 6 + 4 and 3 + 2.
            MC_Decals.Place(ground, "crack", new Color(0.1f, 0.07f, 0.05f, 0.92f), size * 2.6f, life);
            MC_Vfx.Burst(ground + Vector3.up * 0.1f, Dust, Mathf.RoundToInt(6 + size * 4), 2.5f + size, 0.35f + size * 0.15f, 0.7f, 0.4f, size * 0.6f);
            MC_Rocks.Burst(ground, Mathf.RoundToInt(3 + size * 2), 4f + size * 2f, 0.1f + size * 0.06f);
        }

        public static void Rip(Vector3 ground, float size)
        {
            // Rip is Crack with a 15 s decal plus a crater, a dust shockwave and a second, larger
            // rock burst.
            Crack(ground, size, 15f);
            MC_Vfx.Crater(ground, size * 0.45f);
            MC_FxPlus.Shockwave(ground, size * 0.3f, size * 1.6f, new Color(Dust.r, Dust.g, Dust.b, 0.5f), 0.4f);
            MC_Rocks.Burst(ground, Mathf.RoundToInt(5 + size * 3), 6f + size * 2f, 0.15f + size * 0.08f);
        }

        // ---- the one-shot rising pillar -----------------------------
        // Cracks first for `delay` seconds (time for the cast to be seen
        // coming), then the pillar breaks up out of the ground, holds,
        // and sinks back.  rise() is where a damage/knockback callback
        // slots in -- Erupt only owns the look.
        public static IEnumerator Erupt(Vector3 ground, float radius, float height,
                                        float delay, float hold, Color? rim = null, System.Action rise = null,
                                        Vector3 away = default, float lean = 6f)
        {
            // Radius and height are floored at 0.2 and 0.5 so tiny values still give a visible
            // pillar. The decal lasts hold + delay + 8 s, outliving the pillar.
            radius = Mathf.Max(0.2f, radius);
            height = Mathf.Max(0.5f, height);
            MC_Decals.Place(ground, "crack", new Color(0.1f, 0.07f, 0.05f, 0.92f), radius * 3.4f, hold + delay + 8f);
            float rumbleEnd = Time.time + delay;
            // The rumble bursts every 0.06 s until the delay ends; with a delay of 0 the loop does
            // not run.
            while (Time.time < rumbleEnd)
            {
                MC_Rocks.Burst(ground + Random.insideUnitSphere * radius * 0.5f, 2, 2.5f, 0.06f + radius * 0.04f);
                MC_Vfx.Burst(ground + Vector3.up * 0.05f, Dust, 3, 1.5f, 0.3f, 0.5f, 0.2f, radius * 0.6f);
                yield return new WaitForSeconds(0.06f);
            }
            // break up along the cast direction so the pillar tumbles
            // where it was aimed, not flat up
            Vector3 f = MC_AnimeKit.Flat(away);
            // A random yaw is applied first and the lean second. With a horizontal `away`, the
            // pillar leans `lean` degrees about the axis up × f, tipping its top toward f.
            // Otherwise it tilts randomly on x and z within ±lean.
            Quaternion tilt = (f.sqrMagnitude > 0.01f ? Quaternion.AngleAxis(lean, Vector3.Cross(Vector3.up, f.normalized))
                                                      : Quaternion.Euler(Random.Range(-lean, lean), 0, Random.Range(-lean, lean)))
                              * Quaternion.Euler(0, Random.Range(0, 360f), 0);
            Vector3 shape = new Vector3(radius * 2f, height / 1.2f, radius * 2f);
            // The pillar and its boulder ring rise and sink as one under
            // a single root, destroyed at hold + 3s.
            GameObject root = new GameObject("MC_Crush2Pillar");
            // The timer starts after the rumble and outlasts the roughly hold + 1.1 s animation.
            // The loops below test `root` each frame, so they end quietly if it is destroyed
            // first.
            Object.Destroy(root, hold + 3f);
            GameObject pillar = Rock(Pick("pillar", 3), Vector3.zero, Quaternion.identity, Vector3.one, rim);
            pillar.transform.SetParent(root.transform, false);
            pillar.transform.localRotation = tilt;
            pillar.transform.localScale = shape;
            // The boulder count is 3 + 2·radius, rounded and kept within 3 to 7; radius 1 gives 5.
            int count = Mathf.Clamp(Mathf.RoundToInt(3 + radius * 2), 3, 7);
            for (int i = 0; i < count; i++)
            {
                // Boulders are spaced evenly around the pillar with ±20° jitter and set at
                // 1.15·radius. The extra 25–45° rotation about up × dir leans each one outward.
                float yaw = 360f * i / count + Random.Range(-20f, 20f);
                Vector3 dir = Quaternion.AngleAxis(yaw, Vector3.up) * Vector3.forward;
                float s = radius * Random.Range(0.8f, 1.25f);
                GameObject b = Rock(Pick("boulder", 3),
                    dir * radius * 1.15f + Vector3.up * (s * 0.05f),
                    Quaternion.AngleAxis(Random.Range(25f, 45f), Vector3.Cross(Vector3.up, dir)) * Quaternion.Euler(0, yaw, 0),
                    new Vector3(s * 1.3f, s * 0.7f, s));
                b.transform.SetParent(root.transform, false);
            }
            float sunk = height * 1.1f;
            // The root starts 1.1·height below ground, so the whole group is hidden until the
            // rise.
            root.transform.position = ground - Vector3.up * sunk;

            // impact
            MC_Vfx.HitStop(0.03f);
            MC_CamShake.Shake(Mathf.Clamp(0.08f + radius * 0.08f, 0.08f, 0.35f), 0.2f);
            MC_Rocks.Burst(ground, Mathf.RoundToInt(6 + radius * 5), 8f + height, 0.12f + radius * 0.1f);
            MC_Vfx.Burst(ground + Vector3.up * 0.2f, Dust, Mathf.RoundToInt(14 + radius * 8), 4f + radius * 2f, 0.5f + radius * 0.25f, 0.9f, 0.5f, radius);
            MC_FxPlus.Shockwave(ground, radius * 0.6f, radius * 3.2f, new Color(Dust.r, Dust.g, Dust.b, 0.55f), 0.5f);
            MC_Waves.Ring(ground + Vector3.up * 0.4f, radius * 2.5f, 0.3f, 0.05f);
            MC_FxPlus.Streaks(ground + Vector3.up * 0.3f, new Color(0.45f, 0.4f, 0.34f), 6, 6f + height, 0.45f, 0.1f + radius * 0.05f);
            GameObject plume = new GameObject("MC_Crush2Dust") { transform = { position = ground + Vector3.up * 0.3f } };
            Object.Destroy(plume, 3f);
            MC_FxPlus.Puffs(plume.transform, new Color(0.5f, 0.45f, 0.38f, 0.5f), 0.5f, 30f * Mathf.Clamp(radius, 0.6f, 2f), 1f + radius * 0.6f, 0.9f);
            MC_Feel.PlayBass(ground);

            // The callback fires in the same frame as the impact effects, before the pillar has
            // moved.
            rise?.Invoke();
            float t0 = Time.time, up = 0.13f, down = up + 0.12f;
            while (root && Time.time < t0 + up + down)
            {
                float u = (Time.time - t0) / up;
                // For the first 0.13 s an ease-out lifts from -sunk to an overshoot of 6% of
                // height; over the next 0.12 s it settles back to 0. For height 3.2 (sunk 3.52,
                // overshoot 0.192), at u = 0.5 the factor is 0.75, giving -3.52 + 0.75·3.712 =
                // -0.736. Lerp clamps, so from 0.25 s until the loop ends at 0.38 s the position
                // stays at 0.
                float k = u < 1f ? Mathf.Lerp(-sunk, height * 0.06f, 1f - (1f - u) * (1f - u))
                                 : Mathf.Lerp(height * 0.06f, 0f, (u - 1f) * up / (down - up));
                root.transform.position = ground + Vector3.up * k;
                yield return null;
            }
            // Snaps to exact ground level, since the last frame of the loop may stop just short.
            if (root) root.transform.position = ground;
            yield return new WaitForSeconds(hold);
            if (!root) yield break;
            MC_Rocks.Burst(ground + Vector3.up * height, Mathf.RoundToInt(4 + radius * 3), 3f, 0.12f + radius * 0.08f);
            t0 = Time.time;
            while (root && Time.time < t0 + 0.75f)
            {
                float u = (Time.time - t0) / 0.75f;
                // The sink eases in with u², reaching -sunk after 0.75 s, while a small shake
                // fades out to zero.
                root.transform.position = ground + Vector3.down * (sunk * u * u) + Random.insideUnitSphere * 0.04f * (1f - u);
                if (Random.value < 0.3f) MC_Vfx.Burst(ground + Vector3.up * 0.1f, Dust, 2, 1.2f, 0.3f, 0.5f, 0.2f, radius);
                yield return null;
            }
            if (root) Object.Destroy(root);
        }

        // ---- Earth Pillar ----
        // A crack travels from the caster to the target, then a pillar
        // erupts under it.
        public static IEnumerator EarthPillar(MC_AbilityCtx c, DataHandler t, float damage, float launch = 20f)
        {
            // Nothing runs without a target, context and context data.
            if (!t || c == null || c.data == null) yield break;
            Vector3 me = c.Feet;
            Crack(me, 0.6f, 6f);
            MC_CamShake.Shake(0.1f, 0.15f);
            Vector3 dest = MC_PFx.Ground(t.mainRig.position);
            Vector3 dir = MC_AnimeKit.Flat(dest - me);
            float dist = dir.magnitude;
            // A target almost on top of the caster has no usable direction, so the caster's
            // forward is used instead.
            dir = dist > 0.01f ? dir / dist : c.Forward;
            // There is one crack step per 1.4 units, kept within 2 to 30. The whole travel takes
            // dist/40 s, clamped to 0.05–0.3 s and split evenly. For dist 14 that gives 10 steps
            // of 0.03 s.
            int steps = Mathf.Clamp(Mathf.RoundToInt(dist / 1.4f), 2, 30);
            float each = Mathf.Clamp(dist / 40f, 0.05f, 0.3f) / steps;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 live = MC_PFx.Alive(t) ? MC_PFx.Ground(t.mainRig.position) : dest;
                // Each point on the straight path is pulled toward the target's current ground
                // position with weight (i/steps)². At step 5 of 10 the pull is 25%; at the last
                // step it is 100%, so the crack ends under the target even if it moved.
                Vector3 at = MC_PFx.Ground(Vector3.Lerp(me + dir * (dist * i / steps), live, (float)i / steps * ((float)i / steps)));
                MC_Decals.Place(at, "crack", new Color(0.12f, 0.09f, 0.06f, 0.9f), 1.5f, 6f);
                MC_Vfx.Burst(at, Dust, 3, 2f, 0.25f, 0.4f, 1f, 0.3f);
                if (i % 2 == 0) MC_Rocks.Burst(at, 2, 3f, 0.08f);
                yield return new WaitForSeconds(each);
            }
            // re-read at the landing so a target that side-stepped the
            // travelling crack still eats the spike
            Vector3 g = MC_PFx.Alive(t) ? MC_PFx.Ground(t.mainRig.position) : dest;
            float dmg = damage;
            // The nested Erupt runs inside this coroutine, so EarthPillar ends only when the
            // pillar has sunk. The fixed pillar size, timing and 8° lean along the crack direction
            // are set here.
            yield return Erupt(g, 0.75f, 3.2f, 0.12f, 2f, null, () =>
            {
                Vector3 now = MC_PFx.Alive(t) ? MC_PFx.Ground(t.mainRig.position) : g;
                // The main target takes full damage only if it is still within 1.6 units
                // horizontally at impact. The push is its horizontal offset from the pillar,
                // doubled.
                if (MC_PFx.Alive(t) && Vector3.ProjectOnPlane(now - g, Vector3.up).magnitude < 1.6f)
                {
                    Squash(t, 0.25f, 0.3f, false);
                    MC_AnimeKit.Hurt(c, t, dmg, Vector3.ProjectOnPlane(now - g, Vector3.up) * 2f, launch);
                }
                // Any other foe within 2 units takes half damage and 60% launch, pushed outward at
                // 6.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, g, 2f))
                    if (f != t) MC_AnimeKit.Hurt(c, f, dmg * 0.5f, MC_AnimeKit.Flat(f.mainRig.position - g).normalized * 6f, launch * 0.6f);
            }, dir, 8f);
        }

        // ---- chunks ------------------------------------------------
        public static GameObject Boulder(Vector3 at, float size, Color? rim = null)
        {
            // Size is floored at 0.05, and each axis is jittered separately so boulders of the
            // same size still differ in shape.
            float r = Mathf.Max(0.05f, size);
            GameObject o = Rock(Pick("boulder", 3), at, Random.rotation, new Vector3(r * Random.Range(0.9f, 1.15f), r * Random.Range(0.85f, 1.1f), r * Random.Range(0.9f, 1.15f)), rim);
            o.name = "MC_Boulder";
            return o;
        }
        public static GameObject Chunk(Vector3 at, float radius, float depth, Color? rim = null)
        {
            // Depth is floored at 0.5 and only yaw is random, so a chunk stays upright.
            GameObject o = Rock("chunk", at, Quaternion.Euler(0, Random.Range(0, 360f), 0), new Vector3(radius, Mathf.Max(0.5f, depth), radius), rim);
            o.name = "MC_GroundChunk";
            return o;
        }

        // ---- ground force ------------------------------------------
        // A rising shockwave: no meteor, no heavens -- a diameter of
        // earth that blows out from the impact and scatters the bits.
        public static void Force(Vector3 ground, float size, Color tint)
        {
            // Size is floored at 0.5, and the tint is used with alpha 0.55 for the glow, inner
            // shockwave and ring.
            size = Mathf.Max(0.5f, size);
            Color c = new Color(tint.r, tint.g, tint.b, 0.55f);
            MC_Waves.Ring(ground + Vector3.up * 0.6f, size * 1.5f, 0.35f, 0.09f);
            MC_Waves.Haze(ground + Vector3.up * 1.0f, size * 1.8f, 0.5f);
            // needles of force piercing up out of the ground
            int spires = Mathf.Clamp(Mathf.RoundToInt(6 + size * 3), 6, 16);
            for (int i = 0; i < spires; i++)
            {
                Vector2 o = Random.insideUnitCircle * size * 0.9f;
                Vector3 b = ground + new Vector3(o.x, 0.1f, o.y);
                float h = Random.Range(3f, 6f);
                MC_FxPlus.Beam(new[] { b + Vector3.up * h, b }, new Color(1f, 1f, 1f, 0.35f), Random.Range(0.02f, 0.05f), 0.18f, 0.7f);
            }
            MC_FxPlus.Glow(ground + Vector3.up * 0.4f, c, size * 1.6f, 0.16f);
            MC_FxPlus.Shockwave(ground, size * 0.15f, size * 1.6f, c, 0.45f);
            MC_FxPlus.Shockwave(ground, size * 0.3f, size * 2.4f, new Color(Dust.r, Dust.g, Dust.b, 0.45f), 0.6f);
            MC_FxRework.Ring(ground + Vector3.up * 0.08f, Vector3.up, c, size * 0.4f, size * 1.3f, 0.35f);
            MC_Vfx.Crater(ground, size * 0.55f);
            MC_Decals.Place(ground, "crack", new Color(0.08f, 0.06f, 0.06f, 0.92f), size * 2.4f, 14f);
            // rock bits thrown up by the shockwave, moved by MC_RockBit
            int count = Mathf.Clamp(Mathf.RoundToInt((6 + size * 3) * MC_CombatHooks.Particles * MC_CombatHooks.Quality), 3, 16);
            for (int i = 0; i < count; i++)
            {
                Vector3 off = Quaternion.AngleAxis(i * 360f / count + Random.Range(-15f, 15f), Vector3.up) * Vector3.forward * size * Random.Range(1f, 1.6f);
                Vector3 b = MC_PFx.Ground(ground + off) + Vector3.up * 0.1f;
                GameObject o = MC_Rocks.Make(b, Random.Range(0.1f, 0.22f) * Mathf.Clamp(size * 0.6f, 0.6f, 1.6f));
                MC_RockBit r = o.AddComponent<MC_RockBit>();
                float t = Random.Range(0.3f, 0.45f);
                // Each bit starts at its offset and is given a horizontal velocity back toward the
                // impact point, covering that offset in t seconds, plus an upward speed of 9·t.
                r.vel = -off / t + Vector3.up * (18f * t * 0.5f);
                r.spin = Random.insideUnitSphere * 300f;
                r.ground = ground.y;
                r.life = Random.Range(0.9f, 1.4f);
                MC_FxBudget.Track(o);
            }
            MC_Feel.PlayBass(ground);
            MC_CamShake.Shake(Mathf.Clamp(0.12f + size * 0.06f, 0.12f, 0.45f), 0.25f);
            // anyone standing close enough is staggered by the rise
            float hurt = size * 0.9f;
            foreach (DataHandler d in MC_PFx.Units())
                if (MC_PFx.Alive(d))
                {
                    Vector3 rel = d.mainRig.position - ground;
                    // Any unit less than 3 units above the impact, including any below it, and
                    // within 0.9·size horizontally is squashed.
                    if (rel.y < 3f && Vector3.ProjectOnPlane(rel, Vector3.up).magnitude <= hurt) Squash(d, 0.45f, 0.35f, false);
                }
        }

        // ---- shared squash hold (one per unit, never doubles) -------
        public static void Squash(DataHandler d, float secs, float amount, bool around = false)
        {
            // Secs is clamped to 0.1–1 and amount to 0.05–0.45. An existing MC_Squash2 on the unit
            // is reused, so repeated hits merge instead of stacking scale changes.
            if (!d || !d.unit) return;
            (d.unit.GetComponent<MC_Squash2>() ?? d.unit.gameObject.AddComponent<MC_Squash2>())
                .Hit(Mathf.Clamp(secs, 0.1f, 1f), Mathf.Clamp(amount, 0.05f, 0.45f), around);
        }

        // Overflow: white bursts down off the unit.
        public static void OverflowAura(DataHandler d, float secs, float radius)
        {
            // A unit without a main rig gets no aura at all. The body tint is skipped only when
            // the unit reference is missing.
            if (d == null || d.mainRig == null) return;
            GameObject o = new GameObject("MC_OverflowAura");
            o.AddComponent<MC_OverflowAura>().Init(d, secs, radius);
            if (d.unit != null)
                MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, new Color(0.95f, 0.95f, 1f), secs, 0.45f, 1.5f, 0.75f));
            MC_Vfx.Stream(d.mainRig.transform, new Color(1f, 1f, 1f, 0.8f), 45f, secs, 0.18f, 3.5f, -0.6f, 0.45f);
            MC_Vfx.Stream(d.mainRig.transform, new Color(0.75f, 0.9f, 1f, 0.6f), 20f, secs, 0.12f, 4.5f, -0.8f, 0.35f);
            MC_Feel.RaiseDebris(MC_PFx.Ground(d.mainRig.position), Mathf.Clamp(radius * 0.4f, 0.6f, 1.6f), secs, 12);
            MC_Waves.Ring(d.mainRig.position, radius * 1.4f, 0.5f, 0.07f);
        }
    }

    // ---- held squash, one per unit ------------------------------
    public class MC_Squash2 : MonoBehaviour
    {
        /// <summary>
        /// This is the unit's scale before the current squash began; it is restored when the squash
        /// ends or the component is disabled.
        /// </summary>
        Vector3 baseScale;
        bool active;
        float start, holdUntil;
        float amount;
        bool around;

        public void Hit(float secs, float amt, bool squeeze)
        {
            // Only the first hit of a squash records the base scale and start time. Later
            // overlapping hits neither re-capture an already squashed scale nor restart the ramp.
            if (!active) { baseScale = transform.localScale; start = Time.time; amount = 0; holdUntil = 0; active = true; }
            // Overlapping hits keep the latest end time and the largest amount; the squeeze flag
            // comes from the most recent hit.
            holdUntil = Mathf.Max(holdUntil, Time.time + secs);
            amount = Mathf.Max(amount, amt);
            around = squeeze;
            enabled = true;
        }

        void Update()
        {
            // The component disables itself when idle, so Update stops running until the next hit.
            if (!active) { enabled = false; return; }
            float now = Time.time, amt;
            if (now < holdUntil)
            {
                // During the hold, the squash ramps in over 0.08 s from the first hit, with a 6%
                // wobble at 60 rad/s.
                amt = amount * Mathf.Clamp01((now - start) / 0.08f) * (1f + Mathf.Sin(now * 60f) * 0.06f);
            }
            else
            {
                float u = (now - holdUntil) / 0.4f;
                if (u >= 1f) { transform.localScale = baseScale; active = false; amount = 0; enabled = false; return; }
                // After the hold, the squash decays over 0.4 s as a cosine of 1.25 cycles under a
                // (1-u)² envelope. It swings through negative values, briefly stretching the unit
                // before settling.
                amt = amount * Mathf.Cos(u * Mathf.PI * 2.5f) * (1f - u) * (1f - u);
            }
            // With amount 0.3, a flat squash scales x and z by 1.18 and y by 0.7; the uniform
            // squeeze scales all axes by 0.82.
            transform.localScale = around
                ? baseScale * (1f - amt * 0.6f)
                : new Vector3(baseScale.x * (1f + amt * 0.6f), baseScale.y * (1f - amt), baseScale.z * (1f + amt * 0.6f));
        }

        /// <summary>
        /// Restores the base scale if the component is disabled mid-squash. The normal finish
        /// clears `active` first, so it does not restore twice.
        /// </summary>
        void OnDisable() { if (active) { transform.localScale = baseScale; active = false; } }
    }
}
