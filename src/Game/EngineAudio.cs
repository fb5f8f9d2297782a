/*
 * Blends two looping engine samples, idle and mid, according to the car's RPM, and keeps a static
 * table of engine sample numbers per vehicle read once from sfx/car.ini. Start creates both audio
 * sources from EngineNumber's samples, and Update moves their volume and pitch toward targets set
 * by RPM each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DriftCity.Core;

namespace DriftCity.Game
{
    /// <summary>
    /// Engine loops crossfaded on RPM. The engine sample number of each car
    /// comes from the "low" key of its [carN] section in sfx/car.ini.
    /// </summary>
    [RequireComponent(typeof(DriftCar))]
    public sealed class EngineAudio : MonoBehaviour
    {
        public int EngineNumber = 1;
        private AudioSource idle, mid;
        private DriftCar car;
        /// <summary>
        /// Filled on the first lookup and kept afterwards; a missing file leaves it empty, so every
        /// lookup returns 1.
        /// </summary>
        private static Dictionary<string, int> engineByCar;

        /// <returns>The engine sample number for a vehicle id, 1 if unknown.</returns>
        public static int LookupEngine(int vehicleId)
        {
            if (engineByCar == null)
            {
                engineByCar = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                string path = Path.Combine(AudioLibrary.AudioRoot, "sfx", "car.ini");
                if (File.Exists(path))
                {
                    string section = null;
                    foreach (string raw in Cp949.Decode(File.ReadAllBytes(path)).Split('\n'))
                    {
                        string line = raw.Trim();
                        // Section names are the bracket contents, such as car12; any line starting
                        // with "low" inside a section sets that section's number, and a later line
                        // overwrites an earlier one.
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                        else if (section != null && line.StartsWith("low", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] kv = line.Split('=');
                            int n;
                            if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out n)) engineByCar[section] = n;
                        }
                    }
                }
            }
            int engine;
            return engineByCar.TryGetValue("car" + vehicleId, out engine) ? engine : 1;
        }

        void Start()
        {
            car = GetComponent<DriftCar>();
            // Falls back to sample 1 when this engine's clip can't be found.
            idle = MakeSource(AudioLibrary.Wav("engine/idle" + EngineNumber) ?? AudioLibrary.Wav("engine/idle1"));
            mid = MakeSource(AudioLibrary.Wav("engine/mid" + EngineNumber) ?? AudioLibrary.Wav("engine/mid1"));
        }

        AudioSource MakeSource(AudioClip clip)
        {
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.clip = clip; s.loop = true; s.spatialBlend = 0.6f;
            // Sources start silent so Update fades them in.
            s.volume = 0f; s.dopplerLevel = 0f;
            if (clip) s.Play();
            return s;
        }

        void Update()
        {
            if (!car) return;
            // Maps 800 RPM to 0 and 7000 RPM to 1. At 3900 RPM t is 0.5, which gives idle 0.4 and
            // mid 0.54 times the volume setting, with pitches 1.1 and 1.15.
            float t = Mathf.Clamp01((car.Rpm - 800f) / 6200f);
            float volume = AudioLibrary.EngineVolume;
            // Lerping by eight times the frame time eases each volume toward its target instead of
            // jumping to it.
            idle.volume = Mathf.Lerp(idle.volume, (1f - t) * 0.8f * volume, Time.deltaTime * 8f);
            mid.volume = Mathf.Lerp(mid.volume, Mathf.Clamp01(t * 1.2f) * 0.9f * volume, Time.deltaTime * 8f);
            idle.pitch = 0.9f + t * 0.4f;
            mid.pitch = 0.75f + t * 0.8f;
        }
    }
}
