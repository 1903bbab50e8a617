using System.Collections.Generic;

namespace csExtensions
{
    /// <summary>Extensions für Zeichenketten.</summary>
    public static class _String
    {
        /// <summary>Verbindet die Namen mit Kommas zu einem Suchmuster, z.B. "A,B".</summary>
        public static string dtToWcmatchString(List<string> _Strings)
        {
            return string.Join(",", _Strings);
        }

        /// <summary>Gibt eine neue Liste mit den Einträgen in Großbuchstaben zurück.</summary>
        public static List<string> dtToUpper(List<string> _Strings)
        {
            return _Strings.ConvertAll(_s => _s.ToUpper());
        }
    }
}
