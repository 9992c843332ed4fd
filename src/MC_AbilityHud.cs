/*
 * Draws a small overhead readout above each living unit that has powers while a battle is on
 * screen: one block per ability slot that fills as that slot recharges, then optional energy and
 * ult bars, then a row of stage pips. Ensure creates one persistent host object whose OnGUI runs
 * every frame. All figures come from MC_UnitPowers.Active and the unit's "ab{i}.*" and
 * "powerset.hud" settings in MC_UnitPowerStore. A unit is skipped when it is dead, headless, has
 * the HUD switched off, has no slot with a non-negative fill, or sits behind the camera or more
 * than 70 units away.
 */
using System;
using UnityEngine;
using Landfall.TABS;

namespace GarneNo
{
    /// <summary>Each battling unit's own battery readout: cooldown pips, energy bar and ult
    /// gauge, staying with its unit as it moves through the arena.</summary>
    public class MC_AbilityHud : MonoBehaviour
    {
        /// <summary>
        /// Singleton host; Ensure only creates a new object while this is null.
        /// </summary>
        private static MC_AbilityHud instance;

        /// <summary>
        /// Safe to call repeatedly: after the first call it does nothing, and DontDestroyOnLoad
        /// keeps the host alive across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (instance == null)
            {
                GameObject go = new GameObject("MC_AbilityHud");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_AbilityHud>();
            }
        }

        /// <summary>
        /// Paints a 60%-opaque black backing, then the fill inset by 1 pixel on each side with its
        /// width scaled by the clamped fill; for a 100-wide bar at fill 0.5 the fill is 49 wide.
        /// GUI.color is restored afterwards so later drawing keeps its own tint.
        /// </summary>
        private static void Bar(Rect r, float fill, Color c)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * Mathf.Clamp01(fill), r.height - 2f), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private void OnGUI()
        {
            // OnGUI also runs for layout and input events, so drawing only on Repaint paints each
            // frame once.
            if (Event.current.type != EventType.Repaint) return;
            if (!MC_Battle.InBattleNow() || !MC_CombatHooks.On(MC_CombatHooks.UnitBars, true)) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Sizes follow screen height against a 1080 baseline: 1080 gives 1, 720 gives about
            // 0.67, and anything at or below 648 stays at 0.6.
            float scale = Mathf.Max(0.6f, Screen.height / 1080f);
            if (!MC_CombatHooks.OverheadShown) return;
            foreach (MC_UnitPowers p in MC_UnitPowers.Active)
            {
                if (p == null || p.BP == null || p.DH == null || p.DH.Dead || p.DH.head == null) continue;
                if (!MC_UnitPowerStore.B(p.BP, "powerset.hud")) continue;
                // A negative SlotFill marks a slot that has no block, so only slots with fill of 0
                // or more are counted and drawn.
                int slots = 0; bool hasEnergy = false, hasUlt = false;
                for (int i = 1; i <= 32; i++)
                {
                    if (p.SlotFill(i) >= 0f) { slots++; hasEnergy |= MC_UnitPowerStore.F(p.BP, "ab" + i + ".energy") > 0f;
                        hasUlt |= MC_UnitPowerStore.B(p.BP, "ab" + i + ".ultimate"); }
                }
                if (slots == 0) continue;
                // An overhead strip: one block per battery above the unit's head.
                Vector3 head = p.DH.head.position + Vector3.up * 0.9f;
                Vector3 sp = cam.WorldToScreenPoint(head);
                // z is the depth in front of the camera, so points behind it (z <= 0) or farther
                // than 70 units are not drawn.
                if (sp.z <= 0f || sp.z > 70f) continue;
                // Screen y grows upward but GUI y grows downward, so it is flipped.
                float x = sp.x, y = Screen.height - sp.y;
                float s = 14f * scale;
                // Rows hold at most 12 blocks and the strip is centred on the head; with 15 slots
                // the rows hold 12 and 3 and the width is 12 blocks.
                int perRow = Mathf.Min(slots, 12);
                float totalW = perRow * (s + 2f);
                float x0 = x - totalW * 0.5f;
                float px = x0, py = y;
                int drawn = 0;
                for (int i = 1; i <= 32; i++)
                {
                    float fill = p.SlotFill(i);
                    if (fill < 0f) continue;
                    Color colour = MC_PFx.ToColor(MC_UnitPowerStore.V(p.BP, "ab" + i + ".colour"), 1f);
                    Rect br = new Rect(px, py, s, s);
                    Color prev = GUI.color;
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(br, Texture2D.whiteTexture);
                    // ready = full colour from the bottom up; charging = dimmer fill
                    GUI.color = fill >= 1f ? colour : new Color(colour.r * 0.6f, colour.g * 0.6f, colour.b * 0.6f, 0.9f);
                    // The fill rises from the bottom edge: its height is (s - 2) * fill and its
                    // top sits that far above yMax - 1.
                    GUI.DrawTexture(new Rect(br.x + 1f, br.yMax - 1f - (s - 2f) * fill, s - 2f, (s - 2f) * fill), Texture2D.whiteTexture);
                    GUI.color = prev;
                    px += s + 2f;
                    // After every perRow blocks drawing returns to the left edge and moves down
                    // one row.
                    if (++drawn % perRow == 0) { px = x0; py += s + 2f; }
                }
                // When the last row is exactly full, py has already moved to an empty row, so it
                // steps back; with 12 slots this keeps the bars directly under the single row.
                if (drawn % perRow == 0) py -= s + 2f;
                float by = py + (s + 2f);
                if (hasEnergy)
                {
                    // Energy is read on a 0 to 100 scale; Bar clamps anything outside it.
                    Bar(new Rect(x - totalW * 0.5f, by, totalW, 4f * scale), p.energy / 100f, new Color(0.3f, 0.7f, 1f));
                    by += 5f * scale;
                }
                if (hasUlt)
                {
                    // A full ult (100 or more) turns the bar from orange to yellow; stage pips
                    // below it are spaced 8 * scale apart.
                    Bar(new Rect(x - totalW * 0.5f, by, totalW, 4f * scale), p.ult / 100f, p.ult >= 100f ? new Color(1f, 0.9f, 0.3f) : new Color(0.9f, 0.6f, 0.1f));
                    by += 5f * scale;
                }
                // stage pips under the bars
                for (int k = 0; k < p.stage; k++)
                    Bar(new Rect(x - totalW * 0.5f + k * 8f * scale, by, 6f * scale, 6f * scale), 1f, new Color(1f, 0.85f, 0.2f));
            }
        }
    }
}
