// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): the plot settings validator
// with a fixed configuration of its own. It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    /// <summary>
    /// Checks and stores plot values. It knows a fixed set of plot devices (each with its media,
    /// paper sizes and margins in millimetres) and plot style sheets; names are found without
    /// regard to case.
    /// </summary>
    public class PlotSettingsValidator
    {
        private class Medium
        {
            internal string Name;
            internal Point2d Size;
            internal Extents2d Margins;
            internal Medium(string name, double width, double height, double margin)
            {
                Name = name;
                Size = new Point2d(width, height);
                Margins = new Extents2d(margin, margin, margin, margin);
            }
        }

        private static readonly Dictionary<string, Medium[]> Devices = new Dictionary<string, Medium[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "PDF Writer.pc3", new[] { new Medium("A4", 210, 297, 0), new Medium("A3", 297, 420, 0) } },
            { "Office Printer.pc3", new[] { new Medium("A4", 210, 297, 5), new Medium("Letter", 215.9, 279.4, 6.35) } },
            { "Large Plotter.pc3", new[] { new Medium("A1", 594, 841, 10), new Medium("A0", 841, 1189, 10) } },
        };
        private static readonly string[] StyleSheets = { "Monochrome.ctb", "Grayscale.ctb", "Standard.stb" };

        private static readonly PlotSettingsValidator Instance = new PlotSettingsValidator();
        public static PlotSettingsValidator Current { get { return Instance; } }

        public List<string> GetPlotDeviceList() { return Devices.Keys.ToList(); }
        public List<string> GetPlotStyleSheetList() { return StyleSheets.ToList(); }

        /// <summary>Sets device and medium, and with them the medium's paper size and margins.</summary>
        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            Medium[] media;
            if (plotDeviceName == null || !Devices.TryGetValue(plotDeviceName, out media))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown plot device: " + plotDeviceName);
            Medium medium = media.FirstOrDefault(m => string.Equals(m.Name, mediaName, StringComparison.OrdinalIgnoreCase));
            if (medium == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown medium: " + mediaName);
            plotSet.PlotConfigurationName = Devices.Keys.First(k => string.Equals(k, plotDeviceName, StringComparison.OrdinalIgnoreCase));
            plotSet.CanonicalMediaName = medium.Name;
            plotSet.PlotPaperSize = medium.Size;
            plotSet.PlotPaperMargins = medium.Margins;
        }

        /// <summary>
        /// "" clears the view. Another name must be in the view table of the page setup's drawing;
        /// a page setup not yet in a drawing takes any name.
        /// </summary>
        public void SetPlotViewName(PlotSettings plotSet, string viewName)
        {
            Database db = plotSet.Database;
            if (viewName == null || viewName != "" && db != null && db.FindRecord(db.ViewTableId, viewName).IsNull)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown view: " + viewName);
            plotSet.PlotViewName = viewName;
        }

        /// <summary>"" clears the style sheet; another name must be one of the known style sheets.</summary>
        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName)
        {
            string sheet = styleSheetName == "" ? "" : StyleSheets.FirstOrDefault(s => string.Equals(s, styleSheetName, StringComparison.OrdinalIgnoreCase));
            if (sheet == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown plot style sheet: " + styleSheetName);
            plotSet.CurrentStyleSheet = sheet;
        }

        public void SetPlotOrigin(PlotSettings plotSet, Point2d origin) { plotSet.PlotOrigin = origin; }
        public void SetPlotWindowArea(PlotSettings plotSet, Extents2d window) { plotSet.PlotWindowArea = window; }
        public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) { plotSet.PlotPaperUnits = units; }
        public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotationType) { plotSet.PlotRotation = rotationType; }
        public void SetPlotType(PlotSettings plotSet, PlotType plotAreaType) { plotSet.PlotType = plotAreaType; }
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) { plotSet.StdScaleType = scaleType; }
        public void SetCustomPrintScale(PlotSettings plotSet, CustomScale scale) { plotSet.CustomPrintScale = scale; }

        /// <summary>The configuration is fixed, so there is nothing to reload.</summary>
        public void RefreshLists(PlotSettings plotSet) { }
    }
}
