/*
 * Runs the APSDRAWINGS command, which first requires a saved project. It loads the drawing process
 * catalog and lets the user pick one process in a dialog. The choice goes to CameraOutputPipeline
 * with a request built from the project paths and the drawing's file name. The result either
 * prints its summary or, when unhandled, queues a command line to run in the document.
 */
using System;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using NorbeZa.AdvanceSteel;
using NorbeZa.AdvanceSteel.CameraOutput;
using NorbeZa.Calculations;
using NorbeZa.UI;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace NorbeZa.Commands
{
    /// <summary>Project drawing processes (camera views, layouts and exports).</summary>
    public sealed class DrawingCommands
    {
        [CommandMethod("APSDRAWINGS")]
        public void Drawings()
        {
            Document doc = AcApplication.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            if (doc is null || ed is null)
                return;

            // TryEnsureSavedProject supplies projectPaths; when it returns false the command stops
            // here with no further message.
            if (!DaldeVexProjectEnsure.TryEnsureSavedProject(doc, ed, out var projectPaths))
                return;

            DrawingProcessCatalog catalog;
            try
            {
                // If loading fails, the exception message and the default catalog path are printed
                // so the user knows which file to check.
                catalog = DrawingProcessCatalog.Load();
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nAPSDRAWINGS: " + ex.Message +
                    "\n  " + DrawingProcessCatalog.DefaultPath + "\n");
                return;
            }

            var window = new DrawingsWindow(catalog);

            // Closing the dialog with anything but true, or with no selection, is reported as a
            // cancel.
            if (window.ShowDialog() != true || window.Selected is null)
            {
                ed.WriteMessage("\nAPSDRAWINGS cancelled.");
                return;
            }

            DrawingProcessOption created = window.Selected;
            ed.WriteMessage(
                "\nAPSDRAWINGS — " + created.Title + "\n" +
                "  Process: " + created.ProcessGroup + " " + created.ProcessId + "\n" +
                "  Sheets open in Document Manager. Numbering is not changed.\n");

            CameraOutputRequest request = global::NorbeZa.AdvanceSteel.CameraOutput.CameraOutputRequest.FromProjectPaths(
                projectPaths,
                doc.Database.Filename);

            CameraOutputResult result = CameraOutputPipeline.Execute(doc, ed, created, request);

            // For an unhandled result with a queued command line, the summary is printed and that
            // line is queued with SendStringToExecute. It runs after this command ends, in this
            // document, without being echoed.
            if (!result.Handled && !string.IsNullOrEmpty(result.QueuedCommandLine))
            {
                ed.WriteMessage(
                    "\nAPSDRAWINGS — " + created.Title + "\n" +
                    "  Process: " + created.ProcessGroup + " " + created.ProcessId + "\n" +
                    "  " + result.Summary + "\n");
                doc.SendStringToExecute(result.QueuedCommandLine, true, false, false);
                return;
            }

            // Every other outcome, including an unhandled result with no command line, uses
            // Success to choose between the plain summary and the APSDRAWINGS error prefix.
            ed.WriteMessage(result.Success ? "\n" + result.Summary :
                "\nAPSDRAWINGS: " + result.Summary);
        }

        /// <summary>Output folder under the project root, or null when no project or folder name.</summary>
        private static string OutputFolder(DaldeVexProjectPaths paths, string folderName)
        {
            // Returns null for a missing project or a blank folder name. Otherwise the name is
            // joined under ProjectRoot, so root C:\Proj with "Camera" gives C:\Proj\Camera.
            if (paths is null || string.IsNullOrWhiteSpace(folderName))
                return null;

            return System.IO.Path.Combine(paths.ProjectRoot, folderName);
        }
    }
}
