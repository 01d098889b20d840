/*
 * Finishes the continuous-collision part of a step: manifolds are put in order of time of impact,
 * each CCD entry learns its earliest impact, and then the manifolds' callbacks are raised in that
 * order. QuickSortManifoldsByTimeOfImpact gives _ccdManifolds its ascending order.
 * Task_IntegrateFirstTOI depends on that order, because it walks the buffer backwards and the last
 * write to an entry wins. Task_CcdCallbacks reads the same buffer, drops speculative contacts
 * through IsSpeculativeCcdCollision, and passes _callbacksWereCalled to each handler it calls.
 */
namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;

  unsafe partial struct Scene3D {
    /// <summary>
    /// Sorts the manifolds lo..hi (inclusive) by time of impact, earliest first.
    /// </summary>
    static void QuickSortManifoldsByTimeOfImpact(ManifoldData3D** manifolds, int lo, int hi) {
      while (lo < hi) {
        // Lomuto partition on the raw fixed-point values, with the last element as pivot; elements
        // equal to the pivot stay to its right. Example [3,1,2]: only 1 moves left, then the pivot
        // swaps into slot 1, which gives [1,2,3].
        var pivot = manifolds[hi]->TimeOfImpact.RawValue;
        var i = lo;
        for (var j = lo; j < hi; j++) {
          if (manifolds[j]->TimeOfImpact.RawValue < pivot) {
            var swap = manifolds[i];
            manifolds[i++] = manifolds[j];
            manifolds[j] = swap;
          }
        }
        var last = manifolds[i];
        manifolds[i] = manifolds[hi];
        manifolds[hi] = last;
        // Only the left part recurses; the loop handles the right part, so recursion goes down one
        // side only.
        QuickSortManifoldsByTimeOfImpact(manifolds, lo, i - 1);
        lo = i + 1;
      }
    }

    /// <summary>
    /// Gives each CCD entry the earliest time of impact of its manifolds (1 when it hits nothing),
    /// so later contacts of the step count as speculative.
    /// </summary>
    private static void Task_IntegrateFirstTOI(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var entry = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, entry++) {
        // 1 is the whole step, and entries with no manifold keep that value.
        entry->_firstTimeOfImpact = FP._1;
      }
      var manifolds = scene->_ccdManifolds.GetBuffer(out var n);
      // Walking from the end means the lowest index writes last, which is the earliest impact once
      // the buffer is sorted. Example: one entry with TOIs [0.2, 0.7] is given 0.7 first, then 0.2
      // replaces it.
      for (var i = n - 1; i >= 0; i--) {
        var a = Root(manifolds[i]->GetEntryA(scene));
        var b = Root(manifolds[i]->GetEntryB(scene));
        // Only a side that uses CCD receives a time; when both sides do, they get the same value.
        if (a->UseCCD) {
          a->_firstTimeOfImpact = manifolds[i]->TimeOfImpact;
        }
        if (b->UseCCD) {
          b->_firstTimeOfImpact = manifolds[i]->TimeOfImpact;
        }
      }
    }

    /// <summary>
    /// The callbacks of the CCD manifolds, in order of time of impact. A speculative contact (after
    /// its entry's first impact) raises them only when the settings ask for it.
    /// </summary>
    private static void Task_CcdCallbacks(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      var f = (FrameBase)frame;
      var callbacks = frame.Context.Physics3D._callbacks;
      var map = frame.FindAsset<Map>(scene->CurrentMap.Id);
      var callbackComponent = ComponentTypeId<PhysicsCallbacks3D>.Id;
      var speculative = scene->CachedSettings.CCD.InvokeSpeculativeCallbacks;
      var buckets = scene->_buckets.GetBuffer();
      var manifolds = scene->_ccdManifolds.GetBuffer(out var n);
      for (var i = 0; i < n; i++) {
        var m = manifolds[i];
        // Ignored manifolds never raise callbacks.
        if (m->Ignore) {
          continue;
        }
        var a = m->GetEntryA(scene);
        var b = m->GetEntryB(scene);
        if (!speculative && m->IsSpeculativeCcdCollision(a, b)) {
          continue;
        }
        if (m->IsTrigger) {
          // Once any callback has run, user code may have removed components, so the ignore checks
          // run only after the step's first callback.
          if (scene->_callbacksWereCalled && CheckIgnoreTriggerManifold(frame, f, scene->_minComponentSet, callbackComponent, m, a, b)) {
            continue;
          }
          if (m->IsDynamic) {
            HandleDynamicTrigger(f, callbacks, m, a, b, ref scene->_callbacksWereCalled);
          } else {
            HandleStaticTrigger(f, callbacks, map, m, a, b, ref scene->_callbacksWereCalled);
          }
        } else if (b->Shape->_type == Shape3DType.Mesh) {
          if (scene->_callbacksWereCalled && CheckIgnoreMeshCollisionManifold(frame, f, scene->_minComponentSet, callbackComponent, m, a)) {
            continue;
          }
          HandleMeshCollision(f, callbacks, map, frame.Context.Physics3D._sceneMesh, (CollisionManifold3D*)m, a, b,
            buckets[m->BucketIndex].TriangleCollisionManifolds, ref scene->_callbacksWereCalled);
        } else {
          if (scene->_callbacksWereCalled && CheckIgnoreCollisionManifold(frame, f, scene->_minComponentSet, callbackComponent, m, a, b)) {
            continue;
          }
          if (m->IsDynamic) {
            HandleDynamicCollision(f, callbacks, (CollisionManifold3D*)m, a, b, ref scene->_callbacksWereCalled);
          } else {
            HandleStaticCollision(f, callbacks, map, (CollisionManifold3D*)m, a, b, ref scene->_callbacksWereCalled);
          }
        }
      }
    }
  }
}
