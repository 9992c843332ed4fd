// Stand-in for the engine (UnityEngine): Shader, Material and MaterialPropertyBlock. Shaders know the
// properties they declare; materials and property blocks hold the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The built-in shaders a caller can find by name, with the properties each declares.
        static readonly Dictionary<string, string[]> s_Known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap",
                                  "_BumpScale", "_BumpMap", "_Parallax", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor",
                                  "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" } },
            { "Standard (Specular setup)", new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_SpecColor", "_EmissionColor",
                                  "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" } },
            { "Diffuse", new[] { "_Color", "_MainTex" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" } },
            { "UI/Default", new[] { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_ColorMask" } },
            { "GUI/Text Shader", new[] { "_MainTex", "_Color" } },
            { "Hidden/Internal-Colored", new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias" } },
            { "Particles/Standard Unlit", new[] { "_MainTex", "_Color", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" } },
            { "Particles/Additive", new[] { "_TintColor", "_MainTex", "_InvFade" } },
            { "Particles/Alpha Blended", new[] { "_TintColor", "_MainTex", "_InvFade" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_TintColor", "_MainTex", "_InvFade" } },
            { "Legacy Shaders/Particles/Alpha Blended", new[] { "_TintColor", "_MainTex", "_InvFade" } },
            { "Legacy Shaders/Particles/Alpha Blended Premultiply", new[] { "_MainTex", "_InvFade" } },
            { "Mobile/Particles/Additive", new[] { "_MainTex" } },
            { "Mobile/Particles/Alpha Blended", new[] { "_MainTex" } },
        };
        static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_IdNames = new List<string>();
        static readonly Dictionary<int, float> s_GlobalFloats = new Dictionary<int, float>();

        readonly HashSet<int> m_Properties = new HashSet<int>();

        Shader(string name, string[] properties)
        {
            m_Name = name;
            foreach (var p in properties) m_Properties.Add(PropertyToID(p));
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            Shader s;
            if (s_Loaded.TryGetValue(name, out s)) return s;
            string[] props;
            // A name outside the table gives null here, whereas Unity finds any shader that is
            // included in the build or already loaded.
            if (!s_Known.TryGetValue(name, out props)) return null;
            s = new Shader(name, props);
            s_Loaded[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (s_Ids.TryGetValue(name, out id)) return id;
            id = s_IdNames.Count + 1;
            s_Ids[name] = id;
            s_IdNames.Add(name);
            return id;
        }

        public static void SetGlobalFloat(string name, float value) { s_GlobalFloats[PropertyToID(name)] = value; }
        public static void SetGlobalFloat(int nameID, float value) { s_GlobalFloats[nameID] = value; }

        internal bool Declares(int id) { return m_Properties.Contains(id); }

        // Blended shaders draw in the transparent queue, the rest with the opaque geometry.
        internal int DefaultQueue
        {
            get
            {
                // The queue is guessed from the start of the shader's name, whereas Unity reads it
                // from the Queue tag that the shader declares. A shader named "Unlit/Transparent"
                // gets 3000 here, and "Standard" gets 2000.
                foreach (var prefix in new[] { "Sprites/", "Particles/", "Legacy Shaders/Particles/", "Mobile/Particles/", "UI/", "GUI/", "Unlit/Transparent" })
                    if (m_Name.StartsWith(prefix)) return 3000;
                return 2000;
            }
        }
    }

    // One property value of a material or property block. Values sit in lists of these (not
    // dictionaries) so that Object.Instantiate's field copy gives the copy its own values.
    internal struct ShaderValue
    {
        public int id;
        public Color color;
        public float number;
        public Vector4 vector;
        public Texture texture;
        public Vector2 scale, offset;
        public bool hasColor, hasNumber, hasVector, hasTexture, hasScale, hasOffset;

        internal static int Find(List<ShaderValue> list, int id)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].id == id) return i;
            return -1;
        }

        internal static ShaderValue Get(List<ShaderValue> list, int id)
        {
            int i = Find(list, id);
            return i >= 0 ? list[i] : new ShaderValue { id = id };
        }

        internal static void Put(List<ShaderValue> list, ShaderValue v)
        {
            int i = Find(list, v.id);
            if (i >= 0) list[i] = v; else list.Add(v);
        }

        internal static void SetColor(List<ShaderValue> list, int id, Color value) { var v = Get(list, id); v.color = value; v.hasColor = true; Put(list, v); }
        internal static void SetNumber(List<ShaderValue> list, int id, float value) { var v = Get(list, id); v.number = value; v.hasNumber = true; Put(list, v); }
        internal static void SetVector(List<ShaderValue> list, int id, Vector4 value) { var v = Get(list, id); v.vector = value; v.hasVector = true; Put(list, v); }
        internal static void SetTexture(List<ShaderValue> list, int id, Texture value) { var v = Get(list, id); v.texture = value; v.hasTexture = true; Put(list, v); }
    }

    public class Material : Object
    {
        static readonly int s_Color = Shader.PropertyToID("_Color");
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        Shader m_Shader;
        int m_RenderQueue = -1;
        List<ShaderValue> m_Values = new List<ShaderValue>();
        List<string> m_Keywords = new List<string>();
        internal int m_OwnerRenderer;   // instance id of the renderer this is the own copy of

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException("shader");
            m_Shader = shader;
            m_Name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException("source");
            m_Name = source.m_Name;
            CopyFrom(source);
        }

        void CopyFrom(Material source)
        {
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            m_Values = new List<ShaderValue>(source.m_Values);
            m_Keywords = new List<string>(source.m_Keywords);
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { if (value != null) m_Shader = value; }
        }

        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : m_Shader.DefaultQueue; }
            set { m_RenderQueue = value; }
        }

        public Color color { get { return GetColor(s_Color); } set { SetColor(s_Color, value); } }
        public Texture mainTexture { get { return GetTexture(s_MainTex); } set { SetTexture(s_MainTex, value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale(s_MainTex); } set { SetTextureScale(s_MainTex, value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset(s_MainTex); } set { SetTextureOffset(s_MainTex, value); } }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public bool HasProperty(int nameID)
        {
            // This is also true for any property that has had a value set on this material, even
            // if the shader does not declare it, whereas Unity only asks the material's shader.
            return (m_Shader != null && m_Shader.Declares(nameID)) || ShaderValue.Find(m_Values, nameID) >= 0;
        }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { ShaderValue.SetColor(m_Values, nameID, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public Color GetColor(int nameID)
        {
            var v = ShaderValue.Get(m_Values, nameID);
            if (v.hasColor) return v.color;
            if (v.hasVector) return new Color(v.vector.x, v.vector.y, v.vector.z, v.vector.w);
            // An unset colour that the shader declares reads as white here, whereas Unity gives
            // the default that the shader sets for it. In the Standard shader, that default is
            // black for _EmissionColor.
            return nameID == s_Color || (m_Shader != null && m_Shader.Declares(nameID)) ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { ShaderValue.SetNumber(m_Values, nameID, value); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        /// <summary>
        /// An unset float reads as 0 here, whereas Unity gives the shader's default. For example,
        /// _Glossiness reads 0 here but 0.5 on the Standard shader.
        /// </summary>
        public float GetFloat(int nameID) { return ShaderValue.Get(m_Values, nameID).number; }

        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { ShaderValue.SetVector(m_Values, nameID, value); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }

        public Vector4 GetVector(int nameID)
        {
            var v = ShaderValue.Get(m_Values, nameID);
            if (v.hasVector) return v.vector;
            if (v.hasColor) return new Vector4(v.color.r, v.color.g, v.color.b, v.color.a);
            return Vector4.zero;
        }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { ShaderValue.SetTexture(m_Values, nameID, value); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return ShaderValue.Get(m_Values, nameID).texture; }

        void SetTextureScale(int nameID, Vector2 value) { var v = ShaderValue.Get(m_Values, nameID); v.scale = value; v.hasScale = true; ShaderValue.Put(m_Values, v); }
        Vector2 GetTextureScale(int nameID) { var v = ShaderValue.Get(m_Values, nameID); return v.hasScale ? v.scale : Vector2.one; }

        void SetTextureOffset(int nameID, Vector2 value) { var v = ShaderValue.Get(m_Values, nameID); v.offset = value; v.hasOffset = true; ShaderValue.Put(m_Values, v); }
        Vector2 GetTextureOffset(int nameID) { return ShaderValue.Get(m_Values, nameID).offset; }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal List<ShaderValue> m_Values = new List<ShaderValue>();

        public void Clear() { m_Values.Clear(); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { ShaderValue.SetColor(m_Values, nameID, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return ShaderValue.Get(m_Values, nameID).color; }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { ShaderValue.SetNumber(m_Values, nameID, value); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return ShaderValue.Get(m_Values, nameID).number; }

        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { ShaderValue.SetVector(m_Values, nameID, value); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return ShaderValue.Get(m_Values, nameID).vector; }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { ShaderValue.SetTexture(m_Values, nameID, value); }

        internal MaterialPropertyBlock Copy() { return new MaterialPropertyBlock { m_Values = new List<ShaderValue>(m_Values) }; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
