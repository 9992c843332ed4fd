using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Domain scenery for the cinematic domain kits: a terrifying void orb with swirling jets/
    // shards, and an enclosing field of ghostly hands.
    public static partial class MC_Kits3Domain
    {
        private static readonly Dictionary<string, Texture2D> skies = new Dictionary<string, Texture2D>();

        // The void heart, placed at `heart` under `root` and tilted away from it.
        public static bool Void(Transform root, float radius, Vector3 heart, float eyeSize)
        {
            // This checks before anything is created, so nothing is left behind when the mesh is
            // missing.
            if (Mesh("void_disc") == null) return false;
            var host = new GameObject("MC_K3_VoidHeart");
            host.transform.SetParent(root, false);
            host.transform.localPosition = heart;
            Vector3 toBoss = (-heart).normalized;                       // toward the boss
            host.transform.localRotation = Quaternion.LookRotation(toBoss, Vector3.up) * Quaternion.Euler(-70f, 0f, 12f);
            // For example, eyeSize 2 gives u = 5.5.
            float u = eyeSize * 0.55f / 0.2f;                           // unit size in heart-local units

            // the eye: a bright spinning disc…
            var disc = Spawn("void_disc", host.transform, Vector3.zero, Quaternion.identity, u);
            disc.gameObject.AddComponent<MC_K3Spin>().speed = 22f;
            // …crimson ring around it…
            Spawn("void_ring", host.transform, Vector3.zero, Quaternion.identity, u);
            // …and a pulsing hot core.
            var core = Spawn("void_jet", host.transform, Vector3.zero, Quaternion.identity, u * 1.4f);
            if (core != null) core.gameObject.AddComponent<MC_K3Pulse>().amount = 0.12f;

            // swirling fragments: tight violent orbit around the eye, plus a wild outer orbit field
            for (int i = 0; i < 46; i++)
            {
                // The first 20 shards hang under the tilted heart and orbit in its plane. The
                // other 26 hang under root and orbit the arena centre.
                bool inner = i < 20;
                float r = inner ? u * Random.Range(1.3f, 2.4f) : radius * Random.Range(0.55f, 0.85f);
                Transform parent = inner ? host.transform : root;
                var frag = Spawn("void_shard", parent, Vector3.zero, Random.rotation,
                    inner ? u * Random.Range(0.25f, 0.5f) : Mathf.Clamp(radius / 12f, 0.5f, 2f) * Random.Range(0.7f, 1.6f));
                // A failed spawn stops the remaining shards, but the method still returns true.
                if (frag == null) break;
                var orbit = frag.gameObject.AddComponent<MC_K3Orbit>();
                orbit.radius = r;
                orbit.height = inner ? Random.Range(-0.4f, 0.4f) * u : radius * Random.Range(0.25f, 0.65f);
                // Every third shard (i = 0, 3, 6, …) orbits the opposite way.
                orbit.speed = (inner ? Random.Range(30f, 70f) : Random.Range(4f, 12f)) * (i % 3 == 0 ? -1f : 1f);
                orbit.phase = Random.value * 360f;
                orbit.flat = inner;
            }
            return true;
        }

        // An enclosing ring of arms reaching in + small grasping hands scattered across the field.
        public static bool Hands(Transform root, float radius)
        {
            if (Mesh("hand_arm") == null) return false;

            int n = 12;
            // For example, radius 23 gives s = 2.
            float s = radius * 0.8f / 9.2f;
            for (int i = 0; i < n; i++)
            {
                // The jitter keeps each arm within ±3.6° of its 30° slot.
                float a = (i + Random.Range(-0.12f, 0.12f)) / n * 360f;
                Vector3 pos = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * (radius * 0.9f);
                Quaternion rot = Quaternion.LookRotation(-pos.normalized, Vector3.up);     // facing the center
                var arm = Spawn("hand_arm", root, pos, rot, s * Random.Range(0.9f, 1.08f), true);
                var wig = arm.gameObject.AddComponent<MC_DomainWiggle>();
                wig.speed = Random.Range(0.5f, 1f);
                wig.amount = Random.Range(1.5f, 3.5f);
            }

            // For example, radius 10 gives 1. Radius 30 is clamped to 2.2.
            float hs = Mathf.Clamp(radius / 10f, 0.6f, 2.2f);
            for (int i = 0; i < 16; i++)
            {
                // Normalizing keeps only the direction, so hands land between 0.3 and 0.78 of the
                // radius, away from the centre.
                Vector2 c = Random.insideUnitCircle.normalized * (radius * Random.Range(0.3f, 0.78f));
                Vector3 pos = new Vector3(c.x, -0.05f, c.y);
                var hand = Spawn("hand_small", root, pos, Quaternion.Euler(0f, Random.value * 360f, 0f),
                    hs * Random.Range(0.75f, 1.25f), true);
                var wig = hand.gameObject.AddComponent<MC_DomainWiggle>();
                wig.speed = Random.Range(1.2f, 2.4f);
                wig.amount = Random.Range(6f, 12f);
            }
            return true;
        }
    }

    // constant spin about an axis
    public class MC_K3Spin : MonoBehaviour
    {
        public float speed = 20f;
        public Vector3 axis = Vector3.up;
        private void Update()
        {
            transform.localRotation *= Quaternion.AngleAxis(speed * Time.deltaTime, axis);
        }
    }

    // breathing scale pulse
    public class MC_K3Pulse : MonoBehaviour
    {
        public float amount = 0.1f;
        private Vector3 baseScale;
        /// <summary>
        /// The base scale is read at Start, so the scale given at spawn is what the pulse swings
        /// around.
        /// </summary>
        private void Start() { baseScale = transform.localScale; }
        private void Update()
        {
            float k = 1f + Mathf.Sin(Time.time * 7f) * amount;
            // x and z use (2 - k) while y uses k, so the shape squashes as it stretches. With
            // amount 0.12, y runs 0.88 to 1.12 while x and z run 1.12 to 0.88.
            transform.localScale = new Vector3(baseScale.x * (2f - k), baseScale.y * k, baseScale.z * (2f - k));
        }
    }

    // swirl around a center (the parent's), with own tumble
    public class MC_K3Orbit : MonoBehaviour
    {
        public float radius = 3f;
        public float speed = 20f;
        public float height, phase;
        public bool flat;
        private Vector3 tumble;
        private void Start() { tumble = Random.onUnitSphere * Random.Range(60f, 160f); }
        private void Update()
        {
            float a = (phase + Time.time * speed) * Mathf.Deg2Rad;
            float b = flat ? 0f : Mathf.Sin(Time.time * 0.8f + phase) * 0.6f;
            transform.localPosition = new Vector3(Mathf.Cos(a) * radius, height + b, Mathf.Sin(a) * radius);
            // The tumble adds onto the current rotation, so the random starting rotation from
            // spawn is kept.
            transform.localRotation *= Quaternion.Euler(tumble * Time.deltaTime);
        }
    }
}
