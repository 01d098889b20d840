namespace Quantum {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Dispatches simulation events to their subscribers. Each event type's index in the map is its Id.
  /// </summary>
  public class EventDispatcher : DispatcherBase {
    public EventDispatcher(Dictionary<Type, int> eventTypeToId) : base(eventTypeToId) { }

    /// <summary>
    /// Calls the handlers subscribed to the event's type; returns whether any was called.
    /// </summary>
    public bool Publish(EventBase e) => InvokeMeta(e.Id, e);
  }
}
