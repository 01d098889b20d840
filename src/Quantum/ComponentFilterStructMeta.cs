using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Quantum {
  /// <summary>
  /// Layout of a filter struct: a struct whose fields are an optional EntityRef and pointers to
  /// components (for example <c>struct Filter { public EntityRef Entity; public Transform2D* Transform; }</c>).
  /// An entity matches when it holds every pointed-to component.
  /// </summary>
  public sealed unsafe class ComponentFilterStructMeta {
    internal int          EntityRefOffset = -1;
    internal int[]        ComponentIndices;
    internal int[]        ComponentOffsets;
    internal ComponentSet Set;

    /// <exception cref="InvalidOperationException">If a field is neither an EntityRef nor a pointer
    /// to a registered component, or if no component field exists.</exception>
    internal static ComponentFilterStructMeta Create<T>() where T : unmanaged {
      var meta    = new ComponentFilterStructMeta();
      var indices = new List<int>();
      var offsets = new List<int>();

      foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
        var offset = (int)Marshal.OffsetOf<T>(field.Name);
        if (field.FieldType == typeof(EntityRef)) {
          meta.EntityRefOffset = offset;
        } else if (field.FieldType.IsPointer && typeof(IComponent).IsAssignableFrom(field.FieldType.GetElementType())) {
          var index = ComponentTypeId.GetComponentIndex(field.FieldType.GetElementType());
          indices.Add(index);
          offsets.Add(offset);
          meta.Set.Add(index);
        } else {
          throw new InvalidOperationException($"Filter struct {typeof(T).Name}: field {field.Name} must be an EntityRef or a pointer to a component.");
        }
      }

      if (indices.Count == 0) {
        throw new InvalidOperationException($"Filter struct {typeof(T).Name} has no component pointer field.");
      }

      meta.ComponentIndices = indices.ToArray();
      meta.ComponentOffsets = offsets.ToArray();
      return meta;
    }

    /// <summary>
    /// Writes the entity and the addresses of its components into the filter struct at target.
    /// The entity must hold every component of the struct; buffers is the frame's buffer array.
    /// </summary>
    internal void Fill(ComponentDataBuffer* buffers, EntityRef entity, byte* target) {
      if (EntityRefOffset >= 0) {
        *(EntityRef*)(target + EntityRefOffset) = entity;
      }
      for (int i = 0; i < ComponentIndices.Length; ++i) {
        *(void**)(target + ComponentOffsets[i]) = buffers[ComponentIndices[i]].GetDataPointerFastUnsafe(entity);
      }
    }
  }
}
