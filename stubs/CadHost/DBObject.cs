// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): drawing objects, dictionaries,
// id collections and extended data. It is no copy of the host; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum DxfCode { ExtendedDataRegAppName = 1001, ExtendedDataAsciiString = 1000, ExtendedDataInteger32 = 1071 }

    [Serializable]
    public partial class DBObject : RXObject
    {
        internal Database _db;
        internal long _handle;
        internal ObjectId _owner;
        internal bool _erased;
        internal ObjectId _extensionDictionary;
        internal List<TypedValue> _xdata = new List<TypedValue>();

        public ObjectId ObjectId { get { return _db == null ? ObjectId.Null : new ObjectId(this); } }
        public ObjectId Id { get { return ObjectId; } }
        public ObjectId OwnerId { get { return _owner; } }
        public Database Database { get { return _db; } }
        public Handle Handle { get { return new Handle(_handle); } }
        public ObjectId ExtensionDictionary { get { return _extensionDictionary; } }
        /// <summary>
        /// Always false in this stub; the host reports true for proxy objects of classes it cannot
        /// load.
        /// </summary>
        public bool IsAProxy { get { return false; } }
        public bool IsErased { get { return _erased; } }

        public void CreateExtensionDictionary()
        {
            if (_extensionDictionary.IsNull) _extensionDictionary = _db.AddObject(new DBDictionary(), ObjectId);
        }

        /// <summary>
        /// Close and UpgradeOpen do nothing, and open modes are not tracked, so an object opened
        /// for read can be changed freely here; the host throws NotOpenForWrite on such a change.
        /// </summary>
        public void Close() { }
        public void UpgradeOpen() { }
        public void Erase() { Erase(true); }
        public void Erase(bool erasing) { _erased = erasing; }

        /// <summary>A copy that belongs to no database.</summary>
        public override object Clone()
        {
            DBObject copy = (DBObject)MemberwiseClone();
            copy._db = null;
            copy._handle = 0;
            copy._owner = ObjectId.Null;
            copy._erased = false;
            copy._extensionDictionary = ObjectId.Null;
            copy._xdata = new List<TypedValue>(_xdata);
            copy.CopyParts();
            return copy;
        }

        /// <summary>Lets a clone take its own copy of the lists it holds.</summary>
        internal virtual void CopyParts() { }

        /// <summary>
        /// Extended data of every application, each name (1001) followed by its values. Setting it
        /// replaces the data of each application named; a name with no values removes that
        /// application's data. Every name must be a registered application.
        /// </summary>
        public ResultBuffer XData
        {
            get { return _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray()); }
            set
            {
                List<List<TypedValue>> groups = new List<List<TypedValue>>();
                foreach (TypedValue tv in value.AsArray())
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        if (_db == null || _db.FindRecord(_db.RegAppTableId, (string)tv.Value).IsNull)
                            throw new Runtime.Exception(ErrorStatus.InvalidInput, "Application not registered: " + tv.Value);
                        groups.Add(new List<TypedValue> { tv });
                    }
                    else if (groups.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
                    else groups.Last().Add(tv);
                }
                List<List<TypedValue>> kept = GroupXData().Where(g => !groups.Any(n => SameApp(n, g))).ToList();
                _xdata = kept.Concat(groups.Where(g => g.Count > 1)).SelectMany(g => g).ToList();
            }
        }

        private static bool SameApp(List<TypedValue> a, List<TypedValue> b)
        {
            return string.Equals((string)a[0].Value, (string)b[0].Value, StringComparison.OrdinalIgnoreCase);
        }

        private List<List<TypedValue>> GroupXData()
        {
            List<List<TypedValue>> groups = new List<List<TypedValue>>();
            foreach (TypedValue tv in _xdata)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) groups.Add(new List<TypedValue>());
                groups.Last().Add(tv);
            }
            return groups;
        }

        /// <summary>The application names that this object's extended data holds.</summary>
        internal IEnumerable<string> XDataAppNames
        {
            get { return _xdata.Where(t => t.TypeCode == (short)DxfCode.ExtendedDataRegAppName).Select(t => (string)t.Value); }
        }
    }

    [Serializable]
    public struct TypedValue
    {
        private readonly short _typeCode;
        private readonly object _value;
        public TypedValue(int typeCode, object value) { _typeCode = (short)typeCode; _value = value; }
        public short TypeCode { get { return _typeCode; } }
        public object Value { get { return _value; } }
    }

    [Serializable]
    public class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) { _values.Add(value); }
        public TypedValue[] AsArray() { return _values.ToArray(); }
        public void Dispose() { }
        public IEnumerator GetEnumerator() { return _values.GetEnumerator(); }
    }

    [Serializable]
    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] values) { _ids.AddRange(values); }
        public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
        public bool Contains(ObjectId value) { return _ids.Contains(value); }
        public void Remove(ObjectId value) { _ids.Remove(value); }
        public int Count { get { return _ids.Count; } }
        public ObjectId this[int index] { get { return _ids[index]; } }
        public IEnumerator<ObjectId> GetEnumerator() { return _ids.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _ids.GetEnumerator(); }
    }

    [Serializable]
    public class DBObjectCollection : IEnumerable<DBObject>
    {
        private readonly List<DBObject> _objects = new List<DBObject>();
        public int Add(DBObject value) { _objects.Add(value); return _objects.Count - 1; }
        public int Count { get { return _objects.Count; } }
        public DBObject this[int index] { get { return _objects[index]; } }
        public IEnumerator<DBObject> GetEnumerator() { return _objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _objects.GetEnumerator(); }
    }

    [Serializable]
    public struct DBDictionaryEntry
    {
        private readonly string _key;
        private readonly ObjectId _value;
        public DBDictionaryEntry(string key, ObjectId value) { _key = key; _value = value; }
        public string Key { get { return _key; } }
        public ObjectId Value { get { return _value; } }
    }

    /// <summary>Named entries; keys are found without regard to case and kept in the order added.</summary>
    [Serializable]
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        internal override void CopyParts() { _entries = new List<DBDictionaryEntry>(); }

        private int IndexOf(string key) { return _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)); }

        public bool Contains(string entryName) { return IndexOf(entryName) >= 0; }

        public ObjectId GetAt(string entryName)
        {
            int i = IndexOf(entryName);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, entryName);
            return _entries[i].Value;
        }

        /// <summary>Stores the object under the key; an object not yet in the drawing joins it, owned by this dictionary.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue._db == null) _db.AddObject(newValue, ObjectId);
            else newValue._owner = ObjectId;
            int i = IndexOf(searchKey);
            DBDictionaryEntry entry = new DBDictionaryEntry(searchKey, newValue.ObjectId);
            if (i < 0) _entries.Add(entry); else _entries[i] = entry;
            return newValue.ObjectId;
        }

        public ObjectId Remove(string key)
        {
            ObjectId id = GetAt(key);
            _entries.RemoveAt(IndexOf(key));
            return id;
        }

        public void Remove(ObjectId objId)
        {
            int i = _entries.FindIndex(e => e.Value == objId);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            _entries.RemoveAt(i);
        }

        public int Count { get { return _entries.Count; } }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() { return _entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
