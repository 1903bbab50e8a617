/*
 * Converts point collections: it drops Z to get 2D points, splits points into parallel X and Y
 * arrays, and builds a straight-segmented polyline through them.
 */
namespace AcObjectExtensions
{
    using Teigha.DatabaseServices;
    using Teigha.Geometry;

    /// <summary>Extensions für Punktlisten.</summary>
    internal static class _PointCollection
    {
        /// <summary>Die Punkte ohne Z-Wert.</summary>
        internal static Point2dCollection dtToPoint2dCollection(Point3dCollection _Points)
        {
            Point2dCollection _rValue = new Point2dCollection();
            foreach (Point3d _p in _Points)
            {
                _rValue.Add(_p.dtToPoint2d());
            }
            return _rValue;
        }

        /// <summary>Die X- und Y-Koordinaten der Punkte als zwei Listen.</summary>
        internal static void dtToCoordinatenListe(this Point2dCollection _Points, out double[] _X, out double[] _Y)
        {
            _X = new double[_Points.Count];
            _Y = new double[_Points.Count];
            // Index i of _X and _Y belongs to the same point; an empty collection gives two empty
            // arrays.
            for (int i = 0; i < _Points.Count; i++)
            {
                _X[i] = _Points[i].X;
                _Y[i] = _Points[i].Y;
            }
        }

        /// <summary>Die X- und Y-Koordinaten der Punkte als zwei Listen.</summary>
        internal static void dtToCoordinatenListe(this Point3dCollection _Points, out double[] _X, out double[] _Y)
        {
            // The 3D version goes through the 2D conversion, so Z plays no part in the arrays.
            dtToPoint2dCollection(_Points).dtToCoordinatenListe(out _X, out _Y);
        }

        /// <summary>Eine offene, einfache Polyline2d durch die Punkte.</summary>
        internal static Polyline2d dtCreatePolyline2dBy(this Point3dCollection _Points)
        {
            // One zero bulge per vertex makes every segment straight.
            DoubleCollection _bulges = new DoubleCollection();
            foreach (Point3d _p in _Points)
            {
                _bulges.Add(0);
            }
            // The polyline is open, with elevation 0 and start and end width 0, and is not added
            // to any database.
            return new Polyline2d(Poly2dType.SimplePoly, _Points, 0, false, 0, 0, _bulges);
        }
    }
}
