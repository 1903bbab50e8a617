/*
 * Converts a hatch's boundary loops into standalone geometry. dtGetBoundaryAsPolylines gives a
 * Polyline2d per loop, and dtConvertToRegion combines the loops into one Region by uniting outer
 * loops and subtracting holes. Polyline loops are copied vertex by vertex with their bulges, while
 * edge loops are sampled into polylines by the first method and rebuilt as lines and arcs by the
 * second. Nothing here appends the results to a database. The hatch clipping in _Entity uses both
 * methods.
 */
using System;
using System.Collections.Generic;
using Teigha;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Teigha.Colors;

namespace AcObjectExtensions
{
    internal static class _Hatch
    {
        #region ----------------------- dtGetBoundaryAsPolylines

        /// <summary>
        /// Returns polylines in loop order, and each loop yields at most one polyline.
        /// </summary>
        internal static Teigha.DatabaseServices.DBObjectCollection dtGetBoundaryAsPolylines(this Teigha.DatabaseServices.Hatch _hatch)
        {
            DBObjectCollection _PolCollection = new DBObjectCollection();

            for (int i = 0; i < _hatch.NumberOfLoops; i++)
            {

                HatchLoop _loop = _hatch.GetLoopAt(i);

                // Polyline loops keep their bulges, so arc segments stay arcs, and the polyline
                // built from them is closed.
                if (_loop.IsPolyline)
                {
                    Teigha.Geometry.Point3dCollection _pntcol = new Teigha.Geometry.Point3dCollection();
                    Teigha.Geometry.DoubleCollection _bulgecol = new Teigha.Geometry.DoubleCollection();
                    foreach (BulgeVertex _bulgevert in _loop.Polyline)
                    {
                        _pntcol.Add(_bulgevert.Vertex.dtToPoint3d());
                        _bulgecol.Add(_bulgevert.Bulge);
                    }
                    Teigha.DatabaseServices.Polyline2d _Poly = new Teigha.DatabaseServices.Polyline2d(Teigha.DatabaseServices.Poly2dType.SimplePoly, _pntcol, 0, true, 0, 0, _bulgecol);

                    _PolCollection.Add(_Poly);
                }
                else
                {
                    Teigha.DatabaseServices.Polyline2d _PolObj = null;
                    List<Teigha.DatabaseServices.Polyline2d> _MoreSegments = new List<Teigha.DatabaseServices.Polyline2d>();
                    Teigha.Geometry.Point3dCollection _AllPoints = new Teigha.Geometry.Point3dCollection();
                    foreach (Curve2d _boundary in _loop.Curves)
                    {
                        Teigha.Geometry.Point3dCollection _pointsbound = new Teigha.Geometry.Point3dCollection();
                        // The parameters come from the curve's own end points, so the sampling
                        // below covers its actual range, for a line segment 0 to 1.
                        double _EndPara = _boundary.GetParameterOf(_boundary.EndPoint);
                        double _StartPara = _boundary.GetParameterOf(_boundary.StartPoint);
                        // Other loops are sampled at whole parameter steps from start to end, and
                        // at the end itself: parameters 0 to 2.5 give samples at 0, 1, 2 and 2.5.
                        for (double j = _StartPara; j < _EndPara + 1; j++)
                        {
                            Teigha.Geometry.Point2d _pnt = _boundary.EvaluatePoint(Math.Min(j, _EndPara));
                            _pointsbound.Add(_pnt.dtToPoint3d());
                            // Only the first curve's samples start _AllPoints. Later two-point
                            // curves that cannot be joined add only their end point.
                            if (_PolObj == null)
                            {
                                _AllPoints.Add(_pnt.dtToPoint3d());
                            }
                        }
                        // The samples become one polyline, opened so it can be joined end to end
                        // with the next curve.
                        Teigha.DatabaseServices.Polyline2d _curpoly = _pointsbound.dtCreatePolyline2dBy();
                        _curpoly.Closed = false;
                        if (_PolObj == null)
                        {
                            _PolObj = _curpoly;
                        }
                        else
                        {
                            // Each later curve is joined onto the running polyline. Only when the
                            // join throws does a two-point curve add its end point to _AllPoints,
                            // and a longer curve go to _MoreSegments, which is never returned.
                            try
                            {
                                _PolObj.JoinEntity(_curpoly);
                            }
                            catch
                            {
                                if (_pointsbound.Count == 2)
                                {
                                    _AllPoints.Add(_pointsbound[1]);
                                }
                                else
                                {
                                    _MoreSegments.Add(_curpoly);
                                }
                            }
                        }
                    }
                    // If the collected points give more segments than the joined polyline, the
                    // loop is rebuilt from all of them. A first line (EndParam 1) plus three more
                    // lines that could not be joined gives 5 points, and 4 > 1.
                    if (((int)_AllPoints.Count - 1) > _PolObj.EndParam)
                    {
                        // The rebuilt polyline runs through the first curve's samples and then
                        // through the end point of each unjoined two-point curve, in boundary
                        // order.
                        _PolObj = _AllPoints.dtCreatePolyline2dBy();
                    }
                    if (_PolObj != null)
                    {
                        _PolCollection.Add(_PolObj);
                    }

                }
            }
            return _PolCollection;
        }
        #endregion ----------------------- dtGetBoundaryAsPolylines

        #region ----------------------- dtConvertToRegion

        /// <summary>
        /// Returns one region for the whole hatch, or null when no loop gave a region to unite.
        /// Polyline loops are sorted by loop type, while edge loops are rebuilt from lines and arcs
        /// and always united.
        /// </summary>
        internal static Teigha.DatabaseServices.Region dtConvertToRegion(this Teigha.DatabaseServices.Hatch _hatch)
        {
            // _InnerRegions collects the regions that are united into the result, and
            // _OuterRegions collects those subtracted from it.
            List<Teigha.DatabaseServices.Region> _InnerRegions = new List<Teigha.DatabaseServices.Region>();
            List<Teigha.DatabaseServices.Region> _OuterRegions = new List<Teigha.DatabaseServices.Region>();

            for (int i = 0; i < _hatch.NumberOfLoops; i++)
            {

                HatchLoop _loop = _hatch.GetLoopAt(i);

                if (_loop.IsPolyline)
                {
                    Teigha.Geometry.Point3dCollection _pntcol = new Teigha.Geometry.Point3dCollection();
                    Teigha.Geometry.DoubleCollection _bulgecol = new Teigha.Geometry.DoubleCollection();
                    foreach (BulgeVertex _bulgevert in _loop.Polyline)
                    {
                        _pntcol.Add(_bulgevert.Vertex.dtToPoint3d());
                        _bulgecol.Add(_bulgevert.Bulge);
                    }
                    Teigha.DatabaseServices.Polyline2d _Poly = new Teigha.DatabaseServices.Polyline2d(Teigha.DatabaseServices.Poly2dType.SimplePoly, _pntcol, 0, true, 0, 0, _bulgecol);

                    // One region is made per polyline loop, with the loop's bulges carried over so
                    // arcs remain curved.
                    Teigha.DatabaseServices.Region _cr = _Poly.dtConvertToRegion();

                    // Loop types are flags, and a polyline loop also carries the Polyline flag. A
                    // loop flagged External or Outermost goes to _InnerRegions, any other is a hole.
                    if ((_loop.LoopType & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0)
                    {
                        _InnerRegions.Add(_cr);
                    }
                    else
                    {
                        _OuterRegions.Add(_cr);
                    }

                }
                else
                {

                    // Only line and circular arc edges are converted, matched by exact type; other
                    // edge types, such as elliptical arcs or splines, are skipped.
                    Teigha.DatabaseServices.DBObjectCollection _AllSegments = new Teigha.DatabaseServices.DBObjectCollection();

                    foreach (Curve2d _boundary in _loop.Curves)
                    {
                        if (_boundary.GetType() == typeof(Teigha.Geometry.LineSegment2d))
                        {
                            Teigha.Geometry.LineSegment2d _seg = (Teigha.Geometry.LineSegment2d)_boundary;
                            Teigha.DatabaseServices.Line _line = new Teigha.DatabaseServices.Line(_seg.StartPoint.dtToPoint3d(), _seg.EndPoint.dtToPoint3d());
                            _AllSegments.Add(_line);
                        }
                        else if (_boundary.GetType() == typeof(Teigha.Geometry.CircularArc2d))
                        {
                            Teigha.Geometry.CircularArc2d _arc = (Teigha.Geometry.CircularArc2d)_boundary;
                            // The edge's angles are measured from its reference vector, clockwise for a
                            // clockwise edge. The arc runs counter-clockwise, so for a clockwise edge it
                            // starts at the edge's end.
                            double _RefAngle = _arc.ReferenceVector.Angle;
                            // A reference angle of 0 and a clockwise edge from 0 to π/2 give an
                            // Arc from -π/2 to 0.
                            Teigha.DatabaseServices.Arc _segarc = _arc.IsClockWise
                                ? new Teigha.DatabaseServices.Arc(_arc.Center.dtToPoint3d(), _arc.Radius, _RefAngle - _arc.EndAngle, _RefAngle - _arc.StartAngle)
                                : new Teigha.DatabaseServices.Arc(_arc.Center.dtToPoint3d(), _arc.Radius, _RefAngle + _arc.StartAngle, _RefAngle + _arc.EndAngle);
                            _AllSegments.Add(_segarc);
                        }


                    }

                    // The lines and arcs are joined into polylines before the regions are built.
                    DBObjectCollection _AllSegmentsNew = _AllSegments.dtJoinToPolyLine();


                    // Only the first region created is used, and it goes to _InnerRegions whatever
                    // the loop type. If creation throws or yields no region, the loop is left out.
                    try
                    {
                        DBObjectCollection _AllRegions = Teigha.DatabaseServices.Region.CreateFromCurves(_AllSegmentsNew);
                        
                        
                        Teigha.DatabaseServices.Region _cr = (Teigha.DatabaseServices.Region)_AllRegions[0];
                        
                        _InnerRegions.Add(_cr);
                    }
                    catch { }
                }
            }

            // The first outer region is the base: the other outer regions are united with it, and
            // then every hole is subtracted. A 10 by 10 square with a 2 by 2 hole gives a region
            // of area 96.
            if (_InnerRegions.Count > 0)
            {
                Teigha.DatabaseServices.Region _FinalRegion = _InnerRegions[0];
                _InnerRegions.RemoveAt(0);
                foreach (Teigha.DatabaseServices.Region _regIn in _InnerRegions)
                {
                    _FinalRegion.BooleanOperation(BooleanOperationType.BoolUnite, _regIn);
                }
                foreach (Teigha.DatabaseServices.Region _regOut in _OuterRegions)
                {
                    _FinalRegion.BooleanOperation(BooleanOperationType.BoolSubtract, _regOut);
                }
                return _FinalRegion;
            }
            return null;
        }

        #endregion ----------------------- dtConvertToRegion

    }
}
