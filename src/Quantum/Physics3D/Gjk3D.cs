/*
 * Fixed-point support-mapping and separation helpers for 3D narrow-phase collision between two
 * entries, either of which may be a mesh triangle. GetSimplexVertex builds Minkowski-difference
 * points from the two shapes' support offsets. SeparationFunction3D keeps a separation axis, a
 * closest-feature kind and body-relative contact offsets; GetMinimumSeparation refreshes those
 * offsets, and GetSeparation projects them forward by a time step using each body's linear and
 * angular velocity. ComputeTimeOfImpactDetailedInfo turns a finished simplex and distance into a
 * contact point, normal and penetration on a manifold. Arithmetic works directly on raw values
 * with 16 fractional bits, rounding each product by adding 32768 before shifting right 16.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum;

namespace Quantum.Physics3D {
  internal static partial class Gjk3D {
    private const Int64 AffineDependenceThreshold = 8;

    /// <summary>
    /// Writes into vertex the support point of A along worldDir, the support point of B along
    /// -worldDir, and their difference A - B scaled by 2^bitShift. A mesh side takes its base point
    /// and offset from tri rather than from its entry, so tri must be valid whenever either shape
    /// is a mesh. deltaTime and dtShift are only passed on to the non-mesh support query.
    /// </summary>
    public static unsafe void GetSimplexVertex(Entry3D* entryA, Entry3D* entryB, TriangleCCW* tri, FPVector3 worldDir, SimplexVertex3D* vertex, Int32 bitShift = 0, FP? deltaTime = null, Int32 dtShift = 0) {
      FPVector3 localSupportOffsetA;
      FPVector3 localSupportOffsetB;
      var shapeA = entryA->Shape;
      var shapeB = entryB->Shape;

      if ((*shapeA)._type == Shape3DType.Mesh) {
        vertex->SupportA = tri->Center;
        tri->GetSupportOffset(worldDir, out localSupportOffsetA);
      } else {
        vertex->SupportA = entryA->Narrow.Position;
        Entry3D.GetSupportOffset(entryA, worldDir, out localSupportOffsetA, deltaTime, dtShift);
      }

      // worldDir is a by-value parameter, so negating it in place only changes the direction used
      // for B's query.
      worldDir.X.RawValue = -worldDir.X.RawValue;
      worldDir.Y.RawValue = -worldDir.Y.RawValue;
      worldDir.Z.RawValue = -worldDir.Z.RawValue;

      if ((*shapeB)._type == Shape3DType.Mesh) {
        vertex->SupportB = tri->Center;
        tri->GetSupportOffset(worldDir, out localSupportOffsetB);
      } else {
        vertex->SupportB = entryB->Narrow.Position;
        Entry3D.GetSupportOffset(entryB, worldDir, out localSupportOffsetB, deltaTime, dtShift);
      }

      vertex->SupportA.X.RawValue += localSupportOffsetA.X.RawValue;
      vertex->SupportA.Y.RawValue += localSupportOffsetA.Y.RawValue;
      vertex->SupportA.Z.RawValue += localSupportOffsetA.Z.RawValue;
      vertex->SupportB.X.RawValue += localSupportOffsetB.X.RawValue;
      vertex->SupportB.Y.RawValue += localSupportOffsetB.Y.RawValue;
      vertex->SupportB.Z.RawValue += localSupportOffsetB.Z.RawValue;
      // Subtraction binds tighter than <<, so the whole difference is shifted. With bitShift 2, a
      // difference of raw 65536 (1.0) becomes 262144 (4.0).
      vertex->Point.X.RawValue = vertex->SupportA.X.RawValue - vertex->SupportB.X.RawValue << bitShift;
      vertex->Point.Y.RawValue = vertex->SupportA.Y.RawValue - vertex->SupportB.Y.RawValue << bitShift;
      vertex->Point.Z.RawValue = vertex->SupportA.Z.RawValue - vertex->SupportB.Z.RawValue << bitShift;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static FP GetSignedTetrahedronVolume6(ref FPVector3 v0, ref FPVector3 v1, ref FPVector3 v2, ref FPVector3 v3) {
      FPVector3 edge1 = v1 - v0;
      FPVector3 edge2 = v2 - v0;
      FPVector3 edge3 = v3 - v0;
      return FPVector3.Dot(edge1, FPVector3.Cross(edge2, edge3));
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct SimplexVertex3D {
      public const Int32 SIZE = 72;
      [FieldOffset(0)] public FPVector3 Point;
      [FieldOffset(24)] public FPVector3 SupportA;
      [FieldOffset(48)] public FPVector3 SupportB;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct SimplexData3D { // 72 + 72 + 72 + 72 + 32 = 320
      public const Int32 SIZE = 320;
      /// <summary>
      /// The four 8-byte lambdas fill bytes 0-31, and the vertices follow in 72-byte steps from
      /// offset 32.
      /// </summary>
      [FieldOffset(0)] public FP Lambda0;
      [FieldOffset(8)] public FP Lambda1;
      [FieldOffset(16)] public FP Lambda2;
      [FieldOffset(24)] public FP Lambda3;
      [FieldOffset(32)] public SimplexVertex3D Vertex0;
      [FieldOffset(104)] public SimplexVertex3D Vertex1;
      [FieldOffset(176)] public SimplexVertex3D Vertex2;
      [FieldOffset(248)] public SimplexVertex3D Vertex3;
    }

    /// <summary>
    /// Separation evaluator over a time step. It holds an axis, the closest-feature kind, the two
    /// entries, reference points _comPoint and _faceComPoint with support offsets relative to them,
    /// and flags saying which bodies move or rotate. GetMinimumSeparation must run first so the
    /// offsets are stored in each body's unmoved frame; GetSeparation then re-poses them at a given
    /// deltaTime.
    /// </summary>
    private struct SeparationFunction3D {
      private ClosestFeatures _closestFeatures;
      private EntriesDynamicState _dynamicState;
      private FPVector3 _separationAxis;
      private FPVector3 _comPoint;
      private FPVector3 _comOffsetPoint;
      private FPVector3 _faceComPoint;
      private FPVector3 _faceComOffsetPoint;

      [FlagsAttribute]
      private enum EntriesDynamicState : byte {
        PointEntryHasLinearMotion = 1,
        PointEntryHasAngularMotion = 2,
        FaceEntryHasLinearMotion = 4,
        FaceEntryHasAngularMotion = 8
      }

      /// <summary>
      /// PointPoint has value 0, which GetSeparation tests with != 0 to decide whether the axis
      /// turns with the face body.
      /// </summary>
      private enum ClosestFeatures {
        PointPoint,
        PointEdge,
        PointFace
      }

      private CollisionManifoldInfo3D _mInfo;

      private unsafe Entry3D* _entry;

      private unsafe Entry3D* _faceEntry;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe FP GetMinimumSeparation(FP deltaTime, Int32 dtBitshift) {
        FPVector3 direction = default(FPVector3);
        FPVector3 pointSupport = default(FPVector3);
        FPVector3 offset = default(FPVector3);
        Int32 shift = 16 + dtBitshift;
        FP result;
        PhysicsBody3D* body = _entry->Body3D;
        PhysicsBody3D* faceBody = _faceEntry->Body3D;
        switch (_closestFeatures) {
          case ClosestFeatures.PointPoint: {
            // A's point is taken along -axis and B's along +axis, so Point·axis below measures the
            // gap between the shapes along the axis.
            direction.X.RawValue = -_separationAxis.X.RawValue;
            direction.Y.RawValue = -_separationAxis.Y.RawValue;
            direction.Z.RawValue = -_separationAxis.Z.RawValue;
            SimplexVertex3D vertex;
            GetSimplexVertex(_entry, _faceEntry, _mInfo.Tri, direction, &vertex, 0, deltaTime, dtBitshift);
            // Offsets are taken from the reference points, translated back by v·dt and then
            // rotated by the inverse of the step's rotation. GetSeparation applies the same motion
            // forward, so at the same deltaTime it lands on these support points again.
            _comOffsetPoint.X.RawValue = vertex.SupportA.X.RawValue - _comPoint.X.RawValue;
            _comOffsetPoint.Y.RawValue = vertex.SupportA.Y.RawValue - _comPoint.Y.RawValue;
            _comOffsetPoint.Z.RawValue = vertex.SupportA.Z.RawValue - _comPoint.Z.RawValue;
            _faceComOffsetPoint.X.RawValue = vertex.SupportB.X.RawValue - _faceComPoint.X.RawValue;
            _faceComOffsetPoint.Y.RawValue = vertex.SupportB.Y.RawValue - _faceComPoint.Y.RawValue;
            _faceComOffsetPoint.Z.RawValue = vertex.SupportB.Z.RawValue - _faceComPoint.Z.RawValue;
            if ((_dynamicState & EntriesDynamicState.PointEntryHasLinearMotion) == EntriesDynamicState.PointEntryHasLinearMotion) {
              _comOffsetPoint.X.RawValue -= body->Velocity.X.RawValue * deltaTime.RawValue >> shift;
              _comOffsetPoint.Y.RawValue -= body->Velocity.Y.RawValue * deltaTime.RawValue >> shift;
              _comOffsetPoint.Z.RawValue -= body->Velocity.Z.RawValue * deltaTime.RawValue >> shift;
            }
            if ((_dynamicState & EntriesDynamicState.PointEntryHasAngularMotion) == EntriesDynamicState.PointEntryHasAngularMotion) {
              FPVector3 angle = body->AngularVelocity;
              angle.X.RawValue = angle.X.RawValue * deltaTime.RawValue >> shift;
              angle.Y.RawValue = angle.Y.RawValue * deltaTime.RawValue >> shift;
              angle.Z.RawValue = angle.Z.RawValue * deltaTime.RawValue >> shift;
              // The angle components map as yaw from Y, pitch from X and roll from Z. The same
              // mapping is used everywhere in this struct, which the inverse/forward round trip
              // relies on.
              FPQuaternion rotation = FPQuaternion.CreateFromYawPitchRoll(angle.Y, angle.X, angle.Z);
              FPQuaternion inverse = rotation.Inverted;
              _comOffsetPoint = inverse * _comOffsetPoint;
            }
            if ((_dynamicState & EntriesDynamicState.FaceEntryHasLinearMotion) == EntriesDynamicState.FaceEntryHasLinearMotion) {
              _faceComOffsetPoint.X.RawValue -= faceBody->Velocity.X.RawValue * deltaTime.RawValue >> shift;
              _faceComOffsetPoint.Y.RawValue -= faceBody->Velocity.Y.RawValue * deltaTime.RawValue >> shift;
              _faceComOffsetPoint.Z.RawValue -= faceBody->Velocity.Z.RawValue * deltaTime.RawValue >> shift;
            }
            if ((_dynamicState & EntriesDynamicState.FaceEntryHasAngularMotion) == EntriesDynamicState.FaceEntryHasAngularMotion) {
              FPVector3 angle = faceBody->AngularVelocity;
              angle.X.RawValue = angle.X.RawValue * deltaTime.RawValue >> shift;
              angle.Y.RawValue = angle.Y.RawValue * deltaTime.RawValue >> shift;
              angle.Z.RawValue = angle.Z.RawValue * deltaTime.RawValue >> shift;
              FPQuaternion rotation = FPQuaternion.CreateFromYawPitchRoll(angle.Y, angle.X, angle.Z);
              FPQuaternion inverse = rotation.Inverted;
              _faceComOffsetPoint = inverse * _faceComOffsetPoint;
            }
            // Each component product is rounded on its own before summing, so the result can
            // differ by a few raw units from a dot product rounded once.
            result.RawValue = (vertex.Point.X.RawValue * _separationAxis.X.RawValue + 32768 >> 16) + (vertex.Point.Y.RawValue * _separationAxis.Y.RawValue + 32768 >> 16) + (vertex.Point.Z.RawValue * _separationAxis.Z.RawValue + 32768 >> 16);
            return result;
          }
          case ClosestFeatures.PointEdge:
          case ClosestFeatures.PointFace: {
            // These locals hold the face side posed at deltaTime. Unlike the point-point case,
            // _faceComOffsetPoint itself is left unchanged.
            FPVector3 separationAxis = _separationAxis;
            FPVector3 faceComOffsetPoint = _faceComOffsetPoint;
            if ((_dynamicState & EntriesDynamicState.FaceEntryHasAngularMotion) == EntriesDynamicState.FaceEntryHasAngularMotion) {
              FPVector3 angle = faceBody->AngularVelocity;
              angle.X.RawValue = angle.X.RawValue * deltaTime.RawValue >> shift;
              angle.Y.RawValue = angle.Y.RawValue * deltaTime.RawValue >> shift;
              angle.Z.RawValue = angle.Z.RawValue * deltaTime.RawValue >> shift;
              FPQuaternion rotation = FPQuaternion.CreateFromYawPitchRoll(angle.Y, angle.X, angle.Z);
              // The axis is rotated together with the face offset, so it stays fixed relative to
              // the face body.
              separationAxis = rotation * separationAxis;
              faceComOffsetPoint = rotation * _faceComOffsetPoint;
            }
            if ((_dynamicState & EntriesDynamicState.FaceEntryHasLinearMotion) == EntriesDynamicState.FaceEntryHasLinearMotion) {
              faceComOffsetPoint.X.RawValue += faceBody->Velocity.X.RawValue * deltaTime.RawValue >> shift;
              faceComOffsetPoint.Y.RawValue += faceBody->Velocity.Y.RawValue * deltaTime.RawValue >> shift;
              faceComOffsetPoint.Z.RawValue += faceBody->Velocity.Z.RawValue * deltaTime.RawValue >> shift;
            }
            // The axis is negated so the point entry's support is sought against it. As a result,
            // (facePoint - pointSupport)·(-axis) equals (pointSupport - facePoint)·axis for the
            // rotated axis.
            separationAxis.X.RawValue = -separationAxis.X.RawValue;
            separationAxis.Y.RawValue = -separationAxis.Y.RawValue;
            separationAxis.Z.RawValue = -separationAxis.Z.RawValue;
            FPVector3 facePoint = _faceComPoint;
            facePoint.X.RawValue += faceComOffsetPoint.X.RawValue;
            facePoint.Y.RawValue += faceComOffsetPoint.Y.RawValue;
            facePoint.Z.RawValue += faceComOffsetPoint.Z.RawValue;
            // A mesh point entry uses the triangle's raw centre plus the triangle's support
            // offset, ignoring the entry position and deltaTime.
            if ((*_entry->Shape)._type == Shape3DType.Mesh) {
              _mInfo.Tri->GetSupportOffset(separationAxis, out var localOffset);
              pointSupport.X.RawValue = _mInfo.Tri->RawCenter.RawIntX + localOffset.X.RawValue;
              pointSupport.Y.RawValue = _mInfo.Tri->RawCenter.RawIntY + localOffset.Y.RawValue;
              pointSupport.Z.RawValue = _mInfo.Tri->RawCenter.RawIntZ + localOffset.Z.RawValue;
            } else {
              pointSupport = _entry->Narrow.Position;
              Entry3D.GetSupportOffset(_entry, separationAxis, out var localSupportOffset, deltaTime, dtBitshift);
              pointSupport.X.RawValue += localSupportOffset.X.RawValue;
              pointSupport.Y.RawValue += localSupportOffset.Y.RawValue;
              pointSupport.Z.RawValue += localSupportOffset.Z.RawValue;
            }
            // The stored offset is made relative to the unmoved point body, the same way as in the
            // point-point case.
            _comOffsetPoint = pointSupport;
            _comOffsetPoint.X.RawValue -= _comPoint.X.RawValue;
            _comOffsetPoint.Y.RawValue -= _comPoint.Y.RawValue;
            _comOffsetPoint.Z.RawValue -= _comPoint.Z.RawValue;
            if ((_dynamicState & EntriesDynamicState.PointEntryHasLinearMotion) == EntriesDynamicState.PointEntryHasLinearMotion) {
              _comOffsetPoint.X.RawValue -= body->Velocity.X.RawValue * deltaTime.RawValue >> shift;
              _comOffsetPoint.Y.RawValue -= body->Velocity.Y.RawValue * deltaTime.RawValue >> shift;
              _comOffsetPoint.Z.RawValue -= body->Velocity.Z.RawValue * deltaTime.RawValue >> shift;
            }
            if ((_dynamicState & EntriesDynamicState.PointEntryHasAngularMotion) == EntriesDynamicState.PointEntryHasAngularMotion) {
              FPVector3 angle = body->AngularVelocity;
              angle.X.RawValue = angle.X.RawValue * deltaTime.RawValue >> shift;
              angle.Y.RawValue = angle.Y.RawValue * deltaTime.RawValue >> shift;
              angle.Z.RawValue = angle.Z.RawValue * deltaTime.RawValue >> shift;
              FPQuaternion rotation = FPQuaternion.CreateFromYawPitchRoll(angle.Y, angle.X, angle.Z);
              FPQuaternion inverse = rotation.Inverted;
              _comOffsetPoint = inverse * _comOffsetPoint;
            }
            offset.X.RawValue = facePoint.X.RawValue - pointSupport.X.RawValue;
            offset.Y.RawValue = facePoint.Y.RawValue - pointSupport.Y.RawValue;
            offset.Z.RawValue = facePoint.Z.RawValue - pointSupport.Z.RawValue;
            // This is positive when the point entry's support lies ahead of the face point along
            // the rotated axis.
            result.RawValue = (offset.X.RawValue * separationAxis.X.RawValue + 32768 >> 16) + (offset.Y.RawValue * separationAxis.Y.RawValue + 32768 >> 16) + (offset.Z.RawValue * separationAxis.Z.RawValue + 32768 >> 16);
            return result;
          }
          default:
            // Reached only if _closestFeatures holds a value outside the three defined members.
            throw new ArgumentOutOfRangeException();
        }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe FP GetSeparation(FP deltaTime, Int32 dtBitshift) {
        Int32 shift = 16 + dtBitshift;
        FPVector3 separationAxis = _separationAxis;
        FPVector3 comPoint = _comPoint;
        FPVector3 comOffset = _comOffsetPoint;
        PhysicsBody3D* body = _entry->Body3D;
        PhysicsBody3D* faceBody = _faceEntry->Body3D;
        if ((_dynamicState & EntriesDynamicState.PointEntryHasLinearMotion) == EntriesDynamicState.PointEntryHasLinearMotion) {
          comPoint.X.RawValue += body->Velocity.X.RawValue * deltaTime.RawValue >> shift;
          comPoint.Y.RawValue += body->Velocity.Y.RawValue * deltaTime.RawValue >> shift;
          comPoint.Z.RawValue += body->Velocity.Z.RawValue * deltaTime.RawValue >> shift;
        }
        FPVector3 angle;
        if ((_dynamicState & EntriesDynamicState.PointEntryHasAngularMotion) == EntriesDynamicState.PointEntryHasAngularMotion) {
          angle = body->AngularVelocity;
          angle.X.RawValue = angle.X.RawValue * deltaTime.RawValue >> shift;
          angle.Y.RawValue = angle.Y.RawValue * deltaTime.RawValue >> shift;
          angle.Z.RawValue = angle.Z.RawValue * deltaTime.RawValue >> shift;
          FPQuaternion rotation = FPQuaternion.CreateFromYawPitchRoll(angle.Y, angle.X, angle.Z);
          comOffset = rotation * _comOffsetPoint;
        }
        FPVector3 point = comPoint;
        point.X.RawValue += comOffset.X.RawValue;
        point.Y.RawValue += comOffset.Y.RawValue;
        point.Z.RawValue += comOffset.Z.RawValue;
        FPVector3 faceComPoint = _faceComPoint;
        FPVector3 faceComOffset = _faceComOffsetPoint;
        if ((_dynamicState & EntriesDynamicState.FaceEntryHasLinearMotion) == EntriesDynamicState.FaceEntryHasLinearMotion) {
          faceComPoint.X.RawValue += faceBody->Velocity.X.RawValue * deltaTime.RawValue >> shift;
          faceComPoint.Y.RawValue += faceBody->Velocity.Y.RawValue * deltaTime.RawValue >> shift;
          faceComPoint.Z.RawValue += faceBody->Velocity.Z.RawValue * deltaTime.RawValue >> shift;
        }
        if ((_dynamicState & EntriesDynamicState.FaceEntryHasAngularMotion) == EntriesDynamicState.FaceEntryHasAngularMotion) {
          angle = faceBody->AngularVelocity;
          angle.X.RawValue = angle.X.RawValue * deltaTime.RawValue >> shift;
          angle.Y.RawValue = angle.Y.RawValue * deltaTime.RawValue >> shift;
          angle.Z.RawValue = angle.Z.RawValue * deltaTime.RawValue >> shift;
          FPQuaternion faceRotation = FPQuaternion.CreateFromYawPitchRoll(angle.Y, angle.X, angle.Z);
          faceComOffset = faceRotation * _faceComOffsetPoint;
          // For PointEdge and PointFace the axis follows the face body's rotation, matching
          // GetMinimumSeparation; for PointPoint it stays fixed.
          if (_closestFeatures != 0) {
            separationAxis = faceRotation * separationAxis;
          }
        }
        FPVector3 facePoint = faceComPoint;
        facePoint.X.RawValue += faceComOffset.X.RawValue;
        facePoint.Y.RawValue += faceComOffset.Y.RawValue;
        facePoint.Z.RawValue += faceComOffset.Z.RawValue;
        FPVector3 delta = point;
        delta.X.RawValue -= facePoint.X.RawValue;
        delta.Y.RawValue -= facePoint.Y.RawValue;
        delta.Z.RawValue -= facePoint.Z.RawValue;
        FP result;
        // Returns (point - facePoint)·axis with per-component rounding, which is zero when the two
        // points meet along the axis.
        result.RawValue = (delta.X.RawValue * separationAxis.X.RawValue + 32768 >> 16) + (delta.Y.RawValue * separationAxis.Y.RawValue + 32768 >> 16) + (delta.Z.RawValue * separationAxis.Z.RawValue + 32768 >> 16);
        return result;
      }
    }

    /// <summary>
    /// ComputeTimeOfImpactDetailedInfo below returns only Collision or Ignore.
    /// </summary>
    public enum TimeOfImpactResult {
      Collision,
      Ignore,
      Failed,
      Overlapping
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct SimplexDataPointers3D {
      /// <summary>
      /// Layout is a 4-byte count, 4 bytes of padding, then two addresses and four vertex addresses
      /// of 8 bytes each: 8 + 16 + 32 = 56.
      /// </summary>
      public const Int32 SIZE = 56;
      [FieldOffset(0)] public Int32 UsedCount;
      [FieldOffset(4)] private Int32 _padding;
      private const Int32 OFFSET_ADDR = 8;
      /// <summary>
      /// Addresses are stored as Int64, so each takes 8 bytes in the explicit layout on any pointer
      /// width.
      /// </summary>
      [FieldOffset(OFFSET_ADDR + 0)] private Int64 _simplexAddr;
      [FieldOffset(OFFSET_ADDR + 8)] private Int64 _lambdasAddr;

      private const Int32 OFFSET_VERTEX_PTR = OFFSET_ADDR + 16;
      [FieldOffset(OFFSET_VERTEX_PTR + 00)] private Int64 _vertexPtr0;
      [FieldOffset(OFFSET_VERTEX_PTR + 08)] private Int64 _vertexPtr1;
      [FieldOffset(OFFSET_VERTEX_PTR + 16)] private Int64 _vertexPtr2;
      [FieldOffset(OFFSET_VERTEX_PTR + 24)] private Int64 _vertexPtr3;

      /// <summary>
      /// fixed pins this struct so its own address can be passed as a pointer to ResetPointers
      /// along with simplex.
      /// </summary>
      public SimplexDataPointers3D(Gjk3D.SimplexData3D* simplex) {
        fixed (Gjk3D.SimplexDataPointers3D* ptr = &this) {
          ResetPointers(ptr, simplex);
        }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public static unsafe FP* GetLambdasPtr(Gjk3D.SimplexDataPointers3D* ptrs) {
        // The stored address is reinterpreted as an FP pointer. It is only meaningful while the
        // memory it was set from stays at the same location.
        return (FP*)ptrs->_lambdasAddr;
      }

      [Conditional("DEBUG")]
      public static unsafe void AssertPointersAreValid(Gjk3D.SimplexDataPointers3D* ptrs) {
        SimplexVertex3D** vertices = GetVertexPointers(ptrs);
        Gjk3D.SimplexData3D* simplex = (Gjk3D.SimplexData3D*)ptrs->_simplexAddr;
      }
    }

    /// <summary>
    /// Builds the contact for a finished simplex, starting from B's witness point. For spheres and
    /// capsules it pushes that point out along the normal by B's radius; for smooth
    /// sphere-against-mesh collision it moves the sphere centre toward the triangle's plane. With a
    /// triangle present, a normal pointing against the triangle normal gives Ignore, and otherwise
    /// the triangle normal replaces it. The contact is then added, the normal flipped, and a
    /// negative distance becomes the penetration depth.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe TimeOfImpactResult ComputeTimeOfImpactDetailedInfo(SimplexDataPointers3D* ptrs, CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB,
      TriangleCCW* tri, FP distance) {
      GetWitnessPointB(ptrs, out var localB);
      // With no normal available, the relative velocity of B minus A gives the direction. If only
      // B is dynamic this is B's velocity; if only A is, it is A's velocity negated.
      if (m->Normal.X.RawValue == 0 && m->Normal.Y.RawValue == 0 && m->Normal.Z.RawValue == 0) {
        PhysicsBody3D* body3D;
        if (entryB->HasDynamicBody) {
          body3D = entryB->Body3D;
          m->Normal = body3D->Velocity;
        }

        if (entryA->HasDynamicBody) {
          body3D = entryA->Body3D;
          m->Normal.X.RawValue -= body3D->Velocity.X.RawValue;
          m->Normal.Y.RawValue -= body3D->Velocity.Y.RawValue;
          m->Normal.Z.RawValue -= body3D->Velocity.Z.RawValue;
        }

        m->Normal = FPVector3.Normalize(m->Normal);
      }

      Shape3D* shape = entryB->Shape;
      switch (shape->_type) {
        case Shape3DType.Sphere: {
          FP radius = shape->Sphere.Radius;
          // Raw products are rounded to nearest. For normal (0,1,0) and radius 0.5 (raw 32768),
          // the Y shift is (65536·32768 + 32768) >> 16 = 32768, i.e. 0.5 along Y.
          localB.X.RawValue += (m->Normal.X.RawValue * radius.RawValue + 32768 >> 16);
          localB.Y.RawValue += (m->Normal.Y.RawValue * radius.RawValue + 32768 >> 16);
          localB.Z.RawValue += (m->Normal.Z.RawValue * radius.RawValue + 32768 >> 16);
          break;
        }
        case Shape3DType.Capsule: {
          FP radius = shape->Capsule.Radius;
          localB.X.RawValue += (m->Normal.X.RawValue * radius.RawValue + 32768 >> 16);
          localB.Y.RawValue += (m->Normal.Y.RawValue * radius.RawValue + 32768 >> 16);
          localB.Z.RawValue += (m->Normal.Z.RawValue * radius.RawValue + 32768 >> 16);
          break;
        }
        case Shape3DType.Mesh:
          if (entryB->UseSmoothSphereMeshCollision && (*entryA->Shape)._type == Shape3DType.Sphere) {
            FPVector3 sphereCenter = entryA->Narrow.Position;
            FPVector3 toSphere = sphereCenter - tri->Center;
            // The distance from the triangle's plane is made positive, and the centre is moved
            // back along the triangle normal by it. For a centre on the normal's side, this is its
            // projection onto the plane.
            FP planeDistance = FPMath.Abs(FPVector3.Dot(toSphere, tri->Normal));
            localB = sphereCenter - planeDistance * tri->Normal;
          }

          break;
      }

      // A non-zero pointer value means a triangle was supplied.
      if ((nuint)tri != 0) {
        FP normalDot = 0;
        normalDot.RawValue += m->Normal.X.RawValue * tri->RawNormal.RawIntX + 32768 >> 16;
        normalDot.RawValue += m->Normal.Y.RawValue * tri->RawNormal.RawIntY + 32768 >> 16;
        normalDot.RawValue += m->Normal.Z.RawValue * tri->RawNormal.RawIntZ + 32768 >> 16;
        // Only the sign matters. A normal 100 degrees from the triangle normal is ignored, while
        // one 80 degrees from it is kept and snapped to the triangle normal.
        if (normalDot.RawValue < 0) {
          return TimeOfImpactResult.Ignore;
        }

        m->Normal = tri->Normal;
      }

      CollisionManifold3D.AddContactPoint(m, ref localB);
      // The normal is flipped only after the contact point is added, so the stored normal ends up
      // opposite to the one in m during that call.
      m->Normal.X.RawValue = -m->Normal.X.RawValue;
      m->Normal.Y.RawValue = -m->Normal.Y.RawValue;
      m->Normal.Z.RawValue = -m->Normal.Z.RawValue;
      // Penetration is written only for a negative distance, for example -0.25 becomes 0.25.
      // Otherwise it keeps whatever the manifold already held.
      if (distance.RawValue < 0) {
        m->Penetration.RawValue = (0 - distance).RawValue;
      }

      return TimeOfImpactResult.Collision;
    }
  }
}
