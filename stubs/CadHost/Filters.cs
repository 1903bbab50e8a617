// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices.Filters): spatial clip
// filters of block references. The clip test compares the extents' rectangle in plan with the
// boundary polygon (two points are the corners of a rectangle). It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;

namespace Teigha.DatabaseServices.Filters
{
    [Serializable]
    public class SpatialFilterDefinition
    {
        private readonly Point2dCollection _points;
        public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
        {
            _points = points;
        }
        public Point2dCollection GetPoints() { return _points; }

        /// <summary>The boundary polygon; two points give the rectangle they span.</summary>
        internal List<Point2d> Polygon()
        {
            if (_points.Count != 2) return _points.ToList();
            Point2d a = _points[0], b = _points[1];
            return new List<Point2d> { a, new Point2d(b.X, a.Y), b, new Point2d(a.X, b.Y) };
        }
    }

    [Serializable]
    public class SpatialFilter : DBObject
    {
        private Matrix3d? _originalInverseBlockTransform;

        public SpatialFilterDefinition Definition { get; set; }
        /// <summary>From the boundary's own coordinates to world ones at the time of clipping; the identity here.</summary>
        public Matrix3d ClipSpaceToWorldCoordinateSystemTransform { get { return Matrix3d.Identity; } }
        /// <summary>The inverse of the reference's block transform when it was clipped; the identity unless set.</summary>
        public Matrix3d OriginalInverseBlockTransform
        {
            get { return _originalInverseBlockTransform ?? Matrix3d.Identity; }
            set { _originalInverseBlockTransform = value; }
        }

        /// <summary>True when the extents' rectangle (in plan) and the boundary polygon meet.</summary>
        public bool ClipVolumeIntersectsExtents(Extents3d extents)
        {
            List<Point2d> poly = Definition.Polygon();
            Point3d min = extents.MinPoint, max = extents.MaxPoint;
            List<Point2d> rect = new List<Point2d> { new Point2d(min.X, min.Y), new Point2d(max.X, min.Y), new Point2d(max.X, max.Y), new Point2d(min.X, max.Y) };
            if (poly.Any(p => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y)) return true;
            if (rect.Any(p => Inside(p, poly))) return true;
            for (int i = 0; i < poly.Count; i++)
                for (int j = 0; j < 4; j++)
                    if (Cross(poly[i], poly[(i + 1) % poly.Count], rect[j], rect[(j + 1) % 4])) return true;
            return false;
        }

        /// <summary>Even-odd test of a point against a polygon.</summary>
        private static bool Inside(Point2d p, List<Point2d> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        private static double Side(Point2d a, Point2d b, Point2d c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }

        /// <summary>Whether the segments a-b and c-d meet (touching counts).</summary>
        private static bool Cross(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
            return ((d1 >= 0 && d2 <= 0) || (d1 <= 0 && d2 >= 0)) && ((d3 >= 0 && d4 <= 0) || (d3 <= 0 && d4 >= 0))
                && Math.Max(a.X, b.X) >= Math.Min(c.X, d.X) && Math.Max(c.X, d.X) >= Math.Min(a.X, b.X)
                && Math.Max(a.Y, b.Y) >= Math.Min(c.Y, d.Y) && Math.Max(c.Y, d.Y) >= Math.Min(a.Y, b.Y);
        }
    }
}
