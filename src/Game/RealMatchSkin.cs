/*
 * Replaces a car's look with the real-match vehicle. It hides the host car's renderers and lights,
 * builds a separate visual from the VehicleInfo as a child, and animates that visual each frame
 * from the host's state. Apply and Remove are the entry points. Build records everything it
 * switches off in hidden, dimmed and the host flame state, so Restore can undo it; OnDestroy also
 * calls Restore. LateUpdate places the skin tires from the local DriftCar's wheel visuals, or
 * otherwise spins them from speed, and mirrors braking, reversing and boosting into the skin's
 * lamps and flames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed class RealMatchSkin : MonoBehaviour
    {
        private GameObject skin;
        private Transform[] skinTires;
        private Vector3[] skinLocal;
        private Quaternion[] skinOffset;
        private Vector3[] carRest;
        private float spin;
        private DriftCar car;
        private DriftCity.Net.RemoteCar remote;
        private Rigidbody body;
        private GameObject skinTail;
        private GameObject skinReverse;
        private BoosterFlames skinFlames;
        private BoosterFlames hostFlames;
        private bool lampBrake;
        private bool lampReverse;
        private bool flamesOn;
        private bool hostFlamesWereOn;
        private float lastSpeed;
        /// <summary>
        /// Holds only the renderers this component turned off, so Restore leaves alone any that
        /// were already hidden.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<Light> dimmed = new List<Light>();
        /// <summary>
        /// Placeholder until Build copies the vehicle's tire radius; divides speed to get wheel
        /// spin.
        /// </summary>
        private float radius = 0.32f;

        public int Slot { get; private set; }
        public GameObject Skin => skin;
        public bool BrakeLampOn => skinTail && skinTail.activeSelf;
        public bool ReverseLampOn => skinReverse && skinReverse.activeSelf;
        public bool FlamesOn => flamesOn;
        public BoosterFlames SkinFlames => skinFlames;
        public BoosterFlames HostFlames => hostFlames;

        /// <summary>
        /// Returns the existing component untouched when it already shows a skin for this slot.
        /// Otherwise it undoes any old skin and rebuilds on the same component. Returns null when
        /// the car is missing or Pvp supplies no vehicle.
        /// </summary>
        public static RealMatchSkin Apply(GameObject car, int slot)
        {
            if (!car) return null;
            VehicleInfo duel = Pvp.RealMatchCar();
            if (duel == null) return null;

            RealMatchSkin existing = car.GetComponent<RealMatchSkin>();
            if (existing && existing.skin && existing.Slot == slot) return existing;
            if (existing) existing.Restore();

            RealMatchSkin target = existing ? existing : car.AddComponent<RealMatchSkin>();
            target.Build(duel, slot);
            return target;
        }

        /// <summary>
        /// Restores before destroying; the Restore that OnDestroy then runs finds cleared lists and
        /// a null skin, so nothing is undone twice.
        /// </summary>
        public static void Remove(GameObject car)
        {
            if (!car) return;
            RealMatchSkin existing = car.GetComponent<RealMatchSkin>();
            if (!existing) return;
            existing.Restore();
            Destroy(existing);
        }

        private void Build(VehicleInfo duel, int slot)
        {
            Slot = slot;
            car = GetComponent<DriftCar>();
            remote = GetComponent<DriftCity.Net.RemoteCar>();
            body = GetComponent<Rigidbody>();

            // Particle, trail and line renderers stay visible so effects keep showing under the
            // skin.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (!r.forceRenderingOff && !(r is ParticleSystemRenderer) &&
                    !(r is TrailRenderer) && !(r is LineRenderer))
                {
                    r.forceRenderingOff = true;
                    hidden.Add(r);
                }
            }
            foreach (Light l in GetComponentsInChildren<Light>(true))
            {
                if (l.enabled)
                {
                    l.enabled = false;
                    dimmed.Add(l);
                }
            }

            Transform root = transform;
            // Built at the host pose, then reparented and given an identity local transform so it
            // sits exactly on the host origin.
            skin = CarFactory.BuildVisual(duel, null, root.position, root.rotation,
                                          out Transform[] _, out Transform[] tires);
            skin.name = "Real Match Skin";
            skin.transform.SetParent(root, true);
            skin.transform.localPosition = Vector3.zero;
            skin.transform.localRotation = Quaternion.identity;
            skin.transform.localScale = Vector3.one;
            CarPaint.ApplyRealMatch(skin, duel, Pvp.RealMatchLookFor(slot));

            // The skin takes the host's layer, and its colliders are disabled so it adds no
            // physics to the host.
            foreach (Transform t in skin.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = gameObject.layer;
            foreach (Collider c in skin.GetComponentsInChildren<Collider>(true))
                c.enabled = false;

            // The skin's own light logic is switched off because UpdateLampsAndFlames toggles the
            // lamp objects directly.
            CarLights lights = skin.GetComponent<CarLights>();
            if (lights) lights.enabled = false;

            // Only the first object with each name is used as the brake or reverse lamp.
            foreach (Transform t in skin.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "tail_light" && !skinTail)
                    skinTail = t.gameObject;
                else if (t.name == "reversing_light" && !skinReverse)
                    skinReverse = t.gameObject;
            }

            skinFlames = skin.GetComponent<BoosterFlames>();
            if (skinFlames) skinFlames.enabled = false;

            // The host's flame state is remembered for Restore before its flames are hidden.
            hostFlames = GetComponent<BoosterFlames>();
            if (hostFlames)
            {
                hostFlamesWereOn = hostFlames.enabled;
                hostFlames.enabled = false;
                foreach (GameObject flame in hostFlames.Flames)
                    if (flame) flame.SetActive(false);
            }

            lampBrake = lampReverse = flamesOn = false;
            radius = duel.TireRadius;
            skinTires = tires;
            skinLocal = new Vector3[4];
            skinOffset = new Quaternion[4];
            carRest = new Vector3[4];
            // For each tire this records its pose relative to the car root. carRest is the host
            // wheel's rest position, used later to measure suspension lift, or the skin tire's
            // position when there is no host wheel.
            for (int w = 0; w < 4; w++)
            {
                if (!tires[w]) continue;
                skinLocal[w] = root.InverseTransformPoint(tires[w].position);
                skinOffset[w] = Quaternion.Inverse(root.rotation) * tires[w].rotation;
                Transform wheel = car ? car.WheelVisuals[w] : null;
                carRest[w] = wheel ? root.InverseTransformPoint(wheel.position) : skinLocal[w];
            }
        }

        private void LateUpdate()
        {
            if (!skin || skinTires == null) return;

            Transform root = transform;
            // Speed in m/s: the local car reads its rigidbody; a remote car converts its km/h
            // value; anything else counts as stopped.
            float speed = car
                ? (body ? body.linearVelocity.magnitude : 0f)
                : (remote ? remote.SpeedKmh / 3.6f : 0f);
            UpdateLampsAndFlames(speed);

            // Rolling angle in degrees, kept under 360: at 10 m/s with radius 0.32, it advances
            // about 1790° per second.
            spin = (spin + speed / Mathf.Max(0.1f, radius) * Mathf.Rad2Deg * Time.deltaTime) % 360f;
            for (int w = 0; w < 4; w++)
            {
                Transform tire = skinTires[w];
                if (!tire) continue;
                Transform wheel = car ? car.WheelVisuals[w] : null;
                if (wheel)
                {
                    // Strips the host wheel's visual offset and applies the skin's. The height
                    // change of the host wheel from rest, clamped to ±0.25, raises the skin tire
                    // for suspension.
                    Quaternion rot = wheel.rotation * Quaternion.Inverse(car.WheelVisualOffsets[w]);
                    float lift = Mathf.Clamp(root.InverseTransformPoint(wheel.position).y - carRest[w].y, -0.25f, 0.25f);
                    tire.SetPositionAndRotation(root.TransformPoint(skinLocal[w] + Vector3.up * lift),
                                                rot * skinOffset[w]);
                }
                else
                {
                    tire.SetPositionAndRotation(root.TransformPoint(skinLocal[w]),
                        root.rotation * Quaternion.AngleAxis(spin, Vector3.right) * skinOffset[w]);
                }
            }
        }

        private void UpdateLampsAndFlames(float speed)
        {
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            // A remote car counts as braking when it slows by more than 4 m/s² while above 1 m/s:
            // with dt 0.02, a drop of over 0.08 m/s in one frame.
            bool brake = car ? car.Braking : speed < lastSpeed - 4f * dt && speed > 1f;
            // Reverse is detected only for a local car with a rigidbody, when its velocity along
            // forward is below −0.5.
            bool reverse = car && body && Vector3.Dot(body.linearVelocity, transform.forward) < -0.5f;
            lastSpeed = speed;

            // Lamps and flames are touched only when their state changes.
            if (brake != lampBrake)
            {
                lampBrake = brake;
                if (skinTail) skinTail.SetActive(brake);
            }
            if (reverse != lampReverse)
            {
                lampReverse = reverse;
                if (skinReverse) skinReverse.SetActive(reverse);
            }

            bool boosting = car ? car.Boosting : remote && remote.Boosting;
            if (boosting != flamesOn)
            {
                flamesOn = boosting;
                if (skinFlames)
                    foreach (GameObject flame in skinFlames.Flames)
                        if (flame) flame.SetActive(boosting);
            }

            // Host flames are switched off again every frame in case something re-enables them
            // while the skin is shown.
            if (hostFlames && hostFlames.enabled)
            {
                hostFlames.enabled = false;
                foreach (GameObject flame in hostFlames.Flames)
                    if (flame) flame.SetActive(false);
            }
        }

        private void Restore()
        {
            // Re-enables host flames if they were on before Build or were switched on since; it
            // never turns them off.
            if (hostFlames)
                hostFlames.enabled = hostFlamesWereOn || hostFlames.enabled;
            hostFlames = null;
            skinFlames = null;
            skinTail = skinReverse = null;

            foreach (Renderer r in hidden)
                if (r) r.forceRenderingOff = false;
            hidden.Clear();

            foreach (Light l in dimmed)
                if (l) l.enabled = true;
            dimmed.Clear();

            if (skin) Destroy(skin);
            skin = null;
            skinTires = null;
        }

        private void OnDestroy()
        {
            Restore();
        }
    }
}
