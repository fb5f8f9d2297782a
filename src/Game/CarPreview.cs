/*
 * Shows one owned car in a menu cell by rendering it off-screen into a texture. Create builds the
 * cell, a RawImage, a RenderTexture and a camera that sees only one layer, then hooks the four
 * arrow controls to turn and tilt that camera. Show swaps the car model placed at Base and moves
 * it onto that layer, and Release destroys the car, camera and texture. Create has to run first;
 * Show and Release then work on the fields it filled.
 */
using System;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Rotatable view of an owned car, rendered off-screen into a cell of a
    /// menu window; arrow controls turn and tilt the camera.
    /// </summary>
    internal sealed class CarPreview
    {
        /// <summary>
        /// The camera's culling mask and every transform of the shown car both use this layer,
        /// which keeps the camera's picture to the car alone.
        /// </summary>
        private const int Layer = 30;
        private static readonly Vector3 Base = new Vector3(0, -5000, 0);

        private GameObject car;
        private GameObject camGo;
        private RenderTexture rt;
        private RawImage image;
        /// <summary>
        /// Camera angles in degrees: each arrow press turns yaw by 30 with no limit, and tilts
        /// pitch by 12 within 0 to 60.
        /// </summary>
        private float yaw = 210f;
        private float pitch = 12f;

        public static CarPreview Create(NuiControlView anchor, Vector2 size, string arrowPrefix)
        {
            // A missing anchor yields null, so callers must check the result before calling Show
            // or Release.
            if (!anchor) return null;
            var p = new CarPreview();
            // The cell starts 22 units down and is 30 units shorter than the given size; for
            // example, a 300 by 400 size gives a 300 by 370 view.
            var cell = OriginalMenus.Cell(anchor, "carview", new Vector2(0, 22), new Vector2(size.x, size.y - 30));

            // Sit behind every sibling control that is not a plain background.
            int index = cell.parent.childCount - 1;
            foreach (var control in anchor.transform.parent.GetComponentsInChildren<NuiControlView>(true))
                if (control.transform.parent == cell.parent && control.Data.Type != 1)
                    index = Mathf.Min(index, control.transform.GetSiblingIndex());
            // Moves the cell to the lowest sibling index found, so it draws before those controls;
            // it stays last if none qualify.
            cell.SetSiblingIndex(index);

            p.image = cell.gameObject.AddComponent<RawImage>();
            p.image.raycastTarget = false;
            p.rt = new RenderTexture(512, 640, 24);
            p.image.texture = p.rt;

            p.camGo = new GameObject("Inventory Car Camera");
            var cam = p.camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.02f, 0.02f, 0.03f);
            cam.targetTexture = p.rt;
            cam.cullingMask = 1 << Layer;
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 60f;
            p.camGo.AddComponent<GarageLighting>();

            var ui = UiManager.Instance;
            ui.On(arrowPrefix + "LEFT", _ => { p.yaw -= 30f; p.Aim(); });
            ui.On(arrowPrefix + "RIGHT", _ => { p.yaw += 30f; p.Aim(); });
            // Pitch climbs 12, 24, 36, 48, 60 and then stops at 60; DOWN lowers it to a floor of
            // 0.
            ui.On(arrowPrefix + "UP", _ => { p.pitch = Mathf.Min(60f, p.pitch + 12f); p.Aim(); });
            ui.On(arrowPrefix + "DOWN", _ => { p.pitch = Mathf.Max(0f, p.pitch - 12f); p.Aim(); });
            p.Aim();
            return p;
        }

        public void Show(OwnedCar owned)
        {
            // The old model is destroyed before the null check, so Show(null) just clears the
            // view.
            if (car) UnityEngine.Object.Destroy(car);
            if (owned == null) return;
            var info = GameTables.Car(owned.VehicleIndex);
            try
            {
                // If building or painting throws, the warning is logged and the loop that sets
                // layers is skipped, so the camera shows no car.
                car = CarFactory.BuildVisual(info, owned, Base, Quaternion.identity, out _, out _);
                CarPaint.Apply(car, info, owned, null, null);
                foreach (var t in car.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = Layer;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("inventory car view: " + ex.Message);
            }
        }

        private void Aim()
        {
            // The arrow handlers stay registered, so this guard makes presses after Release do
            // nothing.
            if (!camGo) return;
            // Rotates the back vector by pitch and yaw; at the start values of 12 and 210 the
            // camera sits 7.5 units from a point 0.8 above Base, slightly above it, and looks at a
            // point 0.6 above Base.
            var dir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.back;
            camGo.transform.position = Base + Vector3.up * 0.8f + dir * 7.5f;
            camGo.transform.LookAt(Base + Vector3.up * 0.6f);
        }

        public void Release()
        {
            if (car) UnityEngine.Object.Destroy(car);
            if (camGo) UnityEngine.Object.Destroy(camGo);
            if (rt)
            {
                // The GPU memory is freed first, then the texture object itself is destroyed.
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
            // Setting the fields to null makes a second Release, and any later Aim, do nothing.
            car = camGo = null;
            rt = null;
        }
    }
}
