/*
 * Draws a full-screen Sandevistan overlay from OnGUI. Show creates one persistent instance on
 * first use and sets its timer, and OnGUI draws it on each repaint while time remains. The two
 * textures are built on the first draw. Timing uses unscaled time, so a slowed time scale does not
 * stretch the effect.
 */
using UnityEngine;

namespace GarneNo
{
    // A pulsing coloured band down each screen edge plus a dark-red vignette
    // for the length of the burst. Shown only when screen effects and Sande
    // edges are enabled.
    public class MC_SandeScreen : MonoBehaviour
    {
        static MC_SandeScreen instance;
        static Texture2D edge;   // 64x1: white core, then a hue ramp from x = 0.08.
        static Texture2D centre;

        /// <summary>
        /// until is the unscaled end time; length is the full duration, used to scale the fade.
        /// </summary>
        float until, length;
        bool white;

        /// <summary>
        /// Calling again while shown restarts the timer rather than stacking, and a later call
        /// overrides the white flag.
        /// </summary>
        public static void Show(float seconds, bool lastStand)
        {
            if (!MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) ||
                !MC_FrameCfg.On(MC_FrameCfg.SandeEdges))
                return;
            if (instance == null)
            {
                GameObject go = new GameObject("MC_SandeScreen");
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_SandeScreen>();
            }
            // The 0.1 s floor keeps the division by length in OnGUI well defined.
            instance.length = Mathf.Max(0.1f, seconds);
            instance.until = Time.unscaledTime + instance.length;
            instance.white = lastStand;
        }

        static void Make()
        {
            // Both textures are built together, so checking edge alone is enough.
            if (edge != null) return;
            edge = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            edge.wrapMode = TextureWrapMode.Clamp;
            edge.hideFlags = HideFlags.HideAndDontSave;
            for (int x = 0; x < 64; ++x)
            {
                float t = x / 63f;
                Color c = t < 0.08f
                    ? Color.white
                    : Color.HSVToRGB(Mathf.Repeat((t - 0.08f) * 0.85f, 1f), 0.85f, 1f);
                // Alpha falls linearly from 1 at the inner edge to 0 at the far end, and is
                // trimmed to 90% past the white core.
                c.a = Mathf.Clamp01(1f - t) * (t < 0.08f ? 1f : 0.9f);
                edge.SetPixel(x, 0, c);
            }
            edge.Apply();

            centre = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            centre.wrapMode = TextureWrapMode.Clamp;
            centre.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 32; ++y)
                for (int x = 0; x < 32; ++x)
                {
                    // The distance is scaled so edge midpoints sit at 1 and corners at about 1.41.
                    // Alpha is 0 inside 0.2, then rises to its 0.6 cap by 0.8.
                    float d = new Vector2(x / 31f - 0.5f, y / 31f - 0.5f).magnitude * 2f;
                    centre.SetPixel(x, y, new Color(0.5f, 0f, 0.12f,
                        Mathf.Clamp01(d - 0.2f) * 0.6f));
                }
            centre.Apply();
        }

        void OnGUI()
        {
            float remaining = until - Time.unscaledTime;
            // Drawing only on Repaint stops layout events from drawing twice and rerolling the
            // jitter.
            if (remaining <= 0f || Event.current.type != EventType.Repaint) return;
            Make();

            // Pulse: in fast, then fade out over the burst.
            float pulse = Mathf.Clamp01(remaining / length) *
                Mathf.Clamp01((length - remaining) / 0.08f + 0.3f);
            float w = Screen.width, h = Screen.height;
            Color old = GUI.color;

            GUI.color = new Color(1f, 1f, 1f, pulse * 0.8f);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), centre);

            float bandW = w * 0.22f;
            int chunks = 12;                 // one pass per chunk, two sides
            float ch = h / chunks;
            for (int i = 0; i < chunks; ++i)
            {
                // Random jitter per chunk.
                float jitter = Random.value < 0.35f
                    ? Random.Range(-0.08f, 0.08f) * bandW : 0f;
                float y = i * ch;
                // Last stand draws the bands at half strength.
                GUI.color = white
                    ? new Color(1f, 1f, 1f, pulse * 0.5f)
                    : new Color(1f, 1f, 1f, pulse);
                GUI.DrawTextureWithTexCoords(
                    new Rect(jitter, y, bandW, ch + 1f), edge,
                    new Rect(0f, 0f, 1f, 1f));
                // The right band flips U, so the white core hugs the right screen edge.
                GUI.DrawTextureWithTexCoords(
                    new Rect(w - bandW - jitter, y, bandW, ch + 1f), edge,
                    new Rect(1f, 0f, -1f, 1f));
            }
            GUI.color = old;
        }
    }
}
