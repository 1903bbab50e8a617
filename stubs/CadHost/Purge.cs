// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): purge, linetype files,
// file search and custom drawing properties. It is no copy of the host; see README.
// TODO(issue 6): all of it.
using System;

namespace Teigha.DatabaseServices
{
    public class HostApplicationServices
    {
        private static readonly HostApplicationServices Instance = new HostApplicationServices();
        public static HostApplicationServices Current { get { return Instance; } }
        public string FindFile(string fileName, Database database, FindFileHint hint) { throw new NotImplementedException(); }
    }

    public partial class Database
    {
        public void Purge(ObjectIdCollection ids) { throw new NotImplementedException(); }
        public void LoadLineTypeFile(string lineTypeName, string fileName) { throw new NotImplementedException(); }
    }
}
