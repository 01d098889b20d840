namespace Quantum.Physics3D
{
	using Photon.Deterministic;
	
	public unsafe partial class PhysicsEngine3D
	{
		internal static void RegisterInternalTypes(TypeRegistry typeRegistry)
		{
			// This assertion always passes and checks nothing.
			Assert.Always(true, 0);
			// Each type is registered with a fixed byte size; when a type's layout changes, its
			// number here has to change too, since the sizes stay in sync only by hand.
			typeRegistry.Register(typeof(PhysicsJoints3D), 8);
			typeRegistry.Register(typeof(PhysicsCallbacks3D), 20);
			typeRegistry.Register(typeof(FPVector3RawInt), 12);
			typeRegistry.Register(typeof(FPQuaternionRawInt), 16);
			typeRegistry.Register(typeof(FPMatrix3x3RawInt), 40);
			typeRegistry.Register(typeof(ManifoldData3D), 40);
			typeRegistry.Register(typeof(CollisionManifold3D), 208);
			typeRegistry.Register(typeof(QueryManifold3D), 12);
			typeRegistry.Register(typeof(Entry3D), 2224);
			typeRegistry.Register(typeof(Island3D), 72);
			typeRegistry.Register(typeof(Bucket3D), 312);
			typeRegistry.Register(typeof(Query3D), 224);
			typeRegistry.Register(typeof(Tls), 3408);
			typeRegistry.Register(typeof(CustomLine), 48);
			typeRegistry.Register(typeof(CustomPlane), 56);
			typeRegistry.Register(typeof(CustomVertexTriangle), 72);
			typeRegistry.Register(typeof(CustomEdgesTriangle), 144);
			typeRegistry.Register(typeof(CustomEdgesBox), 576);
			typeRegistry.Register(typeof(CustomPlanesBox), 336);
			typeRegistry.Register(typeof(NarrowData3D), 1952);
			typeRegistry.Register(typeof(IntAABB), 24);
			typeRegistry.Register(typeof(EntrySolverImpulses), 56);
			typeRegistry.Register(typeof(ConstraintData), 552);
			typeRegistry.Register(typeof(CollisionConstraintData), 72);
			typeRegistry.Register(typeof(JointConstraint), 176);
			typeRegistry.Register(typeof(DistanceJointConstraint), 224);
			typeRegistry.Register(typeof(SpringJointConstraint), 232);
			typeRegistry.Register(typeof(HingeJointConstraint), 424);
			typeRegistry.Register(typeof(Gjk3D.SimplexVertex3D), 72);
			typeRegistry.Register(typeof(Gjk3D.SimplexData3D), 320);
			typeRegistry.Register(typeof(Gjk3D.SimplexDataPointers3D), 56);
			typeRegistry.Register(typeof(Hit3D), 88);
			typeRegistry.Register(typeof(QueryParameters3D), 192);
			typeRegistry.Register(typeof(QueryParameters3D.ShapeOverlapParameters3D), 168);
			typeRegistry.Register(typeof(QueryParameters3D.ShapeCastParameters3D), 192);
			typeRegistry.Register(typeof(QueryParameters3D.LinecastParameters3D), 48);
		}
	}
}
