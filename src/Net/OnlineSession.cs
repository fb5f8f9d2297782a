using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DriftCity.Net
{
    /// The connection between the game and the server:
    /// server list, login, the current driver, and enter/leave city channels.
    public sealed class OnlineSession : MonoBehaviour
    {
        public struct ServerEntry
        {
            public string Name;
            public string Url;
        }

        public static OnlineSession Instance { get; private set; }
        /// True only while logged in and connected.
        public static bool Active => Instance && Instance.LoggedIn && Instance.Net && Instance.Net.Connected;
        public NetClient Net { get; private set; }
        public bool LoggedIn { get; private set; }
        public string Username { get; private set; }
        public string ServerName { get; private set; }
        /// Current city channel or null.
        public string Channel { get; private set; }
        public RemotePlayers Remotes { get; private set; }
        public Dictionary<string, object> Party { get; private set; }
        public float PingMs { get; private set; }
        private float stateTimer, pingTimer, saveTimer;
        private Vector3 lastSentPos;
        private float lastSentAt;
        /// Guards against stale async responses when the player reconnects
        /// or switches servers while a login/enter round-trip is in flight.
        private int loginGen;
        private int enterGen;
        private bool enterPending;
        /// The channel the server actually confirmed with channel.joined.
        /// Packets are only accepted for the confirmed channel, so a late
        /// confirmation for a channel we already left can't be mistaken for
        /// the channel we're currently trying to enter.
        private string joinedChannel;
        private DriftCity.UI.NuiView invitePopup;
        private bool inviteOpen;

        /// "server|user|driver" the last apply was for. Rebinds of the same
        /// driver keep the live (richer) profile; a different login resets.
        private static string appliedDriverKey;

        public event Action<string, string, string> ChatReceived;

        public static OnlineSession Ensure()
        {
            // Unity's bool check means a destroyed session is recreated rather than returned.
            if (Instance) return Instance;
            var host = new GameObject("Online Session");
            DontDestroyOnLoad(host);
            Instance = host.AddComponent<OnlineSession>();
            Instance.Net = host.AddComponent<NetClient>();
            // Handlers are attached only here, once per created host, so they are never doubled.
            Instance.Net.Message += Instance.OnMessage;
            Instance.Net.Disconnected += Instance.OnDisconnected;
            // Last chance to persist what happened during the session, even
            // with the autosave timer mid-interval.
            Instance.Net.BeforeQuit += Instance.OnBeforeQuit;
            ServerNotices.Hook(Instance.Net);
            return Instance;
        }

        /// Known servers: command line first, then servers.txt next to the
        /// game ("name|url" per line), then this machine as a fallback so a
        /// host can always reach their own server.
        public static List<ServerEntry> Servers()
        {
            var list = new List<ServerEntry>();
            var args = Environment.GetCommandLineArgs();
            // The i + 1 bound means a trailing "-server" with no value is ignored. Repeated flags
            // add several entries.
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], "-server", StringComparison.OrdinalIgnoreCase))
                    list.Add(new ServerEntry { Name = "Command line", Url = args[i + 1] });
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "servers.txt");
                if (File.Exists(path))
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        var t = raw.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        var p = t.Split('|');
                        // A line without '|' uses the whole line as both name and URL. Fields
                        // after the second are ignored.
                        list.Add(p.Length >= 2
                            ? new ServerEntry { Name = p[0].Trim(), Url = p[1].Trim() }
                            : new ServerEntry { Name = t, Url = t });
                    }
            }
            catch { }
            // This PC is appended only when no entry already points at this machine.
            if (!list.Exists(s => s.Url.Contains("127.0.0.1") || s.Url.Contains("localhost")))
                list.Add(new ServerEntry { Name = "This PC", Url = "ws://127.0.0.1:7860" });
            return list;
        }

        /// Connects if needed, then logs in. Pass register=true to create the
        /// account first. Calls done(ok, error, hasDriver).
        public async void ConnectAndLogin(string url, string user, string pass, bool register, Action<bool, string, bool> done)
        {
            // Each call bumps loginGen, so any earlier login or connect still awaiting is
            // abandoned when it resumes. Its done callback is then never invoked.
            int gen = ++loginGen;
            // The existing socket is reused only when it is connected to the same URL. Otherwise a
            // new connect to the requested URL is made first.
            if (!Net.Connected || Net.Url != url)
            {
                bool ok;
                // A thrown connect counts the same as a refused one, so the caller always gets a
                // single done(false, ...).
                try { ok = await Net.Connect(url, 6000); } catch (Exception e) { Debug.LogException(e); ok = false; }
                // !this uses Unity's destroyed-object check, so a session destroyed during the
                // connect await stops here.
                if (gen != loginGen || !this) return;
                if (!ok) { done?.Invoke(false, $"Could not reach the server at {url}.", false); return; }
            }
            Net.Request(register ? "register" : "login",
                new Dictionary<string, object> { ["protocol"] = 1, ["user"] = user, ["pass"] = pass }, r =>
                {
                    // A stale reply from a superseded login is dropped without calling done and
                    // without touching LoggedIn.
                    if (gen != loginGen) return;
                    if (!MiniJson.B(r, "ok")) { done?.Invoke(false, MiniJson.S(r, "error", "login failed"), false); return; }
                    LoggedIn = true;
                    // What one account may refuse is no good to another logging in on the same client.
                    DriftCity.Game.Services.ServerSwitches.Invalidate();
                    // Asked now, so the first switch read after the login has the server's answer.
                    DriftCity.Game.Services.ServerSwitches.Refresh();
                    Username = MiniJson.S(r, "user", user);
                    var driver = MiniJson.O(r, "driver");
                    if (driver != null) ApplyDriver(driver);
                    done?.Invoke(true, null, driver != null);
                });
        }

        public void CreateDriver(string name, int vehicleIndex, int color, int avatar, Action<bool, string> done)
        {
            Net.Request("driver.create", new Dictionary<string, object>
            {
                ["name"] = name, ["car"] = vehicleIndex, ["color"] = color, ["avatar"] = avatar
            }, r =>
            {
                if (MiniJson.B(r, "ok")) ApplyDriver(MiniJson.O(r, "driver"));
                // done runs on failure too. The error is null on success.
                done(MiniJson.B(r, "ok"), MiniJson.S(r, "error", null));
            });
        }

        /// Server is authoritative for everything except transient position:
        /// the driver sheet replaces the local PlayerProfile.
        public static void ApplyDriver(Dictionary<string, object> driver)
        {
            if (driver == null) return;
            DriftCity.Game.PlayerProfile p;
            try
            {
                // The parsed dictionary is re-serialised so JsonUtility can fill the profile.
                // Fields the class lacks are dropped.
                p = JsonUtility.FromJson<DriftCity.Game.PlayerProfile>(MiniJson.Write(driver));
            }
            catch (Exception e) { Debug.LogWarning("bad driver from server: " + e.Message); return; }
            if (p == null) return;
            p.Normalize();
            p.OnlineDriver = true;
            // Who this profile belongs to. Rebinds of the same driver must
            // not roll back this session's progress.
            var session = Instance;
            var key = (session && session.Net ? session.Net.Url : "") + "|" + (session ? session.Username : "") + "|" + p.Name;
            var live = DriftCity.Game.PlayerProfile.Current;
            // Merging happens only when the live profile is an online driver bound to the same
            // server, user and driver name. Any other profile is replaced outright by the server
            // sheet.
            if (live != null && live != p && live.OnlineDriver && key == appliedDriverKey)
                Merge(live, p);
            else if (p.Cars.Count > 0)
                p.CurrentCar = Mathf.Clamp(p.CurrentCar, 0, p.Cars.Count - 1);
            // The key is recorded only after the merge decision, so the comparison above sees the
            // previous bind.
            appliedDriverKey = key;
            DriftCity.Game.PlayerProfile.Current = p;
            if (DriftCity.Game.GameFlow.Instance)
            {
                DriftCity.Game.GameFlow.Instance.ApplyCarStats();
                DriftCity.Game.GameFlow.Instance.RefreshHud();
            }
        }

        /// Last-writer rebinds should never roll progress back: quest steps
        /// and distance are monotonic, and the current car must stay owned.
        private static void Merge(DriftCity.Game.PlayerProfile local, DriftCity.Game.PlayerProfile into)
        {
            if (into.ActiveQuests != null && local.ActiveQuests != null)
                foreach (var sq in into.ActiveQuests)
                {
                    if (sq == null) continue;
                    // Quests that exist only locally are not added. Only quests the server sheet
                    // already lists can be raised.
                    var lq = local.ActiveQuests.Find(x => x != null && x.QuestId == sq.QuestId);
                    if (lq == null) continue;
                    // A higher local step wins together with its counter. At equal steps the
                    // larger counter wins. A lower local step leaves the server's values.
                    if (lq.Step > sq.Step) { sq.Step = lq.Step; sq.Counter = lq.Counter; }
                    else if (lq.Step == sq.Step) sq.Counter = Math.Max(sq.Counter, lq.Counter);
                }
            into.DistanceKm = Mathf.Max(into.DistanceKm, local.DistanceKm);
            // "Best" means fastest; 0 means no lap at all, never a record.
            if (local.BestLapSeconds > 0f && (into.BestLapSeconds <= 0f || local.BestLapSeconds < into.BestLapSeconds))
                into.BestLapSeconds = local.BestLapSeconds;
            int owned = into.Cars != null ? into.Cars.Count : 0;
            // The server's choice stands whenever it is in range. The local index is used only if
            // it is also owned, else 0.
            if (into.CurrentCar < 0 || into.CurrentCar >= owned)
                into.CurrentCar = (local.CurrentCar >= 0 && local.CurrentCar < owned) ? local.CurrentCar : 0;
        }

        /// Enter a city channel. The previous channel's drivers are cleared
        /// first so nobody keeps seeing a ghost of someone who is gone.
        public void EnterCity(string city, Action<bool> done = null)
        {
            // Clearing happens before the request so snapshots from the old channel can't
            // repopulate remotes. InChannel stays false until channel.joined.
            Remotes?.Clear();
            teleportNext = true;
            Channel = null;
            joinedChannel = null;
            enterPending = true;
            int gen = ++enterGen;
            Net.Request("enter", new Dictionary<string, object> { ["city"] = city }, r =>
            {
                // A superseded reply does not invoke done, so callers must not rely on it firing.
                if (gen != enterGen) return;   // superseded by a newer enter/leave
                enterPending = false;
                bool ok = MiniJson.B(r, "ok");
                if (ok)
                {
                    Channel = MiniJson.S(r, "channel", null);
                    // channel.joined can arrive before this reply. If it confirmed a different
                    // channel than the one granted here, those remotes are discarded.
                    if (joinedChannel != null && joinedChannel != Channel)
                    {
                        joinedChannel = null;
                        Remotes?.Clear();
                    }
                }
                else
                {
                    Channel = null;
                    joinedChannel = null;
                    // A "disconnected" failure gets no popup here, because OnDisconnected shows
                    // its own message.
                    if (MiniJson.S(r, "error", null) != "disconnected")
                        DriftCity.UI.UiPopup.Message("Could not enter the city: " + MiniJson.S(r, "error", null), null);
                }
                done?.Invoke(ok);
            });
        }

        /// Leaves the current city channel and race lobby; any enter still
        /// in flight is ignored when it answers.
        public void LeaveCity()
        {
            DriftCity.Game.OnlineRace.LeaveLobby(false);
            // Bumping the generation makes the pending enter's reply a no-op, so it cannot set
            // Channel after leaving.
            enterGen++;
            enterPending = false;
            Channel = null;
            joinedChannel = null;
            teleportNext = true;
            Remotes?.Clear();
        }

        private void Update()
        {
            // While inactive, none of the timers run, so sending, pinging and autosaving resume
            // where they paused.
            if (!Active) return;
            var car = DriftCity.Game.GameFlow.Instance ? DriftCity.Game.GameFlow.Instance.PlayerCar : null;
            if (car && Channel != null)
            {
                EnsureRemotes();
                stateTimer -= Time.unscaledDeltaTime;   // keep flowing while paused
                if (stateTimer <= 0f)
                {
                    stateTimer = 0.1f;                  // 10 Hz
                    var p = car.transform.position;
                    var rb = car.GetComponent<Rigidbody>();
                    var v = rb ? rb.linearVelocity : Vector3.zero;
                    // Position discontinuities (spawn, city switch, respawn)
                    // are flagged as teleports. The threshold scales with the
                    // current velocity and the time since the last packet so
                    // fast driving is not mistaken for a jump.
                    float dt = Mathf.Clamp(Time.realtimeSinceStartup - lastSentAt, 0f, 2f);
                    float maxStep = 12f + v.magnitude * dt * 1.25f;
                    bool tele = teleportNext;
                    if (!tele)
                    {
                        var d = p - lastSentPos;
                        // Squared lengths are compared to avoid a square root.
                        tele = d.sqrMagnitude > maxStep * maxStep;
                    }
                    // The flag is cleared only once a packet carries it, so a MarkTeleport before
                    // entering applies to the first state sent.
                    teleportNext = false;
                    lastSentPos = p; lastSentAt = Time.realtimeSinceStartup;
                    Net.Send("state", new Dictionary<string, object>
                    {
                        ["p"] = new object[] { R(p.x), R(p.y), R(p.z) },
                        ["r"] = R(car.transform.eulerAngles.y),
                        ["v"] = new object[] { R(v.x), R(v.y), R(v.z) },
                        ["s"] = Mathf.RoundToInt(car.SpeedKmh),
                        ["b"] = car.Boosting,
                        ["teleport"] = tele
                    });
                }
            }
            pingTimer -= Time.unscaledDeltaTime;
            if (pingTimer <= 0f)
            {
                pingTimer = 5f;
                // The server echoes "at" back in pong. PingMs is then the full round trip in
                // milliseconds on the unscaled clock.
                Net.Send("ping", new Dictionary<string, object> { ["at"] = (double)(Time.realtimeSinceStartup * 1000f) });
            }
            saveTimer -= Time.unscaledDeltaTime;
            if (saveTimer <= 0f)
            {
                saveTimer = 20f;
                // Autosave runs every 20 s. PushProfileUpdate itself skips offline drivers and
                // inactive sessions.
                PushProfileUpdate();
            }
        }

        private void EnsureRemotes()
        {
            if (Remotes) return;
            Remotes = TryGetComponent<RemotePlayers>(out var existing) ? existing : gameObject.AddComponent<RemotePlayers>();
        }

        /// <summary>
        /// Rounds to two decimals to keep packets short. For example, 12.3456 becomes 12.35.
        /// </summary>
        private static double R(float f) => Math.Round(f, 2);

        private bool teleportNext = true;   // first packet after entering a city

        /// <summary>
        /// Only this subset of the profile is sent back. Null quests are skipped. PaintItem is -1
        /// when there is no current car.
        /// </summary>
        private static Dictionary<string, object> ProfileUpdateBody(DriftCity.Game.PlayerProfile p) =>
            new Dictionary<string, object>
            {
                ["update"] = new Dictionary<string, object>
                {
                    ["CurrentCar"] = p.CurrentCar,
                    ["City"] = p.City,
                    ["ActiveQuests"] = new List<object>(p.ActiveQuests
                        .Where(q => q != null)
                        .Select(q => (object)new Dictionary<string, object>
                        {
                            ["QuestId"] = q.QuestId, ["Step"] = q.Step, ["Counter"] = q.Counter
                        })),
                    ["DistanceKm"] = (double)p.DistanceKm,
                    ["PaintSlotApply"] = p.CurrentCar,
                    ["PaintItem"] = p.Car != null ? p.Car.PaintItem : -1
                }
            };

        public void PushProfileUpdate(Action done = null)
        {
            var p = DriftCity.Game.PlayerProfile.Current;
            if (p == null || !Active || !p.OnlineDriver) return;
            Net.Request("profile.update",
                ProfileUpdateBody(p),
                r => done?.Invoke());
        }

        private void PushProfileNow()
        {
            var p = DriftCity.Game.PlayerProfile.Current;
            // Same conditions as Active, checked field by field.
            if (p == null || !p.OnlineDriver || !LoggedIn || !Net || !Net.Connected) return;
            // SendNow is used on quit and logout, where the socket closes right after and an async
            // reply could never be handled.
            Net.SendNow("profile.update", ProfileUpdateBody(p), 800);
        }

        private void OnBeforeQuit() => PushProfileNow();

        /// Called after a local respawn so the next state packet isn't
        /// misread as the car teleporting.
        public void MarkTeleport() => teleportNext = true;

        private bool InChannel => joinedChannel != null;

        private void OnMessage(string t, Dictionary<string, object> m)
        {
            switch (t)
            {
                case "welcome":
                    ServerName = MiniJson.S(m, "server", null);
                    break;
                case "pong":
                    PingMs = Time.realtimeSinceStartup * 1000f - (float)MiniJson.N(m, "at", 0d);
                    break;
                case "channel.joined":
                    if (!enterPending && Channel == null) break;   // confirmation for a channel we've left
                    EnsureRemotes();
                    // Clearing before adding the list means a repeated confirmation does not
                    // duplicate drivers.
                    Remotes.Clear();
                    joinedChannel = MiniJson.S(m, "channel", null);
                    Channel = joinedChannel;
                    var existing = MiniJson.L(m, "players") ?? new List<object>();
                    foreach (var o in existing) Remotes.Add(o as Dictionary<string, object>);
                    ChatReceived?.Invoke("system", "", $"Joined channel {joinedChannel}. {Remotes.Count} other driver(s) here.");
                    break;
                case "player.joined":
                    if (!InChannel) break;
                    var p = MiniJson.O(m, "player");
                    if (p != null) { Remotes?.Add(p); ChatReceived?.Invoke("system", "", MiniJson.S(p, "name", null) + " entered the channel."); }
                    break;
                case "player.left":
                    if (!InChannel) break;
                    Remotes?.Remove(MiniJson.I(m, "id", 0));
                    break;
                case "player.look":
                    var pl = MiniJson.O(m, "player");
                    // A look change replaces the driver: it is removed by id (0 when missing),
                    // then re-added from the new data.
                    if (InChannel && Remotes && pl != null) { Remotes.Remove(MiniJson.I(pl, "id", 0)); Remotes.Add(pl); }
                    break;
                case "s":
                    // Snapshots are applied only for a confirmed channel, never during an enter
                    // still in flight.
                    if (InChannel) Remotes?.ApplySnapshot(MiniJson.L(m, "u"));
                    break;
                case "chat":
                    ChatReceived?.Invoke(MiniJson.S(m, "scope", null), MiniJson.S(m, "from", null),
                        MiniJson.S(m, "to", null) != null ? "(to " + MiniJson.S(m, "to", null) + ") " + MiniJson.S(m, "text", null) : MiniJson.S(m, "text", null));
                    break;
                case "party.invite":
                    // Ignored while the social layer is active.
                    if (!DriftCity.Social.SocialNet.Active) OnPartyInvite(MiniJson.S(m, "from", null));
                    break;
                case "party.update":
                    Party = MiniJson.O(m, "party");
                    ChatReceived?.Invoke("system", "", Party == null ? "You left the party." :
                        "Party: " + string.Join(", ", (MiniJson.L(Party, "members") ?? new List<object>())
                            .ConvertAll(x => MiniJson.S(x as Dictionary<string, object>, "name", null))));
                    break;
                case "driver":
                    ApplyDriver(MiniJson.O(m, "driver"));
                    break;
                case "kicked":
                    ServerNotices.Kicked(MiniJson.S(m, "reason", null));
                    break;
                default:
                    // Unknown types that don't start with "race." are dropped silently.
                    if (t != null && t.StartsWith("race."))
                        RaceMessage?.Invoke(t, m);
                    break;
            }
        }

        public event Action<string, Dictionary<string, object>> RaceMessage;

        private void OnPartyInvite(string from)
        {
            // A popup that was destroyed without its callback doesn't block new invites, because
            // the object check fails.
            if (inviteOpen && invitePopup)
            {
                ChatReceived?.Invoke("system", "", from + " also invited you to a party (answer the open invite first).");
                return;
            }
            inviteOpen = true;
            invitePopup = DriftCity.UI.UiPopup.Show(from + " invites you to a party.", id =>
            {
                inviteOpen = false;
                invitePopup = null;
                // The player may have disconnected while the dialog was open;
                // only answer on a live session.
                if (id == "ID_POPUP_YES" && Active)
                    Net.Request("party.accept", null, r =>
                    {
                        if (!MiniJson.B(r, "ok")) DriftCity.UI.UiPopup.Message(MiniJson.S(r, "error", null), null);
                    });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
            // If Show produced no popup, the flag is reset so later invites are not refused
            // forever.
            if (!invitePopup) inviteOpen = false;
        }

        private void OnDisconnected(string reason)
        {
            // This is captured before LoggedIn is cleared. Only a drop from a logged-in session
            // shows a message.
            bool wasActive = LoggedIn;
            DriftCity.Game.OnlineRace.Reset();
            LoggedIn = false;
            ResetChannel();
            // A kick already shows its own message; don't pop a second one.
            if (wasActive && !ServerNotices.ConsumeKick())
                DriftCity.UI.UiPopup.Message("Lost connection to the server (" + reason + ").\nYou can keep driving, but nothing is saved until you reconnect (Esc > Character select).", null);
        }

        private void ResetChannel()
        {
            enterGen++;        // invalidate any in-flight enter
            enterPending = false;
            Channel = null;
            joinedChannel = null;
            Party = null;
            Remotes?.Clear();
            DriftCity.Game.Services.PrivateChannel.Reset();   // the server drops the chat channel with the session
        }

        public void Logout()
        {
            loginGen++;        // also invalidates any login still waiting
            // Persist before the socket closes so anything changed since the
            // last autosave survives logging out.
            if (LoggedIn && Net && Net.Connected) { PushProfileNow(); DriftCity.Game.OnlineRace.LeaveLobby(true); }
            // Reset runs after LeaveLobby(true), so the lobby is left while the socket is still
            // open.
            DriftCity.Game.OnlineRace.Reset();
            LoggedIn = false;
            ResetChannel();
            // Close comes last, so the SendNow above goes out first.
            if (Net) Net.Close();
        }

        /// Slash commands and chat modes. While logged out there is no
        /// connection at all; callers must show the offline notice first.
        public void SubmitChat(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || !Active) return;
            text = text.Trim();
            // Social commands get the first chance. Anything handled there never reaches the
            // server chat below.
            if (DriftCity.Social.SocialChat.TryHandle(text)) return;
            if (text.StartsWith("/w ") || text.StartsWith("/whisper "))
            {
                // The split limit of 3 keeps spaces in the message. "/w name" with no text sends
                // nothing.
                var parts = text.Split(new[] { ' ' }, 3);
                if (parts.Length == 3)
                    Net.Send("chat", new Dictionary<string, object> { ["scope"] = "whisper", ["to"] = parts[1], ["text"] = parts[2] });
            }
            else if (text.StartsWith("/p ")) Net.Send("chat", new Dictionary<string, object> { ["scope"] = "party", ["text"] = text.Substring(3) });
            else if (text.StartsWith("/trade ")) DriftCity.Game.TradeWindow.Request(text.Substring(7).Trim());
            else if (text.StartsWith("/invite ")) Net.Request("party.invite", new Dictionary<string, object> { ["name"] = text.Substring(8).Trim() }, r => ChatReceived?.Invoke("system", "", MiniJson.B(r, "ok") ? "Invite sent." : MiniJson.S(r, "error", null)));
            else if (text == "/accept") Net.Request("party.accept", null, r => { if (!MiniJson.B(r, "ok")) ChatReceived?.Invoke("system", "", MiniJson.S(r, "error", null)); });
            else if (text == "/leave") Net.Request("party.leave", null, null);
            else if (text == "/online") Net.Request("online", null, r => ChatReceived?.Invoke("system", "", MiniJson.B(r, "ok") ? "Online: " + string.Join(", ", (MiniJson.L(r, "players") ?? new List<object>()).ConvertAll(x => MiniJson.S(x as Dictionary<string, object>, "name", null))) : MiniJson.S(r, "error", null)));
            else if (text == "/ping") ChatReceived?.Invoke("system", "", $"Ping {PingMs:F0} ms");
            else Net.Send("chat", new Dictionary<string, object> { ["scope"] = "channel", ["text"] = text });
        }
    }
}
