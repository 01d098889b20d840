/*
 * Declares an abstract IPrototype base that only derived types can construct, and
 * PrototypeAttribute, which stores one Type and is used by the configs here to name the type they
 * build.
 */
namespace Quantum.Prototypes {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum;

  public abstract class DictionaryEntry : IPrototype {
    protected DictionaryEntry() {
    }
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
  public class PrototypeAttribute : Attribute {
    Type _type;
    public PrototypeAttribute(Type type) {
      _type = type;
    }

    public Type
       Type {
      get => _type;
    }
  }
}
