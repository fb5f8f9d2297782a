/*
 * Tests of social features the server alone provides (whereabouts, notes with attachments, party
 * combos, refusing invites, blocking) and of what a second login resets. Each either logs the
 * local driver into the city or brings a second driver in through a peer connection, acts through
 * the console or server commands, and waits with Until for the server's effect to reach the
 * screen, the profile or the peer. Several check both sides: the local view and the server's
 * record or its reply to the peer.
 */
using System.Linq;
using System.Text.Json.Nodes;
using DriftCity.Game;
using DriftCity.Game.Services;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The social parts the server alone serves, and the joins of a second login (OnlineJobTests' server, game and second driver).</summary>
    public partial class OnlineJobTests
    {
        [Fact]
        public void PlayerMenusNameTellsWhereTheOtherDriverIs()
        {
            using var bob = BobInTheCity();
            // A state is sent on every poll until the remote car named after the peer exists.
            Until(() => { bob.Send("state", State(Ahead(12f))); return Remote("Bob"); }, "Bob's car");
            Play("rclick Remote Bob", "click click");
            Until(() => UiPopup.IsOpen, "Bob's whereabouts");
            // The popup gives name and level, then channel and city.
            Assert.Contains("ID_POPUP_TEXT  \"Bob  Lv 1\\nChannel 1 - moonpalace\"", ConsoleDevice.ScreenText());
        }

        [Fact]
        public void ServersNoteGivesItsAttachedMitoAndItem()
        {
            LogInToCity("alice", "Alice");
            lobby.Command("note Alice mito=1500 item=i_n_00004 From the event desk.");
            // Unread, the note opens the community panel on its page.
            Play("key F1");
            Until(() => Mail.ListView && Mail.Inbox.Count == 1, "the note");
            Play("click ID_NOTE_BTN00", "click click");
            // 50,000 plus the attached 1,500 is 51,500, and the item arrives beside it.
            Until(() => PlayerProfile.Current.Mito == 51500 && PlayerProfile.Current.Count("i_n_00004") == 1, "the attachment");
            Assert.Contains("You received Mittron Canister S.", Log());
            // The server's own record holds the new balance too.
            Assert.Contains("\"Mito\":51500", lobby.Command("driver Alice"));
        }

        [Fact]
        public void PartyMembersComboReachesTheBarAndAddsToTheOthersCombo()
        {
            using var bob = PartyWithBob();
            bob.Request("party.combo", new JsonObject { ["count"] = 2 });
            // The peer's combo of 2 shows in the party window and is added to the local drift
            // combo.
            Until(() => PartyWindow.ComboTotal == 2, "Bob's combo");
            Assert.Contains("ID_PARTY_COMBOCOUNT  \"2\"", ConsoleDevice.ScreenText());
            Assert.Equal(2, DriftCombo.Current.PartyAdded);
        }

        [Fact]
        public void RefusingPartiesInTheOptionsHasTheServerRefuseBobsInvite()
        {
            using var bob = BobInTheCity();
            Play("key Escape", "click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_GAME", "click ID_OPTION_GAME_CB_DENYPARTY_ON", "click ID_OPTIONBASE_APPLY");
            // Asked after the option went out on the same connection, the server answers with it.
            bool kept = false;
            // This request goes out after the applied option on the same connection, so its answer
            // tells whether the server holds the option.
            SocialNet.Request("social.options", null, r => kept = MiniJson.B(r, "refuseParty"));
            Until(() => kept, "the option on the server");
            bob.Send("party.invite", new JsonObject { ["name"] = "Alice", ["rid"] = 99 });
            // The invite is refused by the server, answered to the peer as an error.
            Assert.Equal("Alice refuses party invitations.", (string)bob.Next(m => (string)m["t"] == "error", "the refusal")["error"]);
        }

        [Fact]
        public void BlockedDriversWhisperAndFriendRequestAreNotDelivered()
        {
            using var bob = BobInTheCity();
            Play("key F1", "click ID_COMM_BASE_MYFRIEND", "click ID_MYFRIEND_MANAGER_DENY_FRIEND", "type ID_MSGBOX_TYPE1_TEXT Bob", "click ID_MSGBOX_TYPE1_OK");
            // Blocking is done through the community panel's deny box by typing the name.
            Until(() => Friends.Blocked.Any(f => f.Name == "Bob"), "Bob blocked");
            bob.Send("chat", new JsonObject { ["scope"] = "whisper", ["to"] = "Alice", ["text"] = "psst" });
            bob.Request("friend.add", new JsonObject { ["name"] = "Alice" });
            // The channel line is sent after the whisper and the friend request, so once it shows
            // they would have arrived if delivered.
            bob.Send("chat", new JsonObject { ["scope"] = "channel", ["text"] = "hi all" });
            Until(() => Log().Contains("<b>Bob</b>: hi all"), "Bob's channel line");
            Assert.DoesNotContain("Bob whispers", Log());
            Assert.False(UiPopup.IsOpen);
        }

        [Fact]
        public void SecondLoginLeavesNoChatChannelAndAsksTheSwitchesAgain()
        {
            LogInToCity("alice", "Alice");
            // The switches are asked at the login, so the first /cjoin joins.
            Say("/cjoin club");
            Until(() => PrivateChannel.Current == "club", "the chat channel");
            lobby.Command("feature privateChat off");
            // Turning private chat off on the server, then choosing a server again, logs in a
            // second time.
            Play("key Escape", "click ID_QUIT_SERVERSEL", "wait 30", "click row0", "click ID_SELECETSERVER_LIST_NEXT");
            Until(() => OnlineSession.Instance.LoggedIn, "the second login");
            // The second login leaves the chat channel empty and fetches the switches again, now
            // with private chat off.
            Assert.Equal("", PrivateChannel.Current);
            Until(() => ServerSwitches.Known, "the switches");
            Assert.False(ServerSwitches.PrivateChat);
        }

        [Fact]
        public void GatesCountTheDriversInEachCitysChannels()
        {
            // 35 drivers enter Moon Palace before the local login so the gates can count them.
            var crowd = Enumerable.Range(0, 35).Select(i => Peer.Driver(port, "d" + i, "D" + i)).ToList();
            crowd.ForEach(p => p.Request("enter", new JsonObject { ["city"] = "moonpalace" }));
            LogInToCity("alice", "Alice");
            lobby.Command("driver Alice Apprentice=false");
            Play("key C", "click Button Go");
            Until(() => flow.InParkingLot && !PlayerProfile.Current.Apprentice, "the lot");
            // Moving the car onto the lot's exit point, lifted by one unit, opens the gate panel.
            MoveTo(ParkingLotStage.Current.Car, ParkingLotStage.Current.PointIn(ParkingLotStage.Area.Exit).Value + Vector3.up);
            // 35 drivers in Moon Palace's two channels fill 5% of the gate.
            Until(() => ConsoleDevice.ScreenText().Contains("ID_SELGATE_MAIN_STATUS1ST  \"Many\""), "the crowd at gate 1");
            Assert.Contains("ID_SELGATE_MAIN_STATUS2ND  \"Few\"", ConsoleDevice.ScreenText());
            // The crowd's peers are disposed at the end.
            crowd.ForEach(p => p.Dispose());
        }
    }
}
