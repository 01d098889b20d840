/*
 * Gives trigger callbacks a view of one contact by reading through raw pointers to its manifold
 * and its two collider entries. The inverse flag picks which entry counts as this entity and which
 * as the other. When the contact is static, Other is None, and StaticData looks up whichever entry
 * is not dynamic, checking A first.
 */
namespace Quantum
{
  using System.Runtime.CompilerServices;
  using Physics3D;
  using Quantum;

  public unsafe struct TriggerInfo3D
  {
    private Map _map;
    private bool _isStatic;
    private bool _isInverse;

    private ManifoldData3D* _manifold;
    private Entry3D* _entryA;
    private Entry3D* _entryB;

    /// <summary>
    /// Writes through the pointer, so setting it changes the shared manifold.
    /// </summary>
    public bool IgnoreTrigger { readonly get => _manifold->Ignore; set => _manifold->Ignore = value; }
    public readonly bool IsSpeculativeCcdCollision { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _manifold->IsSpeculativeCcdCollision(_entryA, _entryB); }
    public readonly bool IsStatic => _isStatic;
    public readonly EntityRef Entity => (_isInverse == false ? _entryA : _entryB)->Ref;
    public readonly ushort EntityShapeUserTag => (_isInverse == false ? _entryA : _entryB)->Shape->UserTag;
    /// <summary>
    /// Static contacts have no other entity, so None is returned here and a zero tag below.
    /// </summary>
    public readonly EntityRef Other => _isStatic == false ? (_isInverse == false ? _entryB : _entryA)->Ref : EntityRef.None;
    public readonly ushort OtherShapeUserTag => _isStatic == false ? (_isInverse == false ? _entryB : _entryA)->Shape->UserTag : default;
    public readonly StaticColliderData StaticData  => _entryA->IsDynamic == false ? _map.StaticColliders3D[_entryA->StaticColliderIndex].StaticData : (_entryB->IsDynamic == false ? _map.StaticColliders3D[_entryB->StaticColliderIndex].StaticData : default);

    internal TriggerInfo3D(ManifoldData3D* manifold, Entry3D* entryA, Entry3D* entryB, Map map, bool isStatic, bool isInverse)
    {
      _map = map;
      _manifold = manifold;
      _entryA = entryA;
      _entryB = entryB;
      _isStatic = isStatic;
      _isInverse = isInverse;
    }
  }
}
