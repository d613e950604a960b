// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices and .Core), written from the plug-in's calls: one application, its documents, system variables and events.
//
// Members for the host (beyond the ordinary API):
//   Core.Application.DocumentManager.Open(path) -> Document   opens a drawing saved by Database.SaveAs, makes it active
//   Core.Application.DocumentManager.Add() -> Document         a new empty drawing, made active ("Drawing1.dwg"...)
//   Core.Application.DocumentManager.Add(path) -> Document     the same, named by path (Database.Filename stays "" until saved;
//                                                              Enter at the save-file prompt answers that path)
//   (MdiActiveDocument, when no document is open yet, creates one with Add())
//   Open/Add raise DocumentCreated then DocumentActivated themselves.
//   DocumentCollection.RaiseDocumentCreated/RaiseDocumentActivated/RaiseDocumentToBeDestroyed(Document)
//   Core.Application.RaiseIdle()
//   Document.PendingCommands : Queue<string>   what SendStringToExecute queued, for the host to run next
//   Document.RaiseCommandWillStart/RaiseCommandEnded/RaiseCommandCancelled/RaiseCommandFailed(string globalName)
//   Document.RaiseUnknownCommand(string globalName), RaiseLispWillStart(string firstLine), RaiseLispEnded()
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DwgVersion { Current }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class UnknownCommandEventArgs : EventArgs
    {
        public UnknownCommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void UnknownCommandEventHandler(object sender, UnknownCommandEventArgs e);

    public sealed class LispWillStartEventArgs : EventArgs
    {
        public LispWillStartEventArgs(string firstLine) { FirstLine = firstLine; }
        public string FirstLine { get; }
    }

    public delegate void LispWillStartEventHandler(object sender, LispWillStartEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public sealed class Document
    {
        internal Document(Database db, string name)
        {
            Database = db;
            _name = name;
            Editor = new Editor(this);
        }

        private readonly string _name;
        /// <summary>The path a new drawing was named by (DocumentCollection.Add(fileName)); a save prompt answered with Enter takes it.</summary>
        internal string? IntendedPath { get; init; }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => string.IsNullOrEmpty(Database.Filename) ? _name : Database.Filename;
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        /// <summary>Command strings queued by <see cref="SendStringToExecute"/>; the host runs them after the current command.</summary>
        public Queue<string> PendingCommands { get; } = new();

        public DocumentLock LockDocument() => new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => PendingCommands.Enqueue(command);

        public event CommandEventHandler? CommandWillStart;
        public event CommandEventHandler? CommandEnded;
        public event CommandEventHandler? CommandCancelled;
        public event CommandEventHandler? CommandFailed;
        public event UnknownCommandEventHandler? UnknownCommand;
        public event LispWillStartEventHandler? LispWillStart;
        public event EventHandler? LispEnded;

        public void RaiseCommandWillStart(string globalName) => CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
        public void RaiseCommandEnded(string globalName) => CommandEnded?.Invoke(this, new CommandEventArgs(globalName));
        public void RaiseCommandCancelled(string globalName) => CommandCancelled?.Invoke(this, new CommandEventArgs(globalName));
        public void RaiseCommandFailed(string globalName) => CommandFailed?.Invoke(this, new CommandEventArgs(globalName));
        public void RaiseUnknownCommand(string globalName) => UnknownCommand?.Invoke(this, new UnknownCommandEventArgs(globalName));
        public void RaiseLispWillStart(string firstLine) => LispWillStart?.Invoke(this, new LispWillStartEventArgs(firstLine));
        public void RaiseLispEnded() => LispEnded?.Invoke(this, EventArgs.Empty);
    }

    public sealed class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> _docs = new();
        private Document? _active;
        private int _untitled;

        internal DocumentCollection() { }

        public int Count => _docs.Count;

        public Document MdiActiveDocument
        {
            get => _active ?? Add();
            set
            {
                if (!_docs.Contains(value)) throw new ArgumentException("Not an open document.");
                _active = value;
                RaiseDocumentActivated(value);
            }
        }

        public event DocumentCollectionEventHandler? DocumentCreated;
        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

        /// <summary>A new empty drawing, made the active document.</summary>
        public Document Add() => Adopt(new Document(new Database(true, false), "Drawing" + ++_untitled + ".dwg"));

        /// <summary>A new unsaved drawing named by the path <paramref name="fileName"/>; Database.Filename stays "" until it is saved.</summary>
        public Document Add(string fileName) => Adopt(new Document(new Database(true, false), fileName) { IntendedPath = fileName });

        /// <summary>Opens a drawing saved by <see cref="Database.SaveAs"/> and makes it the active document.</summary>
        public Document Open(string fileName)
        {
            var db = new Database(false, false);
            db.ReadDrawingFile(fileName);
            return Adopt(new Document(db, Path.GetFileName(fileName)));
        }

        private Document Adopt(Document doc)
        {
            _docs.Add(doc);
            _active = doc;
            RaiseDocumentCreated(doc);
            RaiseDocumentActivated(doc);
            return doc;
        }

        public void RaiseDocumentCreated(Document doc) => DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        public void RaiseDocumentActivated(Document doc) => DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        public void RaiseDocumentToBeDestroyed(Document doc) => DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));

        public IEnumerator<Document> GetEnumerator() => _docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The same application as <see cref="Core.Application"/>.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SysVars = new(StringComparer.OrdinalIgnoreCase)
        {
            ["HIGHLIGHT"] = (short)1,
            ["BLOCKEDITOR"] = (short)0,
            ["REFEDITNAME"] = "",
            ["LOGFILEMODE"] = (short)0,
            ["LOGFILENAME"] = Path.Combine(Path.GetTempPath(), "autocad-standin.log"),
            ["CMDECHO"] = (short)1,
            ["FILEDIA"] = (short)1,
        };

        public static DocumentCollection DocumentManager { get; } = new();

        /// <summary>The value of a system variable; an unknown name fails as AutoCAD's eInvalidInput would.</summary>
        public static object GetSystemVariable(string name)
            => SysVars.TryGetValue(name, out var v) ? v : throw new ArgumentException("eInvalidInput: unknown system variable " + name);

        /// <summary>Sets a known system variable, keeping the stored value's type (e.g. short for integers).</summary>
        public static void SetSystemVariable(string name, object value)
        {
            if (!SysVars.TryGetValue(name, out var old)) throw new ArgumentException("eInvalidInput: unknown system variable " + name);
            SysVars[name] = value == null ? old : Convert.ChangeType(value, old.GetType(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Shows a WPF window modeless (it cannot run without a desktop).</summary>
        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();

        public static event EventHandler? Idle;

        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
