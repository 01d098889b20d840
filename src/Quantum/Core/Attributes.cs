/*
 * Declares attribute types that attach metadata to types: a pointer size given as a number or as a
 * snippet, a former name, and two obsolete markers that carry no data.
 */
namespace Quantum.Core {
  using System;

  public class PtrSizeAttribute : Attribute {

    /// <summary>
    /// Leaves Snippet null, so each instance holds only one of the two properties.
    /// </summary>
    public PtrSizeAttribute(int size) {
      Size = size;
    }

    /// <summary>
    /// Size stays zero with this constructor.
    /// </summary>
    public PtrSizeAttribute(string snippet) {
      Snippet = snippet;
    }

    public int Size {
      get;
    }

    public string Snippet {
      get;
    }
  }

  [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
  public class FormerlyNamedAttribute : Attribute {
    /// <summary>
    /// Set only by the constructor and exposed read-only through Name.
    /// </summary>
    string _name;

    public FormerlyNamedAttribute(string name) {
      _name = name;
    }

    public string Name {
      get { return _name; }
    }
  }

  [Obsolete]
  [AttributeUsage(AttributeTargets.Class)]
  public class OdinAssetAttribute : Attribute {
    public OdinAssetAttribute() {
    }
  }

  [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
  [LastSupportedVersion("3.0-RC")]
  [Obsolete("Use CodeGen(ForcePartialPrototype) in QTN")]
  public class PartialPrototypeAttribute : Attribute {
    public PartialPrototypeAttribute() {
    }
  }
}
