namespace Quantum {
  using Photon.Deterministic;

  // The signals systems implement; each is raised through Frame.Signals on the systems enabled in
  // hierarchy, in system order.

  /// <summary>
  /// A player's data was added to the session; firstTime is false when it replaces earlier data.
  /// </summary>
  public interface ISignalOnPlayerAdded : ISignal {
    void OnPlayerAdded(Frame f, PlayerRef player, bool firstTime);
  }

  /// <summary>
  /// A player's client stopped sending input.
  /// </summary>
  public interface ISignalOnPlayerDisconnected : ISignal {
    void OnPlayerDisconnected(Frame f, PlayerRef player);
  }

  public interface ISignalOnCollisionEnter2D : ISignal {
    void OnCollisionEnter2D(Frame f, CollisionInfo2D info);
  }

  public interface ISignalOnCollisionExit2D : ISignal {
    void OnCollisionExit2D(Frame f, ExitInfo2D info);
  }

  public interface ISignalOnTriggerEnter2D : ISignal {
    void OnTriggerEnter2D(Frame f, TriggerInfo2D info);
  }

  public interface ISignalOnTriggerExit2D : ISignal {
    void OnTriggerExit2D(Frame f, ExitInfo2D info);
  }

  /// <summary>
  /// An entity landed on ground.
  /// </summary>
  public unsafe interface ISignalOnGroundEnter : ISignal {
    void OnGroundEnter(Frame f, EntityRef entity, GroundComponent* ground);
  }

  /// <summary>
  /// An entity left ground it touched.
  /// </summary>
  public unsafe interface ISignalOnGroundExit : ISignal {
    void OnGroundExit(Frame f, EntityRef entity, GroundComponent* ground);
  }

  /// <summary>
  /// A player is to walk to a destination on its own.
  /// </summary>
  public interface ISignalForceMove : ISignal {
    void ForceMove(Frame f, EntityRef entityRef, FPVector2 destination, QBoolean viewCenter);
  }

  /// <summary>
  /// An attacker's swing hit a target.
  /// </summary>
  public interface ISignalDamage : ISignal {
    void Damage(Frame f, EntityRef attacker, EntityRef target);
  }

  /// <summary>
  /// A player's parry resolved.
  /// </summary>
  public interface ISignalParrying : ISignal {
    void Parrying(Frame f, EntityRef entityRef);
  }

  /// <summary>
  /// The game's time scale changes (1 is normal speed).
  /// </summary>
  public interface ISignalSetTimeSacle : ISignal {
    void SetTimeSacle(Frame f, FP scale);
  }

  /// <summary>
  /// All room walls are switched on or off.
  /// </summary>
  public interface ISignalEnableWall : ISignal {
    void EnableWall(Frame f, QBoolean enable);
  }

  /// <summary>
  /// The room walls of one layer are switched on or off.
  /// </summary>
  public interface ISignalEnableWallByLayer : ISignal {
    void EnableWallByLayer(Frame f, WallLayer layer, QBoolean enable);
  }
}
