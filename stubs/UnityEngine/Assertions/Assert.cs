// Stand-in for the host game engine's assertions.
using System;

namespace UnityEngine.Assertions {
    public static class Assert {
        /// <summary>Fails for null and for a destroyed engine object.</summary>
        public static void IsNotNull<T>(T value) where T : class {
            if (value == null || value is Object o && !o) throw new InvalidOperationException("Assertion failure. Value was Null");
        }
    }
}
