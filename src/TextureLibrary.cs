/*
 * Turns texture names found in NIF files into cached Texture2D objects. Get cleans the name and
 * tries several candidate paths in the mounted game files. It loads the first hit, swapping in a
 * DDS from the Enhanced folder when that option is on, and decodes it as DDS, TGA or a
 * Unity-readable image. Results are cached per resolved path, and successes and failures are
 * remembered per name and NIF folder, so repeat lookups skip the file search until Clear. FromTga,
 * FromDds and FromPixelData are the decoders, the last for pixel data embedded in a NIF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.Core.Nif;
using UnityEngine;

namespace DriftCity
{
    public static class TextureLibrary
    {
        /// <summary>
        /// Keyed case-insensitively by resolved file path, so different names that resolve to one
        /// file share a texture.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds name|folder keys that failed; a key stays here until Clear, even if the file
        /// appears later.
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each name|folder key to the path it resolved to.
        /// </summary>
        static readonly Dictionary<string, string> resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        const string HdPref = "dc_hd_textures";
        /// <summary>
        /// Raised on every assignment to UseEnhanced, even to the same value; nothing here lowers
        /// it.
        /// </summary>
        public static bool PendingReload;
        public static IEnumerable<string> Missing => missing;

        public static bool UseEnhanced
        {
            // A missing preference reads as 1.
            get => PlayerPrefs.GetInt(HdPref, 1) == 1; // on by default
            set { PlayerPrefs.SetInt(HdPref, value ? 1 : 0); PlayerPrefs.Save(); PendingReload = true; }
        }

        public static string EnhancedFile(string path)
        {
            GameFileSystem fs = DriftCityData.Files;
            if (fs == null || !UseEnhanced || string.IsNullOrEmpty(path))
            {
                return null;
            }

            // For example, tex\road.tga becomes Root/Enhanced/tex/road.dds with the platform
            // separator. Null is returned when that file is absent, the data is not mounted or the
            // option is off.
            string file = System.IO.Path.Combine(fs.Root, "Enhanced", System.IO.Path.ChangeExtension(path, ".dds").Replace('\\', System.IO.Path.DirectorySeparatorChar));
            return File.Exists(file) ? file : null;
        }

        /// <summary>
        /// Counts textures read from Enhanced; Clear does not reset it.
        /// </summary>
        public static int EnhancedLoaded { get; private set; }

        public static void Clear()
        {
            // Every cached texture is destroyed, so textures handed out earlier test as null in
            // their callers.
            foreach (Texture2D texture in cache.Values)
            {
                if (texture)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            cache.Clear();
            missing.Clear();
            resolved.Clear();
        }

        // fileName is as written in the NIF TexSource (often DDS, usually a
        // bare filename). nifDirectory is where the NIF itself lives.
        public static Texture2D Get(string fileName, string nifDirectory)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // The ".\" and "./" pieces are removed anywhere in the name, not only at the start.
            string cleaned = NayaPack.NormalizePath(fileName.Replace(".\\", "").Replace("./", ""));
            // The NIF folder is part of the key because Resolve searches relative to it, so one
            // name can resolve differently per folder.
            string missKey = cleaned + "|" + nifDirectory;
            // A cached texture destroyed elsewhere fails the liveness test and is looked up and
            // loaded again.
            if (resolved.TryGetValue(missKey, out string resolvedPath)
                && cache.TryGetValue(resolvedPath, out Texture2D resolvedTexture)
                && resolvedTexture)
            {
                return resolvedTexture;
            }

            if (missing.Contains(missKey))
            {
                return null;
            }

            GameFileSystem fs = DriftCityData.Files;
            string path = null;
            string ddsName = System.IO.Path.ChangeExtension(cleaned, ".dds");

            // Try the name as written, then its DDS twin, then the DDS twin
            // under the data folder.
            string[] candidates = { cleaned, ddsName, @"data\" + ddsName };
            // For example, road.tga tries road.tga, road.dds, then data\road.dds; the first that
            // exists wins.
            foreach (string candidate in candidates)
            {
                if (fs.Exists(candidate))
                {
                    path = candidate;
                    break;
                }
            }

            if (path == null)
            {
                // Falls back to Resolve on the bare file name, trying the DDS name first.
                path = fs.Resolve(System.IO.Path.GetFileName(ddsName), nifDirectory)
                    ?? fs.Resolve(System.IO.Path.GetFileName(cleaned), nifDirectory);
            }

            if (path == null)
            {
                missing.Add(missKey);
                return null;
            }

            // Recorded before loading. If the load fails, the key also goes into missing; the
            // resolved entry then finds no cached texture, and the missing check answers.
            resolved[missKey] = path;
            if (cache.TryGetValue(path, out Texture2D existingTexture) && existingTexture)
            {
                return existingTexture;
            }

            Texture2D texture = null;
            try
            {
                // With Enhanced on, the replacement is read from disk and always decoded as DDS,
                // whatever the original extension.
                string file = EnhancedFile(path);
                byte[] data = file != null ? File.ReadAllBytes(file) : fs.Read(path);
                if (file != null)
                {
                    EnhancedLoaded++;
                }

                if (file != null || path.EndsWith(".dds"))
                {
                    texture = FromDds(DdsImage.Load(data));
                }
                else if (path.EndsWith(".tga"))
                {
                    texture = FromTga(data);
                }
                else
                {
                    // Any other extension goes to LoadImage; a failed decode destroys the
                    // placeholder texture.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!texture.LoadImage(data))
                    {
                        UnityEngine.Object.Destroy(texture);
                        texture = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read and decode exceptions are logged and then treated like a missing file.
                Debug.LogWarning($"texture {path}: {ex.Message}");
            }

            if (texture == null)
            {
                missing.Add(missKey);
                return null;
            }

            texture.name = Path.GetFileName(path);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.anisoLevel = 8;
            // Trilinear only when there are mip levels to blend.
            texture.filterMode = texture.mipmapCount > 1 ? FilterMode.Trilinear : FilterMode.Bilinear;
            cache[path] = texture;
            return texture;
        }

        // True-color TGA, raw (type 2) or run-length encoded (type 10). Rows
        // are flipped when bit 5 of the descriptor is clear (bottom-left origin).
        public static Texture2D FromTga(byte[] d)
        {
            if (d == null || d.Length < 18)
            {
                return null;
            }

            // Header bytes: 0 is the ID length, 1 the colour map type and 2 the image type; 12 to
            // 15 hold width and height little-endian, 16 the bits per pixel and 17 the descriptor.
            // Bytes 0x00 0x02 at 12 and 13 give width 512.
            int idLen = d[0];
            int type = d[2];
            int width = d[12] | (d[13] << 8);
            int height = d[14] | (d[15] << 8);
            int bits = d[16];
            int descriptor = d[17];
            if ((type != 2 && type != 10) || (bits != 24 && bits != 32) || width <= 0 || height <= 0)
            {
                return null;
            }

            int bytes = bits / 8;
            // TGA stores BGR(A), so Read swaps to RGBA; 24-bit pixels get alpha 255.
            Color32 Read(int at) => new Color32(d[at + 2], d[at + 1], d[at], bytes == 4 ? d[at + 3] : (byte)255);

            // Skip the ID field and color map if present.
            int p = 18 + idLen + (d[1] != 0 ? (d[5] | (d[6] << 8)) * ((d[7] + 7) / 8) : 0);
            // With no ID and a 256-entry 24-bit colour map, pixel data starts at 18 + 256 × 3 =
            // 786.
            var pixels = new Color32[width * height];
            int k = 0;
            // Decoding stops when every pixel is filled or the data runs out; pixels not reached
            // stay transparent black.
            while (k < pixels.Length && p + bytes <= d.Length)
            {
                if (type == 2)
                {
                    pixels[k++] = Read(p);
                    p += bytes;
                }
                else
                {
                    byte h = d[p++];
                    // A set high bit means one pixel repeated and a clear one means raw pixels
                    // follow. The low seven bits plus one give the count, so 0x83 repeats the next
                    // pixel 4 times.
                    int count = (h & 0x7F) + 1;
                    if ((h & 0x80) != 0)
                    {
                        Color32 c = Read(p);
                        p += bytes;
                        for (int i = 0; i < count && k < pixels.Length; i++)
                        {
                            pixels[k++] = c;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count && k < pixels.Length && p + bytes <= d.Length; i++, p += bytes)
                        {
                            pixels[k++] = Read(p);
                        }
                    }
                }
            }

            if ((descriptor & 0x20) == 0) // origin at bottom
            {
                // Row y swaps with row height-1-y. Height 4 swaps 0 with 3 and 1 with 2; an odd
                // height leaves the middle row in place.
                for (int y = 0; y < height / 2; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        (pixels[y * width + x], pixels[(height - 1 - y) * width + x]) =
                            (pixels[(height - 1 - y) * width + x], pixels[y * width + x]);
                    }
                }
            }

            var t = new Texture2D(width, height, TextureFormat.RGBA32, true);
            t.SetPixels32(pixels);
            // Mips are generated from level 0 and the texture stays readable.
            t.Apply(true);
            return t;
        }

        public static Texture2D FromDds(DdsImage img)
        {
            // Any format other than DXT1 or DXT5 is handed over as raw RGBA32 bytes.
            TextureFormat tf = img.Format switch
            {
                PixelFormat.DXT1 => TextureFormat.DXT1,
                PixelFormat.DXT5 => TextureFormat.DXT5,
                _ => TextureFormat.RGBA32
            };

            // Block-compressed sizes must be multiples of 4, so a 250×256 DXT1 returns null.
            if (tf != TextureFormat.RGBA32 && (img.Width % 4 != 0 || img.Height % 4 != 0))
            {
                return null;
            }

            var t = new Texture2D(img.Width, img.Height, tf, img.MipCount, linear: false);
            // The raw data must cover the whole mip chain; a size mismatch throws, which Get
            // catches and logs.
            t.LoadRawTextureData(img.Data);
            // The mip levels from the file are kept as loaded, and the CPU copy is dropped.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return t;
        }

        // Uncompressed / palettized NiPixelData -> Texture2D.
        public static Texture2D FromPixelData(NiPixelData pd, NifFile nif)
        {
            if (pd.Mips == null || pd.Mips.Length == 0)
            {
                return null;
            }

            // Mips[0] holds the top-level width and height.
            int w = (int)pd.Mips[0].Item1;
            int h = (int)pd.Mips[0].Item2;
            try
            {
                switch (pd.PixelFormat)
                {
                    case 4: // S3TC DXT1
                    case 6: // S3TC DXT5
                        {
                            TextureFormat tf = pd.PixelFormat == 4 ? TextureFormat.DXT1 : TextureFormat.DXT5;
                            if (w % 4 != 0 || h % 4 != 0)
                            {
                                return null; // block compression only applies to multiples of 4
                            }

                            // The mip count comes from the NIF's mip list, so Pixels must hold
                            // every level.
                            var t = new Texture2D(w, h, tf, pd.Mips.Length, linear: false);
                            t.LoadRawTextureData(pd.Pixels);
                            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                            return t;
                        }
                    case 0: // RGB24
                    case 1: // RGBA32
                        {
                            int stride = pd.PixelFormat == 0 ? 3 : 4;
                            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                            var c = new Color32[w * h];
                            // Stops when the source bytes run out. RGB24 uses 3 bytes per pixel,
                            // so a 4×4 image needs 48; shorter data leaves the rest transparent
                            // black.
                            for (int i = 0; i < c.Length && (i + 1) * stride <= pd.Pixels.Length; i++)
                            {
                                c[i] = new Color32(pd.Pixels[i * stride], pd.Pixels[i * stride + 1], pd.Pixels[i * stride + 2],
                                    stride == 4 ? pd.Pixels[i * stride + 3] : (byte)255);
                            }

                            t.SetPixels32(c);
                            // The texture has no mip chain, so this only uploads and makes it
                            // non-readable.
                            t.Apply(true, true);
                            return t;
                        }
                    case 2: // palette 8-bit
                    case 3: // palette 32-bit
                        {
                            NiPalette pal = nif.Get<NiPalette>(pd.Palette);
                            if (pal == null)
                            {
                                return null;
                            }

                            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                            var c = new Color32[w * h];
                            for (int i = 0; i < c.Length && i < pd.Pixels.Length; i++)
                            {
                                // Each 8-bit index selects four palette bytes, so index 5 reads
                                // bytes 20 to 23. Alpha comes from the palette only for format 3,
                                // and an index past the palette's end throws into the catch below.
                                int p = pd.Pixels[i] * 4;
                                c[i] = new Color32(pal.Rgba[p], pal.Rgba[p + 1], pal.Rgba[p + 2], pd.PixelFormat == 3 ? pal.Rgba[p + 3] : (byte)255);
                            }

                            t.SetPixels32(c);
                            t.Apply(true, true);
                            return t;
                        }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"embedded texture: {e.Message}");
            }

            // Unknown pixel formats and caught failures both end here with null.
            return null;
        }
    }
}
