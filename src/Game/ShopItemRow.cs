namespace DriftCity.Game
{
    /// <summary>One row of the shop catalogue, flattened.</summary>
    public sealed class ShopItemRow
    {
        public int UniqueId;
        public string Item;
        public string Name, Desc, Top;
        public string Category;
        public string Sub;
        public int MitoPrice;
        public int SellMito;
    }
}
