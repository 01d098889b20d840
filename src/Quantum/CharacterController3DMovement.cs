namespace Quantum {
  using Photon.Deterministic;

  /// <summary>
  /// The result of a 3D character controller's contact scan, which its steering and Move use.
  /// </summary>
  public struct CharacterController3DMovement {
    public CharacterMovementType Type;
    public bool Grounded;
    public int Contacts;
    public FP Penetration;
    public FPVector3 Tangent;
    public FPVector3 SlopeTangent;
    public FPVector3 GroundNormal;
    public FPVector3 NearestNormal;
    public FPVector3 Correction;
    public FPVector3 AvgNormal;
  }
}
