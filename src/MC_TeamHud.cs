using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Arena abilities on screen: one panel per living unit that has an ability,
    // with a cooldown bar per ability slot.
    public static class MC_TeamHud
    {
        /// <summary>
        /// Shared by every Draw call and built once, on the first call after the TeamHud switch is
        /// on.
        /// </summary>
        static GUIStyle label;
        /// <summary>
        /// A 1x1 white texture, so whatever GUI.color is set before drawing it decides the colour
        /// of each panel and bar.
        /// </summary>
        static Texture2D bg;

        public static void Draw()
        {
            if (!MC_CombatHooks.On(MC_CombatHooks.TeamHud, true)) return;

            // Built lazily because GUI.skin can only be read during an OnGUI pass.
            if (label == null)
            {
                label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, clipping = TextClipping.Clip };
                bg = new Texture2D(1, 1);
                bg.SetPixel(0, 0, Color.white);
                bg.Apply();
            }

            // Laid out at 1080p and scaled to the screen height.
            float s = Screen.height / 1080f;
            // The caller's matrix is restored at the end, so later GUI code is not drawn scaled.
            Matrix4x4 keep = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // Screen width in the scaled 1080-high space. For example, at 2560x1440, s is 1.333
            // and sw is 1920.
            float sw = Screen.width / s;

            // Player units stack downward in the left column, the enemy in the right.
            float yl = 300, yr = 300;
            foreach (MC_UnitPowers up in MC_UnitPowers.Active)
            {
                if (up == null || up.Data == null || up.Data.Dead || up.Blueprint == null) continue;

                var have = new List<int>();
                // Only slots 1 to 32 are checked. A unit with none of them gets no panel.
                for (int i = 1; i <= 32; i++)
                    if (up.HasSlot(i)) have.Add(i);
                if (have.Count == 0) continue;

                bool left = up.Data.team == Landfall.TABS.Team.Team1;
                // Rounds up: 7 abilities give 2 rows, so rowH is 26 + 42 = 68.
                int perRow = 6, rows = (have.Count + perRow - 1) / perRow;
                float rowH = 26 + rows * 21;

                float y = left ? yl : yr;
                // A panel that would pass 1070 is skipped without advancing its column, so a
                // smaller panel later on can still fit.
                if (y + rowH > 1070) continue;   // past the screen bottom
                if (left) yl += rowH + 4; else yr += rowH + 4;
                // Right-column panels are 230 wide and sit 12 units in from the scaled right edge.
                float x = left ? 12 : sw - 12 - 230;

                GUI.color = new Color(0, 0, 0, 0.55f);
                GUI.DrawTexture(new Rect(x, y, 230, rowH), bg);
                GUI.color = Color.white;

                string head = left ? "#ff8877" : "#88aaff";
                GUI.Label(new Rect(x + 6, y + 2, 220, 20),
                    "<color=" + head + "><b>" + MC_CombatHooks.UnitName(up.Data.unit) + "</b></color>", label);

                for (int n = 0; n < have.Count; n++)
                {
                    int slot = have[n];
                    float fill = Mathf.Clamp01(up.SlotFill(slot));
                    // Cells are 34 wide on a 37 pitch, leaving a 3-unit gap between them.
                    var cell = new Rect(x + 6 + (n % perRow) * 37, y + 24 + (n / perRow) * 21, 34, 18);
                    GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.9f);
                    GUI.DrawTexture(cell, bg);
                    Color c = MC_PFx.ToColor(MC_UnitPowerStore.V(up.Blueprint, "ab" + slot + ".colour"), 1f);
                    // A full bar shows the ability colour. A bar that is still filling is darkened
                    // to 60%.
                    GUI.color = fill >= 0.999f ? c : new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.9f);
                    GUI.DrawTexture(new Rect(cell.x, cell.y, cell.width * fill, cell.height), bg);
                    GUI.color = Color.white;
                    string nm = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(up.Blueprint, "ab" + slot + ".action")).Name;
                    GUI.Label(new Rect(cell.x + 2, cell.y, cell.width, cell.height), "<size=11>" + Short(nm) + "</size>", label);
                }
            }
            GUI.color = Color.white;
            GUI.matrix = keep;
        }

        static string Short(string name)
        {
            // "Fire Ball" becomes "FB", and "Heal" becomes "Hea".
            string[] w = name.Split(new[] { ' ', '-', '(' }, System.StringSplitOptions.RemoveEmptyEntries);
            return w.Length >= 2 ? (w[0].Substring(0, 1) + w[1].Substring(0, 1)).ToUpperInvariant()
                : (name.Length > 3 ? name.Substring(0, 3) : name);
        }
    }
}
