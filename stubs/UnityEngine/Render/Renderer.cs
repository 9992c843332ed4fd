// Stand-in for the engine (UnityEngine): Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer,
// LineRenderer, TrailRenderer). They hold what is set on them; `material` gives the renderer its own
// copy of a shared material as the engine does. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers keep every material in one array that sharedMaterial and material both index.
    /// Reading material or materials swaps each shared entry for a copy tagged with this renderer's
    /// instance ID, so later reads return that same copy. Property blocks are stored as copies.
    /// Bounds come from each kind's local box, turned into world space through the transform.
    /// </summary>
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        MaterialPropertyBlock[] m_MaterialBlocks = new MaterialPropertyBlock[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // Reading `material` swaps a shared material for this renderer's own copy (once).
        public Material material
        {
            get { return Instance(0); }
            set
            {
                sharedMaterial = value;
                if (value != null) value.m_OwnerRenderer = GetInstanceID();
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Instance(i);
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (var m in m_Materials) if (m != null) m.m_OwnerRenderer = GetInstanceID();
            }
        }

        Material Instance(int i)
        {
            if (i >= m_Materials.Length || m_Materials[i] == null) return null;
            var shared = m_Materials[i];
            if (shared.m_OwnerRenderer != GetInstanceID())
            {
                m_Materials[i] = new Material(shared) { name = shared.name.EndsWith(" (Instance)") ? shared.name : shared.name + " (Instance)" };
                m_Materials[i].m_OwnerRenderer = GetInstanceID();
            }
            return m_Materials[i];
        }

        public bool HasPropertyBlock()
        {
            if (m_Block != null) return true;
            foreach (var b in m_MaterialBlocks) if (b != null) return true;
            return false;
        }

        // The renderer keeps its own copy of the block; a later change to the caller's block needs another Set.
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = properties != null ? properties.Copy() : null; }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_Values = m_Block != null ? new List<ShaderValue>(m_Block.m_Values) : new List<ShaderValue>();
        }

        // A block for one material slot only.
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex >= m_MaterialBlocks.Length) Array.Resize(ref m_MaterialBlocks, materialIndex + 1);
            m_MaterialBlocks[materialIndex] = properties != null ? properties.Copy() : null;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            var b = materialIndex < m_MaterialBlocks.Length ? m_MaterialBlocks[materialIndex] : null;
            dest.m_Values = b != null ? new List<ShaderValue>(b.m_Values) : new List<ShaderValue>();
        }

        // World-space box around what this renderer shows.
        public Bounds bounds { get { return WorldBounds(); } }

        internal virtual Bounds WorldBounds()
        {
            Bounds local;
            if (!LocalBounds(out local)) return new Bounds(transform.position, Vector3.zero);
            return ToWorld(local, transform);
        }

        internal virtual bool LocalBounds(out Bounds b)
        {
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) { b = filter.sharedMesh.bounds; return true; }
            b = default(Bounds);
            return false;
        }

        internal static Bounds ToWorld(Bounds local, Transform t)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                result.Encapsulate(t.TransformPoint(corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override bool LocalBounds(out Bounds b)
        {
            if (sharedMesh != null) { b = sharedMesh.bounds; return true; }
            b = default(Bounds);
            return false;
        }

        // The skin is not deformed here, so the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            if (sharedMesh != null) sharedMesh.CopyInto(mesh);
            else mesh.Clear();
        }

        /// <summary>
        /// useScale is ignored here, so both overloads bake the same mesh. In Unity the flag
        /// chooses whether the renderer's Transform scale is applied to the baked vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { BakeMesh(mesh); }
    }

    // Width and colour along a line or trail, shared by LineRenderer and TrailRenderer. A struct, and
    // the curve and gradient are replaced rather than changed, so Object.Instantiate's copy stands alone.
    internal struct Stroke
    {
        public AnimationCurve widthCurve;
        public float widthMultiplier;
        public Gradient colorGradient;

        public static Stroke Default()
        {
            return new Stroke { widthCurve = new AnimationCurve(new Keyframe(0f, 1f)), widthMultiplier = 1f, colorGradient = Make(Color.white, Color.white) };
        }

        public float GetWidth(bool end)
        {
            var keys = widthCurve.keys;
            if (keys.Length == 0) return 0f;
            return end ? keys[keys.Length - 1].value : keys[0].value;
        }

        // Setting one end's width sets that end's key of the width curve.
        public void SetWidth(bool end, float value)
        {
            var keys = widthCurve.keys;
            if (keys.Length < 2)
            {
                float other = keys.Length == 1 ? keys[0].value : value;
                keys = new[] { new Keyframe(0f, end ? other : value), new Keyframe(1f, end ? value : other) };
            }
            else
            {
                int i = end ? keys.Length - 1 : 0;
                keys[i].value = value;
            }
            widthCurve = new AnimationCurve(keys);
        }

        public Color GetColor(bool end) { return colorGradient.Evaluate(end ? 1f : 0f); }

        public void SetColor(bool end, Color value)
        {
            Color start = end ? GetColor(false) : value, finish = end ? value : GetColor(true);
            colorGradient = Make(start, finish);
        }

        public static Gradient Copy(Gradient g)
        {
            var copy = new Gradient { mode = g.mode };
            copy.SetKeys(g.colorKeys, g.alphaKeys);
            return copy;
        }

        static Gradient Make(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                      new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Stroke m_Stroke = Stroke.Default();
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        public float startWidth { get { return m_Stroke.GetWidth(false); } set { m_Stroke.SetWidth(false, value); } }
        public float endWidth { get { return m_Stroke.GetWidth(true); } set { m_Stroke.SetWidth(true, value); } }
        public float widthMultiplier { get { return m_Stroke.widthMultiplier; } set { m_Stroke.widthMultiplier = value; } }
        public AnimationCurve widthCurve { get { return new AnimationCurve(m_Stroke.widthCurve.keys); } set { if (value != null) m_Stroke.widthCurve = new AnimationCurve(value.keys); } }
        public Color startColor { get { return m_Stroke.GetColor(false); } set { m_Stroke.SetColor(false, value); } }
        public Color endColor { get { return m_Stroke.GetColor(true); } set { m_Stroke.SetColor(true, value); } }
        public Gradient colorGradient { get { return Stroke.Copy(m_Stroke.colorGradient); } set { if (value != null) m_Stroke.colorGradient = Stroke.Copy(value); } }

        public int positionCount
        {
            get { return m_Positions.Length; }
            set
            {
                var next = new Vector3[Math.Max(0, value)];
                Array.Copy(m_Positions, next, Math.Min(next.Length, m_Positions.Length));
                m_Positions = next;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
                throw new IndexOutOfRangeException("LineRenderer.SetPosition index " + index + " out of bounds (positionCount " + m_Positions.Length + ")");
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length)
                throw new IndexOutOfRangeException("LineRenderer.GetPosition index " + index + " out of bounds (positionCount " + m_Positions.Length + ")");
            return m_Positions[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }

        internal override bool LocalBounds(out Bounds b)
        {
            b = default(Bounds);
            if (m_Positions.Length == 0) return false;
            b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(p);
            return true;
        }

        internal override Bounds WorldBounds()
        {
            Bounds local;
            if (!LocalBounds(out local)) return new Bounds(transform.position, Vector3.zero);
            return useWorldSpace ? local : ToWorld(local, transform);
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        Stroke m_Stroke = Stroke.Default();

        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        public float startWidth { get { return m_Stroke.GetWidth(false); } set { m_Stroke.SetWidth(false, value); } }
        public float endWidth { get { return m_Stroke.GetWidth(true); } set { m_Stroke.SetWidth(true, value); } }
        public float widthMultiplier { get { return m_Stroke.widthMultiplier; } set { m_Stroke.widthMultiplier = value; } }
        public AnimationCurve widthCurve { get { return new AnimationCurve(m_Stroke.widthCurve.keys); } set { if (value != null) m_Stroke.widthCurve = new AnimationCurve(value.keys); } }
        public Color startColor { get { return m_Stroke.GetColor(false); } set { m_Stroke.SetColor(false, value); } }
        public Color endColor { get { return m_Stroke.GetColor(true); } set { m_Stroke.SetColor(true, value); } }
        public Gradient colorGradient { get { return Stroke.Copy(m_Stroke.colorGradient); } set { if (value != null) m_Stroke.colorGradient = Stroke.Copy(value); } }

        // A trail's points come from its movement over time, which is not simulated; there are none to clear.
        public void Clear() { }
    }
}
