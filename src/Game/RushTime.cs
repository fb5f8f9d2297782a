/*
 * Runs a recurring boss event: a zone is announced near the player, drivers gather there, then a
 * boss vehicle is spawned and hit until its health reaches zero or a round timer runs out. Update
 * drives a single phase cycle (Idle, Waiting, Running, Result) using one shared countdown, timer,
 * which each phase re-arms for the next. Offline, simulated AI drivers join the zone and hit the
 * boss, and Win pays out rewards locally. Once a server event id (netId) is set, Update hands
 * control to NetUpdate: server pushes arrive through OnPush and Handle, and the client only
 * reports its zone presence, batched hits and, as the owner, the boss car's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    // Rush Time: a recurring Downtown event. A zone opens on the map; once
    // enough drivers wait in it, a boss HUV spawns there and everyone hits it
    // against a round timer. AI drivers chip at it too; whoever lands the last
    // hit wins. Online, the server runs the event and this mirrors it.
    public sealed class RushTime : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach and cleared in OnDestroy; the static Joined, Participating and OnPush
        /// members read it and do nothing while it is null.
        /// </summary>
        public static RushTime Instance { get; private set; }

        /// <summary>
        /// View ids passed to UiManager.Open for the running info panel, the waiting screen and the
        /// result screen; OpenInfo also derives the digit-art control ids from the 29000xx range.
        /// </summary>
        public const int InfoId = 2900000;
        public const int WaitId = 2910000;
        public const int ResultId = 2920000;

        /// <summary>
        /// Normal cycle is Idle, Waiting, Running, Result, then back to Idle; Fail, Leave and the
        /// server's closed or cancelled messages return straight to Idle.
        /// </summary>
        public enum Phase { Idle, Waiting, Running, Result }

        /// <summary>
        /// Clears the singleton only when it still points here, so a newer instance registered by
        /// Attach is left alone.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Cleanup();
        }

        /// <summary>
        /// One countdown per simulated AI driver, filled in StartRush; when a clock reaches zero
        /// that driver hits the boss and the clock is re-armed.
        /// </summary>
        readonly List<float> aiClocks = new List<float>();

        /// <summary>True while an online session is active.</summary>
        public bool Online => OnlineSession.Active;

        public static class Reward
        {
            /// <summary>
            /// Hits are clamped to 0..40; for example, level 10 with 25 hits gives 200 + 400 + 250
            /// = 850 experience.
            /// </summary>
            public static long Exp(int level, int hits)
            {
                return 200 + 40L * level + 10L * Mathf.Clamp(hits, 0, 40);
            }

            /// <summary>
            /// Level 10 with the final blow gives 2000 + 3000 + 5000 = 10000; without it, 5000.
            /// </summary>
            public static long Mito(int level, bool finalBlow)
            {
                return 2000 + 300L * level + (finalBlow ? 5000 : 0);
            }
        }

        public CitySession Session;
        public string City;

        /// <summary>A Rush comes along every interval, warning first.</summary>
        public float FirstDelay = 240f;
        /// <summary>
        /// Seconds of Idle between the end of one Rush and the next announcement; Fail, Leave and
        /// the Result phase re-arm timer with it.
        /// </summary>
        public float Interval = 900f;
        public float WaitSeconds = 120f;
        public float RunSeconds = 300f;
        public float ResultSeconds = 6f;
        public float ZoneRadius = 150f;
        /// <summary>
        /// Drivers needed, the player included; offline AI drivers keep arriving until they reach
        /// MinDrivers + 5.
        /// </summary>
        public int MinDrivers = 3;

        /// <summary>
        /// timer is the single countdown for whichever phase is current; drivers counts AI drivers
        /// only, so the player adds one wherever totals are shown or checked.
        /// </summary>
        Phase phase = Phase.Idle;
        float timer;
        float nextAi;
        Vector3 zone;
        int drivers;

        /// <summary>
        /// Per-Rush tallies, reset in StartRush and NetStart; joined is true only when the player
        /// actually took part in the running Rush.
        /// </summary>
        int playerHits;
        float health;
        float maxHealth;
        float playerDamage;
        float elapsed;
        bool joined;

        HuvTarget boss;

        /// <summary>
        /// netId is nonzero while following a server event, and that is what switches Update to
        /// NetUpdate; netOwner marks this client as the one driving the boss car, and reportedIn is
        /// the last zone state sent to the server.
        /// </summary>
        int netId;
        int netDrivers;
        bool netOwner;
        bool reportedIn;

        NuiView info;
        NuiView wait;
        NuiView result;
        VehicleInfo bossPick;
        /// <summary>
        /// Full gauge width and UV rect, captured the first time Info runs, before the gauge is
        /// ever shrunk.
        /// </summary>
        float gaugeWidth;
        Rect gaugeUv;

        public Phase State => phase;
        public Vector3 Zone => zone;
        public int Drivers => drivers;
        public float Health => health;
        public float MaxHealth => maxHealth;
        public float TimeLeft => timer;
        public HuvTarget Boss => boss;
        public string LuckyDriver { get; private set; }
        /// <summary>
        /// True only for a Running Rush that the player joined, not just one happening nearby.
        /// </summary>
        public static bool Joined => Instance
            && Instance.phase == Phase.Running && Instance.joined;

        /// <summary>In the zone with a Rush in motion — joined or waiting for it to start.</summary>
        public static bool Participating => Instance
            && (Joined || Instance.phase == Phase.Waiting && Instance.PlayerInZone);

        /// <summary>
        /// Reuses an existing component on the session object rather than adding a second one, arms
        /// the first announcement after FirstDelay and registers the instance as the singleton.
        /// </summary>
        public static RushTime Attach(CitySession session, string city)
        {
            if (!session) return null;
            RushTime r = session.GetComponent<RushTime>();
            if (!r) r = session.gameObject.AddComponent<RushTime>();
            r.Session = session;
            r.City = city;
            r.timer = r.FirstDelay;
            Instance = r;
            return r;
        }

        /// <summary>
        /// Prefers the GameFlow player car and falls back to the session's car; null when neither
        /// exists, which makes PlayerInZone false.
        /// </summary>
        DriftCar Car
        {
            get
            {
                if (GameFlow.Instance) return GameFlow.Instance.PlayerCar;
                return Session ? Session.Car : null;
            }
        }

        /// <summary>
        /// Compares MissionPosts.Flat distance between car and zone against ZoneRadius, so with
        /// radius 150 a car 149 units away counts as in the zone.
        /// </summary>
        public bool PlayerInZone
            => Car && MissionPosts.Flat(Car.transform.position, zone) < ZoneRadius;

        /// <summary>
        /// Any of these active missions blocks joining, in both the offline start check and the
        /// online zone report.
        /// </summary>
        static bool OtherMission => ChaseMission.Active
            || DeliveryService.Active || PatrolMission.Active || RaceMission.Active
            || OnlineRace.Active || UndercityStage.Active;

        void Update()
        {
            float dt = Time.deltaTime;
            // The countdown runs in every phase, including online, where server messages re-sync
            // it between ticks.
            timer -= dt;
            if (Online && netId > 0) { NetUpdate(dt); return; }

            switch (phase)
            {
                case Phase.Idle:
                    if (timer <= 0f)
                    {
                        // Online with no event yet, the client never announces one itself; it
                        // checks again every 60 seconds until a rush.notice sets netId.
                        if (!Online) Announce();
                        else timer = 60f;
                    }
                    break;

                case Phase.Waiting:
                    // Each frame adds a driver with probability dt/12, which averages about one
                    // new driver every 12 seconds, capped at MinDrivers + 5.
                    if (drivers < MinDrivers + 5
                        && UnityEngine.Random.value < dt / 12f) drivers += 1;
                    UpdateWait();
                    if (timer <= 0f) StartRush();
                    break;

                case Phase.Running:
                    elapsed += dt;
                    // A boss that has disappeared ends the Rush as a failure.
                    if (boss == null || !boss.Car)
                    {
                        Fail();
                        break;
                    }
                    boss.Tick();
                    for (int i = 0; i < aiClocks.Count; i++)
                    {
                        aiClocks[i] -= dt;
                        if (aiClocks[i] > 0f) continue;
                        // Every AI driver hits every 2.5 to 4.5 seconds for 5 to 12 damage.
                        aiClocks[i] = UnityEngine.Random.Range(2.5f, 4.5f);
                        Damage(UnityEngine.Random.Range(5f, 12f), SocialAi(i));
                        // A hit can call Win, which changes phase; returning here keeps the HUD
                        // refresh and timeout check from running on a finished Rush.
                        if (phase != Phase.Running) return;
                    }
                    Info();
                    if (timer <= 0f) Fail();
                    break;

                // Once the result screen's ResultSeconds run out, everything is torn down and the
                // next Rush is scheduled.
                case Phase.Result:
                    if (timer <= 0f)
                    {
                        Cleanup();
                        phase = Phase.Idle;
                        timer = Interval;
                    }
                    break;
            }
        }

        /// <summary>
        /// Wraps the index, so with five names driver 7 is shown as name 2.
        /// </summary>
        static string SocialAi(int i)
        {
            return DriftCity.Social.SocialStore.AiDrivers[
                i % DriftCity.Social.SocialStore.AiDrivers.Length];
        }

        // ===== starting =====

        /// <summary>Opens a zone 300 to 1500 units away from the player's car.</summary>
        public void Announce()
        {
            // Clears any leftover views, boss and marker before the new zone is placed.
            Cleanup();
            DriftCar player = Car;
            ChaseSpawns.Point spot = player
                ? ChaseSpawns.Pick(City, player.transform.position, 300f, 1500f) : null;
            // Tries a chase spawn point 300 to 1500 units from the player first; if there is none,
            // it falls back to sampling a traffic lane at the same range.
            if (spot != null) zone = spot.Pivot;
            else
            {
                int lane;
                float fraction;
                if (!player || !Session || !Session.Traffic
                    || !Session.Traffic.TryPickLane(300f, 1500f, out lane, out fraction)
                    || !Session.Traffic.Sample(lane, fraction, out Vector3 pos, out Vector3 fwd))
                {
                    // With no car, no traffic or no usable lane, it stays Idle and retries in 60
                    // seconds.
                    timer = 60f;
                    return;
                }
                zone = pos;
            }
            phase = Phase.Waiting;
            timer = WaitSeconds;
            // The integer Random.Range excludes its upper bound, so the zone opens with 0 or 1 AI
            // drivers.
            drivers = UnityEngine.Random.Range(0, 2);
            zoneMarker = MissionBeacon.Create("Rush Time Zone", "game\\cylinder_rushtime.nif",
                new Color(1f, 0.4f, 0.1f, 0.12f));
            zoneMarker.MoveTo(zone);
            ChatBox.System(MissionText.Get("11137"));
            ChatBox.System(MissionText.Get("11138", MinDrivers));
        }

        /// <summary>Starts a waiting Rush at once.</summary>
        public void StartNow()
        {
            // Only a waiting Rush is affected; the next offline Update sees the expired timer and
            // calls StartRush.
            if (phase == Phase.Waiting) timer = 0f;
        }

        // ===== the waiting screen =====

        void UpdateWait()
        {
            // Called every Waiting frame: the screen exists only while the player is inside the
            // zone, and it is opened once and then refreshed each call.
            UiManager ui = UiManager.Instance;
            if (!ui) return;
            if (!PlayerInZone)
            {
                if (wait) ui.Close(wait);
                wait = null;
                return;
            }
            if (!wait)
            {
                wait = ui.Open(WaitId);
                if (!wait) return;
                wait.SetText("ID_RUSHWAIT_FREETIME", MissionText.Get("11135"));
                wait.SetText("ID_RUSHWAIT_WAITCOUNT", MissionText.Get("11136"));
                wait.SetVisible("ID_RUSHWAIT_QUESTION", false);
                VehicleInfo boss = BossInfo();
                int image = BossImage(boss);
                // Shows exactly the one boss image cell that matches BossImage and hides the other
                // four.
                foreach (int n in new[] { 1, 3, 4, 7, 8 })
                    wait.SetVisible($"ID_RUSHWAIT_HUVIMG{n:00}", n == image);
                wait.SetText("ID_RUSHWAIT_HUVNAME", boss?.UiName ?? "");
            }
            // Online, the server's count is used, floored at 1; offline it is AI drivers plus the
            // player.
            int count = Online && netId > 0 ? Mathf.Max(netDrivers, 1) : drivers + 1;
            bool full = count >= MinDrivers;
            // The clock is rounded up, so 94.2 seconds left shows 95 seconds, as 01:35.
            int left = Mathf.Max(0, Mathf.CeilToInt(timer));
            wait.SetText("ID_RUSHWAIT_TIME", MissionText.Printf("%02u:%02u", left / 60, left % 60));
            wait.SetText("ID_RUSHWAIT_WAIT_INFO", MissionText.Printf("%2u/%2u", count, MinDrivers));
            // Once the zone has enough drivers, the start clock takes the
            // place of the "waiting for drivers…" prompt.
            wait.SetVisible("ID_RUSHWAIT_TIME", full);
            wait.SetVisible("ID_RUSHWAIT_FREETIME", full);
            wait.SetVisible("ID_RUSHWAIT_WAIT_INFO", !full);
            wait.SetVisible("ID_RUSHWAIT_WAITCOUNT", !full);
            // A full zone shows the boss's maker and model; otherwise the minimum-drivers prompt
            // is repeated.
            wait.SetText("ID_RUSHWAIT_HUVDESC", full
                ? (BossInfo() != null ? (BossInfo().Maker + " " + BossInfo().CarName).Trim() : "")
                : MissionText.Get("11138", MinDrivers));
        }

        /// <summary>
        /// Cached until Cleanup clears it, so the waiting screen and the spawned boss use the same
        /// vehicle; the profile level defaults to 1 when there is no profile.
        /// </summary>
        VehicleInfo BossInfo()
        {
            if (bossPick == null)
                bossPick = HuvTarget.Pick(true, PlayerProfile.Current?.Level ?? 1, -1);
            return bossPick;
        }

        static int BossImage(VehicleInfo b)
        {
            int[] imgs = { 1, 3, 4, 7, 8 };
            // A boss missing from the table (IndexOf -1) maps to index 0; the index wraps over
            // five images, so index 6 picks image 3.
            int i = b != null ? Mathf.Max(0, GameTables.BossHuvs.IndexOf(b)) : 0;
            return imgs[i % imgs.Length];
        }

        void StartRush()
        {
            UiManager ui = UiManager.Instance;
            if (wait && ui) ui.Close(wait);
            wait = null;
            // The Rush goes ahead only if the player is in the zone, has no other mission active
            // and the total (AI plus player) reaches MinDrivers; otherwise it is dropped and the
            // next one is scheduled after Interval.
            joined = PlayerInZone && !OtherMission;
            if (!joined || drivers + 1 < MinDrivers)
            {
                Cleanup();
                phase = Phase.Idle;
                timer = Interval;
                return;
            }

            boss = HuvTarget.Spawn(Session ? Session.Traffic : null, Car,
                BossInfo(), true, 30f, 260f, true, zone);
            // If the spawn fails, the Rush is dropped and a new announcement is tried after 60
            // seconds instead of a full Interval.
            if (boss == null)
            {
                Cleanup();
                phase = Phase.Idle;
                timer = 60f;
                return;
            }
            // The player's hits are counted here and sent through Damage under the profile name,
            // or "Driver" when there is none.
            boss.PlayerHit += d =>
            {
                playerHits += 1;
                Damage(d, PlayerProfile.Current?.Name ?? "Driver", player: true);
            };
            // Health scales with the total number of drivers: 3 AI drivers plus the player gives
            // 400 + 80 × 4 = 720.
            maxHealth = health = 400f + 80f * (drivers + 1);
            playerHits = 0;
            playerDamage = 0f;
            elapsed = 0f;
            aiClocks.Clear();
            // Each AI driver gets its own randomized first hit delay, so their hits are spread
            // out.
            for (int i = 0; i < drivers; i++)
                aiClocks.Add(UnityEngine.Random.Range(2.5f, 4.5f));

            phase = Phase.Running;
            timer = RunSeconds;
            MissionRecords.Current.RushesJoined += 1;
            MissionRecords.Current.Save();
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_01");
            OpenInfo();
            Info();
        }

        // ===== during the Rush =====

        void OpenInfo()
        {
            UiManager ui = UiManager.Instance;
            info = ui ? ui.Open(InfoId) : null;
            if (!info) return;
            // Controls 4-13/22-31 are number cells; the panel builds values in
            // the "*_POS" cells instead.
            foreach (NuiControlView c in info.GetComponentsInChildren<NuiControlView>(true))
            {
                // These id ranges are the ten time-digit and ten count-digit source images that
                // TimeArt and CountArt copy from; they stay in the hierarchy, hidden, and
                // ArtByNumber still finds them because it searches inactive children.
                int n = c.Data.Id;
                if ((n >= 2900004 && n <= 2900013) || (n >= 2900022 && n <= 2900031))
                    c.gameObject.SetActive(false);
            }
            // The escape control asks for confirmation and then calls Leave.
            ui.On("ID_RUSHINFO_ESC", v =>
                MissionUi.Confirm(MissionText.Get("10566"), Leave));
        }

        /// <summary>Hits the boss for this much; whoever takes it to zero wins.
        /// Online, only the player's hits are gathered and sent to the server.</summary>
        public void Damage(float amount, string by, bool player = false)
        {
            // Hits outside a running Rush, and hits of zero or negative size, are ignored.
            if (phase != Phase.Running || amount <= 0f) return;
            if (Online && netId > 0)
            {
                // Online, AI hits are dropped and health is left to the server's rush.hp messages.
                if (player) { netDamage += amount; netHits += 1; }
                return;
            }
            // Offline, whichever hit takes health to zero or below wins, whether it came from the
            // player or an AI driver.
            health -= amount;
            if (player)
            {
                playerDamage += amount;
                AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + UnityEngine.Random.Range(2, 6));
            }
            if (health <= 0f) Win(by, player);
        }

        void Info()
        {
            if (!info) return;
            // Timer as seven digit cells: minutes, seconds and milliseconds.
            int ms = Mathf.Max(0, Mathf.FloorToInt(timer * 1000f));
            // Minutes wrap at 100; for example, 125.678 seconds gives 125678 ms, so m=2, s=5,
            // c=678 and the digits 0,2,0,5,6,7,8.
            int m = (ms / 60000) % 100, s = (ms / 1000) % 60, c = ms % 1000;
            int[] d = { m / 10, m % 10, s / 10, s % 10, c / 100, (c / 10) % 10, c % 10 };
            // The HOURPOS cells hold minutes, MINUTEPOS holds seconds and SECONDPOS holds the
            // three millisecond digits.
            string[] slot = { "HOURPOS_10", "HOURPOS_1", "MINUTEPOS_10", "MINUTEPOS_1",
                "SECONDPOS_10", "SECONDPOS_1", "SECONDPOS_0" };
            for (int i = 0; i < 7; i++)
                Art(info, "ID_RUSHINFO_" + slot[i], TimeArt(d[i]));
            Art(info, "ID_RUSHINFO_HUVCOUNT_POS", CountArt(health > 0f ? 1 : 0));
            // Clamped to 0..999 to fit three cells; the hundreds and tens cells are hidden when
            // not needed, so 7 drivers shows as just 7.
            int drivers = Mathf.Clamp(Online && netId > 0 ? netDrivers : this.drivers + 1, 0, 999);
            Art(info, "ID_RUSHINFO_DRIVERCOUNTPOS_100", CountArt(drivers / 100),
                drivers >= 100);
            Art(info, "ID_RUSHINFO_DRIVERCOUNTPOS_10", CountArt((drivers / 10) % 10),
                drivers >= 10);
            Art(info, "ID_RUSHINFO_DRIVERCOUNTPOS_1", CountArt(drivers % 10));
            NuiControlView gauge = info.Control("ID_RUSHINFO_HUVHP_GAUGE");
            if (gauge)
            {
                RectTransform rt = (RectTransform)gauge.transform;
                // Both the gauge rect and its image UVs are scaled by the health fraction, so at
                // 360 of 720 health the bar and its texture are cut to half width instead of being
                // squeezed.
                if (gaugeWidth <= 0f) gaugeWidth = rt.sizeDelta.x;
                rt.sizeDelta = new Vector2(
                    gaugeWidth * Mathf.Clamp01(maxHealth > 0f ? health / maxHealth : 0f),
                    rt.sizeDelta.y);
                foreach (RawImage g in gauge.GetComponentsInChildren<RawImage>(true))
                {
                    if (gaugeUv.width <= 0f) gaugeUv = g.uvRect;
                    float f = Mathf.Clamp01(maxHealth > 0f ? health / maxHealth : 0f);
                    g.uvRect = new Rect(gaugeUv.x, gaugeUv.y,
                        gaugeUv.width * f, gaugeUv.height);
                    g.rectTransform.sizeDelta = rt.sizeDelta;
                }
            }
        }

        /// <summary>Player hits waiting to be sent to the server, and the send clocks.</summary>
        float netDamage;
        float netHitTimer;
        float netShareTimer;
        int netHits;

        /// <summary>The zone marker.</summary>
        MissionBeacon zoneMarker;

        /// <summary>
        /// Digit d maps to a control id, so TimeArt(7) reads control 2900011 and CountArt(7) reads
        /// 2900029.
        /// </summary>
        RawImage TimeArt(int d) => ArtByNumber(2900004 + d);
        RawImage CountArt(int d) => ArtByNumber(2900022 + d);

        /// <summary>
        /// Searches inactive children too, since OpenInfo deactivated the source digit controls.
        /// </summary>
        RawImage ArtByNumber(int controlNumber)
        {
            if (!info) return null;
            foreach (NuiControlView c in info.GetComponentsInChildren<NuiControlView>(true))
                if (c.Data.Id == controlNumber) return c.GetComponentInChildren<RawImage>(true);
            return null;
        }

        /// <summary>
        /// Copies the texture and UV of a source digit image into a slot; with show false the slot
        /// is only hidden, and a missing texture turns the image off.
        /// </summary>
        static void Art(NuiView v, string slot, RawImage src, bool show = true)
        {
            NuiControlView c = v.Control(slot);
            if (!c) return;
            c.gameObject.SetActive(show);
            RawImage img = c.GetComponentInChildren<RawImage>(true);
            if (!show || !img || !src) return;
            img.texture = src.texture;
            img.uvRect = src.uvRect;
            img.enabled = src.texture != null;
        }

        public void Leave()
        {
            if (phase != Phase.Running) return;
            // Online, the server is told the player left, and netId is cleared so Update falls
            // back to the offline path until the next rush.notice.
            if (Online && netId > 0) { NetSend("rush.leave"); netId = 0; }
            GameEffects.Screen(9, 0f);
            Cleanup();
            phase = Phase.Idle;
            timer = Interval;
        }

        void Win(string by, bool player)
        {
            LuckyDriver = by;
            // The boss position is read before Remove so the end effect can still use it.
            Transform bossAt = boss != null && boss.Car
                ? boss.Car.transform : null;
            GameEffects.ChaseEnded(true, bossAt);
            boss?.Remove(true);
            boss = null;
            CloseInfo();
            // Elapsed time and level are captured now, because the reward closure reads them
            // later.
            float secs = elapsed;
            int lvl = PlayerProfile.Current?.Level ?? 1;
            long prize = 5000L;
            ShowResult(by, prize);
            phase = Phase.Result;
            timer = ResultSeconds;

            PlayerProfile p = PlayerProfile.Current;
            // Without a profile, or when the player did not join, only the result screen is shown.
            if (p == null || !joined) return;
            int hits = Mathf.Min(playerHits, 40);
            if (player)
            {
                MissionRecords.Current.RushFinalBlows += 1;
                MissionRecords.Current.Save();
            }
            // The payload sent with the reward carries the capped hits, whether the player landed
            // the final blow, the driver total and the elapsed seconds.
            var payload = new Dictionary<string, object>
            {
                ["hits"] = hits, ["finalBlow"] = player,
                ["drivers"] = drivers + 1, ["seconds"] = (double)secs,
            };
            Progress.Reward("rush", payload, () =>
            {
                // Experience passes through MitaDrink.Apply, while Mito does not; the final blow
                // also gives three of item i_n_00003.
                long exp = MitaDrink.Apply(Reward.Exp(lvl, hits));
                long mito = Reward.Mito(lvl, player);
                int before = p.Level;
                p.AddExp(exp);
                p.Mito += mito;
                p.HuvCaught += 1;
                p.BossesCaught += 1;
                if (player) p.Give("i_n_00003", 3);
                return new Progress.Result
                {
                    Ok = true, Exp = exp, Mito = mito,
                    LevelUps = p.Level - before, Drop = player ? "i_n_00003" : null,
                };
            }, r =>
            {
                // The popup appears only when the reward result reports Ok.
                if (r.Ok) ChaseScreens.RewardPopup(r.Exp, r.Mito);
            });
        }

        void ShowResult(string lucky, long prize)
        {
            UiManager ui = UiManager.Instance;
            if (!ui) return;
            result = ui.Open(ResultId);
            if (!result) return;
            // Shows the final-blow driver's name and the prize text.
            result.SetText("ID_RUSHRESULT_TEAM", MissionText.Printf("%s %s", lucky, ""));
            result.SetText("ID_RUSHRESULT_TEXT", MissionText.Get("10893", prize));
        }

        void Fail()
        {
            // The failure effect plays only for players who joined; bystanders just see the zone
            // cleared.
            Transform bossAt = boss != null && boss.Car
                ? boss.Car.transform : null;
            if (joined) GameEffects.ChaseEnded(false, bossAt);
            Cleanup();
            phase = Phase.Idle;
            timer = Interval;
        }

        void CloseInfo()
        {
            UiManager ui = UiManager.Instance;
            if (info && ui) ui.Close(info);
            info = null;
            // Leaving the info panel switches the music back from the chase track to the city's
            // track.
            if (GameFlow.Instance)
                AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
        }

        /// <summary>
        /// Tears down views, boss, cached boss pick and zone marker, and clears joined; it never
        /// sets phase or timer, so every caller sets those itself.
        /// </summary>
        void Cleanup()
        {
            UiManager ui = UiManager.Instance;
            if (ui)
            {
                // City music is restored only when the info panel had been open, since only then
                // was the chase music playing.
                if (info) { ui.Close(info); if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City)); }
                if (wait) ui.Close(wait);
                if (result) ui.Close(result);
            }
            info = wait = result = null;
            boss?.Remove(false);
            boss = null;
            bossPick = null;
            if (zoneMarker) UnityEngine.Object.Destroy(zoneMarker.gameObject);
            zoneMarker = null;
            joined = false;
        }

        // ===== multiplayer (rush.*) =====

        /// <summary>Handles a rush.* push from the server.</summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            RushTime rt = Instance;
            if (!rt) return;
            // Exceptions are logged rather than passed back to the push dispatcher.
            try { rt.Handle(t, m); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        void Handle(string t, Dictionary<string, object> m)
        {
            // rush.hp and rush.huv arrive often, so they are not logged.
            if (t != "rush.hp" && t != "rush.huv")
                UnityEngine.Debug.Log($"Drift City Rush Time: {t} id {MiniJson.I(m, "id")} (mine {netId}, {phase})");
            switch (t)
            {
                case "rush.notice":
                {
                    // A notice replaces any Rush in progress; cities without chase spawn points
                    // ignore it.
                    Cleanup();
                    var spots = ChaseSpawns.For(City);
                    if (spots.Count == 0) return;
                    netId = MiniJson.I(m, "id");
                    // The server's spot index is made non-negative and wrapped over this city's
                    // spawn points, so spot 7 with 5 points uses point 2.
                    zone = spots[Mathf.Abs(MiniJson.I(m, "spot")) % spots.Count].Pivot;
                    // The server's minimum is used, with the current value as default, and kept at
                    // 1 or more.
                    MinDrivers = Mathf.Max(1, MiniJson.I(m, "min", MinDrivers));
                    bossPick = HuvTarget.Pick(true, PlayerProfile.Current?.Level ?? 1,
                        Mathf.Max(0, MiniJson.I(m, "boss", 0)));
                    phase = Phase.Waiting;
                    timer = (float)MiniJson.N(m, "seconds", WaitSeconds);
                    netDrivers = 0;
                    // Zeroing reportedIn makes NetUpdate send the player's zone state again if
                    // they are already inside.
                    reportedIn = false;
                    zoneMarker = MissionBeacon.Create("Rush Time Zone",
                        "game\\cylinder_rushtime.nif", new Color(1f, 0.4f, 0.1f, 0.12f));
                    zoneMarker.MoveTo(zone);
                    ChatBox.System(MissionText.Get("11137"));
                    ChatBox.System(MissionText.Get("11138", MinDrivers));
                    break;
                }
                case "rush.wait":
                    // Every message below applies only to this event's id, and stale events are
                    // ignored.
                    if (MiniJson.I(m, "id") != netId) break;
                    netDrivers = MiniJson.I(m, "drivers");
                    timer = (float)MiniJson.N(m, "seconds", timer);
                    break;
                case "rush.start":
                    if (MiniJson.I(m, "id") != netId) break;
                    NetStart(m);
                    break;
                case "rush.closed":
                    if (MiniJson.I(m, "id") != netId) break;
                    Cleanup();
                    phase = Phase.Idle;
                    // Returns to Idle without touching timer; with netId cleared, the offline Idle
                    // branch waits out the remaining countdown.
                    netId = 0;
                    break;
                case "rush.hp":
                    if (MiniJson.I(m, "id") != netId || phase != Phase.Running) break;
                    health = (float)MiniJson.N(m, "hp");
                    // The maximum only ever grows, so the gauge fraction cannot jump above 1 when
                    // a message has no max.
                    maxHealth = Mathf.Max(maxHealth, (float)MiniJson.N(m, "max", maxHealth));
                    netDrivers = MiniJson.I(m, "drivers", netDrivers);
                    // Plays a hit sound only for other drivers' hits, because this player's hits
                    // already play one in NetStart's PlayerHit handler.
                    if (MiniJson.S(m, "by") != PlayerProfile.Current?.Name)
                        AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + UnityEngine.Random.Range(2, 6));
                    break;
                case "rush.huv":
                {
                    // Only non-owners apply the state; the owner's car is driven locally.
                    if (MiniJson.I(m, "id") != netId || boss == null
                        || !boss.Car || netOwner) break;
                    var cars = MiniJson.L(m, "cars");
                    if (cars == null || cars.Count == 0) break;
                    // Only the first row is read, as x, y, z and two more values passed to
                    // ApplyRemote.
                    var row = cars[0] as List<object>;
                    if (row == null || row.Count < 5) break;
                    // The car was hidden in NetStart, and it is shown once the first remote state
                    // has arrived.
                    bool first = !boss.Car.HasRemoteState;
                    boss.Car.ApplyRemote(new Vector3(F(row[0]), F(row[1]), F(row[2])),
                        F(row[3]), F(row[4]));
                    if (first) ShowCar(boss.Car, true);
                    break;
                }
                case "rush.owner":
                    if (MiniJson.I(m, "id") != netId || boss == null || !boss.Car) break;
                    netOwner = MiniJson.S(m, "owner") == PlayerProfile.Current?.Name;
                    if (!netOwner) break;
                    // The driver takes over where the last one left off.
                    ShowCar(boss.Car, true);
                    boss.Car.SetRemote(false);
                    break;
                case "rush.end":
                {
                    if (MiniJson.I(m, "id") != netId) break;
                    NetEnd(m);
                    break;
                }
            }
        }

        static float F(object o)
        {
            // Converts a boxed JSON number (double, long or int) to float; any other value gives
            // 0.
            return o is double d ? (float)d : o is long l ? l : o is int ? (int)o : 0f;
        }

        static void ShowCar(TrafficCar c, bool on)
        {
            if (!c) return;
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
            foreach (UnityEngine.Collider col in c.GetComponentsInChildren<UnityEngine.Collider>(true)) col.enabled = on;
        }

        static void NetSend(string t)
        {
            // Fire-and-forget: an empty payload and no response handler, and nothing is sent when
            // no session is active.
            if (OnlineSession.Active)
                OnlineSession.Instance.Net.Request(t, new Dictionary<string, object>(), null);
        }

        /// <summary>Online: reports the zone, sends batched hits and, as the
        /// boss car's owner, its state.</summary>
        void NetUpdate(float dt)
        {
            // Runs instead of the offline switch whenever netId is set; the timer has already been
            // decremented by Update.
            NetClient c = OnlineSession.Instance ? OnlineSession.Instance.Net : null;
            if (!c) return;
            switch (phase)
            {
                case Phase.Waiting:
                {
                    bool inZone = PlayerInZone && !OtherMission;
                    // Reports only changes in zone membership, not every frame; the reply can
                    // update the driver count or, when entering is refused, show the server's
                    // error in chat.
                    if (inZone != reportedIn)
                    {
                        reportedIn = inZone;
                        c.Request("rush.zone", new Dictionary<string, object> { ["id"] = netId, ["in"] = inZone },
                            r => { if (r != null && !MiniJson.B(r, "ok") && inZone && MiniJson.S(r, "error") != null)
                                   { ChatBox.System(MiniJson.S(r, "error")); return; }
                                   if (r != null) netDrivers = MiniJson.I(r, "drivers", netDrivers); });
                    }
                    UpdateWait();
                    break;
                }
                case Phase.Running:
                    elapsed += dt;
                    if (boss != null && boss.Car)
                    {
                        // A remote boss follows the state sent by its owner.
                        if (!boss.Car.Remote) boss.Tick();
                        else if (boss.Beacon)
                            boss.Beacon.transform.position = boss.Car.transform.position + Vector3.up * 40f;
                        netHitTimer -= dt;
                        // Hits are batched and sent at most every 0.25 seconds; the pending totals
                        // are zeroed before sending, so each hit is reported once.
                        if (netDamage > 0f && netHitTimer <= 0f)
                        {
                            netHitTimer = 0.25f;
                            float d = netDamage;
                            int h = netHits;
                            netDamage = 0f;
                            netHits = 0;
                            c.Request("rush.hit", new Dictionary<string, object>
                            {
                                ["damage"] = (double)d, ["hits"] = h,
                            }, null);
                        }
                        // Only the driver who currently owns the boss's car sends it.
                        netShareTimer -= dt;
                        // The owner shares the boss car's state every 0.2 seconds as a one-row
                        // list, which matches what rush.huv reads.
                        if (netOwner && netShareTimer <= 0f)
                        {
                            netShareTimer = 0.2f;
                            c.Send("rush.huv", new Dictionary<string, object>
                            {
                                ["cars"] = new List<object> { boss.Car.NetState().Cast<object>().ToList() },
                            });
                        }
                        Info();
                    }
                    break;
                case Phase.Result:
                    // After the result screen runs out, everything is cleared and netId reset,
                    // ready for the next notice.
                    if (timer <= 0f) { Cleanup(); phase = Phase.Idle; netId = 0; }
                    break;
            }
        }

        void NetStart(Dictionary<string, object> m)
        {
            UiManager ui = UiManager.Instance;
            if (wait && ui) ui.Close(wait);
            wait = null;
            // The server decided who takes part, so joined is set without any local zone check.
            joined = true;
            netOwner = MiniJson.S(m, "owner") == PlayerProfile.Current?.Name;
            netDrivers = MiniJson.I(m, "drivers");
            boss = HuvTarget.Spawn(Session ? Session.Traffic : null, Car,
                BossInfo(), true, 30f, 260f, true, zone);
            // If the boss cannot spawn locally, the player leaves the server event and returns to
            // Idle.
            if (boss == null)
            {
                UnityEngine.Debug.LogWarning("Drift City Rush Time: no boss could be spawned at the zone");
                NetSend("rush.leave");
                Cleanup();
                phase = Phase.Idle;
                netId = 0;
                return;
            }
            if (!netOwner)
            {
                // Another driver owns the boss; keep it hidden until its state arrives.
                boss.Car.SetRemote(true);
                ShowCar(boss.Car, false);
            }
            // Player hits are gathered here and sent from NetUpdate.
            boss.PlayerHit += d =>
            {
                playerHits += 1;
                playerDamage += d;
                netDamage += d;
                netHits += 1;
                AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + UnityEngine.Random.Range(2, 6));
            };
            // Health, maximum and duration come from the server, with local defaults when a field
            // is missing.
            maxHealth = (float)MiniJson.N(m, "max", 400f);
            health = (float)MiniJson.N(m, "hp", maxHealth);
            playerHits = 0;
            playerDamage = 0f;
            elapsed = 0f;
            aiClocks.Clear();
            phase = Phase.Running;
            timer = (float)MiniJson.N(m, "seconds", RunSeconds);
            MissionRecords.Current.RushesJoined += 1;
            MissionRecords.Current.Save();
            AudioLibrary.PlayMusic(this, "bgm/DriftCity_chasing.mp3");
            AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_01");
            OpenInfo();
            Info();
        }

        void NetEnd(Dictionary<string, object> m)
        {
            // A cancelled Rush is cleared without any effects or rewards.
            if (MiniJson.B(m, "cancelled"))
            {
                Cleanup();
                phase = Phase.Idle;
                netId = 0;
                return;
            }
            Transform bossAt = boss != null && boss.Car
                ? boss.Car.transform : null;
            // Driver data included in the message is applied before the outcome is handled,
            // whether the Rush succeeded or failed.
            if (MiniJson.O(m, "driver") != null)
                OnlineSession.ApplyDriver(MiniJson.O(m, "driver"));
            if (!MiniJson.B(m, "success"))
            {
                if (joined) GameEffects.ChaseEnded(false, bossAt);
                Cleanup();
                phase = Phase.Idle;
                netId = 0;
                return;
            }
            LuckyDriver = MiniJson.S(m, "lucky");
            GameEffects.ChaseEnded(true, bossAt);
            boss?.Remove(true);
            boss = null;
            CloseInfo();
            // The prize comes from the server, defaulting to 5000.
            ShowResult(LuckyDriver, (long)MiniJson.N(m, "prize", 5000));
            phase = Phase.Result;
            timer = ResultSeconds;
            string mine = PlayerProfile.Current?.Name;
            // The final-blow record goes up only when the server's lucky name matches this
            // profile's name.
            if (LuckyDriver == mine)
            {
                MissionRecords.Current.RushFinalBlows += 1;
                MissionRecords.Current.Save();
            }
            foreach (object o in MiniJson.L(m, "rows") ?? new List<object>())
            {
                // Shows the reward popup for the row whose name matches this player.
                var row = o as Dictionary<string, object>;
                if (row != null && MiniJson.S(row, "name") == mine)
                    ChaseScreens.RewardPopup(
                        (long)MiniJson.N(row, "exp"), (long)MiniJson.N(row, "mito"));
            }
        }

        // ===== radar marker =====

        /// <summary>Minimap marker for the zone while a Rush waits or runs.</summary>
        public IEnumerable<MissionMarkers.Marker> Markers()
        {
            // Yields at most one marker, and only while a Rush is waiting or running.
            if (phase == Phase.Waiting || phase == Phase.Running)
                yield return new MissionMarkers.Marker
                {
                    Icon = "ID_MINIMAP_ICON_RUSHTIME", Position = zone,
                    Label = MissionText.Get("11137"),
                };
        }
    }
}
