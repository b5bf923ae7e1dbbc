/*
 * Exercises the hunting client's utils object, read by reflection from its ClientMain script,
 * against the host's simulated world of entities, players, streaming and drawing. As runs each
 * call inside the engine under the hunting resource's scope and copies out whatever the call
 * returns. The tests spawn entities through the host console, set positions, headings, vehicles
 * and velocities directly on the entity data, and move time with Run and Frame. They then compare
 * returned handles, distances, headings, completed tasks and printed or drawn lines.
 * Task-returning utilities are checked for completion at chosen points on the host clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using FXServer;
using Xunit;

namespace TelleRen.Tests
{
    /// <summary>TelleRen.Utilities' CommonFunctions, called as the hunting client calls them, against the host's world.</summary>
    public class UtilitiesTests
    {
        const string Res = "TelleRen-Hunting";
        /// <summary>
        /// The client Player and PlayerList types are looked up by name in the client assembly,
        /// then built with Activator further down.
        /// </summary>
        static readonly Type clientPlayer = typeof(Game).Assembly.GetType("CitizenFX.Core.Player");
        static readonly Type clientPlayers = typeof(Game).Assembly.GetType("CitizenFX.Core.PlayerList");

        /// <summary>
        /// Runs 2500 ms, so the client script has started before the first As call reads its utils
        /// field.
        /// </summary>
        static Host Started()
        {
            var host = Hosts.Behind();
            host.Run(2500);
            return host;
        }

        /// <summary>
        /// The call runs while the engine is entered, under a Scope for the hunting resource with
        /// its flag set to false. Its return value is copied out through a captured local, so T
        /// must fit whatever the dynamic call returns.
        /// </summary>
        static T As<T>(Host h, Func<dynamic, T> call)
        {
            T result = default;
            dynamic utils = Hosts.Field(h.Script(Res, "RenveVio.Client.ClientMain"), "utils");
            using (h.Engine.Enter()) h.Engine.RunAs(new Engine.Scope(Res, false), () => result = call(utils));
            return result;
        }

        /// <summary>
        /// Formats with the invariant culture so that fractional coordinates such as 1.5 print with
        /// a dot. Returns the entity with the largest key, which the tests treat as the one just
        /// spawned.
        /// </summary>
        static EntityData Spawn(Host h, string kind, string model, float x, float y, float z = 30, float heading = 0)
        {
            h.Input(string.Format(CultureInfo.InvariantCulture, "spawn {0} {1} {2} {3} {4} {5}", kind, model, x, y, z, heading));
            return h.Engine.Entities[h.Engine.Entities.Keys.Max()];
        }

        static object Player(int id) => Activator.CreateInstance(clientPlayer, id);
        /// <summary>
        /// Returns -1 for null, so a missing player can be compared against a number.
        /// </summary>
        static int Handle(object o) => o == null ? -1 : (int)((dynamic)o).Handle;

        [Fact]
        public void NotifyTriesTelleRenNotifyThenPNotifyThenTheGame()
        {
            using var host = Started();
            // With neither notifier started, the game's own notification is used. Starting pNotify
            // and then TelleRen-Notify switches output to each one in turn, and once
            // TelleRen-Notify runs, pNotify no longer receives the message.
            As(host, u => u.Notify("plain", "info"));
            Assert.True(host.Printed("[notify] plain"));
            host.StartStandIn("pNotify");
            As(host, u => u.Notify("via p", "info"));
            Assert.True(host.Printed("[pNotify] {\"message\":\"via p\",\"type\":\"info\",\"timeOut\":5000}"));
            host.StartStandIn("TelleRen-Notify");
            As(host, u => u.Notify("via t", "error"));
            Assert.True(host.Printed("[TelleRen-Notify] {\"message\":\"via t\",\"type\":\"error\",\"timeOut\":5000,\"show\":true}"));
            Assert.False(host.Printed("[pNotify] {\"message\":\"via t\""));
            // With a duration of 1000, the returned task is still pending at 990 ms and finished
            // by 1020 ms.
            Task timed = As<Task>(host, u => u.Notify("timed", "info", 1000));
            host.Run(990);
            Assert.False(timed.IsCompleted);
            host.Run(30);
            Assert.True(timed.IsCompleted);
        }

        [Fact]
        public void LoadsWaitForTheAssetAndGiveUpAfterTheirTimeouts()
        {
            using var host = Started();
            // With streaming working, all three loads finish within 200 ms and the model's hash is
            // recorded as loaded.
            var loads = new[] { As<Task>(host, u => u.LoadModel("a_c_cow")), As<Task>(host, u => u.LoadAnim("amb@world_human_smoking")), As<Task>(host, u => u.LoadPFX("core")) };
            host.Run(200);
            Assert.All(loads, t => Assert.True(t.IsCompleted));
            Assert.Contains(unchecked((uint)Engine.Hash("a_c_cow")), host.Engine.LoadedModels);

            // With streaming off, model loads by name or by hash give up between 2900 and 3200 ms
            // and log a timeout. The animation load waits longer and ends only within the next
            // 7000 ms.
            host.Engine.StreamingWorks = false;
            var byName = As<Task>(host, u => u.LoadModel("a_c_pig"));
            var byHash = As<Task>(host, u => u.LoadModel(Engine.Hash("a_c_hen")));
            var anim = As<Task>(host, u => u.LoadAnim("never"));
            host.Run(2900);
            Assert.False(byName.IsCompleted || byHash.IsCompleted);
            host.Run(300);
            Assert.True(byName.IsCompleted && byHash.IsCompleted);
            Assert.True(host.Printed("Model load timed out: a_c_pig"));
            Assert.True(host.Printed($"Model load timed out: {Engine.Hash("a_c_hen")}"));
            Assert.False(anim.IsCompleted);
            host.Run(7000);
            Assert.True(anim.IsCompleted);
            Assert.True(host.Printed("Animation load timed out: never"));
        }

        [Fact]
        public void ClosestQueriesKeepTheirRadiusAndExclusions()
        {
            using var host = Started();
            // Places entities along the x axis from the player at the origin: deer 1, dead ped
            // 1.5, driver 2.5, prop 3, adder 4, walker 5, sultan 6, other player 7.
            var prop = Spawn(host, "object", "prop_barrel_01a", 3, 0);
            var adder = Spawn(host, "vehicle", "adder", 4, 0);
            var sultan = Spawn(host, "vehicle", "sultan", 6, 0);
            var deer = Spawn(host, "ped", "a_c_deer", 1, 0);
            var dead = Spawn(host, "ped", "a_m_m_hillbilly_01", 1.5f, 0); dead.Health = 0;
            var driver = Spawn(host, "ped", "a_m_m_hillbilly_01", 2.5f, 0); driver.Vehicle = adder.Handle;
            var walker = Spawn(host, "ped", "a_m_m_hillbilly_01", 5, 0);
            var other = Spawn(host, "ped", "mp_m_freemode_01", 7, 0); other.IsPlayer = true;
            host.Engine.Players.Add(new PlayerData { Id = 1, ServerId = 2, Ped = other.Handle, Name = "Other" });

            Assert.Equal(prop.Handle, As<int>(host, u => u.GetClosestObject(10f)));
            // A radius of 2 leaves out the prop at 3, so the result is -1.
            Assert.Equal(-1, As<int>(host, u => u.GetClosestObject(2f)));
            Assert.Equal(adder.Handle, As<int>(host, u => u.GetClosestVehicle(10f)));
            // With "7" excluded, adder is skipped and sultan becomes the closest; class "1" finds
            // sultan, while "Super" finds nothing.
            Assert.Equal(sultan.Handle, As<int>(host, u => u.GetClosestVehicle(10f, new[] { "7" })));
            Assert.Equal(sultan.Handle, As<int>(host, u => u.GetClosestVehicleByClass("1", 10f)));
            Assert.Equal(-1, As<int>(host, u => u.GetClosestVehicleByClass("Super", 10f)));
            // Only adder at 4 lies within 5 of (0,0,30); sultan at 6 does not.
            Assert.Equal(new List<int> { adder.Handle }, As<List<int>>(host, u => u.GetNearbyVehiclesByDistance(Vector3.Zero + new Vector3(0, 0, 30), 5f)));
            Assert.Equal(0, As<Tuple<int, float>>(host, u => u.GetClosestVehicleDoor(adder.Handle)).Item1);

            // GetClosestPed(10) returns the dead ped at 1.5 rather than the deer at 1. With 0 as
            // the first argument the walker at 5 is returned, and with 5.5 nothing is.
            Assert.Equal(dead.Handle, As<int>(host, u => u.GetClosestPed(10f)));
            Assert.Equal(walker.Handle, As<int>(host, u => u.GetClosestPed(0f, 10f)));
            Assert.Equal(-1, As<int>(host, u => u.GetClosestPed(5.5f, 10f)));
            // The second variant returns the deer, the nearest ped of all.
            Assert.Equal(deer.Handle, As<int>(host, u => u.GetClosestPed_2(10f)));
            // A search around (6,0,30) filtered by model finds the walker at distance 1.
            Assert.Equal(walker.Handle, As<int>(host, u => u.GetClosestPed(0f, new Vector3(6, 0, 30), (uint)Engine.Hash("a_m_m_hillbilly_01"), 10f)));

            var players = Activator.CreateInstance(clientPlayers);
            // The closest player is id 1 at distance 7. It counts as in a vehicle only after its
            // Vehicle is set to sultan.
            dynamic closest = As<object>(host, u => u.GetClosestPlayer((dynamic)players));
            Assert.Equal(1, Handle(closest.Item1));
            Assert.Equal(7.0, (double)closest.Item2);
            Assert.Null(As<dynamic>(host, u => u.GetClosestPlayerInVehicle((dynamic)players)).Item1);
            other.Vehicle = sultan.Handle;
            Assert.Equal(1, Handle(As<dynamic>(host, u => u.GetClosestPlayerInVehicle((dynamic)players)).Item1));
        }

        [Fact]
        public void GeometryAnswersFromPositionsHeadingsAndTheCamera()
        {
            using var host = Started();
            var me = host.Engine.PlayerPed;
            var north = Spawn(host, "ped", "a_m_m_hillbilly_01", 0, 10);
            var west = Spawn(host, "ped", "a_m_m_hillbilly_01", -10, 0);
            // The entity and raw-handle overloads both give 10 for peds ten units north and west.
            Assert.Equal(10f, As<float>(host, u => u.GetDistanceBetweenEntities(new Ped(me.Handle), new Ped(north.Handle))), 3);
            Assert.Equal(10f, As<float>(host, u => u.GetDistanceBetweenEntities(me.Handle, west.Handle)), 3);
            // With false the z difference is dropped: 3 and 4 give 5 despite the 100 gap.
            Assert.Equal(5f, As<float>(host, u => u.GetDistanceBetweenPoints(new Vector3(0, 0, 0), new Vector3(3, 4, 100), false)), 3);

            // Facing west sets heading 90. With true, the ped faces away from north at 180;
            // without the flag it faces north at 0. The call with 30 sets the west ped's heading
            // to 210.
            As<object>(host, u => { u.EntityFaceEntity(me.Handle, west.Handle, false); return null; });
            Assert.Equal(90f, me.Heading, 2);
            As<object>(host, u => { u.EntityFaceEntity(me.Handle, north.Handle, true); return null; });
            Assert.Equal(180f, me.Heading, 2);
            As<object>(host, u => { u.EntityFaceEntity(new Ped(me.Handle), new Ped(north.Handle)); return null; });
            Assert.Equal(0f, me.Heading, 2);
            As<object>(host, u => { u.EntityFaceEntity(new Ped(me.Handle), new Ped(west.Handle), 30f); return null; });
            Assert.Equal(210f, west.Heading, 2);

            // The north ped at 10 is found within 15; within 5 the result is 0, not -1.
            Assert.Equal(north.Handle, As<int>(host, u => u.GetEntityInFrontOfYou(15f)));
            Assert.Equal(0, As<int>(host, u => u.GetEntityInFrontOfYou(5f)));
            var hit = As<dynamic>(host, u => u.RayCastGameplayCamera(20f));
            Assert.True((bool)hit.hit);
            Assert.Equal(north.Handle, (int)hit.entity);
            // A camera rotation of z 90 maps to x -1, y 0.
            Assert.Equal(new Vector3(0, 1, 0), As<Vector3>(host, u => u.GetCameraNormal()));
            Vector3 left = As<Vector3>(host, u => u.RotationToDirection(new Vector3(0, 0, 90)));
            Assert.Equal(-1f, left.X, 4);
            Assert.Equal(0f, left.Y, 4);

            // A pitch of -30 tilts the camera down. The raycast task needs one frame to finish and
            // then hits at z 30, y 1.2·cos 30°, about 1.039.
            me.Pitch = -30;
            var ground = As<Task<Vector3>>(host, u => u.RaycastFromCamera(1));
            Assert.False(ground.IsCompleted);
            host.Frame();
            Assert.Equal(30f, ground.Result.Z, 3);
            Assert.Equal(1.2f * (float)Math.Cos(Math.PI / 6), ground.Result.Y, 3);

            // Sultan at (0,10) with heading 180 faces the player, so the player is in front of it;
            // at heading 0 it is not.
            var car = Spawn(host, "vehicle", "sultan", 0, 10, 30, 180);
            Assert.True(As<bool>(host, u => u.IsPlayerInFrontOfVehicle((dynamic)Player(0), new Vehicle(car.Handle))));
            car.Heading = 0;
            Assert.False(As<bool>(host, u => u.IsPlayerInFrontOfVehicle((dynamic)Player(0), new Vehicle(car.Handle))));

            // Velocity along the car's forward axis gives null. At speed 10, sixty degrees off
            // that axis, there is one entry, 30 mapped to 10. At speed 0.5 the result is null
            // again.
            car.Velocity = new Vector3(0, 10, 0);
            Assert.Null(As<Dictionary<float, float>>(host, u => u.GetAngle(new Vehicle(car.Handle))));
            car.Velocity = new Vector3(-10 * (float)Math.Sin(Math.PI / 3), 10 * (float)Math.Cos(Math.PI / 3), 0);
            var drift = Assert.Single(As<Dictionary<float, float>>(host, u => u.GetAngle(new Vehicle(car.Handle))));
            Assert.Equal(30f, drift.Key, 2);
            Assert.Equal(10f, drift.Value, 3);
            car.Velocity = new Vector3(0, 0.5f, 0);
            Assert.Null(As<Dictionary<float, float>>(host, u => u.GetAngle(new Vehicle(car.Handle))));

            // For the sultan at heading 0, Fwv reads x 0 and y 2.
            dynamic fwv = As<object>(host, u => u.Fwv(car.Handle));
            Assert.Equal(0f, (float)fwv.x, 3);
            Assert.Equal(2f, (float)fwv.y, 3);
        }

        [Fact]
        public void VehiclesAndPedsComeFromTheWorld()
        {
            using var host = Started();
            var me = host.Engine.PlayerPed;
            var adder = Spawn(host, "vehicle", "adder", 3, 0);
            // On foot, GetVehicle(false) is null. Once the player is inside, it returns adder.
            // With true, it returns the last vehicle after leaving; the Player overload follows
            // the same flags.
            Assert.Null(As<object>(host, u => u.GetVehicle(false)));
            me.Vehicle = adder.Handle;
            Assert.Equal(adder.Handle, Handle(As<object>(host, u => u.GetVehicle(false))));
            me.Vehicle = 0; me.LastVehicle = adder.Handle;
            Assert.Equal(adder.Handle, Handle(As<object>(host, u => u.GetVehicle(true))));
            Assert.Equal(adder.Handle, Handle(As<object>(host, u => u.GetVehicle((dynamic)Player(0), true))));
            Assert.Null(As<object>(host, u => u.GetVehicle((dynamic)Player(0), false)));
            Assert.Equal((uint)Engine.Hash("adder"), As<uint>(host, u => u.GetVehicleModel(adder.Handle)));

            var deer = Spawn(host, "ped", "a_c_deer", 5, 5);
            // Result is read without running the host, so the clone already exists: it has the
            // deer's model at the new position.
            int clone = As<Task<int>>(host, u => u.ClonePed(deer.Handle, new Vector3(8, 9, 30))).Result;
            Assert.Equal(deer.Model, host.Engine.Entities[clone].Model);
            Assert.Equal(new Vector3(8, 9, 30), host.Engine.Entities[clone].Position);

            // Waiting on that task hash resolves true within 200 ms.
            var done = As<Task<bool>>(host, u => u.WaitForScriptTask((dynamic)Player(0), 0x55966344u, 1000));
            host.Run(200);
            Assert.True(done.Result);
        }

        [Fact]
        public void DrawingAndTextHelpers()
        {
            using var host = Started();
            // Text in front of the camera is drawn and text behind it is not; the hint draws only
            // when its flag is true.
            As<object>(host, u => { u.DrawText3D(new Vector3(0, 5, 30), "ahead", 0f); return null; });
            As<object>(host, u => { u.DrawText3D(new Vector3(0, -5, 30), "behind", 0f); return null; });
            Assert.Contains(host.Engine.DrawList, l => l.StartsWith("text 0.5 ") && l.EndsWith(": ahead"));
            Assert.DoesNotContain(host.Engine.DrawList, l => l.EndsWith("behind"));
            As<object>(host, u => u.ShowProximityHint("Press E", true, 1));
            As<object>(host, u => u.ShowProximityHint("hidden", false, 1));
            Assert.Contains("help: Press E", host.Engine.DrawList);
            Assert.DoesNotContain("help: hidden", host.Engine.DrawList);

            var car = Spawn(host, "vehicle", "sultan", 0, 10);
            // The bounding box draws 12 faces in the given colour with alpha 50 rather than the
            // 200 passed, plus 12 white edges.
            As<object>(host, u => { u.DrawEntityBoundingBox(new Vehicle(car.Handle), 255, 0, 0, 200); return null; });
            Assert.Equal(12, host.Engine.DrawList.Count(l => l.StartsWith("poly ") && l.EndsWith(" 255,0,0,50")));
            Assert.Equal(12, host.Engine.DrawList.Count(l => l.StartsWith("line ") && l.EndsWith(" 255,255,255,255")));

            // DrawNuiText sends a single bdutil message to the hunting page with every field
            // passed through.
            As<object>(host, u => u.DrawNuiText("hello", "255,0,0,1", 0.2f, 0.3f, "center", 4000, true));
            Assert.True(host.Printed("[nui TelleRen-Hunting] {\"action\":\"bdutil\",\"secondaryaction\":\"BD_DisplayText\",\"value\":true,\"message\":\"hello\",\"x\":0.2,\"y\":0.3,\"timer\":4000,\"color\":\"255,0,0,1\",\"align\":\"center\"}"));

            // PadNumber always gives two decimals. FormatTime gives minutes:seconds with padded
            // seconds, so 125 becomes 2:05. Each Clamp overload keeps its own type.
            Assert.Equal("5.50", As<string>(host, u => u.PadNumber(5.5)));
            Assert.Equal("5.00", As<string>(host, u => u.PadNumber(5.0)));
            Assert.Equal("2:05", As<string>(host, u => u.FormatTime(125)));
            Assert.Equal("0:59", As<string>(host, u => u.FormatTime(59)));
            Assert.Equal(3, As<int>(host, u => u.Clamp(7, 1, 3)));
            Assert.Equal(1.5f, As<float>(host, u => u.Clamp(0.5f, 1.5f, 3f)));
            Assert.Equal(2.5, As<double>(host, u => u.Clamp(2.5, 1.0, 3.0)));
            // Two hundred draws from the range 1 to 2 produce both 1 and 2 and nothing else, so
            // the upper bound is inclusive.
            var draws = Enumerable.Range(0, 200).Select(_ => As<int>(host, u => u.GetRandomIntInRange(1, 2))).Distinct().OrderBy(x => x);
            Assert.Equal(new[] { 1, 2 }, draws);
        }
    }
}
