// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): curves. A line's parameter
// runs from 0 to its length, an arc's over its angles, a polyline's from 0 to its number of
// segments. Intersections and splits are exact for straight segments against straight segments
// and arcs. It is no copy of the host; see README.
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
        private double _startAngle, _endAngle;
        /// <summary>Kept in 0..2pi, as the host keeps them.</summary>
        public double StartAngle { get { return _startAngle; } set { _startAngle = Normalize(value); } }
        public double EndAngle { get { return _endAngle; } set { _endAngle = Normalize(value); } }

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
        /// <summary>
        /// The type, start width and end width arguments are dropped, so every polyline here is a
        /// simple one with no width, whereas the host keeps all three.
        /// </summary>
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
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

        /// <summary>
        /// Bulges are left as they are, so after a mirroring transform each arc segment bows to the
        /// other side of its chord; the host keeps the mirrored shape.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            _vertices = _vertices.Select(v => v.TransformBy(transform)).ToList();
        }
    }
}

namespace Teigha.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0 }

    /// <summary>
    /// Intersections and splitting, computed on the curves' pieces: straight segments and arcs
    /// (center, radius, start angle, signed sweep). Exact for segment/segment and segment/arc.
    /// </summary>
    public partial class Curve
    {
        internal const double Tol = 1e-9;

        internal class Piece
        {
            public Point3d A, B, C;
            public bool IsArc;
            public double R, A0, Sweep;
            public Point3d At(double f) { return IsArc ? new Point3d(C.X + R * Math.Cos(A0 + f * Sweep), C.Y + R * Math.Sin(A0 + f * Sweep), C.Z) : A.Add(A.GetVectorTo(B).MultiplyBy(f)); }

            /// <summary>Fraction 0..1 of the point on this piece, or NaN when it is not on it.</summary>
            public double FractionOf(Point3d p)
            {
                double f;
                if (!IsArc)
                {
                    double dx = B.X - A.X, dy = B.Y - A.Y, len2 = dx * dx + dy * dy;
                    f = len2 == 0 ? 0 : ((p.X - A.X) * dx + (p.Y - A.Y) * dy) / len2;
                }
                else
                {
                    double rel = Normalize((Math.Atan2(p.Y - C.Y, p.X - C.X) - A0) * Math.Sign(Sweep));
                    f = (rel > 2 * Math.PI - 1e-7 ? rel - 2 * Math.PI : rel) / Math.Abs(Sweep);
                }
                if (f < -1e-7 || f > 1 + 1e-7) return double.NaN;
                f = Math.Max(0, Math.Min(1, f));
                Point3d q = At(f);
                return Math.Abs(q.X - p.X) + Math.Abs(q.Y - p.Y) < 1e-6 ? f : double.NaN;
            }
        }

        internal static double Normalize(double angle)
        {
            angle %= 2 * Math.PI;
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        internal static double Cross(double ax, double ay, double bx, double by) { return ax * by - ay * bx; }

        /// <summary>The curve's pieces in parameter order; piece i spans parameters ParamOf(i) to ParamOf(i+1).</summary>
        internal abstract List<Piece> Pieces();
        internal virtual double ParamOf(int piece, double fraction) { return StartParam + fraction * (EndParam - StartParam); }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            Curve other = entityPointer as Curve;
            // Any entity that is not a curve throws here, whereas the host intersects other entity
            // types as well.
            if (other == null) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "intersection with " + entityPointer.GetType().Name);
            foreach (Piece p in Pieces())
                foreach (Piece q in other.Pieces())
                    foreach (double f in Crossings(p, q))
                    {
                        Point3d pt = p.At(f);
                        if (!points.Any(x => Math.Abs(x.X - pt.X) + Math.Abs(x.Y - pt.Y) < 1e-7)) points.Add(pt);
                    }
        }

        /// <summary>Fractions along p where it meets q (in plan).</summary>
        private static IEnumerable<double> Crossings(Piece p, Piece q)
        {
            // Two arcs, bulged polyline segments included, throw here; the host computes arc/arc
            // intersections.
            if (p.IsArc && q.IsArc) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "arc/arc intersection");
            if (!p.IsArc && !q.IsArc)
            {
                double dx = p.B.X - p.A.X, dy = p.B.Y - p.A.Y, ex = q.B.X - q.A.X, ey = q.B.Y - q.A.Y;
                double den = Cross(dx, dy, ex, ey);
                if (Math.Abs(den) < 1e-12) yield break;
                double t = Cross(q.A.X - p.A.X, q.A.Y - p.A.Y, ex, ey) / den, u = Cross(q.A.X - p.A.X, q.A.Y - p.A.Y, dx, dy) / den;
                if (t >= -Tol && t <= 1 + Tol && u >= -Tol && u <= 1 + Tol) yield return Math.Max(0, Math.Min(1, t));
                yield break;
            }
            Piece seg = p.IsArc ? q : p, arc = p.IsArc ? p : q;
            double sx = seg.B.X - seg.A.X, sy = seg.B.Y - seg.A.Y, ox = seg.A.X - arc.C.X, oy = seg.A.Y - arc.C.Y;
            double a = sx * sx + sy * sy, b = 2 * (sx * ox + sy * oy), c = ox * ox + oy * oy - arc.R * arc.R, disc = b * b - 4 * a * c;
            if (a == 0 || disc < 0) yield break;
            foreach (double t in new[] { (-b - Math.Sqrt(disc)) / (2 * a), (-b + Math.Sqrt(disc)) / (2 * a) }.Distinct())
            {
                if (t < -Tol || t > 1 + Tol) continue;
                double f = arc.FractionOf(seg.At(t));
                if (double.IsNaN(f)) continue;
                yield return p.IsArc ? f : Math.Max(0, Math.Min(1, t));
            }
        }

        public double GetParameterAtPoint(Point3d point)
        {
            List<Piece> pieces = Pieces();
            for (int i = 0; i < pieces.Count; i++)
            {
                double f = pieces[i].FractionOf(point);
                if (!double.IsNaN(f)) return ParamOf(i, f);
            }
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "point is not on the curve");
        }

        /// <summary>The pieces between the given points, in parameter order; a closed curve is cut open at each point.</summary>
        public DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            bool closed = this is Polyline2d && ((Polyline2d)this).Closed;
            double s = StartParam, e = EndParam, len = e - s;
            List<double> ts = new List<double>();
            foreach (double t in points.Select(GetParameterAtPoint).Select(t => closed && t >= e - Tol ? s : t).OrderBy(t => t))
                if ((closed || (t > s + Tol && t < e - Tol)) && (ts.Count == 0 || t - ts.Last() > Tol)) ts.Add(t);
            DBObjectCollection result = new DBObjectCollection();
            if (closed && ts.Count > 0) ts.Add(ts[0] + len);
            else { ts.Insert(0, s); ts.Add(e); }
            for (int i = 0; i + 1 < ts.Count; i++) result.Add(SubCurve(ts[i], ts[i + 1]));
            return result;
        }

        /// <summary>A copy of this curve (same properties) running from parameter a to b.</summary>
        internal abstract Curve SubCurve(double a, double b);
    }

    public partial class Line
    {
        internal override List<Piece> Pieces() { return new List<Piece> { new Piece { A = Start, B = End } }; }

        internal override Curve SubCurve(double a, double b)
        {
            Line piece = (Line)Clone();
            piece.Start = GetPointAtParameter(a);
            piece.End = GetPointAtParameter(b);
            return piece;
        }
    }

    public partial class Arc
    {
        internal override List<Piece> Pieces()
        {
            return new List<Piece> { new Piece { IsArc = true, C = Center, R = Radius, A0 = StartParam, Sweep = EndParam - StartParam, A = StartPoint, B = EndPoint } };
        }

        internal override Curve SubCurve(double a, double b)
        {
            Arc piece = (Arc)Clone();
            piece.StartAngle = Normalize(a);
            piece.EndAngle = Normalize(b);
            return piece;
        }
    }

    public partial class Polyline2d
    {
        internal override List<Piece> Pieces()
        {
            List<Piece> pieces = new List<Piece>();
            for (int seg = 0; seg < SegmentCount; seg++)
            {
                Piece p = new Piece { A = Vertex(seg), B = Vertex(seg + 1) };
                if (_bulges[seg] != 0)
                {
                    p.IsArc = true;
                    BulgeArc(p.A, p.B, _bulges[seg], out p.C, out p.R, out p.A0, out p.Sweep);
                }
                pieces.Add(p);
            }
            return pieces;
        }

        internal override double ParamOf(int piece, double fraction) { return piece + fraction; }

        internal override Curve SubCurve(double a, double b)
        {
            int n = SegmentCount;
            List<double> ts = new List<double> { a };
            for (double k = Math.Floor(a) + 1; k < b - Tol; k++) if (k > a + Tol) ts.Add(k);
            ts.Add(b);
            Polyline2d piece = (Polyline2d)Clone();
            piece.Closed = false;
            piece._vertices = new List<Point3d>();
            piece._bulges = new List<double>();
            for (int i = 0; i < ts.Count; i++)
            {
                double t = ts[i] > n + Tol ? ts[i] - n : ts[i];
                piece._vertices.Add(GetPointAtParameter(Math.Min(t, n)));
                piece._bulges.Add(i + 1 < ts.Count ? Math.Tan((ts[i + 1] - ts[i]) * Math.Atan(_bulges[(int)Math.Floor(ts[i] + Tol) % n])) : 0);
            }
            return piece;
        }

        /// <summary>Appends another polyline whose start meets this one's end.</summary>
        public void JoinEntity(Entity secondaryEntity)
        {
            Polyline2d other = secondaryEntity as Polyline2d;
            if (other == null || !EndPoint.IsEqualTo(other.StartPoint))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "the entities cannot be joined");
            _bulges[_bulges.Count - 1] = other._bulges[0];
            _vertices.AddRange(other._vertices.Skip(1));
            _bulges.AddRange(other._bulges.Skip(1));
        }
    }
}
