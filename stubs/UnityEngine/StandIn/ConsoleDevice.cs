// Stand-in for the Unity engine: the console device of the stand-in's host (not part of the
// engine's API). A terminal plays the game: each line read is a command, then frames run so the
// game reacts. Debug lines reach standard output through Debug itself.
//   screen             the open UI: per top-level object of each active canvas, its visible
//                      texts, input fields and clickable objects, by object name (NAME#N when
//                      several objects share a name: the Nth in draw order; "disabled" in place
//                      of "click" when it takes no clicks now), then what OnGUI drew (labels, and
//                      buttons by their text)
//   click NAME         clicks the topmost active object of that name (or NAME#N), or the GUI
//                      button of that text with the mouse
//   rclick NAME        clicks it with the right button (an object of the world: where the main
//                      camera shows it, with the mouse)
//   hover NAME         moves the pointer onto it (what shows while the mouse rests there)
//   drag NAME NAME2    drags the first object onto the second and drops it there
//   type NAME text     types text into the input field of the object of that name
//   key KEY            presses a key for one frame (Key names: Enter, Escape, UpArrow, R, ...)
//   hold KEY / release KEY
//   wait N             runs N frames
//   quit               ends the run
// Lines that are empty or start with # are skipped, so a command file can carry notes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class ConsoleDevice
    {
        /// <summary>Frames run after every command but wait, so that the game can answer it.</summary>
        public static int FramesPerCommand { get; set; } = 5;

        /// <summary>
        /// Plays from standard input to standard output; when the input ends the run ends
        /// (OnApplicationQuit), as when the window is closed.
        /// </summary>
        public static void Run()
        {
            Run(Console.In, Console.Out);
            Engine.Quit();
        }

        /// <summary>
        /// Reads commands until the input ends, quit is read or the game quits; false once the run
        /// has ended. Before the very first frame the game gets its first frames, as a window
        /// would show it, so the first command meets the opening screen. Each command is echoed
        /// after "> " so that a piped run reads as a transcript. A host or test may call this
        /// again with more commands.
        /// </summary>
        public static bool Run(TextReader input, TextWriter output)
        {
            if (Time.frameCount == 0) Engine.Step(FramesPerCommand);
            string line;
            while (!Engine.HasQuit && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                output.WriteLine("> " + line);
                if (!Execute(line, output)) Engine.Quit();
                output.Flush();
            }
            output.Flush();
            return !Engine.HasQuit;
        }

        // Runs one command; false once the run should end.
        private static bool Execute(string line, TextWriter output)
        {
            string[] words = line.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (command)
            {
                case "quit":
                    return false;
                case "screen":
                    output.Write(ScreenText());
                    return true;
                case "wait":
                    if (!int.TryParse(rest, out int frames) || frames < 0)
                    {
                        output.WriteLine("wait takes a number of frames");
                        return true;
                    }
                    Engine.Step(frames);
                    return !Engine.HasQuit;
                case "click":
                case "rclick":
                case "hover":
                {
                    // The immediate-mode GUI is drawn over every canvas.
                    if (command == "click" && ClickGuiButton(rest)) break;
                    var go = FindTopmost(rest, null);
                    if (go == null) output.WriteLine("no active object named " + rest);
                    else if (command == "hover") EventSystem.StandInHover(go);
                    else if (command == "rclick" && !(go.transform is RectTransform)) RightClickInWorld(go, rest, output);
                    else EventSystem.StandInClick(go, command == "click" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right);
                    break;
                }
                case "drag":
                {
                    // As with type, the longest leading part that names an object is the one
                    // dragged; the rest names where it is dropped.
                    GameObject from = null, to = null;
                    for (int cut = rest.Length; cut > 0 && to == null; cut = rest.LastIndexOf(' ', cut - 1))
                    {
                        from = FindTopmost(rest.Substring(0, cut).TrimEnd(), null);
                        to = from != null ? FindTopmost(rest.Substring(cut).Trim(), null) : null;
                    }
                    if (to == null) output.WriteLine("no two active objects named in: " + rest);
                    else EventSystem.StandInDrag(from, to);
                    break;
                }
                case "type":
                {
                    // Names may hold blanks: the longest leading part of the line that names an
                    // input field is the name, the rest the text, which may be empty (a field
                    // typed empty is cleared).
                    string name = rest, text = "";
                    GameObject go = null;
                    for (int cut = rest.Length; cut > 0; cut = rest.LastIndexOf(' ', cut - 1))
                    {
                        name = rest.Substring(0, cut).TrimEnd();
                        go = FindTopmost(name, g => FieldOf(g) != null);
                        if (go != null)
                        {
                            text = rest.Substring(cut).Trim();
                            break;
                        }
                    }
                    var field = go != null ? FieldOf(go) : null;
                    if (field == null) output.WriteLine("no active input field at the start of: " + rest);
                    else if (!field.StandInType(text)) output.WriteLine(name + " takes no input now");
                    break;
                }
                case "key":
                case "hold":
                case "release":
                {
                    if (!TryKey(rest, out Key key))
                    {
                        output.WriteLine("no key " + rest);
                        return true;
                    }
                    if (command == "key") UnityEngine.InputSystem.InputSystem.StandInTap(key);
                    else if (command == "hold") UnityEngine.InputSystem.InputSystem.StandInPress(key);
                    else UnityEngine.InputSystem.InputSystem.StandInRelease(key);
                    break;
                }
                default:
                    output.WriteLine("commands: screen, click NAME, rclick NAME, hover NAME, drag NAME NAME2, type NAME text, key KEY, hold KEY, release KEY, wait N, quit");
                    return true;
            }
            Engine.Step(FramesPerCommand);
            return !Engine.HasQuit;
        }

        // The pointer goes to the middle of what a world object shows (its renderers, else its
        // position) on screen, and the mouse's right button is pressed there.
        private static void RightClickInWorld(GameObject go, string name, TextWriter output)
        {
            var cam = Camera.main;
            var shown = go.GetComponentsInChildren<Renderer>();
            var bounds = shown.Length > 0 ? shown[0].bounds : new Bounds(go.transform.position, Vector3.zero);
            foreach (var r in shown) bounds.Encapsulate(r.bounds);
            var at = cam != null ? cam.WorldToScreenPoint(bounds.center) : Vector3.zero;
            if (at.z <= 0f)
            {
                output.WriteLine(name + " is not in front of the camera");
                return;
            }
            UnityEngine.InputSystem.InputSystem.StandInMouseMove(at);
            UnityEngine.InputSystem.InputSystem.StandInTap(Mouse.current?.rightButton);
            output.WriteLine($"right-click at {at.x:F0},{at.y:F0}");
        }

        // The last drawn GUI button of that text is clicked where it is drawn, with the mouse.
        private static bool ClickGuiButton(string text)
        {
            var button = GUI.s_Drawn.LastOrDefault(d => d.Button && d.Owner && d.Text == text);
            if (button == null) return false;
            UnityEngine.InputSystem.InputSystem.StandInMouseMove(new Vector2(button.Screen.center.x, Screen.height - button.Screen.center.y));
            UnityEngine.InputSystem.InputSystem.StandInTap(Mouse.current?.leftButton);
            return true;
        }

        // A few names as players write them, beside the Key enum's own.
        private static readonly Dictionary<string, Key> s_Aliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            { "Esc", Key.Escape }, { "Return", Key.Enter }, { "Up", Key.UpArrow }, { "Down", Key.DownArrow },
            { "Left", Key.LeftArrow }, { "Right", Key.RightArrow }, { "Ctrl", Key.LeftCtrl }, { "Shift", Key.LeftShift },
            { "Alt", Key.LeftAlt },
        };

        private static bool TryKey(string name, out Key key)
        {
            if (s_Aliases.TryGetValue(name, out key)) return true;
            // A single digit is the key of the digit row.
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            return Enum.TryParse(name, true, out key) && key != Key.None && !int.TryParse(name, out _);
        }

        private static InputField FieldOf(GameObject go)
        {
            var f = go.GetComponent<InputField>();
            return f != null ? f : go.GetComponentInChildren<InputField>();
        }

        // ---- finding objects ---------------------------------------------------------------------

        // The active root canvases, the one drawn last (on top) last: overlay canvases above
        // the others, then by sorting order.
        private static List<Canvas> RootCanvases()
        {
            return Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c && c.isActiveAndEnabled && c.isRootCanvas)
                .OrderBy(c => c.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0)
                .ThenBy(c => c.sortingOrder)
                .ToList();
        }

        // Every active object under the root canvases in draw order (later is drawn on top).
        private static List<GameObject> DrawOrder()
        {
            var list = new List<GameObject>();
            foreach (var c in RootCanvases()) Walk(c.transform, list);
            return list;
        }

        private static void Walk(Transform t, List<GameObject> list)
        {
            if (!t.gameObject.activeSelf) return;
            list.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), list);
        }

        /// <summary>
        /// The topmost active object of that name (case sensitive, as object names are): the last
        /// drawn one on a canvas, else any active object of that name outside the UI. "NAME#N" is
        /// the Nth of several objects of that name on the canvases, in draw order, as screen
        /// numbers them.
        /// </summary>
        public static GameObject FindTopmost(string name, Func<GameObject, bool> accept)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var ui = DrawOrder();
            int hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int nth) && nth > 0)
            {
                string bare = name.Substring(0, hash);
                var same = ui.Where(g => g.name == bare).ToList();
                if (same.Count >= nth && (accept == null || accept(same[nth - 1]))) return same[nth - 1];
            }
            for (int i = ui.Count - 1; i >= 0; i--)
                if (ui[i].name == name && (accept == null || accept(ui[i]))) return ui[i];
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t && t.gameObject.activeInHierarchy && t.name == name && (accept == null || accept(t.gameObject)))
                    return t.gameObject;
            return null;
        }

        // ---- the screen --------------------------------------------------------------------------

        // One printed line: an object and what it shows.
        private sealed class Entry
        {
            public string Name;
            public GameObject Object;
            public bool Clickable;
            public string Input;
            public readonly List<string> Texts = new List<string>();
        }

        /// <summary>
        /// The open UI as text: one block per active top-level object of each root canvas (in
        /// draw order), listing the objects that show text, take input or can be clicked.
        /// </summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            // Objects that share a name are told apart by their place in draw order (NAME#N).
            var numbers = new Dictionary<GameObject, string>();
            foreach (var group in DrawOrder().GroupBy(g => g.name).Where(g => g.Count() > 1))
            {
                int n = 0;
                foreach (var g in group) numbers[g] = group.Key + "#" + ++n;
            }
            foreach (var canvas in RootCanvases())
            {
                var root = canvas.transform;
                for (int i = 0; i < root.childCount; i++)
                {
                    var top = root.GetChild(i);
                    if (!top.gameObject.activeSelf) continue;
                    var entries = new List<Entry>();
                    var byObject = new Dictionary<GameObject, Entry>();
                    Collect(top, top, entries, byObject, numbers);
                    if (entries.Count == 0) continue;
                    sb.Append('[').Append(top.name).Append("]\n");
                    foreach (var e in entries)
                    {
                        sb.Append("  ").Append(e.Name);
                        if (e.Input != null) sb.Append("  input \"").Append(e.Input).Append('"');
                        else if (e.Clickable) sb.Append(Disabled(e.Object) ? "  disabled" : "  click");
                        foreach (var t in e.Texts) sb.Append("  \"").Append(t.Replace("\n", "\\n")).Append('"');
                        sb.Append('\n');
                    }
                }
            }
            // What OnGUI drew, over the canvases: a block per object whose script drew it. A text
            // drawn again at once (an outline's copies) is listed once.
            foreach (var owner in GUI.s_Drawn.Where(d => d.Owner).GroupBy(d => d.Owner))
            {
                sb.Append('[').Append(owner.Key.name).Append("]\n");
                GUI.StandInDrawn last = null;
                foreach (var d in owner)
                {
                    if (last == null || last.Text != d.Text || last.Button != d.Button)
                        sb.Append(d.Button ? "  " + d.Text + "  click\n" : "  label  \"" + d.Text.Replace("\n", "\\n") + "\"\n");
                    last = d;
                }
            }
            if (sb.Length == 0) sb.Append("(no open UI)\n");
            return sb.ToString();
        }

        private static void Collect(Transform t, Transform top, List<Entry> entries, Dictionary<GameObject, Entry> byObject,
            Dictionary<GameObject, string> numbers)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return;

            var field = go.GetComponent<InputField>();
            if (field != null && field.isActiveAndEnabled)
            {
                var e = EntryFor(go, entries, byObject, numbers);
                e.Input = field.contentType == InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
                // What is below the field is the field's own look: its value is printed above.
                return;
            }
            if (IsClickable(go)) EntryFor(go, entries, byObject, numbers).Clickable = true;

            var text = go.GetComponent<Text>();
            if (text != null && text.isActiveAndEnabled && !string.IsNullOrWhiteSpace(text.text) && text.color.a > 0f)
                EntryFor(Owner(t, top), entries, byObject, numbers).Texts.Add(text.text);

            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), top, entries, byObject, numbers);
        }

        private static Entry EntryFor(GameObject go, List<Entry> entries, Dictionary<GameObject, Entry> byObject,
            Dictionary<GameObject, string> numbers)
        {
            if (!byObject.TryGetValue(go, out var e))
            {
                e = new Entry { Name = numbers.TryGetValue(go, out string numbered) ? numbered : go.name, Object = go };
                byObject[go] = e;
                entries.Add(e);
            }
            return e;
        }

        // A text is listed under the object it belongs to: the nearest one up from it that can
        // be clicked or carries a script of the game, else its own object.
        private static GameObject Owner(Transform t, Transform top)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (IsClickable(p.gameObject) || HasGameScript(p.gameObject)) return p.gameObject;
                if (p == top) break;
            }
            return t.gameObject;
        }

        private static IEnumerable<MonoBehaviour> Behaviours(GameObject go) =>
            go.m_Components.OfType<MonoBehaviour>().Where(b => b != null);

        private static bool HasGameScript(GameObject go)
        {
            foreach (var b in Behaviours(go))
                if (b.GetType().Assembly != typeof(MonoBehaviour).Assembly) return true;
            return false;
        }

        // Clickable as the pointer finds it: an enabled click handler on the object, and a graphic
        // that takes raycasts on it or below it (not under another handler), which is what a
        // pointer hits to reach the handler.
        private static bool IsClickable(GameObject go)
        {
            bool handler = Behaviours(go).Any(b => b is IPointerClickHandler && b.isActiveAndEnabled);
            return handler && TakesRaycasts(go.transform, true);
        }

        // Takes no clicks now, as its look tells a player: a CanvasGroup above it that is not
        // interactable or lets the pointer through, a selectable that isn't interactable, or a
        // click handler whose own public Interactable flag (as the game's controls keep one) is off.
        private static bool Disabled(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable || !g.blocksRaycasts) return true;
                if (g.ignoreParentGroups) break;
            }
            foreach (var b in Behaviours(go).Where(b => b is IPointerClickHandler && b.isActiveAndEnabled))
            {
                if (b is Selectable s ? !s.IsInteractable()
                    : b.GetType().GetProperty("Interactable")?.GetValue(b) is bool on && !on) return true;
            }
            return false;
        }

        private static bool TakesRaycasts(Transform t, bool self)
        {
            if (!t.gameObject.activeSelf) return false;
            if (!self && Behaviours(t.gameObject).Any(b => b is IPointerClickHandler)) return false;
            var g = t.GetComponent<Graphic>();
            if (g != null && g.isActiveAndEnabled && g.raycastTarget) return true;
            for (int i = 0; i < t.childCount; i++)
                if (TakesRaycasts(t.GetChild(i), false)) return true;
            return false;
        }
    }
}
