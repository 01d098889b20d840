namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// A player's buttons in one tick. It is 72 bytes with 4-byte alignment, the room TutorComponent
  /// gives it; the five buttons take the first 60. As raw input it is what the player sends; the
  /// frame keeps each player's copy with the press history (see <see cref="Frame.GetPlayerInput"/>).
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  public unsafe partial struct Input {
    public const Int32 SIZE      = 72;
    public const Int32 ALIGNMENT = 4;
    [FieldOffset(0)]
    public Button left;
    [FieldOffset(12)]
    public Button right;
    [FieldOffset(24)]
    public Button jump;
    [FieldOffset(36)]
    public Button action;
    [FieldOffset(48)]
    public Button confirm;

    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 19249;
        hashCode = hashCode * 31 + left.GetHashCode();
        hashCode = hashCode * 31 + right.GetHashCode();
        hashCode = hashCode * 31 + jump.GetHashCode();
        hashCode = hashCode * 31 + action.GetHashCode();
        hashCode = hashCode * 31 + confirm.GetHashCode();
        return hashCode;
      }
    }

    /// <summary>
    /// Takes the buttons' states from <paramref name="raw"/> as of frame <paramref name="number"/>,
    /// so WasPressed and WasReleased hold on the frame a state changes.
    /// </summary>
    public void Update(Int32 number, Input* raw) {
      left = left.Update(number, raw->left.IsDown);
      right = right.Update(number, raw->right.IsDown);
      jump = jump.Update(number, raw->jump.IsDown);
      action = action.Update(number, raw->action.IsDown);
      confirm = confirm.Update(number, raw->confirm.IsDown);
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (Input*)ptr;
      Button.Serialize(&p->left, serializer);
      Button.Serialize(&p->right, serializer);
      Button.Serialize(&p->jump, serializer);
      Button.Serialize(&p->action, serializer);
      Button.Serialize(&p->confirm, serializer);
    }
  }
}
