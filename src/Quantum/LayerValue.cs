using System.Runtime.InteropServices;

namespace Quantum {

  /// <summary>
  /// Struct representation of single layer
  /// </summary>
  [System.Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct LayerValue {
    public const int SIZE = 4;
    /// <summary>
    /// actual layer value
    /// </summary>
    [FieldOffset(0)]
    public int Layer;

    public static implicit operator int(LayerValue value)
    {
      return value.Layer;
    }

    public static implicit operator LayerValue(int value)
    {
      LayerValue result = new LayerValue();
      result.Layer = value;
      return result;
    }

    /// <summary>
    /// custom GetHashCode implementation to allow structs to be used as keys
    /// </summary>
    public override readonly int GetHashCode()
    {
        // Hash is 17 * 31 + Layer, offsetting the raw layer value.
        int hash = 17;
        hash = hash * 31 + Layer.GetHashCode();
        return hash;
    }
  }

}
