// Stand-in for the host game engine's scene loading: reloading runs the scene builder the start set.
using System;

namespace UnityEngine.SceneManagement {
    public static class SceneManager {
        /// <summary>Builds the scene; set by the start. Awake runs for its objects once it returns.</summary>
        public static Action Builder;
        static bool _pending;

        /// <summary>At the end of the frame every scene object is destroyed and the builder runs again.</summary>
        public static void LoadScene(int sceneBuildIndex) => _pending = true;

        internal static void LoadPending() {
            if (!_pending) return;
            _pending = false;
            Host.Reload(Builder);
        }
    }
}
