/*
 * Spawns the HUV chase cars and turns hits on them into damage and kills. SpawnWave clears the
 * previous wave and spawns each row's count through SpawnHuv, falling back to other car types. It
 * then sets each HUV's health from its level and from how many hubs were left standing. SpawnHuv
 * builds the visual car, gives it to the traffic system and subscribes OnHuvHit to its Hit event;
 * OnHuvHit turns impact speed into damage for Damage, or for ReportHit when online. Damage counts
 * hits and kills per participant and blows the car up; the static tables map hub kinds and tower
 * indices to model files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    public partial class UndercityStage
    {
        /// <summary> One HUV: a traffic car with health on top. </summary>
        // -------- HUVs
        public sealed class Huv
        {
            public TrafficCar Car;
            public VehicleInfo Info;
            public int Level;
            public float Health, Max;
            public bool Boss;
            /// <summary>
            /// Alive needs both a live car object and health above zero.
            /// </summary>
            public bool Alive { get { return Car && Health > 0f; } }
        }

        // -------- HUV control
        private void SpawnWave(List<UndercityData.HuvRow> rows, bool boss)
        {
            ClearHuvs();
            waveKilled = 0;
            var traffic = session ? session.Traffic : null;
            if (!traffic) return;
            // progress is the share of placed hubs still standing: 60 of 100 down gives 0.4, so
            // HUV health is multiplied by 1.2.
            float progress = 1f - Mathf.Clamp01((Score.Hubs + Score.Jumps + partners.Sum(p => p.Score.Hubs + p.Score.Jumps)) / (float)Mathf.Max(1, hubsPlaced));
            foreach (var row in rows)
                for (int k = 0; k < row.Num; k++)
                {
                    var info = UndercityData.Huv(row.HuvId);
                    var made = info != null ? SpawnHuv(traffic, info, row.Level, boss) : null;
                    // A boss that cannot be built from its own id tries three fixed ids, then each
                    // boss car in GameTables, until one spawns.
                    if (made == null && boss)
                        foreach (var carInfo in new[] { 11009, 11010, 11011 }.Select(UndercityData.Huv).Where(a => a != null).Concat(GameTables.BossHuvs))
                            if ((made = SpawnHuv(traffic, carInfo, row.Level, true)) != null) break;
                    // An ordinary HUV that cannot be built is replaced by a random car from
                    // GameTables.
                    if (made == null && !boss && GameTables.Huvs.Count > 0)
                        made = SpawnHuv(traffic, GameTables.Huvs[UnityEngine.Random.Range(0, GameTables.Huvs.Count)], row.Level, false);
                    if (made != null)
                    {
                        // A level 20 HUV at progress 0.4 gets (30 + 10) × 1.2 = 48 health; a level
                        // 20 boss gets (200 + 40) × 1.2 = 288.
                        made.Max = made.Health = (boss ? 200f + 2f * row.Level : 30f + row.Level * 0.5f) * (1f + 0.5f * progress);
                        huvs.Add(made);
                    }
                }
            // waveTotal counts cars that actually spawned, which can be fewer than the rows ask
            // for.
            waveTotal = huvs.Count;
        }

        private Huv SpawnHuv(TrafficSystem traffic, VehicleInfo info, int level, bool boss)
        {
            string file = info.FileName ?? "";
            // An animation file name is swapped for the matching model file.
            if (file.EndsWith(".kfm", StringComparison.OrdinalIgnoreCase)) file = System.IO.Path.ChangeExtension(file, ".nif");
            var bodyNif = "vehicle\\huv\\" + file;
            if (!DriftCityData.Files.Exists(bodyNif)) return null;
            var tireNif = "vehicle\\huv\\" + System.IO.Path.GetFileNameWithoutExtension(file) + "_tire.nif";
            // A body with no tire model of its own uses the huv01_a tires.
            if (!DriftCityData.Files.Exists(tireNif)) tireNif = "vehicle\\huv\\huv01_a_tire.nif";
            GameObject car;
            try
            {
                // Built far below the world so it is not seen before the traffic system places it.
                car = CarFactory.BuildVisual(bodyNif, tireNif, new Vector3(0f, -2000f, 0f), Quaternion.identity, out _, out _, 0.32f);
            }
            catch (Exception e) { Debug.LogWarning("Undercity HUV " + bodyNif + ": " + e.Message); return null; }
            car.SetActive(false);
            // The inactive build is offered to TrySpawn and destroyed once it returns, whether or
            // not a HUV was spawned.
            bool ok = traffic.TrySpawn(out var huv, car, 80f, 260f);
            Destroy(car);
            if (!ok) return null;
            huv.transform.SetParent(root, true);
            huv.name = "HUV " + info.UiName;
            huv.Erratic = true;
            // Level 50: 70 + 40 = 110 km/h, kept within 80–140, and 121 for a boss; a level 0 HUV
            // still cruises at 80.
            huv.CruiseKmh = Mathf.Clamp(70f + level * 0.8f, 80f, 140f) * (boss ? 1.1f : 1f);
            var h = new Huv { Car = huv, Info = info, Level = level, Boss = boss };
            // The handler captures this Huv, so each car's hits reach its own record.
            huv.Hit += c => OnHuvHit(h, c);
            return h;
        }

        /// <summary> The driver's car hitting a HUV: damage by impact speed, reported
        /// to the server when online. </summary>
        private void OnHuvHit(Huv h, Collision c)
        {
            // Only the player's car can damage a HUV.
            if (!h.Alive || !car || c.rigidbody != car.GetComponent<Rigidbody>()) return;
            float kmh = c.relativeVelocity.magnitude * 3.6f;
            // Relative speed in m/s becomes km/h; bumps under 12 km/h do nothing.
            if (kmh < 12f) return;
            AudioLibrary.PlaySfx("sfx/SID_BOSSHUV_0" + UnityEngine.Random.Range(2, 6));
            // Damage is 0.45 per km/h, kept within 6–45: 60 km/h deals 27, while 120 km/h would
            // deal 54 and is capped at 45.
            if (Online) { ReportHit(h, Mathf.Clamp(kmh * 0.45f, 6f, 45f)); return; }
            Damage(h, Mathf.Clamp(kmh * 0.45f, 6f, 45f), 0);
        }

        /// <summary> Takes health off a HUV and, when it drops to zero, credits the
        /// kill and blows the car up. </summary>
        public void Damage(Huv h, float amount, int who)
        {
            if (h == null || !h.Alive) return;
            // A who beyond the partner list still takes health off but is credited with nothing.
            if (who == 0) Score.Hits++;
            else if (who - 1 < partners.Count) partners[who - 1].Score.Hits++;
            h.Health -= amount;
            if (h.Health > 0f) return;
            // Health is clamped to zero, which also makes Alive false.
            h.Health = 0f;
            // Each kill counts toward the wave, whoever made it.
            waveKilled++;
            if (who == 0 || who - 1 < partners.Count)
            {
                var score = who == 0 ? Score : partners[who - 1].Score;
                if (h.Boss) score.Boss++; else score.Huvs++;
                if (who == 0) Score = score; else partners[who - 1].Score = score;
            }
            GameEffects.HuvExplosion(h.Car.transform);
            if (h.Boss && DriftCityData.Files.Exists("effects\\undercity\\huv_boss06_capsule_explo.nif"))
                GameEffects.At("undercity\\huv_boss06_capsule_explo", h.Car.transform.position);
            Hud.Flash(false, 2f);
            h.Car.CruiseKmh = 0f;
            h.Car.Speed = 0f;
            // The car stops and stays for 3 seconds so its explosion plays before it is removed.
            Destroy(h.Car.gameObject, 3f);
            UpdateHud();
        }

        /// <summary>
        /// Bot names MakeParty uses after real party members, each at most once.
        /// </summary>
        private static readonly string[] PartnerNames = { "Rio", "Duke", "Mika" };
        /// <summary> Models by HubKind. </summary>
        private static readonly string[] Models = {
            "effects\\undercity\\ob_h_uc_00001a_01_idle01.nif", "effects\\undercity\\ob_h_uc_00001a_02.nif",
            "effects\\undercity\\ob_h_uc_00001a_03.nif", "effects\\undercity\\ufo.nif",
            "effects\\undercity\\ob_h_uc_main_00001a_01.nif", "effects\\undercity\\track_jump01_01.nif" };

        /// <summary> The tower models, taken in turn by hub index. </summary>
        private static readonly string[] TowerIdle = { "effects\\undercity\\ob_h_uc_00001a_01_idle01.nif", "effects\\undercity\\ob_h_uc_00001a_01_idle02.nif", "effects\\undercity\\ob_h_uc_00001a_01_idle03.nif" };
    }
}
