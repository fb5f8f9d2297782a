using System;
using System.IO;
using System.Numerics;

namespace DriftCity.Core
{
    /// <summary>
    /// A DDS file as TextureLibrary.FromDds loads it: size, mip count, and the pixels of every mip
    /// level in file order (top row first). DXT1 and DXT5 stay block-compressed, since the engine
    /// takes those as they are; every other supported layout (DXT3, and uncompressed RGB, luminance
    /// or alpha with bit masks in 8 to 32 bits) is decoded to RGBA32, 4 bytes a pixel, because
    /// FromDds loads all other formats raw as RGBA32. Pfim does the decoding; Pfim 0.9.1 refuses
    /// 24-bit pixels stored R,G,B, so those throw NotSupportedException.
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
            int at = 128, pixels = 0;
            for (; img.MipCount < mips; img.MipCount++)
            {
                int w = Math.Max(1, img.Width >> img.MipCount), h = Math.Max(1, img.Height >> img.MipCount);
                int size = levelSize(w, h);
                if (at + size > d.Length) break;
                at += size;
                pixels += w * h;
            }
            if (img.MipCount == 0) throw new InvalidDataException("DDS image is cut short");
            if (img.Format != PixelFormat.RGBA32)
            {
                img.Data = d.AsSpan(128, at - 128).ToArray();
                return img;
            }
            // Pfim throws plain exceptions, which callers of Load are not promised.
            try { img.Data = Decode(d, at, pixels, img, flags); }
            catch (Exception e) { throw new NotSupportedException("DDS: " + e.Message, e); }
            return img;
        }

        // Pfim gets the file up to the end of the kept levels, with their count written in, since
        // it reads the count even without the header flag and fails on a file cut short.
        private static byte[] Decode(byte[] d, int end, int pixels, DdsImage img, uint flags)
        {
            byte[] file = d.AsSpan(0, end).ToArray();
            BitConverter.TryWriteBytes(file.AsSpan(28), img.MipCount);
            using var dds = Pfim.Dds.Create(file, new Pfim.PfimConfig());
            // Pfim gives back 24- and 32-bit pixels (DXT3 too) as B,G,R(,A) whatever the file's
            // masks, and 8- and 16-bit ones as stored, so the file's own masks still cut those out.
            // DXT3 (the one FourCC format here) always has alpha.
            bool wide = dds.Format == Pfim.ImageFormat.Rgba32 || dds.Format == Pfim.ImageFormat.Rgb24;
            bool alpha = (flags & FourCC) != 0 || (flags & (AlphaPixels | AlphaOnly)) != 0 && U32(d, 104) != 0;
            uint r = wide ? 0xFF0000 : U32(d, 92), g = wide ? 0xFF00 : U32(d, 96), b = wide ? 0xFF : U32(d, 100);
            uint a = !alpha ? 0 : wide ? 0xFF000000 : U32(d, 104);
            bool luminance = (flags & Luminance) != 0;
            int bytes = dds.BitsPerPixel / 8, o = 0;
            var rgba = new byte[pixels * 4];
            for (int level = 0; level < img.MipCount; level++)
            {
                // Pfim pads rows to 4 bytes (DXT3 to whole blocks) and gives some block levels a
                // height of 0, so only its offsets and strides are used.
                var mip = level == 0 ? null : dds.MipMaps[level - 1];
                int start = mip?.DataOffset ?? 0, stride = mip?.Stride ?? dds.Stride;
                int w = Math.Max(1, img.Width >> level), h = Math.Max(1, img.Height >> level);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++, o += 4)
                    {
                        uint p = 0;
                        for (int k = 0; k < bytes; k++) p |= (uint)dds.Data[start + y * stride + x * bytes + k] << (8 * k);
                        // Masks of 0 give 255, so an alpha-only image shows as white.
                        rgba[o] = Channel(p, r);
                        rgba[o + 1] = luminance ? rgba[o] : Channel(p, g);
                        rgba[o + 2] = luminance ? rgba[o] : Channel(p, b);
                        rgba[o + 3] = Channel(p, a);
                    }
            }
            return rgba;
        }

        private static int Blocks(int w, int h) => Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4);

        private static uint U32(byte[] d, int at) => BitConverter.ToUInt32(d, at);

        // The channel cut out by its mask, stretched to 8 bits.
        private static byte Channel(uint pixel, uint mask)
        {
            if (mask == 0) return 255;
            int shift = BitOperations.TrailingZeroCount(mask);
            uint max = mask >> shift, v = (pixel & mask) >> shift;
            // Rounded, so a 5-bit 31 gives 255 and 16 gives 132.
            return (byte)((v * 255 + max / 2) / max);
        }
    }
}
