/*
 * Reads a binary embedded resource once into a table of named models, and Build places one of
 * those models under a given root transform. Each model is a list of tags; a tag places a pivot at
 * a transform path and carries coloured mesh pieces. Has and Build both start the lazy Load, so no
 * setup call is needed. A missing resource, a wrong header or a read error leaves the table empty,
 * and Build then returns false for every kind. Build reuses or creates the path's intermediate
 * nodes and hands each piece to MC_ModelKit.Part with its resolved colour.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GarneNo {
    /// <summary>The trailing blades, built from mesh data carried in an embedded resource rather than
    /// lathed in code. Build returns false when the resource doesn't carry the kind asked for.</summary>
    public static class MC_BladesMesh {
        const string Resource = "UCPP.Bundles.ucpp_blades.ugm";

        /// <summary>
        /// Load runs first so the table exists, and a null kind returns false instead of reaching
        /// ContainsKey.
        /// </summary>
        public static bool Has(string kind) { Load(); return kind != null && models.ContainsKey(kind); }

        /// <summary>false when the bundle doesn't carry the weapon asked for.</summary>
        public static bool Build(string kind, Transform root, Color c1, Color c2) {
            if (!Has(kind)) return false;
            foreach (var tag in models[kind]) {
                Transform parent = root;
                // An empty path hangs the tag's pieces straight off root, with no pivot and no
                // Swing.
                if (tag.Path.Length > 0) {
                    var steps = tag.Path.Split('/');
                    // Every step but the last is a container reused by name if it is already
                    // there, so "arm/hand/blade" finds or makes "arm" and "hand"; the last step,
                    // "blade", is always a new pivot, so building the same kind twice on one root
                    // gives duplicate pivots.
                    for (int k = 0; k < steps.Length - 1; k++) {
                        var step = parent.Find(steps[k]);
                        if (step == null) { step = new GameObject(steps[k]).transform; step.SetParent(parent, false); }
                        parent = step;
                    }
                    var pivot = new GameObject(steps[steps.Length - 1]);
                    pivot.transform.SetParent(parent, false);
                    pivot.transform.localPosition = tag.Pos;
                    pivot.transform.localRotation = tag.Rot;
                    if (tag.Swing) pivot.AddComponent<MC_Swing>();
                    parent = pivot.transform;
                }
                foreach (var p in tag.Pieces) {
                    // Slots 1 and 2 take the caller's two colours; any other slot uses the colour
                    // stored with the piece.
                    var c = p.Slot == 1 ? c1 : p.Slot == 2 ? c2 : p.Colour;
                    MC_ModelKit.Part(parent, p.Mesh, c, p.Glow);
                }
            }
            return true;
        }

        static Dictionary<string, List<Tag>> models;

        class Piece { public int Slot; public Color Colour; public bool Glow; public Mesh Mesh; }
        class Tag {
            public string Path; public Vector3 Pos; public Quaternion Rot; public bool Swing;
            public List<Piece> Pieces = new List<Piece>();
        }

        static void Load() {
            // The table is built only once; after a failed or empty read it stays empty and the
            // resource is not read again.
            if (models != null) return;
            models = new Dictionary<string, List<Tag>>();
            // Any exception while reading clears the whole table, so a partly read resource yields
            // no kinds rather than some of them.
            try {
                using (var s = typeof(MC_FxStyle).Assembly.GetManifestResourceStream(Resource)) {
                    if (s == null) return;
                    using (var r = new BinaryReader(s)) {
                        // The first four characters must match this header or the table stays
                        // empty.
                        if (new string(r.ReadChars(4)) != "UGB1") return;
                        int n = r.ReadInt32();
                        for (int m = 0; m < n; m++) {
                            string kind = r.ReadString();
                            var tags = new List<Tag>();
                            int nt = r.ReadInt32();
                            for (int t = 0; t < nt; t++) {
                                // Field order in the stream is path, position, rotation as x, y,
                                // z, w, then a swing flag byte.
                                var tag = new Tag { Path = r.ReadString(), Pos = V3(r), Rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Swing = r.ReadByte() != 0 };
                                int np = r.ReadInt32();
                                for (int p = 0; p < np; p++) {
                                    // Colour is read as three floats, so alpha is left at 1 by the
                                    // Color constructor.
                                    var piece = new Piece { Slot = r.ReadByte(), Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Glow = r.ReadByte() != 0 };
                                    int vc = r.ReadInt32();
                                    var verts = new Vector3[vc]; var norms = new Vector3[vc];
                                    // Positions and normals are interleaved per vertex, which is
                                    // why one count sizes both arrays.
                                    for (int k = 0; k < vc; k++) { verts[k] = V3(r); norms[k] = V3(r); }
                                    int ic = r.ReadInt32();
                                    var tris = new int[ic];
                                    for (int k = 0; k < ic; k++) tris[k] = r.ReadInt32();
                                    var mesh = new Mesh { name = "MC_Blade_" + kind + "_" + t };
                                    // Vertices are assigned before triangles because Unity checks
                                    // the indices against the vertex count already set.
                                    mesh.vertices = verts; mesh.normals = norms; mesh.triangles = tris;
                                    mesh.RecalculateBounds(); mesh.hideFlags = HideFlags.HideAndDontSave;
                                    piece.Mesh = mesh;
                                    tag.Pieces.Add(piece);
                                }
                                tags.Add(tag);
                            }
                            // If a kind appears twice in the stream, the later list replaces the
                            // earlier one.
                            models[kind] = tags;
                        }
                    }
                }
            } catch (System.Exception e) { models.Clear(); Debug.LogWarning("UC++ : weapon models: " + e.Message); }
        }
        static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
