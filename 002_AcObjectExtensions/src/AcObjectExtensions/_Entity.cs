/*
 * Extension methods on Entity that test and sort drawing objects against a polygon read in the XY
 * plane, read and write extended entity data grouped by application name, find the layout that
 * owns an entity, and copy an entity. The polygon tests build a SpatialFilter from the polygon and
 * compare it with the entity's bounding box. dtSplitInsideOutSide runs that test first and then
 * works by type. Curves are split along the polygon and each piece is sorted by a point on it,
 * hatches are clipped through regions, and texts and other entities are sorted whole by the centre
 * of their extents. Every method that touches the database expects the caller's open Transaction,
 * and the curve and hatch paths can erase the entity passed in.
 */
using System;
using System.Collections.Generic;
using Teigha;
using Teigha.DatabaseServices;
using Teigha.DatabaseServices.Filters;
using Teigha.Runtime;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Teigha.Colors;
using System.Reflection;
using csExtensions;

namespace AcObjectExtensions
{
    /// <summary> Extension für Entity.</summary>
    internal static class _Entity
    {
        #region ----------------------- dtIsInside

        /// <summary>Prüft ob das Entity im Bereich der Polygonpunktliste liegt.</summary>
        internal static bool dtIsInside(this Entity _ent, Transaction _tr, Point3dCollection _PolygonPoints)
        {
            bool _IsInside = false;

            // The filter definition takes a Point2dCollection, so the polygon is converted first.
            Point2dCollection _Point2dCollection = _PointCollection.dtToPoint2dCollection(_PolygonPoints);

            double[] X_Koordinaten = new double[_PolygonPoints.Count];
            double[] Y_Koordinaten = new double[_PolygonPoints.Count];
            _PointCollection.dtToCoordinatenListe(_Point2dCollection, out X_Koordinaten, out Y_Koordinaten);

            // The boundary is set in a plane with normal +Z at elevation 0, and the last argument
            // enables the filter.
            SpatialFilterDefinition _SpatialFilterDef = new SpatialFilterDefinition(_Point2dCollection, new Vector3d(0, 0, 1), 0, 0, 0, true);

            // The using block disposes the filter once the single test is done; callers testing
            // many entities can build one filter and call the overload below instead.
            using (SpatialFilter _SpatialFilter = new SpatialFilter())
            {
                _SpatialFilter.Definition = _SpatialFilterDef;
                _IsInside = _ent.dtIsInside(_tr, _PolygonPoints, _SpatialFilter);
            }

            return _IsInside;
        }
        /// <summary>Prüft ob das Entity im Bereich der Polygonpunktliste liegt.</summary>
        internal static bool dtIsInside(this Entity _ent, Transaction _tr, Point3dCollection _PolygonPoints, SpatialFilter _SpatialFilter)
        {
            bool _IsInside = false;
            // The extents start as a default value and keep it when neither extents property can
            // be read.
            Extents3d _EntExtents = new Extents3d();
            try
            {
                // Reflection tolerates types without this property: GetProperty then gives null,
                // the GetValue call throws, and the empty catch moves on. An entity whose extents
                // cannot be computed also throws here.
                PropertyInfo _propInf = _ent.GetType().GetProperty("GeometricExtents");
                _EntExtents = (Extents3d)_propInf.GetValue(_ent, null);
            }
            catch { }
            try
            {
                // This second read runs even when the first one succeeded, so a type that has a
                // GeomExtents property gets that value instead.
                PropertyInfo _propInf = _ent.GetType().GetProperty("GeomExtents");
                _EntExtents = (Extents3d)_propInf.GetValue(_ent, null);
            }
            catch { }

            // Only the bounding box is compared with the clip volume. A line from (0,0) to (10,10)
            // returns true for a small polygon around (8,2), even though the line itself never
            // enters it.
            _IsInside = _SpatialFilter.ClipVolumeIntersectsExtents(_EntExtents);

            return _IsInside;
        }
        #endregion ----------------------- dtIsInside

        #region ----------------------- dtSplitInsideOutside

        /// <summary>
        /// Fills two new lists. Curve pieces, texts and other entities are placed by whether a
        /// chosen point lies in the polygon, and hatches are placed as clipped copies. Entities
        /// whose extents miss the polygon entirely go to _EntitiesAussen unchanged, except DBText,
        /// which is still sorted by its centre.
        /// </summary>
        internal static void dtSplitInsideOutSide(this Entity _ent, Transaction _tr, Point3dCollection _PolygonPoints, out List<Entity> _EntitiesInnen, out List<Entity> _EntitiesAussen)
        {
            _EntitiesInnen = new List<Entity>();
            _EntitiesAussen = new List<Entity>();


            #region Polyline2d, SpatialFilter, Extents3d erstellen

            // One zero bulge per polygon vertex makes every segment of the cutting polyline
            // straight.
            DoubleCollection _DoubleCollection = new DoubleCollection();
            foreach (Point3d _pnt in _PolygonPoints)
            {
                _DoubleCollection.Add(0);
            }

            // This closed polyline is never added to the database; it only serves as the cutting
            // curve for the curve split.
            Polyline2d _Polyline2d = new Polyline2d(Poly2dType.SimplePoly, _PolygonPoints, 0, true, 0, 0, _DoubleCollection);

            Point2dCollection _Point2dCollection = _PointCollection.dtToPoint2dCollection(_PolygonPoints);

            double[] X_Koordinaten = new double[_PolygonPoints.Count];
            double[] Y_Koordinaten = new double[_PolygonPoints.Count];
            _PointCollection.dtToCoordinatenListe(_Point2dCollection, out X_Koordinaten, out Y_Koordinaten);

            SpatialFilterDefinition _SpatialFilterDef = new SpatialFilterDefinition(_Point2dCollection, new Vector3d(0, 0, 1), 0, 0, 0, true);

            SpatialFilter _SpatialFilter = new SpatialFilter();
            _SpatialFilter.Definition = _SpatialFilterDef;

            // Unlike the overload above, GeomExtents is read only when reading GeometricExtents
            // throws.
            Extents3d _EntExtents = new Extents3d();
            try
            {
                PropertyInfo _propInf = _ent.GetType().GetProperty("GeometricExtents");
                _EntExtents = (Extents3d)_propInf.GetValue(_ent, null);
            }
            catch
            {
                try
                {
                    PropertyInfo _propInf = _ent.GetType().GetProperty("GeomExtents");
                    _EntExtents = (Extents3d)_propInf.GetValue(_ent, null);
                }
                catch { }
            }

            // These are the corners of the extents box; p2 and p4 are built at Z 0 whatever the Z
            // of the box.
            Point3d _p1 = _EntExtents.MinPoint;
            Point3d _p3 = _EntExtents.MaxPoint;
            Point3d _p2 = new Point3d(_p3.X, _p1.Y, 0);
            Point3d _p4 = new Point3d(_p1.X, _p3.Y, 0);

            double X1 = _p1.X;
            double X2 = _p2.X;
            double X3 = _p3.X;
            double X4 = _p4.X;

            double Y1 = _p1.Y;
            double Y2 = _p2.Y;
            double Y3 = _p3.Y;
            double Y4 = _p4.Y;

            #endregion Polyline2d, SpatialFilter, Extents3d erstellen

            // The bounding-box test chooses between the type-specific handling and the plain
            // outside case at the end.
            if (_SpatialFilter.ClipVolumeIntersectsExtents(_EntExtents))
            {
                _ent.GetType();

                #region AcDbCurves

                // IsSubclassOf matches any type derived from Curve, such as Line, Arc or Polyline.
                if (_ent.GetType().IsSubclassOf(typeof(Curve)))
                {
                    // Any exception in the split is swallowed, and pieces already sorted stay in
                    // the lists.
                    try
                    {
                        // The clone is split, so the pieces come from a copy and not from the
                        // database-resident curve.
                        Curve _Curve_Shallow = (Curve)_ent.Clone();
                        DBObjectCollection _DBObjectCollection = _Curve.dtSplitAt(_Curve_Shallow, _tr, _Polyline2d);

                        // Only an original that has an owner is erased and closed; a curve not in
                        // the database is left untouched.
                        if (_ent.OwnerId != ObjectId.Null)
                        {
                            _ent.Erase(true);
                            _ent.Close();
                        }

                        foreach (Entity _ent2 in _DBObjectCollection)
                        {
                            Curve _Cur = (Curve)_ent2;
                            // The middle parameter picks a point on the piece itself: StartParam 2
                            // and EndParam 5 give parameter 3.5.
                            double _MidParam = (_Cur.EndParam + _Cur.StartParam) / 2;

                            // A piece whose middle parameter is zero or less, for example one
                            // running from -2 to 2, is added to neither list.
                            if (_MidParam > 0)
                            {
                                // A piece whose point cannot be evaluated is dropped silently.
                                try
                                {
                                    Point3d _Pos = _Cur.GetPointAtParameter(_MidParam);

                                    if (_Pos.dtIsInside(_PolygonPoints))
                                    {
                                        _EntitiesInnen.Add(_ent2);
                                    }
                                    else
                                    {
                                        _EntitiesAussen.Add(_ent2);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
                #endregion AcDbCurves
                else
                {
                    #region AcDbMText/Text
                    // Only the exact type DBText takes this path; the text is sorted whole by its
                    // centre and is not cut.
                    if (_ent.GetType() == typeof(DBText))
                    {
                        OrderTextInnenAußen((DBText)_ent, _PolygonPoints, ref _EntitiesInnen, ref _EntitiesAussen);
                        return;
                    }
                    #endregion

                    #region --------CLIPPING 2DSOLID, AcDbHatch

                    // Only the exact type Hatch is clipped here.
                    if (_ent.GetType() == typeof(Hatch))
                    {
                        // The temporary objects below are appended to the current space of the
                        // hatch's database, because AppendLoop takes boundary ObjectIds.
                        BlockTableRecord _btr = _Database.dtGetCurrentSpace(_ent.Database, _tr);

                        // The polygon becomes a Polyline2d, which is appended, converted to a
                        // region and erased again. The region _SchnittRegion2 stays in memory and
                        // is the cutter for both intersections.
                        Polyline2d _SchnittRegion = _PointCollection.dtCreatePolyline2dBy(_PolygonPoints);
                        _btr.dtAppendEntity(_tr, _SchnittRegion);
                        Region _SchnittRegion2 = _SchnittRegion.dtConvertToRegion();
                        _SchnittRegion.Erase(true);
                        _SchnittRegion.Close();


                        Hatch _Hatch = (Hatch)_ent;
                        // The clone keeps the original's loops and pattern, and the loops built
                        // below are appended to it.
                        Hatch _Hatchclone = (Hatch)_Hatch.Clone();
                        _btr.dtAppendEntity(_tr, _Hatchclone);

                        DBObjectCollection _HatchRegionPolylines = new DBObjectCollection();
                        Hatch _Hatchclone2 = null;

                        try
                        {
                            Region _RegionHatch = _Hatchclone.dtConvertToRegion();
                            // A clone of the cutting region is intersected, so _SchnittRegion2
                            // stays whole for the second intersection.
                            Region _InsideRegionHatch = (Region)_SchnittRegion2.Clone();

                            _InsideRegionHatch.BooleanOperation(BooleanOperationType.BoolIntersect, _RegionHatch);

                            // Each resulting polyline is appended and becomes its own Outermost
                            // loop, because AppendLoop needs ObjectIds of database objects.
                            _HatchRegionPolylines = _InsideRegionHatch.dtConvertToPolylines();

                            foreach (DBObject dbobj in _HatchRegionPolylines)
                            {
                                ObjectIdCollection _objidcol = new ObjectIdCollection();
                                _btr.dtAppendEntity(_tr, (Entity)dbobj);
                                _objidcol.Add(dbobj.ObjectId);

                                _Hatchclone.AppendLoop(HatchLoopTypes.Outermost, _objidcol);
                            }
                            // The hatch is made non-associative so it no longer depends on the
                            // boundary polylines, which the finally block erases.
                            _Hatchclone.Associative = false;
                            _Hatchclone.EvaluateHatch(true);
                            // A clone that is not in the database goes into the list, and the
                            // appended clone is erased just after.
                            _EntitiesAussen.Add((Hatch)_Hatchclone.Clone());

                            _Hatchclone.Erase(true);
                            _Hatchclone.Close();

                            _btr.dtAppendEntity(_tr, _RegionHatch);

                            // This time _SchnittRegion2 itself is intersected with the region of
                            // the original hatch, so it is changed in place.
                            Region _OutRegionHatch = _Hatch.dtConvertToRegion();
                            _SchnittRegion2.BooleanOperation(BooleanOperationType.BoolIntersect, _OutRegionHatch);

                            DBObjectCollection _HatchRegionPolylines3 = _Hatch.dtGetBoundaryAsPolylines();
                            foreach (DBObject dbobj in _HatchRegionPolylines3) { dbobj.Dispose(); }

                            // The second clone keeps the hatch's properties and pattern. Removing
                            // loops from the last index keeps the remaining indices valid while
                            // the count falls.
                            _Hatchclone2 = (Hatch)_Hatch.Clone();


                            while (_Hatchclone2.NumberOfLoops > 0)
                            {
                                _Hatchclone2.RemoveLoopAt(_Hatchclone2.NumberOfLoops - 1);
                            }

                            _btr.dtAppendEntity(_tr, _Hatchclone2);

                            // Each polyline of the intersected region again becomes one Outermost
                            // loop through its ObjectId.
                            DBObjectCollection _HatchRegionPolylines2 = _SchnittRegion2.dtConvertToPolylines();

                            foreach (DBObject dbobj in _HatchRegionPolylines2)
                            {
                                ObjectIdCollection _objidcol = new ObjectIdCollection();
                                _btr.dtAppendEntity(_tr, (Entity)dbobj);
                                _objidcol.Add(dbobj.ObjectId);
                                _Hatchclone2.AppendLoop(HatchLoopTypes.Outermost, _objidcol);
                            }
                            _Hatchclone2.EvaluateHatch(true);
                            // Again only a non-database clone reaches the list; the appended hatch
                            // and its boundary polylines are erased next.
                            _EntitiesInnen.Add((Hatch)_Hatchclone2.Clone());

                            _Hatchclone2.Erase(true);
                            _Hatchclone2.Close();

                            foreach (DBObject dbobj in _HatchRegionPolylines2)
                            {
                                dbobj.Erase(true);
                                dbobj.Close();
                            }

                            _RegionHatch.Erase(true);
                            _RegionHatch.Close();
                        }
                        catch
                        {
                            // If the clipping fails, the clones appended so far are erased, and an
                            // unclipped copy of the whole hatch is the only part, in the outside
                            // list. The original is still erased below.
                            foreach (Hatch _appended in new Hatch[] { _Hatchclone, _Hatchclone2 })
                            {
                                if (_appended != null && _appended.ObjectId != ObjectId.Null && !_appended.IsErased) { _appended.Erase(true); }
                            }
                            _EntitiesInnen.Clear();
                            _EntitiesAussen.Clear();
                            _EntitiesAussen.Add((Hatch)_Hatch.Clone());
                        }
                        finally
                        {
                            // The boundary polylines of the first clone are erased whether the
                            // clipping succeeded or failed.
                            foreach (DBObject _dbobj in _HatchRegionPolylines)
                            {
                                _dbobj.Erase(true);
                                _dbobj.Close();
                            }
                        }

                        // The original hatch is erased in every hatch case, whether it was clipped
                        // or not.
                        _Hatch.Erase(true);
                        _Hatch.Close();

                        _btr.Close();

                        return;
                    }
                    #endregion --------CLIPPING 2DSOLID, AcDbHatch

                    #region --------SORTING SOLIDS
                    // Any other type is kept whole and sorted by the centre of its geometric
                    // extents.
                    Extents3d _ExtSolid = _ent.GeometricExtents;
                    Point3d _p1Solid = _ExtSolid.MinPoint;
                    Point3d _p2Solid = _ExtSolid.MaxPoint;
                    Line _DiagonalSolid = new Line(_p1Solid, _p2Solid);

                    Vector3d _Vec = _p1Solid.GetVectorTo(_p2Solid);
                    // Half the box diagonal added to its minimum gives the centre: min (0,0,0) and
                    // max (4,2,6) give (2,1,3).
                    Vector3d _Vec2 = _Vec.MultiplyBy(0.5);
                    Point3d _p1_2 = _p1Solid.Add(_Vec2);

                    DBPoint _pnt1 = new DBPoint(_p1_2);
                    Extents3d _Ext1 = new Extents3d(_p1_2, _p1_2);
                    _DiagonalSolid.Dispose();
                    _pnt1.Dispose();

                    if (_p1_2.dtIsInside(_PolygonPoints))
                    {
                        _EntitiesInnen.Add(_ent);
                    }
                    else
                    {
                        _EntitiesAussen.Add(_ent);
                    }

                    return;
                    #endregion --------SORTING SOLIDS
                }
            }
            else
            {
                // A text whose extents miss the polygon is still sorted by its own centre test.
                if (_ent.GetType() == typeof(DBText))
                {
                    if (_ent.GetType() == typeof(DBText))
                    {
                        OrderTextInnenAußen((DBText)_ent, _PolygonPoints, ref _EntitiesInnen, ref _EntitiesAussen);
                        return;
                    }
                }
                else
                {
                    // Any other entity whose extents miss the polygon goes to the outside list
                    // unchanged and is not erased.
                    _EntitiesAussen.Add(_ent);
                }
            }
        }

        /// <summary>
        /// Sorts a text whole by the centre of its extents, found as the middle of a line along the
        /// box diagonal. The lists are only added to. Any exception, for example from reading the
        /// extents, is swallowed and leaves the text in neither list.
        /// </summary>
        private static void OrderTextInnenAußen(DBText _text, Point3dCollection _PointCollection, ref List<Entity> _EntitiesInnen, ref List<Entity> _EntitiesAussen)
        {
            try
            {
                Extents3d _ext = _text.GeometricExtents;
                Line _Diagonal = new Line(_ext.MinPoint, _ext.MaxPoint);
                Curve _Curve_Dia = _Diagonal;
                // A Line's parameter runs from 0 to its length: min (0,0,0) and max (6,8,0) give
                // length 10, middle parameter 5 and point (3,4,0).
                double _MidParamdia = (_Curve_Dia.StartParam + _Curve_Dia.EndParam) / 2;
                Point3d _Posdia = _Diagonal.GetPointAtParameter(_MidParamdia);

                _Diagonal.Dispose();
                bool _IsInside = _Posdia.dtIsInside(_PointCollection);
                if (_IsInside)
                {
                    _EntitiesInnen.Add(_text);
                }
                else
                {
                    _EntitiesAussen.Add(_text);
                }
            }
            catch
            {
            }
        }

        #endregion ----------------------- dtSplitInsideOutside

        #region ----------------------- dtGetDxfName

        /// <summary>Gibt den DxfName des Objektes wieder (z.B. "3dsolid").</summary>
        internal static string dtGetDxfName(this Entity _ent)
        {
            // Reads the DXF name from the entity's runtime class.
            return _ent.GetRXClass().DxfName;
        }

        /// <summary>Gibt den DxfName des Objektes vom gewünschten Entity-Typ wieder (z.B. "hatch").</summary>
        internal static string dtGetDxfName(this Type _entType)
        {
            // Stays empty for a type not derived from Entity, for Entity itself, or when the class
            // lookup throws.
            string _dxfName = "";

            try
            {
                if (_entType.IsSubclassOf(typeof(Entity)))
                {
                    RXClass _rxclass = RXObject.GetClass(_entType);
                    _dxfName = _rxclass.DxfName;
                }
            }
            catch { }

            return _dxfName;
        }
        #endregion ----------------------- dtGetDxfName

        #region ----------------------- dtGetEEDs, dtSetEEDs

        /// <summary>Gibt die Liste der vorhandenen ExtendedEntityData des Objektes als Dictionary wieder</summary>
        internal static Dictionary<string, List<TypedValue>> dtGetEEDs(this Entity _ent)
        {
            // Splits the flat XData buffer into groups. Each ExtendedDataRegAppName value starts a
            // new group keyed by the application name, and the values after it belong to that
            // group. Name A, string x, name B, integer 5 gives A → [x] and B → [5]. Without XData
            // the dictionary is empty.
            Dictionary<string, List<TypedValue>> _EEDs = new Dictionary<string, List<TypedValue>>();
            if (_ent.XData != null)
            {
                TypedValue[] _res = _ent.XData.AsArray();
                List<TypedValue> _EEDValues = new List<TypedValue>();
                string _key = "";
                foreach (TypedValue _val in _res)
                {
                    if (_val.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        // A group is stored only when the next name arrives, so values before the
                        // first name are dropped unless no name appears at all.
                        if (_key != "")
                        {
                            _EEDs.Add(_key, _EEDValues);
                        }
                        _key = (string)_val.Value;
                        _EEDValues = new List<TypedValue>();
                        continue;
                    }
                    _EEDValues.Add(_val);
                }
                // The last group is stored after the loop; when the buffer held no name, it lands
                // under the empty key. An application name occurring twice makes Add throw.
                _EEDs.Add(_key, _EEDValues);
            }
            return _EEDs;
        }
        /// <summary>Setzt die übergebenen ExtendedEntityData im Objekt</summary>
        internal static bool dtSetEEDs(this Entity _ent, Dictionary<string, List<TypedValue>> _newVals)
        {
            // Rebuilds the flat layout that dtGetEEDs reads: each key as an ExtendedDataRegAppName
            // value followed by its values. It returns false when the XData setter throws, and the
            // buffer is disposed either way.
            bool _Succ = true;
            ResultBuffer _buffer = new ResultBuffer();
            foreach (KeyValuePair<string, List<TypedValue>> _EEDs in _newVals)
            {
                _buffer.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, _EEDs.Key));
                foreach (TypedValue _TypVal in _EEDs.Value)
                {
                    _buffer.Add(_TypVal);
                }
            }
            try { _ent.XData = _buffer; }
            catch { _Succ = false; }
            _buffer.Dispose();
            return _Succ;
        }

        /// <summary>Löscht die übergebenen ExtendedEntityData im Objekt</summary>
        internal static bool dtEraseEEDs(this Entity _ent, string _key)
        {
            // Writes only the application name with no values after it, the form used to clear
            // that application's data from the entity; returns false when the setter throws.
            bool _Succ = true;
            ResultBuffer _buffer = new ResultBuffer();
            _buffer.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, _key));
            try { _ent.XData = _buffer; }
            catch { _Succ = false; }
            _buffer.Dispose();
            return _Succ;
        }
        #endregion ----------------------- dtGetEEDs, dtSetEEDs
        #region ----------------------- dtGetOwnerLayoutName

        /// <summary>
        /// Returns the layout name of the block that owns the entity, or an empty string when that
        /// block has no layout, as for an entity inside an ordinary block definition.
        /// </summary>
        internal static string dtGetOwnerLayoutName(this Entity _ent, Transaction _tr)
        {
            string _LayoutName = "";
            ObjectId _entOwnerId = _ent.OwnerId;
            // The cast expects the owner to be a BlockTableRecord; an entity with another kind of
            // owner makes it throw.
            BlockTableRecord _btrOwner = (BlockTableRecord)_tr.GetObject(_entOwnerId, OpenMode.ForRead);
            if (_btrOwner.LayoutId != ObjectId.Null)
            {
                Layout oLayout = (Layout)_tr.GetObject(_btrOwner.LayoutId, OpenMode.ForRead);

                _LayoutName = oLayout.LayoutName;
                oLayout.Close();
            }

            _btrOwner.Close();

            return _LayoutName;
        }
        #endregion ----------------------- dtGetOwnerLayoutName
        #region ----------------------- dtClone
        /// <summary>
        /// Copies an entity for the target space. Most types get a plain Clone, which this method
        /// does not append. A dynamic block reference is instead rebuilt as a new reference to its
        /// dynamic block definition, appended to _TargetSpace with the source attribute values, and
        /// returned already in the database.
        /// </summary>
        internal static Entity dtClone(this Entity _ent, Transaction _tr, BlockTableRecord _TargetSpace)
        {
            Entity _ent_up2 = (Entity)_ent.Clone();

            if (_ent.GetType() == typeof(BlockReference))
            {
                BlockReference _Br = (BlockReference)_ent;
                if (_Br.IsDynamicBlock)
                {
                    ObjectId _btrId = _Br.DynamicBlockTableRecord;
                    if (_Br.DynamicBlockTableRecord != ObjectId.Null)
                    {
                        // The attribute values are read before the new reference exists, so they
                        // can be written back after dtAddBlockAttributes.
                        Dictionary<string, string> _AttribGekappt = _Br.dtGetAttributes(_tr);
                        BlockReference _NewBlockRef = new BlockReference(_Br.Position, _Br.DynamicBlockTableRecord);
                        _NewBlockRef.Rotation = _Br.Rotation;
                        _NewBlockRef.LayerId = _Br.LayerId;
                        _NewBlockRef.LinetypeId = _Br.LinetypeId;
                        _NewBlockRef.LineWeight = _Br.LineWeight;
                        // Only the X scale is used, uniformly: factors (2,3,1) become (2,2,2).
                        _NewBlockRef.ScaleFactors = new Scale3d(_Br.ScaleFactors.X);
                        _TargetSpace.dtAppendEntity(_tr, _NewBlockRef);
                        _NewBlockRef.dtAddBlockAttributes(_tr);
                        _NewBlockRef.AttributeCollection.dtSetAttributes(_tr, _AttribGekappt);

                        // The first clone is disposed, because the new reference replaces it.
                        _ent_up2.Dispose();
                        _ent_up2 = _NewBlockRef;
                    }
                }
            }
            return _ent_up2;
        }
        #endregion
    }
}
