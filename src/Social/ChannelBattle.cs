/*
 * Holds the channel table and the channel-selection frames. Load either fetches crew.table, which
 * Parse turns into Channels plus the schedule and the server clock offset, or builds a 20-channel
 * offline table. OpenChannels loads crews and then the table, opens the tab and major frames, and
 * Select opens the info pane for an active channel or the notice pane otherwise. Hook registers
 * every button handler for all channel-battle dialogs once per UiManager, and handlers read the
 * shared static fields when clicked. Enter joins a channel's lobby, moving to its channel server
 * if needed, then hands over to OpenLobby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.UI;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Social
{
    /// <summary>
    /// Channel Battle: crews contest twenty channels, ten major and ten semi.
    /// Dialog ids and data field names are the client's.
    /// </summary>
    public static partial class ChannelBattle
    {
        /// <summary>
        /// Dialog ids passed to UiManager.Open, and the ids the views' Dialog.Id is compared
        /// against.
        /// </summary>
        public const int MajorDlg = 2060000, SemiDlg = 2070000, TabDlg = 2090000, NoticeDlg = 2100000,
            InfoDlg = 2110000, AtkDlg = 2130000, AtkCoverDlg = 2140000, DefDlg = 2150000,
            ItemGetDlg = 2220000, ItemMissDlg = 2230000, SetupDlg = 2240000, MapNotifyDlg = 2250000,
            CheerDlg = 2170000, SelViewDlg = 3390000, ReplayDlg = 3410000,
            LadderFrame = 3910000, LadderTeamDlg = 3960000;

        /// <summary>
        /// Item ids; FillCheer counts the Fireworks item to decide whether a cheer can be paid for.
        /// </summary>
        public const string Coupon = "i_n_00037", Fireworks = "i_n_00011";

        /// <summary>
        /// A crew as shown on a channel. CrewFrom fills it, defaulting Grade to "C" when it is
        /// missing.
        /// </summary>
        public sealed class Crew
        {
            public string Name = "", Master = "";
            public int Mark, Members, Points;
            public string Grade = "C";
        }

        /// <summary>
        /// A published map; Traffic indexes IDLE, NORMAL, JAM, RANDOM in that order.
        /// </summary>
        public sealed class Map
        {
            public string Key = "", Name = "";
            public int Traffic;
        }

        /// <summary>
        /// One channel's entry. Index runs 0..19, with indexes below 10 on the major tab. The time
        /// fields are Unix milliseconds on the server clock and are compared with NowMs.
        /// </summary>
        public sealed class Channel
        {
            public int Index, Number;
            public bool Semi, Active, MapsPublic, Stake;
            public string Key = "", City = "", CityName = "", Label = "";
            public Crew Owner, Holder, Attacker;
            public long Since, SetupUntil, Open, Close, PrepEnd, RoundEnd;
            public int Room, Viewers;
            public string State = "", Leader = "";
            public int MaxLevel, MaxGrade, MinGrade;
            public readonly List<Map> Maps = new List<Map>();
            public readonly List<Crew> Queue = new List<Crew>();
        }

        /// <summary>
        /// Only the offline table uses these, cycling through them by channel index.
        /// </summary>
        private static readonly string[] CityNames = { "cras", "moonpalace", "koinonia", "oros" };

        public static readonly List<Channel> Channels = new List<Channel>();
        /// <summary>
        /// Server time minus local UTC time in milliseconds, taken from the last table. It is 0
        /// offline or when the table has no "now".
        /// </summary>
        private static long serverOffset;

        private static PlayerProfile P => PlayerProfile.Current;

        /// <summary>
        /// The current time on the server clock; for example, a server 1500 ms ahead gives
        /// serverOffset 1500.
        /// </summary>
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + serverOffset;

        /// <summary>crew.table: schedule + all twenty channels; falls back to the offline scaffold.</summary>
        public static void Load(Action done = null)
        {
            // Offline, the table is built at once. Online, done runs even after a failed or null
            // reply, leaving the previous table in place.
            if (!SocialNet.Online) { OfflineTable(); done?.Invoke(); return; }
            SocialNet.Request("crew.table", null, r => { if (r != null && MiniJson.B(r, "ok")) Parse(r); done?.Invoke(); });
        }

        /// <summary>
        /// A missing crew object gives null, which Select and the lobby treat as "no crew".
        /// </summary>
        private static Crew CrewFrom(Dictionary<string, object> o) => o == null ? null : new Crew
        {
            Name = MiniJson.S(o, "name"), Master = MiniJson.S(o, "master"), Mark = MiniJson.I(o, "mark"),
            Members = MiniJson.I(o, "members"), Points = MiniJson.I(o, "points"), Grade = MiniJson.S(o, "grade", "C")
        };

        private static void Parse(Dictionary<string, object> r)
        {
            // The clock offset is recomputed on every table, so NowMs follows the latest reply.
            serverOffset = r.ContainsKey("now") ? (long)MiniJson.N(r, "now") - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0;
            Next = (long)MiniJson.N(r, "next");
            WindowEnd = (long)MiniJson.N(r, "windowEnd");
            WindowOpen = MiniJson.B(r, "open");
            // Channels is cleared and rebuilt, so Channel objects held from an earlier load are
            // not updated by this one.
            Channels.Clear();
            foreach (var o in (MiniJson.L(r, "channels") ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                var c = new Channel
                {
                    Index = MiniJson.I(o, "index"), Number = MiniJson.I(o, "number"), Key = MiniJson.S(o, "key"),
                    City = MiniJson.S(o, "city"), CityName = MiniJson.S(o, "cityName"), Label = MiniJson.S(o, "label"),
                    Semi = MiniJson.B(o, "semi"), Owner = CrewFrom(MiniJson.O(o, "owner")),
                    Holder = CrewFrom(MiniJson.O(o, "holder")), Attacker = CrewFrom(MiniJson.O(o, "attacker")),
                    Since = (long)MiniJson.N(o, "since"), SetupUntil = (long)MiniJson.N(o, "setupUntil"),
                    Open = (long)MiniJson.N(o, "open"), Close = (long)MiniJson.N(o, "close"),
                    Active = MiniJson.B(o, "active"), MapsPublic = MiniJson.B(o, "mapsPublic"), Stake = MiniJson.B(o, "stake"),
                    Room = MiniJson.I(o, "room"), State = MiniJson.S(o, "state"), Viewers = MiniJson.I(o, "viewers"),
                    PrepEnd = (long)MiniJson.N(o, "prepEnd"), RoundEnd = (long)MiniJson.N(o, "roundEnd"),
                    MaxLevel = MiniJson.I(o, "maxLevel"), MaxGrade = MiniJson.I(o, "maxGrade"), MinGrade = MiniJson.I(o, "minGrade"),
                    Leader = MiniJson.S(o, "leader", ""),
                };
                foreach (var m in (MiniJson.L(o, "maps") ?? new List<object>()).OfType<Dictionary<string, object>>())
                {
                    var t = MiniJson.O(m, "track");
                    c.Maps.Add(new Map { Key = (t != null ? MiniJson.S(t, "key") : null) ?? "", Name = (t != null ? MiniJson.S(t, "name") : null) ?? "", Traffic = MiniJson.I(m, "traffic") });
                }
                // Queue entries keep only the crew name and mark.
                foreach (var q in (MiniJson.L(o, "queue") ?? new List<object>()).OfType<Dictionary<string, object>>())
                    c.Queue.Add(new Crew { Name = MiniJson.S(q, "crew"), Mark = MiniJson.I(q, "mark") });
                Channels.Add(c);
            }
        }

        public static long Next { get; private set; }
        public static long WindowEnd { get; private set; }
        public static bool WindowOpen { get; private set; }
        /// <summary>
        /// Two hours, in milliseconds.
        /// </summary>
        public const long WindowMs = 2 * 3600000L;
        /// <summary>
        /// Twenty-four hours, in milliseconds; the offline table also uses it to round down to the
        /// start of the UTC day.
        /// </summary>
        public const long SetupMs = 24 * 3600000L;

        /// <summary>
        /// Builds 20 always-active channels for offline play, open from the start of the current
        /// UTC day for 24 hours. Indexes 0..9 are major channels 1..10 and 10..19 are semi channels
        /// 1..10. Every third channel (0, 3, …, 18) has a sample owner, and only channels 0 and 1
        /// carry a stake.
        /// </summary>
        private static void OfflineTable()
        {
            Channels.Clear();
            string[] crews = { "NightOwls", "RedLine", "Apex", "Torque", "Slipstream" };
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var o = now / SetupMs * SetupMs;
            for (int i = 0; i < 20; i++)
            {
                // City and key cycle by index. For example, i = 6 gives CityNames[2] and key
                // suffix 6 / 4 + 1 = 2.
                var ch = new Channel { Index = i, Semi = i >= 10, Number = i >= 10 ? i - 9 : i + 1, City = CityNames[i % 4], Key = $"{CityNames[i % 4]}-{i / 4 + 1}", Active = true, Open = o, Close = o + SetupMs, Stake = i < 2 };
                ch.Label = ch.Semi ? $"Semi {ch.Number}" : $"Channel {ch.Number}";
                ch.CityName = CityLabel(ch.City);
                // Semi channels cap the driver at level 60 and the car grade at 6.
                if (ch.Semi) { ch.MaxLevel = 60; ch.MaxGrade = 6; }
                // The owner's name cycles through the sample list: i = 18 gives 18 / 3 % 5 = 1,
                // the second name.
                if (i % 3 == 0) ch.Owner = new Crew { Name = crews[i / 3 % crews.Length], Master = "AI", Mark = 1 + i % 10, Members = 8, Points = 20000 + 1000 * i, Grade = "S" };
                Channels.Add(ch);
            }
            Next = o;
            WindowEnd = o + SetupMs;
            WindowOpen = true;
            serverOffset = 0;
        }

        /// <summary>
        /// Unknown city ids are returned unchanged.
        /// </summary>
        public static string CityLabel(string city) => city switch
        {
            "cras" => "Cras", "moonpalace" => "Moon Palace", "koinonia" => "Koinonia", "oros" => "Oros", _ => city,
        };

        /// <summary>
        /// Looks the channel up by its Index field, not its position in the list, and returns null
        /// when absent.
        /// </summary>
        public static Channel Get(int i) => Channels.FirstOrDefault(c => c.Index == i);

        /// <summary>
        /// Missing data passes the check. A limit of 0 or less means no limit. The car grade used
        /// is the car's Grade + 1, or 1 with no car. For example, MaxGrade 6 lets through a car
        /// whose Grade is 5.
        /// </summary>
        public static bool WithinLimits(Channel c, PlayerProfile p)
        {
            if (c == null || p == null) return true;
            int grade = (p.Car?.Grade ?? 0) + 1;
            return (c.MaxLevel <= 0 || p.Level <= c.MaxLevel) && (c.MaxGrade <= 0 || grade <= c.MaxGrade) && (c.MinGrade <= 0 || grade >= c.MinGrade);
        }

        /// <summary>
        /// An open window takes priority. A future start shows a days/hours/minutes/seconds
        /// countdown, and with neither the text is empty.
        /// </summary>
        public static string ScheduleText()
        {
            long now = NowMs;
            if (WindowOpen) return SocialNet.T("10320", "Channel Battle in progress.");
            if (Next > now) { var t = TimeSpan.FromMilliseconds(Next - now); return SocialNet.T("10319", "The next Channel Battle starts in %d days %02d : %02d : %02d", t.Days, t.Hours, t.Minutes, t.Seconds); }
            return "";
        }

        /// <summary>ID_TC_MAIN: schedule and the battle countdown as seen from the Crew dialog.</summary>
        public static void FillCenter(NuiView center)
        {
            // Reloads the table on every call, then adds or reuses a single Ticker on the center
            // view that rewrites the schedule text once a second.
            if (!center) return;
            Load(() =>
            {
                if (!center) return;
                center.SetText("ID_TC_MAIN_TEXT", ScheduleText());
                var t = center.GetComponent<Ticker>();
                if (!t) t = center.gameObject.AddComponent<Ticker>();
                t.Every = 1;
                t.Run = () => center.SetText("ID_TC_MAIN_TEXT", ScheduleText());
            });
        }

        // ---- channel selection and the battle frames ----
        private static NuiView major, semi, tab, pane;
        /// <summary>
        /// The UiManager whose buttons are already registered. Hook skips a manager it has seen, so
        /// handlers are not added twice.
        /// </summary>
        private static UiManager hooked;
        /// <summary>
        /// The tab currently shown; OpenChannels reopens on it.
        /// </summary>
        private static bool majorTab = true;
        /// <summary>
        /// Table index of the selected channel, or -1. The enter, setup and notify buttons act on
        /// it.
        /// </summary>
        private static int selected = -1;
        public static NuiView MajorView => major;
        public static NuiView SemiView => semi;
        public static NuiView PaneView => pane;
        public static int Selected => selected;
        public static bool MajorTab => majorTab;

        /// <summary>
        /// Finds a control by numeric id, searching inactive children as well, so hidden rows can
        /// still be found and switched on.
        /// </summary>
        private static NuiControlView ById(NuiView v, int id) => !(bool)v ? null
            : v.GetComponentsInChildren<NuiControlView>(true).FirstOrDefault(c => c.Data.Id == id);

        /// <summary>
        /// Makes the control visible before writing text into it.
        /// </summary>
        private static void SetTextId(NuiView v, int id, string text)
        {
            var c = ById(v, id);
            if ((bool)c) { c.gameObject.SetActive(true); c.SetText(text); }
        }

        /// <summary>
        /// Registers handlers for every channel-battle dialog at once, on a single UiManager
        /// instance. Each loop copies its counter into a local, so each lambda captures its own
        /// value instead of the final one.
        /// </summary>
        private static void Hook(UiManager ui)
        {
            if (hooked == ui) return;
            hooked = ui;
            ui.On("ID_TC_NOTICE_ESC", _ => { CloseChannels(); Teams.OpenCenter(); });
            ui.On("ID_TC_NOTICE_CHARGE", _ => UiPopup.Message(SocialNet.T("11100",
                "The Challenge Coupon (Channel Battle Attack Ticket) is sold at the parts shop counter."), null));
            // Buttons NOTICE_TIME_1..10 select channels 0..9. The three named semi buttons pick
            // 10..12, and SetTab wires the remaining semi channels.
            for (int i = 1; i <= 10; i++) { int k = i - 1; ui.On($"ID_TC_NOTICE_TIME_{i}", _ => Select(k)); }
            ui.On("ID_TC_SEMICHANNEL_1ST", _ => Select(10));
            ui.On("ID_TC_SEMICHANNEL_2ND", _ => Select(11));
            ui.On("ID_TC_SEMICHANNEL_3RD", _ => Select(12));
            ui.On("ID_TC_SELCHTAB_MAJOR", _ => SetTab(true));
            ui.On("ID_TC_SELCHTAB_SEMI", _ => SetTab(false));
            ui.On("ID_TC_SELCHTAB_TABKEY", _ => SetTab(!majorTab));

            ui.On("ID_TC_CHANNELINFO_ENTERCHANNEL", _ => AskEnter(selected));
            ui.On("ID_TC_NOTICE_BATTLESETUP", _ => OpenSetup(selected));
            ui.On("ID_TC_NOTICE_BATTLENOTIFY", _ => OpenMapNotify(selected));
            // the battle lobby
            ui.On("ID_TC_CHANNELOBBY_ATKCOVER_READY", _ => Ready(true));
            ui.On("ID_TC_CHANNELOBBY_ATK_CANCEL", _ => Ready(false));
            ui.On("ID_TC_CHANNELOBBY_ATK_ESC", _ => AskLeaveLobby());
            ui.On("ID_TC_CHANNELOBBY_DEF_ESC", _ => AskLeaveLobby());
            ui.On("ID_TC_CHANNELOBBY_ATK_VIEWING", _ => WatchRound());
            ui.On("ID_TC_CHANNELOBBY_DEF_VIEWING", _ => WatchRound());
            for (int i = 1; i <= 8; i++) { int k = i; ui.On($"ID_TC_CHANNELOBBY_ATK_MEMBERCLOSE_{k}", _ => Kick(k)); ui.On($"ID_TC_CHANNELOBBY_DEF_MEMBERCLOSE_{k}", _ => Kick(k)); }
            ui.On("ID_TC_CHANNELSETUP_ESC", _ => SocialUi.Close(ref setup));
            ui.On("ID_TC_CHANNELSETUP_OK", _ => SendSetup());
            foreach (var m in new[] { 1, 2 })
            {
                int mm = m;
                ui.On($"ID_TC_CHANNELSETUP_{mm}_PREVMAP", _ => StepMap(mm, -1));
                ui.On($"ID_TC_CHANNELSETUP_{mm}_NEXTMAP", _ => StepMap(mm, 1));
                ui.On($"ID_TC_CHANNELSETUP_{mm}_RANDOM", _ => { setupRandom[mm - 1] = !setupRandom[mm - 1]; FillSetup(); });
                var types = new[] { "IDLE", "NORMAL", "JAM", "RANDOM" };
                for (int t = 0; t < 4; t++) { int tt = t; ui.On($"ID_TC_CHANNELSETUP_{mm}_TRAFFIC_{types[tt]}", _ => { setupTraffic[mm - 1] = tt; FillSetup(); }); }
            }
            ui.On("ID_TC_CH_MAPNOTIFY_OK", _ => SocialUi.Close(ref notify));
            ui.On("ID_TC_CH_MAPNOTIFY_CLOSE", _ => SocialUi.Close(ref notify));
            ui.On("ID_TC_BATTLEITEMGET_OK", _ => SocialUi.Close(ref itemGet));
            ui.On("ID_TC_BATTLEITEMGET_ESC", _ => SocialUi.Close(ref itemGet));
            ui.On("ID_TC_BATTLEITEMMISS_OK", _ => SocialUi.Close(ref itemMiss));
            ui.On("ID_SELCH_VIEWING_BACK", _ => { SocialUi.Close(ref selView); Teams.OpenCenter(); });
            for (int i = 1; i <= 10; i++) { int k = i - 1; ui.On($"ID_SELCH_VIEWING_CH{i:00}", _ => Spectate(k)); }
            ui.On("ID_TC_VIEWING_CHEERING_POP", _ => { cheerOpen = true; FillCheer(); });
            ui.On("ID_TC_VIEWING_CHEERING_PUSH", _ => { cheerOpen = false; FillCheer(); });
            ui.On("ID_TC_VIEWING_CHEERING_USE", _ => Cheer(null));
            ui.On("ID_TC_REPLAY_CLOSE", _ => SocialUi.Close(ref replay));
            // Replay pages are grouped in fives: left and right move a whole group, and PAGE01..05
            // pick within the current one. For example, from page 7, PAGE03 gives 7 / 5 * 5 + 2 =
            // 7.
            ui.On("ID_TC_REPLAY_LEFT", _ => { replayPage = Math.Max(0, replayPage - 5); LoadReplays(); });
            ui.On("ID_TC_REPLAY_RIGHT", _ => { replayPage += 5; LoadReplays(); });
            for (int i = 1; i <= 5; i++) { int k = i - 1; ui.On($"ID_TC_REPLAY_PAGE{i:00}", _ => { replayPage = replayPage / 5 * 5 + k; LoadReplays(); }); }
            for (int i = 1; i <= 8; i++) { int k = i - 1; ui.On($"ID_TC_REPLAY_SEL{i:00}", _ => AskReplay(k)); }
            ui.On("ID_LADDER_TABTEAM_LEFT", _ => { ladderPage = Math.Max(0, ladderPage - 1); LoadLadder(); });
            ui.On("ID_LADDER_TABTEAM_RIGHT", _ => { ladderPage++; LoadLadder(); });
            // Ladder buttons pick within the current group of ten: from page 23, PAGE5 gives 25.
            for (int i = 0; i < 10; i++) { int k = i; ui.On($"ID_LADDER_TABTEAM_PAGE{k}", _ => { ladderPage = ladderPage / 10 * 10 + k; LoadLadder(); }); }
            ui.On("ID_LADDER_TABTEAM_SEARCH", _ => LoadLadder());
            ui.On("ID_LADDER_TABTEAM_DETAIL", _ => LadderDetail());
        }

        /// <summary>
        /// Loads crews and then the table before drawing, since Select reads crew names and channel
        /// data. The first choice is the first active channel on the current tab, then any channel
        /// on it, then 0 or 10.
        /// </summary>
        public static void OpenChannels()
        {
            var ui = UiManager.Instance; if (!ui) return;
            Hook(ui);
            Teams.Load(() => Load(() =>
            {
                CloseChannels();
                tab = ui.Open(TabDlg);
                // Both lookups split tabs by Index below 10.
                var here = Channels.FirstOrDefault(c => c.Active && (c.Index < 10) == majorTab) ?? Channels.FirstOrDefault(c => c.Index < 10 == majorTab);
                SetTab(majorTab, here != null ? here.Index : (majorTab ? 0 : 10));
            }));
        }

        /// <summary>
        /// The major frame opens once and stays, and its ten channel buttons show only on the major
        /// tab. The semi frame is reopened on each call to the semi tab. The tab buttons' Selected
        /// state follows the chosen tab.
        /// </summary>
        public static void SetTab(bool isMajor, int select = -1)
        {
            var ui = UiManager.Instance; if (!ui) return;
            majorTab = isMajor;
            SocialUi.Close(ref semi);
            if (!major) major = ui.Open(MajorDlg);
            if (major)
                for (int i = 1; i <= 10; i++)
                    major.SetVisible("ID_TC_NOTICE_TIME_" + i, isMajor);
            if (!isMajor)
            {
                semi = ui.Open(SemiDlg);
                var names = new[] { "ID_TC_SEMICHANNEL_1ST", "ID_TC_SEMICHANNEL_2ND", "ID_TC_SEMICHANNEL_3RD" };
                for (int i = 0; i < 3; i++) semi.SetText(names[i], "Semi " + (i + 1));
                // Semi controls 2070005..2070011 become channels 13..19, labelled "Semi 4" to
                // "Semi 10". An almost transparent Image is added where a control lacks a Graphic,
                // because Unity delivers pointer clicks only to raycast targets.
                for (int s = 0; s < 7; s++)
                {
                    var c = ById(semi, 2070005 + s); if (!(bool)c) continue;
                    int idx = 13 + s;
                    var click = c.GetComponent<IdClick>(); if (!click) click = c.gameObject.AddComponent<IdClick>();
                    click.Click = () => Select(idx);
                    c.SetText("Semi " + (idx - 9));
                    if (!c.GetComponent<Graphic>()) c.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .01f);
                }
            }
            if ((bool)tab)
            {
                var a = tab.Control("ID_TC_SELCHTAB_MAJOR"); if ((bool)a) a.Selected = isMajor;
                var b = tab.Control("ID_TC_SELCHTAB_SEMI"); if ((bool)b) b.Selected = !isMajor;
            }
            if ((bool)major) major.SetText("ID_TC_NOTICE_TEXT", ScheduleText());
            Select(select >= 0 ? select : (isMajor ? 0 : 10));
        }

        /// <summary>
        /// Shows channel i in a fresh pane: the info pane when the channel is active, the notice
        /// pane otherwise. The holder shown is the owner, or the holder when there is no owner. An
        /// unknown index does nothing.
        /// </summary>
        public static void Select(int i)
        {
            var ui = UiManager.Instance; var ch = Get(i);
            if (!ui || ch == null) return;
            selected = i;
            if ((bool)major)
                for (int k = 1; k <= 10; k++) { var c = major.Control("ID_TC_NOTICE_TIME_" + k); if ((bool)c) c.Selected = (k - 1) == i; }
            SocialUi.Close(ref pane);
            pane = ui.Open(ch.Active ? InfoDlg : NoticeDlg);
            if (!pane) return;
            string p = ch.Active ? "ID_TC_CHANNELINFO_" : "ID_TC_NOTICE_";
            var holder = ch.Owner ?? ch.Holder;
            pane.SetText(p + "CHANNELTEAMNAME", ch.Semi ? (ch.Owner != null ? ch.Label + ": " + ch.Owner.Name : ch.Label)
                : (ch.Owner != null ? SocialNet.T("10322", "%u Ch: %s", ch.Number, ch.Owner.Name) : SocialNet.T("10324", "Channel %u", ch.Number)));
            pane.SetText(p + "TEAMNAME", holder?.Name ?? "");
            pane.SetText(p + "TEAMMASTER", holder?.Master ?? "");
            pane.SetText(p + "TEAMMEMBERCOUNT", holder != null ? SocialNet.T("10570", "%d ", holder.Members) : "");
            pane.SetText(p + "TEAMBATTLELEADER", holder == null ? "" : (!string.IsNullOrEmpty(ch.Leader) ? ch.Leader : holder.Master));
            pane.SetText(p + "TEAMRANK", holder?.Grade ?? "");
            pane.SetText(p + "TEAMPOINT", holder != null ? holder.Points.ToString() : "");
            SocialUi.ShowMark(pane, p + "TEAMMARK_POS", holder?.Mark ?? 0);
            if (ch.Active)
            {
                pane.SetText("ID_TC_CHANNELINFO_READYCOUNT", SocialNet.T("10321", "(%uCrew)", ch.Queue.Count));
                // Ten queue rows, each addressed by three numeric id ranges starting at 2110068,
                // 2110078 and 2110092. Rows past the queue are hidden and given mark 0.
                for (int q = 0; q < 10; q++)
                {
                    bool on = q < ch.Queue.Count;
                    foreach (var id in new[] { 2110068 + q, 2110078 + q, 2110092 + q })
                    { var v = ById(pane, id); if ((bool)v) v.gameObject.SetActive(on); }
                    SocialUi.ShowMark(pane, $"ID_TC_CHANNELINFO_READY_MARK{q:00}", on ? ch.Queue[q].Mark : 0);
                    if (on) { SetTextId(pane, 2110068 + q, (q + 1).ToString()); SetTextId(pane, 2110078 + q, ch.Queue[q].Name); SetTextId(pane, 2110092 + q, ""); }
                }
                // Entering needs a crew and a profile within the channel's level and grade limits.
                pane.SetEnabled("ID_TC_CHANNELINFO_ENTERCHANNEL", Teams.HasCrew && WithinLimits(ch, P));
            }
            else
            {
                // The setup window is open between Since and SetupUntil. Only the master of the
                // owning crew on a major channel sees the setup button during it; the published
                // maps are shown outside it.
                bool setup = ch.SetupUntil > NowMs && ch.Since < NowMs;
                pane.SetVisible("ID_TC_NOTICE_BATTLESETUP", !ch.Semi && Teams.IAmMaster && ch.Owner != null && ch.Owner.Name == Teams.CrewName && setup);
                pane.SetVisible("ID_TC_NOTICE_BATTLENOTIFY", ch.MapsPublic && !setup);
                pane.SetText("ID_TC_NOTICE_TEAMRANK_TITLE", SocialNet.T("10563", "Crew Rank"));
            }
            // The channel number shown is the key's part after the last '-'; for example, "oros-3"
            // gives "3".
            if ((bool)major) major.SetText("ID_TC_NOTICE_TEXT", ch.Label + " - " + ch.CityName + " channel " + ch.Key.Split('-').Last() + "\n" + ScheduleText());
        }

        public static void CloseChannels()
        {
            SocialUi.Close(ref major); SocialUi.Close(ref semi);
            SocialUi.Close(ref tab); SocialUi.Close(ref pane);
        }

        /// <summary>
        /// Refuses without a crew or outside the limits. On a stake channel a challenger must first
        /// confirm the risk to a part, while the defending owner enters directly.
        /// </summary>
        public static void AskEnter(int i)
        {
            var ch = Get(i); if (ch == null) return;
            if (!Teams.HasCrew) { UiPopup.Message(SocialNet.T("10425", "You don't have a Crew")); return; }
            if (!WithinLimits(ch, P)) { UiPopup.Message($"{ch.Label} is open to drivers up to level {ch.MaxLevel} with a V{ch.MaxGrade} or lower car."); return; }
            bool defending = ch.Owner != null && ch.Owner.Name == Teams.CrewName;
            if (ch.Stake && !defending)
            {
                UiPopup.Show(SocialNet.T("10553", "Challenging for Major Channel.\nIf you fail, one of your equipped parts will be lost.\nDo you wish to continue?").Replace("\\n", "\n"),
                    id => { if (id == "ID_POPUP_YES") Enter(i); }, "ID_POPUP_YES", "ID_POPUP_NO");
                return;
            }
            Enter(i);
        }

        // ---- the battle lobby: the defending crew and the challenging crew, with the round's race room mounted ----
        private static int lobbyChannel = -1;
        /// <summary>
        /// lobbyDefending is the side the server reported on entry, which Defending uses until a
        /// race room gives a slot. queued tracks this crew's place in the attack queue.
        /// </summary>
        private static bool lobbyDefending, queued;
        /// <summary>
        /// The last crew.lobby state for the current channel, from Enter, RefreshLobby or a push;
        /// null before any arrives.
        /// </summary>
        private static Dictionary<string, object> lobbyState;
        public static int LobbyChannel => lobbyChannel;
        public static bool Queued => queued;

        /// <summary>Join a channel's lobby. Without the server the open city hosts a team room instead.</summary>
        public static void Enter(int i, Action<bool> done = null)
        {
            // Offline, it opens an eight-player team room in the current city, and only inside a
            // city. Online, HookNet runs before the request so race.room messages for the new room
            // are not missed.
            var session = CitySession.Current;
            var ch = Get(i);
            if (ch == null) { done?.Invoke(false); return; }
            if (!SocialNet.Online)
            {
                if (!session) { UiPopup.Message("Channel Battles start in a city."); done?.Invoke(false); return; }
                CloseChannels();
                PvpLobby.Open(session);
                PvpLobby.Create(new PvpRoom { Title = ch.Label + " Channel Battle", Team = true, Max = 8, Arena = PvpLobby.Arena });
                done?.Invoke(true);
                return;
            }
            HookNet();
            SocialNet.Request("crew.enter", new Dictionary<string, object> { ["channel"] = i }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                // When the channel runs on another channel server in the same city, the client
                // moves there and calls Enter again. The move counts as failed if the reply names
                // a different channel.
                if (!MiniJson.B(r, "inChannel"))
                {
                    // The channel lives on another channel server: move there, then enter it.
                    var city = MiniJson.S(r, "city");
                    var key = MiniJson.S(r, "key");
                    if (!session || session.City != city)
                    {
                        UiPopup.Message($"{ch.Label} is raced in {CityLabel(city)}, channel " + key.Split('-').Last() + ". Travel to " + CityLabel(city) + " first.");
                        done?.Invoke(false);
                        return;
                    }
                    OnlineSession.Instance.Net.Request("enter", new Dictionary<string, object> { ["city"] = city, ["channel"] = key }, j =>
                    {
                        if (!MiniJson.B(j, "ok") || MiniJson.S(j, "channel") != key)
                        { UiPopup.Message("Could not move to " + key + ": " + MiniJson.S(j, "error", "the channel is full")); done?.Invoke(false); return; }
                        Enter(i, done);
                    });
                    return;
                }
                CloseChannels();
                OnlineRace.Listen();
                // Lobby state is set before OpenLobby, which relies on lobbyChannel being 0 or
                // more and on lobbyDefending.
                lobbyChannel = i; lobbyDefending = MiniJson.B(r, "defending"); queued = false;
                lobbyState = MiniJson.O(r, "lobby");
                OpenLobby();
                // If a race room already exists, the player is marked ready in it right away.
                if (MiniJson.I(r, "room") > 0) SocialNet.Request("race.ready", new Dictionary<string, object> { ["ready"] = true }, null);
                done?.Invoke(true);
            });
        }

        /// <summary>
        /// Calls Run once at least Every seconds of unscaled time have gathered. The counter resets
        /// to 0 rather than carrying the remainder. Exceptions are logged so the component keeps
        /// ticking.
        /// </summary>
        public sealed class Ticker : MonoBehaviour
        {
            public Action Run;
            public float Every = .25f;
            private float t;

            private void Update()
            {
                t += Time.unscaledDeltaTime;
                if (t < Every) return;
                t = 0;
                try { Run?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Makes an arbitrary control clickable by forwarding pointer clicks to Click; SetTab uses
        /// it for the extra semi channels.
        /// </summary>
        private sealed class IdClick : MonoBehaviour, IPointerClickHandler
        {
            public Action Click;

            public void OnPointerClick(PointerEventData e) => Click?.Invoke();
        }

        /// <summary>
        /// Polls UpdateCheer every 0.25 s of unscaled time on the persistent object that
        /// EnsureRunner creates, logging any exception instead of stopping.
        /// </summary>
        private sealed class CheerRunner : MonoBehaviour
        {
            private float t;

            private void Update()
            {
                t += Time.unscaledDeltaTime;
                if (t < .25f) return;
                t = 0;
                try { UpdateCheer(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
