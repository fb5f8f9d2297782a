/*
 * Tests of the online race room, driven from Alice's game while Bob, and in one test Carol, act as
 * peer clients sending requests to the same server. Each test starts at RaceLobbyWithBob, which
 * raises Alice past the rookie stage and opens her race lobby, and most then have Bob host the
 * two-lap Night Run through HostNightRun. The tests move on only after Until sees the state or
 * screen text that each server message should produce, so their steps run in a fixed order.
 */
using System.Linq;
using System.Text.Json.Nodes;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The online race room's invites, kick and find (job 26) with OnlineJobTests' server, game and second driver.</summary>
    public partial class OnlineJobTests
    {
        [Fact]
        public void RaceRoomInviteOfBobsFriendSeatsAliceAndHisKickSendsHerBackToTheLobby()
        {
            using var bob = RaceLobbyWithBob();
            // Bob's friend request is answered before he hosts, so Alice is already his friend
            // when he asks for his list of invitees.
            bob.Request("friend.add", new JsonObject { ["name"] = "Alice" });
            Until(() => UiPopup.IsOpen, "Bob's friend request");
            Play("click ID_POPUP_YES");
            // Waiting for the answer at Bob makes sure the server has the friendship on record
            // before the list is asked for.
            bob.Next(m => (string)m["t"] == "friend.answer", "Alice's answer");
            HostNightRun(bob);

            // Alice, his friend in the channel and in no room, is on his list; his invite asks her in.
            Assert.Equal("Alice", (string)bob.Request("race.invitees", new JsonObject())["players"][0]["name"]);
            bob.Request("race.invite", new JsonObject { ["name"] = "Alice" });
            Until(() => ConsoleDevice.ScreenText().Contains("Bob invites you to a race room. Join?"), "the invite");
            Play("click ID_POPUP_YES");
            // Two players means Bob as host plus Alice seated by the invite.
            Until(() => PvpWaitRoom.IsOpen && PvpWaitRoom.Room.Players == 2, "Alice in Bob's room");

            // The kick names Alice by the id her own wait room shows for her seat.
            bob.Request("race.kick", new JsonObject { ["id"] = PvpWaitRoom.Room.Me.Id });
            Until(() => !PvpWaitRoom.IsOpen && PvpLobby.IsOpen, "the lobby again");
            Assert.Contains("The host removed you from the room.", ConsoleDevice.ScreenText());
        }

        [Fact]
        public void FindInTheRaceLobbyRefusesAnUnknownNameAndShowsBobsCardInHisRoom()
        {
            using var bob = RaceLobbyWithBob();
            HostNightRun(bob);
            // An unknown name is searched first so the refusal popup can be checked before the
            // real search.
            Play("click ID_PVP_RMLOBBY_FINDFRIENDS", "type ID_PVP_FINDFRIEND_EDITBOX Nobody", "click ID_PVP_FINDFRIEND_FIND");
            Until(() => ConsoleDevice.ScreenText().Contains("That driver can't be found."), "the refusal");
            // The refusal popup has to be closed before the edit box is used again.
            Play("click ID_POPUP_OK", "type ID_PVP_FINDFRIEND_EDITBOX Bob", "click ID_PVP_FINDFRIEND_FIND");
            Until(() => PvpSocial.InfoView, "Bob's card");
            // The location joins the channel, the city Bob entered and the title HostNightRun gave
            // his room.
            Assert.Contains("ID_PVP_USERINFO_LOCATION  \"Channel 1 - moonpalace: Night Run\"", ConsoleDevice.ScreenText());
        }

        [Fact]
        public void AliceOverTheLineAfterBobIsShownSecondNotTheWin()
        {
            using var bob = RaceLobbyWithBob();
            using var carol = Peer.Driver(port, "carol", "Carol");
            carol.Request("enter", new JsonObject { ["city"] = "moonpalace" });
            bob.Request("race.host", new JsonObject
            {
                ["track"] = new JsonObject { ["key"] = "moonpalace/mp_palace", ["name"] = "Palace Loop", ["laps"] = 2 },
                ["room"] = new JsonObject { ["title"] = "Night Run", ["noGate"] = true, ["arena"] = PvpLobby.Arena },
            });
            // Carol races too and stays out on the road, so Alice's finish doesn't end the race.
            carol.Request("race.join", new JsonObject { ["id"] = (int)bob.Got("race.room")["room"]["id"] });
            // Carol's ready and her car left on the road keep the race running after Alice
            // finishes.
            carol.Request("race.ready", new JsonObject { ["ready"] = true });
            Until(() => PvpLobby.Rooms.Count == 1, "Bob's room in the list");
            Play("click ID_PVP_RMLOBBY_TITLE_A");
            Until(() => PvpWaitRoom.IsOpen && PvpWaitRoom.Room.Players == 3, "Alice in the room");
            Play("click ID_PVP_WAIT16_READY");
            // Bob starts the race only after a room update shows Alice's ready flag set.
            bob.Next(m => (string)m["t"] == "race.room" && m["room"]["racers"].AsArray().Any(r => (string)r["name"] == "Alice" && (bool)r["ready"]), "Alice ready");
            bob.Request("race.startRace", new JsonObject());
            Until(() => OnlineRace.Active && !OnlineRace.Active.Spectator, "Alice on the grid");
            // Gives the start time to pass before any progress is reported or the car is moved.
            Play("wait 720");

            // Bob is over the line first; then Alice goes round twice, by half way and the last stretch.
            bob.Request("race.progress", new JsonObject { ["lap"] = 2, ["idx"] = 0, ["n"] = 64, ["finished"] = true });
            // Alice's standings read 2 once Bob's finished report has reached her game.
            Until(() => ConsoleDevice.ScreenText().Contains("ID_PVP_RANK_MY2ND_2  \"2\""), "Bob's finish in Alice's standings");
            var line = RaceMission.TracksFor("moonpalace").First(t => t.Track == "mp_palace").Line;
            // Two laps, each through point 32 at half way, 58 on the last stretch and 2 just past
            // the start line.
            foreach (int i in new[] { 32, 58, 2, 32, 58, 2 })
            {
                MoveTo(flow.PlayerCar, line[i] + Vector3.up * 0.8f);
                // A short wait after each move lets the game register that point before the next
                // one.
                Play("wait 2");
            }
            // Play hands back the screen text after the last wait, so both checks read the same
            // frame.
            string screen = Play("wait 2", "screen");
            Assert.Contains("text  \"FINISH!\"", screen);
            Assert.Contains("ID_PVP_RANK_MY2ND_2  \"2\"", screen);
        }

        /// <summary>Alice past the rookie stage in the race lobby, Bob beside her in the channel.</summary>
        private Peer RaceLobbyWithBob()
        {
            var bob = BobInTheCity();
            // The server's driver record is changed, and the profile check below waits for Alice's
            // game to pick up level 6.
            lobby.Command("driver Alice Level=6 Apprentice=false");
            Until(() => PlayerProfile.Current.Level == 6, "Alice's level");
            Play("key T");
            Until(() => PvpLobby.IsOpen, "the race lobby");
            return bob;
        }

        /// <summary>
        /// Bob hosts a two-lap Palace Loop room called Night Run in the lobby's arena, which the
        /// lobby lists and the find card names as its location.
        /// </summary>
        private static void HostNightRun(Peer bob) => bob.Request("race.host", new JsonObject
        {
            ["track"] = new JsonObject { ["key"] = "moonpalace/mp_palace", ["name"] = "Palace Loop", ["laps"] = 2 },
            ["room"] = new JsonObject { ["title"] = "Night Run", ["arena"] = PvpLobby.Arena },
        });
    }
}
