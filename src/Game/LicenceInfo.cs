/*
 * Builds the text and pointer behaviour for licences and for the Licence Window's mounted-licence
 * cell. SetupPage wires the cell once. It adds a Tip component for the hover card and click, and
 * an ItemSlot that accepts licence items and passes them to Mount. Mount checks its input, then
 * runs a "licence.mount" progress op: the first delegate checks that the licence is earned and
 * sets MountedLicence, and the second plays a sound, posts to chat and refreshes the inventory.
 * RefreshPage redraws the cell and its texts from Mounted, which reads the shared current profile
 * through P.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The skill-book (Licences) items and the Licence Window's mounted-licence cell (ID_INVEN_LICENSE_POSITEM).
    /// A licence dropped in mounts it; hovering the cell shows its name, effect and needs; clicking it opens the licences.
    /// </summary>
    public static class LicenceInfo
    {
        /// <summary>
        /// Reads PlayerProfile.Current on every access, so each call sees whichever profile is
        /// current at that moment, including inside Mount's later callbacks.
        /// </summary>
        private static PlayerProfile P => PlayerProfile.Current;

        /// <summary>The lines listing a licence's needs, each with the player's progress towards it.</summary>
        public static List<string> ConditionLines(Licence l, PlayerProfile p)
        {
            var c = new List<string>();
            if (l == null)
            {
                return c;
            }
            if (!l.Obtainable)
            {
                c.Add("Needs a game mode this version doesn't have.");
                return c;
            }
            for (int i = 0; i < l.Needs.Count; i++)
            {
                var n = l.Needs[i];
                // Progress is capped at the requirement, so 250 wins against a need of 100 shows
                // "100 / 100". With no profile it shows 0.
                int have = p != null ? Mathf.Min(Licences.Stat(p, n.Item1), n.Item2) : 0;
                // When AnyOne is set, the needs are alternatives and an "or" line goes between
                // each pair: two needs give need, "or", need. Otherwise the needs are listed with
                // no separator.
                if (i > 0 && l.AnyOne)
                {
                    c.Add("or");
                }

                c.Add(StatName(n.Item1) + "  " + have.ToString("N0") + " / " + n.Item2.ToString("N0"));
            }
            return c;
        }

        public static string StatName(string stat)
        {
            // A stat of the form Licence_<id> names another licence. Substring(8) drops the
            // eight-character prefix, so "Licence_12" becomes "Licence " plus licence 12's name.
            // If the rest is not a number, or the id is unknown, the raw stat text is used
            // instead.
            if (stat.StartsWith("Licence_"))
            {
                return "Licence " + (int.TryParse(stat.Substring(8), out var lid) ? Licences.Get(lid)?.Name ?? stat : stat);
            }
            // Any key not in this table is returned unchanged.
            return stat switch
            {
                "HuvCaught" => "HUVs caught",
                "RacesEntered" => "Races",
                "RacesWon" => "Wins",
                "Quests" => "Main quests",
                "RacePoints" => "Race points",
                "RacesCras" => "Cras races",
                "RacesMoon" => "Moon Palace races",
                "RacesKoi" => "Koinonia races",
                "RacesOros" => "Oros races",
                "MaxEnhance" => "Best part enhance",
                _ => stat,
            };
        }

        /// <summary>Hovering a licence icon shows its card (name / effect / needs).</summary>
        public static void AttachTooltip(RectTransform cell, Licence l)
        {
            if (!cell || l == null)
            {
                return;
            }
            // Pointer events need a raycast-target Graphic. A nearly invisible Image makes the
            // cell hoverable without drawing anything.
            if (!cell.TryGetComponent<Graphic>(out _))
            {
                var g = cell.gameObject.AddComponent<Image>();
                g.color = new Color(0, 0, 0, 0.001f);
            }
            // An existing Hover is reused, so repeated calls only retarget it instead of stacking
            // components.
            var h = cell.TryGetComponent<Hover>(out var existing) ? existing : cell.gameObject.AddComponent<Hover>();
            h.Licence = l;
        }

        /// <summary>
        /// Returns null when there is no profile, when the mounted id is negative, or when the
        /// player's earned list lacks that id. A mounted id that is no longer held therefore shows
        /// as an empty cell.
        /// </summary>
        public static Licence Mounted(PlayerProfile p) =>
            p != null && p.MountedLicence >= 0 && p.Licences.Contains(p.MountedLicence)
                ? Licences.Get(p.MountedLicence)
                : null;

        // ---------------- the Licence Window (ID_INVEN_LICENSE_POSITEM) ----------------
        internal static void SetupPage(NuiView v)
        {
            if (!v)
            {
                return;
            }
            // The skill-book hotkey button and the four hover rim frames start hidden.
            OriginalMenus.Hide(v, "ID_MAINBUTTON_HOTKEY_SKILLBOOK",
                "ID_INVEN_LICENSE_HOVER1ST", "ID_INVEN_LICENSE_HOVER2ND", "ID_INVEN_LICENSE_HOVER3RD", "ID_INVEN_LICENSE_HOVER4TH");
            var cell = v.Control("ID_INVEN_LICENSE_POSITEM");
            if (!cell)
            {
                return;
            }
            var tip = cell.gameObject.TryGetComponent<Tip>(out var t) ? t : cell.gameObject.AddComponent<Tip>();
            if (!cell.TryGetComponent<Graphic>(out _))
            {
                cell.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            }
            // Only the cell itself stays a raycast target, so child graphics don't take the
            // pointer events meant for the cell's Tip and drop slot.
            foreach (var g in cell.GetComponentsInChildren<Graphic>(true))
            {
                g.raycastTarget = g.gameObject == cell.gameObject;
            }
            // Because this is a delegate, the licence is looked up at hover time, and the tooltip
            // follows later mounts without running setup again.
            tip.Licence = () => Mounted(P);
            tip.Page = v;
            tip.Click = () => WorkshopMenus.Licences();
            var drop = ItemSlot.On((RectTransform)cell.transform);
            // Only licence items are accepted. A drop mounts the licence by id, with no completion
            // callback.
            drop.Accept = e => e.Kind == BagKind.Licence;
            drop.Dropped = e => Mount(e.LicenceId, null);
            RefreshPage(v);
        }

        public static void Mount(int id, Action<bool> done = null)
        {
            var l = Licences.Get(id);
            if (l == null || P == null)
            {
                done?.Invoke(false);
                return;
            }
            // Mounting the licence that is already mounted reports false without running the op.
            if (P.MountedLicence == id)
            {
                done?.Invoke(false);
                return;
            }
            // A null Effect is sent as an empty string.
            var args = new Dictionary<string, object> { ["id"] = l.Id, ["effect"] = l.Effect ?? "", ["value"] = l.Value };
            Progress.Op("licence.mount", args,
                () =>
                {
                    // A licence that exists but is not in the earned list returns an error, and
                    // MountedLicence is left unchanged.
                    if (!P.Licences.Contains(l.Id))
                    {
                        return new Progress.Result { Error = "Not earned." };
                    }
                    P.MountedLicence = l.Id;
                    return new Progress.Result { Ok = true };
                },
                r =>
                {
                    if (r.Ok)
                    {
                        AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL");
                        ChatBox.System(l.Name + " mounted.");
                    }
                    // The inventory refresh and the done callback run on failure as well as
                    // success; done receives r.Ok.
                    InventoryWindow.RefreshIfOpen();
                    done?.Invoke(r.Ok);
                });
        }

        /// <summary>Redraw the Licence Window's mounted-licence cell and texts from the player's roster: the empty cell,
        /// or the mounted licence's 64px icon.</summary>
        internal static void RefreshPage(NuiView v)
        {
            if (!v || P == null)
            {
                return;
            }
            var l = Mounted(P);
            var cell = v.Control("ID_INVEN_LICENSE_POSITEM");
            if (cell)
            {
                // The cell's direct RawImage children are shown only while nothing is mounted.
                // Deeper descendants are left as they are.
                foreach (var g in cell.GetComponentsInChildren<RawImage>(true))
                {
                    if (g.transform.parent == cell.transform)
                    {
                        g.enabled = l == null;
                    }
                }
                // Clears the child named "item" before a new tile may be drawn, so repeated
                // refreshes don't stack tiles.
                OriginalMenus.Remove(cell.transform, "item");
                if (l != null)
                {
                    var ti = OriginalMenus.ItemTile(cell.transform, Vector2.zero, new Vector2(64, 64), l.IdName, l.Name);
                    // The tile's graphics stop catching the pointer, so hover, click and drop
                    // still reach the cell underneath.
                    foreach (var g in ti.GetComponentsInChildren<Graphic>(true))
                    {
                        g.raycastTarget = false;
                    }
                }
            }
            // earned is the size of the player's licence list, and total is the size of the full
            // licence list.
            int earned = P.Licences.Count, total = Licences.All.Count;
            // With nothing mounted, the description shows earned/total, for example "Licences
            // earned: 3 / 20".
            v.SetText("ID_INVEN_LICENSE_TITLE", l != null ? l.Name : "No licence mounted");
            v.SetText("ID_INVEN_LICENSE_DESC", l != null
                ? ItemCatalog.Clean(l.Info)
                : "Licences earned: " + earned + " / " + total + ". Click the icon to open the licences (L) and mount one for its bonus.");
            v.SetText("ID_INVEN_LICENSE_EFFECT", l != null ? "- " + ItemCatalog.Clean(l.EffectText) : "");
        }

        /// <summary>
        /// Used by AttachTooltip on plain licence icons: entering shows the fixed licence's card,
        /// and leaving hides it.
        /// </summary>
        private class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Licence Licence;
            public void OnPointerEnter(PointerEventData e)
            {
                ItemTooltip.ShowLicence(Licence, (RectTransform)transform);
            }
            public void OnPointerExit(PointerEventData e)
            {
                ItemTooltip.Hide();
            }
        }

        /// <summary>Mounted-licence cell in the Licence Window: hover shows the card and lights the four rim backings; click
        /// opens the licences.</summary>
        private class Tip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            /// <summary>
            /// Held as a function so it is evaluated on each pointer enter, not once at setup.
            /// </summary>
            public Func<Licence> Licence;
            public Action Click;
            public NuiView Page;
            private void Frame(bool on)
            {
                // If Page is unset, the rim frames are simply skipped.
                foreach (var n in new[] { "1ST", "2ND", "3RD", "4TH" }) Page?.SetVisible("ID_INVEN_LICENSE_HOVER" + n, on);
            }
            public void OnPointerEnter(PointerEventData e)
            {
                Frame(true);
                var l = Licence?.Invoke();
                // On an empty cell the rim frames still light, but no card is shown.
                if (l != null) ItemTooltip.ShowLicence(l, (RectTransform)transform);
            }
            public void OnPointerExit(PointerEventData e)
            {
                Frame(false);
                ItemTooltip.Hide();
            }
            public void OnPointerClick(PointerEventData e)
            {
                UiSounds.Click();
                // The tooltip is hidden before Click runs, so it doesn't stay on screen once the
                // licences open.
                ItemTooltip.Hide();
                Click?.Invoke();
            }
        }
    }
}
