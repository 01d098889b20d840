// Stand-in for the engine's host-side asset database: the engine assets (configs, prototypes, entity
// views, maps) that the start adds and every session's frames find by guid or path.
using Photon.Deterministic;

namespace Quantum {
    public class QuantumUnityDB : QuantumGlobalScriptableObject<QuantumUnityDB> {
        public ResourceManagerStatic ResourceManager { get; } = new ResourceManagerStatic(new Native.Allocator());
    }
}
