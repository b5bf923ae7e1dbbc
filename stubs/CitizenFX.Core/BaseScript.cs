// Stand-in for the CitizenFX game host: the script base class and its registries (events,
// exports, ticks), the debug console and the small attribute and delegate types scripts use.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public delegate object CallbackDelegate(params object[] args);

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute { }

    public static class Debug
    {
        /// <summary>
        /// Text goes to the current engine's log with a resource prefix, and nothing is written
        /// when no engine is current; in CitizenFX, Debug.WriteLine always writes to the game
        /// console.
        /// </summary>
        public static void WriteLine(string text) => Engine.Current?.Log(text);
    }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> List = new List<Delegate>();
        public static EventHandlerEntry operator +(EventHandlerEntry e, Delegate d) { e.List.Add(d); return e; }
        public static EventHandlerEntry operator -(EventHandlerEntry e, Delegate d) { e.List.Remove(d); return e; }
    }

    public class EventHandlerDictionary
    {
        readonly Dictionary<string, EventHandlerEntry> entries = new Dictionary<string, EventHandlerEntry>();
        public EventHandlerEntry this[string name]
        {
            get => entries.TryGetValue(name, out var e) ? e : entries[name] = new EventHandlerEntry();
            set => entries[name] = value;
        }
        internal IEnumerable<Delegate> Handlers(string name) => entries.TryGetValue(name, out var e) ? e.List.ToList() : Enumerable.Empty<Delegate>();
    }

    public class ExportDictionary
    {
        readonly BaseScript owner;
        internal ExportDictionary(BaseScript owner) { this.owner = owner; }
        public dynamic this[string resource] => new ResourceExports(resource);
        public void Add(string name, Delegate d) => Engine.Current.AddExport(Engine.CurrentScope ?? owner.Scope, name, d);

        sealed class ResourceExports : DynamicObject
        {
            readonly string resource;
            public ResourceExports(string resource) { this.resource = resource; }
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Engine.Current.CallExport(resource, binder.Name, args);
                return true;
            }
        }
    }

    public abstract class BaseScript
    {
        internal readonly Engine.Scope Scope = Engine.CurrentScope ?? new Engine.Scope("host", false);
        internal readonly List<Func<Task>> TickHandlers = new List<Func<Task>>();
        protected internal EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();
        protected ExportDictionary Exports { get; }

        protected BaseScript() { Exports = new ExportDictionary(this); }

        protected event Func<Task> Tick
        {
            add => TickHandlers.Add(value);
            remove => TickHandlers.Remove(value);
        }

        public static Task Delay(int msecs = 0) => Engine.Current.Delay(msecs);

        public static void TriggerEvent(string eventName, params object[] args) =>
            Engine.Current.TriggerLocal(eventName, Engine.CurrentScope?.Server ?? false, args);

        public static void TriggerServerEvent(string eventName, params object[] args) => Engine.Current.TriggerServer(eventName, args);

        public static void TriggerClientEvent(string eventName, params object[] args) => Engine.Current.TriggerClient(eventName, null, args);
    }

    /// <summary>Game control ids; the scripts cast the ids they read from their settings.</summary>
    public enum Control
    {
    }
}

namespace CitizenFX.Core.Native
{
    public enum Hash : ulong { LOAD_RESOURCE_FILE = 0x76A9EE1F }

    public static class Function
    {
        public static T Call<T>(Hash hash, params object[] args)
        {
            // Only LOAD_RESOURCE_FILE is served here, through API.LoadResourceFile, and any other
            // hash throws NotSupportedException; in CitizenFX, Function.Call invokes any native by
            // its hash.
            if (hash == Hash.LOAD_RESOURCE_FILE) return (T)(object)API.LoadResourceFile((string)args[0], (string)args[1]);
            throw new NotSupportedException(hash.ToString());
        }
    }
}

namespace CitizenFX.Core.UI
{
    /// <summary>The game screen (the scripts import it; what they draw goes through the natives).</summary>
    public static class Screen
    {
    }
}
