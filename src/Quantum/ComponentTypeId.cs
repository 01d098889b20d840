/*
 * Keeps a process-wide registry of component types. Reset allocates parallel arrays and lookup
 * dictionaries, and the returned Builder gives each Add call the next id starting from 1,
 * recording type, size, flags and callbacks both in the arrays and in the generic
 * ComponentTypeId<T> statics. Slot 0 is a sentinel, so id 0 never names a real type. Lookups by
 * Type, short name or ComponentTypeRef throw InvalidOperationException for unregistered types.
 * Reset must run before any Add, and ids depend only on the order of Add calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static Quantum.Assert;
using Photon.Deterministic;
using Quantum;

namespace Quantum {
  public static unsafe class ComponentTypeId {
    #region Public Fields

    /// <summary>
    /// Matches the 19 Add calls in AddBuiltInComponents, which receive ids 1 to 19 when it is the
    /// first Builder call after Reset.
    /// </summary>
    public const Int32 BuiltInComponentCount = 19;
    public static Type[] Type;
    public static Int32[] Size;
    public static ComponentFlags[] Flags;
    public static ComponentCallbacks[] Callbacks;

    #endregion

    #region Public Properties

    /// <summary>
    /// Includes sentinel slot 0, so it is one more than the number of registered types.
    /// </summary>
    public static Int32 Count => Type.Length;

    #endregion

    #region Public Methods

    public static Int32 GetComponentIndex(Type type) {
      if (_reverseLookup.TryGetValue(type, out Int32 index))
        return index;

      throw new InvalidOperationException("Type not registered: " + type.FullName);
    }

    /// <summary>
    /// Keys are Type.Name without namespace, so two types sharing a short name cannot both be
    /// registered.
    /// </summary>
    public static Int32 GetComponentIndex(String shortTypeName) {
      if (_reverseStringLookup.TryGetValue(shortTypeName, out Int32 index))
        return index;

      throw new InvalidOperationException("Type not registered: " + shortTypeName);
    }

    public static Int32 GetComponentIndex(ComponentTypeRef componentType) {
      if (_hashLookup.TryGetValue(componentType, out Int32 index))
        return index;

      throw new InvalidOperationException("Type not registered");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Int32 GetComponentSize(Int32 index) {
      // Index 0 returns the sentinel size -1.
      return Size[index];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type GetComponentType(Int32 index) {
      return Type[index];
    }

    public static ComponentTypeRef GetComponentTypeRef(Int32 typeIndex) {
      return ComponentTypeRef.FromType(GetComponentType(typeIndex));
    }

    public static Builder Reset(Int32 componentCount) {
      // One extra slot for the sentinel at 0; componentCount must cover every later Add, or the
      // array store in Add throws IndexOutOfRangeException.
      Type = new Type[componentCount + 1];
      Size = new Int32[componentCount + 1];
      Callbacks = new ComponentCallbacks[componentCount + 1];
      Flags = new ComponentFlags[componentCount + 1];
      Type[0] = null;
      Size[0] = -1;
      Flags[0] = ComponentFlags.None;
      // Serializing through the sentinel entry always throws NotSupportedException.
      Callbacks[0] = new ComponentCallbacks() { Serialize = (void* ptr, FrameSerializer serializer) => { throw new NotSupportedException(); } };
      // Replacing the dictionaries drops all previous registrations; the generic
      // ComponentTypeId<T> statics are not reset here.
      _reverseLookup = new Dictionary<Type, Int32>();
      _reverseStringLookup = new Dictionary<String, Int32>();
      _hashLookup = new Dictionary<ComponentTypeRef, Int32>();
      return new Builder();
    }

    #endregion

    #region Fields

    static Dictionary<Type, int> _reverseLookup;
    static Dictionary<String, int> _reverseStringLookup;
    static Dictionary<ComponentTypeRef, int> _hashLookup;

    #endregion

    #region Builder

    public struct Builder {
      #region Private Fields

      /// <summary>
      /// Last id handed out; the Builder is a struct, so the count travels with the value returned
      /// from each Add.
      /// </summary>
      private Int32 count;

      #endregion

      #region Public Methods

      public Builder AddBuiltInComponents() {
        // The order of these calls fixes the built-in ids.
        Add<Transform2D>(new ComponentCallbacks(Transform2D.Serialize));
        Add<Transform3D>(new ComponentCallbacks(Transform3D.Serialize));
        Add<Transform2DVertical>(new ComponentCallbacks(Transform2DVertical.Serialize));
        Add<PhysicsCollider2D>(PhysicsCollider2D.Serialize, PhysicsCollider2D.OnAdded, PhysicsCollider2D.OnRemoved);
        Add<PhysicsBody2D>(PhysicsBody2D.Serialize, PhysicsBody2D.OnAdded, PhysicsBody2D.OnRemoved);
        Add<PhysicsCollider3D>(PhysicsCollider3D.Serialize, PhysicsCollider3D.OnAdded, PhysicsCollider3D.OnRemoved);
        Add<PhysicsBody3D>(PhysicsBody3D.Serialize, PhysicsBody3D.OnAdded, PhysicsBody3D.OnRemoved);
        Add<PhysicsJoints2D>(PhysicsJoints2D.Serialize, PhysicsJoints2D.OnAdded, PhysicsJoints2D.OnRemoved);
        Add<PhysicsJoints3D>(PhysicsJoints3D.Serialize, PhysicsJoints3D.OnAdded, PhysicsJoints3D.OnRemoved);
        Add<PhysicsCallbacks2D>(PhysicsCallbacks2D.Serialize, PhysicsCallbacks2D.OnAdded, PhysicsCallbacks2D.OnRemoved);
        Add<PhysicsCallbacks3D>(PhysicsCallbacks3D.Serialize, PhysicsCallbacks3D.OnAdded, PhysicsCallbacks3D.OnRemoved);
        Add<CharacterController2D>(new ComponentCallbacks(CharacterController2D.Serialize));
        Add<CharacterController3D>(new ComponentCallbacks(CharacterController3D.Serialize));
        Add<NavMeshPathfinder>(NavMeshPathfinder.Serialize, NavMeshPathfinder.OnAdded, NavMeshPathfinder.OnRemoved);
        Add<NavMeshSteeringAgent>(NavMeshSteeringAgent.Serialize, NavMeshSteeringAgent.OnAdded, NavMeshSteeringAgent.OnRemoved);
        Add<NavMeshAvoidanceAgent>(NavMeshAvoidanceAgent.Serialize, NavMeshAvoidanceAgent.OnAdded, NavMeshAvoidanceAgent.OnRemoved);
        Add<NavMeshAvoidanceObstacle>(NavMeshAvoidanceObstacle.Serialize, NavMeshAvoidanceObstacle.OnAdded, NavMeshAvoidanceObstacle.OnRemoved);
        Add<View>(new ComponentCallbacks(View.Serialize));
        Add<MapEntityLink>(new ComponentCallbacks(MapEntityLink.Serialize));
        return this;
      }

      public Builder Add<T>(ComponentCallbacks callbacks, ComponentFlags flags = ComponentFlags.None) where T : unmanaged, IComponent {
        // Pre-increment makes the first id 1, leaving 0 for the sentinel.
        var cid = ++count;
        ComponentTypeId<T>.Id = cid;
        ComponentTypeId<T>.Size = sizeof(T);
        ComponentTypeId<T>.Flags = flags;
        ComponentTypeId<T>.Callbacks = callbacks;
        // Dictionary.Add throws ArgumentException on a duplicate type or short name, after the
        // generic statics above were already overwritten.
        _reverseLookup.Add(typeof(T), cid);
        _reverseStringLookup.Add(typeof(T).Name, cid);
        _hashLookup.Add(ComponentTypeRef.FromType(typeof(T)), cid);
        Type[cid] = typeof(T);
        Size[cid] = sizeof(T);
        Flags[cid] = flags;
        Callbacks[cid] = callbacks;
        return this;
      }
      public Builder Add<T>(ComponentSerializeDelegate serialize, ComponentChangedDelegate onAdded, ComponentChangedDelegate onRemoved, ComponentFlags flags = ComponentFlags.None) where T : unmanaged, IComponent {
        // Called on this, so the count incremented inside carries into the returned value.
        Add<T>(new ComponentCallbacks(serialize, onAdded, onRemoved), flags);
        return this;
      }

      public void Finish() {
      }

      #endregion
    }

    #endregion
  }
}
