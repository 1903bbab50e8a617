// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): layouts and page setups.
// It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    [Serializable]
    public struct CustomScale
    {
        private readonly double _numerator, _denominator;
        public CustomScale(double numerator, double denominator) { _numerator = numerator; _denominator = denominator; }
        public double Numerator { get { return _numerator; } }
        public double Denominator { get { return _denominator; } }
    }

    /// <summary>A layout: a named space (its block table record) in the layout dictionary.</summary>
    [Serializable]
    public class Layout : DBObject
    {
        public string LayoutName { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
    }

    public partial class Database
    {
        internal IEnumerable<Layout> Layouts()
        {
            return ((DBDictionary)LayoutDictionaryId._obj).Where(e => !e.Value.IsErased).Select(e => (Layout)e.Value._obj);
        }
    }

    /// <summary>
    /// A page setup. Its plot values are set through the PlotSettingsValidator; a new one has no
    /// device, medium, view or style sheet ("") and a custom scale of 1:1.
    /// </summary>
    [Serializable]
    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            PlotSettingsName = PlotConfigurationName = CanonicalMediaName = PlotViewName = CurrentStyleSheet = "";
            CustomPrintScale = new CustomScale(1, 1);
        }
        public string PlotSettingsName { get; set; }
        public string PlotConfigurationName { get; internal set; }
        public string CanonicalMediaName { get; internal set; }
        public string PlotViewName { get; internal set; }
        public string CurrentStyleSheet { get; internal set; }
        public Extents2d PlotPaperMargins { get; internal set; }
        public Point2d PlotPaperSize { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }
        public Extents2d PlotWindowArea { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; }
        public PlotRotation PlotRotation { get; internal set; }
        public PlotType PlotType { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; }
        public CustomScale CustomPrintScale { get; internal set; }

        /// <summary>Takes every plot value of the other page setup, its name included.</summary>
        public void CopyFrom(PlotSettings other)
        {
            PlotSettingsName = other.PlotSettingsName;
            PlotConfigurationName = other.PlotConfigurationName;
            CanonicalMediaName = other.CanonicalMediaName;
            PlotViewName = other.PlotViewName;
            CurrentStyleSheet = other.CurrentStyleSheet;
            PlotPaperMargins = other.PlotPaperMargins;
            PlotPaperSize = other.PlotPaperSize;
            PlotOrigin = other.PlotOrigin;
            PlotWindowArea = other.PlotWindowArea;
            PlotPaperUnits = other.PlotPaperUnits;
            PlotRotation = other.PlotRotation;
            PlotType = other.PlotType;
            StdScaleType = other.StdScaleType;
            CustomPrintScale = other.CustomPrintScale;
        }

        /// <summary>Stores the page setup in the drawing's plot settings dictionary under its name.</summary>
        public void AddToPlotSettingsDictionary(Database towhichDb)
        {
            ((DBDictionary)towhichDb.PlotSettingsDictionaryId._obj).SetAt(PlotSettingsName, this);
        }
    }
}
