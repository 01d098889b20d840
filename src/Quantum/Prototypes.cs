/*
 * Declares abstract, serializable base classes for struct and union prototypes.
 */
using System;
using Photon.Deterministic;

namespace Quantum {
  [Serializable]
  public abstract class StructPrototype : IPrototype {}

  [Serializable]
  public abstract class UnionPrototype : IPrototype {}
}
