// Stand-in for the engine (UnityEngine): Texture, Texture2D, RenderTexture and Sprite. Textures keep
// their pixels in memory so what a caller writes can be read back; nothing is uploaded to a GPU.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Every texture keeps a width × height array of colours, row by row from y = 0. Wrap maps
    /// out-of-range coordinates back into that array for SetPixel and ReadTexel. ReadPixels copies
    /// from RenderTexture.active into a Texture2D.
    /// </summary>
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[] m_Pixels;

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }
        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int w, int h)
        {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = new Color[m_Width * m_Height];
        }

        // Maps a texel coordinate into the texture as the wrap mode says.
        internal int Wrap(int v, int size)
        {
            if (size <= 0) return 0;
            if (wrapMode == TextureWrapMode.Clamp) return v < 0 ? 0 : (v >= size ? size - 1 : v);
            int m = v % size;
            return m < 0 ? m + size : m;
        }

        internal Color ReadTexel(int x, int y)
        {
            if (m_Pixels == null || m_Pixels.Length == 0) return new Color(0f, 0f, 0f, 0f);
            return m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_White;

        public TextureFormat format { get; private set; }
        public bool isReadable { get { return true; } }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            format = textureFormat;
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null) s_White = Filled("white", Color.white);
                return s_White;
            }
        }

        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (m_Pixels.Length == 0) return;
            m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        // Pixels are never uploaded anywhere, so there is nothing to apply.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Both flags are ignored, so isReadable stays true. In Unity, passing makeNoLongerReadable
        /// as true drops the CPU copy and makes isReadable false.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Resize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        // Copies the given rectangle of the active render target (RenderTexture.active) into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height, sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // With no active render texture this stub writes black. Unity instead reads
                    // from the screen when RenderTexture.active is null.
                    Color c = rt != null ? rt.ReadTexel(sx + x, sy + y) : Color.black;
                    int dx = destX + x, dy = destY + y;
                    if (dx >= 0 && dy >= 0 && dx < m_Width && dy < m_Height) m_Pixels[dy * m_Width + dx] = c;
                }
        }
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        // The render target that Texture2D.ReadPixels reads from.
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Every call makes a new texture here. Unity pools temporary textures and may hand
            // back one that was released earlier.
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) DestroyImmediate(temp);
        }

        // What a camera that renders into this texture leaves behind: its clear colour.
        internal void Fill(Color c)
        {
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = c;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is given as a fraction of the rect; the sprite keeps it in pixels, like the engine.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name
            };
        }
    }
}
