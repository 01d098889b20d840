/*
 * Wall component storing a one-byte WallLayer enum at offset 0, padded with three bytes to a
 * 4-byte size.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct WallComponent : Quantum.IComponent {
    public const Int32 SIZE      = 4;
    public const Int32 ALIGNMENT = 1;
    [FieldOffset(1)]
    private fixed Byte _alignment_padding_[3];
    [FieldOffset(0)]
    public Quantum.WallLayer layer;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 1847;
        // The layer's value, cast to Int32, is the only input to the hash.
        hashCode = hashCode * 31 + (Int32) layer;
        return hashCode;
      }
    }

  }

}
