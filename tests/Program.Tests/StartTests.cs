/*
 * Tests the start sequence: where Boot finds the install, what it shows when none is found, and
 * the server list at login. Each test points UNITY_DATA_PATH at a program folder under Root.
 */
using System;
using System.IO;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The start jobs: finding and mounting the install, and the login to the driver select.</summary>
    public class StartTests : GameTest
    {
        [Fact]
        public void StartMountsTheInstallThatGameRootTxtNamesWhenTheConfiguredFolderHasNone()
        {
            CopyStandInInstall();
            // gameroot.txt beside the program names the install; the configured folder holds no Data.
            string program = Path.Combine(Root, "program");
            Directory.CreateDirectory(program);
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(program, "Data"));
            // The configured root "nothing" has no install, so the start falls back to
            // gameroot.txt beside the program. Its single line, with a trailing newline, names
            // Root.
            File.WriteAllText(Path.Combine(program, "gameroot.txt"), Root + "\n");
            var flow = Boot(Path.Combine(Root, "nothing"));

            Assert.Contains("[Dialog 10000 LOGIN]", Play("screen"));
            // GameRoot is stored in full-path form.
            Assert.Equal(Path.GetFullPath(Root), flow.GameRoot);
            Assert.Contains("Box One", GameTables.StarterCars.ConvertAll(c => c.UiName));
        }

        [Fact]
        public void WithNoInstallFoundTheStartShowsOnlyTheMissingInstallMessage()
        {
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(Root, "program", "Data"));
            Boot(Path.Combine(Root, "nothing"));

            string screen = Play("screen");
            Assert.StartsWith("> screen\n[Missing Install]\n  label  \"Drift City game data not found.", screen);
            Assert.Contains("-gameRoot", screen);
            Assert.EndsWith("  Quit  click\n", screen);
            // With no install, the login dialog is never created.
            Assert.Null(UiManager.Instance.Find(10000));
            // Its Quit button ends the run.
            Play("click Quit");
            Assert.True(UnityEngine.StandIn.Engine.HasQuit);
        }

        [Fact]
        public void LoginListsTheServersWithTheOfflineRowLastAndAnOnlineRowWantsAnAccount()
        {
            StartGame();

            // row0 is an online server and is refused for lack of an account. After OK, row1, the
            // offline server, goes on to the next dialog.
            string servers = Play("key Enter", "screen", "click row0", "click ID_SELECETSERVER_LIST_NEXT", "screen",
                "click ID_POPUP_OK", "click row1", "click ID_SELECETSERVER_LIST_NEXT");
            Assert.Contains("row0  click  \"Lobby\"", servers);
            Assert.Contains("row1  click  \"Offline (this PC)\"  \"Single player\"", servers);
            Assert.Contains("Online play needs an account", servers);
            Assert.True(UiManager.Instance.Find(4140000));
            // The chosen offline row is remembered in PlayerPrefs as 1.
            Assert.Equal(1, PlayerPrefs.GetInt("dc_server", 0));
        }
    }
}
