namespace Quantum {
  using System;

  public unsafe partial struct NavMeshRegionMask {
    public NavMeshRegionMask(UInt64 r0, UInt64 r1, UInt64 r2, UInt64 r3, UInt64 r4, UInt64 r5, UInt64 r6, UInt64 r7) {
      _regions[0] = r0;
      _regions[1] = r1;
      _regions[2] = r2;
      _regions[3] = r3;
      _regions[4] = r4;
      _regions[5] = r5;
      _regions[6] = r6;
      _regions[7] = r7;
    }

    /// <summary>
    /// True when at least one region is set.
    /// </summary>
    public readonly Boolean HasValidRegions {
      get {
        for (int i = 0; i < BLOCK_COUNT; i++) {
          if (_regions[i] != 0) {
            return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Sets the bit of a region; regions outside [0, MAX_REGIONS) are ignored.
    /// </summary>
    public void Add(Int32 region) {
      if ((UInt32)region < MAX_REGIONS) {
        _regions[region / BITS_PER_BLOCK] |= 1UL << (region % BITS_PER_BLOCK);
      }
    }

    /// <summary>
    /// Unsets every region.
    /// </summary>
    public void Clear() {
      for (int i = 0; i < BLOCK_COUNT; i++) {
        _regions[i] = 0;
      }
    }

    /// <summary>
    /// True when the two masks share at least one region.
    /// </summary>
    public readonly Boolean Overlaps(in NavMeshRegionMask other) {
      for (int i = 0; i < BLOCK_COUNT; i++) {
        if ((_regions[i] & other._regions[i]) != 0) {
          return true;
        }
      }
      return false;
    }

    public readonly Boolean Equals(NavMeshRegionMask other) {
      for (int i = 0; i < BLOCK_COUNT; i++) {
        if (_regions[i] != other._regions[i]) {
          return false;
        }
      }
      return true;
    }

    public override readonly Int32 GetHashCode() {
      unchecked {
        var hash = 151;
        for (int i = 0; i < BLOCK_COUNT; i++) {
          hash = hash * 31 + _regions[i].GetHashCode();
        }
        return hash;
      }
    }
  }
}
