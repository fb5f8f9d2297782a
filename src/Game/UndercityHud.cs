/*
 * Drives the Undercity event HUD on top of UiManager. It opens and closes dialogs by numeric id
 * and keeps one reference per open view. It fills their controls through SetVisible and SetText,
 * the Digits and Clock digit renderers, and the Gauge fill scaler. Game code pushes state in
 * through the Set*, Show* and Alert calls, which return early unless the matching phase or view is
 * active. Update counts down the tip, flash, invite and alert timers on unscaled time and advances
 * the spinner. CloseAll, which OnDestroy also runs, tears every view down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// UI side of the Undercity event:
    /// the four play phase views (Play1st/2nd/3rd/4th), the
    /// party member counts (PartyUc), the Huv health bar (UcHp), the three one-shot
    /// hints (ID_UC_TIP_JUMP/BARRIER/HUV, 8 s), the map-destruction flash
    /// (UcKillVisiable/MainHubKill, 2.5 s), the waiting spinner, the join request,
    /// the server-message alert and the result screen.
    /// </summary>
    public sealed class UndercityHud : MonoBehaviour
    {
        public const int Play1st = 3480000;
        public const int Play2nd = 3490000;
        public const int Play3rd = 3500000;
        public const int Play4th = 3510000;
        public const int PlayExit = 3520000;
        public const int WaitPlayer = 3530000;
        public const int RequestInvite = 3540000;
        public const int HpBar = 3550000;
        public const int Tip = 3560000;
        public const int Result = 3570000;
        public const int HubKill = 3580000;
        public const int MainHubKill = 3590000;
        public const int PartyUc = 2880000;

        /// <summary>
        /// One cached view per dialog. A null or destroyed reference means that dialog is closed,
        /// and Unity's bool conversion tests this throughout.
        /// </summary>
        NuiView phaseView, exitView, partyView, hpView, tipView, waitView, flashView, inviteView;
        /// <summary>
        /// Seconds left on the join request and its starting length; their ratio sets how many of
        /// the 15 dots show.
        /// </summary>
        float inviteLeft, inviteTotal;
        Action<bool> inviteAnswer;
        /// <summary>
        /// Index of the shown play phase, 0 to 3, or -1 when none. Each Set* updater checks it, so
        /// values meant for another phase are dropped.
        /// </summary>
        int phase = -1;
        /// <summary>
        /// Tip and flash timers count down in Update; waitFrameTimer counts up to 0.08 s per
        /// spinner frame.
        /// </summary>
        float tipTimer, flashTimer, waitFrameTimer;
        int waitFrame;

        // --- server message alert ---
        RectTransform alertRoot;
        Text alertName, alertText;
        RawImage alertPicture;
        Button alertAccept;
        float alertTimer;
        /// <summary>
        /// Each page is a list of lines that are joined with newlines when shown. alertPageTime is
        /// the total time divided by the page count.
        /// </summary>
        List<List<string>> alertPages;
        float alertPageTime;
        int alertPage;
        Action alertAccepted;
        /// <summary>
        /// True only once the panel has been built and is active.
        /// </summary>
        public bool AlertShowing => alertRoot && alertRoot.gameObject.activeSelf;
        public string AlertKey { get; private set; }

        public NuiView PhaseView => phaseView;
        public int Phase => phase;
        static UiManager Ui => UiManager.Instance;

        /// <summary>Shows the view of the given play phase. −1 hides the phase view.</summary>
        public void ShowPhase(int index)
        {
            // Skips reopening the same phase while its view is still alive. For -1 it returns once
            // the view is already hidden, so repeated calls do nothing.
            if (index == phase && (index < 0 || phaseView)) return;
            if (phaseView && Ui) Ui.Close(phaseView);
            phaseView = null;
            phase = index;
            if (index < 0 || !Ui) return;
            // Phase dialog ids step evenly, so index 2 gives 3480000 + 2 × 10000 = 3500000, the
            // Play3rd id.
            phaseView = Ui.Open(Play1st + index * (Play2nd - Play1st));
            if (!phaseView) return;
            // Controls whose id ends in NUM plus one digit match the srcPrefix + digit names that
            // Digits copies textures from. They are hidden so that they serve only as image
            // sources.
            foreach (NuiControlView c in phaseView.Controls)
                if (Regex.IsMatch(c.Data.IdName ?? "", @"NUM\d$")) c.gameObject.SetActive(false);
            // The exit dialog opens with the first phase and stays open across phase changes; only
            // HidePlay closes it.
            if (!exitView) exitView = Ui.Open(PlayExit);
        }

        public void HidePlay()
        {
            ShowPhase(-1);
            if (exitView && Ui) Ui.Close(exitView);
            exitView = null;
        }

        /// <summary>The Exit dialog opened alongside the phase views.</summary>
        public NuiView ExitView => exitView;

        public void SetHubs(int remaining, int total)
        {
            // Phase 0 only. Each counter has three cells, so values clamp to 0–999.
            if (phase != 0 || !phaseView) return;
            Digits(phaseView, "ID_UC_PLAY1ST_REDNUM", new[] { "ID_UC_PLAY1ST_RREDNUMPOS1ST", "ID_UC_PLAY1ST_RREDNUMPOS2ND", "ID_UC_PLAY1ST_RREDNUMPOS3RD" }, remaining);
            Digits(phaseView, "ID_UC_PLAY1ST_WHITENUM", new[] { "ID_UC_PLAY1ST_WHITENUMPOS1ST", "ID_UC_PLAY1ST_WHITENUMPOS2ND", "ID_UC_PLAY1ST_WHITENUMPOS3RD" }, total);
        }

        public void SetMainHub(float seconds, int destroyed, int total, int plus)
        {
            // Phase 1 only. The two-cell counters clamp to 0–99.
            if (phase != 1 || !phaseView) return;
            Clock(phaseView, "ID_UC_PLAY2ND", "ID_UC_PLAY2ND_REDNUM", seconds);
            Digits(phaseView, "ID_UC_PLAY2ND_CURNUM", new[] { "ID_UC_PLAY2ND_CURNUMPOS0", "ID_UC_PLAY2ND_CURNUMPOS1" }, destroyed);
            Digits(phaseView, "ID_UC_PLAY2ND_TOTALNUM", new[] { "ID_UC_PLAY2ND_TOTALNUMPOS0", "ID_UC_PLAY2ND_TOTALNUMPOS1" }, total);
            Digits(phaseView, "ID_UC_PLAY2ND_REMAINNUM", new[] { "ID_UC_PLAY2ND_REMAINNUMPOS1ST", "ID_UC_PLAY2ND_REMAINNUMPOS2ND" }, plus);
        }

        public void SetHuvs(float seconds, int destroyed, int total, float health)
        {
            if (phase != 2 || !phaseView) return;
            Clock(phaseView, "ID_UC_PLAY3RD", "ID_UC_PLAY3RD_REDNUM", seconds);
            // The current count is capped at total, and the excess goes to REMAINNUM. For example,
            // 12 destroyed of 10 shows 10, 10 and 2; at or below the total, the excess shows 0.
            Digits(phaseView, "ID_UC_PLAY3RD_REDSMALLNUM", new[] { "ID_UC_PLAY3RD_CURNUMPOS1ST", "ID_UC_PLAY3RD_CURNUMPOS2ND" }, Mathf.Min(destroyed, total));
            Digits(phaseView, "ID_UC_PLAY3RD_WHITENUM", new[] { "ID_UC_PLAY3RD_TOTALNUMPOS1ST", "ID_UC_PLAY3RD_TOTALNUMPOS2ND" }, total);
            Digits(phaseView, "ID_UC_PLAY3RD_REMAINNUM", new[] { "ID_UC_PLAY3RD_REMAINNUMPOS1ST", "ID_UC_PLAY3RD_REMAINNUMPOS2ND" }, Mathf.Max(0, destroyed - total));
            // Gauge clamps the health fraction to 0–1 before scaling the fill.
            Gauge(phaseView.Control("ID_UC_PLAY3RD_HP"), health);
        }

        public void SetBoss(float seconds, int left, int total, float health)
        {
            if (phase != 3 || !phaseView) return;
            Clock(phaseView, "ID_UC_PLAY4TH", "ID_UC_PLAY4TH_REDNUM", seconds);
            Digits(phaseView, "ID_UC_PLAY4TH_WHITENUM", new[] { "ID_UC_PLAY4TH_TOTALNUMPOS1ST", "ID_UC_PLAY4TH_TOTALNUMPOS2ND" }, total);
            Digits(phaseView, "ID_UC_PLAY4TH_REMAINNUM", new[] { "ID_UC_PLAY4TH_REMAINNUMPOS1ST", "ID_UC_PLAY4TH_REMAINNUMPOS2ND" }, left);
            Gauge(phaseView.Control("ID_UC_PLAY4TH_HPGAUGE"), health);
        }

        /// <summary>PartyUc: one count per member, null or empty to remove.</summary>
        public void SetParty(IList<int> counts)
        {
            if (!Ui) return;
            // A null or empty list closes the dialog and forgets it.
            if (counts == null || counts.Count == 0) { if (partyView) Ui.Close(partyView); partyView = null; return; }
            if (!partyView)
            {
                partyView = Ui.Open(PartyUc);
                // Moved to the last sibling so it draws above the views opened before it.
                if (partyView) partyView.transform.SetAsLastSibling();
            }
            if (!partyView) return;
            // There are always four member slots. Slots past the list length are hidden, and
            // entries beyond the fourth are ignored.
            for (int i = 0; i < 4; i++)
            {
                bool shown = i < counts.Count;
                partyView.SetVisible($"ID_PARTYUC_BASEP{i + 1}", shown);
                partyView.SetVisible($"ID_PARTYUC_TEXTP{i + 1}", shown);
                if (shown) partyView.SetText($"ID_PARTYUC_TEXTP{i + 1}", counts[i].ToString());
            }
        }

        /// <summary>The Huv health bar (UcHp: ID_UC_HP_HUVNAME + BAR gauge,
        /// ID_UC_HP_DAMAGE hidden); null closes the dialog.</summary>
        public void SetHuvHealth(string name, float fraction)
        {
            if (!Ui) return;
            // A null name closes the bar; a non-null name opens it if needed and refreshes it.
            if (name == null) { if (hpView) Ui.Close(hpView); hpView = null; return; }
            if (!hpView) hpView = Ui.Open(HpBar);
            if (!hpView) return;
            hpView.SetText("ID_UC_HP_HUVNAME", name);
            // The damage control is hidden again on every call.
            hpView.SetVisible("ID_UC_HP_DAMAGE", false);
            Gauge(hpView.Control("ID_UC_HP_BAR"), fraction);
        }

        /// <summary>8 s hints — JUMP / BARRIER / HUV.</summary>
        public void ShowTip(string which, float seconds = 8f)
        {
            if (!Ui) return;
            // The first child is shifted up by 190 only when the view is first opened, so repeated
            // calls do not push it further.
            if (!tipView) { tipView = Ui.Open(Tip); if (tipView && tipView.transform.childCount > 0) ((RectTransform)tipView.transform.GetChild(0)).anchoredPosition += new Vector2(0, 190); }
            if (!tipView) return;
            // Only the matching hint stays visible. An unknown value hides all three, yet the view
            // still stays open for the timer.
            foreach (string id in new[] { "JUMP", "BARRIER", "HUV" })
                tipView.SetVisible("ID_UC_TIP_" + id, id == which);
            // Each call restarts the countdown, even if a hint is already showing.
            tipTimer = seconds;
        }

        /// <summary>The map-destruction flash: mainHub picks MainHubKill over the
        /// plain UcKillVisiable; it closes after the given seconds.</summary>
        public void Flash(bool mainHub, float seconds = 2.5f)
        {
            if (!Ui) return;
            // Any running flash is closed first, so only one flash exists and the new one gets a
            // fresh timer.
            if (flashView) Ui.Close(flashView);
            flashView = Ui.Open(mainHub ? MainHubKill : HubKill);
            flashTimer = seconds;
        }

        /// <summary>
        /// Compares the open dialog id, so callers can tell which of the two flashes is up.
        /// </summary>
        public bool FlashShowing(bool mainHub) => flashView && flashView.Dialog.Id == (mainHub ? MainHubKill : HubKill);

        /// <summary>The 15-frame WaitPlayer spinner.</summary>
        public void ShowWaiting(bool on)
        {
            if (!Ui) return;
            if (!on) { if (waitView) Ui.Close(waitView); waitView = null; return; }
            if (!waitView) waitView = Ui.Open(WaitPlayer);
            // The animation restarts at frame 0 on each call, even when the spinner is already
            // showing.
            waitFrame = 0; waitFrameTimer = 0f;
            StepWaiting();
        }

        public bool Waiting => waitView;

        /// <summary>The undercity join-request popup (RequestInvite): accept/deny buttons
        /// plus a 15-dot draining timer; running out answers no.</summary>
        public NuiView InviteView => inviteView;

        public void ShowRequestInvite(string from, int fee, float seconds, Action<bool> answer)
        {
            if (!Ui) return;
            // Closing the previous request does not invoke its callback, so that earlier request
            // never gets an answer.
            CloseRequestInvite();
            inviteView = Ui.Open(RequestInvite);
            // If the dialog cannot open, the caller gets an immediate no.
            if (!inviteView) { answer?.Invoke(false); return; }
            inviteAnswer = answer;
            // At least one second, which keeps the division in StepInviteDots away from zero.
            inviteTotal = inviteLeft = Mathf.Max(1f, seconds);
            // Reactivates every control, so all 15 dots start lit.
            foreach (var c in inviteView.Controls) c.gameObject.SetActive(true);
            inviteView.SetText("ID_UC_REQUESTINVITE_TEXT", MissionText.Get("10770", from));
            inviteView.SetText("ID_UC_REQUESTINVITE_TEXTLOWER", MissionText.Get("10772", fee));
            // The button handlers are registered through UiManager on every show.
            Ui.On("ID_UC_REQUESTINVITE_ACCEPT", _ => AnswerInvite(true));
            Ui.On("ID_UC_REQUESTINVITE_DENY", _ => AnswerInvite(false));
            StepInviteDots();
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE", 1f);
        }

        public void AnswerInvite(bool accept)
        {
            if (!inviteView) return;
            // The callback is taken before CloseRequestInvite clears it. It then fires once, and a
            // callback that opens a new invite is not wiped.
            var cb = inviteAnswer; CloseRequestInvite(); UiSounds.Click();
            cb?.Invoke(accept);
        }

        public void CloseRequestInvite()
        {
            if (inviteView && Ui) Ui.Close(inviteView);
            inviteView = null; inviteAnswer = null;
        }

        void StepInviteDots()
        {
            if (!inviteView) return;
            // With 10 s total and 3.2 s left, the count is ceil(0.32 × 15) = ceil(4.8) = 5 dots; a
            // full timer lights all 15.
            int on = Mathf.CeilToInt(inviteLeft / inviteTotal * 15);
            for (int i = 0; i < 15; i++) inviteView.SetVisible($"ID_UC_REQUESTINVITE_{i:00}", i < on);
        }

        void StepWaiting()
        {
            if (!waitView) return;
            // Exactly one of the 15 frames is visible at a time.
            for (int i = 0; i < 15; i++) waitView.SetVisible($"ID_UC_WAITPLAYER_{i:00}", i == waitFrame);
        }

        /// <summary>The server message alert: the picture, the name, and the body text
        /// paged evenly over the display time, the last page staying up to the end,
        /// with the Accept button when the message carries one and a callback is given.
        /// accepted fires when the player presses Accept (Enter) in time.</summary>
        public void Alert(UndercityData.Message m, float seconds = 0f, Action accepted = null)
        {
            if (m == null || !Ui) return;
            BuildAlert();
            AlertKey = m.Key;
            alertName.text = m.Name ?? "Alert from Tatiana";
            // A message with no pages gets one empty page, so the indexing and the per-page
            // division in Update still work.
            alertPages = m.Pages.Count > 0 ? m.Pages : new List<List<string>> { new List<string>() };
            // Duration comes from the argument, else the message's own Seconds, else 5 s.
            float total = seconds > 0 ? seconds : (m.Seconds > 0 ? m.Seconds : 5f);
            alertTimer = total; alertPageTime = total / alertPages.Count; alertPage = 0;
            alertText.text = string.Join("\n", alertPages[0]);
            Texture2D picture = string.IsNullOrEmpty(m.Image) ? null : UiAssets.Texture(m.Image + ".dds");
            alertPicture.texture = picture;
            // The picture is hidden when there is no image or the texture failed to load.
            alertPicture.enabled = picture;
            // The button appears only when the message offers it and a callback exists;
            // PressAccept checks the same state.
            alertAccept.gameObject.SetActive(m.Accept && accepted != null);
            alertAccepted = accepted;
            alertRoot.gameObject.SetActive(true);
            alertRoot.SetAsLastSibling();
        }

        public void CloseAlert()
        {
            if (alertRoot) alertRoot.gameObject.SetActive(false);
            AlertKey = null; alertAccepted = null;
        }

        /// <summary>Accept pressed. Returns false when no Accept button was on screen.</summary>
        public bool PressAccept()
        {
            // Returns false without side effects unless the alert is up with a live callback and a
            // visible button.
            if (!AlertShowing || alertAccepted == null || !alertAccept.gameObject.activeSelf) return false;
            // The callback is captured before CloseAlert clears it, then invoked after the panel
            // is hidden.
            var cb = alertAccepted; CloseAlert(); UiSounds.Click(); cb();
            return true;
        }

        void BuildAlert()
        {
            // The panel is built once and reused by later alerts until CloseAll destroys it.
            if (alertRoot) return;
            alertRoot = NuiView.NewRect("UC Alert", Ui.Root);
            // Anchored and pivoted at the top centre, 78 px below the screen top.
            alertRoot.anchorMin = alertRoot.anchorMax = alertRoot.pivot = new Vector2(0.5f, 1);
            alertRoot.anchoredPosition = new Vector2(0, -78);
            alertRoot.sizeDelta = new Vector2(620, 128);
            var bg = alertRoot.gameObject.AddComponent<Image>();
            bg.color = new Color(0.04f, 0.06f, 0.12f, 0.82f); bg.raycastTarget = false;
            var pic = NuiView.NewRect("Picture", alertRoot);
            pic.anchorMin = pic.anchorMax = pic.pivot = new Vector2(0, 0.5f);
            pic.anchoredPosition = new Vector2(8, 0); pic.sizeDelta = new Vector2(112, 112);
            alertPicture = pic.gameObject.AddComponent<RawImage>(); alertPicture.raycastTarget = false;
            alertName = MissionUi.Label(alertRoot, default, new Vector2(470, 22), 15, new Color(1f, 0.78f, 0.15f), TextAnchor.UpperLeft);
            Place(alertName.rectTransform, new Vector2(128, -8));
            alertText = MissionUi.Label(alertRoot, default, new Vector2(480, 92), 14, Color.white, TextAnchor.UpperLeft);
            Place(alertText.rectTransform, new Vector2(128, -32));
            var accept = NuiView.NewRect("Accept", alertRoot);
            accept.anchorMin = accept.anchorMax = accept.pivot = new Vector2(1, 0);
            accept.anchoredPosition = new Vector2(-10, 8); accept.sizeDelta = new Vector2(96, 28);
            accept.gameObject.AddComponent<Image>().color = new Color(0.95f, 0.72f, 0.1f, 1f);
            alertAccept = accept.gameObject.AddComponent<Button>();
            // Clicks go through the same path as the Enter and Tab keys in Update.
            alertAccept.onClick.AddListener(() => PressAccept());
            var lab = MissionUi.Label(accept, default, new Vector2(96, 28), 15, Color.black, TextAnchor.MiddleCenter);
            lab.text = "Accept";
            lab.rectTransform.anchorMin = lab.rectTransform.anchorMax = lab.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            lab.rectTransform.anchoredPosition = Vector2.zero;
            // Starts hidden; Alert shows it.
            alertRoot.gameObject.SetActive(false);
        }

        static void Place(RectTransform rt, Vector2 topLeft)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = topLeft;
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Unscaled time keeps the timers running when the time scale is slowed or zero.
            if (tipView && (tipTimer -= dt) <= 0f && Ui) { Ui.Close(tipView); tipView = null; }
            if (flashView && (flashTimer -= dt) <= 0f && Ui) { Ui.Close(flashView); flashView = null; }
            if (waitView && (waitFrameTimer += dt) > 0.08f)
            {
                // At 0.08 s per frame, the 15 frames cycle about every 1.2 s.
                waitFrameTimer = 0f; waitFrame = (waitFrame + 1) % 15; StepWaiting();
            }
            if (inviteView)
            {
                inviteLeft -= dt;
                StepInviteDots();
                // Running out of time answers no through the same path as the Deny button.
                if (inviteLeft <= 0f) AnswerInvite(false);
            }
            if (AlertShowing)
            {
                alertTimer -= dt;
                // Pages advance as the timer falls. With 9 s and 3 pages (3 s each), timer 8 gives
                // 3−1−2 = page 0, timer 5 gives page 1, and timer 1 gives page 2. The start value
                // −1 clamps to 0, and the last page holds to the end.
                int page = alertPageTime > 0 ? Mathf.Clamp(alertPages.Count - 1 - Mathf.FloorToInt(alertTimer / alertPageTime), 0, alertPages.Count - 1) : 0;
                if (page != alertPage) { alertPage = page; alertText.text = string.Join("\n", alertPages[page]); }
                // Returns after accepting so the closed alert is not processed further this frame.
                if (alertAccept.gameObject.activeSelf && (MissionUi.TabPressed() || EnterPressed())) { PressAccept(); return; }
                if (alertTimer <= 0f) CloseAlert();
            }
        }

        static bool EnterPressed()
        {
            var k = Keyboard.current;
            // Enter is ignored while the chat box is being typed in.
            return k != null && !ChatBox.Typing && k.enterKey.wasPressedThisFrame;
        }

        void OnDestroy() => CloseAll();

        public void CloseAll()
        {
            // Each helper closes its own view and clears its reference.
            HidePlay(); SetParty(null); SetHuvHealth(null, 0f); ShowWaiting(false); CloseRequestInvite();
            if (Ui)
            {
                if (tipView) Ui.Close(tipView);
                if (flashView) Ui.Close(flashView);
            }
            tipView = flashView = null;
            // The alert panel is destroyed outright; a later Alert rebuilds it through BuildAlert.
            if (alertRoot) Destroy(alertRoot.gameObject);
        }

        public sealed class ResultRow
        {
            /// <summary>
            /// One party member's row on the result screen. Self marks the local player and selects
            /// the MY control set over YOUR.
            /// </summary>
            public string Name; public int Level; public bool Self;
            public UndercityData.Score Score;
            public long Exp, Mito;
            public string Item;       // item id for the icon
            public bool Boost120, Set;
        }

        /// <summary>The result screen: the success/fail banner, the class image
        /// (ID_UCRESULT_CLASS_%s), the clear time and the attempt count; each party
        /// position shows the MY or YOUR name/level and hub/jump/huv/boss/exp/mito
        /// lines, the boost and set badges and the item icon. The best-driver crown
        /// goes to the member with the highest weighted score.</summary>
        public static NuiView ShowResult(bool cleared, int cls, float seconds, int attempts, IList<ResultRow> rows)
        {
            UiManager ui = Ui;
            if (!ui) return null;
            NuiView v = ui.Open(Result);
            if (!v) return null;
            v.SetVisible("ID_UCRESULT_SUCCESS", cleared);
            v.SetVisible("ID_UCRESULT_FAIL", !cleared);
            string[] classes = { "D", "C", "B", "A", "S" };
            // cls 0 to 4 maps to D through S; any other value hides every class image.
            for (int i = 0; i < classes.Length; i++) v.SetVisible($"ID_UCRESULT_CLASS_{classes[i]}", i == cls);
            int total = Mathf.Max(0, Mathf.FloorToInt(seconds));
            // Whole seconds only. For example, 125.7 s becomes 125, shown as "2m 05s".
            v.SetText("ID_UCRESULT_TIME", $"{total / 60}m {total % 60:00}s");
            v.SetText("ID_UCRESULT_TRYCOUNT", attempts.ToString());
            string[] positions = { "1ST", "2ND", "3RD", "4TH" };
            // who gets the best-driver highlight
            int best = -1; long bestRate = -1;
            // At most the first four rows are scored.
            for (int i = 0; i < rows.Count && i < 4; i++)
            {
                var s = rows[i].Score;
                // Weighted score: 4 hubs, 2 jumps and 1 huv give 4 + 6 + 5 = 15. Because the
                // comparison is strict, a tie keeps the earlier row.
                long rate = s.Hubs + 3L * s.Jumps + 2L * s.Barriers + 5L * s.Huvs + 20L * s.Boss + 10L * s.MainHub;
                if (rate > bestRate) { bestRate = rate; best = i; }
            }
            for (int k = 0; k < 4; k++)
            {
                string n = positions[k];
                bool has = k < rows.Count;
                var r = has ? rows[k] : null;
                // Empty slots hide every control of that position.
                v.SetVisible("ID_UCRESULT_MYSELFBASE_" + n, has && r.Self);
                v.SetVisible("ID_UCRESULT_PARTY" + n + "_120", has && r.Boost120);
                v.SetVisible("ID_UCRESULT_PARTY" + n + "_SET", has && r.Set);
                // Only the P badge whose number matches the slot is shown.
                for (int p = 1; p <= 4; p++) v.SetVisible($"ID_UCRESULT_PARTY{n}_P{p}", has && p == k + 1);
                foreach (string prefix in new[] { "MY", "YOUR" })
                {
                    // Each slot has a MY and a YOUR set of controls. The local player's row fills
                    // MY, other rows fill YOUR, and the unused set is hidden.
                    bool show = has && r.Self == (prefix == "MY");
                    string cnt = prefix == "MY" ? "" : "CNT_";
                    void Num(string field, string text)
                    {
                        // Level and name ids have no CNT_ part, while count fields in the YOUR set
                        // insert CNT_.
                        string id = (field == "LEVEL" || field == "NAME") ? $"ID_UCRESULT_{prefix}{field}{n}" : $"ID_UCRESULT_{prefix}{cnt}{field}{n}";
                        v.SetVisible(id, show);
                        if (show) v.SetText(id, text);
                    }
                    Num("LEVEL", has ? "Lv " + r.Level : "");
                    Num("NAME", has ? r.Name : "");
                    // The hub figure adds plain hubs, barriers and the main hub together.
                    Num("HUB", has ? (r.Score.Hubs + r.Score.Barriers + r.Score.MainHub).ToString() : "");
                    Num("JUMP", has ? r.Score.Jumps.ToString() : "");
                    Num("HUV", has ? r.Score.Huvs.ToString() : "");
                    Num("BOSS", has ? r.Score.Boss.ToString() : "");
                    Num("EXP", has ? r.Exp.ToString() : "");
                    Num("MITO", has ? r.Mito.ToString() : "");
                }
                v.SetVisible("ID_UCRESULT_ITEMBASE" + n, has);
                // Only the first of the three item position controls is used, and only when the
                // row has an item id.
                for (int pos = 0; pos < 3; pos++)
                {
                    string id = "ID_UCRESULT_POSITEM_" + n + positions[pos];
                    bool on = has && pos == 0 && !string.IsNullOrEmpty(r.Item);
                    v.SetVisible(id, on);
                    if (on) ItemIcon(v.Control(id), r.Item);
                }
            }
            // the crown sits on the first row; it is moved by the offset from the first
            // row's name to the best row's name
            NuiControlView crown = v.Control("ID_UCRESULT_BESTDRIVER");
            if (crown)
            {
                // The crown is hidden when nobody scored above zero.
                crown.gameObject.SetActive(best >= 0 && bestRate > 0);
                // When the best row is the first, the crown stays at its laid-out position.
                if (best > 0)
                {
                    NuiControlView first = v.Control(rows[0].Self ? "ID_UCRESULT_MYNAME1ST" : "ID_UCRESULT_YOURNAME1ST");
                    NuiControlView to = v.Control((rows[best].Self ? "ID_UCRESULT_MYNAME" : "ID_UCRESULT_YOURNAME") + positions[best]);
                    if (first && to)
                    {
                        RectTransform r = (RectTransform)crown.transform;
                        // The offset between the two name controls is applied in world space, so
                        // their parents' layouts do not matter.
                        r.position += to.transform.position - first.transform.position;
                    }
                }
            }
            return v;
        }

        static void ItemIcon(NuiControlView c, string itemId)
        {
            if (!c) return;
            Texture2D tex = OriginalMenus.ItemIcon(itemId, out Rect uv);
            RawImage img = c.GetComponentInChildren<RawImage>(true);
            // The icon is left unchanged when the control has no RawImage or no texture is found.
            if (img && tex) { img.texture = tex; img.uvRect = uv; }
        }

        /// <summary>Per-digit cells: the cells are ordered left to right, the value is
        /// clamped to what they can hold and zero-padded, and each cell copies the
        /// image of the matching source digit (srcPrefix + digit).</summary>
        public static void Digits(NuiView v, string srcPrefix, string[] dst, int value)
        {
            if (!v) return;
            // Missing cells are dropped and the rest are sorted by screen x, so the order of the
            // id array does not matter.
            var cells = dst.Select(id => v.Control(id)).Where(c => c).OrderBy(c => c.transform.position.x).ToList();
            if (cells.Count == 0) return;
            // Three cells clamp the value to 0–999, and 42 becomes "042". Negative values show as
            // zeros.
            value = Mathf.Clamp(value, 0, (int)Mathf.Pow(10f, cells.Count) - 1);
            string s = value.ToString().PadLeft(cells.Count, '0');
            for (int i = 0; i < cells.Count; i++)
            {
                // The source image name is the prefix plus the digit character, such as REDNUM
                // plus '4'.
                RawImage src = MissionUi.Image(v, srcPrefix + s[i]);
                if (!src) continue;
                RawImage img = cells[i].GetComponentInChildren<RawImage>(true);
                if (!img) continue;
                img.texture = src.texture; img.uvRect = src.uvRect;
                // A cell whose source has no texture is turned off but still activated.
                img.enabled = src.texture;
                cells[i].gameObject.SetActive(true);
            }
        }

        /// <summary>A minutes / seconds / milliseconds clock: two cells each for minutes
        /// and seconds, three for milliseconds, clamped to 99:59.999.</summary>
        public static void Clock(NuiView v, string prefix, string srcPrefix, float seconds)
        {
            // The clamp caps the time at 99:59.999. For example, 75.25 s becomes 75250 ms, shown
            // as 01, 15 and 250.
            int ms = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0, seconds) * 1000f), 0, 5999999);
            Digits(v, srcPrefix, new[] { prefix + "_MIN1ST", prefix + "_MIN2ND" }, ms / 60000);
            Digits(v, srcPrefix, new[] { prefix + "_SEC1ST", prefix + "_SEC2ND" }, ms / 1000 % 60);
            Digits(v, srcPrefix, new[] { prefix + "_MS1ST", prefix + "_MS2ND", prefix + "_MS3TH" }, ms % 1000);
        }

        /// <summary>A gauge: scale each fill image's width to the fraction and cut its
        /// UVs with it, remembering the full size, position and UVs on first use.</summary>
        readonly Dictionary<RectTransform, (Vector2 size, Vector2 pos, Rect uv)> gaugeFull =
            new Dictionary<RectTransform, (Vector2, Vector2, Rect)>();

        /// <summary>
        /// Each fill image's full size, position and UVs are cached in gaugeFull the first time it
        /// is seen.
        /// </summary>
        public void Gauge(NuiControlView c, float fraction)
        {
            if (!c) return;
            fraction = Mathf.Clamp01(fraction);
            foreach (RawImage img in c.GetComponentsInChildren<RawImage>(true))
            {
                RectTransform rt = img.rectTransform;
                // Caching the first-seen layout makes later calls scale from the full bar rather
                // than from the last shrunk size.
                if (!gaugeFull.TryGetValue(rt, out (Vector2 size, Vector2 pos, Rect uv) full)) gaugeFull[rt] = full = (rt.sizeDelta, rt.anchoredPosition, img.uvRect);
                // the fill shrinks toward its left edge
                float w = full.size.x * fraction;
                rt.sizeDelta = new Vector2(w, full.size.y);
                // Keeps the left edge fixed for any pivot. With pivot 0.5, a full width of 200 and
                // fraction 0.25, w is 50 and x moves by −100 + 25 = −75.
                rt.anchoredPosition = new Vector2(full.pos.x - rt.pivot.x * full.size.x + rt.pivot.x * w, full.pos.y);
                // Scaling the UV width crops the texture instead of squashing it into the narrower
                // rect.
                img.uvRect = new Rect(full.uv.x, full.uv.y, full.uv.width * fraction, full.uv.height);
            }
        }
    }
}
