namespace Quantum {
  using Quantum.Core;
  using Quantum.Physics2D;

  /// <summary>
  /// Lets the caller of a 2D character controller move see its contacts: triggers are reported,
  /// and a collision is ignored when OnCharacterCollision2D returns false.
  /// </summary>
  public interface IKCCCallbacks2D {
    bool OnCharacterCollision2D(FrameBase f, EntityRef character, Hit hit);
    void OnCharacterTrigger2D(FrameBase f, EntityRef character, Hit hit);
  }
}
