namespace Quantum {
  using System;

  // The game's enums. Their sizes follow the component fields that hold them: the one-byte slots of
  // PlayerComponent (0 to 3) and WallComponent (0) hold byte enums, its 4-byte slots Int32 enums.

  /// <summary>
  /// Which character a player entity is, for the views and the tutorial steps that look it up.
  /// Zero marks the match's ready ghosts, which no view registers.
  /// </summary>
  public enum PlayerIndex : byte {
    Zero,
    One,
    First,
    Second,
    Tutor,
  }

  /// <summary>
  /// Who drives a player entity.
  /// </summary>
  public enum ControlMode : byte {
    None,
    Player,
    Control,
    Roaming,
    Static,
    Tutor,
    AssistantTutor,
  }

  /// <summary>
  /// On which side a player entity is drawn and how. The view shows the sprite to the local player
  /// with Myself and to the other one with Enemy, so each look carries the sides it is shown on.
  /// </summary>
  [Flags]
  public enum VisiableMode : byte {
    Myself = 1 << 0,
    Enemy = 1 << 1,
    Always = Myself | Enemy,
    Monochrome = Always | 1 << 2,
    SigHalftone = Myself | 1 << 3,
    OtherHalftone = Enemy | 1 << 4,
  }

  /// <summary>
  /// The last hit outcome of a player.
  /// </summary>
  public enum Status : byte {
    None,
    Block,
    Stun,
    Disarmed,
    Dead,
    /// <summary>Cut down: a kill sets Dead, the match's stages read it as CUT.</summary>
    CUT = Dead,
  }

  /// <summary>
  /// Whether an action follows the player's input (Auto) or is held off, as tutorial steps set it.
  /// </summary>
  public enum OperationType : Int32 {
    Auto,
    Disabled,
  }

  /// <summary>
  /// Block and parry: from input (Auto), or fixed by a tutorial step (Always, Never).
  /// </summary>
  public enum AutoOperationType : Int32 {
    Auto,
    Always,
    Never,
  }

  /// <summary>
  /// The group a wall belongs to, so walls can be switched per group.
  /// </summary>
  public enum WallLayer : byte {
    Default,
    Trap,
  }
}
