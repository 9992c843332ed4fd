/*
 * Builds a gun model for a named preset out of box, cylinder and sphere meshes under a given root,
 * and reports the local muzzle point, foregrip point and length used for handling. Build picks the
 * preset by name and sends every piece through one BuildState, either directly or through the
 * shared Pistol, Rifle and Bow kits. BuildState creates one holder per part tag on first use and
 * keeps it in Parts, which Build returns. Each piece is offset from its holder's pivot, so its
 * placement relative to the root does not depend on where the holder sits. Each case ends with a
 * call to Set for the handling values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    // Gun builder.  Every component is a child of a named part holder
    // (body / coils) placed at its own pivot, so parts can be moved apart.
    public static class MC_Guns7Model
    {
        /// <summary>
        /// Base palette. Non-glowing pieces in these colours are multiplied by the build tint in
        /// BuildState.Mesh, so a white tint leaves them as written.
        /// </summary>
        private static readonly Color dark = new Color(0.1f, 0.1f, 0.12f);
        private static readonly Color steel = new Color(0.55f, 0.57f, 0.62f);
        private static readonly Color brass = new Color(0.8f, 0.6f, 0.2f);
        private static readonly Color wood = new Color(0.4f, 0.26f, 0.13f);
        private static readonly Color white = new Color(0.9f, 0.92f, 0.95f);

        /// <summary>
        /// Multiplies RGB component by component, and the three-argument constructor leaves alpha
        /// at 1; steel (0.55, 0.57, 0.62) tinted by (1, 0.5, 0.5) gives (0.55, 0.285, 0.31).
        /// </summary>
        private static Color Tint(Color c, Color t) { return new Color(c.r * t.r, c.g * t.g, c.b * t.b); }

        /// <summary>
        /// Per-build context: the root to parent under, the tint and optional glow colour applied
        /// to every mesh, and the holders made so far.
        /// </summary>
        internal class BuildState
        {
            public Transform Root; public Color Tint; public Color? Glow;
            /// <summary>
            /// Maps each part tag to its holder. After a build it holds "body" for every known
            /// preset, and also "coils" for Arc Rifle, Tesla Coil Gun and Gauss Pistol.
            /// </summary>
            public Dictionary<string, Transform> Parts = new Dictionary<string, Transform>();

            /// <summary>
            /// Returns the holder for a tag and creates it under Root at the given pivot only on
            /// the first request; later calls with the same tag ignore their pivot. In the Arc
            /// Rifle the coils holder therefore stays at the first coil's centre (0, 0.06, 0.4),
            /// even though the second and third calls pass z 0.54 and 0.68.
            /// </summary>
            public Transform Holder(string tag, Vector3 pivot)
            {
                Transform t;
                if (!Parts.TryGetValue(tag, out t))
                {
                    GameObject g = new GameObject("MC_GunPart_" + tag);
                    // Passing false keeps the holder in Root's local space, so pivot is read as a
                    // position relative to Root.
                    g.transform.SetParent(Root, false);
                    g.transform.localPosition = pivot;
                    t = g.transform;
                    Parts[tag] = t;
                }
                return t;
            }

            // mesh as a child of its holder, placed by its offset from the pivot
            private void Mesh(Transform parent, Mesh mesh, Color c, bool glow, Vector3 at, Quaternion rot)
            {
                // Each call makes a new child object, so repeated Box, Barrel or Ball calls always
                // add geometry and never replace it.
                GameObject go = new GameObject("MC_GunMesh");
                go.transform.SetParent(parent, false);
                // at is already relative to the holder; callers compute it as the wanted
                // root-space position minus the holder's localPosition.
                go.transform.localPosition = at;
                go.transform.localRotation = rot;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                // Glowing pieces skip the tint and take the build's glow colour when one is given,
                // or else their own colour. With a glow override, every glowing piece of a preset
                // turns the same colour, for example the Quincy bow's white limbs and its cyan
                // string.
                Color k = glow ? (Glow.HasValue ? Glow.Value : c) : MC_Guns7Model.Tint(c, Tint);
                r.sharedMaterial = MC_ModelKit.Mat(k, glow);
                // Glowing pieces cast no shadow; all others do.
                r.shadowCastingMode = glow ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            }

            /// <summary>
            /// The box mesh is built around Vector3.zero, and the holder pivot is subtracted, so
            /// centre becomes its position in root space. pitch turns it about x and roll about z,
            /// with no yaw.
            /// </summary>
            public void Box(string tag, Vector3 pivot, Vector3 centre, Vector3 size, Color c,
                            bool glow = false, float pitch = 0f, float roll = 0f)
            {
                Transform h = Holder(tag, pivot);
                Mesh(h, MC_ModelKit.Box(Vector3.zero, size),
                     c, glow, centre - h.localPosition, Quaternion.Euler(pitch, 0f, roll));
            }
            /// <summary>
            /// Builds a cylinder mesh of length z1 - z0 with radii r0 and r1, placed at root-space
            /// (x, y, z0) after the holder pivot is subtracted.
            /// </summary>
            public void Barrel(string tag, Vector3 pivot, float x, float y, float z0, float z1,
                               float r0, float r1, Color c, bool glow = false, int sides = 10)
            {
                Transform h = Holder(tag, pivot);
                // The 90-degree pitch turns the mesh's local +y onto +z, the axis Build treats as
                // forward.
                Mesh(h, MC_ModelKit.Cyl(r0, r1, 0f, (z1 - z0), sides),
                     c, glow, new Vector3(x, y, z0) - h.localPosition, Quaternion.Euler(90f, 0f, 0f));
            }
            /// <summary>
            /// A sphere of radius r centred on centre in root space, with no rotation.
            /// </summary>
            public void Ball(string tag, Vector3 pivot, Vector3 centre, float r, Color c, bool glow = false)
            {
                Transform h = Holder(tag, pivot);
                Mesh(h, MC_Weapons2Model.Ball(Vector3.zero, r, 5),
                     c, glow, centre - h.localPosition, Quaternion.identity);
            }
        }

        // muzzle / foregrip are in local space, the gun pointing along +z
        public static Dictionary<string, Transform> Build(string name, Transform root, Color tint, Color? glow,
                                                          out Vector3 muzzle, out Vector3 foregrip, out float length)
        {
            // No holders exist until a case calls into BuildState, so an unknown name creates
            // nothing under root.
            BuildState b = new BuildState { Root = root, Tint = tint, Glow = glow };
            // The out parameters must be assigned on every path. On the null return for an unknown
            // name they stay zero.
            muzzle = Vector3.zero; foregrip = Vector3.zero; length = 0f;

            // Names must match exactly, case included, because this is an ordinary string switch.
            switch (name)
            {
                case "Quincy Reishi Bow":
                    // Height 0.34 and curve 0.12 put the limb tips and the string at z 0.06.
                    Bow(b, 0.34f, 0.12f, white, true, new Color(0.5f, 0.85f, 1f));
                    // The glowing arrow on the centre line runs from z -0.05 to 0.7, and Set puts
                    // the muzzle at its tip.
                    b.Barrel("body", Vector3.zero, 0f, 0f, -0.05f, 0.7f, 0.008f, 0.008f, new Color(0.5f, 0.85f, 1f), true, 6);
                    Set(0.7f, 0.76f, 0.05f, ref muzzle, ref foregrip, ref length); break;

                case "Longbow":
                    Bow(b, 0.7f, 0.2f, wood, false, new Color(0.85f, 0.8f, 0.7f));
                    Set(0.2f, 0.26f, 0.05f, ref muzzle, ref foregrip, ref length); break;

                case "Malorian Pistol":
                    // red glowing accent
                    Pistol(b, 0.4f, steel, new Color(1f, 0.25f, 0.2f), 1.25f);
                    // A muzzle z of 0.42 sits just past the pistol barrel, which for len 0.4 runs
                    // from z 0.2 to 0.4.
                    Set(0.42f, 0.45f, 0.18f, ref muzzle, ref foregrip, ref length); break;

                case "Smart Pistol":
                    Pistol(b, 0.36f, white, new Color(0.4f, 0.95f, 1f), 0.9f);
                    // sensor pod + cyan line
                    b.Ball("body", Vector3.zero, new Vector3(0f, 0.13f, 0.05f), 0.03f, new Color(0.4f, 0.95f, 1f), true);
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.1f, 0.2f), new Vector3(0.012f, 0.012f, 0.14f), new Color(0.4f, 0.95f, 1f), true);
                    Set(0.38f, 0.4f, 0.18f, ref muzzle, ref foregrip, ref length); break;

                case "Satara Dual Pistols":
                    // a pistol on each side
                    foreach (int side in new int[] { -1, 1 })
                    {
                        // side is -1 and then 1, so each set of boxes is mirrored to x -0.06 and x
                        // 0.06.
                        b.Box("body", Vector3.zero, new Vector3(0.06f * side, 0.05f, 0.1f), new Vector3(0.04f, 0.07f, 0.3f), dark);
                        b.Box("body", Vector3.zero, new Vector3(0.06f * side, 0.09f, 0.12f), new Vector3(0.03f, 0.02f, 0.28f), steel);
                        // The grip is pitched -12 degrees, matching the Pistol kit's grip.
                        b.Box("body", Vector3.zero, new Vector3(0.06f * side, -0.05f, -0.02f), new Vector3(0.035f, 0.12f, 0.05f), wood, false, -12f);
                        b.Barrel("body", Vector3.zero, 0.06f * side, 0.05f, 0.22f, 0.36f, 0.014f, 0.014f, steel);
                        // a glowing gold plate
                        b.Box("body", Vector3.zero, new Vector3(0.06f * side, 0.05f, 0.1f), new Vector3(0.042f, 0.012f, 0.1f), new Color(1f, 0.85f, 0.3f), true);
                    }
                    // One muzzle on the centre line serves both pistols, while each barrel ends at
                    // z 0.36 at x ±0.06.
                    Set(0.36f, 0.3f, 0.18f, ref muzzle, ref foregrip, ref length); break;

                case "Overture Sniper":
                    // stock, receiver, long barrel, scope with a glowing lens, bipod legs
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.04f, -0.3f), new Vector3(0.05f, 0.14f, 0.4f), dark);
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.05f, 0.2f), new Vector3(0.06f, 0.09f, 0.7f), steel);
                    b.Barrel("body", Vector3.zero, 0f, 0.06f, 0.5f, 1.15f, 0.018f, 0.018f, dark, false, 10);
                    b.Barrel("body", Vector3.zero, 0f, 0.13f, -0.05f, 0.4f, 0.035f, 0.035f, dark, false, 10);   // scope tube
                    b.Ball("body", Vector3.zero, new Vector3(0f, 0.13f, 0.4f), 0.03f, new Color(1f, 0.7f, 0.3f), true);
                    // The legs are pitched 25 degrees, one on each side at x ±0.05.
                    b.Box("body", Vector3.zero, new Vector3(0.05f, -0.02f, 0.55f), new Vector3(0.01f, 0.1f, 0.01f), dark, false, 25f);
                    b.Box("body", Vector3.zero, new Vector3(-0.05f, -0.02f, 0.55f), new Vector3(0.01f, 0.1f, 0.01f), dark, false, 25f);
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.07f, 0.1f), new Vector3(0.062f, 0.012f, 0.2f), new Color(1f, 0.7f, 0.3f), true);
                    // The muzzle matches the barrel end at z 1.15, and the foregrip at 0.5 lies
                    // where that barrel starts.
                    Set(1.15f, 0.5f, 1.25f, ref muzzle, ref foregrip, ref length); break;

                case "Arc Rifle":
                    Rifle(b, 0.7f, dark, steel);
                    // capacitor coils along the barrel with a live arc channel through them
                    for (int i = 0; i < 3; i++)
                    {
                        // The coils sit at z 0.4, 0.54 and 0.68 and are each 0.06 long, which
                        // leaves gaps of 0.08 between them.
                        Vector3 c = new Vector3(0f, 0.06f, 0.4f + i * 0.14f);
                        // Each coil still starts at c.z in root space, because Barrel subtracts
                        // the holder's actual position rather than the pivot passed here.
                        b.Barrel("coils", c, 0f, 0.06f, c.z, c.z + 0.06f, 0.06f, 0.06f, new Color(0.5f, 0.7f, 1f), true, 12);
                    }
                    // The arc runs from z 0.3 to 0.9 through all three coils, with 6 sides for a
                    // thin channel.
                    b.Barrel("body", Vector3.zero, 0f, 0.06f, 0.3f, 0.9f, 0.016f, 0.016f, new Color(0.5f, 0.7f, 1f), true, 6); // the arc
                    Set(0.92f, 0.35f, 0.95f, ref muzzle, ref foregrip, ref length); break;

                case "Gravity Gun":
                    Rifle(b, 0.55f, white, dark);
                    // splayed prongs out front around a glowing core
                    b.Box("body", Vector3.zero, new Vector3(0.07f, 0.06f, 0.6f), new Vector3(0.02f, 0.02f, 0.3f), steel, false, 0f, 20f);
                    b.Box("body", Vector3.zero, new Vector3(-0.07f, 0.06f, 0.6f), new Vector3(0.02f, 0.02f, 0.3f), steel, false, 0f, -20f);
                    b.Box("body", Vector3.zero, new Vector3(0.1f, 0.12f, 0.8f), new Vector3(0.02f, 0.06f, 0.14f), steel);
                    b.Box("body", Vector3.zero, new Vector3(-0.1f, 0.12f, 0.8f), new Vector3(0.02f, 0.06f, 0.14f), steel);
                    // The core at z 0.72 sits between the prongs, which are centred at z 0.6 and
                    // 0.8.
                    b.Ball("body", Vector3.zero, new Vector3(0f, 0.06f, 0.72f), 0.07f, new Color(1f, 0.6f, 0.2f), true);
                    Set(0.85f, 0.3f, 0.95f, ref muzzle, ref foregrip, ref length); break;

                case "Plasma Rifle":
                    Rifle(b, 0.75f, new Color(0.22f, 0.24f, 0.26f), steel);
                    b.Barrel("body", Vector3.zero, 0f, 0.06f, 0.35f, 0.9f, 0.04f, 0.04f, dark, false, 12);
                    // a row of glowing vanes, each rolled a further 45 degrees
                    for (int i = 0; i < 4; i++)
                    {
                        // For i from 0 to 3, the vanes sit at z 0.5, 0.6, 0.7 and 0.8 and are
                        // rolled 0, 45, 90 and 135 degrees.
                        b.Box("body", Vector3.zero, new Vector3(0f, 0.06f, 0.5f + i * 0.1f), new Vector3(0.1f, 0.01f, 0.03f), new Color(0.4f, 1f, 0.4f), true, 0f, i * 45f);
                    }
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.14f, 0.15f), new Vector3(0.05f, 0.05f, 0.2f), new Color(0.4f, 1f, 0.4f), true);
                    Set(0.9f, 0.4f, 0.95f, ref muzzle, ref foregrip, ref length); break;

                case "Tesla Coil Gun":
                    Rifle(b, 0.6f, new Color(0.3f, 0.2f, 0.12f), brass);
                    // a stack of shrinking coils, topped by a mast and a glowing ball
                    // that serves as the muzzle
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 c = new Vector3(0f, 0.1f, 0.45f);
                        // The radii are 0.07, 0.058, 0.046 and 0.034, shrinking by 0.012 per ring.
                        float r = 0.07f - i * 0.012f;
                        // Every ring shares z 0.45 to 0.48 and the same pivot, stacking upward at
                        // y 0.1, 0.15, 0.2 and 0.25.
                        b.Barrel("coils", c, 0f, 0.1f + i * 0.05f, 0.45f, 0.48f, r, r, new Color(0.55f, 0.7f, 1f), true, 12);
                    }
                    // The mast is 0.2 tall and centred at y 0.2, so it spans y 0.1 to 0.3, just
                    // under the ball at 0.32.
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.2f, 0.45f), new Vector3(0.02f, 0.2f, 0.02f), brass);
                    b.Ball("body", Vector3.zero, new Vector3(0f, 0.32f, 0.45f), 0.045f, new Color(0.55f, 0.7f, 1f), true);
                    // Set must run first because it writes muzzle; the next line then moves the
                    // muzzle to the ball. Swapping the two lines would leave the muzzle at (0,
                    // 0.05, 0.45).
                    Set(0.45f, 0.3f, 0.7f, ref muzzle, ref foregrip, ref length);
                    muzzle = new Vector3(0f, 0.32f, 0.45f); break;

                case "Gauss Pistol":
                    Pistol(b, 0.42f, new Color(0.25f, 0.27f, 0.3f), new Color(0.6f, 0.8f, 1f), 1f);
                    // glowing rails flanking the barrel, and two coils around it
                    b.Box("body", Vector3.zero, new Vector3(0.04f, 0.04f, 0.32f), new Vector3(0.012f, 0.012f, 0.3f), new Color(0.6f, 0.8f, 1f), true);
                    b.Box("body", Vector3.zero, new Vector3(-0.04f, 0.04f, 0.32f), new Vector3(0.012f, 0.012f, 0.3f), new Color(0.6f, 0.8f, 1f), true);
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 c = new Vector3(0f, 0.05f, 0.28f + i * 0.1f);
                        // Two coils at z 0.28 and 0.38, each 0.025 long; the coils holder takes
                        // the first coil's pivot.
                        b.Barrel("coils", c, 0f, 0.05f, c.z, c.z + 0.025f, 0.04f, 0.04f, new Color(0.6f, 0.8f, 1f), true, 10);
                    }
                    Set(0.46f, 0.3f, 0.25f, ref muzzle, ref foregrip, ref length); break;

                case "Repeater Crossbow":
                    // wooden stock, a bolt rack on top, the prod + string out front
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.03f, 0.05f), new Vector3(0.05f, 0.08f, 0.7f), wood);
                    b.Box("body", Vector3.zero, new Vector3(0f, -0.05f, -0.1f), new Vector3(0.04f, 0.13f, 0.06f), wood, false, -12f);
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.1f, 0f), new Vector3(0.05f, 0.1f, 0.2f), steel);            // the rack
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.075f, 0.3f), new Vector3(0.02f, 0.015f, 0.4f), dark);      // rail
                    for (int side = -1; side <= 1; side += 2)                                  // the prod
                    {
                        // The inner arms are 0.3 wide and centred at x ±0.14, so they reach about
                        // x ±0.29 at z 0.34.
                        b.Box("body", Vector3.zero, new Vector3(0.14f * side, 0.07f, 0.34f), new Vector3(0.3f, 0.02f, 0.02f), wood);
                        // The tips are centred at x ±0.3 and set 0.03 further back, at z 0.31, the
                        // same depth as the string.
                        b.Box("body", Vector3.zero, new Vector3(0.3f * side, 0.07f, 0.31f), new Vector3(0.1f, 0.02f, 0.02f), wood);
                    }
                    // The string is 0.58 wide, spanning x ±0.29 at z 0.31.
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.07f, 0.31f), new Vector3(0.58f, 0.004f, 0.004f), new Color(0.9f, 0.85f, 0.7f));
                    Set(0.55f, 0.35f, 0.7f, ref muzzle, ref foregrip, ref length); break;

                case "Flintlock Pistol":
                    // wide bore, flint spur, thick wooden grip
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.04f, 0.08f), new Vector3(0.04f, 0.06f, 0.26f), wood);
                    b.Box("body", Vector3.zero, new Vector3(0f, -0.06f, -0.04f), new Vector3(0.045f, 0.14f, 0.06f), wood, false, -22f);
                    // The radius grows from 0.018 at z 0.14 to 0.03 at z 0.4.
                    b.Barrel("body", Vector3.zero, 0f, 0.055f, 0.14f, 0.4f, 0.018f, 0.03f, brass, false, 10); // thick bore with muzzle flare
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.1f, 0.03f), new Vector3(0.012f, 0.06f, 0.025f), steel, false, 25f);     // the spur
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.075f, 0.06f), new Vector3(0.03f, 0.02f, 0.05f), brass);
                    Set(0.4f, 0.2f, 0.2f, ref muzzle, ref foregrip, ref length); break;

                case "Harpoon Gun":
                    Rifle(b, 0.6f, new Color(0.22f, 0.3f, 0.36f), steel);
                    b.Barrel("body", Vector3.zero, 0f, 0.06f, 0.3f, 0.75f, 0.05f, 0.05f, dark, false, 12);
                    // the harpoon shaft with its finned head out front, and a reel on top
                    b.Barrel("body", Vector3.zero, 0f, 0.06f, 0.4f, 1.15f, 0.012f, 0.012f, steel, false, 8);
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.06f, 1.12f), new Vector3(0.06f, 0.012f, 0.1f), steel);
                    b.Box("body", Vector3.zero, new Vector3(0f, 0.06f, 1.12f), new Vector3(0.012f, 0.06f, 0.1f), steel);
                    b.Barrel("body", Vector3.zero, 0f, 0.14f, -0.05f, 0.3f, 0.04f, 0.04f, new Color(0.7f, 0.5f, 0.2f), false, 10);
                    Set(1.2f, 0.45f, 1.25f, ref muzzle, ref foregrip, ref length); break;

                case "Throwing Knives":
                    // a fan of held knives
                    for (int side = -1; side <= 1; side++)
                    {
                        // side runs -1, 0, 1, giving three knives. The angle is passed as the roll
                        // argument, so they turn -14, 0 and 14 degrees about z.
                        float yaw = side * 14f;
                        b.Box("body", Vector3.zero, new Vector3(side * 0.04f, 0.02f, 0.14f), new Vector3(0.012f, 0.03f, 0.2f), white, false, 0f, yaw);
                        b.Box("body", Vector3.zero, new Vector3(side * 0.03f, 0.02f, 0f), new Vector3(0.018f, 0.02f, 0.1f), dark, false, 0f, yaw);
                        b.Box("body", Vector3.zero, new Vector3(side * 0.04f, 0.02f, 0.1f), new Vector3(0.03f, 0.006f, 0.02f), brass, false, 0f, yaw);
                    }
                    Set(0.26f, 0.05f, 0.3f, ref muzzle, ref foregrip, ref length); break;

                default:
                    // Returns null without touching root, because nothing has been created yet.
                    return null;
            }
            // The holders are returned so callers can move parts about their pivots; the meshes
            // are children of the holders.
            return b.Parts;
        }

        // --- handling in local space (muzzle out of +z) ------------------------

        internal static void Set(float muzzleZ, float foregripZ, float len,
                                 ref Vector3 muzzle, ref Vector3 foregrip, ref float length)
        {
            // The heights are fixed, with the muzzle at y 0.05 and the foregrip at y 0.02 on the
            // centre line; only the z values and the length vary per preset.
            muzzle = new Vector3(0f, 0.05f, muzzleZ);
            foregrip = new Vector3(0f, 0.02f, foregripZ);
            length = len;
        }

        // --- primitive kits -------------------------------------------------

        internal static void Pistol(BuildState b, float len, Color body, Color accent, float thick)
        {
            // Builds a body box, a top strip, a grip, a barrel and a glowing band, all on "body".
            // len sets the box and barrel lengths, and thick scales widths and barrel radius:
            // Malorian's len 0.4 and thick 1.25 give a 0.0625-wide, 0.34-long body and a barrel of
            // radius 0.0225 from z 0.2 to 0.4.
            b.Box("body", Vector3.zero, new Vector3(0f, 0.05f, 0.1f), new Vector3(0.05f * thick, 0.08f, len - 0.06f), body);
            b.Box("body", Vector3.zero, new Vector3(0f, 0.095f, 0.12f), new Vector3(0.04f * thick, 0.02f, len - 0.1f), steel);
            b.Box("body", Vector3.zero, new Vector3(0f, -0.07f, -0.02f), new Vector3(0.04f * thick, 0.14f, 0.05f), dark, false, -12f);
            b.Barrel("body", Vector3.zero, 0f, 0.05f, len - 0.2f, len, 0.018f * thick, 0.018f * thick, steel);
            // The band is slightly wider than the body (0.052 against 0.05, times thick), so it
            // shows on both sides.
            b.Box("body", Vector3.zero, new Vector3(0f, 0.05f, 0.1f), new Vector3(0.052f * thick, 0.012f, 0.08f), accent, true);
        }

        /// <summary>
        /// Builds a stock behind z 0, a main box of length len - 0.3 centred at z 0.2, trim on top,
        /// a grip pitched -10 degrees and a lower block at z 0.3. For len 0.7 the main box spans z
        /// 0 to 0.4.
        /// </summary>
        internal static void Rifle(BuildState b, float len, Color body, Color trim)
        {
            b.Box("body", Vector3.zero, new Vector3(0f, 0.04f, -0.15f), new Vector3(0.05f, 0.12f, 0.3f), body);
            b.Box("body", Vector3.zero, new Vector3(0f, 0.05f, 0.2f), new Vector3(0.07f, 0.1f, len - 0.3f), body);
            b.Box("body", Vector3.zero, new Vector3(0f, 0.1f, 0.2f), new Vector3(0.05f, 0.015f, len - 0.35f), trim);
            b.Box("body", Vector3.zero, new Vector3(0f, -0.07f, 0f), new Vector3(0.04f, 0.14f, 0.05f), dark, false, -10f);
            b.Box("body", Vector3.zero, new Vector3(0f, -0.04f, 0.3f), new Vector3(0.04f, 0.1f, 0.12f), trim);
        }

        internal static void Bow(BuildState b, float h, float curve, Color limb, bool glowLimb, Color stringColour)
        {
            int n = 7;                                // limb segments, each tilted to the curve so it reads as a curve not a zigzag
            for (int i = 0; i < n; i++)
            {
                // t maps each segment's centre onto -1..1; with n of 7, i 0 gives about -0.857, i
                // 3 gives 0 and i 6 gives about 0.857.
                float t = (i + 0.5f) / n * 2f - 1f;
                float next = (i + 1.5f) / n * 2f - 1f;
                float y = t * h;
                // z follows a parabola in t: it is -curve/2 at the grip and reaches +curve/2 at t
                // ±1, that is at y ±h. For the Longbow (curve 0.2) the grip sits at z -0.1.
                float z = t * t * curve - curve * 0.5f;
                // The tilt is the angle of the z step to the next segment's centre over the
                // segment height 2h/n, in degrees; it is applied negated as pitch.
                float pitch = Mathf.Atan2(next * next * curve - curve * 0.5f - z, h * 2f / n) * Mathf.Rad2Deg;
                // Only the middle segment (t 0, with neighbours at ±0.286) passes the 0.2 test and
                // becomes the thicker, untilted dark grip. The rest are stretched 1.2 times so
                // neighbouring tilted segments overlap.
                if (Mathf.Abs(t) < 0.2f) b.Box("body", Vector3.zero, new Vector3(0f, y, z), new Vector3(0.035f, h * 2f / n * 1.1f, 0.035f), dark);
                else b.Box("body", Vector3.zero, new Vector3(0f, y, z), new Vector3(0.022f, h * 2f / n * 1.2f, 0.022f), limb, glowLimb, -pitch);
            }
            // The string stands at z curve/2, the depth the limb curve reaches at y ±h, and is 2h
            // tall so it spans the full bow height.
            b.Box("body", Vector3.zero, new Vector3(0f, 0f, curve * 0.5f), new Vector3(0.004f, h * 2f, 0.004f), stringColour, glowLimb);
        }
    }
}
