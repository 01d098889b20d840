namespace Quantum.Core {
  /// <summary>
  /// Receives the 2D physics collision and trigger events of a physics step.
  /// </summary>
  public interface ICollisionCallbacks2D {
    void OnTriggerEnter2D(FrameBase f, TriggerInfo2D info);
    void OnTrigger2D(FrameBase f, TriggerInfo2D info);
    void OnTriggerExit2D(FrameBase f, ExitInfo2D info);
    void OnCollisionEnter2D(FrameBase f, CollisionInfo2D info);
    void OnCollision2D(FrameBase f, CollisionInfo2D info);
    void OnCollisionExit2D(FrameBase f, ExitInfo2D info);
  }
}
