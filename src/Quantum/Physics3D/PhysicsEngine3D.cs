/*
 * Runs the 3D physics engine for a frame context and exposes it to gameplay code. The engine owns
 * an unmanaged Scene3D, allocated in the constructor and freed in Dispose, plus a TriangleMesh for
 * static mesh colliders. Its private methods forward scene lifecycle calls, immediate and
 * broadphase-deferred queries, and collider toggles to the scene, and its own CheckOverlap
 * overloads recurse through compound shapes down to narrow checks. Deferred queries return a
 * PhysicsQueryRef whose hits are read back later, accepted only if its index is in range and its
 * version matches the frame. The nested Api class holds one ThreadSafeApi per thread, each pairing
 * a FrameThreadSafe with the engine, and routes its main-thread calls through slot 0.
 */
using System;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Task;
#pragma warning disable 0109

namespace Quantum.Physics3D
{
	public unsafe partial class PhysicsEngine3D
	{
		/// <summary>
		/// Unmanaged scene owned by this engine: allocated from the context in the constructor,
		/// released through the context allocator in Dispose and then nulled; the forwarding
		/// methods dereference it without a check, so they belong between construction and Dispose.
		/// </summary>
		internal Scene3D* _scene3D;
		/// <summary>
		/// Mesh for static mesh colliders; its Predicted flag is set around each frame's
		/// simulation, and SetStaticColliderEnabled enables or disables mesh colliders on it.
		/// </summary>
		internal TriangleMesh _sceneMesh;
		/// <summary>
		/// Context whose allocator backs the scene and persistent hit collections, and which is
		/// handed to the temporary collections built by the query helpers.
		/// </summary>
		private FrameContext _context;
		/// <summary>
		/// Collision callback sink, overwritten on every Update call before the scene update
		/// starts.
		/// </summary>
		internal ICollisionCallbacks3D _callbacks;

		/// <summary>
		/// Keeps an entity's PhysicsCallbacks3D component in step with the requested flags. None
		/// with no component is a no-op, and None with a component removes it. Any other value adds
		/// the component if missing and stores the flags when they differ. Example: an entity
		/// without the component asked for None returns at once; an entity that already has the
		/// component asked for None loses it; asking again for the flags it already holds changes
		/// nothing.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void SetCallbacks(FrameBase frame, EntityRef entity, Quantum.CallbackFlags flags)
		{
			if(flags == CallbackFlags.None && frame.Has<PhysicsCallbacks3D>(entity) == false)
				return;
			
			// Reached with None only when the component already exists, so this Set runs only for
			// non-None flags on an entity that lacks the component.
			if (frame.Has<PhysicsCallbacks3D>(entity) == false)
				frame.Set(entity, new PhysicsCallbacks3D());
			
			// Switching callbacks off removes the component outright, so the pointer fetch below
			// is never reached with None.
			if (flags == CallbackFlags.None)
			{
				frame.Remove<PhysicsCallbacks3D>(entity);
				return;
			}
			
			var callbacks = frame.Unsafe.GetPointer<PhysicsCallbacks3D>(entity);
			// Only a real change of flags clears ListCount; repeating the same flags every tick
			// leaves the count as it is.
			if (callbacks->Flags != flags)
			{
				callbacks->Flags = flags;
				callbacks->ListCount = 0;
			}
		}
		/// <summary>
		/// Entities without the component report None, the same state SetCallbacks leaves after a
		/// None request.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		CallbackFlags GetCallbacks(FrameBase frame, EntityRef entity)
		{
			if (frame.Unsafe.TryGetPointer<PhysicsCallbacks3D>(entity, out var callbacks) == false)
				return CallbackFlags.None;
			return callbacks->Flags;
		}
		/// <summary>
		/// Clears only ListCount and keeps the flags; an entity without the component is left
		/// alone.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void ResetCallbacks(FrameBase frame, EntityRef entity)
		{
			if(frame.Unsafe.TryGetPointer<PhysicsCallbacks3D>(entity, out var callbacks))
				callbacks->ListCount = 0;
		}
		/// <summary>
		/// Hands the frame and map reference to the scene; Api.Init passes either the frame's own
		/// map or one given by the caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void Init(FrameBase frame, AssetRef<Map> mapRef)
		{
			_scene3D->InitScene(frame, mapRef);
		}
		/// <summary>
		/// The same scene reset that OnFrameSimulationBegin runs, exposed for explicit calls
		/// through Api.ResetScene.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void ResetScene(FrameBase frame)
		{
			_scene3D->ResetScene(frame);
		}
		/// <summary>
		/// The sink is stored before the scene update starts, so it is already in place for the
		/// whole update; the scene's task handle is returned unchanged for the caller to chain on.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		TaskHandle Update(FrameBase frame, ICollisionCallbacks3D callbacks, FP dt, TaskHandle taskHandle)
		{
			_callbacks = callbacks;
			return _scene3D->Update(frame, dt, taskHandle);
		}
		/// <summary>
		/// Reloads the scene for the frame's current map first, then resets the mesh's map data;
		/// the mesh is reached through the engine attached to the frame's context, not through this
		/// instance's field.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void ResetMap(FrameBase f)
		{
			// Load the new map
			_scene3D->ResetCurrentMap(f, f.Map);
			
			// Reset mesh data reference
			f.Context.Physics3D._sceneMesh.ResetCurrentMap();
		}
		/// <summary>
		/// Resolves the map asset from the id of the scene's CurrentMap, so it reports the map the
		/// scene holds.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		Map Map(FrameThreadSafe frame)
		{
			// Link to map.
			return frame.FindAsset<Map>(_scene3D->CurrentMap.Id);
		}
		/// <summary>
		/// Allocates a zeroed block for the struct from the context allocator and builds a
		/// Persistent collection in it with the given starting capacity, 64 by default. The caller
		/// owns the result and must return it through FreePersistentHitCollection3D, which releases
		/// both the items and the block.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		HitCollection3D* AllocatePersistentHitCollection3D(int defaultCapacity = 64)
		{
			var collection = (HitCollection3D*)_context.Allocator.AllocAndClear(sizeof(HitCollection3D));
			*collection = new HitCollection3D(defaultCapacity, HitCollection3D.Modes.Persistent, _context);
			return collection;
		}
		/// <summary>
		/// Null is ignored. The collection's own storage is freed before the struct block, because
		/// Free is called on the struct and must still be able to read it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void FreePersistentHitCollection3D(HitCollection3D* collection)
		{
			if (collection == null)
				return;
			collection->Free(_context.Allocator);
			_context.Allocator.Free(collection);
		}
		/// <summary>
		/// A ref is accepted only if its index lies in [0, HitCollectionsCount) and its version
		/// equals the frame's current query version. Example: with 3 collections, index 2 at the
		/// current version passes, index 3 fails, and a ref holding a different version fails even
		/// when its index is in range.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		bool IsValidQueryRef(FrameThreadSafe frame, in PhysicsQueryRef queryRef)
		{
			return queryRef.Index >= 0 &&
			       queryRef.Index < _scene3D->HitCollectionsCount &&
			       queryRef.Version == Scene3D.GetPhysicsQueryVersion(frame);
		}
		/// <summary>
		/// An invalid ref throws IndexOutOfRangeException, whose message gives the valid range and
		/// the current version; otherwise the stored collection struct at that index is returned by
		/// value.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		HitCollection3D GetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef)
		{
			if (IsValidQueryRef(frame, queryRef) == false)
				throw new IndexOutOfRangeException($"{queryRef} is invalid. Valid index range is [0, {_scene3D->HitCollectionsCount}) and Version is {Scene3D.GetPhysicsQueryVersion(frame)}.");
			return _scene3D->HitCollections[queryRef.Index];
		}
		
		/// <summary>
		/// Non-throwing form of GetQueryHits: an invalid ref yields default and false.
		/// </summary>
		bool TryGetQueryHits(FrameThreadSafe frame, in PhysicsQueryRef queryRef, out HitCollection3D queryHits)
		{
			if (IsValidQueryRef(frame, queryRef))
			{
				queryHits = _scene3D->HitCollections[queryRef.Index];
				return true;
			}
			queryHits = default;
			return false;
		}
		/// <summary>
		/// Hands out the scene's own collection array pointer and count, not a copy; with no
		/// collections it returns false, a null pointer and count 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		bool GetAllQueriesHits(out HitCollection3D* queriesHits, out int queriesCount)
		{
			if (_scene3D->HitCollectionsCount > 0)
			{
				queriesHits = _scene3D->HitCollections;
				queriesCount = _scene3D->HitCollectionsCount;
				return true;
			}

			queriesHits = default;
			queriesCount = 0;
			return false;
		}
		
		/// <summary>
		/// Narrow-phase test of two shapes, either of which may be a compound. A compound is
		/// expanded into its child shapes and each child pair is checked by recursion, every child
		/// using its parent's transform; only leaf pairs reach the distance cull and NarrowChecks.
		/// Each overlap appends a hit built from *hit to hits. The result is whether hits holds any
		/// entry, so entries present before the call also make it true, except that a culled leaf
		/// pair returns false directly.
		/// </summary>
		bool CheckOverlap(FrameThreadSafe frame, HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Shape3D* shapeB, Transform3D* transformB, Hit3D* hit)
		{
			if (shapeA->_type == Shape3DType.Compound)
			{
				// Both sides compound: every child of A is paired with every child of B, so
				// compounds of 3 and 4 children give 12 leaf checks.
				shapeA->Compound.GetShapes(frame, out Shape3D* compoundShapeA, out var countA);
				if (shapeB->_type == Shape3DType.Compound)
				{
					shapeB->Compound.GetShapes(frame, out Shape3D* compoundShapeB, out var countB);
					for (int i = 0; i < countA; i++)
					{
						Shape3D* shape = &compoundShapeA[i];
						for (int j = 0; j < countB; j++)
						{
							Shape3D* otherShape = &compoundShapeB[j];
							CheckOverlap(frame, hits, shape, transformA, otherShape, transformB, hit);
						}
					}
				}
				else
				{
					for (int i = 0; i < countA; i++)
					{
						Shape3D* shape = &compoundShapeA[i];
						CheckOverlap(frame, hits, shape, transformA, shapeB, transformB, hit);
					}
				}
			}
			else if (shapeB->_type == Shape3DType.Compound)
			{
				shapeB->Compound.GetShapes(frame, out Shape3D* compoundShapeB, out var countB);
				for (int j = 0; j < countB; j++)
				{
					Shape3D* otherShape = &compoundShapeB[j];
					CheckOverlap(frame, hits, shapeA, transformA, otherShape, transformB, hit);
				}
			}
			else
			{
				// Bounding-sphere cull compared in squared form to avoid a square root. Example:
				// broad radii 1 and 2 give minR 3; centres 4 apart (16 > 9) are rejected, and
				// centres exactly 3 apart (9 > 9 is false) go on to the narrow check.
				var minR = shapeA->BroadRadius + shapeB->BroadRadius;
				// Early-cullout
				var distSqr = FPVector3.DistanceSquared(transformA->Position, transformB->Position);
				if (distSqr > minR * minR)
					return false;

				// Trigger the actual narrow check (all shape combinations)
				CollisionResultInfo3D info = new CollisionResultInfo3D();
				// Each shape's narrow data is filled from its own transform's position and
				// rotation before the pair is handed to NarrowChecks.
				NarrowData3D dataA = new NarrowData3D();
				NarrowData3D.InitFromTransform(&dataA, shapeA, transformA->Position, transformA->Rotation);
				NarrowData3D dataB = new NarrowData3D();
				NarrowData3D.InitFromTransform(&dataB, shapeB, transformB->Position, transformB->Rotation);
				bool inside = false;
				// Try to invert shapes to replicate the expectation that shapeA will be the first and shapeB will be the second
				bool invert = NarrowChecks.ShouldInvertShapes(shapeB, shapeA);
				if (invert)
				{
					info.InvertNormal = !info.InvertNormal;
					inside = NarrowChecks.Check(shapeA, shapeB, &dataA, &dataB, detailed: true, &info);
				}
				else
				{
					inside = NarrowChecks.Check(shapeB, shapeA, &dataB, &dataA, detailed: true, &info);
				}

				// On overlap the caller's *hit is copied, the narrow result is written into the
				// copy and the copy is appended, so fields the result does not overwrite come from
				// the caller's hit and *hit itself is left unchanged.
				if (inside == true)
				{
					// Convert to HitInfo
					Hit3D hitInfo = *hit;
					CollisionResultInfo3D.UpdateHitWithResult(&info, ref hitInfo);
					hits->Add(hitInfo, frame.Context);
				}
			}
			return hits->Count > 0;
		}
		
		/// <summary>
		/// Shape-versus-triangle form: a compound recurses per child with the same transform, and a
		/// leaf shape is tested against the triangle with smooth sphere-mesh handling switched off.
		/// No distance cull is made on this path.
		/// </summary>
		bool CheckOverlap(FrameThreadSafe frame, HitCollection3D* hits, Shape3D* shape, Transform3D* transform, TriangleCCW* tri, Hit3D* hit)
		{
			if (shape->_type == Shape3DType.Compound)
			{
				shape->Compound.GetShapes(frame, out Shape3D* compoundShape, out var count);
				for (int i = 0; i < count; i++)
				{
					Shape3D* childShape = &compoundShape[i];
					CheckOverlap(frame, hits, childShape, transform, tri, hit);
				}
			}
			else
			{
				// Trigger the actual narrow check (all shape combinations)
				CollisionResultInfo3D info = new CollisionResultInfo3D();
				NarrowData3D dataA = new NarrowData3D();
				NarrowData3D.InitFromTransform(&dataA, shape, transform->Position, transform->Rotation);
				bool inside = NarrowChecks.Check(shape, &dataA, tri, detailed: true, useSmoothSphereMeshCollision: false, &info);
				if (inside == true)
				{
					// Convert to HitInfo
					Hit3D hitInfo = *hit;
					CollisionResultInfo3D.UpdateHitWithResult(&info, ref hitInfo);
					// The converted normal is negated, so hits from this path carry the opposite
					// of the normal in the narrow result.
					hitInfo.Normal = -hitInfo.Normal;
					hits->Add(hitInfo, frame.Context);
				}
			}
			return hits->Count > 0;
		}
		
		/// <summary>
		/// Tests shapeA at transformA against whatever *hit refers to. A compound shapeA is first
		/// split into children, each run through this same overload. A leaf shapeA is tested
		/// against the hit's physics entry: the scene mesh triangle at hit-&gt;TriangleIndex when
		/// that entry is a mesh, and the entry's own shape and transform otherwise. A hit that
		/// resolves to no entry adds nothing.
		/// </summary>
		bool CheckOverlap(FrameThreadSafe frame, HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Hit3D* hit)
		{
			// Resolve narrow information for the potential hit
			if (shapeA->_type == Shape3DType.Compound)
			{
				shapeA->Compound.GetShapes(frame, out Shape3D* compoundShape, out var count);
				for (int i = 0; i < count; i++)
				{
					Shape3D* shapeB = &compoundShape[i];
					CheckOverlap(frame, hits, shapeB, transformA, hit);
				}
			}
			else if (hit->TryGetPhysicsEntry(frame, out var entryB))
			{
				if (entryB->Shape->_type == Shape3DType.Mesh)
				{
					// Mesh entries are tested one triangle at a time, so the hit has to carry the
					// index of the triangle it refers to.
					var meshTri = SceneMesh.GetTriangle(hit->TriangleIndex);
					CheckOverlap(frame, hits, shapeA, transformA, meshTri, hit);
				}
				else
				{
					CheckOverlap(frame, hits, shapeA, transformA, entryB->Shape, entryB->Transform3D, hit);
				}
			}
			return hits->Count > 0;
		}
		/// <summary>
		/// Registers a linecast with the scene's broadphase and returns its ref; the hits are read
		/// later with GetQueryHits or TryGetQueryHits using that ref.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		PhysicsQueryRef AddLinecastQuery(FrameBase frame, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options)
		{
			return _scene3D->AddBroadphaseLinecast(frame, start, end, firstHitOnly, layerMask, options);
		}
		/// <summary>
		/// Immediate linecast into a new Temp collection sized by the physics config's default
		/// capacity; the collection is returned by value.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		HitCollection3D Linecast(FrameThreadSafe frame, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options)
		{
			HitCollection3D collection = new HitCollection3D(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _context);
			Scene3D.Linecast(frame, _scene3D, &collection, start, end, firstHitOnly, layerMask, options);
			return collection;
		}
		/// <summary>
		/// Same query, filling a collection supplied by the caller instead of creating one.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void Linecast(FrameThreadSafe frame, HitCollection3D* collection, FPVector3* start, FPVector3* end, bool firstHitOnly, int layerMask, QueryOptions options)
		{
			Scene3D.Linecast(frame, _scene3D, collection, start, end, firstHitOnly, layerMask, options);
		}
		/// <summary>
		/// Shape-cast counterpart of AddLinecastQuery: start, rotation, shape and translation
		/// pointers go straight to the scene broadphase.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		PhysicsQueryRef AddShapeCastQuery(FrameBase frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options)
		{
			return _scene3D->AddBroadphaseShapeCast(frame, start, rotation, shape, translation, firstHitOnly, layerMask, options);
		}
		/// <summary>
		/// Same pattern as the immediate Linecast: a new Temp collection with the default capacity
		/// is filled and returned.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		HitCollection3D ShapeCast(FrameThreadSafe frame, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options)
		{
			HitCollection3D collection = new HitCollection3D(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _context);
			Scene3D.ShapeCast(frame, _scene3D, &collection, start, rotation, shape, translation, firstHitOnly, layerMask, options);
			return collection;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void ShapeCast(FrameThreadSafe frame, HitCollection3D* collection, FPVector3* start, FPQuaternion* rotation, Shape3D* shape, FPVector3* translation, bool firstHitOnly, int layerMask, QueryOptions options)
		{
			Scene3D.ShapeCast(frame, _scene3D, collection, start, rotation, shape, translation, firstHitOnly, layerMask, options);
		}
		/// <summary>
		/// Overlap queries take a position and rotation only, with no translation or firstHitOnly
		/// flag.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		PhysicsQueryRef AddOverlapShapeQuery(FrameBase frame, FPVector3* pos, FPQuaternion* rot, Shape3D* shape, int layerMask, QueryOptions options)
		{
			return _scene3D->AddBroadphaseShapeOverlap(frame, pos, rot, shape, layerMask, options);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		HitCollection3D OverlapShape(FrameThreadSafe frame, FPVector3* pos, FPQuaternion* rot, Shape3D* shape, int layerMask, QueryOptions options)
		{
			HitCollection3D collection = new HitCollection3D(frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _context);
			Scene3D.OverlapShape(frame, _scene3D, &collection, pos, rot, shape, layerMask, options);
			return collection;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		void OverlapShape(FrameThreadSafe frame, HitCollection3D* collection, FPVector3* pos, FPQuaternion* rot, Shape3D* shape, int layerMask, QueryOptions options)
		{
			Scene3D.OverlapShape(frame, _scene3D, collection, pos, rot, shape, layerMask, options);
		}
		
		/// <summary>
		/// Switches a static collider on or off in the frame's physics state. Nothing happens when
		/// the frame's map is not the map that state tracks, and an Immutable collider throws
		/// before any state changes. For a mesh collider on a verified frame the scene mesh is
		/// updated as well. That step throws while the collider's runtime triangles are being
		/// edited, and by then the enabled flag has already been written.
		/// </summary>
		void SetStaticColliderEnabled(FrameBase frame, int staticColliderIndex, bool enabled)
		{
			var map = frame.Map;

			if (map != frame._physicsStateInternal3D->MapStaticCollidersState.TrackedMap)
				return;

			if (map.StaticColliders3D[staticColliderIndex].StaticData.MutableMode == PhysicsCommon.StaticColliderMutableMode.Immutable)
			{
				throw new System.InvalidOperationException($"Can't enable or disable static collider at index {staticColliderIndex} as it's marked as Immutable.");
			}

			frame._physicsStateInternal3D->MapStaticCollidersState.SetStaticColliderEnabled(frame.Heap, staticColliderIndex, enabled);
			
			// Frames that are not verified change only the enabled flag and leave the scene mesh
			// alone.
			if (frame.IsVerified && map.StaticColliders3D[staticColliderIndex].ShapeType == Shape3DType.Mesh)
			{
				if (map.CollidersRuntimeTriangles[staticColliderIndex].IsEditing)
					throw new System.InvalidOperationException("Can't enable or disable a mesh collider while it is being edited.");
				
				if (enabled)
					SceneMesh.EnableStaticColliderInternal(frame, staticColliderIndex);
				else
					SceneMesh.DisableStaticColliderInternal(frame, staticColliderIndex);
			}
		}
		/// <summary>
		/// Reads the flag from the frame's heap-backed collider state; unlike the setter it does
		/// not compare the frame's map with the tracked map.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		
		bool IsStaticColliderEnabled(FrameBase frame, int staticColliderIndex)
		{
			return frame._physicsStateInternal3D->MapStaticCollidersState.IsStaticColliderEnabled(frame.Heap, staticColliderIndex);
		}

		/// <summary>
		/// Read-only access to the mesh field, which the constructor sets.
		/// </summary>
		public TriangleMesh SceneMesh
		{
			get { return _sceneMesh; }
		}

		/// <summary>
		/// The context is stored first; its allocator is what Dispose later uses to free the scene
		/// that Scene3D.Allocate creates here.
		/// </summary>
		internal PhysicsEngine3D(FrameContext context)
		{
			_context = context;
			_scene3D = Scene3D.Allocate(context);
			_sceneMesh = new TriangleMesh(context);
		}

		/// <summary>
		/// The scene pointer is nulled after it is freed, so a repeated call does not free the
		/// scene twice.
		/// </summary>
		internal void Dispose()
		{
			_sceneMesh.Dispose();
			if (_scene3D != null)
			{
				Scene3D.Free(_scene3D, _context.Allocator);
				_scene3D = null;
			}
		}

		/// <summary>
		/// Called as each frame's simulation starts: the mesh takes the frame's prediction state
		/// and the scene is reset for the frame.
		/// </summary>
		internal void OnFrameSimulationBegin(FrameBase f)
		{
			_sceneMesh.Predicted = f.IsPredicted;
			_scene3D->ResetScene(f);
		}

		/// <summary>
		/// Once simulation ends the mesh is marked predicted again whatever frame just ran, so work
		/// between simulations sees Predicted set to true.
		/// </summary>
		internal void OnFrameSimulationEnd()
		{
			_sceneMesh.Predicted = true;
		}
		
		/// <summary>
		/// API of the PhysicsEngine3D instance accessible from the user code.
		/// </summary>
		public class Api
		{
			/// <summary>
			/// Pairs one thread's FrameThreadSafe with the shared engine. Most members forward to
			/// the engine with that frame, so each thread queries through its own frame view. The
			/// concrete-shape CheckOverlap overloads call CollisionChecks directly and do not use
			/// the engine.
			/// </summary>
			public struct ThreadSafeApi
			{
				internal FrameThreadSafe Frame;
				internal PhysicsEngine3D PhysicsEngine3D;
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public CallbackFlags GetCallbacks(EntityRef entity)
				{
					return PhysicsEngine3D.GetCallbacks(Frame, entity);
				}
				
				/// <summary>
				/// Resolved on each read through the engine from the scene's current map id.
				/// </summary>
				public readonly Map Map
				{
					[MethodImpl(MethodImplOptions.AggressiveInlining)]
					get { return PhysicsEngine3D.Map(Frame); }
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D* AllocatePersistentHitCollection3D(int defaultCapacity = 64)
				{
					return PhysicsEngine3D.AllocatePersistentHitCollection3D(defaultCapacity);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void FreePersistentHitCollection3D(HitCollection3D* collection)
				{
					PhysicsEngine3D.FreePersistentHitCollection3D(collection);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool IsValidQueryRef(in PhysicsQueryRef queryRef)
				{
					return PhysicsEngine3D.IsValidQueryRef(Frame, queryRef);
				}
				
				/// <summary>
				/// Builds a ref from the raw index and the frame's current version, so the version
				/// test always passes and only the index range is checked.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				[System.Obsolete("Use 'GetQueryHits(in PhysicsQueryRef)' overload instead.")]
				public HitCollection3D GetQueryHits(int index)
				{
					var queryRef = new PhysicsQueryRef(index, Scene3D.GetPhysicsQueryVersion(Frame));
					return PhysicsEngine3D.GetQueryHits(Frame, queryRef);
				}
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				
				public HitCollection3D GetQueryHits(in PhysicsQueryRef queryRef)
				{
					return PhysicsEngine3D.GetQueryHits(Frame, queryRef);
				}
				/// <summary>
				/// Same construction for the Try form: an index outside the range gives false
				/// rather than an exception.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				[System.Obsolete("Use 'TryGetQueryHits(in PhysicsQueryRef, out HitCollection3D)' overload instead.")]
				public bool TryGetQueryHits(int index, out HitCollection3D queryHits)
				{
					var queryRef = new PhysicsQueryRef(index, Scene3D.GetPhysicsQueryVersion(Frame));
					return PhysicsEngine3D.TryGetQueryHits(Frame, queryRef, out queryHits);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection3D queryHits)
				{
					return PhysicsEngine3D.TryGetQueryHits(Frame, queryRef, out queryHits);
				}
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool GetAllQueriesHits(out HitCollection3D* queriesHits, out int queriesCount)
				{
					return PhysicsEngine3D.GetAllQueriesHits(out queriesHits, out queriesCount);
				}
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Hit3D* hit)
				{
					return PhysicsEngine3D.CheckOverlap(Frame, hits, shapeA, transformA, hit);
				}
				
				/// <summary>
				/// Creates a Temp collection with the config's default capacity on Frame.Context,
				/// runs the hit-based check into it and returns it by value.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D CheckOverlap(Shape3D* shapeA, Transform3D* transformA, Hit3D* hit)
				{
					HitCollection3D collection = new HitCollection3D(Frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, Frame.Context);
					PhysicsEngine3D.CheckOverlap(Frame, &collection, shapeA, transformA, hit);
					return collection;
				}
				/// <summary>
				/// The concrete-shape overloads skip compounds, the distance cull and hit
				/// collections; they return the CollisionChecks answer and its details in result.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.SphereShape shapeA, FPVector3 positionA, Shape3D.SphereShape shapeB, FPVector3 positionB, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(shapeA, shapeB, positionA, positionB, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition, Shape3D.BoxShape boxShape, Transform3D* boxTransform, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(sphereShape, boxShape, spherePosition, boxTransform, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform, Shape3D.SphereShape sphereShape, FPVector3 spherePosition, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(boxShape, sphereShape, boxTransform, spherePosition, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition, Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(sphereShape, capsuleShape, spherePosition, capsuleTransform, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform, Shape3D.SphereShape sphereShape, FPVector3 spherePosition, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(capsuleShape, sphereShape, capsuleTransform, spherePosition, out result);
				}
				
				/// <summary>
				/// smoothSphereMeshCollision is passed through here, whereas the Shape3D-based
				/// CheckOverlap always sets it to false.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition, TriangleCCW* tri, bool smoothSphereMeshCollision, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(sphereShape, tri, spherePosition, smoothSphereMeshCollision, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.BoxShape boxShapeA, Transform3D* transformA, Shape3D.BoxShape boxShapeB, Transform3D* transformB, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(boxShapeA, boxShapeB, transformA, transformB, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform, Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform, Shape3D.BoxShape boxShape, Transform3D* boxTransform, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(capsuleShape, boxShape, capsuleTransform, boxTransform, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform, TriangleCCW* tri, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(boxShape, boxTransform, tri, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.CapsuleShape capsuleShapeA, Transform3D* capsuleTransformA, Shape3D.CapsuleShape capsuleShapeB, Transform3D* capsuleTransformB, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(capsuleShapeA, capsuleShapeB, capsuleTransformA, capsuleTransformB, out result);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public bool CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* cpasuleTransform, TriangleCCW* tri, bool smoothSphereMeshCollision, out CollisionResultInfo3D result)
				{
					return CollisionChecks.Check(capsuleShape, cpasuleTransform, tri, smoothSphereMeshCollision, out result);
				}
				/// <summary>
				/// Turns the ray into a segment by overwriting direction with the end point origin
				/// + direction * distance in raw fixed point. A raw product carries 32 fractional
				/// bits, and adding 32768 before the 16-bit shift brings it back to 16 with
				/// rounding to nearest. Example: direction X raw 65536 (1.0) times distance raw
				/// 655360 (10.0) is 42949672960, which shifts back to 655360, so end X is origin X
				/// + 10. Direction is not normalized, so a direction of length 2 reaches twice as
				/// far.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public Hit3D? Raycast(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + 32768 >> 16);
					direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + 32768 >> 16);
					direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + 32768 >> 16);
					// The linecast runs with firstHitOnly set; the hits are sorted relative to
					// origin and element 0 is returned, or null when nothing was hit.
					var collection = PhysicsEngine3D.Linecast(Frame, &origin, &direction, /*firstHitOnly*/ true, layerMask, options);
					if (collection.Count > 0)
					{
						collection.Sort(origin);
						return collection[0];
					}
					return null;
				}
				
				/// <summary>
				/// Same segment arithmetic as the returning Raycast. Afterwards a collection
				/// holding more than one hit is sorted relative to origin and cut to Count 1, and
				/// one with zero or one hit is left as it is.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void Raycast(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + 32768 >> 16);
					direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + 32768 >> 16);
					direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + 32768 >> 16);
					PhysicsEngine3D.Linecast(Frame, collection, &origin, &direction, /*firstHitOnly*/ true, layerMask, options);
					if (collection->Count > 1)
					{
						collection->Sort(origin);
						collection->Count = 1;
					}
				}
				/// <summary>
				/// Takes an explicit end point, so no segment arithmetic is needed; the hits are
				/// sorted relative to start.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public Hit3D? Linecast(FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					HitCollection3D collection = PhysicsEngine3D.Linecast(Frame, &start, &end, /*firstHitOnly*/ true, layerMask, options);
					if (collection.Count > 0)
					{
						collection.Sort(start);
						return collection[0];
					}
					return null;
				}
				
				/// <summary>
				/// Trimming rule as in the collection form of Raycast: sorting and cutting to one
				/// hit happen only when more than one hit came back.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void Linecast(HitCollection3D* collection, FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					PhysicsEngine3D.Linecast(Frame, collection, &start, &end, /*firstHitOnly*/ true, layerMask, options);
					if (collection->Count > 1)
					{
						collection->Sort(start);
						collection->Count = 1;
					}
				}
				/// <summary>
				/// Same end-point arithmetic, but firstHitOnly is false and the collection is
				/// returned unsorted.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D RaycastAll(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + 32768 >> 16);
					direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + 32768 >> 16);
					direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + 32768 >> 16);
					return PhysicsEngine3D.Linecast(Frame, &origin, &direction, /*firstHitOnly*/ false, layerMask, options);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void RaycastAll(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + 32768 >> 16);
					direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + 32768 >> 16);
					direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + 32768 >> 16);
					PhysicsEngine3D.Linecast(Frame, collection, &origin, &direction, /*firstHitOnly*/ false, layerMask, options);
				}
				/// <summary>
				/// All hits along start to end, returned unsorted in a new Temp collection.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D LinecastAll(FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					return PhysicsEngine3D.Linecast(Frame, &start, &end, /*firstHitOnly*/ false, layerMask, options);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void LinecastAll(HitCollection3D* collection, FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					PhysicsEngine3D.Linecast(Frame, collection, &start, &end, /*firstHitOnly*/ false, layerMask, options);
				}
				
				/// <summary>
				/// The null-conditional read returns null for a default ThreadSafeApi whose engine
				/// was never set.
				/// </summary>
				public readonly TriangleMesh SceneMesh
				{
					[MethodImpl(MethodImplOptions.AggressiveInlining)]
					get { return PhysicsEngine3D?.SceneMesh; }
				}
				/// <summary>
				/// Hits are ordered with SortCastDistance rather than relative to a point, then
				/// element 0 is returned, or null when nothing was hit.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					HitCollection3D collection = PhysicsEngine3D.ShapeCast(Frame, &start, &rotation, shape, &translation, /*firstOnly*/ true, layerMask, options);
					if (collection.Count > 0)
					{
						collection.SortCastDistance();
						return collection[0];
					}
					return null;
				}
				/// <summary>
				/// Takes the shape by value and passes the address of this parameter copy to the
				/// pointer overload, valid only for the call.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					return ShapeCast(start, rotation, &shape, translation, layerMask, options);
				}
				
				/// <summary>
				/// Sorts by cast distance and keeps one hit only when more than one came back.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void ShapeCast(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					PhysicsEngine3D.ShapeCast(Frame, collection, &start, &rotation, shape, &translation, /*firstOnly*/ true, layerMask, options);
					if (collection->Count > 1)
					{
						collection->SortCastDistance();
						collection->Count = 1;
					}
				}
				/// <summary>
				/// All cast hits, unsorted, with firstHitOnly false.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					return PhysicsEngine3D.ShapeCast(Frame, &start, &rotation, shape, &translation, /*firstHitOnly*/ false, layerMask, options);
				}
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					return PhysicsEngine3D.ShapeCast(Frame, &start, &rotation, &shape, &translation, /*firstHitOnly*/ false, layerMask, options);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void ShapeCastAll(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					PhysicsEngine3D.ShapeCast(Frame, collection, &start, &rotation, shape, &translation, /*firstHitOnly*/ false, layerMask, options);
				}
				
				/// <summary>
				/// Passes the addresses of the Position and Rotation fields of the transform
				/// parameter copy, so the caller's transform is not touched.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void OverlapShape(HitCollection3D* collection, Transform3D transform, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					PhysicsEngine3D.OverlapShape(Frame, collection, &transform.Position, &transform.Rotation, &shape, layerMask, options);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public void OverlapShape(HitCollection3D* collection, FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					PhysicsEngine3D.OverlapShape(Frame, collection, &position, &rotation, &shape, layerMask, options);
				}
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D OverlapShape(Transform3D transform, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					return PhysicsEngine3D.OverlapShape(Frame, &transform.Position, &transform.Rotation, &shape, layerMask, options);
				}
				
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public HitCollection3D OverlapShape(FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
				{
					return PhysicsEngine3D.OverlapShape(Frame, &position, &rotation, &shape, layerMask, options);
				}
			}

			/// <summary>
			/// A struct copy of ThreadSafe[0] taken in the constructor; all main-thread calls on
			/// Api go through it.
			/// </summary>
			private ThreadSafeApi _mainThread;
			/// <summary>
			/// One entry per thread, indexed by thread number, each with its own FrameThreadSafe
			/// for that index.
			/// </summary>
			internal ThreadSafeApi[] ThreadSafe;

			/// <summary>
			/// Callback changes exist only on Api, not on ThreadSafeApi, and always go through the
			/// main-thread frame.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void SetCallbacks(EntityRef entity, Quantum.CallbackFlags flags)
			{
				_mainThread.PhysicsEngine3D.SetCallbacks(_mainThread.Frame, entity, flags);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public CallbackFlags GetCallbacks(EntityRef entity)
			{
				return _mainThread.PhysicsEngine3D.GetCallbacks(_mainThread.Frame,entity);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void ResetCallbacks(EntityRef entity)
			{
				_mainThread.PhysicsEngine3D.ResetCallbacks(_mainThread.Frame,entity);
			}

			/// <summary>
			/// Builds a FrameThreadSafe for each thread index from 0 to threadCount - 1, all
			/// sharing the engine attached to frame.Context. threadCount must be at least 1,
			/// because slot 0 is read right after the loop, and with 0 that read hits an empty
			/// array and throws.
			/// </summary>
			public Api(FrameBase frame, int threadCount)
			{
				PhysicsEngine3D physicsEngine3D = frame.Context.Physics3D;
				ThreadSafe = new ThreadSafeApi[threadCount];
				for (int t = 0; t < threadCount; ++t)
				{
					ThreadSafe[t] = new ThreadSafeApi
					{
						Frame            = new FrameThreadSafe(frame, t),
						PhysicsEngine3D = physicsEngine3D
					};
				}

				_mainThread = ThreadSafe[0];    // Thread 0 is the thread we run the main simulation on
			}

			/// <summary>
			/// Uses the frame's own map; the overload below takes a map reference instead. Both do
			/// nothing when no engine is attached.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Init()
			{
				_mainThread.PhysicsEngine3D?.Init(_mainThread.Frame, _mainThread.Frame.Map);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Init(AssetRef<Map> mapRef)
			{
				_mainThread.PhysicsEngine3D?.Init(_mainThread.Frame, mapRef);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void ResetScene()
			{
				_mainThread.PhysicsEngine3D.ResetScene(_mainThread.Frame);
			}
			/// <summary>
			/// With no engine the incoming taskHandle is returned as is, so callers can chain on
			/// the result either way.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public TaskHandle Update(ICollisionCallbacks3D callbacks, FP dt, TaskHandle taskHandle)
			{
				return _mainThread.PhysicsEngine3D?.Update(_mainThread.Frame, callbacks, dt, taskHandle) ?? taskHandle;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void ResetMap()
			{
				_mainThread.PhysicsEngine3D.ResetMap(_mainThread.Frame);
			}

			public Map Map
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return _mainThread.Map; }
			}

			/// <summary>
			/// These internal entry lookups reach the scene through the main-thread engine and take
			/// no frame argument.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal Entry3D* GetDynamicEntry(EntityRef entity)
			{
				return _mainThread.PhysicsEngine3D._scene3D->GetDynamicEntry(entity);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal bool TryGetDynamicEntry(EntityRef entity, out Entry3D* entry)
			{
				return _mainThread.PhysicsEngine3D._scene3D->TryGetDynamicEntry(entity, out entry);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal Entry3D* GetDynamicCompoundEntry(EntityRef entity, int offsetInCompound)
			{
				return _mainThread.PhysicsEngine3D._scene3D->GetDynamicCompoundEntry(entity, offsetInCompound);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal bool TryGetDynamicCompoundEntry(EntityRef entity, int offsetInCompound, out Entry3D* entry)
			{
				return _mainThread.PhysicsEngine3D._scene3D->TryGetDynamicCompoundEntry(entity, offsetInCompound, out entry);
			}
			
			/// <summary>
			/// Static entries are looked up by map guid together with the collider index.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal Entry3D* GetStaticEntry(AssetGuid map, int staticColliderIdx)
			{
				return _mainThread.PhysicsEngine3D._scene3D->GetStaticEntry(map, staticColliderIdx);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal bool TryGetStaticEntry(AssetGuid map, int staticColliderIdx, out Entry3D* entry)
			{
				return _mainThread.PhysicsEngine3D._scene3D->TryGetStaticEntry(map, staticColliderIdx, out entry);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D* AllocatePersistentHitCollection3D(int defaultCapacity = 64)
			{
				return _mainThread.AllocatePersistentHitCollection3D(defaultCapacity);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void FreePersistentHitCollection3D(HitCollection3D* collection)
			{
				_mainThread.FreePersistentHitCollection3D(collection);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool IsValidQueryRef(in PhysicsQueryRef queryRef)
			{
				return _mainThread.IsValidQueryRef(queryRef);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[System.Obsolete("Use 'GetQueryHits(in PhysicsQueryRef)' overload instead.")]
			public HitCollection3D GetQueryHits(int index)
			{
				return _mainThread.GetQueryHits(index);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D GetQueryHits(in PhysicsQueryRef queryRef)
			{
				return _mainThread.GetQueryHits(queryRef);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[System.Obsolete("Use 'TryGetQueryHits(in PhysicsQueryRef, out HitCollection3D)' overload instead.")]
			public bool TryGetQueryHits(int index, out HitCollection3D queryHits)
			{
				return _mainThread.TryGetQueryHits(index, out queryHits);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool TryGetQueryHits(in PhysicsQueryRef queryRef, out HitCollection3D queryHits)
			{
				return _mainThread.TryGetQueryHits(queryRef, out queryHits);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool GetAllQueriesHits(out HitCollection3D* queriesHits, out int queriesCount)
			{
				return _mainThread.GetAllQueriesHits(out queriesHits, out queriesCount);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(HitCollection3D* hits, Shape3D* shape, Transform3D* transform, Hit3D* hit)
			{
				return _mainThread.PhysicsEngine3D.CheckOverlap(_mainThread.Frame, hits, shape, transform, hit);
			}
			/// <summary>
			/// Builds a Temp collection on the main-thread frame's context, runs the hit-based
			/// check into it and returns it by value.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D CheckOverlap(Shape3D* shape, Transform3D* transform, Hit3D* hit)
			{
				HitCollection3D collection = new HitCollection3D(_mainThread.Frame.Context._physicsConfig.DefaultHitCollectionItemsCapacity, HitCollection3D.Modes.Temp, _mainThread.Frame.Context);
				_mainThread.PhysicsEngine3D.CheckOverlap(_mainThread.Frame, &collection, shape, transform, hit);
				return collection;
			}

			/// <summary>
			/// These concrete-shape overloads match the ThreadSafeApi ones and call CollisionChecks
			/// directly with no frame or engine involved.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.SphereShape sphereShapeA, FPVector3 positionA,
				Shape3D.SphereShape sphereShapeB, FPVector3 positionB,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(sphereShapeA, sphereShapeB, positionA, positionB, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
				Shape3D.BoxShape boxShape, Transform3D* boxTransform,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(sphereShape, boxShape, spherePosition, boxTransform, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform, 
				Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(boxShape, sphereShape, boxTransform, spherePosition, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
				Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(sphereShape, capsuleShape, spherePosition, capsuleTransform, out result);
			}
			
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
				Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(capsuleShape, sphereShape, capsuleTransform, spherePosition, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.SphereShape sphereShape, FPVector3 spherePosition,
				TriangleCCW* tri, bool smoothSphereMeshCollision,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(sphereShape, tri, spherePosition, smoothSphereMeshCollision, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.BoxShape boxShapeA, Transform3D* transformA,
				Shape3D.BoxShape boxShapeB, Transform3D* transformB,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(boxShapeA, boxShapeB, transformA, transformB, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform, 
				Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
				Shape3D.BoxShape boxShape, Transform3D* boxTransform,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(capsuleShape, boxShape, capsuleTransform, boxTransform, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.BoxShape boxShape, Transform3D* boxTransform, TriangleCCW* tri, out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(boxShape, boxTransform, tri, out result);
			}
			
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.CapsuleShape capsuleShapeA, Transform3D* capsuleTransformA,
				Shape3D.CapsuleShape capsuleShapeB, Transform3D* capsuleTransformB,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(capsuleShapeA, capsuleShapeB, capsuleTransformA, capsuleTransformB, out result);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool CheckOverlap(Shape3D.CapsuleShape capsuleShape, Transform3D* capsuleTransform,
				TriangleCCW* tri, bool smoothSphereMeshCollision,
				out CollisionResultInfo3D result)
			{
				return CollisionChecks.Check(capsuleShape, capsuleTransform, tri, smoothSphereMeshCollision, out result);
			}
			/// <summary>
			/// Converts the ray to an end point with the same raw fixed-point arithmetic as Raycast
			/// and registers it as a broadphase linecast. firstHitOnly defaults to false here,
			/// whereas the immediate Raycast always passes true.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public PhysicsQueryRef AddRaycastQuery(FPVector3 origin, FPVector3 direction, FP distance
			, bool firstHitOnly = false
			, int layerMask = ~0
			, QueryOptions options = QueryOptions.HitAll
			)
			{
				direction.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + 32768 >> 16);
				direction.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + 32768 >> 16);
				direction.Z.RawValue = origin.Z.RawValue + (direction.Z.RawValue * distance.RawValue + 32768 >> 16);
				return _mainThread.PhysicsEngine3D.AddLinecastQuery(_mainThread.Frame, &origin, &direction, firstHitOnly, layerMask, options);
			}

			/// <summary>
			/// Registers the segment as-is; the returned ref is read back through GetQueryHits or
			/// TryGetQueryHits.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public PhysicsQueryRef AddLinecastQuery(FPVector3 start, FPVector3 end
			, bool firstHitOnly = false
			, int layerMask = ~0
			, QueryOptions options = QueryOptions.HitAll
			)
			{
				return _mainThread.PhysicsEngine3D.AddLinecastQuery(_mainThread.Frame, &start, &end, firstHitOnly, layerMask, options);
			}

			/// <summary>
			/// The immediate query wrappers from here on delegate to the main-thread ThreadSafeApi
			/// and share its sorting and trimming rules.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public Hit3D? Raycast(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.Raycast(origin, direction, distance, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Raycast(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.Raycast(collection, origin, direction, distance, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public Hit3D? Linecast(FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.Linecast(start, end, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Linecast(HitCollection3D* collection, FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.Linecast(collection, start, end, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D RaycastAll(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.RaycastAll(origin, direction, distance, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void RaycastAll(HitCollection3D* collection, FPVector3 origin, FPVector3 direction, FP distance, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.RaycastAll(collection, origin, direction, distance, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D LinecastAll(FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.LinecastAll(start, end, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void LinecastAll(HitCollection3D* collection, FPVector3 start, FPVector3 end, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.LinecastAll(collection, start, end, layerMask, options);
			}

			
			public TriangleMesh SceneMesh
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get { return _mainThread.SceneMesh; }
			}


			/// <summary>
			/// Deferred shape cast whose ref is read back like a linecast ref; start, rotation and
			/// translation are passed by the addresses of this method's parameters.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public PhysicsQueryRef AddShapeCastQuery(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation
			, bool firstHitOnly = false
			, int layerMask = ~0
			, QueryOptions options = QueryOptions.HitAll
			)
			{
				return _mainThread.PhysicsEngine3D.AddShapeCastQuery(_mainThread.Frame, &start, &rotation, shape, &translation, firstHitOnly, layerMask, options);
			}

			/// <summary>
			/// By-value shape form; the scene receives the address of this parameter copy.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public PhysicsQueryRef AddShapeCastQuery(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation
			, bool firstHitOnly = false
			, int layerMask = ~0
			, QueryOptions options = QueryOptions.HitAll
			)
			{
				return _mainThread.PhysicsEngine3D.AddShapeCastQuery(_mainThread.Frame, &start, &rotation, &shape, &translation, firstHitOnly, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.ShapeCast(start, rotation, shape, translation, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public Hit3D? ShapeCast(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.ShapeCast(start, rotation, &shape, translation, layerMask, options);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void ShapeCast(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.ShapeCast(collection, start, rotation, shape, translation, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.ShapeCastAll(start, rotation, shape, translation, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D ShapeCastAll(FPVector3 start, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.ShapeCastAll(start, rotation, &shape, translation, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void ShapeCastAll(HitCollection3D* collection, FPVector3 start, FPQuaternion rotation, Shape3D* shape, FPVector3 translation, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.ShapeCastAll(collection, start, rotation, shape, translation, layerMask, options);
			}

			// OverlapShape
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public PhysicsQueryRef AddOverlapShapeQuery(Transform3D transform, Shape3D shape
			, int layerMask = ~0
			, QueryOptions options = QueryOptions.HitAll
			)
			{
				// Position and rotation are taken from the fields of the transform parameter copy.
				return _mainThread.PhysicsEngine3D.AddOverlapShapeQuery(_mainThread.Frame, &transform.Position, &transform.Rotation, &shape, layerMask, options);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public PhysicsQueryRef AddOverlapShapeQuery(FPVector3 position, FPQuaternion rotation, Shape3D shape
			, int layerMask = ~0
			, QueryOptions options = QueryOptions.HitAll
			)
			{
				return _mainThread.PhysicsEngine3D.AddOverlapShapeQuery(_mainThread.Frame, &position, &rotation, &shape, layerMask, options);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void OverlapShape(HitCollection3D* collection, Transform3D transform, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.OverlapShape(collection, transform, shape, layerMask, options);
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void OverlapShape(HitCollection3D* collection, FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				_mainThread.OverlapShape(collection, position, rotation, shape, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D OverlapShape(Transform3D transform, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.OverlapShape(transform, shape, layerMask, options);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public HitCollection3D OverlapShape(FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask = ~0, QueryOptions options = QueryOptions.HitAll)
			{
				return _mainThread.OverlapShape(position, rotation, shape, layerMask, options);
			}
			
			/// <summary>
			/// Main-thread entry to the engine method, which performs the tracked-map check, the
			/// Immutable exception and the mesh update.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void SetStaticColliderEnabled(int staticColliderIndex, bool enabled)
			{
				_mainThread.PhysicsEngine3D.SetStaticColliderEnabled(_mainThread.Frame, staticColliderIndex, enabled);
			}

			/// <summary>
			/// Reads the enabled flag through the main-thread frame's heap.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool IsStaticColliderEnabled(int staticColliderIndex)
			{
				return _mainThread.PhysicsEngine3D.IsStaticColliderEnabled(_mainThread.Frame, staticColliderIndex);
			}
		}
	}
}
#pragma warning restore 0109
