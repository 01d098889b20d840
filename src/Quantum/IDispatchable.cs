namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// Something a dispatcher hands to its subscribers (a callback or an event), with the game it comes from.
  /// </summary>
  public interface IDispatchable {
    IDeterministicGame Game { get; }
  }

  public delegate void DispatchableHandler<in T>(T e) where T : IDispatchable;

  /// <summary>
  /// Decides per dispatch whether a subscription is called, from the game the dispatchable comes from.
  /// </summary>
  public delegate bool DispatchableFilter(IDeterministicGame game);

  /// <summary>
  /// Flags of a subscription: Once removes it after its first call; Added marks one made during a dispatch
  /// of its type, which that dispatch skips.
  /// </summary>
  [Flags]
  public enum EventHandlerFlags : uint {
    Once  = 1 << 0,
    Added = 1 << 1,
  }
}
