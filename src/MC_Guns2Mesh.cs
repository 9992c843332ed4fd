/*
 * Reads a binary pack of gun models from an embedded resource, once, on the first lookup, into a
 * table of guns keyed by name. Each gun holds named parts (tags) made of coloured mesh pieces.
 * Build turns a gun into a tree of GameObjects under a given root and returns each part's
 * transform together with the muzzle, foregrip and length. When the name has no packed model,
 * Build tries two other model builders and then a plain tube.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// Loads the packaged gun models — a mesh per piece, grouped into named
    /// parts — and builds them under the gun's root.
    /// </summary>
    public static class MC_Guns2Mesh
    {
        public class Piece
        {
            public Color Colour;
            public bool  Glow;
            public Mesh  Mesh;
        }

        public class Tag
        {
            public string      Name;
            public Vector3     Pivot;
            public List<Piece> Pieces = new List<Piece>();
        }

        public class Gun
        {
            public string      Name;
            public float       Length;
            public Vector3     Muzzle, Foregrip;
            public List<Tag>   Tags = new List<Tag>();
        }

        private const string Resource = "UCPP.Bundles.ucpp_guns.ugm";
        /// <summary>
        /// Stays null until the first Find; it is assigned before loading, so a failed load is not
        /// retried and lookups see whatever was read.
        /// </summary>
        private static Dictionary<string, Gun> guns;

        /// <summary>
        /// For example, "Rail Gun" becomes "rail_gun"; Load stores guns under their stored names
        /// unchanged, so only names saved in this form will match.
        /// </summary>
        public static string Key(string displayName) { return displayName.ToLowerInvariant().Replace(' ', '_'); }

        public static Gun Find(string displayName)
        {
            if (guns == null)
            {
                guns = new Dictionary<string, Gun>();
                // A read error is logged as a warning, and the guns read before it stay in the
                // table.
                try { Load(); }
                catch (Exception e) { Debug.LogWarning("UC++ : gun models: " + e.Message); }
            }
            Gun g;
            guns.TryGetValue(Key(displayName), out g);
            return g;
        }

        private static void Load()
        {
            // The resource is looked up in the assembly that holds MC_FxStyle; if it is missing,
            // or its header is not "UGM1", the table stays empty.
            using (Stream s = typeof(MC_FxStyle).Assembly.GetManifestResourceStream(Resource))
            {
                if (s == null) return;
                using (var r = new BinaryReader(s))
                {
                    // Layout: a header and a gun count. Per gun: name, length, muzzle, foregrip
                    // and tag count. Per tag: name, pivot and piece count. Per piece: RGB colour,
                    // a glow byte, position and normal pairs, then triangle indices.
                    if (new string(r.ReadChars(4)) != "UGM1") return;
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        Gun g = new Gun { Name = r.ReadString(), Length = r.ReadSingle(),
                                          Muzzle = V3(r), Foregrip = V3(r) };
                        int tags = r.ReadInt32();
                        for (int t = 0; t < tags; t++)
                        {
                            Tag tag = new Tag { Name = r.ReadString(), Pivot = V3(r) };
                            int pieces = r.ReadInt32();
                            for (int p = 0; p < pieces; p++)
                            {
                                Piece pc = new Piece { Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                                                       Glow = r.ReadByte() != 0 };
                                int vc = r.ReadInt32();
                                Vector3[] v = new Vector3[vc], nm = new Vector3[vc];
                                // Positions are shifted so the tag pivot becomes the origin; Build
                                // places each part's holder at that pivot, so the part scales and
                                // turns about it.
                                for (int k = 0; k < vc; k++) { v[k] = V3(r) - tag.Pivot; nm[k] = V3(r); }
                                int ic = r.ReadInt32();
                                int[] idx = new int[ic];
                                for (int k = 0; k < ic; k++) idx[k] = r.ReadInt32();

                                Mesh m = new Mesh { name = "MC_Gun_" + g.Name + "_" + tag.Name,
                                                    vertices = v, normals = nm, triangles = idx };
                                m.RecalculateBounds();
                                // These meshes are shared by every gun built from this entry
                                // (through sharedMesh), and HideAndDontSave keeps them out of the
                                // hierarchy and the saved scene.
                                m.hideFlags = HideFlags.HideAndDontSave;
                                pc.Mesh = m;
                                tag.Pieces.Add(pc);
                            }
                            g.Tags.Add(tag);
                        }
                        // A later entry with the same name replaces an earlier one.
                        guns[g.Name] = g;
                    }
                }
            }
        }

        private static Vector3 V3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Build a gun's visuals from its saved model, at the size and colour it
        /// has now.  Returns the part transforms so the gun can scale each one,
        /// and gives back where the muzzle and the foregrip are.
        /// </summary>
        public static Dictionary<string, Transform> Build(string displayName, Transform root,
                                                          Color tint, Color? glow,
                                                          out Vector3 muzzle, out Vector3 foregrip,
                                                          out float length)
        {
            Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
            Gun g = Find(displayName);
            if (g == null)
            {
                // No packaged model: try the other model builders, then a bare tube.
                var mf = MC_Guns7Model.Build(displayName, root, tint, glow,
                                             out muzzle, out foregrip, out length);
                // A null result from one builder hands on to the next.
                if (mf != null) return mf;
                mf = MC_Guns8Model.Build(displayName, root, tint, glow,
                                         out muzzle, out foregrip, out length);
                return mf != null ? mf : Fallback(root, tint, glow, out muzzle, out foregrip, out length);
            }

            muzzle   = g.Muzzle;
            foregrip = g.Foregrip;
            length   = g.Length;

            foreach (Tag tag in g.Tags)
            {
                var holder = new GameObject("MC_GunPart_" + tag.Name);
                holder.transform.SetParent(root, false);
                holder.transform.localPosition = tag.Pivot;

                foreach (Piece pc in tag.Pieces)
                {
                    Color c = pc.Colour;
                    // Glow pieces take the glow colour when one is given and otherwise keep their
                    // own colour untinted. Other pieces multiply by the tint per channel, so grey
                    // 0.5 under tint (1, 0.8, 0.6) gives (0.5, 0.4, 0.3).
                    if (pc.Glow) { if (glow.HasValue) c = glow.Value; }
                    else         c = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b);
                    AddMesh(holder.transform, pc.Mesh, c, pc.Glow);
                }
                // If two tags share a name, both holders are built but only the last is returned.
                parts[tag.Name] = holder.transform;
            }
            return parts;
        }

        private static void AddMesh(Transform parent, Mesh mesh, Color colour, bool glow)
        {
            var go = new GameObject("MC_GunMesh");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MC_ModelKit.Mat(colour, glow);
            // Glowing meshes cast no shadow.
            mr.shadowCastingMode = glow ? UnityEngine.Rendering.ShadowCastingMode.Off
                                        : UnityEngine.Rendering.ShadowCastingMode.On;
        }

        private static Dictionary<string, Transform> Fallback(Transform root, Color tint,
                                                              Color? glow, out Vector3 muzzle,
                                                              out Vector3 foregrip, out float length)
        {
            // A bare tube, for a gun with no saved model.
            length   = 0.9f;
            muzzle   = new Vector3(0f, 0.05f, 0.8f);
            foregrip = new Vector3(0f, 0f, 0.35f);
            Color steel = new Color(0.45f * tint.r, 0.47f * tint.g, 0.50f * tint.b);
            Color iron  = new Color(0.12f * tint.r, 0.12f * tint.g, 0.14f * tint.b);

            var body = new GameObject("MC_GunPart_body");
            body.transform.SetParent(root, false);
            AddMesh(body.transform, MC_ModelKit.Box(new Vector3(0f, 0.05f, 0.1f), new Vector3(0.06f, 0.09f, 0.4f)), iron, false);
            AddMesh(body.transform, MC_ModelKit.Box(new Vector3(0f, -0.07f, -0.03f), new Vector3(0.04f, 0.14f, 0.05f)), iron, false);

            var barrel = new GameObject("barrel");
            barrel.transform.SetParent(body.transform, false);
            barrel.transform.localPosition = new Vector3(0f, 0.05f, 0.1f);
            // A 90 degree turn about x lays the barrel child's local up axis along the gun's
            // forward axis.
            barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            AddMesh(barrel.transform, MC_ModelKit.Cyl(0.02f, 0.02f, 0f, 0.7f, 10), steel, false);

            // Only the body is returned as a part; the barrel is its child and scales with it.
            return new Dictionary<string, Transform> { { "body", body.transform } };
        }
    }
}
