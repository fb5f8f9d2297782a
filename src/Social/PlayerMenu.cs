using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DriftCity.Social
{
    /// The right-click menu over another driver: their name, then a stack of commands.
    /// Each command closes the menu and acts on the chosen driver.
    public static class PlayerMenu
    {
        /// <summary>
        /// The dialog number passed to UiManager.Open for this menu.
        /// </summary>
        public const int Dialog = 700000;

        static NuiView view;
        static string target;

        public static NuiView View => view;
        public static string Target => target;

        static UiManager hooked;

        static void Hook()
        {
            var ui = UiManager.Instance;
            // Handlers are registered once per UiManager, so a menu opened many times never stacks
            // duplicate handlers. A new UiManager gets them again.
            if (!ui || hooked == ui) return;
            hooked = ui;
            // Each command reads the driver's name, closes the menu, then opens its own window, so
            // the menu is never left behind it.
            ui.On("ID_COMMAND_USERINFO", _ => { string name = target; Close(); DriverInfoScreen.Other(name); });
            ui.On("ID_COMMAND_TRADE", _ => { string name = target; Close(); TradeWindow.Request(name); });
            ui.On("ID_COMMAND_ADDFRIEND", _ => { string name = target; Close(); Friends.Add(name); });
            ui.On("ID_COMMAND_BADBOY", _ => { string name = target; Close(); Teams.RequestJoin(name); });
            ui.On("ID_COMMAND_PARTYJOIN", _ => { string name = target; Close(); PartyWindow.Invite(name); });
            ui.On("ID_COMMAND_SENDLETTER", _ => { string name = target; Close(); Mail.Compose(name); });
            ui.On("ID_COMMAND_OWNLICENSE", _ => { string name = target; Close(); LicencePages.ShowOther(name); });
        }

        public static void Open(string name)
        {
            var ui = UiManager.Instance;
            // Blank names and the player's own name open nothing.
            if (!ui || string.IsNullOrWhiteSpace(name)
                || name == PlayerProfile.Current?.Name) return;
            Hook();
            // Only one menu exists at a time; any earlier one is closed first.
            Close();
            view = ui.Open(Dialog);
            if (!view) return;
            // The target is set only once the dialog exists, so a failed open leaves the previous
            // target.
            target = name;
            view.SetText("ID_COMMAND_USERNAME", name);
            // The name at the head of the menu tells where that driver is.
            SocialUi.Clickable(view, "ID_COMMAND_USERNAME", () => { Close(); Info(name); });
        }

        public static void Close() => SocialUi.Close(ref view);

        /// Offline, an AI driver is described from the same seed the roster uses;
        /// online the server is asked where the driver is.
        static void Info(string name)
        {
            if (!SocialNet.Online)
            {
                // AiName matches the roster spelling, so "rio" and "Rio" give the same seeded
                // details.
                string ai = SocialStore.AiName(name);
                if (ai == null) return; // a stranger - nothing to show
                var (lvl, city, ch, _, _) = SocialStore.AiInfo(ai);
                UiPopup.Message(string.Format("{0}  Lv {1}\nChannel {2} - {3}", ai, lvl, ch, SocialUi.CityName(city)));
                return;
            }
            SocialNet.Request("friend.locate",
                new System.Collections.Generic.Dictionary<string, object> { ["name"] = name },
                r =>
                {
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                    string crew = MiniJson.S(r, "crew", "");
                    var location = MiniJson.O(r, "location");
                    UiPopup.Message(string.Format("{0}  Lv {1}{2}\n{3}",
                        MiniJson.S(r, "name"), MiniJson.I(r, "level"),
                        crew.Length > 0 ? "\n" + crew + " Crew" : "",
                        (location == null ? null : MiniJson.S(location, "text")) ?? "Offline"));
                });
        }
    }
}
