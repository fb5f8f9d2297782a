/*
 * Keeps two battle-item quick slots per player profile, saved in PlayerPrefs, and spends items
 * from them during PvP races. Use checks the slot's cooldown, the lower-half gate rule and the
 * eboost gauge threshold, then starts a three-second cooldown and runs an "item.use" progress
 * operation that takes one item from the profile. On success, Apply records timed kinds, handles
 * repair and recharge itself, and raises Used, which BattleItemEffects handles for crash,
 * invincible, dcr and eboost. A Driver component, created once a UiManager exists, opens and
 * closes the race HUD and inventory setup views each frame, reads keys 1 and 2, and redraws icons,
 * counts and cooldown covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DriftCity.Game
{
    // The battle-item quick slots on the PvP race HUD, plus the inventory widget they are stocked from.
    public static class BattleQuickSlots
    {
        /// <summary>
        /// Checked in Driver.Update for both the race HUD and the setup views, so clearing it
        /// closes both on the next frame.
        /// </summary>
        public static bool Feature = true;

        /// <summary>
        /// Ord has two labels and Keys reads only digits 1 and 2, so a larger value needs those
        /// extended as well.
        /// </summary>
        public const int Slots = 2;

        /// <summary>
        /// Also the full-height reference for the cooldown bar in Cover.
        /// </summary>
        public const float Cooldown = 3f;

        /// <summary>
        /// Maps item id to effect kind and duration in seconds; a duration of 0 marks an instant
        /// kind that Apply never records in activeUntil.
        /// </summary>
        public static readonly Dictionary<string, (string Kind, float Seconds)> Items = new Dictionary<string, (string, float)>
        {
            ["i_n_00055"] = ("crash", 20f),
            ["i_n_00056"] = ("recharge", 40f),
            ["i_n_00058"] = ("invincible", 10f),
            ["i_b_untouchable_10"] = ("invincible", 10f), ["i_b_untouchable_30"] = ("invincible", 10f),
            ["i_n_00059"] = ("dcr", 10f),
            ["i_b_skidrush_10"] = ("dcr", 10f), ["i_b_skidrush_30"] = ("dcr", 10f),
            ["i_n_00060"] = ("eboost", 0f),
            ["i_b_quickb_10"] = ("eboost", 0f), ["i_b_quickb_30"] = ("eboost", 0f),
            ["i_n_00099"] = ("repair", 0f),
        };

        // Kinds that only work while the player passes the gates in the lower half of the field.
        private static readonly HashSet<string> LowOnly = new HashSet<string> { "crash", "recharge", "invincible", "dcr" };
        /// <summary>
        /// Time.time at which each timed kind expires; entries are overwritten on reuse and never
        /// removed, only left to expire.
        /// </summary>
        private static readonly Dictionary<string, float> activeUntil = new Dictionary<string, float>();
        public static bool IsActive(string kind) => activeUntil.TryGetValue(kind, out var t) && t > Time.time;

        /// <summary>
        /// Holds bag entry keys (BagEntry.Key, not Id); Entry resolves them against the current
        /// profile's bag each time.
        /// </summary>
        private static readonly string[] slots = new string[Slots];
        /// <summary>
        /// Per-slot cooldown ends; kept only in memory, not saved.
        /// </summary>
        private static readonly float[] coolUntil = new float[Slots];
        /// <summary>
        /// Pref key of the last Load, so PlayerPrefs is read again only after the profile or save
        /// slot changes.
        /// </summary>
        private static string loadedFor;

        /// <summary>
        /// Raised after an item is successfully spent, with its kind and duration.
        /// </summary>
        public static event Action<string, float> Used;

        /// <summary>
        /// When left null, the lower-half rule is skipped and LowOnly kinds can be used anywhere.
        /// </summary>
        public static Func<bool> InLowerHalf;

        private static PlayerProfile P => PlayerProfile.Current;

        public static bool IsBattleItem(BagEntry e) =>
            e != null && e.Kind == BagKind.Stack && Items.ContainsKey(e.Id);

        /// <summary>
        /// Online profiles are keyed by name only; offline ones also carry the save slot, e.g.
        /// offline slot 2 named Ace gives "DriftCity.BattleSlots.offline2.Ace".
        /// </summary>
        private static string PrefKey(PlayerProfile p) => "DriftCity.BattleSlots." + (p.OnlineDriver ? "online" : "offline" + PlayerProfile.Slot) + "." + p.Name;

        /// <summary>
        /// Cheap to call every frame: after the first read for a key it returns at once.
        /// </summary>
        private static void Load()
        {
            if (P == null) return;
            var key = PrefKey(P);
            if (loadedFor == key) return;
            loadedFor = key;
            var parts = PlayerPrefs.GetString(key, "").Split('|');
            // Missing parts and parts of two characters or fewer become empty slots; e.g. "keyA|"
            // splits to ["keyA", ""], giving slot 0 = keyA, slot 1 = null.
            for (int i = 0; i < Slots; i++) slots[i] = i < parts.Length && parts[i].Length > 2 ? parts[i] : null;
        }
        private static void Save()
        {
            if (P == null) return;
            // Empty slots are written as empty strings so each key keeps its position when Load
            // splits on '|'.
            PlayerPrefs.SetString(PrefKey(P), string.Join("|", slots.Select(s => s ?? "")));
            PlayerPrefs.Save();
        }

        public static string Get(int i) { Load(); return (i >= 0 && i < Slots) ? slots[i] : null; }
        public static BagEntry Entry(int i) => ItemCatalog.Find(P, Get(i));
        /// <summary>
        /// Clamped at zero; an out-of-range index reports no cooldown.
        /// </summary>
        public static float CooldownLeft(int i) => (i >= 0 && i < Slots) ? Mathf.Max(0f, coolUntil[i] - Time.time) : 0f;

        public static bool Assign(int i, BagEntry e)
        {
            Load(); if (i < 0 || i >= Slots || e == null) return false;
            if (!IsBattleItem(e)) { UiPopup.Message("Only Battle Zone items go in the battle slots.", null); return false; }
            // Removing the key from other slots first means dropping an item already in slot 0
            // onto slot 1 leaves slot 0 empty.
            for (int k = 0; k < Slots; k++)                      // one slot per item
                if (slots[k] == e.Key) slots[k] = null;
            slots[i] = e.Key;
            Save();
            AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP", 1f);
            Refresh();
            return true;
        }
        public static void Clear(int i) { Load(); if (i < 0 || i >= Slots) return; slots[i] = null; Save(); Refresh(); }

        public static bool Use(int i)
        {
            // Use calls no Load itself; Entry reaches it through Get.
            if (P == null || i < 0 || i >= Slots || CooldownLeft(i) > 0f) return false;
            var e = Entry(i);
            if (e == null || !Items.TryGetValue(e.Id, out var fx)) return false;

            // With no car, the eboost gauge check below is skipped.
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (LowOnly.Contains(fx.Kind) && InLowerHalf != null && !InLowerHalf())
            {
                DriftCity.Net.ChatBox.System("This item works only while you pass the gates in the lower half of the field.");
                return false;
            }
            if (fx.Kind == "eboost" && car && car.BoostGauge < 0.3f)
            {
                DriftCity.Net.ChatBox.System("The Boost Gauge must be 30% or higher.");
                return false;
            }
            // The cooldown starts before the operation runs and is kept whatever its outcome, so a
            // second press within three seconds is rejected.
            coolUntil[i] = Time.time + Cooldown;

            var id = e.Id;
            // The operation carries the item id and the profile's current car; its handler refuses
            // when the count is zero or less, otherwise removes one. Apply runs only on an Ok
            // result, while Refresh runs in both cases.
            Progress.Op("item.use", new Dictionary<string, object> { ["id"] = id, ["slot"] = P.CurrentCar }, () =>
            {
                if (P.Count(id) <= 0) return new Progress.Result { Error = "You don't have that." };
                P.Give(id, -1);
                return new Progress.Result { Ok = true };
            }, r => { if (r.Ok) Apply(id, fx.Kind, fx.Seconds); Refresh(); });
            return true;
        }

        private static void Apply(string id, string kind, float seconds)
        {
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            // Instant kinds such as eboost and repair never enter activeUntil, so IsActive stays
            // false for them.
            if (seconds > 0f) activeUntil[kind] = Time.time + seconds;
            switch (kind)
            {
                case "repair":
                    // Repairs the car by 0.30; the repair effect is still played when there is no
                    // car.
                    if (car) car.Repair(0.30f);
                    GameEffects.RepairGirl(car, false);
                    break;
                case "recharge":
                    // Passes the item's duration (40 s for the recharge item) as the length of the
                    // faster fill.
                    if (car && Driver.Instance) Driver.Instance.Recharge(car, seconds);
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL", 1f);
                    break;
                default:                  // crash, invincible, dcr, eboost → BattleItemEffects
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL", 1f);
                    break;
            }
            ChatBox.System("Used " + ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = id }) + ".");
            // Subscriber exceptions are logged rather than thrown, so the Refresh that follows in
            // Use's result callback still runs.
            try { Used?.Invoke(kind, seconds); } catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>
        /// Does nothing until a Driver exists.
        /// </summary>
        public static void Refresh()
        {
            if (Driver.Instance) Driver.Instance.Redraw();
        }

        /// <summary>
        /// Null whenever no Driver exists or the view is closed.
        /// </summary>
        public static NuiView Tiles        => Driver.Instance ? Driver.Instance.tiles : null;
        public static NuiView Covers       => Driver.Instance ? Driver.Instance.covers : null;
        public static NuiView SetupView    => Driver.Instance ? Driver.Instance.setupA : null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Removing before adding keeps a single Tick subscription if Boot runs more than once.
            Canvas.willRenderCanvases -= Tick;
            Canvas.willRenderCanvases += Tick;
        }

        /// <summary>
        /// Runs before every canvas render. It creates the Driver only once a UiManager exists and
        /// none is present; Awake then sets Instance, so later calls return early.
        /// DontDestroyOnLoad keeps it alive across scenes.
        /// </summary>
        private static void Tick()
        {
            if (!Application.isPlaying || Driver.Instance || !UiManager.Instance) return;
            var g = new GameObject("Battle Quick Slots");
            UnityEngine.Object.DontDestroyOnLoad(g);
            g.AddComponent<Driver>();
        }

        internal sealed class Driver : MonoBehaviour
        {
            internal NuiView tiles;
            internal NuiView covers;
            internal NuiView setupA;
            internal NuiView setupB;
            /// <summary>
            /// rechargeCar, rechargeUntil and rechargeBase hold the car whose fill rate was
            /// changed, when to undo it and the BoostFillSeconds value to restore.
            /// </summary>
            private DriftCar rechargeCar;
            /// <summary>
            /// lastCar and lastPvp let PvpMode be written only when the car or the window state
            /// changes.
            /// </summary>
            private DriftCar lastCar;
            private bool lastPvp;
            private float rechargeUntil;
            private float rechargeBase;

            private static readonly string[] Ord = { "1ST", "2ND" };

            public static Driver Instance { get; private set; }
            private void Awake() => Instance = this;
            /// <summary>
            /// Clears Instance only if it still points here, then closes every view and undoes any
            /// running recharge.
            /// </summary>
            private void OnDestroy()
            {
                if (Instance == this) Instance = null;
                CloseRace(); CloseSetup(); EndRecharge();
            }

            private void Update()
            {
                var ui = UiManager.Instance;
                // PvP is detected by whether UI window 1380000 is open; Feature and a current
                // profile are also required.
                bool pvp = Feature && ui && P != null && ui.Find(1380000) != null;

                // ---- the race HUD instance -------------------
                if (pvp && !tiles) OpenRace();
                else if (!pvp && tiles)
                {
                    CloseRace();
                    // Leaving PvP also ends any running battle effects.
                    if (BattleItemEffects.Instance) BattleItemEffects.Instance.EndAll();
                }

                var car0 = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
                // Unlike pvp, this ignores Feature, so the car's PvpMode follows the window even
                // when the slots are disabled.
                bool openPvp = ui && P != null && ui.Find(1380000) != null;
                if (car0 && (openPvp != lastPvp || car0 != lastCar))
                {
                    car0.PvpMode = openPvp;
                    lastPvp = openPvp; lastCar = car0;
                }

                // ---- the setup instance --------------------------
                bool inv = Feature && InventoryWindow.IsOpen;
                bool ndlg = InventoryWindow.IsNdlg;
                bool want = inv;
                // The setup is reopened when the inventory opens or when its variant changes;
                // setupB being non-null marks the ndlg variant.
                if (want && (!setupA || (setupB != null) != ndlg)) { CloseSetup(); OpenSetup(ndlg); }
                else if (!want && setupA) CloseSetup();

                // Checked before the tiles early return, so a recharge still ends on time when the
                // HUD is closed.
                if (rechargeCar && Time.time > rechargeUntil) EndRecharge();
                if (!tiles) return;

                Load();
                Keys();
                for (int i = 0; i < Slots; i++) { Cover(i); }
                // Icons and counts are redrawn every 15 frames, while cooldown covers update every
                // frame.
                if (Time.frameCount % 15 == 0) Redraw();
            }

            // Doubles the boost fill rate for the given number of seconds.
            internal void Recharge(DriftCar car, float seconds)
            {
                // Restoring any earlier recharge first keeps rechargeBase from capturing an
                // already halved value; e.g. outside PvP, 8 s becomes 4 s, and a second use still
                // saves 8.
                EndRecharge();
                rechargeCar = car;
                rechargeBase = car.BoostFillSeconds;
                if (car.PvpMode) car.PvpFillRate = 2f;
                else car.BoostFillSeconds = rechargeBase / 2f;
                rechargeUntil = Time.time + seconds;
            }
            private void EndRecharge()
            {
                // Both fields are restored, whichever one Recharge changed.
                if (rechargeCar) { rechargeCar.PvpFillRate = 1f; rechargeCar.BoostFillSeconds = rechargeBase; }
                rechargeCar = null;
            }

            // Keys 1 and 2 use the slots. Ignored while typing or while a popup is open.
            private void Keys()
            {
                if (ChatBox.Typing || UiPopup.IsOpen) return;
                var k = Keyboard.current;
                // Without a keyboard device the slots react only to clicks.
                if (k == null) return;
                if (k.digit1Key.wasPressedThisFrame) BattleQuickSlots.Use(0);
                if (k.digit2Key.wasPressedThisFrame) BattleQuickSlots.Use(1);
            }

            // ---- open / close ------------------------------------------------------------
            private void OpenRace()
            {
                var m = UiManager.Instance;
                tiles  = m.Open(3780000);
                covers = m.Open(3790000);

                for (int i = 0; i < Slots; i++)
                {
                    // Copied per iteration so each closure keeps its own slot index rather than
                    // the final loop value.
                    int slot = i;
                    var tile = tiles ? tiles.Control("ID_PVP_ITEMQUICKSLOT_BASE_TILE_" + Ord[i]) : null;
                    if (tile)
                    {
                        var s = ItemSlot.On((RectTransform)tile.transform);
                        s.Entry = () => BattleQuickSlots.Entry(slot);
                        s.LeftClick = _ => BattleQuickSlots.Use(slot);
                    }
                    // Cover and button controls are hooked by name through UiManager, alongside
                    // the tile's ItemSlot.
                    m.On($"ID_PVP_ITEMQUICKSLOT_COVER_NUM{i + 1}", _ => BattleQuickSlots.Use(slot));
                    m.On($"ID_PVP_ITEMQUICKSLOT_BTN_NUM{i + 1}", _ => BattleQuickSlots.Use(slot));
                }
                if (covers)
                {
                    // The ten digit cells only serve as texture sources for Digit, so they stay
                    // hidden.
                    for (int i = 0; i <= 9; i++)
                        covers.SetVisible("ID_PVP_ITEMQUICKSLOT_COLTIME_NUM" + i, false);
                }
                Redraw();
            }

            private void CloseRace()
            {
                var ui = UiManager.Instance;
                if (ui)
                {
                    if (tiles) ui.Close(tiles);
                    if (covers) ui.Close(covers);
                }
                // The fields are cleared even when no UiManager is left to close the views.
                tiles = covers = null;
            }

            /// <summary>
            /// The ndlg variant's slot controls live in setupB, the other variant's in setupA,
            /// matching SetupSlotView.
            /// </summary>
            private string SetupSlotId(int i) =>
                setupB ? "ID_NDLGINVEN_BATTLE_QSLOT" + (i + 1) : "ID_PVP_ITEMQUICKSLOT_" + (i + 1);

            private NuiView SetupSlotView => setupB ? setupB : setupA;

            private void OpenSetup(bool ndlg)
            {
                var m = UiManager.Instance;
                // The ndlg variant opens two views, the other only one.
                if (ndlg) { setupA = m.Open(4740000); setupB = m.Open(4750000); }
                else      { setupA = m.Open(3800000); setupB = null; }
                if (setupB)
                    foreach (var d in new[] { "SEL1", "SEL2", "COVER1", "COVER2" })
                        setupB.SetVisible("ID_NDLGINVEN_BATTLE_QSLOT_" + d, false);
                // In the single-view variant, every control whose name contains COVER is hidden.
                if (setupA && !setupB)
                    foreach (var control in setupA.Controls)
                        if (control.Data.IdName != null && control.Data.IdName.Contains("COVER"))
                            control.gameObject.SetActive(false);
                // Setup slots accept drops of battle items only, assign on drop and clear on
                // right-click.
                for (int i = 0; i < Slots; i++)
                {
                    int slot = i;
                    var c = SetupSlotView ? SetupSlotView.Control(SetupSlotId(i)) : null;
                    if (!c) continue;
                    var s = ItemSlot.On((RectTransform)c.transform);
                    s.Entry = () => BattleQuickSlots.Entry(slot);
                    s.RightClick = _ => BattleQuickSlots.Clear(slot);
                    s.Accept = e => BattleQuickSlots.IsBattleItem(e);
                    s.Dropped = e => BattleQuickSlots.Assign(slot, e);
                }
                Redraw();
            }
            private void CloseSetup()
            {
                var ui = UiManager.Instance;
                if (ui) { if (setupA) ui.Close(setupA); if (setupB) ui.Close(setupB); }
                setupA = setupB = null;
            }

            // ---- draw -------------------------------------------------------------------
            internal void Redraw()
            {
                // Draws each open view: HUD tiles at 46 units and setup slots at 51, with item
                // counts on covers and, in the ndlg variant, on setupB.
                Load();
                for (int i = 0; i < Slots; i++)
                {
                    var e = BattleQuickSlots.Entry(i);
                    Icon(tiles ? tiles.Control("ID_PVP_ITEMQUICKSLOT_BASE_ITEMPOS_" + Ord[i]) : null, e, 46f);
                    if (covers)
                    {
                        covers.SetVisible($"ID_PVP_ITEMQUICKSLOT_COVER_COUNT{i + 1}", e != null);
                        if (e != null) covers.SetText($"ID_PVP_ITEMQUICKSLOT_COVER_COUNT{i + 1}", e.Count.ToString());
                    }
                    Icon(SetupSlotView ? SetupSlotView.Control(SetupSlotId(i)) : null, e, 51f);
                    if (setupB)
                    {
                        setupB.SetVisible("ID_NDLGINVEN_BATTLE_QSLOT_COUNT" + (i + 1), e != null);
                        if (e != null) setupB.SetText("ID_NDLGINVEN_BATTLE_QSLOT_COUNT" + (i + 1), e.Count.ToString());
                    }
                }
            }

            /// <summary>
            /// Shows the control's own art (on itself and its direct children) only for empty
            /// slots, and never for type 1 controls. It then replaces the previous item tile and
            /// turns off raycasts on the new tile's graphics, so they don't intercept pointer
            /// events on the slot.
            /// </summary>
            private static void Icon(NuiControlView c, BagEntry e, float size)
            {
                if (!c) return;
                // The control's own art shows only while the slot is empty.
                foreach (var ri in c.GetComponentsInChildren<RawImage>(true))
                    if (ri.transform.parent == c.transform || ri.transform == c.transform)
                        ri.enabled = e == null && c.Data.Type != 1;
                OriginalMenus.Remove(c.transform, "item");
                if (e == null) return;
                foreach (var g in OriginalMenus.ItemTile(c.transform, Vector2.zero, new Vector2(size, size),
                             e.Icon, e.Name, null, 0, 1f).GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;
            }

            // Copies the digit's cell from the cooldown number sheet onto the counter control.
            private void Digit(string id, int d)
            {
                var n = covers ? covers.Control(id) : null;
                // Clamping keeps the source name within NUM0 to NUM9.
                var src = covers ? covers.Control("ID_PVP_ITEMQUICKSLOT_COLTIME_NUM" + Mathf.Clamp(d, 0, 9)) : null;
                if (!n || !src) return;
                // The first RawImage of the source cell supplies the texture and uvRect copied
                // onto every RawImage of the target.
                var app = src.GetComponentsInChildren<RawImage>(true).FirstOrDefault();
                foreach (var ri in n.GetComponentsInChildren<RawImage>(true))
                {
                    if (!app) continue;
                    ri.texture = app.texture;
                    ri.uvRect  = app.uvRect;
                }
            }
            private void Cover(int i)
            {
                // Rounded up for display: with 2.3 s left, sec is 3, so the tens digit is hidden
                // and the ones digit shows 3; at 0 both are hidden.
                int sec = Mathf.CeilToInt(BattleQuickSlots.CooldownLeft(i));
                if (covers)
                {
                    covers.SetVisible($"ID_PVP_ITEMQUICKSLOT_NUM{i + 1}_10", sec >= 10);
                    covers.SetVisible($"ID_PVP_ITEMQUICKSLOT_NUM{i + 1}_1", sec > 0);
                    if (sec >= 10) Digit($"ID_PVP_ITEMQUICKSLOT_NUM{i + 1}_10", sec / 10);
                    if (sec > 0)  Digit($"ID_PVP_ITEMQUICKSLOT_NUM{i + 1}_1",  sec % 10);
                }
                var v = covers ? covers.Control("ID_PVP_ITEMQUICKSLOT_COVER_" + Ord[i]) : null;
                if (!v) return;
                float left = BattleQuickSlots.CooldownLeft(i);
                v.gameObject.SetActive(left > 0);
                if (left <= 0) return;
                var bar = v.transform.Find("e1") as RectTransform;
                if (!bar || !NuiControl.TryVec2(v.Data.I("SZ1"), out float w, out float h)) return;
                // The bar's height scales with the remaining fraction: for SZ1 height 60 and 1.5 s
                // left, 60 × 1.5 / 3 = 30.
                bar.sizeDelta = new Vector2(w, h * left / BattleQuickSlots.Cooldown);
            }
        }
    }

    // The battle effects themselves.
    public sealed class BattleItemEffects : MonoBehaviour
    {
        private static BattleItemEffects instance;
        public static BattleItemEffects Instance => instance;

        private float crashUntil;
        private float invincibleUntil;
        private float dcrUntil;
        private DriftCar crashCar;
        private NifEffect shield;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() => Ensure();
        /// <summary>
        /// Returns the existing instance or creates one on a persistent object, so callers can rely
        /// on it at any time.
        /// </summary>
        public static BattleItemEffects Ensure()
        {
            if (instance) return instance;
            var g = new GameObject("Battle Item Effects");
            UnityEngine.Object.DontDestroyOnLoad(g);
            instance = g.AddComponent<BattleItemEffects>();
            return instance;
        }

        /// <summary>
        /// Removing first avoids a double subscription when the component is re-enabled.
        /// </summary>
        private void OnEnable()  { BattleQuickSlots.Used -= OnUsed;  BattleQuickSlots.Used += OnUsed; }
        private void OnDisable() { BattleQuickSlots.Used -= OnUsed; }
        private void OnDestroy() { if (instance == this) instance = null; EndAll(); }

        private static DriftCar Car => GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
        private int dcrGateMark = -1;

        public void OnUsed(string kind, float seconds) => Apply(Car, kind, seconds);
        /// <summary>
        /// Crash and dcr windows last at least 0.1 s. Invincible keeps the larger of the car's
        /// current and new InvincibleTime, adds GateEffectState when missing, and replaces any
        /// shield already shown. Dcr records the current PvpGateEffects.Given count so Update can
        /// detect the next gate pass.
        /// </summary>
        public void Apply(DriftCar car, string kind, float seconds)
        {
            if (!car) return;
            switch (kind)
            {
                case "crash":
                    crashCar = car;
                    car.CrashCapsule = true;
                    crashUntil = Time.time + Mathf.Max(.1f, seconds);
                    break;
                case "invincible":
                    car.InvincibleTime = Mathf.Max(car.InvincibleTime, seconds);
                    invincibleUntil = Time.time + seconds;
                    var gate = car.TryGetComponent(out GateEffectState g) ? g : car.gameObject.AddComponent<GateEffectState>();
                    gate.Untouchable(seconds, Rivals(car));
                    if (shield) Destroy(shield.gameObject);
                    shield = GameEffects.Attach("untouchable_shield", car.transform, Vector3.zero, true, seconds);
                    break;
                case "dcr":
                    dcrUntil = Time.time + Mathf.Max(.1f, seconds);
                    dcrGateMark = PvpGateEffects.Given;
                    break;
                case "eboost":
                    car.StartBoostNow();
                    break;
                // repair and recharge are applied by BattleQuickSlots.Apply.
            }
        }

        /// <summary>
        /// Lazy: the scene searches happen only when the sequence is enumerated, and return other
        /// local cars plus every RemoteCar.
        /// </summary>
        private static IEnumerable<GameObject> Rivals(DriftCar mine)
        {
            foreach (var c in UnityEngine.Object.FindObjectsByType<DriftCar>(FindObjectsSortMode.None))
                if (c && c != mine) yield return c.gameObject;
            foreach (var r in UnityEngine.Object.FindObjectsByType<DriftCity.Net.RemoteCar>(FindObjectsSortMode.None))
                if (r) yield return r.gameObject;
        }

        public bool CrashCapsuleOn => crashCar && crashCar.CrashCapsule;
        public bool DcrPending => dcrUntil > Time.time;

        /// <summary>
        /// Crash and the shield expire by time. Within the dcr window, the first change of
        /// PvpGateEffects.Given applies gate effect 3 to the car once and closes the window.
        /// </summary>
        private void Update()
        {
            if (crashCar && Time.time > crashUntil) { crashCar.CrashCapsule = false; crashCar = null; }
            if (shield && Time.time > invincibleUntil) { Destroy(shield.gameObject); shield = null; }
            if (dcrUntil > 0)
            {
                if (Time.time > dcrUntil) { dcrUntil = 0; dcrGateMark = -1; }
                else if (PvpGateEffects.Given != dcrGateMark && Car)
                {
                    // One pass through a gate during use.
                    dcrUntil = 0; PvpGateEffects.Apply(Car, 3, null); dcrGateMark = -1;
                }
            }
        }

        /// <summary>
        /// Turns off the crash capsule, cancels any dcr window and removes the shield; the car's
        /// InvincibleTime is left as it is.
        /// </summary>
        public void EndAll()
        {
            if (crashCar) crashCar.CrashCapsule = false;
            crashCar = null;
            dcrUntil = 0f;
            if (shield) Destroy(shield.gameObject);
            shield = null;
        }
    }
}
