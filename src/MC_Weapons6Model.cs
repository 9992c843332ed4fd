/*
 * Builds a weapon model under a given root from a display name and two caller-chosen colours, c1
 * and c2. Build routes the name to one builder per weapon. Each builder adds outlined meshes from
 * MC_ModelKit and MC_Weapons2Model to the same root, mostly along the y axis between about 0 and
 * 1. The builders share no mutable state, only the four fixed colours below. Calls to Build are
 * independent, so each call adds another set of parts under root.
 */
using System;
using UnityEngine;

namespace GarneNo
{
    /// <summary>Model layouts for fourteen weapons, each assembled from outlined parts in two chosen colours; edged ones share the two-part blade, handle and pommel helpers.</summary>
    public static class MC_Weapons6Model
    {
        /// <summary>
        /// Fixed palette used beside c1 and c2, so these parts keep their colour whatever the
        /// caller picks; wood appears only in Kris and dark only in Macuahuitl and Kusanagi.
        /// </summary>
        static readonly Color dark = new Color(0.08f, 0.08f, 0.1f);
        static readonly Color steel = new Color(0.80f, 0.82f, 0.86f);
        static readonly Color gold = new Color(0.90f, 0.72f, 0.25f);
        static readonly Color wood = new Color(0.40f, 0.26f, 0.13f);

        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            // The match is exact and case-sensitive, and there is no default, so an unknown or
            // misspelt name returns without adding anything to root.
            switch (kind)
            {
                case "Gravity Hammer": GravityHammer(root, c1, c2); return;
                case "Vampire Fang": VampireFang(root, c1, c2); return;
                case "Thorn Vine Blade": ThornVine(root, c1, c2); return;
                case "Frost Axe": FrostAxe(root, c1, c2); return;
                case "Void Scythe": VoidScythe(root, c1, c2); return;
                case "Pharaoh Khopesh": Khopesh(root, c1, c2); return;
                case "Katar": Katar(root, c1, c2); return;
                case "Tomahawk": Tomahawk(root, c1, c2); return;
                case "Naginata": Naginata(root, c1, c2); return;
                case "Macuahuitl": Macuahuitl(root, c1, c2); return;
                case "Sai": Sai(root, c1, c2); return;
                case "Kris": Kris(root, c1, c2); return;
                case "Sakabato": Sakabato(root, c1, c2); return;
                case "Kusanagi": Kusanagi(root, c1, c2); return;
            }
        }

        /// <summary>
        /// Adds a body blade and then a thin edge strip from the same curve, so the strip follows
        /// the body's bend. The strip is inset 0.010 at the base and 0.005 at the tip, is 0.002
        /// wider and is 0.003 thick. For Vampire Fang, 0.20–1.0 at width 0.045 gives an edge from
        /// 0.21 to 0.995 at width 0.047. Only the strip is passed true as the final argument to
        /// Part.
        /// </summary>
        static void Edge(Transform root, float y0, float y1, float width, float thick, float curve, Color body, Color edge)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Blade(y0, y1, width, thick, curve, true, false), body, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(y0 + 0.010f, y1 - 0.005f, width + 0.002f, 0.003f, curve, true, true), edge, true);
        }
        /// <summary>
        /// Constant-radius rod from y0 to y1, because both radius arguments are r.
        /// </summary>
        static void Shaft(Transform root, float y0, float y1, float r, Color c)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(r, r, y0, y1, 10), c, false);
        }
        /// <summary>
        /// Box turned only about the X axis by turnX degrees, so callers can fan pieces forward or
        /// back in the Y–Z plane.
        /// </summary>
        static void Piece(Transform root, Vector3 centre, Vector3 size, float turnX, Color c, bool glow = false)
        {
            MC_ModelKit.Part(root, MC_ModelKit.Box(centre, size, Quaternion.Euler(turnX, 0f, 0f)), c, glow);
        }
        /// <summary>
        /// The ball sits just below y = 0, so it caps the bottom of the grip.
        /// </summary>
        static void Pommel(Transform root, Color c, bool glow = false)
        {
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, -0.004f, 0f), 0.026f, 5), c, glow);
        }

        // 1) Gravity Hammer: a blocky head with glowing side orbs and a ring around it
        static void GravityHammer(Transform root, Color c1, Color c2)
        {
            // The shaft stops at 0.8, where the head box begins: it is centred at 0.9 and is 0.20
            // tall.
            Shaft(root, 0f, 0.8f, 0.020f, c2);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.9f, 0f), new Vector3(0.30f, 0.20f, 0.18f), null), c2, false);
            // Slightly larger than the head in x and z but only 0.04 tall, so it shows as a steel
            // band around the head's middle.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.9f, 0f), new Vector3(0.32f, 0.04f, 0.20f), null), steel, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.9f, 0.10f), 0.06f, 5), c1, true);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.9f, -0.10f), 0.06f, 5), c1, true);
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(0f, 0.9f, 0f), 0.20f, 0.17f, 0.20f, 14), c1, true);
            Pommel(root, c1, true);
        }

        // 2) Vampire Fang: curved white blade with a glowing edge and ring guard
        static void VampireFang(Transform root, Color c1, Color c2)
        {
            // Curve 0.16 is the strongest bend among the Edge callers, giving the fang shape.
            Edge(root, 0.20f, 1.0f, 0.045f, 0.009f, 0.16f, new Color(0.90f, 0.88f, 0.90f), c1);
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(0f, 0.19f, 0f), 0.05f, 0.03f, 0.008f, 14), c1, true);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.017f, c2, new Color(0.45f, 0.04f, 0.08f));
            Pommel(root, c1, true);
        }

        // 3) Thorn Vine Blade: curved green blade with alternating thorns
        static void ThornVine(Transform root, Color c1, Color c2)
        {
            Edge(root, 0.20f, 1.0f, 0.028f, 0.012f, 0.03f, new Color(0.30f, 0.50f, 0.20f), c1);
            // Six thorns at y = 0.32, 0.43 … 0.87. Even i puts a thorn on +z tilted +40°, and odd
            // i puts it on −z tilted −40°, so they alternate sides.
            for (int i = 0; i < 6; i++)
            {
                float y = 0.32f + i * 0.11f;
                float side = (i % 2 == 0) ? 1f : -1f;
                Piece(root, new Vector3(0f, y, side * 0.032f), new Vector3(0.008f, 0.035f, 0.03f), side * 40f, new Color(0.25f, 0.40f, 0.15f));
            }
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(0f, 0.19f, 0f), 0.05f, 0.035f, 0.010f, 12), new Color(0.30f, 0.45f, 0.18f), false);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.017f, c2, new Color(0.30f, 0.50f, 0.20f));
            Pommel(root, c1, true);
        }

        // 4) Frost Axe: wedge head plus icicle spikes, ice-blue edge
        static void FrostAxe(Transform root, Color c1, Color c2)
        {
            Shaft(root, 0f, 0.92f, 0.020f, c2);
            // Centred at z 0.10 with depth 0.20, the wedge spans z 0 to 0.20. The glowing strip at
            // z 0.205 sits just past its front face, and the steel block at −0.07 forms the back
            // of the head.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.78f, 0.10f), new Vector3(0.02f, 0.30f, 0.20f), null), new Color(0.82f, 0.94f, 1.0f), false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.78f, 0.205f), new Vector3(0.006f, 0.32f, 0.010f), null), c1, true);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.78f, -0.07f), new Vector3(0.02f, 0.18f, 0.08f), null), steel, false);
            // Three icicles at y 0.68, 0.78 and 0.88, tilted 25°, 0° and −25°, so they fan across
            // the head.
            for (int i = 0; i < 3; i++)
            {
                Piece(root, new Vector3(0f, 0.68f + i * 0.10f, 0.10f), new Vector3(0.012f, 0.06f, 0.025f), 25f - i * 25f, c1, true);
            }
            // Tapering spike from the shaft top at 0.92 up to 1.0.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.012f, 0.001f, 0.92f, 1.0f, 6), steel, false);
            Pommel(root, c1, true);
        }

        // 5) Void Scythe: long staff, swept blade of segments ending in a glowing tip
        static void VoidScythe(Transform root, Color c1, Color c2)
        {
            Shaft(root, 0f, 0.82f, 0.017f, c2);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0f, 0.86f, 0f), 0.05f, 5), c1, true);
            // The segments step outward in z (0.08, 0.20, 0.30, 0.35) while their tilt grows
            // (−12°, −40°, −75°, −100°). Together they approximate a blade that sweeps forward and
            // then hooks down. Only the last segment glows.
            Piece(root, new Vector3(0f, 0.90f, 0.08f), new Vector3(0.02f, 0.07f, 0.16f), -12f, new Color(0.15f, 0.10f, 0.25f));
            Piece(root, new Vector3(0f, 0.95f, 0.20f), new Vector3(0.018f, 0.06f, 0.14f), -40f, new Color(0.15f, 0.10f, 0.25f));
            Piece(root, new Vector3(0f, 0.90f, 0.30f), new Vector3(0.014f, 0.05f, 0.12f), -75f, new Color(0.15f, 0.10f, 0.25f));
            Piece(root, new Vector3(0f, 0.86f, 0.35f), new Vector3(0.008f, 0.03f, 0.07f), -100f, c1, true);
            // Ring centred on the second segment. This scythe has no pommel.
            MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(0f, 0.90f, 0.20f), 0.08f, 0.050f, 0.004f, 14), c1, true);
        }

        // 6) Pharaoh Khopesh: gold sickle with a hooked tip and a ball pommel
        static void Khopesh(Transform root, Color c1, Color c2)
        {
            // Curve 0 gives a straight lower blade ending at 0.80. The three pieces below add the
            // hooked tip, which turns further with each step.
            Edge(root, 0.18f, 0.80f, 0.030f, 0.009f, 0f, gold, c1);
            Piece(root, new Vector3(0f, 0.86f, 0.05f), new Vector3(0.012f, 0.10f, 0.08f), -30f, gold);
            Piece(root, new Vector3(0f, 0.92f, 0.12f), new Vector3(0.010f, 0.07f, 0.08f), -65f, gold);
            Piece(root, new Vector3(0f, 0.90f, 0.18f), new Vector3(0.008f, 0.05f, 0.05f), -95f, c1, true);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.17f, 0f), new Vector3(0.08f, 0.02f, 0.04f), null), c2, false);
            MC_ModelKit.Handle(root, 0f, 0.16f, 0.017f, c2, gold);
            // Unlike most builders, the pommel is c2 and does not glow.
            Pommel(root, c2, false);
        }

        // 7) Katar: punch-dagger side bars, cross grip and a short blade with a glowing edge
        static void Katar(Transform root, Color c1, Color c2)
        {
            // No Handle call: the cross bar at y 0.30 is the grip. The side bars at x ±0.09 are
            // 0.30 tall about 0.45, so they reach 0.60 and overlap the blade base at 0.55.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.30f, 0f), new Vector3(0.18f, 0.025f, 0.02f), null), c2, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.09f, 0.45f, 0f), new Vector3(0.02f, 0.30f, 0.025f), null), steel, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.09f, 0.45f, 0f), new Vector3(0.02f, 0.30f, 0.025f), null), steel, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.55f, 1.0f, 0.05f, 0.012f, 0f, true, false), c1, false);
            // Inline edge strip rather than Edge, with its own insets (0.05 at the base, 0.02 at
            // the tip) and fixed white colour.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.60f, 0.98f, 0.052f, 0.003f, 0f, true, true), Color.white, true);
        }

        // 8) Tomahawk: hatchet head with a bright glowing cutting edge on a wooden shaft
        static void Tomahawk(Transform root, Color c1, Color c2)
        {
            Shaft(root, 0f, 0.72f, 0.020f, c2);
            // The head spans z 0 to 0.14. The glowing edge sits at 0.145, and the steel poll at
            // −0.04 is on the opposite side of the shaft.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.74f, 0.07f), new Vector3(0.02f, 0.20f, 0.14f), null), c1, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.74f, 0.145f), new Vector3(0.006f, 0.22f, 0.010f), null), Color.white, true);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.74f, -0.04f), new Vector3(0.03f, 0.06f, 0.05f), null), steel, false);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.012f, 0.001f, 0.72f, 0.82f, 6), steel, false);
            // Small fixed-colour box low on the shaft, set forward at z 0.03.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.10f, 0.03f), new Vector3(0.03f, 0.016f, 0.03f), null), new Color(0.80f, 0.30f, 0.20f), false);
        }

        // 9) Naginata: long blade on a staff, gold collar below the tip
        static void Naginata(Transform root, Color c1, Color c2)
        {
            Shaft(root, 0f, 0.72f, 0.017f, c2);
            // The gold collar spans 0.70–0.74, covering the shaft top at 0.72 and meeting the
            // blade base at 0.74.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.024f, 0.024f, 0.70f, 0.74f, 10), gold, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.74f, 1.0f, 0.040f, 0.009f, 0.22f, true, false), c1, false);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.75f, 0.995f, 0.042f, 0.003f, 0.22f, true, true), Color.white, true);
            // Tapered butt cap that reaches just below y = 0.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.020f, 0.012f, -0.02f, 0.04f, 8), gold, false);
        }

        // 10) Macuahuitl: flat paddle with a lath of inset obsidian-shard teeth each side
        static void Macuahuitl(Transform root, Color c1, Color c2)
        {
            // c2 is passed for both colours, so the grip is one colour throughout.
            MC_ModelKit.Handle(root, 0f, 0.20f, 0.018f, c2, c2);
            // The paddle spans y 0.19–1.01 and z ±0.065. The teeth at z ±0.075 stand just outside
            // each face.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.60f, 0f), new Vector3(0.05f, 0.82f, 0.13f), null), c2, false);
            // Eight pairs of teeth at y 0.27 … 0.97, each turned 45° about z.
            for (int i = 0; i < 8; i++)
            {
                float y = 0.27f + i * 0.10f;
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, y, 0.075f), new Vector3(0.030f, 0.07f, 0.030f), Quaternion.Euler(0f, 0f, 45f)), c1, false);
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, y, -0.075f), new Vector3(0.030f, 0.07f, 0.030f), Quaternion.Euler(0f, 0f, 45f)), c1, false);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 1.00f, 0f), new Vector3(0.05f, 0.04f, 0.13f), null), dark, false);
        }

        // 11) Sai: central prong with two angled side prongs and a crossguard
        static void Sai(Transform root, Color c1, Color c2)
        {
            MC_ModelKit.Handle(root, 0f, 0.28f, 0.016f, c2, new Color(0.45f, 0.10f, 0.10f));
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.012f, 0.004f, 0.30f, 1.0f, 8), steel, false);
            // side takes −1 and then +1. The tilt −side·6° gives +6° on the left prong and −6° on
            // the right, so the prongs lean mirror-wise.
            for (int side = -1; side <= 1; side += 2)
            {
                // Each prong is 0.20 tall about 0.40, so it rises from the crossguard at 0.30 to
                // 0.50.
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(side * 0.06f, 0.40f, 0f), new Vector3(0.012f, 0.20f, 0.012f), Quaternion.Euler(0f, 0f, -side * 6f)), steel, false);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.30f, 0f), new Vector3(0.14f, 0.016f, 0.016f), null), steel, false);
        }

        // 12) Kris: wavy blade of alternating tapering bars, glowing guard, wooden hilt
        static void Kris(Transform root, Color c1, Color c2)
        {
            // Seven bars at y 0.18 … 0.87, each 0.13 tall against a 0.115 spacing, so neighbours
            // overlap by 0.015. The x offset alternates ±0.012 to make the wave, and the depth
            // narrows from 0.034 to 0.016.
            for (int i = 0; i < 7; i++)
            {
                float y = 0.18f + i * 0.115f;
                float off = ((i % 2 == 0) ? 1f : -1f) * 0.012f;
                MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(off, y, 0f), new Vector3(0.012f, 0.13f, 0.034f - i * 0.003f), null), steel, false);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.014f, 0.001f, 0.98f, 1.0f, 6), steel, false);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.19f, 0f), new Vector3(0.09f, 0.022f, 0.04f), null), c1, true);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.020f, c2, wood);
            Pommel(root, gold, false);
        }

        // 13) Sakabato: backward-curved inverted blade, gold hand guard, dark grip
        static void Sakabato(Transform root, Color c1, Color c2)
        {
            // A negative curve bends this blade opposite to the positive-curve blades.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.20f, 1.0f, 0.030f, 0.009f, -0.05f, true, false), c1, false);
            // The edge colour is fixed rather than c1, so only the body follows the caller's first
            // colour.
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.21f, 0.995f, 0.032f, 0.003f, -0.05f, true, true), new Color(0.60f, 0.15f, 0.12f), true);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.040f, 0.040f, 0.185f, 0.20f, 12), gold, false);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.017f, c2, new Color(0.20f, 0.20f, 0.30f));
            Pommel(root, gold, false);
        }

        // 14) Kusanagi: slender blade, five alternating rings on the grip, guard with a red-eyed ornament
        static void Kusanagi(Transform root, Color c1, Color c2)
        {
            Edge(root, 0.20f, 1.0f, 0.030f, 0.009f, 0.020f, new Color(0.78f, 0.90f, 0.70f), c1);
            // Five rings at y 0.030 … 0.162. Even i uses c1 and odd i uses c2, giving three c1
            // rings and two c2 rings.
            for (int i = 0; i < 5; i++)
            {
                float y = 0.030f + i * 0.033f;
                MC_ModelKit.Part(root, MC_Weapons2Model.Annulus(new Vector3(0f, y, 0f), 0.030f, 0.022f, 0.012f, 10), (i % 2 == 0) ? c1 : c2, false);
            }
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.20f, 0f), new Vector3(0.09f, 0.04f, 0.05f), null), c1, false);
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0.05f, 0.22f, 0f), 0.025f, 4), c1, false);
            // Tiny glowing red ball set slightly out from the guard ornament at x 0.05, so it
            // reads as an eye.
            MC_ModelKit.Part(root, MC_Weapons2Model.Ball(new Vector3(0.056f, 0.228f, 0.012f), 0.007f, 3), Color.red, true);
            MC_ModelKit.Handle(root, 0f, 0.18f, 0.017f, c2, dark);
            Pommel(root, c1, true);
        }
    }
}
