namespace DriftCity.Game
{
    /// <summary>One coupon entry: counted, or timed when Count is below zero.</summary>
    public sealed class CouponRow
    {
        public int Category, Index, CarId, Grade;
        public bool Display;
        public string CarName;
        public string CouponItem;
        public int Count = -1;
        public int Minutes = -1;

        /// <summary>
        /// Both fields default to -1, so a new row is timed with Need -1.
        /// </summary>
        public int Need => Count < 0 ? Minutes : Count;
        public bool Timed => Count < 0;
        /// <summary>
        /// Category 2 and Index 7 give "2:7".
        /// </summary>
        public string Key => Category + ":" + Index;
    }
}
