namespace Quantum {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using Photon.Deterministic;
  using Quantum;
  using Quantum.Profiling;
  using Quantum.Core;
  using Quantum.Inspector;
  using Quantum.Collections;
  /// <summary>
  /// DynamicAssetDB serves as a secondary database, added together with the static (ROM) database, for the purposes
  /// of storing and accessing asset objects and components that are created at the application runtime (dynamically)
  /// and therefore that are not (and cannot) be part of the asset database that is baked at edit time and read only.
  /// The dynamic database can still be saved, which results in a serialized binary format.
  /// </summary>
  public sealed class DynamicAssetDB : IResourceManager, IDisposable {
    private Head _head;
    private Int64 _lastGuid;
    private Boolean _beingDisposed;
    /// <summary>
    /// The used memory allocator.
    /// </summary>
    public readonly Photon.Deterministic.Native.Allocator Allocator;
    /// <summary>
    /// Legacy mode differs in terms of how the disposal of assets works (it used to not happen) 
    /// and how the snapshots are served (pointer are served directly, no need to copy with the allocator).
    /// Once this becomes non-optional, all referencing code can be simplified and TPS roll back performance improved.
    /// </summary>
    public readonly Boolean IsLegacyModeEnabled;
    private const int FormatVersion = 1;
    /// <summary>
    /// Constructs a new DynamicAssetDB.
    /// </summary>
    /// <param name="allocator"></param>
    /// <param name="isLegacyMode"></param>
    /// <param name="lastGuid"></param>
    public DynamicAssetDB(Photon.Deterministic.Native.Allocator allocator, Boolean isLegacyMode = false, AssetGuid? lastGuid = default) {
      if (lastGuid.HasValue) {
        if (lastGuid.Value.Type != AssetGuidType.DynamicSequential) {
          throw new ArgumentException("Expected DynamicSequential guid type");
        }
        // The DB resumes the sequence after the given guid. With a lastGuid whose stripped value
        // is 41, the next AddAsset yields 42.
        _lastGuid = lastGuid.Value.ValueStripped;
      }
      _head = new Head();
      IsLegacyModeEnabled = isLegacyMode;
      Allocator = allocator;
    }
    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="other"></param>
    public DynamicAssetDB(DynamicAssetDB other) {
      IsLegacyModeEnabled = other.IsLegacyModeEnabled;
      Allocator = other.Allocator;
      StaticResourceManager = other.StaticResourceManager;
      CopyFrom(other);
    }
    /// <summary>
    /// Next GUID to be used when an asset gets added via AddAsset
    /// </summary>
    public AssetGuid NextGuid => new AssetGuid(_lastGuid + 1, AssetGuidType.DynamicSequential);

    /// <summary>
    /// Checks if the database is empty and contains no assets.
    /// </summary>
    public Boolean IsEmpty => _head.ByGuid.Count == 0;
    /// <summary>
    /// Adds a new asset to the database and returns its new (unique) <see cref="AssetGuid"/>. Can be concurrent.
    /// The given asset gets its GUID and this GUID is returned.
    /// </summary>
    /// <returns>The new (unique) <see cref="AssetGuid"/></returns>
    /// <param name="asset">Asset.</param>
    /// <exception cref="ArgumentNullException">Thrown when the passed asset source is null.</exception>
    /// <exception cref="ArgumentException">Thrown when the given <see cref="AssetObject"/> has its <see cref="AssetGuid" /> already set.</exception>
    public AssetGuid AddAsset(AssetObject asset) {
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      if (asset.Guid.IsValid) {
        throw new ArgumentException("Guid already set", nameof(asset));
      }
      // Interlocked.Increment makes concurrent AddAsset calls receive distinct ids. The first one
      // after construction with no lastGuid is 1.
      asset.Guid = new AssetGuid(System.Threading.Interlocked.Increment(ref _lastGuid), AssetGuidType.DynamicSequential);
      AddAssetWithValidDynamicGuid(asset);
      if (!IsLegacyModeEnabled) {
        asset.Loaded(this, Allocator);
      }
      return asset.Guid;
    }
    /// <summary>
    /// Adds an asset with a given GUID to the DB.
    /// </summary>
    /// <param name="asset">The asset that is to be added.</param>
    /// <param name="guid">A new <see cref="AssetGuid" />.</param>
    /// <exception cref="ArgumentNullException">Thrown when the passed asset source is null.</exception>
    /// <exception cref="ArgumentException">Thrown when the given <see cref="AssetObject"/> has its <see cref="AssetGuid" /> already set or the given GUID is not dynamic.</exception>
    public void AddAsset(AssetObject asset, AssetGuid guid) {
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      if (asset.Guid.IsValid) {
        throw new ArgumentException("Guid already set", nameof(asset));
      }
      if (guid.Type != AssetGuidType.DynamicExplicit) {
        throw new ArgumentException("Expected DynamicExplicit guid type", nameof(guid));
      }
      asset.Guid = guid;
      AddAssetWithValidDynamicGuid(asset);
      if (!IsLegacyModeEnabled) {
        asset.Loaded(this, Allocator);
      }
    }
    /// <summary>
    /// Adds an asset that has a dynamic <see cref="AssetGuid" /> set already. This call is used when
    /// deserializing the database from a binary file.
    /// </summary>
    /// <param name="asset">The asset that is to be added.</param>
    /// <exception cref="ArgumentException">Thrown when the given <see cref="AssetObject"/> does not have a valid dynamic <see cref="AssetGuid" /> set.</exception>
    public void AddAssetWithValidDynamicGuid(AssetObject asset) {
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      if (asset.Guid.Type != AssetGuidType.DynamicExplicit) {
        if (asset.Guid.Type == AssetGuidType.DynamicSequential) {
          // A sequential guid above _lastGuid would later collide with one handed out by AddAsset.
          // Deserialize sets _lastGuid before adding, so restored assets pass this check.
          if (_lastGuid < asset.Guid.ValueStripped) {
            throw new ArgumentException("Guid out of range", nameof(asset));
          }
        } else {
          throw new ArgumentException("Guid needs to be either of DynamicExplicit or DynamicSequential type");
        }
      }
      if (_beingDisposed) {
        throw new InvalidOperationException($"Cannot add asset {asset.Guid} while disposing the DB");
      }
      var assetRefCounter = new AssetObjectRefCounter(asset, 1);
      Head oldHead, newHead;
      // Lock-free update: build a new Head from the snapshot and publish it only if no other
      // thread swapped _head meanwhile; on a lost race, rebuild from the newer head. The ref
      // counter is created once outside the loop, so retries reuse it.
      do {
        oldHead = _head;
        newHead = new Head(
          oldHead.ByGuid.Add(asset.Guid, assetRefCounter),
          asset.HasPath ? oldHead.PathToGuid.Add(asset.Path, asset.Guid) : oldHead.PathToGuid);
      } while (System.Threading.Interlocked.CompareExchange(ref _head, newHead, oldHead) != oldHead);
    }
    /// <summary>
    /// Replaces an asset with a new one at the given GUID.
    /// </summary>
    /// <param name="guid">The <see cref="AssetGuid" /> to use in the replacement. Must be dynamic.</param>
    /// <param name="asset">The <see cref="AssetObject" /> that gets added via the given GUID. It must not have a GUID or path set already!</param>
    /// <returns>The previous asset at the given GUID or null if there is not asset at the given GUID.</returns>
    /// <exception cref="ArgumentException">Thrown if any pre-condition is not fulfilled.</exception>
    public AssetObject ReplaceAsset(AssetGuid guid, AssetObject asset) {
      if (!guid.IsDynamic) {
        throw new ArgumentException("Guid not dynamic", nameof(guid));
      }
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      var guidToUse = asset.Guid;
      if (guidToUse.IsValid || asset.HasPath) {
        throw new ArgumentException("Asset can't have guid or path assigned", nameof(asset));
      }
      var newAssetRefCounter = new AssetObjectRefCounter(asset, 1);
      AssetObjectRefCounter oldAssetRefCounter;
      Head oldHead, newHead;
      // create new head
      do {
        oldHead = _head;

        // Set returns the previous entry through oldAssetRefCounter. If nothing was stored at the
        // guid, it is expected to be empty, so its Asset is null and HasPath is false.
        var newByGuid = oldHead.ByGuid.Set(guid, newAssetRefCounter, out oldAssetRefCounter);
        // Replacing an asset with itself returns early without publishing newHead, so the counts
        // and the Loaded state stay as they are.
        if (AssetObjectUtils.AreSame(oldAssetRefCounter.Asset, asset)) {
          return asset;
        }
        var newPathToGuid = oldHead.PathToGuid;
        // map the old asset path to the replacing asset
        if (oldAssetRefCounter.HasPath) {
          // The replacing asset takes over the old asset's path, so path lookups now resolve to
          // the same guid. guidToUse is overwritten here only to receive the previous mapping,
          // which is not used afterwards.
          newPathToGuid = newPathToGuid.Set(oldAssetRefCounter.Path, guid, out guidToUse);
        }

        newHead = new Head(newByGuid, newPathToGuid);
      } while (System.Threading.Interlocked.CompareExchange(ref _head, newHead, oldHead) != oldHead);

      // at this point the asset is in the DB and the old asset is not 
      // accessible anymore, except to who ever holds a reference to it
      // assign guid and path on new asset
      asset.Guid = guid;
      // Assigned only after the CAS succeeds, because a retry may observe a different old asset
      // and therefore a different path.
      asset.Path = oldAssetRefCounter.Path;
      if (!IsLegacyModeEnabled) {
        // create proper resource on the new asset first first
        asset.Loaded(this, Allocator);

        // if IsLegacyModeEnabled==true -> could break rollback
        CheckedDispose(oldAssetRefCounter);
      }
      // return old asset
      return oldAssetRefCounter.Asset;
    }
    /// <summary>
    /// Removes an asset from the database. If the database is not in legacy mode the asset's Disposed method gets called.
    /// </summary>
    /// <returns>True if the asset was removed else false.</returns>
    /// <param name="guid">The <see cref="AssetGuid" /> to use in the removal. Must be dynamic.</param>
    /// <exception cref="ArgumentException">Thrown if any pre-condition is not fulfilled.</exception>
    public Boolean DisposeAsset(AssetGuid guid) {
      if (!guid.IsDynamic) {
        throw new ArgumentException("Guid not dynamic", nameof(guid));
      }

      // CheckedDisposeAllAssets is visiting every asset and may call Disposed, which can re-enter
      // here. Removing now would change the map being visited and release counts twice, so this
      // only reports whether the guid is present.
      if (_beingDisposed) {
        // don't mind asserting as it's okay to be here and 'useless'
        return _head.ByGuid.TryFind(guid, out _);
      }

      AssetObjectRefCounter removedAssetRefCounter;
      Head oldHead, newHead;
      do {
        oldHead = _head;

        // TryRemove returns null when the guid is absent. No head is published in that case, and
        // the method reports false.
        var newByGuid = oldHead.ByGuid.TryRemove(guid, out removedAssetRefCounter);
        if (newByGuid == null) {
          return false;
        }
        var newPathToGuid = oldHead.PathToGuid;
        // remove old asset path
        if (removedAssetRefCounter.HasPath) {
          newPathToGuid = newPathToGuid.TryRemove(removedAssetRefCounter.Path, out var removedGuid);
          // The DB maintains the rule that every asset with a path has a PathToGuid entry pointing
          // back to its guid. A missing or mismatched entry means this rule was broken.
          Assert.Always(newPathToGuid != null, "Failed to remove asset {0}", removedAssetRefCounter.Path);
          Assert.Always(guid == removedGuid, "The removed asset has a different guid {0} != {1}", guid, removedGuid);
        }

        newHead = new Head(newByGuid, newPathToGuid);
      } while (System.Threading.Interlocked.CompareExchange(ref _head, newHead, oldHead) != oldHead);

      if (!IsLegacyModeEnabled) {
        CheckedDispose(removedAssetRefCounter);
      }

      return true;
    }

    /// <summary>
    /// Copy quickly from another Database.
    /// </summary>
    /// <param name="other"></param>
    public void CopyFrom(DynamicAssetDB other) {
      if (ReferenceEquals(this, other)) {
        // same object, nothing to copy!
        return;
      }
      // Equal heads already share the same ref counters, so the counts must not change. Copying an
      // instance into itself would otherwise bump every count and then drop it again.
      if (!ReferenceEquals(_head, other._head)) {
        // only copy over if heads are different
        if (!IsLegacyModeEnabled) {
          // Manage refCount in non-legacy mode

          if (!other.IsEmpty) {
            // increment ref count on all old assets
            using (HostProfiler.Markers.DynamicDBCopyFromIncrementAll.Start()) {
              // Every asset in other's head gains one holder, this DB, because the two will share
              // the same counter objects. Counters are shared, not copied, so a rollback can
              // restore a snapshot without cloning assets.
              other._head.ByGuid.Visit(static (AssetGuid guid, AssetObjectRefCounter wrapper) => {
                System.Threading.Interlocked.Increment(ref wrapper.RefCount);
              });
            }
          }
          // Increment first, then release. If both heads contain the same counter, its count goes
          // up before it comes down and never reaches zero in between, so Disposed never runs on
          // an asset that is still reachable.
          if (_head != null && !IsEmpty) {
            // decrement ref count on all assets that would discard the pointers
            using (HostProfiler.Markers.DynamicDBCopyFromDisposeAll.Start()) {
              CheckedDisposeAllAssets();
            }
          }
        }

        _head = other._head;
      }
      // The guid sequence is copied even when the heads match, so NextGuid agrees with the source.
      _lastGuid = other._lastGuid;
    }
    /// <summary>
    /// Deserializes the database from memory.
    /// </summary>
    /// <param name="bytes">The buffer that contains the serialized database.</param>
    /// <param name="assetSerializer">The serializer that is supposed to be used.</param>
    /// <param name="allocator">[Obsolete] The memory Allocator used.</param>
    [System.Obsolete("Use Deserialize(byte[], IAssetSerializer) instead")]
    [LastSupportedVersionAttribute("3.0")]
    public void Deserialize(byte[] bytes, IAssetSerializer assetSerializer, Photon.Deterministic.Native.Allocator allocator) {
      Deserialize(bytes, assetSerializer);
    }
    /// <summary>
    /// Deserializes the database from memory.
    /// </summary>
    /// <param name="bytes">The buffer that contains the serialized database.</param>
    /// <param name="assetSerializer">The serializer that is supposed to be used.</param>
    public void Deserialize(byte[] bytes, IAssetSerializer assetSerializer) {
      int bytesUsed = 0;

      // Layout: an Int32 format version, then the Int64 last guid, then the serializer's asset
      // payload. That makes a 12-byte header, matching Serialize. Versions above 1 are rejected.
      int formatVersion = BitConverter.ToInt32(bytes, bytesUsed);
      bytesUsed += sizeof(int);
      if (formatVersion > 1) {
        throw new InvalidOperationException($"Format verison not supported: {formatVersion}");
      }

      _lastGuid = BitConverter.ToInt64(bytes, bytesUsed);
      bytesUsed += sizeof(Int64);

      // Assets already held lose this DB as a holder before the head is replaced. In legacy mode
      // nothing is disposed, matching AddAsset's skip of Loaded.
      if (!IsLegacyModeEnabled) {
        CheckedDisposeAllAssets();
      }
      _head = new Head();

      using (var mem = new System.IO.MemoryStream(bytes, bytesUsed, bytes.Length - bytesUsed, false)) {
        var assets = assetSerializer.DeserializeAssets(mem);

        // first register all assets
        foreach (var asset in assets) {
          AddAssetWithValidDynamicGuid(asset);
        }
        // now load them after all refs were set
        foreach (var asset in assets) {
          // This runs even in legacy mode, unlike AddAsset, which skips Loaded there.
          asset.Loaded(this, Allocator);
        }
      }
    }
    /// <summary>
    /// Serializes the database into memory.
    /// </summary>
    /// <param name="serializer">The serializer to use to serialize all assets.</param>
    public byte[] Serialize(IAssetSerializer serializer) {
      Serialize(serializer, out var header, out var assets);
      var buffer = new byte[header.Length + assets.Length];
      Array.Copy(header, 0, buffer, 0, header.Length);
      Array.Copy(assets, 0, buffer, header.Length, assets.Length);
      return buffer;
    }
    /// <summary>
    /// Serializes the database into memory.
    /// </summary>
    /// <param name="serializer">The serializer to use to serialize all assets.</param>
    /// <param name="header">The serialized bytes that correspond to the database header.</param>
    /// <param name="assets">The serialized bytes that correspond to the assets.</param>
    public void Serialize(IAssetSerializer serializer, out byte[] header, out byte[] assets) {
      // Fixed-size header of 4 + 8 = 12 bytes. Deserialize reads it back at the same offsets.
      header = new byte[sizeof(Int32) + sizeof(Int64)];
      int bytesUsed = 0;
      bytesUsed += ByteUtils.WriteBytes(FormatVersion, header, bytesUsed);
      bytesUsed += ByteUtils.WriteBytes(_lastGuid, header, bytesUsed);
      using (var mem = new System.IO.MemoryStream()) {
        // ToArray snapshots the current head, so adds and removals made while serializing do not
        // affect the payload.
        serializer.SerializeAssets(mem, Assets.ToArray());
        assets = mem.ToArray();
      }
    }
    /// <summary>
    /// Returns an enumerable structure that can be used to enumerate over all assets in the database.
    /// </summary>
    public AssetEnumerable Assets => new AssetEnumerable(this);
    /// <summary>
    /// Finds an asset by guid.
    /// </summary>
    /// <returns>The asset or null if not found.</returns>
    /// <param name="guid">GUID used for the search.</param>
    /// <typeparam name="T">The type of the asset to find.</typeparam>
    public T FindAsset<T>(AssetGuid guid) where T : AssetObject {
      if (_head.ByGuid.TryFind(guid, out var result)) {
        return result.Asset as T;
      }
      return null;
    }
    /// <summary>
    /// Finds an asset by guid.
    /// </summary>
    /// <returns>The asset or null if not found.</returns>
    /// <param name="guid">GUID used for the search.</param>
    public AssetObject FindAsset(AssetGuid guid) =>
      FindAsset<AssetObject>(guid);

    /// <summary>
    /// Finds an asset by path.
    /// </summary>
    /// <returns>The asset or null if not found.</returns>
    /// <param name="path">Path used for the search.</param>
    /// <exception cref="ArgumentNullException">Thrown if Path is null.</exception>
    public T FindAsset<T>(string path) where T : AssetObject {
      if (path == null) {
        throw new ArgumentNullException(nameof(path));
      }

      if (_head.PathToGuid.TryFind(path, out var result)) {
        return FindAsset<T>(result);
      }

      return null;
    }
    /// <summary>
    /// Finds an asset by path.
    /// </summary>
    /// <returns>The asset or null if not found.</returns>
    /// <param name="path">Path used for the search.</param>
    /// <exception cref="ArgumentNullException">Thrown if Path is null.</exception>
    public AssetObject FindAsset(string path) =>
      FindAsset<AssetObject>(path);

    /// <summary>
    /// Returns the asset state. Searches the dynamic databases only.
    /// </summary>
    /// <param name="guid">The asset guid</param>
    /// <returns>Loaded or NotFound.</returns>
    public AssetObjectState GetAssetState(AssetGuid guid) {
      if (_head.ByGuid.TryFind(guid, out _)) {
        return AssetObjectState.Loaded;
      }
      return AssetObjectState.NotFound;
    }
    #region IDisposable implementation

    /// <summary>
    /// Clears the database, removing all assets.
    /// </summary>
    public void Dispose() {
      // Legacy mode never disposes assets, but the head is still cleared.
      if (!IsLegacyModeEnabled) {
        CheckedDisposeAllAssets();
      }
      _head = new Head();
    }

    #endregion

    #region Private members

    private void CheckedDispose(AssetObjectRefCounter asset) {
      // Disposed runs exactly once, when the last DB sharing this counter releases it. A count
      // that starts at 1 is released by one call.
      if (System.Threading.Interlocked.Decrement(ref asset.RefCount) == 0) {
        // object is not referenced anymore and can be destroyed
        asset.Asset.Disposed(this, Allocator);
      }
    }

    /// <summary>
    /// _beingDisposed is set while visiting so that re-entrant DisposeAsset or add calls do not
    /// change the map being walked. The finally block clears it even if an asset's Disposed throws.
    /// This does not replace the head; callers do that.
    /// </summary>
    private void CheckedDisposeAllAssets() {
      try {
        _beingDisposed = true;
        _head.ByGuid.Visit(static (AssetGuid guid, AssetObjectRefCounter asset, DynamicAssetDB db) => {
          db.CheckedDispose(asset);
        }, this);
      } finally {
        _beingDisposed = false;
      }
    }
    /// <summary>
    /// The wrapped static resource manager.
    /// </summary>
    internal IResourceManager StaticResourceManager { get; set; }

    #endregion

    /// <summary>
    /// This is an immutable snapshot of both indexes. Replacing the whole object at once keeps
    /// ByGuid and PathToGuid consistent for lock-free readers.
    /// </summary>
    private class Head {
      public readonly PersistentMap<AssetGuid, AssetObjectRefCounter> ByGuid;
      public readonly PersistentMap<String, AssetGuid> PathToGuid;

      public Head() : this(
        byGuid: new PersistentMap<AssetGuid, AssetObjectRefCounter>(),
        pathToGuid: new PersistentMap<string, AssetGuid>()) { }

      public Head(PersistentMap<AssetGuid, AssetObjectRefCounter> byGuid, PersistentMap<String, AssetGuid> pathToGuid) {
        ByGuid = byGuid;
        PathToGuid = pathToGuid;
      }
    }

    #region IResourceManager implementation

    AssetObject IResourceManager.GetAsset(AssetGuid guid) {
      if (guid.IsDynamic) {
        return FindAsset(guid);
      }

      return StaticResourceManager?.GetAsset(guid);
    }

    bool IResourceManager.LoadAssetAsync(AssetGuid guid) {
      if (guid.IsDynamic) {
        // always loaded
        return AssetObjectUtils.IsNotNull(FindAsset(guid));
      }

      // With no static manager, a static guid reports false rather than throwing.
      return StaticResourceManager?.LoadAssetAsync(guid) == true;
    }

    AssetGuid IResourceManager.GetAssetGuid(String path) {
      // Dynamic paths take precedence. Only if no dynamic asset has the path is the static manager
      // asked. With no static manager, the result is the default (invalid) guid.
      if (_head.PathToGuid.TryFind(path, out var result)) {
        return result;
      }

      return StaticResourceManager?.GetAssetGuid(path) ?? default;
    }

    Type IResourceManager.GetAssetType(AssetGuid guid) {
      if (guid.IsDynamic) {
        return FindAsset(guid)?.GetType();
      }

      return StaticResourceManager?.GetAssetType(guid);
    }

    bool IResourceManager.FindNextAssetGuid(ref AssetObjectQuery query, out AssetGuid guid) {
      // The enumerator is kept on the query between calls, so repeated calls continue the same
      // walk. It enumerates the head as of the first call, so later changes are not seen.
      var enumerator = (IEnumerator<KeyValuePair<AssetGuid, AssetObjectRefCounter>>)query.ResourceManagerStateObj;
      if (enumerator == null) {
        query.ResourceManagerStateObj = enumerator = _head.ByGuid.GetEnumerator();
      }
      while (enumerator.MoveNext()) {
        var kvp = enumerator.Current;
        // Dynamic assets only ever report the Loaded state, so a query filtering for another state
        // matches none of them.
        if (query.IsMatch(AssetObjectState.Loaded) && query.IsMatch(kvp.Value.Asset)) {
          // dynamic assets are always "loaded"
          // we should only ever matching on the asset type
          guid = kvp.Key;
          return true;
        }
      }

      guid = default;
      return false;
    }

    event AssetObjectDisposingDelegate IResourceManager.AssetObjectDisposing {
      add => throw new NotSupportedException();
      remove => throw new NotSupportedException();
    }

    /// <summary>
    /// The dynamic DB has nothing to load in the background, so updating it is not supported.
    /// </summary>
    void IResourceManager.Update(Boolean inSimulation, in Profiler profiler) =>
      throw new NotSupportedException();

    bool IResourceManager.DisposeAsset(AssetGuid guid) {
      if (guid.IsDynamic) {
        return DisposeAsset(guid);
      }
      return StaticResourceManager?.DisposeAsset(guid) == true;
    }

    #endregion

    /// <summary>
    /// .Net enumerator that travers the asset DB.
    /// </summary>
    public struct AssetEnumerator : IEnumerator<AssetObject> {
      private PersistentMap<AssetGuid, AssetObjectRefCounter>.Enumerator _enumerator;

      internal AssetEnumerator(PersistentMap<AssetGuid, AssetObjectRefCounter> map) {
        Current = null;
        _enumerator = map.GetEnumerator();
      }

      /// <summary>
      /// Move to next asset.
      /// </summary>
      /// <returns>True if it's was possible to progress. False if the enumeration has finished.</returns>
      public Boolean MoveNext() {
        if (_enumerator.MoveNext() == false) {
          return false;
        }
        var current = _enumerator.Current;
        Current = current.Value.Asset;
        return true;
      }

      /// <summary>
      /// Not supported.
      /// </summary>
      public void Reset() =>
        throw new NotSupportedException();

      /// <summary>
      /// Current asset.
      /// </summary>
      public AssetObject Current { get; private set; }

      Object System.Collections.IEnumerator.Current => Current;

      /// <summary>
      /// Finish and dispose the enumerator.
      /// </summary>
      public void Dispose() {
        _enumerator.Dispose();
      }
    }
    /// <summary>
    /// An IEnumerable structure that enables enumerating on the DynamicAssetDB with foreach.
    /// </summary>
    public readonly struct AssetEnumerable : IEnumerable<AssetObject> {

      private readonly DynamicAssetDB _db;

      /// <summary>
      /// Create the enumerator from the DB.
      /// </summary>
      /// <param name="db">The DB to iterate over.</param>
      public AssetEnumerable(DynamicAssetDB db) {
        _db = db;
      }

      IEnumerator<AssetObject> IEnumerable<AssetObject>.GetEnumerator() => GetEnumerator();
      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

      private AssetEnumerator GetEnumerator() {
        // This enumerates whichever head is current when enumeration starts. Later swaps do not
        // affect an enumeration already in progress.
        return new AssetEnumerator(_db._head.ByGuid);
      }

      /// <summary>
      /// Allocates a list and copies over it.
      /// DOES NOT SORT OR FILTER.
      /// Useful to not modify collection while iterating. Ex: pre-calculated filter
      /// </summary>
      public AssetObject[] ToArray() {
        // The count and the enumeration use the same head only if no swap happens between these
        // two reads. A concurrent add in that window could overrun the array.
        var result = new AssetObject[_db._head.ByGuid.Count];
        int index = 0;
        using (var enumerator = GetEnumerator()) {
          while (enumerator.MoveNext()) {
            result[index++] = enumerator.Current;
          }
        }
        return result;
      }

    }
  }
}
namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum;
  using Quantum.Profiling;
  using Quantum.Core;
  using Quantum.Inspector;
  using Quantum.Collections;
  public static class IResourceManagerExtensions {
    public static AssetObject GetAsset<TResourceManager>(this TResourceManager resourceManager, AssetRef assetRef) where TResourceManager : IResourceManager {
      return resourceManager.GetAsset(assetRef.Id);
    }
    public static Boolean TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, AssetGuid assetGuid, out T result) where TResourceManager : IResourceManager where T : AssetObject {
      return TryGetAsset<TResourceManager, T>(resourceManager, new AssetRef(assetGuid), out result);
    }
    public static Boolean TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, AssetRef assetRef, out T result) where TResourceManager : IResourceManager where T : AssetObject {
      AssetGuid assetGuid = assetRef.Id;
      var asset = resourceManager.GetAsset(assetGuid);
      if (asset is T t) {
        result = t;
        return true;
      }
      result = default;
      return false;
    }
    public static Boolean TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, AssetRef<T> assetRef, out T result) where TResourceManager : IResourceManager where T : AssetObject {
      var asset = resourceManager.GetAsset(assetRef.Id);
      if (asset is T t) {
        result = t;
        return true;
      }
      result = default;
      return false;
    }
    public static Boolean TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, string assetPath, out T result) where TResourceManager : IResourceManager where T : AssetObject {
      var asset = resourceManager.GetAsset(assetPath);
      if (asset is T t) {
        result = t;
        return true;
      }
      result = default;
      return false;
    }
    public static bool DisposeAsset<TResourceManager>(this TResourceManager resourceManager, string assetPath) where TResourceManager : IResourceManager {
      var assetGuid = resourceManager.GetAssetGuid(assetPath);
      // An invalid guid means no manager knows the path, so the lookup stops here instead of
      // passing an invalid guid on.
      if (!assetGuid.IsValid) {
        return false;
      }
      return resourceManager.DisposeAsset(assetGuid);
    }
    public static AssetObject GetAsset<TResourceManager>(this TResourceManager resourceManager, string assetPath) where TResourceManager : IResourceManager {
      var assetGuid = resourceManager.GetAssetGuid(assetPath);
      if (!assetGuid.IsValid) {
        return null;
      }
      return resourceManager.GetAsset(assetGuid);
    }
    public static Boolean LoadAssetAsync<TResourceManager>(this TResourceManager resourceManager, string assetPath) where TResourceManager : IResourceManager {
      var assetGuid = resourceManager.GetAssetGuid(assetPath);
      if (!assetGuid.IsValid) {
        return false;
      }
      return resourceManager.LoadAssetAsync(assetGuid);
    }
    public static AssetGuid FindAssetGuid<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query) where TResourceManager : IResourceManager {
      try {
        // The query is disposed in every case, including when the search throws, because it may
        // hold enumerator state from FindNextAssetGuid.
        if (resourceManager.FindNextAssetGuid(ref query, out var assetGuid)) {
          return assetGuid;
        }
        return default;
      } finally {
        query.Dispose();
      }
    }
    public static void FindAssetGuids<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query, System.Collections.Generic.List<AssetGuid> result) where TResourceManager : IResourceManager {
      try {
        while (resourceManager.FindNextAssetGuid(ref query, out var assetGuid)) {
          result.Add(assetGuid);
        }
      } finally {
        query.Dispose();
      }
    }
    public static System.Collections.Generic.List<AssetGuid> FindAssetGuids<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query) where TResourceManager : IResourceManager {
      var result = new System.Collections.Generic.List<AssetGuid>();
      resourceManager.FindAssetGuids(query, result);
      return result;
    }
    public static System.Collections.Generic.List<AssetObject> GetAssets<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query) where TResourceManager : IResourceManager {
      var result = new System.Collections.Generic.List<AssetObject>();
      resourceManager.GetAssets(query, result);
      return result;
    }
    public static void GetAssets<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query, System.Collections.Generic.List<AssetObject> result) where TResourceManager : IResourceManager {
      try {
        while (resourceManager.FindNextAssetGuid(ref query, out var assetGuid)) {
          result.Add(resourceManager.GetAsset(assetGuid));
        }
      } finally {
        query.Dispose();
      }
    }
    public static System.Collections.Generic.List<AssetObject> LoadAllAssets<TResourceManager>(this TResourceManager resourceManager) where TResourceManager : IResourceManager {
      var result = new System.Collections.Generic.List<AssetObject>();
      resourceManager.GetAssets(default, result);
      return result;
    }
    public static System.Collections.Generic.List<AssetObject> GetAllLoadedAssets<TResourceManager>(this TResourceManager resourceManager) where TResourceManager : IResourceManager {
      var result = new System.Collections.Generic.List<AssetObject>();
      // Matches only assets in the loaded state. The default query used by LoadAllAssets places no
      // such restriction.
      resourceManager.GetAssets(new AssetObjectQuery(null, true), result);
      return result;
    }

    [Obsolete]
    public static System.Collections.Generic.List<AssetObject> LoadAllAssets(this IResourceManager resourceManager, Boolean mainThread) {
      return resourceManager.LoadAllAssets();
    }
    [Obsolete]
    public static AssetObject GetAsset(this IResourceManager resourceManager, AssetGuid assetGuid, Boolean mainThread) {
      return resourceManager.GetAsset(assetGuid);
    }
    [Obsolete]
    public static AssetObject GetAsset(this IResourceManager resourceManager, string assetPath, Boolean mainThread) {
      return resourceManager.GetAsset(assetPath);
    }
    [Obsolete]
    public static Boolean LoadAssetAsync(this IResourceManager resourceManager, AssetGuid assetGuid, Boolean mainThread) {
      return resourceManager.LoadAssetAsync(assetGuid);
    }

  }
}
