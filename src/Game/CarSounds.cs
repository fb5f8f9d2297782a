/*
 * Drives the car's tyre-squeal and brake loops and plays boost and impact sounds, reading speed,
 * slip, handbrake, braking, boost and wheel contact from DriftCar. Two looping sources start
 * silent and are faded every frame toward a target volume scaled by the global effects volume; a
 * third source plays one-shots. Impacts pick a clip by speed tier and by what was hit.
 */
using UnityEngine;

namespace DriftCity.Game
{
    // Skid loop tracks slip and handbrake, brake loop tracks braking, plus boost and
    // impact one-shots.
    [RequireComponent(typeof(DriftCar))]
    public sealed class CarSounds : MonoBehaviour
    {
        DriftCar car;
        Rigidbody body;
        AudioSource skid, brake, oneShots;
        bool wasBoosting;
        float lastHit;

        void Start()
        {
            car = GetComponent<DriftCar>();
            body = GetComponent<Rigidbody>();
            // Looping sources play from the start at volume 0, so they only need fading, never
            // starting.
            skid = Loop("sfx/SID_DRIFT");
            brake = Loop("sfx/SID_BRAKE");
            oneShots = gameObject.AddComponent<AudioSource>();
            oneShots.spatialBlend = 0; oneShots.playOnAwake = false;
        }

        AudioSource Loop(string clip)
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = AudioLibrary.Wav(clip); src.loop = true; src.spatialBlend = 0;
            src.volume = 0; src.playOnAwake = false;
            if (src.clip) src.Play();
            return src;
        }

        bool Grounded()
        {
            // Any single wheel touching the ground counts as grounded.
            foreach (var w in car.Wheels) if (w && w.isGrounded) return true;
            return false;
        }

        void Update()
        {
            if (!car || !body) return;
            var vol = AudioLibrary.SfxVolume;
            float kmh = car.SpeedKmh;
            bool grounded = Grounded();

            // Skid volume rises from 0 at 10 degrees of slip to full at 35 (22.5 degrees gives
            // 0.5), and only when grounded above 20 km/h.
            float target = grounded && kmh > 20 ? Mathf.InverseLerp(10, 35, car.SlipAngle) : 0;
            // A handbrake at speed keeps the skid at least at 0.6 even without slip.
            if (car.Handbrake && grounded && kmh > 25) target = Mathf.Max(target, 0.6f);
            // 6 volume units per second: reaching 0.42 from silence takes about 0.07 seconds.
            Fade(skid, target * 0.7f * vol, 6);
            // Pitch goes from 0.9 at 20 km/h to 1.15 at 160 km/h; 90 km/h gives 1.025.
            if (skid) skid.pitch = Mathf.Lerp(0.9f, 1.15f, Mathf.InverseLerp(20, 160, kmh));
            Fade(brake, car.Braking && grounded && kmh > 30 ? 0.5f * vol : 0, 8);

            // The turbo sound plays once on the frame boost starts, not for as long as it lasts.
            if (car.Boosting && !wasBoosting && oneShots)
                oneShots.PlayOneShot(AudioLibrary.Wav("sfx/SID_TURBO_USE"), 0.8f * vol);
            wasBoosting = car.Boosting;
        }

        static void Fade(AudioSource src, float target, float rate)
        {
            if (!src) return;
            src.volume = Mathf.MoveTowards(src.volume, target, rate * Time.deltaTime);
        }

        void OnCollisionEnter(Collision c)
        {
            float speed = c.relativeVelocity.magnitude;
            // Hits below 4 m/s, or within 0.15 seconds of the last played hit, are ignored, so one
            // crash making several contacts gives one sound.
            if (speed < 4f || Time.time - lastHit < 0.15f || !oneShots) return;
            lastHit = Time.time;
            // 12 m/s is tier 2 and plays at 12/20 = 0.6 of effects volume; from 20 m/s up the
            // volume is full.
            int tier = speed > 18 ? 3 : speed > 9 ? 2 : 1;
            var traffic = c.collider.GetComponentInParent<TrafficCar>();
            // Traffic whose object name starts with "HUV" gets its own clip set; anything that is
            // not traffic uses building or fringe clips by tier.
            string clip = traffic
                ? (traffic.name.StartsWith("HUV") ? $"sfx/SID_HIT_HUV{tier}" : $"sfx/SID_HIT_TRAFFIC{tier}")
                : tier == 3 ? "sfx/SID_HIT_BUILDING" : tier == 2 ? "sfx/SID_HIT_FRINGE_M" : "sfx/SID_HIT_FRINGE_S";
            oneShots.PlayOneShot(AudioLibrary.Wav(clip), Mathf.Clamp01(speed / 20) * AudioLibrary.SfxVolume);
        }
    }
}
