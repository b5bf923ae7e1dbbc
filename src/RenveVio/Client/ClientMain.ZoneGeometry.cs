/*
 * Supplies the zone geometry for the client: it reads a zone's rectangle from an export of another
 * resource, loads the zone list from that resource's zones.json into the shared zones field, and
 * measures flat distances to rectangles. It also picks random points inside a rectangle at a fixed
 * height and finds the ground below a point by probing downward. Only X and Y matter for the
 * rectangles; Z is ignored in the distance test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Newtonsoft.Json;


namespace RenveVio.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// An empty export result is not parsed and yields Vector4.Zero.
        /// </summary>
        private Vector4 GetBoundingBox(string zonename)
        { 
            dynamic data = Exports["TelleRen-Hunting"].GetZoneBounds(zonename);
            if (data.ToString() != "")
            {
                String[] str = data.ToString().Split(',');
                // Expects four comma-separated floats from the export, e.g. "10,20,110,220" gives
                // (10,20,110,220); GetZoneBounds writes them with '.' decimals in any culture.
                return new Vector4(float.Parse(str[0], CultureInfo.InvariantCulture), float.Parse(str[1], CultureInfo.InvariantCulture), float.Parse(str[2], CultureInfo.InvariantCulture), float.Parse(str[3], CultureInfo.InvariantCulture));
            }
            return Vector4.Zero;
        }

        /// <summary>
        /// Each axis is drawn uniformly in [min, max) from the shared rnd: with minX 10, maxX 110
        /// and a draw of 0.25, x is 35. Z is fixed at 1000 as a high starting point for a ground
        /// lookup.
        /// </summary>
        private Vector3 GetRandomPointInBoundingBox(float minX, float minY, float maxX, float maxY)
        {
            float x = (float)(minX + rnd.NextDouble() * (maxX - minX));
            float y = (float)(minY + rnd.NextDouble() * (maxY - minY));
            Vector3 output = new Vector3(x, y, 1000.0f);
            return output;
        }

        /// <summary>
        /// Retries, 100 ms apart so the collision can load, until the native reports a non-zero
        /// height; gives up after the sixth zero reading and returns 0.
        /// </summary>
        private async Task<float> GetGroundZ(Vector3 coords)
        {
            int tries;
            float groundZ;
            tries = 0;
            groundZ = 0.0f;
            do
            {
                tries++;
                // Collision is requested again on every try so the area can stream in before the
                // height is read.
                API.RequestAdditionalCollisionAtCoord(coords.X,  coords.Y,  coords.Z);
               // The probe starts 500 above the given Z, so a point from
               // GetRandomPointInBoundingBox is probed from 1500 downward.
               API.GetGroundZFor_3dCoord(coords.X, coords.Y, (coords.Z + 500.0f), ref groundZ, false);
                if (groundZ == 0.0f)
                {
                    if (tries > 5)
                    {
                        break;
                    }
                    await Delay(100);
                }
                else
                {
                    break;
                }

            }
            while (true);
            return groundZ;
        }
        
        /// <summary>
        /// On an exception the previous zones list is kept, and the error is printed only when the
        /// debug setting is true.
        /// </summary>
        private void LoadZones()
        {
            try
            {
                string jsondata = "";
                string load = API.LoadResourceFile("TelleRen-Hunting", "zones.json");
                if (load != null)
                {
                    if (load != "")
                    {
                        using (System.IO.StringReader sr = new System.IO.StringReader(load))
                        {
                            jsondata = sr.ReadToEnd();
                        }
                    }
                }
                // An absent or empty file leaves jsondata empty, which deserializes to null, so
                // no zones are kept.
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Zone>>(jsondata);
                // A null result becomes an empty list, so the Count below and later loops over
                // zones still work.
                zones = parsed ?? new List<Zone>();
                Debug.WriteLine($"Zones loaded: {zones.Count}");
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// The point is clamped into the rectangle, so a point inside gives 0. For (130,50) and the
        /// box 10,20,110,220, the closest point is (110,50), giving deltas of 20 and 0 and a
        /// distance of 20.
        /// </summary>
        public static float GetDistanceToBoundingBox(Vector3 externalPoint, float minX, float minY, float maxX, float maxY)
        {
            float closestX = Math.Max(minX, Math.Min(externalPoint.X, maxX));
            float closestY = Math.Max(minY, Math.Min(externalPoint.Y, maxY));
            float deltaX = externalPoint.X - closestX;
            float deltaY = externalPoint.Y - closestY;
            return (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }
    }
}
