/*
 * Holds goption.ini in memory as an ordered list of sections and key/value pairs, exposes typed
 * getters and setters over it, and pushes the values into Unity audio, screen, quality and scene
 * objects. Load reads the saved file, or else the first seed ini in the game data that exists and
 * parses, or else nothing. FillDefaults then adds every missing key, and on a first run it copies
 * the remake's PlayerPrefs and the live screen state. Readers and writers call Ensure, which
 * reloads when the path key changes, and Set raises Changed only when the stored string really
 * differs. Save, Snapshot and Restore serialize the same list, so section and key order survive a
 * round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// 게임 옵션 — goption.ini. 그래픽·사운드 외에 게임 동작 플래그(Game/RoomMirror)와 조이패드 설정(Controller)도
    /// 같은 파일에 둔다.
    ///  - 저장 위치: persistentDataPath/goption.ini.
    ///  - 첫 실행: 데이터의 init\goption.ini, 없으면 init\def_option.ini를 시드로 읽는다.
    ///  - 어느 경우든 파일에 없는 키는 재구현 기본값으로 채운다.
    ///  - 첫 실행에는 remake의 PlayerPrefs 설정과 현재 화면 상태를 옮겨서 시작한다.
    ///  - 불 값은 "true"/"false"로 쓰고, 읽을 때는 1/0도 받는다.
    /// </summary>
    public static class GameOptions
    {
        /// <summary>
        /// PathOverride wins outright; otherwise the save-directory override, or persistentDataPath
        /// when that is null, is joined with the file name.
        /// </summary>
        public static string FilePath =>
            PathOverride ?? Path.Combine(PlayerProfile.SaveDirOverride ?? Application.persistentDataPath, "goption.ini");

        /// <summary>ini 경로를 바꾼다(테스트용). null이면 기본 경로를 쓴다.</summary>
        public static string PathOverride;

        /// <summary>
        /// Lines are written with CRLF on every platform; Parse accepts both CRLF and LF.
        /// </summary>
        private const string Crlf = "\r\n";

        /// <summary>
        /// Keys sit in a list rather than a dictionary so their order and original spelling are
        /// kept; lookups scan it case-insensitively.
        /// </summary>
        private sealed class Section
        {
            public string Name = "";
            public readonly List<KeyValuePair<string, string>> Keys = new();
        }

        private static List<Section> sections;  // null = 아직 로드 안 함
        /// <summary>
        /// The Key value in force at the last Load, compared by Ensure to notice a path change.
        /// </summary>
        private static string loadedKey;
        /// <summary>상태의 근거(보고용): 저장된 파일 경로 / Data/init 시드 / "defaults" = 기본값만.</summary>
        public static string LoadedFrom => loadedFrom;
        /// <summary>
        /// Stays null until Load finishes; OptionsHost treats null or "defaults" as "no real file
        /// was read".
        /// </summary>
        private static string loadedFrom;
        /// <summary>
        /// Set when Load found no saved file, and cleared by AdoptRemakeSettings inside the
        /// FillDefaults call of that same Load, so only that one FillDefaults copies remake
        /// settings and Restore never does.
        /// </summary>
        private static bool firstRun;

        /// <summary>옵션이 바뀐 직후 (섹션, 키)로 발행한다 — 전면 복원이면 둘 다 null.</summary>
        public static event Action<string, string> Changed;

        /// <summary>
        /// Empty string when neither override is set, so Ensure compares plain string values.
        /// </summary>
        private static string Key => PathOverride ?? PlayerProfile.SaveDirOverride ?? "";

        private static void Ensure()
        {
            // 경로가 바뀌면 다시 읽는다.
            if (sections == null || !ReferenceEquals(loadedKey, Key) && loadedKey != Key)
                Load();
        }

        public static void Load()
        {
            // Recorded before reading, so a failed read still counts as loaded for this path and
            // Ensure does not retry on every call.
            loadedKey = Key;
            // A fresh list drops every key from the previous path or snapshot.
            sections = new List<Section>();
            loadedFrom = null;
            try
            {
                // If Parse throws halfway, the catch below clears the partial sections and
                // loadedFrom stays null, so the seed files are tried next.
                if (File.Exists(FilePath))
                {
                    Parse(File.ReadAllBytes(FilePath));
                    loadedFrom = FilePath;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("goption.ini: " + e.Message);
                sections.Clear();
            }
            // Seeds are only tried when the game data is available; otherwise Load goes straight
            // to defaults.
            if (loadedFrom == null && DriftCityData.Files != null)
            {
                // 첫 실행 — 데이터의 init 시드 ini를 순서대로 시도한다.
                foreach (var candidate in new[] { @"init\goption.ini", @"init\def_option.ini" })
                {
                    // A missing candidate moves to the next one; a failing one is cleared and
                    // skipped; the first success breaks, so def_option.ini is read only when the
                    // goption.ini seed is absent or broken.
                    try
                    {
                        if (!DriftCityData.Files.Exists(candidate)) continue;
                        Parse(DriftCityData.Files.Read(candidate));
                        loadedFrom = candidate;
                        // A seed counts as a first run, so the remake settings and screen state
                        // are still adopted over it.
                        firstRun = true;
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning(candidate + ": " + e.Message);
                        sections.Clear();
                        continue;
                    }
                    break;
                }
            }

            // Neither a saved file nor a seed was read, so the state is built from the defaults
            // table alone.
            if (loadedFrom == null)
            {
                loadedFrom = "defaults";
                firstRun = true;
            }

            // Runs on every path, so each key in the defaults table exists after any Load.
            FillDefaults();
            // Comes after FillDefaults so the Controller button keys are present when the bindings
            // are reread.
            KeyBindings.Reload();   // 조이패드 버튼 번호를 Controller 섹션에서 다시 읽는다
        }

        /// <summary>ini 본문 한 벌을 읽어 섹션/키에 넣는다 — 섹션/키 이름과 순서를 보존한다.
        /// UTF-16LE BOM이 있으면 유니코드로, 아니면 UTF-8로 읽는다.</summary>
        private static void Parse(byte[] data)
        {
            // An FF FE prefix means UTF-16LE and those two bytes are skipped; anything else is
            // decoded as UTF-8, and TrimStart drops a UTF-8 BOM that decodes to U+FEFF.
            int start = 0;
            Encoding enc;
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                enc = Encoding.Unicode;      // UTF-16LE BOM
                start = 2;
            }
            else
            {
                enc = Encoding.UTF8;
            }
            string text = enc.GetString(data, start, data.Length - start).TrimStart('\uFEFF');

            Section cur = null;
            // Splitting on LF and trimming each line also removes the CR of CRLF files.
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Only lines starting with "//" are comments; a leading ";" is not treated as one.
                if (line.Length == 0 || line.StartsWith("//")) continue;
                if (line[0] == '[')
                {
                    int end = line.IndexOf(']');
                    // The name is the text between '[' and the first ']', e.g. "[Audio]" gives end
                    // 6 and "Audio"; "[]" or a missing ']' gives "". Repeated headers merge into
                    // the existing section case-insensitively.
                    cur = GetSection(end > 1 ? line.Substring(1, end - 1) : "", create: true);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines without '=', lines starting with '=', and keys before the first section
                // header are dropped.
                if (eq <= 0 || cur == null) continue;
                string key = line.Substring(0, eq).Trim();
                // A trailing ';' is removed, e.g. "MusicVol = 0.5f;" becomes "0.5f" here and "0.5"
                // after the suffix step below.
                string val = line.Substring(eq + 1).Trim().TrimEnd(';').Trim();
                // float 표기("4.000f")의 숫자형 접미사 f만 뗀다. 문자열 값은 건드리지 않음.
                if (val.Length > 1 && (val.EndsWith("f") || val.EndsWith("F"))
                    && float.TryParse(val.Substring(0, val.Length - 1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out _))
                    val = val.Substring(0, val.Length - 1);
                // A repeated key overwrites the earlier value but keeps the first key's spelling
                // and position.
                Put(cur, key, val);
            }
        }

        private static Section GetSection(string name, bool create)
        {
            // Section names match case-insensitively, so "audio" and "Audio" are one section.
            var s = sections.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // New sections go at the end, which is where Serialize will write them.
            if (s == null && create) sections.Add(s = new Section { Name = name });
            return s;
        }

        private static void Put(Section s, string key, string value)
        {
            for (int i = 0; i < s.Keys.Count; i++)
                if (string.Equals(s.Keys[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps the stored key spelling and only replaces the value.
                    s.Keys[i] = new KeyValuePair<string, string>(s.Keys[i].Key, value);
                    return;
                }
            s.Keys.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>파일에 없는 키만 기본값으로 채운다. 값이 이미 있는 키는 건드리지 않는다.</summary>
        private static void FillDefaults()
        {
            // A missing key is appended to the end of its section, and a missing section is
            // appended after the loaded ones in table order; existing values are never replaced
            // here.
            foreach (var (sectionName, key, value) in defaults)
            {
                var s = GetSection(sectionName, true);
                if (!s.Keys.Exists(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)))
                    s.Keys.Add(new KeyValuePair<string, string>(key, value));
            }

            // 값이 "0"인 Button 키는 기본 버튼 번호로 되돌린다.
            var cs = GetSection("Controller", true);
            // Only Controller keys beginning with "Button" whose value is exactly "0" after
            // trimming are reset, e.g. ButtonBrake=0 becomes "2".
            for (int i = 0; i < cs.Keys.Count; i++)
            {
                if (cs.Keys[i].Key.StartsWith("Button", StringComparison.OrdinalIgnoreCase)
                    && cs.Keys[i].Value.Trim() == "0")
                {
                    // When no Controller entry in the table matches, Array.Find returns the
                    // default tuple whose value is null, so such a key keeps its "0".
                    var def = Array.Find(defaults, x => x.section == "Controller"
                        && string.Equals(x.key, cs.Keys[i].Key, StringComparison.OrdinalIgnoreCase));
                    if (def.value != null)
                        cs.Keys[i] = new KeyValuePair<string, string>(cs.Keys[i].Key, def.value);
                }
            }

            // Runs after the defaults so the adopted values overwrite the seed and the table.
            if (firstRun) AdoptRemakeSettings();
        }

        /// <summary>첫 실행에 remake 옵션 창의 이전 값을 옮긴다.</summary>
        private static void AdoptRemakeSettings()
        {
            // Cleared first so later FillDefaults calls, such as those from Restore, do not adopt
            // again.
            firstRun = false;
            // SetRaw is used rather than Set, so no Changed events fire; volumes pass through F,
            // which clamps to 0..1, e.g. 1.5 is stored as "1.000".
            if (PlayerPrefs.HasKey("dc_music_volume"))
                SetRaw("Audio", "MusicVol", F(PlayerPrefs.GetFloat("dc_music_volume")));
            if (PlayerPrefs.HasKey("dc_sfx_volume"))
                SetRaw("Audio", "FXSoundVol", F(PlayerPrefs.GetFloat("dc_sfx_volume")));
            if (PlayerPrefs.HasKey("dc_sound_on"))
                SetRaw("Audio", "Enable", B(PlayerPrefs.GetInt("dc_sound_on") == 1));
            // 화면 해상도는 팝업 선택값이 아니라 실제 화면 상태에서 받는다.
            SetRaw("Graphic", "Fullscreen", B(Screen.fullScreen));
            // The same 640×480 floor that ApplyScreen uses; a smaller window keeps the stored
            // size.
            if (Screen.width >= 640 && Screen.height >= 480)
            {
                SetRaw("Graphic", "ScreenWidth", Screen.width.ToString());
                SetRaw("Graphic", "ScreenHeight", Screen.height.ToString());
            }
        }

        /// <summary>
        /// Every section gets a header even with no keys, a section named "" is written as "[]",
        /// and values are written exactly as stored.
        /// </summary>
        private static string Serialize()
        {
            var sb = new StringBuilder();
            foreach (var s in sections)
            {
                sb.Append('[').Append(s.Name).Append(']').Append(Crlf);
                foreach (var kv in s.Keys)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append(Crlf);
            }
            return sb.ToString();
        }

        /// <summary>로드한 섹션/키 구조를 보존하며 쓴다.</summary>
        public static void Save()
        {
            // Ensure means a Save before any read still writes the loaded state plus defaults
            // rather than an empty file.
            Ensure();
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                // The folder is created first because persistentDataPath or an override directory
                // may not exist yet.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // BOM 없는 UTF-8로 쓴다.
                File.WriteAllText(FilePath, Serialize(), new UTF8Encoding(false));
                // After a successful write the state counts as coming from the saved file; on
                // failure loadedFrom keeps its old value.
                loadedFrom = FilePath;
            }
            catch (Exception e)
            {
                Debug.LogWarning("goption.ini save: " + e.Message);
            }
        }

        /// <summary>지금 메모리에 올라온 ini 본문을 직렬화한다 — 디스크에는 쓰지 않는다.
        /// 스냅샷을 뜨고, 나중에 Restore()로 되돌린다.</summary>
        public static string Snapshot()
        {
            Ensure();
            return Serialize();
        }

        /// <summary>Snapshot()이 뜬 텍스트를 메모리 상태로 되돌리고 적용한다 — 파일은 다시 쓰지 않는다.</summary>
        public static void Restore(string snapshot)
        {
            // A null snapshot is ignored and leaves the current state untouched.
            if (snapshot == null) return;
            // Replaces the sections but keeps loadedKey and loadedFrom, so Ensure does not reload
            // from disk afterwards.
            sections = new List<Section>();
            Parse(Encoding.UTF8.GetBytes(snapshot));
            // Fills keys the snapshot lacks, resets Button "0" values, and rereads bindings before
            // the values are applied.
            FillDefaults();
            KeyBindings.Reload();
            Apply();
            // One event with both arguments null replaces the per-key events, since many keys may
            // have changed at once.
            Changed?.Invoke(null, null);   // 전면 복원 — 섹션/키 없이 알린다
        }

        /// <summary>섹션/키의 값 — 없으면 호출부 기본값.</summary>
        public static string Get(string section, string key, string fallback = "")
        {
            // Returns the first case-insensitive match; a missing section or key yields the
            // caller's fallback, and null is passed as fallback by the typed getters to tell
            // "missing" apart.
            Ensure();
            var s = GetSection(section, false);
            if (s != null)
                foreach (var kv in s.Keys)
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
            return fallback;
        }

        /// <summary>"true"/"false"가 주력, 1/0도 허용.</summary>
        public static bool GetBool(string section, string key, bool fallback = false)
        {
            // "true" and "false" match in any case; otherwise any integer counts, e.g. "2" gives
            // true, while "yes" gives the fallback.
            string v = Get(section, key, null);
            if (v == null) return fallback;
            v = v.Trim();
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return int.TryParse(v, out int n) ? n != 0 : fallback;
        }

        public static int GetInt(string section, string key, int fallback = 0)
        {
            string v = Get(section, key, null);
            if (v == null) return fallback;
            v = v.Trim();
            // Boolean words map to 1 and 0; a non-integer like "1.5" returns the fallback.
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0;
            return int.TryParse(v, out int n) ? n : fallback;
        }

        public static float GetFloat(string section, string key, float fallback = 0f)
        {
            string v = Get(section, key, null);
            // Parses with the invariant culture, so "0.5" works everywhere and "0,5" falls back.
            return v != null && float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
                ? f : fallback;
        }

        private static void SetRaw(string section, string key, string value)
        {
            // Writes without Ensure or events; callers inside Load and FillDefaults rely on that.
            Put(GetSection(section, true), key, value);
        }

        public static void Set(string section, string key, string value)
        {
            Ensure();
            // Compared as exact strings; a missing key reads as null, so creating a key always
            // raises Changed. Set never writes to disk; only Save does.
            if (Get(section, key, null) == value) return;   // 값이 같으면 알리지 않는다
            SetRaw(section, key, value);
            Changed?.Invoke(section, key);
        }

        public static void Set(string section, string key, bool value) => Set(section, key, B(value));
        public static void Set(string section, string key, int value) =>
            Set(section, key, value.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// Goes through F, so every float written this way is clamped to 0..1 with three decimals,
        /// e.g. 2.5 is stored as "1.000".
        /// </summary>
        public static void Set(string section, string key, float value) => Set(section, key, F(value));

        private static string B(bool v) => v ? "true" : "false";
        /// <summary>
        /// Formats with three decimals in the invariant culture, e.g. 0.3 becomes "0.300", matching
        /// the defaults table.
        /// </summary>
        private static string F(float v) => Mathf.Clamp01(v).ToString("0.000", CultureInfo.InvariantCulture);

        // ------------------------------- 적용 -------------------------------

        public static bool Fullscreen { get => GetBool("Graphic", "Fullscreen"); set => Set("Graphic", "Fullscreen", value); }
        public static int MainUIType { get => GetInt("Graphic", "MainUIType", 1); set => Set("Graphic", "MainUIType", value); }
        public static int ScreenWidth { get => GetInt("Graphic", "ScreenWidth", 1024); set => Set("Graphic", "ScreenWidth", value); }
        public static int ScreenHeight { get => GetInt("Graphic", "ScreenHeight", 768); set => Set("Graphic", "ScreenHeight", value); }
        public static int MultiSampling { get => GetInt("Graphic", "MultiSampling"); set => Set("Graphic", "MultiSampling", value); }
        public static int VehicleShadow { get => GetInt("Graphic", "VehicleShadow", 3); set => Set("Graphic", "VehicleShadow", value); }
        public static int ShowObjectShadow { get => GetInt("Graphic", "ShowObjectShadow", 1); set => Set("Graphic", "ShowObjectShadow", value); }
        /// <summary>
        /// Clamped on both read and write, so a stored 9 reads as 5 and a stored 0 reads as 1.
        /// </summary>
        public static int VisibleRange { get => Mathf.Clamp(GetInt("Graphic", "VisibleRange", 5), 1, 5); set => Set("Graphic", "VisibleRange", Mathf.Clamp(value, 1, 5)); }
        public static int AniVisibleRange { get => GetInt("Graphic", "AniVisibleRange", 1); set => Set("Graphic", "AniVisibleRange", value); }
        public static bool BattleAnimation { get => GetBool("Graphic", "BattleAnimation", true); set => Set("Graphic", "BattleAnimation", value); }
        public static bool ShowEffectMine { get => GetBool("Graphic", "ShowEffectMine", true); set => Set("Graphic", "ShowEffectMine", value); }
        public static bool ShowEffectUsers { get => GetBool("Graphic", "ShowEffectUsers", true); set => Set("Graphic", "ShowEffectUsers", value); }
        /// <summary>
        /// -1 means "keep the current Unity quality level" in ApplyGraphics.
        /// </summary>
        public static int VideoGradeSet { get => GetInt("Graphic", "VideoGradeSet", -1); set => Set("Graphic", "VideoGradeSet", value); }
        public static bool CustomVideoGrade { get => GetBool("Graphic", "CustomVideoGrade"); set => Set("Graphic", "CustomVideoGrade", value); }
        public static int Hdr { get => GetInt("Graphic", "Hdr"); set => Set("Graphic", "Hdr", value); }
        public static int EnvMapType { get => GetInt("Graphic", "EnvMapType", 1); set => Set("Graphic", "EnvMapType", value); }
        public static int DofType { get => GetInt("Graphic", "DofType"); set => Set("Graphic", "DofType", value); }
        public static int FovType { get => GetInt("Graphic", "FovType"); set => Set("Graphic", "FovType", value); }
        public static int TextureQuality
        {
            // Only the car key is read back, while the setter writes all three keys, each Set
            // possibly raising its own Changed event.
            get => GetInt("Graphic", "CarTextureQuality", 4);
            set
            {
                Set("Graphic", "CarTextureQuality", value);
                Set("Graphic", "ObjectTextureQuality", value);
                Set("Graphic", "TerrainTextureQuality", value);
            }
        }

        public static bool SoundEnable { get => GetBool("Audio", "Enable", true); set => Set("Audio", "Enable", value); }
        public static float MusicVol { get => GetFloat("Audio", "MusicVol", 0.3f); set => Set("Audio", "MusicVol", value); }
        public static float EngineVol { get => GetFloat("Audio", "EngineVol", 0.8f); set => Set("Audio", "EngineVol", value); }
        public static float FXSoundVol { get => GetFloat("Audio", "FXSoundVol", 1f); set => Set("Audio", "FXSoundVol", value); }
        public static float UISoundVol { get => GetFloat("Audio", "UISoundVol", 0.4f); set => Set("Audio", "UISoundVol", value); }
        public static bool UseUserMP3 { get => GetBool("Audio", "UseUserMP3"); set => Set("Audio", "UseUserMP3", value); }
        public static bool RandomPlay { get => GetBool("Audio", "RandomPlay"); set => Set("Audio", "RandomPlay", value); }

        // 스피커 배치 — 저장 값 이름과 그에 대응하는 AudioSpeakerMode.
        public static readonly string[] SpeakerModes = { "Stereo", "Mono", "Quad", "Surround", "5.1", "7.1" };
        /// <summary>
        /// Parallel to SpeakerModes by index, so both arrays must keep the same length and order.
        /// </summary>
        static readonly AudioSpeakerMode[] SpeakerUnity =
        {
            AudioSpeakerMode.Stereo, AudioSpeakerMode.Mono, AudioSpeakerMode.Quad,
            AudioSpeakerMode.Surround, AudioSpeakerMode.Mode5point1, AudioSpeakerMode.Mode7point1
        };
        /// <summary>
        /// Matched by ApplySpeakerMode with a case-sensitive IndexOf, so "stereo" matches no entry
        /// and changes nothing.
        /// </summary>
        public static string SpeakerMode { get => Get("Audio", "SpeakerMode", "Stereo"); set => Set("Audio", "SpeakerMode", value); }

        public static bool RotateMinimap { get => GetBool("Game", "RotateMinimap"); set => Set("Game", "RotateMinimap", value); }
        public static bool ShowDialogBallon { get => GetBool("Game", "ShowDialogBallon", true); set => Set("Game", "ShowDialogBallon", value); }
        public static bool ShowInstanceMSG { get => GetBool("Game", "ShowInstanceMSG", true); set => Set("Game", "ShowInstanceMSG", value); }
        public static bool ShowAnotherUserInMinimap { get => GetBool("Game", "ShowAnotherUserInMinimap", true); set => Set("Game", "ShowAnotherUserInMinimap", value); }
        public static bool DenyParty { get => GetBool("Game", "DenyParty"); set => Set("Game", "DenyParty", value); }
        public static bool FriendTeamNotify { get => GetBool("Game", "FriendTeamNotify", true); set => Set("Game", "FriendTeamNotify", value); }
        public static bool Navigation { get => GetBool("Game", "Navigation", true); set => Set("Game", "Navigation", value); }
        /// <summary>기본 플레이어 카메라 번호(기본값 2).</summary>
        public static int DefaultPlayerCamera { get => GetInt("Game", "DefaultPlayerCamera", 2); set => Set("Game", "DefaultPlayerCamera", value); }

        /// <summary>옵션 값을 실제 설정(사운드, 화면, 그래픽, 게임)에 반영한다.</summary>
        public static void Apply()
        {
            // Audio, screen, graphics, then scene objects; each step reads the options through
            // Ensure-backed getters.
            Ensure();
            ApplyAudio();
            ApplyScreen();
            ApplyGraphics();
            ApplyGame();
        }

        /// <summary>사운드 켬/끔 + 음량을 AudioLibrary에 풀고 스피커 배치를 적용한다.</summary>
        public static void ApplyAudio()
        {
            // The values are pushed into AudioLibrary first, and then its Apply and Save calls are
            // made on them.
            AudioLibrary.SoundOn = SoundEnable;
            AudioLibrary.MusicVolume = MusicVol;
            AudioLibrary.SfxVolume = FXSoundVol;
            AudioLibrary.EngineVolume = EngineVol;
            AudioLibrary.UiVolume = UISoundVol;
            AudioLibrary.ApplySoundOn();
            AudioLibrary.ApplyMusicVolume();
            AudioLibrary.SaveVolumes();
            ApplySpeakerMode();
        }

        /// <summary>스피커 배치 — AudioSettings.Reset이 오디오를 다시 시작하니 캐시를 비우고 배경음을 재시작한다.
        /// 배치를 바꾸지 않으면 건드리지 않는다.</summary>
        private static void ApplySpeakerMode()
        {
            // Unknown names give -1 and are skipped, as is batch mode.
            int spk = System.Array.IndexOf(SpeakerModes, SpeakerMode);
            if (spk >= 0 && !Application.isBatchMode)
            {
                var cfg = AudioSettings.GetConfiguration();
                // Reset restarts the audio system, so it is only called when the configured layout
                // differs.
                if (cfg.speakerMode != SpeakerUnity[spk])
                {
                    cfg.speakerMode = SpeakerUnity[spk];
                    // The cache is cleared and music restarted only when Reset reports success.
                    if (AudioSettings.Reset(cfg))
                    {
                        AudioLibrary.ClearCache();
                        AudioLibrary.RestartMusic();
                    }
                }
            }
        }

        public static void ApplyScreen()
        {
            // The editor window and batch runs are left alone.
            if (Application.isEditor || Application.isBatchMode) return;
            int w = ScreenWidth, h = ScreenHeight;
            FullScreenMode mode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // A stored size below 640×480 keeps the current size, but the fullscreen mode is still
            // applied.
            if (w < 640 || h < 480)
            {
                w = Screen.width;
                h = Screen.height;
            }
            // SetResolution is called only when size or mode differ, so repeated Apply calls do
            // not reset the window.
            if (Screen.width != w || Screen.height != h || Screen.fullScreenMode != mode)
                Screen.SetResolution(w, h, mode);
        }

        public static void ApplyGraphics()
        {
            int vg = VideoGradeSet;
            // Out-of-range levels, including -1, are ignored; the level is set first because
            // changing it resets antialiasing and shadows to that level's values, which the next
            // lines override.
            if (vg >= 0 && vg < QualitySettings.names.Length && QualitySettings.GetQualityLevel() != vg)
                QualitySettings.SetQualityLevel(vg, true);

            int aa = MultiSampling;
            // Snaps to the nearest lower supported sample count, e.g. 6 becomes 4, 1 becomes 0,
            // and 16 becomes 8.
            QualitySettings.antiAliasing = aa >= 8 ? 8 : aa >= 4 ? 4 : aa >= 2 ? 2 : 0;

            // Either object shadows or vehicle shadows of level 2 or more keep shadows on
            // globally.
            bool shadows = ShowObjectShadow != 0 || VehicleShadow >= 2;
            QualitySettings.shadows = shadows ? ShadowQuality.All : ShadowQuality.Disable;

            ApplyCarShadows();

            var cam = Camera.main;
            // Camera.main may be absent, for instance between scenes, so HDR is then skipped;
            // OptionsHost sets it again when the player car changes.
            if (cam) cam.allowHDR = Hdr != 0;
        }

        /// <summary>차량 그림자 단계가 2 이상이면 켜고, 아니면 장면의 모든 차량에서 그림자 캐스팅을 끈다.</summary>
        public static void ApplyCarShadows()
        {
            // Inactive cars are excluded, since OptionsHost handles cars that show up later.
            bool on = VehicleShadow >= 2;
            foreach (var car in UnityEngine.Object.FindObjectsByType<DriftCar>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                CarShadows(car.gameObject, on);
        }

        /// <summary>차량 하나에 차량 그림자 옵션을 반영한다(OptionsHost가 새 차량에도 건다). 끌 때는 렌더러에
        /// OptionShadowTag를 붙여 두고, 켤 때는 그 태그가 붙은 렌더러만 되돌린다.</summary>
        internal static void CarShadows(GameObject car, bool on)
        {
            // Inactive child renderers are included so a car hidden parts of the time is handled
            // as a whole.
            foreach (var r in car.GetComponentsInChildren<Renderer>(true))
            {
                // The tag marks renderers this option switched off, so turning shadows back on
                // restores only those and leaves renderers that were Off by design untouched.
                bool tagged = r.GetComponent<OptionShadowTag>();
                if (on && tagged)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    UnityEngine.Object.Destroy(r.GetComponent<OptionShadowTag>());
                }
                else if (!on && !tagged && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                {
                    r.gameObject.AddComponent<OptionShadowTag>();
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }

        public static void ApplyGame()
        {
            // Inactive minimaps are included, so a minimap shown later already has the right
            // rotation and marker setting.
            foreach (var m in UnityEngine.Object.FindObjectsByType<Minimap>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                m.SetRotate(RotateMinimap);
                m.ShowOtherUsers = ShowAnotherUserInMinimap;
            }
            // Makes sure the watcher object exists to apply options to objects created later.
            OptionsHost.Ensure();
        }

        /// <summary>장면 로드 뒤 옵션을 읽어 적용한다. 데이터가 아직 없으면 OptionsHost가 나중에 맡는다.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // 직전 판의 메모리 상태를 쓰지 않고 다시 읽는다.
            sections = null;
            // Clearing sections forces a fresh read; without game data the OptionsHost watcher
            // calls LoadAndApply once the data appears.
            if (DriftCityData.Files != null) LoadAndApply();
            else OptionsHost.Ensure();
        }

        public static void LoadAndApply()
        {
            // Load always rereads, unlike Ensure, so the current path's file, seed or defaults are
            // used.
            Load();
            Apply();
            // 첫 실행에는 곧바로 goption.ini를 만든다 — 그 사이에 꺼지면 다음 실행도 첫 실행으로 보인다.
            if (!File.Exists(FilePath))
                Save();
        }

        // 기본값 — 첫 실행 시드나 저장된 파일에 없는 키를 채운다.
        private static readonly (string section, string key, string value)[] defaults =
        {
            ("Graphic", "Fullscreen", "false"),
            ("Graphic", "MainUIType", "1"),
            ("Graphic", "ScreenWidth", "1024"),
            ("Graphic", "ScreenHeight", "768"),
            ("Graphic", "ColorDepth", "32"),
            ("Graphic", "DepthFormat", "16"),
            ("Graphic", "MultiSampling", "0"),
            ("Graphic", "ShadowQuality", "3"),
            ("Graphic", "CarDetail", "4"),
            ("Graphic", "EnvironmentDetail", "4"),
            ("Graphic", "EffectDetail", "4"),
            ("Graphic", "CarSpecular", "true"),
            ("Graphic", "FogEnable", "true"),
            ("Graphic", "MotionBlur", "false"),
            ("Graphic", "ShadowAffectCar", "true"),
            ("Graphic", "VehicleShadow", "3"),
            ("Graphic", "ShowObjectShadow", "1"),
            ("Graphic", "VisibleRange", "5"),
            ("Graphic", "CarTextureQuality", "4"),
            ("Graphic", "ObjectTextureQuality", "4"),
            ("Graphic", "TerrainTextureQuality", "4"),
            ("Graphic", "ObjectAnimation", "true"),
            ("Graphic", "BattleAnimation", "true"),
            ("Graphic", "ShowEffectMine", "true"),
            ("Graphic", "ShowEffectUsers", "true"),
            ("Graphic", "VideoGradeSet", "-1"),
            ("Graphic", "CustomVideoGrade", "false"),
            ("Graphic", "Hdr", "0"),
            ("Graphic", "ShadowRange", "1"),
            ("Graphic", "CarShader", "2"),
            ("Graphic", "ShadowMapType", "0"),
            ("Graphic", "EnvMapType", "1"),
            ("Graphic", "Occ", "0"),
            ("Graphic", "AniVisibleRange", "1"),
            ("Graphic", "DofType", "0"),
            ("Graphic", "FovType", "0"),

            ("Audio", "Enable", "true"),
            ("Audio", "MusicVol", "0.300"),
            ("Audio", "EngineVol", "0.800"),
            ("Audio", "FXSoundVol", "1.000"),
            ("Audio", "UISoundVol", "0.400"),
            ("Audio", "UseUserMP3", "false"),
            ("Audio", "RandomPlay", "false"),

            ("Game", "RotateMinimap", "false"),
            ("Game", "ShowDialogBallon", "true"),
            ("Game", "ShowInstanceMSG", "true"),
            ("Game", "ShowAnotherUserInMinimap", "true"),
            ("Game", "DenyParty", "false"),
            ("Game", "DenyInvite", "false"),
            ("Game", "PublicMyPos", "true"),
            ("Game", "DefaultPlayerCamera", "2"),
            ("Game", "FriendTeamNotify", "true"),
            ("Game", "StrainNotify", "true"),
            ("Game", "GhostBattleMode", "true"),
            ("Game", "ShowPassenger", "false"),
            ("Game", "Navigation", "true"),

            ("RoomMirror", "PosX", "500"),   // 재구현 전용 키
            ("RoomMirror", "PosY", "100"),

            ("Controller", "Use", "false"),
            ("Controller", "Index", "0"),
            ("Controller", "Type", "0"),
            ("Controller", "ButtonAccel", "1"),
            ("Controller", "ButtonBrake", "2"),
            ("Controller", "ButtonBooster", "3"),
            ("Controller", "ButtonDrift", "4"),
            ("Controller", "ButtonEnter", "5"),
            ("Controller", "ButtonESC", "6"),
            ("Controller", "ButtonSpace", "7"),
            ("Controller", "ButtonTab", "8"),
            ("Controller", "ButtonItem1", "9"),
            ("Controller", "ButtonItem2", "10"),
        };
    }

    /// <summary>차량 그림자 옵션이 그림자 캐스팅을 끈 렌더러에 붙는 표시.</summary>
    public sealed class OptionShadowTag : UnityEngine.MonoBehaviour { }
}
