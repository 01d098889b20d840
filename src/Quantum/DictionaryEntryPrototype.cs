/*
 * Marks an abstract prototype base class as obsolete, so any use of it fails to compile.
 */
using System;

namespace Quantum
{
  [Obsolete("Use Quantum.Prototypes.DictionaryEntry instead", true)]
  public abstract class DictionaryEntryPrototype : IPrototype { }
}
