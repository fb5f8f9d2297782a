/*
 * Drives the game's online features end to end against a Lobby server started in this process on a
 * loopback port. The game is played through console commands, and a Peer (a raw WebSocket client
 * speaking the client's protocol) plays the second driver. Each test logs the game in through
 * StartOnline or LogInToCity. It then alternates among Play steps on the game, Peer sends and
 * requests, and lobby console commands that change the server's stored drivers, switches, notices
 * and clock. Until waits between them, stepping engine frames while the sockets run in real time.
 * Dispose stops the server and clears the online screens' static state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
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
    public partial class OnlineJobTests : GameTest
    {
        /// <summary>
        /// Lives for the whole test. Dispose disposes it only after the game has been torn down.
        /// </summary>
        private readonly Lobby lobby = new Lobby();
        /// <summary>
        /// Chosen once in the constructor. StartOnline writes it into the server list row, and
        /// every Peer connects to it.
        /// </summary>
        private readonly int port;
        /// <summary>
        /// The running game, replaced by StartOnline and Restart. Ahead reads the player's car from
        /// it and LogInToCity sets SkipParkingLot on it, so neither may run before a start.
        /// </summary>
        private GameFlow flow;

        public OnlineJobTests()
        {
            // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped
            // straight away so that the lobby can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            lobby.Start(port);
            // The server reads its prices, parts and cars from the test's copy of the install.
            lobby.GameRoot = Root;
        }

        public override void Dispose()
        {
            // The game is torn down first, while the server still answers, and the server after
            // it.
            base.Dispose();
            lobby.Dispose();
            // What the online screens keep in statics, so that no other test meets this session's.
            PartyWindow.ResetAll();
            PrivateChannel.Reset();
            Recommend.Reset();
            ServerSwitches.Invalidate();
            ServerNotices.ResetClock();
            Mail.ResetAll();
            OnlineRace.Reset();
            CustomMarks.ResetCache();
            Apprentice.ResetCache();
            ApprenticeHost.ResetSession();
        }

        [Fact]
        public void SessionRegistersOnTheServerListsRowCreatesADriverEntersAndKeepsItsProfileAcrossALogin()
        {
            // StartOnline only builds the scene and writes servers.txt. The "click row0" step in
            // the login chooses that single row.
            StartOnline();
            // No account yet: the login offers to register one.
            Play("wait 30", "type ID_LOGIN_ID alice", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiPopup.IsOpen, "the offer to register");
            Assert.Contains("Create a new account with this name?", ConsoleDevice.ScreenText());
            Play("click ID_POPUP_YES");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            // One SELCARNEXT click during creation is what leads to the VehicleIndex of 2 asserted
            // below.
            Play("click ID_CREATE_CHARACTER_ENTER", "wait 30", "key Escape", "type ID_CREATECHARACTER_NEW_NAMEINPUT Alice",
                "click ID_CHARCREATESELECT_BG_NEXT", "click ID_CREATECAR_NEW_SELCARNEXT", "click ID_CREATECAR_NEW_NEXT");
            Until(() => flow.InParkingLot, "the parking lot");
            Assert.True(PlayerProfile.Current.OnlineDriver);
            Assert.Equal(("Alice", 2), (PlayerProfile.Current.Name, PlayerProfile.Current.Car.VehicleIndex));

            // In the city's channel the other driver is there, with the state it sent.
            using var bob = Peer.Driver(port, "bob", "Bob");
            // Request blocks until the server's reply, so Bob is already in the city's channel
            // when Alice travels there.
            bob.Request("enter", new JsonObject { ["city"] = "moonpalace" });
            bob.Send("state", State(new Vector3(5f, 0.5f, 12f)));
            Play("key C", "click Button Travel#1");
            // Bob goes on sending, as a client does, so that his car doesn't go stale while Alice waits.
            Until(() => { bob.Send("state", State(new Vector3(5f, 0.5f, 12f))); return OnlineSession.Instance.Channel == "moonpalace-1" && Remote("Bob"); }, "the channel and Bob");
            // The shown car sits exactly on the point Bob sent, with no offset or smoothing on the
            // first placement.
            Assert.Equal(new Vector3(5f, 0.5f, 12f), Remote("Bob").transform.position);
            Until(() => OnlineSession.Instance.PingMs > 0f, "a ping");
            // Got scans the whole history, so a message of type "s" that reached Bob at any
            // earlier time satisfies the wait.
            Until(() => bob.Got("s") != null, "Alice's state at Bob");

            // Driving adds distance (R stops the car); logging out hands the profile back.
            Play("hold UpArrow", "wait 120", "release UpArrow", "key R");
            float km = PlayerProfile.Current.DistanceKm;
            Assert.True(km > 0f);
            // Quitting to the server select ends Alice's channel presence. InChannel then finds a
            // player.left after her player.joined.
            Play("key Escape", "click ID_QUIT_SERVERSEL");
            Until(() => !bob.InChannel("Alice"), "Alice leaving");

            // The next start: a wrong password is refused, and the name can't be registered again.
            Restart();
            Play("wait 30", "type ID_LOGIN_ID alice", "type ID_LOGIN_PASS wrong", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiPopup.IsOpen, "the refusal");
            Play("click ID_POPUP_YES");
            // The refusal popup's Yes tries to register alice again, and the server answers that
            // the name is taken.
            Until(() => ConsoleDevice.ScreenText().Contains("The account name alice is taken."), "the taken name");

            // With the right one the driver comes back as the server kept it.
            Restart();
            Play("wait 30", "type ID_LOGIN_ID alice", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            // Screen text shows an element id, two spaces, then its quoted text. The assertions in
            // this file match that layout.
            Assert.Contains("ID_SELECT_CHARACTER1_NAME  \"Alice\"", ConsoleDevice.ScreenText());
            Assert.Equal("moonpalace", PlayerProfile.Current.City);
            // Compared to three decimal places: the stored distance came back from the server, not
            // from memory, since Restart cleared the profile.
            Assert.Equal(km, PlayerProfile.Current.DistanceKm, 3);
        }

        [Fact]
        public void ChatReachesTheChannelWithABalloonWhispersBothWaysTakesTheCommandsAndAPrivateChannel()
        {
            // BobInTheCity returns only once Alice's session holds exactly one remote, Bob's.
            using var bob = BobInTheCity();
            // Channel chat goes out, and Bob's line comes in over his car.
            Say("hello Bob");
            // Next discards every message before the first chat, so the state pushes Bob receives
            // meanwhile don't break the match.
            Assert.Equal("hello Bob", (string)bob.Next(m => (string)m["t"] == "chat", "Alice's line")["text"]);
            // Bob's car stands 12 m in front of Alice's, where his chat balloon is drawn.
            bob.Send("state", State(Ahead(12f)));
            bob.Send("chat", new JsonObject { ["scope"] = "channel", ["text"] = "hi Alice" });
            Until(() => Log().Contains("<b>Bob</b>: hi Alice"), "Bob's line");
            // The \d accepts any balloon slot number; the name line must directly follow the text
            // line.
            Assert.Matches("ID_BALLOON_TEXT#\\d  \"hi Alice\"\n  ID_BALLOON_NAME#\\d  \"Bob\"", ConsoleDevice.ScreenText());

            // Whispers both ways, and who is online.
            bob.Send("chat", new JsonObject { ["scope"] = "whisper", ["to"] = "Alice", ["text"] = "psst" });
            Say("/w Bob back at you");
            Say("/online");
            // One wait covers all three results, since the whisper, its echo and the online list
            // may arrive in any order. The regex accepts both orders of names.
            Until(() => Log().Contains("Bob whispers: psst") && Log().Contains("To Bob: back at you") && Regex.IsMatch(Log(), "Online: (Alice, Bob|Bob, Alice)"), "the whispers");
            Assert.Equal("back at you", (string)bob.Next(m => (string)m["scope"] == "whisper" && (string)m["from"] == "Alice", "Alice's whisper")["text"]);

            // Bob's party invite is accepted by command; party chat; leaving by command.
            bob.Request("party.invite", new JsonObject { ["name"] = "Alice", ["party"] = "Duo", ["message"] = "hop in" });
            // The invite dialog must be open for /accept to answer it.
            Until(() => UiManager.Instance.Find(PartyWindow.InviteDlg), "the invite");
            Say("/accept");
            Until(() => PartyWindow.InParty, "the party");
            Say("/p to the docks");
            Assert.Equal("to the docks", (string)bob.Next(m => (string)m["scope"] == "party", "party chat")["text"]);
            Say("/leave");
            Until(() => !PartyWindow.InParty, "leaving");

            // A private channel: joined, Bob joins and speaks, the member list; a second join is refused.
            Until(() => ServerSwitches.Known, "the feature switches");
            Say("/cjoin club");
            Until(() => PrivateChannel.Current == "club", "the chat channel");
            bob.Request("pchan.join", new JsonObject { ["name"] = "club" });
            bob.Request("pchan.say", new JsonObject { ["text"] = "welcome" });
            Say("/cwho");
            // A second /cjoin while already in club must be refused; the log line is asserted
            // after the members reply arrives.
            Say("/cjoin other");
            Until(() => Log().Contains("2 member(s) in the chat channel club."), "the members");
            Assert.Contains("Bob joined the chat channel club.", Log());
            Assert.Contains("<b>Bob</b>: welcome", Log());
            Assert.Contains("You are already in a chat channel.", Log());
        }

        [Fact]
        public void OtherDriversCarDrivesOnAndItsPlayerMenuOpensTheirCardTheirGoodsAndLicence()
        {
            // car: 2 creates Bob's driver with vehicle index 2, which the Cars list in the next
            // command keeps.
            using var bob = BobInTheCity(car: 2);
            // Rewrites Bob's stored cars on the server so his car wears two parts; those two make
            // up his personal shop below.
            lobby.Command("driver Bob Cars=[{\"VehicleIndex\":2,\"Wing\":81001,\"Aero\":81003}]");
            Vector3 from = Ahead(10f), to = Ahead(25f);
            bob.Send("state", State(from));
            // The first state places Bob's car exactly on from. After the second, the car only has
            // to come within 0.1 m of to, since it reaches it over frames.
            Until(() => Remote("Bob") && Remote("Bob").transform.position == from, "Bob's car");
            bob.Send("state", State(to));
            Until(() => Vector3.Distance(Remote("Bob").transform.position, to) < 0.1f, "Bob's car driving on");

            // Right-clicking Bob's car opens the player menu. The "screen" step makes Play return
            // the screen text that is asserted.
            Assert.Contains("ID_COMMAND_USERNAME  \"Bob\"", Play("rclick Remote Bob", "screen"));
            Play("click ID_COMMAND_USERINFO");
            Until(() => DriverInfoScreen.OtherView, "Bob's card");
            string card = ConsoleDevice.ScreenText();
            Assert.Contains("ID_USERINFO2ND_NAME  \"Bob\"", card);
            Assert.Contains("ID_USERINFO2ND_CARNAME_POS  \"Box Two\"", card);
            Assert.Contains("ID_USERINFO2ND_BATTLERECORD_1ST  \"0 races, 0 wins\"", card);

            // His personal shop: the parts his car wears, for Alice's Box One at the custom shop's prices.
            Play("click ID_USERINFO2ND_BUY_GOODS");
            // Two goods, one per part on Bob's car.
            Until(() => PersonalShop.Last.Count == 2, "Bob's goods");
            string goods = ConsoleDevice.ScreenText();
            Assert.Contains("\"Box One Aero Kit  (Unlimited)\"  \"8,000 Mito\"", goods);
            // The wing has three rows (7 days, 30 days, unlimited). The Buy clicked next belongs
            // to the last, unlimited row.
            Assert.Contains("\"Sport Wing  (7 D)\"  \"300 Mito\"  \"Sport Wing  (30 D)\"  \"900 Mito\"  \"Sport Wing  (Unlimited)\"  \"3,000 Mito\"", goods);
            // Bought for good (the last row's button): the server charges the table's price and fits it.
            long mito = PlayerProfile.Current.Mito;
            Play("click Button Buy");
            // 3,000 is the unlimited row's price, so Mito must fall by exactly that.
            Until(() => PlayerProfile.Current.Mito == mito - 3000, "the wing bought");
            // 81001 is the wing given to Bob by the command above, now fitted on Alice's first
            // car.
            Assert.Equal(81001, PlayerProfile.Current.Cars[0].Wing);
            Assert.Contains("Sport Wing: bought for your car.", ConsoleDevice.ScreenText());
            Play("click ID_POPUP_OK");

            // Bob's car is refreshed before the menu is opened on it again.
            bob.Send("state", State(to));
            Play("click ID_USERINFO2ND_CLOSE", "rclick Remote Bob", "click ID_COMMAND_OWNLICENSE");
            Until(() => LicencePages.Page, "Bob's licence");
            string licence = ConsoleDevice.ScreenText();
            Assert.Contains("ID_INVEN_LICENSE_TITLE  \"Bob has no licence mounted.\"", licence);
            Assert.Contains("ID_LICENSE_ID  \"Bob\"", licence);
        }

        [Fact]
        public void ServerNoticesOfEachKindShowTheClockFollowsTheServerAndAKickEndsTheSession()
        {
            LogInToCity("alice", "Alice");
            // Eight notices of different kinds are sent at once. The wait ends on the event popup
            // and the obtain line, and the rest is asserted afterwards.
            lobby.Command("notice emergency seconds=30 Server restarts in ten minutes.");
            lobby.Command("notice scroll Double Mito this weekend!");
            lobby.Command("notice gm Drive nicely.");
            lobby.Command("notice chat The docks are open.");
            lobby.Command("notice level name=Bob level=12");
            // The keyed chat notice with the arguments Carol and 20 must render as the same
            // sentence the level notice gives for Bob, as the loop below checks.
            lobby.Command("notice chat key=10054 args=[\"Carol\",20]");
            lobby.Command("notice obtain count=2 name=Nitro");
            lobby.Command("notice event title=Harvest The harvest has begun.");
            Until(() => EventPopup.View && Log().Contains("Obtained 2 Nitro"), "the notices");
            string screen = ConsoleDevice.ScreenText();
            Assert.True(ServerNotices.Instance.EmergencyShown && ServerNotices.Instance.ScrollShown);
            Assert.Contains("ID_EMERGENCY_NOTICE_TEXT  \"Server restarts in ten minutes.\"", screen);
            Assert.Contains("ID_SCROLL_NOTICE  \"Double Mito this weekend!\"", screen);
            Assert.Contains("ID_SEASONEVENT_TITLE  \"Harvest\"", screen);
            // The GM line wraps "GM" in bold and ServerNotices.GmColor before the text.
            foreach (var line in new[] { $"<b><color={ServerNotices.GmColor}>GM</color></b>: Drive nicely.", "The docks are open.", "Bob has reached level 12.", "Carol has reached level 20." })
                Assert.Contains(line, Log());
            // A driver's name is no markup.
            using var eve = Peer.Driver(port, "eve", "<i>Eve");
            eve.Request("enter", new JsonObject { ["city"] = "moonpalace" });
            eve.Send("chat", new JsonObject { ["scope"] = "channel", ["text"] = "hi" });
            Until(() => Log().Contains("<b>‹i›Eve</b>: hi"), "Eve's line");

            lobby.Command("notice system Maintenance at six.");
            // A system notice opens a popup, and LastPopup holds its text.
            Until(() => UiPopup.IsOpen && ServerNotices.LastPopup == "Maintenance at six.", "the system popup");
            Play("click ID_POPUP_OK");

            // The server's clock, set 90 minutes ahead of this machine's.
            lobby.Command("time 90");
            // After "time 90", ServerNotices.UtcNow must lead this machine's UTC clock by 90
            // minutes, within one minute.
            Until(() => Math.Abs((ServerNotices.UtcNow - DateTime.UtcNow).TotalMinutes - 90) < 1, "the server's clock");

            lobby.Command("kick Alice kicked by admin");
            // The kick clears LoggedIn. The popup must then say kicked and not the lost-connection
            // text.
            Until(() => !OnlineSession.Instance.LoggedIn, "the kick");
            screen = ConsoleDevice.ScreenText();
            Assert.Contains("ID_POPUP_TEXT  \"You've been kicked.\"", screen);
            Assert.DoesNotContain("Lost connection", screen);
        }

        [Fact]
        public void PartyInviteFromThePlayerMenuIsAcceptedShownInThePartyWindowAndLeft()
        {
            using var bob = BobInTheCity();
            // Bob's own invite is refused from its dialog, and he hears of it.
            bob.Request("party.invite", new JsonObject { ["name"] = "Alice", ["party"] = "Duo" });
            Until(() => UiManager.Instance.Find(PartyWindow.InviteDlg), "Bob's invite");
            // Cancelling the received invite sends Bob a party.declined carrying the refusal
            // message.
            Play("click ID_PARTY_INVITE_RECV_CANCEL");
            Assert.Equal("Alice has refused your Party invitation.", (string)bob.Next(m => (string)m["t"] == "party.declined", "the refusal")["message"]);
            // The player menu needs Bob's car on screen, so a state places it 12 m ahead.
            bob.Send("state", State(Ahead(12f)));
            Until(() => Remote("Bob"), "Bob's car");
            // The party is created from Bob's player menu under the typed name, and that sends Bob
            // a party.invite.
            Play("rclick Remote Bob", "click ID_COMMAND_PARTYJOIN", "type ID_PARTY_CREATE_PARTYNAME Night Riders", "click ID_PARTY_CREATE_BUTTON");
            var invite = bob.Next(m => (string)m["t"] == "party.invite", "the invite");
            Assert.Equal(("Alice", "Night Riders"), ((string)invite["from"], (string)invite["party"]));
            // Bob's accept makes the party. Alice is listed first, and the ban button on Bob's row
            // is clickable.
            bob.Request("party.accept", new JsonObject());
            Until(() => PartyWindow.InParty, "the party");
            string window = ConsoleDevice.ScreenText();
            Assert.Contains("ID_PARTY_NAME  \"Night Riders\"", window);
            Assert.Contains("ID_PARTY_MEMBERCOUNT  \"2\"", window);
            Assert.Contains("ID_PARTYLIST_MEMBERNAME1  \"Alice\"", window);
            Assert.Contains("ID_PARTYLIST_MEMBERNAME2  \"Bob\"", window);
            Assert.Contains("ID_PARTYLIST_MEMBERBAN2  click", window);

            // Bob is in the party already: a second invite is refused.
            bob.Send("state", State(Ahead(12f)));
            // While Bob is already a member, PARTYJOIN from his menu opens the duplicate dialog
            // instead of an invite.
            Play("wait 2", "rclick Remote Bob", "click ID_COMMAND_PARTYJOIN");
            Assert.Contains("ID_PARTY_DUPLICATE_TEXT  \"Already in a party.\"", ConsoleDevice.ScreenText());

            Play("click ID_PARTY_DUPLICATE_OK", "click ID_PARTYLIST_LEAVE");
            Until(() => !PartyWindow.InParty && !UiManager.Instance.Find(PartyWindow.Bar), "leaving");
            // Alice leaving a party of two ends it: Bob must receive a party.notice of type
            // disbanded within Next's 5 s.
            bob.Next(m => (string)m["t"] == "party.notice" && (string)m["type"] == "disbanded", "the party's end");
        }

        [Fact]
        public void ReferralPromptRefusesTheDriverThemselfTakesAnotherAndTheSwitchesTurnPrivateChatOff()
        {
            // The private chat switch is turned off before login and is checked by the /cjoin at
            // the end.
            lobby.Command("feature privateChat off");
            // Bob's account and driver exist only so his name can be recommended; the socket
            // closes at once.
            using (Peer.Driver(port, "bob", "Bob")) { }
            // With referral true the recommend feature stays on, so the prompt opens after login.
            LogInToCity("alice", "Alice", referral: true);
            Until(() => MsgBox.IsOpen, "the referral prompt");
            Assert.Contains("Who recommended the game to you?", ConsoleDevice.ScreenText());
            Play("type ID_MSGBOX_TYPE1_TEXT Alice", "click ID_MSGBOX_TYPE1_OK");
            Until(() => UiPopup.IsOpen, "the refusal");
            Assert.Contains("You can't recommend yourself.", ConsoleDevice.ScreenText());
            Play("click ID_POPUP_OK");
            // A refused name leaves the prompt open for another try.
            Assert.True(MsgBox.IsOpen);
            Play("type ID_MSGBOX_TYPE1_TEXT Bob", "click ID_MSGBOX_TYPE1_OK");
            Until(() => PlayerProfile.Current.RecommendDone && UiPopup.IsOpen, "the referral");
            Play("click ID_POPUP_OK");

            Say("/cjoin club");
            Until(() => Log().Contains("This service is closed now."), "the switch");
            // The empty string means no private channel was joined.
            Assert.Equal("", PrivateChannel.Current);
        }

        [Fact]
        public void AutoFinderQuizFromTheServersConsoleTakesTheClickedAnswerAndTellsRightFromWrong()
        {
            using var bob = BobInTheCity();
            // The question is followed by four answers, and the first one sent is the right one;
            // the game shows them shuffled.
            lobby.Command("quiz Which city has the Moon Palace? | Moon Palace | Koinonia | Cras | Oros");
            // Every driver in the channel receives the quiz, Bob included, as an autofinder.ask
            // message.
            Assert.Equal("Which city has the Moon Palace?", (string)bob.Next(m => (string)m["t"] == "autofinder.ask", "the quiz")["question"]);
            Until(() => AutoFinder.View, "the quiz");
            // The answers stand shuffled: the button of the first answer sent is the right one.
            string[] buttons = { "1ST", "2ND", "3RD", "4TH" };
            // Order maps a button position to the answer's index as sent. For example, with Order
            // {2,0,3,1}, IndexOf(0) is 1, so button "2ND" reads "2. Moon Palace".
            int right = AutoFinder.Order.ToList().IndexOf(0);
            Assert.Contains($"ID_AUTOFINDER_ANSWER{buttons[right]}  \"{right + 1}. Moon Palace\"", ConsoleDevice.ScreenText());
            Play("click ID_AUTOFINDER_BTN" + buttons[right]);
            Until(() => Log().Contains("Right answer!"), "the right answer");

            lobby.Command("quiz How many laps has the Moon Ring? | Three | One | Two | Four");
            Until(() => AutoFinder.View, "the second quiz");
            // IndexOf(2) picks the button for "Two", a wrong answer, since "Three" comes first and
            // is right.
            Play("click ID_AUTOFINDER_BTN" + buttons[AutoFinder.Order.ToList().IndexOf(2)]);
            Until(() => Log().Contains("Wrong answer."), "the wrong answer");
            // The quiz window closes after the answer.
            Assert.False(AutoFinder.View);
        }

        [Fact]
        public void TradeFromThePlayerMenuMovesBothOffersBetweenTheStoredDriversAndEscapeCancelsTheNext()
        {
            using var bob = BobInTheCity();
            // The server's stored sheets are edited: five of one item for Alice, three of another
            // for Bob.
            lobby.Command("driver Alice Items=[{\"Id\":\"i_n_00004\",\"Count\":5}]");
            lobby.Command("driver Bob Items=[{\"Id\":\"i_n_00005\",\"Count\":3}]");
            // Bob's state is resent every frame until Alice's pushed sheet shows the five items
            // and his car is visible.
            Until(() => { bob.Send("state", State(Ahead(12f))); return PlayerProfile.Current.Count("i_n_00004") == 5 && Remote("Bob"); }, "Alice's canisters and Bob's car");
            Play("rclick Remote Bob", "click ID_COMMAND_TRADE");
            // The menu's Trade sends Bob a trade.invite. The id in it must be echoed in his
            // accept.
            int id = (int)bob.Next(m => (string)m["t"] == "trade.invite", "the request")["id"];
            bob.Request("trade.accept", new JsonObject { ["id"] = id });
            Until(() => TradeWindow.IsOpen, "the trade");

            // Two of the five canisters and 1,000 Mito against one large canister and 500 Mito.
            Play("click ID_TRADE_INVEN_SLOT1", "type ID_TRADE_COUNT_EDITBOX 2", "click ID_TRADE_COUNT_OK",
                "click ID_TRADE_MY_MONEY_1", "type ID_TRADE_COUNT_EDITBOX 1000", "click ID_TRADE_COUNT_OK");
            // Bob offers one of his items and 500 Mito, then locks his side.
            bob.Request("trade.offer", new JsonObject { ["items"] = new JsonArray(new JsonObject { ["kind"] = "stack", ["id"] = "i_n_00005", ["count"] = 1 }), ["mito"] = 500 });
            bob.Request("trade.lock", new JsonObject { ["lock"] = true });
            Play("click ID_TRADE_MY_LOCK");
            Until(() => TradeWindow.State is { } st && MiniJson.B(MiniJson.O(st, "me"), "locked") && MiniJson.N(MiniJson.O(st, "me"), "mito") == 1000, "both locked");
            string deal = ConsoleDevice.ScreenText();
            Assert.Contains("ID_TRADE_MY_SLOT1  click  \"Mittron Canister S\"  \"x2\"", deal);
            Assert.Contains("ID_TRADE_OPP_SLOT1  click  \"Mittron Canister L\"", deal);
            Assert.Contains("ID_TRADE_MY_MONEY_TEXT_2  \"500\"", deal);
            Play("click ID_TRADE_MY_TRADE");
            bob.Request("trade.confirm", new JsonObject());
            // Alice starts from 50,000: 50,000 − 1,000 + 500 = 49,500, together with a result of
            // "done".
            Until(() => TradeWindow.LastResult == "done" && PlayerProfile.Current.Mito == 49500, "the trade done");
            // Alice keeps 5 − 2 = 3 of her item and gets the 1 Bob offered.
            Assert.Equal((3, 1), (PlayerProfile.Current.Count("i_n_00004"), PlayerProfile.Current.Count("i_n_00005")));
            var bobs = (JsonObject)bob.Got("driver")["driver"];
            // Bob's sheet pushed to him after the trade: 50,000 − 500 + 1,000 = 50,500, holding
            // Alice's 2 items.
            Assert.Equal(50500, (int)bobs["Mito"]);
            Assert.Contains("{\"Id\":\"i_n_00004\",\"Count\":2}", bobs["Items"].ToJsonString());

            // Bob asks again; Alice takes it and leaves with Esc.
            bob.Request("trade.request", new JsonObject { ["name"] = "Alice" });
            Until(() => UiPopup.IsOpen, "Bob's request");
            Play("click ID_POPUP_ACCEPT");
            Until(() => TradeWindow.IsOpen, "the second trade");
            // Escape closes the open trade, and Bob gets trade.closed with the reason cancelled.
            Play("key Escape");
            Assert.Equal("cancelled", (string)bob.Next(m => (string)m["t"] == "trade.closed", "the cancel")["reason"]);
            Assert.False(TradeWindow.IsOpen);
        }

        [Fact]
        public void FriendRequestIsAnsweredOnlineNotesGoBothWaysAndARemovedFriendIsBlocked()
        {
            using var bob = BobInTheCity();
            // F1 opens the community base; the friend request goes out under the name typed in the
            // box.
            Play("key F1", "click ID_COMM_BASE_MYFRIEND", "click ID_MYFRIEND_MANAGER_ADD_FRIEND", "type ID_MSGBOX_TYPE1_TEXT Bob", "click ID_MSGBOX_TYPE1_OK");
            Assert.Equal("Alice", (string)bob.Next(m => (string)m["t"] == "friend.request", "the request")["from"]);
            // A list entry with status "C" must be there before Bob answers; his answer turns it
            // into "F".
            Until(() => Friends.List.Any(f => f.Status == "C"), "the request waiting");
            bob.Request("friend.answer", new JsonObject { ["name"] = "Alice", ["accept"] = true });
            // Bob's answer reloads the list: a friend now, online, and where.
            Until(() => Friends.List.Any(f => f.Name == "Bob" && f.Status == "F"), "Bob's answer");
            // Row 00 shows Bob's channel and city from his presence.
            Until(() => ConsoleDevice.ScreenText().Contains("ID_MYFRIEND_MANAGER_LOCATE00  \"Channel 1 - moonpalace\""), "Bob online");

            // A note to Bob from the friends page costs its postage; Bob's note to Alice is read, saved and deleted.
            Play("click ID_MYFRIEND_MANAGER_BTN00", "click ID_MYFRIEND_MANAGER_SENDNOTE", "type ID_MYFRIEND_MSGSEND_EDIT_CONTENT See you at nine", "click ID_MYFRIEND_MSGSEND_BTN_SEND");
            Assert.Equal("See you at nine", (string)bob.Next(m => (string)m["t"] == "note.new", "Alice's note")["note"]["content"]);
            // From 50,000, the note's postage leaves 49,950.
            Until(() => PlayerProfile.Current.Mito == 49950, "the postage");
            bob.Request("note.send", new JsonObject { ["to"] = new JsonArray("Alice"), ["content"] = "Nine it is" });
            Play("click ID_COMM_BASE_NOTE");
            // The note page is opened first, and the wait is for Bob's note in its inbox.
            Until(() => Mail.Inbox.Any(n => n.Sender == "Bob"), "Bob's note");
            Play("click ID_NOTE_BTN00");
            Until(() => Mail.ReadView, "the note read");
            Assert.Contains("ID_NOTE_MSGREAD_CONTENT  \"[Bob]  Nine it is\"", ConsoleDevice.ScreenText());
            // Checking row 00 and saving moves the note from the inbox to the saved list.
            Play("click ID_NOTE_CB00ST", "click ID_NOTE_SAVE");
            Until(() => Mail.Saved.Count == 1 && Mail.Inbox.Count == 0, "the note saved");
            // The save message box is closed, then the same row is checked again and deleted from
            // the saved list.
            Play("click ID_NOTE_SAVE_MSGBOX", "click ID_NOTE_CB00ST", "click ID_NOTE_DELETE");
            Until(() => Mail.Saved.Count == 0, "the note deleted");

            // Removed, Bob hears of it; then blocked.
            Play("click ID_COMM_BASE_MYFRIEND", "click ID_MYFRIEND_MANAGER_BTN00", "click ID_MYFRIEND_MANAGER_REMOVE_FRIEND", "click ID_POPUP_YES");
            Assert.Equal("Alice", (string)bob.Next(m => (string)m["t"] == "friend.removed", "the removal")["from"]);
            Until(() => Friends.List.Count == 0, "Bob removed");
            // The deny button takes a name and adds it to the blocked list.
            Play("click ID_MYFRIEND_MANAGER_DENY_FRIEND", "type ID_MSGBOX_TYPE1_TEXT Bob", "click ID_MSGBOX_TYPE1_OK");
            Until(() => Friends.Blocked.Any(f => f.Name == "Bob"), "Bob blocked");
        }

        [Fact]
        public void OnlineRaceRoomFromTheListIsJoinedChattedReadiedRacedToItsResultsAndRewardAndWatched()
        {
            using var bob = BobInTheCity();
            // Carol is a third connection in the same city; she spectates the race.
            using var carol = Peer.Driver(port, "carol", "Carol");
            carol.Request("enter", new JsonObject { ["city"] = "moonpalace" });
            // Past the rookie stage that keeps the battle zone shut (the server's sheet).
            lobby.Command("driver Alice Level=6 Apprentice=false");
            Until(() => PlayerProfile.Current.Level == 6, "Alice's level");
            Play("key T");
            Until(() => PvpLobby.IsOpen, "the race lobby");

            // Bob's room comes into Alice's list; Carol sits down to watch it.
            bob.Request("race.host", new JsonObject
            {
                ["track"] = new JsonObject { ["key"] = "moonpalace/mp_palace", ["name"] = "Palace Loop", ["laps"] = 2 },
                ["room"] = new JsonObject { ["title"] = "Night Run", ["max"] = 8, ["spectate"] = true, ["noGate"] = true, ["arena"] = PvpLobby.Arena },
            });
            // Request's wait discarded the race.room push that came with hosting, so the room id
            // is read from the history through Got.
            int id = (int)bob.Got("race.room")["room"]["id"];
            Until(() => PvpLobby.Rooms.Count == 1, "Bob's room in the list");
            Assert.Contains("ID_PVP_RMLOBBY_TITLE_A  click  \"Night Run\"", ConsoleDevice.ScreenText());
            // Carol observes before Alice joins. The room must then show 2 Players after Alice's
            // click.
            carol.Request("race.observe", new JsonObject { ["id"] = id });
            Play("click ID_PVP_RMLOBBY_TITLE_A");
            Until(() => PvpWaitRoom.IsOpen && PvpWaitRoom.Room.Players == 2, "Alice in the room");

            // Chat both ways, then Alice's ready starts Bob's race.
            bob.Request("race.chat", new JsonObject { ["text"] = "hi Alice" });
            Until(() => PvpChat.History.Contains("[Bob]: hi Alice"), "Bob's line");
            Play("type ID_PVP_WAIT16_CHAT ready when you are", "key Enter");
            Assert.Equal("ready when you are", (string)bob.Next(m => (string)m["t"] == "race.chat" && (string)m["from"] == "Alice", "Alice's line")["text"]);
            Play("click ID_PVP_WAIT16_READY");
            // Bob's Next waits for a room update listing Alice as ready, and only then does he
            // start the race as host.
            bob.Next(m => (string)m["t"] == "race.room" && m["room"]["racers"].AsArray().Any(r => (string)r["name"] == "Alice" && (bool)r["ready"]), "Alice ready");
            bob.Request("race.startRace", new JsonObject());
            Until(() => OnlineRace.Active && !OnlineRace.Active.Spectator, "Alice on the grid");
            // Carol's race.start marks her as a spectator.
            Assert.True((bool)carol.Next(m => (string)m["t"] == "race.start", "Carol's start")["spectator"]);

            // Past the countdown Alice goes round first, Bob second: the server's results and pay.
            Play("wait 720");
            typeof(OnlineRace).GetMethod("ForceFinish", Any).Invoke(OnlineRace.Active, null);
            Play("wait 60");
            bob.Request("race.progress", new JsonObject { ["lap"] = 2, ["idx"] = 0, ["n"] = 64, ["finished"] = true });
            // The reward pick first: Alice's card and Bob's turn all the cards over, then the results.
            Until(() => PvpRewardPick.IsOpen, "the reward pick");
            // Slot 01 is the pick with index 0, as MyPick shows. Bob's pick of slot 1 then turns
            // all the cards over.
            Play("click ID_PVP_REWARD_SLOT01");
            Until(() => PvpRewardPick.MyPick == 0 && PvpRewardPick.Shown[0].Shown, "Alice's card");
            bob.Request("race.pick", new JsonObject { ["slot"] = 1 });
            Until(() => PvpResults.IsOpen && PlayerProfile.Current.PvpWins == 1, "the results and the driver sheet");
            var mine = PvpResults.Current.Mine;
            // First place at level 6: Exp 3,000 + 300 × 6 = 4,800 and Mito 400 + 50 × 6 = 700.
            Assert.Equal((1, 3000L + 300 * 6, 400L + 50 * 6), (mine.Place, (long)mine.Exp, (long)mine.Mito));
            Assert.Equal(2, PvpResults.Current.Entries.Count);
            // The card went into the stored driver too.
            var card = PvpRewardPick.Shown[0];
            // From 50,000 plus the 700 race pay. A card of Type 3 must also add its Amount to
            // Mito, and a card of Type 1 must leave Amount of its Item in the bag.
            Until(() => PlayerProfile.Current.Mito == 50000 + 700 + (card.Type == 3 ? card.Amount : 0)
                && (card.Type != 1 || PlayerProfile.Current.Count(card.Item) == card.Amount), "the card in the sheet");
            // Carol, as a spectator, receives the results with Alice first.
            Assert.Equal("Alice", (string)carol.Next(m => (string)m["t"] == "race.results", "Carol's results")["results"][0]["name"]);
        }

        [Fact]
        public void GiftFromTheCustomShopIsChargedAtTheTablesPriceAndBobsGiftIsAcceptedFromTheHistory()
        {
            using var bob = BobInTheCity();
            lobby.Command("driver Alice Level=5 Apprentice=false");
            Until(() => PlayerProfile.Current.Level == 5, "Alice's level");
            // Bob's Race Wing for Alice, for good: three times its table price of 2,500.
            var sent = bob.Request("gift.send", new JsonObject { ["to"] = "Alice", ["item"] = new JsonObject { ["kind"] = "vpart", ["item"] = 81002, ["days"] = 0 } });
            // Days 0 means for good. The reply's price is 7,500 = 3 × 2,500.
            Assert.Equal(7500, (int)sent["price"]);

            // The custom shop's Sport Wing as a gift: a driver who doesn't exist is refused, Bob isn't.
            Play("key P", "click Button Open#6", "click ID_VSHOP_TAB_TUNNING_SPOILER", "click ID_VSHOP_PRODUCTLIST_BTN_PRESENT_LIST1",
                "type ID_VSHOP_SENDGIFT_EDIT_USERNAME Nobody", "click ID_VSHOP_SENDGIFT_BTN_GIFT");
            Until(() => UiPopup.IsOpen, "the refusal");
            Assert.Contains("ID_POPUP_TEXT  \"Nobody does not exist.\"", ConsoleDevice.ScreenText());
            Play("click ID_POPUP_OK", "type ID_VSHOP_SENDGIFT_EDIT_USERNAME Bob", "click ID_VSHOP_SENDGIFT_BTN_GIFT");
            // The Sport Wing gift costs 3,000 from 50,000. The earlier refusal for Nobody charged
            // nothing.
            Until(() => PlayerProfile.Current.Mito == 50000 - 3000, "the price");
            // Bob's pending gift list names the wing as its first entry.
            Assert.Equal("Sport Wing", (string)bob.Request("gift.list", new JsonObject())["pending"][0]["itemName"]);

            // Bob's gift, from the buying history's received tab, goes onto Alice's car.
            Play("click ID_VSHOP_BOTTOM_BUYLIST");
            Until(() => ShopHistory.Received.Count == 1, "Bob's gift");
            Play("click ID_VSHOP_BUYHISTORY_TAB_RECVGIFT", "click ID_VSHOP_BUYHISTORY_TABRECVGIFT_GET00", "click ID_VSHOP_RECVGIFT_ACCEPT");
            // Accepting fits 81002 as the wing of Alice's current car and adds it to that car's
            // parts.
            Until(() => PlayerProfile.Current.Car.Wing == 81002, "the Race Wing on Alice's car");
            Assert.Contains(81002, PlayerProfile.Current.Car.Parts);
        }

        [Fact]
        public void ValentineBasketFromTheBagGoesToTheNameTheServerFindsWithTheMessageAsANote()
        {
            using var bob = BobInTheCity();
            lobby.Command("driver Alice Items=[{\"Id\":\"g_choco_basket\",\"Count\":2}]");
            Until(() => PlayerProfile.Current.Count("g_choco_basket") == 2, "Alice's baskets");
            // Right-clicking the first bag slot asks whether to use the basket. Yes leads to the
            // send dialog.
            Play("key I", "rclick ID_NDLGINVEN_MYINVEN_SLOT_1", "click ID_POPUP_YES", "click ID_VALEN_SEND",
                "type ID_EVENT_GIFT_EDIT_RECIEVER Nobody", "click ID_EVENT_GIFT_SEARCHBUTTON");
            Until(() => Log().Contains("Incorrect character name."), "the unknown name");
            // The lower-case name is found, and the message below reports it as Bob.
            Play("type ID_EVENT_GIFT_EDIT_RECIEVER bob", "click ID_EVENT_GIFT_SEARCHBUTTON");
            Until(() => Log().Contains("Correct character name."), "Bob's name");
            Play("type ID_EVENT_GIFT_EDIT_CONTENT Happy Easter!", "click ID_EVENT_GIFTBUTTON");
            Until(() => PlayerProfile.Current.Count("g_choco_basket") == 1, "the basket sent");
            Assert.Contains("The message has been sent to Bob.", Log());
            // The basket's name is appended to the typed message in Bob's note.
            Assert.Equal("Happy Easter! (a gift: Egg Basket)", (string)bob.Next(m => (string)m["t"] == "note.new", "Bob's note")["note"]["content"]);
            // Bob's pushed sheet shows one basket; Alice's count dropped from 2 to 1.
            Assert.Contains("{\"Id\":\"g_choco_basket\",\"Count\":1}", bob.Next(m => (string)m["t"] == "driver", "Bob's sheet")["driver"]["Items"].ToJsonString());
        }

        [Fact]
        public void MarkPickedOnTheStickersPageReachesBobAndBobsMarkIsFetchedForHisCar()
        {
            using var bob = BobInTheCity();
            // An 8×8 texture is written as PNG into the marks folder. "mark file 0" picks it on
            // the stickers page.
            File.WriteAllBytes(Path.Combine(CustomMarks.Folder, "mark.png"), new Texture2D(8, 8).EncodeToPNG());
            Play("key I", "click ID_NDLGINVEN_TAB_STICKERIMG", "click mark file 0");
            // The first upload makes the version 1. Bob's mark.get must return the same PNG string
            // that Alice's profile holds.
            Until(() => PlayerProfile.Current.CustomMarkVer == 1, "Alice's mark on the server");
            Assert.Equal(PlayerProfile.Current.CustomMark, (string)bob.Request("mark.get", new JsonObject { ["name"] = "Alice" })["png"]);

            // Bob's mark comes to Alice's game with his car.
            bob.Request("mark.set", new JsonObject { ["png"] = PlayerProfile.Current.CustomMark });
            // Bob's state is resent each frame until Alice's game resolves a mark under his key.
            Until(() => { bob.Send("state", State(Ahead(12f))); return CustomMarks.Resolve(CustomMarks.Key("Bob")); }, "Bob's mark on his car");

            // Alice removes hers from the same page: the server's sheet keeps none.
            Play("click mark clear");
            // Clearing raises the version to 2 and leaves the stored mark empty.
            Until(() => PlayerProfile.Current.CustomMarkVer == 2 && PlayerProfile.Current.CustomMark == "", "Alice's mark removed on the server");
            // Her own page and car have none either: the copy on disk that Own reads back is gone.
            Assert.Contains("\"Custom mark: none\"", ConsoleDevice.ScreenText());
            Assert.Null(CustomMarks.Own());
        }

        [Fact]
        public void NewDriverOnlineSkipsTheLessonAndTheServerGivesTheRewardCarTheGradeAllows()
        {
            // Recommend is off so that no referral prompt comes between login and the lesson.
            lobby.Command("feature recommend off");
            // Carol's account and its one driver are made, then the socket is closed.
            using (Peer.Driver(port, "carol", "Carol")) { }
            StartOnline();
            Play("wait 30", "type ID_LOGIN_ID carol", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            // A second slot is refused, and Start then plays the account's one driver.
            Play("click ID_SELECT_CHARACTER2_CREATE_LICENSE");
            Assert.Contains("This server keeps one driver per account.", ConsoleDevice.ScreenText());
            Play("click ID_POPUP_OK", "click ID_SELECT_CHARACTER_ENTER");
            // Carol's driver still starts at the driving school when entered.
            Until(() => ConsoleDevice.ScreenText().Contains("Welcome to the driving school, Carol."), "the instructor");
            var lot = ParkingLotStage.Current;
            MoveTo(lot.Car, lot.PointIn(ParkingLotStage.Area.Battle).Value + Vector3.up);
            // Finishing the dialog and answering No skips the lesson.
            Play("click ID_QUESTDIALOG_NEXT", "wait 10", "click ID_QUESTDIALOG_DONE", "click ID_POPUP_NO");

            // A skipped lesson grades C--: the School GT is locked, the School Pro is taken.
            Assert.Contains("You can take this car with a lap grade of A+.", ConsoleDevice.ScreenText());
            // Next car, then Next, takes the second car on offer. The first is locked at grade
            // C--.
            Play("click ID_CREATECAR_SELECT_SELCARNEXT", "click ID_CREATECAR_SELECT_NEXT");
            Until(() => !PlayerProfile.Current.Apprentice, "the reward car");
            // Two cars now, with the reward car current at index 1.
            Assert.Equal((2, 1, 22), (PlayerProfile.Current.Cars.Count, PlayerProfile.Current.CurrentCar, PlayerProfile.Current.Car.VehicleIndex));
            // The driver command returns Carol's stored sheet as JSON, and it must show Apprentice
            // false.
            Assert.Contains("\"Apprentice\":false", lobby.Command("driver Carol"));
        }

        // ---------------------------------------------------------------- playing the game

        /// <summary>
        /// The scene examples/Play builds, logged in to the test server as a player does with an
        /// account made beforehand, with its driver, and entered the city's channel.
        /// </summary>
        private void LogInToCity(string user, string driver, bool referral = false)
        {
            // A server not running the referral does not prompt for it.
            if (!referral) lobby.Command("feature recommend off");
            // The account and driver are made and the socket closed, so the game logs into an
            // existing account with the password pw.
            using (Peer.Driver(port, user, driver)) { }
            StartOnline();
            // Skipping the parking lot sends the flow straight to the city.
            flow.SkipParkingLot = true;
            Play("wait 30", $"type ID_LOGIN_ID {user}", "type ID_LOGIN_PASS pw", "key Enter", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => UiManager.Instance.Find(4140000), "the driver select");
            Play("click ID_SELECT_CHARACTER_ENTER");
            // A non-null Channel means the session has entered a channel.
            Until(() => flow.InCity && OnlineSession.Instance.Channel != null, "the city's channel");
        }

        /// <summary>Alice in the city, with Bob logged in beside her in the same channel.</summary>
        private Peer BobInTheCity(int car = 1)
        {
            // Bob's account must exist before Alice logs in. He enters the city only after her
            // login so that he arrives in her channel.
            var bob = Peer.Driver(port, "bob", "Bob", car);
            LogInToCity("alice", "Alice");
            bob.Request("enter", new JsonObject { ["city"] = "moonpalace" });
            // Remotes is a Unity object, so its bool test is Unity's null check. A Count of 1 is
            // Bob's car.
            Until(() => OnlineSession.Instance.Remotes && OnlineSession.Instance.Remotes.Count == 1, "Bob in the channel");
            return bob;
        }

        /// <summary>A point on the road ahead of the player's car.</summary>
        private Vector3 Ahead(float metres) => flow.PlayerCar.transform.position + flow.PlayerCar.transform.forward * metres;

        /// <summary>A line typed into the chat: Enter opens the input, Enter sends it.</summary>
        private static void Say(string text) => Play("key Enter", "type ID_CHAT_ADV_INPUT " + text, "key Enter");

        /// <summary>What the chat window's log shows.</summary>
        private static string Log() => ((UnityEngine.UI.Text)typeof(ChatBox).GetField("log", Any).GetValue(ChatBox.Instance)).text;

        /// <summary>The program started again: a new session, no driver in memory.</summary>
        private void Restart()
        {
            // Engine.Reset drops the running scene. With the profile null, the next login loads
            // the driver from the server.
            Engine.Reset();
            PlayerProfile.Current = null;
            flow = Boot(Root);
        }

        /// <summary>The scene examples/Play builds, its server list's row pointed at the test's server.</summary>
        private void StartOnline()
        {
            flow = StartGame();
            // One row in the form name|url, so row0 in every login is this server.
            File.WriteAllText(Path.Combine(Root, "servers.txt"), $"Test server|ws://127.0.0.1:{port}\n");
        }

        /// <summary>The other driver's car as this game shows it, or null.</summary>
        private static RemoteCar Remote(string name) =>
            OnlineSession.Instance.Remotes ? OnlineSession.Instance.Remotes.All.FirstOrDefault(c => c && c.DriverName == name && c.gameObject.activeSelf) : null;

        /// <summary>A car state as the client sends it, standing at a point.</summary>
        private static JsonObject State(Vector3 at) =>
            new JsonObject { ["p"] = new JsonArray(at.x, at.y, at.z), ["r"] = 0, ["v"] = new JsonArray(0, 0, 0), ["s"] = 0, ["b"] = false };

        /// <summary>Runs frames, giving the network real time, until the condition holds (10 s at most).</summary>
        private static void Until(Func<bool> condition, string what)
        {
            // The condition is checked before each frame. Sleep(5) gives the socket threads time,
            // and Step(1) advances one frame. A timeout fails with the screen text attached.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what + "\n" + ConsoleDevice.ScreenText());
                Thread.Sleep(5);
                Engine.Step(1);
            }
        }

        // ---------------------------------------------------------------- the other driver

        /// <summary>A second connection to the server, speaking the client's protocol, with a timeout on every wait.</summary>
        private sealed class Peer : IDisposable
        {
            private readonly ClientWebSocket ws = new ClientWebSocket();
            /// <summary>
            /// Filled by Receive and drained by Next. A message Next takes but does not match is
            /// gone from here.
            /// </summary>
            private readonly BlockingCollection<JsonObject> inbox = new BlockingCollection<JsonObject>();
            /// <summary>
            /// Every message received, in order, kept for Got and InChannel whatever Next has
            /// consumed.
            /// </summary>
            private readonly ConcurrentQueue<JsonObject> seen = new ConcurrentQueue<JsonObject>();
            /// <summary>
            /// Counts requests, so each request's rid is one more than the last.
            /// </summary>
            private int rid;

            public Peer(int port)
            {
                // The connection must open within 5 s. The receive thread is a background thread,
                // so it does not keep the process alive.
                Assert.True(ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None).Wait(5000), "connect");
                new Thread(Receive) { IsBackground = true }.Start();
            }

            /// <summary>An account with its driver, logged in.</summary>
            public static Peer Driver(int port, string user, string driver, int car = 1)
            {
                var p = new Peer(port);
                // Each step is a Request, so a refusal fails the test. Every account uses the
                // password pw that the logins type.
                p.Request("register", new JsonObject { ["protocol"] = 1, ["user"] = user, ["pass"] = "pw" });
                p.Request("driver.create", new JsonObject { ["name"] = driver, ["car"] = car, ["color"] = 0, ["avatar"] = 2 });
                // Last played in Moon Palace, the city of the stand-in install.
                p.Request("profile.update", new JsonObject { ["update"] = new JsonObject { ["City"] = "moonpalace" } });
                return p;
            }

            private void Receive()
            {
                // 64 KiB per read. Longer messages take several reads, joined in msg.
                var buf = new byte[1 << 16];
                var msg = new MemoryStream();
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        // A blocking wait is fine here: it only holds up this background thread.
                        var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        msg.Write(buf, 0, r.Count);
                        // A partial frame keeps accumulating until EndOfMessage.
                        if (!r.EndOfMessage) continue;
                        // The whole message is decoded as UTF-8 and cast to a JsonObject. A parse
                        // failure ends the loop through the catch.
                        var m = (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(msg.ToArray()));
                        // Emptied so the next message starts from zero length.
                        msg.SetLength(0);
                        // Added to the history before the inbox, so Got sees a message no later
                        // than Next can take it.
                        seen.Enqueue(m);
                        inbox.Add(m);
                    }
                }
                catch (Exception) { }
                // Once adding is complete and the inbox is empty, TryTake returns false at once
                // instead of waiting out its timeout.
                inbox.CompleteAdding();
            }

            public void Send(string type, JsonObject body)
            {
                // The type goes into the body's "t" field; the caller's object is changed in
                // place.
                body["t"] = type;
                // Sent as one text frame, which must finish within 5 s.
                Assert.True(ws.SendAsync(Encoding.UTF8.GetBytes(body.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000), "send");
            }

            /// <summary>Sends a request and returns its reply; an error reply fails the test.</summary>
            public JsonObject Request(string type, JsonObject body)
            {
                body["rid"] = ++rid;
                // The id is kept in a local, so the match compares against this request even
                // though rid is a field.
                int id = rid;
                Send(type, body);
                // A reply or an error carrying this rid ends the wait. Pushes taken meanwhile are
                // dropped from the inbox but stay in the history, which is why tests read them
                // with Got.
                var reply = Next(m => (string)m["t"] is "reply" or "error" && (int)m["rid"] == id, type);
                // An error reply fails the test with its JSON.
                Assert.True((string)reply["t"] == "reply", type + ": " + reply.ToJsonString());
                return reply;
            }

            /// <summary>Whether the named driver joined the peer's channel and has not left it.</summary>
            public bool InChannel(string name)
            {
                // Walks the history in arrival order: a join by that name sets the id, and a leave
                // with that id clears it. For example, joined with id 7 then left with id 7 ends
                // at −1, so the result is false.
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
                // One 5 s budget for all the messages skipped, not 5 s per message.
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (true)
                {
                    var left = deadline - DateTime.UtcNow;
                    JsonObject m = null;
                    // left is tested first, so TryTake never gets a negative timeout. The
                    // assertion fails when time runs out or the inbox is completed and empty.
                    Assert.True(left > TimeSpan.Zero && inbox.TryTake(out m, left), "no answer to " + what);
                    if (match(m)) return m;
                }
            }

            public void Dispose()
            {
                // The close waits up to 2 s, and any error is ignored, since the server may
                // already have closed the socket.
                try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(2000); } catch (Exception) { }
                ws.Dispose();
            }
        }
    }
}
