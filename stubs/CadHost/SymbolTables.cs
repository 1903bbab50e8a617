// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): symbol tables and their
// records. It is no copy of the host; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Teigha.Colors;
using Teigha.GraphicsInterface;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    /// <summary>Records by name; names are found without regard to case, erased records are left out.</summary>
    [Serializable]
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<ObjectId> _records = new List<ObjectId>();

        internal override void CopyParts() { _records = new List<ObjectId>(); }

        internal IEnumerable<SymbolTableRecord> Records
        {
            get { return _records.Where(id => !id.IsErased).Select(id => (SymbolTableRecord)id._obj); }
        }

        internal ObjectId Find(string name)
        {
            SymbolTableRecord r = Records.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return r == null ? ObjectId.Null : r.ObjectId;
        }

        /// <summary>The record's id; throws when no record has the name.</summary>
        public ObjectId this[string key]
        {
            get
            {
                ObjectId id = Find(key);
                if (id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
                return id;
            }
        }

        public bool Has(string key) { return !Find(key).IsNull; }

        public ObjectId Add(SymbolTableRecord value)
        {
            value.Name = NameForNewRecord(value.Name);
            if (SymbolUtilityServices.ValidateCompatibleSymbolName(value.Name.TrimStart('*'), true, true, false) != ErrorStatus.OK)
                throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName, value.Name);
            if (!Find(value.Name).IsNull) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value.Name);
            ObjectId id = _db.AddObject(value, ObjectId);
            _records.Add(id);
            return id;
        }

        internal virtual string NameForNewRecord(string name) { return name; }

        public IEnumerator<ObjectId> GetEnumerator() { return Records.Select(r => r.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    [Serializable]
    public class BlockTable : SymbolTable
    {
        /// <summary>An anonymous name such as "*U" gets the next free number ("*U1", "*U2", ...).</summary>
        internal override string NameForNewRecord(string name)
        {
            if (name == null || !Regex.IsMatch(name, @"^\*[A-Za-z]$")) return name;
            int n = 1;
            while (!Find(name + n).IsNull) n++;
            return name + n;
        }
    }
    [Serializable] public class LayerTable : SymbolTable { }
    [Serializable] public class LinetypeTable : SymbolTable { }
    [Serializable] public class TextStyleTable : SymbolTable { }
    [Serializable] public class RegAppTable : SymbolTable { }
    [Serializable] public class DimStyleTable : SymbolTable { }
    [Serializable] public class ViewportTable : SymbolTable { }
    [Serializable] public class ViewTable : SymbolTable { }
    [Serializable] public class UcsTable : SymbolTable { }

    [Serializable]
    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    [Serializable]
    public class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord() { IsPlottable = true; LineWeight = LineWeight.LineWeight000; }
        public Color Color { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; }
        public bool IsLocked { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsPlottable { get; set; }
        public Transparency Transparency { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class TextStyleTableRecord : SymbolTableRecord
    {
        public FontDescriptor Font { get; set; }
    }

    [Serializable]
    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; }
    }

    [Serializable] public class RegAppTableRecord : SymbolTableRecord { }
    [Serializable] public class DimStyleTableRecord : SymbolTableRecord { }
    [Serializable] public class ViewportTableRecord : SymbolTableRecord { }
    [Serializable] public class ViewTableRecord : SymbolTableRecord { }
    [Serializable] public class UcsTableRecord : SymbolTableRecord { }

    /// <summary>A block definition, a space (tied to a layout) or an attached drawing (xref).</summary>
    [Serializable]
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        internal List<ObjectId> _entities = new List<ObjectId>();
        internal ObjectId _layoutId;
        internal ObjectId _drawOrderTableId;

        public static string ModelSpace { get { return "*Model_Space"; } }
        public static string PaperSpace { get { return "*Paper_Space"; } }

        internal override void CopyParts()
        {
            _entities = new List<ObjectId>();
            _layoutId = ObjectId.Null;
            _drawOrderTableId = ObjectId.Null;
        }

        public bool IsLayout { get { return !_layoutId.IsNull; } }
        public bool IsAnonymous { get { return Name != null && Name.StartsWith("*") && !IsLayout; } }
        public ObjectId LayoutId { get { return _layoutId; } }

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = _db.AddObject(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        internal IEnumerable<Entity> Entities
        {
            get { return _entities.Where(id => !id.IsErased).Select(id => (Entity)id._obj); }
        }

        /// <summary>The ids of the entities that are not erased, in the order they were appended.</summary>
        public IEnumerator<ObjectId> GetEnumerator() { return Entities.Select(e => e.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>The references that name this block.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // Both arguments are ignored in this stub, which gives only direct references whose
            // owner is set and not erased, while in the host a directOnly of false also gives the
            // references that reach this block through nested blocks.
            ObjectIdCollection ids = new ObjectIdCollection();
            if (_db == null) return ids;
            foreach (BlockReference br in _db.LiveObjects.OfType<BlockReference>())
                if (br.BlockTableRecord == ObjectId && !br._owner.IsNull && !br._owner.IsErased) ids.Add(br.ObjectId);
            return ids;
        }
    }
}
