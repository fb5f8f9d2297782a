/*
 * Runs a single static car-reward picker. Open takes the reward list from Apprentice, opens the
 * dialog, puts the player car under external control, builds an off-screen preview rig, and wires
 * buttons that change index or paint and then call Refresh. Refresh redraws the name plates,
 * emblems, stat gauges, paint swatches and the record/lock label, and rebuilds the preview car.
 * Confirm claims the selected car through Apprentice.Claim. On success, Close tears down the
 * dialog and preview objects and hands control back, the car is respawned, and the callback saved
 * by Open receives true. All state is static, so only one dialog can be open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    public static class ApprenticeRewardPick
    {
        const int Dialog = 4160000;
        static NuiView view;
        /// <summary>
        /// Pairs each reward car with its requirement. Open sets it, and every handler reads it
        /// through index, which the wrapping arithmetic keeps inside the list.
        /// </summary>
        static List<(VehicleInfo Car, int Required)> cars;
        static int index;
        /// <summary>
        /// Paint slot 0..3, chosen by the four check buttons and passed to both BuildVisual and
        /// Claim.
        /// </summary>
        static int paint;
        /// <summary>
        /// Clamped to 0..3 in Open and compared with each car's Required to decide whether that car
        /// is locked.
        /// </summary>
        static int grade;
        static float seconds;
        /// <summary>
        /// Held until a claim succeeds. Close clears it without invoking it, so closing the dialog
        /// any other way never calls it.
        /// </summary>
        static Action<bool> done;
        /// <summary>
        /// True while a claim reply is pending; it blocks Confirm and keeps the next button
        /// disabled through Refresh.
        /// </summary>
        static bool busy;
        static Text record;
        static GameObject preview;
        static Camera previewCam;
        static RenderTexture previewRt;
        static RawImage previewLayer;

        /// <summary>
        /// Relies on Unity's object-to-bool conversion, so this is false once the view is null or
        /// destroyed.
        /// </summary>
        public static bool IsOpen { get { return view; } }
        public static NuiView View { get { return view; } }
        public static int Index { get { return index; } }

        public static VehicleInfo Selected
        {
            get { return cars == null || cars.Count <= 0 ? null : cars[index].Car; }
        }

        public static void Open(int forGrade, float time, Action<bool> onDone)
        {
            UiManager ui = UiManager.Instance;
            // A second Open while a dialog is showing returns without calling onDone, so the first
            // dialog's callback stays in place.
            if (!ui || view) return;
            cars = Apprentice.RewardCars;
            // With no reward cars, the dialog is never opened and the caller gets false straight
            // away.
            if (cars.Count == 0)
            {
                onDone?.Invoke(false);
                return;
            }
            grade = Mathf.Clamp(forGrade, 0, 3);
            seconds = time;
            done = onDone;
            index = 0;
            paint = 0;
            busy = false;
            view = ui.Open(Dialog);
            if (!view)
            {
                onDone?.Invoke(false);
                return;
            }
            DriftCar car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            // Set here and cleared again in Close.
            if (car) car.ExternalControl = true;
            view.SetVisible("ID_CREATECAR_SELECT_PREV", false);
            view.SetVisible("ID_CREATECAR_SELECT_VERSION", false);
            record = MissionUi.Label(view.transform, new Vector2(300f, -620f), new Vector2(424f, 44f), 16,
                new Color(1f, 0.9f, 0.6f), TextAnchor.MiddleCenter);
            record.gameObject.AddComponent<Outline>().effectColor = Color.black;
            SetupPreview(ui);
            ui.On("ID_CREATECAR_SELECT_SELCARPREV", _ =>
            {
                // Adding Count before subtracting keeps the modulo non-negative: with 5 cars,
                // index 0 becomes (0+4)%5 = 4.
                index = (index + cars.Count - 1) % cars.Count;
                Refresh();
            });
            ui.On("ID_CREATECAR_SELECT_SELCARNEXT", _ =>
            {
                index = (index + 1) % cars.Count;
                Refresh();
            });
            for (int d = 1; d <= 4; d++)
            {
                // A copy is taken per iteration because the lambdas would otherwise all capture
                // the shared loop variable d and see its final value.
                int slot = d - 1;
                ui.On("ID_CREATECAR_SELECT_COLORCHK" + d, _ =>
                {
                    paint = slot;
                    Refresh();
                });
            }
            ui.On("ID_CREATECAR_SELECT_NEXT", _ => Confirm());
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE", 1f);
            Refresh();
        }

        /// <summary>
        /// Selects by the vehicle's Index field rather than its list position. Returns false when
        /// the dialog is closed or no car matches.
        /// </summary>
        public static bool Pick(int vehicleIndex)
        {
            if (!view) return false;
            int found = cars.FindIndex(c => c.Car.Index == vehicleIndex);
            if (found < 0) return false;
            index = found;
            Refresh();
            return true;
        }

        public static bool Locked
        {
            // False when there is no list, so Confirm's guard does not block on an empty or
            // unloaded list.
            get { return cars != null && cars.Count > 0 && !Apprentice.Allowed(grade, cars[index].Required); }
        }

        static void Refresh()
        {
            if (!view) return;
            VehicleInfo car = cars[index].Car;
            int required = cars[index].Required;
            // The neighbours wrap around, so with a single car the previous, current and next
            // plates all show the same car.
            VehicleInfo prev = cars[(index + cars.Count - 1) % cars.Count].Car;
            VehicleInfo next = cars[(index + 1) % cars.Count].Car;
            OriginalMenus.Plate(view, "ID_CREATECAR_SELECT_NAMEPOS", car.UiName, car);
            OriginalMenus.Plate(view, "ID_CREATECAR_SELECT_NAMEPOSPREV", prev.UiName, prev);
            OriginalMenus.Plate(view, "ID_CREATECAR_SELECT_NAMEPOSNEXT", next.UiName, next);
            OriginalMenus.Emblem(view, "ID_CREATECAR_SELECT_GRADEPOS", ShopData.Grade(car, 0));
            OriginalMenus.Emblem(view, "ID_CREATECAR_SELECT_GRADEPOSPREV", ShopData.Grade(prev, 0));
            OriginalMenus.Emblem(view, "ID_CREATECAR_SELECT_GRADEPOSNEXT", ShopData.Grade(next, 0));
            OriginalMenus.MakerEmblem(view, "ID_CREATECAR_SELECT_EMBLEMPOS", car.Maker);
            // The grade-0 entry supplies the stats when it exists; otherwise the gauges fall back
            // to the car's own fields.
            CarGrade stats = ShopData.Grade(car, 0);
            Gauge("SPEED", stats != null ? stats.Speed : car.Speed);
            Gauge("ACCEL", stats != null ? stats.Accel : car.Accel);
            Gauge("CRASH", stats != null ? stats.Crash : car.Crash);
            Gauge("BOOST", stats != null ? stats.Boost : car.Boost);
            for (int h = 1; h <= 4; h++)
            {
                NuiControlView color = view.Control("ID_CREATECAR_SELECT_COLOR" + h);
                if (color)
                    foreach (RawImage image in color.GetComponentsInChildren<RawImage>())
                        image.color = CarFactory.FactoryColor(car, h - 1);
                NuiControlView check = view.Control("ID_CREATECAR_SELECT_COLORCHK" + h);
                if (check) check.SetChecked(h - 1 == paint);
            }
            string lockText = Apprentice.LockText(grade, required);
            string recordText = Apprentice.Record(seconds);
            if (record)
                record.text = string.Join("\n", new[] { recordText, lockText }.Where(x => !string.IsNullOrEmpty(x)));
            // Next is enabled only when LockText returns null and no claim is pending.
            view.SetEnabled("ID_CREATECAR_SELECT_NEXT", lockText == null && !busy);
            if (preview) UnityEngine.Object.Destroy(preview);
            // The car is rebuilt on every refresh at y = -1000, the point the preview camera aims
            // at, so paint and car changes show immediately.
            preview = CarFactory.BuildVisual(car, paint, new Vector3(0f, -1000f, 0f), Quaternion.Euler(0f, 210f, 0f));
        }

        static void Gauge(string stat, int value)
        {
            // Pads the value to three digits, so 7 displays as "(007)".
            view.SetText("ID_CREATECAR_SELECT_TEXT_" + stat, string.Format("({0:000})", value));
            NuiControlView gauge = view.Control("ID_CREATECAR_SELECT_GAUGE_" + stat);
            if (!gauge) return;
            // Values 0..100 map to a fill of 0..1; 150 clamps to a full bar and negative values to
            // an empty one.
            float fill = Mathf.Clamp01(value / 100f);
            foreach (Transform child in gauge.transform)
            {
                RawImage image;
                if (!child.TryGetComponent(out image)) continue;
                RectTransform rect = (RectTransform)child;
                FullWidth full;
                // The original width and uvRect are stored once per child, so later calls scale
                // from the original instead of compounding. For example, width 200 and value 45
                // give 90 units wide with the uv width times 0.45.
                if (!child.TryGetComponent(out full))
                {
                    full = child.gameObject.AddComponent<FullWidth>();
                    full.Width = rect.sizeDelta.x;
                    full.Uv = image.uvRect;
                }
                rect.sizeDelta = new Vector2(full.Width * fill, rect.sizeDelta.y);
                Rect uv = full.Uv;
                uv.width *= fill;
                image.uvRect = uv;
            }
        }

        public static void Confirm()
        {
            if (!view || busy || Locked) return;
            // The car is captured now, so the success message names the claimed car even if the
            // selection moves while the reply is pending.
            VehicleInfo car = cars[index].Car;
            int required = cars[index].Required;
            busy = true;
            view.SetEnabled("ID_CREATECAR_SELECT_NEXT", false);
            AudioLibrary.PlaySfx("sfx/SID_ENTER_SUCCESS", 1f);
            Apprentice.Claim(seconds, car, required, paint, (Progress.Result r) =>
            {
                busy = false;
                if (!r.Ok)
                {
                    if (!string.IsNullOrEmpty(r.Error)) UiPopup.Message(r.Error, null);
                    // After a failure, Next is re-enabled only if the dialog is still open and the
                    // car is not locked.
                    if (view) view.SetEnabled("ID_CREATECAR_SELECT_NEXT", !Locked);
                    return;
                }
                ChatBox.System(car.UiName + " has been added to your garage.");
                // Copied first because Close sets done to null.
                Action<bool> callback = done;
                Close();
                if (GameFlow.Instance) GameFlow.Instance.RespawnCar();
                callback?.Invoke(true);
            });
        }

        public static void Close()
        {
            UiManager ui = UiManager.Instance;
            if (view)
            {
                // If the UiManager is gone, the view object is destroyed directly instead.
                if (ui) ui.Close(view);
                else UnityEngine.Object.Destroy(view.gameObject);
            }
            view = null;
            done = null;
            record = null;
            if (preview) UnityEngine.Object.Destroy(preview);
            if (previewCam) UnityEngine.Object.Destroy(previewCam.gameObject);
            if (previewLayer) UnityEngine.Object.Destroy(previewLayer.gameObject);
            if (previewRt)
            {
                // Release frees the texture's GPU memory before the asset itself is destroyed.
                previewRt.Release();
                UnityEngine.Object.Destroy(previewRt);
            }
            preview = null;
            previewCam = null;
            previewLayer = null;
            previewRt = null;
            DriftCar car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (car) car.ExternalControl = false;
        }

        static void SetupPreview(UiManager ui)
        {
            previewRt = new RenderTexture(1024, 768, 24);
            GameObject go = new GameObject("Apprentice Preview Camera");
            previewCam = go.AddComponent<Camera>();
            previewCam.clearFlags = CameraClearFlags.SolidColor;
            // The zero-alpha clear colour lets only the car show over the UI layer.
            previewCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            previewCam.targetTexture = previewRt;
            // Places the camera 1.6 above and 6.2 behind the preview car's spot at y = -1000,
            // aiming at a point 0.6 above it.
            previewCam.transform.position = new Vector3(0f, -998.4f, -6.2f);
            previewCam.transform.LookAt(new Vector3(0f, -999.4f, 0f));
            previewCam.fieldOfView = 40f;
            go.AddComponent<GarageLighting>();
            go.AddComponent<Light>().type = LightType.Directional;
            previewLayer = ui.Layer("Apprentice Car Preview", -1);
            // The layer image displays whatever the camera renders into the texture.
            previewLayer.texture = previewRt;
        }

        /// <summary>
        /// Per-child cache of a gauge image's full-size width and uvRect, used by Gauge.
        /// </summary>
        sealed class FullWidth : MonoBehaviour
        {
            public float Width;
            public Rect Uv;
        }
    }
}
