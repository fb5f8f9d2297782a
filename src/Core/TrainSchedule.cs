/*
 * Computes where each of a path's trains is at a given time, with cruise, braking, dwell and
 * pull-away phases around every stop. The constructor turns signals into stop times, Period adds a
 * fixed cost per stop to the path's run time, and Position wraps time into that period and walks
 * the stops to find the active phase.
 */
using System;
using System.Collections.Generic;

namespace DriftCity.Core
{
    public sealed class TrainSchedule
    {
        public const float CruiseSpeed = 27.777779f;
        public const float DwellTime = 8f;
        public const float BrakeDistance = 300f;
        public const int TrainsPerPath = 3;
        public const int CarsPerTrain = 6;
        public const float CarSpacing = 12f;
        public const int VehicleId = 20505;

        public readonly TimedPath Path;
        public readonly float[] Stops;

        public TrainSchedule(TimedPath path, IEnumerable<PathSignal> signals)
        {
            Path = path;
            var stops = new List<float>();
            if (signals != null)
            {
                foreach (var signal in signals)
                {
                    // Only signals of Type 0 become stops. Null signals give no stops, and Period
                    // then equals RunTime.
                    if (signal.Type == 0) stops.Add(signal.Time);
                }
            }
            Stops = stops.ToArray();
        }

        public float RunTime => Path.Duration;

        public float Period
        {
            get
            {
                float brakeTime = 21.599998f;
                // Example: 2 stops and RunTime 120 give 2 * (21.599998 + 8) + 120, about 179.2.
                return Stops.Length * (brakeTime + DwellTime) + RunTime;
            }
        }

        public float Position(int index, float time, out float speed, out bool stopped)
        {
            float period = Period;
            float spacing = RunTime / TrainsPerPath;
            // Trains are offset by a third of RunTime each. With RunTime 90, train 1 at time 0
            // sits at t = 30.
            float t = Repeat(index * spacing + time, period);
            float brakeSpan = 10.799999f;
            float brakeTime = 21.599998f;
            float stopCycle = 2f * brakeTime + DwellTime;
            float segmentEnd = 0f;
            float segmentStart = 0f;
            float from = 0f;
            stopped = false;

            for (int k = 0; k < Stops.Length; k++)
            {
                from = k == 0 ? 0f : Stops[k - 1] + brakeSpan;
                segmentStart = segmentEnd;
                // Each segment spans the cruise time up to the stop's brake point plus one
                // stopCycle, which covers braking, dwell and pull-away.
                segmentEnd += (Stops[k] - from - brakeSpan) * CruiseSpeed / CruiseSpeed + stopCycle;
                if (t < segmentEnd)
                {
                    float brakeStart = segmentEnd - stopCycle;
                    if (t < brakeStart)
                    {
                        speed = CruiseSpeed;
                        return from + (t - segmentStart) * CruiseSpeed * 0.036f;
                    }
                    if (t < brakeStart + brakeTime)
                    {
                        float remaining = brakeTime - (t - brakeStart);
                        speed = remaining / brakeTime * CruiseSpeed;
                        return (BrakeDistance - remaining * speed * 0.5f) * 0.036f + (Stops[k] - brakeSpan);
                    }
                    float departAt = brakeStart + brakeTime + DwellTime;
                    if (t < departAt)
                    {
                        speed = 0f;
                        // stopped is true only in this dwell phase, never while braking or pulling
                        // away.
                        stopped = true;
                        return Stops[k];
                    }
                    float sinceDepart = t - departAt;
                    speed = CruiseSpeed / brakeTime * sinceDepart;
                    return sinceDepart * speed * 0.018f + Stops[k];
                }
            }

            // After the last stop, the train cruises on from its departure point, and the result
            // is capped at RunTime.
            float lastDeparture = Stops.Length != 0 ? Stops[Stops.Length - 1] + brakeSpan : 0f;
            speed = CruiseSpeed;
            return Math.Min(RunTime, lastDeparture + (t - segmentEnd) * CruiseSpeed * 0.036f);
        }

        private static float Repeat(float t, float len)
        {
            // A non-positive length returns 0. Negative times wrap forward: t = -5 with len 20
            // gives 15.
            if (len <= 0f) return 0f;
            return t - (float)Math.Floor(t / len) * len;
        }
    }
}
