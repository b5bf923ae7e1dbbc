/*
 * Client side of a hunting and fishing script on CitizenFX: it marks zones on the map, watches
 * where the player is and turns kills into a sellable inventory. The constructor wires server
 * events and three tick functions. StartScript sends a configured key to the server and waits for
 * DesyncReturn to fill DesyncKey; only if the reply equals the received handle does Start load the
 * animal models, hook damage events and create the blips. ZoneLoop then tracks which zone type the
 * player is near and routes key presses to the menus and to hunting. FieldDress adds KilledAnimal
 * entries to killedAnimals, which KillMenu shows and Sell removes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;
using static TelleRen.Utilities.Client;
using Newtonsoft.Json;

namespace RenveVio.Client
{
    public partial class ClientMain : BaseScript
    {
        CommonFunctions utils = new CommonFunctions();
        Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-Hunting", "settings.ini");
        /// <summary>
        /// Empty means no server reply yet; StartScript clears it and then waits until DesyncReturn
        /// sets it.
        /// </summary>
        string DesyncKey = "";
        /// <summary>
        /// Set before the first await in StartScript, so a later StartScript event is ignored,
        /// including one that arrives while the key reply is pending.
        /// </summary>
        bool isStarted = false;
        /// <summary>
        /// Set by the Desync event; once true, OnGameEventTriggered stops tagging and announcing
        /// kills.
        /// </summary>
        bool desynced = false;
        /// <summary>
        /// Read by ZoneWatch, ZoneLoop, Start (blips) and HuntingMap; list order matters, because
        /// each search stops at the first zone that matches.
        /// </summary>
        public List<Zone> zones = new List<Zone>();
        /// <summary>
        /// Compared by ZoneWatch to detect transitions and stamped into each KilledAnimal as its
        /// zone name.
        /// </summary>
        string currentZone = "";
        /// <summary>
        /// Reset to 0 on every ZoneLoop pass and set to the zone's airHeight only while an "air"
        /// zone is in range.
        /// </summary>
        float flightHeight = 0.0f;
        bool killwatcher = false;
        Random rnd = new Random();
        /// <summary>
        /// Replaced as a whole by LoadAnimals; FieldDress looks kills up here by model name to get
        /// weight and price data.
        /// </summary>
        List<HashLookup> AnimalHashLookup = new List<HashLookup>();
        List<ZoneAnimals> zoneAnimals = new List<ZoneAnimals>();
        /// <summary>
        /// Kills that have been field dressed and not yet sold; FieldDress appends and Sell removes
        /// by display name.
        /// </summary>
        List<KilledAnimal> killedAnimals = new List<KilledAnimal>();
        /// <summary>
        /// Only X, Y and Z are used, for shack blips and the 10-unit proximity test; W is dropped.
        /// </summary>
        List<Vector4> shacks = new List<Vector4>();
        /// <summary>
        /// Empty when the player is near no zone; otherwise a zone type string that ZoneLoop and
        /// AnimalKillWatcher branch on.
        /// </summary>
        string currentType = "";
        int AnimalCount = 0;
        Random rand = new Random();

        /// <summary>
        /// A tick function that returns is called again, so ZoneWatch reruns every half second.
        /// ZoneLoop never returns and stays one long-lived loop.
        /// </summary>
        public ClientMain()
        {
            // StartScript and DesyncReturn together form the start handshake; without a reply
            // through DesyncReturn, Start never runs.
            EventHandlers["TelleRen-Hunting:StartScript"] += new Action<string>(StartScript);
            EventHandlers["TelleRen-Hunting:DesyncReturn"] += new Action<string>(DesyncReturn);
            EventHandlers["TelleRen-Hunting:Desync"] += new Action(Desync);
            EventHandlers["TelleRen-Hunting:Client.AnimalSpawned"] += new Action<int, bool, string>(AnimalSpawned);
            EventHandlers["TelleRen-Hunting:PutAnimalCount"] += new Action<int>(PutAnimalCount);

            Tick += OnPlayerSpawned;
            Tick += ZoneLoop;
            Tick += ZoneWatch;
            EventHandlers["TelleRen-Hunting:Client.Dead"] += new Action<int>(Dead);
        }

        //sends EnterZone / LeaveZone when the player's position enters or leaves a zone
        private async Task ZoneWatch()
        {
            // Limits the polygon test to about twice a second.
            await Delay(500);
            // The first zone whose polygon contains the player wins, so with overlapping polygons
            // list order decides.
            Zone inside = zones.Find(z => IsPointInPoly(z.name, Game.PlayerPed.Position));
            string zone = inside != null ? inside.name : "";
            // Staying in the same zone, or staying outside every zone, sends nothing.
            if (zone == currentZone) return;
            // Leave is raised before Enter, so moving straight from zone A into zone B yields
            // LeaveZone(A) followed by EnterZone(B).
            if (currentZone != "") TriggerEvent("TelleRen-Hunting:LeaveZone", currentZone);
            if (zone != "") TriggerEvent("TelleRen-Hunting:EnterZone", zone);
        }

        private void DesyncReturn(string s)
        {
            // Setting a non-empty value ends the wait loop in StartScript.
            DesyncKey = s;
        }

        private async void StartScript(string prophandle)
        {
            if (!isStarted)
            {
                isStarted = true;
                // Cleared before the request, so the wait below only ends on the reply to this
                // request.
                DesyncKey = "";
                TriggerServerEvent("TelleRen-Hunting:DesyncProtector", config.GetStringValue("settings", "DesyncKey", "111111111111"));
                // Polls every frame with no timeout; if no reply ever comes, the method never
                // continues and Start is never called.
                while (DesyncKey == "")
                {
                    await Delay(1);
                }
                // On a mismatch isStarted stays true, so later StartScript events are ignored as
                // well.
                if (prophandle != DesyncKey)
                {
                    isStarted = true;
                    Debug.WriteLine("Not started");
                    return;
                }
                else
                {
                    // Start is async void and is not awaited, so "Started" is printed before
                    // models and blips are finished.
                    Start();
                    Debug.WriteLine("Started");
                }
            }
        }

        /// <summary>
        /// Three nested loops. The outer one checks every 5 seconds whether the player is near any
        /// zone. The middle one repeats that check each frame. The innermost one classifies the
        /// zone by type-specific radii and handles input each frame. When the innermost loop ends,
        /// restrictions are lifted, and when the middle check fails the 5-second polling resumes.
        /// </summary>
        private async Task ZoneLoop()
        {
            currentType = "";
            bool killwatcher = false;
            while (true)
            {
                await Delay(5000);
                int Player_Handle = PlayerPedId();
                float PosX = GetEntityCoords(Player_Handle, false)[0];
                float PosY = GetEntityCoords(Player_Handle, false)[1];
                currentType = "";
                foreach (Zone z in zones)
                {
                    // Both Z values are 0, so this is the horizontal distance only. A blip at
                    // (0,0) and a player at (300,0) gives exactly 300, which is not below the
                    // default 300 and does not match.
                    float x = Vdist(z.blipX, z.blipY, 0, PosX, PosY, 0);
                    // The config string is parsed with InvariantCulture, so "300.0" reads the same
                    // under any locale. Any zone of plain type "fishing" matches at every
                    // distance, so its presence keeps this check true wherever the player is.
                    if (x < Convert.ToSingle(config.GetStringValue("settings", "rendertype", "300.0"), CultureInfo.InvariantCulture) || z.type == "fishing")
                    {
                        currentType = z.type;
                        break;
                    }
                }
                if (currentType != "")
                {
                    // Repeats the outer match each frame while it holds; the await yields so the
                    // game keeps running.
                    while (currentType != "")
                    {
                        await Delay(0);
                        Player_Handle = PlayerPedId();
                        PosX = GetEntityCoords(Player_Handle, false)[0];
                        PosY = GetEntityCoords(Player_Handle, false)[1];
                        currentType = "";
                        flightHeight = 0f;
                        killwatcher = false;
                        foreach (Zone z in zones)
                        {
                            float x = Vdist(z.blipX, z.blipY, 0, PosX, PosY, 0);
                            if (x < Convert.ToSingle(config.GetStringValue("settings", "rendertype", "300.0"), CultureInfo.InvariantCulture) || z.type == "fishing")
                            {
                                currentType = z.type;
                                break;
                            }
                        }
                        // First zone in list order that is within its type's radius sets
                        // currentType, and the break stops the search. The loop ends only when no
                        // zone matches. Plain "fishing" zones have no branch here.
                        while (currentType != "")
                        {
                            Player_Handle = PlayerPedId();
                            PosX = GetEntityCoords(Player_Handle, false)[0];
                            PosY = GetEntityCoords(Player_Handle, false)[1];
                            currentType = "";
                            flightHeight = 0f;
                            killwatcher = false;
                            foreach (Zone z in zones)
                            {
                                float x = Vdist(z.blipX, z.blipY, 0, PosX, PosY, 0);
                                // This is checked before the type branches and does not break, so
                                // a hunting blip within 50 units sets the flag and the search
                                // still goes on.
                                if (z.type == "hunting" && x < 50.0)
                                {
                                    killwatcher = true;
                                }
                                // These disable calls only last for the current frame, so they are
                                // repeated on every pass while the player is inside the
                                // safe-fishing radius. They are re-enabled after the loop ends.
                                if (z.type == "safe-fishing" && x < Convert.ToSingle(config.GetStringValue("settings", "fishingsafearea", "60.0"), CultureInfo.InvariantCulture))
                                {
                                    currentType = "fishing";
                                    DisablePlayerFiring(PlayerId(), true);
                                    DisableControlAction(1, 25, true);
                                    DisableControlAction(0, 257, true);
                                    DisableControlAction(0, 140, true);
                                    DisableControlAction(0, 141, true);
                                    DisableControlAction(0, 142, true);
                                    DisablePlayerVehicleRewards(PlayerId());
                                    break;
                                }
                                else if (z.type == "unsafe-fishing" && x < Convert.ToSingle(config.GetStringValue("settings", "fishingareasize", "60.0"), CultureInfo.InvariantCulture))
                                {
                                    currentType = "fishing";
                                    break;
                                }
                                else if (z.type == "air" && x < Convert.ToSingle(config.GetStringValue("settings", "airhuntareasize", "120.0"), CultureInfo.InvariantCulture))
                                {
                                    currentType = "air";
                                    flightHeight = z.airHeight;
                                    break;
                                }
                                else if (z.type == "hunting" && x < Convert.ToSingle(config.GetStringValue("settings", "rendertype", "300.0"), CultureInfo.InvariantCulture))
                                {
                                    currentType = "hunting";
                                    break;
                                }
                            }
                            // Each hint call is awaited in turn; whether hints actually show
                            // depends on the ProximityHint setting.
                            await utils.ShowProximityHint("Press ~b~" + config.GetStringValue("settings", "KilledShortName", "J") + " ~w~to open killed menu", config.GetBoolValue("settings", "ProximityHint", false), 1);
                            // Needs the key just pressed while the modifier is held, on keyboard
                            // input only; the same pattern is used for the clear and map keys.
                            if (Game.IsControlJustPressed(0, (Control)config.GetIntValue("settings", "KilledKey", 311)) && Game.IsControlPressed(0, (Control)config.GetIntValue("settings", "KilledModifier", 21)) && IsUsingKeyboard(0))
                            {
                                KillMenu();
                            }
                            await utils.ShowProximityHint("Press ~b~" + config.GetStringValue("settings", "ClearShortName", "U") + " ~w~ To clear this hunting area.", config.GetBoolValue("settings", "ProximityHint", false), 1);
                            if (Game.IsControlJustPressed(0, (Control)config.GetIntValue("settings", "ClearKey", 303)) && Game.IsControlPressed(0, (Control)config.GetIntValue("settings", "ClearModifier", 21)) && IsUsingKeyboard(0))
                            {
                                ClearZone();
                            }
                            await utils.ShowProximityHint("Press ~b~" + config.GetStringValue("settings", "HuntShortName", "Y") + " ~w~After you identify your target.", config.GetBoolValue("settings", "ProximityHint", false), 1);
                            // Unlike the other keys, this fires on the hunt key alone; it is
                            // skipped only when the modifier was also just pressed in the same
                            // frame.
                            if (Game.IsControlJustPressed(0, (Control)config.GetIntValue("settings", "HuntModifier", 21)) == false && Game.IsControlJustPressed(0, (Control)config.GetIntValue("settings", "HuntKey", 246)) && IsUsingKeyboard(0))
                            {
                                // Hunting and air zones both start a hunt; fishing types ignore
                                // the key.
                                if (currentType == "hunting")
                                {
                                    StartHunting();
                                }
                                else if (currentType == "air")
                                {
                                    StartHunting();
                                }
                            }
                            await utils.ShowProximityHint("Press ~b~" + config.GetStringValue("settings", "MapShortName", "M") + " ~w~To open hunting map.", config.GetBoolValue("settings", "ProximityHint", false), 1);
                            if (Game.IsControlJustPressed(0, (Control)config.GetIntValue("settings", "MapKey", 244)) && Game.IsControlPressed(0, (Control)config.GetIntValue("settings", "MapModifier", 21)) && IsUsingKeyboard(0))
                            {
                                HuntingMap();
                            }
                            // Yields one frame; without it this loop would never give control back
                            // to the game.
                            await Delay(0);
                            // Re-applies the current hour and minute with seconds at 0, every
                            // frame while inside a zone.
                            NetworkOverrideClockTime(GetClockHours(), GetClockMinutes(), 0);
                        }
                        // Reached once the innermost loop has ended with currentType empty, so
                        // firing and the disabled controls are re-enabled on leaving.
                        if (currentType == "")
                        {
                            DisablePlayerFiring(PlayerId(), false);
                            DisableControlAction(1, 25, false);
                            DisableControlAction(0, 257, false);
                            DisableControlAction(0, 140, false);
                            DisableControlAction(0, 141, false);
                            DisableControlAction(0, 142, false);
                            EnablePlayerVehicleRewards(PlayerId());
                        }
                        // Same test as the outer check; if no zone matches, the middle loop ends
                        // and the 5-second polling resumes.
                        Player_Handle = PlayerPedId();
                        PosX = GetEntityCoords(Player_Handle, false)[0];
                        PosY = GetEntityCoords(Player_Handle, false)[1];
                        currentType = "";
                        foreach (Zone z in zones)
                        {
                            float x = Vdist(z.blipX, z.blipY, 0, PosX, PosY, 0);
                            if (x < Convert.ToSingle(config.GetStringValue("settings", "rendertype", "300.0"), CultureInfo.InvariantCulture) || z.type == "fishing")
                            {
                                currentType = z.type;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void Desync()
        {
            desynced = true;
        }

        /// <summary>
        /// Runs once after a successful handshake. Any exception stops the remaining blip setup,
        /// and its details are printed only with debug on.
        /// </summary>
        private async void Start()
        {
            try
            {
                // Models are loaded and AnimalHashLookup is filled before anything else, so
                // FieldDress lookups have data.
                await LoadAnimals();
                // The damage handler is only hooked under the "default" theme; otherwise kills are
                // neither tagged nor announced.
                if (config.GetStringValue("themes", "main", "default") == "default")
                {
                    EventHandlers["gameEventTriggered"] += new Action<string, object>(OnGameEventTriggered);
                }
                Debug.WriteLine("TelleRen-Hunting Loaded with " + AnimalHashLookup.Count + " animal models.");
                foreach (Vector4 sp in shacks)
                {
                    // Every shack blip shares this one label entry, which is set again on each
                    // pass.
                    AddTextEntry("GEC_HUNTSHACK", config.GetStringValue("locales", "HuntingShack", "Hunting Shack"));
                    int blip = AddBlipForCoord(sp.X, sp.Y, sp.Z);
                    SetBlipSprite(blip, config.GetIntValue("themes", "shacksprite", 141));
                    SetBlipDisplay(blip, 4);
                    SetBlipColour(blip, config.GetIntValue("themes", "shackcolor", 2));
                    SetBlipAsShortRange(blip, true);
                    SetBlipScale(blip, config.GetFloatValue("themes", "shackscale", 0.85f));
                    SetBlipFlashesAlternate(blip, true);
                    BeginTextCommandSetBlipName("GEC_HUNTSHACK");
                    EndTextCommandSetBlipName(blip);
                }
                foreach (Zone zone in zones)
                {
                    if (zone.type == "hunting" || zone.type == "air")
                    {
                        // Parity of whole days since the Unix epoch. For example, 172800 seconds
                        // is day 2, which is even and gives a hunting label; 86400 seconds is day
                        // 1, which is odd and labels the zone as fishing.
                        DateTime d = DateTime.UtcNow;
                        TimeSpan t = d.Subtract(new DateTime(1970, 1, 1));
                        int secondsSinceEpoch = (int)t.TotalSeconds;
                        int daysSinceEpoch = secondsSinceEpoch / 86400;
                        if (daysSinceEpoch % 2 == 0)
                        {
                            // The text entry is rebuilt for each zone, and the blip name is
                            // committed within the same iteration, so each blip takes its own
                            // zone's name.
                            AddTextEntry("GEC_HUNTINGAREA", config.GetStringValue("locales", "HuntingZone", "Hunting Zone") + " " + zone.name);
                        }
                        else
                        {
                            AddTextEntry("GEC_FISHINGAREA", config.GetStringValue("locales", "FishingZone", "Fishing Zone") + " " + zone.name);
                        }
                    }
                    else if (zone.type == "fishing")
                    {
                        AddTextEntry("GEC_FISHINGAREA", config.GetStringValue("locales", "FishingZone", "Fishing Zone") + " " + zone.name);
                    }
                    else if (zone.type == "safe-fishing")
                    {
                        AddTextEntry("GEC_SAFEFISHINGAREA", config.GetStringValue("locales", "SafeFishingZone", "Safe Fishing Zone") + " " + zone.name);
                    }
                    // The blip sits at the same blipX and blipY that ZoneLoop measures distance
                    // from.
                    int blip = AddBlipForCoord(zone.blipX, zone.blipY, zone.blipZ);
                    if (zone.type == "hunting" || zone.type == "air")
                    {
                        // Same day parity as above, so on odd days hunting and air zones also take
                        // the fishing category, colour and sprite.
                        DateTime d = DateTime.UtcNow;
                        TimeSpan t = d.Subtract(new DateTime(1970, 1, 1));
                        int secondsSinceEpoch = (int)t.TotalSeconds;
                        int daysSinceEpoch = secondsSinceEpoch / 86400;
                        if (daysSinceEpoch % 2 == 0)
                        {
                            BeginTextCommandSetBlipName("GEC_HUNTINGAREA");
                            SetBlipCategory(blip, config.GetIntValue("themes", "huntingcategory", 8));
                            SetBlipColour(blip, config.GetIntValue("themes", "huntingcolor", 3));
                            SetBlipSprite(blip, config.GetIntValue("themes", "huntingsprite", 141));
                        }
                        else
                        {
                            BeginTextCommandSetBlipName("GEC_FISHINGAREA");
                            SetBlipCategory(blip, config.GetIntValue("themes", "fishingcategory", 9));
                            SetBlipColour(blip, config.GetIntValue("themes", "fishingcolor", 3));
                            SetBlipSprite(blip, config.GetIntValue("themes", "fishingsprite", 68));
                        }
                    }
                    else if (zone.type == "safe-fishing")
                    {
                        BeginTextCommandSetBlipName("GEC_SAFEFISHINGAREA");
                        SetBlipCategory(blip, config.GetIntValue("themes", "fishingcategory", 9));
                        SetBlipColour(blip, config.GetIntValue("themes", "fishingcolor", 3));
                        SetBlipSprite(blip, config.GetIntValue("themes", "fishingsprite", 68));
                    }
                    else
                    {
                        // Covers plain "fishing" and any type not handled above.
                        BeginTextCommandSetBlipName("GEC_FISHINGAREA");
                        SetBlipCategory(blip, config.GetIntValue("themes", "fishingcategory", 9));
                        SetBlipColour(blip, config.GetIntValue("themes", "fishingcolor", 3));
                        SetBlipSprite(blip, config.GetIntValue("themes", "fishingsprite", 68));
                    }
                    SetBlipDisplay(blip, 4);
                    SetBlipAsShortRange(blip, true);
                    SetBlipScale(blip, config.GetFloatValue("themes", "radiusscale", 0.85f));
                    SetBlipFlashesAlternate(blip, true);
                    // Closes whichever BeginTextCommandSetBlipName the branches above opened;
                    // every path opens exactly one.
                    EndTextCommandSetBlipName(blip);
                }
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false))
                {
                    Debug.WriteLine("ERROR-hunt0");
                    Debug.WriteLine("" + ex.Message);
                    Debug.WriteLine("" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Builds a JSON array with one entry per kill, in list order. The description is the
        /// weight rounded to two places plus "lbs", so 123.456 becomes "123.46lbs".
        /// </summary>
        private string GetHuntingInventory()
        {
            List<ReturnInventory> ril = new List<ReturnInventory>();
            foreach (KilledAnimal ka in killedAnimals)
            {
                ReturnInventory ri = new ReturnInventory();
                ri.name = ka.displayname;
                ri.description = Math.Round(ka.weight, 2) + "lbs";
                ril.Add(ri);
            }
            var invString = JsonConvert.SerializeObject(ril);
            return invString;
        }
        /// <summary>
        /// The sign of amount picks the path. A positive amount pays and removes the item. A
        /// negative amount goes through the same pay and remove events but shows the fine text.
        /// Zero sends no server event. In every case the local entry is then dropped.
        /// </summary>
        private async void Sell(string displayname, float amount)
        {
            if (amount > 0)
            {
                TriggerServerEvent("TelleRen-Hunting:GetPaid", amount, Game.Player.ServerId);
                TriggerServerEvent("TelleRen-Hunting:RemoveItem", displayname, Game.Player.ServerId);
                // "C" formats the amount as currency in the current culture.
                utils.Notify(config.GetStringValue("locales", "Sold", "You have sold") + " " + displayname + " " + config.GetStringValue("locales", "For", "for") + " " + amount.ToString("C"), "success");
            }
            else if (amount < 0)
            {
                TriggerServerEvent("TelleRen-Hunting:GetPaid", amount, Game.Player.ServerId);
                TriggerServerEvent("TelleRen-Hunting:RemoveItem", displayname, Game.Player.ServerId);
                utils.Notify(config.GetStringValue("locales", "Fined", "You were fined for illegal kills of") + " " + displayname + " " + config.GetStringValue("locales", "For", "for") + " " + amount.ToString("C"), "warning");
            }
            else
            {
                utils.Notify(config.GetStringValue("locales", "NotTransferred", "No money was transferred"), "error");
            }
            // Matches by display name, so with duplicate names one entry is removed per call.
            KilledAnimal ka = killedAnimals.Find(a => a.displayname == displayname);
            if (ka != null)
                killedAnimals.Remove(ka);
        }
        private async void KillMenu()
        {
            // The menu gets the near-shack flag and the full kill list as JSON; the kill list is
            // sent as a JSON string inside the serialized message.
            nuiMessage m = new nuiMessage("HuntingKillMenu", 0f, "", IsNearShack(), JsonConvert.SerializeObject(killedAnimals));
            SendNuiMessage(JsonConvert.SerializeObject(m));
            await Delay(500);
            // Input focus is given half a second after the message is posted.
            SetNuiFocus(true, true);
        }
        private void ClearZone()
        {
            try
            {
                // Null from GetNearestZone means no zone is close enough; the server is then never
                // asked.
                Zone z = GetNearestZone();
                if (z == null)
                {
                    utils.Notify(config.GetStringValue("locales", "NotNear", "You need to be near a hunting zone to clear it"), "error");
                    return;
                }
                else
                {
                    // The server is asked to clear the zone by name only; the notification shows
                    // without waiting for a reply.
                    TriggerServerEvent("TelleRen-Hunting:ClearZone", z.name);
                    utils.Notify("Clearing Zone", "info");
                }
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine(ex.Message + ex.StackTrace);
            }
        }
        private async void HuntingMap()
        {
            // Sends all zones, serialized the same way KillMenu sends its list.
            nuiMessage m = new nuiMessage("ShowMap", 0f, "", false, JsonConvert.SerializeObject(zones));
            SendNuiMessage(JsonConvert.SerializeObject(m));
            await Delay(500);
            SetNuiFocus(true, true);
        }

        private async Task LoadAnimals()
        {
            // Joins the nine configured groups with commas. Empty groups only add extra commas,
            // and the split below drops those empty entries.
            string AllAnimals = "";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-LAND-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-AIR-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-LAND-UNSAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-AIR-UNSAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-LAND-UNSAFE-CATS", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-SALTWATER-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-SALTWATER-UNSAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-FRESHWATER-SAFE", "") + ",";
            AllAnimals += config.GetStringValue("AnimalGroups", "WILD-FRESHWATER-UNSAFE", "");


            // Applied in both directions between the player's group and DOMESTIC_ANIMAL.
            SetRelationshipBetweenGroups(2, GetPedRelationshipGroupHash(PlayerPedId()), (uint)GetHashKey("DOMESTIC_ANIMAL"));
            SetRelationshipBetweenGroups(2, (uint)GetHashKey("DOMESTIC_ANIMAL"), GetPedRelationshipGroupHash(PlayerPedId()));


            // Entries are not trimmed, so a space after a comma becomes part of the name. "A,B" +
            // "," + "" + "," + "A" splits to A,B,A, and Distinct keeps A and B, so each model
            // loads once.
            var AnimalList = AllAnimals.Split(',', StringSplitOptions.RemoveEmptyEntries);
            List<string> uniqueAnimals = AnimalList.Distinct().ToList();
            List<HashLookup> loaded = new List<HashLookup>();
            foreach (string animal in uniqueAnimals)
            {
                await utils.LoadModel(animal);
                HashLookup h = new HashLookup();
                h.name = animal;
                h.hash = (uint)GetHashKey(animal);
                // Empty when the model has no AnimalData entry; FieldDress then uses the "Unknown"
                // data.
                h.data = config.GetStringValue("AnimalData", animal, "");
                loaded.Add(h);
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine($"hashtable: {h.name} {h.hash}");
            }
            // Assigned after the loop, so the lookup list changes in one step once every model has
            // been handled.
            AnimalHashLookup = loaded;
        }
        private async void OnGameEventTriggered(string eventName, object eventData)
        {
            // Only entity-damage events count, and none while desynced.
            if (eventName == "CEventNetworkEntityDamage" && !desynced)
            {
                try
                {
                    int Player_Handle = PlayerPedId();
                    // Element 1 of the event data must be the player's ped; element 0 is taken as
                    // the damaged entity.
                    if ((int)((dynamic)eventData)[1] == Player_Handle)
                    {
                        int entityhurt = (int)((dynamic)eventData)[0];
                        if (DoesEntityExist(entityhurt) && IsEntityAPed(entityhurt))
                        {
                            if (GetPedType(entityhurt) == CommonFunctions.PedTypeAnimal)
                            {
                                // The animal must already be dead and element 5 must equal 1
                                // before it is tagged.
                                if (IsEntityDead(entityhurt) && ((dynamic)eventData)[5] == 1)
                                {
                                    Ped ped = new Ped(entityhurt);
                                    // Stores the player's ped handle in the animal's "hunting"
                                    // state bag; the third argument asks for it to be replicated.
                                    ped.State.Set("hunting", PlayerPedId(), true);
                                    utils.Notify(config.GetStringValue("locales", "Kill", "Congratulations. You have a kill"), "success");
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    if (config.GetBoolValue("settings", "debug", false))
                        Debug.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        private bool IsNearShack()
        {
            foreach (Vector4 s in shacks)
            {
                // Each shack's W is dropped by the cast; the first shack within 10 units returns
                // true.
                float x = utils.GetDistanceBetweenPoints(Game.PlayerPed.Position, (Vector3)s, true);
                if (x < 10.0)
                {
                    return true;
                }
            }
            return false;
        }

        private async Task AnimalKillWatcher()
        {
            // A result of -1 or lower means no ped within 10 units.
            int closestped = utils.GetClosestPed_2(10.0f);
            if (closestped > -1)
            {
                Ped ped = new Ped(closestped);
                // Only dead animal peds outside fishing zones get the field-dress prompt.
                if ((ped != null) && ped.Exists() && ped.IsDead && GetPedType(ped.Handle) == CommonFunctions.PedTypeAnimal && currentType != "fishing")
                {
                    utils.DrawText3D(ped.Position, "[~g~E~w~] " + config.GetStringValue("locales", "FieldDress", "Field Dress"), 0f);
                    if (IsControlJustPressed(0, 38) && IsUsingKeyboard(0))
                    {
                        // Awaited, so this watcher stays busy for the whole field-dress sequence,
                        // about 13 seconds or more.
                        await FieldDress(ped);
                    }
                }
            }
        }

        private void StartHunting()
        {
            try
            {
                // Any failure is swallowed and printed only with debug on.
                Zone z = GetNearestZone();
                if (z == null)
                {
                    utils.Notify(config.GetStringValue("locales", "NotNear", "You need to be near a hunting zone to hunt"), "error");
                    return;
                }
                else
                {
                    SpawnAnimalsTrigger(z.name);
                }
            }
            catch (Exception ex)
            {
                if (config.GetBoolValue("settings", "debug", false))
                    Debug.WriteLine(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Turns the player, holsters the weapon and walks to the carcass. It then plays a knife
        /// animation, builds a KilledAnimal from the configured data for the model and deletes the
        /// carcass. The steps are awaited in order, so the sequence takes at least 13 seconds.
        /// </summary>
        private async Task FieldDress(Ped ped)
        {
            int PlayerPed = PlayerPedId();
            utils.Notify(config.GetStringValue("locales", "FieldDressing", "Field Dressing"), "info", 10000);
            Game.PlayerPed.Task.TurnTo(ped, -1);
            await Delay(500);
            SetCurrentPedWeapon(PlayerPed, (uint)GetHashKey("weapon_unarmed"), true);
            await Delay(100);
            Vector3 playerPos = Game.PlayerPed.Position;
            Vector3 entityPos = ped.Position;
            // Calculate the direction to move towards the entity
            Vector3 direction = entityPos - playerPos;
            direction.Normalize();

            // Calculate the target position slightly away from the entity
            Vector3 targetPos = entityPos - direction * 0.65f;
            TaskGoStraightToCoord(Game.PlayerPed.Handle, targetPos.X, targetPos.Y, targetPos.Z, 1.0f, 10000, Game.PlayerPed.Heading, 0.0f);
            // Polls each frame until the status for this task hash is 3 or more; the walk itself
            // times out after 10000 ms.
            while (GetScriptTaskStatus(PlayerPed, 0x55966344) < 3)
            {
                await Delay(0);
            }
            Game.PlayerPed.Task.TurnTo(ped, -1);
            await Delay(500);
            await utils.LoadAnim("amb@medic@standing@tendtodead@idle_a");
            await utils.LoadModel("prop_w_me_knife_01");
            // The knife is spawned at the player's position, waited on until it exists, then
            // attached to a hand bone.
            int knife = CreateObject(GetHashKey("prop_w_me_knife_01"), Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, true, false, false);
            while (!DoesEntityExist(knife))
            {
                await Delay(0);
            }
            AttachEntityToEntity(knife, Game.PlayerPed.Handle, GetPedBoneIndex(Game.PlayerPed.Handle, 57005), 0.10518571f, 0.0008034664f, -0.0015219888f, -92.068474f, 33.237495f, -28.924646f, false, false, false, false, 2, true);
            TaskPlayAnim(Game.PlayerPed.Handle, "amb@medic@standing@tendtodead@idle_a", "idle_a", 0.6f, 1.0f, 10000, 1, 0.33f, false, false, false);
            // Matches the 10000 ms duration passed to TaskPlayAnim.
            await Delay(10000);
            ClearPedTasks(Game.PlayerPed.Handle);
            await Delay(2000);
            DeleteObject(ref knife);
            KilledAnimal ka = new KilledAnimal();
            string model;
            // A "huntingmodel" state bag value wins. Otherwise the model's string form is used,
            // and the lookup below succeeds only if that equals a configured name.
            if (ped.State.Get("huntingmodel") != null)
            {
                model = ped.State.Get("huntingmodel");
            }
            else
            {
                model = ped.Model.ToString();
            }
            if (config.GetBoolValue("settings", "debug", false))
                Debug.WriteLine($"kill hash: {model} {GetHashKey(model)}");
            HashLookup ahl = AnimalHashLookup.Find(ah => ah.name == model);
            // The data needs at least five comma fields: min weight, max weight, min price, max
            // price, display name. With fewer fields the indexing throws.
            // "10,100,.1,.5,Undisclosed Meat" gives a weight between 10 and 100 rounded to two
            // places and a price per pound between .1 and .5.
            if (ahl != null && ahl.data != "")
            {
                string ad = ahl.data;
                var adata = ad.Split(',');
                ka.model = ahl.name;
                ka.displayname = adata[4];
                ka.zonename = currentZone;
                ka.weight = (float)Math.Round(GetRandomFloatInRange(float.Parse(adata[0], CultureInfo.InvariantCulture), float.Parse(adata[1], CultureInfo.InvariantCulture)), 2);
                ka.pricePerPound = GetRandomFloatInRange(float.Parse(adata[2], CultureInfo.InvariantCulture), float.Parse(adata[3], CultureInfo.InvariantCulture));
                ka.type = "hunting";
            }
            else
            {
                // The fallback reads the "Unknown" entry, or the shown default when that entry is
                // absent.
                string ad = config.GetStringValue("AnimalData", "Unknown", "10,100,.1,.5,Undisclosed Meat");
                var adata = ad.Split(',');
                ka.model = "Unknown";
                ka.displayname = adata[4];
                ka.zonename = currentZone ;
                ka.weight = (float)Math.Round(GetRandomFloatInRange(float.Parse(adata[0], CultureInfo.InvariantCulture), float.Parse(adata[1], CultureInfo.InvariantCulture)), 2);
                ka.pricePerPound = GetRandomFloatInRange(float.Parse(adata[2], CultureInfo.InvariantCulture), float.Parse(adata[3], CultureInfo.InvariantCulture));
                ka.type = "hunting";
            }
            // The carcass is deleted once its entry is stored, so it cannot be field dressed a
            // second time.
            killedAnimals.Add(ka);
            ped.Delete();
        }
    }
}
