/*
 * Serialization helpers for Ptr. SerializePtrAndData also copies dataSize bytes of the target
 * data, but only when PointerSerialize reports the pointer by returning true.
 */
using System;
using Quantum;

namespace Quantum {
  public partial struct Ptr {
    public unsafe static void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.PointerSerialize((Ptr*)ptr);
    }

    public unsafe static void SerializePtrAndData(Ptr* ptr, FrameSerializer serializer, Int32 dataSize) {
      if (serializer.PointerSerialize(ptr, out FrameSerializer.PtrKey ptrKey)) {
        var instancePtr = serializer.PointerResolve(ptrKey, dataSize);

        byte* instanceData = (byte*)instancePtr;
        serializer.Stream.SerializeBuffer(instanceData, dataSize);
      }
    }
  }
}
