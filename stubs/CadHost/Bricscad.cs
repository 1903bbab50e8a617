// Plain stand-in for the CAD host's .NET API (Bricscad.ApplicationServices, Bricscad.EditorInput):
// one active document, system variables, and an editor on standard input and output. It is no copy
// of the host and no CAD program; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Bricscad.ApplicationServices
{
    public static class Application
    {
        private static readonly DocumentCollection Documents = new DocumentCollection();
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get { return Documents; } }

        /// <summary>CTAB is the current layout of the active drawing; other variables keep what was set.</summary>
        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "CTAB", StringComparison.OrdinalIgnoreCase))
            {
                Database db = Documents.MdiActiveDocument.Database;
                return db.Layouts().First(l => l.BlockTableRecordId == db.CurrentSpaceId).LayoutName;
            }
            object value;
            if (!Variables.TryGetValue(name, out value)) throw new ArgumentException("unknown system variable " + name);
            return value;
        }

        /// <summary>Setting CTAB makes that layout current in the active drawing.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "CTAB", StringComparison.OrdinalIgnoreCase))
            {
                Database db = Documents.MdiActiveDocument.Database;
                Layout layout = db.Layouts().FirstOrDefault(l => string.Equals(l.LayoutName, (string)value, StringComparison.OrdinalIgnoreCase));
                if (layout == null) throw new ArgumentException("no layout " + value);
                db.CurrentSpaceId = layout.BlockTableRecordId;
                db.TileMode = layout.BlockTableRecordId == SymbolUtilityServices.GetBlockModelSpaceId(db);
                return;
            }
            Variables[name] = value;
        }

        public static void ShowAlertDialog(string message) { Console.WriteLine(message); }
    }

    public class DocumentCollection
    {
        private Document _active;
        /// <summary>The drawing the host has open; a default drawing made at first use.</summary>
        public Document MdiActiveDocument { get { return _active ?? (_active = new Document(new Database(true, false))); } }
    }

    public class Document
    {
        internal Document(Database database) { Database = database; Editor = new Bricscad.EditorInput.Editor(); }
        public Database Database { get; private set; }
        public Bricscad.EditorInput.Editor Editor { get; private set; }
    }
}

namespace Bricscad.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; private set; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        public Point3d Value { get; private set; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status) { Value = value; }
        public double Value { get; private set; }
    }

    public class JigPromptPointOptions
    {
        public JigPromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public class JigPromptAngleOptions
    {
        public JigPromptAngleOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    /// <summary>The jig's prompts: each answer is one line of standard input.</summary>
    public class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }

        /// <summary>Reads "x,y" or "x,y,z"; an empty line or the end of input cancels.</summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            double[] v = _editor.ReadNumbers(options.Message);
            if (v == null || v.Length < 2 || v.Length > 3) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
            return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v.Length == 3 ? v[2] : 0));
        }

        /// <summary>Reads an angle in degrees and gives it in radians; an empty line or the end of input cancels.</summary>
        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
        {
            double[] v = _editor.ReadNumbers(options.Message);
            if (v == null || v.Length != 1) return new PromptDoubleResult(PromptStatus.Cancel, 0);
            return new PromptDoubleResult(PromptStatus.OK, v[0] * Math.PI / 180);
        }
    }

    public abstract class Jig
    {
        internal abstract PromptResult Run(Editor editor);
    }

    /// <summary>A jig that moves one entity: Drag asks the sampler for input, then lets it update the entity.</summary>
    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; private set; }
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        protected internal abstract bool Update();

        internal override PromptResult Run(Editor editor)
        {
            if (Sampler(new JigPrompts(editor)) == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel);
            Update();
            return new PromptResult(PromptStatus.OK);
        }
    }

    /// <summary>The command line: messages go to standard output, answers come from standard input.</summary>
    public class Editor
    {
        public void WriteMessage(string message) { Console.Write(message); }

        public PromptResult Drag(Jig jig) { return jig.Run(this); }

        internal double[] ReadNumbers(string prompt)
        {
            Console.Write(prompt);
            string line = Console.In.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return null;
            try { return line.Split(',').Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray(); }
            catch (FormatException) { return null; }
        }
    }
}
