// Stand-in for the online service's room and the game's server: an in-process room that the
// local client joins when it connects. The start's script or a test plays the second player
// through it: Join, RemoteInput, Leave, or Drop for a lost connection. A session runner reads
// its players, events and input queue.
using System;
using System.Collections.Generic;

namespace Photon.Realtime {
    public class Room {
        /// <summary>The room the latest connection made.</summary>
        public static Room Current { get; private set; }
        /// <summary>Raised when a connection has made a room, with the local client in it.</summary>
        public static event Action<Room> Opened;

        readonly List<string> _players = new List<string>();
        RealtimeClient _local;

        /// <summary>False once the room no longer takes new players.</summary>
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; }
        public bool IsDropped { get; private set; }
        /// <summary>User ids in join order; the local client's is first.</summary>
        public IReadOnlyList<string> Players => _players;
        /// <summary>The second player's input, oldest first, as its script gives it; the runner takes from it.</summary>
        public Queue<object> RemoteInput { get; } = new Queue<object>();

        public event Action<string> PlayerJoined;
        public event Action<string> PlayerLeft;
        public event Action Dropped;

        Room(int maxPlayers) {
            MaxPlayers = maxPlayers;
        }

        internal static RealtimeClient Open(int maxPlayers) {
            var client = new RealtimeClient();
            var room = new Room(maxPlayers) { _local = client };
            room._players.Add(client.UserId);
            client.CurrentRoom = room;
            Current = room;
            Opened?.Invoke(room);
            return client;
        }

        /// <summary>A player joins; refused (false) when the room is closed, full or dropped.</summary>
        public bool Join(string userId) {
            if (!IsOpen || IsDropped || _players.Count >= MaxPlayers || _players.Contains(userId)) return false;
            _players.Add(userId);
            PlayerJoined?.Invoke(userId);
            return true;
        }

        public void Leave(string userId) {
            if (_players.Remove(userId)) PlayerLeft?.Invoke(userId);
        }

        /// <summary>The connection drops: the local client is out of the room.</summary>
        public void Drop() {
            if (IsDropped) return;
            IsDropped = true;
            _local.CurrentRoom = null;
            Dropped?.Invoke();
        }
    }
}
