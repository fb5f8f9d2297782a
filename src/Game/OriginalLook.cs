/*
 * Loads weather and light tables from the game's INI files on first use, caches them in static
 * fields, and turns them into Unity's main light, fog, ambient colour and global shader uniforms.
 * Apply sets scene state and then the uniforms through ApplyGlobals. ApplyGarage overwrites the
 * light uniforms with light.ini values, and GarageLighting swaps between the two sets around one
 * camera's render. A skydome model is built once, and its child renderers are shown or hidden by
 * the current weather name, while SkyFollow keeps it centred on the camera. OrosAmbience spawns
 * dust devils and tornadoes on raycast ground ahead of the camera and counts dust devils that
 * touch the player car.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Original light.ini/weather.ini look over Renderers.cs' Unity materials.</summary>
    public static class OriginalLook
    {
        /// <summary>
        /// Used as the fog end distance. Fog starts at ChaseFar * (1 - FogDepth), so FogDepth 0.7
        /// starts fog at 153.6 units and ends it at 512.
        /// </summary>
        public const float ChaseFar = 512f;
        /// <summary>
        /// One numbered weather.ini section. The colours come from dotted 0–255 triples scaled to
        /// 0–1 by Rgb.
        /// </summary>
        public sealed class Weather
        {
            public string Name;
            public float VisibleRange;
            public float FogDepth;
            public float ShadowDark, ShadowAffect;
            public float EnvStrength;
            public float RainRate;
            public bool Fog, LensFlare, Rain;
            public Color FogColor;
            public Color SkyColor;
            public LightDef Ground, Car;
        }
        /// <summary>
        /// Dir is a Unity-space unit vector built by Direction. The three colours are already
        /// multiplied by the INI intensity.
        /// </summary>
        public struct LightDef
        {
            public Vector3 Dir;
            public Color Ambient, Diffuse, Specular;
        }

        /// <summary>
        /// Stays null until Load runs, and that null is the load-once guard. After Load the list
        /// always has at least one entry.
        /// </summary>
        private static List<Weather> weathers;
        private static LightDef garageCar, garageCommon;
        private static Cubemap envCube;
        private static Texture2D rampVehicle, rampObject;
        /// <summary>
        /// The getter reads this field without calling Load, so it reports 0 before anything has
        /// loaded.
        /// </summary>
        private static int weatherIndex;

        /// <summary>
        /// The clamp keeps any stored index inside the list. Load guarantees a non-empty list, so
        /// Count - 1 is never negative.
        /// </summary>
        public static Weather Current { get { Load(); return weathers[Mathf.Clamp(weatherIndex, 0, weathers.Count - 1)]; } }
        public static int WeatherCount { get { Load(); return weathers.Count; } }
        public static int WeatherIndex
        {
            get => weatherIndex;
            set { Load(); weatherIndex = Mathf.Clamp(value, 0, weathers.Count - 1); }
        }
        /// <summary>
        /// The match is exact and case-sensitive. It returns the first of any duplicate names, or
        /// -1 when none match.
        /// </summary>
        public static int FindWeather(string name)
        {
            Load();
            return weathers.FindIndex(x => x.Name == name);
        }
        /// <summary>
        /// Repeats every hour by UTC minute: 0–19 cloud, 20–31 fine_sunset, 32–43 cloud, 44–47 fog,
        /// 48–53 heavy_rain, 54–59 cloud. For example, minute 45 gives "fog". A name that is absent
        /// from the table falls back to index 0.
        /// </summary>
        public static int ScheduledWeather(DateTime utc)
        {
            int minute = utc.Minute;
            int i = FindWeather(minute < 20 ? "cloud" : minute < 32 ? "fine_sunset"
                : minute < 44 ? "cloud" : minute < 48 ? "fog" : minute < 54 ? "heavy_rain" : "cloud");
            return i >= 0 ? i : 0;
        }
        /// <summary>
        /// Reads sections "1" through weathercnt and skips any numbered section that is missing.
        /// Key lookups use lowercase names because Ini lowercases every key. Garage lights are read
        /// last from light.ini.
        /// </summary>
        private static void Load()
        {
            if (weathers != null) return;
            weathers = new List<Weather>();
            var ini = Ini("init\\weather.ini");
            // The count goes through Num and is truncated to int, so "3.9" reads sections 1–3. A
            // missing section or key gives 0, and no weather is read.
            int n = ini.TryGetValue("WeatherInfo", out var info) && info.TryGetValue("weathercnt", out var cnt) ? (int)Num(cnt) : 0;
            for (int i = 1; i <= n; i++)
                if (ini.TryGetValue(i.ToString(), out var s))
                    weathers.Add(new Weather
                    {
                        Name = Get(s, "name", "cloud"), VisibleRange = Num(Get(s, "visible_range", "350")),
                        Fog = Get(s, "fogenable", "true").Trim().ToLowerInvariant() == "true",
                        LensFlare = Get(s, "lensflare", "false").Trim().ToLowerInvariant() == "true",
                        Rain = Get(s, "rainefx", "false").Trim().ToLowerInvariant() == "true",
                        RainRate = Num(Get(s, "rainrate", "0")), FogDepth = Num(Get(s, "fogdepth", "0.7")),
                        FogColor = Rgb(Get(s, "fogcolor", "176.216.222")), SkyColor = Rgb(Get(s, "skycolor", "100.100.150")),
                        ShadowDark = Num(Get(s, "shadowdark", "0.5")), ShadowAffect = Num(Get(s, "shadowaffect", "0.4")),
                        EnvStrength = Num(Get(s, "envmapstrength", "0.2")),
                        Ground = Light(s, "ground_"), Car = Light(s, "car_")
                    });
            // The built-in entry repeats the per-key defaults above, so the rest of the class can
            // assume at least one weather.
            if (weathers.Count == 0)
                weathers.Add(new Weather
                {
                    Name = "cloud", VisibleRange = 350, Fog = true, FogDepth = 0.7f,
                    FogColor = Rgb("176.216.222"), SkyColor = Rgb("100.100.150"), ShadowDark = 0.5f,
                    ShadowAffect = 0.4f, EnvStrength = 0.2f, Ground = Light(new(), "ground_"), Car = Light(new(), "car_")
                });
            var lights = Ini("init\\light.ini");
            // An empty prefix reads the plain keys altitude, direction, intensity and so on. A
            // missing section uses every default, including altitude 89, because the prefix is not
            // "ground_".
            garageCar = Light(lights.TryGetValue("CAR_LIGHT", out var c) ? c : new(), "");
            garageCommon = Light(lights.TryGetValue("COMMON_LIGHT", out var o) ? o : new(), "");
        }
        /// <summary>
        /// The prefix selects the key family, and default altitude is 40 for "ground_" and 89
        /// otherwise. Multiplying a Color by the intensity scales all four channels, alpha
        /// included. For example, intensity 2 turns ambient 128 into about 1.004 per channel.
        /// </summary>
        private static LightDef Light(Dictionary<string, string> s, string prefix)
        {
            float alt = Num(Get(s, prefix + "altitude", prefix == "ground_" ? "40" : "89"));
            float dir = Num(Get(s, prefix + "direction", "-45"));
            float i = Num(Get(s, prefix + "intensity", "1"));
            return new LightDef
            {
                Dir = Direction(alt, dir), Ambient = Rgb(Get(s, prefix + "ambient", "128.128.128")) * i,
                Diffuse = Rgb(Get(s, prefix + "diffuse", "170.170.230")) * i, Specular = Rgb(Get(s, prefix + "specular", "160.160.160")) * i
            };
        }
        /// <summary>
        /// Builds a vector from degrees in DirectX axes, then swaps y and z for Unity. Altitude 90
        /// gives (0,0,-1), which becomes (0,-1,0), straight down. Altitude 0 with direction 0 gives
        /// (1,0,0), which is unchanged.
        /// </summary>
        public static Vector3 Direction(float altitude, float direction)
        {
            float a = altitude * Mathf.Deg2Rad, d = direction * Mathf.Deg2Rad;
            var z = new Vector3(Mathf.Cos(d) * Mathf.Cos(a), -Mathf.Sin(d) * Mathf.Cos(a), -Mathf.Sin(a));
            return new Vector3(z.x, z.z, z.y).normalized; // DX -> Unity.
        }
        /// <summary>The scene's directional light, passing over point and spot lights such as
        /// headlights; null when there is none.</summary>
        public static Light Sun() =>
            Array.Find(UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None), x => x.type == LightType.Directional);
        /// <summary>Main light and fog; vehicle shader uniforms via ApplyGlobals.</summary>
        public static void Apply()
        {
            // Runs first so that Load has happened and the shader uniforms match the weather read
            // below.
            ApplyGlobals();
            var w = Current;
            var l = Sun();
            if (!l)
            {
                // A light created here is found again by Sun on later calls, so repeated Apply
                // calls reuse it.
                l = new GameObject("Sun").AddComponent<Light>();
                l.type = LightType.Directional;
            }
            // Points the light's forward along Ground.Dir, the direction light travels; a positive
            // altitude gives a downward vector.
            l.transform.rotation = Quaternion.LookRotation(w.Ground.Dir, Vector3.up);
            // The weather's light colours are not put on this light. They reach shaders through
            // the _DCGround and _DCCar uniforms set by ApplyGlobals.
            l.color = Color.white;
            l.intensity = 1f;
            l.shadows = LightShadows.Soft;
            l.shadowStrength = 1f; // global DCShadowAffect carries weather.ini shadowaffect.
            QualitySettings.shadowDistance = 150f;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = w.Ground.Ambient;
            RenderSettings.fog = w.Fog;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = w.FogColor;
            RenderSettings.fogEndDistance = ChaseFar;
            // FogDepth is clamped to 0–1, so 0 makes fog start at its end distance and 1 makes it
            // start at the camera.
            RenderSettings.fogStartDistance = ChaseFar * (1f - Mathf.Clamp01(w.FogDepth));
        }

        /// <summary>Global shader uniforms for the current weather.</summary>
        public static void ApplyGlobals()
        {
            Load();
            var w = Current;
            SetLights(w.Ground, w.Car);
            Shader.SetGlobalFloat("_DCShadowDark", w.ShadowDark);
            Shader.SetGlobalFloat("_DCShadowAffect", w.ShadowAffect);
            Shader.SetGlobalFloat("_DCEnvStrength", w.EnvStrength);
            Shader.SetGlobalFloat("_DCCarShader", 1f);
            // EnvCube returns null when no face textures load, and that null is what gets bound
            // here.
            Shader.SetGlobalTexture("_DCEnvCube", EnvCube());
            // The Unity null test also retries a ramp whose load failed or whose texture was
            // destroyed, on every call until it loads.
            if (!rampVehicle) { rampVehicle = Ramp("shader\\texture\\toonramp_vehicle.bmp"); }
            if (!rampObject) { rampObject = Ramp("shader\\texture\\toonramp_object.bmp"); }
            Shader.SetGlobalTexture("_DCToonRampVehicle", rampVehicle);
            Shader.SetGlobalTexture("_DCToonRampObject", rampObject);
        }
        /// <summary>
        /// The order matters. ApplyGlobals sets weather values and shared textures, and its Load
        /// fills the garage fields. Then the eight light uniforms are overwritten, using
        /// COMMON_LIGHT as ground and CAR_LIGHT as car, and shadow influence is switched off.
        /// </summary>
        public static void ApplyGarage()
        {
            ApplyGlobals();
            SetLights(garageCommon, garageCar);
            Shader.SetGlobalFloat("_DCShadowAffect", 0f);
        }
        private static void SetLights(LightDef ground, LightDef car)
        {
            Shader.SetGlobalVector("_DCGroundDir", ground.Dir);
            Shader.SetGlobalVector("_DCGroundAmb", ground.Ambient);
            Shader.SetGlobalVector("_DCGroundDiff", ground.Diffuse);
            Shader.SetGlobalVector("_DCGroundSpec", ground.Specular);
            Shader.SetGlobalVector("_DCCarDir", car.Dir);
            Shader.SetGlobalVector("_DCCarAmb", car.Ambient);
            Shader.SetGlobalVector("_DCCarDiff", car.Diffuse);
            Shader.SetGlobalVector("_DCCarSpec", car.Specular);
        }
        // Asset-owned original face order: left,right,front,back,up,down.
        private static Cubemap EnvCube()
        {
            // A failed build returns null without caching, so the next call tries the face
            // textures again.
            if (envCube) return envCube;
            var faces = new[]
            {
                (CubemapFace.PositiveX, "left"), (CubemapFace.NegativeX, "right"), (CubemapFace.PositiveY, "front"),
                (CubemapFace.NegativeY, "back"), (CubemapFace.PositiveZ, "up"), (CubemapFace.NegativeZ, "down")
            };
            var textures = new List<(CubemapFace Face, Texture2D Texture)>();
            int size = 0;
            foreach (var face in faces)
            {
                var t = TextureLibrary.Get($"vehicle\\texture\\{face.Item2}.dds", "vehicle\\texture");
                if (!t) continue;
                textures.Add((face.Item1, t));
                // The cube uses the widest face. Every face is blitted into a size × size target,
                // so smaller or non-square faces are stretched to fit.
                size = Mathf.Max(size, t.width);
            }
            if (size == 0) return null;
            envCube = new Cubemap(size, TextureFormat.RGBA32, false) { name = "Vehicle env cube" };
            // Blitting to a render texture and reading it back yields RGBA32 pixels for SetPixels
            // whatever the source format, whether compressed or not CPU-readable.
            var target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            var readback = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // The previously active render texture is restored after the loop, because ReadPixels
            // needs the target to be active.
            var old = RenderTexture.active;
            foreach (var (face, t) in textures)
            {
                Graphics.Blit(t, target);
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                readback.Apply();
                envCube.SetPixels(readback.GetPixels(), face);
            }
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(readback);
            envCube.Apply();
            return envCube;
        }
        private static Texture2D Ramp(string path)
        {
            // Clamp wrapping stops lookups at either end of the ramp from wrapping around to the
            // opposite end.
            var t = TextureLibrary.Get(path, "shader\\texture");
            if (t) { t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; }
            return t;
        }

        public static GameObject BuildSky()
        {
            // Returns null when the skydome file is absent. Callers such as ShowSky accept null.
            if (!DriftCityData.Files.Exists(@"effects\skydome.nif")) { return null; }
            var sky = new NifSceneBuilder().Load(@"effects\skydome.nif");
            sky.name = "Sky Dome";
            var sh = Shader.Find("DriftCity/Sky");
            foreach (var r in sky.GetComponentsInChildren<Renderer>(true))
            {
                // Without the sky shader, the model keeps its loaded materials and shadow
                // settings.
                if (sh)
                {
                    // Only the main texture carries over from the model's material to the new
                    // material.
                    var m = OwnedAssets.Track(sky, new Material(sh) { name = "sky " + r.name });
                    m.mainTexture = r.sharedMaterial.mainTexture;
                    r.sharedMaterial = m;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
            sky.AddComponent<SkyFollow>();
            ShowSky(sky);
            return sky;
        }
        public static void ShowSky(GameObject sky)
        {
            // Activates only renderers whose lowercased object name equals the sky name for the
            // current weather and deactivates all others. Call it again after WeatherIndex
            // changes.
            if (!sky) return;
            string want = SkyFor(Current.Name);
            foreach (var r in sky.GetComponentsInChildren<Renderer>(true))
                r.gameObject.SetActive(r.name.ToLowerInvariant() == want);
        }
        private static string SkyFor(string weather)
        {
            // Any weather not listed, including "cloud", uses the fine-cloud dome.
            switch (weather)
            {
                case "fog": return "skydom_fog";
                case "heavy_rain": return "skydom_rain";
                case "fine_sunset": return "skydom_sunset_cloud";
                default: return "skydom_fine_cloud";
            }
        }

        /// <summary>INI parser for original light/weather families.</summary>
        public static Dictionary<string, Dictionary<string, string>> Ini(string path)
        {
            // The result maps section name to key/value pairs. A missing file gives an empty map.
            var sections = new Dictionary<string, Dictionary<string, string>>();
            var fs = DriftCityData.Files;
            if (!fs.Exists(path)) return sections;
            byte[] b = fs.Read(path);
            // A UTF-16 little-endian byte-order mark selects Unicode decoding, and its two bytes
            // are skipped. Any other file is decoded as code page 949.
            string text = b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE
                ? System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2) : Cp949.Decode(b);
            Dictionary<string, string> current = null;
            // Splitting on '\n' leaves a trailing '\r', which the Trim below removes.
            foreach (var raw in text.Split('\n'))
            {
                string line = raw;
                // A ';' anywhere starts a comment, so no value can contain a semicolon.
                int semi = line.IndexOf(';'); if (semi >= 0) line = line.Substring(0, semi);
                if (line.TrimStart().StartsWith("//")) continue;
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line[0] == '[')
                {
                    int e = line.IndexOf(']');
                    // "[]" or a header without ']' yields the section name "". A repeated header
                    // replaces the earlier section's keys with a new, empty dictionary.
                    string name = e > 1 ? line.Substring(1, e - 1) : "";
                    sections[name] = current = new Dictionary<string, string>();
                }
                else
                {
                    int eq = line.IndexOf('=');
                    // Lines before the first header, lines without '=' and lines starting with '='
                    // are ignored. Keys are lowercased, and a repeated key keeps its last value.
                    if (eq > 0 && current != null)
                        current[line.Substring(0, eq).Trim().ToLowerInvariant()] = line.Substring(eq + 1).Trim();
                }
            }
            return sections;
        }
        /// <summary>
        /// An empty value counts as missing and yields the fallback.
        /// </summary>
        private static string Get(Dictionary<string, string> s, string key, string fallback)
            => s.TryGetValue(key, out var v) && v.Length > 0 ? v : fallback;
        /// <summary>
        /// Strips a trailing f, F or ';', so "0.5f" parses as 0.5. Invariant culture requires '.'
        /// as the decimal point, and unparsable text gives 0.
        /// </summary>
        public static float Num(string s)
        {
            s = s.Trim().TrimEnd('f', 'F', ';');
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }
        /// <summary>
        /// Splits on '.' or ':', so "176.216.222" gives 176/255, 216/255 and 222/255. A missing or
        /// bad part becomes 1, so "255:0" gives (1,0,1).
        /// </summary>
        private static Color Rgb(string s)
        {
            string[] p = s.Split(new[] { '.', ':' });
            float C(int i) => i < p.Length && float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v / 255f : 1f;
            return new Color(C(0), C(1), C(2), 1f);
        }
    }

    /// <summary>Recenters the skydome on the main camera.</summary>
    public sealed class SkyFollow : MonoBehaviour
    {
        /// <summary>
        /// Runs after Update, so the dome follows the camera's position for the same frame.
        /// </summary>
        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam) transform.position = cam.transform.position;
        }
    }

    /// <summary>Applies the garage light.ini lighting while this camera renders, then restores the weather lighting.</summary>
    [RequireComponent(typeof(Camera))]
    public sealed class GarageLighting : MonoBehaviour
    {
        /// <summary>
        /// Only shader uniforms are swapped. Fog, ambient and the main light set by Apply stay on
        /// their weather values for this camera.
        /// </summary>
        private void OnPreRender() => OriginalLook.ApplyGarage();
        private void OnPostRender() => OriginalLook.ApplyGlobals();
    }

    /// <summary>
    /// Oros-only ambient hazards: dust devils (up to 3, every 5s) and a tornado (every 15s) spawn
    /// on the ground ahead of the camera; a dust devil touching the player car counts as a hit.
    /// </summary>
    public sealed class OrosAmbience : MonoBehaviour
    {
        public const float DevilEvery = 5f, TornadoEvery = 15f;
        /// <summary>
        /// A devil spawns DevilAhead plus half the car speed in km/h ahead of the eye. At 100 km/h
        /// that is 200 units.
        /// </summary>
        public const float DevilAhead = 150f, TornadoAhead = 170f;
        public const float DevilSpread = 20f, TornadoSpread = 30f;
        /// <summary>
        /// Radius is scale × 0.63, which ranges from about 0.44 to 1.07 over the scale range.
        /// </summary>
        public const float RadiusPerScale = 0.63f;
        public const float MinScale = 0.7f, MaxScale = 1.7f;
        public const int MaxDevils = 3;
        /// <summary>
        /// The count is static and shared by every instance, and this class never resets it.
        /// </summary>
        public static int HitCount { get; private set; }

        /// <summary>
        /// Born is the Time.time at spawn. The effect sits one Radius above Ground, the raycast hit
        /// point.
        /// </summary>
        public sealed class Devil
        {
            public NifEffect Fx;
            public float Born, Radius;
            public Vector3 Ground;
            public bool Hit;
        }
        public IReadOnlyList<Devil> Devils => devils;

        private readonly List<Devil> devils = new List<Devil>();
        private NifEffect tornado;
        /// <summary>
        /// Each clock resets when its interval passes, even when no spawn follows because the cap
        /// is reached or the raycast misses.
        /// </summary>
        private float devilClock, tornadoClock;

        /// <summary>Attaches only in Oros.</summary>
        public static OrosAmbience Attach(GameObject host, string city)
            => city == "oros" && host ? host.AddComponent<OrosAmbience>() : null;

        private void Update()
        {
            var f = GameFlow.Instance;
            var car = f ? f.PlayerCar : null;
            var cam = Camera.main;
            // Tick is skipped during missions, in the parking lot, or without a car or camera, so
            // the clocks stop then too.
            if (!car || !cam || GameFlow.MissionActive || f.InParkingLot) { return; }
            Tick(car, cam.transform.position, cam.transform.forward, Time.deltaTime);
        }

        public void Tick(DriftCar car, Vector3 eye, Vector3 forward, float dt)
        {
            // The clocks advance before the early return below, so a camera pointing straight up
            // or down still counts time.
            devilClock += dt;
            tornadoClock += dt;
            // Destroyed effects are dropped first, so Collide and the loop below see only live
            // ones.
            devils.RemoveAll(d => !d.Fx);
            var flatFwd = forward; flatFwd.y = 0f;
            // A horizontal component under 0.01 cannot give a usable ground direction.
            if (flatFwd.sqrMagnitude < 1e-4f) { return; }
            flatFwd.Normalize();
            if (car) { Collide(car); }
            if (devilClock > DevilEvery)
            {
                devilClock = 0f;
                if (devils.Count < MaxDevils)
                    SpawnDevil(eye + flatFwd * (DevilAhead + (car ? car.SpeedKmh : 0f) * 0.5f));
            }
            if (tornadoClock > TornadoEvery)
            {
                tornadoClock = 0f;
                // A new tornado appears only once the previous tornado object is gone. Tornadoes
                // are never ended for distance here, and they are not collision-tested.
                if (!tornado)
                    tornado = SpawnTornado(eye + flatFwd * TornadoAhead);
            }
            for (int i = devils.Count - 1; i >= 0; i--)
            {
                var d = devils[i];
                // A devil ends when it is hit, or when it is at least 3 s old and 250 or more
                // units from the eye.
                if (d.Hit || (Time.time - d.Born >= 3f && (d.Fx.transform.position - eye).magnitude >= 250f))
                {
                    d.Fx.End();
                    devils.RemoveAt(i);
                }
            }
        }

        /// <summary>Marks each dust devil within its radius of the car's box collider as hit.</summary>
        private void Collide(DriftCar car)
        {
            var box = car.GetComponent<BoxCollider>();
            foreach (var d in devils)
            {
                if (d.Hit || !d.Fx) { continue; }
                var p = d.Fx.transform.position;
                // The distance is measured from the nearest point on the enabled box, which is
                // zero inside it, or from the car's pivot when there is no enabled box.
                float dist = ((box && box.enabled ? box.ClosestPoint(p) : car.transform.position) - p).magnitude;
                if (dist <= d.Radius)
                {
                    // Marking the devil stops it from counting twice, and Tick ends it in the same
                    // call.
                    d.Hit = true;
                    HitCount++;
                    GameEffects.At("bind_hit", p);
                }
            }
        }

        /// <summary>One dust devil on the ground near a point; scatter jitters the point by up to 20 units in x and z.</summary>
        public Devil SpawnDevil(Vector3 ahead, bool scatter = true)
        {
            // Returns null when the raycast finds no ground or the effect cannot be created, and
            // nothing is added then.
            if (!GroundAt(scatter ? ahead + new Vector3(UnityEngine.Random.Range(-20f, 20f), 0f, UnityEngine.Random.Range(-20f, 20f)) : ahead,
                out var ground)) { return null; }
            float s = UnityEngine.Random.Range(MinScale, MaxScale);
            float radius = s * RadiusPerScale;
            var fx = GameEffects.At("bind", ground + Vector3.up * radius, 0f);
            if (!fx) { return null; }
            fx.Duration = 0f;
            fx.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(-180f, 180f), 0f);
            fx.transform.localScale = Vector3.one * s;
            var d = new Devil { Fx = fx, Born = Time.time, Radius = radius, Ground = ground };
            devils.Add(d);
            return d;
        }

        private NifEffect SpawnTornado(Vector3 ahead)
        {
            // Jitters by up to 30 units, picks one of two effects at even odds and keeps the
            // result out of the devil list.
            if (!GroundAt(ahead + new Vector3(UnityEngine.Random.Range(-30f, 30f), 0f, UnityEngine.Random.Range(-30f, 30f)), out var ground))
                return null;
            var fx = GameEffects.At(UnityEngine.Random.value < 0.5f ? "tornado" : "tornado02", ground, 0f);
            if (!fx) { return null; }
            fx.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(-180f, 180f), 0f);
            fx.transform.localScale = Vector3.one * UnityEngine.Random.Range(MinScale, MaxScale);
            return fx;
        }

        private static bool GroundAt(Vector3 p, out Vector3 ground)
        {
            ground = p;
            // The ray starts 300 units above the point and travels 800 down, so it finds ground
            // from 300 above to 500 below. It hits all layers and ignores triggers. On a miss,
            // ground keeps the input point.
            if (!Physics.Raycast(new Vector3(p.x, p.y + 300f, p.z), Vector3.down, out var hit, 800f, ~0, QueryTriggerInteraction.Ignore))
                return false;
            ground = hit.point;
            return true;
        }
        private void OnDestroy()
        {
            // Ends every live effect so none outlives the component.
            foreach (var d in devils) { if (d.Fx) { d.Fx.End(); } }
            devils.Clear();
            if (tornado) { tornado.End(); }
        }
    }
}
