// Stand-ins for the other hosts the project talks to: the licence server (refuses every request),
// the game server's money framework, and the notification resources TelleRen-Notify and pNotify.
// None of them is the real service; each only lets the project's code run against it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CitizenFX.Core;
using Newtonsoft.Json;

namespace FXServer
{
    /// <summary>The licence server stand-in: answers every request with a refusal (-1).</summary>
    public sealed class LicenceServer : IDisposable
    {
        public const string Url = "http://127.0.0.1:30125/";
        readonly HttpListener listener = new HttpListener();

        public LicenceServer(Action<string> print)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); } catch { return; }
                    print($"[licence] refused {c.Request.Url.PathAndQuery}");
                    var body = Encoding.UTF8.GetBytes("-1");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>The game server's money framework stand-in: a balance per player.</summary>
    public class MoneyFramework : BaseScript
    {
        readonly Dictionary<int, float> balances = new Dictionary<int, float>();

        public MoneyFramework()
        {
            EventHandlers["TelleRen-Hunting:GetPaid"] += new Action<float, int>((amount, playerId) =>
            {
                balances[playerId] = (balances.TryGetValue(playerId, out var b) ? b : 0) + amount;
                Debug.WriteLine($"player {playerId} paid {amount:0.00}, balance {balances[playerId]:0.00}");
            });
            EventHandlers["TelleRen-Hunting:RemoveItem"] += new Action<string, int>((item, playerId) =>
                Debug.WriteLine($"player {playerId} item removed: {item}"));
        }
    }

    /// <summary>TelleRen-Notify / pNotify stand-in: prints what it is sent.</summary>
    public class NotifyStandIn : BaseScript
    {
        public NotifyStandIn()
        {
            Action<object> show = o => Debug.WriteLine(JsonConvert.SerializeObject(o));
            Exports.Add("bdNotify", show);
            Exports.Add("SendNotification", show);
        }
    }
}
