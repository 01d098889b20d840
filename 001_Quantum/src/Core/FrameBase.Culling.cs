using Quantum.Task;

namespace Quantum.Core {
  public unsafe abstract partial class FrameBase {
    public partial class Culling {
      /// <summary>
      /// Adds the prediction culling tasks of a predicted frame after <paramref name="dependency"/>:
      /// every entity whose Transform2D or Transform3D lies outside the context's prediction area
      /// is culled. The two tasks run one after the other, as both write the frame's culled bits.
      /// Verified frames are not culled, so dependency is returned unchanged.
      /// </summary>
      public TaskHandle Schedule(FrameBase frame, TaskHandle dependency) {
        if (frame.IsVerified) {
          return dependency;
        }
        var tasks  = frame.Context.TaskContext;
        var cull2D = tasks.AddSingletonTask(_cull2DTask, _data, dependency);
        return tasks.AddSingletonTask(_cull3DTask, _data, cull2D);
      }

      static void Task_CullTransform2D(FrameThreadSafe frame, int start, int count, void* arg) {
        FrameBase f = frame;
        foreach (var pair in f.GetComponentBlockIterator<Transform2D>()) {
          if (!f.Context.InPredictionArea(f, pair.Component->Position)) {
            f.Cull(pair.Entity);
          }
        }
      }

      static void Task_CullTransform3D(FrameThreadSafe frame, int start, int count, void* arg) {
        FrameBase f = frame;
        foreach (var pair in f.GetComponentBlockIterator<Transform3D>()) {
          if (!f.Context.InPredictionArea(f, pair.Component->Position)) {
            f.Cull(pair.Entity);
          }
        }
      }
    }
  }
}
