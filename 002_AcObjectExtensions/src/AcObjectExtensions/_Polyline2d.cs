namespace AcObjectExtensions
{
    using Teigha.DatabaseServices;

    /// <summary>Extensions für 2D-Polylinien.</summary>
    internal static class _Polyline2d
    {
        /// <summary>
        /// Die Fläche innerhalb der Polylinie als Region; eine offene Polylinie gilt dabei als
        /// geschlossen. Die Polylinie selbst bleibt unverändert.
        /// </summary>
        internal static Region dtConvertToRegion(this Polyline2d _Polyline)
        {
            Polyline2d _Closed = (Polyline2d)_Polyline.Clone();
            _Closed.Closed = true;
            DBObjectCollection _Curves = new DBObjectCollection();
            _Curves.Add(_Closed);
            return (Region)Region.CreateFromCurves(_Curves)[0];
        }
    }
}
