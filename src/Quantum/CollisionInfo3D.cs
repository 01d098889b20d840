/*
 * Wraps raw physics collision records in small value-type views that describe a contact from one
 * entity's side. CollisionInfo3D holds pointers to a manifold and two entries. Its inverse flag
 * picks which entry is Entity and which is Other, and whether the stored normal is negated. For
 * mesh collisions, the per-triangle manifolds sit in a separate buffer and form a chain: each
 * NextInMesh value indexes into that buffer, starting from the root manifold, and 0 ends the
 * chain. Setters write through the pointers, so edits change the shared manifold itself.
 * ExitInfo3D carries only entity references and an optional static collider index.
 */
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Physics3D;


namespace Quantum
{
  /// <summary>
  /// Describes a pair that stopped touching: either two entities, or an entity and a static
  /// collider, told apart by the stored static index.
  /// </summary>
  public unsafe struct ExitInfo3D
  {
    private Map _map;
    /// <summary>
    /// A value of -1 means no static collider; any value of 0 or more indexes
    /// Map.StaticColliders3D.
    /// </summary>
    private int _staticIndex;
    
    public EntityRef Entity { get; }
    public EntityRef Other { get; }
    public readonly bool IsStatic => _staticIndex >= 0;
    /// <summary>
    /// Returns a default value when there is no static index, so check IsStatic before trusting
    /// this value.
    /// </summary>
    public readonly StaticColliderData StaticData => _staticIndex < 0 ? default : _map.StaticColliders3D[_staticIndex].StaticData;

    internal ExitInfo3D(Map map, EntityRef entity, int staticIndex)
    {
      _map = map;
      Entity = entity;
      // A static exit has no other entity, so Other is EntityRef.None.
      Other = EntityRef.None;
      _staticIndex = staticIndex;
    }

    internal ExitInfo3D(Map map, EntityRef entity, EntityRef other)
    {
      _map = map;
      Entity = entity;
      Other = other;
      // Setting -1 here makes IsStatic false for exits between two entities.
      _staticIndex = -1;
    }
  }

  public unsafe struct CollisionInfo3D
  {
    private Map _map;
    private TriangleMesh _sceneMesh;
    private bool _isStatic;
    private bool _isMesh;
    /// <summary>
    /// When true, the reporting entity is entry B: Entity and Other swap, and the manifold normal
    /// is returned as stored instead of negated.
    /// </summary>
    private bool _isInverse;
    private Quantum.Physics3D.CollisionManifold3D* _manifold;
    private Quantum.Physics3D.Entry3D* _entryA;
    private Quantum.Physics3D.Entry3D* _entryB;

    public CollisionInfo3D.ContactPointIterator3D ContactPoints;
    public CollisionInfo3D.TriangleCollisionIterator MeshTriangleCollisions;
    
    internal CollisionInfo3D(Quantum.Physics3D.CollisionManifold3D* manifold, Quantum.Physics3D.Entry3D* entryA, Quantum.Physics3D.Entry3D* entryB, TriangleMesh sceneMesh, Map map, bool isStatic, bool isInverse, bool isMesh, Quantum.Physics3D.CollisionManifold3D* triManifolds)
    {
      _sceneMesh = sceneMesh;
      _map = map;
      _manifold = manifold;
      _entryA = entryA;
      _entryB = entryB;
      _isStatic = isStatic;
      _isInverse = isInverse;
      _isMesh = isMesh;

      ContactPoints = new ContactPointIterator3D(manifold, isInverse, isMesh, triManifolds);
      // Stays default for non-mesh collisions, and its members dereference pointers, so read it
      // only when IsMeshCollision is true.
      MeshTriangleCollisions = !isMesh ? default : new TriangleCollisionIterator(_sceneMesh, manifold, triManifolds, entryA, entryB);
    }

    public bool IgnoreCollision
    {
      // Reads and writes the shared manifold, so setting this flag is seen by every view of the
      // same manifold.
      readonly get => (*_manifold).Ignore;
      set => (*_manifold).Ignore = value;
    }
    
    /// <summary>
    /// Returns true if one of the collider shapes is using CCD and this collision was detected before
    /// collider impact.
    /// </summary>
    public readonly bool IsSpeculativeCcdCollision 
    { 
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => 
        _manifold->IsSpeculativeCcdCollision(_entryA, _entryB); 
    }

    public FPVector3 ContactNormal
    {
      readonly get
      {
        if (_isMesh)
        {
          // The mesh average already applies its own negation and does not consult _isInverse.
          return MeshTriangleCollisions.AverageNormal;
        }

        if (_isInverse)
        {
          return _manifold->Normal;
        }
        
        // The components are negated one by one on their raw values, so a stored (1,0,0) is
        // returned as (-1,0,0).
        FPVector3 normal = _manifold->Normal;
        normal.X.RawValue = -normal.X.RawValue;
        normal.Y.RawValue = -normal.Y.RawValue;
        normal.Z.RawValue = -normal.Z.RawValue;
        return normal;
      }
      set
      {
        if (_isMesh)
        {
          // Writes are silently dropped for mesh collisions; change per-triangle normals through
          // TriangleCollisionInfo instead.
          return;
        }
        
        if (_isInverse)
        {
          _manifold->Normal = value;
        }
        else
        {
          // Negating before storing mirrors the getter, so setting a value and reading it back
          // gives the same vector.
          FPVector3 newVal = value;
          newVal.X.RawValue = -newVal.X.RawValue;
          newVal.Y.RawValue = -newVal.Y.RawValue;
          newVal.Z.RawValue = -newVal.Z.RawValue;
          _manifold->Normal = newVal;
        }
      }
    }

    /// <summary>
    /// For meshes this is the mean over the colliding triangles, not the root manifold's own value.
    /// </summary>
    public readonly FP Penetration => _isMesh ? MeshTriangleCollisions.AveragePenetration : _manifold->Penetration;
    public readonly FP TimeOfImpact
    {
      get
      {
        // Returns zero whenever the manifold does not use CCD, whatever the stored TimeOfImpact
        // holds.
        if (!_manifold->UsesCcd)
        {
          return FP._0;
        }
        else
        {
          return _manifold->TimeOfImpact;
        }
      }
    }

    public readonly bool IsStatic => _isStatic;
    public readonly bool IsMeshCollision => _isMesh;
    public readonly EntityRef Entity => _isInverse ? _entryB->Ref : _entryA->Ref;
    public readonly ushort EntityShapeUserTag => _isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag;
    /// <summary>
    /// Even though entry B exists for static collisions, this returns None; use StaticData to
    /// identify the static collider.
    /// </summary>
    public readonly EntityRef Other =>
      _isStatic
        ? EntityRef.None
        : (_isInverse ? _entryA->Ref : _entryB->Ref);

    /// <summary>
    /// Gives 0 for static collisions, matching Other being None.
    /// </summary>
    public readonly ushort OtherShapeUserTag =>
      !_isStatic
        ? _isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag
        : (ushort)0;

    public readonly StaticColliderData StaticData
    {
      get
      {
        // Checks B first and then A, without looking at _isInverse; returns default when both
        // entries are dynamic.
        if (!_entryB->IsDynamic)
        {
          return _map.StaticColliders3D[_entryB->StaticColliderIndex].StaticData;
        }

        if (!_entryA->IsDynamic)
        {
          return _map.StaticColliders3D[_entryA->StaticColliderIndex].StaticData;
        }

        return default;
      }
    }
    
    /// <summary>
    /// Holds a cursor made of a current manifold and a contact index; the index is -1 before the
    /// first contact.
    /// </summary>
    public struct ContactPointIterator3D
    {
      private Quantum.Physics3D.CollisionManifold3D* _rootManifold;
      private Quantum.Physics3D.CollisionManifold3D* _currentManifold;
      private Quantum.Physics3D.CollisionManifold3D* _triManifolds;
      private int _currentContactIndex;
      private bool _isMesh;
      private bool _isInverse;

      internal ContactPointIterator3D(Quantum.Physics3D.CollisionManifold3D* manifold, bool isInverse, bool isMesh, Quantum.Physics3D.CollisionManifold3D* triManifolds)
      {
        _rootManifold = manifold;
        _currentManifold = manifold;
        _currentContactIndex = -1;
        _isInverse = isInverse;
        _isMesh = isMesh;
        _triManifolds = triManifolds;
      }
      
      public readonly int Count
      {
        get
        {
          if (!_isMesh)
          {
            return _rootManifold->ContactPointsCount;
          }
        
          // Sums along the triangle chain, so triangles with 2 and 3 contacts give 5. The root's
          // NextInMesh is dereferenced without a check, so a mesh collision must have at least one
          // triangle.
          Quantum.Physics3D.CollisionManifold3D* nextTriManifold = _triManifolds + _rootManifold->NextInMesh;
          int count = nextTriManifold->ContactPointsCount;
          while (nextTriManifold->NextInMesh != 0)
          {
            nextTriManifold = _triManifolds + nextTriManifold->NextInMesh;
            count += nextTriManifold->ContactPointsCount;
          }
          return count;
        }
      }
      
      /// <summary>
      /// For meshes this reads and writes only the first triangle's manifold, not an average over
      /// all triangles.
      /// </summary>
      public FPVector3 ContactNormal
      {
        readonly get
        {
          var manifold = GetManifold();
          if (_isInverse)
          {
            return manifold->Normal;
          }

          FPVector3 normal = manifold->Normal;
          normal.X.RawValue = -normal.X.RawValue;
          normal.Y.RawValue = -normal.Y.RawValue;
          normal.Z.RawValue = -normal.Z.RawValue;
          return normal;
        }
        set
        {
          var manifold = GetManifold();
          if (_isInverse)
          {
            manifold->Normal = value;
          }
          else
          {
            FPVector3 newVal = value;
            newVal.X.RawValue = -newVal.X.RawValue;
            newVal.Y.RawValue = -newVal.Y.RawValue;
            newVal.Z.RawValue = -newVal.Z.RawValue;
            manifold->Normal = newVal;
          }
        }
      }

      public void ResetIterator()
      {
        // Sets the cursor back to the state the constructor left it in.
        _currentManifold = _rootManifold;
        _currentContactIndex = -1;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private readonly Quantum.Physics3D.CollisionManifold3D *GetManifold()
      {
        if (!_isMesh)
        {
          return _rootManifold;
        }

        // Returns the first triangle in the chain, the one the root manifold links to.
        return _triManifolds + _rootManifold->NextInMesh;
      }
    }

    /// <summary>
    /// Exposes an enumeration of triangle separations from mesh collisions.
    /// </summary>
    public struct TriangleCollisionIterator
    {
      private Quantum.Physics3D.CollisionManifold3D* _meshManifold;
      private Quantum.Physics3D.CollisionManifold3D* _triManifolds;
      private Quantum.Physics3D.CollisionManifold3D* _currentTri;
      private Quantum.Physics3D.Entry3D* _entryA;
      private Quantum.Physics3D.Entry3D* _entryB;
      private TriangleMesh _sceneMesh;
      
      internal TriangleCollisionIterator(TriangleMesh sceneMesh, Quantum.Physics3D.CollisionManifold3D* meshManifold, Quantum.Physics3D.CollisionManifold3D* triManifolds, Quantum.Physics3D.Entry3D* entryA, Quantum.Physics3D.Entry3D* entryB)
      {
        _sceneMesh = sceneMesh;
        _meshManifold = meshManifold;
        _currentTri = meshManifold;
        _triManifolds = triManifolds;
        _entryA = entryA;
        _entryB = entryB;
      }

      /// <summary>
      /// Moves along the chain before building the result, so the first call gives the first
      /// triangle. Once the end is reached it keeps returning false until ResetIterator is called.
      /// </summary>
      public bool Next(out TriangleCollisionInfo current)
      {
        if (_currentTri->NextInMesh == 0)
        {
          current = default;
          return false;
        }
        else
        {
          _currentTri = _triManifolds + _currentTri->NextInMesh;
          current = new TriangleCollisionInfo(_sceneMesh, _currentTri, _entryA, _entryB);
          return true;
        }
      }

      /// <summary>
      /// Resets the enumerator back to start to iterate the collision again.
      /// </summary>
      public void ResetIterator()
      {
        // Goes back to the root manifold, whose NextInMesh points to the first triangle.
        _currentTri = _meshManifold;
      }

      /// <summary>
      /// Gets the avereage normal from all colliding triangles.
      /// </summary>
      public readonly FPVector3 AverageNormal
      {
        get 
        {
          // Adds up the raw components and divides by the triangle count using integer division,
          // then negates. For example, (0,1,0) and (0,0,1) give -(0,0.5,0.5), and the result is
          // not renormalized.
          var nextTriManifold = _triManifolds + _meshManifold->NextInMesh;
          FPVector3 normal = nextTriManifold->Normal;
        
          if (nextTriManifold->NextInMesh != 0)
          {
            // Starts at 1 to count the first triangle, which was read before the loop.
            int count = 1;
            do
            {
              count++;
              nextTriManifold = _triManifolds + nextTriManifold->NextInMesh;
              normal.X.RawValue += nextTriManifold->Normal.X.RawValue;
              normal.Y.RawValue += nextTriManifold->Normal.Y.RawValue;
              normal.Z.RawValue += nextTriManifold->Normal.Z.RawValue;
            }
            while (nextTriManifold->NextInMesh != 0);
          
            normal.X.RawValue /= count;
            normal.Y.RawValue /= count;
            normal.Z.RawValue /= count;
          }
        
          // This negation happens in every case, whatever the orientation flag of the owning
          // CollisionInfo3D.
          normal.X.RawValue = -normal.X.RawValue;
          normal.Y.RawValue = -normal.Y.RawValue;
          normal.Z.RawValue = -normal.Z.RawValue;
          return normal;
        }
      }

      /// <summary>
      /// Gets the avereage penetration from all colliding triangles.
      /// </summary>
      public readonly FP AveragePenetration
      {
        get
        {
          // Averaged the same way as the normal but without negation, so penetrations 0.2 and 0.4
          // give 0.3.
          var nextTriManifold = _triManifolds + _meshManifold->NextInMesh;
          FP penetration = nextTriManifold->Penetration;
        
          if (nextTriManifold->NextInMesh != 0)
          {
            int count = 1;
            do
            {
              count++;
              nextTriManifold = _triManifolds + nextTriManifold->NextInMesh;
              penetration.RawValue += nextTriManifold->Penetration.RawValue;
            }
            while (nextTriManifold->NextInMesh != 0);
          
            penetration.RawValue /= count;
          }

          return penetration;
        }
      }
    }
    
    /// <summary>
    /// Gives a view of a single triangle manifold from a mesh collision. Its ContactPoints treats
    /// the triangle as a plain, non-inverse manifold, so the normal it reports is the stored one
    /// negated.
    /// </summary>
    public struct TriangleCollisionInfo
    {
      private Quantum.Physics3D.CollisionManifold3D* _triManifold;
      private Quantum.Physics3D.Entry3D* _entryA;
      private Quantum.Physics3D.Entry3D* _entryB;
      private TriangleMesh _sceneMesh;
      
      public ContactPointIterator3D ContactPoints;
      
      internal TriangleCollisionInfo(TriangleMesh sceneMesh, Quantum.Physics3D.CollisionManifold3D* triManifold, Quantum.Physics3D.Entry3D* entryA, Quantum.Physics3D.Entry3D* entryB)
      {
        _sceneMesh = sceneMesh;
        _triManifold = triManifold;
        _entryA = entryA;
        _entryB = entryB;
        ContactPoints = new ContactPointIterator3D(triManifold, false, false, null);
      }
    
      public bool IgnoreCollision
      {
        readonly get => _triManifold->Ignore;
        set => _triManifold->Ignore = value;
      }
    
      /// <summary>
      /// Returns true if one of the collider shapes is using CCD and this triangle collision was detected before
      /// collider impact.
      /// </summary>
      public readonly bool IsSpeculativeCcdCollision
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get =>
          _triManifold->IsSpeculativeCcdCollision(_entryA, _entryB);
      }
    
      /// <summary>
      /// The triangle used in a mesh.
      /// </summary>
      public readonly TriangleCCW* Triangle => _sceneMesh.GetTriangle(_triManifold->TriIndex);
      
      public FPVector3 ContactNormal
      {
        // Negated in both directions, so a value set here reads back unchanged.
        readonly get => -_triManifold->Normal;
        set => _triManifold->Normal = -value;
      }
      public readonly FP Penetration => _triManifold->Penetration;
    }
  }
}
