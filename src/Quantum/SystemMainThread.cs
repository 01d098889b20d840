namespace Quantum {
  /// <summary>
  /// A system updated once per tick on the main thread while it is enabled.
  /// </summary>
  public abstract class SystemMainThread : SystemBase {
    protected SystemMainThread(string name = null, SystemBase[] childSystems = null) : base(name, childSystems) { }

    public abstract void Update(Frame f);
  }
}
