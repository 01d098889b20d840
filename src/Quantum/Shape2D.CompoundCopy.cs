namespace Quantum {
  public partial struct Shape2D {
    public partial struct CompoundShape2D {
      /// <summary>
      /// Adds the child shapes of another compound to this one; nested compounds are copied into
      /// new persistent compounds, so nothing shares the other compound's storage.
      /// </summary>
      public unsafe void CopyFrom(Core.FrameBase f, ref Shape2D compound) {
        if (compound.Compound.GetShapes(f, out var shapes, out var count) == false) {
          return;
        }
        ReserveCapacity(f, _count + count);
        for (int i = 0; i < count; i++) {
          var child = shapes[i];
          if (child._type == Shape2DType.Compound) {
            var copy = CreatePersistentCompound();
            copy.UserTag = child.UserTag;
            copy.Compound.CopyFrom(f, ref child);
            AddShape(f, ref copy);
          } else {
            AddShape(f, ref child);
          }
        }
      }
    }
  }
}
