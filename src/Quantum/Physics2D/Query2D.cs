namespace Quantum.Physics2D {
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using Quantum;
  using Photon.Deterministic;
  using static PhysicsCommon;

  /// <summary>
  /// This struct contains all relevant information for a physics collision check (raycast, line check or shapecast).
  /// The persistent state is transferred into the <see cref="BroadPhaseQueryContext2D"/> before entering the tree traversal.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct Query2D {

    /// <summary>
    /// Byte size of this struct
    /// </summary>
    public const int SIZE = 168;

    /// <summary>
    /// Type and Options share the first four bytes and Flags follows at 4, so each of these enums
    /// must stay within its slot.
    /// </summary>
    [FieldOffset(0)]
    public QueryType Type;
    [FieldOffset(2)]
    public QueryOptions Options;
    /// <summary>
    /// Per frame flags (and ephemeral between broadphase and narrowphase)
    /// </summary>
    [FieldOffset(4)]
    public QueryFlags Flags;
    /// <summary>
    /// The 4 byte fields begin at 8. The int padding that follows keeps EntryIndex at 16.
    /// </summary>
    const int OFFSET_4_BYTE = 8;
    /// <summary>
    /// Only include entries with layer matching the layer mask
    /// </summary>
    [FieldOffset(OFFSET_4_BYTE + 0)]
    public int LayerMask;
    [FieldOffset(OFFSET_4_BYTE + 4)]
    int _padding;
    
    /// <summary>
    /// Additional filter for entries being queried. Collision is skipped if Entry and this Query are on the same <see cref="Entry2D.EntryIndex"/>
    /// </summary>
    [FieldOffset(16)]
    public int EntryIndex;
    /// <summary>
    /// Additional filter for entries being queried. Collision is skipped if <see cref="Entry2D"/> is part of the same structure as this one, based on <see cref="Entry2D.Next"/>.
    /// </summary>
    [FieldOffset(20)]
    public int NextInCompound;
    /// <summary>
    /// 8 plus 16 gives 24 for the 8 byte fields. Parameters follow at 24 plus 24, which is 48, and
    /// run to SIZE 168.
    /// </summary>
    const int OFFSET_8_BYTE = OFFSET_4_BYTE + 16;
    /// <summary>
    /// A <see cref="PhysicsQueryRef"/> to hold on blocking results.
    /// </summary>
    [FieldOffset(OFFSET_8_BYTE + 0)]
    public PhysicsQueryRef HitCollectionRef;
    /// <summary>
    /// Raw representation of <see cref="Query2D.VHeight"/>. Used to persist data in the query. Not directly modifiable.
    /// </summary>
    [FieldOffset(OFFSET_8_BYTE + 8)]
    public long VHeightRaw;
    /// <summary>
    /// Raw representation of <see cref="Query2D.VPosition"/>. Used to persist data in the query.  Not directly modifiable.
    /// </summary>
    [FieldOffset(OFFSET_8_BYTE + 16)]
    public long VPositionRaw;

    /// <summary>
    /// Parameters for this query type. Not directly modifiable.
    /// </summary>
    internal const int OFFSET_PARAMETERS = OFFSET_8_BYTE + 24;
    [FieldOffset(OFFSET_PARAMETERS)]
    public QueryParameters2D Parameters;

    /// <summary>
    /// Returns if overlap queries should be performed as an initial pass of cast queries
    /// </summary>
    public readonly bool DetectOverlapsAtCastOrigin {
      // Reads Options, which is set per query. The two flag properties below read and write Flags,
      // which changes per frame.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Options & QueryOptions.DetectOverlapsAtCastOrigin) == QueryOptions.DetectOverlapsAtCastOrigin;
    }
    /// <summary>
    /// Returns if is first blocking hit per body only for Raycast and Linecast queries
    /// </summary>
    public bool FirstHitOnly {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & QueryFlags.FirstHitOnly) == QueryFlags.FirstHitOnly;
      // Sets or clears only the FirstHitOnly bit; other flag bits are kept.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | QueryFlags.FirstHitOnly : Flags & ~QueryFlags.FirstHitOnly;
    }
    /// <summary>
    /// Returns if this query is part of a compound.
    /// </summary>
    public bool IsPartOfCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (Flags & QueryFlags.PartOfCompound) == QueryFlags.PartOfCompound;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | QueryFlags.PartOfCompound : Flags & ~QueryFlags.PartOfCompound;
    }
  }
}
