/*
 * Holds one option part's listed values; Docking tests its Kind prefix.
 */
namespace DriftCity.Game
{
    public sealed class OptionPartRow
    {
        public string Id, Kind, Name, GradeLetter, Desc, Assist;
        public int Level, Points, Price, Sell, Stat;
        public bool Docking => Kind.StartsWith("dock_");
    }
}
