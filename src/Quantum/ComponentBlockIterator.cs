using System;

namespace Quantum {
  /// <summary>
  /// Walks a range of a component buffer's dense entries block by block. The range is taken from
  /// the buffer when the iterator is made or reset, so entries added later are not visited.
  /// </summary>
  internal unsafe struct ComponentBlockIterator {
    ComponentDataBuffer* _buffer;
    int _offset;
    int _count;
    int _next;
    int _end;

    internal ComponentBlockIterator(ComponentDataBuffer* buffer) : this(buffer, 0, int.MaxValue) {
    }

    /// <summary>
    /// Covers <paramref name="count"/> entries from the entry at <paramref name="offset"/> (0 is
    /// the first entry).
    /// </summary>
    internal ComponentBlockIterator(ComponentDataBuffer* buffer, int offset, int count) {
      _buffer = buffer;
      _offset = offset;
      _count  = count;
      _next   = 0;
      _end    = 0;
      Reset(offset, count);
    }

    public void Reset() {
      Reset(_offset, _count);
    }

    /// <returns>False if the range holds no entry.</returns>
    public bool Reset(int offset, int count) {
      _offset = offset;
      _count  = count;
      // Dense slot 0 is reserved, so entry i sits in slot i + 1.
      _next   = 1 + Math.Max(0, offset);
      _end    = (int)Math.Min((long)_next + Math.Max(0, count), _buffer->_count);
      return _next < _end;
    }

    /// <summary>
    /// The next run of entries that lie in one block: their entity handles, their data and their
    /// count.
    /// </summary>
    public bool NextBlock(out EntityRef* handles, out byte* data, out int count) {
      if (_next >= _end) {
        handles = null;
        data    = null;
        count   = 0;
        return false;
      }
      var capacity = _buffer->_blockCapacity;
      var block    = _buffer->_blocksList + _next / capacity;
      var slot     = _next % capacity;
      count   = Math.Min(capacity - slot, _end - _next);
      handles = block->PackedHandles + slot;
      data    = block->PackedData + slot * _buffer->_stride;
      _next  += count;
      return true;
    }
  }

  /// <summary>
  /// Enumerates the entities that hold a component of type T, with a pointer to each component.
  /// </summary>
  public unsafe struct ComponentBlockIterator<T> where T : unmanaged, IComponent {
    Core.FrameBase         _f;
    ComponentBlockIterator _blocks;

    internal ComponentBlockIterator(Core.FrameBase f, ComponentDataBuffer* buffer) : this(f, buffer, 0, int.MaxValue) {
    }

    internal ComponentBlockIterator(Core.FrameBase f, ComponentDataBuffer* buffer, int offset, int count) {
      _f      = f;
      _blocks = new ComponentBlockIterator(buffer, offset, count);
    }

    public Enumerator GetEnumerator() {
      return new Enumerator(_f, _blocks);
    }

    public struct Enumerator {
      Core.FrameBase         _f;
      ComponentBlockIterator _blocks;
      EntityRef*             _handles;
      byte*                  _data;
      int                    _index;
      int                    _count;

      internal Enumerator(Core.FrameBase f, ComponentBlockIterator blocks) {
        _f       = f;
        _blocks  = blocks;
        _handles = null;
        _data    = null;
        _index   = 0;
        _count   = 0;
      }

      public readonly EntityComponentPointerPair<T> Current => new EntityComponentPointerPair<T> {
        Entity    = _handles[_index],
        Component = (T*)_data + _index,
      };

      /// <summary>
      /// Skips entries whose entity is gone or whose component is pending removal.
      /// </summary>
      public bool MoveNext() {
        while (true) {
          if (_handles != null && ++_index < _count) {
            if (_f.Has(_handles[_index], ComponentTypeId<T>.Id)) {
              return true;
            }
            continue;
          }
          if (!_blocks.NextBlock(out _handles, out _data, out _count)) {
            return false;
          }
          _index = -1;
        }
      }
    }
  }
}
