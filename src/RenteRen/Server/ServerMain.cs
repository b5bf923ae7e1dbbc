/*
 * Server side of a zone-based animal spawner for a CitizenFX game server. The constructor
 * registers network event handlers and starts a licence check. Only a matching answer sets
 * synchronized, loads zones.json into animalZones and lets spawned players receive the start
 * event; any other answer logs a message, notifies all clients and stops the resource. When a
 * client reports entering a zone, EnterZone prunes dead or vanished animals tracked for that zone
 * and calls ZoneSpawn to fill it up to the zone's max. ZoneSpawn asks that client for ground
 * height one point at a time through the shared groundZ and GroundZReturned fields, creates
 * networked peds, and records each one with its owner in zoneAnimals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using TelleRen.Models;
using static CitizenFX.Core.Native.API;
using TelleRen;
using Newtonsoft.Json;
using static TelleRen.GenUtil;

namespace RenteRen.Server
{
    public partial class ServerMain : BaseScript
    {
        /// <summary>
        /// Read from settings.ini: the settings section (LicenceServer, DesyncKey, debug,
        /// CleanUpDead) and the AnimalGroups section, which maps group names to comma-separated ped
        /// model names.
        /// </summary>
        Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-AnimalKingdom", "settings.ini");
        /// <summary>
        /// Used as the cipher key in every GenUtil.Sync and Desync call in this class.
        /// </summary>
        string prophash = "Vq3rT8kW";
        /// <summary>
        /// Empty until appsync accepts the licence answer, then holds its encrypted form, which is
        /// sent to each client at spawn.
        /// </summary>
        string prophandle = "";
        /// <summary>
        /// Gate checked by OnPlayerSpawned, EnterZone and ZoneSpawn; only appsync sets it.
        /// </summary>
        bool synchronized = false;
        List<AnimalZone> animalZones = new List<AnimalZone>();
        /// <summary>
        /// One entry per spawned animal: its network id, its zone and the handle of the player it
        /// was spawned for.
        /// </summary>
        List<ZoneAnimals> zoneAnimals = new List<ZoneAnimals>();
        /// <summary>
        /// True while ZoneSpawn runs, so a concurrent EnterZone waits instead of counting a
        /// half-filled zone.
        /// </summary>
        bool SpawningActive = false;
        /// <summary>
        /// Single-slot mailbox for a client's ground height reply; ZoneSpawn resets both fields
        /// before each request and GetGroundZ fills them.
        /// </summary>
        float groundZ = -1f;
        bool GroundZReturned = false;

        public ServerMain()
        {
            EventHandlers["playerDropped"] += new Action<Player, string>(OnPlayerDropped);
            EventHandlers["TelleRen-AnimalKingdom:PlayerSpawned"] += new Action<Player>(OnPlayerSpawned);
            EventHandlers["TelleRen-AnimalKingdom:DesyncProtector"] += new Action<Player, string>(DesyncProtector);
            EventHandlers["TelleRen-AnimalKingdom:EnterZone"] += new Action<Player, string>(EnterZone);
            EventHandlers["TelleRen-AnimalKingdom:LeaveZone"] += new Action<Player, string>(LeaveZone);
            EventHandlers["TelleRen-AnimalKingdom:ClearUncontrolled"] += new Action<Player, int>(ClearUncontrolled);
            EventHandlers["TelleRen-AnimalKingdom:Server.GetGroundZ"] += new Action<Player, float>(GetGroundZ);
            // Not awaited, so events can arrive before the licence answer; the gated handlers do
            // nothing until then.
            CheckLicence();
        }

        //ask the licence server; anything but a matching answer desyncs
        private async void CheckLicence()
        {
            // AskLicence returns -1 on any failure, which appsync rejects.
            appsync(await GenUtil.AskLicence(config.GetStringValue("settings", "LicenceServer", ""), config.GetStringValue("settings", "DesyncKey", "1234567890")));
            if (!synchronized) Desync();
        }

        //info sent from server to validate app file
        private void appsync(int r)
        {
            // Negative answers, including the -1 from a failed request, skip the comparison and
            // leave synchronized false.
            if (r > -1)
            {
                // Both sides are encrypted with the same key, so equality compares the server's
                // number with four characters of DesyncKey; for DesyncKey "1234567890", ParseVal
                // gives "5678", so an answer of 5678 matches.
                String serverkey = GenUtil.Sync(r.ToString(), prophash);
                String clientkey = GenUtil.Sync(GenUtil.ParseVal(config.GetStringValue("settings", "DesyncKey", "1234567890")), prophash);
                if (serverkey == clientkey)
                {
                    synchronized = true;
                    // Same value as serverkey; this is what clients later receive.
                    prophandle = GenUtil.Sync(r.ToString(), prophash);
                    // Zones load only after a successful check.
                    LoadZones();
                }
            }
        }

        private void OnPlayerSpawned([FromSource] Player source)
        {
            if (synchronized)
            {
                // Players spawning before the check succeeds receive nothing.
                source.TriggerEvent("TelleRen-AnimalKingdom:StartScript", prophandle); //send client adjusted key
            }
        }

        /// <summary>
        /// Encrypts four characters of the client's key with prophash and sends them back; this
        /// handler does not check synchronized.
        /// </summary>
        private void DesyncProtector([FromSource] Player source, String key)
        {
            //send desync syncproof back with proper decrypt key
            string sendback = GenUtil.Sync(GenUtil.ParseVal(key), prophash);

            source.TriggerEvent("TelleRen-AnimalKingdom:DesyncReturn", sendback);
        }
        
        //send client a unique disable message
        private async void Desync()
        {
            // Logs the text produced by decrypting the embedded Base64 string with prophash.
            Debug.WriteLine(GenUtil.Desync("iKhFL7KOh3IpJSsS9MWLJoXTFZQyYGPyNidAX4VqL28/CwtcMgvg0tlJA8Imgycj6T6Y5qvRdujdbubo9/J8rP/yvdqK8NXM", prophash));
            TriggerClientEvent("TelleRen-AnimalKingdom:Desync");
            // Stops this resource by its own name after all clients have been told.
            GenUtil.DesyncFix(GetCurrentResourceName());

        }

        private void LoadZones()
        {
            try
            {
                //Load file with all zone info in it
                String jsondata = "";
                String load = LoadResourceFile("TelleRen-AnimalKingdom", "zones.json");
                if (load != null && load != "")
                {
                    using (StringReader reader = new StringReader(load))
                    {
                        jsondata = reader.ReadToEnd();
                    }
                }

                // A missing or empty file leaves jsondata empty.
                List<AnimalZone> zones = JsonConvert.DeserializeObject<List<AnimalZone>>(jsondata);

                // A null deserialization result leaves an empty list, so EnterZone finds no zone
                // and spawns nothing.
                animalZones = zones ?? new List<AnimalZone>();
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine($"Loaded {animalZones.Count} Animal Zones");
            }
            catch (Exception e)
            {
                // Malformed JSON likewise leaves no zones.
                animalZones = new List<AnimalZone>();
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine(e.Message + e.StackTrace);
            }

        }

        //clean up
        private void OnPlayerDropped([FromSource] Player player, string reason)
        {
            // Drops tracking of the leaving player's animals; the entities themselves are not
            // deleted here.
            zoneAnimals.RemoveAll(za => za.ownerId == int.Parse(player.Handle));
        }

        /// <summary>
        /// Tops up the named zone to its max, after pruning entries whose entity is gone or dead.
        /// </summary>
        public async void EnterZone([FromSource] Player source, string name)
        {
            if (!synchronized) return;

            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine($"{source.Name} entered zone {name}");

            long t = GetGameTimer();
            // Waits up to 30 seconds in one-second steps for a running ZoneSpawn; if it is still
            // running, the request is dropped.
            if (SpawningActive)
            {
                while (SpawningActive && GetGameTimer() < t + 30000)
                {
                    await Delay(1000);
                }
            }

            if (SpawningActive) return;

            int count = 0;
            var check = zoneAnimals.FindAll(z => z.zoneId == name);
            if (check != null && check.Any())
            {
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine($"zone has {check.Count} animals");
                //check each net id to clear out old ones
                foreach (ZoneAnimals a in check)
                {
                    // An entity that no longer exists or has health at or below zero is flagged
                    // for removal.
                    if (!DoesEntityExist(NetworkGetEntityFromNetworkId(a.animalNetId)) || GetEntityHealth(NetworkGetEntityFromNetworkId(a.animalNetId))<=0)
                    {
                        // Dead animals are deleted by the server when CleanUpDead is on, which is
                        // the default.
                        if(GetEntityHealth(NetworkGetEntityFromNetworkId(a.animalNetId)) <= 0 && config.GetBoolValue("settings", "CleanUpDead", true))
                        {
                            Debug.WriteLine($"clearing dead animal");
                            DeleteEntity(NetworkGetEntityFromNetworkId(a.animalNetId));
                        }
                        else if (DoesEntityExist(NetworkGetEntityFromNetworkId(a.animalNetId)))
                        {
                            //the owner's client cleans it up
                            new PlayerList()[a.ownerId]?.TriggerEvent("TelleRen-AnimalKingdom:Client.Dead", a.animalNetId);
                        }
                        // Entries are flagged inside the loop and removed from zoneAnimals in a
                        // single pass afterwards.
                        a.toDelete = true;
                    }
                }

                zoneAnimals.RemoveAll(z => z.toDelete);
                // Recount after pruning, so only live animals count toward max.
                check = zoneAnimals.FindAll(z => z.zoneId == name);
                if (check != null && check.Any())
                {
                    count = check.Count;

                }
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine($"zone now has {count} animals");
            }
            else
            {
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine("zone has NO animals");
                count = 0;
            }
            

            AnimalZone az = animalZones.Find(z => z.zoneId == name);
            // For example, max 5 with 2 live animals spawns 3.
            if(az!=null && count < az.max)
            {
                if(config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine($"spawning {az.max - count} animals");
                await ZoneSpawn(az, az.max-count, source);
            }
            else
            {
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine("zone is not found or already has max animals");
            }
        }

        //only an animal that was spawned for the sender is removed and deleted
        private void ClearUncontrolled([FromSource] Player source, int animalNetId)
        {
            // RemoveAll only matches entries owned by the sender, so a positive count proves
            // ownership before the entity is deleted.
            if (zoneAnimals.RemoveAll(z => z.animalNetId == animalNetId && z.ownerId == int.Parse(source.Handle)) > 0)
                DeleteEntity(NetworkGetEntityFromNetworkId(animalNetId));
        }

        //request a spawn location where it can spawn safely (not in water, etc)
        //spawn should only be sent to one player, then 'AnimalSpawned' is triggered and syncs up the rest
        private async Task ZoneSpawn(AnimalZone zone, int toSpawn, Player source)
        {
            if (!synchronized) return;

            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine($"ZoneSpawn: {zone.animalGroups} {toSpawn} {source.Handle}");

            //cuz spawning is async, might be problems with going into a zone while it is spawning. Should wait
            //until spawning is completed. 
            SpawningActive = true;
            // Each failed attempt (ground height timeout, empty group, ped not created) is skipped
            // with continue, so fewer than toSpawn animals may appear.
            for (int i = 0; i < toSpawn; i++)
            {
                //get coords
                Vector3 coords = GetRandomCoordsInRadius(zone.coords, zone.radius);

                groundZ = -1f;
                GroundZReturned = false;
                long t = GetGameTimer();
                // The client replies through GetGroundZ; this loop polls every tick for up to 3
                // seconds.
                source.TriggerEvent("TelleRen-AnimalKingdom:Client.GetGroundZ", coords);
                while (!GroundZReturned && GetGameTimer() < t + 3000)
                {
                    await Delay(0);
                }
                if (!GroundZReturned)
                {
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine("groundz timed out");
                    continue;
                }

                // Split always returns at least one entry, so with a single group agi stays 0.
                string[] ag = zone.animalGroups.Split(',');
                int agi = 0;
                Random r = new Random();
                if (ag.Length > 0)
                {
                    if (ag.Length > 1)
                    {
                        agi = r.Next(0, ag.Length);
                    }
                }
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine($"groups index: {agi} group: {ag[agi]}");

                bool isbird = false;
                // Any group name containing "air", in any case, is reported to the client as a
                // bird.
                if(ag[agi].ToLower().Contains("air")) {
                    isbird = true;
                }

                // The group name is looked up in the AnimalGroups section; an unknown group gives
                // "" and this slot is skipped.
                string animalgroup = config.GetStringValue("AnimalGroups", ag[agi], "");
                if (!String.IsNullOrEmpty(animalgroup))
                {
                    string[] animals = animalgroup.Split(',');
                    string tospawn = animals[r.Next(0, animals.Length)];
                    
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine($"tospawn: {tospawn} {coords.X} {coords.Y} {coords.Z}");

                    //spawn the thing
                    int ped = CreatePed(30, (uint)GetHashKey(tospawn), coords.X, coords.Y, groundZ, r.Next(0, 360 ), true, false);
                    t = GetGameTimer();
                    while (!DoesEntityExist(ped) && GetGameTimer() < t + 3000)
                    {
                        await Delay(25);
                    }
                    if (!DoesEntityExist(ped)) continue;

                    // The pause grows with the batch: spawning 3 waits 300 ms after each ped.
                    await Delay(toSpawn * 100);

                    if (config.GetBoolValue("settings", "debug", false)) AddBlipForEntity(ped);

                    // The network id is the identifier shared with clients and stored in
                    // zoneAnimals.
                    int netId = NetworkGetNetworkIdFromEntity(ped);
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine($"ped: {ped} netid: {netId}");

                    //call client event
                    source.TriggerEvent("TelleRen-AnimalKingdom:Client.AnimalSpawned", netId, isbird);

                    //add to collection for sending to other clients when needed
                    ZoneAnimals zanimal = new ZoneAnimals();
                    zanimal.animalNetId = netId;
                    zanimal.zoneId = zone.zoneId;
                    // Stored as an int so OnPlayerDropped and ClearUncontrolled can match it
                    // against parsed player handles.
                    zanimal.ownerId = int.Parse(source.Handle);
                    zoneAnimals.Add(zanimal);
                }
            }
            // Cleared after the loop even when some spawns were skipped.
            SpawningActive = false;
        }

        private void GetGroundZ([FromSource] Player source, float height)
        {
            // Writes the shared fields that ZoneSpawn's polling loop reads.
            groundZ = height;
            GroundZReturned = true;
            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine($"groundz returned: {groundZ}");
        }

        public void LeaveZone([FromSource] Player source, string name)
        {
        }

        /// <summary>
        /// One entry of zones.json: an id matched against client zone names, a cap on live animals,
        /// a centre, a radius and comma-separated AnimalGroups names.
        /// </summary>
        public class AnimalZone
        {
            public String zoneId { get; set; }
            public int max { get; set; }
            public Vector3 coords { get; set; }
            public Single radius { get; set; }
            public string animalGroups { get; set; }
        }

        /// <summary>
        /// Picks a uniform angle and a distance uniform in [0, radius), so points cluster toward
        /// the centre; with radius 10 and a draw of 0.5 the point lies 5 units out. Z is copied
        /// from the centre and replaced later by the client's ground height.
        /// </summary>
        public Vector3 GetRandomCoordsInRadius(Vector3 center, float radius)
        {
            var rand = new Random();
            var angle = Math.PI * 2 * rand.NextDouble();
            var r = rand.NextDouble() * radius;

            var x = center.X + (float)(r * Math.Cos(angle));
            var y = center.Y + (float)(r * Math.Sin(angle));
            var z = center.Z;

            return new Vector3(x, y, z);
        }
    }

}
