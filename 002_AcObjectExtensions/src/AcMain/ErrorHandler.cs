using System;

namespace AcMain
{
    /// <summary>Fehlerausgabe der Befehle.</summary>
    internal static class ErrorHandler
    {
        /// <summary>Schreibt die Fehlermeldung in die Befehlszeile des aktiven Dokuments.</summary>
        internal static void PrintError(Exception _ex)
        {
            Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + _ex.Message);
        }
    }
}
