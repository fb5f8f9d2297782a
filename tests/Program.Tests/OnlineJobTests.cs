using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using DriftCity.Game;
using DriftCity.Game.Services;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using LobbyServer;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The online jobs, against the lobby server stand-in running in the test process on a free
    /// port. The game reaches it through its server list (a servers.txt row, as a player names a
    /// server) and is played from the console; a second connection opened by the test plays the
    /// other driver.
    /// </summary>
    public class OnlineJobTests : GameTest
    {
        private readonly Lobby lobby = new Lobby();
        private readonly int port;
        private GameFlow flow;

        public OnlineJobTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            lobby.Start(port);
            CopyStandInInstall();
            // The server list reads servers.txt beside the game's data folder.
            File.WriteAllText(Path.Combine(Root, "servers.txt"), $"Test server|ws://127.0.0.1:{port}\n");
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(Root, "Data"));
        }

        public override void Dispose()
        {
            base.Dispose();
            lobby.Dispose();
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", null);
            // What the online screens keep in statics, so that no other test meets this session's.
            PartyWindow.ResetAll();
            PrivateChannel.Reset();
            Recommend.Reset();
            ServerSwitches.Invalidate();
            ServerNotices.ResetClock();
        }

        [Fact]
        public void SessionRegistersOnTheServerListsRowCreatesADriverEntersAndKeepsItsProfileAcrossALogin()
        {
            StartGame();
            // No account yet: the login offers to register one.
            Play("wait 30", "type ID_LOGIN_ID alice", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiPopup.IsOpen, "the offer to register");
            Assert.Contains("Create a new account with this name?", ConsoleDevice.ScreenText());
            Play("click ID_POPUP_YES");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            Play("click ID_CREATE_CHARACTER_ENTER", "wait 30", "key Escape", "type ID_CREATECHARACTER_NEW_NAMEINPUT Alice",
                "click ID_CHARCREATESELECT_BG_NEXT", "click ID_CREATECAR_NEW_SELCARNEXT", "click ID_CREATECAR_NEW_NEXT");
            Until(() => flow.InParkingLot, "the parking lot");
            Assert.True(PlayerProfile.Current.OnlineDriver);
            Assert.Equal(("Alice", 2), (PlayerProfile.Current.Name, PlayerProfile.Current.Car.VehicleIndex));

            // In the city's channel the other driver is there, with the state it sent.
            using var bob = Peer.Driver(port, "bob", "Bob");
            bob.Request("enter", new JsonObject { ["city"] = "moonpalace" });
            bob.Send("state", State(new Vector3(5f, 0.5f, 12f)));
            Play("key C", "click Button Travel#1");
            Until(() => OnlineSession.Instance.Channel == "moonpalace-1" && Remote("Bob") && OnlineSession.Instance.PingMs > 0f, "the channel, Bob and a ping");
            Assert.Equal(new Vector3(5f, 0.5f, 12f), Remote("Bob").transform.position);
            Until(() => bob.Got("s") != null, "Alice's state at Bob");

            // Driving adds distance (R stops the car); logging out hands the profile back.
            Play("hold UpArrow", "wait 120", "release UpArrow", "key R");
            float km = PlayerProfile.Current.DistanceKm;
            Assert.True(km > 0f);
            Play("key Escape", "click ID_QUIT_SERVERSEL");
            Until(() => !Remote("Alice", bob), "Alice leaving");

            // The next start: a wrong password is refused, and the name can't be registered again.
            Restart();
            Play("wait 30", "type ID_LOGIN_ID alice", "type ID_LOGIN_PASS wrong", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiPopup.IsOpen, "the refusal");
            Play("click ID_POPUP_YES");
            Until(() => ConsoleDevice.ScreenText().Contains("The account name alice is taken."), "the taken name");

            // With the right one the driver comes back as the server kept it.
            Restart();
            Play("wait 30", "type ID_LOGIN_ID alice", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            Assert.Contains("ID_SELECT_CHARACTER1_NAME  \"Alice\"", ConsoleDevice.ScreenText());
            Assert.Equal("moonpalace", PlayerProfile.Current.City);
            Assert.Equal(km, PlayerProfile.Current.DistanceKm, 3);
        }

        // ---------------------------------------------------------------- playing the game

        /// <summary>
        /// The scene examples/Play builds, logged in to the test server as a player does with an
        /// account made beforehand, with its driver, and entered the city's channel.
        /// </summary>
        private void LogInToCity(string user, string driver)
        {
            using (Peer.Driver(port, user, driver)) { }
            StartGame();
            flow.SkipParkingLot = true;
            Play($"type ID_LOGIN_ID {user}", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            Play("click ID_SELECT_CHARACTER_ENTER");
            Until(() => flow.InCity && OnlineSession.Instance.Channel != null, "the city's channel");
        }

        /// <summary>The program started again: a new session, no driver in memory.</summary>
        private void Restart()
        {
            Engine.Reset();
            PlayerProfile.Current = null;
            StartGame();
        }

        private void StartGame()
        {
            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            flow = new GameObject("Game").AddComponent<GameFlow>();
            flow.GameRoot = Root;
            Engine.SceneLoaded();
            ConsoleDevice.Run(new StringReader(""), TextWriter.Null);
        }

        /// <summary>The other driver's car as this game shows it, or null.</summary>
        private static RemoteCar Remote(string name) =>
            OnlineSession.Instance.Remotes ? OnlineSession.Instance.Remotes.All.FirstOrDefault(c => c && c.DriverName == name && c.gameObject.activeSelf) : null;

        /// <summary>Whether the peer sees that driver in its channel (joined and not left since).</summary>
        private static bool Remote(string name, Peer peer) => peer.InChannel(name);

        /// <summary>A car state as the client sends it, standing at a point.</summary>
        private static JsonObject State(Vector3 at) =>
            new JsonObject { ["p"] = new JsonArray(at.x, at.y, at.z), ["r"] = 0, ["v"] = new JsonArray(0, 0, 0), ["s"] = 0, ["b"] = false };

        /// <summary>Runs frames, giving the network real time, until the condition holds (10 s at most).</summary>
        private static void Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what + "\n" + ConsoleDevice.ScreenText());
                Thread.Sleep(5);
                Engine.Step(1);
            }
        }

        private static string Play(params string[] commands)
        {
            var output = new StringWriter();
            ConsoleDevice.Run(new StringReader(string.Join("\n", commands)), output);
            string text = output.ToString();
            Assert.False(text.Contains("no active"), text + ConsoleDevice.ScreenText());
            return text;
        }

        // ---------------------------------------------------------------- the other driver

        /// <summary>A second connection to the server, speaking the client's protocol, with a timeout on every wait.</summary>
        private sealed class Peer : IDisposable
        {
            private readonly ClientWebSocket ws = new ClientWebSocket();
            private readonly BlockingCollection<JsonObject> inbox = new BlockingCollection<JsonObject>();
            private readonly ConcurrentQueue<JsonObject> seen = new ConcurrentQueue<JsonObject>();
            private int rid;

            public Peer(int port)
            {
                Assert.True(ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None).Wait(5000), "connect");
                new Thread(Receive) { IsBackground = true }.Start();
            }

            /// <summary>An account with its driver, logged in.</summary>
            public static Peer Driver(int port, string user, string driver, int car = 1)
            {
                var p = new Peer(port);
                p.Request("register", new JsonObject { ["protocol"] = 1, ["user"] = user, ["pass"] = "pw" });
                p.Request("driver.create", new JsonObject { ["name"] = driver, ["car"] = car, ["color"] = 0, ["avatar"] = 2 });
                // Last played in Moon Palace, the city of the stand-in install.
                p.Request("profile.update", new JsonObject { ["update"] = new JsonObject { ["City"] = "moonpalace" } });
                return p;
            }

            private void Receive()
            {
                var buf = new byte[1 << 16];
                var msg = new MemoryStream();
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        msg.Write(buf, 0, r.Count);
                        if (!r.EndOfMessage) continue;
                        var m = (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(msg.ToArray()));
                        msg.SetLength(0);
                        seen.Enqueue(m);
                        inbox.Add(m);
                    }
                }
                catch (Exception) { }
                inbox.CompleteAdding();
            }

            public void Send(string type, JsonObject body)
            {
                body["t"] = type;
                Assert.True(ws.SendAsync(Encoding.UTF8.GetBytes(body.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000), "send");
            }

            /// <summary>Sends a request and returns its reply; an error reply fails the test.</summary>
            public JsonObject Request(string type, JsonObject body)
            {
                body["rid"] = ++rid;
                int id = rid;
                Send(type, body);
                var reply = Next(m => (string)m["t"] is "reply" or "error" && (int)m["rid"] == id, type);
                Assert.True((string)reply["t"] == "reply", type + ": " + reply.ToJsonString());
                return reply;
            }

            /// <summary>Whether the named driver joined the peer's channel and has not left it.</summary>
            public bool InChannel(string name)
            {
                int id = -1;
                foreach (var m in seen)
                {
                    if ((string)m["t"] == "player.joined" && (string)m["player"]["name"] == name) id = (int)m["player"]["id"];
                    if ((string)m["t"] == "player.left" && (int)m["id"] == id) id = -1;
                }
                return id >= 0;
            }

            /// <summary>Whether a message of that type came (at any time), and the last one.</summary>
            public JsonObject Got(string type) => seen.LastOrDefault(m => (string)m["t"] == type);

            /// <summary>The next message that matches, within 5 s.</summary>
            public JsonObject Next(Func<JsonObject, bool> match, string what)
            {
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (true)
                {
                    var left = deadline - DateTime.UtcNow;
                    JsonObject m = null;
                    Assert.True(left > TimeSpan.Zero && inbox.TryTake(out m, left), "no answer to " + what);
                    if (match(m)) return m;
                }
            }

            public void Dispose()
            {
                try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(2000); } catch (Exception) { }
                ws.Dispose();
            }
        }
    }
}
