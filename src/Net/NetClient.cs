/*
 * Unity component that keeps one WebSocket connection to the lobby server and moves messages
 * between worker threads and the main thread. Connect builds a Conn and, once the handshake
 * succeeds, starts a receive loop and a send loop on the thread pool; the receiver queues each
 * complete text message, tagged with its connection's generation, into inbox. Update drains inbox
 * each frame, routing replies to Request callbacks by rid, errors to HandleError and everything
 * else to Message, then expires timed-out requests and closes the connection once a worker has set
 * CloseReason. Send feeds the Conn's outbox or latest-state slot and wakes the send loop. Close
 * bumps the generation, discards queued input, tears the socket down and fails every pending
 * request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace DriftCity.Net
{
    /// <summary>
    /// WebSocket client to the lobby server. Owns its own network worker threads so the main thread never
    /// blocks; messages are delivered on the Unity main thread via the events here and Update().
    /// </summary>
    public sealed class NetClient : MonoBehaviour
    {
        public const int Protocol = 1;
        /// <summary>
        /// Seconds a Request may wait for its reply; used for both the pending deadline and the
        /// timeout warning.
        /// </summary>
        public const float RequestTimeout = 15f;
        /// <summary>
        /// Overflow does not throw: Send sets CloseReason and Update closes the connection on the
        /// next frame.
        /// </summary>
        const int MaxQueuedSends = 2000;   // outgoing messages queued before the connection is dropped
        const int MaxMessageBytes = 16 * 1024 * 1024;  // a client-side memory cap

        public bool Connected
        {
            get
            {
                var c = conn;
                // conn is read once into a local because Close can null the field between the
                // checks; Ready keeps a socket that is still handshaking or being shut down from
                // counting as connected.
                return c != null && c.Ready && c.Ws.State == WebSocketState.Open;
            }
        }
        public bool Connecting => connecting != null && !connecting.IsCompleted;
        public string Url { get; private set; }

        public event Action<string, Dictionary<string, object>> Message;   // type, raw message (already dispatched replies removed)
        public event Action<string> Disconnected;
        public event Action BeforeQuit;   // fires on the main thread at app quit, while still connected

        /// <summary>
        /// The generation tag lets Update drop messages that a replaced connection queued after
        /// Close.
        /// </summary>
        readonly ConcurrentQueue<(int gen, string json)> inbox = new ConcurrentQueue<(int, string)>();
        /// <summary>
        /// Outstanding requests keyed by rid; 0 is never used as a rid, so HandleError treats 0 as
        /// no rid.
        /// </summary>
        readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        /// <summary>
        /// Per-connection state shared by the main thread, the receive loop and the send loop.
        /// </summary>
        sealed class Conn
        {
            public ClientWebSocket Ws;
            public CancellationTokenSource Cts;
            public int Gen;
            public volatile bool Ready;           // only then is the conn visible via Connected
            public volatile string CloseReason;   // set once by the receiver/sender thread when the connection drops
            public readonly ConcurrentQueue<string> Outbox = new ConcurrentQueue<string>();
            /// <summary>
            /// Released once per Send to wake the send loop; extra counts only cause extra empty
            /// passes.
            /// </summary>
            public readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
            /// <summary>
            /// Serialises sends between SendLoop and SendNow, since a ClientWebSocket allows only
            /// one outstanding send at a time.
            /// </summary>
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
            public string LatestState;            // most recent unsent "state" (latest wins)
        }
        volatile Conn conn;
        /// <summary>
        /// Each Conn copies the current value into Gen at creation; Update compares inbox tags
        /// against this field.
        /// </summary>
        int generation;                 // bumped by Close() so stale worker callbacks are ignored
        int nextRid = 1;
        Task<bool> connecting;
        string connectingUrl;
        /// <summary>
        /// Countdown in unscaled seconds; pending deadlines are scanned at most every 0.5 s.
        /// </summary>
        float timeoutCheck;
        /// <summary>
        /// Once set, FailPending clears requests without calling their callbacks.
        /// </summary>
        bool quitting;

        sealed class Pending
        {
            public Action<Dictionary<string, object>> Callback;
            public string Type;
            public float Deadline;
        }

        // ------------------------------------------------------------------ api (main thread)

        /// <summary>Connect to ws(s)://...; the second call to Connect while one is in flight shares it.</summary>
        public Task<bool> Connect(string url, int timeoutMs = 6000)
        {
            if (connecting != null && !connecting.IsCompleted && connectingUrl == url)
                return connecting;                 // a second click must not abort an in-flight handshake
            connectingUrl = url;
            // A different URL starts a new attempt; its Close drops the older Conn, so the older
            // attempt sees conn != c and returns false.
            connecting = ConnectInternal(url, timeoutMs);
            return connecting;
        }

        async Task<bool> ConnectInternal(string url, int timeoutMs)
        {
            Url = url;
            // Close bumps the generation before the new Conn copies it, so nothing queued by the
            // previous connection is delivered.
            Close();
            var c = new Conn { Ws = new ClientWebSocket(), Cts = new CancellationTokenSource(), Gen = generation };
            // Published before the handshake so a Close during the await can be detected by
            // comparing conn with c; Connected stays false because Ready is still false.
            conn = c;
            try
            {
                var connect = c.Ws.ConnectAsync(new Uri(url), c.Cts.Token);
                // The delay only bounds the wait and does not cancel ConnectAsync; Observe keeps a
                // later fault of the abandoned task unobserved-safe, and Shutdown cancels and
                // disposes it.
                var done = await Task.WhenAny(connect, Task.Delay(timeoutMs));
                // Only the still-current attempt goes through Close, which also fails pending
                // requests; an orphaned attempt is just torn down.
                if (done != connect) { Observe(connect); if (conn == c) Close(); else Shutdown(c); return false; }   // timed out
                await connect;
            }
            catch (Exception ex)
            {
                if (conn == c) { Debug.LogWarning("connect " + url + ": " + ex.Message); Close(); }
                else Shutdown(c);
                return false;
            }
            if (conn != c) { Shutdown(c); return false; }          // closed while connecting
            if (c.Ws.State != WebSocketState.Open) { Close(); return false; }
            c.Ready = true;                                        // now the connection is visible via Connected
            var ct = c.Cts.Token;
            // Both loops exit when Shutdown cancels this token or the socket leaves the Open
            // state.
            _ = Task.Run(() => ReceiveLoop(c, ct));
            _ = Task.Run(() => SendLoop(c, ct));
            return true;
        }

        /// <summary>
        /// Reading Exception marks a faulted task's error as observed so it is not raised as an
        /// unobserved task exception.
        /// </summary>
        static void Observe(Task t) => t.ContinueWith(x =>
        {
            _ = x.Exception;
        }, TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>
        /// Reassembles a message over as many reads as needed, appending each chunk to msg until
        /// EndOfMessage, then queues it as UTF-8 text; the loop never closes anything itself, it
        /// only records CloseReason for Update to act on.
        /// </summary>
        async Task ReceiveLoop(Conn c, CancellationToken ct)
        {
            var ws = c.Ws;
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) { c.CloseReason = string.IsNullOrEmpty(ws.CloseStatusDescription) ? "closed by server" : ws.CloseStatusDescription; break; }
                    msg.Write(buf, 0, r.Count);
                    // Checked after each write, so a message stops being accepted once it exceeds
                    // 16 MiB.
                    if (msg.Length > MaxMessageBytes) { c.CloseReason = "message too large"; break; }   // don't hoard memory
                    if (r.EndOfMessage)
                    {
                        // GetBuffer avoids a copy; its capacity can exceed the data, hence the
                        // explicit length, and SetLength(0) reuses the stream for the next
                        // message.
                        inbox.Enqueue((c.Gen, Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length)));
                        msg.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions caused by our own cancellation are not reported, and the first
                // recorded reason wins.
                if (!ct.IsCancellationRequested && c.CloseReason == null) c.CloseReason = ex.Message;
            }
            // Reached when the socket left the Open state without a close frame or error.
            if (c.CloseReason == null && !ct.IsCancellationRequested) c.CloseReason = "connection lost";
        }

        async Task SendLoop(Conn c, CancellationToken ct)
        {
            var ws = c.Ws;
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // The outbox is drained first, so the latest state is only sent when no other
                    // message is waiting.
                    if (!c.Outbox.TryDequeue(out var s)) s = Interlocked.Exchange(ref c.LatestState, null);
                    // The 50 ms timeout means the loop rechecks cancellation and socket state even
                    // without a Signal release.
                    if (s == null) { await c.Signal.WaitAsync(50, ct).ConfigureAwait(false); continue; }
                    await c.SendLock.WaitAsync(ct).ConfigureAwait(false);
                    try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(s)), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
                    finally { c.SendLock.Release(); }
                    s = null;
                }
            }
            catch (Exception ex)
            {
                // A failed send is recorded only if no other reason was set and the failure was
                // not our own shutdown.
                if (!ct.IsCancellationRequested && c.CloseReason == null) c.CloseReason = "send failed: " + ex.Message;
            }
        }

        /// <summary>Drain inbox on the main thread; dispatch replies to their callbacks, the rest to Message.</summary>
        void Update()
        {
            // At most 400 messages are handled per frame; the rest wait for the next frame.
            int budget = 400;
            while (budget-- > 0 && inbox.TryDequeue(out var item))
            {
                if (item.gen != generation) continue;
                Dictionary<string, object> m;
                // An unparsable message is logged and skipped rather than stopping the drain.
                try { m = MiniJson.ParseObject(item.json); } catch (Exception ex) { Debug.LogWarning("bad message from server: " + ex.Message); continue; }
                if (m == null) continue;
                var t = MiniJson.S(m, "t");
                if (t == "reply")
                {
                    int rid = MiniJson.I(m, "rid");
                    // A reply whose rid is no longer pending, for example after a timeout, is
                    // dropped.
                    if (pending.TryGetValue(rid, out var p))
                    {
                        pending.Remove(rid);
                        Invoke(p.Callback, m);
                    }
                    continue;
                }
                if (t == "error")
                {
                    HandleError(m);
                    continue;
                }
                try { Message?.Invoke(t, m); } catch (Exception ex) { Debug.LogException(ex); }
            }

            // Deadlines use real time, so time scale and pauses of game time do not affect them.
            // Example: a request sent at 10.0 s has deadline 25.0 s and fails on the first scan at
            // or after that, up to 0.5 s later.
            timeoutCheck -= Time.unscaledDeltaTime;
            if (timeoutCheck <= 0f && pending.Count > 0)
            {
                timeoutCheck = 0.5f;
                float now = Time.realtimeSinceStartup;
                List<int> expired = null;
                // Keys are collected first because the dictionary cannot be modified while it is
                // enumerated.
                foreach (var kv in pending) if (kv.Value.Deadline <= now) (expired ??= new List<int>()).Add(kv.Key);
                if (expired != null)
                    foreach (var rid in expired)
                        if (pending.TryGetValue(rid, out var p))
                        {
                            pending.Remove(rid);
                            Debug.LogWarning($"request '{p.Type}' (rid {rid}) got no reply within {RequestTimeout:F0} s");
                            Invoke(p.Callback, Fail("timeout"));
                        }
            }

            var cr = conn?.CloseReason;
            // Close fails pending requests with "disconnected" before Disconnected reports the
            // actual reason.
            if (cr != null) { Close(); try { Disconnected?.Invoke(cr); } catch (Exception ex) { Debug.LogException(ex); } }
        }

        /// <summary>
        /// Matches by rid when given, otherwise by type. Example: pending rids 4 and 7 both of type
        /// "join" and an error with for "join" and no rid: rid 4 gets it. An unmatched error,
        /// including one naming a rid that is not pending, goes to Message as "error".
        /// </summary>
        void HandleError(Dictionary<string, object> m)
        {
            string err = MiniJson.S(m, "error") ?? MiniJson.S(m, "message") ?? "server error";
            string forType = MiniJson.S(m, "for");
            int rid = MiniJson.I(m, "rid");
            int key = 0;
            if (rid != 0) { if (pending.ContainsKey(rid)) key = rid; }
            else if (forType != null)
                foreach (var kv in pending) if (kv.Value.Type == forType && (key == 0 || kv.Key < key)) key = kv.Key;   // the oldest request of that type
            Debug.LogWarning("server error for '" + (forType ?? "?") + "'" + (rid != 0 ? $" (rid {rid})" : "") + ": " + err);
            if (key != 0 && pending.TryGetValue(key, out var p))
            {
                pending.Remove(key);
                // The callback gets a copy of the server message with ok false and the resolved
                // error text.
                var r = new Dictionary<string, object>(m) { ["ok"] = false, ["error"] = err };
                Invoke(p.Callback, r);
            }
            else { try { Message?.Invoke("error", m); } catch (Exception ex) { Debug.LogException(ex); } }
        }

        static Dictionary<string, object> Fail(string error) => new Dictionary<string, object> { ["ok"] = false, ["error"] = error };

        static void Invoke(Action<Dictionary<string, object>> cb, Dictionary<string, object> m)
        {
            if (cb == null) return;
            // Callback exceptions are logged so one failing handler does not stop the caller's
            // loop.
            try { cb(m); } catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>Send a message (fire-and-forget). type "state" is rate-allowed to overwrite the pending one.</summary>
        public void Send(string type, Dictionary<string, object> body = null)
        {
            var c = conn;
            // While disconnected the message is dropped silently.
            if (c == null || !Connected) return;
            body = body ?? new Dictionary<string, object>();
            // The caller's dictionary itself gets the "t" key added.
            body["t"] = type;
            var s = MiniJson.Write(body);
            if (type == "state") Interlocked.Exchange(ref c.LatestState, s);   // never let stale state pile up
            else { c.Outbox.Enqueue(s); if (c.Outbox.Count > MaxQueuedSends && c.CloseReason == null) c.CloseReason = "send queue overflow"; }
            c.Signal.Release();
        }

        /// <summary>Send a request and get the reply (or a local timeout) on the main thread.</summary>
        public void Request(string type, Dictionary<string, object> body, Action<Dictionary<string, object>> reply)
        {
            // The callback runs immediately, before this method returns, when there is no
            // connection.
            if (!Connected) { Invoke(reply, Fail("not connected")); return; }
            body = body ?? new Dictionary<string, object>();
            int rid = nextRid++; if (nextRid >= int.MaxValue - 1) nextRid = 1;   // never overflows; never uses 0
            pending[rid] = new Pending { Callback = reply, Type = type, Deadline = Time.realtimeSinceStartup + RequestTimeout };
            // Update matches the reply by this rid, so it must be in the body before Send
            // serialises it.
            body["rid"] = rid;
            Send(type, body);
        }

        /// <summary>
        /// Synchronously put one message on the wire (bounded wait), for the app-quit "leaving" message —
        /// a queued fire-and-forget send does not survive Unity shutting the process down.
        /// </summary>
        public bool SendNow(string type, Dictionary<string, object> body, int timeoutMs = 800)
        {
            var c = conn;
            if (c == null || !Connected) return false;
            body = body ?? new Dictionary<string, object>();
            body["t"] = type;
            var bytes = Encoding.UTF8.GetBytes(MiniJson.Write(body));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool taken = false;
            try
            {
                // Waiting for the lock keeps this send from overlapping one SendLoop already has
                // in flight.
                taken = c.SendLock.Wait(timeoutMs);
                if (!taken) return false;
                // Whatever remains of the budget, but at least 50 ms: with 800 ms given and 780 ms
                // spent on the lock, the send still gets 50 ms.
                int left = Math.Max(50, timeoutMs - (int)sw.ElapsedMilliseconds);
                // Returns false if the send has not finished in time; the send itself is not
                // cancelled.
                return c.Ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(left);
            }
            catch (Exception ex) { Debug.LogWarning("send " + type + ": " + ex.Message); return false; }
            finally { if (taken) c.SendLock.Release(); }
        }

        /// <summary>Close the connection and fail all pending requests.</summary>
        public void Close()
        {
            var c = conn;
            // Cleared first so Connected turns false and Send stops queueing before the teardown.
            conn = null;
            generation++;
            // Messages already received for the old connection are discarded along with the
            // generation bump.
            while (inbox.TryDequeue(out _)) { }
            if (c != null) Shutdown(c);
            FailPending("disconnected");
        }

        void FailPending(string error)
        {
            if (pending.Count == 0) return;
            // Copied and cleared before callbacks run, so a callback that touches pending cannot
            // disturb the iteration.
            var list = new List<Pending>(pending.Values);
            pending.Clear();
            if (quitting) return;   // app is going away; the callbacks would only dispose views
            foreach (var p in list) Invoke(p.Callback, Fail(error));
        }

        /// <summary>
        /// Half-closes an open socket with a close frame, then cancels the worker loops and
        /// disposes once that finishes or after 1 s; a socket that is not open is cancelled and
        /// disposed at once. All errors are swallowed.
        /// </summary>
        static void Shutdown(Conn c)
        {
            c.Ready = false;
            Task closeTask = null;
            try { if (c.Ws.State == WebSocketState.Open) closeTask = c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
            if (closeTask == null) { try { c.Cts.Cancel(); } catch { } try { c.Ws.Dispose(); } catch { } return; }
            // Bound the whole operation in case the close handshake stalls.
            // Observe() first so the timeout path never leaves the CloseOutput result task faulted.
            Observe(closeTask);
            _ = Task.WhenAny(closeTask, Task.Delay(1000)).ContinueWith(_ => { try { c.Cts.Cancel(); } catch { } try { c.Ws.Dispose(); } catch { } }, TaskScheduler.Default);
        }

        // ------------------------------------------------------------------ lifecycle

        void OnApplicationQuit()
        {
            // Raised before quitting is set and Close runs, so handlers can still use SendNow on
            // the open connection.
            try { if (Connected) BeforeQuit?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }   // app can use the still-open connection
            quitting = true;
            Close();
        }

        void OnDestroy()
        {
            // Setting quitting first keeps FailPending from invoking callbacks during teardown.
            quitting = true;
            Close();
        }
    }
}
