using System;
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.Game.Services;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    // ── userInfo       and userInfo2nd,       "user info"
    public static class DriverInfoScreen
    {
        public const int OwnDialog = 1810000, OtherDialog = 1830000;

        static PlayerProfile P => PlayerProfile.Current;
        static NuiView other;
        static Card otherCard;                        // kept so Restore can rebuild the model
        static CarPreview preview;
        static UiManager hooked;

        /// <summary>
        /// This is null unless the original menus are open and a UiManager exists.
        /// </summary>
        public static NuiView OwnView => OriginalMenus.IsOpen && UiManager.Instance ? UiManager.Instance.Find(OwnDialog) : null;
        public static NuiView OtherView => other;

        /// <summary>The card shown by the other-driver view, or null.</summary>
        public static Card Shown => otherCard;

        /// <summary>The local player's own card, built from the profile, the crew and the record rather than from a seed.</summary>
        public static Card MyCard()
        {
            var p = P; if (p == null) return null;
            var crew = Teams.Mine;
            return new Card
            {
                Name = p.Name, Avatar = p.Avatar, Level = p.Level, Exp = p.Exp, Mito = p.Mito, Mine = true,
                Crew = crew?.Name ?? "", CrewMark = crew == null ? 0 : crew.Mark, CrewGrade = crew?.Grade ?? "C",
                Ladder = crew == null ? null : crew.LadderRank > 0 ? string.Format("{0} Class  {1}", crew.LadderClass, crew.LadderRank) : crew.LadderClass,
                Races = p.PvpRaces, Wins = p.PvpWins, Deliveries = MissionRecords.Current.DeliveriesCompleted,
                Km = p.DistanceKm, Licence = p.MountedLicence, Roo = p.Faction == 1,
                Vehicle = p.Car?.VehicleIndex ?? -1, Grade = p.Car?.Grade ?? 0, Online = true,
            };
        }

        /// <summary>The local player's own card. Without a team it asks the server for one.</summary>
        public static NuiView Own()
        {
            var c = MyCard(); if (c == null) return null;
            var v = OriginalMenus.OpenScreen(OwnDialog, null); if (!v) return null;
            UiManager.Instance.On("ID_USERINFO_CLOSE", _ => OriginalMenus.Close());
            FillOwn(v, c);
            // The callback looks the own view up again because v may have closed meanwhile. It
            // refills only if a team actually arrived.
            if (Teams.Mine == null) Teams.Load(() => { var w = OwnView; if (w && Teams.Mine != null) FillOwn(w, MyCard()); });
            return v;
        }

        static void FillOwn(NuiView v, Card c)
        {
            FillCommon(v, "ID_USERINFO_", c);
            v.SetText("ID_USERINFO_MITO", c.Mito.ToString("N0"));
            v.SetVisible("ID_USERINFO_TIMEATTACK", c.Roo);
            var car = P?.Car; if (car == null) return;
            OriginalMenus.FillStats(v, "ID_USERINFO_CARINFO_", car, "PARTS");
        }

        /// <summary>
        /// Another driver's card, asked of the server. With the server down a name that is one of the
        /// test AIs is read here instead; any other name is reported as unknown.
        /// </summary>
        public static void Other(string name, Action<bool> done = null)
        {
            // A blank name fails at once, with no popup.
            if (string.IsNullOrWhiteSpace(name)) { done?.Invoke(false); return; }
            // The player's own name is matched trimmed and case-insensitively, and it opens the
            // own view instead of querying.
            if (P != null && string.Equals(name.Trim(), P.Name, StringComparison.OrdinalIgnoreCase)) { Own(); done?.Invoke(true); return; }

            if (SocialNet.Online)
            {
                SocialNet.Request("driver.info", new Dictionary<string, object> { ["name"] = name.Trim() }, r =>
                {
                    // Both a missing response and a response without "ok" report the server error
                    // and complete with false.
                    if (r == null || !MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r), null); done?.Invoke(false); return; }
                    ShowOther(FromServer(r)); done?.Invoke(true);
                });
                return;
            }
            var ai = SocialStore.AiName(name);
            if (ai == null) { UiPopup.Message(name.Trim() + " does not exist.", null); done?.Invoke(false); return; }
            ShowOther(AiCard(ai)); done?.Invoke(true);
        }

        /// <summary>
        /// Every field has a default, so a reply missing keys still yields a usable card.
        /// </summary>
        public static Card FromServer(Dictionary<string, object> r)
        {
            var car = MiniJson.O(r, "car");
            return new Card
            {
                Name = MiniJson.S(r, "name", ""), Avatar = Mathf.Clamp(MiniJson.I(r, "avatar", 1), 1, 8), Level = Mathf.Max(1, MiniJson.I(r, "level", 1)),
                Exp = (long)MiniJson.N(r, "exp", 0d), Crew = MiniJson.S(r, "crew", ""), CrewMark = MiniJson.I(r, "crewMark", 0), CrewGrade = MiniJson.S(r, "crewGrade", "C"),
                Races = MiniJson.I(r, "races", 0), Wins = MiniJson.I(r, "wins", 0), TeamRaces = MiniJson.I(r, "teamRaces", 0), TeamWins = MiniJson.I(r, "teamWins", 0),
                Deliveries = MiniJson.I(r, "deliveries", 0), Km = (float)MiniJson.N(r, "km", 0d), Licence = r.ContainsKey("licence") ? MiniJson.I(r, "licence", -1) : -1,
                Roo = MiniJson.B(r, "roo"), Online = MiniJson.B(r, "online"),
                Vehicle = car != null ? MiniJson.I(car, "vehicle", -1) : -1, Grade = car != null ? MiniJson.I(car, "grade", 0) : 0,
            };
        }

        /// <summary>An AI has no team or ladder. Its figures derive from its name and level, so they stay the same every time it is read.</summary>
        public static Card AiCard(string ai)
        {
            var d = SocialStore.AiInfo(ai);
            // The hash wraps on overflow, since C# arithmetic is unchecked by default. The mask
            // then clears the sign bit, so every modulo below stays non-negative. For the name
            // "ab", h = 97*31+98 = 3105, giving Deliveries 3105%40 = 25 and Km 50+3105%900 = 455.
            int h = 0; foreach (char ch in ai) h = h * 31 + ch; h &= int.MaxValue;
            // Races always fall in 10..99. For example, Item1 = 5 gives 35%90+10 = 45 races.
            var cars = GameTables.StarterCars; int r = d.Item1 * 7 % 90 + 10;
            // Exp is computed in long before dividing, so a high Item1 cannot overflow int. Item1
            // = 5 gives 1000*25/2 = 12500. Wins is taken modulo r, so it is always below Races: 5
            // gives 15%30%45 = 15. The Count check guards the modulo against an empty starter
            // list.
            return new Card
            {
                Name = ai, Avatar = d.Item5, Level = d.Item1, Exp = 1000L * d.Item1 * d.Item1 / 2L,
                Races = r, Wins = d.Item1 * 3 % 30 % r, Deliveries = h % 40, Km = 50 + h % 900, Online = true,
                Vehicle = cars.Count > 0 ? cars[h % cars.Count].Index : -1, Grade = Mathf.Max(0, d.Item4 - 1),
            };
        }

        /// <summary>Shows the other-driver card for the model given, by whichever means it came.</summary>
        public static NuiView ShowOther(Card c)
        {
            var ui = UiManager.Instance; if (!ui || c == null) return null;
            Hook(ui);
            // Any earlier other-driver view is closed first, so only one is ever open.
            SocialUi.Close(ref other);
            other = ui.Open(OtherDialog); if (!other) return null;
            otherCard = c;
            FillCommon(other, "ID_USERINFO2ND_", c);
            other.SetText("ID_USERINFO2ND_MITO", "***,***,***");                 // other drivers' funds are not shown
            other.SetEnabled("ID_USERINFO2ND_JOIN_RANCINGTEAM", c.Crew.Length > 0);
            other.SetEnabled("ID_USERINFO2ND_BUY_GOODS", ServerSwitches.PersonalShop);
            ShowCar(c);
            // A card that closes through anything other than our own button still releases its
            // carpreview, as long as it is still the current card or no card is left.
            var owner = other;
            // The callback compares against the view it was made for. When ShowOther replaces a
            // card, the old view's OnDestroy finds a different live view in 'other' and leaves the
            // new card's preview alone.
            other.gameObject.AddComponent<ReleaseOnDestroy>().Run = () =>
            { if (other == owner || !other) ReleaseCar(); };
            UiPopup.BringToFront();
            return other;
        }

        public static void CloseOther()
        {
            // Releasing first is harmless when ReleaseOnDestroy later runs, because ReleaseCar is
            // idempotent.
            ReleaseCar();
            SocialUi.Close(ref other);
            otherCard = null;
        }

        /// <summary>True while the other-driver card is on screen with its carpreview shown.</summary>
        public static bool CarShown => preview != null;

        static void ShowCar(Card c)
        {
            // Any earlier preview is released first. On every early return below, no preview
            // remains and CarShown is false.
            ReleaseCar();
            var pad = other ? other.Control("ID_USERINFO2ND_BASE2") : null;
            if (!pad || c == null || c.Vehicle < 0 || GameTables.Car(c.Vehicle) == null) return;
            preview = CarPreview.Create(pad, new Vector2(526, 246), "ID_USERINFO2ND_CAMERA_");
            preview?.Show(new OwnedCar { VehicleIndex = c.Vehicle, Grade = c.Grade });

            // The raw image sits 18 pixels right of its pad and is 490 wide against the pad's 526;
            // the render keeps its aspect rather than being stretched over the frame.
            var frame = pad.transform.parent.Find("carview") as RectTransform;
            var raw = frame ? frame.GetComponent<RawImage>() : null;
            if (!frame || !raw) return;
            var size = new Vector2(490, 236);
            frame.anchoredPosition = ((RectTransform)pad.transform).anchoredPosition + new Vector2(18, 0);
            frame.sizeDelta = size;
            var t = raw.texture;
            // This crops the texture vertically to the frame's 490:236 aspect. A 1024x512 render
            // gives keep = 2*236/490 ≈ 0.963, so about 1.8% is trimmed from top and bottom. A
            // wider texture clamps to 1 and is not cropped, and a missing texture also uses 1.
            float keep = t ? Mathf.Clamp01(((float)t.width / t.height) * size.y / size.x) : 1;
            raw.uvRect = new Rect(0, (1 - keep) * 0.5f, 1, keep);
        }

        static void ReleaseCar()
        {
            preview?.Release(); preview = null;
        }

        // ── card buttons, attached once and looked up by name each time ──────────
        static void Hook(UiManager ui)
        {
            // Handlers are registered once per UiManager instance and read otherCard at click
            // time. They therefore act on whichever card is current, and a new UiManager gets them
            // registered again.
            if (hooked == ui) return;
            hooked = ui;
            ui.On("ID_USERINFO2ND_CLOSE", _ => CloseOther());
            ui.On("ID_USERINFO2ND_BUY_GOODS", _ => { if (otherCard != null) PersonalShop.Open(otherCard.Name); });
            if (other) other.SetEnabled("ID_USERINFO2ND_BUY_GOODS", ServerSwitches.PersonalShop);
            ui.On("ID_USERINFO2ND_CAMERA_RESTORE", _ => { if (otherCard != null) ShowCar(otherCard); });
            ui.On("ID_USERINFO2ND_ADDFRIEND", _ =>
            {
                var c = otherCard; if (c == null) return;
                // The card is captured at click time, so the friend added is the one asked about
                // even if the card changes while the popup is open.
                UiPopup.Show(MissionText.Get("10162"), id => { if (id == "ID_POPUP_YES") Friends.Add(c.Name); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
            });
            ui.On("ID_USERINFO2ND_JOIN_RANCINGTEAM", _ =>
            {
                var c = otherCard; if (c == null) return;
                if (c.Crew.Length == 0) { UiPopup.Message(MissionText.Get("10164", c.Name), null); return; }
                CloseOther();
                Teams.RequestJoin(c.Name);
            });
        }

        // ── the shared grid ──────────────────────────────────────────────────────
        static void FillCommon(NuiView v, string prefix, Card c)
        {
            v.SetText(prefix + "NAME", c.Name);
            var inCrew = !string.IsNullOrEmpty(c.Crew);
            // A crew that is hidden clears the name.
            v.SetVisible(prefix + "RACINGTEAM", inCrew);
            v.SetText(prefix + "RACINGTEAM", c.Crew);
            // The crew name is coloured by its grade.
            var crewCtl = v.Control(prefix + "RACINGTEAM");
            var crewText = crewCtl ? crewCtl.GetComponentInChildren<Text>(true) : null;
            // S, A and B get their own colours; any other grade, including the default "C", is
            // white.
            if (crewText) crewText.color =
                c.CrewGrade == "S" ? new Color32(0xFF, 0x2E, 0x00, 0xFF) :
                c.CrewGrade == "A" ? new Color32(0xFF, 0xFF, 0x00, 0xFF) :
                c.CrewGrade == "B" ? new Color32(0x00, 0x99, 0xFF, 0xFF) :
                                     new Color32(0xFF, 0xFF, 0xFF, 0xFF);
            // Mark 0 is passed when there is no crew, whatever CrewMark holds.
            SocialUi.ShowMark(v, prefix + "TEAMMARK", inCrew ? c.CrewMark : 0);

            Portrait(v, prefix + "IMG_POS", c.Avatar);
            v.SetText(prefix + "LEVEL", MissionText.Printf("%3u", c.Level));
            v.SetText(prefix + "EXP", c.Exp.ToString("N0"));
            v.SetText(prefix + "BATTLERECORD_1ST", MissionText.Get("10159", c.Races, c.Wins));
            v.SetText(prefix + "BATTLERECORD_2ND", MissionText.Get("10160", c.TeamRaces, c.TeamWins));
            v.SetText(prefix + "QUICKSERVICE_REC", MissionText.Get("10161", c.Deliveries));
            v.SetText(prefix + "TOTALKM", MissionText.Get("10729", (long)c.Km));
            v.SetText(prefix + "LADDERRECORD", c.Ladder ?? "-");
            // The ladder row falls back to the "-" cover until the server supplies a class and rank.
            v.SetVisible(prefix + "LADDERRECORD_COVER", c.Ladder == null);
            v.SetVisible(prefix + "LICENSE", c.Licence >= 0);                        // left blank if the player has no licence
            v.SetVisible(prefix + "TEAMROO", c.Roo);

            var car = c.Vehicle >= 0 ? GameTables.Car(c.Vehicle) : null;
            v.SetVisible(prefix + "CARNAME_POS", car != null);
            v.SetVisible(prefix + "CARGRADE_POS", car != null);
            if (car == null) return;
            var g = ShopData.Grade(car, c.Grade);
            OriginalMenus.Plate(v, prefix + "CARNAME_POS", g?.UiName ?? car.UiName, car);
            OriginalMenus.Emblem(v, prefix + "CARGRADE_POS", g);
        }

        static void Portrait(NuiView v, string id, int avatar)
        {
            // The portrait itself is not in this layout. "IMG_POS" holds only its frame, so the
            // portrait is fitted there from the index-to-portrait table of another dialog.
            var img = v ? v.Control(id) : null; if (!img) return;
            var layout = UiAssets.Layout.Get(1890000);
            // The avatar is clamped and then made zero-based, so avatar 3 looks up
            // "ID_USERCHAR_INDEX02". If several controls match, the last one wins.
            var name = string.Format("ID_USERCHAR_INDEX{0:00}", Mathf.Clamp(avatar, 1, 8) - 1);
            string file = null;
            if (layout != null)
                foreach (var c in layout.Controls)
                    if (c.IdName == name) file = c.I("I1_1");
            var tex = file != null ? UiAssets.Texture(file) : null;

            var t = img.transform.Find("portrait");
            var raw = t ? t.GetComponent<RawImage>() : null;
            if (!raw)
            {
                // The portrait child is created on first use, sized to its frame, and reused
                // afterwards.
                var frame = NuiView.NewRect("portrait", img.transform);
                frame.sizeDelta = ((RectTransform)img.transform).sizeDelta;
                raw = frame.gameObject.AddComponent<RawImage>();
                raw.raycastTarget = false;
            }
            raw.texture = tex;
            // A negative height draws the texture flipped vertically.
            raw.uvRect = new Rect(0, 1, 1, -1);
            // A RawImage with no texture draws a plain white rectangle, so it is disabled instead.
            raw.enabled = tex != null;
        }

        /// <summary>Releases the car when the card goes away by any route.</summary>
        sealed class ReleaseOnDestroy : MonoBehaviour
        {
            public Action Run; void OnDestroy() => Run?.Invoke();
        }

        /// <summary>What a card needs, whoever it is about.</summary>
        public sealed class Card
        {
            public string Name = "";
            public int Avatar = 1;                    // 1..8
            public int Level = 1;
            public long Exp;
            public string Crew = "";                  // "" when unaffiliated, which ALSO clears the crew name
            public int CrewMark;
            public string CrewGrade = "C";            // colours the crew name
            public int Races, Wins, TeamRaces, TeamWins;
            public int Deliveries;                    // "QUICKSERVICE_REC"
            public float Km;
            public string Ladder;                     // null shows the LADDERRECORD_COVER dash
            public int Licence = -1;                  // a licence grade, or -1 for none
            public bool Roo;
            public int Vehicle = -1, Grade;           // -1 blanks the car for a driver without one
            public bool Online;
            public bool Mine;
            public long Mito;
        }
    }
}
