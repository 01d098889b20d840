/*
 * Keeps the triangles of static mesh colliders in a sparse uniform grid so that lookups can fetch
 * the triangles overlapping any cell. Cells are found through a chained hash table: a cell's x, y
 * and z are packed into a 64-bit key, the key modulo CellCapacity picks a bucket, and bucket
 * entries and Cell.Next hold cell indices, with 0 ending every chain. Each inserted triangle gets
 * a Tri record pointing into a shared TriangleCCW array, and the record's index is appended to
 * every cell its bounding box covers. Removal undoes that and puts the record on a free list.
 * InitializeFromMap builds the grid, inserts immutable colliders, freezes their counts with
 * LockImmutable, and then enables toggleable colliders through the static collider reference
 * table.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Quantum.PhysicsCommon;
using Quantum.Collections;
using Quantum.Physics3D;
using static Quantum.PhysicsCommon.Utils;
using Quantum.Core;
using Photon.Deterministic;

namespace Quantum 
{
  public unsafe partial class TriangleMesh
  {
    /// <summary>
    /// Added to each signed cell coordinate before packing, so coordinates from -0x8000 to 0x7FFF
    /// become non-negative 16-bit fields; unpacking subtracts it again.
    /// </summary>
    const int COORDINATE_OFFSET    = 0x8000;
    /// <summary>
    /// Bit width of each packed coordinate field; Y is shifted by this amount and Z by 32.
    /// </summary>
    const int CELL_TRIANGLE_MAX_BITS = 16;
    /// <summary>
    /// One past the largest field value, so CELL_TRIANGLE_MAX - 1 is the 16-bit mask used when
    /// unpacking a key.
    /// </summary>
    const int CELL_TRIANGLE_MAX      = 0x10000;

    /// <summary>
    /// Supplies the allocator that owns every buffer this mesh allocates, grows or frees.
    /// </summary>
    FrameContext  _context;
    /// <summary>
    /// Map the grid was last built from; InitializeFromMap compares against it to skip a rebuild,
    /// and Print stops early when it is default.
    /// </summary>
    AssetRef<Map> _map;
    /// <summary>
    /// Holds all mesh state in one fixed-layout struct; the properties below only forward to its
    /// fields.
    /// </summary>
    Data          _data;

    /// <summary>
    /// Returns a pointer into the per-collider reference table so the slot can be read or written
    /// in place; the index is the static collider's index in the map.
    /// </summary>
    public TriangleReference* GetTriangleReferenceForStaticCollider(int colliderIndex) => StaticColliderReferences.GetBuffer() + colliderIndex;

    internal Data DataNative
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data;
    }

    /// <summary>
    /// Bucket heads indexed by key modulo CellCapacity; each entry is a cell index, and 0 means an
    /// empty bucket.
    /// </summary>
    int* Buckets     {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.Buckets;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _data.Buckets = value;
    }

    /// <summary>
    /// Cell slots; because 0 ends every chain, lookups, VisitCells and the rehash only treat slots
    /// from 1 upward as real cells.
    /// </summary>
    Cell* Cells        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.Cells;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _data.Cells = value;
    }

    public int CellCount        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.CellCount;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.CellCount = value;
    }

    public int CellCapacity        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.CellCapacity;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.CellCapacity = value;
    }

    /// <summary>
    /// Length of the free-cell list headed by FreeCellHead; InsertInternal takes from that list
    /// before appending new cells.
    /// </summary>
    public int FreeCellCount         {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.FreeCellCount;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.FreeCellCount = value;
    }

    public int FreeCellHead         {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.FreeCellHead;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.FreeCellHead = value;
    }

    public FP CellSize        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.CellSize;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.CellSize = value;
    }

    public FP CellExtent        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.CellExtent;
    }

    public FP CellBroadRadius        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.CellBroadRadius;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.CellBroadRadius = value;
    }

    /// <summary>
    /// Smallest box of cell coordinates covering every triangle inserted so far; removal leaves it
    /// unchanged, and GetBounds clips query ranges to it.
    /// </summary>
    public CellBounds Bounds        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.Bounds;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.Bounds = value;
    }

    /// <summary>
    /// Tri records indexed by Tri.Index; a record is either referenced from cell lists or sits on
    /// the free list linked through Next.
    /// </summary>
    Tri* Triangles        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.Triangles;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _data.Triangles = value;
    }

    public int TriangleCount        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.TriangleCount;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.TriangleCount = value;
    }

    public int TriangleCapacity        {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.TriangleCapacity;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.TriangleCapacity = value;
    }

    public int FreeTriangleCount         {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.FreeTriangleCount;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.FreeTriangleCount = value;
    }

    public int FreeTriangleHead         {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.FreeTriangleHead;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.FreeTriangleHead = value;
    }

    /// <summary>
    /// Set by LockImmutable to the record count after immutable colliders are in; Print lists only
    /// the records from this index on.
    /// </summary>
    public int ImmutableTriangleCount         {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.ImmutableTriangleCount;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal set => _data.ImmutableTriangleCount = value;
    }

    /// <summary>
    /// One TriangleReference per static collider index; a default value marks a collider whose
    /// triangles are not in the grid.
    /// </summary>
    internal ref UnsafeBuffer<TriangleReference> StaticColliderReferences
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => ref _data.StaticColliderReferences;
    }

    /// <summary>
    /// Set by the constructor; the obsolete overloads without a frame test this flag instead of
    /// FrameBase.IsPredicted.
    /// </summary>
    internal bool Predicted
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data.Predicted;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _data.Predicted = value;
    }

    internal TriangleMesh(FrameContext context)
    {
      _context = context;

      // Marks the mesh predicted, so the obsolete frame-less insert and remove overloads ignore
      // calls until the flag changes.
      Predicted = true;
      // Uses the same argument order as InitializeFromMap: cell size, cell capacity, triangle
      // capacity and static collider count.
      Initialize((FP)4096, 1, 1, 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void VisitCells(CellVisitor visitor) => _data.VisitCells(visitor);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public FPVector3 GetNodeCenter(int x, int y, int z) => _data.GetNodeCenter(x, y, z);


    /// <summary>
    /// Maps a Tri record index to its triangle in the shared TriangleCCW array.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TriangleCCW* GetTriangle(int triIndex) => _data.GetTriangleCcw(triIndex);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ToCell(FPVector3 pos, out int x, out int y, out int z) => _data.ToCell(pos, out x, out y, out z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    ulong CellHash(int x, int y, int z) =>  _data.CellHash(x, y, z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    QTuple<int, int, int> CellCoordinates(ulong hash) => _data.CellCoordinates(hash);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal CellBounds GetBounds(FPVector3 position, FP broadRadius) => _data.GetBounds(position, broadRadius);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal CellBounds GetBounds(IntAABB aabb) => _data.GetBounds(aabb); 

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetTriangles(int x, int y, int z, out int* triangles, out int count) => _data.TryGetTriangles(x, y, z, out triangles, out count);

    [System.Obsolete("Use overload that receives a FrameBase instance instead.")]
    public void RemoveMany(TriangleReference triangle)
    {
      if (Predicted == true)
        return;

      RemoveManyUnchecked(triangle);
    }

    [System.Obsolete("Renamed to RemoveMeshCollider. Use it instead.")] public void RemoveMany(FrameBase frame, TriangleReference meshTriReference) => RemoveMeshCollider(frame, meshTriReference);
    /// <summary>
    /// Removes every triangle of a chain returned by InsertMeshCollider; ignored on predicted
    /// frames.
    /// </summary>
    public void RemoveMeshCollider(FrameBase frame, TriangleReference meshTriReference)
    {
      if (frame.IsPredicted == true)
        return;

      RemoveManyUnchecked(meshTriReference);
    }

    /// <summary>
    /// Walks a mesh collider's chain of Tri records from the reference's index until the 0
    /// terminator.
    /// </summary>
    void RemoveManyUnchecked(TriangleReference triangle)
    {
      int triIndex = triangle.Index;
      while (triIndex != 0)
      {
        Tri* tri = &Triangles[triIndex];
        // Next is read before RemoveUnchecked, which overwrites it with the free-list link;
        // reading it afterwards would follow the free list instead of the collider's chain.
        triIndex = tri->Next;
        RemoveUnchecked(tri);
      }
    }

    [System.Obsolete("Use overload that receives a FrameBase instance instead.")]
    public void Remove(TriangleReference triangle)
    {
      if (Predicted == true)
        return;

      RemoveUnchecked(triangle);
    }

    [System.Obsolete("Renamed to RemoveTriangle, use it instead.")] public void Remove(FrameBase frame, TriangleReference triangle) => RemoveTriangle(frame, triangle);
    /// <summary>
    /// Removes a single record returned by Insert or InsertTriangle; ignored on predicted frames.
    /// </summary>
    public void RemoveTriangle(FrameBase frame, TriangleReference triangle)
    {
      if (frame.IsPredicted == true)
        return;

      RemoveUnchecked(triangle);
    }

    void RemoveUnchecked(TriangleReference triangle)
    {
      Tri* t = &Triangles[triangle.Index];
      RemoveUnchecked(t);
    }

    /// <summary>
    /// Looks up every cell covered by the triangle's bounding box, drops the record's index from
    /// each, then recycles the record. The box is recomputed from the TriangleCCW, so the triangle
    /// must be unchanged since insertion to reach the same cells.
    /// </summary>
    void RemoveUnchecked(Tri* t)
    {
      TriangleCCW* tri = _data.TrianglesCcw + t->CcwTriIndex;
      ToCell(tri->Min3(), out int minX, out int minY, out int minZ);
      ToCell(tri->Max3(), out int maxX, out int maxY, out int maxZ);

      for (int z = minZ; z <= maxZ; ++z)
      for (int y = minY; y <= maxY; ++y)
      for (int x = minX; x <= maxX; ++x)
      {
        ulong hash = CellHash(x, y, z);
        // The key modulo the current capacity picks the bucket; this has to match the modulus used
        // when the cell was linked or last rehashed.
        ulong index = hash % (uint)CellCapacity;
        int cellIndex = Buckets[index];

        while (cellIndex != 0)
        {
          Cell* cell = &Cells[cellIndex];
          if (cell->Hash == hash)
          {
            // Scans from the end and fills the hole with the last entry, so order within the cell
            // is not kept. Example: entries [4, 7, 9], removing 7 gives count 2 and [4, 9].
            for (int i = cell->TriangleCount - 1; i >= 0; i--)
            {
              if (cell->Triangles[i] == t->Index)
              {
                cell->TriangleCount--;
                int temp = cell->TriangleCount;

                if (i >= temp) break;   // Avoid self-copy.

                cell->Triangles[i] = cell->Triangles[temp];
                break;
              }
            }
            // Keys are unique per cell, so once the matching cell is handled the chain walk stops.
            break;
          }
          cellIndex = cell->Next;
        }
      }

      // Pushes the record onto the free list; CcwTriIndex -1 stores 0 internally, so Used reads
      // false until InsertInternal reuses the record.
      t->Next = FreeTriangleHead;
      t->CcwTriIndex = -1;
      FreeTriangleHead = t->Index;
      FreeTriangleCount += 1;
    }

    /// <summary>
    /// Inserts a toggleable static collider's triangles once and stores the reference at its
    /// collider index. Immutable colliders throw even on predicted frames, since that check comes
    /// first.
    /// </summary>
    internal void EnableStaticColliderInternal(FrameBase f, int index)
    {
      if (f.Map.StaticColliders3D[index].StaticData.MutableMode == StaticColliderMutableMode.Immutable)
      {
        throw new System.InvalidOperationException(string.Format("Can't enable or disable static collider at index {0} as it's marked as immutable", index));
      }

      if (f.IsPredicted == true)
        return;

      ref UnsafeBuffer<TriangleReference> buffer = ref StaticColliderReferences;

      var references = buffer.GetBuffer();
      // Only inserts when the slot is past the table or still default, so enabling an already
      // enabled collider adds no second copy of its triangles.
      if (index >= buffer.Capacity || references[index] == default)
      {
        // check if in capacity
        if (index >= buffer.Capacity)
        {
          // Grows to a power of two above index. Count is set to the whole capacity so every
          // slot can be indexed, and default slots mean not inserted.
          references = buffer.EnsureCapacity(_context.Allocator, GetNextPowerOfTwo(index + 1));
          _data.StaticColliderReferences.Count = buffer.Capacity;
        }

        references[index] = InsertMeshColliderUnchecked(f.Map.CollidersRuntimeTriangles[index]);
      }
    }

    [System.Obsolete("Renamed to InsertMeshCollider. Use it instead.")]
    public TriangleReference InsertMany(MeshUnmanagedTrianglesRef tris)
    {
      if (Predicted == true)
        return default;

      return InsertManyUnchecked(tris); 
    }

    [System.Obsolete("Renamed to InsertMeshCollider. Use it instead.")] public TriangleReference InsertMany(FrameBase f, MeshUnmanagedTrianglesRef tris) => InsertMeshCollider(f, tris);
    /// <summary>
    /// Returns default on predicted frames, so the caller then holds no chain to remove later.
    /// </summary>
    public TriangleReference InsertMeshCollider(FrameBase f, MeshUnmanagedTrianglesRef tris)
    {
      if (f.IsPredicted == true)
        return default;

      return InsertMeshColliderUnchecked(tris);
    }

    [System.Obsolete("Renamed to InsertMeshColliderUnchecked. Use it instead.")]
    public TriangleReference InsertManyUnchecked(MeshUnmanagedTrianglesRef tris) => InsertMeshColliderUnchecked(tris);
    /// <summary>
    /// Inserts triangles First through First + UsedCount - 1 of the shared array and links their
    /// records through Next into one chain. Example: First 10, UsedCount 3 inserts 10, 11 and 12;
    /// the returned head is the record for 12, whose Next leads to 11, then 10, then 0. An empty
    /// range returns index 0.
    /// </summary>
    public TriangleReference InsertMeshColliderUnchecked(MeshUnmanagedTrianglesRef tris)
    {
      var trianglesArray = tris.Triangles.GetTriangles(out int trianglesCapacity);
      // The collider's triangles must live in the same TriangleCCW array this mesh holds, because
      // Tri records store only an index into it.
      if (trianglesArray != _data.TrianglesCcw)
      {
        throw new System.InvalidOperationException("Triangle array does not match the one used by this Scene Mesh");
      }

      int head = 0;
      for (int i = tris.First; i < (tris.First + tris.UsedCount); i++)
      {
        Tri* t = InsertInternal(i);
        t->Next = head;
        head = t->Index;
      }

      // IsMany is true because the index heads a chain rather than naming a single triangle.
      return new TriangleReference(head, true);
    }

    [System.Obsolete("Use 'InsertTriangle' instead.")]
    public TriangleReference Insert(TriangleCCW* tri)
    {
      if (Predicted == true)
        return default;

      var allTriangles = _data.GetAllTrianglesCcw(out var trisCapacity);

      // Turns the pointer into an element index by byte distance. Example: a pointer exactly 3
      // elements past the start gives 3; a pointer between elements is truncated, so adding the
      // index back does not reproduce it.
      long triStart = (long)allTriangles;
      long triAddr  = (long)tri;

      int triIndex = (int)((triAddr - triStart) / sizeof(TriangleCCW));

      // Rejects pointers before the array, at or past its capacity, or not on an element boundary.
      if (triIndex < 0 || triIndex >= trisCapacity || tri != allTriangles + triIndex)
      {
        throw new System.InvalidOperationException("Triangle is not part of the triangle array used by this mesh");
      }

      Tri* t = InsertInternal(triIndex);
      return new TriangleReference(t->Index, false);
    }

    [System.Obsolete("Use 'InsertTriangle' instead.")]
    public TriangleReference Insert(FrameBase f, TriangleCCW* tri)
    {
      if (f.IsPredicted == true)
        return default;

      var allTriangles = _data.GetAllTrianglesCcw(out var trisCapacity);

      long triStart = (long)allTriangles;
      long triAddr  = (long)tri;

      int triIndex = (int)((triAddr - triStart) / sizeof(TriangleCCW));

      if (triIndex < 0 || triIndex >= trisCapacity || tri != allTriangles + triIndex)
      {
        throw new System.InvalidOperationException("Triangle is not part of the triangle array used by this mesh");
      }

      Tri* t = InsertInternal(triIndex);
      return new TriangleReference(t->Index, false);
    }

    /// <summary>
    /// Inserts one triangle by its index in the shared array, after checking the array is the one
    /// this mesh holds.
    /// </summary>
    public TriangleReference InsertTriangle(FrameBase f, UnmanagedTriangleArray triangles, int triIndex)
    {
      if (f.IsPredicted == true)
        return default;

      var trianglesPtr = triangles.GetTriangles(out var capacity);
      if (trianglesPtr != _data.TrianglesCcw)
      {
        throw new System.InvalidOperationException("Triangle array does not match the one used by this mesh");
      }

      Tri* t = InsertInternal(triIndex);
      return new TriangleReference(t->Index, false);
    }

    /// <summary>
    /// Takes or creates a Tri record for one triangle, widens Bounds to its cell box, and appends
    /// the record's index to every cell in that box, creating cells and growing arrays as needed.
    /// Returns the record so callers can link it into a chain.
    /// </summary>
    Tri* InsertInternal(int ccwTriIndex) 
    {
      TriangleCCW* tri = _data.TrianglesCcw + ccwTriIndex;

      Tri* t;

      // Reuses a freed record first; its Index was set when it was first appended, so only the
      // links and triangle index change.
      if (FreeTriangleHead != 0)
      {
        t = &Triangles[FreeTriangleHead];
        FreeTriangleHead = t->Next;
        FreeTriangleCount -= 1;
        t->Next = 0;
      }
      else
      {
        // Doubles the record array when full; new records take the next slot and keep it as their
        // Index.
        if (TriangleCount == TriangleCapacity)
        {
          Triangles = _context.Allocator.ExpandArray(Triangles, TriangleCapacity, TriangleCapacity * 2);
          TriangleCapacity *= 2;
        }
        t = &Triangles[TriangleCount];
        t->Index = TriangleCount;
        TriangleCount += 1;
      }
      t->CcwTriIndex = ccwTriIndex;

      // The two corners give the inclusive cell range the loops cover. Example: with CellSize 4, a
      // triangle spanning x from 1 to 9 covers cells 0 through 2 on x.
      ToCell(tri->Min3(), out int minX, out int minY, out int minZ);
      ToCell(tri->Max3(), out int maxX, out int maxY, out int maxZ);

      if (minX < Bounds.MinX) _data.Bounds.MinX = minX;
      if (minY < Bounds.MinY) _data.Bounds.MinY = minY;
      if (minZ < Bounds.MinZ) _data.Bounds.MinZ = minZ;
      if (maxX > Bounds.MaxX) _data.Bounds.MaxX = maxX;
      if (maxY > Bounds.MaxY) _data.Bounds.MaxY = maxY;
      if (maxZ > Bounds.MaxZ) _data.Bounds.MaxZ = maxZ;

      for (int z = minZ; z <= maxZ; ++z)
        for (int y = minY; y <= maxY; ++y)
          for (int x = minX; x <= maxX; ++x)
          {
            ulong hash = CellHash(x, y, z);
            ulong index = hash % (uint)CellCapacity;
            int cellIndex = Buckets[index];

            Cell* cell = null;
            while (cellIndex != 0)
            {
              Cell* c = &Cells[cellIndex];
              if (c->Hash == hash)
              {
                cell = c;
                break;
              }
              cellIndex = c->Next;
            }

            // No cell with this key yet: take one from the free-cell list, or append a new slot.
            if (cell == null)
            {
              if (FreeCellHead != 0)
              {
                cellIndex = FreeCellHead;
                cell = &Cells[cellIndex];
                FreeCellHead = cell->Next;
                FreeCellCount -= 1;
              }
              else 
              {
                if (CellCount == CellCapacity)
                {
                  // Growing changes the modulus, so the bucket index is recomputed before the new
                  // cell is linked in.
                  ExpandCellCapacity();
                  index = hash % (uint)CellCapacity;
                }
                cellIndex = CellCount;
                cell = &Cells[cellIndex];
                CellCount += 1;
              }
              // Links the cell in at the head of its bucket chain.
              cell->Next = Buckets[index];
              cell->Hash = hash;
              Buckets[index] = cellIndex;
            }

            // Doubles the cell's triangle array when full, starting at 2 for a cell with no array
            // yet. The new block is cleared, only the used entries are copied, and the old block
            // is freed.
            if (cell->TriangleCount == cell->TriangleCapacity)
            {
              var cap = cell->TriangleCapacity * 2;
              if (cap <= 0)
                cap = 2;

              int* newTriangles = (int*)_context.Allocator.AllocAndClear(sizeof(int) * cap);

              if (cell->Triangles != null)
              {
                if (cell->TriangleCount > 0)
                  Photon.Deterministic.Native.Utils.Copy(newTriangles, cell->Triangles, sizeof(int) * cell->TriangleCount);
                _context.Allocator.Free(cell->Triangles);
              }

              cell->Triangles = newTriangles;
              cell->TriangleCapacity = cap;
            }

            cell->Triangles[cell->TriangleCount++] = t->Index;
          }

      return t;
    }

    /// <summary>
    /// Grows the hash table to the prime GetNextPrime gives for the current capacity and rebuilds
    /// every chain. It is called only when CellCount equals CellCapacity, so every old slot from 1
    /// up is a live cell.
    /// </summary>
    void ExpandCellCapacity()
    {
      int cap = QCollectionsUtils.GetNextPrime(CellCapacity);
      int* buckets = (int*)_context.Allocator.AllocAndClear(sizeof(int) * cap);
      Cell* cells = (Cell*)_context.Allocator.AllocAndClear(sizeof(Cell) * cap);

      // Cells keep their indices and Triangles pointers, so each cell's array moves to the new
      // table without copying; only Next is rebuilt below.
      Photon.Deterministic.Native.Utils.Copy(cells, Cells, sizeof(Cell) * CellCapacity);
      
      // Rehash all cells.
      for (int i = 1; i < CellCapacity; ++i)
      {
        Cell* cell = &cells[i];
        // Each cell is rehashed with the new capacity and pushed on its bucket's head, replacing
        // the copied Next.
        var index = cell->Hash % (uint)cap;
        cell->Next = buckets[index];
        buckets[index] = i;
      }

      // Old tables are freed only after the copy, and CellCapacity changes only after the loop,
      // which still needs the old value.
      _context.Allocator.Free(Cells);
      _context.Allocator.Free(Buckets);
      CellCapacity = cap;
      Cells = cells;
      Buckets = buckets;
    }

    /// <summary>
    /// Frees each cell's triangle array first, because that loop reads Cells, then the three tables
    /// and the reference buffer.
    /// </summary>
    internal void Dispose()
    {
      for (int i = 0; i < CellCount; ++i)
      {
        Cell* cell = &Cells[i];
        if (cell->Triangles != null)
          _context.Allocator.Free(cell->Triangles);
      }

      if (Cells != null)
      {
        _context.Allocator.Free(Cells);
        Cells = null;
      }

      if (Buckets != null)
      {
        _context.Allocator.Free(Buckets);
        Buckets = null;
      }

      if (Triangles != null)
      {
        _context.Allocator.Free(Triangles);
        Triangles = null;
      }

      StaticColliderReferences.Dispose(_context.Allocator);
    }

    /// <summary>
    /// Writes the mesh state to the printer as nested scopes: counters, bounds, the reference
    /// table, buckets, then only the mutable part of the record array and of each cell's list.
    /// </summary>
    public static unsafe void Print(TriangleMesh triangleMesh, FramePrinter printer)
    {
      printer.ScopeBegin();
      {
        printer.AddLine($"Map: {triangleMesh._map}");

        // Without a map nothing else is printed, but the scope opened above is still closed.
        if (triangleMesh._map == default)
        {
          printer.ScopeEnd();
          return;
        }

        printer.AddLine($"{nameof(triangleMesh.CellSize)}: {triangleMesh.CellSize}");
        printer.AddLine($"{nameof(triangleMesh.CellCapacity)}: {triangleMesh.CellCapacity}");
        printer.AddLine($"{nameof(triangleMesh.CellCount)}: {triangleMesh.CellCount}");
        printer.AddLine($"{nameof(triangleMesh.FreeCellHead)}: {triangleMesh.FreeCellHead}");
        printer.AddLine($"{nameof(triangleMesh.FreeCellCount)}: {triangleMesh.FreeCellCount}");
        printer.AddLine($"{nameof(triangleMesh.TriangleCapacity)}: {triangleMesh.TriangleCapacity}");
        printer.AddLine($"{nameof(triangleMesh.TriangleCount)}: {triangleMesh.TriangleCount}");
        printer.AddLine($"{nameof(triangleMesh.ImmutableTriangleCount)}: {triangleMesh.ImmutableTriangleCount}");
        printer.AddLine($"{nameof(triangleMesh.FreeTriangleHead)}: {triangleMesh.FreeTriangleHead}");
        printer.AddLine($"{nameof(triangleMesh.FreeTriangleCount)}: {triangleMesh.FreeTriangleCount}");

        printer.AddLine("Bounds:");
        printer.ScopeBegin();
        {
          printer.AddLine($"{nameof(triangleMesh.Bounds.MinX)}: {triangleMesh.Bounds.MinX}");
          printer.AddLine($"{nameof(triangleMesh.Bounds.MinY)}: {triangleMesh.Bounds.MinY}");
          printer.AddLine($"{nameof(triangleMesh.Bounds.MinZ)}: {triangleMesh.Bounds.MinZ}");
          printer.AddLine($"{nameof(triangleMesh.Bounds.MaxX)}: {triangleMesh.Bounds.MaxX}");
          printer.AddLine($"{nameof(triangleMesh.Bounds.MaxY)}: {triangleMesh.Bounds.MaxY}");
          printer.AddLine($"{nameof(triangleMesh.Bounds.MaxZ)}: {triangleMesh.Bounds.MaxZ}");
        }
        printer.ScopeEnd();

        printer.AddLine($"StaticColliderReferences:");
        printer.ScopeBegin();
        {
          printer.AddLine($"{nameof(triangleMesh.StaticColliderReferences.Capacity)}: {triangleMesh.StaticColliderReferences.Capacity}");

          var references = triangleMesh.StaticColliderReferences.GetBuffer();
          for (int i = 0; i < triangleMesh.StaticColliderReferences.Capacity; ++i)
          {
            var reference = references[i];
            printer.AddLine($"[{i}]: {nameof(reference.Index)}: {reference.Index}, {nameof(reference.IsMany)}: {reference.IsMany}");
          }
        }
        printer.ScopeEnd();

        printer.AddLine("Buckets:");
        printer.ScopeBegin();
        for (int i = 0; i < triangleMesh.CellCapacity; ++i)
        {
          printer.AddLine($"[{i}]: {triangleMesh.Buckets[i]}");
        }
        printer.ScopeEnd();

        printer.AddLine("Mutable Triangles:");
        printer.ScopeBegin();
        for (int i = triangleMesh.ImmutableTriangleCount; i < triangleMesh.TriangleCount; ++i)
        {
          Tri* triangle = &triangleMesh.Triangles[i];
          printer.AddLine($"[{i}]: {nameof(Tri.Index)}: {triangle->Index}, {nameof(Tri.Next)}: {triangle->Next}, {nameof(Tri.CcwTriIndex)}: {triangle->CcwTriIndex}");
        }
        printer.ScopeEnd();

        printer.AddLine("Cells:");
        for (int i = 0; i < triangleMesh.CellCount; ++i)
        {
          Cell* cell = &triangleMesh.Cells[i];
          printer.AddLine($"[{i}]: {nameof(Cell.Hash)}: {cell->Hash}");
          printer.ScopeBegin();
          {
            printer.AddLine($"{nameof(Cell.Next)}: {cell->Next}");
            printer.AddLine($"{nameof(Cell.TriangleCount)}: {cell->TriangleCount}");
            printer.AddLine($"{nameof(Cell.TriangleCapacity)}: {cell->TriangleCapacity}");
            printer.AddLine($"{nameof(Cell.ImmutableTriangleCount)}: {cell->ImmutableTriangleCount}");
            if (cell->TriangleCount > cell->ImmutableTriangleCount)
            {
              printer.AddLine("Mutable Triangles:");
              printer.ScopeBegin();
              for (int j = cell->ImmutableTriangleCount; j < cell->TriangleCount; j++)
              {
                printer.AddLine($"[{j}]: {cell->Triangles[j]}");
              }
              printer.ScopeEnd();
            }
          }
          printer.ScopeEnd();
        }
      }
      printer.ScopeEnd();
    }

    /// <summary>
    /// Sizes the initial record array as the total capacity of colliders present from the start,
    /// immutable or toggleable starting on, with a floor of 2 so the capacity is never 0, which
    /// doubling could not grow.
    /// </summary>
    int CalculateDefaultTriangleCapacityForMap(Map map)
    {
      int triangleCapacity = 0;
      foreach (var kvp in map.CollidersRuntimeTriangles)
      {
        var mode = map.StaticColliders3D[kvp.Key].StaticData.MutableMode;
        if (mode == StaticColliderMutableMode.Immutable || mode == StaticColliderMutableMode.ToggleableStartOn)
        {
          triangleCapacity += kvp.Value.Capacity;
        }
      }

      return System.Math.Max(2, triangleCapacity);
    }

    [System.Obsolete("Use overload that receives a FrameBase instance instead.")]
    void InjectImmutableCollidersFromMap(Map map)
    {
      if (Predicted == true)
        return;

      InjectImmutableCollidersFromMapUnchecked(map);
    }

    void InjectImmutableCollidersFromMap(FrameBase f, Map map)
    {
      if (f.IsPredicted == true)
        return;

      InjectImmutableCollidersFromMapUnchecked(map);
    }

    /// <summary>
    /// Inserts every immutable collider and stores its chain reference at the collider's index in
    /// StaticColliderReferences.
    /// </summary>
    void InjectImmutableCollidersFromMapUnchecked(Map map)
    {
      foreach (var kvp in map.CollidersRuntimeTriangles)
      {
        int index = kvp.Key;
        var tris  = kvp.Value;
        ref var collider = ref map.StaticColliders3D[index];

        // Inject immutable static colliders
        if (collider.StaticData.MutableMode == StaticColliderMutableMode.Immutable)
        {
          var tri = InsertMeshColliderUnchecked(tris);
          StaticColliderReferences.GetBuffer()[index] = tri;
        }
      }
    }

    /// <summary>
    /// Finds the highest set bit by testing against a progressively smaller power of 2 each iteration. 
    /// </summary>
    /// <param name="n">The number you want to test against</param>
    /// <returns>Returns the number of bits required to store your varialbe</returns>
    static int BitsRequiredForNumber(uint n)
    {
      // start from word size - 1, down to 0
      for (int i = sizeof(uint) * 8 - 1; i >= 0; i--)
      {
        // Example: n = 5 first matches at i = 2 and returns 3; n = 0 matches nothing and returns
        // 0.
        uint sample = (1U << i);
        if ((n & sample) == sample)
        {
          return i + 1;
        }
      }
      return 0;
    }

    /// <summary>
    /// Finds the highest set bit by testing against a progressively smaller power of 2 each iteration. 
    /// </summary>
    /// <param name="n">The number you want to test against</param>
    /// <returns>Returns the number of bits required to store your varialbe</returns>
    static int BitsRequiredForNumber(int n)
    {
      // start from word size - 1, down to 0
      for (int i = sizeof(int) * 8 - 1; i >= 0; i--)
      {
        // For a negative n the sign bit matches first, so the result is 32.
        int sample = (1 << i);
        if ((n & sample) == sample)
        {
          return i + 1;
        }
      }
      return 0;
    }

    /// <summary>
    /// Forgets the map and the shared triangle array, so the next InitializeFromMap rebuilds the
    /// grid even for the same map.
    /// </summary>
    internal void ResetCurrentMap()
    {
      _map = default;
      _data.SetAllTrianglesCcw(null);
    }

    /// <summary>
    /// For the same map it only rebinds the triangle array and keeps the grid. Otherwise the order
    /// matters: build the grid, insert immutable colliders, lock them, and only then add toggleable
    /// colliders so they land after the immutable counts. On a changed tracked map the colliders
    /// that start on are enabled; otherwise only those the resolved state marks enabled.
    /// </summary>
    public void InitializeFromMap(FrameBase f, Map map)
    {
      if (_map == (AssetRef<Map>)map)
      {
        _data.SetAllTrianglesCcw(map.AllRuntimeTriangles);
        return;
      }

      _map = (AssetRef<Map>)map;
      // The array must be bound before any insert, since InsertMeshColliderUnchecked compares
      // collider triangles against it.
      _data.SetAllTrianglesCcw(map.AllRuntimeTriangles);

      // Cell capacity starts at the prime GetNextPrime gives for 4096, and the reference table
      // count is 0 when the map has no static colliders.
      Initialize(map.SceneMeshCellSize, QCollectionsUtils.GetNextPrime(4096), CalculateDefaultTriangleCapacityForMap(map), map.StaticColliders3D?.Length ?? 0);
      InjectImmutableCollidersFromMap(f, map);
      LockImmutable();

      // Per-collider enabled flags are read from the frame's physics state; they are used only
      // when the tracked map is this one.
      var resolvedState = f._physicsStateInternal3D->MapStaticCollidersState.GetResolvedStaticColliderState(f.Heap);
      bool mapChanged   = f._physicsStateInternal3D->MapStaticCollidersState.TrackedMap != _map;

      foreach (var kvp in map.CollidersRuntimeTriangles)
      {
        int index = kvp.Key;
        if (map.StaticColliders3D[index].StaticData.MutableMode != StaticColliderMutableMode.Immutable)
        {
          if (mapChanged ? map.StaticColliders3D[index].StaticData.MutableMode == StaticColliderMutableMode.ToggleableStartOn : resolvedState.IsStaticColliderEnabled(index))
          {
            // Goes through the same path as a runtime enable, so each collider's reference lands
            // in StaticColliderReferences.
            EnableStaticColliderInternal(f, kvp.Key);
          }
        }
      }
    }

    /// <summary>
    /// Records current counts as the immutable prefix of the record array and of each cell's list.
    /// Every slot up to CellCapacity is visited, including unused ones.
    /// </summary>
    void LockImmutable()
    {
      ImmutableTriangleCount = TriangleCount;
      for (int i = 0; i < CellCapacity; ++i)
      {
        Cells[i].ImmutableTriangleCount = Cells[i].TriangleCount;
      }
    }

    /// <summary>
    /// Twelve-byte record: Next links a collider chain or the free list, Index is the record's own
    /// slot, and the triangle index is stored plus one.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = SIZE)]
    internal struct Tri
    {
      public const int SIZE = 3 * 4;
      public const int ALIGNMENT = 4;

      [FieldOffset(0)] public int Next;
      [FieldOffset(4)] public int Index;
      /// <summary>
      /// Stored plus one so a zeroed record reads as CcwTriIndex -1 and Used false.
      /// </summary>
      [FieldOffset(8)] int _ccwTriIndexPlusOne;

      public int CcwTriIndex
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => _ccwTriIndexPlusOne - 1;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _ccwTriIndexPlusOne = value + 1;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TriangleCCW* GetTriangleCcw(UnmanagedTriangleArray triangles) => triangles.GetTriangle(CcwTriIndex);

      public readonly bool Used 
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _ccwTriIndexPlusOne > 0;
      }
    }

    /// <summary>
    /// Forty-byte table entry: Hash is the packed key, Next the chained cell index, and the
    /// triangle list is an allocator-owned int array of record indices.
    /// </summary>
    internal struct Cell
    {
      public const int SIZE = 5 * 8;
      public const int ALIGNMENT = 8;

      public ulong   Hash;
      public int     Next;
      readonly int   _padding1;
      /// <summary>
      /// The array pointer is kept as a long so the field is eight bytes on every platform and SIZE
      /// stays 40.
      /// </summary>
      long           TrianglesAddr;
      public int     TriangleCount;
      public int     TriangleCapacity;
      public int     ImmutableTriangleCount;
      readonly int   _padding2;

      public int* Triangles
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => (int*)TrianglesAddr;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => TrianglesAddr = (long)value;
      }

      /// <summary>
      /// Unpacks the low 16 bits. Example: x = 3 is stored as 0x8003, and 0x8003 - 0x8000 gives 3
      /// back. The mask reads as Hash &amp; 0xFFFF because subtraction binds tighter than &amp;.
      /// </summary>
      public readonly int X
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (int)(Hash & CELL_TRIANGLE_MAX - 1) - COORDINATE_OFFSET;
      }

      public readonly int Y
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (int)((Hash >> CELL_TRIANGLE_MAX_BITS) & (CELL_TRIANGLE_MAX - 1)) - COORDINATE_OFFSET;
      }

      public readonly int Z
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (int)((Hash >> 32) & (CELL_TRIANGLE_MAX - 1)) - COORDINATE_OFFSET;
      }
    }

    /// <summary>
    /// Fixed 144-byte layout: 4-byte counters first, pointers and FP values at 8-byte offsets from
    /// 48, then Bounds and the reference buffer from 96.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = SIZE)]
    internal struct Data
    {
      public const int SIZE = 18 * 8;
      public const int ALIGNMENT = 8;

      // ALIGNMENT: 4
      [FieldOffset(0)] public      int _padding;
      [FieldOffset(4)] public      int CellCount;
      [FieldOffset(8)] public      int CellCapacity;
      [FieldOffset(12)] public      int FreeCellCount;
      [FieldOffset(16)] public      int FreeCellHead;
      [FieldOffset(20)] public      int TriangleCount;
      [FieldOffset(24)] public      int TriangleCapacity;
      [FieldOffset(28)] public      int TriangleCcwCapacity;
      [FieldOffset(32)] public      int FreeTriangleCount;
      [FieldOffset(36)] public      int FreeTriangleHead;
      [FieldOffset(40)] public      int ImmutableTriangleCount;
      [FieldOffset(44)] public      QBoolean  Predicted;

      // ALIGNMENT: 8
      const int ALIGNMENT_8_START = 48;

      /// <summary>
      /// Each pointer shares its offset with a long so the slot is eight bytes wide whatever the
      /// pointer size.
      /// </summary>
      [FieldOffset(ALIGNMENT_8_START + 0)] readonly long _bucketsAddrPlaceholder;
      [FieldOffset(ALIGNMENT_8_START + 0)] public int* Buckets;
      [FieldOffset(ALIGNMENT_8_START + 8)] readonly long _cellsAddrPlaceholder;
      [FieldOffset(ALIGNMENT_8_START + 8)] public Cell* Cells;
      [FieldOffset(ALIGNMENT_8_START + 16)] readonly long _trianglesAddrPlaceholder;
      [FieldOffset(ALIGNMENT_8_START + 16)] public Tri* Triangles;
      [FieldOffset(ALIGNMENT_8_START + 24)] readonly long _trianglesCcwAddrPlaceholder;
      [FieldOffset(ALIGNMENT_8_START + 24)] public TriangleCCW* TrianglesCcw;
      [FieldOffset(ALIGNMENT_8_START + 32)] public FP CellBroadRadius;
      [FieldOffset(ALIGNMENT_8_START + 40)] public FP CellSize;

      // misc
      const int MISC_START = 96;
      [FieldOffset(MISC_START + 0)] public CellBounds Bounds;
      [FieldOffset(MISC_START + 24)] public UnsafeBuffer<TriangleReference> StaticColliderReferences;
      
      /// <summary>
      /// Halves CellSize by shifting its raw value right one bit; example: CellSize 4 gives 2.
      /// </summary>
      public readonly FP CellExtent
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => FP.FromRaw(CellSize.RawValue >> 1);
      }

      /// <summary>
      /// Visits cells 1 through CellCount - 1 that have a triangle array; a cell whose triangles
      /// were all removed keeps its array and is still visited with count 0.
      /// </summary>
      public void VisitCells(CellVisitor visitor)
      {
        for (int c = 1; c < CellCount; ++c)
        {
          Cell* cell = Cells + c;
          if (cell->Triangles != null)
          {
            visitor.Invoke(cell->X, cell->Y, cell->Z, cell->Triangles, cell->TriangleCount);
          }
        }
      }

      /// <summary>
      /// Example: CellSize 4 and cell (1, 0, -1) give center (6, 2, -2).
      /// </summary>
      public FPVector3 GetNodeCenter(int x, int y, int z) => new FPVector3 { X = x * CellSize + CellExtent, Y = y * CellSize + CellExtent, Z = z * CellSize + CellExtent };

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public int GetTriangleCcwIndex(int triIndex) => Triangles[triIndex].CcwTriIndex;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TriangleCCW* GetTriangleCcw(int triIndex) => TrianglesCcw + GetTriangleCcwIndex(triIndex);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TriangleCCW* GetAllTrianglesCcw(out int capacity)
      {
        capacity = TriangleCcwCapacity;
        return TrianglesCcw; 
      }

      /// <summary>
      /// Caches the array pointer and its capacity; null clears both, so the pointer checks in
      /// Insert reject every triangle.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetAllTrianglesCcw(UnmanagedTriangleArray trianglesCcw)
      {
        if (trianglesCcw == null)
        {
          TrianglesCcw = null;
          TriangleCcwCapacity = 0;
          return;
        }

        TrianglesCcw = trianglesCcw.GetTriangles(out TriangleCcwCapacity);
      }

      /// <summary>
      /// Divides the position by CellSize and converts each component with AsInt to get the cell
      /// coordinate.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ToCell(FPVector3 pos, out int x, out int y, out int z)
      {
        pos /= CellSize;
        x = pos.X.AsInt;
        y = pos.Y.AsInt;
        z = pos.Z.AsInt;
      }

      /// <summary>
      /// Packs x, y and z into bits 0-15, 16-31 and 32-47 after adding COORDINATE_OFFSET, and sets
      /// bit 63 so no key is 0 and a cleared cell slot never matches. Example: (1, 2, 3) gives
      /// 0x8000800380028001.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal ulong CellHash(int x, int y, int z)
      {
        ulong hashX = ((ulong)(x + COORDINATE_OFFSET));
        ulong hashY = ((ulong)(y + COORDINATE_OFFSET)) << CELL_TRIANGLE_MAX_BITS;
        ulong hashZ = ((ulong)(z + COORDINATE_OFFSET)) << 32;
        return hashX | hashY | hashZ | 0x8000000000000000UL;
      }

      /// <summary>
      /// Reverses CellHash by masking each 16-bit field and subtracting the offset; bit 63 is
      /// dropped by the masks.
      /// </summary>
      internal QTuple<int, int, int> CellCoordinates(ulong hash)
      {
        int x = (int)(hash & (CELL_TRIANGLE_MAX - 1));
        int y = (int)((hash >> CELL_TRIANGLE_MAX_BITS) & (CELL_TRIANGLE_MAX - 1));
        int z = (int)((hash >> 32) & (CELL_TRIANGLE_MAX - 1));
        return QTuple.Create(x - COORDINATE_OFFSET, y - COORDINATE_OFFSET, z - COORDINATE_OFFSET);
      }

      /// <summary>
      /// Turns a sphere's bounding cube into an inclusive cell range clipped to Bounds. Example:
      /// CellSize 4, x 10, radius 3 gives cells 1 to 3 on x before clipping. A query wholly outside
      /// Bounds ends with a min above its max, so loops over it do nothing.
      /// </summary>
      public CellBounds GetBounds(FPVector3 position, FP broadRadius)
      {
        FPVector3 posMin = position;
        posMin.X -= broadRadius;
        posMin.Y -= broadRadius;
        posMin.Z -= broadRadius;

        FPVector3 posMax = position;
        posMax.X += broadRadius;
        posMax.Y += broadRadius;
        posMax.Z += broadRadius;

        CellBounds res;
        ToCell(posMin, out res.MinX, out res.MinY, out res.MinZ);
        ToCell(posMax, out res.MaxX, out res.MaxY, out res.MaxZ);
        if (res.MinX < Bounds.MinX) res.MinX = Bounds.MinX;
        if (res.MinY < Bounds.MinY) res.MinY = Bounds.MinY;
        if (res.MinZ < Bounds.MinZ) res.MinZ = Bounds.MinZ;
        if (res.MaxX > Bounds.MaxX) res.MaxX = Bounds.MaxX;
        if (res.MaxY > Bounds.MaxY) res.MaxY = Bounds.MaxY;
        if (res.MaxZ > Bounds.MaxZ) res.MaxZ = Bounds.MaxZ;
        return res;
      }

      /// <summary>
      /// Same conversion and clipping for an integer box.
      /// </summary>
      internal CellBounds GetBounds(IntAABB aabb)
      {
        var res = default(CellBounds);
        ToCell(aabb.Min, out res.MinX, out res.MinY, out res.MinZ);
        ToCell(aabb.Max, out res.MaxX, out res.MaxY, out res.MaxZ);
        if (res.MinX < Bounds.MinX) res.MinX = Bounds.MinX;
        if (res.MinY < Bounds.MinY) res.MinY = Bounds.MinY;
        if (res.MinZ < Bounds.MinZ) res.MinZ = Bounds.MinZ;
        if (res.MaxX > Bounds.MaxX) res.MaxX = Bounds.MaxX;
        if (res.MaxY > Bounds.MaxY) res.MaxY = Bounds.MaxY;
        if (res.MaxZ > Bounds.MaxZ) res.MaxZ = Bounds.MaxZ;
        return res;
      }

      /// <summary>
      /// Returns true when the cell exists and has an array; the count can still be 0 after
      /// removals.
      /// </summary>
      public bool TryGetTriangles(int x, int y, int z, out int* triangles, out int count)
      {
        var hash = CellHash(x, y, z);
        var index = hash % (uint)CellCapacity;
        int cellIndex = Buckets[index];

        while (cellIndex != 0)
        {
          Cell* cell = &Cells[cellIndex];
          if (cell->Hash == hash)
          {
            triangles = cell->Triangles;
            count = cell->TriangleCount;
            return triangles != null;
          }
          cellIndex = cell->Next;
        }

        triangles = null;
        count = 0;
        return false;
      }
    }

    /// <summary>
    /// Receives cell coordinates and the cell's array of Tri record indices with its count.
    /// </summary>
    public unsafe delegate void CellVisitor(int x, int y, int z, int* triangles, int count);

    /// <summary>
    /// Inclusive cell coordinate range on each axis.
    /// </summary>
    public struct CellBounds
    {
      public const int SIZE = 6 * 4;
      public const int ALIGNMENT = 4;

      public int MinX;
      public int MinY;
      public int MinZ;
      public int MaxX;
      public int MaxY;
      public int MaxZ;
    }
  }
}
