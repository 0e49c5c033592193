// Stand-in for the Revit 2025 API, written for this project from its callers (not the real RevitAPI.dll).
// Geometry in feet and radians: vectors, transforms, curves, faces, edges and solids that test fixtures build.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

        public XYZ CrossProduct(XYZ other) => new XYZ(
            Y * other.Z - Z * other.Y,
            Z * other.X - X * other.Z,
            X * other.Y - Y * other.X);

        public double GetLength() => Math.Sqrt(DotProduct(this));

        public XYZ Normalize()
        {
            double length = GetLength();
            return length == 0 ? Zero : this / length;
        }

        public double DistanceTo(XYZ other) => (this - other).GetLength();

        public XYZ Negate() => -this;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);

        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }

    public class Transform
    {
        public Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract IList<XYZ> Tessellate();
        public abstract double Length { get; }
        internal abstract Curve Reversed();
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;

        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        /// <summary>Throws when the two points are closer than Revit's short-curve tolerance.</summary>
        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < ShortCurveTolerance)
                throw new Exceptions.ArgumentException("The curve is too short.");
            return new Line(start, end);
        }

        /// <summary>About 0.8 mm, in feet.</summary>
        internal const double ShortCurveTolerance = 1.0 / 384.0;

        public XYZ Direction => (_end - _start).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };
        public override double Length => _start.DistanceTo(_end);
        internal override Curve Reversed() => new Line(_end, _start);
    }

    /// <summary>Circular arc from startAngle to endAngle (radians) in the plane of xAxis and yAxis.</summary>
    public class Arc : Curve
    {
        private readonly XYZ _xAxis, _yAxis;
        private readonly double _start, _end;

        public Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _start = startAngle; _end = endAngle;
            _xAxis = xAxis.Normalize(); _yAxis = yAxis.Normalize();
        }

        public XYZ Center { get; }
        public double Radius { get; }

        private XYZ At(double angle) => Center + _xAxis * (Radius * Math.Cos(angle)) + _yAxis * (Radius * Math.Sin(angle));

        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);

        public override IList<XYZ> Tessellate()
        {
            int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(_end - _start) / (Math.PI / 24)));
            return Enumerable.Range(0, segments + 1).Select(i => At(_start + (_end - _start) * i / segments)).ToList();
        }

        public override double Length => Radius * Math.Abs(_end - _start);
        internal override Curve Reversed() => new Arc(Center, Radius, _end, _start, _xAxis, _yAxis);
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves;
        public CurveLoop(IEnumerable<Curve> curves) { _curves = curves.ToList(); }
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Edge
    {
        private readonly Curve _curve;
        public Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _edges;
        public EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }
        public int Size => _edges.Count;
        internal IReadOnlyList<Edge> Items => _edges;
        public IEnumerator GetEnumerator() => _edges.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> _loops;
        public EdgeArrayArray(IEnumerable<EdgeArray> loops) { _loops = loops.ToList(); }
        public int Size => _loops.Count;
        public EdgeArray this[int index] => _loops[index];
        public IEnumerator GetEnumerator() => _loops.GetEnumerator();
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces;
        public FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }

    /// <summary>A face bounded by edge loops; the first loop is the outer one.</summary>
    public class Face
    {
        private readonly double? _area;

        /// <param name="area">Area of a curved face; a planar face computes its own.</param>
        public Face(IEnumerable<IEnumerable<Edge>> loops, double? area = null)
        {
            EdgeLoops = new EdgeArrayArray(loops.Select(l => new EdgeArray(l)));
            _area = area;
        }

        public EdgeArrayArray EdgeLoops { get; }

        /// <summary>
        /// A non-planar face reports the area handed to its constructor, or 0 when none was given;
        /// Revit computes the area of every face from its geometry.
        /// </summary>
        public virtual double Area => _area ?? 0;

        /// <summary>The loops as curves laid head to tail, whichever way each edge runs.</summary>
        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            EdgeLoops.Cast<EdgeArray>().Select(l => new CurveLoop(Oriented(l))).ToList();

        internal static List<Curve> Oriented(EdgeArray loop)
        {
            List<Curve> curves = loop.Items.Select(e => e.AsCurve()).ToList();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                // The first curve is turned to end where the second one touches it; each next one to
                // start where the last one ended.
                bool turn = i == 0
                    ? curves.Count > 1 && Touches(c.GetEndPoint(0), curves[1]) && !Touches(c.GetEndPoint(1), curves[1])
                    : c.GetEndPoint(1).DistanceTo(curves[i - 1].GetEndPoint(1)) < c.GetEndPoint(0).DistanceTo(curves[i - 1].GetEndPoint(1));
                if (turn)
                    curves[i] = c.Reversed();
            }
            return curves;
        }

        private static bool Touches(XYZ p, Curve c) =>
            Math.Min(p.DistanceTo(c.GetEndPoint(0)), p.DistanceTo(c.GetEndPoint(1))) < 1e-9;
    }

    public class PlanarFace : Face
    {
        public PlanarFace(XYZ faceNormal, IEnumerable<IEnumerable<Edge>> loops) : base(loops)
        {
            FaceNormal = faceNormal.Normalize();
            Origin = EdgeLoops[0].Items[0].AsCurve().GetEndPoint(0);
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }

        /// <summary>Outer loop area minus the inner loops, from the tessellated loops.</summary>
        public override double Area
        {
            get
            {
                double area = 0;
                for (int i = 0; i < EdgeLoops.Size; i++)
                {
                    double loop = Math.Abs(LoopArea(EdgeLoops[i]));
                    area += i == 0 ? loop : -loop;
                }
                return area;
            }
        }

        private double LoopArea(EdgeArray loop)
        {
            var points = new List<XYZ>();
            foreach (Curve curve in Oriented(loop))
                points.AddRange(curve.Tessellate().Skip(points.Count == 0 ? 0 : 1));
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < points.Count; i++)
                sum += points[i].CrossProduct(points[(i + 1) % points.Count]);
            return sum.DotProduct(FaceNormal) / 2;
        }
    }

    /// <summary>
    /// Without a volume passed in, Volume sums over planar faces only, so curved faces add nothing
    /// to it; Revit measures the whole solid.
    /// </summary>
    public class Solid : GeometryObject
    {
        private readonly List<Face> _faces;
        private readonly double? _volume;

        /// <param name="volume">Volume of a solid with curved faces; a polyhedron computes its own.</param>
        public Solid(IEnumerable<Face> faces, double? volume = null)
        {
            _faces = faces.ToList();
            _volume = volume;
        }

        public FaceArray Faces => new FaceArray(_faces);

        /// <summary>Every edge once, although two faces share it.</summary>
        public EdgeArray Edges => new EdgeArray(_faces
            .SelectMany(f => f.EdgeLoops.Cast<EdgeArray>())
            .SelectMany(l => l.Items)
            .Distinct());

        /// <summary>Divergence theorem over the planar faces: V = Σ (origin · n) · area / 3.</summary>
        public double Volume => _volume ?? _faces.OfType<PlanarFace>()
            .Sum(f => f.Origin.DotProduct(f.FaceNormal) * f.Area) / 3;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The geometry of a loadable family instance, held already placed in model coordinates.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public enum ViewDetailLevel { Coarse, Medium, Fine }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        internal XYZ MinimumPoint { get; }
        internal XYZ MaximumPoint { get; }
    }
}
