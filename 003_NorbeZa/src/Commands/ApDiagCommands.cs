/*
 * Defines the APDIAG command, which starts ApDiagRecorder and writes its path to the command line,
 * and shows any exception as a command-line message instead of letting it escape.
 */
using NorbeZa.Diagnostics;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands;

public sealed class ApDiagCommands
{
    [CommandMethod("APDIAG")]
    public void ApDiag()
    {
        // This is null when no document is active, so a failure is then not shown at all.
        Editor? editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        try
        {
            ApDiagRecorder.Start();
            ApDiagRecorder.WritePathToCommandLine();
        }
        catch (System.Exception ex)
        {
            editor?.WriteMessage($"\nAPDIAG failed: {ex.Message}\n");
        }
    }
}
