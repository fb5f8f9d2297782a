/*
 * Runs the in-car HUD and the small menus hung off it. Show opens the speedometer and the main
 * button bar, builds an arc fill over the booster ring and registers the button handlers; Update
 * then redraws speed, gear, RPM needle and booster every frame. It also polls the Interface option
 * every half second to rebuild the bar. Notebook and ItemShop are static single-view dialogs that
 * open, toggle and close from the bar. SpeedItems is a lazily created singleton that stacks
 * used-item icons and fades them out by age.
 */
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The driving HUD: speedo dial (speed, gear, RPM needle), the Booster
    /// gauge, the MITRON low-fuel warning, and the main button bar at the
    /// bottom, Basic or Advance per the Interface option.
    /// </summary>
    public sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned from outside; while it is null, Update still handles hotkeys and
        /// profile polling but leaves the dial untouched.
        /// </summary>
        public DriftCar Car;

        /// <summary>
        /// Opened in Show; every use is null-guarded because the open can fail.
        /// </summary>
        private NuiView speedo;
        private NuiView mainBar;
        private RectTransform needle;        // ID_SPEEDMETER_RPMARROW
        private ArcFillImage booster;        // overlaid on ID_SPEEDMETER_GAUGE_2

        // Needle and booster arc geometry.
        const float RpmZeroDeg = 196f;
        /// <summary>
        /// Needle angles for 0 and full RPM. For example, half RPM gives Lerp(196, -44, 0.5) = 76
        /// degrees, and the -90 offset in Update turns that into a z rotation of -14.
        /// </summary>
        const float RpmFullDeg = -44f;
        static readonly Vector2 BoosterHubPx = new Vector2(117.5f, 129.5f); // dial center
        /// <summary>
        /// Copied into the ArcFillImage in Show, which fills the arc from the start angle toward
        /// the end angle.
        /// </summary>
        const float BoosterStartDeg = 205f;
        const float BoosterEndDeg = 23f;

        /// <summary>
        /// Dialog ids for the two main bars; barType 0 selects BasicBar and any other value selects
        /// AdvBar.
        /// </summary>
        public const int AdvBar = 3010000;
        public const int BasicBar = 3020000;

        /// <summary>
        /// Call order matters: barType is set before SetupBar so the Bar prefix matches the opened
        /// view. SetupBar also runs before UpdateProfile because it captures the exp fill that
        /// UpdateProfile scales.
        /// </summary>
        public void Show()
        {
            var ui = UiManager.Instance;
            speedo = ui.Open(320000);

            // The Interface option picks the main bar.
            barType = GameOptions.MainUIType;
            // barType records the bar actually opened, and SwapBarIfChanged later compares the
            // option against it.
            mainBar = ui.Open(barType == 0 ? BasicBar : AdvBar);

            var arrow = speedo ? speedo.Control("ID_SPEEDMETER_RPMARROW") : null;
            if (arrow)
                needle = arrow.transform as RectTransform;

            // The booster gauge overlays the speedo's own ring image
            // (ID_SPEEDMETER_GAUGE_2: same texture, same place) with an
            // angular fill running from StartDeg toward EndDeg.
            var gauge = speedo ? speedo.Control("ID_SPEEDMETER_GAUGE_2") : null;
            var ring = gauge ? gauge.GetComponentInChildren<RawImage>() : null;
            if (ring)
            {
                // The fill is parented to the ring's own parent and copies its position, size,
                // texture, UV and color, so it lands exactly on the ring it replaces.
                booster = NuiView.NewRect("Booster Fill", ring.transform.parent).gameObject
                    .AddComponent<ArcFillImage>();
                var rt = booster.rectTransform;
                rt.anchoredPosition = ring.rectTransform.anchoredPosition;
                rt.sizeDelta = ring.rectTransform.sizeDelta;
                booster.Texture = ring.texture;
                booster.UvRect = ring.uvRect;
                booster.color = ring.color;
                // Turned off so the overlay never swallows clicks meant for the dial.
                booster.raycastTarget = false;
                booster.CenterPx = BoosterHubPx;
                booster.StartDeg = BoosterStartDeg;
                booster.EndDeg = BoosterEndDeg;
                ring.gameObject.SetActive(false); // the fill replaces it
            }

            // If the speedo failed to open, SetVisible is skipped entirely.
            if (speedo)
                foreach (var hiddenResource in new[] { "ID_SPEEDMETER_BETALABEL" })
                    speedo.SetVisible(hiddenResource, false);
            SetupBar(ui);
            UpdateProfile();
            CarAudio.Show();
        }

        /// <summary>
        /// Control-id prefix for the live bar. For example, "EXP" becomes "ID_MAINBUTTON_EXP" on
        /// the basic bar and "ID_MAINBUTTON_ADV_EXP" on the advance bar.
        /// </summary>
        string Bar => barType == 0 ? "ID_MAINBUTTON_" : "ID_MAINBUTTON_ADV_";

        /// <summary>The live main-button bar view.</summary>
        public NuiView MainBar => mainBar;

        /// <summary>
        /// Prepares the freshly opened bar: hides unwanted children, captures the exp fill and
        /// registers click handlers by control id. Show and SwapBarIfChanged both call it.
        /// </summary>
        void SetupBar(UiManager ui)
        {
            // Without a bar nothing is hidden, expFill keeps its previous value and no handlers
            // are registered.
            if (!mainBar) return;

            // Hide the bar's stray text boxes and notices.
            foreach (var child in mainBar.Controls)
                if (child.Data.IdName.EndsWith("TEXT") || child.Data.IdName.EndsWith("_TEXT") || child.Data.IdName.Contains("NOTE_NOTICE") || child.Data.IdName.Contains("NOTIFY"))
                    child.gameObject.SetActive(false);

            // Level and exp rate are shown, the raw exp numbers are not.
            foreach (var resource in new[] { "EXPBASE", "LEVNUM", "EXPRATE" })
                mainBar.SetVisible(Bar + resource, true);
            // The EXPNUM text is still written by UpdateProfile; it simply stays hidden.
            foreach (var resource in new[] { "EXPNUM", "EXPNUMBG" })
                mainBar.SetVisible(Bar + resource, false);

            // Exp fill: its full width and UV are kept so UpdateProfile can
            // scale both by the rate.
            var expCtrl = mainBar.Control(Bar + "EXP");
            expFill = expCtrl ? expCtrl.GetComponentInChildren<RawImage>() : null;
            // The full width and UV are captured once per setup, so UpdateProfile always scales
            // from these originals and repeated calls never shrink the fill cumulatively.
            if (expFill) { expUv = expFill.uvRect; expWidth = expFill.rectTransform.sizeDelta.x; }

            // Advance bar.
            ui.On("ID_MAINBUTTON_ADV_MYINFO", _ => Menus.MyInfo());
            ui.On("ID_MAINBUTTON_ADV_INVENTORY", _ => Menus.Inventory());
            ui.On("ID_MAINBUTTON_ADV_SHOP", _ => Menus.Shop());
            ui.On("ID_MAINBUTTON_ADV_QUEST", _ => Menus.Quests());
            ui.On("ID_MAINBUTTON_ADV_LICENSE", _ => WorkshopMenus.Licences());
            ui.On("ID_MAINBUTTON_ADV_SKILLBOOK", _ => WorkshopMenus.Manufacturing());
            ui.On("ID_MAINBUTTON_ADV_LADDER", _ => Ladder.Open());
            ui.On("ID_MAINBUTTON_ADV_COMM", _ => Social.Community.Toggle());
            ui.On("ID_MAINBUTTON_ADV_COUPON", _ => CouponBook.Open());
            ui.On("ID_MAINBUTTON_ADV_GOTCHA", _ => Gacha.Open());

            // Basic bar: ID_MAINBUTTON_SHOP opens the ITEM SHOP menu and
            // ID_MAINBUTTON_NOTEBOOK the Notebook.
            ui.On("ID_MAINBUTTON_MYINFO", _ => Menus.MyInfo());
            ui.On("ID_MAINBUTTON_INVENTORY", _ => Menus.Inventory());
            // The basic SHOP button opens the ITEM SHOP dialog, while HOTKEY_SHOP goes straight to
            // VShop.
            ui.On("ID_MAINBUTTON_SHOP", _ => ItemShop.Toggle());
            ui.On("ID_MAINBUTTON_NOTEBOOK", _ => Notebook.Toggle());
            ui.On("ID_MAINBUTTON_HOTKEY_COMM", _ => Social.Community.Toggle());
            ui.On("ID_MAINBUTTON_HOTKEY_MYINFO", _ => Menus.MyInfo());
            ui.On("ID_MAINBUTTON_HOTKEY_INVENTORY", _ => Menus.Inventory());
            ui.On("ID_MAINBUTTON_HOTKEY_SHOP", _ => ItemShop.VShop());
            ui.On("ID_MAINBUTTON_HOTKEY_COUPON", _ => CouponBook.Open());
            ui.On("ID_MAINBUTTON_HOTKEY_LADDER", _ => Ladder.Open());
            ui.On("ID_MAINBUTTON_HOTKEY_QUEST", _ => Menus.Quests());
            ui.On("ID_MAINBUTTON_HOTKEY_GACHA", _ => Gacha.Open());
            ui.On("ID_MAINBUTTON_HOTKEY_LICENCE", _ => WorkshopMenus.Licences());
            ui.On("ID_MAINBUTTON_HOTKEY_SKILLBOOK", _ => WorkshopMenus.Manufacturing());
            ui.On("ID_MAINBUTTON_CARAUDIO_OPEN", _ => CarAudio.Toggle());
            ui.On("ID_MAINBUTTON_FRIEND", _ => Social.BasicBarSocial.OpenFriends(0));
            ui.On("ID_MAINBUTTON_MESSAGE", _ => Social.BasicBarSocial.OpenInbox(false));
            ui.On("ID_MAINBUTTON_OPTION", _ => OriginalMenus.Options());
        }

        int barType; // 0 = basic, 1 = advance, what the live bar holds
        RawImage expFill;
        Rect expUv;
        float expWidth;
        /// <summary>
        /// Unscaled time of the next option and profile poll in Update.
        /// </summary>
        float nextProfile;
        /// <summary>
        /// Smoothed needle position in 0..1; it carries over between frames.
        /// </summary>
        float smoothRpm;

        /// <summary>Rebuild the bar when the Interface option changes.</summary>
        void SwapBarIfChanged()
        {
            // Exits cheaply when the option still matches the live bar.
            if (!mainBar || GameOptions.MainUIType == barType) return;
            var ui = UiManager.Instance;
            if (!ui) return;
            ui.Close(mainBar);
            // Notebook and ItemShop belong to the basic bar, so they are closed before the bar is
            // replaced.
            Notebook.Close();
            ItemShop.Close();
            barType = GameOptions.MainUIType;
            mainBar = ui.Open(barType == 0 ? BasicBar : AdvBar);
            // Setup runs again because the exp fill references the old, now closed view.
            SetupBar(ui);
            UpdateProfile();
            // The mission tracker has a classic and an advanced window too.
            MissionTracker.Refresh();
        }

        /// <summary>
        /// Besides the two views, closes the bar dialogs, empties the item-icon stack and hides car
        /// audio.
        /// </summary>
        public void Hide()
        {
            UiManager.Instance?.Close(speedo);
            UiManager.Instance?.Close(mainBar);
            Notebook.Close();
            ItemShop.Close();
            SpeedItems.Clear();
            CarAudio.Hide();    // in-game only, same as the speedometer
        }

        /// <summary>Level + exp bar from the current profile.</summary>
        public void UpdateProfile()
        {
            var p = PlayerProfile.Current;
            if (!mainBar || p == null) return;
            // For example, Exp 150 with ExpToNext 600 gives rate 0.25 and the label "25.0%". An
            // ExpToNext of zero or less gives rate 0, and over-full exp is clamped to 1.
            var rate = p.ExpToNext > 0 ? Mathf.Clamp01((float)p.Exp / p.ExpToNext) : 0f;
            mainBar.SetText($"{Bar}LEVNUM", $"Lv {p.Level}");
            mainBar.SetText($"{Bar}EXPNUM", $"{p.Exp} / {p.ExpToNext}");
            mainBar.SetText($"{Bar}EXPRATE", $"{rate * 100f:F1}%");
            if (expFill)
            {
                var rt = expFill.rectTransform;
                rt.sizeDelta = new Vector2(expWidth * rate, rt.sizeDelta.y);
                // The UV width is scaled along with the rect, so the texture is cropped rather
                // than squashed.
                expFill.uvRect = new Rect(expUv.x, expUv.y, expUv.width * rate, expUv.height);
                // Disabled at zero so no zero-width image is drawn.
                expFill.enabled = rate > 0f;
            }
        }

        /// <summary>
        /// Bar hotkeys: F1..F12 (key codes 112..123) click the bar button whose
        /// "J" value is that key; values from 300 up are shifted down by 200.
        /// </summary>
        void BarHotkeys()
        {
            var kb = Keyboard.current;
            // Hotkeys are ignored while the chat box has focus or a menu is open.
            if (kb == null || !mainBar || ChatBox.Typing ||
                (GameFlow.Instance && GameFlow.Instance.MenuOpen)) return;
            var pressed = new[] {
                kb.f1Key, kb.f2Key, kb.f3Key, kb.f4Key, kb.f5Key, kb.f6Key,
                kb.f7Key, kb.f8Key, kb.f9Key, kb.f10Key, kb.f11Key, kb.f12Key,
            };
            var key = 0;
            // If several F keys go down in the same frame, the highest one wins.
            for (var i = 0; i < pressed.Length; i++)
                if (pressed[i].wasPressedThisFrame) key = 112 + i;
            if (key == 0) return;
            foreach (var c in mainBar.Controls)
            {
                // A control with no J value defaults to 0, which never matches a key code.
                var j = NuiControl.Int(c.Data.Nation, "J", 0);
                // For example, a J of 312 becomes 112, which is F1.
                if (j >= 300) j = j - 200;
                // Only the first active match in Controls order is clicked, then the loop stops.
                if (j == key && c.isActiveAndEnabled)
                {
                    UiSounds.Click();
                    // Clicking by id routes the press through the same handler registered in
                    // SetupBar.
                    mainBar.Click(c.Data.IdName);
                    break;
                }
            }
        }

        void Update()
        {
            BarHotkeys();
            // Unscaled time keeps the half-second poll running while the game is time-scaled or
            // paused.
            if (Time.unscaledTime >= nextProfile)
            {
                nextProfile = Time.unscaledTime + 0.5f;
                SwapBarIfChanged();
                UpdateProfile();
            }
            if (!speedo || !Car) return;

            // Speed: three single-digit tiles, leading zeros blanked.
            var kmh = Mathf.Clamp(Mathf.RoundToInt(Car.SpeedKmh), 0, 999);
            SetDigit("ID_SPEEDMETER_NUM_100_", kmh / 100, kmh >= 100);
            SetDigit("ID_SPEEDMETER_NUM_10_",  kmh / 10 % 10, kmh >= 10);
            SetDigit("ID_SPEEDMETER_NUM_1_",   kmh % 10, true);

            // Gear: driving always shows its gear (1..5), reverse shows R.
            var reverse = Car.Gear < 0;
            // Gear 0 clamps to 1, so neutral shows as first gear; reverse hides every number tile.
            var gear = Mathf.Clamp(Car.Gear, 1, 5);
            speedo.SetVisible("ID_SPEEDMETER_GEAR_R", reverse);
            // The loop runs to 6 so the GEAR_6 tile is always hidden, because gear never exceeds
            // 5.
            for (var g = 1; g <= 6; g++)
                speedo.SetVisible("ID_SPEEDMETER_GEAR_" + g, !reverse && g == gear);
            speedo.SetVisible("ID_SPEEDMETER_GEAR_AT", true);
            speedo.SetVisible("ID_SPEEDMETER_GEAR_MT", false);

            // RPM needle: rotates about its pivot, lightly smoothed.
            if (needle)
            {
                // RPM is floored at 800 and divided by 10000. For example, 400 gives 0.08, 5000
                // gives 0.5, and 12000 clamps to 1.
                var rpm01 = Mathf.Clamp01(Mathf.Max(Car.Rpm, 800f) / 10000f); // idle..max RPM
                // Frame-rate independent exponential smoothing. At 60 fps each frame moves about
                // 15% of the way to the target, and since scaled deltaTime is used the needle
                // freezes when timeScale is 0.
                smoothRpm = Mathf.Lerp(smoothRpm, rpm01, 1f - Mathf.Exp(-10f * Time.deltaTime));
                var deg = Mathf.Lerp(RpmZeroDeg, RpmFullDeg, smoothRpm);
                needle.localEulerAngles = new Vector3(0f, 0f, deg - 90f);
            }

            // Booster gauge fill and the low-fuel warning.
            if (booster)
            {
                // BoostGauge is treated as 0..1, since 0.999 counts as full below.
                booster.SetFill(Car.BoostGauge);
                speedo.SetVisible("ID_SPEEDMETER_MITRONWARNING", MittronFuel.Low);
                speedo.SetVisible("ID_SPEEDMETER_MITRONWARNING_L", MittronFuel.Low);

                // Flashing: rapid pulse while boosting, a slow breath when
                // the gauge is full, steady otherwise.
                var flash = Car.Boosting
                    ? 0.75f + 0.25f * Mathf.Sin(Time.time * 18f)
                    : Car.BoostGauge >= 0.999f
                        ? 0.8f + 0.2f * Mathf.Sin(Time.time * 4f)
                        : 1f;
                // Only alpha changes, so the color copied from the ring is kept.
                var c = booster.color;
                c.a = flash;
                booster.color = c;
            }
        }

        /// <summary>
        /// Each place value has ten tiles, suffixed 0 to 9; at most one is shown, and none when
        /// visible is false.
        /// </summary>
        void SetDigit(string prefix, int digit, bool visible)
        {
            for (var i = 0; i < 10; i++)
                speedo.SetVisible(prefix + i, visible && i == digit);
        }
    }

    /// <summary>
    /// The Notebook menu (dialog 4060000): coupon book, mission (quest) book
    /// and licenses, opened from the basic bar's ID_MAINBUTTON_NOTEBOOK.
    /// </summary>
    public static class Notebook
    {
        public const int Dialog = 4060000;
        /// <summary>
        /// The single open dialog, or null; IsOpen and every Close rely on it.
        /// </summary>
        static NuiView view;

        public static bool IsOpen => view;

        /// <summary>The bar button's toggle.</summary>
        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        public static void Open()
        {
            var ui = UiManager.Instance;
            // Opening while already open is a no-op, so handlers are not registered twice from
            // here.
            if (!ui || view) return;
            view = ui.Open(Dialog);
            if (!view) return;
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE");

            // Each target closes the notebook silently first, so only the new window's sound
            // plays.
            ui.On("ID_NOTEBOOK_COUPONBOOK", _ => { Close(false); CouponBook.Open(); });
            ui.On("ID_NOTEBOOK_MISSIONBOOK", _ => { Close(false); Menus.Quests(); });
            ui.On("ID_NOTEBOOK_LICENSE", _ => { Close(false); WorkshopMenus.Licences(); });
            ui.On("ID_NOTEBOOK_CLOSE", _ => Close());
        }

        public static void Close() => Close(sound: true);

        static void Close(bool sound)
        {
            // Closing when nothing is open does nothing and plays no sound.
            if (!view) return;
            if (sound) AudioLibrary.PlaySfx("sfx/SID_SYSWIN_DESTROY");
            UiManager.Instance?.Close(view);
            // Cleared so IsOpen turns false and the next Open works again.
            view = null;
        }
    }

    /// <summary>
    /// The ITEM SHOP menu (dialog 4070000): the basic bar's SHOP button -
    /// VShop and the Capsule Box.
    /// </summary>
    public static class ItemShop
    {
        public const int Dialog = 4070000;
        static NuiView view;

        public static bool IsOpen => view;

        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        public static void Open()
        {
            var ui = UiManager.Instance;
            // Same single-instance guard as the Notebook.
            if (!ui || view) return;
            view = ui.Open(Dialog);
            if (!view) return;
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE");

            // The dialog closes silently before its target opens.
            ui.On("ID_ITEMSHOP_VSHOP", _ => { Close(false); VShop(); });
            ui.On("ID_ITEMSHOP_CAPSULEBOX", _ => { Close(false); Gacha.Open(); });
            ui.On("ID_ITEMSHOP_CLOSE", _ => Close());
        }

        /// <summary>The VShop box: the shop in the city, the original item browser outside it.</summary>
        public static void VShop()
        {
            var gf = GameFlow.Instance;
            // Without a GameFlow instance, or outside the city, this falls back to Menus.Shop.
            if (gf && gf.InCity) CustomShop.Open();
            else Menus.Shop();
        }

        public static void Close() => Close(sound: true);

        static void Close(bool sound)
        {
            if (!view) return;
            if (sound) AudioLibrary.PlaySfx("sfx/SID_SYSWIN_DESTROY");
            UiManager.Instance?.Close(view);
            view = null;
        }
    }

    /// <summary>
    /// Up to six item icons shown as items are used, newest first: each
    /// fades in over 0.2 s, stays 3 s, then fades out over 1 s. The Advance
    /// interface uses its own dialog and ID_SPEEDITEM_ADV_ ids.
    /// </summary>
    public sealed class SpeedItems : MonoBehaviour
    {
        public const int Dialog = 340000;
        public const int AdvDialog = 350000;
        public const int Max = 6;
        public const float PopIn = 0.2f, Stay = 3f, FadeOut = 1f;

        /// <summary>
        /// Checked only in Add; icons already shown still finish their fade.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Created on the first Add and kept across scene loads; OnDestroy clears it.
        /// </summary>
        static SpeedItems instance;

        sealed class Entry
        {
            public string Icon;
            public float Born;
        }

        /// <summary>
        /// Newest entry is at index 0, and slot numbers follow this order.
        /// </summary>
        readonly List<Entry> entries = new();
        NuiView view;

        public static int Count => instance ? instance.entries.Count : 0;
        /// <summary>
        /// Builds a new list on each call; it is empty when no instance exists.
        /// </summary>
        public static IReadOnlyList<string> Icons
        {
            get
            {
                var icons = new List<string>();
                if (instance)
                    foreach (var e in instance.entries)
                        icons.Add(e.Icon);
                return icons;
            }
        }
        public static NuiView View => instance ? instance.view : null;

        public static void Add(string icon)
        {
            // Empty icons are ignored, and so is every Add when there is no UiManager.
            if (!Enabled || string.IsNullOrEmpty(icon) || !UiManager.Instance) return;
            if (!instance)
            {
                var go = new GameObject("Speed Items");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SpeedItems>();
            }
            instance.Push(icon);
        }

        public static void Clear()
        {
            if (!instance) return;
            instance.entries.Clear();
            instance.Hide();
        }

        void Push(string icon)
        {
            // The entry is inserted at the front. A seventh push drops the oldest, so the list
            // never exceeds Max.
            entries.Insert(0, new Entry { Icon = icon, Born = Time.unscaledTime });
            if (entries.Count > Max) entries.RemoveAt(entries.Count - 1);
            // The dialog follows the current Interface option; if the advance dialog fails to
            // open, the basic one is tried.
            if (!view)
                view = UiManager.Instance.Open(GameOptions.MainUIType == 0 ? Dialog : AdvDialog);
            if (!view) view = UiManager.Instance.Open(Dialog);
            Layout();
        }

        /// <summary>
        /// The prefix comes from the dialog actually open, so the basic fallback uses the basic
        /// ids.
        /// </summary>
        string P => view && view.Dialog != null && view.Dialog.Id == AdvDialog
            ? "ID_SPEEDITEM_ADV_" : "ID_SPEEDITEM_";

        void Layout()
        {
            if (!view) return;
            view.SetVisible(P + "ORIGIN", false); // base anchor: never shown
            for (var i = 0; i < Max; i++)
            {
                // Slots are numbered "01" to "06".
                var n = (i + 1).ToString("00");
                var on = i < entries.Count;
                view.SetVisible(P + "BGITEM" + n, on);
                if (on) EventUi.Icon(view, P + "ITEM" + n, entries[i].Icon);
                else view.SetVisible(P + "ITEM" + n, false);
            }
        }

        void Update()
        {
            if (!view) return;
            var now = Time.unscaledTime;
            // Entries older than Stay + FadeOut (4 s) are dropped, and Layout shifts the remaining
            // icons into lower slots.
            if (entries.RemoveAll(e => now - e.Born >= Stay + FadeOut) > 0) Layout();
            // Closes the dialog once empty; the next Add reopens it.
            if (entries.Count == 0) { Hide(); return; }
            for (var i = 0; i < entries.Count; i++)
            {
                var age = now - entries[i].Born;
                // 0.2 s fade-in, hold, 1 s fade-out.
                var scale = age < PopIn ? age / PopIn
                    : age > Stay ? 1f - (age - Stay) / FadeOut : 1f;
                var n = (i + 1).ToString("00");
                SetAlpha(view.Control(P + "ITEM" + n), scale);
                SetAlpha(view.Control(P + "BGITEM" + n), scale);
            }
        }

        /// <summary>
        /// Adds a CanvasGroup the first time it is needed; raycasts are disabled so fading icons
        /// never catch clicks.
        /// </summary>
        static void SetAlpha(NuiControlView c, float a)
        {
            if (!c) return;
            var cg = c.GetComponent<CanvasGroup>();
            if (!cg) cg = c.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = Mathf.Clamp01(a);
            cg.blocksRaycasts = false;
        }

        void Hide()
        {
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }

        void OnDestroy()
        {
            // Only the registered instance clears the static reference.
            if (instance == this) instance = null;
        }
    }
}
