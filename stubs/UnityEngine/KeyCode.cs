// Stand-in for the host game engine's key codes (the keys the game reads).
namespace UnityEngine {
    public enum KeyCode {
        Return = 13,
        Escape = 27,
        UpArrow = 273,
        DownArrow = 274,
        F3 = 284,
    }
}
