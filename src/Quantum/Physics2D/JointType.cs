namespace Quantum.Physics2D {
  /// <summary>
  /// Kind of a 2D <see cref="Joint"/>; two bytes, as the joint stores it at offset 4.
  /// </summary>
  public enum JointType : short {
    None,
    DistanceJoint,
    SpringJoint,
    HingeJoint,
  }
}
