using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CitizenFX.Core;
using FXServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleRen.Tests
{
    /// <summary>Starts the host on the repository's resources; Behind() begins behind the licence.</summary>
    static class Hosts
    {
        public static readonly string Root = FindRoot();
        public static string Resources => Path.Combine(Root, "resources");

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "TelleRen.sln"))) d = d.Parent;
            return d.FullName;
        }

        public static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        public static void SetField(object o, string name, object v) => o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v);
        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

        public static BaseScript Script(this Host host, string resource, string typeName) =>
            host.Scripts(resource).First(s => s.GetType().FullName == typeName);

        /// <summary>
        /// The licence server refuses, so a try of what lies behind it sets each server's
        /// synchronized state as a matching answer would (appsync), and the handle the clients'
        /// default key proves, before the first frame.
        /// </summary>
        public static Host Behind()
        {
            var host = new Host(Resources);
            foreach (var server in host.Engine.Scripts.Where(s => s.GetType().Name == "ServerMain"))
            {
                var genUtil = server.GetType().Assembly.GetType("TelleRen.GenUtil");
                string sync(string v) => (string)genUtil.GetMethod("Sync").Invoke(null, new object[] { v, Field(server, "prophash") });
                using (host.Engine.Enter()) Call(server, "appsync", 5678);
                SetField(server, "prophandle", sync("1111"));
            }
            return host;
        }

        public static bool Printed(this Host host, string text) { lock (host.Output) return host.Output.Any(l => l.Contains(text)); }
        public static string Last(this Host host, string text) { lock (host.Output) return host.Output.LastOrDefault(l => l.Contains(text)); }
        public static int Count(this Host host, string text) { lock (host.Output) return host.Output.Count(l => l.Contains(text)); }

        /// <summary>Runs frames until the text is printed (real time bounded: the licence answer comes over HTTP).</summary>
        public static bool RunUntil(this Host host, string text, int maxMs = 10000)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!host.Printed(text) && clock.ElapsedMilliseconds < maxMs) { host.Frame(); System.Threading.Thread.Sleep(1); }
            return host.Printed(text);
        }
    }
}
