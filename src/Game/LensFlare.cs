/*
 * Draws a screen-space lens flare after the camera renders. Load runs once, on the first
 * OnPostRender: it parses the ini into sections, builds one material per flare image and adds one
 * Spot per SpotN section. Each later OnPostRender projects a far point toward the sun and works
 * out a fade strength from how far that point lies off screen. It stops if the sun is behind the
 * camera, too far off screen or blocked by a collider; otherwise it draws every usable spot as a
 * tinted quad in pixel coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// The screen lens flare, read from init\flare.ini. Each spot draws its
    /// flare image as a quad at P = screen center + (sun screen position - center) * Length,
    /// tinted with its Color and faded as the sun leaves the screen. The sun lies
    /// opposite the ground light's direction.
    [RequireComponent(typeof(Camera))]
    public sealed class LensFlare : MonoBehaviour
    {
        private Camera cam;

        /// <summary>
        /// One flare element: Image indexes images, Length places it along the center-to-sun line,
        /// Scale sizes it and Color tints it.
        /// </summary>
        private struct Spot { public int Image; public float Length, Scale; public Color Color; }

        private readonly List<Spot> spots = new List<Spot>();
        /// <summary>
        /// Indexed by flare image number; an entry is null when its texture is not found, and spots
        /// pointing at that entry are skipped.
        /// </summary>
        private readonly List<Material> images = new List<Material>();
        private bool loaded;

        public static void Attach(Camera camera)
        {
            if (camera && !camera.GetComponent<LensFlare>())
                camera.gameObject.AddComponent<LensFlare>();
        }

        private void Load()
        {
            // Set before any early return, so a missing shader or ini file leaves the flare empty
            // instead of retrying the load every frame.
            loaded = true;
            GameFileSystem fs = DriftCityData.Files;
            Shader shader = Shader.Find("DriftCity/Flare");
            if (!shader || !fs.Exists("init\\flare.ini")) return;
            string section = null;
            var sections = new Dictionary<string, Dictionary<string, string>>();
            foreach (string line in Cp949.Decode(fs.Read("init\\flare.ini")).Split('\n'))
            {
                string t = line.Trim();
                if (t.StartsWith("[")) { section = t.Trim('[', ']'); sections[section] = new Dictionary<string, string>(); continue; }
                int eq = t.IndexOf('=');
                // Lines before the first section, and lines with no key before '=', are dropped. A
                // trailing 'f' is stripped so values like 0.5f parse as floats. A repeated key
                // overwrites, and a repeated section header starts that section empty.
                if (eq > 0 && section != null) sections[section][t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim().TrimEnd('f');
            }
            if (!sections.TryGetValue("LensFlare", out Dictionary<string, string> head)) return;
            int imageCount = Int(head, "ImageCnt"), spotCount = Int(head, "SpotCnt");
            for (int i = 0; i < imageCount; i++)
            {
                Texture2D tex = TextureLibrary.Get(string.Format("effects\\flare{0}.dds", i), "effects");
                images.Add(tex ? OwnedAssets.Track(gameObject, new Material(shader) { mainTexture = tex }) : null);
            }
            for (int i = 0; i < spotCount; i++)
            {
                if (!sections.TryGetValue("Spot" + i, out Dictionary<string, string> spot)) continue;
                spot.TryGetValue("Color", out string c);
                string[] color = (c ?? "255:255:255").Split(':');
                // A missing or unparseable channel counts as full intensity, so "255:128" gives
                // (1, 0.502, 1).
                float Ch(int k) => k < color.Length && float.TryParse(color[k], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v / 255 : 1;
                spots.Add(new Spot { Image = Int(spot, "Image"), Length = Float(spot, "Length"), Scale = Float(spot, "Scale"), Color = new Color(Ch(0), Ch(1), Ch(2)) });
            }
        }
        /// <summary>
        /// Both helpers return 0 when the key is absent or does not parse.
        /// </summary>
        private static int Int(Dictionary<string, string> s, string k) => s.TryGetValue(k, out string v) && int.TryParse(v, out int n) ? n : 0;
        private static float Float(Dictionary<string, string> s, string k) => s.TryGetValue(k, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : 0;

        private void OnPostRender()
        {
            if (!cam) cam = GetComponent<Camera>();
            if (!loaded) Load();
            OriginalLook.Weather look = OriginalLook.Current;
            if (spots.Count == 0 || !look.LensFlare || !GameFlow.Instance || !GameFlow.Instance.InCity) return;
            Vector3 toSun = -look.Ground.Dir;
            Vector3 sunPoint = cam.transform.position + toSun * 10000f;
            Vector3 sun = cam.WorldToScreenPoint(sunPoint);
            // A non-positive depth means the sun is behind the camera.
            if (sun.z <= 0) return;
            float w = cam.pixelWidth, h = cam.pixelHeight;
            // off is how many pixels the sun lies beyond the nearest screen edge, taking the worse
            // axis; it is 0 while the sun is on screen.
            float off = Mathf.Max(sun.x < 0 ? -sun.x : sun.x > w ? sun.x - w : 0, sun.y < 0 ? -sun.y : sun.y > h ? sun.y - h : 0);
            // Fades linearly over 300 px: a sun 150 px left of the screen gives strength 0.5, and
            // one 300 px or more away gives nothing.
            float strength = 1f - Mathf.Min(off, 300f) / 300f;
            if (strength <= 0f) return;
            // Not while anything stands between the camera and the sun.
            if (Physics.Raycast(cam.transform.position, -look.Ground.Dir, 3000f, ~0, QueryTriggerInteraction.Ignore)) return;
            Vector2 center = new Vector2(w * 0.5f, h * 0.5f), sunScreen = new Vector2(sun.x, sun.y);
            GL.PushMatrix();
            GL.LoadPixelMatrix(0, w, 0, h);
            foreach (Spot spot in spots)
            {
                if (spot.Image < 0 || spot.Image >= images.Count || !images[spot.Image]) continue;
                // Length 1 puts the spot on the sun, 0 at the center, and a negative value beyond
                // the center: center (640,360), sun (840,260) and Length -1 give (440,460).
                Vector2 p = center + (sunScreen - center) * spot.Length;
                // r is the quad's half-size, tied to screen height: Scale 1 at h = 720 gives r =
                // 108, a 216 px quad.
                float r = spot.Scale * h * 0.15f;
                images[spot.Image].SetPass(0);
                GL.Begin(GL.QUADS);
                GL.Color(new Color(spot.Color.r, spot.Color.g, spot.Color.b, strength));
                GL.TexCoord2(0, 0); GL.Vertex3(p.x - r, p.y - r, 0);
                GL.TexCoord2(0, 1); GL.Vertex3(p.x - r, p.y + r, 0);
                GL.TexCoord2(1, 1); GL.Vertex3(p.x + r, p.y + r, 0);
                GL.TexCoord2(1, 0); GL.Vertex3(p.x + r, p.y - r, 0);
                GL.End();
            }
            GL.PopMatrix();
        }
    }
}
