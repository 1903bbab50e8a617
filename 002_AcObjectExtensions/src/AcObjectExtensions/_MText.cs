namespace AcObjectExtensions
{
    using System;
    using Teigha.DatabaseServices;


    internal static class _MText
    {
        /// <summary>
        /// Get Text with '\\P format for Newline and no {tags}
        /// </summary>
        /// <param name="_IncludeLineBreak">Fügt '\\P' am Ende der Zeile ein</param>
        internal static string dtGetTextSting(this MText _mText, bool _IncludeLineBreak)
        {
            string _rValue = "";

            // Carriage returns are dropped first, so "\r\n" and bare "\n" both split into the same
            // lines.
            string _TextContents = _mText.Text.Replace("\r", "");

            string[] _Zeilen = _TextContents.Split(new char[] { '\n' });

            bool _firstLine = true;
            foreach (string _zeile in _Zeilen)
            {
                // neue Zeile
                _rValue += (_firstLine ? "" : _IncludeLineBreak ? "\\P" : "") + _zeile.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

                _firstLine = false;
            }

            return _rValue;
        }


        /// <summary>
        /// Entfernt schriftlichen Formatierungen aus dem String
        /// </summary>
        internal static void dtRemoveFormats(this MText _mText, bool _IncludeBackground)
        {
            // The plain text is rebuilt with "\\P" line breaks, so inline format codes are gone
            // and the line breaks are kept.
            _mText.Contents = _mText.dtGetTextSting(true);

            // Background nur auf Wunsch entfernen
            if (_IncludeBackground) _mText.dtRemoveBackground();
        }

        /// <summary>
        /// Entfernt schriftlichen Hintergrund 
        /// </summary>
        internal static void dtRemoveBackground(this MText _mText)
        {
            _mText.BackgroundFill = false;
        }
    }
}
