using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Entrance to the Undercity. Places the gate model at the city's entrance
    /// position, and driving onto it opens `UC_Enter` with Yes / What is the
    /// Undercity? / No. Yes leads to the fee page and then either enters the
    /// Undercity offline or requests an online party.
    /// </summary>
    public sealed class UndercityEntrance : MonoBehaviour
    {
        public static UndercityEntrance Instance { get; private set; }
        public CitySession Session;
        public UndercityData.Layout Layout { get; private set; }
        public string City;
        public float Radius = 25f;
        public int AiPartners = 3;

        GameObject gate;
        bool armed = true, talking;

        public bool DialogOpen => MissionUi.ScriptOpen && talking;

        public static UndercityEntrance Attach(CitySession session, string city)
        {
            if (!session) return null;
            UndercityData.Layout layout = UndercityData.For(city);
            if (layout == null) return null;
            // Reuse an existing component on the session so attaching again never stacks a second
            // entrance.
            UndercityEntrance e; if (!session.TryGetComponent(out e)) e = session.gameObject.AddComponent<UndercityEntrance>();
            e.Session = session; e.City = city; e.Layout = layout;
            // Re-arm on every attach so a fresh city can prompt immediately.
            e.armed = true;
            e.PlaceGate();
            Instance = e;
            return e;
        }

        void PlaceGate()
        {
            // Remove the previous gate first, or re-attaching would leave a duplicate model in the
            // world.
            if (gate) Destroy(gate);
            GameFileSystem fs = DriftCityData.Files;
            if (fs == null || !fs.Exists("effects\\undercity\\uc_gate.nif")) return;
            try {
                gate = new NifSceneBuilder { LogErrors = false }.Load("effects\\undercity\\uc_gate.nif", null);
                gate.name = "Undercity Gate";
                // Colliders are stripped so the gate never blocks the car driving onto it.
                foreach (Collider col in gate.GetComponentsInChildren<Collider>()) Destroy(col);
                // Drop the gate onto the road at the entrance position and parent it to the
                // host city's world so it goes away with the city.
                Vector3 at = Layout.Entrance.Position;
                // Flush pending transform changes so the raycast sees the city's current geometry.
                Physics.SyncTransforms();
                // Casts from 40 above down 120, so ground up to 80 below the stored position is
                // found; all layers, triggers ignored. On a miss the raw position is kept.
                if (Physics.Raycast(at + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 120f,
                        -1, QueryTriggerInteraction.Ignore))
                    at = hit.point;
                gate.transform.position = at;
                if (Session && Session.Traffic && Session.Traffic.transform.parent)
                    gate.transform.SetParent(Session.Traffic.transform.parent, true);
            } catch (Exception ex) { Debug.LogWarning("Undercity gate: " + ex.Message); }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (gate) Destroy(gate);
            // Close the prompt window so it does not outlive the entrance.
            if (talking) MissionUi.CloseScript();
        }

        /// <summary>Opens the entrance prompt when the player drives within Radius of the
        /// entrance; it re-arms once the player is more than 2.4 × Radius away.</summary>
        void Update()
        {
            GameFlow flow = GameFlow.Instance;
            DriftCar player = flow ? flow.PlayerCar : null;
            if (!player || Layout == null) return;
            // Already in an UNDERCITY stage — do not re-trigger from inside it.
            if (UndercityStage.Active || UndercityParty.Pending) return;
            // Throttle: this scans every visit frame once a city is attached.
            if (Time.unscaledTime < nextCheck) return;
            // Unscaled time keeps the check running while the game's time scale is slowed or zero;
            // at most four checks per second.
            nextCheck = Time.unscaledTime + 0.25f;
            float d = MissionPosts.Flat(player.transform.position, Layout.Entrance.Position);
            // Hysteresis: with Radius 25 the prompt opens inside 25 but re-arms only beyond 60.
            // Also clears a stale talking flag if the window was closed elsewhere.
            if (d > Radius * 2.4f) { armed = true; if (talking && !MissionUi.ScriptOpen) talking = false; }
            if (!armed || talking) return;
            if (d > Radius) return;                         // far away — no prompt at all
            if (GameFlow.MissionActive || flow.MenuOpen) return;
            // Disarm before opening so one approach produces only one prompt.
            armed = false;
            Open();
        }
        float nextCheck;

        public void Open()
        {
            UndercityData.Message m = UndercityData.Text("UC_Enter");
            // Set before showing the window so its close callback can reset it.
            talking = true;
            NuiView w = MissionUi.Script(ToScript(m), m.Name ?? "Undercity Admin Tatiana", true,
                null, delegate { talking = false; });
            if (!w) { talking = false; return; }
            // UC_Enter's response plate is Yes / What is the Undercity? / No.
            // Yes -> the fee page; What is the Undercity -> UC_Intro; No closes the script window.
            w.SetVisible("ID_QUESTDIALOG_ACCEPT", false);
            w.SetVisible("ID_QUESTDIALOG_UCACCEPT", true);
            w.SetVisible("ID_QUESTDIALOG_WHATISUC", true);
            w.SetVisible("ID_QUESTDIALOG_DENY", true);
            UiManager ui = UiManager.Instance;
            ui.On("ID_QUESTDIALOG_WHATISUC", delegate { Intro(); });
            ui.On("ID_QUESTDIALOG_UCACCEPT", delegate { Fee(); });
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE", 1f);
        }

        void Intro()
        {
            UndercityData.Message m = UndercityData.Text("UC_Intro");
            // Closing the explanation returns to the entrance prompt.
            MissionUi.Script(ToScript(m), m.Name ?? "Undercity Admin Tatiana", false, null, delegate { Open(); });
        }

        void Fee()
        {
            UndercityData.Message m = UndercityData.Text("UC_NeedMito");
            MissionUi.Script(MissionText.Printf(ToScript(m), UndercityData.FeeFor(City)),
                m.Name ?? "Undercity Admin Tatiana", true,
                delegate
                {
                    // The fee window is closed before either the error or the entry starts.
                    MissionUi.CloseScript();
                    PlayerProfile p = PlayerProfile.Current;
                    // No profile counts as not enough to pay.
                    if (p == null || p.Mito < UndercityData.FeeFor(City))
                    {
                        UndercityData.Message e = UndercityData.Text("UC_Err_NeedMito");
                        MissionUi.Script(ToScript(e), e.Name ?? "Undercity Admin Tatiana", false,
                            null, delegate { talking = false; });
                        return;
                    }
                    talking = false;
                    if (Social.SocialNet.Online) RequestOnline();
                    else Enter();
                },
                delegate { talking = false; });
        }

        /// <summary>Map marker for the entrance while not inside the Undercity.</summary>
        public List<MissionMarkers.Marker> Markers()
        {
            List<MissionMarkers.Marker> list = new List<MissionMarkers.Marker>();
            if (Layout?.Entrance != null && !UndercityStage.Active)
                list.Add(new MissionMarkers.Marker
                {
                    Icon = "ID_MINIMAP_ICON_UCENTRY", Position = Layout.Entrance.Position, Label = "Undercity"
                });
            return list;
        }

        public string LastError { get; private set; }

        public void RequestOnline()
        {
            string fail = UndercityParty.CheckParty(City);
            if (fail != null) { ShowError(fail); return; }
            UndercityParty.Request(City, delegate(string key, string text)
            {
                // A null key means there is nothing to show.
                if (key == null) return;
                // UC_ keys name message entries; anything else is shown as plain text.
                if (key.StartsWith("UC_")) ShowError(key);
                else UiPopup.Message(text, null);
            });
        }

        /// <summary>Shows a UC_Err_* message with a single dismiss.</summary>
        public void ShowError(string key)
        {
            UndercityData.Message m = UndercityData.Text(key);
            LastError = key;
            talking = true;
            MissionUi.Script(ToScript(m), m.Name ?? "Undercity Admin Tatiana", false, null, delegate { talking = false; });
        }

        public UndercityStage Enter(float timeScale = 1f)
        {
            // Returns the running stage instead of starting a second one.
            if (UndercityStage.Active || !Session) return UndercityStage.Active;
            // An active chase is removed before the stage begins.
            if (ChaseMission.Active) Destroy(ChaseMission.Active.gameObject);
            return UndercityStage.Begin(Session, AiPartners, timeScale);
        }

        /// <summary>
        /// Renders a parsed message through our tag vocabulary (the reference script text format).
        /// Pages (<next>) survive as page breaks.
        /// </summary>
        static string ToScript(UndercityData.Message m)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(m.Image)) parts.Add("<pimg " + m.Image + ">");
            if (!string.IsNullOrEmpty(m.Name)) parts.Add("<name " + m.Name + ">");
            for (int p = 0; p < m.Pages.Count; p++)
            {
                // The page break goes only between pages, so two one-line pages give "<text
                // a><next><text b>" after any image and name tags.
                if (p > 0) parts.Add("<next>");
                parts.AddRange(m.Pages[p].Select(l => "<text " + l + ">"));
            }
            return string.Join("", parts);
        }
    }
}
