// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener, AudioSettings and their
// enums. State only: nothing is heard. Clips hold their sample data; a playing source follows
// the (unscaled) game clock so that isPlaying ends when a non-looping clip has run its length.

using System;

namespace UnityEngine
{
    public enum AudioSpeakerMode
    {
        Mono = 1,
        Stereo = 2,
        Quad = 3,
        Surround = 4,
        Mode5point1 = 5,
        Mode7point1 = 6,
        Prologic = 7
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public sealed class AudioSettings
    {
        static AudioConfiguration config = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo,
            dspBufferSize = 1024,
            sampleRate = 48000,
            numRealVoices = 32,
            numVirtualVoices = 512
        };

        AudioSettings()
        {
        }

        public static AudioConfiguration GetConfiguration() => config;

        /// <summary>Restarts the (silent) audio system with the new settings.</summary>
        public static bool Reset(AudioConfiguration config)
        {
            AudioSettings.config = config;
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0)
                throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0)
                throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0)
                throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Writes interleaved samples starting at a sample frame.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples)
                return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, this.data.Length - start);
            Array.Copy(data, 0, this.data, start, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples)
                return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, this.data.Length - start);
            Array.Copy(this.data, start, data, 0, n);
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        /// <summary>Master volume of everything heard.</summary>
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        float vol = 1f;
        bool playing;
        bool paused;
        // Unscaled game time at which the clip position was 0 (while playing), or the position
        // held while paused/stopped.
        float startedAt;
        float heldTime;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float volume
        {
            get => vol;
            set => vol = Mathf.Clamp01(value);
        }

        float Now => Time.unscaledTime;

        float ClipSeconds => clip != null ? clip.length : 0f;

        float Elapsed => playing && !paused ? (Now - startedAt) * Mathf.Abs(pitch) : heldTime;

        /// <summary>True while a clip is playing: not paused, and a non-looping clip not yet over.</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || paused || clip == null)
                    return false;
                if (loop)
                    return true;
                if (Elapsed < ClipSeconds)
                    return true;
                playing = false;
                heldTime = 0f;
                return false;
            }
        }

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time
        {
            get
            {
                float len = ClipSeconds;
                if (len <= 0f)
                    return 0f;
                float t = Elapsed;
                return loop ? t % len : Mathf.Min(t, len);
            }
            set
            {
                float t = Mathf.Max(0f, value);
                heldTime = t;
                startedAt = Now - t / Mathf.Max(1e-6f, Mathf.Abs(pitch));
            }
        }

        public void Play()
        {
            if (clip == null)
                return;
            // Play restarts from the position set through time (0 after a Stop).
            playing = true;
            paused = false;
            startedAt = Now - heldTime / Mathf.Max(1e-6f, Mathf.Abs(pitch));
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            heldTime = 0f;
        }

        public void Pause()
        {
            if (!playing || paused)
                return;
            heldTime = Elapsed;
            paused = true;
        }

        public void UnPause()
        {
            if (!paused)
                return;
            paused = false;
            startedAt = Now - heldTime / Mathf.Max(1e-6f, Mathf.Abs(pitch));
        }

        /// <summary>Fire-and-forget playback; it doesn't change the source's own clip or state.</summary>
        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // Nothing is heard, and a one-shot leaves the source's own clip and state alone.
        }
    }
}
