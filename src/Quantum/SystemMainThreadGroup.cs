namespace Quantum {
  /// <summary>
  /// A main thread system holding child systems; its Update updates the enabled children in order.
  /// Children are enabled in hierarchy only while the group is.
  /// </summary>
  public class SystemMainThreadGroup : SystemMainThread {
    public SystemMainThreadGroup(string name, params SystemMainThread[] children) : base(name, children) { }

    public override void Update(Frame f) {
      foreach (var child in ChildSystems) {
        if (f.SystemIsEnabledSelf(child)) {
          ((SystemMainThread)child).Update(f);
        }
      }
    }
  }
}
