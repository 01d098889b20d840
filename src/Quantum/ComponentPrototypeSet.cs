/*
 * Holds an array of component prototypes kept sorted by ascending ComponentTypeId so lookups can
 * binary search it, and caches whether any entry listens for materialization. Initialize must have
 * run before lookups: FromArray calls it, and any other way of building the set must call it as
 * well.
 */
using System;
using System.Collections.Generic;

namespace Quantum {

  /// <summary>
  /// A set of <see cref="ComponentPrototype"/>
  /// </summary>
  [Serializable]
  public unsafe struct ComponentPrototypeSet {
    
    /// <summary>
    /// The base <see cref="ComponentPrototype"/> of each component this prototype implements
    /// </summary>
    [SerializeReference, SerializeReferenceTypePicker(new [] { typeof(ComponentPrototype) }, GroupTypesByNamespace = false)]
    public ComponentPrototype[] Components;

    /// <summary>
    /// A flag for quick branching if we have any components that need to listen to the materialization of this prototype.
    /// </summary>
    [NonSerialized] 
    public bool HasAnyListeners;

    public bool IsValid => Components is not null;

    public static ComponentPrototypeSet FromArray(ComponentPrototype[] components) {
      var set = new ComponentPrototypeSet() {
        Components = components,
      };
      set.Initialize();
      return set;
    }
    
    public ComponentPrototype GetComponentPrototype(Type type) {
      return GetComponentPrototype(ComponentTypeId.GetComponentIndex(type));
    }

    public ComponentPrototype GetComponentPrototype(int componentTypeId) {
      if (Components == null) {
        throw new InvalidOperationException("ComponentPrototypeSet is not initialized");
      }

      // A negative result means no prototype has that id, and null is returned.
      int id = InternalBinarySearch(Components, componentTypeId);
      if (id >= 0) {
        return Components[id];
      }
      
      return null;
    }
    
    private static int InternalBinarySearch(ComponentPrototype[] array, int componentTypeId) {
      int low = 0;
      int high = array.Length - 1;
      while (low <= high)
      {
        // Shift binds looser than subtraction, so this is low plus half the span. Example:
        // searching ids 2, 5, 9 for 7 probes index 1 (low becomes 2), then index 2 (high becomes
        // 1), and returns ~2, which is -3.
        int index = low + (high - low >> 1);
        int difference = array[index].ComponentTypeId - componentTypeId;
        if (difference == 0)
          return index;
        if (difference < 0) {
          low = index + 1;
        }
        else {
          high = index - 1;
        }
      }
      return ~low;
    }
    
    /// <summary>
    /// Ensures correct order and calculates the listener flag.
    /// </summary>
    public bool Initialize() {
      // Reset first so a repeated call reflects the current array.
      HasAnyListeners = false;
      
      if (Components == null) {
        Components = Array.Empty<ComponentPrototype>();
        return true;
      }
      
      for (int i = 0; i < Components.Length; i++) {
        if (Components[i] is IEntityPrototypeMaterializedListener) {
          HasAnyListeners = true;
          break;
        }
      }
      
      var comparer = ComponentPrototypeComparer.Instance;
      // Any neighbouring pair that is equal or descending triggers one full sort; equal ids stay
      // side by side after it.
      for (int i = 1; i < Components.Length; i++) {
        if (comparer.Compare(Components[i - 1], Components[i]) >= 0) {
          Array.Sort(Components, comparer);
          return true;
        }
      }
      
      // False means the array was already strictly ascending and left as it was; true means it was
      // replaced with an empty array or sorted.
      return false;
    }
    
    public class ComponentPrototypeComparer : IComparer<ComponentPrototype> {
      public static readonly ComponentPrototypeComparer Instance = new ComponentPrototypeComparer();
      
      public int Compare(ComponentPrototype x, ComponentPrototype y) {
        return x.ComponentTypeId - y.ComponentTypeId;
      }
    }
  }
}
