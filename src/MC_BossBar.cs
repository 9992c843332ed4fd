/*
 * Draws boss health bars along the top of the screen with Unity's immediate-mode GUI during a
 * battle, for at most the first two living bosses in the active powers list. OnGUI scales all
 * drawing to a 1080-unit-tall layout and shifts the bars right when the creator canvas is open.
 * Each bar keeps a pale trailing segment that eases down toward current health, stored per boss in
 * a dictionary between frames. Styles and the white texture are built lazily on the first frame
 * that has a boss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using GarneNo.Database;
using GarneNo.Items;
using Unity.Entities;
using GarneNo.AI.Behaviours;
using GarneNo.Auth;
using MC_UnitCreator;
using static GarneNo.MCDropdownWindow;
using GarneNo.GameEvents;
using GarneNo;
namespace GarneNo
{
    public class MC_BossBar : MonoBehaviour
    {
        private GUIStyle title, phaseText; private Texture2D white;
        /// <summary>
        /// Last displayed health fraction per boss, so the pale trail can keep easing across
        /// frames.
        /// </summary>
        private readonly Dictionary<MC_UnitPowers, float> shown = new Dictionary<MC_UnitPowers, float>();
        private void EnsureStyles()
        {   
            // All three style fields are created together, so a non-null title means setup is
            // done.
            if (title != null) return;
            white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply(); white.hideFlags = HideFlags.HideAndDontSave;
            title = new GUIStyle { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            phaseText = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.MiddleRight };
        }
        /// <summary>
        /// Tints the shared white pixel through GUI.color and restores the old colour so later GUI
        /// draws are not tinted.
        /// </summary>
        private void Box(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = o; }
        private void Shadowed(Rect r, string text, GUIStyle style) 
        {   
            // Draws a dark copy 2 units down-right, then the real text, restoring the style's
            // colour in between because the style object is shared.
            var o = style.normal.textColor; style.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
            style.normal.textColor = o;
            GUI.Label(r, text, style);
        }
        private void OnGUI() 
        {   
            if (MC_UnitPowers.Active.Count == 0 || !MC_Battle.InBattleNow()) return;
            var bosses = new List<MC_UnitPowers>(); 
            foreach (var p in MC_UnitPowers.Active) 
                if (p != null && p.IsBoss && p.Data != null && !p.Data.Dead) bosses.Add(p); 
            if (bosses.Count == 0) return; 
            EnsureStyles(); 
            float ui = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(ui, ui, 1f));
            // With a 2560x1440 screen, ui is about 1.333 and W becomes 1920 layout units.
            float W = Screen.width / ui;
            float left = 0f; var creator = MCCreator._instance;          
            if (creator != null && creator.CreatorCanvas != null && creator.CreatorCanvas.activeInHierarchy)
                left = 1060f; 
            // Width is capped at 1100 but leaves 120 units of margin; with W 1920 and left 1060 it
            // is 740.
            float width = Mathf.Min(1100f, W - left - 120f), y = 30f; 
            for (int k = 0; k < Mathf.Min(2, bosses.Count); k++) 
            { 
                var p = bosses[k]; 
                float frac = p.HealthFractionPublic();
                // On first sight or when health rises, the trail snaps to current health; it only
                // ever falls gradually.
                if (!shown.TryGetValue(p, out var disp) || disp < frac) disp = frac; 
                // Falls at 0.35 of the bar per real second, so 0.8 to 0.5 takes about 0.86 s,
                // unaffected by time scale.
                disp = Mathf.MoveTowards(disp, frac, Time.unscaledDeltaTime * 0.35f); 
                shown[p] = disp; 
                string nm = MC_UnitPowerStore.S(p.Blueprint, "boss.title"); 
                if (string.IsNullOrEmpty(nm)) nm = MC_Names.Pretty(Database.MC_DatabaseMaster._instance.GetDisplayNameFromItem(p.Blueprint, AssetType.Character));
                Color accent = MC_PFx.ToColor(MC_UnitPowerStore.V(p.Blueprint, "boss.colour"), 1f);
                float x = left + (W - left - width) / 2f; 
                Shadowed(new Rect(x, y, width, 36), nm.ToUpperInvariant(), title); 
                bool flash = Time.unscaledTime < p.PhaseFlashUntil; 
                // Phase counts from zero, so nothing is shown in the first phase and phase 1 reads
                // "PHASE 2".
                if (p.Phase > 0) Shadowed(new Rect(x, y, width, 36), (flash ? ">> " : "") + "PHASE " + (p.Phase + 1), phaseText); 
                Rect bar = new Rect(x, y + 40, width, 26); 
                Box(new Rect(bar.x - 3, bar.y - 3, bar.width + 6, bar.height + 6), new Color(0, 0, 0, 0.75f)); 
                Box(bar, new Color(0.15f, 0.15f, 0.15f, 0.9f)); 
                // The trail is drawn under the current-health fill, so only recently lost health
                // shows pale.
                Box(new Rect(bar.x, bar.y, bar.width * disp, bar.height), new Color(1f, 0.9f, 0.75f, 0.85f)); 
                Color main = flash ? Color.Lerp(accent, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 20f)) : accent; 
                Box(new Rect(bar.x, bar.y, bar.width * frac, bar.height), main); Box(new Rect(bar.x, bar.y, bar.width * frac, 6), new Color(1, 1, 1, 0.25f));
                // Thresholds are percentages clamped to the bar; markers for phases already
                // reached are dimmed.
                for (int t = 1; t <= 3; t++) if (p.PhaseEnabled(t)) { float tx = bar.x + bar.width * Mathf.Clamp01(p.PhaseThreshold(t) / 100f); Box(new Rect(tx - 2, bar.y - 6, 4, bar.height + 12), p.Phase >= t ? new Color(1, 1, 1, 0.35f) : Color.white); } 
                // A second bar stacks 90 units below the first.
                y += 90; 
            } 
        }
    }
}
