/*
 * Loads a city's road data from the game file system and answers whether a point is on the road,
 * going the wrong way, or inside exclude, sand or water zones. Load reads the area map with its
 * floor mesh, the road network and three surface meshes; each is optional and stays null when
 * missing or unreadable. The result is stored in the shared Current, and For reuses it while the
 * city matches. Evaluate prefers the area map and falls back to the road network; OnRoad and
 * WrongWay wrap it.
 */
using System;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed class RoadMapQuery
    {
        public readonly string City;
        public RoadMap Areas;
        public HitMesh Floor;
        public RoadNetwork Roads;
        public HitMesh Exclude;
        public HitMesh Sand;
        public HitMesh Water;

        /// <summary>
        /// The most recent Load result; it is replaced even when nothing was found.
        /// </summary>
        public static RoadMapQuery Current { get; private set; }

        public bool HasRoads => Areas != null || Roads != null && Roads.Roads.Count > 0;
        public bool HasSurfaces => Sand != null || Water != null;

        private RoadMapQuery(string city)
        {
            City = city;
        }

        public static RoadMapQuery Load(string city)
        {
            var query = new RoadMapQuery(city);
            GameFileSystem fs = DriftCityData.Files;
            // With no file system or an empty city name, an empty query is still returned and
            // still becomes Current.
            if (fs != null && !string.IsNullOrEmpty(city))
            {
                // The floor mesh is read only when the area map exists, since only that branch of
                // Evaluate uses it.
                byte[] total = Read(city + "\\main\\total.hit");
                if (total != null)
                {
                    query.Areas = RoadMap.Parse(total);
                    byte[] floor = Read(city + "\\main\\floor_m.hit");
                    if (floor != null) query.Floor = HitMesh.Parse(floor, false);
                }
                byte[] tcs = Read(city + "\\" + city + ".tcs");
                if (tcs != null) query.Roads = RoadNetwork.Parse(tcs);

                query.Exclude = Surface("exclude");
                query.Sand = Surface("sand");
                query.Water = Surface("water");

                Debug.Log(string.Format("Drift City: road map for {0}: {1}{2} roads, zones{3}{4}{5}",
                    city,
                    query.Areas != null ? "AREACHECK " + query.Areas.Triangles.Length + " tris, " : "",
                    query.Roads?.Roads.Count ?? 0,
                    query.Exclude != null ? " exclude" : "",
                    query.Sand != null ? " sand" : "",
                    query.Water != null ? " water" : ""));
            }
            Current = query;
            return query;

            // A missing file or any read exception yields null, so each source is simply skipped.
            byte[] Read(string path)
            {
                try
                {
                    return fs.Exists(path) ? fs.Read(path) : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            HitMesh Surface(string name)
            {
                byte[] data = Read(city + "\\main\\" + name + ".hit");
                // Surface meshes parse with the flag set to true, while the floor mesh passes
                // false.
                return data == null ? null : HitMesh.Parse(data, true);
            }
        }

        public static RoadMapQuery For(string city)
        {
            if (Current == null || Current.City != city) return Load(city);
            return Current;
        }

        /// <summary>
        /// Sets the two flags by ref and returns 0 on the area-map path, 10 or 5 on the
        /// road-network path, and 10 with no data. On the network path, a flag that no branch
        /// assigns keeps the caller's value, such as wrongWay at a junction.
        /// </summary>
        public int Evaluate(Vector3 pos, Vector3 forward, ref bool wrongWay, ref bool offRoad)
        {
            float x = pos.x;
            float z = pos.z;
            float y = pos.y;
            var dir = new Vector2(forward.x, forward.z);
            // A near-vertical or zero forward vector falls back to +Z so the direction can be
            // normalised.
            if (dir.sqrMagnitude < 1e-08f) dir = Vector2.up;
            dir.Normalize();

            if (Areas != null)
            {
                wrongWay = false;
                offRoad = false;
                float height;
                // Codes 1 and 2 set wrong way false or true; 3 and 4 mean off road. Any other code
                // checks the floor mesh, where surface ids 2 and 3 count as off road and a missed
                // ray keeps 1.
                switch (Areas.Query(x, z, y, dir.x, dir.y, out height))
                {
                    case 1:
                        wrongWay = false;
                        break;
                    case 2:
                        wrongWay = true;
                        break;
                    case 3:
                    case 4:
                        wrongWay = false;
                        offRoad = true;
                        break;
                    default:
                        int surface = 1;
                        // The ray starts 5 units above the point so ground slightly above the car
                        // is still found.
                        if (Floor != null && Floor.RayDown(x, z, y + 5f, out height, out int hit))
                            surface = hit;
                        if (surface > 1 && surface < 4)
                        {
                            wrongWay = false;
                            offRoad = true;
                        }
                        break;
                }
                return 0;
            }

            if (Roads == null) return 10;

            RoadHit road = Roads.Query(x, z, y, dir.x, dir.y);
            if (!road.Found)
            {
                wrongWay = false;
                offRoad = true;
            }
            else if (road.Junction || road.Outside)
            {
                offRoad = false;
            }
            else
            {
                TcsRoad segment = Roads.Roads[road.Road];
                // Wrong way requires being on the left side and within the carriageway half-width;
                // off road starts at OffRoadDistance.
                wrongWay = !road.RightSide && road.Distance < segment.CarriagewayHalf;
                offRoad = road.Distance >= segment.OffRoadDistance;
            }
            // An exclude zone cancels off road, but never wrong way.
            if (offRoad && InExclude(pos)) offRoad = false;

            // Returns 5 only for a found, non-junction hit flagged Outside; every other case
            // returns 10.
            if (!road.Found || road.Junction || !road.Outside) return 10;
            return 5;
        }

        /// <summary>
        /// Both flags start false, so a branch that leaves one unset reads as on road and right
        /// way.
        /// </summary>
        public bool OnRoad(Vector3 pos, Vector3 forward)
        {
            bool wrongWay = false;
            bool offRoad = false;
            Evaluate(pos, forward, ref wrongWay, ref offRoad);
            return !offRoad;
        }

        public bool WrongWay(Vector3 pos, Vector3 forward)
        {
            bool wrongWay = false;
            bool offRoad = false;
            Evaluate(pos, forward, ref wrongWay, ref offRoad);
            return wrongWay;
        }

        public bool InExclude(Vector3 pos)
        {
            return Exclude != null && Exclude.Contains(pos.x, pos.z);
        }

        public bool InSand(Vector3 pos)
        {
            return Sand != null && Sand.Contains(pos.x, pos.z);
        }

        public bool InWater(Vector3 pos)
        {
            return Water != null && Water.Contains(pos.x, pos.z);
        }
    }
}
