/*
 * Tests two oriented boxes for overlap with a separating-axis check run twice, once in each box's
 * local frame, and gathers up to two contact points. Check sets up a Locals record over a stack
 * buffer. Collision runs CollideOrdered for A against B and then for B against A. Each pass moves
 * the other box into its frame with ChangeBase, projects it on the two local axes with Project,
 * and adds corners that lie inside with FindContactPoint. The smallest overlap across both passes
 * gives the penetration and normal, which Collision turns into world space.
 */
using Photon.Deterministic;
using System;
using System.Runtime.InteropServices;

namespace Quantum.Physics2D {

  internal partial class NarrowChecks {

    public static class BoxBox {

      /// <summary>
      /// Returns whether the boxes overlap. With detailed set, it writes penetration and normal and
      /// adds the first contact record; the second record is added only when contactSize is above
      /// one.
      /// </summary>
      public unsafe static bool Check(FPVector2 aExtents, NarrowData2D* aNarrow, FPVector2 bExtents, NarrowData2D* bNarrow, bool detailed, CollisionResultInfo2D* result) {
        // Four contact records of 24 bytes, the stride given by LocalsContact.SIZE. The buffer is
        // zeroed so every record, its flipped flag included, starts cleared.
        byte* bytes = stackalloc byte[24 * 4]; // At most 4 contacts
        for (int b = 0; b < 24 * 4; b++) {
          bytes[b] = 0;
        }
        // penetration starts at FP.MaxValue, so the first overlapping axis that Project sees
        // always replaces it.
        Locals locals = new Locals {
          penetration = FP.MaxValue,
          contacts    = bytes,
        };
        if (Collision(&locals, aExtents, bExtents, aNarrow, bNarrow)) {
          if (detailed) {
            LocalsContact* contacts = (LocalsContact*)locals.contacts;
            (*result).Penetration = locals.penetration;
            (*result).Normal      = locals.contactNormal;

            CollisionResultInfo2D.AddContactPoint(result, contacts[0].point);
            if (locals.contactSize > 1) {
              CollisionResultInfo2D.AddContactPoint(result, contacts[1].point);
            }
          }
          return true;
        }
        return false;
      }

      /// <summary>
      /// Both ordered passes must overlap; a separating axis in either frame ends the test. Locals
      /// carries the running minimum and the contacts across both passes. Project replaces only on
      /// a strictly smaller overlap, so on a tie the A-then-B order keeps the axis found first.
      /// </summary>
      private static unsafe bool Collision(Locals* locals, FPVector2 aExtents, FPVector2 bExtents, NarrowData2D* aNarrow, NarrowData2D* bNarrow) {
        if (!CollideOrdered(locals, aExtents, bExtents, aNarrow, bNarrow, false)) {
          return false;
        }
        if (!CollideOrdered(locals, bExtents, aExtents, bNarrow, aNarrow, true)) {
          return false;
        }

        // Project stored the winning axis, unnormalized, in the frame of the box that owned it. A
        // flipped axis came from B's frame and was turned toward A, so it is rotated by B and
        // negated. Otherwise it is rotated by A. Either way the normal ends up pointing toward B's
        // side.
        if (locals->flipped) {
          locals->contactNormal = -FPVector2.Rotate(locals->contactNormal, (*bNarrow).RotSin, (*bNarrow).RotCos).Normalized;
        } else {
          locals->contactNormal = FPVector2.Rotate(locals->contactNormal, (*aNarrow).RotSin, (*aNarrow).RotCos).Normalized;
        }

        // No corner of either box lay inside the other, as happens with a cross-shaped overlap, so
        // the contact is taken where the two boxes' centre lines cross.
        if (locals->contactSize == 0) {
          locals->contactNormal = locals->contactNormal.Normalized;
          var contacts          = (LocalsContact*)locals->contacts;
          if (locals->contactSize == 0) {
            // calculate contacts
            var tmp = FPVector2.Rotate(new FPVector2(aExtents.X, 0), (*aNarrow).RotSin, (*aNarrow).RotCos);
            // p11-p12 and p21-p22 are A's horizontal and vertical centre lines in world space;
            // p31-p32 and p41-p42 are B's vertical and horizontal ones.
            FPVector2 p11 = new FPVector2((*aNarrow).Position.X - tmp.X, (*aNarrow).Position.Y - tmp.Y);
            FPVector2 p12 = new FPVector2((*aNarrow).Position.X + tmp.X, (*aNarrow).Position.Y + tmp.Y);

            tmp = FPVector2.Rotate(new FPVector2(0, aExtents.Y), (*aNarrow).RotSin, (*aNarrow).RotCos);
            FPVector2 p21 = new FPVector2((*aNarrow).Position.X - tmp.X, (*aNarrow).Position.Y - tmp.Y);
            FPVector2 p22 = new FPVector2((*aNarrow).Position.X + tmp.X, (*aNarrow).Position.Y + tmp.Y);

            tmp = FPVector2.Rotate(new FPVector2(0, bExtents.Y), (*bNarrow).RotSin, (*bNarrow).RotCos);
            FPVector2 p31 = new FPVector2((*bNarrow).Position.X - tmp.X, (*bNarrow).Position.Y - tmp.Y);
            FPVector2 p32 = new FPVector2((*bNarrow).Position.X + tmp.X, (*bNarrow).Position.Y + tmp.Y);

            tmp = FPVector2.Rotate(new FPVector2(bExtents.X, 0), (*bNarrow).RotSin, (*bNarrow).RotCos);
            FPVector2 p41 = new FPVector2((*bNarrow).Position.X - tmp.X, (*bNarrow).Position.Y - tmp.Y);
            FPVector2 p42 = new FPVector2((*bNarrow).Position.X + tmp.X, (*bNarrow).Position.Y + tmp.Y);

            FPVector2 cp;

            // The first crossing found in this fixed order becomes the single contact. When no
            // pair crosses, the method still reports a hit and contactSize stays at zero.
            if (FPCollision.LineIntersectsLine(p12, p11, p32, p31, out cp)) {
              contacts[locals->contactSize++].point = cp;
              return true;
            }

            if (FPCollision.LineIntersectsLine(p12, p11, p42, p41, out cp)) {
              contacts[locals->contactSize++].point = cp;
              return true;
            }

            if (FPCollision.LineIntersectsLine(p22, p21, p32, p31, out cp)) {
              contacts[locals->contactSize++].point = cp;
              return true;
            }

            if (FPCollision.LineIntersectsLine(p22, p21, p42, p41, out cp)) {
              contacts[locals->contactSize++].point = cp;
              return true;
            }
            return true;
          }

        } else {
          // Each corner was recorded in the local frame of the box that served as reference in its
          // pass; flipped 1 means B's frame. The point is rotated by that box and offset by its
          // position to reach world space.
          for (int i = 0; i < locals->contactSize; i++) {
            LocalsContact* contacts = (LocalsContact*)locals->contacts;
            if (contacts[i].flipped == 1) {
              FPVector2 tempVec = FPVector2.Rotate(contacts[i].point, (*bNarrow).RotSin, (*bNarrow).RotCos);
              contacts[i].point = new FPVector2(tempVec.X + (*bNarrow).Position.X, tempVec.Y + (*bNarrow).Position.Y);
            } else {
              FPVector2 tempVec = FPVector2.Rotate(contacts[i].point, (*aNarrow).RotSin, (*aNarrow).RotCos);
              contacts[i].point = new FPVector2(tempVec.X + (*aNarrow).Position.X, tempVec.Y + (*aNarrow).Position.Y);
            }
          }
        }
        return true;
      }

      /// <summary>
      /// One pass with A as reference. B's corners are expressed in A's local frame, where A is
      /// axis-aligned and centred on the origin, so only A's two axes need testing. flipped tags
      /// the pass for Project and FindContactPoint.
      /// </summary>
      private static unsafe bool CollideOrdered(Locals* locals, FPVector2 aExtents, FPVector2 bExtents, NarrowData2D* A, NarrowData2D* B, bool flipped) {
        OOBB a = new OOBB();
        OOBB b = new OOBB();

        a.Set(aExtents);
        ChangeBase(&b, A, bExtents, B);

        // a.UR - a.UL is A's X axis scaled to its full width, (2 * extent X, 0), and a.UL - a.LL
        // is its Y axis, (0, 2 * extent Y).
        if (!Project(locals, a.UR - a.UL, &b, flipped)) {
          return false;
        }
        if (!Project(locals, a.UL - a.LL, &b, flipped)) {
          return false;
        }

        // Reached only when both axes overlap, so corners are gathered only for overlapping pairs.
        FindContactPoint(locals, &a, &b, flipped ? 1 : 0);
        return true;
      }

      /// <summary>
      /// Maps target's corners into reference's local frame. It rotates them by the target's
      /// rotation, shifts them by the centre offset, then rotates by the inverse of the reference's
      /// rotation (sine negated, cosine kept).
      /// </summary>
      private static unsafe void ChangeBase(OOBB* bShape, NarrowData2D* reference, FPVector2 targetExtent, NarrowData2D* target) {
        bShape->Set(targetExtent);

        FP refRotSin    = (*target).RotSin;
        FP refRotCos    = (*target).RotCos;

        bShape->UL      = FPVector2.Rotate(bShape->UL, refRotSin, refRotCos);
        bShape->UR      = FPVector2.Rotate(bShape->UR, refRotSin, refRotCos);
        bShape->LL      = FPVector2.Rotate(bShape->LL, refRotSin, refRotCos);
        bShape->LR      = FPVector2.Rotate(bShape->LR, refRotSin, refRotCos);

        FPVector2 dif   = (*target).Position - (*reference).Position;

        FPVector2 _ul   = bShape->UL + dif;
        FPVector2 _ur   = bShape->UR + dif;
        FPVector2 _ll   = bShape->LL + dif;
        FPVector2 _lr   = bShape->LR + dif;

        FP rotSin       = -(*reference).RotSin;
        FP rotCos       = (*reference).RotCos;

        bShape->UL      = FPVector2.Rotate(_ul, rotSin, rotCos);
        bShape->UR      = FPVector2.Rotate(_ur, rotSin, rotCos);
        bShape->LL      = FPVector2.Rotate(_ll, rotSin, rotCos);
        bShape->LR      = FPVector2.Rotate(_lr, rotSin, rotCos);
      }

      // ReSharper disable once CognitiveComplexity
      private static unsafe bool Project(Locals* locals, FPVector2 axis, OOBB* other, bool flipped) {
        // A's half-range on the axis comes from the axis length. For axis (4, 0), built from
        // extent X of 2, minA is min(-2, 0) = -2 and maxA is max(2, 0) = 2. This relies on one
        // component being zero and the other non-negative, as with both axes built by
        // CollideOrdered.
        FP minA    = FP.FromRaw(Math.Min(-axis.X.RawValue / 2, -axis.Y.RawValue / 2));

        FP maxA    = FP.FromRaw(Math.Max(axis.X.RawValue / 2, axis.Y.RawValue / 2));

        FP minB    = FP.MaxValue;
        FP maxB    = FP.MinValue;

        // With the axis along Y (X component zero), B's range is read from the Y coordinates of
        // its corners, otherwise from the X coordinates. No dot product is needed because B is
        // already in A's frame.
        if (axis.X == FP._0) {
          minB.RawValue = Math.Min(Math.Min(other->LL.Y.RawValue, other->UL.Y.RawValue), Math.Min(other->UR.Y.RawValue, other->LR.Y.RawValue));
          maxB.RawValue = Math.Max(Math.Max(other->LL.Y.RawValue, other->UL.Y.RawValue), Math.Max(other->UR.Y.RawValue, other->LR.Y.RawValue));
        } else {
          minB.RawValue = Math.Min(Math.Min(other->LL.X.RawValue, other->UL.X.RawValue), Math.Min(other->UR.X.RawValue, other->LR.X.RawValue));
          maxB.RawValue = Math.Max(Math.Max(other->LL.X.RawValue, other->UL.X.RawValue), Math.Max(other->UR.X.RawValue, other->LR.X.RawValue));
        }

        // Overlap
        if (minB.RawValue <= maxA.RawValue && maxB.RawValue >= minA.RawValue) {
          // The overlap depth is the smaller push in either direction. Example: A spans [-2, 2]
          // and B spans [1, 5], giving min(2 - 1, 5 - (-2)) = 1.
          long temp = Math.Min(maxA.RawValue - minB.RawValue, maxB.RawValue - minA.RawValue);
          // Only a strictly smaller depth replaces the stored one, together with its axis and the
          // pass flag.
          if (temp < locals->penetration.RawValue) {
            locals->flipped      = flipped;
            locals->contactNormal = axis;
            // The normal is turned toward B's side. For B spanning [1, 5] the sum 6 is positive,
            // so the axis is kept; a negative sum flips it.
            if (maxB.RawValue + minB.RawValue < 0) {
              locals->contactNormal = -axis;
            }

            locals->penetration.RawValue = temp;
          }

          return true;
        }

        return false;
      }

      // ReSharper disable once CognitiveComplexity
      private static unsafe void FindContactPoint(Locals* locals, OOBB* a, OOBB* b, int flipped) {
        // Adds corners of b that lie inside a, in a's frame, tagging each with the pass.
        // contactSize is shared by both passes, so at most two corners are kept in total, checked
        // in the order LL, UR, UL, LR.
        LocalsContact* contacts = (LocalsContact*)locals->contacts;

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->LL, a)) {
          contacts[locals->contactSize].point   = b->LL;
          contacts[locals->contactSize++].flipped = flipped;
        }

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->UR, a)) {
          contacts[locals->contactSize].point   = b->UR;
          contacts[locals->contactSize++].flipped = flipped;
        }

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->UL, a)) {
          contacts[locals->contactSize].point   = b->UL;
          contacts[locals->contactSize++].flipped = flipped;
        }

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->LR, a)) {
          contacts[locals->contactSize].point   = b->LR;
          contacts[locals->contactSize++].flipped = flipped;
        }
      }

      /// <summary>
      /// Inclusive bounds, so a corner on a's edge counts as inside. Min and Max are true bounds
      /// only for a shape whose corners are still as OOBB.Set left them, which holds for a in
      /// CollideOrdered.
      /// </summary>
      private static unsafe bool Inside(FPVector2 point, OOBB* shape) {
        return shape->Min.X.RawValue <= point.X.RawValue && point.X.RawValue <= shape->Max.X.RawValue &&
               shape->Min.Y.RawValue <= point.Y.RawValue && point.Y.RawValue <= shape->Max.Y.RawValue;
      }

      // ReSharper disable once InconsistentNaming
      public struct OOBB {
        /// <summary>
        /// Corner points of a rectangle. After Set they are axis-aligned and centred on the origin;
        /// ChangeBase then overwrites them with rotated, shifted corners.
        /// </summary>
        public FPVector2 UL;
        public FPVector2 LL;
        public FPVector2 UR;
        public FPVector2 LR;
        /// <summary>
        /// Min and Max alias LL and UR, so they hold the minimum and maximum only while the corners
        /// are axis-aligned.
        /// </summary>
        public readonly FPVector2 Min => LL;
        public readonly FPVector2 Max => UR;

        /// <summary>
        /// The same inclusive test as Inside, made against this box's own corners.
        /// </summary>
        public bool InsideLocal(FPVector2 point) {
          return LL.X.RawValue <= point.X.RawValue && point.X.RawValue <= UR.X.RawValue &&
                 LL.Y.RawValue <= point.Y.RawValue && point.Y.RawValue <= UR.Y.RawValue;
        }

        /// <summary>
        /// Returns the axis-aligned normal of the face nearest the point. The comparisons are
        /// strict, so a tie keeps the earlier face in the order Up, Down, Left, Right. Example:
        /// extents (2, 1) and point (1.8, 0) give distances 1, 1, 3.8 and 0.2, so the result is
        /// Right.
        /// </summary>
        internal FPVector2 NormalFromClosestFace(FPVector2 point) {
          FPVector2 normal     = FPVector2.Up;
          long upDistance       = Math.Abs(point.Y.RawValue - UR.Y.RawValue);
          long downDistance     = Math.Abs(point.Y.RawValue - LL.Y.RawValue);
          if (downDistance < upDistance) {
            upDistance          = downDistance;
            normal              = FPVector2.Down;
          }

          long leftDistance     = Math.Abs(point.X.RawValue - LL.X.RawValue);
          if (leftDistance < upDistance) {
            upDistance          = leftDistance;
            normal              = FPVector2.Left;
          }

          long rightDistance    = Math.Abs(point.X.RawValue - UR.X.RawValue);
          if (rightDistance < upDistance) {
            normal              = FPVector2.Right;
          }

          return normal;
        }


        /// <summary>
        /// Builds corners from half-extents. Extents (2, 1) give LL (-2, -1), LR (2, -1), UR (2, 1)
        /// and UL (-2, 1).
        /// </summary>
        public void Set(FPVector2 extents) {
          FPVector2 min = default;
          min.X.RawValue = -extents.X.RawValue;
          min.Y.RawValue = -extents.Y.RawValue;
          LR            = LL = min;
          LR.X          = extents.X;
          UL            = UR = extents;
          UL.X          = min.X;
        }
      }

      /// <summary>
      /// Running state shared by both CollideOrdered passes: the smallest overlap and its axis, the
      /// pass that produced it, and how many records of the buffer that contacts points to are
      /// filled.
      /// </summary>
      private struct Locals {
        public FP penetration;
        public FPVector2 contactNormal;
        public int contactSize;
        public bool flipped;
        public unsafe byte* contacts;
      }

      /// <summary>
      /// One contact record, with flipped at offset 0 and point at offset 8. Check's buffer assumes
      /// the 24-byte stride named by SIZE, so the layout and that buffer size must change together.
      /// </summary>
      [StructLayout(LayoutKind.Explicit)]
      private struct LocalsContact {
        public const int SIZE = 24;
        [FieldOffset(0)]
        public int flipped;
        [FieldOffset(8)]
        public FPVector2 point;
      }
    }

  }
}
