/*
 * Keeps a fixed set of asset objects keyed by guid, with an optional path-to-guid index, and
 * tracks each entry's load state in an atomic enum. GetAsset loads an unloaded entry lazily by
 * calling its Loaded hook under _loadGuard. DisposeAsset only marks a loaded entry and queues it.
 * The Disposed hook runs later in ProcessDisposals, reached from Update outside the simulation or
 * from Dispose. Guids and paths not found here go to FallbackResourceManager when one is set.
 */
namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Photon.Deterministic;
  using Task;
  using Profiling;

  public class ResourceManagerStatic : IResourceManager, IDisposable {
    private readonly Native.Allocator _allocator;
    private readonly Dictionary<AssetGuid, Entry> _assets = new Dictionary<AssetGuid, Entry>();
    private readonly Dictionary<string, AssetGuid> _pathToGuid = new Dictionary<string, AssetGuid>();
    private readonly SynchronizedQueue<Entry> _assetsToDispose = new SynchronizedQueue<Entry>();
    private readonly bool _allowDisposals;

    /// <summary>
    /// Guid whose Disposed hook is running. Because the lock is reentrant, a GetAsset for that
    /// asset from inside the hook on the same thread reaches the Disposing case and fails the
    /// assert.
    /// </summary>
    private AssetGuid _assetBeingUnloaded;
    private readonly object _loadGuard = new object();

    public ResourceManagerStatic(Native.Allocator allocator, bool allowDisposals = true) {
      _allocator = allocator;
      _allowDisposals = allowDisposals;
    }

    public ResourceManagerStatic(AssetObject[] assets, Native.Allocator allocator, bool allowDisposals = true) {
      _allocator = allocator;
      _allowDisposals = allowDisposals;
      foreach (var a in assets) {
        AddAsset(a, false);
      }
    }

    public ResourceManagerStatic FallbackResourceManager { get; set; }

    public void AddAssets(IEnumerable<AssetObject> assets, bool areLoaded) {
      foreach (var a in assets) {
        AddAsset(a, areLoaded);
      }
    }

    public void AddAsset(AssetObject asset, bool isLoaded) {
      // Dictionary.Add throws ArgumentException on a duplicate guid or path; assets with a null or
      // empty path are reachable by guid only.
      _assets.Add(asset.Guid, new Entry() {
        Asset = asset,
        State = new AtomicEnum<AssetObjectState>(isLoaded ? AssetObjectState.Loaded : AssetObjectState.NotLoaded)
      });
      if(!string.IsNullOrEmpty(asset.Path)) {
        _pathToGuid.Add(asset.Path, asset.Guid);
      }
    }

    public void Dispose() {
      ProcessDisposals();
    }

    public bool DisposeAsset(AssetGuid guid)  {
      // With disposals turned off, this returns false even for guids the fallback manager would
      // handle.
      if (_allowDisposals == false) {
        return false;
      }

      if (_assets.TryGetValue(guid, out var entry) == false) {
        return FallbackResourceManager != null && FallbackResourceManager.DisposeAsset(guid);
      }

      // Queues the entry only if the compare-exchange from Loaded to Disposing succeeds, so a
      // repeated call or a never-loaded entry is not queued. Any known guid still returns true.
      if (entry.State.TryCompareExchange(AssetObjectState.Disposing, AssetObjectState.Loaded)) {
        _assetsToDispose.Enqueue(entry);
      }

      return true;
    }

    public AssetObject GetAsset(AssetGuid guid)  {
      if (_assets.TryGetValue(guid, out var entry) == false) {
        return FallbackResourceManager?.GetAsset(guid);
      }

      if (entry.State.Value == AssetObjectState.Loaded) {
        return entry.Asset;
      }

      lock (_loadGuard) {
        var state = entry.State.Value;
        switch (state) {
          // Loading is set only while this lock is held, so seeing it here means the same thread
          // re-entered from the Loaded hook. That thread gets the asset before loading has
          // finished.
          case AssetObjectState.Loading:
            return entry.Asset;
          case AssetObjectState.Loaded:
            return entry.Asset;
          case AssetObjectState.Disposing:
            Assert.Always(guid != _assetBeingUnloaded, "Trying to load an asset while it's being disposed");
            // A queued disposal that has not been processed yet is cancelled by switching back to
            // Loaded; ProcessDisposals then skips the entry because it no longer finds Disposing.
            entry.State.Exchange(AssetObjectState.Loaded);
            return entry.Asset;
        }

        // NotLoaded and Error both fall through to a fresh load, so a failed asset is retried on
        // the next request. A throwing Loaded hook leaves Error and rethrows.
        entry.State.Exchange(AssetObjectState.Loading);
        try {
          entry.Asset.Loaded(this, _allocator);
          entry.State.Exchange(AssetObjectState.Loaded);
          return entry.Asset;
        } catch {
          entry.State.Exchange(AssetObjectState.Error);
          throw;
        }
      }
    }

    public bool LoadAssetAsync(AssetGuid guid)  {
      if (_assets.ContainsKey(guid)) {
        return true;
      }

      return FallbackResourceManager != null && FallbackResourceManager.LoadAssetAsync(guid);
    }

    public AssetGuid GetAssetGuid(string path) {
      if (_pathToGuid.TryGetValue(path, out var guid)) {
        return guid;
      }

      return FallbackResourceManager != null ? FallbackResourceManager.GetAssetGuid(path) : default;
    }

    public Type GetAssetType(AssetGuid guid) {
      if (_assets.TryGetValue(guid, out var entry)) {
        return entry.Asset.GetType();
      }

      return FallbackResourceManager?.GetAssetType(guid);
    }

    public bool FindNextAssetGuid(ref AssetObjectQuery query, out AssetGuid guid) {
      // The enumerator is stored in the query between calls, so each call resumes after the last
      // match. The first call chains this manager's entries with the fallback's own entries, one
      // level deep.
      var e = (IEnumerator<KeyValuePair<AssetGuid, Entry>>)query.ResourceManagerStateObj;

      if (e == null) {
        var en = (IEnumerable<KeyValuePair<AssetGuid, Entry>>)_assets;
        if (FallbackResourceManager != null) {
          en = en.Concat(FallbackResourceManager._assets);
        }

        e = en.GetEnumerator();
        query.ResourceManagerStateObj = e;
      }

      while (e.MoveNext()) {
        Entry entry = e.Current.Value;

        if (query.IsMatch(entry.Asset) && query.IsMatch(entry.State.Value)) {
          guid = e.Current.Key;
          return true;
        }
      }

      guid = default(AssetGuid);
      return false;
    }

    event AssetObjectDisposingDelegate IResourceManager.AssetObjectDisposing {
      add { }
      remove { }
    }

    public void Update(bool inSimulation = false, in Profiler profiler = default) {
      if (!inSimulation) {
        ProcessDisposals();
      }

      FallbackResourceManager?.Update(inSimulation, profiler);
    }

    public AssetObjectState GetAssetState(AssetGuid guid) {
      if (_assets.TryGetValue(guid, out var entry)) {
        return entry.State.Value;
      }

      return FallbackResourceManager != null ? FallbackResourceManager.GetAssetState(guid) : AssetObjectState.NotFound;
    }

    public void ProcessDisposals() {
      if (!_assetsToDispose.TryDequeue(out var entry)) {
        // Avoid unnecessary lock acquire
        return;
      }

      List<Exception> exceptions = null;

      lock (_loadGuard) {
        do {
          var state = entry.State.Value;

          // Entries no longer in Disposing, such as one GetAsset switched back to Loaded, are
          // dropped from the queue without calling Disposed.
          if (state == AssetObjectState.Disposing) {
            _assetBeingUnloaded = entry.Asset.Guid;
            try {
              entry.Asset.Disposed(this, _allocator);
              entry.State.Exchange(AssetObjectState.NotLoaded);
            } catch (Exception ex) {
              entry.State.Exchange(AssetObjectState.Error);
              if (exceptions == null) exceptions = new List<Exception>();
              // A failing hook marks only its own entry Error and the loop goes on; all collected
              // exceptions are thrown together after the lock is released.
              exceptions.Add(ex);
            } finally {
              _assetBeingUnloaded = default;
            }
            continue;
          }
        } while (_assetsToDispose.TryDequeue(out entry));
      }

      if (exceptions != null) {
        throw new AggregateException(exceptions);
      }
    }

    void IResourceManager.Update(bool inSimulation = false, in Profiler profiler = default) {
      Update(inSimulation, profiler);
    }

    private class Entry {
      public AtomicEnum<AssetObjectState> State;
      public AssetObject Asset;
    }
  }
}
