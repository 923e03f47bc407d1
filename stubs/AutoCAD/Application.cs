/*
 * Stand-in for AutoCAD's application, document and editor services
 * (Autodesk.AutoCAD.ApplicationServices and EditorInput): one open document on a new in-memory
 * drawing, system variables with AutoCAD's defaults, and an editor whose prompts are answered by
 * lines read from standard input, as typed at AutoCAD's command line: a point as x,y,z, an entity
 * by its handle, a selection as handles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Application : Core.Application
    {
        Application() { }
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class DocumentCollection
    {
        internal DocumentCollection() { }
        public Document MdiActiveDocument { get; } = new Document();
    }

    public sealed class Document
    {
        internal Document()
        {
            Database = new Database(true, false);
            Editor = new Editor(this);
        }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => "Drawing1.dwg";
        public GraphicsSystem.Manager GraphicsManager { get; } = new GraphicsSystem.Manager();

        /// <summary>Runs nothing: the stand-in has no command line, so the string is echoed as typed there.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Editor.WriteMessage("\nCommand: " + command);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public partial class Application
    {
        protected Application() { }
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler Idle;

        static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "FILEDIA", (short)1 }, { "SAVETIME", (short)10 }, { "REFEDITNAME", "" }, { "BLOCKEDITOR", (short)0 }
        };

        public static object GetSystemVariable(string name) =>
            variables.TryGetValue(name, out object value) ? value : throw new Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name + ".");

        /// <summary>Keeps the type the variable already has, as AutoCAD converts the value it is given.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            object current = GetSystemVariable(name);
            variables[name] = Convert.ChangeType(value, current.GetType(), CultureInfo.InvariantCulture);
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Error = -5001, Cancel = -5002, None = 5000, OK = 5100 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public sealed class PromptEntityOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> allowed = new List<KeyValuePair<Type, bool>>();
        internal string reject = "\nInvalid selection.";
        public PromptEntityOptions(string message) { Message = message; }
        public string Message { get; }
        public void SetRejectMessage(string message) { reject = message; }
        public void AddAllowedClass(Type type, bool exactMatch) { allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch)); }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public bool AllowDuplicates { get; set; }
    }

    public sealed class Editor
    {
        readonly ApplicationServices.Document document;
        internal Editor(ApplicationServices.Document document) { this.document = document; }

        public Matrix3d CurrentUserCoordinateSystem { get; } = Matrix3d.Identity;

        public void WriteMessage(string message) { Console.Out.Write(message); Console.Out.Flush(); }

        /// <summary>Shows the prompt and reads one line; null when input has ended.</summary>
        string Ask(string prompt) { WriteMessage(prompt); return Console.In.ReadLine()?.Trim(); }

        public PromptPointResult GetPoint(string message)
        {
            for (;;)
            {
                string line = Ask(message);
                if (line == null) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (line.Length == 0) return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                double[] values = line.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN).ToArray();
                if ((values.Length == 2 || values.Length == 3) && !values.Any(double.IsNaN))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(values[0], values[1], values.Length == 3 ? values[2] : 0));
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        Entity ByHandle(string text)
        {
            try { return (Entity)document.Database.GetObjectId(false, new Handle(long.Parse(text, NumberStyles.HexNumber)), 0).Object; }
            catch (System.Exception) { return null; }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            for (;;)
            {
                string line = Ask(options.Message);
                if (line == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                if (line.Length == 0) return new PromptEntityResult(PromptStatus.None, ObjectId.Null);
                Entity entity = ByHandle(line);
                if (entity == null) WriteMessage("\nNothing selected.");
                else if (options.allowed.Count > 0 && !options.allowed.Any(a => a.Value ? entity.GetType() == a.Key : a.Key.IsInstanceOfType(entity))) WriteMessage(options.reject);
                else return new PromptEntityResult(PromptStatus.OK, entity.ObjectId);
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string line = Ask(options.MessageForAdding);
            if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            foreach (string text in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Entity entity = ByHandle(text);
                if (entity == null) WriteMessage("\n" + text + " was not found.");
                else if (options.AllowDuplicates || !ids.Contains(entity.ObjectId)) ids.Add(entity.ObjectId);
            }
            WriteMessage("\n" + ids.Count + " found");
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids.ToArray()));
        }

        /// <summary>The stand-in always looks at the drawing from the top, as a new drawing does.</summary>
        public ViewTableRecord GetCurrentView() => new ViewTableRecord();
        public void Regen() { }
    }
}
