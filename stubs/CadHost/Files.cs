// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): drawing files, copies between
// drawings and attached drawings (xrefs). Files are written in the stand-in's own format, no DWG.
// It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    /// <summary>Tells which copy each object copied between drawings got (source id → copy id).</summary>
    [Serializable]
    public class IdMapping : RXObject
    {
        internal readonly Dictionary<ObjectId, ObjectId> _map = new Dictionary<ObjectId, ObjectId>();
    }

    public class GraphNode
    {
        internal readonly List<GraphNode> _out = new List<GraphNode>();
        public int NumOut { get { return _out.Count; } }
        public GraphNode Out(int index) { return _out[index]; }
    }
    public class XrefGraphNode : GraphNode
    {
        public ObjectId BlockTableRecordId { get; internal set; }
    }
    public class XrefGraph
    {
        public GraphNode RootNode { get; internal set; }
    }

    /// <summary>
    /// Copies objects of one drawing into the target drawing, with the layers, linetypes, styles and
    /// block definitions they use that the target lacks (found there by name). Ids inside a copy
    /// that name a table record of the source are pointed at the target's record.
    /// </summary>
    internal class DrawingCopy
    {
        private readonly Database _target;
        private readonly IdMapping _mapping;
        internal DrawingCopy(Database target, IdMapping mapping) { _target = target; _mapping = mapping ?? new IdMapping(); }

        /// <summary>Appends a copy of the entity (and of its attributes) to owner, moved when asked.</summary>
        internal ObjectId Entity(Entity source, BlockTableRecord owner, Matrix3d? move)
        {
            Entity copy = Prepared(source);
            _mapping._map[source.ObjectId] = owner.AppendEntity(copy);
            BlockReference reference = source as BlockReference;
            if (reference != null)
                foreach (AttributeReference att in reference.AttributeCollection.Live)
                    _mapping._map[att.ObjectId] = ((BlockReference)copy).AttributeCollection.AppendAttribute(Prepared(att));
            if (move.HasValue) copy.TransformBy(move.Value);
            return copy.ObjectId;
        }

        /// <summary>
        /// The target's record for the source record: a record of the same name is kept (Ignore) or
        /// overwritten (Replace; a block gets the source's entities instead of its own); a missing
        /// one is copied. Anonymous blocks are always copied under a new number.
        /// </summary>
        internal ObjectId Record(SymbolTableRecord source, DuplicateRecordCloning cloning)
        {
            ObjectId done;
            if (_mapping._map.TryGetValue(source.ObjectId, out done)) return done;
            BlockTableRecord sourceBlock = source as BlockTableRecord;
            bool anonymous = sourceBlock != null && sourceBlock.IsAnonymous;
            SymbolTable table = _target.LiveObjects.OfType<SymbolTable>().First(t => t.GetType() == source._owner._obj.GetType());
            ObjectId existing = anonymous ? ObjectId.Null : table.Find(source.Name);
            if (!existing.IsNull && cloning != DuplicateRecordCloning.Replace) return _mapping._map[source.ObjectId] = existing;

            SymbolTableRecord copy = Prepared(source);
            if (anonymous) copy.Name = copy.Name.Substring(0, 2);
            if (existing.IsNull) table.Add(copy);
            else if (sourceBlock == null)
                for (Type t = copy.GetType(); t != typeof(SymbolTableRecord); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(existing._obj, f.GetValue(copy));
            SymbolTableRecord target = existing.IsNull ? copy : (SymbolTableRecord)existing._obj;
            _mapping._map[source.ObjectId] = target.ObjectId;
            if (sourceBlock != null)
            {
                List<Entity> content = sourceBlock.Entities.ToList();
                foreach (Entity old in ((BlockTableRecord)target).Entities.ToList()) old.Erase();
                foreach (Entity e in content) Entity(e, (BlockTableRecord)target, null);
            }
            return target.ObjectId;
        }

        /// <summary>A clone whose layer, linetype and record ids are found in (or copied to) the target.</summary>
        private T Prepared<T>(T source) where T : DBObject
        {
            T copy = (T)source.Clone();
            Database from = source._db;
            Entity e = copy as Entity;
            if (e != null)
            {
                Need(from.FindRecord(from.LayerTableId, e._layer));
                Need(from.FindRecord(from.LinetypeTableId, e._linetype));
            }
            for (Type t = copy.GetType(); t != typeof(DBObject); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType != typeof(ObjectId)) continue;
                    SymbolTableRecord record = ((ObjectId)f.GetValue(copy))._obj as SymbolTableRecord;
                    if (record != null && record._db == from) f.SetValue(copy, Record(record, DuplicateRecordCloning.Ignore));
                }
            return copy;
        }

        private void Need(ObjectId record)
        {
            if (!record.IsNull) Record((SymbolTableRecord)record._obj, DuplicateRecordCloning.Ignore);
        }
    }

    public partial class Database
    {
        private static readonly byte[] FileMark = Encoding.ASCII.GetBytes("CadHost stand-in drawing 1\n");

        /// <summary>Writes the whole drawing, behind a mark that tells files written by the stand-in.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            using (FileStream file = File.Create(fileName))
            {
                file.Write(FileMark, 0, FileMark.Length);
                new BinaryFormatter().Serialize(file, this);
            }
        }

        /// <summary>Reads a file written by SaveAs; it replaces all that the database held.</summary>
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            Database read;
            using (FileStream file = File.OpenRead(fileName))
            {
                byte[] mark = new byte[FileMark.Length];
                if (file.Read(mark, 0, mark.Length) != mark.Length || !mark.SequenceEqual(FileMark))
                    throw new Runtime.Exception(ErrorStatus.BadDwgFile, fileName);
                read = (Database)new BinaryFormatter().Deserialize(file);
            }
            foreach (FieldInfo f in typeof(Database).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsNotSerialized) f.SetValue(this, f.GetValue(read));
            foreach (DBObject obj in _objects.Values) obj._db = this;
            foreach (BlockTableRecord xref in XrefRecords) xref._xrefDb._xrefBlockId = xref.ObjectId;
        }

        public void CloseInput(bool closeFile) { }

        private static BlockTableRecord ModelSpaceOf(Database db)
        {
            return (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db)._obj;
        }

        /// <summary>A new drawing holding copies of the entities, moved so that basePoint is the origin.</summary>
        public Database Wblock(ObjectIdCollection identifiers, Point3d basePoint)
        {
            Database db = new Database(true, true);
            DrawingCopy copy = new DrawingCopy(db, null);
            Matrix3d? move = basePoint == Point3d.Origin ? (Matrix3d?)null : Matrix3d.Displacement(basePoint.GetVectorTo(Point3d.Origin));
            foreach (ObjectId id in identifiers) copy.Entity((Entity)id._obj, ModelSpaceOf(db), move);
            return db;
        }

        /// <summary>A new drawing whose model space holds copies of the block's entities.</summary>
        public Database Wblock(ObjectId blockId)
        {
            Database db = new Database(true, true);
            DrawingCopy copy = new DrawingCopy(db, null);
            foreach (Entity e in ((BlockTableRecord)blockId._obj).Entities.ToList()) copy.Entity(e, ModelSpaceOf(db), null);
            return db;
        }

        /// <summary>A new block definition named blockName holding copies of the source's model space entities.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            BlockTableRecord block = new BlockTableRecord { Name = blockName };
            Table(BlockTableId).Add(block);
            DrawingCopy copy = new DrawingCopy(this, null);
            foreach (Entity e in ModelSpaceOf(dataBase).Entities.ToList()) copy.Entity(e, block, null);
            return block.ObjectId;
        }

        /// <summary>
        /// Copies table records (blocks with their entities) into the table of the owner's drawing, or
        /// entities into the owner block; mapping then tells each copy.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            DrawingCopy copy = new DrawingCopy(id.Database, mapping);
            foreach (ObjectId source in identifiers)
            {
                if (source._obj is SymbolTableRecord) copy.Record((SymbolTableRecord)source._obj, cloning);
                else copy.Entity((Entity)source._obj, (BlockTableRecord)id._obj, null);
            }
        }

        private IEnumerable<BlockTableRecord> XrefRecords
        {
            get { return LiveObjects.OfType<BlockTableRecord>().Where(b => b.IsFromExternalReference).ToList(); }
        }

        private static Database ReadXref(string fileName)
        {
            Database db = new Database(false, true);
            db.ReadDwgFile(fileName, FileShare.Read, true, "");
            return db;
        }

        /// <summary>The xref block shows the model space of the attached drawing, which keeps its own database.</summary>
        private static void Resolve(BlockTableRecord xref, Database xrefDb)
        {
            xref._xrefDb = xrefDb;
            xrefDb._xrefBlockId = xref.ObjectId;
            xref._entities = new List<ObjectId>(ModelSpaceOf(xrefDb)._entities);
        }

        /// <summary>A block marked as an attached drawing, holding the file's model space.</summary>
        public ObjectId AttachXref(string fileName, string blockName)
        {
            Database xrefDb = ReadXref(fileName);
            BlockTableRecord xref = new BlockTableRecord { Name = blockName, _xrefPath = fileName };
            Table(BlockTableId).Add(xref);
            Resolve(xref, xrefDb);
            return xref.ObjectId;
        }

        /// <summary>The root (this drawing) has one node per attached drawing.</summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            GraphNode root = new GraphNode();
            foreach (BlockTableRecord xref in XrefRecords) root._out.Add(new XrefGraphNode { BlockTableRecordId = xref.ObjectId });
            return new XrefGraph { RootNode = root };
        }

        /// <summary>Erases the xref block and the references to it.</summary>
        public void DetachXref(ObjectId xrefId)
        {
            BlockTableRecord xref = (BlockTableRecord)xrefId._obj;
            foreach (ObjectId reference in xref.GetBlockReferenceIds(false, true)) reference._obj.Erase();
            xref.Erase();
        }

        /// <summary>Reads every attached drawing again.</summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly)
        {
            ReloadXrefs(new ObjectIdCollection(XrefRecords.Select(x => x.ObjectId).ToArray()));
        }

        public void ReloadXrefs(ObjectIdCollection xrefIds)
        {
            foreach (ObjectId id in xrefIds)
            {
                BlockTableRecord xref = (BlockTableRecord)id._obj;
                Resolve(xref, ReadXref(xref._xrefPath));
            }
        }

        /// <summary>Each xref block becomes an ordinary block holding copies of the entities; references stay.</summary>
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind)
        {
            foreach (ObjectId id in xrefIds)
            {
                BlockTableRecord xref = (BlockTableRecord)id._obj;
                List<Entity> content = xref.Entities.ToList();
                xref._entities = new List<ObjectId>();
                xref._xrefPath = null;
                xref._xrefDb = null;
                DrawingCopy copy = new DrawingCopy(this, null);
                foreach (Entity e in content) copy.Entity(e, xref, null);
            }
        }
    }

    public partial class BlockTableRecord
    {
        internal string _xrefPath;
        internal Database _xrefDb;

        /// <summary>A block attached from a drawing file, until it is bound.</summary>
        public bool IsFromExternalReference { get { return _xrefPath != null; } }
        public bool IsFromOverlayReference { get { return false; } }
    }
}
