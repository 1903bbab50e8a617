// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): draw order of a space and
// dynamic block properties. It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teigha.DatabaseServices
{
    /// <summary>
    /// The draw order of the space that owns it: entities moved to the top or bottom keep that
    /// place; the others follow in the order they were appended, new ones on top.
    /// </summary>
    [Serializable]
    public class DrawOrderTable : DBObject
    {
        private List<ObjectId> _order = new List<ObjectId>();

        internal override void CopyParts() { _order = new List<ObjectId>(); }

        public void MoveToTop(ObjectIdCollection objectIds)
        {
            List<ObjectId> order = FullOrder().Except(objectIds).ToList();
            order.AddRange(objectIds);
            _order = order;
        }

        public void MoveToBottom(ObjectIdCollection objectIds)
        {
            _order = objectIds.Concat(FullOrder().Except(objectIds)).ToList();
        }

        /// <summary>The space's entities from bottom to top. Test-only: the library never reads the order back.</summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) { return new ObjectIdCollection(FullOrder().ToArray()); }

        private IEnumerable<ObjectId> FullOrder()
        {
            List<ObjectId> space = ((BlockTableRecord)_owner._obj).ToList();
            return _order.Where(space.Contains).Concat(space.Except(_order));
        }
    }

    public partial class BlockTableRecord
    {
        /// <summary>A block given defaults here is a dynamic definition (null for other blocks).</summary>
        internal List<DynamicBlockReferenceProperty> _dynamicDefaults;
        /// <summary>For an anonymous variant: the dynamic definition it was made from.</summary>
        internal ObjectId _dynamicBlockId;

        /// <summary>The space's draw order, made at first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrderTableId.IsNull) _drawOrderTableId = _db.AddObject(new DrawOrderTable(), ObjectId);
                return _drawOrderTableId;
            }
        }

        /// <summary>Test-only: makes this block a dynamic definition whose references start with copies of these properties.</summary>
        public void SetDynamicProperties(params DynamicBlockReferenceProperty[] defaults) { _dynamicDefaults = defaults.ToList(); }

        /// <summary>Test-only: makes this anonymous block a variant of the dynamic definition.</summary>
        public void SetDynamicBlock(ObjectId dynamicBlockId) { _dynamicBlockId = dynamicBlockId; }

        /// <summary>The anonymous variants made from this dynamic definition.</summary>
        public ObjectIdCollection GetAnonymousBlockIds()
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            if (_db != null)
                foreach (BlockTableRecord variant in _db.LiveObjects.OfType<BlockTableRecord>())
                    if (variant._dynamicBlockId == ObjectId) ids.Add(variant.ObjectId);
            return ids;
        }
    }

    [Serializable]
    public class DynamicBlockReferenceProperty
    {
        /// <summary>Test-only: a property of a dynamic definition (type code 5: the visibility state, a string).</summary>
        public DynamicBlockReferenceProperty(short propertyTypeCode, object value) { PropertyTypeCode = propertyTypeCode; Value = value; }
        public short PropertyTypeCode { get; private set; }
        public object Value { get; set; }
    }

    [Serializable]
    public class DynamicBlockReferencePropertyCollection
    {
        internal readonly List<DynamicBlockReferenceProperty> _items = new List<DynamicBlockReferenceProperty>();
        internal BlockReference _reference;
        public int Count { get { return _items.Count; } }
        public DynamicBlockReferenceProperty this[int index] { get { return _items[index]; } }
    }

    /// <summary>A reference is dynamic when its block is a dynamic definition or a variant of one.</summary>
    public partial class BlockReference
    {
        private DynamicBlockReferencePropertyCollection _dynamicProperties;

        private BlockTableRecord DynamicDefinition
        {
            get
            {
                BlockTableRecord btr = (BlockTableRecord)BlockTableRecord._obj;
                return btr._dynamicBlockId.IsNull ? (btr._dynamicDefaults == null ? null : btr) : (BlockTableRecord)btr._dynamicBlockId._obj;
            }
        }

        public bool IsDynamicBlock { get { return DynamicDefinition != null; } }
        public ObjectId DynamicBlockTableRecord { get { return IsDynamicBlock ? DynamicDefinition.ObjectId : BlockTableRecord; } }

        /// <summary>This reference's own property values, first copied from the definition's (or from the reference it was cloned from).</summary>
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection
        {
            get
            {
                if (_dynamicProperties == null || _dynamicProperties._reference != this)
                {
                    IEnumerable<DynamicBlockReferenceProperty> from = _dynamicProperties != null ? _dynamicProperties._items
                        : (IsDynamicBlock ? DynamicDefinition._dynamicDefaults : null) ?? Enumerable.Empty<DynamicBlockReferenceProperty>();
                    _dynamicProperties = new DynamicBlockReferencePropertyCollection { _reference = this };
                    _dynamicProperties._items.AddRange(from.Select(p => new DynamicBlockReferenceProperty(p.PropertyTypeCode, p.Value)));
                }
                return _dynamicProperties;
            }
        }
    }
}
