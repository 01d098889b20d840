namespace Quantum {
  /// <summary>
  /// The events raised by the simulation and not yet handed out, in the order they were added. An
  /// event is in at most one list; the links live in the event itself.
  /// </summary>
  public class EventList {
    EventBase _tail;

    /// <summary>
    /// The oldest event, or null when the list is empty.
    /// </summary>
    public EventBase Head { get; private set; }

    public void Add(EventBase evnt) {
      evnt.List = this;
      evnt.Prev = _tail;
      evnt.Next = null;
      if (_tail != null) {
        _tail.Next = evnt;
      } else {
        Head = evnt;
      }
      _tail = evnt;
    }

    /// <returns>False if the event is not in this list.</returns>
    public bool Remove(EventBase evnt) {
      if (evnt.List != this) {
        return false;
      }
      if (evnt.Prev != null) {
        evnt.Prev.Next = evnt.Next;
      } else {
        Head = evnt.Next;
      }
      if (evnt.Next != null) {
        evnt.Next.Prev = evnt.Prev;
      } else {
        _tail = evnt.Prev;
      }
      evnt.List = null;
      evnt.Prev = null;
      evnt.Next = null;
      return true;
    }
  }
}
