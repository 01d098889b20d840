/*
 * Tests two spheres by comparing the squared centre distance with the squared sum of the radii,
 * all on raw fixed-point values. Touching at exactly the sum counts as no collision. In detailed
 * mode the normal runs from A to B and the contact lies on A's surface.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static class SphereSphere
        {
            public static unsafe bool Check(FP radiusA, FPVector3 aPos, FP radiusB, FPVector3 bPos, bool detailed, CollisionResultInfo3D* result)
            {
                var v = new FPVector3();

                v.X.RawValue = bPos.X.RawValue - aPos.X.RawValue;
                v.Y.RawValue = bPos.Y.RawValue - aPos.Y.RawValue;
                v.Z.RawValue = bPos.Z.RawValue - aPos.Z.RawValue;

                long distSquared = (v.X.RawValue * v.X.RawValue + 32768L >> 16) + (v.Y.RawValue * v.Y.RawValue + 32768L >> 16) + (v.Z.RawValue * v.Z.RawValue + 32768L >> 16);
                long range = radiusA.RawValue + radiusB.RawValue;
                if (distSquared >= range * range + 32768L >> 16)
                {
                    return false;
                }

                if (!detailed)
                {
                    return true;
                }

                long dist = FPMath.SqrtRaw(distSquared);
                // Concentric spheres have no direction, so Right is used and the depth is set to
                // radiusA.
                if (dist <= FP.Epsilon.RawValue)
                {
                    result->Penetration.RawValue = radiusA.RawValue;
                    result->Normal = FPVector3.Right;

                    CollisionResultInfo3D.AddContactPoint(result, aPos);
                }
                else
                {
                    result->Penetration.RawValue = range - dist;
                    // Dividing the offset by its length gives the unit normal; shifting left 16
                    // first keeps the result in raw scale.
                    result->Normal.X.RawValue = (v.X.RawValue << 16) / dist;
                    result->Normal.Y.RawValue = (v.Y.RawValue << 16) / dist;
                    result->Normal.Z.RawValue = (v.Z.RawValue << 16) / dist;

                    var cp = new FPVector3();

                    cp.X.RawValue = (result->Normal.X.RawValue * radiusA.RawValue + 32768L >> 16) + aPos.X.RawValue;
                    cp.Y.RawValue = (result->Normal.Y.RawValue * radiusA.RawValue + 32768L >> 16) + aPos.Y.RawValue;
                    cp.Z.RawValue = (result->Normal.Z.RawValue * radiusA.RawValue + 32768L >> 16) + aPos.Z.RawValue;

                    CollisionResultInfo3D.AddContactPoint(result, cp);
                }

                return true;
            }
        }
    }
}
