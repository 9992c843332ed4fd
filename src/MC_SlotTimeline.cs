/*
 * Draws a strip near the bottom of the screen that plans one unit blueprint's enabled ability
 * slots over the first 30 seconds. Open creates one shared component that persists across scene
 * loads; later calls reuse it and swap in a new blueprint. While a blueprint is set, OnGUI redraws
 * every frame. For each slot it reads settings from MC_UnitPowerStore, works out planned fire
 * times for trigger 0 (repeating) and trigger 4 (once), and overlays recorded times from
 * MC_FightReadout.TimesOf. Close clears the blueprint, which stops the drawing.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // A strip at the bottom of the screen: one row per enabled slot, time on the top axis,
    // a tick where the slot will fire and a dot where it ACTUALLY fired in the last test
    // fight; slots without a fixed timing get a faint bar and a description of their trigger.
    public class MC_SlotTimeline : MonoBehaviour
    {
        /// <summary>
        /// There is one shared instance for the whole game; Open creates it lazily, and
        /// DontDestroyOnLoad keeps it alive across scene changes.
        /// </summary>
        static MC_SlotTimeline instance;
        UnitBlueprint unit;
        GUIStyle label;

        public static void Open(UnitBlueprint u)
        {
            if (instance == null) { GameObject go = new GameObject("MC_SlotTimeline"); UnityEngine.Object.DontDestroyOnLoad(go); instance = go.AddComponent<MC_SlotTimeline>(); }
            // Setting unit is what makes OnGUI draw; enabled is forced on so a disabled component
            // still gets OnGUI calls.
            instance.unit = u; instance.enabled = true;
        }

        void OnGUI()
        {
            // Closing only nulls unit, so the component stays alive and returns here every frame
            // until Open is called again.
            if (unit == null) return;
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            if (label == null) label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            // A lower GUI.depth draws on top of OnGUI scripts that have a higher depth.
            GUI.depth = -900;
            List<int> used = new List<int>();
            for (int i = 1; i <= 32; i++) if (MC_UnitPowerStore.B(unit, "ab" + i + ".enabled")) used.Add(i);
            float width = 760f, left = (Screen.width - width) * 0.5f;
            // The box grows 34 px per enabled slot on top of a 70 px header; three slots give 172
            // px, and the box sits 40 px above the screen bottom.
            float height = 70f + used.Count * 34f;
            Rect box = new Rect(left, Screen.height - height - 40f, width, height);
            GUI.color = new Color(0f, 0f, 0f, 0.85f); GUI.DrawTexture(box, Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(box.x + 12f, box.y + 8f, 600f, 22f), "<b>First 30 seconds</b>   (rating ★" + Mathf.RoundToInt(MC_SlotTools.UnitRating(unit)) + ")   bars: planned, dots: last test fight", label);
            // Return at once after clearing unit so nothing else is drawn with a null blueprint
            // this frame.
            if (GUI.Button(new Rect(box.xMax - 80f, box.y + 6f, 70f, 24f), "Close")) { unit = null; return; }
            // The left 190 px hold slot names; t0..t1 is the 0–30 s axis that every tick and dot
            // is mapped onto.
            float t0 = left + 190f, t1 = box.xMax - 16f;
            for (int t = 0; t <= 30; t += 5)
            {
                // Lerp maps seconds to pixels: 15 s lands halfway between t0 and t1.
                float x = Mathf.Lerp(t0, t1, t / 30f);
                GUI.color = new Color(1f, 1f, 1f, 0.15f); GUI.DrawTexture(new Rect(x, box.y + 34f, 1f, height - 44f), Texture2D.whiteTexture); GUI.color = Color.white;
                GUI.Label(new Rect(x - 10f, box.y + 30f, 40f, 18f), t + "s", label);
            }
            float y = box.y + 52f;
            foreach (int i in used)
            {
                string slot = "ab" + i;
                AbAction a = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(unit, slot + ".action"));
                Color col = MC_PFx.ToColor(MC_UnitPowerStore.V(unit, slot + ".colour"), 1f);
                GUI.Label(new Rect(box.x + 12f, y, 175f, 22f), i + ". " + a.Name, label);
                int trig = MC_UnitPowerStore.I(unit, slot + ".trigger");
                // The cooldown is floored at 0.2 s so the repeat interval below is always positive
                // and the loop always advances.
                float cd = Mathf.Max(0.2f, MC_UnitPowerStore.F(unit, slot + ".cooldown"));
                float ev = MC_UnitPowerStore.F(unit, slot + ".value");
                float delay = MC_UnitPowerStore.F(unit, slot + ".firstDelay");
                List<float> ticks = new List<float>();
                if (trig == 0)
                {
                    // For trigger 0 the period is the larger of cooldown and value, and the first
                    // tick is no earlier than one period or firstDelay. With cooldown 2, value 5
                    // and delay 12, the ticks fall at 12, 17, 22 and 27.
                    float every = Mathf.Max(cd, ev);
                    float first = Mathf.Max(every, delay);
                    for (float tt = first; tt <= 30f; tt += every) ticks.Add(tt);
                }
                else if (trig == 4) ticks.Add(Mathf.Max(0f, delay));
                List<float> actual = MC_FightReadout.TimesOf(unit, i);
                if (actual != null)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.9f);
                    // Recorded fire times later than 30 s are dropped; each time becomes a 5 px
                    // square centred on its x, under the tick row.
                    foreach (float at in actual) if (at <= 30f) GUI.DrawTexture(new Rect(Mathf.Lerp(t0, t1, at / 30f) - 2.5f, y + 22f, 5f, 5f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                if (ticks.Count > 0)
                {
                    foreach (float tt in ticks)
                    {
                        float x = Mathf.Lerp(t0, t1, tt / 30f);
                        GUI.color = new Color(col.r, col.g, col.b, 1f);
                        GUI.DrawTexture(new Rect(x - 4f, y + 4f, 8f, 14f), Texture2D.whiteTexture);
                    }
                    GUI.color = Color.white;
                }
                else
                {
                    GUI.color = new Color(col.r, col.g, col.b, 0.35f);
                    GUI.DrawTexture(new Rect(t0, y + 9f, t1 - t0, 4f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    // The cooldown shown is the 0.2 s-floored value, formatted to at most one
                    // decimal.
                    GUI.Label(new Rect(t0 + 6f, y, t1 - t0, 22f), "<color=#ffffffaa>whenever: " + MC_AbilityPanel.Describe(unit, slot) + "  (at most every " + cd.ToString("0.#") + " s)</color>", label);
                }
                // This must match the 34 px per row used for the box height.
                y += 34f;
            }
        }
    }
}
