using System;
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum
{
  /// <summary>
  /// Wraps a pointer to a triangle buffer to avoid having to pass length parameters around.
  /// </summary>
  public unsafe class UnmanagedTriangleArray
  {
    private TriangleCCW* _buffer;
    private int _bufferCapacity;
    private int _usedCount;

    /// <summary>
    /// The total amount of triangles in this collider.
    /// </summary>
    /// <remarks>
    /// Deprecated. This can break static meshes if it does not match the
    /// sum of the map's <see cref="Map.CollidersRuntimeTriangles"/> used count.
    /// </remarks>
    [Obsolete("This property is unused and can break static meshes if it does not match the sum of the map's CollidersRuntimeTriangles UsedCount, it will be removed in future versions.")]
    public int UsedCount
    {
      get
      {
        return UsedCountInternal;
      }
      set
      {
        UsedCountInternal = value;
      }
    }

    internal int UsedCountInternal
    {
      get
      {
        return _usedCount;
      }
      set
      {
        // Rejects values outside 0..Capacity, so the used count never exceeds the buffer length.
        if (value > _bufferCapacity || value < 0)
        {
          throw new IndexOutOfRangeException($"UsedCount was set to a out of bounds value. Capacity: {_bufferCapacity}, Value: {value}, Current Used Count: {_usedCount}");
        }

        _usedCount = value;
      }
    }

    /// <summary>
    /// The maximum amount of triangles this collider can hold.
    /// </summary>
    public int Capacity
    {
      get
      {
        return _bufferCapacity;
      }
    }

    /// <summary>
    /// Wraps with no initial buffer and the right to ReserveCapacity.
    /// </summary>
    public UnmanagedTriangleArray() : this(null, 0) {
      // This is here just to have an empty constructor without ambiguity.
    } 

    /// <summary>
    /// Wraps an existing triangle buffer, including an optionally pre-used amount of elements from the start of the array.
    /// </summary>
    public UnmanagedTriangleArray(TriangleCCW* triangles, int bufferCapacity, int? usedCount = null)
    {
      _buffer = triangles;
      _bufferCapacity = bufferCapacity;
      int actualUsedCount = usedCount ?? bufferCapacity;
      // A null usedCount means the whole buffer is in use; a larger count is clamped, so (buf, 10,
      // 15) wraps 10 used triangles and does not throw.
      UsedCountInternal = Math.Min(actualUsedCount, bufferCapacity);
    }

    /// <summary>
    /// Wraps a newly allocated triangle buffer.
    /// </summary>
    public UnmanagedTriangleArray(Native.Allocator allocator, int initialCapacity)
    {
      // Without an allocator or with a non-positive capacity, the wrapper starts empty and can be
      // grown later with ReserveCapacity.
      if (allocator != null && initialCapacity > 0)
      {
        ReserveCapacity(allocator, initialCapacity);
      }
      else
      {
        _buffer = null;
        _bufferCapacity = 0;
      }

      UsedCountInternal = 0;
    }

    /// <summary>
    /// Expands the internal buffer to a new capacity.
    /// </summary>
    public void ReserveCapacity(Native.Allocator allocator, int capacity)
    {
      // Never shrinks: asking for a capacity at or below the current one does nothing.
      if (_bufferCapacity >= capacity)
      {
        return;
      }

      if (_buffer != null)
      {
        // An existing buffer is grown through the allocator, and the returned pointer replaces the
        // old one, so pointers taken earlier from GetTriangles or GetTriangle must not be kept
        // across this call.
        _buffer = allocator.ExpandArray(_buffer, _bufferCapacity, capacity);
      }
      else
      {
        // A new buffer is zero-filled, so triangles past the used count read as all-zero values.
        _buffer = (TriangleCCW*)allocator.AllocAndClear(sizeof(TriangleCCW) * capacity);
      }

      _bufferCapacity = capacity;
    }

    /// <summary>
    /// Frees the backing buffer.
    /// </summary>
    public void Free(Native.Allocator allocator)
    {
      if (_buffer != null)
      {
        allocator.Free(_buffer);
      }
      
      // State is reset even when no buffer existed, so Free can be called twice and the instance
      // can be reused by ReserveCapacity afterwards.
      _buffer = null;
      _bufferCapacity = 0;
      UsedCountInternal = 0;
    }
    
    /// <summary>
    /// Gets the starting pointer and total triangle capacity.
    /// </summary>
    /// <param name="capacity">The maximum amount of triangles the buffer has the capacity to contain.</param>
    /// <returns>The pointer to the wrapped buffer.</returns>
    public TriangleCCW* GetTriangles(out int capacity)
    {
      capacity = _bufferCapacity;
      return _buffer;
    }
    
    /// <summary>
    /// Gets a pointer to a triangle in the buffer.
    /// </summary>
    /// <returns>The pointer to the triangle at the given index.</returns>
    public TriangleCCW* GetTriangle(int index)
    {
      // No bounds check; the caller must keep index below Capacity, and the buffer must be
      // allocated.
      return _buffer + index;
    }

    /// <summary>
    /// Attempts to get both the triangle buffer and capacity.
    /// </summary>
    /// <param name="triangles">The wrapped triangle buffer, or null if it has no buffer (in which case capacity will be zero).</param>
    /// <param name="capacity">The capacity of the backing buffer.</param>
    /// <returns>Whether the buffer was allocated at all.</returns>
    public bool TryGetTriangles(out TriangleCCW* triangles, out int capacity)
    {
      if (_buffer == null)
      {
        triangles = null;
        capacity = 0;
        return false;
      }

      triangles = _buffer;
      capacity = _bufferCapacity;
      return true;
    }
  }
}
