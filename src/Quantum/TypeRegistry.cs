namespace Quantum {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Collects the types kept in frame memory together with their expected size in bytes.
  /// </summary>
  public class TypeRegistry {
    readonly Dictionary<Type, Int32> _types = new Dictionary<Type, Int32>();

    public void Register(Type type, Int32 size) {
      _types[type] = size;
    }
  }
}
