// Stand-in for the engine (UnityEngine): ImageConversion.LoadImage, which reads a PNG file's pixels into
// a texture (8-bit, non-interlaced PNGs; anything else is refused as unreadable).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        /// <summary>
        /// The markNonReadable flag is ignored, so the texture stays readable, whereas Unity drops
        /// its CPU copy of the pixels when the flag is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            int width, height;
            Color32[] pixels;
            // Only PNG data is decoded, whereas Unity's LoadImage also reads JPG data.
            if (!DecodePng(data, out width, out height, out pixels)) return false;
            tex.Resize(width, height);
            tex.SetPixels32(pixels);
            return true;
        }

        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int BigEndian(byte[] b, int at) { return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]; }

        // Rows come top first in the file; the texture's row 0 is the bottom, so they are flipped.
        static bool DecodePng(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;

            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = BigEndian(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > data.Length) return false;
                if (type == "IHDR")
                {
                    width = BigEndian(data, body);
                    height = BigEndian(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE") { palette = new byte[length]; Array.Copy(data, body, palette, 0, length); }
                else if (type == "tRNS") { paletteAlpha = new byte[length]; Array.Copy(data, body, paletteAlpha, 0, length); }
                else if (type == "IDAT") idat.Write(data, body, length);
                else if (type == "IEND") break;
                pos = body + length + 4;
            }
            if (width <= 0 || height <= 0 || depth != 8 || interlace != 0) return false;
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; if (palette == null) return false; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }

            int stride = width * channels;
            var raw = new byte[height * (stride + 1)];
            try
            {
                var z = idat.ToArray();
                using (var inflate = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = inflate.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
            }
            catch (InvalidDataException) { return false; }

            var prev = new byte[stride];
            var line = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int at = y * (stride + 1);
                byte filter = raw[at];
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= channels ? line[x - channels] : 0, b = prev[x], c = x >= channels ? prev[x - channels] : 0;
                    int v = raw[at + 1 + x];
                    switch (filter)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) >> 1; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            v += pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
                            break;
                    }
                    line[x] = (byte)v;
                }
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    Color32 px;
                    switch (colorType)
                    {
                        case 0: px = new Color32(line[i], line[i], line[i], 255); break;
                        case 2: px = new Color32(line[i], line[i + 1], line[i + 2], 255); break;
                        case 3:
                            int k = line[i];
                            byte alpha = paletteAlpha != null && k < paletteAlpha.Length ? paletteAlpha[k] : (byte)255;
                            px = 3 * k + 2 < palette.Length ? new Color32(palette[3 * k], palette[3 * k + 1], palette[3 * k + 2], alpha) : new Color32(0, 0, 0, alpha);
                            break;
                        case 4: px = new Color32(line[i], line[i], line[i], line[i + 1]); break;
                        default: px = new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]); break;
                    }
                    pixels[row + x] = px;
                }
                var swap = prev; prev = line; line = swap;
            }
            return true;
        }
    }
}
