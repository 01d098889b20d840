namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The frame's globals (<see cref="Frame.Global"/>): the engine's <see cref="GlobalsCore"/> fields
  /// at their offsets, then the players' connection state and inputs. It lives in one block copied
  /// with the frame, so all of it rolls back with the frame.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct _globals_ {
    public const Int32 SIZE        = 760;
    public const Int32 ALIGNMENT   = 8;
    public const Int32 MAX_PLAYERS = 2;
    [FieldOffset(0)]
    public AssetRef<Map> Map;
    [FieldOffset(8)]
    public FP DeltaTime;
    [FieldOffset(16)]
    public NavMeshRegionMask NavMeshRegions;
    [FieldOffset(80)]
    public PhysicsEngineState PhysicsState2D;
    [FieldOffset(96)]
    public PhysicsEngineState PhysicsState3D;
    [FieldOffset(112)]
    public RNGSession RngSession;
    [FieldOffset(128)]
    public FrameMetaData FrameMetaData;
    [FieldOffset(176)]
    public BitSet1024 Systems;
    [FieldOffset(304)]
    public PhysicsSceneSettings PhysicsSettings;
    [FieldOffset(600)]
    public Int32 PlayerConnectedCount;
    /// <summary>
    /// One bit per player whose client sends input, as last seen by the PlayerConnectedSystem.
    /// </summary>
    [FieldOffset(608)]
    public Int32 PlayerConnectedMask;
    /// <summary>
    /// The frame number the players' inputs were last taken from the raw input at.
    /// </summary>
    [FieldOffset(612)]
    public Int32 InputNumber;
    /// <summary>
    /// MAX_PLAYERS inputs of Input.SIZE bytes, with their press history.
    /// </summary>
    [FieldOffset(616)]
    public fixed Byte Inputs[MAX_PLAYERS * Input.SIZE];
  }
}
