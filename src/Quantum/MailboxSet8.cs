using Photon.Deterministic;
using static Photon.Deterministic.Native;

namespace Quantum {
  /// <summary>
  /// contains byte values which represent a key used to check if this value has already been checked towards something
  /// </summary>
  public class MailboxSet8 {
    /// <summary>
    /// Each slot counts as visited when it equals the current key. Bumping the key invalidates
    /// every slot at once without clearing memory.
    /// </summary>
    private byte _key;
    private unsafe byte* _set;
    
    private int _capacity;
    public int Capacity => _capacity;
    
    public unsafe MailboxSet8(int capacity, Native.Allocator allocator) {
      _capacity = capacity;
      _set = (byte*)allocator.AllocAndClear(_capacity);
      // Key 0 matches the freshly cleared slots, so StartSearch must be called before the first
      // check.
      _key = 0;
    }

    /// <summary>
    /// explicitly deallocates the memory used within the object
    /// </summary>
    /// <param name="allocator"></param>
    public unsafe void Dispose(Native.Allocator allocator) {
      if (_set != null) {
        var ptr = _set;
        _set = null;
        allocator.Free(ptr);
      }
    }

    /// <summary>
    /// assigns a new capacity to the MailBoxSet, setting the capacity to 0 will allow you to use the same memory pool for multiple set objects
    /// </summary>
    /// <param name="capacity"></param>
    /// <param name="allocator"></param>
    public unsafe void SetCapacity(int capacity, Native.Allocator allocator) {
      // Reallocation drops all marks, but _key is kept. That is fine because the new memory is
      // zeroed and the key is never 0 after a StartSearch.
      if (_capacity != capacity) {
        if (_set != null) {
          allocator.Free(_set);
        }

        _capacity = capacity;
        _set = (byte*)allocator.AllocAndClear(_capacity);
      }
    }

    /// <summary>
    /// starts a search operation, increments the key if valid or fully wraps around
    /// </summary>
    public unsafe void StartSearch() {
      // After 255 searches the key would wrap to 0 and match stale slots, so the buffer is zeroed
      // and counting restarts at 1.
      if (_key == byte.MaxValue) {
        Utils.Clear(_set, _capacity);
        _key = 1;
      }
      else {
        _key++;
      }
    }

    /// <summary>
    /// if the index already has a value set to its key then we return true for already checked
    /// </summary>
    /// <param name="index">index to check for this search key</param>
    /// <returns>true if already checked this key, false if this key is not yet checked</returns>
    public bool AlreadyChecked(int index) {
      return !ShouldCheck(index);
    }

    /// <summary>
    /// if the index already has a value set to its key then we return false for already checked
    /// </summary>
    /// <param name="index">index to check for this search key</param>
    /// <returns>false if already checked this key, true if this key is not yet checked</returns>
    public unsafe bool ShouldCheck(int index) {
      // There is no bounds check. The index must lie in 0..Capacity-1, and the first call for an
      // index in a search marks it.
      if (_set[index] != _key) {
        _set[index] = _key;
        return true;
      }
      return false;
    }
  }
}
