namespace Quantum.Physics3D {
  using Photon.Deterministic;

  unsafe partial struct HingeJointConstraint {
    /// <summary>
    /// Prepares the hinge for a step: the joint axis in world space (turned with A) and the
    /// connected axis (turned with B, or fixed in the world), two directions across the connected
    /// axis crossed with the hinge axis (the axis alignment rows), the inverse effective masses of
    /// the anchor point (3x3) and of the alignment (2x2), the inertia about the axis for motor and
    /// limits, the motor's impulse budget and the angular velocity bounds that keep the relative
    /// angle inside the limits.
    /// </summary>
    public void InitConstraint(ConstraintData* cst, HingeJointConstraint* hingeCst, FP dt) {
      var joint = (Joint3D*)JointConstraint.JointAdr;
      var hinge = &joint->HingeJoint;
      var entryA = (Entry3D*)JointConstraint.EntryAdrA;
      var entryB = (Entry3D*)JointConstraint.EntryAdrB;
      var transformB = (Transform3D*)JointConstraint.TransformAdrB;
      var useB = entryB != null && entryB->HasDynamicBody;
      var rotationA = entryA->Transform3D->Rotation;
      var rotationB = transformB != null ? transformB->Rotation : FPQuaternion.Identity;

      HingeAxisWorld = rotationA * hinge->Axis;
      ConnectedAxisWorld = rotationB * (FPVector3)hinge->_connectedAxisRawInt;
      var ortho1 = GetOrthogonalAxisNormalized(ConnectedAxisWorld);
      var ortho2 = FPVector3.Cross(ConnectedAxisWorld, ortho1);
      ConnectedOrthoCrossHinge1 = FPVector3.Cross(ortho1, HingeAxisWorld);
      ConnectedOrthoCrossHinge2 = FPVector3.Cross(ortho2, HingeAxisWorld);

      var massA = entryA->HasDynamicBody ? entryA->Body3D->MassInverse : FP._0;
      var inertiaA = entryA->HasDynamicBody ? entryA->WorldInertiaTensorInverse : FPMatrix3x3.Zero;
      var massB = useB ? entryB->Body3D->MassInverse : FP._0;
      var inertiaB = useB ? entryB->WorldInertiaTensorInverse : FPMatrix3x3.Zero;

      // Column j of K: the change of the anchors' relative velocity for a unit impulse along axis j.
      var k0 = PointResponse(FPVector3.Right, massA + massB, inertiaA, JointConstraint.Ra, inertiaB, JointConstraint.Rb);
      var k1 = PointResponse(FPVector3.Up, massA + massB, inertiaA, JointConstraint.Ra, inertiaB, JointConstraint.Rb);
      var k2 = PointResponse(FPVector3.Forward, massA + massB, inertiaA, JointConstraint.Ra, inertiaB, JointConstraint.Rb);
      var k = new FPMatrix3x3 { M00 = k0.X, M10 = k0.Y, M20 = k0.Z, M01 = k1.X, M11 = k1.Y, M21 = k1.Z, M02 = k2.X, M12 = k2.Y, M22 = k2.Z };
      ComputeTranslationJacobianInverse(ref k, out JacobianTranslation);

      var u1 = inertiaA * ConnectedOrthoCrossHinge1 + inertiaB * ConnectedOrthoCrossHinge1;
      var u2 = inertiaA * ConnectedOrthoCrossHinge2 + inertiaB * ConnectedOrthoCrossHinge2;
      var rotation = new FPMatrix2x2 {
        M00 = FPVector3.Dot(ConnectedOrthoCrossHinge1, u1), M01 = FPVector3.Dot(ConnectedOrthoCrossHinge1, u2),
        M10 = FPVector3.Dot(ConnectedOrthoCrossHinge2, u1), M11 = FPVector3.Dot(ConnectedOrthoCrossHinge2, u2)
      };
      ComputeRotationJacobianInverse(ref rotation, out JacobianRotation);

      var axisInertia = FPVector3.Dot(HingeAxisWorld, inertiaA * HingeAxisWorld + inertiaB * HingeAxisWorld);
      ActiveInertiaInv = axisInertia.RawValue == 0 ? FP._0 : FP._1 / axisInertia;

      SolveMotor = hinge->UseMotor ? 1 : 0;
      MaxMotorImpulse = hinge->MaxMotorTorque * dt;
      AccMotorImpulse = FP._0;

      SolveAngleLimits = hinge->UseAngleLimits ? 1 : 0;
      if (SolveAngleLimits != 0) {
        var angle = ComputeCurrentHingeRelAngle(hinge, rotationA, rotationB);
        // Inside the limits the bounds only stop the angle from passing them within the step.
        LowerAngVelBounds = FPMath.Min(FP._0, (hinge->LowerLimitRad - angle) / dt);
        UpperAngVelBounds = FPMath.Max(FP._0, (hinge->UpperLimitRad - angle) / dt);
      }
    }

    static FPVector3 PointResponse(FPVector3 axis, FP mass, FPMatrix3x3 inertiaA, FPVector3 ra, FPMatrix3x3 inertiaB, FPVector3 rb) {
      return axis * mass + FPVector3.Cross(inertiaA * FPVector3.Cross(ra, axis), ra) + FPVector3.Cross(inertiaB * FPVector3.Cross(rb, axis), rb);
    }

    /// <summary>
    /// Pulls the two anchor points together: the position impulse that closes their current gap,
    /// through the point's inverse effective mass from the step's start.
    /// </summary>
    public void SolvePositionConstraint(ConstraintData* cst, HingeJointConstraint* hingeCst) {
      var joint = (Joint3D*)JointConstraint.JointAdr;
      var entryA = (Entry3D*)JointConstraint.EntryAdrA;
      var entryB = (Entry3D*)JointConstraint.EntryAdrB;
      var transformA = entryA->Transform3D;
      var transformB = (Transform3D*)JointConstraint.TransformAdrB;
      var armA = transformA->Rotation * joint->Anchor;
      var anchorB = transformB != null ? transformB->Position + transformB->Rotation * joint->ConnectedAnchor : joint->ConnectedAnchor;
      var error = anchorB - (transformA->Position + armA);
      if (error.SqrMagnitude.RawValue == 0) {
        cst->WasSolved = true;
        return;
      }
      cst->WasSolved = false;
      var impulse = JacobianTranslation * -error;
      cst->ImpulsesA.Linear = -impulse;
      cst->ImpulsesA.Angular = FPVector3.Cross(armA - entryA->RotatedCenterOfMass, -impulse);
      if (entryB != null && entryB->HasDynamicBody) {
        cst->ImpulsesB.Linear = impulse;
        cst->ImpulsesB.Angular = FPVector3.Cross(transformB->Rotation * joint->ConnectedAnchor - entryB->RotatedCenterOfMass, impulse);
      }
    }
  }
}
