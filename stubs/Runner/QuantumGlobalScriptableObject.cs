// Stand-in for the engine's host-side runtime: a settings object of which the host has one: the one
// the start registered as a resource under the type's name, else a default one.
using UnityEngine;

namespace Quantum {
    public abstract class QuantumGlobalScriptableObject<T> : Object where T : QuantumGlobalScriptableObject<T>, new() {
        static T _global;

        public static T Global => _global ??= Resources.Load<T>(typeof(T).Name) ?? new T();
    }
}
