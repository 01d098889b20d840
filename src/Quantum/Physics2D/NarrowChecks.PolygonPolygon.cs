/*
 * Tests two convex polygons with separating axes, then clips the incident face against the
 * reference face to get up to two contact points. Check rejects far pairs with a bounding-circle
 * test and asks FindAxisLeastPenetration for the least-separated face of each polygon. It picks
 * the reference polygon with a bias toward a, and FindIncidentFace takes the incident polygon's
 * face most opposed to the reference normal. Clip trims that face to the reference face's side
 * planes, and points behind the reference face become contacts with an averaged depth. Polygon
 * loads vertices, normals, position and rotation from an asset, a box or a physics entry.
 */
using Photon.Deterministic;
using System;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class PolygonPolygon {

      private const long RAW_0_95 = 62259; //0.95f;
      private const long RAW_0_01 = 655; //0.01f;

      public unsafe static bool Check(Polygon* a, Polygon* b, bool detailed, CollisionResultInfo2D* result) {
        if (!FPCollision.CircleIntersectsCircle((*a).Position, (*a).Radius, (*b).Position, (*b).Radius)) {
          return false;
        }

        // Each call returns the largest signed distance of the other polygon from any face of the
        // first. Zero or more means a separating face exists.
        long penetrationAtoB = FindAxisLeastPenetration(out int faceA, a, b);
        if (penetrationAtoB >= 0) {
          return false;
        }

        long penetrationBtoA = FindAxisLeastPenetration(out int faceB, b, a);
        if (penetrationBtoA >= 0) {
          return false;
        }

        // a holds the reference face unless b's face is clearly less penetrated: a wins when its
        // value is at least 0.95 of b's plus 0.01 of its own. Example: -0.1 against -0.2 gives a
        // bar of -0.191, so a; -0.2 against -0.1 gives -0.097, so b.
        bool flip;
        int referenceIndex;
        Polygon* refPoly, incPoly;

        //Determine which shape contains reference face
        if (penetrationAtoB >= (((penetrationBtoA * RAW_0_95 + FP._0_50.RawValue) >> 16) + ((penetrationAtoB * RAW_0_01 + FP._0_50.RawValue) >> 16))) {
          refPoly = a;
          incPoly = b;
          referenceIndex = faceA;
          flip = false;
        } else {
          refPoly = b;
          incPoly = a;
          referenceIndex = faceB;
          flip = true;
        }

        // Compute incident face
        FPVector2* incidentFace = stackalloc FPVector2[2];
        // Writes the two world-space endpoints of the incident face into the stack buffer.
        FindIncidentFace(incidentFace, refPoly, incPoly, referenceIndex);

        FPVector2* v1 = (*refPoly).Vertices;

        // The reference face runs from vertex referenceIndex to the next vertex, wrapping, and
        // both ends are rotated and offset into world space. ax and ax1 keep the original X
        // because X is overwritten before Y is computed.
        FPVector2 v11 = v1[referenceIndex];
        referenceIndex = referenceIndex + 1 == (*refPoly).VerticesCount ? 0 : referenceIndex + 1;
        FPVector2 v12                      = v1[referenceIndex];
        FP ax  = v11.X;
        FP ax1 = v12.X;

        v11.X.RawValue = ((ax.RawValue * (*refPoly).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((v11.Y.RawValue * (*refPoly).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        v11.Y.RawValue = ((ax.RawValue * (*refPoly).RotSin.RawValue + FP._0_50.RawValue) >> 16) + ((v11.Y.RawValue * (*refPoly).RotCos.RawValue + FP._0_50.RawValue) >> 16);
        v11.X.RawValue += (*refPoly).Position.X.RawValue;
        v11.Y.RawValue += (*refPoly).Position.Y.RawValue;

        v12.X.RawValue = ((ax1.RawValue * (*refPoly).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((v12.Y.RawValue * (*refPoly).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        v12.Y.RawValue = ((ax1.RawValue * (*refPoly).RotSin.RawValue + FP._0_50.RawValue) >> 16) + ((v12.Y.RawValue * (*refPoly).RotCos.RawValue + FP._0_50.RawValue) >> 16);
        v12.X.RawValue += (*refPoly).Position.X.RawValue;
        v12.Y.RawValue += (*refPoly).Position.Y.RawValue;

        // Clip incident face to reference face side planes (due to floating point error, possible to not have required points
        FPVector2 refEdge;
        // refEdge is the unit direction of the reference face.
        refEdge.X.RawValue = v12.X.RawValue - v11.X.RawValue;
        refEdge.Y.RawValue = v12.Y.RawValue - v11.Y.RawValue;
        refEdge            = FPVector2.Normalize(refEdge);

        // Orthogonalize
        FPVector2 tang1;
        // For the box vertex order set in Polygon.Set, face 0 runs from UL to LL, so refEdge is
        // (0, -1) and tang1 is (-1, 0), equal to Normals[0].
        tang1.X.RawValue = refEdge.Y.RawValue;
        tang1.Y.RawValue = -refEdge.X.RawValue;

        // The first clip keeps points at or beyond v11 along refEdge, the second those at or
        // before v12, so only the part within the reference face's span survives. Fewer than two
        // surviving points ends the test.
        long len = -((refEdge.X.RawValue * v11.X.RawValue + FP._0_50.RawValue) >> 16);
        len -= (refEdge.Y.RawValue * v11.Y.RawValue + FP._0_50.RawValue) >> 16;

        FPVector2 negSide;
        negSide.X.RawValue = (-refEdge.X).RawValue;
        negSide.Y.RawValue = (-refEdge.Y).RawValue;
        if (Clip(ref negSide, len, incidentFace) < 2) {
          return false;
        }

        len = (refEdge.X.RawValue * v12.X.RawValue + FP._0_50.RawValue) >> 16;
        len += (refEdge.Y.RawValue * v12.Y.RawValue + FP._0_50.RawValue) >> 16;

        if (Clip(ref refEdge, len, incidentFace) < 2) {
          return false;
        }

        if (!detailed) {
          return true;
        }
        // Clipped to contact points

        //Compute contact result
        long max = (tang1.X.RawValue * v11.X.RawValue + FP._0_50.RawValue) >> 16;
        max += (tang1.Y.RawValue * v11.Y.RawValue + FP._0_50.RawValue) >> 16;

        // max is the reference face's offset along tang1, so max minus a point's projection is
        // that point's depth behind the face. The normal is tang1, negated when b holds the
        // reference face, so its direction relative to a is the same whichever polygon holds it.
        if (flip) {
          (*result).Normal.X.RawValue = -tang1.X.RawValue;
          (*result).Normal.Y.RawValue = -tang1.Y.RawValue;
        } else {
          (*result).Normal = tang1;
        }

        int totalContactsClipped = 0;

        // Each point at or behind the reference face becomes a contact, and with two the depths
        // are averaged. Example: depths 0.2 and 0.1 give 0.15.
        long computed = (tang1.X.RawValue * incidentFace[0].X.RawValue + FP._0_50.RawValue) >> 16;
        computed += (tang1.Y.RawValue * incidentFace[0].Y.RawValue + FP._0_50.RawValue) >> 16;
        computed = max - computed;

        //If possible penetration
        if (computed >= 0) {
          CollisionResultInfo2D.AddContactPoint(result, incidentFace[0]);
          (*result).Penetration.RawValue = computed;
          totalContactsClipped++;
        }

        computed = (tang1.X.RawValue * incidentFace[1].X.RawValue + FP._0_50.RawValue) >> 16;
        computed += (tang1.Y.RawValue * incidentFace[1].Y.RawValue + FP._0_50.RawValue) >> 16;
        computed = max - computed;

        if (computed >= 0) {
          CollisionResultInfo2D.AddContactPoint(result, incidentFace[1]);
          (*result).Penetration.RawValue += computed;
          totalContactsClipped++;
          (*result).Penetration.RawValue /= totalContactsClipped;
        }

        // We're not clipping anything
        if ((*result).ContactPointsCount <= 0) {
          return false;
        }

        return true;
      }

      /// <summary>
      /// For each face of a, takes b's vertex reaching deepest against the face normal and measures
      /// its signed distance from the face, all in b's local frame. Returns the largest distance
      /// and its face; a positive value means that face separates the polygons.
      /// </summary>
      private unsafe static long FindAxisLeastPenetration(out int faceIndex, Polygon* a, Polygon* b) {
        long bestDistanceX                   = FP.MinValue.RawValue + FP._1.RawValue; // Prevent overflow when computing penetration
        int bestIndex                       = 0;

        FPVector2* aVertices                 = (*a).Vertices;
        FPVector2* aNormals                  = (*a).Normals;
        long rotSin                         = (*a).RotSin.RawValue;
        long rotCos                         = (*a).RotCos.RawValue;

        FPVector2* bVertices                 = (*b).Vertices;
        long rotSin2                        = (*b).RotSin.RawValue;
        long rotCos2                        = (*b).RotCos.RawValue;

        long lastDot                        = long.MaxValue;

        FPVector2 n, s, supportPoint = FPVector2.Zero, p, inv, localPoint = FPVector2.Zero;

        // Faces are visited from last to first.
        for (int i = (*a).VerticesCount - 1; i >= 0; --i) {

          // Face i's normal goes from a's frame to world space by forward rotation with a's angle,
          // then into b's frame by inverse rotation with b's angle.
          n.X.RawValue                       = aNormals[i].X.RawValue;
          n.Y.RawValue                       = aNormals[i].Y.RawValue;

          // Retrieve support point from B along -n
          s.X.RawValue                       = ((n.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((n.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
          s.Y.RawValue                       = ((n.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((n.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16);
          n.X.RawValue                       = ((s.X.RawValue * rotCos2 + FP._0_50.RawValue) >> 16) + ((s.Y.RawValue * rotSin2 + FP._0_50.RawValue) >> 16);
          n.Y.RawValue                       = ((s.Y.RawValue * rotCos2 + FP._0_50.RawValue) >> 16) - ((s.X.RawValue * rotSin2 + FP._0_50.RawValue) >> 16);

          // Find vertex of cur face along -n
          inv.X.RawValue                     = -n.X.RawValue;
          inv.Y.RawValue                     = -n.Y.RawValue;

          // The support point is b's vertex with the largest projection on -n, the one reaching
          // deepest through the face.
          long v = FP.MinValue.RawValue;
          supportPoint = FPVector2.Zero;
          for (int j = (*b).VerticesCount - 1; j >= 0; --j) {
            FPVector2 bVert                  = bVertices[j];
            long curDot                     = ((bVert.X.RawValue * inv.X.RawValue + FP._0_50.RawValue) >> 16) + ((bVert.Y.RawValue * inv.Y.RawValue + FP._0_50.RawValue) >> 16);

            if (curDot > v) {
              supportPoint.X.RawValue        = bVert.X.RawValue;
              supportPoint.Y.RawValue        = bVert.Y.RawValue;
              v                              = curDot;
            }
          }

          // Transform Vertex to world Space

          localPoint = aVertices[i];
          // Vertex i of a is moved to world space, made relative to b's position, and rotated into
          // b's frame.
          p.X.RawValue                       = ((localPoint.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((localPoint.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
          p.Y.RawValue                       = ((localPoint.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((localPoint.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16);
          p.X.RawValue                       = p.X.RawValue + (*a).Position.X.RawValue - (*b).Position.X.RawValue;
          p.Y.RawValue                       = p.Y.RawValue + (*a).Position.Y.RawValue - (*b).Position.Y.RawValue;


          localPoint                      = p;
          p.X.RawValue                       = ((localPoint.X.RawValue * rotCos2 + FP._0_50.RawValue) >> 16) + ((localPoint.Y.RawValue * rotSin2 + FP._0_50.RawValue) >> 16);
          p.Y.RawValue                       = ((localPoint.Y.RawValue * rotCos2 + FP._0_50.RawValue) >> 16) - ((localPoint.X.RawValue * rotSin2 + FP._0_50.RawValue) >> 16);

          // Compute distance
          FPVector2 localPointA;
          localPointA.X.RawValue            = supportPoint.X.RawValue - p.X.RawValue;
          localPointA.Y.RawValue            = supportPoint.Y.RawValue - p.Y.RawValue;

          // d is the support point's signed distance from face i along its normal; positive means
          // outside the face.
          long d                           = ((n.X.RawValue * localPointA.X.RawValue + FP._0_50.RawValue) >> 16) + ((n.Y.RawValue * localPointA.Y.RawValue + FP._0_50.RawValue) >> 16);

          // The face's second vertex is brought into b's frame the same way.
          FPVector2 localPointB = aVertices[(i + 1) % (*a).VerticesCount];
          FPVector2 finalPoint = FPVector2.Zero;
          finalPoint.X.RawValue              = ((localPointB.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((localPointB.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
          finalPoint.Y.RawValue              = ((localPointB.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((localPointB.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16);
          localPointB.X.RawValue             = finalPoint.X.RawValue;
          localPointB.Y.RawValue             = finalPoint.Y.RawValue;
          localPointB.X.RawValue             = localPointB.X.RawValue + (*a).Position.X.RawValue - (*b).Position.X.RawValue;
          localPointB.Y.RawValue             = localPointB.Y.RawValue + (*a).Position.Y.RawValue - (*b).Position.Y.RawValue;

          finalPoint.X.RawValue              = ((localPointB.X.RawValue * rotCos2 + FP._0_50.RawValue) >> 16) + ((localPointB.Y.RawValue * rotSin2 + FP._0_50.RawValue) >> 16);
          finalPoint.Y.RawValue              = ((localPointB.Y.RawValue * rotCos2 + FP._0_50.RawValue) >> 16) - ((localPointB.X.RawValue * rotSin2 + FP._0_50.RawValue) >> 16);
          localPointB.X.RawValue             = finalPoint.X.RawValue;
          localPointB.Y.RawValue             = finalPoint.Y.RawValue;



          FPVector2 pointBToSupport;
          pointBToSupport.X.RawValue         = supportPoint.X.RawValue - localPointB.X.RawValue;
          pointBToSupport.Y.RawValue         = supportPoint.Y.RawValue - localPointB.Y.RawValue;

          // determinant is the dot product of the vectors from the face's two end vertices to the
          // support point; its magnitude breaks near-ties.
          long determinant = (pointBToSupport.X.RawValue * localPointA.X.RawValue + FP._0_50.RawValue) >> 16;
          determinant += (pointBToSupport.Y.RawValue * localPointA.Y.RawValue + FP._0_50.RawValue) >> 16;

          long val = Math.Abs(determinant);
          // A d within FP.EN3 of the best counts as a tie and wins only with a smaller magnitude;
          // a clearly larger d always wins.
          if (Math.Abs(d - bestDistanceX) < FP.EN3.RawValue) {
            if (val < lastDot) {
              lastDot = val;
              bestDistanceX = d;
              bestIndex = i;
            }
          } else if (d > bestDistanceX) {

            if (val < lastDot) {
              lastDot = val;
            }

            bestDistanceX = d;
            bestIndex = i;
          }
        }

        faceIndex = bestIndex;

        return bestDistanceX;
      }

      /// <summary>
      /// Picks the face of incPoly whose normal is most opposed to the reference normal, and writes
      /// its two vertices, in world space, to v[0] and v[1].
      /// </summary>
      private unsafe static void FindIncidentFace(FPVector2* v, Polygon* refPoly, Polygon* incPoly, int referenceIndex) {
        FPVector2* referenceNormals = (*refPoly).Normals;
        FPVector2* incidentNormals  = (*incPoly).Normals;
        FPVector2* incidentVertices = (*incPoly).Vertices;
        long rotSin                 = (*incPoly).RotSin.RawValue;
        long rotCos                 = (*incPoly).RotCos.RawValue;

        // Calculate normal in incident's frame of reference

        FPVector2 referenceNormal              = referenceNormals[referenceIndex];
        // The reference normal goes from refPoly's frame to world space by forward rotation, then
        // into incPoly's frame by inverse rotation.
        FPVector2 ax                           = referenceNormal;
        referenceNormal.X.RawValue             = ((ax.X.RawValue * (*refPoly).RotCos.RawValue + FP._0_50.RawValue) >> 16) - ((ax.Y.RawValue * (*refPoly).RotSin.RawValue + FP._0_50.RawValue) >> 16);
        referenceNormal.Y.RawValue             = ((ax.X.RawValue * (*refPoly).RotSin.RawValue + FP._0_50.RawValue) >> 16) + ((ax.Y.RawValue * (*refPoly).RotCos.RawValue + FP._0_50.RawValue) >> 16);

        ax = referenceNormal;
        referenceNormal.X.RawValue             = ((ax.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) + ((ax.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16);
        referenceNormal.Y.RawValue             = ((ax.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((ax.X.RawValue * rotSin + FP._0_50.RawValue) >> 16);

        // Find most anti-normal face on incident polygon
        int incidentFace = 0;

        // The smallest dot wins. Because the loop runs downward with a strict comparison, a tie
        // keeps the higher index.
        long minDot = FP.MaxValue.RawValue;
        for (int i = (*incPoly).VerticesCount - 1; i >= 0; --i) {
          FPVector2 incNormal                  = incidentNormals[i];
          long dot                             = ((referenceNormal.X.RawValue * incNormal.X.RawValue + FP._0_50.RawValue) >> 16) + ((referenceNormal.Y.RawValue * incNormal.Y.RawValue + FP._0_50.RawValue) >> 16);

          if (dot < minDot) {
            minDot = dot;
            incidentFace = i;
          }
        }

        // Assign face vertices for incidentFace

        FPVector2 normal = incidentVertices[incidentFace];
        // Face i runs from vertex i to vertex i + 1, wrapping, and both vertices are rotated by
        // the incident angle and offset by its position.
        v->X.RawValue                          = ((normal.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((normal.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16) + (*incPoly).Position.X.RawValue;
        v->Y.RawValue                          = ((normal.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((normal.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16) + (*incPoly).Position.Y.RawValue;


        incidentFace = incidentFace + 1 >= (*incPoly).VerticesCount ? 0 : incidentFace + 1;
        
        FPVector2 incidentNormal             = incidentVertices[incidentFace];
        FPVector2 localPoly                  = new FPVector2();
        localPoly.X.RawValue                 = ((incidentNormal.X.RawValue * rotCos + FP._0_50.RawValue) >> 16) - ((incidentNormal.Y.RawValue * rotSin + FP._0_50.RawValue) >> 16) + (*incPoly).Position.X.RawValue;
        localPoly.Y.RawValue                 = ((incidentNormal.X.RawValue * rotSin + FP._0_50.RawValue) >> 16) + ((incidentNormal.Y.RawValue * rotCos + FP._0_50.RawValue) >> 16) + (*incPoly).Position.Y.RawValue;

        v[1].X.RawValue = localPoly.X.RawValue;
        v[1].Y.RawValue = localPoly.Y.RawValue;
      }

      /// <summary>
      /// Keeps the part of the two-point segment where n·p &lt;= c. Kept points are copied first.
      /// When one side is strictly negative and the other positive, the crossing at alpha = d1 /
      /// (d1 - d2) is added, so at most two points result and both are written back into face.
      /// Example: d1 -1 and d2 3 keep face[0] and add the point a quarter of the way to face[1].
      /// </summary>
      private unsafe static int Clip(ref FPVector2 n, long c, FPVector2* face) {

        int sp = 0;
        byte* bytes = stackalloc byte[32];
        FPVector2* ou = (FPVector2*)bytes;
        ou[0] = face[0];
        ou[1] = face[1];

        long d1 = ((n.X.RawValue * face[0].X.RawValue + FP._0_50.RawValue) >> 16);
        d1 += (n.Y.RawValue * face[0].Y.RawValue + FP._0_50.RawValue) >> 16;
        d1 -= c;

        long d2 = ((n.X.RawValue * face[1].X.RawValue + FP._0_50.RawValue) >> 16);
        d2 += (n.Y.RawValue * face[1].Y.RawValue + FP._0_50.RawValue) >> 16;
        d2 -= c;

        if (d1 <= 0)
          ou[sp++] = face[0];

        if (d2 <= 0)
          ou[sp++] = face[1];

        // The product is rounded to fixed-point scale before the sign test, so a negative product
        // too small to survive the shift adds no crossing.
        if (((d1 * d2 + FP._0_50.RawValue) >> 16) < 0) {
          long alpha = (d1 << 16) / (d1 - d2);

          FPVector2 dif;
          dif.X.RawValue = face[1].X.RawValue - face[0].X.RawValue;
          dif.Y.RawValue = face[1].Y.RawValue - face[0].Y.RawValue;

          FPVector2 alphaOut;
          alphaOut.X.RawValue = ((dif.X.RawValue * alpha + FP._0_50.RawValue) >> 16) + face[0].X.RawValue;
          alphaOut.Y.RawValue = ((dif.Y.RawValue * alpha + FP._0_50.RawValue) >> 16) + face[0].Y.RawValue;
          ou[sp].X.RawValue = alphaOut.X.RawValue;
          ou[sp].Y.RawValue = alphaOut.Y.RawValue;
          sp++;
        }

        face[0] = ou[0];
        face[1] = ou[1];

        return sp;
      }

      /// <summary>
      /// Convex polygon data for the narrow checks: local vertices and normals behind pointers,
      /// with normal i belonging to the face from vertex i to vertex i + 1 as the box setup and the
      /// checks use it. It also holds the world position, a bounding radius, and the rotation sine
      /// and cosine.
      /// </summary>
      public struct Polygon {
        public FPVector2 Position;
        public FP Radius;
        public unsafe FPVector2* Vertices;
        public unsafe FPVector2* Normals;
        public int VerticesCount;
        public int NormalsCount;
        public FP RotSin;
        public FP RotCos;

        /// <summary>
        /// Points at the asset's runtime buffers instead of copying them; Position adds the
        /// centroid to the transform position.
        /// </summary>
        public unsafe void Set(ref PolygonCollider polygonAsset, Transform2D* transform) {
          Normals = polygonAsset.RuntimeData.NormalsBuffer;
          Vertices = polygonAsset.RuntimeData.VerticesBuffer;
          NormalsCount = polygonAsset.Normals.Length;
          VerticesCount = polygonAsset.Vertices.Length;
          Position = (*transform).Position + polygonAsset.Centroid;
          Radius = polygonAsset.Radius;
          FPMath.SinCos((*transform).Rotation, out RotSin, out RotCos);
        }

        /// <summary>
        /// Builds a box as vertices UL, LL, LR, UR with normals Left, Down, Right, Up. These are
        /// written into the Tls buffers obtained for frame.Thread rather than into owned storage,
        /// so anything else using those buffers sees, and can overwrite, these values.
        /// </summary>
        public unsafe void Set(FrameThreadSafe frame, Shape2D.BoxShape boxShape, Transform2D* transform) {
          Radius                            = boxShape.Extents.Magnitude;
          NormalsCount                      = 4;
          VerticesCount                     = 4;

          Tls* tls                          = (*frame.Context.Physics2D._scene).GetTLS(frame.Thread);
          Vertices                          = tls->BoxVertices;
          Normals                           = tls->BoxNormals;

          BoxBox.OOBB extent                = new BoxBox.OOBB();
          extent.Set(boxShape.Extents);

          (*Vertices)                    = extent.UL;
          Vertices[1]                       = extent.LL;
          Vertices[2]                       = extent.LR;
          Vertices[3]                       = extent.UR;

          (*Normals)                     = FPVector2.Left;
          Normals[1]                        = FPVector2.Down;
          Normals[2]                        = FPVector2.Right;
          Normals[3]                        = FPVector2.Up;

          Position                          = (*transform).Position;
          FPMath.SinCos((*transform).Rotation, out RotSin, out RotCos);
        }
        /// <summary>
        /// Loads from a physics entry: a polygon reuses the entry's pointers and broad radius, and
        /// a box is built as in the overload above. Any other shape type returns before Position
        /// and rotation are set.
        /// </summary>
        public unsafe void Set(FrameThreadSafe frame, Entry2D* entry) {
          Shape2D* shape                    = (*entry).Shape;
          switch ((*shape)._type ) {
            case Shape2DType.Polygon: {
              Vertices                      = (*entry).Polygon.Vertices;
              Normals                       = (*entry).Polygon.Normals;
              Radius                        = (*(*entry).Shape).Polygon._broadRadius;
              VerticesCount                 = (*entry).Polygon.VerticesCount;
              NormalsCount                  = (*entry).Polygon.NormalsCount;
              break;
            }
            case Shape2DType.Box: {
              Radius                        = shape->BroadRadius;
              NormalsCount                  = 4;
              VerticesCount                 = 4;

              Tls* tls                      = (*frame.Context.Physics2D._scene).GetTLS(frame.Thread);
              Vertices                      = tls->BoxVertices;
              Normals                       = tls->BoxNormals;

              BoxBox.OOBB extent            = new BoxBox.OOBB();
              extent.Set(shape->Box.Extents);

              (*Vertices)                   = extent.UL;
              Vertices[1]                   = extent.LL;
              Vertices[2]                   = extent.LR;
              Vertices[3]                   = extent.UR;

              (*Normals)                    = FPVector2.Left;
              Normals[1]                    = FPVector2.Down;
              Normals[2]                    = FPVector2.Right;
              Normals[3]                    = FPVector2.Up;
              break;
            }
            default: return;
          }
          
          Position                          = (*entry).Narrow.Position;
          RotSin                            = (*entry).Narrow.RotSin;
          RotCos                            = (*entry).Narrow.RotCos;
        }
      }
    }

  }
}
