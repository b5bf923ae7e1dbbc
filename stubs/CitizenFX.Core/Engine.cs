// Stand-in for the CitizenFX game host: the game state itself — one in-memory world that both
// sides share, the frame clock, the script registry, events, exports, commands and NUI. The real
// game client and server can't run here; this only lets the project's scripts run as they would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CitizenFX.Core
{
    public class EntityData
    {
        public int Handle, NetId, Kind; // Kind: 1 ped, 2 vehicle, 3 object
        public uint Model;
        public Vector3 Position, Velocity;
        public float Heading, Pitch;
        public int Health = 200, PedType, VehicleClass, Doors = 4, Vehicle, LastVehicle, AttachedTo;
        public string Task = "";
        public uint RelationshipGroup;
        public bool Mission, Invincible, NoLongerNeeded, IsPlayer, Visible = true;
        public readonly Dictionary<string, object> State = new Dictionary<string, object>();
        public bool Dead => Health <= 0;
    }

    public class BlipData
    {
        public int Handle, Entity, Sprite = 1, Colour, Category, Display;
        public Vector3 Position;
        public float Scale = 1f;
        public bool ShortRange, Flashes;
        public string Name;
    }

    public class PlayerData
    {
        public int Id, ServerId, Ped;
        public string Name;
    }

    public class ResourceData
    {
        public string Name, Folder;
        public bool ServerStarted, ClientStarted;
    }

    public sealed class Engine
    {
        public sealed class Scope
        {
            public readonly string Resource; public readonly bool Server;
            public Scope(string resource, bool server) { Resource = resource; Server = server; }
        }

        sealed class FrameSync : SynchronizationContext
        {
            public readonly ConcurrentQueue<(SendOrPostCallback, object)> Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly AsyncLocal<Scope> scope = new AsyncLocal<Scope>();
        public static Engine Current { get; private set; }
        public static Scope CurrentScope => scope.Value;

        public const int FrameMs = 16;
        public int Time { get; private set; }
        public readonly string ResourcesFolder;
        public readonly Action<string> Print;
        /// <summary>
        /// The whole map has one flat ground height here, while in the game the ground follows the
        /// terrain.
        /// </summary>
        public float GroundZ = 30f;

        // the world
        public readonly Dictionary<int, EntityData> Entities = new Dictionary<int, EntityData>();
        public readonly List<BlipData> Blips = new List<BlipData>();
        public readonly Dictionary<string, string> TextEntries = new Dictionary<string, string>();
        public readonly List<PlayerData> Players = new List<PlayerData>();
        public readonly Dictionary<(uint, uint), int> Relationships = new Dictionary<(uint, uint), int>();
        public readonly Dictionary<uint, int> VehicleClasses = new Dictionary<uint, int>();
        public readonly HashSet<uint> LoadedModels = new HashSet<uint>();
        public readonly HashSet<string> LoadedAssets = new HashSet<string>();
        /// <summary>Collision streams in 100 m cells: a requested cell is loaded from the next frame on.</summary>
        public readonly HashSet<(int, int)> Collision = new HashSet<(int, int)>(), CollisionRequested = new HashSet<(int, int)>();
        public readonly HashSet<int> DisabledControls = new HashSet<int>();
        /// <summary>What the last frame drew (3D text, help text, lines, polys).</summary>
        public List<string> DrawList { get; private set; } = new List<string>();
        public bool FiringDisabled, VehicleRewardsDisabled, NuiFocus, NuiCursor;
        public int ClockHours = 12, ClockMinutes;
        public float MinBirdFlightHeight;
        public bool StreamingWorks = true;
        int nextHandle = 256, nextNetId = 1, nextBlip = 1;
        public PlayerData LocalPlayer => Players[0];

        // controls: pressed this frame, held this frame, and what input queued for the next one
        public HashSet<int> JustPressed = new HashSet<int>(), Held = new HashSet<int>();
        HashSet<int> nextPressed = new HashSet<int>(), nextHeld = new HashSet<int>();

        // scripts and what they registered
        public readonly Dictionary<string, ResourceData> Resources = new Dictionary<string, ResourceData>();
        public readonly List<BaseScript> Scripts = new List<BaseScript>();
        readonly Dictionary<(string, bool, string), Delegate> exports = new Dictionary<(string, bool, string), Delegate>();
        readonly Dictionary<string, (Scope, Delegate)> commands = new Dictionary<string, (Scope, Delegate)>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> KeyMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<(string, string)> nuiCallbacks = new HashSet<(string, string)>();
        readonly Dictionary<Delegate, Task> runningTicks = new Dictionary<Delegate, Task>();

        // scheduling
        readonly FrameSync sync = new FrameSync();
        readonly List<(int due, TaskCompletionSource<bool> tcs, Scope scope)> delays = new List<(int, TaskCompletionSource<bool>, Scope)>();
        List<Action> network = new List<Action>();

        public Engine(string resourcesFolder, Action<string> print)
        {
            ResourcesFolder = resourcesFolder;
            Print = print;
            Current = this;
            // vehicle classes by model: 0 compacts, 1 sedans, 7 super, 8 motorcycles, 12 vans,
            // 13 cycles, 14 boats, 15 helicopters, 16 planes, 18 emergency, 20 commercial
            foreach (var (model, c) in new[] { ("blista", 0), ("sultan", 1), ("adder", 7), ("sanchez", 8), ("burrito", 12), ("bmx", 13), ("dinghy", 14), ("buzzard", 15), ("dodo", 16), ("police", 18), ("mule", 20) })
                VehicleClasses[unchecked((uint)Hash(model))] = c;
            int ped = CreateEntity(1, unchecked((uint)Hash("mp_m_freemode_01")), new Vector3(0, 0, GroundZ), 0f, 4);
            Entities[ped].IsPlayer = true;
            Players.Add(new PlayerData { Id = 0, ServerId = 1, Ped = ped, Name = "Player" });
        }

        /// <summary>Makes this engine current on the calling thread until the result is disposed.</summary>
        public IDisposable Enter()
        {
            var prev = SynchronizationContext.Current;
            var prevEngine = Current;
            Current = this;
            SynchronizationContext.SetSynchronizationContext(sync);
            return new Restore(() => { SynchronizationContext.SetSynchronizationContext(prev); Current = prevEngine ?? this; });
        }
        sealed class Restore : IDisposable { readonly Action a; public Restore(Action a) { this.a = a; } public void Dispose() => a(); }

        /// <summary>Runs code as the given resource and side.</summary>
        public void RunAs(Scope s, Action a)
        {
            var prev = scope.Value;
            scope.Value = s;
            try { a(); }
            catch (Exception e) { PrintError(s, e); }
            finally { scope.Value = prev; }
        }

        void PrintError(Scope s, Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Print($"[{s?.Resource ?? "host"}] error: {e.GetType().Name}: {e.Message}");
        }

        public void Log(string text) => Print($"[{CurrentScope?.Resource ?? "host"}] {text}");

        public bool IsStarted(string resource, bool server) =>
            Resources.TryGetValue(resource, out var r) && (server ? r.ServerStarted : r.ClientStarted);

        public string ResourceState(string resource) =>
            !Resources.TryGetValue(resource, out var r) ? "missing" : (CurrentScope?.Server ?? false) ? (r.ServerStarted ? "started" : "stopped") : (r.ClientStarted ? "started" : "stopped");

        // ---------------------------------------------------------------- frames
        public void Frame()
        {
            using (Enter())
            {
                // The clock moves exactly FrameMs per frame, whereas the game's frame time varies.
                // For example, a Delay(100) made at time T is due at T+100 and resolves on the
                // seventh frame after it (T+112), because the sixth frame only reaches T+96.
                Time += FrameMs;
                Collision.UnionWith(CollisionRequested); CollisionRequested.Clear();
                JustPressed = nextPressed; Held = nextHeld;
                nextPressed = new HashSet<int>(); nextHeld = new HashSet<int>();
                DrawList = new List<string>();
                var arrived = network;
                network = new List<Action>();
                foreach (var a in arrived) a();
                foreach (var d in delays.Where(d => d.due <= Time).ToList())
                {
                    delays.Remove(d);
                    if (d.scope == null || IsStarted(d.scope.Resource, d.scope.Server)) d.tcs.TrySetResult(true);
                }
                foreach (var s in Scripts.ToList())
                {
                    if (!IsStarted(s.Scope.Resource, s.Scope.Server)) continue;
                    foreach (var t in s.TickHandlers.ToList())
                    {
                        if (runningTicks.TryGetValue(t, out var running) && !running.IsCompleted) continue;
                        RunAs(s.Scope, () => runningTicks[t] = t() ?? Task.CompletedTask);
                    }
                }
                Drain();
            }
        }

        public void Drain()
        {
            for (int i = 0; i < 1_000_000 && sync.Queue.TryDequeue(out var item); i++)
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { PrintError(CurrentScope, e); }
            }
        }

        public Task Delay(int ms)
        {
            var tcs = new TaskCompletionSource<bool>();
            delays.Add((Time + Math.Max(ms, 0), tcs, CurrentScope));
            return tcs.Task;
        }

        /// <summary>What crosses the network arrives on the next frame, in order.</summary>
        public void SendNextFrame(Action a) => network.Add(a);

        /// <summary>Queues a control as just pressed on the next frame, with others held.</summary>
        public void Press(int control, IEnumerable<int> held)
        {
            nextPressed.Add(control);
            nextHeld.Add(control);
            foreach (var h in held) nextHeld.Add(h);
        }

        // ---------------------------------------------------------------- events
        public void TriggerLocal(string name, bool server, object[] args, string source = null, string onlyResource = null)
        {
            foreach (var s in Scripts.ToList())
            {
                if (s.Scope.Server != server || !IsStarted(s.Scope.Resource, server)) continue;
                if (onlyResource != null && s.Scope.Resource != onlyResource) continue;
                foreach (var d in s.EventHandlers.Handlers(name))
                    RunAs(s.Scope, () => Invoke(d, args, source));
            }
        }

        public void TriggerServer(string name, object[] args) =>
            SendNextFrame(() => TriggerLocal(name, true, args, LocalPlayer.ServerId.ToString()));

        public void TriggerClient(string name, string target, object[] args) =>
            SendNextFrame(() =>
            {
                if (target == null || target == "-1" || Players.Any(p => p.ServerId.ToString() == target)) TriggerLocal(name, false, args);
            });

        public object Invoke(Delegate d, object[] args, string source = null)
        {
            var ps = d.Method.GetParameters();
            var call = new object[ps.Length];
            int a = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].GetCustomAttribute<FromSourceAttribute>() != null)
                    call[i] = source == null ? null : Activator.CreateInstance(ps[i].ParameterType, source);
                else
                    call[i] = Convert(a < args.Length ? args[a++] : null, ps[i].ParameterType);
            }
            return d.DynamicInvoke(call);
        }

        public static object Convert(object v, Type t)
        {
            if (v is JToken j) v = j.Type == JTokenType.Null ? null : (t == typeof(object) ? Plain(j) : j.ToObject(t));
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return System.Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
            return JToken.FromObject(v).ToObject(t);
        }

        /// <summary>JSON as the plain objects a script receives: dictionaries, lists and values.</summary>
        public static object Plain(JToken j) => j switch
        {
            JObject o => o.Properties().ToDictionary(p => p.Name, p => Plain(p.Value)),
            JArray a => a.Select(Plain).ToList(),
            JValue v => v.Value,
            _ => null
        };

        // ---------------------------------------------------------------- exports, commands, NUI
        public void AddExport(Scope s, string name, Delegate d) => exports[(s.Resource, s.Server, name)] = d;

        public object CallExport(string resource, string name, object[] args)
        {
            bool server = CurrentScope?.Server ?? false;
            if (!IsStarted(resource, server) || !exports.TryGetValue((resource, server, name), out var d))
                throw new InvalidOperationException($"No such export {name} in resource {resource}");
            object result = null;
            var prev = scope.Value;
            scope.Value = new Scope(resource, server);
            try { result = Invoke(d, args); }
            finally { scope.Value = prev; }
            return result;
        }

        public void RegisterCommand(string name, Delegate d) => commands[name] = (CurrentScope, d);

        public bool ExecuteCommand(string line)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !commands.TryGetValue(parts[0], out var c) || !IsStarted(c.Item1.Resource, c.Item1.Server))
                return false;
            var rest = parts.Skip(1).Cast<object>().ToList();
            RunAs(c.Item1, () => Invoke(c.Item2, new object[] { 0, rest, line }));
            return true;
        }

        public void RegisterNuiCallback(string name) => nuiCallbacks.Add((CurrentScope.Resource, name));

        public bool NuiCallback(string resource, string name, IDictionary<string, object> data, CallbackDelegate cb)
        {
            if (!nuiCallbacks.Contains((resource, name))) return false;
            TriggerLocal("__cfx_nui:" + name, false, new object[] { data, cb }, null, resource);
            return true;
        }

        public void StopResource(string name)
        {
            if (!Resources.TryGetValue(name, out var r)) return;
            // Unlike FXServer, no onResourceStop or onClientResourceStop event is raised. Stopping
            // only clears the started flag and removes that side's exports and commands, the
            // server side at once and the client side on the next frame.
            Action stop(bool server) => () =>
            {
                if (server) r.ServerStarted = false; else r.ClientStarted = false;
                foreach (var k in exports.Keys.Where(k => k.Item1 == name && k.Item2 == server).ToList()) exports.Remove(k);
                foreach (var k in commands.Where(c => c.Value.Item1.Resource == name && c.Value.Item1.Server == server).Select(c => c.Key).ToList()) commands.Remove(k);
                Print($"[host] stopped resource {name} ({(server ? "server" : "client")})");
            };
            stop(true)();
            SendNextFrame(stop(false));
        }

        // ---------------------------------------------------------------- world
        public static readonly ConcurrentDictionary<uint, string> Names = new ConcurrentDictionary<uint, string>();

        public static int Hash(string name)
        {
            uint h = 0;
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                h += (byte)c; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            Names[h] = name;
            return unchecked((int)h);
        }

        public int CreateEntity(int kind, uint model, Vector3 pos, float heading, int pedType = 0)
        {
            var e = new EntityData { Handle = nextHandle++, NetId = nextNetId++, Kind = kind, Model = model, Position = pos, Heading = heading, PedType = pedType };
            if (kind == 2)
            {
                // Only the eleven models registered in the constructor have a class. Any other
                // vehicle model gets class 0 here, while the game gives every vehicle model its
                // own class.
                e.VehicleClass = VehicleClasses.TryGetValue(model, out var c) ? c : 0;
                // The door count comes from the class alone, whereas the game takes it from each
                // model: classes 8 and 13 give 0, 14 to 16 give 2 and the rest 4. For example, an
                // unknown model lands in class 0 and so gets 4 doors.
                e.Doors = c is 8 or 13 ? 0 : c is 14 or 15 or 16 ? 2 : 4;
            }
            Entities[e.Handle] = e;
            return e.Handle;
        }

        public EntityData Get(int handle) => Entities.TryGetValue(handle, out var e) ? e : null;

        public int AddBlip(Vector3 pos, int entity = 0)
        {
            var b = new BlipData { Handle = nextBlip++, Position = pos, Entity = entity };
            Blips.Add(b);
            return b.Handle;
        }

        public BlipData Blip(int handle) => Blips.FirstOrDefault(b => b.Handle == handle) ?? new BlipData();

        public EntityData PlayerPed => Get(LocalPlayer.Ped);

        public IEnumerable<BaseScript> ScriptsOf(string resource) => Scripts.Where(s => s.Scope.Resource == resource);

        /// <summary>Constructs a script as the given resource and side and registers it.</summary>
        public void AddScript(Scope s, Type type) => RunAs(s, () => Scripts.Add((BaseScript)Activator.CreateInstance(type)));
    }
}
