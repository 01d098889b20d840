namespace Quantum {
  using Quantum.Core;
  using Quantum.Physics3D;

  /// <summary>
  /// Lets the caller of a 3D character controller move see its contacts: triggers are reported,
  /// and a collision is ignored when OnCharacterCollision3D returns false.
  /// </summary>
  public interface IKCCCallbacks3D {
    bool OnCharacterCollision3D(FrameBase f, EntityRef character, Hit3D hit);
    void OnCharacterTrigger3D(FrameBase f, EntityRef character, Hit3D hit);
  }
}
