// Stand-in for the host game engine's key codes (the keys the game reads).
namespace UnityEngine {
    public enum KeyCode {
        Return = 13,
        Escape = 27,
        Space = 32,
        X = 120,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F3 = 284,
    }
}
