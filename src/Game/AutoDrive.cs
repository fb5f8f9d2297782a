/*
 * Drives the player's car to a chosen point without player input. Start checks Refusal for game
 * states that forbid it and plans a polyline with Plan over the traffic lane graph. It then
 * creates one AutoDrive object that takes the car through ExternalControl and becomes the static
 * Active instance. Each FixedUpdate moves the path index forward, steers toward a look-ahead
 * point, picks throttle from the bend ahead, and ends the drive on arrival or after the car has
 * been stuck. Stop and OnDestroy both hand control back and close the progress panel.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>자동운전(Auto-Drive). 찻길 위상으로 목적지까지의 경로를 계산하고
    /// 차를 그 경로를 따라 몰고 간다.</summary>
    public sealed class AutoDrive : MonoBehaviour
    {
        public const int DialogId = 550000;     // 작은 진행 패널

        /// <summary>
        /// Polyline built by Plan; Start only proceeds when it has at least two points.
        /// </summary>
        public List<Vector3> Path { get; private set; } = new List<Vector3>();
        public float CruiseKmh = 70f;
        public float ArriveRadius = 25f;

        DriftCar car;
        NuiView view;
        /// <summary>
        /// Index of the path point the car is currently nearest to; it only moves forward.
        /// </summary>
        int index;
        /// <summary>
        /// Seconds spent continuously below 3 km/h; reset to 0 as soon as the car is faster.
        /// </summary>
        float stuck;

        /// <summary>
        /// Only one drive runs at a time: Start stops the previous Active before registering a new
        /// one.
        /// </summary>
        public static AutoDrive Active { get; private set; }
        public Vector3 Destination { get; private set; }
        public bool Arrived { get; private set; }

        /// <summary>이미 자동운전/미션·경주/파티 중이거나 정거장 가까이면 새로 시작하지 않는다.
        /// 막히면 거절 문구 키를, 아니면 null을 돌려준다.</summary>
        public static string Refusal()
        {
            // The checks run in this order and the first match decides the key; null means the
            // drive may start.
            var flow = GameFlow.Instance;
            if (MittronFuel.Empty) return "11116";
            if (UndercityStage.Active) return "11108";      // 언더시티 안에서는 열리지 않는 시스템
            if (VirtualChase.Active)
                return VirtualChase.Active.State != VirtualChase.Phase.Running
                    ? "11131" : "11132";
            if (RushTime.Joined) return "11121";             // Rush Time 진행 중
            if (DeliveryService.Active) return Factions.DeliveryText("11118");
            if (StepQuests.Running(PlayerProfile.Current) != null) return "11117";
            if (PatrolMission.Active) return "11120";       // ID_POPUP_STR_AUTODRIVING_PATROL_BAD_STATE
            if (ChaseMission.Active)
                return "11117";
            if (RaceMission.Active || OnlineRace.Active || LapTimeBattle.Active) return "11117";
            if (DriftCity.Social.PartyWindow.InParty) return "11122";
            // 정거장에서 30m 안이면 시작하지 않는다.
            if (flow && flow.PlayerCar && CitySession.Current != null)
                foreach (var station in CityMapInfo.Stations(CitySession.Current.City))
                    if (MissionPosts.Flat(station.Position, flow.PlayerCar.transform.position) < 30f) return "11124";
            return null;
        }

        /// <summary>경로를 계산해 자동운전을 시작한다. 진행 패널의 ID_AUTODRIVING_STOP은
        /// 확인 후 자동운전을 끝낸다.</summary>
        public static AutoDrive Start(Vector3 destination)
        {
            var blocked = Refusal();
            if (blocked != null)
            {
                UiPopup.Message(MissionText.Get(blocked));
                return null;
            }
            var session = CitySession.Current;
            // Prefers the GameFlow car; the session car is used only when there is no GameFlow
            // instance.
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : (session ? session.Car : null);
            // Without a car, session or lane network there is nothing to plan on, and null is
            // returned without a message.
            if (!car || !session || !session.Traffic || session.Traffic.Network == null) return null;
            var path = Plan(session.Traffic, car.transform.position, destination);
            // Fewer than two points covers unreachable lanes, no lane near either end, and a
            // destination too close to follow.
            if (path.Count < 2)
            {
                UiPopup.Message(MissionText.Get("11112"));   // ID_POPUP_STR_AUTODRIVING_DIST_SHORT
                return null;
            }
            // The running drive is ended only after the new path is known to be usable.
            if (Active) Active.Stop(false);

            var go = new GameObject("Auto-Drive");
            var ad = go.AddComponent<AutoDrive>();
            ad.car = car;
            ad.Destination = destination;
            ad.Path = path;
            // Set before Active so the car ignores player input from the first physics step;
            // FixedUpdate sets it again every step.
            car.ExternalControl = true;
            Active = ad;
            var ui = UiManager.Instance;
            ad.view = ui ? ui.Open(DialogId) : null;
            if (ad.view)
                ui.On("ID_AUTODRIVING_STOP", _ => MissionUi.Confirm(MissionText.Get("11072"), () =>
                {
                    // The confirmation stops whichever drive is Active at the moment it is
                    // accepted.
                    if (Active) Active.Stop(false);
                }));
            return ad;
        }

        /// <summary>다익스트라: 차선 위상 → 흘러가는 폴리라인.</summary>
        public static List<Vector3> Plan(TrafficSystem traffic, Vector3 from, Vector3 to)
        {
            // An empty list is the failure result, which Start reports as too short.
            var path = new List<Vector3>();
            var net = traffic.Network;
            // The start must lie within 200 of a lane and the destination within 300; src and dst
            // are lane indices, and startRun and endRun are distances along those lanes.
            if (!traffic.NearestLane(from, out int src, out float startRun, -1, 200f)
                || !traffic.NearestLane(to, out int dst, out float endRun, -1, 300f)) return path;

            int n = net.Lanes.Count;
            var dist = new float[n];
            var prev = new int[n];
            for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
            // A sorted set of (distance, lane) pairs used as a priority queue, where Min is the
            // closest unsettled lane.
            var open = new SortedSet<(float d, int i)>();
            dist[src] = 0; open.Add((0, src));
            while (open.Count > 0)
            {
                var (d, i) = open.Min; open.Remove(open.Min);
                // Stops once the destination lane is popped, because its distance is then final.
                if (i == dst) break;
                if (d > dist[i]) continue;
                foreach (int j in net.Lanes[i].Next)
                {
                    // Entering lane j costs its length, but at least 1, so zero-length lanes still
                    // add cost; the source lane's own length is never counted.
                    float nd = d + Mathf.Max(1f, net.Lanes[j].Length);
                    if (nd >= dist[j]) continue;
                    // The stale entry is removed before the shorter one is added, so the set holds
                    // at most one entry per lane.
                    if (dist[j] < float.MaxValue) open.Remove((dist[j], j));
                    dist[j] = nd; prev[j] = i; open.Add((nd, j));
                }
            }
            // dst was never reached; src == dst passes through as a one-lane route.
            if (src != dst && prev[dst] < 0) return path;

            // 경로를 되짚어 점열을 만든다. 첫 차선은 차 위치 이후, 마지막은 목적지 근처에서 끊는다.
            var lanes = new List<int>();
            // Walks prev links back from dst and stops at src; the reverse below then orders the
            // lanes from start to destination.
            for (int i = dst; i >= 0; i = i == src ? -1 : prev[i]) lanes.Add(i);
            lanes.Reverse();
            for (int k = 0; k < lanes.Count; k++)
            {
                var pts = net.Lanes[lanes[k]].Points;
                // Distance along the current lane up to point p, compared with startRun and
                // endRun.
                float run = 0;
                for (int p = 0; p < pts.Length; p++)
                {
                    var w = DriftCityData.ToUnity(pts[p]);
                    if (p > 0) run += Vector3.Distance(DriftCityData.ToUnity(pts[p - 1]), w);
                    if (k == 0 && run < startRun) continue;   // 이미 지나온 앞쪽은 버린다
                    // On the last lane, points more than 1 past endRun are dropped; when src ==
                    // dst and endRun lies before startRun, no point survives.
                    if (k == lanes.Count - 1 && run > endRun + 1f) break;
                    // Points within 1 of the last kept point are skipped, so the shared point
                    // where two lanes join is kept once.
                    if (path.Count == 0 || (path[path.Count - 1] - w).sqrMagnitude > 1f) path.Add(w);
                }
            }
            return path;
        }

        private void FixedUpdate()
        {
            if (!car || Arrived) return;
            car.ExternalControl = true;
            int n = Path.Count;
            var p = car.transform.position;
            // Arrival counts either near Destination itself, or near the last path point once
            // index is within the last three points, which covers destinations that lie off the
            // lane network.
            if (MissionPosts.Flat(p, Destination) < ArriveRadius || (n > 0 && MissionPosts.Flat(p, Path[n - 1]) < ArriveRadius && index >= n - 3))
            {
                Arrived = true;
                ChatBox.System(MissionText.Get("11073"));
                Stop(true);
                return;
            }
            // 가장 가까운 경로점으로 앞당긴다(한 프레임에 최대 20칸)
            for (int step = 0; step < 20 && index + 1 < n; step++)
            {
                // Advances only while the next point is strictly closer, at most 20 points per
                // step.
                if (!((Path[index + 1] - p).sqrMagnitude < (Path[index] - p).sqrMagnitude)) break;
                index++;
            }
            // The look-ahead distance is speed in m/s times 0.9, clamped to 8..30: at 72 km/h it
            // is 20 * 0.9 = 18.
            float look = Mathf.Clamp(car.SpeedKmh / 3.6f * 0.9f, 8f, 30f);
            float run = 0; Vector3 target = Path[Mathf.Min(index, n - 1)];
            // Walks forward from index, adding segment lengths until the look-ahead distance is
            // covered; the last point reached becomes the target.
            for (int i = index + 1; i < n && run < look; i++) { run += Vector3.Distance(Path[i - 1], Path[i]); target = Path[i]; }
            var local = car.transform.InverseTransformPoint(target);   // 정면이 +z
            // The angle to the target in degrees is scaled by MaxSteer: 15 degrees right with
            // MaxSteer 30 gives 0.5, and 45 gives 1.5, which is clamped to 1.
            float steer = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg / car.MaxSteer, -1f, 1f);

            // 순항: 앞쪽 경로가 휘어질수록 목표 속도를 낮춘다.
            var a = (Path[Mathf.Min(index + 3, n - 1)] - Path[Mathf.Min(index, n - 1)]).normalized;
            // Compares the direction over the next three points with the direction from there to
            // 15 points ahead; indices are capped at the last point.
            var b = (Path[Mathf.Min(index + 15, n - 1)] - Path[Mathf.Min(index + 3, n - 1)]).normalized;
            // If either direction is zero, as near the path end, the bend counts as 0.
            float bend = a.sqrMagnitude > 0 && b.sqrMagnitude > 0 ? Vector3.Angle(a, b) : 0f;
            // Bends of 10 degrees or less keep CruiseKmh and bends of 90 or more give 30: with
            // CruiseKmh 70, a 50 degree bend gives 50 km/h.
            float want = Mathf.Lerp(CruiseKmh, 30f, Mathf.InverseLerp(10f, 90f, bend));
            // Accelerates below the target, brakes only when more than 12 km/h over it, and holds
            // 0.1 in between.
            float throttle = car.SpeedKmh < want ? 0.8f : (car.SpeedKmh > want + 12f ? -0.6f : 0.1f);
            car.ApplyControls(throttle, steer, false, Time.fixedDeltaTime, false);

            // Time under 3 km/h builds up across steps; any faster step resets it.
            stuck = car.SpeedKmh < 3f ? stuck + Time.fixedDeltaTime : 0f;
            if (stuck > 8f) Stop(false);   // 막혔거나 주차해 버렸으면 스스로 끊는다
        }

        /// <summary>
        /// Arrival and a stop request end the same way: control returns to the player, the panel
        /// closes and the object is destroyed.
        /// </summary>
        public void Stop(bool arrived)
        {
            if (car) car.ExternalControl = false;
            var ui = UiManager.Instance;
            if (view && ui) ui.Close(view);
            // Cleared so that OnDestroy, which runs after Destroy, does not close the panel a
            // second time.
            view = null;
            if (Active == this) Active = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Repeats Stop's cleanup for destruction that does not go through Stop, such as a scene
        /// unload, so the car does not stay under ExternalControl.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;
            if (car) car.ExternalControl = false;
            var ui = UiManager.Instance;
            if (view && ui) ui.Close(view);
        }
    }
}
