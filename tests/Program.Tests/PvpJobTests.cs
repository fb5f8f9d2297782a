using System.Linq;
using DriftCity.Game;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The PvP jobs offline (41-43) on the stand-in install, from T in Moon Palace: the lobby, its rooms and races.</summary>
    public class PvpJobTests : GameTest
    {
        /// <summary>A driver past the rookie stage (the battle zone's gate), with the install's first car.</summary>
        private static PlayerProfile Driver() =>
            new PlayerProfile { Name = "Tester", Level = 10, Mito = 50000, Cars = { new OwnedCar { VehicleIndex = 1 } } };

        /// <summary>Into Moon Palace and its race lobby (T), with the lobby's rooms drawn from a fixed seed.</summary>
        private PlayerProfile Lobby(int seed = 7)
        {
            EnterCity(Driver());
            Random.InitState(seed);
            Commands("key T");
            Assert.True(PvpLobby.IsOpen);
            return PlayerProfile.Current;
        }

        /// <summary>The lobby's row letter of the first waiting room with at least `members` drivers.</summary>
        private static string RowOf(int members)
        {
            int i = PvpLobby.Rooms.ToList().FindIndex(r => r.Waiting && r.Players >= members);
            Assert.True(i >= 0 && i < 10);
            return "ABCDEFGHIJ"[i].ToString();
        }

        // ---- 41: lobby, room, race, results and reward pick ----------------------------------

        [Fact]
        public void TInTheCityOpensTheLobbyAndARoomRacesItsAiToTheResultsAndTheRewardPick()
        {
            var p = Lobby();
            // Every room races one of the city's two race tracks.
            Assert.NotEmpty(PvpLobby.Rooms);
            Assert.All(PvpLobby.Rooms, r => Assert.Contains(r.Track.Name, new[] { "Palace Loop", "Harbour Loop" }));

            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_OK");
            var room = PvpWaitRoom.Room;
            Assert.Equal(3, room.Members.Count(m => m.Ai));
            long mito = p.Mito;
            Commands("click ID_PVP_WAIT16_START");
            ForceFinish(2);

            // Second of four pays the 2X arena's place 2; then a card of the reward pick.
            Assert.True(PvpRewardPick.IsOpen);
            Commands("click ID_PVP_REWARD_SLOT01");
            var card = PvpRewardPick.Shown[0];
            Assert.Equal("Tester", card.Picker);
            Assert.Equal(mito + Pvp.Reward(10, 2, room.Arena).mito + (card.Type == 3 ? card.Amount : 0), p.Mito);
            Commands("wait 1200");
            Assert.Equal(2, PvpResults.Current.Mine.Place);
            Commands("wait 900");
            Assert.Same(room, PvpWaitRoom.Room);
            Assert.True(PvpWaitRoom.IsOpen);
        }

        [Fact]
        public void RoomsRefuseARacingRoomAndAWrongPasswordAndLetTheRightOneIn()
        {
            Lobby();
            // The lobby's last room of a full batch is already racing.
            var racing = PvpLobby.Rooms.ToList().FindIndex(r => !r.Waiting);
            Commands($"click ID_PVP_RMLOBBY_TITLE_{"ABCDEFGHIJ"[racing]}");
            Assert.Equal("That room is full or already racing.", TextOf(20000, "ID_POPUP_TEXT"));
            Commands("key Enter");

            // A locked room left to its computer drivers goes back on the list behind its password.
            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "type ID_PVP_CREATEROOM_PASSWORD moon", "click ID_PVP_CREATEROOM_OK", "click ID_PVP_WAIT16_QUIT");
            var row = "ABCDEFGHIJ"[PvpLobby.Rooms.ToList().FindIndex(r => r.HasPassword)];
            Commands($"click ID_PVP_RMLOBBY_TITLE_{row}", "type ID_PVP_PASSWORD_EDIT sun", "click ID_PVP_PASSWORD_OK");
            Assert.Equal("The password is wrong.", TextOf(1650000, "ID_PVP_PASSWORD_INVALID"));
            Commands("type ID_PVP_PASSWORD_EDIT moon", "click ID_PVP_PASSWORD_OK");
            Assert.True(PvpWaitRoom.Room.HasPassword);
            Assert.Equal(4, PvpWaitRoom.Room.Players);
        }

        [Fact]
        public void ALowTankInTheWaitRoomOffersTheCanistersAndUseFillsItFromTheSmallestUp()
        {
            var p = Lobby();
            MittronFuel.Set(10f);
            p.Give("i_n_00004", 3);
            p.Give("i_n_00005", 10);

            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_OK");
            Assert.True(PvpCharger.IsOpen);
            Assert.Equal("Canister L (10 L): 10", TextOf(PvpCharger.View, "ID_CHARGERPVP_COUNT_L"));
            Commands("click ID_CHARGERPVP_USE");

            // 90 L missing: the three 2 L cans, then nine 10 L cans (84 L still missing after the small ones).
            Assert.Equal((0, 1), (p.Count("i_n_00004"), p.Count("i_n_00005")));
            Assert.Equal(100f, MittronFuel.Litres);
            Assert.False(PvpCharger.IsOpen);
        }

        [Fact]
        public void AWatchedRaceOffersTheGhostBattleWithAPassAndGJoinsItWithoutTheGarage()
        {
            var p = Lobby();
            p.Give(PvpGhost.PassItem);
            Commands($"click ID_PVP_RMLOBBY_OBSERVE_{RowOf(2)}");
            Assert.True(PvpWaitRoom.Room.Spectating);
            // The room's computer host starts it 6 s after the player sat down to watch; the fly-by and countdown follow.
            Commands("wait 1800");
            Assert.True(PvpSpectate.Watching);
            Assert.NotNull(PvpGhost.JoinView);

            Commands("key G");
            Assert.True(PvpGhost.Active);
            Assert.False(GameFlow.Instance.PlayerCar.ExternalControl);
            Assert.Null(UiManager.Instance.Find(1670000));
            Commands("click ID_PVP_GHOSTEXIT");
            Assert.False(PvpGhost.Active);
        }

        [Fact]
        public void AFriendsCardFollowsThemIntoTheirRoomAndAFriendInvitedThereJoinsIt()
        {
            Lobby();
            // A driver seated in a listed room whom the offline roster knows, and one of the roster in no room.
            var room = PvpLobby.Rooms.First(r => r.Waiting && r.Members.Any(m => SocialStore.AiName(m.Name) != null));
            string seated = room.Members.First(m => SocialStore.AiName(m.Name) != null).Name;
            string free = SocialStore.AiDrivers.First(n => PvpLobby.Rooms.All(r => r.Members.All(m => m.Name != n)));
            // Esc out of the lobby to make them friends (F1), back with T: the lobby keeps its rooms.
            Commands("key Escape", "key F1", "click ID_COMM_BASE_MYFRIEND");
            foreach (var name in new[] { seated, free })
                Commands("click ID_MYFRIEND_MANAGER_ADD_FRIEND", $"type ID_MSGBOX_TYPE1_TEXT {name}", "click ID_MSGBOX_TYPE1_OK");
            Commands("click ID_COMM_BASE_CLOSE", "key T");

            Commands("click ID_PVP_RMLOBBY_FINDFRIENDS", $"type ID_PVP_FINDFRIEND_EDITBOX {free}", "click ID_PVP_FINDFRIEND_FIND", "click ID_PVP_USERINFO_ACCEPTING");
            Assert.Equal("This driver is not in a race room.", TextOf(20000, "ID_POPUP_TEXT"));
            // A name typed in small letters finds the friend; the card shows the level of their seat.
            Commands("key Enter", "click ID_PVP_RMLOBBY_FINDFRIENDS", $"type ID_PVP_FINDFRIEND_EDITBOX {seated.ToLowerInvariant()}", "click ID_PVP_FINDFRIEND_FIND");
            Assert.Equal($"Lv {room.Members.First(m => m.Name == seated).Level}", TextOf(1090000, "ID_PVP_USERINFO_LEVEL"));
            Commands("click ID_PVP_USERINFO_ACCEPTING");
            Assert.Same(room, PvpWaitRoom.Room);

            // The friend asked in from the wait room sits down 2 s after the Yes.
            int seats = room.Members.Count;
            Commands("click ID_PVP_WAIT16_INVITE", "click row0", "click ID_FRIENDINVITE_INVITE", "click ID_POPUP_YES", "wait 130");
            Assert.Equal(seats + 1, room.Members.Count);
            Assert.Equal(free, room.Members.Last().Name);
        }

        [Fact]
        public void TheCrewCentersReplaysOfferTheLastRaceAndAfterARestartTheOneSavedOnThisMachine()
        {
            Lobby();
            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_SELECTPRACTICE", "click ID_PVP_CREATEROOM_OK");
            string title = PvpWaitRoom.Room.Title;
            string[] race = { "click ID_PVP_WAIT16_START", "wait 260" };
            string[] gallery = { "click ID_PVP_WAIT16_QUIT", "click ID_PVP_RMLOBBY_CLOSE", "key F1", "click ID_COMM_BASE_MYTEAM", "click ID_POPUP_YES", "click ID_TC_MAIN_VIEWING" };
            string[] back = { "click ID_TC_REPLAY_CLOSE", "key Escape", "key Escape", "key T", "click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_SELECTPRACTICE", "click ID_PVP_CREATEROOM_OK" };
            Commands(race);
            ForceFinish(1);
            Commands("wait 1100");
            Commands(gallery);
            Assert.Equal(title + " Match 1 R1", TextOf(3410000, "ID_TC_REPLAY_MATCHNAME01"));

            // A second race is the one offered next; in the next session (nothing in memory) it comes from the saved file.
            Commands(back);
            Commands(race);
            ForceFinish(3);
            Commands("wait 1100");
            var second = PvpReplay.Last;
            typeof(PvpReplay).GetProperty("Last").SetValue(null, null);
            Commands(gallery);
            Commands("click ID_TC_REPLAY_SEL01", "click ID_POPUP_YES");
            Assert.True(PvpReplay.Playing);
            Assert.Equal(3, PvpReplay.Current.Recording.Cars.Single(c => c.Name == "Tester").Place);
            Assert.Equal(second.Duration, PvpReplay.Current.Recording.Duration);
        }

        // ---- 43: pick'em ---------------------------------------------------------------------------

        [Fact]
        public void PicksStayOpenAfterTheStartUntilTheLeaderIsHalfWayRound()
        {
            var p = Lobby();
            p.Give(PickEm.Ticket);
            Commands($"click ID_PVP_RMLOBBY_OBSERVE_{RowOf(4)}", "wait 700", "click ID_VIEWING_GACHA_USEITEMPROMPT_YES");
            var first = PickEm.Picks.ToList();
            // Racing a few seconds, the leader a fraction of the way round: a pick is still taken back and another made.
            Commands("wait 1200");
            Assert.True(RaceMission.Active.Recorder);
            // Rows follow the running order, so each click reads it in the same frame.
            int Row(System.Func<string, bool> which) => PvpSpectate.Order.FindIndex(d => which(d.Name)) + 1;
            Click(PickEm.View, $"ID_VIEWING_GACHA_SYMBOL_IDSELECTCHECK{Row(n => n == first[0]):00}");
            Click(PickEm.View, $"ID_VIEWING_GACHA_SYMBOL_IDSELECTCHECK{Row(n => !first.Contains(n)):00}");
            Assert.Equal(3, PickEm.Picks.Count);
            Assert.DoesNotContain(first[0], PickEm.Picks);
        }

        [Fact]
        public void ARoomsTrafficSettingPutsItsSeededPathTrafficOnTheTrackInPlaceOfTheCitys()
        {
            Lobby();
            var traffic = CitySession.Current.Traffic;
            int cap = traffic.MaxCars;
            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_OK", "click ID_PVP_WAIT16_TRAFFIC_NORMAL", "click ID_PVP_WAIT16_START");

            // Normal traffic on the Moon Palace course: its count from pvptrafficnum.dat, on the course's two lanes.
            var path = PvpPathTraffic.Active;
            Assert.Equal((6, 2), (path.Slots.Count, path.Paths.Count));
            Assert.Equal(0, traffic.MaxCars);
            ForceFinish(1);
            Commands("wait 180");
            Assert.Null(PvpPathTraffic.Active);
            Assert.Equal(cap, traffic.MaxCars);
        }

        [Fact]
        public void AGateOfARoomsRaceDrawsAnEffectAndAPracticeRoomsGateNone()
        {
            Lobby();
            int given = PvpGateEffects.Given;
            // A practice room's race counts the gate and gives nothing.
            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_SELECTPRACTICE", "click ID_PVP_CREATEROOM_OK",
                "click ID_PVP_WAIT16_START", "wait 300");
            DriveThroughFirstGate(RaceMission.Active);
            Assert.Equal((1, given), (RaceMission.Active.Gates.Count, PvpGateEffects.Given));
            ForceFinish(1);
            Commands("wait 900", "click ID_PVP_WAIT16_QUIT");

            Commands("click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_OK", "click ID_PVP_WAIT16_START", "wait 1350");
            DriveThroughFirstGate(RaceMission.Active);
            Assert.Equal((1, given + 1), (RaceMission.Active.Gates.Count, PvpGateEffects.Given));
        }

        /// <summary>The player's car put 6 m before the track's first gate and then 6 m past it, along the racing line.</summary>
        private static void DriveThroughFirstGate(RaceMission race)
        {
            var gate = race.Track.Gates[0];
            var line = race.Track.Line;
            int i = Enumerable.Range(0, line.Count).OrderBy(k => (line[k] - gate.Centre).sqrMagnitude).First();
            var dir = (line[(i + 1) % line.Count] - line[i]).normalized;
            var at = new Vector3(gate.Centre.x, line[i].y + 0.8f, gate.Centre.z);
            var car = GameFlow.Instance.PlayerCar;
            MoveTo(car, at - dir * 6f);
            Commands("wait 2");
            MoveTo(car, at + dir * 6f);
            Commands("wait 2");
        }

        [Fact]
        public void ARaceEndingWithADriverStillOutGradesThePicksOnItsLastOrder()
        {
            var p = Lobby();
            p.Give(PickEm.Ticket);
            Commands($"click ID_PVP_RMLOBBY_OBSERVE_{RowOf(4)}", "wait 700", "click ID_VIEWING_GACHA_USEITEMPROMPT_YES", "wait 1400");
            // One driver never comes home: the first finisher's ten-count ends the race without him.
            Object.FindObjectsByType<AiDriver>(FindObjectsSortMode.None).First().Hold = true;
            Vector3? goal = null;
            for (int frames = 0; frames < 8000 && PvpSpectate.Watching; frames += 60)
            {
                Commands("wait 60");
                if (Object.FindAnyObjectByType<PvpCameraRig>()?.Current == PvpCameraRig.Mode.GoalIn) goal ??= Camera.main.transform.position;
            }
            Assert.False(PvpSpectate.Watching);
            // A finisher cut the watcher's camera to the track's goal camera (init\camera_gi.dat).
            Assert.Contains(goal, new Vector3?[] { new Vector3(36, 6, -556), new Vector3(166, 6, -716) });
            Assert.InRange(PickEm.LastGrade, 1, 10);
            Assert.Equal(1, p.Count("gacha_observe_v" + PickEm.LastGrade));
        }

        [Fact]
        public void MissionBattleTypedInTheLobbyChatLaysPickupsAndRocksThatTheCarCollectsAndHits()
        {
            Lobby();
            Commands("type ID_PVP_RMLOBBY_CHAT_INPUT /missionbattle 1", "key Enter", "click ID_PVP_RMLOBBY_CREATEROOM", "click ID_PVP_CREATEROOM_OK");
            Assert.Equal(PvpMissionBattle.On, PvpWaitRoom.Room.Mission);
            Commands("click ID_PVP_WAIT16_START", "wait 1350");

            // Every fourth object is a rock; the rest are pickups, 90 m apart from 150 m on.
            var run = PvpMissionBattle.Run;
            var pickup = run.Objects.First(o => o.Kind != PvpMissionBattle.Rock);
            var rock = run.Objects.First(o => o.Kind == PvpMissionBattle.Rock);
            var car = GameFlow.Instance.PlayerCar;
            MoveTo(car, pickup.Pos + Vector3.up);
            Commands("wait 2");
            MoveTo(car, rock.Pos + Vector3.up);
            Commands("wait 2");
            Assert.Equal((1, 1), (PvpMissionBattle.Collected, PvpMissionBattle.Hits));
            Assert.False(pickup.Go.activeSelf);
            Assert.True(rock.Down);
        }
    }
}
