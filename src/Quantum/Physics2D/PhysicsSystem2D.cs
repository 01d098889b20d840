namespace Quantum.Physics2D.Systems {
  using Quantum;

  /// <summary>
  /// Steps the frame's 2D physics by its delta time every tick, through the engine's task system;
  /// the frame raises the step's collision and trigger callbacks as signals.
  /// </summary>
  public class PhysicsSystem2D : SystemMainThread {
    /// <summary>
    /// Loads the frame's map into the physics scene.
    /// </summary>
    public override void OnInit(Frame f) {
      f.Physics2D.Init();
    }

    public override void Update(Frame f) {
      var tasks = f.Context.TaskContext;
      tasks.BeginFrame(f);
      f.Physics2D.Update(f, f.DeltaTime, tasks.AddRootTask());
      tasks.EndFrame();
    }
  }
}
