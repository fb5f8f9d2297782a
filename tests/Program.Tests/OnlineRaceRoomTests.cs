/*
 * Tests of the race room's invite, kick and find against the shared server, with a second driver
 * acting through his own peer connection. RaceLobbyWithBob brings the local driver to level 6 and
 * into the race lobby beside that peer, and HostNightRun has the peer host a room on the lobby's
 * own arena. Each test waits on screen text or view state with Until, because server replies
 * arrive asynchronously.
 */
using System.Text.Json.Nodes;
using DriftCity.Game;
using DriftCity.UI;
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
            // The local driver accepts the peer's friend request, and the test waits for his
            // answer before hosting so the friendship is in place for the invitee list.
            using var bob = RaceLobbyWithBob();
            bob.Request("friend.add", new JsonObject { ["name"] = "Alice" });
            Until(() => UiPopup.IsOpen, "Bob's friend request");
            Play("click ID_POPUP_YES");
            bob.Next(m => (string)m["t"] == "friend.answer", "Alice's answer");
            HostNightRun(bob);

            // Alice, his friend in the channel and in no room, is on his list; his invite asks her in.
            Assert.Equal("Alice", (string)bob.Request("race.invitees", new JsonObject())["players"][0]["name"]);
            // The invite shows as a popup; accepting seats the local driver, making two players.
            bob.Request("race.invite", new JsonObject { ["name"] = "Alice" });
            Until(() => ConsoleDevice.ScreenText().Contains("Bob invites you to a race room. Join?"), "the invite");
            Play("click ID_POPUP_YES");
            Until(() => PvpWaitRoom.IsOpen && PvpWaitRoom.Room.Players == 2, "Alice in Bob's room");

            // Kicking by the local driver's id closes the room view and reopens the lobby with the
            // host's notice.
            bob.Request("race.kick", new JsonObject { ["id"] = PvpWaitRoom.Room.Me.Id });
            Until(() => !PvpWaitRoom.IsOpen && PvpLobby.IsOpen, "the lobby again");
            Assert.Contains("The host removed you from the room.", ConsoleDevice.ScreenText());
        }

        [Fact]
        public void FindInTheRaceLobbyRefusesAnUnknownNameAndShowsBobsCardInHisRoom()
        {
            using var bob = RaceLobbyWithBob();
            HostNightRun(bob);
            // Typing an unknown name gives the refusal popup, which must be closed before the
            // second search.
            Play("click ID_PVP_RMLOBBY_FINDFRIENDS", "type ID_PVP_FINDFRIEND_EDITBOX Nobody", "click ID_PVP_FINDFRIEND_FIND");
            Until(() => ConsoleDevice.ScreenText().Contains("That driver can't be found."), "the refusal");
            Play("click ID_POPUP_OK", "type ID_PVP_FINDFRIEND_EDITBOX Bob", "click ID_PVP_FINDFRIEND_FIND");
            Until(() => PvpSocial.InfoView, "Bob's card");
            // The location line joins channel, city and the room title set by HostNightRun.
            Assert.Contains("ID_PVP_USERINFO_LOCATION  \"Channel 1 - moonpalace: Night Run\"", ConsoleDevice.ScreenText());
        }

        /// <summary>Alice past the rookie stage in the race lobby, Bob beside her in the channel.</summary>
        private Peer RaceLobbyWithBob()
        {
            // The caller owns the returned peer and disposes it with using.
            var bob = BobInTheCity();
            lobby.Command("driver Alice Level=6 Apprentice=false");
            // The server command changes the driver's level, so the test waits for the profile to
            // show 6 before opening the lobby with T.
            Until(() => PlayerProfile.Current.Level == 6, "Alice's level");
            Play("key T");
            Until(() => PvpLobby.IsOpen, "the race lobby");
            return bob;
        }

        /// <summary>
        /// The room goes on PvpLobby.Arena, the arena the local lobby lists, with a two-lap loop in
        /// moonpalace.
        /// </summary>
        private static void HostNightRun(Peer bob) => bob.Request("race.host", new JsonObject
        {
            ["track"] = new JsonObject { ["key"] = "moonpalace/mp_palace", ["name"] = "Palace Loop", ["laps"] = 2 },
            ["room"] = new JsonObject { ["title"] = "Night Run", ["arena"] = PvpLobby.Arena },
        });
    }
}
