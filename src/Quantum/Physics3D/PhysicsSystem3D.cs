namespace Quantum.Physics3D.Systems {
  using Quantum.Core;

  /// <summary>
  /// The 3D physics step: loads the map's static colliders when the game starts, then every tick
  /// steps the frame's 3D physics by the frame's delta time and raises the step's collision and
  /// trigger callbacks as the 3D physics signals on the systems enabled in hierarchy.
  /// </summary>
  public class PhysicsSystem3D : SystemMainThread, ICollisionCallbacks3D {
    public override void OnInit(Frame f) {
      f.Physics3D.Init();
    }

    public override void Update(Frame f) {
      var tasks = f.Context.TaskContext;
      tasks.BeginFrame(f);
      f.Physics3D.Update(this, f.DeltaTime, tasks.AddRootTask());
      tasks.EndFrame();
    }

    void ICollisionCallbacks3D.OnCollision3D(FrameBase f, CollisionInfo3D info) {
      var frame = (Frame)f;
      foreach (var s in frame.SignalSystems<ISignalOnCollision3D>()) {
        if (frame.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnCollision3D(frame, info);
      }
    }

    void ICollisionCallbacks3D.OnCollisionEnter3D(FrameBase f, CollisionInfo3D info) {
      var frame = (Frame)f;
      foreach (var s in frame.SignalSystems<ISignalOnCollisionEnter3D>()) {
        if (frame.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnCollisionEnter3D(frame, info);
      }
    }

    void ICollisionCallbacks3D.OnCollisionExit3D(FrameBase f, ExitInfo3D info) {
      var frame = (Frame)f;
      foreach (var s in frame.SignalSystems<ISignalOnCollisionExit3D>()) {
        if (frame.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnCollisionExit3D(frame, info);
      }
    }

    void ICollisionCallbacks3D.OnTrigger3D(FrameBase f, TriggerInfo3D info) {
      var frame = (Frame)f;
      foreach (var s in frame.SignalSystems<ISignalOnTrigger3D>()) {
        if (frame.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnTrigger3D(frame, info);
      }
    }

    void ICollisionCallbacks3D.OnTriggerEnter3D(FrameBase f, TriggerInfo3D info) {
      var frame = (Frame)f;
      foreach (var s in frame.SignalSystems<ISignalOnTriggerEnter3D>()) {
        if (frame.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnTriggerEnter3D(frame, info);
      }
    }

    void ICollisionCallbacks3D.OnTriggerExit3D(FrameBase f, ExitInfo3D info) {
      var frame = (Frame)f;
      foreach (var s in frame.SignalSystems<ISignalOnTriggerExit3D>()) {
        if (frame.SystemIsEnabledInHierarchy((SystemBase)s)) s.OnTriggerExit3D(frame, info);
      }
    }
  }
}
