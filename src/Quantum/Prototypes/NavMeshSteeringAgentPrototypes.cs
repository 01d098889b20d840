/*
 * Lets a steering agent prototype override max speed and acceleration. PostMaterialize writes each
 * value only when its flag is set, otherwise leaving what the component already holds.
 */
namespace Quantum.Prototypes {
  using Quantum.Core;
  using Photon.Deterministic;
  using System;
  using static Quantum.CustomViewAttribute;

  [Serializable]
  [PrototypeAttribute(typeof(NavMeshSteeringAgent))]
  public partial class NavMeshSteeringAgentPrototype : ComponentPrototype<NavMeshSteeringAgent> {
    public Boolean OverrideMaxSpeed;
    public Boolean OverrideAcceleration;
    public FP MaxSpeed;
    public FP Acceleration;

    void PostMaterialize(FrameBase frame, ref NavMeshSteeringAgent result) {
      if (OverrideMaxSpeed) {
        result.MaxSpeed = MaxSpeed;
      }
      if (OverrideAcceleration) {
        result.Acceleration = Acceleration;
      }
    }
  }
}
