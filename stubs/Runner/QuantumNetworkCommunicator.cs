// Stand-in for the engine's host-side runtime: the connection an online session plays through, a
// client of the Photon.Realtime stand-in in its room.
using Photon.Realtime;

namespace Quantum {
    public class QuantumNetworkCommunicator {
        /// <summary>With ShutdownConnectionOptions.None the connection stays as it is when the session shuts down.</summary>
        public QuantumNetworkCommunicator(RealtimeClient client, ShutdownConnectionOptions options) => NetworkClient = client;

        public RealtimeClient NetworkClient { get; }
    }

    public enum ShutdownConnectionOptions {
        None,
    }
}
