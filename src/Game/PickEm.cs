/*
 * Runs a spectator Pick'em round over a watched race, driven each frame by a hidden Runner that
 * calls Tick. Tick opens the dialog, offers a timed ticket prompt, and once the player accepts it
 * sends pickem.start, with StartOffline as the local builder, which fills the per-place symbol
 * layout and the opening picks. Until the leader passes halfway the player toggles up to three
 * drivers, while Draw shows the board, the three reels and the live multiplier. When every driver
 * is done, Finish sends pickem.finish, with FinishOffline grading the same static symbols and
 * picks. All state lives in static fields: Open clears it for a new view, and Reset closes the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>Pick'em — UIID_GACHA_OBSERVE_GAME_DIALOG (1980000).
    /// Gotcha: pay the Ticket and the race's BOMB/GOLD/SILVER/BRONZE layout
    /// is rolled (pickem.start), up to three drivers are picked, and
    /// pickem.finish grades the picks against the final places.
    /// A BOMB place scores nothing.</summary>
    public static class PickEm
    {
        public const int Dialog = 1980000;
        public const string Ticket = "gacha_observe";
        /// <summary>
        /// Setting promptT to this value marks the prompt as over for the current view, so Tick
        /// stops calling Prompt; Decline and the AI-room branch write the same value as the literal
        /// 8f.
        /// </summary>
        public const float PromptSeconds = 8f;

        private const string V = "ID_VIEWING_GACHA_";
        /// <summary>
        /// Indexed by symbol value: 0 BOMB gives 0, 1 GOLD gives 3, 2 SILVER gives 2, 3 BRONZE
        /// gives 1.
        /// </summary>
        private static readonly int[] Points = { 0, 3, 2, 1 };          // points per symbol value
        /// <summary>
        /// The order matches the symbol values 0..3, so SymbolIds[v] names the card for value v,
        /// both on the board and on the reel strips.
        /// </summary>
        private static readonly string[] SymbolIds = { "BOMB", "GOLD", "SILVER", "BRONZE" };
        private static NuiView view;
        private static UiManager hooked;
        /// <summary>
        /// active means a round has started, finished means the finish request has gone out, and
        /// requesting blocks a second Accept while pickem.start is pending.
        /// </summary>
        private static bool active, finished, requesting;
        /// <summary>
        /// Stays 0 unless the wait room was online when the view opened; a zero room turns off pick
        /// syncing and the AI-room check.
        /// </summary>
        private static int roomId;
        /// <summary>
        /// -1 means the prompt has not been shown yet; from there it counts up to PromptSeconds.
        /// </summary>
        private static float promptT = -1f;
        private static int[] symbols = new int[0];                      // [1..n] by place
        private static readonly List<string> picks = new List<string>();
        /// <summary>
        /// The order from the most recent tick, kept so a round can still be graded after Watching
        /// turns false.
        /// </summary>
        private static List<PvpSpectate.Driver> last = new List<PvpSpectate.Driver>();
        private static int lastMultiplier = 1;
        private static float popT = 1f;
        private static readonly GameObject[] reels = new GameObject[3];
        /// <summary>
        /// -2 means no symbol has been assigned to that reel yet.
        /// </summary>
        private static readonly int[] reelSym = { -2, -2, -2 };
        private static readonly Reel[] reelState = new Reel[3];
        public static NuiView View => view;
        public static bool PromptShown => view && view.Control(V + "USEITEMPROMPT_BG") is { } b
            && b.gameObject.activeSelf;
        public static bool Active => active;
        public static IReadOnlyList<int> Symbols => symbols;
        public static IReadOnlyList<string> Picks => picks;
        public static int LastGrade { get; private set; }
        private static PlayerProfile P => PlayerProfile.Current;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Ensure()
        {
            // Only one Runner is created, even if this runs again after another scene load.
            if (UnityEngine.Object.FindAnyObjectByType<Runner>()) return;
            var go = new GameObject("Pick'em"); go.AddComponent<Runner>();
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
        }

        // ------------------------------- drive -------------------------

        /// <summary>The field Pick'em watches: the live race, or a fixture
        /// (tests).</summary>
        public static Func<List<PvpSpectate.Driver>> Field;
        /// <summary>
        /// A non-null Field overrides the live race; if the fixture returns null, an empty field is
        /// used instead.
        /// </summary>
        public static List<PvpSpectate.Driver> Order() =>
            Field != null ? Field() ?? new List<PvpSpectate.Driver>() : PvpSpectate.Order;
        private static bool Watching => Field != null || PvpSpectate.Watching;

        /// <summary>
        /// The leader's progress, where finished drivers count as 1; an empty field gives 0. Every
        /// halfway rule in this class compares this value against 0.5.
        /// </summary>
        private static float Lead(List<PvpSpectate.Driver> order)
            => order.Count == 0 ? 0f : order.Max(d => d.Done ? 1f : d.Fraction);

        private static void Tick(float dt)
        {
            // Leaving the race closes the view and drops the round. A race over with drivers still
            // out on the course (its ten-count ran out) is graded first, on its last order.
            if (!Watching) { if (active && !finished && last.Any(d => d.Done)) Finish(last); if (view || active) Reset(); return; }
            // last is refreshed on every tick, before the view exists too, so the grading-on-leave
            // path has the latest places.
            var order = last = Order();
            if (!view) Open();
            // If UiManager or the dialog is not available, the tick ends here and Open is tried
            // again on the next frame.
            if (!view) return;
            float lead = Lead(order);

            if (!active && promptT < PromptSeconds) Prompt(order, lead, dt);
            if (active) Draw(order, lead, dt);
            DrawGauge(lead);

            // The finished flag makes sure that pickem.finish is sent only once per round.
            if (active && !finished && order.Count > 0
                && order.All(d => d.Done))
                Finish(order);
        }

        private static void Open()
        {
            var ui = UiManager.Instance; if (!ui) return;
            Hook(ui);
            view = ui.Open(Dialog); if (!view) return;
            EventUi.HideAll(view, _ => false);
            Banner(false);
            promptT = -1;
            requesting = finished = active = false;
            picks.Clear(); symbols = new int[0]; lastMultiplier = 1; LastGrade = 0;
            // The room is captured once per view, and later requests send this id.
            roomId = PvpWaitRoom.Room is { Online: true } ? PvpWaitRoom.Room.Id : 0;
            // Forgets the previous view's reels, so SetReel builds fresh ones inside this view.
            for (int i = 0; i < 3; i++) { reels[i] = null; reelSym[i] = -2; reelState[i] = null; }
        }

        private static void Hook(UiManager ui)
        {
            // Handlers are registered only once per UiManager instance, however many times the
            // dialog reopens.
            if (hooked == ui) return;
            hooked = ui;
            ui.On(V + "USEITEMPROMPT_YES", _ => Accept());
            ui.On(V + "USEITEMPROMPT_NO", _ => Decline());
            ui.On(V + "USEITEMPROMPT_CLOSE", _ => Decline());
            ui.On(V + "HELPBUTTON", v =>
                v.SetVisible(V + "HELP", !(v.Control(V + "HELP") is { } h) || !h.gameObject.activeSelf));
            for (int k = 1; k <= 16; k++)
            {
                // A per-iteration copy, so each lambda toggles its own row: k = 3 binds
                // "SYMBOL_IDSELECTCHECK03" to row 2.
                int i = k - 1;
                ui.On($"{V}SYMBOL_IDSELECTCHECK{k:00}", _ => TogglePick(i));
            }
        }

        /// <summary>Back to the front: the view closes, nothing is kept.</summary>
        public static void Reset()
        {
            // Only the view, the round flag, the prompt timer and the picks are dropped here;
            // symbols, finished and the reels are reset by the next Open.
            var ui = UiManager.Instance;
            if (view && ui) ui.Close(view);
            view = null;
            active = false;
            promptT = -1;
            picks.Clear();
        }

        private static void Prompt(List<PvpSpectate.Driver> order, float lead, float dt)
        {
            if (promptT < 0)
            {
                // With fewer than four drivers, the leader at halfway or no ticket, promptT stays
                // -1, so the same conditions are checked again on the next tick.
                if (order.Count < 4 || lead >= 0.5f
                    || P == null || P.Count(Ticket) <= 0) return;
                if (OnlineSession.Active && roomId > 0 && AiField())
                {
                    ChatBox.System(EventUi.T("11398", "Display Gotcha is unavailable during AI Battle play."));
                    // In an online room that has AI members, the prompt is ended without being
                    // shown.
                    promptT = 8f; return;
                }
                promptT = 0f; ShowPrompt(true);
                EventUi.Sfx("SID_SYSWIN_CREATE");
            }
            // The gauge shrinks as the timer runs: at promptT = 2 its x scale is 1 - 2/8 = 0.75.
            promptT += dt;
            // The prompt chasing its timer is visible.
            if (view.Control(V + "USEITEMPROMPT_GAUGE") is { } gauge)
                gauge.transform.localScale =
                    new Vector3(Mathf.Clamp01(1f - promptT / PromptSeconds), 1, 1);
            // The prompt closes on timeout, or as soon as the leader reaches halfway, because
            // picks lock at that point.
            if (promptT >= PromptSeconds || lead >= 0.5f)
            {
                promptT = PromptSeconds; ShowPrompt(false);
            }
        }

        private static bool AiField()
            => PvpWaitRoom.Room is var r && r != null
               && r.Members.Any(m => m.Ai);

        /// <summary>
        /// Controls with an empty IdName are hidden, except the one with Id 1980102, which is shown
        /// only while on is true.
        /// </summary>
        private static void Banner(bool on)
        {
            if (!view) return;
            foreach (var c in view.GetComponentsInChildren<NuiControlView>(true))
                if (string.IsNullOrEmpty(c.Data.IdName))
                    c.gameObject.SetActive(on && c.Data.Id == 1980102);
        }

        private static void ShowPrompt(bool on)
        {
            if (!view) return;
            foreach (string id in new[] { "BG", "GAUGE", "YES", "NO", "CLOSE" })
                view.SetVisible(V + "USEITEMPROMPT_" + id, on);
        }

        private static void Decline() { promptT = 8f; ShowPrompt(false); }

        // ------------------------------- round -------------------------

        public static void Accept()
        {
            if (active || requesting) return;
            // Hides the prompt and ends its timer before the request, so the prompt cannot
            // reappear while the round starts.
            Decline();
            // The order is captured at accept time, so the local builder uses the names as they
            // stood when the player accepted.
            var order = Order();
            requesting = true;
            EventNet.Request("pickem.start",
                new Dictionary<string, object> { ["room"] = roomId },
                () => StartOffline(P, order.Select(d => d.Name).ToList(), EventNet.Rng),
                r =>
                {
                    requesting = false;
                    if (!r.Ok) { ChatBox.System(r.Error); return; }
                    // Each number is converted with Convert.ToInt32, which also accepts the
                    // doubles that StartOffline writes; a missing list gives an empty layout.
                    symbols = (MiniJson.L(r.Data, "symbols") ?? new List<object>())
                        .Select(x => Convert.ToInt32(x)).ToArray();
                    picks.Clear();
                    // The reply's picks replace any local ones; StartOffline seeds them with the
                    // first three names of the order.
                    picks.AddRange((MiniJson.L(r.Data, "picks") ?? new List<object>())
                        .Select(x => x.ToString()));
                    active = true; finished = false;
                    lastMultiplier = 1; popT = 1f;
                    if (view) { view.SetVisible(V + "SYMBOL_BG", true);
                        view.SetVisible(V + "HELPBUTTON", true); Banner(true); }
                    EventUi.Sfx("SID_ITEM_INSTALL");
                });
        }

        /// <summary>Pay the ticket, roll the layout, pick three — pure and
        /// server-safe. The layout: max(1, n/5) per tier, rest BOMB, shuffled.
        /// The first three drivers are the player's picks.</summary>
        public static EventReply StartOffline(PlayerProfile p, List<string> names, System.Random rng)
        {
            // Rejects fields of fewer than four racers, the same minimum that Prompt checks.
            if (names.Count < 4) return EventReply.Fail("Pick'em needs four or more racers.");
            if (!EventNet.Take(p, Ticket, 1)) return EventReply.Fail("You don't have a Pick'em Ticket.");
            return new EventReply { Ok = true, Data =
            {
                ["symbols"] = Layout(names.Count, rng).Select(x => (object)(double)x).ToList(),
                ["picks"] = names.Take(3).Cast<object>().ToList()
            }};
        }

        public static int[] Layout(int n, System.Random rng)
        {
            // n = 12 gives per = 2, so the list is [1,1,2,2,3,3] followed by six BOMBs; n = 4
            // gives [1,2,3,0]. For n under 3, Take(n) trims the extra tier symbols.
            int per = Math.Max(1, n / 5);
            var syms = new List<int>();
            for (int s = 1; s <= 3; s++)
                for (int i = 0; i < per; i++) syms.Add(s);
            while (syms.Count < n) syms.Add(0);
            var result = syms.Take(n).ToArray();
            // Fisher–Yates shuffle: each position swaps with a random index at or below it.
            for (int i = result.Length - 1; i > 0; i--)
            { int j = rng.Next(i + 1); (result[i], result[j]) = (result[j], result[i]); }
            return result;
        }

        /// <summary>Grade 1..10 from the picks: points add per the symbol at
        /// each pick's place (3-2-1, 0 for BOMB) and 1 is added.</summary>
        public static int Grade(int[] syms, IList<string> picked, Func<string, int> placeOf)
        {
            // Example: syms [0,1,2,3] with picks at places 2, 3 and 1 gives 3 + 2 + 0 = 5, so the
            // grade is 6. Three GOLD picks give 9, so the grade is 10.
            int raw = 0;
            foreach (string name in picked)
            {
                int place = placeOf(name);
                // A name with no place, or a place outside the layout, adds nothing.
                if (place <= 0 || place > syms.Length) continue;
                raw += Points[Mathf.Clamp(syms[place - 1], 0, 3)];
            }
            return Mathf.Clamp(1 + raw, 1, 10);
        }

        // --------------------------- interaction -----------------------

        private static void TogglePick(int row)
        {
            if (!active || finished) return;
            var order = Order();
            // Rows past the field are ignored, and from halfway no pick can change.
            if (row >= order.Count || Lead(order) >= 0.5f) return;     // locked from halfway
            string name = order[row].Name;
            bool on = !picks.Contains(name);
            // Adding stops at three picks; removing is always allowed.
            if (on && picks.Count >= 3) return;
            if (on) picks.Add(name); else picks.Remove(name);
            // The server's reply list replaces the local picks; the local builder's reply has no
            // picks, so the local toggle stands.
            if (OnlineSession.Active && roomId > 0)
                EventNet.Request("pickem.pick",
                    new Dictionary<string, object> { ["name"] = name, ["on"] = on },
                    () => new EventReply { Ok = true },
                    r =>
                    {
                        if (!r.Ok) return;
                        if (MiniJson.L(r.Data, "picks") is { } p)
                        {
                            picks.Clear(); picks.AddRange(p.Select(x => x.ToString()));
                        }
                    });
        }

        private static void Draw(List<PvpSpectate.Driver> order, float lead, float dt)
        {
            bool decided = lead >= 0.5f;
            // Clickable board.
            for (int i = 0; i < 16; i++)
            {
                string s = (i + 1).ToString("00");
                bool has = i < order.Count;
                // Row i is the driver currently in place i+1, so it shows the symbol of that
                // place, not the driver's own symbol.
                int sym = has && i < symbols.Length ? symbols[i] : 0;
                view.SetVisible(V + "SYMBOL_GOLD" + s, has && sym == 1);
                view.SetVisible(V + "SYMBOL_SILVER" + s, has && sym == 2);
                view.SetVisible(V + "SYMBOL_BRONZE" + s, has && sym == 3);
                bool check = has && picks.Contains(order[i].Name);
                // Check boxes are hidden on empty rows and stop responding once the leader reaches
                // halfway.
                if (view.Control(V + "SYMBOL_IDSELECTCHECK" + s) is { } cb)
                {
                    cb.gameObject.SetActive(has);
                    cb.SetChecked(check);
                    cb.Interactable = !decided;
                }
                view.SetVisible(V + "SYMBOL_IDSELECTBG" + s, check);
            }
            // The reels: the picked drivers' symbols, spinning until halfway.
            for (int k = 0; k < 3; k++)
            {
                // Reel k follows pick k and shows the symbol of that driver's current place; it
                // stops once the race is decided or the driver is not in the order.
                int li = k < picks.Count
                    ? order.FindIndex(d => d.Name == picks[k]) : -1;
                int sym = li >= 0 && li < symbols.Length ? symbols[li] : 0;
                SetReel(k, sym);
                SpinReel(k, sym, !decided && li >= 0, dt);
            }
            // Multiplier.
            int mult = Grade(symbols, picks,
                name =>
                {
                    int i = order.FindIndex(d => d.Name == name); return i >= 0 ? i + 1 : 0;
                });
            if (mult != lastMultiplier) { lastMultiplier = mult; popT = 0f; }
            popT += dt;
            // Only x2..x10 have controls, so a grade of 1 shows no multiplier.
            for (int m = 2; m <= 10; m++)
            {
                var mc = view.Control(V + "MULTIPLY_X" + m);
                if (!mc) continue;
                mc.gameObject.SetActive(m == mult);
                // The pop scale falls from 1.25 to 1 over 0.3 s: at popT = 0.15 it is 1.125.
                float s = popT < 0.3f ? 1f + 0.25f * (1f - popT / 0.3f) : 1f;
                mc.transform.localScale = new Vector3(s, s, 1f);
            }
        }

        // The reels: each is a strip of the four symbols — BOMB/GOLD/
        // SILVER/BRONZE — clipped to its window beside the board and
        // scrolled by an eased offset: it spins while the pick is open and
        // stops with its driver's symbol in the window. The strip is built
        // from the view's own symbol cards — measured, cloned, stripped of
        // their controls — and the reel draws only its position.

        private sealed class Reel
        {
            public RectTransform Strip;
            /// <summary>
            /// Step is one card's height, Offset the scroll within 0..4×Step, and Speed the scroll
            /// speed in units per second.
            /// </summary>
            public float Step, Offset, Speed;
            public int Target = -1;           // where the current spin is headed
        }

        // Every layout control is built on a RectTransform, so its transform is one.
        private static RectTransform rectTransform(this Transform t) => (RectTransform)t;

        private static void SetReel(int k, int sym)
        {
            // Once the reel is built, only the symbol changes.
            if (reels[k]) { reelSym[k] = sym; return; }
            reelSym[k] = sym;
            var bg = view.Control(V + "SYMBOL_BG");
            var first = view.Control(V + "SYMBOL_" + SymbolIds[0]);
            if (!bg || !first) return;
            var size = first.transform.rectTransform().sizeDelta;
            if (size.x < 4 || size.y < 4) size = new Vector2(50, 50);   // unbuilt layout
            var window = NuiView.NewRect($"pickem reel {k}", bg.transform.parent);
            window.anchorMin = window.anchorMax = bg.transform.rectTransform().anchorMin;
            window.pivot = first.transform.rectTransform().pivot;
            window.sizeDelta = size;
            // Windows sit 60 apart, 10, 70 and 130 right of the board and 15 below it.
            window.anchoredPosition = bg.transform.rectTransform().anchoredPosition
                + new Vector2(10 + 60 * k, -15);
            window.gameObject.AddComponent<RectMask2D>();       // the reel shows its window, nothing of the next
            var strip = NuiView.NewRect("strip", window);
            strip.anchorMin = strip.anchorMax = new Vector2(.5f, 1f);
            strip.pivot = new Vector2(.5f, 1f);
            // Card i sits at -Step×i, so an offset of Step×v puts symbol v in the window. The
            // fifth card repeats BOMB, which hides the seam when the offset wraps at 4×Step.
            strip.sizeDelta = new Vector2(size.x, size.y * 5);  // four symbols plus a wrap copy
            for (int i = 0; i < 5; i++)
            {
                var src = view.Control(V + "SYMBOL_" + SymbolIds[i % 4]);
                if (!src) continue;
                var card = UnityEngine.Object.Instantiate(src.gameObject, strip);
                card.SetActive(true);                            // the boards in the scene hide theirs
                foreach (var c in card.GetComponentsInChildren<NuiControlView>(true))
                    UnityEngine.Object.Destroy(c);                // copies, not controls
                var rt = (RectTransform)card.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1f);
                rt.pivot = new Vector2(.5f, 1f);
                rt.anchoredPosition = new Vector2(0, -size.y * i);
            }
            reels[k] = window.gameObject;
            // A new reel starts at full speed.
            reelState[k] = new Reel { Strip = strip, Step = size.y, Speed = ReelSpeed };
        }

        public const float ReelSpeed = 300f;              // per second

        /// <summary>Spin while undecided; once decided, stop at the picked
        /// symbol. A steady spin eases into the stop.</summary>
        private static void SpinReel(int k, int sym, bool spin, float dt)
        {
            var r = reelState[k];
            if (r == null || !r.Strip) return;
            float cycle = r.Step * 4;
            if (spin) { r.Speed = ReelSpeed; r.Target = -1; }
            else
            {
                float want = Mathf.Clamp(sym, 0, 3) * r.Step;
                // gap is the forward distance to the target, wrapped around the strip: with Step
                // 50, Offset 180 and want 100, gap = Repeat(-80, 200) = 120.
                float gap = Mathf.Repeat(want - r.Offset, cycle);
                if (r.Target != sym)                             // a fresh stop: land, don't crawl
                {
                    r.Target = sym;
                    // A reel that is already stopped and less than half a card away counts as
                    // arrived, and the check below snaps it there.
                    if (gap < r.Step * .5f && r.Speed < 1f) gap = 0;   // already under the window
                }
                // The speed eases with distance: gap 120 gives 480, clamped to 300; gap 20 gives
                // 80; gap 5 gives 40; gap ≤ 0.5 gives 0.
                r.Speed = gap <= .5f ? 0f : Mathf.Clamp(gap * 4, 40f, ReelSpeed);  // decelerate into the stop
                // If this frame's move would reach or pass the target, the offset snaps to it and
                // the reel stops, so it never overshoots.
                if (r.Speed * dt >= gap) { r.Offset = want; r.Speed = 0; }
            }
            r.Offset = Mathf.Repeat(r.Offset + r.Speed * dt, cycle);
            r.Strip.anchoredPosition = new Vector2(0, r.Offset);
        }
        public static bool ReelSpinning(int k)
            => k >= 0 && k < 3 && reelState[k] is { } r && r.Speed > 1f;
        public static int ReelShows(int k)
            => k >= 0 && k < 3 && reelState[k] is { Step: > 0 } r
               ? Mathf.RoundToInt(r.Offset / r.Step) % 4 : -1;     // the card in the window

        private static void DrawGauge(float lead)
        {
            if (!view) return;
            var bg = view.Control(V + "GAUGEBG");
            if (!bg) return;
            // CAR1 rides the gauge before halfway and CAR2 after it; with a track width of 200 and
            // lead 0.25, the car sits 15 right of the track's x.
            bg.gameObject.SetActive(active);
            view.SetVisible(V + "GAUGE_CAR1", active && lead < 0.5f);
            view.SetVisible(V + "GAUGE_CAR2", active && lead >= 0.5f);
            var car = view.Control(lead < 0.5f ? V + "GAUGE_CAR1" : V + "GAUGE_CAR2");
            var track = bg.transform.rectTransform();
            if (car && active)
            {
                var rt = car.transform.rectTransform();
                rt.anchoredPosition = new Vector2(
                    track.anchoredPosition.x - 35f + track.sizeDelta.x * Mathf.Clamp01(lead),
                    rt.anchoredPosition.y);
            }
        }

        private static void Finish(List<PvpSpectate.Driver> order)
        {
            // Set before the request so that neither Tick nor the leave path sends it again.
            finished = true;
            var final = order.Select(d => (d.Name, d.Place)).ToList();
            EventNet.Request("pickem.finish",
                new Dictionary<string, object> { ["room"] = roomId },
                () => FinishOffline(P, final),
                r =>
                {
                    if (!r.Ok) { ChatBox.System(r.Error); return; }
                    LastGrade = MiniJson.I(r.Data, "grade");
                    EventNet.Log(r.Grants);
                    EventUi.Sfx("SID_ITEM_DROP_GET1");
                });
        }

        /// <summary>Grade the picks against the final places and pay the
        /// gotcha item that grade calls for. Pure and server-safe.</summary>
        public static EventReply FinishOffline(PlayerProfile p, List<(string, int)> final)
        {
            // Uses the static symbols and picks; a name missing from final yields the default
            // tuple, place 0, which Grade skips.
            int grade = Grade(symbols, picks, n => final.FirstOrDefault(x => x.Item1 == n).Item2);
            var grants = new List<RewardGrant>
                { new RewardGrant { Kind = GrantKind.Item,
                    ItemId = ("gacha_observe_" + "v" + grade), Count = 1 } };
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants,
                Data = { ["grade"] = (double)grade } };
        }

        /// <summary>
        /// Unscaled delta times EventTime.Scale, so Time.timeScale does not slow the prompt, the
        /// reels or the pops.
        /// </summary>
        private sealed class Runner : MonoBehaviour { void Update() => Tick(Time.unscaledDeltaTime * EventTime.Scale); }
    }
}
