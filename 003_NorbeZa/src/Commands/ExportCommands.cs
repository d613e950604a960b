/*
 * Runs one export dialog from the active AutoCAD drawing and carries out what it chose: it gathers
 * the Advance Steel parts into an IFC model and writes it, copies the saved DWG, and queues native
 * output commands. ExportDialog requires a saved project, counts the pick-first selection for the
 * dialog and passes the result to Export. Export resolves the part scope, and ReadParts opens each
 * Advance Steel object inside one DocumentAccess and one AutoCAD transaction, then filters it and
 * describes it. AddFaces turns each part's detailed body into IFC faces, while Implied, Pick,
 * ModelParts and OpenFromAcad map between AutoCAD selection ids and Advance Steel objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorbeZa.AdvanceSteel;
using NorbeZa.Ifc;
using NorbeZa.UI;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Modeler;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;
using Point3d = Autodesk.AdvanceSteel.Geometry.Point3d;

namespace NorbeZa.Commands
{
    /// <summary>
    /// APEXPORT — one dialog for IFC, a DWG copy and the Advance Steel output formats.
    /// </summary>
    public sealed class ExportCommands
    {
        /// <summary>
        /// Three command names share one entry point; UsePickSet lets a selection made before the
        /// command reach SelectImplied.
        /// </summary>
        [CommandMethod("APEXPORT", CommandFlags.Modal | CommandFlags.UsePickSet)]
        [CommandMethod("APIFCEXPORT", CommandFlags.Modal | CommandFlags.UsePickSet)]
        [CommandMethod("APIFC", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void ExportDialog()
        {
            Document doc = AcApplication.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            if (doc is null || ed is null)
                return;

            // The IFC folder of the project is the default, so the drawing must be saved first.
            if (!DaldeVexProjectEnsure.TryEnsureSavedProject(doc, ed, out DaldeVexProjectPaths paths))
                return;

            // The dialog gets the size of the pre-command selection, which is 0 when nothing was
            // pre-selected. It also gets the project's IFC subfolder as the default output folder.
            var window = new IfcExportWindow(Implied(ed).Count, Path.Combine(paths.ProjectRoot, "IFC"));
            // If the dialog is closed, or it produces no choice, the command ends without
            // exporting anything.
            if (window.ShowDialog() != true || window.Result is null)
            {
                ed.WriteMessage("\nAPEXPORT cancelled.");
                return;
            }

            Export(doc, window.Result);
        }

        /// <summary>
        /// Does what the dialog chose: the IFC file, the DWG copy, then the ticked Advance Steel
        /// formats queued to run after this command. Returns the IFC path, or null when none was
        /// written.
        /// </summary>
        public static string Export(Document doc, IfcExportChoice choice)
        {
            Editor ed = doc.Editor;
            string dwg = doc.Database.Filename;
            // An empty Filename falls back to Model. For a drawing saved as A12.dwg the stem is
            // A12, the project is named A12 and the file is A12.ifc.
            string stem = string.IsNullOrWhiteSpace(dwg) ? "Model" : Path.GetFileNameWithoutExtension(dwg);
            string ifcPath = null;

            if (choice.WriteIfc)
            {
                // CurrentSelection reuses the pick-first set and Pick prompts now. Any other scope
                // gives null, which ReadParts takes to mean the whole model.
                List<AcadObjectId> picked = choice.Scope switch
                {
                    IfcExportScope.CurrentSelection => Implied(ed),
                    IfcExportScope.Pick => Pick(ed),
                    _ => null,
                };
                // An empty list means a selection scope found nothing, so no file is written and
                // ifcPath stays null. A null list skips this branch and exports the whole model.
                if (picked != null && picked.Count == 0)
                {
                    ed.WriteMessage("\nAPEXPORT: nothing selected, no IFC written.");
                }
                else
                {
                    var model = new ApIfcModel
                    {
                        ProjectName = stem,
                        FileName = stem + ".ifc",
                        ModelColours = choice.ModelColours
                    };
                    model.Parts.AddRange(ReadParts(doc, choice, picked));
                    ifcPath = Path.Combine(choice.OutputFolder, stem + ".ifc");
                    // The writer reports counts of written and skipped parts. Skipped parts are
                    // reported as bodiless, the faceless parts that AddFaces leaves when a body
                    // cannot be read.
                    ApIfcWriter.WriteFile(model, ifcPath, out ApIfcWriteResult result);
                    ed.WriteMessage("\nAPEXPORT IFC: " + result.Written + " part(s) → " + ifcPath
                        + (result.Skipped > 0 ? " (" + result.Skipped + " without a body left out)" : ""));
                }
            }

            // The copy is of the file on disk, so it holds the drawing as last saved.
            if (choice.WriteDwg)
            {
                // Failures such as a missing source file or a locked target are only reported, and
                // the queued commands below still run.
                try
                {
                    string copy = Path.Combine(choice.OutputFolder, Path.GetFileName(dwg));
                    Directory.CreateDirectory(choice.OutputFolder);
                    // Passing true for overwrite replaces an earlier copy with the same name in
                    // the output folder.
                    File.Copy(dwg, copy, true);
                    ed.WriteMessage("\nAPEXPORT DWG copy → " + copy);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nAPEXPORT DWG copy failed: " + ex.Message);
                }
            }

            // The trailing space submits each command line; they run after this command ends.
            foreach (string command in choice.NativeCommands)
                doc.SendStringToExecute(command + " ", true, false, false);

            // The result is null when WriteIfc was off or when the chosen scope selected nothing.
            return ifcPath;
        }

        /// <summary>
        /// The parts in scope that the ticks let through, with faces from each part's body, layer
        /// and colour from its AutoCAD entity. picked null means the whole model.
        /// </summary>
        private static List<ApIfcPart> ReadParts(Document doc, IfcExportChoice choice, List<AcadObjectId> picked)
        {
            var parts = new List<ApIfcPart>();
            // Handles are compared ignoring case, so the same handle written in different letter
            // case counts as one part.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The document access and the transaction stay open for the whole loop, because
            // objects and entities are read inside it. Both are committed only after every part
            // has been read, and an exception leaves the using blocks to dispose them without a
            // commit.
            using (DocumentAccess da = new DocumentAccess(DocumentManager.GetCurrentDocument()))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                // Selected AutoCAD ids are mapped to Advance Steel objects one at a time. Ids that
                // map to nothing come back as null and fail the type test below.
                foreach (FilerObject fo in picked == null ? ModelParts() : picked.Select(OpenFromAcad))
                {
                    // Only atomic elements that AsModelObjectKinds accepts as numberable parts go
                    // on; everything else, null included, is skipped.
                    if (fo is not AtomicElement atom || !AsModelObjectKinds.IsNumberablePart(fo))
                        continue;
                    // Several entities can stand for one part, which goes out once.
                    if (!seen.Add(fo.Handle))
                        continue;

                    bool plate = AsModelObjectKinds.IsPlateLike(fo);
                    bool bolt = AsModelObjectKinds.IsBolt(fo);
                    // A null role becomes an empty string, so the filter, the classifier and the
                    // Role property always receive a string.
                    string role = (atom.Role ?? "").Trim();
                    if (!IfcExportFilter.Include(choice, plate, bolt, AsExistingRole.IsExcluded(role), role))
                        continue;

                    // The part's AutoCAD entity supplies the layer and colour. When the entity
                    // cannot be opened, the part gets an empty layer and HasColour is false.
                    Entity entity = Representation(tr, fo);
                    Autodesk.AutoCAD.Colors.Color colour = entity?.Color;
                    // A ByLayer colour is replaced by the layer's own colour when that layer
                    // exists; otherwise the ByLayer colour is kept as it is.
                    if (colour != null && colour.IsByLayer && layers.Has(entity.Layer))
                        colour = ((LayerTableRecord)tr.GetObject(layers[entity.Layer], OpenMode.ForRead)).Color;
                    // Each channel is later scaled to the range 0 to 1: a value of 255 gives 1.0
                    // and 128 gives about 0.502. With no colour the channels come from
                    // Color.Empty.
                    System.Drawing.Color rgb = colour?.ColorValue ?? System.Drawing.Color.Empty;

                    string mark = AsNumberingSnapshot.Read(atom).SinglePartMark;
                    string name = AsModelObjectKinds.ObjectName(fo);
                    // The single-part mark names the part when there is one. With an empty mark,
                    // the object name from ObjectName is used instead, for both Name and
                    // ObjectType.
                    var part = new ApIfcPart
                    {
                        Kind = ApIfcClassify.Kind(plate, bolt, role),
                        Name = string.IsNullOrWhiteSpace(mark) ? name : mark,
                        Description = role,
                        ObjectType = name,
                        Tag = fo.Handle,
                        Layer = entity?.Layer ?? "",
                        HasColour = colour != null,
                        Red = rgb.R / 255d,
                        Green = rgb.G / 255d,
                        Blue = rgb.B / 255d
                    };
                    part.Properties.Add(("Role", role));
                    part.Properties.Add(("Mark", mark));
                    part.Properties.Add(("Section", name));
                    part.Properties.Add(("Material", atom.Material));
                    part.Properties.Add(("Handle", fo.Handle));
                    AddFaces(part, atom);
                    parts.Add(part);
                }

                tr.Commit();
                da.Commit();
            }

            return parts;
        }

        /// <summary>A part whose body cannot be read keeps no faces, and the writer leaves it out.</summary>
        private static void AddFaces(ApIfcPart part, AtomicElement atom)
        {
            try
            {
                // Any failure while reading the body or its faces is swallowed. Faces added before
                // the failure stay on the part, and a part with none is left out by the writer.
                ModelerBody body = atom.GetModeler(BodyContext.eBodyContext.kDetailed);
                body.getBrepInfo(out Point3d[] vertices, out FaceInfo[] faces);
                // The vertex tuples keep the body's vertex order, so the indices in the face
                // contours point straight into this list.
                var points = vertices.Select(p => (p.x, p.y, p.z)).ToList();
                foreach (FaceInfo info in faces)
                {
                    // A face that the mesh helper cannot build comes back as null and is dropped;
                    // the rest of the body is still exported.
                    ApIfcFace face = ApIfcMesh.FaceFromContours(points, info.OuterContour, info.InnerContours);
                    if (face != null)
                        part.Faces.Add(face);
                }
            }
            catch
            {
            }
        }

        private static IEnumerable<FilerObject> ModelParts()
        {
            using (ClassTypeFilter filter = new ClassTypeFilter(false))
            {
                AsModelObjectKinds.AcceptBeamsPlatesSpecialsAndBolts(filter);
                ObjectId[] ids = Array.Empty<ObjectId>();
                DatabaseManager.GetModelObjectIds(ref ids, filter);
                // A null result from the query counts as empty, and null ids are dropped. ToList
                // opens every object before the filter is disposed, so the sequence is never
                // evaluated after the using block ends.
                return (ids ?? Array.Empty<ObjectId>()).Where(id => !id.IsNull()).Select(id => DatabaseManager.Open(id)).ToList();
            }
        }

        private static Entity Representation(Transaction tr, FilerObject fo)
        {
            // The representation id is turned into an AutoCAD ObjectId through its old id. Any
            // failure gives null instead of stopping the export.
            try { return tr.GetObject(new AcadObjectId(DatabaseManager.GetReprId(fo).AsOldId()), OpenMode.ForRead) as Entity; }
            catch { return null; }
        }

        private static FilerObject OpenFromAcad(AcadObjectId acadId)
        {
            try
            {
                // The AutoCAD id is wrapped as an Advance Steel id. The lookup is tried with false
                // and then with true, and only when both return a null id does the method return
                // null.
                var asId = new ObjectId(acadId.OldIdPtr);
                ObjectId fid = DatabaseManager.GetFilerObjectId(asId, false);
                if (fid.IsNull()) fid = DatabaseManager.GetFilerObjectId(asId, true);
                return fid.IsNull() ? null : DatabaseManager.Open(fid);
            }
            catch { return null; }
        }

        private static List<AcadObjectId> Implied(Editor ed)
        {
            PromptSelectionResult r = ed.SelectImplied();
            // Without an OK pick-first set this returns an empty list, never null, so the dialog
            // shows 0 and Export reports that nothing was selected.
            return r.Status == PromptStatus.OK && r.Value != null ? r.Value.GetObjectIds().ToList() : new List<AcadObjectId>();
        }

        private static List<AcadObjectId> Pick(Editor ed)
        {
            PromptSelectionResult r = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Advance Steel parts to export: "
            });
            // Cancelling the prompt also gives an empty list, which Export reports as nothing
            // selected.
            return r.Status == PromptStatus.OK && r.Value != null ? r.Value.GetObjectIds().ToList() : new List<AcadObjectId>();
        }
    }
}
