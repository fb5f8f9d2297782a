/*
 * Runs a patrol mission from a component on a city session. When idle, it checks every half second
 * for a patrol row whose first post is near the player's car, then opens an offer window. Once
 * accepted, a solo patrol runs locally; in an online party it asks the social server to start one
 * instead. A running patrol tracks which of the row's later posts the car has reached, moves a
 * beacon to the next open post, and refreshes the tracker and confirm window. Solo runs end in
 * Finish, which saves records and grants rewards through Progress.Reward; party runs report posts
 * to the server and apply its pushes through OnPartyPush. Cleanup is the shared teardown, run
 * before each start and at each end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;
using IconDef = DriftCity.Game.CityMapInfo.Icon;

namespace DriftCity.Game
{
    public sealed class PatrolMission : MonoBehaviour
    {
        /// <summary>
        /// View ids passed to UiManager Find and Open for the confirm window, the party result
        /// window and the party timer HUD.
        /// </summary>
        public const int ConfirmId = 3380000;
        public const int PartyResultId = 3890000;
        public const int PartyTimerId = 3880000;

        public CitySession Session;
        public string City;
        /// <summary>
        /// The posts to visit, resolved from the row. Indices into this list are what done, next,
        /// sentPosts and the server's post index all refer to.
        /// </summary>
        public List<IconDef> Posts { get; private set; } = new List<IconDef>();
        public InstantRow Row { get; private set; }
        /// <summary>
        /// Solo runs count visits here themselves; party runs take the server's total from each
        /// post push.
        /// </summary>
        public int Visited { get; private set; }
        /// <summary>
        /// Seconds since the patrol began, advanced in Run only while a car exists, and sent as the
        /// reward's seconds.
        /// </summary>
        public float Elapsed;
        /// <summary>
        /// Remaining party time in seconds, counted down by TickTimer and replaced by values from
        /// server pushes.
        /// </summary>
        public float PartyClock;
        public bool Running => running;
        public bool PartyRun { get; private set; }
        public NuiView TimerView => timerView;
        /// <summary>
        /// The last party end push, kept after EndParty and cleared when a new party run starts.
        /// </summary>
        public Dictionary<string, object> LastPartyEnd { get; private set; }
        /// <summary>
        /// Flat distances: an offer needs the car within OfferRadius of a row's first post, and a
        /// visit needs it within PostRadius of a post. A refused row is skipped for RefuseCooldown
        /// seconds of Time.time.
        /// </summary>
        public float OfferRadius = 60f;
        public float PostRadius = 30f;
        public float RefuseCooldown = 120f;

        /// <summary>
        /// Active is set only while this component runs a patrol; Instance is the last attached
        /// component and is the one that receives party pushes.
        /// </summary>
        public static PatrolMission Active { get; private set; }
        public static PatrolMission Instance { get; private set; }
        readonly Dictionary<int, float> refused = new Dictionary<int, float>();   // row 인덱스 → 거절 만료 시각
        /// <summary>
        /// Party post indices already reported, so Run sends each only once while the car stays in
        /// range; a failed report removes the index so it can be sent again.
        /// </summary>
        readonly HashSet<int> sentPosts = new HashSet<int>();

        NuiView timerView;
        /// <summary>
        /// Seconds left to show the bonus digits, and the bonus amount from the last party post
        /// push.
        /// </summary>
        float bonusShow;
        int bonusSeconds;
        bool running;
        /// <summary>
        /// One flag per entry in Posts; next is the index the beacon points at.
        /// </summary>
        bool[] done;
        int next;
        MissionBeacon beacon;
        /// <summary>
        /// Countdown to the next range scan; it is reset to 0.5 seconds after each scan.
        /// </summary>
        float offerCheck;
        NuiView call;
        InstantRow offered;
        float offerAge;
        /// <summary>
        /// Set while a party start request waits for the server, blocking new offers until
        /// BeginParty clears it or the unscaled deadline in pendingUntil passes.
        /// </summary>
        bool pendingParty;
        float pendingUntil;
        /// <summary>
        /// Whether the countdown effect is on, so PatrolBanners and Cleanup start and stop it only
        /// once.
        /// </summary>
        bool countShown;

        /// <summary>
        /// Reuses the component already on the session's object or adds one, then makes it the
        /// Instance that party pushes reach. A missing session returns null.
        /// </summary>
        public static PatrolMission Attach(CitySession session, string city)
        {
            if (!session) return null;
            if (!session.TryGetComponent(out PatrolMission p)) p = session.gameObject.AddComponent<PatrolMission>();
            p.Session = session; p.City = city; Instance = p;
            return p;
        }

        /// <summary>
        /// A party run only tells the server it quits and clears the party post counts. A solo run
        /// ends quietly, so records and rewards still apply but no popup appears.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (call && UiManager.Instance) UiManager.Instance.Close(call);
            if (running && PartyRun)
            {
                SocialNet.Request("patrol.party.quit", null, _ => { });
                PartyWindow.SetPosts(null);
            }
            else if (running) Finish(complete: false, quiet: true);
            Cleanup();
        }

        /// <summary>
        /// Same filter, using the current faction.
        /// </summary>
        public static List<InstantRow> RowsFor(string city, int level) => RowsFor(city, level, Factions.Current);

        /// <summary>
        /// move_event matches any faction; faction 1 takes the ROO kinds and every other faction
        /// takes the plain ones. Example: "party_move" is true for faction 2 and false for faction
        /// 1.
        /// </summary>
        public static bool KindFor(string kind, int faction) => kind == "move_event"
            || (faction == 1 ? kind is "move_ROO" or "party_move_ROO"
                : kind is "move" or "party_move");

        /// <summary>
        /// Keeps patrol rows of a matching kind that have at least two posts (a start plus at least
        /// one to visit), a positive MaxPosts, a fitting level and a start post in the city. Rows
        /// sharing a start post and party flag collapse to one: the highest MinLevel wins, with
        /// ties going to the highest CompleteExp. Rows whose start post can't be found are dropped
        /// last.
        /// </summary>
        public static List<InstantRow> RowsFor(string city, int level, int faction) =>
            InstantRow.All.Where(r => r.IsPatrol && KindFor(r.Kind, faction) && r.Posts.Count > 1 && r.MaxPosts > 0
                && r.FitsLevel(level) && MissionPosts.CityOf(r.Posts[0]) == city)
            .GroupBy(r => (r.Posts[0], r.IsParty)).Select(g => g.OrderByDescending(r => r.MinLevel)
                .ThenByDescending(r => r.CompleteExp).First())
            .Where(r => MissionPosts.Find(r.Posts[0]) != null).ToList();

        /// <summary>
        /// A running patrol does only Run. While a party start is pending, nothing else happens.
        /// While an offer window is open, only the tab key and the timeout are handled. Otherwise
        /// the range scan runs every 0.5 seconds, unless another mission, menu, script or window
        /// blocks it.
        /// </summary>
        void Update()
        {
            if (running) { Run(); return; }
            if (pendingParty && Time.unscaledTime > pendingUntil) pendingParty = false;
            if (pendingParty) return;
            if (call)   // 미션 수신창 — 15초 후 자동 거절
            {
                offerAge += Time.deltaTime;
                // The tab key clicks the window's tab button and returns before the timeout check,
                // but offerAge has already advanced this frame.
                if (MissionUi.TabPressed()) { UiSounds.Click(); call.Click("ID_INSTANTMISSION_TABBUTTON"); return; }
                // A timeout closes the window here, then refuses, which starts the row's cooldown.
                if (offerAge > 15f) { UiManager.Instance?.Close(call); call = null; Refuse(offered); }
                return;
            }
            offerCheck -= Time.deltaTime;
            if (offerCheck > 0f) return;
            offerCheck = 0.5f;
            var flow = GameFlow.Instance;
            var car = flow ? flow.PlayerCar : null;
            if (!car || GameFlow.MissionActive || ChaseMission.Active || DeliveryService.Active
                || (flow && flow.MenuOpen) || MissionUi.ScriptOpen || DeliveryService.BoardOpen
                || InstantMissions.Instance && InstantMissions.Instance.Current != null
                || StepQuests.Running(PlayerProfile.Current) != null) return;
            var mgr = UiManager.Instance;
            if (!mgr || mgr.Find(InstantMissions.CallId) || mgr.Find(4400000)) return;
            Vector3 pos = car.transform.position;
            // The first row in RowsFor's order whose start post is in range is offered, and the
            // scan stops for this tick.
            foreach (var r in RowsFor(City, PlayerProfile.Current?.Level ?? 1))
            {
                // The expiry is compared with Time.time, the same clock Refuse uses to set it.
                if (refused.TryGetValue(r.Index, out float until) && Time.time < until) continue;
                if (r.IsParty && PartyOnline && !PartyWindow.IAmLeader) continue;   // 파티 순찰은 그룹장만 수신
                var p = MissionPosts.Find(r.Posts[0]);
                if (p != null && MissionPosts.Flat(pos, p.Position) <= OfferRadius) { Offer(r); return; }
            }
        }

        // ---- 수신 ----

        public bool Offer(InstantRow r)
        {
            // Stores the row and resets its age. Accepting clears call and calls Begin; declining
            // clears call and refuses. Returns whether a window was opened.
            if (running || r == null) return false;
            offered = r; offerAge = 0f;
            call = MissionUi.CallMission(() => { call = null; Begin(offered); },
                () => { call = null; Refuse(offered); });
            return call;
        }

        /// <summary>
        /// With the default 120, a row refused at time 30 is skipped until 150; offered is cleared
        /// either way.
        /// </summary>
        void Refuse(InstantRow r) { if (r != null) refused[r.Index] = Time.time + RefuseCooldown; offered = null; }
        /// <summary>
        /// Party handling needs both the social connection and party membership.
        /// </summary>
        static bool PartyOnline => SocialNet.Online && PartyWindow.InParty;

        public void Begin(InstantRow r)
        {
            // Party rows in an online party go to RequestParty and start only when the server
            // pushes start. A solo start first tears down any previous run.
            if (r == null) return;
            if (r.IsParty && PartyOnline) { RequestParty(r); return; }
            Cleanup();
            Row = r;
            // The first entry of r.Posts is the start post, so it is skipped. At most MaxPosts
            // follow, and unresolved ids are dropped, so Posts can be shorter than MaxPosts.
            Posts = r.Posts.Skip(1).Take(r.MaxPosts).Select(MissionPosts.Find).Where(i => i != null).ToList();
            // With no resolvable posts, Row is cleared and nothing starts.
            if (Posts.Count == 0) { Row = null; return; }
            done = new bool[Posts.Count];
            Visited = 0; Elapsed = 0f;
            var start = MissionPosts.Find(r.Posts[0]);                    // 가장 가까운 곳부터
            next = 0;
            // Without a start post, next stays 0. Example: posts 10, 50 and 5 units from the start
            // give next = 2.
            if (start != null)
            {
                float best = float.MaxValue;
                for (int i = 0; i < Posts.Count; i++)
                {
                    float d = MissionPosts.Flat(Posts[i].Position, start.Position);
                    if (d < best) { best = d; next = i; }
                }
            }
            // running and Active are set only after Posts is known to be non-empty, since Run,
            // Markers and NextPost index into it.
            running = true; Active = this;
            ChatBox.System(r.IsParty ? GameTables.Text("11156") : MissionText.Get("10122", r.Title));
            MissionUi.Script(r.Ment, r.Title);
            beacon = MissionBeacon.Create("Patrol Beacon", "game\\cylinder_blue.nif", new Color(0.2f, 0.6f, 1f, 0.35f));
            beacon.MoveTo(Posts[next].Position);
            UpdateTracker();
        }

        // ---- 순찰 진행 ----

        void Run()
        {
            // Without a car, nothing advances, including Elapsed and the party clock.
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (!car) return;
            Elapsed += Time.deltaTime;
            if (PartyRun) { TickTimer(); PatrolBanners(); }
            // A chase or race mission becoming active makes the patrol give up: a solo run ends
            // through Finish, and a party run asks the server to quit.
            if (ChaseMission.Active || RaceMission.Active || OnlineRace.Active) { GiveUp(); return; }
            Vector3 pos = car.transform.position;
            for (int i = 0; i < Posts.Count; i++)
            {
                if (done[i]) continue;
                // A post counts only within PostRadius on the flat distance and within 40 units
                // vertically.
                if (MissionPosts.Flat(pos, Posts[i].Position) > PostRadius || Mathf.Abs(pos.y - Posts[i].Position.y) > 40f) continue;
                // In a party run the car only reports the post; done and Visited change when the
                // server's post push reaches PartyPost.
                if (PartyRun)
                {
                    if (sentPosts.Add(i)) ReportPost(i);
                    continue;
                }
                done[i] = true; Visited++;
                AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_ACCEPT");
                ChatBox.System(MissionText.Get("10127", Row.Title, Posts[i].Name));
                // Reaching the last post finishes before the beacon moves, since no open post
                // would remain.
                if (Visited >= Posts.Count) { Finish(complete: true); return; }
                // The target changes only when the post just reached was the target or the target
                // is already done; otherwise the beacon keeps its target.
                if (i == next || done[next]) next = NextOpen(i);
                beacon.MoveTo(Posts[next].Position);
                UpdateTracker();
                RefreshConfirm();
            }
        }

        /// <summary>
        /// Scans forward from the index after from, wrapping around. Example: with 4 posts, from 2,
        /// and posts 3 and 0 done, it checks 3, then 0, then 1, and returns 1. If every post is
        /// done, it returns from.
        /// </summary>
        int NextOpen(int from)
        {
            for (int k = 1; k <= Posts.Count; k++)
            {
                int j = (from + k) % Posts.Count;
                if (!done[j]) return j;
            }
            return from;
        }

        string ProgressText() => MissionText.Get("10461", Visited, Posts.Count);
        /// <summary>
        /// Hands ShowConfirm to the tracker along with the progress text. When not running, it
        /// removes this patrol's entry instead.
        /// </summary>
        void UpdateTracker()
        {
            if (!running) { MissionTracker.Remove(this); return; }
            MissionTracker.Set(this, GameTables.Text("11871"), Row.Title, ProgressText(), ShowConfirm);
        }

        // ---- 확인·수행중 창 ----

        public void ShowConfirm()
        {
            // Closes any open confirm window and opens a fresh one, then fills it. Escape closes
            // it; give up asks for confirmation before calling GiveUp.
            if (!running) return;
            var ui = UiManager.Instance;
            var old = ui.Find(ConfirmId);
            if (old) ui.Close(old);
            if (!ui.Open(ConfirmId)) return;
            RefreshConfirm();
            ui.On("ID_PATROL_CONFIRM_ESC", view => ui.Close(view));
            ui.On("ID_PATROL_CONFIRM_GIVEUP", view =>
                MissionUi.Confirm(MissionText.Get("10194"), () => { ui.Close(view); GiveUp(); }));
        }

        void RefreshConfirm()
        {
            // Does nothing unless the confirm window is open, so Run and PartyPost can call it on
            // every visit.
            var view = UiManager.Instance ? UiManager.Instance.Find(ConfirmId) : null;
            if (!view || Row == null) return;
            // Takes the first non-empty speaker from the row's script to show under the title.
            string spk = NpcScript.Parse(Row.Ment).Select(p => p.Speaker).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            view.SetText("ID_PATROL_CONFIRM_DESC", Row.Title + (spk != null ? "\n" + spk : ""));
            view.SetText("ID_PATROL_CONFIRM_REWARD1", MissionText.Get("10462", Row.PostExp, Row.CompleteExp));
            view.SetText("ID_PATROL_CONFIRM_REWARD2", Row.PostMito > 0 ? MissionText.Printf("%d Mito", Row.PostMito) + " / post" : "");
            // Counts are zero-padded to three digits: 7 of 12 shows 007 and 012.
            view.SetText("ID_PATROL_CONFIRM_CUR", Visited.ToString("000"));
            view.SetText("ID_PATROL_CONFIRM_MAX", Posts.Count.ToString("000"));
        }

        public void GiveUp()
        {
            // A party run only asks the server to quit; local teardown waits for the end push.
            if (!running) return;
            if (PartyRun) SocialNet.Request("patrol.party.quit", null, _ => { });
            else Finish(complete: false);
        }
        /// <summary>
        /// Forces a party report for an open post index, marking it sent just as Run would.
        /// </summary>
        public void DebugPost(int i) { if (running && PartyRun && done != null && i >= 0 && i < done.Length && !done[i]) { sentPosts.Add(i); ReportPost(i); } }

        void Finish(bool complete, bool quiet = false)
        {
            // Row, visit count, total and time are copied before Cleanup. Records get the visited
            // count and completion, then are saved. Rewards are skipped with no profile or zero
            // visited posts.
            var r = Row;
            int posts = Visited;
            int total = Posts.Count;
            float seconds = Elapsed;
            running = false;
            Cleanup();
            var rec = MissionRecords.Current;
            rec.PatrolPosts += posts;
            if (complete) rec.PatrolsCompleted++;
            rec.Save();
            AudioLibrary.PlaySfx(complete ? "sfx/SID_QUEST_SUCCESS" : "sfx/SID_QUEST_CANCEL");
            if (complete) GameEffects.InstantMission(true);
            ChatBox.System(r.IsParty ? GameTables.Text(complete ? "11157" : "11158") : MissionText.Get(complete ? "10123" : "10124", r.Title));
            var p = PlayerProfile.Current;
            if (p == null || posts == 0) return;
            // The values sent along with the reward request.
            var data = new Dictionary<string, object> { ["row"] = r.Index, ["posts"] = posts, ["seconds"] = (double)seconds };
            Progress.Reward("patrol", data, () =>
            {
                // The long cast keeps the product from overflowing int. Example: PostExp 50, 4
                // posts of a complete patrol, CompleteExp 200 gives 50*4+200 = 400.
                long exp = (long)r.PostExp * posts + (complete ? r.CompleteExp : 0);
                long mito = (long)r.PostMito * posts;   // 경유지 보상 + 완료 보상
                // LevelUps is the level difference measured around AddExp.
                int before = p.Level;
                p.AddExp(exp);
                p.Mito += mito;
                return new Progress.Result { Ok = true, Exp = exp, Mito = mito, LevelUps = p.Level - before };
            }, res =>
            {
                // Quiet finishes and failed results show nothing; party rows get the result window
                // instead of the popup.
                if (quiet || !res.Ok) return;
                if (r.IsParty) { ShowPartyResult(posts, res.Exp, seconds); return; }
                UiPopup.Message(string.Format("{0}\n{1}\nEXP +{2}", r.Title, MissionText.Get("10461", posts, total), res.Exp)
                    + (res.Mito > 0 ? string.Format("   Mito +{0}", res.Mito) : "")
                    + (res.LevelUps > 0 ? string.Format("\nLevel up! You are now level {0}.", PlayerProfile.Current.Level) : ""), null);
            });
        }

        /// <summary>
        /// Shows a one-row result for the local player, named Driver when there is no profile.
        /// </summary>
        static void ShowPartyResult(int posts, long exp, float seconds) =>
            ShowPartyResult(new List<(string Name, int Posts, long Exp)> { (PlayerProfile.Current?.Name ?? "Driver", posts, exp) }, seconds);

        // ================= 파티 순찰 =================

        public static void OnPartyPush(string t, Dictionary<string, object> m)
        {
            // Routes each push type to the Instance. Pushes are dropped when no instance exists,
            // and unknown types are ignored.
            var inst = Instance;
            if (!inst) return;
            if (t == "party.patrol.start") inst.BeginParty(m);
            else if (t == "party.patrol.post") inst.PartyPost(m);
            else if (t == "party.patrol.left") ChatBox.System(MiniJson.S(m, "name") + " has left the Party Patrol.");
            else if (t == "party.patrol.end") inst.EndParty(m);
        }

        /// <summary>
        /// Starts the run the server announced, replacing any local run or offer window. An unknown
        /// row, or one with no resolvable posts, makes it quit on the server instead. The clock
        /// starts from the push's seconds (300 if absent), the post nearest the car becomes the
        /// first target, and each listed member starts at 0 posts.
        /// </summary>
        void BeginParty(Dictionary<string, object> m)
        {
            pendingParty = false;
            var r = InstantRow.All.FirstOrDefault(x => x.Index == MiniJson.I(m, "row"));
            if (r == null) { SocialNet.Request("patrol.party.quit", null, _ => { }); return; }
            if (running) { running = false; Cleanup(); }
            if (call && UiManager.Instance) { UiManager.Instance.Close(call); call = null; }
            Cleanup();
            Row = r;
            Posts = r.Posts.Skip(1).Take(r.MaxPosts).Select(MissionPosts.Find).Where(i => i != null).ToList();
            if (Posts.Count == 0) { Row = null; SocialNet.Request("patrol.party.quit", null, _ => { }); return; }
            done = new bool[Posts.Count];
            sentPosts.Clear();
            Visited = 0;
            Elapsed = 0f;
            PartyRun = true;
            PartyClock = (float)MiniJson.N(m, "seconds", 300);
            LastPartyEnd = null;
            var start = MissionPosts.Find(r.Posts[0]);
            next = 0;
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;   // 가장 가까운 곳부터
            Vector3 from = car ? car.transform.position : start != null ? start.Position : Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < Posts.Count; i++)
            {
                float d = MissionPosts.Flat(Posts[i].Position, from);
                if (d < best) { best = d; next = i; }
            }
            running = true; Active = this;
            ChatBox.System(GameTables.Text("11156"));
            countShown = false;
            GameEffects.PatrolAlert(true);
            // Only the leader sees the row's script.
            if (PartyWindow.IAmLeader) MissionUi.Script(r.Ment, r.Title);
            beacon = MissionBeacon.Create("Patrol Beacon", "game\\cylinder_blue.nif", new Color(0.2f, 0.6f, 1f, 0.35f));
            beacon.MoveTo(Posts[next].Position);
            var counts = new Dictionary<string, int>();
            foreach (var o in MiniJson.L(m, "members") ?? new List<object>()) counts[o.ToString()] = 0;
            PartyWindow.SetPosts(counts);
            OpenTimer();
            UpdateTracker();
        }

        /// <summary>
        /// A reply that is not ok, for a post still open, removes it from sentPosts so Run reports
        /// it again while the car is in range. A null reply leaves it marked.
        /// </summary>
        void ReportPost(int index) => SocialNet.Request("patrol.party.post", new Dictionary<string, object> { ["index"] = index },
            res => { if (res != null && !MiniJson.B(res, "ok") && index < done.Length && !done[index]) sentPosts.Remove(index); });
        void PartyPost(Dictionary<string, object> m)
        {
            // Applies a server-confirmed visit and ignores stale or out-of-range indices. The
            // server's total and clock replace local values, the bonus digits show for 3 seconds,
            // and per-member counts replace the party window's.
            if (!running || !PartyRun || done == null) return;
            int i = MiniJson.I(m, "index");
            if (i < 0 || i >= done.Length || done[i]) return;
            done[i] = true;
            // The server's total wins; Visited + 1 is used only when the push lacks it.
            Visited = MiniJson.I(m, "total", Visited + 1);
            if (MiniJson.S(m, "by") == PlayerProfile.Current?.Name)
            {
                AudioLibrary.PlaySfx("sfx/SID_CALLSIGN_ACCEPT");
                ChatBox.System(MissionText.Get("10127", Row.Title, Posts[i].Name));
            }
            PartyClock = (float)MiniJson.N(m, "seconds", PartyClock);
            bonusSeconds = MiniJson.I(m, "bonus");
            bonusShow = 3f;
            AudioLibrary.PlaySfx("sfx/SID_PVP_RACE_LAPS");
            var counts = new Dictionary<string, int>();
            foreach (var row in MiniJson.L(m, "counts") ?? new List<object>())
                if (row is Dictionary<string, object> d) counts[MiniJson.S(d, "name")] = MiniJson.I(d, "posts");
            PartyWindow.SetPosts(counts);
            if (i == next || done[next]) next = NextOpen(i);
            // The beacon moves only if an open target remains.
            if (beacon && !done[next]) beacon.MoveTo(Posts[next].Position);
            UpdateTracker();
            RefreshConfirm();
        }

        void EndParty(Dictionary<string, object> m)
        {
            // Ignored unless a party run is active. Only the local player's posts are added to
            // records, matched by name. A driver object in the push is applied to the online
            // session.
            if (!PartyRun) return;
            LastPartyEnd = m;
            bool complete = MiniJson.B(m, "complete");
            string reason = MiniJson.S(m, "reason");
            running = false;
            PartyRun = false;
            Cleanup();
            PartyWindow.SetPosts(null);
            var rows = new List<(string Name, int Posts, long Exp)>();
            int post = 0;
            foreach (var row in MiniJson.L(m, "rows") ?? new List<object>())
                if (row is Dictionary<string, object> d)
                {
                    rows.Add((MiniJson.S(d, "name"), MiniJson.I(d, "posts"), (long)MiniJson.N(d, "exp")));
                    if (MiniJson.S(d, "name") == PlayerProfile.Current?.Name) post = MiniJson.I(d, "posts");
                }
            var rec = MissionRecords.Current;
            rec.PatrolPosts += post;
            if (complete) rec.PatrolsCompleted++;
            rec.Save();
            if (MiniJson.O(m, "driver") != null) OnlineSession.ApplyDriver(MiniJson.O(m, "driver"));
            AudioLibrary.PlaySfx(complete ? "sfx/SID_QUEST_SUCCESS" : "sfx/SID_QUEST_CANCEL");
            // The reason "leader" picks its own message, and on an incomplete run it skips the
            // effect.
            ChatBox.System(GameTables.Text(complete ? "11157" : reason == "leader" ? "11159" : "11158"));
            if (complete || reason != "leader") GameEffects.InstantMission(complete);
            ShowPartyResult(rows, (float)MiniJson.N(m, "seconds"), MiniJson.I(m, "left"));
        }

        // ---- 파티 순찰 결과창 ----
        public static NuiView ShowPartyResult(IList<(string Name, int Posts, long Exp)> rows, float seconds, int left = 0)
        {
            // Fills up to four slots; rows beyond four are not shown, and slots without a row are
            // hidden. Item controls are always hidden, and rescue always shows 0.
            var ui = UiManager.Instance;
            if (!ui) return null;
            var old = ui.Find(PartyResultId);
            if (old) ui.Close(old);
            var view = ui.Open(PartyResultId);
            if (!view) return null;
            string[] slot = { "1ST", "2ND", "3RD", "4TH" };
            for (int i = 0; i < 4; i++)
            {
                bool on = i < rows.Count;
                foreach (var k in new[] { "NAME", "POST", "RESCUE", "EXP", "NOITEM" }) view.SetVisible("ID_PARTYPATROL_RESULT_" + k + slot[i], on);
                foreach (var k in new[] { "ITEMBASE", "POSITEM", "ITEMCNT" }) view.SetVisible("ID_PARTYPATROL_RESULT_" + k + slot[i], false);
                if (!on) continue;
                view.SetText("ID_PARTYPATROL_RESULT_NAME" + slot[i], rows[i].Name);
                view.SetText("ID_PARTYPATROL_RESULT_POST" + slot[i], rows[i].Posts.ToString());
                view.SetText("ID_PARTYPATROL_RESULT_RESCUE" + slot[i], "0");
                view.SetText("ID_PARTYPATROL_RESULT_EXP" + slot[i], rows[i].Exp.ToString());
            }
            // The clear time splits into minutes and two-digit seconds: 125.7 seconds shows 2 and
            // 05.
            view.SetText("ID_PARTYPATROL_RESULT_CLEARTIME", (Mathf.FloorToInt(seconds) / 60).ToString());
            view.SetText("ID_PARTYPATROL_RESULT_CLEARTIME_SEC", (Mathf.FloorToInt(seconds) % 60).ToString("00"));
            // A negative wait value shows 0.
            view.SetText("ID_PARTYPATROL_RESULT_WAITTIME", Mathf.Max(0, left).ToString());
            ui.On("ID_PARTYPATROL_RESULT_OK", v => ui.Close(v));
            ui.On("ID_PARTYPATROL_RESULT_CLOSE", v => ui.Close(v));
            return view;
        }

        // ---- 파티 순찰 요청 ----

        void RequestParty(InstantRow r)
        {
            // Only the leader may ask. An ok reply keeps waiting for the start push; any other
            // reply clears pending and shows the error in chat and in a popup.
            if (!PartyWindow.IAmLeader) { ChatBox.System("Not a group leader"); return; }
            pendingParty = true;
            pendingUntil = Time.unscaledTime + 10f;   // 10초 응답 대기
            SocialNet.Request("patrol.party.start", new Dictionary<string, object> { ["row"] = r.Index, ["posts"] = r.MaxPosts },
                res => { if (res != null && MiniJson.B(res, "ok")) return; pendingParty = false; var why = SocialNet.Err(res); ChatBox.System(why); UiPopup.Message(why, null); });
        }

        // ---- 화살표 ----

        public System.Collections.Generic.IEnumerable<MissionMarkers.Marker> Markers()
        {
            // Yields up to three open posts, starting at next and wrapping around. Example: 5
            // posts, next 3, post 4 done gives 3, 0, 1.
            if (!running) yield break;
            int shown = 0;
            for (int k = 0, i = next; k < Posts.Count && shown < 3; k++, i = (i + 1) % Posts.Count)
                if (!done[i]) { shown++; yield return new MissionMarkers.Marker { Icon = "ID_MINIMAP_ICON_PATROL", Position = Posts[i].Position, Label = Posts[i].Name }; }
        }

        /// <summary>
        /// Null when not running.
        /// </summary>
        public IconDef NextPost => running ? Posts[next] : null;

        void Cleanup()
        {
            // Party effects are stopped if they are playing. Running and Active are cleared, the
            // tracker entry is removed, the confirm and timer windows are closed and the beacon is
            // destroyed. Row, Posts and done are left as they are.
            if (GameEffects.ScreenPlaying("party_soonchal") || countShown)
            {
                GameEffects.Stop("party_soonchal");
                GameEffects.PatrolCountStop();
                countShown = false;
            }
            running = false;
            if (Active == this) Active = null;
            MissionTracker.Remove(this);
            var ui = UiManager.Instance;
            if (ui)
            {
                var c = ui.Find(ConfirmId);
                if (c) ui.Close(c);
            }
            if (timerView && ui) ui.Close(timerView);
            timerView = null;
            if (beacon) Destroy(beacon.gameObject);
            beacon = null;
        }

        // ---- 타이머 HUD ----

        void OpenTimer()
        {
            // Opens the timer HUD fresh and shows every control except the digit source images,
            // the bonus digits and the bonus bases. TickTimer then copies digit images into the
            // slots.
            var ui = UiManager.Instance;
            if (!ui) return;
            if (timerView) ui.Close(timerView);
            timerView = ui.Open(PartyTimerId);
            if (!timerView) return;
            foreach (var c in timerView.Controls)
                if (c.Data.IdName is var n && (true != n?.Contains("TIMENUM") && true != n?.Contains("BONUSTIME")
                    && true != n?.Contains("BASE2ND") && true != n?.Contains("BASE3TH"))) c.gameObject.SetActive(true);
                else c.gameObject.SetActive(false);
            TickTimer();
        }

        void TickTimer()
        {
            // The clock never drops below 0. Clamping to 5999999 ms keeps minutes at two digits.
            // Example: 75.5 s gives 75500 ms, so minutes 1, seconds 15, fraction 500, and digits 0
            // 1 1 5 5 0 0.
            PartyClock = Mathf.Max(0f, PartyClock - Time.deltaTime);
            if (!timerView) return;
            int ms = Mathf.Clamp(Mathf.FloorToInt(PartyClock * 1000f), 0, 5999999);
            int mi = ms / 60000, s = (ms / 1000) % 60, f = ms % 1000;
            int[] d = { mi / 10, mi % 10, s / 10, s % 10, f / 100, (f / 10) % 10, f % 10 };
            string[] slot = { "ID_PARTYPATROL_TIME1ST", "ID_PARTYPATROL_2ND", "ID_PARTYPATROL_TIME3RD",
                "ID_PARTYPATROL_TIME4TH", "ID_PARTYPATROL_5TH", "ID_PARTYPATROL_TIME6TH", "ID_PARTYPATROL_TIME7TH" };
            for (int i = 0; i < 7; i++)   // 자리마다 숫자 N은 TIMENUM(N+1)
            {
                var dst = MissionUi.Image(timerView, slot[i]);
                var num = MissionUi.Image(timerView, "ID_PARTYPATROL_TIMENUM" + (d[i] + 1).ToString("00"));
                // Each slot takes the texture and UV rect of the matching digit image, and is
                // hidden if that image has no texture.
                if (dst && num) { dst.texture = num.texture; dst.uvRect = num.uvRect; dst.enabled = num.texture; }
            }
            // 추가시간 표시: BONUSTIME01~10 = 십의 자리, 11~20 = 일의 자리
            bool bon = bonusShow > 0f && bonusSeconds > 0;
            // bon is read before the countdown, so the bonus still shows on the frame the timer
            // runs out.
            if (bonusShow > 0f) bonusShow -= Time.deltaTime;
            // Bonus is capped at 99; 15 seconds lights BONUSTIME02 and BONUSTIME16.
            int sec = Mathf.Clamp(bonusSeconds, 0, 99);
            timerView.SetVisible("ID_PARTYPATROL_BASE2ND", bon);
            for (int j = 1; j <= 20; j++)
            {
                bool on = bon && (j <= 10 ? j - 1 == sec / 10 : j - 11 == sec % 10);
                timerView.SetVisible("ID_PARTYPATROL_BONUSTIME" + j.ToString("00"), on);
            }
        }

        // 남은 시간이 10.5초 아래로 내려가면 카운트다운 효과를 켜고, 다시 늘어나면 끈다.
        void PatrolBanners()
        {
            // While posts remain, PatrolAlert(false) is called each frame, following the
            // PatrolAlert(true) from BeginParty.
            if (Visited < Posts.Count) GameEffects.PatrolAlert(false);
            if (PartyClock < 10.5f && !countShown) { countShown = true; GameEffects.PatrolCount(); }
            else if (PartyClock >= 10.5f && countShown) { countShown = false; GameEffects.PatrolCountStop(); }
        }
    }
}
