using System.Collections.Generic;
using UnityEngine;
using DriftCity.Game;

namespace DriftCity.Game
{
    /// <summary>
    /// What driving through a colosseum gate can give: one outcome drawn from
    /// a table chosen by the car's placing, then applied to the car.
    /// In a team match a half charge becomes Team Charge.
    /// </summary>
    public static class PvpGateEffects
    {
        public const int Null = 0, Charge50 = 1, Charge100 = 2, SkidRush = 3,
                         Repair = 4, Untouchable = 5, Booost = 6, TeamCharge50 = 7;

        public static bool Enabled = true;
        public static float TimeFactor = 1f;

        /// <summary>The last effect given, -1 for none.</summary>
        public static int LastType { get; private set; } = -1;
        /// <summary>How many effects were given this session.</summary>
        public static int Given { get; private set; }

        /// <summary>Pure, so the table is testable with a random number given.</summary>
        public static int Draw(int place, int count, bool team, float r)
        {
            // Weight from first place (0) to last (1); a lone car reads 0.
            float w = count > 1 ? Mathf.Clamp01((float)(place - 1) / (count - 1)) : 0f;

            int t;
            // Place 1 of 4 gives 0 and place 2 of 4 gives 0.33, both the front table; 3 of 4 gives
            // 0.67, the back table. Front: 60% nothing, 25% half, 15% Skid Rush. Back: 10%
            // nothing, 20% half, 30% full, 20% Booost, 20% Untouchable. Repair is never drawn.
            if (w < 0.34f)
                t = r < 0.6f ? Null : r < 0.85f ? Charge50 : SkidRush;
            else if (w <= 0.66f)
                t = r < 0.3f ? Null : r < 0.6f ? Charge50 : r < 0.8f ? Charge100 : SkidRush;
            else
                t = r < 0.1f ? Null : r < 0.3f ? Charge50 : r < 0.6f ? Charge100 : r < 0.8f ? Booost : Untouchable;

            // Conversion comes after the draw, so a team match keeps the same odds.
            if (team && t == Charge50) t = TeamCharge50;
            return t;
        }

        /// <summary>Roll for the carrier of a gate; -1 while off or without a car.</summary>
        public static int OnGate(DriftCar car, int place, int count, bool team,
                                 IEnumerable<GameObject> rivals = null)
        {
            if (!Enabled || !car) return -1;
            int t = Draw(place, count, team, Random.value);
            Apply(car, t, rivals);
            return t;
        }

        /// <summary>Apply an effect already drawn.</summary>
        public static void Apply(DriftCar car, int type,
                                 IEnumerable<GameObject> rivals = null)
        {
            // The co-driver's line for the card.
            VoiceLines.GateEffect(type);
            // Counted and played before the car check, so a roll with no car still shows its card.
            LastType = type;
            Given++;
            
            GameEffects.PlayGateEffect(type);
            
            if (!car) return;
            // One state per car, reused by later cards.
            var s = car.TryGetComponent(out GateEffectState found) ? found : car.gameObject.AddComponent<GateEffectState>();

            switch (type)
            {
                case Charge100:
                    car.BoostGauge = 1f;
                    break;
                case Charge50:
                case TeamCharge50:
                    car.BoostGauge = Mathf.Min(1f, car.BoostGauge + 0.5f);
                    break;
                case SkidRush:
                    // Set, not added: a second card restarts at 30 seconds rather than stacking.
                    s.SkidRushLeft = 30f * TimeFactor;
                    break;
                case Untouchable:
                    s.Untouchable(5f * TimeFactor, rivals);
                    break;
                case Booost:
                    s.BooostLeft = 30f * TimeFactor;
                    break;
                // Repair and Null do nothing here.
            }
        }

        /// <summary>Show a gate's card for someone else's car, which did the
        /// rolling in its own client.</summary>
        public static void Watched(int type)
        {
            // Only the card is shown: Given is not counted and nothing is applied.
            LastType = type;
            GameEffects.PlayGateEffect(type);
        }

        /// <summary>Drop whatever the last race left on a car, before it leaves.</summary>
        public static void Clear(DriftCar car)
        {
            if (car && car.TryGetComponent(out GateEffectState s)) Object.Destroy(s);
        }
    }

    /// <summary>
    /// What a card does to a car while it lasts. Skid Rush fills the gauge
    /// faster while drifting, Booost fills it while not boosting, and
    /// Untouchable ignores collisions with the rivals until it runs out.
    /// </summary>
    public sealed class GateEffectState : MonoBehaviour
    {
        public float SkidRushLeft, BooostLeft, UntouchableLeft;
        private DriftCar car;
        private readonly List<(Collider, Collider)> ignored = new List<(Collider, Collider)>();

        private void Awake() => car = GetComponent<DriftCar>();

        public void Untouchable(float seconds, IEnumerable<GameObject> rivals)
        {
            // Max, so a shorter card never cuts a longer one short.
            UntouchableLeft = Mathf.Max(UntouchableLeft, seconds);
            if (rivals == null) return;
            var mine = GetComponentsInChildren<Collider>();
            foreach (var rival in rivals)
            {
                if (!rival || rival == gameObject) continue;
                // The body only: the wheels are left out so the suspension
                // keeps its contacts.
                foreach (var c in rival.GetComponentsInChildren<Collider>())
                    foreach (var m in mine)
                    {
                        if (!m || !c || m is WheelCollider || c is WheelCollider) continue;
                        Physics.IgnoreCollision(m, c, true);
                        // Every pair is recorded so it can be turned back on.
                        ignored.Add((m, c));
                    }
            }
        }

        private void Update()
        {
            // Destroying the state runs OnDestroy, which restores the collisions.
            if (!car) { Destroy(this); return; }
            float dt = Time.deltaTime;
            // With BoostFillSeconds 4 and a 0.02 s frame, fill is 0.005, doubled to 0.01, so the
            // gauge fills in 2 s. The 0.1 floor keeps a zero from dividing.
            float fill = dt / Mathf.Max(0.1f, car.BoostFillSeconds);

            if (SkidRushLeft > 0f)
            {
                SkidRushLeft -= dt;
                // Fills faster than plain drifting while it lasts.
                if (car.DriftState != 0 && !car.Boosting)
                    car.BoostGauge = Mathf.Min(1f, car.BoostGauge + fill * 2f);
            }
            // Skid Rush and Booost can run at once, and both add.
            if (BooostLeft > 0f)
            {
                BooostLeft -= dt;
                // Fills the gauge whenever the car is not boosting.
                if (!car.Boosting)
                    car.BoostGauge = Mathf.Min(1f, car.BoostGauge + fill * 2f);
            }
            // Restores exactly once, on the frame the time drops to zero.
            if (UntouchableLeft > 0f && (UntouchableLeft -= dt) <= 0f) Restore();

            if (SkidRushLeft <= 0f && BooostLeft <= 0f && UntouchableLeft <= 0f && ignored.Count == 0)
                Destroy(this);
        }

        private void Restore()
        {
            foreach (var (m, c) in ignored)
                if (m && c) Physics.IgnoreCollision(m, c, false);
            ignored.Clear();
        }

        /// <summary>
        /// Any removal, including PvpGateEffects.Clear, turns the collisions back on.
        /// </summary>
        private void OnDestroy() => Restore();
    }
}
