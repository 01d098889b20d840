/*
 * Obsolete struct attribute storing a single type, exposed read-only through Type; one per struct,
 * not inherited.
 */
using System;

namespace Quantum {

  [Obsolete("No longer used")]
  [LastSupportedVersionAttribute("3.0")]
  [AttributeUsage(AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
  public class AssetRefAttribute : Attribute {
    private Type _type;

    public Type Type {
      get {
        return _type;
      }
    }

    public AssetRefAttribute(Type type) {
      _type = type;
    }
  }
}
