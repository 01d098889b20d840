// Stand-in for the host game engine's clock: scaled and unscaled time, advanced by the loop.
namespace UnityEngine {
    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float step) {
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step * timeScale;
            time += deltaTime;
        }
    }
}
