// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): the entity base class,
// texts, attributes, block references and points. Geometry is computed from what callers set.
// It is no copy of the host; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    /// <summary>A drawing entity: layer and linetype are kept by name and found in its drawing.</summary>
    [Serializable]
    public abstract partial class Entity : DBObject
    {
        internal string _layer = "0";
        internal string _linetype = "ByLayer";
        [NonSerialized] private Database _givenIn;

        protected Entity() { LineWeight = LineWeight.ByLayer; Visible = true; }

        public string Layer { get { return _layer; } set { _layer = value; } }
        public ObjectId LayerId
        {
            get { Database db = _db ?? _givenIn; return db == null ? ObjectId.Null : db.FindRecord(db.LayerTableId, _layer); }
            set { _layer = ((SymbolTableRecord)value._obj).Name; _givenIn = value.Database; }
        }
        public string Linetype { get { return _linetype; } set { _linetype = value; } }
        public ObjectId LinetypeId
        {
            get { Database db = _db ?? _givenIn; return db == null ? ObjectId.Null : db.FindRecord(db.LinetypeTableId, _linetype); }
            set { _linetype = ((SymbolTableRecord)value._obj).Name; _givenIn = value.Database; }
        }
        public LineWeight LineWeight { get; set; }
        public bool Visible { get; set; }

        /// <summary>The box around the entity; throws when the entity has no extents.</summary>
        public Extents3d GeometricExtents { get { return Extents3d.Of(ExtentPoints()); } }

        public virtual Extents3d GeometryExtentsBestFit() { return GeometricExtents; }

        /// <summary>Points whose box is the entity's extents.</summary>
        internal virtual IEnumerable<Point3d> ExtentPoints() { yield break; }

        public virtual void TransformBy(Matrix3d transform)
        {
            // An entity type that does not override TransformBy throws here, so only points,
            // texts, attribute references and block references can be transformed in this stub;
            // the host transforms entities of most types.
            throw new Runtime.Exception(ErrorStatus.NotImplementedYet, GetType().Name + " cannot be transformed");
        }

        /// <summary>Angle of the transformed X axis and the length it is scaled by.</summary>
        internal static void RotationAndScale(Matrix3d m, out double angle, out double scale)
        {
            Vector3d x = new Vector3d(1, 0, 0).TransformBy(m);
            angle = Math.Atan2(x.Y, x.X);
            scale = x.Length;
        }
    }

    [Serializable]
    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d transform) { Position = Position.TransformBy(transform); }
    }

    /// <summary>Single-line text; its extents run from the position along the text, one height per character.</summary>
    [Serializable]
    public partial class DBText : Entity
    {
        internal string _text = "";
        internal Field _field;

        public DBText() { Height = 2.5; }

        public string TextString
        {
            get { return _field != null && _field.Value != null ? _field.Value : _text; }
            set { _text = value ?? ""; _field = null; }
        }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            // Width is one text height per character, a fixed rule of this stub; the host measures
            // extents from the text style's font glyphs, so widths computed here will not match
            // the host's.
            double w = Height * TextString.Length, c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            foreach (double[] p in new[] { new[] { 0.0, 0.0 }, new[] { w, 0.0 }, new[] { w, Height }, new[] { 0.0, Height } })
                yield return new Point3d(Position.X + p[0] * c - p[1] * s, Position.Y + p[0] * s + p[1] * c, Position.Z);
        }

        public override void TransformBy(Matrix3d transform)
        {
            double angle, scale;
            RotationAndScale(transform, out angle, out scale);
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Rotation += angle;
            Height *= scale;
        }
    }

    [Serializable]
    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }
        public bool Constant { get; set; }
    }

    [Serializable]
    public class AttributeReference : DBText
    {
        public string Tag { get; set; }

        /// <summary>Takes tag, text and properties from the definition, placed by the block transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            double angle, scale;
            RotationAndScale(blockTransform, out angle, out scale);
            Tag = attributeDefinition.Tag;
            _text = attributeDefinition._text;
            _field = null;
            Position = attributeDefinition.Position.TransformBy(blockTransform);
            AlignmentPoint = attributeDefinition.AlignmentPoint.TransformBy(blockTransform);
            Height = attributeDefinition.Height * scale;
            Rotation = attributeDefinition.Rotation + angle;
            Layer = attributeDefinition.Layer;
            Linetype = attributeDefinition.Linetype;
            TextStyleId = attributeDefinition.TextStyleId;
            Visible = attributeDefinition.Visible;
        }
    }

    /// <summary>The attribute references that a block reference owns.</summary>
    [Serializable]
    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        internal List<ObjectId> _ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            if (_owner._db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            ObjectId id = _owner._db.AddObject(attributeToAdd, _owner.ObjectId);
            _ids.Add(id);
            return id;
        }

        internal IEnumerable<AttributeReference> Live { get { return _ids.Where(i => !i.IsErased).Select(i => (AttributeReference)i._obj); } }
        public int Count { get { return Live.Count(); } }
        public IEnumerator<ObjectId> GetEnumerator() { return Live.Select(a => a.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>An insertion of a block: position, rotation (radians) and scale give its BlockTransform.</summary>
    [Serializable]
    public partial class BlockReference : Entity
    {
        private AttributeCollection _attributes;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            ScaleFactors = new Scale3d(1);
            _attributes = new AttributeCollection(this);
        }

        internal override void CopyParts() { _attributes = new AttributeCollection(this); }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public string Name { get { return ((BlockTableRecord)BlockTableRecord._obj).Name; } }
        public AttributeCollection AttributeCollection { get { return _attributes; } }

        public Matrix3d BlockTransform
        {
            get
            {
                return Matrix3d.Displacement(Point3d.Origin.GetVectorTo(Position))
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z);
            }
        }

        /// <summary>The new BlockTransform is the transform times the old one; attributes move along.</summary>
        public override void TransformBy(Matrix3d transform)
        {
            Matrix3d m = transform * BlockTransform;
            Vector3d x = new Vector3d(1, 0, 0).TransformBy(m), y = new Vector3d(0, 1, 0).TransformBy(m), z = new Vector3d(0, 0, 1).TransformBy(m);
            Position = Point3d.Origin.TransformBy(m);
            Rotation = Math.Atan2(x.Y, x.X);
            ScaleFactors = new Scale3d(x.Length, x.CrossProduct(y).Z < 0 ? -y.Length : y.Length, z.Length);
            foreach (AttributeReference att in _attributes.Live) att.TransformBy(transform);
        }

        /// <summary>The definition's visible entities, attribute definitions left out, as placed by this reference.</summary>
        internal IEnumerable<Entity> PlacedEntities()
        {
            foreach (Entity e in ((BlockTableRecord)BlockTableRecord._obj).Entities)
            {
                if (e is AttributeDefinition || !e.Visible) continue;
                Entity copy = (Entity)e.Clone();
                copy.TransformBy(BlockTransform);
                yield return copy;
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (Entity e in PlacedEntities().Concat(_attributes.Live.Where(a => a.Visible)))
                foreach (Point3d p in e.GeometricExtents.Corners()) yield return p;
        }

        public void Explode(DBObjectCollection entitySet)
        {
            foreach (Entity e in PlacedEntities()) entitySet.Add(e);
        }
    }
}

namespace Teigha.DatabaseServices
{
    /// <summary>A field code held by a text; evaluating an _ObjId field gives the object's id number.</summary>
    [Serializable]
    public class Field : DBObject
    {
        internal readonly string _code;
        public Field(string value) { _code = value; }
        internal string Value { get; private set; }

        public void Evaluate()
        {
            string text = _code, before;
            do
            {
                before = text;
                // Only the _ObjId form, %<\_ObjId n>%, is evaluated here, replaced by n and
                // repeated until nothing changes; any other field code stays in the value as raw
                // text, while the host evaluates many kinds of field code.
                text = System.Text.RegularExpressions.Regex.Replace(text, @"%<\\_ObjId (\d+)>%", "$1");
            } while (text != before);
            Value = text;
        }
    }

    public partial class DBObject
    {
        public virtual bool HasFields { get { return false; } }

        public ObjectId SetField(Field field)
        {
            // The cast throws InvalidCastException for anything that is not a DBText, so this stub
            // can attach fields to single-line texts and attributes only; the host accepts fields
            // on other objects as well.
            DBText text = (DBText)this;
            text._text = field._code;
            text._field = field;
            return _db == null || field._db != null ? field.ObjectId : _db.AddObject(field, ObjectId);
        }
    }

    public partial class DBText
    {
        /// <summary>A text holding a field code (%&lt;...&gt;%) has fields.</summary>
        public override bool HasFields { get { return _field != null || (_text.Contains("%<") && _text.Contains(">%")); } }
        public string getTextWithFieldCodes() { return _text; }
    }
}
