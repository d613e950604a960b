// Stand-in for the AutoCAD host program: opens one drawing, loads the NorbeZa plug-in and runs its commands from a script.
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost;

/// <summary>
/// Usage: AcadHost [drawing] [--script file]. Each input line that names a command runs it; the
/// lines after it answer its prompts. "(NAME)" calls a LISP function, "[Button]" presses a ribbon
/// button of the plug-in's tab. Strings the plug-in queues run after the current command. SETVAR
/// sets a system variable: the next line is its name, the one after its value.
/// </summary>
public static class Program
{
    /// <summary>One line of work: typed by the user (or script), or queued by SendStringToExecute.</summary>
    private readonly record struct Line(string Text, bool Queued);

    private static readonly LinkedList<Line> Pending = new();
    private static TextReader _input = TextReader.Null;
    private static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, MethodInfo> LispFunctions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>AutoCAD makes one instance of a command class per document for its instance methods.</summary>
    private static readonly Dictionary<Type, object> Instances = new();

    public static int Main(string[] args)
    {
        string? drawing = null, script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] is "--script" or "-s" && i + 1 < args.Length) script = args[++i];
            else drawing ??= args[i];
        }
        _input = script != null ? new StreamReader(script) : Console.In;
        Pending.Clear();

        Document doc = OpenDrawing(drawing);
        Console.WriteLine($"Drawing: {doc.Name}");

        // Prompts read the next line: first what is left of a queued string, then the script.
        Editor.ScriptLines = NextPromptLine;

        // The plug-in is loaded with the drawing open; the ribbon host comes up after it, and the
        // drawing window is then activated.
        List<IExtensionApplication> apps = LoadPlugin(Assembly.Load("NorbeZa"));
        Autodesk.Windows.ComponentManager.Ribbon = new Autodesk.Windows.RibbonControl();
        Autodesk.Windows.ComponentManager.RaiseItemInitialized(new Autodesk.Windows.RibbonItem { Id = "ACAD.Ribbon" });
        AcApp.DocumentManager.RaiseDocumentActivated(doc);
        AcApp.RaiseIdle();

        while (NextLine() is { } line)
        {
            string text = line.Text.Trim();
            if (text.Length == 0 || text.StartsWith(';'))
                continue;
            if (!line.Queued)
                Console.WriteLine($"\nCommand: {text}");
            if (text.Equals("*cancel*", StringComparison.OrdinalIgnoreCase))
                Console.WriteLine("*Cancel*");
            else if (text.StartsWith('('))
                RunLisp(doc, text, line.Queued);
            else if (text.StartsWith('[') && text.EndsWith(']'))
            {
                string which = text[1..^1].Trim();
                try { PressRibbonButton(which); }
                catch (System.Exception ex) { Report("Ribbon button " + which, ex); }
            }
            else if (text.TrimStart('_', '.').Equals("SETVAR", StringComparison.OrdinalIgnoreCase))
                SetVar();
            else
                RunCommand(doc, text, line.Queued);
            TakeQueuedStrings(doc);
            if (Pending.Count == 0)
                AcApp.RaiseIdle();
        }

        PrintDrawing(doc);
        AcApp.DocumentManager.RaiseDocumentToBeDestroyed(doc);
        foreach (var app in apps)
            app.Terminate();
        return 0;
    }

    /// <summary>An existing file is opened; otherwise a new drawing that saves to the given path.</summary>
    private static Document OpenDrawing(string? path)
    {
        var docs = AcApp.DocumentManager;
        if (path != null && File.Exists(path))
            return docs.Open(Path.GetFullPath(path));
        return path == null ? docs.Add() : docs.Add(Path.GetFullPath(path));
    }

    /// <summary>Finds the plug-in's IExtensionApplication classes, its commands and LISP functions, and initializes it.</summary>
    private static List<IExtensionApplication> LoadPlugin(Assembly plugin)
    {
        Type[] types;
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }

        var apps = new List<IExtensionApplication>();
        foreach (var type in types)
        {
            if (typeof(IExtensionApplication).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                apps.Add((IExtensionApplication)Activator.CreateInstance(type)!);
            try
            {
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>())
                        Commands[c.GlobalName] = m;
                    foreach (var l in m.GetCustomAttributes<LispFunctionAttribute>())
                        LispFunctions[l.GlobalName] = m;
                }
            }
            catch (System.Exception)
            {
                // A class that cannot be loaded here has no commands to offer.
            }
        }
        foreach (var app in apps)
            app.Initialize();
        return apps;
    }

    private static Line? NextLine()
    {
        if (Pending.First is { } first)
        {
            Pending.RemoveFirst();
            return first.Value;
        }
        string? text = _input.ReadLine();
        return text == null ? null : new Line(text, false);
    }

    /// <summary>Set when a prompt of the running command was cancelled (or input ended).</summary>
    private static bool _cancelled;

    private static string? NextPromptLine()
    {
        string? text = NextLine()?.Text;
        if (text == null || text.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase))
            _cancelled = true;
        return text;
    }

    /// <summary>
    /// Moves what the plug-in queued with SendStringToExecute ahead of the script: a LISP form stays
    /// whole, other text is split at spaces and line ends as AutoCAD reads it (a space is Enter).
    /// </summary>
    private static void TakeQueuedStrings(Document doc)
    {
        var taken = new List<Line>();
        while (doc.PendingCommands.Count > 0)
        {
            string s = doc.PendingCommands.Dequeue();
            if (s.TrimStart().StartsWith('('))
            {
                taken.Add(new Line(s.Trim(), true));
                continue;
            }
            var parts = s.Replace("\r", "").Split(' ', '\n');
            int count = parts.Length > 0 && parts[^1].Length == 0 ? parts.Length - 1 : parts.Length;
            taken.AddRange(parts.Take(count).Select(p => new Line(p, true)));
        }
        for (int i = taken.Count - 1; i >= 0; i--)
            Pending.AddFirst(taken[i]);
    }

    private static void RunCommand(Document doc, string text, bool queued)
    {
        string name = text.TrimStart('_', '.');
        if (!Commands.TryGetValue(name, out var method))
        {
            if (queued)
            {
                Console.WriteLine($"\n[queued, not run here] {name} (not a command of the plug-in)");
                return;
            }
            doc.RaiseUnknownCommand(name.ToUpperInvariant());
            Console.WriteLine($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.");
            return;
        }

        string global = name.ToUpperInvariant();
        if (queued)
            Console.WriteLine($"\nCommand: {global}");
        _cancelled = false;
        doc.RaiseCommandWillStart(global);
        try
        {
            object? target = method.IsStatic ? null : InstanceOf(method.DeclaringType!);
            method.Invoke(target, null);
            if (_cancelled)
                doc.RaiseCommandCancelled(global);
            else
                doc.RaiseCommandEnded(global);
        }
        catch (System.Exception ex)
        {
            doc.RaiseCommandFailed(global);
            Report(global, ex);
        }
    }

    /// <summary>AutoCAD's SETVAR: asks for a variable name, then its value (an integer where it parses); Enter keeps it.</summary>
    private static void SetVar()
    {
        _cancelled = false;
        string? Ask(string prompt)
        {
            Console.Write($"\n{prompt} ");
            string? answer = NextPromptLine()?.Trim();
            Console.WriteLine(_cancelled ? "*Cancel*" : answer);
            return _cancelled || answer!.Length == 0 ? null : answer;
        }
        if (Ask("Enter variable name or [?]:") is not { } name)
            return;
        try
        {
            if (Ask($"Enter new value for {name.ToUpperInvariant()} <{AcApp.GetSystemVariable(name)}>:") is { } value)
                AcApp.SetSystemVariable(name, int.TryParse(value, out int n) ? n : value);
        }
        catch (System.Exception ex) { Report("SETVAR", ex); }
    }

    private static object InstanceOf(Type type)
    {
        if (!Instances.TryGetValue(type, out var instance))
            Instances[type] = instance = Activator.CreateInstance(type)!;
        return instance;
    }

    /// <summary>Calls "(NAME)" when NAME is a [LispFunction] of the plug-in and prints what it returns.</summary>
    private static void RunLisp(Document doc, string form, bool queued)
    {
        string inner = form.Trim('(', ')', ' ');
        string name = inner.Split(' ')[0];
        if (name.Length == 0 || inner.Contains('(') || !LispFunctions.TryGetValue(name, out var method))
        {
            if (queued)
                Console.WriteLine($"\n[queued, not run here] {form}");
            else
                Console.WriteLine($"\n; error: no function definition: {name.ToUpperInvariant()}");
            return;
        }
        if (queued)
            Console.WriteLine($"\nCommand: {form}");
        doc.RaiseLispWillStart(form);
        try
        {
            object? target = method.IsStatic ? null : InstanceOf(method.DeclaringType!);
            object? result = method.Invoke(target, new object?[] { null });
            Console.WriteLine(result switch { null => "nil", string s => $"\"{s}\"", _ => result.ToString() });
        }
        catch (System.Exception ex)
        {
            Report(name.ToUpperInvariant(), ex);
        }
        finally
        {
            doc.RaiseLispEnded();
        }
    }

    /// <summary>Presses the tab button whose command, id or caption matches, as the ribbon does.</summary>
    private static void PressRibbonButton(string which)
    {
        var button = Autodesk.Windows.ComponentManager.Ribbon?.Tabs
            .SelectMany(t => t.Panels)
            .SelectMany(p => p.Source?.Items ?? Enumerable.Empty<Autodesk.Windows.RibbonItem>())
            .OfType<Autodesk.Windows.RibbonButton>()
            .FirstOrDefault(b => string.Equals(b.CommandParameter as string, which, StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.Id, which, StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.Text?.Replace('\n', ' '), which, StringComparison.OrdinalIgnoreCase));
        if (button?.CommandHandler == null)
        {
            Console.WriteLine($"\nNo ribbon button \"{which}\".");
            return;
        }
        button.CommandHandler.Execute(button);
    }

    /// <summary>Prints an exception that escaped a command, as AutoCAD's unhandled-exception report does, and goes on.</summary>
    private static void Report(string command, System.Exception ex)
    {
        while (ex is TargetInvocationException { InnerException: { } inner })
            ex = inner;
        for (var e = ex; e != null; e = e.InnerException)
        {
            string? missing = (e as FileNotFoundException)?.FileName ?? (e as FileLoadException)?.FileName;
            string? wpf = new[] { "PresentationFramework", "PresentationCore", "WindowsBase", "System.Xaml" }
                .FirstOrDefault(n => missing?.StartsWith(n + ",") == true);
            if (wpf != null)
            {
                Console.WriteLine($"\n{command} cannot run here: its code names a WPF type ({wpf}), and WPF does not run on this platform.");
                return;
            }
        }
        Console.WriteLine($"\nUnhandled exception in {command}: {ex.GetType().FullName}: {ex.Message}");
    }

    /// <summary>Prints what the drawing holds: model space objects by kind and layer, Advance Steel objects by kind.</summary>
    private static void PrintDrawing(Document doc)
    {
        var byKind = new SortedDictionary<string, int>(StringComparer.Ordinal);
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e)
                    continue;
                string kind = e is Autodesk.AdvanceSteel.CADAccess.AsRepresentation { AdvanceSteelObject: { } fo }
                    ? fo.GetType().Name + " (Advance Steel)"
                    : e.GetType().Name;
                string key = $"{kind} on layer {e.Layer}";
                byKind[key] = byKind.GetValueOrDefault(key) + 1;
            }
            tr.Commit();
        }
        Console.WriteLine($"\nDrawing {doc.Name} holds {byKind.Values.Sum()} object(s) in model space:");
        foreach (var (key, n) in byKind)
            Console.WriteLine($"  {n,4}  {key}");
    }
}
