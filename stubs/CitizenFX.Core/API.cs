// Stand-in for the CitizenFX game host: the natives the project calls, client and server in one
// class. Each answers from the engine's one world (positions, state, the frame clock); none gives
// a fixed answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CitizenFX.Core.Native
{
    public static class API
    {
        static Engine E => Engine.Current;
        static EntityData D(int h) => E.Get(h);
        static readonly Random random = new Random();
        static string textLabel = "";
        static readonly List<string> textParts = new List<string>();
        static readonly Dictionary<int, (bool hit, Vector3 end, int entity)> rays = new Dictionary<int, (bool, Vector3, int)>();
        static int nextRay = 1;
        const float Deg = (float)(Math.PI / 180);

        // ---------------------------------------------------------------- resources and scripts
        public static string GetCurrentResourceName() => Engine.CurrentScope?.Resource;
        public static string GetResourceState(string resourceName) => E.ResourceState(resourceName);
        public static void StopResource(string resourceName) => E.StopResource(resourceName);
        public static string LoadResourceFile(string resourceName, string fileName)
        {
            if (!E.Resources.TryGetValue(resourceName, out var r) || r.Folder == null) return null;
            var path = Path.Combine(r.Folder, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        public static int GetGameTimer() => E.Time;
        public static int GetHashKey(string name) => Engine.Hash(name);
        /// <summary>
        /// The restricted flag is ignored, so no command here needs a permission, unlike CitizenFX,
        /// where a restricted command does.
        /// </summary>
        public static void RegisterCommand(string commandName, Delegate handler, bool restricted) => E.RegisterCommand(commandName, handler);
        public static void ExecuteCommand(string commandString)
        {
            if (!E.ExecuteCommand(commandString)) E.Log($"no such command: {commandString}");
        }
        /// <summary>
        /// Only the default key and command are kept, keyed by key name; description and mapper are
        /// ignored, unlike CitizenFX, which lists the binding in the player's key settings.
        /// </summary>
        public static void RegisterKeyMapping(string commandString, string description, string defaultMapper, string defaultParameter) =>
            E.KeyMappings[defaultParameter] = commandString;

        // ---------------------------------------------------------------- NUI
        public static bool SendNuiMessage(string jsonString) { E.Print($"[nui {GetCurrentResourceName()}] {jsonString}"); return true; }
        public static void SetNuiFocus(bool hasFocus, bool hasCursor)
        {
            if (E.NuiFocus != hasFocus || E.NuiCursor != hasCursor) E.Print($"[nui {GetCurrentResourceName()}] focus {hasFocus} cursor {hasCursor}");
            E.NuiFocus = hasFocus; E.NuiCursor = hasCursor;
        }
        public static void RegisterNuiCallbackType(string callbackType) => E.RegisterNuiCallback(callbackType);

        // ---------------------------------------------------------------- text, notifications, drawing
        static string TakeText() { var t = textLabel == "STRING" ? string.Concat(textParts) : (E.TextEntries.TryGetValue(textLabel, out var s) ? s : textLabel); textParts.Clear(); return t; }
        static void BeginText(string label) { textLabel = label; textParts.Clear(); }
        public static void AddTextEntry(string entryKey, string entryText) => E.TextEntries[entryKey] = entryText;
        public static void SetNotificationTextEntry(string text) => BeginText(text);
        public static void SetTextEntry(string text) => BeginText(text);
        public static void BeginTextCommandSetBlipName(string textLabel) => BeginText(textLabel);
        public static void BeginTextCommandDisplayHelp(string inputType) => BeginText(inputType);
        public static void AddTextComponentString(string text) => textParts.Add(text);
        public static void AddTextComponentSubstringPlayerName(string text) => textParts.Add(text);
        public static int DrawNotification(bool blink, bool p1) { E.Print("[notify] " + TakeText()); return 1; }
        public static void EndTextCommandSetBlipName(int blip) => E.Blip(blip).Name = TakeText();
        public static void EndTextCommandDisplayHelp(int p0, bool loop, bool beep, int shape) => E.DrawList.Add("help: " + TakeText());
        public static void DrawText(float x, float y) => E.DrawList.Add($"text {x:0.###} {y:0.###}: {TakeText()}");
        /// <summary>
        /// This and the other text-style setters do nothing, so text is recorded without scale,
        /// font, colour or alignment; in the game they style the next text drawn.
        /// </summary>
        public static void SetTextScale(float scale, float size) { }
        public static void SetTextFont(int fontType) { }
        public static void SetTextProportional(bool p0) { }
        public static void SetTextColour(int red, int green, int blue, int alpha) { }
        public static void SetTextDropshadow(int distance, int r, int g, int b, int a) { }
        public static void SetTextEdge(int p0, int r, int g, int b, int a) { }
        public static void SetTextDropShadow() { }
        public static void SetTextOutline() { }
        public static void SetTextCentre(bool align) { }
        public static void DrawLine(float x1, float y1, float z1, float x2, float y2, float z2, int red, int green, int blue, int alpha) =>
            E.DrawList.Add($"line {x1:0.##},{y1:0.##},{z1:0.##} {x2:0.##},{y2:0.##},{z2:0.##} {red},{green},{blue},{alpha}");
        public static void DrawPoly(float x1, float y1, float z1, float x2, float y2, float z2, float x3, float y3, float z3, int red, int green, int blue, int alpha) =>
            E.DrawList.Add($"poly {x1:0.##},{y1:0.##},{z1:0.##} {x2:0.##},{y2:0.##},{z2:0.##} {x3:0.##},{y3:0.##},{z3:0.##} {red},{green},{blue},{alpha}");

        // ---------------------------------------------------------------- camera (at the player's eyes, facing the player's heading)
        public static Vector3 GetGameplayCamCoord() => (D(PlayerPedId())?.Position ?? Vector3.Zero) + new Vector3(0, 0, 0.6f);
        public static Vector3 GetGameplayCamRot(int rotationOrder) => new Vector3(D(PlayerPedId())?.Pitch ?? 0, 0, D(PlayerPedId())?.Heading ?? 0);
        static Vector3 CamForward() { var r = GetGameplayCamRot(2); return new Vector3(-(float)Math.Sin(r.Z * Deg) * (float)Math.Cos(r.X * Deg), (float)Math.Cos(r.Z * Deg) * (float)Math.Cos(r.X * Deg), (float)Math.Sin(r.X * Deg)); }
        public static void GetWorldCoordFromScreenCoord(float screenX, float screenY, ref Vector3 worldVector, ref Vector3 normalVector)
        {
            // The screen position is ignored: every point gives the camera position and facing,
            // where the game returns the world ray through that point.
            worldVector = GetGameplayCamCoord();
            normalVector = CamForward();
        }
        public static bool World3dToScreen2d(float worldX, float worldY, float worldZ, ref float screenX, ref float screenY)
        {
            var f = CamForward();
            float h = GetGameplayCamRot(2).Z * Deg;
            var right = new Vector3((float)Math.Cos(h), (float)Math.Sin(h), 0);
            var up = Vector3.Cross(right, f);
            var d = new Vector3(worldX, worldY, worldZ) - GetGameplayCamCoord();
            float depth = Vector3.Dot(d, f);
            if (depth < 0.1f) return false;
            float sx = 0.5f + 0.5f * Vector3.Dot(d, right) / depth / 0.8f, sy = 0.5f - 0.5f * Vector3.Dot(d, up) / depth / 0.45f;
            if (sx < 0 || sx > 1 || sy < 0 || sy > 1) return false;
            screenX = sx; screenY = sy;
            return true;
        }

        // ---------------------------------------------------------------- blips
        public static int AddBlipForCoord(float x, float y, float z) => E.AddBlip(new Vector3(x, y, z));
        public static int AddBlipForEntity(int entity) => E.AddBlip(GetEntityCoords(entity, false), entity);
        public static void SetBlipSprite(int blip, int spriteId) => E.Blip(blip).Sprite = spriteId;
        public static void SetBlipDisplay(int blip, int displayId) => E.Blip(blip).Display = displayId;
        public static void SetBlipColour(int blip, int color) => E.Blip(blip).Colour = color;
        public static void SetBlipCategory(int blip, int index) => E.Blip(blip).Category = index;
        public static void SetBlipScale(int blip, float scale) => E.Blip(blip).Scale = scale;
        public static void SetBlipAsShortRange(int blip, bool toggle) => E.Blip(blip).ShortRange = toggle;
        public static void SetBlipFlashesAlternate(int blip, bool toggle) => E.Blip(blip).Flashes = toggle;

        // ---------------------------------------------------------------- entities
        public static bool DoesEntityExist(int entity) => D(entity) != null;
        public static Vector3 GetEntityCoords(int entity, bool alive) => D(entity)?.Position ?? Vector3.Zero;
        public static void SetEntityCoords(int entity, float xPos, float yPos, float zPos, bool xAxis, bool yAxis, bool zAxis, bool clearArea)
        {
            if (D(entity) is EntityData e) e.Position = new Vector3(xPos, yPos, zPos);
        }
        public static float GetEntityHeading(int entity) => D(entity)?.Heading ?? 0;
        public static void SetEntityHeading(int entity, float heading)
        {
            if (D(entity) is EntityData e) e.Heading = ((heading % 360) + 360) % 360;
        }
        public static Vector3 GetEntityForwardVector(int entity) { float h = GetEntityHeading(entity) * Deg; return new Vector3(-(float)Math.Sin(h), (float)Math.Cos(h), 0); }
        public static Vector3 GetOffsetFromEntityInWorldCoords(int entity, float offsetX, float offsetY, float offsetZ)
        {
            float h = GetEntityHeading(entity) * Deg;
            return GetEntityCoords(entity, false) + new Vector3((float)Math.Cos(h), (float)Math.Sin(h), 0) * offsetX + GetEntityForwardVector(entity) * offsetY + new Vector3(0, 0, offsetZ);
        }
        public static float GetEntitySpeed(int entity) => D(entity)?.Velocity.Length() ?? 0;
        public static int GetEntityModel(int entity) => unchecked((int)(D(entity)?.Model ?? 0));
        public static int GetEntityHealth(int entity) => D(entity)?.Health ?? 0;
        public static bool IsEntityDead(int entity) => D(entity)?.Dead ?? false;
        public static bool IsEntityAPed(int entity) => D(entity)?.Kind == 1;
        public static float GetEntityHeightAboveGround(int entity) => GetEntityCoords(entity, false).Z - E.GroundZ;
        public static void DeleteEntity(int entity) => E.Entities.Remove(entity);
        public static void DeleteEntity(ref int entity) { E.Entities.Remove(entity); entity = 0; }
        public static void DeleteObject(ref int @object) => DeleteEntity(ref @object);
        public static void SetEntityAsMissionEntity(int entity, bool p1, bool p2)
        {
            if (D(entity) is EntityData e) { e.Mission = p1; e.NoLongerNeeded = false; }
        }
        public static void SetEntityAsNoLongerNeeded(ref int entity)
        {
            if (D(entity) is EntityData e) { e.Mission = false; e.NoLongerNeeded = true; }
        }
        public static void SetEntityInvincible(int entity, bool toggle)
        {
            if (D(entity) is EntityData e) e.Invincible = toggle;
        }
        public static void SetEntityHasGravity(int entity, bool toggle) { }
        public static void ActivatePhysics(int entity)
        {
            // Drops the entity onto the flat ground height at once; the game only enables physics
            // and lets it fall over time.
            if (D(entity) is EntityData e) e.Position = new Vector3(e.Position.X, e.Position.Y, E.GroundZ);
        }
        public static void AttachEntityToEntity(int entity1, int entity2, int boneIndex, float xPos, float yPos, float zPos, float xRot, float yRot, float zRot, bool p9, bool useSoftPinning, bool collision, bool isPed, int vertexIndex, bool fixedRot)
        {
            // The offset is added in world axes and bone and rotation are ignored; the game takes
            // the offset from the bone, in the target's own frame.
            if (D(entity1) is EntityData e) { e.AttachedTo = entity2; e.Position = GetEntityCoords(entity2, false) + new Vector3(xPos, yPos, zPos); }
        }
        public static void GetModelDimensions(uint modelHash, ref Vector3 minimum, ref Vector3 maximum)
        {
            // Sizes follow the kind of the first existing entity with this model, not real model
            // bounds: a ped model gives -0.4,-0.4,-1 to 0.4,0.4,1, and a model with no entity
            // counts as an object.
            int kind = E.Entities.Values.FirstOrDefault(e => e.Model == modelHash)?.Kind ?? 3;
            var half = kind == 1 ? new Vector3(0.4f, 0.4f, 1f) : kind == 2 ? new Vector3(1f, 2.4f, 0.8f) : new Vector3(0.25f, 0.25f, 0.25f);
            minimum = half * -1; maximum = half;
        }
        public static int GetEntityBoneIndexByName(int entity, string boneName) => D(entity)?.Kind == 2 && boneName == "engine" ? 1 : -1;
        public static Vector3 GetWorldPositionOfEntityBone(int entity, int boneIndex) =>
            boneIndex == 1 ? GetOffsetFromEntityInWorldCoords(entity, 0, 1.8f, 0.3f) : Vector3.Zero;
        public static int[] GetGamePool(string poolName)
        {
            int kind = poolName == "CPed" ? 1 : poolName == "CVehicle" ? 2 : poolName == "CObject" ? 3 : 0;
            return E.Entities.Values.Where(e => e.Kind == kind).Select(e => e.Handle).ToArray();
        }

        // ---------------------------------------------------------------- peds, players, objects, vehicles
        // hash 0 (an empty name) is no model: nothing is created
        public static int CreatePed(int pedType, uint modelHash, float x, float y, float z, float heading, bool isNetwork, bool bScriptHostPed) =>
            modelHash == 0 ? 0 : E.CreateEntity(1, modelHash, new Vector3(x, y, z), heading, pedType);
        public static int CreateObject(int modelHash, float x, float y, float z, bool isNetwork, bool netMissionEntity, bool dynamic) =>
            E.CreateEntity(3, unchecked((uint)modelHash), new Vector3(x, y, z), 0);
        public static int PlayerPedId() => E.LocalPlayer.Ped;
        public static int PlayerId() => E.LocalPlayer.Id;
        public static int GetPlayerPed(int playerId) => E.Players.FirstOrDefault(p => p.Id == playerId)?.Ped ?? 0;
        public static bool NetworkIsPlayerActive(int playerId) => E.Players.Any(p => p.Id == playerId);
        public static int GetPedType(int ped) => D(ped)?.PedType ?? 0;
        public static bool IsPedAPlayer(int ped) => D(ped)?.IsPlayer ?? false;
        public static bool IsPedModel(int ped, uint modelHash) => D(ped)?.Model == modelHash;
        public static bool IsPedDeadOrDying(int ped, bool p1) => IsEntityDead(ped);
        public static bool IsPedInAnyVehicle(int ped, bool atGetIn) => D(ped) is EntityData e && e.Vehicle != 0 && DoesEntityExist(e.Vehicle);
        public static bool IsPedInFlyingVehicle(int ped) => IsPedInAnyVehicle(ped, false) && D(D(ped).Vehicle).VehicleClass is 15 or 16;
        public static void ClonePedToTarget(int ped, int targetPed)
        {
            if (D(ped) is EntityData s && D(targetPed) is EntityData t) { t.Model = s.Model; t.PedType = s.PedType; }
        }
        public static void SetPedComponentVariation(int ped, int componentId, int drawableId, int textureId, int paletteId) { }
        public static void SetPedRelationshipGroupHash(int ped, uint hash)
        {
            if (D(ped) is EntityData e) e.RelationshipGroup = hash;
        }
        public static uint GetPedRelationshipGroupHash(int ped) => D(ped)?.RelationshipGroup ?? 0;
        public static void SetRelationshipBetweenGroups(int relationship, uint group1, uint group2) => E.Relationships[(group1, group2)] = relationship;
        /// <summary>
        /// Returns the bone id itself; the game maps a bone id to that ped's bone index.
        /// </summary>
        public static int GetPedBoneIndex(int ped, int boneId) => boneId;
        public static void SetCurrentPedWeapon(int ped, uint weaponHash, bool bForceInHand) { }
        public static void SetPedKeepTask(int ped, bool keepTask) { }
        public static void SetBlockingOfNonTemporaryEvents(int ped, bool toggle) { }
        public static int GetVehicleClassFromName(uint modelName) => E.VehicleClasses.TryGetValue(modelName, out var c) ? c : 0;
        public static int GetNumberOfVehicleDoors(int vehicle) => D(vehicle)?.Doors ?? 0;
        public static Vector3 GetEntryPositionOfDoor(int vehicle, int doorIndex) =>
            GetOffsetFromEntityInWorldCoords(vehicle, doorIndex % 2 == 0 ? -1.3f : 1.3f, doorIndex < 2 ? 0.5f : -0.8f, 0);

        // ---------------------------------------------------------------- tasks (finish at once)
        static void SetTask(int ped, string task)
        {
            if (D(ped) is EntityData e) e.Task = task;
        }
        public static void ClearPedTasks(int ped) => SetTask(ped, "");
        public static void TaskWanderStandard(int ped, float p1, int p2) => SetTask(ped, "wander");
        public static void TaskSmartFleeCoord(int ped, float x, float y, float z, float distance, int time, bool p6, bool p7) => SetTask(ped, "flee");
        public static void TaskPlayAnim(int ped, string animDictionary, string animationName, float blendInSpeed, float blendOutSpeed, int duration, int flag, float playbackRate, bool lockX, bool lockY, bool lockZ) =>
            SetTask(ped, $"anim {animDictionary} {animationName}");
        public static void TaskStartScenarioInPlace(int ped, string scenarioName, int unkDelay, bool playEnterAnim) => SetTask(ped, "scenario " + scenarioName);
        public static void TaskGoStraightToCoord(int ped, float x, float y, float z, float speed, int timeout, float targetHeading, float distanceToSlide)
        {
            // a ped walks on the ground, whatever height the target names
            SetEntityCoords(ped, x, y, Math.Max(z, E.GroundZ), false, false, false, false);
            SetTask(ped, "go_straight");
        }
        public static int GetScriptTaskStatus(int ped, uint taskHash) => 7;

        // ---------------------------------------------------------------- streaming (assets load at once) and ground (collision from the next frame)
        public static void RequestModel(uint model) { if (E.StreamingWorks) E.LoadedModels.Add(model); }
        public static bool HasModelLoaded(uint model) => E.LoadedModels.Contains(model);
        public static void RequestAnimDict(string animDict) { if (E.StreamingWorks) E.LoadedAssets.Add("anim:" + animDict); }
        public static bool HasAnimDictLoaded(string animDict) => E.LoadedAssets.Contains("anim:" + animDict);
        public static void RequestNamedPtfxAsset(string fxName) { if (E.StreamingWorks) E.LoadedAssets.Add("ptfx:" + fxName); }
        public static bool HasNamedPtfxAssetLoaded(string fxName) => E.LoadedAssets.Contains("ptfx:" + fxName);
        static (int, int) Cell(float x, float y) => ((int)Math.Floor(x / 100), (int)Math.Floor(y / 100));
        public static void RequestAdditionalCollisionAtCoord(float x, float y, float z) => E.CollisionRequested.Add(Cell(x, y));
        public static bool GetGroundZFor_3dCoord(float x, float y, float z, ref float groundZ, bool ignoreWater)
        {
            // Fails while z is below the flat ground or the 100-unit square holding x, y has no
            // collision yet (x 250, y -30 lies in square 2, -1); elsewhere every point has one
            // ground height, unlike the game's terrain.
            if (z < E.GroundZ || !E.Collision.Contains(Cell(x, y))) { groundZ = 0; return false; }
            groundZ = E.GroundZ;
            return true;
        }

        // ---------------------------------------------------------------- network
        public static bool NetworkDoesNetworkIdExist(int netId) => E.Entities.Values.Any(e => e.NetId == netId);
        public static int NetworkGetEntityFromNetworkId(int netId) => E.Entities.Values.FirstOrDefault(e => e.NetId == netId)?.Handle ?? 0;
        public static int NetworkGetNetworkIdFromEntity(int entity) => D(entity)?.NetId ?? 0;
        /// <summary>
        /// Control is granted at once for any existing entity; in the game, control of another
        /// client's entity can take several frames after a request.
        /// </summary>
        public static bool NetworkRequestControlOfEntity(int entity) => DoesEntityExist(entity);
        public static bool NetworkHasControlOfEntity(int entity) => DoesEntityExist(entity);
        public static void NetworkOverrideClockTime(int hours, int minutes, int seconds) { E.ClockHours = hours; E.ClockMinutes = minutes; }
        public static int GetClockHours() => E.ClockHours;
        public static int GetClockMinutes() => E.ClockMinutes;

        // ---------------------------------------------------------------- maths
        public static float Vdist(float x1, float y1, float z1, float x2, float y2, float z2) => (new Vector3(x1, y1, z1) - new Vector3(x2, y2, z2)).Length();
        public static float GetDistanceBetweenCoords(float x1, float y1, float z1, float x2, float y2, float z2, bool useZ) =>
            useZ ? Vdist(x1, y1, z1, x2, y2, z2) : Vdist(x1, y1, 0, x2, y2, 0);
        public static float GetHeadingFromVector_2d(float dx, float dy) => (float)(((Math.Atan2(-dx, dy) / Deg) + 360) % 360);
        public static int GetRandomIntInRange(int startRange, int endRange) => endRange <= startRange ? startRange : random.Next(startRange, endRange);
        public static float GetRandomFloatInRange(float startRange, float endRange) => startRange + (float)random.NextDouble() * (endRange - startRange);

        // ---------------------------------------------------------------- controls and player
        public static bool IsControlJustPressed(int padIndex, int control) => E.JustPressed.Contains(control) && !E.DisabledControls.Contains(control);
        /// <summary>
        /// Reads the same as a fresh press, so a press counts as a release too; the game reports
        /// the release on its own frame.
        /// </summary>
        public static bool IsControlJustReleased(int padIndex, int control) => IsControlJustPressed(padIndex, control);
        public static bool IsControlPressed(int padIndex, int control) => E.Held.Contains(control) && !E.DisabledControls.Contains(control);
        public static bool IsUsingKeyboard(int padIndex) => true;
        public static bool IsPauseMenuActive() => false;
        public static bool IsScreenFadingIn() => false;
        public static void DisableControlAction(int padIndex, int control, bool disable)
        {
            if (disable) E.DisabledControls.Add(control); else E.DisabledControls.Remove(control);
        }
        public static void DisablePlayerFiring(int player, bool toggle) => E.FiringDisabled = toggle;
        public static void DisablePlayerVehicleRewards(int player) => E.VehicleRewardsDisabled = true;
        public static void EnablePlayerVehicleRewards(int player) => E.VehicleRewardsDisabled = false;
        public static void SetGlobalMinBirdFlightHeight(float height) => E.MinBirdFlightHeight = height;

        // ---------------------------------------------------------------- rays: the ground plane and each entity's bounding sphere
        // flags: 1 the map (ground), 2 vehicles, 4 and 8 peds, 16 objects; -1 everything
        static int Ray(float x1, float y1, float z1, float x2, float y2, float z2, int flags, int ignore)
        {
            var a = new Vector3(x1, y1, z1); var dir = new Vector3(x2, y2, z2) - a;
            float len = dir.Length(); if (len > 0) dir = dir * (1 / len);
            float best = float.MaxValue; int hitEntity = 0;
            // Ground counts only for a ray heading down from at or above it: from z 10 straight
            // down with ground at 0, the ground is 10 away.
            if ((flags & 1) != 0 && dir.Z < 0 && a.Z >= E.GroundZ) best = (a.Z - E.GroundZ) / -dir.Z;
            foreach (var e in E.Entities.Values)
            {
                int bit = e.Kind == 1 ? 12 : e.Kind == 2 ? 2 : 16;
                if ((flags & bit) == 0 || e.Handle == ignore) continue;
                float r = e.Kind == 2 ? 2.5f : e.Kind == 1 ? 1f : 0.35f;
                // a ray that starts inside a collider doesn't see it (collision is one-sided)
                var oc = a - e.Position; float b = Vector3.Dot(oc, dir), c = Vector3.Dot(oc, oc) - r * r, disc = b * b - c;
                if (disc < 0 || c < 0) continue;
                float t = -b - (float)Math.Sqrt(disc);
                if (t < 0) continue;
                if (t < best) { best = t; hitEntity = e.Handle; }
            }
            // A hit counts only within the segment: a ray 5 long whose nearest surface is 10 away
            // reports no hit and zero end coords.
            bool hit = best <= len;
            rays[nextRay] = (hit, hit ? a + dir * best : Vector3.Zero, hit ? hitEntity : 0);
            return nextRay++;
        }
        public static int CastRayPointToPoint(float x1, float y1, float z1, float x2, float y2, float z2, int flags, int entity, int p8) => Ray(x1, y1, z1, x2, y2, z2, flags, entity);
        public static int StartShapeTestRay(float x1, float y1, float z1, float x2, float y2, float z2, int flags, int entity, int p8) => Ray(x1, y1, z1, x2, y2, z2, flags, entity);
        public static int StartShapeTestLosProbe(float x1, float y1, float z1, float x2, float y2, float z2, int flags, int entity, int p8) => Ray(x1, y1, z1, x2, y2, z2, flags, entity);
        public static int GetShapeTestResult(int shapeTestHandle, ref bool hit, ref Vector3 endCoords, ref Vector3 surfaceNormal, ref int entityHit)
        {
            // Results are ready at once, and each handle reads once; a second read returns 0 and
            // leaves the outputs unchanged. Every hit, entity spheres included, gets an upward
            // normal, unlike the game's real surface normal.
            if (!rays.Remove(shapeTestHandle, out var r)) return 0;
            hit = r.hit; endCoords = r.end; entityHit = r.entity;
            surfaceNormal = r.hit ? new Vector3(0, 0, 1) : Vector3.Zero;
            return 2;
        }
        public static int GetRaycastResult(int rayHandle, ref bool hit, ref Vector3 endCoords, ref Vector3 surfaceNormal, ref int entityHit) =>
            GetShapeTestResult(rayHandle, ref hit, ref endCoords, ref surfaceNormal, ref entityHit);
    }
}
