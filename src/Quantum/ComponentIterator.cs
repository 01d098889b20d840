using System;

namespace Quantum {
/// <summary>
/// Snapshot of one component buffer. Count and version are taken at construction, so slots added
/// past that count are not visited.
/// </summary>
public unsafe struct ComponentIterator<T> where T : unmanaged, IComponent {
  Core.FrameBase _f;
  Int32          _count;
  Int32          _version;
  ComponentDataBuffer* _buffer;
  
  internal ComponentIterator(Core.FrameBase f, ComponentDataBuffer* buffer) {
    _f = f;
    _buffer  = buffer;
    _count   = _buffer->Count;
    _version = _buffer->Version;
  }

  /// <summary>
  /// Gets the enumerator for this iterator.
  /// </summary>
  public Enumerator GetEnumerator() {
    // calling back to the the frame is not optimal as we know whats the buffer is here already but Enumerator::MoveNext
    // will always make sure the component is really in the buffer
    return new Enumerator(_f, this);
  }

  /// <summary>
  /// A version mismatch means the buffer changed since this iterator was made, so MoveNext throws
  /// rather than walking stale slots.
  /// </summary>
  private void VerifyVersion() {
    if (_version != _buffer->Version) {
      throw new InvalidOperationException(
        $"Can't remove components of a type while iterating over the same type ({typeof(T).Name}).");
    }
  }
  
  public struct Enumerator
  {
    Core.FrameBase       _f;
    Int32                _index;
    ComponentIterator<T> _iterator;
    
    public Enumerator(Core.FrameBase f, ComponentIterator<T> iterator) {
      _f = f;
      _index = -1;
      _iterator = iterator;
    }

    public readonly EntityComponentPair<T> Current {
      get {
        // The unsigned cast turns the before-first index -1 into a huge value, so one comparison
        // rejects both -1 and past-the-end.
        if ((uint)_index >= (uint)_iterator._count) {
          throw new InvalidOperationException();
        }

        return new EntityComponentPair<T>() {
          Component = *(T*)_iterator._buffer->GetDataPointerByIndex(_index + 1),
          Entity    = _iterator._buffer->GetEntityRefByIndex(_index + 1),
        };
      }
    }
    
    public bool MoveNext() {
      _iterator.VerifyVersion();
        
      // Buffer slots are read at _index + 1, so this walks slots 1 through _count.
      while (++_index < _iterator._count) {
        // Since the internal buffer can have holes we can only use it if the value is confirmed via Has().
        if (!_f.Has(_iterator._buffer->GetEntityRefByIndex(_index + 1), ComponentTypeId<T>.Id)) {
          continue;
        }
          
        return true;
      }
      
      return false;
    }
  }
}
}
