// Stand-in for the online service's matchmaking call: connecting opens a room on this machine.
using System.Threading;
using System.Threading.Tasks;

namespace Photon.Realtime {
    public class MatchmakingArguments {
        public AppSettings PhotonSettings;
        public int PlayerTtlInSeconds;
        public int EmptyRoomTtlInSeconds;
        public int MaxPlayers;
        public bool CanOnlyJoin;
        public string PluginName;

        /// <summary>
        /// Completes on the host's frame loop with a client in a new room (Room.Current), which the
        /// second player can then join. No network address is contacted.
        /// </summary>
        public Task<RealtimeClient> ConnectToRoomAsync() {
            var done = new TaskCompletionSource<RealtimeClient>();
            void Connect() => done.SetResult(Room.Open(MaxPlayers));
            var loop = SynchronizationContext.Current;
            if (loop != null) {
                loop.Post(_ => Connect(), null);
            } else {
                Connect();
            }
            return done.Task;
        }
    }
}
