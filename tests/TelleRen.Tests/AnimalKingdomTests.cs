using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core;
using FXServer;
using Xunit;

namespace TelleRen.Tests
{
    /// <summary>TelleRen-AnimalKingdom: licence, handshake, zones, spawning and cleanup.</summary>
    public class AnimalKingdomTests
    {
        const string Res = "TelleRen-AnimalKingdom";
        static BaseScript Server(Host h) => h.Script(Res, "RenteRen.Server.ServerMain");
        static BaseScript Client(Host h) => h.Script(Res, "RenteRen.Client.ClientMain");
        /// <summary>
        /// The server's list of the zone animals it tracks.
        /// </summary>
        static IList Tracked(Host h) => (IList)Hosts.Field(Server(h), "zoneAnimals");
        /// <summary>
        /// This resource's animals are told apart from other entities by PedType 30; the hunting
        /// tests use 28.
        /// </summary>
        static List<EntityData> Animals(Host h) => h.Engine.Entities.Values.Where(e => e.PedType == 30).ToList();
        /// <summary>
        /// Settings live in the script's config dict keyed "[section]key", e.g.
        /// "[settings]cleanupdead". The tests change them on the running script.
        /// </summary>
        static void Setting(BaseScript script, string key, string value) =>
            ((Dictionary<string, string>)Hosts.Field(Hosts.Field(script, "config"), "dict"))[key] = value;

        /// <summary>Behind the licence, started, standing in the Paleto zone (centre -600,5500, radius 60, max 4).</summary>
        static Host InPaleto(float ground = 30f)
        {
            // 3500 ms covers the handshake. The goto point is about 14 m from the centre (10,10
            // off), well inside radius 60. The 6000 ms let spawning finish.
            var host = Hosts.Behind();
            host.Engine.GroundZ = ground;
            host.Run(3500);
            host.Input($"goto -590 5510 {ground}");
            host.Run(6000);
            return host;
        }

        /// <summary>Kills one of the zone's animals, then walks out of the zone and back in.</summary>
        static EntityData KillOneAndWalkBackIn(Host host, int wait)
        {
            // Throws if nothing spawned. Going to 0,0 and back makes the player enter the zone
            // again, which is when the dead animal is handled.
            var dead = Animals(host)[0];
            dead.Health = 0;
            host.Input("goto 0 0 30");
            host.Run(1000);
            host.Input("goto -590 5510 30");
            host.Run(wait);
            return dead;
        }

        [Fact]
        public void RefusedLicenceDesyncsTheClientAndStopsTheResource()
        {
            using var host = new Host(Hosts.Resources);
            Assert.True(host.RunUntil($"[host] stopped resource {Res} (client)"));
            Assert.True(host.Printed("[licence] refused /?key=1234567890"));
            Assert.True((bool)Hosts.Field(Client(host), "desynced"));
            Assert.Equal("stopped", host.Engine.ResourceState(Res));
        }

        [Fact]
        public void HandshakeStartsTheClientAndLoadsItsModels()
        {
            using var host = Hosts.Behind();
            host.Run(3500);
            Assert.True(host.Printed($"[{Res}] Started"));
            var lookup = (IList)Hosts.Field(Client(host), "AnimalHashLookup");
            Assert.Contains(lookup.Cast<object>(), h => (string)Hosts.Field(h, "<name>k__BackingField") == "a_c_mtlion");
            // unchecked stops the int-to-uint cast from throwing in a checked build when the hash
            // is negative.
            Assert.Contains(unchecked((uint)Engine.Hash("a_c_pigeon")), host.Engine.LoadedModels);
        }

        [Fact]
        public void WalkingIntoAZoneSpawnsUpToMaxOnTheReportedGroundTaskedByTheClient()
        {
            // Ground 42 instead of 30 shows that the spawns take the reported ground height.
            using var host = InPaleto(ground: 42f);
            var animals = Animals(host);
            Assert.Equal(4, animals.Count);
            Assert.Equal(4, Tracked(host).Count);
            // These maps cover every model this zone can spawn. A model missing from them throws
            // KeyNotFoundException below.
            var land = new Dictionary<string, string> { ["a_c_deer"] = "DEER", ["a_c_rabbit_01"] = "WILD_ANIMAL", ["a_c_boar"] = "WILD_ANIMAL" };
            var air = new Dictionary<string, string> { ["a_c_crow"] = "WILD_ANIMAL", ["a_c_chickenhawk"] = "HAWK" };
            foreach (var a in animals)
            {
                string model = Engine.Names[a.Model];
                // 60.01 leaves room for float rounding at the rim.
                Assert.True((a.Position - new Vector3(-600, 5500, 42)).Length() <= 60.01f);
                Assert.Equal(42f, a.Position.Z);
                Assert.True(a.Mission);
                Assert.Equal(air.ContainsKey(model) ? "flee" : "wander", a.Task);
                Assert.Equal(unchecked((uint)Engine.Hash(air.ContainsKey(model) ? air[model] : land[model])), a.RelationshipGroup);
            }
            // Leaving and re-entering with all four still alive must not spawn past the maximum of
            // 4.
            host.Input("goto 0 0 42");
            host.Run(1000);
            host.Input("goto -590 5510 42");
            host.Run(3000);
            Assert.Equal(4, Animals(host).Count);
        }

        [Fact]
        public void AnAnimalThePlayerCannotControlIsClearedAndDeleted()
        {
            using var host = Hosts.Behind();
            host.Run(3500);
            // The player stands in the zone at height 80 with no ground height set. The animals
            // end up neither in the world nor in the server's list.
            host.Input("goto -590 5510 80");
            host.Run(6000);
            Assert.Empty(Animals(host));
            Assert.Empty(Tracked(host));

            // a clear for an entity that is no zone animal of the sender deletes nothing
            host.Input("spawn vehicle adder -590 5515 30");
            // The car just spawned is taken as the entity with the highest handle.
            var car = host.Engine.Entities[host.Engine.Entities.Keys.Max()];
            // A crafted clear request naming the car's net id.
            using (host.Engine.Enter()) host.Engine.TriggerServer($"{Res}:ClearUncontrolled", new object[] { car.NetId });
            host.Run(100);
            Assert.True(host.Engine.Entities.ContainsKey(car.Handle));
        }

        [Fact]
        public void DeadAnimalsAreDeletedOrHandedToTheOwnersClient()
        {
            using var host = InPaleto();
            var dead = KillOneAndWalkBackIn(host, 4000);
            Assert.False(host.Engine.Entities.ContainsKey(dead.Handle));
            Assert.True(host.Printed("clearing dead animal"));
            Assert.Equal(4, Animals(host).Count);

            // With cleanupdead off, the body is kept: it is released (no longer needed, mission
            // flag off) and dropped from tracking.
            Setting(Server(host), "[settings]cleanupdead", "false");
            dead = KillOneAndWalkBackIn(host, 2000);
            Assert.True(dead.NoLongerNeeded);
            Assert.False(dead.Mission);
            Assert.DoesNotContain(Tracked(host).Cast<object>(), z => (int)Hosts.Field(z, "<animalNetId>k__BackingField") == dead.NetId);
        }

        [Fact]
        public void ForceDeleteRemovesTheBodyAfterTwentySeconds()
        {
            using var host = InPaleto();
            Setting(Server(host), "[settings]cleanupdead", "false");
            // forcedelete is read by the client. The body outlives the 2 s walk and is gone 20 s
            // later.
            Setting(Client(host), "[settings]forcedelete", "true");
            var dead = KillOneAndWalkBackIn(host, 2000);
            Assert.True(host.Engine.Entities.ContainsKey(dead.Handle));
            host.Run(20000);
            Assert.False(host.Engine.Entities.ContainsKey(dead.Handle));
        }

        [Fact]
        public void APlayerWhoLeavesLosesTheirAnimals()
        {
            using var host = InPaleto();
            Assert.Equal(4, Tracked(host).Count);
            // Dropping the player empties the server's tracking within a single frame.
            host.Input("drop");
            host.Frame();
            Assert.Empty(Tracked(host));
        }

        [Fact]
        public void UnknownZonesAGroundHeightThatNeverComesAndAFailedCreationSpawnNothing()
        {
            using var host = Hosts.Behind();
            host.Run(3500);
            // A zone name the server does not know spawns nothing.
            using (host.Engine.Enter()) host.Engine.TriggerServer($"{Res}:EnterZone", new object[] { "nowhere" });
            host.Run(1000);
            Assert.Empty(Animals(host));

            // a group naming no model: creation fails, each spawn gives up and spawning ends
            Setting(Server(host), "[animalgroups]city-air", ",");
            using (host.Engine.Enter()) host.Engine.TriggerServer($"{Res}:EnterZone", new object[] { "vespucci-beach" });
            host.Run(8000);
            Assert.Empty(Animals(host));
            Assert.False((bool)Hosts.Field(Server(host), "SpawningActive"));

            // With the client marked not started, the ground height it would report never comes.
            // Spawning must still end.
            host.Engine.Resources[Res].ClientStarted = false;
            using (host.Engine.Enter()) host.Engine.TriggerServer($"{Res}:EnterZone", new object[] { "vespucci-beach" });
            host.Run(8000);
            Assert.Empty(Animals(host));
            Assert.False((bool)Hosts.Field(Server(host), "SpawningActive"));
        }
    }
}
