using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.UI
{
    // A plain readout placed on the HUD root, anchored and pivoted at the same point.
    public static class HudText
    {
        /// <summary>
        /// Anchor and pivot share a point, so with anchor (1, 1) an offset of (-10, -10) keeps the
        /// readout 10 px in from the top-right corner, whatever its size.
        /// </summary>
        public static UnityEngine.UI.Text Create(
            string name, Vector2 anchor, Vector2 offset, Vector2 size, int fontSize, TextAnchor align)
        {
            var ui = UiManager.Instance;
            var rt = NuiView.NewRect(name, ui.Root);

            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = offset;
            rt.sizeDelta = size;

            var text = rt.gameObject.AddComponent<UnityEngine.UI.Text>();
            text.font = UiAssets.Font("Verdana " + fontSize, out _, out _);
            text.fontSize = fontSize;
            text.fontStyle = UnityEngine.FontStyle.Bold;
            text.alignment = align;
            // The readout never catches clicks meant for what lies beneath it.
            text.raycastTarget = false;

            // A HUD readout is drawn over terrain that is anything but uniform, so its
            // colour needs a rim rather than trusting a contrast ratio to hold everywhere.
            text.color = new Color(1f, 0.85f, 0.2f);
            var outline = rt.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(2, -2);

            return text;
        }
    }
}
