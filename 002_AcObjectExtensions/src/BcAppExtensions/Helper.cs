namespace BcAppExtensions
{
    using System.Collections.Generic;
    using Teigha.DatabaseServices;

    /// <summary>Abfragen an die Plotkonfiguration des Programms.</summary>
    internal static class Helper
    {
        /// <summary>Die Plotgeräte, die die Plotkonfiguration kennt.</summary>
        internal static List<string> GetPrinters()
        {
            return PlotSettingsValidator.Current.GetPlotDeviceList();
        }

        /// <summary>Die Plotstiltabellen, die die Plotkonfiguration kennt.</summary>
        internal static List<string> GetPlotStyleSheets()
        {
            return PlotSettingsValidator.Current.GetPlotStyleSheetList();
        }
    }
}
