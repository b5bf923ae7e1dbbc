/*
 * Finds the zone whose rectangular bounds, fetched as a comma-separated string from another
 * resource's export, lie closest in X and Y to the player ped, and returns null if none qualify.
 */
using System;
using System.Globalization;
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.UI;

using static CitizenFX.Core.Native.API;
using static CitizenFX.Core.UI.Screen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenveVio.Client
{
    public partial class ClientMain : BaseScript
    {
        public Zone GetNearestZone()
        {
            Zone result = null;
            // This acts as an upper limit: a zone 10,000,000 units or farther away is never
            // chosen.
            float nearest = 10000000f;
            foreach (Zone zone in zones)
            {
                dynamic bounds = Exports["TelleRen-Hunting"].GetZoneBounds(zone.name);
                // Zones whose export returns an empty string are skipped.
                if (bounds.ToString() != "")
                {
                    // Parts are read as minX,minY,maxX,maxY; fewer than four parts or non-numeric
                    // text throws.
                    dynamic parts = bounds.ToString().Split(',');
                    float minX = float.Parse(parts[0], CultureInfo.InvariantCulture);
                    float minY = float.Parse(parts[1], CultureInfo.InvariantCulture);
                    float maxX = float.Parse(parts[2], CultureInfo.InvariantCulture);
                    float maxY = float.Parse(parts[3], CultureInfo.InvariantCulture);
                    // The player is clamped into the rectangle on X and Y; inside it the distance
                    // is 0, e.g. X=5 with range 0..10 gives 0.
                    float distance = GetDistanceToBoundingBox(Game.PlayerPed.Position, minX, minY, maxX, maxY);
                    // Strict less-than keeps the earlier zone on ties, so when the player is
                    // inside two zones (both 0) the first listed wins.
                    if (distance < nearest)
                    {
                        nearest = distance;
                        result = zone;
                    }
                }
            }
            return result;
        }
    }
}
