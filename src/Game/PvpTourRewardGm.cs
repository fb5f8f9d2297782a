using System;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // The GM control on the tournament reward dialog: pick which of the four
    // reward sets a win of each class pays.
    public static class PvpTourRewardGm
    {
        public static readonly string[] Letters = { "a", "b", "c", "d" };

        /// <summary>
        /// Indexed by class 0 to 3; each value picks a letter in Letters.
        /// </summary>
        static readonly int[] sets = { 0, 0, 0, 0 };   // per class: 0..3 = a..d
        static int shownClass = 0;
        static int pending = -1;                       // the GM's new pick, until ACCEPT
        /// <summary>
        /// Null until the server has answered, and set back to null by Reset.
        /// </summary>
        static bool? admin;                            // null = the server has not said
        static Action refresh;
        static NuiView view;
        static UiManager hooked;

        /// <summary>
        /// Online, only the server's admin flag counts. ForceGm applies only offline.
        /// </summary>
        public static bool IsGm => OnlineSession.Active
            ? admin == true
            : ForceGm;

        /// <summary>
        /// An out-of-range class reads the nearest edge class.
        /// </summary>
        public static int SetOf(int cls) { return sets[Mathf.Clamp(cls, 0, 3)]; }
        public static string Letter(int cls) { return Letters[SetOf(cls)]; }

        // Wire the dialog: the arrows step through the four sets, ACCEPT writes
        // the shown class's pick.
        public static void Attach(NuiView rewards, int cls, Action redraw)
        {
            view = rewards;
            shownClass = Mathf.Clamp(cls, 0, 3);
            refresh = redraw;
            // A pick left over from an earlier opening of the dialog is dropped.
            pending = -1;
            var ui = UiManager.Instance;
            // Handlers are registered once per UI manager.
            if (ui && ui != hooked)
            {
                hooked = ui;
                ui.On("ID_TOUR_REWARD_GM_LEFTBTN", _ => Cycle(-1));
                ui.On("ID_TOUR_REWARD_GM_RIGHTBTN", _ => Cycle(1));
                ui.On("ID_TOUR_REWARD_GM_APPLY", _ => Apply());
            }
            // Online, ask once whether we are admin and which sets the server has.
            if (OnlineSession.Active && admin == null)
                OnlineSession.Instance.Net.Request("race.gm",
                    new System.Collections.Generic.Dictionary<string, object> { ["op"] = "check" },
                    r =>
                    {
                        admin = MiniJson.B(r, "admin");
                        ReadSets(r);
                        // Redrawn only if a dialog is still attached when the answer comes.
                        if (view) { Draw(); refresh?.Invoke(); }
                    });
            Draw();
        }

        static void ReadSets(System.Collections.Generic.Dictionary<string, object> r)
        {
            var list = MiniJson.L(r, "tourSets");
            if (list == null) return;
            // A short list leaves the remaining classes unchanged. Values outside 0 to 3 are
            // clamped.
            for (int i = 0; i < 4 && i < list.Count; i++)
                sets[i] = Mathf.Clamp(Convert.ToInt32(list[i]), 0, 3);
        }

        // Any control with "_GM_" in its id is the panel and is shown for a GM
        // and nobody else.
        static void Draw()
        {
            if (!view) return;
            var gm = IsGm;
            foreach (var c in view.GetComponentsInChildren<NuiControlView>(true))
                if ((c.Data.IdName ?? "").Contains("_GM_"))
                    c.gameObject.SetActive(gm);
            if (!gm) return;
            // A pending pick is shown in place of the stored one. It is marked with " *" only when
            // it differs.
            int shown = pending >= 0 ? pending : SetOf(shownClass);
            view.SetText("ID_TOUR_REWARD_GM_ITEMNAME",
                "Reward type " + Letters[shown].ToUpperInvariant()
                + (pending >= 0 && pending != SetOf(shownClass) ? " *" : ""));
        }

        // LEFT / RIGHT step through a, b, c, d.
        public static void Cycle(int dir)
        {
            pending = ((pending >= 0 ? pending : SetOf(shownClass)) + dir) % 4;
            // C# % keeps the sign, so from a with -1: (0 - 1) % 4 = -1, plus 4 gives 3, which is
            // d.
            if (pending < 0) pending += 4;
            Draw();
        }

        // ACCEPT writes the pick. Online the server keeps the reward sets and
        // answers them; offline the client's own copy is changed.
        public static void Apply()
        {
            if (!IsGm || pending < 0) return;
            // The class and set are copied now, so the request and the offline write use the
            // values from the moment ACCEPT was pressed.
            int cls = shownClass, set = pending;
            if (OnlineSession.Active)
                OnlineSession.Instance.Net.Request("race.gm",
                    new System.Collections.Generic.Dictionary<string, object>
                    { ["op"] = "tourReward", ["class"] = cls, ["set"] = set },
                    r =>
                    {
                        // On a refusal, pending is kept so the GM can try again.
                        if (!MiniJson.B(r, "ok"))
                        {
                            UiPopup.Message(MissionText.Get("10745"), null);
                            return;
                        }
                        ReadSets(r);
                        pending = -1;
                        Draw();
                        refresh?.Invoke();
                    });
            else
            {
                sets[cls] = set;
                pending = -1;
                Draw();
                refresh?.Invoke();
            }
        }

        // A fresh login must not keep the last account's GM flag or pick.
        public static void Reset()
        {
            admin = null;
            pending = -1;
            // The dialog and the handlers stay; only the account's data is cleared.
            for (int i = 0; i < 4; i++) sets[i] = 0;
        }

        /// <summary>
        /// Read once when the class is first used. It only matters offline.
        /// </summary>
        public static bool ForceGm =
            Environment.GetEnvironmentVariable("DC_GM") == "1";
    }
}
