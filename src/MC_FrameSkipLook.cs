using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Cheap whole-body flicker at 24 steps a second: every third step the body is hidden and a
    /// ghost in the given tint is left where it stood. Body only - effects partly parent to the
    /// body and would read as the victim blinking.
    /// </summary>
    public class MC_FrameSkipLook : MonoBehaviour
    {
        private Renderer[] rends;
        private float until, next;
        private int tick;
        private bool hidden;
        private Color colour;
        private DataHandler data;

        public static void For(Unit u, float seconds, Color colour)
        {
            if (u == null) return;
            MC_FrameSkipLook f = u.GetComponent<MC_FrameSkipLook>()
                                 ?? u.gameObject.AddComponent<MC_FrameSkipLook>();
            // A new call replaces the duration and tint rather than extending them, and collects
            // the renderers again.
            f.until = Time.time + seconds;
            f.colour = colour;
            f.data = u.data;
            if (f.hidden && f.rends != null)
            {
                foreach (Renderer r in f.rends) if (r != null) r.enabled = true;
                f.hidden = false;
            }
            var rs = new System.Collections.Generic.List<Renderer>();
            foreach (Renderer r in u.GetComponentsInChildren<Renderer>())
            {
                // Renderers already off are left out so OnDestroy never turns them on.
                if (r == null || !r.enabled) continue;
                // Particle, line and trail renderers are excluded, since effects may parent to the
                // body.
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                rs.Add(r);
            }
            f.rends = rs.ToArray();
        }

        private void Update()
        {
            if (Time.time > until || data == null || data.Dead) { Destroy(this); return; }
            if (Time.time < next) return;
            next = Time.time + 1f / 24f;
            tick++;
            // Ticks 2, 5, 8 and so on are hidden, each for one step of about 42 ms.
            bool h = tick % 3 == 2;                      // two steps seen, one skipped, repeating
            // Renderers change and a ghost is left only when the state flips, twice per cycle.
            if (h != hidden)
            {
                hidden = h;
                foreach (Renderer r in rends) if (r != null) r.enabled = !h;
                if (h && data.mainRig != null)
                    MC_ProjFx.Ghost(data.unit, data.mainRig.position, Quaternion.identity, Vector3.zero,
                                    new Color(colour.r, colour.g, colour.b, 0.55f), 0.061666667f, 0f, false, 16);
            }
        }

        private void OnDestroy()
        {
            if (rends == null) return;
            // Every collected renderer is switched back on, so ending in a hidden step never
            // leaves the body invisible.
            foreach (Renderer r in rends) if (r != null) r.enabled = true;
        }
    }
}
