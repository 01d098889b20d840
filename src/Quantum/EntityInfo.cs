namespace Quantum {
  /// <summary>
  /// One entity slot of the frame: the ref that is handed out (its version has the top bit set while
  /// the entity lives; a free slot keeps the next free index in Ref.Index) and the slot's flags.
  /// </summary>
  public struct EntityInfo {
    public EntityRef   Ref;
    public EntityFlags Flags;
  }
}
