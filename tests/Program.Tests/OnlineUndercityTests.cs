using System.Linq;
using System.Text.Json.Nodes;
using DriftCity.Game;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The Undercity party run (job 34) against the lobby server stand-in, with the helpers of OnlineJobTests.</summary>
    public partial class OnlineJobTests
    {
        [Fact]
        public void UndercityPartyRunIsSignedUpAtTheEntranceSharedWithBobAndPaidByTheServer()
        {
            using var bob = BobLeadsAParty();
            // The stage's fixed waits pass at once; the server's phases keep their own time.
            UndercityStage.GlobalTimeScale = 0f;
            try
            {
                // At the gate Alice pays to go down; Bob is asked for Moon Palace's fee and says yes.
                MoveTo(flow.PlayerCar, MissionPosts.Find("post_1st_00784").Position + Vector3.up * 0.5f);
                Until(() => ConsoleDevice.ScreenText().Contains("ID_QUESTDIALOG_UCACCEPT"), "the gate");
                Play("click ID_QUESTDIALOG_UCACCEPT", "click ID_QUESTDIALOG_ACCEPT");
                Assert.Equal(600, (int)bob.Next(m => (string)m["t"] == "party.uc.invite", "the invite")["fee"]);
                bob.Request("uc.answer", new JsonObject { ["accept"] = true });
                Until(() => UndercityStage.Active && UndercityStage.Active.Phase == UndercityStage.State.HubAccept, "the run's accept");
                var stage = UndercityStage.Active;
                Play("click Accept");

                // Bob takes every tower; Alice breaks the two players' five barriers and the main hub.
                Until(() => stage.Phase == UndercityStage.State.Hubs, "the hub field");
                foreach (var hub in stage.Hubs.Where(h => h.Kind == UndercityStage.HubKind.Tower || h.Kind == UndercityStage.HubKind.RedTower).ToList())
                    bob.Send("uc.event", new JsonObject { ["kind"] = hub.Kind == UndercityStage.HubKind.Tower ? "hub" : "jump", ["slot"] = hub.Index });
                Until(() => stage.Phase == UndercityStage.State.MainHub, "the main hub");
                for (int b = 795; b <= 799; b++)
                {
                    MoveTo(flow.PlayerCar, MissionPosts.Find("post_1st_00" + b).Position + Vector3.up * 0.5f);
                    Until(() => stage.Score.Barriers == b - 794, "barrier " + b);
                }
                MoveTo(flow.PlayerCar, MissionPosts.Find("post_1st_00793").Position + Vector3.up * 0.5f);

                // Bob rams each wave's HUVs down, as the server's health names them, up to the boss.
                for (int wave = 1; wave <= 5; wave++)
                {
                    Until(() => (int?)bob.Got("party.uc.huvs")?["wave"] == wave, "wave " + wave);
                    var health = bob.Got("party.uc.huvs")["health"].AsArray();
                    for (int i = 0; i < health.Count; i++)
                        bob.Send("uc.event", new JsonObject { ["kind"] = "hit", ["slot"] = i, ["damage"] = (double)health[i] });
                }
                Until(() => stage.ResultView, "the result");
                Assert.True(stage.Cleared);
                // Level 1: 100 a barrier, 1500 the main hub, 5000 + 300 a level for the clear, less the
                // 600 fee; the server's sheet of both rows, and Alice's pay in the driver it sent.
                string sheet = ConsoleDevice.ScreenText();
                Assert.Contains("ID_UCRESULT_MYMITO1ST  \"6700\"", sheet);
                Assert.Contains("ID_UCRESULT_YOURNAME2ND  \"Bob\"", sheet);
                Assert.Equal(50000 + 5 * 100 + 1500 + 5000 + 300 - 600, PlayerProfile.Current.Mito);
            }
            finally { UndercityStage.GlobalTimeScale = 1f; }
        }
    }
}
