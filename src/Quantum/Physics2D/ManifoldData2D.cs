namespace Quantum.Physics2D {
  using System;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Memory layout shared by both <see cref="ManifoldData2D"/> and <see cref="CollisionManifold2D"/>.
  /// Scene managed states (pair list) should work with this struct and store entry indices (they
  /// won't need to use contact points). Collision management (<see cref="CollisionManifold2D"/>) will 
  /// work with this (too) along with entry indices.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct ManifoldData2D {
    /// <summary>
    /// Size of this struct in bytes
    /// </summary>
    public const int SIZE = 24;

    /// <summary>
    /// The layout totals 24 bytes: flags, two entry indices, four bytes unused at offset 12, and an
    /// 8 byte FP at 16. CollisionManifold2D embeds this struct at offset 0, so these offsets must
    /// not move.
    /// </summary>
    [FieldOffset(0)] private Flags _flags;
    [FieldOffset(4)] private int _entryIdxA;
    [FieldOffset(8)] private int _entryIdxB;
    [FieldOffset(16)] public FP TimeOfImpact;

    [Flags]
    public enum Flags {
      /// <summary>
      /// Each flag takes its own bit, so any combination can be set at once. Adding a bit means
      /// adding a matching property.
      /// </summary>
      Ignore = 1 << 0,
      IsDynamic = 1 << 1,
      IsTrigger = 1 << 2,
      UsesCcd = 1 << 3,
    }

    /// <summary>
    /// Entry index of entry A
    /// </summary>
    public readonly int EntryIndexA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _entryIdxA;
    }

    /// <summary>
    /// Entry index of entry B
    /// </summary>
    public readonly int EntryIndexB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _entryIdxB;
    }

    /// <summary>
    /// Is this manifold to be ignored
    /// </summary>
    public bool Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.Ignore) == Flags.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.Ignore : _flags & ~Flags.Ignore;
    }

    /// <summary>
    /// Returns true if manifold is between dynamic bodies
    /// </summary>
    public bool IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.IsDynamic) == Flags.IsDynamic;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _flags = value ? _flags | Flags.IsDynamic : _flags & ~Flags.IsDynamic;
    }

    /// <summary>
    /// Returns true if one or more entry is a Trigger.
    /// </summary>
    public bool IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.IsTrigger : _flags & ~Flags.IsTrigger;
    }

    /// <summary>
    /// Returns true if any of the entries use CCD
    /// </summary>
    public bool UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.UsesCcd) == Flags.UsesCcd;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _flags = value ? _flags | Flags.UsesCcd : _flags & ~Flags.UsesCcd;
    }

    /// <summary>
    /// Set entry indices for this manifold
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetEntries(Scene2D* scene, int entryIdxA, int entryIdxB, bool updateCachedState = true) {
      // Indices are stored before the cached flags are refreshed, because UpdateCachedState reads
      // the entries through these indices.
      _entryIdxA = entryIdxA;
      _entryIdxB = entryIdxB;
      // Passing false leaves IsDynamic and UsesCcd stale until UpdateCachedState is called.
      if (updateCachedState) {
        UpdateCachedState(scene);
      }
    }

    /// <summary>
    /// Update the cached state flags IsDynamic and UsesCcd in this manifold.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateCachedState(Scene2D* scene) {
      var entryA = scene->GetEntryUnchecked(_entryIdxA);
      var entryB = scene->GetEntryUnchecked(_entryIdxB);
      // The pair counts as dynamic only when both entries hold a valid Ref. UsesCcd is set when
      // either entry uses CCD.
      IsDynamic = entryA->Ref.IsValid && entryB->Ref.IsValid;
      UsesCcd = entryA->UsesCcd || entryB->UsesCcd;
    }

    /// <summary>
    /// Check that all cached state matches current entries state. For debug only.
    /// </summary>
    [Conditional("DEBUG")]
    public void CheckCachedStateMatches(Scene2D* scene) {
      var entryA = scene->GetEntryUnchecked(_entryIdxA);
      var entryB = scene->GetEntryUnchecked(_entryIdxB);
      var isDynamic = entryA->Ref.IsValid && entryB->Ref.IsValid;
      var usesCcd = entryA->UsesCcd || entryB->UsesCcd;
    }

    /// <summary>
    /// Returns a pointer to entry A of this pair from the given scene
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry2D* GetEntryA(Scene2D* scene) {
      return scene->GetEntryUnchecked(_entryIdxA);
    }

    /// <summary>
    /// Returns a pointer to entry B of this pair from the given scene
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry2D* GetEntryB(Scene2D* scene) {
      return scene->GetEntryUnchecked(_entryIdxB);
    }

    /// <summary>
    /// Try to get a pointer to entry A of this pair from the given scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryA(Scene2D* scene, out Entry2D* entryA) {
      // The index is checked against the scene first, so this never dereferences an invalid index.
      // On failure the out pointer is null and the result is false.
      if (scene->EntryIndexIsValid(_entryIdxA)) {
        entryA = scene->GetEntryUnchecked(_entryIdxA);
        return true;
      }
      else {
        entryA = default;
        return false;
      }
    }

    /// <summary>
    /// Try to get a pointer to entry B of this pair from the given scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryB(Scene2D* scene, out Entry2D* entryB) {
      // Same check as for entry A: an invalid index gives a null pointer and false.
      if (scene->EntryIndexIsValid(_entryIdxB)) {
        entryB = scene->GetEntryUnchecked(_entryIdxB);
        return true;
      }
      else {
        entryB = default;
        return false;
      }
    }
	
    /// <summary>
    /// Determines if the Contact beeing evaluated is a speculative one.
    /// Speculative collisions are created by the CCD phase, not by the narrowphase detection.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSpeculativeCcdCollision(Entry2D* entryA, Entry2D* entryB) {
      // A contact counts as speculative when an entry using CCD had its first impact earlier than
      // this manifold's time of impact. Equal times do not count.
      if (entryA->UsesCcd && entryA->FirstTimeOfImpact < TimeOfImpact) {
        return true;
      }
      if (entryB->UsesCcd && entryB->FirstTimeOfImpact < TimeOfImpact) {
        return true;
      }
      return false;
    }
  }
}
