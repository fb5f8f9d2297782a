namespace DriftCity.Game
{
    /// <summary>
    /// The classes of assist rows (AssistRow.Kind) that CarParts treats as stat points rather than
    /// as effects. Plain ints, because Kind is an int that AssistTable.KindOf fills and CarParts
    /// uses in arithmetic.
    /// </summary>
    public static class AssistKind
    {
        /// <summary>
        /// A flat number of points on the host part's stat. No key of the assist table maps here,
        /// so a row only gets it through AssistTable.Define with an explicit Kind; the value sits
        /// above every number KindOf hands out so that no table row is mistaken for it.
        /// </summary>
        public const int StatFlat = 100;
        /// <summary>A percentage of the host part's own points, on the same terms as StatFlat.</summary>
        public const int StatPercent = 101;
        /// <summary>
        /// Boost and Speed bound the four bonus kinds of KindOf: bonusspeed 9, bonusaccel 10,
        /// bonuscrash 11 and bonusboost 12, which is the order of the speed, accel, crash, boost
        /// stat arrays that CarParts indexes with kind - Boost (CarAssists.Add sends 9 to
        /// Points[0] the same way). So Boost is the first value of the range and Speed the last.
        /// </summary>
        public const int Boost = 9;
        public const int Speed = 12;
    }
}
