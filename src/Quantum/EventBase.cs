/*
 * Base for events that carry the game they belong to, the tick, a type id and flags fixed at
 * construction that decide whether an event is synced and whether it can be invoked on server or
 * client. Link fields let each instance sit in one EventList. EventKey identifies an event by
 * tick, id and hash code.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;
  using System;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// Represents a Quantum event.
  /// </summary>
  public abstract class EventBase : IDispatchable {
    /// <summary>
    /// Single link fields, so an event can belong to only one list at a time.
    /// </summary>
    internal EventBase       Prev;
    internal EventBase       Next;
    internal EventList       List;
    public int Tick;
    public readonly int Id;
    private readonly EventFlags _flags;

    public IDeterministicGame Game { get; set; }

    /// <summary>
    /// Tests every bit of the flag with ==, so a flag made of several bits needs all of them set.
    /// </summary>
    public bool Synced {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & EventFlags.Synced) == EventFlags.Synced;
    }

    public bool CanBeInvokedOnServer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & EventFlags.Server) == EventFlags.Server;
    }

    public bool CanBeInvokedOnClient {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & EventFlags.Client) == EventFlags.Client;
    }

    public virtual void OnReleased() { }

    public EventBase(int id, EventFlags flags) {
      Id = id;
      _flags = flags;
    }
  }

  public readonly struct EventKey : IEquatable<EventKey> {
    public readonly int Tick;
    public readonly int Id;
    public readonly int Hash;

    public EventKey(int tick, int id, int hash) {
      Tick = tick;
      Id = id;
      Hash = hash;
    }

    /// <summary>
    /// Uses the event's GetHashCode, which is per-instance unless a subclass overrides it, so two
    /// events with equal tick and id can still give different keys.
    /// </summary>
    public static implicit operator EventKey(EventBase b) =>
      new EventKey(b.Tick, b.Id, b.GetHashCode());

    public override string ToString() => $"{nameof(Tick)}: {Tick}, {nameof(Id)}: {Id}, {nameof(Hash)}: {Hash}";

    #region IEquatable

    /// <summary>
    /// Equal only when tick, id and hash all match.
    /// </summary>
    public bool Equals(EventKey other) => Tick == other.Tick && Id == other.Id && Hash == other.Hash;

    public override int GetHashCode() => HashCodeUtils.CombineHashCodes(Tick, Id, Hash);

    public override bool Equals(object obj) {
      if (!(obj is EventKey)) {
        return false;
      }
      return Equals((EventKey)obj);
    }

    #endregion
  }
}
