/*
 * Turns the step's collision manifolds and joints into constraint data and resolves them into
 * velocity and pose changes. Contact constraints live in _collisionSolverData at each manifold's
 * ConstraintDataIndex, and joint constraints live in _jointConstraintData at each entry's
 * JointSolverDataIndex. Both kinds read CachedSettings for rotation use and mass clamping. The
 * init tasks must run before the compute tasks of the same kind. For joints, the compute pass only
 * fills each constraint's ImpulsesA and ImpulsesB, and the aggregate pass then links them onto the
 * entries for the apply tasks. The task methods ignore start and count and walk every manifold,
 * joint or island in one call.
 */
namespace Quantum.Physics2D {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;

  /// <summary>
  /// The solvers. Contacts are solved Gauss-Seidel, one manifold after the other with each
  /// impulse applied at once; joints are solved Jacobi, their impulses queued on the entries and
  /// applied together (Task_VelocitySolverApply, Task_PositionSolverApply). The legacy solver does
  /// both Gauss-Seidel, island by island.
  /// </summary>
  unsafe partial struct Scene2D {
    /// <summary>
    /// Tries the collider's material first, then the config's default material, and writes the
    /// found asset's data into the caller's storage. If neither resolves, the entry's own Material
    /// pointer is returned. Callers pass separate storage per entry, so both results stay valid
    /// together.
    /// </summary>
    static PhysicsMaterialData* MaterialOf(FrameThreadSafe frame, Entry2D* e, PhysicsMaterialData* data) {
      var id = e->Collider->Material.Id;
      if (!id.IsValid) {
        id = frame.Context.PhysicsConfig.DefaultPhysicsMaterial.Id;
      }
      if (id.IsValid && frame.TryFindAsset<PhysicsMaterial>(id, out var material)) {
        *data = new PhysicsMaterialData(material.Restitution, material.RestitutionCombineFunction, material.FrictionStatic, material.FrictionDynamic, material.FrictionCombineFunction);
        return data;
      }
      return e->Material;
    }

    /// <summary>
    /// Adds what a body contributes to the inverse effective mass along a direction.
    /// </summary>
    static FP InverseMassAlong(Entry2D* e, FPVector2 r, FPVector2 direction, bool useRotation) {
      // Computes 1/m plus (r x d)^2 / I: e.g. inverse mass 0.5, r (1,0), d (0,1) and inverse
      // inertia 2 give 0.5 + 1 * 2 = 2.5. A null or non-dynamic entry adds zero, so a static or
      // kinematic side acts as immovable.
      if (e == null || !e->HasDynamicBody) {
        return default;
      }
      var body = e->Body;
      var result = body->MassInverse;
      // Frozen rotation or disabled angular velocity drops the rotational term.
      if (useRotation && !body->FreezeRotation) {
        var arm = FPVector2.Cross(r, direction);
        result += arm * arm * body->InertiaInverse;
      }
      return result;
    }

    /// <summary>
    /// Fills one contact constraint: the arms from each body's center of mass to the point, and the
    /// summed inverse masses along the normal and the tangent, clamped as raw fixed-point values.
    /// NormalMass and TangentMass therefore hold inverse masses.
    /// </summary>
    static void InitContact(Scene2D* scene, ConstraintData* cst, CollisionManifold2D* m, Entry2D* a, Entry2D* b, FPVector2 point, bool useRotation) {
      *cst = default;
      var c = &cst->CollisionCst;
      // Only entries with a body get an arm; otherwise Ra or Rb stays zero, and such a side adds
      // no inverse mass anyway.
      if (a->Body != null) {
        c->Ra = point - a->Transform2D->Position - a->RotatedCenterOfMass;
      }
      if (b->Body != null) {
        c->Rb = point - b->Transform2D->Position - b->RotatedCenterOfMass;
      }
      var n = m->Normal;
      // The tangent is the normal turned a quarter clockwise: normal (0,1) gives (1,0).
      var t = new FPVector2(n.Y, -n.X);
      var normal = (InverseMassAlong(a, c->Ra, n, useRotation) + InverseMassAlong(b, c->Rb, n, useRotation)).RawValue;
      var tangent = (InverseMassAlong(a, c->Ra, t, useRotation) + InverseMassAlong(b, c->Rb, t, useRotation)).RawValue;
      // Normal and tangent are clamped separately, and the last argument tells the two apart.
      EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, a, b, ref normal, true);
      EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, a, b, ref tangent, false);
      c->NormalMass.RawValue = normal;
      c->TangentMass.RawValue = tangent;
    }

    /// <summary>
    /// Per solver manifold: the combined material and a constraint for the mean contact point,
    /// followed by one per contact point when there are several.
    /// </summary>
    static void Task_CollisionSolverInit(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var manifoldCount);
      var data = scene->_collisionSolverData.GetBuffer();
      PhysicsMaterialData materialA, materialB;
      for (var i = 0; i < manifoldCount; i++) {
        var m = manifolds[i];
        var a = m->GetEntryA(scene);
        var b = m->GetEntryB(scene);
        // Each side writes into its own local, so the two material pointers stay distinct while
        // they are combined.
        var pa = MaterialOf(frame, a, &materialA);
        var pb = MaterialOf(frame, b, &materialB);
        m->CombinedRestitution = PhysicsMaterialData.CombineRestitution(pa, pb);
        m->CombinedStaticFriction = PhysicsMaterialData.CombineStaticFriction(pa, pb);
        m->CombinedDynamicFriction = PhysicsMaterialData.CombineDynamicFriction(pa, pb);
        // Slot layout per manifold: the mean-point constraint sits at ConstraintDataIndex,
        // followed by one per point only when there are two or more points. For example, two
        // points use index, index+1 and index+2.
        var cst = data + m->ConstraintDataIndex;
        InitContact(scene, cst, m, a, b, CollisionManifold2D.GetAverageContactPoint(m), useRotation);
        for (var p = 0; m->ContactPointsCount > 1 && p < m->ContactPointsCount; p++) {
          InitContact(scene, cst + 1 + p, m, a, b, CollisionManifold2D.GetContactPoint(m, p), useRotation);
        }
      }
    }

    static void SolveContacts(Scene2D* scene, CollisionManifold2D* m, bool useRotation) {
      if (m->Ignore) {
        return;
      }
      var a = m->GetEntryA(scene);
      var b = m->GetEntryB(scene);
      // Reads the layout Task_CollisionSolverInit wrote. With several points the mean-point slot
      // is skipped and each point uses its own constraint. With one point, the mean-point
      // constraint is used for contact point 0.
      var cst = scene->_collisionSolverData.GetBuffer() + m->ConstraintDataIndex;
      var points = 1;
      if (m->ContactPointsCount > 1) {
        cst++;
        points = m->ContactPointsCount;
      }
      // solved starts true and is passed by reference to each ComputeImpulse call, and its final
      // value is stored on the manifold.
      QBoolean solved = true;
      for (var p = 0; p < points; p++, cst++) {
        var point = CollisionManifold2D.GetContactPoint(m, p);
        var impulses = ComputeImpulse(scene, cst, m, a, b, ref point, useRotation, ref solved);
        // Impulses are applied at once, so the next point and the next manifold already see the
        // changed velocities.
        if (a->HasDynamicBody) {
          impulses.A.Apply(a);
        }
        if (b->HasDynamicBody) {
          impulses.B.Apply(b);
        }
      }
      m->Solved = solved;
    }

    static void Task_CollisionSolverCompute(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var manifolds = scene->_collisionSolverManifolds.GetBuffer(out var manifoldCount);
      for (var i = 0; i < manifoldCount; i++) {
        SolveContacts(scene, manifolds[i], useRotation);
      }
    }

    /// <summary>
    /// Runs the velocity (or position) pass of a joint's constraint into its impulses.
    /// </summary>
    static void SolveJoint(ConstraintData* cst, bool position) {
      // Impulses are cleared first so each pass reports only its own result. A joint type not
      // listed here leaves them zero.
      cst->ImpulsesA = default;
      cst->ImpulsesB = default;
      // The joint is reached through the address InitJoint stored.
      switch (((Joint*)cst->JointCst.JointAdr)->Type) {
        case JointType.DistanceJoint:
          if (position) cst->DistanceJointCst.SolvePositionConstraint(cst, &cst->DistanceJointCst);
          else cst->DistanceJointCst.SolveVelocityConstraint(cst, &cst->DistanceJointCst);
          break;
        case JointType.SpringJoint:
          if (position) cst->SpringJointCst.SolvePositionConstraint(cst, &cst->SpringJointCst);
          else cst->SpringJointCst.SolveVelocityConstraint(cst, &cst->SpringJointCst);
          break;
        case JointType.HingeJoint:
          if (position) cst->HingeJointCst.SolvePositionConstraint(cst, &cst->HingeJointCst);
          else cst->HingeJointCst.SolveVelocityConstraint(cst, &cst->HingeJointCst);
          break;
      }
    }

    /// <summary>
    /// An impulse straight into a dynamic body: its velocities, or its pose in a position pass.
    /// </summary>
    static void ApplyImpulse(Entry2D* e, EntrySolverImpulses* impulse, bool position, bool useRotation) {
      if (e == null || !e->HasDynamicBody) {
        return;
      }
      var body = e->Body;
      // The impulse is scaled by the inverse mass and inverse inertia. The angular part is zero
      // when rotation is off or frozen.
      var linear = impulse->Linear * body->MassInverse;
      var angular = useRotation && !body->FreezeRotation ? impulse->Angular * body->InertiaInverse : default;
      // A position pass moves the pose directly and does not wake the body; a velocity pass wakes
      // it before changing its velocities.
      if (position) {
        e->Transform2D->Position += linear;
        e->Transform2D->Rotation += angular;
      } else {
        body->WakeUpInternal();
        body->Velocity += linear;
        body->AngularVelocity += angular;
      }
    }

    static void Task_VelocitySolverLegacyGS(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var islands = scene->_islands.GetBuffer();
      // Each island runs SolverIterations rounds over all its contacts and then its joint list,
      // applying every impulse at once. Afterwards the island is marked as velocity-solved.
      for (var i = 0; i < scene->_islands.Count; i++) {
        var island = islands + i;
        var manifolds = island->CollisionManifolds.GetBuffer(out var manifoldCount);
        for (var iteration = 0; iteration < scene->CachedSettings.SolverIterations; iteration++) {
          for (var j = 0; j < manifoldCount; j++) {
            SolveContacts(scene, manifolds[j], useRotation);
          }
          // An island's joint constraints form a list of addresses linked through NextInIslandAdr,
          // and velocity-ignored ones are skipped.
          for (var cst = (ConstraintData*)island->JointConstraintHeadAdr; cst != null; cst = (ConstraintData*)cst->NextInIslandAdr) {
            if (cst->IgnoreVelocitySolver) {
              continue;
            }
            SolveJoint(cst, false);
            ApplyImpulse((Entry2D*)cst->JointCst.EntryAdrA, &cst->ImpulsesA, false, useRotation);
            ApplyImpulse((Entry2D*)cst->JointCst.EntryAdrB, &cst->ImpulsesB, false, useRotation);
          }
        }
        island->VelocityConstraintsSolved = true;
      }
    }

    /// <summary>
    /// The constraint of each joint of the step: its entries (the connected entity's, or the world
    /// when it has none), the anchor arms from the centers of mass and what its kind needs (the
    /// direction and bounds of a distance, the softness of a spring, the limits and motor of a hinge).
    /// </summary>
    static void Task_JointVelocitySolverInit(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      var scene = (Scene2D*)arg;
      var entries = scene->_jointEntries.GetBuffer(out var entryCount);
      var data = scene->_jointConstraintData.GetBuffer();
      // Each joint entry's joints take consecutive slots from its JointSolverDataIndex; e.g. index
      // 5 with three joints uses slots 5 to 7.
      for (var i = 0; i < entryCount; i++) {
        var joints = entries[i]->Joints->GetJoints(frame, out var jointCount);
        for (var j = 0; j < jointCount; j++) {
          InitJoint(frame, scene, data + entries[i]->JointSolverDataIndex + j, entries[i], joints + j);
        }
      }
    }

    static void InitJoint(FrameThreadSafe frame, Scene2D* scene, ConstraintData* cst, Entry2D* a, Joint* joint) {
      *cst = default;
      Entry2D* b = null;
      Transform2D* transformB = null;
      // Disabled joints, typeless joints and joints whose connected entity has no Transform2D are
      // marked ignored in both passes and keep default data.
      if (!joint->Enabled || joint->Type == JointType.None ||
          (joint->ConnectedEntity != EntityRef.None && !frame.TryGetPointer(joint->ConnectedEntity, out transformB))) {
        cst->IgnoreVelocitySolver = true;
        cst->IgnorePositionSolver = true;
        return;
      }
      // With no connected entity, b stays null and the connected anchor is used as a world point.
      if (transformB != null) {
        // The code below still checks b for null even when transformB is set.
        b = scene->GetDynamicEntry(joint->ConnectedEntity);
      }

      var dt = scene->_deltaTime;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var jc = &cst->JointCst;
      jc->EntryAdrA = (long)a;
      jc->EntryAdrB = (long)b;
      jc->JointAdr = (long)joint;
      jc->TransformAdrB = (long)transformB;
      // Anchors are rotated into world orientation. Arms are measured from the centers of mass,
      // or, for a body-less connected side, equal the anchor itself.
      var anchorA = FPVector2.Rotate(joint->Anchor, a->Transform2D->Rotation);
      var anchorB = transformB != null ? FPVector2.Rotate(joint->ConnectedAnchor, transformB->Rotation) : joint->ConnectedAnchor;
      jc->Ra = anchorA - a->RotatedCenterOfMass;
      jc->Rb = b != null && b->Body != null ? anchorB - b->RotatedCenterOfMass : anchorB;
      // delta runs from A's anchor to B's: A at (0,0), unrotated, with anchor (1,0), and a world
      // point (4,0) give delta (3,0), length 3 and direction (1,0).
      var delta = (transformB != null ? transformB->Position : default) + anchorB - a->Transform2D->Position - anchorA;
      var direction = FPVector2.Normalize(delta, out var length);
      // Both sides' inverse masses along the joint direction. The sum is zero when neither side is
      // dynamic, and the active mass inverse then stays zero.
      var mass = InverseMassAlong(a, jc->Ra, direction, useRotation) + InverseMassAlong(b, jc->Rb, direction, useRotation);

      switch (joint->Type) {
        case JointType.DistanceJoint: {
          var d = &cst->DistanceJointCst;
          d->Direction = direction;
          d->ActiveMassInverse = mass.RawValue > 0 ? FP._1 / mass : default;
          // The length may change this step only as far as keeps it within the bounds.
          d->LowerVelBounds = (joint->DistanceJoint._minDistance - length) / dt;
          // Expressed as velocities: min 2, max 5, current length 3 and dt 0.5 give bounds of -2
          // and 4.
          d->UpperVelBounds = (joint->DistanceJoint._maxDistance - length) / dt;
          break;
        }
        case JointType.SpringJoint: {
          var s = &cst->SpringJointCst;
          // For example, dt 0.1, damper 1 and spring 10 give softness 0.2 and gamma 5. A length of
          // 3 at rest distance 2 then gives bias 1 * 0.1 * 10 * 5 = 5. Zero softness leaves gamma
          // at zero.
          var softness = dt * (joint->SpringJoint.Damper + dt * joint->SpringJoint.Spring);
          s->Direction = direction;
          s->Gamma = softness.RawValue > 0 ? FP._1 / softness : default;
          s->Bias = (length - joint->SpringJoint.Distance) * dt * joint->SpringJoint.Spring * s->Gamma;
          // Gamma joins the inverse mass before inversion, and a non-positive sum leaves the
          // result zero.
          s->ActiveMassInverse = (mass + s->Gamma).RawValue > 0 ? FP._1 / (mass + s->Gamma) : default;
          break;
        }
        case JointType.HingeJoint: {
          var h = &cst->HingeJointCst;
          // A's Body is read without a check, because CreateEntries attaches joints only to
          // entries with an enabled body. B adds inertia only when it is dynamic.
          var inertia = (useRotation ? a->Body->InertiaInverse : default) + (useRotation && b != null && b->HasDynamicBody ? b->Body->InertiaInverse : default);
          // The angle is B's rotation minus A's, with B's rotation counted as zero for a world
          // connection. E.g. limits 0 and 1 at angle 0.5 with dt 0.25 give angular velocity bounds
          // of -2 and 2.
          var angle = (transformB != null ? transformB->Rotation : default) - a->Transform2D->Rotation;
          // The motor and limit flags are set only when the joint's values are exactly 1.
          h->SolveMotor = joint->HingeJoint._useMotor == 1 ? 1 : 0;
          h->SolveAngleLimits = joint->HingeJoint._useAngleLimits == 1 ? 1 : 0;
          h->ActiveInertiaInv = inertia.RawValue > 0 ? FP._1 / inertia : default;
          // Maximum motor torque becomes a per-step impulse by multiplying with dt.
          h->MaxMotorImpulse = joint->HingeJoint.MaxMotorTorque * dt;
          h->LowerAngVelBounds = (joint->HingeJoint.LowerLimitRad - angle) / dt;
          h->UpperAngVelBounds = (joint->HingeJoint.UpperLimitRad - angle) / dt;
          // The position pass builds the effective mass the velocity pass reads; its impulses are dropped.
          SolveJoint(cst, true);
          cst->ImpulsesA = default;
          cst->ImpulsesB = default;
          break;
        }
      }
    }

    static void Task_JointVelocitySolverCompute(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      SolveJoints((Scene2D*)arg, false);
    }

    static void Task_PositionSolverCompute(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      SolveJoints((Scene2D*)arg, true);
    }

    static void SolveJoints(Scene2D* scene, bool position) {
      var joints = scene->_jointConstraintData.GetBuffer(out var jointCount);
      // Nothing is applied in this loop, so every joint is solved against the same body state, and
      // the impulses only wait in the constraints.
      for (var i = 0; i < jointCount; i++) {
        if (!(position ? joints[i].IgnorePositionSolver : joints[i].IgnoreVelocitySolver)) {
          SolveJoint(joints + i, position);
        }
      }
    }

    static void Task_VelocitySolverAggregate(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      QueueJointImpulses((Scene2D*)arg, false);
    }

    static void Task_PositionSolverAggregate(FrameThreadSafe frame, Int32 start, Int32 count, void* arg) {
      QueueJointImpulses((Scene2D*)arg, true);
    }

    /// <summary>
    /// Queues the impulses of every joint that needed one on its dynamic entries, for the apply task.
    /// </summary>
    static void QueueJointImpulses(Scene2D* scene, bool position) {
      var joints = scene->_jointConstraintData.GetBuffer(out var jointCount);
      for (var i = 0; i < jointCount; i++) {
        var cst = joints + i;
        // Constraints ignored by this pass or flagged WasSolved queue nothing.
        if ((position ? cst->IgnorePositionSolver : cst->IgnoreVelocitySolver) || cst->WasSolved) {
          continue;
        }
        Queue((Entry2D*)cst->JointCst.EntryAdrA, &cst->ImpulsesA);
        Queue((Entry2D*)cst->JointCst.EntryAdrB, &cst->ImpulsesB);
      }
    }

    /// <summary>
    /// Pushes the impulse onto the front of the entry's list through NextAdr, so the last one
    /// queued comes first. Non-dynamic entries get none. The list holds addresses inside
    /// _jointConstraintData.
    /// </summary>
    static void Queue(Entry2D* e, EntrySolverImpulses* impulse) {
      if (e != null && e->HasDynamicBody) {
        impulse->NextAdr = e->SolverImpulsesAdr;
        e->SolverImpulsesAdr = (long)impulse;
      }
    }
  }
}
