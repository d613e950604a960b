using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

namespace NorbeZa.Diagnostics;

/// <summary>
/// The diagnostics file the whole suite writes to. One file, UTF-8, one line per
/// event, the time first. A new AutoCAD session puts the previous session's file
/// aside on the same folder before the new one begins, so nothing recorded is lost
/// and nothing has to be collected.
///
/// Nothing here is configurable. A logger nobody remembered to switch on is the logger
/// that never has anything in it when something fails.
/// </summary>
public static class ApDiagLog
{
    public const string FolderName = "Diagnostics";
    public const string FileName = "AP-DIAG.txt";

    /// <summary>
    /// Gate guards the path and the last-exception pair. It also serialises appends, so lines
    /// written from two threads never interleave inside the file.
    /// </summary>
    static readonly object Gate = new object();

    /// <summary>The folder the file is written to, kept here after the session begins
    /// so a log line written from anywhere at all has somewhere to go.</summary>
    static string _path;

    /// <summary>
    /// The type-and-message of the last exception written, and when it was written. Exception uses
    /// them to drop a repeat within two seconds, and BeginSession clears them so a new session's
    /// first exception is never dropped as a repeat.
    /// </summary>
    static string _lastExc = "";
    static DateTime _lastExcAt = DateTime.MinValue;

    /// <summary>Where the file is, for a caller to show someone or to write to the
    /// command line. Null until a session has begun.</summary>
    public static string CurrentPath
    {
        get { lock (Gate) return _path; }
    }

    /// <summary>Where this suite's files go by default. One place, so every part of
    /// the suite agrees about it.</summary>
    public static string DefaultFolder
    {
        get { return System.IO.Path.Combine("D:\\DaldeVex Test Centre", FolderName); }
    }

    public static void BeginSession(string folder, string note)
    {
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, FileName);
        var previous = System.IO.Path.Combine(folder, "AP-DIAG-previous.txt");

        lock (Gate)
        {
            try
            {
                // Move the last session's record aside rather than writing over it.
                // The person this sends the file to is usually looking at the session
                // AFTER the one in which something went wrong, so the earlier record
                // has to survive that.
                if (File.Exists(path)) File.Move(path, previous, true);
            }
            catch { }
            _path = path;
            _lastExc = "";
            _lastExcAt = DateTime.MinValue;
        }
        Line("BEGIN", note);
    }

    // ---- writing a line ------------------------------------------------------

    /// <summary>
    /// One line. <paramref name="kind"/> is short and upper-case and fixed-width so
    /// the file reads down as well as across.  Never throws: a logger that throws
    /// inside an event handler takes AutoCAD's UI thread with it.
    /// </summary>
    public static void Line(string kind, string text, string dwg = null)
    {
        string path;
        // With no session begun, the default path is taken and also kept, so this line, later
        // lines and CurrentPath all agree on one file.
        lock (Gate) { path = _path ?? System.IO.Path.Combine(DefaultFolder, FileName); _path = path; }
        // A folder that cannot be created drops the line rather than throwing.
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); }
        catch { return; }

        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var where = string.IsNullOrWhiteSpace(dwg) ? "" : " | " + dwg.Trim();

        // "\r\n" and a lone '\r' both become '\n' before the split. Null, empty or whitespace-only
        // text writes nothing at all.
        var body = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();
        if (body.Length == 0) return;

        var sb = new StringBuilder();
        var first = true;
        foreach (var raw in body.Split('\n'))
        {
            var l = raw.TrimEnd();
            if (l.Length == 0) continue;
            if (first)
            {
                // The kind is padded to five characters but never cut, so "EXC" becomes "EXC  "
                // and a longer kind pushes the text right.
                sb.Append(stamp).Append("  ").Append(kind.PadRight(5)).Append(' ')
                  .Append(l).Append(where);
                first = false;
            }
            else
            {
                // A stack trace or a log's continuation lines, indented under the
                // line they belong to so the file still reads as lines in time order.
                sb.Append("                     ").Append(l);
            }
            sb.AppendLine();
        }
        if (sb.Length == 0) return;

        try
        {
            lock (Gate)
            {
                // The file is opened and closed for each line, so nothing holds it between lines.
                // ReadWrite sharing lets Read, or an editor, open it during an append.
                using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var w = new StreamWriter(f))
                    w.Write(sb.ToString());
            }
        }
        catch { }
    }

    // ---- exceptions ----------------------------------------------------------

    /// <summary>True for the exceptions that are AutoCAD using its own flow control, or
    /// part of the host's normal working. They are everywhere, AutoCAD's own DLLs are in
    /// their stack traces, and recording them would put more than ninety per cent of this
    /// file in front of exactly the person this is meant to make it easier to read. They
    /// carry nothing that says why something stopped.</summary>
    public static bool ShouldRecord(Exception ex)
    {
        // Cancellation is never recorded, even when ours is in its stack.
        if (ex is OperationCanceledException || ex is ThreadAbortException) return false;
        // Ours, or the libraries ours is built on. A COMException from AutoCAD alone says
        // nothing this log is for, and is as common as the throw itself.
        var text = ex.ToString();
        return text.Contains("NorbeZa", StringComparison.Ordinal)
            || text.Contains("DaldeVex", StringComparison.Ordinal);
    }

    public static void Exception(Exception ex, string dwg, string during = null, bool force = false)
    {
        if (!force && !ShouldRecord(ex)) return;

        // The same exception, from two places at once, is one fault. Ignore it if the
        // same type and message was written a moment ago.
        var sig = ex.GetType().FullName + "|" + ex.Message;
        lock (Gate)
        {
            // Only the most recent signature is kept, so A, B, A within two seconds writes all
            // three. Check and update share one lock so two threads cannot both pass with the same
            // one.
            if (sig == _lastExc && (DateTime.UtcNow - _lastExcAt).TotalSeconds < 2) return;
            _lastExc = sig;
            _lastExcAt = DateTime.UtcNow;
        }

        var head = ex.GetType().Name + ": " + ex.Message;
        if (!string.IsNullOrWhiteSpace(during)) head = during + " — " + head;

        // Only this exception's own stack is written, cut to the first 12 non-empty frames. Inner
        // exceptions are not written here.
        var stack = ex.StackTrace ?? "";
        var kept = 0;
        var sb = new StringBuilder();
        foreach (var raw in stack.Split('\n'))
        {
            if (kept >= 12) break;
            var l = raw.TrimEnd();
            if (l.Length == 0) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(l.Trim());
            kept++;
        }

        Line("EXC", sb.Length == 0 ? head : head + "\n" + sb, dwg);
    }

    // ---- reading it back -----------------------------------------------------

    /// <summary>The file as text, with the path first. Empty if there is no file.
    /// For the diagnostics command to put on the command line and to copy, so the
    /// person with the problem can send it without having to find a file to send.</summary>
    public static string Read(string path = null)
    {
        // The same fallback Line uses, so an unbegun session reads the file Line would write.
        if (path == null) path = CurrentPath ?? System.IO.Path.Combine(DefaultFolder, FileName);
        if (!File.Exists(path)) return "";
        try
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(f))
                return path + Environment.NewLine + r.ReadToEnd();
        }
        catch (Exception ex)
        {
            return path + Environment.NewLine + "(could not read: " + ex.Message + ")";
        }
    }
}
