/*
 * Puts a driver's name plate on the UI root and keeps it over a car every frame. Attach adds the
 * component, and Build lays out the board from the measured width of the name, recording stemX and
 * the origin panel. Rename rebuilds the plate. LateUpdate measures the car's rear ground point
 * once through RearGround, projects it to the screen and moves the board so its stem sits there.
 * The view lives outside the car's hierarchy, so OnDisable hides it and OnDestroy destroys it.
 */
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// 玩家车辆上方的名牌：取景框按名字宽度排版，每帧投影到车尾底部跟车。
    public sealed class NamePlate : MonoBehaviour
    {
        /// 过远时隐藏（免得糊成一片）。自己的车永远显示。
        public float MaxDistance = 80f;

        /// <summary>
        /// The car the plate follows; the plate hides whenever this is missing or inactive.
        /// </summary>
        public Transform Target;
        /// <summary>
        /// When true, the plate ignores MaxDistance and shows at any depth in front of the camera.
        /// </summary>
        public bool Own;

        /// <summary>
        /// Built under the UI root, not under the car, and left null when the layout is missing, in
        /// which case LateUpdate does nothing.
        /// </summary>
        private NuiView view;
        private RectTransform origin;
        /// <summary>
        /// Offset from the origin to the stem's centre. Build sets it, and LateUpdate subtracts it
        /// so the stem, not the board's left edge, sits over the car.
        /// </summary>
        private float stemX;
        private const float StemBottom = 46f;

        public static NamePlate Attach(Transform target, string driver, bool own)
        {
            // Returns null and adds nothing when the target or the UI manager is absent.
            if (!target || !UiManager.Instance) return null;
            NamePlate plate = target.gameObject.AddComponent<NamePlate>();
            plate.Target = target; plate.Own = own;
            plate.Build(driver);
            return plate;
        }

        /// <summary>The car's plate takes a new name (a driver rename), its board sized to it.</summary>
        public static void Rename(Component car, string driver)
        {
            var plate = car ? car.GetComponent<NamePlate>() : null;
            if (!plate) return;
            // The old view is destroyed before the new one is built, while the measured anchor is
            // kept.
            if (plate.view) Destroy(plate.view.gameObject);
            plate.Build(driver);
        }

        private void Build(string driver)
        {
            var dialog = UiAssets.Layout.Get(1940000);
            if (dialog == null) return;
            view = NuiView.Create(dialog, UiManager.Instance.Root);
            view.name = "Name Plate " + driver;
            // Being the first child under the root, the plate draws beneath the rest of the UI.
            view.transform.SetSiblingIndex(0);

            // 取景框里只要 6 件板，其余隐藏；全部不接收点击。
            foreach (var c in view.Controls)
            {
                string id = c.Data.IdName;
                bool keep = id == "ID_NAME_BGLEFT" || id == "ID_NAME_BG" || id == "ID_NAME_BGRIGHT"
                           || id == "ID_NAME_NAME" || id == "ID_NAME_BGDOWN" || id == "ID_NAME_OMD";
                c.gameObject.SetActive(keep);
                foreach (var g in c.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            }
            foreach (var g in view.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

            view.SetText("ID_NAME_NAME", driver);

            origin = (RectTransform)view.transform.GetChild(0);   // 几何原点
            origin.anchorMin = origin.anchorMax = new Vector2(0.5f, 0.5f);

            var name = view.Control("ID_NAME_NAME");
            float w = 60f;                                         // 基准宽
            if (name)
            {
                var t = name.GetComponentInChildren<Text>(true);
                if (t)
                {
                    t.alignment = TextAnchor.MiddleLeft;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    w = t.preferredWidth;
                }
                // 字段左缘固定在 x=38，不跟文字宽度走
                var nrt = (RectTransform)name.transform;
                nrt.anchoredPosition = new Vector2(38f, nrt.anchoredPosition.y);
                foreach (var rt in name.GetComponentsInChildren<RectTransform>(true))
                    rt.sizeDelta = new Vector2(w + 4f, rt.sizeDelta.y);   // 给字体容差，字不会顶到板右缘
            }

            // For example, a 40-wide name gives 38 + 40 + 6 = 84, which is raised to the 106
            // minimum; a 100-wide name gives 144.
            float boardW = Mathf.Max(106f, 38f + w + 6f);
            var bg = view.Control("ID_NAME_BG");
            if (bg)
                foreach (var rt in bg.GetComponentsInChildren<RectTransform>(true))
                    rt.sizeDelta = new Vector2(boardW - 16f + 1f, rt.sizeDelta.y);  // +1 接缝叠实
            var right = view.Control("ID_NAME_BGRIGHT");
            if (right)
            {
                var rt = (RectTransform)right.transform;
                rt.anchoredPosition = new Vector2(boardW, rt.anchoredPosition.y);  // 钉在板右缘
            }

            // The midpoint between the board's left edge and its right cap; for a 106 board this
            // is 57.5.
            stemX = (boardW + 9f) * 0.5f;
            var stem = view.Control("ID_NAME_BGDOWN");
            if (stem)
            {
                var rt = (RectTransform)stem.transform;
                rt.anchoredPosition = new Vector2(stemX - 1f, rt.anchoredPosition.y);   // -1 塞进板底接缝，免得漏眼
            }
        }

        private void LateUpdate()
        {
            if (!view) return;
            Camera cam = Camera.main;
            bool show = cam && Target && Target.gameObject.activeInHierarchy;
            Vector3 sp = default;

            if (show)
            {
                // The anchor is measured only once, so renderers added or changed later do not
                // move it.
                if (!measured) { anchor = RearGround(Target); measured = true; }   // 首次投影时量一次车底落点
                sp = cam.WorldToScreenPoint(Target.TransformPoint(anchor));
                // sp.z is the depth in front of the camera, so at 0.5 or less the point is behind
                // or at the camera and the plate hides.
                show = sp.z > 0.5f && (Own || sp.z < MaxDistance);
            }
            // SetActive is called only when visibility changes, not every frame.
            if (view.gameObject.activeSelf != show)
                view.gameObject.SetActive(show);
            if (!show) return;

            // Passing a null camera makes Unity treat the root as a screen-space overlay. If the
            // conversion fails, the board keeps its last position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)UiManager.Instance.Root, sp, null, out Vector2 local))
                return;
            // Lifts the origin StemBottom units above the projected point and rounds it to whole
            // units.
            origin.anchoredPosition = new Vector2(Mathf.Round(local.x - stemX),
                                                  Mathf.Round(local.y + StemBottom));
        }

        /// 车后底面落点（车体本地坐标）：所有非粒子、已启用渲染器中最低的底面 y 与最小的 z。
        private bool measured;
        private Vector3 anchor;
        private static Vector3 RearGround(Transform car)
        {
            float zMin = float.MaxValue, yMin = float.MaxValue;
            // Without the includeInactive flag, renderers on inactive objects are skipped.
            foreach (var r in car.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                var b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick -1 or +1 on each axis, so 0 to 7 cover all
                    // eight corners of the world bounds; i = 5 gives (+1, -1, +1). Each corner is
                    // brought into car space before the minimums are taken.
                    var c = car.InverseTransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                    zMin = Mathf.Min(zMin, c.z);
                    yMin = Mathf.Min(yMin, c.y);
                }
            }
            // With no counted renderer the anchor falls back to the car's pivot; x stays 0, the
            // car's centre line.
            return yMin == float.MaxValue ? Vector3.zero
                 : new Vector3(0f, yMin, zMin);
        }

        private void OnDisable()
        {
            // LateUpdate shows the view again once the plate is enabled.
            if (view) view.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // The view is parented to the UI root, so it would outlive the car without this.
            if (view) Destroy(view.gameObject);
        }
    }
}
