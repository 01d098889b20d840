// Stand-in for the host game engine's animator state info: how far the current state has played.
namespace UnityEngine {
    public struct AnimatorStateInfo {
        /// <summary>Time in the state over its length: 1 after one full length.</summary>
        public float normalizedTime;
    }
}
