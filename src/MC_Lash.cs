using UnityEngine;

namespace GarneNo {
    // A floppy lash: sways and droops while idle. A crack sends a wave from
    // hand to tip.
    public class MC_Lash : MonoBehaviour {
        LineRenderer lr;
        /// <summary>
        /// Starting at -9 keeps c near 26 at time zero, so no crack plays before Crack is called.
        /// </summary>
        float y0, y1, crackAt = -9f;

        public void Setup(LineRenderer line, float from, float to) { lr = line; y0 = from; y1 = to; }
        public void Crack() => crackAt = Time.time;
        public Vector3 Tip => lr != null && lr.positionCount > 0 ? lr.GetPosition(lr.positionCount - 1) : Vector3.zero;

        void LateUpdate() {
            if (lr == null || !lr.enabled) return;
            int n = lr.positionCount;
            // A crack lasts 0.35 seconds.
            float c = (Time.time - crackAt) / 0.35f;        // 0..1 during the crack
            bool crack = c >= 0f && c <= 1f;
            for (int i = 0; i < n; i++) {
                float t = (float)i / (n - 1);
                float y = Mathf.Lerp(y0, y1, t);
                float sway = Mathf.Sin(Time.time * 4f + t * 5f) * 0.02f * t;
                float z;
                if (crack) {
                    // a wave rushing from the hand (y0) to the tip (y1)
                    float pos = c * 1.15f;
                    float dist = t - pos;
                    z = Mathf.Sin(dist * 14f) * 0.22f * Mathf.Exp(-Mathf.Abs(dist) * 5f) * (1f - c * 0.6f) + 0.05f * t;
                    // Length starts at 70% and is back to full by c=0.5.
                    y = Mathf.Lerp(y0, y1, t) * (0.7f + 0.3f * Mathf.Min(1f, c * 2f)); // lash snaps back short, then re-extends
                } else {
                    z = t * t * 0.18f + Mathf.Sin(Time.time * 3f + t * 4f) * 0.03f * t;
                    y -= t * t * 0.12f; // slight droop toward the tip
                }
                lr.SetPosition(i, new Vector3(sway, y, z));
            }
        }
    }
}
