using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// A set of component type ids with one bit per id. It spans the largest component mask a frame
  /// keeps per entity (8 blocks of 64 bits, ids 0 to 511); a frame of up to 256 component types
  /// uses only the first 4 blocks.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct ComponentSet {
    public const int BLOCK_COUNT = 8;
    public const int SIZE        = BLOCK_COUNT * sizeof(UInt64);

    [FieldOffset(0)] public fixed UInt64 Set[BLOCK_COUNT];

    /// <summary>
    /// Address of the first block. Only valid while the set does not move (pinned, on the stack or
    /// in unmanaged memory).
    /// </summary>
    public UInt64* Ptr {
      get {
        fixed (UInt64* p = Set) {
          return p;
        }
      }
    }

    public readonly bool IsEmpty {
      get {
        for (int i = 0; i < BLOCK_COUNT; ++i) {
          if (Set[i] != 0) {
            return false;
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Number of blocks in use: the index of the last non-empty block plus one, 0 for an empty set.
    /// </summary>
    public readonly int Rank {
      get {
        for (int i = BLOCK_COUNT - 1; i >= 0; --i) {
          if (Set[i] != 0) {
            return i + 1;
          }
        }
        return 0;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int index) {
      Set[index / 64] |= 1UL << (index % 64);
    }

    /// <summary>
    /// True if every id of other is also in this set.
    /// </summary>
    public readonly bool IsSupersetOf(in ComponentSet other) {
      for (int i = 0; i < BLOCK_COUNT; ++i) {
        if ((Set[i] & other.Set[i]) != other.Set[i]) {
          return false;
        }
      }
      return true;
    }

    public static implicit operator ComponentSet(ComponentSet256 set) {
      var result = default(ComponentSet);
      for (int i = 0; i < ComponentSet256.BLOCK_COUNT; ++i) {
        result.Set[i] = set.Set[i];
      }
      return result;
    }

    public static ComponentSet Create<T0>() where T0 : unmanaged, IComponent {
      var set = default(ComponentSet);
      set.Add(ComponentTypeId<T0>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent {
      var set = Create<T0>();
      set.Add(ComponentTypeId<T1>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1, T2>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent {
      var set = Create<T0, T1>();
      set.Add(ComponentTypeId<T2>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1, T2, T3>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent {
      var set = Create<T0, T1, T2>();
      set.Add(ComponentTypeId<T3>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1, T2, T3, T4>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent {
      var set = Create<T0, T1, T2, T3>();
      set.Add(ComponentTypeId<T4>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1, T2, T3, T4, T5>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent {
      var set = Create<T0, T1, T2, T3, T4>();
      set.Add(ComponentTypeId<T5>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1, T2, T3, T4, T5, T6>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent {
      var set = Create<T0, T1, T2, T3, T4, T5>();
      set.Add(ComponentTypeId<T6>.Id);
      return set;
    }

    public static ComponentSet Create<T0, T1, T2, T3, T4, T5, T6, T7>() where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent where T7 : unmanaged, IComponent {
      var set = Create<T0, T1, T2, T3, T4, T5, T6>();
      set.Add(ComponentTypeId<T7>.Id);
      return set;
    }
  }
}
