using System;
using System.Runtime.CompilerServices;

namespace Quantum {
  /// <summary>
  /// The component mask of an entity in a frame of up to 256 component types.
  /// </summary>
  public unsafe partial struct ComponentSet256 {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int index) {
      Set[index / 64] |= 1UL << (index % 64);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove(int index) {
      Set[index / 64] &= ~(1UL << (index % 64));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int index) {
      return (Set[index / 64] & (1UL << (index % 64))) != 0;
    }
  }
}
