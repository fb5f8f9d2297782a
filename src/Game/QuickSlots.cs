using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Slider = UnityEngine.UI.Slider;
using InputField = UnityEngine.UI.InputField;
using Text = UnityEngine.UI.Text;

namespace DriftCity.Game
{
    /// Item Use — the four-slot quick bar. Slots 3-4 need a Quick Slot Extension
    /// (qslot_ext ×1 / ×2). Each fires its item, starts a 3-second cooldown, and an
    /// Auto Quick triggers a still-usable item automatically.
    public static class QuickSlots
    {
        public const int MaxSlots = 4;
        public const string ExtensionItem = "qslot_ext";
        public const string AutoItem = "i_autoquick";
        public const float Cooldown = 3f;

        static readonly string[] slots = new string[MaxSlots];
        static readonly bool[] auto = new bool[MaxSlots];
        static readonly float[] coolUntil = new float[MaxSlots];
        static string loadedFor;

        /// ×1 → 2+1  ·  ×2 → 2+2 (the item's "count" is its tier).
        public static int Extension => P == null ? 0 : Mathf.Clamp(P.Count(ExtensionItem), 0, 2);
        public static int Unlocked => 2 + Extension;
        static PlayerProfile P => PlayerProfile.Current;

        static string PrefKey(PlayerProfile p)
            => $"DriftCity.QuickSlots.{(p.OnlineDriver ? "online" : "offline" + PlayerProfile.Slot)}.{p.Name}";

        static void Load()
        {
            if (P == null) return;
            var key = PrefKey(P);
            // The cache is keyed by PrefKey, so switching profile, save slot or online mode
            // reloads, and repeated calls in the same session cost nothing. The cooldowns in
            // coolUntil are not part of this reload.
            if (loadedFor == key) return;
            loadedFor = key;
            var parts = PlayerPrefs.GetString(key, "").Split('|');
            // Entries of two characters or fewer load as empty, so the "" that Save writes for an
            // empty slot reads back as null. A missing key gives one empty part, which leaves all
            // four slots empty.
            for (int i = 0; i < MaxSlots; i++) slots[i] = i < parts.Length && parts[i].Length > 2 ? parts[i] : null;
            var ap = PlayerPrefs.GetString(key + ".auto", "").Split('|');
            for (int i = 0; i < MaxSlots; i++) auto[i] = i < ap.Length && ap[i] == "1";
        }

        static void Save()
        {
            if (P == null) return;
            // The layout is four '|'-separated keys with "" for empty slots, e.g. "a||b|". Auto
            // flags are stored alongside as e.g. "1|0|0|0".
            PlayerPrefs.SetString(PrefKey(P), string.Join("|", slots.Select(s => s ?? "")));
            PlayerPrefs.SetString(PrefKey(P) + ".auto", string.Join("|", auto.Select(a => a ? "1" : "0")));
            PlayerPrefs.Save();
        }

        public static string Get(int i) { Load(); return i >= 0 && i < MaxSlots ? slots[i] : null; }
        public static BagEntry Entry(int i) => ItemCatalog.Find(P, Get(i));

        /// Drag from the bag onto quick slot i. Permanent-effect items are refused.
        public static bool Assign(int i, BagEntry e)
        {
            Load();
            // Assign and Use are bounded by Unlocked, but Get and Clear allow all four slots. A
            // slot locked after losing an extension keeps its item and can still be cleared.
            if (i < 0 || i >= Unlocked || e == null) return false;
            if (!ItemUse.QuickUsable(e))
            {
                UiPopup.Message(ItemCatalog.Text("10170",
                    "Permanent effect items cannot be used in this area.")); return false;
            }
            // An item key sits in one slot at most. Dropping it elsewhere moves it, and the old
            // slot loses its Auto flag.
            for (int j = 0; j < MaxSlots; j++) if (slots[j] == e.Key) { slots[j] = null; auto[j] = false; }
            slots[i] = e.Key; auto[i] = false;
            Save(); AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP", 1f); Refresh(); return true;
        }

        public static void Clear(int i)
        {
            Load();
            if (i < 0 || i >= MaxSlots) return;
            slots[i] = null; auto[i] = false; Save(); Refresh();
        }

        /// <summary>
        /// For example, coolUntil 12.0 at Time.time 10.5 leaves 1.5. A slot never used has 0 and
        /// reads as ready.
        /// </summary>
        public static float CooldownLeft(int i) => i < 0 || i >= MaxSlots ? 0f : Mathf.Max(0f, coolUntil[i] - Time.time);

        /// Fire quick slot i: uses one item, then a 3-second cooldown.
        public static bool Use(int i)
        {
            if (P == null || i < 0 || i >= Unlocked) return false;
            if (CooldownLeft(i) > 0f) return false;
            var e = Entry(i);
            if (e == null) return false;
            if (UndercityStage.Active)
            {
                DriftCity.Net.ChatBox.System(ItemCatalog.Text("11478",
                    "This item cannot be used in Undercity. Please move to the city and make the request again."));
                return false;
            }
            // The cooldown starts as soon as the use is attempted, before ItemUse reports back.
            // The callback therefore only redraws.
            coolUntil[i] = Time.time + Cooldown;
            ItemUse.Use(e, true, _ => Refresh(), -1);
            return true;
        }

        /// Auto Quick consumable — owned AND the item's period still running.
        public static bool HasAuto
        {
            get
            {
                if (P == null || P.Count(AutoItem) <= 0) return false;
                var si = P.Items.Find(x => x.Id == AutoItem);
                // If no item row is found, Until is taken as 0.
                return !ItemPeriods.Expired(si?.Until ?? 0);
            }
        }

        public static bool AutoCapable(BagEntry e)
            => e != null && e.Kind == InventoryWindow.Consumption && ItemUse.Drinks.ContainsKey(e.Id);

        public static bool Auto(int i) { Load(); return i >= 0 && i < MaxSlots && auto[i]; }

        /// Turn slot i's Auto Quick on/off. Refused (with the catalogue's own message)
        /// when the item isn't purchased; enabling fires the slot straight away.
        public static bool SetAuto(int i, bool on)
        {
            Load();
            if (i < 0 || i >= Unlocked) return false;
            if (on && !HasAuto)
            {
                UiPopup.Message(ItemCatalog.Text("10970",
                    "In order to enable the Auto Quick Slot option, please purchase the item in the Drift Shop."));
                on = false;
            }
            // Only drinks with a known buff list can auto-fire.
            if (on && !AutoCapable(Entry(i))) on = false; // permanent-buff items never auto-fire
            auto[i] = on;
            Save();
            // Enabling fires straight away through Use, so the cooldown and Undercity checks still
            // apply.
            if (on) Use(i);
            Refresh();
            return on;
        }

        /// Fire auto-quick slots whose item's buff has worn off and which aren't cooling down.
        static void AutoTick()
        {
            if (P == null) return;
            for (int i = 0; i < Unlocked; i++)
                if (auto[i])
                {
                    var e = Entry(i);
                    // Auto switches itself off and saves at once when the slot is empty, Auto
                    // Quick has lapsed, or the item is not a drink.
                    if (e == null || !HasAuto || !AutoCapable(e)) // nothing left to consume
                    {
                        auto[i] = false; Save(); Refresh(); continue;
                    }
                    if (CooldownLeft(i) > 0) continue;
                    // Auto stays on in Undercity but is skipped, because Use would post its
                    // refusal to chat on every frame.
                    if (UndercityStage.Active) continue;
                    var buffs = ItemUse.Drinks[e.Id];
                    // Drinks[e.Id] is present because AutoCapable checked ContainsKey. The slot
                    // fires only when none of the drink's buffs is active.
                    if (!buffs.Any(k => ItemUse.HasBuff(P, k))) Use(i);
                }
        }

        /// Re-read every quick slot into its tile/cover. The driver refreshes on its own;
        /// this is for callers that change a slot and want it shown this very frame
        /// without waiting for the next tick.
        public static void Refresh() { if (Driver.Instance) Driver.Instance.Redraw(); }

        /// The live tile/cover views, whatever screen is showing them. Lets options
        /// that move or hide a tile act on it directly instead of only persisting a
        /// flag that next frame's Update would undo.
        public static NuiView Tiles => Driver.Instance ? Driver.Instance.tiles : null;
        public static NuiView Covers => Driver.Instance ? Driver.Instance.covers : null;
        public static NuiView PanelBase => Driver.Instance ? Driver.Instance.panelBase : null;
        public static NuiView PanelSlots => Driver.Instance ? Driver.Instance.panelSlots : null;

        // --- presentation -------------------------------------------------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Removing before adding keeps Tick subscribed once, even if Boot runs again.
            Canvas.willRenderCanvases -= Tick;
            Canvas.willRenderCanvases += Tick;
        }

        static void Tick()
        {
            // Awake sets Instance during AddComponent. Later ticks therefore return here and only
            // one Driver is ever created.
            if (!Application.isPlaying || Driver.Instance || !UiManager.Instance) return;
            var go = new GameObject("Quick Slots");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Driver>();
        }

        internal sealed class Driver : MonoBehaviour
        {
            public static Driver Instance { get; private set; }
            internal NuiView tiles, covers, panelBase, panelSlots;
            static readonly string[] Ord = { "1ST", "2ND", "3RD", "4TH" };
            int shownCount = -1;

            void Awake() => Instance = this;
            /// <summary>
            /// Instance is cleared only if it still points to this driver.
            /// </summary>
            void OnDestroy() { if (Instance == this) Instance = null; Close(); ClosePanel(); if (attached) attached.Message -= TradeWindow.OnMessage; }

            DriftCity.Net.NetClient attached;

            bool ShouldShow()
            {
                var u = UiManager.Instance;
                if (!u || QuickSlots.P == null || !CitySession.Current) return false;
                if (!u.Find(320000)) return false;       // the world HUD is on screen
                if (u.Find(1380000)) return false;        // … and no full-screen modal sits on top
                return true;
            }

            void Update()
            {
                var n = DriftCity.Net.OnlineSession.Instance ? DriftCity.Net.OnlineSession.Instance.Net : null;
                // When the network client changes, the handler is detached from the old one first
                // so TradeWindow.OnMessage is never subscribed twice.
                if (n != attached)
                {
                    if (attached) attached.Message -= TradeWindow.OnMessage;
                    if ((attached = n)) attached.Message += TradeWindow.OnMessage;
                }
                if (QuickSlots.P != null) ItemPeriods.Check();
                // Item Use opens a new-style panel over the original Inventory, so the bar
                // is keyed off that panel's life too; the item's own popup stays original.
                bool panel = InventoryWindow.IsNdlg;
                if (panel && !panelBase) OpenPanel();
                else if (!panel && panelBase) ClosePanel();
                var want = ShouldShow();
                // Open lays out and activates controls for the unlocked count only, so a changed
                // extension needs a rebuild.
                if (want && tiles && shownCount != QuickSlots.Unlocked) Close(); // extension changed
                if (want && !tiles) Open();
                else if (!want && tiles) Close();
                if ((!tiles && !panelBase)) return;

                QuickSlots.Load();
                if (tiles) Keys();
                // Auto Quick runs only while the HUD tiles are up in a city session, not from the
                // panel alone.
                if (tiles && QuickSlots.P != null && CitySession.Current) QuickSlots.AutoTick();
                for (int i = 0; i < QuickSlots.Unlocked; i++) Cover(i);
                // Counts refresh every 15th frame. Redraw also refreshes them immediately.
                if (Time.frameCount % 15 == 0) Counts();
            }

            /// 1-4. Ignored while a panel or text field has the keyboard.
            void Keys()
            {
                var u = UiManager.Instance;
                if (DriftCity.Net.ChatBox.Typing || UiPopup.IsOpen || CountPopup.IsOpen || u.Find(400000)) return;
                var sel = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
                if (sel && sel.GetComponent<InputField>()) return;
                for (int i = 0; i < QuickSlots.Unlocked; i++)
                {
                    // Keyboard.current is null when no keyboard is present.
                    var kb = UnityEngine.InputSystem.Keyboard.current; if (kb == null) break;
                    var key = i == 0 ? kb.digit1Key : i == 1 ? kb.digit2Key
                            : i == 2 ? kb.digit3Key : kb.digit4Key;
                    if (key.wasPressedThisFrame) QuickSlots.Use(i);
                }
            }

            void Open()
            {
                var u = UiManager.Instance;
                tiles = u.Open(360000);
                covers = u.Open(390000);
                shownCount = QuickSlots.Unlocked;

                // Extra tiles are placed from ID_*_1ST; they stack 73 px apart, downward.
                foreach (var view in new[] { tiles, covers })
                {
                    if (!view) continue;
                    foreach (var c in view.Controls)
                    {
                        int k = SlotOf(c.Data.IdName);
                        if (k < 0) continue;
                        // Slots 3-4 are placed from slot 1's control: k=2 sits 146 px below it and
                        // k=3 sits 219 px below it.
                        if (k >= 2)
                        {
                            var anchor = view.Control(Rename(c.Data.IdName, 0));
                            if (anchor) c.transform.GetComponent<RectTransform>().anchoredPosition =
                                anchor.transform.GetComponent<RectTransform>().anchoredPosition + Vector2.down * 73f * k;
                        }
                        // Controls for locked slots stay hidden.
                        c.gameObject.SetActive(k < QuickSlots.Unlocked);
                    }
                }
                if (covers) foreach (var c in covers.Controls)
                        if (c.Data.IdName.Contains("_COVER_NUM")) c.gameObject.SetActive(false); // spare, no count

                for (int i = 0; i < QuickSlots.Unlocked; i++)
                {
                    int slot = i;
                    var tile = tiles ? tiles.Control("ID_ITEMQUICKSLOT_" + (i + 1)) : null;
                    if (tile)
                    {
                        var sp = ItemSlot.On(tile.transform as RectTransform);
                        sp.Entry = () => QuickSlots.Entry(slot);
                        sp.LeftClick = _ => QuickSlots.Use(slot);
                        sp.RightClick = _ => QuickSlots.Clear(slot);
                        sp.Dropped = e => QuickSlots.Assign(slot, e);
                        // Every drop is accepted here. Assign does the actual refusal, with its
                        // message.
                        sp.Accept = e => true;
                        var cover = covers ? covers.Control("ID_ITEMQUICKSLOT_BTN_NUM" + (i + 1)) : null;
                        if (cover) u.On(cover.Data.IdName, _ => QuickSlots.Use(slot));
                        if (i >= 2) DigitLabel(cover, i + 1); // slots 3-4 carry no digit warp-image
                        // The cover button fires the slot; the ● checkbox next to it is Auto Quick.
                        string chk = "ID_ITEMQUICKSLOT_CHK_NUM" + (i + 1);
                        u.On(chk, v =>
                        {
                            var cb = v.Control(chk);
                            // SetAuto may refuse, so the checkbox is reset to the value it
                            // actually returned.
                            bool on = QuickSlots.SetAuto(slot, cb && cb.Checked);
                            if (cb && cb.Checked != on) cb.SetChecked(on);
                        });
                    }
                }
                Redraw();
            }

            void Close()
            {
                var u = UiManager.Instance;
                if (u) { if (tiles) u.Close(tiles); if (covers) u.Close(covers); }
                tiles = covers = null;
            }

            // --- Item Use base panel layout ----------------------------------------

            /// Open the two-layer Item Use base panel (4760000 panel, 4770000 slot rows)
            /// and wire its slot rows.
            void OpenPanel()
            {
                var u = UiManager.Instance;
                panelBase = u.Open(4760000);
                panelSlots = u.Open(4770000);
                int n = QuickSlots.Unlocked;
                int extra = n - 2;

                // The extension rows don't fit the two original rows, so the back plate
                // grows — including its edge spacer — by 69 px per row and its bottom
                // moves down. With no extension the panel is exactly the original one.
                if (panelBase)
                {
                    var set = panelBase.Control("ID_NDLGINVEN_FIELD_QSLOT_SET_BASE");
                    if (set)
                    {
                        // The plate is 122 px with no extension, 191 px with one and 260 px with
                        // two. The spacer e1 matches it.
                        var r = ((RectTransform)set.transform); r.sizeDelta = new Vector2(r.sizeDelta.x, 122 + 69 * extra);
                        var edge = set.transform.Find("e1") as RectTransform;
                        if (edge) edge.sizeDelta = new Vector2(edge.sizeDelta.x, 122 + 69 * extra);
                    }
                    var bottom = panelBase.Control("ID_NDLGINVEN_FIELD_QSLOT_SET_BASEBOTTOM");
                    // The bottom moves down by 69 px per extra row: 0, 69 or 138.
                    if (bottom) ((RectTransform)bottom.transform).anchoredPosition += Vector2.down * 69f * extra;
                }

                foreach (var view in new[] { panelBase, panelSlots })
                {
                    if (!view) continue;
                    foreach (var c in view.Controls)
                    {
                        int k = PanelSlotOf(c.Data.IdName);
                        if (k < 0) continue;
                        if (k >= 2)
                        {
                            var anchor = view.Control(PanelRename(c.Data.IdName, 0));
                            if (anchor) c.transform.GetComponent<RectTransform>().anchoredPosition =
                                anchor.transform.GetComponent<RectTransform>().anchoredPosition + Vector2.down * 68f * k;
                        }
                        // "_SEL" controls are always hidden when the panel opens.
                        c.gameObject.SetActive(k < n && !c.Data.IdName.Contains("_SEL"));
                    }
                }

                for (int i = 0; i < n; i++)
                {
                    int slot = i;
                    var tile = panelSlots ? panelSlots.Control("ID_NDLGINVEN_FIELD_QSLOT" + (i + 1)) : null;
                    if (tile)
                    {
                        var sp = ItemSlot.On(tile.transform as RectTransform);
                        sp.Entry = () => QuickSlots.Entry(slot);
                        sp.RightClick = _ => QuickSlots.Clear(slot);
                        sp.Dropped = e => QuickSlots.Assign(slot, e);
                        sp.Accept = e => true;
                        u.On("ID_NDLGINVEN_FIELD_QSLOT_BTN_NUM" + (i + 1), _ => QuickSlots.Use(slot));
                        if (i >= 2 && panelSlots)
                            DigitLabel(panelSlots.Control("ID_NDLGINVEN_FIELD_QSLOT_BTN_NUM" + (i + 1)), i + 1);
                    }
                }
                Redraw();
            }

            void ClosePanel()
            {
                var u = UiManager.Instance;
                if (u) { if (panelBase) u.Close(panelBase); if (panelSlots) u.Close(panelSlots); }
                panelBase = panelSlots = null;
            }

            /// Row index (0-3) of a 4770000 control id, whatever its digit, else -1.
            static int PanelSlotOf(string id)
            {
                if (string.IsNullOrEmpty(id) || !id.StartsWith("ID_NDLGINVEN_FIELD_QSLOT")) return -1;
                if (id.EndsWith("SET_BASE") || id.EndsWith("SET_BASEBOTTOM")) return -1; // the back plate
                char c = id[id.Length - 1];
                // For example, "…_QSLOT3" gives 2.
                return c >= '1' && c <= '4' ? c - '1' : -1;
            }

            /// The id with its trailing 1-4 swapped for the 1st-4th digit.
            static string PanelRename(string id, int k) => id.Substring(0, id.Length - 1) + (k + 1);

            /// Quick slots 3-4 have no digit images of their own;
            /// hide them and print the digit instead.
            static void DigitLabel(NuiControlView c, int digit)
            {
                if (!c) return;
                foreach (var warp in c.GetComponentsInChildren<RawImage>(true)) warp.enabled = false;
                var t = OriginalMenus.Caption(c.transform, "digit", digit.ToString(), "Calibri 11 700",
                    Color.white, TextAnchor.MiddleCenter, false);
                if (t) t.raycastTarget = false;
            }

            // --- internals ----------------------------------------------------------

            /// 0-3 for a quick-slot control id ('…_1ST'/'…_1' /'…3RD'/'…3' / '…SET1'/'…SET3'), else -1.
            /// Digit order (1ST,2ND,3RD,4TH) and key order (1,2,3,4) are both "by digit".
            static int SlotOf(string id)
            {
                if (string.IsNullOrEmpty(id)) return -1;
                for (int k = 0; k < MaxSlots; k++) if (id.EndsWith("_" + Ord[k])) return k;
                char c = id[id.Length - 1];
                // A digit preceded by another digit is rejected, so "X_3" gives 2 but "X_13" gives
                // -1.
                return c >= '1' && c <= '4' && !char.IsDigit(id[id.Length - 2]) ? c - '1' : -1;
            }

            /// The id with its trailing bare 1-4 (or 1ST/2ND/3RD/4TH) swapped in.
            static string Rename(string id, int k)
            {
                // Ordinal suffixes are tried first. "…_3RD" with k=0 becomes "…_1ST", and
                // otherwise only the last character is swapped.
                foreach (var o in Ord) if (id.EndsWith("_" + o)) return id.Substring(0, id.Length - o.Length) + Ord[k];
                return id.Substring(0, id.Length - 1) + (k + 1);
            }

            internal void Redraw()
            {
                QuickSlots.Load();
                for (int i = 0; i < QuickSlots.Unlocked; i++)
                {
                    var e = QuickSlots.Entry(i);
                    // original tile: paint the item sprite in, or clear the tile
                    var tile = tiles ? tiles.Control("ID_ITEMQUICKSLOT_BASE_ITEMPOS_" + Ord[i]) : null;
                    if (tile)
                    {
                        var icon = tile.GetComponentsInChildren<RawImage>(true).FirstOrDefault();
                        if (icon)
                        {
                            Rect uv = default;
                            var tex = e != null ? OriginalMenus.ItemIcon(e.Icon, out uv) : null;
                            // An item without an icon shows the not-available icon, while an empty
                            // slot hides the image.
                            if (e != null && !tex) tex = OriginalMenus.NotAvailableIcon(out uv);
                            icon.enabled = tex != null;
                            if (tex) { icon.texture = tex; icon.uvRect = uv; }
                            icon.raycastTarget = false; // let the tile's ItemSlot own the GRAB
                        }
                    }
                    // Auto Quick ● beside the cover: on while slot i auto-fires.
                    var chk = covers ? covers.Control("ID_ITEMQUICKSLOT_CHK_NUM" + (i + 1)) : null;
                    if (chk)
                    {
                        chk.gameObject.SetActive(QuickSlots.HasAuto && QuickSlots.AutoCapable(e));
                        // SetChecked is called only when the stored flag and the checkbox differ.
                        if (chk.Checked != QuickSlots.auto[i]) chk.SetChecked(QuickSlots.auto[i]);
                        // Keep it above the tile/cover/countdown siblings so its click
                        // isn't swallowed by whichever of them happens to be forward.
                        chk.transform.SetAsLastSibling();
                    }
                    // new base panel: its tile wears a scaled copy, no digit/count rings
                    var pt = panelBase ? panelBase.Control("ID_NDLGINVEN_FIELD_QSLOT_ITM" + (i + 1)) : null;
                    if (pt)
                    {
                        foreach (var g in pt.GetComponentsInChildren<RawImage>(true))
                            if (g.transform.parent == pt.transform || g.transform == pt.transform) g.enabled = false;
                        // The previous "item" child is removed first so repeated redraws don't
                        // stack copies.
                        OriginalMenus.Remove(pt.transform, "item");
                        if (e != null)
                            foreach (var g in OriginalMenus.ItemTile(pt.transform, Vector2.zero,
                                     new Vector2(51f, 51f), e.Icon, e.Name, ItemCatalog.Swatch(e)).GetComponentsInChildren<Graphic>(true))
                                g.raycastTarget = false;
                    }
                }
                Counts();
            }

            void Counts()
            {
                for (int i = 0; i < QuickSlots.Unlocked; i++)
                {
                    var e = QuickSlots.Entry(i);
                    if (covers) { covers.SetVisible("ID_ITEMQUICKSLOT_COVER_COUNT" + (i + 1), e != null);
                        if (e != null) { covers.SetText("ID_ITEMQUICKSLOT_COVER_COUNT" + (i + 1), e.Count.ToString());
                            covers.Control("ID_ITEMQUICKSLOT_COVER_COUNT" + (i + 1))?.transform.SetAsLastSibling(); } }
                    if (panelSlots) { panelSlots.SetVisible("ID_NDLGINVEN_FIELD_QSLOT_COUNT" + (i + 1), e != null);
                        if (e != null) panelSlots.SetText("ID_NDLGINVEN_FIELD_QSLOT_COUNT" + (i + 1), e.Count.ToString()); }
                }
            }

            /// Cooldown cover: shown while slot i cools down, its bar shrinking with the time left.
            void Cover(int i)
            {
                float left = QuickSlots.CooldownLeft(i);
                foreach (var c in new[] { covers ? covers.Control("ID_ITEMQUICKSLOT_COVER_" + Ord[i]) : null,
                                          panelSlots ? panelSlots.Control("ID_NDLGINVEN_FIELD_QSLOT_COVER" + (i + 1)) : null })
                {
                    if (!c) continue;
                    c.gameObject.SetActive(left > 0f);
                    if (left <= 0f) continue;
                    var e1 = c.transform.Find("e1") as RectTransform;          // SZ1: red run-down
                    // The bar height scales with the time left. For example, SZ1 height 40 with
                    // 1.5 of 3 seconds left gives 20.
                    if (e1 && NuiControl.TryVec2(c.Data.I("SZ1"), out float x, out float y))
                        e1.sizeDelta = new Vector2(x, y * left / QuickSlots.Cooldown);
                }
            }
        }
    }

    /// A row of the set-parts catalogue.
    public sealed class SetPartRow
    {
        public string Id, Set, Name, SetName, Counterpart, Bonus, Assist, Lube, GradeLetter;
        public int Type, Grade, Level, Points, MaxEnhance, Price, Sell, PeriodHours;
        /// <summary>
        /// Ids ending "_to" count as expired.
        /// </summary>
        public bool Expired => Id.EndsWith("_to");
        /// <summary>
        /// Ids starting "r_" count as rentals.
        /// </summary>
        public bool Rental => Id.StartsWith("r_");
    }
}
