/*
 * Abstract base for callbacks: holds a fixed integer ID and a game reference set at construction
 * or later.
 */
using System;
using Photon.Deterministic;

namespace Quantum {
  public abstract class CallbackBase : IDispatchable {
    public readonly Int32 ID;
    public IDeterministicGame Game { get; set; }
    public CallbackBase(Int32 id) {
      ID = id;
    }
    public CallbackBase(Int32 id, IDeterministicGame game) {
      ID = id;
      Game = game;
    }
  }
}
