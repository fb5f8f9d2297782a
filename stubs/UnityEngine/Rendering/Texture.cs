// Stand-in for the Unity engine: Texture, Texture2D, RenderTexture and Cubemap. Texture2D keeps a
// real RGBA pixel buffer (bottom row first, as the engine orders it) so that pixels can be set,
// read back, resampled and encoded; block-compressed data (DXT1/DXT5) is kept raw as loaded.
// Render textures hold no pixels: nothing is drawn.

using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int texWidth;
        internal int texHeight;

        public virtual int width => texWidth;
        public virtual int height => texHeight;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;

        /// <summary>How many levels a full mip chain has for the given size.</summary>
        internal static int FullMipCount(int w, int h)
        {
            int n = 1;
            int s = Math.Max(w, h);
            while (s > 1)
            {
                s >>= 1;
                n++;
            }
            return n;
        }
    }

    public class Texture2D : Texture
    {
        TextureFormat fmt;
        int mips;
        // Uncompressed formats live here, one Color32 per pixel.
        Color32[] pixels;
        // Compressed formats keep the bytes they were loaded with.
        byte[] raw;

        static Texture2D white;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width < 0 || height < 0)
                throw new ArgumentException("Texture dimensions must not be negative");
            fmt = textureFormat;
            Allocate(width, height, mipCount);
        }

        void Allocate(int w, int h, int mipCount)
        {
            texWidth = w;
            texHeight = h;
            mips = mipCount < 0 ? FullMipCount(w, h) : Math.Max(1, mipCount);
            raw = null;
            // A new texture starts blank; the engine leaves its contents undefined.
            pixels = IsCompressed(fmt) ? null : new Color32[w * h];
        }

        public TextureFormat format => fmt;
        public override int mipmapCount => mips;
        public bool isReadable { get; private set; } = true;

        /// <summary>A small all-white texture shared by everyone.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var px = white.pixels;
                    for (int i = 0; i < px.Length; i++)
                        px[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        static bool IsCompressed(TextureFormat f) => f == TextureFormat.DXT1 || f == TextureFormat.DXT5;

        static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return 1;
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA4444:
                case TextureFormat.RGB565: return 2;
                case TextureFormat.RGB24: return 3;
                default: return 4;
            }
        }

        /// <summary>Bytes a full chain of <c>mips</c> levels takes in the current format.</summary>
        int RawSize()
        {
            int total = 0;
            int w = texWidth, h = texHeight;
            for (int i = 0; i < mips; i++)
            {
                if (IsCompressed(fmt))
                    total += Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * (fmt == TextureFormat.DXT1 ? 8 : 16);
                else
                    total += w * h * BytesPerPixel(fmt);
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            return total;
        }

        /// <summary>Takes the texture's data as laid out in its format, base level first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            int need = RawSize();
            if (data.Length < need)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            if (IsCompressed(fmt))
            {
                raw = (byte[])data.Clone();
                pixels = null;
                return;
            }
            // Only the base level is decoded for uncompressed formats, so any mip levels that
            // follow it in data are dropped, where Unity keeps the whole chain; compressed data
            // above keeps every byte given.
            pixels = new Color32[texWidth * texHeight];
            int bpp = BytesPerPixel(fmt);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = ReadPixel(data, i * bpp);
        }

        Color32 ReadPixel(byte[] d, int o)
        {
            switch (fmt)
            {
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, d[o]);
                case TextureFormat.RGB24: return new Color32(d[o], d[o + 1], d[o + 2], 255);
                case TextureFormat.ARGB32: return new Color32(d[o + 1], d[o + 2], d[o + 3], d[o]);
                case TextureFormat.BGRA32: return new Color32(d[o + 2], d[o + 1], d[o], d[o + 3]);
                case TextureFormat.RGB565:
                {
                    int v = d[o] | (d[o + 1] << 8);
                    return new Color32((byte)(((v >> 11) & 31) * 255 / 31), (byte)(((v >> 5) & 63) * 255 / 63), (byte)((v & 31) * 255 / 31), 255);
                }
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA4444:
                {
                    int v = d[o] | (d[o + 1] << 8);
                    byte n0 = (byte)(((v >> 12) & 15) * 17), n1 = (byte)(((v >> 8) & 15) * 17);
                    byte n2 = (byte)(((v >> 4) & 15) * 17), n3 = (byte)((v & 15) * 17);
                    return fmt == TextureFormat.ARGB4444 ? new Color32(n1, n2, n3, n0) : new Color32(n0, n1, n2, n3);
                }
                default: return new Color32(d[o], d[o + 1], d[o + 2], d[o + 3]);
            }
        }

        /// <summary>The base level as raw bytes (compressed data exactly as loaded).</summary>
        public byte[] GetRawTextureData()
        {
            if (IsCompressed(fmt))
                return raw != null ? (byte[])raw.Clone() : new byte[RawSize()];
            // For uncompressed formats only the base level is written, width*height*bytes per
            // pixel, where Unity returns the whole mip chain: a 4x4 RGBA32 texture with mips gives
            // 64 bytes here but 84 in Unity (64 + 16 + 4).
            var px = Pixels();
            int bpp = BytesPerPixel(fmt);
            var d = new byte[px.Length * bpp];
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                int o = i * bpp;
                switch (fmt)
                {
                    case TextureFormat.Alpha8: d[o] = c.a; break;
                    case TextureFormat.RGB24: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; break;
                    case TextureFormat.ARGB32: d[o] = c.a; d[o + 1] = c.r; d[o + 2] = c.g; d[o + 3] = c.b; break;
                    case TextureFormat.BGRA32: d[o] = c.b; d[o + 1] = c.g; d[o + 2] = c.r; d[o + 3] = c.a; break;
                    case TextureFormat.RGB565:
                    {
                        int v = ((c.r * 31 / 255) << 11) | ((c.g * 63 / 255) << 5) | (c.b * 31 / 255);
                        d[o] = (byte)v; d[o + 1] = (byte)(v >> 8);
                        break;
                    }
                    case TextureFormat.ARGB4444:
                    case TextureFormat.RGBA4444:
                    {
                        int a = c.a / 17, r = c.r / 17, g = c.g / 17, b = c.b / 17;
                        int v = fmt == TextureFormat.ARGB4444 ? (a << 12) | (r << 8) | (g << 4) | b : (r << 12) | (g << 8) | (b << 4) | a;
                        d[o] = (byte)v; d[o + 1] = (byte)(v >> 8);
                        break;
                    }
                    default: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; d[o + 3] = c.a; break;
                }
            }
            return d;
        }

        /// <summary>The pixel buffer; compressed data is decoded on demand so it can be read.</summary>
        Color32[] Pixels()
        {
            if (pixels != null)
                return pixels;
            if (raw != null)
                return BlockDecoder.Decode(raw, texWidth, texHeight, fmt == TextureFormat.DXT5);
            return pixels = new Color32[texWidth * texHeight];
        }

        void RequireUncompressed()
        {
            if (IsCompressed(fmt))
                throw new InvalidOperationException("Unsupported texture format - needs to be uncompressed for SetPixels");
        }

        public Color32[] GetPixels32()
        {
            // isReadable is never checked by the readers here, so pixels can still be read after
            // Apply(..., true), where Unity throws because the CPU copy of the texture is gone.
            return (Color32[])Pixels().Clone();
        }

        public Color[] GetPixels()
        {
            var px = Pixels();
            var result = new Color[px.Length];
            for (int i = 0; i < px.Length; i++)
                result[i] = px[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            RequireUncompressed();
            if (colors == null || colors.Length != texWidth * texHeight)
                throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color32[])colors.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            RequireUncompressed();
            if (colors == null || colors.Length != texWidth * texHeight)
                throw new ArgumentException("Array size must be at least width*height");
            var px = new Color32[colors.Length];
            for (int i = 0; i < px.Length; i++)
                px[i] = colors[i];
            pixels = px;
        }

        public void SetPixel(int x, int y, Color color)
        {
            RequireUncompressed();
            var px = Pixels();
            if (px.Length == 0)
                return;
            px[Wrap(y, texHeight) * texWidth + Wrap(x, texWidth)] = color;
        }

        int Wrap(int i, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                i %= size;
                return i < 0 ? i + size : i;
            }
            return i < 0 ? 0 : i >= size ? size - 1 : i;
        }

        public Color GetPixel(int x, int y)
        {
            var px = Pixels();
            if (px.Length == 0)
                return new Color(0f, 0f, 0f, 0f);
            return px[Wrap(y, texHeight) * texWidth + Wrap(x, texWidth)];
        }

        /// <summary>Bilinear sample at normalized coordinates, texel centres at (i + 0.5) / size.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            var px = Pixels();
            if (px.Length == 0)
                return new Color(0f, 0f, 0f, 0f);
            float fx = u * texWidth - 0.5f, fy = v * texHeight - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color32 c00 = px[Wrap(y0, texHeight) * texWidth + Wrap(x0, texWidth)];
            Color32 c10 = px[Wrap(y0, texHeight) * texWidth + Wrap(x0 + 1, texWidth)];
            Color32 c01 = px[Wrap(y0 + 1, texHeight) * texWidth + Wrap(x0, texWidth)];
            Color32 c11 = px[Wrap(y0 + 1, texHeight) * texWidth + Wrap(x0 + 1, texWidth)];
            float w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;
            const float k = 1f / 255f;
            return new Color(
                (c00.r * w00 + c10.r * w10 + c01.r * w01 + c11.r * w11) * k,
                (c00.g * w00 + c10.g * w10 + c01.g * w01 + c11.g * w11) * k,
                (c00.b * w00 + c10.b * w10 + c01.b * w01 + c11.b * w11) * k,
                (c00.a * w00 + c10.a * w10 + c01.a * w01 + c11.a * w11) * k);
        }

        /// <summary>Copies from the active render texture. Nothing is ever drawn into one, so this
        /// copies the colour it was last cleared to (opaque black if never cleared).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RequireUncompressed();
            var rt = RenderTexture.active;
            Color32 fill = rt != null ? (Color32)rt.ClearColor : new Color32(0, 0, 0, 255);
            var px = Pixels();
            // Only the size of source is used; its position makes no difference, since every
            // copied pixel gets the same fill colour instead of the pixels Unity would read from
            // that place on the target.
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                int ty = destY + y;
                if (ty < 0 || ty >= texHeight)
                    continue;
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x;
                    if (tx >= 0 && tx < texWidth)
                        px[ty * texWidth + tx] = fill;
                }
            }
        }

        /// <summary>Uploads to the GPU in the engine; here the pixels already are the texture.</summary>
        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        /// <summary>
        /// updateMipmaps is ignored, since no mip levels are stored to regenerate; in Unity, true
        /// recalculates levels 1 and up from the base level.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // The pixels are kept even when marked unreadable, since nothing else holds them.
            if (makeNoLongerReadable)
                isReadable = false;
        }

        internal void SetDecoded(int w, int h, TextureFormat format, Color32[] px)
        {
            bool chain = mips > 1;
            fmt = format;
            Allocate(w, h, chain ? -1 : 1);
            pixels = px;
        }
    }

    /// <summary>Decodes DXT1/DXT5 blocks of the base level, so compressed textures can be read.</summary>
    static class BlockDecoder
    {
        public static Color32[] Decode(byte[] data, int w, int h, bool dxt5)
        {
            var result = new Color32[w * h];
            int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
            int blockSize = dxt5 ? 16 : 8;
            var palette = new Color32[4];
            var alpha = new byte[8];
            for (int by = 0; by < bh; by++)
            {
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = (by * bw + bx) * blockSize;
                    if (o + blockSize > data.Length)
                        return result;
                    ulong alphaBits = 0;
                    if (dxt5)
                    {
                        alpha[0] = data[o];
                        alpha[1] = data[o + 1];
                        if (alpha[0] > alpha[1])
                        {
                            for (int i = 1; i < 7; i++)
                                alpha[i + 1] = (byte)(((7 - i) * alpha[0] + i * alpha[1]) / 7);
                        }
                        else
                        {
                            for (int i = 1; i < 5; i++)
                                alpha[i + 1] = (byte)(((5 - i) * alpha[0] + i * alpha[1]) / 5);
                            alpha[6] = 0;
                            alpha[7] = 255;
                        }
                        for (int i = 0; i < 6; i++)
                            alphaBits |= (ulong)data[o + 2 + i] << (8 * i);
                        o += 8;
                    }
                    int c0 = data[o] | (data[o + 1] << 8);
                    int c1 = data[o + 2] | (data[o + 3] << 8);
                    palette[0] = From565(c0);
                    palette[1] = From565(c1);
                    if (c0 > c1 || dxt5)
                    {
                        palette[2] = Mix(palette[0], palette[1], 2, 1, 3);
                        palette[3] = Mix(palette[0], palette[1], 1, 2, 3);
                    }
                    else
                    {
                        palette[2] = Mix(palette[0], palette[1], 1, 1, 2);
                        palette[3] = new Color32(0, 0, 0, 0);
                    }
                    uint bits = (uint)(data[o + 4] | (data[o + 5] << 8) | (data[o + 6] << 16) | (data[o + 7] << 24));
                    for (int py = 0; py < 4; py++)
                    {
                        for (int px = 0; px < 4; px++)
                        {
                            int i = py * 4 + px;
                            var c = palette[(bits >> (2 * i)) & 3];
                            if (dxt5)
                                c.a = alpha[(int)((alphaBits >> (3 * i)) & 7)];
                            int x = bx * 4 + px;
                            // Rows are taken in the order given (the first one is y = 0), as for
                            // uncompressed raw data.
                            int y = by * 4 + py;
                            if (x < w && y < h)
                                result[y * w + x] = c;
                        }
                    }
                }
            }
            return result;
        }

        static Color32 From565(int v)
        {
            int r = (v >> 11) & 31, g = (v >> 5) & 63, b = v & 31;
            return new Color32((byte)((r << 3) | (r >> 2)), (byte)((g << 2) | (g >> 4)), (byte)((b << 3) | (b >> 2)), 255);
        }

        static Color32 Mix(Color32 a, Color32 b, int wa, int wb, int d)
        {
            return new Color32((byte)((a.r * wa + b.r * wb) / d), (byte)((a.g * wa + b.g * wb) / d),
                (byte)((a.b * wa + b.b * wb) / d), 255);
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture current;
        bool created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            texWidth = width;
            texHeight = height;
            this.depth = depth;
            this.format = format;
        }

        public new int width
        {
            get => texWidth;
            set => texWidth = value;
        }

        public new int height
        {
            get => texHeight;
            set => texHeight = value;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;

        /// <summary>What GL.Clear last filled this texture with; ReadPixels copies it.</summary>
        internal Color ClearColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        /// <summary>The render target that GL calls and ReadPixels use; null is the screen.</summary>
        public static RenderTexture active
        {
            get => current;
            set => current = value;
        }

        public bool Create()
        {
            // There is no GPU memory here, so Create always succeeds and only sets the flag that
            // IsCreated reports; in Unity it can return false when the texture cannot be created.
            created = true;
            return true;
        }

        public bool IsCreated() => created;

        public void Release()
        {
            created = false;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Unity hands back a pooled texture of matching size and format when one is free; this
            // stub allocates a new one on every call.
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null)
                return;
            // Unity returns the texture to its pool for a later GetTemporary; here it is released
            // and destroyed at once, and active is reset if it pointed at it, so the texture must
            // not be used after this call.
            temp.Release();
            if (current == temp)
                current = null;
            Object.DestroyImmediate(temp);
        }
    }

    public class Cubemap : Texture
    {
        readonly TextureFormat fmt;
        readonly Color[][] faces = new Color[6][];
        readonly int mips;

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            texWidth = width;
            texHeight = width;
            fmt = format;
            mips = mipChain ? FullMipCount(width, width) : 1;
        }

        public TextureFormat format => fmt;
        public override int mipmapCount => mips;

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (colors == null || colors.Length != texWidth * texHeight)
                throw new ArgumentException("Array size must be width*width");
            faces[(int)face] = (Color[])colors.Clone();
        }

        public Color[] GetPixels(CubemapFace face)
        {
            var f = faces[(int)face];
            return f != null ? (Color[])f.Clone() : new Color[texWidth * texHeight];
        }

        public void Apply()
        {
        }
    }
}
