/*
 * Caches project paths per open drawing, keyed by the full filename compared case-insensitively.
 * Drawings without a filename are never cached: Set and Clear ignore them, while TryGet still
 * tries to build paths from a file on disk.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace NorbeZa.AdvanceSteel
{
    public static class DaldeVexProjectSession
    {
        private static readonly Dictionary<string, DaldeVexProjectPaths> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        public static void Set(Document doc, DaldeVexProjectPaths paths)
        {
            var key = CacheKey(doc);
            if (string.IsNullOrEmpty(key)) return;
            Cache[key] = paths;
        }

        public static bool TryGet(Document? doc, out DaldeVexProjectPaths? paths)
        {
            paths = null;
            if (doc == null) return false;

            var key = CacheKey(doc);
            if (!string.IsNullOrEmpty(key) && Cache.TryGetValue(key, out var existing))
            {
                paths = existing;
                return true;
            }

            // On a cache miss the paths are rebuilt from a saved DWG, their folders are created
            // and the result is cached, so later lookups skip the disk check.
            if (!DaldeVexProjectPaths.TryFromDwgPath(doc.Database.Filename, out var fromDwg) || fromDwg == null)
                return false;

            fromDwg.EnsureFolders();
            if (!string.IsNullOrEmpty(key))
                Cache[key] = fromDwg;
            paths = fromDwg;
            return true;
        }

        public static void Clear(Document doc)
        {
            var key = CacheKey(doc);
            if (!string.IsNullOrEmpty(key))
                Cache.Remove(key);
        }

        /// <summary>
        /// The key follows the current filename, so after a Save As the entry under the old name
        /// stays in the cache.
        /// </summary>
        private static string CacheKey(Document doc)
        {
            var dwg = doc.Database.Filename;
            if (!string.IsNullOrWhiteSpace(dwg))
                return dwg;
            return "";
        }
    }
}
