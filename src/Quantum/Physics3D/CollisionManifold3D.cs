/*
 * Lays out one 3D collision manifold as a fixed 208-byte block and pairs it with pointers to its
 * two entries. CollisionManifold3D begins with a ManifoldData3D header, which holds the entry and
 * triangle indices and the cached flags, and most of its properties forward to that header. Its
 * own flags, counts, combined material values, normal and contact storage follow at fixed offsets.
 * CollisionManifoldInfo3D carries a manifold together with its resolved entry pointers and
 * optional triangle, so swapping the pair through InvertEntries changes the stored indices and the
 * pointers together.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using static ManifoldData3D;
  using Photon.Deterministic;

  struct CollisionManifoldInfo3D {
    public unsafe CollisionManifold3D* Manifold;
    public unsafe Entry3D* EntryA;
    public unsafe Entry3D* EntryB;
    public unsafe TriangleCCW* Tri;

    /// <summary>
    /// With a triangle set, only A's shape type is returned, as a byte. Without one, A's type fills
    /// the low bits and B's type is shifted up 16 bits, so the order of the pair matters: A type 2
    /// with B type 3 gives 2 | (3 &lt;&lt; 16) = 196610, while the swapped pair gives 3 | (2
    /// &lt;&lt; 16) = 131075.
    /// </summary>
    public readonly unsafe int GetCollisionType => Tri != default
      ? ((byte)EntryA->Shape->_type) : ((byte)EntryA->Shape->_type | ((byte)EntryB->Shape->_type << 16));

    public unsafe CollisionManifoldInfo3D(CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB, TriangleCCW* tri) {
      Manifold = m;
      EntryA = entryA;
      EntryB = entryB;
      Tri = tri;
    }

    /// <summary>
    /// Rewrites the manifold's indices as (B, A) with the same triangle and rebuilds its cached
    /// flags, then swaps the two pointers so they match the new indices. The Normal vector itself
    /// is not negated; only the NormalInverted flag is toggled, so two calls restore the original
    /// state.
    /// </summary>
    public unsafe void InvertEntries(Scene3D* scene) {
      Manifold->SetEntries(scene, Manifold->EntryIndexB, Manifold->EntryIndexA, Manifold->TriIndex, updateCachedState: true);
      var entryA = EntryA;
      EntryA = EntryB;
      EntryB = entryA;
      Manifold->NormalInverted = !Manifold->NormalInverted;
    }

    [Conditional("DEBUG")]
    public unsafe void AssertManifoldInfo(Scene3D* scene) { }
  }

  [StructLayout(LayoutKind.Explicit)]
  unsafe partial struct CollisionManifold3D {
    public const int MAX_CONTACT_POINTS = 4;

    /// <summary>
    /// The offsets below add up to this size: 40 header bytes, four ints to 56, four FPs to 88, a
    /// 24-byte normal to 112, and 4 × 24 contact bytes to 208. The literal FieldOffset values must
    /// stay in step with the computed constants.
    /// </summary>
    public const int SIZE = 208;


    //
    // HotPath data
    //

    // Manifold 3D data always at the start
    internal const int MANIFOLD_DATA_OFFSET = 0;
    [FieldOffset(MANIFOLD_DATA_OFFSET)]
    private ManifoldData3D _m;


    //
    // Ints
    //
    private const int FIRST_INT_OFFSET = ManifoldData3D.SIZE;

    /// <summary>
    /// These are CollisionManifold3D.Flags, stored apart from the header's ManifoldData3D flags at
    /// offset 0. The two enums reuse bit values (Solved and Ignore are both 1) without clashing
    /// only because they live in different fields.
    /// </summary>
    [FieldOffset(40)] private Flags _flags;
    [FieldOffset(44)] private int _contactPointsCount;
    [FieldOffset(48)] private int _constraintDataIdx;
    [FieldOffset(52)] private int _padding;


    //
    // FPs
    //
    private const int FIRST_FP_OFFSET = FIRST_INT_OFFSET + sizeof(int) * 4;
    [FieldOffset(56)] public FP Penetration;
    [FieldOffset(64)] public FP CombinedRestitution;
    [FieldOffset(72)] public FP CombinedStaticFriction;
    [FieldOffset(80)] public FP CombinedDynamicFriction;


    //
    // FPVectors
    //
    private const int FIRST_VECTOR3_OFFSET = FIRST_FP_OFFSET + sizeof(long) * 4;
    [FieldOffset(88)] public FPVector3 Normal;


    //
    // Contact Points
    //
    private const int CONTACT_POINTS_OFFSET = FIRST_VECTOR3_OFFSET + sizeof(long) * 3;
    /// <summary>
    /// Room for MAX_CONTACT_POINTS points of 24 bytes each: 4 × 24 = 96 bytes, ending exactly at
    /// SIZE.
    /// </summary>
    private const int CONTACT_POINTS_SIZE = 24 * MAX_CONTACT_POINTS;

    // INTERNAL: This field is only used to calculate an address! 
    [FieldOffset(CONTACT_POINTS_OFFSET)] internal fixed byte _contactPoints[CONTACT_POINTS_SIZE];

    public readonly int EntryIndexA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.EntryIndexA;
    }

    public readonly int EntryIndexB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.EntryIndexB;
    }

    public int BucketIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _m.BucketIndex;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _m.BucketIndex = value;
    }

    public readonly int TriIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.TriIndex;
    }

    public int NextInMesh {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _m.NextInMesh;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _m.NextInMesh = value;
    }

    public bool Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _m.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _m.Ignore = value;
    }

    public readonly bool IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.IsDynamic;
    }

    public readonly bool UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.UsesCcd;
    }

    public FP TimeOfImpact {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _m.TimeOfImpact;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _m.TimeOfImpact = value;
    }

    public bool Solved {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.Solved) == Flags.Solved;
      // Setting true ORs the bit in and setting false masks it out, so the other flag bit is left
      // untouched.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.Solved : _flags & ~Flags.Solved;
    }

    public bool NormalInverted {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.NormalInverted) == Flags.NormalInverted;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.NormalInverted : _flags & ~Flags.NormalInverted;
    }

    public readonly int ContactPointsCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _contactPointsCount;
    }

    public int ConstraintDataIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _constraintDataIdx;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _constraintDataIdx = value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetEntries(Scene3D* scene, int entryIdxA, int entryIdxB, int triIdx, bool updateCachedState = true) {
      _m.SetEntries(scene, entryIdxA, entryIdxB, triIdx, updateCachedState);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateCachedState(Scene3D* scene) => _m.UpdateCachedState(scene);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSpeculativeCcdCollision(Entry3D* entryA, Entry3D* entryB) => _m.IsSpeculativeCcdCollision(entryA, entryB);

    [Conditional("DEBUG")]
    public void CheckCachedStateMatches(Scene3D* scene) => _m.CheckCachedStateMatches(scene);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryA(Scene3D* scene) => _m.GetEntryA(scene);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryB(Scene3D* scene) => _m.GetEntryB(scene);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryA(Scene3D* scene, out Entry3D* entryA) => _m.TryGetEntryA(scene, out entryA);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEntryB(Scene3D* scene, out Entry3D* entryB) => _m.TryGetEntryB(scene, out entryB);

    [Flags]
    public enum Flags {
      Solved = 1 << 0,
      NormalInverted = 1 << 1
    }
  }
}
