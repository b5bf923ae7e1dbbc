/*
 * Client-side handlers for hunting zones that track which zone the player is in and decide whether
 * game may be spawned there. SpawnAnimalsTrigger looks up the named zone and accepts the request
 * if it is the current zone or lies within 200 units of its bounding box. It then sends
 * GetAnimalCount to the server and polls the shared AnimalCount field, which PutAnimalCount sets.
 * The zone's polygon area sets the cap, and only the shortfall is passed to SpawnAnimals.
 * EnterZone sets currentZone and LeaveZone clears it.
 */
using System;
using System.Globalization;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static TelleRen.Utilities.Client;
using static CitizenFX.Core.Native.API;
using Config.Reader;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace RenveVio.Client
{
    public partial class ClientMain: BaseScript
    {
        private async void CreateMenu()
        {
            BaseScript.TriggerEvent("TelleRen-Hunting:OpenMenuCommand", "");       
        }
        private async void SpawnAnimalsTrigger(string zonename) // called by event to spawn game
        {
            // Records the last stage reached, so the catch block's debug output shows where an
            // exception was thrown.
            int check = 0;
            if(config.GetBoolValue("settings","debug",false))
                Debug.WriteLine("triggering spawn: " + zonename);
            try
            {
                var zone = zones.Find(z => z.name == zonename);
                check=1;
                if (zone == null)
                {
                    utils.Notify(config.GetStringValue("locales", "NoZone", "Zone not found"), "error");
                    return;
                }
                // Fishing zones are refused before any distance check or count request.
                if(zone.type=="fishing")
                {
                    utils.Notify(config.GetStringValue("locales", "NoHunt", "This is a fishing zone and you can't hunt here"), "error");
                    return;
                }
                bool go = false;
                // A zone the player has already entered through EnterZone skips the distance test.
                if (zone.name == currentZone)
                {
                    check=2;
                    go = true;
                }
                else
                {
                    check=3;
                    dynamic bounds = Exports["TelleRen-Hunting"].GetZoneBounds(zone.name);
                    // An empty bounds string leaves go false, but the count request below still
                    // runs and no spawn follows.
                    if (bounds.ToString() != "")
                    {
                        // Expects four comma-separated numbers, parsed with the invariant culture
                        // so that '.' decimals parse on any locale. Fewer than four parts throw,
                        // and the catch block reports it under check 3.
                        string[] parts = bounds.ToString().Split(',');
                        var d = GetDistanceToBoundingBox(Game.PlayerPed.Position, float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture));
                        if (config.GetBoolValue("settings", "debug", false))
                            Debug.WriteLine($"distance to zone: {d}");
                        if(d<200) {
                            go = true;
                        }else
                        {
                            utils.Notify(config.GetStringValue("locales", "NotNear", "You need to be closer to the hunting grounds"), "error");
                            if (config.GetBoolValue("settings", "debug", false))
                                Debug.WriteLine("too far away");
                        }
                    }
                }
                check=4;
                double area = CalculatePolygonArea(zone.points);
                // The cap is area divided by SqMPerAnimal, rounded with Math.Round's default
                // to-even rule: 450000 with the default 100000 gives 4.5, which rounds to 4, while
                // 350000 gives 3.5, which also rounds to 4.
                double spawnTotal = Math.Round(area / config.GetIntValue("settings", "SqMPerAnimal", 100000), 0);
                // -1 means no reply yet, and it is reset before the request so that a count from
                // an earlier call is not read.
                AnimalCount = -1;
                BaseScript.TriggerServerEvent("TelleRen-Hunting:GetAnimalCount", zonename);
                int t = API.GetGameTimer();
                // Yields one frame at a time until the count arrives or 3000 ms of game time have
                // passed.
                while (AnimalCount == -1 && API.GetGameTimer() < t + 3000)
                    await BaseScript.Delay(0);
                if (AnimalCount == -1)
                {
                    go = false;
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine("count timed out");
                    utils.Notify(config.GetStringValue("locales", "CountingTimeout", "Counting animals timed out"), "error");
                }
                // At or above the cap nothing is spawned, even if the player is in range.
                if(go && AnimalCount >= spawnTotal)
                {
                    go = false;
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine("too many animals exist");
                    utils.Notify(config.GetStringValue("locales", "MaxAnimals", "There are already the maximun number of animals in this zone"), "error");
                }
                check=5;
                if (go)
                {
                    // Only the missing animals are spawned: a cap of 4 with 1 existing animal
                    // spawns 3.
                    if(AnimalCount>0)
                        spawnTotal -= AnimalCount;
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine("spawning: " + zone.name);
                    utils.Notify(config.GetStringValue("locales", "SpawningIn", "Spawning game in ") + " " + zone.name, "success");
                    SpawnAnimals(zone, spawnTotal);
                }
                check=6;
            }
            catch(Exception e)
            {
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine("check " + check.ToString() + " " + e.Message + e.StackTrace);
            }
        }  
        /// <summary>
        /// Sets the field that SpawnAnimalsTrigger polls; a value of -1 here would look like no
        /// reply and end in a timeout.
        /// </summary>
        private async void PutAnimalCount(int count)
        {
            AnimalCount = count;
        }
        private async void EnterZone(string name) // work out zone entered
        {
            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine("Entered " + name);
            try
            {
                Zone zo = zones.Find(z => z.name == name);
                if (zo == null)
                {
                    utils.Notify(config.GetStringValue("locales", "NoZone", "No zone found"), "error");
                    return;
                }
                // Stores the zone's own name, so a later spawn request for this zone needs no
                // distance check.
                currentZone = zo.name;
            }catch(Exception ex)
            {
                Debug.WriteLine(ex.Message + ex.StackTrace);
            }
        }
        private void LeaveZone(string name) // work out zone left
        {
            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine("Left " + name);
            // Clears the current zone whatever name is passed, so leaving any zone resets it.
            currentZone = "";
        }
        private bool IsPointInZone(string zonename, Vector3 point) // work out if a point is inside a zone
        {
            // The point-in-polygon test is done by the TelleRen-Hunting export, and its dynamic
            // result is used as a bool.
            dynamic b = Exports["TelleRen-Hunting"].IsPointInPoly(zonename, point);
            if(b) 
                return true;
            return false;
        }
    }
}
