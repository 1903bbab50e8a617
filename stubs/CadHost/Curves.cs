// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): curves. A line's parameter
// runs from 0 to its length, an arc's over its angles, a polyline's from 0 to its number of
// segments. It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

    [Serializable]
    public abstract partial class Curve : Entity
    {
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public Point3d StartPoint { get { return GetPointAtParameter(StartParam); } }
        public Point3d EndPoint { get { return GetPointAtParameter(EndParam); } }
        public abstract Point3d GetPointAtParameter(double value);
    }

    [Serializable]
    public partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { Start = pointer1; End = pointer2; }
        internal Point3d Start, End;

        public new Point3d StartPoint { get { return Start; } set { Start = value; } }
        public new Point3d EndPoint { get { return End; } set { End = value; } }
        public double Length { get { return Start.DistanceTo(End); } }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return Length; } }

        public override Point3d GetPointAtParameter(double value)
        {
            double len = Length;
            return len == 0 ? Start : Start.Add(Start.GetVectorTo(End).MultiplyBy(value / len));
        }

        internal override IEnumerable<Point3d> ExtentPoints() { return new[] { Start, End }; }

        public override void TransformBy(Matrix3d transform)
        {
            Start = Start.TransformBy(transform);
            End = End.TransformBy(transform);
        }
    }

    /// <summary>A circular arc counter-clockwise from StartAngle to EndAngle (radians).</summary>
    [Serializable]
    public partial class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        public override double StartParam { get { return StartAngle; } }
        public override double EndParam
        {
            get
            {
                double end = EndAngle;
                while (end <= StartAngle) end += 2 * Math.PI;
                return end;
            }
        }

        public override Point3d GetPointAtParameter(double value)
        {
            return new Point3d(Center.X + Radius * Math.Cos(value), Center.Y + Radius * Math.Sin(value), Center.Z);
        }

        /// <summary>End points and the points where the arc crosses the axes through its center.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return StartPoint;
            yield return EndPoint;
            for (int k = -4; k <= 8; k++)
                if (k * Math.PI / 2 > StartParam && k * Math.PI / 2 < EndParam) yield return GetPointAtParameter(k * Math.PI / 2);
        }

        public override void TransformBy(Matrix3d transform)
        {
            double angle, scale;
            RotationAndScale(transform, out angle, out scale);
            Center = Center.TransformBy(transform);
            Radius *= scale;
            StartAngle += angle;
            EndAngle += angle;
        }
    }

    /// <summary>
    /// A 2d polyline: vertices with a bulge each (tangent of a quarter of the segment's arc angle,
    /// positive counter-clockwise); segment i runs from vertex i to the next one.
    /// </summary>
    [Serializable]
    public partial class Polyline2d : Curve
    {
        internal List<Point3d> _vertices = new List<Point3d>();
        internal List<double> _bulges = new List<double>();

        public Polyline2d() { }
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
            PolyType = type;
            Elevation = elevation;
            Closed = closed;
            for (int i = 0; i < vertices.Count; i++)
            {
                _vertices.Add(new Point3d(vertices[i].X, vertices[i].Y, elevation));
                _bulges.Add(bulges != null && i < bulges.Count ? bulges[i] : 0);
            }
        }

        internal override void CopyParts()
        {
            _vertices = new List<Point3d>(_vertices);
            _bulges = new List<double>(_bulges);
        }

        public Poly2dType PolyType { get; set; }
        public double Elevation { get; set; }
        public bool Closed { get; set; }

        internal int SegmentCount { get { return _vertices.Count < 2 ? 0 : Closed ? _vertices.Count : _vertices.Count - 1; } }

        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return SegmentCount; } }

        /// <summary>The arc of a bulged segment: center, radius, start angle and signed sweep.</summary>
        internal static void BulgeArc(Point3d p1, Point3d p2, double bulge, out Point3d center, out double radius, out double startAngle, out double sweep)
        {
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y, chord = Math.Sqrt(dx * dx + dy * dy);
            double f = (1 - bulge * bulge) / (4 * bulge);
            center = new Point3d((p1.X + p2.X) / 2 - dy * f, (p1.Y + p2.Y) / 2 + dx * f, p1.Z);
            radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
            startAngle = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
            sweep = 4 * Math.Atan(bulge);
        }

        internal Point3d Vertex(int i) { return _vertices[i % _vertices.Count]; }

        public override Point3d GetPointAtParameter(double value)
        {
            if (value < 0 || value > EndParam + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "parameter out of range");
            int seg = Math.Min((int)Math.Floor(value), Math.Max(SegmentCount - 1, 0));
            double f = value - seg;
            Point3d p1 = Vertex(seg), p2 = Vertex(seg + 1);
            if (_bulges[seg] == 0 || SegmentCount == 0) return p1.Add(p1.GetVectorTo(p2).MultiplyBy(f));
            Point3d c; double r, a0, sweep;
            BulgeArc(p1, p2, _bulges[seg], out c, out r, out a0, out sweep);
            return new Point3d(c.X + r * Math.Cos(a0 + f * sweep), c.Y + r * Math.Sin(a0 + f * sweep), p1.Z);
        }

        /// <summary>Vertices, and on each bulged segment points close enough to follow its arc.</summary>
        internal IEnumerable<Point3d> Flatten(int stepsPerArc)
        {
            for (int seg = 0; seg < SegmentCount; seg++)
            {
                int steps = _bulges[seg] == 0 ? 1 : stepsPerArc;
                for (int k = 0; k < steps; k++) yield return GetPointAtParameter(seg + (double)k / steps);
            }
            if (!Closed && _vertices.Count > 0) yield return _vertices.Last();
        }

        internal override IEnumerable<Point3d> ExtentPoints() { return Flatten(64); }

        public override void TransformBy(Matrix3d transform)
        {
            _vertices = _vertices.Select(v => v.TransformBy(transform)).ToList();
            if (_vertices.Count > 0) Elevation = _vertices[0].Z;
        }
    }
}

namespace Teigha.DatabaseServices
{
    public partial class Polyline2d
    {
        // TODO(issue 3)
        public void JoinEntity(Entity secondaryEntity) { throw new NotImplementedException(); }
    }
}
