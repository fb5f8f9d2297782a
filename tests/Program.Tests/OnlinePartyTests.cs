using System.Linq;
using System.Text.Json.Nodes;
using DriftCity.Game;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The party's missions online (OnlineJobTests' server, game and second driver): the HUV chase and the patrol.</summary>
    public partial class OnlineJobTests
    {
        [Fact]
        public void PartyChaseOfTheLeaderIsOneChaseForTheMembersWhoseHitsAddUpAndPaysEach()
        {
            using var bob = PartyWithBob();
            Play("key H");
            var start = bob.Next(m => (string)m["t"] == "chase.party.start", "the chase at Bob");
            Until(() => ChaseMission.Active && ChaseMission.Active.Party, "Alice's chase");
            Assert.Equal("Alice", (string)start["owner"]);
            // Alice drives the HUVs, Bob sees hers; her hit and Bob's come off one hp.
            Until(() => bob.Got("chase.party.huv") != null, "Alice's HUVs at Bob");
            ChaseMission.Active.Target.SimulateHit(60f);
            Until(() => bob.Got("chase.party.hp") != null, "Alice's hit at Bob");
            double max = (double)start["units"][0]["hp"];
            Assert.Equal(max - 60, (double)bob.Got("chase.party.hp")["hp"]);
            bob.Request("chase.party.hit", new JsonObject { ["unit"] = 0, ["damage"] = max });
            Until(() => !ChaseMission.Active && UiManager.Instance.Find(ChaseScreens.PartyResultId), "the end");

            // Level 1: 300 + 60 exp and 2500 + 400 Mito a member, exp 10% up for a party of two.
            Assert.Equal(new[] { "Alice", "Bob" }, ChaseMission.LastRows.Select(r => r.Name));
            Assert.Equal((396L, 50000L + 2900, 1), (PlayerProfile.Current.Exp, PlayerProfile.Current.Mito, PlayerProfile.Current.HuvCaught));
            Assert.Equal(2900L, (long)bob.Got("chase.party.end")["driver"]["Mito"] - 50000);
        }

        [Fact]
        public void PartyBossChaseOfTheConvoyBossPeelsItsEscortsOffOnceTheServerSeesItsShareLost()
        {
            // Bob leads the party and calls the convoy boss (ChaseMission.StartFromCall's request).
            using var bob = BobLeadsAParty();
            // Alice's own chase gives way to the party's.
            CitySession.Current.StartChase(false);
            Assert.False(ChaseMission.Active.Party);
            int convoy = GameTables.BossHuvs.FindIndex(h => h.UniqueId == 11004);
            bob.Request("chase.party.start", new JsonObject { ["boss"] = true, ["huv"] = convoy, ["hp"] = 300, ["bossId"] = 11004 });
            Until(() => ChaseMission.Active && ChaseMission.Active.Target?.Convoy, "the convoy at Alice");

            // A third of its 300 keeps the escorts on; 40% gone has the server split it.
            bob.Request("chase.party.hit", new JsonObject { ["unit"] = 0, ["damage"] = 100 });
            Assert.Null(bob.Got("chase.party.split"));
            bob.Request("chase.party.hit", new JsonObject { ["unit"] = 0, ["damage"] = 20 });
            Until(() => ChaseMission.Active.Target.Convoy.Split, "the escorts peeled off");
            Assert.Equal("out", (string)bob.Got("chase.party.split")["stage"]);
        }

        [Fact]
        public void PartyPatrolOfferedToTheLeaderCountsEachMembersPostsAndPaysByTheRow()
        {
            using var bob = PartyWithBob();
            // Near the Patrol Office its party patrol calls the leader; Tab takes it for the party.
            MoveTo(flow.PlayerCar, new Vector3(200f, 0.5f, -690f));
            Until(() => UiManager.Instance.Find(860000), "the call");
            Play("key Tab", "click ID_QUESTDIALOG_DONE");
            Assert.Equal(new[] { "Alice", "Bob" }, bob.Next(m => (string)m["t"] == "party.patrol.start", "Bob's start")["members"].AsArray().Select(n => (string)n));
            Until(() => PatrolMission.Active && PatrolMission.Active.PartyRun, "Alice's patrol");

            // Alice reaches the East Gate, Bob the Clock Tower and the Tow Yard.
            MoveTo(flow.PlayerCar, new Vector3(280f, 0.5f, -700f));
            Until(() => PatrolMission.Active.Visited == 1, "Alice's post");
            bob.Request("patrol.party.post", new JsonObject { ["index"] = 0 });
            bob.Request("patrol.party.post", new JsonObject { ["index"] = 2 });
            Until(() => PatrolMission.Instance.LastPartyEnd != null, "the end");

            // Party Sweep: 150 exp and 300 Mito a post, 500 exp for the round.
            Assert.Equal("800", TextOf(PatrolMission.PartyResultId, "ID_PARTYPATROL_RESULT_EXP2ND"));
            Assert.Equal((650L, 50000L + 300), (PlayerProfile.Current.Exp, PlayerProfile.Current.Mito));
            Assert.Equal(1, MissionRecords.Current.PatrolsCompleted);
        }

        /// <summary>Alice in the city with Bob, who takes her party invite (/invite).</summary>
        private Peer PartyWithBob()
        {
            var bob = BobInTheCity();
            Say("/invite Bob");
            Play("click ID_PARTY_CREATE_BUTTON");
            bob.Next(m => (string)m["t"] == "party.invite", "the invite");
            bob.Request("party.accept", new JsonObject());
            Until(() => PartyWindow.InParty && PartyWindow.IAmLeader, "the party");
            return bob;
        }

        /// <summary>Alice in the city with Bob, whose party invite she takes (/accept): he leads.</summary>
        private Peer BobLeadsAParty()
        {
            var bob = BobInTheCity();
            bob.Request("party.invite", new JsonObject { ["name"] = "Alice", ["party"] = "Duo" });
            Until(() => UiManager.Instance.Find(PartyWindow.InviteDlg), "Bob's invite");
            Say("/accept");
            Until(() => PartyWindow.Members.Count == 2, "the party");
            return bob;
        }
    }
}
