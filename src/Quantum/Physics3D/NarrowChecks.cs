/*
 * Dispatches narrow-phase checks: one Check picks a pair routine from the two shape types, and
 * another picks a triangle routine from a single shape type. The pair key puts A's type in the low
 * bits and B's type shifted left by 16, so each ordering is a separate case and any unlisted
 * ordering returns false. ShouldInvertShapes reports orderings for which it returns true,
 * including Box with Sphere and any pair with a capsule second.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Core;

namespace Quantum.Physics3D
{
    internal partial class NarrowChecks
    {
        public static unsafe bool Check(Shape3D* shapeA, Shape3D* shapeB, NarrowData3D* aNarrow, NarrowData3D* bNarrow, bool detailed, CollisionResultInfo3D* result)
        {
            var hasCollision = false;

            // Only Sphere–Sphere, Sphere–Box, Box–Box, Capsule–Sphere, Capsule–Capsule and
            // Capsule–Box are matched; Box–Sphere, for example, falls through and returns false.
            switch ((byte)(int)shapeA->_type | (byte)(int)shapeB->_type << 16)
            {
                case (int)Shape3DType.Sphere | (int)Shape3DType.Sphere << 16:
                    hasCollision = SphereSphere.Check(shapeA->Sphere.Radius, aNarrow->Position, shapeB->Sphere.Radius, bNarrow->Position, detailed, result);
                    break;

                case (int)Shape3DType.Sphere | (int)Shape3DType.Box << 16:
                    hasCollision = SphereBox.Check(shapeA->Sphere.Radius, aNarrow->Position, shapeB->Box.Extents, bNarrow, detailed, result);
                    break;

                case (int)Shape3DType.Box | (int)Shape3DType.Box << 16:
                    hasCollision = BoxBox.Check(shapeA->Box.Extents, shapeB->Box.Extents, aNarrow, bNarrow, detailed, result);
                    break;

                case (int)Shape3DType.Capsule | (int)Shape3DType.Sphere << 16:
                    // result->InvertNormal is passed as contactPointAtSphere, so it decides which
                    // shape's surface receives the contact point.
                    hasCollision = CapsuleSphere.Check(shapeA->Capsule.Radius, shapeA->Capsule.Extent, shapeB->Sphere.Radius, aNarrow, bNarrow->Position, detailed, result, result->InvertNormal);
                    break;

                case (int)Shape3DType.Capsule | (int)Shape3DType.Capsule << 16:
                    // For each capsule, CapsuleCapsule.Check takes the extent before the radius,
                    // the reverse of the other capsule calls.
                    hasCollision = CapsuleCapsule.Check(shapeA->Capsule.Extent, shapeA->Capsule.Radius, shapeB->Capsule.Extent, shapeB->Capsule.Radius, aNarrow, bNarrow, detailed, result);
                    break;

                case (int)Shape3DType.Capsule | (int)Shape3DType.Box << 16:
                    hasCollision = CapsuleBox.Check(shapeA->Capsule.Radius, shapeA->Capsule.Extent, shapeB->Box.Extents, aNarrow, bNarrow, detailed, result);
                    break;
            }

            return hasCollision;
        }

        public static unsafe bool Check(Shape3D* shape, NarrowData3D* narrow, TriangleCCW* tri, bool detailed, bool useSmoothSphereMeshCollision, CollisionResultInfo3D* result)
        {
            var hasCollision = false;
            // Triangle checks exist for Sphere, Box and Capsule; any other type returns false.
            switch (shape->_type)
            {
                case Shape3DType.Sphere:
                    hasCollision = SphereTriangle.Check(shape->Sphere.Radius, narrow->Position, tri, detailed, useSmoothSphereMeshCollision, result);
                    break;

                case Shape3DType.Box:
                    hasCollision = BoxTriangle.Check(shape->Box.Extents, narrow, tri, detailed, result);
                    break;

                case Shape3DType.Capsule:
                    hasCollision = CapsuleTriangle.Check(shape->Capsule.Radius, shape->Capsule.Extent, narrow, tri, detailed, useSmoothSphereMeshCollision, result);
                    break;
            }

            return hasCollision;
        }

        /// <summary>
        /// With particular shape pairs it is easier to flip the shapes in response to the default symmetric ordering used during the broad phase.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static unsafe bool ShouldInvertShapes(Shape3D* shapeA, Shape3D* shapeB)
        {
            // True when B's type has all of Capsule's bits, when A's type value has the bit valued
            // 4, or for Box with Sphere. Swapping Box–Sphere gives the Sphere–Box case matched
            // above, and swapping a capsule into A matches the Capsule cases.
            var bitMask = (byte)(int)shapeA->_type | (byte)(int)shapeB->_type << 16;
            return (bitMask & (int)Shape3DType.Capsule << 16) == (int)Shape3DType.Capsule << 16
                || (bitMask & 4) == 4
                || bitMask == ((int)Shape3DType.Box | (int)Shape3DType.Sphere << 16);
        }
    }
}
