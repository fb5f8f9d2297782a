// Stand-in for the game's lobby server, which can't be had. A small server that keeps its state in
// memory and speaks the protocol of src/Net/NetClient.cs, written from the client's own senders and
// readers: JSON text frames over a WebSocket, requests {t, rid, ...} answered by
// {t:"reply", rid, ok, ...} or {t:"error", rid, for, error}, and pushes {t, ...}. A plain HTTP GET on
// the same address answers the status that GameFlow.ProbeServer reads. Both run on the in-box
// HttpListener. The message handlers are in Handlers.cs (Social.cs and Race.cs for the friends,
// notes, trade, quiz and race; Sheets.cs for what the install's tables price: gifts, shop
// purchases, personal shops, the valentine basket, roof marks, the driving lesson's reward;
// Missions.cs and Undercity.cs for the party's chase, patrol and Undercity run); this file holds
// the transport, the sessions, the dispatch and the server's console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LobbyServer
{
    /// <summary>
    /// The server. Every message is handled under one lock, so the handlers read and change the
    /// accounts, sessions, parties and channels without locks of their own; each connection has
    /// its own writer, so a slow client holds nobody up.
    /// </summary>
    public sealed partial class Lobby : IDisposable
    {
        /// <summary>Drivers per city channel; the next channel of the city opens when one is full.</summary>
        public const int Capacity = 30;

        readonly object gate = new object();
        readonly HttpListener listener = new HttpListener();
        /// <summary>Each message type the server serves, to its handler (registered in Handlers.cs).</summary>
        readonly Dictionary<string, Func<Session, JsonObject, JsonObject>> handlers = new Dictionary<string, Func<Session, JsonObject, JsonObject>>();
        readonly List<Session> sessions = new List<Session>();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        int nextId = 1;
        /// <summary>How far the server's clock is set from this machine's (console: time).</summary>
        TimeSpan clockShift;

        public Lobby() => Register();

        public int Port { get; private set; }
        public bool Stopped { get; private set; }

        /// <summary>Serves HTTP and WebSocket on this machine (127.0.0.1 or localhost) at the port.</summary>
        public void Start(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public void Dispose() => Stop();

        /// <summary>Closes every connection and stops listening.</summary>
        public void Stop()
        {
            Task[] writers;
            lock (gate)
            {
                if (Stopped) return;
                Stopped = true;
                writers = sessions.Select(s => s.Writer).Where(w => w != null).ToArray();
                foreach (var s in sessions.ToList()) Close(s, "server shut down");
            }
            // The close frames go out before the listener takes the connections down.
            Task.WaitAll(writers, 2000);
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }

        async Task AcceptLoop()
        {
            while (!Stopped)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // stopped
                _ = Task.Run(() => Serve(ctx));
            }
        }

        async Task Serve(HttpListenerContext ctx)
        {
            if (!ctx.Request.IsWebSocketRequest) { Status(ctx); return; }
            WebSocket ws;
            try { ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket; }
            catch (Exception) { return; }
            var s = new Session { Ws = ws };
            lock (gate)
            {
                if (Stopped) { ws.Abort(); return; }
                s.Id = nextId++;
                sessions.Add(s);
                Push(s, new JsonObject { ["t"] = "welcome", ["server"] = "Lobby stand-in", ["protocol"] = 1 });
                Push(s, Clock());
                s.Writer = Task.Run(() => WriteLoop(s));
            }
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
                    msg.SetLength(0);
                    lock (gate) Handle(s, text);
                }
            }
            catch (Exception) { }   // the connection dropped
            lock (gate) Drop(s);
            s.Outbox.Writer.TryComplete();
            await s.Writer;
            ws.Dispose();
        }

        /// <summary>Sends what is queued for the session in order; once the queue is closed, closes the socket with its reason.</summary>
        static async Task WriteLoop(Session s)
        {
            try
            {
                await foreach (var text in s.Outbox.Reader.ReadAllAsync())
                    await s.Ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
                if (s.Ws.State == WebSocketState.Open || s.Ws.State == WebSocketState.CloseReceived)
                    await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, s.CloseReason ?? "bye", CancellationToken.None);
            }
            catch (Exception) { }   // the connection dropped
        }

        /// <summary>The status the server list reads: drivers online and each open channel with its capacity.</summary>
        void Status(HttpListenerContext ctx)
        {
            JsonObject status;
            lock (gate)
                status = new JsonObject
                {
                    ["server"] = "Lobby stand-in",
                    ["online"] = sessions.Count(s => s.Account != null),
                    ["channels"] = new JsonArray(sessions.Where(s => s.Channel != null).GroupBy(s => s.Channel)
                        .Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["players"] = g.Count(), ["capacity"] = Capacity }).ToArray()),
                };
            var bytes = Encoding.UTF8.GetBytes(status.ToJsonString());
            try
            {
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }   // the asker went away
        }

        /// <summary>One message from a client, to its handler: a request (with a rid) gets the reply or the error.</summary>
        void Handle(Session s, string text)
        {
            // A session that was kicked or closed is heard no more.
            if (!sessions.Contains(s)) return;
            JsonObject m;
            try { m = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { m = null; }
            if (m == null) return;
            string t = Str(m, "t");
            int rid = Int(m, "rid");
            JsonObject reply;
            try
            {
                if (t == null || !handlers.TryGetValue(t, out var handler))
                    throw new Refused($"The lobby stand-in does not serve '{t}'.");
                reply = handler(s, m);
            }
            catch (Refused e)
            {
                var error = e.Fields ?? new JsonObject();
                error["t"] = "error";
                error["rid"] = rid;
                error["for"] = t;
                error["error"] = e.Message;
                Push(s, error);
                return;
            }
            if (rid == 0) return;
            reply ??= new JsonObject();
            reply["t"] = "reply";
            reply["rid"] = rid;
            reply["ok"] = true;
            Push(s, reply);
        }

        /// <summary>A handler's refusal: the error reply's text, and any fields the client reads beside it.</summary>
        sealed class Refused : Exception
        {
            public readonly JsonObject Fields;
            public Refused(string error, JsonObject fields = null) : base(error) => Fields = fields;
        }

        // ---------------------------------------------------------------- sessions

        /// <summary>One connection: the account logged in on it and where its driver is.</summary>
        sealed class Session
        {
            public int Id;
            public WebSocket Ws;
            public readonly Channel<string> Outbox = System.Threading.Channels.Channel.CreateUnbounded<string>();
            public string CloseReason;
            public Task Writer;
            public Account Account;
            public string Channel;          // the city channel, null outside the city
            public JsonObject State;        // the last state sent in the channel
            public Party Party;
            public Session InvitedBy;       // the pending party invite
            public string InviteParty;
            public PrivateChannel PChan;
            public int RaceLobby = -1;      // the race lobby's arena tab while it is open
            public Room Room;               // the race room driven or watched
            public Trade Trade;             // the trade asked, offered or open
            public int Combo;               // the last combo count sent to the party
        }

        /// <summary>An account and the one driver the server keeps for it.</summary>
        sealed class Account
        {
            public string User, Pass;
            public JsonObject Driver;
            public Session Session;         // logged in on, or null
            public bool RefuseParty;        // party invites refused (social.options)
            public readonly Dictionary<string, string> Friends = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Note> Notes = new List<Note>();
        }

        static void Push(Session s, JsonObject m) => s.Outbox.Writer.TryWrite(m.ToJsonString());

        /// <summary>One message to several sessions, written once.</summary>
        static void Push(IEnumerable<Session> to, JsonObject m)
        {
            string text = m.ToJsonString();
            foreach (var s in to) s.Outbox.Writer.TryWrite(text);
        }

        /// <summary>Sends the close after what is queued, with the reason the client shows.</summary>
        void Close(Session s, string reason)
        {
            s.CloseReason ??= reason;
            s.Outbox.Writer.TryComplete();
            Drop(s);
        }

        /// <summary>The session leaves its channel, party and chat channel and logs out; safe to repeat.</summary>
        void Drop(Session s)
        {
            LeaveChannel(s);
            LeaveParty(s, false);
            LeavePrivate(s);
            LeaveRoom(s);
            LeaveChase(s);
            LeavePatrol(s);
            LeaveUndercity(s);
            if (s.Trade != null) EndTrade(s.Trade, new JsonObject { ["reason"] = "cancelled", ["by"] = DriverName(s) });
            s.InvitedBy = null;
            if (s.Account != null && s.Account.Session == s) { s.Account.Session = null; FriendOnline(s.Account, false); }
            sessions.Remove(s);
        }

        /// <summary>A kick: the reason pushed, then the connection closed.</summary>
        void Kick(Session s, string reason)
        {
            Push(s, new JsonObject { ["t"] = "kicked", ["reason"] = reason });
            Close(s, reason.Length > 0 ? reason : "kicked");
        }

        JsonObject Clock() => new JsonObject { ["t"] = "time", ["now"] = (DateTimeOffset.UtcNow + clockShift).ToUnixTimeMilliseconds() };

        // ---------------------------------------------------------------- the server's console

        /// <summary>One line of the server's console: pushes what only a server sends. Returns what it prints.</summary>
        public string Command(string line)
        {
            var words = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = string.Join(" ", words.Skip(1));
            lock (gate)
                switch (words[0])
                {
                    case "notice":
                        if (words.Length < 2) return "notice KIND [key=value ...] [text]\n";
                        var notice = Fields(words.Skip(2), out string text);
                        notice["t"] = "notice";
                        notice["kind"] = words[1];
                        if (text.Length > 0) notice["text"] = text;
                        var online = sessions.Where(s => s.Account != null).ToList();
                        Push(online, notice);
                        return $"{words[1]} notice to {online.Count} driver(s)\n";
                    case "kick":
                        var who = words.Length > 1 ? Named(words[1]) : null;
                        if (who == null) return "kick NAME [reason]: nobody of that name is online\n";
                        Kick(who, string.Join(" ", words.Skip(2)));
                        return $"kicked {words[1]}\n";
                    case "time":
                        if (words.Length > 1 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
                            clockShift = TimeSpan.FromMinutes(minutes);
                        var now = Clock();
                        Push(sessions, now);
                        return $"server time {DateTimeOffset.FromUnixTimeMilliseconds((long)now["now"]):yyyy-MM-dd HH:mm:ss} UTC sent to {sessions.Count} connection(s)\n";
                    case "feature":
                        if (words.Length < 3 || !features.ContainsKey(words[1])) return "feature NAME on|off, NAME one of: " + string.Join(", ", features.Select(f => f.Key)) + "\n";
                        features[words[1]] = words[2] == "on";
                        return $"{words[1]} {(words[2] == "on" ? "on" : "off")} for the next features asked\n";
                    case "quiz":
                        return Ask(words.Skip(1));
                    case "note":
                        return SystemNote(words.Skip(1));
                    case "driver":
                        var account = words.Length > 1 ? DriverAccount(words[1]) : null;
                        if (account == null) return "driver NAME [Field=value ...]: no driver of that name\n";
                        foreach (var (key, value) in Fields(words.Skip(2), out _)) account.Driver[key] = value?.DeepClone();
                        if (words.Length > 2) PushDriver(account);
                        return account.Driver.ToJsonString() + "\n";
                    case "players":
                        return string.Concat(sessions.Select(s => $"{s.Id}  {s.Account?.User ?? "-"}  {DriverName(s) ?? "-"}  {s.Channel ?? "-"}"
                            + (s.Party != null ? "  party " + s.Party.Name : "") + (s.PChan != null ? "  chat " + s.PChan.Name : "")
                            + (s.Room != null ? $"  race {s.Room.Title} ({s.Room.State})" + (s.Room.Racers.FirstOrDefault(x => x.S == s) is Racer r ? $" lap {r.Lap} gates {r.Gates}" : " watching") : "") + "\n"))
                            + $"{sessions.Count} connection(s)\n";
                    case "quit":
                        Stop();
                        return "stopped\n";
                    default:
                        return "commands:\n"
                            + "  notice KIND [key=value ...] [text]  a notice to every driver: emergency (seconds=, large=true), scroll, system,\n"
                            + "                                      chat, gm, level (name=, level=), event (icon=, title=), obtain (count=, name=)\n"
                            + "  kick NAME [reason]                  kicks a driver (or account) with the reason\n"
                            + "  time [MINUTES]                      sets the server clock that far from this machine's and sends it\n"
                            + "  feature NAME on|off                 a feature switch for the next features asked\n"
                            + "  quiz [seconds=N] [to=NAME] QUESTION | RIGHT | WRONG | WRONG | WRONG\n"
                            + "                                      an auto finder quiz (the right answer first; the game shuffles them);\n"
                            + "                                      quiz alone lists who answered what\n"
                            + "  note NAME [mito=N] [item=ID] TEXT   a note of the server's to a driver with Mito or an item (ID: an ItemName of\n"
                            + "                                      init\\vshopitem.xlt) attached\n"
                            + "  driver NAME [Field=value ...]       shows a driver's sheet, or sets its fields (a value may be JSON) and sends it\n"
                            + "  players                             who is connected and where\n"
                            + "  quit                                closes every connection and stops\n";
                }
        }

        /// <summary>Leading key=value words as fields (numbers and true/false typed); the words after them are the text.</summary>
        static JsonObject Fields(IEnumerable<string> words, out string text)
        {
            var fields = new JsonObject();
            var list = words.ToList();
            int i = 0;
            for (; i < list.Count; i++)
            {
                int eq = list[i].IndexOf('=');
                if (eq <= 0) break;
                string key = list[i].Substring(0, eq), value = list[i].Substring(eq + 1);
                fields[key] = value.StartsWith("[") || value.StartsWith("{") ? Json(value)
                    : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? JsonValue.Create(d)
                    : value == "true" || value == "false" ? JsonValue.Create(value == "true") : JsonValue.Create(value);
            }
            text = string.Join(" ", list.Skip(i));
            return fields;
        }

        /// <summary>A console value written as JSON, or the words as they are when they aren't.</summary>
        static JsonNode Json(string value)
        {
            try { return JsonNode.Parse(value); }
            catch (JsonException) { return JsonValue.Create(value); }
        }

        // ---------------------------------------------------------------- reading messages

        static string Str(JsonObject m, string key) =>
            m?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

        static double Num(JsonObject m, string key, double fallback = 0) =>
            m?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
                && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : fallback;

        static int Int(JsonObject m, string key, int fallback = 0) => (int)Num(m, key, fallback);

        static bool Bool(JsonObject m, string key) => m?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    }
}
