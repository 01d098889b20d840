namespace Quantum {
  using System;

  // The events the simulation raises for the views (Frame.Events); each names its entity. They are
  // raised on predicted frames too, and their hash (see EventKey) is their id and fields.

  /// <summary>
  /// Raised when the player's status changed.
  /// </summary>
  public class EventPlayerSetStatus : EventBase {
    public const Int32 ID = 0;
    public EntityRef entityRef;
    public Status status;

    public EventPlayerSetStatus() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode(), (Int32)status);
  }

  /// <summary>
  /// Raised when the player jumped.
  /// </summary>
  public class EventPlayerJump : EventBase {
    public const Int32 ID = 1;
    public EntityRef entityRef;

    public EventPlayerJump() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the player started a swing.
  /// </summary>
  public class EventPlayerAttack : EventBase {
    public const Int32 ID = 2;
    public EntityRef entityRef;

    public EventPlayerAttack() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the player picked up a sword; level is the room level after it.
  /// </summary>
  public class EventPlayerArm : EventBase {
    public const Int32 ID = 3;
    public EntityRef entityRef;
    public Int32 level;

    public EventPlayerArm() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode(), level);
  }

  /// <summary>
  /// Raised when the player's parry resolved.
  /// </summary>
  public class EventPlayerParrying : EventBase {
    public const Int32 ID = 4;
    public EntityRef entityRef;

    public EventPlayerParrying() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the interactable object can be used.
  /// </summary>
  public class EventInteractEnable : EventBase {
    public const Int32 ID = 5;
    public EntityRef entityRef;

    public EventInteractEnable() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the lobby player touches the interactable object.
  /// </summary>
  public class EventInteractEnter : EventBase {
    public const Int32 ID = 6;
    public EntityRef entityRef;

    public EventInteractEnter() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the lobby player used the interactable object.
  /// </summary>
  public class EventInteractAction : EventBase {
    public const Int32 ID = 7;
    public EntityRef entityRef;

    public EventInteractAction() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the lobby player left the interactable object.
  /// </summary>
  public class EventInteractExit : EventBase {
    public const Int32 ID = 8;
    public EntityRef entityRef;

    public EventInteractExit() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }

  /// <summary>
  /// Raised when the interactable object can no longer be used.
  /// </summary>
  public class EventInteractDisable : EventBase {
    public const Int32 ID = 9;
    public EntityRef entityRef;

    public EventInteractDisable() : base(ID, EventFlags.Server | EventFlags.Client) { }

    public override Int32 GetHashCode() => HashCodeUtils.CombineHashCodes(ID, entityRef.GetHashCode());
  }
}
