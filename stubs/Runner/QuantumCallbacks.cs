// Stand-in for the engine's host-side runtime: a host behaviour that the running session calls after
// each host frame's ticks, once the views and events are up to date.
using UnityEngine;

namespace Quantum {
    public abstract class QuantumCallbacks : MonoBehaviour {
        /// <summary>Called on every awake, enabled instance with the game whose frame has just advanced.</summary>
        public virtual void OnUpdateView(QuantumGame game) {
        }
    }
}
