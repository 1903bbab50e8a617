/*
 * Lists the layouts of a drawing by walking the layout dictionary, either as the ids of the Layout
 * objects or, when asked, as the ids of the block table records that hold each layout's entities.
 */
namespace AcObjectExtensions
{
    using System.Collections.Generic;
    using Teigha.DatabaseServices;

    /// <summary>Extensions für Layouts.</summary>
    internal static class _Layout
    {
        /// <summary>Alle Layouts der Zeichnung, mit _AsBlockTableRecordIds als ObjectIds ihrer BlockTableRecords.</summary>
        internal static List<ObjectId> dtGetLayouts(Database _db, Transaction _tr, bool _AsBlockTableRecordIds)
        {
            List<ObjectId> _rValue = new List<ObjectId>();
            DBDictionary _layouts = (DBDictionary)_tr.GetObject(_db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry _entry in _layouts)
            {
                if (_AsBlockTableRecordIds)
                {
                    // Only this branch opens the Layout, because the dictionary entry already
                    // holds the Layout's own id.
                    Layout _layout = (Layout)_tr.GetObject(_entry.Value, OpenMode.ForRead);
                    _rValue.Add(_layout.BlockTableRecordId);
                    _layout.Close();
                }
                else
                {
                    _rValue.Add(_entry.Value);
                }
            }
            _layouts.Close();
            return _rValue;
        }
    }
}
