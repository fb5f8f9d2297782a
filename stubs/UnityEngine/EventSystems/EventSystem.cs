// Stand-in for the Unity engine: the EventSystem (current system, selection, RaycastAll
// hit-testing of UI graphics by draw order) and the pointer event dispatch that the engine's
// input module performs. The dispatch is driven by the mouse device (see
// InputSystemUIInputModule) and by the public StandIn* helpers used by the console device
// and tests.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        // Enabled systems; the first is current, as in the engine.
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        private GameObject m_Selected;
        private bool m_SelectionGuard;

        /// <summary>Distance in pixels a pressed pointer moves before a drag starts.</summary>
        public int pixelDragThreshold { get; set; } = 10;

        public static EventSystem current
        {
            get
            {
                // A system destroyed without OnDisable (DestroyImmediate of a parent) drops out here.
                s_Systems.RemoveAll(s => !s);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => m_Selected;

        public bool alreadySelecting => m_SelectionGuard;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + (selected ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_Selected) return;
                var old = m_Selected;
                if (old) foreach (var s in StandInHandlers<Selectable>(old)) Guard(() => s.StandInDeselect(pointer));
                m_Selected = selected;
                if (selected) foreach (var s in StandInHandlers<Selectable>(selected)) Guard(() => s.StandInSelect(pointer));
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        /// <summary>
        /// Every raycast-target graphic under the point, topmost first: canvases by render mode
        /// (overlay above the rest) and sorting order, then later in the hierarchy above earlier.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            if (eventData == null) return;
            raycastResults.AddRange(StandInHitTest(eventData.position));
        }

        /// <summary>True when the mouse pointer is over a UI graphic that takes raycasts.</summary>
        public bool IsPointerOverGameObject()
        {
            return StandInHitTest(StandInPointer.Position).Count > 0;
        }

        // ---- hit testing ---------------------------------------------------------------------

        private struct Hit
        {
            public RaycastResult Result;
            public int Overlay;
            public int Order;
            public int Index;
        }

        internal static List<RaycastResult> StandInHitTest(Vector2 screen)
        {
            Canvas.StandInLayoutAll();
            var hits = new List<Hit>();
            int index = 0;
            var corners = new Vector3[4];
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!c || !c.isActiveAndEnabled || !c.isRootCanvas) continue;
                int overlay = c.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0;
                Walk(c.transform, c, c.sortingOrder, true, new List<RectTransform>(), screen, overlay, ref index, hits, corners);
            }
            hits.Sort((a, b) =>
            {
                if (a.Overlay != b.Overlay) return b.Overlay.CompareTo(a.Overlay);
                if (a.Order != b.Order) return b.Order.CompareTo(a.Order);
                return b.Index.CompareTo(a.Index);
            });
            var results = new List<RaycastResult>(hits.Count);
            for (int i = 0; i < hits.Count; i++)
            {
                var r = hits[i].Result;
                r.index = i;
                results.Add(r);
            }
            return results;
        }

        // Pre-order walk of a canvas hierarchy: parents draw before children, earlier siblings
        // before later ones, so a larger index is drawn on top.
        private static void Walk(Transform t, Canvas canvas, int order, bool blocks, List<RectTransform> clips,
            Vector2 screen, int overlay, ref int index, List<Hit> hits, Vector3[] corners)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var nested = go.GetComponent<Canvas>();
            if (nested != null)
            {
                // A disabled canvas draws nothing below it.
                if (!nested.enabled) return;
                if (nested != canvas && nested.overrideSorting) order = nested.sortingOrder;
                canvas = nested;
            }
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
                blocks = group.ignoreParentGroups ? group.blocksRaycasts : blocks && group.blocksRaycasts;
            var mask = go.GetComponent<RectMask2D>();
            bool clipped = mask != null && mask.enabled && t is RectTransform;
            if (clipped) clips.Add((RectTransform)t);

            var g = go.GetComponent<Graphic>();
            if (g != null && g.enabled)
            {
                int depth = index++;
                if (g.raycastTarget && blocks && t is RectTransform rt && HasRaycaster(canvas)
                    && Inside(rt, screen) && clips.TrueForAll(m => Inside(m, screen)))
                {
                    hits.Add(new Hit
                    {
                        Result = new RaycastResult
                        {
                            gameObject = go,
                            depth = depth,
                            sortingOrder = order,
                            screenPosition = screen,
                            distance = 0f,
                        },
                        Overlay = overlay,
                        Order = order,
                        Index = depth,
                    });
                }
            }
            for (int i = 0; i < t.childCount; i++)
                Walk(t.GetChild(i), canvas, order, blocks, clips, screen, overlay, ref index, hits, corners);
            if (clipped) clips.RemoveAt(clips.Count - 1);
        }

        // Graphics are hit only through a GraphicRaycaster on their canvas, as in the engine.
        private static bool HasRaycaster(Canvas canvas)
        {
            var r = canvas.GetComponent<GraphicRaycaster>();
            return r != null && r.isActiveAndEnabled;
        }

        private static bool Inside(RectTransform rt, Vector2 screen)
        {
            return RectTransformUtility.StandInToRectNoLayout(rt, screen, null, out float a, out float b)
                   && a >= 0f && a <= 1f && b >= 0f && b <= 1f;
        }

        // ---- handler lookup and execution ---------------------------------------------------------

        // Components of one GameObject that implement T and may receive events: behaviours
        // only while active and enabled.
        internal static List<T> StandInHandlers<T>(GameObject go) where T : class
        {
            var list = new List<T>();
            if (!go || !go.activeInHierarchy) return list;
            // Cheap check first; most objects up a hierarchy have no handler at all.
            if (go.GetComponent<T>() == null) return list;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (!ReferenceEquals(c.gameObject, go) || !(c is T t)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                list.Add(t);
            }
            return list;
        }

        private static bool CanHandle<T>(GameObject go) where T : class => StandInHandlers<T>(go).Count > 0;

        /// <summary>The first object from go up its parents that has a handler for T.</summary>
        internal static GameObject StandInEventHandler<T>(GameObject go) where T : class
        {
            for (var t = go ? go.transform : null; t != null; t = t.parent)
                if (CanHandle<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        internal static bool StandInExecute<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call)
            where T : class
        {
            var handlers = StandInHandlers<T>(go);
            foreach (var h in handlers) Guard(() => call(h, data));
            return handlers.Count > 0;
        }

        internal static GameObject StandInExecuteHierarchy<T>(GameObject root, PointerEventData data,
            Action<T, PointerEventData> call) where T : class
        {
            var go = StandInEventHandler<T>(root);
            if (go) StandInExecute(go, data, call);
            return go;
        }

        // A handler that throws is logged and the dispatch goes on, as the engine does.
        private static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ---- stand-in pointer API (not part of the engine's interface) ----------------------------

        /// <summary>The screen point (pixels) at the centre of an object's rect.</summary>
        public static Vector2 StandInScreenPoint(GameObject go)
        {
            if (!go || !(go.transform is RectTransform rt)) return StandInPointer.Position;
            Canvas.StandInLayoutAll();
            var corners = new Vector3[4];
            RectTransformUtility.StandInScreenCorners(rt, null, corners);
            return new Vector2((corners[0].x + corners[2].x) * 0.5f, (corners[0].y + corners[2].y) * 0.5f);
        }

        /// <summary>
        /// Clicks go as the pointer would: the pointer moves onto the middle of it (enter), then
        /// down, up and click go to the first object up from the part of go met there that handles
        /// each event. The object need not be topmost. Returns false when go is missing or inactive.
        /// </summary>
        public static bool StandInClick(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (!go || !go.activeInHierarchy) return false;
            var at = StandInScreenPoint(go);
            go = PartAt(go, at);
            StandInPointer.MoveTo(at, go, true);
            StandInPointer.Press(button, go);
            StandInPointer.Release(button, go);
            return true;
        }

        // The pointer at a point of go meets the topmost graphic there: when that is go or a part
        // of it (a slider's hit area over its control), the events start from that part.
        private static GameObject PartAt(GameObject go, Vector2 screen)
        {
            var hits = StandInHitTest(screen);
            return hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(go.transform) ? hits[0].gameObject : go;
        }

        /// <summary>Clicks whatever is topmost at a screen point. Returns the object hit, or null.</summary>
        public static GameObject StandInClickAt(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var target = StandInPointer.MoveTo(screen, null, false);
            StandInPointer.Press(button, target);
            StandInPointer.Release(button, target);
            return target;
        }

        /// <summary>Moves the pointer to a screen point, sending exit/enter (and drag) events.</summary>
        public static GameObject StandInPointerMove(Vector2 screen)
        {
            return StandInPointer.MoveTo(screen, null, false);
        }

        /// <summary>Moves the pointer onto go (whatever covers it), sending exit/enter events.</summary>
        public static void StandInHover(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            StandInPointer.MoveTo(StandInScreenPoint(go), go, true);
        }

        /// <summary>Presses a pointer button over whatever the pointer is on.</summary>
        public static void StandInPointerDown(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            StandInPointer.Press(button, StandInPointer.Hovered);
        }

        /// <summary>Releases a pointer button over whatever the pointer is on.</summary>
        public static void StandInPointerUp(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            StandInPointer.Release(button, StandInPointer.Hovered);
        }

        /// <summary>
        /// Drags from go to a screen point in a few steps with the left button (begin drag, drag,
        /// then release and end drag over whatever is topmost at the end point).
        /// </summary>
        public static void StandInDrag(GameObject from, Vector2 to, int steps = 4)
        {
            if (!from || !from.activeInHierarchy) return;
            var start = StandInScreenPoint(from);
            from = PartAt(from, start);
            StandInPointer.MoveTo(start, from, true);
            StandInPointer.Press(PointerEventData.InputButton.Left, from);
            steps = Math.Max(1, steps);
            GameObject over = from;
            for (int i = 1; i <= steps; i++)
                over = StandInPointer.MoveTo(Vector2.Lerp(start, to, i / (float)steps), null, false);
            StandInPointer.Release(PointerEventData.InputButton.Left, over);
        }

        /// <summary>Drags from one object to the centre of another.</summary>
        public static void StandInDrag(GameObject from, GameObject to, int steps = 4)
        {
            if (!to) return;
            StandInDrag(from, StandInScreenPoint(to), steps);
        }

        /// <summary>Forgets pointer state (hover, presses) without sending events.</summary>
        public static void StandInResetPointer()
        {
            StandInPointer.Reset();
        }

        /// <summary>
        /// One pointer (the mouse) with per-button press/drag state and a shared hover, run the
        /// way the engine's pointer input module runs it.
        /// </summary>
        internal static class StandInPointer
        {
            private static PointerEventData[] s_Buttons;
            private static readonly GameObject[] s_LastPress = new GameObject[3];
            private static readonly List<GameObject> s_Hovered = new List<GameObject>();

            internal static Vector2 Position;

            internal static GameObject Hovered;

            internal static void Reset()
            {
                s_Buttons = null;
                Hovered = null;
                s_Hovered.Clear();
                Array.Clear(s_LastPress, 0, s_LastPress.Length);
            }

            private static PointerEventData Data(PointerEventData.InputButton button)
            {
                if (s_Buttons == null)
                {
                    s_Buttons = new PointerEventData[3];
                    for (int i = 0; i < 3; i++)
                        s_Buttons[i] = new PointerEventData(current) { button = (PointerEventData.InputButton)i, position = Position };
                }
                return s_Buttons[(int)button];
            }

            /// <summary>Moves the pointer; the target is forced or found by a raycast. Returns the target.</summary>
            internal static GameObject MoveTo(Vector2 position, GameObject forced, bool useForced)
            {
                var raycast = new RaycastResult();
                GameObject target;
                if (useForced)
                {
                    target = forced;
                    raycast.gameObject = forced;
                    raycast.screenPosition = position;
                }
                else
                {
                    var hits = StandInHitTest(position);
                    raycast = hits.Count > 0 ? hits[0] : new RaycastResult();
                    target = raycast.gameObject;
                }
                var delta = position - Position;
                Position = position;
                for (int i = 0; i < 3; i++)
                {
                    var d = Data((PointerEventData.InputButton)i);
                    d.position = position;
                    d.delta = delta;
                    d.pointerCurrentRaycast = raycast;
                }
                EnterExit(target);
                for (int i = 0; i < 3; i++) ProcessDrag(Data((PointerEventData.InputButton)i));
                return target;
            }

            // Exit goes to the old hovered chain up to the common ancestor, enter to the new one.
            private static void EnterExit(GameObject newEnter)
            {
                var data = Data(PointerEventData.InputButton.Left);
                if (!newEnter || !Hovered)
                {
                    foreach (var h in s_Hovered.ToArray())
                        StandInExecute<IPointerExitHandler>(h, data, (x, e) => x.OnPointerExit(e));
                    s_Hovered.Clear();
                    if (!newEnter)
                    {
                        SetEnter(null);
                        return;
                    }
                }
                if (Hovered == newEnter) return;
                var common = CommonRoot(Hovered, newEnter);
                if (Hovered)
                {
                    for (var t = Hovered.transform; t != null; t = t.parent)
                    {
                        if (common && common.transform == t) break;
                        StandInExecute<IPointerExitHandler>(t.gameObject, data, (x, e) => x.OnPointerExit(e));
                        s_Hovered.Remove(t.gameObject);
                    }
                }
                SetEnter(newEnter);
                for (var t = newEnter.transform; t != null; t = t.parent)
                {
                    if (common && common.transform == t) break;
                    StandInExecute<IPointerEnterHandler>(t.gameObject, data, (x, e) => x.OnPointerEnter(e));
                    s_Hovered.Add(t.gameObject);
                }
                SetEnter(newEnter);
            }

            private static void SetEnter(GameObject go)
            {
                Hovered = go;
                for (int i = 0; i < 3; i++)
                {
                    var d = Data((PointerEventData.InputButton)i);
                    d.pointerEnter = go;
                    d.hovered.Clear();
                    d.hovered.AddRange(s_Hovered);
                }
            }

            private static GameObject CommonRoot(GameObject a, GameObject b)
            {
                if (!a || !b) return null;
                for (var ta = a.transform; ta != null; ta = ta.parent)
                    for (var tb = b.transform; tb != null; tb = tb.parent)
                        if (ta == tb) return ta.gameObject;
                return null;
            }

            internal static void Press(PointerEventData.InputButton button, GameObject over)
            {
                var data = Data(button);
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.useDragThreshold = true;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;

                // Pressing anything that is not the selected object (or its selectable owner)
                // clears the selection first.
                var es = current;
                if (es && StandInEventHandler<Selectable>(over) != es.currentSelectedGameObject)
                    es.SetSelectedGameObject(null, data);

                var pressed = StandInExecuteHierarchy<IPointerDownHandler>(over, data, (x, e) => x.OnPointerDown(e));
                var click = StandInEventHandler<IPointerClickHandler>(over);
                if (!pressed) pressed = click;

                float now = Time.unscaledTime;
                int b = (int)button;
                if (pressed && pressed == s_LastPress[b] && now - data.clickTime < 0.3f) data.clickCount++;
                else data.clickCount = 1;
                data.clickTime = now;

                data.pointerPress = pressed;
                data.rawPointerPress = over;
                data.pointerClick = click;
                data.pointerDrag = StandInEventHandler<IDragHandler>(over);
            }

            internal static void Release(PointerEventData.InputButton button, GameObject over)
            {
                var data = Data(button);
                if (data.pointerPress) StandInExecute<IPointerUpHandler>(data.pointerPress, data, (x, e) => x.OnPointerUp(e));
                var upHandler = StandInEventHandler<IPointerClickHandler>(over);
                if (data.pointerClick && data.pointerClick == upHandler && data.eligibleForClick)
                    StandInExecute<IPointerClickHandler>(data.pointerClick, data, (x, e) => x.OnPointerClick(e));
                if (data.pointerDrag && data.dragging)
                    StandInExecute<IEndDragHandler>(data.pointerDrag, data, (x, e) => x.OnEndDrag(e));

                s_LastPress[(int)button] = data.pointerPress;
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.pointerClick = null;
                data.dragging = false;
                data.pointerDrag = null;

                // The release may end over something new (after a drag): hover follows it.
                if (over != Hovered)
                {
                    EnterExit(null);
                    EnterExit(over);
                }
            }

            private static void ProcessDrag(PointerEventData data)
            {
                if (!data.pointerDrag || data.delta == Vector2.zero) return;
                if (!data.dragging)
                {
                    var es = current;
                    float threshold = es ? es.pixelDragThreshold : 10f;
                    if (data.useDragThreshold && (data.pressPosition - data.position).sqrMagnitude < threshold * threshold) return;
                    StandInExecute<IBeginDragHandler>(data.pointerDrag, data, (x, e) => x.OnBeginDrag(e));
                    data.dragging = true;
                }
                if (!data.pointerDrag) return;
                // Once dragging, a press on another object is released and can no longer click.
                if (data.pointerPress != data.pointerDrag)
                {
                    if (data.pointerPress) StandInExecute<IPointerUpHandler>(data.pointerPress, data, (x, e) => x.OnPointerUp(e));
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                    data.rawPointerPress = null;
                }
                StandInExecute<IDragHandler>(data.pointerDrag, data, (x, e) => x.OnDrag(e));
            }
        }
    }
}
