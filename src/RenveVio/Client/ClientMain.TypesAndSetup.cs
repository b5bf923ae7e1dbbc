/*
 * Defines the data shapes the hunting client uses and runs its one-time setup after the player
 * spawns. A Tick handler waits, runs setup, tells the server and then removes itself. Setup loads
 * zones and animals, parses merchant positions from config into the shared shacks list and may
 * spawn merchants at them. It then wires server events, exports, chat commands, the SellKills NUI
 * callback and the kill watcher. The zone helpers search the shared zones list, and their exports
 * are registered only after LoadZones has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;

namespace RenveVio.Client
{
    public partial class ClientMain : BaseScript
    {
        public class ReturnInventory
        {
            public string name { get; set; }
            public int quantity { get; set; }
            public string description { get; set; }
        }

        public class nuiMessage
        {
            public string action { get; set; }
            public string data { get; set; }
            public bool loop { get; set; }
            public float submissionVolume { get; set; }
            public string submissionFile { get; set; }

            /// <summary>
            /// Data is optional and defaults to an empty string rather than null.
            /// </summary>
            public nuiMessage(string Action, float SubmissionVolume, string SubmissionFile, bool Loop, string Data = "")
            {
                action = Action;
                submissionVolume = SubmissionVolume;
                submissionFile = SubmissionFile;
                loop = Loop;
                data = Data;
            }
        }

        public class Zone
        {
            public string name { get; set; }
            public string type { get; set; }
            public float minZ { get; set; }
            public float maxZ { get; set; }
            /// <summary>
            /// The polygon outline lives only in X/Y; height is limited separately by minZ and
            /// maxZ, as IsPointInPoly applies them.
            /// </summary>
            public List<Vector2> points { get; set; }
            public float blipX { get; set; }
            public float blipY { get; set; }
            public float blipZ { get; set; }
            public float airHeight { get; set; }
        }

        /// <summary>
        /// Shoelace formula: sums cross products of consecutive vertices and halves the total. For
        /// the square (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4 and 0, giving 8 / 2 = 4.
        /// </summary>
        public double CalculatePolygonArea(List<Vector2> points)
        {
            int n = points.Count;
            // Fewer than three points enclose no area, so 0 is returned without running the loop.
            if (n < 3) return 0;

            double area = 0;
            for (int i = 0; i < n; i++)
            {
                Vector2 current = points[i];
                // The modulo wraps the last vertex back to the first, so the closing edge is
                // counted.
                Vector2 next = points[(i + 1) % n];
                area += current.X * next.Y - next.X * current.Y;
            }
            // Taking the absolute value makes the result the same for clockwise and
            // counter-clockwise point order.
            return Math.Abs(area) / 2.0;
        }

        /// <summary>
        /// Reads "desc" and "amount" from an NUI payload. A missing key answers with an error
        /// object and returns before Sell is called.
        /// </summary>
        private void SellKillsCallback(IDictionary<string, object> data, CallbackDelegate cb)
        {
            if (!data.TryGetValue("desc", out object descObj))
            {
                cb(new { error = "Description not specified!" });
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("Description not specifid");
                return;
            }
            // A desc that is present but not a string becomes "".
            string desc = descObj as string ?? "";

            if (!data.TryGetValue("amount", out object amountObj))
            {
                cb(new { error = "Amount not specified!" });
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("amount not specifid");
                return;
            }
            float amount = 0f;
            // If the amount cannot be converted, the exception is swallowed and the sale still
            // goes ahead with amount 0, followed by the "ok" reply.
            try
            {
                amount = Convert.ToSingle(amountObj);
            }
            catch
            {
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("float conversion failed");
            }

            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"{desc} {amount}");

            Sell(desc, amount);

            cb("ok");
        }
        
        //"minX,minY,maxX,maxY" of the zone's points, "" for an unknown zone
        private string GetZoneBounds(string zonename)
        {
            // Find returns the first zone with a matching name, so duplicate names resolve to the
            // earliest entry.
            Zone z = zones.Find(zo => zo.name == zonename);
            if (z == null || z.points == null || z.points.Count == 0) return "";
            // Invariant formatting keeps '.' as the decimal point, so the commas only separate
            // values. For points (1,5) and (3,2) this gives "1,2,3,5".
            return FormattableString.Invariant($"{z.points.Min(p => p.X)},{z.points.Min(p => p.Y)},{z.points.Max(p => p.X)},{z.points.Max(p => p.Y)}");
        }

        //inside the zone's polygon (even-odd rule) and within its minZ..maxZ
        private bool IsPointInPoly(string zonename, Vector3 point)
        {
            Zone z = zones.Find(zo => zo.name == zonename);
            // The Z limits are inclusive, so a point exactly at minZ or maxZ still counts. A zone
            // with no points leaves the loop empty and returns false.
            if (z == null || z.points == null || point.Z < z.minZ || point.Z > z.maxZ) return false;
            bool inside = false;
            // j trails i, so each pass tests the edge from vertex j to vertex i. The first pass
            // covers the closing edge from the last vertex to the first.
            for (int i = 0, j = z.points.Count - 1; i < z.points.Count; j = i++)
            {
                Vector2 a = z.points[i], b = z.points[j];
                // The first test keeps only edges that cross the horizontal line through the
                // point. It also guarantees a.Y != b.Y, so the division cannot be by zero. The
                // second test toggles when the crossing lies right of the point. For the 0..2
                // square and point (1,1), only the edge at x=2 toggles, so the result is inside.
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        public class PolyPoint
        {
            public float x { get; set; }
            public float y { get; set; }
        }

        public class HashLookup
        {
            public string name { get; set; }
            public uint hash { get; set; }
            public string data { get; set; }
        }

        public class ZoneAnimals
        {
            public int animalNetId { get; set; }
            public int ownerId { get; set; }
            public string zone { get; set; }
            public bool toDelete { get; set; }
        }

        public class KilledAnimal
        {
            public string displayname { get; set; }
            public string model { get; set; }
            public float weight { get; set; }
            public float pricePerPound { get; set; }
            public string zonename { get; set; }
            public string type { get; set; }
        }

        private async Task OnPlayerSpawned()
        {
            // The point is reached only after a 1200 ms wait.
            await Delay(1200);
            ClientMain_PlayerSpawned();
            TriggerServerEvent("TelleRen-Hunting:PlayerSpawned");
            // Unsubscribing after the first run makes this handler a one-shot.
            Tick -= OnPlayerSpawned;
        }

        private async void ClientMain_PlayerSpawned()
        {
            LoadZones();
            LoadAnimals();

            foreach (string entry in config.GetSection("Merchants"))
            {
                // Each Merchants entry is expected as "x,y,z,w". Entries with any other number of
                // parts are skipped without a message.
                string[] parts = entry.Split(',');

                if (parts.Length == 4)
                {
                    float x = 0, y = 0, z = 0, w = 0;

                    try
                    {
                        // Read with a '.' decimal point whatever the machine's culture.
                        x = float.Parse(parts[0], CultureInfo.InvariantCulture);
                        y = float.Parse(parts[1], CultureInfo.InvariantCulture);
                        z = float.Parse(parts[2], CultureInfo.InvariantCulture);
                        w = float.Parse(parts[3], CultureInfo.InvariantCulture);
                        // The entry is added only after all four values parse. A bad value drops
                        // the whole entry, and the error is logged only in debug mode.
                        shacks.Add(new Vector4(x, y, z, w));
                    }
                    catch (Exception ex)
                    {
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("Merchant Parse Error: " + ex.Message + ex.StackTrace);
                    }
                }
            }

            if (!config.GetBoolValue("settings", "haveBDSFishingScript", false))
            {
                foreach (Vector4 shack in shacks)
                {
                    // The cast to Vector3 drops W, so the fourth value is passed separately.
                    // Merchants spawn one at a time because each spawn is awaited.
                    await SpawnFishMerchant((Vector3)shack, shack.W);
                }
            }
            //server events
            EventHandlers["TelleRen-Hunting:EnterZone"] += new Action<string>(EnterZone);
            EventHandlers["TelleRen-Hunting:LeaveZone"] += new Action<string>(LeaveZone);

            // Exports let other resources call these methods by name. GetZoneBounds and
            // IsPointInPoly then work with the zones list loaded above.
            Exports.Add("GetHuntingInventory",new Func<string>(GetHuntingInventory));
            Exports.Add("GetZoneBounds", new Func<string, string>(GetZoneBounds));
            Exports.Add("IsPointInPoly", new Func<string, Vector3, bool>(IsPointInPoly));
            
            RegisterCommand("hunting", new Action(CreateMenu), false);
            TriggerEvent("chat:addSuggestion","/hunting","Open hunting menu.");

            RegisterCommand("starthunting", new Action(StartHunting), false);
            TriggerEvent("chat:addSuggestion","/starthunting","Start Hunting.");

            RegisterCommand("huntingmap", new Action(HuntingMap), false);
            TriggerEvent("chat:addSuggestion", "/huntingmap", "Open a map of Hunting Grounds.");
            
            RegisterCommand("huntingkillmenu", new Action(KillMenu), false);
            TriggerEvent("chat:addSuggestion", "/huntingkillmenu", "Show your hunting kills");
            
            RegisterCommand("clearzone", new Action(ClearZone), false);
            TriggerEvent("chat:addSuggestion", "/clearzone", "Clear animals you've spawned in the current zone.");
            
            // The callback type must be registered for the NUI message to arrive as the
            // "__cfx_nui:SellKills" event. The handler repeats SellKillsCallback's checks and
            // behaves the same way.
            RegisterNuiCallbackType("SellKills");
            EventHandlers["__cfx_nui:SellKills"] += new Action<IDictionary<string,object>, CallbackDelegate>((data, cb) =>
            {
                if (!data.TryGetValue("desc", out object descObj))
                {
                    cb(new { error = "Description not specified!" });
                    if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("Description not specifid");
                    return;
                }
                string desc = descObj as string ?? "";

                if (!data.TryGetValue("amount", out object amountObj))
                {
                    cb(new { error = "Amount not specified!" });
                    if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("amount not specifid");
                    return;
                }
                float amount = 0f;
                try
                {
                    amount = Convert.ToSingle(amountObj);
                }
                catch
                {
                    if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("float conversion failed");
                }

                
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"{desc} {amount}");

                Sell(desc, amount);

                cb("ok");
            });
            
            
            // The flag keeps AnimalKillWatcher from being attached to Tick more than once.
            if (!killwatcher)
            {
                Tick += AnimalKillWatcher;
                killwatcher = true;
            }
        }
    }
}
