using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace DriftCity.Core
{
    /// <summary>
    /// A DDS file as TextureLibrary.FromDds loads it: size, mip count, and the pixels of every mip
    /// level in file order (top row first). DXT1 and DXT5 stay block-compressed, since the engine
    /// takes those as they are; every other supported layout (DXT3, and uncompressed RGB, luminance
    /// or alpha with any bit masks up to 32 bits) is decoded to RGBA32, 4 bytes a pixel, because
    /// FromDds loads all other formats raw as RGBA32.
    /// </summary>
    public sealed class DdsImage
    {
        public int Width, Height, MipCount;
        public PixelFormat Format;
        public byte[] Data;

        // Header flags and pixel-format flags of the DDS layout.
        private const uint MipMapCountFlag = 0x20000;
        private const uint AlphaPixels = 0x1, AlphaOnly = 0x2, FourCC = 0x4, Rgb = 0x40, Luminance = 0x20000;

        /// <summary>Throws InvalidDataException or NotSupportedException; UI and texture loading
        /// catch both and treat the image as missing.</summary>
        public static DdsImage Load(byte[] d)
        {
            // "DDS " then the 124-byte header: the pixels start at byte 128.
            if (d == null || d.Length < 128 || U32(d, 0) != 0x20534444 || U32(d, 4) != 124)
                throw new InvalidDataException("not a DDS image");
            var img = new DdsImage { Height = (int)U32(d, 12), Width = (int)U32(d, 16) };
            // The upper bound keeps a damaged header from overflowing the level sizes below.
            if (img.Width <= 0 || img.Height <= 0 || img.Width > 16384 || img.Height > 16384)
                throw new InvalidDataException($"DDS size {img.Width}x{img.Height}");
            // Without the flag the count field means nothing. More levels than halving down to
            // 1x1 allows are not kept, since no texture can hold them.
            int mips = (U32(d, 8) & MipMapCountFlag) != 0 ? Math.Max(1, (int)U32(d, 28)) : 1;
            int longest = 1;
            while ((Math.Max(img.Width, img.Height) >> longest) > 0) longest++;
            mips = Math.Min(mips, longest);

            uint flags = U32(d, 80);
            string fourCC = (flags & FourCC) != 0 ? System.Text.Encoding.ASCII.GetString(d, 84, 4) : null;
            int bits = (int)U32(d, 88);
            // Bytes a level takes in the file; block formats keep at least one 4x4 block a side.
            Func<int, int, int> levelSize;
            switch (fourCC)
            {
                case "DXT1": levelSize = (w, h) => Blocks(w, h) * 8; img.Format = PixelFormat.DXT1; break;
                case "DXT3":
                case "DXT5": levelSize = (w, h) => Blocks(w, h) * 16; img.Format = fourCC == "DXT5" ? PixelFormat.DXT5 : PixelFormat.RGBA32; break;
                case null:
                    if ((flags & (Rgb | Luminance | AlphaOnly)) == 0 || (bits != 8 && bits != 16 && bits != 24 && bits != 32))
                        throw new NotSupportedException($"DDS pixel format flags 0x{flags:x}, {bits} bits");
                    levelSize = (w, h) => w * h * (bits / 8);
                    img.Format = PixelFormat.RGBA32;
                    break;
                default: throw new NotSupportedException("DDS format " + fourCC);
            }

            // Only whole levels are kept; a file cut short keeps the levels before the cut.
            int at = 128;
            var levels = new List<byte[]>();
            for (int i = 0; i < mips; i++)
            {
                int w = Math.Max(1, img.Width >> i), h = Math.Max(1, img.Height >> i), size = levelSize(w, h);
                if (at + size > d.Length) break;
                levels.Add(fourCC == "DXT1" || fourCC == "DXT5" ? Copy(d, at, size)
                    : fourCC == "DXT3" ? DecodeDxt3(d, at, w, h)
                    : DecodeMasked(d, at, w, h, bits, flags));
                at += size;
            }
            if (levels.Count == 0) throw new InvalidDataException("DDS image is cut short");
            img.MipCount = levels.Count;
            int total = 0;
            foreach (var l in levels) total += l.Length;
            img.Data = new byte[total];
            total = 0;
            foreach (var l in levels) { Buffer.BlockCopy(l, 0, img.Data, total, l.Length); total += l.Length; }
            return img;
        }

        private static int Blocks(int w, int h) => Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4);

        private static uint U32(byte[] d, int at) => BitConverter.ToUInt32(d, at);

        private static byte[] Copy(byte[] d, int at, int size)
        {
            var copy = new byte[size];
            Buffer.BlockCopy(d, at, copy, 0, size);
            return copy;
        }

        // Uncompressed pixels: each channel is cut out by its mask from the pixel as a
        // little-endian number, and stretched to 8 bits.
        private static byte[] DecodeMasked(byte[] d, int at, int w, int h, int bits, uint flags)
        {
            uint r = U32(d, 92), g = U32(d, 96), b = U32(d, 100), a = U32(d, 104);
            int stride = bits / 8;
            bool luminance = (flags & Luminance) != 0;
            bool alpha = (flags & (AlphaPixels | AlphaOnly)) != 0 && a != 0;
            var rgba = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                uint p = 0;
                for (int k = 0; k < stride; k++) p |= (uint)d[at + i * stride + k] << (8 * k);
                // An alpha-only image has no colour masks and shows as white.
                byte red = Channel(p, r), green = luminance ? red : Channel(p, g), blue = luminance ? red : Channel(p, b);
                rgba[i * 4] = red;
                rgba[i * 4 + 1] = green;
                rgba[i * 4 + 2] = blue;
                rgba[i * 4 + 3] = alpha ? Channel(p, a) : (byte)255;
            }
            return rgba;
        }

        private static byte Channel(uint pixel, uint mask)
        {
            if (mask == 0) return 255;
            int shift = BitOperations.TrailingZeroCount(mask);
            uint max = mask >> shift, v = (pixel & mask) >> shift;
            // Rounded, so a 5-bit 31 gives 255 and 16 gives 132.
            return (byte)((v * 255 + max / 2) / max);
        }

        // DXT3: per 4x4 block, 16 alpha values of 4 bits, then a DXT1 colour block that always
        // uses its four-colour mode.
        private static byte[] DecodeDxt3(byte[] d, int at, int w, int h)
        {
            var rgba = new byte[w * h * 4];
            var palette = new byte[16];
            for (int by = 0; by < (h + 3) / 4; by++)
                for (int bx = 0; bx < (w + 3) / 4; bx++, at += 16)
                {
                    ulong alphas = BitConverter.ToUInt64(d, at);
                    int c0 = BitConverter.ToUInt16(d, at + 8), c1 = BitConverter.ToUInt16(d, at + 10);
                    uint indices = U32(d, at + 12);
                    Expand565(c0, palette, 0);
                    Expand565(c1, palette, 4);
                    for (int c = 0; c < 3; c++)
                    {
                        palette[8 + c] = (byte)((2 * palette[c] + palette[4 + c]) / 3);
                        palette[12 + c] = (byte)((palette[c] + 2 * palette[4 + c]) / 3);
                    }
                    for (int py = 0; py < 4; py++)
                        for (int px = 0; px < 4; px++)
                        {
                            int x = bx * 4 + px, y = by * 4 + py, n = py * 4 + px;
                            // Blocks overhang images that are not a multiple of 4.
                            if (x >= w || y >= h) continue;
                            int o = (y * w + x) * 4, e = (int)(indices >> (2 * n) & 3) * 4;
                            rgba[o] = palette[e];
                            rgba[o + 1] = palette[e + 1];
                            rgba[o + 2] = palette[e + 2];
                            rgba[o + 3] = (byte)((alphas >> (4 * n) & 0xF) * 17);
                        }
                }
            return rgba;
        }

        private static void Expand565(int c, byte[] to, int at)
        {
            to[at] = (byte)(((c >> 11) & 31) * 255 / 31);
            to[at + 1] = (byte)(((c >> 5) & 63) * 255 / 63);
            to[at + 2] = (byte)((c & 31) * 255 / 31);
        }
    }
}
