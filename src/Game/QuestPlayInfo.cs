using System;
using System.Linq;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The mission overlay on play — the top-right 'Quest' panel (dialog 720000) shown WHILE a mission is
    /// running: its damage / checkpoint / quest log as an 'expanding list' of rows. Original layout mission-info:
    ///
    ///   ID_DIALOG          focusable = no
    ///   ID_QUESTPLAYINFO   type = templatetreeview, col = 1, rounding = 0, draggable = yes, editable = yes, autoedit = no
    ///     ID_QUESTPLAYINFO_ROOTTEMPLATE    type = button
    ///       ID_QUESTPLAYINFO_EXPANDBTN     type = futurebutton, toggle = yes, custombutton = yes, group = mip
    ///       ID_QUESTPLAYINFO_BUTTONMENUBTN type = futurebutton, custombutton = yes, group = mip
    ///       ID_QUESTPLAYINFO_CONTENT       type = text, column = title
    ///       ID_QUESTPLAYINFO_SUBTREE       type = treeview
    ///         ID_QUESTPLAYINFO_TEMPLATE    type = button
    ///           ID_QUESTPLAYINFO_CONTENT   type = text, column = title
    ///   ID_QUESTPLAYINFO_RETRY             type = futurebutton
    /// </summary>
    public sealed class QuestPlayInfo : MonoBehaviour
    {
        /// <summary>The one running quest log, if any (created by <see cref="Attach"/>).</summary>
        public static QuestPlayInfo Instance { get; private set; }

        /// <summary>QuestPlayInfo.kDlgMissionInfo.</summary>
        public const int DialogId = 720000;

        NuiView view;
        float poll;
        int shownQuest = -1;

        /// <summary>Attach the persistent mission log to a play launcher (the original keeps it open across the run).</summary>
        public static QuestPlayInfo Attach(CitySession session)
        {
            // A destroyed or missing session yields null and leaves Instance unchanged.
            if (!session) return null;
            // An existing component is reused, so repeated Attach calls never stack a second
            // overlay on one session.
            if (!session.TryGetComponent(out QuestPlayInfo info))
                info = session.gameObject.AddComponent<QuestPlayInfo>();
            Instance = info;
            return info;
        }

        public NuiView View => view;

        void OnDestroy()
        {
            // Clear Instance only when it still points here, so a newer overlay attached elsewhere
            // keeps it.
            if (Instance == this) Instance = null;
            // Either side may already be torn down on scene unload, so both are checked before
            // closing.
            if (view && UiManager.Instance) UiManager.Instance.Close(view);
        }

        /// <summary>The row text shown: '(done/total) title: goal', or Completed.Text at the goal.</summary>
        public static string Content(QuestInfo q, QuestProgress a)
        {
            if (q == null || a == null) return "";
            // A counter at or past the goal shows the completed text instead of the progress row.
            if (a.Counter >= q.GoalCount) return GameTables.Text("10178");
            // Counter 3 with GoalCount 5 gives "(3/5) title: goal".
            return $"({Mathf.Min(a.Counter, q.GoalCount)}/{q.GoalCount}) {q.Title}: {q.GoalText}";
        }

        /// <summary>The Take Over the City mission-info row — the city-quest analog of Content ("({done}/{total}) {title}").</summary>
        public static string StepContent(StepQuest q, QuestProgress run)
        {
            if (q == null || run == null) return "";
            // For a step quest, any positive counter means finished.
            if (run.Counter > 0) return GameTables.Text("10178");  // 'Completed.Text'
            // An out-of-range step shows the bare title rather than indexing past the list.
            if (run.Step < 0 || run.Step >= q.Steps.Count) return q.Title;
            string text = q.Steps[run.Step].Text;
            // Step is 0-based and shown 1-based: Step 1 of 4 steps gives "(2/4) text". Empty step
            // text falls back to the title.
            return $"({run.Step + 1}/{q.Steps.Count}) {(string.IsNullOrEmpty(text) ? q.Title : text)}";
        }

        void Update()
        {
            // Unscaled time keeps the four-times-a-second poll running while the game's time scale
            // is 0.
            poll -= Time.unscaledDeltaTime;
            if (poll > 0) return;
            poll = 0.25f;

            var p = PlayerProfile.Current;
            var manager = UiManager.Instance;
            // The poll is already rearmed, so a missing manager is simply retried on the next
            // tick.
            if (!manager) return;

            // Only the first active quest is ever shown.
            QuestProgress active = p != null && p.ActiveQuests.Count > 0 ? p.ActiveQuests[0] : null;
            QuestInfo quest = active != null ? QuestTracker.All.FirstOrDefault(x => x.Id == active.QuestId) : null;
            StepQuest step = StepQuests.Running(p);

            // The panel tracks the running mission — but only out on the streets: a courier run / an undercity test
            // runs as its own world scene, and the parking lot has no place for the panel either.
            bool show = (quest != null || step != null) &&
                        !DeliveryService.Active && !UndercityStage.Active &&
                        (!GameFlow.Instance || !GameFlow.Instance.InParkingLot);
            if (!show)
            {
                if (view) manager.Close(view);
                view = null;
                shownQuest = -1;
                return;
            }
            // Reopens when the dialog was closed from outside, and registers the button handlers
            // on every open.
            if (!view || !manager.IsOpen(view))
            {
                view = manager.Open(DialogId);
                // A failed open is retried on the next poll.
                if (!view) return;

                // ID_QUESTPLAYINFO_VIEWQUEST: 'press the button to see the mission titles' — the quest log window.
                manager.On("ID_QUESTPLAYINFO_VIEWQUEST", _ => StepQuestRunner.ShowLog());

                // ID_QUESTPLAYINFO_RETRY: asks 'Retry the mission?' first — a live mission isn't wiped
                // without the confirmation. A finished mission pops Completed.omessage instead.
                manager.On("ID_QUESTPLAYINFO_RETRY", _ =>
                {
                    // The profile is read again at click time, so the handler acts on whatever
                    // mission is running then.
                    var pp = PlayerProfile.Current;
                    if (StepQuests.Running(pp) != null)
                    {
                        // A finished step quest shows a message instead of offering a retry.
                        if (pp.StepQuest.Counter > 0) { UiPopup.Message(GameTables.Text("10193"), null); return; }
                        MissionUi.Confirm(MissionText.Get("10125"), StepQuestRunner.Retry);
                        return;
                    }
                    QuestProgress live = pp != null && pp.ActiveQuests.Count > 0 ? pp.ActiveQuests[0] : null;
                    QuestInfo q = live != null ? QuestTracker.All.FirstOrDefault(x => x.Id == live.QuestId) : null;
                    if (q == null) return;
                    if (live.Counter >= q.GoalCount) { UiPopup.Message(GameTables.Text("10193"), null); return; }
                    MissionUi.Confirm(MissionText.Get("10125"), () =>
                    {
                        // Only the counter is reset. Zeroing poll refreshes the row on the next
                        // frame instead of up to 0.25 s later.
                        live.Counter = 0;
                        pp.Save();
                        poll = 0;
                    });
                });
            }
            // A running step quest takes precedence over a regular quest.
            if (step != null)
            {
                shownQuest = step.Number;
                view.SetText("ID_QUESTPLAYINFO_CONTENT", StepContent(step, p.StepQuest));
                return;
            }
            // quest is non-null here because show needed a quest or a step, and step is null.
            shownQuest = quest.Id;
            view.SetText("ID_QUESTPLAYINFO_CONTENT", Content(quest, active));
        }
    }
}
