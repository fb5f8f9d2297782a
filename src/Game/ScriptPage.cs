using System.Collections.Generic;

namespace DriftCity.Game
{
    /// <summary>One page of an NPC's dialogue, as NpcScript reads it from the markup.</summary>
    public sealed class ScriptPage
    {
        /// <summary>Null when the script names nobody; callers then show their own title.</summary>
        public string Speaker;
        /// <summary>The portrait image's name without ".dds", or null.</summary>
        public string Portrait;
        public List<string> Lines = new List<string>();
    }
}
