using System;
using System.IO;
using NorbeZa.Calculations;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace NorbeZa.AdvanceSteel.CameraOutput;

/// <summary>Where a drawing process writes: the drawing and its DaldeVex project folder (null when unsaved).</summary>
public sealed record CameraOutputRequest(string DwgPath, string? ProjectRoot)
{
    /// <summary>
    /// Uses the given project paths, or the project folder beside <paramref name="dwgPath"/> when
    /// none are given and the drawing is saved.
    /// </summary>
    public static CameraOutputRequest FromProjectPaths(DaldeVexProjectPaths? paths, string dwgPath)
    {
        if (paths == null)
            DaldeVexProjectPaths.TryFromDwgPath(dwgPath, out paths);
        return new CameraOutputRequest(dwgPath ?? "", paths?.ProjectRoot);
    }
}

/// <summary>
/// Outcome of a drawing process. Handled false with a QueuedCommandLine means the process runs as
/// that Advance Steel command after the current command ends.
/// </summary>
public sealed record CameraOutputResult(bool Handled, bool Success, string? QueuedCommandLine, string Summary);

/// <summary>
/// Runs a catalogue drawing process (GA or fabrication sheets from the model's cameras): prepares
/// the project output folder, checks the camera selection the process needs, and hands the
/// process to Advance Steel's detailing command.
/// </summary>
public static class CameraOutputPipeline
{
    public static CameraOutputResult Execute(Document doc, Editor ed, DrawingProcessOption option, CameraOutputRequest request)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(ed);
        ArgumentNullException.ThrowIfNull(option);
        ArgumentNullException.ThrowIfNull(request);

        // The catalogue's output folder lives under the project root; without a project or a
        // folder name nothing is created.
        string? folder = null;
        if (!string.IsNullOrWhiteSpace(option.OutputFolder) && !string.IsNullOrWhiteSpace(request.ProjectRoot))
        {
            folder = Path.Combine(request.ProjectRoot, option.OutputFolder);
            Directory.CreateDirectory(folder);
        }

        int selected = 0;
        if (option.NeedsSelection)
        {
            ObjectId[] ids = ImpliedSelection(ed);
            if (ids.Length == 0)
            {
                return new CameraOutputResult(true, false, null,
                    option.Title + " needs the cameras: select them in the model, then run APSDRAWINGS again.");
            }

            // The selection is set again so the queued process still sees it after this command.
            try { ed.SetImpliedSelection(ids); } catch { /* the process prompts instead */ }
            selected = ids.Length;
        }

        string summary = "Queued Advance Steel drawing process " + option.ProcessGroup + " " + option.ProcessId +
            (selected > 0 ? " for " + selected + " selected object(s)" : "") +
            (folder != null ? "; plot the PDFs into " + folder : "") + ".";
        return new CameraOutputResult(false, true, option.CommandLine, summary);
    }

    private static ObjectId[] ImpliedSelection(Editor ed)
    {
        try
        {
            PromptSelectionResult r = ed.SelectImplied();
            if (r.Status == PromptStatus.OK && r.Value is not null)
                return r.Value.GetObjectIds();
        }
        catch
        {
            /* no pick-first set */
        }

        return Array.Empty<ObjectId>();
    }
}
