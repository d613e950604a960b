/*
 * Places MTEXT labels on Advance Steel columns and primary beams that already carry a C or P mark.
 * It can also erase labels placed earlier. Run gathers Advance Steel beams from the user's
 * selection, or from the whole model when nothing is picked, inside one DocumentAccess and
 * ModelTransaction. AddFiler turns each beam into an AsMemberLabeling.Spec, or into a skip count,
 * using the beam's role, its mark and the midpoint of its AutoCAD entity. After that transaction
 * commits, old reference labels are erased and AsMemberLabeling.Place draws every spec. Position
 * lookups open their own locked AutoCAD transactions, and every lookup falls back to zeros or
 * empty strings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acad = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.AdvanceSteel;
using NorbeZa.Bom;
using SectionFormat = NorbeZa.Bom.BomSectionFormat;

namespace NorbeZa.Commands
{
    /// <summary>
    /// AS member 3D labels — MTEXT for columns and primary beams.
    /// </summary>
    public sealed class AsLabel3DCommands
    {
        /// <summary>
        /// All four command names run the same Run, so they behave identically.
        /// </summary>
        [CommandMethod("APLABEL3D")]
        [CommandMethod("APSLABEL3D")]
        [CommandMethod("APASLABEL3D")]
        [CommandMethod("LABEL3D")]
        public void Label3D()
        {
            Run();
        }

        [CommandMethod("APLABEL3DCLEAN")]
        [CommandMethod("LABEL3DCLEAN")]
        public void CleanLabels()
        {
            var doc = Acad.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            if (doc == null || ed == null) return;

            // Clears two sets of labels: the numbered ones that EraseLabels removes, and
            // everything on the AP_LABEL_EXISTING layer used by ExistingReferenceSpec.
            int n = AsMemberLabeling.EraseLabels(doc);
            int existingLabels = AsMemberLabeling.EraseLayer(doc, "AP_LABEL_EXISTING");
            ed.WriteMessage($"\nAPLABEL3DCLEAN: erased {n} number label(s) and {existingLabels} Existing reference label(s).");
        }

        private static void Run()
        {
            var doc = Acad.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            if (doc == null || ed == null) return;

            ed.WriteMessage(
                "\nAS Label 3D (APLABEL3D) v0.22.50 — place beam/column MTEXT only."
                + "\nDoes NOT renumber. Use AS Number 3D (APASNUMBER3D) first if marks are missing."
                + "\nFormat: P1 = 254x102UB22 (beam-aligned) · C1 = 120x120SHS5 (@45°).");

            // Any answer other than No, including a bare Enter, leaves clearFirst true; only
            // Cancel stops the command.
            var pko = new PromptKeywordOptions("\nClear existing AP labels first [Yes/No] <Yes>: ")
            {
                AllowNone = true
            };
            pko.Keywords.Add("Yes");
            pko.Keywords.Add("No");
            pko.Keywords.Default = "Yes";
            PromptResult clearPr = ed.GetKeywords(pko);
            if (clearPr.Status == PromptStatus.Cancel) return;
            bool clearFirst = !string.Equals(
                clearPr.StringResult, "No", StringComparison.OrdinalIgnoreCase);

            ed.WriteMessage("\nSelect Advance Steel beams/columns (Enter = all in model)...");
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Advance Steel members: ",
                AllowDuplicates = false
            };
            // If the selection is not OK, for example Enter with nothing picked, selectedIds stays
            // empty and the model-wide scan in CollectAll runs instead.
            PromptSelectionResult sel = ed.GetSelection(pso);
            // Midpoints are keyed by the old id pointer as a long and worked out before the
            // Advance Steel transaction opens. TryAdd only computes a position itself when this
            // map has no entry.
            var acadMids = new Dictionary<long, (double X, double Y, double Z)>();
            var selectedIds = new List<AcDb.ObjectId>();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                foreach (SelectedObject? obj in sel.Value)
                {
                    if (obj?.ObjectId == null || obj.ObjectId.IsNull) continue;
                    selectedIds.Add(obj.ObjectId);
                    var mid = GetEntityMidWcs(doc, obj.ObjectId);
                    if (mid != null)
                        acadMids[obj.ObjectId.OldIdPtr.ToInt64()] = mid.Value;
                }
                ed.WriteMessage($"\nAcad positions: {acadMids.Count}/{selectedIds.Count}.");
            }

            var specs = new List<AsMemberLabeling.Spec>();
            int skippedNoMark = 0, skippedSecondary = 0, skippedExisting = 0, opened = 0;

            try
            {
                // DocumentAccess is disposed only after Commit. Any exception while reading drops
                // every spec gathered so far and ends the command with nothing placed.
                using var da = new DocumentAccess(DocumentManager.GetCurrentDocument());
                ModelTransaction.Execute(() =>
                {
                    if (selectedIds.Count > 0)
                    {
                        foreach (var id in selectedIds)
                        {
                            (double, double, double)? precomputed = null;
                            if (acadMids.TryGetValue(id.OldIdPtr.ToInt64(), out var pm))
                                precomputed = pm;
                            // TryAdd returns true whenever the Advance Steel object opens, so
                            // opened counts objects that were later skipped as well.
                            if (TryAdd(id, specs, precomputed, doc,
                                    ref skippedNoMark, ref skippedSecondary, ref skippedExisting))
                                opened++;
                        }
                    }
                    else
                    {
                        CollectAll(specs, doc,
                            ref skippedNoMark, ref skippedSecondary, ref skippedExisting);
                        // The scan path has no per-object open count, so opened is rebuilt from
                        // the outcomes. Reference specs from skippedExisting are already inside
                        // specs.Count.
                        opened = specs.Count + skippedNoMark + skippedSecondary;
                    }
                });
                da.Commit();
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nAPLABEL3D: could not read model: {ex.Message}");
                return;
            }

            // A model holding only existing-role members still gives non-empty specs, because
            // their reference labels are specs too.
            if (specs.Count == 0)
            {
                ed.WriteMessage(
                    $"\nAPLABEL3D: nothing to label."
                    + $"\n  Opened/scanned beams: {opened}"
                    + $"  |  No mark: {skippedNoMark}  |  Existing: {skippedExisting}  |  Secondary/skipped: {skippedSecondary}"
                    + "\nRun APASNUMBER3D first so columns/primaries have C# / P# marks.");
                return;
            }

            // Yes wipes the whole AP_LABEL_EXISTING layer. No removes only old labels near the
            // plan positions of the new reference specs, using the 1500.0 distance, so labels
            // elsewhere survive.
            if (clearFirst)
            {
                AsMemberLabeling.EraseLayer(doc, "AP_LABEL_EXISTING");
            }
            else
            {
                var existSpecPositions = specs
                    .Where(s => string.Equals(s.LayerName, "AP_LABEL_EXISTING",
                        StringComparison.OrdinalIgnoreCase))
                    .Select(s => (s.X, s.Y))
                    .ToList();
                if (existSpecPositions.Count > 0)
                    AsMemberLabeling.EraseLayerNear(doc, "AP_LABEL_EXISTING",
                        existSpecPositions, 1500.0);
            }

            int placed;
            try
            {
                // clearFirst is passed on so Place can handle previously placed number labels in
                // the same way.
                placed = AsMemberLabeling.Place(doc, specs, clearFirst, null);
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nAPLABEL3D place failed: {ex.Message}");
                return;
            }

            // colN also counts reference specs of vertical members, so these totals cover more
            // than numbered labels.
            int colN = specs.Count(s => s.IsColumn);
            int beamN = specs.Count - colN;
            ed.WriteMessage(
                $"\nAPLABEL3D done: {placed} MTEXT placed"
                + $" ({colN} columns @45° on AP_NUMBER_COLUMNS,"
                + $" {beamN} beams aligned on AP_NUMBER_BEAMS)."
                + (skippedNoMark > 0
                    ? $"\n  Skipped {skippedNoMark} with no AS mark."
                    : "")
                + (skippedExisting > 0
                    ? $"\n  Existing reference labels: {skippedExisting} on AP_LABEL_EXISTING (Existing + section, no number)."
                    : "")
                + (skippedSecondary > 0
                    ? $"\n  Skipped {skippedSecondary} secondary/equal-part (S/TK/EP/TIE — avoid label piles)."
                    : "")
                + "\nLabels sit on AP_NUMBER_COLUMNS / AP_NUMBER_BEAMS (unlocked)."
                + "\nLost labels? Run APLABEL3D again (Yes to clear old). Dedicated clean: APLABEL3DCLEAN. Model Browser Clear / ungroup… also erases them.");
        }

        private static void CollectAll(
            List<AsMemberLabeling.Spec> specs, Acad.Document doc,
            ref int skippedNoMark, ref int skippedSecondary, ref int skippedExisting)
        {
            // The filter rejects every class and then accepts only the beam base class.
            using var filter = new ClassTypeFilter(false);
            filter.RejectAllFirst();
            filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kBeamObject);

            Autodesk.AdvanceSteel.CADLink.Database.ObjectId[] ids = Array.Empty<Autodesk.AdvanceSteel.CADLink.Database.ObjectId>();
            DatabaseManager.GetModelObjectIds(ref ids, filter);
            // If the filtered query gives nothing, every model object is fetched; AddFiler ignores
            // anything that is not a Beam.
            if (ids == null || ids.Length == 0)
                DatabaseManager.GetModelObjectIds(ref ids);
            if (ids == null) return;

            foreach (var oid in ids)
            {
                if (oid.IsNull()) continue;
                try
                {
                    FilerObject? fo = DatabaseManager.Open(oid);
                    if (fo == null) continue;
                    // Each object's position comes from its AutoCAD representation when one
                    // exists. Otherwise AddFiler falls back to the beam's own end points.
                    var acadIdNullable = TryAcadIdFromFiler(fo);
                    var acadMid = acadIdNullable.HasValue
                        ? GetEntityMidWcs(doc, acadIdNullable.Value)
                        : null;
                    AddFiler(fo, specs, acadMid,
                        ref skippedNoMark, ref skippedSecondary, ref skippedExisting);
                }
                catch { /* skip */ }
            }
        }

        private static bool TryAdd(
            AcDb.ObjectId acadId, List<AsMemberLabeling.Spec> specs,
            (double X, double Y, double Z)? precomputedMid,
            Acad.Document? doc,
            ref int skippedNoMark, ref int skippedSecondary, ref int skippedExisting)
        {
            FilerObject? fo = OpenFromAcad(acadId);
            if (fo == null) return false;
            var acadIdNullable = TryAcadIdFromFiler(fo);
            // Position order: the midpoint worked out before the transaction, then the
            // representation entity, then the selected entity itself.
            var mid = precomputedMid;
            if (mid == null && acadIdNullable.HasValue)
                mid = GetEntityMidWcs(doc, acadIdNullable.Value);
            if (mid == null)
                mid = GetEntityMidWcs(doc, acadId);
            AddFiler(fo, specs, mid,
                ref skippedNoMark, ref skippedSecondary, ref skippedExisting);
            return true;
        }

        private static AsMemberLabeling.Spec ExistingReferenceSpec(
            Beam beam, (double X, double Y, double Z)? acadMid)
        {
            // Uses the AutoCAD midpoint when there is one, otherwise the beam's start/end
            // midpoint, which is 0,0,0 if that read fails.
            double x = acadMid?.X ?? 0, y = acadMid?.Y ?? 0, z = acadMid?.Z ?? 0;
            if (acadMid == null)
                TryBeamMid(beam, out x, out y, out z);

            // Both axis ends start at the label point. For a member with almost no plan length,
            // such as a column, the axis stays a single point.
            double ax1 = x, ay1 = y, ax2 = x, ay2 = y;
            TryBeamPlanEnds(beam, ref ax1, ref ay1, ref ax2, ref ay2);

            return new AsMemberLabeling.Spec
            {
                IsColumn = IsVerticalBeam(beam),
                X = x, Y = y, Z = z,
                AxisX1 = ax1, AxisY1 = ay1, AxisX2 = ax2, AxisY2 = ay2,
                Contents = AsExistingRole.ReferenceLabel(SafeSection(beam)),
                LayerName = "AP_LABEL_EXISTING",
                ColorAci = 8,
            };
        }

        private static void AddFiler(
            FilerObject fo, List<AsMemberLabeling.Spec> specs,
            (double X, double Y, double Z)? acadMid,
            ref int skippedNoMark, ref int skippedSecondary, ref int skippedExisting)
        {
            // Non-beam objects return with no count at all, so they appear in none of the skip
            // totals.
            if (fo is not Beam beam) return;
            var atom = beam as AtomicElement;
            string role = SafeRole(atom);
            // Members with an existing role still get a label, but on a separate layer, showing
            // the section and no number.
            if (AsExistingRole.IsExcluded(role))
            {
                skippedExisting++;
                specs.Add(ExistingReferenceSpec(beam, acadMid));
                return;
            }

            bool vertical = IsVerticalBeam(beam);
            bool isColRole = vertical || Contains(role, "Column");

            // The prefix is resolved from the role alone. Equal-part assembly prefixes and BP are
            // dropped here, before any mark is read.
            string prefCode = AsRolePrefixMap.Resolve(role, false, vertical).Item2;
            if (EqualPartMarking.IsEqualPartAssemblyPrefix(prefCode)
                || prefCode.Equals("BP", StringComparison.OrdinalIgnoreCase))
            {
                skippedSecondary++;
                return;
            }

            // Mark fallback order: the main part mark, then the single part mark converted to
            // assembly form, then a mark resolved from role and orientation. The first issued mark
            // wins.
            var snap = AsNumberingSnapshot.Read(atom);
            string mark = snap.MainPartMark;
            if (!AsNumberingRules.HasIssuedMark(mark))
                mark = AsNumberingRules.ToAssemblyMark(snap.SinglePartMark);
            if (!AsNumberingRules.HasIssuedMark(mark))
                mark = AsNamingMarks.ResolveAssemblyMark(atom, role, false, vertical);

            if (!AsNumberingRules.HasIssuedMark(mark))
            {
                skippedNoMark++;
                return;
            }

            // Only C and P marks are labelled. A mark such as S3 or TK2 is counted as secondary.
            SplitMark(mark, out var pref, out var num);
            bool isC = pref.Equals("C", StringComparison.OrdinalIgnoreCase);
            bool isP = pref.Equals("P", StringComparison.OrdinalIgnoreCase);
            if (!isC && !isP)
            {
                skippedSecondary++;
                return;
            }

            string section = SafeSection(beam);
            // Label text is built from mark and section, for example P1 with 254x102UB22.
            string contents = SectionFormat.OrderLabel(mark, section, null);

            double x = acadMid?.X ?? 0;
            double y = acadMid?.Y ?? 0;
            double z = acadMid?.Z ?? 0;
            if (acadMid == null)
                TryBeamMid(beam, out x, out y, out z);

            double ax1 = x, ay1 = y, ax2 = x, ay2 = y;
            TryBeamPlanEnds(beam, ref ax1, ref ay1, ref ax2, ref ay2);
            // IsColumn holds for a C mark, a vertical member, or a role containing Column, so a
            // vertical member marked P is still labelled as a column.
            specs.Add(new AsMemberLabeling.Spec
            {
                IsColumn = isC || isColRole,
                X = x,
                Y = y,
                Z = z,
                AxisX1 = ax1,
                AxisY1 = ay1,
                AxisX2 = ax2,
                AxisY2 = ay2,
                Contents = contents,
            });
        }

        private static FilerObject? OpenFromAcad(AcDb.ObjectId acadId)
        {
            try
            {
                if (acadId.IsNull) return null;
                // The Advance Steel id is built from the AutoCAD object's old id pointer.
                var dbObj = new Autodesk.AdvanceSteel.CADLink.Database.ObjectId(acadId.OldIdPtr);
                Autodesk.AdvanceSteel.CADLink.Database.ObjectId filerId =
                    DatabaseManager.GetFilerObjectId(dbObj, false);
                // When the first lookup returns a null id, it is retried with the flag set to
                // true. A null after that, or any exception, gives null.
                if (filerId.IsNull())
                    filerId = DatabaseManager.GetFilerObjectId(dbObj, true);
                if (filerId.IsNull()) return null;
                return DatabaseManager.Open(filerId);
            }
            catch { return null; }
        }

        private static AcDb.ObjectId? TryAcadIdFromFiler(FilerObject fo)
        {
            try
            {
                Autodesk.AdvanceSteel.CADLink.Database.ObjectId reprId = DatabaseManager.GetReprId(fo);
                if (reprId.IsNull()) return null;
                // Converts back the other way: the representation id's old id becomes an AutoCAD
                // ObjectId.
                return new AcDb.ObjectId(reprId.AsOldId());
            }
            catch { /* ignore */ }
            return null;
        }

        /// <summary>WCS mid from Acad geometric extents (Advance Steel runs on this model space).</summary>
        private static (double X, double Y, double Z)? GetEntityMidWcs(Acad.Document? doc, AcDb.ObjectId acadId)
        {
            // Each call locks the document and runs its own short transaction, and commits on
            // every path that returns. Bounds is tried first, then GeometricExtents. Boxes that
            // fail Useful are ignored.
            if (doc == null || acadId.IsNull) return null;
            try
            {
                using var dl = doc.LockDocument();
                using var t = doc.TransactionManager.StartTransaction();
                if (t.GetObject(acadId, AcDb.OpenMode.ForRead) is not AcDb.Entity ent)
                {
                    t.Commit();
                    return null;
                }
                try
                {
                    var bounds = ent.Bounds;
                    if (bounds != null)
                    {
                        var pe = bounds.Value;
                        if (Useful(pe))
                        {
                            t.Commit();
                            return Mid(pe);
                        }
                    }
                }
                catch { /* bounds may be unsupported */ }
                try
                {
                    var ext = ent.GeometricExtents;
                    if (Useful(ext))
                    {
                        t.Commit();
                        return Mid(ext);
                    }
                }
                catch { /* entity may not support extents */ }
                t.Commit();
            }
            catch { /* best effort */ }
            return null;
        }

        /// <summary>
        /// A box counts as useful when it spans more than 1.0 on at least one axis. A box from
        /// (5,5,5) to (5.5,5,5) is rejected, so the beam end points are used instead.
        /// </summary>
        private static bool Useful(AcDb.Extents3d e) =>
            Math.Abs(e.MaxPoint.X - e.MinPoint.X) > 1.0
            || Math.Abs(e.MaxPoint.Y - e.MinPoint.Y) > 1.0
            || Math.Abs(e.MaxPoint.Z - e.MinPoint.Z) > 1.0;

        /// <summary>
        /// Box centre, for example min (0,0,0) and max (6000,200,300) give (3000,100,150).
        /// </summary>
        private static (double X, double Y, double Z) Mid(AcDb.Extents3d e) =>
            (0.5 * (e.MinPoint.X + e.MaxPoint.X),
             0.5 * (e.MinPoint.Y + e.MaxPoint.Y),
             0.5 * (e.MinPoint.Z + e.MaxPoint.Z));

        private static void TryBeamMid(Beam beam, out double x, out double y, out double z)
        {
            // The outputs start at 0,0,0, so a failed read leaves the label at the origin.
            x = y = z = 0;
            try
            {
                Point3d a = beam.GetPointAtStart();
                Point3d b = beam.GetPointAtEnd();
                x = 0.5 * (a.x + b.x);
                y = 0.5 * (a.y + b.y);
                z = 0.5 * (a.z + b.z);
            }
            catch { /* leave 0,0,0 */ }
        }

        /// <summary>Model plan ends for label axis.</summary>
        private static void TryBeamPlanEnds(Beam beam,
            ref double x1, ref double y1, ref double x2, ref double y2)
        {
            try
            {
                Point3d a = beam.GetPointAtStart();
                Point3d b = beam.GetPointAtEnd();
                double dx = b.x - a.x;
                double dy = b.y - a.y;
                // Plan ends are taken only when the XY length is over 1.0. Start (100,200,0) and
                // end (100,200,3000) give length 0, so the caller's fallback point is kept.
                if (Math.Sqrt(dx * dx + dy * dy) > 1.0)
                {
                    x1 = a.x; y1 = a.y;
                    x2 = b.x; y2 = b.y;
                }
            }
            catch { /* keep the fallback axis */ }
        }

        private static bool IsVerticalBeam(Beam beam)
        {
            try
            {
                Point3d a = beam.GetPointAtStart();
                Point3d b = beam.GetPointAtEnd();
                double dx = Math.Abs(b.x - a.x);
                double dy = Math.Abs(b.y - a.y);
                double dz = Math.Abs(b.z - a.z);
                // Vertical means Z change beats both X and Y change and is over 50. For example,
                // (0,0,0) to (10,20,3000) is vertical, while (0,0,0) to (6000,0,100) is not.
                return dz > dx && dz > dy && dz > 50;
            }
            catch { return false; }
        }

        private static string SafeSection(Beam beam)
        {
            try
            {
                // If ProfSectionType is not already at the start of the name, it is put in front
                // with a space. Type SHS and name 120x120x5 give SHS 120x120x5, while name
                // SHS120x120x5 is kept as it is.
                string name = beam.ProfSectionName;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    string? type = null;
                    try { type = beam.ProfSectionType; } catch { }
                    if (!string.IsNullOrWhiteSpace(type)
                        && !name.StartsWith(type, StringComparison.OrdinalIgnoreCase))
                        return type.Trim() + " " + name.Trim();
                    return name.Trim();
                }
            }
            catch { }
            // A blank name or a failed read gives an empty section string.
            return "";
        }

        private static string SafeRole(AtomicElement? atom)
        {
            try
            {
                // A missing, blank or unreadable role becomes an empty string, so role checks
                // never see null.
                string? r = atom?.Role;
                return string.IsNullOrWhiteSpace(r) ? "" : r!.Trim();
            }
            catch { return ""; }
        }

        private static string ReadAssemblyMark(AtomicElement atom)
        {
            // Properties are tried in this order. The first value that is not blank, a bare
            // prefix, or all digits is returned, trimmed.
            foreach (string prop in new[]
            {
                "MainPartMark", "PreliminaryPartMark", "AssemblyMark",
            })
            {
                string v = ReadProp(atom, prop);
                if (!string.IsNullOrWhiteSpace(v)
                    && !IsBarePrefix(v) && !IsDigitsOnly(v))
                    return v.Trim();
            }
            return "";
        }

        private static string CombinePrefixNumber(
            string fallbackPref, string existing,
            string prefA, string numA, string numB,
            string prefC, string numC)
        {
            // A complete existing mark is returned as it stands. Otherwise the first non-blank
            // prefix is joined to the first non-blank number, and an all-digit existing value is
            // tried as the number first.
            if (!string.IsNullOrWhiteSpace(existing)
                && !IsBarePrefix(existing) && !IsDigitsOnly(existing))
                return existing.Trim();
            string pref = FirstNonEmpty(prefA, prefC, fallbackPref);
            string numStr = FirstNonEmpty(
                IsDigitsOnly(existing) ? existing : "",
                numA, numB, numC);
            if (!string.IsNullOrWhiteSpace(pref) && !string.IsNullOrWhiteSpace(numStr))
                return $"{pref.Trim()}{numStr.Trim()}";
            return "";
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "";
        }

        private static string ReadProp(object? obj, string name)
        {
            try
            {
                // Reads a public property by name through reflection. A missing property, a null
                // value or any exception gives an empty string.
                var pi = obj?.GetType().GetProperty(name);
                if (pi == null) return "";
                var v = pi.GetValue(obj);
                return v?.ToString() ?? "";
            }
            catch { return ""; }
        }

        private static void SplitMark(string mark, out string pref, out string num)
        {
            string t = (mark ?? "").Trim();
            int i = 0;
            while (i < t.Length && !char.IsDigit(t[i])) i++;
            // When the mark starts with a digit, the prefix is the whole string, so a mark like 12
            // has prefix 12 and fails the C/P check.
            pref = i == 0 ? t : t.Substring(0, i);
            num = i < t.Length ? t.Substring(i) : "";
        }

        private static bool IsBarePrefix(string mark)
        {
            string t = (mark ?? "").Trim();
            // Matches only exact prefixes, case-insensitive after trimming, so C12 is not a bare
            // prefix.
            return t.Equals("C", StringComparison.OrdinalIgnoreCase)
                || t.Equals("P", StringComparison.OrdinalIgnoreCase)
                || t.Equals("S", StringComparison.OrdinalIgnoreCase)
                || t.Equals("TK", StringComparison.OrdinalIgnoreCase)
                || t.Equals("BP", StringComparison.OrdinalIgnoreCase)
                || t.Equals("EP", StringComparison.OrdinalIgnoreCase)
                || t.Equals("CLT", StringComparison.OrdinalIgnoreCase)
                || t.Equals("TIE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDigitsOnly(string mark)
        {
            string t = (mark ?? "").Trim();
            // An empty or whitespace string is not all digits.
            if (t.Length == 0) return false;
            foreach (char c in t)
                if (!char.IsDigit(c)) return false;
            return true;
        }

        private static bool Contains(string? hay, params string[] needles)
        {
            // Case-insensitive substring test that is true if any needle occurs. A blank hay is
            // always false.
            if (string.IsNullOrWhiteSpace(hay)) return false;
            foreach (string n in needles)
                if (hay!.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool NearZero(double v) => Math.Abs(v) < 1e-6;
    }
}
