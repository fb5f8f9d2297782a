/*
 * Builds a selectable list widget on a NUI control, reads the game's XLT tables (vehicles, tyres,
 * traffic, AI drivers, localized text) into static caches, and decides which guide popup to show.
 * NuiListBox creates its rows once; SetRows fills or hides them, Select repaints the highlight,
 * and Click turns a second quick click into Activated. GameTables.Load must run before
 * StarterCars, Car or AiCars have cars to work with. Text, TireNif, TrafficWheels, Tire and
 * AiDrivers each parse their file on first use and keep the result for later calls. GuideText
 * keeps timed flashes, held conditions and an internal polled list, and Pick reduces them to one
 * kind.
 */
using DriftCity.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Game {
/// <summary>
/// Shared list widget for the original UI: a recessed sunken frame holding N rows, the
/// selected one highlighted yellow, double-click to confirm.
/// </summary>
public sealed class NuiListBox {
    /// <summary>
    /// The control the rows are parented under. If Unity's bool check on it fails, the constructor
    /// returns before building rows, and every later Count is 0.
    /// </summary>
    private readonly UI.NuiControlView box;
    /// <summary>
    /// One entry per visible row: the rect, the background Image that takes clicks and shows the
    /// highlight, the left name label and the right value label. The number of rows is fixed at
    /// construction.
    /// </summary>
    private readonly List<(RectTransform row, Image bg, Text name, Text value)> rows = new();
    private readonly Color text, selectedText, highlight;
    /// <summary>
    /// -1 means no row is selected; Select only raises the Selected event for a value of 0 or more.
    /// </summary>
    private int selected = -1;
    /// <summary>
    /// Unscaled time of the previous click, so the 0.5 s double-click window still works while
    /// Time.timeScale is 0.
    /// </summary>
    private float lastClick;
    /// <summary>
    /// Number of rows currently filled by SetRows; never more than the number of built rows.
    /// </summary>
    public int Count { get; private set; }
    /// <summary>
    /// Selected fires when Select is called with notify, including a click on a different row;
    /// Activated fires on a quick second click on the selected row.
    /// </summary>
    public event Action<int> Selected, Activated;

    public NuiListBox(UI.NuiControlView box, int visibleRows, float pitch) {
        this.box = box;
        if (!box) return;
        var data = box.Data;
        // Row size comes from the control's SZ2 value. If the width comes back zero or less, the
        // size falls back to 200 by 24.
        Core.NuiControl.TryVec2(data.I("SZ2"), out float width, out float height);
        if (width <= 0) { width = 200; height = 24; }
        text = UI.NuiControlView.ParseColor(data.I("FC1_1"), Color.white);
        highlight = UI.NuiControlView.ParseColor(data.I("C2_1"), new Color(0.9f, 0.75f, 0f));
        selectedText = Color.black;
        for (int i = 0; i < visibleRows; i++) {
            var row = UI.NuiView.NewRect("row" + i, box.transform);
            // Rows stack downward from a 4 px inset. For example, with pitch 20, row 2 sits at y =
            // -44.
            row.anchoredPosition = new Vector2(4, -(4 + pitch * i));
            row.sizeDelta = new Vector2(width, height);
            var bg = row.gameObject.AddComponent<Image>();
            // Near-zero alpha keeps the row invisible while the Image still serves as the row's
            // raycast target.
            bg.color = new Color(0, 0, 0, .001f);
            // Copies the loop variable so each click lambda keeps its own row number; capturing i
            // directly would give every row the final loop value.
            int index = i;
            // EventTriggers on the whole row: a click anywhere highlights it, and the Text /
            // Outline children have no raycast target, so they cannot swallow events.
            var trigger = row.gameObject.AddComponent<EventTrigger>();
            var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(_ => Click(index));
            trigger.triggers.Add(click);
            // The name column starts 8 px in and spans 62% of the width; the value column starts
            // at 62% and is right-aligned. For example, with width 200 the name is 124 wide and
            // the value starts at x 124 with a width of 68.
            var name = Label(row, data.I("FN2"), TextAnchor.MiddleLeft, new Vector2(8, 0), new Vector2(width * .62f, height));
            var value = Label(row, data.I("FN2"), TextAnchor.MiddleRight, new Vector2(width * .62f, 0),
                              new Vector2(width * .38f - 8, height));
            rows.Add((row, bg, name, value));
        }
    }

    /// <summary>
    /// Makes one outlined, non-clickable label. pos.y is given as a downward offset and negated
    /// here because anchoredPosition y grows upward. A null font spec falls back to the default
    /// string.
    /// </summary>
    private static Text Label(RectTransform parent, string font, TextAnchor align, Vector2 pos, Vector2 size) {
        var rt = UI.NuiView.NewRect("text", parent);
        rt.anchoredPosition = new Vector2(pos.x, -pos.y);
        rt.sizeDelta = size;
        var label = rt.gameObject.AddComponent<Text>();
        label.font = UI.UiAssets.Font(font ?? "Trebuchet MS 14 400", out int px, out FontStyle style);
        label.fontSize = px;
        label.fontStyle = style;
        label.alignment = align;
        // Overflow lets long text run past the rect rather than wrap onto a second line within the
        // row height.
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.raycastTarget = false;
        var outline = rt.gameObject.AddComponent<Outline>();   // legibility over 3D scenery
        outline.effectColor = Color.black;
        return label;
    }

    /// <summary>
    /// Shows as many items as both the list and the rows allow: extra items are dropped and extra
    /// rows are hidden. It selects without raising Selected. For example, with 3 items, 5 rows and
    /// select 7, Count is 3, rows 3 and 4 are hidden, and row 2 is selected.
    /// </summary>
    public void SetRows(IList<(string label, string value)> items, int select) {
        Count = Mathf.Min(items.Count, rows.Count);
        for (int i = 0; i < rows.Count; i++) {
            bool has = i < Count;
            rows[i].row.gameObject.SetActive(has);
            if (has) { rows[i].name.text = items[i].label; rows[i].value.text = items[i].value; }
        }
        Select(Mathf.Clamp(select, 0, Count - 1), notify: false);
    }

    /// <summary>
    /// Repaints every row each call. The chosen row gets the highlight background with bold black
    /// text; all other rows get the faint background with the normal text colour. A value of -1
    /// clears the highlight.
    /// </summary>
    public void Select(int i, bool notify = true) {
        selected = i;
        for (int r = 0; r < rows.Count; r++) {
            bool on = r == selected;
            rows[r].bg.color = on ? highlight : new Color(0, 0, 0, .001f);
            rows[r].name.color = rows[r].value.color = on ? selectedText : text;
            rows[r].name.fontStyle = on ? FontStyle.Bold : FontStyle.Normal;
            // No black outline on the highlighted row.
            foreach (var o in rows[r].row.GetComponentsInChildren<Outline>()) o.enabled = !on;
        }
        if (notify && selected >= 0) Selected?.Invoke(selected);
    }

    /// <summary>
    /// Ignores hidden or out-of-range rows. dbl is computed before lastClick and selected change,
    /// so a double click means two clicks on the same row within 0.5 s. For example, clicking row 2
    /// at t=10.0 selects it, and clicking it again at t=10.3 raises Activated.
    /// </summary>
    public void Click(int i) {
        if (i < 0 || i >= Count) return;
        UI.UiSounds.Click();
        bool dbl = i == selected && Time.unscaledTime - lastClick < .5f;
        lastClick = Time.unscaledTime;
        if (i != selected) Select(i);
        if (dbl) Activated?.Invoke(i);
    }
}

/// <summary>One vehicle entry of vehiclelist.xlt, normalized.</summary>
public sealed class VehicleInfo {
    /// <summary>
    /// Plain data filled by GameTables.Load. HUV entries fill only a subset of these fields.
    /// </summary>
    public int Index, UniqueId, Accel, Speed, Crash, Boost, ReqLevel, Grade, TireId;
    public float CamN, CamH;
    public string Maker, CarName, UiName, FileName;
    public string OldModel;
    public float LengthMm, WidthMm, HeightMm, TireDiameterMm;
    public bool Sellable;
    // Front tyre outer diameter in mm, turned into a clamped radius in metres.
    public float TireRadius => TireDiameterMm > 200 ? Mathf.Clamp(TireDiameterMm / 2000f, .24f, .5f) : .32f;
    // Default paint per zone 0..3; the "Body0" columns of vehiclelist.xlt override these.
    public int[] DefaultColors = { 8, 1, 16, 23 };
    /// <summary>
    /// The lowercased file name without folder or extension; a null FileName yields an empty
    /// string.
    /// </summary>
    public string ModelBase => System.IO.Path.GetFileNameWithoutExtension(FileName ?? "").ToLowerInvariant();
    public bool ComboBody => ModelBase.EndsWith("c"); // combo bodies ship as _b<NN> files
    /// <summary>
    /// The variant is written with two digits. For example, a FileName ending in "c", such as
    /// "abc.nif", gives vehicle\player\abc_b01.nif for variant 1, and "abd.nif" gives
    /// vehicle\player\abd_01.nif.
    /// </summary>
    public string BodyNif(int variant = 1) => ComboBody
        ? $@"vehicle\player\{ModelBase}_b{variant:00}.nif"
        : $@"vehicle\player\{ModelBase}_{variant:00}.nif";
}

/// <summary>
/// Static caches built from the game's init and localize tables through DriftCityData.Files.
/// </summary>
public static class GameTables {
    /// <summary>
    /// Stays null until Load runs. Load uses the null value as its run-once guard, and StarterCars
    /// and Car need it to be set.
    /// </summary>
    public static List<VehicleInfo> PlayerCars { get; private set; }
    public static List<string> TrafficModels { get; private set; } = new();
    public static List<VehicleInfo> Huvs { get; private set; } = new();
    public static List<VehicleInfo> BossHuvs { get; private set; } = new();

    /// <summary>trafficflowcontrol.xlt, block for <paramref name="city"/> (moonpalace, koinonia,
    /// cras, oros in file order): the city's traffic cars (column 7, under vehicle\traffic) with
    /// their rates (column 3), and the block's overall flow value.</summary>
    public static (List<(string nif, int weight)> cars, int flow) TrafficFor(string city) {
        var cars = new List<(string, int)>();
        // The city name must match in lower case. Its position is the 0-based number of the header
        // line whose block is read, so "koinonia" reads the second block.
        int cityIndex = Array.IndexOf(new[] { "moonpalace", "koinonia", "cras", "oros" }, city);
        var fs = DriftCityData.Files;
        // An unknown city or a missing file returns an empty list with a flow of 0.
        if (cityIndex < 0 || !fs.Exists(@"init\trafficflowcontrol.xlt")) return (cars, 0);
        // UTF-16LE with a BOM, otherwise CP949.
        var raw = fs.Read(@"init\trafficflowcontrol.xlt");
        // Text starting with bytes FF FE is decoded as UTF-16LE without those two bytes; anything
        // else goes through Cp949.
        string txt = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE
            ? Encoding.Unicode.GetString(raw, 2, raw.Length - 2) : Cp949.Decode(raw);
        // block counts the city header lines seen so far, starting at -1 so that the first header
        // becomes block 0.
        int block = -1, flow = 0;
        foreach (string line in txt.Split('\n')) {
            var f = line.TrimEnd('\r').Split('\t');
            // A "Value" line naming a city (도시) opens each city block and carries its flow value.
            if (f.Length > 2 && f[0] == "Value" && f[1].Contains("도시")) { block++; if (block == cityIndex) int.TryParse(f[2], out flow); continue; }
            // Only rows between the matching header and the next header are used, and each needs
            // at least 8 tab fields.
            if (block != cityIndex || f.Length < 8 || !int.TryParse(f[0], out _)) continue; // data rows start with a number
            if (!int.TryParse(f[3], out int rate)) continue;
            string nif = @"vehicle\traffic\" + f[7].Trim();
            // Each rate becomes a weight of at least 1, so a rate of 0 or less still counts once.
            // Rows whose model is not on disk are skipped.
            if (fs.Exists(nif)) cars.Add((nif, Mathf.Max(1, rate)));
        }
        return (cars, flow);
    }

    public static void Load() {
        if (PlayerCars != null) return;
        var fs = DriftCityData.Files;
        PlayerCars = new List<VehicleInfo>();
        // Every row is checked against several categories, so one pass fills traffic, HUV, boss
        // HUV and player lists.
        var t = XltTable.Parse(fs.Read(@"init\vehiclelist.xlt"), 3);
        foreach (var row in t.Rows) {
            string desc = t.Get(row, "Desc", "");
            // Traffic rows whose model is on disk are collected for the traffic system.
            string trafficFile = @"vehicle\traffic\" + t.Get(row, "File Name", "");
            // Duplicate traffic file names are kept only once; the list keeps the order in which
            // files first appear.
            if (desc == "Traffic" && trafficFile.EndsWith(".nif", StringComparison.OrdinalIgnoreCase)
                && fs.Exists(trafficFile) && !TrafficModels.Contains(trafficFile)) TrafficModels.Add(trafficFile);
            // HUV and boss HUV rows are kept only if their model exists under vehicle\huv.
            if ((desc == "HUV" || desc == "HUV BOSS") && fs.Exists(@"vehicle\huv\" + t.Get(row, "File Name", ""))) {
                var huv = new VehicleInfo {
                    Index = t.GetInt(row, "Index"), UniqueId = t.GetInt(row, "Unique Id"),
                    CarName = t.Get(row, "Car Name", ""), UiName = t.Get(row, "UI Name", ""),
                    FileName = t.Get(row, "File Name", ""),
                    Speed = t.GetInt(row, "Speed"), Crash = t.GetInt(row, "Crash"),
                    ReqLevel = t.GetInt(row, "Req Level"),
                };
                (desc == "HUV" ? Huvs : BossHuvs).Add(huv);
            }
            // Player cars need Desc "PlayerCar", Support "1" and a non-empty file name.
            if (desc != "PlayerCar" || t.Get(row, "Support", "") != "1") continue;
            string fn = t.Get(row, "File Name", "");
            if (string.IsNullOrEmpty(fn)) continue;
            var car = new VehicleInfo {
                Index = t.GetInt(row, "Index"), UniqueId = t.GetInt(row, "Unique Id"),
                Maker = t.Get(row, "Maker", ""), CarName = t.Get(row, "Car Name", ""),
                UiName = t.Get(row, "UI Name", ""), FileName = fn,
                Accel = t.GetInt(row, "Accel"), Speed = t.GetInt(row, "Speed"), Crash = t.GetInt(row, "Crash"),
                Boost = t.GetInt(row, "Boost"), ReqLevel = t.GetInt(row, "Req Level"), Grade = t.GetInt(row, "Lvl"),
                LengthMm = t.GetFloat(row, "length"), WidthMm = t.GetFloat(row, "width"), HeightMm = t.GetFloat(row, "height"),
                Sellable = t.Get(row, "Sellable", "") != "0",
                TireId = t.GetInt(row, "Tire Id_01"), TireDiameterMm = t.GetFloat(row, "Tire Scale Front"),
                CamN = t.GetFloat(row, "CamN"), CamH = t.GetFloat(row, "CamH"),
                OldModel = System.IO.Path.GetFileNameWithoutExtension(t.Get(row, "OldFileName", "") ?? ""),
            };
            // Zone z reads every second column from Body0. For example, with Body0 at column 40,
            // zones 0 to 3 read columns 40, 42, 44 and 46. Only positive numbers replace the
            // per-car default colours.
            int c0 = Array.FindIndex(t.Columns, c => c.Trim() == "Body0");
            if (c0 >= 0)
                for (int z = 0; z < 4; z++)
                    if (c0 + 2 * z < row.Length && int.TryParse(row[c0 + 2 * z].Trim(), out int dc) && dc > 0)
                        car.DefaultColors[z] = dc;
            // A car is listed only if its variant-1 body NIF exists.
            if (fs.Exists(car.BodyNif())) PlayerCars.Add(car);
        }
        Debug.Log($"Drift City: {PlayerCars.Count} player cars, {TrafficModels.Count} traffic models, {Huvs.Count} HUVs, {BossHuvs.Count} boss HUVs");
    }
    // Up to eight player cars open at level 1.
    public static List<VehicleInfo> StarterCars => PlayerCars.Where(v => v.ReqLevel <= 1).Take(8).ToList();
    /// <summary>
    /// Falls back to the first car when no Index matches, and returns null if the list is empty.
    /// </summary>
    public static VehicleInfo Car(int index) => PlayerCars.FirstOrDefault(v => v.Index == index) ?? PlayerCars.FirstOrDefault();

    // ---- globaltext.xlt: Key -> Value_US (Value_KR when empty); unknown keys come back as is.
    private static Dictionary<string, string> globalText;

    /// <summary>
    /// Loads on first call, with case-insensitive keys. A later row with the same key overwrites an
    /// earlier one, and a missing key is returned unchanged.
    /// </summary>
    public static string Text(string key) {
        if (globalText == null) {
            globalText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var t = XltTable.Parse(DriftCityData.Files.Read(@"localize\globaltext.xlt"), 2);
            foreach (var row in t.Rows) {
                string k = t.Get(row, "Key", "");
                string value = t.Get(row, "Value_US", "");
                if (string.IsNullOrEmpty(value)) value = t.Get(row, "Value_KR", "");
                if (!string.IsNullOrEmpty(k)) globalText[k] = value;
            }
        }
        return globalText.TryGetValue(key, out string text) ? text : key;
    }

    // ---- tirelist.xlt: player wheel NIF by Tire ID ----
    public static string TireNif(VehicleInfo v) {
        // Only rows whose CarPrototype is "PlayerCar" are cached, and a later row with the same ID
        // overwrites an earlier one.
        if (tireFiles == null) {
            tireFiles = new();
            var t = XltTable.Parse(DriftCityData.Files.Read(@"init\tirelist.xlt"), 2);
            foreach (var row in t.Rows) {
                int id = t.GetInt(row, "Tire ID", -1); string fn = t.Get(row, "File Name", "");
                if (id >= 0 && !string.IsNullOrEmpty(fn) && t.Get(row, "CarPrototype", "") == "PlayerCar")
                    tireFiles[id] = @"vehicle\player\wheel\" + fn.ToLowerInvariant();
            }
        }
        // Falls back to the default player wheel when v is null, its TireId is unknown, or the
        // file is missing.
        return v != null && tireFiles.TryGetValue(v.TireId, out string nif)
               && DriftCityData.Files.Exists(nif) ? nif : @"vehicle\player\wheel\tire_ply0001.nif";
    }
    static Dictionary<int, string> tireFiles;

    // ---- vehiclelist.xlt wheel rows (traffic and HUV bodies) ----
    public static TrafficWheelSpec TrafficWheels(string bodyNif) {
        // If the file system or file is missing, the cache stays empty but non-null, so it is not
        // retried and every lookup returns null.
        if (trafficWheels == null) {
            trafficWheels = new(StringComparer.OrdinalIgnoreCase);
            var fs = DriftCityData.Files;
            if (fs != null && fs.Exists(@"init\vehiclelist.xlt")) {
                var vl = XltTable.Parse(fs.Read(@"init\vehiclelist.xlt"), 3);
                // Wheel i takes its Tire ID from cols[i], so at most ten wheels are described.
                string[] cols = { "Tire Id_01", "Tr02", "Tr03", "Tr04", "Tr05", "Tr06", "Tr07", "Tr08", "Tr09", "Tr10" };
                foreach (var row in vl.Rows) {
                    string desc = vl.Get(row, "Desc", ""), fn = vl.Get(row, "File Name", "").Trim();
                    string kind = desc == "Traffic" ? "traffic" : (desc == "HUV" || desc == "HUV BOSS") ? "huv" : null;
                    if (kind == null || fn.Length == 0) continue;
                    string nif = @"vehicle\" + kind + @"\" + fn;
                    // The first row for a body path wins.
                    if (trafficWheels.ContainsKey(nif)) continue;
                    // For example, TireCnt 12 with RearCnt 4 gives a TireCount of 10 and a
                    // RearCount of 4. A missing ID column gives -1.
                    int cnt = Mathf.Clamp(vl.GetInt(row, "TireCnt"), 0, cols.Length);
                    trafficWheels[nif] = new TrafficWheelSpec {
                        TireCount = cnt,
                        RearCount = Mathf.Clamp(vl.GetInt(row, "RearCnt"), 0, cnt),
                        TireIds = cols.Select(c => vl.GetInt(row, c, -1)).ToArray(),
                    };
                }
            }
        }
        // The body path is passed through NayaPack.NormalizePath before lookup, matching keys
        // built as vehicle\kind\file above.
        return bodyNif != null && trafficWheels.TryGetValue(Core.NayaPack.NormalizePath(bodyNif), out var spec) ? spec : null;
    }
    static Dictionary<string, TrafficWheelSpec> trafficWheels;

    /// <summary>tirelist.xlt entry by Tire ID: the wheel NIF and the contact
    /// radius/width (Diameter(mm)/Width(mm)).</summary>
    public static TireInfo Tire(int id) {
        // Unlike TireNif's cache, every prototype is kept here and the first row per ID wins.
        if (tireInfos == null) {
            tireInfos = new Dictionary<int, TireInfo>();
            var fs = DriftCityData.Files;
            if (fs != null && fs.Exists(@"init\tirelist.xlt")) {
                var t = XltTable.Parse(fs.Read(@"init\tirelist.xlt"), 2);
                foreach (var row in t.Rows) {
                    int tid = t.GetInt(row, "Tire ID", -1);
                    string fn = t.Get(row, "File Name", "").Trim();
                    if (tid < 0 || fn.Length == 0 || tireInfos.ContainsKey(tid)) continue;
                    // IDs below 1001 map to player, 1001 to 2000 to huv, 2001 to 3000 to traffic,
                    // and anything higher back to player. For example, 1500 looks in
                    // vehicle\huv\wheel.
                    string dir = tid < 1001 ? "player" : tid < 2001 ? "huv" : tid < 3001 ? "traffic" : "player";
                    // Millimetres are converted to metres. For example, a diameter of 660 gives a
                    // Radius of 0.33, and a width of 205 gives a Width of 0.205.
                    tireInfos[tid] = new TireInfo {
                        Id = tid, Nif = @"vehicle\" + dir + @"\wheel\" + fn.ToLowerInvariant(),
                        Radius = t.GetFloat(row, "Diameter(mm)") * .001f / 2,
                        Width = t.GetFloat(row, "Width(mm)") * .001f,
                    };
                }
            }
        }
        return tireInfos.TryGetValue(id, out var info) ? info : null;
    }
    static Dictionary<int, TireInfo> tireInfos;

    // ---- aicarparam.xlt: racing-AI drivers + the cars each one drives -------------
    public static List<AiDriverInfo> AiDrivers {
        get {
            // The list is assigned before parsing, so a parse exception keeps whatever rows were
            // added, logs a warning, and is not retried.
            if (aiDrivers != null) return aiDrivers;
            aiDrivers = new List<AiDriverInfo>();
            var fs = DriftCityData.Files;
            try {
                if (fs != null && fs.Exists(@"init\aicarparam.xlt")) {
                    var t = XltTable.Parse(fs.Read(@"init\aicarparam.xlt"), 2);
                    foreach (var row in t.Rows) {
                        string name = t.Get(row, "AI Car Name", "").Trim();
                        int lv = t.GetInt(row, "AI Lv");
                        if (name.Length == 0 || lv <= 0) continue;
                        // Unique IDs are separated by spaces or commas, and non-numbers and values
                        // of 0 or less are dropped. For example, "12, 15 x 0" gives [12, 15].
                        var ids = t.Get(row, "Car Model Unique", "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(s => int.TryParse(s, out int n) ? n : -1).Where(n => n > 0).ToArray();
                        aiDrivers.Add(new AiDriverInfo { Index = t.GetInt(row, "Idx"), Name = name, Level = lv, CarUniqueIds = ids });
                    }
                }
            } catch (Exception e) { Debug.LogWarning("aicarparam.xlt: " + e.Message); }
            return aiDrivers;
        }
    }
    static List<AiDriverInfo> aiDrivers;
    /// <summary>
    /// Keeps PlayerCars order and returns an empty list when ai is null or Load has not run.
    /// </summary>
    public static List<VehicleInfo> AiCars(AiDriverInfo ai) =>
        ai == null || PlayerCars == null ? new List<VehicleInfo>()
                                         : PlayerCars.Where(c => ai.CarUniqueIds.Contains(c.UniqueId)).ToList();
}

/// <summary>One racing-AI driver from aicarparam.xlt.</summary>
public sealed class AiDriverInfo {
    public int Index, Level;
    public string Name;
    /// <summary>
    /// Defaults to empty so that AiCars can call Contains on drivers built without IDs.
    /// </summary>
    public int[] CarUniqueIds = Array.Empty<int>();
}

/// <summary>Wheel layout of a traffic or HUV body from vehiclelist.xlt: tyre count, rear
/// tyre count and the Tire ID of each wheel.</summary>
public sealed class TrafficWheelSpec {
    public int TireCount, RearCount;
    public int[] TireIds;
    /// <summary>
    /// Returns -1 for a null array or an out-of-range wheel, the same value used for a missing
    /// column.
    /// </summary>
    public int TireId(int wheel) => TireIds != null && wheel >= 0 && wheel < TireIds.Length ? TireIds[wheel] : -1;
}

/// <summary>
/// Radius and Width are in metres, as filled by GameTables.Tire.
/// </summary>
public sealed class TireInfo { public int Id; public string Nif; public float Radius, Width; }

/// <summary>The NUI header guide popups: timed flashes for events and held conditions
/// (low fuel, GPS loading, boss HP), one shown at a time.</summary>
public static class GuideText {
    public const int Basic = 920000, Adv = 930000;
    /// <summary>
    /// ControlId indexes this array by the GuideKind's integer value, so the entry order has to
    /// line up with those values.
    /// </summary>
    static readonly string[] Ids = {
        "QUEST_GET", "REQUESTHOUSE_GO", "REQUESTHOUSE_SELECT", "QUEST_ING", "ARBEIT_ING",
        "TIMEATTACK_ING", "HUV_START", "HUV_FIND", "HUV_CRASH", "FUELWARNING", "MOONPALACE",
        "KOINONIA", "CRAS", "OROS", "GPSLOADING", "FUELMEMPTY", "BEGINNERQUEST", "BOSSHP", "HUV_FIND_BOSS",
    };
    /// <summary>NUI control id of a guide: "ID_GUIDETEXT_…" or "ID_GUIDETEXT_ADV_…".</summary>
    public static string ControlId(GuideKind k, bool adv) => (adv ? "ID_GUIDETEXT_ADV_" : "ID_GUIDETEXT_") + Ids[(int)k];

    /// <summary>
    /// Maps each flashed kind to its expiry time in unscaled seconds.
    /// </summary>
    static readonly Dictionary<GuideKind, float> flashes = new();
    static readonly HashSet<GuideKind> held = new();
    /// <summary>
    /// Read by Pick together with held; HideAll does not clear it.
    /// </summary>
    internal static readonly List<GuideKind> polled = new();
    static GuideKind? lastFlash;

    /// <summary>Event/achievement popup: headline for <paramref name="seconds"/> (latest wins).</summary>
    public static void Flash(GuideKind k, float seconds = 4) {
        // Flashing a kind again replaces its expiry. For example, a default flash at t=10 lasts
        // until t=14.
        flashes[k] = Time.unscaledTime + seconds;
        lastFlash = k;
        GuideTextDriver.Ensure();
    }
    /// <summary>Sustained condition (low fuel, GPS loading, boss HP bar).</summary>
    public static void Hold(GuideKind k, bool on) {
        // Works as a set: repeated Hold(k, true) calls have no extra effect, and one Hold(k,
        // false) clears the kind.
        if (on) held.Add(k); else held.Remove(k);
        GuideTextDriver.Ensure();
    }
    public static void SetGpsLoading(bool on) { Hold(GuideKind.GpsLoading, on); }
    public static void HideAll() { flashes.Clear(); held.Clear(); lastFlash = null; GuideTextDriver.Clear(); }
    public static GuideKind? Shown => GuideTextDriver.Shown;

    /// <summary>
    /// Order in which held or polled conditions are checked. A kind missing from this array can
    /// appear only through Flash.
    /// </summary>
    static readonly GuideKind[] Priority = {
        GuideKind.GpsLoading, GuideKind.BossHp, GuideKind.FuelEmpty, GuideKind.FuelWarning,
        GuideKind.HuvCrash, GuideKind.HuvFind, GuideKind.HuvStart, GuideKind.TimeAttackIng,
        GuideKind.ArbeitIng, GuideKind.RequestHouseSelect, GuideKind.RequestHouseGo,
        GuideKind.QuestIng, GuideKind.BeginnerQuest, GuideKind.QuestGet,
        GuideKind.MoonPalace, GuideKind.Koinonia, GuideKind.Cras, GuideKind.Oros,
    };
    /// <summary>
    /// Expired flashes are removed first, copied out with ToList so the dictionary is not changed
    /// while being read. Next comes the most recent flash if still live, then the live flash that
    /// expires last, then the first kind in Priority that is held or polled. For example, flashing
    /// A for 4 s at t=0 and B for 2 s at t=1 shows B until t=3 and then A until t=4.
    /// </summary>
    internal static GuideKind? Pick() {
        float now = Time.unscaledTime;
        foreach (var k in flashes.Where(f => f.Value <= now).Select(f => f.Key).ToList()) flashes.Remove(k);
        if (lastFlash is GuideKind l && flashes.ContainsKey(l)) return l;
        if (flashes.Count > 0) return flashes.OrderByDescending(f => f.Value).First().Key;
        foreach (var k in Priority) if (held.Contains(k) || polled.Contains(k)) return k;
        return null;
    }
    /// <summary>City id ("MoonPalace"/"Koinonia"/"Cras"/"Oros") -> its guide kind.</summary>
    public static GuideKind? CityKind(string city) => (city ?? "").ToLowerInvariant() switch {
        "moonpalace" => GuideKind.MoonPalace, "koinonia" => GuideKind.Koinonia,
        "cras" => GuideKind.Cras, "oros" => GuideKind.Oros, _ => null,
    };
}
}
