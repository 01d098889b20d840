namespace Quantum {
  /// <summary>
  /// A system with no per tick update; it only receives the signals it implements.
  /// </summary>
  public abstract class SystemSignalsOnly : SystemBase {
    protected SystemSignalsOnly(string name = null) : base(name) { }
  }
}
