using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Photon.Deterministic.Native;

namespace Quantum
{
  /// <summary>
  /// Editable access to a mesh collider triangles. While editing, the static collider is disabled;
  /// upon disposing, editing ends and the collider is re-enabled if it was enabled before.
  /// </summary>
  public unsafe struct EditMeshScope : IDisposable
  {
    readonly   TriangleMesh               _sceneMesh;
    readonly   Core.FrameBase             _frame;
    readonly   DynamicMap                 _map;
    readonly   int                        _colliderIndex;
    readonly   bool                       _trianglesPreviousState;
    
    MeshUnmanagedTrianglesRef _editData;
    
    /// <summary>
    /// Gets the editable sub-array of triangles that belong to the current collider.
    /// </summary>
    public readonly MeshUnmanagedTrianglesRef EditData => _editData;

    /// <summary>
    /// Pointer to the first triangle of this collider's sub-array; it moves whenever the data is
    /// relocated, so it is read fresh each time.
    /// </summary>
    private readonly TriangleCCW* _head
    {
      get
      {
        return _editData.GetTriangles(out _);
      }
    }

    /// <summary>
    /// Tries to start editing the triangles of the <paramref name="map"/>.
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="map"></param>
    /// <param name="colliderIndex">The index of the static mesh collider to edit</param>
    /// <exception cref="InvalidOperationException">If the map is not the one loaded in the Physics Engine</exception>
    /// <exception cref="InvalidOperationException">If the collider is already being edited</exception>
    /// <exception cref="InvalidOperationException">If the frame is predicted</exception>
    public EditMeshScope(Core.FrameBase frame, DynamicMap map, int colliderIndex)
    {
      // The checks run before any state changes, so a throw leaves the collider untouched.
      if (frame.IsPredicted)
      {
        throw new InvalidOperationException("Mesh collider editing is not allowed in predicted frames.");
      }
      
      if (AssetObjectUtils.AreNotSame(map, frame.Physics3D.Map))
      {
        throw new InvalidOperationException("Cannot edit a mesh collider from map different than the map currently loaded by the Physics Engine. " +
          $"Map: {map}, Physics Map: {frame.Physics3D.Map}.");
      }
      
      if (map.CollidersRuntimeTriangles[colliderIndex].IsEditing)
      {
        throw new InvalidOperationException("Cannot edit a mesh collider that is already being edited.");
      }

      _frame = frame;
      _map = map;
      _sceneMesh = frame.Physics3D.SceneMesh;
      _colliderIndex = colliderIndex;
      // Recorded so that Dispose re-enables the collider only if it was enabled before.
      _trianglesPreviousState = frame.Physics3D.IsStaticColliderEnabled(_colliderIndex);

      _editData = _map.CollidersRuntimeTriangles[colliderIndex];

      if (_trianglesPreviousState)
      {
        frame.Physics3D.SetStaticColliderEnabled(_colliderIndex, false); 
      }
      
      // Marks the shared entry as editing so a second scope for this collider throws; _editData
      // keeps the flag false until Dispose writes it back.
      _map.CollidersRuntimeTriangles[colliderIndex] = _editData.GetCopyWithEditing(true);
    }

    /// <summary>
    /// Requests the increase of the current triangles sub array capacity.
    /// This operation will move the edit mesh sub array to an empty space in the original ModelTriangles array,
    /// leaving free space which can be later used by other editable collider.
    /// </summary>
    public int ReserveTriangleCapacity(Core.FrameBase f, int requestedCapacity)
    {
      // Never shrinks; returns the current capacity when it is enough.
      if (requestedCapacity <= _editData.Capacity)
      {
        return _editData.Capacity;
      }

      // Reuses a free range first, which avoids growing the shared array.
      if (_map.TryGetAvailableTriangles(requestedCapacity, out var freeTriangle))
      {
        _map.FreeTrianglePool.Add(new FreeTriangle(_editData.First, _editData.Capacity));
        MoveUnchecked(freeTriangle.Start, freeTriangle.Count);

        return freeTriangle.Count;
      }

      var triangles = _editData.Triangles;

      var oldCapacity = triangles.Capacity;
      // Grows by the full requested amount and puts the new sub-array at the old end, so after
      // growth oldCapacity is where the new range starts.
      var newCapacity = oldCapacity + requestedCapacity;

      triangles.ReserveCapacity(f.Context.Allocator, newCapacity);

      // The old range goes back to the free pool for other colliders.
      var freeTriangleOldData = new FreeTriangle(_editData.First, _editData.Capacity);
      _map.FreeTrianglePool.Add(freeTriangleOldData);
      
      MoveUnchecked(oldCapacity, requestedCapacity);

      // The scene mesh is rebuilt because the shared storage was reallocated.
      _sceneMesh.InitializeFromMap(f, _map);
 
      // Returns the capacity now held, which can exceed the request when a larger free range is
      // reused.
      return requestedCapacity;
    }

    private void MoveUnchecked(int newStart, int capacity)
    {
      var oldData = _editData.Triangles;
      
      var oldTriangles = _editData.GetTriangles(out _);
      var newTriangles = oldData.GetTriangles(out _) + newStart;

      var oldCapacity = _editData.Capacity;
      
      // The reference is re-pointed before the copy, but the old pointer was taken earlier, so the
      // copy still reads the old location.
      _editData = new MeshUnmanagedTrianglesRef(oldData, newStart, capacity, _editData.UsedCount, _editData.IsEditing);
      
      // Copies the whole old capacity, not only the used part; the old slots are then zeroed so a
      // later reuse starts clean.
      Utils.Copy(newTriangles, oldTriangles, oldCapacity * sizeof(TriangleCCW));
      Utils.Clear(oldTriangles, oldCapacity * sizeof(TriangleCCW));
    }

    /// <summary>
    /// Override a triangle in the collider triangles array for this mesh.
    /// If the triangle has no computed metadata, it will be computed. 
    /// The triangle is linked to the current collider index.
    /// </summary>
    /// <param name="index">The triangles array index. Must be contained in [0, used) range for safety.</param>
    /// <param name="tri">The triangle to link.</param>
    /// <exception cref="IndexOutOfRangeException">When the <paramref name="index"/> is out of [0, used).</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTriangle(int index, ref TriangleCCW tri)
    {
      if (index < 0 || index >= _editData.UsedCount)
      {
        // Chooses the message: a full mesh means out of range, otherwise the index is only outside
        // the used range.
        if (_editData.UsedCount >= _editData.Capacity)
        {
          throw new IndexOutOfRangeException($"Index out of bounds for this mesh triangles: [0, {_editData.UsedCount}). Capacity: {_editData.Capacity}, Used: {_editData.UsedCount}");
        }
        else
        {
          throw new InvalidOperationException($"Cannot set a triangle that is not being used. Index: {index}, Used range: [0, {_editData.UsedCount}). " +
            $"Use either AddTriangle or change the triangle used count via the SetUsedCount method.");
        }
      }

      SetTriangleUnchecked(index, ref tri);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TrySetTriangle(int index, ref TriangleCCW tri)
    {
      if (index < 0 || index >= _editData.UsedCount)
      {
        return false;
      }

      SetTriangleUnchecked(index, ref tri);

      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTriangleUnchecked(int index, ref TriangleCCW tri)
    {
      if (tri.IsMetadataComputed == false)
      {
        tri.ComputeMetadata();
      }

      // Ties the triangle back to this collider and slot so queries can map it to its source.
      tri.StaticDataIndex = _colliderIndex;
      tri.TriIndexInStaticData = index;

      _head[index] = tri;
    }

    /// <summary>
    /// Add a new triangle indexing at the used count and increments it by 1.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the capacity is already fully used.</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddTriangle(ref TriangleCCW tri)
    {
      if (_editData.UsedCount >= _editData.Capacity)
      {
        throw new InvalidOperationException($"Cannot add more triangles to mesh collider index {_colliderIndex}. Capacity: {_editData.Capacity}, Used: {_editData.UsedCount}");
      }

      AddTriangleUnchecked(ref tri);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryAddTriangle(ref TriangleCCW tri)
    {
      if (_editData.UsedCount >= _editData.Capacity)
      {
        return false;
      }

      AddTriangleUnchecked(ref tri);

      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void AddTriangleUnchecked(ref TriangleCCW tri)
    {
      // Raises the used count first; SetTriangleUnchecked itself does not check bounds.
      var  currentIdx = _editData.UsedCount;

      SetUsedCount(_editData.UsedCount + 1);
      SetTriangleUnchecked(currentIdx, ref tri);
    }

    /// <summary>
    /// Sets the used triangle count. This does not clear the triangles at the old used count positions.
    /// Returns false if the count is unchanged or outside [0, capacity].
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool SetUsedCount(int count)
    {
      if (count == _editData.UsedCount || count < 0 || count > _editData.Capacity)
      {
        return false;
      }

      // Keeps the map-wide used total in step with this collider's count.
      _map.AllRuntimeTriangles.UsedCountInternal -= _editData.UsedCount;
      _map.AllRuntimeTriangles.UsedCountInternal += count;

      _editData = _editData.GetCopyWithUsedCount(count);
      
      return true;
    }

    /// <summary>
    /// Removes <paramref name="removeCount"/> triangles starting at <paramref name="start"/>, filling the gap with
    /// the last used triangles so the used range stays contiguous, then clears the freed tail and decreases the used count.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RemoveTrianglesUnchecked(int start, int removeCount = 1)
    {
      var removedIdx = start;
      var lastIdx = _editData.UsedCount;
      // leftIdx becomes the new used count; only the moved triangles get their slot index
      // rewritten.
      var leftIdx = lastIdx - removeCount;
      var count = leftIdx - removedIdx;
      var tris = _head;
      // Moves no more than the gap size and never more than the survivors after it; removing 2 at
      // index 1 of 5 moves triangles 3 and 4 into slots 1 and 2.
      var maxCopyable = Math.Min(count, removeCount);
      TriangleCCW* endMeshVec = tris + (lastIdx - maxCopyable);
      TriangleCCW* removedMeshVec = tris + removedIdx;
      var copyCount = sizeof(TriangleCCW) * maxCopyable;

      if (maxCopyable > 0)
      {
        Utils.Copy(removedMeshVec, endMeshVec, copyCount);
        
        for (int i = removedIdx; i < removedIdx + maxCopyable; ++i)
        {
          tris[i].TriIndexInStaticData = i;
        }
      }

      // Zeroes the freed tail so stale triangles are not left past the used count.
      Utils.Clear(tris + leftIdx, sizeof(TriangleCCW) * removeCount);
      
      SetUsedCount(leftIdx);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool RemoveTriangle(int triangleIndex)
    {
      if (triangleIndex < 0 || triangleIndex >= _editData.UsedCount)
      {
        return false;
      }
      
      RemoveTrianglesUnchecked(triangleIndex, 1);

      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool RemoveTriangles(int start, int count)
    {
      if (start < 0 || count <= 0 || start + count > _editData.UsedCount)
      {
        return false;
      }
      
      RemoveTrianglesUnchecked(start, count);

      return true;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TriangleCCW GetTriangle(int index)
    {
      // Checks against capacity, not the used count, so slots past the used count can be read.
      if (index < 0 || index >= _editData.Capacity)
      {
        throw new IndexOutOfRangeException($"Index {index} is out of bounds for collider {_colliderIndex}. Mesh capacity: {_editData.Capacity}");
      }

      return _head[index];
    }

    /// <summary>
    /// Stops editing the mesh and re-enables the static collider, if it was enabled before.
    /// Failing to dispose this (e.g. throwing exceptions in the middle) will
    /// keep the mesh collider in edit mode and further editing attempts will fail.
    /// </summary>
    public void Dispose()
    {
      // Writes back the edited range and count, which publishes any move or resize to the map.
      _map.CollidersRuntimeTriangles[_colliderIndex] = _editData.GetCopyWithEditing(false);
      
      if (_trianglesPreviousState)
      {
        _frame.Physics3D.SetStaticColliderEnabled(_colliderIndex, true);
      }
    }
  }
}
