namespace AcObjectExtensions
{
    using System.Collections.Generic;
    using Teigha.DatabaseServices;

    /// <summary>Extensions für die Blocktabelle.</summary>
    internal static class _BlockTable
    {
        /// <summary>Die BlockTableRecords der angehängten Zeichnungen (Xrefs).</summary>
        internal static ObjectIdCollection dtGetXrefs(this BlockTable _bt, Transaction _tr)
        {
            return _bt.dtGetRecords(_tr, _btr => _btr.IsFromExternalReference || _btr.IsFromOverlayReference);
        }

        /// <summary>Die BlockTableRecords der Layouts (Modell- und Papierbereiche).</summary>
        internal static ObjectIdCollection dtGetLayouts(this BlockTable _bt, Transaction _tr)
        {
            return _bt.dtGetRecords(_tr, _btr => _btr.IsLayout);
        }

        /// <summary>
        /// Die BlockTableRecords der Zeichnung. Mit _IncludeAnonym alle, auch Layoutblöcke und
        /// anonyme Blöcke, sonst nur die benannten Blöcke.
        /// </summary>
        internal static ObjectIdCollection dtGetBlocks(this BlockTable _bt, Transaction _tr, bool _IncludeAnonym)
        {
            return _bt.dtGetRecords(_tr, _btr => _IncludeAnonym || !(_btr.IsAnonymous || _btr.IsLayout));
        }

        /// <summary>Die Namen der Blöcke, wie dtGetBlocks sie findet.</summary>
        internal static List<string> dtGetBlockNames(this BlockTable _bt, Transaction _tr, bool _IncludeAnonym)
        {
            List<string> _rValue = new List<string>();
            foreach (ObjectId _oid in _bt.dtGetBlocks(_tr, _IncludeAnonym))
            {
                BlockTableRecord _btr = (BlockTableRecord)_tr.GetObject(_oid, OpenMode.ForRead);
                _rValue.Add(_btr.Name);
                _btr.Close();
            }
            return _rValue;
        }

        private static ObjectIdCollection dtGetRecords(this BlockTable _bt, Transaction _tr, System.Func<BlockTableRecord, bool> _Filter)
        {
            ObjectIdCollection _rValue = new ObjectIdCollection();
            foreach (ObjectId _oid in _bt)
            {
                BlockTableRecord _btr = (BlockTableRecord)_tr.GetObject(_oid, OpenMode.ForRead);
                if (_Filter(_btr))
                {
                    _rValue.Add(_oid);
                }
                _btr.Close();
            }
            return _rValue;
        }
    }
}
