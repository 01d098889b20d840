using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {

  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct ComponentSet256 {
    /// <summary>
    /// Four 64-bit blocks give 256 bits, so SIZE is 32 bytes.
    /// </summary>
    public const int BLOCK_COUNT = 4;
    public const int SIZE        = 4 * sizeof(UInt64);

    [FieldOffset(offset: 0)] public fixed UInt64 Set[BLOCK_COUNT];

    /// <summary>
    /// Returns true if this set is superset of other
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsSupersetOf(in ComponentSet64 other) {
      // The other set has a single block, so only block 0 decides; bits in blocks 1-3 do not
      // affect the result.
      return (Set[0] & other.Set[0]) == other.Set[0];
    }

    /// <summary>
    /// Removes the components of other from this set
    /// </summary>
    internal void Remove(in ComponentSet64 other) {
      // Pins other to read its block through a pointer. Only block 0 is cleared; blocks 1-3 are
      // left as they are.
      fixed (ComponentSet64* t = &other) {
        UInt64* othersPtr = t->Ptr;
        
        Set[0] &= ~othersPtr[0];
      }
    }

    /// <summary>
    /// Adds the components of other to this set
    /// </summary>
    internal void UnionWith(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* othersPtr = t->Ptr;
        
        // Only block 0 receives bits; blocks 1-3 are unchanged.
        Set[0] |= othersPtr[0];
      }
    }

    /// <summary>
    /// Adds an unmanaged component to the mask.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add<T>() where T : unmanaged, IComponent {
      Add(ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Removes an unmanaged component from the mask.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove<T>() where T : unmanaged, IComponent {
      Remove(ComponentTypeId<T>.Id);
    }

    /// <summary>
    /// Checks if a certain unmanaged component type is set in the mask.
    /// </summary>
    /// <returns>True if the component type is set.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSet<T>() where T : unmanaged, IComponent {
      return IsSet(ComponentTypeId<T>.Id);
    }
  }
}
