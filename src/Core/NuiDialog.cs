using System.Collections.Generic;

namespace DriftCity.Core
{
    /// <summary>
    /// One &lt;DIALOG&gt; of a .nui layout as NuiDocument.Parse builds it. The tag's attributes
    /// stay in Attr: C is the id, E the key that UiManager.Open finds a dialog by, F the anchor
    /// (the same flags as a control's F) and G the whole-dialog offset.
    /// </summary>
    public sealed class NuiDialog
    {
        public Dictionary<string, string> Attr = new Dictionary<string, string>();
        public int Id;
        public List<NuiControl> Controls = new List<NuiControl>();

        public string Key => NuiControl.Str(Attr, "E");
        public int Anchor => NuiControl.Int(Attr, "F", 0);

        public NuiControl Find(string idName) => Controls.Find(c => c.IdName == idName);
    }
}
