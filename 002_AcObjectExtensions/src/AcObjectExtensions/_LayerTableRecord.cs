namespace AcObjectExtensions
{
    using Teigha.DatabaseServices;

    /// <summary>Extensions für einen Layer.</summary>
    internal static class _LayerTableRecord
    {
        /// <summary>Die Entities aus _EntityIds, die auf diesem Layer liegen, kommen auf den Layer _ToLayerName.</summary>
        internal static void dtLayerMergeTo(this LayerTableRecord _ltr, Transaction _tr, string _ToLayerName, ObjectIdCollection _EntityIds)
        {
            _ltr.dtLayerMergeTo(_tr, _Database.dtGetLayerTableRecordId(_ltr.Database, _tr, _ToLayerName), _EntityIds);
        }

        /// <summary>Die Entities aus _EntityIds, die auf diesem Layer liegen, kommen auf den Layer _ToLayerId.</summary>
        internal static void dtLayerMergeTo(this LayerTableRecord _ltr, Transaction _tr, ObjectId _ToLayerId, ObjectIdCollection _EntityIds)
        {
            foreach (ObjectId _oid in _EntityIds)
            {
                Entity _ent = _tr.GetObject(_oid, OpenMode.ForRead) as Entity;
                if (_ent != null && _ent.LayerId == _ltr.ObjectId)
                {
                    _ent.UpgradeOpen();
                    _ent.LayerId = _ToLayerId;
                }
            }
        }
    }
}
