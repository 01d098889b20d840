using System;
using System.Runtime.CompilerServices;

namespace Quantum {
  unsafe partial struct ComponentSet64 {
    /// <summary>
    /// Address of the block. Only valid while the set does not move (pinned, on the stack or in
    /// unmanaged memory).
    /// </summary>
    public UInt64* Ptr {
      get {
        fixed (UInt64* p = Set) {
          return p;
        }
      }
    }

    /// <summary>
    /// Ids from 64 up do not fit this set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int index) {
      Set[0] |= 1UL << index;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove(int index) {
      Set[0] &= ~(1UL << index);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int index) {
      return (Set[0] & (1UL << index)) != 0;
    }
  }
}
