/*
 * Groups the serialize delegate of one component type with optional added and removed hooks;
 * ComponentTypeId keeps one such entry per registered type.
 */
using Photon.Deterministic;

namespace Quantum {
  public unsafe struct ComponentCallbacks {
    public ComponentSerializeDelegate Serialize;
    public ComponentChangedDelegate OnAdded;
    public ComponentChangedDelegate OnRemoved;

    /// <summary>
    /// Constructor for component callbacks.
    /// </summary>
    public ComponentCallbacks(ComponentSerializeDelegate serialize) {
      Serialize = serialize;
      // The short constructor leaves both hooks null.
      OnAdded = null;
      OnRemoved = null;
    }

    /// <summary>
    /// Constructor for component callbacks.
    /// </summary>
    public ComponentCallbacks(ComponentSerializeDelegate serialize, ComponentChangedDelegate onAdded, ComponentChangedDelegate onRemoved) {
      Serialize = serialize;
      OnAdded = onAdded;
      OnRemoved = onRemoved;
    }
  }
}
