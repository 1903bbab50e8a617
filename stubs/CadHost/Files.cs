// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): drawing files, copies between
// drawings and attached drawings (xrefs). Files are written in the stand-in's own format, no DWG.
// It is no copy of the host; see README.
// TODO(issue 5): all of it.
using System;
using System.IO;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    [Serializable]
    public class IdMapping : RXObject { }

    public class GraphNode
    {
        public int NumOut { get { throw new NotImplementedException(); } }
        public GraphNode Out(int index) { throw new NotImplementedException(); }
    }
    public class XrefGraphNode : GraphNode
    {
        public ObjectId BlockTableRecordId { get; internal set; }
    }
    public class XrefGraph
    {
        public GraphNode RootNode { get; internal set; }
    }

    public partial class Database
    {
        public void SaveAs(string fileName, DwgVersion version) { throw new NotImplementedException(); }
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password) { throw new NotImplementedException(); }
        public void CloseInput(bool closeFile) { }
        public Database Wblock(ObjectIdCollection identifiers, Point3d basePoint) { throw new NotImplementedException(); }
        public Database Wblock(ObjectId blockId) { throw new NotImplementedException(); }
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase) { throw new NotImplementedException(); }
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) { throw new NotImplementedException(); }
        public ObjectId AttachXref(string fileName, string blockName) { throw new NotImplementedException(); }
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts) { throw new NotImplementedException(); }
        public void DetachXref(ObjectId xrefId) { throw new NotImplementedException(); }
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly) { throw new NotImplementedException(); }
        public void ReloadXrefs(ObjectIdCollection xrefIds) { throw new NotImplementedException(); }
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind) { throw new NotImplementedException(); }
    }

    public partial class BlockTableRecord
    {
        public bool IsFromExternalReference { get { return false; } }
        public bool IsFromOverlayReference { get { return false; } }
    }
}
