/*
 * Keeps one log file per stair run. Start picks a folder, archives what is already there, and
 * writes a header with the build summary and the time. Append then adds each stage line to the
 * file at once. Write replaces the whole file with the header, the tracker's stage lines and one
 * closing outcome. All three methods share the static current path, so Append does nothing until
 * Start or Write has set it.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using NorbeZa.AdvanceSteel;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Diagnostics;

public static class StairRunLogger
{
    /// <summary>
    /// Null until Start runs. While it is null, Append drops its lines without writing anything.
    /// </summary>
    private static string? _currentPath;

    /// <summary>The project's calculation folder when the active drawing has a project
    /// session open; <c>%LOCALAPPDATA%</c> otherwise.</summary>
    public static string LogDirectory
    {
        get
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // A project session on the active drawing takes precedence over the local app-data
            // folder.
            if (doc is not null && DaldeVexProjectSession.TryGet(doc, out var paths))
                return paths.CalculationFolder;

            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(roaming, "NorbeZa", "logs");
            // CreateDirectory does nothing when the folder already exists, so the property can be
            // read repeatedly. The project folder is returned without being created.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string? CurrentPath => _currentPath;

    public static string Start(string buildSummary)
    {
        var dir = LogDirectory;

        // Earlier logs in this folder are archived before a new one is started, so
        // every run can be looked back at.
        DaldeVexProjectArchive.ArchiveExisting(dir);

        // The name is precise to the second. Two Starts within the same second give the same name,
        // and the second overwrites the first.
        _currentPath = Path.Combine(dir, $"garnefen_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        var sb = new StringBuilder();
        sb.AppendLine(buildSummary);
        sb.AppendLine($"Time: {DateTime.Now:O}");
        File.WriteAllText(_currentPath, sb.ToString());
        return _currentPath;
    }

    /// <summary>Writes immediately so that a later COMException still leaves the last good stage.</summary>
    public static void Append(string line)
    {
        if (string.IsNullOrWhiteSpace(_currentPath)) return;
        try
        {
            // The file is opened and closed for each line, so a line is on disk before the next
            // stage runs. A failed write is ignored.
            File.AppendAllText(_currentPath, line + Environment.NewLine);
        }
        catch { }
    }

    public static string Write(CreationTracker tracker, string buildSummary, Exception? fatal = null)
    {
        // If Write is called without a Start, it starts the file first, and that includes
        // archiving.
        if (string.IsNullOrWhiteSpace(_currentPath))
            Start(buildSummary);

        var path = _currentPath!;
        var sb = new StringBuilder();
        sb.AppendLine(buildSummary);
        sb.AppendLine($"Time: {DateTime.Now:O}");

        // The file is overwritten rather than appended to. The lines that Append wrote during the
        // run come back from StageLog, which holds the same BEGIN, END and FAIL lines.
        foreach (var line in tracker.StageLog)
            sb.AppendLine(line);

        // A fatal exception takes precedence over a failure the tracker recorded. Exactly one of
        // the three endings is written.
        if (fatal is not null)
        {
            sb.AppendLine($"FATAL: {fatal.GetType().FullName}: {fatal.Message}");
            sb.AppendLine(fatal.StackTrace);
        }
        else if (tracker.Failure is not null)
        {
            sb.AppendLine($"STAGE FAIL ({tracker.FailedStage}): {tracker.Failure.GetType().FullName}: {tracker.Failure.Message}");
            sb.AppendLine(tracker.Failure.StackTrace);
        }
        else
        {
            sb.AppendLine("COMPLETE");
        }

        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
