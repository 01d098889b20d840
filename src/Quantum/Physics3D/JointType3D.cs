namespace Quantum.Physics3D {
  /// <summary>
  /// Kind of a <see cref="Joint3D"/>; two bytes, as the joint stores it at offset 4.
  /// </summary>
  public enum JointType3D : short {
    None,
    DistanceJoint,
    SpringJoint,
    HingeJoint,
  }
}
