using System;
using System.IO;
using System.Linq;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The flow jobs: driver deletion, the Esc menu with options and help, the city HUD and map, the development start.</summary>
    public class FlowJobTests : GameTest
    {
        public override void Dispose()
        {
            CharacterDeletion.Now = () => DateTime.UtcNow;
            base.Dispose();
            // Options and key bindings live in statics; read them again from the (now gone) save.
            GameOptions.Load();
        }

        [Fact]
        public void DriverIsMarkedForDeletionByItsTypedNameCancelledAndDeletedAtTheDeadline()
        {
            StartAtDriverSelect(nui => nui);

            // The name must match case and all.
            Play("click ID_SELECT_CHARACTER1_DEL_BTN", "type ID_MSGBOX_TYPE1_TEXT tester", "click ID_MSGBOX_TYPE1_DELETE");
            Assert.False(CharacterDeletion.Marked(0));
            string marked = Play("click ID_SELECT_CHARACTER1_DEL_BTN", "type ID_MSGBOX_TYPE1_TEXT Tester",
                "click ID_MSGBOX_TYPE1_DELETE", "screen");
            Assert.True(CharacterDeletion.Marked(0));
            Assert.Contains("ID_SELECT_CHARACTER1_TIME  \"1 Day(s)\"", marked);

            Play("click ID_SELECT_CHARACTER1_DEL_CANCEL", "click ID_POPUP_YES");
            Assert.False(CharacterDeletion.Marked(0));

            Play("click ID_SELECT_CHARACTER1_DEL_BTN", "type ID_MSGBOX_TYPE1_TEXT Tester", "click ID_MSGBOX_TYPE1_DELETE");
            CharacterDeletion.Now = () => DateTime.UtcNow.AddDays(2);
            string asked = Play("wait 70", "screen", "click ID_POPUP_YES");
            Assert.Contains("Are you sure you want to delete this ID : Tester ?", asked);
            Assert.Null(PlayerProfile.Peek(0));
            Assert.False(CharacterDeletion.Marked(0));
        }

        [Fact]
        public void EscMenuOpensOptionsWhereAReboundKeyIsSavedThenHelp()
        {
            StartAtDriverSelect(nui => nui
                + Dialog(4250000, Control(1, "ID_OPTIONBASE_TAB_INPUT", 2) + Control(2, "ID_OPTIONBASE_APPLY", 2))
                + Dialog(4270000, "")
                + Dialog(4290000, Control(1, "ID_OPTION_GAME_COMBO", 2))
                + Dialog(3000000, Control(1, "ID_OPTION_CONTROLLER_KEY_ITEM2", 2) + Control(2, "ID_OPTION_CONTROLLER_TEXT_ITEM2", 1)
                    + Control(3, "ID_OPTION_CONTROLLER_APPLY", 2))
                + Dialog(HelpWindow.Dialog, Control(1, "ID_HELPADV_CHAPTER", 1)));
            Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "key Escape");
            Assert.True(UiManager.Instance.Find(4040000));

            // The input tab's device list opens the key editor; the next key pressed is bound.
            string editor = Play("click ID_QUIT_OPTION", "click ID_OPTIONBASE_TAB_INPUT", "click ID_OPTION_GAME_COMBO",
                "click row 0", "click ID_OPTION_CONTROLLER_KEY_ITEM2", "key Digit9", "screen",
                "click ID_OPTION_CONTROLLER_APPLY", "click ID_OPTIONBASE_APPLY");
            Assert.Contains("ID_OPTION_CONTROLLER_TEXT_ITEM2  \"Digit9\"", editor);
            Assert.Equal(Key.Digit9, KeyBindings.KeyFor(BindAction.Item2));
            Assert.Contains("KeyItem2=Digit9", File.ReadAllText(GameOptions.FilePath));
            Assert.False(OriginalMenus.IsOpen);

            Play("key Escape", "click ID_QUIT_HELP");
            Assert.True(HelpWindow.IsOpen);
            Assert.Equal(0, HelpWindow.Current);
        }

        [Fact]
        public void ClassicOptionsCancelPutsBackWhatChangedSinceTheyOpened()
        {
            Write(@"GameUI\game.nui", Dialog(OriginalMenus.ClassicOptionDialog, Control(1, "ID_OPTION_TABBTN_AUDIO", 2)
                + Control(2, "ID_OPTION_CHK_MUTE_OFF", 2) + Control(3, "ID_OPTION_CHK_MUTE", 2) + Control(4, "ID_OPTION_CANCEL", 2)));
            Mount();
            UiManager.Ensure();
            GameOptions.LoadAndApply();
            GameOptions.MainUIType = 0;

            Menus.Options();
            Play("click ID_OPTION_TABBTN_AUDIO", "click ID_OPTION_CHK_MUTE");
            Assert.False(GameOptions.SoundEnable);
            Play("click ID_OPTION_CANCEL");

            Assert.True(GameOptions.SoundEnable);
            Assert.False(OriginalMenus.IsOpen);
            Assert.Equal(-1, OriginalMenus.ClassicTabShown);
            GameOptions.Load();
            Assert.True(GameOptions.SoundEnable);
            Assert.Equal(0, GameOptions.MainUIType);
        }

        [Fact]
        public void CityHudTakesABarHotkeyAndTheMinimapsWorldMapAutoDrivesToTheClickedSpot()
        {
            // One lane from the stand-in city's middle to the middle of the moonpalace map.
            Write(@"moonpalace\moonpalace.tcs", TestFiles.Tcs(Enumerable.Range(0, 8).Select(i => (-6f * i, -100f * i)).ToArray()));
            // The bar's menu button takes F1 (J 112); the minimap gets its world map button.
            var flow = StartAtDriverSelect(nui => Insert(nui, 190000, Control(100, "ID_MINIMAP_BUTTON_ENTIREMAP", 2))
                .Replace("C=\"ID_MAINBUTTON_ADV_QUIT\" H=\"900,740\"", "C=\"ID_MAINBUTTON_ADV_QUIT\" H=\"900,740\" J=\"112\"")
                + Dialog(480000, "<CONTROL B=\"1\" E=\"ID_VIEWMAP_MP_MAPREGION\"><INFO SZ1=\"400,200\" POS1=\"0,0\"/>"
                    + "<NATION A=\"1\" C=\"ID_VIEWMAP_MP_MAPREGION\" H=\"100,100\"/></CONTROL>"), "moonpalace");
            flow.SkipParkingLot = true;

            string hud = Play("click ID_SELECT_CHARACTER_ENTER", "wait 60", "screen", "key F1");
            Assert.True(flow.InCity);
            Assert.Contains("ID_MAINBUTTON_ADV_LEVNUM  \"Lv 1\"", hud);
            Assert.True(UiManager.Instance.Find(4040000));

            Play("click ID_QUIT_CLOSE", "click ID_MINIMAP_BUTTON_ENTIREMAP", "click ID_VIEWMAP_MP_MAPREGION", "click ID_POPUP_YES");
            var drive = AutoDrive.Active;
            Assert.NotNull(drive);
            Assert.False(UiManager.Instance.Find(480000));
            Vector3 spot = drive.Destination, start = flow.PlayerCar.transform.position;
            Assert.Equal((-43.5f, -699.5f), (spot.x, spot.z));
            Play("wait 120");
            Assert.True(Vector3.Distance(flow.PlayerCar.transform.position, spot) < Vector3.Distance(start, spot) - 5f);
        }

        [Fact]
        public void DevelopmentStartBuildsTheTrackAndADrivableCarFromNifs()
        {
            // A 100 m square of ground.
            Write(@"track\ground.nif", TestFiles.Nif(new[] { -50f, -50f, 0f, 50f, -50f, 0f, 50f, 50f, 0f, -50f, 50f, 0f },
                new ushort[] { 0, 1, 2, 0, 2, 3 }));
            Write(@"vehicle\player\body.nif", CarBody());
            Write(@"vehicle\player\wheel\tire.nif", TestFiles.Nif());
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            var boot = new GameObject("Start").AddComponent<OfflineBootstrap>();
            boot.GameRoot = Root;
            boot.TrackFiles = new[] { @"track\ground.nif" };
            boot.StartMarkerFile = null;
            boot.CarBody = @"vehicle\player\body.nif";
            boot.Tire = @"vehicle\player\wheel\tire.nif";

            Engine.Step();
            var car = boot.Car;
            Assert.NotNull(car);
            Assert.Equal(4, car.Wheels.Count(w => w));
            Assert.Equal(4, car.WheelVisuals.Count(w => w));
            Assert.Same(car.transform, cam.GetComponent<ChaseCamera>().Target);
            Assert.Equal(1f, car.transform.position.y, 3);
            Engine.Step(120);
            // Settled upright on its springs: the hubs' mounts 0.45 m up ride 0.445 m over the ground.
            Assert.InRange(car.transform.position.y, -0.05f, 0.05f);
            Assert.True(Vector3.Dot(car.transform.up, Vector3.up) > 0.99f);
        }

        // ---- support ----------------------------------------------------------

        // The message box of MsgBox.Prompt: info, the text field and its confirm and cancel buttons.
        private static readonly string MsgBoxDialog = Dialog(MsgBox.Dialog,
            Control(1, "ID_MSGBOX_TYPE1_INFO", 1) + Control(2, "ID_MSGBOX_TYPE1_TEXT", 8) + Control(3, "ID_MSGBOX_TYPE1_OK", 2)
            + Control(4, "ID_MSGBOX_TYPE1_DELETE", 2) + Control(5, "ID_MSGBOX_TYPE1_CANCEL", 2));

        /// <summary>
        /// The scene examples/Play builds, on a copy of the stand-in install whose layout `edit`
        /// changes, with a saved driver "Tester" in slot 0, played up to the driver select.
        /// </summary>
        private GameFlow StartAtDriverSelect(Func<string, string> edit, string city = null)
        {
            CopyStandInInstall();
            string nui = Path.Combine(Root, "Data", "GameUI", "game.nui");
            File.WriteAllText(nui, edit(File.ReadAllText(nui)));
            new PlayerProfile { Name = "Tester", Created = "2026.01.02", City = city, Cars = { new OwnedCar { VehicleIndex = 1 } } }.Save();

            Engine.Boot(typeof(GameFlow).Assembly);
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            var flow = new GameObject("Game").AddComponent<GameFlow>();
            flow.GameRoot = Root;
            Engine.SceneLoaded();
            Play("key Enter", "click row1", "click ID_SELECETSERVER_LIST_NEXT");
            Assert.True(UiManager.Instance.Find(4140000));
            return flow;
        }

        private static string Play(params string[] commands)
        {
            var output = new StringWriter();
            ConsoleDevice.Run(new StringReader(string.Join("\n", commands)), output);
            string text = output.ToString();
            Assert.DoesNotContain("no active", text);
            return text;
        }

        private static string Dialog(int id, string controls) => $"<DIALOG C=\"{id}\" E=\"d{id}\">{controls}</DIALOG>\n";

        // Adds controls to a dialog the stand-in layout already has.
        private static string Insert(string nui, int dialog, string controls) =>
            nui.Insert(nui.IndexOf('>', nui.IndexOf($"<DIALOG C=\"{dialog}\"")) + 1, controls);

        // A control of a type (1 static, 2 button, 8 edit), placed down the screen by its number.
        private static string Control(int b, string id, int type) =>
            $"<CONTROL B=\"{b}\" E=\"{id}\"><INFO SZ1=\"200,24\" POS1=\"0,0\" T1=\"\"/>"
            + $"<NATION A=\"{type}\" C=\"{id}\" H=\"{20 + b % 40 * 5},{b * 26 % 700}\"/></CONTROL>";

        /// <summary>
        /// A car body: a "Scene Root" holding a "Body" mesh over a 1.8 x 4.2 m box, 0.2-1.4 m up, and
        /// a "wheels" node whose children "1"-"4" sit at the hubs, 0.3 m up (data axes, z up).
        /// </summary>
        private static byte[] CarBody() =>
            TestFiles.Nif(new[] { "NiNode", "NiTriShape", "NiTriShapeData" }, new ushort[] { 0, 1, 0, 0, 0, 0, 0, 2 }, w =>
            {
                Node(w, "Scene Root", default, 1, 2);
                TestFiles.AvObject(w, "Body", default);
                w.Write(7); w.Write(-1); w.Write((byte)0);
                Node(w, "wheels", default, 3, 4, 5, 6);
                Node(w, "1", (-0.8f, 1.3f, 0.3f));
                Node(w, "2", (0.8f, 1.3f, 0.3f));
                Node(w, "3", (-0.8f, -1.3f, 0.3f));
                Node(w, "4", (0.8f, -1.3f, 0.3f));
                // The mesh data: eight corners, two triangles, no normals, colours or UVs.
                w.Write(0); w.Write((ushort)8); w.Write((byte)0); w.Write((byte)0);
                w.Write((byte)1);
                foreach (var z in new[] { 0.2f, 1.4f })
                    foreach (var (x, y) in new[] { (-0.9f, -2.1f), (0.9f, -2.1f), (0.9f, 2.1f), (-0.9f, 2.1f) })
                    { w.Write(x); w.Write(y); w.Write(z); }
                w.Write((ushort)0); w.Write((byte)0);
                w.Write(0f); w.Write(0f); w.Write(0.8f); w.Write(2.5f);
                w.Write((byte)0);
                w.Write((ushort)0); w.Write(-1);
                w.Write((ushort)2); w.Write(6u); w.Write((byte)1);
                foreach (var i in new ushort[] { 0, 1, 2, 4, 5, 6 }) w.Write(i);
                w.Write((ushort)0);
            });

        private static void Node(BinaryWriter w, string name, (float, float, float) at, params int[] children)
        {
            TestFiles.AvObject(w, name, at);
            w.Write((uint)children.Length);
            foreach (var c in children) w.Write(c);
            w.Write(0u);
        }
    }
}
