/*
 * Extension methods on object ids and id collections that read entities through a transaction:
 * exact type tests, handle strings, combined extents, copying entities into a named block, and
 * writing entities to a drawing file. File export runs from dtToWBlock or the two-argument
 * dtToXRef into the three-argument dtToXRef. That method calls dtWblock to build a separate
 * database and saves it, then can attach the file back as an xref and erase the source entities.
 * dtToBlock, dtWblock and dtToXRef take the database from the first id, so their collection must
 * not be empty.
 */
namespace AcObjectExtensions
{
    using System;
    using System.Collections.Generic;
    using Teigha.DatabaseServices;
    using Teigha.Geometry;

    internal static class _ObjectId
    {
        /// <summary>
        /// Prüft auf den übergebenen Type
        /// </summary>
        internal static bool dtIsTypeOf(this ObjectId _oid, Transaction _tr, Type _CheckType)
        {
            bool _rValue = false;

            DBObject _dbObject = _tr.GetObject(_oid, OpenMode.ForRead);
            // Compares the exact runtime type, so an object whose type derives from _CheckType
            // gives false.
            _rValue = _dbObject.GetType() == _CheckType;
            _dbObject.Close();

            return _rValue;
        }

        /// <summary>
        /// Gibt den Handle als String zurück
        /// </summary>
        internal static string dtToHandleString(this ObjectId _oid)
        {
            string _rValue = "";

            _rValue = _oid.Handle.ToString();

            return _rValue;
        }

        /// <summary>
        /// Converts List into ObjectIdCollection
        /// </summary>
        internal static ObjectIdCollection dtToObjectIdCollection(this List<ObjectId> _oids)
        {
            ObjectIdCollection _rValue = new ObjectIdCollection();

            foreach (ObjectId _oid in _oids)
            {
                _rValue.Add(_oid);
            }

            return _rValue;
        }


        /// <summary>
        /// Geometrischen Bereich ermitteln
        /// </summary>
        internal static Extents3d dtGeometricExtents(this ObjectIdCollection _oids, Transaction _tr)
        {
            // Min starts at the largest double and max at the smallest, so the first entity's
            // extents replace them; with an empty collection these start values are returned
            // unchanged.
            double _xMin = double.MaxValue;
            double _yMin = double.MaxValue;
            double _zMin = double.MaxValue;
            double _xMax = double.MinValue;
            double _yMax = double.MinValue;
            double _zMax = double.MinValue;

            foreach (ObjectId _oid in _oids)
            {
                // Each id must open as an Entity; for any other object type the cast throws.
                using (Entity _ent = (Entity)_tr.GetObject(_oid, OpenMode.ForRead))
                {
                    Extents3d _ext = _ent.GeometricExtents;

                    Point3d _max = _ext.MaxPoint;
                    Point3d _min = _ext.MinPoint;

                    if(_min.X < _xMin)
                    {
                        _xMin = _min.X;
                    }
                    if (_min.Y < _yMin)
                    {
                        _yMin = _min.Y;
                    }
                    if (_min.Z < _zMin)
                    {
                        _zMin = _min.Z;
                    }
                    if (_max.X > _xMax)
                    {
                        _xMax = _max.X;
                    }
                    if (_max.Y > _yMax)
                    {
                        _yMax = _max.Y;
                    }
                    if (_max.Z > _zMax)
                    {
                        _zMax = _max.Z;
                    }
                }
            }

            return new Extents3d(new Point3d(_xMin, _yMin, _zMin), new Point3d(_xMax, _yMax, _zMax));
        }

        internal static void dtToBlock(this ObjectIdCollection _oids, string _Name)
        {
            // The database comes from the first id, so an empty collection throws here.
            Database _db = _oids[0].Database;
            using (Transaction _tr = _db.TransactionManager.StartTransaction())
            {
                List<Entity> _EntityList = new List<Entity>();
                foreach (ObjectId _oid in _oids)
                {
                    using (Entity _oldEnt = (Entity)_tr.GetObject(_oid, OpenMode.ForRead))
                    {
                        // Clones go into the list and the originals stay where they are;
                        // dtAddNamedBlock receives the clones with Point3d.Origin as base point.
                        _EntityList.Add((Entity)_oldEnt.Clone());
                    }
                }
                _Database.dtAddNamedBlock(_db, _tr, _Name, _EntityList, Point3d.Origin);
                _tr.Commit();
            }
        }


        internal static Database dtWblock(this ObjectIdCollection _oids)
        {
            Database _originalDB = _oids[0].Database;

            // Wblock copies the given objects into a new database with the origin as base point;
            // dtToXRef disposes that database after saving it.
            return _originalDB.Wblock(_oids, Point3d.Origin);
        }


        /// <summary>
        /// Schreibt die Objekte in eine externe Datei
        /// </summary>
        internal static void dtToWBlock(this ObjectIdCollection _oids, string _nFileName)
        {
            // With both flags false only the file is written; nothing is attached and the source
            // objects remain.
            _oids.dtToXRef(_nFileName, false, false);
        }

        internal static void dtToXRef(this ObjectIdCollection _oids, string _nFileName)
        {
            _oids.dtToXRef(_nFileName, false, true);
        }

        internal static void dtToXRef(this ObjectIdCollection _oids, string _nFileName, bool _EraseObjects, bool _ReInsertAsXRef )
        {
            Database _originalDB = _oids[0].Database;
            ObjectId _originalOwner = ObjectId.Null;
            using (Transaction _tr = _originalDB.TransactionManager.StartTransaction())
            {
                using (Entity _ent = (Entity)_tr.GetObject(_oids[0], OpenMode.ForRead))
                {
                    // Only the first entity's owner is read, and that owner is later passed to
                    // dtInsert together with the attached xref.
                    _originalOwner = _ent.OwnerId;
                }
                Database _db = _oids.dtWblock();
                _db.SaveAs(_nFileName, DwgVersion.Current);
                _db.Dispose();

                if (_ReInsertAsXRef)
                {
                    string _OnlyName = new System.IO.FileInfo(_nFileName).Name;
                    // Drops the last four characters, the extension, so "Plan.dwg" becomes the
                    // xref name "Plan".
                    _OnlyName = _OnlyName.Substring(0, _OnlyName.Length - 4);
                    ObjectId OId = _originalDB.AttachXref(_nFileName, _OnlyName);

                    using (BlockTableRecord _OriginalEmbedded = (BlockTableRecord)_tr.GetObject(_originalOwner, OpenMode.ForWrite))
                    {
                        using (BlockTableRecord _NewEmbedded = (BlockTableRecord)_tr.GetObject(OId, OpenMode.ForRead))
                        {
                            _NewEmbedded.dtInsert(Point3d.Origin, _OriginalEmbedded);
                        }
                    }
                }

                if (_EraseObjects)
                {
                    foreach (ObjectId _oid in _oids)
                    {
                        // The last argument opens entities on locked layers too, so a locked layer
                        // does not stop the erase; already erased objects are not opened (third
                        // argument false).
                        using (Entity _ent = (Entity)_tr.GetObject(_oid, OpenMode.ForWrite, false, true))
                        {
                            _ent.Erase(true);
                        }
                    }
                }
                // One commit covers the xref attach, the insertion and the erasure together.
                _tr.Commit();
            }
        }
    }
}
