using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.Runtime;

namespace AcObjectExtensions
{
    /// <summary>
    /// Extension helpers that rebuild a hatch's boundary loops as polylines or as one region; every
    /// loop is read through GetLoopAt.
    /// </summary>
    static class _Hatch
    {
 
        /// <summary>
        /// Returns one closed or open Polyline2d per loop, in loop order; a hatch with no loops
        /// gives an empty collection.
        /// </summary>
        internal static DBObjectCollection dtGetBoundaryAsPolylines(this Hatch _hatch)
        {
            DBObjectCollection returnColl = new DBObjectCollection();

            for (Int32 i = 0; i < _hatch.NumberOfLoops; i++)
            {
                HatchLoop loop = _hatch.GetLoopAt(i);
                if (loop.IsPolyline == true)
                {
                    Point3dCollection vtxColl = new Point3dCollection();
                    DoubleCollection bulgeColl = new DoubleCollection();
                    foreach (BulgeVertex vtx in loop.Polyline)
                    {
                        vtxColl.Add(vtx.Vertex.dtToPoint3d());
                        bulgeColl.Add(vtx.Bulge);

                    }
                    // Bulges line up with vertices by index, so each bulge shapes the segment
                    // leaving its vertex; the true flag closes the loop back to the first vertex.
                    Polyline2d pline = new Polyline2d(Poly2dType.SimplePoly, vtxColl,0, true ,0,0,bulgeColl);
                    returnColl.Add(pline);
                }
                else // Has curves in boundary
                {
                    Polyline2d tempPoly = null;
                    List<Polyline2d> closedPolys = new List<Polyline2d>();
                    Point3dCollection lastPoints = new Point3dCollection();
                    foreach (Curve2d crv in loop.Curves)
                    {
                        // Evaluate each curve seperately
                        Point3dCollection vtxColl = new Point3dCollection();
                        Double end = crv.GetParameterOf(crv.EndPoint);
                        Double start = crv.GetParameterOf(crv.StartPoint);

                        // Samples only whole parameter steps, so a curve whose parameter range is,
                        // say, 0 to 2.5 yields points at 0, 1 and 2 and drops its true end point.
                        for (Double j = start; j <= end; j++)
                        {
                            Point2d tempPoint = crv.EvaluatePoint(j);
                            vtxColl.Add(tempPoint.dtToPoint3d());
                            // Points are collected only while the first curve is the running
                            // polyline; after that, lastPoints grows only from two-point segments
                            // that failed to join.
                            if (tempPoly == null)
                            {
                                lastPoints.Add(tempPoint.dtToPoint3d());
                            }
                        }
                        //draw temp polyline
                        Polyline2d tempPoly2 = vtxColl.dtCreatePolyline2dBy();
                        tempPoly2.Closed = false;
                        // Join with last polyline if possible.
                        if (tempPoly == null)
                        {
                            tempPoly = tempPoly2;
                        }
                        else
                        {
                            try
                            {
                                tempPoly.JoinEntity(tempPoly2);
                            }
                            catch
                            {
                                // A two-point segment that cannot join still contributes its end
                                // point to lastPoints; longer curves go to closedPolys, which is
                                // never returned.
                                if (vtxColl.Count == 2)
                                {
                                    lastPoints.Add(vtxColl[1]);
                                }
                                else
                                {
                                    closedPolys.Add(tempPoly2);
                                }
                            }
                        }
                    }
                    // When the collected points outnumber the joined polyline's segments, the
                    // rebuilt point chain replaces it; this reads tempPoly before the null check
                    // below.
                    if ((lastPoints.Count - 1) > tempPoly.EndParam)
                    {
                        tempPoly = lastPoints.dtCreatePolyline2dBy();
                    }
                    if (tempPoly != null)
                    {
                        returnColl.Add(tempPoly);
                    }
                }
            }
            return returnColl;
        }


        /// <summary>
        /// Builds one region from all loops, or returns null when no loop yields an added region.
        /// </summary>
        internal static Region dtConvertToRegion(this Hatch _hatch)
        {
            List<Region> addRegions = new List<Region>();
            List<Region> subRegions = new List<Region>();
            for (Int32 i = 0; i < _hatch.NumberOfLoops; i++)
            {
                HatchLoop loop = _hatch.GetLoopAt(i);
                if (loop.IsPolyline == true)
                {
                    Point3dCollection vtxColl = new Point3dCollection();
                    DoubleCollection bulgeColl = new DoubleCollection();
                    foreach (BulgeVertex vtx in loop.Polyline)
                    {                        
                        vtxColl.Add(vtx.Vertex.dtToPoint3d());
                        bulgeColl.Add(vtx.Bulge);

                    }
                    Polyline2d pline = new Polyline2d(Poly2dType.SimplePoly, vtxColl, 0, true, 0, 0, bulgeColl);
                    Region addRegion = pline.dtConvertToRegion();
                    // Loop types compare as flag values, so a loop type ranking above External
                    // counts as added area and the rest are subtracted.
                    if (loop.LoopType.CompareTo(HatchLoopTypes.External) > 0)
                    {
                        addRegions.Add(addRegion);
                    }
                    else
                    {
                        subRegions.Add(addRegion);
                    }
                }
                else // Has curves in boundary
                {
                    DBObjectCollection curves = new DBObjectCollection();
                    foreach (Curve2d crv in loop.Curves)
                    {
                        Type crvType = crv.GetType();
                        // Only line and circular arc segments are turned into entities; any other
                        // curve kind is left out of the region.
                        if (crvType == typeof(LineSegment2d))
                        {
                            LineSegment2d temp = (LineSegment2d)crv;
                            Line line = new Line(temp.StartPoint.dtToPoint3d(), temp.EndPoint.dtToPoint3d());
                            curves.Add(line);
                        }
                        else if (crvType == typeof(CircularArc2d))
                        {
                            CircularArc2d crvTemp = (CircularArc2d)crv;
                            Arc temp = new Arc(crvTemp.Center.dtToPoint3d(), crvTemp.Radius, crvTemp.StartAngle, crvTemp.EndAngle);
                            curves.Add(temp);
                            
                        }
                    }


                    DBObjectCollection loopCurves = curves.dtJoinToPolyLine();
                    try
                    {
                        // A loop that cannot form a region is skipped silently, and only the first
                        // region built from it is kept.
                        DBObjectCollection temp = Region.CreateFromCurves(loopCurves);
                        Region externalRegion = (Region)temp[0];
                        addRegions.Add(externalRegion);
                    }
                    catch
                    { }
                }
            }
            if (addRegions.Count > 0)
            {
                // The first added region is the base: the others are united into it before any
                // holes are subtracted, so subtraction applies to the whole united area.
                Region returnRegion = addRegions[0];
                addRegions.RemoveAt(0);
                foreach (Region region in addRegions)
                {
                    returnRegion.BooleanOperation(BooleanOperationType.BoolUnite, region);
                }
                foreach (Region region in subRegions)
                {
                    returnRegion.BooleanOperation(BooleanOperationType.BoolSubtract, region);
                }
                return returnRegion;
            }
            return null;
        }
    }
}
