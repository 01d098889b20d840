namespace Quantum {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Dispatches callbacks to their subscribers. Each callback type's index in the map is its ID.
  /// </summary>
  public class CallbackDispatcher : DispatcherBase {
    public CallbackDispatcher(Dictionary<Type, int> callbackTypeToId) : base(callbackTypeToId) { }

    /// <summary>
    /// Calls the handlers subscribed to the callback's type; returns whether any was called.
    /// </summary>
    public bool Publish(CallbackBase callback) => InvokeMeta(callback.ID, callback);
  }
}
