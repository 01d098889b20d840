/*
 * Singleton holding one fixed-point timeScale value in 8 bytes. Its hash comes from that value
 * alone, seeded with a per-type constant.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Collections;
  
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct MainComponent : Quantum.IComponentSingleton {
    public const Int32 SIZE      = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public FP timeScale;
    
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 18439;
        hashCode = hashCode * 31 + timeScale.GetHashCode();
        return hashCode;
      }
    }

  }

}
