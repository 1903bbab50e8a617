// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): hatches and regions. A
// hatch keeps its boundary loops; a region keeps its boundary as point loops (arcs flattened into
// short chords), outer loops counter-clockwise and holes clockwise, and leaves its boolean
// operations to the Clipper2 library. It is no copy of the host; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    /// <summary>
    /// Hatch.AppendLoop fetches the boundary entities by id. It keeps either one polyline's bulge
    /// vertices or a chain of 2d line segments and arcs, with each edge flipped where needed so the
    /// edges run head to tail. AsCurves turns a loop back into entities, and the hatch's extents
    /// come from their points. Region.CreateFromCurves turns each curve into a point chain, joins
    /// chains whose ends meet until the loop closes, and flips any loop whose area is negative.
    /// Both TransformBy methods rebuild their loops from transformed points, and Region's reverses
    /// its loops when the transform mirrors.
    /// </summary>
    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256 }
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    [Serializable]
    public class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; private set; }
        public double Bulge { get; private set; }
    }

    [Serializable]
    public class BulgeVertexCollection : IEnumerable<BulgeVertex>
    {
        internal readonly List<BulgeVertex> _items = new List<BulgeVertex>();
        public IEnumerator<BulgeVertex> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>One boundary loop: bulge vertices for a polyline loop, else 2d curves.</summary>
    [Serializable]
    public class HatchLoop
    {
        public HatchLoopTypes LoopType { get; internal set; }
        public bool IsPolyline { get { return (LoopType & HatchLoopTypes.Polyline) != 0; } }
        public BulgeVertexCollection Polyline { get; internal set; }
        public Curve2dCollection Curves { get; internal set; }

        /// <summary>The loop as entities: a closed polyline, or a line or arc per curve.</summary>
        internal IEnumerable<Curve> AsCurves()
        {
            if (IsPolyline)
            {
                Point3dCollection pts = new Point3dCollection();
                DoubleCollection bulges = new DoubleCollection();
                foreach (BulgeVertex v in Polyline) { pts.Add(new Point3d(v.Vertex.X, v.Vertex.Y, 0)); bulges.Add(v.Bulge); }
                return new[] { new Polyline2d(Poly2dType.SimplePoly, pts, 0, true, 0, 0, bulges) };
            }
            return Curves.Select(c => c.ToCurve());
        }
    }

    /// <summary>A hatch: its boundary loops (taken from boundary entities in the drawing).</summary>
    [Serializable]
    public partial class Hatch : Entity
    {
        private List<HatchLoop> _loops = new List<HatchLoop>();

        internal override void CopyParts() { _loops = new List<HatchLoop>(_loops); }

        public int NumberOfLoops { get { return _loops.Count; } }
        public HatchLoop GetLoopAt(int loopIndex) { return _loops[loopIndex]; }
        public void RemoveLoopAt(int loopIndex) { _loops.RemoveAt(loopIndex); }

        /// <summary>
        /// A single polyline gives a polyline loop (the Polyline flag is added to the type); lines
        /// and arcs give a loop of line segments and circular arcs, in the order given, each running on
        /// from the end of the one before.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            List<Entity> ents = dbObjIds.Select(id => (Entity)Transaction.Fetch(id, false)).ToList();
            HatchLoop loop = new HatchLoop { LoopType = loopType };
            Polyline2d pl = ents.Count == 1 ? ents[0] as Polyline2d : null;
            if (pl != null)
            {
                loop.LoopType |= HatchLoopTypes.Polyline;
                loop.Polyline = new BulgeVertexCollection();
                for (int i = 0; i < pl._vertices.Count; i++)
                    loop.Polyline._items.Add(new BulgeVertex(new Point2d(pl._vertices[i].X, pl._vertices[i].Y), pl._bulges[i]));
            }
            else
            {
                loop.Curves = new Curve2dCollection();
                foreach (Entity e in ents)
                {
                    Line line = e as Line;
                    Arc arc = e as Arc;
                    // The host also accepts other curves, such as circles, ellipses and splines,
                    // as hatch boundaries; this stub throws for any entity that is neither a line
                    // nor an arc, unless it is a lone polyline.
                    if (line == null && arc == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, e.GetType().Name + " is no hatch boundary");
                    // The edges run head to tail: a curve whose end meets the previous edge runs backwards.
                    Point2d start = To2d(((Curve)e).StartPoint), end = To2d(((Curve)e).EndPoint);
                    Point2d last = loop.Curves._items.Count > 0 ? loop.Curves._items.Last().EndPoint : start;
                    bool reversed = last.GetDistanceTo(start) > 1e-6 && last.GetDistanceTo(end) <= 1e-6;
                    if (line != null) loop.Curves._items.Add(reversed ? new LineSegment2d(end, start) : new LineSegment2d(start, end));
                    else if (reversed) loop.Curves._items.Add(new CircularArc2d(To2d(arc.Center), arc.Radius, 0, arc.EndParam - arc.StartParam, new Vector2d(Math.Cos(arc.EndParam), Math.Sin(arc.EndParam)), true));
                    else loop.Curves._items.Add(new CircularArc2d(To2d(arc.Center), arc.Radius, arc.StartParam, arc.EndParam, new Vector2d(1, 0), false));
                }
            }
            _loops.Add(loop);
        }

        internal static Point2d To2d(Point3d p) { return new Point2d(p.X, p.Y); }

        /// <summary>
        /// This is a stored flag only: nothing here links the loops to their boundary entities
        /// afterwards, as the host does for an associative hatch.
        /// </summary>
        public bool Associative { get; set; }
        /// <summary>
        /// The body is empty. The host computes the pattern's fill lines from the loops here, while
        /// this stub keeps only the loops.
        /// </summary>
        public void EvaluateHatch(bool underestimateNumLines) { }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            return _loops.SelectMany(l => l.AsCurves()).SelectMany(c => c.ExtentPoints());
        }

        /// <summary>Every loop is transformed; arcs are taken as scaled alike in all directions and turn their reference vector.</summary>
        public override void TransformBy(Matrix3d transform)
        {
            double angle, scale;
            RotationAndScale(transform, out angle, out scale);
            Func<Point2d, Point2d> move = p => To2d(new Point3d(p.X, p.Y, 0).TransformBy(transform));
            _loops = _loops.Select(l =>
            {
                HatchLoop t = new HatchLoop { LoopType = l.LoopType };
                if (l.IsPolyline)
                {
                    t.Polyline = new BulgeVertexCollection();
                    t.Polyline._items.AddRange(l.Polyline.Select(v => new BulgeVertex(move(v.Vertex), v.Bulge)));
                }
                else
                {
                    t.Curves = new Curve2dCollection();
                    t.Curves._items.AddRange(l.Curves.Select(c =>
                    {
                        CircularArc2d a = c as CircularArc2d;
                        if (a == null) return (Curve2d)new LineSegment2d(move(c.StartPoint), move(c.EndPoint));
                        double reference = a.ReferenceVector.Angle + angle;
                        return new CircularArc2d(move(a.Center), a.Radius * scale, a.StartAngle, a.EndAngle, new Vector2d(Math.Cos(reference), Math.Sin(reference)), a.IsClockWise);
                    }));
                }
                return t;
            }).ToList();
        }
    }

    /// <summary>A planar area bounded by point loops (Z = 0).</summary>
    [Serializable]
    public partial class Region : Entity
    {
        internal List<List<Point2d>> _loops = new List<List<Point2d>>();

        /// <summary>One region per closed loop that the curves form end to end.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            List<List<Point3d>> chains = new List<List<Point3d>>();
            foreach (DBObject o in curveSegments)
            {
                Curve c = o as Curve;
                if (c == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, o.GetType().Name + " is no curve");
                chains.Add(Chain(c));
            }
            DBObjectCollection regions = new DBObjectCollection();
            while (chains.Count > 0)
            {
                List<Point3d> loop = chains[0];
                chains.RemoveAt(0);
                while (!Near(loop[0], loop.Last()) || loop.Count < 2)
                {
                    int i = chains.FindIndex(c => Near(c[0], loop.Last()) || Near(c.Last(), loop.Last()));
                    if (i < 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "the curves form no closed loop");
                    List<Point3d> next = chains[i];
                    chains.RemoveAt(i);
                    if (!Near(next[0], loop.Last())) next.Reverse();
                    loop.AddRange(next.Skip(1));
                }
                List<Point2d> pts = loop.Take(loop.Count - 1).Select(Hatch.To2d).ToList();
                double area = SignedArea(pts);
                if (Math.Abs(area) < 1e-12) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry, "the loop encloses no area");
                if (area < 0) pts.Reverse();
                Region r = new Region();
                r._loops.Add(pts);
                regions.Add(r);
            }
            return regions;
        }

        private static bool Near(Point3d a, Point3d b) { return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) < 1e-6; }

        /// <summary>The curve as points from start to end, arcs and bulges as chords of at most 1/64 turn.</summary>
        private static List<Point3d> Chain(Curve c)
        {
            List<Point3d> pts = new List<Point3d>();
            List<Curve.Piece> pieces = c.Pieces();
            foreach (Curve.Piece p in pieces)
            {
                // Each chord spans at most 1/64 turn. A quarter arc (sweep pi/2) gives ceil(16) =
                // 16 chords and a full circle gives 64. The host keeps such arcs exact, so lengths
                // and areas taken from these points differ slightly from the host's.
                int steps = p.IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(p.Sweep) * 32 / Math.PI)) : 1;
                for (int k = 0; k < steps; k++) pts.Add(p.At((double)k / steps));
            }
            if (pieces.Count > 0) pts.Add(pieces.Last().At(1));
            return pts;
        }

        /// <summary>Signed area, positive for a counter-clockwise loop.</summary>
        private static double SignedArea(List<Point2d> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Point2d p = loop[i], q = loop[(i + 1) % loop.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        public double Area { get { return _loops.Sum(l => SignedArea(l)); } }

        /// <summary>This region becomes the union, intersection or difference; the other one is left empty.</summary>
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            ClipType type = operation == BooleanOperationType.BoolUnite ? ClipType.Union
                : operation == BooleanOperationType.BoolIntersect ? ClipType.Intersection : ClipType.Difference;
            PathsD result = Clipper.BooleanOp(type, Paths(_loops), Paths(otherRegion._loops), FillRule.NonZero, 8);
            _loops = result.Select(path => path.Select(p => new Point2d(p.x, p.y)).ToList()).ToList();
            otherRegion._loops = new List<List<Point2d>>();
        }

        private static PathsD Paths(List<List<Point2d>> loops)
        {
            PathsD paths = new PathsD();
            foreach (List<Point2d> loop in loops) paths.Add(new PathD(loop.Select(p => new PointD(p.X, p.Y))));
            return paths;
        }

        /// <summary>A line for every edge of every boundary loop.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            // Arcs come out as one Line per chord, whereas the host explodes a region into lines
            // and arcs.
            foreach (List<Point2d> loop in _loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    Point2d p = loop[i], q = loop[(i + 1) % loop.Count];
                    entitySet.Add(new Line(new Point3d(p.X, p.Y, 0), new Point3d(q.X, q.Y, 0)) { Layer = Layer });
                }
        }

        internal override IEnumerable<Point3d> ExtentPoints() { return _loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, 0)); }

        public override void TransformBy(Matrix3d transform)
        {
            Vector3d x = new Vector3d(1, 0, 0).TransformBy(transform), y = new Vector3d(0, 1, 0).TransformBy(transform);
            _loops = _loops.Select(l => l.Select(p => Hatch.To2d(new Point3d(p.X, p.Y, 0).TransformBy(transform))).ToList()).ToList();
            if (x.CrossProduct(y).Z < 0) foreach (List<Point2d> l in _loops) l.Reverse();
        }
    }
}

namespace Teigha.Geometry
{
    /// <summary>A 2d curve of a hatch loop; a line segment's parameter runs from 0 to 1, an arc's over its angles.</summary>
    [Serializable]
    public abstract class Curve2d
    {
        public Point2d StartPoint { get { return EvaluatePoint(StartParam); } }
        public Point2d EndPoint { get { return EvaluatePoint(EndParam); } }
        internal abstract double StartParam { get; }
        internal abstract double EndParam { get; }
        public abstract double GetParameterOf(Point2d point);
        public abstract Point2d EvaluatePoint(double param);
        internal abstract Teigha.DatabaseServices.Curve ToCurve();
    }

    [Serializable]
    public class LineSegment2d : Curve2d
    {
        private readonly Point2d _start, _end;
        /// <summary>
        /// The constructor is internal here, while the host's LineSegment2d(Point2d, Point2d) is
        /// public.
        /// </summary>
        internal LineSegment2d(Point2d start, Point2d end) { _start = start; _end = end; }
        internal override double StartParam { get { return 0; } }
        internal override double EndParam { get { return 1; } }

        public override double GetParameterOf(Point2d point)
        {
            double dx = _end.X - _start.X, dy = _end.Y - _start.Y;
            return ((point.X - _start.X) * dx + (point.Y - _start.Y) * dy) / (dx * dx + dy * dy);
        }

        public override Point2d EvaluatePoint(double param)
        {
            return new Point2d(_start.X + param * (_end.X - _start.X), _start.Y + param * (_end.Y - _start.Y));
        }

        internal override Teigha.DatabaseServices.Curve ToCurve()
        {
            return new Teigha.DatabaseServices.Line(new Point3d(_start.X, _start.Y, 0), new Point3d(_end.X, _end.Y, 0));
        }
    }

    /// <summary>
    /// An arc from StartAngle to EndAngle (radians, EndAngle above StartAngle), measured from the
    /// reference vector, counter-clockwise or clockwise.
    /// </summary>
    [Serializable]
    public class CircularArc2d : Curve2d
    {
        internal CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
            ReferenceVector = referenceVector; IsClockWise = isClockWise;
        }
        public Point2d Center { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        public Vector2d ReferenceVector { get; private set; }
        public bool IsClockWise { get; private set; }
        internal override double StartParam { get { return StartAngle; } }
        internal override double EndParam { get { return EndAngle; } }

        /// <summary>The angle from the X axis of the point at a parameter.</summary>
        private double AngleAt(double param) { return ReferenceVector.Angle + (IsClockWise ? -param : param); }

        /// <summary>The point's angle, taken from StartAngle on.</summary>
        public override double GetParameterOf(Point2d point)
        {
            double a = Math.Atan2(point.Y - Center.Y, point.X - Center.X) - ReferenceVector.Angle;
            if (IsClockWise) a = -a;
            while (a < StartAngle - 1e-9) a += 2 * Math.PI;
            while (a >= StartAngle - 1e-9 + 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        public override Point2d EvaluatePoint(double param)
        {
            double a = AngleAt(param);
            return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }

        internal override Teigha.DatabaseServices.Curve ToCurve()
        {
            Point3d center = new Point3d(Center.X, Center.Y, 0);
            return IsClockWise ? new Teigha.DatabaseServices.Arc(center, Radius, AngleAt(EndAngle), AngleAt(StartAngle))
                : new Teigha.DatabaseServices.Arc(center, Radius, AngleAt(StartAngle), AngleAt(EndAngle));
        }
    }

    [Serializable]
    public class Curve2dCollection : IEnumerable<Curve2d>
    {
        internal readonly List<Curve2d> _items = new List<Curve2d>();
        public IEnumerator<Curve2d> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
