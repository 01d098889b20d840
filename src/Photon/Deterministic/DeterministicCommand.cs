namespace Photon.Deterministic {
  using System;

  /// <summary>
  /// A command a player sends into the simulation outside the regular input. The same Serialize
  /// call writes it and reads it back, as the stream's mode says.
  /// </summary>
  public abstract class DeterministicCommand : IDisposable {
    /// <summary>
    /// Commands holding other commands override this to stream them with
    /// <paramref name="cmdSerializer"/>.
    /// </summary>
    public virtual void Serialize(BitStream stream, DeterministicCommandSerializer cmdSerializer) {
      Serialize(stream);
    }

    public abstract void Serialize(BitStream stream);

    /// <summary>
    /// The base holds nothing to release; commands that own resources override this.
    /// </summary>
    public virtual void Dispose() {
    }
  }
}
