namespace Quantum {
  using Photon.Deterministic;
  using System.Runtime.CompilerServices;
  using Quantum;
  using Quantum.Physics2D;

  /// <summary>
  /// Contains collision data.
  /// </summary>
  /// <remarks>
  /// This struct is readonly from external code and not meant to be created explicitly.
  /// </remarks>
  public unsafe struct CollisionInfo2D {
    private Map _map;
    private bool _isStatic;
    private bool _isInverse;
    private CollisionManifold2D* _manifold;
    private Entry2D* _entryA;
    private Entry2D* _entryB;

    internal CollisionInfo2D(CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, Map map, bool isStatic, bool isInverse) {
      _map = map;
      _manifold = manifold;
      _entryA = entryA;
      _entryB = entryB;
      _isStatic = isStatic;
      _isInverse = isInverse;
      ContactPoints = new ContactPointIterator2D(manifold, isInverse);
    }

    public ContactPointIterator2D ContactPoints;

    /// <summary>
    /// Skips the collision.
    /// </summary>
    public bool IgnoreCollision {
      // Writes straight into the shared manifold, so setting this affects the collision for both
      // colliders.
      readonly get => _manifold->Ignore;
      set => _manifold->Ignore = value;
    }

    /// <summary>
    /// If this is a CCD forward-contact callback (another PhysicsObject with
    /// high velocity is going to overlap with a shape from this collider).
    /// During this type of pair, the contact normal is wrong (FPVector2.Right),
    /// therefore filtering them is recommended.
    /// If this is an ongoing collision, it returns always false.
    /// </summary>
    public readonly bool IsSpeculativeCcdCollision {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _manifold->IsSpeculativeCcdCollision(_entryA, _entryB);
    }

    /// <summary>
    /// The contact surface normal with respect to this collider.
    /// </summary>
    /// <remarks>
    /// Default normal is for entity A.
    /// </remarks>
    public FPVector2 ContactNormal {
      // The manifold stores the normal with the opposite sign to entity A, so A's view negates it
      // and the inverse view uses it as stored; the setter applies the same mapping in reverse.
      readonly get => _isInverse ? _manifold->Normal : -_manifold->Normal;
      set => _manifold->Normal = _isInverse ? value : -value;
    }

    /// <summary>
    /// The penetration depth to separate the colliders.
    /// </summary>
    public readonly FP Penetration {
      get => _manifold->Penetration;
    }

    /// <summary>
    /// The normalized time-of-impact when the collision was raised due to linear CCD.
    /// If the collision was raised in a regular overlap, the value will be <see cref="FP._0"/>.
    /// Its range goes from 0 (no movement was needed to cause collision) to 1 (PhysicsObjects were
    /// at discrete distances before the frame update).
    /// </summary>
    public readonly FP TimeOfImpact {
      get {
        // The stored time of impact is only meaningful for CCD pairs, so regular overlaps report
        // zero.
        if (!_manifold->UsesCcd) {
          return FP._0;
        }
        return _manifold->TimeOfImpact;
      }
    }

    /// <summary>
    /// Is the other collider a static collider and not another PhysicsCollider from a dynamic entity?
    /// </summary>
    public readonly bool IsStatic {
      get => _isStatic;
    }

    /// <summary>
    /// The entity for this collider.
    /// </summary>
    public readonly EntityRef Entity {
      get => !_isInverse ? _entryA->Ref : _entryB->Ref;
    }

    /// <summary>
    /// The user tag for the shape in the <see cref="Entity"/>.
    /// </summary>
    public readonly ushort EntityShapeUserTag {
      get => !_isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag;
    }

    /// <summary>
    /// The other entity.
    /// </summary>
    /// <remarks>
    /// Will be <see cref="EntityRef.None"/> if this and the other collider are static.
    /// </remarks>
    public readonly EntityRef Other {
      get {
        if (_isStatic) {
          return EntityRef.None;
        } else {
          return !_isInverse ? _entryB->Ref : _entryA->Ref;
        }
      }
    }

    /// <summary>
    /// The user tag for the shape in the <see cref="Other"/> or 0
    /// if that is not an entity.
    /// </summary>
    public readonly ushort OtherShapeUserTag {
      get {
        if (!_isStatic) {
          return !_isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag;
        } else {
          return 0;
        }
      }
    }

    /// <summary>
    /// Gets the static collider data present on the <see cref="Map"/> asset.
    /// When this collider or the other one are not from a <see cref="Map"/>,
    /// returns a StaticData with the mask set to 0.
    /// </summary>
    public readonly StaticColliderData StaticData {
      get {
        // Checks entry A first; the first non-dynamic entry supplies the map data, and with both
        // dynamic the default is returned.
        if (!_entryA->IsDynamic) {
          return _map.StaticColliders2D[_entryA->StaticColliderIndex].StaticData;
        } else if (!_entryB->IsDynamic) {
          return _map.StaticColliders2D[_entryB->StaticColliderIndex].StaticData;
        }
        return default;
      }
    }

    /// <seealso cref="CollisionInfo2D.ContactPoints"/>
    public struct ContactPointIterator2D {
      private CollisionManifold2D* _manifold;
      private int _currentIndex;
      private bool _isInverse;

      internal ContactPointIterator2D(CollisionManifold2D* manifold, bool isInverse) {
        _manifold = manifold;
        _currentIndex = -1;
        _isInverse = isInverse;
      }

      /// <summary>
      /// The number of contact points in this collision.
      /// </summary>
      public readonly int Count {
        get => _manifold->ContactPointsCount;
      }

      /// <summary>
      /// An estimation of the average contact points position.
      /// </summary>
      public readonly FPVector2 Average {
        get => CollisionManifold2D.GetAverageContactPoint(_manifold);
      }

      /// <summary>
      /// The contact point normal with respect to the <see cref="CollisionInfo2D.Entity"/>.
      /// </summary>
      public FPVector2 ContactNormal {
        readonly get {
          if (_isInverse) {
            return _manifold->Normal;
          }
          var normal = _manifold->Normal;
          // Negating the raw values directly gives the same result as negating the vector, applied
          // to each component.
          normal.X.RawValue = -normal.X.RawValue;
          normal.Y.RawValue = -normal.Y.RawValue;
          return normal;
        }
        set {
          if (_isInverse) {
            _manifold->Normal = value;
            return;
          }
          var normal = value;
          normal.X.RawValue = -normal.X.RawValue;
          normal.Y.RawValue = -normal.Y.RawValue;
          _manifold->Normal = normal;
        }
      }

      /// <summary>
      /// Resets the contact iterator internal index.
      /// </summary>
      public void ResetIterator() {
        _currentIndex = -1;
      }
    }
  }
}
