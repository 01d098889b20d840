namespace Photon.Deterministic {
  /// <summary>
  /// What a <see cref="DeterministicFrame"/> needs of a serializer: the direction and the stream.
  /// </summary>
  public interface IDeterministicFrameSerializer {
    bool Writing { get; }
    bool Reading { get; }
    IBitStream Stream { get; }
  }
}
