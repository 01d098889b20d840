namespace Quantum {
  // The 3D physics signals: the 3D physics system raises them from the step's collision callbacks
  // (ICollisionCallbacks3D), for entities whose PhysicsCallbacks3D flags ask for them.

  /// <summary>
  /// Two colliders touch in this tick.
  /// </summary>
  public interface ISignalOnCollision3D : ISignal {
    void OnCollision3D(Frame f, CollisionInfo3D info);
  }

  /// <summary>
  /// Two colliders started touching in this tick.
  /// </summary>
  public interface ISignalOnCollisionEnter3D : ISignal {
    void OnCollisionEnter3D(Frame f, CollisionInfo3D info);
  }

  /// <summary>
  /// Two colliders touching in the last tick no longer do.
  /// </summary>
  public interface ISignalOnCollisionExit3D : ISignal {
    void OnCollisionExit3D(Frame f, ExitInfo3D info);
  }

  /// <summary>
  /// A collider overlaps a trigger in this tick.
  /// </summary>
  public interface ISignalOnTrigger3D : ISignal {
    void OnTrigger3D(Frame f, TriggerInfo3D info);
  }

  /// <summary>
  /// A collider started overlapping a trigger in this tick.
  /// </summary>
  public interface ISignalOnTriggerEnter3D : ISignal {
    void OnTriggerEnter3D(Frame f, TriggerInfo3D info);
  }

  /// <summary>
  /// A collider overlapping a trigger in the last tick no longer does.
  /// </summary>
  public interface ISignalOnTriggerExit3D : ISignal {
    void OnTriggerExit3D(Frame f, ExitInfo3D info);
  }
}
