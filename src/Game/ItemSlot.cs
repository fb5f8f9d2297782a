/*
 * Makes a UI cell act as an item slot whose behaviour comes from callbacks set by its owner, with
 * Entry read again at each event because the bag can change. Pointer events drive tooltips, sounds
 * and click callbacks. Dragging uses static state shared by all slots: OnBeginDrag records the
 * entry and makes a ghost icon, OnDrag moves it, and OnEndDrag sends the entry to the first other
 * slot found under the pointer. If no slot takes it, the entry goes to this slot's DroppedOutside
 * when the pointer is over the window or any view. Drag starts only on slots that set
 * DroppedOutside.
 */
using System;
using System.Collections.Generic;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// One inventory/shop item cell: hover/click, tooltip, drag-and-drop
    /// equipping.
    /// </summary>
    public sealed class ItemSlot : MonoBehaviour,
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>The item shown here; re-read on demand (the bag changes).</summary>
        public Func<BagEntry> Entry;

        /// <summary>Tooltip source for PERF parts (which live in PartItem).</summary>
        public Func<PartItem> Visual;

        /// <summary>
        /// Single and right clicks pass the entry even when it is null; the owner must handle an
        /// empty slot.
        /// </summary>
        public Action<BagEntry> LeftClick;
        public Action<BagEntry> RightClick;
        public Action<BagEntry> DoubleClick;

        /// <summary>Called when a drag ends over this slot.</summary>
        public Action<BagEntry> Dropped;

        /// <summary>Called when a drag ends outside any slot (equipped/spare removal).</summary>
        public Action<BagEntry> DroppedOutside;

        /// <summary>Whether the slot will take a dragged item.</summary>
        public Func<BagEntry, bool> Accept;

        /// <summary>Hover feedback.</summary>
        public Action<bool> Hover;

        /// <summary>The item window's rect, so drops on its blank middle still remove it.</summary>
        public RectTransform Window;

        // ------------------------------------------------------------------
        // Drag state. One drag at a time.
        // ------------------------------------------------------------------

        private static RawImage ghost;
        /// <summary>
        /// Shared by every slot; it is set in OnBeginDrag and cleared at the start of OnEndDrag.
        /// </summary>
        private static BagEntry dragging;
        public static BagEntry Dragging => dragging;

        public static ItemSlot On(Transform rt)
        {
            if (!rt) return null;
            // A cell with no graphic gets an almost fully transparent Image so pointer raycasts
            // can hit it; the existing slot is reused, so calling this twice does not add a second
            // one.
            if (rt.TryGetComponent<Graphic>(out var g)) g.raycastTarget = true;
            else { var img = rt.gameObject.AddComponent<Image>(); img.color = new Color(0, 0, 0, 0.001f); }
            return rt.TryGetComponent<ItemSlot>(out var slot) ? slot : rt.gameObject.AddComponent<ItemSlot>();
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Hover feedback and tooltips are off while any drag is running.
            if (dragging != null) return;
            var entry = Entry?.Invoke();
            Hover?.Invoke(true);
            if (entry != null) ItemTooltip.Show(entry, transform as RectTransform);
            else
            {
                var part = Visual?.Invoke();
                if (part != null) PartTip(part, transform as RectTransform);
            }
        }

        public void OnPointerExit(PointerEventData e)
        {
            ItemTooltip.Hide();
            Hover?.Invoke(false);
        }

        public void OnPointerClick(PointerEventData e)
        {
            // A release that ends a drag also reports a click; it is ignored here.
            if (e.dragging) return;

            var entry = Entry?.Invoke();
            if (e.button == PointerEventData.InputButton.Right)
            {
                ItemTooltip.Hide();
                RightClick?.Invoke(entry);
                return;
            }
            if (e.button != PointerEventData.InputButton.Left) return;

            // The first click of a double click has a count of 1 and goes to LeftClick; only the
            // second one reaches DoubleClick, and without a handler or an entry it also falls
            // through to LeftClick.
            if (e.clickCount >= 2 && DoubleClick != null && entry != null)
            {
                ItemTooltip.Hide();
                DoubleClick(entry);
                return;
            }
            if (LeftClick != null)
            {
                UiSounds.Click();
                LeftClick(entry);
            }
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // Only slots with DroppedOutside can start a drag, and empty ones cannot.
            if (DroppedOutside == null) return;
            var entry = Entry?.Invoke();
            if (entry == null) return;

            dragging = entry;
            ItemTooltip.Hide();
            // The ghost is put under the UI root, or under this slot's root, so the slot's own
            // layout does not clip it.
            var canvas = UiManager.Instance ? UiManager.Instance.Root : transform.root;
            var rt = NuiView.NewRect("Drag Item", canvas);
            rt.sizeDelta = new Vector2(46, 46);
            ghost = rt.gameObject.AddComponent<RawImage>();
            var icon = OriginalMenus.ItemIcon(entry.Icon, out var uv);
            if (!icon) icon = OriginalMenus.NotAvailableIcon(out uv);
            ghost.texture = icon;
            ghost.uvRect = uv;
            // Entries that have a swatch show a flat colour in place of the icon.
            if (ItemCatalog.Swatch(entry) is { } swatch)
            {
                ghost.texture = null;
                ghost.color = swatch;
            }
            ghost.raycastTarget = false;
            // Only the alpha changes, so an icon keeps its white tint and a swatch keeps its
            // colour, both at 0.8.
            ghost.color = new Color(ghost.color.r, ghost.color.g, ghost.color.b, 0.8f);
            // Places the ghost under the pointer at once rather than waiting for the first move.
            OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (!ghost) return;
            // The screen point is turned into coordinates local to the ghost's parent; if that
            // fails, the ghost stays where it was.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    ghost.transform.parent as RectTransform, e.position, e.pressEventCamera, out var p))
                ((RectTransform)ghost.transform).localPosition = p;
        }

        public void OnEndDrag(PointerEventData e)
        {
            // The shared state is cleared before any return below, so no drag state is left behind
            // whatever the outcome.
            var entry = dragging;
            dragging = null;
            if (ghost) Destroy(ghost.gameObject);
            ghost = null;
            if (entry == null) return;

            var hits = new List<RaycastResult>();
            if (EventSystem.current) EventSystem.current.RaycastAll(e, hits);

            // Hits are checked in raycast order; a slot without Dropped is skipped and the search
            // goes on.
            foreach (var hit in hits)
            {
                var target = hit.gameObject.GetComponentInParent<ItemSlot>();
                if (target && target != this && target.Dropped != null)
                {
                    // Without an Accept check, a slot refuses only licences; a refused drop shows
                    // a message and nothing is moved.
                    if (target.Accept != null ? !target.Accept(entry) : entry.Kind == BagKind.Licence)
                    {
                        UiPopup.Message(ItemCatalog.Text("10933", "You cannot equip this part."), null);
                        return;
                    }
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP", 1f);
                    target.Dropped(entry);
                    return;
                }
                // Dropping on its own slot cancels the drag with no callback.
                if (target == this) return;
            }

            // Not over a slot: a drop anywhere on the window (including its
            // blank middle) is still "back into the bag".
            bool overWindow = (Window && RectTransformUtility.RectangleContainsScreenPoint(Window, e.position, e.pressEventCamera))
                              || System.Linq.Enumerable.Any(hits, h => h.gameObject.GetComponentInParent<NuiView>());
            if (overWindow) DroppedOutside?.Invoke(entry);
        }

        private static void PartTip(PartItem part, RectTransform near)
        {
            ItemTooltip.ShowVisual(part, near);
        }
    }
}
