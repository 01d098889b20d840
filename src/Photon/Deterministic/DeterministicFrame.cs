namespace Photon.Deterministic {
  /// <summary>
  /// The session's view of a simulation frame: its number, whether its inputs are final, and each
  /// player's raw input. The game's frame derives from it and adds its state through the virtual
  /// hooks.
  /// </summary>
  public abstract unsafe class DeterministicFrame {
    readonly int _playerCount;
    readonly int _inputSize;
    // Each player's input (_inputSize bytes), then one flags byte per player.
    byte* _inputs;

    public int Number { get; set; }

    /// <summary>
    /// True when every input of this frame is confirmed; such a frame is never rolled back.
    /// </summary>
    public bool IsVerified { get; set; }

    public bool IsPredicted => !IsVerified;

    public int PlayerCount => _playerCount;

    protected DeterministicFrame(int playerCount, int inputSize, Native.Allocator allocator) {
      _playerCount = playerCount;
      _inputSize = inputSize;
      _inputs = (byte*)allocator.AllocAndClear(playerCount * (inputSize + 1));
    }

    /// <summary>
    /// Releases the frame's unmanaged memory; the game's frame ends by calling
    /// <see cref="Free(Native.Allocator)"/>.
    /// </summary>
    public abstract void Free();

    protected void Free(Native.Allocator allocator) {
      allocator.Free(_inputs);
      _inputs = null;
    }

    /// <summary>
    /// The input bytes of <paramref name="player"/> (0 based) in this frame.
    /// </summary>
    public byte* GetRawInput(int player) {
      return _inputs + player * _inputSize;
    }

    public DeterministicInputFlags GetRawInputFlags(int player) {
      return (DeterministicInputFlags)_inputs[_playerCount * _inputSize + player];
    }

    /// <summary>
    /// Stores a player's input for this frame; null <paramref name="data"/> clears it.
    /// </summary>
    public void SetRawInput(int player, DeterministicInputFlags flags, byte* data) {
      if (data == null) {
        Native.Utils.Clear(GetRawInput(player), _inputSize);
      } else {
        Native.Utils.Copy(GetRawInput(player), data, _inputSize);
      }
      _inputs[_playerCount * _inputSize + player] = (byte)flags;
    }

    /// <summary>
    /// Streams the number and every player's input and flags; the game's frame adds its state.
    /// </summary>
    public virtual void Serialize(IDeterministicFrameSerializer serializer) {
      var number = Number;
      serializer.Stream.Serialize(ref number);
      Number = number;
      serializer.Stream.SerializeBuffer(_inputs, _playerCount * (_inputSize + 1));
    }
  }
}
