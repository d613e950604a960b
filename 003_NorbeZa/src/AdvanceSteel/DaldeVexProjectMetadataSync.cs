using DaldeVex.ProjectSupport;
using Autodesk.AutoCAD.ApplicationServices;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>Reads DWG custom properties into metadata.json when a project folder exists.</summary>
    public static class DaldeVexProjectMetadataSync
    {
        /// <summary>Reads DWG custom properties and merges them into the project's saved metadata.</summary>
        public static void TrySyncDocument(Autodesk.AutoCAD.ApplicationServices.Document? doc)
        {
            if (doc == null) return;
            var dwg = doc.Database.Filename;
            // Unsaved drawings are skipped and nothing is written.
            if (!DaldeVexProjectPaths.TryFromDwgPath(dwg, out var paths) || paths == null)
                return;

            // Ensure folders first — otherwise DWG metadata would be thrown away when no folder existed yet.
            paths.EnsureFolders();

            var dwgMetadata = DaldeVexDwgMetadataReader.Read(doc.Database, dwg);
            var link = paths.ToLink();
            DaldeVexProjectMetadata merged = dwgMetadata;
            // When saved metadata exists it is the base and the drawing's values are merged in;
            // otherwise the drawing's values are saved as they are.
            if (link.TryLoadMetadata(out var existing) && existing != null)
            {
                merged = existing;
                merged.PreferIncoming(dwgMetadata);
            }

            // Always set to the drawing's current filename, even when the loaded metadata held
            // another path.
            merged.SourceDwgPath = dwg;
            link.SaveMetadata(merged);
        }
    }
}
