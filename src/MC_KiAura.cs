using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarneNo
{
    /// <summary>Charging aura — three layers of upward-streaming flame tongues.
    /// Every tongue is a camera-facing additive strip, swayed and streaked upward by
    /// noise, with sparks rising inside and a glowing disc on the ground.
    /// Layers: 0 a dense base body, 1 broad inner sheets, 2 sparse outer wisps;
    /// opacity builds outward. Colour is the character's aura over a white-hot core,
    /// and electric bolts crackle into it. Quality scales counts and crackle rate.</summary>
    public class MC_KiAura : MonoBehaviour
    {
        private const int Segs = 9;
        private readonly List<Tongue> tongues = new List<Tongue>();
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color> cols = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();
        private readonly Color[] layerCol = new Color[3];
        private static readonly float[] LayerStrength = { 0.32f, 0.55f, 0.75f };
        private DataHandler data;
        private MC_FormLook.Look look;
        private Mesh mesh;
        private ParticleSystem sparks;
        private GameObject groundGo;
        private MeshRenderer groundMr;
        private MaterialPropertyBlock groundBlock;
        private float born;
        private float bottom = -1f, top = 0.8f, half = 0.45f;
        private float nextSize;
        private float nextCrackle;
        private float groundY;

        private class Tongue
        {
            public int layer;      // 0 base body, 1 inner sheets, 2 outer wisps
            public float across;   // -1..1 around the aura's radius
            public float seed;
            public float speed;
            public float length, width;
        }

        public void Init(DataHandler d, MC_FormLook.Look l)
        {
            data = d; look = l;
            born = Time.time;
            float Q = Mathf.Clamp(MC_CombatHooks.Quality, 0.4f, 1f);
            // White-hot core mixed into the character's colour for the base body; the
            // outer wisps take a hotter version of the colour.
            Color w = l.aura;
            // Squaring each channel leaves full channels at 1 and pushes partial ones down, so (1,
            // 0.5, 0.2) becomes (1, 0.25, 0.04).
            Color hotCore = new Color(w.r * w.r, w.g * w.g, w.b * w.b);
            layerCol[0] = Color.Lerp(w, hotCore, 0.55f);
            layerCol[1] = w;
            layerCol[2] = MC_FxPlus.Hot(w, 0.72f);
            // Base body is skipped at the lowest series quality; inner sheets are the
            // most numerous, outer wisps follow.
            int[] counts = { MC_SeriesLook.Quality == 0 ? 0 : 7, 9, 7 };
            for (int layer = 0; layer < 3; layer++)
            {
                // Layers with a zero count stay empty; all others keep at least 3 tongues. With Q
                // clamped to 0.4, 9 becomes 4 and 7 becomes 3.
                int n = counts[layer] == 0 ? 0 : Mathf.Max(3, Mathf.RoundToInt(counts[layer] * Q));
                for (int i = 0; i < n; i++)
                {
                    // Each tongue gets its own slot of the -1..1 span with random jitter inside
                    // it, so tongues never bunch up. Later layers are narrower: 1.15, 0.97, 0.79.
                    // For example, n = 9, i = 0 and jitter 0.5 give about -0.89 × 1.15 ≈ -1.02.
                    float across = Mathf.Lerp(-1f, 1f, (i + Random.Range(0.2f, 0.8f)) / n) * (1.15f - layer * 0.18f);
                    tongues.Add(new Tongue
                    {
                        layer = layer, across = across,
                        seed = Random.Range(0f, 100f), speed = Random.Range(2.4f, 3.8f) + layer * 0.6f,
                        length = layer == 0 ? Random.Range(1.0f, 1.2f)
                                 : layer == 1 ? Random.Range(0.9f, 1.1f) : Random.Range(0.72f, 0.9f),
                        width = layer == 0 ? Random.Range(0.6f, 0.85f)
                                 : layer == 1 ? Random.Range(0.38f, 0.52f) : Random.Range(0.2f, 0.3f),
                    });
                }
            }

            mesh = new Mesh { name = "MC_KiAura", hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.SoftLine, true);
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;

            // Live glowing ground: a flat additive disc at the feet that breathes with
            // the charge.
            groundGo = new GameObject("MC_KiAuraGround");
            groundGo.transform.SetParent(transform, false);
            groundGo.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            groundGo.AddComponent<MeshFilter>().sharedMesh = MC_FxPlus.Quad;
            groundMr = groundGo.AddComponent<MeshRenderer>();
            groundMr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.GlowTex, true);
            groundMr.shadowCastingMode = ShadowCastingMode.Off; groundMr.receiveShadows = false;
            groundBlock = new MaterialPropertyBlock();

            MakeSparks();

            // Building the first frame here avoids one frame drawn at the default size.
            if (data != null && data.mainRig != null && data.unit != null) { Measure(); LateUpdate(); }
        }

        private void MakeSparks()
        {
            GameObject s = new GameObject("MC_KiSparks");
            s.transform.SetParent(transform, false);
            // Box shapes emit along local +Z. Rotating -90° on X points that axis, and the box's
            // hFull depth, straight up.
            s.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            sparks = s.AddComponent<ParticleSystem>();
            // The system is stopped and cleared so that all configuration applies before any
            // particle is emitted. Play() at the end starts it.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sparks.main;
            main.loop = true; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(MC_FxPlus.Hot(look.aura, 0.8f), MC_FxPlus.Hot(look.aura, 0.4f));
            // Negative gravity makes sparks keep rising instead of falling.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.3f);
            // World space lets sparks already emitted trail behind a moving fighter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 150;
            var em = sparks.emission;
            em.rateOverTime = 30f * look.auraSize * MC_CombatHooks.Particles;
            var sh = sparks.shape;
            sh.shapeType = ParticleSystemShapeType.Box;    // scaled each Measure()
            var col = sparks.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(MC_FxPlus.FadeGradient());
            var pr = s.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch; pr.velocityScale = 0.05f; pr.lengthScale = 1.2f;
            pr.sharedMaterial = MC_FxPlus.Mat(MC_FxPlus.GlowTex, true);
            pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            sparks.Play();
        }

        private void Measure()
        {
            Vector3 rig = data.mainRig.position;
            // A floor of 0.5 keeps a collapsed or zero scale from shrinking the column to nothing.
            float s = Mathf.Max(0.5f, data.unit.transform.lossyScale.y);
            // The column grows from the floor through the torso up to just above the
            // head, clamped to a sensible range relative to the unit's scale.
            groundY = MC_PFx.Ground(rig).y;
            // bottom is relative to the rig and stays between 1.4s and 0.4s below it, even when
            // the ground probe lands far away.
            bottom = Mathf.Clamp(groundY - rig.y, -1.4f * s, -0.4f * s);
            float headTop = data.head != null ? data.head.position.y - rig.y + 0.3f * s : 0.9f * s;
            // The column is at least 0.9s and at most 3.5s tall. With the defaults (-1 to 0.8), h
            // = 1.8 and half ≈ 0.47.
            top = Mathf.Clamp(headTop, bottom + 0.9f * s, bottom + 3.5f * s);
            half = (top - bottom) * 0.26f;
            if (sparks != null)
            {
                float hFull = top - bottom;
                var sh = sparks.shape;
                sh.scale = new Vector3(half * 2.2f, half * 1.2f, hFull * 0.5f);
                sparks.transform.localPosition = Vector3.up * (bottom + hFull * 0.3f);
                var main = sparks.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(hFull * 1.4f, hFull * 2.6f);
            }
        }

        private void LateUpdate()
        {
            if (data == null || data.mainRig == null || data.unit == null || mesh == null) return;
            Camera cam = MC_CombatHud.Cam();
            if (cam == null) return;
            // Re-measuring every 0.3 s, not every frame, keeps the ground and head lookups cheap.
            if (Time.time >= nextSize) { nextSize = Time.time + 0.3f; Measure(); }

            Vector3 rig = data.mainRig.position;
            transform.position = rig;
            // An identity rotation keeps local axes equal to world axes, because the vertices
            // below are built from world directions.
            transform.rotation = Quaternion.identity;

            // Camera-facing frame — aura arcs always face whoever is watching.
            Vector3 fwd = cam.transform.forward;
            Vector3 viewDir = new Vector3(fwd.x, 0f, fwd.z);
            // When the camera looks almost straight up or down, forward has no usable horizontal
            // part, so its up vector supplies the facing.
            if (viewDir.sqrMagnitude < 0.01f) viewDir = new Vector3(cam.transform.up.x, 0f, cam.transform.up.z);
            viewDir.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, viewDir).normalized;

            // Layer 0 is the emitting body itself; layer 1 climbs higher; layer 2, the
            // outer edge, comes and goes. auraSize grows the whole thing.
            float h = top - bottom;
            float len = h * 1.45f * look.auraSize;
            float halfW = half * Mathf.Lerp(1f, look.auraSize, 0.5f);
            // Everything fades in over the first moments of the charge — a gradual
            // blossom rather than pop-in — and follows the form's look: a lower alpha
            // dims the aura, a higher one brightens it.
            float grow = Mathf.Clamp01((Time.time - born) / 0.3f)
                         * Mathf.Clamp(look.auraAlpha / 0.5f, 0.4f, 1.6f);
            float t = Time.time;
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            foreach (var tg in tongues)
            {
                // Strips are pushed away from the camera along viewDir: layer 0 by 0.95·halfW,
                // layer 2 by 0.55·halfW.
                Vector3 basePos = Vector3.up * (bottom + 0.02f * h) + viewDir * (halfW * (0.95f - tg.layer * 0.2f));
                float across = tg.across;
                float sway = 0.7f + 0.45f * Mathf.PerlinNoise(t * tg.speed, tg.seed);
                // Edge tongues are shorter: across = ±1 leaves 65 % of the length.
                float totalLen = len * tg.length * sway * (1f - 0.35f * across * across);
                float currentX = (Mathf.PerlinNoise(t * 1.7f + tg.seed, 0.5f) - 0.5f) * 2f * halfW * 0.35f;
                float strength = LayerStrength[tg.layer] * grow;
                Color lc = layerCol[tg.layer];
                int vStart = verts.Count;
                for (int i = 0; i <= Segs; i++)
                {
                    float u = i / (float)Segs;
                    // lean is zero at the root and the tip and peaks mid-way, so each tongue bows
                    // outward and curls back.
                    float lean = Mathf.Pow(Mathf.Sin(Mathf.PI * u), 0.8f) * (1f - 0.3f * u);
                    float cx = across * halfW * (0.45f + lean + 0.25f * u * u)
                               + currentX * Mathf.Pow(u, 1.5f)
                               + Mathf.Sin(t * 6f + tg.seed * 7f + u * 4f) * halfW * 0.06f * u;
                    float wv = halfW * tg.width * Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.65f)) * (1f + 0.15f * Mathf.Sin(t * 11f + tg.seed));
                    Vector3 c = basePos + right * cx + Vector3.up * (totalLen * u);
                    float flick = 0.7f + 0.3f * Mathf.Sin(u * 9f - t * (12f + tg.speed) + tg.seed * 5f);
                    // Alpha ramps in over the first 12 % of the strip and reaches zero at the tip,
                    // so both ends stay soft.
                    float a = Mathf.Clamp01(u / 0.12f) * Mathf.Pow(1f - u, 1.2f) * flick * strength;
                    Color col = new Color(lc.r, lc.g, lc.b, Mathf.Clamp01(a));
                    verts.Add(c - right * (wv * 0.5f));
                    verts.Add(c + right * (wv * 0.5f));
                    cols.Add(col); cols.Add(col);
                    uvs.Add(new Vector2(u, 0f)); uvs.Add(new Vector2(u, 1f));
                    if (i > 0)
                    {
                        // Each row adds a left/right vertex pair. q and q+1 are the previous row
                        // and q+2 and q+3 the current one, making two triangles per segment.
                        int q = vStart + (i - 1) * 2;
                        tris.Add(q);     tris.Add(q + 2); tris.Add(q + 1);
                        tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                    }
                }
            }
            // Clearing first drops the old triangles, so new vertex data never meets indices from
            // the previous frame.
            mesh.Clear();
            mesh.SetVertices(verts); mesh.SetColors(cols); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0, true);

            // Ground disc — breathes under the grown aura area, tinted by the aura and
            // faded in with it.
            groundGo.transform.position = new Vector3(rig.x, Mathf.Min(groundY, rig.y) + 0.05f, rig.z);
            groundGo.transform.localScale = Vector3.one * (halfW * 5f);
            float gDisc = 0.8f + 0.2f * Mathf.Sin(t * 7f);
            Color lt = look.aura;
            // Disc alpha swings between 0.27 and 0.45 times grow.
            groundBlock.SetColor("_TintColor", new Color(lt.r * 0.5f, lt.g * 0.5f, lt.b * 0.5f, 0.45f * gDisc * grow));
            groundMr.SetPropertyBlock(groundBlock);
            Crackle(right, h, halfW);
        }

        private void Crackle(Vector3 right, float h, float halfW)
        {
            bool tooth = look.bolts.a > 0f;
            // Without a bolt colour, crackle is skipped entirely below quality 0.5.
            if (Time.time < nextCrackle || (!tooth && MC_CombatHooks.Quality < 0.5f)) return;
            // The tooth barks in a fast volley of short-lived forks lit in its own
            // colour; the default ki keeps an occasional pale crackle.
            nextCrackle = Time.time
                + (tooth ? Random.Range(0.07f, 0.18f) : Random.Range(0.6f, 1.6f))
                  / Mathf.Max(0.5f, MC_CombatHooks.Quality);
            Vector3 a = transform.position + Vector3.up * (bottom + h * Random.Range(0.15f, 1.1f))
                        + right * (Random.Range(-1f, 1f) * halfW * 1.1f);
            Vector3 b = a + Random.insideUnitSphere * h * 0.3f + Vector3.up * h * 0.12f;
            Color bc = tooth ? look.bolts : MC_FxPlus.Hot(look.aura, 0.8f);
            using (MC_FxStyle.ClassicOnly())
                MC_Vfx.Lightning(a, b, bc, tooth ? 0.04f : 0.03f, 0.12f, 5, 0.25f);
        }

        private void OnDestroy()
        {
            // The mesh is HideAndDontSave, so it is not freed with the object and must be
            // destroyed here.
            if (mesh != null) Destroy(mesh);
            if (sparks != null)
            {
                sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Detaching lets the sparks outlive this object. The 0.8 s delay exceeds the 0.6 s
                // maximum lifetime, so live sparks can fade out.
                sparks.transform.SetParent(null, true);
                Destroy(sparks.gameObject, 0.8f);
            }
        }
    }
}
