using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CitizenFX.Core;
using FXServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelleRen.Tests
{
    /// <summary>TelleRen-Hunting: licence, start, zones, hunting, kills and selling.</summary>
    public class HuntingTests
    {
        const string Res = "TelleRen-Hunting";
        static BaseScript Client(Host h) => h.Script(Res, "RenveVio.Client.ClientMain");
        static BaseScript Server(Host h) => h.Script(Res, "RenveVio.Server.ServerMain");
        /// <summary>
        /// Hunted game is told apart from other entities by PedType 28.
        /// </summary>
        static List<EntityData> Game(Host h) => h.Engine.Entities.Values.Where(e => e.PedType == 28).ToList();
        static IList Kills(Host h) => (IList)Hosts.Field(Client(h), "killedAnimals");

        static Host Started()
        {
            var host = Hosts.Behind();
            host.Run(2500);
            return host;
        }

        /// <summary>Started and standing in Zancudo (x -1800..-1200, y 4300..4800), near its blip.</summary>
        static Host InZancudo()
        {
            var host = Started();
            // -1500,4550 is Zancudo's centre and the spot where its blip sits.
            host.Input("goto -1500 4550 30");
            host.Run(5500);
            return host;
        }

        static EntityData Hunt(Host host)
        {
            // The 3000 ms give the spawn round time to finish. Callers retry up to ten times, as a
            // round may spawn nothing, in which case this returns null.
            host.Input("/starthunting");
            host.Run(3000);
            return Game(host).FirstOrDefault();
        }

        /// <summary>Kills the animal, stands 2 m south of it facing it, presses E and waits out the field dressing.</summary>
        static void KillAndDress(Host host, EntityData animal)
        {
            host.Input($"kill {animal.Handle}");
            // InvariantCulture keeps a decimal point in the coordinates under cultures such as
            // de-DE. Heading 0 from 2 m south faces the animal.
            host.Input(string.Format(CultureInfo.InvariantCulture, "goto {0} {1} 30 0", animal.Position.X, animal.Position.Y - 2));
            host.Frame();
            // 38 is E. The 14000 ms wait out the field dressing.
            host.Input("press 38");
            host.Run(14000);
        }

        [Fact]
        public void RefusedLicenceDesyncsTheClientAndStopsTheResource()
        {
            using var host = new Host(Hosts.Resources);
            Assert.True(host.RunUntil($"[host] stopped resource {Res} (client)"));
            Assert.True((bool)Hosts.Field(Client(host), "desynced"));
            Assert.Equal("stopped", host.Engine.ResourceState(Res));
        }

        [Fact]
        public void HandshakeStartsWithZoneAndShackBlips()
        {
            using var host = Started();
            Assert.True(host.Printed($"[{Res}] Started"));
            Assert.True(host.Printed("TelleRen-Hunting Loaded with 7 animal models."));
            var blips = host.Engine.Blips;
            // Only the zone's name suffix is fixed; its sprite may be 141 or 68.
            var zancudo = blips.Single(b => b.Name != null && b.Name.EndsWith(" Zone Zancudo"));
            Assert.Equal(new Vector3(-1500, 4550, 30), zancudo.Position);
            Assert.Contains(zancudo.Sprite, new[] { 141, 68 });
            Assert.Contains(blips, b => b.Name.EndsWith(" Zone Raton"));
            Assert.Contains(blips, b => b.Name == "Safe Fishing Zone Alamo" && b.Sprite == 68 && b.Category == 9);
            // Scale is compared exactly against the float 0.85f.
            Assert.Equal(2, blips.Count(b => b.Name == "Hunting Shack" && b.Sprite == 141 && b.Scale == 0.85f));
        }

        [Fact]
        public void MerchantsStandAtTheShacksWhateverTheMachinesCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes a decimal comma, so parsing positions in a culture-dependent way would
            // misplace the merchants. The finally restores the culture, which belongs to this
            // thread and is shared by the tests that run after this one.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using var host = Started();
                var merchants = host.Engine.Entities.Values.Where(e => e.State.ContainsKey("fishmerch")).ToList();
                Assert.Equal(2, merchants.Count);
                Assert.Contains(merchants, m => m.Position == new Vector3(-1450, 4650, 30) && m.Heading == 120f);
                Assert.All(merchants, m => { Assert.True(m.Invincible); Assert.StartsWith("scenario ", m.Task); });
                Assert.Equal(2, host.Engine.Blips.Count(b => b.Name == "Fishing/Hunting Merchant"));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void StartHuntingSpawnsTaskedGameInsideTheZone()
        {
            using var host = InZancudo();
            Assert.Equal("Zancudo", Hosts.Field(Client(host), "currentZone"));
            var animals = new List<EntityData>();
            for (int i = 0; i < 10 && animals.Count == 0; i++) { Hunt(host); animals = Game(host); }
            // The two spaces before Zancudo are exactly as the notification prints them.
            Assert.True(host.Printed("[notify] Spawning game in  Zancudo"));
            Assert.NotEmpty(animals);
            var groups = new Dictionary<string, string> { ["a_c_deer"] = "DEER", ["a_c_rabbit_01"] = "WILD_ANIMAL", ["a_c_boar"] = "WILD_ANIMAL", ["a_c_coyote"] = "WILD_ANIMAL", ["a_c_mtlion"] = "COUGAR" };
            foreach (var a in animals)
            {
                Assert.InRange(a.Position.X, -1800, -1200);
                Assert.InRange(a.Position.Y, 4300, 4800);
                Assert.Equal(30f, a.Position.Z);
                Assert.Equal("Zancudo", a.State["huntingzone"]);
                Assert.Equal("go_straight", a.Task);
                // State["huntingmodel"] names the spawned model. Each model maps to its
                // relationship group.
                Assert.Equal(unchecked((uint)Engine.Hash(groups[(string)a.State["huntingmodel"]])), a.RelationshipGroup);
            }

            // a zone whose groups list no animals: the spawn loop gives up instead of sampling forever
            var settings = (Dictionary<string, string>)Hosts.Field(Hosts.Field(Client(host), "config"), "dict");
            // With Zancudo's groups removed there is nothing to sample. Debug mode prints "groups
            // index" on each attempt, so a quiet second after clearing Output shows the loop has
            // stopped.
            settings.Remove("[zonegroups]zancudo");
            settings["[settings]sqmperanimal"] = "1000";
            settings["[settings]debug"] = "true";
            host.Input("/starthunting");
            host.Run(3000);
            host.Output.Clear();
            host.Run(1000);
            Assert.False(host.Printed("groups index"));
        }

        [Fact]
        public void AirZoneBirdsFlee()
        {
            using var host = Started();
            host.Input("goto 1250 4200 30");
            host.Run(1000);
            var birds = new List<EntityData>();
            for (int i = 0; i < 10 && birds.Count == 0; i++) { Hunt(host); birds = Game(host); }
            Assert.NotEmpty(birds);
            Assert.All(birds, b => Assert.Equal("flee", b.Task));
            Assert.All(birds, b => Assert.Equal(30f, b.Position.Z));
            // Birds are placed at ground height 30 and rely on the minimum flight height being set
            // above it.
            Assert.True(host.Engine.MinBirdFlightHeight > 30f);
        }

        [Fact]
        public void StartHuntingRefusesWithoutAZoneInAFishingZoneAndTooFarAway()
        {
            using var host = Started();
            host.Input("goto 0 0 30");
            host.Input("/starthunting");
            host.Run(3000);
            Assert.True(host.Printed("[notify] You need to be closer to the hunting grounds"));
            Assert.Empty(Game(host));

            var zones = (IList)Hosts.Field(Client(host), "zones");
            // The third zone (Alamo, around 2100,3900) is given type "fishing". There is no Run
            // before the assert, so the refusal is printed during Input itself.
            Hosts.SetField(zones[2], "<type>k__BackingField", "fishing");
            host.Input("goto 2100 3900 30");
            host.Input("/starthunting");
            Assert.True(host.Printed("[notify] This is a fishing zone and you can't hunt here"));

            // With no zones left at all, the refusal asks the player to get near a hunting zone.
            zones.Clear();
            host.Input("/starthunting");
            Assert.True(host.Printed("[notify] You need to be near a hunting zone to hunt"));
        }

        [Fact]
        public void AnUnansweredCountTimesOutAndAFullZoneSpawnsNoMore()
        {
            using var host = InZancudo();
            // "maximun" is matched as the notification spells it.
            for (int i = 0; i < 20 && !host.Printed("maximun"); i++) Hunt(host);
            Assert.True(host.Printed("[notify] There are already the maximun number of animals in this zone"));
            int count = Game(host).Count;
            Assert.True(count >= 3);
            Hunt(host);
            Assert.Equal(count, Game(host).Count);

            // With the server marked not started, the count request gets no answer, and the client
            // times out.
            host.Engine.Resources[Res].ServerStarted = false;
            Hunt(host);
            Assert.True(host.Printed("[notify] Counting animals timed out"));
        }

        [Fact]
        public void ClearZoneDeletesThePlayersAnimalsInTheZone()
        {
            using var host = InZancudo();
            for (int i = 0; i < 10 && Game(host).Count == 0; i++) Hunt(host);
            Assert.NotEmpty(Game(host));
            host.Input("/clearzone");
            host.Run(50);
            Assert.True(host.Printed("[notify] Clearing Zone"));
            Assert.Empty(Game(host));
            // Clearing also empties the server's zoneAnimals.
            Assert.Empty((IList)Hosts.Field(Server(host), "zoneAnimals"));
        }

        [Fact]
        public void MapAndKillMenuOpenOnTheirPages()
        {
            using var host = Started();
            host.Input("/huntingmap");
            // Printed lines read "prefix] json". Splitting once at the first "] " leaves the
            // message.
            var map = JObject.Parse(host.Last("\"action\":\"ShowMap\"").Split("] ", 2)[1]);
            Assert.Equal(new[] { "Zancudo", "Raton", "Alamo" }, JArray.Parse((string)map["data"]).Select(z => (string)z["name"]));
            host.Run(600);
            Assert.True(host.Engine.NuiFocus);

            host.Input("goto 0 0 30");
            host.Input("/huntingkillmenu");
            // Away from the shacks the kill menu opens with loop false. Within about 5 m of the
            // merchant at -1450,4650 it opens with loop true.
            Assert.Contains("\"loop\":false", host.Last("HuntingKillMenu"));
            host.Input("goto -1452 4655 30");
            host.Input("/huntingkillmenu");
            Assert.Contains("\"loop\":true", host.Last("HuntingKillMenu"));
        }

        [Fact]
        public void KillingGameNotifiesAndFieldDressingMakesAPricedKill()
        {
            using var host = InZancudo();
            EntityData animal = null;
            for (int i = 0; i < 10 && animal == null; i++) animal = Hunt(host);
            string model = (string)animal.State["huntingmodel"];
            KillAndDress(host, animal);
            Assert.Equal(1, host.Count("[notify] Congratulations. You have a kill"));
            // State["hunting"] records the ped of the player who made the kill.
            Assert.Equal(host.Engine.LocalPlayer.Ped, System.Convert.ToInt32(animal.State["hunting"]));
            Assert.False(host.Engine.Entities.ContainsKey(animal.Handle));
            var kill = Assert.Single(Kills(host).Cast<object>());
            // For each model: weight min and max, then price per pound min and max. The mountain
            // lion's price range is negative.
            var data = new Dictionary<string, float[]> { ["a_c_deer"] = new[] { 90f, 300, 1.5f, 3 }, ["a_c_rabbit_01"] = new[] { 2f, 6, 2, 4 }, ["a_c_boar"] = new[] { 80f, 250, 1, 2.5f }, ["a_c_coyote"] = new[] { 20f, 45, 0.5f, 1.5f }, ["a_c_mtlion"] = new[] { 60f, 180, -4, -2 } }[model];
            Assert.Equal(model, Hosts.Field(kill, "<model>k__BackingField"));
            Assert.InRange((float)Hosts.Field(kill, "<weight>k__BackingField"), data[0], data[1]);
            Assert.InRange((float)Hosts.Field(kill, "<pricePerPound>k__BackingField"), data[2], data[3]);
            Assert.Equal("Zancudo", Hosts.Field(kill, "<zonename>k__BackingField"));
        }

        [Fact]
        public void ADeadAnimalWithoutDataDressesAsUnknownAndAppearsInTheInventory()
        {
            using var host = Started();
            // A cow spawned by hand carries no hunting data.
            host.Input("spawn ped a_c_cow 100 100 30");
            var cow = Game(host).Single();
            host.Output.Clear();
            KillAndDress(host, cow);
            var kill = Assert.Single(Kills(host).Cast<object>());
            Assert.Equal("Unknown", Hosts.Field(kill, "<model>k__BackingField"));
            Assert.Equal("Undisclosed Meat", Hosts.Field(kill, "<displayname>k__BackingField"));
            host.Input("export TelleRen-Hunting GetHuntingInventory");
            // The export prints a JSON string that holds the array, so it is parsed twice.
            var inventory = JArray.Parse(JToken.Parse(host.Last("[export TelleRen-Hunting.GetHuntingInventory]").Split("] ", 2)[1]).ToString());
            Assert.Equal("Undisclosed Meat", (string)inventory[0]["name"]);
            Assert.EndsWith("lbs", (string)inventory[0]["description"]);
        }

        [Fact]
        public void SellingPaysFinesOrTransfersNothingAndRefusesIncompletePosts()
        {
            using var host = Started();
            host.Input("nui TelleRen-Hunting SellKills {\"desc\":\"Deer Venison\",\"amount\":120.5}");
            host.Input("nui TelleRen-Hunting SellKills {\"desc\":\"Protected Mountain Lion\",\"amount\":-50}");
            host.Input("nui TelleRen-Hunting SellKills {\"desc\":\"Crow Feathers\",\"amount\":0}");
            host.Frame();
            Assert.True(host.Printed("[notify] You have sold Deer Venison for"));
            Assert.True(host.Printed("[notify] You were fined for illegal kills of Protected Mountain Lion for"));
            Assert.True(host.Printed("[notify] No money was transferred"));
            // Only player 1's payments reach the framework here: 120.5 then -50 gives the balance
            // of 70.50. The zero sale pays nothing and removes no item, so two items are removed.
            Assert.True(host.Printed("[framework] player 1 paid -50.00, balance 70.50"));
            Assert.Equal(2, host.Count("[framework] player 1 item removed"));
            // Every sale with both fields is answered "ok", whatever its amount.
            Assert.Equal(3, host.Count("[nui reply TelleRen-Hunting/SellKills] \"ok\""));
            // A post missing desc or amount is answered with an error instead.
            host.Input("nui TelleRen-Hunting SellKills {\"amount\":1}");
            host.Input("nui TelleRen-Hunting SellKills {\"desc\":\"Rabbit Meat\"}");
            Assert.True(host.Printed("{\"error\":\"Description not specified!\"}"));
            Assert.True(host.Printed("{\"error\":\"Amount not specified!\"}"));
        }

        [Fact]
        public void SafeFishingDisablesFiringUntilThePlayerLeaves()
        {
            using var host = Started();
            host.Input("goto 2100 3900 30");
            host.Run(5500);
            Assert.True(host.Engine.FiringDisabled);
            // Control 25 is among the disabled controls while in the safe fishing zone.
            Assert.Contains(25, host.Engine.DisabledControls);
            Assert.Equal("Alamo", Hosts.Field(Client(host), "currentZone"));
            host.Input("goto 0 0 30");
            host.Run(600);
            Assert.False(host.Engine.FiringDisabled);
            Assert.Empty(host.Engine.DisabledControls);
            // currentZone is the empty string once the player is outside every zone.
            Assert.Equal("", Hosts.Field(Client(host), "currentZone"));
        }

        [Fact]
        public void KeyCombinationsInAZoneOpenTheMenusClearAndHunt()
        {
            using var host = InZancudo();
            // 21 held together with another control triggers the zone shortcuts. The final press
            // of 311 on its own must open nothing.
            host.Input("press 311 21");
            host.Frame();
            Assert.True(host.Printed("\"action\":\"HuntingKillMenu\""));
            host.Input("press 244 21");
            host.Frame();
            Assert.True(host.Printed("\"action\":\"ShowMap\""));
            host.Input("press 246");
            host.Run(3000);
            // A spawn round may instead report the zone as full; either answer shows that 246
            // started hunting.
            Assert.True(host.Printed("[notify] Spawning game in  Zancudo") || host.Printed("maximun"));
            host.Input("press 303 21");
            host.Frame();
            Assert.True(host.Printed("[notify] Clearing Zone"));
            host.Output.Clear();
            host.Input("press 311");
            host.Frame();
            Assert.False(host.Printed("HuntingKillMenu"));
        }
    }
}
