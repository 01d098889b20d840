/*
 * Static null and identity checks on assets. The null checks use the == operator as declared for
 * AssetObject, while the Same checks use ReferenceEquals, so two distinct instances sharing a guid
 * are never the same.
 */
namespace Quantum {
  using System.Runtime.CompilerServices;

  internal static class AssetObjectUtils {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNull(AssetObject obj) {
      return obj == null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNotNull(AssetObject obj) {
      return obj != null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AreSame(AssetObject a, AssetObject b) {
      return ReferenceEquals(a, b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AreNotSame(AssetObject a, AssetObject b) {
      return !ReferenceEquals(a, b);
    }

    /// <summary>
    /// Unlike AreSame, which is true for two nulls, this is false when both are null.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AreSameNotNull(AssetObject a, AssetObject b) {
      return a != null && ReferenceEquals(a, b) == true;
    }
  }
}
