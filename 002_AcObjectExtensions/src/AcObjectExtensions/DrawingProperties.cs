/*
 * Writes one custom property into a drawing's summary info, and keeps an existing value unless
 * overwriting is asked for.
 */
namespace AcObjectExtensions
{
    using System.Collections;
    using Teigha.DatabaseServices;

    /// <summary>Benutzerdefinierte Zeichnungseigenschaften.</summary>
    internal static class DrawingProperties
    {
        /// <summary>Setzt eine benutzerdefinierte Eigenschaft; eine vorhandene nur mit _Overwrite.</summary>
        internal static void dtSetCostumProperties(Database _db, string _Name, string _Value, bool _Overwrite)
        {
            DatabaseSummaryInfoBuilder _builder = new DatabaseSummaryInfoBuilder(_db.SummaryInfo);
            IDictionary _custom = _builder.CustomPropertyTable;
            // Without _Overwrite an existing name is left alone; the indexer assignment below adds
            // a new name or replaces an existing one.
            if (_custom.Contains(_Name) && !_Overwrite) return;
            _custom[_Name] = _Value;
            // Changes to the builder's table reach the drawing only through this assignment back
            // to SummaryInfo.
            _db.SummaryInfo = _builder.ToDatabaseSummaryInfo();
        }
    }
}
