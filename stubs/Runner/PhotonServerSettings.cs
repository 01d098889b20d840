// Stand-in for the online service's server settings object: the app settings matchmaking connects with.
using Photon.Realtime;

namespace Quantum {
    public class PhotonServerSettings : QuantumGlobalScriptableObject<PhotonServerSettings> {
        public AppSettings AppSettings = new AppSettings();
    }
}
