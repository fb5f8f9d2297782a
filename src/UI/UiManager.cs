/*
 * Keeps one persistent screen-space canvas that dialogs are created under, tracks the open NuiView
 * instances and dispatches their clicks. Ensure creates the holder object, whose Awake sets up the
 * canvas, scaler and raycaster, adds an event system if none exists, and subscribes to
 * NuiView.Clicked. Clicks go to a handler registered with On, or close the view for close-like
 * ids. Update turns Enter and Backspace into hotkey clicks on the newest eligible open view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using DriftCity.Core;

namespace DriftCity.UI
{
    /// <summary>Creates the UI root and a small keyboard navigation layer.</summary>
    public sealed class UiManager : MonoBehaviour
    {
        public static UiManager Instance { get; private set; }
        public Transform Root => canvas.transform;
        private Canvas canvas;
        private readonly Dictionary<string, Action<NuiView>> handlers = new Dictionary<string, Action<NuiView>>();
        private readonly List<NuiView> open = new List<NuiView>();

        public static UiManager Ensure()
        {
            if (Instance) return Instance;
            var holder = new GameObject("Drift City UI");
            DontDestroyOnLoad(holder);
            return holder.AddComponent<UiManager>();
        }

        private void Awake()
        {
            Instance = this;
            canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 10;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // Scales from a 1024x768 reference by height only.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1024, 768); scaler.matchWidthOrHeight = 1;
            gameObject.AddComponent<GraphicRaycaster>();
            if (!FindAnyObjectByType<EventSystem>()) { var es = new GameObject("EventSystem", typeof(EventSystem)); es.AddComponent<InputSystemUIInputModule>(); DontDestroyOnLoad(es); }
            NuiView.Clicked += OnClicked;
        }
        private void OnDestroy() { NuiView.Clicked -= OnClicked; if (Instance == this) Instance = null; }

        private void Update()
        {
            Keyboard k = Keyboard.current; if (k == null) return;
            // Enter (13) wins over Backspace (8) when both are pressed in the same frame.
            int key = (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) ? 13 : k.backspaceKey.wasPressedThisFrame ? 8 : 0;
            if (key == 0) return;
            // A focused edit box keeps Backspace.
            GameObject focus = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (key == 8 && focus && focus.GetComponent<InputField>()) return;
            // Views are tried newest first, and at most one hotkey fires per frame. Destroyed and
            // inactive views, and the two listed dialog ids, are skipped.
            for (int i = open.Count - 1; i >= 0; i--)
            {
                NuiView view = open[i];
                if (!view || !view.isActiveAndEnabled || view.Dialog.Id == 270000 || view.Dialog.Id == 280000) continue;
                NuiControlView hit = view.Hotkey(key);
                if (hit == null) continue;
                UiSounds.Click(); view.Click(hit.Data.IdName); return;
            }
        }

        public NuiView Open(int dialogId) { var d = UiAssets.Layout.Get(dialogId); return d != null ? Track(NuiView.Create(d, canvas.transform)) : null; }
        public NuiView Open(string keyOrControlId)
        {
            var doc = UiAssets.Layout;
            // Ids beginning with ID_ name a control and open the dialog that contains it; anything
            // else is matched against dialog keys. Open(int) returns null without a warning.
            var d = keyOrControlId.StartsWith("ID_") ? doc.FindByControl(keyOrControlId) : doc.Dialogs.FirstOrDefault(x => x.Key == keyOrControlId);
            if (d is null) { Debug.LogWarning("no dialog " + keyOrControlId); return null; }
            return Track(NuiView.Create(d, canvas.transform));
        }
        private NuiView Track(NuiView v) { open.Add(v); return v; }
        public bool IsOpen(NuiView v) => v && open.Contains(v);
        public IReadOnlyList<NuiView> OpenViews => open;
        public NuiView Find(int dialogId) => open.FirstOrDefault(v => v && v.Dialog.Id == dialogId);

        /// <summary>Renders the camera together with the UI into a texture.</summary>
        public Texture2D Capture(Camera cam, int width = 1024, int height = 768)
        {
            var rt = new RenderTexture(width, height, 24);
            var mode = canvas.renderMode;
            canvas.renderMode = RenderMode.ScreenSpaceCamera; canvas.worldCamera = cam;
            // The canvas moves into camera space in front of the camera, at twice the near clip
            // distance but no closer than 0.5, so the render includes the UI.
            canvas.planeDistance = Mathf.Max(cam.nearClipPlane * 2, 0.5f);
            var previous = cam.targetTexture;
            cam.targetTexture = rt; Canvas.ForceUpdateCanvases(); cam.Render();
            RenderTexture.active = rt;
            var tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0); tex.Apply();
            // Restores the active render texture, the camera target and the canvas mode, then
            // releases the temporary render texture.
            RenderTexture.active = null; cam.targetTexture = previous; canvas.renderMode = mode;
            rt.Release();
            return tex;
        }
        /// <summary>
        /// Also prunes entries whose views were destroyed elsewhere.
        /// </summary>
        public void Close(NuiView v) { open.RemoveAll(x => !x || x == v); if (v) Destroy(v.gameObject); }
        public void CloseAll() { foreach (var v in open) if (v) Destroy(v.gameObject); open.Clear(); }
        /// <summary>
        /// Only one handler is kept per control id, and registering again replaces it.
        /// </summary>
        public void On(string controlId, Action<NuiView> handler) => handlers[controlId] = handler;
        public void Off(string controlId) => handlers.Remove(controlId);
        private void OnClicked(NuiView view, string id)
        {
            // A registered handler takes priority. Otherwise, ids ending in _CLOSE, _EXIT or
            // _CANCEL close the view, and any other id is ignored.
            if (handlers.TryGetValue(id, out var h)) h(view);
            else if (id.EndsWith("_CLOSE") || id.EndsWith("_EXIT") || id.EndsWith("_CANCEL")) Close(view);
        }
        /// <summary>Creates a render layer beneath the UI (used for backgrounds).</summary>
        public RawImage Layer(string name, int siblingIndex = -1)
        {
            // The layer stretches over the canvas and ignores raycasts. A sibling index of 0 puts
            // it behind every existing child, while the default leaves it as the last child.
            var rt = NuiView.NewRect(name, canvas.transform); NuiView.Stretch(rt); if (siblingIndex >= 0) rt.SetSiblingIndex(siblingIndex);
            var ri = rt.gameObject.AddComponent<RawImage>(); ri.raycastTarget = false; return ri;
        }
    }
}
