namespace Quantum {
  using System;
  using System.Collections.Generic;
  using Quantum.Core;

  /// <summary>
  /// The frame context of a game, holding its systems. Every frame made from it shares them; each frame
  /// keeps the systems' enabled state itself. SystemsAll lists them depth first (a group before its
  /// children), in the order they update.
  /// </summary>
  public class FrameContextUser : FrameContext {
    public SystemBase[] SystemsRoot { get; }
    public SystemBase[] SystemsAll { get; }

    public FrameContextUser(Args args, SystemBase[] systems) : base(args) {
      var all = new List<SystemBase>();
      foreach (var system in systems) {
        Add(all, system, null);
      }
      if (all.Count > BitSet1024.BitsSize) {
        throw new ArgumentException($"At most {BitSet1024.BitsSize} systems are supported, got {all.Count}", nameof(systems));
      }
      SystemsRoot = systems;
      SystemsAll = all.ToArray();
    }

    static void Add(List<SystemBase> all, SystemBase system, SystemBase parent) {
      system.RuntimeIndex = all.Count;
      system.ParentSystem = parent;
      all.Add(system);
      foreach (var child in system.ChildSystems) {
        Add(all, child, system);
      }
    }
  }
}
