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
        /// <summary>
        /// Returns the zone whose bounds rectangle is closest to the player on the X/Y plane, or
        /// null when no zone reports bounds.
        /// </summary>
        public ClientMain.Zone GetNearestZone()
        {
            ClientMain.Zone result = null;
            // Starting best distance; a zone farther than this is never chosen.
            float num = 10000000f;
            foreach (ClientMain.Zone zone in zones)
            {
                dynamic dynamic = base.Exports["TelleRen-Hunting"].GetZoneBounds(zone.name);
                // An empty bounds string means the zone is skipped.
                if (dynamic.ToString() != "")
                {
                    dynamic dynamic2 = dynamic.ToString().Split(new char[]
                    {
                        ','
                    });
                    float cx = float.Parse(dynamic2[0], CultureInfo.InvariantCulture);
                    float cy = float.Parse(dynamic2[1], CultureInfo.InvariantCulture);
                    float cz = float.Parse(dynamic2[2], CultureInfo.InvariantCulture);
                    float num2 = float.Parse(dynamic2[3], CultureInfo.InvariantCulture);
                    // This result is overwritten below; only the clamped X/Y distance is compared.
                    float num3 = GetDistanceToBoundingBox(Game.PlayerPed.Position, cx, cy, cz, num2);
                    // Clamps the player into [cx, cz] on X and [cy, num2] on Y; inside the
                    // rectangle the distance is 0, e.g. X=5 with range 0..10 gives 0.
                    float num4 = Math.Max(cx, Math.Min(Game.PlayerPed.Position.X, cz));
                    float num5 = Math.Max(cy, Math.Min(Game.PlayerPed.Position.Y, num2));
                    float num6 = Game.PlayerPed.Position.X - num4;
                    float num7 = Game.PlayerPed.Position.Y - num5;
                    num3 = (float)Math.Sqrt(num6 * num6 + num7 * num7);
                    // Strict comparison keeps the earlier zone on ties.
                    if (num3 < num)
                    {
                        num = num3;
                        result = zone;
                    }
                }
            }
            return result;
        }
    }
}
