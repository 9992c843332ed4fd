/*
 * Builds simple weapon models from code. Build matches the weapon name exactly against eight names
 * and calls that weapon's builder. Each builder adds parts under root by passing MC_ModelKit.Part
 * a mesh from MC_ModelKit or MC_Weapons2Model, a colour and a flag. c1 and c2 come from the
 * caller; the four static colours are a fixed palette. Most parts sit between y 0 and 1.
 */
using UnityEngine;
namespace GarneNo
{
    public static class MC_Weapons7Model
    {
        /// <summary>
        /// Fixed palette used beside the caller's colours: steel only by Saber, dark by Cursed and
        /// Saber, gold by Kikoku and FlameNichirin, wood only by Glider.
        /// </summary>
        static readonly Color steel = new Color(0.8f, 0.82f, 0.86f);
        static readonly Color dark = new Color(0.08f, 0.08f, 0.1f);
        static readonly Color gold = new Color(0.9f, 0.72f, 0.25f);
        static readonly Color wood = new Color(0.45f, 0.29f, 0.14f);
        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            // The match is exact and case-sensitive with no default branch, so a name not listed
            // adds nothing to root.
            switch (kind)
            {
                case "Totsuka Sword": Totsuka(root, c1, c2); break;
                case "Kikoku": Kikoku(root, c1, c2); break;
                case "Flame Nichirin": FlameNichirin(root, c1, c2); break;
                case "Cursed Katana": Cursed(root, c1, c2); break;
                case "Lightsaber": Saber(root, c1, c2); break;
                case "Mjolnir": Mjolnir(root, c1, c2); break;
                case "Kamish Dagger": Kamish(root, c1, c2); break;
                case "Glider Staff": Glider(root, c1, c2); break;
            }
        }
        // blade helper: metal body + glowing edge
        static void Edge(Transform root, float y0, float y1, float width, float curve, Color body, Color edge)
        {
            // The second blade is inset 0.01 at the base and 0.005 at the tip, 0.002 wider, and
            // uses 0.003 instead of 0.009, so it hugs the body. Kikoku's 0.17 to 1.0 blade gets an
            // edge from 0.18 to 0.995.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(y0, y1, width, 0.009f, curve, true, false), body, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(y0 + 0.01f, y1 - 0.005f, width + 0.002f, 0.003f, curve,
                true, true), edge, true);
        }
        static void Pommel(Transform root, Color c, bool glow = false)
        {
            // Centred at y -0.004 with radius 0.026, the ball reaches about y -0.03, just below
            // the grip's start. Only Kamish passes glow as true.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.026f, 5), c, glow);
        }
        static void Totsuka(Transform root, Color c1, Color c2)
        {
            // orbs, ring, flame flicks, blade
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.05f, 0f), 0.06f, 6), c2, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.14f, 0f), 0.042f, 5), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.10f, 0.040f, 0.010f), new Color(0.6f, 0.1f, 0.1f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.02f, 0.03f, 0.17f, 0.22f, 10), c1, true); // flame flicks below
            // The second blade runs 0.25 to 0.95 and is 0.02 wide, so the pale strip lies inside
            // the 0.2 to 1.0, 0.045-wide outer blade.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.2f, 1.0f, 0.045f, 0.012f, 0.03f, true, false), c1, true);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.25f, 0.95f, 0.02f, 0.016f, 0.03f, true, false),
                new Color(1f, 0.85f, 0.6f), true);
        }
        static void Kikoku(Transform root, Color c1, Color c2)
        {
            Edge(root, 0.17f, 1.0f, 0.026f, 0.04f, c1, new Color(0.85f, 0.95f, 1f));
            // Two boxes share a centre and swap their x and z sizes, forming a cross guard just
            // above the handle, which ends at 0.16.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.165f, 0f), new Vector3(0.10f, 0.012f, 0.03f)), gold, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.165f, 0f), new Vector3(0.03f, 0.012f, 0.10f)), gold, false);
            MC_ModelKit.Handle(root, 0.00f, 0.16f, 0.017f, c2, Color.white);
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.15f, 0.028f, 0.014f), new Color(0.95f, 0.95f, 0.92f), false);
            Pommel(root, gold);
        }
        static void FlameNichirin(Transform root, Color c1, Color c2)
        {
            Edge(root, 0.20f, 1.0f, 0.030f, 0.03f, new Color(0.75f, 0.22f, 0.1f), c1);
            for (int i = 0; i < 6; i++)
            {
                // Six steps of 60 degrees make a full turn around y. Each box sits 0.035 out along
                // the turned z axis at height 0.19. Composing q with the 25-degree x rotation
                // tilts each box relative to its own heading rather than the world.
                Quaternion q = Quaternion.Euler(0f, i * 60f, 0f);
                MC_ModelKit.Part(root, MC_ModelKit.Box(q * new Vector3(0f, 0f, 0.035f) + Vector3.up * 0.19f,
                    new Vector3(0.02f, 0.035f, 0.025f), q * Quaternion.Euler(25f, 0f, 0f)), c1, true);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.035f, 0.035f, 0.18f, 0.195f, 12), gold, false); // guard
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.017f, c2, new Color(0.6f, 0.15f, 0.08f));
            Pommel(root, gold);
        }
        static void Cursed(Transform root, Color c1, Color c2)
        {
            Edge(root, 0.20f, 1.0f, 0.030f, 0.03f, c1, new Color(0.7f, 0.05f, 0.08f));
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.034f, 0.034f, 0.185f, 0.20f, 12), dark, false); // guard
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.017f, dark, c2);
            // Offset 0.03 on x, so this red box sits on one side of the grip near its bottom, not
            // on the centre line.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.03f, 0.02f, 0f), new Vector3(0.012f, 0.06f, 0.025f)),
                new Color(0.85f, 0.1f, 0.1f), false);
            Pommel(root, c2);
        }
        static void Saber(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.022f, 0.022f, 0f, 0.16f, 12), steel, false);
            // The first Ring argument steps 0.03, 0.055, 0.08 and 0.105, spacing four dark bands
            // evenly along the steel hilt.
            for (int i = 0; i < 4; i++)
                MC_ModelKit.Part(root, MC_ModelKit.Ring(0.03f + i * 0.025f, 0.024f, 0.005f), dark, false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.026f, 0.026f, 0.13f, 0.17f, 12), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.024f, 0.09f, 0f), new Vector3(0.01f, 0.02f, 0.012f)), new Color(1f, 0.2f, 0.1f), true);
            // the beam: shaft, tapered tip and white core
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.017f, 0.017f, 0.17f, 0.98f, 12), c1, true);
            // The taper continues the shaft's 0.017 radius from 0.98 down to 0.004 at 1.0. The
            // white core is thinner and ends at 0.985, just inside the tip.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.017f, 0.004f, 0.98f, 1.0f, 12), c1, true);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.008f, 0.008f, 0.17f, 0.985f, 8), Color.white, true);
        }
        static void Mjolnir(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Handle(root, 0.02f, 0.68f, 0.022f, c2, new Color(0.18f, 0.11f, 0.06f));
            MC_ModelKit.Part(root, MC_ModelKit.TiltRing(0f, 0.04f, 0.008f, 70f, 0f), c2, false);
            // The band is 0.21 by 0.5 against the head's 0.20 by 0.48, so it shows around the
            // head. The plates at x ±0.105 sit just past the head's 0.10 half-width.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.84f, 0f), new Vector3(0.20f, 0.30f, 0.48f)), c1, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.84f, 0f), new Vector3(0.21f, 0.04f, 0.5f)),
                new Color(0.45f, 0.47f, 0.52f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.105f, 0.84f, 0f), new Vector3(0.004f, 0.18f, 0.18f)),
                new Color(0.5f, 0.85f, 1f), true);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.105f, 0.84f, 0f), new Vector3(0.004f, 0.18f, 0.18f)),
                new Color(0.5f, 0.85f, 1f), true);
        }
        static void Kamish(Transform root, Color c1, Color c2)
        {
            // This blade is widest (0.06) and most curved (0.10) of the bladed builders, and
            // starts at 0.30 just above the guard at 0.29.
            Edge(root, 0.30f, 1.0f, 0.060f, 0.10f, new Color(0.25f, 0.2f, 0.32f), c1);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.29f, 0f), new Vector3(0.05f, 0.025f, 0.14f)), c2, false);
            // z 0.07 is half the guard's 0.14 depth, so the glowing ball sits at one guard end.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.29f, 0.07f), 0.016f, 3), c1, true);
            MC_ModelKit.Handle(root, 0f, 0.28f, 0.022f, c2, new Color(0.3f, 0.15f, 0.5f));
            Pommel(root, c1, true);
        }
        static void Glider(Transform root, Color c1, Color c2)
        {
            // The shaft spans the full 0 to 1 height. The two fins at z ±0.035 are c2, the wood
            // crosspiece sits at 0.60, and dark caps cover 0 to 0.03 and 0.97 to 1.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.020f, 0.018f, 0f, 1f, 10), c1, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.80f, 0.035f), new Vector3(0.012f, 0.32f, 0.05f)), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.80f, -0.035f), new Vector3(0.012f, 0.32f, 0.05f)), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.60f, 0f), new Vector3(0.05f, 0.025f, 0.12f)), wood, false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.024f, 0.024f, 0.97f, 1f, 10), new Color(0.2f, 0.12f, 0.06f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.024f, 0.024f, 0f, 0.03f, 10), new Color(0.2f, 0.12f, 0.06f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.86f, 0.045f, 0.006f), new Color(0.3f, 0.65f, 0.95f), false);
        }
    }
}
