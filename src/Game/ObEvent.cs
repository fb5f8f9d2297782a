/*
 * Shows a queue of congratulation events one at a time in a shared dialog, alongside a picture
 * dialog. Numbers come in through Queue, usually from CheckConfig parsing the "obevent" config
 * value once a day. Next pops one number at a time and fills the title, body, prize icon and
 * visible picture. The dialog's OK button calls Next again, so the queue drains one click at a
 * time, and Close runs when it empties. The open views, the queue, the hooked UiManager and
 * Showing are static state shared by all of these methods.
 */
using System;
using System.Linq;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // Congratulations events. Queued from the "obevent" config value; Dialog shows
    // the title, text and prize icon, PictureDialog holds one picture control per
    // event (named evtNN_<date>_<seq>), and only the matching one is shown.
    public static class ObEvent
    {
        /// <summary>
        /// Dialog id passed to UiManager.Open for the text dialog that holds the title, contents
        /// and item icon controls.
        /// </summary>
        public const int Dialog = 3330000;
        /// <summary>
        /// Dialog id passed to UiManager.Open for the dialog whose picture controls are switched on
        /// and off by name.
        /// </summary>
        public const int PictureDialog = 3360000;
        private const string Raffle = "\n[See the event page]";

        /// <summary>
        /// One event row. N is the number used by Queue and Get. Picture must equal a control name
        /// inside the picture dialog. Item is an icon key, or null for the default icon.
        /// </summary>
        public sealed class Entry
        {
            public int N;
            public string Picture, TitleKr, Title, Body, Item;
        }
        /// <summary>
        /// Shorthand for building table rows, so each row of Table fits on a couple of lines.
        /// </summary>
        private static Entry E(int n, string pic, string kr, string title, string body, string item = null)
            => new Entry { N = n, Picture = pic, TitleKr = kr, Title = title, Body = body, Item = item };

        /// <summary>
        /// Rows are looked up by N, not by position. Several rows share a Picture name, for example
        /// 23 and 36, so a picture alone does not identify the row.
        /// </summary>
        public static readonly Entry[] Table =
        {
            E(1, "evt01_070110_001", "드라이빙 미션 이벤트", "Driving Mission Event",
                "Congratulations!\nYou got your licence and entered\nthe Hangame cushion raffle!\n[See the event page]"),
            E(2, "evt01_070110_002", "드라이빙 미션 이벤트", "Driving Mission Event",
                "Congratulations!\nYou finished 10 chases and entered\nthe optical mouse raffle!\n[See the event page]"),
            E(3, "evt01_070110_003", "드라이빙 미션 이벤트", "Driving Mission Event",
                "Congratulations!\nYou finished 15 deliveries and entered\nthe headset raffle!\n[See the event page]"),
            E(4, "evt01_070110_004", "드라이빙 미션 이벤트", "Driving Mission Event",
                "Congratulations!\nYou finished 20 Battle Zone races and entered\nthe PMP raffle!\n[See the event page]"),
            E(5, "evt01_070110_005", "드라이빙 미션 이벤트", "Driving Mission Event",
                "Congratulations!\nYou reached level 10 and entered\nthe notebook PC raffle!\n[See the event page]"),
            E(6, "evt01_070110_006", "드라이빙 미션 이벤트", "Driving Mission Event",
                "Congratulations!\nYou finished every mission and entered\nthe Dodge Caliber raffle!\n[See the event page]"),
            E(7, "evt02_070110_001", "PC방 1시간 무료 이벤트", "PC Cafe Free Hour",
                "Congratulations!\nYou made a 10 combo and received\na one-hour PC cafe coupon!\n[See the event page]"),
            E(8, "evt01_070207_001", "PC방 10000미토 지급 이벤트", "PC Cafe 10,000 Mito",
                "Congratulations!\nYou logged on at a partner PC cafe\nand received 10,000 Mito!", "i_d_m_10k"),
            E(9, "evt01_070308_001", "서울모터쇼 이벤트", "Seoul Motor Show",
                "Congratulations!\nYou finished an instant mission and entered\nthe Seoul Motor Show raffle!"),
            E(10, "evt01_070308_002", "PC방 골든타임", "PC Cafe Golden Time",
                "Congratulations!\nYou logged on at a partner PC cafe\nand received 1,000 Mito!", "i_d_m_1k"),
            E(11, "evt01_070404_001", "피자헛 이벤트", "Pizza Hut Event",
                "Congratulations!\nYou received a free pizza coupon.\nCheck its serial number in your inventory!"),
            E(12, "evt01_070404_002", "피자헛 이벤트", "Pizza Hut Event",
                "Congratulations!\nYou received a pizza discount coupon.\nCheck its serial number in your inventory!"),
            E(13, "evt01_070404_003", "피자헛 이벤트", "Pizza Hut Event",
                "Congratulations!\nYou obtained Mittron Upgrade Solution Lite!"),
            E(14, "evt01_070404_004", "피자헛 이벤트", "Pizza Hut Event",
                "Congratulations!\nYou obtained Mittron Upgrade Solution Medium!"),
            E(15, "evt01_070404_005", "피자헛 이벤트", "Pizza Hut Event",
                "Congratulations!\nYou obtained a Mittron Enhancer!", "i_n_00003"),
            E(16, "evt01_070404_006", "피자헛 이벤트", "Pizza Hut Event",
                "Congratulations!\nYou obtained Mittron Fireworks!", "i_n_00011"),
            E(17, "evt01_070503_001", "해피빈 사랑의 대질주", "Happybean Charity Run",
                "Congratulations!\nA Happybean has been donated.\n\n(One mission a day)"),
            E(18, "evt01_070621_001", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou received two Taxi 4\nmovie tickets!\n[See the event page]"),
            E(19, "evt01_070621_002", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou received a Peugeot cap.\n[See the event page]"),
            E(20, "evt01_070621_003", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou received a Maestro wristwatch.\n[See the event page]"),
            E(21, "evt01_070621_004", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou received an MP3 player.\n[See the event page]"),
            E(22, "evt01_070621_005", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou received a DVD player.\n[See the event page]"),
            E(23, "evt01_070621_006", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou obtained Mittron Upgrade Solution Lite!"),
            E(24, "evt01_070621_007", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou obtained Mittron Upgrade Solution Medium!"),
            E(25, "evt01_070621_008", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou obtained a Mittron Enhancer!", "i_n_00003"),
            E(26, "evt01_070621_009", "택시4 이벤트", "Taxi 4 Event",
                "Congratulations!\nYou obtained Mittron Fireworks!", "i_n_00011"),
            E(27, "evt01_070906_001", "코믹2.0이벤트", "Comic 2.0 Event",
                "Congratulations!\nYou obtained Mittron Upgrade Solution Lite!"),
            E(28, "evt01_070906_002", "코믹2.0이벤트", "Comic 2.0 Event",
                "Congratulations!\nYou obtained Mittron Upgrade Solution Medium!"),
            E(29, "evt01_070906_003", "코믹2.0이벤트", "Comic 2.0 Event",
                "Congratulations!\nYou obtained a Mittron Enhancer!", "i_n_00003"),
            E(30, "evt01_070906_004", "코믹2.0이벤트", "Comic 2.0 Event",
                "Congratulations!\nYou obtained Mittron Fireworks!", "i_n_00011"),
            E(31, "evt01_071205_001", "해피빈 사랑의 대질주2", "Happybean Charity Run 2",
                "Congratulations!\nYou received a Mittron Enhancer\nand donated a Happybean.\n\n(One mission a day)", "i_n_00003"),
            E(32, "evt01_080417_001", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received Indy's fedora.", "i_n_00051"),
            E(33, "evt01_080417_002", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received Indy's whip.", "i_n_00052"),
            E(34, "evt01_080417_003", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received the crystal skull.", "i_n_00053"),
            E(35, "evt01_080417_004", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received an Indiana Jones 4\nevent raffle ticket.", "i_n_00054"),
            E(36, "evt01_070621_006", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received Mittron Upgrade Solution Lite."),
            E(37, "evt01_070621_007", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received Mittron Upgrade Solution Medium."),
            E(38, "evt01_070621_008", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received a Mittron Enhancer.", "i_n_00003"),
            E(39, "evt01_070621_009", "인디아나 존스4 이벤트", "Indiana Jones 4 Event",
                "Congratulations!\nYou received Mittron Fireworks.", "i_n_00011"),
        };

        /// <summary>
        /// Linear search that returns null for a number with no row. Queue relies on that null to
        /// turn away unknown numbers.
        /// </summary>
        public static Entry Get(int n) => Table.FirstOrDefault(e => e.N == n);

        /// <summary>
        /// Views come from UiManager.Open in Next and are nulled only by Close. A non-null view is
        /// how Queue tells that a dialog is already on screen.
        /// </summary>
        private static NuiView view, picture;
        private static readonly System.Collections.Generic.Queue<int> queue = new System.Collections.Generic.Queue<int>();
        /// <summary>
        /// Remembers which UiManager got the OK handler, so it is registered once per manager
        /// rather than on every Next call.
        /// </summary>
        private static UiManager hooked;

        public static NuiView View => view;
        public static NuiView PictureView => picture;
        /// <summary>
        /// Number of the row on screen, or 0 after Close.
        /// </summary>
        public static int Showing { get; private set; }

        /// <summary>
        /// Unknown numbers are dropped here, which is why Next can use Get's result without a null
        /// check.
        /// </summary>
        public static void Queue(int n)
        {
            if (Get(n) == null) return;
            queue.Enqueue(n);
            // Only starts showing when no dialog is up. Otherwise the number waits until OK calls
            // Next. For example, queuing 5 then 7 shows 5 at once and leaves 7 for the next click.
            if (!view) Next();
        }

        private static void Next()
        {
            var ui = UiManager.Instance;
            // Without a UiManager, the queue is kept untouched. The next Queue call retries.
            if (!ui) return;
            // An empty queue at this point means OK was pressed on the last event, so both dialogs
            // are torn down.
            if (queue.Count == 0) { Close(); return; }
            var e = Get(queue.Dequeue());
            // The handler plays a click and advances the queue. Hooking again only when the
            // manager instance changes avoids stacking duplicate handlers on the same one.
            if (hooked != ui) { hooked = ui; ui.On("ID_OBEVENT_OK", _ => { EventUi.Sfx("SID_BUTTON_CLICK"); Next(); }); }
            // Reuses the open dialog between events, so later entries just overwrite its text.
            if (!view) view = ui.Open(Dialog);
            if (!picture) picture = ui.Open(PictureDialog);
            // If the dialog could not be opened, the entry has already been dequeued. It is
            // skipped, and Showing keeps its old value.
            if (!view) return;
            Showing = e.N;
            view.SetText("ID_OBEVENT_TITLE", e.Title);
            view.SetText("ID_OBEVENT_CONTENTS", e.Body);
            // Entries without an item fall back to the "lotto_00001" icon.
            EventUi.Icon(view, "ID_OBEVENT_POS_ITEM", e.Item ?? "lotto_00001");
            // Searches both the view's Controls list and every child control, including inactive
            // ones. Only the control whose name matches the entry's Picture is left active, and
            // all others are hidden. If no name matches, the picture area is left blank.
            if (picture)
                foreach (var c in picture.Controls.Concat(picture.GetComponentsInChildren<NuiControlView>(true)))
                    if (c) c.gameObject.SetActive(c.Data.Name == e.Picture);
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        public static void Close()
        {
            var ui = UiManager.Instance;
            // The queue is cleared first, so calling Close directly discards events still waiting,
            // not just the one on screen.
            queue.Clear();
            if (view && ui) ui.Close(view);
            if (picture && ui) ui.Close(picture);
            // References are cleared even when no UiManager was found to close the views, so the
            // next Queue opens fresh dialogs.
            view = null; picture = null; Showing = 0;
        }

        // The configured events are stored with the current date in CouponSeen,
        // so they fire only once a day.
        public static void CheckConfig(EventState st)
        {
            var cfg = SeasonEvents.ConfigValue("obevent");
            // Nothing is marked as seen when the config value or state is missing, so a later call
            // on the same day can still fire.
            if (string.IsNullOrEmpty(cfg) || st == null) return;
            var day = "ob:" + EventNet.Today;
            if (st.CouponSeen.Contains(day)) return;
            // Keeps exactly one "ob:" marker in CouponSeen. The marker is recorded before queuing,
            // so events that fail to show are not retried that day.
            st.CouponSeen.RemoveAll(x => x.StartsWith("ob:"));
            st.CouponSeen.Add(day);
            // Commas, spaces and semicolons all separate numbers, and empty pieces are dropped.
            // For example, "5, 7;x" queues 5 and 7, and "x" is skipped because TryParse fails.
            foreach (var s in cfg.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(s, out var n)) Queue(n);
        }
    }
}
