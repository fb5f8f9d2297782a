using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Speech balloon over a car, opened as dialog 3300000: a sprite-sliced
    /// balloon with a tail, placed above the car on screen and dropped once
    /// its time is up. One at a time per car.
    /// </summary>
    public sealed class ChatBalloon : MonoBehaviour
    {
        /// <summary>
        /// Dialog id passed to UiManager.Open for each balloon.
        /// </summary>
        public const int Dialog = 3300000;
        /// <summary>
        /// Text wider than this wraps onto more lines.
        /// </summary>
        const float MaxTextWidth = 200f;
        const float Corner = 9f;          // the skin's fixed corner size
        const float TailW = 26f, TailH = 24f;

        /// <summary>
        /// Static, so changing it affects every later balloon opened without explicit seconds.
        /// </summary>
        public static float Seconds = 6f;        // seconds on screen
        private Transform target;
        private NuiView view;
        private RectTransform origin;
        private float until;
        /// <summary>
        /// One entry per car. An entry can hold a destroyed balloon, hence the liveness checks in
        /// Count and Say.
        /// </summary>
        private static readonly Dictionary<Transform, ChatBalloon> live = new Dictionary<Transform, ChatBalloon>();

        public static int Count
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<Transform, ChatBalloon> p in live)
                {
                    if (p.Value) n++;
                }
                return n;
            }
        }

        public NuiView View { get { return view; } }

        /// <summary>Open a balloon above a car, with the text and the speaker's name.</summary>
        public static ChatBalloon Say(Transform car, string name, string text, float seconds = -1f)
        {
            // The name may be null. Returns null when the car, the text, the option or the UI
            // manager is missing.
            if (!car || string.IsNullOrEmpty(text) || !GameOptions.ShowDialogBallon || !UiManager.Instance)
            {
                return null;
            }
            ChatBalloon prev;
            if (live.TryGetValue(car, out prev) && prev)
            {
                // Destroy is deferred to the end of the frame. The old balloon's OnDestroy removes
                // the entry only if it still points at itself, so the new one stays registered.
                Destroy(prev.gameObject);
            }
            GameObject go = new GameObject("Chat Balloon " + name);
            ChatBalloon b = go.AddComponent<ChatBalloon>();
            b.target = car;
            // Unscaled time, so a paused or slowed game does not stretch the balloon's life.
            // Seconds of zero or less mean the default.
            b.until = Time.unscaledTime + (seconds > 0 ? seconds : Seconds);
            if (!b.Build(name, text))
            {
                // A failed build is never registered in live.
                Destroy(go);
                return null;
            }
            live[car] = b;
            return b;
        }

        // A scope is the chat window the text arrived on. Only the normal,
        // chat and channel scopes (or none) speak over the car; the others
        // stay in the chat window.
        private static void OnChat(string scope, string from, string text)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(text))
            {
                return;
            }
            // A null scope counts as empty and is spoken; the match ignores case.
            string s = (scope ?? "").ToLowerInvariant();
            if (s != "" && s != "normal" && s != "chat" && s != "channel")
            {
                return;
            }
            Transform car = null;
            PlayerProfile me = PlayerProfile.Current;
            GameFlow flow = GameFlow.Instance;
            // Names match ignoring case. For remotes the first match wins; with no car found,
            // nothing is shown.
            if (me != null && string.Equals(me.Name, from, System.StringComparison.OrdinalIgnoreCase))
            {
                car = flow && flow.PlayerCar ? flow.PlayerCar.transform : null;
            }
            else
            {
                OnlineSession net = OnlineSession.Instance;
                if (net && net.Remotes)
                {
                    foreach (RemoteCar rc in net.Remotes.All)
                    {
                        if (rc && string.Equals(rc.DriverName, from, System.StringComparison.OrdinalIgnoreCase))
                        {
                            car = rc.transform;
                            break;
                        }
                    }
                }
            }
            if (car)
            {
                Say(car, from, text, -1f);
            }
        }
        /// <summary>
        /// The session OnChat is currently subscribed to.
        /// </summary>
        private static OnlineSession hooked;

        /// <summary>
        /// Runs once, after the first scene loads. The host survives scene loads so the listener
        /// keeps polling.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A fresh session is a fresh subscription: the old object dies
            // with its scene but the reference is ours to drop.
            hooked = null;
            GameObject host = new GameObject("Drift City Chat Balloons");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<Listener>();
        }
        // Poll for the session rather than subscribing once: it comes into
        // being with the world and dies with it. Unsubscribe before the old
        // handle is dropped, or every new session adds another copy of OnChat.
        private sealed class Listener : MonoBehaviour
        {
            private float next;
            private void Update()
            {
                if (Time.unscaledTime < next)
                {
                    return;
                }
                // Polled once a second, so chat from a new session can go up to a second without
                // balloons.
                next = Time.unscaledTime + 1f;
                OnlineSession net = OnlineSession.Instance;
                if (net == ChatBalloon.hooked)
                {
                    return;
                }
                if (ChatBalloon.hooked)
                {
                    ChatBalloon.hooked.ChatReceived -= ChatBalloon.OnChat;
                }
                ChatBalloon.hooked = net;
                if (net)
                {
                    net.ChatReceived += ChatBalloon.OnChat;
                }
            }
        }

        /// <summary>Drop every balloon still open, the scene the cars are going with.</summary>
        public static void ClearAll()
        {
            foreach (KeyValuePair<Transform, ChatBalloon> p in live)
            {
                if (p.Value)
                {
                    Destroy(p.Value.gameObject);
                }
            }
            live.Clear();
        }

        private bool Build(string name, string text)
        {
            view = UiManager.Instance.Open(Dialog);
            if (!view)
            {
                return false;
            }
            // First sibling draws before, and so beneath, the other dialogs under the same parent.
            view.transform.SetAsFirstSibling();
            // Controls under the balloon must still take their own clicks.
            foreach (Graphic g in view.GetComponentsInChildren<Graphic>(true))
            {
                g.raycastTarget = false;
            }
            origin = view.transform.Find("origin") as RectTransform;

            // Text first: the balloon is only as wide as the words need.
            NuiControlView tc = view.Control("ID_BALLOON_TEXT");
            view.SetText("ID_BALLOON_TEXT", text);
            Text glyph = tc ? tc.GetComponentInChildren<Text>(true) : null;
            // Fallback size when the control has no Text.
            float inner = 40f, innerH = 16f;
            if (glyph)
            {
                // Measure the preferred width first, then give the text the
                // width we allow to get the line count for the height.
                glyph.horizontalOverflow = HorizontalWrapMode.Wrap;
                glyph.verticalOverflow = VerticalWrapMode.Overflow;
                glyph.alignment = TextAnchor.UpperCenter;
                // Clamped to 24..200 units; dividing by pixelsPerUnit turns generator pixels into
                // layout units.
                inner = Mathf.Clamp(glyph.cachedTextGeneratorForLayout.GetPreferredWidth(
                    text, glyph.GetGenerationSettings(Vector2.zero)) / glyph.pixelsPerUnit, TailH, MaxTextWidth);
                TextGenerationSettings gs = glyph.GetGenerationSettings(new Vector2(inner, 0f));
                // Height at the clamped width, at least 14.
                innerH = Mathf.Max(14f, glyph.cachedTextGeneratorForLayout.GetPreferredHeight(text, gs)
                    / glyph.pixelsPerUnit);
            }
            // 4 units of padding, and at least 34 so the 26-wide tail fits between the corners.
            // For example, a 60-unit line gives innerW 64.
            float innerW = Mathf.Max(inner + 4f, 34f);

            // Pieces are laid edge to edge from the origin, nine slicing
            // keeps their corners crisp at any of the sizes given.
            Place("ID_BALLOON_LT", 0, 0, Corner, Corner);
            Place("ID_BALLOON_T", Corner, 0, innerW, Corner);
            Place("ID_BALLOON_RT", Corner + innerW, 0, Corner, Corner);
            Place("ID_BALLOON_L", 0, Corner, Corner, innerH);
            Place("ID_BALLOON_BG", Corner, Corner, innerW, innerH);
            Place("ID_BALLOON_R", Corner + innerW, Corner, Corner, innerH);
            Place("ID_BALLOON_LB", 0, Corner + innerH, Corner, Corner);
            // Tail under the middle, with the foot widening into the rim.
            float tx = Corner + (innerW - TailW) * 0.5f;
            Place("ID_BALLOON_BL", Corner, Corner + innerH, tx - Corner, Corner);
            Place("ID_BALLOON_B", tx, Corner + innerH, TailW, TailH);
            Place("ID_BALLOON_BR", tx + TailW, Corner + innerH,
                Corner + innerW - tx - TailW, Corner);
            Place("ID_BALLOON_RB", Corner + innerW, Corner + innerH, Corner, Corner);

            // Text centred in the rectangle part of the balloon.
            Place("ID_BALLOON_TEXT", Corner + (innerW - inner) * 0.5f, Corner, inner, innerH);
            // The name sits above the balloon.
            float nameW = Mathf.Max(122f, innerW + 18f);
            Place("ID_BALLOON_NAME", (innerW + 18f - nameW) * 0.5f, -17f, nameW, 16f);
            view.SetText("ID_BALLOON_NAME", name ?? "");
            // Full extent down to the tail tip: width innerW plus both corners, height top rim
            // plus text plus tail.
            size = new Vector2(innerW + 18f, Corner + innerH + TailH);
            // Positioned now so the first frame does not show the balloon at its default place.
            Follow();
            return true;
        }
        private Vector2 size;

        private void Place(string id, float x, float y, float w, float h)
        {
            NuiControlView c = view.Control(id);
            if (!c)
            {
                return;
            }
            RectTransform rt = (RectTransform)c.transform;
            // Offsets are measured downward, while anchoredPosition y grows upward.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            // Relayout the children to the same size.
            foreach (Transform child in rt)
            {
                RectTransform cr = child as RectTransform;
                if (cr != null)
                {
                    cr.anchoredPosition = Vector2.zero;
                    cr.sizeDelta = new Vector2(w, h);
                }
            }
        }

        private void Follow()
        {
            Camera cam = Camera.main;
            // Hidden rather than destroyed; LateUpdate destroys it once the car is gone.
            if (!cam || !target || !origin)
            {
                if (view)
                {
                    view.gameObject.SetActive(false);
                }
                return;
            }
            // Over the roof, centred on the car with the tail at the bottom.
            Vector3 head = target.position + Vector3.up * 2.4f;
            Vector3 sp = cam.WorldToScreenPoint(head);
            // Shown only 0.5 to 120 units in front of the camera; points behind it have negative
            // z.
            bool live = sp.z > 0.5f && sp.z < 120f;
            view.gameObject.SetActive(live);
            if (!live)
            {
                return;
            }
            // Screen pixels to nui units (canvas height 768).
            float u = 768f / Mathf.Max(1, Screen.height);
            origin.anchoredPosition = new Vector2(
                sp.x * u - size.x * 0.5f,
                -((Screen.height - sp.y) * u - size.y));
        }

        private void LateUpdate()
        {
            // Cars can be pooled or die before their balloon does.
            if (!target || Time.unscaledTime > until || !GameOptions.ShowDialogBallon)
            {
                Destroy(gameObject);
                return;
            }
            Follow();
        }

        private void OnDestroy()
        {
            if (view && UiManager.Instance)
            {
                UiManager.Instance.Close(view);
            }
            ChatBalloon cur;
            // Removes the entry only if it still points at this balloon, so a replacement
            // registered by Say is kept.
            if (target && live.TryGetValue(target, out cur) && cur == this)
            {
                live.Remove(target);
            }
        }
    }
}
