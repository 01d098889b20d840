// Stand-in for the online service's app settings. The room is on this machine, so there is
// nothing to set: the value is only passed from the server settings to the matchmaking call.
namespace Photon.Realtime {
    public class AppSettings {
    }
}
