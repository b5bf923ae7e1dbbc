/*
 * Client-side helpers for a CitizenFX script. Client sends notifications to whichever of two
 * notification resources is started, and falls back to the game's own feed when neither is. The
 * nested CommonFunctions class holds utilities for loading assets, finding the nearest ped,
 * vehicle, object or player, ray casting, vector maths, formatting numbers and times, and drawing
 * 3D text and bounding boxes. Most methods call game natives directly and read the local player
 * ped on each call, so nothing carries over between calls except the PedTypeAnimal constant. Async
 * methods wait with BaseScript.Delay, so they must run inside the script's scheduler, and the
 * drawing methods render for a single frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;
using static CitizenFX.Core.BaseScript;
using Entity = CitizenFX.Core.Entity;
using Player = CitizenFX.Core.Player;
using Ped = CitizenFX.Core.Ped;
using Vehicle = CitizenFX.Core.Vehicle;
using PlayerList = CitizenFX.Core.PlayerList;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json;

namespace TelleRen.Utilities
{
    /// <summary>
    /// Derives from BaseScript so an instance can reach Exports; CommonFunctions.Notify constructs
    /// a fresh one for each message.
    /// </summary>
    public class Client : BaseScript
    {
        public Client()
        {
        }
        /// <summary>
        /// Resources are checked in a fixed order, TelleRen-Notify first and then pNotify, so when
        /// both are started only the first gets the message. Each export receives an anonymous
        /// object whose property names come from the parameter names, so renaming a parameter
        /// changes the payload keys.
        /// </summary>
        public void NotifyFunc(string message, string type, int timeOut = 5000)
        {
            if (GetResourceState(resourceName: "TelleRen-Notify") == "started")
            {
                // This payload also carries show = true, which the second resource's payload does
                // not.
                Exports["TelleRen-Notify"].bdNotify(new { message, type, timeOut, show = true });
            }
            else if (GetResourceState(resourceName: "pNotify") == "started")
            {
                Exports["pNotify"].SendNotification(new { message, type, timeOut });
            }
            else
            {
                // Default GTA notifications when neither TelleRen-Notify nor pNotify is in use.
                SetNotificationTextEntry("STRING");
                AddTextComponentString(message);
                DrawNotification(true, false);
            }
        }

        public class Objects
        {
            /// <summary>
            /// Plain result holder filled by RayCastGameplayCamera: whether the ray hit, where it
            /// ended and the entity handle it reported.
            /// </summary>
            public class RayCastObj
            {
                public bool hit { get; set; }
                public Vector3 hitPosition { get; set; }
                public int entity { get; set; }
            }
        }


        public class CommonFunctions
        {
            /// <summary>
            /// Compared against GetPedType in the first two GetClosestPed overloads to skip peds of
            /// that type.
            /// </summary>
            public const int PedTypeAnimal = 28;

            /// <summary>
            /// The loop is a do-while, so at least one Delay(1) happens even if the dictionary is
            /// already loaded. After 10 seconds it logs and returns normally, so callers cannot
            /// tell a timeout from success and must check HasAnimDictLoaded themselves if it
            /// matters.
            /// </summary>
            public async Task LoadAnim(string dictionary)
            {
                var t1 = GetGameTimer();
                RequestAnimDict(dictionary);
                do
                {
                    if (GetGameTimer() - t1 > 10000) // 10-second timeout
                    {
                        Debug.WriteLine($"Animation load timed out: {dictionary}");
                        break;
                    }
                    await Delay(1);
                } while (!HasAnimDictLoaded(dictionary));
            }

            /// <summary>
            /// Polls each frame for up to 3000 ms of game time, then always waits a further 100 ms,
            /// whether the model loaded or timed out. A timeout only logs. Casting to uint keeps
            /// the bit pattern, so a negative signed hash names the same model.
            /// </summary>
            public async Task LoadModel(int modelhash)
            {
                RequestModel((uint)modelhash);
                var t = GetGameTimer() + 3000;
                while (!HasModelLoaded((uint)modelhash))
                {
                    if (GetGameTimer() > t)
                    {
                        Debug.WriteLine($"Model load timed out: {modelhash}");
                        break;
                    }
                    await Delay(0);
                }
                await Delay(100);
            }

            /// <summary>
            /// Same flow as the int overload, but the name is hashed with GetHashKey first, and a
            /// timeout logs the name rather than the hash.
            /// </summary>
            public async Task LoadModel(string modelname)
            {
                var modelhash = (uint)GetHashKey(modelname);
                RequestModel(modelhash);
                var t = GetGameTimer() + 3000;
                while (!HasModelLoaded(modelhash))
                {
                    if (GetGameTimer() > t)
                    {
                        Debug.WriteLine($"Model load timed out: {modelname}");
                        break;
                    }
                    await BaseScript.Delay(0);
                }
                await BaseScript.Delay(100);
            }

            /// <summary>
            /// Unlike the model and animation loaders this has no timeout: it polls every 10 ms
            /// until the asset reports loaded, so a name that never loads leaves the task pending
            /// indefinitely. The request is skipped when the asset is already loaded.
            /// </summary>
            public async Task LoadPFX(string pfxname)
            {
                if (!HasNamedPtfxAssetLoaded(pfxname)) RequestNamedPtfxAsset(pfxname);
                while (!HasNamedPtfxAssetLoaded(pfxname)) await BaseScript.Delay(10);
            }

            /// <summary>
            /// Creates a networked ped with the source ped's model at Position with heading 0, then
            /// copies the source's appearance onto it. CreatePed needs that model loaded, which
            /// LoadModel can ensure. Marked async but awaits nothing, so the task is already
            /// complete when it returns.
            /// </summary>
            public async Task<int> ClonePed(int PedToCloneId, Vector3 Position)
            {
                // Create a new ped and clone the target ped's appearance onto it.
                var newPed = CreatePed(6, (uint)GetEntityModel(PedToCloneId), Position.X, Position.Y, Position.Z, 0, true, false);
                ClonePedToTarget(PedToCloneId, newPed);
                return newPed;
            }

            /// <summary>
            /// Wraps the handles in Ped objects and turns ped1 toward ped2 using only X and Y, so
            /// any height difference is ignored. away subtracts 180, which can give a negative
            /// heading (90 becomes -90). The turn is issued as a task with timeout -1 rather than
            /// set instantly.
            /// </summary>
            public void EntityFaceEntity(int ped1, int ped2, bool away = false)
            {
                Ped p1 = new Ped(ped1);
                Ped p2 = new Ped(ped2);
                var deltaX = p2.Position.X - p1.Position.X;
                var deltaY = p2.Position.Y - p1.Position.Y;
                var heading = GetHeadingFromVector_2d(deltaX, deltaY);
                if (away) heading = heading - 180.0f;
                p1.Task.AchieveHeading(heading, -1);
                return;
            }

            /// <summary>
            /// Same as the handle overload but takes Ped objects. A call with just two Peds binds
            /// to the overload without the bool, because C# prefers the candidate that needs no
            /// default arguments.
            /// </summary>
            public void EntityFaceEntity(Ped p1, Ped p2, bool away = false)
            {
                var deltaX = p2.Position.X - p1.Position.X;
                var deltaY = p2.Position.Y - p1.Position.Y;
                var heading = GetHeadingFromVector_2d(deltaX, deltaY);
                if (away) heading = heading - 180.0f;
                p1.Task.AchieveHeading(heading, -1);
                return;
            }

            /// <summary>
            /// Unlike the other overloads, the delta runs from p2 to p1, it moves p2 rather than
            /// p1, and it sets Heading directly so the change is immediate rather than a task. The
            /// value assigned is currentheading or currentheading plus 180.
            /// </summary>
            public void EntityFaceEntity(Ped p1, Ped p2, float currentheading)
            {
                var deltaX = p1.Position.X - p2.Position.X;
                var deltaY = p1.Position.Y - p2.Position.Y;
                var heading = GetHeadingFromVector_2d(deltaX, deltaY);
                if ((heading - currentheading) > ((heading + 180) - currentheading))
                {
                    p2.Heading = currentheading;
                    return;
                }
                else
                {
                    p2.Heading = currentheading + 180;
                    return;
                }
            }
            /// <summary>
            /// Two-ped form that passes timeout 0 to AchieveHeading instead of -1.
            /// </summary>
            public void EntityFaceEntity(Ped p1, Ped p2)
            {
                var deltaX = p2.Position.X - p1.Position.X;
                var deltaY = p2.Position.Y - p1.Position.Y;
                var heading = GetHeadingFromVector_2d(deltaX, deltaY);
                p1.Task.AchieveHeading(heading, 0);
                return;
            }

            /// <summary>
            /// Without lastVehicle, returns null when the local ped is not in a vehicle. With
            /// lastVehicle, returns LastVehicle whether or not the ped is seated now.
            /// </summary>
            public Vehicle GetVehicle(bool lastVehicle = false)
            {
                if (!lastVehicle)
                {
                    if (Game.PlayerPed.IsInVehicle()) return Game.PlayerPed.CurrentVehicle;
                    else return null;
                }
                else return Game.PlayerPed.LastVehicle;
            }
            /// <summary>
            /// Same rules, applied to another player's character.
            /// </summary>
            public Vehicle GetVehicle(Player player, bool lastVehicle = false)
            {
                if (!lastVehicle)
                {
                    if (player.Character.IsInVehicle()) return player.Character.CurrentVehicle;
                    else return null;
                }
                else return player.Character.LastVehicle;
            }
            public uint GetVehicleModel(int vehicle)
            {
                return (uint)GetEntityModel(vehicle);
            }

            /// <summary>
            /// Polls every 100 ms while the script task status on the player's ped is below 3. A
            /// status already at 3 or more returns true at once. Otherwise at least one 100 ms wait
            /// happens, and false comes only once more than timeout ms have passed.
            /// </summary>
            public async Task<bool> WaitForScriptTask(Player player, uint task, int timeout)
            {
                var timer = GetGameTimer();
                while (GetScriptTaskStatus(player.Character.Handle, task) < 3)
                {
                    await BaseScript.Delay(100);
                    if (GetGameTimer() - timer > timeout)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Adds one to ending before calling the native, so callers pass an inclusive upper
            /// bound; for example (1, 6) calls the native with (1, 7). An ending of int.MaxValue
            /// wraps to int.MinValue in the addition.
            /// </summary>
            public int GetRandomIntInRange(int starting, int ending)
            {
                return CitizenFX.Core.Native.API.GetRandomIntInRange(starting, ending + 1);
            }

            public string PadNumber(double total)
            {
                // The number is written with a '.' whatever the machine's culture. For example,
                // 5.5 gives "5.50", 5 gives "5.00", and 5.123 keeps all three digits.
                string d = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string[] cents = d.Split('.');
                string mycents = cents.Length > 1 ? cents[1] : null;
                if (mycents != null)
                {
                    if (mycents.Length == 1)
                    {
                        mycents = cents[1] + "0";
                    }
                }
                else
                {
                    mycents = "00";
                }
                // The sign stays on the integer part, so -5.5 gives "-5.50".
                string padNumber = cents[0] + "." + mycents;
                return padNumber;
            }

            /// <summary>
            /// Minutes are not padded and never roll into hours, while seconds below 10 get a
            /// leading zero: 125 gives "2:05", 59 gives "0:59" and 3700 gives "61:40".
            /// </summary>
            public string FormatTime(int seconds)
            {
                int minutes = 00;
                string txt_minutes = "00";
                string txt_seconds = "00";
                string printable = "00:00";
                // Below 60 the minutes stay 0 and the seconds pass through unchanged.
                if (seconds >= 60)
                {
                    minutes = (int)Math.Floor((double)seconds / 60);
                    seconds = (int)Math.Floor((double)seconds - (minutes * 60));
                }
                txt_minutes = minutes.ToString();
                if (seconds < 10)
                {
                    txt_seconds = "0" + Math.Floor((double)seconds).ToString();
                }
                else
                {
                    txt_seconds = Math.Floor((double)seconds).ToString();
                }
                printable = txt_minutes + ":" + txt_seconds;
                return printable;
            }

            /// <summary>
            /// Tests min before max, so when min is greater than max the result is min for values
            /// under min and max for all others. For example Clamp(5, 10, 0) gives 10 and Clamp(20,
            /// 10, 0) gives 0.
            /// </summary>
            public float Clamp(float value, float min, float max)
            {
                if (value < min)
                    return min;
                else if (value > max)
                    return max;
                else
                    return value;
            }
            /// <summary>
            /// Same order of tests as the float overload, so the same min-over-max behaviour holds.
            /// </summary>
            public int Clamp(int value, int min, int max)
            {
                if (value < min)
                    return min;
                else if (value > max)
                    return max;
                else
                    return value;
            }
            public double Clamp(double value, double min, double max)
            {
                if (value < min)
                    return min;
                else if (value > max)
                    return max;
                else
                    return value;
            }

            /// <summary>
            /// Measures 3D distance from the local ped. The best distance starts at radius and must
            /// be beaten strictly, so an object exactly at radius is never returned, and ties keep
            /// the earlier object in pool order. Returns -1 when nothing lies inside the radius.
            /// </summary>
            public int GetClosestObject(float radius = 10f)
            {
                var Distance = radius;
                int id = -1;
                foreach (int obj in GetGamePool("CObject"))
                {
                    Vector3 objCoords = GetEntityCoords(obj, false);
                    float dstTo = GetDistanceBetweenCoords(objCoords.X, objCoords.Y, objCoords.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                    if (dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = obj;
                        }
                    }
                }
                return id;
            }

            /// <summary>
            /// Same nearest-object search as GetClosestObject. When classBlacklist is given, each
            /// vehicle's class number is turned into a decimal string and compared, so entries must
            /// be numbers such as "18", not class names. A null list skips the class lookup
            /// entirely.
            /// </summary>
            public int GetClosestVehicle(float radius = 10f, string[] classBlacklist = null)
            {
                var Distance = radius;
                int id = -1;
                foreach (int veh in GetGamePool("CVehicle"))
                {
                    if (classBlacklist != null)
                    {
                        uint model = (uint)GetEntityModel(veh);
                        int vehicleClass = GetVehicleClassFromName(model);
                        if (classBlacklist.Contains(vehicleClass.ToString()))
                            continue;
                    }
                    Vector3 vehicleCoords = GetEntityCoords(veh, false);
                    float dstTo = GetDistanceBetweenCoords(vehicleCoords.X, vehicleCoords.Y, vehicleCoords.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                    if (dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = veh;
                        }
                    }
                }
                return id;
            }

            /// <summary>
            /// Keeps only vehicles whose class number, written as a decimal string, equals vehclass
            /// exactly, so "07" never matches class 7. Otherwise the search matches
            /// GetClosestVehicle.
            /// </summary>
            public int GetClosestVehicleByClass(string vehclass, float radius = 10f)
            {
                var Distance = radius;
                int id = -1;
                foreach (int veh in GetGamePool("CVehicle"))
                {
                    uint model = (uint)GetEntityModel(veh);
                    int vehicleClass = GetVehicleClassFromName(model);
                    if (vehclass != vehicleClass.ToString())
                        continue;
                    Vector3 vehicleCoords = GetEntityCoords(veh, false);
                    float dstTo = GetDistanceBetweenCoords(vehicleCoords.X, vehicleCoords.Y, vehicleCoords.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                    if (dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = veh;
                        }
                    }
                }
                return id;
            }

            /// <summary>
            /// Returns (-1, -1) when the vehicle reports one door or when no door is checked within
            /// 10000 units. Otherwise the tuple holds the nearest door index and its 3D distance
            /// from the local ped's coordinates.
            /// </summary>
            public Tuple<int, float> GetClosestVehicleDoor(int vehicle)
            {
                var PlayerPedPos = GetEntityCoords(GetPlayerPed(PlayerId()), false);
                if (GetNumberOfVehicleDoors(vehicle) == 1) return new Tuple<int, float>(-1, -1f);
                Tuple<int, float> tup = new Tuple<int, float>(-1, -1f);
                var doorSelected = -1;
                float distance = 10000.0f;
                // find the door closest to the player
                for (var door = 0; door < GetNumberOfVehicleDoors(vehicle) - 1; door++)
                {
                    // Each door is judged by its entry position, not by the door itself.
                    var pos = GetEntryPositionOfDoor(vehicle, door);
                    var dist = GetDistanceBetweenCoords(pos.X, pos.Y, pos.Z, PlayerPedPos.X, PlayerPedPos.Y, PlayerPedPos.Z, true);
                    if (dist < distance)
                    {
                        doorSelected = door;
                        distance = dist;
                        tup = new Tuple<int, float>(doorSelected, distance);
                    }
                }
                return tup;
            }

            /// <summary>
            /// The Players argument hides BaseScript.Players, so whichever list is passed in is
            /// searched. Inactive players, the local ped and invisible characters are skipped.
            /// Distances are floored to whole units and the tuple carries the floored value, so 3.7
            /// becomes 3. Returns (null, -1) when nobody qualifies, and ties keep the earlier
            /// player.
            /// </summary>
            public Tuple<Player, double> GetClosestPlayer(PlayerList Players)
            {
                Tuple<Player, double> tup = new Tuple<Player, double>(null, -1);
                var Distance = 10000;
                Player closestPlayer = null;
                foreach (Player p in Players)
                {
                    var x = p.Character;
                    if (NetworkIsPlayerActive(p.Handle))
                    {
                        if (x.Handle != Game.PlayerPed.Handle)
                        {
                            var dstTo = Math.Floor(GetDistanceBetweenEntities(Game.PlayerPed, x));
                            if (dstTo < Distance && x.IsVisible && x != Game.PlayerPed)
                            {
                                Distance = (int)dstTo;
                                closestPlayer = p;
                            }
                        }
                    }
                }
                if (closestPlayer != null)
                {
                    tup = new Tuple<Player, double>(closestPlayer, Distance);
                }
                return tup;
            }

            /// <summary>
            /// Skips player peds and peds of type PedTypeAnimal; otherwise it uses the strict
            /// inside-radius search of GetClosestObject.
            /// </summary>
            public int GetClosestPed(float radius = 10f)
            {
                var Distance = radius;
                int id = -1;
                foreach (int ped in GetGamePool("CPed"))
                {
                    if (IsPedAPlayer(ped) || GetPedType(ped) == PedTypeAnimal) continue;
                    Vector3 pedCoords = GetEntityCoords(ped, false);
                    float dstTo = GetDistanceBetweenCoords(pedCoords.X, pedCoords.Y, pedCoords.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                    if (dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = ped;
                        }
                    }
                }
                return id;
            }

            /// <summary>
            /// Adds a lower bound: peds nearer than min are ignored, as are peds in any vehicle and
            /// dead or dying peds. With min 2 and radius 10, peds at 1 and 5 give the one at 5.
            /// </summary>
            public int GetClosestPed(float min, float radius = 10f)
            {
                var Distance = radius;
                int id = -1;
                foreach (int ped in GetGamePool("CPed"))
                {
                    if (IsPedAPlayer(ped) || GetPedType(ped) == PedTypeAnimal || IsPedInAnyVehicle(ped, true) || IsPedDeadOrDying(ped, true)) continue;
                    Vector3 pedCoords = GetEntityCoords(ped, false);
                    float dstTo = GetDistanceBetweenCoords(pedCoords.X, pedCoords.Y, pedCoords.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                    if (dstTo >= min && dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = ped;
                        }
                    }
                }
                return id;
            }

            /// <summary>
            /// Only player peds are skipped, so animals, passengers and dead peds all count.
            /// </summary>
            public int GetClosestPed_2(float radius = 10f)
            {
                var Distance = radius;
                int id = -1;
                foreach (int ped in GetGamePool("CPed"))
                {
                    if (IsPedAPlayer(ped)) continue;
                    Vector3 pedCoords = GetEntityCoords(ped, false);
                    float dstTo = GetDistanceBetweenCoords(pedCoords.X, pedCoords.Y, pedCoords.Z, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true);
                    if (dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = ped;
                        }
                    }
                }
                return id;
            }

            /// <summary>
            /// Measures from coords instead of the local ped and keeps only living, non-player peds
            /// of the given model. Unlike the other overloads it does not skip animal types or peds
            /// in vehicles.
            /// </summary>
            public int GetClosestPed(float min, Vector3 coords, uint modelhash, float radius = 10f)
            {
                var Distance = radius;
                int id = -1;
                foreach (int ped in GetGamePool("CPed"))
                {
                    if (!IsPedModel(ped, modelhash) || IsPedAPlayer(ped) || IsPedDeadOrDying(ped, true)) continue;
                    Vector3 pedCoords = GetEntityCoords(ped, false);
                    float dstTo = GetDistanceBetweenCoords(pedCoords.X, pedCoords.Y, pedCoords.Z, coords.X, coords.Y, coords.Z, true);
                    if (dstTo >= min && dstTo <= radius)
                    {
                        if (dstTo < Distance)
                        {
                            Distance = dstTo;
                            id = ped;
                        }
                    }
                }
                return id;
            }


            /// <summary>
            /// Uses entity coordinates and includes height in the distance. GetClosestPlayer and
            /// GetClosestPlayerInVehicle go through this overload.
            /// </summary>
            public float GetDistanceBetweenEntities(Entity entity1, Entity entity2)
            {
                Vector3 cords1 = GetEntityCoords(entity1.Handle, true);
                Vector3 cords2 = GetEntityCoords(entity2.Handle, true);

                return GetDistanceBetweenCoords(cords1.X, cords1.Y, cords1.Z, cords2.X, cords2.Y, cords2.Z, true);
            }
            public float GetDistanceBetweenEntities(int entity1, int entity2)
            {
                Vector3 cords1 = GetEntityCoords(entity1, true);
                Vector3 cords2 = GetEntityCoords(entity2, true);

                return GetDistanceBetweenCoords(cords1.X, cords1.Y, cords1.Z, cords2.X, cords2.Y, cords2.Z, true);
            }
            /// <summary>
            /// With useZ false, height is ignored and only X and Y are measured.
            /// </summary>
            public float GetDistanceBetweenPoints(Vector3 point1, Vector3 point2, bool useZ = true)
            {
                return GetDistanceBetweenCoords(point1.X, point1.Y, point1.Z, point2.X, point2.Y, point2.Z, useZ);
            }

            //Entity In Front Of Player

            public int GetEntityInFrontOfYou(float Distance)
            {
                // The offset (0, Distance, 0) lies along the ped's own forward axis, so the probe
                // runs Distance units straight ahead from the ped's position.
                var front = GetOffsetFromEntityInWorldCoords(Game.PlayerPed.Handle, 0.0f, Distance, 0.0f);
                // Flags -1 let the ray hit vehicles, peds and objects as well as the map (1 alone is
                // the map only), and the owner handle excludes the player ped itself. The result is
                // -1 only while the native leaves the ref untouched.
                var frontRay = CastRayPointToPoint(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, front.X, front.Y, front.Z, -1, Game.PlayerPed.Handle, 4);
                bool hit = false;
                Vector3 endCoords = Vector3.Zero;
                Vector3 surfaceNormal = Vector3.Zero;
                int entityHit = -1;
                // The result is read right after the cast, in the same call. Only the hit entity
                // is returned; hit and the end coordinates are discarded.
                GetRaycastResult(frontRay, ref hit, ref endCoords, ref surfaceNormal, ref entityHit);
                return entityHit;
            }

            /// <summary>
            /// Starts at the world point under the screen centre and probes 10 units along the
            /// camera direction, ignoring the local ped; flag is passed through unchanged. It waits
            /// a frame before each result check and returns once the status is anything but 1,
            /// yielding only the end coordinates.
            /// </summary>
            public async Task<Vector3> RaycastFromCamera(int flag)
            {
                var coords = new Vector3(0, 0, 0);
                var normal = new Vector3(0, 0, 0);
                GetWorldCoordFromScreenCoord(0.5f, 0.5f, ref coords, ref normal);
                var hit = false;
                var endCoords = new Vector3(0, 0, 0);
                var surfaceNormal = new Vector3(0, 0, 0);
                uint materialHash = 0;
                int entityHit = -1;
                // normal is a direction, so scaling it by 10 sets the probe length.
                var destination = coords + normal * 10;
                int playerPed = PlayerPedId();

                int handle = StartShapeTestLosProbe(coords.X, coords.Y, coords.Z, destination.X, destination.Y, destination.Z, flag, playerPed, 4);
                while (true)
                {
                    await Delay(0);
                    int returnValue = GetShapeTestResult(handle, ref hit, ref endCoords, ref surfaceNormal, ref entityHit);
                    if (returnValue != 1)
                    {
                        return endCoords;
                    }
                }
            }
            // helper function
            public Vector3 GetCameraNormal()
            {
                // Returns only the direction through the screen centre; the matching world
                // coordinate is discarded.
                Vector3 coords = new Vector3();
                Vector3 normal = new Vector3();
                GetWorldCoordFromScreenCoord(0.5f, 0.5f, ref coords, ref normal);
                return normal;
            }
            /// <summary>
            /// Compares squared distances, so no square root is taken: radius 5 admits vehicles
            /// with a squared distance up to 25. Vehicles exactly at radius are included, and an
            /// empty list means none were in range.
            /// </summary>
            public List<int> GetNearbyVehiclesByDistance(Vector3 origin, float radius)
            {
                List<int> nearbyVehicles = new List<int>();
                foreach (Vehicle vehicle in World.GetAllVehicles())
                {
                    if (vehicle.Position.DistanceToSquared(origin) <= radius * radius)
                    {
                        // Add the handle, not the Vehicle object
                        nearbyVehicles.Add(vehicle.Handle);
                    }
                }
                return nearbyVehicles;
            }

            /// <summary>
            /// Measures from the engine bone when the model has one; if the bone position comes
            /// back as the zero vector, it falls back to the vehicle's origin. The dot product is
            /// positive only when the player lies within 90 degrees of the forward vector. With
            /// forward (0,1,0), a player at relative (0,5,0) gives 1 (true), and one at (5,0,0)
            /// gives 0 (false).
            /// </summary>
            public bool IsPlayerInFrontOfVehicle(Player player, Vehicle vehicle)
            {
                Vector3 vehiclePosition = GetWorldPositionOfEntityBone(vehicle.Handle, GetEntityBoneIndexByName(vehicle.Handle, "engine"));
                if (vehiclePosition == Vector3.Zero) vehiclePosition = vehicle.Position;

                Vector3 vehicleForward = vehicle.ForwardVector;
                Vector3 playerPosition = player.Character.Position;

                // Calculate the vector from the vehicle to the player
                Vector3 vectorToPlayer = playerPosition - vehiclePosition;
                vectorToPlayer.Normalize();

                // Calculate the dot product to determine if the player is in front of the vehicle
                float dotProduct = Vector3.Dot(vehicleForward, vectorToPlayer);

                return dotProduct > 0; // If dotProduct > 0, player is in front of the vehicle
            }


            /// <summary>
            /// Same search as GetClosestPlayer, but only over players whose character has a current
            /// vehicle; the result and tie rules are the same.
            /// </summary>
            public Tuple<Player, double> GetClosestPlayerInVehicle(PlayerList Players)
            {
                Tuple<Player, double> tup = new Tuple<Player, double>(null, -1);
                var Distance = 10000;
                Player closestPlayer = null;
                foreach (Player p in Players)
                {
                    var x = p.Character;
                    if (NetworkIsPlayerActive(p.Handle) && x.Handle != Game.PlayerPed.Handle && p.Character.CurrentVehicle != null)
                    {
                        var dstTo = Math.Floor(GetDistanceBetweenEntities(Game.PlayerPed, x));
                        if (dstTo < Distance && x.IsVisible && x != Game.PlayerPed)
                        {
                            Distance = (int)dstTo;
                            closestPlayer = p;
                        }
                    }
                }
                if (closestPlayer != null)
                {
                    tup = new Tuple<Player, double>(closestPlayer, Distance);
                }
                return tup;
            }

            /// <summary>
            /// Returns null below speed 1 or when the angle between facing and horizontal motion
            /// falls outside the accepted band. Otherwise it returns a one-entry dictionary whose
            /// key is half that angle in degrees and whose value is the horizontal speed.
            /// </summary>
            public Dictionary<float, float> GetAngle(Vehicle veh)
            {
                Vector3 velocity = veh.Velocity;
                float forwardSpeed = (float)Math.Sqrt((velocity.X * velocity.X) + (velocity.Y * velocity.Y));

                if (veh.Speed < 1f)
                    return null;

                Vector3 rotation = veh.Rotation;
                // Converts the Z rotation from degrees to radians; (-sin, cos) is then the unit
                // facing direction in the horizontal plane.
                float headingRadians = (float)(3.14159265358979 * rotation.Z / 180.0); // z rotation
                float forwardX = (float)(-Math.Sin(headingRadians));
                float forwardY = (float)Math.Cos(headingRadians);
                // Dividing the dot product by the horizontal speed gives the cosine of the angle
                // between facing and motion.
                float forwardCalc = (forwardX * velocity.X + forwardY * velocity.Y) / forwardSpeed;

                // A cosine above 0.966 (an angle under about 15 degrees) counts as nearly straight
                // and is rejected. A negative cosine means the motion is more than 90 degrees from
                // facing.
                if (forwardCalc > 0.966f || forwardCalc < 0f)
                    return null;
                Dictionary<float, float> data = new Dictionary<float, float>();
                // acos gives radians, 57.29578 converts them to degrees, and the result is halved:
                // a cosine of 0.5 gives 60 degrees and a key of 30.
                data.Add((float)Math.Acos(forwardCalc) * 0.5f * 57.29578f, forwardSpeed);
                return data;
            }
            /// <summary>
            /// Adds 90 to the heading, converts to radians at 0.0174533 per degree, and returns cos
            /// and sin scaled by 2. Heading 0 gives about (0, 2) and heading 90 gives (-2, 0).
            /// </summary>
            public ForwardVelocity Fwv(int entity)
            {
                float rotz = GetEntityHeading(entity) + 90f;
                if (rotz < 0.0)
                {
                    rotz = 360f + rotz;
                }
                rotz *= 0.0174533f;
                ForwardVelocity final = new ForwardVelocity();
                final.x = (float)Math.Cos(rotz) * 2f;
                final.y = (float)Math.Sin(rotz) * 2f;
                return final;
            }

            public class ForwardVelocity
            {
                public float x { get; set; }
                public float y { get; set; }
            }

            /// <summary>
            /// Returns without drawing when the point does not project onto the screen. The text
            /// settings apply only to the next DrawText call, so all of them must come before it.
            /// The text shows for one frame, so callers repeat the call each tick. offsetY shifts
            /// the text in screen units after projection.
            /// </summary>
            public void DrawText3D(Vector3 coords, string text, float offsetY = 0f)
            {
                float screenX = 0f;
                float screenY = 0f;

                if (!World3dToScreen2d(coords.X, coords.Y, coords.Z, ref screenX, ref screenY))
                    return;

                SetTextScale(0.3f, 0.3f);
                SetTextFont(0);
                SetTextProportional(true);
                SetTextColour(255, 255, 255, 255);
                SetTextDropshadow(0, 0, 0, 0, 255);
                SetTextEdge(2, 0, 0, 0, 150);
                SetTextDropShadow();
                SetTextOutline();
                SetTextEntry("STRING");
                SetTextCentre(true);
                AddTextComponentString(text);
                DrawText(screenX, screenY + offsetY);
            }

            /// <summary>
            /// Marked async with no await, so it completes synchronously; duration is passed to
            /// EndTextCommandDisplayHelp unchanged.
            /// </summary>
            public async Task ShowProximityHint(string text, bool show, int duration)
            {
                // Shown as the game's help text for this frame only when show is set.
                if (!show) return;
                BeginTextCommandDisplayHelp("STRING");
                AddTextComponentSubstringPlayerName(text);
                EndTextCommandDisplayHelp(0, false, true, duration);
            }

            /// <summary>
            /// Builds a new Client on each call just to reach NotifyFunc, which then uses its
            /// default 5000 ms. The task completes as soon as the message is sent.
            /// </summary>
            public async Task Notify(string message, string type)
            {
                Client client = new Client();
                client.NotifyFunc(message, type);
            }
            /// <summary>
            /// After sending, waits timeOut ms, so a caller that awaits it resumes only once that
            /// time has passed.
            /// </summary>
            public async Task Notify(string message, string type, int timeOut)
            {
                Client client = new Client();
                client.NotifyFunc(message, type, timeOut);
                await Delay(timeOut);
            }

            /// <summary>
            /// Sends one JSON message to this resource's NUI page. action and secondaryaction are
            /// fixed strings; the other fields pass through as given, with show stored in value and
            /// timeout in timer. color stays a comma-separated string and is never parsed here.
            /// </summary>
            public async Task DrawNuiText(string message, string color = "255,255,255,1", float x = 0.5f, float y = 0.5f, string align = "left", int timeout = 4000, bool show = true)
            {
                NuiMessage msg = new NuiMessage();
                msg.action = "bdutil";
                msg.secondaryaction = "BD_DisplayText";
                msg.message = message;
                msg.y = y;
                msg.x = x;
                msg.timer = timeout;
                msg.value = show;
                msg.color = color;
                msg.align = align;
                SendNuiMessage(JsonConvert.SerializeObject(msg));
            }
            /// <summary>
            /// Serialised by Json.NET with no attributes, so the JSON keys are exactly these
            /// property names, in lower case. Renaming a property changes what the page receives.
            /// </summary>
            public class NuiMessage
            {
                public string action { get; set; }
                public string secondaryaction { get; set; }
                public bool value { get; set; }
                public string message { get; set; }
                public float x { get; set; }
                public float y { get; set; }
                public int timer { get; set; }
                public string color { get; set; }
                public string align { get; set; }
            }

            /// <summary>
            /// Converts degrees to radians at 0.017453292 per degree and builds a unit direction
            /// from pitch (X) and yaw (Z); Y is ignored. Rotation (0,0,0) gives (0,1,0), yaw 90
            /// gives (-1,0,0), and pitch 90 gives (0,0,1).
            /// </summary>
            public Vector3 RotationToDirection(Vector3 rotation)
            {
                Vector3 r = new Vector3(
                0.017453292f * rotation.X,
                0.017453292f * rotation.Y,
                0.017453292f * rotation.Z
                );
                Vector3 vector = new Vector3
                (
                    -(float)Math.Sin(r.Z) * Math.Abs((float)Math.Cos(r.X)),
                    (float)Math.Cos(r.Z) * Math.Abs((float)Math.Cos(r.X)),
                    (float)Math.Sin(r.X)
                );

                return vector;
            }

            /// <summary>
            /// Casts from the gameplay camera along its facing for distance units, passing -1 as
            /// both the flags and the ignored entity. It reads the shape-test result in the same
            /// call and copies hit, end point and entity into a RayCastObj.
            /// </summary>
            public Objects.RayCastObj RayCastGameplayCamera(float distance)
            {
                var cameraRotation = GetGameplayCamRot(2);
                var cameraCoord = GetGameplayCamCoord();
                var direction = RotationToDirection(cameraRotation);
                var destination = cameraCoord + direction * distance;
                var ray = StartShapeTestRay(cameraCoord.X, cameraCoord.Y, cameraCoord.Z, destination.X, destination.Y, destination.Z, -1, -1, 1);
                var hit = false;
                var endCoords = new Vector3(0, 0, 0);
                int entity = -1;
                var surfaceNormal = new Vector3(0, 0, 0);
                GetShapeTestResult(ray, ref hit, ref endCoords, ref surfaceNormal, ref entity);
                var returndata = new Objects.RayCastObj();
                returndata.hit = hit;
                returndata.hitPosition = endCoords;
                returndata.entity = entity;
                return returndata;
            }

            /// <summary>
            /// Builds the eight world-space corners of the entity's model box, then draws coloured
            /// translucent faces and white edges.
            /// </summary>
            public void DrawEntityBoundingBox(Entity ent, int r, int g, int b, int a)
            {
                Vector3[] bb = GetEntityBoundingBox(ent.Handle);
                DrawBoundingBox(bb, r, g, b, a);
            }

            /// <summary>
            /// Reads the model's min and max extents in model space and maps each corner through
            /// the entity's position and rotation, padded outward by 0.001 on every axis. Indices 0
            /// to 3 form the bottom rectangle at min Z and 4 to 7 the top at max Z, each in the X/Y
            /// order min-min, max-min, max-max, min-max. Both helper matrices rely on this index
            /// order.
            /// </summary>
            internal static Vector3[] GetEntityBoundingBox(int entity)
            {
                var model = (uint)GetEntityModel(entity);
                var dim_min = new Vector3();
                var dim_max = new Vector3();
                GetModelDimensions(model, ref dim_min, ref dim_max);
                Vector3[] box = new Vector3[8];
                {
                    // Bottom Rectangle
                    box[0] = GetOffsetFromEntityInWorldCoords(entity, dim_min.X - 0.001f, dim_min.Y - 0.001f, dim_min.Z - 0.001f);
                    box[1] = GetOffsetFromEntityInWorldCoords(entity, dim_max.X + 0.001f, dim_min.Y - 0.001f, dim_min.Z - 0.001f);
                    box[2] = GetOffsetFromEntityInWorldCoords(entity, dim_max.X + 0.001f, dim_max.Y + 0.001f, dim_min.Z - 0.001f);
                    box[3] = GetOffsetFromEntityInWorldCoords(entity, dim_min.X - 0.001f, dim_max.Y + 0.001f, dim_min.Z - 0.001f);
                    // Top Rectangle
                    box[4] = GetOffsetFromEntityInWorldCoords(entity, dim_min.X - 0.001f, dim_min.Y - 0.001f, dim_max.Z + 0.001f);
                    box[5] = GetOffsetFromEntityInWorldCoords(entity, dim_max.X + 0.001f, dim_min.Y - 0.001f, dim_max.Z + 0.001f);
                    box[6] = GetOffsetFromEntityInWorldCoords(entity, dim_max.X + 0.001f, dim_max.Y + 0.001f, dim_max.Z + 0.001f);
                    box[7] = GetOffsetFromEntityInWorldCoords(entity, dim_min.X - 0.001f, dim_max.Y + 0.001f, dim_max.Z + 0.001f);
                }
                return box;
            }

            private static void DrawBoundingBox(Vector3[] box, int r, int g, int b, int a)
            {
                var boxPolyMatrix = GetBoundingBoxPolyMatrix(box);
                var boxEdgeMatrix = GetBoundingBoxEdgeMatrix(box);
                DrawPolyMatrix(boxPolyMatrix, r, g, b, 50); // reduced alpha to 50, so we can see the box/edges
                // Edges are drawn white at full alpha whatever colour is passed in.
                DrawEdgeMatrix(boxEdgeMatrix, 255, 255, 255, 255);
            }

            /// <summary>
            /// Builds twelve triangles, two per face, from the corner order of
            /// GetEntityBoundingBox. The vertex winding decides which side of each triangle
            /// DrawPoly renders, so reordering the vertices can make a face vanish when viewed from
            /// one side.
            /// </summary>
            private static Vector3[][] GetBoundingBoxPolyMatrix(Vector3[] box)
            {
                return new Vector3[][]
                {
                    // Bottom
                new[] { box[2], box[1], box[0] }, // these are reversed from the normal box because we want to be able to see from below
                new[] { box[3], box[2], box[0] },
                // Top
                new[] { box[4], box[5], box[6] },
                new[] { box[4], box[6], box[7] },
                // Sides
                new[] { box[2], box[3], box[6] },
                new[] { box[7], box[6], box[3] },
                new[] { box[0], box[1], box[4] },
                new[] { box[5], box[4], box[1] },
                new[] { box[1], box[2], box[5] },
                new[] { box[2], box[6], box[5] },
                new[] { box[4], box[7], box[3] },
                new[] { box[4], box[3], box[0] }
                };
            }

            /// <summary>
            /// Twelve edges: four around the bottom, four around the top, and four uprights joining
            /// corner i to corner i + 4.
            /// </summary>
            private static Vector3[][] GetBoundingBoxEdgeMatrix(Vector3[] box)
            {
                return new Vector3[][]
                {
                    // Bottom
                new[] {box[0], box[1]},
                new[] {box[1], box[2]},
                new[] {box[2], box[3]},
                new[] {box[3], box[0]},
                // Top
                new[] { box[4], box[5] },
                new[] { box[5], box[6] },
                new[] { box[6], box[7] },
                new[] { box[7], box[4] },
                // Sides
                new[] { box[0], box[4] },
                new[] { box[1], box[5] },
                new[] { box[2], box[6] },
                new[] { box[3], box[7] }
                };
            }

            /// <summary>
            /// Each inner array must hold at least three points; only the first three are used,
            /// giving one triangle per entry for the current frame.
            /// </summary>
            private static void DrawPolyMatrix(Vector3[][] polyCollection, int r, int g, int b, int a)
            {
                foreach (Vector3[] poly in polyCollection)
                {
                    float p1x = poly[0].X;
                    float p1y = poly[0].Y;
                    float p1z = poly[0].Z;
                    float p2x = poly[1].X;
                    float p2y = poly[1].Y;
                    float p2z = poly[1].Z;
                    float p3x = poly[2].X;
                    float p3y = poly[2].Y;
                    float p3z = poly[2].Z;
                    DrawPoly(p1x, p1y, p1z, p2x, p2y, p2z, p3x, p3y, p3z, r, g, b, a);
                }
            }

            /// <summary>
            /// Each inner array must hold at least two points, drawn as a single line for the
            /// current frame.
            /// </summary>
            private static void DrawEdgeMatrix(Vector3[][] linesCollection, int r, int g, int b, int a)
            {
                foreach (Vector3[] line in linesCollection)
                {
                    float p1x = line[0].X;
                    float p1y = line[0].Y;
                    float p1z = line[0].Z;
                    float p2x = line[1].X;
                    float p2y = line[1].Y;
                    float p2z = line[1].Z;
                    DrawLine(p1x, p1y, p1z, p2x, p2y, p2z, r, g, b, a);
                }
            }
        }
    }
}
