/*
 * Runs a sixteen-driver championship bracket, either played locally or mirrored from a server.
 * Locally, Enter builds the field, Row puts the player's heat on a practice grid through
 * RaceMission.StartRoom, and OnRaceDone reads the result back, eliminates drivers, advances the
 * stage through Next and reopens the bracket; Finish pays EXP, Mito and class reward items once
 * the player is out or the final is run. Online, tour.state, tour.enter and tour.race requests are
 * answered through OnServer and OnReward, which keep the server dictionary in `online`; while it
 * is set, Current, Class, Running, Row and the bracket display read it instead of the local
 * fields. All state is static and shared by the dialog callbacks, and Refresh redraws from it only
 * while the dialog is open. A second window lists each class's rewards by rank.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // GT CHAMPIONSHIP. Four classes, each a four-stage tournament of sixteen drivers: a time-attack
    // preliminary where the eight best laps go on, quarter-final heats of four with two through,
    // two semi-final rounds with the top two on points, and the two-car final.
    //
    // Each round is a practice race against the player's heat; drivers outside it are settled by
    // their skill. Lap times come from the race result; a driver without one gets a simulated lap.
    public static class Tournament
    {
        private const int Dialog = 1010000;
        /// <summary>
        /// Button ids of the four classes; the index into this array is the class number used by
        /// cls, ClassOpen, ClassNames and the reward tables.
        /// </summary>
        private static readonly string[] ClassButtons =
        {
            "ID_TOUR_LOBBY_CH_ROOKIE", "ID_TOUR_LOBBY_CH_TOUR_B", "ID_TOUR_LOBBY_CH_TOUR_A", "ID_TOUR_LOBBY_CH_MASTER"
        };
        private static readonly string[] ClassNames = { "Rookie", "Touring B", "Touring A", "GT Master" };
        /// <summary>
        /// Text keys for the stage names, indexed by (int)Stage, so Stage.Over has no entry and
        /// callers index it only while a stage is running or after clamping to 3.
        /// </summary>
        private static readonly string[] StageText = { "11492", "11493", "11494", "11495" };
        private static readonly string[] Steps =
        {
            "ID_TOUR_LOBBY_STEP_1", "ID_TOUR_LOBBY_STEP_2", "ID_TOUR_LOBBY_STEP_SEMI_FINAL", "ID_TOUR_LOBBY_STEP_FINAL"
        };

        /// <summary>
        /// The order matters: Finish and OnRaceDone do arithmetic on the enum values, and the
        /// online stageIndex is clamped to 0..4 and cast straight into it.
        /// </summary>
        public enum Stage { Preliminaries, QuarterFinals, SemiFinals, Final, Over }

        /// <summary>
        /// The open bracket dialog; null or a destroyed object means closed, and Refresh then does
        /// nothing.
        /// </summary>
        static NuiView view;
        static CitySession session;
        /// <summary>
        /// The UiManager whose buttons are already bound, so reopening the dialog on the same
        /// manager does not register the handlers a second time.
        /// </summary>
        static UiManager hooked;

        /// <summary>
        /// -1 while no class has been entered locally; Running and the titles test for it.
        /// </summary>
        static int cls = -1;
        static Stage stage;
        /// <summary>
        /// 0 for the first semi-final round and 1 for the second; Next resets it.
        /// </summary>
        static int semiRound;
        /// <summary>
        /// The one track of the whole local championship, picked at random in Enter; null when the
        /// city has no tracks, which stops Row from starting a race.
        /// </summary>
        static RaceTrack track;
        /// <summary>
        /// 0 until the final is run, then 1 for the champion or 2 for the runner-up.
        /// </summary>
        static int finalPlace;

        // ---- ONLINE TOURNAMENT -----------------------------------------------------------------

        static Dictionary<string, object> online;  // the server bracket; null when playing locally

        /// <summary>
        /// The server stage index is clamped so a value outside 0..4 still maps to a valid enum
        /// member.
        /// </summary>
        public static Stage Current => online != null
            ? (Stage)Mathf.Clamp(MiniJson.I(online, "stageIndex", 0), 0, 4) : stage;
        public static int Class => online != null ? MiniJson.I(online, "class", 0) : cls;

        public static IReadOnlyList<Entrant> Field => field;

        /// <summary>
        /// Online, a missing "state" compares unequal to "over" and so counts as running.
        /// </summary>
        public static bool Running => online != null
            ? MiniJson.S(online, "state", null) != "over"
            : cls >= 0 && stage != Stage.Over;

        // The server's bracket, drawn into this dialog.
        public static Dictionary<string, object> OnlineState => online;

        /// <summary>
        /// Stores the server bracket and redraws; passing null drops back to the local bracket. A
        /// reply without a message keeps the previous help text.
        /// </summary>
        internal static void OnServer(Dictionary<string, object> t)
        {
            online = t;
            if (t != null && !string.IsNullOrEmpty(MiniJson.S(t, "message", null)))
                lastMessage = MiniJson.S(t, "message", null);
            Refresh();
        }

        internal static void OnReward(Dictionary<string, object> m)
        {
            // Stage reached on the same 0..4 scale as the local Finish, where 4 means champion.
            int reached = MiniJson.I(m, "reached", 0);
            var profile = PlayerProfile.Current;
            // TourBest only ever rises, so a weaker later result does not lower it.
            if (profile != null) profile.TourBest = Mathf.Max(profile.TourBest, reached);
            // Example: reached 4 with class 2 gives "Touring A class champion!" followed by the
            // reward amounts; the class index is clamped so an unexpected value cannot overrun
            // ClassNames.
            lastMessage = (reached >= 4
                ? ClassNames[Mathf.Clamp(MiniJson.I(m, "class", 0), 0, 3)] + " class champion!"
                : "Final rank " + Pvp.Ordinal(MiniJson.I(m, "rank", 0)) + ".")
                + $"  Reward: EXP {MiniJson.I(m, "exp", 0):N0}, Mito {MiniJson.I(m, "mito", 0):N0}.";
            ChatBox.System($"Exp. {MiniJson.I(m, "exp", 0):N0}  Mito. {MiniJson.I(m, "mito", 0):N0}");
            // A missing "items" list is treated as empty, and only string entries are announced.
            foreach (string item in (MiniJson.L(m, "items") ?? new List<object>()).OfType<string>())
                ChatBox.System("Obtained " + item + ".");
            Refresh();
        }
        static readonly List<Entrant> field = new List<Entrant>();
        /// <summary>
        /// The drivers of the last grid, with the player inserted first by Row; OnRaceDone uses it
        /// to tell who raced from who must be settled without a race.
        /// </summary>
        static List<Entrant> heat = new List<Entrant>();
        /// <summary>
        /// Help text shown under the bracket; Refresh falls back to a prompt when it is empty and
        /// no class is chosen.
        /// </summary>
        static string lastMessage = "";

        /// <summary>
        /// One driver of the local field. BestLap is in seconds and only set after the
        /// preliminaries; Points count only within the semi-finals; Out marks elimination and is
        /// never cleared until the field is rebuilt.
        /// </summary>
        public sealed class Entrant
        {
            public PvpMember Member;
            public float BestLap;
            public int Points;
            public bool Out;
        }

        // The player's own entry, wherever the rounds have put it.
        static Entrant Me => field.FirstOrDefault(e => e.Member.Me);

        // The class has to be reachable with the player's car and level.
        public static bool ClassOpen(int c)
        {
            // Grade of the player's current car and level, with level 1 when no profile is loaded.
            int grade = Pvp.CarGrade();
            int level = PlayerProfile.Current?.Level ?? 1;
            switch (c)
            {
                case 0:  // Rookie, up to the configured level cap
                    return level <= Pvp.Config("MaxBattle3XLevel", 40);
                case 1:  // Touring B, CarGrade 6 or below
                    return grade <= 6;
                case 2:  // Touring A, CarGrade 8 or below
                    return grade <= 8;
                default: // GT Master is always open
                    return true;
            }
        }

        /// <summary>
        /// Relies on Unity's object-to-bool conversion, so a destroyed dialog counts as closed.
        /// </summary>
        public static bool IsOpen => view;
        public static NuiView View => view;

        const int RewardDialog = 4510000;
        static NuiView rewards;   // the rewards of a class, one tab per class

        public static void Open(CitySession s)
        {
            // A "Tournament" config value of 0 turns the feature off and shows the lobby's
            // unavailable message instead.
            if (Pvp.Config("Tournament", 1) == 0) { PvpLobby.Unavailable(); return; }
            // Falls back to the lobby's session when none is passed, so OnRaceDone can reopen the
            // dialog with the stored session.
            session = s ? s : PvpLobby.Session;
            var ui = UiManager.Instance;
            if (!ui) return;
            // The PvP lobby is closed and frozen while the bracket is up; Close unfreezes or
            // reopens it.
            PvpLobby.Close();
            if (!view) view = ui.Open(Dialog);
            if (!view) return;
            PvpLobby.Freeze(true);

            // The close button goes back to the PvP lobby.
            if (hooked != ui)
            {
                hooked = ui;
                // Closing from the button returns to the PvP lobby rather than just hiding the
                // dialog.
                ui.On("ID_TOUR_LOBBY_CH_CLOSE", _ => Close(true));
                for (int c = 0; c < ClassButtons.Length; c++)
                {
                    // Copies the loop variable so each lambda captures its own class number
                    // instead of the final value of c.
                    int cc = c;
                    ui.On(ClassButtons[c], _ => Enter(cc));
                }
                // Ten bracket rows, each reachable through four control prefixes with a two-digit
                // suffix, such as ID_TOUR_LOBBY_TITLE_03 for row 3.
                for (int r = 0; r < 10; r++)
                {
                    int row = r;
                    foreach (string prefix in new[] { "ID_TOUR_LOBBY_TITLE_", "ID_TOUR_LOBBY_SINGLEMODE_",
                                                      "ID_TOUR_LOBBY_TEAMMODE_", "ID_TOUR_LOBBY_JOINGAME_" })
                        ui.On($"{prefix}{r:00}", _ => Row(row));
                }
                // STATE_BTN / VIEW_MYINFO_BTN: the player's tournament summary in a dialog.
                foreach (string info in new[] { "ID_TOUR_LOBBY_STATE_BTN", "ID_TOUR_LOBBY_VIEW_MYINFO_BTN" })
                    ui.On(info, _ => UiPopup.Message(Summary(), null));

                // VIEW_PASS_BTN opens the rewards window, one tab per tournament class.
                ui.On("ID_TOUR_LOBBY_VIEW_PASS_BTN", _ => OpenRewards(cls >= 0 ? cls : 3));
                // The rewards window's buttons are bound here too, since both dialogs share the
                // same UiManager.
                ui.On("ID_TOUR_REWARD_CLOSE", _ => CloseRewards());
                for (int i = 0; i < RewardTabs.Length; i++)
                {
                    int c = i;
                    ui.On($"ID_TOUR_REWARD_{RewardTabs[i]}_BTN", _ => OpenRewards(c));
                    ui.On($"ID_TOUR_REWARD_{RewardTabs[i]}_TAB", _ => OpenRewards(c));
                }
            }
            // Hides every child whose id contains one of these fragments, including inactive ones;
            // this runs on each open, not only on the first binding.
            foreach (var child in view.GetComponentsInChildren<NuiControlView>(true))
            {
                string id = child.Data.IdName ?? "";
                if (id.Contains("CHAT") || id.Contains("ARROW") || id.Contains("CLICKIMAGE")
                    || id.Contains("VIEWLINE") || id.Contains("CHARGE") || id.Contains("TABKEY")
                    || id.Contains("OBSERVE") || id.Contains("SECRET") || id.Contains("NOGATE")
                    || id.Contains("_PREV") || id.Contains("_NEXT"))
                    child.gameObject.SetActive(false);
            }
            // Online, the server bracket is requested on each open, and the answer arrives through
            // OnServer; Refresh below first draws whatever state is already held.
            if (OnlineSession.Active)
            {
                OnlineRace.Listen();
                OnlineSession.Instance.Net.Request("tour.state", null, r =>
                {
                    if (MiniJson.B(r, "ok")) OnServer(MiniJson.O(r, "tour"));
                });
            }
            Refresh();
        }

        public static void Close(bool toLobby)
        {
            var ui = UiManager.Instance;
            // When no UiManager exists the dialog object is destroyed directly so it does not
            // linger.
            if (view) { if (ui) ui.Close(view); else Object.Destroy(view.gameObject); }
            view = null;
            // Returning to the lobby needs a session; otherwise the lobby is only unfrozen.
            if (toLobby && session) PvpLobby.Open(session);
            else PvpLobby.Freeze(false);
        }

        // Entering a class sets up its sixteen-driver field; online, the server signs the player up.
        // Entering while another class runs only tells which one; the same class re-shows the bracket.

        public static void Enter(int c)
        {
            // Online, class limits and the running check are left to the server, which answers
            // with the bracket or an error shown in a popup.
            if (OnlineSession.Active)
            {
                var s = session ? session : PvpLobby.Session;
                // The candidate track keys of the current city, or "cras" without a session, go
                // with the sign-up.
                var keys = Pvp.MapList(s ? s.City : "cras", 0, 5).Select(Pvp.TrackKey).Cast<object>().ToList();
                OnlineRace.Listen();
                OnlineSession.Instance.Net.Request("tour.enter",
                    new Dictionary<string, object> { ["class"] = c, ["tracks"] = keys }, r =>
                {
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(MiniJson.S(r, "error", null), null); return; }
                    OnServer(MiniJson.O(r, "tour"));
                });
                return;
            }
            // With cls at -1 Running is false, so this branch only fires while another class is in
            // progress.
            if (Running && c != cls) { UiPopup.Message("You are entered in the " + ClassNames[cls] + " class.", null); return; }
            if (Running) { Refresh(); return; }
            if (!ClassOpen(c)) { UiPopup.Message("Your car or level does not meet the " + ClassNames[c] + " class limits.", null); return; }

            // Starts a fresh championship: stage, semi round, final place and field are all reset
            // before the drivers are added.
            cls = c;
            stage = Stage.Preliminaries;
            semiRound = 0;
            finalPlace = 0;
            field.Clear();

            var profile = PlayerProfile.Current;
            var gt = new PvpRoom();
            gt.ResetSlots();
            // The player's own entry, marked Me and Ready; Me, Row and OnRaceDone find it by that
            // flag.
            field.Add(new Entrant { Member = new PvpMember { Id = 1, Name = profile?.Name ?? "Driver", Level = profile?.Level ?? 1, Me = true, Ready = true } });
            // Fifteen AI drivers join the player to make the sixteen the stages count on (eight
            // through, then four, then two).
            for (int i = 0; i < 15; i++)
            {
                var ai = Pvp.NewAi(gt, profile?.Level ?? 1);
                // Harder classes raise the AI skill by 0.02 per class index within 0.8..0.99; for
                // example 0.85 in GT Master (3) becomes 0.91, while 0.98 would stop at 0.99.
                ai.Skill = Mathf.Clamp(ai.Skill + 0.02f * c, 0.8f, 0.99f);
                gt.Members.Add(ai);
                field.Add(new Entrant { Member = ai });
            }

            var tracks = Pvp.MapList(session ? session.City : "cras", 0, 5);
            // A random track of the list, kept for every stage of this championship.
            track = tracks.Count > 0 ? tracks[Random.Range(0, tracks.Count)] : null;
            lastMessage = Pvp.Text("11538");
            Refresh();
        }

        // The bracket window.

        static void Refresh()
        {
            if (!view) return;
            // The server bracket, when present, replaces the whole local drawing.
            if (online != null) { RefreshOnline(); return; }
            // The steps light up at the stage reached; classes that cannot be entered show as closed.
            for (int i = 0; i < ClassButtons.Length; i++)
            {
                var btn = view.Control(ClassButtons[i]);
                // A class button is usable only when its limits are met and no other class is
                // running; the _CLOSE overlay shows exactly where it is not.
                if (btn) { btn.Selected = i == cls; btn.Interactable = ClassOpen(i) && (!Running || i == cls); }
                view.SetVisible(ClassButtons[i] + "_CLOSE", !ClassOpen(i) || (Running && i != cls));
            }
            for (int i = 0; i < Steps.Length; i++)
            {
                var step = view.Control(Steps[i]);
                // Only the current stage's step is selected, and none once the championship is
                // over.
                if (step) { step.Selected = Running && (int)stage == i; step.Interactable = true; }
            }
            // The second quarter-final is shown only during the quarter-finals.
            view.SetVisible("ID_TOUR_LOBBY_VIEW_STEP2_1", Running && stage == Stage.QuarterFinals);
            view.SetVisible("ID_TOUR_LOBBY_VIEW_STEP2_2", false);

            // Rows returns nothing when not running, so all ten slots are hidden then.
            var rows = Rows();
            for (int i = 0; i < 10; i++)
            {
                bool on = i < rows.Count;
                string n = i.ToString("00");
                view.SetVisible("ID_TOUR_LOBBY_SINGLEMODE_" + n, on);
                view.SetVisible("ID_TOUR_LOBBY_TEAMMODE_" + n, false);
                view.SetVisible("ID_TOUR_LOBBY_JOINGAME_" + n, false);
                Label("ID_TOUR_LOBBY_TITLE_" + n, on, on ? rows[i].Name : "");
                Label("ID_TOUR_LOBBY_MAP_" + n, on, on ? rows[i].Map : "");
                Label("ID_TOUR_LOBBY_PLAYERCNT_" + n, on, on ? rows[i].Players : "");
                // The join button is shown for every listed row but enabled only for the player's
                // own heat.
                if (on) view.SetEnabled("ID_TOUR_LOBBY_SINGLEMODE_" + n, rows[i].Playable);
            }

            string title = cls >= 0 ? ClassNames[cls] : "GT Championship";
            view.SetText("ID_TOUR_LOBBY_TITLE1", title + " Class Match Information");
            // Shows "Finished" after a championship, "-" before any, otherwise the stage name.
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT1", !Running ? (cls >= 0 ? "Finished" : "-") : Pvp.Text(StageText[(int)stage]));
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT2", track != null ? Pvp.TrackName(track) : "-");
            // The round counter is shown only in the semi-finals, as 1/2 or 2/2.
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT3", stage == Stage.SemiFinals ? $"Round {semiRound + 1} / 2" : "-");
            // Counts drivers not yet out, such as 16, then 8, 4 and 2 as the stages pass.
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT4", $"{field.Count(e => !e.Out)} Players");

            view.SetText("ID_TOUR_LOBBY_TITLE2", Running ? Pvp.Text(StageText[(int)stage]) + " Winning Requirements" : "Result");
            view.SetText("ID_TOUR_LOBBY_T2_TXT1", Requirement());
            var me = Me;
            view.SetText("ID_TOUR_LOBBY_T3_LEFT_TXT1", "Best lap");
            // BestLap stays 0 until the preliminaries are done, which shows as the dashed
            // placeholder.
            view.SetText("ID_TOUR_LOBBY_T3_RIGHT_TXT1", me != null && me.BestLap > 0 ? Pvp.Time(me.BestLap).Trim() : "--:--.---");
            view.SetText("ID_TOUR_LOBBY_T3_LEFT_TXT2", stage == Stage.SemiFinals ? "Points" : "Status");
            // Points in the semi-finals; otherwise Out, In while running, or Champion after a won
            // final.
            view.SetText("ID_TOUR_LOBBY_T3_RIGHT_TXT2", me == null ? "-" : stage == Stage.SemiFinals ? me.Points.ToString() : me.Out ? "Out" : Running ? "In" : finalPlace == 1 ? "Champion" : "-");
            view.SetText("ID_TOUR_LOBBY_T3_HELP_TXT", string.IsNullOrEmpty(lastMessage)
                ? (cls < 0 ? "Choose a class to enter the GT Championship." : "") : lastMessage);
        }

        // The bracket the server dealt out: each class's own heats, stepped by ID_TOUR_LOBBY_STEP_*.
        static void RefreshOnline()
        {
            var t = online;
            int c = MiniJson.I(t, "class", 0);
            // Clamped stage index; StageText lookups below also cap it at 3 since Over has no
            // text.
            int s = Mathf.Clamp(MiniJson.I(t, "stageIndex", 0), 0, 4);
            // "signup" and "over" are separate server states; in either, no stage step is
            // highlighted.
            bool signup = MiniJson.S(t, "state", null) == "signup";
            bool over = MiniJson.S(t, "state", null) == "over";

            for (int i = 0; i < ClassButtons.Length; i++)
            {
                var btn = view.Control(ClassButtons[i]);
                // Online, other classes can only be chosen once the server bracket is over.
                if (btn) { btn.Selected = i == c; btn.Interactable = over || i == c; }
                view.SetVisible(ClassButtons[i] + "_CLOSE", !over && i != c);
            }
            for (int i = 0; i < Steps.Length; i++)
            {
                var step = view.Control(Steps[i]);
                if (step) { step.Selected = !signup && !over && s == i; step.Interactable = true; }
            }

            var track = MiniJson.O(t, "track");
            // The map label uses the same format text as the local rows, filled with the server
            // track's translated name.
            string map = track != null ? Pvp.Text("10243", Pvp.Text(MiniJson.S(track, "name", null))) : "";
            // Heats missing or of the wrong type count as none; at most ten are drawn.
            var heats = (MiniJson.L(t, "heats") ?? new List<object>())
                .OfType<Dictionary<string, object>>().ToList();
            for (int i = 0; i < 10; i++)
            {
                bool on = i < heats.Count;
                string n = i.ToString("00");
                view.SetVisible("ID_TOUR_LOBBY_SINGLEMODE_" + n, on);
                view.SetVisible("ID_TOUR_LOBBY_TEAMMODE_" + n, false);
                view.SetVisible("ID_TOUR_LOBBY_JOINGAME_" + n, false);
                if (!on) { Label("ID_TOUR_LOBBY_TITLE_" + n, false, ""); Label("ID_TOUR_LOBBY_MAP_" + n, false, ""); Label("ID_TOUR_LOBBY_PLAYERCNT_" + n, false, ""); continue; }
                var h = heats[i];
                var names = (MiniJson.L(h, "names") ?? new List<object>()).OfType<string>().ToList();
                // Final heats are titled by their drivers' names; others by stage and heat number,
                // marked when done.
                string title = s == 3
                    ? "Final: " + string.Join(" vs ", names)
                    : $"{Pvp.Text(StageText[Mathf.Min(s, 3)])} - Heat {i + 1}" + (MiniJson.B(h, "done") ? " (done)" : "");
                Label("ID_TOUR_LOBBY_TITLE_" + n, true, title);
                Label("ID_TOUR_LOBBY_MAP_" + n, true, map);
                // Shows the heat's driver count on both sides, for example "( 4/ 4)" for four
                // names.
                Label("ID_TOUR_LOBBY_PLAYERCNT_" + n, true, $"({names.Count,2}/{names.Count,2})");
                // Only a heat the server marks as the player's and not yet done can be entered.
                view.SetEnabled("ID_TOUR_LOBBY_SINGLEMODE_" + n, MiniJson.B(h, "mine") && !MiniJson.B(h, "done"));
            }

            // Live drivers are those whose entrant entry lacks a true "out".
            int alive = (MiniJson.L(t, "entrants") ?? new List<object>()).OfType<Dictionary<string, object>>()
                .Count(e => !MiniJson.B(e, "out"));
            view.SetText("ID_TOUR_LOBBY_TITLE1", ClassNames[Mathf.Clamp(c, 0, 3)] + " Class Match Information");
            // signupIn is read in milliseconds and shown rounded up to whole seconds, so 2500
            // shows as 3 s.
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT1", signup ? $"Sign-up ({Mathf.CeilToInt((float)MiniJson.N(t, "signupIn", 0) / 1000f)} s)"
                : over ? "Finished" : Pvp.Text(StageText[Mathf.Min(s, 3)]));
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT2", track != null ? Pvp.Text(MiniJson.S(track, "name", null)) : "-");
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT3", s == 2 ? $"Round {MiniJson.I(t, "round", 0) + 1} / 2" : "-");
            view.SetText("ID_TOUR_LOBBY_T1_RIGHT_TXT4", $"{alive} Players");
            view.SetText("ID_TOUR_LOBBY_TITLE2", over ? "Result" : Pvp.Text(StageText[Mathf.Min(s, 3)]) + " Winning Requirements");
            view.SetText("ID_TOUR_LOBBY_T2_TXT1", signup ? "Waiting for drivers to enter"
                : s == 3 ? "Win the final" : s == 2 ? "Top 2 on points (2 rounds)"
                : s == 1 ? "Top 2 of each heat go through" : s == 0 ? "The 8 best laps go through" : "-");
            // The player's server entry is the one flagged "me"; none means the player is not
            // entered, and the status shows "-".
            var me = (MiniJson.L(t, "entrants") ?? new List<object>()).OfType<Dictionary<string, object>>()
                .FirstOrDefault(e => MiniJson.B(e, "me"));
            view.SetText("ID_TOUR_LOBBY_T3_LEFT_TXT1", "Best lap");
            view.SetText("ID_TOUR_LOBBY_T3_RIGHT_TXT1",
                me != null && MiniJson.N(me, "lap", 0) > 0 ? Pvp.Time((float)MiniJson.N(me, "lap", 0)).Trim() : "--:--.---");
            view.SetText("ID_TOUR_LOBBY_T3_LEFT_TXT2", s == 2 ? "Points" : "Status");
            view.SetText("ID_TOUR_LOBBY_T3_RIGHT_TXT2", me == null ? "-" : s == 2 ? MiniJson.I(me, "points", 0).ToString()
                : MiniJson.B(me, "out") ? "Out" : "In");
            view.SetText("ID_TOUR_LOBBY_T3_HELP_TXT", lastMessage);
        }

        /// <summary>
        /// The winning condition of the current local stage; after the championship it reports the
        /// outcome instead.
        /// </summary>
        static string Requirement()
        {
            switch (stage)
            {
                case Stage.Preliminaries: return "The 8 best laps go through";
                case Stage.QuarterFinals: return "Top 2 of each heat go through";
                case Stage.SemiFinals: return "Top 2 on points (2 rounds)";
                case Stage.Final: return "Win the final";
                default: return finalPlace == 1 ? "Champion!" : "Eliminated";
            }
        }

        /// <summary>
        /// Hides the control and only writes text when it is shown.
        /// </summary>
        static void Label(string id, bool on, string text)
        {
            view.SetVisible(id, on);
            if (on) view.SetText(id, text);
        }

        // The rows of the current round of the player's own class.

        static List<(string Name, string Map, string Players, bool Playable)> Rows()
        {
            var rows = new List<(string, string, string, bool)>();
            if (!Running) return rows;
            // Every row shows the same championship track.
            string map = track != null ? Pvp.Text("10243", Pvp.TrackName(track)) : "";
            var left = field.Where(e => !e.Out).ToList();
            switch (stage)
            {
                case Stage.Preliminaries:
                    rows.Add(("Preliminaries - Time Attack", map, $"({left.Count,2}/16)", true));
                    break;
                case Stage.QuarterFinals:
                    // Two quarter-final heats of four drivers; the player is in the first of them.
                    rows.Add(("Quarter-finals 1", map, "( 4/ 4)", true));
                    // The second quarter-final row is listed for show only; its heat is settled by
                    // skill in OnRaceDone and cannot be joined.
                    rows.Add(("Quarter-finals 2", map, "( 4/ 4)", false));
                    break;
                case Stage.SemiFinals:
                    rows.Add(($"Semi-finals - Round {semiRound + 1}", map, "( 4/ 4)", true));
                    break;
                case Stage.Final:
                    // The rival is the first live driver other than the player in field order,
                    // which after the semi-finals is the only one left.
                    var rival = left.FirstOrDefault(e => !e.Member.Me);
                    rows.Add(("Final: " + Me?.Member.Name + " vs " + rival?.Member.Name, map, "( 2/ 2)", true));
                    break;
            }
            return rows;
        }

        // A class row pressed: put the round's field on the grid and enter the race it is held as.

        static void Row(int row)
        {
            // Online, only rows marked as the player's unfinished heat react, and the race is
            // requested from the server.
            if (online != null)   // the race belongs to the whole server, not to this client's bracket
            {
                var heats = (MiniJson.L(online, "heats") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
                if (row >= heats.Count || !MiniJson.B(heats[row], "mine") || MiniJson.B(heats[row], "done")) return;
                OnlineSession.Instance.Net.Request("tour.race", null, r =>
                {
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(MiniJson.S(r, "error", null), null); return; }
                    // A "waiting" reply means the heat's other drivers have not all asked to race
                    // yet.
                    if (MiniJson.B(r, "waiting"))
                    {
                        lastMessage = "Waiting for the other drivers of your heat...";
                        Refresh();
                    }
                });
                return;
            }
            // Locally only the first row is playable, and only while the player is still in.
            if (!Running || row != 0 || Me == null || Me.Out) return;
            var s = session ? session : PvpLobby.Session;
            // A race needs a session with a car and a championship track; otherwise a message is
            // shown and nothing starts.
            if (!s || !s.Car || track == null) { UiPopup.Message(Pvp.Text("10204"), null); return; }

            // The player's heat: three random rivals in the time attack, three in the quarter-finals,
            // every remaining driver in the semis, the one rival in the final.
            var left = field.Where(e => !e.Out).ToList();
            switch (stage)
            {
                case Stage.Preliminaries:
                    // Three random rivals race the preliminaries; everyone else's lap is simulated
                    // afterwards.
                    heat = left.Where(e => !e.Member.Me).OrderBy(_ => Random.value).Take(3).ToList();
                    break;
                case Stage.QuarterFinals:
                    // The first three live rivals in field order form the player's quarter-final
                    // heat, not a random draw.
                    heat = left.Where(e => !e.Member.Me).Take(3).ToList();
                    break;
                case Stage.SemiFinals:
                    // After the quarter-finals four drivers are left, so the semi-final grid holds
                    // the player and all three others.
                    heat = left.Where(e => !e.Member.Me).ToList();
                    break;
                default:
                    heat = left.Where(e => !e.Member.Me).Take(1).ToList();
                    break;
            }
            // The player is always first in the heat list, which the grid order below relies on.
            heat.Insert(0, Me);

            var gridRoom = new PvpRoom { Title = "GT Championship", Max = 8, Arena = 5, Track = track, MapFlags = 36, Practice = true };
            gridRoom.ResetSlots();
            for (int i = 0; i < heat.Count; i++)
            {
                var m = heat[i].Member;
                m.Ready = true;
                // Slots are filled in reverse, so with a heat of four the player takes slot 3 and
                // the rivals slots 2, 1 and 0.
                gridRoom.Add(m, heat.Count - 1 - i);
            }
            // The player hosts the practice room.
            gridRoom.HostId = Me.Member.Id;

            // The bracket is closed before the race; OnRaceDone, or a failed start, reopens it.
            if (view) { UiManager.Instance.Close(view); view = null; }
            PvpLobby.Freeze(false);
            // When StartRoom returns false the race never starts, so the bracket is shown again.
            if (!RaceMission.StartRoom(gridRoom, s, OnRaceDone)) Open(s);
        }

        // Called once the round's race is over. Lap times come from the result; a driver without
        // one gets a simulated lap.

        public static void OnRaceDone(PvpRaceResult r)
        {
            // A missing result or a finished championship just reopens the bracket without
            // scoring.
            if (!Running || r == null) { Open(session); return; }
            // Entries are keyed by driver name, so names in one result must be distinct or
            // ToDictionary throws.
            var byName = r.Entries.ToDictionary(e => e.Name, e => e);
            // A driver's lap is the result's best lap for the player, otherwise total time divided
            // by the lap count; for example 180 s over 3 laps gives 60 s. Unplaced or missing
            // drivers return 0.
            float LapOf(Entrant e) => byName.TryGetValue(e.Member.Name, out var x) && x.Place > 0
                ? (r.BestLap > 0 && x.Me ? r.BestLap : x.Time / Mathf.Max(1, track.Laps)) : 0f;
            // Local wrapper so the heat can be sorted by finishing place with OrderBy(Place).
            int Place(Entrant e) => Tournament.Place(r, e);

            switch (stage)
            {
                case Stage.Preliminaries:
                    foreach (var e in field)
                    {
                        // Drivers outside the heat, and heat drivers with no usable lap, get a
                        // simulated lap.
                        float lap = heat.Contains(e) ? LapOf(e) : 0f;
                        e.BestLap = lap > 0 ? lap : Simulated(e);
                    }
                    // Lower lap times rank first; places 9 to 16 are marked out.
                    var ranked = field.OrderBy(e => e.BestLap).ToList();
                    for (int i = 0; i < ranked.Count; i++) ranked[i].Out = i >= 8;
                    // The player's 1-based rank among the sixteen.
                    int mine = ranked.IndexOf(Me) + 1;
                    lastMessage = "Your best lap ranked " + Pvp.Ordinal(mine) + " of 16.";
                    Next(Stage.QuarterFinals);
                    break;

                case Stage.QuarterFinals:
                    // The player's heat is ranked by finishing place and the top two stay in.
                    var q = heat.OrderBy(Place).ToList();
                    for (int i = 0; i < q.Count; i++) q[i].Out = i >= 2;
                    // The other four live drivers are ranked by skill plus up to ±0.05 noise, so
                    // two drivers 0.02 apart can swap; the top two go through.
                    var rest = field.Where(e => !e.Out && !heat.Contains(e)).OrderByDescending(e => e.Member.Skill + Random.Range(-0.05f, 0.05f)).ToList();
                    for (int i = 0; i < rest.Count; i++) rest[i].Out = i >= 2;
                    lastMessage = Me.Out ? "Eliminated in the quarter-finals." : "Through to the semi-finals (" + Pvp.Ordinal(Place(Me)) + " in your heat).";
                    Next(Stage.SemiFinals);
                    break;

                case Stage.SemiFinals:
                    // Both semi-final rounds race the same four drivers; points accumulate across
                    // the two rounds.
                    var s = heat.OrderBy(Place).ToList();
                    // With four drivers this awards 4, 3, 2 and 1, so a driver can collect at most
                    // 8 over both rounds.
                    for (int i = 0; i < s.Count; i++) s[i].Points += 4 - i;   // 4, 3, 2, 1 points by place
                    // The first round only records points; the stage stays in the semi-finals for
                    // a second race.
                    if (semiRound == 0)
                    {
                        semiRound = 1;
                        lastMessage = $"Round 1: {Pvp.Ordinal(Place(Me))}, {Me.Points} points.";
                    }
                    else
                    {
                        // Ties on points are broken by the second round's finishing place.
                        var fin = field.Where(e => !e.Out).OrderByDescending(e => e.Points).ThenBy(Place).ToList();
                        for (int i = 0; i < fin.Count; i++) fin[i].Out = i >= 2;
                        lastMessage = Me.Out ? $"Eliminated in the semi-finals ({Me.Points} points)." : $"Through to the final with {Me.Points} points.";
                        Next(Stage.Final);
                    }
                    break;

                case Stage.Final:
                    // Any place other than first counts as runner-up.
                    finalPlace = Place(Me) == 1 ? 1 : 2;
                    lastMessage = finalPlace == 1 ? ClassNames[cls] + " class champion!" : "Runner-up in the final.";
                    // Reached 4 for the champion and 3 for the runner-up; Finish sets the stage to
                    // Over, so the check below is skipped.
                    Finish(4 - (finalPlace == 1 ? 0 : 1));
                    break;
            }

            // Next has already moved to the following stage, so one less is the stage reached: out
            // in the preliminaries gives 0, in the quarter-finals 1, in the semi-finals 2.
            if (Me.Out && stage != Stage.Over) Finish((int)stage - 1);
            // Reopens the bracket with the stored session, showing the new stage or the result.
            Open(session);
        }

        /// <summary>
        /// Finishers sort by place; unplaced entries come after them at 50 plus their list index,
        /// and drivers missing from the result last at 99.
        /// </summary>
        static int Place(PvpRaceResult r, Entrant e)
        {
            var x = r.Entries.FirstOrDefault(y => y.Name == e.Member.Name);
            if (x == null) return 99;
            return x.Place > 0 ? x.Place : 50 + r.Entries.IndexOf(x);
        }

        // A driver who did not race this round gets a lap simulated from their skill.
        static float Simulated(Entrant e)
        {
            // Speed is 30 times skill, varied by ±5%; for skill 0.9 that is about 27.
            float speed = 30f * e.Member.Skill * Random.Range(0.95f, 1.05f);
            // Lap time is track length over speed, with 3000 when there is no track and speed at
            // least 5; for example 3000 / 27 is about 111 s.
            return (track != null ? track.Length : 3000f) / Mathf.Max(5f, speed);
        }

        static void Next(Stage s)
        {
            stage = s;
            // Points matter only within the semi-finals, so each stage starts from zero.
            foreach (var e in field) e.Points = 0;
            semiRound = 0;
        }

        // EXP and Mito grow with the stage reached and the class; the class's reward group is
        // picked by the rank the stage reached stands for.
        static void Finish(int reached)
        {
            // The championship ends here whether it was won or lost.
            stage = Stage.Over;
            var p = PlayerProfile.Current;
            // Without a profile nothing is paid, though the stage is already Over.
            if (p == null) return;
            // Rewards by stage reached, index 0 to 4.
            int[] exp = { 200, 500, 1000, 2000, 4000 };
            int[] mito = { 1000, 3000, 6000, 12000, 25000 };
            // Class multipliers 1, 1.5, 2 and 3; for example Touring A reaching the semi-finals
            // gets 1000 × 2 = 2000 EXP and 6000 × 2 = 12000 Mito.
            float f = new[] { 1f, 1.5f, 2f, 3f }[Mathf.Clamp(cls, 0, 3)];
            int r = Mathf.Clamp(reached, 0, 4);
            long e = (long)(exp[r] * f), m = (long)(mito[r] * f);
            // Records the best stage reached, never lowering it.
            p.TourBest = Mathf.Max(p.TourBest, r);

            // Champion, runner-up, the semi-finalists, the quarter-finalists, else the rest of the sixteen.
            int rank = r >= 4 ? 1 : r == 3 ? 2 : r == 2 ? 3 : r == 1 ? 5 : 9;
            // Rank 1, 2, 3, 5 or 9 picks the reward bracket; rows without an item, or of type
            // RewardGroup, are skipped.
            foreach (var row in RewardsFor(cls, rank).Where(x => !string.IsNullOrEmpty(x.Item) && x.Type != "RewardGroup")
                     .ToList())
            {
                // Each item is given at least once, even when its row count is 0.
                p.Give(row.Item, Mathf.Max(1, row.Count));
                ChatBox.System("Obtained " + row.Desc + ".");
            }

            // The local closure adds the EXP and Mito and reports the level-ups; the callback
            // appends the granted amounts to the help text and redraws.
            Progress.Reward("tournament", new Dictionary<string, object> { ["class"] = cls, ["reached"] = r }, () =>
            {
                int lv = p.Level;
                p.AddExp(e);
                p.Mito += m;
                return new Progress.Result { Ok = true, Exp = e, Mito = m, LevelUps = p.Level - lv };
            }, rr =>
            {
                if (rr.Ok)
                    lastMessage += string.Format("  Reward: EXP {0:N0}, Mito {1:N0}.", rr.Exp, rr.Mito);
                Refresh();
            });
        }

        /// <summary>
        /// Text for the summary popup: class, stage or "finished", and the live drivers, with their
        /// points during the semi-finals.
        /// </summary>
        static string Summary()
        {
            if (cls < 0) return "Choose a class to enter the GT Championship.";
            var names = field.Where(e => !e.Out).Select(e => e.Member.Name + (stage == Stage.SemiFinals ? $" ({e.Points})" : ""));
            return ClassNames[cls] + ": " + (Running ? Pvp.Text(StageText[(int)stage]) : "finished") + "\n" + string.Join(", ", names);
        }

        // Clears the championship state.
        public static void Reset()
        {
            // Puts everything back to the no-class state, also dropping any server bracket and
            // closing both windows without reopening the lobby.
            cls = -1;
            stage = Stage.Preliminaries;
            field.Clear();
            heat.Clear();
            lastMessage = "";
            online = null;
            CloseRewards();
            if (view) Close(false);
        }

        // ---- rewards -------------------------------------------------------------------------

        static readonly string[] RewardTabs = { "ROOKIE", "TOURINGB", "TOURINGA", "GTMASTER" };
        /// <summary>
        /// Lower-case keys naming each class's reward groups, in the same order as RewardTabs and
        /// ClassNames.
        /// </summary>
        static readonly string[] RewardKeys = { "rookie", "touringb", "touringa", "gtmaster" };

        public static NuiView RewardView => rewards;

        // The reward bracket of a rank: 1st, 2nd, 3rd, 4th-8th, 9th-16th.
        public static string Bracket(int rank) => rank <= 1 ? "01" : rank == 2 ? "02" : rank == 3 ? "03"
            : rank <= 8 ? "0408" : "0916";

        /// <summary>
        /// Builds the reward group name from the class key, PvpTourRewardGm's letter and the rank
        /// bracket: rank 1, 2 and 3 give 01, 02 and 03, 4 to 8 give 0408, and 9 to 16 give 0916.
        /// </summary>
        public static List<Pvp.RewardRow> RewardsFor(int c, int rank) =>
            Pvp.RewardGroup("rw_gtc_" + RewardKeys[Mathf.Clamp(c, 0, 3)] + "_" + PvpTourRewardGm.Letter(c) + "_" + Bracket(rank));

        public static void OpenRewards(int c)
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            // Reuses an open rewards window so switching tabs only redraws it.
            if (!rewards) rewards = ui.Open(RewardDialog);
            if (!rewards) return;
            // The callback redraws the same class while the window is still open.
            PvpTourRewardGm.Attach(rewards, c, () => { if (rewards) OpenRewards(c); });
            // Both the tab button and its page are selected for the chosen class only.
            for (int i = 0; i < RewardTabs.Length; i++)
            {
                var tab = rewards.Control("ID_TOUR_REWARD_" + RewardTabs[i] + "_BTN");
                if (tab) tab.Selected = i == c;
                var page = rewards.Control("ID_TOUR_REWARD_" + RewardTabs[i] + "_TAB");
                if (page) page.Selected = i == c;
            }
            // Sixteen rank rows are filled, so ranks within one bracket, such as 4 to 8, show the
            // same items.
            for (int rank = 1; rank <= 16; rank++)
            {
                var rows = RewardsFor(c, rank);
                string p = rank.ToString("00");
                rewards.SetText("ID_TOUR_REWARD_" + p + "_TXT1", Pvp.Ordinal(rank));
                rewards.SetText("ID_TOUR_REWARD_" + p + "_TXT2", ClassNames[Mathf.Clamp(c, 0, 3)]);
                // Up to three items per rank, with "-" and a hidden icon for missing ones.
                for (int n = 0; n < 3; n++)
                {
                    bool on = n < rows.Count;
                    rewards.SetText($"ID_TOUR_REWARD_{p}_ITEM_NAME{n + 1}", on ? rows[n].Desc : "-");
                    // The icon id is tried both unpadded and zero-padded, and only controls that
                    // exist are set.
                    foreach (string img in new[] { $"ID_TOUR_REWARD_{rank}_ITEM_IMG{n + 1}",
                                                   $"ID_TOUR_REWARD_{p}_ITEM_IMG{n + 1}" })
                        if (rewards.Control(img)) EventUi.Icon(rewards, img, on ? rows[n].Item : null, on);
                }
            }
        }

        public static void CloseRewards()
        {
            var ui = UiManager.Instance;
            // Mirrors Close: destroys the window directly when no UiManager is left.
            if (rewards) { if (ui) ui.Close(rewards); else Object.Destroy(rewards.gameObject); }
            rewards = null;
        }
    }
}
