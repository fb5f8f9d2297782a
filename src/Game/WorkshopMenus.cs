/*
 * Builds and drives three in-game screens over the current PlayerProfile: a licence hall, a parts
 * shop whose four tabs share one parts box, and a manufacturing screen for skill books and
 * crafting. Each screen keeps its open views in static fields and registers button handlers by
 * control id through UiManager. A Refresh method then redraws everything from the profile. Every
 * change to the profile goes through Op, which gets an operation name, a payload dictionary, a
 * lambda that re-checks and changes the profile and returns a Result, and a callback that plays
 * effects and redraws. The open methods must run first, because the Refresh and Show helpers
 * return early while their view is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;
using static DriftCity.Game.Progress;

namespace DriftCity.Game
{
    /// <summary>
    /// The shop and the workshop: the licence hall, the parts shop with its four tabs
    /// (Buy / Upgrade / Combi / Modify) over a shared parts box, and the manufacturing screen
    /// where skill books are learned and items are made.
    /// </summary>
    public static class WorkshopMenus
    {
        #region Licences
        /// <summary>
        /// The licence grid is 8 rows of 13 cells, 104 in all. Licences past index 103 get no cell
        /// and no button.
        /// </summary>
        private const int LicRows = 8, LicCols = 13;
        /// <summary>
        /// licView is the hall screen and licDetail its popup. licDetail is null while the popup is
        /// closed, and that decides what the back handler and RefreshLicences do.
        /// </summary>
        static NuiView licView, licDetail;
        /// <summary>
        /// The licence shown in the popup. The EQUIP handler reads it at click time, and
        /// RefreshLicences redraws it after every change.
        /// </summary>
        static Licence licShown;

        /// <summary>
        /// A box page shows 20 parts. The Buy tab has 25 slots; RefreshBuy fills the first ones and
        /// clears the rest.
        /// </summary>
        const int BoxSlots = 20, BuySlots = 25;
        /// <summary>
        /// The tab names form the tab control ids, and each index matches the dialog at the same
        /// index of ShopTabDialogs. shopTabIndex indexes both arrays.
        /// </summary>
        static readonly string[] ShopTabs = { "BUY", "UPGRADE", "COMBI", "MODIFY" };
        static readonly int[] ShopTabDialogs = { 1250000, 1240000, 1260000, 1270000 };
        /// <summary>
        /// The enhancer kinds that the Upgrade tab's ingredient slot cycles through. The field
        /// enhancer is an index into this array.
        /// </summary>
        static readonly string[] Enhancers = { "i_n_00003", "i_n_00003_plus", "i_n_00003_deluxe" };

        static NuiView shopFrame, shopTab, shopBox;
        /// <summary>
        /// boxPage can be pushed out of range by the page arrows, and RefreshShop clamps it before
        /// use. boxSort picks one of the three orders in BoxParts, and enhancer indexes Enhancers.
        /// </summary>
        static int shopTabIndex, boxPage, boxSort, enhancer;   // 0 type, 1 date, 2 MITO
        /// <summary>
        /// Whether the Combi tab uses the PLUS seed. Clicking the seed slot toggles it, and it is
        /// passed to PerfRules.Seed and PerfRules.CombineChance.
        /// </summary>
        static bool seedPlus;
        /// <summary>
        /// -1 means no part is picked. Only the uid is kept, and Selected looks the part up again
        /// each time, so the selection survives re-sorting and always reads the part's current
        /// state. PartsShop, Grind and Combine reset it to -1 when the part no longer exists.
        /// </summary>
        static int selectedUid = -1;       // the box part the current tab works on

        /// <summary>
        /// Read on every access, so these shorthands follow whichever profile and UI manager are
        /// current at the time.
        /// </summary>
        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        #endregion

        #region Workshop

        /// <summary>
        /// makeList is the level-list screen, makeDetail the recipe popup and makeResult the result
        /// popup. Each one is null while closed.
        /// </summary>
        private static NuiView makeList, makeDetail, makeResult;
        /// <summary>
        /// The recipe in the detail popup. MakeOrLearn acts on it, and RefreshManufacturing redraws
        /// the popup for it.
        /// </summary>
        private static Recipe makeShown;
        /// <summary>
        /// Up to thirteen recipe cells per level row, placed 61 pixels apart by
        /// RefreshManufacturing.
        /// </summary>
        private const int MakeCols = 13;
        /// <summary>
        /// On opening, Manufacturing hides every control whose I1_1 data equals this string.
        /// </summary>
        private const string EmptySlotIcon = "124,337~140,356_ui_contents73.dds";
        /// <summary>
        /// Suffixes of the level-row control ids. A row's position in this array is the row number
        /// that RecipeRow returns.
        /// </summary>
        private static readonly string[] MakeRows = { "1", "10", "20", "30", "40", "50", "60", "70" };
        /// <summary>
        /// Only the first four level rows are shown, labelled Lv 1 to Lv 4 with these captions.
        /// Manufacturing deactivates the other rows.
        /// </summary>
        private static readonly string[] MakeRanks = { "Low", "Mid", "High", "Highest" };

        /// <summary>
        /// Builds an Op payload from name and value pairs. A name given twice makes ToDictionary
        /// throw.
        /// </summary>
        static Dictionary<string, object> D(params (string, object)[] kv) => kv.ToDictionary(x => x.Item1, x => x.Item2);
        /// <summary>
        /// Each read makes a new success Result.
        /// </summary>
        static Result Ok => new Result { Ok = true };
        /// <summary>
        /// A refused change: it carries the message, and Ok keeps the default value of its type.
        /// </summary>
        static Result Fail(string e) => new Result { Error = e };
        #endregion

        #region parts shop

        /// <summary>Icon id of a part: its type letter and its grade.</summary>
        private static string PartIcon(PerfPart p) =>
            $"i_{"sacb"[p.Type]}_{(p.Grade >= 3 ? "000003_g" : (p.Grade + 1).ToString("000000"))}";
        #endregion

        #region Licences (the Cost hall)

        /// <summary>Opens the licence hall.</summary>
        public static void Licences()
        {
            // Without a profile nothing opens, because every later step reads P.
            if (P == null)
            {
                return;
            }
            // Back handler: with the popup open it closes only the popup and returns true, so the
            // back is reported as handled. Otherwise it returns false and leaves the back to
            // OpenScreen.
            licView = OriginalMenus.OpenScreen(4710000, () =>
            {
                if (licDetail)
                {
                    CloseLicence();
                    return true;
                }
                return false;
            });
            // If no screen came back, no handlers are registered and nothing is drawn.
            if (!licView)
            {
                return;
            }
            OriginalMenus.HideDefaultBacks(licView);
            // A fresh visit starts with no popup, clearing anything left over from an earlier
            // visit.
            licDetail = null;
            licShown = null;
            Ui.On("ID_NLICENSE_EXIT", v => OriginalMenus.Close());
            Ui.On("ID_NLICENSE_POPUP_EXIT", v => CloseLicence());
            // EQUIP mounts an earned licence, or claims one whose conditions are met.
            Ui.On("ID_DIALOG_NLICENSE_POPUP_EQUIP_BTN", v =>
            {
                // licShown is read when the button is clicked, so the button acts on whatever
                // ShowLicence last displayed.
                Licence l = licShown;
                if (l == null)
                {
                    return;
                }
                // An earned licence is mounted unless it is already mounted. An unearned one is
                // claimed only when Met reports its conditions met. In every other case the click
                // does nothing.
                if (P.Licences.Contains(l.Id))
                {
                    if (P.MountedLicence != l.Id)
                    {
                        MountLicence(l);
                    }
                }
                else if (DriftCity.Game.Licences.Met(P, l))
                {
                    ClaimLicence(l);
                }
            });
            // Row numbers in these control ids start at 1.
            for (int r = 1; r <= LicRows; r++)
            {
                licView.SetVisible($"ID_DIALOG_NLICENSE_L{r}MONEY", false);      // row price tags
            }
            OriginalMenus.Hide(licView, new[] { "ID_DIALOG_NLICENSE_FIELD1", "ID_DIALOG_NLICENSE_FIELD2",
                "ID_DIALOG_NLICENSE_ITEMIMAGE_NEW0", "ID_DIALOG_NLICENSE_ITEMIMAGE_NEW1" });
            licView.SetText("ID_DIALOG_NLICENSE_TITLE", "Licences");
            // Registers one handler for each of the 104 grid buttons. The loop copies i into index
            // so each closure keeps its own cell number rather than the final value of i.
            for (int i = 0; i < LicRows * LicCols; i++)
            {
                int index = i;
                Ui.On(LicCell("BTN", i), v =>
                {
                    // The licence list is fetched at click time, and a cell past its end is
                    // ignored.
                    List<Licence> all = DriftCity.Game.Licences.All;
                    if (index < all.Count)
                    {
                        ShowLicence(all[index]);
                    }
                });
            }
            // Draws the grid once the handlers are in place.
            RefreshLicences();
        }

        /// <summary>Licence grid cells are numbered in rows of 13 inside their sub-panels.</summary>
        private static string LicCell(string part, int i) =>
            $"ID_DIALOG_NLICENSE_ITEMIMAGE_{part}{i / LicCols + 1}_{i % LicCols}";

        private static void RefreshLicences()
        {
            if (!licView)
            {
                return;
            }
            List<Licence> list = DriftCity.Game.Licences.All;
            // A negative MountedLicence means no licence is mounted.
            Licence mounted = P.MountedLicence >= 0 ? DriftCity.Game.Licences.Get(P.MountedLicence) : null;
            // Shows earned over total, for example 12 / 40 when 12 of 40 licences are earned.
            licView.SetText("ID_DIALOG_NLICENSE_ITEMMONEY", $"{P.Licences.Count} / {list.Count}");
            licView.SetText("ID_DIALOG_NLICENSE_EXPLAINTEXT",
                "Licences are earned by meeting their conditions; claim one when it is ready. One licence is mounted at a time for its bonus.\n" +
                "Mounted: " + (mounted?.Name ?? "none") + (mounted != null && !string.IsNullOrEmpty(mounted.EffectText) ? "  (" + mounted.EffectText + ")" : ""));
            // Each pass hides the stock icon and button of a cell and draws a tile on the cell's
            // BACK holder. BACK ids use a two-digit column counted from 01, while LicCell counts
            // columns from 0. Cell 14 is therefore BACK2_02 here but BTN2_1 in LicCell.
            for (int i = 0; i < LicRows * LicCols; i++)
            {
                licView.SetVisible(LicCell("ICON", i), false);           // names, not in-game icons
                licView.SetVisible(LicCell("BTN", i), false);
                NuiControlView back = licView.Control($"ID_DIALOG_NLICENSE_ITEMIMAGE_BACK{i / LicCols + 1}_{(i % LicCols + 1):00}");
                if (!back)
                {
                    continue;
                }
                RectTransform cell = (RectTransform)back.transform;
                // Cells past the end of the list lose any tile an earlier draw left there.
                if (i >= list.Count)
                {
                    OriginalMenus.Remove(cell, "item");        // fewer than 104 licences: an empty holder
                    continue;
                }
                Licence l = list[i];
                // ready is only true for unearned licences, so an earned licence never shows
                // CLAIM.
                bool mine = P.Licences.Contains(l.Id), on = P.MountedLicence == l.Id, ready = !mine && DriftCity.Game.Licences.Met(P, l);
                // Opacity is 1 for an earned or claimable licence, 0.45 for one that can still be
                // earned, and 0.25 for one that cannot be obtained.
                RectTransform tile = OriginalMenus.ItemTile(cell, new Vector2(4, 4), new Vector2(48, 48),
                    l.IdName, l.Name, null, 0, mine || ready ? 1f : (l.Obtainable ? 0.45f : 0.25f));
                // A mounted licence shows ON in green, a claimable one CLAIM in amber, and any
                // other licence no caption. Mounted licences are always earned, so they never
                // reach the CLAIM case.
                OriginalMenus.Caption(tile, "state", on ? "ON" : ready ? "CLAIM" : "", "Calibri 11 700",
                    on ? new Color(0.5f, 1, 0.5f) : new Color(1, 0.85f, 0.3f), TextAnchor.LowerCenter, false);
                // Clicking opens the popup. The second action writes the name and the cleaned info
                // into the hall's explain text.
                OriginalMenus.Clickable(cell, () => ShowLicence(l), () =>
                    licView.SetText("ID_DIALOG_NLICENSE_EXPLAINTEXT", $"{l.Name}: {Clean(l.Info)}"));
                LicenceInfo.AttachTooltip(cell, l);
            }
            // An open popup is redrawn so that its status line and EQUIP button follow a claim or
            // mount that has just happened.
            if (licDetail && licShown != null)
            {
                ShowLicence(licShown);
            }
        }

        /// <summary>The licence detail popup: name, blurb, the terms (bullets hidden, wrapped text
        /// set instead - clean game text here) and an EQUIP button for claim/mount.</summary>
        private static void ShowLicence(Licence l)
        {
            if (!licView)
            {
                return;
            }
            // The popup is opened once and reused by later clicks until CloseLicence clears
            // licDetail.
            if (!licDetail)
            {
                licDetail = OriginalMenus.Open(4720000);
                OriginalMenus.HideDefaultBacks(licDetail);
            }
            if (!licDetail)
            {
                return;
            }
            licShown = l;
            NuiView v = licDetail;
            // Unlike the grid, ready here ignores ownership. Earned licences never reach it,
            // because the status line and the EQUIP rule test mine first.
            bool mine = P.Licences.Contains(l.Id), on = P.MountedLicence == l.Id, ready = DriftCity.Game.Licences.Met(P, l);
            NuiControlView iconSlot = v.Control("ID_DIALOG_NLICENSE_POPUP_ICON");
            if (iconSlot)
            {
                OriginalMenus.ItemTile(iconSlot.transform, Vector2.zero, new Vector2(64, 64), l.IdName, l.Name);
            }
            v.SetText("ID_DIALOG_NLICENSE_POPUP_ICONNAME", l.Name);
            // Status priority: Mounted, then Earned, then Ready to claim, otherwise Not earned.
            v.SetText("ID_DIALOG_NLICENSE_POPUP_REWARDTIME", on ? "Mounted" : (mine ? "Earned" : (ready ? "Ready to claim" : "Not earned")));
            v.SetText("ID_DIALOG_NLICENSE_POPUP_EXPLAIN", Clean(l.Info + "\n" + l.Gain));
            v.SetText("ID_DIALOG_NLICENSE_POPUP_EFFECT", Clean(l.EffectText));
            NuiControlView terms = v.Control("ID_DIALOG_NLICENSE_POPUP_TERMS");
            if (terms)
            {
                // GetComponentsInChildren with true also reaches inactive children, so every
                // bullet image is turned off.
                foreach (RawImage bullet in terms.GetComponentsInChildren<RawImage>(true))
                {
                    bullet.enabled = false;
                }
                // Each need shows its progress capped at the target: a stat at 1,500 against a
                // need of 1,000 reads 1,000 / 1,000. When AnyOne is set, the needs are joined by
                // lines reading "or".
                string text = !l.Obtainable ? "Needs a mode this version doesn't have."
                    : string.Join(l.AnyOne ? "\nor\n" : "\n", l.Needs.Select(n => $"{StatName(n.key)}  {Mathf.Min(DriftCity.Game.Licences.Stat(P, n.key), n.n):N0} / {n.n:N0}"));
                Text t = OriginalMenus.Caption(terms.transform, "terms", text, "Calibri 12 400", Color.white, TextAnchor.UpperLeft, true);
                // Insets the wrapped text 8 px from each side, 4 px from the bottom and 6 px from
                // the top of the terms box.
                t.rectTransform.offsetMin = new Vector2(8, 4);
                t.rectTransform.offsetMax = new Vector2(-8, -6);
            }
            // EQUIP is enabled for an earned licence that is not mounted, or for an unearned one
            // whose conditions are met. A mounted licence leaves it disabled.
            v.SetEnabled("ID_DIALOG_NLICENSE_POPUP_EQUIP_BTN", mine ? !on : ready);
        }

        private static void CloseLicence()
        {
            // Clearing both fields makes the back handler, ShowLicence and RefreshLicences treat
            // the popup as closed. The next ShowLicence opens a new one.
            OriginalMenus.CloseView(licDetail);
            licDetail = null;
            licShown = null;
        }

        /// <summary>Game text carries &lt;BR&gt; breaks and markup tags; this strips them.</summary>
        private static string Clean(string s) =>
            string.IsNullOrEmpty(s) ? "" : Regex.Replace(Regex.Replace(s, "<BR>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "").Trim();

        /// <summary>Plain-English name for a licence stat key.</summary>
        private static string StatName(string stat)
        {
            // Keys of the form Licence_<id> name another licence. The text after the 8-character
            // prefix is parsed as an id, so Licence_12 looks up licence 12. An unknown id falls
            // back to the raw key.
            if (stat.StartsWith("Licence_"))
            {
                return "Licence " + (DriftCity.Game.Licences.Get(int.Parse(stat.Substring(8)))?.Name ?? stat);
            }
            switch (stat)
            {
                case "HuvCaught": return "HUVs caught";
                case "RacesEntered": return "Races";
                case "RacesWon": return "Wins";
                case "Quests": return "Main quests";
                case "RacePoints": return "Race points";
                case "RacesCras": return "Cras races";
                case "RacesMoon": return "Moon Palace races";
                case "RacesKoi": return "Koinonia races";
                case "RacesOros": return "Oros races";
                case "MaxEnhance": return "Best part enhance";
                // Keys with no entry in this switch are shown as they are.
                default: return stat;
            }
        }

        private static void ClaimLicence(Licence l)
        {
            // Each need becomes a dictionary of stat and value for the request payload.
            var needs = l.Needs.Select(n => (object)new Dictionary<string, object> { ["stat"] = n.key, ["value"] = n.n }).ToList();
            Op("licence.earn", D(("id", l.Id), ("needs", needs), ("any", l.AnyOne)), () =>
            {
                // The change checks Met again and refuses if the conditions do not hold at that
                // moment.
                if (!DriftCity.Game.Licences.Met(P, l))
                {
                    return Fail("Conditions not met yet.");
                }
                // Adding only when absent keeps the id list free of duplicates if a claim is
                // repeated.
                if (!P.Licences.Contains(l.Id))
                {
                    P.Licences.Add(l.Id);
                }
                return Ok;
            }, r =>
            {
                // The sound and message play only on success, while the grid is redrawn in either
                // case.
                if (r.Ok)
                {
                    AudioLibrary.PlaySfx("sfx/SID_QUEST_SUCCESS", 1f);
                    UiPopup.Message("Licence earned: " + l.Name + "\n" + l.EffectText);
                }
                RefreshLicences();
            });
        }

        private static void MountLicence(Licence l)
        {
            // A null Effect is sent as an empty string, together with the licence's Value.
            Op("licence.mount", D(("id", l.Id), ("effect", l.Effect ?? ""), ("value", l.Value)), () =>
            {
                // Only earned licences can be mounted.
                if (!P.Licences.Contains(l.Id))
                {
                    return Fail("Not earned.");
                }
                // A single id is stored, so mounting a licence replaces the one mounted before.
                P.MountedLicence = l.Id;
                return Ok;
            }, r => RefreshLicences());
        }
        #endregion


        public static void PartsShop()
        {
            // Needs a profile with a current car, because the Buy tab fits parts on P.Car.
            if (P?.Car == null)
            {
                return;
            }
            // No back handler is given for this screen.
            shopFrame = OriginalMenus.OpenScreen(1200000, null);
            if (!shopFrame)
            {
                return;
            }
            // The parts box is its own view, opened alongside the frame. shopTab is reset so the
            // first ShopTab call starts without a previous tab view.
            shopBox = OriginalMenus.Open(1280000);
            shopTab = null;
            Ui.On("ID_PARTSSHOP_EXIT", v => OriginalMenus.Close());
            // Copies j into tab so each tab button's closure opens its own tab.
            for (int j = 0; j < ShopTabs.Length; j++)
            {
                int tab = j;
                Ui.On("ID_PARTSSHOP_TAB_" + ShopTabs[j] + "IMG", v => ShopTab(tab));
            }
            OriginalMenus.Hide(shopFrame, new[] { "ID_PARTSSHOP_TABKEY_BUY", "ID_PARTSSHOP_TABKEY_UPGRADE", "ID_PARTSSHOP_TABKEY_COMBI" });
            shopFrame.SetText("ID_PARTSSHOP_NAME", "Parts shop");
            OriginalMenus.Hide(shopBox, new[] { "ID_PARTSSHOP_INVEN_COVER", "ID_PARTSSHOP_INVEN_CURPAGE_RED", "ID_PARTSSHOP_INVEN_MAXPAGE_RED" });
            // The page arrows step boxPage without limits, and RefreshShop clamps it into 0 to
            // pages-1.
            Ui.On("ID_PARTSSHOP_INVEN_PREVPAGE", v => { boxPage--; RefreshShop(); });
            Ui.On("ID_PARTSSHOP_INVEN_NEXTPAGE", v => { boxPage++; RefreshShop(); });
            // Changing the sort keeps the page number, so the same page shows parts in the new
            // order.
            Ui.On("ID_PARTSSHOP_INVEN_SORT_TYPE", v => { boxSort = 0; RefreshShop(); });
            Ui.On("ID_PARTSSHOP_INVEN_SORT_DATE", v => { boxSort = 1; RefreshShop(); });
            Ui.On("ID_PARTSSHOP_INVEN_SORT_MITO", v => { boxSort = 2; RefreshShop(); });
            // A selection remembered from an earlier visit is dropped if that part no longer
            // exists.
            if (selectedUid >= 0 && !P.PerfParts.Exists(x => x.Uid == selectedUid))
            {
                selectedUid = -1;
            }
            // Always opens on the Buy tab.
            ShopTab(0);
        }

        private static void ShopTab(int t)
        {
            if (!shopFrame)
            {
                return;
            }
            // The tab index is set before the hint and the redraw below read it.
            shopTabIndex = t;
            for (int i = 0; i < ShopTabs.Length; i++)
            {
                // Marks only the chosen tab as pressed.
                OriginalMenus.Pressed(shopFrame.Control("ID_PARTSSHOP_TAB_" + ShopTabs[i] + "IMG"), i == t);
            }
            // Every switch closes the previous tab view and opens the new tab's dialog. The tab's
            // button handlers are then registered again against that new view.
            OriginalMenus.CloseView(shopTab);
            shopTab = OriginalMenus.Open(ShopTabDialogs[t]);
            NuiView v = shopTab;
            if (!v)
            {
                return;
            }
            switch (t)
            {
                case 0:
                    Ui.On("ID_PARTSSHOP_BUY_PREVPAGE", _ => { });
                    Ui.On("ID_PARTSSHOP_BUY_NEXTPAGE", _ => { });
                    break;
                case 1:
                    // The Upgrade button reads the selection, the chosen enhancer and the fee,
                    // with the licence discount applied, at click time. Enhance checks the stock
                    // and the Mito again inside its change.
                    Ui.On("ID_PARTSSHOP_UPGRADE_BUTTON", _ => { PerfPart p = Selected(); if (p != null) Enhance(p, Enhancers[enhancer], PerfRules.EnhanceFee(p, EnhanceDiscount)); });
                    break;
                case 2:
                    OriginalMenus.Hide(v, new[] { "ID_PARTSSHOP_COMBI_STONE1ST", "ID_PARTSSHOP_COMBI_STONE2ND", "ID_PARTSSHOP_COMBI_STONE3RD", "ID_PARTSSHOP_COMBI_STONE4TH", "ID_PARTSSHOP_COMBI_STONE", "ID_PARTSSHOP_COMBI_VIEW_BTN" });
                    // Combines the selected part with the first matching mate, using the seed for
                    // the part's grade. With no mate, Combine returns without a request.
                    Ui.On("ID_PARTSSHOP_COMBI_PARTS", _ => { PerfPart p = Selected(); if (p != null) Combine(p, Mate(p), PerfRules.Seed(p.Grade, seedPlus)); });
                    break;
                case 3:
                    OriginalMenus.Hide(v, new[] { "ID_PARTSSHOP_MODIFY_SPD", "ID_PARTSSHOP_MODIFY_ACC", "ID_PARTSSHOP_MODIFY_COL", "ID_PARTSSHOP_MODIFY_BOOSTER",
                        "ID_PARTSSHOP_MODIFY_GUARD", "ID_PARTSSHOP_MODIFY_GUARD_LIGHT1", "ID_PARTSSHOP_MODIFY_GUARD_LIGHT2", "ID_PARTSSHOP_MODIFY_GUARD_LIGHT3",
                        "ID_PARTSSHOP_MODIFY_GUARD_LIGHT4", "ID_PARTSSHOP_MODIFY_SLOT_LIGHT1", "ID_PARTSSHOP_MODIFY_SLOT_LIGHT2", "ID_PARTSSHOP_MODIFY_SLOT_LIGHT3",
                        "ID_PARTSSHOP_MODIFY_SLOT_LIGHT4", "ID_PARTSSHOP_MODIFY_GUARD_TOOLTIP" });
                    // Modify grinds the selected part after a yes/no prompt. The prompt counts 1 +
                    // Enhance dust, so a +3 part offers 4.
                    Ui.On("ID_PARTSSHOP_MODIFY_MODIFY", _ =>
                    {
                        PerfPart p = Selected();
                        if (p != null)
                        {
                            UiPopup.Show($"Grind {PerfRules.Name(p)} into {1 + p.Enhance}x {Crafting.Name(PerfRules.Dust(p.Grade))}?",
                                id => { if (id == "ID_POPUP_YES") Grind(p); }, "ID_POPUP_YES", "ID_POPUP_NO");
                        }
                    });
                    break;
            }
            // The NPC hint is written before the redraw, and both read the shopTabIndex just set.
            Say(TabHint());
            RefreshShop();
        }

        /// <summary>
        /// The licence bonus looked up under two effect names, passed to PerfRules.EnhanceFee as
        /// the discount.
        /// </summary>
        private static int EnhanceDiscount => DriftCity.Game.Licences.Bonus(P, "ME_EnhanceFeeDis", "ME_FeeDis");

        /// <summary>
        /// Null when nothing is picked or when the picked uid is no longer in the box.
        /// </summary>
        private static PerfPart Selected() =>
            selectedUid < 0 ? null : P.PerfParts.Find(x => x.Uid == selectedUid);

        /// <summary>Is the part fitted on any of the player's cars?</summary>
        private static bool FittedAnywhere(PerfPart p) =>
            P.Cars.Exists(c => c.PerfSlots != null && c.PerfSlots.Contains(p.Uid));

        /// <summary>Another unfitted part of the same type and grade, for combining.</summary>
        private static PerfPart Mate(PerfPart part) =>
            part == null ? null :
            P.PerfParts.FirstOrDefault(x => x.Uid != part.Uid && x.Type == part.Type && x.Grade == part.Grade && !FittedAnywhere(x));

        /// <summary>
        /// Writes the NPC speech line and does nothing while the shop is closed.
        /// </summary>
        private static void Say(string text)
        {
            if (shopFrame)
            {
                shopFrame.SetText("ID_PARTSSHOP_TEXT", text);
            }
        }

        /// <summary>The NPC line of the current tab.</summary>
        private static string TabHint()
        {
            // The hint depends on both the tab and the current selection, so callers ask for it
            // again after every change.
            PerfPart p = Selected();
            switch (shopTabIndex)
            {
                case 0: return "Buy performance parts and supplies. Click a part in your box to fit it on your current car or take it off.";
                case 1:
                    if (p == null)
                    {
                        return "Pick a part from your box to enhance it with a Mittron Enhancer. Click the enhancer to switch kinds.";
                    }
                    // 12 is the enhance cap. RefreshShop uses the same limit to disable the
                    // button.
                    if (p.Enhance >= 12)
                    {
                        return $"{PerfRules.Name(p)} is fully enhanced.";
                    }
                    // Example: a +6 part with the first enhancer shows the chance, the enhancer's
                    // name and how many are left, then the warning, because a failure from +5 up
                    // drops a level.
                    return $"{PerfRules.Name(p)}: {PerfRules.EnhanceChance(p.Enhance, Enhancers[enhancer])}% success with {Crafting.Name(Enhancers[enhancer])} ({P.Count(Enhancers[enhancer])} left)"
                        + (p.Enhance >= 5 ? ". Failing drops a level." : ".");
                case 2:
                    if (p == null)
                    {
                        return "Pick a part from your box: two unfitted parts of the same type and grade and a Seed Part make the next grade. Click the seed to switch to PLUS.";
                    }
                    // Grade 3 is the top grade, so there is no next grade to make.
                    if (p.Grade >= 3)
                    {
                        return "Ultra parts can't be combined further.";
                    }
                    // A part fitted on any car is refused before a mate is looked for, matching
                    // the change inside Combine.
                    if (FittedAnywhere(p))
                    {
                        return "Take this part off its car first.";
                    }
                    // Mate is called again for the name. It scans the box each time and returns
                    // the first unfitted part of the same type and grade.
                    return Mate(p) != null
                        ? $"With {PerfRules.Name(Mate(p))}: {PerfRules.CombineChance(seedPlus)}% for a {PerfRules.GradeNames[p.Grade + 1]} part; failing loses the weaker part."
                        : "Needs a second unfitted part of the same type and grade.";
                default:
                    return p == null
                        ? "Pick a part from your box to grind it into Parts Dust for manufacturing."
                        : $"Grinding {PerfRules.Name(p)} gives {1 + p.Enhance}x {Crafting.Name(PerfRules.Dust(p.Grade))}.";
            }
        }

        /// <summary>The box in display order (the shop's three sort arrows).</summary>
        private static List<PerfPart> BoxParts()
        {
            // The date order follows uid, and uids come from the increasing NextPartUid counter.
            // The third order sorts by points, highest first. The default order groups by type,
            // then shows higher grade and higher enhance first.
            return boxSort == 1 ? P.PerfParts.OrderBy(x => x.Uid).ToList()
                : boxSort == 2 ? P.PerfParts.OrderByDescending(x => PerfRules.Points(x)).ThenBy(x => x.Type).ToList()
                : P.PerfParts.OrderBy(x => x.Type).ThenByDescending(x => x.Grade).ThenByDescending(x => x.Enhance).ToList();
        }

        private static void RefreshShop()
        {
            if (!shopFrame || P == null)
            {
                return;
            }
            List<PerfPart> parts = BoxParts();
            // Ceiling division with a floor of one page: 0 parts give 1 page, 20 give 1, and 21
            // give 2.
            int pages = Mathf.Max(1, (parts.Count + BoxSlots - 1) / BoxSlots);
            // Pulls a page pushed past either end by the arrows, or left too high after parts were
            // removed, back into range.
            boxPage = Mathf.Clamp(boxPage, 0, pages - 1);
            shopBox.SetText("ID_PARTSSHOP_INVEN_CURPAGE", (boxPage + 1).ToString());
            shopBox.SetText("ID_PARTSSHOP_INVEN_MAXPAGE", pages.ToString());
            shopBox.SetEnabled("ID_PARTSSHOP_INVEN_PREVPAGE", boxPage > 0);
            shopBox.SetEnabled("ID_PARTSSHOP_INVEN_NEXTPAGE", boxPage < pages - 1);
            shopBox.SetText("ID_PARTSSHOP_INVEN_MITO", $"{P.Mito:N0}");
            for (int i = 0; i < BoxSlots; i++)
            {
                NuiControlView slot = shopBox.Control($"ID_PARTSSHOP_INVEN_SLOT{i + 1}");
                // Index of this slot in the sorted list: on the second page (boxPage 1), slot 0
                // shows part 20.
                int at = boxPage * BoxSlots + i;
                PerfPart part = at < parts.Count ? parts[at] : null;
                // The badge is set before the missing-slot check, so badges still hide or show
                // when a slot control is absent.
                shopBox.SetVisible($"ID_PARTSSHOP_INVEN_UPGRADE{i + 1:00}", part != null && part.Enhance > 0);   // Enhance badges
                if (!slot)
                {
                    continue;
                }
                // The previous tile and highlight are removed first, so a slot that is now empty,
                // or holds another part, shows nothing stale.
                OriginalMenus.Remove(slot.transform, "item");
                OriginalMenus.Remove(slot.transform, "selected");
                if (part == null)
                {
                    continue;
                }
                if (part.Enhance > 0)
                {
                    shopBox.SetText($"ID_PARTSSHOP_INVEN_UPGRADE{i + 1:00}", $"+{part.Enhance}");
                }
                // Only the selected part's slot gets the highlight frame that Highlight adds.
                if (part.Uid == selectedUid)
                {
                    Highlight(slot.transform);
                }
                RectTransform tile = OriginalMenus.ItemTile(slot.transform, new Vector2(4, 4), new Vector2(64, 64),
                    PartIcon(part), PerfRules.Name(part));
                // Finds the first car whose slots hold this uid. The caption shows ON for the
                // current car, ON * for another car and nothing when the part is not fitted.
                int onCar = P.Cars.FindIndex(c => c.PerfSlots != null && c.PerfSlots.Contains(part.Uid));
                OriginalMenus.Caption(tile, "where", onCar < 0 ? "" : onCar == P.CurrentCar ? "ON" : "ON *", "Calibri 11 700",
                    new Color(0.5f, 1, 0.5f), TextAnchor.LowerLeft, false);
                // Clicking picks or fits the part through PickPart. The second action puts the
                // part's description into the NPC line.
                OriginalMenus.Clickable(tile, () => PickPart(part), () => Say(PartText(part)));
            }
            NuiView v = shopTab;
            if (!v)
            {
                return;
            }
            PerfPart sel = Selected();
            switch (shopTabIndex)
            {
                case 0: RefreshBuy(v); break;
                case 1:
                    {
                        string enh = Enhancers[enhancer];
                        // With no selection the fee is 0 and nothing is charged.
                        int fee = sel != null ? PerfRules.EnhanceFee(sel, EnhanceDiscount) : 0;
                        PartSlotTile(v, "ID_PARTSSHOP_UPGRADE_SLOT1", "ID_PARTSSHOP_UPGRADE_UPGRADE1", sel);
                        NuiControlView ing = v.Control("ID_PARTSSHOP_UPGRADE_SLOT2");
                        // Clicking the enhancer tile cycles enhancer 0 to 1 to 2 and back to 0,
                        // then rewrites the hint and redraws. The tile is dimmed to 0.45 when none
                        // of that kind is owned.
                        if (ing)     // the enhancer in slot - click switches kinds
                        {
                            OriginalMenus.Clickable(OriginalMenus.ItemTile(ing.transform, new Vector2(10, 10), new Vector2(64, 64),
                                enh, Crafting.Name(enh), null, P.Count(enh), P.Count(enh) > 0 ? 1 : 0.45f),
                                () => { enhancer = (enhancer + 1) % Enhancers.Length; Say(TabHint()); RefreshShop(); },
                                () => Say($"{Crafting.Name(enh)}: you have {P.Count(enh)}. Click to switch enhancers."));
                        }
                        v.SetVisible("ID_PARTSSHOP_UPGRADE_UPGRADE2", false);
                        // maxed stops both the next-level preview and the fee at the +12 cap.
                        bool maxed = sel != null && sel.Enhance >= 12;
                        v.SetText("ID_PARTSSHOP_UPGRADE_ORIGINAL", sel == null ? "" : $"{PerfRules.Name(sel)}\n{PerfRules.Types[sel.Type]} +{PerfRules.Points(sel)}");
                        // A throwaway part one level higher, built only to show the next name and
                        // points. It is never added to the box.
                        PerfPart nxt = sel == null ? null : new PerfPart { Type = sel.Type, Grade = sel.Grade, Enhance = sel.Enhance + 1 };
                        v.SetText("ID_PARTSSHOP_UPGRADE_UPGRADE", sel == null ? "" : maxed ? "Fully enhanced"
                            : $"{PerfRules.Name(nxt)}\n{PerfRules.Types[sel.Type]} +{PerfRules.Points(nxt)}\n{PerfRules.EnhanceChance(sel.Enhance, enh)}% success" + (sel.Enhance >= 5 ? "\nFailing drops a level" : ""));
                        // The fee shows 0 with no selection or a maxed part.
                        v.SetText("ID_PARTSSHOP_UPGRADE_MITO", sel == null || maxed ? "0" : $"{fee:N0}");
                        // The button needs a part below +12, at least one enhancer of the chosen
                        // kind and enough Mito for the fee.
                        v.SetEnabled("ID_PARTSSHOP_UPGRADE_BUTTON", sel != null && !maxed && P.Count(enh) > 0 && P.Mito >= fee);
                        break;
                    }
                case 2:
                    {
                        // The seed grade is capped at 2 so a grade-3 selection still names a seed.
                        // With no selection, grade 0 is used.
                        string seed = PerfRules.Seed(Mathf.Min(sel?.Grade ?? 0, 2), seedPlus);
                        // Mate returns null for a null selection, so the second slot is cleared.
                        PerfPart other = Mate(sel);
                        PartSlotTile(v, "ID_PARTSSHOP_COMBI_PARTS1ST", "ID_PARTSSHOP_COMBI_UPGRADE1ST", sel);
                        PartSlotTile(v, "ID_PARTSSHOP_COMBI_PARTS2ND", "ID_PARTSSHOP_COMBI_UPGRADE2ND", other);
                        NuiControlView seedSlot = v.Control("ID_PARTSSHOP_COMBI_PARTS3RD");
                        if (seedSlot)        // the seed part - click toggles the PLUS version
                        {
                            OriginalMenus.Clickable(OriginalMenus.ItemTile(seedSlot.transform, new Vector2(10, 10), new Vector2(64, 64),
                                seed, Crafting.Name(seed), null, P.Count(seed), P.Count(seed) > 0 ? 1 : 0.45f),
                                () => { seedPlus = !seedPlus; Say(TabHint()); RefreshShop(); },
                                () => Say($"{Crafting.Name(seed)}: you have {P.Count(seed)}. Click to switch seed parts."));
                        }
                        v.SetVisible("ID_PARTSSHOP_COMBI_UPGRADE3RD", false);
                        NuiControlView resultSlot = v.Control("ID_PARTSSHOP_COMBI_PARTS4TH");
                        if (resultSlot)   // the next-grade part a combine makes
                        {
                            // Previews the next-grade part at full opacity when a mate exists and
                            // dimmed when none does. A grade-3 or missing selection clears the
                            // slot.
                            if (sel != null && sel.Grade < 3)
                            {
                                PerfPart g = new PerfPart { Type = sel.Type, Grade = sel.Grade + 1 };
                                OriginalMenus.ItemTile(resultSlot.transform, new Vector2(10, 10), new Vector2(64, 64), PartIcon(g), PerfRules.Name(g), null, 0, other != null ? 1 : 0.45f);
                            }
                            else
                            {
                                OriginalMenus.Remove(resultSlot.transform, "item");
                            }
                        }
                        // Combining costs no Mito, only the seed part.
                        v.SetText("ID_PARTSSHOP_COMBI_MITO", "0");
                        // The button needs a part below grade 3, an unfitted mate, at least one
                        // seed of the chosen kind, and the selected part itself unfitted.
                        v.SetEnabled("ID_PARTSSHOP_COMBI_PARTS", sel != null && sel.Grade < 3 && other != null && P.Count(seed) > 0 && !FittedAnywhere(sel));
                        break;
                    }
                case 3:
                    {
                        PartSlotTile(v, "ID_PARTSSHOP_MODIFY_MODIFY1ST", "ID_PARTSSHOP_MODIFY_UPGRADE01", sel);
                        NuiControlView dust = v.Control("ID_PARTSSHOP_MODIFY_MODIFY2ND");
                        if (dust)       // the dust preview (count = what grinding gives back)
                        {
                            if (sel != null)
                            {
                                string dst = PerfRules.Dust(sel.Grade);
                                // The count shown is what grinding gives back: 1 + Enhance of the
                                // grade's dust.
                                OriginalMenus.ItemTile(dust.transform, new Vector2(10, 10), new Vector2(64, 64), dst, Crafting.Name(dst), null, 1 + sel.Enhance);
                            }
                            else
                            {
                                OriginalMenus.Remove(dust.transform, "item");
                            }
                        }
                        v.SetVisible("ID_PARTSSHOP_MODIFY_UPGRADE02", false);
                        v.SetText("ID_PARTSSHOP_MODIFY_MITO", "0");
                        // Grinding only needs a selection. The part being fitted is no obstacle,
                        // because Grind takes it off first.
                        v.SetEnabled("ID_PARTSSHOP_MODIFY_MODIFY", sel != null);
                        break;
                    }
            }
        }

        /// <summary>One part slot of a tab, with its Enhance badge and its description popup.</summary>
        private static void PartSlotTile(NuiView v, string slotId, string badgeId, PerfPart part)
        {
            // The badge is set before the missing-slot check, as in the box slots.
            NuiControlView slot = v.Control(slotId);
            v.SetVisible(badgeId, part != null && part.Enhance > 0);
            if (part != null && part.Enhance > 0)
            {
                v.SetText(badgeId, $"+{part.Enhance}");
            }
            if (!slot)
            {
                return;
            }
            // Clears the slot when there is nothing to show.
            if (part == null)
            {
                OriginalMenus.Remove(slot.transform, "item");
                return;
            }
            // A null click action leaves the tile inert to clicks. Its second action still shows
            // the part's description.
            OriginalMenus.Clickable(OriginalMenus.ItemTile(slot.transform, new Vector2(10, 10), new Vector2(64, 64),
                PartIcon(part), PerfRules.Name(part)), null, () => Say(PartText(part)));
        }

        /// <summary>Frame around the box slot the current tab works on.</summary>
        private static void Highlight(Transform slot)
        {
            // Named "selected" so RefreshShop's Remove(slot, "selected") takes the frame off on
            // the next redraw.
            RectTransform frame = NuiView.NewRect("selected", slot);
            NuiView.Stretch(frame);
            Graphic g = frame.gameObject.AddComponent<Image>();
            g.color = new Color(1f, 0.8f, 0.25f, 0.35f);
            // The overlay is excluded from raycasts, so clicks reach the tile beneath it.
            g.raycastTarget = false;
        }

        private static string PartText(PerfPart p)
        {
            int onCar = P.Cars.FindIndex(c => c.PerfSlots != null && c.PerfSlots.Contains(p.Uid));
            // The car's display name comes from the vehicle table through the owned car's
            // VehicleIndex.
            string fitted = onCar < 0 ? "Not fitted." : onCar == P.CurrentCar ? "Fitted on your current car."
                : "Fitted on your " + GameTables.Car(P.Cars[onCar].VehicleIndex).UiName + ".";
            return $"{PerfRules.Name(p)}: {PerfRules.Types[p.Type]} +{PerfRules.Points(p)}. {fitted}";
        }

        /// <summary>On the Buy tab this fits the part on the current car or takes it off,
        /// otherwise it picks the part for the tab in hand.</summary>
        private static void PickPart(PerfPart part)
        {
            // Every tab but Buy only picks the part, then rewrites the hint and redraws with the
            // new selection.
            if (shopTabIndex != 0)
            {
                selectedUid = part.Uid;
                Say(TabHint());
                RefreshShop();
                return;
            }
            // The car slot is captured when the part is clicked, so the request targets the car
            // that was current then.
            int slot = P.CurrentCar;
            // Whether the part is fitted is judged only by the current car's slot for the part's
            // type. A part fitted on another car counts as not fitted, and confirming moves it
            // onto this car.
            bool fitted = P.Car.PerfSlots[part.Type] == part.Uid;
            UiPopup.Show(fitted ? $"Take {PerfRules.Name(part)} off your car?" : $"Fit {PerfRules.Name(part)} on your car?\nIt replaces the car's {PerfRules.Types[part.Type]} part.",
                id =>
                {
                    if (id != "ID_POPUP_YES")
                    {
                        return;
                    }
                    // A uid of -1 in the request marks a take-off. After the change, ApplyCarStats
                    // runs because the car's stats depend on its fitted parts.
                    Op("perf.fit", D(("slot", slot), ("type", part.Type), ("uid", fitted ? -1 : part.Uid)), () =>
                    {
                        foreach (OwnedCar c in P.Cars)      // one part fits one car
                        {
                            for (int j = 0; j < 4; j++)
                            {
                                if (c.PerfSlots[j] == part.Uid)
                                {
                                    c.PerfSlots[j] = -1;
                                }
                            }
                        }
                        // Every slot holding the uid was cleared above, so a fit moves the part
                        // and replaces whatever was in that type slot. A take-off only clears.
                        if (!fitted)
                        {
                            P.Cars[slot].PerfSlots[part.Type] = part.Uid;
                        }
                        return Ok;
                    }, r => { GameFlow.Instance?.ApplyCarStats(); RefreshShop(); });
                }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        private static void RefreshBuy(NuiView v)
        {
            // Buy-tab stock fits on a single page, so the page count is fixed at 1 of 1 and both
            // arrows are disabled.
            v.SetText("ID_PARTSSHOP_BUY_MITO", $"{P.Mito:N0}");
            v.SetText("ID_PARTSSHOP_BUY_CURRPAGE", "1");
            v.SetText("ID_PARTSSHOP_BUY_MAXPAGE", "1");
            v.SetEnabled("ID_PARTSSHOP_BUY_PREVPAGE", false);
            v.SetEnabled("ID_PARTSSHOP_BUY_NEXTPAGE", false);
            // One row per grade of 4 parts plus the counter supplies, then the rest of the slots empty.
            int slot = 0;
            // Three grades of four types fill slots 1 to 12. The counter supplies follow from slot
            // 13 on.
            for (int grade = 0; grade < 3; grade++)
            {
                for (int type = 0; type < 4; type++)
                {
                    // Copies the loop values for the click closure, so each slot buys its own type
                    // and grade.
                    int t = type, g = grade, price = PerfRules.ShopPrice[grade];
                    PerfPart p = new PerfPart { Type = type, Grade = grade };
                    // A level too low only dims the slot to 0.35. Clicking it then shows the level
                    // needed instead of buying.
                    bool can = P.Level >= PerfRules.ReqLevel[grade];
                    string text = $"{PerfRules.Name(p)}: +{PerfRules.Points(p)} {PerfRules.Types[type]}, Lv {PerfRules.ReqLevel[grade]}, {price:N0} Mito. Parts fit any of your cars, one per stat.";
                    // Slot numbers start at 1, hence the pre-increment.
                    BuySlot(v, ++slot, PartIcon(p), PerfRules.Name(p), can ? 1 : 0.35f,
                        () => { if (can) BuyPerf(t, g); else UiPopup.Message($"Needs level {PerfRules.ReqLevel[g]}."); }, text);
                }
            }
            // Each counter supply takes the next slot and buys one unit at its listed cost.
            foreach ((string item, int cost) in PerfRules.Counter)
            {
                BuySlot(v, ++slot, item, Crafting.Name(item), 1, () => BuyCounter(item, cost), $"{Crafting.Name(item)}: {cost:N0} Mito (you have {P.Count(item)}).");
            }
            // slot holds the last number used, so slot++ starts at the first free one. With 7
            // counter supplies, slots 20-25 are cleared.
            for (slot++; slot <= BuySlots; slot++)
            {
                NuiControlView c = v.Control($"ID_PARTSSHOP_BUY_SLOT{slot}");
                if (c)
                {
                    OriginalMenus.Remove(c.transform, "item");
                }
            }
        }

        private static void BuySlot(NuiView v, int n, string icon, string name, float alpha, Action click, string text)
        {
            // A slot missing from the dialog is skipped without drawing anything.
            NuiControlView slot = v.Control($"ID_PARTSSHOP_BUY_SLOT{n}");
            if (!slot)
            {
                return;
            }
            OriginalMenus.Clickable(OriginalMenus.ItemTile(slot.transform, new Vector2(4, 4), new Vector2(64, 64), icon, name, null, 0, alpha), click, () => Say(text));
        }

        /// <summary>One part of the shop, bought into the box.</summary>
        private static void BuyPerf(int type, int grade)
        {
            // Price and name are fixed when the prompt opens. The change checks level, Mito and
            // box space again.
            int price = PerfRules.ShopPrice[grade];
            PerfPart part = new PerfPart { Type = type, Grade = grade };
            UiPopup.Show($"Buy a {PerfRules.Name(part)} for {price:N0} Mito?", id =>
            {
                if (id != "ID_POPUP_YES")
                {
                    return;
                }
                Op("perf.buy", D(("type", type), ("grade", grade)), () =>
                {
                    if (P.Level < PerfRules.ReqLevel[grade])
                    {
                        return Fail($"Needs level {PerfRules.ReqLevel[grade]}.");
                    }
                    if (P.Mito < price)
                    {
                        return Fail($"You need {price - P.Mito:N0} more Mito.");
                    }
                    // The box holds at most 60 parts, which is three pages of 20.
                    if (P.PerfParts.Count >= 60)
                    {
                        return Fail("Your parts box is full.");
                    }
                    P.Mito -= price;
                    // The new uid is taken before the counter is incremented, so every later part
                    // gets a higher uid.
                    P.PerfParts.Add(new PerfPart { Uid = P.NextPartUid++, Type = type, Grade = grade });
                    return Ok;
                }, r => RefreshShop());
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        private static void BuyCounter(string item, int cost)
        {
            UiPopup.Show($"Buy {Crafting.Name(item)} for {cost:N0} Mito?", id =>
            {
                if (id != "ID_POPUP_YES")
                {
                    return;
                }
                Op("item.buy", D(("id", item), ("count", 1)), () =>
                {
                    if (P.Mito < cost)
                    {
                        // The message gives the shortfall: 400 Mito against a cost of 1,000 reads
                        // "600 more".
                        return Fail($"You need {cost - P.Mito:N0} more Mito.");
                    }
                    P.Mito -= cost;
                    // Adds one unit of the supply to the profile's stock.
                    P.Give(item, 1);
                    return Ok;
                }, r => RefreshShop());
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>Enhance: uses one enhancer and the fee; a failure from +5 up drops a level.</summary>
        private static void Enhance(PerfPart part, string enhancer, int fee)
        {
            // Only the uid is kept. The change looks the part up again and refuses if it has gone
            // from the box.
            int uid = part.Uid;
            Op("perf.enhance", D(("uid", uid), ("enhancer", enhancer)), () =>
            {
                part = P.PerfParts.Find(x => x.Uid == uid);
                if (part == null)
                {
                    return Fail("That part is gone.");
                }
                if (P.Count(enhancer) <= 0)
                {
                    return Fail("No enhancer.");
                }
                if (P.Mito < fee)
                {
                    return Fail($"You need {fee - P.Mito:N0} more Mito.");
                }
                // The enhancer and the fee are spent before the roll, so both are lost on a
                // failure.
                P.Give(enhancer, -1);
                P.Mito -= fee;
                // Range(0, 100) yields 0 to 99, so a chance of 70 succeeds on 70 of the 100
                // values. A chance of 0 never succeeds, and 100 always does.
                bool ok = UnityEngine.Random.Range(0, 100) < PerfRules.EnhanceChance(part.Enhance, enhancer);
                if (ok)
                {
                    part.Enhance++;
                    // MaxEnhance keeps the best level ever reached. It does not fall when a part
                    // later drops a level.
                    P.MaxEnhance = Mathf.Max(P.MaxEnhance, part.Enhance);
                }
                else if (part.Enhance >= 5)
                {
                    part.Enhance--;      // levels 0-4 are always safe
                }
                // A failed roll still returns Ok, with Error set to "failed". The callback can
                // therefore tell a failed roll (Ok with an error) from a refused request (not Ok).
                return new Result { Ok = true, Error = ok ? null : "failed" };
            }, r =>
            {
                // Looked up again after the change, so the message shows the part's new level.
                PerfPart after = P.PerfParts.Find(x => x.Uid == uid);
                bool ok = r.Ok && r.Error == null;
                if (r.Ok)
                {
                    // Upgrade(0) plays for a success and Upgrade(1) for a failed roll. A refused
                    // request plays the fail sound instead.
                    GameEffects.Upgrade(ok ? 0 : 1);
                }
                else
                {
                    AudioLibrary.PlaySfx("sfx/SID_UPGRADE_FAIL", 1f);
                }
                // Stats are reapplied in every case, because a fitted part's level can change.
                GameFlow.Instance?.ApplyCarStats();    // an enhancer can move the car's stats
                RefreshShop();
                Say(TabHint());
                UiPopup.Message(ok ? $"Enhanced! {PerfRules.Name(after)}" : "Enhancement failed. " + (after != null ? PerfRules.Name(after) : ""));
            });
        }

        /// <summary>Grinding: 1 + Enhance of the grade's dust.</summary>
        private static void Grind(PerfPart part)
        {
            Op("perf.grind", D(("uid", part.Uid)), () =>
            {
                // Looks the part up again by uid and refuses if it is gone.
                part = P.PerfParts.Find(x => x.Uid == part.Uid);
                if (part == null)
                {
                    return Fail("That part is gone.");
                }
                // Clears the part from every slot of every car before removing it, so no car keeps
                // a uid that is no longer in the box.
                foreach (OwnedCar c in P.Cars)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        if (c.PerfSlots[j] == part.Uid)
                        {
                            c.PerfSlots[j] = -1;     // it comes off its car
                        }
                    }
                }
                P.PerfParts.Remove(part);
                // Gives dust of the part's grade, 1 + Enhance of it: a +4 part gives 5.
                P.Give(PerfRules.Dust(part.Grade), 1 + part.Enhance);
                // The callback reapplies stats, drops the selection if it was the ground part, and
                // redraws.
                return Ok;
            }, r => { GameFlow.Instance?.ApplyCarStats(); if (!P.PerfParts.Exists(x => x.Uid == selectedUid)) selectedUid = -1; RefreshShop(); Say(TabHint()); });
        }

        /// <summary>Combine: the piece keeps its type and raises by a grade; the seed is used,
        /// failing still sheds the weaker part, and a part fitted on a car must come off first.</summary>
        private static void Combine(PerfPart a, PerfPart b, string seed)
        {
            // Without a mate there is nothing to combine, and no request is made.
            if (b == null)
            {
                return;
            }
            // PLUS is decided by whether the seed id contains "plus".
            bool plus = seed.Contains("plus");
            Op("perf.combine", D(("a", a.Uid), ("b", b.Uid), ("seed", seed)), () =>
            {
                a = P.PerfParts.Find(x => x.Uid == a.Uid);
                b = b == null ? null : P.PerfParts.Find(x => x.Uid == b.Uid);
                if (a == null || b == null)
                {
                    return Fail("Those parts are gone.");
                }
                // Either part being fitted on any car refuses the whole combine.
                if (P.Cars.Exists(c => c.PerfSlots.Contains(a.Uid) || c.PerfSlots.Contains(b.Uid)))
                {
                    return Fail("Take the parts off first.");
                }
                if (P.Count(seed) <= 0)
                {
                    return Fail("No seed part.");
                }
                // The seed is spent before the roll, so it is lost on a failure too.
                P.Give(seed, -1);
                bool ok = UnityEngine.Random.Range(0, 100) < PerfRules.CombineChance(plus);
                // The weaker part is the one with the lower Enhance, and a on a tie. With a at +2
                // and b at +5, a is lost on a failure.
                PerfPart weaker = a.Enhance <= b.Enhance ? a : b;
                if (ok)
                {
                    P.PerfParts.Remove(a);
                    P.PerfParts.Remove(b);
                    // Success replaces both parts with a new part of a's type, one grade higher,
                    // under a fresh uid. Only Type, Grade and Uid are set on it.
                    P.PerfParts.Add(new PerfPart { Uid = P.NextPartUid++, Type = a.Type, Grade = a.Grade + 1 });
                }
                else
                {
                    P.PerfParts.Remove(weaker);
                }
                return new Result { Ok = true, Error = ok ? null : "failed" };
            }, r =>
            {
                // Three outcomes: success, a failed roll that lost a part, or a refused request.
                bool ok = r.Ok && r.Error == null;
                if (ok)
                {
                    GameEffects.Converted();
                }
                else if (r.Ok)
                {
                    GameEffects.Upgrade(2);       // a failed Combi destroys a part
                }
                else
                {
                    AudioLibrary.PlaySfx("sfx/SID_UPGRADE_DESTROY", 1f);
                }
                // The selected part may have been consumed, in which case the selection is
                // cleared.
                if (!P.PerfParts.Exists(x => x.Uid == selectedUid))
                {
                    selectedUid = -1;
                }
                RefreshShop();
                Say(TabHint());
                // The grade index is capped at 3 so the name lookup stays inside GradeNames.
                UiPopup.Message(ok ? "Combined into a " + PerfRules.GradeNames[Mathf.Min(3, a.Grade + 1)] + " " + PerfRules.Types[a.Type] + " part!"
                    : "Combining failed; the weaker part was lost.");
            });
        }
        #region Manufacturing

        public static void Manufacturing()
        {
            if (P == null)
            {
                return;
            }
            // ManufacturingBack decides whether a back closes a popup first.
            makeList = OriginalMenus.OpenScreen(4920000, ManufacturingBack);
            if (!makeList)
            {
                return;
            }
            OriginalMenus.HideDefaultBacks(makeList);
            // Popup state from an earlier visit is cleared before anything is drawn.
            makeResult = null;
            makeDetail = null;
            makeShown = null;
            Ui.On("ID_MAKELIST_CLOSE", v => OriginalMenus.Close());
            Ui.On("ID_MAKEDETAIL_CLOSE", v => CloseRecipe());
            // One button both learns and crafts. MakeOrLearn chooses between them by whether the
            // skill book is known.
            Ui.On("ID_MAKEDETAIL_MAKE", v => MakeOrLearn());
            // Closes only the result popup and leaves the recipe popup open.
            Ui.On("ID_MAKEDETAIL_BTN_CLOSE", v => { OriginalMenus.CloseView(makeResult); makeResult = null; });
            OriginalMenus.Hide(makeList, new[] { "ID_MAKELIST_ICON_NEW", "ID_MAKELIST_ICON_NEW2", "ID_MAKELIST_MASK1", "ID_MAKELIST_MASK2", "ID_MAKELIST_EXP_PERCENT" });
            // Includes inactive controls, so every control using that icon is turned off.
            foreach (NuiControlView v in makeList.GetComponentsInChildren<NuiControlView>(true))
            {
                if (v.Data.I("I1_1") == EmptySlotIcon)
                {
                    v.gameObject.SetActive(false);
                }
            }
            makeList.SetText("ID_MAKELIST_TXT_SKILLLEVEL", "Manufacturing");
            makeList.SetText("ID_MAKELIST_TXT_POSSIBLE_LEVEL", "Skill level");
            makeList.SetText("ID_MAKELIST_TXT_ITEM_LIST", "Skill books");
            for (int r = 0; r < MakeRows.Length; r++)
            {
                NuiControlView lv = makeList.Control($"ID_MAKELIST_TXT_LEVEL_{MakeRows[r]}");
                makeList.SetVisible($"ID_MAKELIST_TXT_LEVEL_{MakeRows[r]}_NAME", false);       // Low/Mid/High tags
                if (!lv)
                {
                    continue;
                }
                // Rows past the four ranks are deactivated, and their level labels are never set.
                lv.gameObject.SetActive(r < MakeRanks.Length);
                if (r < MakeRanks.Length)
                {
                    lv.SetText($"Lv {r + 1}");
                    Text rank = OriginalMenus.Caption(lv.transform, "rank", MakeRanks[r], "Calibri 12 400", Color.white, TextAnchor.MiddleCenter, false);    // Lv 1 shows Low
                    // The same offset on both corners moves the caption 23 px down without
                    // resizing it.
                    rank.rectTransform.offsetMin = new Vector2(0, -23);
                    rank.rectTransform.offsetMax = new Vector2(0, -23);
                }
            }
            RefreshManufacturing();
        }

        /// <summary>The level list with a recipe popup open backs out of that, first.</summary>
        private static bool ManufacturingBack()
        {
            // The result popup is closed before the recipe popup, one per back. Only when neither
            // is open does the back fall through to the screen.
            if (makeResult)
            {
                OriginalMenus.CloseView(makeResult);
                makeResult = null;
                return true;
            }
            if (makeDetail)
            {
                CloseRecipe();
                return true;
            }
            return false;
        }

        /// <summary>The row of a recipe: one row per required level.</summary>
        private static int RecipeRow(Recipe rc) => Mathf.Clamp(rc.ReqLevel - 1, 0, MakeRows.Length - 1);

        /// <summary>Materials and the manufacturing kit in hand.</summary>
        private static bool CanMake(Recipe rc) =>
            rc.Inputs.All(i => P.Count(i.id) >= i.count) && P.Count(rc.Kit) > 0;

        private static void RefreshManufacturing()
        {
            if (!makeList)
            {
                return;
            }
            // Level and its experience span both come from the total CraftExp.
            int level = Crafting.Level(P.CraftExp);
            var (floor, ceiling) = Crafting.LevelSpan(P.CraftExp);
            makeList.SetText("ID_MAKELIST_LEVEL", level.ToString());
            // When the span is empty (ceiling not above floor), the level is taken as maxed and
            // MAX is shown.
            makeList.SetText("ID_MAKELIST_EXP", ceiling > floor ? $"{P.CraftExp:N0} / {ceiling:N0}" : $"{P.CraftExp:N0}  MAX");
            // Fraction of the way through the level: 150 exp in a span of 100 to 200 gives 0.5. At
            // max level the gauge is full.
            OriginalMenus.Gauge(makeList.Control("ID_MAKELIST_LEVEL_GAGE"), ceiling > floor ? (float)(P.CraftExp - floor) / (ceiling - floor) : 1);
            makeList.SetText("ID_MAKELIST_TXT_BOTTOM_TEXT", "Learn a skill book, then make its item from the materials and a manufacturing kit. " +
                $"Materials drop from HUV chases; dust comes from grinding parts.  Mito {P.Mito:N0}");
            // Recipes are grouped by RecipeRow, so a level-1 recipe lands in row 0 and a level-12
            // one is clamped into row 7. Each row is sorted by level, then by name.
            Dictionary<int, List<Recipe>> rows = Crafting.Recipes.GroupBy(RecipeRow).ToDictionary(g => g.Key, g => g.OrderBy(x => x.ReqLevel).ThenBy(x => x.Name).ToList());
            for (int r = 0; r < MakeRows.Length; r++)
            {
                NuiControlView row = makeList.Control($"ID_MAKELIST_{MakeRows[r]}S_ICON_SLOT");
                if (!row)
                {
                    continue;
                }
                // Rows with no recipes leave the list null, and every cell in them is treated as
                // empty.
                rows.TryGetValue(r, out List<Recipe> recipes);
                // At most thirteen cells per row. Recipes beyond the thirteenth in a row get no
                // cell.
                for (int i = 0; i < MakeCols; i++)
                {
                    Recipe rc = recipes != null && i < recipes.Count ? recipes[i] : null;
                    // The key is unique per row and column, so a cell left over from an earlier
                    // draw can be found and removed.
                    string key = $"recipe {r} {i}";
                    if (rc == null)
                    {
                        // An empty position drops any cell left under this key.
                        OriginalMenus.Remove(row.transform.parent, key);
                        continue;
                    }
                    bool known = P.SkillBooks.Contains(rc.Id);
                    // Cells sit 61 px apart, so column 3 starts at x = 183.
                    RectTransform cell = OriginalMenus.Cell(row, key, new Vector2(61 * i, 0), new Vector2(60, 61));
                    // A known recipe is fully opaque, a learnable one 0.45, and one above the
                    // player's level 0.2.
                    OriginalMenus.ItemTile(cell, new Vector2(6, 6), new Vector2(48, 48), rc.Result, Crafting.Name(rc.Result), null,
                        0, !known ? (level >= rc.ReqLevel ? 0.45f : 0.2f) : 1);
                    // Clicking opens the recipe popup. The second action writes the recipe's line
                    // into the bottom text.
                    OriginalMenus.Clickable(cell, () => ShowRecipe(rc), () => makeList.SetText("ID_MAKELIST_TXT_BOTTOM_TEXT", RecipeLine(rc)));
                }
            }
            // An open popup is redrawn to reflect new stock, experience or learned books.
            if (makeDetail && makeShown != null)
            {
                ShowRecipe(makeShown);
            }
        }

        /// <summary>Detail line for a recipe.</summary>
        private static string RecipeLine(Recipe rc)
        {
            // The state is the crafting status for a known recipe, otherwise the skill book's
            // price for the recipe's group.
            string learn = P.SkillBooks.Contains(rc.Id) ? (CanMake(rc) ? "ready to make" : "missing materials") : $"skill book {PerfRules.SkillBookPrice(rc.Group):N0} Mito";
            return $"{rc.Name}: makes {Crafting.Name(rc.Result)} x{rc.ResultCount}, {rc.Chance}% success, " +
                $"Manufacturing Lv {rc.ReqLevel} ({learn}).";
        }

        /// <summary>The confirmation popup of one recipe: the book's name, its conditions
        /// and the chance.</summary>
        private static void ShowRecipe(Recipe rc)
        {
            if (!makeList)
            {
                return;
            }
            // The popup is opened once and reused until CloseRecipe clears makeDetail.
            if (!makeDetail)
            {
                makeDetail = OriginalMenus.Open(4930000);
                OriginalMenus.HideDefaultBacks(makeDetail);
                if (makeDetail)
                {
                    foreach (NuiControlView v in makeDetail.GetComponentsInChildren<NuiControlView>(true))
                    {
                        if (string.IsNullOrEmpty(v.Data.IdName) && v.Data.I("SZ1") == "0 0")      // level-list strays
                        {
                            v.gameObject.SetActive(false);
                        }
                    }
                }
            }
            NuiView v1 = makeDetail;
            if (!v1)
            {
                return;
            }
            // Remembered so MakeOrLearn and RefreshManufacturing act on this recipe.
            makeShown = rc;
            int level = Crafting.Level(P.CraftExp);
            bool known = P.SkillBooks.Contains(rc.Id);
            bool have = CanMake(rc);
            int price = PerfRules.SkillBookPrice(rc.Group);
            OriginalMenus.Hide(v1, new[] { "ID_MAKEDETAIL_LIST_CONDITION", "ID_MAKEDETAIL_TXT_Cover", "ID_MAKEDETAIL_BTN_PLUS",
                "ID_MAKEDETAIL_BTN_MINUS", "ID_MAKEDETAIL_TXT_CREATE_COUNT", "ID_MAKEDETAIL_TXT_CREATE_COUNT_NUM" });
            NuiControlView icon = v1.Control("ID_MAKEDETAIL_ITEM_ICON");
            if (icon)
            {
                OriginalMenus.ItemTile(icon.transform, Vector2.zero, new Vector2(64, 64), rc.Result, Crafting.Name(rc.Result));
            }
            v1.SetText("ID_MAKEDETAIL_TXT_ITEMNAME", $"{Crafting.Name(rc.Result)} x{rc.ResultCount}   ({rc.Name})");
            v1.SetText("ID_MAKEDETAIL_TXT_ITEMDESC", Clean(rc.Desc));
            // the EXP gained on success and on failure
            v1.SetText("ID_MAKEDETAIL_TXT_SKILLEXP", "Manufacturing EXP");
            v1.SetText("ID_MAKEDETAIL_TXT_SUCCEED", "Success");
            v1.SetText("ID_MAKEDETAIL_TXT_FAILED", "Failure");
            v1.SetText("ID_MAKEDETAIL_TXT_SUCCEEDCOUNT", $"+{rc.SuccessExp:N0}");
            v1.SetText("ID_MAKEDETAIL_TXT_FAILEDCOUNT", $"+{rc.FailExp:N0}");
            v1.SetText("ID_MAKEDETAIL_TXT_ITEMEFFECT", $"Success rate {rc.Chance}%: makes {Crafting.Name(rc.Result)} x{rc.ResultCount}. The materials and the kit are used up either way.");
            // For an unlearned book, the player's level is appended when it is below the
            // requirement.
            v1.SetText("ID_MAKEDETAIL_TXT_ITEMLIMIT", known ? $"Skill book learned (Manufacturing Lv {rc.ReqLevel}).": $"Skill book: Manufacturing Lv {rc.ReqLevel}, {price:N0} Mito" + (level < rc.ReqLevel ? $"  (your level is {level})" : ""));
            v1.SetText("ID_MAKEDETAIL_TXT_NEED_HAVE", known ? (have ? "You have everything it needs." : "Some materials are missing.") : "Make learns the skill book first.");
            v1.SetText("ID_MAKEDETAIL_TXT_NEEDCOUNT", "[ Need ]");
            v1.SetText("ID_MAKEDETAIL_TXT_HAVECOUNT", "[ Have ]");
            // three material columns then the kit then the result
            List<(string item, int count)> needs = rc.Inputs.Take(3).Select(i => (i.id, i.count)).ToList();
            // Only the first three inputs get columns. A column with no input hides all six of its
            // controls.
            for (int k = 1; k <= 3; k++)
            {
                bool filled = k <= needs.Count;
                foreach (string part in new[] { "SOURCE_ITEM", "TXT_SOURCE", "TXT_NEEDCOUNT", "TXT_HAVECOUNT", "TXT_SOURCE_NEEDCOUNT", "TXT_SOURCE_HAVECOUNT" })
                {
                    v1.SetVisible($"ID_MAKEDETAIL_{part}{k}", filled);
                }
                if (filled)
                {
                    Source(v1, k, needs[k - 1].item, needs[k - 1].count, true);
                }
            }
            // Column 4 is the kit, needing one. Column 5 is the result: with have false it shows
            // no owned count and is never dimmed.
            Source(v1, 4, rc.Kit, 1, true);
            Source(v1, 5, rc.Result, rc.ResultCount, false);
            v1.SetText("ID_MAKEDETAIL_TXT_CREATE_RESULT", "Result");
            // A known recipe needs everything in hand. An unknown one needs the level and the
            // book's price in Mito.
            v1.SetEnabled("ID_MAKEDETAIL_MAKE", known ? have : level >= rc.ReqLevel && P.Mito >= price);
        }

        /// <summary>One material column: icon, name, "have/need" cells.</summary>
        private static void Source(NuiView v, int k, string item, int count, bool have)
        {
            NuiControlView icon = v.Control($"ID_MAKEDETAIL_SOURCE_ITEM{k}");
            if (icon)
            {
                // A needed item is dimmed to 0.45 when the stock is short. With have false the
                // tile is always full opacity.
                OriginalMenus.ItemTile(icon.transform, Vector2.zero, new Vector2(64, 64), item, Crafting.Name(item), null, 0, !have || P.Count(item) >= count ? 1f : 0.45f);
            }
            // Column 5 has no name text, so only the first four get one.
            if (k <= 4)
            {
                v.SetText($"ID_MAKEDETAIL_TXT_SOURCE{k}", Crafting.Name(item));
            }
            v.SetText($"ID_MAKEDETAIL_TXT_NEEDCOUNT{k}", count.ToString());
            if (have)
            {
                v.SetText($"ID_MAKEDETAIL_TXT_HAVECOUNT{k}", P.Count(item).ToString());
            }
        }

        private static void CloseRecipe()
        {
            // The result popup goes first, and all three fields are cleared so every check treats
            // both popups as closed.
            OriginalMenus.CloseView(makeResult);
            OriginalMenus.CloseView(makeDetail);
            makeDetail = null;
            makeResult = null;
            makeShown = null;
        }

        private static void MakeOrLearn()
        {
            Recipe rc = makeShown;
            if (rc == null)
            {
                return;
            }
            // A known recipe crafts at once without a prompt. An unknown one asks before buying
            // the book.
            if (P.SkillBooks.Contains(rc.Id))
            {
                Craft(rc);
                return;
            }
            int price = PerfRules.SkillBookPrice(rc.Group);
            UiPopup.Show($"Learn the skill book \"{rc.Name}\" for {price:N0} Mito?", id =>
            {
                if (id == "ID_POPUP_YES")
                {
                    Learn(rc);
                }
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        private static void Learn(Recipe rc)
        {
            // Level and price are read when Learn is called. The change checks Mito again before
            // paying.
            int level = Crafting.Level(P.CraftExp);
            int price = PerfRules.SkillBookPrice(rc.Group);
            Op("skill.learn", D(("id", rc.Id), ("group", rc.Group), ("reqLv", rc.ReqLevel)), () =>
            {
                if (level < rc.ReqLevel)
                {
                    return Fail($"Needs manufacturing level {rc.ReqLevel}.");
                }
                if (P.Mito < price)
                {
                    return Fail($"You need {price - P.Mito:N0} more Mito.");
                }
                P.Mito -= price;
                // The recipe id is recorded as learned, and the redraw then shows it at full
                // opacity.
                P.SkillBooks.Add(rc.Id);
                return Ok;
            }, r => RefreshManufacturing());
        }

        private static void Craft(Recipe rc)
        {
            // Each input is sent as an [id, count] list inside the recipe payload.
            List<object> inputs = rc.Inputs.Select(i => (object)new List<object> { i.id, i.count }).ToList();
            var rcInfo = new Dictionary<string, object> { ["id"] = rc.Id, ["inputs"] = inputs,
                ["kit"] = rc.Kit, ["result"] = rc.Result, ["count"] = rc.ResultCount, ["chance"] = rc.Chance,
                ["exp"] = rc.SuccessExp, ["failExp"] = rc.FailExp };
            Op("craft", D(("recipe", rcInfo)), () =>
            {
                // Inputs and the kit are checked again inside the change, in case stock changed
                // since the popup was drawn.
                if (!rc.Inputs.All(i => P.Count(i.id) >= i.count) || P.Count(rc.Kit) <= 0)
                {
                    return Fail("Missing materials.");
                }
                // Materials and the kit are consumed before the roll, so a failure uses them up as
                // well.
                foreach ((string item, int count) in rc.Inputs)
                {
                    P.Give(item, -count);
                }
                P.Give(rc.Kit, -1);
                // The same roll as enhancing: 0 to 99 against the recipe's chance.
                bool ok = UnityEngine.Random.Range(0, 100) < rc.Chance;
                if (ok)
                {
                    P.Give(rc.Result, rc.ResultCount);
                }
                // Experience is gained either way: SuccessExp on success and FailExp on failure.
                P.CraftExp += ok ? rc.SuccessExp : rc.FailExp;
                return new Result { Ok = true, Error = ok ? null : "failed" };
            }, r =>
            {
                var res = r.Ok && r.Error == null;
                if (res)
                {
                    GameEffects.Converted();
                }
                else
                {
                    AudioLibrary.PlaySfx("sfx/SID_UPGRADE_FAIL", 1f);
                }
                RefreshManufacturing();
                // With the screen still open, a result popup shows. Otherwise a message reports
                // the outcome. A refused request shows neither.
                if (r.Ok && makeList)
                {
                    ShowResult(rc, res);
                }
                else if (r.Ok)
                {
                    UiPopup.Message(res ? $"Made {Crafting.Name(rc.Result)} x{rc.ResultCount}!" : "Manufacturing failed; the materials were used up.");
                }
            });
        }

        /// <summary>The result popup of one manufacturing attempt.</summary>
        private static void ShowResult(Recipe rc, bool success)
        {
            // Any earlier result popup is closed first, so only one is open.
            OriginalMenus.CloseView(makeResult);
            makeResult = OriginalMenus.Open(4940000);
            NuiView v = makeResult;
            if (!v)
            {
                return;
            }
            OriginalMenus.HideDefaultBacks(v);
            v.SetVisible("ID_MAKEDETAIL_CREATE_SUCCESS", success);
            v.SetVisible("ID_MAKEDETAIL_CREATE_FAIL", !success);
            OriginalMenus.Hide(v, new[] { "ID_MAKEDETAIL_BTN_CANCEL" });
            v.SetText("ID_MAKEDETAIL_TXT_CREATE_SUCCEED", success ? "Made" : "Failed");
            v.SetText("ID_MAKEDETAIL_TXT_CREATE_SUCCEED_COUNT", "");
            // Shows the number made, or 0 on failure.
            v.SetText("ID_MAKEDETAIL_TXT_CREATE_SUCCEED_COUNT_NUM", success ? rc.ResultCount.ToString() : "0");
        }
        #endregion


        /// <summary>Opens the inventory.</summary>
        public static void ItemBag()
        {
            // Hands over to the shared inventory screen.
            OriginalMenus.Inventory();
        }

        /// <summary>Useable inventory items: the grade coupon, roof boxes and the two EXP items.</summary>
        internal static void UseItem(string id)
        {
            // The grade coupon and the roof boxes are refused while BlockedByMission is true. The
            // EXP items are not checked.
            if (id == "i_n_upgrade" || id.StartsWith("i_n_roof_"))
            {
                if (GameFlow.BlockedByMission())
                {
                    return;
                }
            }
            // The car slot is captured before the request, so the item applies to the car current
            // at use time.
            int slot = P.CurrentCar;
            Op("item.use", D(("id", id), ("slot", slot)), () =>
            {
                // Having none refuses the use before any case runs.
                if (P.Count(id) <= 0)
                {
                    return Fail("You don't have that.");
                }
                OwnedCar c = P.Cars[slot];
                VehicleInfo v = GameTables.Car(c.VehicleIndex);
                switch (id)
                {
                    case "i_n_upgrade":     // car grade upgrade coupon
                        // Grade is an index into the car's grade list, so Grade + 1 must still be
                        // a valid index. With three grades, grade 2 is the top.
                        if (c.Grade + 1 >= ShopData.Grades(v).Count)
                        {
                            return Fail("This car is already at its top grade.");
                        }
                        c.Grade++;
                        break;
                    case "i_n_roof_jackbox":
                    case "i_n_roof_xcatbox":
                        // Each roof box maps to its own part number.
                        int part = id == "i_n_roof_jackbox" ? 10890 : 20776;
                        // The part is added to Parts and GiftParts only if not already owned, so
                        // using a second box adds no duplicate.
                        if (!c.Parts.Contains(part))
                        {
                            c.Parts.Add(part);      // owned as a gift part
                            c.GiftParts.Add(part);
                        }
                        c.Roof = part;              // the box goes on straight away
                        break;
                    case "i_bacchus_f":     // EXP item
                        // The two EXP items differ only in the amount added: 2000 here and 6000
                        // below.
                        P.AddExp(2000);
                        break;
                    case "i_bacchus_d":     // EXP item
                        P.AddExp(6000);
                        break;
                    default:
                        // Unknown ids are refused before the item is taken.
                        return Fail("That item can't be used here.");
                }
                // One item is taken only after its effect was applied.
                P.Give(id, -1);
                return Ok;
            }, r =>
            {
                // A refused use leaves the car and the screens as they were.
                if (!r.Ok)
                {
                    return;
                }
                GameFlow gf = GameFlow.Instance;
                if (gf)
                {
                    // After every successful use, the car is respawned, repainted, given its stats
                    // again and the HUD redrawn, because a grade or roof change alters the car.
                    gf.RespawnCar();
                    gf.RepaintCar();
                    gf.ApplyCarStats();
                    gf.RefreshHud();
                }
                // The inventory is redrawn if it is open, so the used item's count drops.
                OriginalMenus.RefreshInventoryIfOpen();
                UiPopup.Message("Used " + Crafting.Name(id) + ".");
            });
        }
    }
}
