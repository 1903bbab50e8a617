// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): draw order of a space and
// dynamic block properties. It is no copy of the host; see README.
// TODO(issue 4): draw order and dynamic blocks.
using System;
using System.Collections.Generic;

namespace Teigha.DatabaseServices
{
    [Serializable]
    public class DrawOrderTable : DBObject
    {
        public void MoveToTop(ObjectIdCollection objectIds) { throw new NotImplementedException(); }
        public void MoveToBottom(ObjectIdCollection objectIds) { throw new NotImplementedException(); }
    }

    public partial class BlockTableRecord
    {
        public ObjectId DrawOrderTableId { get { throw new NotImplementedException(); } }
    }

    [Serializable]
    public class DynamicBlockReferenceProperty
    {
        public short PropertyTypeCode { get; private set; }
        public object Value { get; set; }
    }

    [Serializable]
    public class DynamicBlockReferencePropertyCollection
    {
        internal readonly List<DynamicBlockReferenceProperty> _items = new List<DynamicBlockReferenceProperty>();
        public int Count { get { return _items.Count; } }
        public DynamicBlockReferenceProperty this[int index] { get { return _items[index]; } }
    }

    public partial class BlockReference
    {
        public bool IsDynamicBlock { get { return false; } }
        public ObjectId DynamicBlockTableRecord { get { return BlockTableRecord; } }
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get { throw new NotImplementedException(); } }
    }
}
