/*
 * Show lazily creates one persistent component and stores an end time, duration and strength on
 * it, and OnGUI reads those fields to paint random coloured stripes and two tinted edge bars.
 * Timing uses unscaled time, so slowing or pausing the game does not stretch the effect. Once the
 * end time passes, OnGUI resets strength to zero.
 */
using System;
using UnityEngine;

namespace GarneNo
    {
    // MC_GlitchScreen - a momentary CRT-noise flicker + LCD chroma fringing painted over the
    // screen. Presentation-only - pure IMGUI, no entities touched. Gated by the ScreenFx
    // switch. Stacking show calls extend/strengthen it.
    public class MC_GlitchScreen : MonoBehaviour
        {
        private static readonly Color[] Palette = {
            new Color(0.2f, 0.95f, 1f), new Color(1f, 0.25f, 0.65f), new Color(0.98f, 0.93f, 0.2f) };
        private static MC_GlitchScreen instance;
        private float until, length = 0.5f, strength;

        public static void Show(float seconds, float strength)
            {
            if(strength <= 0.02f || !MC_CombatHooks.On(MC_CombatHooks.ScreenFx, true) || !MC_Photo.Safe) return;
            if(instance == null)
                {
                var go = new GameObject("MC_GlitchScreen");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MC_GlitchScreen>();
                }
            bool stacking = Time.unscaledTime < instance.until;
            // A repeat call restarts the timer with the new duration rather than adding to it. The
            // 0.1 floor keeps the division by length in OnGUI away from zero.
            instance.length = Mathf.Max(0.1f, seconds);
            instance.until = Time.unscaledTime + instance.length;
            // While still active, the larger strength wins: 0.8 running plus a 0.5 call keeps 0.8.
            instance.strength = Mathf.Max(stacking ? instance.strength : 0f, strength);
            }

        private void OnGUI()
            {
            float left = until - Time.unscaledTime;
            // OnGUI runs for several events per frame, so drawing happens only on Repaint.
            if(left <= 0f || Event.current.type != EventType.Repaint)
                {
                strength = left <= 0f ? 0f : strength;
                return;
                }
            float progress = 1f - Mathf.Clamp01(left / length);
            // With strength 1, length 0.5 and 0.25 left, progress is 0.5, lerp gives 0.65, and the
            // fade factor clamps to 1, so s is 0.65. The fade factor drops linearly to zero over
            // the final 0.1 seconds.
            float s = strength * Mathf.Lerp(0.3f, 1f, progress) * Mathf.Clamp01(left / 0.1f);
            float w = Screen.width, h = Screen.height;
            var pixel = Texture2D.whiteTexture; var old = GUI.color;

            // flicker stripes
            int stripes = 3 + Mathf.RoundToInt(8f * progress);
            // Stripe positions are re-randomised on every repaint, which makes them flicker. The
            // count rises from 3 to 11 as progress goes from 0 to 1.
            for(int i = 0; i < stripes; i++)
                {
                float sw = UnityEngine.Random.Range(0.08f, 0.45f) * w;
                var col = Palette[UnityEngine.Random.Range(0, Palette.Length)];
                GUI.color = new Color(col.r, col.g, col.b, s * 0.3f);
                GUI.DrawTexture(new Rect(UnityEngine.Random.value * (w - sw), UnityEngine.Random.value * h,
                                         sw, UnityEngine.Random.Range(1f, 3f)), pixel);
                }
            // chromatic fringing at the edges
            float bleed = w * 0.012f * (0.5f + progress);
            float shift = UnityEngine.Random.Range(-0.4f, 0.4f) * bleed;
            GUI.color = new Color(Palette[0].r, Palette[0].g, Palette[0].b, s * 0.25f);
            GUI.DrawTexture(new Rect(shift, 0f, bleed, h), pixel);
            GUI.color = new Color(Palette[1].r, Palette[1].g, Palette[1].b, s * 0.25f);
            // The right bar is offset by the negative of the left bar's shift, so the two bars
            // move in opposite directions.
            GUI.DrawTexture(new Rect(w - bleed - shift, 0f, bleed, h), pixel);

            // Restoring the colour keeps later IMGUI drawing from being tinted.
            GUI.color = old;
            }
        }
    }
