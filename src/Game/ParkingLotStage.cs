using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The garage everyone drifts from: the Parking Lot.
    ///  - no race, no timer, the drifting carries on;
    ///  - one zone for each shop / building (read from the zones in the
    ///    model) - drive into it and the UI for that place opens;
    ///  - EXIT is the only way back out to the city;
    ///  - the F1/B1 zones put the car on that level.
    /// </summary>
    public sealed class ParkingLotStage : MonoBehaviour
    {
        public const string Music = "bgm/DriftCity_parkinglot.mp3";

        /// <summary>The playable square, +/-440 is the lot edge on the ground.</summary>
        public const float MapHalfSize = 440f;

        const int GateRows = 3;
        const int GateCapacity = 700;

        /// <summary>The lot that is running, if any.</summary>
        public static ParkingLotStage Current { get; private set; }
        /// <summary>
        /// True only while a lot is running and its gate dialog's main view is open.
        /// CloseGateSelect clears gateMain, so this turns false as soon as the dialog closes.
        /// </summary>
        public static bool GateOpen => Current && Current.gateMain;

        public DriftCar Car;
        public bool Active { get; private set; }
        public Area CurrentArea { get; private set; }
        public int Floor { get; private set; }

        /// <summary>Playable bounds in model coordinates.</summary>
        public Bounds Bounds { get; private set; }

        // Model, floor and wall collision, minimap image and map dialog of each level.
        static readonly (string model, string hit, string wallHit, string map, int dialog)[] FloorFiles =
        {
            ("parkinglot\\parkinglot",     "parkinglot\\floor_p.hit",    "parkinglot\\wall_p.hit",    "_parking.dds",    570000),
            ("parkinglot\\b1_parkinglot",  "parkinglot\\b1_floor_p.hit", "parkinglot\\b1_wall_p.hit", "_parkingB1.dds", 580000),
        };
        /// <summary>
        /// floors holds only the levels whose model exists, so its Index, not its list position,
        /// picks the FloorFiles entry. With no level built this falls back to F1's entry.
        /// </summary>
        public string MapImage => floors.Count > 0 ? FloorFiles[floors[Floor].Index].map : FloorFiles[0].map;
        public int MapDialog => floors.Count > 0 ? FloorFiles[floors[Floor].Index].dialog : FloorFiles[0].dialog;

        // Fallback drop points for a car arriving from the city, picked at random.
        static readonly Vector2[] Arrivals =
        {
            new Vector2(250, 0), new Vector2(120, 210), new Vector2(-120, 210),
            new Vector2(-250, 0), new Vector2(-120, -210), new Vector2(120, -210),
        };

        /// <summary>Where a car arriving from the city drops in.</summary>
        public (Vector3 pos, Quaternion rot) ArrivalPose()
        {
            var chain = Apprentice.ArrivalSpot(PlayerProfile.Current, ApprenticeCourse.ReturnStep);
            if (chain.HasValue)
            {
                var spot = chain.Value;
                // The spot's pos is on the ground plane as (x, z), and y is its height.
                var pos = new Vector3(spot.pos.x, spot.y, spot.pos.y);
                // The angle is in radians, measured from +X toward +Z.
                var rot = Quaternion.LookRotation(new Vector3(
                    Mathf.Cos(spot.angle), 0f, Mathf.Sin(spot.angle)));
                // Transform changes made this frame reach the physics scene only after this sync,
                // so the ray below sees the current level.
                Physics.SyncTransforms();
                // Snaps to whatever lies between 10 above and 30 below the spot. On a miss the
                // spot is used as given.
                if (Physics.Raycast(pos + Vector3.up * 10f, Vector3.down, out var hit, 40f))
                    pos = hit.point;
                // The car spawns 1 unit above the hit point.
                return (pos + Vector3.up, rot);
            }
            // Used only when the apprentice course gives no spot.
            var spot2 = Arrivals[UnityEngine.Random.Range(0, Arrivals.Length)];
            var p = new Vector3(spot2.x, 0, spot2.y);
            // Facing the centre of the lot.
            var r = Quaternion.LookRotation(new Vector3(-spot2.x, 0, -spot2.y).normalized);
            Physics.SyncTransforms();
            if (Physics.Raycast(p + Vector3.up * 10f, Vector3.down, out var h2, 40f))
                p = h2.point;
            return (p + Vector3.up, r);
        }

        readonly List<FloorData> floors = new();

        public IEnumerator Build(Transform world, Action<float> progress)
        {
            var fs = DriftCityData.Files;
            var root = new GameObject("Parking Lot").transform;
            root.SetParent(world, false);
            for (int i = 0; i < FloorFiles.Length; i++)
            {
                var layer = FloorFiles[i];
                // A level whose model is missing is skipped entirely, so floors can hold fewer
                // entries than FloorFiles.
                if (!fs.Exists(layer.model + ".nif")) continue;
                var f = new FloorData { Index = i, Root = new GameObject(i == 0 ? "F1" : "B1") };
                f.Root.transform.SetParent(root, false);

                // Per level this reports 0.10 then 0.35 for F1, and 0.50 then 0.75 for B1. It
                // reports 1 once all levels are built.
                progress?.Invoke(0.10f + 0.40f * i);
                yield return null;
                var scene = new NifSceneBuilder { LogErrors = false };
                var model = scene.Load(layer.model + ".nif", f.Root.transform);

                // High pieces and the huge ground meshes cast no shadow.
                foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                    if (r.bounds.min.y > 6 || r.bounds.size.x > 300f)
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                yield return null;

                if (fs.Exists(layer.model + "_fx.nif"))
                {
                    var fx = new NifSceneBuilder { LogErrors = false }.Load(layer.model + "_fx.nif", f.Root.transform);
                    // Building zones take their name from their own mesh.
                    f.Buildings = ZoneSet.From(fx, false);
                    NifParticleEffect.Spawn(layer.model + "_fx.nif", Vector3.zero, Quaternion.identity, f.Root.transform);
                }
                if (fs.Exists(layer.model + "_a.nif"))
                {
                    // Kept inactive so the zone meshes never render. ZoneSet copies their
                    // triangles in world space, so the holder can be destroyed right after.
                    var holder = new GameObject("Areas"); holder.SetActive(false);
                    var ar = new NifSceneBuilder { LogErrors = false }
                        .Load(layer.model + "_a.nif", holder.transform);
                    // The zone is the parent of its footprint mesh.
                    f.Areas = ZoneSet.From(ar, true);
                    UnityEngine.Object.Destroy(holder);
                }

                progress?.Invoke(0.35f + 0.40f * i);
                yield return null;
                f.Colliders = new GameObject("Collision");
                f.Colliders.transform.SetParent(f.Root.transform, false);
                // Only the floor soup gets its winding checked. Walls keep the reversed order.
                HitCollider(layer.hit, f.Colliders.transform, faceUp: true);
                HitCollider(layer.wallHit, f.Colliders.transform, faceUp: false);
                floors.Add(f);
            }
            if (fs.Exists("parkinglot\\parkinglot_icon.nif"))
                new NifSceneBuilder { LogErrors = false }.Load("parkinglot\\parkinglot_icon.nif", root);

            // 880 = 2 * MapHalfSize across X and Z.
            Bounds = new Bounds(Vector3.zero, new Vector3(880, 100, 880));
            // Leaves only the first level built active.
            SetFloor(0);
            progress?.Invoke(1f);
        }

        // A mesh collider from a .hit triangle soup. Floor triangles are
        // wound so their normal points up in Unity space.
        static void HitCollider(string path, Transform parent, bool faceUp)
        {
            var fs = DriftCityData.Files;
            if (!fs.Exists(path)) return;
            var hit = DriftCity.Core.HitMesh.Parse(fs.Read(path));
            if (hit.TriangleCount == 0) return;

            var verts = new Vector3[hit.Vertices.Length];
            for (int i = 0; i < verts.Length; i++) verts[i] = DriftCityData.ToUnity(hit.Vertices[i]);

            var idx = new int[hit.Indices.Length];
            // Each triangle is read as (0, 2, 1), which reverses the stored winding.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int a = hit.Indices[t], b = hit.Indices[t + 2], c = hit.Indices[t + 1];
                // A floor triangle whose cross product points down is flipped back, so every floor
                // face ends up with an upward normal.
                if (faceUp && Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).y < 0)
                    (b, c) = (c, b);
                idx[t] = a; idx[t + 1] = b; idx[t + 2] = c;
            }

            var go = new GameObject(Path.GetFileName(path)); go.transform.SetParent(parent, false);
            var mesh = OwnedAssets.Track(go, new Mesh { name = go.name });
            // More than 65535 vertices need 32-bit indices, and this must be set before the
            // triangles are assigned.
            if (verts.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.triangles = idx;
            mesh.RecalculateBounds();
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        // The lot is a stack of levels that all overlap in X/Y, so only one
        // may be alive or they would all be colliders and render batches.
        void SetFloor(int index)
        {
            // No level was built, so Floor stays 0.
            if (floors.Count == 0) return;
            // An out-of-range index lands on the nearest level.
            index = Mathf.Clamp(index, 0, floors.Count - 1);
            Floor = index;
            for (int i = 0; i < floors.Count; i++)
                floors[i].Root.SetActive(i == index);
        }

        /// <summary>Whether the one-time boost in the lot has been given.</summary>
        public static bool BoostGiven { get; private set; }

        /// <summary>
        /// AreaAt maps zone names to these values. None means outside every zone.
        /// </summary>
        public enum Area
        {
            None,
            Exit,
            Parts,
            Garage,
            Auction,
            TeamCenter,
            Battle,
            AutoShop,
            // The level switch zones.
            F1,
            B1,
        }

        public void Begin(GameFlow owner, DriftCar car)
        {
            Current = this;
            flow = owner;
            Car = car;
            Active = true;
            // The arrival pose is the first bounce target, used until a free frame has been
            // recorded.
            freePos = car.transform.position;
            freeRot = car.transform.rotation;
            car.SetSpawn(freePos, freeRot);
            // BoostGiven is static, so the full bar is handed out once per run of the game, not
            // once per visit.
            if (!BoostGiven)
            {
                BoostGiven = true;
                // The boost given in the Lot is a full bar.
                car.BoostGauge = 1f;
                VoiceLines.ParkingLotBoost();
            }
        }

        // Close any open gate dialog and release the static.
        void OnDestroy()
        {
            // This runs even when no dialog is open, because it only closes views that exist.
            CloseGateSelect();
            // Another lot may already be Current, so the static is cleared only if it still points
            // here.
            if (Current == this) Current = null;
        }

        void Update()
        {
            // Once leaving is set the lot stops reacting, so the car is not bounced while the gate
            // transition runs.
            if (!Active || !Car || leaving) return;
            if (holding)
            {
                // Once the menu or gate dialog is gone, hand the car back outside the zone.
                if (!GateOpen && (!flow || !flow.MenuOpen)) { holding = false; Car.ExternalControl = false; Bounce(); }
                // The frame is stamped before closing. holding stays set until the next Update,
                // which then bounces the car.
                if (GateOpen && Pressed(Key.Escape)) { GateClosedFrame = Time.frameCount; CloseGateSelect(); }
                return;
            }

            Area now = AreaAt(Car.transform.position);
            // Remember the last grounded spot outside every zone, so a refusal
            // or a closed menu can bounce back to it.
            if (now == Area.None && !Car.Airborne)
            {
                freePos = Car.transform.position;
                freeRot = Car.transform.rotation;
            }

            if (now != CurrentArea)
            {
                // The sound plays only when the car leaves a zone, including a change from one
                // zone to another.
                if (CurrentArea != Area.None) AudioLibrary.PlaySfx("sfx/SID_ENTER_SUCCESS");
                CurrentArea = now;
                // Enter runs once per change, not on every frame spent inside a zone.
                Enter(now);
            }

            // This line is not reached while holding, so hotkeys are off inside a building or the
            // gate dialog.
            Hotkeys();
        }

        /// <summary>The zone under x/z on the current level.</summary>
        public Area AreaAt(Vector3 p)
        {
            if (floors.Count == 0) return Area.None;
            var f = floors[Floor];
            Area area = Area.None;
            // A name outside the list below leaves the area as None.
            string building = f.Buildings?.Top(p.x, p.z);
            switch (building)
            {
                case "teamcenter": area = Area.TeamCenter; break;
                case "garage": area = Area.Garage; break;
                case "battle": area = Area.Battle; break;
                case "autoshop": area = Area.AutoShop; break;
                case "auction": area = Area.Auction; break;
                case "parts": area = Area.Parts; break;
            }
            // Exit and level zones outrank the buildings.
            switch (f.Areas?.Top(p.x, p.z))
            {
                case "area_exit": area = Area.Exit; break;
                case "area_f1": area = Area.F1; break;
                case "area_b1": area = Area.B1; break;
            }
            return area;
        }

        /// <summary>A point inside the zone on the current level, or null.</summary>
        public Vector3? PointIn(Area area)
        {
            if (floors.Count == 0) return null;
            var f = floors[Floor];
            var zones = area is Area.Exit or Area.F1 or Area.B1 ? f.Areas : f.Buildings;
            if (zones == null) return null;
            // A centroid can sit under a higher zone or an Exit/level zone, so each one is checked
            // through AreaAt. The first that resolves to the requested area wins.
            foreach (var c in zones.Centres()) if (AreaAt(c) == area) return c;
            return null;
        }

        void Enter(Area area)
        {
            // This is checked before the switch, so a refusal can apply to any area, None
            // included.
            if (Apprentice.Refuses(PlayerProfile.Current, area))
            {
                Stop();
                Refuse(Apprentice.RefusalText);
                return;
            }
            switch (area)
            {
                case Area.None: break;
                case Area.Exit:
                    Stop();
                    // OpenGateSelect holds the car itself.
                    OpenGateSelect();
                    break;
                case Area.Garage:
                    Stop(); Hold();
                    Menus.Garage();
                    break;
                case Area.AutoShop:
                    Stop(); Hold(); Menus.CarShop(false);
                    break;
                case Area.Parts:
                    Stop(); Hold(); WorkshopMenus.PartsShop();
                    break;
                case Area.F1:
                    // There is no Hold here, so the car keeps driving on the new level.
                    SetFloor(0);
                    Stop();
                    break;
                case Area.B1:
                    // Fewer than two levels means B1's model was not found.
                    if (floors.Count < 2) { Refuse("Restricted Area"); break; }
                    // A missing profile counts as level 1. Level 30 is refused and 31 gets in.
                    if ((PlayerProfile.Current?.Level ?? 1) <= 30)
                    {
                        Refuse("Entry is limited to Level 31 or higher users."); break;
                    }
                    SetFloor(1);
                    break;
                case Area.Auction:
                    Stop(); Hold();
                    AuctionHouse.Open();
                    break;
                case Area.Battle:
                    if (ApprenticeCourse.BattleZone(true)) Stop();
                    else Refuse("Restricted Area");
                    break;
                case Area.TeamCenter:
                    Stop(); Hold(); DriftCity.Social.Teams.OpenCenter();
                    break;
            }
        }

        void Refuse(string message)
        {
            CurrentArea = Area.None;
            Bounce();
            // A held accelerator drives the bounced car straight back in on the next frames: one
            // refusal on screen at a time, not one more for every frame the key stays down.
            if (!UiPopup.IsOpen) UiPopup.Message(message);
        }

        void Stop()
        {
            var rb = Car.GetComponent<Rigidbody>();
            if (rb) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        // Held inside a building until the player's visit ends. The car cannot move,
        // so there is no trigger flapping - this IS the entry lock.
        void Hold()
        {
            // Update's holding branch returns before zones are read, so Enter cannot fire again
            // until the car is released.
            holding = true;
            Car.ExternalControl = true;
        }


        void Bounce()
        {
            Teleport(Car, freePos, freeRot);
            // CurrentArea is recomputed rather than set to None, so it matches the spot the car
            // lands on.
            CurrentArea = AreaAt(freePos);
        }

        static void Teleport(DriftCar car, Vector3 pos, Quaternion rot)
        {
            var rb = car.GetComponent<Rigidbody>();
            if (rb) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            // Both the transform and the body are set, so the next physics step does not pull the
            // car back to its old pose.
            car.transform.SetPositionAndRotation(pos, rot);
            if (rb) { rb.position = pos; rb.rotation = rot; }
            // Tell the online session this jump was deliberate.
            if (DriftCity.Net.OnlineSession.Instance) DriftCity.Net.OnlineSession.Instance.MarkTeleport();
        }

        /// <summary>
        /// The order here sets each gate's number (index + 1) and its page, at three gates per
        /// page.
        /// </summary>
        public static readonly (string city, string name)[] Gates =
        {
            ("moonpalace", "Moon Palace"),
            ("koinonia", "Koinonia"),
            ("cras", "Cras"),
            ("oros", "Oros"),
        };

        // ------------------------------------------------------------------
        // Gate select: 3 gates a page; the tabs page the list when there
        // are more than three gates.
        // ------------------------------------------------------------------
        /// <summary>The frame on which the gate select was closed with Escape.</summary>
        public static int GateClosedFrame = -1;
        NuiView gateBg, gateMain, gatePrev, gateTabs;
        int gatePage;
        static readonly string[] RowSuffix = { "1ST", "2ND", "3RD" };

        void OpenGateSelect()
        {
            Hold();
            var ui = UiManager.Instance;
            gateBg = ui.Open(3620000);
            gateMain = ui.Open(3630000);
            gatePrev = ui.Open(3680000);
            // Tabs exist only when the gates spill past one page.
            gateTabs = Gates.Length > 3 ? ui.Open(3670000) : null;
            if (gateTabs) gateTabs.SetVisible("ID_SELGATE_TAB_TABKEY", false);
            gatePage = 0;
            FillGates();
            // Online, the server's list of drivers says how full each city is; offline nobody is.
            Services.ServicesNet.Request("online", null, r => { players = DriftCity.Net.MiniJson.L(r, "players"); FillGates(); });

            for (int i = 0; i < GateRows; i++)
            {
                // row is copied on each iteration, so every button keeps its own index.
                int row = i;
                ui.On("ID_SELGATE_MAIN_BTN" + RowSuffix[i], _ => ChooseGate(row));
            }
            ui.On("ID_SELGATE_PREVIOUS", _ => CloseGateSelect());
            ui.On("ID_SELGATE_TAB_MAJOR", _ => { gatePage = 0; FillGates(); });
            // The page is capped at 1. With four gates, (4 - 1) / 3 = 1, so gate 4 shows alone on
            // the second page.
            ui.On("ID_SELGATE_TAB_SEMI", _ => { gatePage = Mathf.Min(1, (Gates.Length - 1) / GateRows); FillGates(); });
        }

        void FillGates()
        {
            // There is nothing to fill once the dialog is closed.
            if (!gateMain) return;
            for (int i = 0; i < GateRows; i++)
            {
                int idx = gatePage * GateRows + i;
                bool used = idx < Gates.Length;
                string n = RowSuffix[i];
                gateMain.SetVisible("ID_SELGATE_MAIN_BTN" + n, used);
                gateMain.SetVisible("ID_SELGATE_MAIN_STATUS" + n, used);
                gateMain.SetVisible("ID_SELGATE_MAIN_INDICATOR_BASE" + n, used);
                int cars = used ? Population(Gates[idx].city) : 0;
                // Three grains are always lit, plus one per 1/12 of capacity. For example, 350
                // cars gives 3 + 6 = 9 of 15, and 700 or more lights all 15.
                int lit = 3 + Mathf.Min(12, cars * 12 / GateCapacity);
                for (int g = 0; g < 15; g++)
                    gateMain.SetVisible($"ID_SELGATE_MAIN_GRAIN{n}_{g:00}", used && g < lit);
                if (used)
                {
                    // Few under 5%, Many under half, Crowded above it.
                    var pct = cars * 100f / GateCapacity;
                    // 35 cars is exactly 5% and reads Many. 350 cars is exactly 50% and reads
                    // Crowded.
                    gateMain.SetText("ID_SELGATE_MAIN_STATUS" + n, pct < 5f ? "Few" : pct < 50f ? "Many" : "Crowded");
                    GateLabel(gateMain.Control("ID_SELGATE_MAIN_BTN" + n), $"Gate {idx + 1} - {Gates[idx].name}");
                }
            }
            if (gateTabs)
            {
                gateTabs.Control("ID_SELGATE_TAB_MAJOR")?.SetChecked(gatePage == 0);
                gateTabs.Control("ID_SELGATE_TAB_SEMI")?.SetChecked(gatePage != 0);
            }
        }

        static void GateLabel(NuiControlView button, string text)
        {
            if (!button) return;
            var label = button.transform.Find("Gate Label")?.GetComponent<Text>();
            // The label is created once per button and then reused, so refilling a page only
            // changes its text.
            if (!label)
            {
                var r = NuiView.NewRect("Gate Label", button.transform);
                r.anchoredPosition = new Vector2(112, -10);
                r.sizeDelta = new Vector2(210, 24);
                label = r.gameObject.AddComponent<Text>();
                label.font = UiAssets.Font("Calibri 18 700", out int fs, out var st);
                label.fontSize = fs; label.fontStyle = st;
                label.alignment = TextAnchor.MiddleLeft;
                label.color = new Color(1f, 0.85f, 0.35f);
                label.raycastTarget = false;
                r.gameObject.AddComponent<Outline>().effectColor = Color.black;
            }
            label.text = text;
        }

        /// <summary>The drivers of the server's online list, asked when the gates open; null offline.</summary>
        static List<object> players;

        /// <summary>Drivers in the city's channels ("moonpalace-1", ...).</summary>
        static int Population(string city)
        {
            return players?.FindAll(p => DriftCity.Net.MiniJson.S(p as Dictionary<string, object>, "channel", "").StartsWith(city + "-")).Count ?? 0;
        }

        void ChooseGate(int row)
        {
            // This uses the same page arithmetic as FillGates, so page 1, row 0 is gate index 3.
            int idx = gatePage * GateRows + row;
            // Empty rows and a lot without a flow do nothing.
            if (idx >= Gates.Length || !flow) return;
            string refusal = QuestUnlocks.CityRefusal(Gates[idx].city);
            // A refused city keeps the dialog open and the car held.
            if (refusal != null) { UiPopup.Message(refusal); return; }
            UiSounds.Click();
            // leaving is set before closing, so the next Update neither releases nor bounces the
            // car.
            leaving = true;
            CloseGateSelect();
            flow.EnterGate(Gates[idx].city);
        }

        void CloseGateSelect()
        {
            var ui = UiManager.Instance;
            // UiManager may already be gone when this runs from OnDestroy.
            if (ui) foreach (var v in new[] { gateBg, gateMain, gatePrev, gateTabs })
                if (v) ui.Close(v);
            // Clearing gateMain is what turns GateOpen false.
            gateBg = gateMain = gatePrev = gateTabs = null;
        }

        void Hotkeys()
        {
            // Menu hotkeys work only when no menu is open. The map and horn keys work regardless.
            if (!flow || !flow.MenuOpen)
            {
                if (Pressed(Key.I)) Menus.Inventory();
                if (Pressed(Key.G)) Menus.Garage();
                if (Pressed(Key.P)) Menus.Shop();
                if (Pressed(Key.Q)) Menus.Quests();
                if (Pressed(Key.L)) WorkshopMenus.Licences();
                if (Pressed(Key.U)) WorkshopMenus.PartsShop();
                if (Pressed(Key.C)) Menus.CityTravel();
            }
            if (Pressed(Key.M)) Menus.WorldMap();
            if (Pressed(Key.N) && flow) flow.Horn();
        }

        /// <summary>
        /// A key pressed this frame, unless chat or a text field has the keyboard.
        /// </summary>
        static bool Pressed(Key key)
        {
            if (DriftCity.Net.ChatBox.Typing) return false;
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject
                && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>()) return false;
            var kb = Keyboard.current;
            // Keyboard.current is null when no keyboard is connected.
            return kb != null && kb[key].wasPressedThisFrame;
        }

        GameFlow flow;
        Vector3 freePos;
        Quaternion freeRot = Quaternion.identity;
        bool holding, leaving;

        sealed class FloorData
        {
            /// <summary>
            /// This is the position in FloorFiles, which differs from the position in floors
            /// whenever a level is skipped.
            /// </summary>
            public int Index;
            public GameObject Root, Colliders;
            // Exit and level switch zones.
            public ZoneSet Areas;
            // Building footprints that open the shops and screens.
            public ZoneSet Buildings;
        }

        // Zone triangles in world space, looked up by x/z.
        sealed class ZoneSet
        {
            /// <summary>
            /// These are parallel lists: entry i of a, b, c, box and names all describe the same
            /// triangle.
            /// </summary>
            readonly List<Vector3> a = new List<Vector3>(), b = new List<Vector3>(), c = new List<Vector3>();
            readonly List<Rect> box = new List<Rect>();
            readonly List<string> names = new List<string>();

            // parentNames: take the zone name from the mesh's parent instead of the mesh.
            public static ZoneSet From(GameObject root, bool parentNames)
            {
                var z = new ZoneSet();
                foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    var m = f.sharedMesh;
                    if (!m) continue;
                    // A parentless mesh gets an empty name, which matches no zone.
                    string zoneName = parentNames ? f.transform.parent ? f.transform.parent.name : ""
                                             : f.name;
                    // Positions are baked into world space here, so the source objects can be
                    // destroyed afterwards.
                    var toWorld = f.transform.localToWorldMatrix;
                    var verts = m.vertices;
                    var t = m.triangles;
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        var p0 = toWorld.MultiplyPoint3x4(verts[t[i]]);
                        var p1 = toWorld.MultiplyPoint3x4(verts[t[i + 1]]);
                        var p2 = toWorld.MultiplyPoint3x4(verts[t[i + 2]]);
                        // Degenerate and steep triangles are no floor area.
                        var n = Vector3.Cross(p1 - p0, p2 - p0);
                        // An |normal.y| below 0.1 means the triangle is steeper than about 84
                        // degrees from horizontal.
                        if (n.sqrMagnitude < 1e-8f || Mathf.Abs(n.normalized.y) < 0.1f) continue;
                        z.a.Add(p0); z.b.Add(p1); z.c.Add(p2); z.names.Add(zoneName);
                        float minX = Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x));
                        float maxX = Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x));
                        float minZ = Mathf.Min(p0.z, Mathf.Min(p1.z, p2.z));
                        float maxZ = Mathf.Max(p0.z, Mathf.Max(p1.z, p2.z));
                        // The x/z box rejects most triangles before the barycentric test runs.
                        z.box.Add(Rect.MinMaxRect(minX, minZ, maxX, maxZ));
                    }
                }
                return z;
            }

            // The highest zone whose triangle is under x/z at all - "standing on it".
            public string Top(float x, float z)
            {
                string best = null;
                float bestY = float.MinValue;
                var p = new Vector2(x, z);
                for (int i = 0; i < names.Count; i++)
                {
                    if (!box[i].Contains(p)) continue;
                    // The height compared is the triangle's own, not the car's. On stacked zones
                    // the top one wins even when the car is below it.
                    if (HeightAt(a[i], b[i], c[i], x, z, out float y) && y > bestY)
                        { bestY = y; best = names[i]; }
                }
                return best;
            }

            public IEnumerable<Vector3> Centres()
            {
                for (int i = 0; i < names.Count; i++)
                    yield return (a[i] + b[i] + c[i]) / 3f;
            }

            static bool HeightAt(Vector3 p0, Vector3 p1, Vector3 p2, float x, float z, out float y)
            {
                y = 0;
                // d is zero when the triangle is edge-on seen from above.
                float d = (p1.z - p2.z) * (p0.x - p2.x) + (p2.x - p1.x) * (p0.z - p2.z);
                if (Mathf.Abs(d) < 1e-9f) return false;
                float u = ((p1.z - p2.z) * (x - p2.x) + (p2.x - p1.x) * (z - p2.z)) / d;
                float v = ((p2.z - p0.z) * (x - p2.x) + (p0.x - p2.x) * (z - p2.z)) / d;
                float w = 1 - u - v;
                // Points on an edge or corner count as inside.
                if (u < 0 || v < 0 || w < 0) return false;
                // This is the interpolated height. At the centroid u = v = w = 1/3, which gives
                // the mean of the three heights.
                y = u * p0.y + v * p1.y + w * p2.y;
                return true;
            }
        }
    }
}
