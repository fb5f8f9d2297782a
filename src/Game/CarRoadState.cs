/*
 * Each physics step works out whether the car is driving the wrong way, off the road, or in sand
 * or water, and what surface each of its four wheels is on, using the road map of the current city
 * session. The map object is swapped and all flags are reset when the city changes, and reset when
 * no city is loaded. The map's Evaluate call returns how many following steps to skip, which
 * throttles the sampling.
 */
using UnityEngine;

namespace DriftCity.Game
{
    // Samples the city's road map on fixed steps, skipping as many steps as the map asks.
    [DisallowMultipleComponent]
    public sealed class CarRoadState : MonoBehaviour
    {
        DriftCar car;
        RoadMapQuery map;
        int wait;

        public bool WrongWay { get; private set; }
        public bool OffRoad { get; private set; }
        public bool Sand { get; private set; }
        public bool Water { get; private set; }
        public bool SlowSurface => OffRoad || Sand || Water;
        public readonly RoadSurface[] Wheels = new RoadSurface[4];
        public bool HasRoads => map != null && map.HasRoads;
        public RoadMapQuery Map => map;

        void Start() => car = GetComponent<DriftCar>();

        void FixedUpdate()
        {
            var session = CitySession.Current;
            var city = session ? session.City : null;
            if (string.IsNullOrEmpty(city)) { Clear(); return; }
            // A new city resets the skip counter so the new map is sampled immediately.
            if (map == null || map.City != city) { map = RoadMapQuery.For(city); wait = 0; Clear(); }
            if (wait > 0) { wait--; return; }

            var p = transform.position;
            bool wrong = WrongWay, off = OffRoad;
            // The flags go in by reference, so Evaluate can keep or change the previous values;
            // its return value is the number of following steps to skip.
            wait = map.Evaluate(p, transform.forward, ref wrong, ref off);
            WrongWay = wrong; OffRoad = off;
            // Sand and water are only sampled here when the map has no Areas; otherwise these
            // flags are not updated in this method.
            if (map.Areas == null) { Sand = map.InSand(p); Water = map.InWater(p); }
            for (int i = 0; i < 4; i++)
            {
                // A wheel with no visual transform is sampled at the car's own position.
                var w = car && car.WheelVisuals[i] ? car.WheelVisuals[i].position : p;
                Wheels[i] = SurfaceAt(w);
            }
        }

        public RoadSurface SurfaceAt(Vector3 p)
        {
            if (map == null) return RoadSurface.Road;
            // Sand is checked before water, so a point in both reports sand; with no map loaded,
            // everything counts as road.
            return map.InSand(p) ? RoadSurface.Sand : map.InWater(p) ? RoadSurface.Water : RoadSurface.Road;
        }

        void Clear()
        {
            Sand = Water = OffRoad = WrongWay = false;
            for (int i = 0; i < 4; i++) Wheels[i] = RoadSurface.Road;
        }
    }
}
