namespace Quantum.Physics2D {
  using Quantum.Core;

  /// <summary>
  /// A prototype config that builds a 2D <see cref="Joint"/>.
  /// </summary>
  public interface IJointConfig {
    Joint CreateJoint(FrameBase f);
  }
}
