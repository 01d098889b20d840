namespace Quantum {
  using System.Collections.Generic;

  /// <summary>
  /// Base of every system. The frame context numbers the systems depth first (RuntimeIndex, the system's
  /// bit in the frame's enabled set) and links each child to its group (ParentSystem). The enabled state
  /// lives in the frame, so one instance serves every frame of a game.
  /// </summary>
  public abstract class SystemBase {
    readonly SystemBase[] _childSystems;

    public string Name { get; }
    public int RuntimeIndex { get; internal set; } = -1;
    public SystemBase ParentSystem { get; internal set; }
    public IReadOnlyList<SystemBase> ChildSystems => _childSystems;

    /// <summary>
    /// Whether the system is enabled when the game starts; a disabled group keeps its children idle.
    /// </summary>
    public bool StartEnabled { get; set; } = true;

    protected SystemBase(string name = null, SystemBase[] childSystems = null) {
      Name = name ?? GetType().Name;
      _childSystems = childSystems ?? new SystemBase[0];
    }

    /// <summary>
    /// Called once for every system when the game starts, before any OnEnabled.
    /// </summary>
    public virtual void OnInit(Frame f) { }

    /// <summary>
    /// Called when the system becomes enabled in hierarchy (it and all its groups enabled).
    /// </summary>
    public virtual void OnEnabled(Frame f) { }

    /// <summary>
    /// Called when the system stops being enabled in hierarchy, after its children's OnDisabled.
    /// </summary>
    public virtual void OnDisabled(Frame f) { }

    public override string ToString() => Name;
  }
}
