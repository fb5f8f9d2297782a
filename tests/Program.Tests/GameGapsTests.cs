/*
 * Checks four game systems against files each test writes before calling Mount: transform
 * controllers in a NIF model animating nodes as the engine steps, a chase camera that follows a
 * car and is pulled in by a wall, catalogue parts adding to car stats, and quest counters reacting
 * to chase events. The helpers at the end build the NIF bytes and the car tables, and engine steps
 * drive all timing.
 */
using System.IO;
using System.Linq;
using DriftCity;
using DriftCity.Game;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class GameGapsTests : GameTest
    {
        /// <summary>
        /// Hold has flags 12, Loop 8, Swing 10 and Idle 4, and all four play the same one-second
        /// key pair. After 30 steps Hold is expected half way along. After 75 steps in all, time
        /// counts as 1.25 s: Hold stays on the last key, Loop has wrapped to 0.25 s, giving (1,
        /// 1.5, 0.5), and Swing is on its way back at 0.75 s, giving (3, 4.5, 1.5).
        /// </summary>
        [Fact]
        public void NifTransformControllerMovesItsNodeByTheCycleOfItsFlags()
        {
            Write(@"effects\mover.nif", MoverNif());
            Mount();

            var model = new NifSceneBuilder().Load(@"effects\mover.nif");
            var hold = model.transform.Find("Scene Root/Hold");
            var loop = model.transform.Find("Scene Root/Loop");
            var swing = model.transform.Find("Scene Root/Swing");
            var idle = model.transform.Find("Scene Root/Idle");

            Engine.Step(30);
            // The keys run from (0,0,0) at 0 s to data (4,2,6), Unity (4,6,2), at 1 s.
            Near(new Vector3(2f, 3f, 1f), hold.localPosition);

            Engine.Step(45);
            Near(new Vector3(4f, 6f, 2f), hold.localPosition);
            Near(new Vector3(1f, 1.5f, 0.5f), loop.localPosition);
            Near(new Vector3(3f, 4.5f, 1.5f), swing.localPosition);
            // A controller without the active flag is left to game scripts.
            Near(new Vector3(9f, 0f, 0f), idle.localPosition);
        }

        /// <summary>
        /// The camera starts 7 units behind and 3 above the car. While the car moves 0.2 along z
        /// each step, the camera must keep exactly that offset and look roughly along the car's
        /// heading, with a dot product above 0.8.
        /// </summary>
        [Fact]
        public void ChaseCameraTrailsTheCarAndPullsInFrontOfAWall()
        {
            var cam = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.GetComponent<Camera>();
            var chase = cam.gameObject.AddComponent<ChaseCamera>();
            var car = new GameObject("Car");
            car.AddComponent<BoxCollider>();
            chase.Target = car.transform;
            cam.transform.position = car.transform.position - car.transform.forward * 7f + Vector3.up * 3f;

            for (int i = 1; i <= 30; i++)
            {
                car.transform.position = new Vector3(0f, 0f, i * 0.2f);
                Engine.Step();
                Near(car.transform.position + new Vector3(0f, 3f, -7f), cam.transform.position);
            }
            Assert.True(Vector3.Dot(cam.transform.forward, car.transform.forward) > 0.8f);

            // Turned to face +x, the camera swings round after the car rather than jumping.
            car.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Engine.Step();
            // After one step the camera's x is still more than 0.5 short of the final offset of
            // −7, which shows it swings rather than snapping. 180 steps later it rests 7 units
            // back along −x.
            Assert.True(cam.transform.position.x > car.transform.position.x - 6.5f);
            Engine.Step(180);
            Near(car.transform.position + new Vector3(-7f, 3f, 0f), cam.transform.position);

            // The wall stands 4 units behind the car and is half a unit thick, so its near face is
            // at about 3.75. After one step the camera must sit between 0.5 and 3.9 units behind
            // the car, in front of that face.
            var wall = new GameObject("Wall");
            wall.transform.position = car.transform.position + new Vector3(-4f, 0f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 20f, 20f);
            Engine.Step();
            float back = car.transform.position.x - cam.transform.position.x;
            Assert.InRange(back, 0.5f, 3.9f);
        }

        /// <summary>
        /// Row 501 is limited to car 101 and adds 6 speed, and row 500 is the stock wing that any
        /// car gets. Car 1 (id 101, speed 50) can take the GT wing, but car 2 (id 102, speed 40)
        /// cannot.
        /// </summary>
        [Fact]
        public void FittedSpoilerFromTheCatalogueAddsItsSpeedToTheCarStats()
        {
            WriteCars();
            Write(@"init\vshopitem.xlt", TestFiles.Xlt(
                "UniqueId\tItemName\tMarketName\tCategory\tSupport\tMito Price\tCar\tSpeed\tStock",
                "500\ti_wing_stock\tStock Wing\tSPOILER\t0\t0\t\t0\t1",
                "501\ti_wing_gt\tGT Wing\tSPOILER\t1\t3000\t101\t6\t",
                "502\ti_hood_x\tHood X\tHOOD\t1\t2000\t\t0\t"));
            Mount();
            GameTables.Load();
            var mine = GameTables.Car(1);
            var other = GameTables.Car(2);
            var owned = new OwnedCar { VehicleIndex = 1 };
            PlayerProfile.Current = new PlayerProfile { Cars = { owned } };

            var wing = PartsCatalog.Get(501);
            Assert.Equal(new[] { 500, 501 }, PartsCatalog.For(mine, PartSlot.Wing).Select(p => p.Id));
            Assert.True(PartsCatalog.Fits(wing, mine));
            Assert.False(PartsCatalog.Fits(wing, other));
            Assert.Equal(new[] { 500 }, PartsCatalog.For(other, PartSlot.Wing).Select(p => p.Id));
            Assert.Equal(50, ShopData.Stats(mine, owned).speed);

            // Fitting a part the car does not own is refused and leaves Wing at -1. The result is
            // read right after FitPart, so the callback has already run when it returns.
            Progress.Result? refused = null;
            Progress.FitPart(0, PartSlot.Wing, 501, r => refused = r);
            Assert.False(refused.Value.Ok);
            Assert.Equal(-1, owned.Wing);

            owned.Parts.Add(501);
            Progress.Result? fitted = null;
            Progress.FitPart(0, PartSlot.Wing, 501, r => fitted = r);
            Assert.True(fitted.Value.Ok);
            Assert.Same(wing, PartsCatalog.Effective(mine, owned, PartSlot.Wing));
            // With the wing owned and fitted, speed is 50 + 6 = 56.
            Assert.Equal(56, ShopData.Stats(mine, owned).speed);

            // On a car it doesn't fit, the fitted id falls back to the stock wing.
            var moved = new OwnedCar { VehicleIndex = 2, Parts = { 501 }, Wing = 501 };
            Assert.Equal(40, ShopData.Stats(other, moved).speed);
        }

        /// <summary>
        /// A lost chase must not count, so after one lost and one won chase only the first quest
        /// shows 1. The profile file is expected to exist after the notifications.
        /// </summary>
        [Fact]
        public void WonChaseAdvancesTheQuestThatCountsChases()
        {
            // Goals follow the row order: the first quest counts caught HUVs, the second race wins.
            Write(@"init\motherquest.xlt", TestFiles.Xlt(
                "Index\tMotherQuest_ID\tLevel\tMother Quest Title\tFollows",
                "1\tmq_01\t1\tFirst Catch\t",
                "2\tmq_02\t1\tFirst Win\tmq_01"));
            Mount();
            var p = new PlayerProfile();
            p.ActiveQuests.Add(new QuestProgress { QuestId = 1 });
            p.ActiveQuests.Add(new QuestProgress { QuestId = 2 });
            PlayerProfile.Current = p;

            QuestTracker.Notify(QuestEvent.ChaseLost);
            QuestTracker.Notify(QuestEvent.ChaseWon);

            Assert.Equal(1, p.ActiveQuests[0].Counter);
            Assert.Equal(0, p.ActiveQuests[1].Counter);
            Assert.True(File.Exists(PlayerProfile.SavePath));
        }

        // ---- support ----------------------------------------------------------

        static void Near(Vector3 want, Vector3 got) =>
            Assert.True((want - got).magnitude < 1e-3f, $"expected {want}, got {got}");

        // Two player cars, 101 (speed 50) and 102 (speed 40), each with its body file, and no grades.
        void WriteCars()
        {
            // This table's header row is its fourth line.
            Write(@"init\vehiclelist.xlt", TestFiles.Xlt("more",
                "Index\tUnique Id\tDesc\tSupport\tFile Name\tSpeed\tAccel\tReq Level",
                "1\t101\tPlayerCar\t1\tpc_0001.nif\t50\t30\t1",
                "2\t102\tPlayerCar\t1\tpc_0002.nif\t40\t30\t1"));
            // Each car's body file takes the table's file name with _01 appended and holds a
            // single byte.
            Write(@"vehicle\player\pc_0001_01.nif", new byte[1]);
            Write(@"vehicle\player\pc_0002_01.nif", new byte[1]);
            Write(@"init\vehicleupgrade.xlt", TestFiles.Xlt("ID\tCar Name\tSpeed"));
        }

        // A root with four nodes whose transform controllers share one interpolator and its two
        // translation keys; flags: active (8) with cycle hold (4), loop (0), back and forth (2);
        // "Idle" holds, inactive, and sits at x 9.
        static byte[] MoverNif() =>
            TestFiles.Nif(new[] { "NiNode", "NiTransformController", "NiTransformInterpolator", "NiTransformData" },
                new ushort[] { 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 3 }, w =>
                {
                    // Block order fixes every reference, as the type index list says: nodes 0 to
                    // 4, controllers 5 to 8, the shared interpolator 9 and its data 10. The root
                    // lists nodes 1 to 4 as its children.
                    Node(w, "Scene Root", -1, 0f, 1, 2, 3, 4);
                    Node(w, "Hold", 5, 0f);
                    Node(w, "Loop", 6, 0f);
                    Node(w, "Swing", 7, 0f);
                    Node(w, "Idle", 8, 9f);
                    // 12 is active 8 plus hold 4, 8 is active with loop, 10 is active 8 plus back
                    // and forth 2, and 4 is hold without active.
                    ushort[] flags = { 12, 8, 10, 4 };
                    for (int i = 0; i < 4; i++)
                    {
                        // For each controller: no next controller, its flags, frequency 1, phase
                        // 0, a 0 to 1 s range, target node i + 1 and interpolator 9.
                        w.Write(-1); w.Write(flags[i]);
                        w.Write(1f); w.Write(0f); w.Write(0f); w.Write(1f);
                        w.Write(i + 1); w.Write(9);
                    }
                    // The interpolator's own pose is zero translation, identity rotation with w
                    // first, and scale 1; it is followed by its data block 10.
                    foreach (var v in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }) w.Write(v);
                    w.Write(10);
                    // No rotation keys, two linear translation keys, no scale keys.
                    w.Write(0u);
                    w.Write(2u); w.Write(1u);
                    // Each key is a time, then x, y, z in file axes: (0 s, 0, 0, 0) and (1 s, 4,
                    // 2, 6).
                    foreach (var v in new[] { 0f, 0f, 0f, 0f, 1f, 4f, 2f, 6f }) w.Write(v);
                    w.Write(0u);
                });

        /// <summary>
        /// Writes a node with its name, position (x, 0, 0), scale 1 and controller reference, then
        /// its child count and child block indices, then a zero count.
        /// </summary>
        static void Node(BinaryWriter w, string name, int controller, float x, params int[] children)
        {
            TestFiles.AvObject(w, name, (x, 0f, 0f), 1f, controller);
            w.Write((uint)children.Length);
            foreach (var c in children) w.Write(c);
            w.Write(0u);
        }
    }
}
