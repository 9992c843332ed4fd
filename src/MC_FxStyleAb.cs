/*
 * Turns a unit's per-slot fx values into a size multiplier, an optional second colour and a spark
 * texture for an MC_FxStyle. Every value is read from the unit's power store under keys built from
 * the ability's slot name plus a suffix.
 */
using System;
using UnityEngine;

namespace GarneNo
{
    // Resolves the WEAPON fx dialog one-liners and the per-unit fx colour 2 / size / particles rows into
    // an MC_FxStyle.
    public static class MC_FxStyleAb
    {
        public static float SizeOf(MC_AbilityCtx c)
        {
            if (c == null || c.bp == null || string.IsNullOrEmpty(c.slot)) return 1f;
            // A stored 0 or less means unset and gives 1. Otherwise the value is a percentage
            // clamped to 10..400, so 250 gives 2.5 and 5 becomes 10, giving 0.1.
            float fxs = MC_UnitPowerStore.F(c.bp, c.slot + ".fxSize");
            return fxs <= 0f ? 1f : Mathf.Clamp(fxs, 10f, 400f) / 100f;
        }

        public static Color? Colour2Of(MC_AbilityCtx c)
        {
            if (c == null || c.bp == null || string.IsNullOrEmpty(c.slot)) return null;
            Vector3 c2 = MC_UnitPowerStore.V(c.bp, c.slot + ".fxColour2");
            // A near-zero vector or exactly (1,1,1) counts as no second colour.
            if (c2.sqrMagnitude > 0.0001f && c2 != Vector3.one) return MC_PFx.ToColor(c2, 1f);
            return null;
        }

        // Null = no ability context, unit or slot to read the fx values from.
        public static MC_FxStyle Of(MC_AbilityCtx c)
        {
            if (c == null || c.bp == null || string.IsNullOrEmpty(c.slot)) return null;
            MC_FxStyle s = new MC_FxStyle { size = SizeOf(c), impact = MC_UnitPowerStore.I(c.bp, c.slot + ".fxImpact") };
            Vector3 c2 = MC_UnitPowerStore.V(c.bp, c.slot + ".fxColour2");
            // Uses the same unset test as Colour2Of, but also sets hasColour2 so callers can tell
            // the colour was given.
            if (c2.sqrMagnitude > 0.0001f && c2 != Vector3.one) { s.hasColour2 = true; s.colour2 = MC_PFx.ToColor(c2, 1f); }
            int part = MC_UnitPowerStore.I(c.bp, c.slot + ".fxParticles");
            // Codes 1 to 5 pick a built-in texture and 6 picks a custom one. Any other code leaves
            // sparkTex as the style's default.
            switch (part)
            {
                case 1: s.sparkTex = "spark"; break;
                case 2: s.sparkTex = "star"; break;
                case 3: s.sparkTex = "ember"; break;
                case 4: s.sparkTex = "glow"; break;
                case 5: s.sparkTex = "flame"; break;
                case 6:
                    string b = MC_UnitPowerStore.S(c.bp, c.slot + ".fxTexture").Trim();
                    // Strips a ".png" suffix in any letter case, so "Smoke.PNG" is looked up as
                    // "Smoke".
                    if (b.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) b = b.Substring(0, b.Length - 4);
                    // A custom name unknown to MC_FxMat gives null rather than a missing texture.
                    s.sparkTex = MC_FxMat.Has(b) ? b : null;
                    break;
            }
            return s;
        }
    }
}
