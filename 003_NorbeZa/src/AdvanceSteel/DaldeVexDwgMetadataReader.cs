/*
 * Turns a drawing's summary-info custom properties into a string dictionary and passes it, with
 * the optional DWG path, to the project metadata factory.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>AutoCAD summary-info custom properties → DaldeVex metadata.</summary>
    public static class DaldeVexDwgMetadataReader
    {
        public static DaldeVex.ProjectSupport.DaldeVexProjectMetadata Read(Database db, string? dwgPath = null)
        {
            var props = ReadCustomProperties(db);
            return DaldeVex.ProjectSupport.DaldeVexProjectMetadata.FromCustomProperties(props, dwgPath);
        }

        public static Dictionary<string, string> ReadCustomProperties(Database db)
        {
            // Keys compare case-insensitively and are trimmed, so properties that differ only in
            // case or padding collapse to one entry, and the later one wins.
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                var builder = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
                foreach (System.Collections.DictionaryEntry entry in builder.CustomPropertyTable)
                {
                    var key = entry.Key as string ?? entry.Key?.ToString();
                    var val = entry.Value as string ?? entry.Value?.ToString();
                    // Blank keys and null values are dropped; an exception partway through leaves
                    // whatever was already collected.
                    if (!string.IsNullOrWhiteSpace(key) && val != null)
                        result[key.Trim()] = val.Trim();
                }
            }
            catch { /* missing properties are normal for plain drawings */ }

            return result;
        }
    }
}
