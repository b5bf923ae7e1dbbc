/*
 * Sets up networked animals and fish merchant peds on the client. AnimalSpawned turns a network id
 * into a local ped. Birds are sent fleeing and may raise the shared global minimum flight height;
 * other animals start an AnimalWander loop inside their hunting zone's box. Each animal is then
 * recorded in the shared zoneAnimals list with this player as owner, and its relationship group
 * comes from config. Dead either releases a killed animal to the game or deletes it after a delay,
 * depending on the forceDelete setting. SpawnFishMerchant places an optional map blip and an
 * invincible local ped running a random idle scenario.
 */
using static TelleRen.Utilities.Client;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using System;
using System.Linq;
using System.Threading.Tasks;
using static CitizenFX.Core.Native.API;

namespace RenveVio.Client
{
    public partial class ClientMain : BaseScript
    {
        /// <summary>
        /// The check counter records how far setup got. Only a failure before check reaches 1 makes
        /// the server clear the uncontrolled animal; later failures are only logged, and the
        /// ZoneAnimals record may already be added.
        /// </summary>
        private void AnimalSpawned(int animalNetId, Boolean isbird, string model)
        {
            int check = 0;
            try
            {
                // If the id is unknown here or gives no handle, nothing is set up and the animal
                // is not recorded; only a debug line is written.
                if (NetworkDoesNetworkIdExist(animalNetId))
                {
                    int entityHandle = NetworkGetEntityFromNetworkId(animalNetId);
                    if (entityHandle > 0)
                    {
                        Ped thisPed = new Ped(entityHandle);

                        ZoneAnimals za = new ZoneAnimals();

                        check = 1;

                        if (isbird)
                        {
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("task bird flee");
                            Vector3 thispos = API.GetEntityCoords(entityHandle, false);
                            // flightHeight only ever rises. With 50 stored, a bird at Z 60 sets it
                            // to 65, while a bird at Z 40 leaves it at 50. The native applies the
                            // value to every bird.
                            if (thispos.Z > flightHeight) flightHeight = thispos.Z + 5.0f;
                            API.SetGlobalMinBirdFlightHeight(flightHeight);
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"new flight height min: {flightHeight}");
                            // The bird flees from its own position, out to 100 units, with no time
                            // limit (-1).
                            API.TaskSmartFleeCoord(entityHandle, thispos.X, thispos.Y, thispos.Z, 100f, -1, true, true);
                        }
                        else
                        {
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("task wander");
                            // The hunting zone's box comes back as a Vector4 read as X = minX, Y =
                            // minY, Z = maxX, W = maxY, which matches the way both calls below
                            // pass its parts.
                            Vector4 wdbox = GetBoundingBox(thisPed.State.Get("huntingzone"));
                            Vector3 thispos = thisPed.Position;
                            float thiswander = CalculateWanderRadius(thispos, wdbox.X, wdbox.Z, wdbox.Y, wdbox.W);
                            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine(string.Format("wander {0} {1}", wdbox, thiswander));
                            // The returned Task is not awaited, so the wander loop keeps running
                            // alongside the rest of this setup.
                            AnimalWander(entityHandle, new Vector3(wdbox.X, wdbox.Y, 0f), new Vector3(wdbox.Z, wdbox.W, 0f), thispos.Z);
                        }

                        // The zone is read again from the ped's state bag, and this client's
                        // server id is stored as owner.
                        za.animalNetId = animalNetId;
                        za.zone = thisPed.State.Get("huntingzone");
                        za.ownerId = Game.Player.ServerId;

                        zoneAnimals.Add(za);

                        check = 2;

                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("set mission entity");
                        SetEntityAsMissionEntity(entityHandle, true, true);

                        check = 3;

                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine("set default components");
                        SetPedComponentVariation(entityHandle, 0, 0, 0, 0);

                        check = 4;

                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"looking up hash {API.GetEntityModel(entityHandle)}");
                        // The stored hash is unsigned, so the signed value from GetHashKey is
                        // compared as uint; hashes above 2^31 match too.
                        HashLookup hL = AnimalHashLookup.Find(ah => ah.hash == (uint)GetHashKey(model));
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"spawned: {(hL != null ? hL.name : "hash not found")}");
                        // The config key in section AnimalRelationships is the animal's name, or
                        // "none" when the model hash is not in AnimalHashLookup. If the key is
                        // absent, DOMESTIC_ANIMAL is used.
                        API.SetPedRelationshipGroupHash(entityHandle, (uint)GetHashKey(config.GetStringValue("AnimalRelationships", hL != null ? hL.name : "none", "DOMESTIC_ANIMAL")));
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"set relationship: {config.GetStringValue("AnimalRelationships", hL != null ? hL.name : "none", "DOMESTIC_ANIMAL")}");

                        check = 5;

                    }
                    else
                    {
                        if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"network id 0?");
                    }
                }
                else
                {
                    if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine($"not found on network");
                }
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine(ex.Message + ex.StackTrace + " check: " + check);
                if (check < 1)
                {
                    TriggerServerEvent("TelleRen-AnimalKingdom:ClearUncontrolled", animalNetId);
                }
            }
        }

        /// <summary>
        /// Each pass picks a random point in the box and a random heading, walks there at speed
        /// 1.0, then sleeps 20 to 150 seconds. The loop ends only when a check after a sleep finds
        /// that the entity is gone.
        /// </summary>
        public async Task AnimalWander(int ped, Vector3 min, Vector3 max, float z)
        {
            while (DoesEntityExist(ped))
            {
                // For example, min.X 100, max.X 200 and NextDouble 0.25 give x = 125.
                float x = (float)(min.X + (rand.NextDouble() * (max.X - min.X)));
                float y = (float)(min.Y + (rand.NextDouble() * (max.Y - min.Y)));
                float heading = (float)(rand.NextDouble() * 360);
                float groundZ = z;
                // Probes for ground starting 10 units above z (the animal's height). If no ground
                // is found, the target keeps the given z.
                if (!GetGroundZFor_3dCoord(x, y, z + 10f, ref groundZ, false)) groundZ = z;
                // Clearing tasks first lets the new go-to replace any walk still in progress.
                API.ClearPedTasks(ped);
                API.TaskGoStraightToCoord(ped, x, y, groundZ, 1.0f, -1, heading, 0.5f);
                await Delay(rand.Next(20000, 150000));
            }
        }

        /// <summary>
        /// Returns the distance to the nearest of the four box edges, never less than 1. At (110,
        /// 50) in a box from X 100 to 200 and Y 0 to 80, the distances are 10, 90, 30 and 50, so
        /// the result is 10. A position outside the box gives a negative distance, which becomes 1.
        /// </summary>
        public float CalculateWanderRadius(Vector3 position, float minX, float maxX, float minY, float maxY)
        {
            float minDistanceX = position.X - minX;
            float maxDistanceX = maxX - position.X;
            float minDistanceY = maxY - position.Y;
            float maxDistanceY = position.Y - minY;

            float minDistance = Math.Min(Math.Min(minDistanceX, maxDistanceX), Math.Min(minDistanceY, maxDistanceY));

            return Math.Max(minDistance, 1f);
        }

        /// <summary>
        /// Being async void, callers cannot await it; exceptions are caught and logged here.
        /// </summary>
        private async void Dead(int animalNetId)
        {
            try
            {

                if (NetworkDoesNetworkIdExist(animalNetId))
                {
                    int entityHandle = NetworkGetEntityFromNetworkId(animalNetId);
                    if (entityHandle > 0)
                    {
                        if (config.GetBoolValue("settings", "forceDelete", false))
                        {
                            // The mission flag is dropped before control is requested. Each wait
                            // loop yields one frame at a time and stops after 1500 ms, whether or
                            // not control was gained.
                            SetEntityAsMissionEntity(entityHandle, false, false);
                            NetworkRequestControlOfEntity(entityHandle);
                            int timer = API.GetGameTimer();
                            while (!API.NetworkHasControlOfEntity(entityHandle) && API.GetGameTimer() < timer + 1500)
                            {
                                await Delay(0);
                            }
                            // Leaves the carcass in place for 20 seconds, then asks for control
                            // again (another client may have taken it) before deleting it.
                            await Delay(20000);
                            // After the 20 seconds the carcass stays in place, control is asked
                            // for again with the same 1.5 second limit before the delete.
                            NetworkRequestControlOfEntity(entityHandle);
                            timer = API.GetGameTimer();
                            while (!API.NetworkHasControlOfEntity(entityHandle) && API.GetGameTimer() < timer + 1500) await Delay(0);
                            API.DeleteEntity(ref entityHandle);
                        }
                        else
                        {
                            NetworkRequestControlOfEntity(entityHandle);
                            int timer = API.GetGameTimer();
                            while (!API.NetworkHasControlOfEntity(entityHandle) && API.GetGameTimer() < timer + 1500)
                            {
                                await Delay(0);
                            }
                            // Marking the entity as no longer needed lets the game remove it on
                            // its own.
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

        /// <summary>
        /// The ped and the optional chair are created with the network flag off, so they exist only
        /// on this client. The blip is added only if useBlipsForShacks, which defaults to true, is
        /// set.
        /// </summary>
        private async Task SpawnFishMerchant(Vector3 shackpos, float heading)
        {
            if (config.GetBoolValue("settings", "useBlipsForShacks", true))
            {
                int blip = API.AddBlipForCoord(shackpos.X, shackpos.Y, shackpos.Z);
                API.SetBlipColour(blip, 3);
                API.SetBlipSprite(blip, 474);
                API.SetBlipAsShortRange(blip, true);
                API.BeginTextCommandSetBlipName("STRING");
                API.AddTextComponentSubstringPlayerName("Fishing/Hunting Merchant");
                API.EndTextCommandSetBlipName(blip);
            }

            // Only results 2 and 3 change the model; any other value keeps the first one.
            int whichped = utils.GetRandomIntInRange(1, 3);
            string model = "a_m_m_hillbilly_01";
            if (whichped == 2)
            {
                model = "a_m_m_hillbilly_02";
            }
            else if (whichped == 3)
            {
                model = "s_m_m_trucker_01";
            }
            await utils.LoadModel(model);
            int ped = CreatePed(0, (uint)GetHashKey(model), shackpos.X, shackpos.Y, shackpos.Z, heading, false, false);
            int timer = API.GetGameTimer();
            // Waits at most 3 seconds for the ped to appear. On timeout it logs and carries on
            // with the same handle.
            while (!API.DoesEntityExist(ped))
            {
                if (API.GetGameTimer() > timer + 3000)
                {
                    Debug.WriteLine("ped creation timed out");
                    break;
                }
                await Delay(0);
            }

            // Results 2 to 6 each pick a scenario; any other value keeps WORLD_HUMAN_SMOKING.
            whichped = utils.GetRandomIntInRange(1, 7);
            int chair = -1;

            string scenario = "WORLD_HUMAN_SMOKING";
            if (whichped == 2)
            {
                scenario = "WORLD_HUMAN_AA_COFFEE";
            }
            else if (whichped == 3)
            {
                scenario = "WORLD_HUMAN_AA_SMOKE";
            }
            else if (whichped == 4)
            {
                scenario = "Standing";
            }
            else if (whichped == 5)
            {
                scenario = "WORLD_HUMAN_DRINKING";
            }
            else if (whichped == 6)
            {
                scenario = "WORLD_HUMAN_STAND_MOBILE";
            }

            if (config.GetBoolValue("settings", "debug", false)) Debug.WriteLine(scenario);

            Vector3 coords = Game.PlayerPed.Position;

            Ped p = new Ped(ped);
            // The third argument replicates the fishmerch flag in the ped's state bag.
            p.State.Set("fishmerch", true, true);
            

            // For seated scenarios a deck chair is placed just behind and below the ped, turned to
            // face the other way, and given physics. It then has one second to settle before its
            // position is read.
            if (scenario.Contains("SEAT"))
            {
                await utils.LoadModel("prop_old_deck_chair");
                Vector3 os = API.GetOffsetFromEntityInWorldCoords(ped, 0f, -0.1f, -1f);
                chair = API.CreateObject(API.GetHashKey("prop_old_deck_chair"), os.X, os.Y, os.Z, false, false, false);
                while (!API.DoesEntityExist(chair)) await Delay(0);
                API.SetEntityHeading(chair, heading - 180);
                API.SetEntityHasGravity(chair, true);
                API.ActivatePhysics(chair);
                await Delay(1000);
                coords = API.GetEntityCoords(chair, false);
            }


            // A duration of -1 keeps the scenario running until it is interrupted.
            API.TaskStartScenarioInPlace(ped, scenario, -1, true);
            API.SetPedKeepTask(ped, true);
            // Blocking non-temporary events keeps the ped in its scenario instead of reacting to
            // the world; invincibility keeps it from being killed.
            API.SetBlockingOfNonTemporaryEvents(ped, true);
            API.SetEntityInvincible(ped, true);
        }
    }
}
