/*
 * Draws an immediate-mode banner for the first running clash in MC_ClashMatch.live. The banner has
 * a two-colour tug bar with a pulsing marker at the current pull and each side's name under its
 * end. Below that it shows either an intro "A VS B" slide-in or a timed caption. Ensure creates
 * one persistent host object on its first call, and later calls do nothing. Each OnGUI call reads
 * the match's tug, colours, names, start time and caption. It draws nothing when no clash is live,
 * when the first one has ended, or when the banner option is off. All sizes are scaled from a
 * layout 1080 pixels high.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Unity.Entities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarneNo {
    /// <summary>
    /// UI for group clashes: names each side and tracks the tug of war.
    /// Banners are drawn only while a clash runs so they cannot leak elsewhere.
    /// </summary>
    public class MC_ClashHud : MonoBehaviour {
        static MC_ClashHud instance;

        /// <summary>
        /// The static instance guard keeps a single host, and DontDestroyOnLoad keeps it across
        /// scene loads.
        /// </summary>
        public static void Ensure() {
            if (instance != null) return;
            var go = new GameObject("MC_ClashHud");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MC_ClashHud>();
        }

        GUIStyle big, small;

        void OnGUI() {
            // Only the first entry is shown, even when several clashes are live.
            if (MC_ClashMatch.live.Count == 0 || !MC_CombatHooks.On(MC_CombatHooks.Banners, true)) return;
            var m = MC_ClashMatch.live[0];
            if (m == null || m.ended) return;

            // At 720 pixels high the scale is about 0.67, so the 640-wide bar becomes about 427
            // pixels.
            float scale = Screen.height / 1080f;
            // The styles are made once; their font sizes and colours are set again on each call
            // because scale and alpha change.
            if (big == null) {
                big = new GUIStyle { fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter };
                small = new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            }

            var prev = GUI.color;
            float barW = 640 * scale, barH = 16 * scale;
            float x = (Screen.width - barW) * 0.5f, y = 120 * scale;
            // tug is mapped from -1..1 onto 0..1: a tug of 0.4 gives 0.7, so A's colour fills the
            // left 70%, and values past ±1 clamp to a full bar.
            float ta = Mathf.Clamp01(0.5f + 0.5f * m.tug); // >0.5: clan A has the upper hand

            // drawn solid; wrapping a group in a fading color would white out every glyph inside it
            Color ca = m.ColourA, cb = m.ColourB;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            // A dark frame 3 unscaled pixels wider than the bar on every side.
            GUI.DrawTexture(new Rect(x - 3, y - 3, barW + 6, barH + 6), Texture2D.whiteTexture);
            GUI.color = new Color(ca.r, ca.g, ca.b, 0.95f);
            GUI.DrawTexture(new Rect(x, y, barW * ta, barH), Texture2D.whiteTexture);
            GUI.color = new Color(cb.r, cb.g, cb.b, 0.95f);
            GUI.DrawTexture(new Rect(x + barW * ta, y, barW * (1f - ta), barH), Texture2D.whiteTexture);

            // the rope, resting at the current pull
            float mid = x + barW * ta;
            // The marker's width swings between 0.6 and 1.4 times its base on unscaled time, so it
            // keeps pulsing when the game's time scale is zero.
            float mw = 6 * scale * (1f + 0.4f * Mathf.Sin(Time.unscaledTime * 30f));
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(mid - mw * 0.5f, y - 4 * scale, mw, barH + 8 * scale), Texture2D.whiteTexture);

            // team names under each end, clan coloured
            small.fontSize = Mathf.RoundToInt(18 * scale);
            // The shared style's alignment and colour are set before each label because the second
            // label changes them.
            small.alignment = TextAnchor.MiddleLeft;
            small.normal.textColor = ca;
            // GUI.color tints labels too, so it is reset to white and the style's text colour
            // alone gives the clan colour.
            GUI.color = Color.white;
            GUI.Label(new Rect(x, y + barH + 4 * scale, barW * 0.5f, 26 * scale), m.NameA.ToUpperInvariant(), small);
            small.alignment = TextAnchor.MiddleRight;
            small.normal.textColor = cb;
            GUI.Label(new Rect(x + barW * 0.5f, y + barH + 4 * scale, barW * 0.5f, 26 * scale), m.NameB.ToUpperInvariant(), small);

            // the "X vs Y" slide-in at the very start, or a caption after a goal
            float age = Time.time - m.born;
            if (age < 1.6f) {
                // Cubic ease-out over the first 0.25 s: at 0.125 s the clamp gives 0.5, and slide
                // is 1 − 0.125 = 0.875.
                float slide = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.25f), 3f);
                // Alpha holds at 1 until 1.2 s, then falls linearly to 0 at 1.6 s; at 1.4 s it is
                // 0.5.
                float alpha = Mathf.Clamp01((1.6f - age) / 0.4f);
                big.fontSize = Mathf.RoundToInt(64 * scale);
                float cy = Screen.height * 0.32f;
                big.normal.textColor = new Color(ca.r, ca.g, ca.b, alpha);
                // Name A slides in from off the left edge to sit left of centre, and name B
                // mirrors it from off the right edge.
                GUI.Label(new Rect(Mathf.Lerp(-Screen.width * 0.5f, Screen.width * 0.5f - 560 * scale, slide), cy - 50 * scale, 520 * scale, 100 * scale), m.NameA.ToUpperInvariant(), big);
                big.normal.textColor = new Color(cb.r, cb.g, cb.b, alpha);
                GUI.Label(new Rect(Mathf.Lerp(Screen.width * 1.5f, Screen.width * 0.5f + 40 * scale, slide), cy - 50 * scale, 520 * scale, 100 * scale), m.NameB.ToUpperInvariant(), big);
                // The VS starts at 1.6 times its size, 128 points at scale 1, and shrinks to 80 as
                // the slide finishes.
                big.fontSize = Mathf.RoundToInt(80 * scale * (1f + 0.6f * (1f - slide)));
                big.normal.textColor = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(Screen.width * 0.5f - 100 * scale, cy - 60 * scale, 200 * scale, 120 * scale), "VS", big);
            } else if (Time.unscaledTime < m.captionUntil && m.caption != "VS") {
                big.fontSize = Mathf.RoundToInt(40 * scale);
                big.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
                // The caption is drawn first in translucent black, 3 pixels lower, as a drop
                // shadow under the white copy.
                GUI.Label(new Rect(0f, y + barH + 30 * scale + 3, Screen.width, 60 * scale), m.caption, big);
                big.normal.textColor = Color.white;
                GUI.Label(new Rect(0f, y + barH + 30 * scale, Screen.width, 60 * scale), m.caption, big);
            }
            // Restores the tint that was in effect on entry so later GUI drawing is not coloured
            // by this one.
            GUI.color = prev;
        }
    }
}
