/*
 * Lets a spectating player leave the watched-driver view and race their own car from the watched
 * driver's current spot on the track, then puts them back. PvpGhost is the static coordinator:
 * BeginRace resets per-race state, and Draw runs while spectating to show or hide the join dialog
 * and react to the G key. Join checks permission, spends a channel ticket when that is the only
 * grant, and creates a GhostRunner; Exit tears the runner down and restores spectating.
 * GhostRunner counts laps along the track line, decides the win against the watched driver and
 * pays the reward. Its End undoes the collision changes and moves the car back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DriftCity.Game
{
    /// <summary>
    /// Mid-race spectator battle. This takes control only after you request it.
    /// </summary>
    public static class PvpGhost
    {
        public const int JoinDialog = 2000000;
        public const int ExitDialog = 2010000;
        public const string PassItem = "ch_ghostpass";
        public const int PassItemId = 10825;
        /// <summary>
        /// Seconds a finished runner keeps going before it exits on its own.
        /// </summary>
        public const float AfterFinish = 3f;

        private static DriftCity.UI.NuiView joinView, exitView;
        private static GhostRunner runner;
        /// <summary>
        /// Set from BeginRace's replayTicket and checked by Allowed as one of the permissions.
        /// </summary>
        private static bool ticket;
        /// <summary>
        /// Set on the first join of a race, which keeps Allowed true for the rest of that race.
        /// Because Join checks it, a channel ticket is never spent twice in one race.
        /// </summary>
        private static bool usedThisRace;
        /// <summary>
        /// UI manager whose events are already registered, so Hook adds the button handlers only
        /// once per manager instance.
        /// </summary>
        private static DriftCity.UI.UiManager hooked;

        public static string LastText { get; private set; }
        /// <summary>
        /// Uses Unity's bool conversion, so a destroyed runner also reads as inactive.
        /// </summary>
        public static bool Active => runner;
        public static GhostRunner Runner => runner;
        public static DriftCity.UI.NuiView JoinView => joinView;
        public static DriftCity.UI.NuiView ExitView => exitView;
        public static bool ForceAllowed;

        public static void BeginRace(bool replayTicket)
        {
            // A silent exit first, so a battle left over from the previous race is torn down
            // without a chat message.
            Exit(null, true);
            ticket = replayTicket;
            usedThisRace = false;
            ChannelTicket = null;
            ticketChannel = -1;
        }

        /// <summary>
        /// Allows a ghost channel (0-19 = Ch01-20) for this race. One race = one battle, so the
        /// ticket is per-race rather than per spectated driver.
        /// </summary>
        public static string ChannelTicket { get; private set; }

        public static void SetChannelTicket(int channel)
        {
            // Maps index 0..19 to an item name with a two-digit one-based suffix, so channel 4
            // gives "ch_ghost_05". Any other index clears the ticket.
            ChannelTicket = channel >= 0 && channel < 20
                ? string.Format("ch_ghost_{0:00}", channel + 1)
                : null;
            ticketChannel = channel;
        }

        /// <summary>
        /// Raw channel index sent in the "crew.ghost" request when the ticket is spent. BeginRace
        /// resets it to -1.
        /// </summary>
        private static int ticketChannel = -1;

        private static bool HasChannelTicket(PlayerProfile p)
            => p != null && ChannelTicket != null && p.Count(ChannelTicket) > 0;

        /// <summary>
        /// A pass counts whether it is held under its item name or under its numeric item id.
        /// </summary>
        public static bool HasPass(PlayerProfile p)
            => p != null && (p.Count(PassItem) > 0 || p.ItemCount(PassItemId) > 0);

        /// <summary>
        /// The channel ticket is the last grant checked, and Join spends it only when none of the
        /// earlier grants apply.
        /// </summary>
        public static bool Allowed => ForceAllowed || usedThisRace || ticket || HasPass(PlayerProfile.Current)
            || HasChannelTicket(PlayerProfile.Current);

        private static void Hook(DriftCity.UI.UiManager ui)
        {
            // ReferenceEquals compares instances, so a replacement UI manager gets its own
            // handlers.
            if (ReferenceEquals(hooked, ui)) return;
            hooked = ui;
            ui.On("ID_PVP_GHOSTJOIN", _ => JoinWatched());
            ui.On("ID_PVP_GHOSTEXIT", _ => Exit("11195"));
        }

        public static void Draw(DriftCity.UI.NuiView viewing, PvpSpectate.Driver? watched, bool raceRunning, RectTransform watchedRow)
        {
            var ui = DriftCity.UI.UiManager.Instance;
            if (!ui) return;
            Hook(ui);

            // The offer needs an active viewing panel, a watched driver whose car exists and who
            // has not finished, a running race, no battle in progress, and permission.
            bool offer = viewing && viewing.gameObject.activeSelf && watched != null && watched.Value.Car && !watched.Value.Done
                         && raceRunning && !Active && Allowed;
            if (!offer)
            {
                Close(ref joinView);
                return;
            }

            // Opened lazily and reused across frames until Close clears it.
            if (!joinView) joinView = ui.Open(JoinDialog);
            if (!joinView) return;

            var g = joinView.Control("ID_PVP_GHOSTJOIN");
            if (g && watchedRow)
            {
                // Keeps the button's x and z but moves it to the watched driver's row height.
                var p = g.transform; p.position = new Vector3(p.position.x, watchedRow.position.y, p.position.z);
            }

            var k = Keyboard.current;
            // The G shortcut is ignored while a text input has focus, so typing in chat does not
            // start a battle.
            if (k != null && k.gKey.wasPressedThisFrame && !ChatFocused())
                JoinWatched();
        }

        private static bool ChatFocused()
        {
            var selected = UnityEngine.EventSystems.EventSystem.current
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                : null;
            // True only when the selected object exists and carries an InputField.
            return selected && selected.GetComponent<UnityEngine.UI.InputField>();
        }

        private static void JoinWatched()
        {
            var rows = PvpSpectate.Order;
            int selected = PvpSpectate.Selected;
            // An out-of-range selection, including an empty list, shows the refusal text instead
            // of joining.
            if (selected < 0 || selected >= rows.Count) { Say("11196"); return; }
            Join(rows[selected], PvpSpectate.WatchedTrack);
        }

        public static bool Join(PvpSpectate.Driver original, RaceTrack track)
        {
            var player = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            // Any failed precondition shows text "11196" and returns false without changing state.
            if (Active || !player || track == null || !original.Car || original.Done || !Allowed)
            {
                Say("11196");
                return false;
            }

            var profile = PlayerProfile.Current;
            // Channel ticket: spend one now (single-race use).
            if (!usedThisRace && !ForceAllowed && !ticket && !HasPass(profile) && HasChannelTicket(profile))
            {
                // The server request goes out only when online and its reply is ignored. The local
                // item count drops by one in either case.
                if (DriftCity.Net.OnlineSession.Active)
                    DriftCity.Net.OnlineSession.Instance.Net.Request("crew.ghost",
                        new System.Collections.Generic.Dictionary<string, object> { ["channel"] = ticketChannel },
                        _ => { });
                profile.Give(ChannelTicket, -1);
            }
            // Setting this before the runner exists means rejoining later in the race needs no
            // further grant.
            usedThisRace = true;
            Close(ref joinView);
            // The runner lives on its own GameObject, which Exit destroys.
            runner = new GameObject("Ghost Battle").AddComponent<GhostRunner>();
            runner.Begin(player, original, track);
            var ui = DriftCity.UI.UiManager.Instance;
            if (ui) exitView = ui.Open(ExitDialog);
            // The spectating panel stays hidden for the battle, and Exit shows it again.
            if (PvpSpectate.ViewingView) PvpSpectate.ViewingView.gameObject.SetActive(false);
            Say("11194");
            return true;
        }

        public static void Exit(string text, bool silent = false)
        {
            // Both dialogs close even when no battle is running, so Exit also works as a UI reset.
            Close(ref exitView);
            Close(ref joinView);
            if (!runner) return;
            var host = runner;
            // Cleared before teardown, so Active already reads false while End runs.
            runner = null;
            // End restores collisions and moves the car back before its object is destroyed.
            host.End();
            UnityEngine.Object.Destroy(host.gameObject);
            if (PvpSpectate.ViewingView) PvpSpectate.ViewingView.gameObject.SetActive(true);
            PvpSpectate.ResumeWatching();
            // A message is shown only when the exit is not silent and a text key was given.
            if (!silent && text != null) Say(text);
        }

        private static void Say(string key)
        {
            string text = Pvp.Text(key);
            // A missing lookup, or one that returns the key unchanged, falls back to built-in
            // English for the four known keys. Any other key is shown as it is.
            if (string.IsNullOrWhiteSpace(text) || text == key)
                text = key switch
                {
                    "11194" => "You've entered the Ghost Battle.\nIf you win the battle with selected user, Mito and EXP will be rewarded.",
                    "11195" => "You've exited the Ghost Battle.",
                    "11196" => "You cannot join the Ghost Battle at this time.\nPlease try again later.",
                    "11200" => "Selected Ghost User has been disconnected. Moving back to the lobby.",
                    _ => key
                };
            // LastText keeps the line breaks, while the chat copies get spaces instead.
            LastText = text;
            DriftCity.Net.ChatBox.System(text.Replace("\n", " "));
            PvpChat.System(text.Replace("\n", " "));
        }

        private static void Close(ref DriftCity.UI.NuiView v)
        {
            // Closes through UiManager when one exists and otherwise destroys the object. The
            // reference is nulled either way.
            if (v)
            {
                if (DriftCity.UI.UiManager.Instance) DriftCity.UI.UiManager.Instance.Close(v);
                else UnityEngine.Object.Destroy(v.gameObject);
            }
            v = null;
        }
    }

    /// <summary>
    /// Added by Join, which calls Begin once. PvpGhost.Exit calls End and then destroys it.
    /// </summary>
    public sealed class GhostRunner : MonoBehaviour
    {
        public string Original { get; private set; }
        /// <summary>
        /// finishedAt stays -1 until Finish stores the clock time.
        /// </summary>
        public bool Finished => finishedAt >= 0;
        public bool Won { get; private set; }
        public int Lap => lap;
        public float Clock => clock;
        public DriftCar Car => car;

        private DriftCar car;
        /// <summary>
        /// Car pose and control flag captured in Begin and restored in End.
        /// </summary>
        private Vector3 savedPos;
        private Quaternion savedRot;
        private bool savedExternal;
        private RaceTrack track;
        /// <summary>
        /// lap is zero-based; index is the track-line point nearest the car on the previous frame.
        /// </summary>
        private int lap, index;
        /// <summary>
        /// Set once the car passes the middle of the line and required before a lap can count, so
        /// jittering across the start line does not count laps.
        /// </summary>
        private bool half;
        private float clock, finishedAt = -1;
        /// <summary>
        /// Collider pairs with collisions turned off, turned back on in End.
        /// </summary>
        private readonly List<(Collider, Collider)> ignored = new();

        internal void Begin(DriftCar c, PvpSpectate.Driver original, RaceTrack t)
        {
            car = c; track = t; Original = original.Name;
            savedPos = c.transform.position; savedRot = c.transform.rotation; savedExternal = c.ExternalControl;
            int n = Mathf.Max(1, t.Line.Count);
            // The car starts at the line point nearest the watched car, searching from point 0.
            index = RaceMission.NearestOnLine(t.Line, original.Car.position, 0);
            // Starts on the watched driver's lap, taken from the race fraction. With fraction 0.55
            // and 3 laps this is floor(1.65), which is 1, the second lap. A fraction of 1 gives 3,
            // which the clamp turns into 2. The small epsilon lifts values that sit just under a
            // whole lap.
            int startLap = Mathf.FloorToInt(Mathf.Clamp01(original.Fraction) * t.Laps + 0.0001f);
            lap = Mathf.Clamp(startLap, 0, Mathf.Max(0, t.Laps - 1));
            // Starting past the middle arms half, so the first crossing of the start line counts.
            half = index > n * .5f;

            var ownBody = c.GetComponent<Rigidbody>();
            Vector3 targetVelocity = Vector3.zero;
            var originalBody = original.Car.GetComponent<Rigidbody>();
            // Matches the watched car's speed from its physics body when that body is not
            // kinematic, otherwise from the replay recording at the replay clock, otherwise zero.
            if (originalBody && !originalBody.isKinematic)
                targetVelocity = originalBody.linearVelocity;
            else if (PvpReplay.Current)
            {
                var ghost = PvpReplay.Current.Recording.Cars.FirstOrDefault(x => x.Name == original.Name);
                if (ghost != null) targetVelocity = ghost.Velocity(PvpReplay.Current.Clock);
            }
            // Lifted 0.3 units and keeping only the yaw, so the car lands upright.
            RaceMission.Teleport(c, original.Car.position + Vector3.up * .3f,
                Quaternion.Euler(0, original.Car.eulerAngles.y, 0));
            if (ownBody) ownBody.linearVelocity = targetVelocity;
            if (DriftCity.Net.OnlineSession.Active && DriftCity.Net.OnlineSession.Instance)
                DriftCity.Net.OnlineSession.Instance.MarkTeleport();
            // Cleared here and set back to true in Finish and in End.
            c.ExternalControl = false;

            // Includes inactive child colliders.
            var own = c.GetComponentsInChildren<Collider>(true);
            foreach (var other in PvpSpectate.Order)
            {
                // Skips drivers without a car and the player's own car.
                if (!other.Car || other.Car == c.transform) continue;
                foreach (var oc in other.Car.GetComponentsInChildren<Collider>(true))
                    foreach (var mc in own)
                    {
                        // Every collider pair is recorded, so End can re-enable exactly what was
                        // turned off.
                        Physics.IgnoreCollision(mc, oc, true);
                        ignored.Add((mc, oc));
                    }
            }

            var camera = PvpCameraRig.Instance;
            if (camera) camera.Release();
        }

        private void Update()
        {
            // A destroyed car ends the battle silently.
            if (!car) { PvpGhost.Exit(null, true); return; }
            clock += Time.deltaTime;

            var keys = Keyboard.current;
            // Escape exits unless a popup is open.
            if (keys != null && keys.escapeKey.wasPressedThisFrame && !DriftCity.UI.UiPopup.IsOpen)
            {
                PvpGhost.Exit("11195");
                return;
            }

            var rows = PvpSpectate.Order;
            int originalIndex = rows.FindIndex(d => d.Name == Original);
            // Before finishing, losing the watched driver or their car ends the battle with text
            // "11200".
            if ((originalIndex < 0 || !rows[originalIndex].Car) && !Finished)
            {
                PvpGhost.Exit("11200");
                return;
            }
            bool originalFinished = originalIndex >= 0 && rows[originalIndex].Done;
            if (Finished)
            {
                // After finishing, the runner only waits AfterFinish seconds and then exits.
                if (clock - finishedAt >= PvpGhost.AfterFinish) PvpGhost.Exit("11195");
                return;
            }

            int count = track.Line.Count;
            // Searches from the previous index so the nearest point follows the car forward.
            int next = RaceMission.NearestOnLine(track.Line, car.transform.position, index);
            // Reaching the 40-60% band of the line arms the lap count.
            if (next > count * .4f && next < count * .6f) half = true;
            // A lap counts on a jump from the last 20% of the line to the first 20% after the
            // middle was reached. With 100 points, index 85 and next 3 add a lap.
            if (index > count * .8f && next < count * .2f && half)
            {
                half = false;
                lap++;
                // Completing the last lap wins only if the watched driver had not finished as of
                // this frame.
                if (lap >= track.Laps) { Finish(!originalFinished); return; }
                // LapEffect receives a one-based lap number.
                RaceMission.LapEffect(lap + 1, track.Laps);
            }
            else if (index < count * .2f && next > count * .8f && lap > 0)
            {
                // Crossing the start backwards takes a lap off and re-arms half, so driving
                // forward again counts it once more.
                lap--; half = true;
            }
            index = next;

            // When the watched driver finishes first, the battle is lost.
            if (originalFinished) Finish(false);
        }

        /// <summary>
        /// Looked up once; stays null if DriftCar has no non-public instance method with this name.
        /// </summary>
        private static readonly MethodInfo respawn = typeof(DriftCar).GetMethod("Respawn",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Moves the car through its own respawn path, falling back to a teleport.</summary>
        private static void Warp(DriftCar c, Vector3 pos, Quaternion rot)
        {
            // While the respawn method runs, RespawnOverride returns a point half a unit below the
            // target. The old override is always restored. An exception falls back to a plain
            // teleport.
            if (respawn == null) { RaceMission.Teleport(c, pos, rot); return; }
            var old = c.RespawnOverride;
            c.RespawnOverride = () => (pos - Vector3.up * .5f, rot);
            try { respawn.Invoke(c, null); }
            catch { RaceMission.Teleport(c, pos, rot); }
            finally { c.RespawnOverride = old; }
        }

        public void ForceFinish()
        {
            // Does nothing once finished. Otherwise the player wins if the watched driver is not
            // done.
            if (Finished) return;
            bool originalDone = PvpSpectate.Order.FirstOrDefault(d => d.Name == Original).Done;
            Finish(!originalDone);
        }

        private void Finish(bool won)
        {
            // Stores the finish time, records the result and sets ExternalControl back to true. A
            // loss stops after the finish effect.
            finishedAt = clock; Won = won; car.ExternalControl = true;
            GameEffects.RaceFinished(won, false, 0);
            if (!won) return;
            var p = PlayerProfile.Current;
            if (p == null) return;
            // Reports a first-place result with zero best lap for the track's city and arena 5.
            var fields = new Dictionary<string, object> { ["place"] = 1, ["bestLap"] = 0.0, ["city"] = track.City, ["arena"] = 5 };
            Progress.Reward("race", fields, () =>
            {
                // EXP and Mito come from Pvp.Reward for place 1. Level-ups are counted as the
                // level change after AddExp.
                var (exp, mito) = Pvp.Reward(p.Level, 1, 5);
                int before = p.Level;
                p.AddExp(exp); p.Mito += mito;
                return new Progress.Result { Ok = true, Exp = exp, Mito = mito, LevelUps = p.Level - before };
            }, r =>
            {
                // A chat line is posted only when the result reports success.
                if (r.Ok)
                    DriftCity.Net.ChatBox.System(string.Format("Ghost Battle won: EXP +{0}, Mito +{1}", r.Exp, r.Mito));
            });
        }

        internal void End()
        {
            foreach (var (a, b) in ignored)
                if (a && b) Physics.IgnoreCollision(a, b, false);
            ignored.Clear();
            if (!car) return;
            // Returns the car to where it stood before the battle, through the respawn path or a
            // teleport.
            Warp(car, savedPos, savedRot);
            if (DriftCity.Net.OnlineSession.Active && DriftCity.Net.OnlineSession.Instance)
                DriftCity.Net.OnlineSession.Instance.MarkTeleport();
            car.ExternalControl = true;
        }
    }
}
