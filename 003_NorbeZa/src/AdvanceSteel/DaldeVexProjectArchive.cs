/*
 * Clears an export folder before a fresh export by moving its top-level files into an Old Files
 * subfolder, adding a timestamp when a name is already taken there. Subfolders, including Old
 * Files itself, stay where they are.
 */
using System;
using System.Globalization;
using System.IO;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>Move existing files in a project export folder into Old Files before a fresh export.</summary>
    public static class DaldeVexProjectArchive
    {
        public const string OldFilesFolderName = "Old Files";

        public static string OldFilesPath(string exportFolder)
            => Path.Combine(exportFolder, OldFilesFolderName);

        /// <summary>Moves all files (not subfolders) in exportFolder to Old Files. Returns count moved.</summary>
        public static int ArchiveExisting(string exportFolder)
        {
            // A missing folder, or one that cannot be listed, counts as nothing moved. Old Files
            // is created only when there is at least one file.
            if (string.IsNullOrWhiteSpace(exportFolder) || !Directory.Exists(exportFolder))
                return 0;

            string[] files;
            try { files = Directory.GetFiles(exportFolder); }
            catch { return 0; }

            if (files.Length == 0)
                return 0;

            var oldDir = OldFilesPath(exportFolder);
            Directory.CreateDirectory(oldDir);

            var moved = 0;
            foreach (var src in files)
            {
                var name = Path.GetFileName(src);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var dest = UniqueDestination(oldDir, name);
                // A file that cannot be moved is skipped and left out of the returned count.
                try
                {
                    File.Move(src, dest);
                    moved++;
                }
                catch
                {
                    // skip locked files
                }
            }

            return moved;
        }

        internal static string UniqueDestination(string oldDir, string fileName)
        {
            var dest = Path.Combine(oldDir, fileName);
            if (!File.Exists(dest))
                return dest;

            // Example: report.csv becomes report_<yyyyMMdd_HHmmss>.csv from the local clock; if
            // that name also exists, the move above fails for that file.
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var name = $"{stem}_{stamp}{ext}";
            return Path.Combine(oldDir, name);
        }
    }
}
