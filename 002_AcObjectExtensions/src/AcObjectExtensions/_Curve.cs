namespace AcObjectExtensions
{
    using System;
    using System.Linq;
    using Teigha.DatabaseServices;
    using Teigha.Geometry;

    /// <summary>Extensions für Kurven.</summary>
    internal static class _Curve
    {
        /// <summary>
        /// Teilt die Kurve an jedem Punkt, an dem sie das Polygon trifft, in Stücke gleicher Art
        /// (in Richtung der Kurve). Ohne Schnittpunkt ist die Kurve selbst das einzige Stück.
        /// </summary>
        internal static DBObjectCollection dtSplitAt(Curve _Curve, Transaction _tr, Polyline2d _Splitter)
        {
            Point3dCollection _Points = new Point3dCollection();
            _Curve.IntersectWith(_Splitter, Intersect.OnBothOperands, _Points, IntPtr.Zero, IntPtr.Zero);
            if (_Points.Count == 0)
            {
                DBObjectCollection _rValue = new DBObjectCollection();
                _rValue.Add(_Curve);
                return _rValue;
            }
            // Die Schnittpunkte nach ihrem Parameter auf der Kurve ordnen
            Point3dCollection _Sorted = new Point3dCollection();
            foreach (Point3d _p in _Points.OrderBy(_p => _Curve.GetParameterAtPoint(_p)))
            {
                _Sorted.Add(_p);
            }
            return _Curve.GetSplitCurves(_Sorted);
        }
    }
}
