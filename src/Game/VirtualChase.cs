/*
 * Runs a timed team match in which the player's pack and a rival pack score crashes against an HUV
 * car, either offline with simulated scoring or online with the server as referee. Register
 * creates the single Active instance in the Waiting phase. Offline, Update fills the roster on a
 * clock, shows a notice and calls StartMatch. It then ticks the HUV, the AI score clocks and the
 * HUD until the timer runs out, and Finish pays rewards through Progress.Reward. Online, server
 * pushes routed by OnPush into Handle move the match along: vhuv.start calls NetStart, score, huv
 * and owner messages update state, vhuv.end calls NetFinish, and NetUpdate replaces the offline
 * Update logic. Ending paths destroy the GameObject, and OnDestroy clears Active and closes any
 * screens and cars still left.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Virtual HUV mode. Players register for a 4-man or 8-man match in
    /// which a white and a red pack score by bumping the HUV; the pack with
    /// more crashes when the timer runs out wins.
    ///
    /// HUV AI is the general HuvTarget class, so it lives outside this mode
    /// and can be reused elsewhere.
    /// </summary>
    public sealed class VirtualChase : MonoBehaviour
    {
        /// <summary>
        /// The one live match. Register returns it instead of creating a second one, and OnDestroy
        /// clears it when this instance goes away.
        /// </summary>
        public static VirtualChase Active { get; private set; }

        public enum Phase { Waiting, Running, Done }
        public Phase State => phase;

        /// <summary>
        /// Screen ids passed to UiManager.Open for the views this mode opens.
        /// </summary>
        public const int PlayInfoId = 900000;      // UI_VirtualChasePlayInfo
        public const int HudId = 910000;           // UI_VirtualChase
        public const int ResultId = 3810000;       // UI_VirtualChasingResult
        public const int NoticeId = 3820000;       // UI_VirtualChasingNotice
        public const int WaitId = 3830000;         // UI_VirtualChasingWait

        /// <summary>4 or 8.</summary>
        public int TeamSize { get; private set; }
        /// <summary>
        /// Starting value of the offline timer; NetStart also uses it when the start message has no
        /// seconds, and Finish uses it to work out seconds played.
        /// </summary>
        public float MatchSeconds = 180;
        /// <summary>
        /// Minimum seconds between two counted crashes; Crash ignores hits while cooldown is above
        /// zero.
        /// </summary>
        public float CrashCooldown = 1.5f;
        /// <summary>
        /// Offline, the roster counter climbs from 1 to full over this many seconds.
        /// </summary>
        public float FillSeconds = 12;

        /// <summary>Crashes scored by the white pack.</summary>
        public int WhiteCrashes => white;
        /// <summary>Crashes scored by the red pack.</summary>
        public int RedCrashes => red;
        /// <summary>Crashes scored by the player.</summary>
        public int PlayerCrashes => mine;
        public float TimeLeft => timer;
        public HuvTarget Huv => huv;
        public int Waiting => waiting;

        Phase phase;
        float timer;
        /// <summary>
        /// Counts down every running frame; Crash sets it back to CrashCooldown.
        /// </summary>
        float cooldown;
        /// <summary>
        /// Seconds spent in the offline Waiting phase; drives the simulated roster count.
        /// </summary>
        float fillClock;

        /// <summary>
        /// Pack totals and the player's own count. Online, white and red are overwritten by the
        /// server's score and end messages.
        /// </summary>
        int white, red, mine;
        /// <summary>
        /// One countdown per AI driver; each time one expires, that pack scores one crash. White
        /// has one fewer because the player fills the last white slot.
        /// </summary>
        readonly List<float> whiteAi = new List<float>();
        readonly List<float> redAi = new List<float>();
        HuvTarget huv;

        /// <summary>
        /// Open views, kept so they can be closed; null when not open.
        /// </summary>
        NuiView play, hud, waitView, notice;
        /// <summary>
        /// Players counted in the roster, shown on the wait screen; starts at 1 for the player.
        /// </summary>
        int waiting;
        /// <summary>
        /// Seconds left before the notice starts the offline match by itself.
        /// </summary>
        float noticeLeft;

        /// <summary>
        /// Returns the existing match if there is one. It returns null with a popup when another
        /// mission mode is running or RushTime is in progress.
        /// </summary>
        public static VirtualChase Register(int teamSize)
        {
            if (Active) return Active;
            if (ChaseMission.Active || RushTime.Joined || DeliveryService.Active
                || PatrolMission.Active || UndercityStage.Active)
            {
                UiPopup.Message(MissionText.Get("10966"), null);
                return null;
            }
            if (RushTime.Participating)
            {
                UiPopup.Message(MissionText.Get("10967"), null);
                return null;
            }

            // A team size of 8 or more gives 8 and anything else gives 4, so 6 becomes 4.
            var o = new GameObject("Virtual HUV").AddComponent<VirtualChase>();
            o.TeamSize = teamSize >= 8 ? 8 : 4;
            o.phase = Phase.Waiting;
            o.waiting = 1;
            // Online is fixed here once and decides whether Update or NetUpdate runs the match.
            o.Online = OnlineSession.Active;
            Active = o;

            if (o.Online)
            {
                // Register with the server and wait for the roster to fill.
                MissionNet.Ensure();
                // The wait screen is already shown below; this reply only updates the count, or
                // tears the match down.
                OnlineSession.Instance.Net.Request("vhuv.register",
                    new Dictionary<string, object> { {"size", o.TeamSize} },
                    r =>
                    {
                        // A destroyed Unity object compares equal to null, so a reply arriving
                        // after Cancel or destruction is dropped.
                        if (o == null) return;
                        // No reply or no ok flag: the server's error text is shown, or a fallback,
                        // and the match is marked Done and destroyed.
                        if (r == null || !MiniJson.B(r, "ok"))
                        {
                            UiPopup.Message(r?.S("error", "Registration failed.") ?? "No answer from the server.", null);
                            o.phase = Phase.Done;
                            Destroy(o.gameObject);
                            return;
                        }
                        o.waiting = r.I("waiting", 1);
                        o.ShowWait();
                    });
            }

            // Runs for both modes right away, before any server reply.
            ChatBox.System(MissionText.Get("10942"));
            o.ShowWait();
            return o;
        }

        /// <summary>The Virtual HUV post's talk: the script window's VC44 / VC88 buttons sign up
        /// for the 4-man or the 8-man match, VCDENY walks away.</summary>
        public static void Offer()
        {
            var ui = UiManager.Instance;
            // No dialog opens while a match exists, because Active makes w null and the method
            // returns.
            var w = Active ? null : MissionUi.Script("", "Virtual HUV");
            if (!w) return;
            w.SetVisible("ID_QUESTDIALOG_DONE", false);
            foreach (var id in new[] { "ID_QUESTDIALOG_VC44", "ID_QUESTDIALOG_VC88", "ID_QUESTDIALOG_VCDENY" }) w.SetVisible(id, true);
            // Each button closes the script window before acting; Register can still refuse and
            // return null.
            ui.On("ID_QUESTDIALOG_VC44", _ => { MissionUi.CloseScript(); Register(4); });
            ui.On("ID_QUESTDIALOG_VC88", _ => { MissionUi.CloseScript(); Register(8); });
            ui.On("ID_QUESTDIALOG_VCDENY", _ => MissionUi.CloseScript());
        }

        /// <summary>
        /// The wait view is opened once and reused. Only the text for the current team size is
        /// shown, and it gets the waiting count.
        /// </summary>
        void ShowWait()
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            if (!waitView) waitView = ui.Open(WaitId);
            if (!waitView) return;
            waitView.SetVisible("ID_VIRTUAL_CHASING_WAIT44_TEXT", TeamSize == 4);
            waitView.SetVisible("ID_VIRTUAL_CHASING_WAIT88_TEXT", TeamSize == 8);
            waitView.SetText(TeamSize == 4 ? "ID_VIRTUAL_CHASING_WAIT44_TEXT" : "ID_VIRTUAL_CHASING_WAIT88_TEXT",
                MissionText.Printf("%d", waiting));
        }

        void Update()
        {
            var dt = Time.deltaTime;
            // Online matches are driven entirely by NetUpdate and server pushes.
            if (Online)
            {
                NetUpdate(dt);
                return;
            }

            switch (phase)
            {
                case Phase.Waiting:
                    fillClock += dt;
                    // With TeamSize 4 and FillSeconds 12 there are 8 slots, so n = 1 +
                    // floor(fillClock / 12 * 7): at 6 seconds n is 1 + floor(3.5) = 4, and at 12
                    // seconds it is 8. The count is capped at TeamSize * 2 below.
                    var n = 1 + Mathf.FloorToInt(fillClock / FillSeconds * (TeamSize * 2 - 1));
                    if (n != waiting)
                    {
                        waiting = Mathf.Min(n, TeamSize * 2);
                        ShowWait();
                    }
                    // Once the roster is full, the notice opens once, and either its OK button or
                    // the 3-second countdown starts the match.
                    if (waiting >= TeamSize * 2)
                    {
                        if (!notice)
                        {
                            var ui = UiManager.Instance;
                            notice = ui ? ui.Open(NoticeId) : null;
                            if (notice)
                                ui.On("ID_VIRTUAL_CHASING_OK", _ => StartMatch());
                            noticeLeft = 3;
                        }
                        noticeLeft -= dt;
                        if (noticeLeft <= 0) StartMatch();
                    }
                    break;

                case Phase.Running:
                    timer -= dt;
                    cooldown -= dt;
                    // A missing or destroyed HUV car is respawned; if spawning fails, the match
                    // ends early.
                    if (huv == null || !huv.Car)
                    {
                        SpawnHuv();
                        if (huv == null) { Finish(); return; }
                    }
                    huv.Tick();
                    // Red has TeamSize AI clocks and white one fewer, so the player's own crashes
                    // must make up the gap for white to win.
                    Tick(whiteAi, ref white, dt);
                    Tick(redAi, ref red, dt);
                    Hud();
                    if (timer <= 0) Finish();
                    break;
            }
        }

        /// <summary>
        /// Each clock counts down by dt. On reaching zero or below it is reset to a random 9 to 16
        /// seconds and the pack scores one crash, so a clock scores at most once per frame. At
        /// about 12.5 seconds a crash, an AI adds roughly 14 crashes over a 180-second match.
        /// </summary>
        void Tick(List<float> clocks, ref int score, float dt)
        {
            for (var i = 0; i < clocks.Count; i++)
            {
                clocks[i] -= dt;
                if (clocks[i] > 0) continue;
                clocks[i] = Random.Range(9f, 16f);
                score++;
            }
        }

        // ---- It begins -----------------------------------------------------

        /// <summary>
        /// KeyInputVHuvStart. Starts the offline match once the roster is full,
        /// from the notice's OK button or after the notice has shown for three seconds.
        /// </summary>
        public void StartMatch()
        {
            // Only a Waiting match starts, which makes repeated calls harmless.
            if (phase != Phase.Waiting) return;
            var ui = UiManager.Instance;
            if (waitView && ui) ui.Close(waitView);
            waitView = null;

            phase = Phase.Running;
            timer = MatchSeconds;
            white = red = mine = 0;
            whiteAi.Clear();
            redAi.Clear();
            // One white slot is left for the player; red gets a full team of AI clocks.
            for (var i = 0; i < TeamSize - 1; i++) whiteAi.Add(Random.Range(9f, 16f));
            for (var i = 0; i < TeamSize; i++) redAi.Add(Random.Range(9f, 16f));

            // The played count is saved at start, so a match left early still counts.
            var r = MissionRecords.Current;
            r.VirtualPlayed++;
            r.Save();

            OpenScreens();
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            SpawnHuv();
            Hud();
        }

        /// <summary>
        /// Closes the notice, then opens the play-info and HUD screens.
        /// </summary>
        void OpenScreens()
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            if (notice) ui.Close(notice);
            notice = null;

            play = ui.Open(PlayInfoId);
            // The ten digit images are hidden because they only serve as art sources that Hud
            // copies into the time slots.
            if (play)
                for (var i = 0; i < 10; i++)
                    play.SetVisible($"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{i}", false);

            hud = ui.Open(HudId);
            if (hud)
                foreach (var c in hud.Controls)
                {
                    // Controls whose id contains _CRASH_ or _HUV are hidden at start; Hud turns on
                    // the ones it needs.
                    var id = c.Data.IdName ?? "";
                    if (id.Contains("_CRASH_") || id.Contains("_HUV"))
                        c.gameObject.SetActive(false);
                }
        }

        /// <summary>
        /// Online teardown: it closes the views and removes both AI HUV cars.
        /// </summary>
        void CloseScreens()
        {
            var ui = UiManager.Instance;
            if (ui)
            {
                if (play) ui.Close(play);
                if (hud) ui.Close(hud);
            }
            play = hud = null;
            whiteCar?.Remove(false);
            redCar?.Remove(false);
            whiteCar = redCar = null;
        }

        /// <summary>KeyInputVHuvCreateCar.</summary>
        void SpawnHuv()
        {
            // The player car comes from GameFlow when present, otherwise from the city session.
            var session = CitySession.Current;
            DriftCar player = GameFlow.Instance ? GameFlow.Instance.PlayerCar
                : (session ? session.Car : null);

            // Any previous HUV is removed first, so only one exists.
            huv?.Remove(false);
            huv = HuvTarget.Spawn(session ? session.Traffic : null, player,
                HuvTarget.Pick(false, PlayerProfile.Current?.Level ?? 1), false);
            // A player hit on this HUV goes through Crash, which applies the cooldown.
            if (huv != null)
                huv.PlayerHit += _ => Crash();
        }

        /// <summary>The chaser's car bumped the HUV.</summary>
        public void Crash()
        {
            // Hits count only while Running and outside the cooldown. The cooldown is set before
            // anything else, including before the online early return.
            if (phase != Phase.Running || cooldown > 0) return;
            cooldown = CrashCooldown;
            if (Online)
            {
                // Online, the crash is claimed against the opposing HUV player, and mine rises
                // only when the server answers ok.
                var name = TargetName;
                if (string.IsNullOrEmpty(name) || !OnlineSession.Active) return;
                OnlineSession.Instance.Net.Request("vhuv.crash",
                    new Dictionary<string, object> { {"target", name} },
                    r => { if (r != null && MiniJson.B(r, "ok")) mine++; });
                return;
            }

            // Offline, a player crash counts for the white pack and for the player.
            white++;
            mine++;
            // The int overload of Random.Range excludes its maximum, so the sound index is 2 to 5.
            AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + Random.Range(2, 6), 1f);
        }

        // ---- HUD -----------------------------------------------------------

        void Hud()
        {
            if (play)
            {
                // Splits the timer into minutes, seconds and milliseconds. For 83.456 this gives
                // sec 83, millis 456, m 1 and s 23, so the slots from TIME_6 down read 0 (hidden),
                // 1, 2, 3, 4, 5, 6. A negative timer shows as zero, and m wraps past an hour.
                var sec = Mathf.Max(0, Mathf.FloorToInt(timer));
                var millis = Mathf.Clamp(Mathf.FloorToInt((timer - sec) * 1000), 0, 999);
                var m = sec % 3600 / 60;
                var s = sec % 60;
                // Minutes are 2 digits, seconds are 2 digits, millis are 3.
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_6",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{m / 10 % 10}", m / 10 != 0);
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_5",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{m % 10}", true);
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_4",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{s / 10}", true);
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_3",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{s % 10}", true);
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_2",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{millis / 100}", true);
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_1",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{millis % 100 / 10}", true);
                ChaseScreens.CopyArt(play, "ID_VIRTUALCHASEPLAYINFO_TIME_0",
                    $"ID_VIRTUALCHASEPLAYINFO_TIME_NUM_{millis % 10}", true);
            }

            if (hud)
            {
                var player = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
                // Online the target is the opposing HUV (an AI car or a remote player); offline it
                // is the HUV car. The distance is 0 when either end is missing.
                var target = Online ? TargetTransform() : huv != null && huv.Car ? huv.Car.transform : null;
                var d = target && player ? Mathf.Clamp(Mathf.RoundToInt(
                    Vector3.Distance(target.position, player.transform.position)), 0, 99999) : 0;
                // At 500 or more the distance switches to the red digit set.
                var far = d >= 500;
                var prefix = far ? "ID_VIRTUALCHASING_RED_CRASH_" : "ID_VIRTUALCHASING_WHITE_CRASH_";
                // Splits the distance into five digits and hides leading zeros. 372 gives
                // 0,0,3,7,2, so positions 0 and 1 are hidden. The last digit always shows, so 0
                // reads as 0.
                var digits = new[] { d / 10000 % 10, d / 1000 % 10, d / 100 % 10, d / 10 % 10, d % 10 };
                var lead = true;
                for (var c = 0; c < 5; c++)
                {
                    if (digits[c] != 0 || c == 4) lead = false;
                    // Both position sets are written each frame, but only the set matching far is
                    // visible.
                    ChaseScreens.CopyArt(hud, $"ID_VIRTUALCHASING_WHITE_NUMPOS{c}", prefix + digits[c],
                        !far && !lead);
                    ChaseScreens.CopyArt(hud, $"ID_VIRTUALCHASING_RED_NUMPOS{c}", prefix + digits[c],
                        far && !lead);
                }
                hud.SetVisible("ID_VIRTUALCHASING_LENGTH0", !far);
                hud.SetVisible("ID_VIRTUALCHASING_LENGTH1", far);
                // Offline IAmHuv is always false, so the next-HUV icon shows.
                hud.SetVisible("ID_VIRTUALCHASING_NEXT_HUV0", !IAmHuv);
                hud.SetVisible("ID_VIRTUALCHASING_MY_HUV0", IAmHuv);
            }
        }

        // ---- End of match --------------------------------------------------

        void Finish()
        {
            // A second call is ignored. Only a strictly higher white total wins, so a tie counts
            // as a loss.
            if (phase == Phase.Done) return;
            phase = Phase.Done;
            var won = white > red;

            var ui = UiManager.Instance;
            if (ui)
            {
                if (play) ui.Close(play);
                if (hud) ui.Close(hud);
            }
            play = hud = null;
            huv?.Remove(false);
            huv = null;

            // Restores the city's music, posts the win or loss chat line and plays screen effect
            // 10 or 9.
            if (GameFlow.Instance)
                AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            ChatBox.System(MissionText.Get(won ? "10973" : "10974"));
            GameEffects.Screen(won ? 10 : 9);
            if (won)
            {
                var w = MissionRecords.Current;
                w.VirtualWins++;
                w.Save();
            }

            // Reward inputs are captured before the deferred callback. Crashes are capped at 30.
            // Seconds played is MatchSeconds minus the remaining time floored at zero: ending at
            // 50 seconds left of 180 gives 130.
            var profile = PlayerProfile.Current;
            var level = profile?.Level ?? 1;
            var crashes = Mathf.Min(mine, 30);
            var size = TeamSize;
            var seconds = MatchSeconds - Mathf.Max(0, timer);
            // Without a profile nothing is granted and the object is destroyed at once.
            if (profile == null) { Destroy(gameObject); return; }
            var args = new Dictionary<string, object>
            {
                {"won", won}, {"crashes", crashes}, {"size", size}, {"seconds", (double)seconds}
            };
            // Progress.Reward receives the match args, a function that grants experience and mito
            // locally from Reward, and a callback that shows the result and destroys the object
            // shortly after.
            Progress.Reward("vhuv", args, () =>
            {
                // Experience passes through MitaDrink.Apply before it is added. LevelUps is the
                // profile level after the grant minus the level before it.
                var exp = MitaDrink.Apply(Reward.Exp(level, crashes, won));
                var mito = Reward.Mito(level, won);
                var before = profile.Level;
                profile.AddExp(exp);
                profile.Mito += mito;
                return new Progress.Result { Ok = true, Exp = exp, Mito = mito,
                    LevelUps = profile.Level - before };
            }, r =>
            {
                // A result that is not Ok shows zero experience and mito.
                ShowResult(r.Ok ? r.Exp : 0, r.Ok ? r.Mito : 0, r.Drop);
                Destroy(gameObject, 0.1f);
            });
        }

        /// <summary>UI_VirtualChasingResult.</summary>
        public static NuiView ShowResult(long exp, long mito, string drop)
        {
            // Returns null when the UI or the view is missing. Only the first item slot can show a
            // drop, and the others show their empty marker.
            var ui = UiManager.Instance;
            if (!ui) return null;
            var v = ui.Open(ResultId);
            if (!v) return null;
            v.SetText("ID_VIRTUAL_CHASING_RESULT_EXP", MissionText.Printf("%d", exp));
            v.SetText("ID_VIRTUAL_CHASING_RESULT_MITO", MissionText.Printf("%d", mito));
            for (var i = 0; i < 4; i++)
            {
                var has = i == 0 && !string.IsNullOrEmpty(drop);
                v.SetVisible($"ID_VIRTUAL_CHASING_RESULT_ITEM{i}", has);
                v.SetVisible($"ID_VIRTUAL_CHASING_SLOTX_{i}", !has);
            }
            // Hides the count labels 0, 1, 3 and 4; label 2 is left as it is.
            foreach (var n in new[] { "0", "1", "3", "4" })
                v.SetVisible("ID_VC_RESULT_ITEM_COUNT" + n, false);
            // The OK button closes whichever view raised it.
            ui.On("ID_VIRTUAL_CHASING_RESULT_OK", view => ui.Close(view));
            return v;
        }

        /// <summary>
        /// Set once in Register from OnlineSession.Active.
        /// </summary>
        public bool Online { get; private set; }
        /// <summary>
        /// Names of the players acting as each pack's HUV, set by SetHuvs from server data.
        /// </summary>
        public string WhiteHuv { get; private set; }
        public string RedHuv { get; private set; }
        /// <summary>Which pack you are in. Only set for an online game.</summary>
        public string Team { get; private set; } = "white";
        /// <summary>
        /// True when your own pack's HUV name matches your profile name; always false offline.
        /// TargetName below is the other pack's HUV, which is who you must hit.
        /// </summary>
        public bool IAmHuv =>
            Online && (Team == "white" ? WhiteHuv : RedHuv) == PlayerProfile.Current?.Name;

        /// <summary>The player you are out to hit with your car.</summary>
        public string TargetName => Team == "white" ? RedHuv : WhiteHuv;

        /// <summary>
        /// Entry point for server pushes. They are ignored without an online Active match, and any
        /// exception from Handle is logged instead of rethrown.
        /// </summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            var v = Active;
            if (!v || !v.Online) return;
            try { v.Handle(t, m); } catch (System.Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Apart from wait and start, messages carry a match id and are dropped unless it equals
        /// netId, which NetStart set.
        /// </summary>
        void Handle(string t, Dictionary<string, object> m)
        {
            switch (t)
            {
                case "vhuv.wait":
                    if (phase != Phase.Waiting) return;
                    // The roster count updates only while Waiting.
                    waiting = m.I("waiting", waiting);
                    ShowWait();
                    break;

                case "vhuv.start":
                    NetStart(m);
                    break;

                case "vhuv.score":
                    if (m.I("id", 0) != netId) return;
                    // The server's totals replace the local ones instead of adding to them.
                    white = m.I("white", 0);
                    red = m.I("red", 0);
                    AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + Random.Range(2, 6), 1f);
                    break;

                case "vhuv.huv.next":
                    if (m.I("id", 0) != netId) return;
                    SetHuvs(m.O("huv"));
                    break;

                case "vhuv.huv":
                    if (m.I("id", 0) != netId) return;
                    // Non-owners copy the owner's car states; the list order is white then red,
                    // matching what NetUpdate sends.
                    SetHuvs(m.O("huv"));
                    if (netOwner) break;          // we drive these cars ourselves
                    var cars = m.L("cars");
                    if (cars != null)
                    {
                        ApplyCar(whiteCar, cars.Count > 0 ? cars[0] : null);
                        ApplyCar(redCar, cars.Count > 1 ? cars[1] : null);
                    }
                    break;

                case "vhuv.owner":
                    if (m.I("id", 0) != netId) return;
                    // Ownership is recomputed on every owner message. The new owner reveals both
                    // AI cars and takes them out of remote mode, so NetUpdate starts ticking them
                    // locally.
                    netOwner = m.S("owner", null) == PlayerProfile.Current?.Name;
                    if (!netOwner) break;
                    // We just became the owner: the last snapshot told us where
                    // these cars were, so bring it up as our own.
                    foreach (var car in new[] { whiteCar, redCar })
                    {
                        if (car == null || !car.Car) continue;
                        ShowCar(car.Car, true);
                        car.Car.SetRemote(false);
                    }
                    break;

                case "vhuv.end":
                    if (m.I("id", 0) != netId) return;
                    NetFinish(m);
                    break;
            }
        }

        /// <summary>
        /// JSON numbers may arrive as double, long or int; anything else becomes 0.
        /// </summary>
        static float F(object o) => o is double d ? (float)d : o is long l ? (float)l : o is int i ? i : 0;

        /// <summary>Turns a car's renderers and colliders on or off.</summary>
        static void ShowCar(TrafficCar c, bool on)
        {
            // Inactive children are included, so hidden parts toggle too.
            if (!c) return;
            foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
            foreach (var col in c.GetComponentsInChildren<Collider>(true)) col.enabled = on;
        }

        static void ApplyCar(HuvTarget t, object state)
        {
            // Needs at least five numbers. The first three form the position, and the other two
            // are passed on to ApplyRemote.
            if (t == null || !t.Car || !(state is List<object> s) || s.Count < 5) return;
            if (!t.Car.Remote) t.Car.SetRemote(true);
            var wasHidden = !t.Car.HasRemoteState;
            // Non-owner cars are spawned hidden. Each becomes visible on the first state it
            // receives, when HasRemoteState was still false.
            t.Car.ApplyRemote(new Vector3(F(s[0]), F(s[1]), F(s[2])), F(s[3]), F(s[4]));
            // Show the car once it has its first position.
            if (wasHidden) ShowCar(t.Car, true);
        }

        /// <summary>
        /// Takes the match id, size, team and owner from the server, closes the wait screen and
        /// starts running with the server's time. Online there are no AI score clocks.
        /// </summary>
        void NetStart(Dictionary<string, object> m)
        {
            netId = m.I("id", 0);
            TeamSize = m.I("size", TeamSize);
            Team = m.S("team", "white");
            netOwner = m.S("owner", null) == PlayerProfile.Current?.Name;
            var ui = UiManager.Instance;
            if (waitView && ui) ui.Close(waitView);
            waitView = null;
            phase = Phase.Running;
            timer = (float)m.N("seconds", MatchSeconds);
            white = red = mine = 0;
            var r = MissionRecords.Current;
            r.VirtualPlayed++;
            r.Save();
            OpenScreens();
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            SetHuvs(m.O("huv"));
        }

        /// <summary>
        /// Online match state. netOwner marks the client that simulates and shares the AI cars.
        /// whiteCar and redCar are null whenever that pack's HUV is a player.
        /// </summary>
        int netId;
        bool netOwner;
        bool whiteIsAi, redIsAi;
        /// <summary>
        /// Counts down to the next state broadcast from the owner.
        /// </summary>
        float netShareTimer;
        HuvTarget whiteCar, redCar;

        void SetHuvs(Dictionary<string, object> h)
        {
            // A null HUV message changes nothing. The chat notice fires only when you newly become
            // your pack's HUV.
            if (h == null) return;
            var was = IAmHuv;
            WhiteHuv = h.S("white", null);
            RedHuv = h.S("red", null);
            whiteIsAi = h.B("whiteAi");
            redIsAi = h.B("redAi");
            if (IAmHuv && !was) ChatBox.System(MissionText.Get("10971"));

            // A pack without a driver gets an AI car; its owner simulates it,
            // the others only show it.
            whiteCar = HuvCar(whiteCar, whiteIsAi);
            // Each pack's car is created, kept or removed to match its AI flag.
            redCar = HuvCar(redCar, redIsAi);
        }

        HuvTarget HuvCar(HuvTarget car, bool ai)
        {
            // A player-driven pack has no AI car. An existing live car is kept, and otherwise a
            // new one is spawned.
            if (!ai) { car?.Remove(false); return null; }
            if (car != null && car.Car) return car;
            var session = CitySession.Current;
            DriftCar player = GameFlow.Instance ? GameFlow.Instance.PlayerCar
                : (session ? session.Car : null);
            var t = HuvTarget.Spawn(session ? session.Traffic : null, player,
                HuvTarget.Pick(false, PlayerProfile.Current?.Level ?? 1, 0), false);
            // A failed spawn leaves the pack without a car.
            if (t == null) return null;
            // Non-owners show the car only from network state, so it starts remote and hidden.
            if (!netOwner)
            {
                t.Car.SetRemote(true);
                ShowCar(t.Car, false);
            }
            // The check reads the fields at hit time, so only bumping the opposing pack's car
            // counts as a crash.
            t.PlayerHit += _ => { if (t == (Team == "white" ? redCar : whiteCar)) Crash(); };
            return t;
        }

        /// <summary>
        /// Prefers the opposing AI car. Otherwise it finds the remote player whose driver name
        /// equals TargetName, and returns null if there is none.
        /// </summary>
        Transform TargetTransform()
        {
            var c = Team == "white" ? redCar : whiteCar;
            if (c != null && c.Car) return c.Car.transform;
            var name = TargetName;
            var remotes = OnlineSession.Instance ? OnlineSession.Instance.Remotes : null;
            if (remotes == null || string.IsNullOrEmpty(name)) return null;
            foreach (var r in remotes.All)
                if (r && r.DriverName == name) return r.transform;
            return null;
        }

        void NetUpdate(float dt)
        {
            // Only a running match updates; waiting and ending are handled by pushes.
            if (phase != Phase.Running) return;
            timer -= dt;
            cooldown -= dt;

            // Returns null for a missing car so the shared list keeps its white and red positions.
            object S(HuvTarget t) => t != null && t.Car ? t.Car.NetState().Cast<object>().ToList() : null;

            // The simulation belongs to its owner; the others only display it.
            foreach (var car in new[] { whiteCar, redCar })
                if (car != null && car.Car && !car.Car.Remote) car.Tick();

            // Without an AI target car, getting close to the target player counts as a crash.
            var player = GameFlow.Instance ? GameFlow.Instance.PlayerCar
                : (CitySession.Current ? CitySession.Current.Car : null);
            // When the target is a player rather than an AI car, coming within 5.5 units counts as
            // a crash. The cooldown limits this to one claim per CrashCooldown.
            var target = TargetTransform();
            var targetCar = Team == "white" ? redCar : whiteCar;
            if (targetCar == null && player && target
                && Vector3.Distance(player.transform.position, target.position) < 5.5f)
                Crash();

            // The owner shares the state of the AI cars.
            netShareTimer -= dt;
            // The owner broadcasts AI car states every 0.2 seconds while at least one car exists.
            if (netOwner && netShareTimer <= 0 && OnlineSession.Active && (whiteCar != null || redCar != null))
            {
                netShareTimer = 0.2f;
                OnlineSession.Instance.Net.Send("vhuv.huv",
                    new Dictionary<string, object> { {"cars", new List<object> { S(whiteCar), S(redCar) } } });
            }

            Hud();
        }

        /// <summary>
        /// The server decides the winner and the final totals. A second end message is ignored.
        /// </summary>
        void NetFinish(Dictionary<string, object> m)
        {
            if (phase == Phase.Done) return;
            phase = Phase.Done;
            var won = m.B("won");
            white = m.I("white", 0);
            red = m.I("red", 0);

            CloseScreens();
            if (GameFlow.Instance)
                AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            ChatBox.System(MissionText.Get(won ? "10973" : "10974"));
            GameEffects.Screen(won ? 10 : 9);
            if (won)
            {
                var w = MissionRecords.Current;
                w.VirtualWins++;
                w.Save();
            }
            // Driver data in the end message is passed to OnlineSession.ApplyDriver.
            if (m.O("driver") != null) OnlineSession.ApplyDriver(m.O("driver"));

            long exp = 0, mito = 0;
            string drop = null;
            // Reads your row by profile name; if several rows match, the last one wins. Without a
            // matching row the result shows zeros.
            foreach (var o in m.L("rows") ?? new List<object>())
            {
                if (!(o is Dictionary<string, object> r)) continue;
                if (r.S("name", null) != PlayerProfile.Current?.Name) continue;
                exp = (long)r.N("exp", 0);
                mito = (long)r.N("mito", 0);
                drop = r.S("drop", null);
                mine = r.I("crashes", 0);
            }
            ShowResult(exp, mito, drop);
            Destroy(gameObject, 0.1f);
        }

        /// <summary>Skips to the result.</summary>
        public void FinishNow()
        {
            // Setting the timer to zero lets the next offline Update call Finish. Online, the
            // match still ends on vhuv.end.
            if (phase == Phase.Running) timer = 0;
        }

        public void Cancel()
        {
            // Tells the server to cancel registration while Waiting or to leave a running match,
            // without waiting for a reply, then destroys the match.
            if (phase == Phase.Done) return;
            if (Online && OnlineSession.Active)
                OnlineSession.Instance.Net.Request(
                    phase == Phase.Waiting ? "vhuv.cancel" : "vhuv.leave", new Dictionary<string, object>(), null);
            phase = Phase.Done;
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Clears Active only when it still points here. Any views and cars left are closed and
            // removed.
            if (Active == this) Active = null;
            var ui = UiManager.Instance;
            if (ui)
            {
                if (play) ui.Close(play);
                if (hud) ui.Close(hud);
                if (waitView) ui.Close(waitView);
                if (notice) ui.Close(notice);
            }
            huv?.Remove(false);
            whiteCar?.Remove(false);
            redCar?.Remove(false);
        }

        public static class Reward
        {
            /// <summary>MassMediaResultVirtualHuv.</summary>
            public static long Exp(int level, int crashes, bool won)
            {
                // With level 10 and 12 crashes, a loss gives 300 + 500 + 360 = 1160 and a win
                // gives 1160 * 3 / 2 = 1740. Crashes above 30 add nothing, and integer division
                // drops halves.
                var e = 300L + 50L * level + 30L * Mathf.Clamp(crashes, 0, 30);
                return won ? e * 3 / 2 : e;
            }
            public static long Mito(int level, bool won)
            {
                // With level 10, a loss gives 2000 + 2500 = 4500 and a win gives 6750.
                var m = 2000L + 250L * level;
                return won ? m * 3 / 2 : m;
            }
        }
    }
}
