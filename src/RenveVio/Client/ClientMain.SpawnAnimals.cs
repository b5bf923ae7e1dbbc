/*
 * Asks the server to spawn animals at random ground-level points inside a hunting zone. Zone
 * bounds and the point-in-polygon test come from the TelleRen-Hunting exports. The zone's group
 * and its animals come from the ZoneGroups and AnimalGroups config sections. Each accepted point
 * sends one SpawnAnimal server event.
 */
using CitizenFX.Core;
using CitizenFX.Core.UI;
using System;
using System.Globalization;
using static TelleRen.Utilities.Client;
using static CitizenFX.Core.Native.API;
using System.Linq;
using Config.Reader;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace RenveVio.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// Runs as fire-and-forget async, so callers don't wait for spawning to finish; spawnTotal
        /// is only the base target.
        /// </summary>
        private async void SpawnAnimals(Zone zone, double spawnTotal)
        {
            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine($"spawning {spawnTotal} animals");
            // The bounds string is read later as four comma-separated invariant-culture numbers;
            // an empty string skips spawning entirely.
            dynamic bounds = Exports["TelleRen-Hunting"].GetZoneBounds(zone.name);
            int count = 0;
            if (bounds.ToString() != "")
            {
                // The random offset is drawn again on every check, so with spawnTotal 10 each pass
                // compares count against a limit near 4–16, and the final number spawned varies.
                while (count < spawnTotal + utils.GetRandomIntInRange(-6, 6))
                {
                    // Yields one frame per attempt so repeated retries don't stall the client
                    // thread.
                    await Delay(0);
                    dynamic parts = bounds.ToString().Split(',');
                    Vector3 point = GetRandomPointInBoundingBox(
                                    float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture));
                    // The ground height replaces the box point's Z so the spawn request sits on
                    // terrain.
                    float groundZ = await GetGroundZ(point);
                    var spawnpoint = new Vector3(point.X, point.Y, groundZ);

                    // The bounding box is a rectangle; this test rejects points outside the zone's
                    // real shape, and rejected attempts don't advance count.
                    if (Exports["TelleRen-Hunting"].IsPointInPoly(zone.name, spawnpoint))
                    {
                        string ags = config.GetStringValue($"ZoneGroups", zone.name, "");
                        string[] ag = ags.Split(',');
                        int agi = 0;
                        Random r = new Random();
                        #region ZoneGroup
                        if (ag.Length != 0)
                        {
                            // With a single group the index stays 0.
                            if (ag.Length > 1)
                            {
                                agi = r.Next(0, ag.Length);
                            }
                        }
                        if (config.GetBoolValue("settings", "debug", false))
                            Debug.WriteLine($"groups index: {agi} group: {ag[agi]}");
                        #endregion
                        #region AnimalGroups
                        bool isbird = false;
                        // A group whose name contains "air" marks the animal as a bird for the
                        // server event.
                        if ($"{ag[agi]}".ToLower().Contains("air"))
                        {
                            isbird = true;
                        }
                        string za = config.GetStringValue($"AnimalGroups", $"{ag[agi]}", "");
                        #region Animals
                        if (!String.IsNullOrEmpty(za))
                        {
                            string[] animals = za.Split(',');
                            var tospawn = animals[r.Next(0, animals.Length)];
                            if (config.GetBoolValue("settings", "debug", false))
                                Debug.WriteLine($"tospawn: {tospawn} {spawnpoint.X} {spawnpoint.Y} {spawnpoint.Z}");
                            TriggerServerEvent("TelleRen-Hunting:SpawnAnimal", spawnpoint, tospawn, zone.name, isbird);
                            // Count advances only after a spawn request is sent, so empty groups
                            // make the loop retry with another point.
                            count += 1;

                        }
                        else if (ag.All(group => String.IsNullOrEmpty(config.GetStringValue("AnimalGroups", group, ""))))
                        {
                            // none of the zone's groups lists an animal, so no attempt can count
                            break;
                        }
                        #endregion
                        #endregion
                    }
                }
            }
        }
    }
}
