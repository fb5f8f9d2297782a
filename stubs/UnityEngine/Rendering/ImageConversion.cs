// Stand-in for the Unity engine: ImageConversion (LoadImage / EncodeToPNG). PNG decoding and
// encoding are handed on to the BigGustave package, JPEG decoding to StbImageSharp; rows are
// flipped because both formats store the top row first while textures keep the bottom row first.

using System;
using BigGustave;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
                throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 8)
                return false;
            Png png;
            try
            {
                png = Png.Open(data);
            }
            catch (Exception)
            {
                // Not a PNG: a JPEG (it starts FF D8), or something the engine also refuses.
                return data[0] == 0xFF && data[1] == 0xD8 && LoadJpeg(tex, data, markNonReadable);
            }
            int w = png.Width, h = png.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    var p = png.GetPixel(x, y);
                    px[row + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            }
            tex.SetDecoded(w, h, TextureFormat.RGBA32, px);
            if (markNonReadable)
                tex.Apply(false, true);
            return true;
        }

        private static bool LoadJpeg(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult jpg;
            try
            {
                jpg = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            int w = jpg.Width, h = jpg.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    px[(h - 1 - y) * w + x] = new Color32(jpg.Data[i], jpg.Data[i + 1], jpg.Data[i + 2], jpg.Data[i + 3]);
                }
            // Unity loads JPEG data into RGB24, but this stub stores it as RGBA32 with the alpha
            // bytes the decoder supplies.
            tex.SetDecoded(w, h, TextureFormat.RGBA32, px);
            if (markNonReadable)
                tex.Apply(false, true);
            return true;
        }

        /// <summary>
        /// Unlike Unity, which writes an alpha channel only for textures that have one (RGBA32 or
        /// ARGB32, not RGB24), this stub always writes alpha.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null)
                throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            var builder = PngBuilder.Create(w, h, true);
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    var c = px[row + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            }
            return builder.Save();
        }
    }
}
