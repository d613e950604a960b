// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput), written from the plug-in's calls: prompts answered from the host's script, messages to standard output.
//
// Members for the host (beyond the ordinary API):
//   Editor.ScriptLines : Func<string?>?   source of prompt answers, one line each; null (or a null line) = end of input -> Cancel.
//     "x,y[,z]" (or "@dx,dy[,dz]" from the base point) -> point; a word -> keyword / string; "" -> Enter; "*cancel*" -> Cancel.
//     Selections: "all" = every entity of model space, hex handles separated by spaces/commas = those; "" -> None.
//   Editor.WriteMessage -> Console.Out; each prompt and its answer are echoed there too.
//   GetFileNameForOpen/ForSave: a path answers (relative to InitialDirectory); "" cancels, except at a save prompt of a
//     drawing made by DocumentCollection.Add(path) and not saved yet, where it answers that path.
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, None, Keyword, Cancel, Error, Other }

    public sealed class KeywordCollection : IEnumerable<string>
    {
        private readonly List<string> _words = new();
        public string Default { get; set; } = "";
        public int Count => _words.Count;
        public void Add(string globalName) => _words.Add(globalName);

        /// <summary>The keyword <paramref name="input"/> names: exact match, else the only one it starts (case-insensitive).</summary>
        internal string? Match(string input)
        {
            var exact = _words.FirstOrDefault(w => string.Equals(w, input, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var pre = _words.Where(w => w.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return pre.Count == 1 ? pre[0] : null;
        }

        public IEnumerator<string> GetEnumerator() => _words.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Imitates the AutoCAD prompt API with no user present. Each Get method pulls one answer at a
    /// time from ScriptLines through Ask, which turns the end of input or a cancel word into null.
    /// The method then parses that line into a point, keyword, string, file name or list of
    /// handles, and asks again on input it cannot use.
    /// </summary>
    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new();
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public abstract class PromptFileOptions : PromptOptions
    {
        protected PromptFileOptions(string message) : base(message) { }
        public string DialogCaption { get; set; } = "";
        public string Filter { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public string InitialFileName { get; set; } = "";
    }

    public sealed class PromptOpenFileOptions : PromptFileOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }
    }

    public sealed class PromptSaveFileOptions : PromptFileOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects:";
        public bool AllowDuplicates { get; set; }
        public bool SingleOnly { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = "") { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default, string keyword = "") : base(status, keyword) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string fileName = "") : base(status, fileName) { }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToArray(); }
        public int Count => _ids.Length;
        public SelectedObject this[int index] => new(_ids[index]);
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet? value) { Status = status; Value = value!; }
        public PromptStatus Status { get; }
        /// <summary>The selection when Status is OK, else null.</summary>
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        private readonly Document _doc;
        private ObjectId[] _implied = Array.Empty<ObjectId>();

        internal Editor(Document doc) { _doc = doc; }

        /// <summary>Answers to prompts, one line per call; set by the host. Null, or a null line, means the input has ended.</summary>
        public static Func<string?>? ScriptLines { get; set; }

        /// <summary>No user coordinate system is kept here: points are typed in world coordinates.</summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public void WriteMessage(string message) => Console.Out.Write(message);
        public void WriteMessage(string format, params object[] args) => Console.Out.Write(string.Format(CultureInfo.InvariantCulture, format, args));

        /// <summary>Echoes the prompt, reads one answer; null = cancelled or end of input.</summary>
        private static string? Ask(string prompt)
        {
            Console.Out.Write("\n" + prompt.TrimStart('\n') + " ");
            var line = ScriptLines?.Invoke();
            Console.Out.WriteLine(line ?? "*Cancel*");
            if (line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase)) return null;
            return line.Trim();
        }

        private static string WithKeywords(PromptOptions o)
            => o.Keywords.Count > 0 && !o.Message.Contains('[') ? o.Message.TrimEnd(' ', ':') + " [" + string.Join("/", o.Keywords) + "]:" : o.Message;

        private static bool TryPoint(string s, PromptPointOptions? o, out Point3d p)
        {
            p = default;
            bool rel = s.StartsWith('@');
            var parts = (rel ? s[1..] : s).Split(',');
            if (parts.Length is < 2 or > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            // A leading @ counts from BasePoint only when UseBasePoint is set; otherwise the
            // offset is taken as an absolute point. AutoCAD measures @ input from the last point
            // entered.
            if (rel && o is { UseBasePoint: true }) p = o.BasePoint + p.GetAsVector();
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var s = Ask(WithKeywords(options));
                if (s == null) return new PromptPointResult(PromptStatus.Cancel);
                if (s.Length == 0)
                {
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None);
                    continue;
                }
                if (TryPoint(s, options, out var p)) return new PromptPointResult(PromptStatus.OK, p);
                if (options.Keywords.Match(s) is { } kw) return new PromptPointResult(PromptStatus.Keyword, default, kw);
                Console.Out.Write("\nPoint or option keyword required.");
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var s = Ask(WithKeywords(options));
                if (s == null) return new PromptResult(PromptStatus.Cancel);
                if (s.Length == 0)
                {
                    if (options.Keywords.Default.Length > 0) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None);
                    continue;
                }
                if (options.Keywords.Match(s) is { } kw) return new PromptResult(PromptStatus.OK, kw);
                Console.Out.Write("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            var s = Ask(options.Message);
            if (s == null) return new PromptResult(PromptStatus.Cancel);
            if (!options.AllowSpaces && s.Contains(' ')) s = s[..s.IndexOf(' ')];
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options) => GetFileName(options);
        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options) => GetFileName(options);

        private PromptFileNameResult GetFileName(PromptFileOptions options)
        {
            var s = Ask(string.IsNullOrEmpty(options.DialogCaption) ? options.Message : options.DialogCaption);
            // Enter accepts the path a new, unsaved drawing was named by.
            if (s == "" && options is PromptSaveFileOptions && _doc.Database.Filename == "" && _doc.IntendedPath is { } named)
                return new PromptFileNameResult(PromptStatus.OK, named);
            if (string.IsNullOrEmpty(s)) return new PromptFileNameResult(PromptStatus.Cancel);
            if (!Path.IsPathRooted(s) && options.InitialDirectory.Length > 0) s = Path.Combine(options.InitialDirectory, s);
            return new PromptFileNameResult(PromptStatus.OK, s);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            var db = _doc.Database;
            var ms = (BlockTableRecord)DBObject.Lookup(db.CurrentSpaceId)!;
            var picked = new List<ObjectId>();
            while (true)
            {
                var s = Ask(options.MessageForAdding);
                if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (s.Length == 0) break;
                var found = new List<ObjectId>();
                if (s.Equals("all", StringComparison.OrdinalIgnoreCase)) found.AddRange(ms);
                else
                    foreach (var tok in s.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        if (long.TryParse(tok, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)
                            && db.TryGetObjectId(new Handle(h), out var id) && !id.IsErased && DBObject.Lookup(id) is Entity)
                            found.Add(id);
                foreach (var id in found) if (options.AllowDuplicates || !picked.Contains(id)) picked.Add(id);
                Console.Out.Write(found.Count + " found");
                if (options.SingleOnly && picked.Count > 0) break;
            }
            if (picked.Count == 0) return new PromptSelectionResult(PromptStatus.None, null);
            if (options.SingleOnly) picked = picked.Take(1).ToList();
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(picked));
        }

        /// <summary>The pick-first set stored by <see cref="SetImpliedSelection"/>; Error when it is empty.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var live = _implied.Where(i => !i.IsErased && DBObject.Lookup(i) != null).ToArray();
            return live.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects?.ToArray() ?? Array.Empty<ObjectId>();

        /// <summary>Runs a built-in command; only display commands (ZOOM...) are called, and there is no display.</summary>
        public void Command(params object[] parameters) { }

        /// <summary>
        /// Regen and UpdateScreen do nothing here, as there is no display; in AutoCAD they redraw
        /// the drawing window.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
    }
}
