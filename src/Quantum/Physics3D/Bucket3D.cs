namespace Quantum.Physics3D
{
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Threading;
  using static Photon.Deterministic.Native;

  /// <summary>
  /// Holds broadphase and temporary data for each 3D bucket.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct Bucket3D {

    /// <summary>
    /// The size of the structure in bytes.
    /// </summary>
    public const int SIZE = 312;

    private const int OFFSET_STABBING_LISTS =  16;
    private const int OFFSET_BUFFER         =  80;
    /// <summary>
    /// Each manifold buffer below takes 24 bytes, and the pointer buffer at OFFSET_BUFFER + 48 is
    /// given a 24-byte slot as well. These offsets must stay in step with those types' sizes and
    /// with SIZE = 312.
    /// </summary>
    private const int OFFSET_ENDPOINTS      = 176;                   // 32
    /// <summary>
    /// This comes straight after the 32-byte EndPointData at 176. The two ints at 208 are followed
    /// by the 3D buffers at 216, and the last one ends at 312.
    /// </summary>
    private const int OFFSET_BUCKET_3D      = 208;
    private const int OFFSET_BUFFER_3D      = 216;

    [FieldOffset(0)] public int Index;                               // 4
    [FieldOffset(4)] public int CollisionManifoldsProcessCount;      // 4
    [FieldOffset(8)] public int TriggerManifoldsProcessCount;        // 4
    [FieldOffset(12)]readonly private int _padding;                  // 4

    [FieldOffset(OFFSET_STABBING_LISTS)]           public PhysicsCommon.StabbingList StaticsStabbingList;
    /// <summary>
    /// Each stabbing list takes 32 bytes, so the two lists fill bytes 16 to 80 up to OFFSET_BUFFER.
    /// </summary>
    [FieldOffset(OFFSET_STABBING_LISTS + 32)]      public PhysicsCommon.StabbingList DynamicsStabbingList;

    // Internal
    [FieldOffset(OFFSET_BUFFER)]                   public PhysicsCommon.UnsafeBuffer<CollisionManifold3D> CollisionManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER + 24)]              public PhysicsCommon.UnsafeBuffer<ManifoldData3D> TriggerManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER + 48)]              public PhysicsCommon.UnsafePointerBuffer<CollisionManifold3D> SolverManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER + 72)]              public PhysicsCommon.UnsafeBuffer<QueryManifold3D> QueryManifoldsBuffer;
    [FieldOffset(OFFSET_ENDPOINTS)]                public PhysicsCommon.BucketEndPointData EndPointData;            // 32

    // Mesh Buffer Data
    [FieldOffset(OFFSET_BUCKET_3D)]                public int MeshCollisionManifoldsProcessCount;
    [FieldOffset(OFFSET_BUCKET_3D + 4)]            public int TriangleCollisionManifoldsProcessCount;
    [FieldOffset(OFFSET_BUFFER_3D)]                public PhysicsCommon.UnsafeBuffer<CollisionManifold3D> MeshCollisionManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER_3D + 24)]           public PhysicsCommon.UnsafeBuffer<CollisionManifold3D> TriangleCollisionManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER_3D + 48)]           public PhysicsCommon.UnsafeBuffer<ManifoldData3D> TriangleTriggerManifoldsBuffer;
    [FieldOffset(OFFSET_BUFFER_3D + 72)]           public PhysicsCommon.UnsafeBuffer<int> EntryMeshManifoldsBuffer;
    
    //---- Public properties ------------------------------------------------------------------------

    /// <summary>
    /// <para>Return the collision manifolds internal pointer.</para>
    /// </summary>    
    public readonly CollisionManifold3D* CollisionManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return CollisionManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the trigger manifolds internal pointer.</para>
    /// </summary>    
    internal readonly ManifoldData3D* TriggerManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return TriggerManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the mesh manifolds internal pointer.</para>
    /// </summary>        
    public readonly CollisionManifold3D* MeshCollisionManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return MeshCollisionManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the handles manifolds internal pointer.</para>
    /// </summary>        
    public readonly CollisionManifold3D** SolverManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return SolverManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the mesh triangles internal pointer.</para>
    /// </summary>            
    public readonly CollisionManifold3D* TriangleCollisionManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return TriangleCollisionManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the mesh triangle triggers internal pointer.</para>
    /// </summary>         
    internal readonly ManifoldData3D* TriangleTriggerManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return TriangleTriggerManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the query contacts internal pointer.</para>
    /// </summary>         
    public readonly QueryManifold3D* QueryManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return QueryManifoldsBuffer.GetBuffer();
      }
    }

    /// <summary>
    /// <para>Return the mesh entries pointer.</para>
    /// </summary>         
    internal readonly int* EntryMeshManifolds {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return EntryMeshManifoldsBuffer.GetBuffer();
      }
    }

    //---- Public methods ---------------------------------------------------------------------------

    /// <summary>
    /// <para>Returns a pointer to the next collision manifold available.</para>
    /// </summary>   
    public CollisionManifold3D* GetNextCollisionManifold(Allocator allocator) {
      var collision = CollisionManifoldsBuffer.GetNextEntry(allocator, out _);
      // Every manifold is stamped with its bucket so that later stages can find where it came
      // from. GetNextEntry's index is discarded here.
      collision->BucketIndex = Index;
      return collision;
    }

    /// <summary>
    /// <para>Returns a pointer to the next trigger manifold available.</para>
    /// </summary>      
    public ManifoldData3D* GetNextTriggerManifold(Allocator allocator, out int index) {
      var trigger = TriggerManifoldsBuffer.GetNextEntry(allocator, out index);
      // Trigger manifolds share the ManifoldData3D type with other data, so the flag must be set
      // each time an entry is handed out.
      trigger->IsTrigger = true;
      trigger->BucketIndex = Index;
      return trigger;
    }

    /// <summary>
    /// <para>Returns a pointer to the next mesh manifold available.</para>
    /// </summary>      
    public CollisionManifold3D* GetNextMeshCollisionManifold(Allocator allocator, out int index) {
      var collision = MeshCollisionManifoldsBuffer.GetNextEntry(allocator, out index);
      collision->BucketIndex = Index;
      return collision;
    }

    /// <summary>
    /// <para>Returns a pointer to the next mesh triangle available.</para>
    /// </summary>      
    public CollisionManifold3D* GetNextTriangleCollisionManifold(Allocator allocator, out int index) {
      var collision = TriangleCollisionManifoldsBuffer.GetNextEntry(allocator, out index);
      collision->BucketIndex = Index;
      return collision;
    }

    /// <summary>
    /// <para>Returns a pointer to the next mesh trigger available.</para>
    /// </summary>      
    public ManifoldData3D* GetNextTriangleTriggerManifold(Allocator allocator, out int index) {
      var trigger = TriangleTriggerManifoldsBuffer.GetNextEntry(allocator, out index);
      trigger->IsTrigger = true;
      trigger->BucketIndex = Index;
      return trigger;
    }

    /// <summary>
    /// <para>Returns a pointer to the next query contact available.</para>
    /// </summary>      
    public QueryManifold3D* GetNextQueryManifold(Allocator allocator, out int index) {
      return QueryManifoldsBuffer.GetNextEntry(allocator, out index);
    }

    /// <summary>
    /// <para>Clears and resets all manifold buffers.</para>
    /// </summary>          
    public void ClearAndResetBuffers() {
      CollisionManifoldsBuffer.Clear(true);
      // The count restarts at 1, not 0, so index 0 is never handed out. The process counters also
      // start at 1, so workers begin at the first real entry.
      CollisionManifoldsBuffer.Count = 1;
      CollisionManifoldsProcessCount = 1;
      TriggerManifoldsBuffer.Clear(true);
      TriggerManifoldsBuffer.Count = 1;
      TriggerManifoldsProcessCount = 1;
      SolverManifoldsBuffer.Clear(true);
      // The solver pointer buffer is only reset, with no count preset, so its index 0 is used,
      // unlike the other buffers.
      SolverManifoldsBuffer.Reset();

      QueryManifoldsBuffer.Clear(true);
      QueryManifoldsBuffer.Count = 1;

      MeshCollisionManifoldsBuffer.Clear(true);
      MeshCollisionManifoldsBuffer.Count = 1;
      MeshCollisionManifoldsProcessCount = 1;
      TriangleCollisionManifoldsBuffer.Clear(true);
      TriangleCollisionManifoldsBuffer.Count = 1;
      TriangleCollisionManifoldsProcessCount = 1;
      TriangleTriggerManifoldsBuffer.Clear(true);
      TriangleTriggerManifoldsBuffer.Count = 1;
      // This buffer keeps the count left by Clear. It is not preset to 1.
      EntryMeshManifoldsBuffer.Clear(true);

    }

    /// <summary>
    /// <para>Returns and moves to the next collision manifold to process.</para>
    /// </summary> 
    public int GetNextCollisionManifoldToProcess() {
      // Interlocked.Increment lets several threads claim distinct indices without a lock.
      // Subtracting 1 returns the value before the increment, starting at 1 after
      // ClearAndResetBuffers. Callers must stop once the result reaches the buffer's Count.
      return Interlocked.Increment(ref CollisionManifoldsProcessCount) - 1;
    }

    /// <summary>
    /// <para>Returns and moves to the next mesh manifold to process.</para>
    /// </summary> 
    public int GetNextMeshManifoldToProcess() {
      return Interlocked.Increment(ref MeshCollisionManifoldsProcessCount) - 1;
    }

    /// <summary>
    /// <para>Returns and moves to the next mesh triangle to process.</para>
    /// </summary> 
    public int GetNextTriangleManifoldToProcess() {
      return Interlocked.Increment(ref TriangleCollisionManifoldsProcessCount) - 1;
    }

    /// <summary>
    /// <para>Returns and moves to the next trigger manifold to process.</para>
    /// </summary> 
    public int GetNextTriggerManifoldToProcess() {
      return Interlocked.Increment(ref TriggerManifoldsProcessCount) - 1;
    }
  }
}
