namespace Quantum.Physics3D {
  using Quantum.Core;

  /// <summary>
  /// A prototype config that builds a <see cref="Joint3D"/>.
  /// </summary>
  public interface IJointConfig3D {
    Joint3D CreateJoint(FrameBase f);
  }
}
