namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Task;

  /// <summary>
  /// The 2D physics engine of a game: owns the <see cref="Scene2D"/> and steps it. The frame and
  /// user code reach it through <see cref="Api"/> (main thread) and <see cref="Api.ThreadSafeApi"/>
  /// (one per simulation thread).
  /// </summary>
  public unsafe class PhysicsEngine2D {
    internal Scene2D* _scene;
    internal ICollisionCallbacks2D _callbacks;
    readonly FrameContext _context;

    internal PhysicsEngine2D(FrameContext context) {
      _context = context;
      _scene = Scene2D.Allocate(context);
    }

    internal void Dispose() {
      // The pointer is cleared after freeing, so a second Dispose does nothing.
      if (_scene != null) {
        Scene2D.Free(_scene, _context.Allocator);
        _scene = null;
      }
    }

    internal void OnFrameSimulationBegin(FrameBase f) {
      // Queries of the previous simulation are dropped, so refs taken then no longer resolve.
      _scene->ResetScene(f);
    }

    internal void OnFrameSimulationEnd() {
    }

    void SetCallbacks(FrameBase frame, EntityRef entity, CallbackFlags flags) {
      if (flags == CallbackFlags.None) {
        // Clearing every flag drops the component.
        if (frame.Has<PhysicsCallbacks2D>(entity)) {
          frame.Remove<PhysicsCallbacks2D>(entity);
        }
        return;
      }
      if (frame.Has<PhysicsCallbacks2D>(entity) == false) {
        frame.Set(entity, new PhysicsCallbacks2D());
      }
      var callbacks = frame.Unsafe.GetPointer<PhysicsCallbacks2D>(entity);
      // The gathered contacts are kept when the same flags are set again.
      if (callbacks->Flags != flags) {
        callbacks->Flags = flags;
        callbacks->ListCount = 0;
      }
    }

    TaskHandle Update(FrameBase frame, ICollisionCallbacks2D callbacks, FP dt, TaskHandle taskHandle) {
      // Stored before stepping, so the callback task reaches them through the context's engine.
      _callbacks = callbacks;
      return _scene->Update(frame, dt, taskHandle);
    }

    bool IsValidQueryRef(FrameThreadSafe frame, in PhysicsQueryRef queryRef) {
      // A ref from an earlier frame carries another version and is rejected even when its index
      // is still in range.
      return queryRef.Index >= 0 &&
             queryRef.Index < _scene->HitCollectionsCount &&
             queryRef.Version == Scene2D.GetPhysicsQueryVersion(frame);
    }

    bool TryGetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef, out HitCollection queryHits) {
      if (IsValidQueryRef(frame, queryRef)) {
        queryHits = _scene->HitCollections[queryRef.Index];
        return true;
      }
      queryHits = default;
      return false;
    }

    PhysicsQueryRef AddOverlapShapeQuery(FrameBase frame, FPVector2* position, FP* rotation, Shape2D* shape, int layerMask, QueryOptions options, FP? verticalPosition, FP? height) {
      return _scene->AddBroadphaseShapeOverlap(frame, position, rotation, shape, layerMask, options, verticalPosition, height);
    }

    HitCollection OverlapShape(FrameThreadSafe frame, FPVector2* position, FP* rotation, Shape2D* shape, int layerMask, QueryOptions options, FP? verticalPosition, FP? height) {
      // The collection is temporary: its hits live in the frame's temp memory until the frame ends.
      var collection = new HitCollection(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, frame.Context);
      Scene2D.OverlapShape(frame, _scene, &collection, position, rotation, shape, layerMask, options, verticalPosition, height);
      return collection;
    }

    PhysicsQueryRef AddLinecastQuery(FrameBase frame, FPVector2* start, FPVector2* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      return _scene->AddBroadphaseLinecast(frame, start, end, firstHitOnly, layerMask, options);
    }

    HitCollection Linecast(FrameThreadSafe frame, FPVector2* start, FPVector2* end, bool firstHitOnly, int layerMask, QueryOptions options) {
      var collection = new HitCollection(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, frame.Context);
      Scene2D.Linecast(frame, _scene, &collection, start, end, firstHitOnly, layerMask, options);
      return collection;
    }

    PhysicsQueryRef AddShapeCastQuery(FrameBase frame, FPVector2* start, FP* rotation, Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      return _scene->AddBroadphaseShapeCast(frame, start, rotation, shape, translation, firstHitOnly, layerMask, options);
    }

    HitCollection ShapeCast(FrameThreadSafe frame, FPVector2* start, FP* rotation, Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options) {
      var collection = new HitCollection(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection.Modes.Temp, frame.Context);
      Scene2D.ShapeCast(frame, _scene, &collection, start, rotation, shape, translation, firstHitOnly, layerMask, options);
      return collection;
    }

    /// <summary>
    /// API of the PhysicsEngine2D instance accessible from the user code.
    /// </summary>
    public class Api {
      /// <summary>
      /// The part of the API that is safe to use from any simulation thread; one exists per
      /// thread, each with its own FrameThreadSafe.
      /// </summary>
      public struct ThreadSafeApi {
        internal FrameThreadSafe Frame;
        internal PhysicsEngine2D PhysicsEngine2D;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection queryHits) {
          return PhysicsEngine2D.TryGetQueryHits(Frame, queryRef, out queryHits);
        }

        /// <summary>
        /// Returns every entry overlapping the shape placed at realPosition and realRotation.
        /// With a vertical position and height, only entries whose vertical span meets that range
        /// count; without them the vertical extent is not checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HitCollection OverlapShape(FPVector2 realPosition, FP realRotation, Shape2D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll, FP? position = null, FP? height = null) {
          return PhysicsEngine2D.OverlapShape(Frame, &realPosition, &realRotation, &shape, layerMask, options, position, height);
        }

        /// <summary>
        /// The nearest hit of the ray from origin along direction over distance, or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? Raycast(FPVector2 origin, FPVector2 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
          return Linecast(origin, origin + direction * distance, layerMask, options);
        }

        /// <summary>
        /// The hit nearest start on the line from start to end, or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? Linecast(FPVector2 start, FPVector2 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
          return First(PhysicsEngine2D.Linecast(Frame, &start, &end, true, layerMask, options));
        }

        /// <summary>
        /// The first hit of the shape moved from start along translation, or null; its
        /// CastDistanceNormalized is the fraction of the translation at contact.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Hit? ShapeCast(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
          return First(PhysicsEngine2D.ShapeCast(Frame, &start, &rotation, &shape, &translation, true, layerMask, options));
        }

        static Hit? First(HitCollection hits) => hits.Count > 0 ? hits[0] : null;
      }

      ThreadSafeApi _mainThread;
      internal ThreadSafeApi[] ThreadSafe;

      public Api(FrameBase frame, int threadCount) {
        var engine = frame.Context.Physics2D;
        // Thread 0 is the main simulation thread, so threadCount must be at least 1.
        ThreadSafe = new ThreadSafeApi[threadCount];
        for (int t = 0; t < threadCount; ++t) {
          ThreadSafe[t] = new ThreadSafeApi {
            Frame = new FrameThreadSafe(frame, t),
            PhysicsEngine2D = engine
          };
        }
        _mainThread = ThreadSafe[0];
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetCallbacks(EntityRef entity, CallbackFlags flags) {
        _mainThread.PhysicsEngine2D.SetCallbacks(_mainThread.Frame, entity, flags);
      }

      /// <summary>
      /// Loads the frame's map into the scene. Skipped when the game runs without 2D physics.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Init() {
        Init(_mainThread.Frame.Map);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Init(AssetRef<Map> mapRef) {
        var engine = _mainThread.PhysicsEngine2D;
        if (engine != null) {
          engine._scene->InitScene(_mainThread.Frame, mapRef);
        }
      }

      /// <summary>
      /// Steps the scene after the given task, reporting contacts to callbacks; returns the handle
      /// later tasks depend on (the given one when there is no 2D physics).
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TaskHandle Update(ICollisionCallbacks2D callbacks, FP dt, TaskHandle taskHandle) {
        return _mainThread.PhysicsEngine2D?.Update(_mainThread.Frame, callbacks, dt, taskHandle) ?? taskHandle;
      }

      /// <summary>
      /// Takes the bucketing data of the frame's current map, after the map changed.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetMap() {
        var engine = _mainThread.PhysicsEngine2D;
        if (engine != null) {
          FrameBase frame = _mainThread.Frame;
          engine._scene->ResetCurrentMap(frame, frame.Map);
        }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry2D* GetDynamicEntry(EntityRef entity) {
        return _mainThread.PhysicsEngine2D._scene->GetDynamicEntry(entity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal bool TryGetDynamicEntry(EntityRef entity, out Entry2D* entry) {
        return _mainThread.PhysicsEngine2D._scene->TryGetDynamicEntry(entity, out entry);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry2D* GetDynamicCompoundEntry(EntityRef entity, int offsetInCompound) {
        return _mainThread.PhysicsEngine2D._scene->GetDynamicCompoundEntry(entity, offsetInCompound);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal bool TryGetDynamicCompoundEntry(EntityRef entity, int offsetInCompound, out Entry2D* entry) {
        return _mainThread.PhysicsEngine2D._scene->TryGetDynamicCompoundEntry(entity, offsetInCompound, out entry);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Entry2D* GetStaticEntry(AssetGuid map, int staticColliderIdx) {
        return _mainThread.PhysicsEngine2D._scene->GetStaticEntry(map, staticColliderIdx);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal bool TryGetStaticEntry(AssetGuid map, int staticColliderIdx, out Entry2D* entry) {
        return _mainThread.PhysicsEngine2D._scene->TryGetStaticEntry(map, staticColliderIdx, out entry);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection queryHits) {
        return _mainThread.TryGetQueryHits(queryRef, out queryHits);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public HitCollection OverlapShape(FPVector2 realPosition, FP realRotation, Shape2D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll, FP? position = null, FP? height = null) {
        return _mainThread.OverlapShape(realPosition, realRotation, shape, layerMask, options, position, height);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? Raycast(FPVector2 origin, FPVector2 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.Raycast(origin, direction, distance, layerMask, options);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? Linecast(FPVector2 start, FPVector2 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.Linecast(start, end, layerMask, options);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Hit? ShapeCast(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.ShapeCast(start, rotation, shape, translation, layerMask, options);
      }

      /// <summary>
      /// The deferred forms of the casts: the next physics step resolves them (keeping only the
      /// nearest hit with firstHitOnly), and their hits are read like an overlap query's.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddRaycastQuery(FPVector2 origin, FPVector2 direction, FP distance, bool firstHitOnly = false, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
        var end = origin + direction * distance;
        return _mainThread.PhysicsEngine2D.AddLinecastQuery(_mainThread.Frame, &origin, &end, firstHitOnly, layerMask, options);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddLinecastQuery(FPVector2 start, FPVector2 end, bool firstHitOnly = false, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine2D.AddLinecastQuery(_mainThread.Frame, &start, &end, firstHitOnly, layerMask, options);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddShapeCastQuery(FPVector2 start, FP rotation, Shape2D shape, FPVector2 translation, bool firstHitOnly = false, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll) {
        return _mainThread.PhysicsEngine2D.AddShapeCastQuery(_mainThread.Frame, &start, &rotation, &shape, &translation, firstHitOnly, layerMask, options);
      }

      /// <summary>
      /// Adds an overlap query that the next physics step resolves; its hits are read through the
      /// returned ref with <see cref="TryGetQueryHits"/> during the rest of this frame.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public PhysicsQueryRef AddOverlapShapeQuery(FPVector2 realPosition, FP realRotation, Shape2D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll, FP? position = null, FP? height = null) {
        return _mainThread.PhysicsEngine2D.AddOverlapShapeQuery(_mainThread.Frame, &realPosition, &realRotation, &shape, layerMask, options, position, height);
      }
    }
  }
}
