namespace AcObjectExtensions
{
    using System.Collections.Generic;
    using Teigha.DatabaseServices;

    /// <summary>Extensions für die Layertabelle. Layer aus Xrefs tragen ein "|" im Namen ("XREF|LAYER").</summary>
    internal static class _LayerTable
    {
        /// <summary>ObjectId des Layers; ObjectId.Null, wenn er fehlt.</summary>
        internal static ObjectId dtGetLayerTableRecordId(this LayerTable _lt, Transaction _tr, string _Name)
        {
            try
            {
                return _lt[_Name];
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>Name → ObjectId aller Layer.</summary>
        internal static Dictionary<string, ObjectId> dtGetLayerTableRecord(this LayerTable _lt, Transaction _tr)
        {
            return _lt.dtGetLayerTableRecord(_tr, true, false);
        }

        /// <summary>Name → ObjectId der Layer, mit _OhneXRefLayer ohne die Layer der Xrefs.</summary>
        internal static Dictionary<string, ObjectId> dtGetLayerTableRecord(this LayerTable _lt, Transaction _tr, bool _OhneXRefLayer)
        {
            return _lt.dtGetLayerTableRecord(_tr, !_OhneXRefLayer, false);
        }

        /// <summary>Name → ObjectId der Layer: mit oder ohne die Layer der Xrefs, oder nur diese.</summary>
        internal static Dictionary<string, ObjectId> dtGetLayerTableRecord(this LayerTable _lt, Transaction _tr, bool _IncludeXRefLayers, bool _OnlyXRefLayers)
        {
            Dictionary<string, ObjectId> _rValue = new Dictionary<string, ObjectId>();
            foreach (ObjectId _oid in _lt)
            {
                LayerTableRecord _ltr = (LayerTableRecord)_tr.GetObject(_oid, OpenMode.ForRead);
                bool _isXRefLayer = _ltr.Name.Contains("|");
                if (_OnlyXRefLayers ? _isXRefLayer : (_IncludeXRefLayers || !_isXRefLayer))
                {
                    _rValue.Add(_ltr.Name, _oid);
                }
                _ltr.Close();
            }
            return _rValue;
        }
    }
}
