using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using static DriftCity.DriftCityData;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Everything a network-race spectator sees: the ready-to-start flyover, the start pan taken
    /// from tracks\&lt;city&gt;\&lt;track&gt;\camera.nif, the goal camera that cuts in, and the spectator
    /// cameras while someone else is still racing.</summary>
    public sealed class PvpCameraRig : MonoBehaviour
    {
        public static PvpCameraRig Instance { get; private set; }
        public enum Mode { None, Ready, Start, GoalIn, Watch }

        /// <summary>Current binding on Main Camera, or None when the game camera is running.</summary>
        public Mode Current { get; private set; }
        /// <summary>True once the start pan has finished, so the car may be released.</summary>
        public bool StartDone { get; private set; }
        /// <summary>Spectator view index into <see cref="Views"/>.</summary>
        public int View { get; private set; }

        public static readonly string[] Views =
            { "NORMAL", "TPVIEW", "TOPVIEW", "QUARTER", "SIDE", "FPVIEW" };

        // ---------------------------------------------------------------- ownership

        Camera cam;
        ChaseCamera chase;
        float savedFov;
        bool owns;

        /// <summary>Convert a horizontal 4:3 field of view to the vertical degrees Unity expects, so the
        /// widescreen display does not see more than a 4:3 one would.</summary>
        public static float VerticalFov(float horizontal)
        {
            // 0.75 is the 4:3 height-to-width ratio. Example: 60 horizontal gives 2·atan(0.75·tan
            // 30°) ≈ 46.8 vertical.
            return 2f * Mathf.Atan(0.75f * Mathf.Tan(horizontal * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
        }

        public static PvpCameraRig Ensure()
        {
            // Unity's bool check also treats a destroyed rig as missing.
            if (Instance) return Instance;
            Instance = new GameObject("PvP Cameras").AddComponent<PvpCameraRig>();
            return Instance;
        }

        void OnDestroy()
        {
            // Destroying the rig gives the camera back to ChaseCamera.
            Release();
            if (Instance == this) Instance = null;
            DestroyStart();
        }

        void Take()
        {
            cam = Camera.main;
            if (!cam) return;
            // The FOV is saved only on the first Take, so switching between modes keeps the value
            // that Release restores.
            if (!owns) { savedFov = cam.fieldOfView; owns = true; }
            chase = cam.GetComponent<ChaseCamera>();
            // The chase script is disabled so it does not overwrite the pose set here.
            if (chase) chase.enabled = false;
        }

        public void Release()
        {
            Current = Mode.None;
            // Current is reset even when the camera was never taken.
            if (!owns) return;
            owns = false;
            // 60 is used when no usable FOV was saved.
            if (cam) cam.fieldOfView = savedFov > 1f ? savedFov : 60f;
            if (chase) chase.enabled = true;
        }

        // ---------------------------------------------------------------- ready-to-start

        RaceTrack track;
        int slotA, slotB;
        float dist;
        bool reverse;

        /// <summary>The flyover: moves between two start grid slots while the countdown runs, swapping
        /// ends when it reaches the far side.  The last two slots of an 8- or 16-driver grid are used.</summary>
        public void BeginReady(RaceTrack t, int drivers)
        {
            Take();
            track = t;
            dist = 0;
            reverse = false;
            // Grids of 8 or fewer use slots 6 and 7, otherwise slots 14 and 15.
            if (drivers <= 8) { slotA = 6; slotB = 7; }
            else { slotA = 14; slotB = 15; }
            Current = Mode.Ready;
            if (cam) cam.fieldOfView = VerticalFov(60);
        }

        void UpdateReady(float dt)
        {
            if (track == null || !cam) return;
            Vector3 a = RaceMission.Ground(RaceMission.GridSlot(track, reverse ? slotB : slotA));
            Vector3 b = RaceMission.Ground(RaceMission.GridSlot(track, reverse ? slotA : slotB)) - a;
            b.y = 0;
            // The floor of 1 avoids dividing by zero when both slots sit at the same spot.
            float L = Mathf.Max(1, b.magnitude);
            Vector3 d = b / L;
            // The camera moves 3 units per second. Slots 9 apart take 3 s per leg.
            dist += 3f * dt;
            if (dist > L) { dist = 0; reverse = !reverse; }
            Vector3 fwd = -TrackForward(track);
            Vector3 m = a + d * dist;
            // Multiplying d by -1 after the ends swap keeps the sideways offset in the same world
            // direction, so the camera stays on one side of the grid.
            Vector3 pos = m + (d * (reverse ? -1f : 1f) + fwd) * 7f + Vector3.up * 7f;
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(m + Vector3.up - pos, Vector3.up);
        }

        internal static Vector3 TrackForward(RaceTrack t)
        {
            // Line needs at least one point. With a single point f is zero and the result is
            // Vector3.forward.
            Vector3 f = t.Line[Mathf.Min(3, t.Line.Count - 1)] - t.Line[0];
            f.y = 0;
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
        }

        // ---------------------------------------------------------------- start pan

        GameObject startNif;
        Transform startNode;
        List<NifAnimator.Channel> channels;
        float startLength;
        float startTime;
        bool backwards;

        /// <summary>Load tracks\&lt;city&gt;\&lt;track&gt;\camera.nif and drive its camera path, twice: forward,
        /// then back seven times faster, after which the car is let go.  Returns false when the file cannot
        /// be loaded or holds no usable camera path.</summary>
        public bool BeginStart(RaceTrack t)
        {
            // The previous camera.nif is destroyed before another is loaded.
            DestroyStart();
            StartDone = false;
            if (t == null) return false;
            string p = t.Dir + @"\camera.nif";
            if (!DriftCityData.Files.Exists(p)) return false;
            try
            {
                startNif = new NifSceneBuilder { LogErrors = false }.Load(p);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Drift City: " + p + ": " + e.Message);
                return false;
            }
            if (!startNif) return false;
            startNif.name = "pvpstart " + t.Dir;
            // Only the camera path is wanted; the file's geometry stays hidden.
            foreach (var r in startNif.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // The animators are disabled and their channels driven from ApplyStart.
            channels = new List<NifAnimator.Channel>();
            foreach (var a in startNif.GetComponentsInChildren<NifAnimator>(true))
            {
                a.enabled = false;
                channels.AddRange(a.Channels);
            }
            var transformChannels = channels.OfType<NifAnimator.TransformChannel>().Where(c => c.Target).ToList();
            // The node is chosen in this order: an animated target named Cam*, then any node named
            // Cam*, then the first animated target.
            startNode = transformChannels.Select(c => c.Target).FirstOrDefault(x => x.name.StartsWith("Cam", StringComparison.OrdinalIgnoreCase))
                        ?? startNif.GetComponentsInChildren<Transform>(true)
                                   .FirstOrDefault(x => x.name.StartsWith("Cam", StringComparison.OrdinalIgnoreCase))
                        ?? transformChannels.Select(c => c.Target).FirstOrDefault();
            // The pan lasts until the latest channel stops. Paths of 0.1 s or less are rejected.
            startLength = channels.Count > 0 ? channels.Max(c => c.Stop) : 0;
            // Failing before Take leaves Main Camera and ChaseCamera untouched.
            if (!startNode || startLength <= 0.1f) { DestroyStart(); return false; }
            Take();
            startTime = 0;
            backwards = false;
            Current = Mode.Start;
            if (cam) cam.fieldOfView = VerticalFov(45);
            // The pose is applied at once so the first frame already shows the start of the path.
            ApplyStart();
            return true;
        }

        /// <summary>Forward length plus the return leg, for sizing the fade that hides the cut back to the
        /// game camera.</summary>
        public float StartSeconds => startLength * (1f + 1f / 7f);

        void UpdateStart(float dt)
        {
            // If the path node is gone, the car is released at once.
            if (!startNode) { StartDone = true; return; }
            if (!backwards)
            {
                startTime += dt;
                if (startTime >= startLength) { startTime = startLength; backwards = true; }
            }
            else
            {
                // The return leg runs seven times faster. Example: a 7 s pan returns in 1 s, which
                // matches StartSeconds.
                startTime -= 7f * dt;
                // StartDone is set but Current stays Start, so the camera holds the pose at time 0
                // until another mode is begun.
                if (startTime <= 0) { startTime = 0; StartDone = true; }
            }
            ApplyStart();
        }

        void ApplyStart()
        {
            if (channels == null || !cam) return;
            foreach (var c in channels) c.Apply(startTime);
            cam.transform.position = startNode.position;
            // The node's negative X axis becomes the view direction and its Z axis the up vector.
            cam.transform.rotation = Quaternion.LookRotation(-startNode.right, startNode.forward);
        }

        void DestroyStart()
        {
            if (startNif) Destroy(startNif);
            startNif = null;
            startNode = null;
            channels = null;
        }

        // ---------------------------------------------------------------- goal camera

        /// <summary>Fixed goal cameras, read from init\camera_gi.dat, one "city_track x y z x y z" per line
        /// (camera position and target).</summary>
        static Dictionary<string, (Vector3, Vector3)> goalCams;

        public static bool GoalCamera(RaceTrack t, out Vector3 pos, out Vector3 target)
        {
            pos = target = Vector3.zero;
            if (t == null) return false;
            // The file is parsed once. A failed read leaves an empty dictionary that is not
            // refilled.
            if (goalCams == null)
            {
                goalCams = new Dictionary<string, (Vector3, Vector3)>(StringComparer.OrdinalIgnoreCase);
                // init\camera_gi.dat: "key x y z x y z" per line, file y and z swapped.
                try
                {
                    foreach (var ln in Cp949.Decode(Files.Read(@"init\camera_gi.dat")).Split('\n'))
                    {
                        var f = ln.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length < 7) continue;
                        var v = new float[6];
                        bool ok = true;
                        for (int i = 0; i < 6; i++)
                            ok &= float.TryParse(f[i + 1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out v[i]);
                        // One bad number drops the whole line. A later line with the same key
                        // overwrites an earlier one.
                        if (ok)
                            goalCams[f[0]] = (new Vector3(v[0], v[2], v[1]), new Vector3(v[3], v[5], v[4]));
                    }
                }
                catch (Exception e) { Debug.LogWarning("Drift City: camera_gi.dat: " + e.Message); }
            }
            // Any other city falls back to "T". Example: koinonia with track X looks up "K_X".
            string city = t.City == "moonpalace" ? "M" : t.City == "koinonia" ? "K" : t.City == "cras" ? "C"
                        : t.City == "oros" ? "O" : "T";
            if (!goalCams.TryGetValue(city + "_" + t.Track, out var gc)) return false;
            pos = gc.Item1;
            target = gc.Item2;
            return true;
        }

        Vector3 giPos, giTarget;
        float giUntil;
        Mode afterGoal;

        /// <summary>Cut to the goal camera for a few seconds after our own finish, then return: to the
        /// spectator view if other drivers are still racing, otherwise to the game camera.</summary>
        public bool BeginGoalIn(RaceTrack t, float seconds)
        {
            if (!GoalCamera(t, out giPos, out giTarget)) return false;
            // A repeated goal call keeps the mode from before the first one, rather than returning
            // to GoalIn.
            if (Current != Mode.GoalIn) afterGoal = Current;
            Take();
            Current = Mode.GoalIn;
            giUntil = Time.time + seconds;
            if (cam) cam.fieldOfView = VerticalFov(60);
            return true;
        }
        // ---------------------------------------------------------------- spectator

        public Transform WatchTarget;
        float autoSwitch;
        List<Vector3> spots = new List<Vector3>();

        /// <summary>Follow another driver.  Camera spots from the track's spotcam.nxt ("id x z y" per line)
        /// serve the NORMAL view: the nearest spot within 80 units of the car, facing the car.  When there is
        /// none, the external presets are used, switching between them every few seconds.</summary>
        public void BeginWatch(Transform target, RaceTrack t)
        {
            Take();
            WatchTarget = target;
            Current = Mode.Watch;
            // Spots are cleared even when no file is read, so a previous track's spots never carry
            // over.
            spots.Clear();
            if (t != null)
            {
                try
                {
                    string path = t.Dir + @"\spotcam.nxt";
                    if (Files.Exists(path))
                    {
                        foreach (var ln in Cp949.Decode(Files.Read(path)).Split('\n'))
                        {
                            var f = ln.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            // The file order is x z y, stored here as Vector3(x, y, z).
                            if (f.Length >= 4
                                && float.TryParse(f[1], System.Globalization.NumberStyles.Float,
                                                  System.Globalization.CultureInfo.InvariantCulture, out float x)
                                && float.TryParse(f[2], System.Globalization.NumberStyles.Float,
                                                  System.Globalization.CultureInfo.InvariantCulture, out float z)
                                && float.TryParse(f[3], System.Globalization.NumberStyles.Float,
                                                  System.Globalization.CultureInfo.InvariantCulture, out float y))
                                spots.Add(new Vector3(x, y, z));
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("Drift City: spotcam.nxt: " + e.Message); }
            }
        }

        public void CycleView(int dir)
        {
            // The second modulo makes a negative step wrap. Example: View 0 with dir -1 gives (-1
            // % 6 + 6) % 6 = 5.
            View = ((View + dir) % Views.Length + Views.Length) % Views.Length;
            autoSwitch = 0;
        }

        public void SetView(int v)
        {
            View = Mathf.Clamp(v, 0, Views.Length - 1);
            autoSwitch = 0;
        }

        //          external presets { x look-ahead, y distance behind (sign = side of look-ahead), z height }
        static readonly Vector3[] External =
        {
            new Vector3(30f, 5.5f, 1.85f),
            new Vector3(30f, 5.5f, 1.85f),
            new Vector3(10f, 8.0f, 3.0f),
            new Vector3(20f, 16f, 6f),
            new Vector3(-20f, -16f, 6f),
            new Vector3(30f, 3f, 2f),
            new Vector3(-30f, -4f, 2f)
        };

        int autoPreset = 3;

        void UpdateWatch(float dt)
        {
            if (!cam || !WatchTarget) return;
            Transform t = WatchTarget;
            Vector3 fwd = t.forward;
            fwd.y = 0;
            // A car pointing straight up or down has no horizontal heading, so a fixed one is
            // used.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            if (View == 5)
            {
                // FPVIEW: the driver's eye, roughly 1.3 units up and ahead of the car's centre.
                cam.fieldOfView = VerticalFov(45);
                cam.transform.position = t.position + Vector3.up * 1.3f + fwd * 0.6f;
                cam.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                return;
            }
            // View 0 takes the nearest spotcam.nxt spot inside the car's 80-unit cutoff.
            int ext;
            if (View == 0)
            {
                // Squared distances are compared against 80² = 6400.
                var near = spots.Where(s => (s - t.position).sqrMagnitude < 80f * 80f)
                                .OrderBy(s => (s - t.position).sqrMagnitude).Cast<Vector3?>().FirstOrDefault();
                if (near != null)
                {
                    cam.fieldOfView = VerticalFov(60);
                    cam.transform.position = near.Value + Vector3.up * 2f;
                    cam.transform.rotation = Quaternion.LookRotation(t.position + Vector3.up - cam.transform.position, Vector3.up);
                    return;
                }
                // autoswitch: changes between presets every few seconds
                autoSwitch -= dt;
                // autoSwitch starts at 0, so the first frame without a near spot picks a preset at
                // once.
                if (autoSwitch <= 0f)
                {
                    int n;
                    // Range(1, 7) yields 1 to 6, so preset 0 is never auto-picked and the same
                    // preset never repeats twice running.
                    do { n = UnityEngine.Random.Range(1, 7); } while (n == autoPreset);
                    autoPreset = n;
                    autoSwitch = 6f;
                }
                ext = autoPreset;
            }
            else
            {
                // TPVIEW/TOPVIEW/QUARTER/SIDE map to presets 3/2/1/4
                ext = View == 1 ? 3 : View == 2 ? 2 : View == 3 ? 1 : 4;
            }
            // The clamp keeps ext inside the preset table.
            Vector3 p = External[Mathf.Clamp(ext, 0, External.Length - 1)];
            cam.fieldOfView = VerticalFov(60);
            // Position behind the car by the preset distance and raised by its height; the target leads the
            // car by a tenth of the look-ahead, capped at 12.
            Vector3 want = t.position - fwd * p.y + Vector3.up * p.z;
            // Exponential smoothing does not depend on frame rate. At 60 fps about 9.5% of the
            // remaining gap closes per frame.
            cam.transform.position = Vector3.Lerp(cam.transform.position, want,
                1f - Mathf.Exp(-6f * dt));
            // Example: preset 3 (20, 16, 6) aims min(20, 12)·0.1 = 1.2 ahead. Preset 4 has a
            // negative y, so the camera sits 16 ahead of the car and aims 1.2 behind it.
            Vector3 ta = t.position + fwd * (Mathf.Sign(p.y) * Mathf.Min(Mathf.Abs(p.x), 12f) * 0.1f) + Vector3.up;
            cam.transform.rotation = Quaternion.LookRotation(ta - cam.transform.position, Vector3.up);
        }

        // ---------------------------------------------------------------- main

        void LateUpdate()
        {
            // LateUpdate runs after every Update this frame, so the pose set here is the last one
            // applied.
            float dt = Time.deltaTime;
            switch (Current)
            {
                case Mode.Ready: UpdateReady(dt); break;
                case Mode.Start: UpdateStart(dt); break;
                case Mode.Watch: UpdateWatch(dt); break;
                case Mode.GoalIn:
                    if (cam)
                    {
                        cam.transform.position = giPos;
                        cam.transform.rotation = Quaternion.LookRotation(giTarget - giPos, Vector3.up);
                    }
                    if (Time.time >= giUntil)
                    {
                        // Watch resumes only if it was the mode before the goal and its target
                        // still exists. Otherwise the FOV and ChaseCamera are restored.
                        if (afterGoal == Mode.Watch && WatchTarget) Current = Mode.Watch;
                        else Release();
                    }
                    break;
            }
        }
    }
}
