namespace Quantum {
  /// <summary>
  /// A main thread system that runs Update(f, ref filter) for every entity matching the filter struct T:
  /// an EntityRef field and one pointer field per required component.
  /// </summary>
  public abstract unsafe class SystemMainThreadFilter<T> : SystemMainThread where T : unmanaged {
    protected SystemMainThreadFilter(string name = null) : base(name) { }

    public override void Update(Frame f) {
      var filter = f.Unsafe.FilterStruct<T>();
      T item = default;
      while (filter.Next(&item)) {
        Update(f, ref item);
      }
    }

    public abstract void Update(Frame f, ref T filter);
  }
}
