/*
 * Moves each visible reward line upward by Rise over Duration seconds while fading its texts, then
 * closes the dialog on this object through UiManager, or destroys the object when there is none.
 * Init must run first to collect the lines; without it only the timed close happens.
 */
using System.Collections.Generic;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Floats the quest reward lines up the screen and fades them out,
    /// then closes the dialog they belong to.
    /// </summary>
    public sealed class RewardRise : MonoBehaviour
    {
        public const float Duration = 1.4f;
        public const float Rise = 220f;
        private float elapsed;
        private readonly List<System.ValueTuple<RectTransform, Vector2, Text[]>> lines =
            new List<System.ValueTuple<RectTransform, Vector2, Text[]>>();

        /// <summary>
        /// Lines are stacked 34 units apart in the order listed and hidden ones are skipped, so a
        /// hidden EXP line lets MITO keep its place; each start position is taken after that shift.
        /// </summary>
        public void Init(NuiView v)
        {
            float offset = 0f;
            foreach (string id in new string[] { "ID_QUEST_REWARD_EXP", "ID_QUEST_REWARD_MITO" })
            {
                NuiControlView c = v.Control(id);
                if (c && c.gameObject.activeSelf)
                {
                    // Stack the visible lines one under the other.
                    RectTransform rt = (RectTransform)c.transform;
                    rt.anchoredPosition += new Vector2(0f, -offset);
                    offset += 34f;
                    lines.Add(new System.ValueTuple<RectTransform, Vector2, Text[]>(
                        rt, rt.anchoredPosition, c.GetComponentsInChildren<Text>(true)));
                }
            }
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            float k = Mathf.Clamp01(elapsed / Duration);
            // Fully opaque for the first two thirds, then fade out.
            float alpha = k < 0.66f ? 1f : Mathf.Clamp01((1f - k) / 0.34f);
            foreach (System.ValueTuple<RectTransform, Vector2, Text[]> l in lines)
            {
                RectTransform rt = l.Item1;
                Vector2 start = l.Item2;
                Text[] texts = l.Item3;
                if (rt)
                {
                    // The offset is measured from the recorded start rather than added each frame,
                    // so at 0.7 s a line sits 110 units above where it began.
                    rt.anchoredPosition = start + new Vector2(0f, Rise * k);
                    foreach (Text t in texts)
                    {
                        Color col = t.color;
                        col.a = alpha;
                        t.color = col;
                    }
                }
            }
            if (elapsed >= Duration)
            {
                NuiView view = GetComponent<NuiView>();
                if (view && UiManager.Instance)
                {
                    UiManager.Instance.Close(view);
                    return;
                }
                Destroy(gameObject);
            }
        }
    }
}
