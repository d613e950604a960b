/*
 * Paints, selects, zooms to and isolates AutoCAD entities for the Model Browser, and keeps static
 * state so each change can be undone later. PaintIds always calls ClearHighlight first, so only
 * one painted set exists at a time, and it saves each entity's original colour in ColorBackups for
 * ClearHighlight to write back. FocusKeepOnly hides the other visible entities of the current
 * space and records them in HiddenForFocus, and RestoreFocusHidden or RestoreAll makes them
 * visible again. Whenever something is painted, the HIGHLIGHT system variable is set to 0 and its
 * earlier value is kept until ClearHighlight restores it. Database changes run under a document
 * lock and a transaction, and a failure on one entity is swallowed so the rest are still
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ADocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// AutoCAD-side visual helpers for the Model Browser: highlight selection and focus
    /// selection by hiding non-selected model entities. All calls run on the caller's
    /// UI thread.
    /// </summary>
    public static class AsModelBrowserVisual
    {
        /// <summary>
        /// HIGHLIGHT value from before the first suppression, or null when nothing is suppressed;
        /// the ??= in SuppressAcadSelectionOverlay keeps the first value across repeated paints, so
        /// the 0 set by the code is never saved as the original.
        /// </summary>
        private static object? _savedHighlight;
        /// <summary>
        /// Ids counted by PaintIds; an entity whose colour change failed is still added here.
        /// </summary>
        private static readonly List<ObjectId> Highlighted = new();
        /// <summary>
        /// Colour each entity had before painting, written back by ClearHighlight; PaintIds adds an
        /// entry only after the entity was opened for write.
        /// </summary>
        private static readonly List<(ObjectId Id, Color Color)> ColorBackups = [];
        /// <summary>
        /// Entities hidden by FocusKeepOnly; a set, so each id is made visible at most once.
        /// </summary>
        private static readonly HashSet<ObjectId> HiddenForFocus = new();

        /// <summary>Model Browser table colour (AutoCAD cyan) — used by Go to.</summary>
        public const short CyanAci = 4;

        public const short MagentaAci = 6;

        public const short RedAci = 1;

        public static int HighlightedCount => Highlighted.Count;
        public static int HiddenForFocusCount => HiddenForFocus.Count;

        /// <summary>
        /// Clear every highlight and restore the original entity colours.
        /// </summary>
        public static void ClearHighlight(ADocument doc)
        {
            // Restore AutoCAD's dotted selection overlay.
            RestoreAcadSelectionOverlay();

            // The overlay is restored above even when nothing is painted, because
            // RestoreAcadSelectionOverlay returns early by itself if nothing was saved.
            if (Highlighted.Count == 0 && ColorBackups.Count == 0)
                return;

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using Transaction tr = db.TransactionManager.StartTransaction();
                // Colours are restored from a snapshot; erased or non-entity ids are skipped
                // through the catch or the type test.
                foreach (var (objId, color) in ColorBackups.ToArray())
                {
                    try
                    {
                        if (tr.GetObject(objId, OpenMode.ForWrite, false) is not Entity ent)
                            continue;
                        ent.Color = color;
                        // Flags the entity for redraw so the restored colour shows; a failure here
                        // is ignored.
                        try { ent.RecordGraphicsModified(true); } catch { }
                    }
                    catch { }
                }

                foreach (ObjectId objId in Highlighted.ToArray())
                {
                    try
                    {
                        if (tr.GetObject(objId, OpenMode.ForRead, false) is Entity ent)
                            ent.Unhighlight();
                    }
                    catch { }
                }

                // Both lists are cleared after the commit even if some entities failed, so failed
                // ids are not retried by a later clear.
                tr.Commit();
                ColorBackups.Clear();
                Highlighted.Clear();
                UpdateScreen(doc);
            }
        }

        /// <summary>Paint arbitrary AutoCAD model-space entities with a colour (ACI).</summary>
        public static int PaintIds(
            ADocument doc,
            ObjectId[] ids,
            short aci,
            bool setImpliedSelection = true)
        {
            // Clearing first means a repeated paint records true original colours, not the
            // previous paint colour, as backups.
            ClearHighlight(doc);

            if (ids.Length == 0)
                return 0;

            // For example aci 4 (CyanAci) gives the Model Browser cyan.
            Color want = Color.FromColorIndex(ColorMethod.ByAci, aci);
            Database db = doc.Database;
            int count = 0;

            using (doc.LockDocument())
            {
                using Transaction tr = db.TransactionManager.StartTransaction();
                // A repeated id is painted once, so its backup keeps the original colour.
                foreach (ObjectId objId in ids.Distinct())
                {
                    try
                    {
                        if (tr.GetObject(objId, OpenMode.ForRead, false) is not Entity ent)
                            continue;
                        try
                        {
                            // Opened for read first so non-entities are skipped without a write
                            // open; the backup is added only once the upgrade succeeds.
                            ent.UpgradeOpen();
                            ColorBackups.Add((objId, ent.Color));
                            ent.Color = want;
                            try { ent.RecordGraphicsModified(true); } catch { }
                        }
                        catch { }

                        // Counted even when the inner paint step threw, so the return value is the
                        // number of distinct entities reached.
                        Highlighted.Add(objId);
                        count++;
                    }
                    catch { }
                }

                tr.Commit();

                // The implied selection gets the full ids array, including duplicates and ids that
                // were skipped.
                if (setImpliedSelection)
                    TrySetImpliedSelection(doc, ids);

                // Suppress dotted overlay only when we actually paint something.
                if (count > 0)
                    SuppressAcadSelectionOverlay();

                UpdateScreen(doc);
                return count;
            }
        }

        /// <summary>
        /// Resolves the rows to AutoCAD ids through AsModelBrowserService.ResolveAcadIds and paints
        /// them in the given colour.
        /// </summary>
        public static int PaintRows(
            ADocument doc,
            IEnumerable<ModelBrowserRow> rows,
            short aci,
            bool setImpliedSelection = true)
        {
            return PaintIds(doc, AsModelBrowserService.ResolveAcadIds(rows), aci, setImpliedSelection);
        }

        /// <summary>Paint AutoCAD model-space entities cyan (no AutoCAD dotted SELECT overlay).</summary>
        public static int HighlightIds(ADocument doc, ObjectId[] ids, bool setImpliedSelection = true)
        {
            return PaintIds(doc, ids, CyanAci, setImpliedSelection);
        }

        public static int HighlightRows(
            ADocument doc,
            IEnumerable<ModelBrowserRow> rows,
            bool setImpliedSelection = true)
        {
            var ids = AsModelBrowserService.ResolveAcadIds(rows);
            // The selection is set here, before painting, and PaintIds is told not to set it
            // again.
            if (setImpliedSelection && ids.Length > 0)
                TrySetImpliedSelection(doc, ids);
            return PaintIds(doc, ids, CyanAci, setImpliedSelection: false);
        }

        /// <summary>Select the entities, optionally paint them cyan and zoom to them.</summary>
        public static int GoTo(ADocument doc, ObjectId[] ids, bool highlight, bool zoom)
        {
            // An empty array returns 0 without touching the selection or the view.
            if (ids.Length == 0)
                return 0;

            TrySetImpliedSelection(doc, ids);

            if (highlight)
                PaintIds(doc, ids, CyanAci, setImpliedSelection: false);

            if (zoom)
                ZoomToIds(doc, ids);

            UpdateScreen(doc);
            // Returns the number of ids passed in, duplicates included, not the number painted.
            return ids.Length;
        }

        public static int GoToRows(
            ADocument doc,
            IEnumerable<ModelBrowserRow> rows,
            bool highlight,
            bool zoom)
        {
            return GoTo(doc, AsModelBrowserService.ResolveAcadIds(rows), highlight, zoom);
        }

        /// <summary>
        /// Hide every other entity in the current space, keeping only <paramref name="keepIds"/> visible.
        /// </summary>
        public static int FocusKeepOnly(ADocument doc, ObjectId[] keepIds)
        {
            // Null ids are dropped; if none remain, 0 is returned and any earlier focus is left as
            // it was.
            var keep = new HashSet<ObjectId>(keepIds.Where(id => !id.IsNull));
            if (keep.Count == 0)
                return 0;

            // Earlier hidden entities are shown first, so ones now in keep become visible and
            // HiddenForFocus holds only this call's entities.
            RestoreFocusHidden(doc);
            Database db = doc.Database;
            int hidden = 0;
            using (doc.LockDocument())
            {
                using Transaction tr = db.TransactionManager.StartTransaction();
                // Walks the current space from CurrentSpaceId, which need not be model space
                // despite the variable name.
                BlockTableRecord modelSpace =
                    (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId objId in modelSpace)
                {
                    if (keep.Contains(objId))
                        continue;
                    try
                    {
                        // Entities that were already invisible are neither recorded nor counted,
                        // so a restore leaves them hidden.
                        if (tr.GetObject(objId, OpenMode.ForRead, false) is not Entity ent || !ent.Visible)
                            continue;
                        ent.UpgradeOpen();
                        ent.Visible = false;
                        HiddenForFocus.Add(objId);
                        hidden++;
                    }
                    catch { }
                }

                tr.Commit();
                // The selection uses keepIds as given, null ids included.
                TrySetImpliedSelection(doc, keepIds);
                UpdateScreen(doc);
                return hidden;
            }
        }

        public static int FocusRows(ADocument doc, IEnumerable<ModelBrowserRow> rows)
        {
            return FocusKeepOnly(doc, AsModelBrowserService.ResolveAcadIds(rows));
        }

        /// <summary>
        /// Shows focus-hidden entities first; with clearHighlight false the paint stays and only
        /// the screen is redrawn.
        /// </summary>
        public static void RestoreAll(ADocument doc, bool clearHighlight = true)
        {
            RestoreFocusHidden(doc);
            if (clearHighlight)
                ClearHighlight(doc);
            else
                UpdateScreen(doc);
        }

        public static void ZoomToIds(ADocument doc, ObjectId[] ids)
        {
            if (ids.Length == 0)
                return;

            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (DocumentLock _ = doc.LockDocument())
            {
                using Transaction tr = db.TransactionManager.StartTransaction();
                // If no id yields extents, the view falls back to ZOOM Object on the ids.
                if (!TryGetExtents(ids, tr, out Extents3d ext))
                {
                    TryZoomCommand(ed, ids);
                    return;
                }

                tr.Commit();
                // The margin is 20% of the larger side plus 1500 drawing units; for extents 10000
                // wide and 4000 high, pad = 10000*0.2+1500 = 3500, so the window spans 3500 beyond
                // each side in X and Y, with Z left unchanged.
                double pad = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y)
                             * 0.20 + 1500;
                var min = new Autodesk.AutoCAD.Geometry.Point3d(
                    ext.MinPoint.X - pad,
                    ext.MinPoint.Y - pad,
                    ext.MinPoint.Z);
                var max = new Autodesk.AutoCAD.Geometry.Point3d(
                    ext.MaxPoint.X + pad,
                    ext.MaxPoint.Y + pad,
                    ext.MaxPoint.Z);

                try
                {
                    // ZOOM Window on the padded corners; any exception falls back to ZOOM Object.
                    ed.Command("_.ZOOM", "_W", min, max);
                }
                catch
                {
                    TryZoomCommand(ed, ids);
                }
            }
        }

        #region Internals

        /// <summary>
        /// Makes each focus-hidden entity visible again, upgrading to write only if it is still
        /// invisible, then clears the set even for ids that failed.
        /// </summary>
        private static void RestoreFocusHidden(ADocument doc)
        {
            if (HiddenForFocus.Count == 0)
                return;

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using Transaction tr = db.TransactionManager.StartTransaction();
                foreach (ObjectId objId in HiddenForFocus.ToArray())
                {
                    try
                    {
                        if (tr.GetObject(objId, OpenMode.ForRead, false) is not Entity ent)
                            continue;
                        if (!ent.Visible)
                        {
                            ent.UpgradeOpen();
                            ent.Visible = true;
                        }
                    }
                    catch { }
                }

                tr.Commit();
                HiddenForFocus.Clear();
            }
        }

        /// <summary>
        /// Combines the extents of every id that has them into one box and returns false when none
        /// contributed.
        /// </summary>
        private static bool TryGetExtents(ObjectId[] ids, Transaction tr, out Extents3d ext)
        {
            ext = default;
            bool any = false;
            foreach (ObjectId id in ids)
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity ent)
                        continue;
                    // GetObject throws for null or erased ids, and GeometricExtents for entities
                    // without extents. Such entities are skipped.
                    var e = ent.GeometricExtents;
                    // The first valid extents start the box and later ones grow it with
                    // AddExtents.
                    if (!any)
                    {
                        ext = e;
                        any = true;
                    }
                    else
                    {
                        ext.AddExtents(e);
                    }
                }
                catch { }
            }

            return any;
        }

        /// <summary>
        /// Replaces the implied selection with ids and runs ZOOM with the Object option; every
        /// error is ignored.
        /// </summary>
        private static void TryZoomCommand(Editor ed, ObjectId[] ids)
        {
            try
            {
                ed.SetImpliedSelection(Array.Empty<ObjectId>());
                ed.SetImpliedSelection(ids);
                ed.Command("_.ZOOM", "_O");
            }
            catch { }
        }

        /// <summary>
        /// Clears the implied selection before setting the new ids; if either call throws, the
        /// error is ignored.
        /// </summary>
        private static void TrySetImpliedSelection(ADocument doc, ObjectId[] ids)
        {
            try
            {
                doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                doc.Editor.SetImpliedSelection(ids);
            }
            catch { }
        }

        private static void UpdateScreen(ADocument doc)
        {
            try
            {
                doc.Editor.UpdateScreen();
            }
            catch { }
        }

        private static void SuppressAcadSelectionOverlay()
        {
            try
            {
                // HIGHLIGHT 0 turns off AutoCAD's selection highlighting so the painted colour
                // shows.
                _savedHighlight ??= AcAp.Application.GetSystemVariable("HIGHLIGHT");
                AcAp.Application.SetSystemVariable("HIGHLIGHT", 0);
            }
            catch { }
        }

        private static void RestoreAcadSelectionOverlay()
        {
            if (_savedHighlight == null)
                return;
            try
            {
                AcAp.Application.SetSystemVariable("HIGHLIGHT", _savedHighlight);
            }
            catch { }

            // Reset even if restoring failed, so a later suppression saves a fresh value.
            _savedHighlight = null;
        }
        #endregion
    }
}
