/*
 * Builds a material list from Advance Steel model parts. The command takes the user's selection,
 * or the whole model when nothing is picked, and opens each part as a FilerObject. AddFiler turns
 * each orderable part into a BomPiece carrying its mark, category, size and weight. Parts whose
 * role marks them as excluded existing steel go to a separate reference list instead. Pieces are
 * deduplicated by handle and aggregated into a report, then written as HTML, CSV and a pack note
 * into an output folder after older files there are archived. All model reads happen inside one
 * DocumentAccess scope, and most property reads swallow errors so one bad object yields empty or
 * zero values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorbeZa.AdvanceSteel;
using NorbeZa.Bom;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace NorbeZa.Commands
{
    /// <summary>
    /// Mezz UK material list from Advance Steel parts (beams, plates, specials, bolts).
    /// </summary>
    public sealed class AsBomCommands
    {
        /// <summary>
        /// Both command names run this same method.
        /// </summary>
        [CommandMethod("APASMATERIALBOM", CommandFlags.Modal)]
        [CommandMethod("APMATERIALBOM", CommandFlags.Modal)]
        public void MaterialList()
        {
            // With no active document or editor the command exits without a message.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            if (doc == null || ed == null) return;

            // When the project check returns false the command stops before anything is read or
            // written.
            if (!DaldeVexProjectEnsure.TryEnsureSavedProject(
                    doc, ed, out DaldeVexProjectPaths paths, forceSaveAsWhenUnsaved: true)) return;

            ed.WriteMessage("\nAPASMATERIALBOM v0.22.50"
                            + " — Mezz UK material list from Advance Steel parts.");
            ed.WriteMessage("\nSelect Advance Steel objects (Enter = all beams/plates/fixings in model)...");

            // pieces holds orderable parts. reference holds excluded existing parts and is filled
            // from ref0 only after the model read finishes.
            List<BomPiece> pieces = new List<BomPiece>();
            List<BomPiece> reference = new List<BomPiece>();
            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect Advance Steel members and plates: ",
                    AllowDuplicates = false
                };
                // Only Cancel aborts. Any other non-OK status, such as pressing Enter, falls
                // through to the whole-model collection below.
                PromptSelectionResult psr = ed.GetSelection(pso);
                if (psr.Status == PromptStatus.Cancel) return;

                // excluded is passed by ref through TryAdd or CollectAll into AddFiler, which
                // increments it once per excluded existing part.
                int excluded = 0;
                List<BomPiece> ref0 = new List<BomPiece>();
                // Every FilerObject is opened inside this scope. BomPiece fields receive the
                // extracted strings and numbers, and those are what is used after the scope ends.
                using (DocumentAccess da = new DocumentAccess(DocumentManager.GetCurrentDocument()))
                {
                    // An OK result with an empty set also falls through to CollectAll.
                    if (psr.Status == PromptStatus.OK && psr.Value != null && psr.Value.Count > 0)
                    {
                        foreach (AcadObjectId acadId in psr.Value.GetObjectIds())
                            TryAdd(acadId, pieces, ref excluded, ref0);
                    }
                    else
                        CollectAll(pieces, ref excluded, ref0);
                    da.Commit();
                    if (excluded > 0)
                        ed.WriteMessage("\n  Existing on the list as reference only: " + excluded
                            + " (quantity 0, not ordered).");
                    reference = ref0;
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while reading aborts the command before any file is written.
                ed.WriteMessage("\nAPASMATERIALBOM: could not read model: " + ex.Message);
                return;
            }

            // Keeps the first piece per handle, compared case-insensitively, so an object reached
            // twice counts once. The reference list is not deduplicated here.
            pieces = pieces.GroupBy(p => p.Handle, StringComparer.OrdinalIgnoreCase)
                           .Select(g => g.First()).ToList();

            // Stops only when both lists are empty, so a model holding only excluded existing
            // parts still gets a report.
            if (pieces.Count == 0 && reference.Count == 0)
            {
                ed.WriteMessage("\nAPASMATERIALBOM: no Advance Steel beams/plates/fixings found. "
                                + "Select AS parts or run after Mezz/Stair create.");
                return;
            }

            string dwgPath = SafeDwgName(doc);
            // For a drawing named Frame.dwg the title is "Frame". A blank name falls back to
            // "Material List".
            string title = string.IsNullOrWhiteSpace(dwgPath) ? "Material List" : Path.GetFileNameWithoutExtension(dwgPath);
            // With only reference pieces, aggregation is skipped and an empty report carrying just
            // the title and drawing name is used.
            BomReport report = pieces.Count == 0
                ? new BomReport { JobTitle = title, DrawingName = dwgPath }
                : BomAggregator.Build(pieces, title, dwgPath);
            report.ReferenceLines = ReferenceLinesOf(reference);

            string folder = BomReportWriter.ResolveOutputFolder(doc.Database.Filename, "BOM");
            // Previous files are moved away before the new ones are written, and the count is only
            // echoed when something moved.
            int archived = DaldeVexProjectArchive.ArchiveExisting(folder);
            if (archived > 0)
                ed.WriteMessage("\n  Archived " + archived + " previous BOM file(s) → "
                                + "Old Files" + "\\");
            // Counts design-steel pieces for which neither the order mark nor the single-part mark
            // counts as issued. Bolts and plates never fall in these categories.
            int unnumbered = pieces.Count(p => IsDesignBomCategory(p.Category)
                && !AsNumberingRules.HasIssuedMark(p.Mark)
                && !AsNumberingRules.HasIssuedMark(p.SingleMark));
            if (unnumbered > 0)
                ed.WriteMessage(
                    "\n  WARNING: " + unnumbered + " steel part(s) have no APASNUM3D mark (BOM will show —)."
                    + "\n  Mezz Live / Replace last creates a new unnumbered frame."
                    + "\n  Run APASNUMBER3D then Material List again — otherwise Designer columns stay NO LOAD and ProSteel cannot use this pack.");
            // All output names share one stem and one timestamp, so the HTML, CSV, topology and
            // pack files from one run belong together.
            string stem = BomExportNames.SafeStem(dwgPath);
            string stamp = BomExportNames.StampNow();
            string htmlPath = Path.Combine(folder, BomExportNames.BomHtml(stem, stamp));
            string csvPath = Path.Combine(folder, BomExportNames.BomCsv(stem, stamp));
            string packPath = Path.Combine(folder, BomExportNames.BomPack(stem, stamp));

            // A failure writing the HTML or CSV aborts the command, while a failure of the pack
            // note further down only prints a message.
            try
            {
                string logo = BomReportWriter.TryFindLogoPng();
                File.WriteAllText(htmlPath, BomReportWriter.WriteHtml(report, logo));
                File.WriteAllText(csvPath, BomReportWriter.WriteCsv(report));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nAPASMATERIALBOM write failed: " + ex.Message);
                return;
            }

            // The topology export uses the same folder, stem and stamp. The pack note below lists
            // the topology names derived from that stem and stamp.
            AsTopologyCommands.TryWriteBesideBom(doc, folder, stem, stamp, ed);

            try
            {
                File.WriteAllText(packPath, BomReportWriter.WritePackReadme(
                    report,
                    Path.GetFileName(htmlPath),
                    Path.GetFileName(csvPath),
                    BomExportNames.TopoMembers(stem, stamp),
                    BomExportNames.TopoNodes(stem, stamp)));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nAPASMATERIALBOM pack note failed: " + ex.Message);
            }

            ed.WriteMessage("\nAPASMATERIALBOM done: " + report.PieceCount + " pieces → "
                            + report.Lines.Count + " order lines"
                            + $" · ≈{report.TotalWeightKg:0.#} kg"
                            + "\n  HTML (PDF button): " + htmlPath
                            + "\n  CSV:  " + csvPath
                            + "\n  Pack: " + packPath);

            // Echoes at most the first 12 order lines, and the remainder is reported as a count.
            foreach (BomLine line in report.Lines.Take(12))
                ed.WriteMessage($"\n  {line.LineNo,3}. {line.Mark,-8} ×{line.Qty,-3}  {line.Category,-12}  {line.Description}  {line.SizeNote}  {line.TotalWeightKg:0.#} kg");
            if (report.Lines.Count > 12)
                ed.WriteMessage($"\n  … {report.Lines.Count - 12} more lines in the HTML/CSV report.");
            ed.WriteMessage("\n  Opening folder (use CSV for Designer): " + folder);
            TryOpenFolder(folder);
        }

        /// <summary>
        /// The filter accepts beams, plates, specials and bolts. If the filtered query returns
        /// nothing, the query is repeated without a filter, and AddFiler's own checks reject
        /// non-parts. Null ids and objects that throw on open are skipped silently.
        /// </summary>
        private static void CollectAll(List<BomPiece> pieces, ref int excludedExisting, List<BomPiece> reference)
        {
            using (ClassTypeFilter filter = new ClassTypeFilter(false))
            {
                AsModelObjectKinds.AcceptBeamsPlatesSpecialsAndBolts(filter);
                ObjectId[] ids = Array.Empty<ObjectId>();
                DatabaseManager.GetModelObjectIds(ref ids, filter);
                if (ids == null || ids.Length == 0)
                    DatabaseManager.GetModelObjectIds(ref ids);
                if (ids == null) return;

                foreach (ObjectId id in ids)
                {
                    if (id.IsNull()) continue;
                    try
                    {
                        FilerObject fo = DatabaseManager.Open(id);
                        if (fo != null) AddFiler(fo, pieces, ref excludedExisting, reference);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Entities that don't map to an Advance Steel object come back null from OpenFromAcad and
        /// are ignored.
        /// </summary>
        private static void TryAdd(AcadObjectId acadId, List<BomPiece> pieces, ref int excludedExisting, List<BomPiece> reference)
        {
            FilerObject fo = OpenFromAcad(acadId);
            if (fo != null) AddFiler(fo, pieces, ref excludedExisting, reference);
        }

        /// <summary>
        /// Converts the AutoCAD id to an Advance Steel id through its old pointer. The filer id is
        /// looked up with the flag false first and with true only when that gives a null id. Any
        /// exception returns null.
        /// </summary>
        private static FilerObject OpenFromAcad(AcadObjectId acadId)
        {
            try
            {
                if (acadId.IsNull) return null;
                ObjectId asId = new ObjectId(acadId.OldIdPtr);
                ObjectId fid = DatabaseManager.GetFilerObjectId(asId, false);
                if (fid.IsNull()) fid = DatabaseManager.GetFilerObjectId(asId, true);
                return fid.IsNull() ? null : DatabaseManager.Open(fid);
            }
            catch { return null; }
        }

        /// <summary>
        /// Gates the object, then either records it as a reference piece or resolves its mark,
        /// category, dimensions, weight and grouping key into one BomPiece. The kind flags are read
        /// before the part check because later branches depend on them.
        /// </summary>
        private static void AddFiler(FilerObject fo, List<BomPiece> pieces, ref int excludedExisting, List<BomPiece> reference)
        {
            bool isPlate = AsModelObjectKinds.IsPlateLike(fo);
            bool isBeam = AsModelObjectKinds.IsBeam(fo);
            bool isBolt = AsModelObjectKinds.IsBolt(fo);
            if (!AsModelObjectKinds.IsNumberablePart(fo)) return;
            if (fo is not AtomicElement atom) return;
            if (isBolt)
            {
                // A bolt pattern is kept only if it has an item number or its numbering snapshot
                // marks it as a single part used for the BOM.
                string boltItem = "";
                try { boltItem = (atom.ItemNumber ?? "").Trim(); } catch { }
                AsNumberingSnapshot boltSnap = AsNumberingSnapshot.Read(atom);
                if (boltItem.Length == 0 && !boltSnap.SinglePartUsedForBom)
                    return; // helper Screw Bolt Pattern without Mezz item number
            }

            // SafeRole returns the trimmed role, or "" when it is blank or unreadable.
            string role = SafeRole(atom);
            if (AsExistingRole.IsExcluded(role))
            {
                // Excluded parts keep only handle, section, material and plate flag.
                // ReferenceLinesOf later gives them quantity 0.
                excludedExisting++;
                string eDesc = SafeSection(fo);
                reference.Add(new BomPiece
                {
                    Handle = SafeHandle(fo),
                    Role = "Existing — Excluded",
                    Category = "Existing — Excluded",
                    Description = eDesc,
                    Material = SafeProp(() => atom.Material),
                    IsPlate = isPlate
                });
                return;
            }
            // A bolt with a blank role is relabelled "Bolt" so that CategoryOf and the prefix
            // lookup treat it as a fastener.
            if (isBolt && AsRolePrefixMap.IsBlankRole(role))
                role = "Bolt"; // "Helper Screw Bolt Pattern" etc — name/size still identify the bolt
            string desc = SafeSection(fo);
            string mat = SafeProp(() => atom.Material);
            string coatRaw = SafeProp(() => atom.Coating);
            bool vert = isBeam && IsVertical(fo);

            // Live BOM: Mezz may not match APASNUM3D yet — derive the same prefix rules.
            AsNumberingSnapshot snap = AsNumberingSnapshot.Read(atom);
            var resolved = AsRolePrefixMap.Resolve(role, isPlate, vert, desc);
            string mark0 = resolved.Item1;
            string fileRole = resolved.Item2;
            AsNumberingMode mode = AsNumberingPolicy.ForRole(role, isPlate, vert, fileRole);
            string singleMark = snap.SinglePartMark;
            string mainMark = snap.MainPartMark;
            // Splits the prefixes off the single-part and main-part marks. If they form a welded
            // child pair, the mode is forced to ParentAssemblyChild, overriding the role policy.
            AsNumberingRules.SplitPrefixNumber(singleMark, out string parentPfx, out _);
            AsNumberingRules.SplitPrefixNumber(mainMark, out string childPfx, out _);
            if (ModelBrowserGrouping.IsWeldedChildPair(parentPfx, childPfx))
                mode = AsNumberingMode.ParentAssemblyChild;

            // issuedMark feeds the AssemblyMark column, while orderMark becomes the printed Mark
            // after the bare-prefix and bolt handling below.
            string issuedMark = AsNumberingRules.IssuedMarkForBom(mark0, fileRole, mode, singleMark, mainMark);
            string orderMark = AsNumberingRules.IssuedMarkForOrder(mark0, fileRole, mode, singleMark, mainMark);
            // Dimensions and weight stay 0 unless a branch below sets them. Bolts keep all of them
            // at 0.
            double lenMm = 0, widMm = 0, thkMm = 0, beamLen = 0, beamKg = 0;
            bool timber = IsTimber(role, mat);
            string cat = CategoryOf(role, isPlate, timber, isBeam && IsVertical(fo), isBolt);
            string outDesc = desc;
            string supplier = "";
            string itemNumber = "";
            // pairCount is 1 for beams and plates. For bolts it becomes the number of bolts in the
            // pattern, never below 1.
            int pairCount = 1;

            if (isBolt && fo is ScrewBoltPattern sb)
            {
                pairCount = Math.Max(1, AsModelObjectKinds.BoltCount(sb));
                try { itemNumber = (sb.ItemNumber ?? "").Trim(); } catch { }
                // The catalog entry fills the item number, coating and grade only when the model's
                // value is blank. Supplier and order description always come from the catalog.
                FastenerCatalog.Spec bolt = FastenerCatalog.Lookup(itemNumber,
                    sb.ScrewDiameter, SafeProp(() => sb.Standard), false, false);
                if (string.IsNullOrWhiteSpace(itemNumber))
                    itemNumber = bolt.ItemNumber;
                supplier = bolt.Supplier;
                outDesc = bolt.OrderDescription;
                beamLen = 0;
                beamKg = 0;
                if (string.IsNullOrWhiteSpace(coatRaw))
                    coatRaw = bolt.Coating;
                if (string.IsNullOrWhiteSpace(mat))
                    mat = bolt.Grade;
            }
            else if (isBeam && fo is Beam beam)
            {
                // beamLen is the start-to-end distance. lenMm is the cut length computed from that
                // distance and the summed shortenings.
                beamLen = SystemLengthMm(beam);       // merged AS member span (cl→cl)
                lenMm = BeamCutLength.CutMm(beamLen, ShorteningMm(beam)); // weight/BOM use full cut piece
                // If the span could not be read (0 from SystemLengthMm), the cut length stands in
                // so the span column is not left at 0.
                if (beamLen <= 1) beamLen = lenMm;
                // Weight is estimated from the section name and cut length. When the estimate is
                // not positive, a weight property read by reflection is used instead.
                beamKg = BomWeightEstimator.BeamKg(desc, lenMm);
                if (beamKg <= 0) beamKg = TryAsWeightKg(atom);
                outDesc = string.IsNullOrWhiteSpace(outDesc) ? "Steel beam" : outDesc;
            }
            else if (isPlate && fo is Plate plate)
            {
                // SafeSection returns "" for plates, so a plate's description falls back to the
                // timber deck default or to its category.
                thkMm = SafeThick(plate);
                TryPlateSize(plate, out lenMm, out widMm);
                if (timber && string.IsNullOrWhiteSpace(outDesc)) outDesc = "Chipboard deck P6";
                else if (string.IsNullOrWhiteSpace(outDesc)) outDesc = cat;
                beamKg = BomWeightEstimator.PlateKg(lenMm, widMm, thkMm, timber);
                if (beamKg <= 0) beamKg = TryAsWeightKg(atom);
            }

            // Bolts group by item number, or by order description when the item number is blank.
            // Other parts group by description, material, coating, rounded sizes and category. A
            // beam described "UB 203x133x25" in S355 with no coating, a length of 5998.6 and
            // category Primary gives "UB 203X133X25|S355|-|5999|0|0|Primary". The key uses the raw
            // material, so a blank material gives "-" even though the piece shows a default grade.
            string equalKey = isBolt
                ? (itemNumber.Length > 0 ? itemNumber.ToUpperInvariant() : outDesc.ToUpperInvariant())
                : $"{Norm(desc)}|{Norm(mat)}|{Norm(coatRaw)}|{Math.Round(lenMm)}|{Math.Round(widMm)}|{Math.Round(thkMm, 2)}|{cat}";

            string bomMark = orderMark;
            // A mark that is only a prefix with no number is shown blank. Bolts then replace the
            // mark with the catalog assembly mark for their item number.
            if (IsBarePrefix(bomMark))
                bomMark = "";
            if (isBolt)
                bomMark = FastenerCatalog.AssemblyMarkFor(itemNumber);

            pieces.Add(new BomPiece
            {
                Handle = SafeHandle(fo),
                Mark = bomMark,
                SingleMark = singleMark,
                AssemblyMark = AsNumberingRules.HasIssuedMark(issuedMark)
                    ? AsNumberingRules.ToAssemblyMark(issuedMark) : "",
                Role = role, Category = cat,
                Description = outDesc,
                Material = string.IsNullOrWhiteSpace(mat) ? (timber ? "Timber" : "S355") : mat,
                Coating = coatRaw,
                IsPlate = isPlate,
                LengthMm = lenMm,
                SystemLengthMm = beamLen,
                WidthMm = widMm, ThicknessMm = thkMm,
                UnitWeightKg = beamKg,
                EqualKey = equalKey,
                ItemNumber = itemNumber,
                Supplier = supplier,
                Count = pairCount,
                NumberingMode = mode
            });
        }

        /// <summary>
        /// True only when the whole trimmed mark equals one of these prefixes, ignoring case. "C"
        /// is true, while "C12" and null are false.
        /// </summary>
        private static bool IsBarePrefix(string mark)
        {
            string m = (mark ?? "").Trim();
            return m.Equals("C", StringComparison.OrdinalIgnoreCase)
                || m.Equals("P", StringComparison.OrdinalIgnoreCase)
                || m.Equals("S", StringComparison.OrdinalIgnoreCase)
                || m.Equals("TK", StringComparison.OrdinalIgnoreCase)
                || m.Equals("BP", StringComparison.OrdinalIgnoreCase)
                || m.Equals("EP", StringComparison.OrdinalIgnoreCase)
                || m.Equals("CLT", StringComparison.OrdinalIgnoreCase)
                || m.Equals("TIE", StringComparison.OrdinalIgnoreCase)
                || m.Equals("BO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The order of checks decides the category. A role "Cold Rolled Beam" gives Secondary
        /// because the Cold test runs before the Beam test. A blank role gives "(no role)" even for
        /// plates and timber.
        /// </summary>
        private static string CategoryOf(string role, bool isPlate, bool timber, bool vertical,
            bool isBolt = false)
        {
            if (isBolt || role.Equals("Bolt", StringComparison.OrdinalIgnoreCase)) return "Bolt";
            if (AsRolePrefixMap.IsBlankRole(role)) return "(no role)";
            if (timber) return "Timber";
            if (isPlate)
            {
                if (Contains(role, "Base")) return "Base plate";
                if (Contains(role, "End")) return "End plate";
                if (Contains(role, "Cleat")) return "Cleat";
                return "Plate";
            }
            if (Contains(role, "Column")) return "Column";
            if (Contains(role, "Tie")) return "Tie";
            if (Contains(role, "Cold") || Contains(role, "Purlin") || Contains(role, "Floorbeam") || Contains(role, "Floor Beam"))
                return "Secondary";
            if (Contains(role, "Beam") || Contains(role, "Horizontal")) return "Primary";
            return "Beam";
        }

        /// <summary>
        /// A role "Timber Deck" is timber, "Landing Deck" is not, and any role counts as timber
        /// when the material names Timber, Chipboard or Wood.
        /// </summary>
        private static bool IsTimber(string role, string material)
        {
            return Contains(role, "Timber", "Chipboard")
                   || (Contains(role, "Deck") && !Contains(role, "Landing"))
                   || Contains(material, "Timber", "Chipboard", "Wood");
        }

        /// <summary>
        /// A null or whitespace haystack never matches. Otherwise any one needle found, ignoring
        /// case, is enough.
        /// </summary>
        private static bool Contains(string hay, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(hay)) return false;
            foreach (string n in needles)
                if (hay.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Tries the property names in order, and the first double or float above 0.01 wins. A
        /// missing property or a read error moves on to the next name. The result is 0 when none
        /// qualifies.
        /// </summary>
        private static double TryAsWeightKg(AtomicElement atom)
        {
            string[] names = { "Weight", "Mass", "ExactWeight", "WeightExact" };
            foreach (string n in names)
            {
                try
                {
                    System.Reflection.PropertyInfo pi = atom.GetType().GetProperty(n);
                    if (pi == null) continue;
                    object v = pi.GetValue(atom);
                    if (v is double d && d > 0.01) return d;
                    if (v is float f && f > 0.01f) return f;
                }
                catch { }
            }
            return 0;
        }

        /// <summary>Straight distance cl→cl of the AS member (for stock length vs merged Mezz span).</summary>
        private static double SystemLengthMm(Beam beam)
        {
            // A distance of 1 mm or less, or a geometry error, gives 0, which AddFiler treats as
            // an unknown span.
            try
            {
                Point3d a = beam.GetPointAtStart();
                Point3d b = beam.GetPointAtEnd();
                double dx = b.x - a.x, dy = b.y - a.y, dz = b.z - a.z;
                double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (len > 1) return len;
            }
            catch { }
            return 0;
        }

        /// <summary>Sum of shortening lengths on the beam.</summary>
        private static double ShorteningMm(Beam beam)
        {
            // Adds the InsLength of each shortening feature, keeping only lengths above 0.5 and
            // below 1,000,000. Shortenings of 25 and 0.2 give 25. Features that are not ids or
            // fail to open are skipped.
            double sum = 0;
            try
            {
                var features = beam.GetFeatures(true);
                if (features == null) return 0;
                foreach (object f in features)
                {
                    if (f is not ObjectId oid || oid.IsNull()) continue;
                    try
                    {
                        if (DatabaseManager.Open(oid) is BeamShortening bs)
                        {
                            double l = bs.InsLength;
                            if (l > 0.5 && l < 1_000_000) sum += l;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return sum;
        }

        /// <summary>
        /// An unreadable thickness becomes 0, which leads to a zero plate weight estimate and the
        /// reflection fallback.
        /// </summary>
        private static double SafeThick(Plate plate)
        {
            try { return plate.Thickness; }
            catch { return 0; }
        }

        /// <summary>
        /// Uses the Length and Width properties when both exceed 1 mm. Otherwise it takes the
        /// bounding box of the Vertices, reading x and y as lowercase or uppercase fields or
        /// properties. Corners (0,0), (400,0), (400,250) and (0,250) give 400 × 250. Fewer than two
        /// double points leave the property values in place.
        /// </summary>
        private static void TryPlateSize(Plate plate, out double lengthMm, out double widthMm)
        {
            lengthMm = TryDouble(plate, "Length");
            widthMm = TryDouble(plate, "Width");
            if (lengthMm > 1 && widthMm > 1) return;
            try
            {
                System.Reflection.PropertyInfo pv = plate.GetType().GetProperty("Vertices");
                if (pv?.GetValue(plate) is not System.Collections.IEnumerable pts) return;
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                int n = 0;
                foreach (object o in pts)
                {
                    if (o == null) continue;
                    System.Type t = o.GetType();
                    object x = t.GetField("x")?.GetValue(o) ?? t.GetProperty("x")?.GetValue(o)
                               ?? t.GetField("X")?.GetValue(o) ?? t.GetProperty("X")?.GetValue(o);
                    object y = t.GetField("y")?.GetValue(o) ?? t.GetProperty("y")?.GetValue(o)
                               ?? t.GetField("Y")?.GetValue(o) ?? t.GetProperty("Y")?.GetValue(o);
                    if (x is double dx && y is double dy)
                    {
                        minX = Math.Min(minX, dx); maxX = Math.Max(maxX, dx);
                        minY = Math.Min(minY, dy); maxY = Math.Max(maxY, dy);
                        n++;
                    }
                }
                if (n >= 2)
                {
                    lengthMm = Math.Abs(maxX - minX);
                    widthMm = Math.Abs(maxY - minY);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the absolute value of a double or float property, and 0 when the property is
        /// missing, of another type or fails to read.
        /// </summary>
        private static double TryDouble(object obj, string name)
        {
            try
            {
                object v = obj.GetType().GetProperty(name)?.GetValue(obj);
                if (v is double d) return Math.Abs(d);
                if (v is float f) return Math.Abs(f);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Vertical means the rise is more than twice the horizontal run and over 100 mm. A 3000
        /// rise over a 200 run counts, while a 50 mm upright stub does not.
        /// </summary>
        private static bool IsVertical(FilerObject fo)
        {
            if (fo is not Beam beam) return false;
            try
            {
                Point3d a = beam.GetPointAtStart();
                Point3d b = beam.GetPointAtEnd();
                double dx = b.x - a.x, dy = b.y - a.y, dz = b.z - a.z;
                double len = Math.Sqrt(dx * dx + dy * dy);
                return Math.Abs(dz) > len * 2 && Math.Abs(dz) > 100;
            }
            catch { return false; }
        }

        private static string SafeRole(AtomicElement atom)
        {
            try
            {
                string r = atom.Role;
                return string.IsNullOrWhiteSpace(r) ? "" : r.Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Only beams have a section here: the profile section name, else the profile type. Every
        /// other object, and any read error, gives "".
        /// </summary>
        private static string SafeSection(FilerObject fo)
        {
            try
            {
                if (fo is Beam beam)
                {
                    string s = SafeProp(() => beam.ProfSectionName);
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                    string t = SafeProp(() => beam.ProfSectionType);
                    return string.IsNullOrWhiteSpace(t) ? "" : t.Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Both a null result and an exception become "", so callers never see null.
        /// </summary>
        private static string SafeProp(Func<string> get)
        {
            try { return get() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Groups reference pieces by formatted section ignoring case, sorts the groups
        /// alphabetically and numbers them from 1. Every line has Qty 0, so existing steel is
        /// listed but not ordered. A blank group key falls back to the first piece's raw
        /// description.
        /// </summary>
        private static IReadOnlyList<BomLine> ReferenceLinesOf(IReadOnlyList<BomPiece> reference)
        {
            return reference
                .GroupBy(p => BomSectionFormat.PrettySection(p.Description), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select((g, i) =>
                {
                    string section = !string.IsNullOrWhiteSpace(g.Key) ? g.Key : g.First().Description ?? "";
                    return new BomLine
                    {
                        LineNo = i + 1,
                        OrderLabel = AsExistingRole.ReferenceLabel(section),
                        Role = "Existing — Excluded",
                        Category = "Existing — Excluded",
                        Section = section,
                        Description = section,
                        Qty = 0
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Falls back from the handle to the old id text. If reading fails entirely it uses a fresh
        /// GUID, so the handle deduplication in MaterialList keeps such a piece as its own entry.
        /// </summary>
        private static string SafeHandle(FilerObject fo)
        {
            try
            {
                ObjectId oid = fo.GetObjectId();
                string h = oid.Handle;
                return !string.IsNullOrWhiteSpace(h) ? h : oid.AsOldId().ToString();
            }
            catch { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Blank values become "-" so that empty fields still occupy a slot in the grouping key.
        /// </summary>
        private static string Norm(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? "-" : s.Trim().ToUpperInvariant();
        }

        private static string SafeDwgName(Document doc)
        {
            try { return doc.Name ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// These categories are the steel members counted by the unnumbered-mark warning.
        /// </summary>
        private static bool IsDesignBomCategory(string category)
        {
            string c = (category ?? "").Trim();
            return c.Equals("Primary", StringComparison.OrdinalIgnoreCase)
                || c.Equals("Column", StringComparison.OrdinalIgnoreCase)
                || c.Equals("Secondary", StringComparison.OrdinalIgnoreCase)
                || c.Equals("Beam", StringComparison.OrdinalIgnoreCase)
                || c.Equals("Purlin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the folder in Explorer only if it exists. Any failure to launch is ignored.
        /// </summary>
        private static void TryOpenFolder(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder + "\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
