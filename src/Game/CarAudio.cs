/*
 * Runs a car audio player dialog that switches between two music channels: the player's own MP3
 * files and the game's soundtrack listed in bgm/music.txt. Show and Toggle create a single
 * persistent instance and open the dialog. Opening wires the buttons, installs Intercept on
 * AudioLibrary and subscribes to its MusicStarted event. Button handlers and OnMusicStarted change
 * the shared Playlist, Track, Paused and Stopped state, and each change ends in Refresh, which
 * redraws the buttons. Update animates and times the title strip and watches the music clock to
 * move to the next track when one ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game {
    /* Car audio player dialog (3040000). Its title strip is a separate
     * dialog (3050000) that slides in from (+300,0) whenever the title changes. */
    public sealed class CarAudio : MonoBehaviour {
        public const int Dialog = 3040000;
        public const int TitleDialog = 3050000;
        /// <summary>
        /// Set by Ensure and cleared by OnDestroy only when the destroyed component is this same
        /// object.
        /// </summary>
        static CarAudio instance;
        /// <summary>
        /// Both are null while the dialog is closed, and Visible tests only view.
        /// </summary>
        NuiView view, strip;
        /// <summary>
        /// Toggled by either audio-channel button, and Refresh uses it to show or hide the channel
        /// list.
        /// </summary>
        bool channelsOpen;
        /// <summary>
        /// Static cache filled on the first read of Songs and never reloaded.
        /// </summary>
        static List<Song> songs;

        public static CarAudio Instance => instance;
        public static bool Visible => instance && instance.view;
        public static NuiView View => instance ? instance.view : null;
        public static NuiView Strip => instance ? instance.strip : null;
        public bool Paused { get; private set; }
        public bool Stopped { get; private set; }

        /* The user channel plays every MP3 in the player's BGM folder, in
         * file order; the other channel plays the game's own music. */
        public static bool UserChannel => GameOptions.UseUserMP3;
        /// <summary>
        /// Paths are relative: user entries start with "../../BGM/" and game entries with "bgm/",
        /// and UserTracksShown relies on that prefix.
        /// </summary>
        public List<string> Playlist { get; private set; } = new List<string>();
        /// <summary>
        /// -1 means no track is selected, and PlayTrack ignores any value outside the Playlist
        /// range.
        /// </summary>
        public int Track { get; private set; } = -1;
        public string Title { get; private set; } = "";

        /* bgm/music.txt: tab-separated No, File, TurnOver, Title after a
         * header line. TurnOver is the No of the track played when this one ends. */
        public static List<Song> Songs {
            get {
                // Parsing happens once, so a missing file or a failed read leaves an empty or
                // partial list cached for the rest of the session.
                if (songs != null) return songs;
                songs = new List<Song>();
                try {
                    var path = Path.Combine(AudioLibrary.AudioRoot, "bgm", "music.txt");
                    if (File.Exists(path)) {
                        // Skip(1) drops the header. A row with fewer than four fields or a
                        // non-numeric No is skipped, and an unparsable TurnOver becomes 0, which
                        // means no follow-on track. For example, "3\ta.mp3\t5\tIntro" becomes No
                        // 3, and song No 5 plays after it.
                        foreach (var line in File.ReadAllLines(path).Skip(1)) {
                            var f = line.Split('\t');
                            int no, next;
                            if (f.Length < 4 || !int.TryParse(f[0].Trim(), out no)) continue;
                            int.TryParse(f[2].Trim(), out next);
                            songs.Add(new Song { No = no, File = f[1].Trim(), TurnOver = next, Title = f[3].Trim() });
                        }
                    }
                } catch (Exception e) { Debug.LogWarning("music.txt: " + e.Message); }
                return songs;
            }
        }

        /// <summary>
        /// Matches only the file name, ignoring case. A file missing from music.txt falls back to
        /// its name without extension, so "bgm/x.mp3" becomes "x", and null or empty input returns
        /// "".
        /// </summary>
        public static string SongTitle(string relative) {
            if (string.IsNullOrEmpty(relative)) return "";
            var file = Path.GetFileName(relative);
            var s = Songs.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
            return s == null ? Path.GetFileNameWithoutExtension(file) : s.Title;
        }

        /// <summary>
        /// Null until DriftCityData.Files is set, and UserTracks then returns an empty list.
        /// </summary>
        public static string UserFolder => DriftCityData.Files == null ? null : Path.Combine(DriftCityData.Files.Root, "BGM");

        public static List<string> UserTracks() {
            var list = new List<string>();
            var folder = UserFolder;
            if (folder == null || !Directory.Exists(folder)) return list;
            // Sorted by full path, ignoring case, so tracks in the same folder come out in
            // file-name order.
            foreach (var f in Directory.GetFiles(folder, "*.mp3").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                list.Add("../../BGM/" + Path.GetFileName(f));
            return list;
        }

        /// <summary>
        /// Builds the game playlist. It starts at the last game music and follows its TurnOver
        /// chain, then appends every other song whose file exists. For example, if b.mp3 (No 2)
        /// turns over to No 3 (c.mp3), which turns over to No 2, the list begins b, c and the loop
        /// stops when b repeats. Chain entries are not checked on disk.
        /// </summary>
        static List<string> GameTracks() {
            var list = new List<string>();
            var last = AudioLibrary.LastGameMusic;
            // Where a file name appears on several rows, only the first row is used.
            var byFile = Songs.GroupBy(h => h.File, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var doneFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(last) && byFile.TryGetValue(Path.GetFileName(last), out var cur))
                while (cur != null && doneFiles.Add(cur.File)) {
                    list.Add("bgm/" + cur.File);
                    cur = cur.TurnOver > 0 ? Songs.FirstOrDefault(x => x.No == cur.TurnOver) : null;
                }
            foreach (var s in Songs)
                if (doneFiles.Add(s.File) && File.Exists(Path.Combine(AudioLibrary.AudioRoot, "bgm", s.File)))
                    list.Add("bgm/" + s.File);
            return list;
        }

        /// <summary>
        /// Creates the component on its own GameObject, which survives scene loads.
        /// </summary>
        static CarAudio Ensure() {
            if (instance) return instance;
            var go = new GameObject("Drift City Car Audio");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<CarAudio>();
            return instance;
        }

        public static void Show() {
            GuideTextDriver.Ensure();
            var p = Ensure();
            // Returns early when the dialog is already open or no UiManager exists, and the
            // instance is still created.
            if (p.view || !UiManager.Instance) return;
            p.Open();
        }

        public static void Hide() {
            if (!instance) return;
            if (instance.view && UiManager.Instance) UiManager.Instance.Close(instance.view);
            if (instance.strip && UiManager.Instance) UiManager.Instance.Close(instance.strip);
            // Both references are cleared even without a UiManager, while the AudioLibrary hooks
            // stay installed.
            instance.view = instance.strip = null;
        }

        public static void Toggle() { if (Visible) Hide(); else Show(); }

        void Open() {
            var ui = UiManager.Instance;
            view = ui.Open(Dialog);
            if (!view) return;
            ui.On("ID_CARAUDIO_PLAY", _ => Play());
            ui.On("ID_CARAUDIO_PAUSE", _ => Pause());
            ui.On("ID_CARAUDIO_STOP", _ => Stop());
            ui.On("ID_CARAUDIO_NEXT", _ => Next());
            ui.On("ID_CARAUDIO_PREV", _ => Prev());
            ui.On("ID_CARAUDIO_SHUFFLE", _ => { GameOptions.RandomPlay = !GameOptions.RandomPlay; GameOptions.Save(); Refresh(); });
            ui.On("ID_CARAUDIO_CLOSE", _ => Hide());
            ui.On("ID_CARAUDIO_AUDIOCHANNEL", _ => { channelsOpen = !channelsOpen; Refresh(); });
            ui.On("ID_CARAUDIO_AUDIOCHANNEL_NEW", _ => { channelsOpen = !channelsOpen; Refresh(); });
            ui.On("ID_CARAUDIO_CH_SKIDRUSH", _ => SetChannel(false));
            ui.On("ID_CARAUDIO_CH_MYMP3", _ => SetChannel(true));
            /* Each transport button's tooltip control starts hidden and is
             * shown while the button is hovered. */
            foreach (var name in new[] { "PREV", "NEXT", "PLAY", "SHUFFLE", "PAUSE", "STOP" }) {
                var tip = view.Control("ID_CARAUDIO_TOOLTIP_" + name);
                var btn = view.Control("ID_CARAUDIO_" + name);
                if (!tip) continue;
                tip.gameObject.SetActive(false);
                // The tooltip shows only while hovered and while sound is enabled, and the closure
                // checks that the tooltip still exists.
                if (btn) btn.Hovered += on => { if (tip) tip.gameObject.SetActive(on && GameOptions.SoundEnable); };
            }

            // Removing the handler before adding it keeps reopening the dialog from subscribing
            // twice.
            AudioLibrary.MusicIntercept = Intercept;
            AudioLibrary.MusicStarted -= OnMusicStarted;
            AudioLibrary.MusicStarted += OnMusicStarted;
            // The user channel rebuilds and starts its list only when nothing is loaded, and it
            // does not save options here. The game channel just shows its current title.
            if (UserChannel && (Playlist.Count == 0 || Track < 0)) SetChannel(true, save: false);
            else if (!UserChannel) SetTitle(GameTitle());
            Refresh();
        }

        string GameTitle() {
            var last = AudioLibrary.LastGameMusic;
            // Text 10482 is shown when no game music has played yet.
            return string.IsNullOrEmpty(last) ? MissionText.Get("10482") : SongTitle(last);
        }

        /// <summary>
        /// Returns true only on the user channel with a non-empty list that is not stopped.
        /// </summary>
        bool Intercept(string relative) => UserChannel && Playlist.Count > 0 && !Stopped;

        /// <summary>
        /// Stores the path so Update can look up its TurnOver. On the game channel it rebuilds the
        /// list when it is empty or still holds user tracks, and Track becomes -1 if the file is
        /// not in the list. Resetting lastTime keeps the restarted clock from looking like a track
        /// end.
        /// </summary>
        void OnMusicStarted(string relative) {
            playing = relative;
            if (!UserChannel) {
                SetTitle(SongTitle(relative));
                if (Playlist.Count == 0 || UserTracksShown) Playlist = GameTracks();
                Track = Playlist.FindIndex(p => string.Equals(Path.GetFileName(p), Path.GetFileName(relative), StringComparison.OrdinalIgnoreCase));
            }
            Paused = Stopped = false;
            lastTime = 0;
            Refresh();
        }

        public void SetChannel(bool user, bool save = true) {
            GameOptions.UseUserMP3 = user;
            if (save) GameOptions.Save();
            channelsOpen = false;
            Paused = Stopped = false;
            if (user) {
                Playlist = UserTracks();
                // Text 10481 is shown when the BGM folder holds no MP3s.
                if (Playlist.Count == 0) {
                    Track = -1;
                    SetTitle(MissionText.Get("10481"));
                    Refresh(); return;
                }
                // With shuffle on, a random first track is chosen. Range(0, n) never returns n.
                Track = GameOptions.RandomPlay ? UnityEngine.Random.Range(0, Playlist.Count) : 0;
                PlayTrack();
            } else {
                SetTitle(MissionText.Get("10482"));
                Playlist = GameTracks();
                Track = Playlist.Count > 0 ? 0 : -1;
                var flow = GameFlow.Instance;
                var last = AudioLibrary.LastGameMusic;
                // The game channel replays the last game music through GameFlow when it can.
                // Otherwise it plays the first listed track.
                if (flow && !string.IsNullOrEmpty(last)) AudioLibrary.PlayMusicNow(flow, last);
                else if (Track >= 0) PlayTrack();
            }
            Refresh();
        }

        void PlayTrack() {
            if (Track < 0 || Track >= Playlist.Count) return;
            // Music is started on GameFlow when it exists, otherwise on this component.
            var runner = (MonoBehaviour)GameFlow.Instance ?? this;
            Paused = Stopped = false;
            lastTime = 0;
            var rel = Playlist[Track];
            // User tracks are titled by file name, and game tracks through music.txt.
            SetTitle(UserChannel ? Path.GetFileNameWithoutExtension(rel) : SongTitle(rel));
            AudioLibrary.PlayMusicNow(runner, rel);
            Refresh();
        }

        public void Play() {
            // There are three cases: paused resumes, stopped or silent restarts the current track
            // (loading a list and track 0 if needed), and anything else only refreshes.
            if (Paused) {
                AudioLibrary.ResumeMusic();
                Paused = false;
            } else if (Stopped || !AudioLibrary.MusicPlaying) {
                if (Playlist.Count == 0) Playlist = UserChannel ? UserTracks() : GameTracks();
                if (Track < 0 && Playlist.Count > 0) Track = 0;
                if (Track >= 0) PlayTrack();
                else if (UserChannel) SetTitle(MissionText.Get("10481"));
            }
            Refresh();
        }

        public void Pause() {
            // Pausing is ignored after Stop, so Play restarts the track instead of resuming it.
            if (Stopped) return;
            AudioLibrary.PauseMusic();
            Paused = true;
            Refresh();
        }

        public void Stop() {
            AudioLibrary.StopMusic();
            Stopped = true;
            Paused = false;
            Refresh();
        }

        public void Next() => Step(1);
        public void Prev() => Step(-1);

        void Step(int dir) {
            if (Playlist.Count == 0) Playlist = UserChannel ? UserTracks() : GameTracks();
            if (Playlist.Count == 0) return;
            // The count check is needed because with one track the loop could never find an index
            // different from Track.
            if (GameOptions.RandomPlay && Playlist.Count > 1) {
                int n;
                do { n = UnityEngine.Random.Range(0, Playlist.Count); } while (n == Track);
                Track = n;
            } else {
                // The double modulo wraps negative values. With 4 tracks and Track 0, Prev gives
                // ((-1 % 4) + 4) % 4 = 3. With no track selected (-1), both directions start at 0.
                Track = ((Track < 0 ? 0 : Track + dir) % Playlist.Count + Playlist.Count) % Playlist.Count;
            }
            PlayTrack();
        }

        /* The title strip slides in from (+300,0) over 0.6s and hides
         * again after five seconds. */
        public void SetTitle(string text) {
            Title = text ?? "";
            if (view) view.SetText("ID_CARAUDIO_TITLE", Title);
            var ui = UiManager.Instance;
            if (!view || !ui) return;
            // The strip is opened once and reused until Hide clears it.
            if (!strip) strip = ui.Open(TitleDialog);
            if (!strip) return;
            strip.SetText("ID_CARAUDIO_TITLE_TEXT", Title);
            strip.gameObject.SetActive(true);
            // A slide of 0 starts the animation in Update, and stripTimer hides the strip after 5
            // seconds.
            slide = 0;
            stripTimer = 5f;
            Animate(0);
        }

        /// <summary>
        /// A slide of -1 means no animation is running.
        /// </summary>
        float slide = -1f, stripTimer;

        Vector2 stripBase;
        bool stripBaseSet;
        /// <summary>
        /// Eases with a sine curve: k = sin(clamp(t/0.6) * π/2), offset = (1-k) * 300. At t = 0.3,
        /// k ≈ 0.707, so the strip sits about 88 units right of its base. The base position is
        /// taken on the first call.
        /// </summary>
        void Animate(float t) {
            if (!strip) return;
            var rt = strip.transform.Find("origin") as RectTransform;
            if (!rt) return;
            if (!stripBaseSet) { stripBase = rt.anchoredPosition; stripBaseSet = true; }
            var k = Mathf.Sin(Mathf.Clamp01(t / 0.6f) * Mathf.PI * .5f);
            rt.anchoredPosition = stripBase + new Vector2((1 - k) * 300f, 0);
        }

        /* A music time that jumps back means the track ended: the user
         * channel steps on, the game channel plays the song's TurnOver. */
        void Update() {
            // Uses unscaled time, so the slide and the timer keep running when timeScale changes.
            if (slide >= 0) {
                slide += Time.unscaledDeltaTime;
                Animate(slide);
                if (slide >= 0.6f) slide = -1f;
            }
            if (stripTimer > 0) {
                stripTimer -= Time.unscaledDeltaTime;
                if (stripTimer <= 0 && strip) strip.gameObject.SetActive(false);
            }
            // When neither dialog is showing, track-end detection is skipped and lastTime is not
            // updated.
            if (!view && (!strip || !strip.gameObject.activeSelf)) return;
            var now = AudioLibrary.MusicTime;
            // Only a jump back of more than 0.5 seconds counts as a track end, which tolerates
            // small clock jitter.
            if (!Paused && !Stopped && now + 0.5f < lastTime) {
                if (UserChannel) {
                    // Next follows shuffle or wraps around the list.
                    if (Track >= 0) Next();
                } else {
                    var song = Songs.FirstOrDefault(x => string.Equals(x.File, Path.GetFileName(playing ?? ""), StringComparison.OrdinalIgnoreCase));
                    var next = song != null && song.TurnOver > 0 ? Songs.FirstOrDefault(x => x.No == song.TurnOver) : null;
                    if (next != null && File.Exists(Path.Combine(AudioLibrary.AudioRoot, "bgm", next.File))) {
                        // Track becomes -1 if the follow-on song is not in the current list, but
                        // it plays anyway.
                        Track = Playlist.FindIndex(p => string.Equals(Path.GetFileName(p), next.File, StringComparison.OrdinalIgnoreCase));
                        var runner = (MonoBehaviour)GameFlow.Instance ?? this;
                        AudioLibrary.PlayMusicNow(runner, "bgm/" + next.File);
                    }
                }
            }
            lastTime = now;
        }

        /// <summary>
        /// True when the list was built by UserTracks.
        /// </summary>
        bool UserTracksShown => Playlist.Count > 0 && Playlist[0].StartsWith("../");

        void Refresh() {
            if (!view) return;
            view.SetText("ID_CARAUDIO_TITLE", Title);
            var playing = !Paused && !Stopped && AudioLibrary.CurrentMusic;
            // Play and Pause swap, so exactly one of them is visible.
            view.SetVisible("ID_CARAUDIO_PLAY", !playing);
            view.SetVisible("ID_CARAUDIO_PAUSE", playing);
            OriginalMenus.Pressed(view.Control("ID_CARAUDIO_SHUFFLE"), GameOptions.RandomPlay);
            var channels = new[] { "ID_CARAUDIO_CH_BACKGROUND", "ID_CARAUDIO_CH_SKIDRUSH",
                                   "ID_CARAUDIO_CH_MYMP3" };
            foreach (var c in channels) view.SetVisible(c, channelsOpen);
            var sk = view.Control("ID_CARAUDIO_CH_SKIDRUSH");
            var my = view.Control("ID_CARAUDIO_CH_MYMP3");
            if (sk) sk.Selected = !UserChannel;
            if (my) my.Selected = UserChannel;
            // The _NEW channel button is always hidden, while its handler stays registered.
            view.SetVisible("ID_CARAUDIO_AUDIOCHANNEL_NEW", false);
        }

        void OnDestroy() {
            // A stray duplicate component leaves the live instance's hooks alone.
            if (instance != this) return;
            AudioLibrary.MusicStarted -= OnMusicStarted;
            // Clears the intercept only if it is still this component's delegate.
            if (AudioLibrary.MusicIntercept == (Func<string, bool>)Intercept) AudioLibrary.MusicIntercept = null;
            instance = null;
        }
        /// <summary>
        /// Music time seen at the previous checked frame, compared against in Update.
        /// </summary>
        float lastTime;
        /// <summary>
        /// The last path reported by MusicStarted.
        /// </summary>
        string playing;

        /// <summary>
        /// One parsed row of music.txt.
        /// </summary>
        public sealed class Song {
            public int No;
            public string File;
            public int TurnOver;
            public string Title;
        }
    }
}
