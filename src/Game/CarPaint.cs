/*
 * Builds each car's painted look: it clears an off-screen texture to the paint colour, stamps
 * decal and mark images onto the UV patches of the body's faces, and puts that texture on the body
 * materials in place of the car_color texture. The decal tables are read lazily from two
 * tab-separated files on first use and kept in static dictionaries for the rest of the session.
 * Apply and ApplyRealMatch pick colours and layers and both end in PaintWith, which finds the body
 * renderers, asks Regions for per-face UV bounds and Compose for the texture, then swaps
 * materials. Materials, textures and neon copies made here are registered with OwnedAssets against
 * the car object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using UnityEngine;
using DriftCity.UI;

namespace DriftCity.Game
{
    // Recomposes a car's body paint and decals into a private render texture on the GPU.
    public static class CarPaint
    {
        /// <summary>
        /// Decal layers keyed by (car UniqueId, decal variant); null until Load runs, and non-null
        /// afterwards even if the files were missing, so the files are read at most once.
        /// </summary>
        static Dictionary<(int Car, int Decal), List<DecalLayer>> decals;
        /// <summary>
        /// Sticker id to lower-cased texture name, taken from the third column of sticker.nxt; a
        /// decal row whose sticker id is absent here is dropped.
        /// </summary>
        static Dictionary<int, string> stickerTextures;
        /// <summary>
        /// Single stamping material shared by every Compose call, created on first use from the
        /// Sprites/Default shader.
        /// </summary>
        static Material stamp;

        // decal.nxt: a row with a first cell starts a new car/variant; following rows inherit it.
        static void Load()
        {
            // Every public reader calls Load first; this guard makes the later calls free.
            if (decals != null) return;
            decals = new Dictionary<(int, int), List<DecalLayer>>();
            stickerTextures = new Dictionary<int, string>();
            var files = DriftCityData.Files;
            if (files.Exists(@"decal\sticker.nxt"))
                foreach (var line in Text(files.Read(@"decal\sticker.nxt")).Split('\n'))
                {
                    // Rows are tab-separated, and a trailing carriage return is stripped so CRLF
                    // files parse the same as LF files.
                    var cells = line.TrimEnd('\r').Split('\t');
                    if (cells.Length >= 3 && int.TryParse(cells[0], out var id))
                        stickerTextures[id] = cells[2].Trim().ToLowerInvariant();
                }
            if (!files.Exists(@"decal\decal.nxt")) return;
            int carId = -1, variant = -1;
            foreach (var line in Text(files.Read(@"decal\decal.nxt")).Split('\n'))
            {
                var cells = line.TrimEnd('\r').Split('\t');
                // Columns used below: 5 face part, 6 sticker id, 7 flip "x:y", 8 scale "x:y", 9
                // rotation, 10 position "x:y", 11 colour "r:g:b" in 0-255; shorter rows are
                // ignored.
                if (cells.Length < 12) continue;
                // A failed parse sets the id to 0 rather than keeping the previous value, so a
                // malformed first cell starts a group for car 0.
                if (cells[0].Length > 0) { int.TryParse(cells[0], out carId); int.TryParse(cells[1], out variant); }
                // Rows before the first valid car/variant row, or whose sticker cannot be
                // resolved, are skipped.
                if (carId < 0 || variant < 0 || !int.TryParse(cells[6], out int s) || !stickerTextures.TryGetValue(s, out var tex)) continue;
                // Missing parts of a split field read as 0 through F, and an absent flip half
                // means no flip.
                var flip = cells[7].Split(':'); var scale = cells[8].Split(':'); var at = cells[10].Split(':'); var rgb = cells[11].Split(':');
                // Part is clamped to 0..5, where 5 is the whole-sheet entry of the Regions array,
                // so any value indexes it safely. Example colour "255:128:0" becomes (1, 0.502,
                // 0); fewer than three parts gives white.
                int.TryParse(cells[5], out int part);
                var layer = new DecalLayer
                {
                    Texture = tex, Part = Mathf.Clamp(part, 0, SurfaceParts), FlipX = flip.Length > 0 && flip[0] == "1", FlipY = flip.Length > 1 && flip[1] == "1",
                    ScaleX = F(scale, 0), ScaleY = F(scale, 1), Rotation = F(new[] { cells[9] }, 0), X = F(at, 0), Y = F(at, 1),
                    Color = rgb.Length >= 3 ? new Color(F(rgb, 0) / 255f, F(rgb, 1) / 255f, F(rgb, 2) / 255f) : Color.white
                };
                // Rows of one car/variant accumulate into one list in file order, which is also
                // the stamping order.
                if (!decals.TryGetValue((carId, variant), out var list)) decals[(carId, variant)] = list = new List<DecalLayer>();
                list.Add(layer);
            }
        }
        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same on every system locale; an
        /// out-of-range index or bad text yields 0.
        /// </summary>
        static float F(string[] a, int i) => i < a.Length && float.TryParse(a[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0;
        /// <summary>
        /// A leading FF FE byte pair is the UTF-16 little-endian byte order mark, so those files
        /// are decoded as UTF-16 without the mark; anything else goes through Cp949.Decode.
        /// </summary>
        static string Text(byte[] d) => d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE ? System.Text.Encoding.Unicode.GetString(d, 2, d.Length - 2) : Cp949.Decode(d);

        public static bool HasDecal(VehicleInfo car, int index) { Load(); return car != null && decals.ContainsKey((car.UniqueId, index)); }
        /// <summary>
        /// Returns the list held in the table itself, so callers that add to it must copy it first,
        /// as Apply does.
        /// </summary>
        public static List<DecalLayer> Layers(VehicleInfo car, int index) { Load(); return car != null && decals.TryGetValue((car.UniqueId, index), out var l) ? l : null; }

        /// <summary>
        /// Null owner falls back to the first stock paint; a bought paint item (PaintItem &gt;= 0)
        /// found in the shop wins; otherwise the factory colour for the car's table entry and
        /// colour index is used.
        /// </summary>
        public static Color PaintColor(OwnedCar owned)
        {
            if (owned == null) return CarFactory.Paints[0];
            var paint = owned.PaintItem >= 0 ? ShopData.Paints.Find(x => x.UniqueId == owned.PaintItem) : null;
            return paint != null ? paint.Color : CarFactory.FactoryColor(GameTables.Car(owned.VehicleIndex), owned.Color);
        }

        // Paints the body with its colour, decal and mark, then applies any window tint part.
        public static void Apply(GameObject car, VehicleInfo v, OwnedCar owned, Color? paintOverride = null, string markOwner = null)
        {
            var color = paintOverride ?? PaintColor(owned);
            // A decal part supplies both the variant used to look up layers and the variant number
            // passed on to PaintWith; with no decal part, variant 0 is passed.
            var layer = PartsCatalog.Effective(v, owned, PartSlot.Decal);
            var numbers = layer != null ? Layers(v, layer.Variant) : null;
            var profile = PlayerProfile.Current;
            // Your own car wears your mark; a clone wears its owner's.
            if (markOwner == null && profile != null && owned != null && owned == profile.Car && CustomMarks.Own())
                markOwner = profile.Name;
            if (markOwner != null && CustomMarks.Resolve(CustomMarks.Key(markOwner)))
            {
                // The mark layers are appended to a copy so the cached layer list from the decal
                // table is not altered for every car using that variant.
                numbers = numbers != null ? new List<DecalLayer>(numbers) : new List<DecalLayer>();
                numbers.AddRange(MarkLayers(markOwner));
            }
            // Neither a decal nor a mark means an empty or null list, and PaintWith then only
            // applies the flat colour.
            PaintWith(car, v, color, layer != null ? layer.Variant : 0, numbers, false);

            // Purchasable tint applies even on decal-less cars; absent Tint part requests no change.
            var tint = PartsCatalog.Effective(v, owned, PartSlot.Tint);
            if (tint != null)
                foreach (var r in car.GetComponentsInChildren<Renderer>(true))
                {
                    // Only renderers whose material name starts with "window:" are tinted.
                    var m = r.sharedMaterial;
                    if (!m || !m.name.StartsWith("window:")) continue;
                    // A material already suffixed " tint" is reused, so repeated Apply calls do
                    // not stack new copies; otherwise a tracked copy is made.
                    var tinted = m.name.EndsWith(" tint") ? m : OwnedAssets.Track(car, new Material(m) { name = m.name + " tint" });
                    var c = tint.Tint;
                    // A fully opaque tint colour gets the window's own alpha, raised to at least
                    // 0.85: a window at alpha 0.5 with tint alpha 1 ends at 0.85.
                    if (c.a >= 0.999f) c.a = Mathf.Max(m.color.a, 0.85f);
                    tinted.SetColor("_Color", c);
                    r.sharedMaterial = tinted;
                }
        }

        // Two stamps of the driver's mark, on body faces 1 and 2.
        public static List<DecalLayer> MarkLayers(string driver)
        {
            var key = CustomMarks.Key(driver);
            // Parts 1 and 2 are the +x and -x faces in Regions, so the mark appears on both sides
            // of the car.
            int[] parts = { 1, 2 };
            var layers = new List<DecalLayer>();
            foreach (var p in parts)
                layers.Add(new DecalLayer { Texture = key, Part = p, ScaleX = 14, ScaleY = 14, X = 500, Y = 520, Color = Color.white, Exact = true });
            return layers;
        }

        // Decals are stamped on each face's UV patch of one shared render target, which replaces
        // the car_color texture on every painted renderer.
        static void PaintWith(GameObject car, VehicleInfo v, Color color, int decalVariant, List<DecalLayer> layers, bool exactDecalColor)
        {
            // With nothing to stamp, or no vehicle info for the region lookup, the body just gets
            // the plain colour.
            if (layers == null || layers.Count == 0 || v == null) { CarFactory.ApplyPaint(car, color); return; }
            var painted = new List<Renderer>();
            foreach (var r in car.GetComponentsInChildren<Renderer>(true))
            {
                var m = r.sharedMaterial;
                var t = m ? m.GetTexture("_MainTex") : null;
                if (!t) continue;
                // A body renderer is one whose main texture is named car_color or is already a
                // render texture from an earlier paint, so a car can be repainted.
                if (t.name.ToLowerInvariant().Contains("car_color") || t is RenderTexture) painted.Add(r);
            }
            // The composed texture is registered with the car, so it is released together with the
            // car object.
            var rt = OwnedAssets.Track(car, Compose(color, v.UniqueId, decalVariant, layers, Regions(car, painted), exactDecalColor));
            var oldTargets = new HashSet<RenderTexture>();
            foreach (var r in painted)
            {
                var m = r.sharedMaterial;
                // Earlier targets are collected, not released here, because several renderers can
                // share one; they are released after every renderer has switched away.
                if (m.GetTexture("_MainTex") is RenderTexture old && old != rt) oldTargets.Add(old);
                // A material already suffixed " paint" belongs to this car from an earlier pass
                // and is updated in place; shared originals are copied first.
                var paint = m.name.EndsWith(" paint") ? m : OwnedAssets.Track(car, new Material(m) { name = m.name + " paint" });
                // Scale and offset are reset because the composed texture maps the UV sheet one to
                // one.
                paint.SetTexture("_MainTex", rt); paint.SetTextureScale("_MainTex", Vector2.one); paint.SetTextureOffset("_MainTex", Vector2.zero);
                // The paint colour is already baked into the texture, so the material tint is set
                // to white to keep it from being applied twice.
                paint.SetColor("_Color", Color.white);
                // Shaders with _MaterialColor take the paint colour there.
                if (paint.HasProperty("_MaterialColor")) paint.SetColor("_MaterialColor", color);
                r.sharedMaterial = paint;
            }
            // Runs only after all renderers point at the new texture, so nothing is left showing a
            // released target.
            foreach (var old in oldTargets) OwnedAssets.Release(car, old);
        }

        public static void ApplyRealMatch(GameObject car, VehicleInfo v, Pvp.RealMatchLook look)
        {
            if (!car) return;
            // An unknown paint index wraps into the stock palette: with 8 stock paints, index -10
            // gives |−10| % 8 = 2.
            var color = VehicleColors.TryGet(VehicleColors.Table.Paint, look.Color, out var paint)
                ? paint
                : CarFactory.Paints[Mathf.Abs(look.Color) % CarFactory.Paints.Length];
            // Decal 0 or less means none; the value is used both to find layers and as the variant
            // number passed to PaintWith.
            var layers = look.Decal > 0 ? Layers(v, look.Decal) : null;
            var exactDecalColor = false;
            if (layers != null && VehicleColors.TryGet(VehicleColors.Table.Decal, look.DecalColor, out var ink))
            {
                // A matched decal ink makes every layer use that colour at full alpha and turns
                // off the light-paint darkening in Compose.
                exactDecalColor = true;
                layers = layers.Select(l => { l.Color = new Color(ink.r, ink.g, ink.b, 1f); return l; }).ToList();
            }
            PaintWith(car, v, color, look.Decal, layers, exactDecalColor);
            if (VehicleColors.TryGet(VehicleColors.Table.Neon, look.Neon, out var neon))
                AttachNeon(car, v, neon);
        }

        // Loads the model's neon kit tinted with the given colour. Replaces any neon
        // already on the body so a kit swap shows immediately.
        public static GameObject AttachNeon(GameObject car, VehicleInfo v, Color color)
        {
            var files = DriftCityData.Files;
            // The neon model file is chosen by the vehicle's ModelBase; with no vehicle info, no
            // data files or no such file, nothing is attached and null is returned.
            string path = v != null ? $@"vehicle\neon\neon_{v.ModelBase}.nif" : null;
            if (!car || path == null || files == null || !files.Exists(path)) return null;
            // The neon root is found by the fixed child name "Neon" set below, which is what lets
            // a later call find and remove it.
            var stale = car.transform.Find("Neon");
            if (stale) UnityEngine.Object.Destroy(stale.gameObject);
            var neon = new NifSceneBuilder().Load(path, car.transform);
            neon.name = "Neon";
            foreach (var r in neon.GetComponentsInChildren<Renderer>(true))
            {
                // Each renderer gets its own tracked material copy so the colour does not leak to
                // other cars sharing the model's material.
                var m = OwnedAssets.Track(car, new Material(r.sharedMaterial));
                m.SetColor("_Color", color);
                // Unlit neon materials are switched to emissive colour.
                if (m.HasProperty("_Unlit") && m.GetFloat("_Unlit") > 0.5f)
                {
                    // Unlit materials are switched to lit with the colour moved to emission and a
                    // black base colour that keeps the alpha, so the glow comes from emission
                    // rather than from lighting.
                    m.SetFloat("_Unlit", 0f); m.SetFloat("_UseVertexColor", 0f);
                    m.SetColor("_EmissionColor", color); m.SetColor("_AmbientColor", Color.black);
                    m.SetColor("_Color", new Color(0, 0, 0, color.a));
                }
                // Neon strips do not cast shadows.
                r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // A point light under the neon root, 0.15 up in its local space, casts the colour onto
            // the ground around the car.
            var light = new GameObject("Neon Light").AddComponent<Light>();
            light.transform.SetParent(neon.transform, false);
            light.transform.localPosition = new Vector3(0, 0.15f, 0);
            light.type = LightType.Point; light.color = color; light.range = 4.5f; light.intensity = 2.2f;
            return neon;
        }

        // Faces 0-4 (top, +x, -x, +z, -z) get the UV bounds of the body triangles facing that way;
        // entry SurfaceParts covers the whole sheet and stands in for any face not found.
        const int SurfaceParts = 5;
        /// <summary>
        /// Face rectangles per mesh instance id, shared by every car using that mesh, so each mesh
        /// is scanned once per session.
        /// </summary>
        static readonly Dictionary<int, Rect[]> regionCache = new Dictionary<int, Rect[]>();

        static Rect[] Regions(GameObject car, List<Renderer> painted)
        {
            // Faces are measured on the painted mesh with the most vertices, taken as the main
            // body shell.
            var filter = painted.Select(r => r.GetComponent<MeshFilter>()).Where(f => f && f.sharedMesh).OrderByDescending(f => f.sharedMesh.vertexCount).FirstOrDefault();
            var regions = new Rect[SurfaceParts + 1];
            regions[SurfaceParts] = new Rect(0, 0, 1, 1);
            // With no usable mesh, every face gets the whole UV sheet.
            if (!filter)
            {
                for (int i = 0; i < SurfaceParts; i++) regions[i] = regions[SurfaceParts];
                return regions;
            }
            var mesh = filter.sharedMesh;
            if (regionCache.TryGetValue(mesh.GetInstanceID(), out var cached)) return cached;
            var verts = mesh.vertices; var uvs = mesh.uv; var tris = mesh.triangles;
            var min = new Vector2[SurfaceParts]; var max = new Vector2[SurfaceParts]; var found = new bool[SurfaceParts];
            // Vertices are brought into the car root's local space so "up" and the x/z sides are
            // judged against the car rather than the mesh node.
            var toCar = car.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            // If the UV count differs from the vertex count the loop does not run, and every face
            // falls back to the whole sheet.
            for (int g = 0; g + 2 < tris.Length && uvs.Length == verts.Length; g += 3)
            {
                var a = toCar.MultiplyPoint3x4(verts[tris[g]]); var b = toCar.MultiplyPoint3x4(verts[tris[g + 1]]); var c = toCar.MultiplyPoint3x4(verts[tris[g + 2]]);
                // Triangles with near-zero area have no reliable normal and are skipped.
                var n = Vector3.Cross(b - a, c - a); if (n.sqrMagnitude < 1e-12f) continue;
                n.Normalize();
                float nx = Mathf.Abs(n.x), ny = Mathf.Abs(n.y), nz = Mathf.Abs(n.z);
                // A unit normal with y above 0.75 is top (0); otherwise a dominant x above 0.75
                // gives 1 or 2 and a dominant z gives 3 or 4. Example: (0, 0.8, 0.6) is top and
                // (0.8, 0.6, 0) is +x; slanted or downward triangles return -1 and add nothing.
                int side = n.y > 0.75f && ny > 0 ? 0 : nx > 0.75f && nx > nz ? (n.x > 0 ? 1 : 2) : nz > 0.75f && nz > nx ? (n.z > 0 ? 3 : 4) : -1;
                if (side < 0) continue;
                for (int k = 0; k < 3; k++)
                {
                    var uv = uvs[tris[g + k]];
                    // The first UV seen for a face sets both bounds; later ones only widen them,
                    // so each face ends with the bounding box of all its triangles' UVs.
                    if (!found[side]) { min[side] = max[side] = uv; found[side] = true; }
                    else { min[side] = Vector2.Min(min[side], uv); max[side] = Vector2.Max(max[side], uv); }
                }
            }
            // A face with no matching triangles uses the whole-sheet entry, so any part index
            // gives a valid rectangle.
            for (int i = 0; i < SurfaceParts; i++) regions[i] = found[i] ? Rect.MinMaxRect(min[i].x, min[i].y, max[i].x, max[i].y) : regions[SurfaceParts];
            regionCache[mesh.GetInstanceID()] = regions;
            return regions;
        }

        static RenderTexture Compose(Color paint, int car, int decal, List<DecalLayer> layers, Rect[] regions, bool exactColor = false)
        {
            // The key only labels the texture; each call creates a new texture.
            string key = $"{car}:{decal}:{ColorUtility.ToHtmlStringRGB(paint)}";
            if (!stamp) stamp = new Material(Shader.Find("Sprites/Default"));
            // 1024 square with mipmaps so the decals stay smooth at distance; clamping keeps
            // stamps at the sheet edge from wrapping to the opposite side.
            var rt = new RenderTexture(1024, 1024, 0, RenderTextureFormat.ARGB32) { name = "car_color decal " + key, useMipMap = true, autoGenerateMips = true };
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            // The pixel matrix maps 0..1 to the target, so vertices below are given directly in UV
            // coordinates; the clear lays down the base paint.
            var old = RenderTexture.active; RenderTexture.active = rt; GL.Clear(true, true, paint); GL.PushMatrix(); GL.LoadPixelMatrix(0, 1, 0, 1);
            // On light paints, ordinary decals are darkened so they stay visible.
            bool lightPaint = paint.r * .299f + paint.g * .587f + paint.b * .114f > .55f;
            foreach (var l in layers)
            {
                // A resolved custom mark image takes precedence over a UI texture of the same
                // name; layers with neither are skipped.
                var tex = CustomMarks.Resolve(l.Texture) ?? UiAssets.Texture(l.Texture);
                if (!tex) continue;
                stamp.mainTexture = tex; stamp.SetPass(0);
                // A face more than 1.2 times taller than wide is treated as vertical: the decal is
                // turned 90 degrees and sized against the height.
                var r = regions[l.Part]; var vertical = r.height > r.width * 1.2f && l.Part != 5;
                float width = vertical ? r.height : r.width;
                // ScaleX is a percentage of the face's width; part 5 covers the whole sheet.
                float h = l.Part == 5 ? 0.5f : l.ScaleX / 100f * width * 0.5f;
                // The half-height keeps the image's aspect ratio: a 256×128 texture with h 0.1
                // gives v 0.05. Part 5 instead covers the whole sheet.
                float v = l.Part == 5 ? 0.5f : h * tex.height / Mathf.Max(1, tex.width);
                var q = Quaternion.Euler(0, 0, l.Rotation + (vertical ? 90 : 0));
                // X and Y are per-mille of the face, X from its left edge and Y down from its top
                // edge, since UV y grows upward.
                var center = l.Part == 5 ? new Vector2(0.5f, 0.5f) : new Vector2(r.min.x + l.X / 1000 * r.width, r.max.y - l.Y / 1000 * r.height);
                Vector2 P(float x, float y) { var p = q * new Vector3(x, y, 0); return center + new Vector2(p.x, p.y); }
                // Flipping swaps the texture coordinates on the quad's left/right or top/bottom
                // corners instead of moving the vertices.
                float ls = l.FlipX ? 1 : 0, rs = l.FlipX ? 0 : 1, bs = l.FlipY ? 0 : 1, ts = l.FlipY ? 1 : 0;
                // On light paints ordinary layers are multiplied by about 0.13, which nearly
                // blacks them out; exact ink, exact layers and whole-sheet layers keep their
                // colour.
                GL.Begin(GL.QUADS); GL.Color(!exactColor && !l.Exact && l.Part != 5 && lightPaint ? l.Color * new Color(.13f, .13f, .15f, 1) : l.Color);
                // Corners go top-left, top-right, bottom-right, bottom-left, rotated about the
                // centre, forming one quad.
                var p0 = P(-h, v); GL.TexCoord2(ls, bs); GL.Vertex3(p0.x, p0.y, 0);
                var p1 = P(h, v); GL.TexCoord2(rs, bs); GL.Vertex3(p1.x, p1.y, 0);
                var p2 = P(h, -v); GL.TexCoord2(rs, ts); GL.Vertex3(p2.x, p2.y, 0);
                var p3 = P(-h, -v); GL.TexCoord2(ls, ts); GL.Vertex3(p3.x, p3.y, 0);
                GL.End();
            }
            // The previously active render target is restored so later rendering is not redirected
            // into this texture.
            GL.PopMatrix(); RenderTexture.active = old;
            return rt;
        }
    }
}
