namespace Quantum {
  public partial class Navigation {
    /// <summary>
    /// A binary min-heap of open A* vertices ordered by F. Slot 0 is unused; each vertex keeps its
    /// heap position in Slot so its entry can be moved up after F decreased.
    /// </summary>
    unsafe private partial class ActiveHeap {
      public void Push(ActiveVertex* vertex) {
        if (_size == _heapLength) {
          ExpandHeap();
        }
        vertex->Slot = _size;
        _heap[_size++] = vertex;
        SiftUp(vertex->Slot);
      }

      /// <summary>
      /// Removes and returns the vertex with the lowest F.
      /// </summary>
      public ActiveVertex* Pop() {
        var top = _heap[1];
        _size--;
        if (_size > 1) {
          _heap[1] = _heap[_size];
          _heap[1]->Slot = 1;
          SiftDown(1);
        }
        _heap[_size] = default;
        top->Slot = 0;
        return top;
      }

      /// <summary>
      /// Restores the order after the vertex's F was lowered.
      /// </summary>
      public void Update(ActiveVertex* vertex) {
        SiftUp(vertex->Slot);
      }

      void SiftUp(int slot) {
        var vertex = _heap[slot];
        while (slot > 1) {
          var parent = slot >> 1;
          if (_heap[parent]->F <= vertex->F) {
            break;
          }
          _heap[slot] = _heap[parent];
          _heap[slot]->Slot = slot;
          slot = parent;
        }
        _heap[slot] = vertex;
        vertex->Slot = slot;
      }

      void SiftDown(int slot) {
        var vertex = _heap[slot];
        while (true) {
          var child = slot << 1;
          if (child >= _size) {
            break;
          }
          if (child + 1 < _size && _heap[child + 1]->F < _heap[child]->F) {
            child++;
          }
          if (vertex->F <= _heap[child]->F) {
            break;
          }
          _heap[slot] = _heap[child];
          _heap[slot]->Slot = slot;
          slot = child;
        }
        _heap[slot] = vertex;
        vertex->Slot = slot;
      }
    }

    public unsafe partial class PathFinder {
      /// <summary>
      /// Hands out the next vertex of the pool, adding a block of ActiveVertexDefaultSize vertices
      /// when the blocks are used up. The pool is emptied when a search ends.
      /// </summary>
      ActiveVertex* GetNextActiveVertex(Core.FrameBase frame) {
        var block = _verticesCount / Constants.ActiveVertexDefaultSize;
        if (block == _verticesBlocksCount) {
          var blocks = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * (_verticesBlocksCount + 1));
          Photon.Deterministic.Native.Utils.Copy(blocks, _verticesBlocks, sizeof(ActiveVertex*) * _verticesBlocksCount);
          _allocator.Free(_verticesBlocks);
          _verticesBlocks = blocks;
          _verticesBlocks[_verticesBlocksCount++] = (ActiveVertex*)_allocator.AllocAndClear(sizeof(ActiveVertex) * Constants.ActiveVertexDefaultSize);
        }
        var vertex = GetActiveVertexFromIndex(_verticesCount++);
        *vertex = default;
        return vertex;
      }
    }

    /// <summary>
    /// The thread-local navigation data of the main thread, for calls made with a FrameBase.
    /// </summary>
    internal static ThreadLocal GetThreadLocal(Core.FrameBase f) {
      return f.Context.Navigation._updater.ThreadLocals[0];
    }

    unsafe partial class Updater {
      EntryPair* GetNextPair(Core.FrameBase f) {
        if (_pairsCount == _pairsCapacity) {
          var newCapacity = System.Math.Max(DEFAULT_PAIR_CAPACITY, _pairsCapacity * 2);
          _pairs = f.Context.Allocator.ExpandArray(_pairs, _pairsCapacity, newCapacity);
          _pairsCapacity = newCapacity;
        }
        var pair = _pairs + _pairsCount;
        *pair = default;
        pair->Index = _pairsCount++;
        return pair;
      }
    }
  }
}
