/*
 * Shared building blocks for the 2D and 3D physics steps: size registration for fixed-layout
 * structs, the tunable Config, native-memory containers, a frame-heap bitset of disabled static
 * colliders, map bucketing math and per-task parameter blocks. The containers own buffers taken
 * from a NativeAllocator. Each one must be sized through ResetAndEnsureCapacity or EnsureCapacity
 * before any unchecked append, and released through Free or Dispose with that same allocator. The
 * TaskData structs store raw addresses as Int64 at explicit offsets. Their typed 2D and 3D Create
 * overloads feed one private constructor that takes void*, so a single layout serves both
 * dimensions.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Collections;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Threading;
  using Photon.Deterministic;
  using Quantum.Allocator;
  using Quantum.Core;
  using Quantum.Physics2D;
  using Quantum.Physics3D;
  using NativeAllocator = Photon.Deterministic.Native.Allocator;
  using NativeUtils = Photon.Deterministic.Native.Utils;

  public static class PhysicsCommon {

    /// <summary>
    /// Records each listed type with its size in bytes, mostly taken from the type's own SIZE
    /// constant. Those numbers must equal the real struct sizes fixed by the explicit layouts, so
    /// moving a field offset or adding a field means updating SIZE as well. PhysicsBodyStatus is
    /// passed as 1, which matches its byte backing type.
    /// </summary>
    internal static void RegisterInternalTypes(TypeRegistry typeRegistry) {
      typeRegistry.Register(typeof(EntityFlags), 4);

      typeRegistry.Register(typeof(PhysicsBodyStatus), 1);
      typeRegistry.Register(typeof(CollisionCallbackInfo), CollisionCallbackInfo.SIZE);
      typeRegistry.Register(typeof(GJKSettings), GJKSettings.SIZE);
      typeRegistry.Register(typeof(CCDSettings), CCDSettings.SIZE);

      typeRegistry.Register(typeof(UnsafeBuffer), UnsafeBuffer.SIZE);

      typeRegistry.Register(typeof(MapPhysicsData), MapPhysicsData.SIZE);
      typeRegistry.Register(typeof(BucketEndPointData), BucketEndPointData.SIZE);
      typeRegistry.Register(typeof(ActiveEntry), ActiveEntry.SIZE);
      typeRegistry.Register(typeof(ActiveEntryList), ActiveEntryList.SIZE);
      typeRegistry.Register(typeof(StabbingList), StabbingList.SIZE);

      typeRegistry.Register(typeof(PhysicsEngineState), PhysicsEngineState.SIZE);
      typeRegistry.Register(typeof(StaticCollidersState), StaticCollidersState.SIZE);
      typeRegistry.Register(typeof(StaticCollidersState.Resolved), StaticCollidersState.Resolved.SIZE);

      typeRegistry.Register(typeof(PhysicsMaterialData), PhysicsMaterialData.SIZE);
      typeRegistry.Register(typeof(PhysicsQueryRef), PhysicsQueryRef.SIZE);

      // Task data types
      typeRegistry.Register(typeof(TaskDataBroadPhaseEntryPreStep), TaskDataBroadPhaseEntryPreStep.SIZE); 
      typeRegistry.Register(typeof(TaskDataBroadPhaseQueryPreStep), TaskDataBroadPhaseQueryPreStep.SIZE);
      typeRegistry.Register(typeof(TaskDataBroadPhase), TaskDataBroadPhase.SIZE); 
      typeRegistry.Register(typeof(TaskDataIntegrateForcesFirstHalf), TaskDataIntegrateForcesFirstHalf.SIZE); 
      typeRegistry.Register(typeof(TaskDataIntegrateVelocity), TaskDataIntegrateVelocity.SIZE); 
      typeRegistry.Register(typeof(TaskDataBuildIslands), TaskDataBuildIslands.SIZE); 
      typeRegistry.Register(typeof(TaskDataCollisionSolverInit), TaskDataCollisionSolverInit.SIZE); 
      typeRegistry.Register(typeof(TaskDataCollisionSolverCompute), TaskDataCollisionSolverCompute.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionSolverAggregateMesh), TaskDataCollisionSolverAggregateMesh.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionAggregateContacts), TaskDataCollisionAggregateContacts.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionSolverCacheManifolds), TaskDataCollisionSolverCacheManifolds.SIZE);
      typeRegistry.Register(typeof(TaskDataVelocitySolverAggregate), TaskDataVelocitySolverAggregate.SIZE);
      typeRegistry.Register(typeof(TaskDataVelocitySolverApply), TaskDataVelocitySolverApply.SIZE);
      typeRegistry.Register(typeof(TaskDataVelocitySolver), TaskDataVelocitySolver.SIZE);
      typeRegistry.Register(typeof(TaskDataNarrowPhase), TaskDataNarrowPhase.SIZE); 
      typeRegistry.Register(typeof(TaskDataPostCallbacksUpdateManifolds), TaskDataPostCallbacksUpdateManifolds.SIZE);
      
    }

    /// <summary>
    /// Comprehensive configuration structure used for setting up constraint solvers, collision detection & resolution,
    /// and other physics-related settings.
    /// </summary>
    [Serializable]
    public class Config {

      /// <summary>
      /// Seed values for the matching Default*Capacity fields below. Each one is a power of two, so
      /// GetNextPowerOfTwo leaves it unchanged if a container rounds it.
      /// </summary>
      internal const int DEFAULT_ENTRIES_CAPACITY = 2048;
      internal const int DEFAULT_STATICS_CAPACITY = 1024;
      internal const int DEFAULT_QUERIES_CAPACITY = 1024;
      internal const int DEFAULT_QUERY_ITEMS_CAPACITY = 1024;
      internal const int DEFAULT_HITCOLLECTION_ITEMS_CAPACITY = 32;
      internal const int DEFAULT_BUCKETS_CAPACITY = 16;
      internal const int DEFAULT_ISLANDS_CAPACITY = 512;
      internal const int DEFAULT_MANIFOLDS_CAPACITY = 1024;
      internal const int DEFAULT_JOINTS_CAPACITY = 128;

      /// <summary>
      /// Has no initializer, so it starts at zero, while SimplexMaxBitShift further down starts at
      /// 2.
      /// </summary>
      [InlineHelp] public int SimplexMinBitShift;
      /// <summary>
      /// Field initializer evaluated for every new Config, giving a vector of length ten pointing
      /// along negative Up.
      /// </summary>
      [InlineHelp] public FPVector3 Gravity = FPVector3.Up * -10;
      [InlineHelp] public ConstraintsSolverType SolverType = ConstraintsSolverType.HybridJacobiGaussSeidel;
      [InlineHelp] public int SolverIterations = 4;
      [InlineHelp] public int PositionSolverIterations = 2;
      [InlineHelp] public bool UseJoints = true;
      [InlineHelp] public bool UseAngularVelocity = true;
      [InlineHelp] public bool UseVerticalTransform = true;
      [InlineHelp] public FP PenetrationAllowance = FP._0_01;
      [InlineHelp] public FP PenetrationCorrection = FP._0_50;
      [InlineHelp] public FP MinLinearIntegration = 0;
      [InlineHelp] public FP MinAngularIntegration = 0;
      [InlineHelp] public bool AllowSleeping;
      [InlineHelp] public FP MinContactInverseMass = FP.EN4 * 5;
      [InlineHelp] public int SimplexMaxBitShift = 2;
      [InlineHelp] public int ShapeCastMaxIterations = 16;
      [InlineHelp] public int ShapeCastMinIterations = 4;
      [InlineHelp] public FP ShapeCastHardTolerance = FP.EN3;
      [InlineHelp] public FP ShapeCastSoftTolerance = FP._0_05;
      [InlineHelp] public FP SleepTimeSec = FP._0_50;
      [InlineHelp] public FP LinearSleepTolerance = FP._0_02;
      /// <summary>
      /// Two degrees converted through FP.Deg2Rad, so the stored value is already in radians.
      /// </summary>
      [InlineHelp] public FP AngularSleepToleranceInRad = 2 * FP.Deg2Rad;
      [InlineHelp] public bool AllowCCD;
      [InlineHelp] public FP CCDLinearVelocityThreshold = FP._3;
      [InlineHelp] public FP CCDAngularVelocityThreshold = FP._3;
      [InlineHelp] public FP CCDDistanceTolerance = FP.EN3;
      [InlineHelp] public int MaxTimeOfImpactIterations = 16;
      [InlineHelp] public int MaxRootFindingIterations = 32;
      [InlineHelp] public bool InvokeSpeculativeCallbacks = false;
      [InlineHelp] public AssetRef<PhysicsMaterial> DefaultPhysicsMaterial;
      [InlineHelp] public AssetRef<CharacterController2DConfig> DefaultCharacterController2D;
      [InlineHelp] public AssetRef<CharacterController3DConfig> DefaultCharacterController3D;
      /// <summary>
      /// DisplayName gives each capacity a short label, and each field starts from the DEFAULT_
      /// constant of the same name.
      /// </summary>
      [DisplayName("Entries")] public int DefaultEntriesCapacity = DEFAULT_ENTRIES_CAPACITY;
      [DisplayName("Statics")] public int DefaultStaticsCapacity = DEFAULT_STATICS_CAPACITY;
      [DisplayName("Queries")] public int DefaultQueriesCapacity = DEFAULT_QUERIES_CAPACITY;
      [DisplayName("Query Items")] public int DefaultQueryItemsCapacity = DEFAULT_QUERY_ITEMS_CAPACITY;
      [DisplayName("Hit Collection Items")] public int DefaultHitCollectionItemsCapacity = DEFAULT_HITCOLLECTION_ITEMS_CAPACITY;
      [DisplayName("Buckets")] public int DefaultBucketsCapacity = DEFAULT_BUCKETS_CAPACITY;
      [DisplayName("Islands")] public int DefaultIslandsCapacity = DEFAULT_ISLANDS_CAPACITY;
      [DisplayName("Manifolds")] public int DefaultManifoldsCapacity = DEFAULT_MANIFOLDS_CAPACITY;
      [DisplayName("Joints")] public int DefaultJointsCapacity = DEFAULT_JOINTS_CAPACITY;

      /// <summary>
      /// Layers is marked ReadOnly. LayerMatrix carries the LayerMatrix attribute plus two
      /// FieldEditorButton entries, each pairing a label with a method name string.
      /// </summary>
      [InlineHelp, ReadOnly] public string[] Layers;
      [InlineHelp, LayerMatrix,
        FieldEditorButton("Import Layers From Unity (3D)", "ImportLayersFromUnity3D"),
        FieldEditorButton("Import Layers From Unity (2D)", "ImportLayersFromUnity2D"),
      ] public int[] LayerMatrix;
    }

    internal static class Utils {

      
      [Conditional("DEBUG")]
      public static void AssertEnumUnderlyingType(Type enumType, Type underlyingType) {
      }

      /// <summary>
      /// Rounds up to a power of two by smearing the highest set bit of value - 1 into every lower
      /// bit, then adding one. Example: 5 becomes 4 (100b), the shifts turn that into 7 (111b), and
      /// the result is 8. An exact power such as 8 becomes 7 and then 8 again, so powers of two
      /// come back unchanged. An input of 1 gives 1. An input of 0 becomes -1 with all bits set and
      /// wraps back to 0. Inputs above 2^30 have no Int32 power of two to reach and wrap to a
      /// negative result.
      /// </summary>
      public static int GetNextPowerOfTwo(int value) {
        value--;
        value |= value >> 1;
        value |= value >> 2;
        value |= value >> 4;
        value |= value >> 8;
        value |= value >> 16;
        return ++value;
      }
    }

    /// <summary>
    /// Growable native list of ActiveEntry values plus a reverse map from each entry's Index to its
    /// slot, which lets Remove find and replace an entry in constant time. Slots [0, CountUnsorted)
    /// form the unsorted part. Slots [CountUnsorted, Count) hold entries appended with sorted set
    /// to true, and AssertSortedEntriesCount accordingly counts sorted entries as Count -
    /// CountUnsorted. Both buffers are kept as Int64 addresses at fixed offsets, so the struct
    /// stays 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct ActiveEntryList {
      public const int SIZE = 32;

      [FieldOffset(0)] public int Capacity;
      [FieldOffset(4)] public int Count;
      [FieldOffset(8)] public int CountUnsorted;
      /// <summary>
      /// Keeps the two address fields on 8-byte offsets.
      /// </summary>
      [FieldOffset(12)] private Int32 _padding;
      [FieldOffset(16)] private Int64 _entriesAddr;
      [FieldOffset(24)] private Int64 _indexLookupAddr;

      public unsafe ActiveEntry* Entries { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (ActiveEntry*)_entriesAddr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _entriesAddr = (Int64)value; }
      /// <summary>
      /// Indexed by ActiveEntry.Index, not by slot, and holds the slot where that entry currently
      /// sits. It is allocated with Capacity ints, so every Index written here must be below
      /// Capacity.
      /// </summary>
      private unsafe Int32* IndexLookup { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Int32*)_indexLookupAddr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _indexLookupAddr = (Int64)value; }

      [Conditional("DEBUG")]
      public void AssertCountInRange() {
      }

      /// <summary>
      /// Returns both buffers to the allocator that created them and zeroes Capacity, so a later
      /// ResetAndEnsureCapacity sees no buffers and allocates afresh. Calling it again finds both
      /// addresses zero and only resets the counts.
      /// </summary>
      public unsafe void Free(NativeAllocator allocator) {
        if (_entriesAddr != 0) {
          allocator.Free((void*)_entriesAddr);
          _entriesAddr = 0;
        }
        if (_indexLookupAddr != 0) {
          allocator.Free((void*)_indexLookupAddr);
          _indexLookupAddr = 0;
        }
        Count = 0;
        CountUnsorted = 0;
        Capacity = 0;
      }

      /// <summary>
      /// Removes the entry whose Index is entryIndex by moving the last entry into its slot and
      /// repointing that entry's lookup. The removed entry's own lookup value is left in place.
      /// With Count 5 and CountUnsorted 2, removing slot 3 gives Count 4: slot 3 takes the old slot
      /// 4, and CountUnsorted becomes min(3 + 1, 4) = 4. Removing slot 1 instead moves the sorted
      /// tail's last entry into the prefix and keeps CountUnsorted at min(2, 4) = 2.
      /// </summary>
      public unsafe void Remove(Int32 entryIndex) {
        --Count;
        var entries = Entries;
        var lookup = IndexLookup;
        var at = lookup[entryIndex];
        // When the removed entry already sat in the last slot, nothing moves.
        if (at < Count) {
          var last = entries[Count];
          entries[at] = last;
          lookup[last.Index] = at;
        }
        CountUnsorted = at >= CountUnsorted ? Math.Min(at + 1, Count) : Math.Min(CountUnsorted, Count);
      }

      /// <summary>
      /// Appends without a capacity check, so the caller must have sized the list first, and
      /// entry.Index must be below Capacity for the lookup write. An unsorted add (the default)
      /// marks every current slot as unsorted by setting CountUnsorted to the new Count. A sorted
      /// add leaves CountUnsorted alone, which extends the sorted tail.
      /// </summary>
      public unsafe void Add(ActiveEntry entry, Boolean sorted = false) {
        Entries[Count] = entry;
        IndexLookup[entry.Index] = Count;
        Count++;
        if (!sorted) {
          CountUnsorted = Count;
        }
      }

      /// <summary>
      /// Makes this list mirror from. When from has entries, ResetAndEnsureCapacity reallocates
      /// only if this list is too small, then from-&gt;Count entries and the first from-&gt;Count
      /// lookup ints are copied. An empty source skips the copy and keeps the existing buffers.
      /// Count and CountUnsorted are taken from from in both cases.
      /// </summary>
      public unsafe void CopyFrom(NativeAllocator allocator, ActiveEntryList* from) {
        if (from->Count > 0) {
          ResetAndEnsureCapacity(allocator, from->Count);
          NativeUtils.Copy(Entries, from->Entries, sizeof(ActiveEntry) * from->Count);
          NativeUtils.Copy(IndexLookup, from->IndexLookup, sizeof(Int32) * from->Count);
        }
        Count = from->Count;
        CountUnsorted = from->CountUnsorted;
      }

      /// <summary>
      /// Appends all of from's entries after the current ones. When the combined count exceeds
      /// Capacity, or either buffer is missing, it allocates twice the combined count, copies the
      /// current Count entries and lookup ints across, and frees the old blocks. For Count 3 plus 4
      /// incoming entries, Capacity becomes 14, which is not rounded to a power of two as in
      /// ResetAndEnsureCapacity. from's lookup ints are copied into positions starting at the old
      /// Count.
      /// </summary>
      public unsafe void AddRange(NativeAllocator allocator, ActiveEntryList* from) {
        if (from->Count > 0) {
          var entries = Entries;
          var lookup = IndexLookup;
          var startAt = Count;
          var newCapacity = Count + from->Count;
          if (Capacity < newCapacity || (IntPtr)entries == 0 || (IntPtr)lookup == 0) {
            Capacity = newCapacity << 1;
            var newEntries = (ActiveEntry*)allocator.AllocAndClear(sizeof(ActiveEntry) * Capacity);
            var newLookup = (Int32*)allocator.AllocAndClear(sizeof(Int32) * Capacity);
            if ((IntPtr)entries != 0) {
              NativeUtils.Copy(newEntries, entries, sizeof(ActiveEntry) * Count);
              allocator.Free(entries);
            }
            if ((IntPtr)lookup != 0) {
              NativeUtils.Copy(newLookup, lookup, sizeof(Int32) * Count);
              allocator.Free(lookup);
            }
            entries = newEntries;
            lookup = newLookup;
            Entries = entries;
            IndexLookup = lookup;
          }
          NativeUtils.Copy(entries + startAt, from->Entries, sizeof(ActiveEntry) * from->Count);
          NativeUtils.Copy(lookup + startAt, from->IndexLookup, sizeof(Int32) * from->Count);
          // Must run before Count grows because it uses the old Count. The current entries join
          // the unsorted prefix ahead of from's unsorted part. With Count 3, and from holding 4
          // entries with CountUnsorted 1, CountUnsorted becomes 4 and Count becomes 7, leaving
          // from's 3 sorted entries as the tail.
          CountUnsorted = Count + from->CountUnsorted;
          Count += from->Count;
        }
      }

      /// <summary>
      /// Empties the list and guarantees room for capacity entries. Growing discards the old
      /// contents rather than copying them, since the counts are zeroed anyway. It also rounds the
      /// size up to a power of two, so a request for 100 allocates 128 zeroed slots in each buffer.
      /// If the current buffers are large enough they are kept, and only the counts drop to zero.
      /// </summary>
      public unsafe void ResetAndEnsureCapacity(NativeAllocator allocator, Int32 capacity) {
        if (Capacity < capacity || _entriesAddr == 0 || _indexLookupAddr == 0) {
          if ((IntPtr)Entries != 0) {
            allocator.Free(Entries);
            Entries = null;
          }
          if ((IntPtr)IndexLookup != 0) {
            allocator.Free(IndexLookup);
            IndexLookup = null;
          }
          Capacity = Utils.GetNextPowerOfTwo(capacity);
          IndexLookup = (Int32*)allocator.AllocAndClear(sizeof(Int32) * Capacity);
          Entries = (ActiveEntry*)allocator.AllocAndClear(sizeof(ActiveEntry) * Capacity);
        }
        ResetCount();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetCount() {
        Count = 0;
        CountUnsorted = 0;
      }
    }

    /// <summary>
    /// Set of ActiveEntryLists keyed by ascending stabbing numbers: StabbingNumbers[i] is the key
    /// of Lists[i], and Stab binary-searches those keys. Capacity lists are allocated and each owns
    /// its own buffers. Count is how many of them GetNextEntryList has handed out since the last
    /// reset.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct StabbingList {
      public const int SIZE = 32;

      [FieldOffset(0)] public Int32 Capacity;
      [FieldOffset(4)] public Int32 Count;
      [FieldOffset(8)] public Int32 EntriesCount;
      [FieldOffset(12)] public Int32 EntriesPerList;
      [FieldOffset(16)] private Int64 _listsAddr;
      [FieldOffset(24)] private Int64 _stabbingNumbersAddr;

      public unsafe ActiveEntryList* Lists { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (ActiveEntryList*)_listsAddr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _listsAddr = (Int64)value; }
      public unsafe Int32* StabbingNumbers { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Int32*)_stabbingNumbersAddr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _stabbingNumbersAddr = (Int64)value; }

      /// <summary>
      /// Frees every one of the Capacity lists, not just the first Count, because
      /// ResetAndEnsureCapacity gives each allocated list its own buffers. It then frees the two
      /// arrays and zeroes all counters. Capacity must still describe the lists array when this
      /// runs.
      /// </summary>
      public unsafe void Free(NativeAllocator allocator) {
        if (_listsAddr != 0) {
          var lists = Lists;
          for (Int32 i = 0; i < Capacity; ++i) {
            lists[i].Free(allocator);
          }
          allocator.Free(lists);
          _listsAddr = 0;
        }
        if (_stabbingNumbersAddr != 0) {
          allocator.Free(StabbingNumbers);
          _stabbingNumbersAddr = 0;
        }
        Capacity = 0;
        Count = 0;
        EntriesCount = 0;
        EntriesPerList = 0;
      }

      [Conditional("DEBUG")]
      public unsafe void AssertCountInRange() {
        var lists = Lists;
        for (Int32 i = 0; i < Count; ++i) {
          lists[i].AssertCountInRange();
        }
      }

      [Conditional("DEBUG")]
      public unsafe void AssertSortedEntriesCount(Int32 targetCount) {
        var entries = 0;
        var lists = Lists;
        for (Int32 i = 0; i < Count; ++i) {
          entries += lists[i].Count - lists[i].CountUnsorted;
        }
      }

      /// <summary>
      /// Hands out the next pre-allocated list and records its key, with no bounds check, so Count
      /// must be below Capacity. Keys have to be pushed in ascending order because Stab
      /// binary-searches them. Right after ResetAndEnsureCapacity the returned list is empty.
      /// </summary>
      public unsafe ActiveEntryList* GetNextEntryList(Int32 stabbingNumber) {
        StabbingNumbers[Count] = stabbingNumber;
        return Lists + Count++;
      }

      /// <summary>
      /// Returns the index of the last list whose stabbing number is less than or equal to
      /// stabbingPoint, or -1 when the point lies before the first key. The loop can finish with
      /// max below min, so the final comparison against stabbingNumbers[min] chooses between min
      /// and the slot before it. With keys 0, 10, 20, 30: point 15 ends at min 2 and returns 1.
      /// Point 20 ends at min 3 and returns 2. Point -5 ends at min 0 and returns -1.
      /// </summary>
      public unsafe Int32 Stab(Int32 stabbingPoint) {
        var min = 0;
        var max = Count - 1;
        var stabbingNumbers = StabbingNumbers;
        while (min < max) {
          var mid = (min + max) / 2;
          if (stabbingPoint < stabbingNumbers[mid]) {
            max = mid - 1;
          } else {
            min = mid + 1;
          }
        }
        return stabbingPoint < stabbingNumbers[min] ? min - 1 : min;
      }
      
      /// <summary>
      /// Ensures at least capacity lists, each with room for listCapacity entries, and empties all
      /// of them. When growing, it first frees every old list's buffers, then allocates zeroed
      /// arrays sized to the next power of two using the same bit smearing as
      /// Utils.GetNextPowerOfTwo, so 5 lists become 8. The zeroed lists have no buffers, so the
      /// loop that follows allocates them. Existing lists keep their buffers when those are large
      /// enough. The locals are written back to Lists and StabbingNumbers only at the end, after
      /// the old arrays are released.
      /// </summary>
      public unsafe void ResetAndEnsureCapacity(NativeAllocator allocator, Int32 capacity, Int32 listCapacity) {
        var lists = Lists;
        var stabbingNumbers = StabbingNumbers;
        if (Capacity < capacity || _listsAddr == 0 || _stabbingNumbersAddr == 0) {
          if (_listsAddr != 0) {
            for (var i = 0; i < Capacity; ++i) {
              lists[i].Free(allocator);
            }
            allocator.Free(lists);
            _listsAddr = 0;
          }
          if ((IntPtr)stabbingNumbers != 0) {
            allocator.Free(stabbingNumbers);
            stabbingNumbers = null;
          }
          Capacity = capacity - 1;
          Capacity |= Capacity >> 1;
          Capacity |= Capacity >> 2;
          Capacity |= Capacity >> 4;
          Capacity |= Capacity >> 8;
          Capacity |= Capacity >> 16;
          ++Capacity;
          lists = (ActiveEntryList*)allocator.AllocAndClear(sizeof(ActiveEntryList) * Capacity);
          stabbingNumbers = (Int32*)allocator.AllocAndClear(sizeof(Int32) * Capacity);
        }
        for (Int32 i = 0; i < Capacity; ++i) {
          lists[i].ResetAndEnsureCapacity(allocator, listCapacity);
        }
        Count = 0;
        EntriesCount = 0;
        EntriesPerList = 0;
        Lists = lists;
        StabbingNumbers = stabbingNumbers;
      }
    }

    /// <summary>
    /// Two flat arrays of Radix.EndPoint, one for dynamic entries and one for static entries, each
    /// filled two slots per entry. Slot 2i holds entry i's min end point and slot 2i + 1 its max.
    /// Capacities are counted in end points, so a caller expecting n entries must reserve 2n,
    /// because inserts do not check bounds. GetEndPoints and GetStaticEndPoints report end points,
    /// which is twice the entry count.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct BucketEndPointData {
      public const int SIZE = 32;
      private const int OFFSET_INT64 = 16;

      [FieldOffset(0)] private Int32 _entriesCount;
      [FieldOffset(4)] private Int32 _endPointsCapacity;
      [FieldOffset(8)] private Int32 _staticEntriesCount;
      [FieldOffset(12)] private Int32 _staticEndPointsCapacity;
      [FieldOffset(16)] private Int64 _endPointsAddr;
      [FieldOffset(24)] private Int64 _staticEndPointsAddr;

      public readonly Int32 EntriesCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entriesCount; }
      public readonly Int32 StaticEntriesCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _staticEntriesCount; }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe Radix.EndPoint* GetEndPoints(out Int32 count) {
        count = _entriesCount * 2;
        return (Radix.EndPoint*)_endPointsAddr;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe Radix.EndPoint* GetStaticEndPoints(out Int32 count) {
        count = _staticEntriesCount * 2;
        return (Radix.EndPoint*)_staticEndPointsAddr;
      }

      /// <summary>
      /// Reserves capacity end points, not entries. It reallocates a zeroed block without copying
      /// when the current one is smaller or absent, and resets the entry count in every case.
      /// Unlike the list types, the size is used as given, with no power-of-two rounding.
      /// </summary>
      public unsafe void ResetAndEnsureEndPointsCapacity(NativeAllocator allocator, Int32 capacity) {
        if (_endPointsCapacity < capacity || _endPointsAddr == 0) {
          if (_endPointsAddr != 0) {
            allocator.Free((void*)_endPointsAddr);
          }
          _endPointsCapacity = capacity;
          _endPointsAddr = (Int64)allocator.AllocAndClear(sizeof(Radix.EndPoint) * _endPointsCapacity);
        }
        _entriesCount = 0;
      }

      /// <summary>
      /// Same as the dynamic version, applied to the static array and its separate count and
      /// capacity.
      /// </summary>
      public unsafe void ResetAndEnsureStaticEndPointsCapacity(NativeAllocator allocator, Int32 capacity) {
        if (_staticEndPointsCapacity < capacity || _staticEndPointsAddr == 0) {
          if (_staticEndPointsAddr != 0) {
            allocator.Free((void*)_staticEndPointsAddr);
          }
          _staticEndPointsCapacity = capacity;
          _staticEndPointsAddr = (Int64)allocator.AllocAndClear(sizeof(Radix.EndPoint) * _staticEndPointsCapacity);
        }
        _staticEntriesCount = 0;
      }

      /// <summary>
      /// Reserves a slot pair with Interlocked.Increment, so concurrent callers each get a distinct
      /// pair. The first call moves the count from 0 to 1 and writes slots 0 and 1; the next writes
      /// slots 2 and 3. The count rises before the two writes land, so readers must wait until
      /// every inserting task has finished.
      /// </summary>
      public unsafe void InsertEndPoints(Radix.EndPoint min, Radix.EndPoint max) {
        var insertAt = (Interlocked.Increment(ref _entriesCount) - 1) * 2;
        var list = (Radix.EndPoint*)_endPointsAddr;
        list[insertAt] = min;
        list[insertAt + 1] = max;
      }

      /// <summary>
      /// Uses a plain increment instead of an Interlocked one, so static end points have to be
      /// inserted from one thread at a time.
      /// </summary>
      public unsafe void InsertStaticEndPoints(Radix.EndPoint min, Radix.EndPoint max) {
        var insertAt = (++_staticEntriesCount - 1) * 2;
        var list = (Radix.EndPoint*)_staticEndPointsAddr;
        list[insertAt] = min;
        list[insertAt + 1] = max;
      }

      /// <summary>
      /// Releases both arrays and zeroes their counts and capacities, so the next ResetAndEnsure
      /// call reallocates.
      /// </summary>
      public unsafe void Free(NativeAllocator allocator) {
        if (_endPointsAddr != 0) {
          allocator.Free((void*)_endPointsAddr);
          _endPointsAddr = 0;
        }
        _entriesCount = 0;
        _endPointsCapacity = 0;

        if (_staticEndPointsAddr != 0) {
          allocator.Free((void*)_staticEndPointsAddr);
          _staticEndPointsAddr = 0;
        }
        _staticEntriesCount = 0;
        _staticEndPointsCapacity = 0;
      }
    }

    /// <summary>
    /// Sixteen-byte record made of a flag word, a static collider index, and an eight-byte field at
    /// offset 8 that is read either as MapGuid or as Entity.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CollisionCallbackInfo {
      [Flags]
      public enum Flags {
        IsActive = 1 << 0,
        IsStatic = 1 << 1,
        IsTrigger = 1 << 2,
        /// <summary>
        /// A two-bit combination, so testing it requires both IsTrigger and IsStatic to be set.
        /// </summary>
        IsStaticTrigger = IsTrigger | IsStatic
      }

      public const int SIZE = 16;

      [FieldOffset(0)]
      private Flags _flags;
      [FieldOffset(4)]
      public Int32 StaticColliderIndex;
      /// <summary>
      /// MapGuid and Entity share offset 8, so writing one overwrites the other.
      /// </summary>
      [FieldOffset(8), Core.FieldOverlap(8)]
      public AssetGuid MapGuid;
      [FieldOffset(8), Core.FieldOverlap(8)]
      public EntityRef Entity;

      public Boolean IsActive {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (_flags & Flags.IsActive) == Flags.IsActive;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _flags = value ? _flags | Flags.IsActive : _flags & ~Flags.IsActive;
      }

      public Boolean IsStatic {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (_flags & Flags.IsStatic) == Flags.IsStatic;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _flags = value ? _flags | Flags.IsStatic : _flags & ~Flags.IsStatic;
      }

      /// <summary>
      /// Setting this to false clears both bits, so it also turns IsStatic off. With IsActive and
      /// IsStatic set (value 3), assigning false leaves 3 &amp; ~6 = 1, which is only IsActive.
      /// </summary>
      public Boolean IsStaticTrigger {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (_flags & Flags.IsStaticTrigger) == Flags.IsStaticTrigger;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _flags = value ? _flags | Flags.IsStaticTrigger : _flags & ~Flags.IsStaticTrigger;
      }
    }

    /// <summary>
    /// Immutable bucketing parameters derived from a map: the world size, half of it as an offset,
    /// the width of one bucket along the bucketing axis, and the two axis choices. The raw fields
    /// are in the same units as FP.RawValue, so GetBucketForPoint can add them to coordinates
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal readonly struct MapPhysicsData {

      public const int SIZE = 56;

      [FieldOffset(0)] public readonly QBoolean BucketOnX;
      [FieldOffset(4)] public readonly QBoolean SortOnX;
      private const int INT32_OFFSET = 8;
      [FieldOffset(8)] public readonly Int32 BucketCount;
      [FieldOffset(12)] public readonly Int32 BucketSubdivisions;
      private const int INT64_OFFSET = 16;
      [FieldOffset(16)] public readonly Int64 WorldSizeRaw;
      [FieldOffset(24)] public readonly Int64 WorldOffsetRaw;
      [FieldOffset(32)] public readonly Int64 BucketsSizeRaw;
      /// <summary>
      /// Keeps CurrentMap at offset 48 so that the struct ends at 56 bytes.
      /// </summary>
      [FieldOffset(40)] private readonly Int64 _padding;
      [FieldOffset(48)] public readonly AssetRef<Map> CurrentMap;

      /// <summary>
      /// default(MapPhysicsData) skips both constructors and leaves WorldSizeRaw at zero, so it
      /// reports invalid. The map constructor yields a positive size only for a positive
      /// map.WorldSize.
      /// </summary>
      public Boolean IsValid => WorldSizeRaw > 0;

      /// <summary>
      /// Fallback layout with one bucket spanning the whole world. With an offset of 65536 and a
      /// bucket width of 131072, any raw coordinate in [-65536, 65536) maps to bucket 0.
      /// </summary>
      public MapPhysicsData() {
        CurrentMap = default;
        BucketCount = 1;
        BucketSubdivisions = 1;
        WorldSizeRaw = 131072;
        WorldOffsetRaw = WorldSizeRaw / 2;
        BucketsSizeRaw = WorldSizeRaw;
        BucketOnX = true;
        SortOnX = false;
        _padding = 0;
      }

      /// <summary>
      /// Multiplies map.WorldSize by 65536 into the raw units that GetBucketForPoint adds to
      /// FP.RawValue, then splits the result evenly into BucketsCount buckets by integer division,
      /// so BucketsCount must be above zero. Subdivisions below 1 are raised to 1. For WorldSize 64
      /// and 4 buckets: WorldSizeRaw is 4194304, the offset 2097152, and the bucket width 1048576.
      /// </summary>
      public MapPhysicsData(Map map) {
        CurrentMap = map;
        BucketCount = map.BucketsCount;
        BucketSubdivisions = Math.Max(1, map.BucketsSubdivisions);
        WorldSizeRaw = map.WorldSize * 65536;
        WorldOffsetRaw = WorldSizeRaw / 2;
        BucketsSizeRaw = WorldSizeRaw / BucketCount;
        BucketOnX = map.BucketingAxis == BucketAxis.X;
        SortOnX = map.SortingAxis == SortAxis.X;
        _padding = 0;
      }

      /// <summary>
      /// Shifts the coordinate on the bucketing axis by half the world size, then divides by the
      /// bucket width. With the 64-wide, 4-bucket map, raw X 0 gives 2097152 / 1048576 = 2, and raw
      /// X -2097152 gives 0. The result is not clamped: points past either edge give indices below
      /// 0 or at or above BucketCount. C# division truncates toward zero, though, so points less
      /// than one bucket beyond the low edge still land in 0. When bucketing is not on X, this 2D
      /// overload uses Y.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe Int32 GetBucketForPoint(FPVector2* point) {
        return (Int32)(BucketOnX
          ? (WorldOffsetRaw + point->X.RawValue) / BucketsSizeRaw
          : (WorldOffsetRaw + point->Y.RawValue) / BucketsSizeRaw);
      }

      /// <summary>
      /// Same computation for 3D, where the non-X bucketing axis is Z rather than Y.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe Int32 GetBucketForPoint(FPVector3* point) {
        return (Int32)(BucketOnX
          ? (WorldOffsetRaw + point->X.RawValue) / BucketsSizeRaw
          : (WorldOffsetRaw + point->Z.RawValue) / BucketsSizeRaw);
      }
    }

    /// <remarks>
    /// The 'Resolved' struct needs to be marked as public because its members are marked as public.
    /// </remarks>
    [StructLayout(LayoutKind.Explicit)]
    public struct StaticCollidersState {
      /// <summary>
      /// Frame-heap bitset with one bit per static collider of the tracked map. A set bit means
      /// disabled, so freshly zeroed memory means every collider is enabled. The buffer is
      /// referenced through a heap Ptr and converted through IFrameHeap on each access. Resolved
      /// instead packages a raw pointer and count. Counts and word capacity are UInt16 values, so
      /// they have to fit in 16 bits.
      /// </summary>
      public const int SIZE = 16;
      /// <summary>
      /// 8 bytes times 8 bits gives 64 colliders per word, so collider 70 lives in word 1, bit 6.
      /// </summary>
      private const int STATIC_COLLIDERS_PER_WORD = sizeof(UInt64) * 8;

      [FieldOffset(0)] private UInt16 _disabledStateCollidersCount;
      [FieldOffset(2)] private UInt16 _disabledStateWordCapacity;
      [FieldOffset(4)] [FramePrinter.PtrBuffer(typeof(UInt64), nameof(_disabledStateWordCapacity))]
      private Ptr _disabledState;
      [FieldOffset(8)] private AssetRef<Map> _trackedMap;

      private readonly Int32 _disabledStateWordCount {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => GetWordCount(_disabledStateCollidersCount);
      }
      public readonly AssetRef<Map> TrackedMap { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _trackedMap; 
      }
      public readonly Int32 StaticCollidersCount { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _disabledStateCollidersCount;
      }
      public readonly Int32 StaticCollidersCapacity { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _disabledStateWordCapacity * STATIC_COLLIDERS_PER_WORD;
      }

      /// <summary>
      /// Ceiling division: 130 colliders need (130 + 63) / 64 = 3 words, 64 colliders need 1 word,
      /// and 0 need 0.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private static Int32 GetWordCount(Int32 collidersCount) => (collidersCount + STATIC_COLLIDERS_PER_WORD - 1) / STATIC_COLLIDERS_PER_WORD;

      /// <summary>
      /// The order matters. Reset clears all bits and forgets the tracked map,
      /// EnsureStaticColliderCapacity then sizes the buffer, and only afterwards is the new map
      /// stored, because Reset would otherwise wipe it. Every collider of the new map starts
      /// enabled.
      /// </summary>
      public void ResetAndEnsureStaticColliderCapacity(IFrameHeap heap, AssetRef<Map> map, Int32 staticCollidersCount) {
        Reset(heap);
        EnsureStaticColliderCapacity(heap, staticCollidersCount);
        _trackedMap = map;
      }

      /// <summary>
      /// Zeroes every allocated word, not only the words in use, which re-enables all colliders.
      /// The allocation is kept; only the count and the tracked map are dropped.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe void Reset(IFrameHeap heap) {
        if (_disabledState != Ptr.Null) {
          NativeUtils.Clear(heap.Void(_disabledState), sizeof(UInt64) * _disabledStateWordCapacity);
        }
        _trackedMap = default;
        _disabledStateCollidersCount = 0;
      }

      /// <summary>
      /// Grows the bitset to hold staticCollidersCount bits, rounding the word count up to a power
      /// of two. For example, 130 colliders need 3 words, so 4 are allocated and
      /// StaticCollidersCapacity becomes 256. Old words are copied only when some colliders were
      /// tracked, and the old block is then freed, so any Resolved taken earlier points at released
      /// memory and must be fetched again. The count is set even when no growth happens, so a
      /// smaller value shrinks it.
      /// </summary>
      public unsafe void EnsureStaticColliderCapacity(IFrameHeap heap, Int32 staticCollidersCount) {
        var wordCount = GetWordCount(staticCollidersCount);
        if (wordCount > _disabledStateWordCapacity) {
          var wordCapacity = (UInt16)Utils.GetNextPowerOfTwo(wordCount);
          var newState = heap.AllocateAndClear(sizeof(UInt64) * wordCapacity);
          if (_disabledState != Ptr.Null) {
            if (_disabledStateCollidersCount > 0) {
              var arrDisabledState = heap.Void<UInt64>(_disabledState);
              NativeUtils.Copy(newState, arrDisabledState, sizeof(UInt64) * _disabledStateWordCapacity);
            }
            heap.Free(_disabledState);
            _disabledState = Ptr.Null;
          }
          _disabledStateWordCapacity = wordCapacity;
          _disabledState = heap.Void(newState);
        }
        _disabledStateCollidersCount = (UInt16)staticCollidersCount;
      }

      /// <summary>
      /// Snapshots the raw address and the current count. With no buffer allocated it returns
      /// default, whose count of zero makes every checked lookup on it throw.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe Resolved GetResolvedStaticColliderState(IFrameHeap heap) {
        if (_disabledState.Offset != 0) {
          return new Resolved(heap.Void<UInt64>(_disabledState), _disabledStateCollidersCount);
        } else {
          return default;
        }
      }

      /// <summary>
      /// Casting the index to UInt32 turns any negative value into a huge one, so one comparison
      /// rejects both negatives and indices at or past the count. The exception message names the
      /// tracked map.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe Boolean IsStaticColliderEnabled(IFrameHeap heap, Int32 staticColliderIndex) {
        if ((UInt32)staticColliderIndex >= _disabledStateCollidersCount) {
          throw new IndexOutOfRangeException($"Static Collider Index '{ staticColliderIndex }' is out of the valid range for tracked map [{ _trackedMap.ToString() }]: [0, { _disabledStateCollidersCount })");
        }
        return Resolved.IsStaticColliderEnabledUnchecked(heap.Void<UInt64>(_disabledState), staticColliderIndex);
      }

      public unsafe void SetStaticColliderEnabled(IFrameHeap heap, Int32 staticColliderIndex, Boolean enabled) {
        if ((UInt32)staticColliderIndex >= _disabledStateCollidersCount) {
          throw new IndexOutOfRangeException($"Static Collider Index '{ staticColliderIndex }' is out of the valid range for tracked map [{ _trackedMap.ToString() }]: [0, { _disabledStateCollidersCount })");
        }
        Resolved.SetStaticColliderEnabledUnchecked(heap.Void<UInt64>(_disabledState), staticColliderIndex, enabled);
      }

      /// <summary>
      /// Releases the heap block and zeroes every field, so the next
      /// ResetAndEnsureStaticColliderCapacity allocates from scratch.
      /// </summary>
      public void Free(IFrameHeap heap) {
        if (_disabledState != Ptr.Null) {
          heap.Free(_disabledState);
          _disabledState = Ptr.Null;
        }
        _disabledStateWordCapacity = 0;
        _disabledStateCollidersCount = 0;
        _trackedMap = default;
      }

      /// <summary>
      /// Mixes the count, capacity, Ptr and tracked map using the multiply-by-31 pattern. It hashes
      /// the Ptr itself, not the bits behind it, so enabling or disabling a collider leaves the
      /// hash unchanged.
      /// </summary>
      public readonly override Int32 GetHashCode() {
        unchecked {
          var hash = 151;
          hash = hash * 31 + _disabledStateCollidersCount;
          hash = hash * 31 + _disabledStateWordCapacity;
          hash = hash * 31 + _disabledState.GetHashCode();
          hash = hash * 31 + _trackedMap.GetHashCode();
          return hash;
        }
      }

      /// <summary>
      /// Prints the disabled bits in rows of 64 and covers whole words, so bits past
      /// StaticCollidersCount in the last word appear too. When no colliders are tracked, nothing
      /// is printed under Disabled State.
      /// </summary>
      public static unsafe void Print(StaticCollidersState* state, FramePrinter printer) {
        printer.ScopeBegin();
        printer.AddLine($"Static Colliders State:");
        printer.ScopeBegin();
        printer.AddLine($"Colliders Count: { state->_disabledStateCollidersCount.ToString() }");
        printer.AddLine($"Word Capacity: { state->_disabledStateWordCapacity.ToString() }");
        printer.AddLine($"Disabled State:");
        printer.ScopeBegin();

        int wordCount = GetWordCount(state->_disabledStateCollidersCount);
        if (wordCount > 0) {
          UnmanagedUtils.PrintBytesBits((byte*)printer.Frame.Heap.Void<ulong>(state->_disabledState), wordCount * STATIC_COLLIDERS_PER_WORD, STATIC_COLLIDERS_PER_WORD, printer);
        }

        printer.ScopeEnd();
        printer.ScopeEnd();
        printer.ScopeEnd();
      }

      /// <summary>
      /// Raw pointer view of the bitset. It stays valid only while the heap block it came from is
      /// neither freed nor replaced by a grow. Its checked methods bound the index by the count
      /// captured at creation.
      /// </summary>
      [StructLayout(LayoutKind.Explicit)]
      public readonly struct Resolved {

        public const int SIZE = 16;

        [FieldOffset(0)] private readonly Int32 _disabledStateCollidersCount;
        [FieldOffset(4)] private readonly Int32 _padding;
        [FieldOffset(8)] private readonly Int64 _disabledStateAddr;

        internal unsafe Resolved(UInt64* state, Int32 collidersCount) {
          _disabledStateCollidersCount = collidersCount;
          _disabledStateAddr = (Int64)state;
          _padding = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe Boolean IsStaticColliderEnabled(Int32 staticColliderIndex) {
          if ((UInt32)staticColliderIndex >= _disabledStateCollidersCount) {
            throw new IndexOutOfRangeException($"Static Collider Index '{ staticColliderIndex }' is out of the valid range for tracked map: [0, { _disabledStateCollidersCount })");
          }
          return IsStaticColliderEnabledUnchecked((UInt64*)_disabledStateAddr, staticColliderIndex);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void SetStaticColliderEnabled(Int32 staticColliderIndex, Boolean enabled) {
          if ((UInt32)staticColliderIndex >= _disabledStateCollidersCount) {
            throw new IndexOutOfRangeException($"Static Collider Index '{ staticColliderIndex }' is out of the valid range for tracked map: [0, { _disabledStateCollidersCount })");
          }
          SetStaticColliderEnabledUnchecked((UInt64*)_disabledStateAddr, staticColliderIndex, enabled);
        }

        /// <summary>
        /// Locates collider i at word i / 64, bit i % 64; for collider 70 that is word 1 with mask
        /// 1 &lt;&lt; 6. It reports enabled when that bit is clear. There is no bounds check, so
        /// callers must validate the index first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static unsafe Boolean IsStaticColliderEnabledUnchecked(UInt64* buffer, Int32 staticColliderIndex) {
          var slot = buffer + staticColliderIndex / STATIC_COLLIDERS_PER_WORD;
          var mask = 1ul << staticColliderIndex % STATIC_COLLIDERS_PER_WORD;
          return (*slot & mask) == 0;
        }

        /// <summary>
        /// Enabling clears the bit and disabling sets it, keeping to the rule that a clear bit
        /// means enabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static unsafe void SetStaticColliderEnabledUnchecked(UInt64* buffer, Int32 staticColliderIndex, Boolean enabled) {
          var slot = buffer + staticColliderIndex / STATIC_COLLIDERS_PER_WORD;
          var mask = 1ul << staticColliderIndex % STATIC_COLLIDERS_PER_WORD;
          if (enabled) {
            *slot = *slot & ~mask;
          } else {
            *slot = *slot | mask;
          }
        }
      }
    }

    /// <summary>
    /// Untyped growable array of fixed-stride elements in native memory. Count and capacity are
    /// counted in elements, and element i starts i * stride bytes into the block. Copies of the
    /// struct point at the same block but each carries its own count, so adding through one copy
    /// does not update another copy's Count.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct UnsafeBuffer {
      public const Int32 SIZE = 24;
      private const Int32 BYTE_8_START_OFFSET = 16;

      /// <summary>
      /// Internal so the typed wrappers and iterators can read the fields directly without going
      /// through the properties.
      /// </summary>
      [FieldOffset(0)] internal Int32 _count;
      [FieldOffset(4)] internal Int32 _capacity;
      [FieldOffset(8)] internal Int32 _stride;
      [FieldOffset(12)] private Int32 _padding;
      [FieldOffset(BYTE_8_START_OFFSET)] private Int64 _bufferAddr;

      public Int32 Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _count; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _count = value; }
      public readonly Int32 Capacity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _capacity; }
      public readonly Int32 Stride { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _stride; }

      /// <summary>
      /// Chains with a stride of 0, which the main constructor rejects, so new UnsafeBuffer()
      /// throws ArgumentException. default(UnsafeBuffer) bypasses constructors and gives all-zero
      /// fields with no block.
      /// </summary>
      public UnsafeBuffer() : this(0, null, 0) { }

      /// <summary>
      /// Allocates up front only when both an allocator and a positive capacity are given.
      /// Otherwise the first EnsureCapacity or GetNextEntry allocates.
      /// </summary>
      public UnsafeBuffer(Int32 stride, NativeAllocator allocator = null, Int32 capacity = 0) {
        _padding = 0;
        if (stride <= 0) {
          throw new ArgumentException($"{nameof(UnsafeBuffer)} must be initialized with a stride greater than zero, but value is: {stride}.");
        }
        _stride = stride;
        _count = 0;
        _capacity = 0;
        _bufferAddr = 0;
        if (allocator != null && capacity > 0) {
          EnsureCapacity(allocator, capacity);
        }
      }

      [Conditional("DEBUG")]
      public void AssertStrideOfType<T>() where T : unmanaged {
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public readonly void* GetBuffer() {
        return (void*)_bufferAddr;
      }

      /// <summary>
      /// Grows if needed, then returns the slot at the old count and increments Count. A grow frees
      /// the old block, so pointers from earlier calls must not be used afterwards. The slot holds
      /// zeros when it is fresh memory, but after Reset it may still hold bytes from before.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetNextEntry(NativeAllocator allocator, out Int32 index) {
        EnsureCapacity(allocator, _count + 1);
        return GetNextEntryUnchecked(out index);
      }

      /// <summary>
      /// Skips the capacity check, so it is valid only when the caller has already ensured Count
      /// &lt; Capacity. The returned address is index * stride bytes into the block.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetNextEntryUnchecked(out Int32 index) {
        index = _count++;
        return (Byte*)_bufferAddr + index * _stride;
      }

      /// <summary>
      /// The iterator copies this struct, so it keeps the count and block address from the moment
      /// it was created.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Iterator<T> GetIterator<T>(Boolean reverseOrder = false) where T : unmanaged {
        return new Iterator<T>(this, reverseOrder);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Reset() {
        _count = 0;
      }

      /// <summary>
      /// Zeroes bytes without changing Count. With countOnly set, only the first Count elements are
      /// zeroed; otherwise the whole capacity is. Reset, by contrast, changes only the count.
      /// </summary>
      public void Clear(Boolean countOnly = false) {
        if (_bufferAddr != 0) {
          NativeUtils.Clear((void*)_bufferAddr, (countOnly ? _count : _capacity) * _stride);
        }
      }

      /// <summary>
      /// Grows to the next power of two at or above capacity. It copies the whole old capacity, not
      /// just Count elements, into a new zeroed block and frees the old one. Example: stride 12 and
      /// capacity 0, asked for 5, gives 8 slots of 96 bytes in total. A request at or below the
      /// current capacity changes nothing. The returned address changes after any grow.
      /// </summary>
      public void* EnsureCapacity(NativeAllocator allocator, Int32 capacity) {
        if (_capacity < (UInt32)capacity) {
          var oldCapacity = _capacity;
          var oldAddress = (Byte*)_bufferAddr;
          _capacity = Utils.GetNextPowerOfTwo(capacity);
          _bufferAddr = (Int64)allocator.AllocAndClear(_stride * _capacity);
          if ((IntPtr)oldAddress != 0) {
            NativeUtils.Copy((void*)_bufferAddr, oldAddress, _stride * oldCapacity);
            allocator.Free(oldAddress);
          }
        }
        return (void*)_bufferAddr;
      }

      /// <summary>
      /// Throws NullReferenceException when no block exists, and ArgumentOutOfRangeException for
      /// negative indices or indices at or past Count, thanks to the unsigned cast.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAt(Int32 index) {
        if (_bufferAddr == 0) {
          throw new NullReferenceException();
        }
        if ((UInt32)index >= _count) {
          throw new ArgumentOutOfRangeException();
        }
        RemoveAtUnchecked(index);
      }

      /// <summary>
      /// Preserves order by sliding the tail down one slot, then zeroes the slot that became free.
      /// With 4 elements, removing index 1 moves the elements at 2 and 3 to 1 and 2 and clears slot
      /// 3. Removing the last element only clears it. Move is used because the source and
      /// destination ranges overlap.
      /// </summary>
      internal void RemoveAtUnchecked(Int32 index) {
        var ptr = (Byte*)_bufferAddr;
        _count--;
        Byte* end = ptr + _stride * _count;
        if (index < _count) {
          Byte* at = ptr + index * _stride;
          Byte* next = at + _stride;
          Int32 len = _stride * (_count - index);
          NativeUtils.Move(at, next, len);
        }
        NativeUtils.Clear(end, _stride);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAtUnordered(Int32 index) {
        if (_bufferAddr == 0) {
          throw new NullReferenceException();
        }
        if ((UInt32)index >= _count) {
          throw new ArgumentOutOfRangeException();
        }
        RemoveAtUnorderedUnchecked(index);
      }

      /// <summary>
      /// Constant-time removal that fills the hole with the last element, so the order changes.
      /// With 4 elements, removing index 1 moves element 3 into slot 1 and clears slot 3.
      /// </summary>
      internal void RemoveAtUnorderedUnchecked(Int32 index) {
        var ptr = (Byte*)_bufferAddr;
        _count--;
        Byte* last = ptr + _stride * _count;
        if (index < _count) {
          Byte* at = ptr + index * _stride;
          NativeUtils.Move(at, last, _stride);
        }
        NativeUtils.Clear(last, _stride);
      }

      /// <summary>
      /// Also zeroes the stride, so the typed wrappers' IsInitialized reports false afterwards.
      /// </summary>
      public void Dispose(NativeAllocator allocator) {
        if (_bufferAddr != 0) {
          allocator.Free((void*)_bufferAddr);
        }
        _bufferAddr = 0;
        _count = 0;
        _capacity = 0;
        _stride = 0;
      }

      /// <summary>
      /// Walks a by-value copy of the buffer. Forward iteration starts at -1 and reverse iteration
      /// at Count, and MoveNext steps before it tests. The first call therefore lands on index 0 or
      /// Count - 1, and an empty buffer yields nothing in either direction.
      /// </summary>
      public struct Iterator<T> : IEnumerator<T> where T : unmanaged {
        private readonly UnsafeBuffer _buffer;
        private Int32 _curIndex;
        private readonly SByte _inc;

        internal Iterator(UnsafeBuffer buffer, Boolean reverseOrder) {
          _buffer = buffer;
          if (reverseOrder) {
            _inc = -1;
            _curIndex = buffer._count;
          } else {
            _inc = +1;
            _curIndex = -1;
          }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean MoveNext() {
          _curIndex += _inc;
          return _curIndex >= 0 && _curIndex < _buffer._count;
        }

        public void Reset() {
          if (_inc == +1) {
            _curIndex = -1;
          } else {
            _curIndex = _buffer._count;
          }
        }

        /// <summary>
        /// Indexes in steps of sizeof(T), not the stored stride, so T must be the type the buffer
        /// was created for.
        /// </summary>
        public readonly T* CurrentUnsafe { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (T*)_buffer._bufferAddr + _curIndex; }
        public readonly T Current { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => *CurrentUnsafe; }
        public readonly Int32 CurrentIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _curIndex; }
        Object IEnumerator.Current => Current;
        
        public void Dispose() {
        }
      }
    }

    /// <summary>
    /// Typed face over UnsafeBuffer with the stride fixed at sizeof(T). It adds no state of its
    /// own, so its SIZE equals the untyped SIZE.
    /// </summary>
    internal unsafe struct UnsafeBuffer<T> where T : unmanaged {
      public const Int32 SIZE = UnsafeBuffer.SIZE;

      internal UnsafeBuffer _buffer;

      public Int32 Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _buffer._count; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _buffer.Count = value; }
      public readonly Int32 Capacity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _buffer._capacity; }
      public readonly Int32 Stride { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _buffer._stride; }

      public UnsafeBuffer(NativeAllocator allocator = null, Int32 capacity = 0) {
        _buffer = new UnsafeBuffer(sizeof(T), allocator, capacity);
      }


      [Conditional("DEBUG")]
      public void AssertBufferInitialized() {
      }

      /// <summary>
      /// default(UnsafeBuffer&lt;T&gt;) has stride 0 and fails this test, as does a buffer after
      /// Dispose. A buffer built through the constructor passes.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsInitialized() {
        return _buffer._stride == sizeof(T);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetBuffer() => (T*)_buffer.GetBuffer();

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetBuffer(out int count) {
        count = _buffer._count;
        return (T*)_buffer.GetBuffer();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetNextEntry(NativeAllocator allocator, out Int32 index) => (T*)_buffer.GetNextEntry(allocator, out index);

      /// <summary>
      /// Writes without growing, so the caller must already have reserved room, for example through
      /// EnsureCapacity.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void AddUnchecked(T entry) {
        var ptr = (T*)_buffer.GetNextEntryUnchecked(out _);
        *ptr = entry;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Add(NativeAllocator allocator, T entry) {
        var ptr = (T*)_buffer.GetNextEntry(allocator, out _);
        *ptr = entry;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public UnsafeBuffer.Iterator<T> GetIterator(Boolean reverseOrder = false) {
        return _buffer.GetIterator<T>(reverseOrder);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Reset() {
        _buffer.Reset();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Clear(Boolean countOnly = false) => _buffer.Clear(countOnly);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* EnsureCapacity(NativeAllocator allocator, Int32 capacity) => (T*)_buffer.EnsureCapacity(allocator, capacity);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAt(Int32 index) => _buffer.RemoveAt(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnchecked(Int32 index) => _buffer.RemoveAtUnchecked(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAtUnordered(Int32 index) => _buffer.RemoveAtUnordered(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnorderedUnchecked(Int32 index) => _buffer.RemoveAtUnorderedUnchecked(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Dispose(NativeAllocator allocator) => _buffer.Dispose(allocator);
    }

    /// <summary>
    /// Same container storing T* values in IntPtr-sized slots. Dispose frees only the slot array,
    /// not the data the pointers refer to.
    /// </summary>
    internal unsafe struct UnsafePointerBuffer<T> where T : unmanaged {
      public const Int32 SIZE = UnsafeBuffer.SIZE;

      internal UnsafeBuffer _buffer;

      public Int32 Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => _buffer._count; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _buffer.Count = value; }
      public readonly Int32 Capacity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _buffer._capacity; }
      public readonly Int32 Stride { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _buffer._stride; }

      public UnsafePointerBuffer(NativeAllocator allocator = null, Int32 capacity = 0) {
        _buffer = new UnsafeBuffer(sizeof(IntPtr), allocator, capacity);
      }


      [Conditional("DEBUG")]
      public void AssertBufferInitialized() {
      }

      /// <summary>
      /// Compares against sizeof(T*), which equals the sizeof(IntPtr) stride set by the
      /// constructor, so default or disposed buffers fail.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsInitialized() {
        return _buffer._stride == sizeof(T*);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** GetBuffer() => (T**)_buffer.GetBuffer();

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** GetBuffer(out int count) {
        count = _buffer._count;
        return (T**)_buffer.GetBuffer();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** GetNextEntry(NativeAllocator allocator, out Int32 index) => (T**)_buffer.GetNextEntry(allocator, out index);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Add(NativeAllocator allocator, T* entry) {
        var ptr = (T**)_buffer.GetNextEntry(allocator, out _);
        *ptr = entry;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void AddUnchecked(T* entry) {
        var ptr = (T**)_buffer.GetNextEntryUnchecked(out _);
        *ptr = entry;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Iterator GetIterator(Boolean reverseOrder = false) {
        return new Iterator(_buffer, reverseOrder);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Reset() {
        _buffer.Reset();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Clear(Boolean countOnly = false) => _buffer.Clear(countOnly);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** EnsureCapacity(NativeAllocator allocator, Int32 capacity) => (T**)_buffer.EnsureCapacity(allocator, capacity);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAt(Int32 index) => _buffer.RemoveAt(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnchecked(Int32 index) => _buffer.RemoveAtUnchecked(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAtUnordered(Int32 index) => _buffer.RemoveAtUnordered(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnorderedUnchecked(Int32 index) => _buffer.RemoveAtUnorderedUnchecked(index);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Dispose(NativeAllocator allocator) => _buffer.Dispose(allocator);

      /// <summary>
      /// Yields each stored pointer as an IntPtr, while CurrentUnsafe exposes the slot itself as
      /// T**.
      /// </summary>
      public struct Iterator : IEnumerator<IntPtr> {
        private readonly UnsafeBuffer _buffer;
        private Int32 _curIndex;
        private readonly SByte _inc;

        internal Iterator(UnsafeBuffer buffer, Boolean reverseOrder) {
          _buffer = buffer;
          if (reverseOrder) {
            _inc = -1;
            _curIndex = buffer._count;
          } else {
            _inc = +1;
            _curIndex = -1;
          }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean MoveNext() {
          _curIndex += _inc;
          return _curIndex >= 0 && _curIndex < _buffer._count;
        }

        public void Reset() {
          if (_inc == +1) {
            _curIndex = -1;
          } else {
            _curIndex = _buffer._count;
          }
        }

        public readonly T** CurrentUnsafe { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (T**)_buffer.GetBuffer() + _curIndex; }
        public readonly IntPtr Current { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (IntPtr)(*CurrentUnsafe); }
        public readonly Int32 CurrentIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _curIndex; }
        Object IEnumerator.Current => Current;
        public void Dispose() {
        }
      }
    }

    /// <summary>
    /// Parameter block for a broad-phase task. The first 16 bytes hold a bucket range [start, end)
    /// and the query count; eight Int64 addresses follow at 8-byte offsets, for a SIZE of 80. Only
    /// the bucket range can change after creation, because the addresses and the query count are
    /// readonly.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataBroadPhase {
      public const Int32 SIZE = 80;

      [FieldOffset(0)] private Int32 _bucketIndexStartInc;
      [FieldOffset(4)] private Int32 _bucketIndexEndExc;
      [FieldOffset(8)] private readonly Int32 _queriesCount;
      [FieldOffset(12)] private readonly Int32 _padding;
      private const Int32 OFFSET_START_8BYTE = 16;

      [FieldOffset(16)] private readonly Int64 _queriesAddr;
      [FieldOffset(24)] private readonly Int64 _entriesAddr;
      [FieldOffset(32)] private readonly Int64 _mapPhysicsDataAddr;
      [FieldOffset(40)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(48)] private readonly Int64 _bucketsAddr;
      [FieldOffset(56)] private readonly Int64 _tlsAddr;
      [FieldOffset(64)] private readonly Int64 _queriesPerBucketManifoldsAddr;
      [FieldOffset(72)] private readonly Int64 _staticCollidersStateResolvedAddr;

      /// <summary>
      /// Both Create overloads accept typed 2D or 3D pointers and hand them to the one private
      /// constructor as void*. The stored layout is therefore identical for both, and the code
      /// reading it must know which dimension it was built for.
      /// </summary>
      public static TaskDataBroadPhase Create(PhysicsSceneSettings* physicsSceneSettings, MapPhysicsData* mapPhysicsData, Physics2D.Tls* threadLocalStorage, StaticCollidersState.Resolved* staticCollidersState, Physics2D.Entry2D* entries, Physics2D.Query2D* queries, Int32 queriesCount, Int32* queriesPerBucketManifolds, Physics2D.Bucket* buckets, Int32 bucketsStartInc = 0, Int32 bucketsEndExc = 0) {
        return new TaskDataBroadPhase(physicsSceneSettings, mapPhysicsData, threadLocalStorage, staticCollidersState, entries, queries, queriesCount, queriesPerBucketManifolds, buckets, bucketsStartInc, bucketsEndExc);
      }

      public static TaskDataBroadPhase Create(PhysicsSceneSettings* physicsSceneSettings, MapPhysicsData* mapPhysicsData, Physics3D.Tls* threadLocalStorage, StaticCollidersState.Resolved* staticCollidersState, Physics3D.Entry3D* entries, Physics3D.Query3D* queries, Int32 queriesCount, Int32* queriesPerBucketManifolds, Physics3D.Bucket3D* buckets, Int32 bucketsStartInc = 0, Int32 bucketsEndExc = 0) {
        return new TaskDataBroadPhase(physicsSceneSettings, mapPhysicsData, threadLocalStorage, staticCollidersState, entries, queries, queriesCount, queriesPerBucketManifolds, buckets, bucketsStartInc, bucketsEndExc);
      }

      private TaskDataBroadPhase(PhysicsSceneSettings* physicsSceneSettings, MapPhysicsData* mapPhysicsData, void* threadLocalStorage, StaticCollidersState.Resolved* staticCollidersState, void* entries, void* queries, Int32 queriesCount, Int32* queriesPerBucketManifolds, void* buckets, Int32 bucketsStartInc = 0, Int32 bucketsEndExc = 0) {
        _physicsSceneSettingsAddr = (Int64)physicsSceneSettings;
        _mapPhysicsDataAddr = (Int64)mapPhysicsData;
        _tlsAddr = (Int64)threadLocalStorage;
        _staticCollidersStateResolvedAddr = (Int64)staticCollidersState;
        _entriesAddr = (Int64)entries;
        _queriesAddr = (Int64)queries;
        _queriesCount = queriesCount;
        _queriesPerBucketManifoldsAddr = (Int64)queriesPerBucketManifolds;
        _bucketsAddr = (Int64)buckets;
        _bucketIndexStartInc = bucketsStartInc;
        _bucketIndexEndExc = bucketsEndExc;
        _padding = 0;
      }

      /// <summary>
      /// Retargets the block to a slice of buckets with an inclusive start and exclusive end, so
      /// (2, 5) covers buckets 2, 3 and 4.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketsRange(Int32 bucketStartInclusive, Int32 bucketEndExclusive) {
        _bucketIndexStartInc = bucketStartInclusive;
        _bucketIndexEndExc = bucketEndExclusive;
      }
    }

    /// <summary>
    /// Holds a dynamic entry range, the step's delta time, and the addresses of the dynamic
    /// entries, the map bucketing data and the bucket buffer. deltaTime is passed by ref but its
    /// value is copied, so later changes to the caller's variable do not reach the block.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataBroadPhaseEntryPreStep {
      public const Int32 SIZE = 40;

      [FieldOffset(0)] private Int32 _dynamicEntriesStartInclusive;
      [FieldOffset(4)] private Int32 _dynamicEntriesEndExclusive;
      [FieldOffset(8)] private readonly FP _deltaTime;
      [FieldOffset(16)] private readonly Int64 _dynamicEntriesAddr;
      [FieldOffset(24)] private readonly Int64 _mapPhysicsDataAddr;
      [FieldOffset(32)] private readonly Int64 _bucketsBufferAddr;

      public static TaskDataBroadPhaseEntryPreStep Create(Physics2D.Entry2D* dynamicEntries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics2D.Bucket>* bucketsBuffer, ref FP deltaTime) {
        return new TaskDataBroadPhaseEntryPreStep(ref deltaTime, mapPhysicsData, bucketsBuffer, dynamicEntries);
      }
      public static TaskDataBroadPhaseEntryPreStep Create(Physics3D.Entry3D* dynamicEntries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics3D.Bucket3D>* bucketsBuffer, ref FP deltaTime) {
        return new TaskDataBroadPhaseEntryPreStep(ref deltaTime, mapPhysicsData, bucketsBuffer, dynamicEntries);
      }

      private TaskDataBroadPhaseEntryPreStep(ref FP deltaTime, MapPhysicsData* mapPhysicsData, void* buckets, void* dynamicEntries) {
        _dynamicEntriesAddr = (Int64)dynamicEntries;
        _mapPhysicsDataAddr = (Int64)mapPhysicsData;
        _bucketsBufferAddr = (Int64)buckets;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = 0;
        _dynamicEntriesEndExclusive = 0;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(Int32 startInclusive, Int32 endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Query range plus the addresses of the queries, entries, map data and bucket buffer. Unlike
    /// TaskDataBroadPhase, it stores a pointer to the UnsafeBuffer holding the buckets rather than
    /// to the bucket array itself.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataBroadPhaseQueryPreStep {
      public const Int32 SIZE = 40;

      [FieldOffset(0)] private Int32 _queriesStartInclusive;
      [FieldOffset(4)] private Int32 _queriesEndExclusive;
      [FieldOffset(8)] private readonly Int64 _entriesAddr;
      [FieldOffset(16)] private readonly Int64 _mapPhysicsDataAddr;
      [FieldOffset(24)] private readonly Int64 _queriesAddr;
      [FieldOffset(32)] private readonly Int64 _bucketsBufferAddr;

      public static TaskDataBroadPhaseQueryPreStep Create(Physics2D.Query2D* queries, Physics2D.Entry2D* entries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics2D.Bucket>* bucketsBuffer) {
        return new TaskDataBroadPhaseQueryPreStep(queries, entries, mapPhysicsData, bucketsBuffer);
      }
      public static TaskDataBroadPhaseQueryPreStep Create(Physics3D.Query3D* queries, Physics3D.Entry3D* entries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics3D.Bucket3D>* bucketsBuffer) {
        return new TaskDataBroadPhaseQueryPreStep(queries, entries, mapPhysicsData, bucketsBuffer);
      }
      private TaskDataBroadPhaseQueryPreStep(void* queries, void* entries, MapPhysicsData* mapPhysicsData, void* bucketsBuffer) {

        _queriesAddr = (Int64)queries;
        _entriesAddr = (Int64)entries;
        _mapPhysicsDataAddr = (Int64)mapPhysicsData;
        _bucketsBufferAddr = (Int64)bucketsBuffer;
        _queriesStartInclusive = 0;
        _queriesEndExclusive = 0;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetQueriesRange(Int32 startInclusive, Int32 endExclusive) {
        _queriesStartInclusive = startInclusive;
        _queriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Has no index range. It carries the bucket count together with the addresses of the entries,
    /// the buckets, the solver entry pointer buffer and the island buffer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataBuildIslands {
      public const Int32 SIZE = 40;
      [FieldOffset(0)] private Int32 _bucketCount;
      [FieldOffset(4)] private Int32 _padding;
      private const Int32 OFFSET_START_8_BYTE_ALIGN = 8;
      [FieldOffset(8)] private Int64 _entriesAddr;
      [FieldOffset(16)] private Int64 _bucketsAddr;
      [FieldOffset(24)] private Int64 _solverEntriesBufferAddr;
      [FieldOffset(32)] private Int64 _islandsBufferAddr;

      public static TaskDataBuildIslands Create(Physics2D.Entry2D* entries, UnsafePointerBuffer<Physics2D.Entry2D>* solverEntriesBuffer, UnsafeBuffer<Physics2D.Island2D>* islandsBuffer, Physics2D.Bucket* buckets, Int32 bucketCount) {
        return new TaskDataBuildIslands(entries, solverEntriesBuffer, islandsBuffer, buckets, bucketCount);
      }
      public static TaskDataBuildIslands Create(Physics3D.Entry3D* entries, UnsafePointerBuffer<Physics3D.Entry3D>* solverEntriesBuffer, UnsafeBuffer<Physics3D.Island3D>* islandsBuffer, Physics3D.Bucket3D* buckets, Int32 bucketCount) {
        return new TaskDataBuildIslands(entries, solverEntriesBuffer, islandsBuffer, buckets, bucketCount);
      }

      private TaskDataBuildIslands(void* entries, void* solverEntriesBuffer, void* islandsBuffer, void* buckets, Int32 bucketCount) {
        _entriesAddr = (Int64)entries;
        _solverEntriesBufferAddr = (Int64)solverEntriesBuffer;
        _islandsBufferAddr = (Int64)islandsBuffer;
        _bucketsAddr = (Int64)buckets;
        _bucketCount = bucketCount;
        _padding = 0;
      }
    }

    /// <summary>
    /// Only a 3D Create exists. It pairs a solver manifold range with the addresses of the
    /// settings, the manifold pointer buffer and the constraint buffer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataCollisionAggregateContacts {
      public const Int32 SIZE = 32;

      [FieldOffset(0)] private Int32 _collisionSolverManifoldIndexStartInc;
      [FieldOffset(4)] private Int32 _collisionSolverManifoldIndexEndExc;
      private const Int32 OFFSET_START_32_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(16)] private readonly Int64 _collisionSolverManifoldsBufferAddr;
      [FieldOffset(24)] private readonly Int64 _constraintsBufferAddr;

      public static TaskDataCollisionAggregateContacts Create(UnsafePointerBuffer<Physics3D.CollisionManifold3D>* solverManifoldsBuffer, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings) {
        return new TaskDataCollisionAggregateContacts(solverManifoldsBuffer, constraintsBuffer, physicsSceneSettings);
      }

      private TaskDataCollisionAggregateContacts(void* solverManifoldsBuffer, void* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;
        _physicsSceneSettingsAddr = (Int64)physicsSceneSettings;
        _collisionSolverManifoldsBufferAddr = (Int64)solverManifoldsBuffer;
        _constraintsBufferAddr = (Int64)constraintsBuffer;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(Int32 startInclusive, Int32 endExclusive) {
        _collisionSolverManifoldIndexStartInc = startInclusive;
        _collisionSolverManifoldIndexEndExc = endExclusive;
      }
    }

    /// <summary>
    /// Like TaskDataBuildIslands, it has no range and instead records the bucket count alongside
    /// the bucket, manifold, constraint and settings addresses.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataCollisionSolverCacheManifolds {
      public const Int32 SIZE = 40;

      [FieldOffset(0)] private Int32 _bucketCount;
      [FieldOffset(4)] private Int32 _padding;
      private const Int32 OFFSET_START_32_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _bucketsAddr;
      [FieldOffset(16)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(24)] private readonly Int64 _collisionSolverManifoldsBufferAddr;
      [FieldOffset(32)] private readonly Int64 _collisionSolverDataBufferAddr;

      public static TaskDataCollisionSolverCacheManifolds Create(Int32 bucketCount, Physics2D.Bucket* bucketsAddr, UnsafePointerBuffer<CollisionManifold2D>* collisionSolverManifoldsBufferAddr, UnsafeBuffer<Physics2D.ConstraintData>* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataCollisionSolverCacheManifolds(bucketCount, bucketsAddr, collisionSolverManifoldsBufferAddr, collisionSolverDataBufferAddr, physicsSettings);
      }

      public static TaskDataCollisionSolverCacheManifolds Create(Int32 bucketCount, Physics3D.Bucket3D* bucketsAddr, UnsafePointerBuffer<CollisionManifold3D>* collisionSolverManifoldsBufferAddr, UnsafeBuffer<Physics3D.ConstraintData>* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataCollisionSolverCacheManifolds(bucketCount, bucketsAddr, collisionSolverManifoldsBufferAddr, collisionSolverDataBufferAddr, physicsSettings);
      }

      private TaskDataCollisionSolverCacheManifolds(
        Int32 bucketCount, 
        void* bucketsAddr, 
        void* collisionSolverManifoldsBufferAddr, 
        void* collisionSolverDataBufferAddr, 
        PhysicsSceneSettings* physicsSettings) {
        _bucketCount = bucketCount;
        _padding = 0;
        _bucketsAddr = (Int64)bucketsAddr;
        _collisionSolverManifoldsBufferAddr = (Int64)collisionSolverManifoldsBufferAddr;
        _collisionSolverDataBufferAddr = (Int64)collisionSolverDataBufferAddr;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
      }
    }

    /// <summary>
    /// Stores delta time as the Int64 the caller passes, whereas the other blocks here store an FP.
    /// Its manifold range is kept as plain Int32 values.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataCollisionSolverCompute {
      public const Int32 SIZE = 48;

      [FieldOffset(0)] private Int32 _collisionSolverManifoldIndexStartInc;
      [FieldOffset(4)] private Int32 _collisionSolverManifoldIndexEndExc;
      private const Int32 OFFSET_START_32_BYTE_ALIGN = 8;
      [FieldOffset(8)] private Int64 _deltaTime;
      [FieldOffset(16)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(24)] private readonly Int64 _entriesAddr;
      [FieldOffset(32)] private readonly Int64 _collisionSolverManifoldsBufferAddr;
      [FieldOffset(40)] private readonly Int64 _constraintsBufferAddr;

      public static TaskDataCollisionSolverCompute Create(Physics2D.Entry2D* entries, UnsafePointerBuffer<CollisionManifold2D>* solverManifoldsBuffer, UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings, Int64 deltaTime) {
        return new TaskDataCollisionSolverCompute(entries, solverManifoldsBuffer, constraintsBuffer, physicsSceneSettings, deltaTime);
      }

      public static TaskDataCollisionSolverCompute Create(Physics3D.Entry3D* entries, UnsafePointerBuffer<CollisionManifold3D>* solverManifoldsBuffer, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings, Int64 deltaTime) {
        return new TaskDataCollisionSolverCompute(entries, solverManifoldsBuffer, constraintsBuffer, physicsSceneSettings, deltaTime);
      }

      private TaskDataCollisionSolverCompute(void* entries, void* solverManifoldsBuffer, void* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings, Int64 deltaTime) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;
        _deltaTime = deltaTime;
        _physicsSceneSettingsAddr = (Int64)physicsSceneSettings;
        _entriesAddr = (Int64)entries;
        _collisionSolverManifoldsBufferAddr = (Int64)solverManifoldsBuffer;
        _constraintsBufferAddr = (Int64)constraintsBuffer;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(Int32 startInclusive, Int32 endExclusive) {
        _collisionSolverManifoldIndexStartInc = startInclusive;
        _collisionSolverManifoldIndexEndExc = endExclusive;
      }
    }

    /// <summary>
    /// Manifold range plus the addresses of the entries, the manifold pointer buffer, the
    /// constraint buffer and the settings, with Create overloads for both 2D and 3D.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataCollisionSolverInit {
      public const Int32 SIZE = 40;

      [FieldOffset(0)] private UInt32 _collisionSolverManifoldIndexStartInc;
      [FieldOffset(4)] private UInt32 _collisionSolverManifoldIndexEndExc;
      private const Int32 OFFSET_START_32_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _entriesAddr;
      [FieldOffset(16)] private readonly Int64 _collisionSolverManifoldsBufferAddr;
      [FieldOffset(24)] private readonly Int64 _constraintsBufferAddr;
      [FieldOffset(32)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataCollisionSolverInit Create(PhysicsSceneSettings* physicsSceneSettings, 
        Physics2D.Entry2D* entries, 
        UnsafePointerBuffer<CollisionManifold2D>* solverManifoldsBuffer,
        UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer) {
        return new TaskDataCollisionSolverInit(physicsSceneSettings, entries, solverManifoldsBuffer, constraintsBuffer);
      }

      public static TaskDataCollisionSolverInit Create(PhysicsSceneSettings* physicsSceneSettings, 
        Physics3D.Entry3D* entries, 
        UnsafePointerBuffer<CollisionManifold3D>* solverManifoldsBuffer,
        UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer) {
        return new TaskDataCollisionSolverInit(physicsSceneSettings, entries, solverManifoldsBuffer, constraintsBuffer);
      }

      private TaskDataCollisionSolverInit(
        void* physicsSceneSettings, 
        void* entries, 
        void* solverManifoldsBuffer,
        void* constraintsBuffer) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;
        _entriesAddr = (Int64)entries;
        _collisionSolverManifoldsBufferAddr = (Int64)solverManifoldsBuffer;
        _constraintsBufferAddr = (Int64)constraintsBuffer;
        _physicsSceneSettingsAddr = (Int64)physicsSceneSettings;
      }

      /// <summary>
      /// The fields are UInt32, but both values are narrowed to UInt16 first, so indices must stay
      /// below 65536 to arrive unchanged; 70000, for instance, would be stored as 4464.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(Int32 startInclusive, Int32 endExclusive) {
        _collisionSolverManifoldIndexStartInc = (UInt16)startInclusive;
        _collisionSolverManifoldIndexEndExc = (UInt16)endExclusive;
      }
    }

    /// <summary>
    /// 3D only. It targets exactly one bucket at a time, because SetBucketIndex writes the range
    /// [index, index + 1).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataCollisionSolverAggregateMesh {
      public const Int32 SIZE = 40;

      [FieldOffset(0)] private Int32 _bucketStartInc;
      [FieldOffset(4)] private Int32 _bucketEndExc;
      private const Int32 OFFSET_START_32_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _bucketsAddr;
      [FieldOffset(16)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(24)] private readonly Int64 _collisionSolverManifoldsBufferAddr;
      [FieldOffset(32)] private readonly Int64 _collisionSolverDataBufferAddr;

      public static TaskDataCollisionSolverAggregateMesh Create(Physics3D.Bucket3D* bucketsAddr, 
        UnsafePointerBuffer<CollisionManifold3D>* collisionSolverManifoldsBufferAddr, 
        UnsafeBuffer<Physics3D.ConstraintData>* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataCollisionSolverAggregateMesh(bucketsAddr, collisionSolverManifoldsBufferAddr, collisionSolverDataBufferAddr, physicsSettings);
      }

      private TaskDataCollisionSolverAggregateMesh(void* bucketsAddr, 
        void* collisionSolverManifoldsBufferAddr, void* collisionSolverDataBufferAddr, 
        PhysicsSceneSettings* physicsSettings) {
        _bucketStartInc = 0;
        _bucketEndExc = 0;
        _bucketsAddr = (Int64)bucketsAddr;
        _collisionSolverManifoldsBufferAddr = (Int64)collisionSolverManifoldsBufferAddr;
        _collisionSolverDataBufferAddr = (Int64)collisionSolverDataBufferAddr;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
      }

      public void SetBucketIndex(Int32 index) {
        _bucketStartInc = index;
        _bucketEndExc = index + 1;
      }
    }

    /// <summary>
    /// Holds a dynamic entry range and delta time along with both the full entries array and the
    /// dynamic entries array. The range can be given at creation or set later through
    /// SetDynamicEntriesRange.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataIntegrateForcesFirstHalf {
      public const Int32 SIZE = 40;

      [FieldOffset(0)] private Int32 _dynamicEntriesStartInclusive;
      [FieldOffset(4)] private Int32 _dynamicEntriesEndExclusive;
      [FieldOffset(8)] private readonly Int64 _entriesAddr;
      [FieldOffset(16)] private readonly Int64 _dynamicEntriesAddr;
      [FieldOffset(24)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(32)] private readonly FP _deltaTime;

      public static TaskDataIntegrateForcesFirstHalf Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics2D.Entry2D* entries, Physics2D.Entry2D* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateForcesFirstHalf(ref deltaTime, physicsSettings, entries, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }
      public static TaskDataIntegrateForcesFirstHalf Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics3D.Entry3D* entries, Physics3D.Entry3D* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateForcesFirstHalf(ref deltaTime, physicsSettings, entries, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      private TaskDataIntegrateForcesFirstHalf(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, void* entries, void* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        _entriesAddr = (Int64)entries;
        _dynamicEntriesAddr = (Int64)dynamicEntries;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = dynamicEntriesStartInc;
        _dynamicEntriesEndExclusive = dynamicEntriesEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(Int32 startInclusive, Int32 endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Dynamic entry range, delta time and the settings address. This block keeps only the dynamic
    /// entries array, not the full one.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataIntegrateVelocity {
      public const Int32 SIZE = 32;

      [FieldOffset(0)] private Int32 _dynamicEntriesStartInclusive;
      [FieldOffset(4)] private Int32 _dynamicEntriesEndExclusive;
      [FieldOffset(8)] private readonly FP _deltaTime;
      [FieldOffset(16)] private readonly Int64 _dynamicEntriesAddr;
      [FieldOffset(24)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataIntegrateVelocity Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics2D.Entry2D* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateVelocity(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }
      public static TaskDataIntegrateVelocity Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics3D.Entry3D* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateVelocity(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      private TaskDataIntegrateVelocity(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, void* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        _dynamicEntriesAddr = (Int64)dynamicEntries;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = dynamicEntriesStartInc;
        _dynamicEntriesEndExclusive = dynamicEntriesEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(Int32 startInclusive, Int32 endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Bucket range plus entries, thread-local storage, buckets, delta time and settings. The FP
    /// delta time sits at offset 32, and the next field at 40 leaves exactly eight bytes for it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataNarrowPhase {
      public const Int32 SIZE = 48;

      [FieldOffset(0)] private Int32 _bucketIndexStartInc;
      [FieldOffset(4)] private Int32 _bucketIndexEndExc;
      private const Int32 OFFSET_START_8_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _bucketsAddr;
      [FieldOffset(16)] private readonly Int64 _entriesAddr;
      [FieldOffset(24)] private readonly Int64 _tlsAddr;
      [FieldOffset(32)] private readonly FP _deltaTime;
      [FieldOffset(40)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataNarrowPhase Create(Physics2D.Entry2D* entries, Physics2D.Tls* tls, Physics2D.Bucket* buckets, FP deltaTime, PhysicsSceneSettings* settings, Int32 bucketIndexStartInc = 0, Int32 bucketIndexEndExc = 0) {
        return new TaskDataNarrowPhase(entries, tls, buckets, deltaTime, settings, bucketIndexStartInc, bucketIndexEndExc);
      }
      public static TaskDataNarrowPhase Create(Physics3D.Entry3D* entries, Physics3D.Tls* tls, Physics3D.Bucket3D* buckets, FP deltaTime, PhysicsSceneSettings* settings, Int32 bucketIndexStartInc = 0, Int32 bucketIndexEndExc = 0) {
        return new TaskDataNarrowPhase(entries, tls, buckets, deltaTime, settings, bucketIndexStartInc, bucketIndexEndExc);
      }

      private TaskDataNarrowPhase(void* entries, void* tls, void* buckets, FP deltaTime, void* settings, Int32 bucketIndexStartInc = 0, Int32 bucketIndexEndExc = 0) {
        _entriesAddr = (Int64)entries;
        _tlsAddr = (Int64)tls;
        _bucketsAddr = (Int64)buckets;
        _deltaTime = deltaTime;
        _physicsSceneSettingsAddr = (Int64)settings;
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketRange(Int32 bucketIndexStartInc, Int32 bucketIndexEndExc) {
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }
    }

    /// <summary>
    /// Island range over the island buffer, together with the entries and settings addresses.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataPenetrationCorrection {
      public const Int32 SIZE = 32;

      [FieldOffset(0)] private Int32 _islandIndexStartInc;
      [FieldOffset(4)] private Int32 _islandIndexEndExc;
      private const Int32 OFFSET_START_32_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _entriesAddr;
      [FieldOffset(16)] private readonly Int64 _islandsBufferAddr;
      [FieldOffset(24)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataPenetrationCorrection Create(Physics2D.Entry2D* entries, UnsafeBuffer<Physics2D.Island2D>* islandsBuffer, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataPenetrationCorrection(entries, islandsBuffer, physicsSettings);
      }
      public static TaskDataPenetrationCorrection Create(Physics3D.Entry3D* entries, UnsafeBuffer<Physics3D.Island3D>* islandsBuffer, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataPenetrationCorrection(entries, islandsBuffer, physicsSettings);
      }

      private TaskDataPenetrationCorrection(void* entries, void* islandsBuffer, PhysicsSceneSettings* physicsSettings) {
        _islandIndexStartInc = 0;
        _islandIndexEndExc = 0;
        _entriesAddr = (Int64)entries;
        _islandsBufferAddr = (Int64)islandsBuffer;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
      }

      /// <summary>
      /// Both setters narrow the indices to UInt16 before storing them in Int32 fields, so island
      /// indices must stay below 65536; 65536 itself would be stored as 0.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndexRange(Int32 startInclusive, Int32 endExclusive) {
        _islandIndexStartInc = (UInt16)startInclusive;
        _islandIndexEndExc = (UInt16)endExclusive;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(Int32 islandIdx) {
        _islandIndexStartInc = (UInt16)islandIdx;
        _islandIndexEndExc = (UInt16)(islandIdx + 1);
      }
    }

    /// <summary>
    /// Records whether callbacks were invoked as a four-byte QBoolean at offset 0, followed by a
    /// bucket range and the entries and bucket addresses. SetBucket targets one bucket and
    /// SetBucketRange targets a slice.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataPostCallbacksUpdateManifolds {
      public const Int32 SIZE = 32;

      [FieldOffset(0)] private QBoolean _callbacksWereCalled;
      [FieldOffset(4)] private Int32 _bucketIndexStartInc;
      [FieldOffset(8)] private Int32 _bucketIndexEndExc;
      [FieldOffset(12)] private Int32 _padding;
      private const Int32 OFFSET_START_8_BYTE_ALIGN = 16;
      [FieldOffset(16)] private readonly Int64 _bucketsAddr;
      [FieldOffset(24)] private readonly Int64 _entriesAddr;

      public static TaskDataPostCallbacksUpdateManifolds Create(Boolean callbacksWereCalled, Physics2D.Entry2D* entries, Physics2D.Bucket* buckets, Int32 bucketIndexStartInc = 0, Int32 bucketIndexEndExc = 0) {
        return new TaskDataPostCallbacksUpdateManifolds(callbacksWereCalled, entries, buckets, bucketIndexStartInc, bucketIndexEndExc);
      }
      public static TaskDataPostCallbacksUpdateManifolds Create(Boolean callbacksWereCalled, Physics3D.Entry3D* entries, Physics3D.Bucket3D* buckets, Int32 bucketIndexStartInc = 0, Int32 bucketIndexEndExc = 0) {
        return new TaskDataPostCallbacksUpdateManifolds(callbacksWereCalled, entries, buckets, bucketIndexStartInc, bucketIndexEndExc);
      }

      private TaskDataPostCallbacksUpdateManifolds(Boolean callbacksWereCalled, void* entries, void* buckets, Int32 bucketIndexStartInc = 0, Int32 bucketIndexEndExc = 0) {
        _padding = 0;
        _callbacksWereCalled = callbacksWereCalled;
        _entriesAddr = (Int64)entries;
        _bucketsAddr = (Int64)buckets;
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucket(Int32 bucketIndex) {
        _bucketIndexStartInc = bucketIndex;
        _bucketIndexEndExc = bucketIndex + 1;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketRange(Int32 bucketIndexStartInc, Int32 bucketIndexEndExc) {
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }
    }

    /// <summary>
    /// Dynamic entry range with delta time and the settings address. The FP delta time occupies the
    /// last eight bytes of the 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataSleepDetection {
      public const Int32 SIZE = 32;

      [FieldOffset(0)] private Int32 _dynamicEntriesStartInclusive;
      [FieldOffset(4)] private Int32 _dynamicEntriesEndExclusive;
      [FieldOffset(8)] private readonly Int64 _dynamicEntriesAddr;
      [FieldOffset(16)] private readonly Int64 _physicsSceneSettingsAddr;
      [FieldOffset(24)] private readonly FP _deltaTime;

      public static TaskDataSleepDetection Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics2D.Entry2D* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        return new TaskDataSleepDetection(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }
      public static TaskDataSleepDetection Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics3D.Entry3D* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        return new TaskDataSleepDetection(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      private TaskDataSleepDetection(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, void* dynamicEntries, Int32 dynamicEntriesStartInc = 0, Int32 dynamicEntriesEndExc = 0) {
        _dynamicEntriesAddr = (Int64)dynamicEntries;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = dynamicEntriesStartInc;
        _dynamicEntriesEndExclusive = dynamicEntriesEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(Int32 startInclusive, Int32 endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Range over the island buffer. SetIslandIndex narrows it to one island, [index, index + 1).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataSleepDetectionIsland {
      public const Int32 SIZE = 24;

      [FieldOffset(0)] private Int32 _indexStartInclusive;
      [FieldOffset(4)] private Int32 _indexEndExclusive;
      [FieldOffset(8)] private readonly Int64 _islandsBufferAddr;
      [FieldOffset(16)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataSleepDetectionIsland Create(PhysicsSceneSettings* physicsSettings, UnsafeBuffer<Physics2D.Island2D>* islandsBufferAddr, Int32 indexStartInclusive = 0, Int32 indexEndExclusive = 0) {
        return new TaskDataSleepDetectionIsland(physicsSettings, islandsBufferAddr, indexStartInclusive, indexEndExclusive);
      }
      public static TaskDataSleepDetectionIsland Create(PhysicsSceneSettings* physicsSettings, UnsafeBuffer<Physics3D.Island3D>* islandsBufferAddr, Int32 indexStartInclusive = 0, Int32 indexEndExclusive = 0) {
        return new TaskDataSleepDetectionIsland(physicsSettings, islandsBufferAddr, indexStartInclusive, indexEndExclusive);
      }

      private TaskDataSleepDetectionIsland(PhysicsSceneSettings* physicsSettings, void* islandsBufferAddr, Int32 indexStartInclusive = 0, Int32 indexEndExclusive = 0) {
        _islandsBufferAddr = (Int64)islandsBufferAddr;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
        _indexStartInclusive = indexStartInclusive;
        _indexEndExclusive = indexEndExclusive;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(Int32 indexStartInclusive) {
        _indexStartInclusive = indexStartInclusive;
        _indexEndExclusive = indexStartInclusive + 1;
      }
    }

    /// <summary>
    /// Packs two 16-bit ranges, one over solver manifolds and one over islands, into the first 8
    /// bytes, followed by delta time and six addresses for a SIZE of 64. The setters truncate to
    /// UInt16, so both manifold and island indices have to stay below 65536.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataVelocitySolver {
      public const Int32 SIZE = 64;

      [FieldOffset(0)] private UInt16 _collisionSolverManifoldIndexStartInc;
      [FieldOffset(2)] private UInt16 _collisionSolverManifoldIndexEndExc;
      [FieldOffset(4)] private UInt16 _islandIndexStartInc;
      [FieldOffset(6)] private UInt16 _islandIndexEndExc;
      private const Int32 OFFSET_START_8_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly FP _deltaTime;
      [FieldOffset(16)] private readonly Int64 _entriesAddr;
      [FieldOffset(24)] private readonly Int64 _bucketsAddr;
      [FieldOffset(32)] private readonly Int64 _collisionSolverManifoldsBufferAddr;
      [FieldOffset(40)] private readonly Int64 _constraintsBufferAddr;
      [FieldOffset(48)] private readonly Int64 _islandsBufferAddr;
      [FieldOffset(56)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataVelocitySolver Create(
        Physics2D.Entry2D* entries,
        Physics2D.Bucket* buckets,
        UnsafePointerBuffer<Physics2D.CollisionManifold2D>* solverManifoldsBuffer, 
        UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer, 
        UnsafeBuffer<Physics2D.Island2D>* islandsBuffer, 
        PhysicsSceneSettings* physicsSettings,
        FP deltaTime) {
        return new TaskDataVelocitySolver(entries, buckets, solverManifoldsBuffer, constraintsBuffer, islandsBuffer, physicsSettings, deltaTime);
      }

      public static TaskDataVelocitySolver Create(
        Physics3D.Entry3D* entries,
        Physics3D.Bucket3D* buckets,
        UnsafePointerBuffer<Physics3D.CollisionManifold3D>* solverManifoldsBuffer,
        UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer,
        UnsafeBuffer<Physics3D.Island3D>* islandsBuffer,
        PhysicsSceneSettings* physicsSettings,
        FP deltaTime) {
        return new TaskDataVelocitySolver(entries, buckets, solverManifoldsBuffer, constraintsBuffer, islandsBuffer, physicsSettings, deltaTime);
      }

      private TaskDataVelocitySolver(
        void* entries,
        void* buckets,
        void* solverManifoldsBuffer, 
        void* constraintsBuffer, 
        void* islandsBuffer, 
        PhysicsSceneSettings* physicsSettings,
        FP deltaTime) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;
        _islandIndexStartInc = 0;
        _islandIndexEndExc = 0;
        _deltaTime = deltaTime;
        _entriesAddr = (Int64)entries;
        _bucketsAddr = (Int64)buckets;
        _collisionSolverManifoldsBufferAddr = (Int64)solverManifoldsBuffer;
        _constraintsBufferAddr = (Int64)constraintsBuffer;
        _islandsBufferAddr = (Int64)islandsBuffer;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(Int32 startInclusive, Int32 endExclusive) {
        _collisionSolverManifoldIndexStartInc = (UInt16)startInclusive;
        _collisionSolverManifoldIndexEndExc = (UInt16)endExclusive;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(Int32 islandIdx) {
        _islandIndexStartInc = (UInt16)islandIdx;
        _islandIndexEndExc = (UInt16)(islandIdx + 1);
      }
    }

    /// <summary>
    /// Targets one island per block through SetIslandIndex. It uses 16-bit fields, so the same
    /// 65536 limit applies.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataVelocitySolverAggregate {
      public const Int32 SIZE = 32;

      [FieldOffset(0)] private UInt16 _islandIndexStartInc;
      [FieldOffset(2)] private UInt16 _islandIndexEndExc;
      [FieldOffset(4)] private UInt32 _padding;
      private const Int32 OFFSET_START_8_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _entriesAddr;
      [FieldOffset(16)] private readonly Int64 _constraintsBufferAddr;
      [FieldOffset(24)] private readonly Int64 _islandsBufferAddr;

      public static TaskDataVelocitySolverAggregate Create(Physics2D.Entry2D* entries, 
        UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer, 
        UnsafeBuffer<Physics2D.Island2D>* islandsBuffer) {
        return new TaskDataVelocitySolverAggregate(entries, constraintsBuffer, islandsBuffer);
      }

      public static TaskDataVelocitySolverAggregate Create(Physics3D.Entry3D* entries, 
        UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer,
        UnsafeBuffer<Physics3D.Island3D>* islandsBuffer) {
        return new TaskDataVelocitySolverAggregate(entries, constraintsBuffer, islandsBuffer);
      }

      private TaskDataVelocitySolverAggregate(
        void* entries, 
        void* constraintsBuffer,
        void* islandsBuffer) {
        _padding = 0;
        _islandIndexStartInc = 0;
        _islandIndexEndExc = 0;
        _entriesAddr = (Int64)entries;
        _constraintsBufferAddr = (Int64)constraintsBuffer;
        _islandsBufferAddr = (Int64)islandsBuffer;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(Int32 islandIdx) {
        _islandIndexStartInc = (UInt16)islandIdx;
        _islandIndexEndExc = (UInt16)(islandIdx + 1);
      }
    }

    /// <summary>
    /// Stores the address of an array of entry pointers (Entry2D** or Entry3D**) under
    /// _entriesAddr, with a UInt32 range of indices into that array.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct TaskDataVelocitySolverApply {
      public const Int32 SIZE = 24;

      [FieldOffset(0)] private UInt32 _solverEntriesStartInc;
      [FieldOffset(4)] private UInt32 _solverEntriesEndExc;
      private const Int32 OFFSET_START_8_BYTE_ALIGN = 8;
      [FieldOffset(8)] private readonly Int64 _entriesAddr;
      [FieldOffset(16)] private readonly Int64 _physicsSceneSettingsAddr;

      public static TaskDataVelocitySolverApply Create(Physics2D.Entry2D** solverEntries, 
        PhysicsSceneSettings* physicsSettings) {
        return new TaskDataVelocitySolverApply(solverEntries, physicsSettings);
      }

      public static TaskDataVelocitySolverApply Create(Physics3D.Entry3D** solverEntries, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataVelocitySolverApply(solverEntries, physicsSettings);
      }

      private TaskDataVelocitySolverApply(void* solverEntries, PhysicsSceneSettings* physicsSettings) {
        _solverEntriesStartInc = 0;
        _solverEntriesEndExc = 0;
        _entriesAddr = (Int64)solverEntries;
        _physicsSceneSettingsAddr = (Int64)physicsSettings;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIndexRange(Int32 solverEntriesStartInc, Int32 solverEntriesEndExc) {
        _solverEntriesStartInc = (UInt32)solverEntriesStartInc;
        _solverEntriesEndExc = (UInt32)solverEntriesEndExc;
      }
    }

    /// <summary>
    /// Twelve-byte element of ActiveEntryList. Index is the key into the list's IndexLookup, so it
    /// identifies the entry no matter which slot it occupies.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct ActiveEntry {
      public const int SIZE = 12;

      [FieldOffset(0)] public Int32 Index;
      [FieldOffset(4)] public Int32 Min;
      [FieldOffset(8)] public Int32 Max;
    }

    /// <summary>
    /// MapPhysicsData only tests for X. Y therefore selects the Y coordinate for 2D points but the
    /// Z coordinate for 3D points.
    /// </summary>
    public enum BucketAxis : byte {
      X = 0,
      Y = 1,
    }

    /// <summary>
    /// MapPhysicsData keeps this as the single flag SortOnX, so any value other than X counts as
    /// not X.
    /// </summary>
    public enum SortAxis : byte {
      X = 0,
      Y = 1,
    }

    public enum StaticColliderMutableMode {
      Immutable = 0,
      ToggleableStartOn = 1,
      ToggleableStartOff = 2,
    }

    /// <summary>
    /// Bit values, so a query can carry both flags at once.
    /// </summary>
    [Flags]
    internal enum QueryFlags {
      PartOfCompound = 1 << 0,
      FirstHitOnly = 1 << 1,
    }

    /// <summary>
    /// Byte-backed to match the size of 1 passed for it in RegisterInternalTypes.
    /// </summary>
    internal enum PhysicsBodyStatus : byte {
      None = 0,
      Active = 1,
      Asleep = 2,
    }

    /// <summary>
    /// Defines the two types of velocity constraint solvers available.
    /// </summary>
    [Serializable]
    public enum ConstraintsSolverType : byte {
      /// <summary>
      /// Numbering starts at 1, so a zeroed value matches no member; Config defaults to
      /// HybridJacobiGaussSeidel.
      /// </summary>
      HybridJacobiGaussSeidel = 1,
      LegacyGaussSeidel = 2
    }

    internal enum QueryType : short {
      ShapeOverlap = 1,
      ShapeCast = 1 << 1,
      Linecast = 3,
    }
  }
}
