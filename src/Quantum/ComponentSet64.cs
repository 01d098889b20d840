/*
 * Bit set of component type ids held in a single 64-bit block, with set algebra against other
 * ComponentSet64 values and against the ComponentSet256 and ComponentSet types, plus hashing and
 * frame serialization. Operations that take an in parameter pin it with fixed and read its block
 * through Ptr.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Quantum.Core;

namespace Quantum {

  [StructLayout(LayoutKind.Explicit)]
  [Serializable]
  unsafe partial struct ComponentSet64 {
    public const int BLOCK_COUNT = 1;
    public const int SIZE        = 1 * sizeof(UInt64);

    [FieldOffset(offset: 0)] public fixed UInt64 Set[BLOCK_COUNT];

    /// <summary>
    /// Empty when no bit is set.
    /// </summary>
    public bool IsEmpty {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Set[0] == 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;

        return (Set[0] == otherSet[0]);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSubsetOf(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;

        // Subset test: every bit here must also be in other. Example: 0101 against 0111 gives
        // 0101, equal to this set, so true; against 0011 gives 0001, so false.
        return (Set[0] & otherSet[0]) == Set[0];
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Overlaps(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;

        return (Set[0] & otherSet[0]) != 0;
      }
    }

    /// <summary>
    /// Only block 0 of the 256-bit set is read, so its other three blocks do not affect the result;
    /// Overlaps below does the same.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsSubsetOf(in ComponentSet256 other) {
      return (Set[0] & other.Set[0]) == Set[0];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool Overlaps(in ComponentSet256 other) {
      return (Set[0] & other.Set[0]) != 0;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsSubsetOf(in ComponentSet other) {
      fixed (ComponentSet* t = &other) {
        UInt64* otherSet = t->Ptr;

        return (Set[0] & otherSet[0]) == Set[0];
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool Overlaps(in ComponentSet other) {
      fixed (ComponentSet* t = &other) {
        UInt64* otherSet = t->Ptr;

        return (Set[0] & otherSet[0]) != 0;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSupersetOf(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;

        return (Set[0] & otherSet[0]) == otherSet[0];
      }
    }

    public void Remove(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;

        // Clears every bit that is set in other and leaves the rest.
        Set[0] &= ~otherSet[0];
      }
    }

    public void UnionWith(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;

        Set[0] |= otherSet[0];
      }
    }

    public void IntersectWith(in ComponentSet64 other) {
      fixed (ComponentSet64* t = &other) {
        UInt64* otherSet = t->Ptr;


        Set[0] &= otherSet[0];
      }
    }

    /// <summary>
    /// The generic helpers forward to the id-based overloads, using the id ComponentTypeId assigns
    /// to T.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add<T>() where T : unmanaged, IComponent {
      Add(ComponentTypeId<T>.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove<T>() where T : unmanaged, IComponent {
      Remove(ComponentTypeId<T>.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSet<T>() where T : unmanaged, IComponent {
      return IsSet(ComponentTypeId<T>.Id);
    }

    /// <inheritdoc />
    public override Int32 GetHashCode() {
      var hash = 0;

      // The hash depends only on the single block, so equal sets hash equally.
      hash = HashCodeUtils.UInt64HashCode(Set[0]);

      return hash;
    }

    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var mask = (ComponentSet64*)ptr;
      

      // The block is passed by ref, so the stream works on the set at ptr directly rather than on
      // a copy.
      serializer.Stream.Serialize(ref mask->Set[0]);
    }
  }
}
