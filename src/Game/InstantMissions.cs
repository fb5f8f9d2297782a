using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // Quick timed missions: a call screen offers one, TAB accepts, progress counts up to the row's target
    // while a countdown runs. Done in time pays the row's Exp/Mito; running out or giving up just stops it.
    public sealed class InstantMissions : MonoBehaviour
    {
        public const int DescId = 1790000;       // instantmission_desc.nui -- shown when a mission starts
        public const int ConfirmId = 1800000;    // instantmission_confirm.nui -- reward box and give up
        public const int CallId = 860000;        // msgbox.nui
        // Kinds that can be tracked offline: combo counters, HUV arrests and battle races entered.
        public static readonly string[] OfflineKinds = { "knife", "combo", "Arrest_HUV", "battle" };
        int lastCombo = -1;
        public float OfferInterval = 150f;       // re-offer spacing while none is active
        public float FirstOffer = 90f;           // and the first one after the city loads
        public float OfferTimeout = 15f;         // call hangs up itself after this long
        public float DescSeconds = 8f;           // how long the description panel stays up
        public CitySession Session;

        InstantRow row;          // active one
        InstantRow offered;      // on the call screen
        bool running;
        float offerTimer, offerAge, descTimer;
        NuiView call, desc;
        int lastHuv, lastRaces;

        public static InstantMissions Instance { get; private set; }
        public InstantRow Current => running ? row : null;
        public int Achieved { get; private set; }
        public float TimeLeft { get; private set; }

        // The mission service lives on the session object.
        public static InstantMissions Attach(CitySession session, string city)
        {
            if (!session) return null;
            // An existing component is reused, so attaching twice never adds a second one.
            if (!session.TryGetComponent(out InstantMissions im)) im = session.gameObject.AddComponent<InstantMissions>();
            im.Session = session;
            // The first offer waits FirstOffer, not OfferInterval.
            im.offerTimer = im.FirstOffer;
            Instance = im;
            return im;
        }

        /// <summary>
        /// Clear the static only if it still points here, so a newer instance keeps it.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; CloseCall(); Stop(); }

        // Instant rows whose kind can be tracked offline, that fit the level and have a target.
        public static List<InstantRow> Eligible(int level)
        {
            List<InstantRow> offline = InstantRow.All.Where(r =>
                r.Type == "instant" && OfflineKinds.Contains(r.Kind) && r.FitsLevel(level) && r.Count > 0).ToList();
            // Prefer the City category, fall back to all of them.
            var city = offline.Where(r => r.Category == "City").ToList();
            // If no City row qualifies, offer any offline row.
            return city.Count > 0 ? city : offline;
        }

        // Start one -- null picks at random from what this level qualifies for.
        // Shows the call screen; nothing is in progress until the player answers.
        public bool Offer(InstantRow r = null)
        {
            if (running) return false;
            if (r == null)
            {
                List<InstantRow> pool = Eligible(PlayerProfile.Current?.Level ?? 1);
                if (pool.Count == 0) return false;
                r = pool[Random.Range(0, pool.Count)];
            }
            offered = r;
            offerAge = 0;
            // Both callbacks drop the call reference. Accepting starts whatever is still in
            // offered.
            call = MissionUi.CallMission(() => { call = null; Begin(offered); }, () => { call = null; offered = null; });
            // This is false when the call view failed to open.
            return call;
        }

        void CloseCall() { if (call && UiManager.Instance) UiManager.Instance.Close(call); call = null; }

        // Never pop a call while something else owns the screen: a mission, a menu, another call.
        bool Busy()
        {
            GameFlow gf = GameFlow.Instance;
            if (GameFlow.MissionActive || ChaseMission.Active || DeliveryService.Active || PatrolMission.Active
                || gf && gf.MenuOpen || RushTime.Joined || VirtualChase.Active || AutoDrive.Active
                || ChaseScreens.OfferView || MissionUi.ScriptOpen || DeliveryService.BoardOpen
                || UiManager.Instance && (UiManager.Instance.Find(CallId) || UiManager.Instance.Find(4400000)))
                return true;
            return false;
        }

        public void Begin(InstantRow r)
        {
            if (r == null) return;
            CloseCall();
            row = r;
            running = true;
            Achieved = 0;
            // 0 = untimed
            TimeLeft = r.Minutes > 0 ? r.Minutes * 60f : 0f;
            PlayerProfile p = PlayerProfile.Current;
            lastHuv = p?.HuvCaught ?? 0; lastRaces = p?.RacesEntered ?? 0; lastCombo = -1;
            ChatBox.System(MissionText.Get("10122", r.Title));
            ShowDesc();
            UpdateTracker();
        }

        // The description panel closes itself after DescSeconds (see Update).
        void ShowDesc()
        {
            UiManager ui = UiManager.Instance;
            if (desc) ui.Close(desc);
            desc = ui.Open(DescId);
            if (!desc) return;
            // Title + the row's text + reward lines.
            List<ScriptPage> pages = NpcScript.Parse((row.Ment ?? "").Replace("<sub_text", "<text"));
            string body = string.Join(" ", pages.SelectMany(pg => pg.Lines)).Replace("$name", PlayerProfile.Current?.Name ?? "Driver");
            desc.SetText("ID_INSTANTMISSION_DESC_TEXT", row.Title + (body.Length > 0 ? "\n" + body : ""));
            int lvl = PlayerProfile.Current?.Level ?? 1;
            desc.SetText("ID_INSTANTMISSION_DESC_NUMBER1ST", MissionText.Printf("%d Exp", row.ExpFor(lvl)));
            desc.SetText("ID_INSTANTMISSION_DESC_NUMBER2ND", MissionText.Printf("%d Mito", row.MitoFor(lvl)));
            descTimer = DescSeconds;
        }

        string ProgressText() =>
            MissionText.Get("10461", Mathf.Min(Achieved, row.Count), row.Count)
            + (TimeLeft > 0 ? $"  {(int)(TimeLeft / 60)}:{(int)(TimeLeft % 60):00}" : "");

        void UpdateTracker()
        {
            if (!running) { MissionTracker.Remove(this); return; }
            MissionTracker.Set(this, GameTables.Text("11870"), row.Title, ProgressText(), ShowConfirm);
        }

        // instantmission_confirm.nui -- reward box + the give-up button.
        public void ShowConfirm()
        {
            if (!running) return;
            UiManager ui = UiManager.Instance;
            if (desc) { ui.Close(desc); desc = null; }
            // Close an already open confirm box first so two never stack.
            NuiView open = ui.Find(ConfirmId);
            if (open) ui.Close(open);
            NuiView c = ui.Open(ConfirmId);
            if (!c) return;
            int level = PlayerProfile.Current?.Level ?? 1;
            c.SetText("ID_INSTANTMISSION_CONFIRM_TEXT", row.Title + "\n" + ProgressText());
            c.SetText("ID_INSTANTMISSION_CONFIRM_NUMBER1ST", MissionText.Printf("%d Exp", row.ExpFor(level)));
            c.SetText("ID_INSTANTMISSION_CONFIRM_NUMBER2ND", MissionText.Printf("%d Mito", row.MitoFor(level)));
            ui.On("ID_INSTANTMISSION_CONFIRM_CLOSE", view => ui.Close(view));
            ui.On("ID_INSTANTMISSION_CONFIRM_FORGIVE", view => MissionUi.Confirm(MissionText.Get("10194", new object[0]), delegate { ui.Close(view); GiveUp(); }, null));
        }

        // Called by the game's own systems. amount matters because a counter can rise by several inside one frame.
        public void Report(string kind, int amount = 1)
        {
            // Only a positive amount of the active row's kind counts.
            if (!running || amount <= 0 || row.Kind != kind) return;
            Achieved += amount;
            // Complete on reaching or passing the target. Otherwise just refresh the tracker.
            if (Achieved >= row.Count) Complete();
            else UpdateTracker();
        }

        void Update()
        {
            if (call)
            {
                offerAge += Time.deltaTime;
                if (MissionUi.TabPressed())
                {
                    UiSounds.Click();
                    call.Click("ID_INSTANTMISSION_TABBUTTON");
                }
                else if (offerAge > OfferTimeout)
                {
                    // skipping the call isn't a failure
                    CloseCall(); offered = null;
                }
            }
            if (desc)
            {
                descTimer -= Time.deltaTime;
                if (descTimer <= 0) { UiManager.Instance?.Close(desc); desc = null; }
            }
            if (!running)
            {
                // The offer countdown pauses while a call is up, the screen is busy, or there is
                // no player car.
                if (call || Busy() || !GameFlow.Instance || !GameFlow.Instance.PlayerCar) return;
                offerTimer -= Time.deltaTime;
                // The timer is reset before Offer, so an offer that is refused, such as one with
                // an empty pool, waits a full interval.
                if (offerTimer <= 0) { offerTimer = OfferInterval; Offer(); }
                return;
            }
            // An untimed mission (TimeLeft 0) never counts down and never fails.
            if (TimeLeft > 0)
            {
                float was = TimeLeft;
                TimeLeft -= Time.deltaTime;
                if (TimeLeft <= 0) Fail();
                else if (Mathf.FloorToInt(was) != Mathf.FloorToInt(TimeLeft)) UpdateTracker();
            }
        }

        // Progress comes from the player's counters: HUV arrests, battle races entered,
        // and combo chains finished (the local DriftCombo component).
        void LateUpdate()
        {
            if (!running) return;
            PlayerProfile p = PlayerProfile.Current;
            if (p != null)
            {
                // Report can finish the mission, so return once running drops. A counter that
                // stayed the same or fell only moves the baseline and adds no progress.
                if (p.HuvCaught > lastHuv) { int d = p.HuvCaught - lastHuv; lastHuv = p.HuvCaught; Report("Arrest_HUV", d); if (!running) return; }
                else lastHuv = p.HuvCaught;
                if (p.RacesEntered > lastRaces) { int d = p.RacesEntered - lastRaces; lastRaces = p.RacesEntered; Report("battle", d); if (!running) return; }
                else lastRaces = p.RacesEntered;
            }
            DriftCombo dc = GameFlow.Instance ? GameFlow.Instance.GetComponent<DriftCombo>() : null;
            if (!dc) return;           // no combo component present: the combo kinds stay idle
            int count = dc.Count;
            // The first frame after Begin only records a baseline, so combos finished before the
            // mission never count. A lower count means the chain restarted, so it only rebases.
            if (lastCombo < 0 || count < lastCombo) { lastCombo = count; return; }
            if (count > lastCombo)
            {
                // knife only counts while the stunt control is showing
                int d = count - lastCombo; lastCombo = count;
                NuiView hud = UiManager.Instance ? UiManager.Instance.Find(300000) : null;
                NuiControlView knife = hud ? hud.Control("ID_SPEEDCOMBO_STUNT") : null;
                // Both kinds are reported, and Report ignores whichever one doesn't match
                // row.Kind. A knife move also counts as a combo.
                if (knife && knife.gameObject.activeSelf) Report("knife", d);
                Report("combo", d);
            }
        }

        void Complete()
        {
            // Keep the row locally so the reward callback pays for this mission even if Begin
            // swaps row before it runs.
            InstantRow r = row; Stop();
            MissionRecords rec = MissionRecords.Current;
            rec.InstantsCompleted++;
            rec.Save();
            AudioLibrary.PlaySfx("sfx/SID_INSTANT_FINISH");
            GameEffects.InstantMission(true, sound: false);
            ChatBox.System(MissionText.Get("10123", r.Title));
            PlayerProfile p = PlayerProfile.Current;
            if (p == null) return;
            int level = p.Level;
            var data = new Dictionary<string, object> { { "row", r.Index }, { "kind", r.Kind }, { "count", r.Count } };
            // The payout runs inside the reward delegate. The level is read before, so LevelUps is
            // the difference after AddExp.
            Progress.Reward("instant", data, () =>
            {
                long exp = MitaDrink.Apply(r.ExpFor(level));
                long mito = r.MitoFor(level);
                int before = p.Level;
                p.AddExp(exp);
                p.Mito += mito;
                return new Progress.Result { Ok = true, Exp = exp, Mito = mito, LevelUps = p.Level - before };
            }, res =>
                UiPopup.Message(res.Ok
                    ? $"{GameTables.Text("10178")}\n{r.Title}\nEXP +{res.Exp}   Mito +{res.Mito}" + (res.LevelUps > 0 ? $"\nLevel up! You are now level {PlayerProfile.Current.Level}." : "")
                    : $"{GameTables.Text("10178")}\n{r.Title}\n(no reward: {res.Error})"));
        }

        void Fail()
        {
            AudioLibrary.PlaySfx("sfx/SID_QUEST_FAIL");
            GameEffects.InstantMission(false, sound: false);
            ChatBox.System(GameTables.Text("10992"));
            Stop();
        }

        public void GiveUp()
        {
            if (!running) return;
            AudioLibrary.PlaySfx("sfx/SID_QUEST_CANCEL");
            ChatBox.System(MissionText.Get("10124", row.Title));
            Stop();
        }

        void Stop()
        {
            running = false;
            MissionTracker.Remove(this);
            UiManager ui = UiManager.Instance;
            if (ui)
            {
                if (desc) ui.Close(desc);
                NuiView c = ui.Find(ConfirmId);
                if (c) ui.Close(c);
            }
            desc = null;
            // Any stop, whether completed, failed or given up, puts the next offer a full
            // OfferInterval away.
            offerTimer = OfferInterval;
        }
    }
}
