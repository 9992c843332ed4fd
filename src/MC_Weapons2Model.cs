/*
 * Builds hand-held weapon meshes for a named weapon under a root transform, stacking parts made by
 * MC_ModelKit and by this class's own mesh helpers. Build switches on the exact name. Most weapons
 * get a helper or an inline block that places boxes, cylinders, blades, balls and rings at fixed
 * local offsets, usually with the grip near y = 0 and the weapon running up local y. Names not
 * matched here go to five further weapon builders in turn. Chained weapons hang a child pivot from
 * the root and attach the swinging parts to it, and the bullwhip adds a line renderer driven by an
 * MC_Lash component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Hand weapon models, built from vertex-coloured parts with no textures, so
    // palette colours render straight.
    public static class MC_Weapons2Model
    {
        /// <summary>
        /// Shared material colours for metal, wood and leather parts. They are static readonly, so
        /// every weapon built here gets the same values, while the palette colours c1 and c2 come
        /// in per call.
        /// </summary>
        static readonly Color steel = new Color(0.78f, 0.80f, 0.84f);
        static readonly Color dark = new Color(0.10f, 0.10f, 0.12f);
        static readonly Color iron = new Color(0.30f, 0.30f, 0.34f);
        static readonly Color gold = new Color(0.95f, 0.75f, 0.25f);
        static readonly Color wood = new Color(0.36f, 0.22f, 0.12f);
        static readonly Color leather = new Color(0.25f, 0.14f, 0.08f);

        /// <summary>
        /// Adds every part of the weapon named by kind as children or meshes under root, with
        /// coordinates in root's local space. Most builds colour a stripe, edge or accent with c1;
        /// the rest of each model uses fixed colours.
        /// </summary>
        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            // C# string switches compare exactly and case-sensitively, so "tonfa" or "Tonfa "
            // falls through to the default branch.
            switch (kind)
            {
                case "Kusarigama": Kusarigama(root, c1); return;
                case "Bullwhip": Bullwhip(root, c1); return;
                case "Nunchaku": Nunchaku(root, c1); return;
                case "Zweihander":
                    // Zweihander: a long steel blade with an inner fuller, two stacked gold guard
                    // bars at 0.265 and 0.31, a wrapped grip from 0 to 0.25 and a gold pommel ball
                    // just below the grip end.
                    MC_ModelKit.Part(root, MC_ModelKit.Blade(0.28f, 1f, 0.05f, 0.011f, 0f, true, false), steel);
                    MC_ModelKit.Part(root, MC_ModelKit.Blade(0.30f, 0.70f, 0.012f, 0.014f, 0f, false, false), new Color(0.6f, 0.62f, 0.68f));
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.265f, 0f), new Vector3(0.018f, 0.025f, 0.24f)), gold);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.31f, 0f), new Vector3(0.016f, 0.02f, 0.12f)), gold);
                    MC_ModelKit.Handle(root, 0f, 0.25f, 0.020f, leather, c1);
                    MC_ModelKit.Part(root, Ball(new Vector3(0f, -0.005f, 0f), 0.035f, 6), gold);
                    return;
                case "War Halberd": Halberd(root, c1); return;
                case "Tonfa":
                    // Tonfa body: a wooden bar centred at y 0.5 and 0.95 tall, so it spans about
                    // 0.025 to 0.975, capped with iron at both ends.
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.05f, 0.95f, 0.09f)), wood);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.97f, 0f), new Vector3(0.056f, 0.06f, 0.10f)), iron);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.05f, 0f), new Vector3(0.056f, 0.1f, 0.10f)), iron);
                    // The side grip is two dark boxes set back along −z. The first reaches from z
                    // −0.04 to −0.20, and the second stands upright at −0.21 as the handle.
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.30f, -0.12f), new Vector3(0.040f, 0.04f, 0.16f)), dark);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.30f, -0.21f), new Vector3(0.045f, 0.2f, 0.04f)), dark);
                    // palette-coloured stripe of light on the long side
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.75f, 0.046f), new Vector3(0.052f, 0.04f, 0.012f)), c1, true);
                    return;
                case "Rapier":
                    // Rapier: a thin bright blade, a gold cup, ring and crossbar around y 0.2, a
                    // knuckle bar in front at z 0.07, a dark wrapped grip up to 0.12 and a gold
                    // pommel.
                    MC_ModelKit.Part(root, MC_ModelKit.Blade(0.20f, 1f, 0.013f, 0.006f, 0f, true, false), new Color(0.9f, 0.9f, 0.94f));
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.075f, 0.030f, 0.115f, 0.200f, 12), gold);
                    MC_ModelKit.Part(root, MC_ModelKit.Ring(0.200f, 0.035f, 0.012f), gold);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.200f, 0f), new Vector3(0.012f, 0.012f, 0.22f)), gold);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.150f, 0.07f), new Vector3(0.012f, 0.1f, 0.012f)), gold);
                    MC_ModelKit.Handle(root, 0f, 0.12f, 0.016f, dark, new Color(0.5f, 0.1f, 0.12f));
                    MC_ModelKit.Part(root, Ball(new Vector3(0f, -0.005f, 0f), 0.03f, 6), gold);
                    return;
                case "Boomerang": Boomerang(root, c1); return;
                case "Chakram":
                    // The chakram is three annuli sharing a centre at y 0.58. The steel band runs
                    // from radius 0.27 to 0.40. The two c1 rims cover the outer and inner 0.015 of
                    // it and are thicker (half 0.02 against 0.015), so they stand out on both
                    // faces.
                    MC_ModelKit.Part(root, Annulus(new Vector3(0f, 0.58f, 0f), 0.40f, 0.27f, 0.015f, 28), steel);
                    MC_ModelKit.Part(root, Annulus(new Vector3(0f, 0.58f, 0f), 0.40f, 0.385f, 0.02f, 28), c1, true);
                    MC_ModelKit.Part(root, Annulus(new Vector3(0f, 0.58f, 0f), 0.285f, 0.27f, 0.02f, 28), c1, true);
                    // The leather grip spans y 0.02 to 0.38. Since the ring's outer edge bottoms
                    // out at 0.58 − 0.40 = 0.18 and its inner edge at 0.31, the grip crosses the
                    // band and holds it from below.
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.20f, 0f), new Vector3(0.035f, 0.36f, 0.04f)), leather);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.30f, 0f), new Vector3(0.04f, 0.035f, 0.06f)), gold);
                    return;
                case "Tower Shield": Shield(root, c1); return;
                case "Gauntlet Cannon":
                    // Gauntlet cannon: an iron forearm block, a wider housing at 0.30, and a
                    // barrel, gold muzzle collar and c1 snout stacked from y 0.36 to 0.73.
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.12f, 0), new Vector3(0.17f, 0.24f, 0.17f)), iron);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.30f, 0), new Vector3(0.20f, 0.14f, 0.20f)), new Color(0.45f, 0.45f, 0.50f));
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.055f, 0.050f, 0.36f, 0.72f, 10), dark);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.065f, 0.065f, 0.64f, 0.70f, 10), gold);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.035f, 0.035f, 0.70f, 0.73f, 10), c1, true);    // snout takes the core's light
                    // Side panels at x ±0.105 are 0.02 wide, so each spans 0.095 to 0.115 and
                    // stands 0.015 proud of the housing's 0.10 half-width.
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.105f, 0.30f, 0), new Vector3(0.020f, 0.08f, 0.12f)), c1, true);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.105f, 0.30f, 0), new Vector3(0.020f, 0.08f, 0.12f)), c1, true);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.10f, 0.095f), new Vector3(0.12f, 0.16f, 0.025f)), gold);
                    return;
                case "Wolf Claws":
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.10f, 0f), new Vector3(0.14f, 0.05f, 0.07f)), iron);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.03f, 0f), new Vector3(0.12f, 0.06f, 0.06f)), leather);
                    // Three claw blades at x offsets −0.05, 0 and 0.05. Each gets a pale blade and
                    // a c1 edge mesh, and both are moved sideways by the same offset so they stay
                    // paired.
                    for (int i = -1; i <= 1; i++)
                    {
                        // Shifted changes the mesh it is given in place and returns that same
                        // object, so the offset is baked into the vertices and not into a
                        // transform.
                        MC_ModelKit.Part(root, Shifted(MC_ModelKit.Blade(0.1f, 1f, 0.030f, 0.007f, 0.07f, true, false), new Vector3(i * 0.05f, 0f, 0f)),
                            new Color(0.82f, 0.84f, 0.9f));
                        MC_ModelKit.Part(root, Shifted(MC_ModelKit.Blade(0.12f, 0.98f, 0.032f, 0.003f, 0.07f, true, true), new Vector3(i * 0.05f, 0f, 0f)), c1, true);
                    }
                    return;
                case "Morning Star": Flail(root, c1); return;
                case "Scythe":
                    // Scythe: a wooden shaft up to 0.93, an iron collar near its top and an iron
                    // butt cap, then a blade and its c1 edge that are turned and moved to the top
                    // of the shaft.
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.018f, 0.018f, 0f, 0.93f, 8), wood);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.026f, 0.026f, 0.880f, 0.950f, 8), iron);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.02f, 0.014f, 0f, 0.04f, 8), iron);
                    // Turned rotates 90° about x, which sends local +y to +z. A blade vertex at
                    // (0, 0.5, 0) goes to (0, 0, 0.5), then to (0, 0.93, 0.5) after the origin is
                    // added, so the blade sticks out forward from the shaft top.
                    MC_ModelKit.Part(root, Turned(MC_ModelKit.Blade(0.020f, 0.62f, 0.050f, 0.007f, 0.22f, true, false), 90f, new Vector3(0f, 0.93f, 0f)), new Color(0.72f, 0.74f, 0.82f));
                    MC_ModelKit.Part(root, Turned(MC_ModelKit.Blade(0.040f, 0.60f, 0.053f, 0.003f, 0.22f, true, true), 90f, new Vector3(0f, 0.93f, 0f)), c1, true);
                    return;
                case "Kanabo": Kanabo(root, c1); return;
                case "Energy Blade":
                    // Energy blade: a steel hilt with two dark grip bands and an iron emitter at
                    // 0.19 to 0.23, then a c1 column to 0.96, a tapering c1 tip to 1.0 and a
                    // thinner white core inside the column.
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.020f, 0.020f, 0f, 0.20f, 10), steel);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.026f, 0.026f, 0.040f, 0.055f, 10), dark);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.026f, 0.026f, 0.110f, 0.125f, 10), dark);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.030f, 0.024f, 0.190f, 0.230f, 10), iron);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.016f, 0.016f, 0.230f, 0.960f, 10), c1, true);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.016f, 0.003f, 0.960f, 1.000f, 10), c1, true);
                    MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.007f, 0.007f, 0.230f, 0.970f, 8), Color.white, true);
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.026f, 0.080f, 0f), new Vector3(0.012f, 0.030f, 0.014f)), c1, true);
                    return;
                case "Spirit Sword": SpiritSword(root, c1); return;
                case "Ice Katana":
                // Both katana names share one builder. The bool picks which of the two colour sets
                // and decorations is used.
                case "Fire Katana": Katana2(kind == "Ice Katana", root, c1, c2); return;
                default:
                    // Any unmatched kind is passed to each of these five builders, in this order,
                    // with the same arguments.
                    MC_Weapons3Model.Build(kind, root, c1, c2);   // later palettes keep their own models
                    MC_Weapons4Model.Build(kind, root, c1, c2);
                    MC_Weapons5Model.Build(kind, root, c1, c2);
                    MC_Weapons6Model.Build(kind, root, c1, c2);
                    MC_Weapons7Model.Build(kind, root, c1, c2);
                    return;
            }
        }

        /// <summary>
        /// Kusarigama: a wooden handle up to 0.62 with a wrapped grip, an iron collar at 0.60 to
        /// 0.66, and a sickle blade with a pale edge turned forward from y 0.64. A chain with a
        /// weight hangs from a pivot near the butt.
        /// </summary>
        private static void Kusarigama(Transform root, Color c1)
        {
            // a sickle on a wooden handle, with a chain and weight hanging from the butt
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.020f, 0.020f, 0f, 0.62f, 8), wood);
            // Handle spans 0.06 to 0.30 here, leaving the bottom of the shaft bare below the wrap.
            MC_ModelKit.Handle(root, 0.06f, 0.30f, 0.020f, wood, new Color(0.15f, 0.1f, 0.1f));
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.030f, 0.030f, 0.60f, 0.660f, 8), iron);
            MC_ModelKit.Part(root, Turned(MC_ModelKit.Blade(0.020f, 0.40f, 0.050f, 0.009f, 0.20f, true, false), 90f, new Vector3(0f, 0.64f, 0f)), steel);
            MC_ModelKit.Part(root, Turned(MC_ModelKit.Blade(0.040f, 0.38f, 0.053f, 0.003f, 0.20f, true, true), 90f, new Vector3(0f, 0.64f, 0f)), new Color(0.95f, 0.95f, 1f), true);
            // The links and weight are parented to this pivot, not to root, so whatever moves the
            // pivot moves the whole chain together. It is placed at y 0.010, just above the butt.
            Transform chain = MC_ModelKit.Hanging(root, 0.010f);
            chain.name = "MC_Chain";
            // Seven links at pivot-local y −0.020, −0.055 and so on down to −0.230, each 0.035
            // apart. The last argument alternates 0 and 90 from one link to the next.
            for (int l = 0; l < 7; l++)
                MC_ModelKit.Part(chain, MC_ModelKit.TiltRing(-0.020f - l * 0.035f, 0.014f, 0.004f, 90f, (l % 2) * 90f), steel);
            // The weight and its ring sit at −0.31, 0.08 below the last link at −0.23.
            MC_ModelKit.Part(chain, Ball(new Vector3(0, -0.31f, 0), 0.04f, 7), dark);
            MC_ModelKit.Part(chain, MC_ModelKit.Ring(-0.31f, 0.045f, 0.006f), iron);
        }

        // A leather handle with a brass cuff and pommel; the lash itself is a line
        // driven by MC_Lash.
        private static void Bullwhip(Transform root, Color c1)
        {
            // The grip runs from 0 to 0.14, with the gold cuff at 0.13 to 0.15 overlapping its top
            // and the pommel ball just below 0.
            MC_ModelKit.Handle(root, 0f, 0.14f, 0.020f, leather, new Color(0.55f, 0.35f, 0.18f));
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.026f, 0.026f, 0.13f, 0.15f, 8), gold);
            MC_ModelKit.Part(root, Ball(new Vector3(0, -0.005f, 0), 0.026f, 6), gold);
            // The lash is made as a line with 16 as its last argument, then parented to root with
            // false, so its local position is kept and not matched to world space.
            LineRenderer lash = MC_Vfx.Line("MC_Lash", new Color(0.35f, 0.2f, 0.1f), 0.014f, 16);
            lash.transform.SetParent(root, false);
            // With world space off, the line's points are read in the lash transform's local
            // frame, so the lash moves with the weapon when root moves.
            lash.useWorldSpace = false;
            // The width multiplier falls linearly from 1 at the first point to 0.35 at the last,
            // so the lash tapers toward its end.
            lash.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.35f);
            // MC_Lash is added only after the line is parented and set up, and it gets the
            // renderer plus the two numbers 0.15 and 1.
            lash.gameObject.AddComponent<MC_Lash>().Setup(lash, 0.15f, 1f);
            // a thin strip in the palette colour
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.14f, 0), new Vector3(0.03f, 0.02f, 0.03f)), c1);
        }

        // Two short staffs joined by a chain; the second one hangs from the first.
        private static void Nunchaku(Transform root, Color c1)
        {
            // First staff: wood from 0 to 0.42, gold caps on the bottom and top 0.03, and a c1
            // band at 0.20 to 0.23.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.021f, 0.021f, 0f, 0.42f, 8), wood);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.024f, 0.024f, 0f, 0.03f, 8), gold);             // brass end caps
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.024f, 0.024f, 0.39f, 0.42f, 8), gold);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.023f, 0.023f, 0.200f, 0.230f, 8), c1, false);

            // the second staff on its chain
            Transform chain = MC_ModelKit.Hanging(root, 0.430f);
            chain.name = "MC_Spin";
            // Three links at −0.015, −0.045 and −0.075 below the pivot, again alternating their
            // last argument between 0 and 90.
            for (int l = 0; l < 3; l++)
                MC_ModelKit.Part(chain, MC_ModelKit.TiltRing(-0.015f - l * 0.03f, 0.012f, 0.004f, 90f, (l % 2) * 90f), steel);
            // The second staff mirrors the first but hangs below the pivot: wood from −0.52 to
            // −0.10 (also 0.42 long), caps at each end and its stripe at −0.35 to −0.32.
            MC_ModelKit.Part(chain, MC_ModelKit.Cyl(0.021f, 0.021f, -0.52f, -0.100f, 8), wood);
            MC_ModelKit.Part(chain, MC_ModelKit.Cyl(0.024f, 0.024f, -0.100f, -0.130f, 8), gold);
            MC_ModelKit.Part(chain, MC_ModelKit.Cyl(0.024f, 0.024f, -0.52f, -0.49f, 8), gold);
            MC_ModelKit.Part(chain, MC_ModelKit.Cyl(0.023f, 0.023f, -0.35f, -0.32f, 8), c1, false);   // the palette's stripe on the second staff
        }

        // A polearm: a wood shaft under a steel spike, a cleaver edge and a rear hook.
        private static void Halberd(Transform root, Color c1)
        {
            // Halberd: the shaft runs to 0.82 under an iron socket at 0.78 to 0.84. The spike
            // blade starts at 0.84, and the cleaver head spans 0.60 to 0.86.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.020f, 0.020f, 0f, 0.82f, 8), wood);
            MC_ModelKit.Handle(root, 0.30f, 0.50f, 0.020f, wood, leather); // two-handed: the hands stay near the middle
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.030f, 0.030f, 0.78f, 0.84f, 8), iron);          // the socket
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.84f, 1f, 0.032f, 0.014f, 0f, true, false), steel);
            MC_ModelKit.Part(root, MC_ModelKit.Cleaver(0.60f, 0.86f, 0.17f, 0.012f), steel);
            // A pale strip at z 0.17 sits at the cleaver's forward extent, 0.17, giving the axe
            // head a bright edge.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.70f, 0.17f), new Vector3(0.016f, 0.20f, 0.012f)), new Color(0.95f, 0.95f, 1f));
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.72f, -0.06f), new Vector3(0.020f, 0.03f, 0.12f)), steel);   // the hook
            // The hook is a short arm pointing back to z −0.12, plus a bar below it tilted −25°
            // about x so it hangs down and angles away from the shaft.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.665f, -0.115f), new Vector3(0.020f, 0.14f, 0.025f), Quaternion.Euler(-25f, 0, 0)), steel);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.835f, 0), new Vector3(0.05f, 0.012f, 0.05f)), c1);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.024f, 0.012f, 0f, 0.04f, 8), iron);                                  // butt spike
        }

        // A flat V of two wings with palette stripes near their ends.
        private static void Boomerang(Transform root, Color c1)
        {
            // side takes only −1 and +1, building one wing for each. Each wing is tilted ±22° away
            // from straight up in the y–z plane.
            for (int side = -1; side <= 1; side += 2)
            {
                float rad = side * 22f * Mathf.Deg2Rad;
                // fwd is the wing's direction. For side +1 it is (0, 0.927, 0.375), which is the
                // local up axis after the Euler(22, 0, 0) rotation below, so the box's long side
                // lies along fwd.
                Vector3 fwd = new Vector3(0, Mathf.Cos(rad), Mathf.Sin(rad));
                // The wing centre is 0.40 along fwd from the hub at y 0.06. For side +1 that gives
                // (0, 0.431, 0.150), and since the wing is 0.80 long it runs from the hub to 0.80
                // out.
                Vector3 mid = new Vector3(0f, 0.06f, 0f) + fwd * 0.40f;
                Quaternion rot = Quaternion.Euler(side * 22f, 0f, 0f);
                MC_ModelKit.Part(root, MC_ModelKit.Box(mid, new Vector3(0.022f, 0.80f, 0.10f), rot), new Color(0.72f, 0.50f, 0.28f));
                // Stripes sit 0.30 and 0.50 from the hub and are a little larger than the wing
                // (0.026 by 0.104 against 0.022 by 0.10), so they cover its surface instead of
                // being hidden inside it.
                MC_ModelKit.Part(root, MC_ModelKit.Box(mid + fwd * 0.1f, new Vector3(0.026f, 0.05f, 0.104f), rot), c1);   // stripes
                MC_ModelKit.Part(root, MC_ModelKit.Box(mid - fwd * 0.1f, new Vector3(0.026f, 0.05f, 0.104f), rot), c1);
            }
            MC_ModelKit.Part(root, Ball(new Vector3(0f, 0.06f, 0f), 0.05f, 6), new Color(0.6f, 0.4f, 0.22f));
        }

        private static void Shield(Transform root, Color c1)
        {
            // Tower shield: a c1 field from y 0.31 to 0.93 and 0.60 wide. Below it sits a c1
            // square turned 45° about z, which forms the pointed lower end.
            Color alloy = new Color(0.6f, 0.62f, 0.68f);
            // the field in the palette colour
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.62f, 0f), new Vector3(0.60f, 0.62f, 0.040f)), c1);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.20f, 0f), new Vector3(0.42f, 0.42f, 0.040f), Quaternion.Euler(0, 0, 45)), c1);
            // the cross, then the rim
            Color mark = new Color(0.95f, 0.9f, 0.75f);
            // The cross is set at z 0.03, in front of the field's front face at 0.02, so it shows
            // through.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.55f, 0.03f), new Vector3(0.08f, 0.8f, 0.012f)), mark);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.65f, 0.03f), new Vector3(0.45f, 0.07f, 0.012f)), mark);
            // The rim follows the outline: a top bar at 0.935 just over the field's top edge, side
            // bars at x ±0.30 on its half-width, and two bars tilted ±42° along the pointed lower
            // part.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.935f, 0f), new Vector3(0.64f, 0.05f, 0.055f)), alloy);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.30f, 0.62f, 0f), new Vector3(0.04f, 0.62f, 0.055f)), alloy);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.30f, 0.62f, 0f), new Vector3(0.04f, 0.62f, 0.055f)), alloy);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0.155f, 0.23f, 0f), new Vector3(0.04f, 0.50f, 0.055f), Quaternion.Euler(0, 0, 42)), alloy);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(-0.155f, 0.23f, 0f), new Vector3(0.04f, 0.50f, 0.055f), Quaternion.Euler(0, 0, -42)), alloy);
            MC_ModelKit.Part(root, Ball(new Vector3(0f, 0.62f, 0.045f), 0.07f, 7), gold);    // the centre boss, gold
            // The grip and its two mounting blocks sit behind the field at negative z, on the
            // opposite side from the cross and boss.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.50f, -0.06f), new Vector3(0.05f, 0.18f, 0.03f)), leather); // grip (rear)
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.61f, -0.04f), new Vector3(0.04f, 0.03f, 0.04f)), dark);
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.39f, -0.04f), new Vector3(0.04f, 0.03f, 0.04f)), dark);
        }

        private static void Flail(Transform root, Color c1)
        {
            // Morning star: a wooden handle to 0.42 with a wrapped grip from 0.02 to 0.26, and an
            // iron end from 0.40 to 0.44 where the chain pivot is placed.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.022f, 0.022f, 0f, 0.42f, 8), wood);
            MC_ModelKit.Handle(root, 0.02f, 0.26f, 0.022f, leather, new Color(0.15f, 0.1f, 0.08f));
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.030f, 0.030f, 0.40f, 0.44f, 8), iron);            // the rod
            // the spiked ball on a chain hanging from the end of the rod
            Transform chain = MC_ModelKit.Hanging(root, 0.44f);
            chain.name = "MC_Chain";
            // Six links at pivot-local y −0.020 to −0.220, 0.04 apart, alternating their last
            // argument between 0 and 90.
            for (int l = 0; l < 6; l++)
                MC_ModelKit.Part(chain, MC_ModelKit.TiltRing(-0.020f - l * 0.04f, 0.016f, 0.005f, 90f, (l % 2) * 90f), steel);
            Vector3 ball = new Vector3(0, -0.30f, 0);
            MC_ModelKit.Part(chain, Ball(ball, 0.075f, 8), dark);
            // Twelve spike directions: the six axis directions and six of the eight cube
            // diagonals, the diagonals normalised so every spike sits the same distance out.
            Vector3[] spikeDirs = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back,
                new Vector3(1, 1, 1).normalized, new Vector3(-1, 1, 1).normalized, new Vector3(1, 1, -1).normalized,
                new Vector3(-1, 1, -1).normalized, new Vector3(1, -1, 1).normalized, new Vector3(-1, -1, 1).normalized };
            foreach (var dir in spikeDirs)
                MC_ModelKit.Part(chain, MC_ModelKit.Box(ball + dir * 0.1f, new Vector3(0.03f, 0.075f, 0.03f), Quaternion.FromToRotation(Vector3.up, dir)), steel);
        }

        // The oni club: a thick cudgel swelling from the grip to a belly, ringed with
        // iron bands studded with alternating steel and palette nails.
        private static void Kanabo(Transform root, Color c1)
        {
            // The handle tapers out from radius 0.026 to 0.034 over 0 to 0.40. Then three dark
            // sections widen from 0.030 to 0.100 by 0.90 and narrow to 0.085 at the crown at 0.98.
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.026f, 0.034f, 0f, 0.400f, 8), wood);
            MC_ModelKit.Handle(root, 0.02f, 0.30f, 0.027f, leather, new Color(0.15f, 0.1f, 0.08f));
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.030f, 0.075f, 0.38f, 0.620f, 10), dark);   // tapering to the belly
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.075f, 0.100f, 0.62f, 0.900f, 10), dark);   // the belly itself
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.100f, 0.085f, 0.90f, 0.980f, 10), dark);   // and up to the crown
            for (int r = 0; r < 3; r++)
            {
                // Bands sit at y 0.50, 0.68 and 0.86.
                float y = 0.50f + r * 0.18f;
                // Approximates the club's radius at each band. Mathf.Lerp clamps t to 0 to 1. For
                // y 0.50, t is 0.24 and rr about 0.066; for 0.68, t is 0.60 and rr 0.082; for
                // 0.86, t is 0.96 and rr about 0.098.
                float rr = Mathf.Lerp(0.055f, 0.100f, (y - 0.38f) / 0.50f);
                // Each iron band is 0.024 tall and 0.008 wider than rr, so it wraps around the
                // body.
                MC_ModelKit.Part(root, MC_ModelKit.Cyl(rr + 0.008f, rr + 0.008f, y - 0.012f, y + 0.012f, 10), iron);
                for (int k = 0; k < 6; k++)
                {
                    // Six nails per band, 60° apart. Each band is turned by r × 30°, so band 1
                    // sits between band 0's nails. Band 2 lines up with band 0's positions, but
                    // its colours are swapped because its k counts from one step further round.
                    float ang = (k + r * 0.5f) / 6f * Mathf.PI * 2f;
                    // The small 0.15 upward lean makes the nails tip slightly toward the crown
                    // instead of pointing straight out.
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0.15f, Mathf.Sin(ang)).normalized;
                    MC_ModelKit.Part(root, MC_ModelKit.Box(
                        new Vector3(0f, y, 0f) + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (rr + 0.02f),
                        new Vector3(0.026f, 0.06f, 0.026f),
                        Quaternion.FromToRotation(Vector3.up, dir)), (k % 2 == 0) ? steel : c1);   // palette nails across the bands
                }
            }
            // A steel horn at 0.96 to 1.02 caps the crown.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0, 0.99f, 0), new Vector3(0.030f, 0.06f, 0.030f)), steel); // the horn
        }

        private static void SpiritSword(Transform root, Color c1)
        {
            // a glowing blade (palette washed toward white, with a white core edge)
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.180f, 1f, 0.036f, 0.008f, 0.02f, true, false), Color.Lerp(c1, Color.white, 0.5f), true);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.200f, 0.98f, 0.040f, 0.003f, 0.02f, true, true), Color.white, true);
            // The guard, dark grip from 0 to 0.16 and pommel ball follow, with the guard and
            // pommel also in c1.
            MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, 0.17f, 0f), new Vector3(0.020f, 0.024f, 0.160f)), c1, true);
            MC_ModelKit.Part(root, MC_ModelKit.Cyl(0.016f, 0.016f, 0f, 0.16f, 8), new Color(0.12f, 0.15f, 0.25f));
            MC_ModelKit.Part(root, Ball(new Vector3(0f, -0.005f, 0f), 0.025f, 6), c1, true);
        }

        // Ice vs Fire — deliberately near-identical builds so the pair reads as twins;
        // only the colours and the tell (frost facets vs flame tongues) differ.
        private static void Katana2(bool ice, Transform root, Color c1, Color c2)
        {
            // art is the edge colour: icy blue for ice and orange for fire. The blade body, tsuba
            // ring and handle colours switch the same way, but all the shapes are the same for
            // both.
            Color art = ice ? new Color(0.6f, 0.92f, 1f) : new Color(1f, 0.5f, 0.12f);
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 1f, 0.030f, 0.008f, 0.04f, true, false), ice ? new Color(0.82f, 0.93f, 1f) : new Color(0.25f, 0.2f, 0.2f));
            MC_ModelKit.Part(root, MC_ModelKit.Blade(0.17f, 0.995f, 0.034f, 0.004f, 0.04f, true, true), art, true);
            MC_ModelKit.Part(root, MC_ModelKit.Ring(0.165f, 0.045f, 0.01f), ice ? new Color(0.85f, 0.95f, 1f) : gold);
            MC_ModelKit.Handle(root, 0f, 0.16f, 0.018f, ice ? new Color(0.9f, 0.95f, 1f) : dark,
                ice ? new Color(0.35f, 0.6f, 0.9f) : new Color(0.7f, 0.15f, 0.08f));
            // the tell: frost facets up the blade
            if (ice)
                for (int k = 0; k < 5; k++)
                {
                    // Five frost facets at y 0.30, 0.44 and so on up to 0.86, each stepped 0.004
                    // further back in z and 0.004 shorter, all tilted −40° about x.
                    float a = 0.30f + k * 0.14f;
                    MC_ModelKit.Part(root, MC_ModelKit.Box(new Vector3(0f, a, -0.012f - 0.004f * k), new Vector3(0.012f, 0.05f - k * 0.004f, 0.012f),
                        Quaternion.Euler(-40f, 0f, 0f)), new Color(0.75f, 0.95f, 1f), true);
                }
            else
                for (int k = 0; k < 3; k++)   // flame tongues licking off the blade
                {
                    // Three flame zigzags start at y 0.35, 0.55 and 0.75 in front of the blade at
                    // z 0.04. Each rises 0.12, leans a little further forward than the last and
                    // alternates orange and yellow.
                    float a = 0.35f + k * 0.2f;
                    MC_ModelKit.Part(root, MC_ModelKit.Zig(new Vector3(0f, a, 0.04f), new Vector3(0f, a + 0.12f, 0.05f + k * 0.01f), 3, 0.02f),
                        (k % 2 == 0) ? new Color(1f, 0.55f, 0.1f) : new Color(1f, 0.85f, 0.3f), true);
                }
        }

        // ---- shared builders ----

        // A round ball, latitude/longitude — pommels, the flail head and the shield boss.
        public static Mesh Ball(Vector3 centre, float r, int rings)
        {
            // rings is clamped to at least 3. seg is twice rings, so with rings 6 there are 12
            // segments, 7 × 12 = 84 vertices and 6 × 12 × 2 = 144 triangles.
            rings = Mathf.Max(3, rings);
            int seg = rings * 2;
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                // a runs from 0 at the top pole to π at the bottom. Ring 0 and the last ring are
                // each seg copies of a single pole point, because sin(a) is 0 there.
                float a = (float)ring / rings * Mathf.PI;
                for (int s = 0; s < seg; s++)
                {
                    float b = (float)s / seg * Mathf.PI * 2f;
                    v.Add(centre + new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * r);
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int s = 0; s < seg; s++)
                {
                    // p and pn are neighbouring vertices on this ring, where pn wraps back to
                    // segment 0 after the last one to close the seam. down and downn are the same
                    // two slots one ring lower.
                    int p = ring * seg + s, pn = ring * seg + (s + 1) % seg, down = p + seg, downn = pn + seg;
                    t.AddRange(new[] { p, down, downn, p, downn, pn });
                }
            return MC_ModelKit.Finish(v, t, "MC_Ball");
        }

        // A disc with a hole — the chakram ring, built from quad slices around the circle.
        public static Mesh Annulus(Vector3 centre, float outer, float inner, float half, int sides)
        {
            // The ring lies in the y–z plane with thickness along x. sides 28 gives 112 vertices
            // and 224 triangles.
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int k = 0; k < sides; k++)
            {
                float a = (float)k / sides * Mathf.PI * 2f;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                // Four vertices per slice: the outer edge at −half and +half, then the inner edge
                // at −half and +half. The index maths below depends on this order.
                v.Add(centre + new Vector3(-half, c * outer, s * outer));
                v.Add(centre + new Vector3(half, c * outer, s * outer));
                v.Add(centre + new Vector3(-half, c * inner, s * inner));
                v.Add(centre + new Vector3(half, c * inner, s * inner));
            }
            for (int k = 0; k < sides; k++)
            {
                // o is this slice's first vertex, and n is the next slice's, wrapping to slice 0
                // after the last so the ring closes.
                int o = k * 4, n = ((k + 1) % sides) * 4;
                // outer and inner faces
                t.AddRange(new[] { o, n, n + 1, o, n + 1, o + 1 });
                t.AddRange(new[] { o + 2, o + 3, n + 3, o + 2, n + 3, n + 2 });
                // the two rim faces joining them
                t.AddRange(new[] { o, o + 2, n + 2, o, n + 2, n });
                t.AddRange(new[] { o + 1, n + 1, n + 3, o + 1, n + 3, o + 3 });
            }
            return MC_ModelKit.Finish(v, t, "MC_Annulus");
        }

        // Shift/rotate a whole mesh — for parts that do not share the shaft's local
        // orientation (the claw blades set side by side; the scythe blade turned round).
        public static Mesh Shifted(Mesh m, Vector3 by)
        {
            // Unity's Mesh.vertices returns a copy, so the array is edited and then assigned back.
            // Normals are left alone because a pure move does not change them, but bounds are
            // recalculated so culling uses the new position.
            Vector3[] vv = m.vertices;
            for (int i = 0; i < vv.Length; i++) vv[i] += by;
            m.vertices = vv;
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Rotates every vertex by degrees about the x axis through the mesh's own origin, then
        /// moves it by origin. Like Shifted, it edits the given mesh in place and returns it.
        /// </summary>
        public static Mesh Turned(Mesh m, float degrees, Vector3 origin)
        {
            Quaternion q = Quaternion.Euler(degrees, 0f, 0f);
            Vector3[] vv = m.vertices;
            for (int i = 0; i < vv.Length; i++) vv[i] = origin + q * vv[i];
            m.vertices = vv;
            // Normals are recalculated because the rotation changes face directions, and bounds
            // are recalculated for the new extent.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
