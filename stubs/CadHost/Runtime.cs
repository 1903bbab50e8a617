// Plain stand-in for the CAD host's .NET API (Teigha.Runtime). It is no copy of the host; see README.
using System;
using System.Collections.Generic;

namespace Teigha.Runtime
{
    [Serializable]
    public class RXObject : IDisposable
    {
        /// <summary>Drawing objects are not destroyed by Dispose; they stay in their database.</summary>
        public virtual void Dispose() { }

        public virtual object Clone() { return MemberwiseClone(); }

        public RXClass GetRXClass() { return GetClass(GetType()); }

        public static RXClass GetClass(Type type) { return new RXClass(type); }
    }

    /// <summary>Class description; the DXF name is the one the drawing format uses for the class.</summary>
    public class RXClass
    {
        private static readonly Dictionary<string, string> DxfNames = new Dictionary<string, string>
        {
            { "DBText", "TEXT" }, { "AttributeDefinition", "ATTDEF" }, { "AttributeReference", "ATTRIB" },
            { "BlockReference", "INSERT" }, { "DBPoint", "POINT" }, { "Polyline2d", "POLYLINE" },
            { "RasterImage", "IMAGE" }, { "PdfReference", "PDFUNDERLAY" }, { "DwfReference", "DWFUNDERLAY" },
            { "DgnReference", "DGNUNDERLAY" },
        };
        private readonly Type _type;
        internal RXClass(Type type) { _type = type; }
        public string DxfName
        {
            get
            {
                string name;
                return DxfNames.TryGetValue(_type.Name, out name) ? name : _type.Name.ToUpperInvariant();
            }
        }
    }

    public enum ErrorStatus
    {
        OK = 0,
        InvalidInput = 3,
        NotImplementedYet = 4,
        KeyNotFound = 6,
        InvalidExtents = 22,
        NullObjectId = 81,
        WasErased = 83,
        AlreadyInDb = 100,
        NotInDatabase = 102,
        DuplicateRecordName = 124,
        InvalidSymbolTableName = 168,
        FileNotFound = 174,
        BadDwgFile = 180,
        DegenerateGeometry = 200,
        InvalidDwgVersion = 301,
        OnLockedLayer,
    }

    [Serializable]
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : this(errorStatus, errorStatus.ToString()) { }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; private set; }
    }

    /// <summary>Progress display; it writes its progress to standard output.</summary>
    public class ProgressMeter
    {
        private int _limit, _done;
        public void SetLimit(int max) { _limit = max; }
        public void Start(string displayString) { _done = 0; Console.WriteLine(displayString); }
        public void MeterProgress() { _done++; }
        public void Stop() { Console.WriteLine(_done + "/" + _limit); }
    }
}
