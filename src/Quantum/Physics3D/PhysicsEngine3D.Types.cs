/*
 * Registers the 3D physics engine's internal unmanaged types with a type registry, pairing each
 * type with its size in bytes. The work is one internal static method on the partial
 * PhysicsEngine3D class. It fills the registry it is given, keeps no state of its own and needs no
 * engine instance. The list is flat, with no branches, so supporting another internal struct means
 * adding one more Register call.
 */
namespace Quantum.Physics3D
{
	using Photon.Deterministic;
	
	public unsafe partial class PhysicsEngine3D
	{
		/// <summary>
		/// Adds one registry entry per type and returns nothing; being static, it can run before
		/// any PhysicsEngine3D exists.
		/// </summary>
		internal static void RegisterInternalTypes(TypeRegistry typeRegistry)
		{
			Assert.Always(true, 0);
			// Each type is registered with its byte size: its SIZE constant, or for a type without
			// one a number that has to follow its layout by hand.
			typeRegistry.Register(typeof(PhysicsJoints3D), PhysicsJoints3D.SIZE);
			typeRegistry.Register(typeof(PhysicsCallbacks3D), PhysicsCallbacks3D.SIZE);
			typeRegistry.Register(typeof(FPVector3RawInt), FPVector3RawInt.SIZE);
			typeRegistry.Register(typeof(FPQuaternionRawInt), FPQuaternionRawInt.SIZE);
			typeRegistry.Register(typeof(FPMatrix3x3RawInt), FPMatrix3x3RawInt.SIZE);
			typeRegistry.Register(typeof(ManifoldData3D), ManifoldData3D.SIZE);
			typeRegistry.Register(typeof(CollisionManifold3D), CollisionManifold3D.SIZE);
			typeRegistry.Register(typeof(QueryManifold3D), 12);
			typeRegistry.Register(typeof(Entry3D), Entry3D.SIZE);
			typeRegistry.Register(typeof(Island3D), Island3D.SIZE);
			typeRegistry.Register(typeof(Bucket3D), Bucket3D.SIZE);
			typeRegistry.Register(typeof(Query3D), Query3D.SIZE);
			typeRegistry.Register(typeof(Tls), Tls.SIZE);
			// CustomLine through CustomEdgesTriangle are given literal sizes, while the two box
			// variants just below use their SIZE constants.
			typeRegistry.Register(typeof(CustomLine), 48);
			typeRegistry.Register(typeof(CustomPlane), 56);
			typeRegistry.Register(typeof(CustomVertexTriangle), 72);
			typeRegistry.Register(typeof(CustomEdgesTriangle), 144);
			typeRegistry.Register(typeof(CustomEdgesBox), CustomEdgesBox.SIZE);
			typeRegistry.Register(typeof(CustomPlanesBox), CustomPlanesBox.SIZE);
			typeRegistry.Register(typeof(NarrowData3D), NarrowData3D.SIZE);
			typeRegistry.Register(typeof(IntAABB), IntAABB.SIZE);
			typeRegistry.Register(typeof(EntrySolverImpulses), EntrySolverImpulses.SIZE);
			typeRegistry.Register(typeof(ConstraintData), ConstraintData.SIZE);
			typeRegistry.Register(typeof(CollisionConstraintData), CollisionConstraintData.SIZE);
			typeRegistry.Register(typeof(JointConstraint), JointConstraint.SIZE);
			typeRegistry.Register(typeof(DistanceJointConstraint), DistanceJointConstraint.SIZE);
			typeRegistry.Register(typeof(SpringJointConstraint), SpringJointConstraint.SIZE);
			typeRegistry.Register(typeof(HingeJointConstraint), HingeJointConstraint.SIZE);
			// Nested structs are registered through their outer type name, here Gjk3D and below
			// QueryParameters3D, and each nested type gets its own entry apart from its container.
			typeRegistry.Register(typeof(Gjk3D.SimplexVertex3D), Gjk3D.SimplexVertex3D.SIZE);
			typeRegistry.Register(typeof(Gjk3D.SimplexData3D), Gjk3D.SimplexData3D.SIZE);
			typeRegistry.Register(typeof(Gjk3D.SimplexDataPointers3D), Gjk3D.SimplexDataPointers3D.SIZE);
			typeRegistry.Register(typeof(Hit3D), Hit3D.SIZE);
			typeRegistry.Register(typeof(QueryParameters3D), QueryParameters3D.SIZE);
			typeRegistry.Register(typeof(QueryParameters3D.ShapeOverlapParameters3D), 168);
			typeRegistry.Register(typeof(QueryParameters3D.ShapeCastParameters3D), 192);
			typeRegistry.Register(typeof(QueryParameters3D.LinecastParameters3D), 48);
		}
	}
}
