using System;
using System.Text.RegularExpressions;
using DriftCity.UI;
using DriftCity.Net;

namespace DriftCity.Game.Services
{
    /// <summary>
    /// Driver name change dialog. Needs a Driver's Name Change Kit and allows one change per cooldown period.
    /// The name is checked with a separate button (ID_NICNAME_NEW_NAMECONFIRM) and a pattern before it can be accepted.
    /// </summary>
    public static class DriverRename
    {
        public const int Dialog = 3770000;
        public const string Kit = "i_changenick";
        /// <summary>Kit price in Mito (3.5 million).</summary>
        public const long KitPrice = 3_500_000;
        /// <summary>Days a bought kit stays usable.</summary>
        public const int KitDays = 7;
        /// <summary>Days between name changes.</summary>
        public const int LockDays = 60;

        /// <summary>
        /// Names are 2 to 16 ASCII letters, digits, underscores or hyphens, so the field's
        /// 16-character limit never cuts off a name that would pass.
        /// </summary>
        static readonly Regex NameRe = new Regex(@"^[A-Za-z0-9_\-]{2,16}$");
        static NuiView view;
        /// <summary>
        /// Accept is allowed only while the trimmed input still equals this name, so any edit after
        /// a passed check disables Accept again.
        /// </summary>
        static string checkedName;       // null = unchecked, otherwise the name that passed the check
        static PlayerProfile P => PlayerProfile.Current;
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a view that has been destroyed also counts as
        /// closed.
        /// </summary>
        public static bool IsOpen => view;
        public static NuiView View => view;

        /// <summary>Whether the player owns a kit.</summary>
        public static bool HasKit => P != null && P.Count(Kit) > 0;
        /// <summary>Days left until the next change, &lt;=0 means changeable.</summary>
        public static int LockedDays => P == null ? 0
            : (int)Math.Ceiling(Math.Max(0, P.NameChangedAt + LockDays * 86400000L - Now) / 86400000.0);

        /// <summary>
        /// Opens the dialog after the kit and cooldown checks.
        /// </summary>
        public static NuiView Open()
        {
            var ui = UiManager.Instance;
            if (!ui || P == null) return null;
            if (!HasKit)
            {
                // "Yes" buys a kit and reopens the dialog only if the purchase succeeded; the
                // reopen runs the kit and cooldown checks again.
                UiPopup.Show(string.Format("You need a Driver's Name Change Kit.\nBuy one for {0:N0} Mito? (usable for {1} days)",
                    KitPrice, KitDays), act => { if (act == "ID_POPUP_YES") BuyKit(ok => { if (ok) Open(); }); },
                    "ID_POPUP_YES", "ID_POPUP_NO");
                return null;
            }
            // LockedDays rounds up, so a change made 59.5 days ago still shows 1 day left.
            if (LockedDays > 0)
            {
                UiPopup.Message(string.Format("The name cannot be changed for {0} more days.", LockedDays));
                return null;
            }
            // Only one dialog is tracked at a time, so any earlier view is closed before the new
            // one is stored.
            Close();
            view = ui.Open(Dialog);
            if (!view) return null;
            // Each open starts unchecked, so a name checked in an earlier dialog cannot be
            // accepted.
            checkedName = null;
            ui.On("ID_NICNAME_NEW_NAMECONFIRM", _ => Check(Input));
            ui.On("ID_NICNAME_ACCEPT", _ => Accept());
            ui.On("ID_NICNAME_CLOSE", _ => Close());
            var edit = view.Control("ID_NICNAME_EDIT");
            if (edit && edit.Input)
            {
                edit.Input.characterLimit = 16;
                edit.Input.text = "";
                // Clearing the listeners first keeps handlers from stacking if the same input
                // control is used again on a later open.
                edit.Input.onValueChanged.RemoveAllListeners();
                edit.Input.onValueChanged.AddListener(_ => Refresh());
                edit.Input.onSubmit.RemoveAllListeners();
                edit.Input.onSubmit.AddListener(_ => Check(Input));
                edit.Input.Select();
                edit.Input.ActivateInputField();   // key focus, typing allowed right after open
            }
            Refresh();
            return view;
        }

        public static void Close()
        {
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }

        /// <summary>
        /// Trimmed the same way as in Check, so the input and checkedName can compare equal.
        /// </summary>
        static string Input => view ? view.GetInput("ID_NICNAME_EDIT").Trim() : "";

        /// <summary>Puts a name into the input field of the open dialog.</summary>
        public static void Type(string name)
        {
            var edit = view ? view.Control("ID_NICNAME_EDIT") : null;
            if (edit && edit.Input) edit.Input.text = name;
            Refresh();
        }

        static void Refresh()
        {
            if (!view) return;
            string n = Input;
            view.SetEnabled("ID_NICNAME_NEW_NAMECONFIRM", n.Length > 0);
            // This is an exact, case-sensitive match against the name that passed the check.
            view.SetEnabled("ID_NICNAME_ACCEPT", checkedName != null && checkedName == n);
        }

        /// <summary>
        /// Name check: the pattern is checked on the client, uniqueness by the server when online.
        /// done(ok).
        /// </summary>
        public static void Check(string name, Action<bool> done = null)
        {
            name = (name ?? "").Trim();
            void Finish(bool ok, string text)
            {
                // A failed check clears any earlier passed name.
                checkedName = ok ? name : null;
                Refresh();
                UiPopup.Message(text);
                done?.Invoke(ok);
            }
            if (!NameRe.IsMatch(name))
            {
                Finish(false, MissionText.Get("11296"));
                return;
            }
            // Offline: the current name counts as taken, anything else passes.
            if (!ServicesNet.Online)
            {
                // The offline comparison ignores case. With no profile, nothing counts as the same
                // name, so any valid name passes.
                bool same = string.Equals(name, P?.Name, StringComparison.OrdinalIgnoreCase);
                Finish(!same, MissionText.Get(same ? "10604" : "10605"));
                return;
            }
            ServicesNet.Request("rename.check", new System.Collections.Generic.Dictionary<string, object> { ["name"] = name },
                r => Finish(r != null && MiniJson.B(r, "ok"), ServicesNet.Text(r, "The server refused that.")));
        }

        /// <summary>Applies the checked name, uses up a kit and starts the cooldown. Needs a Check first.</summary>
        public static void Accept(Action<bool> done = null)
        {
            string name = Input;
            // Accept is public, so the check is enforced here as well as through the button state.
            if (checkedName == null || checkedName != name) { done?.Invoke(false); return; }
            // Online, the server applies the kit and cooldown rules; the local profile is not
            // changed here.
            if (ServicesNet.Online)
            {
                ServicesNet.Request("rename.apply", new System.Collections.Generic.Dictionary<string, object> { ["name"] = name },
                    r =>
                    {
                        bool ok = r != null && MiniJson.B(r, "ok");
                        if (ok)
                        {
                            Close();
                            UiPopup.Message(MissionText.Get("10955", MiniJson.S(r, "name", name)));
                            GameFlow.Instance?.RefreshHud();
                            NamePlate.Rename(GameFlow.Instance ? GameFlow.Instance.PlayerCar : null, MiniJson.S(r, "name", name));
                        }
                        else UiPopup.Message(r != null && MiniJson.S(r, "key", null) == null && MiniJson.S(r, "error", null) == null
                            ? MissionText.Get("10960") : ServicesNet.Text(r, "The server refused that."));
                        done?.Invoke(ok);
                    });
                return;
            }
            var p = P;
            // Offline, the kit and cooldown are checked again because Accept can be called without
            // going through Open.
            if (p == null || !HasKit || LockedDays > 0) { UiPopup.Message(MissionText.Get("10960")); done?.Invoke(false); return; }
            // Removes one kit from the stack.
            p.Give(Kit, -1);              // kit item consumed
            ShopLog.Rename(name);
            p.Name = name;
            // Unix milliseconds, the same unit LockedDays counts in.
            p.NameChangedAt = Now;        // starts the cooldown
            p.Save();
            Close();
            UiPopup.Message(MissionText.Get("10955", name));
            GameFlow.Instance?.RefreshHud();
            NamePlate.Rename(GameFlow.Instance ? GameFlow.Instance.PlayerCar : null, name);
            done?.Invoke(true);
        }

        /// <summary>
        /// Buys a kit: through the server when online, otherwise for Mito from the local profile.
        /// </summary>
        public static void BuyKit(Action<bool> done = null)
        {
            var p = P;
            if (p == null) { done?.Invoke(false); return; }
            if (ServicesNet.Online)
            {
                ServicesNet.Request("rename.buyKit", null, r =>
                {
                    bool ok = r != null && MiniJson.B(r, "ok");
                    if (!ok) UiPopup.Message(ServicesNet.Text(r, "The server refused that."));
                    done?.Invoke(ok);
                });
                return;
            }
            if (p.Mito < KitPrice) { UiPopup.Message("not enough Mito"); done?.Invoke(false); return; }
            p.Mito -= KitPrice;
            var it = p.Items.Find(x => x.Id == Kit);
            if (it == null)
            {
                it = new StackItem { Id = Kit };
                p.Items.Add(it);
            }
            it.Count++;
            // The period extends from the later of the current expiry and now. A kit with 3 days
            // left gets 10 days; an expired one gets 7.
            it.Until = Math.Max(it.Until, Now) + KitDays * 86400000L;   // 7-day period, stacked
            p.Save();
            GameFlow.Instance?.RefreshHud();
            done?.Invoke(true);
        }
    }
}
