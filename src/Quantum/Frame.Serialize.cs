namespace Quantum {
  using Photon.Deterministic;

  public unsafe partial class Frame {
    /// <summary>
    /// The engine's state (<see cref="Core.FrameBase.Serialize"/>), then the globals as their bytes.
    /// Their heap parts (the frame's meta data and the physics states) are left out here, as the
    /// engine's part streams them; reading keeps this frame's own and follows the map.
    /// </summary>
    public override void Serialize(IDeterministicFrameSerializer serializer) {
      base.Serialize(serializer);
      var globals = *_globals;
      globals.FrameMetaData = default;
      globals.PhysicsState2D = default;
      globals.PhysicsState3D = default;
      serializer.Stream.SerializeBuffer((byte*)&globals, sizeof(_globals_));
      if (serializer.Reading) {
        globals.FrameMetaData = _globals->FrameMetaData;
        globals.PhysicsState2D = _globals->PhysicsState2D;
        globals.PhysicsState3D = _globals->PhysicsState3D;
        *_globals = globals;
        _map = globals.Map.IsValid ? FindAsset(globals.Map) : null;
      }
    }
  }
}
