using System;
using System.Collections.Generic;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The people on a city's pavements. The city's passerby file (read by PasserbyFile) lays
    /// out the footways, crossings and walking loops and generates the agents; each agent becomes
    /// a Pedestrian built from the kit of its type. Like the trains, where everyone is follows
    /// from the shared wall clock (Trains.Now), so nothing is created or destroyed as time passes
    /// and every client sees the same crowd; figures out of view range are only switched off.
    ///
    /// No caller in src names the files, so the plainest places are taken: the route file is
    /// &lt;city&gt;\path\passerby.dat beside the city's other path files, and a type's kit prefix
    /// is the File Name (without extension) of the init\vehiclelist.xlt row whose Unique Id is
    /// the type's VehicleId (PasserbyFile.Types), giving vehicle\npc\&lt;prefix&gt;_parts00.nif
    /// and its clips.
    /// </summary>
    public sealed class Passerby : MonoBehaviour
    {
        /// <summary>Density passed to PasserbyFile.CreateAgents: the sparsest, one agent per 1500 m of footway.</summary>
        const int Density = 0;
        /// <summary>Metres of view range per step of the options panel's visible range (5 gives 200 m).</summary>
        const float RangePerStep = 40f;
        static readonly string[] SlotNames = { "hair", "face", "ubody", "lbody" };

        Transform player;
        readonly List<Pedestrian> people = new List<Pedestrian>();

        /// <summary>
        /// Populates the session's city. Returns null when the city has no passerby file, no
        /// routes, or no kit could be built; most cities work without one.
        /// </summary>
        public static Passerby Attach(CitySession session, string city)
        {
            var files = DriftCityData.Files;
            string routeFile = city + @"\path\passerby.dat";
            if (files == null || string.IsNullOrEmpty(city) || !files.Exists(routeFile)) return null;
            PasserbyFile file;
            try { file = PasserbyFile.Parse(files.Read(routeFile)); }
            catch (Exception e) { Debug.LogWarning("passerby: " + e.Message); return null; }
            if (file.Routes.Count == 0) return null;

            var host = new GameObject("Passerby");
            if (session) host.transform.SetParent(session.transform, false);
            var pass = host.AddComponent<Passerby>();
            pass.player = session && session.Car ? session.Car.transform : null;

            // One kit per type; a type without one keeps its agents off the street.
            var kits = new HumanKit[PasserbyFile.Types.Length];
            for (int i = 0; i < kits.Length; i++)
            {
                string prefix = KitPrefix(PasserbyFile.Types[i].VehicleId);
                if (prefix == null) continue;
                try { kits[i] = new HumanKit(prefix, host.transform); }
                catch (Exception e) { Debug.LogWarning("passerby kit " + prefix + ": " + e.Message); }
            }

            foreach (var agent in file.CreateAgents(Density))
            {
                var kit = agent.Type >= 0 && agent.Type < kits.Length ? kits[agent.Type] : null;
                if (kit == null) continue;
                var ped = kit.Create(host.transform);
                ped.File = file;
                ped.Agent = agent;
                ped.FacingOffset = kit.FacingOffset;
                for (int slot = 0; slot < SlotNames.Length; slot++)
                    ped.Dress(kit.Part(agent.Parts[slot], slot), SlotNames[slot]);
                // Agents alternate between the kit's two walks and two idles when it has both.
                bool second = (agent.Index & 2) != 0;
                ped.Use(Pick(kit, second ? "walk02" : "walk01", "walk01"), Pick(kit, second ? "idle02" : "idle01", "idle01"));
                pass.people.Add(ped);
            }
            if (pass.people.Count == 0) { Destroy(host); return null; }
            Debug.Log($"Passerby: {pass.people.Count} pedestrians on {file.Routes.Count} routes in {city}");
            return pass;
        }

        static HumanClip Pick(HumanKit kit, string name, string fallback) => kit.Clip(name) ?? kit.Clip(fallback);

        /// <summary>The model prefix of a vehicle id: its vehiclelist.xlt File Name without the extension.</summary>
        static string KitPrefix(int vehicleId)
        {
            var files = DriftCityData.Files;
            try
            {
                if (files == null || !files.Exists(@"init\vehiclelist.xlt")) return null;
                var t = XltTable.Parse(files.Read(@"init\vehiclelist.xlt"), 3);
                foreach (var row in t.Rows)
                {
                    if (t.GetInt(row, "Unique Id", -1) != vehicleId) continue;
                    string fn = t.Get(row, "File Name", "").Trim();
                    return fn.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(fn).ToLowerInvariant() : null;
                }
            }
            catch (Exception e) { Debug.LogWarning("passerby kit table: " + e.Message); }
            return null;
        }

        void Update()
        {
            float t = Trains.Now;
            // Measured from the camera, or the car without one; with neither everyone is in range.
            var eye = Camera.main ? Camera.main.transform : player;
            float range = GameOptions.VisibleRange * RangePerStep;
            foreach (var ped in people)
            {
                if (!ped) continue;
                bool show = !eye || (ped.Where(t, out _, out _) - eye.position).sqrMagnitude <= range * range;
                if (ped.gameObject.activeSelf != show) ped.gameObject.SetActive(show);
                if (show) ped.Pose(t);
            }
        }
    }
}
