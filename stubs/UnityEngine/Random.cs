// Stand-in for the host game engine's random numbers.
namespace UnityEngine {
    public static class Random {
        static readonly System.Random _source = new System.Random();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)_source.NextDouble() * (maxInclusive - minInclusive);
    }
}
