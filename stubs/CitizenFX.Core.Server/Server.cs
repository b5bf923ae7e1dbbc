// Stand-in for the CitizenFX game host: the server side's view of a connected player.
using System.Linq;

namespace CitizenFX.Core
{
    public class Player
    {
        public string Handle { get; }
        public Player(string handle) { Handle = handle; }
        public string Name => Engine.Current.Players.FirstOrDefault(p => p.ServerId.ToString() == Handle)?.Name;
        public void TriggerEvent(string eventName, params object[] args) => Engine.Current.TriggerClient(eventName, Handle, args);
    }
}

namespace CitizenFX.Core
{
    /// <summary>The connected players, by server id.</summary>
    public class PlayerList : System.Collections.Generic.IEnumerable<Player>
    {
        public Player this[int netId] => Engine.Current.Players.Any(p => p.ServerId == netId) ? new Player(netId.ToString()) : null;
        public System.Collections.Generic.IEnumerator<Player> GetEnumerator() => Engine.Current.Players.Select(p => new Player(p.ServerId.ToString())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
