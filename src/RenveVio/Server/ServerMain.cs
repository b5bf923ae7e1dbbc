/*
 * Serves zone-based animal spawning to clients once a licence check passes: the constructor wires
 * client events to handlers and starts that check, whose result sets synchronized and prophandle.
 * While synchronized is false, counting and spawning do nothing and spawned players get no start
 * event, and a failed check raises Desync. zoneAnimals, the shared record of spawned animals by
 * network id, owner and zone, is pruned by counting, zone clearing and player drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core;
using TelleRen;
using TelleRen.Models;
using static CitizenFX.Core.Native.API;

namespace RenveVio.Server
{
    public class ServerMain : BaseScript
    {
        Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-Hunting", "settings.ini");
        string prophash = "Hn6pX2dQ";
        string prophandle = "";
        bool synchronized = false;
        List<ZoneAnimals> zoneAnimals = new List<ZoneAnimals>();

        public ServerMain()
        {
            EventHandlers["playerDropped"] += new Action<Player, string>(OnPlayerDropped);
            EventHandlers["TelleRen-Hunting:PlayerSpawned"] += new Action<Player>(OnPlayerSpawned);
            EventHandlers["TelleRen-Hunting:DesyncProtector"] += new Action<Player, string>(DesyncProtector);
            EventHandlers["TelleRen-Hunting:GetAnimalCount"] += new Action<Player, string>(GetAnimalCount);
            EventHandlers["TelleRen-Hunting:SpawnAnimal"] += new Action<Player, Vector3, string, string, bool>(SpawnAnimal);
            EventHandlers["TelleRen-Hunting:ClearZone"] += new Action<Player, string>(ClearZone);
            // CheckLicence is async void, so the constructor returns before the answer; until it
            // lands the guarded handlers ignore requests.
            CheckLicence();
        }

        //ask the licence server; anything but a matching answer desyncs
        private async void CheckLicence()
        {
            appsync(await GenUtil.AskLicence(config.GetStringValue("settings", "LicenceServer", ""), config.GetStringValue("settings", "DesyncKey", "1234567890")));
            // Any reply appsync rejects, including a negative one, leaves synchronized false and
            // ends in Desync.
            if (!synchronized) Desync();
        }

        //info sent from server to validate app file
        private void appsync(int r)
        {
            // A reply counts when it is not negative and its Sync result with prophash equals that
            // of the configured DesyncKey after ParseVal; that result becomes prophandle, sent
            // with StartScript.
            if (r > -1 && GenUtil.Sync(r.ToString(), prophash) == GenUtil.Sync(GenUtil.ParseVal(config.GetStringValue("settings", "DesyncKey", "1234567890")), prophash))
            {
                synchronized = true;
                prophandle = GenUtil.Sync(r.ToString(), prophash);
            }
        }

        private void OnPlayerSpawned([FromSource] Player source)
        {
            if (synchronized)
                source.TriggerEvent("TelleRen-Hunting:StartScript", prophandle);
        }

        private void DesyncProtector([FromSource] Player source, string key)
        {
            source.TriggerEvent("TelleRen-Hunting:DesyncReturn", GenUtil.Sync(GenUtil.ParseVal(key), prophash));
        }

        private void Desync()
        {
            TriggerClientEvent("TelleRen-Hunting:Desync");
            GenUtil.DesyncFix(GetCurrentResourceName());
        }

        //live animals in a zone; dead ones go back to their owner to clean up
        private void GetAnimalCount([FromSource] Player source, string zonename)
        {
            if (!synchronized) return;
            foreach (ZoneAnimals a in zoneAnimals.FindAll(z => z.zoneId == zonename))
            {
                int animal = NetworkGetEntityFromNetworkId(a.animalNetId);
                // An entity that exists with health above zero keeps its entry; each other entry
                // for this zone is flagged.
                if (DoesEntityExist(animal) && GetEntityHealth(animal) > 0) continue;
                if (DoesEntityExist(animal))
                    new PlayerList()[a.ownerId]?.TriggerEvent("TelleRen-Hunting:Client.Dead", a.animalNetId);
                a.toDelete = true;
            }
            zoneAnimals.RemoveAll(z => z.toDelete);
            // Counted after pruning: a zone with 3 entries, one dead and one whose entity is gone,
            // reports 1.
            source.TriggerEvent("TelleRen-Hunting:PutAnimalCount", zoneAnimals.Count(z => z.zoneId == zonename));
        }

        private void SpawnAnimal([FromSource] Player source, Vector3 point, string model, string zonename, bool isbird)
        {
            if (!synchronized) return;
            // The heading is a whole number from 0 to 359, as Random.Next excludes its upper
            // bound.
            int ped = CreatePed(28, (uint)GetHashKey(model), point.X, point.Y, point.Z, new Random().Next(0, 360), true, false);
            Ped animal = new Ped(ped);
            animal.State.Set("huntingzone", zonename, true);
            animal.State.Set("huntingmodel", model, true);
            int netId = NetworkGetNetworkIdFromEntity(ped);
            // The owner is the sender's handle parsed to int, the form ClearZone and
            // OnPlayerDropped compare against.
            zoneAnimals.Add(new ZoneAnimals { animalNetId = netId, ownerId = int.Parse(source.Handle), zoneId = zonename });
            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine($"spawned {model} in {zonename}: netid {netId}");
            source.TriggerEvent("TelleRen-Hunting:Client.AnimalSpawned", netId, isbird, model);
        }

        //removes the sender's animals in the zone
        private void ClearZone([FromSource] Player source, string zonename)
        {
            Predicate<ZoneAnimals> mine = z => z.zoneId == zonename && z.ownerId == int.Parse(source.Handle);
            foreach (ZoneAnimals a in zoneAnimals.FindAll(mine))
                DeleteEntity(NetworkGetEntityFromNetworkId(a.animalNetId));
            zoneAnimals.RemoveAll(mine);
        }

        private void OnPlayerDropped([FromSource] Player player, string reason)
        {
            // Only tracking entries go; no entity is deleted, so those animals stay in the world
            // but leave every zone count.
            zoneAnimals.RemoveAll(z => z.ownerId == int.Parse(player.Handle));
        }
    }
}
