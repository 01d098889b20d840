namespace Quantum.Physics3D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;

  unsafe partial struct Scene3D {
    /// <summary>
    /// Creates the step's dynamic entries, after the statics and the query entries: one per
    /// enabled collider of an entity with a transform, plus one per part of a compound shape.
    /// Each gets its components, material, callbacks (whose contact list then follows this frame)
    /// and joints, and is placed at its transform (narrow data, AABB, world inertia).
    /// </summary>
    static void CreateEntries(FrameThreadSafe frame, Scene3D* scene) {
      var allocator = frame.Context.Allocator;
      var useJoints = scene->CachedSettings.UseJoints;
      scene->_entriesCount = scene->_staticComponentsCount + scene->_queriesCount - 1;
      var first = scene->_entriesCount;

      foreach (var pair in frame.GetComponentBlockIterator<PhysicsCollider3D>()) {
        var collider = pair.Component;
        if (!collider->Enabled || collider->Shape._type == Shape3DType.None || !frame.TryGetPointer<Transform3D>(pair.Entity, out var transform)) {
          continue;
        }

        var entry = scene->GetNextEntry(allocator, out var index);
        *entry = default;
        entry->Index = index;
        entry->Ref = pair.Entity;
        entry->Transform3D = transform;
        entry->Collider3D = collider;
        entry->Shape = &collider->Shape;
        entry->StaticColliderIndex = -1;
        entry->Material = GetMaterial(frame, scene, collider->Material);
        SetComponents(frame, entry, useJoints);

        if (collider->Shape._type == Shape3DType.Compound) {
          CreateCompoundEntries(frame, scene, index, &collider->Shape);
        }
      }

      for (var i = first; i < scene->_entriesCount; i++) {
        var entry = scene->_entries + i;
        entry->Init(scene);
        var transform = entry->Transform3D;
        Entry3D.UpdateNarrowAndAabb(entry, transform->Position, transform->Rotation);
        if (entry->Body3D != null) {
          Entry3D.CalculateWorldBodySettings(entry, transform->Rotation);
        }
      }
    }

    /// <summary>
    /// Reads the body, callbacks and joints of an entry's entity. A body counts when enabled; it
    /// takes impulses unless kinematic.
    /// </summary>
    static void SetComponents(FrameThreadSafe frame, Entry3D* entry, bool useJoints) {
      var entity = entry->Ref;
      entry->Body3D = null;
      entry->HasDynamicBody = false;
      if (frame.TryGetPointer<PhysicsBody3D>(entity, out var body) && body->Enabled) {
        entry->Body3D = body;
        entry->HasDynamicBody = !body->IsKinematic;
      }

      entry->Callbacks = null;
      entry->HasStaticTriggerCallbacks = false;
      entry->HasDynamicTriggerCallbacks = false;
      if (frame.TryGetPointer<PhysicsCallbacks3D>(entity, out var callbacks)) {
        entry->Callbacks = callbacks;
        callbacks->UpdateFrame(frame.Number);
        entry->HasStaticTriggerCallbacks = (callbacks->Flags & StaticTriggerCallbacks) != 0;
        entry->HasDynamicTriggerCallbacks = (callbacks->Flags & DynamicTriggerCallbacks) != 0;
      }

      entry->Joints = null;
      if (useJoints && frame.TryGetPointer<PhysicsJoints3D>(entity, out var joints) && joints->Count > 0) {
        entry->Joints = joints;
      }
    }

    /// <summary>
    /// After user callbacks components may be gone or moved: entries of entities that lost their
    /// transform or collider (or whose collider was disabled) are ignored, the others get fresh
    /// component pointers (compound parts take their root's).
    /// </summary>
    private static void Task_PostCallbacksUpdateEntries(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene3D*)arg;
      if (!scene->_callbacksWereCalled) {
        return;
      }

      var fr = (FrameBase)frame;
      var entry = scene->DynamicEntries;
      for (var i = 0; i < scene->DynamicEntriesCount; i++, entry++) {
        if (entry->Ignore) {
          continue;
        }
        if (!frame.Exists(entry->Ref) || !fr.IsSupersetOf(entry->Ref, scene->_minComponentSet)) {
          entry->Ignore = true;
          continue;
        }
        if (entry->HasCompoundRoot) {
          var root = entry->CompoundRoot;
          entry->Ignore = root->Ignore;
          entry->Transform3D = root->Transform3D;
          entry->Collider3D = root->Collider3D;
          entry->Body3D = root->Body3D;
          entry->HasDynamicBody = root->HasDynamicBody;
          entry->Callbacks = root->Callbacks;
          continue;
        }
        var collider = frame.GetPointer<PhysicsCollider3D>(entry->Ref);
        entry->Transform3D = frame.GetPointer<Transform3D>(entry->Ref);
        entry->Collider3D = collider;
        if (!collider->Enabled) {
          entry->Ignore = true;
          continue;
        }
        entry->Shape = &collider->Shape;
        SetComponents(frame, entry, scene->CachedSettings.UseJoints);
      }
    }
  }
}
