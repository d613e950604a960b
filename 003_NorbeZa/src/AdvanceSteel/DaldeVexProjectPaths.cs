/*
 * Derives every project location from a saved DWG path: a sanitized <stem>_Project folder beside
 * the drawing, with BOM, Costing, Calculation and Designer subfolders held as read-only
 * properties. Instances come only from FromDwgPath or TryFromDwgPath, and the latter refuses
 * drawings not yet on disk. ToLink copies the paths into a DaldeVexProjectLink, which
 * EnsureFolders uses to create the folders. Static helpers pick a Save As directory and an export
 * folder, with fallbacks for unsaved drawings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DaldeVex.ProjectSupport;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// DaldeVex export paths for a saved drawing: a <c>&lt;stem&gt;_Project</c> folder beside the DWG
    /// with BOM, Costing, Calculation and Designer subfolders.
    /// </summary>
    public sealed class DaldeVexProjectPaths
    {
        public const string BomSubfolder = "BOM";
        public const string CostingSubfolder = "Costing";
        public const string CalculationSubfolder = "Calculation";
        public const string DesignerSubfolder = "Designer";
        public const string ManifestFileName = "daldevex_project.json";

        /// <summary>Fallback folder for Save As when no other location is available.</summary>
        public const string DefaultJobsRoot = @"D:\00.Export Folder";

        public string DwgPath { get; }
        public string DwgDirectory { get; }
        public string DwgStem { get; }

        /// <summary>Project folder beside the drawing.</summary>
        public string ProjectRoot { get; }

        public string BomFolder { get; }
        public string CostingFolder { get; }
        public string CalculationFolder { get; }
        public string DesignerFolder { get; }

        private DaldeVexProjectPaths(
            string dwgPath,
            string dwgDirectory,
            string dwgStem,
            string projectRoot,
            string bomFolder,
            string costingFolder,
            string calculationFolder,
            string designerFolder)
        {
            DwgPath = dwgPath;
            DwgDirectory = dwgDirectory;
            DwgStem = dwgStem;
            ProjectRoot = projectRoot;
            BomFolder = bomFolder;
            CostingFolder = costingFolder;
            CalculationFolder = calculationFolder;
            DesignerFolder = designerFolder;
        }

        public static string ProjectFolderName(string dwgStem)
            => SanitizeFileStem(dwgStem) + "_Project";

        /// <summary>
        /// This needs an existing file, not just a filename, so a drawing that has a name but no
        /// file on disk counts as unsaved.
        /// </summary>
        public static bool IsDrawingSavedToDisk(string? dwgPath)
            => !string.IsNullOrWhiteSpace(dwgPath) && File.Exists(dwgPath);

        public static DaldeVexProjectPaths FromDwgPath(string dwgPath)
        {
            // The path is made absolute first, so relative input resolves against the process's
            // current directory. DwgStem keeps the raw name, while only the folder name is
            // sanitized.
            var normDwg = Path.GetFullPath(dwgPath);
            var dwgDir = Path.GetDirectoryName(normDwg)
                         ?? throw new ArgumentException("DWG path has no directory.", nameof(dwgPath));
            var stem = Path.GetFileNameWithoutExtension(normDwg);

            var root = Path.Combine(dwgDir, ProjectFolderName(stem));

            return new DaldeVexProjectPaths(
                normDwg,
                dwgDir,
                stem,
                root,
                Path.Combine(root, BomSubfolder),
                Path.Combine(root, CostingSubfolder),
                Path.Combine(root, CalculationSubfolder),
                Path.Combine(root, DesignerSubfolder));
        }

        /// <summary>
        /// Tried in order: the drawing's folder, DALDEVEX_EXPORT_FOLDER, DefaultJobsRoot, then
        /// Documents. The environment and default folders are used only if they exist.
        /// </summary>
        public static string ResolveSaveDirectory(string? dwgPath)
        {
            // A saved drawing always wins. The environment variable and the default root are
            // returned only when those directories exist, and Documents is the last resort with no
            // check.
            if (TryFromDwgPath(dwgPath, out var paths) && paths != null)
                return paths.DwgDirectory;

            var env = Environment.GetEnvironmentVariable("DALDEVEX_EXPORT_FOLDER");
            if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env))
                return env;

            if (Directory.Exists(DefaultJobsRoot))
                return DefaultJobsRoot;

            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public DaldeVexProjectLink ToLink() => new DaldeVexProjectLink
        {
            ProjectRoot = ProjectRoot,
            DwgPath = DwgPath,
            DwgDirectory = DwgDirectory,
            BomFolder = BomFolder,
            CostingFolder = CostingFolder,
            CalculationFolder = CalculationFolder,
            DesignerFolder = DesignerFolder,
        };

        public static bool TryFromDwgPath(string? dwgPath, out DaldeVexProjectPaths? paths)
        {
            paths = null;
            if (!IsDrawingSavedToDisk(dwgPath))
                return false;

            paths = FromDwgPath(dwgPath!);
            return true;
        }

        /// <summary>
        /// Folder creation is handed to the link, which is passed the build's semantic version.
        /// </summary>
        public void EnsureFolders() => ToLink().EnsureFolders(BuildInfo.SemanticVersion);

        private static string SanitizeFileStem(string? stem)
        {
            // Example: stem 'Job:12' becomes 'Job_12', giving the folder Job_12_Project; a blank
            // stem becomes Drawing, and anything over 64 characters is cut to 64.
            var s = string.IsNullOrWhiteSpace(stem) ? "Drawing" : stem!.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            if (s.Length > 64)
                s = s.Substring(0, 64);
            return s;
        }


        /// <summary>
        /// Yields Calculation, BOM, Costing, the project root and the drawing folder in that order,
        /// so callers searching in sequence check the subfolders first; Designer is not included.
        /// </summary>
        public IEnumerable<string> ExportSearchRoots()
        {
            yield return CalculationFolder;
            yield return BomFolder;
            yield return CostingFolder;
            yield return ProjectRoot;
            yield return DwgDirectory;
        }

        /// <summary>Export folder for a saved drawing, or a Documents fallback when the drawing is unsaved.</summary>
        public static string ResolveExportFolder(string? dwgPath, string subfolder)
        {
            if (TryFromDwgPath(dwgPath, out var paths) && paths != null)
            {
                paths.EnsureFolders();
                // Only the Costing and Calculation names map to their own folders; BOM, Designer
                // or any other name returns the BOM folder.
                return subfolder switch
                {
                    CostingSubfolder => paths.CostingFolder,
                    CalculationSubfolder => paths.CalculationFolder,
                    _ => paths.BomFolder,
                };
            }

            // Unsaved drawings write under Documents\DaldeVex Design\<subfolder>, using the name
            // passed in.
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "DaldeVex Design",
                subfolder);
            // The folder is created on every call; CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }
}
