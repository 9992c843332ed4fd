// Stand-in for the engine (UnityEngine): Mesh (vertex data and sub-mesh indices held in memory, bounds
// and normals computed from them) and MeshFilter.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>
    /// Only the first bone index is kept here, while Unity's BoneWeight also carries boneIndex1 to
    /// boneIndex3 and weight0 to weight3.
    /// </summary>
    public struct BoneWeight
    {
        public int boneIndex0;
    }

    public sealed class Mesh : Object
    {
        // A struct in a list, so Object.Instantiate's copy of a mesh gets its own sub-meshes.
        struct SubMesh
        {
            public int[] indices;
            public MeshTopology topology;
            public static SubMesh Empty() { return new SubMesh { indices = new int[0], topology = MeshTopology.Triangles }; }
        }

        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        List<SubMesh> m_SubMeshes = new List<SubMesh> { SubMesh.Empty() };

        public Mesh() { m_Name = ""; }

        public Bounds bounds { get; set; }
        /// <summary>
        /// Stored only: nothing here checks the vertex count against it, while Unity refuses more
        /// vertices than 16-bit indices can address when this is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true in this stub; in Unity it turns false once the mesh data has been made
        /// unreadable, as by UploadMeshData(true) or import settings, and script access to the data
        /// then fails.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return m_Vertices.Length; } }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0) value = 0;
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(SubMesh.Empty());
            }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_Uv.Clone(); }
            set { m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[m_Colors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = m_Colors[i];
                return result;
            }
            set
            {
                m_Colors = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < m_Colors.Length; i++) m_Colors[i] = value[i];
            }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_BoneWeights.Clone(); }
            set { m_BoneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        // All sub-meshes' triangle indices, one after the other.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes)
                    if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public void Clear() { Clear(true); }

        /// <summary>
        /// keepVertexLayout is ignored here; in Unity, passing false also resets the mesh's vertex
        /// attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Uv = new Vector2[0];
            m_Colors = new Color[0];
            m_BoneWeights = new BoneWeight[0];
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = SubMesh.Empty();
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Empty in this stub; in Unity it marks the mesh for frequent updates, a hint for how its
        /// GPU buffers are kept.
        /// </summary>
        public void MarkDynamic() { }

        // ---- lists ----
        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void GetVertices(List<Vector3> outVertices) { outVertices.Clear(); outVertices.AddRange(m_Vertices); }

        public void SetNormals(List<Vector3> inNormals) { m_Normals = inNormals.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        public void GetNormals(List<Vector3> outNormals) { outNormals.Clear(); outNormals.AddRange(m_Normals); }

        public void SetColors(List<Color> inColors) { m_Colors = inColors.ToArray(); }
        public void SetColors(Color[] inColors) { colors = inColors; }
        public void SetColors(List<Color32> inColors) { colors32 = inColors.ToArray(); }
        public void SetColors(Color32[] inColors) { colors32 = inColors; }
        public void GetColors(List<Color> outColors) { outColors.Clear(); outColors.AddRange(m_Colors); }

        /// <summary>
        /// Only channel 0 is stored here: other channels are dropped and GetUVs gives them back
        /// empty, while Unity keeps eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_Uv = uvs.ToArray();
        }

        public void SetUVs(int channel, Vector2[] uvs) { SetUVs(channel, new List<Vector2>(uvs)); }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (channel == 0) uvs.AddRange(m_Uv);
        }

        // ---- indices ----
        public MeshTopology GetTopology(int submesh) { return Sub(submesh).topology; }
        public int[] GetTriangles(int submesh) { var s = Sub(submesh); return s.topology == MeshTopology.Triangles ? (int[])s.indices.Clone() : new int[0]; }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(GetTriangles(submesh));
        }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { SetTriangles(triangles, submesh, calculateBounds, 0); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            SetIndices(triangles ?? new int[0], 0, triangles != null ? triangles.Length : 0, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles, submesh, true, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles, submesh, calculateBounds, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) { SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex); }

        public void SetTriangles(List<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles.ToArray(), trianglesStart, trianglesLength, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles, trianglesStart, trianglesLength, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + m_SubMeshes.Count + ").");
            var copy = new int[indicesLength];
            for (int i = 0; i < indicesLength; i++)
            {
                int v = indices[indicesStart + i] + baseVertex;
                if (v < 0 || v >= m_Vertices.Length)
                    throw new ArgumentException("Mesh.SetIndices: some indices are referencing out of bounds vertices. IndexCount: " + indicesLength + ", VertexCount: " + m_Vertices.Length);
                copy[i] = v;
            }
            m_SubMeshes[submesh] = new SubMesh { indices = copy, topology = topology };
            if (calculateBounds) RecalculateBounds();
        }

        SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range.");
            return m_SubMeshes[submesh];
        }

        // ---- computed ----
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex of every triangle sub-mesh.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var s in m_SubMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < s.indices.Length; i += 3)
                {
                    int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;   // vertices cut after the indices were set
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        internal void CopyInto(Mesh target)
        {
            target.m_Vertices = (Vector3[])m_Vertices.Clone();
            target.m_Normals = (Vector3[])m_Normals.Clone();
            target.m_Uv = (Vector2[])m_Uv.Clone();
            target.m_Colors = (Color[])m_Colors.Clone();
            target.m_BoneWeights = (BoneWeight[])m_BoneWeights.Clone();
            target.m_SubMeshes.Clear();
            foreach (var s in m_SubMeshes)
                target.m_SubMeshes.Add(new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology });
            target.bounds = bounds;
            target.indexFormat = indexFormat;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; m_Owned = false; }
        }

        // Reading `mesh` gives this filter its own copy of a shared mesh, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Owned)
                {
                    var copy = new Mesh { name = m_Mesh.name + " Instance" };
                    m_Mesh.CopyInto(copy);
                    m_Mesh = copy;
                    m_Owned = true;
                }
                else if (m_Mesh == null)
                {
                    m_Mesh = new Mesh();
                    m_Owned = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
    }
}
