/*
 * Holds one rental offer: its ids, names, a tab that defaults to "ETC", and period pairs of days
 * and Mito price. Kind 2 marks a mileage-based rental.
 */
using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DriftCity.Game.Services
{
    public sealed class RentalRow
    {
        public int Id, Vehicle, Grade, Kind;
        /// <summary>Kind 2 is a mileage-based rental.</summary>
        public bool Mileage => Kind == 2;
        public string Item = "", Name = "", Desc = "";
        public string CarName = "";
        public string Tab = "ETC";
        public readonly List<(int Days, long Price)> Periods = new();
    }
}
