// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): hatches and regions.
// It is no copy of the host; see README.
// TODO(issue 3): loops, regions and boolean operations.
using System;
using System.Collections;
using System.Collections.Generic;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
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

    [Serializable]
    public class HatchLoop
    {
        public HatchLoopTypes LoopType { get; internal set; }
        public bool IsPolyline { get { return (LoopType & HatchLoopTypes.Polyline) != 0; } }
        public BulgeVertexCollection Polyline { get; internal set; }
        public Curve2dCollection Curves { get; internal set; }
    }

    [Serializable]
    public partial class Hatch : Entity
    {
        public int NumberOfLoops { get { throw new NotImplementedException(); } }
        public HatchLoop GetLoopAt(int loopIndex) { throw new NotImplementedException(); }
        public void RemoveLoopAt(int loopIndex) { throw new NotImplementedException(); }
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds) { throw new NotImplementedException(); }
        public bool Associative { get; set; }
        public void EvaluateHatch(bool underestimateNumLines) { }
    }

    [Serializable]
    public partial class Region : Entity
    {
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments) { throw new NotImplementedException(); }
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion) { throw new NotImplementedException(); }
    }
}

namespace Teigha.Geometry
{
    [Serializable]
    public abstract class Curve2d
    {
        public Point2d StartPoint { get { throw new NotImplementedException(); } }
        public Point2d EndPoint { get { throw new NotImplementedException(); } }
        public double GetParameterOf(Point2d point) { throw new NotImplementedException(); }
        public Point2d EvaluatePoint(double param) { throw new NotImplementedException(); }
    }
    [Serializable] public class LineSegment2d : Curve2d { }
    [Serializable]
    public class CircularArc2d : Curve2d
    {
        public Point2d Center { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
    }
    [Serializable]
    public class Curve2dCollection : IEnumerable<Curve2d>
    {
        internal readonly List<Curve2d> _items = new List<Curve2d>();
        public IEnumerator<Curve2d> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
