/*
 * Culling tasks. Each walks every entity holding a transform and culls the entities whose position
 * lies outside the context's prediction area.
 */
using Quantum.Task;

namespace Quantum.Core {
  public unsafe abstract partial class FrameBase {
    public partial class Culling {
      static void Task_CullTransform2D(FrameThreadSafe frame, int start, int count, void* arg) {
        FrameBase f = frame;
        // The block iterator skips entities that are gone or whose Transform2D is pending removal.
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
