// Stand-in for the core plug-in (garneno.unitcreator): the core's screen effects — camera shake and
// FOV punch, floating text over units, the move banner, text in the world, full-screen colour looks
// and the crack overlay. Each keeps its state here and draws with GUI from the MC_FxHost's OnGUI.
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static class MC_CamShake
    {
        /// <summary>Shake strength now, the time it ends, and the direction of a directional shake.</summary>
        public static float Amount, Until, FovKick, FovUntil;
        public static Vector3 Direction;
        /// <summary>The offset applied to the camera this frame.</summary>
        public static Vector3 Offset;
        static float shakeLength = 1f, fovLength = 1f;
        static Transform shaken;
        static float baseFov;
        static bool fovOn;

        public static void Shake(float amount, float secs)
        {
            Begin(amount, secs, Vector3.zero);
        }

        public static void ShakeDir(Vector3 dir, float amount, float secs)
        {
            Begin(amount, secs, dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero);
        }

        /// <summary>A shake toward a world point, weaker the further the camera is from it.</summary>
        public static void PunchToward(Vector3 at, float amount, float secs)
        {
            Camera cam = Camera.main;
            Vector3 dir = cam != null ? at - cam.transform.position : Vector3.zero;
            float fall = cam != null ? Mathf.Clamp01(1f - dir.magnitude / 60f) : 1f;
            Begin(amount * Mathf.Max(0.2f, fall), secs, dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero);
        }

        public static void FovPunch(float degrees, float secs)
        {
            FovKick = degrees;
            FovUntil = Time.unscaledTime + secs;
            fovLength = Mathf.Max(0.01f, secs);
            MC_FxHost.Get();
        }

        static void Begin(float amount, float secs, Vector3 dir)
        {
            float left = Until - Time.unscaledTime;
            // A stronger or longer shake takes over; a weaker one within a stronger one is absorbed.
            if (amount >= Amount * Mathf.Clamp01(left / shakeLength) || secs > left)
            {
                Amount = Mathf.Max(amount, Amount * Mathf.Clamp01(left / shakeLength));
                Until = Time.unscaledTime + secs;
                shakeLength = Mathf.Max(0.01f, secs);
                Direction = dir;
            }
            MC_FxHost.Get();
        }

        /// <summary>Moves the main camera by this frame's shake and widens it by the FOV punch.</summary>
        internal static void Tick()
        {
            Camera cam = Camera.main;
            if (shaken != null) shaken.position -= Offset;
            Offset = Vector3.zero;
            float left = Until - Time.unscaledTime;
            if (left > 0f)
            {
                float k = Amount * left / shakeLength;
                Offset = Direction != Vector3.zero
                    ? Direction * k * Mathf.Sin(Time.unscaledTime * 60f)
                    : Random.insideUnitSphere * k;
            }
            else Amount = 0f;
            shaken = cam != null ? cam.transform : null;
            if (shaken != null) shaken.position += Offset;

            if (cam == null) return;
            float fl = FovUntil - Time.unscaledTime;
            if (fl > 0f)
            {
                if (!fovOn) { baseFov = cam.fieldOfView; fovOn = true; }
                cam.fieldOfView = baseFov + FovKick * fl / fovLength;
            }
            else if (fovOn) { cam.fieldOfView = baseFov; fovOn = false; }
        }
    }

    public static class MC_FloatText
    {
        public class Entry
        {
            public string text;
            public Color colour;
            public Vector3 at;
            public Vector3 drift;
            public float born, life;
        }

        /// <summary>The floating texts on screen now.</summary>
        public static readonly List<Entry> Live = new List<Entry>();

        public static void Show(Transform over, string text, Color col)
        {
            if (over == null || string.IsNullOrEmpty(text)) return;
            Add(over.position + Vector3.up * 1.5f, text, col, Vector3.up, 1.5f);
        }

        /// <summary>"DODGE" drifting to the side the unit stepped (negative left, positive right on screen).</summary>
        public static void ShowDodge(Transform over, Color col, float side)
        {
            if (over == null) return;
            Camera cam = Camera.main;
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;
            Add(over.position + Vector3.up * 1.5f, "DODGE", col, (right * Mathf.Sign(side) + Vector3.up) * 0.7f, 1f);
        }

        static void Add(Vector3 at, string text, Color col, Vector3 drift, float life)
        {
            Live.Add(new Entry { text = text, colour = col, at = at, drift = drift, born = Time.time, life = life });
            MC_FxHost.Get();
        }

        internal static void Draw()
        {
            Live.RemoveAll(e => Time.time > e.born + e.life);
            Color keep = GUI.color;
            for (int i = 0; i < Live.Count; i++)
            {
                Entry e = Live[i];
                float t = Time.time - e.born;
                Rect r = ScreenText.RectAt(e.at + e.drift * t, i, 200f, 24f);
                GUI.color = FxKit.Alpha(e.colour, e.colour.a * Mathf.Clamp01(1f - t / e.life));
                GUI.Label(r, e.text);
            }
            GUI.color = keep;
        }
    }

    public static class MC_Banner
    {
        /// <summary>The banner shown now and when it goes.</summary>
        public static string Text;
        public static Color Colour;
        public static float Until;
        public const float Seconds = 2f;

        public static void Show(string text, Color col)
        {
            Text = text;
            Colour = col;
            Until = Time.unscaledTime + Seconds;
            MC_FxHost.Get();
        }

        internal static void Draw()
        {
            if (string.IsNullOrEmpty(Text) || Time.unscaledTime > Until) return;
            Color keep = GUI.color;
            GUI.color = Colour;
            GUI.Label(new Rect(Screen.width * 0.5f - 300f, Screen.height * 0.2f, 600f, 40f), Text);
            GUI.color = keep;
        }
    }

    public static class MC_WorldText
    {
        public class Entry
        {
            public string text;
            public Color colour;
            public Vector3 at, drift;
            public float size, born, life;
            public bool rise;
        }

        public static readonly List<Entry> Live = new List<Entry>();

        public static void Show(Vector3 at, string text, Color col, float size, float life, bool rise = false, Vector3 drift = default(Vector3))
        {
            if (string.IsNullOrEmpty(text)) return;
            if (rise && drift == Vector3.zero) drift = Vector3.up * 0.6f;
            Live.Add(new Entry { text = text, colour = col, at = at, drift = drift, size = size, born = Time.time, life = Mathf.Max(0.05f, life), rise = rise });
            MC_FxHost.Get();
        }

        internal static void Draw()
        {
            Live.RemoveAll(e => Time.time > e.born + e.life);
            Color keep = GUI.color;
            for (int i = 0; i < Live.Count; i++)
            {
                Entry e = Live[i];
                float t = Time.time - e.born;
                Rect r = ScreenText.RectAt(e.at + e.drift * t, i, 240f * e.size, 32f * e.size);
                GUI.color = FxKit.Alpha(e.colour, e.colour.a * Mathf.Clamp01((e.life - t) / 0.3f));
                GUI.Label(r, e.text);
            }
            GUI.color = keep;
        }
    }

    /// <summary>A full-screen colour look (desaturate, tint, vignette) until it is ended.</summary>
    public class MC_PostFx
    {
        public static readonly List<MC_PostFx> Live = new List<MC_PostFx>();

        public string name;
        public float saturation, contrast, vignette, grain, fadeIn;
        public Color tint, vignetteColour;
        public Color? lift;
        public float born, endAt, fadeOut;
        public bool ending;

        public static MC_PostFx Make(string name, float saturation, Color tint, float contrast, float vignette,
                                     Color vignetteColour, float grain, float fadeIn, Color? lift = null)
        {
            var fx = new MC_PostFx
            {
                name = name, saturation = saturation, tint = tint, contrast = contrast, vignette = vignette,
                vignetteColour = vignetteColour, grain = grain, fadeIn = fadeIn, lift = lift, born = Time.unscaledTime
            };
            Live.Add(fx);
            MC_FxHost.Get();
            return fx;
        }

        /// <summary>Fades the look out over some seconds, then removes it.</summary>
        public void End(float fade)
        {
            ending = true;
            fadeOut = Mathf.Max(0.01f, fade);
            endAt = Time.unscaledTime + fadeOut;
        }

        /// <summary>How strongly the look shows now (0..1).</summary>
        public float Weight
        {
            get
            {
                float w = fadeIn > 0f ? Mathf.Clamp01((Time.unscaledTime - born) / fadeIn) : 1f;
                if (ending) w *= Mathf.Clamp01((endAt - Time.unscaledTime) / fadeOut);
                return w;
            }
        }

        internal static void Draw()
        {
            Live.RemoveAll(f => f.ending && Time.unscaledTime >= f.endAt);
            Color keep = GUI.color;
            foreach (MC_PostFx f in Live)
            {
                float w = f.Weight;
                Color wash = f.lift ?? f.tint;
                wash.a = Mathf.Clamp01(Mathf.Abs(f.saturation) / 100f) * 0.5f * w;
                GUI.color = wash;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                Color v = f.vignetteColour;
                v.a = f.vignette * w;
                GUI.color = v;
                float edge = Screen.height * 0.08f;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, edge), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0f, Screen.height - edge, Screen.width, edge), Texture2D.whiteTexture);
            }
            GUI.color = keep;
        }
    }

    /// <summary>Screen cracks over the view until shattered.</summary>
    public class MC_CrackOverlay
    {
        public static readonly List<MC_CrackOverlay> Live = new List<MC_CrackOverlay>();

        public Color colour;
        public float alpha, born, shatteredAt = -1f;
        public readonly List<Rect> cracks = new List<Rect>();

        public static MC_CrackOverlay Make(Color col, float alpha)
        {
            var o = new MC_CrackOverlay { colour = col, alpha = alpha, born = Time.unscaledTime };
            // Thin strokes from the centre of the screen outward.
            for (int i = 0; i < 8; i++)
            {
                float len = Random.Range(0.2f, 0.5f) * Screen.width;
                bool flat = i % 2 == 0;
                float x = Screen.width * 0.5f + (i < 4 ? 0f : -len);
                float y = Screen.height * Random.Range(0.3f, 0.7f);
                o.cracks.Add(flat ? new Rect(x, y, len, 2f) : new Rect(Screen.width * Random.Range(0.3f, 0.7f), y - len * 0.5f, 2f, len));
            }
            Live.Add(o);
            MC_FxHost.Get();
            return o;
        }

        /// <summary>Breaks the overlay: it flashes and is gone a moment later.</summary>
        public void Shatter()
        {
            if (shatteredAt < 0f) shatteredAt = Time.unscaledTime;
        }

        internal static void Draw()
        {
            Live.RemoveAll(o => o.shatteredAt >= 0f && Time.unscaledTime > o.shatteredAt + 0.3f);
            Color keep = GUI.color;
            foreach (MC_CrackOverlay o in Live)
            {
                Color c = o.colour;
                c.a = o.alpha * (o.shatteredAt >= 0f ? 1f - (Time.unscaledTime - o.shatteredAt) / 0.3f : 1f);
                GUI.color = c;
                foreach (Rect r in o.cracks) GUI.DrawTexture(r, Texture2D.whiteTexture);
            }
            GUI.color = keep;
        }
    }

    /// <summary>Where a world point lands on screen (stacked rows when there is no camera).</summary>
    internal static class ScreenText
    {
        public static Rect RectAt(Vector3 world, int row, float w, float h)
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 s = cam.WorldToScreenPoint(world);
                if (s.z > 0f) return new Rect(s.x - w * 0.5f, Screen.height - s.y - h * 0.5f, w, h);
            }
            return new Rect(10f, 10f + row * h, w, h);
        }
    }
}
