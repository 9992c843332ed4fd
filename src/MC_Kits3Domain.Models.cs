/*
 * Turns resources embedded in the assembly into Unity assets. A binary model pack is parsed into
 * named meshes, and per-key sky PNGs are decoded into textures, each cached in shared
 * dictionaries. Mat lazily builds and caches two toon materials, one with an outline and one
 * without. Spawn combines a named mesh with one of those materials into a new child object that
 * neither casts nor receives shadows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GarneNo
{
    public static partial class MC_Kits3Domain
    {
        private const string Resource = "UCPP.Bundles.ucpp_domain.ugm";

        // Without the bundle in the DLL no model loads, and every Spawn returns null.
        private static void Load()
        {
            // Bytes gives null for an absent resource, so parsing is skipped instead of throwing.
            byte[] raw = Bytes(Resource);
            if (raw != null) ReadModels(raw);
        }

        // The kit's own sky art for a domain key, read once; a missing one is remembered as null.
        public static Texture2D Sky(string key)
        {
            Texture2D tex;
            if (skies.TryGetValue(key, out tex)) return tex;
            byte[] png = Bytes("UCPP.Bundles.dom_" + key + "_sky.png");
            if (png != null)
            {
                // The 2x2 size is only a starting size, since LoadImage resizes the texture to the
                // PNG's own dimensions.
                tex = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
                // A failed decode leaves tex null, so it is cached exactly like a missing file.
                if (!tex.LoadImage(png)) tex = null;
            }
            skies[key] = tex;
            return tex;
        }

        private static byte[] Bytes(string resource)
        {
            using (Stream s = typeof(MC_Kits3Domain).Assembly.GetManifestResourceStream(resource))
            {
                // GetManifestResourceStream yields null for an unknown name, and the using block
                // disposes any stream it opens.
                if (s == null) return null;
                var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private static void ReadModels(byte[] raw)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(raw)))
            {
                // Per model the pack holds a one-byte-length UTF-8 name (at most 255 bytes), a
                // vertex count, then 36 bytes per vertex (position, normal, RGBA bytes, UV), then
                // an index count and that many int32 indices.
                int count = r.ReadInt32();
                for (int m = 0; m < count; m++)
                {
                    string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
                    int n = r.ReadInt32();
                    Vector3[] v = new Vector3[n], nm = new Vector3[n];
                    Color32[] c = new Color32[n];
                    Vector2[] u = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        c[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                        u[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int ti = r.ReadInt32();
                    int[] t = new int[ti];
                    for (int i = 0; i < ti; i++) t[i] = r.ReadInt32();
                    // Normalize winding to the authored normals.
                    double orient = 0;
                    // Each full triangle adds the dot of its face cross product with its first
                    // corner's normal, so larger triangles weigh more. For (0,0,0),(1,0,0),(0,1,0)
                    // the cross is (0,0,1), and a normal of (0,0,-1) adds -1.
                    for (int i = 0; i + 2 < ti; i += 3)
                    {
                        Vector3 p0 = v[t[i]];
                        orient += Vector3.Dot(Vector3.Cross(v[t[i + 1]] - p0, v[t[i + 2]] - p0), nm[t[i]]);
                    }
                    // A negative total flips every triangle of the mesh, not just the ones that
                    // disagree.
                    if (orient < 0)
                        for (int i = 0; i + 2 < ti; i += 3)
                        {
                            int tmp = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = tmp;
                        }
                    Mesh mesh = new Mesh { name = "MC_K3_" + name, hideFlags = HideFlags.HideAndDontSave };
                    // The 32-bit index format is chosen before any triangles are assigned, because
                    // 16-bit indices can only reach vertex 65535.
                    if (n > 65000)
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = v;
                    mesh.normals = nm;
                    mesh.colors32 = c;
                    mesh.uv = u;
                    mesh.triangles = t;
                    mesh.RecalculateBounds();
                    // A repeated name replaces the earlier mesh.
                    meshes[name] = mesh;
                }
            }
        }

        internal static Material Mat(bool outline)
        {
            Material m = outline ? toon : toonFlat;
            if (m != null) return m;
            Shader shader = MC_FxMat.Bundled("UCPP/Toon");
            if (shader != null)
            {
                // Sets 1 in linear colour space and 0 in gamma as a global value, so it reaches
                // every material that uses the shader.
                Shader.SetGlobalFloat("_UCPP_Linear",
                    QualitySettings.activeColorSpace == ColorSpace.Linear ? 1f : 0f);
                m = new Material(shader);
                if (m.HasProperty("_OutlineWidth")) m.SetFloat("_OutlineWidth", outline ? 0.35f : 0f);
                if (m.HasProperty("_OutlineColor")) m.SetColor("_OutlineColor", new Color(0.06f, 0.03f, 0.10f, 1f));
            }
            else
            {
                // Fallback without outlines.
                m = new Material(MC_FxPlus.Mat(Texture2D.whiteTexture, false));
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            m.hideFlags = HideFlags.HideAndDontSave;
            if (outline) toon = m; else toonFlat = m;
            return m;
        }

        // A piece: mesh + toon mat, placed under `parent`.
        internal static Transform Spawn(string model, Transform parent, Vector3 localPos,
            Quaternion localRot, float scale, bool outline = false)
        {
            Mesh mesh = Mesh(model);
            if (mesh == null) return null;
            GameObject go = new GameObject("MC_K3_" + model);
            // With false, the local position, rotation and scale below are taken relative to the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = Vector3.one * scale;
            // Every piece of the same model shares one mesh and one material, so editing either
            // affects them all.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(outline);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }
    }
}
