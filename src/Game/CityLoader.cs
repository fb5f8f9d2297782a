/*
 * Builds a city's scene as a Unity coroutine, one stage at a time: terrain cells from terrain0.lf,
 * building blocks from blockobj0.lbf, optional ground shadows, road markings and guard rails,
 * invisible collision walls, and instanced props. Each NIF becomes GameObjects under one Root.
 * Every loop shares a single per-frame time budget, and it reports progress and yields once that
 * budget is spent, so the caller must keep stepping Load until it ends. Each switch is read only
 * when its stage is reached. After the geometry is placed, the active renderers give WorldBounds,
 * and the terrain's minimum corner anchors the optional CityStreaming window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Drives a city's staged load behind a progress callback, for the game's
    /// loading screen.
    ///
    /// It works in small chunks: every loaded file is timed, and the loader
    /// yields once the frame's budget is spent so the engine keeps drawing.
    ///
    /// Subsystems are configurable because not every caller wants all of them.
    /// </summary>
    public sealed class CityLoader
    {
        /// <summary>
        /// Used as the path prefix for every file Load reads, for example "{City}\\terrain0.lf".
        /// </summary>
        public string City;
        public GameObject Root { get; private set; }
        /// <summary>
        /// These counters fill in as Load runs and nothing resets them, so a second Load on the
        /// same instance adds to them. GroundShadowPieces is the shadow root's direct child count.
        /// </summary>
        public int TerrainCells, Blocks, PropInstances, GroundShadowPieces;
        /// <summary>
        /// Gates colliders on terrain, blocks and guard rails, the hitwall stage, and breakable
        /// prop effects. When it is off, the rails are also raised 2cm and cast no shadows.
        /// </summary>
        public bool Colliders = true;
        public bool Props = true;
        public bool GroundShadows = true;
        /// <summary>
        /// When this is off, Window stays null.
        /// </summary>
        public bool Streaming = true;

        /// <summary>The bounds of <see cref="Root"/>'s active renderers.</summary>
        public Bounds WorldBounds { get; private set; }
        /// <summary>
        /// Set only at the end of Load, and only when Streaming is on.
        /// </summary>
        public CityStreaming Window { get; private set; }
        /// <summary>Seconds of work per frame before the load yields.</summary>
        public float FrameBudgetSeconds = 0.05f;

        /// <summary>
        /// Only stores the name; no file is read until Load runs.
        /// </summary>
        public CityLoader(string city)
        {
            City = city;
        }

        /// <summary>shadow.dat wraps a NIF: a 4-byte stamp, 8 more bytes for newer stamps, then a 32-bit count, then the NIF. Returns the NIF's offset, or -1.</summary>
        public static int ShadowDatNifOffset(byte[] d, out uint stamp, out int count)
        {
            // The outs are zeroed first, so an early -1 return leaves stamp and count at 0.
            stamp = 0;
            count = 0;
            // 16 bytes is the longest header: a 4-byte stamp, 8 extra bytes and a 4-byte count.
            if (d == null || d.Length < 16) return -1;
            stamp = BitConverter.ToUInt32(d, 0);
            int off = 4;
            // With a stamp above 0x20060620 the count is read at offset 12 and the NIF starts at
            // 16. Otherwise the count sits at 4 and the NIF at 8.
            if (stamp > 0x20060620) off += 8;
            count = BitConverter.ToInt32(d, off);
            off += 4;
            // Returns -1 when CityFormats.IsNif does not accept the bytes at the computed offset.
            return CityFormats.IsNif(d, off) ? off : -1;
        }

        /// <summary>
        /// Returns null when fs is null, the file is absent, no NIF is found, or the build throws.
        /// The last two cases also log a warning.
        /// </summary>
        public static GameObject LoadGroundShadows(GameFileSystem fs, string city, Transform parent)
        {
            string rel = city + "\\main\\shadow.dat";
            if (fs == null || !fs.Exists(rel)) return null;
            var d = fs.Read(rel);
            int off = ShadowDatNifOffset(d, out _, out int count);
            if (off < 0) { Debug.LogWarning($"Drift City: {rel} has no NIF"); return null; }
            // Copies the bytes from the offset to the end of the file, so the builder sees the NIF
            // starting at byte 0.
            var nif = new byte[d.Length - off];
            Buffer.BlockCopy(d, off, nif, 0, nif.Length);
            GameObject root;
            try
            {
                // Colliders are off: the shadows are only drawn.
                root = new NifSceneBuilder { AddColliders = false, LogErrors = false }.LoadBytes(nif, city + "\\main\\shadow.nif", parent);
            }
            catch (Exception e) { Debug.LogWarning($"Drift City: {rel}: {e.Message}"); return null; }
            root.name = "Ground Shadows";
            // The shadows sit 3cm above the ground.
            root.transform.localPosition += new Vector3(0, 0.03f, 0);

            // Each renderer neither casts nor receives shadows. Because sharedMaterial is edited,
            // the gray reaches every renderer that shares that material.
            foreach (var rr in root.GetComponentsInChildren<Renderer>())
            {
                rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rr.receiveShadows = false;
                var m = rr.sharedMaterial;
                if (m)
                {
                    var gray = new Color(0.5f, 0.5f, 0.5f, 1);
                    m.SetColor("_Color", gray);
                    m.SetColor("_AmbientColor", gray);
                }
            }
            // The logged count is the header's count, not the number of objects built.
            Debug.Log($"Drift City: {rel}: {count} shadow pieces");
            return root;
        }

        /// <summary>progress(0..1, label) is called as the load advances.</summary>
        public IEnumerator Load(Transform parent, Action<float, string> progress)
        {
            // Taken without a null check; every later read in Load goes through it.
            var fs = DriftCityData.Files;
            Root = new GameObject($"City {City}");
            // Passing false keeps the local transform, so Root sits at the parent's origin.
            if (parent) Root.transform.SetParent(parent, false);

            // t0 times the whole load for the final log. frameStart is restarted by BudgetSpent
            // each time it returns true.
            float t0 = Time.realtimeSinceStartup;
            float frameStart = Time.realtimeSinceStartup;

            // True once this frame's budget is spent; starts the next frame's clock.
            bool BudgetSpent() { if (Time.realtimeSinceStartup - frameStart < FrameBudgetSeconds) return false; frameStart = Time.realtimeSinceStartup; return true; }

            // -------- terrain: one NIF per grid cell --------
            progress?.Invoke(0.02f, "terrain");
            // Yields right after reporting, so the label can be drawn before the parse blocks.
            yield return null;
            // lf outlives the terrain stage: props use Cells, Cols and Rows, and streaming uses
            // CellSize.
            var lf = CityTerrain.Parse(fs.Read($"{City}\\terrain0.lf"));
            var tRoot = new GameObject("Terrain").transform;
            tRoot.SetParent(Root.transform, false);
            // One builder serves both terrain and blocks, with colliders following the Colliders
            // switch.
            var builder = new NifSceneBuilder { AddColliders = Colliders, LogErrors = false };
            for (int i = 0; i < lf.Cells.Count; i++)
            {
                var c = lf.Cells[i];
                builder.LoadBytes(CityFormats.Slice(lf.Data, c.pos), $"{City}\\terrain\\cell_{c.id}.nif", tRoot);
                TerrainCells++;
                // Terrain reports 0.02 to 0.35. With 200 cells, a yield after i=99 reports
                // 0.02+0.33*99/200 ≈ 0.183.
                if (BudgetSpent()) { progress?.Invoke(0.02f + 0.33f * i / lf.Cells.Count, "terrain"); yield return null; }
            }
            // Drops the raw terrain bytes while keeping the cell table.
            lf.Data = null;

            // -------- buildings: one NIF per block --------
            progress?.Invoke(0.35f, "buildings");
            yield return null;
            var blockObj = fs.Read($"{City}\\blockobj0.lbf");
            // Gives the regions of blockObj that hold one block NIF each; each region is sliced
            // out in turn.
            var blocks = CityFormats.BlockNifs(blockObj);
            var bRoot = new GameObject("Blocks").transform;
            bRoot.SetParent(Root.transform, false);
            for (int i = 0; i < blocks.Count; i++)
            {
                builder.LoadBytes(CityFormats.Slice(blockObj, blocks[i]), $"{City}\\obj\\block_{i}.nif", bRoot);
                Blocks++;
                // Buildings report from 0.35 up to 0.70.
                if (BudgetSpent()) { progress?.Invoke(0.35f + 0.35f * i / blocks.Count, "buildings"); yield return null; }
            }
            blockObj = null; // don't hang on to it

            if (GroundShadows)
            {
                var shadows = LoadGroundShadows(fs, City, Root.transform);
                if (shadows) GroundShadowPieces = shadows.transform.childCount;
                // Yields after the shadows whether or not the budget is spent.
                yield return null;
            }

            // -------- road markings and rails, one NIF per cell --------
            foreach (var (table, label, collide) in new[] {
                     ("lane0.llf",      "Road Markings", false),
                     ("guardrail0.lgf", "Guard Rails",   Colliders)})
            {
                // Either table may be missing; a missing table is skipped without a warning.
                var rel = $"{City}\\{table}";
                if (!fs.Exists(rel)) continue;
                var tab = fs.Read(rel);
                var sRoot = new GameObject(label).transform; sRoot.SetParent(Root.transform, false);
                // Only a non-colliding set is raised, by 2cm: the road markings, and the rails when
                // Colliders is off. That keeps it just under the 3cm ground shadows.
                if (!collide) sRoot.localPosition = new Vector3(0, 0.02f, 0);
                // A fresh builder per table, because the collider setting differs between the two.
                var sb = new NifSceneBuilder { AddColliders = collide, LogErrors = false };
                // Splits the table into sections whose Name goes into each NIF's path, for example
                // "lane0_<name>.nif".
                var secs = CityFormats.CellStream(tab, 512);
                for (int i = 0; i < secs.Count; i++)
                {
                    var mr = sb.LoadBytes(CityFormats.Slice(tab, secs[i]), $"{City}\\main\\{Path.GetFileNameWithoutExtension(table)}_{secs[i].Name}.nif", sRoot);
                    foreach (var r in mr.GetComponentsInChildren<Renderer>())
                        r.shadowCastingMode = collide ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Progress stays at 0.70 for this whole stage.
                    if (BudgetSpent()) { progress?.Invoke(0.70f, label.ToLowerInvariant()); yield return null; }
                }
            }

            // hitwall: invisible collision walls, never rendered.
            if (Colliders && fs.Exists($"{City}\\main\\hitwall.nif"))
            {
                // Loaded by path rather than from bytes. Every renderer, inactive ones included,
                // is disabled, so only its colliders remain.
                var hw = new NifSceneBuilder { AddColliders = true, LogErrors = false }.Load($"{City}\\main\\hitwall.nif", Root.transform);
                hw.name = "Invisible Walls";
                foreach (var r in hw.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }

            // -------- props --------
            if (Props && fs.Exists($"{City}\\modeltable0.lof") && fs.Exists($"{City}\\main\\object0.loi"))
            {
                progress?.Invoke(0.70f, "objects");
                yield return null;
                var lof = fs.Read($"{City}\\modeltable0.lof");
                // Prefers modeltable.nxt and falls back to {City}.xlt. If neither exists, models
                // is empty, no instance finds a template, and no prop is placed.
                var xltRel = fs.Exists($"{City}\\modeltable.nxt") ? $"{City}\\modeltable.nxt" : $"{City}\\{City}.xlt";
                var models = fs.Exists(xltRel) ? CityFormats.ModelsById(lof, fs.Read(xltRel)) : new Dictionary<int, EmbeddedNif>();
                // The second argument is the terrain grid's Cols*Rows, or int.MaxValue when the
                // terrain had no cells.
                var insts = CityFormats.Instances(fs.Read($"{City}\\main\\object0.loi"),
                    lf.Cells.Count == 0 ? int.MaxValue : lf.Cols * lf.Rows);

                // Caches one template per model id, null included for unknown or failing models,
                // so each model is parsed at most once and a failing one is not retried.
                var mesh = new Dictionary<int, GameObject>();
                var templates = new GameObject("Prop Templates");
                templates.SetActive(false);   // source prefabs are never rendered - the instances are
                templates.transform.SetParent(Root.transform, false);
                var oRoot = new GameObject("Props").transform; oRoot.SetParent(Root.transform, false);
                var pb = new NifSceneBuilder { AddColliders = false, LogErrors = false };
                // With Colliders off the map is empty, so no prop is made breakable.
                var effects = Colliders ? GameEffects.PropEffectIds(City) : new Dictionary<int, int>();
                for (int i = 0; i < insts.Count; i++)
                {
                    var inst = insts[i];
                    if (!mesh.TryGetValue(inst.Model, out var m))
                    {
                        m = null;
                        if (models.TryGetValue(inst.Model, out var nif))
                        {
                            try { m = pb.LoadBytes(CityFormats.Slice(lof, nif), $"{City}\\obj\\{nif.Name}", templates.transform); }
                            catch (Exception e) { Debug.LogWarning($"{City} model {nif.Name}: {e.Message}"); }
                        }
                        mesh[inst.Model] = m;
                    }
                    // Unity's bool test skips both null and destroyed templates.
                    if (!m) continue;
                    // The clone is placed under the active Props root, so it is drawn even though
                    // its template sits under the inactive Prop Templates object.
                    var o = UnityEngine.Object.Instantiate(m, oRoot);
                    o.transform.localPosition = DriftCityData.ToUnity(inst.Translation);
                    o.transform.localRotation = DriftCityData.ToUnity(inst.Rotation);
                    // A zero or negative scale becomes 1; for example 0 gives 1 and 2.5 stays 2.5.
                    o.transform.localScale = Vector3.one * (inst.Scale > 0 ? inst.Scale : 1);
                    if (effects.TryGetValue(inst.Model, out var fxId)) GameEffects.MakeBreakable(o, fxId);
                    PropInstances++;
                    // Props report from 0.70 up to 0.98.
                    if (BudgetSpent()) { progress?.Invoke(0.70f + 0.28f * i / insts.Count, "objects"); yield return null; }
                }
            }

            // Extents come from the actual renderers.
            var renderers = Root.GetComponentsInChildren<Renderer>();
            // With no renderers, WorldBounds keeps its default of zero-size bounds at the origin.
            if (renderers.Length > 0)
            {
                // The bounds grow outward from the first renderer's bounds.
                var wb = renderers[0].bounds;
                foreach (var rr in renderers)
                    if (rr.gameObject.activeInHierarchy) wb.Encapsulate(rr.bounds);
                WorldBounds = wb;
            }

            if (Streaming)
            {
                // Takes renderers under the terrain root only, so blocks and props do not move the
                // grid origin.
                var cellChildren = tRoot.GetComponentsInChildren<Renderer>();   // terrain only
                // Falls back to the whole city's minimum x and z when there is no terrain.
                var origin = new Vector2(WorldBounds.min.x, WorldBounds.min.z);
                // The terrain's own extent is the grid's origin when there is terrain.
                if (cellChildren.Length > 0)
                {
                    float mx = float.MaxValue, mz = float.MaxValue;
                    // Takes the smallest x and z over all terrain renderers.
                    foreach (var r in cellChildren) { mx = Mathf.Min(mx, r.bounds.min.x); mz = Mathf.Min(mz, r.bounds.min.z); }
                    origin = new Vector2(mx, mz);
                }
                // The cell size comes from the terrain file, even when it had no cells.
                Window = CityStreaming.Attach(Root, lf.CellSize, origin);
            }
            progress?.Invoke(1f, "done");
            // Logs the elapsed real time since t0 with one decimal.
            Debug.Log($"Drift City: {City} loaded in {Time.realtimeSinceStartup - t0:F1}s: " +
                      $"{TerrainCells} terrain cells, {Blocks} blocks, {PropInstances} props");
        }
    }
}
