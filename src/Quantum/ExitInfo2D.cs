namespace Quantum {

  using System.Runtime.CompilerServices;
  using Quantum;

  /// <summary>
  /// Contains exit collision information.
  /// </summary>
  /// <remarks>
  /// Not meant for user creation and is read only from external code.
  /// </remarks>
  public struct ExitInfo2D {
    private Map _map;
    private int _staticIndex;

    /// <summary>
    /// The exiting entity.
    /// </summary>
    public EntityRef Entity { get; }

    /// <summary>
    /// The other entity.
    /// Will be <see cref="EntityRef.None"/> if the other collider is static.
    /// </summary>
    public EntityRef Other { get; }

    /// <summary>
    /// Is the other collider static (from a <see cref="Quantum.Map"/>).
    /// </summary>
    public readonly bool IsStatic => _staticIndex >= 0;

    /// <summary>
    /// The static data present in the <see cref="Map"/> asset when the
    /// collider is from a <see cref="Map"/>.
    /// </summary>
    public readonly StaticColliderData StaticData => _staticIndex >= 0 ? _map.StaticColliders2D[_staticIndex].StaticData : default;

    internal ExitInfo2D(Map map, EntityRef entity, int staticIndex) {
      _map = map;
      Entity = entity;
      Other = EntityRef.None;
      _staticIndex = staticIndex;
    }

    internal ExitInfo2D(Map map, EntityRef entity, EntityRef other) {
      _map = map;
      Entity = entity;
      Other = other;
      _staticIndex = -1;
    }
  }
}
