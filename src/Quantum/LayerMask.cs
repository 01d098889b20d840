using System.Runtime.InteropServices;

namespace Quantum {
  
  /// <summary>
  /// Struct representation of multiple layers bitmask
  /// </summary>
  [System.Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct LayerMask {
    public const int SIZE = 4;
    /// <summary>
    /// actual bit mask
    /// </summary>
    [FieldOffset(0)]
    public int BitMask;
    
    public static implicit operator int(LayerMask mask)
    {
      return mask.BitMask;
    }

    public static implicit operator LayerMask(int mask)
    {
      LayerMask result = new LayerMask();
      result.BitMask = mask;
      return result;
    }

    /// <summary>
    /// custom GetHashCode implementation to allow structs to be used as keys
    /// </summary>
    public override readonly int GetHashCode()
    {
        // Hash is 17 * 31 + BitMask. It only offsets the value, so equal masks always hash alike.
        int hash = 17;
        hash = hash * 31 + BitMask.GetHashCode();
        return hash;
    }
  }

}
