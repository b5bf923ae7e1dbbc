// Stand-in for the CitizenFX game host: the client side's player, player list and game state.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core.Native;

namespace CitizenFX.Core
{
    public class Player
    {
        public int Handle { get; }
        public Player(int handle) { Handle = handle; }
        PlayerData Data => Engine.Current.Players.FirstOrDefault(p => p.Id == Handle);
        public int ServerId => Data?.ServerId ?? -1;
        public string Name => Data?.Name;
        public Ped Character => new Ped(Data?.Ped ?? 0);
    }

    public class PlayerList : IEnumerable<Player>
    {
        /// <summary>
        /// Enumerates the engine's player list; the client library enumerates the game's active
        /// players instead.
        /// </summary>
        public IEnumerator<Player> GetEnumerator() => Engine.Current.Players.Select(p => new Player(p.Id)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Game
    {
        public static Player Player => new Player(API.PlayerId());
        public static Ped PlayerPed => new Ped(API.PlayerPedId());
        public static bool IsControlJustPressed(int index, Control control) => API.IsControlJustPressed(index, (int)control);
        public static bool IsControlPressed(int index, Control control) => API.IsControlPressed(index, (int)control);
    }
}
