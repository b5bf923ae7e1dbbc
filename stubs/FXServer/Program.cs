// Stand-in for the CitizenFX game host's console: paces frames in real time and takes typed
// input line by line (piped input runs in order and the host exits at its end).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace FXServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var host = new Host(args.Length > 0 ? args[0] : "resources", echo: true);
            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            long frames = 0, waitUntil = 0;
            while (!host.Quit)
            {
                // "wait <ms>" holds the next line back while the frames run at their own pace
                if (frames < waitUntil) { }
                else if (lines.TryTake(out var line))
                {
                    if (line.Trim().StartsWith("wait ")) waitUntil = frames + int.Parse(line.Trim().Substring(5)) / CitizenFX.Core.Engine.FrameMs;
                    else host.Input(line);
                }
                else if (lines.IsCompleted) break;
                host.Frame();
                frames++;
                long ahead = frames * CitizenFX.Core.Engine.FrameMs - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
            return 0;
        }
    }
}
