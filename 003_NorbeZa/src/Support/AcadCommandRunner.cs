/*
 * Queues one command on the active AutoCAD document's command line and reports failure through the
 * out message instead of throwing. It fails when no drawing is open or the trimmed command is
 * empty.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using NorbeZa.Commands;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Support;

/// <summary>Queues AutoCAD commands without falling back to Windows file associations for scripts.</summary>
public static class AcadCommandRunner
{
    public static bool TryRun(string command, out string error)
    {
        error = "";
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            error = "Open a drawing first.";
            return false;
        }

        var trimmed = (command ?? "").Trim();
        if (trimmed.Length == 0)
        {
            error = "Empty command.";
            return false;
        }

        // The case-insensitive match on APCAM2MODEL runs Cam2ModelCommands.PrepareForCommand
        // before that command is queued.
        if (string.Equals(trimmed, "APCAM2MODEL", StringComparison.OrdinalIgnoreCase))
        {
            Cam2ModelCommands.PrepareForCommand();
        }

        // The trailing space ends the command as Enter would. SendStringToExecute only queues it,
        // so true means "queued", not "finished".
        doc.SendStringToExecute(trimmed + " ", true, false, false);
        return true;
    }
}
