// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): the plot settings validator
// with a fixed configuration of its own. It is no copy of the host; see README.
// TODO(issue 7): devices, media, style sheets and checks.
using System;
using System.Collections.Generic;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    public class PlotSettingsValidator
    {
        private static readonly PlotSettingsValidator Instance = new PlotSettingsValidator();
        public static PlotSettingsValidator Current { get { return Instance; } }
        public List<string> GetPlotDeviceList() { throw new NotImplementedException(); }
        public List<string> GetPlotStyleSheetList() { throw new NotImplementedException(); }
        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName) { throw new NotImplementedException(); }
        public void SetPlotViewName(PlotSettings plotSet, string viewName) { throw new NotImplementedException(); }
        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName) { throw new NotImplementedException(); }
        public void SetPlotOrigin(PlotSettings plotSet, Point2d origin) { plotSet.PlotOrigin = origin; }
        public void SetPlotWindowArea(PlotSettings plotSet, Extents2d window) { plotSet.PlotWindowArea = window; }
        public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) { plotSet.PlotPaperUnits = units; }
        public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotationType) { plotSet.PlotRotation = rotationType; }
        public void SetPlotType(PlotSettings plotSet, PlotType plotAreaType) { plotSet.PlotType = plotAreaType; }
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) { plotSet.StdScaleType = scaleType; }
        public void SetCustomPrintScale(PlotSettings plotSet, CustomScale scale) { plotSet.CustomPrintScale = scale; }
        public void RefreshLists(PlotSettings plotSet) { }
    }
}
