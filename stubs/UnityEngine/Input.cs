// Stand-in for the host game engine's keyboard input: keys are fed by the start or a test.
using System.Collections.Generic;

namespace UnityEngine {
    public static class Input {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        static HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        /// <summary>True during the one frame after the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Presses or releases a key; a press shows in GetKeyDown for the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed) {
            if (!pressed) {
                _held.Remove(key);
            } else if (_held.Add(key)) {
                _pressed.Add(key);
            }
        }

        internal static void NextFrame() {
            _down = new HashSet<KeyCode>(_pressed);
            _pressed.Clear();
        }
    }
}
