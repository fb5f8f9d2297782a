/*
 * Attach adds the component to the world object and sets the scheduled weather index unless Frozen
 * is set, then calls Refresh. Update polls the schedule every two unscaled seconds and refreshes
 * only when the index changes. Refresh reapplies lighting, shows the sky, and turns precipitation
 * on or off. LateUpdate keeps the precipitation system 12 units above the main camera, so its 40
 * by 40 emission box follows the view.
 */
using DriftCity.Core;
using DriftCity.Net;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Keeps the scheduled weather applied to the scene and, when it rains outdoors, shows rain around the camera (snow instead during the Christmas event once a city's event is done).
    /// </summary>
    public sealed class WeatherClock : MonoBehaviour
    {
        public GameObject Sky;
        /// <summary>
        /// When true, precipitation is never shown, but lighting and sky are still applied.
        /// </summary>
        public bool Indoors;

        /// <summary>
        /// The single precipitation system, named "Rain" or "Snow"; StartRain tells which kind it
        /// is by that name.
        /// </summary>
        ParticleSystem rain;
        /// <summary>
        /// Kept in unscaled time, so the checks continue while the time scale is 0.
        /// </summary>
        float nextCheck;

        /// <summary>
        /// Static, so it is shared by every instance; while set, neither Attach nor Update touches
        /// the weather index.
        /// </summary>
        public static bool Frozen;

        public static WeatherClock Attach(GameObject world, GameObject sky, bool indoors = false)
        {
            var c = world.AddComponent<WeatherClock>();
            c.Sky = sky;
            c.Indoors = indoors;
            if (!Frozen)
                OriginalLook.WeatherIndex = OriginalLook.ScheduledWeather(ServerNotices.UtcNow);
            c.Refresh();
            return c;
        }

        void Update()
        {
            if (Time.unscaledTime < nextCheck)
                return;
            // The next check is scheduled before the Frozen test, so a frozen clock also waits two
            // seconds between checks.
            nextCheck = Time.unscaledTime + 2f;
            if (Frozen)
                return;
            int w = OriginalLook.ScheduledWeather(ServerNotices.UtcNow);
            // An unchanged index skips Refresh, so lighting is not rebuilt every two seconds.
            if (w == OriginalLook.WeatherIndex)
                return;
            OriginalLook.WeatherIndex = w;
            Refresh();
        }

        public void Refresh()
        {
            if (GameFlow.Instance)
                GameFlow.Instance.ReapplyLighting();
            else
                OriginalLook.Apply();
            OriginalLook.ShowSky(Sky);
            if (OriginalLook.Current.Rain && !Indoors)
                StartRain();
            else if (rain)
                rain.gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            // Skipped while no main camera exists.
            if (rain && rain.gameObject.activeSelf && Camera.main)
                rain.transform.position = Camera.main.transform.position + Vector3.up * 12f;
        }

        static ParticleSystem BuildSnow(Transform parent)
        {
            var tex = TextureLibrary.Get("effects/christ_snow.dds", "effects");
            var go = new GameObject("Snow");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 9f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            main.startColor = new Color(1f, 1f, 1f, 0.85f);
            // 500 per second for 9 seconds is about 4,500 live flakes, just under this cap.
            main.maxParticles = 5000;
            // World simulation keeps falling particles in place while the emitter follows the
            // camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            // At 1.4–2.2 units per second over 9 seconds, flakes drop about 12.6–19.8 units from
            // their start 12 units above the camera.
            vel.y = new ParticleSystem.MinMaxCurve(-2.2f, -1.4f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.3f;
            var emission = ps.emission;
            emission.rateOverTime = 500f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(40f, 1f, 40f);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.maxParticleSize = 0.02f;
            // Falls back to the sprite shader when the legacy particle shader is not found.
            var sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            var m = OwnedAssets.Track<Material>(go, new Material(sh) { name = "snow" });
            // When the texture is missing, the material stays untextured.
            if (tex)
                m.mainTexture = tex;
            pr.sharedMaterial = m;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        static ParticleSystem BuildRain(Transform parent)
        {
            var tex = TextureLibrary.Get("effects/rain_02.tga", "effects");
            var go = new GameObject("Rain");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 1.1f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.04f);
            main.startColor = new Color(0.78f, 0.82f, 0.9f, 0.35f);
            main.maxParticles = 4000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            // Over a 1.1-second lifetime, drops fall about 22–26 units from 12 above the camera.
            vel.y = new ParticleSystem.MinMaxCurve(-24f, -20f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            var emission = ps.emission;
            // The rate is at least 400 before the factor of 6, so at least 2,400 drops per second.
            // A RainRate of 1000 gives 6,000 per second, which the 4,000 cap limits.
            emission.rateOverTime = Mathf.Max(400f, OriginalLook.Current.RainRate) * 6f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(40f, 1f, 40f);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each drop as a streak whose length grows with its fall speed
            // through velocityScale.
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.05f;
            pr.lengthScale = 1f;
            pr.maxParticleSize = 0.004f;
            var sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            var m = OwnedAssets.Track<Material>(go, new Material(sh) { name = "rain" });
            if (tex)
                m.mainTexture = tex;
            pr.sharedMaterial = m;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        void StartRain()
        {
            // Snow replaces rain only during the Christmas season and once XmasCitiesDone is above
            // 0.
            bool snow = SeasonEvents.Is(EventSeason.Christmas) && SeasonEvents.XmasCitiesDone > 0;
            // When the season changes the kind needed, the old system is destroyed and rebuilt as
            // the other kind.
            if (rain && rain.name != (snow ? "Snow" : "Rain"))
            {
                Destroy(rain.gameObject);
                rain = null;
            }
            if (!rain)
                rain = snow ? BuildSnow(transform) : BuildRain(transform);
            if (rain)
                rain.gameObject.SetActive(true);
        }
    }
}
