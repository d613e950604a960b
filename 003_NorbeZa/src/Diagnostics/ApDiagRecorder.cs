using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using NorbeZa.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Diagnostics;

/// <summary>
/// Writes everything this suite can see to <see cref="ApDiagLog"/>'s file, with the time
/// against it, without anyone being asked to do anything.
///
/// What is captured, and the one thing that is not possible from inside AutoCAD:
///
///   CAPTURED HERE
///   - every AutoCAD command that starts, ends, is cancelled, fails or is not recognised,
///     with the drawing it ran against (the document's own events, so it is the right
///     drawing even when two are open at once)
///   - every LISP expression, the same way
///   - every .NET exception that escapes one of OURS or the libraries ours calls, from
///     the moment it is thrown, with the drawing it was thrown under attached where there
///     is one. This is the single most useful thing in the file. The command is reported
///     as CANCEL with no exception against it, which says nothing about what came before
///     it. The exception was what this suite recorded as having happened.
///   - AutoCAD's own command log (LOGFILENAME), which records most COMMAND() calls that
///     pass through the command line. The line is copied in as AutoCAD wrote it.
///   - the Windows Event Log's errors and warnings, which is where AutoCAD itself and
///     the parts of its .NET runtime that don't go through ours say what happened
///
///   NOT CAPTURED, anywhere, and never will be:
///   - the contents of the command line. AutoCAD does not hand it to .NET. The command
///     log above is the closest answer, and it misses command-line commands that are not
///     under COMMAND()'s control (TIME, LOG, and a number of others)
///
/// None of this can take the command that triggered it down with it: every handler is
/// inside a catch, and a failure to write a log line can never become a failure to do
/// the job.
/// </summary>
public static class ApDiagRecorder
{
    static readonly object Gate = new object();
    static bool _started;
    /// <summary>
    /// Hook is called from DocumentCreated, DocumentActivated and the startup loop. This set keeps
    /// it to one set of handlers per document, so each command is written once, not once per hook.
    /// </summary>
    static readonly HashSet<Document> Hooked = new HashSet<Document>();

    /// <summary>Whether it is safe to go and look at the command log file at all. A brand
    /// new AutoCAD writes it only when the first command RUNS, so the file may not exist
    /// for the first one.</summary>
    static bool _logOn;
    /// <summary>
    /// The command log last read and the byte offset read up to; _nextTail is the earliest time the
    /// next read may run.
    /// </summary>
    static string _acadLog;
    static long _tail;
    static DateTime _nextTail = DateTime.MinValue;

    public static void Start()
    {
        // The body runs at most once per process; every later call returns here.
        lock (Gate)
        {
            if (_started) return;
            _started = true;
        }

        // This suite's own default folder, or the temp folder if that fails. Either way
        // the file has SOMEWHERE to go.
        try { ApDiagLog.BeginSession(ApDiagLog.DefaultFolder, "DaldeVex 0.22.50 session started"); }
        catch (Exception ex)
        {
            // If this also fails, Line still falls back to the default path by itself.
            try { ApDiagLog.BeginSession(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DaldeVex Diagnostics"),
                    "DaldeVex 0.22.50 session started (default folder failed: " + ex.Message + ")"); }
            catch { }
        }

        // The two that are not specific to one drawing. FirstChanceException is every
        // exception thrown anywhere in the process; that is what ShouldRecord and its
        // one-deep reentrancy guard are for.
        try
        {
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
        }
        catch { }
        try
        {
            // Null when the process has no WPF Application object. Window exceptions are then seen
            // only through the two AppDomain handlers.
            if (System.Windows.Application.Current != null)
                System.Windows.Application.Current.DispatcherUnhandledException += OnDispatcher;
        }
        catch { }

        try
        {
            Application.DocumentManager.DocumentCreated += OnCreated;
            Application.DocumentManager.DocumentActivated += OnActivated;
            Application.DocumentManager.DocumentToBeDestroyed += OnClosing;
            foreach (Document d in Application.DocumentManager) Hook(d);
            NoteDrawing(Application.DocumentManager.MdiActiveDocument, "ACTIVE");
        }
        catch (Exception ex) { ApDiagLog.Line("ERR", "document hook: " + ex.Message); }

        // Idle is raised on the UI thread, as every per-document command event above
        // already is, so this only adds periodic checks and cannot hold up any handler.
        Application.Idle += OnIdle;

        // The command log is switched on and the event log read once here. From then on Pulse and
        // the command events keep both current.
        EnsureLogFile();
        NoteWindows("session start");
    }

    /// <summary>Runs whenever AutoCAD is idle, on the application's own thread. Keeps the
    /// command log in the diagnostic file without anyone having to look at it.</summary>
    public static void Pulse()
    {
        // Pulse does nothing before Start, so a caller cannot read the command log before it has
        // been switched on.
        if (!_started) return;
        EnsureLogFile();
        TailAcadLog();
    }

    /// <summary>Put the path on the command line. One place so every caller says the
    /// same thing.</summary>
    public static void WritePathToCommandLine()
    {
        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        var path = ApDiagLog.CurrentPath ?? System.IO.Path.Combine(ApDiagLog.DefaultFolder, ApDiagLog.FileName);
        ed?.WriteMessage("\nAP diagnostic file: " + path + "\n");
        Pulse();
        // "APDIAG" is the one reason that skips the two-minute event-log throttle.
        NoteWindows("APDIAG");
        TailAcadLog();
    }

    static void OnIdle(object sender, EventArgs e) => Pulse();

    // --- documents ---------------------------------------------------------------

    static void OnCreated(object sender, DocumentCollectionEventArgs e)
    {
        Hook(e.Document);
        NoteDrawing(e.Document, "OPEN");
    }

    static void OnActivated(object sender, DocumentCollectionEventArgs e)
    {
        Hook(e.Document);
        NoteDrawing(e.Document, "ACTIVE");
    }

    static void OnClosing(object sender, DocumentCollectionEventArgs e)
    {
        // CLOSE is written before the handlers come off, while the name and database can still be
        // read.
        NoteDrawing(e.Document, "CLOSE");
        Unhook(e.Document);
    }

    static void Hook(Document doc)
    {
        if (doc == null) return;
        lock (Gate) { if (!Hooked.Add(doc)) return; }

        doc.CommandWillStart += OnCommandStart;
        doc.CommandEnded += OnCommandEnd;
        doc.CommandCancelled += OnCommandCancel;
        doc.CommandFailed += OnCommandFail;
        doc.UnknownCommand += OnUnknown;
        doc.LispWillStart += OnLispStart;
        doc.LispEnded += OnLispEnd;
    }

    static void Unhook(Document doc)
    {
        if (doc == null) return;
        // Only a document that was hooked is unhooked, so a second CLOSE for the same document
        // removes nothing.
        lock (Gate) { if (!Hooked.Remove(doc)) return; }

        doc.CommandWillStart -= OnCommandStart;
        doc.CommandEnded -= OnCommandEnd;
        doc.CommandCancelled -= OnCommandCancel;
        doc.CommandFailed -= OnCommandFail;
        doc.UnknownCommand -= OnUnknown;
        doc.LispWillStart -= OnLispStart;
        doc.LispEnded -= OnLispEnd;
    }

    // --- commands and LISP -------------------------------------------------------

    static void OnCommandStart(object sender, CommandEventArgs e)
    {
        DaldeVexRibbon.NoteCommandEdge(starting: true);
        ApDiagLog.Line("CMD", "START " + e.GlobalCommandName, Drawing(sender));
    }

    static void OnCommandEnd(object sender, CommandEventArgs e)
    {
        DaldeVexRibbon.NoteCommandEdge(starting: false);
        // The command log is read before END is written, so the command's own ACAD lines come
        // above its END in the file.
        TailAcadLog();
        ApDiagLog.Line("CMD", "END " + e.GlobalCommandName, Drawing(sender));
    }

    static void OnCommandCancel(object sender, CommandEventArgs e)
    {
        DaldeVexRibbon.NoteCommandEdge(starting: false);
        TailAcadLog();
        ApDiagLog.Line("CMD", "CANCEL " + e.GlobalCommandName, Drawing(sender));
    }

    static void OnCommandFail(object sender, CommandEventArgs e)
    {
        DaldeVexRibbon.NoteCommandEdge(starting: false);
        TailAcadLog();
        ApDiagLog.Line("CMD", "FAIL " + e.GlobalCommandName, Drawing(sender));
        // A failed command also reads the event log, subject to the two-minute throttle.
        NoteWindows("command failed " + e.GlobalCommandName);
    }

    /// <summary>
    /// The ribbon is not told anything: no command started.
    /// </summary>
    static void OnUnknown(object sender, UnknownCommandEventArgs e)
        => ApDiagLog.Line("CMD", "UNKNOWN " + e.GlobalCommandName, Drawing(sender));

    static void OnLispStart(object sender, LispWillStartEventArgs e)
    {
        // LISP and command state are one AutoCAD "command running" state, not two.
        DaldeVexRibbon.NoteCommandEdge(starting: true);
        ApDiagLog.Line("LISP", "START " + e.FirstLine, Drawing(sender));
    }

    static void OnLispEnd(object sender, EventArgs e)
    {
        DaldeVexRibbon.NoteCommandEdge(starting: false);
        TailAcadLog();
        ApDiagLog.Line("LISP", "END", Drawing(sender));
    }

    // --- exceptions --------------------------------------------------------------

    /// <summary>
    /// Per thread only: if writing about one exception itself throws one, that is not
    /// an exception this can report and it should be let through rather than something
    /// that hangs the application's own thread
    /// </summary>
    [ThreadStatic]
    static int _excDepth;

    static void OnFirstChance(object sender, FirstChanceExceptionEventArgs e)
    {
        // Anything thrown on this thread while it is already writing an exception, such as a file
        // error inside Line, is let through without a line.
        if (_excDepth > 0) return;
        if (!ApDiagLog.ShouldRecord(e.Exception)) return;
        _excDepth++;
        // The two-second repeat check in Exception means an exception rethrown through several
        // frames is recorded once, not once per frame.
        try { ApDiagLog.Exception(e.Exception, ActiveName(), "first chance"); }
        finally { _excDepth--; }
    }

    static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        // An unhandled exception is always recorded, whatever it is: the same exception
        // already came through FirstChanceException a moment earlier unless nothing was
        // ever going to catch it, and "nothing was going to catch it" is the whole point
        // of this file.
        if (e.ExceptionObject is Exception ex)
            ApDiagLog.Exception(ex, ActiveName(), "unhandled", force: true);
        else
            ApDiagLog.Line("EXC", "unhandled " + e.ExceptionObject?.ToString(), ActiveName());
        NoteWindows("unhandled");
    }

    static void OnDispatcher(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Handled is left as it was, so WPF goes on with its own handling; this only records.
        ApDiagLog.Exception(e.Exception, ActiveName(), "window", force: true);
        NoteWindows("window exception");
    }

    // --- drawings ----------------------------------------------------------------

    static void NoteDrawing(Document doc, string what)
    {
        if (doc == null) { ApDiagLog.Line("DWG", what + " (none)"); return; }
        string name = doc.Name;
        string path = "";
        // Any failure reading the file name leaves it empty, and the line is written without it.
        try { path = doc.Database?.Filename ?? ""; } catch { }
        ApDiagLog.Line("DWG", what + " " + name + (path.Length > 0 ? " " + path : ""));
    }

    static string Drawing(object sender)
    {
        // The per-document events send the Document. Anything else falls back to the active
        // drawing.
        return (sender as Document)?.Name ?? ActiveName();
    }

    static string ActiveName()
    {
        // Null when no drawing is active or the manager cannot be read, and Line then leaves out
        // the " | drawing" part.
        try { return Application.DocumentManager.MdiActiveDocument?.Name; }
        catch { return null; }
    }

    // --- the command log ---------------------------------------------------------

    /// <summary>
    /// AutoCAD's own command log. Turned on the first time, because on a new profile it
    /// is off until someone asks for it, and the file it is supposed to be producing then
    /// contains only what they asked for by hand rather than everything that ran.
    /// </summary>
    static void EnsureLogFile()
    {
        // _logOn is set only after success, so a failure is tried again on the next Pulse.
        if (_logOn) return;
        try
        {
            var mode = Convert.ToInt32(Application.GetSystemVariable("LOGFILEMODE"));
            // Only a log that is off is switched on; any other value is left as it is.
            if (mode == 0) Application.SetSystemVariable("LOGFILEMODE", 1);

            _logOn = true;
            _acadLog = Application.GetSystemVariable("LOGFILENAME") as string;
            // Offset 0, so the first read copies everything already in the command log.
            _tail = 0;
            ApDiagLog.Line("ACAD", "command log " + (_acadLog ?? "(not named yet)"), ActiveName());
        }
        catch (Exception ex)
        {
            // A machine that says no to this changes nothing about the rest.
            ApDiagLog.Line("ACAD", "command log not started: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies in whatever AutoCAD has written to <c>LOGFILENAME</c> since the last time
    /// this looked. Most of what goes through the command line goes through COMMAND() and
    /// is recorded here as AutoCAD wrote it, which is the closest the suite can get to
    /// reading the command line itself. The ones that are missed are the handful of
    /// commands that are not under COMMAND()'s control at all (TIME, LOG, and a few
    /// others), and whatever was typed at prompts between commands.
    /// </summary>
    static void TailAcadLog()
    {
        if (DateTime.UtcNow < _nextTail) return;
        // The next time is set before the read, so a failing read also waits a second. Because the
        // offset is kept, anything skipped by the throttle is picked up on the next read.
        _nextTail = DateTime.UtcNow.AddSeconds(1);

        try
        {
            var name = Application.GetSystemVariable("LOGFILENAME") as string;
            if (string.IsNullOrWhiteSpace(name)) return;

            // Compared case-insensitively, as Windows paths are. A new name starts again at offset
            // 0.
            if (!string.Equals(name, _acadLog, StringComparison.OrdinalIgnoreCase))
            {
                _acadLog = name;
                _tail = 0;
                ApDiagLog.Line("ACAD", "command log " + name, ActiveName());
            }
            if (!File.Exists(name)) return;

            using (var f = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (f.Length < _tail) _tail = 0; // the session's file will have been emptied
                if (f.Length == _tail) return;
                f.Position = _tail;
                using (var r = new StreamReader(f))
                {
                    var text = r.ReadToEnd();
                    // ReadToEnd leaves the stream at its end, so the offset is in bytes. For
                    // example, a 1,200-byte file read from 1,000 copies the last 200 bytes and
                    // leaves the offset at 1,200.
                    _tail = f.Position;
                    // Whitespace-only additions still move the offset, so they are not read again.
                    if (text.Trim().Length == 0) return;
                    ApDiagLog.Line("ACAD", text, ActiveName());
                }
            }
        }
        catch { } // the log and this file must never be able to take each other down
    }

    // --- the Windows Event Log ---------------------------------------------------

    static readonly HashSet<long> SeenEvents = new HashSet<long>();
    static DateTime _nextWindows = DateTime.MinValue;

    static void NoteWindows(string why)
    {
        // The time is moved on before the query, so a query that fails also waits two minutes.
        if (DateTime.UtcNow < _nextWindows && why != "APDIAG") return;
        _nextWindows = DateTime.UtcNow.AddMinutes(2);

        try
        {
            // Warnings and errors only, and only recent ones: the Application log on a
            // machine is full of everything else and the file is not for that.
            var q = new EventLogQuery("Application", PathType.LogName,
                "*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 1800000]]]");

            using (var reader = new EventLogReader(q))
            {
                int n = 0;
                // At most 25 new events per call. Events already seen do not count, and newer ones
                // still inside the window come on a later call.
                for (EventRecord ev = reader.ReadEvent(); ev != null && n < 25; ev = reader.ReadEvent())
                {
                    using (ev)
                    {
                        long id = ev.RecordId ?? 0;
                        // continue inside the using still disposes the record.
                        lock (Gate) { if (!SeenEvents.Add(id)) continue; }

                        string provider = ev.ProviderName ?? "";
                        string msg = "";
                        try { msg = ev.FormatDescription() ?? ""; }
                        catch { msg = ev.LevelDisplayName ?? ""; }
                        msg = msg.Replace("\r\n", " ").Replace('\n', ' ').Trim();
                        // Line breaks become spaces before the cut to 400 characters, so each
                        // event stays one WIN line.
                        if (msg.Length > 400) msg = msg.Substring(0, 400);

                        string when = ev.TimeCreated?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                        ApDiagLog.Line("WIN", when + " " + provider + " " + msg);
                        n++;
                    }
                }
                // The empty note is written only at session start; later checks with nothing new
                // write nothing.
                if (n == 0 && why == "session start")
                    ApDiagLog.Line("WIN", "no Application errors or warnings in the last 30 minutes");
            }
        }
        catch (Exception ex)
        {
            // A machine that blocks this must not be able to take the rest of it down.
            ApDiagLog.Line("WIN", "event log not read: " + ex.Message);
        }
    }
}
