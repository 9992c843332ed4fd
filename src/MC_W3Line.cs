/*
 * Fades and thins a LineRenderer over a fixed life, can sway its points along offsets, then
 * destroys its GameObject. Setup must run before the first Update, because a null line destroys
 * the object at once.
 */
using UnityEngine;

namespace GarneNo
{
    /// <summary>A LineRenderer that fades and thins over its life, optionally waves
    /// its points along per-point offsets, and then destroys itself.</summary>
    public class MC_W3Line : MonoBehaviour
    {
        private LineRenderer lr;
        private Vector3[] pts;
        private Vector3[] off;
        private float life;
        private float age;
        private float width;
        private float amp;
        private float freq;
        private Color c0;

        public void Setup(LineRenderer line, Vector3[] points, Vector3[] offsets, float seconds, float wave, float frequency)
        {
            lr = line;
            pts = points;
            off = offsets;
            // The 0.05 second floor keeps life above zero, since Update divides by it.
            life = Mathf.Max(0.05f, seconds);
            width = line.widthMultiplier;
            amp = wave;
            freq = frequency;
            c0 = line.startColor;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (lr == null || age >= life) { Destroy(gameObject); return; }
            // k runs from 0 to 1 over the life. At k = 0.5 alpha is 0.75 of the start value and
            // width is 0.8 of it.
            float k = age / life;
            float a = c0.a * (1f - k * k);
            var col = new Color(c0.r, c0.g, c0.b, a);
            lr.startColor = col;
            lr.endColor = col;
            lr.widthMultiplier = width * (1f - k * 0.4f);
            // off needs at least pts.Length entries. Each point's phase is shifted 0.7 radians
            // from the last, and the sway fades to zero as k reaches 1.
            if (off != null && amp > 0f)
            {
                for (int i = 0; i < pts.Length; i++)
                    lr.SetPosition(i, pts[i] + off[i] * (Mathf.Sin(age * freq + i * 0.7f) * amp * (1f - k)));
            }
        }
    }
}
