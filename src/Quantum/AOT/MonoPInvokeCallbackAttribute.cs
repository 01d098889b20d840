/*
 * Marker attribute taking a type; applications are kept only when QUANTUM_UNITY is defined.
 */
using System;
using System.Diagnostics;

namespace AOT {
  [Conditional("QUANTUM_UNITY")]
  public class MonoPInvokeCallbackAttribute : Attribute {
    public MonoPInvokeCallbackAttribute(Type type) { }
  }
}
