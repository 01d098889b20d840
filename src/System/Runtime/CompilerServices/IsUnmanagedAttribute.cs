/*
 * Sealed marker attribute carrying no data; only its presence matters.
 */
namespace System.Runtime.CompilerServices;

using System;

sealed class IsUnmanagedAttribute : Attribute
{
  public IsUnmanagedAttribute() {
  }
}
