/*
 * Stand-in for Revit's geometry types: ids, points, transforms, boxes, locations, solids made of
 * planar faces, references to wall side faces and the geometry options the add-in passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public bool Equals(ElementId other) => other != null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public sealed class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0), BasisX = new XYZ(1, 0, 0), BasisY = new XYZ(0, 1, 0), BasisZ = new XYZ(0, 0, 1);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => Multiply(1 / GetLength());
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public sealed class Transform
    {
        internal Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ OfPoint(XYZ p) => Origin + BasisX.Multiply(p.X) + BasisY.Multiply(p.Y) + BasisZ.Multiply(p.Z);
    }

    public sealed class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Location { }

    public sealed class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public sealed class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public sealed class Line : Curve
    {
        readonly XYZ start, end;
        Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
        public XYZ Direction => (end - start).Normalize();
    }

    public sealed class Mesh
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
    }

    public abstract class Face : GeometryObject
    {
        internal IList<XYZ> corners = new List<XYZ>();
        public Mesh Triangulate() => new Mesh(corners);
    }

    public sealed class PlanarFace : Face
    {
        internal PlanarFace(XYZ origin, XYZ normal, IList<XYZ> corners) { Origin = origin; FaceNormal = normal; this.corners = corners; }
        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
    }

    public sealed class Solid : GeometryObject
    {
        /// <summary>A box from eight corners, bit 0 of an index along x, bit 1 along y, bit 2 along z.</summary>
        internal Solid(XYZ[] box, double volume)
        {
            Volume = volume;
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side < 2; side++)
                {
                    List<XYZ> corners = Enumerable.Range(0, 8).Where(i => (i >> axis & 1) == side).Select(i => box[i]).ToList();
                    XYZ inward = box[side == 0 ? 1 << axis : 0] - box[side == 0 ? 0 : 1 << axis];
                    Faces.Add(new PlanarFace(corners[0], inward.GetLength() > 0 ? inward.Normalize().Multiply(-1) : XYZ.Zero, corners));
                }
        }
        public double Volume { get; }
        public List<Face> Faces { get; } = new List<Face>();
    }

    public sealed class GeometryInstance : GeometryObject
    {
        readonly GeometryElement geometry;
        internal GeometryInstance(GeometryElement geometry) { this.geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => geometry;
    }

    public sealed class GeometryElement : IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public sealed class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class View : Element
    {
        internal View(Document document, long id, string name) : base(document, id, name) { }
    }

    public sealed class Reference
    {
        internal Reference(Element element, GeometryObject geometry) { Element = element; Geometry = geometry; }
        internal Element Element { get; }
        internal GeometryObject Geometry { get; }
        public ElementId ElementId => Element.Id;
    }

    public enum ShellLayerType { Interior, Exterior }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            hostObject is Wall wall ? new List<Reference> { new Reference(wall, wall.SideFace(side == ShellLayerType.Exterior)) } : new List<Reference>();
    }
}
