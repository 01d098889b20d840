/*
 * Builds 2D and 3D character controller components from data set in the editor. Each prototype
 * holds a reference to a config asset. Materializing resolves that reference through the frame and
 * passes the config to the component's Init. AddToEntity starts from a default component, fills
 * it, then sets it on the entity.
 */
namespace Quantum.Prototypes {
  using Quantum.Core;
  using Photon.Deterministic;
  using System.Runtime.CompilerServices;
  using System;
  using static Quantum.CustomViewAttribute;
  
  [Serializable][PrototypeAttribute(typeof(CharacterController2D))]
  public class CharacterController2DPrototype : ComponentPrototype<CharacterController2D> {
    /// <summary>
    /// Resolved only at materialization time through FindAsset, so the asset has to be available in
    /// that frame.
    /// </summary>
    public AssetRef<CharacterController2DConfig> Config;
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var c = default(CharacterController2D);
      Materialize(f, ref c, in context);
      // True only when Set reports a newly added component, so an entity that already has one
      // yields false.
      return f.Set(entity, c) == SetResult.ComponentAdded;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref CharacterController2D component) {
      // The context is not read when filling this component, so passing a default context changes
      // nothing.
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref CharacterController2D result, in PrototypeMaterializationContext context) {
      result.Init(frame, frame.FindAsset<CharacterController2DConfig>(Config));
    }
  }
  
  [Serializable][PrototypeAttribute(typeof(CharacterController3D))]
  public class CharacterController3DPrototype : ComponentPrototype<CharacterController3D> {
    /// <summary>
    /// Like the 2D case, the config is looked up through the frame and handed to Init.
    /// </summary>
    public AssetRef<CharacterController3DConfig> Config;
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var c = default(CharacterController3D);
      Materialize(f, ref c, in context);
      return f.Set(entity, c) == SetResult.ComponentAdded;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Materialize(FrameBase frame, ref CharacterController3D component) {
      Materialize(frame, ref component, default(PrototypeMaterializationContext));
    }
    public void Materialize(FrameBase frame, ref CharacterController3D result, in PrototypeMaterializationContext context) {
      result.Init(frame, frame.FindAsset<CharacterController3DConfig>(Config));
    }
  }
}
