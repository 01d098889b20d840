/*
 * Gives the physics entry typed access to its packed state. Boolean properties are bits in the
 * single _flags field, and pointer properties keep addresses as 64-bit integers that are cast back
 * to typed pointers on read. A compound child stores its root as a one-based index. Init must run
 * once the scene holds the entries, so that CompoundRoot points at the root entry. For children,
 * the CCD and time-of-impact getters read through that pointer, while the setters always write the
 * entry's own fields.
 */
using System;

namespace Quantum.Physics2D {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  unsafe partial struct Entry2D {
    /// <summary>
    /// Each member is a separate bit, so several can be set at once in _flags. For example, Ignore
    /// plus UseCCD gives 0x21.
    /// </summary>
    [System.Flags]
    internal enum Flags {
      Ignore                   = 0x1,
      HasStaticTriggerCallbacks= 0x2,
      HasDynamicTriggerCallbacks= 0x4,
      HasDynamicBody           = 0x8,
      ShouldIntegrateVelocity  = 0x10,
      UseCCD                   = 0x20,
    }

    /// <summary>
    /// The setter ORs the bit in when given true and clears it with the inverted mask when given
    /// false, leaving the other bits untouched. Every flag property below follows the same pattern.
    /// </summary>
    public Boolean Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.Ignore) == Flags.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.Ignore : _flags & ~Flags.Ignore;
    }
    
    public Boolean HasStaticTriggerCallbacks {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.HasStaticTriggerCallbacks) == Flags.HasStaticTriggerCallbacks;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.HasStaticTriggerCallbacks : _flags & ~Flags.HasStaticTriggerCallbacks;
    }

    public Boolean HasDynamicTriggerCallbacks {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.HasDynamicTriggerCallbacks) == Flags.HasDynamicTriggerCallbacks;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.HasDynamicTriggerCallbacks : _flags & ~Flags.HasDynamicTriggerCallbacks;
    }
    
    public Boolean ShouldIntegrateVelocity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.ShouldIntegrateVelocity) == Flags.ShouldIntegrateVelocity;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.ShouldIntegrateVelocity : _flags & ~Flags.ShouldIntegrateVelocity;
    }
    
    public Boolean HasDynamicBody {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (_flags & Flags.HasDynamicBody) == Flags.HasDynamicBody;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.HasDynamicBody : _flags & ~Flags.HasDynamicBody;
    }

    /// <summary>
    /// An entry counts as dynamic exactly when its entity reference has a non-zero raw value. A
    /// default Ref reads as not dynamic.
    /// </summary>
    public readonly Boolean IsDynamic => Ref.Raw != 0;
    
    /// <summary>
    /// Looks up CompoundRoot through the scene without bounds checking, so CompoundRootIndex must
    /// already be a valid entry index. Entries without a root keep whatever CompoundRoot already
    /// held.
    /// </summary>
    public void Init(Scene2D* scene) {
      if (HasCompoundRoot) {
        CompoundRoot = scene->GetEntryUnchecked(CompoundRootIndex);
      }
    }

    /// <summary>
    /// The getter only casts the stored Int64 back, so a zero address reads as a null pointer.
    /// Callers dereference without checks.
    /// </summary>
    public PhysicsCollider2D* Collider {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (PhysicsCollider2D*)_colliderAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _colliderAdr = (Int64)value;
    }

    public Shape2D* Shape {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Shape2D*)_shapeAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _shapeAdr = (Int64)value;
    }

    public PhysicsBody2D* Body {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (PhysicsBody2D*)_bodyAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _bodyAdr = (Int64)value;
    }

    public Transform2D* Transform2D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Transform2D*)_transformAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _transformAdr = (Int64)value;
    }
    
    public Transform2DVertical* Transform2DVertical {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Transform2DVertical*)_transformVerticalAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _transformVerticalAdr = (Int64)value;
    }
    
    public PhysicsJoints2D* Joints {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (PhysicsJoints2D*)_jointsAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _jointsAdr = (Int64)value;
    }

    public PhysicsCallbacks2D* Callbacks {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (PhysicsCallbacks2D*)_callbacksAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _callbacksAdr = (Int64)value;
    }
    
    public Island2D* Island {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Island2D*)_islandAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _islandAdr = (Int64)value;
    }
    
    /// <summary>
    /// For a compound child the getter reports the root's UseCCD flag, but the setter writes only
    /// this entry's own flag. Setting it on a child therefore leaves its getter's result governed
    /// by the root.
    /// </summary>
    public Boolean UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        if (!HasCompoundRoot) {
          return UseCCD;
        }

        return CompoundRoot->UseCCD;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => UseCCD = value;
    }

    public Boolean UseCCD {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => (_flags & Flags.UseCCD) == Flags.UseCCD;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.UseCCD : _flags & ~Flags.UseCCD;
    }
    
    /// <summary>
    /// Uses the same split as UsesCcd: children read the root's _firstTimeOfImpact, while the
    /// setter stores into this entry's own field.
    /// </summary>
    public FP FirstTimeOfImpact {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get {
        if (!HasCompoundRoot) {
          return _firstTimeOfImpact;
        }

        return CompoundRoot->_firstTimeOfImpact;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _firstTimeOfImpact = value;
    }

    /// <summary>
    /// Refers to the compound root the compound child belongs to.
    /// Should only be set if the entry is a compound child.
    /// </summary>
    public Int32 CompoundRootIndex {
      // The index is stored plus one, so a zero-initialised entry reads as -1, meaning no compound
      // root. Setting 5 stores 6, and setting -1 stores 0.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => _compoundRootIndexPlusOne - 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _compoundRootIndexPlusOne = value + 1;
    }

    /// <summary>
    /// True for any index of zero or more, so a default entry reports no root.
    /// </summary>
    public readonly Boolean HasCompoundRoot {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => CompoundRootIndex >= 0;
    }
    
    /// <summary>
    /// Gives the distance from the root in the entry array. For example, Index 12 with root index
    /// 10 gives 2. Entries without a root report -1.
    /// </summary>
    public readonly Int32 OffsetInCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        if (!HasCompoundRoot) {
          return -1;
        }
        
        return Index - CompoundRootIndex;
      }
    }

    /// <summary>
    /// Valid only after Init has looked it up from CompoundRootIndex. UsesCcd and FirstTimeOfImpact
    /// dereference it for every child.
    /// </summary>
    public Entry2D* CompoundRoot {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (Entry2D*)_compoundRootAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _compoundRootAdr = (Int64)value;
    }

    public PhysicsMaterialData* Material {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => (PhysicsMaterialData*)_physicsMaterialDataAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _physicsMaterialDataAdr = (Int64)value;
    }
  }
}
