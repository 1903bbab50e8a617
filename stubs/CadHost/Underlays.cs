// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): PDF, DWF and DGN underlays
// and raster images, each pointing at its definition. It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    public static class UnderlayDefinition
    {
        /// <summary>The key of the named objects dictionary entry that keeps definitions of that kind.</summary>
        public static string GetDictionaryKey(Type underlayDefinitionType)
        {
            if (underlayDefinitionType == typeof(PdfDefinition)) return "ACAD_PDFDEFINITIONS";
            if (underlayDefinitionType == typeof(DwfDefinition)) return "ACAD_DWFDEFINITIONS";
            if (underlayDefinitionType == typeof(DgnDefinition)) return "ACAD_DGNDEFINITIONS";
            throw new ArgumentException("no underlay definition type: " + underlayDefinitionType);
        }
    }

    [Serializable] public class PdfDefinition : DBObject { }
    [Serializable] public class DwfDefinition : DBObject { }
    [Serializable] public class DgnDefinition : DBObject { }
    [Serializable] public class RasterImageDef : DBObject { }

    [Serializable]
    public abstract class UnderlayReference : Entity
    {
        public ObjectId DefinitionId { get; set; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d transform) { Position = Position.TransformBy(transform); }
    }
    [Serializable] public class PdfReference : UnderlayReference { }
    [Serializable] public class DwfReference : UnderlayReference { }
    [Serializable] public class DgnReference : UnderlayReference { }

    [Serializable]
    public class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d transform) { Position = Position.TransformBy(transform); }
    }
}
