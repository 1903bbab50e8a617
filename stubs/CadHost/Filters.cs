// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices.Filters): spatial clip
// filters of block references. It is no copy of the host; see README.
// TODO(issue 3): the clip test.
using System;
using Teigha.Geometry;

namespace Teigha.DatabaseServices.Filters
{
    [Serializable]
    public class SpatialFilterDefinition
    {
        private readonly Point2dCollection _points;
        public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
        {
            _points = points;
        }
        public Point2dCollection GetPoints() { return _points; }
    }

    [Serializable]
    public class SpatialFilter : DBObject
    {
        public SpatialFilterDefinition Definition { get; set; }
        public bool ClipVolumeIntersectsExtents(Extents3d extents) { throw new NotImplementedException(); }
    }
}
