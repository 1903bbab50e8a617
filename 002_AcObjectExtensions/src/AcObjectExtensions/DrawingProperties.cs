namespace AcObjectExtensions
{
    using System;
    using Teigha.DatabaseServices;

    /// <summary>Benutzerdefinierte Zeichnungseigenschaften.</summary>
    internal static class DrawingProperties
    {
        // TODO(issue 6)
        /// <summary>Setzt eine benutzerdefinierte Eigenschaft; eine vorhandene nur mit _Overwrite.</summary>
        internal static void dtSetCostumProperties(Database _db, string _Name, string _Value, bool _Overwrite)
        {
            throw new NotImplementedException();
        }
    }
}
