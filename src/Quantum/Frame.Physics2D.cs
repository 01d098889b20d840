namespace Quantum {
  using Quantum.Core;

  /// <summary>
  /// The frame receives the 2D physics step's callbacks and raises them as the game's signals.
  /// The game declares no signal for a contact that goes on, so those callbacks raise nothing.
  /// </summary>
  public unsafe partial class Frame : ICollisionCallbacks2D {
    void ICollisionCallbacks2D.OnCollisionEnter2D(FrameBase f, CollisionInfo2D info) => Signals.OnCollisionEnter2D(info);
    void ICollisionCallbacks2D.OnCollisionExit2D(FrameBase f, ExitInfo2D info) => Signals.OnCollisionExit2D(info);
    void ICollisionCallbacks2D.OnTriggerEnter2D(FrameBase f, TriggerInfo2D info) => Signals.OnTriggerEnter2D(info);
    void ICollisionCallbacks2D.OnTriggerExit2D(FrameBase f, ExitInfo2D info) => Signals.OnTriggerExit2D(info);
    void ICollisionCallbacks2D.OnCollision2D(FrameBase f, CollisionInfo2D info) { }
    void ICollisionCallbacks2D.OnTrigger2D(FrameBase f, TriggerInfo2D info) { }
  }
}
