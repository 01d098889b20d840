namespace Quantum {
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Physics2D;
  using Core;
  using Collections;
  using Photon.Deterministic;

  /// <summary>
  /// Component to add joints to an entity.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsJoints2D : IComponent {
    /// <summary>
    /// The component as bytes size.
    /// </summary>
    /// <remarks>
    /// 8 byte header + padding
    /// </remarks>
    public const int SIZE = 8;
    /// <summary>
    /// First allocation holds four joints; later growth doubles capacity (4, 8, 16...). Capacity is
    /// a ushort, so doubling past 32768 would not fit.
    /// </summary>
    private const int DEFAULT_CAPACITY = 4;

    [FieldOffset(0)]
    [FramePrinter.PtrBuffer(typeof(Joint), nameof(_count))]
    private Ptr _jointsBuffer;
    [FieldOffset(4)]
    private ushort _count;
    [FieldOffset(6)]
    private ushort _capacity;

    /// <summary>
    /// Get the total number of joints.
    /// Max 65.535.
    /// </summary>
    public readonly ushort Count {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _count; }
    }

    /// <summary>
    /// The current joints buffer capacity.
    /// </summary>
    public readonly ushort Capacity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _capacity; }
    }

    /// <summary>
    /// Appends at the end; the pointer from EnsureCapacity must be used before any further growth.
    /// </summary>
    public void AddJoint(Quantum.Core.FrameBase f, ref Joint joint) {
      var ptr = EnsureCapacity(f);
      ptr[_count++] = joint;
    }

    /// <summary>
    /// With a tag, removes every joint carrying it by swapping in the last entry, so order is not
    /// kept. Without a tag, clears all joints but keeps the buffer. Returns false when nothing was
    /// removed.
    /// </summary>
    public bool RemoveJoints(Quantum.Core.FrameBase f, int? userTag = null) {
      var buffer = (Joint*)f.Heap.Void(_jointsBuffer);
      if (_count == 0) {
        return false;
      }

      if (userTag != null) {
        var tag = userTag.Value;
        var removed = false;
        // Walking backwards means the entry swapped into slot i has already been checked, so no
        // match is skipped.
        for (var i = _count - 1; i >= 0; i--) {
          var joint = buffer + i;
          if (joint->UserTag == tag) {
            _count--;
            removed = true;
            if (i < _count) {
              *joint = buffer[_count];
            }
          }
        }

        return removed;
      } else {
        _count = 0;
        return true;
      }
    }


    /// <summary>
    /// Removes a <see cref="Joint"/> entry at the given index while keeping the order.
    /// </summary>
    public void RemoveAt(Quantum.Core.FrameBase f, int index) {
      if (_jointsBuffer.Offset == 0) {
        throw new NullReferenceException("The joints buffer is not allocated.");
      }
      // The unsigned cast also rejects negative indices.
      if ((uint)index >= _count) {
        throw new ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
      }

      --_count;
      if (index < _count) {
        var buffer = (byte*)f.Heap.Void(_jointsBuffer);
        var idxByte = index * Joint.SIZE;
        // Shifts the tail left by one joint. E.g. count 5, index 1: after decrement count is 4,
        // and 3 joints move from slot 2 onward into slot 1.
        Native.Utils.Move(buffer + idxByte, buffer + idxByte + Joint.SIZE, _count * Joint.SIZE - idxByte);
      }
    }

    /// <summary>
    /// Removes a <see cref="Joint"/> entry at the given index, altering the order of the entries.
    /// Cheapest method to remove an entry.
    /// </summary>
    public void RemoveAtUnordered(Quantum.Core.FrameBase f, int index) {
      if (_jointsBuffer.Offset == 0) {
        throw new NullReferenceException("The joints buffer is not allocated.");
      }
      if ((uint)index >= _count) {
        throw new ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
      }

      --_count;
      if (index < _count) {
        var buffer = (Joint*)f.Heap.Void(_jointsBuffer);
        // The last joint fills the gap; when the removed joint was the last one, only the count
        // drops.
        buffer[index] = buffer[_count];
      }
    }

    /// <summary>
    /// Gets a pointer to the internal joint array.
    /// </summary>
    /// <param name="f">The frame instance.</param>
    /// <param name="joints">The resulting pointer.</param>
    /// <param name="count">The resulting <see cref="_count"/>.</param>
    /// <returns>A value indicating whether the internal array exists.</returns>
    public bool TryGetJoints(Quantum.Core.FrameBase f, out Joint* joints, out int count) {
      // An unallocated buffer is reported through the return value instead of an exception; the
      // count is then 0.
      if (_jointsBuffer.Offset == 0) {
        joints = default;
        count = 0;
        return false;
      }
      else {
        count = _count;
        joints = (Joint*)f.Heap.Void(_jointsBuffer);
        return true;
      }
    }

    public Joint* GetJoints(Quantum.Core.FrameBase f, out int count) {
      if (_jointsBuffer.Offset == 0) {
        throw new NullReferenceException("The joints buffer is not allocated.");
      } else {
        count = _count;
        var ptr = (Joint*)f.Heap.Void(_jointsBuffer);
        return ptr;
      }
    }

    private Joint* EnsureCapacity(Quantum.Core.FrameBase f) {
      if (_count == _capacity) {
        if (_jointsBuffer.Offset != 0) {
          var buffer = (Joint*)f.Heap.Void(_jointsBuffer);
          // The old buffer is passed to frame allocation tracking instead of being freed directly,
          // since it is replaced by a new allocation.
          f.FrameMetaData->TrackAllocationInternal(f, _jointsBuffer);
          var capacity = _capacity * 2;
          var newBuffer = (Joint*)f.Heap.AllocateAndClear(sizeof(Joint) * capacity);
          // Copies only the old capacity's worth; the rest of the new buffer stays zeroed.
          Native.Utils.Copy(newBuffer, buffer, sizeof(Joint) * _capacity);
          buffer = newBuffer;
          _capacity = (ushort)capacity;
          _jointsBuffer = f.Heap.Void(buffer);
        } else {
          _capacity = DEFAULT_CAPACITY;
          _jointsBuffer = f.Heap.AllocateAndClearPtr(Joint.SIZE * _capacity);
        }
      }

      return (Joint*)f.Heap.Void(_jointsBuffer);
    }

    internal static void OnAdded(Quantum.Core.FrameBase f, EntityRef entity, void* component) {
    }

    /// <summary>
    /// Frees the buffer and zeroes the header so a later AddJoint starts again from a fresh
    /// allocation.
    /// </summary>
    internal static void OnRemoved(Quantum.Core.FrameBase f, EntityRef entity, void* component) {
      var joints = (PhysicsJoints2D*)component;
      if (joints->_jointsBuffer.Offset != 0) {
        f.Heap.Free(joints->_jointsBuffer);
        joints->_jointsBuffer = default;
      }

      joints->_capacity = 0;
      joints->_count = 0;
    }

    /// <summary>
    /// Get joints iterator.
    /// </summary>
    /// <param name="f">The frame instance.</param>
    /// <param name="reverseOrder">Default is <c>true</c> so that on removal of elements, it does remove
    /// trailing buffer elements (that are not iterated). Hence, possibly affecting the order of execution.
    /// Setting it to <c>false</c> makes it remove elements in order while iterating, so the buffer
    /// elements are filled up from start to end.</param>
    /// <returns>The iterator.</returns>
    /// <remraks><seealso cref="JointsIterator"/></remraks>
    public JointsIterator GetIterator(Quantum.Core.FrameBase f, bool reverseOrder = true) {
      if (_jointsBuffer.Offset != 0) {
        return new JointsIterator((Joint*)f.Heap.Void(_jointsBuffer), _count, reverseOrder);
      }

      // A default iterator has count 0, so MoveNext returns false at once and a foreach over it
      // does nothing.
      return default;
    }

    /// <summary>
    /// <para>An enumerator for <see cref="Joint"/> components.</para>
    /// To use it first request the iterator instance form the <see cref="GetIterator"/> method
    /// then use a foreach loop to iterate over all instances. On iteration, to access the
    /// pointer to the actual component data, use <see cref="CurrentUnsafe"/>.
    /// </summary>
    public struct JointsIterator : System.Collections.Generic.IEnumerator<Joint> {

      // Buffer must not change for lifetime of the Iterator!
      private Joint* _buffer;
      /// <summary>
      /// Indices are short, so counts above 32767 would not be reachable by this iterator.
      /// </summary>
      private ushort _count;
      private short _curIndex;
      private readonly short _inc;

      internal JointsIterator(Joint* buffer, ushort count, bool reverseOrder) {
        if (reverseOrder) {
          _inc = -1;
          // Reverse order starts one past the end so the first MoveNext lands on count - 1.
          _curIndex = (short)count;
        }
        else {
          _inc = 1;
          _curIndex = -1;

        }

        _count = count;
        _buffer = buffer;
      }

      /// <summary>
      /// Returns this.
      /// </summary>
      /// <returns>The joints iterator.</returns>
      public JointsIterator GetEnumerator() {
        return this;
      }

      /// <summary>
      /// Move to the next element in the iterator.
      /// The iterator starts with <see cref="CurrentIndex"/> set to -1.
      /// </summary>
      /// <returns>
      /// <c>true</c> if it moved to a valid next element,
      /// <c>false</c> if the iterator reached the end and there are no more valid indicies.
      /// </returns>
      public bool MoveNext() {
        _curIndex += _inc;
        // Both bounds are checked because the index moves down in reverse order and up in forward
        // order.
        return _curIndex >= 0 && _curIndex < _count;
      }

      /// <summary>
      /// Reverts the iterator to its initial position.
      /// <seealso cref="MoveNext"/>
      /// </summary>
      public void Reset() {
        if (_inc == 1) {
          _curIndex = -1;
        } else {
          _curIndex = (short)_count;
        }
      }

      /// <summary>
      /// The return value must be used immediately only until <see cref="MoveNext"/> is called again.
      /// Throws <see cref="NullReferenceException"/> if the iterator bufer is <c>null</c>.
      /// Throws <see cref="ArgumentOutOfRangeException"/> if the current index is out of the valid range.
      /// </summary>
      public readonly Joint* CurrentUnsafe {
        get {
          // Guards a default iterator, which has no buffer.
          if (_buffer == default) {
            throw new NullReferenceException("The iterator buffer is null.");
          }
          if (_curIndex < 0 || _curIndex >= _count) {
            throw new ArgumentOutOfRangeException($"The current index {_curIndex} is outside the valid range [0, {_count}). ");
          }
          return _buffer + _curIndex;
        }
      }

      /// <summary>
      /// Returns a <see cref="Joint"/> struct copy of the element under the iterators current index.
      /// The value is valid only when <see cref="MoveNext"/> was called and returned <c>true</c>from <see cref="CurrentUnsafe"/>.
      /// </summary>
      public readonly Joint Current {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => *CurrentUnsafe;
      }

      /// <summary>
      /// Returns the current index.
      /// The value is at the undefined/uninitialized when <see cref="MoveNext"/> was never called.
      /// </summary>
      public readonly int CurrentIndex {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _curIndex;
      }

      object System.Collections.IEnumerator.Current => Current;

      /// <summary>
      /// Does nothing.
      /// </summary>
      public void Dispose() { }
    }
  }
}
