/*
 * Draws a percentage label above a unit's head on every GUI pass, sized and tinted by value and
 * given stronger effects as stage rises. For reuses or adds the component on the unit and resets
 * its state, and Hide stops drawing until For runs again.
 */
using UnityEngine;

namespace GarneNo
{
    // Floating "%" that hovers over a unit's head. Its size and tint follow value,
    // and it can exceed 100.
    public class MC_MobCounter : MonoBehaviour
    {
        public float value;   // percent; may exceed 100
        public int stage;     // escalation: 0 normal, 1+ red pulse and stronger shake, 3 ghost copies, 4 glitch
        static readonly string[] Glitches = { "???%", "?¿?%", "??█%", "░??%", "???%", "9?99?%" };
        DataHandler data;
        Color colour;  // tint approached as value nears 100
        bool hidden;

        public static MC_MobCounter For(DataHandler d, Color colour)
        {
            var c = d.unit.GetComponent<MC_MobCounter>() ?? d.unit.gameObject.AddComponent<MC_MobCounter>();
            c.data = d; c.colour = colour; c.hidden = false; c.stage = 0;
            return c;
        }
        public void Hide() => hidden = true;

        static GUIStyle style;

        void OnGUI()
        {
            // Nothing is drawn for a dead or rigless unit, or when overhead display is off.
            if (hidden || data == null || data.mainRig == null || data.Dead ||
                !MC_CombatHooks.OverheadShown) return;
            Camera cam = MC_CombatHud.Cam();
            if (cam == null) return;
            Vector3 s = cam.WorldToScreenPoint(data.mainRig.position + Vector3.up * 2.6f);
            // A point behind the camera gives z <= 0 and would otherwise be drawn mirrored.
            if (s.z <= 0) return;
            // Scales pixel sizes to a 1080-tall reference, e.g. 0.5 at 540 pixels.
            float u = Screen.height / 1080f;
            if (style == null)
                style = new GUIStyle { fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter };

            int pct = Mathf.FloorToInt(Mathf.Min(value, 99999f));
            bool over = pct >= 100;
            // Jitter is zero below 100%; at stage 2 with u = 1 it is 2 * 5 = 10 pixels.
            float shake = (over ? 2f : 0f) * u * (1f + stage * 2f);
            float log = Mathf.Log10(Mathf.Max(1f, value / 100f)); // keeps growing past 100
            // At u = 1, value 50 gives 22 + 7 = 29 points, while 1000 gives 22 + 14 + 16 = 52.
            style.fontSize = Mathf.RoundToInt((22f + Mathf.Min(value, 100f) * 0.14f + log * 16f) * u);
            string label = stage >= 4 ? Glitch()
                                      : pct.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            // GUI y runs top-down, so screen y is flipped, and the 400x80 box is centred on the
            // point.
            Rect r = new Rect(s.x - 200 + Random.Range(-shake, shake), Screen.height - s.y - 40 + Random.Range(-shake, shake), 400, 80);

            // The offset dark copy is drawn first so later labels sit on top of it.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), label, style);
            if (stage >= 3)
            { // ghost copies smeared either side
                style.normal.textColor = new Color(1f, 0.2f, 0.2f, 0.35f);
                GUI.Label(new Rect(r.x - 6f * u, r.y, r.width, r.height), label, style);
                GUI.Label(new Rect(r.x + 6f * u, r.y, r.width, r.height), label, style);
            }
            // Stage wins over value: white glitch, then red pulse, then hue cycling above 100,
            // else a blend toward colour.
            style.normal.textColor = stage >= 4 ? Color.white
                : stage >= 1 ? Color.Lerp(MC_MobRage.Red, Color.white, Mathf.PingPong(Time.unscaledTime * 3f, 0.4f))
                : over ? Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * .6f, 1f), .45f, 1f)
                : Color.Lerp(Color.white, colour, value / 100f);
            GUI.Label(r, label, style);
        }
        /// <summary>
        /// Changes string 12 times per second, cycling through the table.
        /// </summary>
        static string Glitch() => Glitches[Mathf.FloorToInt(Time.unscaledTime * 12f) % Glitches.Length];
    }
}
