/*
 * Reads, writes and converts the attribute references of a block reference, each opened through
 * the caller's transaction from the ObjectIds in its AttributeCollection. Reading builds a
 * dictionary keyed by tag, with either the ObjectId or the text as value, and the string version
 * is built on the object version. Writing matches attributes by tag, and converting turns visible
 * attributes into new DBText objects.
 */
namespace AcObjectExtensions
{
    using System.Collections.Generic;
    using Teigha.DatabaseServices;

    /// <summary>Extensions für die Attribute einer Blockreferenz.</summary>
    internal static class _AttributeCollection
    {
        /// <summary>Tag → Wert aller Attribute.</summary>
        internal static Dictionary<string, string> dtGetAttributes(AttributeCollection _attCol, Transaction _tr)
        {
            Dictionary<string, string> _rValue = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> _att in dtGetAttributes(_attCol, _tr, false))
            {
                // The cast holds because the object version was called with false, so every value
                // is a TextString.
                _rValue.Add(_att.Key, (string)_att.Value);
            }
            return _rValue;
        }

        /// <summary>Tag → ObjectId des Attributs (_AsObjectId true) oder Tag → Wert (false).</summary>
        internal static Dictionary<string, object> dtGetAttributes(AttributeCollection _attCol, Transaction _tr, bool _AsObjectId)
        {
            Dictionary<string, object> _rValue = new Dictionary<string, object>();
            foreach (ObjectId _oid in _attCol)
            {
                AttributeReference _att = (AttributeReference)_tr.GetObject(_oid, OpenMode.ForRead);
                // Assigning by index rather than Add means a tag that occurs twice keeps the value
                // of the last attribute read, without an exception.
                _rValue[_att.Tag] = _AsObjectId ? (object)_oid : _att.TextString;
            }
            return _rValue;
        }

        /// <summary>Setzt den Wert jedes Attributs, dessen Tag als Schlüssel übergeben ist.</summary>
        internal static void dtSetAttributes(this AttributeCollection _attCol, Transaction _tr, Dictionary<string, string> _Values)
        {
            foreach (ObjectId _oid in _attCol)
            {
                AttributeReference _att = (AttributeReference)_tr.GetObject(_oid, OpenMode.ForWrite);
                if (_Values.ContainsKey(_att.Tag))
                {
                    _att.TextString = _Values[_att.Tag];
                }
            }
        }

        /// <summary>
        /// Ein DBText je sichtbarem Attribut, mit dessen Wert, Position, Höhe, Drehung und Layer.
        /// Mit _Erase werden die Attribute gelöscht.
        /// </summary>
        internal static List<DBText> dtConvertToText(AttributeCollection _attCol, Transaction _tr, bool _Erase)
        {
            List<DBText> _rValue = new List<DBText>();
            foreach (ObjectId _oid in _attCol)
            {
                // Opened for write because, with _Erase, the attribute is erased within the same
                // loop.
                AttributeReference _att = (AttributeReference)_tr.GetObject(_oid, OpenMode.ForWrite);
                if (_att.Visible)
                {
                    DBText _text = new DBText();
                    _text.TextString = _att.TextString;
                    _text.Position = _att.Position;
                    _text.AlignmentPoint = _att.AlignmentPoint;
                    _text.Height = _att.Height;
                    _text.Rotation = _att.Rotation;
                    _text.Layer = _att.Layer;
                    _rValue.Add(_text);
                }
                // Erasing also covers invisible attributes, which produce no text.
                if (_Erase)
                {
                    _att.Erase(true);
                }
            }
            // The texts belong to no block table record and no transaction; nothing here adds them
            // to the drawing.
            return _rValue;
        }
    }
}
