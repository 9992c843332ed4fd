// Stand-in for the engine (UnityEngine): the built-in primitive meshes and default material that GameObject.CreatePrimitive uses.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        internal static Material DefaultMaterial
        {
            get
            {
                if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                return s_DefaultMaterial;
            }
        }

        /// <summary>
        /// Sizes follow Unity's primitives: a unit cube, a sphere of diameter 1, a capsule and a
        /// cylinder 2 tall and 1 wide, a 10-unit plane and a unit quad. The sphere, capsule and
        /// cylinder are built here as rings of revolution, though, so their vertex counts, seams
        /// and UVs need not match Unity's built-in meshes.
        /// </summary>
        internal static Mesh MeshFor(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out var cached) && cached != null) return cached;
            Mesh mesh;
            switch (type)
            {
                case PrimitiveType.Cube: mesh = Cube(); break;
                case PrimitiveType.Sphere: mesh = Revolve(24, 16, v => 0.5f * Mathf.Sin(v * Mathf.PI), v => -0.5f * Mathf.Cos(v * Mathf.PI)); break;
                case PrimitiveType.Capsule: mesh = Revolve(24, 16, CapsuleRadius, CapsuleHeight); break;
                case PrimitiveType.Cylinder: mesh = Revolve(24, 3, v => v <= 0f || v >= 1f ? 0f : 0.5f, v => v < 0.5f ? -1f : 1f); break;
                case PrimitiveType.Plane: mesh = Grid(10, 10f, false); break;
                default: mesh = Grid(1, 1f, true); break;
            }
            mesh.name = type.ToString();
            mesh.RecalculateBounds();
            s_Meshes[type] = mesh;
            return mesh;
        }

        // capsule outline: lower hemisphere for v in [0, 0.5), upper for [0.5, 1]; radius 0.5, total height 2
        static float CapsuleRadius(float v)
        {
            float a = v < 0.5f ? v * 2f : (v - 0.5f) * 2f;
            return 0.5f * Mathf.Sin((v < 0.5f ? a : 1f + a) * Mathf.PI * 0.5f);
        }

        static float CapsuleHeight(float v)
        {
            float a = v < 0.5f ? v * 2f : (v - 0.5f) * 2f;
            return v < 0.5f ? -0.5f - 0.5f * Mathf.Cos(a * Mathf.PI * 0.5f) : 0.5f + 0.5f * Mathf.Sin(a * Mathf.PI * 0.5f);
        }

        // A surface of revolution around Y: ring v (0..1) has the given radius and height.
        static Mesh Revolve(int segments, int rings, System.Func<float, float> radius, System.Func<float, float> height)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int r = 0; r <= rings; r++)
            {
                float v = (float)r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float u = (float)s / segments;
                    float ang = u * Mathf.PI * 2f;
                    float rad = radius(v);
                    verts.Add(new Vector3(Mathf.Cos(ang) * rad, height(v), Mathf.Sin(ang) * rad));
                    uvs.Add(new Vector2(u, v));
                }
            }
            var tris = new List<int>();
            int row = segments + 1;
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * row + s, b = a + 1, c = a + row, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            var mesh = new Mesh { vertices = verts.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }

        // A square grid of the given cells and side: on the XZ plane facing up, or (quad) on the XY plane facing -Z.
        static Mesh Grid(int cells, float side, bool quad)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            for (int y = 0; y <= cells; y++)
                for (int x = 0; x <= cells; x++)
                {
                    float fx = (float)x / cells - 0.5f, fy = (float)y / cells - 0.5f;
                    verts.Add(quad ? new Vector3(fx * side, fy * side, 0f) : new Vector3(-fx * side, 0f, -fy * side));
                    uvs.Add(new Vector2((float)x / cells, (float)y / cells));
                    normals.Add(quad ? Vector3.back : Vector3.up);
                }
            var tris = new List<int>();
            int row = cells + 1;
            for (int y = 0; y < cells; y++)
                for (int x = 0; x < cells; x++)
                {
                    int a = y * row + x, b = a + 1, c = a + row, d = c + 1;
                    if (quad) { tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d); }
                    else { tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c); }
                }
            return new Mesh { vertices = verts.ToArray(), uv = uvs.ToArray(), normals = normals.ToArray(), triangles = tris.ToArray() };
        }

        static Mesh Cube()
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var n in dirs)
            {
                Vector3 side = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 other = Vector3.Cross(n, side);
                int start = verts.Count;
                verts.Add((n - side - other) * 0.5f);
                verts.Add((n + side - other) * 0.5f);
                verts.Add((n + side + other) * 0.5f);
                verts.Add((n - side + other) * 0.5f);
                for (int i = 0; i < 4; i++) normals.Add(n);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
            }
            return new Mesh { vertices = verts.ToArray(), normals = normals.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
        }
    }
}
