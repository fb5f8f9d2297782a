/*
 * Plays the post-campaign ending as a state machine driven by Phase. Play builds a fresh
 * component, fills the four line lists from the credits data files, the team captions and the
 * player's profile, and starts the ending music. Update adds the scaled frame time to PhaseTime
 * and moves on once the current phase's content has ended, while OnGUI draws what that phase shows
 * on a layout 768 units high. LateUpdate circles the main camera around Target the whole time.
 * After the picture phase, Finish restores the city's music, releases Current and invokes Done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Post-campaign sequence: a black fade, team captions, the driver's card,
    /// the staff list, the scrolling credit roll and a closing picture.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class EndingCredits : MonoBehaviour
    {
        /// <summary>
        /// One timed caption or one credit-roll row: timed lines use Start and Duration in phase
        /// seconds, while roll lines use only Y, Column, Font and Image.
        /// </summary>
        public sealed class Line
        {
            public float Start, Duration;
            public string Text = "";
            public float Y;                // pixels on the 1024x768 layout
            public int Font;               // index into the label styles
            public int Column;             // 0 one, 1 left, 2 right
            public string Image;           // cast-roll picture
        }

        /// <summary>
        /// Length of the opening black fade in phase 0, and the period of the in-and-out triangle
        /// OnGUI draws for it.
        /// </summary>
        public const float FadeNifSeconds = 2.167f;
        /// <summary>
        /// Length of the closing picture phase 6.
        /// </summary>
        public const float TeamPictureSeconds = 6.667f;
        public const float DefaultFade = 0.5f;
        public const float ScrollPixelsPerSecond = 60f;
        public const float LayoutHeight = 768f, LayoutWidth = 1024f;

        /// <summary>
        /// Selects the ROO or OMD team captions and closing picture.
        /// </summary>
        public bool Roo;
        /// <summary>
        /// Seconds of fade-in and fade-out for each timed line, read from the credits_main header
        /// when present.
        /// </summary>
        public float Fade = DefaultFade;
        public int Phase;              // 0 fade, 1 team, 2 card, 3 staff, 4 roll, 5 skipped, 6 picture, 7 done
        public float PhaseTime;
        public List<Line> TeamLines = new List<Line>();
        public List<Line> CardLines = new List<Line>();
        public List<Line> MainLines = new List<Line>();
        public List<Line> RollLines = new List<Line>();
        public Transform Target;
        /// <summary>
        /// Callback run after the sequence ends; it is cleared before being invoked.
        /// </summary>
        public System.Action Done;

        /// <summary>
        /// The sequence that is running; Play replaces it, and Finish or OnDestroy clear it.
        /// </summary>
        public static EndingCredits Current { get; private set; }

        /// <summary>Multiplier on the sequence's clock.</summary>
        public static float TimeScale = 1f;

        /// <summary>
        /// Row 0 is skipped and the second whitespace-separated token of row 1 sets the fade. Each
        /// later row is tab-separated as start, duration, y, font and text, and tabs inside the
        /// text survive because fields from the fifth on are joined back together.
        /// </summary>
        public static List<Line> ParseMain(string text, out float fade)
        {
            fade = DefaultFade;
            List<Line> lines = new List<Line>();
            string[] rows = (text ?? "").Replace("\r", "").Split('\n');
            if (rows.Length > 1)
            {
                string[] head = rows[1].Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                float d;
                if (head.Length >= 2 && float.TryParse(head[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    fade = d;
            }
            for (int i = 2; i < rows.Length; i++)
            {
                string[] f = rows[i].Split('\t');
                float start;
                // Rows with fewer than five fields or a non-numeric start are dropped; a bad
                // duration, y or font parses as 0 instead.
                if (f.Length < 5 || !float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out start)) continue;
                float duration;
                float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
                int y; int.TryParse(f[2], out y);
                int font; int.TryParse(f[3], out font);
                lines.Add(new Line { Start = start, Duration = duration, Y = y, Font = font,
                                     Text = string.Join("\t", f, 4, f.Length - 4).Trim() });
            }
            return lines;
        }

        /// <summary>
        /// Lays rows out top to bottom in 45-pixel steps, and Y = 768 + y starts them below the
        /// layout until the scroll lifts them. Example: rows "A", "**********", "B" put A at 768
        /// and B at 858.
        /// </summary>
        public static List<Line> ParseRoll(string text)
        {
            List<Line> lines = new List<Line>();
            int y = 0; int column = 0; int scrollTop = 0;
            string[] rows = (text ?? "").Replace("\r", "").Split('\n');
            for (int i = 1; i < rows.Length; i++)
            {
                string row = rows[i];
                if (row.Trim().Length == 0) continue;
                string[] f = row.Split('\t');
                string t = f[0].Trim();
                // [SCROLL] returns to full-width rows, [SCROLL0] marks the current y and starts
                // the left column, and [SCROLL1] rewinds y to that mark so the right column runs
                // beside the left.
                if (t == "[SCROLL]") { column = 0; continue; }
                if (t == "[SCROLL0]") { scrollTop = y; column = 1; continue; }
                if (t == "[SCROLL1]") { column = 2; y = scrollTop; continue; }
                if (t == "**********") { y += 45; continue; }
                Line line = new Line { Text = t, Column = column };
                // A missing or unparsable font field leaves Font at 0, which draws white.
                if (f.Length > 1) int.TryParse(f[1].Trim(), out line.Font);
                string image = f.Length > 2 ? f[2].Trim() : "0";
                // A picture reserves 128 extra pixels above its caption for OnGUI to draw the
                // image; an empty or "0" field means no picture.
                if (image.Length > 0 && image != "0") { line.Image = image; y += 128; }
                line.Y = LayoutHeight + y;
                lines.Add(line);
                y += 45;
            }
            return lines;
        }

        /// <summary>ROO's captions start at 10670, OMD's at 10675.</summary>
        public static List<Line> TeamLinesFor(bool roo)
        {
            // Text ids firstText to firstText+3 show as two 4-second pairs at y 590 and 655,
            // starting at 20 and 24 seconds, and the fifth shows alone at 28, so the team phase
            // ends at 32 seconds.
            int firstText = roo ? 10670 : 10675;
            List<Line> lines = new List<Line>();
            lines.Add(new Line { Start = 20, Duration = 4, Y = 590, Font = 2, Text = MissionText.Get((firstText).ToString()) });
            lines.Add(new Line { Start = 20, Duration = 4, Y = 655, Font = 2, Text = MissionText.Get((firstText + 1).ToString()) });
            lines.Add(new Line { Start = 24, Duration = 4, Y = 590, Font = 2, Text = MissionText.Get((firstText + 2).ToString()) });
            lines.Add(new Line { Start = 24, Duration = 4, Y = 655, Font = 2, Text = MissionText.Get((firstText + 3).ToString()) });
            lines.Add(new Line { Start = 28, Duration = 4, Y = 590, Font = 2, Text = MissionText.Get((firstText + 4).ToString()) });
            return lines;
        }

        /// <summary>The driver's card: a title, then the labels from 10681 on,
        /// each with a value taken from this driver's profile.</summary>
        public static List<Line> DriverCard(PlayerProfile p)
        {
            // Formats minutes as hours and minutes through text 10703; 125 gives 2 and 5.
            string HM(int minutes) { return MissionText.Get("10703", minutes / 60, minutes % 60); }
            string N(long v) { return MissionText.Get("10704", v); }
            // A null profile is replaced by a new one so the fields below can be read.
            p = p ?? new PlayerProfile();
            string carName = "";
            // Takes the name of the current car, with its index clamped into range; any failure
            // during the lookup leaves the name empty.
            try { if (p.Cars.Count > 0)
                      carName = GameTables.Car(p.Cars[Mathf.Clamp(p.CurrentCar, 0, p.Cars.Count - 1)].VehicleIndex)?.UiName ?? ""; }
            catch { }
            int currentTime = Mathf.FloorToInt(Time.realtimeSinceStartup / ScrollPixelsPerSecond);
            string[] values = { p.Name, p.Created ?? "", p.Name, "", "",
                HM(currentTime), HM(currentTime), MissionText.Get("10730", p.DistanceKm).Replace("%.0f", Mathf.RoundToInt(p.DistanceKm).ToString()), carName,
                N(p.Cars.Count), N(p.Cars.Count), N(p.Level), N(p.Exp),
                p.Mito.ToString(CultureInfo.InvariantCulture) + " Mito", p.PvpWins + " / " + Mathf.Max(0, p.PvpRaces - p.PvpWins),
                "0 / 0", N(p.HuvCaught), N(0), N(0), N(0), HM(0) };
            // Value i pairs with label 10681 + i and shows for 3 seconds from 7 + 3i, labels at y
            // 590 and values at 655. The title at 512 runs from 4 seconds until the last pair
            // ends: with 21 values it lasts 66 seconds and the phase ends at 70.
            List<Line> lines = new List<Line> { new Line { Start = 4, Duration = 3 * values.Length + 3, Y = 512, Font = 1, Text = MissionText.Get("10680") } };
            for (int i = 0; i < values.Length; i++)
            {
                float start = 7 + 3 * i;
                lines.Add(new Line { Start = start, Duration = 3, Y = 590, Font = 2, Text = MissionText.Get((10681 + i).ToString()) });
                lines.Add(new Line { Start = start, Duration = 3, Y = 655, Font = 2, Text = values[i] });
            }
            return lines;
        }

        /// <summary>
        /// Zero outside the line's window, otherwise a linear ramp up over the first fade seconds
        /// and down over the last. Example: Start 20, Duration 4 and fade 0.5 give 0.5 at t 20.25,
        /// 1 at 22 and 0.2 at 23.9. A fade of zero or less shows the line fully.
        /// </summary>
        public static float LineAlpha(Line l, float t, float fade)
        {
            if (t < l.Start || t > l.Start + l.Duration) return 0f;
            float fromIn = t - l.Start, fromOut = l.Start + l.Duration - t;
            if (fade <= 0f) return 1f;
            return Mathf.Clamp01(Mathf.Min(fromIn, fromOut) / fade);
        }

        /// <summary>
        /// The latest end time among the lines; an empty list gives 0, so that phase ends on its
        /// first frame.
        /// </summary>
        public static float PhaseLength(List<Line> lines)
        {
            if (lines.Count == 0) return 0f;
            float end = 0f;
            foreach (Line l in lines) end = Mathf.Max(end, l.Start + l.Duration);
            return end;
        }

        public static EndingCredits Play(bool roo, System.Action done = null, Transform target = null)
        {
            // Any sequence already playing is destroyed before the new one starts.
            if (Current) Destroy(Current.gameObject);
            GameObject go = new GameObject("Ending " + (roo ? "ROO" : "OMD"));
            EndingCredits e = go.AddComponent<EndingCredits>();
            e.Roo = roo; e.Done = done;
            // Without an explicit target the camera circles the current city session's car, or is
            // left alone if there is none.
            e.Target = target ? target : (CitySession.Current && CitySession.Current.Car
                ? CitySession.Current.Car.transform : null);
            var files = DriftCityData.Files;
            float fade;
            // Without data files both lists stay empty and Fade keeps its default, so the main and
            // roll phases pass at once.
            if (files != null)
            {
                if (files.Exists(@"game\credits\credits_main.dat"))
                    e.MainLines = ParseMain(System.Text.Encoding.Default.GetString(
                        files.Read(@"game\credits\credits_main.dat")), out fade);
                else fade = DefaultFade;
                if (files.Exists(@"game\credits\credits.dat"))
                    e.RollLines = ParseRoll(System.Text.Encoding.Default.GetString(
                        files.Read(@"game\credits\credits.dat")));
                e.Fade = fade;
            }
            e.TeamLines = TeamLinesFor(roo);
            e.CardLines = DriverCard(PlayerProfile.Current);
            Current = e;
            // ending music
            if (GameFlow.Instance)
                AudioLibrary.PlayMusic(GameFlow.Instance, "bgm/DriftCity_ending.mp3");
            Debug.Log("Drift City: ending " + (roo ? "ROO" : "OMD") + " (" + e.RollLines.Count + " credit rows)");
            return e;
        }

        void Update()
        {
            // TimeScale scales every phase timer, the roll speed and the camera orbit together.
            float dt = Time.deltaTime * TimeScale;
            PhaseTime += dt;
            switch (Phase)
            {
                case 0:
                    if (PhaseTime >= FadeNifSeconds) Next();
                    break;
                case 1:
                    if (PhaseTime > PhaseLength(TeamLines)) Next();
                    break;
                case 2:   // driver card means waiting for the last line to finish
                    if (PhaseTime > PhaseLength(CardLines)) Next();
                    break;
                case 3:
                    if (PhaseTime > PhaseLength(MainLines)) Next();
                    break;
                case 4:
                {
                    foreach (Line l in RollLines) l.Y -= ScrollPixelsPerSecond * dt;
                    // The roll ends once the last listed row is 40 pixels above the top, or at
                    // once if there are no rows.
                    if (RollLines.Count == 0 || RollLines[RollLines.Count - 1].Y < -40f) Next();
                    break;
                }
                // Phase 5 passes in a single frame.
                case 5:
                    Next();
                    break;
                case 6:
                    if (PhaseTime >= TeamPictureSeconds) Next();
                    break;
                // Phase 7 and beyond end the sequence.
                default:
                    Finish();
                    break;
            }
            // At 0.375 radians per scaled second the camera completes a circle in about 16.8
            // seconds.
            orbitAngle += 0.375f * dt;
        }
        private float orbitAngle;

        /// <summary>
        /// PhaseTime restarts at zero, so each phase's line times count from that phase's own
        /// start.
        /// </summary>
        void Next()
        {
            Phase++;
            PhaseTime = 0f;
        }

        void Finish()
        {
            // Switches back to the music of the city the game is in.
            if (GameFlow.Instance) AudioLibrary.PlayMusic(GameFlow.Instance, CityMusic.For(GameFlow.Instance.City));
            // Done is taken and cleared before the object is destroyed, so the callback runs after
            // Current is released.
            var done = Done; Done = null;
            if (Current == this) Current = null;
            Destroy(gameObject);
            done?.Invoke();
        }

        /// <summary>The camera circles the target car while the credits run.</summary>
        void LateUpdate()
        {
            // The class's high execution order makes these camera writes follow the LateUpdate of
            // lower-ordered scripts.
            Camera cam = Camera.main;
            if (!cam || !Target) return;
            Vector3 focus = Target.position;
            // Horizontal radius 8 at height 3 above the target, looking at a point 0.8 above it.
            Vector3 offset = new Vector3(Mathf.Cos(orbitAngle), 0.375f, Mathf.Sin(orbitAngle)) * 8f;
            cam.transform.position = focus + offset;
            cam.transform.LookAt(focus + Vector3.up * 0.8f);
        }

        /// <summary>
        /// Texture cache keyed by file name regardless of case; a failed load is stored as null and
        /// not retried.
        /// </summary>
        private readonly Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        Texture2D Image(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D t;
            if (images.TryGetValue(name, out t)) return t;
            try { t = TextureLibrary.Get(name, @"game\credits\dds"); }
            catch { t = null; }
            images[name] = t;
            return t;
        }

        private GUIStyle[] styles;
        private Texture2D black;

        void OnGUI()
        {
            // Built on the first OnGUI call: fonts 0 to 3 get sizes 16, 24, 20 and 18, and the
            // font stays null if the OS font can't be created.
            if (styles == null)
            {
                Font font = null;
                try { font = Font.CreateDynamicFontFromOSFont(new[] { "Tahoma", "Arial" }, 16); } catch { }
                styles = new GUIStyle[4];
                int[] sizes = { 16, 24, 20, 18 };
                for (int i = 0; i < 4; i++)
                    styles[i] = new GUIStyle { font = font, fontSize = sizes[i], alignment = TextAnchor.MiddleCenter, richText = false };
                black = new Texture2D(1, 1);
                black.SetPixel(0, 0, Color.black);
                black.Apply();
            }
            // Draws in a layout 768 units high and as wide as the aspect ratio allows; on a
            // 1920x1080 screen, scale is 1.40625 and w is about 1365.
            float scale = Screen.height / LayoutHeight, w = Screen.width / scale;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            switch (Phase)
            {
                case 0:   // black, fading in and back out
                    // Alpha rises from 0 to 1 at half of FadeNifSeconds and falls back to 0 at its
                    // end.
                    float f = 1f - Mathf.Abs(PhaseTime / FadeNifSeconds * 2f - 1f);
                    GUI.color = new Color(0, 0, 0, f);
                    GUI.DrawTexture(new Rect(0, 0, w, LayoutHeight), black);
                    break;
                case 1:
                    DrawTimed(TeamLines, w); break;
                case 2:
                    DrawTimed(CardLines, w); break;
                case 3:
                    DrawTimed(MainLines, w); break;
                case 4:
                    foreach (Line l in RollLines)
                    {
                        // Skips rows far off screen; the -260 cutoff still keeps rows whose
                        // picture, drawn up to 195 pixels above them, may show.
                        if (l.Y < -260f || l.Y > 808f) continue;
                        // Column 0 spans the whole width, column 1 the left half and column 2 the
                        // right half.
                        float left = l.Column == 1 ? 0f : (l.Column == 2 ? w / 2f : 0f);
                        float width = l.Column == 0 ? w : w / 2f;
                        Texture2D tex = Image(l.Image);
                        if (tex)
                        {
                            GUI.color = Color.white;
                            GUI.DrawTexture(new Rect(left + width / 2f - 160, l.Y - 195, 320, 180), tex, ScaleMode.ScaleToFit);
                        }
                        // Font 0 rows are white and other fonts a gold tint.
                        Text(l.Text, new Rect(left, l.Y - 20, width, 40), l.Font, l.Font == 0 ? Color.white : new Color(1, 0.85f, 0.3f), 1f);
                    }
                    break;
                case 6:
                    Texture2D and = Image(Roo ? "roo_and.dds" : "omd_and.dds");
                    // The picture and its black backing fade in over the first second and out over
                    // the last.
                    float ph = Mathf.Clamp01(Mathf.Min(PhaseTime, TeamPictureSeconds - PhaseTime));
                    GUI.color = new Color(0, 0, 0, ph);
                    GUI.DrawTexture(new Rect(0, 0, w, LayoutHeight), black);
                    if (and) { GUI.color = new Color(1, 1, 1, ph); GUI.DrawTexture(new Rect(0, 0, w, LayoutHeight), and, ScaleMode.ScaleToFit); }
                    break;
            }
            GUI.color = Color.white;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Draws each line at its current fade alpha, centred across the layout width, and skips
        /// lines at zero.
        /// </summary>
        void DrawTimed(List<Line> lines, float width)
        {
            foreach (Line l in lines)
            {
                float a = LineAlpha(l, PhaseTime, Fade);
                if (a <= 0f) continue;
                Text(l.Text, new Rect(0, l.Y - 20, width, 40), l.Font, new Color(1, 1, 1, a), a);
            }
        }

        void Text(string s, Rect r, int font, Color c, float alpha)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Out-of-range font indices are clamped to the four styles, and the shared style's
            // colour is set again on every draw.
            GUIStyle style = styles[Mathf.Clamp(font, 0, styles.Length - 1)];
            style.normal.textColor = new Color(0, 0, 0, alpha);
            // Black copies offset one pixel in four directions outline the text before the
            // coloured pass.
            foreach (Vector2 o in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
                GUI.Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), s, style);
            style.normal.textColor = c;
            GUI.Label(r, s, style);
        }

        /// <summary>
        /// Covers destruction from outside, such as Play replacing this sequence.
        /// </summary>
        void OnDestroy() { if (Current == this) Current = null; }
    }
}
