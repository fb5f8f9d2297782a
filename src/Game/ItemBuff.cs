/*
 * Serializable record pairing an Id with the Until time it lasts until.
 */
using System;

namespace DriftCity.Game
{
    [Serializable]
    public sealed class ItemBuff
    {
        public string Id;
        public long Until;      // unix ms
    }
}
