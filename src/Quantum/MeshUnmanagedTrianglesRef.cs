namespace Quantum
{
  using Quantum;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Reference to a managed segment (range) of triangles within a shared triangle container.
  /// </summary>
  public readonly unsafe struct MeshUnmanagedTrianglesRef {
    /// <summary>
    /// The parent/source triangle array.
    /// </summary>
    public readonly UnmanagedTriangleArray Triangles;
    /// The start index.
    public readonly int First;
    /// The amount of triangles used/usable by this ref.
    public readonly int UsedCount;

    /// The total amount of triangles that can be used by this ref.
    public readonly int Capacity;

    /// Is this ref in an editing state.
    public readonly bool IsEditing;

    /// <summary>
    /// Amount of used triangles.
    /// </summary>
    [Obsolete("Use 'UsedCount' instead.")]
    public int Count => UsedCount;

    /// <summary>
    /// Creates a new instance of <see cref="MeshUnmanagedTrianglesRef"/>.
    /// </summary>
    /// <param name="triangles">The source triangles</param>
    /// <param name="first">Start index</param>
    /// <param name="usedCount">Amount of triangles</param>
    [Obsolete("Use overload that takes 'capacity' parameter instead.")]
    public MeshUnmanagedTrianglesRef(UnmanagedTriangleArray triangles, int first, int usedCount) {
      IsEditing = false;
      Triangles = triangles;
      First = first;
      // Here capacity equals the used count, so this range has no free slots.
      Capacity = usedCount;
      UsedCount = usedCount;
    }

    /// <inheritdoc cref="MeshUnmanagedTrianglesRef.MeshUnmanagedTrianglesRef(UnmanagedTriangleArray,int,int)"/>
    /// <param name="triangles">The source triangles</param>
    /// <param name="first">Start index</param>
    /// <param name="capacity">Reserved capacity</param>
    /// <param name="usedCount">Amount of used triangles</param>
    /// <param name="isEditing">Editing state</param>
    public MeshUnmanagedTrianglesRef(UnmanagedTriangleArray triangles, int first, int capacity, int usedCount, bool isEditing = false) {
      Triangles = triangles;
      First = first;
      Capacity = capacity;
      UsedCount = usedCount;
      IsEditing = isEditing;
    }

    /// <summary>
    /// Creates a new instance of <see cref="MeshUnmanagedTrianglesRef"/>.
    /// </summary>
    public MeshUnmanagedTrianglesRef() : this(null, 0, 0, 0, false) {}

    /// <summary>
    /// Get a modified copy.
    /// </summary>
    /// <param name="usedCount">New USed count</param>
    /// <returns>New reference</returns>
    public MeshUnmanagedTrianglesRef GetCopyWithUsedCount(int usedCount) => new MeshUnmanagedTrianglesRef(Triangles, First, Capacity, usedCount, IsEditing);

    /// <summary>
    /// Get a modified copy.
    /// </summary>
    /// <param name="isEditing">New Editing state</param>
    /// <returns>New reference</returns>
    public MeshUnmanagedTrianglesRef GetCopyWithEditing(bool isEditing) => new MeshUnmanagedTrianglesRef(Triangles, First, Capacity, UsedCount, isEditing);

    /// <summary>
    /// Gets all the used triangles.
    /// </summary>
    /// <param name="usedCount">Amount of triangles</param>
    public TriangleCCW* GetTriangles(out int usedCount) => GetTriangles(out usedCount, out _);

    /// <summary>
    /// Gets all the used triangles.
    /// </summary>
    public TriangleCCW* GetTriangles(out int usedCount, out int capacity) {
      // With no array the result is null with zero counts, so check the pointer before use.
      if (Triangles == null) {
        usedCount = 0;
        capacity = 0;
        return null;
      }

      // Returns a pointer First elements into the shared array. It stays valid only while that
      // array is not reallocated.
      var ptr = Triangles.GetTriangles(out _);
      usedCount = UsedCount;
      capacity = Capacity;
      return ptr + First;
    }

    /// <summary>
    /// Tries to get all the used triangles.
    /// </summary>
    /// <returns>True if valid pointers are found otherwise false.</returns>
    public bool TryGetTriangles(out TriangleCCW* triangles, out int usedCount) => TryGetTriangles(out triangles, out usedCount, out _);

    /// <inheritdoc cref="MeshUnmanagedTrianglesRef.TryGetTriangles(out Quantum.TriangleCCW*,out int)"/>
    public bool TryGetTriangles(out TriangleCCW* triangles, out int usedCount, out int capacity) {
      if (Triangles == null || !Triangles.TryGetTriangles(out var ptr, out _)) {
        triangles = null;
        usedCount = 0;
        capacity = 0;
        return false;
      }

      usedCount = UsedCount;
      capacity = Capacity;
      triangles = ptr + First;
      return true;
    }

    /// <summary>
    /// Gets all the unused triangles.
    /// </summary>
    /// <param name="freeCount">The amount of unused triangles.</param>
    public TriangleCCW* GetFreeTriangles(out int freeCount) {
      var tris = GetTriangles(out var usedCount);
      // Free slots lie right after the used ones. A full range returns null.
      freeCount = Capacity - usedCount;
      if (tris == null || freeCount == 0) {
        return null;
      }

      return tris + usedCount;
    }

    /// <summary>
    /// Tries to get all the unused triangles.
    /// </summary>
    /// <param name="freeCount">The amount of unused triangles.</param>
    /// <returns>True is valid pointers are found, otherwise false.</returns>
    public bool TryGetFreeTriangles(out TriangleCCW* freeTriangles, out int freeCount) {
      var result = TryGetTriangles(out var usedTriangles, out var usedCount, out var capacity);
      // Capacity minus used count. Zero free slots or an invalid array gives false and a null
      // pointer.
      freeCount = capacity - usedCount;
      if (result == false || freeCount == 0) {
        freeTriangles = null;
        return false;
      }

      freeTriangles = usedTriangles + usedCount;
      return true;
    }

    /// <summary>
    /// Convers a triangle ref to managed data.
    /// </summary>
    /// <param name="unmanagedRef">Input triangles</param>
    public static MeshTriangleVerticesCcw ToManagedTriangles(MeshUnmanagedTrianglesRef unmanagedRef) {
      if (!unmanagedRef.TryGetTriangles(out var trisPtr, out var usedCount)) {
        // Without valid triangles this returns an empty result.
        return new MeshTriangleVerticesCcw();
      }

      var managedTriangles = new MeshTriangleVerticesCcw();
      // Every triangle in a range written by AddMeshCollider carries the same StaticDataIndex, so
      // the first one names the collider.
      if (usedCount > 0) {
        managedTriangles.MeshColliderIndex = trisPtr[0].StaticDataIndex;
      }
      // Vertices are merged only when exactly equal. The triangles then refer to them by index, in
      // the order each vertex is first seen.
      var vertexMap = new Dictionary<Photon.Deterministic.FPVector3, int>(usedCount * 3);
      var vertices = new List<Photon.Deterministic.FPVector3>(usedCount * 3);
      var triangles = new List<TriangleVerticesCcw>(usedCount);
      for (int i = 0; i < usedCount; i++) {
        var tri = trisPtr[i];
        var a = GetOrAddVertex(tri.A, vertexMap, vertices);
        var b = GetOrAddVertex(tri.B, vertexMap, vertices);
        var c = GetOrAddVertex(tri.C, vertexMap, vertices);
        triangles.Add(new TriangleVerticesCcw(a, b, c));
      }

      managedTriangles.Vertices = vertices.ToArray();
      managedTriangles.Triangles = triangles.ToArray();
      return managedTriangles;
    }

    private static int GetOrAddVertex(Photon.Deterministic.FPVector3 vertex, Dictionary<Photon.Deterministic.FPVector3, int> vertexMap, List<Photon.Deterministic.FPVector3> vertices) {
      if (!vertexMap.TryGetValue(vertex, out var index)) {
        index = vertices.Count;
        vertexMap.Add(vertex, index);
        vertices.Add(vertex);
      }

      return index;
    }
  }

}
