/*
 * Lazily loads the UI layout document, the image bundle, decoded UI textures and OS fonts, caching
 * them in static fields shared by all callers. Clear drops the layout, bundle and textures so they
 * reload on next use. The layout getter loads the cp949 table before parsing.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DriftCity.Core;

namespace DriftCity.UI
{
    /// <summary>Loads the concatenated game UI definition and image bundles once.</summary>
    public static class UiAssets
    {
        private static NuiDocument layout;
        private static NtxBundle images;

        public static NuiDocument Layout
        {
            get
            {
                if (layout != null) return layout;
                EnsureCp949();
                layout = NuiDocument.Parse(File.ReadAllBytes(Path.Combine(DriftCityData.Files.Root, "Data", "GameUI", "game.nui")));
                return layout;
            }
        }
        public static void EnsureCp949()
        {
            if (Cp949.Loaded) return;
            var table = Resources.Load<TextAsset>("cp949");
            // If the cp949 resource is missing, no table is loaded.
            if (table) Cp949.LoadTable(table.bytes);
        }
        public static NtxBundle Images => images ?? (images = NtxBundle.LoadFrom(DriftCityData.Files));
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);

        public static Texture2D Texture(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            // Keys compare case-insensitively. Failed loads and decode errors are cached as null,
            // so a missing image is looked up only once.
            if (textures.TryGetValue(reference, out var cached)) return cached;
            byte[] raw = Images.Get(reference);
            if (raw == null)
            {
                GameFileSystem local = DriftCityData.Files;
                string rel = local.Resolve(Path.GetFileName(reference));
                string replacement = TextureLibrary.EnhancedFile(rel);
                if (rel != null) raw = replacement != null ? File.ReadAllBytes(replacement) : local.Read(rel);
            }
            try { cached = raw != null ? TextureLibrary.FromDds(DdsImage.Load(raw)) : null; }
            catch (System.Exception ex) { Debug.LogWarning("UI image " + reference + ": " + ex.Message); cached = null; }
            if (cached) { cached.name = reference; cached.wrapMode = TextureWrapMode.Clamp; cached.filterMode = FilterMode.Bilinear; }
            textures[reference] = cached;
            return cached;
        }

        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        /// <summary>Maps a font description ("name size weight") to an OS font.</summary>
        public static Font Font(string spec, out int size, out FontStyle style)
        {
            size = 12; style = FontStyle.Normal; string name = "Arial";
            if (!string.IsNullOrEmpty(spec))
            {
                // Trailing numbers are read as size, then weight: "Tahoma 14 700" gives size 14
                // and bold, while "Tahoma 14" gives size 14. Anything else is a bare font name at
                // size 12. Weights of 600 or more select bold.
                var parts = spec.Split(' '); int n = parts.Length; int weight = 400;
                if (n >= 3 && int.TryParse(parts[n - 1], out int a) && int.TryParse(parts[n - 2], out int b)) { weight = a; size = b; name = string.Join(" ", parts, 0, n - 2); }
                else if (n >= 2 && int.TryParse(parts[n - 1], out int s)) { size = s; name = string.Join(" ", parts, 0, n - 1); } else name = spec;
                if (weight >= 600) style = FontStyle.Bold;
            }
            // Fonts are cached by name, and the OS font list adds fallbacks for when the named
            // font is missing. The returned size is applied by the caller, not baked into the
            // font.
            if (!fonts.TryGetValue(name, out Font f)) { f = UnityEngine.Font.CreateDynamicFontFromOSFont(new[] { name, "Calibri", "Verdana", "Malgun Gothic", "Arial" }, 16); fonts[name] = f; }
            return f;
        }

        public static void Clear()
        {
            // The font cache is kept.
            foreach (var t in textures.Values) if (t) Object.Destroy(t);
            textures.Clear(); layout = null; images = null;
        }
    }
}
