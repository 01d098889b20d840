namespace Quantum.Core {
  /// <summary>
  /// Receives the 3D physics collision and trigger events of a physics step.
  /// </summary>
  public interface ICollisionCallbacks3D {
    void OnTriggerEnter3D(FrameBase f, TriggerInfo3D info);
    void OnTrigger3D(FrameBase f, TriggerInfo3D info);
    void OnTriggerExit3D(FrameBase f, ExitInfo3D info);
    void OnCollisionEnter3D(FrameBase f, CollisionInfo3D info);
    void OnCollision3D(FrameBase f, CollisionInfo3D info);
    void OnCollisionExit3D(FrameBase f, ExitInfo3D info);
  }
}
