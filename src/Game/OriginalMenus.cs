/*
 * Builds and runs two settings screens, a controller rebinding dialog and a garage, on layout
 * dialogs opened through UiManager, plus helpers that turn layout controls into combos, radio
 * pairs, sliders, plates and stat tables. OpenScreen closes the previous screen, opens a root
 * dialog and attaches a ScreenGuard carrying the Esc handler and, once OnClose is called, the
 * cleanup; dialogs from Open join the views list and close with it. Settings are snapshotted when
 * a screen or sub-dialog opens, so each cancel restores its own level, and cleanup saves what
 * remains. The garage renders cars from its own camera into a texture behind the dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;
using DriftCity.Net;
using DriftCity.Social;

namespace DriftCity.Game
{
    /// <summary>The original in-game menus, built from the legacy dialog layouts: the settings
    /// dialogs in their classic and newer forms, the controller dialog and the garage with its
    /// tuning pages.</summary>
    public static class OriginalMenus
    {
        /// <summary>
        /// Layout dialog ids for the classic settings dialog and its advanced video sub-dialog; the
        /// third value equals the GAME entry of OptionTabDialogs.
        /// </summary>
        public const int ClassicOptionDialog = 2980000;
        public const int ClassicVideoAdvDialog = 2990000;
        public const int ClassicGameDialog = 4280000;

        /// <summary>
        /// Built anew on each read; ClassicTabs[i] names the tab button and marker, and
        /// ClassicGroups[i] is the control group ClassicTab shows for tab i, so the two arrays must
        /// stay in the same order.
        /// </summary>
        private static string[] ClassicTabs => new[] { "VIDEO", "AUDIO", "INPUT", "GAME" };
        private static string[] ClassicGroups => new[] { "그래픽", "오디오", "키설정", "게임설정" };
        /// <summary>
        /// -1 while the classic dialog is closed; CloseClassicAdv reads it to refill the video tab
        /// only when that tab (0) is showing.
        /// </summary>
        public static int ClassicTabShown { get; private set; } = -1;
        /// <summary>
        /// Views of the open classic dialogs; tests such as if (classic) use Unity's object truth
        /// test, so a destroyed view counts as absent even before the field is nulled.
        /// </summary>
        static DriftCity.UI.NuiView classic, classicAdv, classicGame;
        /// <summary>
        /// GameOptions.Snapshot strings taken when the classic dialog and its advanced sub-dialog
        /// open; the cancel paths hand them back to GameOptions.Restore.
        /// </summary>
        static string classicAtOpen, classicAdvAtOpen;
        static RemakeValues classicAdvRemakeAtOpen;
        /// <summary>
        /// Tab reopened by Options(); starts at 1, the AUDIO entry of ClassicTabs, and follows
        /// every ClassicTab call.
        /// </summary>
        static int classicLastTab = 1;
        public const int OptionBaseDialog = 4250000;
        public const int OptionDetailDialog = 4300000;
        public const int ControllerDialog = 3000000;
        /// <summary>
        /// Order differs from ClassicTabs: GAME is index 2 and INPUT index 3 here, matching
        /// OptionTabDialogs entry by entry and the switch in OptionTab.
        /// </summary>
        private static string[] OptionTabs => new[] { "VIDEO", "AUDIO", "GAME", "INPUT" };
        private static readonly int[] OptionTabDialogs = { 4260000, 4270000, 4280000, 4290000 };
        public static int OptionTabShown { get; private set; } = -1;
        static DriftCity.UI.NuiView optBase, optTab, optDetail, optPad;
        /// <summary>
        /// Tab reopened by Options() for the newer screen; 1 is AUDIO in OptionTabs.
        /// </summary>
        static int lastTab = 1;
        /// <summary>
        /// Three snapshot levels: the whole newer screen, its detail sub-dialog, and the controller
        /// dialog of either screen.
        /// </summary>
        static string optionsAtOpen, detailAtOpen, padAtOpen;
        /// <summary>
        /// Taken alongside the screen and detail snapshots, since ReadRemake reads switches held
        /// outside GameOptions.
        /// </summary>
        static RemakeValues remakeAtOpen, remakeDetailAtOpen;
        /// <summary>
        /// Index 1, Wide, matches IsWide returning true; VideoTab uses that mapping in both
        /// directions.
        /// </summary>
        static readonly string[] Ratios = { "4:3", "Wide" };
        /// <summary>
        /// Three combos on the detail dialog that all drive the single TextureLibrary.UseEnhanced
        /// switch.
        /// </summary>
        static string[] TextureCombos => new[]
        {
            "ID_OPTIONDETAIL_CB_TEXTURELAND", "ID_OPTIONDETAIL_CB_TEXTUREBIULDING", "ID_OPTIONDETAIL_CB_TEXTURECAR"
        };
        /// <summary>
        /// Index 0 means on; the pickers store 1 for index 0 and 0 for index 1 in their integer
        /// options.
        /// </summary>
        static readonly string[] OnOff = { "On", "Off" };
        /// <summary>
        /// Position i is cast to BindAction i in OpenPad and BeginRebind and also builds the
        /// controller dialog's KEY_ and TEXT_ control ids, so the order must follow the BindAction
        /// values.
        /// </summary>
        static readonly string[] PadKeys = { "ACCEL", "BRAKE", "BOOST", "DRIFT", "ENTER", "ESC", "SPACE", "TAB", "ITEM1", "ITEM2" };

        /// <summary>
        /// ScreenGuard of the current screen's root view; only one screen is tracked, and Close
        /// detaches it before the views go.
        /// </summary>
        static ScreenGuard guard;

        /// <summary>
        /// Image dialogs chosen by control width: Plate picks XL at 150 or wider, M at 80 or wider,
        /// else SS; Emblem picks L at 50 or wider, M at 32 or wider, else S.
        /// </summary>
        public const int PlateXL = 2720000;
        public const int PlateM = 2730000;
        public const int PlateSS = 2740000;
        public const int CarKeys = 1880000;
        public const int GradeS = 2690000;
        public const int GradeM = 2710000;
        public const int GradeL = 2700000;
        public const int MakerEmblems = 2750000;
        /// <summary>
        /// Item name to layout control, built on the first ItemIcon call and kept afterwards.
        /// </summary>
        static Dictionary<string, NuiControl> iconCuts;
        /// <summary>
        /// Per dialog id, a case-insensitive map from trimmed control name to its image control,
        /// filled once on the first CmnImage lookup of that dialog.
        /// </summary>
        static readonly Dictionary<int, Dictionary<string, NuiControl>> cmn = new Dictionary<int, Dictionary<string, NuiControl>>();

        /// <summary>Rebinding prompt; consumes keys or pad buttons while it waits.</summary>
        sealed class KeyCapture : MonoBehaviour
        {
            /// <summary>
            /// The one waiting prompt; Start replaces any earlier one, so two rebinds never wait at
            /// once.
            /// </summary>
            static KeyCapture active;
            BindAction action;
            bool pad;
            Action done;
            /// <summary>
            /// Frame the prompt began in; Update ignores that frame so the click or key that opened
            /// the prompt is not taken as the new binding.
            /// </summary>
            int startFrame;

            /// <summary>
            /// Unity truth test: false once the component has been destroyed.
            /// </summary>
            public static bool Active => active;
            public static void Start(DriftCity.UI.NuiView host, BindAction action, bool pad, Action done)
            {
                // Stop comes first, destroying a prompt that may still wait on another action.
                Stop();
                // Added to the host view's object, so the prompt is destroyed along with that
                // dialog.
                active = host.gameObject.AddComponent<KeyCapture>();
                active.action = action;
                active.pad = pad;
                active.done = done;
                active.startFrame = Time.frameCount;
            }

            public static void Stop()
            {
                if (active) Destroy(active);
                active = null;
            }

            /// <summary>
            /// Outside input path; returns false when no prompt waits, letting the caller use the
            /// key for something else.
            /// </summary>
            public static bool Feed(object keyOrButton)
            {
                if (!active) return false;
                active.Bind(keyOrButton);
                return true;
            }

            void Bind(object keyOrButton)
            {
                // A keyboard key rebinds the key, an int rebinds a pad button; any other object
                // binds nothing but still ends the prompt and runs the callback.
                if (keyOrButton is UnityEngine.InputSystem.Key k)
                {
                    KeyBindings.SetKey(action, k);
                }
                if (keyOrButton is int b) KeyBindings.SetButton(action, b);
                // The callback is read before Stop and called after it, so it finds no waiting
                // prompt; RefreshPad, the callback BeginRebind passes, then redraws the labels
                // from the new bindings.
                var d = done;
                Stop();
                UiSounds.Click();
                d?.Invoke();
            }

            void Update()
            {
                if (Time.frameCount == startFrame) return;
                if (pad)
                {
                    // In pad mode only a button number above zero counts; keyboard presses are
                    // ignored while a pad button is awaited.
                    var b = KeyBindings.PadButtonPressedThisFrame();
                    if (b > 0) Bind(b);
                    return;
                }
                var k = KeyBindings.KeyPressedThisFrame();
                // Escape is skipped so it can go to the screen's Esc handling, which stops the
                // prompt and redraws the dialog instead of binding Escape.
                if (k == UnityEngine.InputSystem.Key.None || k == UnityEngine.InputSystem.Key.Escape) return;
                Bind(k);
            }
        }

        /// <summary>The open choice-list of a combo slot. At most one is open at a time.</summary>
        sealed class ComboList : MonoBehaviour
        {
            /// <summary>
            /// The list currently open; its object sits under the root canvas, not under the combo,
            /// so it is removed through CloseOpen.
            /// </summary>
            static ComboList open;
            DriftCity.UI.NuiControlView owner;
            Action<int> picked;
            /// <summary>
            /// Number of items, for the bounds check in Choose.
            /// </summary>
            int count;

            public static bool IsOpen => open;
            /// <summary>
            /// Click handlers use this to toggle: a second click on the same combo closes its list
            /// instead of reopening it.
            /// </summary>
            public static bool IsOpenFor(DriftCity.UI.NuiControlView c) => open && open.owner == c;
            public static void CloseOpen()
            {
                // Destroys the whole full-canvas root, rows and click catcher included; the field
                // is cleared either way.
                if (open) Destroy(open.gameObject);
                open = null;
            }

            public static bool Choose(int i)
            {
                // No list, or an index outside the items, returns false, which PickOption passes
                // back to its caller.
                if (!open || i < 0 || i >= open.count) return false;
                // Callback copied before CloseOpen destroys the list, then called after the list
                // is gone, so it may open another list.
                Action<int> p = open.picked;
                CloseOpen();
                UiSounds.Click();
                p?.Invoke(i);
                return true;
            }

            public static void Show(DriftCity.UI.NuiControlView c, string[] items, int selected, Action<int> picked)
            {
                CloseOpen();
                // Anchors the list to the combo's value layer e1 when present, else to the whole
                // control.
                var value = c.transform.Find("e1") as RectTransform ?? (RectTransform)c.transform;
                var canvas = c.GetComponentInParent<Canvas>().rootCanvas.transform;
                // A stretched root over the whole canvas with an almost transparent image: it
                // takes every click outside the rows, closes the list and keeps that click from
                // reaching controls below.
                var root = NuiView.NewRect("combo list", canvas);
                NuiView.Stretch(root);
                root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
                var list = root.gameObject.AddComponent<ComboList>();
                root.gameObject.AddComponent<CatchClick>().Click = CloseOpen;   // click-away closes
                list.owner = c;
                list.picked = picked;
                list.count = items.Length;
                open = list;

                // corners[0] is the bottom-left of the value box; with a top-left pivot the rows
                // hang directly below it.
                var corners = new Vector3[4];
                value.GetWorldCorners(corners);
                var scale = canvas.lossyScale.x > 0 ? canvas.lossyScale.x : 1f;
                var rows = NuiView.NewRect("rows", root);
                rows.pivot = new Vector2(0f, 1f);
                rows.position = corners[0];
                // Width in canvas units: world width divided by canvas scale, plus 22, at least
                // 80. A 200-unit value box on a canvas scaled 2 gives 100 + 22 = 122.
                var width = Mathf.Max(80f, (corners[2].x - corners[1].x) / scale + 22f);
                // At most 12 rows and no scrolling, so the visible window is centred on the
                // selection. With 20 items and 15 selected, top = clamp(15 - 6, 0, 8) = 8, showing
                // items 8 to 19.
                var rowCount = Mathf.Min(items.Length, 12);
                rows.sizeDelta = new Vector2(width, 18f * rowCount + 4f);
                rows.gameObject.AddComponent<Image>().color = new Color(0.06f, 0.07f, 0.09f, 0.96f);
                rows.gameObject.AddComponent<Outline>().effectColor = new Color(0.9f, 0.62f, 0.1f, 0.8f);
                var top = Mathf.Clamp(selected - rowCount / 2, 0, Mathf.Max(0, items.Length - rowCount));
                // Font from the combo's FN1 data entry, with a default when it has none; size and
                // style come out of the same parse.
                var font = UiAssets.Font(c.Data.I("FN1") ?? "Calibri 12 400", out var size, out var style);
                for (int r = 0; r < rowCount; r++)
                {
                    // Item index of this row, copied per pass so each row's click chooses its own
                    // item.
                    int i = top + r;
                    var row = NuiView.NewRect("row " + i, rows);
                    row.anchoredPosition = new Vector2(2f, -2f - r * 18f);
                    row.sizeDelta = new Vector2(width - 4f, 18f);
                    var bg = row.gameObject.AddComponent<Image>();
                    // The selected item is tinted; other rows get a near-transparent colour so
                    // they still receive hover and clicks.
                    bg.color = i == selected ? new Color(0.9f, 0.62f, 0.1f, 0.35f) : new Color(1f, 1f, 1f, 0.001f);
                    var hover = row.gameObject.AddComponent<RowHover>();
                    hover.Bg = bg;
                    // Remembered so RowHover restores the selected tint or the blank after the
                    // pointer leaves.
                    hover.Normal = bg.color;
                    var text = NuiView.NewRect("text", row);
                    NuiView.Stretch(text);
                    text.offsetMin = new Vector2(6f, 0f);
                    var t = text.gameObject.AddComponent<Text>();
                    t.font = font;
                    t.fontSize = size;
                    t.fontStyle = style;
                    t.color = Color.white;
                    t.alignment = TextAnchor.MiddleLeft;
                    t.raycastTarget = false;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    t.text = items[i];
                    row.gameObject.AddComponent<CatchClick>().Click = () => Choose(i);
                }
            }

            /// <summary>Closing by clicking away must not touch anything beneath.</summary>
            sealed class CatchClick : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
            {
                /// <summary>
                /// Set by Show: CloseOpen on the root, Choose(i) on each row.
                /// </summary>
                public Action Click;
                public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e) { Click?.Invoke(); }
            }

            sealed class RowHover : MonoBehaviour,
                UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
            {
                public Image Bg;
                public Color Normal;
                public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
                {
                    if (Bg) Bg.color = new Color(0.9f, 0.62f, 0.1f, 0.55f);
                }
                public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
                {
                    if (Bg) Bg.color = Normal;
                }
            }
        }

        /// <summary>
        /// Views exposed for callers outside this class; null while the dialogs are closed.
        /// </summary>
        public static DriftCity.UI.NuiView ClassicView => classic;
        public static DriftCity.UI.NuiView ClassicVideoAdvView => classicAdv;

        /// Opens the settings of the active interface; the main menu uses this.
        public static void OptionsForMainUi() => Options();

        public static void ClassicOptions(int tab = 1)
        {
            // Snapshot for CancelClassic and ClassicBack; taken before the dialog opens, so every
            // change made while it is open can be undone.
            classicAtOpen = GameOptions.Snapshot();
            classic = OpenScreen(ClassicOptionDialog, ClassicBack);
            // OpenScreen returns null when the dialog cannot open; nothing else is set up then.
            if (!classic) return;
            // Stops any list or prompt, nulls the view fields because the child dialogs leave with
            // the screen, then saves the options as they stand, which after a cancel are the
            // restored ones.
            OnClose(() =>
            {
                ComboList.CloseOpen();
                KeyCapture.Stop();
                classicGame = null;
                classicAdv = null;
                classic = null;
                optPad = null;           // it was a child of this dialog; already gone
                ClassicTabShown = -1;
                GameOptions.Save();
            });
            // Cleared on open too, so a stale view from an earlier screen is not taken for a child
            // of this one.
            classicGame = null;
            classicAdv = null;
            // The per-tab marker controls stay hidden; ClassicTab shows the chosen tab through its
            // button's pressed state instead.
            foreach (var g in ClassicTabs) classic.SetVisible("ID_OPTION_TABKEY_" + g, false);
            Hide(classic, "ID_OPTION_LIST_RESOLUTION", "ID_OPTION_LIST_SPEAKER");
            for (int i = 0; i < ClassicTabs.Length; i++)
            {
                int tabIndex = i;
                // A copy per loop pass, so each handler keeps its own tab index.
                Ui.On("ID_OPTION_TABBTN_" + ClassicTabs[i], _ => ClassicTab(tabIndex));
            }
            // Apply saves and closes; cancel and the close button both restore the snapshot and
            // close.
            Ui.On("ID_OPTION_APPLY", _ => ApplyOptions());
            Ui.On("ID_OPTION_CANCEL", _ => CancelClassic());
            Ui.On("ID_OPTION_CLOSE", _ => CancelClassic());
            // Out-of-range tabs clamp to the four classic tabs.
            ClassicTab(Mathf.Clamp(tab, 0, 3));
        }

        /// <summary>Cancel discards everything changed since the dialog opened.</summary>
        static void CancelClassic()
        {
            // Restore resets the values, then audio and graphics are reapplied because sliders and
            // pickers applied their changes live.
            GameOptions.Restore(classicAtOpen);
            GameOptions.ApplyAudio();
            GameOptions.ApplyGraphics();
            Close();
        }

        /// <summary>Esc: the key editor first, then the advanced video sub-dialog,
        /// then the settings dialog, which Esc is the same as closing.</summary>
        static bool ClassicBack()
        {
            // Esc unwinds one layer per press, innermost first; each handled case returns true so
            // ScreenGuard keeps the screen open.
            if (KeyCapture.Active)
            {
                KeyCapture.Stop();
                // The redraw puts back the binding label that BeginRebind replaced with its prompt
                // text.
                RefreshPad();
                return true;
            }

            if (ComboList.IsOpen)
            {
                ComboList.CloseOpen();
                return true;
            }

            if (optPad)
            {
                // true reverts to the snapshot taken when the controller dialog opened.
                ClosePad(true);
                return true;
            }
            if (classicAdv)
            {
                CloseClassicAdv(true);
                return true;
            }

            // The game view is closed and the audio tab (1) shown in its place.
            if (classicGame)
            {
                CloseView(classicGame);
                classicGame = null;
                ClassicTab(1);
                return true;
            }

            // Nothing left to unwind: options go back to the open-time snapshot and false lets
            // ScreenGuard call Close, whose cleanup then saves.
            GameOptions.Restore(classicAtOpen);
            return false;       // closes the screen
        }

        public static void ClassicTab(int tab)
        {
            // Does nothing while the classic dialog is closed.
            var d = classic;
            if (!d) return;
            // An open list belongs to the previous tab's controls, so it is closed first.
            ComboList.CloseOpen();

            if (classicGame)
            {
                CloseView(classicGame);
                classicGame = null;
            }
            ClassicTabShown = tab;
            classicLastTab = tab;
            // Only the chosen tab's button shows pressed.
            for (int i = 0; i < ClassicTabs.Length; i++)
                Pressed(d.Control("ID_OPTION_TABBTN_" + ClassicTabs[i]), i == tab);
            // All controls, inactive ones included, are walked; those whose group is one of the
            // four ClassicGroups are shown only for the chosen tab's group, and controls of other
            // groups keep their state.
            foreach (var c in d.GetComponentsInChildren<NuiControlView>(true))
            {
                int g = Array.IndexOf(ClassicGroups, c.Data.Group ?? "");
                if (g >= 0) c.gameObject.SetActive(g == tab);
            }
            // Hidden again after the group pass, which may have activated these controls along
            // with their group.
            Hide(d, "ID_OPTION_LIST_RESOLUTION", "ID_OPTION_LIST_SPEAKER", "ID_TAB_INPUT_LB_JOYSTICK");
            // Each tab filler binds its controls to the current options; the last branch takes
            // every tab above 2.
            if (tab == 0) ClassicVideo(d);
            else if (tab == 1) ClassicAudio(d);
            else if (tab == 2) ClassicInput(d);
            else ClassicGame(d);
        }

        /// <summary>Input tab: choosing a device opens the controller dialog.</summary>
        static void ClassicInput(DriftCity.UI.NuiView v)
        {
            // Device names: Keyboard first, then each connected gamepad by display name; with no
            // pad, one Gamepad entry is added so pad mode can still be chosen.
            var devices = new List<string> { "Keyboard" };
            foreach (var pad in UnityEngine.InputSystem.Gamepad.all)
                devices.Add(string.IsNullOrEmpty(pad.displayName) ? "Gamepad" : pad.displayName);
            if (devices.Count == 1) devices.Add("Gamepad");
            // Pad mode selects entry Index + 1, clamped to the pad entries; keyboard mode selects
            // 0. Two pads with Index 1 give 2, the second pad; Index 5 also clamps to 2.
            int sel = KeyBindings.PadUse ? Mathf.Clamp(GameOptions.GetInt("Controller", "Index", 0) + 1, 1, devices.Count - 1) : 0;
            v.SetText("ID_TAB_INPUT_CURSEL_JOYSTICK", devices[sel]);
            // The button toggles the device list under the current-selection text.
            Ui.On("ID_TAB_INPUT_BTN_SELJOYSTICK", view =>
            {
                var combo = view ? view.Control("ID_TAB_INPUT_CURSEL_JOYSTICK") : null;
                if (!combo) return;
                if (ComboList.IsOpenFor(combo)) { ComboList.CloseOpen(); return; }
                ComboList.Show(combo, devices.ToArray(), sel, i =>
                {
                    // Entry 0 means keyboard; any later entry turns pad use on and stores its pad
                    // index, then the tab is refilled and the controller dialog opened.
                    KeyBindings.PadUse = i > 0;
                    if (i > 0) GameOptions.Set("Controller", "Index", i - 1);
                    ClassicInput(view);
                    OpenPad();
                });
            });
        }

        static void ClassicGame(DriftCity.UI.NuiView v)
        {
            // Each radio writes its option at once; the minimap options also call ApplyGame. The
            // two PvP switches are kept as named keys in the Game section, with defaults false and
            // true.
            Radio(v, "ID_TAB_GAME_CB_ORIGINMAP", "ID_TAB_GAME_CB_ORIGINCAR", GameOptions.RotateMinimap, on => { GameOptions.RotateMinimap = on; GameOptions.ApplyGame(); });
            Radio(v, "ID_TAB_GAME_CB_CHATMSG", "ID_TAB_GAME_CB_CHATMSG_OFF", GameOptions.ShowDialogBallon, on => GameOptions.ShowDialogBallon = on);
            Radio(v, "ID_TAB_GAME_CB_INSTANTMSG", "ID_TAB_GAME_CB_INSTANTMSG_OFF", GameOptions.ShowInstanceMSG, on => GameOptions.ShowInstanceMSG = on);
            Radio(v, "ID_TAB_GAME_CB_SHOWUSERINMAP", "ID_TAB_GAME_CB_SHOWUSERINMAP_OFF", GameOptions.ShowAnotherUserInMinimap, on => { GameOptions.ShowAnotherUserInMinimap = on; GameOptions.ApplyGame(); });
            Radio(v, "ID_TAB_GAME_CB_DENYPARTY", "ID_TAB_GAME_CB_DENYPARTY_OFF", GameOptions.DenyParty, SetDenyParty);
            Radio(v, "ID_TAB_GAME_CB_DENYPVP", "ID_TAB_GAME_CB_DENYPVP_OFF", GameOptions.GetBool("Game", "DenyPvp", false), on => GameOptions.Set("Game", "DenyPvp", on));
            Radio(v, "ID_TAB_GAME_CB_PVPPOSDISPLAY", "ID_TAB_GAME_CB_PVPPOSDISPLAY_OFF", GameOptions.GetBool("Game", "PvpPosDisplay", true), on => GameOptions.Set("Game", "PvpPosDisplay", on));
        }

        /// <summary>Where the quality lamp belongs: the nearest of its four points to the
        /// current level, or -1 for a custom setting.</summary>
        public static int ClassicQualityStop()
        {
            // n is the engine's quality level count, at least 1; a custom mix or an unset level
            // (-1) has no stop.
            int n = Mathf.Max(1, QualitySettings.names.Length);
            if (GameOptions.CustomVideoGrade || GameOptions.VideoGradeSet < 0) return -1;
            // The level is scaled onto stops 0..3: with 6 levels, level 3 gives 3 * 3 / 5 = 1.8,
            // rounded to 2.
            return Mathf.Clamp(Mathf.RoundToInt(GameOptions.VideoGradeSet * 3f / Mathf.Max(1, n - 1)), 0, 3);
        }

        /// Points lie at 0, a third, two thirds and the top; nothing sits between them.
        public static void SetClassicQuality(int stop)
        {
            // Inverse of ClassicQualityStop: with 6 levels, stop 2 gives 2 * 5 / 3 = 3.33, rounded
            // to level 3, which maps back to stop 2.
            int top = Mathf.Max(1, QualitySettings.names.Length);
            int set = Mathf.Clamp(Mathf.RoundToInt(stop * (top - 1) / 3f), 0, top - 1);
            // Choosing a stop clears the custom flag before the level is stored and applied,
            // expensive changes included.
            GameOptions.CustomVideoGrade = false;
            GameOptions.VideoGradeSet = set;
            QualitySettings.SetQualityLevel(set, true);
            GameOptions.ApplyGraphics();
        }

        static void ClassicVideo(DriftCity.UI.NuiView v)
        {
            // The list holds sizes of both ratios, merged without duplicates and sorted by width
            // then height through the key width * 10000 + height.
            bool wide = IsWide(GameOptions.ScreenWidth, GameOptions.ScreenHeight);
            var res = Resolutions(wide).Concat(Resolutions(!wide)).Distinct().OrderBy(r => r.x * 10000 + r.y).ToList();
            // Index of the current size, or 0 when it is not in the list.
            int at = Mathf.Max(0, res.IndexOf(new Vector2Int(GameOptions.ScreenWidth, GameOptions.ScreenHeight)));
            v.SetText("ID_OPTION_STATIC_RESOLUTION", $"{GameOptions.ScreenWidth} x {GameOptions.ScreenHeight}");
            // Picking a size applies it and refills the tab so the label and the highlighted row
            // follow the new size.
            Ui.On("ID_OPTION_BTN_RESOLUTION", view =>
            {
                var combo = view ? view.Control("ID_OPTION_STATIC_RESOLUTION") : null;
                if (!combo) return;
                if (ComboList.IsOpenFor(combo))
                {
                    ComboList.CloseOpen();
                    return;
                }
                ComboList.Show(combo, res.Select(r => $"{r.x} x {r.y}").ToArray(), at,
                    i =>
                    {
                        SetResolution(res[i].x, res[i].y);
                        ClassicVideo(view);
                    });
            });
            int stop = ClassicQualityStop();
            // A custom mix places the thumb at the top end; otherwise at stop / 3.
            Slider(v, "ID_OPTION_SLIDER_VIDEOQUALITY", stop < 0 ? 1f : stop / 3f, x =>
            {
                // The drag position rounds to a stop; only a change of stop applies a level and
                // unticks the custom box, so dragging within one stop does nothing.
                int s = Mathf.Clamp(Mathf.RoundToInt(x * 3), 0, 3);
                if (s != ClassicQualityStop())
                {
                    SetClassicQuality(s);
                    var b = v.Control("ID_OPTION_CHK_VIDEOQUALITY_5TH");
                    if (b) Mark(b, false);
                }
            });
            // The custom box is ticked while no stop applies; ticking it marks the settings custom
            // without changing any value.
            var custom = v.Control("ID_OPTION_CHK_VIDEOQUALITY_5TH");
            if (custom) Mark(custom, stop < 0);
            Ui.On("ID_OPTION_CHK_VIDEOQUALITY_5TH", _ =>
            {
                Custom();
                if (custom) Mark(custom, true);
            });
            // Both buttons open the same advanced sub-dialog; OpenClassicAdv ignores a second call
            // while it is open.
            Ui.On("ID_OPTION_BTN_CUSTOM", _ => OpenClassicAdv());
            Ui.On("ID_OPTION_BTN_VIDEOADV", _ => OpenClassicAdv());
        }

        static void ClassicAudio(DriftCity.UI.NuiView v)
        {
            // The first id is the sound-on button: MUTE_OFF marks SoundEnable true.
            Radio(v, "ID_OPTION_CHK_MUTE_OFF", "ID_OPTION_CHK_MUTE", GameOptions.SoundEnable, on => { GameOptions.SoundEnable = on; GameOptions.ApplyAudio(); });
            // Volume sliders write and apply each value while dragging.
            Slider(v, "ID_OPTION_SLIDE_BGM", GameOptions.MusicVol, x => { GameOptions.MusicVol = x; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_SLIDE_3D", GameOptions.FXSoundVol, x => { GameOptions.FXSoundVol = x; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_SLIDE_SFX", GameOptions.UISoundVol, x => { GameOptions.UISoundVol = x; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_SLIDE_ENGINE", GameOptions.EngineVol, x => { GameOptions.EngineVol = x; GameOptions.ApplyAudio(); });
            // An unknown speaker mode falls back to the first entry; an empty mode list shows an
            // empty label and the button does nothing.
            int sp = Mathf.Max(0, Array.IndexOf(GameOptions.SpeakerModes, GameOptions.SpeakerMode));
            v.SetText("ID_OPTION_STATIC_SPEAKER", GameOptions.SpeakerModes.Length > 0 ? GameOptions.SpeakerModes[sp] : "");
            Ui.On("ID_OPTION_BTN_SPEAKER", view =>
            {
                var combo = view ? view.Control("ID_OPTION_STATIC_SPEAKER") : null;
                if (!combo || GameOptions.SpeakerModes.Length == 0) return;
                if (ComboList.IsOpenFor(combo))
                {
                    ComboList.CloseOpen();
                    return;
                }
                ComboList.Show(combo, GameOptions.SpeakerModes, sp,
                    i =>
                    {
                        // The picked mode is applied, then the tab refilled so sp and the label
                        // follow it.
                        GameOptions.SpeakerMode = GameOptions.SpeakerModes[i];
                        GameOptions.ApplyAudio();
                        ClassicAudio(view);
                    });
            });
        }

        /// <summary>The detail sub-dialog over the video tab, with its detail and screen
        /// tabs; both dismiss back to the settings dialog.</summary>
        public static void OpenClassicAdv()
        {
            // Only one advanced sub-dialog at a time.
            if (classicAdv) return;
            // Two snapshots, the options and the RemakeValues switches, both restored when this
            // sub-dialog is cancelled.
            classicAdvAtOpen = GameOptions.Snapshot();
            classicAdvRemakeAtOpen = ReadRemake();
            // With the classic screen open the sub-dialog joins its views and closes with it;
            // without it, the sub-dialog is opened alone through UiManager, which CloseClassicAdv
            // handles by checking views.
            classicAdv = classic ? Open(ClassicVideoAdvDialog) : Ui.Open(ClassicVideoAdvDialog);
            if (!classicAdv) return;
            // The settings dialog is hidden beneath but stays alive, so returning needs no
            // rebuild.
            HideClassic(true);
            // Tab markers hidden; ClassicAdvTab marks the active tab by pressing its button.
            Hide(classicAdv, "ID_VIDEOADV_TABKEY_DETAIL", "ID_VIDEOADV_TABKEY_SCREEN");
            // Apply keeps the changes; cancel and close revert to the open-time snapshots.
            Ui.On("ID_VIDEOADV_APPLY", _ => CloseClassicAdv(false));
            Ui.On("ID_VIDEOADV_CANCEL", _ => CloseClassicAdv(true));
            Ui.On("ID_VIDEOADV_CLOSE", _ => CloseClassicAdv(true));
            Ui.On("ID_VIDEOADV_TABBTN_DETAIL", _ => ClassicAdvTab(0));
            Ui.On("ID_VIDEOADV_TABBTN_SCREEN", _ => ClassicAdvTab(1));
            FillClassicAdv(classicAdv);
            ClassicAdvTab(0);
        }

        public static void ClassicAdvTab(int tab)
        {
            var d = classicAdv;
            if (!d) return;
            Pressed(d.Control("ID_VIDEOADV_TABBTN_DETAIL"), tab == 0);
            Pressed(d.Control("ID_VIDEOADV_TABBTN_SCREEN"), tab == 1);
            // Controls of the first named group show on the detail tab (0), those of the second on
            // the screen tab (1); any other group is left as it is.
            foreach (var c in d.GetComponentsInChildren<NuiControlView>(true))
            {
                string g = c.Data.Group ?? "";
                if (g == "세밀한그래픽") c.gameObject.SetActive(tab == 0);
                else if (g == "화면") c.gameObject.SetActive(tab == 1);
            }
        }

        static void FillClassicAdv(DriftCity.UI.NuiView v)
        {
            // All four texture sliders drive the one UseEnhanced switch: at or past the middle
            // means enhanced textures. A change also stores TextureQuality 4, marks the mix custom
            // and refills the dialog so all four thumbs move together.
            foreach (string k in new[] { "CAR3D", "CAR", "BUILD", "LAND" })
                Slider(v, "ID_VIDEOADV_SLIDE_" + k, TextureLibrary.UseEnhanced ? 1f : 0f,
                    x => { bool hd = x >= 0.5f; if (hd != TextureLibrary.UseEnhanced) { TextureLibrary.UseEnhanced = hd; GameOptions.TextureQuality = 4; Custom(); FillClassicAdv(v); } });
            // View distance 1..5 maps to 0..1 as (range - 1) / 4, so range 3 sits at 0.5; a drag
            // to x stores 1 + round(4x) and, in the world, sets traffic to round(40x) cars, 20 at
            // the middle.
            Slider(v, "ID_VIDEOADV_SLIDE_VIEWDISTANCE", (GameOptions.VisibleRange - 1) / 4f,
                x => { GameOptions.VisibleRange = 1 + Mathf.RoundToInt(x * 4); Custom(); var t = Traffic; if (t) t.MaxCars = Mathf.RoundToInt(x * 40); });
            // 0: off, then x2, x4 and x8
            int ms = GameOptions.MultiSampling;
            // Sample count to stop: under 2 is 0, under 4 is 1, under 8 is 2, else 3, so 4 samples
            // puts the thumb at 2/3. Stops map back as 1 << stop, giving 2, 4 and 8.
            Slider(v, "ID_VIDEOADV_SLIDE_ANTIALIAS", (ms < 2 ? 0 : ms < 4 ? 1 : ms < 8 ? 2 : 3) / 3f, x =>
            {
                int s = Mathf.Clamp(Mathf.RoundToInt(x * 3), 0, 3);
                int target = s == 0 ? 0 : 1 << s;
                // An unchanged count returns early, so a drag inside one stop does not reapply
                // graphics.
                if (target == GameOptions.MultiSampling) return;
                GameOptions.MultiSampling = target;
                Custom();
                GameOptions.ApplyGraphics();
            });
            Radio(v, "ID_VIDEOADV_CB_BACKGROUND_BUILDING_ON", "ID_VIDEOADV_CB_BACKGROUND_BUILDING_OFF", GameOptions.ShowObjectShadow != 0, on => { GameOptions.ShowObjectShadow = on ? 1 : 0; Custom(); GameOptions.ApplyGraphics(); });
            // Stored vehicle shadow 0 or below shows as none, 1 as flat, anything higher as real;
            // choosing real stores 3.
            int sh = GameOptions.VehicleShadow <= 0 ? 0 : GameOptions.VehicleShadow == 1 ? 1 : 2;
            string[] shIds = { "ID_VIDEOADV_CB_CARSHADOW_NONE", "ID_VIDEOADV_CB_CARSHADOW_FLAT", "ID_VIDEOADV_CB_CARSHADOW_REAL" };
            for (int i = 0; i < 3; i++)
            {
                int row = i;
                Mark(v.Control(shIds[i]), i == sh);
                // Each of the three boxes re-marks all three, so exactly one stays ticked.
                Ui.On(shIds[i], _ =>
                {
                    GameOptions.VehicleShadow = row == 2 ? 3 : row;
                    Custom();
                    GameOptions.ApplyGraphics();
                    for (int q = 0; q < 3; q++) Mark(v.Control(shIds[q]), q == row);
                });
            }
            // Any positive range shows as on, and on stores 1.
            Radio(v, "ID_VIDEOADV_CHK_ANI_BACKGROUND_ON", "ID_VIDEOADV_CHK_ANI_BACKGROUND_OFF", GameOptions.AniVisibleRange > 0, on => { GameOptions.AniVisibleRange = on ? 1 : 0; Custom(); });
            Radio(v, "ID_VIDEOADV_CHK_ANI_PVPINTRO_ON", "ID_VIDEOADV_CHK_ANI_PVPINTRO_OFF", GameOptions.BattleAnimation, on => GameOptions.BattleAnimation = on);
            Radio(v, "ID_VIDEOADV_CHK_EFFECT_MINE_ON", "ID_VIDEOADV_CHK_EFFECT_MINE_OFF", GameOptions.ShowEffectMine, on => GameOptions.ShowEffectMine = on);
            Radio(v, "ID_VIDEOADV_CHK_EFFECT_YOUR_ON", "ID_VIDEOADV_CHK_EFFECT_YOUR_OFF", GameOptions.ShowEffectUsers, on => GameOptions.ShowEffectUsers = on);
        }

        static void CloseClassicAdv(bool revert)
        {
            // Reverts only when a snapshot was taken; options and switches go back and graphics
            // are reapplied.
            if (revert && classicAdvAtOpen != null)
            {
                GameOptions.Restore(classicAdvAtOpen);
                WriteRemake(classicAdvRemakeAtOpen);
                GameOptions.ApplyGraphics();
            }
            if (classicAdv)
            {
                // A sub-dialog opened as part of a screen leaves through CloseView so it is
                // removed from views; one opened alone is closed directly.
                if (views.Contains(classicAdv)) CloseView(classicAdv);
                else Ui.Close(classicAdv);
            }
            classicAdv = null;
            // The settings dialog comes back, and its video tab is refilled so the quality slider
            // and custom box reflect changes made in the sub-dialog.
            HideClassic(false);
            if (classic && ClassicTabShown == 0) ClassicVideo(classic);
        }

        /// The settings dialog stays alive under its sub-dialog; it is made invisible
        /// and non-interactive rather than deactivated.
        static void HideClassic(bool hide)
        {
            if (!classic) return;
            // A CanvasGroup is added on first use and reused; alpha 0 with raycasts and
            // interaction off hides the dialog without deactivating it.
            var cg = classic.TryGetComponent<CanvasGroup>(out var c) ? c : classic.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = hide ? 0f : 1f;
            cg.blocksRaycasts = !hide;
            cg.interactable = !hide;
        }

        public static DriftCity.UI.NuiView OptionTabView => optTab;
        public static DriftCity.UI.NuiView OptionDetailView => optDetail;
        public static DriftCity.UI.NuiView ControllerView => optPad;
        /// <summary>
        /// Traffic system of the current city session, or null when there is none; callers test it
        /// before use.
        /// </summary>
        static TrafficSystem Traffic => CitySession.Current ? CitySession.Current.Traffic : null;

        /// <summary>Remake-only switches ride the option screens without being
        /// saved with them; they revert on cancel like everything else.</summary>
        struct RemakeValues
        {
            public bool Arcade;           // the arcade rendering path
            public bool Hd;               // high-resolution textures
            public int Traffic;           // ambient traffic, -1 when not in the world
        }

        static RemakeValues ReadRemake()
        {
            // Traffic reads -1 when there is no traffic system, and WriteRemake then leaves
            // traffic alone.
            var t = Traffic;
            return new RemakeValues { Arcade = ArcadeLook.Enabled, Hd = TextureLibrary.UseEnhanced, Traffic = t ? t.MaxCars : -1 };
        }

        static void WriteRemake(RemakeValues o)
        {
            // Only switches that differ are written; arcade goes through SetArcade for its
            // lighting step.
            if (ArcadeLook.Enabled != o.Arcade) SetArcade(o.Arcade);
            if (TextureLibrary.UseEnhanced != o.Hd) TextureLibrary.UseEnhanced = o.Hd;
            var t = Traffic;
            if (t && o.Traffic >= 0) t.MaxCars = o.Traffic;
        }

        static void SetArcade(bool on)
        {
            ArcadeLook.Enabled = on;
            // Turning the arcade path off asks GameFlow to reapply lighting when a GameFlow
            // exists.
            if (!on && GameFlow.Instance) GameFlow.Instance.ReapplyLighting();
        }

        /// <summary>Opens the settings in the style of the chosen main interface, on the
        /// tab last shown.</summary>
        public static void Options()
        {
            // MainUIType 0 opens the classic dialog on its last tab; any other value opens the
            // newer screen on its last tab.
            if (GameOptions.MainUIType == 0) ClassicOptions(classicLastTab);
            else Options(lastTab);
        }

        public static void Options(int tab)
        {
            // Both snapshots are taken before the screen opens, for CancelOptions and OptionsBack.
            optionsAtOpen = GameOptions.Snapshot();
            remakeAtOpen = ReadRemake();
            optBase = OpenScreen(OptionBaseDialog, OptionsBack);
            if (!optBase) return;
            // Same cleanup pattern as the classic screen: stops any list or prompt, nulls the view
            // fields, resets the shown tab and saves.
            OnClose(() =>
            {
                ComboList.CloseOpen();
                KeyCapture.Stop();
                optPad = null;           // children of the dialog; already gone with it
                optDetail = null;
                optTab = null;
                optBase = null;
                OptionTabShown = -1;
                GameOptions.Save();
            });
            optPad = null;
            optDetail = null;
            optTab = null;
            // Tab markers hidden; OptionTab presses the active tab button instead.
            foreach (var g in OptionTabs) optBase.SetVisible("ID_OPTIONBASE_TABKEY_" + g, false);
            for (int i = 0; i < OptionTabs.Length; i++)
            {
                int tabIndex = i;
                Ui.On("ID_OPTIONBASE_TAB_" + OptionTabs[i], _ => OptionTab(tabIndex));
            }
            Ui.On("ID_OPTIONBASE_APPLY", _ => ApplyOptions());
            Ui.On("ID_OPTIONBASE_CLOSE", _ => CancelOptions());
            Ui.On("ID_OPTIONBASE_EXIT", _ => CancelOptions());
            // Clamped so a stale or bad tab number still opens a valid page.
            OptionTab(Mathf.Clamp(tab, 0, OptionTabs.Length - 1));
        }

        public static void ApplyOptions()
        {
            // Shared by both screens' apply buttons: saves options and volumes, then Close, whose
            // cleanup saves once more.
            GameOptions.Save();
            AudioLibrary.SaveVolumes();
            Close();
        }

        public static void CancelOptions()
        {
            // Restores both the options and the RemakeValues switches taken when the newer screen
            // opened, then closes.
            GameOptions.Restore(optionsAtOpen);
            WriteRemake(remakeAtOpen);
            Close();
        }

        /// <summary>Esc: the rebinding prompt first, then the detail sub-dialog, then
        /// the tab on top of it, then the screen itself — which is the same as cancel.</summary>
        static bool OptionsBack()
        {
            // Esc order: rebinding prompt, open list, controller dialog, detail sub-dialog; once
            // none is open it restores both snapshots and returns false so ScreenGuard closes the
            // screen.
            if (KeyCapture.Active)
            {
                KeyCapture.Stop();
                RefreshPad();
                return true;
            }
            if (ComboList.IsOpen)
            {
                ComboList.CloseOpen();
                return true;
            }
            if (optPad)
            {
                ClosePad(true);
                return true;
            }
            if (optDetail)
            {
                CloseOptionDetail(true);
                return true;
            }
            GameOptions.Restore(optionsAtOpen);
            WriteRemake(remakeAtOpen);
            return false;       // closes the screen
        }

        /// <summary>Only the tab portion swaps; the titles/buttons stay put.</summary>
        static void OptionTab(int tab)
        {
            // Switching tabs keeps sub-dialog changes: detail and controller close with revert
            // false.
            if (!optBase) return;
            ComboList.CloseOpen();
            if (optDetail) CloseOptionDetail(false);
            if (optPad) ClosePad(false);
            // The previous tab dialog goes; CloseView ignores the null view of the first call.
            CloseView(optTab);
            for (int i = 0; i < OptionTabs.Length; i++)
                Pressed(optBase.Control("ID_OPTIONBASE_TAB_" + OptionTabs[i]), i == tab);
            // The new tab dialog joins views; if it fails to open, the shown tab is still recorded
            // and no filler runs.
            optTab = Open(OptionTabDialogs[tab]);
            OptionTabShown = tab;
            lastTab = tab;
            if (!optTab) return;
            switch (tab)
            {
                case 0: VideoTab(optTab); break;
                case 1: AudioTab(optTab); break;
                case 2: GameTab(optTab); break;
                case 3: InputTab(optTab); break;
            }
        }

        /// <summary>
        /// Wide when width * 3 exceeds height * 4 by more than 8, computed in long. 1280x720: 3840
        /// &gt; 2888, wide; 800x600: 2400 &gt; 2408 fails, 4:3; 1280x1024: 3840 &gt; 4104 fails,
        /// 4:3.
        /// </summary>
        static bool IsWide(int w, int h) => h > 0 && (long)w * 3 > (long)h * 4 + 8;

        /// <summary>Every supported size of the chosen ratio, smallest first; when the
        /// adapter lists none, common sizes of that ratio are used, and the current size
        /// is always included when it has the ratio.</summary>
        public static List<Vector2Int> Resolutions(bool wide)
        {
            // Adapter modes below 800x600 are dropped, and a size listed at several refresh rates
            // is kept once.
            var list = new List<Vector2Int>();
            foreach (var r in Screen.resolutions)
            {
                var v = new Vector2Int(r.width, r.height);
                if (v.x >= 800 && v.y >= 600 && IsWide(v.x, v.y) == wide && !list.Contains(v)) list.Add(v);
            }
            // Fallback sizes only when the adapter offered none of this ratio.
            if (list.Count == 0)
                foreach (var v in wide
                    ? new[] { new Vector2Int(1280, 720), new Vector2Int(1366, 768), new Vector2Int(1600, 900), new Vector2Int(1920, 1080) }
                    : new[] { new Vector2Int(800, 600), new Vector2Int(1024, 768), new Vector2Int(1280, 960), new Vector2Int(1600, 1200) })
                    list.Add(v);
            var now = new Vector2Int(GameOptions.ScreenWidth, GameOptions.ScreenHeight);
            // The current size is added if it has this ratio but was not listed, so the pickers
            // can show it.
            if (IsWide(now.x, now.y) == wide && !list.Contains(now)) list.Add(now);
            return list.OrderBy(v => v.x * 10000 + v.y).ToList();
        }

        static string QualityLabel()
        {
            // Custom for a custom mix, an unset level or a level beyond the engine's list;
            // otherwise the engine's level name.
            int l = GameOptions.VideoGradeSet;
            return l < 0 || GameOptions.CustomVideoGrade || l >= QualitySettings.names.Length
                ? "Custom" : QualitySettings.names[l];
        }

        static void VideoTab(DriftCity.UI.NuiView v)
        {
            bool wide = IsWide(GameOptions.ScreenWidth, GameOptions.ScreenHeight);
            Pick(v, "ID_OPTION_VIDEO_SCREENRATIO", Ratios, wide ? 1 : 0, i =>
            {
                // Switching ratio picks the size of the new ratio whose height is closest to the
                // current one; from 1024x768 to wide, 1366x768 wins if listed (difference 0).
                var r = Resolutions(i == 1).OrderBy(v2 => Mathf.Abs(v2.y - GameOptions.ScreenHeight)).First();
                SetResolution(r.x, r.y);
                VideoTab(v);
            });
            var res = Resolutions(wide);
            // -1 when the current size is missing; Pick clamps it to the first entry.
            int at = res.IndexOf(new Vector2Int(GameOptions.ScreenWidth, GameOptions.ScreenHeight));
            Pick(v, "ID_OPTION_VIDEO_RESOLUTION", res.Select(r => $"{r.x} x {r.y}").ToArray(), at,
                i => { SetResolution(res[i].x, res[i].y); VideoTab(v); });
            Pick(v, "ID_OPTION_VIDEO_SCREENMODE", new[] { "Full screen", "Window" }, GameOptions.Fullscreen ? 0 : 1,
                i => { GameOptions.Fullscreen = i == 0; GameOptions.ApplyScreen(); });
            // The main interface choice is only stored; it takes effect the next time Options()
            // runs.
            Pick(v, "ID_OPTION_VIDEO_MAINUI", new[] { "Basic", "Advanced" }, GameOptions.MainUIType == 0 ? 0 : 1,
                i => GameOptions.MainUIType = i);
            // The engine's quality levels plus a custom entry.
            var grades = QualitySettings.names.Concat(new[] { "Custom" }).ToArray();
            // Custom or unset selects the appended Custom entry; a stored level past the list
            // clamps to it.
            int gsel = GameOptions.CustomVideoGrade || GameOptions.VideoGradeSet < 0 ? grades.Length - 1
                : Mathf.Min(GameOptions.VideoGradeSet, grades.Length - 1);
            Pick(v, "ID_OPTION_VIDEO_CBGRAPHIC", grades, gsel, i =>
            {
                // Choosing Custom only flags the mix and sets level -1; a named level is applied
                // to the engine.
                bool custom = i == grades.Length - 1;
                GameOptions.CustomVideoGrade = custom;
                GameOptions.VideoGradeSet = custom ? -1 : i;
                if (!custom) QualitySettings.SetQualityLevel(i, true);
                GameOptions.ApplyGraphics();
            });
            Ui.On("ID_OPTION_VIDEO_ADVANCED", _ => OpenOptionDetail());
        }

        static void SetResolution(int w, int h)
        {
            GameOptions.ScreenWidth = w;
            GameOptions.ScreenHeight = h;
            GameOptions.ApplyScreen();
        }

        static void AudioTab(DriftCity.UI.NuiView v)
        {
            Radio(v, "ID_OPTION_AUDIO_MUTEON", "ID_OPTION_AUDIO_MUTEOFF", GameOptions.SoundEnable, on => { GameOptions.SoundEnable = on; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_AUDIO_SLIDER_BGM", GameOptions.MusicVol, x => { GameOptions.MusicVol = x; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_AUDIO_SLIDER_3D", GameOptions.FXSoundVol, x => { GameOptions.FXSoundVol = x; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_AUDIO_SLIDER_UI", GameOptions.UISoundVol, x => { GameOptions.UISoundVol = x; GameOptions.ApplyAudio(); });
            Slider(v, "ID_OPTION_AUDIO_SLIDER_ENGINE", GameOptions.EngineVol, x => { GameOptions.EngineVol = x; GameOptions.ApplyAudio(); });
            // An unknown speaker mode falls back to index 0.
            int sp = Array.IndexOf(GameOptions.SpeakerModes, GameOptions.SpeakerMode);
            Pick(v, "ID_OPTION_AUDIO_CB_SPEAKER", GameOptions.SpeakerModes, sp < 0 ? 0 : sp, i => { GameOptions.SpeakerMode = GameOptions.SpeakerModes[i]; GameOptions.ApplyAudio(); });
        }

        static void GameTab(DriftCity.UI.NuiView v)
        {
            Radio(v, "ID_OPTION_GAME_ROTATE_MAP", "ID_OPTION_GAME_ROTATE_CAR", GameOptions.RotateMinimap, on => { GameOptions.RotateMinimap = on; GameOptions.ApplyGame(); });
            Radio(v, "ID_OPTION_GAME_CB_DENYPARTY_ON", "ID_OPTION_GAME_CB_DENYPARTY_OFF", GameOptions.DenyParty, SetDenyParty);
            Radio(v, "ID_OPTION_GAME_CB_SHOWUSERINMAP_ON", "ID_OPTION_GAME_CB_SHOWUSERINMAP_OFF", GameOptions.ShowAnotherUserInMinimap, on => { GameOptions.ShowAnotherUserInMinimap = on; GameOptions.ApplyGame(); });
            Radio(v, "ID_OPTION_GAME_CB_SHOWINSTANTMSG_ON", "ID_OPTION_GAME_CB_SHOWINSTANTMSG_OFF", GameOptions.ShowInstanceMSG, on => GameOptions.ShowInstanceMSG = on);
            Radio(v, "ID_OPTION_GAME_CB_SHOWBALLONCHAT_ON", "ID_OPTION_GAME_CB_SHOWBALLONCHAT_OFF", GameOptions.ShowDialogBallon, on => GameOptions.ShowDialogBallon = on);
            Radio(v, "ID_OPTION_GAME_CB_FRIENDTEAMNOTIFY_ON", "ID_OPTION_GAME_CB_FRIENDTEAMNOTIFY_OFF", GameOptions.FriendTeamNotify, on => GameOptions.FriendTeamNotify = on);
            Radio(v, "ID_OPTION_GAME_CB_NAVIGATION_ON", "ID_OPTION_GAME_CB_NAVIGATION_OFF", GameOptions.Navigation, on => GameOptions.Navigation = on);
            Hide(v, "ID_OPTION_GAME_CB_PASSENGER_ON"); // original option is hidden
            // When online the server's party-refusal value is fetched and may overwrite the local
            // one.
            if (SocialNet.Online)
            {
                SocialNet.Request("social.options", null, r =>
                {
                    // Ignored when the reply lacks the key or the tab was closed or replaced
                    // meanwhile; a value that is not a bool counts as false.
                    if (r == null || !r.ContainsKey("refuseParty") || !v || OptionTabView != v) return;
                    bool on = r["refuseParty"] is bool b && b;
                    // Only a different value is stored and redrawn; the radio is rebuilt with
                    // SetDenyParty as its handler.
                    if (on == GameOptions.DenyParty) return;
                    GameOptions.DenyParty = on;
                    Radio(v, "ID_OPTION_GAME_CB_DENYPARTY_ON", "ID_OPTION_GAME_CB_DENYPARTY_OFF", on, SetDenyParty);
                });
            }
        }

        public static void SetDenyParty(bool on)
        {
            // Stored locally first; online, the new value is sent and the reply is not used.
            GameOptions.DenyParty = on;
            if (SocialNet.Online)
                SocialNet.Request("social.options", new Dictionary<string, object> { ["refuseParty"] = on }, null);
        }

        static void InputTab(DriftCity.UI.NuiView v)
        {
            // Same device list and selection rule as the classic input tab.
            var devices = new List<string> { "Keyboard" };
            foreach (var pad in UnityEngine.InputSystem.Gamepad.all)
                devices.Add(string.IsNullOrEmpty(pad.displayName) ? "Gamepad" : pad.displayName);
            if (devices.Count == 1) devices.Add("Gamepad");
            int sel = KeyBindings.PadUse ? Mathf.Clamp(GameOptions.GetInt("Controller", "Index", 0) + 1, 1, devices.Count - 1) : 0;
            // Choosing a device stores pad use and index and opens the controller dialog; the
            // combo label was already updated by Pick.
            Pick(v, "ID_OPTION_GAME_COMBO", devices.ToArray(), sel, i =>
            {
                KeyBindings.PadUse = i > 0;
                if (i > 0) GameOptions.Set("Controller", "Index", i - 1);
                OpenPad();
            });
        }

        // --- detail ------------------------------------------------------------------

        static void OpenOptionDetail()
        {
            // Only one detail sub-dialog; its own snapshots let cancel undo just the changes made
            // since it opened.
            if (optDetail) return;
            detailAtOpen = GameOptions.Snapshot();
            remakeDetailAtOpen = ReadRemake();
            optDetail = Open(OptionDetailDialog);
            if (!optDetail) return;
            // Apply keeps the changes; close and exit revert to the detail snapshots.
            Ui.On("ID_OPTIONDETAIL_APPLY", _ => CloseOptionDetail(false));
            Ui.On("ID_OPTIONDETAIL_CLOSE", _ => CloseOptionDetail(true));
            Ui.On("ID_OPTIONDETAIL_EXIT", _ => CloseOptionDetail(true));
            FillDetail(optDetail);
        }

        /// <summary>Marks the video settings as a custom mix.</summary>
        static void Custom()
        {
            // Level -1 together with the custom flag; ClassicQualityStop, QualityLabel and
            // VideoTab all read this pair.
            GameOptions.CustomVideoGrade = true;
            GameOptions.VideoGradeSet = -1;
        }

        static void FillDetail(DriftCity.UI.NuiView v)
        {
            // Index 0 is HD; all three combos share one switch and refill the dialog so they
            // agree.
            foreach (var id in TextureCombos)
                Pick(v, id, new[] { "HD", "Normal" }, TextureLibrary.UseEnhanced ? 0 : 1,
                    i => { TextureLibrary.UseEnhanced = i == 0; GameOptions.TextureQuality = 4; Custom(); FillDetail(v); });
            // Arcade field of view is FovType 0; the radio also switches the arcade rendering
            // path.
            Radio(v, "ID_OPTIONDETAIL_CB_FOV_ACADE", "ID_OPTIONDETAIL_CB_FOV_REAL", GameOptions.FovType == 0,
                on => { GameOptions.FovType = on ? 0 : 1; SetArcade(on); });
            Slider(v, "ID_OPTIONDETAIL_SLIDER_VIEWDISTANCE", (GameOptions.VisibleRange - 1) / 4f,
                x => { GameOptions.VisibleRange = 1 + Mathf.RoundToInt(x * 4); Custom(); var c = Traffic; if (c) c.MaxCars = Mathf.RoundToInt(x * 40); });
            // Animation range clamps to 0..2 for the three entries.
            Pick(v, "ID_OPTIONDETAIL_CB_ANIVIEWDISTANCE", new[] { "Near", "Normal", "Far" },
                Mathf.Clamp(GameOptions.AniVisibleRange, 0, 2),
                i => { GameOptions.AniVisibleRange = i; Custom(); });
            Pick(v, "ID_OPTIONDETAIL_CB_SHADOWBUILDING", OnOff, GameOptions.ShowObjectShadow != 0 ? 0 : 1,
                i => { GameOptions.ShowObjectShadow = i == 0 ? 1 : 0; Custom(); GameOptions.ApplyGraphics(); });
            // Vehicle shadow: 0 off, 1 flat, 3 real.
            Pick(v, "ID_OPTIONDETAIL_CB_SHADOWCAR", new[] { "Off", "Flat", "Real" },
                GameOptions.VehicleShadow <= 0 ? 0 : GameOptions.VehicleShadow == 1 ? 1 : 2,
                i => { GameOptions.VehicleShadow = i == 2 ? 3 : i; Custom(); GameOptions.ApplyGraphics(); });
            // Reflection type clamps into 0..2.
            Pick(v, "ID_OPTIONDETAIL_CB_REFLECTCAR", new[] { "Off", "Low", "High" }, Mathf.Clamp(GameOptions.EnvMapType, 0, 2),
                i => { GameOptions.EnvMapType = i; Custom(); });
            // DOF index 0 is on, stored as 1.
            Pick(v, "ID_OPTIONDETAIL_CB_DOF", OnOff, GameOptions.DofType != 0 ? 0 : 1,
                i => { GameOptions.DofType = i == 0 ? 1 : 0; Custom(); });
            Pick(v, "ID_OPTIONDETAIL_CB_HDR", OnOff, GameOptions.Hdr != 0 ? 0 : 1,
                i =>
                {
                    GameOptions.Hdr = i == 0 ? 1 : 0;
                    // Turning HDR on also turns DOF on when it was off; the refill shows that
                    // change in the DOF combo.
                    if (GameOptions.Hdr != 0 && GameOptions.DofType == 0) GameOptions.DofType = 1;
                    Custom();
                    GameOptions.ApplyGraphics();
                    FillDetail(v);
                });
            // Gamma is shown as Normal and disabled; it has no handler.
            Combo(v, "ID_OPTIONDETAIL_CB_GAMMA", "Normal", false);
            int ms = GameOptions.MultiSampling;
            // Index to sample count: 1 << i gives 2, 4 and 8 for rows 1 to 3, and row 0 stores 0.
            Pick(v, "ID_OPTIONDETAIL_CB_ANTIALIAS", new[] { "Off", "2x", "4x", "8x" }, ms < 2 ? 0 : ms < 4 ? 1 : ms < 8 ? 2 : 3,
                i => { GameOptions.MultiSampling = i == 0 ? 0 : 1 << i; Custom(); GameOptions.ApplyGraphics(); });
            Radio(v, "ID_OPTIONDETAIL_CB_MYEFFECT_ON", "ID_OPTIONDETAIL_CB_MYEFFECT_OFF", GameOptions.ShowEffectMine, on => GameOptions.ShowEffectMine = on);
            Radio(v, "ID_OPTIONDETAIL_CB_YOUREFFECT_ON", "ID_OPTIONDETAIL_CB_YOUREFFECT_OFF", GameOptions.ShowEffectUsers, on => GameOptions.ShowEffectUsers = on);
            Radio(v, "ID_OPTIONDETAIL_CB_BATTLEANIMATION_ON", "ID_OPTIONDETAIL_CB_BATTLEANIMATION_OFF", GameOptions.BattleAnimation, on => GameOptions.BattleAnimation = on);
        }

        static void CloseOptionDetail(bool revert)
        {
            // Any list open on the detail dialog belongs to it, so it closes first.
            ComboList.CloseOpen();
            if (revert)
            {
                GameOptions.Restore(detailAtOpen);
                WriteRemake(remakeDetailAtOpen);
            }
            CloseView(optDetail);
            optDetail = null;
            // The video tab is refilled so its quality combo shows Custom after detail edits.
            if (optTab && OptionTabShown == 0) VideoTab(optTab);
        }

        // --- controller --------------------------------------------------------------

        /// <summary>Opens the controller dialog, or refreshes it when it is already open.</summary>
        public static void OpenPad()
        {
            // A list from the input tab or classic dialog is closed before the controller dialog
            // covers it.
            ComboList.CloseOpen();
            // Already open: only redraws, keeping the existing snapshot.
            if (optPad)
            {
                RefreshPad();
                return;
            }
            // Snapshot for the controller dialog's cancel path.
            padAtOpen = GameOptions.Snapshot();
            // Joins the current settings screen's views when either screen is open; otherwise
            // opened alone through UiManager, which ClosePad handles.
            optPad = optBase || classic ? Open(ControllerDialog) : Ui.Open(ControllerDialog);
            if (!optPad) return;
            Ui.On("ID_OPTION_CONTROLLER_APPLY", _ => ClosePad(false));
            Ui.On("ID_OPTION_CONTROLLER_ESC", _ => ClosePad(true));
            Ui.On("ID_OPTION_CONTROLLER_CLOSE", _ => ClosePad(true));
            // Switching device mode cancels any waiting prompt, since it was started for the other
            // mode.
            Ui.On("ID_OPTION_CONTROLLER_USE", _ => { KeyBindings.PadUse = true; KeyCapture.Stop(); RefreshPad(); });
            Ui.On("ID_OPTION_CONTROLLER_USENOT", _ => { KeyBindings.PadUse = false; KeyCapture.Stop(); RefreshPad(); });
            Ui.On("ID_OPTION_CONTROLLER_STICK_NO", _ => { KeyBindings.StickType = 0; RefreshPad(); });
            Ui.On("ID_OPTION_CONTROLLER_STICK_TYPE1", _ => { KeyBindings.StickType = 1; RefreshPad(); });
            Ui.On("ID_OPTION_CONTROLLER_STICK_TYPE2", _ => { KeyBindings.StickType = 2; RefreshPad(); });
            // Each key button starts a rebind for its action; a is copied per pass for the
            // handler.
            for (int i = 0; i < PadKeys.Length; i++)
            {
                var a = (BindAction)i;
                Ui.On("ID_OPTION_CONTROLLER_KEY_" + PadKeys[i], _ => BeginRebind(a));
            }
            RefreshPad();
        }

        /// <summary>The next key (or pad button) pressed becomes the binding.</summary>
        public static void BeginRebind(BindAction action)
        {
            if (!optPad) return;
            // The prompt captures pad buttons or keys according to pad use at this moment.
            bool pad = KeyBindings.PadUse;
            KeyCapture.Start(optPad, action, pad, RefreshPad);
            // The action's label shows a prompt until the binding lands and RefreshPad redraws it.
            optPad.SetText("ID_OPTION_CONTROLLER_TEXT_" + PadKeys[(int)action],
                pad ? "Press a button" : "Press a key");
        }

        static void RefreshPad()
        {
            var v = optPad;
            if (!v) return;
            bool pad = KeyBindings.PadUse;
            // Tick sets a check box only when the control exists in this dialog.
            void Tick(string id, bool on) { var c = v.Control(id); if (c) c.SetChecked(on); }
            Tick("ID_OPTION_CONTROLLER_USE", pad);
            Tick("ID_OPTION_CONTROLLER_USENOT", !pad);
            int stick = KeyBindings.StickType;
            Tick("ID_OPTION_CONTROLLER_STICK_NO", stick == 0);
            Tick("ID_OPTION_CONTROLLER_STICK_TYPE1", stick == 1);
            Tick("ID_OPTION_CONTROLLER_STICK_TYPE2", stick == 2);
            foreach (var id in new[] { "ID_OPTION_CONTROLLER_STICK_NO", "ID_OPTION_CONTROLLER_STICK_TYPE1", "ID_OPTION_CONTROLLER_STICK_TYPE2" })
                Dim(v.Control(id), !pad);                // sticks do not exist on the keyboard
            for (int i = 0; i < PadKeys.Length; i++)
            {
                var t = v.Control("ID_OPTION_CONTROLLER_TEXT_" + PadKeys[i]);
                if (!t) continue;
                // Label of each action's binding for the current mode; the text children are set
                // to overflow and centre so long names are not wrapped in the narrow cells.
                t.SetText(KeyBindings.Label((BindAction)i, pad));
                foreach (var txt in t.GetComponentsInChildren<Text>(true))
                {
                    txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                    txt.alignment = TextAnchor.MiddleCenter;
                }
            }
        }

        static void ClosePad(bool revert)
        {
            // A waiting prompt is dropped first so it cannot bind after the dialog is gone.
            KeyCapture.Stop();
            // Revert restores the options snapshot from OpenPad; apply keeps them.
            if (revert) GameOptions.Restore(padAtOpen);
            if (optPad)
            {
                // Same split as the classic sub-dialog: CloseView for a view in the screen,
                // UiManager for one opened alone.
                if (views.Contains(optPad)) CloseView(optPad);
                else Ui.Close(optPad);
            }
            optPad = null;
            // The newer screen's input tab (3) is refilled so its device combo matches.
            if (optTab && OptionTabShown == 3) InputTab(optTab);
        }

        /// <summary>Passes a key or pad button to a waiting rebind.</summary>
        public static bool FeedRebind(object keyOrButton) => KeyCapture.Feed(keyOrButton);
        /// <summary>
        /// True while a rebind waits for input.
        /// </summary>
        public static bool RebindWaiting => KeyCapture.Active;

        static void Pick(DriftCity.UI.NuiView v, string id, string[] items, int selected, Action<int> picked)
        {
            // No items: a disabled combo showing a dash.
            if (items == null || items.Length == 0) { Combo(v, id, "-", false); return; }
            // Selected clamps into range, so -1 shows the first item.
            selected = Mathf.Clamp(selected, 0, items.Length - 1);
            ShowValue(v, id, items[selected], picked != null);
            // Without a callback the combo is display-only and disabled by ShowValue.
            if (picked == null) return;
            Ui.On(id, view =>
            {
                var slot = view ? view.Control(id) : null;
                if (!slot) return;
                // Clicking an open combo closes its list; otherwise the list opens with the
                // selection given when Pick ran.
                if (ComboList.IsOpenFor(slot)) { ComboList.CloseOpen(); return; }
                ComboList.Show(slot, items, selected, i =>
                {
                    // The label updates before the callback, which may then refill the whole view.
                    ShowValue(view, id, items[i], true);
                    picked(i);
                });
            });
        }

        /// <summary>On the detail dialog the value sits right-aligned in a 58-wide strip
        /// just left of the combo's button.</summary>
        static void ShowValue(DriftCity.UI.NuiView v, string id, string text, bool enabled)
        {
            // Only combos on the detail dialog are repositioned; elsewhere the caption keeps the
            // layout Combo gave it.
            Combo(v, id, text, enabled);
            var c = v ? v.Control(id) : null;
            var label = c ? c.transform.Find("e1") as RectTransform : null;
            var value = label ? label.Find("value") as RectTransform : null;
            var slot = c ? c.transform.Find("e2") as RectTransform : null;
            if (!value || !slot || v.Dialog.Id != OptionDetailDialog) return;
            value.anchorMin = value.anchorMax = new Vector2(0f, 1f);
            value.pivot = new Vector2(0f, 1f);
            // value is a child of label e1, so the button's position is taken relative to label;
            // an offset of 62 and width 58 end the strip 4 units left of the button.
            value.anchoredPosition = slot.anchoredPosition - label.anchoredPosition + new Vector2(-62f, 0f);
            value.sizeDelta = new Vector2(58f, slot.sizeDelta.y);
            if (value.TryGetComponent<Text>(out var t)) t.alignment = TextAnchor.MiddleRight;
        }

        /// <summary>Picks one row of a combo, the way clicking the combo and then the row
        /// does in the game.</summary>
        public static bool PickOption(DriftCity.UI.NuiView v, string id, int index)
        {
            // False when the view or control is missing; otherwise the click opens the list, and
            // Choose reports whether the row exists.
            if (!v || !v.Control(id)) return false;
            v.Click(id);
            return ComboList.Choose(index);
        }

        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        /// <summary>
        /// Every dialog of the current screen, root first; Close closes them all.
        /// </summary>
        static readonly List<DriftCity.UI.NuiView> views = new List<DriftCity.UI.NuiView>();
        public static bool IsOpen
        {
            // True while any listed view still exists.
            get { foreach (var v in views) if (v) return true; return false; }
        }

        public static void Close()
        {
            // Cleanup and Back are taken off the guard before the views close, so if closing the
            // root view destroys the guard, its OnDestroy finds no cleanup to run a second time.
            if (guard)
            {
                var cleanup = guard.Cleanup;
                guard.Cleanup = null;
                guard.Back = null;
                cleanup?.Invoke();
            }
            guard = null;
            // Each surviving view closes through UiManager, or is destroyed directly when there is
            // no UiManager.
            foreach (var v in views)
                if (v)
                {
                    if (Ui) Ui.Close(v);
                    else UnityEngine.Object.Destroy(v.gameObject);
                }
            views.Clear();
        }

        /// <summary>Closes the current screen and any open list window, then opens the
        /// dialog as a new screen.
        ///
        /// <paramref name="back"/> is the screen's ESC behaviour; when it is omitted or
        /// returns false, ESC closes the screen.</summary>
        internal static DriftCity.UI.NuiView OpenScreen(int dialogId, Func<bool> back = null)
        {
            // The previous screen closes first, running its cleanup, and any list window too.
            Close();
            ListWindow.CloseOpen();
            var view = Ui ? Ui.Open(dialogId) : null;
            if (!view) return null;
            views.Add(view);
            // The guard sits on the root view, so destroying that view by any path runs the
            // cleanup.
            guard = view.gameObject.AddComponent<ScreenGuard>();
            guard.Back = back;
            return view;
        }

        /// <summary>Runs when the screen closes, whichever path closed it (ESC, the close
        /// button, or its own Leave handler).</summary>
        internal static void OnClose(Action cleanup)
        {
            // Needs the guard of the screen just opened: call after OpenScreen and before anything
            // opens another screen. Without a guard the cleanup is dropped.
            if (guard) guard.Cleanup = cleanup;
        }

        internal static DriftCity.UI.NuiView Open(int dialogId)
        {
            // Unlike OpenScreen this uses UiManager without a null test; only views that opened
            // are listed.
            var v = Ui.Open(dialogId);
            if (v) views.Add(v);
            return v;
        }

        /// <summary>Closes one dialog of the current screen and forgets it.</summary>
        internal static void CloseView(DriftCity.UI.NuiView v)
        {
            if (!v) return;
            // Removed from views first, so Close later does not try it again.
            views.Remove(v);
            Ui.Close(v);
        }

        internal static void Hide(DriftCity.UI.NuiView v, params string[] ids)
        {
            if (!v) return;
            foreach (var id in ids) v.SetVisible(id, false);
        }

        /// <summary>Removes every child of that name at once, before its destruction lands.</summary>
        internal static void Remove(Transform parent, string child)
        {
            // Walks backwards so index removal stays valid. Renaming and deactivating take effect
            // at once, while Destroy lands at the end of the frame, so a Find for that name in the
            // same frame, as Caption does, no longer hits the dying object.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var t = parent.GetChild(i);
                if (t.name != child) continue;
                t.name = "(removed)";
                t.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        internal static Text Caption(Transform parent, string child, string text, string font, Color color, TextAnchor anchor, bool wrap = false)
        {
            // An existing child with a Text is reused; only a missing one is built, with font,
            // shadow, no raycast and no rich text.
            var existing = parent.Find(child);
            Text t;
            if (!existing || !existing.TryGetComponent<Text>(out t))
            {
                var rt = NuiView.NewRect(child, parent);
                NuiView.Stretch(rt);
                t = rt.gameObject.AddComponent<Text>();
                t.font = UiAssets.Font(font, out var size, out var style);
                t.fontSize = size;
                t.fontStyle = style;
                t.raycastTarget = false;
                t.supportRichText = false;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                rt.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            }
            // Wrap, alignment, colour and text are set on every call, new or reused; null text
            // becomes empty.
            t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            t.alignment = anchor;
            t.color = color;
            t.text = text ?? "";
            return t;
        }

        /// <summary>An image cut of a shared dialog, looked up by the control's name.</summary>
        internal static Texture2D CmnImage(int dialog, string key, out Rect uv)
        {
            // Default UV is the full image flipped vertically (y 1, height -1), the same shape
            // UvRect returns.
            uv = new Rect(0f, 1f, 1f, -1f);
            if (string.IsNullOrEmpty(key)) return null;
            // The first lookup of a dialog builds its cache; a missing layout leaves an empty map,
            // so later lookups of that dialog return null without reloading.
            if (!cmn.TryGetValue(dialog, out var cuts))
            {
                cmn[dialog] = cuts = new Dictionary<string, NuiControl>(StringComparer.OrdinalIgnoreCase);
                var d = UiAssets.Layout?.Get(dialog);
                if (d != null)
                    foreach (var c in d.Controls)
                    {
                        var name = c.Name?.Trim();
                        // Only named controls with a first image count; the first control of a
                        // name wins.
                        if (!string.IsNullOrEmpty(name) && c.I("I1_1") != null && !cuts.ContainsKey(name)) cuts[name] = c;
                    }
            }
            // Keys match trimmed and case-insensitively.
            if (!cuts.TryGetValue(key.Trim(), out var cut)) return null;
            uv = UvRect(cut.I("UV1_1"));
            return UiAssets.Texture(cut.I("I1_1"));
        }

        internal static Texture2D CarImage(int dialog, VehicleInfo car, out Rect uv)
        {
            uv = new Rect(0f, 1f, 1f, -1f);
            if (car == null) return null;
            // OldModel first, then ModelBase; uv comes from the lookup that produced the texture,
            // or is the default after two misses.
            return CmnImage(dialog, car.OldModel, out uv) ?? CmnImage(dialog, car.ModelBase, out uv);
        }

        /// <summary>Puts the image in the first picture layer of the slot, or the fallback
        /// text when there is no image.</summary>
        static void Show(NuiControlView c, Texture2D tex, Rect uv, string fallback)
        {
            // Only the first RawImage under the slot shows the texture; every other picture layer
            // is disabled, and so is the first when there is no texture.
            bool first = true;
            foreach (var img in c.GetComponentsInChildren<RawImage>(true))
            {
                img.enabled = tex && first;
                if (tex && first)
                {
                    img.texture = tex;
                    img.uvRect = uv;
                    img.color = Color.white;
                }
                first = false;
            }
            // The fallback text shows only without an image.
            Caption(c.transform, "caption", tex ? "" : fallback, "Trebuchet MS 13 700", Color.white, TextAnchor.MiddleCenter);
        }

        internal static void Plate(DriftCity.UI.NuiView v, string id, string text, VehicleInfo car = null)
        {
            var c = v ? v.Control(id) : null;
            if (!c) return;
            // Plate size by slot width: a 120-wide slot uses PlateM.
            float w = ((RectTransform)c.transform).rect.width;
            var tex = CarImage(w >= 150f ? PlateXL : w >= 80f ? PlateM : PlateSS, car, out var uv);
            Show(c, tex, uv, text);
        }

        internal static void MakerEmblem(DriftCity.UI.NuiView v, string id, string maker)
        {
            var c = v ? v.Control(id) : null;
            if (!c) return;
            var tex = CmnImage(MakerEmblems, maker, out var uv);
            Show(c, tex, uv, maker ?? "");
        }

        internal static void Emblem(DriftCity.UI.NuiView v, string id, CarGrade g)
        {
            var c = v ? v.Control(id) : null;
            if (!c) return;
            // Lookup key is grade type followed by level; a null grade gives no key and no image.
            string key = g != null ? $"{g.GradeType}{g.GradeLvl}" : null;
            float w = ((RectTransform)c.transform).rect.width;
            // Sheet by width as with plates, with the M sheet as a second try.
            var tex = CmnImage(w >= 50f ? GradeL : w >= 32f ? GradeM : GradeS, key, out var uv) ?? CmnImage(GradeM, key, out uv);
            Show(c, tex, uv, key ?? "");
        }

        internal static void Dim(Component c, bool dim, float alpha = 0.4f)
        {
            if (!c) return;
            // A CanvasGroup is added on first use; dimmed controls take no clicks.
            if (!c.TryGetComponent<CanvasGroup>(out var cg)) cg = c.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = dim ? alpha : 1f;
            cg.blocksRaycasts = !dim;
            cg.interactable = !dim;
        }

        internal static void Pressed(DriftCity.UI.NuiControlView c, bool on)
        {
            if (c) c.Selected = on;
        }

        static void Mark(DriftCity.UI.NuiControlView c, bool on)
        {
            if (!c) return;
            c.SetChecked(on);
            // e2 is treated as the check-mark layer and shown only when checked.
            var check = c.transform.Find("e2");
            if (check) check.gameObject.SetActive(on);
        }

        static void Radio(DriftCity.UI.NuiView v, string onId, string offId, bool value, Action<bool> changed)
        {
            // Both buttons are marked from value; with no handler both are dimmed and nothing is
            // bound.
            var on = v.Control(onId);
            var off = v.Control(offId);
            Mark(on, value);
            Mark(off, !value);
            Dim(on, changed == null);
            Dim(off, changed == null);
            if (changed == null) return;
            // Marks flip before the callback so the pair shows the choice at once.
            Ui.On(onId, _ =>
            {
                Mark(on, true);
                Mark(off, false);
                changed(true);
            });
            Ui.On(offId, _ =>
            {
                Mark(on, false);
                Mark(off, true);
                changed(false);
            });
        }

        static void Combo(DriftCity.UI.NuiView v, string id, string text, bool enabled)
        {
            var c = v.Control(id);
            if (!c) return;
            // The value caption goes under the label layer e1 when there is one.
            var label = c.transform.Find("e1") as RectTransform;
            Caption(label ? label : c.transform, "value", text, c.Data.I("FN1"),
                NuiControlView.ParseColor(c.Data.I("FC1_1"), Color.white), TextAnchor.MiddleLeft);
            // The control's own image stops taking pointer hits, the label gets a near-invisible
            // image and the button layer e2 is made a hit target, so clicks land on those two
            // parts.
            if (c.TryGetComponent<Image>(out var img)) img.raycastTarget = false;
            if (label && !label.GetComponent<Graphic>())
                label.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            var button = c.transform.Find("e2");
            if (button && button.TryGetComponent<RawImage>(out var raw)) raw.raycastTarget = true;
            Dim(c, !enabled);
        }

        static NuiSlider Slider(DriftCity.UI.NuiView v, string id, float value, Action<float> changed)
        {
            var c = v.Control(id);
            var track = c ? c.transform.Find("e1") as RectTransform : null;
            var thumb = c ? c.transform.Find("e2") as RectTransform : null;
            if (!track || !thumb) return null;
            // An existing slider under the control is reused, so refilling a view does not stack
            // sliders.
            var slider = c.GetComponentInChildren<NuiSlider>(true);
            if (!slider)
            {
                var hit = NuiView.NewRect("hit", c.transform);
                // Hit area reaches 8 units past each end of the track and is 24 tall, placed from
                // the track's position.
                hit.anchoredPosition = track.anchoredPosition + new Vector2(-8f, 10f);
                hit.sizeDelta = new Vector2(track.sizeDelta.x + 16f, 24f);
                hit.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
                slider = hit.gameObject.AddComponent<NuiSlider>();
                slider.Track = track;
                slider.Thumb = thumb;
            }
            // The handler is replaced on every fill; setting Value moves the thumb without calling
            // it.
            slider.Changed = changed;
            slider.Value = value;
            // No handler: dimmed and non-interactive.
            Dim(c, changed == null);
            return slider;
        }

        internal static SlotButton Clickable(RectTransform rt, Action click, Action hover = null)
        {
            if (!rt) return null;
            // An existing graphic is made a hit target; otherwise a near-invisible image is added
            // to catch pointer hits.
            if (rt.TryGetComponent<Graphic>(out var g)) g.raycastTarget = true;
            else rt.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            // The button component is reused, its handlers overwritten.
            if (!rt.TryGetComponent<SlotButton>(out var b)) b = rt.gameObject.AddComponent<SlotButton>();
            b.Click = click;
            b.Hover = hover;
            return b;
        }

        /// <summary>A new box beside a control, offset from its top-left corner.</summary>
        internal static RectTransform Cell(DriftCity.UI.NuiControlView anchor, string name, Vector2 offset, Vector2 size)
        {
            // A cell of the same name beside the anchor is removed first, so repeated calls
            // replace it; offset y grows downward.
            var at = (RectTransform)anchor.transform;
            Remove(at.parent, name);
            var cell = NuiView.NewRect(name, at.parent);
            cell.anchoredPosition = at.anchoredPosition + new Vector2(offset.x, -offset.y);
            cell.sizeDelta = size;
            return cell;
        }

        /// <summary>Lays the image of one state of a control's layer over it.</summary>
        internal static void StateOverlay(DriftCity.UI.NuiControlView c, int k, int state, bool on)
        {
            if (!c) return;
            // Any earlier overlay is removed first, so on = false just clears it; no layer or no
            // texture also leaves none.
            Remove(c.transform, "state");
            var layer = c.transform.Find("e" + k) as RectTransform;
            // Image key I{k}_{state}, such as I1_2 for layer 1 in state 2, with its UV under
            // UV{k}_{state}.
            var tex = UiAssets.Texture(c.Data.I($"I{k}_{state}"));
            if (!on || !layer || !tex) return;
            var rt = NuiView.NewRect("state", c.transform);
            rt.anchoredPosition = layer.anchoredPosition;
            rt.sizeDelta = layer.sizeDelta;
            var img = rt.gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.uvRect = UvRect(c.Data.I($"UV{k}_{state}"));
            img.raycastTarget = false;
        }

        /// <summary>Hides the placeholder backgrounds of a dialog's controls.</summary>
        internal static void HideDefaultBacks(DriftCity.UI.NuiView v)
        {
            if (!v) return;
            foreach (var c in v.GetComponentsInChildren<NuiControlView>(true))
            {
                // Only type-1 controls whose first image name ends in _default.dds; the picture of
                // their layer e1 is disabled.
                if (c.Data.Type != 1) continue;
                if (!(c.Data.I("I1_1") ?? "").EndsWith("_default.dds", StringComparison.OrdinalIgnoreCase)) continue;
                var back = c.transform.Find("e1");
                if (back && back.TryGetComponent<RawImage>(out var img)) img.enabled = false;
            }
        }

        internal static void Gauge(DriftCity.UI.NuiControlView c, float fraction)
        {
            var bar = c ? c.transform.Find("e1") as RectTransform : null;
            // Full bar size comes from SZ1; the width scales by the fraction clamped to 0..1, so
            // 0.25 of 200 gives 50.
            if (!bar || !NuiControl.TryVec2(c.Data.I("SZ1"), out var w, out var h)) return;
            bar.sizeDelta = new Vector2(w * Mathf.Clamp01(fraction), h);
        }

        static Rect UvRect(string uv)
        {
            // Needs eight numbers, four x,y corners; otherwise the flipped full default. The x
            // span comes from the first two corners, the y span from the first and third.
            var f = NuiControl.Floats(uv);
            if (f == null || f.Length < 8) return new Rect(0f, 1f, 1f, -1f);
            float x0 = Mathf.Min(f[0], f[2]);
            float x1 = Mathf.Max(f[0], f[2]);
            float y0 = Mathf.Min(f[1], f[5]);
            float y1 = Mathf.Max(f[1], f[5]);
            // Starts at the larger y with negative height, the same vertical flip as the default.
            // Corners (0,0), (0.5,0), (0.5,0.25), (0,0.25) give Rect(0, 0.25, 0.5, -0.25).
            return new Rect(x0, y1, x1 - x0, y0 - y1);
        }

        internal static Texture2D ItemIcon(string item, out Rect uv)
        {
            uv = new Rect(0f, 1f, 1f, -1f);
            if (string.IsNullOrEmpty(item)) return null;
            if (iconCuts == null)
            {
                iconCuts = new Dictionary<string, NuiControl>(StringComparer.OrdinalIgnoreCase);
                // Two layout dialogs feed the cache; on a shared name the first dialog's control
                // is kept.
                foreach (int dialog in new[] { 380000, 2760000 })
                {
                    var d = UiAssets.Layout?.Get(dialog);
                    if (d == null) continue;
                    foreach (var c in d.Controls)
                    {
                        var name = c.Name?.Trim();
                        if (!string.IsNullOrEmpty(name) && c.I("I1_1") != null && !iconCuts.ContainsKey(name)) iconCuts[name] = c;
                    }
                }
            }
            // A missing item returns null with the default UV.
            if (!iconCuts.TryGetValue(item.Trim(), out var cut)) return null;
            uv = UvRect(cut.I("UV1_1"));
            return UiAssets.Texture(cut.I("I1_1"));
        }

        internal static Texture2D NotAvailableIcon(out Rect uv)
        {
            uv = new Rect(0f, 1f, 1f, -1f);
            // Found by id name in the first icon dialog; null when that dialog or control is
            // missing.
            var cut = UiAssets.Layout?.Get(380000)?.Controls.Find(x => x.IdName == "ID_PARTSLIST_NOTAVAILABLE");
            if (cut == null) return null;
            uv = UvRect(cut.I("UV1_1"));
            return UiAssets.Texture(cut.I("I1_1"));
        }

        /// <summary>An item box: its icon, a colour swatch, or a named plate when the icon
        /// is missing, with the count in its corner.</summary>
        internal static RectTransform ItemTile(Transform parent, Vector2 pos, Vector2 size, string item, string name,
            Color? swatch = null, int count = 0, float alpha = 1f)
        {
            // A previous tile of this parent is removed, so the parent holds one tile.
            Remove(parent, "item");
            var tile = NuiView.NewRect("item", parent);
            tile.anchoredPosition = new Vector2(pos.x, -pos.y);
            tile.sizeDelta = size;
            var uv = default(Rect);
            // A swatch skips the icon lookup; a missing icon falls back to the not-available icon
            // with the item's name over it.
            var icon = swatch.HasValue ? null : ItemIcon(item, out uv);
            bool notAvailable = false;
            if (!icon && !swatch.HasValue)
            {
                icon = NotAvailableIcon(out uv);
                notAvailable = icon;
            }
            if (icon)
            {
                var img = tile.gameObject.AddComponent<RawImage>();
                img.texture = icon;
                img.uvRect = uv;
                img.color = new Color(1f, 1f, 1f, alpha);
                if (notAvailable)
                    Caption(tile, "name", name, "Calibri 10 700", new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleCenter, true);
            }
            else
            {
                // No icon: a coloured box, the swatch or a default slate colour, with the name
                // only when no swatch was given. Alpha multiplies every colour.
                var c = swatch ?? new Color(0.16f, 0.2f, 0.27f, 0.92f);
                tile.gameObject.AddComponent<Image>().color = new Color(c.r, c.g, c.b, c.a * alpha);
                tile.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.7f);
                if (!swatch.HasValue)
                    Caption(tile, "name", name, "Calibri 10 700", new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleCenter, true);
            }
            // Counts of 0 and 1 show nothing.
            if (count > 1)
            {
                var t = Caption(tile, "count", $"x{count}", "Calibri 12 700", Color.white, TextAnchor.LowerRight);
                // The count text is nudged 6 below and 4 right of the tile corner.
                t.rectTransform.offsetMin = new Vector2(0f, -6f);
                t.rectTransform.offsetMax = new Vector2(4f, 0f);
            }
            return tile;
        }

        /// <summary>A car's stats split into the car's own, the parts' bonus and the
        /// player's fitted points (its aero set's among them).</summary>
        internal static (int[] car, int[] parts, int[] user) Breakdown(OwnedCar owned)
        {
            // The car column uses the grade's stats when the car's grade exists, else the base car
            // entry.
            var info = GameTables.Car(owned.VehicleIndex);
            var grade = ShopData.Grade(info, owned.Grade);
            var bonus = PartsCatalog.Bonus(info, owned);
            // Fitted points only for a car in the player's list; anything else counts zeros.
            int[] user = P.Cars.Contains(owned) ? PerfRules.Fitted(P, owned) : new int[4];
            // The aero set's points are the player's tuning too: they join the player's column,
            // as ShopData.Stats counts them into the car's totals.
            var aero = AeroSet.Bonus(owned);
            // Columns follow StatKeys: speed, acceleration, collision, boost; the aero set adds
            // aeroS, camber, aeroP and ab to the user column in that order.
            return (new[]
                {
                    grade != null ? grade.Speed : info.Speed, grade != null ? grade.Accel : info.Accel,
                    grade != null ? grade.Crash : info.Crash, grade != null ? grade.Boost : info.Boost
                },
                new[] { bonus.Item1, bonus.Item2, bonus.Item3, bonus.Item4 },
                new[] { user[0] + aero.aeroS, user[1] + aero.camber, user[2] + aero.aeroP, user[3] + aero.ab });
        }

        internal static (int, int, int, int) FillStats(DriftCity.UI.NuiView v, string prefix, OwnedCar owned, string parts = "PARTS")
        {
            var (car, bonus, user) = Breakdown(owned);
            int sumCar = 0, sumParts = 0, sumUser = 0;
            for (int i = 0; i < 4; i++)
            {
                // Each stat row gets total, car, parts and user texts; a car value of 100 with
                // parts 10 and user 5 shows 115.
                v.SetText(prefix + StatKeys[i] + "_TOTAL", (car[i] + bonus[i] + user[i]).ToString());
                v.SetText(prefix + StatKeys[i] + "_CAR", car[i].ToString());
                // The parts column's id suffix comes from the parts argument, PARTS by default.
                v.SetText(prefix + StatKeys[i] + "_" + parts, bonus[i].ToString());
                v.SetText(prefix + StatKeys[i] + "_USER", user[i].ToString());
                sumCar += car[i];
                sumParts += bonus[i];
                sumUser += user[i];
            }
            v.SetText(prefix + "POINT_TOTAL", (sumCar + sumParts + sumUser).ToString());
            v.SetText(prefix + "POINT_CAR", sumCar.ToString());
            v.SetText(prefix + "POINT_" + parts, sumParts.ToString());
            v.SetText(prefix + "POINT_USER", sumUser.ToString());
            // Returns the grand total, then the car, parts and user sums.
            return (sumCar + sumParts + sumUser, sumCar, sumParts, sumUser);
        }

        internal static string CarName(OwnedCar owned)
        {
            var info = GameTables.Car(owned.VehicleIndex);
            // The grade's display name when present, else the car's.
            return ShopData.Grade(info, owned.Grade)?.UiName ?? info.UiName;
        }

        /// <summary>ESC handling of a screen, and its cleanup when it is destroyed.</summary>
        sealed class ScreenGuard : MonoBehaviour
        {
            /// <summary>
            /// Set by OpenScreen and OnClose; Close clears both before closing the views.
            /// </summary>
            public Action Cleanup;
            public Func<bool> Back;

            void OnDestroy()
            {
                // Cleared before invoking, so a cleanup runs once even if destruction repeats the
                // call.
                var cleanup = Cleanup;
                Cleanup = null;
                cleanup?.Invoke();
            }

            void Update()
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                // Esc is left alone while a popup is open, chat is being typed, a list window is
                // open or one closed this frame.
                if (kb == null || !kb.escapeKey.wasPressedThisFrame || UiPopup.IsOpen || ChatBox.Typing
                    || ListWindow.IsOpen || ListWindow.ClosedFrame == Time.frameCount) return;
                // Marks the frame so other Esc handlers that check ClosedFrame ignore this press.
                ListWindow.ClosedFrame = Time.frameCount;
                UiSounds.Cancel();
                // No handler, or one returning false, closes the whole screen.
                if (Back == null || !Back()) OriginalMenus.Close();
            }
        }

        /// <summary>A slider built from a control's track and thumb layers.</summary>
        sealed class NuiSlider : MonoBehaviour,
            UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IDragHandler
        {
            public RectTransform Track;
            public RectTransform Thumb;
            public Action<float> Changed;
            /// <summary>
            /// Fraction 0..1 along the track.
            /// </summary>
            float current;

            public float Value
            {
                get => current;
                set
                {
                    // Clamped, then the thumb's centre is placed that fraction along the track's
                    // width, keeping its y; the setter does not call Changed.
                    current = Mathf.Clamp01(value);
                    if (Track && Thumb)
                        Thumb.anchoredPosition = new Vector2(Track.anchoredPosition.x + current * Track.sizeDelta.x - Thumb.sizeDelta.x * 0.5f,
                            Thumb.anchoredPosition.y);
                }
            }

            public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { Drag(e); }
            public void OnDrag(UnityEngine.EventSystems.PointerEventData e) { Drag(e); }

            void Drag(UnityEngine.EventSystems.PointerEventData e)
            {
                // Dragging does nothing on a display-only slider.
                if (Changed == null || !Track) return;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Track, e.position, e.pressEventCamera, out var p)) return;
                // Pointer x in track space over track width: 50 of 200 gives 0.25; values outside
                // 0..1 clamp in the setter. Changed runs on every drag event.
                Value = p.x / Mathf.Max(1f, Track.sizeDelta.x);
                Changed(current);
            }
        }

        internal sealed class SlotButton : MonoBehaviour,
            UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IPointerEnterHandler
        {
            public Action Click;
            public Action Hover;

            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
            {
                // A click sound plays only when a click handler is set.
                if (Click == null) return;
                UiSounds.Click();
                Click();
            }

            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { Hover?.Invoke(); }
        }

        /// <summary>The four stat columns: speed, acceleration, collision and boost.</summary>
        static readonly string[] StatKeys = { "SPD", "ACC", "COL", "BST" };

        // --- garage ------------------------------------------------------------------

        /// <summary>The scene boxes of the garage model, far below the playfield.</summary>
        static readonly Vector3 GarageBase = new Vector3(0f, -4000f, 0f);
        const int GarageLayer = 30;          // a layer the playfield camera does not draw
        /// <summary>
        /// Matches the eight port slots and DefaultPorts; floor f holds cars f * 8 to f * 8 + 7.
        /// </summary>
        const int CarsPerFloor = 8;
        /// <summary>
        /// Capacity shown in the car list.
        /// </summary>
        const int GarageCapacity = 40;
        /// <summary>
        /// One button per floor; RefreshGarage dims floors with no cars.
        /// </summary>
        static readonly string[] FloorIds = { "1ST", "2ND", "3RD", "4TH", "5TH", "6TH", "7TH", "8TH" };
        const int FrontPort = 2;             // the port the selected car is turned to on the turntable

        /// <summary>Where a car stands at each port when the garage model has no port nodes.</summary>
        static readonly Vector3[] DefaultPorts =
        {
            new Vector3(0.2f, 0f, -6.2f), new Vector3(4.3f, 0f, -4.4f),
            new Vector3(6.1f, 0f, 0f), new Vector3(4.3f, 0f, 4.3f),
            new Vector3(-0.1f, 0f, 6.0f), new Vector3(-4.4f, 0f, 4.3f),
            new Vector3(-6.2f, 0f, -0.2f), new Vector3(-4.3f, 0f, -4.6f)
        };

        /// <summary>The close-up view of the selected car.</summary>
        static readonly Vector3 CloseEye = new Vector3(5f, 2f, -0.9f), CloseLook = Vector3.zero;
        /// <summary>The turntable overview, about 30 degrees above the horizon.</summary>
        static readonly Vector3 FloorEye = new Vector3(12f, 5f, 0f), FloorLook = new Vector3(3f, 0f, 0f);
        /// <summary>
        /// Detail shows the close-up and stat slots, Tuning the tuning panel and slots, Floor the
        /// turntable overview.
        /// </summary>
        enum GarageMode { Detail, Tuning, Floor }
        static GarageMode garageMode;
        /// <summary>
        /// Index into P.Cars of the car shown; clamped on every refresh.
        /// </summary>
        static int garageSel;
        /// <summary>
        /// Views of the garage screen; gTop is the root from OpenScreen, the others join it through
        /// Open.
        /// </summary>
        static DriftCity.UI.NuiView gTop, gFloors, gSelect, gDriving, gTunePanel, gList, gSlots, gTuneSlots, gCamera;

        sealed class GarageRig : MonoBehaviour
        {
            public Camera Cam;
            public RenderTexture Rt;
            public RawImage Layer;
            public GameObject Scene;
            /// <summary>
            /// Model nodes turned with the ring, each kept with its starting local rotation so the
            /// turn is applied on top of it.
            /// </summary>
            public readonly List<(Transform t, Quaternion start)> Turntable = new List<(Transform, Quaternion)>();
            /// <summary>
            /// Car positions per port in model space, flat on y 0.
            /// </summary>
            public readonly Vector3[] Ports = new Vector3[8];
            public Transform Ring;
            /// <summary>
            /// Car built for the close-up, with the slot and car it was built from, for change
            /// detection.
            /// </summary>
            public GameObject CenterCar;
            public OwnedCar CenterOwned;
            public int CenterSlot = -1;
            /// <summary>
            /// Floor the ring cars were built for, -1 before any.
            /// </summary>
            public int RingFloor = -1;
            /// <summary>
            /// Targets set from outside; LateUpdate eases the private copies toward them.
            /// </summary>
            public Vector3 Eye = CloseEye, Look = CloseLook;
            public float Orbit, RingYaw;

            Vector3 eye, look;
            float orbit, ringYaw;
            bool placed;

            void LateUpdate()
            {
                // The first frame snaps to the targets instead of sliding in.
                if (!placed) { eye = Eye; look = Look; orbit = Orbit; ringYaw = RingYaw; placed = true; }
                // Frame-rate independent easing on unscaled time, so it keeps moving while the
                // game is paused; at 60 fps k is about 0.125, closing an eighth of the gap per
                // frame.
                float k = 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime);
                eye = Vector3.Lerp(eye, Eye, k);
                look = Vector3.Lerp(look, Look, k);
                orbit = Mathf.LerpAngle(orbit, Orbit, k);
                ringYaw = Mathf.LerpAngle(ringYaw, RingYaw, k);
                if (Cam)
                {
                    // The eye is rotated around the look point by the orbit angle, all offset to
                    // GarageBase.
                    Cam.transform.position = GarageBase + look + Quaternion.Euler(0f, orbit, 0f) * (eye - look);
                    Cam.transform.LookAt(GarageBase + look);
                }
                var rot = Quaternion.Euler(0f, ringYaw, 0f);
                if (Ring) Ring.rotation = rot;
                // Ring and turntable nodes turn by the same yaw.
                foreach (var (t, start) in Turntable) if (t) t.localRotation = rot * start;
            }

            void OnDestroy()
            {
                // Destroys everything the rig owns, and releases the render texture after
                // detaching it from the camera.
                if (Scene) UnityEngine.Object.Destroy(Scene);
                if (CenterCar) UnityEngine.Object.Destroy(CenterCar);
                if (Ring) UnityEngine.Object.Destroy(Ring.gameObject);
                if (Layer) UnityEngine.Object.Destroy(Layer.gameObject);
                if (Cam) Cam.targetTexture = null;
                if (Rt) { Rt.Release(); UnityEngine.Object.Destroy(Rt); }
            }
        }

        /// <summary>
        /// Rig of the open garage; null when none.
        /// </summary>
        static GarageRig rig;

        public static void Garage() => OpenGarage(false);
        public static void Tuning() => OpenGarage(true);

        /// <summary>Garage and tuning shop are the same screen in this game; the tuning
        /// entrances go straight to the tuning pages, with the garage model behind them.</summary>
        static void OpenGarage(bool tuning)
        {
            // No player or no cars: nothing opens. The selection starts at the car driven now.
            if (P == null || P.Cars.Count == 0) return;
            garageSel = Mathf.Clamp(P.CurrentCar, 0, P.Cars.Count - 1);
            garageMode = tuning ? GarageMode.Tuning : GarageMode.Detail;
            // Root dialog first, so Open adds the eight child dialogs to the same screen.
            gTop = OpenScreen(1670000, GarageBack);
            if (!gTop) return;
            gFloors = Open(1680000);
            gSelect = Open(1690000);
            gDriving = Open(1700000);
            gTunePanel = Open(1710000);
            gList = Open(1720000);
            gSlots = Open(1730000);
            gTuneSlots = Open(1740000);
            gCamera = Open(1750000);
            // Built after the dialogs because the render layer is placed at gTop's sibling index.
            BuildGarageScene();
            // The cleanup destroys this garage's rig and clears the static field only while it
            // still points at it, leaving a newer garage's rig untouched.
            var myRig = rig;
            OnClose(() =>
            {
                if (myRig) UnityEngine.Object.Destroy(myRig.gameObject);
                if (rig == myRig) rig = null;
            });

            // Rows this garage does not use.
            Hide(gSelect, "ID_GARAGE_SELCAR_RENT");
            Hide(gDriving, "ID_GARAGE_GETON_PANEL_RENT", "ID_GARAGE_GETON_PANEL_ASSIST");
            Hide(gTuneSlots, "ID_GARAGE_TUNNING_SLOT_AFTER_EXTEND_SDP1");
            foreach (var k in StatKeys)
                Hide(gTuneSlots, "ID_GARAGE_TUNNING_SLOT_AFTER_EXTEND_" + k + "0", "ID_GARAGE_TUNNING_SLOT_AFTER_EXTEND_" + k + "1");

            Ui.On("ID_GARAGETOP_EXIT", _ => Close());
            for (int i = 0; i < FloorIds.Length; i++)
            {
                int floor = i;
                // A floor with cars selects its first car; clicks on empty floors are ignored.
                // Floor 1 selects slot 8.
                Ui.On("ID_GARAGE_FLOOR_" + FloorIds[i], _ => { if (floor * CarsPerFloor < P.Cars.Count) { garageSel = floor * CarsPerFloor; RefreshGarage(); } });
            }
            Ui.On("ID_GARAGE_SELCAR_LEFT", _ => StepGarage(-1));
            Ui.On("ID_GARAGE_SELCAR_RIGHT", _ => StepGarage(1));
            Ui.On("ID_GARAGE_SELCAR_SELECT", _ => { garageMode = GarageMode.Detail; RefreshGarage(); });
            Ui.On("ID_GARAGE_CARLIST_PREV", _ => StepGarage(-1));
            Ui.On("ID_GARAGE_CARLIST_NEXT", _ => StepGarage(1));
            Ui.On("ID_GARAGE_CARLIST_VIEWENTIRE", _ => { garageMode = GarageMode.Floor; RefreshGarage(); });
            Ui.On("ID_GARAGE_CARLIST_TUNNING", _ =>
            {
                // In tuning mode the same button buys the next grade; otherwise it enters tuning
                // mode, which RefreshGarage keeps only for the car driven now.
                if (garageMode == GarageMode.Tuning) UpgradeGarageCar();
                else { garageMode = GarageMode.Tuning; RefreshGarage(); }
            });
            Ui.On("ID_GARAGE_CARLIST_GETON", _ => GetOnGarageCar());
            // Orbit in 30-degree steps; the rig eases toward it.
            Ui.On("ID_GARAGE_CAMERA_LEFT", _ => { if (rig) rig.Orbit -= 30f; });
            Ui.On("ID_GARAGE_CAMERA_RIGHT", _ => { if (rig) rig.Orbit += 30f; });
            Ui.On("ID_GARAGE_CAMERA_RESTORE", _ => { if (rig) rig.Orbit = 0f; });
            RefreshGarage();
        }

        /// <summary>Esc moves back through the garage screens the way each back button
        /// does; from the top page the garage closes.</summary>
        static bool GarageBack()
        {
            // From Tuning or Floor, Esc returns to Detail; from Detail it returns false so the
            // screen closes.
            if (garageMode == GarageMode.Detail) return false;
            garageMode = GarageMode.Detail;
            RefreshGarage();
            return true;
        }

        /// <summary>Steps through the cars, wrapping at either end.</summary>
        static void StepGarage(int delta)
        {
            int count = P.Cars.Count;
            if (count == 0) return;
            // Adding count keeps the sum non-negative: with 5 cars, 0 - 1 + 5 = 4.
            garageSel = (garageSel + delta + count) % count;
            RefreshGarage();
        }

        /// <summary>Makes the selected car the one driven and respawns it.</summary>
        static void GetOnGarageCar()
        {
            // Nothing happens for the car already driven, an out-of-range slot, or while a mission
            // blocks switching.
            if (garageSel == P.CurrentCar || garageSel >= P.Cars.Count) return;
            if (GameFlow.BlockedByMission()) return;
            P.CurrentCar = garageSel;
            // Stored and saved before the car respawns.
            P.Save();
            GameFlow.Instance?.RespawnCar();
            RefreshGarage();
        }

        /// <summary>Tunes the selected car one grade up after the player confirms the price.</summary>
        static void UpgradeGarageCar()
        {
            // Slot, target grade and price are captured now and used by the popup's reply.
            int slot = garageSel;
            var owned = P.Cars[slot];
            var info = GameTables.Car(owned.VehicleIndex);
            var grades = ShopData.Grades(info);
            int at = owned.Grade + 1;
            // A next grade index past the list means fully tuned.
            if (at >= grades.Count) { UiPopup.Message($"The {info.UiName} is fully tuned.", null); return; }
            var g = grades[at];
            // The price is the current grade's UpgradeMito, at least 500; RefreshTuning shows the
            // same figure.
            int cost = Mathf.Max(grades[at - 1].UpgradeMito, 500);
            if (P.Level < g.ReqLevel) { UiPopup.Message($"You need level {g.ReqLevel}.", null); return; }
            // Level is checked before money; with a price of 1200 and 900 Mito the message asks
            // for 300 more.
            if (P.Mito < cost) { UiPopup.Message($"You need {cost - P.Mito:N0} more Mito.", null); return; }
            UiPopup.Show($"Tune the {grades[at - 1].UiName ?? info.UiName} up to {g.UiName} for {cost:N0} Mito?", id =>
            {
                // Any answer other than yes does nothing.
                if (id != "ID_POPUP_YES") return;
                // On success the quest counter, car stats and the screen are updated; a failed
                // result changes nothing here.
                Progress.Upgrade(slot, at, cost, g.ReqLevel, r =>
                {
                    if (!r.Ok) return;
                    QuestTracker.Notify(QuestEvent.CarUpgraded, 1);
                    GameFlow.Instance?.ApplyCarStats();
                    RefreshGarage();
                });
            }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
        }

        /// <summary>
        /// Shows or hides a whole child dialog; null views are ignored.
        /// </summary>
        static void ShowView(DriftCity.UI.NuiView v, bool on) { if (v) v.gameObject.SetActive(on); }

        static void RefreshGarage()
        {
            // Does nothing once the garage is closed or the player has no cars.
            if (!gTop || P == null || P.Cars.Count == 0) return;
            int count = P.Cars.Count;
            garageSel = Mathf.Clamp(garageSel, 0, count - 1);
            // only the car driven now can be tuned
            if (garageMode == GarageMode.Tuning && garageSel != P.CurrentCar) garageMode = GarageMode.Detail;
            var owned = P.Cars[garageSel];
            var info = GameTables.Car(owned.VehicleIndex);
            var grades = ShopData.Grades(info);
            var grade = ShopData.Grade(info, owned.Grade);
            bool current = garageSel == P.CurrentCar;
            bool floor = garageMode == GarageMode.Floor, tuning = garageMode == GarageMode.Tuning;

            // Floor mode shows floors and car selection and hides the list; Detail shows the stat
            // slots; Tuning shows the tuning panel and slots.
            ShowView(gFloors, floor); ShowView(gSelect, floor);
            ShowView(gTunePanel, tuning);
            ShowView(gList, !floor);
            ShowView(gSlots, garageMode == GarageMode.Detail);
            ShowView(gTuneSlots, tuning);

            // Floor of the selected car: slot 10 is on floor 1.
            int thisFloor = garageSel / CarsPerFloor;
            for (int i = 0; i < FloorIds.Length; i++)
            {
                var slot = gFloors.Control("ID_GARAGE_FLOOR_" + FloorIds[i]);
                // A floor starting at or past the car count is dimmed; with 10 cars floors 0 and 1
                // stay active.
                Dim(slot, i * CarsPerFloor >= count, 0.35f);
                Pressed(slot, i == thisFloor);
            }

            // The get-on marker shows only for the car driven now.
            gSelect.SetVisible("ID_GARAGE_SELCAR_GETON", current);
            Plate(gSelect, "ID_GARAGE_SELCAR_IMGPOS", CarName(owned), GameTables.Car(owned.VehicleIndex));
            Emblem(gSelect, "ID_GARAGE_SELCAR_GRADEPOS", grade);
            gSelect.SetEnabled("ID_GARAGE_SELCAR_LEFT", count > 1);
            gSelect.SetEnabled("ID_GARAGE_SELCAR_RIGHT", count > 1);

            // the panel shows the car driven now either way
            var driven = P.Car;
            var drivenInfo = GameTables.Car(driven.VehicleIndex);
            Plate(gDriving, "ID_GARAGE_GETON_PANEL_IMG", CarName(driven), GameTables.Car(driven.VehicleIndex));
            Emblem(gDriving, "ID_GARAGE_GETON_PANEL_GRADE", ShopData.Grade(drivenInfo, driven.Grade));

            Plate(gList, "ID_GARAGE_CARLIST_IMG", CarName(owned), GameTables.Car(owned.VehicleIndex));
            Emblem(gList, "ID_GARAGE_CARLIST_CARGRADE", grade);
            gList.SetText("ID_GARAGE_CARLIST_OWNED", count.ToString());
            gList.SetText("ID_GARAGE_CARLIST_TOTAL", GarageCapacity.ToString());
            // one of the two buttons per state, never both
            gList.SetVisible("ID_GARAGE_CARLIST_GETON", !current);
            // Tuning is offered only for the current car and enabled only while a next grade
            // exists.
            gList.SetVisible("ID_GARAGE_CARLIST_TUNNING", current);
            gList.SetEnabled("ID_GARAGE_CARLIST_TUNNING", owned.Grade + 1 < grades.Count);
            gList.SetEnabled("ID_GARAGE_CARLIST_PREV", count > 1);
            gList.SetEnabled("ID_GARAGE_CARLIST_NEXT", count > 1);

            // Stats, profile and perfect-slot icons describe the selected car.
            FillStats(gSlots, "ID_GARAGE_GETON_SLOT_", owned);
            gSlots.SetText("ID_GARAGE_GETON_SLOT_ID", P.Name);
            gSlots.SetText("ID_GARAGE_GETON_SLOT_LEVEL", $"Lv {P.Level}");
            gSlots.SetText("ID_GARAGE_GETON_SLOT_EXP", $"{P.Exp:N0}");
            gSlots.SetText("ID_GARAGE_GETON_SLOT_MITO", $"{P.Mito:N0}");
            PerfSlotIcons(gSlots, "ID_GARAGE_GETON_SLOT_", owned);

            // Tuning pages are filled only in tuning mode; the 3D scene follows every refresh.
            if (tuning) RefreshTuning(owned, info, grades);
            UpdateGarageScene();
        }

        /// <summary>Perfect-slot emblems: the normal layer shows whether the slot is
        /// filled, the highlighted one stays off.</summary>
        static void PerfSlotIcons(DriftCity.UI.NuiView v, string prefix, OwnedCar owned)
        {
            for (int i = 0; i < 4; i++)
            {
                // A slot counts as filled when it exists and holds 0 or more.
                bool on = owned.PerfSlots != null && i < owned.PerfSlots.Length && owned.PerfSlots[i] >= 0;
                // The normal filled layer reflects the slot, the highlighted one is hidden, and
                // the closed variants are fixed: 0 hidden, 1 shown.
                v.SetVisible(prefix + "EXIST_" + StatKeys[i] + "0", on);
                v.SetVisible(prefix + "EXIST_" + StatKeys[i] + "1", false);
                v.SetVisible(prefix + "CLOSE_" + StatKeys[i] + "0", false);
                v.SetVisible(prefix + "CLOSE_" + StatKeys[i] + "1", true);
            }
        }

        /// <summary>The tuning pages: the car now and after the next grade, the stats
        /// before and after, and the price.</summary>
        static void RefreshTuning(OwnedCar owned, VehicleInfo info, List<CarGrade> grades)
        {
            var currentGrade = ShopData.Grade(info, owned.Grade);
            // Next grade, or null when fully tuned; the price follows UpgradeGarageCar and is 0
            // when there is nothing to buy.
            var next = owned.Grade + 1 < grades.Count ? grades[owned.Grade + 1] : null;
            int cost = next != null ? Mathf.Max(grades[owned.Grade].UpgradeMito, 500) : 0;
            Plate(gTunePanel, "ID_GARAGE_TUNNING_PANEL_NORMAL_CARIMG", CarName(owned), GameTables.Car(owned.VehicleIndex));
            Emblem(gTunePanel, "ID_GARAGE_TUNNING_PANEL_NORMAL_CARGRADE", currentGrade);
            // The after plate shows the next grade's name, or Fully tuned.
            Plate(gTunePanel, "ID_GARAGE_TUNNING_PANEL_TUNNING_CARIMG", next?.UiName ?? "Fully tuned",
                GameTables.Car(owned.VehicleIndex));
            Emblem(gTunePanel, "ID_GARAGE_TUNNING_PANEL_TUNNING_CARGRADE", next);

            // Before is the car's full stat line; after adds only the grade difference, so parts
            // and tuning carry over. Speed 120 with grade speeds 100 then 110 shows 120, then 130.
            var cur = ShopData.Stats(info, owned);
            int[] before = { cur.Item1, cur.Item2, cur.Item3, cur.Item4 };
            int[] delta = next != null && currentGrade != null
                ? new[] { next.Speed - currentGrade.Speed, next.Accel - currentGrade.Accel, next.Crash - currentGrade.Crash, next.Boost - currentGrade.Boost }
                : new[] { 0, 0, 0, 0 };
            int sum0 = 0, sum1 = 0;
            for (int i = 0; i < 4; i++)
            {
                gTuneSlots.SetText("ID_GARAGE_TUNNING_SLOT_BEFORE_" + StatKeys[i], before[i].ToString());
                // Without a next grade the after column and its total show a dash.
                gTuneSlots.SetText("ID_GARAGE_TUNNING_SLOT_AFTER_" + StatKeys[i], next != null ? (before[i] + delta[i]).ToString() : "-");
                sum0 += before[i];
                sum1 += before[i] + delta[i];
            }
            gTuneSlots.SetText("ID_GARAGE_TUNNING_SLOT_BEFORE_TOTAL", sum0.ToString());
            gTuneSlots.SetText("ID_GARAGE_TUNNING_SLOT_AFTER_TOTAL", next != null ? sum1.ToString() : "-");
            gTuneSlots.SetText("ID_GARAGE_TUNNING_SLOT_OWNMITO", $"{P.Mito:N0}");
            gTuneSlots.SetText("ID_GARAGE_TUNNING_SLOT_TUNNINGMITO", next != null ? $"{cost:N0}" : "-");
            PerfSlotIcons(gTuneSlots, "ID_GARAGE_TUNNING_SLOT_BEFORE_", owned);
            PerfSlotIcons(gTuneSlots, "ID_GARAGE_TUNNING_SLOT_AFTER_", owned);
        }

        // --- garage scene --------------------------------------------------------------

        /// <summary>Renders the garage model into a texture shown behind the screen;
        /// both views come out of one camera.</summary>
        static void BuildGarageScene()
        {
            var camObj = new GameObject("Garage Camera");
            var cam = camObj.AddComponent<Camera>();
            rig = camObj.AddComponent<GarageRig>();
            rig.Cam = cam;
            // The texture is 768 high with width from the screen aspect, kept in 512..2048:
            // 1920x1080 gives 1365.
            int width = Mathf.Clamp(Mathf.RoundToInt(768f * Screen.width / Mathf.Max(1, Screen.height)), 512, 2048);
            // Packed float colour when supported, else 16-bit.
            rig.Rt = new RenderTexture(width, 768, 24,
                SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                    ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.RGB565);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            cam.targetTexture = rig.Rt;
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.8f;
            cam.farClipPlane = 128f;
            // The camera draws only the garage layer.
            cam.cullingMask = 1 << GarageLayer;
            camObj.AddComponent<GarageLighting>();

            // The garage model is optional; without it the cars stand at the default ports on a
            // black background.
            if (DriftCityData.Files.Exists(@"garage\garage.nif"))
            {
                rig.Scene = new NifSceneBuilder { LogErrors = false }.Load(@"garage\garage.nif", null);
                rig.Scene.transform.position = GarageBase;
                SetLayer(rig.Scene, GarageLayer);
            }
            for (int i = 0; i < CarsPerFloor; i++)
            {
                // Port nodes port1..port8 give car positions in the model's space, flattened to y
                // 0; missing nodes use DefaultPorts.
                var n = rig.Scene ? FindNode(rig.Scene, "port" + (i + 1)) : null;
                var p = n ? rig.Scene.transform.InverseTransformPoint(n.position) : DefaultPorts[i];
                rig.Ports[i] = new Vector3(p.x, 0f, p.z);
            }

            // The turntable nodes of the garage model, with their starting rotations.
            if (rig.Scene)
                foreach (var name in new[] { "floor", "number" })
                {
                    var n = FindNode(rig.Scene, name);
                    // Start rotations are stored so the rig turns these nodes relative to how the
                    // model placed them.
                    if (n) rig.Turntable.Add((n, n.localRotation));
                }
            // Cars of a floor are parented to this ring, which the rig turns.
            rig.Ring = new GameObject("Garage Turntable").transform;
            rig.Ring.position = GarageBase;

            // The texture is shown on a UiManager layer at the root dialog's sibling index and
            // takes pointer hits.
            rig.Layer = Ui.Layer("Garage View", gTop.transform.GetSiblingIndex());
            rig.Layer.texture = rig.Rt;
            rig.Layer.raycastTarget = true;
        }

        static void UpdateGarageScene()
        {
            if (!rig) return;
            if (garageMode == GarageMode.Floor)
            {
                int floor = garageSel / CarsPerFloor;
                // Ring cars are rebuilt only when the floor changes.
                if (rig.RingFloor != floor) BuildTurntable(floor);
                rig.Ring.gameObject.SetActive(true);
                if (rig.CenterCar) rig.CenterCar.SetActive(false);
                // Ring yaw brings the selected car's port to the front port's direction. With the
                // default ports, port 0 (0.2, -6.2) has yaw about 178 and front port (6.1, 0) yaw
                // 90, so the ring turns to about -88.
                rig.RingYaw = Yaw(rig.Ports[FrontPort]) - Yaw(rig.Ports[garageSel % CarsPerFloor]);
                rig.Eye = FloorEye; rig.Look = FloorLook;
            }
            else
            {
                // The close-up car is rebuilt when missing or when the slot, or the car object at
                // that slot, changed.
                if (!rig.CenterCar || rig.CenterSlot != garageSel || rig.CenterOwned != P.Cars[garageSel])
                    BuildCenterCar(garageSel);
                if (rig.CenterCar) rig.CenterCar.SetActive(true);
                rig.Ring.gameObject.SetActive(false);
                rig.Eye = CloseEye; rig.Look = CloseLook;
            }
        }

        /// <summary>
        /// Angle about y in degrees, 0 along +z and 90 along +x.
        /// </summary>
        static float Yaw(Vector3 p) => Mathf.Atan2(p.x, p.z) * Mathf.Rad2Deg;

        static Transform FindNode(GameObject root, string name)
        {
            // First match in a depth-first walk, inactive nodes included.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        static void SetLayer(GameObject go, int layer)
        {
            // Every node below, inactive ones included, is moved to the layer.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        static void BuildCenterCar(int slot)
        {
            if (rig.CenterCar) UnityEngine.Object.Destroy(rig.CenterCar);
            var owned = P.Cars[slot];
            var info = GameTables.Car(owned.VehicleIndex);
            // Faces Yaw(CloseEye) + 30: CloseEye (5, 2, -0.9) has yaw about 100, so the car turns
            // to about 130.
            var dressed = CarFactory.BuildDressed(info, owned, GarageBase, Quaternion.Euler(0f, Yaw(CloseEye) + 30f, 0f), out _);
            if (dressed) SetLayer(dressed, GarageLayer);
            rig.CenterCar = dressed;
            rig.CenterSlot = slot;
            rig.CenterOwned = owned;
        }

        static void BuildTurntable(int floor)
        {
            // Old ring cars are destroyed; the loop stops at the last owned car.
            foreach (Transform c in rig.Ring) UnityEngine.Object.Destroy(c.gameObject);
            for (int i = 0; i < CarsPerFloor; i++)
            {
                int slot = floor * CarsPerFloor + i;
                if (slot >= P.Cars.Count) break;
                var owned = P.Cars[slot];
                var info = GameTables.Car(owned.VehicleIndex);
                var cp = rig.Ports[i];
                // Placed through the ring's current transform, then parented keeping the world
                // pose, so they sit on their ports however far the ring has turned.
                var dressed = CarFactory.BuildDressed(info, owned, rig.Ring.TransformPoint(cp),
                    rig.Ring.rotation * Quaternion.Euler(0f, Yaw(cp) + 30f, 0f), out _);
                if (dressed)
                {
                    dressed.transform.SetParent(rig.Ring, true);
                    SetLayer(dressed, GarageLayer);
                }
            }
            rig.RingFloor = floor;
        }

        // --- driver info -----------------------------------------------------------------

        public static void DriverInfo() => DriverInfoScreen.Own();

        // --- convenience -----------------------------------------------------------------

        public static void Inventory() => InventoryWindow.Open();
        /// <summary>Redraws the inventory window when it is open.</summary>
        internal static void RefreshInventoryIfOpen() => InventoryWindow.RefreshIfOpen();
    }
}
