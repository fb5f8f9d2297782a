/*
 * Builds a playable scene from the game's NIF files. Start calls BuildWorld with physics on: it
 * mounts the game data, replaces the previous World root, loads each track file under it, finds a
 * spawn point and assembles the player car. Start then points a ChaseCamera on the main camera at
 * that car. The track, start marker and car all sit under the one World object, so a rebuild
 * discards them together. The car gets a Rigidbody, a trimmed BoxCollider and one WheelCollider
 * per authored wheel hub, while tire NIFs stay purely visual; with physics off only the visuals
 * are built and Car stays null.
 */
using System;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity
{
    // Loads a track and a player car from the game's NIF files and frames the
    // camera on the car. Attach to an empty GameObject; needs the GameRoot
    // pointing at the game install.
    public sealed class OfflineBootstrap : MonoBehaviour
    {
        [Tooltip("Folder containing DriftCity.exe and the Data folder")]
        public string GameRoot = @"D:\Drift_City_Remastered_Alpha_08-2025\Drift City Remastered Alpha";

        /// <summary>
        /// Every entry is loaded under the same Track node; a file that throws is logged and
        /// skipped, so the others still load.
        /// </summary>
        public string[] TrackFiles = { @"cras\track23\terrain.nif" };

        // The first mesh inside this NIF marks the player start position.
        [Tooltip("NIF whose first mesh marks the start position")]
        public string StartMarkerFile = @"cras\track23\point.nif";

        public string CarBody = @"vehicle\player\pc_0000c_b01.nif";
        public string Tire = @"vehicle\player\wheel\tire_ply0001.nif";

        /// <summary>
        /// TireRadius is both the fit target for each tire mesh and the WheelCollider radius, so
        /// changing it moves the look and the contact height together.
        /// </summary>
        [Tooltip("Tire NIFs are authored small and scaled by the game at runtime; this is the target radius in meters")]
        public float TireRadius = 0.32f;
        /// <summary>
        /// Degrees about the world up axis, applied to the car root and passed on as its spawn
        /// rotation.
        /// </summary>
        public float StartYaw = 0f;

        public GameObject World { get; private set; }
        /// <summary>
        /// Null when the body NIF is missing or when the world was built without physics.
        /// </summary>
        public DriftCar Car { get; private set; }

        void Start()
        {
            BuildWorld(withPhysics: true);
            // The gameplay camera stays outside the reset-owned World so it
            // cannot be destroyed and rebuilt together with the scene.
            Camera cam = Camera.main;
            if (cam && Car)
            {
                // Reuses a ChaseCamera already on the camera instead of stacking a second one.
                if (!cam.TryGetComponent(out ChaseCamera chase))
                {
                    chase = cam.gameObject.AddComponent<ChaseCamera>();
                }

                chase.Target = Car.transform;
                cam.farClipPlane = 4000f; // track props extend hundreds of meters
            }
        }

        // Rebuilds the track and car visuals from the NIFs. Physics objects are
        // created only when withPhysics is set.
        public void BuildWorld(bool withPhysics)
        {
            // Mount runs on each rebuild with the current GameRoot, ahead of every NIF load and
            // every use of DriftCityData.Files below.
            DriftCityData.Mount(GameRoot);

            if (World)
            {
                // DestroyImmediate rather than Destroy: a deferred destroy would keep the old
                // track's colliders and renderers alive until the end of the frame, where the
                // start raycast could still hit them.
                DestroyImmediate(World);
            }

            World = new GameObject("Drift City World");
            GameObject track = new GameObject("Track");
            track.transform.SetParent(World.transform, false);

            // AddColliders follows withPhysics, so with physics off the start raycast has no track
            // colliders from this builder to land on.
            var builder = new NifSceneBuilder { AddColliders = withPhysics };
            foreach (string file in TrackFiles)
            {
                try
                {
                    builder.Load(file, track.transform);
                }
                catch (Exception e)
                {
                    Debug.LogError($"track {file}: {e.Message}");
                }
            }

            Vector3 start = FindStart(track);
            Car = BuildCar(start, Quaternion.Euler(0f, StartYaw, 0f), withPhysics);
            if (Car)
            {
                Car.transform.SetParent(World.transform, true);
            }
        }

        Vector3 FindStart(GameObject track)
        {
            Vector3 found = Vector3.zero;
            bool hasFound = false;

            // The start point is the bounds centre of the first Renderer under the marker NIF. The
            // marker is loaded under World and then hidden, so the next rebuild destroys it with
            // everything else.
            if (!string.IsNullOrEmpty(StartMarkerFile) && DriftCityData.Files.Exists(StartMarkerFile))
            {
                GameObject marker = new NifSceneBuilder().Load(StartMarkerFile, World.transform);
                Renderer markerRenderer = marker.GetComponentInChildren<Renderer>();
                if (markerRenderer)
                {
                    found = markerRenderer.bounds.center;
                    hasFound = true;
                }
                marker.SetActive(false);
            }

            // Without a marker, the centre of the union of all track renderer bounds is used; with
            // no renderers at all the point stays at the world origin.
            if (!hasFound)
            {
                Renderer[] rs = track.GetComponentsInChildren<Renderer>();
                if (rs.Length != 0)
                {
                    Bounds bounds = rs[0].bounds;
                    foreach (Renderer r in rs)
                    {
                        bounds.Encapsulate(r.bounds);
                    }

                    found = bounds.center;
                }
            }

            // Pushes this frame's transform changes into the physics scene, so the raycast sees
            // the colliders that were just loaded.
            Physics.SyncTransforms();
            // The ray starts 50 m above the candidate and reaches 500 m down, covering ground from
            // 50 m above to 450 m below it. For example, a candidate at y 3 with ground hit at y
            // 2.5 spawns at y 3.5 after the 1 m lift.
            if (Physics.Raycast(found + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 500f))
            {
                found = hit.point;
            }

            return found + Vector3.up * 1f;
        }

        DriftCar BuildCar(Vector3 position, Quaternion rotation, bool withPhysics)
        {
            GameFileSystem fs = DriftCityData.Files;
            // A missing body aborts the car, and Start then skips the camera hookup because Car is
            // null.
            if (!fs.Exists(CarBody))
            {
                Debug.LogError($"car body not found: {CarBody}");
                return null;
            }

            GameObject root = new GameObject("Player Car");
            root.transform.SetPositionAndRotation(position, rotation);

            GameObject body = new NifSceneBuilder().Load(CarBody, root.transform);

            // The car NIFs already carry four named wheel meshes in a "wheels"
            // node, so mount authored tires onto those hubs. WheelCollider
            // supplies the suspension; tire NIFs are cosmetic.
            GameObject[] authored = new GameObject[4];
            // Inactive children are searched too. Only objects named 1 to 4 whose direct parent is
            // named wheels count, mapped to slots 0 to 3; a later duplicate name overwrites an
            // earlier one.
            foreach (Transform child in body.GetComponentsInChildren<Transform>(true))
            {
                if (child.parent && child.parent.name == "wheels" &&
                    int.TryParse(child.name, out int n) && n >= 1 && n <= 4)
                {
                    authored[n - 1] = child.gameObject;
                }
            }

            Transform[] visuals = new Transform[4];
            float radius = TireRadius;
            for (int i = 0; i < 4; i++)
            {
                // A tire is mounted only on a hub that was found, and on none when the tire NIF is
                // absent, leaving that visual slot null.
                if (!authored[i] || !fs.Exists(Tire))
                {
                    continue;
                }
                GameObject tire = new NifSceneBuilder().Load(Tire, root.transform);
                tire.transform.position = authored[i].transform.position;
                // Slots 1 and 3 (wheels 2 and 4) get a 180 degree turn about the vertical axis
                // relative to the car; slots 0 and 2 keep the car's rotation.
                tire.transform.rotation = root.transform.rotation *
                    (i % 2 == 1 ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity);

                // Tire NIFs are authored small; the game scales them at runtime
                // to the wheel hub, so fit by bounds to the target radius.
                Renderer[] tr = tire.GetComponentsInChildren<Renderer>();
                if (tr.Length > 0)
                {
                    Bounds tb = tr[0].bounds;
                    foreach (Renderer t in tr) { tb.Encapsulate(t.bounds); }
                    // The radius is the larger of the vertical and depth half-extents of the
                    // world-space bounds. A mesh 0.16 tall has extent 0.08, giving scale 0.32 /
                    // 0.08 = 4; meshes under 0.01 are left unscaled to avoid a huge factor.
                    float meshRadius = Mathf.Max(tb.extents.y, tb.extents.z);
                    if (meshRadius > 0.01f)
                    {
                        tire.transform.localScale = Vector3.one * (TireRadius / meshRadius);
                    }
                }
                visuals[i] = tire.transform;
            }

            // Visuals only: the root is parented under World here and null is returned, so no
            // Rigidbody or wheel colliders are created.
            if (!withPhysics)
            {
                root.transform.SetParent(World.transform, true);
                return null;
            }

            // The Rigidbody is added before the WheelColliders, which need one on a parent to
            // simulate.
            Rigidbody rb = root.AddComponent<Rigidbody>();
            rb.mass = 1250f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // Only body renderers are measured, so the tires already mounted under the root do not
            // widen the collider.
            Renderer[] renderers = body.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                // Measured with the root unrotated so the bounds follow the car's own axes.
                root.transform.rotation = Quaternion.identity;
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers)
                {
                    bounds.Encapsulate(r.bounds);
                }

                BoxCollider box = root.AddComponent<BoxCollider>();
                Vector3 localCenter = root.transform.InverseTransformPoint(bounds.center);
                root.transform.rotation = rotation;
                box.center = localCenter + Vector3.up * 0.15f;
                // The box takes 90 percent of the body width and 95 percent of its length. Its
                // height is the body height minus 0.4 m with a 0.3 m floor, and it is raised 0.15
                // m. A body 1.4 m tall gives a 1.0 m box; one 0.6 m tall gives 0.3 m.
                box.size = new Vector3(bounds.size.x * 0.9f, Mathf.Max(0.3f, bounds.size.y - 0.4f), bounds.size.z * 0.95f);

                // The centre of mass keeps the body centre's x and z but sits a fixed 0.25 m above
                // the root origin, whatever the body height.
                rb.centerOfMass = new Vector3(localCenter.x, 0.25f, localCenter.z);
            }

            DriftCar car = root.AddComponent<DriftCar>();
            for (int i = 0; i < 4; i++)
            {
                // Colliders are made only for hubs that were found; other slots in Wheels and
                // WheelVisuals stay unset.
                if (!authored[i])
                {
                    continue;
                }
                GameObject col = new GameObject($"WheelCollider {i + 1}");
                col.transform.SetParent(root.transform, false);
                // Placed 0.15 m above the hub along the rotated root's up. The radius is
                // TireRadius, not the measured tire mesh.
                col.transform.position = authored[i].transform.position + root.transform.up * 0.15f;
                WheelCollider wc = col.AddComponent<WheelCollider>();
                wc.radius = radius;
                wc.suspensionDistance = 0.18f;
                wc.mass = 20f;
                JointSpring spring = wc.suspensionSpring;
                spring.spring = 38000f;
                spring.damper = 4200f;
                // targetPosition is a fraction of suspensionDistance, so the rest point sits 0.45
                // × 0.18 ≈ 0.08 m from full extension.
                spring.targetPosition = 0.45f;
                wc.suspensionSpring = spring;

                WheelFrictionCurve fwd = wc.forwardFriction;
                // Only forward stiffness changes; sideways friction keeps the collider's defaults.
                fwd.stiffness = 1.6f;
                wc.forwardFriction = fwd;

                car.Wheels[i] = wc;
                car.WheelVisuals[i] = visuals[i];
            }

            // The spawn pose handed over is the same one the root was placed with.
            car.SetSpawn(position, rotation);
            return car;
        }
    }
}
