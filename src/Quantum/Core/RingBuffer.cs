/*
 * Fixed-capacity double-ended queue over one array: start marks the oldest slot, end the slot
 * after the newest, and indexes wrap modulo Capacity. Pushing onto a full buffer overwrites
 * instead of growing: PushBack drops the front item and PushFront drops the back item. Pops clear
 * the vacated slot to default, and Iterator walks the live items in either direction without
 * copying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Quantum.Core {
  public class RingBuffer<T> {
    private readonly T[] array;

    // Pointers to the oldest item and newest item
    private int start;
    /// <summary>
    /// end is the next write slot for PushBack, one past the newest item. start equals end both
    /// when empty and when full, so Size tells the two apart.
    /// </summary>
    private int end;
    
    public int Capacity { get; }
    public int Size { get; private set; }
    /// <summary>
    /// Returns the backing array itself in storage order, not a front-to-back copy.
    /// </summary>
    public T[] ToArray => array;
    public bool IsFull => Size == Capacity;
    public bool IsEmpty => Size == 0;

    public RingBuffer(int capacity) {
      if (capacity <= 0) { throw new ArgumentException("Capacity has to be 1 or greater."); }
      Capacity = capacity;
      array = new T[capacity];
      Array.Clear(array, 0, capacity);
    }

    public void Clear() {
      Array.Clear(array, 0, Capacity);
      start = 0;
      end = 0;
      Size = 0;
    }

    /// <summary>
    /// Adds to the back of the ring buffer
    /// </summary>
    public void PushBack(T item) {
      array[end] = item;
      end = Increment(end, Capacity);
      // IsFull is checked before Size++. If the buffer was already full, the write just overwrote
      // the oldest item at start, so start moves along with end and Size stays at Capacity.
      if (IsFull) {
        start = end;
      } else {
        Size++;
      }
    }

    public void PushFront(T item) {
      start = Decrement(start, Capacity);
      array[start] = item;
      // When full, the slot before start held the newest item. It is overwritten and end follows
      // start, which drops the back item.
      if (IsFull) {
        end = start;
      } else {
        Size++;
      }
    }

    /// <summary>
    /// Removes from the back of the ring buffer
    /// </summary>
    public T PopBack() {
      if (IsEmpty) {
        throw new InvalidOperationException("RingBuffer is empty.");
      }

      end = Decrement(end, Capacity);
      T val = array[end];
      array[end] = default;
      Size--;
      return val;
    }

    public T PopFront() {
      if (IsEmpty) {
        throw new InvalidOperationException("RingBuffer is empty.");
      }

      T val = array[start];
      array[start] = default;
      start = Increment(start, Capacity);
      Size--;
      return val;
    }

    /// <summary>
    /// Returns the back of the ring buffer without removing it.
    /// </summary>
    public T PeekBack(int offset = 0) {
      if (IsEmpty) {
        throw new InvalidOperationException("RingBuffer is empty.");
      }
      if (offset >= Size) {
        throw new IndexOutOfRangeException("Offset > size.");
      }
      if (offset < 0) {
        throw new IndexOutOfRangeException("Offset < 0.");
      }

      // Offset 0 is the newest item, at end minus one. For example, capacity 4, end 0 and offset 1
      // give index 2.
      int peekIndex = Decrement(end, Capacity, 1 + offset);
      return array[peekIndex];
    }

    /// <summary>
    /// Returns the front of the ring buffer without removing it.
    /// </summary>
    public T PeekFront(int offset = 0) {
      if (IsEmpty) {
        throw new InvalidOperationException("RingBuffer is empty.");
      }

      if (offset >= Size) {
        throw new IndexOutOfRangeException("Offset > size.");
      }

      if (offset < 0) {
        throw new IndexOutOfRangeException("Offset < 0.");
      }
      
      // Offsets count from the oldest item, and the range checks above keep the wrapped index on a
      // live slot.
      int peekIndex = (start + offset) % Capacity;
      return array[peekIndex];
    }

    /// <summary>
    /// Various helper functions for pointer manipulation.
    /// </summary>
    private static int Increment(int i, int capacity, int count = 1) {
      return (i + count) % capacity;
    }

    private static int Decrement(int i, int capacity, int count = 1) {
      int index = i - count;
      // Adds capacity only once, so the result is in range only while count is at most capacity.
      index = (index < 0) ? index + capacity : index;
      return index;
    }

    public Iterator GetIterator(bool iterateBackToFront = false) {
      return new Iterator(this, iterateBackToFront);
    }

    public struct Iterator : IEnumerator<T> {
      private readonly RingBuffer<T> buffer;
      private readonly bool reverseOrder;
      private int count;
      private int current;

      public Iterator(RingBuffer<T> ringBuffer, bool iterateBackToFront = false) {
        count = 0;
        current = 0;
        buffer = ringBuffer;
        reverseOrder = iterateBackToFront;
        Reset();
      }

      /// <summary>
      /// Because count starts at 0, the first call lands on the front item, or the back item in
      /// reverse order. It returns false once count passes Size.
      /// </summary>
      public bool MoveNext() {
        if (reverseOrder) {
          current = Decrement(buffer.end, buffer.Capacity, 1 + count++);
        } else {
          current = Increment(buffer.start, buffer.Capacity, count++);
        }
        return count <= buffer.Size;
      }

      public void Reset() {
        count = 0;
        current = 0;
      }

      public T Current => buffer.array[current];
      object IEnumerator.Current => Current;
      public void Dispose() { }
    }
  }
}
