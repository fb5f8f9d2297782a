/*
 * Runs the Mission Battle PVP variant. The static class holds the chosen mode, the collect and hit
 * counters and the one active run. The chat command sets the mode, online only after the server
 * confirms it. Begin ends any earlier run and creates a MissionBattleRun object, which places
 * objects along the track line. Each frame its Update checks the car's distance to each object and
 * calls Hit, which reports back through Count and refreshes the HUD label. End destroys the run.
 */
using System;
using System.Collections.Generic;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DriftCity.Game
{
    /// Mission Battle: a PVP variant that lays objects along the race line,
    /// the first at 150 m and then every 90 m. Driving within 3.5 m of a pickup
    /// collects it for a boost; hitting a rock slows the car and caps its boost
    /// for 2 s.
    public static class PvpMissionBattle
    {
        /// <summary>
        /// These values index ModeText, and Set clamps the mode to Off..Rock, so ModeText[Mode]
        /// stays in range.
        /// </summary>
        public const int Off = 0, On = 1, Ufo = 2, Ring = 3, Rock = 4;
        public static readonly string[] ModeText =
            { "MissionBattle Off", "MissionBattle On", "MissionBattle On(UFO)", "MissionBattle On(Ring)", "MissionBattle On(Rock)" };
        /// <summary>
        /// FirstAt and Spacing are distances summed along the race line. Reach is a horizontal
        /// radius. InkSeconds is how long a rock hit caps the boost.
        /// </summary>
        public const float Spacing = 90f, FirstAt = 150f, Reach = 3.5f, InkSeconds = 2f;
        public static int Mode;
        /// <summary>
        /// Only one run exists at a time, because Begin calls End before it builds a new one.
        /// </summary>
        static MissionBattleRun run;
        public static int Collected { get; private set; }
        public static int Hits { get; private set; }
        public static int ObjectCount => run ? run.Objects.Count : 0;
        public static MissionBattleRun Run => run;

        public static string LastText { get; private set; }
        public static (int accel, int speed, int crash, int boost) FixedStats => Pvp.RealMatchStats();

        // Chat command "/missionbattle <on> [class]"; online it is confirmed through race.gm first.
        public static bool ChatCommand(string line)
        {
            // "/missionbattle" is 14 characters long, so Substring(14) leaves only the arguments
            // after the command word.
            line = (line ?? "").Trim(); if (!line.StartsWith("/missionbattle", StringComparison.OrdinalIgnoreCase)) return false;
            var a = line.Substring(14).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int on = a.Length > 0 && int.TryParse(a[0], out var v) ? v : 0;
            int cls = a.Length > 1 && int.TryParse(a[1], out var c) ? c : 0;
            // Missing or non-numeric arguments read as 0, so a bare "/missionbattle" turns the
            // mode off. For example, "/missionbattle 1 2" gives on=1 and cls=2, which is Ring (3);
            // any class other than 1 to 3 gives plain On.
            int mode = on == 0 ? Off : cls == 3 ? Rock : cls == 2 ? Ring : cls == 1 ? Ufo : On;
            // Online, the mode is applied only when the reply has ok set; otherwise text 10745 is
            // shown. The command counts as handled either way.
            if (Net.OnlineSession.Active)
                Net.OnlineSession.Instance.Net.Request("race.gm", new Dictionary<string, object>
                    { ["op"] = "missionbattle", ["mode"] = mode }, r =>
                {
                    if (Net.MiniJson.B(r, "ok")) Set(mode);
                    else Net.ChatBox.System(MissionText.Get("10745"));
                });
            else Set(mode);
            return true;
        }

        public static void Set(int mode)
        {
            Mode = Mathf.Clamp(mode, Off, Rock);
            LastText = ModeText[Mode]; Net.ChatBox.System(LastText);
        }

        public static string Refusal(PvpRoom room)
        {
            // Returns null, meaning no refusal, unless the room has a mission above 0 and the
            // player is in a party.
            if (room == null || room.Mission <= 0 || !Social.PartyWindow.InParty) return null;
            return MissionText.Get("11480");
        }

        /// The kind and model of the i-th object of a mode: UFO, ring and rock
        /// modes use one model each; otherwise every fourth object is a rock and
        /// the rest alternate between two pickups.
        public static (int kind, string nif) ObjectFor(int mode, int i) => mode switch
        {
            2 => (1, @"effects\undercity\ufo.nif"),
            3 => (1, @"game\pvp\t_ob_00012.nif"),
            4 => (4, @"game\pvp\traffic_rock.nif"),
            _ => i % 4 == 3 ? (4, @"game\pvp\t_ob_event_03.nif")
                 : (1, (i % 2 == 0 ? @"game\pvp\t_ob_event_01.nif" : @"game\pvp\t_ob_event_02.nif")),
        };

        /// Spawn the objects along this track's line (at least 20 points and a
        /// mode above Off are needed).
        public static MissionBattleRun Begin(RaceTrack track, int mode, int seed, DriftCar car)
        {
            // End runs first so the previous run's objects and label are destroyed even when no
            // new run starts.
            End();
            if (track == null || track.Line.Count < 20 || mode <= 0) return null;
            // The counters are reset only when a run really starts; an early return leaves the old
            // counts.
            Collected = Hits = 0;
            run = new GameObject("Mission Battle").AddComponent<MissionBattleRun>();
            run.Build(track, mode, car);
            return run;
        }
        public static void End()
        {
            if (run) Object.Destroy(run.gameObject);
            run = null;
        }
        internal static void Count(bool collected) { if (collected) Collected++; else Hits++; }
    }

    /// One Mission Battle run: builds the objects and the HUD label, spins UFOs,
    /// detects the car touching objects and brings collected pickups back on
    /// the next lap.
    public sealed class MissionBattleRun : MonoBehaviour
    {
        /// <summary>
        /// Down marks a rock that has been hit and stays set. GoneLap is the lap a pickup was
        /// collected on, and -1 while it is available.
        /// </summary>
        public sealed class Obj { public GameObject Go; public bool Down; public int Kind; public Vector3 Pos; public int GoneLap = -1; }
        public readonly List<Obj> Objects = new List<Obj>();
        public int Mode { get; private set; }
        /// <summary>
        /// inkLeft counts down the boost cap, and a savedBoost of -1 means no cap value is held.
        /// </summary>
        DriftCar car; Rigidbody body; RaceTrack track; float inkLeft, savedBoost = -1f; int lap, lastIndex; Text label;

        internal void Build(RaceTrack t, int mode, DriftCar c)
        {
            track = t; Mode = mode; car = c; body = c ? c.GetComponent<Rigidbody>() : null;
            // acc is the distance driven along the line so far, and at is the distance where the
            // next object goes.
            var l = t.Line; float acc = 0f, at = PvpMissionBattle.FirstAt; int idx = 0;
            for (int i = 1; i < l.Count; i++)
            {
                acc += Vector3.Distance(l[i - 1], l[i]);
                if (acc < at) continue;
                // Placement stops 40 m before the track's end. Since at grows by one Spacing per
                // object, a long segment still places only one object.
                if (acc > t.Length - 40f) break;
                at += PvpMissionBattle.Spacing;
                // The heading uses the neighbouring points and wraps at the line's end. A
                // near-zero heading skips this slot, but at has already moved on.
                var fwd = l[(i + 1) % l.Count] - l[i - 1]; fwd.y = 0f; if (fwd.sqrMagnitude < 1e-4f) continue; fwd.Normalize();
                var lat = Vector3.Cross(Vector3.up, fwd);
                // The side offset cycles through -3, 0 and +3 m: idx 0 gives -3, 1 gives 0, 2
                // gives +3, and 3 gives -3 again.
                float side = (idx % 3 - 1) * 3f;
                var (kind, nif) = PvpMissionBattle.ObjectFor(mode, idx);
                // The stored Pos is this ground point 0.8 m lower, without the UFO lift added in
                // Make.
                var p = RaceMission.Ground(l[i] + lat * side) - Vector3.up * 0.8f;
                var go = Make(nif, kind, p, fwd);
                Objects.Add(new Obj { Go = go, Kind = kind, Pos = p }); idx++;
            }
            if (c) BuildLabel();
        }

        GameObject Make(string nif, int kind, Vector3 p, Vector3 dir)
        {
            GameObject go = null;
            // A load failure is swallowed and falls back to a primitive.
            if (DriftCityData.Files != null && DriftCityData.Files.Exists(nif))
                try { go = new NifSceneBuilder { LogErrors = false }.Load(nif, transform); } catch { go = null; }
            if (!go) // fallback keeps invalid/missing assets non-colliding too.
            {
                go = GameObject.CreatePrimitive(kind == PvpMissionBattle.Rock ? PrimitiveType.Cube : PrimitiveType.Sphere);
                Object.Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(transform, false);
                go.transform.localScale = Vector3.one * 1.5f;
            }
            // All colliders are disabled so objects never block the car physically; touching is
            // found only by the distance test in Update.
            foreach (var col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
            // In UFO mode the objects float 2.5 m up; otherwise they sit on the ground.
            go.transform.SetPositionAndRotation(p + Vector3.up * (Mode == PvpMissionBattle.Ufo ? 2.5f : 0f), Quaternion.LookRotation(dir, Vector3.up));
            return go;
        }

        void BuildLabel()
        {
            var ui = UiManager.Instance; if (!ui) return;
            var rt = NuiView.NewRect("Mission Battle HUD", ui.Root);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -96f); rt.sizeDelta = new Vector2(420f, 28f);
            label = rt.gameObject.AddComponent<Text>(); label.font = UiAssets.Font("Verdana 16", out _, out _); label.fontSize = 16;
            label.fontStyle = FontStyle.Bold; label.alignment = TextAnchor.MiddleCenter; label.raycastTarget = false; label.color = new Color(1f, .85f, .2f);
            rt.gameObject.AddComponent<Outline>().effectColor = Color.black; Refresh();
        }

        void Refresh()
        {
            if (!label) return;
            // The total shown counts only non-rock objects, since rocks cannot be collected.
            int kept = Objects.FindAll(o => o.Kind != PvpMissionBattle.Rock).Count;
            label.text = $"{PvpMissionBattle.ModeText[Mathf.Clamp(Mode, 0, 4)].Replace("MissionBattle", "Mission Battle")}   {PvpMissionBattle.Collected} / {kept}"
                         + (PvpMissionBattle.Hits > 0 ? $"   Hits {PvpMissionBattle.Hits}" : "");
        }

        void Update()
        {
            // UFOs spin at 90 degrees per second about world up while they are available.
            foreach (var o in Objects)
                if (o.Go && !o.Down && o.GoneLap < 0 && Mode == PvpMissionBattle.Ufo)
                    o.Go.transform.Rotate(0f, 90f * Time.deltaTime, 0f, Space.World);
            if (!car) return;
            int near = RaceMission.NearestOnLine(track.Line, car.transform.position, lastIndex);
            // Crossing the start is detected when the previous nearest index was in the last 20%
            // of the line and the new one is in the first 20%. For example, with 100 points, 85
            // followed by 3 counts as a new lap.
            if (lastIndex > track.Line.Count * 0.8f && near < track.Line.Count * 0.2f)
            {
                lap++;   // a new lap brings the collected pickups back
                foreach (var o in Objects)
                    if (o.GoneLap >= 0 && o.GoneLap < lap && o.Go) { o.GoneLap = -1; o.Go.SetActive(true); }
            }
            lastIndex = near;
            var at = car.transform.position;
            foreach (var o in Objects)
            {
                // Rocks already hit and pickups already collected are skipped, so each triggers
                // only once while it is out.
                if (!o.Go || o.Down || o.GoneLap >= 0) continue;
                var d = o.Pos - at; d.y = 0f;
                // Only the horizontal distance counts, so the UFO height does not matter.
                if (d.sqrMagnitude <= PvpMissionBattle.Reach * PvpMissionBattle.Reach) Hit(o);
            }
            if (inkLeft > 0f)
            {
                inkLeft -= Time.deltaTime;
                // The boost is held at the value saved at the hit, so any gain during the cap is
                // discarded.
                if (savedBoost >= 0f) car.BoostGauge = Mathf.Min(car.BoostGauge, savedBoost);
                if (inkLeft <= 0f) savedBoost = -1f;
            }
        }

        public void Hit(Obj o)
        {
            if (o.Kind == PvpMissionBattle.Rock)
            {
                PvpMissionBattle.Count(false);
                GameEffects.Screen("t_ob_event_04", 0f);
                if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_UFOCRASH", 1f);
                // Hitting a rock holds the boost gauge down for InkSeconds and slows the car.
                if (inkLeft < 1f) { inkLeft = PvpMissionBattle.InkSeconds; savedBoost = car ? car.BoostGauge : -1f; }
                // Each rock hit cuts the car's speed by 40%.
                if (body) body.linearVelocity *= 0.6f;
                o.Down = true; var f = car ? car.transform.forward : Vector3.forward; f.y = 0f;
                // The rock is tipped over toward the car's horizontal forward direction and sunk
                // 0.4 m.
                o.Go.transform.rotation = Quaternion.FromToRotation(Vector3.up, f.sqrMagnitude > .01f ? f.normalized : Vector3.forward) * o.Go.transform.rotation;
                o.Go.transform.position -= Vector3.up * .4f;
            }
            else
            {
                PvpMissionBattle.Count(true);
                if (GameEffects.Sounds) AudioLibrary.PlaySfx(Mode == PvpMissionBattle.Ufo ? "sfx/SID_UFO" : "sfx/SID_GETITEM", 1f);
                // A pickup adds 0.25 to the boost gauge, capped at 1.
                if (car) car.BoostGauge = Mathf.Min(1f, car.BoostGauge + .25f);
                // The pickup comes back once lap grows past this value.
                o.GoneLap = lap;
                o.Go.SetActive(false);
            }
            Refresh();
        }

        /// <summary>
        /// The label lives under the UI root rather than under this object, so it has to be
        /// destroyed here.
        /// </summary>
        void OnDestroy() { if (label) Destroy(label.gameObject); }
    }
}
