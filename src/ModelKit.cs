/*
 * Builds hand-held weapon models out of generated meshes parented under a given transform,
 * choosing the shapes by a weapon kind string. Build first offers the kind to MC_BladesMesh, then
 * tries its own switch, and passes anything unmatched to MC_Weapons2Model. Every shape comes from
 * a generator here (cylinder, box, blade, cleaver, zigzag), and each generator ends in Finish.
 * Part wraps each mesh in its own child object, with a material from Mat, which is cached by
 * colour and glow. Sheath is a separate entry point, and MC_WireSway animates the monowire's line
 * every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Weapon silhouettes built from plain meshes, so a kit weapon is held with
    /// its own look instead of the generic block.
    /// </summary>
    public static class MC_ModelKit
    {
        public static void Build(string kind, Transform root, Color c1, Color c2)
        {
            // The Bleach blades and the remaining kit models are their own code
            // so a particular blade comes out right instead of this switch
            // growing past what one person can reason about.
            if (MC_BladesMesh.Build(kind, root, c1, c2))
                return;

            // Shared trim colours for the cases below. Since Mat keys its cache on the RGB hex,
            // every part using one of these shares one material.
            Color gold = new Color(0.95f, 0.75f, 0.25f);
            Color silver = new Color(0.78f, 0.8f, 0.84f);
            Color dark = new Color(0.07f, 0.07f, 0.08f);
            Color ring = new Color(0.2f, 0.15f, 0.25f);

            // Kinds are matched by exact, case-sensitive string; anything not listed falls to the
            // default branch.
            switch (kind)
            {
                case "Power Pole":
                    // The red shaft runs from 0.06 to 0.94, and two wider gold caps cover 0 to
                    // 0.07 and 0.93 to 1, overlapping the shaft ends.
                    Part(root, Cyl(0.022f, 0.022f, 0.06f, 0.94f, 10), new Color(0.8f, 0.12f, 0.08f));
                    Part(root, Cyl(0.03f, 0.03f, 0f, 0.07f, 10), gold);
                    Part(root, Cyl(0.03f, 0.03f, 0.93f, 1f, 10), gold);
                    break;
                case "Fishing Rod":
                    // a tapered rod with a real handle and reel, guides along it,
                    // and the line running out over the tip -- the reel sitting at
                    // the butt, the way a rod is actually built, rather than a stick
                    // with some mess at the end
                    Part(root, Cyl(0.02f, 0.006f, 0f, 1f, 8), new Color(0.35f, 0.55f, 0.3f));
                    // A thicker, constant-radius handle covers the bottom 0.18 of the tapered rod.
                    Part(root, Cyl(0.026f, 0.026f, 0f, 0.18f, 8), new Color(0.3f, 0.18f, 0.1f));
                    Part(root, Box(new Vector3(0.04f, 0.2f, 0f), new Vector3(0.05f, 0.05f, 0.03f)), silver);
                    // Four guides sit at y = 0.45, 0.6, 0.75 and 0.9, offset 0.02 to one side of
                    // the rod.
                    for (int g = 1; g <= 4; g++)
                        Part(root, Box(new Vector3(0.02f, 0.3f + g * 0.15f, 0f), new Vector3(0.012f, 0.012f, 0.012f)), silver);
                    // A two-point line goes from the rod tip at y = 1 down to (0, 0.75, 0.08).
                    LineRenderer line = MC_Vfx.Line("MC_RodLine", new Color(0.9f, 0.9f, 0.9f, 0.8f), 0.006f, 2);
                    line.transform.SetParent(root, false);
                    // Local positions keep the line attached to the root as the weapon moves; in
                    // world space the two points would stay fixed in the scene.
                    line.useWorldSpace = false;
                    line.SetPosition(0, new Vector3(0f, 1f, 0f));
                    line.SetPosition(1, new Vector3(0f, 0.75f, 0.08f));
                    // This small box sits at the line's lower end, 0.01 below the second point.
                    Part(root, Box(new Vector3(0f, 0.74f, 0.08f), new Vector3(0.015f, 0.03f, 0.015f)), silver);
                    break;
                case "Kamutoke":
                    Part(root, Cyl(0.022f, 0.02f, 0f, 0.72f, 8), new Color(0.15f, 0.12f, 0.12f));
                    Part(root, Cyl(0.035f, 0.035f, 0.7f, 0.76f, 8), gold);
                    // s takes only -1 and 1, giving two mirrored zigzag prongs from (±0.04, 0.76)
                    // to (±0.09, 1).
                    for (int s = -1; s <= 1; s += 2)
                        Part(root, Zig(new Vector3(s * 0.04f, 0.76f, 0), new Vector3(s * 0.09f, 1f, 0), 4, 0.03f), c1, true);
                    break;
                case "Sword of Extermination":
                    // The full blade is drawn first, then a thin edge-only strip, slightly shorter
                    // and wider, is laid over its cutting edge as the glowing part.
                    Part(root, Blade(0.16f, 1f, 0.07f, 0.012f, 0f, true), new Color(0.92f, 0.92f, 0.88f));
                    Part(root, Blade(0.16f, 0.98f, 0.075f, 0.004f, 0f, true, true), new Color(1f, 0.97f, 0.85f), true);
                    // With radius 0.15 against a blade width of 0.07, this ring reads as a wide
                    // disc guard between blade and handle.
                    Part(root, Ring(0.07f, 0.15f, 0.012f), gold);
                    Handle(root, 0f, 0.14f, 0.02f, ring, gold);
                    break;
                case "Inverted Spear of Heaven":
                    Part(root, Cyl(0.015f, 0.015f, 0f, 0.3f, 8), dark);
                    Part(root, Blade(0.3f, 0.85f, 0.025f, 0.008f, 0f, true), new Color(0.35f, 0.35f, 0.4f));
                    // The two side prongs are mirrored in z (±0.05) and tilted in opposite
                    // directions (-30° and +30° about X), so they splay away from the main blade.
                    Part(root, Box(new Vector3(0, 0.36f, 0.05f), new Vector3(0.01f, 0.14f, 0.025f),
                        Quaternion.Euler(-30, 0, 0)), new Color(0.35f, 0.35f, 0.4f));
                    Part(root, Box(new Vector3(0, 0.36f, -0.05f), new Vector3(0.01f, 0.14f, 0.025f),
                        Quaternion.Euler(30, 0, 0)), new Color(0.35f, 0.35f, 0.4f));
                    break;
                case "Playful Cloud":
                    // There are three segments: r = 0, 0.34, 0.68. Each red section is 0.31 long,
                    // and its gold band (r+0.29 to r+0.33) covers the 0.03 gap before the next
                    // one.
                    for (int j = 0; j < 3; j++)
                    {
                        float r = j * 0.34f;
                        Part(root, Cyl(0.03f, 0.03f, r, r + 0.31f, 10), new Color(0.7f, 0.1f, 0.08f));
                        Part(root, Cyl(0.034f, 0.034f, r + 0.29f, r + 0.33f, 10), gold);
                    }
                    break;
                case "Zangetsu":
                    // The cleaver's back edge stops width × 0.6 below the top, here 1 − 0.066 =
                    // 0.934, which gives the slanted point.
                    Part(root, Cleaver(0.2f, 1f, 0.11f, 0.014f), silver);
                    Handle(root, 0f, 0.2f, 0.022f, new Color(0.9f, 0.88f, 0.85f), new Color(0.98f, 0.97f, 0.95f));
                    // The pivot sits at the handle's base, so the cloth boxes at negative y hang
                    // below it and swing with MC_Swing.
                    Transform cloth = Hanging(root, 0f);
                    Part(cloth, Box(new Vector3(0, -0.12f, 0), new Vector3(0.004f, 0.24f, 0.03f)), new Color(0.98f, 0.97f, 0.95f));
                    Part(cloth, Box(new Vector3(0, -0.28f, 0.01f), new Vector3(0.004f, 0.1f, 0.025f)), new Color(0.98f, 0.97f, 0.95f));
                    break;
                case "Tensa Zangetsu":
                    Part(root, Blade(0.17f, 1f, 0.032f, 0.008f, 0.03f, true), dark);
                    Part(root, Blade(0.17f, 0.99f, 0.034f, 0.003f, 0.03f, true, true), new Color(0.85f, 0.05f, 0.1f), true);
                    // Four flat bars rotated 0°, 45°, 90° and 135° about the shaft cross at y =
                    // 0.165 to make a star-shaped guard.
                    for (int k = 0; k < 4; k++)
                        Part(root, Box(new Vector3(0, 0.165f, 0), new Vector3(0.012f, 0.012f, 0.11f),
                            Quaternion.Euler(0, k * 45f, 0)), dark);
                    Handle(root, 0f, 0.16f, 0.018f, dark, new Color(0.25f, 0.25f, 0.28f));
                    Transform chain = Hanging(root, 0f);
                    // Five links step down from y = -0.03 by 0.035 each, alternating yaw 0° and
                    // 90° so neighbouring links sit crosswise like a chain.
                    for (int i = 0; i < 5; i++)
                        Part(chain, TiltRing(-0.03f - i * 0.035f, 0.016f, 0.005f, 90f, (i % 2) * 90f), silver);
                    break;
                case "Elucidator":
                    Part(root, Blade(0.16f, 1f, 0.045f, 0.01f, 0f, true), dark);
                    Part(root, Box(new Vector3(0, 0.15f, 0), new Vector3(0.02f, 0.025f, 0.18f)), dark);
                    Handle(root, 0f, 0.15f, 0.018f, dark, new Color(0.2f, 0.2f, 0.24f));
                    // This narrow edge-only strip is drawn without glow, unlike the other edge
                    // strips in this switch.
                    Part(root, Blade(0.17f, 0.98f, 0.01f, 0.003f, 0f, true, true), new Color(0.4f, 0.4f, 0.5f));
                    break;
                case "Thermal Katana":
                case "Katana":
                case "Electric Katana":
                    // Only the edge colour and the handle colours depend on which katana it is.
                    // All three share the same blade, guard and handle geometry, with curve 0.04.
                    Color edge = kind == "Thermal Katana" ? new Color(1f, 0.45f, 0.1f)
                               : kind == "Electric Katana" ? new Color(0.4f, 0.8f, 1f) : silver;
                    Part(root, Blade(0.17f, 1f, 0.03f, 0.008f, 0.04f, true), kind == "Katana" ? new Color(0.9f, 0.9f, 0.92f) : silver);
                    // The edge strip glows only for the thermal and electric variants; the plain
                    // katana gets a flat silver edge.
                    Part(root, Blade(0.17f, 0.99f, 0.032f, 0.003f, 0.04f, true, true), edge, kind != "Katana");
                    Part(root, Ring(0.165f, 0.045f, 0.01f), gold);
                    Handle(root, 0f, 0.16f, 0.018f,
                        kind == "Katana" ? new Color(0.95f, 0.95f, 0.92f) : dark,
                        kind == "Katana" ? c1 : new Color(0.25f, 0.25f, 0.28f));
                    break;
                case "Mantis Blade":
                    // A negative curve bends the blade backwards, and starting at 0.02 puts it
                    // almost at the root, above the mount box.
                    Part(root, Blade(0.02f, 1f, 0.05f, 0.008f, -0.06f, true), new Color(0.75f, 0.75f, 0.8f));
                    Part(root, Blade(0.02f, 0.99f, 0.052f, 0.003f, -0.06f, true, true), c1, true);
                    Part(root, Box(new Vector3(0, 0.08f, 0), new Vector3(0.05f, 0.12f, 0.05f)), dark);
                    break;
                case "Sledgehammer":
                    // a chunky haft with a real head on the top end
                    Part(root, Cyl(0.02f, 0.02f, 0f, 0.86f, 8), new Color(0.35f, 0.25f, 0.15f));
                    Part(root, Box(new Vector3(0f, 0.91f, 0f), new Vector3(0.09f, 0.11f, 0.24f)), new Color(0.35f, 0.36f, 0.4f));
                    break;
                case "Baseball Bat":
                    // a barrel that swells from the handle, with a grip band and knob low down
                    Part(root, Cyl(0.018f, 0.045f, 0f, 1f, 10), new Color(0.75f, 0.58f, 0.35f));
                    Part(root, Cyl(0.021f, 0.021f, 0.02f, 0.22f, 10), dark);
                    Part(root, Cyl(0.026f, 0.026f, 0f, 0.025f, 10), new Color(0.75f, 0.58f, 0.35f));
                    break;
                case "Monowire":
                    Part(root, Box(new Vector3(0, 0.02f, 0), new Vector3(0.04f, 0.04f, 0.04f)), dark);
                    LineRenderer wire = MC_Vfx.Line("MC_Monowire", c1, 0.01f, 12);
                    wire.transform.SetParent(root, false);
                    wire.useWorldSpace = false;
                    // t runs 0 to 1 over 12 points, so y climbs from 0.04 to 1 and the z wiggle
                    // grows toward the tip (zero at t = 0). MC_WireSway rewrites these every
                    // frame, so this is only the first frame's shape.
                    for (int w = 0; w < 12; w++)
                    {
                        float t = w / 11f;
                        wire.SetPosition(w, new Vector3(0, 0.04f + t * 0.96f, Mathf.Sin(t * 5f) * 0.04f * t));
                    }
                    wire.gameObject.AddComponent<MC_WireSway>();
                    break;
                case "Gorilla Knuckles":
                    Part(root, Box(new Vector3(0, 0.05f, 0), new Vector3(0.11f, 0.08f, 0.13f)), new Color(0.45f, 0.45f, 0.5f));
                    // A glowing c1 bar across the front top of the fist block.
                    Part(root, Box(new Vector3(0, 0.1f, 0.06f), new Vector3(0.1f, 0.03f, 0.03f)), c1, true);
                    break;
                default:
                    // the remaining kit weapons have their own builders
                    MC_Weapons2Model.Build(kind, root, c1, c2);
                    break;
            }
        }

        // A material a plain mesh can be drawn with, kept by colour so the
        // thousands of parts a weapon is made of don't become thousands of
        // materials.
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// <summary>
        /// The key is the RGB hex plus "True" or "False", so colours that differ only in alpha
        /// share one material. For example, gold (0.95, 0.75, 0.25) flat gives "F2BF40False".
        /// </summary>
        public static Material Mat(Color want, bool glow = false)
        {
            string key = ColorUtility.ToHtmlStringRGB(want) + glow;
            // The null test also catches cached materials that Unity has since destroyed, so those
            // are rebuilt rather than returned.
            if (mats.TryGetValue(key, out Material hit) && hit != null)
                return hit;

            // reuse the game's own material when one sits close enough, so the
            // part keeps its finish rather than coming out as plain white
            Material pick = null;
            float bestD = float.MaxValue;
            try
            {
                // Only palette entries with a material whose glow-ness matches the request are
                // candidates. Colour distance is squared RGB difference weighted 0.3/0.59/0.11, so
                // green mismatches count most.
                foreach (ColorPaletteData data in MC_Compat.ColorPalette.Colors)
                {
                    if (data.m_material == null || IsGlow(data.m_material) != glow)
                        continue;
                    Color c = data.m_color;
                    // For instance, wanting (1, 0, 0) against a palette entry of (0.8, 0.1, 0.1)
                    // gives 0.04×0.3 + 0.01×0.59 + 0.01×0.11 = 0.019.
                    float d = (c.r - want.r) * (c.r - want.r) * 0.3f
                            + (c.g - want.g) * (c.g - want.g) * 0.59f
                            + (c.b - want.b) * (c.b - want.b) * 0.11f;
                    if (d < bestD)
                    {
                        bestD = d;
                        pick = data.m_material;
                    }
                }
            }
            catch (System.Exception) { }

            // `glow` means the material must actually be a glowing one. A flat
            // part that borrowed a matching diffuse is fine, a glow part that
            // falls back to plain white is not.
            if (pick == null || (glow && bestD > 0.08f))
            {
                // fall back to the plain material; glow parts get the emissive
                // variant of the same material
                pick = glow ? MC_FxPlus.Mat(Texture2D.whiteTexture, true)
                            : MC_FxPlus.Mat(Texture2D.whiteTexture, false);
                // The fallback is copied before tinting so the tint never lands on the material
                // MC_FxPlus hands out. HideAndDontSave keeps the copy out of the hierarchy and out
                // of saved scenes.
                if (glow || !pick.HasProperty("_Color"))
                {
                    pick = new Material(pick);
                    pick.hideFlags = HideFlags.HideAndDontSave;
                    // tint the copy to the wanted colour
                    if (pick.HasProperty("_TintColor"))
                        pick.SetColor("_TintColor", glow ? want : want * 0.5f);
                    if (pick.HasProperty("_Color"))
                        pick.SetColor("_Color", want);
                }
            }
            // Whatever is chosen is cached under the key, so the palette is scanned once per
            // colour and glow pair.
            mats[key] = pick;
            return pick;
        }

        /// <summary>
        /// A material counts as glowing if its shader name contains "unlit", "emiss" or "glow" in
        /// any case, if _EMISSION is on, or if its emission colour's channels sum above 0.1.
        /// </summary>
        private static bool IsGlow(Material m)
        {
            string n = m.shader != null ? m.shader.name.ToLowerInvariant() : "";
            if (n.Contains("unlit") || n.Contains("emiss") || n.Contains("glow"))
                return true;
            if (m.IsKeywordEnabled("_EMISSION"))
                return true;
            if (m.HasProperty("_EmissionColor"))
            {
                Color e = m.GetColor("_EmissionColor");
                return e.r + e.g + e.b > 0.1f;
            }
            return false;
        }

        /// <summary>
        /// Each mesh becomes its own child object. Mesh and material are assigned as shared, so all
        /// parts with one colour use one material instance. Glow parts cast no shadow.
        /// </summary>
        internal static void Part(Transform root, Mesh mesh, Color colour, bool glow = false)
        {
            GameObject part = new GameObject("MC_ModelPart");
            part.transform.SetParent(root, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(colour, glow);
            r.shadowCastingMode = glow
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // ---- geometry ------------------------------------------------------

        internal static Mesh Finish(List<Vector3> v, List<int> t, string name)
        {
            // Every triangle corner gets its own vertex, so no vertex is shared between faces and
            // RecalculateNormals gives flat, faceted shading. Vertex count equals index count: a
            // box's 36 indices become 36 vertices.
            var verts = new List<Vector3>(t.Count);
            var tris = new List<int>(t.Count);
            for (int i = 0; i < t.Count; i++)
            {
                verts.Add(v[t[i]]);
                tris.Add(i);
            }
            Mesh m = new Mesh { name = name };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // A cylinder from y0 to y1, tapering from r0 to r1, along local Y.
        public static Mesh Cyl(float r0, float r1, float y0, float y1, int sides)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                // Vertices are stored in pairs: index 2i is on the bottom circle at y0 and 2i+1 on
                // the top circle at y1. The two centre points go after them at cb and cb+1.
                float a = (float)i / sides * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Cos(a) * r0, y0, Mathf.Sin(a) * r0));
                v.Add(new Vector3(Mathf.Cos(a) * r1, y1, Mathf.Sin(a) * r1));
            }
            int cb = v.Count;
            v.Add(new Vector3(0, y0, 0));
            v.Add(new Vector3(0, y1, 0));
            for (int i = 0; i < sides; i++)
            {
                // The modulo wraps the last side back to pair 0. Each side adds a two-triangle
                // quad plus one triangle to each cap fan, 12 indices in all, so 8 sides make 96
                // indices.
                int a = i * 2, b = ((i + 1) % sides) * 2;
                tri.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
                tri.AddRange(new[] { cb, a, b });
                tri.AddRange(new[] { cb + 1, b + 1, a + 1 });
            }
            return Finish(v, tri, "MC_Cyl");
        }

        public static Mesh Box(Vector3 centre, Vector3 size, Quaternion? rot = null)
        {
            Quaternion q = rot ?? Quaternion.identity;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, and the index table below
                // relies on that corner order. Cleaver builds its corners in the same order to
                // reuse the table.
                Vector3 p = new Vector3((i & 1) == 0 ? -0.5f : 0.5f,
                                        (i & 2) == 0 ? -0.5f : 0.5f,
                                        (i & 4) == 0 ? -0.5f : 0.5f);
                // The corner is scaled and rotated about the origin before being moved to the
                // centre, so the rotation turns the box in place.
                v.Add(centre + q * Vector3.Scale(p, size));
            }
            var t = new List<int> { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
                                    2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            return Finish(v, t, "MC_Box");
        }

        /// <summary>A ring of material around the pole, like a shaft's band.</summary>
        public static Mesh Ring(float y, float radius, float thick)
        {
            // A short 16-sided cylinder centred on y and 2 × thick tall.
            return Cyl(radius, radius, y - thick, y + thick, 16);
        }

        /// <summary>
        /// The tilt about X is applied before the yaw about Y, and both pivot around the ring's own
        /// centre at height y rather than the origin.
        /// </summary>
        public static Mesh TiltRing(float y, float radius, float thick, float tilt, float yaw)
        {
            Mesh m = Cyl(radius, radius, y - thick, y + thick, 12);
            Vector3[] v = m.vertices;
            Quaternion q = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(tilt, 0, 0);
            Vector3 c = new Vector3(0, y, 0);
            for (int i = 0; i < v.Length; i++)
                v[i] = c + q * (v[i] - c);
            // The normals that Finish computed are stale after the move, so they are recalculated.
            m.vertices = v;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A blade handle: a cylinder with rings wrapped round it.
        /// </summary>
        internal static void Handle(Transform root, float y0, float y1, float r, Color handle, Color wrap)
        {
            Part(root, Cyl(r, r, y0, y1, 10), handle);
            // Band count is the handle length over 2.2 radii, at least 2. The katana handle gives
            // 0.16 / 0.0396 ≈ 4.04, rounded to 4, so bands are centred at 0.02, 0.06, 0.10 and
            // 0.14.
            int bands = Mathf.Max(2, Mathf.RoundToInt((y1 - y0) / (r * 2.2f)));
            for (int b = 0; b < bands; b++)
            {
                float y = Mathf.Lerp(y0, y1, (b + 0.5f) / bands);
                // Each band is a pair of rings tilted ±28° into an X. Both are 12% wider than the
                // handle so they sit proud of it, and the yaw steps 37° per band so the crossings
                // don't line up.
                Part(root, TiltRing(y, r * 1.12f, r * 0.18f, 28f, b * 37f), wrap);
                Part(root, TiltRing(y, r * 1.12f, r * 0.18f, -28f, b * 37f), wrap);
            }
        }

        /// <summary>
        /// Cloth or chain hanging from the end of a part, swaying as the
        /// weapon is held.
        /// </summary>
        internal static Transform Hanging(Transform root, float y)
        {
            // Whatever is parented to the returned transform pivots with the MC_Swing placed on
            // it; parts placed at negative y hang below the pivot.
            GameObject h = new GameObject("MC_Hanging");
            h.transform.SetParent(root, false);
            h.transform.localPosition = new Vector3(0, y, 0);
            h.AddComponent<MC_Swing>();
            return h.transform;
        }

        /// <summary>
        /// A sheath for a blade: a blunt blade-shaped shell with a gold band
        /// at its mouth and at its end.
        /// </summary>
        public static GameObject Sheath(Transform root, string kind)
        {
            // the sheath follows the curve of the blade it holds
            float setback = kind == "Tensa Zangetsu" ? 0.030f
                          : kind == "Elucidator"     ? 0.000f
                          :                            0.040f;

            // these blades curve the other way
            if (MC_BladesMesh.Has(kind)) setback = -setback;

            // Only the plain Katana gets a reddish-brown sheath; every other kind gets near-black.
            Color dark = kind == "Katana" ? new Color(0.2f, 0.08f, 0.06f) : new Color(0.08f, 0.08f, 0.09f);
            GameObject sheath = new GameObject("MC_Sheath");
            sheath.transform.SetParent(root, false);
            // The sheath is not sharp-tipped, so it keeps its full 0.06 width to 1.02 while
            // thinning to 40% of its thickness. It starts at 0.163, just above the 0.16 handle
            // top, and runs past a 1.0 blade tip.
            Part(sheath.transform, Blade(0.163f, 1.02f, 0.06f, 0.026f, setback, false), dark);
            Part(sheath.transform, Ring(0.175f, 0.04f, 0.012f), new Color(0.95f, 0.75f, 0.25f));
            Part(sheath.transform, Ring(1.00f, 0.035f, 0.015f), new Color(0.95f, 0.75f, 0.25f));
            return sheath;
        }

        public static Mesh Blade(float y0, float y1, float width, float thick, float curve, bool sharpTip, bool edgeOnly = false)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            // Fourteen steps give 15 cross-sections from y0 to y1.
            int rings = 14;
            for (int i = 0; i <= rings; i++)
            {
                float f = (float)i / rings;
                float y = Mathf.Lerp(y0, y1, f);
                // A sharp tip narrows linearly to 55% of the width, and over the last 15% it
                // shrinks further toward 2%. At the top section that leaves 0.55 × 0.02 = 1.1% of
                // the width.
                float w = width * (sharpTip ? Mathf.Lerp(1f, 0.55f, f) : 1f);
                if (sharpTip && f > 0.85f) w *= Mathf.Lerp(1f, 0.02f, (f - 0.85f) / 0.15f);
                // The bend grows with f², so the base runs straight and most of the offset falls
                // near the tip. With curve 0.04, midway is only 0.01.
                float cx = curve * f * f;
                // The full section spans from 0.35w behind the centreline to the edge at +w. The
                // edge-only strip covers only the last quarter, 0.75w to w, which is what lets it
                // lie along a full blade's cutting edge.
                float back = edgeOnly ? cx + w * 0.75f : cx - w * 0.35f;
                float front = cx + w;
                float th = edgeOnly ? thick : thick * Mathf.Lerp(1f, 0.4f, f);
                if (edgeOnly)
                {
                    v.Add(new Vector3(0, y, front));
                    v.Add(new Vector3(th, y, (front + back) * 0.5f));
                    v.Add(new Vector3(0, y, back));
                    v.Add(new Vector3(-th, y, (front + back) * 0.5f));
                }
                else
                {
                    // Seven points make a hexagon-like section with its sharp edge at front and a
                    // flat spine at back. The widest sideways points sit 35% of the way from spine
                    // to edge.
                    float sideBack = Mathf.Lerp(back, front, 0.35f);
                    float sideFront = Mathf.Lerp(sideBack, front, 0.55f);
                    v.Add(new Vector3(0, y, front));
                    v.Add(new Vector3(th * 0.45f, y, sideFront));
                    v.Add(new Vector3(th, y, sideBack));
                    v.Add(new Vector3(th * 0.7f, y, back));
                    v.Add(new Vector3(-th * 0.7f, y, back));
                    v.Add(new Vector3(-th, y, sideBack));
                    v.Add(new Vector3(-th * 0.45f, y, sideFront));
                }
            }
            int stride = edgeOnly ? 4 : 7;
            for (int i = 0; i < rings; i++)
            {
                // Each pair of neighbouring sections is joined by one quad per point, with k2
                // wrapping the last point back to the first.
                int a = i * stride, b = a + stride;
                for (int k = 0; k < stride; k++)
                {
                    int k2 = (k + 1) % stride;
                    t.AddRange(new[] { a + k, b + k, b + k2, a + k, b + k2, a + k2 });
                }
            }
            // A fan from point 0 caps the base section only.
            for (int k = 1; k + 1 < stride; k++) t.AddRange(new[] { 0, k, k + 1 });
            return Finish(v, t, "MC_Blade");
        }

        public static Mesh Cleaver(float y0, float y1, float width, float thick)
        {
            // A slab 2 × thick wide whose front edge thins to 30% at the top. Its back edge ends
            // width × 0.6 lower, which slopes the top into a point.
            var v = new List<Vector3>
            {
                new Vector3(-thick, y0, -width * 0.3f), new Vector3(thick, y0, -width * 0.3f),
                new Vector3(-thick, y1 - width * 0.6f, -width * 0.3f), new Vector3(thick, y1 - width * 0.6f, -width * 0.3f),
                new Vector3(-thick, y0, width),         new Vector3(thick, y0, width),
                new Vector3(-thick * 0.3f, y1, width),  new Vector3(thick * 0.3f, y1, width)
            };
            var t = new List<int> { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
                                    2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            return Finish(v, t, "MC_Cleaver");
        }

        /// <summary>A tapering zigzag band, like a lightning bolt.</summary>
        public static Mesh Zig(Vector3 a, Vector3 b, int bends, float thick)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3 dir = (b - a).normalized;
            // The side offset lies perpendicular to both the bolt direction and world forward; for
            // the prongs in Build, which run in the XY plane, that is sideways in X.
            Vector3 across = Vector3.Cross(dir, Vector3.forward).normalized;
            Vector3 prev = a;
            for (int i = 1; i <= bends; i++)
            {
                float t2 = (float)i / bends;
                // Inner points alternate -0.035 and +0.035 sideways; with 4 bends that is -, +, -
                // and then the exact end point b.
                Vector3 p = Vector3.Lerp(a, b, t2) + (i < bends ? across * ((i % 2 == 0 ? 1 : -1) * 0.035f) : Vector3.zero);
                // Thickness tapers to 30% at the end, and each segment's far end uses 60% of that
                // again.
                float th = thick * (1f - t2 * 0.7f);
                int baseIdx = v.Count;
                v.Add(prev - across * th);
                v.Add(prev + across * th);
                v.Add(p - across * th * 0.6f);
                v.Add(p + across * th * 0.6f);
                v.Add(prev + Vector3.forward * th);
                v.Add(p + Vector3.forward * th * 0.6f);
                // Each segment is three quads between its six points, an open triangular prism
                // from prev to p.
                t.AddRange(new[] { baseIdx, baseIdx + 2, baseIdx + 3, baseIdx, baseIdx + 3, baseIdx + 1 });
                t.AddRange(new[] { baseIdx, baseIdx + 4, baseIdx + 5, baseIdx, baseIdx + 5, baseIdx + 2 });
                t.AddRange(new[] { baseIdx + 1, baseIdx + 3, baseIdx + 5, baseIdx + 1, baseIdx + 5, baseIdx + 4 });
                prev = p;
            }
            return Finish(v, t, "MC_Zig");
        }
    }

    /// <summary>
    /// Sways a monowire's points each frame, more towards its free end.
    /// </summary>
    public class MC_WireSway : MonoBehaviour
    {
        private LineRenderer lr;

        private void Update()
        {
            // The LineRenderer is looked up lazily and the component does nothing until one is
            // present.
            if (lr == null) lr = GetComponent<LineRenderer>();
            if (lr == null) return;
            for (int i = 0; i < lr.positionCount; i++)
            {
                // f goes from 0 at the root to 1 at the last point; the Max guard keeps a
                // one-point line from dividing by zero.
                float f = i / (float)Mathf.Max(1, lr.positionCount - 1);
                // Each point's y keeps Build's spacing (0.04 to 1), while x and z sway with
                // amplitude 0.05 × f. The root stays still and the tip moves up to ±0.05, with x
                // and z at different speeds.
                lr.SetPosition(i, new Vector3(
                    Mathf.Sin(Time.time * 6 + f * 4f) * 0.05f * f,
                    0.04f + f * 0.96f,
                    Mathf.Sin(f * 5f + Time.time * 3f) * 0.05f * f));
            }
        }
    }
}
