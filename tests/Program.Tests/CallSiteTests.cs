/*
 * Drives four game jobs end to end through the shared GameTest harness: buying a car at the
 * dealer, renting one, accepting a patrol offer and entering an offline lap battle. The
 * constructor runs before every test, because xUnit builds a new instance per fact. It sets
 * TestCar's four stats to 10, hands TestCar to UseCars, loads the global text and makes a level 30
 * profile current. Each test then lays out its scene with EnterLot, Layout or Write. It acts
 * through scripted commands or direct calls, and checks the profile, the shop log or the open
 * dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.Game.Services;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>Jobs whose calls did not fit their declarations: dealer, rental, patrol and lap battle.</summary>
    public class CallSiteTests : GameTest
    {
        public CallSiteTests()
        {
            TestCar.Accel = TestCar.Speed = TestCar.Crash = TestCar.Boost = 10;
            UseCars(TestCar);
            GlobalText();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30 };
        }

        /// <summary>
        /// Reads the private static byCity field of MissionPosts by reflection with the Any binding
        /// flags. A test can then put patrol posts for a city straight into the live table that
        /// PatrolMission reads.
        /// </summary>
        private static Dictionary<string, Dictionary<string, CityMapInfo.Icon>> Posts() =>
            (Dictionary<string, Dictionary<string, CityMapInfo.Icon>>)typeof(MissionPosts).GetField("byCity", Any).GetValue(null);

        [Fact]
        public void CarBoughtAtTheDealerIsLoggedWithItsPriceInMito()
        {
            EnterLot(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });

            // P lists the shops, the dealer first; the strip's second car is Box Two.
            Commands("key P", "click Button Open#1", "click ID_AUTOSHOPADVMENU_BTN01", "click ID_AUTOSHOPADVMITO_BUY_BTN", "click ID_POPUP_YES");

            // The expected Mito is written as the starting 50000 minus the price, so the purchase
            // must leave 40000.
            var p = PlayerProfile.Current;
            Assert.Equal(new[] { 1, 2 }, p.Cars.Select(c => c.VehicleIndex));
            // Its showroom grade's price.
            Assert.Equal(50000 - 10000, p.Mito);
            // Single also proves that exactly one entry was logged for the whole purchase.
            var entry = ShopLog.Current.Entries.Single();
            Assert.Equal(("buy", "Box Two", 10000L, "mito"), (entry.Kind, entry.Item, entry.Price, entry.Currency));
        }

        [Fact]
        public void RentingACarPaysThePriceOfTheChosenPeriod()
        {
            EnterLot(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });

            // The shop list's rental row, its speed type cars, the Box Three for 30 days.
            string list = Commands("key P", "click Button Open#3", "click Button Open#1", "screen", "click Button Rent#2", "click ID_POPUP_YES");

            // The screen dump taken after the speed-type list opens must show the 30-day row with
            // its price; the 15,000 shown there is the 15000 taken from Mito below.
            Assert.Contains("\"Box Three Rental  (30 D)\"  \"30 days  -  15,000 Mito\"", list);
            var p = PlayerProfile.Current;
            Assert.Equal(50000 - 15000, p.Mito);
            var c = p.Cars[p.CurrentCar];
            Assert.Equal((3, 81301, true), (c.VehicleIndex, c.RentItem, RentalCars.IsRental(c)));
            // RentUntil is in Unix milliseconds. Thirty days is 30 * 86400000 = 2,592,000,000 ms,
            // and the 60000 ms of slack covers the time that passes between renting and this
            // check.
            Assert.InRange(c.RentUntil - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 30 * 86400000L - 60000, 30 * 86400000L);
        }

        [Fact]
        public void AcceptedPatrolOfferOpensItsScriptDialog()
        {
            // Registers the offer dialog and the script dialog; the second carries the two static
            // text controls read at the end.
            Layout(Dialog(860000), Dialog(600000, statics: "ID_QUESTDIALOG_NAME ID_QUESTDIALOG_CONTENT_1ST"));
            // The city's patrol posts, as the map icon table would give them.
            Posts()["cras"] = new Dictionary<string, CityMapInfo.Icon>(StringComparer.OrdinalIgnoreCase)
            {
                ["post_3rd_a"] = new CityMapInfo.Icon { Id = "post_3rd_a", Name = "Docks", Position = new Vector3(0, 0, 20) },
                ["post_3rd_b"] = new CityMapInfo.Icon { Id = "post_3rd_b", Name = "Bridge", Position = new Vector3(200, 0, 0) },
            };
            // Ment wraps its line in angle-bracket markup, and the last assertion expects only the
            // inner text to reach the dialog.
            var row = new InstantRow
            {
                Index = 4, Type = "patrol", Kind = "solo", Title = "Dock Patrol", Ment = "<text Watch the docks tonight.>",
                MaxPosts = 1, Posts = { "post_3rd_a", "post_3rd_b" },
            };
            var patrol = PatrolMission.Attach(Session("cras"), "cras");
            var ui = UiManager.Instance;

            // Offer returning true only means the row was taken; the mission runs once the tab
            // button in dialog 860000 is clicked.
            Assert.True(patrol.Offer(row));
            ui.Find(860000).Click("ID_INSTANTMISSION_TABBUTTON");

            Assert.True(patrol.Running);
            var script = ui.Find(600000);
            Assert.NotNull(script);
            Assert.Equal("Dock Patrol", TextOf(script, "ID_QUESTDIALOG_NAME"));
            Assert.Equal("Watch the docks tonight.", TextOf(script, "ID_QUESTDIALOG_CONTENT_1ST"));
        }

        [Fact]
        public void OfflineLapBattleBuildsItsRivalList()
        {
            // The city's lap battle course: a CityType 4 row and a path of 30 points 10 m apart.
            Write("init\\pvptrackinfo.xlt", TestFiles.Xlt("Support\ttype\tcity\ttrack\tname\tLapCount\tId\tCityType\tpos_start\tz0\tpos_end\tz1",
                "1\t0\tcras\tLoop\tLoop\t3\t1\t4\t-10\t0\t10\t0"));
            Write("cras\\loop\\aipath.nac", string.Concat(Enumerable.Range(0, 30).Select(i => $"0 {i * 10} 0\n")));
            Layout(Dialog(LapTimeBattle.PlayDialog, statics: "ID_LAPTIMEPLAY_LISTNAME0"));

            // Enter reads the CityType 4 row and the 30-point path written above for the session's
            // city.
            LapTimeBattle.Enter(Session("cras"));

            var battle = LapTimeBattle.Active;
            // The driver count lands somewhere from 6 to 9. Ranking later holds every driver but
            // the player, hence Drivers - 1.
            Assert.InRange(battle.Drivers, 6, 9);
            // Simulated rivals post their first lap after the 10 s start delay plus one lap.
            Engine.Step(60 * 25);
            Assert.Equal(battle.Drivers - 1, battle.Ranking.Count);
            Assert.Equal("1st " + battle.Ranking[0].Name, TextOf(battle.PlayView, "ID_LAPTIMEPLAY_LISTNAME0"));
        }
    }
}
