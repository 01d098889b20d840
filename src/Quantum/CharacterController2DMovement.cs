namespace Quantum {
  using Photon.Deterministic;

  /// <summary>
  /// The result of a 2D character controller's contact scan, which its steering and Move use.
  /// </summary>
  public struct CharacterController2DMovement {
    public CharacterMovementType Type;
    public bool Grounded;
    public int Contacts;
    public FP Penetration;
    public FPVector2 Tangent;
    public FPVector2 SlopeTangent;
    public FPVector2 GroundNormal;
    public FPVector2 NearestNormal;
    public FPVector2 Correction;
    public FPVector2 AvgNormal;
  }
}
