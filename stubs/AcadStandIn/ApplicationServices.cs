// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): the application, its documents,
// document locks, system variables and the lock-mode event. AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event EventHandler Idle;
        internal static void RaiseIdleForHost() => Idle?.Invoke(null, EventArgs.Empty);
        public static object GetSystemVariable(string name) => SystemVariables.Get(name);
        public static void SetSystemVariable(string name, object value) => SystemVariables.Set(name, value);
        /// <summary>A modal window has no console form: nothing is shown.</summary>
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => null;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => SystemVariables.Get(name);
        public static void SetSystemVariable(string name, object value) => SystemVariables.Set(name, value);
        /// <summary>A modal window has no console form: nothing is shown.</summary>
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => null;
        /// <summary>Partial menus are remembered by file name; there is no menu bar to show them.</summary>
        public static void LoadPartialMenu(string file)
        {
            if (!System.IO.File.Exists(file)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, file);
            LoadedMenus.Add(System.IO.Path.GetFullPath(file));
        }
        internal static readonly List<string> LoadedMenus = new List<string>();
    }

    /// <summary>The system-variable table: the values the code reads, and what SETVAR or the code sets.</summary>
    internal static class SystemVariables
    {
        static readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "FILEDIA", (short)0 }, { "PICKBOX", 0.5 }
        };
        internal static object Get(string name)
        {
            var db = Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (db != null && db.TryGetHeaderVar(name, out object v)) return v;
            return Vars.TryGetValue(name, out object o) ? o : null;
        }
        internal static void Set(string name, object value)
        {
            var db = Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (db != null && db.TrySetHeaderVar(name, value)) return;
            if (!Vars.ContainsKey(name)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown variable " + name);
            object old = Vars[name];
            Vars[name] = old is short ? Convert.ToInt16(value) : old is int ? Convert.ToInt32(value)
                       : old is double ? Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) : value;
        }
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> _docs = new List<Document>();
        public Document MdiActiveDocument { get; internal set; }
        public int Count => _docs.Count;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        internal void Add(Document d) { _docs.Add(d); MdiActiveDocument = d; }
        internal void Remove(Document d) { _docs.Remove(d); if (MdiActiveDocument == d) MdiActiveDocument = _docs.LastOrDefault(); }

        /// <summary>Raised by the host before a command; true when a handler vetoed it.</summary>
        internal bool RaiseLockModeChangedForHost(Document doc, string globalCommandName)
        {
            var e = new DocumentLockModeChangedEventArgs(doc, globalCommandName);
            DocumentLockModeChanged?.Invoke(this, e);
            return e.IsVetoed;
        }
        public IEnumerator<Document> GetEnumerator() => _docs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        public Document Document { get; }
        public string GlobalCommandName { get; }
        internal bool IsVetoed { get; private set; }
        internal DocumentLockModeChangedEventArgs(Document d, string cmd) { Document = d; GlobalCommandName = cmd; }
        public void Veto() => IsVetoed = true;
    }

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Disposing does nothing in this stub, unlike AutoCAD, where disposing the lock releases
        /// the document.
        /// </summary>
        public void Dispose() { }
    }

    public class Document
    {
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => Database.Filename.Length == 0 ? "Drawing1.dwg" : Database.Filename;
        internal readonly Queue<string> Pending = new Queue<string>();

        internal Document(Database db, Func<string> readLine, TextWriter output)
        {
            Database = db;
            Editor = new Editor(this, readLine, output);
        }
        /// <summary>
        /// The stub hands back a lock without locking anything; AutoCAD locks the document until
        /// that lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>The text runs after the current command, as if typed.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Pending.Enqueue(command);
    }
}
