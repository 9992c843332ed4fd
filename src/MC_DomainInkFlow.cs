/*
 * Runs a fixed pool of pieces that fly at constant speed from the source point toward random spots
 * in the domain's middle, and recycles each one onto a fresh path when it hits the floor or the
 * edge. Start fills the parallel arrays, and Update does nothing until they exist. Every third
 * piece is a streak that faces its flight direction and does not tumble; the rest spin. When a
 * scene is set, each piece's renderer is toggled every frame by whether the scene owns its world
 * position.
 */
using UnityEngine;

namespace GarneNo {
    /// <summary>Ink and void pieces streaming from a point into a domain, sent back when
    /// they reach the floor or the edge. With a scene set, only the pieces inside its
    /// sphere are shown.</summary>
    public class MC_DomainInkFlow : MonoBehaviour {
        public float radius = 12f;
        public float size = 1f;
        [Tooltip("Pieces in flight, tops.")]
        public int count = 20;
        [Tooltip("Optional: only what is inside the reshape sphere appears.")]
        public MC_DomainScene scene;
        public Vector3 from;
        Transform[] pieces;
        Renderer[] renderers;
        Vector3[] vel, tumble;
        bool[] streak;
        void Start() {
            pieces = new Transform[count];
            renderers = new Renderer[count];
            vel = new Vector3[count];
            tumble = new Vector3[count];
            streak = new bool[count];
            for (int i = 0; i < count; i++) {
                // With i % 3 choosing streaks and parity the ink art, indices 0 to 4 give streak,
                // ink_b, ink_a, streak, ink_a.
                streak[i] = (i % 3 == 0);
                string art = streak[i] ? "void_streak" : (i % 2 == 0 ? "void_ink_a" : "void_ink_b");
                var t = MC_Kits3Domain.Spawn(art, transform, from, Quaternion.identity, 1f);
                // A failed spawn leaves a null slot that Update skips, and Send is never called on
                // it.
                if (t == null) continue;
                pieces[i] = t;
                renderers[i] = t.GetComponent<Renderer>();
                // A random starting fraction spreads the first wave along their paths instead of
                // bunching them at the source.
                Send(i, Random.value);
            }
        }
        void Send(int i, float along) {
            // Aim near the middle, inside the sphere, so something is always inside.
            var spot = Random.insideUnitCircle * radius * 0.6f;
            var target = new Vector3(spot.x, Random.Range(0.6f, 4f), spot.y);
            var start = from + Random.insideUnitSphere * (radius * 0.08f);
            var dir = target - start;
            // Speed is 0.35 to 0.6 radii per second, so a radius of 12 gives 4.2 to 7.2 units per
            // second.
            vel[i] = dir.normalized * (radius * Random.Range(0.35f, 0.6f));
            tumble[i] = Random.onUnitSphere * Random.Range(40f, 140f);
            var t = pieces[i];
            t.localPosition = start + dir * along;
            t.localScale = Vector3.one * size * (streak[i] ? Random.Range(1.3f, 2.4f) : Random.Range(0.35f, 0.85f));
            t.localRotation = streak[i] ? Quaternion.LookRotation(vel[i]) : Random.rotation;
        }
        void Update() {
            if (pieces == null) return;
            float dt = Time.deltaTime;
            for (int i = 0; i < pieces.Length; i++) {
                var t = pieces[i];
                if (t == null) continue;
                var p = t.localPosition + vel[i] * dt;
                // Only horizontal distance counts for the edge, so with a radius of 12 a piece is
                // recycled past 11.4 units.
                bool dead = p.y < 0.2f || new Vector3(p.x, 0f, p.z).magnitude > radius * 0.95f;
                if (dead) { Send(i, 0f); continue; }
                t.localPosition = p;
                if (!streak[i]) t.localRotation = t.localRotation * Quaternion.Euler(tumble[i] * dt);
                if (scene != null && renderers[i] != null)
                    renderers[i].enabled = scene.Owns(t.position);
            }
        }
    }
}
