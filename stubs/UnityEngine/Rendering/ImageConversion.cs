// Stand-in for the Unity engine: ImageConversion (LoadImage / EncodeToPNG). PNG decoding and
// encoding are handed on to the BigGustave package; rows are flipped because PNG stores the top
// row first while textures keep the bottom row first. JPEG is not decoded: LoadImage returns false.

using System;
using BigGustave;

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
                // Not a PNG (or a broken one): the engine reports failure the same way.
                return false;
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
