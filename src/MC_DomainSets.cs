using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Domain set dressing, built only from staged meshes: the void's eye with ink in the sky,
    /// the pillar shrine, the giant hands. Mirrored copies reflect under the water floors.
    /// Every piece is cosmetic - missing mesh, shader or bundle means the plain floor stays.
    /// </summary>
    public static class MC_DomainSets
    {
        private static Material water;
        /// <summary>
        /// True only when the mesh resolves, regardless of its other pieces.
        /// </summary>
        public static bool Has(string model) { return MC_Kits3Domain.Mesh(model) != null; }

        private static Material Water
        {
            get
            {
                // Built once and rebuilt if destroyed. Queue 1950 draws it before ordinary opaque
                // geometry at 2000, and the hide flags keep it out of saved scenes.
                if (water == null) water = new Material(MC_Kits3Domain.Mat(false)) { name = "MC_DomainSetsWater", renderQueue = 1950, hideFlags = HideFlags.HideAndDontSave };
                return water;
            }
        }

        private static readonly Dictionary<string, Material> reflect = new Dictionary<string, Material>();

        // one cached reflect material per tint and fade height
        private static Material Reflect(Color tint, float fadeHeight)
        {
            // A text key, so an equal tint and height reuse one material. A destroyed entry is
            // rebuilt.
            string skey = tint.ToString() + fadeHeight;
            Material material;
            if (reflect.TryGetValue(skey, out material) && material != null) return material;
            var shader = MC_FxMat.Bundled("UCPP/ToonReflect");
            // Without the shader, callers simply skip mirrors.
            if (shader == null) return null;
            material = new Material(shader) { name = "MC_DomainSetsReflect", hideFlags = HideFlags.HideAndDontSave };
            material.SetColor("_Color", tint);
            material.SetFloat("_FadeHeight", fadeHeight);
            reflect[skey] = material;
            return material;
        }

        private static Transform WaterFloor(string model, Transform root, float radius, MeshRenderer floor, Color film)
        {
            // Lifted 0.03 so it lies above the plain floor instead of in its plane, and kept at
            // 0.985 of the radius so it stays inside the edge.
            var piece = MC_Kits3Domain.Spawn(model, root, new Vector3(0f, 0.03f, 0f), Quaternion.identity, radius * 0.985f, false);
            if (piece == null) return null;
            piece.GetComponent<MeshRenderer>().sharedMaterial = Water;
            if (floor != null) MC_DomainFx.Tint(floor, film);
            return piece;
        }

        // a second copy of a mesh mirrored below the plane, fading out by the given height
        private static void Mirror(string model, Transform root, Vector3 at, Quaternion rot, float scale, Color tint, float fadeHeight)
        {
            var material = Reflect(tint, fadeHeight);
            if (material == null) return;
            var flip = new GameObject("MC_DomainSetsMirror");
            flip.transform.SetParent(root, false);
            // The -1 y scale flips everything under this parent, so a copy placed at height 2
            // appears at -2.
            flip.transform.localScale = new Vector3(1f, -1f, 1f);
            var copy = MC_Kits3Domain.Spawn(model, flip.transform, at, rot, scale, false);
            if (copy != null) copy.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>The eye over a dark sea with ink trails crossing the sky.</summary>
        public static bool Void(MC_DomainScene scene, Transform root, float radius, Vector3 back, MeshRenderer floor, out Vector3 heart)
        {
            // Radius 20 puts the eye 9 units back along `back` and 7.6 up.
            heart = back * radius * 0.45f + Vector3.up * radius * 0.38f;
            if (!Has("void_eye")) return false;
            var face = Quaternion.LookRotation(-heart.normalized, Vector3.up);
            float size = radius * 0.32f;
            MC_Kits3Domain.Spawn("void_eye", root, heart, face, size, false);
            // the halo floats just inside the eye and spins so it reads alive
            var halo = MC_Kits3Domain.Spawn("void_halo", root, heart - heart.normalized * 0.05f, face, size, false);
            // The halo sits 0.05 closer to the centre than the eye.
            if (halo != null)
            {
                var spin = halo.gameObject.AddComponent<MC_K3Spin>();
                spin.axis = Vector3.forward;
                spin.speed = 7f;
            }
            // the sea is near-black with dark film over it: the stock shader would shade it bright
            if (WaterFloor("void_floor", root, radius, floor, new Color(0f, 0f, 0.02f, 0.25f)) != null)
                Mirror("void_eye", root, heart, face, size, new Color(0.45f, 0.55f, 0.9f, 0.55f), 100f);
            // ink clouds fixed in the sky, with comets flowing out of the pupil (MC_DomainInkFlow)
            float inkSize = Mathf.Clamp(radius / 12f, 0.5f, 2.2f);
            // Radius 24 gives an ink size of 2, and radius 3 clamps to 0.5.
            for (int i = 0; i < 7; i++)
            {
                // Slots 0-6 spread from -84° to 84° around `back`, each jittered by up to 10°.
                float yaw = (i - 3) * 28f + UnityEngine.Random.Range(-10f, 10f);
                float pitch = UnityEngine.Random.Range(10f, 34f) * Mathf.Deg2Rad;
                // These lie on a dome at 0.86 of the radius, with the height further squashed by
                // 0.8.
                var at = Quaternion.AngleAxis(yaw, Vector3.up) * back * Mathf.Cos(pitch) * radius * 0.86f
                       + Vector3.up * Mathf.Sin(pitch) * radius * 0.8f * 0.86f;
                var rot = Quaternion.LookRotation(-at.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, UnityEngine.Random.value * 360f);
                MC_Kits3Domain.Spawn(i % 2 == 0 ? "void_ink_a" : "void_ink_b", root, at, rot,
                    inkSize * UnityEngine.Random.Range(1.8f, 3.2f), false);
            }
            var flow = root.gameObject.AddComponent<MC_DomainInkFlow>();
            flow.scene = scene;
            flow.radius = radius;
            flow.from = heart;
            flow.size = inkSize;
            // Quality is clamped to 0.4-1, so there are 9 to 22 comets.
            flow.count = Mathf.RoundToInt(22f * Mathf.Clamp(MC_CombatHooks.Quality, 0.4f, 1f));
            return true;
        }

        /// <summary>The shrine: a water floor with pillars reflected under it.</summary>
        public static bool Shrine(Transform root, float radius, Vector3 back, float s, MeshRenderer floor, Color mirrorTint)
        {
            if (!Has("shrine_water")) return false;
            if (WaterFloor("shrine_water", root, radius, floor, new Color(0.08f, 0f, 0.01f, 0.25f)) == null) return false;
            // pillars ringed behind, turned at random, with a second model every third
            // so the ring isn't just one shape repeated
            int pairs = Mathf.RoundToInt(10f * Mathf.Clamp(MC_CombatHooks.Quality, 0.6f, 1f));
            // Quality is clamped to 0.6-1, giving 6 to 10 pillars. With 10, the angles step 28°
            // from 40° to 292° off `back`.
            for (int i = 0; i < pairs; i++)
            {
                var where = Quaternion.AngleAxis(40f + i * (280f / pairs) + UnityEngine.Random.Range(-6f, 6f), Vector3.up)
                    * back * radius * UnityEngine.Random.Range(0.72f, 0.86f);
                var lean = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
                float scale = s * UnityEngine.Random.Range(1.2f, 1.5f);
                // Slots 1, 4 and 7 use the second model.
                string model = i % 3 == 1 ? "shrine_pillar_b" : "shrine_pillar";
                // Mirrored only when the pillar itself spawned.
                if (MC_Kits3Domain.Spawn(model, root, where, lean, scale, true) != null)
                    Mirror(model, root, where, lean, scale, mirrorTint, 10f);
            }
            // bone piles scattered over the floor
            for (int i = 0; i < 9; i++)
            {
                // A ring between 0.35 and 0.75 of the radius, which keeps the centre clear.
                var dir = UnityEngine.Random.insideUnitCircle.normalized * radius * UnityEngine.Random.Range(0.35f, 0.75f);
                var at = new Vector3(dir.x, 0.02f, dir.y);
                MC_Kits3Domain.Spawn("bone_pile", root, at,
                    Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), s * UnityEngine.Random.Range(1f, 1.6f), true);
            }
            return true;
        }

        /// <summary>Eight giant hands clutching over the edge of the tile floor.</summary>
        public static bool Hands(MC_DomainScene scene, Transform root, float radius, MeshRenderer floor)
        {
            if (!Has("hand_giant")) return false;
            // The floor is tinted only when the hands floor spawned.
            if (MC_Kits3Domain.Spawn("hands_floor", root, new Vector3(0f, 0.03f, 0f), Quaternion.identity, radius * 0.985f, false) != null && floor != null)
                MC_DomainFx.Tint(floor, new Color(0.05f, 0.03f, 0.08f, 0.2f));
            // eight clutching hands facing inward, slightly uneven: spacing and size
            const float HandAt = 0.78f;
            // Radius 20 places the hands 15.6 out at scale about 1.16, varied by -8% to +6%.
            const float HandScale = 0.058f;
            for (int i = 0; i < 8; i++)
            {
                // ±0.1 of a slot is ±4.5°.
                var dir = Quaternion.AngleAxis((i + UnityEngine.Random.Range(-0.1f, 0.1f)) / 8f * 360f, Vector3.up) * Vector3.forward;
                var face = Quaternion.LookRotation(-dir, Vector3.up);
                var hand = MC_Kits3Domain.Spawn("hand_giant", root, dir * radius * HandAt, face, radius * HandScale * UnityEngine.Random.Range(0.92f, 1.06f), true);
                // Every hand uses the same mesh, so one failed spawn ends the loop.
                if (hand == null) break;
                // the hands close over the domain's lifetime
                var closing = hand.gameObject.AddComponent<MC_DomainClose>();
                // The floor of 1 keeps MC_DomainClose from dividing by zero.
                closing.seconds = Mathf.Max(1f, scene.seconds);
                closing.phase = UnityEngine.Random.value * 10f;
            }
            // small hands reaching up through the floor, wiggling
            float handSize = Mathf.Clamp(radius / 10f, 0.6f, 2.2f);
            // Quality is clamped to 0.5-1, giving 13 to 26 small hands.
            int count = Mathf.RoundToInt(26f * Mathf.Clamp(MC_CombatHooks.Quality, 0.5f, 1f));
            for (int i = 0; i < count; i++)
            {
                var dir = UnityEngine.Random.insideUnitCircle.normalized * radius * UnityEngine.Random.Range(0.3f, 0.72f);
                // Set 0.05 below the floor so they emerge through it.
                var at = new Vector3(dir.x, -0.05f, dir.y);
                var reach = MC_Kits3Domain.Spawn("hand_reach", root, at,
                    Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), handSize * UnityEngine.Random.Range(0.75f, 1.3f), true);
                if (reach == null) break;
                var bend = reach.gameObject.AddComponent<MC_DomainWiggle>();
                bend.speed = UnityEngine.Random.Range(1.2f, 2.4f);
                bend.amount = UnityEngine.Random.Range(6f, 12f);
            }
            return true;
        }
    }

    /// <summary>Slowly closes a hand over the given seconds, with a slight sway.</summary>
    public class MC_DomainClose : MonoBehaviour
    {
        public float seconds = 8f;
        public float phase;
        public float open = -6f;
        public float closed = 18f;

        private Quaternion start;
        private float born;

        /// <summary>
        /// The rotation is taken at Start, so the closing is relative to the spawned pose.
        /// </summary>
        private void Start() { start = transform.localRotation; born = Time.time; }

        private void Update()
        {
            // A seconds value of zero would divide by zero.
            float t = Mathf.Clamp01((Time.time - born) / seconds);
            t = t * t * (3f - 2f * t); // eased: slow start, slow end
            // Goes from -6° to 18° about local x, plus a ±1.5° sway. After `seconds` it holds at
            // 18° while the sway continues.
            float shut = Mathf.Lerp(open, closed, t) + Mathf.Sin(Time.time * 0.6f + phase) * 1.5f;
            transform.localRotation = start * Quaternion.Euler(shut, 0f, Mathf.Sin(Time.time * 0.4f + phase) * 1.2f);
        }
    }
}
