/*
 * Makes sure the active drawing is saved before project work, forcing a Save As if needed. It then
 * derives the project folders from the DWG path, creates them, caches them in the per-document
 * session and seeds metadata from the drawing's custom properties. PromptSaveAs is called only for
 * unsaved drawings and registers the session itself after a successful save.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Entry point for commands — ensures the DWG is saved, creates the project folder,
    /// and registers the session.
    /// </summary>
    public static class DaldeVexProjectEnsure
    {
        /// <summary>
        /// Require a saved drawing, create the project folder beside it and register it for the session.
        /// Returns false if the user cancels Save As.
        /// </summary>
        public static bool TryEnsureSavedProject(Document doc, Editor ed, out DaldeVexProjectPaths? paths,
            bool forceSaveAsWhenUnsaved = true)
        {
            paths = null;
            var dwg = doc.Database.Filename;
            // A drawing counts as saved only when its filename points to an existing file, so a
            // new, never-saved drawing takes this branch.
            if (!DaldeVexProjectPaths.IsDrawingSavedToDisk(dwg))
            {
                // With forcing turned off the caller gets false and paths stays null, with no
                // prompt or message.
                if (!forceSaveAsWhenUnsaved)
                    return false;
                ed.WriteMessage("\nDaldeVex — drawing must be saved before continuing (project folder is created beside the DWG).");
                if (!PromptSaveAs(doc, ed, out dwg))
                    return false;
            }

            // dwg is now either the original filename or the path PromptSaveAs read back from the
            // database after saving.
            paths = DaldeVexProjectPaths.FromDwgPath(dwg!);
            paths.EnsureFolders();
            DaldeVexProjectSession.Set(doc, paths);

            // Seed project metadata from the drawing's custom properties before any export runs.
            DaldeVexProjectMetadataSync.TrySyncDocument(doc);

            ed.WriteMessage("\nDaldeVex project: " + paths.ProjectRoot);
            ed.WriteMessage("\n  BOM:         " + paths.BomFolder);
            ed.WriteMessage("\n  Costing:     " + paths.CostingFolder);
            ed.WriteMessage("\n  Calculation: " + paths.CalculationFolder);
            ed.WriteMessage("\n  Designer:    " + paths.DesignerFolder);
            ed.WriteMessage("\n  (+ DXF, NC, PDF GA, PDF Fab, Details, DWG 3D, IFC folders)");
            return true;
        }

        public static bool PromptSaveAs(Document doc, Editor ed, out string? savedPath)
        {
            savedPath = null;
            var opt = new PromptSaveFileOptions("\nSave drawing as (required for DaldeVex project folder): ")
            {
                Filter = "Drawing (*.dwg)|*.dwg",
                DialogCaption = "DaldeVex — Save Drawing",
            };
            var currentDwg = doc.Database.Filename;
            opt.InitialDirectory = DaldeVexProjectPaths.ResolveSaveDirectory(currentDwg);
            // New drawings and default names starting with Drawing (e.g. Drawing1) are offered as
            // Project.dwg; otherwise the current stem is reused.
            var suggestedStem = string.IsNullOrWhiteSpace(currentDwg)
                ? "Project"
                : System.IO.Path.GetFileNameWithoutExtension(currentDwg);
            if (string.IsNullOrWhiteSpace(suggestedStem) ||
                suggestedStem.StartsWith("Drawing", System.StringComparison.OrdinalIgnoreCase))
                suggestedStem = "Project";
            opt.InitialFileName = suggestedStem + ".dwg";

            var result = ed.GetFileNameForSave(opt);
            // Cancelling the dialog or giving an empty answer returns false and leaves savedPath
            // null.
            if (result.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(result.StringResult))
                return false;

            savedPath = result.StringResult;
            if (!savedPath.EndsWith(".dwg", System.StringComparison.OrdinalIgnoreCase))
                savedPath += ".dwg";

            try
            {
                // The save runs under a document lock, and the filename is then read back from the
                // database instead of using the typed path.
                using (doc.LockDocument())
                    doc.Database.SaveAs(savedPath, DwgVersion.Current);

                savedPath = doc.Database.Filename;
                // Any cached entry for the new filename is dropped before fresh paths are built,
                // created and cached.
                DaldeVexProjectSession.Clear(doc);
                if (DaldeVexProjectPaths.TryFromDwgPath(savedPath, out var paths) && paths != null)
                {
                    paths.EnsureFolders();
                    DaldeVexProjectSession.Set(doc, paths);
                    DaldeVexProjectMetadataSync.TrySyncDocument(doc);
                }

                // Success means the saved file exists on disk; a save error is written to the
                // command line and returns false.
                return DaldeVexProjectPaths.IsDrawingSavedToDisk(savedPath);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nDaldeVex save failed: " + ex.Message);
                return false;
            }
        }
    }
}
