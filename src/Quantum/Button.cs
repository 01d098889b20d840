/*
 * Tracks one input button as three frame numbers: when it last went down, when it last came up,
 * and the frame of the latest update. Update takes the raw state each frame and moves a stamp only
 * on a transition, so IsDown, WasPressed and WasReleased are found by comparing stamps. Serialize
 * writes only the down state in input mode, otherwise all three stamps.
 */
using System;
using System.Runtime.InteropServices;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public struct Button {
    /// <summary>
    /// Size of this struct in bytes.
    /// </summary>
    public const Int32 SIZE = 12;

    [FieldOffset(0)]
    Int32 _frameUp;
    [FieldOffset(4)]
    Int32 _frameDown;
    [FieldOffset(8)]
    Int32 _frameCurrent;

    public readonly Boolean IsDown => _frameDown > _frameUp;
    /// <summary>
    /// Pressed holds only on the frame the down stamp was taken; the &gt; 0 test keeps an untouched
    /// all-zero button from counting as pressed on frame 0.
    /// </summary>
    public readonly Boolean WasPressed => _frameDown == _frameCurrent && _frameDown > 0;
    public readonly Boolean WasReleased => _frameUp == _frameCurrent && _frameUp > _frameDown;

    public Button Update(Int32 frame, Boolean state) {
      _frameCurrent = frame;
      if (state) {
        // Example from all zeros: Update(5, true) sets down to 5; Update(6, true) keeps 5 because
        // up (0) is not past down, so WasPressed is false on frame 6.
        if (_frameUp > _frameDown || (_frameDown == 0 && _frameUp == 0)) {
          _frameDown = frame;
        }
      }
      else {
        if (_frameDown > _frameUp) {
          _frameUp = frame;
        }
      }
      return this;
    }

    public static implicit operator Boolean(Button k) {
      return k.IsDown;
    }

    public static implicit operator Button(Boolean k) {
      if (k) {
        return new Button {
          _frameCurrent = 1,
          _frameDown = 1,
          _frameUp = 0
        };
      }
      else {
        return new Button {
          _frameCurrent = 1,
          _frameDown = 0,
          _frameUp = 1
        };
      }
    }

    public static unsafe void Serialize(Button* ptr, FrameSerializer serializer) {
      if (serializer.InputMode) {
        if (serializer.Writing) {
          var copy = *ptr;
          serializer.Stream.WriteBoolean(copy);
        }
        else {
          // Input mode carries only the down state, and reading rebuilds the stamps through the
          // bool conversion, so the frame history becomes frame 1.
          var toAssign = (Button)serializer.Stream.ReadBoolean();
          *ptr = toAssign;
        }
      }
      else {
        if (serializer.Writing) {
          serializer.Stream.WriteInt((*ptr)._frameUp);
          serializer.Stream.WriteInt((*ptr)._frameDown);
          serializer.Stream.WriteInt((*ptr)._frameCurrent);
        }
        else {
          (*ptr)._frameUp = serializer.Stream.ReadInt();
          (*ptr)._frameDown = serializer.Stream.ReadInt();
          (*ptr)._frameCurrent = serializer.Stream.ReadInt();
        }
      }
    }

    public override readonly String ToString() {
      return string.Format("[{0}: {1}, {2}: {3}, {4}: {5}]", nameof(_frameUp), _frameUp, nameof(_frameDown), _frameDown, nameof(_frameCurrent), _frameCurrent);
    }

    public override readonly Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = hashCode * 31 + _frameUp;
        hashCode = hashCode * 31 + _frameDown;
        hashCode = hashCode * 31 + _frameCurrent;
        return hashCode;
      }
    }
  }
}
