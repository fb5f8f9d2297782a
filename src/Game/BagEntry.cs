using System.Collections.Generic;

namespace DriftCity.Game
{
    /// <summary>
    /// One bag cell: what it holds and enough to remove/use it.
    /// </summary>
    public sealed class BagEntry
    {
        public BagKind Kind;
        /// <summary>Stack item id for non-part items.</summary>
        public string Id;
        /// <summary>UniqueItems id for shop stacks.</summary>
        public int ItemId;
        public PerfPart Part;
        public int LicenceId;
        public int Count = 1;
        /// <summary>Original bag order, so the list can be sorted back.</summary>
        public int Order;

        /// <summary>
        /// The kind prefix keeps ids of different kinds from colliding. A part entry with no Part
        /// yields "p:-1".
        /// </summary>
        public string Key => Kind switch
        {
            BagKind.Stack => "s:" + Id,
            BagKind.Shop => "i:" + ItemId,
            BagKind.Licence => "l:" + LicenceId,
            _ => "p:" + (Part != null ? Part.Uid : -1)
        };

        public string Name => ItemCatalog.Name(this);
        public string Icon => ItemCatalog.Icon(this);

        /// <summary>The inventory-action reference shape.</summary>
        public Dictionary<string, object> Ref(int count = 0)
        {
            var r = new Dictionary<string, object>();
            // A count of 0 or less means the whole stack. Licences and parts carry no count.
            if (Kind == BagKind.Stack) { r["kind"] = "stack"; r["id"] = Id; r["count"] = count > 0 ? count : Count; }
            else if (Kind == BagKind.Shop) { r["kind"] = "shop"; r["itemId"] = ItemId; r["count"] = count > 0 ? count : Count; }
            else if (Kind == BagKind.Licence) { r["kind"] = "licence"; r["id"] = LicenceId; }
            else { r["kind"] = "part"; r["uid"] = Part.Uid; }
            return r;
        }
    }
}
