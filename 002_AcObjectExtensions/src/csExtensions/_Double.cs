using System;

namespace csExtensions
{
    /// <summary>Extensions für Zahlen.</summary>
    public static class _Double
    {
        /// <summary>True, wenn die beiden Werte um höchstens _Fuzzy voneinander abweichen.</summary>
        public static bool dtEqual(double _a, double _b, double _Fuzzy)
        {
            return Math.Abs(_a - _b) <= _Fuzzy;
        }
    }
}
