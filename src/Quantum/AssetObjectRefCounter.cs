namespace Quantum {
  using System.Runtime.CompilerServices;

  /// <summary>
  /// Reference counter for Quantum assets. For internal use only.
  /// </summary>
  class AssetObjectRefCounter {
    public readonly AssetObject Asset;

    // must be declared volatile to ensure that value is not cached by CPU Core
    // but always lookedup from main memory.
    public volatile int RefCount;

    public AssetObjectRefCounter(AssetObject asset, int refCount) {
      Asset    = asset;
      RefCount = refCount;
    }

    public AssetGuid Guid {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Asset.Guid; }
    }

    public string Path {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Asset.Path; }
    }

    public bool HasPath {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Asset.HasPath; }
    }
  }
}
