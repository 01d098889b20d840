using System;
using System.Diagnostics;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// Used to draw shapes when using Quantum Gizmos.
  ///
  /// <para>Those gizmos are all drawn when inside the Quantum simulation tick.</para>
  /// </summary>
  public static class Draw {
    /// <summary>
    /// Font size used by Text when the caller passes none.
    /// </summary>
    const int DefaultFontSize = 12;
    /// <summary>
    /// Callbacks registered by the host; each stays null until an Init call sets it, and every draw
    /// method returns without effect while its callback is null.
    /// </summary>
    static Action<DebugRay>        _drawRay        = null;
    static Action<DebugLine>       _drawLine       = null;
    static Action<DebugCircle>     _drawCircle     = null;
    static Action<DebugSphere>     _drawSphere     = null;
    static Action<DebugRectangle>  _drawRectangle  = null;
    static Action<DebugBox>        _drawBox        = null;
    static Action<DebugCapsule>    _drawCapsule    = null;
    static Action<DebugText>       _drawText       = null;
    static Action                  _clear          = null;
    
    [Obsolete("Use the Init method with the text drawer")]
    public static void Init(Action<DebugRay> drawRay,
      Action<DebugLine>     drawLine, 
      Action<DebugCircle>   drawCircle, 
      Action<DebugSphere>   drawSphere, 
      Action<DebugRectangle>drawRectangle, 
      Action<DebugBox>      drawBox, 
      Action<DebugCapsule>  drawCapsule,
      Action                clear) {
      // This overload has no text drawer, so any text callback from an earlier Init is dropped and
      // Text draws nothing afterwards.
      _drawText       = null;
      _drawRay        = drawRay;
      _drawLine       = drawLine;
      _drawCircle     = drawCircle;
      _drawSphere     = drawSphere;
      _drawRectangle  = drawRectangle;
      _drawBox        = drawBox;
      _drawCapsule    = drawCapsule;
      _clear          = clear;
    }

    [Obsolete("Use the Init method with the capsule drawer")]
    public static void Init(Action<DebugRay> drawRay,
      Action<DebugLine>     drawLine,
      Action<DebugCircle>   drawCircle,
      Action<DebugSphere>   drawSphere,
      Action<DebugRectangle>drawRectangle,
      Action<DebugBox>      drawBox,
      Action                clear) {
      // This overload leaves the text callback untouched, so one set by an earlier Init keeps
      // working.
      _drawRay        = drawRay;
      _drawLine       = drawLine;
      _drawCircle     = drawCircle;
      _drawSphere     = drawSphere;
      _drawRectangle  = drawRectangle;
      _drawBox        = drawBox;
      // This overload has no capsule drawer, so capsule requests are ignored until a later Init
      // supplies one.
      _drawCapsule    = null;
      _clear          = clear;
    }

    /// <summary>
    /// Initializes the gizmos drawer
    /// </summary>
    /// <param name="drawRay"></param>
    /// <param name="drawLine"></param>
    /// <param name="drawCircle"></param>
    /// <param name="drawSphere"></param>
    /// <param name="drawRectangle"></param>
    /// <param name="drawBox"></param>
    /// /// <param name="drawCapsule"></param>
    /// <param name="drawText"></param>
    /// <param name="clear"></param>
    public static void Init(Action<DebugRay>      drawRay,
                            Action<DebugLine>     drawLine,
                            Action<DebugCircle>   drawCircle,
                            Action<DebugSphere>   drawSphere,
                            Action<DebugRectangle>drawRectangle,
                            Action<DebugBox>      drawBox,
                            Action<DebugCapsule>  drawCapsule,
                            Action<DebugText>     drawText,
                            Action                clear) {
      // Every callback is replaced, and null arguments are allowed; a null one simply turns that
      // kind of drawing off.
      _drawText       = drawText;
      _drawRay        = drawRay;
      _drawLine       = drawLine;
      _drawCircle     = drawCircle;
      _drawSphere     = drawSphere;
      _drawRectangle  = drawRectangle;
      _drawBox        = drawBox;
      _drawCapsule    = drawCapsule;
      _clear          = clear;
    }

    /// <summary>
    /// Resets the gizmos drawer to prepare for an initialization
    /// </summary>
    public static void Reset() {
      // After Reset every draw method and Clear become no-ops until Init is called again.
      _drawRay        = null;
      _drawLine       = null;
      _drawCircle     = null;
      _drawSphere     = null;
      _drawRectangle  = null;
      _drawBox        = null;
      _drawCapsule    = null;
      _drawText       = null;
      _clear          = null;
    }

    /// <summary>
    /// Clears the gizmos drawer by calling the draw implementations.
    /// </summary>
    public static void Clear() {
      // Clear can run before Init or after Reset without failing.
      if (_clear == null) return;
      _clear();
    }

    /// <summary>
    /// Uses DebugDraw to draw this shape at given position
    /// </summary>
    /// <param name="shape"></param>
    /// <param name="center"></param>
    /// <param name="rotation"></param>
    /// <param name="color"></param>
    /// <param name="wire"></param>
    [Conditional("DEBUG")]
    public static unsafe void Shape(FrameBase f, ref Shape2D shape, FPVector2 center, FP? rotation = null, ColorRGBA? color = null, bool wire = false) {
      // Compound shapes skip the local transform here because each child shape has its own.
      if (shape.Type != Shape2DType.Compound) {
        var rot = rotation ?? FP._0;
        // The local offset is rotated by the caller's rotation before it is added to the center.
        // For example, offset (1, 0) at a rotation of pi/2 moves the center by (0, 1). A polygon
        // is placed at its centroid, as the physics places it (Entry2D.Place).
        var localPosition = shape.LocalTransform.Position;
        if (shape.Type == Shape2DType.Polygon) {
          localPosition += shape.Polygon.Centroid;
        }
        if (localPosition != default) {
          var cos = FPMath.Cos(rot);
          var sin = FPMath.Sin(rot);
          var rotatedLocalPosition = new FPVector2(
            cos * localPosition.X - sin * localPosition.Y,
            sin * localPosition.X + cos * localPosition.Y);
          center += rotatedLocalPosition;
        }

        // From here on, rotation holds the local rotation plus the caller's rotation, never null,
        // so the `?? FP._0` fallbacks below never apply to non-compound shapes.
        rotation = shape.LocalTransform.Rotation + rot;
      }

      switch (shape.Type) {
        case Shape2DType.Circle:
          Circle(center, shape.Circle.Radius, color, wire);
          break;
        case Shape2DType.Polygon: {
            // If the collider asset cannot be found or its runtime data is not built, nothing is
            // drawn.
            PolygonCollider polygon = f.FindAsset<PolygonCollider>(shape.Polygon.AssetRef.Id);
            if (AssetObjectUtils.IsNull(polygon) || polygon.RuntimeData.IsValid == false) {
              return;
            }

            FPVector2* vertices = polygon.RuntimeData.VerticesBuffer;

            // Each vertex is joined to the next, and the modulo joins the last vertex back to the
            // first so the outline is closed. The vertices come from the runtime buffer in local
            // space, so they are rotated and offset by center here.
            var polygonRotation = rotation ?? FP._0;
            var polygonCos = FPMath.Cos(polygonRotation);
            var polygonSin = FPMath.Sin(polygonRotation);
            for (Int32 i = 0; i < polygon.Vertices.Length; ++i) {
              Line(center + FPVector2.Rotate(vertices[i], polygonSin, polygonCos),
                   center + FPVector2.Rotate(vertices[(i + 1) % polygon.Vertices.Length], polygonSin, polygonCos), color);
            }
            break;
          }
        case Shape2DType.Box:
          // Box extents are half sizes, while Rectangle takes the full size, hence the doubling.
          Rectangle(center, shape.Box.Extents * 2, rotation ?? FP._0, color, wire);
          break;
        case Shape2DType.Edge: {
            var rotationValue = rotation ?? FP._0;
            // Extent is half the edge's length, while Rectangle takes the full size.
            FPVector2 extent = FPVector2.Right * shape.Edge.Extent * 2;
            Rectangle(center, extent, rotationValue, color, wire);
            break;
          }
        case Shape2DType.Compound:
          if (!shape.Compound.GetShapes(f, out Shape2D* shapes, out Int32 length)) {
            break;
          }

          // Each child shape is copied and drawn with its own local transform.
          for (Int32 i = 0; i < length; ++i) {
            Shape2D shapeCopy = shapes[i];
            Shape(f, ref shapeCopy, center, rotation, color, wire);
          }
          break;
        case Shape2DType.Capsule:
          Capsule(center, shape.Capsule, rotation, color, wire);
          break;
        case Shape2DType.None:
          InternalLogStreams.LogWarn?.Log($"Trying to draw a shape with type {nameof(Shape2DType.None)}");
          break;
      }
    }

    /// <summary>
    /// Uses DebugDraw to draw this shape at given position
    /// </summary>
    [Conditional("DEBUG")]
    public static unsafe void Shape(FrameBase f, ref Shape3D shape, FPVector3 center, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (shape.Type != Shape3DType.Compound) {

        // Box, capsule and sphere receive the combined rotation; the local offset is rotated by
        // the caller's rotation alone.
        var rot = rotation ?? FPQuaternion.Identity;
        if (shape.LocalTransform.Position != default) {
          center += rot * shape.LocalTransform.Position;
        }
        // The order of the product arguments matters, because quaternion multiplication is not
        // commutative.
        rotation = FPQuaternion.Product(rot, shape.LocalTransform.Rotation);
      }

      switch (shape.Type) {
        case Shape3DType.Sphere:
          Sphere(center, shape.Sphere.Radius, color, wire);
          break;
        case Shape3DType.Box:
          Quad(center, shape.Box.Extents, rotation ?? FPQuaternion.Identity, color, wire);
          break;
        case Shape3DType.Capsule:
          Capsule(center, shape.Capsule.Extent, shape.Capsule.Radius, rotation, color, wire);
          break;
        // Child shapes are read and drawn, as in the 2D overload.
        case Shape3DType.Compound:
          if (!shape.Compound.GetShapes(f, out Shape3D* shapes, out Int32 length)) {
            break;
          }

          for (Int32 i = 0; i < length; ++i) {
            Shape3D shapeCopy = shapes[i];
            Shape(f, ref shapeCopy, center, rotation, color, wire);
          }
          break;
        case Shape3DType.Mesh:
          InternalLogStreams.LogWarn?.Log("Mesh shapes are not supported by the debug draw system");
          break;
        case Shape3DType.Terrain:
          InternalLogStreams.LogWarn?.Log("Terrain shapes are not supported by the debug draw system");
          break;
        case Shape3DType.None:
          InternalLogStreams.LogWarn?.Log($"Trying to draw a shape with type {nameof(Shape3DType.None)}");
          break;
      }
    }

    /// <summary>
    /// Draws a 3D text at a specific position with a specific color.
    /// </summary>
    /// <param name="text">The text to be displayed.</param>
    /// <param name="fontSize">The font size of the text. Default: 12.</param>
    /// <param name="position">The position where the text should be displayed.</param>
    /// <param name="color">The color of the text. If null, defaults to ColorRGBA.White.</param>
    /// <param name="backgroundColor">The background color of the text. If null, defaults to no background.</param>
    /// <param name="drawScaling">Sets the text billboard drawing method</param>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Text(string text, FPVector3 position, int fontSize = DefaultFontSize, ColorRGBA? color = null, ColorRGBA? backgroundColor = null, DebugText.Scaling drawScaling = DebugText.Scaling.Fixed) {
      // These methods are compiled in only with DEBUG or QUANTUM_SHAPES_INTERNAL defined;
      // otherwise the calls and their argument evaluation are removed.
      if (_drawText == null) return;
      _drawText(new DebugText() {
        Size = fontSize,
        Position = position,
        Text = text,
        Color = color ?? ColorRGBA.White,
        BackgroundColor = backgroundColor ?? default,
        DrawScaling = drawScaling
      });
    }

    /// <summary>
    /// Draws a debug ray from the Origin in the specified Direction.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Ray(FPVector2 origin, FPVector2 direction, ColorRGBA? color = null) {
      if (_drawRay == null) return;
      _drawRay(new DebugRay() {
        Origin = origin.XOY,
        Direction = direction.XOY,
        Color = color ?? ColorRGBA.Cyan,
      });
    }
    /// <summary>
    /// Draws a debug ray from the Origin in the specified Direction.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Ray(FPVector3 origin, FPVector3 direction, ColorRGBA? color = null) {
      if (_drawRay == null) return;
      _drawRay(new DebugRay() {
        Origin = origin,
        Direction = direction,
        Color = color ?? ColorRGBA.Cyan,
      });
    }
    /// <summary>
    /// Draws a debug line between startPoint and endPoint
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Line(FPVector2 start, FPVector2 end, ColorRGBA? color = null) {
      if (_drawLine == null) return;
      _drawLine(new DebugLine() {
        Start = start.XOY,
        End = end.XOY,
        Color = color ?? ColorRGBA.Cyan,
      });
    }
    /// <summary>
    /// Draws a debug line between startPoint and endPoint
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Line(FPVector3 start, FPVector3 end, ColorRGBA? color = null) {
      if (_drawLine == null) return;
      _drawLine(new DebugLine() {
        Start = start,
        End = end,
        Color = color ?? ColorRGBA.Cyan,
      });
    }

    /// <summary>
    /// Draws a circle around the specified center with specified radius with an optional rotation (2D or 3D).
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Circle(FPVector2 center, FP radius, ColorRGBA? color = null, bool wire = false) {
      if (_drawCircle == null) return;
      _drawCircle(new DebugCircle() {
        Center = center.XOY,
        Radius = radius,
        Rotation = FPQuaternion.Identity,
        Color  = color ?? ColorRGBA.Cyan,
        Wire = wire,
      });
    }
    /// <summary>
    /// Draws a circle around the specified center with specified radius with an optional rotation (2D or 3D).
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Circle(FPVector3 center, FP radius, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCircle == null) return;
      _drawCircle(new DebugCircle() {
        Center = center,
        Radius = radius,
        Rotation = rotation ?? FPQuaternion.Identity,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
      });
    }

    /// <summary>
    /// Draws a debug sphere with center and radius.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Sphere(FPVector3 center, FP radius, ColorRGBA? color = null, bool wire = false) {
      if (_drawSphere == null) return;
      _drawSphere(new DebugSphere() {
        Center = center,
        Radius = radius,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
      });
    }

    /// <summary>
    /// Draws a 2D rectangle with size, position, and rotation
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Rectangle(FPVector2 center, FPVector2 size, FP rotation, ColorRGBA? color = null, bool wire = false) {
      if (_drawRectangle == null) return;
      _drawRectangle(new DebugRectangle() {
        Center = new FPVector3(center.X, FP._0, center.Y),
        Size = new FPVector3(size.X, FP._0, size.Y),
        Rotation2D = rotation,
        Color = color ?? ColorRGBA.Yellow,
        Wire = wire,
        Is2D = true,
      });
    }
    /// <summary>
    /// Draws a 3D rectangle with size, position, and rotation flat on the XZ plane.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Rectangle(FPVector3 center, FPVector2 size, FPQuaternion rotation, ColorRGBA? color = null, bool wire = false) {
      if (_drawRectangle == null) return;
      _drawRectangle(new DebugRectangle() {
        Center = center,
        Size = size.XYY,
        Rotation = rotation,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
      });
    }
    /// <summary>
    /// Draws a 3D quad with the specified center, size, rotation and color.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Quad(FPVector3 center, FPVector3 extents, FPQuaternion rotation, ColorRGBA? color = null, bool wire = false) {
      if (_drawBox == null) return;
      _drawBox(new DebugBox() {
        Center = center,
        Size = extents * FP._2,
        Rotation = rotation,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
      });
    }

    /// <summary>
    /// Draws a debug 2D capsule (converted to cylinder) using <see cref="FPVector3"/> with <see cref="FP"/> extent and radius. This supports a non-uniform capsule.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Capsule(FPVector2 center, FP extent, FP radius, FP? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule() {
        Center    = center.XOY,
        Extent    = extent,
        Radius    = radius,
        Rotation  = rotation.HasValue ? FPQuaternion.Euler(FP._0, rotation.Value * FP.Rad2Deg, FP._0) : FPQuaternion.Identity,
        Color     = color ?? ColorRGBA.Cyan,
        Wire      = wire,
        Is2D      = true,
      });
    }

    /// <summary>
    /// Draws a debug 2D capsule (converted to cylinder) using <see cref="FPVector3"/> with <see cref="Shape2D.CapsuleShape"/>. This supports a non-uniform capsule.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Capsule(FPVector2 center, Shape2D.CapsuleShape capsule, FP? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule() {
        Center = center.XOY,
        Extent = capsule.Extent,
        Radius = capsule.Radius,
        Rotation = rotation.HasValue ? FPQuaternion.Euler(FP._0, rotation.Value * FP.Rad2Deg, FP._0) : FPQuaternion.Identity,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
        Is2D = true,
      });
    }

    /// <summary>
    /// Draws a debug capsule using <see cref="FPVector3"/> with <see cref="FP"/> extent and radius. This supports a non-uniform capsule.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Capsule(FPVector3 center, FP extent, FP radius, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule() {
        Center    = center,
        Extent    = extent,
        Radius    = radius,
        Rotation  = rotation ?? FPQuaternion.Identity,
        Color     = color ?? ColorRGBA.Cyan,
        Wire      = wire,
      });
    }

    /// <summary>
    /// Draws a 3D capsule with given position and rotations, using <see cref="FP"/> extent and radius.
    /// </summary>
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Capsule(FPVector3 center, Shape3D.CapsuleShape capsule, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule() {
        Center    = center,
        Extent    = capsule.Extent,
        Radius    = capsule.Radius,
        Rotation  = rotation ?? FPQuaternion.Identity,
        Color     = color ?? ColorRGBA.Cyan,
        Wire      = wire,
      });
    }

    // deprecated
    /// <summary>
    /// Draws a wireframe box with the specified center, extents, rotation and color.
    /// </summary>
    [Obsolete("Use Quad(FPVector3 center, FPVector3 extents, wire: true)")]
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void WireBox(FPVector3 center, FPVector3 extents, FPQuaternion? rotation = null, ColorRGBA? color = null) {
      // This now forwards through Box to Quad with wire set to true.
      Box(center, extents, rotation, color, wire: true);
    }
    /// <summary>
    /// Draws a 3D quad with the specified center, size, rotation and color.
    /// </summary>
    [Obsolete("Use Quad(FPVector3 center, FPVector3 extents)")]
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Box(FPVector3 center, FPVector3 extents, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      Quad(center, extents, rotation ?? FPQuaternion.Identity, color, wire);
    }
    /// <summary>
    /// Draws a 2D rectangle with size, position, and rotation
    /// </summary>
    [Obsolete("Use Rectangle(FPVector3 center, FPVector2 size, FPQuaternion rotation) or Rectangle(FPVector2 center, FPVector2 size, FP rotation)")]
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Rectangle(FPVector3 center, FPVector2 size, FP rotation, ColorRGBA? color = null, bool wire = false) {
      // The angle is passed straight to Euler with no radian conversion, unlike the 2D capsule
      // overloads.
      Rectangle(center, size, FPQuaternion.Euler(FP._0, rotation, FP._0), color, wire);
    }
    
    /// <summary>
    /// Draws a 2D circle on the XZ plane.
    /// </summary>
    [Obsolete("Use Circle(FPVector3 center, FP radius, FPQuaternion rotation))")]
    [Conditional("DEBUG"), Conditional("QUANTUM_SHAPES_INTERNAL")]
    public static void Circle(FPVector3 center, FP radius, ColorRGBA? color = null, bool wire = false) {
      Circle(center, radius, null, color, wire);
    }
    
    /// <summary>
    /// Defines a Debug 3D capsule.
    /// </summary>
    public struct DebugCapsule {
      public FPVector3    Center;
      public FPQuaternion Rotation;
      public FP           Extent;
      public FP           Radius;
      public ColorRGBA    Color;
      public bool         Wire;
      public bool         Is2D;

      /// <summary>
      /// This is the full length, from the tip of one end cap to the other: (Extent + Radius) * 2.
      /// For example, Extent 1 and Radius 0.5 give a height of 3.
      /// </summary>
      public FP Height => (Extent + Radius) * 2; 
      public FP Diameter => Radius + Radius;
    }
    /// <summary>
    /// Defines a Debug 3D box.
    /// </summary>
    public struct DebugBox {
      public FPVector3 Size;
      public FPVector3 Center;
      public FPQuaternion Rotation;
      public ColorRGBA Color;
      public bool Wire;
    }
    /// <summary>
    /// Defines a Debug 3D circle.
    /// </summary>
    public struct DebugCircle {
      public FP Radius;
      public FPVector3 Center;
      public FPQuaternion Rotation;
      public ColorRGBA Color;
      public bool Wire;

    }
    /// <summary>
    /// Defines a Debug 3D line.
    /// </summary>
    public struct DebugLine {
      public FPVector3 Start;
      public FPVector3 End;
      public ColorRGBA Color;

    }
    /// <summary>
    /// Defines a Debug 3D ray.
    /// </summary>
    public struct DebugRay {
      public FPVector3 Origin;
      public FPVector3 Direction;
      public ColorRGBA Color;

    }
    /// <summary>
    /// Defines a Debug 3D rectangle.
    /// </summary>
    public struct DebugRectangle {
      public FPVector3 Size;
      public FPVector3 Center;
      public FPQuaternion Rotation;
      public FP Rotation2D;
      public ColorRGBA Color;
      public bool Wire;
      public bool Is2D;
    }
    /// <summary>
    /// Defines a Debug 3D sphere.
    /// </summary>
    public struct DebugSphere {
      public FP Radius;
      public FPVector3 Center;
      public ColorRGBA Color;
      public bool Wire;

    }
    /// <summary>
    /// Defines a Debug 3D text.
    /// </summary>
    public struct DebugText {
      /// <summary>
      /// Defines the text billboard drawing type 
      /// </summary>
      public enum Scaling {
        Fixed,
        World,
      }
      public FPVector3 Position;
      public string    Text;
      /// <summary>
      /// Font size in points
      /// </summary>
      public int        Size;
      public ColorRGBA  Color;
      public ColorRGBA  BackgroundColor;
      public Scaling    DrawScaling;
    }
  }

}
