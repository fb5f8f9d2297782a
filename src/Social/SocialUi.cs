/*
 * Static helpers that the social dialogs run on NuiView instances and their controls. They hide
 * controls at start, close a view, centre its "origin" panel, fill or lock input fields, lay click
 * overlays, and show crew marks. Crew marks are read from the game files by number and decoded by
 * a small BMP reader. The resulting textures are cached in a static dictionary. Helpers that take
 * a view and a control id return without effect when either is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DriftCity.Social
{
    /// Shared helpers for the social dialogs.
    public static class SocialUi
    {
        public static void HideStartHidden(NuiView v)
        {
            if (!v) return;
            // The loop walks a copy of Controls and deactivates each control whose Int lookup of
            // "K" on its Nation data, called with 1 as the third argument, gives 0.
            foreach (var c in v.Controls.ToList())
                if (NuiControl.Int(c.Data.Nation, "K", 1) == 0) c.gameObject.SetActive(false);
        }

        /// <summary>
        /// Taking the view by ref lets the caller's field be cleared even when the view was already
        /// gone. The UiManager closes the view if one exists; otherwise its GameObject is destroyed
        /// directly.
        /// </summary>
        public static void Close(ref NuiView v)
        {
            if (v)
            {
                var ui = UiManager.Instance;
                if (ui) ui.Close(v); else UnityEngine.Object.Destroy(v.gameObject);
            }
            v = null;
        }

        /// Centres the dialog's "origin" panel on the bounds of its children.
        public static void CenterOnScreen(NuiView v)
        {
            var origin = v ? v.transform.Find("origin") as RectTransform : null;
            if (!origin) return;
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            // Each child's anchoredPosition is treated as its top-left corner, with y growing
            // upward. For example, a child at (100, -20) sized (200, 50) spans x 100..300 and y
            // -70..-20, so origin moves to (-200, 45).
            foreach (RectTransform r in origin)
            {
                var p = r.anchoredPosition; var d = r.sizeDelta;
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x + d.x);
                minY = Mathf.Min(minY, p.y - d.y); maxY = Mathf.Max(maxY, p.y);
            }
            // With no children, min stays above max, so the panel is left where it is.
            if (minX > maxX) return;
            origin.anchorMin = origin.anchorMax = new Vector2(0.5f, 0.5f);
            origin.anchoredPosition = new Vector2(-(minX + maxX) / 2f, -(minY + maxY) / 2f);
        }

        public static void FixCheck(NuiControlView c)
        {
        }

        public static void Highlight(NuiControlView row, bool on)
        {
        }

        public static void SetInput(NuiView v, string id, string text)
        {
            var c = v ? v.Control(id) : null;
            // A null text is written as an empty string.
            if (c && c.Input) c.Input.text = text ?? "";
        }

        public static void ReadOnly(NuiView v, string id)
        {
            var c = v ? v.Control(id) : null;
            if (c && c.Input) c.Input.readOnly = true;
        }

        /// Lays a nearly invisible button over the control so a click on it runs onClick.
        public static void Clickable(NuiView v, string id, Action onClick)
        {
            var c = v ? v.Control(id) : null;
            if (!c) return;
            var rt = NuiView.NewRect("click", c.transform);
            rt.sizeDelta = ((RectTransform)c.transform).sizeDelta;
            // The near-zero alpha keeps the overlay practically invisible while giving the Button
            // a graphic. The overlay's size is copied once from the control, so later resizes do
            // not follow.
            rt.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.001f);
            rt.gameObject.AddComponent<Button>().onClick.AddListener(() => { UiSounds.Click(); onClick(); });
        }

        // ---- crew marks ----
        // Numbered bitmaps in the game files, cached once loaded.
        static readonly Dictionary<int, Texture2D> marks = new Dictionary<int, Texture2D>();

        public static Texture2D Mark(int n)
        {
            // Numbers outside 0..10 are clamped, so 15 loads mark 10. The "{0:00}" format turns 3
            // into "03".
            n = Mathf.Clamp(n, 0, 10);
            // The cached entry is only used while its texture is still alive. Null results from
            // failed loads are cached too but fail this check, so they are retried on the next
            // call.
            if (marks.TryGetValue(n, out var cached) && cached) return cached;
            Texture2D t = null;
            try
            {
                var files = DriftCityData.Files;
                if (files != null && files.TryRead(string.Format(@"GameUI\teammark\{0:00}", n), out var d))
                    t = Bmp(d);
            }
            catch (Exception e) { Debug.LogWarning("crew mark: " + e.Message); }
            return marks[n] = t;
        }

        /// 24/32-bit uncompressed BMPs up to 256 pixels a side. Rows are stored
        /// bottom-up (a negative height says top-down).
        public static Texture2D Bmp(byte[] d)
        {
            // Fifty-four bytes is the 14-byte file header plus the 40-byte info header. Offsets
            // 10, 18, 22 and 28 hold the pixel-data offset, width, height and bits per pixel.
            if (d == null || d.Length < 54 || d[0] != 'B' || d[1] != 'M') return null;
            int dataOffset = BitConverter.ToInt32(d, 10), w = BitConverter.ToInt32(d, 18),
                h = BitConverter.ToInt32(d, 22), bpp = BitConverter.ToInt16(d, 28);
            if ((bpp != 24 && bpp != 32) || w <= 0 || w > 256 || Math.Abs(h) > 256) return null;
            bool up = h > 0; h = Math.Abs(h);
            // Each row is padded to a multiple of four bytes: a 5-pixel 24-bit row has 15 bytes
            // and a stride of 16.
            int bytesPp = bpp / 8, stride = (w * bytesPp + 3) & ~3;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Unity texture row 0 is the bottom row, so bottom-up files map straight across
                // and top-down files are flipped.
                int row = dataOffset + (up ? y : h - 1 - y) * stride;
                for (int x = 0; x < w; x++)
                {
                    int o = row + x * bytesPp;
                    // On truncated data the row stops early, and the remaining pixels keep the
                    // default transparent black.
                    if (o + 2 >= d.Length) break;
                    // Bytes are stored blue, green, red. Alpha is forced opaque and any fourth
                    // byte is ignored.
                    pixels[y * w + x] = new Color32(d[o + 2], d[o + 1], d[o], 255);
                }
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }

        public static void ShowMark(NuiView v, string id, int mark)
        {
            var c = v ? v.Control(id) : null;
            if (!c) return;
            // A mark of 0 or less, or one that fails to load, hides the control.
            var t = mark > 0 ? Mark(mark) : null;
            c.gameObject.SetActive(t != null);
            var raw = c.GetComponentInChildren<RawImage>(true);
            if (raw && t)
            {
                raw.texture = t; raw.uvRect = new Rect(0, 0, 1, 1);
                raw.color = Color.white; raw.enabled = true;
            }
        }

        /// Local calendar date of a Unix time in milliseconds.
        public static string Date(long ms) =>
            ms <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd");

        /// <summary>
        /// Current UTC time in Unix milliseconds, the same unit Date takes; zero or negative values
        /// give an empty string there.
        /// </summary>
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static readonly string[] Cities = { "cras", "moonpalace", "koinonia", "oros" };

        public static string CityName(string city)
        {
            switch (city)
            {
                case "cras": return "Cras";
                case "moonpalace": return "Moon Palace";
                case "koinonia": return "Koinonia";
                case "oros": return "Oros";
                // Unknown keys are returned unchanged, and null becomes an empty string.
                default: return city ?? "";
            }
        }
    }
}
