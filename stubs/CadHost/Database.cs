// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): the drawing database, its
// ids and transactions, kept in memory. It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum DwgVersion { Current = 33 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2 }
    public enum FindFileHint { Default = 0 }

    /// <summary>Names one object of one database; the default value is the null id.</summary>
    [Serializable]
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject _obj;
        internal ObjectId(DBObject obj) { _obj = obj; }

        public static ObjectId Null { get { return default(ObjectId); } }
        public bool IsNull { get { return _obj == null; } }
        public bool IsErased { get { return _obj != null && _obj._erased; } }
        public Database Database { get { return _obj == null ? null : _obj._db; } }
        public Handle Handle { get { return new Handle(_obj == null ? 0 : _obj._handle); } }

        public DBObject Open(OpenMode mode) { return Open(mode, false); }
        public DBObject Open(OpenMode mode, bool openErased) { return Transaction.Fetch(this, openErased); }

        public static bool operator ==(ObjectId a, ObjectId b) { return ReferenceEquals(a._obj, b._obj); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !ReferenceEquals(a._obj, b._obj); }
        public bool Equals(ObjectId other) { return this == other; }
        public override bool Equals(object obj) { return obj is ObjectId && this == (ObjectId)obj; }
        public override int GetHashCode() { return _obj == null ? 0 : _obj._handle.GetHashCode(); }
        public override string ToString() { return "(" + (_obj == null ? 0 : _obj._handle) + ")"; }
    }

    [Serializable]
    public struct Handle
    {
        private readonly long _value;
        public Handle(long value) { _value = value; }
        public long Value { get { return _value; } }
        public override string ToString() { return _value.ToString("X"); }
    }

    [Serializable]
    public struct Extents3d
    {
        private readonly Point3d _min, _max;
        public Extents3d(Point3d min, Point3d max) { _min = min; _max = max; }
        public Point3d MinPoint { get { return _min; } }
        public Point3d MaxPoint { get { return _max; } }

        /// <summary>The smallest box around the given points; throws when there are none.</summary>
        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            List<Point3d> pts = points.ToList();
            if (pts.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                                 new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
        internal IEnumerable<Point3d> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return new Point3d((i & 1) == 0 ? _min.X : _max.X, (i & 2) == 0 ? _min.Y : _max.Y, (i & 4) == 0 ? _min.Z : _max.Z);
        }
    }

    [Serializable]
    public struct Extents2d
    {
        private readonly Point2d _min, _max;
        public Extents2d(Point2d min, Point2d max) { _min = min; _max = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get { return _min; } }
        public Point2d MaxPoint { get { return _max; } }
    }

    /// <summary>
    /// A drawing held in memory: every object it owns is kept under its handle. With
    /// buildDefaultDrawing the usual tables, spaces, layouts and default records are made.
    /// </summary>
    [Serializable]
    public partial class Database : RXObject
    {
        internal Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        internal long _nextHandle = 1;
        [NonSerialized] private TransactionManager _transactionManager;
        [NonSerialized] internal ObjectId _xrefBlockId;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TileMode = true;
            if (!buildDefaultDrawing) return;
            BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
            LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
            LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
            TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
            RegAppTableId = AddObject(new RegAppTable(), ObjectId.Null);
            DimStyleTableId = AddObject(new DimStyleTable(), ObjectId.Null);
            ViewportTableId = AddObject(new ViewportTable(), ObjectId.Null);
            ViewTableId = AddObject(new ViewTable(), ObjectId.Null);
            UcsTableId = AddObject(new UcsTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            DBDictionary nod = (DBDictionary)NamedObjectsDictionaryId._obj;
            LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
            PlotSettingsDictionaryId = nod.SetAt("ACAD_PLOTSETTINGS", new DBDictionary());

            foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
                Table(LinetypeTableId).Add(new LinetypeTableRecord { Name = name });
            Clayer = Table(LayerTableId).Add(new LayerTableRecord { Name = "0" });
            Table(TextStyleTableId).Add(new TextStyleTableRecord { Name = "Standard" });
            Table(DimStyleTableId).Add(new DimStyleTableRecord { Name = "Standard" });
            Table(RegAppTableId).Add(new RegAppTableRecord { Name = "ACAD" });
            CurrentSpaceId = AddLayout(BlockTableRecord.ModelSpace, "Model");
            AddLayout(BlockTableRecord.PaperSpace, "Layout1");
        }

        private ObjectId AddLayout(string spaceName, string layoutName)
        {
            BlockTableRecord space = new BlockTableRecord { Name = spaceName };
            Table(BlockTableId).Add(space);
            Layout layout = new Layout { LayoutName = layoutName, BlockTableRecordId = space.ObjectId };
            space._layoutId = ((DBDictionary)LayoutDictionaryId._obj).SetAt(layoutName, layout);
            return space.ObjectId;
        }

        public TransactionManager TransactionManager
        {
            get { return _transactionManager ?? (_transactionManager = new TransactionManager(this)); }
        }

        public ObjectId BlockTableId { get; internal set; }
        public ObjectId LayerTableId { get; internal set; }
        public ObjectId LinetypeTableId { get; internal set; }
        public ObjectId TextStyleTableId { get; internal set; }
        public ObjectId RegAppTableId { get; internal set; }
        public ObjectId DimStyleTableId { get; internal set; }
        public ObjectId ViewportTableId { get; internal set; }
        public ObjectId ViewTableId { get; internal set; }
        public ObjectId UcsTableId { get; internal set; }
        public ObjectId NamedObjectsDictionaryId { get; internal set; }
        public ObjectId LayoutDictionaryId { get; internal set; }
        public ObjectId PlotSettingsDictionaryId { get; internal set; }
        public ObjectId Clayer { get; set; }
        public ObjectId CurrentSpaceId { get; internal set; }
        public bool TileMode { get; set; }
        /// <summary>For the database of an attached drawing: its xref block in the host drawing.</summary>
        public ObjectId XrefBlockId { get { return _xrefBlockId; } }

        /// <summary>Finds an object by its handle; the null id when no object has it.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            // createIfNotFound and identifier are ignored here; with createIfNotFound true, the
            // host gives a new id for an unknown handle.
            DBObject obj;
            return _objects.TryGetValue(objHandle.Value, out obj) ? obj.ObjectId : ObjectId.Null;
        }

        /// <summary>Makes obj a member of this database, owned by owner, and gives it a new handle.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj._db != null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            obj._db = this;
            obj._handle = _nextHandle++;
            obj._owner = owner;
            _objects.Add(obj._handle, obj);
            return obj.ObjectId;
        }

        internal SymbolTable Table(ObjectId tableId) { return (SymbolTable)tableId._obj; }

        /// <summary>Id of the record of that name in the table, or the null id.</summary>
        internal ObjectId FindRecord(ObjectId tableId, string name)
        {
            SymbolTable table = tableId._obj as SymbolTable;
            return table == null || name == null ? ObjectId.Null : table.Find(name);
        }

        internal IEnumerable<DBObject> LiveObjects { get { return _objects.Values.Where(o => !o._erased); } }
    }

    public class TransactionManager
    {
        private readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() { return new Transaction(_db); }
    }

    /// <summary>
    /// Opens objects of its database. Objects live in the database itself, so every open gives the
    /// same object and nothing is undone: Commit and Dispose have nothing to do.
    /// </summary>
    public class Transaction : RXObject
    {
        private readonly Database _db;
        internal Transaction(Database db) { _db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false, false); }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return GetObject(id, mode, openErased, false); }

        /// <summary>An entity on a locked layer opens for write only when forced.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            DBObject obj = Fetch(id, openErased);
            Entity ent = obj as Entity;
            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && ent != null && !ent.LayerId.IsNull && ((LayerTableRecord)ent.LayerId._obj).IsLocked)
                throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
            return obj;
        }

        internal static DBObject Fetch(ObjectId id, bool openErased)
        {
            if (id.IsNull || id._obj._db == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (id.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            return id._obj;
        }

        /// <summary>The object was made a member of the database by the call that added it.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj._db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        }

        /// <summary>
        /// The host rolls back a transaction that is disposed without Commit; this stub keeps every
        /// change either way.
        /// </summary>
        public void Commit() { }
    }

    public static class SymbolUtilityServices
    {
        private const string ForbiddenCharacters = "<>/\\\":;?*|,=`";

        public static ObjectId GetBlockModelSpaceId(Database db)
        {
            return db.FindRecord(db.BlockTableId, BlockTableRecord.ModelSpace);
        }

        /// <summary>OK for a name that a symbol table record may take.</summary>
        public static ErrorStatus ValidateCompatibleSymbolName(string name, bool isNewName, bool allowVerticalBar, bool compatibilityMode)
        {
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0) return ErrorStatus.InvalidInput;
            foreach (char c in name)
                if (ForbiddenCharacters.IndexOf(c) >= 0 && !(c == '|' && allowVerticalBar)) return ErrorStatus.InvalidSymbolTableName;
            return ErrorStatus.OK;
        }
    }
}
