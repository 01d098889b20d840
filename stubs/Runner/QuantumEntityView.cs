// Stand-in for the engine's host-side runtime: the host object that shows an entity; the view updater
// makes it from the prefab the entity's View component names, moves it and destroys it.
using UnityEngine;

namespace Quantum {
    public class QuantumEntityView : MonoBehaviour {
        public EntityRef EntityRef { get; internal set; }
        /// <summary>When set, the view outlives its entity: the updater lets it go and the game destroys it.</summary>
        public bool ManualDisposal;
    }
}
