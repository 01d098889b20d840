// Stand-in for the engine's host-side runtime: conversions of the engine's fixed-point vectors to the host's.
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
    public static class QuantumUnityExtensions {
        public static Vector3 ToUnityVector3(this FPVector2 v) => new Vector3(v.X.AsFloat, v.Y.AsFloat, 0f);
    }
}
