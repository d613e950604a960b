/*
 * Registers two AutoCAD commands that inspect Advance Steel part numbering. The health command
 * collects model parts through AsModelBrowserService and maps each one to a NumberingHealthItem.
 * It then runs AsNumberingHealth.Audit, prints a verdict with up to 40 findings, and preselects
 * the object behind the first finding that has a handle. The diagnostic command asks for one
 * object and resolves its Advance Steel filer object inside a DocumentAccess scope. It prints
 * either a short excluded report, for roles AsExistingRole rejects, or the native marks, raw
 * naming properties and resolved numbering mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.Commands
{
    /// <summary>
    /// APASNUMHEALTH — compact fabrication-readiness audit.
    /// APASNUMDIAG — per-object AS native vs DaldeVex numbering comparison.
    /// </summary>
    public sealed class AsNumberingHealthCommands
    {
        /// <summary>
        /// Both command names run the same audit. The method returns silently when no document is
        /// active, because there is no editor to report to.
        /// </summary>
        [CommandMethod("APASNUMHEALTH")]
        [CommandMethod("APNUMBERHEALTH")]
        public void HealthCheck()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;

            List<ModelBrowserPart> parts;
            // If collecting parts throws, the error is printed and the audit is skipped, so
            // nothing partial is reported.
            try { parts = AsModelBrowserService.CollectParts(); }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nAPASNUMHEALTH: could not read model: {ex.Message}");
                return;
            }

            var items    = parts.Select(ToHealthItem).ToList();
            var findings = AsNumberingHealth.Audit(items);
            int errors   = findings.Count(f => f.Severity == NumberingHealthSeverity.Error);
            int warnings = findings.Count(f => f.Severity == NumberingHealthSeverity.Warning);

            // Any error outranks warnings: 0 errors and 3 warnings gives WARNING, and 1 error with
            // 3 warnings gives ERROR.
            string verdict = errors > 0 ? "ERROR" : warnings > 0 ? "WARNING" : "PASS";
            ed.WriteMessage($"\nAPASNUMHEALTH v0.22.50: {verdict} — " +
                            $"{parts.Count} objects, {errors} error(s), {warnings} warning(s).");

            int shown = 0;
            // At most 40 findings are printed, in the order Audit returned them. The handle and
            // mark suffixes appear only when those fields are non-blank.
            foreach (var f in findings.Take(40))
            {
                shown++;
                ed.WriteMessage(
                    $"\n  {shown,2}. [{f.Severity}] {f.Code}  {f.Message}" +
                    (string.IsNullOrWhiteSpace(f.Handle) ? "" : $"  handle={f.Handle}") +
                    (string.IsNullOrWhiteSpace(f.AssemblyMark) ? "" : $"  asm={f.AssemblyMark}") +
                    (string.IsNullOrWhiteSpace(f.SingleMark) ? "" : $"  sp={f.SingleMark}"));
            }
            // Reports how many findings the cap hid: 55 findings prints 40 lines, then "15 more".
            if (findings.Count > 40)
                ed.WriteMessage($"\n  … {findings.Count - 40} more.");

            // Takes the first finding that carries a handle, which may not be the first one
            // printed. It is matched to a part case-insensitively.
            var first = findings.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Handle));
            if (first != null)
            {
                var part = parts.FirstOrDefault(p =>
                    string.Equals(p.Handle, first.Handle, StringComparison.OrdinalIgnoreCase));
                // Parts with a null AutoCAD entity id cannot be selected and are skipped.
                if (part != null && !part.AcadEntityId.IsNull)
                {
                    try
                    {
                        // A selection failure is swallowed so the report already written still
                        // stands.
                        ed.SetImpliedSelection(new[] { part.AcadEntityId });
                        ed.WriteMessage("\nSelected first offending object. Isolate / zoom as needed.");
                    }
                    catch { }
                }
            }
        }

        [CommandMethod("APASNUMDIAG")]
        public void DiagnoseSelected()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;
            if (doc == null || ed == null) return;

            // SingleOnly ends the prompt after one pick. Only the first selected object is used in
            // any case.
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect one Advance Steel member or plate: ",
                SingleOnly       = true
            };
            var sel = ed.GetSelection(opts);
            if (sel.Status != PromptStatus.OK || sel.Value == null || sel.Value.Count == 0)
            {
                ed.WriteMessage("\nAPASNUMDIAG cancelled.");
                return;
            }

            try
            {
                using (var dwg = new DocumentAccess(DocumentManager.GetCurrentDocument()))
                {
                    var acId     = sel.Value[0].ObjectId;
                    // The AutoCAD ObjectId is rebuilt as an Advance Steel ObjectId from its raw
                    // OldIdPtr. If the filer lookup with false returns a null id, it is retried
                    // with true.
                    var asFilerId = new Autodesk.AdvanceSteel.CADLink.Database.ObjectId(acId.OldIdPtr);
                    var filerId  = DatabaseManager.GetFilerObjectId(asFilerId, false);
                    if (filerId.IsNull())
                        filerId = DatabaseManager.GetFilerObjectId(asFilerId, true);

                    FilerObject? obj = filerId.IsNull() ? null : DatabaseManager.Open(filerId);
                    // A null filer id leaves obj null, and that case takes this branch too. Each
                    // normal return calls Commit before the DocumentAccess scope is disposed.
                    if (obj is not AtomicElement element)
                    {
                        ed.WriteMessage("\nAPASNUMDIAG: not an Advance Steel beam/plate.");
                        dwg.Commit();
                        return;
                    }

                    var snap = AsNumberingSnapshot.Read(element);
                    bool isPlate    = AsModelObjectKinds.IsPlateLike(obj);
                    // Only Beam objects are tested for verticality. Every other kind counts as not
                    // vertical.
                    bool isVertical = obj is Beam beam && IsVertical(beam);
                    // A null role becomes empty so the exclusion check and the prefix lookups
                    // never receive null.
                    string role     = element.Role ?? "";
                    bool excluded   = AsExistingRole.IsExcluded(role);

                    // Excluded roles get only handle, role and a review note. No prefix map or
                    // numbering mode is resolved for them.
                    if (excluded)
                    {
                        // ── Existing branch: DaldeVex does NOT classify or number these ──
                        ed.WriteMessage("\nAPASNUMDIAG v0.22.50 — Advance Steel vs DaldeVex");
                        ed.WriteMessage($"\n  Handle:              {snap.Handle}");
                        ed.WriteMessage($"\n  Role:                {role.Trim()}");
                        ed.WriteMessage("\n  AP rule:             Existing — Excluded");
                        ed.WriteMessage("\n  Numbering:           not classified, no sequence, no fabrication quantity");
                        ed.WriteMessage("\n  Geometry and native role are left unchanged.");
                        // The review note appears when any of the single, main or preliminary
                        // marks passes HasApMark.
                        if (AsExistingRole.HasApMark(snap.SinglePartMark, snap.MainPartMark, snap.PreliminaryPartMark))
                            ed.WriteMessage($"\n  REVIEW: AP mark still on this member (sp={snap.SinglePartMark} asm={snap.MainPartMark}). " +
                                            "APASNUMBER3D will not remove it unless you answer Yes.");
                        dwg.Commit();
                        return;
                    }

                    // The second tuple item from the prefix map is passed on to the numbering
                    // policy together with the plate and vertical flags.
                    var map  = AsRolePrefixMap.Resolve(role, isPlate, isVertical);
                    var mode = AsNumberingPolicy.ForRole(role, isPlate, isVertical, map.Item2);
                    string obName = AsModelObjectKinds.ObjectName(obj);
                    // Shows a dash when no shop parent assembly mark is found.
                    string shopParentAsmMark = AsNumberingNativeSync.FindShopParentAssemblyMark(element) ?? "—";

                    ed.WriteMessage("\nAPASNUMDIAG v0.22.50 — Advance Steel vs DaldeVex");
                    ed.WriteMessage($"\n  Handle:              {snap.Handle}");
                    ed.WriteMessage($"\n  AS object type:      {obj.GetType().Name}");
                    ed.WriteMessage($"\n  Role:                {role}");
                    ed.WriteMessage($"\n  Section:             {obName}");
                    ed.WriteMessage($"\n  Single part:         {snap.SinglePartMark}  (used={snap.SinglePartUsedForNumbering})");
                    // Raw prefix and number properties are read by name so they can be compared
                    // with the composed marks printed above.
                    ed.WriteMessage($"\n    raw SP prefix/no:  {AsNamingMarks.ReadProp(element, "SinglePartPrefix")}/{AsNamingMarks.ReadProp(element, "SinglePartNumber")}");
                    ed.WriteMessage($"\n  Main/assembly:       {(string.IsNullOrWhiteSpace(snap.MainPartMark) ? "—" : snap.MainPartMark)}  (used={snap.MainPartUsedForNumbering})");
                    ed.WriteMessage($"\n    raw MP prefix/no:  {AsNamingMarks.ReadProp(element, "MainPartPrefix")}/{AsNamingMarks.ReadProp(element, "MainPartNumber")}");
                    ed.WriteMessage($"\n    raw Assembly:      {AsNamingMarks.ReadProp(element, "Assembly")}");
                    ed.WriteMessage($"\n  Preliminary:         {(string.IsNullOrWhiteSpace(snap.PreliminaryPartMark) ? "—" : snap.PreliminaryPartMark)}");
                    ed.WriteMessage($"\n  IsMainPart:          {snap.IsMainPart}");
                    ed.WriteMessage($"\n  IsAttachedPart:      {snap.IsAttachedPart}");
                    ed.WriteMessage($"\n  Native qty in model: {snap.NativeQuantity}");
                    ed.WriteMessage($"\n  Shop parent mark:    {shopParentAsmMark}");
                    ed.WriteMessage($"\n  UserAttr 10: {snap.LocationIdentity}  usedForNumbering={snap.LocationUsedForNumbering}");
                    ed.WriteMessage($"\n  AP numbering mode:   {mode}");
                    ed.WriteMessage("\n  Native SP/MP/PP switch: _AstM5EqualPartsSwitchSingle / SwitchMain / SwitchPreliminary");
                    dwg.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Any exception during lookup, open or property reading ends up here. The using
                // block has already disposed DocumentAccess by the time this runs.
                ed.WriteMessage($"\nAPASNUMDIAG failed: {ex.Message}");
            }
        }

        /// <summary>
        /// IsPlate is the negation of IsBeam, so every non-beam part is audited as a plate.
        /// </summary>
        private static NumberingHealthItem ToHealthItem(ModelBrowserPart p) => new NumberingHealthItem
        {
            Handle          = p.Handle,
            Role            = p.Role,
            Section         = p.Section,
            SingleMark      = p.SingleMark,
            AssemblyMark    = p.AssemblyMark,
            PreliminaryMark = p.PreliminaryMark,
            Mode            = p.NumberingMode,
            IsMainPart      = p.IsMainPart,
            IsPlate         = !p.IsBeam
        };

        /// <summary>
        /// A beam is vertical when its Z extent exceeds both its X and Y extents and is more than
        /// 50 drawing units. From (0,0,0) to (10,20,3000), dz=3000 beats 20 and 10, so it is
        /// vertical. A straight 40-unit stub fails the threshold. Any exception while reading the
        /// endpoints yields false.
        /// </summary>
        private static bool IsVertical(Beam beam)
        {
            try
            {
                var s = beam.GetPointAtStart();
                var e = beam.GetPointAtEnd();
                double dx = Math.Abs(e.x - s.x), dy = Math.Abs(e.y - s.y), dz = Math.Abs(e.z - s.z);
                return dz > dx && dz > dy && dz > 50.0;
            }
            catch { return false; }
        }
    }
}
