/*
 * Splits a city's renderers into a square grid on the X–Z plane and, whenever the camera moves to
 * another cell or the range changes, turns off the renderers of cells outside the window around
 * it. Renderers that come back into view fade in. This is done either per renderer, through a
 * property block value that falls from 1 to 0, or per cell, through an alpha table sent to shaders
 * as global values. Collect builds the cells. Apply hides and shows them. UpdateFade, run from
 * LateUpdate every frame, tests them against the camera frustum and drives the fades. Both fade
 * paths are on only while the applied range is at least FadeMinRange.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace DriftCity.Game
{
    /// <summary>
    /// Shows and hides a city's renderers by grid cell around the camera, and
    /// fades renderers in when they come back into view.
    /// </summary>
    public sealed class CityStreaming : MonoBehaviour
    {
        public float CellSize = 200f;
        public Vector2 Origin;
        public int RangeOverride = -1;

        /// <summary>
        /// Fades last 1/FadeRate = 0.2 s.
        /// </summary>
        public const float FadeRate = 5f;
        /// <summary>
        /// A cell or renderer has to be out of view for more than this many seconds before it fades
        /// in again.
        /// </summary>
        public const float FadeRestart = 2f;
        public const int FadeMinRange = 3;

        /// <summary>
        /// Renderers whose own fade is running, each stored as its cell and its index in that cell.
        /// </summary>
        private readonly List<(Cell cell, int i)> fadingObjs = new();

        private readonly Dictionary<Vector2Int, Cell> cells = new();
        /// <summary>
        /// Set to a cell no position maps to, so the next LateUpdate always calls Apply.
        /// </summary>
        private Vector2Int current = new(int.MinValue, int.MinValue);
        private int appliedRange = -1;
        private bool appliedEnabled = true;
        private bool first = true;
        private readonly Plane[] planes = new Plane[6];

        /// <summary>
        /// Room for an 11 × 11 window, the largest possible, because UpdateFade clamps the range to
        /// 5.
        /// </summary>
        private static readonly float[] fadeAlpha = new float[11 * 11];
        private static readonly int FadeOnId = Shader.PropertyToID("_DCFadeOn");
        private static readonly int FadeGridId = Shader.PropertyToID("_DCFadeGrid");
        private static readonly int FadeWinId = Shader.PropertyToID("_DCFadeWin");
        private static readonly int FadeAlphaId = Shader.PropertyToID("_DCFadeAlpha");

        public static bool Enabled = true;
        public static bool FadeEnabled = true;
        public static float ForceFadeAlpha = -1f;

        /// <summary>Fade each renderer on its own instead of whole cells.</summary>
        public static bool PerObject = true;

        private double fadeUpdateMs;
        private bool fadeUploaded;
        private MaterialPropertyBlock mpb;
        private static readonly int ObjFadeId = Shader.PropertyToID("_DCObjFadeOut");

        public double FadeUpdateMs => fadeUpdateMs;

        /// <summary>
        /// A positive RangeOverride takes the place of the game option.
        /// </summary>
        public int Range => RangeOverride > 0 ? RangeOverride : GameOptions.VisibleRange;
        public int RendererCount { get; private set; }
        public int VisibleCount { get; private set; }
        public Vector2Int CurrentCell => current;

        /// <summary>
        /// Origin.y is the Z origin. For example, with CellSize 200 and Origin (0,0), x = -50 gives
        /// column -1 and x = 450 gives column 2.
        /// </summary>
        public Vector2Int CellOf(Vector3 p) => new(
            Mathf.FloorToInt((p.x - Origin.x) / CellSize),
            Mathf.FloorToInt((p.z - Origin.y) / CellSize));

        /// <summary>A cell is visible when it lies in the square of r cells around the center.</summary>
        public static bool InWindow(Vector2Int cell, Vector2Int center, int r) =>
            Mathf.Abs(cell.x - center.x) <= r && Mathf.Abs(cell.y - center.y) <= r;

        /// <summary>
        /// r is clamped to 1..5, so r = 1 gives 100, r = 3 gives 500, and r = 5 or more gives 900.
        /// </summary>
        public static float ActorDrawDistance(int r) =>
            (Mathf.Clamp(r, 1, 5) - 1) * 200f + 100f;

        public static CityStreaming Attach(GameObject root, float cellSize, Vector2 origin)
        {
            var s = root.AddComponent<CityStreaming>();
            // A size of 1 or less falls back to 200.
            s.CellSize = cellSize > 1f ? cellSize : 200f;
            s.Origin = origin;
            s.Collect(root);
            return s;
        }

        public void Collect(GameObject root)
        {
            // Renderers hidden by the old grid are shown again before it is cleared, or they would
            // stay hidden with no cell left to manage them.
            ShowHidden();
            cells.Clear();
            RendererCount = 0;
            // Only active renderers are collected. Each one goes into the cell that holds its
            // bounds centre, and that cell's Bounds grows to enclose it.
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                var key = CellOf(r.bounds.center);
                if (!cells.TryGetValue(key, out var c))
                    cells[key] = c = new Cell { Bounds = r.bounds };
                else c.Bounds.Encapsulate(r.bounds);
                c.Renderers.Add(r);
                RendererCount++;
            }
            foreach (var c in cells.Values)
            {
                var n = c.Renderers.Count;
                c.RBounds = new Bounds[n];
                c.RSeen = new float[n];
                c.RFade = new float[n];
                for (var i = 0; i < n; i++)
                {
                    c.RBounds[i] = c.Renderers[i].bounds;
                    // -100 lies far in the past, so no renderer counts as still fading when the
                    // first fade starts.
                    c.RFade[i] = -100f;
                }
            }
            ClearObjectFades();
            // Resetting current and first makes the next LateUpdate run Apply, which stamps
            // LastSeen on every cell so they do not all fade in at once.
            current = new Vector2Int(int.MinValue, int.MinValue);
            appliedRange = -1;
            first = true;
            FadesStarted = 0;
        }

        private static float Now => Time.timeSinceLevelLoad;

        public int FadingCount { get; private set; }

        public int FadesStarted { get; private set; }
        public int FadingObjects => fadingObjs.Count;

        private bool Fades => FadeEnabled && Enabled && appliedRange >= FadeMinRange;

        private void StartFade(Cell c)
        {
            // In per-object mode, each renderer of the cell is stamped as seen and starts its own
            // fade. Otherwise the cell's FadeStart drives the alpha table.
            if (PerObject && c.RFade != null)
            {
                var now = Now;
                for (var i = 0; i < c.Renderers.Count; i++)
                {
                    c.RSeen[i] = now;
                    StartObjectFade(c, i);
                }
                return;
            }
            c.FadeStart = Now;
            FadesStarted++;
        }

        private void StartObjectFade(Cell c, int i)
        {
            // A fade that started less than 0.2 s ago is left to finish and is not added to the
            // list a second time.
            if (c.RFade[i] > Now - 1f / FadeRate) return; // still fading
            c.RFade[i] = Now;
            fadingObjs.Add((c, i));
            FadesStarted++;
            // The renderer starts fully faded out.
            SetObjectFade(c.Renderers[i], 1f);
        }

        private void SetObjectFade(Renderer r, float fadeOut)
        {
            if (!r) return;
            mpb ??= new MaterialPropertyBlock();
            // The existing block is read first, so other properties already set on the renderer
            // are kept.
            r.GetPropertyBlock(mpb);
            mpb.SetFloat(ObjFadeId, fadeOut);
            r.SetPropertyBlock(mpb);
        }

        private void ClearObjectFades()
        {
            foreach (var (c, i) in fadingObjs)
            {
                // The index check covers a cell whose renderer list has shrunk since the entry was
                // added.
                if (i < c.Renderers.Count) SetObjectFade(c.Renderers[i], 0f);
            }
            fadingObjs.Clear();
        }

        /// <summary>
        /// For example, FadeStart 10.0 and now 10.1 gives 0.5. The default FadeStart of -100 gives
        /// 1, meaning fully shown.
        /// </summary>
        private static float AlphaOf(Cell c) =>
            Mathf.Clamp01((Now - c.FadeStart) * FadeRate);

        public void Apply(Vector3 eye)
        {
            current = CellOf(eye);
            appliedRange = Range;
            appliedEnabled = Enabled;
            var visible = 0;
            var now = Now;
            foreach (var kv in cells)
            {
                var c = kv.Value;
                // With streaming disabled, every cell counts as inside, so everything is shown.
                var inner = !Enabled || InWindow(kv.Key, current, appliedRange);
                if (inner) visible += c.Renderers.Count;
                // On the first Apply after Collect, every cell is stamped as seen now.
                if (first) c.LastSeen = now;
                if (inner != c.On)
                {
                    c.On = inner;
                    // Cells that leave the window record when they went off. One back within 2 s,
                    // such as off at 30 and back at 31, just reappears. One off at 30 and back at
                    // 33 fades in.
                    if (!inner) c.OffSince = now;
                    else if (Fades && now - c.OffSince > FadeRestart)
                    {
                        StartFade(c);
                        c.LastSeen = now;
                    }
                    foreach (var r in c.Renderers)
                        if (r) r.forceRenderingOff = !inner;
                }
            }
            first = false;
            VisibleCount = visible;
        }

        private void UpdateFade(Camera cam)
        {
            var working = 0;
            var now = Now;
            if (Fades)
            {
                // Only cells switched on are tested against the frustum.
                GeometryUtility.CalculateFrustumPlanes(cam, planes);
                foreach (var c in cells.Values)
                {
                    if (!c.On) continue;
                    if (GeometryUtility.TestPlanesAABB(planes, c.Bounds))
                    {
                        if (PerObject && c.RBounds != null)
                        {
                            for (var i = 0; i < c.RBounds.Length; i++)
                                if (GeometryUtility.TestPlanesAABB(planes, c.RBounds[i]))
                                {
                                    // A renderer that enters the frustum after more than 2 s out
                                    // of it fades again. RSeen is refreshed every frame it stays
                                    // in view.
                                    if (now - c.RSeen[i] > FadeRestart) StartObjectFade(c, i);
                                    c.RSeen[i] = now;
                                }
                        }
                        else if (now - c.LastSeen > FadeRestart) StartFade(c);
                        c.LastSeen = now;
                    }
                    // Counts cells whose cell fade started less than 0.2 s ago.
                    if (now - c.FadeStart < 1f / FadeRate) working++;
                }
            }
            // The list is walked backwards so RemoveAt does not skip entries. Fade-out is 1 - a,
            // so 0.1 s in gives 0.5, and a finished fade, or fades being switched off, resets it
            // to 0 and drops the entry.
            for (var i = fadingObjs.Count - 1; i >= 0; i--)
            {
                var (c, idx) = fadingObjs[i];
                var a = Mathf.Clamp01((now - c.RFade[idx]) * FadeRate);
                if (a >= 1f || !Fades)
                {
                    SetObjectFade(c.Renderers[idx], 0f);
                    fadingObjs.RemoveAt(i);
                }
                else SetObjectFade(c.Renderers[idx], 1f - a);
            }
            if (fadingObjs.Count > 0) working = Mathf.Max(working, 1); // keep the table uploaded
            if (ForceFadeAlpha >= 0f && Fades) working = Mathf.Max(working, 1);
            FadingCount = working;
            // With nothing fading, the global switch is set to 0 only once, not again every frame.
            if (working == 0)
            {
                if (fadeUploaded) { Shader.SetGlobalFloat(FadeOnId, 0f); fadeUploaded = false; }
                return;
            }
            // The table is row-major, with rows along Z and columns along X, starting at the
            // window's low corner. For example, with range 3 the size is 7, and cell (current.x+1,
            // current.y-2) goes to row 1, column 4, index 11. Slots without a cell keep 1.
            var range = Mathf.Clamp(appliedRange, 0, 5);
            var size = 2 * range + 1;
            for (var i = 0; i < fadeAlpha.Length; i++) fadeAlpha[i] = 1f; // not fading
            for (var row = 0; row < size; row++)
                for (var col = 0; col < size; col++)
                    if (cells.TryGetValue(new Vector2Int(current.x - range + col,
                                                         current.y - range + row), out var c))
                        fadeAlpha[row * size + col] = ForceFadeAlpha >= 0f
                                                       ? ForceFadeAlpha : AlphaOf(c);
            Shader.SetGlobalFloatArray(FadeAlphaId, fadeAlpha);
            // Shaders receive the grid origin, the inverse cell size and the table width, plus the
            // lowest cell of the window, so they can map a position to its table slot.
            Shader.SetGlobalVector(FadeGridId, new Vector4(Origin.x, Origin.y, 1f / CellSize, size));
            Shader.SetGlobalVector(FadeWinId, new Vector4(current.x - range, current.y - range, 0f, 0f));
            Shader.SetGlobalFloat(FadeOnId, 1f);
            fadeUploaded = true;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (!cam) return;
            var eye = cam.transform.position;
            // Apply runs only when the camera's cell, the range or the Enabled switch has changed.
            if (CellOf(eye) != current || Range != appliedRange || Enabled != appliedEnabled)
                Apply(eye);
            var t0 = Stopwatch.GetTimestamp();
            UpdateFade(cam);
            var ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // A moving average of UpdateFade's time, with each new frame weighted 0.05. The first
            // sample is taken as it is.
            fadeUpdateMs = fadeUpdateMs <= 0 ? ms : fadeUpdateMs * 0.95 + ms * 0.05;
        }

        private void OnDisable()
        {
            ClearObjectFades();
            // Turns off the global shader switch so fading does not stay on while this component
            // is disabled.
            if (fadeUploaded) { Shader.SetGlobalFloat(FadeOnId, 0f); fadeUploaded = false; }
        }

        private void OnDestroy() => ShowHidden();

        /// <summary>Turns the renderers of hidden cells back on, before the cells are dropped.</summary>
        private void ShowHidden()
        {
            foreach (var c in cells.Values)
                if (!c.On)
                    foreach (var r in c.Renderers) if (r) r.forceRenderingOff = false;
        }

        private sealed class Cell
        {
            public Bounds Bounds;
            public readonly List<Renderer> Renderers = new();
            public bool On = true;
            public float LastSeen, OffSince;
            public float FadeStart = -100f;
            /// <summary>
            /// RBounds, RSeen and RFade run parallel to Renderers and are filled by Collect.
            /// </summary>
            public Bounds[] RBounds;
            public float[] RSeen, RFade;
        }
    }
}
