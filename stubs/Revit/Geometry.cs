// Part of the Revit stand-in (see README.md): stands in for Revit's geometry API (Autodesk.Revit.DB):
// points, transforms, boxes, colours, faces and edges, solids, and the triangle meshes the exporter reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Vectors, affine transforms, boxes and colours, plus triangle-mesh faces from which edge
    /// loops, solids and geometry elements are derived on demand; transforms and boxes combine
    /// through OfPoint and Outline.Around to give axis-aligned model-space extents.
    /// </summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() { double l = GetLength(); return l > 0 ? this * (1 / l) : Zero; }
        public bool IsAlmostEqualTo(XYZ b) => (this - b).GetLength() < 1e-9;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    /// <summary>An affine transform: point' = Origin + x BasisX + y BasisY + z BasisZ.</summary>
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        internal Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }
        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        public Transform Inverse
        {
            get
            {
                // Rows of the inverse matrix are (b x c, c x a, a x b) / det for columns a, b, c.
                double d = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                XYZ r0 = BasisY.CrossProduct(BasisZ) * (1 / d), r1 = BasisZ.CrossProduct(BasisX) * (1 / d), r2 = BasisX.CrossProduct(BasisY) * (1 / d);
                var t = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                t.Origin = t.OfVector(Origin) * -1;
                return t;
            }
        }
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;

        /// <summary>The axis-aligned box, in model coordinates, around the transformed box.</summary>
        internal Outline World()
        {
            var pts = new List<XYZ>();
            foreach (double x in new[] { Min.X, Max.X }) foreach (double y in new[] { Min.Y, Max.Y }) foreach (double z in new[] { Min.Z, Max.Z })
                pts.Add(Transform.OfPoint(new XYZ(x, y, z)));
            return Outline.Around(pts);
        }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
        public bool Intersects(Outline o, double tolerance) =>
            MinimumPoint.X <= o.MaximumPoint.X + tolerance && o.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tolerance && o.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tolerance && o.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
        internal static Outline Around(IEnumerable<XYZ> points)
        {
            var p = points.ToList();
            if (p.Count == 0) return null;
            return new Outline(new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
        }
        internal BoundingBoxXYZ ToBox() => new BoundingBoxXYZ { Min = MinimumPoint, Max = MaximumPoint };
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        private Color() { }
        internal static Color Invalid => new Color();
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
    }

    public enum ViewDetailLevel { Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class PolymeshTopology
    {
        readonly List<XYZ> points, normals; readonly List<PolymeshFacet> facets; readonly List<UV> uvs;
        internal PolymeshTopology(List<XYZ> p, List<PolymeshFacet> f, List<XYZ> n, DistributionOfNormals d, List<UV> uv)
        {
            points = p; facets = f; normals = n; DistributionOfNormals = d; uvs = uv;
        }
        public DistributionOfNormals DistributionOfNormals { get; }
        public int NumberOfPoints => points.Count;
        public int NumberOfFacets => facets.Count;
        public IList<XYZ> GetPoints() => points.ToList();
        public IList<PolymeshFacet> GetFacets() => facets.ToList();
        public IList<XYZ> GetNormals() => normals.ToList();
        public IList<UV> GetUVs() => uvs.ToList();
        internal PolymeshTopology Transformed(Transform t) =>
            new PolymeshTopology(points.Select(t.OfPoint).ToList(), facets, normals.Select(n => t.OfVector(n).Normalize()).ToList(), DistributionOfNormals, uvs);
    }

    /// <summary>A list the API hands out (EdgeArray, EdgeArrayArray, FaceArray): enumerable, sized, indexed.</summary>
    public class ApiArray<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public int Size => Items.Count;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class EdgeArray : ApiArray<Edge> { }
    public class EdgeArrayArray : ApiArray<EdgeArray> { }
    public class FaceArray : ApiArray<Face> { }

    public abstract class GeometryObject { }

    public class Edge : GeometryObject
    {
        readonly XYZ a, b;
        internal Edge(XYZ a, XYZ b) { this.a = a; this.b = b; }
        public IList<XYZ> Tessellate() => new List<XYZ> { a, b };
    }

    /// <summary>One face of an element: a triangle mesh with one material. Its edge loop is the
    /// mesh's boundary (the triangle sides that only one triangle uses).</summary>
    public class Face : GeometryObject
    {
        internal Face(PolymeshTopology mesh, ElementId material, Color color) { Mesh = mesh; MaterialElementId = material; Color = color; }
        internal PolymeshTopology Mesh { get; }
        internal Color Color { get; }
        public ElementId MaterialElementId { get; }
        /// <summary>
        /// Unlike a Revit face, whose loops are ordered and one per boundary, all boundary sides go
        /// into a single array in facet order, so they are not chained end to end and a face with a
        /// hole yields one array holding both boundaries; a square of triangles (0,1,2) and (0,2,3)
        /// shares side 0-2 and yields 0-1, 1-2, 2-3, 3-0.
        /// </summary>
        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var pts = Mesh.GetPoints();
                var sides = Mesh.GetFacets().SelectMany(f => new[] { (f.V1, f.V2), (f.V2, f.V3), (f.V3, f.V1) }).ToList();
                var count = sides.GroupBy(s => (Math.Min(s.Item1, s.Item2), Math.Max(s.Item1, s.Item2))).ToDictionary(g => g.Key, g => g.Count());
                var loop = new EdgeArray();
                foreach (var s in sides)
                    if (count[(Math.Min(s.Item1, s.Item2), Math.Max(s.Item1, s.Item2))] == 1) loop.Items.Add(new Edge(pts[s.Item1], pts[s.Item2]));
                var loops = new EdgeArrayArray();
                if (loop.Size > 0) loops.Items.Add(loop);
                return loops;
            }
        }
        internal Face Transformed(Transform t) => new Face(Mesh.Transformed(t), MaterialElementId, Color);
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces) { Faces.Items.AddRange(faces); }
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges
        {
            // Each face's boundary sides are added separately, so a side shared by two faces
            // appears twice, whereas Revit's Solid.Edges lists each shared edge once.
            get { var e = new EdgeArray(); foreach (var f in Faces) foreach (var l in f.EdgeLoops) e.Items.AddRange(l); return e; }
        }
    }

    /// <summary>An element's geometry: one solid holding its faces in model coordinates (placed family
    /// geometry already transformed); empty when the element has none.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> items = new List<GeometryObject>();
        internal GeometryElement(List<Face> faces) { if (faces.Count > 0) items.Add(new Solid(faces)); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ p) { Point = p; }
        public XYZ Point { get; }
    }
}
