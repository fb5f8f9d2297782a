/*
 * Builds the mission's touchable targets (towers, red towers with their ramps, barriers,
 * patrolling UFOs and the shielded main hub) and decides what a touch on one does. MakeHub puts a
 * model under the stage root, strips the model's own colliders, adds a trigger box or solid ramp
 * colliders, and registers the Hub in the hubs list that counting, clearing, markers and the HUD
 * all read. A Hub's trigger callbacks pass the player car's touch to Touched. Touched sends it to
 * the server when online; otherwise it picks, by kind and Phase, whether to call Destroyed, bounce
 * the car or ignore the touch. Destroyed credits the driver (who 0) or partner who-1, plays the
 * effects, drops the main hub's shield once no barrier is left and refreshes the HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    public partial class UndercityStage
    {
        /// <summary> A hub, barrier, UFO, main hub or jump ramp, destroyed by being
        /// touched in the matching phase. </summary>
        // -------- hubs
        public sealed class Hub : MonoBehaviour
        {
            /// <summary>
            /// Picks the trigger size in MakeHub, the rule Touched applies and the score counter
            /// Destroyed raises.
            /// </summary>
            public HubKind Kind;
            /// <summary>
            /// The slot number sent to the server and matched in ApplyEvent: red towers 0–9, other
            /// towers their pick slot or a running count from 10, ramps 100 and up, the main hub 0,
            /// barriers from 1, UFOs from 200.
            /// </summary>
            public int Index;
            /// <summary>
            /// Cleared in Destroyed before the object goes, so touches during the short destroy
            /// delay are ignored.
            /// </summary>
            public bool Alive = true;
            /// <summary>
            /// Set on the main hub by BuildMainHub and cleared in Destroyed when the last barrier
            /// falls; Touched itself bounces the car by counting live barriers.
            /// </summary>
            public bool Shielded;
            public UndercityStage Stage;
            public Vector3 PatrolA, PatrolB;
            /// <summary>
            /// patrolT runs 0..1 from PatrolA to PatrolB and patrolDir flips its sign at each end;
            /// lastTouch starts well in the past so the first stay callback is not held back.
            /// </summary>
            float patrolT, patrolDir = 1f, lastTouch = -10f;

            void OnTriggerEnter(Collider other) { Touch(other); }

            void OnTriggerStay(Collider other)
            {
                // A car that stays inside the box touches again at most every 0.3 seconds, so a
                // parked car keeps being bounced or retried without a call on every physics step.
                if (Time.time - lastTouch > 0.3f) Touch(other);
            }

            void Touch(Collider other)
            {
                // Jump ramps are solid driving surfaces, never targets.
                if (!Alive || !Stage || Kind == HubKind.Jump) return;
                var rb = other.attachedRigidbody;
                // Only the player's car rigidbody counts; traffic cars and HUVs pass through the
                // trigger with no effect.
                if (!rb || !Stage.car || rb.gameObject != Stage.car.gameObject) return;
                lastTouch = Time.time;
                Stage.Touched(this);
            }

            void Update()
            {
                if (Kind != HubKind.Ufo || !Alive) return;
                // At 0.12 of the path per second, one leg from PatrolA to PatrolB takes about 8.3
                // seconds.
                patrolT += patrolDir * Time.deltaTime * 0.12f;
                // An overshoot is clamped back to the end and the direction reversed, so the UFO
                // ping-pongs between the two points.
                if (patrolT > 1f || patrolT < 0f) { patrolDir = -patrolDir; patrolT = Mathf.Clamp01(patrolT); }
                transform.position = Vector3.Lerp(PatrolA, PatrolB, patrolT);
                transform.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);
            }
        }

        /// <summary> Builds one hub: its model without colliders, a trigger box, or
        /// mesh colliders for a jump ramp. </summary>
        private Hub MakeHub(HubKind kind, int index, Vector3 pos, Quaternion rot)
        {
            // Towers take the TowerIdle models in turn by index (index 4 → entry 1); every other
            // kind reads Models at its enum value, so Models must stay in HubKind order.
            string file = kind == HubKind.Tower ? TowerIdle[index % TowerIdle.Length] : Models[(int)kind];
            var go = new GameObject(string.Format("UC {0} {1}", kind, index));
            go.transform.SetParent(root, false);
            // UFOs are grounded without lift and then raised 6 units; every other kind sits 0.05
            // above the ground.
            go.transform.SetPositionAndRotation(Ground(pos, kind == HubKind.Ufo ? 0f : 0.05f), rot);
            if (kind == HubKind.Ufo) go.transform.position += Vector3.up * 6f;
            var files = DriftCityData.Files;
            // If the file is missing or fails to load, the empty object still gets its component
            // and collider below, so the hub still counts and can be touched.
            if (files != null && files.Exists(file)) try
            {
                // The model's own colliders are removed so only the trigger added below reacts to
                // the car.
                foreach (var c in new NifSceneBuilder { LogErrors = false }.Load(file, go.transform).GetComponentsInChildren<Collider>()) Destroy(c);
            }
            catch (Exception e) { Debug.LogWarning("Undercity " + file + ": " + e.Message); }
            var hub = go.AddComponent<Hub>();
            hub.Kind = kind;
            hub.Index = index;
            hub.Stage = this;
            if (kind == HubKind.Jump)
            {
                foreach (var f in go.GetComponentsInChildren<MeshFilter>())
                {
                    var r = f.GetComponent<Renderer>();
                    // Only meshes with an enabled renderer become colliders, so hidden helper
                    // meshes add no drivable surface.
                    if (f.sharedMesh && r && r.enabled) f.gameObject.AddComponent<MeshCollider>().sharedMesh = f.sharedMesh;
                }
            }
            else
            {
                var box = go.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // Main hub 22×8×16, UFO 6×8×6, and towers and barriers 4×8×4.
                box.size = kind == HubKind.Main ? new Vector3(22f, 8f, 16f) : kind == HubKind.Ufo ? new Vector3(6f, 8f, 6f) : new Vector3(4f, 8f, 4f);
                // An 8-high box centred 4 up stands on the ground; a UFO's box hangs from 0 to 8
                // below its pivot, which sits 6 up, so it reaches past the road beneath it.
                box.center = new Vector3(0f, kind == HubKind.Ufo ? -4f : 4f, 0f);
            }
            // Every hub is listed here; AliveCount, CountOf, ClearHubs and Markers only see hubs
            // through this list.
            hubs.Add(hub);
            return hub;
        }

        /// <summary> Nearest spot on the ground at a target, for everything this mission
        /// places: hubs, barriers, waves and the start grid. </summary>
        private static Vector3 Ground(Vector3 p, float lift)
        {
            // Syncs transforms moved this frame so the raycast sees colliders where they now are.
            Physics.SyncTransforms();
            // Looks from 40 above the point down to 80 below it; triggers are ignored, so hub
            // boxes are never taken as ground.
            var hits = Physics.RaycastAll(p + Vector3.up * 40f, Vector3.down, 120f, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            // With no usable hit the point itself is returned, plus the lift.
            Vector3 ground = p;
            foreach (var h in hits)
            {
                if (h.collider.attachedRigidbody) continue; // car bodies are not ground
                // Takes the surface closest in height to p, not the topmost; a point at y 10 with
                // a bridge at 25 and a road at 9 lands on the road.
                float dist = Mathf.Abs(h.point.y - p.y);
                if (dist < bestDistance) { bestDistance = dist; ground = h.point; }
            }
            return ground + Vector3.up * lift;
        }

        /// <summary> The road picks this run's towers were placed on. </summary>
        public List<UndercityRoads.Pick> TowerPicks { get; private set; } = new List<UndercityRoads.Pick>();

        /// <summary> Ten red towers with their jumps from the layout, then towers on the
        /// city's road picks, or spread over the driven lanes where there are none. </summary>
        private void BuildHubPhase()
        {
            // Ten layout slots: a red tower is built where the slot has one, and its ramp (index
            // 100+i) only when that tower exists.
            for (int i = 0; i < 10; i++)
            {
                var redAt = Layout.RedHubs[i];
                var jumpAt = Layout.Jumps[i];
                if (redAt != null)
                {
                    MakeHub(HubKind.RedTower, i, redAt.Position, Quaternion.identity);
                    if (jumpAt != null) MakeRamp(100 + i, jumpAt.Position, redAt.Position);
                }
            }
            // Other tower slots start at 10 even when some red slots are empty.
            hubsPlaced = 10;
            var traffic = session ? session.Traffic : null;
            var network = traffic != null ? traffic.Network : null;
            // Road picks are only asked for when the traffic network has lanes; with none, both
            // branches below are skipped and only red towers stand.
            var atCity = network != null && network.Lanes.Count > 0 ? UndercityRoads.TowerPicks(UndercityRoads.For(City), Layout.CityIndex, 10, 99) : new List<UndercityRoads.Pick>();
            if (atCity.Count > 0)
            {
                var laneByLink = new Dictionary<int, int>();
                // Maps a lane Id to its first list index; a repeated Id keeps the first index.
                for (int li = 0; li < network.Lanes.Count; li++) if (!laneByLink.ContainsKey(network.Lanes[li].Id)) laneByLink[network.Lanes[li].Id] = li;
                foreach (var pick in atCity)
                {
                    if (!laneByLink.TryGetValue(pick.LaneId, out int lane)) continue;
                    // Picks whose lane is not in the network or cannot be sampled are skipped; the
                    // tower stands at the middle of its lane.
                    if (!traffic.Sample(lane, network.Lanes[lane].Length * 0.5f, out var position, out var tangent)) continue;
                    tangent.y = 0f;
                    // The tower faces along the flattened lane direction; a near-vertical tangent
                    // falls back to no rotation.
                    MakeHub(HubKind.Tower, pick.Slot, position, tangent.sqrMagnitude > 0.001f ? Quaternion.LookRotation(tangent.normalized, Vector3.up) : Quaternion.identity);
                    // hubsPlaced ends one past the highest slot used, and SpawnWave divides by it
                    // when scaling HUV health.
                    hubsPlaced = Mathf.Max(hubsPlaced, pick.Slot + 1);
                }
                // TowerPicks is only replaced when the city had picks.
                TowerPicks = atCity;
            }
            else if (network != null && network.Lanes.Count > 0)
            {
                // Only lanes at least 40 long can carry a spread tower.
                var lanes = Enumerable.Range(0, network.Lanes.Count).Where(i => network.Lanes[i].Length >= 40f).ToList();
                var spots = new List<Vector3>();
                // The red towers and ramps already built are taken as occupied spots.
                foreach (var hub in hubs) spots.Add(hub.transform.position);
                int attempts = 90;
                // With 270 long lanes, rounds is 3: round 0 visits lanes 0, 3, 6…, round 1 lanes
                // 1, 4, 7…, so towers spread over the whole list before the cap of 100 slots (90
                // spread towers) is reached.
                int rounds = Mathf.Max(1, lanes.Count / attempts);
                for (int round = 0; round < rounds && hubsPlaced < 100; round++)
                for (int i = round; i < lanes.Count && hubsPlaced < 100; i += rounds)
                {
                    int lane = lanes[i];
                    // Places the tower between 20% and 80% along the lane, varied by the running
                    // count: hubsPlaced 10 gives 370 % 100 = 70, so 0.2 + 0.6 × 0.70 = 62% along.
                    float along = network.Lanes[lane].Length * (0.2f + 0.6f * ((hubsPlaced * 37) % 100) / 100f);
                    if (!traffic.Sample(lane, along, out var position, out var tangent)) continue;
                    // Keeps every tower at least 60 units from any spot already taken.
                    if (spots.Any(t => (t - position).sqrMagnitude < 60f * 60f)) continue;
                    if (Layout.Starts[0] != null)
                        if ((Layout.Starts[0].Position - position).sqrMagnitude < 40f * 40f) continue; // not on the spawn
                    spots.Add(position);
                    tangent.y = 0f;
                    // The running count is the tower's index and is then advanced.
                    MakeHub(HubKind.Tower, hubsPlaced++, position, tangent.sqrMagnitude > 0.001f ? Quaternion.LookRotation(tangent.normalized, Vector3.up) : Quaternion.identity);
                }
            }
            // HubTotal counts the towers actually built, which can be fewer than hubsPlaced.
            HubTotal = CountOf(HubKind.Tower, HubKind.RedTower);
        }

        /// <summary> The ramp beside a red tower, turned so that its highest point
        /// faces the tower. </summary>
        private void MakeRamp(int index, Vector3 at, Vector3 towards)
        {
            var outFlat = towards - at; outFlat.y = 0f;
            // The ramp first faces from its spot toward the tower; if the two share a spot, it
            // keeps no rotation.
            var orbit = outFlat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(outFlat.normalized, Vector3.up) : Quaternion.identity;
            var hub = MakeHub(HubKind.Jump, index, at, orbit);
            var filters = hub.GetComponentsInChildren<MeshFilter>().Where(m => m.sharedMesh).ToList();
            if (filters.Count == 0) return;
            // Finds the highest vertex in the hub's local space; a vertex must be more than 0.01
            // higher to replace the one found first.
            float peakZ = 0f; float peakY = float.MinValue;
            foreach (var f in filters)
                foreach (var v in f.sharedMesh.vertices)
                {
                    var p = hub.transform.InverseTransformPoint(f.transform.TransformPoint(v));
                    if (p.y > peakY + 0.01f) { peakY = p.y; peakZ = p.z; }
                }
            // A peak behind the pivot means the ramp's high end points away, so it is turned half
            // round to face the tower.
            if (peakZ < 0f) hub.transform.rotation = orbit * Quaternion.Euler(0f, 180f, 0f);
        }

        private void BuildMainHub()
        {
            // Reset for each attempt, since the main hub is rebuilt every time.
            MainHubDown = false;
            var where = Layout.Mcc;
            var heading = UndercityData.Layout.Facing(Layout.Mcc, Layout.MccDirection);
            var main = MakeHub(HubKind.Main, 0, where.Position, heading);
            // The shield effect is loaded as a child named "Shield" so Destroyed can find and
            // remove it.
            main.Shielded = true;
            if (DriftCityData.Files.Exists("effects\\undercity\\ob_h_uc_main_00001a_01_fx.nif")) try
            {
                new NifSceneBuilder { LogErrors = false }.Load("effects\\undercity\\ob_h_uc_main_00001a_01_fx.nif", main.transform).name = "Shield";
            }
            catch (Exception e) { Debug.LogWarning("Undercity shield: " + e.Message); }
            // One barrier set per participant: the driver plus each partner.
            var barriers = Layout.BarriersFor(1 + partners.Count);
            // Barrier indices start at 1 because the main hub uses 0.
            for (int i = 0; i < barriers.Count; i++) MakeHub(HubKind.Barrier, 1 + i, barriers[i].Position, Quaternion.identity);
            // UfoBonus counts only the current attempt.
            UfoBonus = 0;

            var traffic = session ? session.Traffic : null;
            // Without traffic lanes no UFOs are placed, and the attempt has just the hub and
            // barriers.
            if (traffic != null ? traffic.Network == null || traffic.Network.Lanes.Count == 0 : true) return;
            int ufos = 0;
            // Walks the lanes in steps of a sixteenth of their count, at least 1, for up to 16
            // UFOs; with 200 lanes the step is 12.
            for (int i = 0; i < traffic.Network.Lanes.Count && ufos < 16; i += Mathf.Max(1, traffic.Network.Lanes.Count / 16))
            {
                var lane = traffic.Network.Lanes[i];
                // Short lanes are skipped so the patrol has room along the road.
                if (lane.Length < 80f) continue;
                if (!traffic.Sample(i, lane.Length * 0.3f, out var mid, out _)) continue;
                // Each patrol runs from 30% along the lane to 60 units farther.
                if (!traffic.Sample(i, lane.Length * 0.3f + 60f, out var end, out _)) continue;
                var ufo = MakeHub(HubKind.Ufo, 200 + ufos++, mid, Quaternion.identity);
                // PatrolA is the spot MakeHub already raised; PatrolB gets the same 6-unit lift so
                // the UFO keeps its height.
                ufo.PatrolA = ufo.transform.position; ufo.PatrolB = Ground(end, 0f) + Vector3.up * 6f;
            }
        }

        /// <summary> The towers and red towers this run placed. </summary>
        public int HubTotal { get; private set; }
        /// <summary>
        /// The Unity null test drops hubs whose objects are already destroyed.
        /// </summary>
        public int AliveCount(params HubKind[] kinds) { return hubs.Count(h => h && h.Alive && kinds.Contains(h.Kind)); }
        public int CountOf(params HubKind[] kinds) { return hubs.Count(h => h && kinds.Contains(h.Kind)); }

        private void ClearHubs(params HubKind[] kinds)
        {
            // Destroys the objects first, then removes them and any entries already dead from the
            // list.
            foreach (var h in hubs.Where(h => h && kinds.Contains(h.Kind)).ToList()) Destroy(h.gameObject);
            hubs.RemoveAll(h => !h || kinds.Contains(h.Kind));
        }

        /// <summary> The driver touched a hub. </summary>
        private void Touched(Hub hub)
        {
            // A hub already destroyed, but still in its short destroy delay, is ignored.
            if (!hub.Alive) return;
            // Online, the server decides every destroy; this machine only reports.
            if (Online) { TouchedOnline(hub); return; }
            switch (hub.Kind)
            {
                case HubKind.Tower:
                case HubKind.Barrier:
                    // Barriers only exist in the main-hub phase, so the MainHub check only matters
                    // for them.
                    if (Phase == State.Hubs || Phase == State.MainHub) Destroyed(hub, 0);
                    break;
                case HubKind.RedTower:
                    // only counts while airborne, or shortly after
                    if (Phase == State.Hubs && (car.Airborne || Time.time - lastAirborne < 2.5f)) Destroyed(hub, 0);
                    else Bounce(hub.transform.position, 8f);
                    break;
                case HubKind.Ufo:
                    // Each UFO adds 10 seconds to the clock and 10 to the bonus shown on the
                    // result.
                    if (Phase == State.MainHub) { Destroyed(hub, 0); Clock += 10f; UfoBonus += 10; Alert("UC_TimeSave"); }
                    break;
                case HubKind.Main:
                    if (Phase != State.MainHub) break;
                    // While any barrier stands, the main hub throws the car back at 18 with a
                    // crash flash and sound.
                    if (AliveCount(HubKind.Barrier) > 0)
                    { Bounce(hub.transform.position, 18f); GameEffects.Screen(51); AudioLibrary.PlaySfx("sfx/SID_CHANGE_CRASH"); }
                    else Destroyed(hub, 0);
                    break;
            }
        }

        /// <summary> The last time the driver's car was airborne. </summary>
        private float lastAirborne = -10f;
        /// <summary>
        /// Airborne is sampled each physics step so red towers accept a touch for 2.5 seconds after
        /// landing.
        /// </summary>
        private void FixedUpdate() { if (car && car.Airborne) lastAirborne = Time.time; }

        private void Bounce(Vector3 from, float speed)
        {
            if (!car) return;
            var rb = car.GetComponent<Rigidbody>();
            var away = car.transform.position - from; away.y = 0f;
            // When the car sits on the hub's centre it is pushed straight back from its own
            // heading.
            if (away.sqrMagnitude < 0.01f) away = -car.transform.forward;
            // Replaces the car's velocity rather than adding to it, with 2 units per second
            // upward.
            rb.linearVelocity = away.normalized * speed + Vector3.up * 2f;
        }

        // ------------------------------------------------------------------
        // Destroying

        public void Destroyed(Hub hub, int who)
        {
            // Repeated calls for the same hub do nothing.
            if (!hub || !hub.Alive) return;
            hub.Alive = false;
            // The counters are changed on a local and written back below; who 0 is the driver, any
            // other who is partner who-1.
            var score = who == 0 ? Score : partners[who - 1].Score;
            switch (hub.Kind)
            {
                // UFOs and ramps raise no counter.
                case HubKind.Tower: score.Hubs++; break;
                case HubKind.RedTower: score.Jumps++; break;
                case HubKind.Barrier: score.Barriers++; break;
                case HubKind.Main: score.MainHub++; MainHubDown = true; break;
            }
            if (who == 0) Score = score; else partners[who - 1].Score = score;
            var pos = hub.transform.position;
            // UFOs vanish without the ground explosion.
            if (hub.Kind != HubKind.Ufo) GameEffects.At("undercity\\ob_h_uc_00001a_01_explo", pos);
            // The explosion on the car plays only when the driver did it.
            if (who == 0 && car) GameEffects.Attach("undercity\\explo_car_center", car.transform, Vector3.zero, true);
            // Partner kills play a different, quieter sound.
            AudioLibrary.PlaySfx(who == 0 ? "sfx/SID_HUV_EXPLOSION" : "sfx/SID_HIT_HUV1", who == 0 ? 1f : 0.35f);
            if (hub.Kind == HubKind.Main) Hud.Flash(true, 2.5f);
            else if (who == 0) Hud.Flash(false, 1.2f);
            // The object goes a moment later; Alive is already false, so the hub no longer counts.
            Destroy(hub.gameObject, 0.05f);
            // Losing the last barrier removes the shield from every main hub.
            if (hub.Kind == HubKind.Barrier && AliveCount(HubKind.Barrier) == 0)
                foreach (var m in hubs.Where(h => h && h.Kind == HubKind.Main))
                {
                    m.Shielded = false;
                    var shield = m.transform.Find("Shield");
                    if (shield) Destroy(shield.gameObject);
                }
            // Once 80 towers and red towers are down in the hubs phase, the third hurry alert
            // plays, once per run.
            if (Phase == State.Hubs && !hurry3 && HubTotal - AliveCount(HubKind.Tower, HubKind.RedTower) >= 80)
            { hurry3 = true; Alert("UC_Hurry3"); }
            UpdateHud();
        }
    }
}
