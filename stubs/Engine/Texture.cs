// Stand-in for the engine: textures (Texture, Texture2D with real PNG decode/encode through ImageConversion), Sprite.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum SpriteMeshType { FullRect = 0 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class RenderTexture : Texture { }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;
        private bool m_MipChain;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(1, width); m_Height = Math.Max(1, height);
            format = textureFormat; m_MipChain = mipChain;
            m_Pixels = new Color[m_Width * m_Height];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
        }

        internal override Object CloneAsset()
        {
            Texture2D t = new Texture2D(m_Width, m_Height, format, m_MipChain);
            t.m_Pixels = (Color[])m_Pixels.Clone();
            t.filterMode = filterMode; t.wrapMode = wrapMode;
            return t;
        }

        /// <summary>
        /// Each read builds a new 4x4 white texture, whereas Unity returns one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { Texture2D t = new Texture2D(4, 4); t.SetPixels(Fill(16, Color.white)); return t; } }
        private static Color[] Fill(int n, Color c) { Color[] a = new Color[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }
        /// <summary>
        /// Unity throws when a texture is not readable, but this stub never checks isReadable, so
        /// SetPixels, GetPixels32 and SetPixels32 still work after Apply(..., true).
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data provided");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }
        public Color32[] GetPixels32()
        {
            Color32[] r = new Color32[m_Pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i];
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }
        /// <summary>
        /// In this stub only the readable flag changes, and updateMipmaps does nothing. In Unity,
        /// Apply copies the pixel changes to the GPU and can rebuild mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        internal void SetDecoded(int w, int h, Color32[] px, bool alpha)
        {
            m_Width = w; m_Height = h;
            m_Pixels = new Color[w * h];
            for (int i = 0; i < px.Length; i++) m_Pixels[i] = px[i];
            format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y), pixelsPerUnit = pixelsPerUnit, m_Name = texture.name };
        }
        /// <summary>
        /// This stub ignores extrude and meshType, which Unity uses to build the sprite's mesh.
        /// Beyond the shorter overload, it keeps only border.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit);
            if (s != null) s.border = border;
            return s;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            try
            {
                // This stub decodes only PNG that is not interlaced, while Unity's LoadImage also
                // reads JPG. Other data returns false here, and the texture keeps its old size and
                // pixels.
                if (!Png.Decode(data, out int w, out int h, out Color32[] px, out bool alpha)) return false;
                tex.SetDecoded(w, h, px, alpha);
                if (markNonReadable) tex.Apply(false, true);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Minimal PNG codec (non-interlaced, all color types, bit depths 1-16).</summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels, out bool hasAlpha)
        {
            width = height = 0; pixels = null; hasAlpha = false;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int pos = 8, bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            MemoryStream idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (len < 0 || start + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = (data[start] << 24) | (data[start + 1] << 16) | (data[start + 2] << 8) | data[start + 3];
                        height = (data[start + 4] << 24) | (data[start + 5] << 16) | (data[start + 6] << 8) | data[start + 7];
                        bitDepth = data[start + 8]; colorType = data[start + 9]; interlace = data[start + 12];
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, start, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(data, start, trns, 0, len); break;
                    case "IDAT": idat.Write(data, start, len); break;
                }
                pos = start + len + 4;
                if (type == "IEND") break;
            }
            if (width <= 0 || height <= 0 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            int bitsPerPixel = channels * bitDepth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            int stride = (width * bitsPerPixel + 7) / 8;
            byte[] raw;
            idat.Position = 0;
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            using (MemoryStream outp = new MemoryStream()) { z.CopyTo(outp); raw = outp.ToArray(); }
            if (raw.Length < (stride + 1) * height) return false;
            byte[] prev = new byte[stride], cur = new byte[stride];
            pixels = new Color32[width * height];
            hasAlpha = colorType == 4 || colorType == 6 || trns != null;
            int maxVal = (1 << bitDepth) - 1;
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (stride + 1);
                int filter = raw[rowStart];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[rowStart + 1 + i];
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    cur[i] = (byte)x;
                }
                int outRow = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int Sample(int ch)
                    {
                        int bitIndex = (x * channels + ch) * bitDepth;
                        if (bitDepth == 8) return cur[bitIndex >> 3];
                        if (bitDepth == 16) return (cur[bitIndex >> 3] << 8) | cur[(bitIndex >> 3) + 1];
                        int byteVal = cur[bitIndex >> 3];
                        int shift = 8 - bitDepth - (bitIndex & 7);
                        return (byteVal >> shift) & maxVal;
                    }
                    byte To8(int v) => bitDepth == 16 ? (byte)(v >> 8) : bitDepth == 8 ? (byte)v : (byte)(v * 255 / maxVal);
                    Color32 col;
                    switch (colorType)
                    {
                        case 0:
                            {
                                int g = Sample(0); byte gb = To8(g);
                                byte al = 255;
                                if (trns != null && trns.Length >= 2 && g == ((trns[0] << 8) | trns[1])) al = 0;
                                col = new Color32(gb, gb, gb, al);
                                break;
                            }
                        case 2:
                            {
                                int r = Sample(0), g = Sample(1), bl = Sample(2);
                                byte al = 255;
                                if (trns != null && trns.Length >= 6 && r == ((trns[0] << 8) | trns[1]) && g == ((trns[2] << 8) | trns[3]) && bl == ((trns[4] << 8) | trns[5])) al = 0;
                                col = new Color32(To8(r), To8(g), To8(bl), al);
                                break;
                            }
                        case 3:
                            {
                                int idx = Sample(0);
                                if (palette == null || idx * 3 + 2 >= palette.Length) col = new Color32(0, 0, 0, 255);
                                else col = new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], trns != null && idx < trns.Length ? trns[idx] : (byte)255);
                                break;
                            }
                        case 4: { byte g = To8(Sample(0)); col = new Color32(g, g, g, To8(Sample(1))); break; }
                        default: col = new Color32(To8(Sample(0)), To8(Sample(1)), To8(Sample(2)), To8(Sample(3))); break;
                    }
                    pixels[outRow + x] = col;
                }
                byte[] t = prev; prev = cur; cur = t;
            }
            return true;
        }
    }
}
