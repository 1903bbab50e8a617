using System.Windows.Media;
using System.Drawing;

namespace csExtensions
{
    /// <summary>Extensions für Farben.</summary>
    public static class _Colors
    {
        #region --------- dtToMediaColor()

        /// <summary>Konvertiert ein System.Color aus der GDI in eine System.Media.Color aus der GUI.</summary>
        public static System.Windows.Media.Color dtToMediaColor(this System.Drawing.Color _col)
        {
            // Both types keep A, R, G and B as bytes, so each channel is copied unchanged.
            return System.Windows.Media.Color.FromArgb(_col.A, _col.R, _col.G, _col.B);
        }
        #endregion

        #region --------- dtToSystemColor()
        /// <summary>Konvertiert ein System.Media.Color aus der GUI in eine System.Color aus der GDI.</summary>
        public static System.Drawing.Color dtToSystemColor(this System.Windows.Media.Color _col)
        {
            return System.Drawing.Color.FromArgb(_col.A, _col.R, _col.G, _col.B);
        }
        #endregion


        /// <summary>
        /// Gives "#AARRGGBB" with alpha first. Opaque red becomes "#FFFF0000".
        /// </summary>
        public static string dtToRGBcolorString(this System.Drawing.Color _col)
        {

            string col = "#";
            col = col + _col.A.ToString("X2");
            col = col + _col.R.ToString("X2");
            col = col + _col.G.ToString("X2");
            col = col + _col.B.ToString("X2");

            return col;
        }

    }

}
