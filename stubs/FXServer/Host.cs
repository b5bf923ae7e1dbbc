// Stand-in for the CitizenFX game host (FXServer and one game client): loads each resource from
// its fxmanifest.lua, constructs its scripts under their resource and side, runs frames and takes
// typed input. The real game and server can't run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CitizenFX.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FXServer
{
    public sealed class Host : IDisposable
    {
        public readonly Engine Engine;
        public readonly List<string> Output = new List<string>();
        readonly bool echo;
        readonly LicenceServer licence;
        public bool Quit { get; private set; }

        public Host(string resourcesFolder, bool echo = false)
        {
            this.echo = echo;
            Engine = new Engine(Path.GetFullPath(resourcesFolder), Print);
            licence = new LicenceServer(Print);
            using (Engine.Enter())
            {
                StartStandIn("framework", true, typeof(MoneyFramework));
                // Every folder that has an fxmanifest.lua starts, in name order. FXServer starts
                // only the resources its configuration starts, and orders them by their
                // dependencies.
                foreach (var dir in Directory.GetDirectories(Engine.ResourcesFolder).OrderBy(d => d))
                {
                    var manifest = Path.Combine(dir, "fxmanifest.lua");
                    if (File.Exists(manifest)) Start(Path.GetFileName(dir), dir, File.ReadAllText(manifest));
                }
            }
        }

        void Print(string line)
        {
            lock (Output) Output.Add(line);
            if (echo) Console.WriteLine(line);
        }

        static IEnumerable<string> Scripts(string manifest, string side) =>
            Regex.Matches(manifest, side + @"_scripts?\s*(\{[^}]*\}|['""][^'""]*['""])")
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, @"['""]([^'""]+\.dll)['""]").Select(x => x.Groups[1].Value));

        void Start(string name, string dir, string manifest)
        {
            // Both sides are marked started before any script is built. No onResourceStart or
            // onClientResourceStart event is raised here, while FXServer raises them when a
            // resource starts.
            Engine.Resources[name] = new ResourceData { Name = name, Folder = dir, ServerStarted = true, ClientStarted = true };
            Print($"[host] starting resource {name}");
            foreach (var side in new[] { "server", "client" })
                foreach (var dll in Scripts(manifest, side))
                {
                    var asm = Assembly.LoadFrom(Path.Combine(dir, dll));
                    foreach (var t in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseScript)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                        Engine.AddScript(new Engine.Scope(name, side == "server"), t);
                }
        }

        /// <summary>Starts one of the host's stand-in resources: "TelleRen-Notify", "pNotify".</summary>
        public void StartStandIn(string name) => StartStandIn(name, false, typeof(NotifyStandIn));

        void StartStandIn(string name, bool server, Type script)
        {
            using (Engine.Enter())
            {
                Engine.Resources[name] = new ResourceData { Name = name, ServerStarted = true, ClientStarted = true };
                Engine.AddScript(new Engine.Scope(name, server), script);
            }
        }

        public IEnumerable<BaseScript> Scripts(string resource) => Engine.ScriptsOf(resource);

        public void Frame() => Engine.Frame();

        public void Run(int ms)
        {
            for (int t = 0; t < ms; t += Engine.FrameMs) Frame();
        }

        public void Input(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            using (Engine.Enter())
            {
                try { Do(line); }
                catch (Exception e) { Print($"[host] {line}: {e.Message}"); }
                Engine.Drain();
            }
        }

        void Do(string line)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest(int i) => string.Join(" ", parts.Skip(i));
            float f(int i) => float.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);
            var client = new Engine.Scope("console", false);
            var ped = Engine.PlayerPed;
            switch (parts[0])
            {
                case var c when c.StartsWith("/"):
                    Engine.RunAs(client, () => { if (!Engine.ExecuteCommand(line.Substring(1))) Print($"[host] unknown command {parts[0]}"); });
                    break;
                case "key":
                    if (Engine.KeyMappings.TryGetValue(parts[1], out var command)) Engine.RunAs(client, () => Engine.ExecuteCommand(command));
                    else Print($"[host] no key mapping for {parts[1]}");
                    break;
                case "goto":
                    ped.Position = new Vector3(f(1), f(2), f(3));
                    if (parts.Length > 4) ped.Heading = f(4);
                    break;
                case "press":
                    Engine.Press(int.Parse(parts[1]), parts.Skip(2).Select(int.Parse));
                    break;
                case "nui":
                    var data = (Dictionary<string, object>)Engine.Plain(JObject.Parse(parts.Length > 3 ? rest(3) : "{}"));
                    CallbackDelegate cb = args => { Print($"[nui reply {parts[1]}/{parts[2]}] {JsonConvert.SerializeObject(args.FirstOrDefault())}"); return null; };
                    if (!Engine.NuiCallback(parts[1], parts[2], data, cb)) Print($"[host] no NUI callback {parts[2]} in {parts[1]}");
                    break;
                case "event":
                    var eargs = parts.Length > 2 ? JArray.Parse(rest(2)).Cast<object>().ToArray() : new object[0];
                    Engine.RunAs(client, () => Engine.TriggerLocal(parts[1], false, eargs));
                    break;
                case "export":
                    var xargs = parts.Length > 3 ? JArray.Parse(rest(3)).Cast<object>().ToArray() : new object[0];
                    Engine.RunAs(client, () => Print($"[export {parts[1]}.{parts[2]}] {JsonConvert.SerializeObject(Engine.CallExport(parts[1], parts[2], xargs))}"));
                    break;
                case "kill":
                    var victim = Engine.Get(int.Parse(parts[1]));
                    if (victim == null) { Print($"[host] no entity {parts[1]}"); break; }
                    victim.Health = 0;
                    Engine.RunAs(client, () => Engine.TriggerLocal("gameEventTriggered", false, new object[] { "CEventNetworkEntityDamage",
                        new List<object> { victim.Handle, ped.Handle, 0, 0, 0, 1, Engine.Hash("weapon_sniperrifle") } }));
                    break;
                case "spawn":
                    int kind = parts[1] == "ped" ? 1 : parts[1] == "vehicle" ? 2 : 3;
                    uint model = unchecked((uint)Engine.Hash(parts[2]));
                    int h = Engine.CreateEntity(kind, model, new Vector3(f(3), f(4), f(5)), parts.Length > 6 ? f(6) : 0, kind != 1 ? 0 : parts[2].StartsWith("a_c_") ? 28 : 4);
                    Print($"[host] spawned {parts[1]} {parts[2]} handle {h} netid {Engine.Get(h).NetId}");
                    break;
                case "entities":
                    foreach (var e in Engine.Entities.Values)
                        Print($"[entity] {e.Handle} net {e.NetId} {(e.Kind == 1 ? "ped" : e.Kind == 2 ? "vehicle" : "object")} {Name(e.Model)} at {e.Position.X:0.##},{e.Position.Y:0.##},{e.Position.Z:0.##} health {e.Health} type {e.PedType} task '{e.Task}' group {Name(e.RelationshipGroup)} mission {e.Mission} state {JsonConvert.SerializeObject(e.State)}");
                    break;
                case "blips":
                    foreach (var b in Engine.Blips)
                        Print($"[blip] {b.Handle} '{b.Name}' at {b.Position.X:0.##},{b.Position.Y:0.##},{b.Position.Z:0.##} sprite {b.Sprite} colour {b.Colour} scale {b.Scale} category {b.Category}");
                    break;
                case "screen":
                    foreach (var d in Engine.DrawList) Print("[screen] " + d);
                    Print($"[screen] nui focus {Engine.NuiFocus} firing {(Engine.FiringDisabled ? "disabled" : "enabled")}");
                    break;
                case "wait":
                    Run(int.Parse(parts[1]));
                    break;
                case "drop":
                    Engine.RunAs(client, () => Engine.TriggerServer("playerDropped", new object[] { "Exiting" }));
                    break;
                case "quit":
                    Quit = true;
                    break;
                default:
                    Print($"[host] unknown input {parts[0]}");
                    break;
            }
        }

        static string Name(uint hash) => Engine.Names.TryGetValue(hash, out var n) ? n : hash.ToString();

        public void Dispose() => licence.Dispose();
    }
}
