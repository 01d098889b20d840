/*
 * Answers pairwise overlap queries between spheres, boxes, capsules and counter-clockwise
 * triangles by forwarding each pair to a narrow-phase routine from NarrowChecks. Every overload
 * follows the same path. Where the routine needs it, the overload builds NarrowData3D from the
 * transform. It then zeroes a CollisionResultInfo3D on the stack, passes its address to the
 * routine, and optionally negates the normal. Finally it copies the result into the out parameter
 * and returns the routine's hit flag. Mirrored overloads make the same call with the same
 * arguments, so swapping the shape order changes only the sign of the returned normal.
 */
#pragma warning disable CS0660, CS0661

using System;

namespace Quantum.Physics3D {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using static NarrowChecks;
  using static Shape3D;

  public static class CollisionChecks {
    public static unsafe Boolean Check(SphereShape shapeA, SphereShape shapeB, FPVector3 positionA, FPVector3 positionB, out CollisionResultInfo3D result) {
      // Starting from default means any field the routine does not write stays zero, and result is
      // assigned whether or not there is a hit.
      CollisionResultInfo3D cd = default;
      // Shape B and its position go first and shape A second, and no negation follows, so the
      // normal is whatever SphereSphere yields for that order.
      var hit = SphereSphere.Check(shapeB.Radius, positionB, shapeA.Radius, positionA, true, &cd);
      result = cd;
      return hit;
    }

    public static unsafe Boolean Check(SphereShape sphereShape, BoxShape boxShape, FPVector3 spherePosition, Transform3D* boxTransform, out CollisionResultInfo3D result) {
      NarrowData3D nd = default;
      // Boxes take their narrow data from both shape and transform; the address passed is of the
      // boxShape parameter, which is a by-value copy, so the caller's shape is never written.
      NarrowData3D.InitBoxFromTransform(&nd, &boxShape, boxTransform);
      CollisionResultInfo3D cd = default;
      var hit = SphereBox.Check(sphereShape.Radius, spherePosition, boxShape.Extents, &nd, true, &cd);
      // This negation is the only difference from the box-first overload below, which makes the
      // identical SphereBox call.
      cd.Normal = -cd.Normal;
      result    = cd;
      return hit;
    }

    public static unsafe Boolean Check(BoxShape boxShape, SphereShape sphereShape, Transform3D* boxTransform, FPVector3 spherePosition, out CollisionResultInfo3D result) {
      NarrowData3D nd = default;
      NarrowData3D.InitBoxFromTransform(&nd, &boxShape, boxTransform);
      CollisionResultInfo3D cd = default;
      var hit = SphereBox.Check(sphereShape.Radius, spherePosition, boxShape.Extents, &nd, true, &cd);
      result  = cd;
      return hit;
    }

    public static unsafe Boolean Check(SphereShape sphereShape, CapsuleShape capsuleShape, FPVector3 sphereposition, Transform3D* capsuleTransform, out CollisionResultInfo3D result) {
      NarrowData3D nd = default;
      // Capsules are set up from position and rotation alone; capsuleTransform is dereferenced
      // here, so it must point to a valid Transform3D.
      NarrowData3D.InitRotation(&nd, capsuleTransform->Position, capsuleTransform->Rotation);
      CollisionResultInfo3D cd = default;
      var hit = CapsuleSphere.Check(capsuleShape.Radius, capsuleShape.Extent, sphereShape.Radius, &nd, sphereposition, true, &cd, false);
      result = cd;
      return hit;
    }

    public static unsafe Boolean Check(CapsuleShape capsuleShape, SphereShape sphereShape, Transform3D* capsuleTransform, FPVector3 sphereposition, out CollisionResultInfo3D result) {
      NarrowData3D nd = default;
      NarrowData3D.InitRotation(&nd, capsuleTransform->Position, capsuleTransform->Rotation);
      CollisionResultInfo3D cd = default;
      // Compared with the sphere-first call above, only the final argument changes, from false to
      // true; the negation below is the second difference.
      var hit = CapsuleSphere.Check(capsuleShape.Radius, capsuleShape.Extent, sphereShape.Radius, &nd, sphereposition, true, &cd, true);
      cd.Normal = -cd.Normal;
      result    = cd;
      return hit;
    }

    public static unsafe Boolean Check(SphereShape sphereShape, TriangleCCW* tri, FPVector3 spherePosition, Boolean smoothSphereMeshCollision, out CollisionResultInfo3D result) {
      CollisionResultInfo3D cd = default;
      var hit                  = SphereTriangle.Check(sphereShape.Radius, spherePosition, tri, true, smoothSphereMeshCollision, &cd);
      // All three triangle overloads negate the routine's normal, and none has a triangle-first
      // mirror.
      cd.Normal = -cd.Normal;
      result    = cd;
      return hit;
    }

    public static unsafe Boolean Check(BoxShape boxShapeA, BoxShape boxShapeB, Transform3D* transformA, Transform3D* transformB, out CollisionResultInfo3D result) {
      NarrowData3D nd1 = default;
      NarrowData3D.InitBoxFromTransform(&nd1, &boxShapeA, transformA);
      NarrowData3D nd2 = default;
      NarrowData3D.InitBoxFromTransform(&nd2, &boxShapeB, transformB);
      CollisionResultInfo3D cd = default;
      // Box B's extents and data come before box A's, matching the B-before-A order of the sphere
      // pair, and the normal is returned unnegated.
      var                   hit = BoxBox.Check(boxShapeB.Extents, boxShapeA.Extents, &nd2, &nd1, true, &cd);
      result = cd;
      return hit;
    }

    public static unsafe Boolean Check(BoxShape boxShape, CapsuleShape capsuleShape, Transform3D* boxTransform, Transform3D* capsuleTransform, out CollisionResultInfo3D result) {
      NarrowData3D nd1 = default;
      NarrowData3D.InitBoxFromTransform(&nd1, &boxShape, boxTransform);
      NarrowData3D nd2 = default;
      NarrowData3D.InitRotation(&nd2, capsuleTransform->Position, capsuleTransform->Rotation);
      CollisionResultInfo3D cd = default;
      var hit = CapsuleBox.Check(capsuleShape.Radius, capsuleShape.Extent, boxShape.Extents, &nd2, &nd1, true, &cd);
      result = cd;
      return hit;
    }

    public static unsafe Boolean Check(CapsuleShape capsuleShape, BoxShape boxShape, Transform3D* capsuleTransform, Transform3D* boxTransform, out CollisionResultInfo3D result) {
      NarrowData3D nd1 = default;
      NarrowData3D.InitBoxFromTransform(&nd1, &boxShape, boxTransform);
      NarrowData3D nd2 = default;
      NarrowData3D.InitRotation(&nd2, capsuleTransform->Position, capsuleTransform->Rotation);
      CollisionResultInfo3D cd = default;
      var hit = CapsuleBox.Check(capsuleShape.Radius, capsuleShape.Extent, boxShape.Extents, &nd2, &nd1, true, &cd);
      // Both box and capsule overloads build nd1 for the box and nd2 for the capsule and make the
      // same CapsuleBox call; only this capsule-first one negates the normal.
      cd.Normal = -cd.Normal;
      result    = cd;
      return hit;
    }

    public static unsafe Boolean Check(BoxShape boxShape, Transform3D* boxTransform, TriangleCCW* tri, out CollisionResultInfo3D result) {
      NarrowData3D nd = default;
      NarrowData3D.InitBoxFromTransform(&nd, &boxShape, boxTransform);
      CollisionResultInfo3D cd = default;
      var hit = BoxTriangle.Check(boxShape.Extents, &nd, tri, true, &cd);
      cd.Normal = -cd.Normal;
      result    = cd;
      return hit;
    }

    public static unsafe Boolean Check(CapsuleShape capsuleShapeA, CapsuleShape capsuleShapeB, Transform3D* capsuleTransformA, Transform3D* capsuleTransformB, out CollisionResultInfo3D result) {
      NarrowData3D nd1 = default;
      NarrowData3D.InitRotation(&nd1, capsuleTransformA->Position, capsuleTransformA->Rotation);
      NarrowData3D nd2 = default;
      NarrowData3D.InitRotation(&nd2, capsuleTransformB->Position, capsuleTransformB->Rotation);
      CollisionResultInfo3D cd = default;
      // Capsule B's values precede capsule A's, and this routine takes extent before radius, the
      // reverse of the order CapsuleSphere and CapsuleBox use.
      var hit = CapsuleCapsule.Check(capsuleShapeB.Extent, capsuleShapeB.Radius, capsuleShapeA.Extent, capsuleShapeA.Radius, &nd2, &nd1, true, &cd);
      result = cd;
      return hit;
    }

    public static unsafe Boolean Check(CapsuleShape capsuleShape, Transform3D* cpasuleTransform, TriangleCCW* tri, Boolean smoothSphereMeshCollision, out CollisionResultInfo3D result) {
      NarrowData3D nd = default;
      NarrowData3D.InitRotation(&nd, cpasuleTransform->Position, cpasuleTransform->Rotation);
      CollisionResultInfo3D cd = default;
      var hit = CapsuleTriangle.Check(capsuleShape.Radius, capsuleShape.Extent, &nd, tri, true, smoothSphereMeshCollision, &cd);
      cd.Normal = -cd.Normal;
      result    = cd;
      return hit;
    }
  }
}
