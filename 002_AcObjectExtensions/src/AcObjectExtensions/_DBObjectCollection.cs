namespace AcObjectExtensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Teigha.DatabaseServices;
    using Teigha.Geometry;

    /// <summary>Extensions für DBObjectCollections.</summary>
    internal static class _DBObjectCollection
    {
        /// <summary>
        /// Verbindet Linien und Bögen, die Ende an Ende liegen, zu Polylinien; ein Bogen wird zum
        /// Bulge seines Segments. Eine Kette, deren Ende ihren Anfang trifft, wird geschlossen.
        /// </summary>
        internal static DBObjectCollection dtJoinToPolyLine(this DBObjectCollection _Curves)
        {
            DBObjectCollection _rValue = new DBObjectCollection();
            List<Curve> _Rest = _Curves.Cast<Curve>().ToList();
            while (_Rest.Count > 0)
            {
                List<Point3d> _Points = new List<Point3d> { _Rest[0].StartPoint };
                List<double> _Bulges = new List<double>();
                AppendCurve(_Rest[0], _Points, _Bulges);
                _Rest.RemoveAt(0);
                // Erst am Ende der Kette anhängen, dann umgedreht am Anfang; danach wieder zurückdrehen
                for (int _Pass = 0; _Pass < 2; _Pass++)
                {
                    int _i;
                    while (!_Points[0].dtIsEqualTo(_Points.Last(), 1e-6)
                        && (_i = _Rest.FindIndex(_c => _c.StartPoint.dtIsEqualTo(_Points.Last(), 1e-6) || _c.EndPoint.dtIsEqualTo(_Points.Last(), 1e-6))) >= 0)
                    {
                        AppendCurve(_Rest[_i], _Points, _Bulges);
                        _Rest.RemoveAt(_i);
                    }
                    _Points.Reverse();
                    _Bulges = _Bulges.Select(_b => -_b).Reverse().ToList();
                }
                bool _Closed = _Points.Count > 2 && _Points[0].dtIsEqualTo(_Points.Last(), 1e-6);
                if (_Closed)
                {
                    _Points.RemoveAt(_Points.Count - 1);
                }
                else
                {
                    _Bulges.Add(0);
                }
                Point3dCollection _Vertices = new Point3dCollection();
                DoubleCollection _BulgeCollection = new DoubleCollection();
                foreach (Point3d _p in _Points) { _Vertices.Add(_p); }
                foreach (double _b in _Bulges) { _BulgeCollection.Add(_b); }
                _rValue.Add(new Polyline2d(Poly2dType.SimplePoly, _Vertices, _Points[0].Z, _Closed, 0, 0, _BulgeCollection));
            }
            return _rValue;
        }

        /// <summary>Hängt die Kurve, vorwärts oder umgedreht, an den letzten Punkt der Kette an.</summary>
        private static void AppendCurve(Curve _Curve, List<Point3d> _Points, List<double> _Bulges)
        {
            bool _Reverse = !_Curve.StartPoint.dtIsEqualTo(_Points.Last(), 1e-6);
            double _Bulge = _Curve is Arc ? Math.Tan((_Curve.EndParam - _Curve.StartParam) / 4) : 0;
            _Bulges.Add(_Reverse ? -_Bulge : _Bulge);
            _Points.Add(_Reverse ? _Curve.StartPoint : _Curve.EndPoint);
        }
    }
}
