/*
 * Draws a filled fan from an apex point out to the edges of the rect, sweeping from StartDeg
 * toward EndDeg in proportion to Fill, like a radial progress meter. SetFill clamps the value and
 * marks the mesh dirty. OnPopulateMesh then rebuilds one apex vertex plus a ring of rim vertices,
 * using EdgePoint to push each ray out to the rect border and Vert to give each point a uv taken
 * from its position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.UI
{
    [ExecuteAlways]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ArcFillImage : MaskableGraphic
    {
        public Texture Texture;

        [Range(0f, 1f)]
        public float Fill = 1f;

        public Rect UvRect = new Rect(0, 0, 1, 1);

        // The circle's centre, measured from the top-left of the rect. The apex of the
        // fan is here, and every rim vertex is where the ray from it leaves the rect.
        public Vector2 CenterPx;

        public float StartDeg;

        public float EndDeg;

        public override Texture mainTexture => Texture ? Texture : s_WhiteTexture;

        public void SetFill(float f)
        {
            f = Mathf.Clamp01(f);
            // Changes smaller than 0.002 are dropped so near-identical values do not trigger a
            // mesh rebuild.
            if (Mathf.Abs(f - Fill) < 0.002f)
                return;

            Fill = f;

            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Fill <= 0f)
                return;

            var rect = rectTransform.rect;
            // Rect y grows upward, so CenterPx.y, measured down from the top, is subtracted from
            // yMax.
            var apex = new Vector2(rect.xMin + CenterPx.x, rect.yMax - CenterPx.y);

            // Example: StartDeg 90, EndDeg -270 and Fill 0.25 give a sweep of 0 and 90 steps,
            // about one rim vertex per degree. The minimum of one step stops a zero sweep from
            // dividing by zero.
            float sweep = Mathf.Lerp(StartDeg, EndDeg, Fill);
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(sweep - StartDeg)));

            vh.AddVert(Vert(apex, rect));
            for (int i = 0; i <= steps; i++)
            {
                float deg = Mathf.Lerp(StartDeg, sweep, i / (float)steps);
                float rad = deg * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));

                vh.AddVert(Vert(EdgePoint(apex, dir, rect), rect));

                // Vertex 0 is the apex and rim vertex i sits at index i + 1, so each triangle
                // joins the apex to two neighbouring rim points.
                if (i > 0)
                    vh.AddTriangle(0, i, i + 1);
            }
        }

        private UIVertex Vert(Vector2 p, Rect r)
        {
            var v = UIVertex.simpleVert;
            v.position = p;
            v.color = color;

            // Position, not angle, drives the uv, so the texture is cut rather than bent.
            v.uv0 = new Vector2(
                Mathf.Lerp(UvRect.xMin, UvRect.xMax, (p.x - r.xMin) / r.width),
                Mathf.Lerp(UvRect.yMin, UvRect.yMax, (p.y - r.yMin) / r.height));

            return v;
        }

        private static Vector2 EdgePoint(Vector2 c, Vector2 d, Rect r)
        {
            // Among the edges the ray heads toward, the smallest distance is the first edge it
            // crosses. Components near zero are skipped so they are never divided by.
            float t = float.MaxValue;
            if (d.x > 1e-5f) t = Mathf.Min(t, (r.xMax - c.x) / d.x);
            if (d.x < -1e-5f) t = Mathf.Min(t, (r.xMin - c.x) / d.x);
            if (d.y > 1e-5f) t = Mathf.Min(t, (r.yMax - c.y) / d.y);
            if (d.y < -1e-5f) t = Mathf.Min(t, (r.yMin - c.y) / d.y);

            return c + d * t;
        }
    }
}
