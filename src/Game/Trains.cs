using System;
using System.Collections.Generic;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The MRT. Every train runs its own slice of trainpath.chpath, phase-locked to the wall clock,
    /// and is drawn as a set of real MRT cars built from c_t_5_mrt.nif — nothing is created or
    /// destroyed as time passes, so every client sees the same trains.
    /// </summary>
    public sealed class Trains : MonoBehaviour
    {
        public Transform Player;

        public IReadOnlyList<Train> All => trains;

        /// <summary>
        /// The options panel's view-distance choice, which maps to how far away trains fade in.
        /// </summary>
        public static int ViewOption
        {
            // A positive override wins. Zero or a negative value clears it and falls back to the
            // options panel's range.
            get { return viewOverride > 0 ? viewOverride : GameOptions.VisibleRange; }
            set { viewOverride = value; }
        }
        static int viewOverride;

        public sealed class Train
        {
            public int Line;
            public int Index;
            public GameObject Root;
            public Rigidbody[] Cars;
            public float Position;
            public float Speed;
            public bool Stopped;
            public bool Visible;
        }

        public readonly List<TrainSchedule> Lines = new List<TrainSchedule>();
        readonly List<Train> trains = new List<Train>();
        GameObject carTemplate;
        Vector3 carHalf = new Vector3(1.2f, 1.5f, 7.6f);
        Vector3 carCentre;

        public static Trains Attach(CitySession session, string city) =>
            Attach(city, session ? session.Car.transform : null, session ? session.transform : null);

        /// <summary>
        /// Loads the city's train paths and signals and builds its trains under the given parent.
        /// </summary>
        public static Trains Attach(string city, Transform player, Transform parent)
        {
            var files = DriftCityData.Files;
            string pathFile = city + @"\path\trainpath.chpath";
            string signalFile = city + @"\path\trainpath.signal";
            // No data files or no path file means no Trains object at all, so callers must handle
            // null.
            if (files == null || !files.Exists(pathFile)) return null;         // most cities have none

            List<TimedPath> timed = ChPathFile.Parse(files.Read(pathFile));
            // The signal file is optional. Lines beyond the parsed signal lists get null signals.
            List<List<PathSignal>> signals = files.Exists(signalFile)
                ? SignalFile.Parse(files.Read(signalFile))
                : new List<List<PathSignal>>();
            // An empty path file also returns null, before any GameObject is created.
            if (timed.Count == 0) return null;

            var host = new GameObject("Trains");
            if (parent) host.transform.SetParent(parent, false);
            var trains = host.AddComponent<Trains>();
            trains.Player = player;
            for (int p = 0; p < timed.Count; p++)
                trains.Lines.Add(new TrainSchedule(timed[p], p < signals.Count ? signals[p] : null));
            trains.Build();
            Debug.Log($"Drift City: {timed.Count} train paths in {city}, {trains.trains.Count} trains");
            return trains;
        }

        void Build()
        {
            // The real MRT car. Without it the service ran on invisible rails.
            const string mrt = @"vehicle\traffic\c_t_5_mrt.nif";
            var shell = new GameObject("Train Template");
            shell.transform.SetParent(transform, false);
            // The template stays under an inactive shell so it never draws or collides itself.
            // Each clone is activated on its own.
            shell.SetActive(false);
            try
            {
                carTemplate = new NifSceneBuilder { LogErrors = false }.Load(mrt, shell.transform);
                // Renderers only report bounds while active, so the shell is briefly activated to
                // measure them.
                shell.SetActive(true);
                var rs = carTemplate.GetComponentsInChildren<Renderer>();
                if (rs.Length > 0)
                {
                    // Renderer bounds are world-space boxes. Their union sizes the collider, and
                    // the centre is brought back into the template's local space. With no
                    // renderers, or a failed load, the default box and a zero centre are kept.
                    Bounds b = rs[0].bounds;
                    foreach (var r in rs) b.Encapsulate(r.bounds);
                    carHalf = b.extents;
                    carCentre = carTemplate.transform.InverseTransformPoint(b.center);
                }
            }
            catch (Exception e) { Debug.LogWarning("train model: " + e.Message); }
            shell.SetActive(false);

            // The fleet is fixed when built: 3 trains per line, 6 cars each. For example, 4 lines
            // give 12 trains and 72 bodies, and none are added or removed later.
            for (int line = 0; line < Lines.Count; line++)
            for (int slot = 0; slot < 3; slot++)
            {
                var tr = new Train { Line = line, Index = slot, Root = new GameObject($"Train {line}.{slot}") };
                tr.Root.transform.SetParent(transform, false);
                tr.Cars = new Rigidbody[6];
                for (int c = 0; c < tr.Cars.Length; c++)
                {
                    GameObject car = carTemplate
                        ? UnityEngine.Object.Instantiate(carTemplate, tr.Root.transform)
                        : new GameObject();
                    car.name = $"MRT car {c}";
                    car.transform.SetParent(tr.Root.transform, false);
                    car.SetActive(true);
                    Rigidbody body = car.AddComponent<Rigidbody>();
                    // Kinematic bodies follow MovePosition and push cars aside without being
                    // pushed back.
                    body.isKinematic = true;                                   // on rails
                    body.interpolation = RigidbodyInterpolation.Interpolate;
                    body.mass = 30000f;
                    var box = car.AddComponent<BoxCollider>();
                    box.center = carCentre;
                    box.size = carHalf * 2f;
                    tr.Cars[c] = body;
                }
                // Trains start hidden. FixedUpdate shows them, and snaps them into place, once
                // they are in range.
                tr.Root.SetActive(false);
                trains.Add(tr);
            }
        }

        /// <summary>
        /// Everybody's clock: Unix time in milliseconds, wrapped every 36 000 seconds.
        /// </summary>
        public static float Clock => (float)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 36_000_000L / 1000d);

        /// <summary>
        /// Tests and tutorial wind it; the wall clock is 36 000 seconds long. Null in the running
        /// game, so nobody's train ever diverges from everybody else's clock.
        /// </summary>
        public static float? ClockOverride;
        /// <summary>
        /// Both the tests and the live game read this, so an override moves every train.
        /// </summary>
        public static float Now => ClockOverride ?? Clock;

        void FixedUpdate()
        {
            float t = Now;
            // Without a camera this falls back to the player. With neither, every distance is 0.
            var cam = Camera.main ? Camera.main.transform : Player;
            // Each step of the panel's view range is 200 units.
            float thisRange = ViewOption * 200f;
            foreach (var tr in trains)
            {
                TrainSchedule line = Lines[tr.Line];
                tr.Position = line.Position(tr.Index, t, out tr.Speed, out tr.Stopped);
                Vector3 at = DriftCityData.ToUnity(line.Path.Sample(tr.Position, out var _));
                float d = cam ? Vector3.Distance(cam.position, at) : 0f;
                // Out of range the train isn't drawn at all, not just faded out.
                bool show = 8f * 18f + d <= thisRange;
                // On becoming visible the train is teleported first, so interpolation doesn't
                // sweep it from its last shown spot.
                if (show != tr.Visible) { tr.Visible = show; tr.Root.SetActive(show); if (show) Place(tr, line, true); }
                if (show) Place(tr, line, false);
            }
        }

        void Place(Train tr, TrainSchedule line, bool snap)
        {
            for (int c = 0; c < tr.Cars.Length; c++)
            {
                // Each car trails the previous one by 12 × 0.036 = 0.432 path units, so car 5 is
                // 2.16 behind. Near the path start the trailing cars are clamped to 0 and pile up
                // there.
                float pos = Mathf.Max(0f, tr.Position - c * 12f * 0.036f);
                var p = DriftCityData.ToUnity(line.Path.Sample(pos, out var dir));
                var forward = DriftCityData.ToUnity(dir);
                // LookRotation needs a non-zero direction.
                if (forward.sqrMagnitude < 1e-6f) forward = Vector3.forward;
                var rot = Quaternion.LookRotation(forward.normalized, Vector3.up);
                var body = tr.Cars[c];
                // Setting both the transform and the body keeps interpolation from blending from
                // the old pose.
                if (snap) { body.transform.SetPositionAndRotation(p, rot); body.position = p; body.rotation = rot; }
                else { body.MovePosition(p); body.MoveRotation(rot); }
            }
        }
    }
}
