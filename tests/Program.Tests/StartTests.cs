using System.IO;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void ConsoleTakesANewDriverFromLoginToADrivenCarInTheCity()
        {
            CopyStandInInstall();
            // The scene that examples/Play builds.
            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            new GameObject("Game").AddComponent<GameFlow>().GameRoot = Root;
            Engine.SceneLoaded();

            string screens = Play(
                "screen", "key Enter", "screen", "click row1", "click ID_SELECETSERVER_LIST_NEXT", "screen",
                "click ID_CREATE_CHARACTER_ENTER", "wait 30", "screen", "key Escape",
                "click ID_CHARCREATESELECT_BG_NEXT", "screen", "key Enter",
                "type ID_CREATECHARACTER_NEW_NAMEINPUT Tester", "click ID_CHARCREATESELECT_BG_NEXT",
                "click ID_CREATECAR_NEW_SELCARNEXT", "click ID_CREATECAR_NEW_COLORCHECK2", "screen",
                "click ID_CREATECAR_NEW_NEXT", "wait 60", "key C", "screen", "click Button Travel#1", "wait 60");

            Assert.Contains("[Dialog 10000 LOGIN]", screens);
            Assert.Contains("row1  click  \"Offline (this PC)\"", screens);
            Assert.Contains("[Dialog 4140000 SELECT_CHARACTER]", screens);
            // The intro holds the screen until it is skipped.
            Assert.Contains("> wait 30\n> screen\n(no open UI)", screens.Replace("\r", ""));
            Assert.Contains("ID_POPUP_TEXT  \"Driver names are 2-16 letters, digits, _ or -.\"", screens);
            Assert.Contains("ID_CREATECAR_NEW_NAMEPOS  \"Box Two\"", screens);
            Assert.Contains("Button Travel#1  click", screens);
            var flow = GameFlow.Instance;
            Assert.True(flow.InCity);
            Assert.Equal("moonpalace", flow.City);
            Assert.Equal("Tester", PlayerProfile.Current.Name);
            Assert.Equal((2, 1), (PlayerProfile.Current.Cars[0].VehicleIndex, PlayerProfile.Current.Cars[0].Color));

            Vector3 start = flow.PlayerCar.transform.position;
            Play("hold UpArrow", "wait 120", "release UpArrow");
            Assert.True(Vector3.Distance(start, flow.PlayerCar.transform.position) > 5f);

            Play("key Escape");
            Assert.True(UiManager.Instance.Find(4040000));
        }

        static string Play(params string[] commands)
        {
            var output = new StringWriter();
            ConsoleDevice.Run(new StringReader(string.Join("\n", commands)), output);
            return output.ToString();
        }
    }
}
