using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace DriftCity
{
    /// <summary>
    /// The sound service: one-shot effects, the background music and the volume settings.
    /// </summary>
    /// <remarks>
    /// Sounds live in the install's Data/Sound folder (data paths "sound\..."): effects are WAV
    /// files named without their extension ("sfx/SID_CLICK_YES"), music is MP3 ("bgm/x.mp3").
    /// WAV samples are read here. Of an MP3, NLayer reads the rate, channels and length: nothing
    /// here reads a music clip's samples, so none are decoded.
    /// </remarks>
    public static class AudioLibrary
    {
        // The remake's own keys; GameOptions copies the first three into goption.ini on its first
        // run, so the defaults below match its defaults.
        private const string SoundOnKey = "dc_sound_on";
        private const string MusicKey = "dc_music_volume";
        private const string SfxKey = "dc_sfx_volume";
        private const string EngineKey = "dc_engine_volume";
        private const string UiKey = "dc_ui_volume";

        // How long the old track takes to fade out when PlayMusic switches tracks.
        private const float FadeSeconds = 0.5f;
        // Effects playing at once; past this the one started longest ago gives way.
        private const int MaxVoices = 16;

        public static bool SoundOn { get; set; } = true;
        public static float MusicVolume { get; set; } = 0.3f;
        public static float SfxVolume { get; set; } = 1f;
        public static float EngineVolume { get; set; } = 0.8f;
        public static float UiVolume { get; set; } = 0.4f;

        /// <summary>The game track last asked for, kept while another channel has the speaker.</summary>
        public static string LastGameMusic { get; private set; }

        /// <summary>Raised with the track's relative path each time a track starts.</summary>
        public static event Action<string> MusicStarted;

        /// <summary>
        /// Asked before PlayMusic starts a game track; true keeps the current music (the car audio's
        /// own channel uses it).
        /// </summary>
        public static Func<string, bool> MusicIntercept;

        private static GameObject holder;
        private static AudioSource music;
        // Each effect plays on a source of its own, so overlapping effects don't cut one another
        // off and what is playing shows on the sources. Least recently started first.
        private static readonly List<AudioSource> voices = new List<AudioSource>();
        private static string currentTrack;
        private static bool paused, stopped;
        // PlayMusic's fade multiplier on the music volume.
        private static float fade = 1f;
        // Bumped on every music change, so an older pending fade sees it was overtaken and gives up.
        private static int request;
        // Missing sounds are cached as null too, so a sound that isn't there is looked up once.
        private static readonly Dictionary<string, AudioClip> clips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The sound folder on disk; empty before the data is mounted.</summary>
        public static string AudioRoot =>
            DriftCityData.Files == null ? "" : Path.Combine(DriftCityData.Files.Root, "Data", "Sound");

        public static AudioClip CurrentMusic => music ? music.clip : null;
        public static bool MusicPlaying => music && music.isPlaying;
        public static float MusicTime => music ? music.time : 0f;

        public static void PlaySfx(string name, float volume = 1f)
        {
            if (!SoundOn)
                return;
            var clip = Wav(name);
            if (!clip)
                return;
            var voice = Voice();
            voice.clip = clip;
            // Every effect sits under the effects volume; UI sounds pass the UI volume as their own
            // level on top of it.
            voice.volume = Mathf.Clamp01(volume) * Mathf.Clamp01(SfxVolume);
            voice.Play();
        }

        /// <summary>The clip of a WAV under the sound folder, or null when it is missing or unreadable.</summary>
        public static AudioClip Wav(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            // A clip destroyed with its world (not one cached as missing) is read again.
            if (clips.TryGetValue(name, out var cached) && (ReferenceEquals(cached, null) || cached))
                return cached;

            var files = DriftCityData.Files;
            // Before the data is mounted nothing is cached, so the sound is found once it is.
            if (files == null)
                return null;

            string path = DataPath(Path.HasExtension(name) ? name : name + ".wav");
            AudioClip clip = null;
            try
            {
                if (files.TryRead(path, out var data))
                    clip = ReadWav(name, data);
            }
            catch (Exception e)
            {
                Debug.LogWarning(path + ": " + e.Message);
            }
            clips[name] = clip;
            return clip;
        }

        /// <summary>
        /// Switches the music to a game track: the old one fades out on the host's coroutine first.
        /// </summary>
        public static void PlayMusic(MonoBehaviour host, string relative)
        {
            if (string.IsNullOrEmpty(relative))
                return;
            LastGameMusic = relative;
            if (MusicIntercept != null && MusicIntercept(relative))
                return;
            // Asking again for the track that is playing (each wave, each return to the lot) leaves
            // it running instead of restarting it, and calls off a switch still fading out.
            if (MusicPlaying && string.Equals(relative, currentTrack, StringComparison.OrdinalIgnoreCase))
            {
                CancelFade();
                return;
            }

            int id = ++request;
            // Nothing to fade, or nothing to run the fade on: the track starts at once.
            if (MusicPlaying && host && host.isActiveAndEnabled)
                host.StartCoroutine(FadeInto(id, relative));
            else
                Begin(relative);
        }

        /// <summary>
        /// Starts a track at once, past MusicIntercept: the car audio plays its own channel through
        /// here. The host only mirrors PlayMusic, since nothing is deferred.
        /// </summary>
        public static void PlayMusicNow(MonoBehaviour host, string relative)
        {
            if (string.IsNullOrEmpty(relative))
                return;
            // The player's own tracks ("../../BGM/...") are not game music to come back to.
            if (!relative.StartsWith("../"))
                LastGameMusic = relative;
            Begin(relative);
        }

        public static void PauseMusic()
        {
            // A pending switch is dropped, so the paused track stays the current one.
            CancelFade();
            if (!music)
                return;
            music.Pause();
            paused = true;
        }

        public static void ResumeMusic()
        {
            if (!music)
                return;
            music.UnPause();
            paused = false;
        }

        public static void StopMusic()
        {
            CancelFade();
            paused = false;
            stopped = true;
            if (music)
                music.Stop();
        }

        /// <summary>
        /// Starts the current track again after the audio system was reset, unless the player had
        /// paused or stopped it.
        /// </summary>
        public static void RestartMusic()
        {
            if (currentTrack != null && !paused && !stopped)
                Begin(currentTrack);
        }

        /// <summary>Drops the loaded clips, so the next use reads them again.</summary>
        public static void ClearCache() => clips.Clear();

        /// <summary>
        /// Sound off mutes everything heard, engines and ambience included, while the sources keep
        /// playing so that turning it back on resumes them.
        /// </summary>
        public static void ApplySoundOn() => AudioListener.volume = SoundOn ? 1f : 0f;

        public static void ApplyMusicVolume()
        {
            if (music)
                music.volume = Mathf.Clamp01(MusicVolume) * fade;
        }

        public static void LoadVolumes()
        {
            SoundOn = PlayerPrefs.GetInt(SoundOnKey, 1) == 1;
            MusicVolume = PlayerPrefs.GetFloat(MusicKey, 0.3f);
            SfxVolume = PlayerPrefs.GetFloat(SfxKey, 1f);
            EngineVolume = PlayerPrefs.GetFloat(EngineKey, 0.8f);
            UiVolume = PlayerPrefs.GetFloat(UiKey, 0.4f);
            ApplySoundOn();
            ApplyMusicVolume();
        }

        public static void SaveVolumes()
        {
            PlayerPrefs.SetInt(SoundOnKey, SoundOn ? 1 : 0);
            PlayerPrefs.SetFloat(MusicKey, MusicVolume);
            PlayerPrefs.SetFloat(SfxKey, SfxVolume);
            PlayerPrefs.SetFloat(EngineKey, EngineVolume);
            PlayerPrefs.SetFloat(UiKey, UiVolume);
            // Written at once, so a crash after an options change doesn't lose it.
            PlayerPrefs.Save();
        }

        // One object that outlives scene loads carries the music and the one-shot sources.
        private static void Ensure()
        {
            if (holder)
                return;
            // A new holder (the old one went with its world) starts with no music or effects.
            currentTrack = null;
            paused = stopped = false;
            voices.Clear();
            holder = new GameObject("Drift City Audio");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            music = holder.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.loop = true;
            music.spatialBlend = 0f;
            ApplyMusicVolume();
        }

        private static AudioSource Voice()
        {
            Ensure();
            var voice = voices.Find(v => !v.isPlaying);
            if (!voice && voices.Count < MaxVoices)
            {
                voice = holder.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 0f;
            }
            else if (!voice)
            {
                voice = voices[0];
            }
            voices.Remove(voice);
            voices.Add(voice);
            return voice;
        }

        private static IEnumerator FadeInto(int id, string relative)
        {
            // Real time, so a paused game (time scale 0) still switches.
            for (float t = 0f; t < FadeSeconds; t += Time.unscaledDeltaTime)
            {
                if (id != request)
                    yield break;
                fade = 1f - t / FadeSeconds;
                ApplyMusicVolume();
                yield return null;
            }
            if (id == request)
                Begin(relative);
        }

        private static void CancelFade()
        {
            request++;
            fade = 1f;
            ApplyMusicVolume();
        }

        private static void Begin(string relative)
        {
            Ensure();
            CancelFade();
            paused = stopped = false;
            currentTrack = relative;
            music.Stop();
            music.clip = LoadMusic(relative);
            if (!music.clip)
            {
                // The old track stays stopped: the scene asked for another one.
                Debug.LogWarning("music not found: " + relative);
                return;
            }
            music.Play();
            MusicStarted?.Invoke(relative);
        }

        private static AudioClip LoadMusic(string relative)
        {
            byte[] data = null;
            try
            {
                string root = AudioRoot;
                var files = DriftCityData.Files;
                // The player's own tracks ("../../BGM/...") sit beside the install, outside the
                // mounted data.
                if (relative.StartsWith("../"))
                {
                    string disk = Path.Combine(root, relative);
                    if (root.Length > 0 && File.Exists(disk))
                        data = File.ReadAllBytes(disk);
                }
                else if (files != null && files.TryRead(DataPath(relative), out var packed))
                {
                    data = packed;
                }
                return data != null ? ReadMp3(relative, data) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning(relative + ": " + e.Message);
                return null;
            }
        }

        private static string DataPath(string relative) => @"sound\" + relative.Replace('/', '\\');

        // PCM of 8 to 32 bits and 32-bit float; other codecs give null with a warning.
        private static AudioClip ReadWav(string name, byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            {
                Debug.LogWarning(name + ": not a WAV file");
                return null;
            }

            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= d.Length;)
            {
                string chunk = Encoding.ASCII.GetString(d, p, 4);
                int body = p + 8;
                // A chunk running past the end (a truncated file) is read as far as it goes.
                int size = (int)Math.Min(BitConverter.ToUInt32(d, p + 4), (uint)(d.Length - body));
                if (chunk == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE names the real format in the first bytes of its GUID.
                    if (format == 0xFFFE && size >= 26)
                        format = BitConverter.ToUInt16(d, body + 24);
                }
                else if (chunk == "data")
                {
                    int width = bits / 8;
                    bool pcm = format == 1 && width >= 1 && width <= 4, ieee = format == 3 && bits == 32;
                    if (!(pcm || ieee) || channels <= 0 || rate <= 0)
                    {
                        Debug.LogWarning($"{name}: unsupported WAV format {format} ({bits} bits)");
                        return null;
                    }
                    int frames = size / width / channels;
                    if (frames == 0)
                        return null;
                    var samples = new float[frames * channels];
                    for (int i = 0, o = body; i < samples.Length; i++, o += width)
                    {
                        samples[i] = ieee ? BitConverter.ToSingle(d, o)
                            // 8-bit PCM is unsigned around 128; wider PCM is signed.
                            : width == 1 ? (d[o] - 128) / 128f
                            : width == 2 ? BitConverter.ToInt16(d, o) / 32768f
                            : width == 3 ? (d[o] | d[o + 1] << 8 | (sbyte)d[o + 2] << 16) / 8388608f
                            : BitConverter.ToInt32(d, o) / 2147483648f;
                    }
                    var clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // Chunks are padded to an even length.
                p = body + size + (size & 1);
            }

            Debug.LogWarning(name + ": WAV without data");
            return null;
        }

        // A streamed clip with the MP3's rate, channels and length, as NLayer counts them over
        // its frames.
        private static AudioClip ReadMp3(string name, byte[] d)
        {
            try
            {
                using (var mp3 = new NLayer.MpegFile(new MemoryStream(d)))
                {
                    // Length counts the decoded float samples of all channels, in bytes.
                    long samples = mp3.Length / (mp3.Channels * sizeof(float));
                    if (samples > 0)
                        return AudioClip.Create(name, (int)Math.Min(samples, int.MaxValue), mp3.Channels, mp3.SampleRate, true);
                }
            }
            catch (Exception)
            {
                // Not an MPEG stream at all.
            }
            Debug.LogWarning(name + ": no MP3 frames");
            return null;
        }
    }
}
