/*
 * Lets the driver choose a number of litres and buy them with Mito at the petrol station, in two
 * layouts whose control names differ only by a prefix. Open checks for a driven car and a rental
 * refusal, opens the matching view, resets the amount and the bar cache, registers button handlers
 * and fills the fixed texts. Every button changes the amount and calls Refresh, which clamps it to
 * the tank's room and redraws gauges and prices. Buy charges through Progress.Op and adds the fuel
 * on success, and Close runs the callback given to Open once and then clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.Game.Services;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>The petrol station's buy-fuel dialog
    /// (UI_MittronChargerEvent), in its normal and gate layouts.</summary>
    public static class MittronCharger
    {
        public const int Dialog = 940000;
        public const int GateDialog = 950000;

        /// <summary>Use the gate layout, whose controls are prefixed
        /// "ID_CHARGER4GATE_".</summary>
        public static bool GateLayout;

        /// <summary>
        /// Each fill-bar image's first width and UV rect, keyed by the image, so Bar always scales
        /// from the original size instead of shrinking an already shrunk bar; Open clears it for
        /// each new view.
        /// </summary>
        static readonly Dictionary<RawImage, (float, Rect)> bars = new Dictionary<RawImage, (float, Rect)>();

        static string prefix;
        static long litres;
        static Action onClosed;
        static UiManager hooked;
        static string hookedPrefix;

        static PlayerProfile P => PlayerProfile.Current;

        public static NuiView View { get; private set; }
        public static bool IsOpen => View;
        public static long Amount => litres;

        /// <summary>Open the dialog; the callback runs when it closes or when
        /// refuelling is refused.</summary>
        public static NuiView Open(Action closed = null)
        {
            var ui = UiManager.Instance;
            // With no UI manager or no driven car nothing opens and the callback is not run.
            if (!ui || P?.Car == null) return null;
            string why = RentalCars.RefuelRefusal(P.Car);
            // A refusal hands the callback to the popup instead of opening the dialog.
            if (why != null) { UiPopup.Message(why, () => closed?.Invoke()); return null; }
            // Closing an earlier view here runs that view's callback before the new one is stored.
            Close();
            prefix = GateLayout ? "ID_CHARGER4GATE_" : "ID_CHARGER_";
            View = ui.Open(GateLayout ? GateDialog : Dialog);
            // If the view fails to open, the new callback is never stored and so never runs.
            if (!View) return null;
            onClosed = closed;
            litres = 0;
            bars.Clear();
            Hook(ui);
            View.SetVisible(prefix + "OWNTEAMMARK", false);
            View.SetText(prefix + "OWNTEAM", MissionText.Get("10169"));
            StationOwners.Fill(View, prefix);
            View.SetText(prefix + "MITRONPRICE", $"1L / {MittronFuel.PricePerLitre} Mito");
            if (GateLayout)
            {
                // Nothing is on sale at the gate.
                View.SetText(prefix + "SALEPERCENT", "0%");
                View.SetVisible(prefix + "SALEINFO", false);
            }
            AudioLibrary.PlaySfx("sfx/SID_CHARGINGSTATION_PREGAGE", AudioLibrary.UiVolume);
            Refresh();
            return View;
        }

        public static void Close()
        {
            if (View) UiManager.Instance?.Close(View);
            View = null;
            var fn = onClosed;
            onClosed = null;
            fn?.Invoke();
        }

        static void Hook(UiManager ui)
        {
            // Handlers are registered again only when the UI manager or the layout prefix differs
            // from the last registration.
            if (hooked == ui && hookedPrefix == prefix) return;
            hooked = ui;
            hookedPrefix = prefix;
            ui.On(prefix + "20L", _ => Step(20));
            ui.On(prefix + "50L", _ => Step(50));
            ui.On(prefix + "100L", _ => Step(100));
            ui.On(prefix + "200L", _ => Step(200));
            // FULL takes the whole litres of room left, so 37.6 L of room gives 37.
            ui.On(prefix + "FULL", _ => { litres = (long)Mathf.Floor(MittronFuel.Room); Refresh(); });
            ui.On(prefix + "PLUS", _ => Step(1));
            ui.On(prefix + "MINUS", _ => Step(-1));
            ui.On(prefix + "CHRAGE", _ => Buy());
            ui.On(prefix + "ESC", _ => Close());
            ui.On(prefix + "CLOSE", _ => Close());
        }

        /// <summary>
        /// Step and SetAmount may push the amount below zero or past the room; Refresh clamps it,
        /// so MINUS at 0 stays 0, but with no view open the raw value is kept.
        /// </summary>
        public static void Step(long n) { litres += n; Refresh(); }
        public static void SetAmount(long n) { litres = n; Refresh(); }

        /// <summary>Mito the whole refill costs at the station.</summary>
        public static long Price(long l) => l * MittronFuel.PricePerLitre;

        static void Refresh()
        {
            if (!View) return;
            // A refill is capped to the room left in the tank.
            long max = (long)Mathf.Floor(MittronFuel.Room);
            // With a 100 L tank holding 70.4 L the room is 29.6, max is 29, and a chosen 50
            // becomes 29.
            litres = Math.Max(0, Math.Min(litres, max));
            float cap = MittronFuel.Capacity;
            float had = MittronFuel.Litres;
            // GAUGE shows the level after the refill and GAUGE_DISABLE the current level beneath
            // it: 70 L held plus 20 chosen in a 100 L tank gives 0.9 and 0.7.
            Bar(View.Control(prefix + "GAUGE"), cap > 0 ? (had + litres) / cap : 0f);
            Bar(View.Control(prefix + "GAUGE_DISABLE"), cap > 0 ? had / cap : 0f);
            View.SetText(prefix + "GAUGETEXT", $"{(int)had}L (+{litres}L) / {(int)cap}L");
            View.SetText(prefix + "LITER", litres.ToString());
            // The gate layout groups digits and also shows the sale price.
            View.SetText(prefix + "SELL_PRICE", Price(litres).ToString(GateLayout ? "N0" : "0"));
            if (GateLayout) View.SetText(prefix + "SALE_PRICE", Price(litres).ToString("N0"));
            View.SetText(prefix + "OWN_MITO", GateLayout ? (P?.Mito ?? 0).ToString("N0") : (P?.Mito ?? 0).ToString());
            // The charge button only works with a positive amount.
            View.SetEnabled(prefix + "CHRAGE", litres > 0);
        }

        /// <summary>A fill-bar is a RawImage whose width and UV width follow
        /// the level, measured from the size it first had.</summary>
        static void Bar(NuiControlView c, float f)
        {
            var ri = c ? c.GetComponentInChildren<RawImage>(true) : null;
            if (!ri) return;
            // Width and UV width are scaled together, so the texture is cropped rather than
            // squashed: an original width of 200 at 0.5 becomes 100 with half the UV width; at
            // zero the image is hidden.
            if (!bars.TryGetValue(ri, out var o)) bars[ri] = o = (ri.rectTransform.sizeDelta.x, ri.uvRect);
            f = Mathf.Clamp01(f);
            var rt = ri.rectTransform;
            rt.sizeDelta = new Vector2(o.Item1 * f, rt.sizeDelta.y);
            ri.uvRect = new Rect(o.Item2.x, o.Item2.y, o.Item2.width * f, o.Item2.height);
            ri.enabled = f > 0;
        }

        /// <summary>Buy the chosen litres from the station.</summary>
        public static void Buy(Action<bool> done = null)
        {
            if (!View || P == null) { done?.Invoke(false); return; }
            long want = litres;
            if (want <= 0) { done?.Invoke(false); return; }
            // it buys what the Mito covers; a shortfall still fills what it can
            long affordable = P.Mito / MittronFuel.PricePerLitre;
            long buy = Math.Min(want, affordable);
            // Not even one litre is affordable, so nothing is charged.
            if (buy <= 0) { UiPopup.Message(MissionText.Get("10947", 0)); done?.Invoke(false); return; }
            long cost = Price(buy);
            AudioLibrary.PlaySfx("sfx/SID_CHARGINGSTATION_GAGE", AudioLibrary.UiVolume);
            Progress.Op("station.fill", new Dictionary<string, object> { ["litres"] = buy, ["price"] = MittronFuel.PricePerLitre },
                () =>
                {
                    // The balance is checked again inside the operation, and a shortfall there
                    // fails with the same message instead of charging.
                    if (P.Mito < cost) return new Progress.Result { Error = MissionText.Get("10947", 0) };
                    P.Mito -= cost;
                    return new Progress.Result { Ok = true, Mito = -cost };
                },
                r =>
                {
                    if (r.Ok)
                    {
                        // Fuel goes in only after the charge succeeded; Add clamps it to the
                        // tank's size.
                        MittronFuel.Add(buy);
                        AudioLibrary.PlaySfx("sfx/SID_CHARGINGSTATION_FINISH", AudioLibrary.UiVolume);
                        if (buy < want) UiPopup.Message(MissionText.Get("10947", (int)cost));
                        // Resetting to zero makes the following Refresh disable the charge button.
                        litres = 0;
                    }
                    // on failure the chosen amount stays in the field
                    Refresh();
                    done?.Invoke(r.Ok);
                });
        }
    }
}
