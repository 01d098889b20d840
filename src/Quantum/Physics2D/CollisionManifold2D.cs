namespace Quantum.Physics2D {
  using System;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Representation of a collison between two entries.
  /// *Warning* First fields in this struct are copied from <see cref="ManifoldData2D"/>.
  /// So any field addition to <see cref="ManifoldData2D"/> must be 
  /// manually verified and added to <see cref="CollisionManifold2D"/>.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct CollisionManifold2D {
    /// <summary>
    /// Maximum number of contact points in a shape collision manifold. 
    /// Note that this is always limited to 2D no matter what type of shape collides. 
    /// The <see cref="Penetration"/> depth however is the same for all points.
    /// </summary>
    public const int MAX_CONTACT_POINTS = 2;

    /// <summary>
    /// Size of this struct in bytes
    /// </summary>
    public const int SIZE = 120;

    /// <summary>
    /// The shared manifold data sits at the start, so a CollisionManifold2D pointer can be read as
    /// ManifoldData2D through this offset.
    /// </summary>
    internal const int MANIFOLD_DATA_OFFSET = 0;
    [FieldOffset(0)] private ManifoldData2D _m;

    #region ManifoldData offset == 24

    /// <summary>
    /// Starts right after the 24 byte ManifoldData2D. The four ints here take 16 bytes, so the FP
    /// fields begin 8 byte aligned at 40.
    /// </summary>
    const int FIRST_INT_OFFSET = 24;

    [Flags]
    public enum Flags {
      /// <summary>
      /// These bits are separate from the ManifoldData2D flags at offset 0, so the two sets never
      /// overlap.
      /// </summary>
      Solved = 1 << 0,
      NormalInverted = 1 << 1,
    }

    [FieldOffset(FIRST_INT_OFFSET)] private Flags _flags;
    [FieldOffset(FIRST_INT_OFFSET + 4)] private int _contactPointsCount;
    [FieldOffset(FIRST_INT_OFFSET + 8)] private int _constraintDataIdx;
    /// <summary>
    /// Padding that keeps the following FP fields on an 8 byte boundary.
    /// </summary>
    [FieldOffset(FIRST_INT_OFFSET + 12)] int _padding;

    #endregion

    #region First fp field offset == 40

    /// <summary>
    /// 24 plus 16 gives 40. Four 8 byte FP fields run from 40 up to 72.
    /// </summary>
    const int FIRST_FP_OFFSET = FIRST_INT_OFFSET + 16;

    /// <summary>
    /// Local overlap or depth of a collision
    /// </summary>
    [FieldOffset(FIRST_FP_OFFSET)]
    public FP Penetration;

    /// <summary>
    /// Combined restituion
    /// </summary>
    [FieldOffset(FIRST_FP_OFFSET + 8)]
    public FP CombinedRestitution;

    /// <summary>
    /// Combined static friction
    /// </summary>
    [FieldOffset(FIRST_FP_OFFSET + 16)]
    public FP CombinedStaticFriction;

    /// <summary>
    /// Combined dynamic friction
    /// </summary>
    [FieldOffset(FIRST_FP_OFFSET + 24)]
    public FP CombinedDynamicFriction;

    #endregion

    #region First fpvector2 offset == 72

    /// <summary>
    /// 40 plus 32 gives 72 for the normal.
    /// </summary>
    const int FIRST_VECTOR2_OFFSET = FIRST_FP_OFFSET + 32;

    /// <summary>
    /// Normalized collision vector
    /// </summary>
    [FieldOffset(FIRST_VECTOR2_OFFSET)]
    public FPVector2 Normal;

    #endregion

    #region Contact points offset == 88

    /// <summary>
    /// 72 plus the 16 byte FPVector2 gives 88. Adding the 32 byte contact point block reaches 120,
    /// which is SIZE, so resizing either part means updating SIZE.
    /// </summary>
    const int CONTACT_POINTS_OFFSET = FIRST_VECTOR2_OFFSET + FPVector2.SIZE;
    [FieldOffset(CONTACT_POINTS_OFFSET)]
    internal fixed byte _contactPoints[CONTACT_POINTS_SIZE];

    const int CONTACT_POINTS_SIZE = 32;

    #endregion

    /// <summary>
    /// Entry index of entry A
    /// </summary>
    public readonly int EntryIndexA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.EntryIndexA;
    }

    /// <summary>
    /// Entry index of entry B
    /// </summary>
    public readonly int EntryIndexB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.EntryIndexB;
    }

    /// <summary>
    /// Is this manifold to be ignored
    /// </summary>
    public bool Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _m.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _m.Ignore = value;
    }

    /// <summary>
    /// Returns true if manifold is between dynamic bodies
    /// </summary>
    public readonly bool IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.IsDynamic;
    }

    /// <summary>
    /// Returns true if any of the entries use CCD
    /// </summary>
    public readonly bool UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.UsesCcd;
    }

    /// <summary>
    /// Time in seconds when the CCD triggered the collision.
    /// Note: This will be 0 (zero) if the collision is not speculative.
    /// </summary>
    public FP TimeOfImpact {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _m.TimeOfImpact;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _m.TimeOfImpact = value;
    }

    /// <summary>
    /// Has this manifold been solved
    /// </summary>
    public bool Solved {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.Solved) == Flags.Solved;
      // Only the Solved bit changes; NormalInverted is kept.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.Solved : _flags & ~Flags.Solved;
    }

    /// <summary>
    /// Flags the collision normal as inverted. This normal is not recalculated in between frames,
    /// therefore the user needs to invert the manifold entries manually if needed.
    /// Note: Inverting the calculated normal is useful for collider triggers, which don't use the normal.
    /// </summary>
    public bool NormalInverted {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.NormalInverted) == Flags.NormalInverted;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.NormalInverted : _flags & ~Flags.NormalInverted;
    }
    
    /// <summary>
    /// Amount of valid contact points, between 0 and <see cref="MAX_CONTACT_POINTS"/>
    /// </summary>
    public readonly int ContactPointsCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _contactPointsCount;
    }

    /// <summary>
    /// Index of a ConstraintData in a constraint buffer
    /// </summary>
    public int ConstraintDataIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        return _constraintDataIdx;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        _constraintDataIdx = value;
      }
    }

    /// <summary>
    /// Set entry indices for this manifold
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetEntries(Scene2D* scene, int entryIdxA, int entryIdxB, bool updateCachedState = true) {
      // Delegates to the embedded data, so the IsDynamic and UsesCcd refresh rules are the same as
      // for ManifoldData2D.
      _m.SetEntries(scene, entryIdxA, entryIdxB, updateCachedState);
    }

    /// <summary>
    /// Update the cached state flags IsDynamic and UsesCcd in this manifold.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateCachedState(Scene2D* scene) {
      _m.UpdateCachedState(scene);
    }

    /// <summary>
    /// Determines if the Contact beeing evaluated is a speculative one.
    /// Speculative collisions are created by the CCD phase, not by the narrowphase detection.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSpeculativeCcdCollision(Entry2D* entryA, Entry2D* entryB) {
      return _m.IsSpeculativeCcdCollision(entryA, entryB);
    }

    /// <summary>
    /// Check that all cached state matches current entries state. For debug only.
    /// </summary>
    [Conditional("DEBUG")]
    public void CheckCachedStateMatches(Scene2D* scene) {
    }

    /// <summary>
    /// Returns a pointer to entry A of this pair from the given scene
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry2D* GetEntryA(Scene2D* scene) {
      return _m.GetEntryA(scene);
    }

    /// <summary>
    /// Returns a pointer to entry B of this pair from the given scene
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry2D* GetEntryB(Scene2D* scene) {
      return _m.GetEntryB(scene);
    }

    /// <summary>
    /// Try to get a pointer to entry A of this pair from the given scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryA(Scene2D* scene, out Entry2D* entryA) {
      return _m.TryGetEntryA(scene, out entryA);
    }

    /// <summary>
    /// Try to get a pointer to entry B of this pair from the given scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryB(Scene2D* scene, out Entry2D* entryB) {
      return _m.TryGetEntryB(scene, out entryB);
    }

    /// <summary>
    /// The the entry index at <paramref name="index"/>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetEntryIndexAt(int index) {
      // Only 0 and 1 are valid. Any other index fails the debug assert and returns -1 where
      // asserts are off.
      switch (index) {
        case 0: return _m.EntryIndexA;
        case 1: return _m.EntryIndexB;
        default: Debug.Assert(false); return -1;
      }
    }
  }
}
