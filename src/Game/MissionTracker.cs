using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Everything a player has accepted and not yet finished, each with a button that
    /// finds it again: deliveries, the 달리기 job, and any patrol that is out.</summary>
    public static class MissionTracker
    {
        public sealed class Entry
        {
            public object Owner;        // the mission object itself; removed when it completes
            public string Label;
            public string Title;
            public string Progress;
            public Action Click;
        }

        static readonly List<Entry> entries = new List<Entry>();
        static NuiView view;
        /// <summary>Which window to draw with. Unset, it follows the player's Options choice.</summary>
        public static bool? Classic;
        public static int Tab;                      // the classic window shows one category at a time

        /// <summary>The classic and the advanced tracker windows.</summary>
        public const int ClassicId = 230000, AdvId = 240000;

        /// <summary>
        /// With no override, MainUIType 0 selects the classic window.
        /// </summary>
        static bool UseClassic => Classic ?? GameOptions.MainUIType == 0;

        // The classic tabs: 1 그랜드, 2 대리주행, 3 배달, 4 달리기.
        // The virtual chase is a 달리기 challenge, so it shares that tab.
        public static int TabOf(Entry e)
        {
            // The index is zero-based, matching the tab loop in RefreshClassic: patrol 1, delivery
            // 2, virtual chase 3, everything else 0.
            if (e.Owner is PatrolMission) return 1;
            if (e.Owner is DeliveryService) return 2;
            if (e.Owner is VirtualChase) return 3;
            return 0;
        }

        public static IReadOnlyList<Entry> Entries => entries;
        public static NuiView View => view;

        public static Entry Set(object owner, string label, string title, string progress, Action click)
        {
            // There is one entry per owner. Updating an entry keeps its place in the list.
            Entry e = entries.Find(x => x.Owner == owner);
            if (e == null) entries.Add(e = new Entry { Owner = owner });
            e.Label = label; e.Title = title; e.Progress = progress; e.Click = click;
            Refresh();
            return e;
        }

        public static void Remove(object owner)
        {
            // Entries whose owner was destroyed are swept out as well.
            entries.RemoveAll(x => x.Owner == owner || x.Owner == null || (x.Owner is UnityEngine.Object u && !u));
            Refresh();
        }

        public static void Refresh()
        {
            UiManager ui = UiManager.Instance;
            if (!ui) return;
            entries.RemoveAll(x => x.Owner == null || (x.Owner is UnityEngine.Object u && !u));
            // With nothing tracked, the window closes.
            if (entries.Count == 0)
            {
                if (view) ui.Close(view);
                view = null;
                return;
            }
            int target = UseClassic ? ClassicId : AdvId;
            // Switching between classic and advanced closes the other window.
            if (view && view.Dialog.Id != target) { ui.Close(view); view = null; }
            if (!view || !ui.IsOpen(view)) view = ui.Open(target);
            if (!view) return;
            if (target == ClassicId) { ((RectTransform)view.transform).anchoredPosition = new Vector2(0, 170); RefreshClassic(ui); return; }
            // The advanced window carries five slots and rises by one row for each entry shown.
            ((RectTransform)view.transform).anchoredPosition = new Vector2(0f, 190f + 55f * (Mathf.Min(entries.Count, 5) - 1));

            // Only the first five entries get a slot.
            for (int i = 0; i < 5; i++)
            {
                string slot = $"ID_INSTANTMISSION_INMISSION_ADV_{i + 1:00}_";
                bool on = i < entries.Count;
                foreach (string part in new[] { "BTN", "CONTENT1ST", "CONTENT2ND", "TITLE", "TITLETEXT" })
                    view.SetVisible(slot + part, on);
                if (!on) continue;
                Entry e = entries[i];
                // Move the caption into the title plaque.
                DriftCity.UI.NuiControlView plaque = view.Control(slot + "TITLE");
                DriftCity.UI.NuiControlView cap = view.Control(slot + "TITLETEXT");
                // The parent check means the caption is moved only once.
                if (plaque && cap && cap.transform.parent != plaque.transform.parent)
                {
                    RectTransform cr = (RectTransform)cap.transform, pr = (RectTransform)plaque.transform;
                    cr.SetParent(pr.parent, false);
                    cr.anchorMin = pr.anchorMin; cr.anchorMax = pr.anchorMax; cr.pivot = pr.pivot;
                    cr.anchoredPosition = pr.anchoredPosition + new Vector2(1f, -2f);
                }
                view.SetText(slot + "TITLETEXT", e.Label);
                view.SetText(slot + "CONTENT1ST", e.Title);
                view.SetText(slot + "CONTENT2ND", e.Progress);
                // The click is copied so the handler calls the action current at this refresh.
                Action click = e.Click;
                ui.On(slot + "BTN", _ => click?.Invoke());
            }
        }

        static void RefreshClassic(UiManager ui)
        {
            // If the selected tab has no entries, it jumps to the first entry's tab.
            if (!entries.Exists(x => TabOf(x) == Tab)) Tab = TabOf(entries[0]);
            Entry cur = entries.Find(x => TabOf(x) == Tab);
            string[] names = { "TAB1ST", "TAB2ND", "TAB3RD", "TAB4TH" };
            for (int i = 0; i < 4; i++)
            {
                DriftCity.UI.NuiControlView tab = view.Control("ID_INSTANTMISSION_INMISSION_" + names[i]);
                if (tab) tab.Selected = i == Tab;
                int t = i;
                ui.On("ID_INSTANTMISSION_INMISSION_" + names[i], _ => { Tab = t; Refresh(); });
            }
            view.SetText("ID_INSTANTMISSION_INMISSION_CONTENT1ST", cur?.Title ?? "");
            view.SetText("ID_INSTANTMISSION_INMISSION_CONTENT2ND", cur?.Progress ?? "");
            view.SetVisible("ID_INSTANTMISSION_INMISSION_CONTENT1ST", true);
            view.SetVisible("ID_INSTANTMISSION_INMISSION_CONTENT2ND", true);
            view.SetVisible("ID_INSTANTMISSION_INMISSION_BTN", cur != null);
            Action click = cur?.Click;
            ui.On("ID_INSTANTMISSION_INMISSION_BTN", _ => click?.Invoke());
        }
    }
}
