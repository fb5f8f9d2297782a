/*
 * Works out how many traffic cars a PvP race gets and runs them as one seeded field that every
 * client can rebuild. PvpTraffic reads a count table per city and track and picks a density from
 * the map flags. PvpPathTraffic.Start loads the timed paths, and Schedule fixes each car's path,
 * offset, speed and model from a single Rng seed. Update then places the cars from the clock each
 * frame and gives bodies only to cars near the player. PathCar is that body: Update hands it a
 * target, FixedUpdate moves it kinematically, and a hard hit makes it a dynamic rigidbody for four
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    // pvptrafficnum.dat: [cityIndex][trackIndex][density][driver]. Parsed once; a missing file
    // leaves the table empty and Count falls back to a count derived from the density.
    public static class PvpTraffic
    {
        /// <summary>
        /// These bit flags are tested against a map's flags in DensityFor. Normal wins over Jam
        /// when both are set, and Idle on its own gives density 0.
        /// </summary>
        public const int MapTrafficIdle = 4;
        public const int MapTrafficNormal = 8;
        public const int MapTrafficJam = 16;

        /// <summary>
        /// Cache of the parsed table, keyed by (city &lt;&lt; 16) | track, with each value holding
        /// three rows of 32 counts. Load fills it on first use, and a table assigned here
        /// beforehand is used as it is.
        /// </summary>
        public static Dictionary<int, int[][]> Table;

        /// <summary>
        /// The first token of a header line is ignored, and the next two tokens are the city and
        /// the track. A header that does not parse is dropped, and the lines after it are read as
        /// headers until one parses. A repeated city and track replaces the earlier entry.
        /// </summary>
        public static Dictionary<int, int[][]> Parse(string text)
        {
            var rows = new Dictionary<int, int[][]>();

            // current is the block being filled, and density counts the rows it has received so
            // far; at 3 the next line is read as a header again.
            int[][] current = null;
            int density = 0;

            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                // A blank line gives no tokens, so it is skipped and does not count as a row.
                string[] parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                if (current == null || density == 3)
                {
                    // Header line with city and track index, then three rows of up to 32 counts.
                    if (parts.Length < 3 ||
                        !int.TryParse(parts[1], out int city) ||
                        !int.TryParse(parts[2], out int track))
                    {
                        current = null;
                        continue;
                    }

                    // The arrays are new, so any column past a row's last token stays 0.
                    current = new int[3][] { new int[32], new int[32], new int[32] };
                    rows[(city << 16) | track] = current;
                    density = 0;
                    continue;
                }

                // The first token of a count row is skipped and at most 32 counts follow, so a row
                // of 40 tokens stores tokens 1 to 32. A token that is not an integer ends the row
                // and leaves the rest at 0, but the row still counts towards the three.
                for (int driver = 1; driver < parts.Length && driver - 1 < 32; driver++)
                {
                    if (!int.TryParse(parts[driver], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                        break;
                    current[density][driver - 1] = count;
                }
                density++;
            }

            return rows;
        }

        private static Dictionary<int, int[][]> Load()
        {
            if (Table != null) return Table;
            GameFileSystem files = DriftCityData.Files;
            // With no file system or no file, an empty table is cached. Count then always uses its
            // density fallback, and the file is not looked for again.
            Table = files != null && files.Exists("data\\pvptrafficnum.dat")
                ? Parse(System.Text.Encoding.ASCII.GetString(files.Read("data\\pvptrafficnum.dat")))
                : new Dictionary<int, int[][]>();
            return Table;
        }

        // No traffic flag -> random 0..2; normal -> 1; jam -> 2; otherwise 0.
        public static int DensityFor(int mapFlags, Func<int> rand = null) =>
            (mapFlags & (MapTrafficIdle | MapTrafficNormal | MapTrafficJam)) == 0
                ? (rand != null ? rand() : UnityEngine.Random.Range(0, 3)) % 3
                : (mapFlags & MapTrafficNormal) != 0 ? 1 : (mapFlags & MapTrafficJam) != 0 ? 2 : 0;

        public static int Count(int city, int track, int drivers, int density, Dictionary<int, int[][]> table = null)
        {
            // City index 0 gets no traffic at all, before any table lookup.
            if (city == 0) return 0;
            if (table == null) table = Load();
            // A track missing from the table gets (density + 1) * 100, so density 2 gives 300.
            if (!table.TryGetValue((city << 16) | track, out int[][] rows))
                return (density + 1) * 100;

            if (drivers < 0)
                drivers = 0;
            // Rows run the opposite way to density: density 0 reads row 2, 1 reads row 1, and 2
            // reads row 0. The double modulo keeps other values in range, so density 3 reads row
            // 2. drivers & 31 wraps large counts, so 33 drivers reads column 1.
            return rows[((2 - density) % 3 + 3) % 3][drivers & 31];
        }

        public static int CountFor(int city, int track, int drivers, int mapFlags, int seed)
        {
            // XOR with a constant starts a different stream from Schedule's Rng(seed). The draw is
            // only used when the map has no traffic flag. Masking to 0..32767 keeps the modulo in
            // DensityFor non-negative, and the same seed gives every client the same density.
            var rng = new PvpPathTraffic.Rng(seed ^ 0x5EED);
            return Count(city, track, drivers, DensityFor(mapFlags, () => (int)(rng.Next() & 32767)));
        }
    }

    // Seeded public traffic for a PvP course. The bundled traffic bodies follow timed paths, so one
    // seed draws the same field for every driver instead of letting each client invent its own cars.
    public sealed class PvpPathTraffic : MonoBehaviour
    {
        /// <summary>
        /// A xorshift generator with 32-bit state. The same seed gives the same sequence on every
        /// client, which the shared traffic field depends on.
        /// </summary>
        public struct Rng
        {
            private uint s;

            public Rng(int seed)
            {
                s = unchecked((uint)seed * 0x9E3779B1U ^ 0x9E3779B9U);
                // A zero state would make xorshift return 0 forever, so it is replaced with 1.
                if (s == 0) s = 1;
            }

            public uint Next()
            {
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                return s;
            }

            /// <summary>
            /// Takes the low 24 bits and divides by 2^24, giving a float in [0, 1) with no
            /// rounding.
            /// </summary>
            public float Value() => (Next() & 0xFFFFFF) / 16777216f;
            /// <summary>
            /// Returns 0 when n &lt;= 0; otherwise it reduces the next value modulo n.
            /// </summary>
            public int Range(int n) => n <= 0 ? 0 : (int)(Next() % (uint)n);
        }

        /// <summary>
        /// Converts between metres and the units of path Duration. Schedule divides speeds by it,
        /// Update multiplies them back for PathCar, and Position divides EdgeMetres by it.
        /// </summary>
        public const float KeyMetres = 27.7778f;
        /// <summary>
        /// Distance from the anchor within which a car may get a body. Update compares it squared.
        /// </summary>
        public float ShowRadius = 420f;
        public float EdgeMetres = 25f;   // Cars near either path end stay hidden while they wrap.
        public int MaxBodies = 48;       // Virtual cars beyond this stay parameterised but bodiless.

        /// <summary>
        /// The single running instance: Start destroys the previous one and OnDestroy clears it.
        /// </summary>
        public static PvpPathTraffic Active { get; private set; }
        public int Seed { get; private set; }
        public string File { get; private set; }

        public readonly List<TimedPath> Paths = new List<TimedPath>();
        public readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// Optional shared time source. When it is set, Now uses it instead of the time since
        /// Start.
        /// </summary>
        public Func<float> Clock;

        private TrafficSystem traffic;
        private Transform root;
        private float startedAt;

        /// <summary>
        /// Track 3 gives a name ending in _03.chpath, after the city's index from CityMapInfo.
        /// </summary>
        public static string PathFile(string city, int track) =>
            $"{city}\\path\\pvp_map{CityMapInfo.CityIndex(city)}_{track:00}.chpath";

        /// <summary>
        /// A 17/31 hash over the room id, the lowercased track name and the driver count, wrapping
        /// on overflow. Clients with the same three inputs get the same seed, and 0 is mapped to 1.
        /// </summary>
        public static int SeedFor(int roomId, string track, int drivers)
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + roomId;
                string s = (track ?? "").ToLowerInvariant();
                for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
                h = h * 31 + drivers;
                return h == 0 ? 1 : h;
            }
        }

        public static PvpPathTraffic Start(TrafficSystem traffic, string city, int track, int count, int seed,
                                           Func<float> clock = null)
        {
            // The previous instance is destroyed even when this call then returns null for a
            // missing traffic system, a count of zero or less, a missing path file or no usable
            // path.
            if (Active) Destroy(Active.gameObject);
            GameFileSystem files = DriftCityData.Files;
            string file = PathFile(city, track);
            if (!traffic || count <= 0 || files == null || !files.Exists(file)) return null;

            // Keep only paths with at least two keys and a usable duration.
            var paths = ChPathFile.Parse(files.Read(file)).FindAll(p => p.T.Length >= 2 && p.Duration > 1f);
            if (paths.Count == 0) return null;

            var go = new GameObject("PvP Path Traffic");
            go.transform.SetParent(traffic.transform.parent, false);
            var self = go.AddComponent<PvpPathTraffic>();
            // traffic, Seed and Paths must be set before Schedule, which reads all three.
            self.traffic = traffic;
            self.root = go.transform;
            self.Seed = seed;
            self.File = file;
            self.Paths.AddRange(paths);
            self.Clock = clock;
            // Sets time zero for Now when no Clock is given.
            self.startedAt = Time.time;
            self.Schedule(count);
            Active = self;
            Debug.Log($"Drift City: PvP traffic {count} cars on {paths.Count} paths of {file} (seed {seed})");
            return self;
        }

        // Spread the cars over all paths by length, each with a seeded offset, speed and model.
        private void Schedule(int count)
        {
            // The draw order is part of the result. One speed per path is drawn first, then for
            // each car a path pick, an offset and a model. Changing the order or number of draws
            // changes the field on every client.
            var rng = new Rng(Seed);
            float[] speed = new float[Paths.Count];
            float length = 0;
            for (int i = 0; i < Paths.Count; i++)
            {
                // Each path gets one speed between 45 and 75 km/h, converted to m/s and then to
                // key units per second. Every car on that path shares it.
                speed[i] = (45 + 30 * rng.Value()) / 3.6f / KeyMetres;
                length += Paths[i].Duration;
            }

            // The model count is at least 1, so Range never sees 0 and every car gets model 0 when
            // there are no templates.
            int models = traffic ? Mathf.Max(1, traffic.TemplateCount) : 1;
            for (int n = 0; n < count; n++)
            {
                // Picks a path with a chance in proportion to its Duration. With durations 10 and
                // 30 and d = 25, path 0 is skipped leaving 15, and path 1 is chosen. The loop
                // stops at the last path, so rounding cannot run past the list.
                float d = rng.Value() * length;
                int p = 0;
                while (p < Paths.Count - 1 && d > Paths[p].Duration)
                {
                    d -= Paths[p].Duration;
                    p++;
                }

                Slots.Add(new Slot { Path = p, Offset = rng.Value() * Paths[p].Duration,
                                     Speed = speed[p], Model = rng.Range(models) });
            }
        }

        public float Now => Clock != null ? Clock() : Time.time - startedAt;

        /// <summary>
        /// Wraps the offset plus the distance travelled into the path's Duration; a negative t
        /// counts as 0. Returns false near either end: 25 metres is about 0.9 key units, so on a
        /// path of Duration 60 the car shows only while d is between 0.9 and 59.1.
        /// </summary>
        public bool Position(int i, float t, out Vector3 pos, out Vector3 fwd)
        {
            Slot slot = Slots[i];
            TimedPath p = Paths[slot.Path];
            float duration = p.Duration;
            float d = (slot.Offset + slot.Speed * Mathf.Max(0, t)) % duration;
            pos = DriftCityData.ToUnity(p.Sample(d, out var w));
            fwd = DriftCityData.ToUnity(w);

            float edge = EdgeMetres / KeyMetres;
            return d > edge && d < duration - edge;
        }

        private void Update()
        {
            if (!traffic) { Destroy(gameObject); return; }

            // The anchor is the player, or else the main camera, or else the origin.
            Vector3 anchor = traffic.Player ? traffic.Player.position
                : Camera.main ? Camera.main.transform.position : Vector3.zero;
            float now = Now;
            float r2 = ShowRadius * ShowRadius;
            int visible = 0;

            for (int i = 0; i < Slots.Count; i++)
            {
                Slot slot = Slots[i];
                // The MaxBodies check comes last, so it only limits cars already in range. When
                // more cars than that are in range, slots earlier in the list get the bodies.
                bool inside = Position(i, now, out Vector3 pos, out Vector3 fwd)
                              && (pos - anchor).sqrMagnitude < r2 && visible < MaxBodies;
                if (inside) visible++;

                // Cars that are out of range but Wrecked stay active so they can finish their
                // crash.
                if (!inside)
                {
                    // Do not Destroy: slots keep their body over the whole race.
                    if (slot.Car && slot.Car.gameObject.activeSelf && !slot.Car.Wrecked)
                        slot.Car.gameObject.SetActive(false);
                    continue;
                }

                if (!slot.Car)
                {
                    // A body is made from the slot's template the first time the car is in range.
                    // If the template is missing, the slot stays bodiless and is tried again next
                    // frame.
                    GameObject body = traffic.TemplateAt(slot.Model);
                    if (!body) continue;
                    GameObject car = Instantiate(body, root);
                    car.name = "PvP Traffic " + body.name;
                    car.SetActive(true);
                    slot.Car = car.AddComponent<PathCar>();
                    slot.Car.Setup(pos, fwd, slot.Speed * KeyMetres);
                }
                else if (!slot.Car.gameObject.activeSelf)
                {
                    // Entering range should not reuse a stale physics pose for a frame.
                    slot.Car.gameObject.SetActive(true);
                    slot.Car.Teleport(pos, fwd);
                }
                // This only updates the target; PathCar moves towards it in FixedUpdate.
                slot.Car.Target(pos, fwd, slot.Speed * KeyMetres);
            }
        }

        private void OnDestroy() { if (Active == this) Active = null; }

        /// <summary>
        /// Path indexes Paths and Model indexes the traffic templates. Offset is in key units and
        /// Speed in key units per second. Car stays null until the car first comes into range.
        /// </summary>
        public sealed class Slot
        {
            public int Path;
            public int Model;
            public float Offset;
            public float Speed;
            public PathCar Car;
        }
    }

    // A kinematic traffic body that follows its path target and turns dynamic for a while after a hard hit.
    public sealed class PathCar : MonoBehaviour
    {
        /// <summary>
        /// pos, fwd and speed hold the latest target. wreck counts down the seconds of dynamic
        /// tumbling, and placed holds FixedUpdate off until the first Teleport.
        /// </summary>
        private Rigidbody rb;
        private TrafficRig rig;
        private Vector3 fwd = Vector3.forward;
        private Quaternion heading = Quaternion.identity;
        private Vector3 pos;
        private float speed;
        private float wreck;
        private bool placed;

        public bool Wrecked => wreck > 0f;

        /// <summary>
        /// Teleport needs the rig made here, so Setup must run before it.
        /// </summary>
        public void Setup(Vector3 p, Vector3 f, float metresPerSecond)
        {
            rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.mass = 1500;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            // The bodies can be different models, so fit the collider to the instantiated renderers.
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            // With no renderers these defaults set the rig corners, and no collider is added.
            Vector3 size = new Vector3(2.0f, 1.6f, 4.6f), center = Vector3.up * 0.8f;
            if (renderers.Length > 0)
            {
                Bounds b = renderers[0].bounds;
                foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
                BoxCollider col = gameObject.AddComponent<BoxCollider>();
                // Renderer bounds are in world space: the center is converted to local space,
                // while the world size is used as the box size.
                col.center = center = transform.InverseTransformPoint(b.center);
                col.size = size = b.size;
            }

            // Reuse the body's rig, or add one whose corners match the fitted box.
            rig = GetComponent<TrafficRig>();
            if (!rig)
            {
                rig = gameObject.AddComponent<TrafficRig>();
                rig.CornersFromBox(center, size);
            }

            Teleport(p, f);
            speed = metresPerSecond;
        }

        /// <summary>
        /// Ends any wreck and makes the body kinematic again. It resets the rig and uses a Follow
        /// with zero time to get the exact pose. It then writes that pose to both the transform and
        /// the rigidbody directly, instead of moving there over time.
        /// </summary>
        public void Teleport(Vector3 p, Vector3 f)
        {
            pos = p;
            fwd = Flat(f);
            heading = Quaternion.LookRotation(fwd, Vector3.up);
            wreck = 0;
            if (rb) rb.isKinematic = true;
            rig.ResetAt(p, fwd, heading);
            rig.Follow(p, fwd, heading, 0, 0, true, out var pNow, out var rNow);
            transform.SetPositionAndRotation(pNow, rNow);
            if (rb) { rb.position = pNow; rb.rotation = rNow; }
            placed = true;
        }

        /// <summary>
        /// Only stores the target. FixedUpdate applies it, and while wrecked, the last stored
        /// target is where the car snaps back to.
        /// </summary>
        public void Target(Vector3 p, Vector3 f, float metresPerSecond)
        {
            pos = p;
            fwd = Flat(f);
            speed = metresPerSecond;
        }

        /// <summary>
        /// Drops the vertical part; a nearly zero vector falls back to world forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        private void FixedUpdate()
        {
            if (!placed || !rb) return;
            if (wreck > 0)
            {
                wreck -= Time.fixedDeltaTime;
                if (wreck <= 0) Teleport(pos, fwd); // done tumbling: snap home and resume
                return;
            }

            // Eases the heading towards the path direction. At a 0.02 s fixed step it turns 16
            // percent of the remaining angle per step.
            heading = Quaternion.Slerp(heading, Quaternion.LookRotation(fwd, Vector3.up), 8 * Time.fixedDeltaTime);
            rig.Follow(pos, fwd, heading, speed, Time.fixedDeltaTime, true,
                       out var next, out var rotation);
            // MovePosition and MoveRotation move the kinematic body and keep its contacts with
            // other bodies.
            rb.MovePosition(next);
            rb.MoveRotation(rotation);
        }

        private void OnCollisionEnter(Collision c)
        {
            // A hard hit turns it into an ordinary dynamic actor, which is the only crash where it can be
            // nudged. Gentle scrapes keep the cheap kinematic contacts.
            if (wreck > 0 || !c.rigidbody || c.rigidbody.isKinematic || c.relativeVelocity.magnitude <= 9f)
                return;

            // The car starts moving along its facing at path speed. It takes the negated contact
            // impulse at the first contact point and stays dynamic for 4 seconds of FixedUpdate.
            rb.isKinematic = false;
            rb.linearVelocity = transform.forward * speed;
            rb.AddForceAtPosition(-c.impulse, c.GetContact(0).point, ForceMode.Impulse);
            wreck = 4f;
        }
    }
}
