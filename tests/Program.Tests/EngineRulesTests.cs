/*
 * Checks engine-level rules the game depends on: the profile save round trip, NUI clicks reaching
 * their handlers and closing views, the ground probe over a NIF mesh, and result screens that open
 * and close on a timer. Time moves only through Engine.Step, and views are checked through
 * UiManager. Dispose closes PvpResults before the base teardown, so a results timeline still
 * running cannot outlive its test.
 */
using System.IO;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class EngineRulesTests : GameTest
    {
        public override void Dispose()
        {
            PvpResults.Close();
            base.Dispose();
        }

        [Fact]
        public void ProfileSavedAndLoadedKeepsItsFieldsAndLists()
        {
            var car = new OwnedCar { VehicleIndex = 12, Color = 3, Aero = 4101 };
            car.Parts.AddRange(new[] { 7, 9 });
            car.PerfSlots = new[] { 5, -1, -1, -1 };
            car.OptSlots[2] = "nitro";
            // Exp is set beyond the int range so the round trip proves it stays a long.
            var p = new PlayerProfile
            {
                Name = "Ace", Level = 7, Exp = 1234567890123L, Mito = 777, City = "moon", CurrentCar = 1,
                Apprentice = true, ApprenticeBest = 61.25f, NextPartUid = 6,
                StepQuest = new QuestProgress { QuestId = 40, Step = 2 },
            };
            p.Cars.Add(new OwnedCar { VehicleIndex = 1 });
            p.Cars.Add(car);
            p.PerfParts.Add(new PerfPart { Uid = 5, Type = 2, Grade = 3, Item = "turbo" });
            p.CompletedQuests.AddRange(new[] { 101, 102 });
            p.ActiveQuests.Add(new QuestProgress { QuestId = 103, Step = 1, Counter = 4 });
            p.Give("ticket", 3);
            p.Buffs.Add(new ItemBuff { Id = "exp2", Until = 99L });
            p.Events.Coupon[4] = 0.5f;
            p.Events.CouponClaimed.Add("4:1");
            // Slot 1 is saved as driftcity_offline_profile_2.json, one past the zero-based slot,
            // as the file check shows.
            PlayerProfile.Slot = 1;

            p.Save();
            // Load reads the current slot, returns a new object and also makes that object
            // Current.
            var loaded = PlayerProfile.Load();

            Assert.NotSame(p, loaded);
            Assert.Same(loaded, PlayerProfile.Current);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "driftcity_offline_profile_2.json")));
            Assert.Equal(("Ace", 7, 1234567890123L, 777L, "moon", 1), (loaded.Name, loaded.Level, loaded.Exp, loaded.Mito, loaded.City, loaded.CurrentCar));
            Assert.True(loaded.Apprentice);
            Assert.Equal(61.25f, loaded.ApprenticeBest);
            Assert.Equal((40, 2), (loaded.StepQuest.QuestId, loaded.StepQuest.Step));
            Assert.Equal(2, loaded.Cars.Count);
            // Car is the entry at CurrentCar 1, the second car added.
            Assert.Equal((12, 3, 4101), (loaded.Car.VehicleIndex, loaded.Car.Color, loaded.Car.Aero));
            Assert.Equal(new[] { 7, 9 }, loaded.Car.Parts);
            Assert.Equal(new[] { 5, -1, -1, -1 }, loaded.Car.PerfSlots);
            Assert.Equal("nitro", loaded.Car.OptSlots[2]);
            Assert.Equal(("turbo", 3), (loaded.PerfParts[0].Item, loaded.PerfParts[0].Grade));
            Assert.Equal(new[] { 101, 102 }, loaded.CompletedQuests);
            Assert.Equal((103, 4), (loaded.ActiveQuests[0].QuestId, loaded.ActiveQuests[0].Counter));
            Assert.Equal(3, loaded.Count("ticket"));
            Assert.Equal(("exp2", 99L), (loaded.Buffs[0].Id, loaded.Buffs[0].Until));
            Assert.Equal(0.5f, loaded.Events.Coupon[4]);
            Assert.Equal(new[] { "4:1" }, loaded.Events.CouponClaimed);
        }

        [Fact]
        public void ClickOnNuiControlReachesItsHandlerAndCloseIdsCloseTheView()
        {
            // The close control gets no handler here, yet clicking it must still close the view.
            Write("GameUI\\game.nui",
                "<DIALOG C=\"900000\" E=\"test_dlg\">" +
                "<CONTROL B=\"1\" E=\"ID_TEST_OK\"><INFO SZ1=\"80,20\" POS1=\"0,0\" T1=\"OK\"/><NATION A=\"2\" H=\"10,10\"/></CONTROL>" +
                "<CONTROL B=\"2\" E=\"ID_TEST_CLOSE\"><INFO SZ1=\"20,20\" POS1=\"0,0\"/><NATION A=\"2\" H=\"100,10\"/></CONTROL>" +
                "</DIALOG>");
            Mount();
            var ui = UiManager.Ensure();
            NuiView got = null;
            ui.On("ID_TEST_OK", v => got = v);
            // Open is given a control name and opens the dialog that holds that control.
            var view = ui.Open("ID_TEST_OK");
            Engine.Step();

            Click(view, "ID_TEST_OK");
            Engine.Step();

            Assert.Same(view, got);
            Assert.True(ui.IsOpen(view));

            // The close control is clicked through the event system, not through the Click helper.
            EventSystem.StandInClick(view.Control("ID_TEST_CLOSE").gameObject);
            Engine.Step();

            Assert.False(ui.IsOpen(view));
            // view == null uses Unity's overloaded equality, which is true once the object has
            // been destroyed.
            Assert.True(view == null);
        }

        [Fact]
        public void NifGroundMeshAnswersTheGroundProbeAtItsHeight()
        {
            // A 20 m square, 1 m up in a shape placed 2 m up (the data is Z-up), so the road is at y = 3.
            Write("city\\ground.nif", TestFiles.Nif(
                new[] { -10f, -10f, 1f, 10f, -10f, 1f, 10f, 10f, 1f, -10f, 10f, 1f }, new ushort[] { 0, 1, 2, 0, 2, 3 }, (0f, 0f, 2f)));
            Mount();
            new NifSceneBuilder { AddColliders = true, LogErrors = false }.Load("city\\ground.nif");
            Engine.Step();

            // Unity (2, _, -4) lies over data (2, -4), inside the ±10 square, so the probe hits
            // the mesh. (50, _, 50) is off the mesh, and the probe returns that point at height 1.
            var on = PvpGates.GroundNear(new Vector3(2f, 0f, -4f));
            var off = PvpGates.GroundNear(new Vector3(50f, 0f, 50f));

            Assert.Equal(2f, on.x, 3);
            Assert.Equal(3.8f, on.y, 3);
            Assert.Equal(-4f, on.z, 3);
            Assert.Equal(new Vector3(50f, 1f, 50f), off);
        }

        [Fact]
        public void NewRecordPlaqueClosesItselfAfterItsSeconds()
        {
            Write("GameUI\\game.nui", "<DIALOG C=\"1770000\" E=\"newrecord\"></DIALOG>");
            Mount();
            var ui = UiManager.Ensure();

            // The plaque is asked to show for 1 second. After 50 steps it is still open, and by 70
            // it is gone, so the close falls between them.
            var view = ChaseScreens.NewRecord(83.5f, 1f);
            Engine.Step(50);
            Assert.True(ui.IsOpen(view));

            Engine.Step(20);
            // The view is destroyed, not hidden, and no view with the plaque's id remains.
            Assert.True(view == null);
            Assert.Null(ui.Find(ChaseScreens.NewRecordId));
        }

        [Fact]
        public void TeamRaceResultsShowSwapAndCloseOnTheirTimeline()
        {
            Write("GameUI\\game.nui",
                "<DIALOG C=\"1540000\" E=\"ourresult\"></DIALOG><DIALOG C=\"1630000\" E=\"teampoint\"></DIALOG>" +
                "<DIALOG C=\"1550000\" E=\"teamresult\"></DIALOG>");
            Mount();
            var ui = UiManager.Ensure();
            bool done = false;

            // 3 s to the list, the final board at 8 s, closed at 13 s.
            PvpResults.Show(new PvpRaceResult { Team = true, Winner = 0 }, () => done = true);
            Engine.Step(170);
            Assert.Null(ui.Find(1540000));

            Engine.Step(20);
            Assert.NotNull(ui.Find(1540000));
            Assert.NotNull(ui.Find(1630000));
            Assert.Null(ui.Find(1550000));

            Engine.Step(300);
            Assert.Null(ui.Find(1540000));
            Assert.NotNull(ui.Find(1550000));
            Assert.False(done);

            Engine.Step(300);
            Assert.Null(ui.Find(1550000));
            Assert.True(done);
            Assert.False(PvpResults.IsOpen);
        }
    }
}
