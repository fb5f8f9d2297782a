/*
 * Loads delivery jobs from the "arbeitclient.tdf" table, offers those a station can give on a
 * scrolling board, and runs the one job the player accepts. OpenBoard fills static board state
 * (the view, its jobs, row backgrounds and the selection) that Select, AcceptSelected and
 * CloseBoard all share. Accepting calls Begin on the service attached to the city session, and
 * Begin sets Active. From then on, Update times the run, checks the car against the next route
 * post, and hands off to Arrive, Fail or Abandon. Complete grades the time into a medal, saves the
 * record, pays through Progress.Reward and schedules Cleanup, which tears down every window and
 * the beacon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// ARBEIT deliveries. The job board sits at the delivery station.
    /// Pick a job: a route of arrival markers appears, and visiting each
    /// post in order completes it, grading your time into medals that pay
    /// Exp and Mito. One job at a time; Retry redoes it, restoring the
    /// player to the station facing the route.
    /// </summary>
    public sealed class DeliveryService : MonoBehaviour
    {
        /// <summary>
        /// Window ids passed to UiManager.Open and Find: the job board, the accepted-job window,
        /// the older play-info box and the clock.
        /// </summary>
        public const int BoardId = 2810000;
        public const int MyBoardId = 2820000;
        public const int InfoId = 790000;
        public const int ClockId = 820000;

        /// <summary>
        /// Active is set by Begin and cleared by Cleanup, so it marks the service with a job under
        /// way; Instance is set by Attach and cleared in OnDestroy.
        /// </summary>
        public static DeliveryService Active { get; private set; }
        public static DeliveryService Instance { get; private set; }

        public CitySession Session;
        public string City;
        public DeliveryJob Job { get; private set; }
        /// <summary>
        /// The job's posts resolved to map icons, in visiting order; Next indexes into this list.
        /// </summary>
        public List<CityMapInfo.Icon> Route { get; private set; } = new List<CityMapInfo.Icon>();
        /// <summary>
        /// Counts the posts reached; when it reaches Route.Count, Complete runs.
        /// </summary>
        public int Next { get; private set; }
        /// <summary>
        /// Seconds since Begin, advanced in Update only while running.
        /// </summary>
        public float Elapsed;
        /// <summary>
        /// Horizontal distance, as measured by MissionPosts.Flat, within which the car counts as at
        /// the next post.
        /// </summary>
        public float ArrivalRadius = 25f;
        /// <summary>
        /// The job fails once Elapsed exceeds the bronze time times this factor; a 90 s bronze time
        /// with factor 2 fails after 180 s.
        /// </summary>
        public float FailFactor = 2f;
        public bool Running { get { return running; } }
        bool running;

        NuiView info;
        NuiView clock;
        Text routeText;
        MissionBeacon beacon;
        /// <summary>
        /// Countdown to the next route-text redraw; RefreshRoute resets it to 0.25 s.
        /// </summary>
        float routeRefresh;
        /// <summary>
        /// Callback for the ShowDetail window, run at most once by DetailClosed.
        /// </summary>
        Action detailClosed;

        public static bool ShowRankOnFinish = true;

        /// <summary>Every known ARBEIT job. Jobs without any known post
        /// positions or a medal time are skipped, so the list only holds
        /// what the game can actually run.</summary>
        static List<DeliveryJob> jobs;
        public static List<DeliveryJob> Jobs
        {
            get
            {
                // Built on first access and cached; later reads return the same list without
                // rereading the table.
                if (jobs != null) return jobs;
                jobs = new List<DeliveryJob>();
                var rows = MissionTables.Read("arbeitclient.tdf");
                for (int r = 0; r < rows.Count; r++)
                {
                    var c = rows[r];
                    // Columns up to index 38 are read below, so shorter rows are skipped rather
                    // than indexed out of range.
                    if (c.Length < 39 || string.IsNullOrEmpty(c[0])) continue;
                    var j = new DeliveryJob
                    {
                        Index = r,
                        Id = c[0].Trim(),
                        MaxLevel = MissionTables.Int(c, 1),
                        Item = c[2],
                        StartPost = c[3].Trim(),
                        Title = c[4].Trim(),
                        Desc = c[5].Trim(),
                        Ment = c[6],
                    };
                    j.Kind = KindOf(j);
                    // Key is what records and FindJob use; EX jobs get an "ex_" prefix so their
                    // key differs from their bare Id.
                    j.Key = j.Kind == DeliveryJob.JobKind.Ex ? "ex_" + j.Id : j.Id;
                    j.Season = SeasonOf(j);
                    if (j.Kind != DeliveryJob.JobKind.Regular)
                    {
                        // Event and EX jobs name their post sequence explicitly.
                        for (int i = 8; i < 28 && j.Points.Count < 5; i++)
                        {
                            var p = c[i].Trim();
                            if (p.Length == 0 || j.Points.Contains(p)) continue;
                            // Keep only posts of the job's own city, so a
                            // miscaptured column can never send you across.
                            if (MissionPosts.CityOf(p) != MissionPosts.CityOf(j.StartPost)) continue;
                            if (MissionPosts.Find(p) == null) continue; // unverified
                            j.Points.Add(p);
                        }
                    }
                    else
                    {
                        // Post columns run until a blank, a repeat, or a post
                        // outside the first post's prefix.
                        var own = c[8].Trim();
                        // A first post containing "_y" yields a prefix without its last two
                        // characters; "a_y1" gives "a_", and later posts must start with it.
                        string prefix = own.Length > 2 && own.Contains("_y")
                            ? own.Substring(0, own.Length - 2) : null;
                        for (int i = 8; i < 28; i++)
                        {
                            var p = c[i].Trim();
                            // Unlike the event branch this breaks, so the first blank or repeated
                            // post ends the route.
                            if (p.Length == 0 || j.Points.Contains(p)) break;
                            if (prefix != null && !p.StartsWith(prefix)) break;
                            j.Points.Add(p);
                        }
                    }
                    // Three groups of three columns from 28, index 0 gold to 2 bronze: gold reads
                    // Exp/Mito/Time from 28-30, silver from 31-33, bronze from 34-36.
                    for (int m = 0; m < 3; m++)
                    {
                        j.Exp[m] = (int)MissionTables.Float(c, 28 + m * 3);
                        j.Mito[m] = (int)MissionTables.Float(c, 29 + m * 3);
                        j.Time[m] = MissionTables.Float(c, 30 + m * 3);
                    }
                    // Rewards for finishing without a medal, used by Complete when medal is 0.
                    j.ExpNone = (int)MissionTables.Float(c, 37);
                    j.MitoNone = (int)MissionTables.Float(c, 38);
                    // Time[2] is the bronze limit; Update's fail check also depends on it, so jobs
                    // without it are dropped.
                    if (j.Points.Count == 0 || j.Time[2] <= 0f) continue;
                    // Regular jobs need a level.
                    if (j.Kind == DeliveryJob.JobKind.Regular && j.MaxLevel <= 0) continue;
                    // The start post and every route post must resolve, since Begin and RestartAt
                    // look them up again.
                    if (MissionPosts.Find(j.StartPost) == null) continue;
                    if (j.Points.Any(p => MissionPosts.Find(p) == null)) continue;
                    jobs.Add(j);
                }
                return jobs;
            }
        }

        public static DeliveryJob FindJob(string key)
        {
            return Jobs.FirstOrDefault(j => j.Key == key);
        }

        /// <summary>
        /// Order matters: an id starting with "e" or "g", or an "[Event]" title, wins first, so id
        /// "e1" with a title ending " EX" is still Event; otherwise no level plus " EX" gives Ex, a
        /// positive level gives Regular, and anything left is Event.
        /// </summary>
        public static DeliveryJob.JobKind KindOf(DeliveryJob j)
        {
            if (j.Id.StartsWith("e") || j.Id.StartsWith("g") ||
                j.Title.StartsWith("[Event]")) return DeliveryJob.JobKind.Event;
            if (j.MaxLevel <= 0 && j.Title.EndsWith(" EX")) return DeliveryJob.JobKind.Ex;
            if (j.MaxLevel > 0) return DeliveryJob.JobKind.Regular;
            return DeliveryJob.JobKind.Event;
        }

        /// <summary>Event jobs belong to a seasonal programme. Identified by
        /// what they are - job ids - never by city.</summary>
        public static EventSeason SeasonOf(DeliveryJob j)
        {
            if (j.Kind != DeliveryJob.JobKind.Event) return EventSeason.None;
            if (j.Id.StartsWith("e_v_")) return EventSeason.Valentine;
            if (j.Id.StartsWith("g_event_autumn")) return EventSeason.Harvest;
            if (j.Id.StartsWith("a_halloween")) return EventSeason.Halloween;
            return EventSeason.None;
        }

        /// <summary>The jobs a station's board offers at a player level,
        /// regular jobs first. Seasonal jobs only while their season
        /// runs.</summary>
        public static List<DeliveryJob> JobsAt(string stationPost, int level)
        {
            // Filters by station, by level cap (MaxLevel 0 or less means no cap) and by running
            // season; OrderBy is stable, so table order holds within the regular and the other
            // group.
            return Jobs.Where(j => j.StartPost == stationPost
                && (j.MaxLevel <= 0 || level <= j.MaxLevel)
                && (j.Season == EventSeason.None || SeasonEvents.Is(j.Season)))
                .OrderBy(j => j.Kind == DeliveryJob.JobKind.Regular ? 0 : 1)
                .ToList();
        }

        // ---- board ----

        public static DeliveryService Attach(CitySession session, string city)
        {
            // Reuses a DeliveryService already on the session's object instead of adding a second
            // one, and makes it Instance.
            if (!session) return null;
            var svc = session.GetComponent<DeliveryService>();
            if (!svc) svc = session.gameObject.AddComponent<DeliveryService>();
            svc.Session = session;
            svc.City = city;
            Instance = svc;
            return svc;
        }

        /// <summary>
        /// Closing the board runs any pending board callback, and Cleanup removes this job's
        /// windows and beacon along with the object.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            CloseBoard();
            Cleanup();
        }

        public static bool BoardOpen
        {
            // True only while the stored view exists and the UI manager still reports it open.
            get { return board && UiManager.Instance && UiManager.Instance.IsOpen(board); }
        }

        /// <summary>
        /// Static board state: one board at a time, shared by the board methods and the click
        /// lambdas they register.
        /// </summary>
        static NuiView board;
        static List<DeliveryJob> boardJobs = new List<DeliveryJob>();
        /// <summary>
        /// One background per built row, in the same order as the list given to BuildRows; Select
        /// recolours them by index.
        /// </summary>
        static readonly List<Image> rowBacks = new List<Image>();
        static int selected;
        static Action boardClosed;
        static CityMapInfo.Icon boardStation;

        public static NuiView Board { get { return board; } }
        public static IReadOnlyList<DeliveryJob> BoardJobs { get { return boardJobs; } }
        public static int Selected { get { return selected; } }

        /// <summary>Open on the delivery station the player is near.
        /// `closed` runs when the board shuts (accept, close, or walk
        /// away), so a caller can defer other prompts until then.</summary>
        public static void OpenBoard(CitySession session, CityMapInfo.Icon station, Action closed = null)
        {
            // With a job already running, the board is replaced by that job's detail window, and
            // `closed` is passed on so the caller still gets it.
            if (Active)
            {
                Active.ShowDetail(closed);
                return;
            }
            if (ChaseMission.Active)
            {
                UiPopup.Message(MissionText.Get(Factions.DeliveryText("10621")), null);
                // Each refusal path runs `closed` itself, since no board will exist to run it
                // later.
                if (closed != null) closed();
                return;
            }
            if (RaceMission.Active || OnlineRace.Active || PatrolMission.Active
                || RushTime.Joined || (VirtualChase.Active && VirtualChase.Active.State == VirtualChase.Phase.Running))
            {
                UiPopup.Message(MissionText.Get(Factions.DeliveryText("10186")), null);
                if (closed != null) closed();
                return;
            }
            string refusal = QuestUnlocks.DeliveryRefusal(PlayerProfile.Current);
            if (refusal != null)
            {
                UiPopup.Message(refusal);
                if (closed != null) closed();
                return;
            }
            // A missing profile is treated as level 1 when choosing jobs.
            int playerLevel = PlayerProfile.Current?.Level ?? 1;
            var list = station == null ? new List<DeliveryJob>()
                : JobsAt(station.Id, playerLevel);
            if (list.Count == 0)
            {
                UiPopup.Message(MissionText.Get("10191"));
                if (closed != null) closed();
                return;
            }
            var ui = UiManager.Instance;
            // Runs the previous board's callback before the new one is stored; doing it after
            // would fire the new caller's callback at once.
            CloseBoard();
            boardJobs = list;
            boardClosed = closed;
            boardStation = station;
            selected = 0;
            board = ui.Open(BoardId);
            if (!board) return;
            PrepareList(board, "ID_ARBEIT_");
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE");
            ui.On("ID_ARBEIT_CLOSE", _ => { AudioLibrary.PlaySfx("sfx/SID_SYSWIN_DESTROY"); CloseBoard(); });
            BuildRows(board, "ID_ARBEIT_DESC", boardJobs, i => Select(i));
            // Accept reads the current `selected` when pressed, so it takes whichever row is
            // chosen then, not just row 0.
            MissionUi.Script(list[0].Ment, list[0].Title, true,
                () => AcceptSelected(session), CloseBoard);
            // Colours row 0 and fills the job panel and script for the first job.
            Select(0);
        }

        static void Select(int i)
        {
            if (!board || boardJobs.Count == 0) return;
            // Clamped so a stale index still names a real row.
            selected = Mathf.Clamp(i, 0, boardJobs.Count - 1);
            for (int r = 0; r < rowBacks.Count; r++)
                if (rowBacks[r])
                    // Row 0 ships this pale grey; the rest are transparent
                    // and only show it when selected.
                    rowBacks[r].color = r == selected
                        ? (Color)new Color32(200, 192, 176, 255)
                        : new Color(1f, 1f, 1f, 0.12f);
            var j = boardJobs[selected];
            ShowJob(board, "ID_ARBEIT_", j);
            MissionUi.ScriptLines(j.Ment, j.Title);
        }

        static void AcceptSelected(CitySession session)
        {
            // Rechecked at accept time because another activity may have started while the board
            // was open; this list also includes StepQuests, which OpenBoard does not check.
            if (boardJobs.Count == 0) return;
            var j = boardJobs[selected];
            if (Active)
            {
                UiPopup.Message(MissionText.Get("10185"));
                return;
            }
            if (ChaseMission.Active || RaceMission.Active || OnlineRace.Active
                || PatrolMission.Active
                || RushTime.Joined
                || (VirtualChase.Active && VirtualChase.Active.State == VirtualChase.Phase.Running)
                || StepQuests.Running(PlayerProfile.Current) != null)
            {
                UiPopup.Message(MissionText.Get(Factions.DeliveryText("10186")));
                return;
            }
            // The board shuts and its callback runs before the job starts.
            CloseBoard();
            // Uses the existing service if any, otherwise attaches one to the given session or
            // CitySession.Current.
            var svc = Instance ? Instance : Attach(session ? session : CitySession.Current, j.City);
            if (svc) svc.Begin(j);
        }

        public static void CloseBoard()
        {
            // Can be called with no board open; the callback is cleared before it runs, so it runs
            // at most once even if it calls CloseBoard again.
            MissionUi.CloseScript();
            if (board && UiManager.Instance)
                UiManager.Instance.Close(board);
            board = null;
            rowBacks.Clear();
            var closedCb = boardClosed;
            boardClosed = null;
            if (closedCb != null) closedCb();
        }

        /// <summary>The two lists of a board: the leading list's rows
        /// and a period toggle per list, `SHOWWEEK_RANKLIST` and
        /// siblings, wired once each. Shared by the offered jobs
        /// and the accepted job, which read alike.</summary>
        static void PrepareList(NuiView v, string p)
        {
            // The hall-of-fame banner and its medals are not used here.
            string[] halls = { "HALLOFFAME", "MEDAL_GOLD", "MEDAL_SILVER", "MEDAL_BRONZE" };
            foreach (var h in halls)
                v.SetVisible(p + h, false);
            // The week / month / entire toggles each show the ranking of
            // the job they belong to for their period.
            var ui = UiManager.Instance;
            string[] lists = { "SHOWWEEK_RANKLIST", "SHOWMONTH_RANKLIST", "SHOWENTIRE_RANKLIST" };
            // Period 0 is week, 1 month and 2 entire, passed straight to QsRankList.Show; `pd`
            // copies the loop value for the closure.
            for (int period = 0; period < 3; period++)
            {
                int pd = period;
                if (!v.Control(p + lists[period])) continue;
                v.SetVisible(p + lists[period], true);
                ui.On(p + lists[period], _ =>
                {
                    // The accepted-job window ranks the active job; the board ranks its currently
                    // selected job, clamped, or nothing when the list is empty.
                    var job = p == "ID_MYARBEIT_"
                        ? Active?.Job
                        : boardJobs.Count > 0 ? boardJobs[Mathf.Clamp(selected, 0, boardJobs.Count - 1)] : null;
                    if (job != null) QsRankList.Show(job, pd, 0f);
                });
            }
        }

        /// <summary>A scissored scrolling list of one-line rows with the
        /// remembered medal where one exists. The rows are scene
        /// LISTITEM elements; meant to be dragged.</summary>
        static void BuildRows(NuiView v, string listId, List<DeliveryJob> list, Action<int> click)
        {
            // Rows sit on a 24-pixel pitch inside a 76-pixel viewport; content is at least
            // viewport height, so 5 jobs make it 120 tall with 44 pixels to scroll.
            rowBacks.Clear();
            var box = v.Control(listId);
            if (!box) return;
            var view = NuiView.NewRect("Rows", box.transform);
            view.anchoredPosition = new Vector2(2f, -2f);
            view.sizeDelta = new Vector2(330f, 76f);
            view.gameObject.AddComponent<RectMask2D>();
            var cover = view.gameObject.AddComponent<Image>();
            // The mask clips; the Image underneath it takes the click
            // anywhere in the area, including the row gaps.
            cover.color = new Color(0f, 0f, 0f, 0.001f);
            var content = NuiView.NewRect("Content", view);
            content.sizeDelta = new Vector2(312f, Mathf.Max(76, list.Count * 24));
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;

            var rec = MissionRecords.Current;
            // Medal sprites are read from the view's ID_ARBEIT_MEDAL_* controls, index 0 gold, so
            // a stored medal of 1 to 3 maps to medals[medal - 1].
            var medals = new[] { MissionUi.Image(v, "ID_ARBEIT_MEDAL_GOLD"), MissionUi.Image(v, "ID_ARBEIT_MEDAL_SILVER"), MissionUi.Image(v, "ID_ARBEIT_MEDAL_BRONZE") };
            for (int i = 0; i < list.Count; i++)
            {
                // Copied so each row's click reports its own index, not the loop's final value.
                int idx = i;
                var row = NuiView.NewRect("Row " + list[i].Id, content);
                row.anchoredPosition = new Vector2(0f, -i * 24f);
                row.sizeDelta = new Vector2(312f, 22f);
                var back = row.gameObject.AddComponent<Image>();
                back.color = new Color(1f, 1f, 1f, 0.12f);
                rowBacks.Add(back);
                var btn = row.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() => { UiSounds.Click(); click(idx); });
                MissionUi.Label(row, new Vector2(6f, -2f), new Vector2(270f, 20f),
                    12, Color.black, TextAnchor.MiddleLeft).text = list[i].Title;
                // Medal 0 means none recorded, and no icon is drawn.
                int medal = rec.For(list[i].Key).Medal;
                if (medal > 0 && medals[medal - 1])
                {
                    var m = NuiView.NewRect("Medal", row);
                    m.anchoredPosition = new Vector2(290f, 0f);
                    m.sizeDelta = new Vector2(17f, 22f);
                    var ri = m.gameObject.AddComponent<RawImage>();
                    ri.texture = medals[medal - 1].texture;
                    ri.uvRect = medals[medal - 1].uvRect;
                    ri.raycastTarget = false;
                }
            }
        }

        /// <summary>One job's panel: the medal ladder and the best
        /// times.</summary>
        static void ShowJob(NuiView v, string p, DeliveryJob j)
        {
            string[] medals = { "GOLD", "SILVER", "BRONZE" };
            for (int m = 0; m < 3; m++)
            {
                // The third field turns thousandths into sixtieths (0-59): 83.5 s gives ms 83500,
                // s 83, shown as 1:23 with 500 * 3 / 50 = 30, "1:23:30".
                int ms = Mathf.RoundToInt(j.Time[m] * 1000f);
                int s = ms / 1000;
                v.SetText(p + "REWARDTEXT_MEDAL_" + medals[m],
                    MissionText.Printf("%d:%02d:%02d %dExp %dMito",
                        s / 60, s % 60, ms % 1000 * 3 / 50, j.Exp[m], j.Mito[m]));
            }
            // Up to three best times are shown, floored to whole seconds; missing places show "-".
            var best = MissionRecords.Current.For(j.Key).Best;
            string you = PlayerProfile.Current?.Name ?? "Driver";
            for (int i = 0; i < 3; i++)
            {
                string time = "-";
                if (i < best.Count)
                {
                    int sec = Mathf.FloorToInt(best[i]);
                    time = MissionText.Get("10184", you, sec / 60, sec % 60);
                }
                v.SetText(p + "BEST" + i, time);
            }
            v.SetVisible(p + "TIMEATTACK_TITLE", Factions.IsRoo);
        }

        // ---- job ----

        public void Begin(DeliveryJob job)
        {
            // Clears any previous run's windows and beacon and cancels a pending delayed Cleanup
            // before the new job is set.
            Cleanup();
            Job = job;
            Route = job.Points.Select(MissionPosts.Find).Where(i => i != null).ToList();
            // If no post resolves, the job is dropped and nothing starts; Active is not set.
            if (Route.Count == 0) { Job = null; return; }
            Next = 0;
            Elapsed = 0f;
            running = true;
            Active = this;

            var rec = MissionRecords.Current;
            // The run is counted and saved when it starts, whether or not it is finished.
            rec.For(job.Key).Runs++;
            rec.Save();
            AudioLibrary.PlaySfx("sfx/SID_ARBEIT_ACCEPT");
            ChatBox.System(MissionText.Get(Factions.DeliveryText("10133"), job.Title));
            var ui = UiManager.Instance;
            // OpenNewLayout assigns `info` itself, so the older setup below is skipped for it.
            if (NewLayout)
                OpenNewLayout(job, rec);
            else
                info = ui.Open(InfoId);
            if (info && !NewLayout)
            {
                info.SetVisible("ID_ARBEITPLAYINFO_TIMEATTACK", Factions.IsRoo);
                info.SetVisible("ID_ARBEITPLAYINFO_ARBEIT", !Factions.IsRoo);
                info.SetText("ID_ARBEITPLAYINFO_TITLE", job.Title);
                var best = rec.For(job.Key).Best;
                info.SetText("ID_ARBEITPLAYINFO_BEST",
                    best.Count > 0 ? PlayerProfile.Current?.Name + " " + MissionText.Clock(best[0]) : "-");
                var box = info.Control("ID_ARBEITPLAYINFO_BOXBASE");
                if (box)
                    routeText = MissionUi.Label(box.transform, new Vector2(8f, -6f),
                        new Vector2(165f, 118f), 12, Color.white, TextAnchor.UpperLeft);
                ui.On("ID_ARBEITPLAYINFO_RETRY",
                    _ => MissionUi.Confirm(MissionText.Get("10125"), Restart, null));
                ui.On("ID_ARBEITPLAYINFO_VIEWQUEST", _ => ShowDetail());
            }
            // The clock's own digit cells stay hidden.
            clock = ui.Open(ClockId);
            if (clock)
                for (int i = 0; i < 10; i++)
                    clock.SetVisible("ID_ARBEITPLAYINFO_TIME_NUM_" + i, false);
            MissionUi.TimeDigits(clock, 0f);

            beacon = MissionBeacon.Create("Delivery Beacon", "game\\cylinder_yellow.nif",
                new Color(1f, 0.8f, 0.1f, 0.35f));
            // The beacon marks the first post; Arrive moves it on.
            beacon.MoveTo(Route[0].Position);
            RefreshRoute();
            Track();
        }

        // The tracker's delivery row: the job and the posts reached, a click shows its window.
        void Track() => MissionTracker.Set(this, "Delivery", Job.Title, MissionText.Get("10461", Next, Route.Count), () => ShowDetail());

        void Update()
        {
            // Prefers the GameFlow player car and falls back to the session's car.
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : Session ? Session.Car : null;
            // Walking away from the station closes its board.
            if (!running && car && boardStation != null && BoardOpen
                && MissionPosts.Flat(car.transform.position, boardStation.Position) > 80f)
                CloseBoard();
            if (!running || !car) return;
            // Starting a chase, race or rush abandons the delivery.
            if (ChaseMission.Active || RaceMission.Active || OnlineRace.Active || RushTime.Joined)
            {
                Abandon();
                return;
            }
            Elapsed += Time.deltaTime;
            MissionUi.TimeDigits(clock, Elapsed);

            var next = Route[Next];
            var pos = car.transform.position;
            // Horizontal distance within ArrivalRadius and height within 40, so a post on a level
            // directly above or below does not count.
            if (MissionPosts.Flat(pos, next.Position) < ArrivalRadius
                && Mathf.Abs(pos.y - next.Position.y) < 40f)
            {
                // Returns after one arrival, so at most one post is reached per frame.
                Arrive();
                return;
            }
            // Checked after arrival, so reaching a post on the frame the limit passes still
            // counts.
            if (Elapsed > Job.Time[2] * FailFactor) { Fail(); return; }
            routeRefresh -= Time.deltaTime;
            if (routeRefresh <= 0f) RefreshRoute();
        }

        void RefreshRoute()
        {
            routeRefresh = 0.25f;
            if (!routeText || Job == null) return;
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            var sb = new StringBuilder();
            for (int i = 0; i < Route.Count; i++)
            {
                // "v " marks posts passed, "> " the current one with its distance, and blanks the
                // rest.
                string mark = i < Next ? "v " : i == Next ? "> " : "   ";
                sb.Append(mark).Append(Route[i].Name);
                if (i == Next && car)
                    sb.Append(string.Format("  {0:F0} m",
                        MissionPosts.Flat(car.transform.position, Route[i].Position)));
                sb.Append('\n');
            }
            routeText.text = sb.ToString();
        }

        void Arrive()
        {
            var post = Route[Next];
            AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_ACCEPT");
            ChatBox.System(MissionText.Get("10126", Job.Title, post.Name));
            Next++;
            // The last post completes the job; the beacon is not moved past the route.
            if (Next >= Route.Count)
            {
                Complete();
                return;
            }
            beacon.MoveTo(Route[Next].Position);
            RefreshRoute();
            Track();
        }

        void Complete()
        {
            // Cleared first so Update stops timing and checking arrivals.
            running = false;
            var job = Job;
            float seconds = Elapsed;
            int medal = job.MedalFor(seconds);
            var rec = MissionRecords.Current;
            // AddTime reports whether this time is a new best; the record is saved at once.
            bool record = rec.AddTime(job.Key, seconds, medal);
            rec.Save();
            AudioLibrary.PlaySfx("sfx/SID_QUEST_SUCCESS");
            ChatBox.System(MissionText.Get("10123", job.Title));
            RefreshRoute();
            if (beacon) beacon.Hide();
            string time = "\nTime " + MissionText.Clock(seconds) + (record ? "  (new best)" : "");
            // The new-record screen shows only when the job has been completed more than once.
            if (record && rec.For(job.Key).Completed > 1)
                ChaseScreens.NewRecord(seconds);
            // && binds tighter than ||: no medal with no no-medal reward, or no profile at all,
            // shows a zero-reward message and skips Progress.Reward.
            if (medal <= 0 && job.ExpNone <= 0 && job.MitoNone <= 0 || PlayerProfile.Current == null)
            {
                UiPopup.Message(MissionText.Get("10123", job.Title)
                    + "\n" + MissionText.Printf("Exp. %d Mito. %d", 0, 0) + time
                    + "\nNo medal: slower than " + MissionText.Clock(job.Time[2]) + ".");
                if (ShowRankOnFinish) QsRankList.Show(job, 0, seconds);
                Finished?.Invoke(medal);
                // Windows stay up for 3 seconds; Begin and Cleanup cancel this if something else
                // ends the job first.
                Invoke(nameof(Cleanup), 3f);
                return;
            }
            var p = PlayerProfile.Current;
            // The record sent with the reward request; the first lambda computes and applies the
            // reward, the second shows its result.
            var body = new System.Collections.Generic.Dictionary<string, object>
                { ["job"] = job.Key, ["seconds"] = (double)seconds, ["medal"] = medal };
            CouponBook.Count(CouponBook.Cat.Delivery, 1f);
            Progress.Reward("delivery", body, () =>
            {
                // Medals 1 to 3 pay from index 0 to 2; no medal pays the no-medal amounts.
                long exp = medal > 0 ? job.Exp[medal - 1] : job.ExpNone;
                long mito = medal > 0 ? job.Mito[medal - 1] : job.MitoNone;
                // Exp passes through MitaDrink.Apply before it is added, and the popup reports
                // that value.
                exp = MitaDrink.Apply(exp);
                // Level before and after the Exp gives the number of level-ups for the message.
                int before = p.Level;
                p.AddExp(exp);
                p.Mito += mito;
                return new Progress.Result { Ok = true, Exp = exp, Mito = mito,
                    LevelUps = p.Level - before };
            }, r =>
            {
                if (r.Ok) ChaseScreens.RewardPopup(r.Exp, r.Mito);
                if (ShowRankOnFinish) QsRankList.Show(job, 0, seconds);
                // Medal 0 gets a plain Exp/Mito line; 1, 2 and 3 use texts "10134", "10135" and
                // "10136".
                var result = medal == 0
                    ? MissionText.Printf("Exp : %d Mito : %d", r.Exp, r.Mito)
                    : MissionText.Get(medal == 1 ? "10134" : medal == 2 ? "10135" : "10136", r.Exp, r.Mito);
                UiPopup.Message(r.Ok
                    ? MissionText.Get("10123", job.Title) + "\n" + result + time
                      + (r.LevelUps > 0 ? "\nLevel up! You are now level " + PlayerProfile.Current.Level + "." : "")
                    : MissionText.Get("10123", job.Title) + "\n(no reward: " + r.Error + ")" + time);
            });
            // Raised from here, not from inside the reward result callback.
            Finished?.Invoke(medal);
            Invoke(nameof(Cleanup), 3f);
        }

        /// <summary>
        /// Carries the medal: 0 for none, 1 to 3 from gold to bronze.
        /// </summary>
        public event Action<int> Finished;

        void Fail()
        {
            // Kept for the retry closure, which outlives Cleanup.
            var job = Job;
            AudioLibrary.PlaySfx("sfx/SID_QUEST_CANCEL");
            ChatBox.System(MissionText.Get("10137", job.Title));
            GameEffects.ArbeitFailed();
            Cleanup();
            // Retrying goes through RestartAt, which moves the car back to the start before
            // beginning again.
            MissionUi.Confirm(MissionText.Get("10137", job.Title) + "\n" + MissionText.Get("10125"), () => RestartAt(job), null);
        }

        /// <summary>
        /// Cleanup leaves Job set, so Retry still works after the run ended.
        /// </summary>
        public void Restart()
        {
            if (Job == null) return;
            RestartAt(Job);
        }

        /// <summary>
        /// Teleports the car to the grounded start post facing the first post, then calls Begin.
        /// </summary>
        void RestartAt(DeliveryJob job)
        {
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            var start = MissionPosts.Find(job.StartPost);
            var first = MissionPosts.Find(job.Points[0]);
            if (car && start != null)
            {
                Vector3 dir = first != null ? first.Position - start.Position : car.transform.forward;
                // Flattened so the car faces level; a direction shorter than 1 unit falls back to
                // world forward.
                dir.y = 0f;
                RaceMission.Teleport(car, RaceMission.Ground(start.Position),
                    Quaternion.LookRotation(dir.sqrMagnitude > 1f ? dir.normalized : Vector3.forward, Vector3.up));
            }
            Begin(job);
        }

        /// <summary>
        /// Ends the run with a cancel sound and chat line; Job stays set, but Active and the
        /// windows go.
        /// </summary>
        public void Abandon()
        {
            if (Job == null) return;
            AudioLibrary.PlaySfx("sfx/SID_QUEST_CANCEL");
            ChatBox.System(MissionText.Get("10124", Job.Title));
            Cleanup();
        }

        /// <summary>The ARBEIT_MYARBEIT window: this job's panel in the
        /// style of the board, giving up, or closing. `closed` runs
        /// when the window goes away, close button or give-up.</summary>
        public void ShowDetail(Action closed = null)
        {
            // With no job, `closed` runs at once so the caller is not left waiting.
            if (Job == null)
            {
                if (closed != null) closed();
                return;
            }
            var ui = UiManager.Instance;
            // A second open replaces the first instead of stacking a
            // copy behind it.
            var open = ui.Find(MyBoardId);
            if (open) ui.Close(open);
            var v = ui.Open(MyBoardId);
            if (!v)
            {
                if (closed != null) closed();
                return;
            }
            // The station's entrance panel is set aside until this window
            // closes, so the player is not offered the same job twice at once.
            var entrance = ui.Find(400000);
            if (entrance && entrance.gameObject.activeSelf && closed == null)
            {
                entrance.gameObject.SetActive(false);
                closed = () => { if (entrance) entrance.gameObject.SetActive(true); };
            }
            // Stored for DetailClosed, which runs it from the close button, the detail toggle or
            // Cleanup.
            detailClosed = closed;
            PrepareList(v, "ID_MYARBEIT_");
            ShowJob(v, "ID_MYARBEIT_", Job);
            // A one-row list of the current job; clicking the row does nothing.
            BuildRows(v, "ID_MYARBEIT_DESC", new List<DeliveryJob> { Job }, _ => { });
            // Row 0 ships grey; mark it as chosen.
            if (rowBacks.Count > 0)
                rowBacks[0].color = new Color32(200, 192, 176, 255);
            ui.On("ID_MYARBEIT_CLOSE", view =>
            {
                AudioLibrary.PlaySfx("sfx/SID_SYSWIN_DESTROY");
                ui.Close(view);
                DetailClosed();
            });
            ui.On("ID_MYARBEIT_GIVEUP", view =>
            {
                // Giving up is refused once the run has ended, such as during the 3-second wait
                // after Complete.
                if (!running)
                {
                    UiPopup.Message(MissionText.Get(Factions.DeliveryText("10188")), null);
                    return;
                }
                MissionUi.Confirm(MissionText.Get(Factions.DeliveryText("10189")),
                    () => { ui.Close(view); Abandon(); }, null);
            });
        }

        /// <summary>
        /// Cleared before it runs, so each callback fires once even if it reopens the window.
        /// </summary>
        void DetailClosed()
        {
            var cb = detailClosed;
            detailClosed = null;
            if (cb != null) cb();
        }

        /// <summary>
        /// Can be called repeatedly; it cancels its own delayed call, closes every window this job
        /// opened, and runs the detail callback.
        /// </summary>
        void Cleanup()
        {
            CancelInvoke(nameof(Cleanup));
            running = false;
            if (Active == this) Active = null;
            MissionTracker.Remove(this);
            var ui = UiManager.Instance;
            if (ui)
            {
                if (info) ui.Close(info);
                if (adv) ui.Close(adv);
                if (clock) ui.Close(clock);
                var mine = ui.Find(MyBoardId);
                if (mine) ui.Close(mine);
            }
            DetailClosed();
            info = clock = null;
            adv = null;
            routeText = null;
            if (beacon) Destroy(beacon.gameObject);
            beacon = null;
        }

        // ---- map ----

        public IEnumerable<MissionMarkers.Marker> Markers()
        {
            // Nothing is marked unless a job is running and posts remain.
            if (!running || Job == null || Next >= Route.Count) yield break;
            // Event jobs mark every post of their route outright:
            // there is no pacing, the posts are just to find.
            if (Job.Kind == DeliveryJob.JobKind.Event)
            {
                for (int i = Next; i < Route.Count; i++)
                    yield return new MissionMarkers.Marker
                    {
                        Icon = "ID_MINIMAP_ICON_EVENT",
                        Position = Route[i].Position,
                        Label = Route[i].Name
                    };
                yield break;
            }
            // Regular and EX jobs show only the next post, so the route is revealed one post at a
            // time.
            yield return new MissionMarkers.Marker
            {
                Icon = "ID_MINIMAP_ICON_ARBEIT",
                Position = Route[Next].Position,
                Label = Route[Next].Name
            };
        }

        /// <summary>Whether a job opens the newer play-info pair (a small
        /// box and a best-time panel) instead of the older info box.</summary>
        public static bool NewLayout;

        public const int NewInfoId = 800000;   // The small box.
        public const int NewAdvId = 810000;    // The best-time panel.

        NuiView adv;

        /// <summary>
        /// Fills `info` and `adv`, both closed by Cleanup; routeText is created only when the base
        /// control exists.
        /// </summary>
        void OpenNewLayout(DeliveryJob job, MissionRecords rec)
        {
            var ui = UiManager.Instance;
            info = ui.Open(NewInfoId);
            MissionUi.ApplyDialogOffset(info);
            if (info)
            {
                info.SetVisible("ID_ARBEITPLAYINFONEW_QS_BASE", !Factions.IsRoo);
                info.SetVisible("ID_ARBEITPLAYINFONEW_TA_BASE", Factions.IsRoo);
                info.SetText("ID_ARBEITPLAYINFONEW_TITLE", job.Title);
                var box = info.Control("ID_ARBEITPLAYINFONEW_BASE");
                if (box)
                    routeText = MissionUi.Label(box.transform, new Vector2(6f, -4f),
                        new Vector2(150f, 112f), 11, Color.white, TextAnchor.UpperLeft);
                ui.On("ID_ARBEITPLAYINFONEW_RETRY", _ => MissionUi.Confirm(MissionText.Get("10908"), Restart, null));
                ui.On("ID_ARBEITPLAYINFONEW_DETAIL", _ =>
                {
                    // Toggles the job's detail window.
                    var open = ui.Find(MyBoardId);
                    if (open)
                    {
                        AudioLibrary.PlaySfx("sfx/SID_SYSWIN_DESTROY");
                        ui.Close(open);
                        DetailClosed();
                    }
                    else
                    {
                        AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE");
                        ShowDetail();
                    }
                });
            }
            adv = ui.Open(NewAdvId);
            MissionUi.ApplyDialogOffset(adv);
            if (adv)
            {
                // With no best time, the panel shows "-" and a zero clock instead of a name and
                // time.
                var best = rec.For(job.Key).Best;
                adv.SetText("ID_ARBEITPLAYINFOADV_BEST_FRONT", best.Count > 0 ? PlayerProfile.Current?.Name ?? "" : "-");
                adv.SetText("ID_ARBEITPLAYINFOADV_BEST", best.Count > 0 ? MissionText.Clock(best[0]) : "00'00\"00");
            }
        }
    }
}
