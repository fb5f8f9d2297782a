/*
 * Shows multiple-choice questions sent by the server and sends the chosen answer back. Ensure
 * creates a persistent Runner at scene load whose Update calls Tick. Tick keeps OnMessage
 * subscribed to the current session's NetClient, updates the countdown, and closes the dialog when
 * time runs out. An autofinder.ask message opens the dialog through Ask, which shuffles the four
 * answers into order. Pick maps the pressed button back through order and sends the original
 * index. The right or wrong text comes either from the answer reply or from an autofinder.result
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Auto-Finder. 서버가 보낸 문제를 4지선다로 묻고, 고른 답 번호를 서버로 보낸다.
    /// 답은 화면에 무작위 순서로 놓인다.</summary>
    public static class AutoFinder
    {
        public const int Dialog = 3420000;
        private const string P = "ID_AUTOFINDER_";
        private static readonly string[] Nth = { "1ST", "2ND", "3RD", "4TH" };
        // 버튼이 보내는 것은 표시 순서가 아니라 이 원래 답 번호다.
        private static readonly int[] order = { 0, 1, 2, 3 };

        private static NuiView view;
        private static UiManager hooked;
        /// <summary>
        /// Question id from the ask message, sent back with the answer.
        /// </summary>
        private static int askId;
        /// <summary>
        /// Unscaled time at which the open question expires, so changes to Time.timeScale do not
        /// affect the countdown.
        /// </summary>
        private static float until;
        /// <summary>
        /// The client that OnMessage is attached to; it is compared with the session's client every
        /// frame.
        /// </summary>
        private static NetClient subscribed;
        public static NuiView View { get { return view; } }
        public static string Question { get; private set; }

        /// <summary>표시 순서에 실제로 놓인 원래 답 번호.</summary>
        public static IReadOnlyList<int> Order { get { return order; } }
        public static string LastText { get; private set; }

        // 부트 즉시 구독해야 한다.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Ensure()
        {
            // Only one Runner exists; a later scene load finds it and returns.
            if (UnityEngine.Object.FindAnyObjectByType<Runner>() != null) return;
            var go = new GameObject("AutoFinder");
            go.AddComponent<Runner>();
            // Kept across scene loads so the subscription and countdown keep running.
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
        }

        private static void Tick()
        {
            var net = OnlineSession.Instance != null ? OnlineSession.Instance.Net : null;
            // When the session's client changes, including to or from null, the handler moves from
            // the old client to the new one.
            if (net != subscribed)
            {
                if (subscribed) subscribed.Message -= OnMessage;
                subscribed = net;
                if (net) net.Message += OnMessage;
            }
            if (!view) return;
            float left = until - Time.unscaledTime;
            // Shows whole seconds rounded up and never below 0: 2.1 seconds left shows 3.
            view.SetText("ID_AUTOFINDER_TIME", string.Format("{0} {1}", Mathf.Max(0, Mathf.CeilToInt(left)),
                MissionText.Get("10555")));
            // Expiry closes the dialog without sending an answer.
            if (left <= 0f) Close();
        }

        private static void OnMessage(string t, Dictionary<string, object> m)
        {
            // A missing seconds value, or one of 0 or less, falls back to 30; missing answers
            // become an empty list, which Ask ignores.
            if (t == "autofinder.ask")
                Ask(MiniJson.I(m, "id"), MiniJson.S(m, "question"),
                    (MiniJson.L(m, "answers") ?? new List<object>()).Select(x => x?.ToString() ?? "").ToList(),
                    MiniJson.I(m, "seconds") > 0 ? MiniJson.I(m, "seconds") : 30);
            else if (t == "autofinder.result")
            {
                LastText = MissionText.Get(MiniJson.B(m, "right") ? "10556" : "10557");
                ChatBox.System(LastText);
                Close();
            }
        }

        public static void Ask(int id, string question, List<string> answers, int seconds = 30)
        {
            var uiMgr = UiManager.Instance;
            // Needs at least four answers; only the first four are ever shown.
            if (!uiMgr || answers == null || answers.Count < 4) return;
            Hook(uiMgr);
            // A new question while one is open reuses the same view and restarts its timer.
            if (!view) view = uiMgr.Open(Dialog);
            if (!view) return;
            askId = id; Question = question; until = Time.unscaledTime + seconds;
            // 배경 무늬 네 개 중 하나만 무작위로 보이게 한다.
            int pattern = UnityEngine.Random.Range(0, Nth.Length);
            for (int i = 0; i < Nth.Length; i++)
                view.SetVisible("ID_AUTOFINDER_BASE_PATTERN" + Nth[i], i == pattern);
            // Reset, then Fisher–Yates shuffled: order[i] is the original answer shown in slot i.
            // With order {2,0,3,1}, the first slot shows answers[2] and Pick(0) sends 2.
            for (int i = 0; i < order.Length; i++) order[i] = i;
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            view.SetText("ID_AUTOFINDER_QUESTION", question);
            // Labels are numbered by slot, 1 to 4, not by original index.
            for (int i = 0; i < 4; i++)
                view.SetText("ID_AUTOFINDER_ANSWER" + Nth[i], string.Format("{0}. {1}", i + 1, answers[order[i]]));
            // 창을 무작위 위치로 옮긴다.
            var rt = (RectTransform)view.transform;
            // Random offset of up to 220 left or right and 150 up or down from the anchor.
            rt.anchoredPosition = new Vector2(UnityEngine.Random.Range(-220f, 220f),
                                              UnityEngine.Random.Range(-150f, 150f));
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE");
        }

        private static void Hook(UiManager ui)
        {
            // Button handlers are registered once per UiManager instance; a new manager gets them
            // again.
            if (hooked == ui) return;
            hooked = ui;
            // b is a per-iteration copy, so each handler keeps its own button number.
            for (int i = 0; i < 4; i++) { int b = i; ui.On("ID_AUTOFINDER_BTN" + Nth[i], _ => Pick(b)); }
        }

        public static void Pick(int button)
        {
            if (!view) return;
            // Clamped so any button value maps to one of the four slots before it is translated to
            // the original answer.
            int choice = order[Mathf.Clamp(button, 0, 3)];
            // Read before Close ends the question.
            int id = askId;
            Close();
            // When offline, the dialog still closes but nothing is sent.
            if (!OnlineSession.Active) return;
            OnlineSession.Instance.Net.Request("autofinder.answer", new Dictionary<string, object> { ["id"] = id, ["choice"] = choice }, r =>
            {
                LastText = MissionText.Get(MiniJson.B(r, "right") ? "10556" : "10557");
                ChatBox.System(LastText);
            });
        }

        private static void Close()
        {
            var uiMgr = UiManager.Instance;
            // Without a UiManager, the view's object is destroyed directly.
            if (view) { if (uiMgr) uiMgr.Close(view); else UnityEngine.Object.Destroy(view.gameObject); }
            view = null;
        }

        // 매 프레임 Tick을 돌리는 MonoBehaviour.
        private sealed class Runner : MonoBehaviour
        {
            private void Update() { Tick(); }
        }
    }
}
