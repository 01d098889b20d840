namespace Quantum {
  using System.Runtime.InteropServices;

  /// <summary>
  /// The part of a physics engine's state that lives in the frame (and so rolls back with it):
  /// which static colliders of the current map are switched off.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct PhysicsEngineState {
    public const int SIZE = 16;

    [FieldOffset(0)] public PhysicsCommon.StaticCollidersState MapStaticCollidersState;

    public override int GetHashCode() => MapStaticCollidersState.GetHashCode();
  }
}
