/*
 * Collects Advance Steel cameras from the editor's pickfirst selection, or from handles saved in a
 * text file when nothing is selected. Under a document lock it processes each camera in turn. A
 * camera with no detail style gets the fixed style key and location. A blank or "None" camera type
 * becomes "Overview". Each camera is then written back. The camera ids are reselected and their
 * handles rewritten to the pick file, so a later run with an empty selection finds the same
 * cameras. Both entry points go through Prepare; PrepareForCommand discards every exception and
 * the count.
 */
using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionHelper;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Camera = Autodesk.AdvanceSteel.ConstructionHelper.Camera;

namespace NorbeZa.Commands
{
    /// <summary>
    /// APCAM2MODELPREP — selects cameras, gives them the AP Model Space style when unset, and stores the picks in a file.
    /// </summary>
    public sealed class Cam2ModelCommands
    {
        /// <summary>AP Model Space "Detail Style" for camera to model exports.</summary>
        public const int FallbackStyleKey = 28150;

        /// <summary>Detail style location used with the fallback style.</summary>
        public const int FallbackStyleLocation = 2;

        /// <summary>Pick file written next to the drawing.</summary>
        public const string PickFileName = "cam2model-selection.txt";

        [CommandMethod("APCAM2MODELPREP")]
        public void Prep()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = AcApplication.DocumentManager.MdiActiveDocument;
            // With no active drawing the command ends without a message.
            if (doc == null)
                return;

            // Prepare prints the per-camera breakdown itself when it finds cameras; this adds a
            // second line, and for zero cameras it is the only message.
            int n = Prepare(doc, doc.Editor);
            doc.Editor.WriteMessage(n == 0
                ? "\nAP Model Space — select the cameras first, then press the purple button.\n"
                : "\nAP Model Space — " + n + " camera(s). A style already on a camera is kept.\n");
        }

        /// <summary>Prepares the current selection without messages on failure.</summary>
        public static void PrepareForCommand()
        {
            // Any exception from the document lookup or Prepare is swallowed, and the returned
            // count is dropped, so a caller never sees success or failure.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = AcApplication.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;
                Prepare(doc, doc.Editor);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selection → camera filter → AP Model Space for cameras with no model style.
        /// Writes the pick file so a later run can use it.
        /// </summary>
        private static int Prepare(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed)
        {
            // A live pickfirst selection always wins; the pick file is read only when that
            // selection is empty, so a stale file never overrides what the user picked.
            List<ObjectId> implied = ReadImplied(ed);
            if (implied.Count == 0)
                implied = ReadHandleFile(doc);

            // cameras holds only ids that opened as Camera. kept and changed can sum to less than
            // cameras.Count when reading or setting DetailStyle throws, because that camera is
            // still counted.
            var cameras = new List<ObjectId>();
            int kept = 0;
            int changed = 0;
            int typed = 0;
            // The lock is held for the whole loop, so every property change and WriteToDb runs
            // with the document locked.
            using (doc.LockDocument())
            {
                foreach (ObjectId id in implied)
                {
                    Camera camera = OpenCamera(id);
                    if (camera is null)
                        continue;
                    cameras.Add(id);
                    // Style, type and write each sit in their own try, so a failure in one step
                    // still lets the later steps run for the same camera.
                    try
                    {
                        // A positive DetailStyle is treated as already styled and kept; zero or a
                        // negative value gets FallbackStyleLocation and FallbackStyleKey.
                        if (camera.DetailStyle > 0)
                        {
                            kept++;
                        }
                        else
                        {
                            camera.DetailStyleLocation = FallbackStyleLocation;
                            camera.DetailStyle = FallbackStyleKey;
                            changed++;
                        }
                    }
                    catch
                    {
                    }

                    // Cameras with a blank or "None" type get the Overview type.
                    try
                    {
                        // A null type is handled like an empty one. For example, "" or "none"
                        // becomes "Overview", while any other value is left as it is.
                        string t = camera.CameraType ?? "";
                        if (t.Length == 0 ||
                            t.Equals("None", StringComparison.OrdinalIgnoreCase))
                        {
                            camera.CameraType = "Overview";
                            typed++;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // WriteToDb runs even when neither edit was made; if it throws, the
                        // failure is ignored and the camera still counts as found.
                        camera.WriteToDb();
                    }
                    catch
                    {
                    }
                }
            }

            // The selection and pick file are replaced only when at least one camera was found;
            // with zero cameras the old pick file stays, so the next run can still fall back to
            // it.
            if (cameras.Count > 0)
            {
                try
                {
                    // Reselecting only the camera ids removes any non-camera objects from the
                    // pickfirst set.
                    ed.SetImpliedSelection(cameras.ToArray());
                }
                catch
                {
                }

                WriteHandleFile(doc, cameras);
            }

            if (cameras.Count > 0)
            {
                ed.WriteMessage("\nAP Model Space — " + cameras.Count + " camera(s), " +
                    kept + " already had a style, " + changed + " set to AP Model Space.");
                if (typed > 0)
                    ed.WriteMessage(" " + typed + " had no type, set to Overview.");
            }

            return cameras.Count;
        }

        /// <summary>
        /// A non-OK status, such as an empty pickfirst set, or any exception gives an empty list,
        /// which makes Prepare fall back to the pick file. Null ids are dropped.
        /// </summary>
        private static List<ObjectId> ReadImplied(Editor ed)
        {
            var list = new List<ObjectId>();
            try
            {
                PromptSelectionResult r = ed.SelectImplied();
                if (r.Status != PromptStatus.OK || r.Value is null)
                    return list;
                foreach (ObjectId id in r.Value.GetObjectIds())
                    if (!id.IsNull)
                        list.Add(id);
            }
            catch
            {
            }

            return list;
        }

        private static Camera OpenCamera(ObjectId acadId)
        {
            try
            {
                if (acadId.IsNull)
                    return null;
                // The AutoCAD id is rebuilt as an Advance Steel id from its raw pointer. The filer
                // lookup is tried with false and then with true. Null comes back for a null id,
                // when neither lookup finds a filer object, for non-Camera objects, and on any
                // exception, so the caller just skips.
                var advance = new global::Autodesk.AdvanceSteel.CADLink.Database.ObjectId(acadId.OldIdPtr);
                global::Autodesk.AdvanceSteel.CADLink.Database.ObjectId filer =
                    DatabaseManager.GetFilerObjectId(advance, false);
                if (filer.IsNull())
                    filer = DatabaseManager.GetFilerObjectId(advance, true);
                if (filer.IsNull())
                    return null;
                return DatabaseManager.Open(filer) as Camera;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Pick file beside the drawing (temp folder when unsaved).</summary>
        public static string PickFile(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // The temp folder is the default. It is replaced by the drawing's folder only when
            // Filename is non-blank and that directory exists. For example, C:\Jobs\A\plan.dwg
            // gives C:\Jobs\A\cam2model-selection.txt.
            string folder = System.IO.Path.GetTempPath();
            try
            {
                string path = doc.Database.Filename;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    string dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
                        folder = dir;
                }
            }
            catch
            {
            }

            return System.IO.Path.Combine(folder, PickFileName);
        }

        private static void WriteHandleFile(Autodesk.AutoCAD.ApplicationServices.Document doc, List<ObjectId> cameras)
        {
            try
            {
                // Each handle is stored in its hexadecimal string form, one per line. Ids that do
                // not open as Entity are left out. Any failure abandons the write without a
                // message.
                var handles = new List<string>();
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in cameras)
                        if (tr.GetObject(id, OpenMode.ForRead) is Entity entity)
                            handles.Add(entity.Handle.ToString());
                    tr.Commit();
                }

                // WriteAllLines replaces any previous pick file completely.
                System.IO.File.WriteAllLines(PickFile(doc), handles);
            }
            catch
            {
            }
        }

        private static List<ObjectId> ReadHandleFile(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var list = new List<ObjectId>();
            try
            {
                string path = PickFile(doc);
                if (!System.IO.File.Exists(path))
                    return list;
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (string line in System.IO.File.ReadAllLines(path))
                    {
                        string h = line.Trim();
                        if (h.Length == 0)
                            continue;
                        // Lines are parsed as hexadecimal to match Handle.ToString. Blank lines,
                        // non-hex text and handles this database cannot resolve are skipped.
                        if (!long.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out long v))
                            continue;
                        var handle = new Handle(v);
                        if (!doc.Database.TryGetObjectId(handle, out ObjectId id) || id.IsNull)
                            continue;
                        list.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }

            return list;
        }
    }
}
