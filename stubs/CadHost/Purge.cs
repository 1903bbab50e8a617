// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): purge, linetype files,
// file search and custom drawing properties. It is no copy of the host; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public class HostApplicationServices
    {
        private static readonly HostApplicationServices Instance = new HostApplicationServices();
        public static HostApplicationServices Current { get { return Instance; } }

        /// <summary>The full path of the file, found as given or in the current folder; throws when it is in neither.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            foreach (string path in new[] { fileName, Path.GetFileName(fileName ?? "") })
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) return Path.GetFullPath(path);
            throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
        }
    }

    public partial class Database
    {
        private static readonly string[] DefaultRecordNames = { "0", "ByLayer", "ByBlock", "Continuous", "Standard", "ACAD" };

        /// <summary>
        /// Leaves in ids only the records that nothing uses: no live object (one neither erased
        /// nor owned, at any level, by an erased object) names them, and they are no default.
        /// </summary>
        public void Purge(ObjectIdCollection ids)
        {
            HashSet<ObjectId> used = new HashSet<ObjectId> { Clayer };
            foreach (DBObject o in LiveObjects.Where(IsLive))
            {
                Entity e = o as Entity;
                if (e != null)
                {
                    used.Add(FindRecord(LayerTableId, e._layer));
                    used.Add(FindRecord(LinetypeTableId, e._linetype));
                }
                if (o is DBText) used.Add(((DBText)o).TextStyleId);
                if (o is BlockReference) used.Add(((BlockReference)o).BlockTableRecord);
                if (o is LayerTableRecord) used.Add(((LayerTableRecord)o).LinetypeObjectId);
                foreach (string app in o.XDataAppNames) used.Add(FindRecord(RegAppTableId, app));
            }
            foreach (ObjectId id in ids.ToList())
            {
                SymbolTableRecord r = id._obj as SymbolTableRecord;
                bool isDefault = r == null || DefaultRecordNames.Contains(r.Name, StringComparer.OrdinalIgnoreCase)
                    || (r is BlockTableRecord && ((BlockTableRecord)r).IsLayout);
                if (isDefault || used.Contains(id)) ids.Remove(id);
            }
        }

        private static bool IsLive(DBObject o)
        {
            for (; o != null; o = o._owner._obj)
                if (o._erased) return false;
            return true;
        }

        /// <summary>Adds the linetype from a .lin file: its line "*NAME,description" and the pattern line after it.</summary>
        public void LoadLineTypeFile(string lineTypeName, string fileName)
        {
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i + 1 < lines.Length; i++)
            {
                string[] header = lines[i].Trim().Split(new[] { ',' }, 2);
                if (!header[0].StartsWith("*") || !string.Equals(header[0].Substring(1), lineTypeName, StringComparison.OrdinalIgnoreCase)) continue;
                if (lines[i + 1].Trim().Length == 0) break;
                Table(LinetypeTableId).Add(new LinetypeTableRecord { Name = header[0].Substring(1), AsciiDescription = header.Length > 1 ? header[1] : "" });
                return;
            }
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "no linetype " + lineTypeName + " in " + fileName);
        }

        private DatabaseSummaryInfo _summaryInfo = new DatabaseSummaryInfo(new Dictionary<string, string>());

        /// <summary>The drawing properties; set a new one made by a DatabaseSummaryInfoBuilder.</summary>
        public DatabaseSummaryInfo SummaryInfo { get { return _summaryInfo; } set { _summaryInfo = value; } }
    }

    /// <summary>The drawing properties, fixed once made; here only the custom ones.</summary>
    [Serializable]
    public sealed class DatabaseSummaryInfo
    {
        internal readonly Dictionary<string, string> _custom;
        internal DatabaseSummaryInfo(Dictionary<string, string> custom) { _custom = custom; }
    }

    /// <summary>Changes a copy of drawing properties and makes new ones from it.</summary>
    public class DatabaseSummaryInfoBuilder
    {
        private readonly Dictionary<string, string> _custom;
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo summaryInfo) { _custom = new Dictionary<string, string>(summaryInfo._custom); }

        /// <summary>Name → value of the custom properties.</summary>
        public IDictionary CustomPropertyTable { get { return _custom; } }

        public DatabaseSummaryInfo ToDatabaseSummaryInfo() { return new DatabaseSummaryInfo(new Dictionary<string, string>(_custom)); }
    }
}
