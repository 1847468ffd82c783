// Stand-in for the engine's Texture, Texture2D, Sprite and ImageConversion: pixels held in memory (PNG decoding for LoadImage).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored here, so the texture keeps a single level of pixels,
        /// unlike Unity, which builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width; m_height = height; format = textureFormat;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; private set; }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }
        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, which uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal void SetDecoded(int w, int h, Color32[] px) { m_width = w; m_height = h; m_pixels = px; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only 8-bit, non-interlaced PNG loads here, and format is left as it was, while Unity's
        /// LoadImage also reads JPG and other PNG depths and sets the format from the image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            try
            {
                if (!Png.Decode(data, out int w, out int h, out Color32[] px)) return false;
                tex.SetDecoded(w, h, px);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    // Minimal PNG reader: 8-bit, non-interlaced, grey / RGB / palette / grey+alpha / RGBA.
    internal static class Png
    {
        static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int BE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        public static bool Decode(byte[] data, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Sig[i]) return false;
            int depth = 0, ctype = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = BE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int d = p + 8;
                if (type == "IHDR") { w = BE(data, d); h = BE(data, d + 4); depth = data[d + 8]; ctype = data[d + 9]; interlace = data[d + 12]; }
                else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, d, palette, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, d, trns, 0, len); }
                else if (type == "IDAT") idat.Write(data, d, len);
                else if (type == "IEND") break;
                p = d + len + 4;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
            int channels = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : ctype == 6 ? 4 : 0;
            if (channels == 0) return false;
            idat.Position = 0;
            byte[] raw;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }
            int stride = w * channels;
            var cur = new byte[stride]; var prev = new byte[stride];
            px = new Color32[w * h];
            int rp = 0;
            for (int y = 0; y < h; y++)
            {
                int filter = raw[rp++];
                Array.Copy(raw, rp, cur, 0, stride); rp += stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int v = cur[i];
                    switch (filter)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) >> 1; break;
                        case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                    }
                    cur[i] = (byte)v;
                }
                // PNG rows run top to bottom; the engine's rows run bottom to top.
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    Color32 col;
                    switch (ctype)
                    {
                        case 0: col = new Color32(cur[o], cur[o], cur[o], 255); break;
                        case 2: col = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                        case 3: { int k = cur[o]; col = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); break; }
                        case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                        default: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                    }
                    px[row + x] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        // pivot is given normalised; the engine keeps it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
        }
    }
}
