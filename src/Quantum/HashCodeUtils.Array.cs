namespace Quantum {
  public partial class HashCodeUtils {
    /// <summary>
    /// Folds the hash of each of the length values in order, so the same values in another order
    /// give another hash.
    /// </summary>
    public static unsafe int GetArrayHashCode(ulong* values, int length) {
      var hash = 0;
      for (var i = 0; i < length; ++i) {
        hash = CombineHashCodes(hash, UInt64HashCode(values[i]));
      }
      return hash;
    }
  }
}
