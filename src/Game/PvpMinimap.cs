using System;
using System.Collections.Generic;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DriftCity.Game
{
    /// <summary>
    /// The PVP minimap overlay, built from the Dialog
    /// `1170000_dialog_pvp_mini_map`: a base panel, the current track's picture
    /// (and its guide pictures), and the team icons that are placed per frame
    /// at the cars' map points and headings.
    /// </summary>
    public sealed class PvpMinimap
    {
        const int Dialog = 1170000;                 // 1170000_dialog_pvp_mini_map
        NuiView view;
        RectTransform picture;                      // the "picture" area
        Rect rect;                                  // anchoredPosition/sizeDelta
        RaceTrack track;                            // for the map extent
        NuiControlView mine, mineA, mineB, player1, player2;  // the 5 icons, kept for updates
        readonly List<RectTransform> others = new();
        readonly List<GameObject> hiddenCity = new();

        public bool IsOpen => view;
        public NuiView View => view;
        public bool HasPicture => picture;

        /// Open Dialog 1170000 as an overlay: the icons start hidden, unnamed
        /// controls stay visible only when they are the current track's picture
        /// or one of its guides. The first matching picture defines the map rect;
        /// otherwise the base panel's rect (or a fixed 256x256 box) is used.
        public static PvpMinimap Open(RaceTrack t)
        {
            var ui = UiManager.Instance;
            if (!ui || t == null) return null;
            var m = new PvpMinimap { track = t, view = ui.Open(Dialog) };  // no stack: an overlay
            if (!m.view) return null;
            m.Prepare();
            return m;
        }

        void Prepare()
        {
            NuiControlView box = null;
            foreach (var c in view.GetComponentsInChildren<NuiControlView>(true))
            {
                string name = c.Data.IdName ?? "", res = c.Data.Name ?? "";
                if (name.StartsWith("ID_PVP_MINIMAP_ICON_"))
                { c.gameObject.SetActive(false); continue; }                // hide
                if (name == "ID_PVP_MINIMAP_BASE") continue;                // the panel image
                // Matching is case-insensitive. Guides are any resource named "<track>_guide…".
                bool mine = string.Equals(res, track.Name, StringComparison.OrdinalIgnoreCase);
                bool guide = res.StartsWith(track.Name + "_guide", StringComparison.OrdinalIgnoreCase);
                // Only unnamed controls are toggled; named ones keep their authored visibility.
                if (string.IsNullOrEmpty(name)) c.gameObject.SetActive(mine || guide);
                // Only the first matching picture defines the map rect, even if several match.
                if (mine && box == null) box = c;
            }
            mine = view.Control("ID_PVP_MINIMAP_ICON_MINE");
            mineA = view.Control("ID_PVP_MINIMAP_ICON_MINE_A");
            mineB = view.Control("ID_PVP_MINIMAP_ICON_MINE_B");
            player1 = view.Control("ID_PVP_MINIMAP_ICON_PLAYER1");
            player2 = view.Control("ID_PVP_MINIMAP_ICON_PLAYER2");
            if (box) { picture = (RectTransform)box.transform;
                         // The UI y axis runs downwards as negative anchoredPosition, so the rect
                         // stores y as a positive distance down from the top. Place negates it
                         // back. For example, anchoredPosition (20, -30) gives rect.y 30.
                         rect = new Rect(picture.anchoredPosition.x, -picture.anchoredPosition.y,
                                         picture.sizeDelta.x, picture.sizeDelta.y); }
            else
            {
                var baseC = view.Control("ID_PVP_MINIMAP_BASE");
                var rt = baseC ? (RectTransform)baseC.transform : null;
                rect = rt ? new Rect(rt.anchoredPosition.x, -rt.anchoredPosition.y,
                                     rt.sizeDelta.x, rt.sizeDelta.y) : new Rect(10f, 10f, 256f, 256f);
            }
            // Hide the city dialogs (190000/200000) while the overlay is up;
            // Close restores them.
            var mgr = UiManager.Instance;
            foreach (int hid in new[] { 190000, 200000 })
            {
                // Only dialogs that were active here are recorded, so Close never shows one that
                // was already hidden.
                var hv = mgr ? mgr.Find(hid) : null;
                if (hv && hv.gameObject.activeSelf) { hv.gameObject.SetActive(false); hiddenCity.Add(hv.gameObject); }
            }
        }

        /// World XZ -> the map's own rect: the [MinX..MaxX]x[MinY..MaxY] extent
        /// of the track's lines, mapped onto the picture rect (MinY -> +Y).
        public Vector2 MapPoint(Vector3 world)
        {
            // A zero-width extent maps to the centre instead of dividing by zero. With MinX 0,
            // MaxX 200 and x 50, u is 0.25, so the point lands a quarter of the way across the
            // rect.
            float u = track.MaxX > track.MinX ? (world.x - track.MinX) / (track.MaxX - track.MinX) : 0.5f;
            float v = track.MaxY > track.MinY ? (world.z - track.MinY) / (track.MaxY - track.MinY) : 0.5f;
            // Points outside the extent are clamped onto the edge. The v axis is inverted, so MinY
            // lands at the rect's bottom and MaxY at its top.
            return new Vector2(rect.x + Mathf.Clamp01(u) * rect.width,
                               rect.y + (1f - Mathf.Clamp01(v)) * rect.height);
        }

        /// Per frame: show and position my team icon, and one icon per rival
        /// (cloned from the team's icon) at their map points and headings.
        public void Draw(Transform me, int myTeam, IList<(Transform car, int team)> rivals)
        {
            if (!view) return;
            // Team 0 uses the A icon, team 1 the B icon, and any other team the plain one.
            var my = myTeam == 0 ? mineA : myTeam == 1 ? mineB : mine;
            foreach (var ic in new[] { mine, mineA, mineB })
                if (ic) ic.gameObject.SetActive(ic == my && me);
            if (my && me) Place((RectTransform)my.transform, me);
            int n = 0;
            foreach (var (car, team) in rivals)
            {
                if (!car) continue;
                // Team 0 rivals use player2 and every other team uses player1.
                var proto = team == 0 ? player2 : player1;
                if (!proto) continue;
                // Icons are cloned lazily and reused across frames. The pool only grows; the
                // extras are hidden below.
                while (others.Count <= n)
                {
                    var go = Object.Instantiate(proto.gameObject, proto.transform.parent);
                    go.name = "rival icon";
                    others.Add((RectTransform)go.transform);
                }
                var rt = others[n++];
                rt.gameObject.SetActive(true);
                // The glyph is copied every frame because a pool slot may serve a rival of the
                // other team on the next call.
                var src = proto.GetComponentInChildren<RawImage>(true);
                var dst = rt.GetComponentInChildren<RawImage>(true);
                if (src && dst)
                {
                    dst.texture = src.texture;          // the shared atlas texture
                    dst.uvRect = src.uvRect;            // for opponents, the Team-specific glyph.
                    dst.enabled = src.texture;
                }
                Place(rt, car);
            }
            for (int i = n; i < others.Count; i++) if (others[i]) others[i].gameObject.SetActive(false);
            if (my) my.transform.SetAsLastSibling();   // mine drawn on top
        }

        /// Centre the icon on the car's map point and turn it to the car's
        /// heading, keeping its authored size.
        void Place(RectTransform icon, Transform car)
        {
            Vector2 p = MapPoint(car.position);
            Vector2 size = icon.sizeDelta;       // the icon's authored size
            icon.pivot = new Vector2(0.5f, 0.5f);   // the icon is centred at its anchor
            icon.anchoredPosition = new Vector2(p.x, -p.y);
            var f = car.forward;                 // Unity +Z = screen up
            // Atan2(x, z) is the clockwise angle from +Z, while UI Z rotation is
            // counter-clockwise, hence the minus sign. A car facing +X (90°) gets -90°, so its
            // icon points right.
            icon.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg);
            icon.sizeDelta = size;               // keep the authored size
        }

        public void Close()
        {
            // The city dialogs are restored before the view goes, even if the view is already
            // gone.
            foreach (var g in hiddenCity) if (g) g.SetActive(true);
            hiddenCity.Clear();
            var ui = UiManager.Instance;
            // Close through UiManager (Open()'s pair) when it exists, else destroy the view.
            if (view) { if (ui) ui.Close(view); else Object.Destroy(view.gameObject); }
            // Clearing view makes IsOpen false and turns later Draw calls into no-ops.
            view = null;
        }
    }
}
