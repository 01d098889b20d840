/*
 * Builds a View component by copying an entity view asset reference. AddToEntity fills a default
 * View and returns true only when the component was newly added.
 */
namespace Quantum.Prototypes {
  using Quantum.Core;
  using Photon.Deterministic;
  using System.Runtime.CompilerServices;
  using System;
  using static Quantum.CustomViewAttribute;
  
  [Serializable]
  [PrototypeAttribute(typeof(View))]
  public class ViewPrototype : ComponentPrototype<View> {
    public AssetRef<EntityView> Current;
    
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var c = default(View);
      Materialize(f, ref c, in context);
      return f.Set(entity, c) == SetResult.ComponentAdded;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref View component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    
    public void Materialize(FrameBase frame, ref View result, in PrototypeMaterializationContext context) {
      // Only the reference is copied. No asset lookup happens here, so a reference that cannot be
      // resolved is not detected at this point.
      result.Current = Current;
    }
  }
}
