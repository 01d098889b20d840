/*
 * Equatable 16-byte key pairing an entity with a component index, with an explicit layout whose
 * last four bytes are padding.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  internal struct ComponentReference : IEquatable<ComponentReference> {
    public const int SIZE = 16;
    
    [FieldOffset(0)]
    public EntityRef Entity;
    [FieldOffset(8)]
    public Int32     Component;
    [FieldOffset(12)]
    private Int32    _padding;

    /// <summary>
    /// Returns a new comparer instance on every access.
    /// </summary>
    public static IEqualityComparer<ComponentReference> Comparer => new EntityComponentEqualityComparer();
    
    public ComponentReference(EntityRef entity, Int32 component) {
      Entity    = entity;
      Component = component;
      // The padding is zeroed so all 16 bytes hold a defined value; equality and hashing ignore
      // it.
      _padding  = 0;
    }

    /// <inheritdoc />
    public bool Equals(ComponentReference other) {
      return Entity.Equals(other.Entity) && Component == other.Component;
    }

    /// <inheritdoc />
    public override bool Equals(object obj) {
      return obj is ComponentReference other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode() {
      // Multiplies the entity hash by 397 and XORs in the component index; the nested comparer
      // uses the same formula, so both agree.
      return unchecked(Entity.GetHashCode() * 397 ^ Component);
    }

    private sealed class EntityComponentEqualityComparer : IEqualityComparer<ComponentReference> {
      public bool Equals(ComponentReference x, ComponentReference y) {
        return x.Entity.Equals(y.Entity) && x.Component == y.Component;
      }

      public int GetHashCode(ComponentReference obj) {
        return unchecked(obj.Entity.GetHashCode() * 397 ^ obj.Component);
      }
    }
  }
}
