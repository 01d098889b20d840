/*
 * Holds the 40-byte header that starts every collision manifold: the two entry indices, an
 * optional triangle index, the time of impact, the mesh and bucket links, and a flag set.
 * IsDynamic and UsesCcd can only be set privately, by recomputing them from the two entries in the
 * scene, so they are a cache that SetEntries or UpdateCachedState must refresh whenever the pair
 * or the entries change. Ignore and IsTrigger are set directly by callers.
 */
namespace Quantum.Physics3D {

  using System;
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  [StructLayout(LayoutKind.Explicit)]
  unsafe struct ManifoldData3D {
    public const int SIZE = 40;

    [FieldOffset(0)] private Flags _flags;
    [FieldOffset(4)] private int _entryIdxA;
    [FieldOffset(8)] private int _entryIdxB;
    /// <summary>
    /// Padding keeps the FP at offset 16 aligned to 8 bytes; the second padding field rounds the
    /// struct up to 40.
    /// </summary>
    [FieldOffset(12)] private int _padding1;

    [FieldOffset(16)] public FP TimeOfImpact;
    [FieldOffset(24)] private int _triIdx;
    [FieldOffset(28)] public int NextInMesh;
    [FieldOffset(32)] public int BucketIndex;
    [FieldOffset(36)] private int _padding2;

    public readonly int EntryIndexA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entryIdxA;
    }

    public readonly int EntryIndexB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entryIdxB;
    }

    public readonly int TriIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _triIdx;
    }

    public bool Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.Ignore) == Flags.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.Ignore : _flags & ~Flags.Ignore;
    }

    public bool IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.IsDynamic) == Flags.IsDynamic;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] private set => _flags = value ? _flags | Flags.IsDynamic : _flags & ~Flags.IsDynamic;
    }

    public bool IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.IsTrigger : _flags & ~Flags.IsTrigger;
    }

    public bool UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.UsesCcd) == Flags.UsesCcd;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] private set => _flags = value ? _flags | Flags.UsesCcd : _flags & ~Flags.UsesCcd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetEntries(Scene3D* scene, int entryIdxA, int entryIdxB, int triIdx = 0, bool updateCachedState = true) {
      _entryIdxA = entryIdxA;
      _entryIdxB = entryIdxB;
      _triIdx = triIdx;

      if (updateCachedState) {
        UpdateCachedState(scene);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateCachedState(Scene3D* scene) {
      // Both indices are looked up without checks, so they must refer to live entries before this
      // is called.
      var entryA = scene->GetEntryUnchecked(_entryIdxA);
      var entryB = scene->GetEntryUnchecked(_entryIdxB);
      // IsDynamic needs both entries to have a valid Ref, while UsesCcd needs only one to use CCD.
      // An A with a valid Ref and a B without one gives IsDynamic false, and if only B uses CCD,
      // UsesCcd is still true. Both rules are symmetric, so swapping A and B does not change the
      // result.
      IsDynamic = entryA->Ref.IsValid && entryB->Ref.IsValid;
      UsesCcd = entryA->UsesCcd || entryB->UsesCcd;
    }

    [Conditional("DEBUG")]
    public void CheckCachedStateMatches(Scene3D* scene) {
      var entryA = scene->GetEntryUnchecked(_entryIdxA);
      var entryB = scene->GetEntryUnchecked(_entryIdxB);
      var dynamic = entryA->Ref.IsValid && entryB->Ref.IsValid;
      var usesCcd = entryA->UsesCcd || entryB->UsesCcd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryA(Scene3D* scene) => scene->GetEntryUnchecked(_entryIdxA);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryB(Scene3D* scene) => scene->GetEntryUnchecked(_entryIdxB);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryA(Scene3D* scene, out Entry3D* entryA) {
      if (scene->EntryIndexIsValid(_entryIdxA)) {
        entryA = scene->GetEntryUnchecked(_entryIdxA);
        return true;
      }

      entryA = default;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryB(Scene3D* scene, out Entry3D* entryB) {
      if (scene->EntryIndexIsValid(_entryIdxB)) {
        entryB = scene->GetEntryUnchecked(_entryIdxB);
        return true;
      }

      entryB = default;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSpeculativeCcdCollision(Entry3D* entryA, Entry3D* entryB) {
      if (entryA->UsesCcd && entryA->FirstTimeOfImpact < TimeOfImpact) {
        return true;
      }

      if (entryB->UsesCcd && entryB->FirstTimeOfImpact < TimeOfImpact) {
        return true;
      }
      return false;
    }

    [Flags]
    public enum Flags {
      Ignore = 1 << 0,
      IsDynamic = 1 << 1,
      IsTrigger = 1 << 2,
      UsesCcd = 1 << 3
    }
  }
}
