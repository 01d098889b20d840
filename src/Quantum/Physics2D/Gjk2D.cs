/*
 * Fixed-point helpers for 2D GJK and time-of-impact queries: they build vertices of the Minkowski
 * difference of two entries, hold simplex data at fixed byte offsets, track the separation of two
 * moving bodies along one axis, and turn a finished query into a manifold contact. All math works
 * on FP raw values with 16 fractional bits, and each product is rounded by adding 32768 before
 * shifting right by 16. In SeparationFunction2D, GetMinimumSeparation finds support points and
 * stores their offsets with each body's motion over the step removed. GetSeparation then
 * re-applies that motion, so it reads the offsets written by the latest GetMinimumSeparation call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D
{
    internal static unsafe partial class Gjk2D
    {
        const long AffineDependenceThreshold = 8; // 0.0001220703125 (1/8192)

        /// <summary>
        /// Builds one Minkowski-difference vertex for direction worldDir: A's support point along
        /// worldDir minus B's support point along −worldDir, each being the entry's narrow-phase
        /// position plus the offset from Entry2D.GetSupportOffset, with deltaTime and dtShift
        /// passed through. bitShift scales only Point, not SupportA or SupportB; e.g. bitShift = 2
        /// turns a raw difference of 5 into 20.
        /// </summary>
        public static void GetSimplexVertex(Entry2D* entryA, Entry2D* entryB,
          FPVector2 worldDir, SimplexVertex2D* vertex, int bitShift = 0, FP? deltaTime = null, int dtShift = 0) {
          vertex->SupportA = entryA->Narrow.Position;

          vertex->SupportB = entryB->Narrow.Position;

          FPVector2 offsetA;
          Entry2D.GetSupportOffset(entryA, worldDir, out offsetA, deltaTime, dtShift);

          // worldDir is a by-value copy, so negating it in place to query B leaves the caller's
          // vector unchanged.
          worldDir.X.RawValue = -worldDir.X.RawValue;
          worldDir.Y.RawValue = -worldDir.Y.RawValue;
          FPVector2 offsetB;
          Entry2D.GetSupportOffset(entryB, worldDir, out offsetB, deltaTime, dtShift);

          vertex->SupportA.X.RawValue += offsetA.X.RawValue;
          vertex->SupportA.Y.RawValue += offsetA.Y.RawValue;
          vertex->SupportB.X.RawValue += offsetB.X.RawValue;
          vertex->SupportB.Y.RawValue += offsetB.Y.RawValue;

          vertex->Point.X.RawValue = (vertex->SupportA.X.RawValue - vertex->SupportB.X.RawValue) << bitShift;
          vertex->Point.Y.RawValue = (vertex->SupportA.Y.RawValue - vertex->SupportB.Y.RawValue) << bitShift;
        }

        [StructLayout(LayoutKind.Explicit)]
        public unsafe partial struct SimplexDataPointers2D {
          /// <summary>
          /// 4 bytes of count, 4 of padding, 8 for the data address, 24 for vertex pointers and 8
          /// for the lambdas address give 48.
          /// </summary>
          public const int SIZE = 48;
          private const int OFFSET_VERTEX_POINTERS = 16;
          private const int OFFSET_LAMBDAS = 40;

          [FieldOffset(0)] public int _usedCount;
          [FieldOffset(4)] private int _padding;
          /// <summary>
          /// Addresses are held as long, so each slot is 8 bytes wide whatever the pointer size,
          /// which keeps the explicit offsets fixed; Data and Lambdas cast them back.
          /// </summary>
          [FieldOffset(8)] public long _dataAddr;
          /// <summary>
          /// 24 bytes at offset 16 leave room for three 8-byte entries, ending exactly at the
          /// lambdas address at offset 40.
          /// </summary>
          [FieldOffset(OFFSET_VERTEX_POINTERS)] public fixed byte VertexPointers[24];
          [FieldOffset(OFFSET_LAMBDAS)] public long _lambdasAddr;

          public int UsedCount {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => _usedCount;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _usedCount = value;
          }

          public SimplexData2D* Data {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (SimplexData2D*)_dataAddr;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _dataAddr = (long)value;
          }

          public FP* Lambdas {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => (FP*)_lambdasAddr;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _lambdasAddr = (long)value;
          }

          /// <summary>
          /// The struct pins itself with fixed to get its own address, because ResetPointers takes
          /// a pointer; simplex is passed through unchanged.
          /// </summary>
          public SimplexDataPointers2D(SimplexData2D* simplex) {
            fixed (SimplexDataPointers2D* ptrs = &this) {
              ResetPointers(ptrs, simplex);
            }
          }
        }

        partial struct SeparationFunction2D {
          /// <summary>
          /// In PointEdge the axis turns with _edgeEntry's body in both separation methods, while
          /// in PointPoint it stays fixed.
          /// </summary>
          enum ClosestFeatures { PointPoint, PointEdge }

          ClosestFeatures _closestFeatures;
          FPVector2 _separationAxis;
          Entry2D* _entry;
          Entry2D* _edgeEntry;
          FPVector2 _comPoint;
          FPVector2 _comOffsetPoint;

          /// <summary>
          /// Edge-side counterparts of _comPoint and _comOffsetPoint, belonging to _edgeEntry.
          /// </summary>
          FPVector2 _edgeComPoint;
          FPVector2 _edgeComOffsetPoint;

          /// <summary>
          /// Finds the support points for the axis at the given time, stores their offsets from the
          /// stored points with each dynamic body's motion over the step removed, and returns their
          /// separation: dot(a − b, axis) for PointPoint, or dot(edge point − a, −axis) with the
          /// axis turned by the edge body for PointEdge.
          /// </summary>
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          public FP GetMinimumSeparation(FP deltaTime, int dtBitshift) {
            // Raw velocity times raw deltaTime carries 32 fractional bits; shifting by 16 returns
            // to FP and the extra dtBitshift divides the step by 2^dtBitshift, e.g. velocity 2
            // over deltaTime 1 with dtBitshift = 1 moves 1.
            int sinCosBitshift = 16 + dtBitshift;

            FP minimumSeparation;
            FPVector2 negSeparationAxis;
            if (_closestFeatures == ClosestFeatures.PointPoint) {
              var aPos = _entry->Narrow.Position;
              var bPos = _edgeEntry->Narrow.Position;

              // A is queried along −axis and B along +axis, giving each shape's extreme point
              // toward the other.
              negSeparationAxis.X.RawValue = -_separationAxis.X.RawValue;
              negSeparationAxis.Y.RawValue = -_separationAxis.Y.RawValue;
              FPVector2 posSeparationAxis = _separationAxis;

              FPVector2 aSupport;
              FPVector2 bSupport;
              Entry2D.GetSupportOffset(_entry, negSeparationAxis, out aSupport, deltaTime, dtBitshift);
              Entry2D.GetSupportOffset(_edgeEntry, posSeparationAxis, out bSupport, deltaTime, dtBitshift);

              aPos.X.RawValue += aSupport.X.RawValue;
              aPos.Y.RawValue += aSupport.Y.RawValue;
              bPos.X.RawValue += bSupport.X.RawValue;
              bPos.Y.RawValue += bSupport.Y.RawValue;

              // Offsets are taken relative to _comPoint and _edgeComPoint, which GetSeparation
              // adds back later.
              _comOffsetPoint = aPos;
              _comOffsetPoint.X.RawValue -= _comPoint.X.RawValue;
              _comOffsetPoint.Y.RawValue -= _comPoint.Y.RawValue;
              _edgeComOffsetPoint = bPos;
              _edgeComOffsetPoint.X.RawValue -= _edgeComPoint.X.RawValue;
              _edgeComOffsetPoint.Y.RawValue -= _edgeComPoint.Y.RawValue;

              // Moving back by v·dt and turning by −w·dt undoes A's motion over the step, so
              // GetSeparation, which adds v·dt to the point and turns the offset by +w·dt,
              // rebuilds aPos at the same time up to rounding.
              if (_entry->HasDynamicBody) {
                // NOTE: A caveat is the slightly different calculation of the moment arm (R) when separating axis is at origin A vs at origin B.
                // But the difference is minimum (< 0.00001f in most cases) and it doesn't affect the overall performance of the simulator.
                // Maintaining a method that deals with sole points and another for edges doesn't justify itself.
                _comOffsetPoint.X.RawValue -= _entry->Body->Velocity.X.RawValue * deltaTime.RawValue >> sinCosBitshift;
                _comOffsetPoint.Y.RawValue -= _entry->Body->Velocity.Y.RawValue * deltaTime.RawValue >> sinCosBitshift;

                if (_entry->Body->AngularVelocity.RawValue != 0) {
                  FP w;
                  // The angle is −w·dt in FP; SinCosRaw returns sine and cosine as raw values with
                  // 16 fractional bits.
                  w.RawValue = _entry->Body->AngularVelocity.RawValue * -deltaTime.RawValue >> sinCosBitshift;

                  FPMath.SinCosRaw(w, out long sinRaw, out long cosRaw);

                  var rPost = _comOffsetPoint;
                  // 2D rotation x' = x·cos − y·sin, y' = x·sin + y·cos with each product rounded;
                  // e.g. with cos 0 and sin 1, the point (1, 0) becomes (0, 1).
                  _comOffsetPoint.X.RawValue = (rPost.X.RawValue * cosRaw + 32768L >> 16) - (rPost.Y.RawValue * sinRaw + 32768L >> 16);
                  _comOffsetPoint.Y.RawValue = (rPost.X.RawValue * sinRaw + 32768L >> 16) + (rPost.Y.RawValue * cosRaw + 32768L >> 16);
                }
              }

              // Same undoing for the edge body, so both stored offsets can be moved forward by
              // GetSeparation.
              if (_edgeEntry->HasDynamicBody) {
                _edgeComOffsetPoint.X.RawValue -= _edgeEntry->Body->Velocity.X.RawValue * deltaTime.RawValue >> sinCosBitshift;
                _edgeComOffsetPoint.Y.RawValue -= _edgeEntry->Body->Velocity.Y.RawValue * deltaTime.RawValue >> sinCosBitshift;

                if (_edgeEntry->Body->AngularVelocity.RawValue != 0) {
                  FP w;
                  w.RawValue = _edgeEntry->Body->AngularVelocity.RawValue * -deltaTime.RawValue >> sinCosBitshift;

                  FPMath.SinCosRaw(w, out long sinRaw, out long cosRaw);

                  var rPost = _edgeComOffsetPoint;
                  _edgeComOffsetPoint.X.RawValue = (rPost.X.RawValue * cosRaw + 32768L >> 16) - (rPost.Y.RawValue * sinRaw + 32768L >> 16);
                  _edgeComOffsetPoint.Y.RawValue = (rPost.X.RawValue * sinRaw + 32768L >> 16) + (rPost.Y.RawValue * cosRaw + 32768L >> 16);
                }
              }

              FPVector2 d;
              d.X.RawValue = aPos.X.RawValue - bPos.X.RawValue;
              d.Y.RawValue = aPos.Y.RawValue - bPos.Y.RawValue;
              // Rounded fixed-point dot product of aPos − bPos with the unturned axis.
              minimumSeparation.RawValue = (d.X.RawValue * _separationAxis.X.RawValue + 32768L >> 16) + (d.Y.RawValue * _separationAxis.Y.RawValue + 32768L >> 16);
            }
            else {
              negSeparationAxis.X.RawValue = -_separationAxis.X.RawValue;
              negSeparationAxis.Y.RawValue = -_separationAxis.Y.RawValue;
              // In PointEdge the axis turns with the edge body, so the negated axis and the edge
              // offset are both rotated by +w·dt before A's support is taken along the turned
              // axis.
              var edgeComOffsetPointRot = _edgeComOffsetPoint;
              if (_edgeEntry->HasDynamicBody) {
                if (_edgeEntry->Body->AngularVelocity.RawValue != 0) {
                  FP w;
                  w.RawValue = _edgeEntry->Body->AngularVelocity.RawValue * deltaTime.RawValue >> sinCosBitshift;

                  FPMath.SinCosRaw(w, out long sinRaw, out long cosRaw);

                  negSeparationAxis.X.RawValue = (-_separationAxis.X.RawValue * cosRaw + 32768L >> 16) - (-_separationAxis.Y.RawValue * sinRaw + 32768L >> 16);
                  negSeparationAxis.Y.RawValue = (-_separationAxis.X.RawValue * sinRaw + 32768L >> 16) + (-_separationAxis.Y.RawValue * cosRaw + 32768L >> 16);
                  edgeComOffsetPointRot.X.RawValue = (_edgeComOffsetPoint.X.RawValue * cosRaw + 32768L >> 16) - (_edgeComOffsetPoint.Y.RawValue * sinRaw + 32768L >> 16);
                  edgeComOffsetPointRot.Y.RawValue = (_edgeComOffsetPoint.X.RawValue * sinRaw + 32768L >> 16) + (_edgeComOffsetPoint.Y.RawValue * cosRaw + 32768L >> 16);
                }

                // We need to recalculate the distance-to-origin linearly (AFTER rotation).
                edgeComOffsetPointRot.X.RawValue += _edgeEntry->Body->Velocity.X.RawValue * deltaTime.RawValue >> sinCosBitshift;
                edgeComOffsetPointRot.Y.RawValue += _edgeEntry->Body->Velocity.Y.RawValue * deltaTime.RawValue >> sinCosBitshift;
              }

              // Edge point at the given time: stored point plus the rotated and moved offset.
              FPVector2 edgeComPointWithRot = _edgeComPoint;
              edgeComPointWithRot.X.RawValue += edgeComOffsetPointRot.X.RawValue;
              edgeComPointWithRot.Y.RawValue += edgeComOffsetPointRot.Y.RawValue;


              var comPoint = _entry->Narrow.Position;
              FPVector2 support;
              // A's support along the turned negative axis; its offset is then stored with A's
              // motion undone, as in the PointPoint branch.
              Entry2D.GetSupportOffset(_entry, negSeparationAxis, out support, deltaTime, dtBitshift);
              comPoint.X.RawValue += support.X.RawValue;
              comPoint.Y.RawValue += support.Y.RawValue;

              _comOffsetPoint = comPoint;
              _comOffsetPoint.X.RawValue -= _comPoint.X.RawValue;
              _comOffsetPoint.Y.RawValue -= _comPoint.Y.RawValue;

              if (_entry->HasDynamicBody) {
                _comOffsetPoint.X.RawValue -= _entry->Body->Velocity.X.RawValue * deltaTime.RawValue >> sinCosBitshift;
                _comOffsetPoint.Y.RawValue -= _entry->Body->Velocity.Y.RawValue * deltaTime.RawValue >> sinCosBitshift;

                if (_entry->Body->AngularVelocity.RawValue != 0) {
                  FP w;
                  w.RawValue = _entry->Body->AngularVelocity.RawValue * -deltaTime.RawValue >> sinCosBitshift;

                  FPMath.SinCosRaw(w, out long sinRaw, out long cosRaw);

                  var comPointPost = _comOffsetPoint;
                  _comOffsetPoint.X.RawValue = (comPointPost.X.RawValue * cosRaw + 32768L >> 16) - (comPointPost.Y.RawValue * sinRaw + 32768L >> 16);
                  _comOffsetPoint.Y.RawValue = (comPointPost.X.RawValue * sinRaw + 32768L >> 16) + (comPointPost.Y.RawValue * cosRaw + 32768L >> 16);
                }
              }

              FPVector2 d;
              d.X.RawValue = edgeComPointWithRot.X.RawValue - comPoint.X.RawValue;
              d.Y.RawValue = edgeComPointWithRot.Y.RawValue - comPoint.Y.RawValue;
              // Separation is measured along the turned negative axis from A's support point to
              // the edge point.
              minimumSeparation.RawValue = (d.X.RawValue * negSeparationAxis.X.RawValue + 32768L >> 16) + (d.Y.RawValue * negSeparationAxis.Y.RawValue + 32768L >> 16);
            }

            return minimumSeparation;
          }

          /// <summary>
          /// Evaluates the separation at deltaTime from stored state only, with no new support
          /// queries: each side's point is its stored point moved by v·dt plus its stored offset
          /// turned by w·dt, and in PointEdge the axis also turns with the edge body. Called after
          /// GetMinimumSeparation with the same deltaTime and dtBitshift, it gives the same value
          /// up to rounding, since that call stored offsets with exactly this motion removed.
          /// </summary>
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          public FP GetSeparation(FP deltaTime, int dtBitshift) {
            // Same scaling as in GetMinimumSeparation, so both methods measure the same step.
            int sinCosBitshift = 16 + dtBitshift;

            var sep = _separationAxis;
            var rA = _comPoint;
            var rB = _comOffsetPoint;

            if (_entry->HasDynamicBody) {
              if (_entry->Body->AngularVelocity.RawValue != 0) {
                FP w;
                w.RawValue = _entry->Body->AngularVelocity.RawValue * deltaTime.RawValue >> sinCosBitshift;

                FPMath.SinCosRaw(w, out long sinRaw, out long cosRaw);

                rB.X.RawValue = (_comOffsetPoint.X.RawValue * cosRaw + 32768L >> 16) - (_comOffsetPoint.Y.RawValue * sinRaw + 32768L >> 16);
                rB.Y.RawValue = (_comOffsetPoint.X.RawValue * sinRaw + 32768L >> 16) + (_comOffsetPoint.Y.RawValue * cosRaw + 32768L >> 16);
              }

              rA.X.RawValue += _entry->Body->Velocity.X.RawValue * deltaTime.RawValue >> sinCosBitshift;
              rA.Y.RawValue += _entry->Body->Velocity.Y.RawValue * deltaTime.RawValue >> sinCosBitshift;
            }

            // A's point at the given time: moved stored point plus turned offset.
            var comOffsetSum = rA;
            comOffsetSum.X.RawValue += rB.X.RawValue;
            comOffsetSum.Y.RawValue += rB.Y.RawValue;

            var rBEdge = _edgeComPoint;
            var rBEdgeRot = _edgeComOffsetPoint;

            if (_edgeEntry->HasDynamicBody) {
              if (_edgeEntry->Body->AngularVelocity.RawValue != 0) {
                FP w;
                w.RawValue = _edgeEntry->Body->AngularVelocity.RawValue * deltaTime.RawValue >> sinCosBitshift;

                FPMath.SinCosRaw(w, out long sinRaw, out long cosRaw);

                rBEdgeRot.X.RawValue = (_edgeComOffsetPoint.X.RawValue * cosRaw + 32768L >> 16) - (_edgeComOffsetPoint.Y.RawValue * sinRaw + 32768L >> 16);
                rBEdgeRot.Y.RawValue = (_edgeComOffsetPoint.X.RawValue * sinRaw + 32768L >> 16) + (_edgeComOffsetPoint.Y.RawValue * cosRaw + 32768L >> 16);

                // If the separation axis comes from the edge, we need to rotate it.
                if (_closestFeatures == ClosestFeatures.PointEdge) {
                  sep.X.RawValue = (_separationAxis.X.RawValue * cosRaw + 32768L >> 16) - (_separationAxis.Y.RawValue * sinRaw + 32768L >> 16);
                  sep.Y.RawValue = (_separationAxis.X.RawValue * sinRaw + 32768L >> 16) + (_separationAxis.Y.RawValue * cosRaw + 32768L >> 16);
                }
              }

              rBEdge.X.RawValue += _edgeEntry->Body->Velocity.X.RawValue * deltaTime.RawValue >> sinCosBitshift;
              rBEdge.Y.RawValue += _edgeEntry->Body->Velocity.Y.RawValue * deltaTime.RawValue >> sinCosBitshift;
            }

            // Edge side's point at the given time, built the same way.
            var comOffsetEdgeSum = rBEdge;
            comOffsetEdgeSum.X.RawValue += rBEdgeRot.X.RawValue;
            comOffsetEdgeSum.Y.RawValue += rBEdgeRot.Y.RawValue;

            FPVector2 d;
            d.X.RawValue = comOffsetSum.X.RawValue - comOffsetEdgeSum.X.RawValue;
            d.Y.RawValue = comOffsetSum.Y.RawValue - comOffsetEdgeSum.Y.RawValue;
            FP separation;
            // Separation is dot(A point − edge point, sep), rounded per component.
            separation.RawValue = (d.X.RawValue * sep.X.RawValue + 32768L >> 16) + (d.Y.RawValue * sep.Y.RawValue + 32768L >> 16);
            return separation;
          }
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct SimplexData2D {
          /// <summary>
          /// 3 lambdas × 8 bytes + 3 vertices × 48 bytes = 24 + 144 = 168, matching the vertex
          /// offsets 24, 72 and 120.
          /// </summary>
          public const int SIZE = 168;
          [FieldOffset(0)] public FP Lambda0;
          [FieldOffset(8)] public FP Lambda1;
          [FieldOffset(16)] public FP Lambda2;
          [FieldOffset(24)] public SimplexVertex2D Vertex0;
          [FieldOffset(72)] public SimplexVertex2D Vertex1;
          [FieldOffset(120)] public SimplexVertex2D Vertex2;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct SimplexVertex2D {
          public const int SIZE = 48;
          /// <summary>
          /// Point is SupportA − SupportB as built by GetSimplexVertex, possibly shifted by
          /// bitShift; each FPVector2 takes 16 bytes.
          /// </summary>
          [FieldOffset(0)] public FPVector2 Point;
          [FieldOffset(16)] public FPVector2 SupportA;
          [FieldOffset(32)] public FPVector2 SupportB;
        }

        public enum TimeOfImpactResult {
          Collision,
          Ignore,
          Failed,
          Overlapping
        }

        /// <summary>
        /// Turns a finished GJK query into one contact in m and returns Collision on every path.
        /// The contact is the witness point on B, pushed along the normal by the radius for circles
        /// and capsules; the normal is then negated, and a negative distance sets the penetration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static TimeOfImpactResult ComputeTimeOfImpactDetailedInfo(SimplexDataPointers2D* ptrs, CollisionManifold2D* m,
          Entry2D* entryA, Entry2D* entryB, FP distance) {
          FPVector2 witnessPointB;
          GetWitnessPointB(ptrs, out witnessPointB);

          // If normal wasn't set, e.g. GJK was called from spatial cast, we need to produce some approximated normal representing the collision.
          if (m->Normal.X.RawValue == 0 && m->Normal.Y.RawValue == 0) {
            // Get some relative velocity from both bodies (slightly different from what is done on the main collision loop).
            if (entryB->HasDynamicBody) m->Normal = entryB->Body->Velocity;
            // The fallback normal is B's velocity minus A's velocity, using only the bodies that
            // are dynamic; with only A dynamic it becomes −vA.
            if (entryA->HasDynamicBody) {
              m->Normal.X.RawValue -= entryA->Body->Velocity.X.RawValue;
              m->Normal.Y.RawValue -= entryA->Body->Velocity.Y.RawValue;
            }

            m->Normal = FPVector2.Normalize(m->Normal);
          }

          // Shape types other than Circle and Capsule keep the witness point as returned.
          switch (entryB->Shape->_type) {
            case Shape2DType.Circle: {
                FP radiusB = entryB->Shape->Circle.Radius;
                // The offset is normal × radius, rounded; e.g. normal (1, 0) and radius 0.5 move
                // the point by 0.5 along x.
                witnessPointB.X.RawValue += m->Normal.X.RawValue * radiusB.RawValue + 32768L >> 16;
                witnessPointB.Y.RawValue += m->Normal.Y.RawValue * radiusB.RawValue + 32768L >> 16;
                break;
              }
            case Shape2DType.Capsule: {
                FP capsRadius = entryB->Shape->Capsule.Radius;
                witnessPointB.X.RawValue += m->Normal.X.RawValue * capsRadius.RawValue + 32768L >> 16;
                witnessPointB.Y.RawValue += m->Normal.Y.RawValue * capsRadius.RawValue + 32768L >> 16;
                break;
              }
          }

          // The contact is added before the flip, so the radius push used the unflipped normal.
          CollisionManifold2D.AddContactPoint(m, ref witnessPointB);

          // We flip the normal here to be consistent to the main narrowphase calc.
          m->Normal.X.RawValue = -m->Normal.X.RawValue;
          m->Normal.Y.RawValue = -m->Normal.Y.RawValue;

          // The distance returned from the shape cast is always 0 or positive. 
          // However, since the penetrations are so important in this case, we can set it to the negative case as well.
          if (distance.RawValue < 0) {
            // A zero or positive distance leaves m->Penetration as it was.
            m->Penetration.RawValue = -distance.RawValue;
          }

          return TimeOfImpactResult.Collision;
        }
    }
}
