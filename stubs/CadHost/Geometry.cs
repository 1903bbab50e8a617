// Plain stand-in for the CAD host's .NET API (Teigha.Geometry): points, vectors, matrices and
// collections, computed for real. It is no copy of the host; see README.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Teigha.Geometry
{
    /// <summary>
    /// Points, vectors, scales, a plane and a row-major 4x4 matrix, all computed with plain
    /// doubles. Point3d.TransformBy and Vector3d.TransformBy both go through Matrix3d.Apply: points
    /// pass w = 1, so the translation column applies, and vectors pass w = 0, so it drops out.
    /// Scaling about a center, Rotation and WorldToPlane build their matrices by wrapping the core
    /// matrix in displacements to and from the center or origin. The operator * does the
    /// multiplying, and PostMultiplyBy uses it too. The value collections wrap a List and return
    /// each added item's index.
    /// </summary>
    [Serializable]
    public struct Point2d
    {
        private readonly double _x, _y;
        public Point2d(double x, double y) { _x = x; _y = y; }
        public double X { get { return _x; } }
        public double Y { get { return _y; } }
        public double GetDistanceTo(Point2d point) { return Math.Sqrt((point.X - X) * (point.X - X) + (point.Y - Y) * (point.Y - Y)); }
        public static bool operator ==(Point2d a, Point2d b) { return a._x == b._x && a._y == b._y; }
        public static bool operator !=(Point2d a, Point2d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Point2d && this == (Point2d)obj; }
        public override int GetHashCode() { return _x.GetHashCode() ^ (_y.GetHashCode() * 31); }
        public override string ToString() { return "(" + _x + "," + _y + ")"; }
    }

    [Serializable]
    public struct Vector2d
    {
        private readonly double _x, _y;
        public Vector2d(double x, double y) { _x = x; _y = y; }
        /// <summary>The angle from the X axis, in 0..2pi.</summary>
        public double Angle { get { double a = Math.Atan2(_y, _x); return a < 0 ? a + 2 * Math.PI : a; } }
    }

    [Serializable]
    public struct Point3d
    {
        private readonly double _x, _y, _z;
        public Point3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        public double X { get { return _x; } }
        public double Y { get { return _y; } }
        public double Z { get { return _z; } }
        public double DistanceTo(Point3d point) { return GetVectorTo(point).Length; }
        public Vector3d GetVectorTo(Point3d point) { return new Vector3d(point.X - X, point.Y - Y, point.Z - Z); }
        public Point3d Add(Vector3d vector) { return new Point3d(X + vector.X, Y + vector.Y, Z + vector.Z); }
        public Point3d TransformBy(Matrix3d leftSide) { return leftSide.Apply(X, Y, Z, 1); }
        /// <summary>
        /// This compares points by a fixed distance of 1e-9, while the host's IsEqualTo() uses its
        /// global tolerance.
        /// </summary>
        public bool IsEqualTo(Point3d point) { return DistanceTo(point) <= 1e-9; }
        public static bool operator ==(Point3d a, Point3d b) { return a._x == b._x && a._y == b._y && a._z == b._z; }
        public static bool operator !=(Point3d a, Point3d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Point3d && this == (Point3d)obj; }
        public override int GetHashCode() { return _x.GetHashCode() ^ (_y.GetHashCode() * 31) ^ (_z.GetHashCode() * 17); }
        public override string ToString() { return "(" + _x + "," + _y + "," + _z + ")"; }
    }

    [Serializable]
    public struct Vector3d
    {
        private readonly double _x, _y, _z;
        public Vector3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
        public double X { get { return _x; } }
        public double Y { get { return _y; } }
        public double Z { get { return _z; } }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public Vector3d MultiplyBy(double value) { return new Vector3d(X * value, Y * value, Z * value); }
        public Vector3d TransformBy(Matrix3d leftSide) { Point3d p = leftSide.Apply(X, Y, Z, 0); return new Vector3d(p.X, p.Y, p.Z); }
        internal Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        internal Vector3d GetNormal() { double l = Length; return new Vector3d(X / l, Y / l, Z / l); }
    }

    /// <summary>A 4x4 matrix, row-major; a default value is the zero matrix.</summary>
    [Serializable]
    public struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double this[int r, int c] { get { return _m == null ? 0 : _m[r * 4 + c]; } }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        }
        internal static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }
        internal static Matrix3d Scaling(double factor, Point3d center)
        {
            return Displacement(Point3d.Origin.GetVectorTo(center)) * Scaling(factor, factor, factor) * Displacement(center.GetVectorTo(Point3d.Origin));
        }
        internal static Matrix3d Scaling(double x, double y, double z)
        {
            return new Matrix3d(new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });
        }
        /// <summary>Rotation by angle (radians) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d n = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            Matrix3d r = new Matrix3d(new double[] {
                t * n.X * n.X + c, t * n.X * n.Y - s * n.Z, t * n.X * n.Z + s * n.Y, 0,
                t * n.X * n.Y + s * n.Z, t * n.Y * n.Y + c, t * n.Y * n.Z - s * n.X, 0,
                t * n.X * n.Z - s * n.Y, t * n.Y * n.Z + s * n.X, t * n.Z * n.Z + c, 0,
                0, 0, 0, 1 });
            return Displacement(Point3d.Origin.GetVectorTo(center)) * r * Displacement(center.GetVectorTo(Point3d.Origin));
        }
        /// <summary>Maps world coordinates into the plane's own system (origin at the plane's origin).</summary>
        public static Matrix3d WorldToPlane(Plane plane)
        {
            Vector3d z = plane.Normal.GetNormal();
            // arbitrary axis rule: the plane's X axis lies in the world XY plane where it can
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : ZAxisVector).CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x);
            Matrix3d rot = new Matrix3d(new double[] { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1 });
            return rot * Displacement(plane.Origin.GetVectorTo(Point3d.Origin));
        }
        private static Vector3d ZAxisVector { get { return Vector3d.ZAxis; } }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] m = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        m[r * 4 + c] += a[r, k] * b[k, c];
            return new Matrix3d(m);
        }
        public Matrix3d PostMultiplyBy(Matrix3d rightSide) { return this * rightSide; }

        /// <summary>Inverse of an affine matrix.</summary>
        public Matrix3d Inverse()
        {
            // Only the upper 3x3 block and the translation column are inverted, and the bottom row
            // is forced to 0 0 0 1, unlike the host, which inverts the whole matrix.
            double a = this[0, 0], b = this[0, 1], c = this[0, 2], d = this[1, 0], e = this[1, 1], f = this[1, 2], g = this[2, 0], h = this[2, 1], i = this[2, 2];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            double[] m = {
                (e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det, 0,
                (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det, 0,
                (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det, 0,
                0, 0, 0, 1 };
            Matrix3d lin = new Matrix3d(m);
            Point3d t = lin.Apply(this[0, 3], this[1, 3], this[2, 3], 1);
            m[3] = -t.X; m[7] = -t.Y; m[11] = -t.Z;
            return new Matrix3d(m);
        }

        internal Point3d Apply(double x, double y, double z, double w)
        {
            return new Point3d(this[0, 0] * x + this[0, 1] * y + this[0, 2] * z + this[0, 3] * w,
                               this[1, 0] * x + this[1, 1] * y + this[1, 2] * z + this[1, 3] * w,
                               this[2, 0] * x + this[2, 1] * y + this[2, 2] * z + this[2, 3] * w);
        }
    }

    [Serializable]
    public struct Scale3d
    {
        private readonly double _x, _y, _z;
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public double X { get { return _x; } }
        public double Y { get { return _y; } }
        public double Z { get { return _z; } }
        public bool IsProportional() { return Math.Abs(X - Y) < 1e-10 && Math.Abs(X - Z) < 1e-10; }
    }

    [Serializable]
    public class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }
        public Point3d Origin { get; private set; }
        /// <summary>
        /// Normal is internal here, while the host's Plane exposes Normal publicly.
        /// </summary>
        internal Vector3d Normal { get; private set; }
    }

    /// <summary>A list of values with the host collection's members; base of the point and double collections.</summary>
    [Serializable]
    public abstract class ValueCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> _items = new List<T>();
        public int Add(T value) { _items.Add(value); return _items.Count - 1; }
        public int Count { get { return _items.Count; } }
        public T this[int index] { get { return _items[index]; } }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    [Serializable] public class Point3dCollection : ValueCollection<Point3d> { }
    [Serializable] public class Point2dCollection : ValueCollection<Point2d> { }
    [Serializable] public class DoubleCollection : ValueCollection<double> { }
}
