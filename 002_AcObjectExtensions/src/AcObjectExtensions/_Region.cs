namespace AcObjectExtensions
{
    using Teigha.DatabaseServices;

    /// <summary>Extensions für Regionen.</summary>
    internal static class _Region
    {
        /// <summary>
        /// Je Randschleife der Region eine geschlossene Polyline2d. Die Region wird dazu in ihre
        /// Randkurven zerlegt, die wieder zu Polylinien verbunden werden; keine davon liegt in
        /// einer Datenbank.
        /// </summary>
        internal static DBObjectCollection dtConvertToPolylines(this Region _Region)
        {
            DBObjectCollection _Curves = new DBObjectCollection();
            _Region.Explode(_Curves);
            return _Curves.dtJoinToPolyLine();
        }
    }
}
