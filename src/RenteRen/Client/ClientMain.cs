using static TelleRen.Utilities.Client;
using CitizenFX.Core;
using CitizenFX.Core.Native;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

using static CitizenFX.Core.Native.API;


namespace RenteRen.Client
{
    public class ClientMain : BaseScript
    {
        private CommonFunctions utils = new CommonFunctions();
        private Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-AnimalKingdom", "settings.ini");

        public class HashLookup
        {
            public string name { get; set; }
            public uint hash { get; set; }
        }

        string DesyncKey = "";
        bool isStarted = false;
        bool desynced = false;

        float flightHeight = 0;

        List<HashLookup> AnimalHashLookup = new List<HashLookup>(); //this stores each model hash and named value

        List<TelleRen.Models.ZoneAnimals> zoneAnimals = new List<TelleRen.Models.ZoneAnimals>();

        public class AnimalZone
        {
            public string zoneId { get; set; }
            public Vector3 coords { get; set; }
            public float radius { get; set; }
        }

        List<AnimalZone> animalZones = new List<AnimalZone>();
        string currentZone = "";

        public ClientMain()
        {

            // Event handlers
            EventHandlers["TelleRen-AnimalKingdom:StartScript"] += new Action<string>(StartScript);
            EventHandlers["TelleRen-AnimalKingdom:DesyncReturn"] += new Action<string>(DesyncReturn);
            EventHandlers["TelleRen-AnimalKingdom:Desync"] += new Action(Desync);

            Tick += OnPlayerSpawned;

            //ground z values for points are computed on request using the method below
            EventHandlers["TelleRen-AnimalKingdom:Client.GetGroundZ"] += new Action<Vector3>(GetGroundZ);
            EventHandlers["TelleRen-AnimalKingdom:Client.AnimalSpawned"] += new Action<int, bool>(AnimalSpawned);

            EventHandlers["TelleRen-AnimalKingdom:Client.Dead"] += new Action<int>(Dead);
        }

        private void DesyncReturn(string s)
        {
            DesyncKey = s;
        }

        private async void StartScript(string prophandle)
        {
            if (!isStarted)
            {
                DesyncKey = "";
                TriggerServerEvent("TelleRen-AnimalKingdom:DesyncProtector", config.GetStringValue("settings", "DesyncKey", "111111111111"));
                // Spins until DesyncReturn sets the key; if the server never answers, this waits
                // forever and isStarted stays false.
                while (DesyncKey == "")
                {
                    await BaseScript.Delay(1);
                }

                //if the server decides that the key doesn't match and returns
                //different then uh..oh
                if (prophandle != DesyncKey)
                {
                    // isStarted is set even on a mismatch, so a second StartScript event never
                    // re-runs the key check.
                    isStarted = true;
                    Debug.WriteLine("Not started");
                    return;
                }
                isStarted = true;
                Debug.WriteLine("Started");
                animalZones = JsonConvert.DeserializeObject<List<AnimalZone>>(LoadResourceFile("TelleRen-AnimalKingdom", "zones.json") ?? "") ?? new List<AnimalZone>();
                await LoadAnimals();
                Tick += ZoneWatch;
            }
        }

        //tells the server when the player walks into or out of a zone's circle
        async Task ZoneWatch()
        {
            await Delay(500);
            AnimalZone inside = animalZones.Find(z => utils.GetDistanceBetweenPoints(Game.PlayerPed.Position, z.coords, false) <= z.radius);
            string zone = inside != null ? inside.zoneId : "";
            if (zone == currentZone) return;
            if (currentZone != "") TriggerServerEvent("TelleRen-AnimalKingdom:LeaveZone", currentZone);
            if (zone != "") TriggerServerEvent("TelleRen-AnimalKingdom:EnterZone", zone);
            currentZone = zone;
        }

        async Task OnPlayerSpawned()
        {
            // Runs on the first tick only: waits 1.2 seconds, tells the server once, then unhooks
            // itself so it never fires again.
            await Delay(1200);
            TriggerServerEvent("TelleRen-AnimalKingdom:PlayerSpawned");
            Tick -= OnPlayerSpawned;
        }

        void Desync()
        {
            desynced = true;
        }

        //this function loads animal models and their hashes, configure the models in the config file: settings.ini
        async Task LoadAnimals() //alot better startup/loading/stability by passing the already calculated hash to spawning functions
        {
            // Every group is joined with a trailing comma, so empty groups or a trailing comma
            // give empty names; Distinct keeps one empty entry and it is still passed to
            // LoadModel.
            string AllAnimals = "";

            //WILD
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-LAND-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-AIR-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-LAND-UNSAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-AIR-UNSAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-WATER-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-WATER-UNSAFE", "") + ",";

            //CITY
            AllAnimals += config.GetStringValue("AnimalGroups", "CITY-LAND", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "CITY-AIR", "") + ",";

            //ZOO
            AllAnimals += config.GetStringValue("AnimalGroups", "ZOO", "") + ",";

            //LAB
            AllAnimals += config.GetStringValue("AnimalGroups", "LAB", "") + ",";

            //MYTHICAL
            AllAnimals += config.GetStringValue("AnimalGroups", "MYTHICAL-CREATURES", "");

            // Relationship value 2 is set in both directions, since each group's attitude to the
            // other is stored separately.
            SetRelationshipBetweenGroups(2, GetPedRelationshipGroupHash(Game.PlayerPed.Handle), (uint)GetHashKey("DOMESTIC_ANIMAL"));
            SetRelationshipBetweenGroups(2, (uint)GetHashKey("DOMESTIC_ANIMAL"), GetPedRelationshipGroupHash(Game.PlayerPed.Handle));

            string[] AnimalList = AllAnimals.Split(',');
            // Duplicates across groups are dropped so each model is loaded and hashed once, e.g.
            // "a,b,a" gives a and b.
            List<string> uniqueAnimals = AnimalList.Distinct().ToList();

            // Replaced rather than cleared, so a reload starts from an empty table.
            AnimalHashLookup = new List<HashLookup>();

            foreach (string animal in uniqueAnimals) //load animal models and hashes
            {
                await utils.LoadModel(animal);
                HashLookup h = new HashLookup();
                h.name = animal;
                h.hash = (uint)GetHashKey(animal);
                AnimalHashLookup.Add(h);
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"hashtable: {h.name} {h.hash}");
            }
        }


        void AnimalSpawned(int animalNetId, bool isbird)//takes an animal spawned by the server and tasks it using a few natives
        {
            int check = 0;
            // A player in an aircraft or more than 10 units above ground does not task the animal;
            // the server is told to drop it instead.
            if (IsPedInFlyingVehicle(Game.PlayerPed.Handle)  || GetEntityHeightAboveGround(Game.PlayerPed.Handle) > 10f)
            {
                //this event clears animals from a server side list of animals spawned if the player is flying or way up high
                TriggerServerEvent("TelleRen-AnimalKingdom:ClearUncontrolled", animalNetId);
                return;
            }

            try
            {
                if (NetworkDoesNetworkIdExist(animalNetId))
                {
                    int entityHandle = NetworkGetEntityFromNetworkId(animalNetId);

                    if (entityHandle > 0)
                    {
                        // check records how far tasking got, so the catch block knows whether
                        // the entity was ever resolved.
                        check = 1;
                        //try to task it
                        if (isbird)
                        {
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("task bird flee");
                            Vector3 position = GetEntityCoords(entityHandle, false);
                            // The minimum only ever rises and is kept for the session; e.g. a bird
                            // at Z 40 with the minimum at 30 raises it to 45.
                            if (position.Z > flightHeight) flightHeight = position.Z + 5f;//5 is arbitrary, but is needed to clear peds as they are being spawned
                            SetGlobalMinBirdFlightHeight(flightHeight);
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"new flight height min: {flightHeight}");
                            // Flees from its own position, so it moves off in any direction rather
                            // than away from a given threat.
                            TaskSmartFleeCoord(entityHandle, position.X, position.Y, position.Z, 100, -1, true, true);
                        }
                        else
                        {
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("task wander");
                            TaskWanderStandard(entityHandle, 10.0f, 10);
                        }
                        check = 2;
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("set mission entity");
                        // Mission entity keeps the game from removing the animal on its own while
                        // it is tasked.
                        SetEntityAsMissionEntity(entityHandle, true, true);
                        check = 3;
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("set default components");
                        SetPedComponentVariation(entityHandle, 0, 0, 0, 0);
                        check = 4;

                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"looking up hash {GetEntityModel(entityHandle)}");
                        // Finds the config name of this model; it is null if the model is not in
                        // the loaded groups, for example if LoadAnimals has not run.
                        var foundanimal = AnimalHashLookup.Find(ah => ah.hash == (uint)GetEntityModel(entityHandle));
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("spawned: " + (foundanimal != null ? foundanimal.name : "hash not found"));
                        // Relationship group comes from the AnimalRelationships section keyed by
                        // model name; unknown models look up "none", and a missing key falls back
                        // to DOMESTIC_ANIMAL.
                        SetPedRelationshipGroupHash(entityHandle, (uint)GetHashKey(config.GetStringValue("AnimalRelationships", (foundanimal != null ? foundanimal.name : "none"), "DOMESTIC_ANIMAL")));

                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("set relationship: " + config.GetStringValue("AnimalRelationships", (foundanimal != null ? foundanimal.name : "none"), "DOMESTIC_ANIMAL"));
                        check = 5;
                    }
                    else
                    {
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("network id 0?");
                    }
                }
                else
                {
                    if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("not found on network");
                }
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine(ex.Message + ex.StackTrace + " check: " + check);

                //check = 0 entity handle not found, so the network id is probably incorrect somehow
                //check = 1 to 5 entity handle is found, but something went wrong further along
                if (check < 1)
                {
                    //this event clears animals from a server side list of animals spawned
                    TriggerServerEvent("TelleRen-AnimalKingdom:ClearUncontrolled", animalNetId);
                }
            }
        }

        private async void Dead(int animalNetId)//cleanup the animal after some seconds after the server says it is dead
        {
            try
            {
                //this can be valid, while dead because of the timer, some other entity for the event can come along and take control of it
                //we need to request control again so it gets deleted or set as no longer needed
                if (NetworkDoesNetworkIdExist(animalNetId))
                {
                    int entityHandle = NetworkGetEntityFromNetworkId(animalNetId);
                    if (entityHandle > 0)
                    {
                        if (config.GetBoolValue("settings", "forceDelete", false))
                        {
                            // The mission flag is cleared first so the entity can be deleted after
                            // the wait.
                            SetEntityAsMissionEntity(entityHandle, false, false);
                            NetworkRequestControlOfEntity(entityHandle);
                            int timeout = GetGameTimer();
                            // Waits at most 1.5 seconds for control; the code goes on whether
                            // control was gained or not.
                            while (!NetworkHasControlOfEntity(entityHandle) && GetGameTimer() < (timeout + 1500))
                            {
                                await Delay(0);
                            }

                            // Body stays for 20 seconds before deletion; another client may take
                            // control meanwhile, so control is requested again before deleting.
                            await Delay(20000);
                            NetworkRequestControlOfEntity(entityHandle);
                            timeout = GetGameTimer();
                            while (!NetworkHasControlOfEntity(entityHandle) && GetGameTimer() < (timeout + 1500)) await Delay(0);
                            DeleteEntity(ref entityHandle);
                        }
                        else
                        {
                            NetworkRequestControlOfEntity(entityHandle);
                            int timeout = GetGameTimer();
                            while (!NetworkHasControlOfEntity(entityHandle) && GetGameTimer() < (timeout + 1500))
                            {
                                await Delay(0);
                            }
                            // Without forceDelete the game is left to remove the body when it
                            // chooses.
                            SetEntityAsNoLongerNeeded(ref entityHandle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine(ex.Message + ex.StackTrace);
            }
        }

        async void GetGroundZ(Vector3 coords)
        {
            int j;
            float z = 0f;
            // Collision is requested and the probe tried up to six times (0 to 5), 100 ms apart
            // so the collision can load, until ground is found.
            for (j = 0; j <= 5; j++)
            {
                RequestAdditionalCollisionAtCoord(coords.X, coords.Y, coords.Z);
                // Probes from 500 units above the given point so ground below it is found; z stays
                // 0 if no ground is found.
                if (GetGroundZFor_3dCoord(coords.X, coords.Y, (coords.Z + 500), ref z, false)) break;
                await Delay(100);
            }

            TriggerServerEvent("TelleRen-AnimalKingdom:Server.GetGroundZ", z);
        }
    }
}
