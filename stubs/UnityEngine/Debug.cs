// Stand-in for the host game engine's debug console: messages go to the host's log.
using System;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) => Host.Log("[debug] " + message);

        public static void LogException(Exception exception) => Host.Log("[exception] " + exception);
    }
}
