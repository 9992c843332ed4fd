/*
 * Draws a row of square panels near the bottom of the screen for the unit that
 * MC_PossessKeys.Current reports, using Unity's immediate-mode OnGUI. There is one panel per power
 * slot with a non-negative fill, then any tiles that the Extras callbacks return. Ensure creates
 * the single persistent host object, and Unity then calls OnGUI on every GUI event. OnGUI rebuilds
 * the slot list and sizes the row, and on repaint events it passes each slot's ready state to
 * ReadyCue. ReadyCue keeps per-slot history in static dictionaries, so a flash and a sound fire
 * only when a slot goes from not ready to ready. MC_Speedster separately answers whether a caster
 * is speeding or inside a breaking window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>A screen-bottom read-out for the player's own kit: each ability's
    /// name, its charge and the key that fires it.</summary>
    public class MC_PossessHud : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure; while it is non-null, no second host object is created.
        /// </summary>
        static MC_PossessHud instance;
        /// <summary>
        /// Built on the first OnGUI call that gets past the early returns; font size and text
        /// colour are reassigned before every label, so these two objects serve all panels.
        /// </summary>
        GUIStyle small, big;
        /// <summary>Cosmetic panels shown after the powers.</summary>
        public struct Tile { public string Name, Key; public float Fill; public Color Colour; }
        /// <summary>Extra panels contributed by other mods (appearance powers use it).</summary>
        public static readonly List<Func<Landfall.TABS.Unit, Tile[]>> Extras = new List<Func<Landfall.TABS.Unit, Tile[]>>();

        /// <summary>
        /// The unit whose history hudWas and flashUntil currently hold.
        /// </summary>
        static Landfall.TABS.Unit hudUnit;
        static readonly Dictionary<int, bool> hudWas = new Dictionary<int, bool>();
        static readonly Dictionary<int, float> flashUntil = new Dictionary<int, float>();
        /// <summary>
        /// Unscaled time of the last sound, shared by all slots.
        /// </summary>
        static float lastTick;

        /// <summary>Pops and ticks when a slot's cast window opens, once, when the
        /// player holds the unit. A gentle UI tone rather than a warning buzz.</summary>
        static void ReadyCue(Landfall.TABS.Unit u, int i, bool ready)
        {
            // A different unit clears all history, so its first repaint only sets a baseline
            // instead of cueing.
            if (u != hudUnit) { hudUnit = u; hudWas.Clear(); flashUntil.Clear(); }
            bool was;
            // A cue needs a recorded previous state of false. A slot seen for the first time only
            // records its state, so a power that is already full when the unit is taken does not
            // flash.
            if (hudWas.TryGetValue(i, out was) && !was && ready)
            {
                // The flash lasts 0.35 seconds; OnGUI fades its alpha from 0.8 to 0 over that
                // span.
                flashUntil[i] = Time.unscaledTime + 0.35f;
                // The flash always happens but the sound is throttled. If two slots become ready
                // on the same repaint, both flash and only one tick sounds.
                if (Time.unscaledTime > lastTick + 0.1f)
                {
                    // A missing setting counts as enabled.
                    if (MC_HeroSettings.ReadyTick == null || MC_HeroSettings.ReadyTick.Value)
                    {
                        lastTick = Time.unscaledTime;
                        // Any failure in locating or playing the sound is swallowed, so hudWas is
                        // still updated below.
                        try
                        {
                            Camera cam = Camera.main;
                            // The sound is placed at the main camera, falling back to the unit's
                            // position, then to the world origin.
                            Vector3 at = cam != null ? cam.transform.position
                                : (u != null ? u.transform.position : Vector3.zero);
                            MC_Feel.PlayWords("hud_ready", new[] { "tick", "click", "ui", "button" },
                                at, 0.35f, 1.5f);
                        }
                        catch (Exception) { }
                    }
                }
            }
            // Recorded on every call, cue or not, so the next repaint compares against this one.
            hudWas[i] = ready;
        }

        /// <summary>
        /// Call before the HUD can draw. Repeated calls reuse the existing host, which survives
        /// scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (instance == null)
            {
                var go = new GameObject("MC_PossessHud");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_PossessHud>();
            }
        }

        /// <summary>
        /// Runs for every GUI event, layout and repaint alike. All sizes and lists are recomputed
        /// each time, and only the Repaint pass touches the ready history.
        /// </summary>
        void OnGUI()
        {
            Landfall.TABS.Unit u = MC_PossessKeys.Current;
            MC_UnitPowers pw = u != null ? u.GetComponent<MC_UnitPowers>() : null;
            // Nothing is drawn unless there is a held unit with MC_UnitPowers and a blueprint.
            if (pw == null || pw.BP == null) { return; }
            // Scale factor against a 1080-pixel-tall screen. At 720 pixels s is about 0.667, and
            // every pixel size below shrinks by that factor.
            float s = Screen.height / 1080f;
            if (small == null)
            {
                small = new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                big = new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }

            // Which slots this form may cast at all.
            var show = new List<int>();
            bool tf = MC_FormKit.Transformed(pw);
            // Slots 1 to 32 are probed; a negative SlotFill marks a slot as absent.
            for (int i = 1; i <= 32; i++)
            {
                if (pw.SlotFill(i) < 0f) { continue; }
                int cond = MC_UnitPowerStore.I(pw.BP, "ab" + i + ".condition");
                // Condition 12 slots show only while transformed, and condition 13 slots only
                // while not.
                if (cond == 12 && !tf) { continue; }
                if (cond == 13 && tf) { continue; }
                show.Add(i);
            }
            // With no castable slot, extras are not drawn either.
            if (show.Count == 0) { return; }
            // Panels other mods added, drawn after the powers.
            var extras = new List<Tile>();
            foreach (var f in Extras)
            {
                try { Tile[] more = f(u); if (more != null) { extras.AddRange(more); } }
                catch (Exception) { }
            }

            int count = show.Count + extras.Count;
            float gap = 8 * s;
            // Panels are 74*s wide unless they cannot fit in 94% of the width. At 1920x1080, five
            // panels stay 74 wide, giving total 402 and x 759. Thirty panels get (1804.8 - 232) /
            // 30, about 52.4 each.
            float size = Mathf.Min(74 * s, (Screen.width * 0.94f - (count - 1) * gap) / count);
            float total = count * size + (count - 1) * gap;
            float x = (Screen.width - total) * 0.5f;
            // The row's bottom edge sits 150*s above the bottom of the screen.
            float y = Screen.height - size - 150 * s;

            // Saved here and restored at the end, so the colours set while drawing do not leak
            // into later GUI drawing.
            Color old = GUI.color;
            foreach (int i in show)
            {
            string p = "ab" + i;
            Landfall.TABS.UnitBlueprint bp = pw.BP;
            AbAction a = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp, p + ".action"));
            Color col = MC_PFx.ToColor(MC_UnitPowerStore.V(bp, p + ".colour"), 1f);
            int trig = MC_UnitPowerStore.I(bp, p + ".trigger");
            // Anything from 0.999 counts as ready, which absorbs rounding near a full charge.
            float fill = Mathf.Clamp01(pw.SlotFill(i));
            bool ready = fill >= 0.999f;
            // Cue once, when the unit is selected and the cast window is open
            // so the player is at the screen to notice it.
            if (Event.current.type == EventType.Repaint) { ReadyCue(u, i, ready); }

            // Panel.
            var box = new Rect(x, y, size, size);
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = new Color(col.r, col.g, col.b, ready ? 0.85f : 0.4f);
            // The fill rises from the bottom. At fill 0.25 on a 74-pixel panel, an 18.5-pixel
            // strip is drawn at the base, faint until the slot is ready.
            GUI.DrawTexture(new Rect(box.x, box.yMax - box.height * fill, box.width, box.height * fill),
                Texture2D.whiteTexture, ScaleMode.StretchToFill);
            // Brief pop of light when the cast window opens.
            float flash;
            if (flashUntil.TryGetValue(i, out flash) && Time.unscaledTime < flash)
            { GUI.color = new Color(1f, 1f, 1f, 0.8f * (flash - Time.unscaledTime) / 0.35f);
              GUI.DrawTexture(box, Texture2D.whiteTexture); }
            // A ready frame so the player does not have to read the number.
            if (ready)
            {
                // Alpha pulses between 0.3 and 0.6 about once a second, since sin(t*6) has a
                // period near 1.05 seconds.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
                GUI.color = new Color(1f, 1f, 1f, 0.3f + 0.3f * pulse);
                GUI.DrawTexture(new Rect(box.x, box.y, box.width, 3 * s), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(box.x, box.yMax - 3 * s, box.width, 3 * s), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;

            small.fontSize = Mathf.RoundToInt(12f * s);
            small.normal.textColor = Color.white;
            // The name area stops 26*s short of the bottom, leaving room for the key label.
            GUI.Label(new Rect(box.x + 3, box.y + 4 * s, box.width - 6, box.height - 26 * s), a.Name, small);

            // Triggers 62 and 63, or any slot that KeyedForPlayer accepts, show the name of the
            // key that KeyOf picks. Trigger 61 shows the stored value rounded to a key number, and
            // every other trigger reads auto.
            string key = trig == 62 || trig == 63
                         || MC_SandeAI.KeyedForPlayer(bp, p, trig)
                ? MC_PossessKeys.Names[MC_SandeAI.KeyOf(bp, p, trig)]
                : (trig == 61
                    ? "Key " + Mathf.RoundToInt(MC_UnitPowerStore.F(bp, p + ".value")) : "auto");
            big.fontSize = Mathf.RoundToInt(14f * s);
            big.normal.textColor = new Color(1f, 0.92f, 0.5f);
            GUI.Label(new Rect(box.x, box.yMax - 22 * s, box.width, 20 * s), key, big);

            // A charge count is drawn at the top right only for more than one charge.
            int ch = pw.SlotCharges(i);
            if (ch > 1)
            {
                big.normal.textColor = Color.white;
                GUI.Label(new Rect(box.xMax - 22 * s, box.y + 2, 20 * s, 18 * s), "x" + ch, big);
            }
            // A mastery level is drawn at the top left only from level 1 up.
            int mlv = pw.MasteryLevel(i);
            if (mlv > 0)
            {
                big.normal.textColor = new Color(0.6f, 1f, 0.7f);
                GUI.Label(new Rect(box.x + 2, box.y + 2, 30 * s, 18 * s), "Lv" + mlv, big);
            }

            x += size + gap;
            }
            // Cosmetic panels.
            foreach (var ext in extras)
            {
                // Tiles are drawn like power panels but without the flash, ready frame, charge or
                // level marks, and they trigger no cues.
                Tile et = ext;
                var box = new Rect(x, y, size, size);
                float ef = Mathf.Clamp01(et.Fill);
                bool er = ef >= 0.999f;
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = new Color(et.Colour.r, et.Colour.g, et.Colour.b, er ? 0.85f : 0.4f);
                GUI.DrawTexture(new Rect(box.x, box.yMax - box.height * ef, box.width, box.height * ef),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill);
                GUI.color = Color.white;
                small.fontSize = Mathf.RoundToInt(12f * s);
                small.normal.textColor = Color.white;
                GUI.Label(new Rect(box.x + 3, box.y + 4 * s, box.width - 6, box.height - 26 * s), et.Name, small);
                big.fontSize = Mathf.RoundToInt(14f * s);
                big.normal.textColor = new Color(1f, 0.92f, 0.5f);
                GUI.Label(new Rect(box.x, box.yMax - 22 * s, box.width, 20 * s), et.Key, big);
                x += size + gap;
            }
            // Restores the colour saved before drawing.
            GUI.color = old;
        }
    }

    /// <summary>Shared behaviour for the speed abilities.</summary>
    public static class MC_Speedster
    {
        /// <summary>Speed Force and Projection Mode share speed-caster rules.</summary>
        public static bool IsSpeedAbility(AbAction a)
        {
            // Matches by display name only, so an ability with any other name is excluded.
            return a != null && (a.Name == "Speed Force" || a.Name == "Projection Mode");
        }

        /// <summary>True while the unit carries one of the speed buffs.</summary>
        public static bool Speeding(DataHandler d)
        {
            if (d == null || d.unit == null) { return false; }
            MC_TimedBuff tb = d.unit.GetComponent<MC_TimedBuff>();
            // Either buff id counts, and a unit without MC_TimedBuff is never speeding.
            return tb != null && (tb.Has("mc_speedforce") || tb.Has("mc_projectionmode"));
        }

        /// <summary>Open a three-second window in which the caster counts as breaking.</summary>
        public static void MarkBreaking(DataHandler d)
        {
            // A second mark restarts the window from now rather than adding to it.
            if (d != null) { breaking[d] = Time.time + 3f; }
        }

        /// <summary>
        /// Speeding counts as breaking on its own. Otherwise the caster must be inside a
        /// MarkBreaking window, measured in scaled Time.time, unlike the HUD's unscaled timers.
        /// </summary>
        public static bool Breaking(DataHandler d)
        {
            float until;
            return d != null && (Speeding(d) || (breaking.TryGetValue(d, out until) && Time.time < until));
        }

        /// <summary>When each caster's breaking window ends; cleared between battles.</summary>
        static readonly Dictionary<DataHandler, float> breaking =
            MC_BattleReset.Track<DataHandler, float>(new Dictionary<DataHandler, float>());
    }
}
