// Stand-in for the host game engine's coroutine waits: to the end of the frame, or for real seconds.
namespace UnityEngine {
    public sealed class WaitForEndOfFrame {
    }

    /// <summary>Waits the given seconds of unscaled time, counted from the first check.</summary>
    public sealed class WaitForSecondsRealtime {
        readonly float _seconds;
        float _until = -1f;

        public WaitForSecondsRealtime(float time) {
            _seconds = time;
        }

        internal bool keepWaiting {
            get {
                if (_until < 0f) _until = Time.unscaledTime + _seconds;
                return Time.unscaledTime < _until;
            }
        }
    }
}
