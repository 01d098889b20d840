// Stand-in for the online service's client: the local player's id and the room it is in.
using System;

namespace Photon.Realtime {
    public class RealtimeClient {
        public string UserId { get; } = Guid.NewGuid().ToString();

        /// <summary>Null once the connection has dropped.</summary>
        public Room CurrentRoom { get; internal set; }
    }
}
