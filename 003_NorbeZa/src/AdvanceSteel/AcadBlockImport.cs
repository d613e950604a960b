using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Loads or refreshes a named block definition in the active drawing from a DWG file.
    /// An existing definition is erased and inserted again; when that is not possible the DWG
    /// contents are cloned into the existing block record.
    /// </summary>
    public static class AcadBlockImport
    {
        /// <summary>
        /// Scratch block for the clone path; any block already using this name is erased before
        /// each use.
        /// </summary>
        private const string TempBlockName = "DALDEVEX_BLOCK_IMPORT";

        public static void EnsureFromDwg(string dwgPath, string blockName, bool refreshIfExists = false)
        {
            if (string.IsNullOrWhiteSpace(dwgPath) || !File.Exists(dwgPath))
                throw new FileNotFoundException("Special-part DWG not found.", dwgPath);
            if (string.IsNullOrWhiteSpace(blockName))
                throw new ArgumentException("Block name is required.", nameof(blockName));

            var destDb = AcApp.DocumentManager.MdiActiveDocument?.Database;
            if (destDb == null) throw new InvalidOperationException("No drawing for special part.");

            var exists = false;
            var debugRefCount = 0;
            using (var tr = destDb.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(destDb.BlockTableId, OpenMode.ForRead);
                exists = bt.Has(blockName);
                if (exists)
                {
                    var existing = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);
                    // The entity count of the current definition feeds the reload decision below.
                    foreach (var _ in existing) debugRefCount++;
                }
                tr.Commit();
            }

            // Nothing to reload → no-op so caller can decide what to do.
            if (!Support.AcadBlockImportRules.ShouldReloadFromDwg(exists, debugRefCount, refreshIfExists)) return;

            // ── 1. Refresh existing: erase the existing definition ──
            var eraseDone = false;
            // The erase runs in its own committed transaction, so the Insert below finds the name
            // free.
            if (exists)
            {
                using (var tr = destDb.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(destDb.BlockTableId, OpenMode.ForRead);
                    if (bt.Has(blockName))
                    {
                        var bt2 = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForWrite);
                        // A failed erase is recorded instead of thrown; it sends the refresh down
                        // the clone path.
                        try
                        {
                            bt2.Erase();
                            eraseDone = true;
                        }
                        catch
                        {
                            eraseDone = false;
                        }
                    }
                    tr.Commit();
                }
            }

            // ── 2. Fresh import or refresh ──
            using var srcDb = new Database(false, true);
            // The source database starts with no default drawing and no document; the share mode
            // lets the file be read while it is open elsewhere.
            srcDb.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);

            // When exists && erase succeeded → reuse Insert path (fresh definition).
            // When exists && erase failed → clone into existing BlockTableRecord.
            // When not exists → Insert.
            if (!exists)
            {
                destDb.Insert(blockName, srcDb, false);
                return;
            }

            if (Support.AcadBlockImportRules.PreferEraseThenInsert(eraseDone))
            {
                try
                {
                    destDb.Insert(blockName, srcDb, false);
                    return;
                }
                catch
                {
                    // insert path failed — fall through to clone approach below
                }
            }

            // Clears any scratch block left by an earlier run so that Insert creates it fresh.
            TryEraseNamedBlock(destDb, TempBlockName);

            RedefineByClone(destDb, srcDb, blockName);
        }

        /// <summary>
        /// Does nothing when the name is absent, and swallows erase failures.
        /// </summary>
        private static void TryEraseNamedBlock(Database db, string name)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(name))
            {
                var rec = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite);
                try { rec.Erase(); } catch { }
            }
            tr.Commit();
        }

        /// <summary>
        /// Inserts the DWG as a temporary block, clears the target record and deep-clones the temporary
        /// contents into it; the temporary block is removed afterwards.
        /// </summary>
        private static void RedefineByClone(Database destDb, Database srcDb, string blockName)
        {
            // Inserting first brings the source entities into destDb, so they can be deep-cloned
            // within one database.
            var tempId = destDb.Insert(TempBlockName, srcDb, false);
            using (var tr = destDb.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(destDb.BlockTableId, OpenMode.ForWrite);
                // If the target is gone by now, the temporary block is renamed to it instead; a
                // failed rename leaves the temporary block in place.
                if (!bt.Has(blockName))
                {
                    // No existing block after temp insert — just rename temp.
                    if (!tempId.IsNull)
                    {
                        var tempBtr = (BlockTableRecord)tr.GetObject(tempId, OpenMode.ForWrite);
                        try { tempBtr.Name = blockName; } catch { }
                    }
                    tr.Commit();
                    return;
                }

                var targetBtr = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForWrite);
                var inner = new List<ObjectId>();
                // Ids are collected first so that no erase happens while the record is being
                // enumerated.
                foreach (ObjectId id in targetBtr) inner.Add(id);
                foreach (var id in inner)
                {
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                }

                var srcBtr = (BlockTableRecord)tr.GetObject(tempId, OpenMode.ForRead);
                var ids = new ObjectIdCollection();
                foreach (ObjectId id in srcBtr) ids.Add(id);

                if (ids.Count > 0)
                {
                    var map = new IdMapping();
                    // Cloning into the existing record keeps its ObjectId, so references to it
                    // still point at the same definition.
                    destDb.DeepCloneObjects(ids, targetBtr.ObjectId, map, false);
                }

                // Remove the temporary block and its contents.
                try
                {
                    // Cleanup errors are ignored; a leftover temporary block is erased at the
                    // start of the next clone.
                    var tempWrite = (BlockTableRecord)tr.GetObject(tempId, OpenMode.ForWrite);
                    var tmp = new List<ObjectId>();
                    foreach (ObjectId id in tempWrite) tmp.Add(id);
                    foreach (var id in tmp)
                    {
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                    }
                    tempWrite.Erase();
                }
                catch { }

                tr.Commit();
            }
        }
    }
}
