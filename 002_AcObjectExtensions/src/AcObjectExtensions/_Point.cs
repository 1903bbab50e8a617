/*
 * Point helpers for drawing geometry: 2D/3D conversion, equality within a tolerance, midpoints, a
 * point-in-polygon test, and mapping a point inside nested block definitions to its positions in a
 * target space. The four dtIsInside overloads flatten their collection into x and y arrays with
 * dtToCoordinatenListe and share isPointInsidePolygon, so Z is ignored. dtTransformToModellSpace
 * wraps the point in a NestedObject and hands a list to TransformToModeslSpace. That method
 * repeatedly replaces each entry by one transformed copy per block reference of its owner, until
 * no reference used in a pass lies outside the target space. The remaining positions are returned,
 * one per reference path.
 */
namespace AcObjectExtensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Teigha.DatabaseServices;
    using Teigha.Geometry;
    using csExtensions;

    /// <summary>
    /// Klassenerweiterungen für einen Punkt
    /// </summary>
    internal static class _Point
    {
        #region nested class: NestedObject
        /// <summary>
        /// Object für die berechnung von verschachtelten Positionen
        /// </summary>
        private class NestedObject
        {
            #region Member
            /// <summary>
            /// Current position; each time the entry moves one nesting level outward it is replaced
            /// by the point transformed into the next level.
            /// </summary>
            private Point3d _Position;
            private bool _IsVisible = true;
            private ObjectId _OriginalObjectId;
            /// <summary>
            /// Block table record that holds Position at the current level; entries are grouped by
            /// it, and an entry whose owner equals the target space is finished.
            /// </summary>
            private ObjectId _ownerId;
            /// <summary>
            /// Name of the innermost block, filled on the first level and copied unchanged into
            /// every outer copy.
            /// </summary>
            private string _OriginalOwnerName;
            /// <summary>
            /// Xref name that goes with OriginalOwnerName, recorded and copied the same way.
            /// </summary>
            private string _XRefName;
            private ObjectId _OriginalOwnerId;
            #endregion
            #region constructor
            public NestedObject()
            {

            }

            public NestedObject(ObjectId _oOid, Point3d _p, ObjectId _oOwnerId)
            {
                _OriginalObjectId = _oOid;
                _ownerId = _oOwnerId;
                _Position = _p;
            }
            #endregion
            #region Propertys
            public Point3d Position
            {
                get
                {
                    return _Position;
                }

                set
                {
                    _Position = value;
                }
            }

            public ObjectId OriginalObjectId
            {
                get
                {
                    return _OriginalObjectId;
                }

                set
                {
                    _OriginalObjectId = value;
                }
            }

            /// <summary>
            /// False for the start entry built by dtTransformToModellSpace, because that entry is
            /// given ObjectId.Null.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    return _OriginalObjectId != ObjectId.Null;
                }
            }

            public ObjectId OwnerId
            {
                get
                {
                    return _ownerId;
                }

                set
                {
                    _ownerId = value;
                }
            }

            public bool IsVisible
            {
                get
                {
                    return _IsVisible;
                }

                set
                {
                    _IsVisible = value;
                }
            }

            public string OriginalOwnerName
            {
                get
                {
                    return _OriginalOwnerName;
                }

                set
                {
                    _OriginalOwnerName = value;
                }
            }

            public string XRefName
            {
                get
                {
                    return _XRefName;
                }

                set
                {
                    _XRefName = value;
                }
            }

            public ObjectId OriginalOwnerId
            {
                get
                {
                    return _OriginalOwnerId;
                }

                set
                {
                    _OriginalOwnerId = value;
                }
            }
            #endregion
        }
        #endregion
        internal static Point3d dtToPoint3d(this Point2d _p)
        {
            // Z is set to 0; the overload with a height places the point at another elevation.
            return new Point3d(_p.X, _p.Y, 0.0);
        }
        /// <summary>
        /// Convertiert ein Punkt2d in ein Point3d
        /// </summary>
        internal static Point3d dtToPoint3d(this Point2d _p, double _z)
        {
            Point3d _rValue = new Point3d(_p.X, _p.Y, _z);

            return _rValue;
        }
        internal static Point2d dtToPoint2d(this Point3d _p)
        {
            // Drops Z straight down onto the XY plane.
            return new Point2d(_p.X, _p.Y);
        }

        /// <summary>
        /// Checkt ob der Punkt innerhalb der PointCollection liegt or not
        /// </summary>
        internal static bool dtIsInside(this Point3d _p, Point3dCollection _PointCollection)
        {
            // The empty arrays are only start values; dtToCoordinatenListe supplies the polygon
            // vertices through the out parameters, and only X and Y of the point are tested.
            double[] _x = new double[0], _y = new double[0];

            _PointCollection.dtToCoordinatenListe(out _x, out _y);

            return isPointInsidePolygon(_x, _y, _p.X, _p.Y);
        }

        /// <summary>
        /// Checkt ob der Punkt innerhalb der PointCollection liegt or not
        /// </summary>
        internal static bool dtIsInside(this Point2d _p, Point3dCollection _PointCollection)
        {
            double[] _x = new double[0], _y = new double[0];

            _PointCollection.dtToCoordinatenListe(out _x, out _y);

            return isPointInsidePolygon(_x, _y, _p.X, _p.Y);
        }

        /// <summary>
        /// Checkt ob der Punkt innerhalb der PointCollection liegt or not
        /// </summary>
        internal static bool dtIsInside(this Point3d _p, Point2dCollection _PointCollection)
        {
            double[] _x = new double[0], _y = new double[0];

            _PointCollection.dtToCoordinatenListe(out _x, out _y);

            return isPointInsidePolygon(_x, _y, _p.X, _p.Y);
        }
        /// <summary>
        /// Checkt ob der Punkt innerhalb der PointCollection liegt or not
        /// </summary>
        internal static bool dtIsInside(this Point2d _p, Point2dCollection _PointCollection)
        {
            double[] _x = new double[0], _y = new double[0];

            _PointCollection.dtToCoordinatenListe(out _x, out _y);

            return isPointInsidePolygon(_x, _y, _p.X, _p.Y);
        }


        ///<summary>Returns true if the Point p2 is 
        ///within the polygon defined by arrays x[] and y[], false otherwise</summary>
        private static bool isPointInsidePolygon(double[] x, double[] y, double pointX, double pointY)
        {
            bool res = false;
            int i, j, n;

            // Crossing-number test: edge i runs from vertex i to vertex j = i+1, and j wraps to 0
            // so the last vertex closes to the first. res flips for each edge that crosses the
            // horizontal line through the point to its left, so an odd count means inside.
            n = x.Length;
            j = 0;
            for (i = 0; i < n; i++)
            {
                j++;
                if (j == n) j = 0;
                // The half-open test (one end below, the other at or above) counts a vertex lying
                // exactly on that line once and keeps y[j] - y[i] non-zero in the division.
                // Example: square (0,0),(2,0),(2,2),(0,2) and point (1,1): edge (2,0)-(2,2)
                // crosses at x=2, not left of 1; edge (0,2)-(0,0) crosses at x=0, so res flips
                // once to true.
                if ((((y[i] < pointY) && (y[j] >= pointY))
                    || ((y[j] < pointY) && (y[i] >= pointY))))
                    if ((x[i] + (pointY - y[i]) / (y[j] - y[i]) * (x[j] - x[i]) < pointX))
                        res = !res;
            }
            // Empty arrays skip the loop and give false.
            return res;
        }

        /// <summary>
        /// Prüft zwei Punkte auf Übereinstimmung
        /// </summary>
        internal static bool dtIsEqualTo(this Point3d _p, Point3d _p2)
        {
            // With tolerance 0 the distance check passes only when the points coincide exactly.
            return _p.dtIsEqualTo(_p2, 0.0);
        }

        /// <summary>
        /// Prüft zwei Punkte auf Übereinstimmung
        /// </summary>
        internal static bool dtIsEqualTo(this Point2d _p, Point2d _p2)
        {
            return _p.dtIsEqualTo(_p2, 0.0);
        }

        /// <summary>
        /// Prüft zwei Punkte auf Übereinstimmung
        /// </summary>
        internal static bool dtIsEqualTo(this Point2d _p, Point2d _p2, double _Fuzzy)
        {
            // The per-coordinate checks and the distance must all hold. The distance test alone
            // rejects (0,0) and (0.8,0.8) at tolerance 1, because they are about 1.13 apart
            // although each axis differs by only 0.8.
            return (_Double.dtEqual(_p.X, _p2.X, _Fuzzy) && _Double.dtEqual(_p.Y, _p2.Y, _Fuzzy) && _Fuzzy >= _p.GetDistanceTo(_p2));
        }

        /// <summary>
        /// Prüft zwei Punkte auf Übereinstimmung
        /// </summary>
        internal static bool dtIsEqualTo(this Point3d _p, Point3d _p2, double _Fuzzy)
        {
            return (_Double.dtEqual(_p.X, _p2.X, _Fuzzy) 
                && _Double.dtEqual(_p.Y, _p2.Y, _Fuzzy) 
                && _Double.dtEqual(_p.Z, _p2.Z, _Fuzzy)
                && _Fuzzy >= _p.DistanceTo(_p2));
        }

        /// <summary>
        /// Errechnet den Mittelpunkt zwischen zwei Punkten
        /// </summary>
        /// <remarks>https://forums.autodesk.com/t5/net/getting-the-midpoint/td-p/2498842</remarks>
        internal static Point3d dtGetMidPointTo(this Point3d _FromPoint, Point3d _ToPoint)
        {
            // Adds half of the vector from the first point to the second; e.g. (0,0,0) and (4,2,6)
            // give (2,1,3).
            return _FromPoint.Add(_FromPoint.GetVectorTo(_ToPoint).MultiplyBy(.5));
        }

        /// <summary>
        /// Berechnet die wahre Position eines Punktes in verschachtelten Bloecken im Modellbereich
        /// </summary>
        /// <remarks>Positionen im Papierbereich werden erkannt, der Punkt steht aber trozdessen erstmal im Modelbereich des Papierlayouts !!!</remarks>
        internal static List<Point3d> dtTransformToModellSpace(this Point3d _ToTransformPoint, Transaction _tr, ObjectId _CurrentSpaceId, ObjectId _OwnerId)
        {
            // _OwnerId is the block table record that holds the point, and _CurrentSpaceId is the
            // space in which results are wanted; the start entry gets ObjectId.Null as its object
            // id.
            return TransformToModellSpace(_ToTransformPoint, _tr, _CurrentSpaceId, ObjectId.Null, _OwnerId);
        }

        /// <summary>
        /// Berechnet die wahre Position eines Punktes in verschachtelten Bloecken im Modellbereich 
        /// </summary>
        private static List<Point3d> TransformToModellSpace(this Point3d _ToTransformPoint, Transaction _tr, ObjectId _CurrentSpaceId, ObjectId _ObjectIdByNestedObject, ObjectId _OwnerId)
        {
            List<NestedObject> _nestedObjects = new List<NestedObject>();

            //Anlegen erstes Objekt Point und Owner
            _nestedObjects.Add(new NestedObject(_ObjectIdByNestedObject, _ToTransformPoint, _OwnerId));

            // eigentliche Berechnung der Transformation
            TransformToModeslSpace(_tr, _CurrentSpaceId, ref _nestedObjects);

            // Rückgabe
            List<Point3d> _rValue = new List<Point3d>();
            // Each remaining entry is one path from the point's block out to the target space, so
            // a block inserted twice yields two points.
            foreach (NestedObject _nestedObj in _nestedObjects)
            {
                _rValue.Add(_nestedObj.Position);
            }

            return _rValue;
        }


        /// <summary>
        /// Funktion berechnet schrittweise verschachtelte Positionen
        /// </summary>
        private static bool TransformToModeslSpace(Transaction _tr, ObjectId _currentModelSpaceID, ref List<NestedObject> _nestedObjects)
        {

            // Starts true so the loop runs at least once; each pass resets it and sets it again
            // only if a reference used in that pass lives outside the target space.
            bool _rValue = true;

            while (_rValue)
            {

                _rValue = false;

                // Entries are grouped by distinct owner, and the target space is dropped from the
                // groups because its entries are already finished.
                List<ObjectId> _OwnerIdList = _nestedObjects.ConvertAll(_t => _t.OwnerId);

                List<ObjectId> _distictOwnerIdList = new List<ObjectId>();
                foreach (ObjectId _ownerIdEntry in _OwnerIdList)
                {
                    if (!_distictOwnerIdList.Contains(_ownerIdEntry))
                        _distictOwnerIdList.Add(_ownerIdEntry);
                }

                _distictOwnerIdList.RemoveAll(_o => _o == _currentModelSpaceID);

                foreach (ObjectId _oid in _distictOwnerIdList)
                {
                    // Snapshot of this owner's entries; every reference below transforms these
                    // same positions, not positions already moved by an earlier reference.
                    List<NestedObject> _currentOwnerList = _nestedObjects.Where(_to => _to.OwnerId == _oid).ToList();

                    DBObject _dbOwner = _tr.GetObject(_oid, OpenMode.ForRead);

                    // Only an owner whose type is exactly BlockTableRecord is processed; entries
                    // under any other owner stay as they are.
                    if (_dbOwner.GetType() == typeof(BlockTableRecord))
                    {
                        BlockTableRecord _owner = (BlockTableRecord)_dbOwner;

                        string _Name = ((BlockTableRecord)_dbOwner).Name;
                        string _ReferencedBlockName = "";

                        // Xref-dependent names have the form "xref|block": the last part becomes
                        // the block name and the first part the referenced xref name.
                        if (_Name.Contains("|"))
                        {
                            string[] _SplittedName = _Name.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            _Name = _SplittedName.Last();
                            _ReferencedBlockName = _SplittedName.First();
                        }
                        // When the owner's database is itself an attached xref, the name of that
                        // xref block replaces the name from the split.
                        if(_owner.Database.XrefBlockId != ObjectId.Null)
                        {
                            BlockTableRecord _XRetOwner = (BlockTableRecord) _tr.GetObject(_owner.Database.XrefBlockId, OpenMode.ForRead);
                            _ReferencedBlockName = _XRetOwner.Name;
                            _XRetOwner.Close();
                        }

                        // A layout in the same database as the target needs no transform, so its
                        // entries are left unchanged and the next owner is taken.
                        if (_owner.IsLayout)
                        {
                            //Eigene Berechnung nicht notwendig
                            if (_owner.Database == _currentModelSpaceID.Database)
                            {
                                _dbOwner.Close();
                                continue;
                            }
                        }

                        // Referenzen erzeugen
                        ObjectIdCollection _References = _owner.GetBlockReferenceIds(true, true);

                        #region only paperspace but not modelspace references
                        // For a layout the list is rebuilt with the first argument false, so
                        // references reached through nesting are included and not only direct
                        // ones.
                        if (_owner.IsLayout)
                        {
                            // Zeichnungen die im Papierbereich liegen, aber einfach nur in den Modellbereich verschoben wurden
                            _References = _owner.GetBlockReferenceIds(false, true);
                        }
                        #endregion
                        // An owner that is not inserted anywhere has no path outward, so its
                        // entries are removed and give no result point.
                        if (_References.Count == 0)
                        {
                            foreach (NestedObject _no in _currentOwnerList)
                            {
                                _nestedObjects.Remove(_no);
                            }
                        }

                        // Referenzen ergeben normalerweise NUR im Modellbereich liegende BlockReferenzen, wenn eine Zeichnung auf 
                        // dem Papierblatt liegt, so liegt sie nur im Modellarum des Papierblattes. Die Überprüfung muss deswegen anders erfolgen !!!
                        foreach (ObjectId _reference in _References)
                        {
                            BlockReference _bR = (BlockReference)_tr.GetObject(_reference, OpenMode.ForRead);
                            List<NestedObject> _newNestedObjects = new List<NestedObject>();
                            foreach (NestedObject _no in _currentOwnerList)
                            {
                                // The innermost block and xref names are set only while empty, on
                                // the first level, and then copied outward.
                                if(_no.OriginalOwnerName == null || _no.OriginalOwnerName.Trim() == "")
                                {
                                    _no.OriginalOwnerName = _Name;
                                    _no.XRefName = _ReferencedBlockName;
                                }
 
                                // Position transformieren
                                NestedObject _newNo = new NestedObject();
                                _newNo.Position = _no.Position;
                                _newNo.OriginalObjectId = _no.OriginalObjectId;
                                // BlockTransform maps block-definition coordinates into the space
                                // that holds the reference; e.g. point (1,0,0) in a block inserted
                                // unscaled and unrotated at (10,0,0) becomes (11,0,0), and a
                                // second insertion at (0,20,0) adds a copy at (1,20,0).
                                _newNo.Position = _newNo.Position.TransformBy(_bR.BlockTransform);

                                // Eigentümer
                                _newNo.OwnerId = _bR.OwnerId;
                                // Neue werte sichern
                                _newNo.OriginalOwnerId = _no.OriginalOwnerId;
                                _newNo.OriginalOwnerName = _no.OriginalOwnerName;
                                _newNo.XRefName = _no.XRefName;

                                _newNestedObjects.Add(_newNo);

                                _nestedObjects.Remove(_no);
                            }
                            // Neue Objekte wieder hinzufügen ,
                            foreach (NestedObject _newNo in _newNestedObjects)
                            {
                                // The new copies join the list, so a later pass can move them one
                                // more level outward.
                                _nestedObjects.Add(_newNo);
                            }

                            // Alte Objekte entfernen aber die OriginalObjectId soll ja nachwievor Original bleiben
                            foreach (NestedObject _no in _currentOwnerList)
                            {
                                _nestedObjects.Remove(_no);
                            }


                            ObjectId _bROwnerId = _bR.OwnerId;

                            // neuer Durchlauf notwendig
                            if (_bROwnerId != _currentModelSpaceID)
                            {
                                // Another pass is needed because this copy now sits in a block or
                                // space other than the target.
                                _rValue = true;
                            }

                            _bR.Close();

                        }
                        _dbOwner.Close();
                    }
                }
            }

            // The while loop exits only when _rValue is false, so the value returned here is
            // false; TransformToModellSpace reads the updated list instead.
            return _rValue;
        }
    }
}
