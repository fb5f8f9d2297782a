// Stand-in for the Unity engine: Gradient with its colour and alpha keys (linear blend mode).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_ColorKeys.Clone(); }
            set { SetKeys(value, m_AlphaKeys); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_AlphaKeys.Clone(); }
            set { SetKeys(m_ColorKeys, value); }
        }

        // Keys are kept sorted by time; the engine holds at most 8 of each kind.
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // Both arrays are copied whole, so a list longer than the engine's limit of eight keys
            // per kind is kept in full here rather than cut down.
            m_ColorKeys = colorKeys != null ? (GradientColorKey[])colorKeys.Clone() : new GradientColorKey[0];
            m_AlphaKeys = alphaKeys != null ? (GradientAlphaKey[])alphaKeys.Clone() : new GradientAlphaKey[0];
            Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color rgb = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                if (time <= m_ColorKeys[0].time) rgb = m_ColorKeys[0].color;
                else if (time >= m_ColorKeys[n - 1].time) rgb = m_ColorKeys[n - 1].color;
                else
                {
                    for (int i = 0; i < n - 1; i++)
                    {
                        GradientColorKey a = m_ColorKeys[i], b = m_ColorKeys[i + 1];
                        if (time >= a.time && time <= b.time)
                        {
                            float d = b.time - a.time;
                            rgb = Color.LerpUnclamped(a.color, b.color, d > 0f ? (time - a.time) / d : 0f);
                            break;
                        }
                    }
                }
            }
            float alpha = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                if (time <= m_AlphaKeys[0].time) alpha = m_AlphaKeys[0].alpha;
                else if (time >= m_AlphaKeys[m - 1].time) alpha = m_AlphaKeys[m - 1].alpha;
                else
                {
                    for (int i = 0; i < m - 1; i++)
                    {
                        GradientAlphaKey a = m_AlphaKeys[i], b = m_AlphaKeys[i + 1];
                        if (time >= a.time && time <= b.time)
                        {
                            float d = b.time - a.time;
                            alpha = Mathf.LerpUnclamped(a.alpha, b.alpha, d > 0f ? (time - a.time) / d : 0f);
                            break;
                        }
                    }
                }
            }
            return new Color(rgb.r, rgb.g, rgb.b, alpha);
        }
    }
}
