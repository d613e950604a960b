/*
 * Reads Advance Steel model objects into ModelBrowserPart records, turns them into grid rows and
 * header entries, and writes grid edits of marks, sections and roles back to the model.
 * CollectParts and CollectFromAcadSelection feed each opened object through TryAddPart. BuildRows
 * and BuildGridEntries then group, sort and label those parts for display. ApplyAllChanges writes
 * the dirty rows inside one Advance Steel DocumentAccess, commits it, repaints plan labels through
 * RefreshMemberLabels and FlushDrawingView, then re-reads each touched part and swaps it into the
 * caller's cached list in place. The other public methods map rows back to AutoCAD entity ids for
 * selecting, hiding, isolating and zooming.
 */
using System.Runtime.InteropServices;
using NorbeZa.Bom;
using NorbeZa.Mezz3D;
using NorbeZa.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Asm = Autodesk.AdvanceSteel.Modelling;
using Asc = Autodesk.AdvanceSteel.CADAccess;
using Asct = Autodesk.AdvanceSteel.ConstructionTypes;
using Asd = Autodesk.AdvanceSteel.DocumentManagement;
using Asl = Autodesk.AdvanceSteel.CADLink;
using AscDb = Autodesk.AdvanceSteel.CADLink.Database;
using Acad = Autodesk.AutoCAD.ApplicationServices;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>Reads Modelling parts into <see cref="ModelBrowserPart"/>; applies grid edits to AS + AutoCAD labels.</summary>
    public static class AsModelBrowserService
    {
        /// <summary>
        /// Queries the current document with a filter for beams, plates, specials and bolts. If
        /// that query returns nothing, it queries every model object instead. Each id is opened and
        /// handed to TryAddPart, which decides whether the object becomes a part. A record that
        /// throws is skipped, and an exception outside the loop ends collection early. In both
        /// cases the parts gathered so far are returned in the order of the id array.
        /// </summary>
        public static List<ModelBrowserPart> CollectParts()
        {
            List<ModelBrowserPart> browserParts = new();
            try
            {
                using Asd.DocumentAccess trans = new(Asd.DocumentManager.GetCurrentDocument());
                using Asc.ClassTypeFilter filter = new(false);
                AsModelObjectKinds.AcceptBeamsPlatesSpecialsAndBolts(filter);
                // Starts as an empty array, so the null and length checks below still see a
                // defined value if the call leaves the reference untouched.
                AscDb.ObjectId[] ids = Array.Empty<AscDb.ObjectId>();
                Asc.DatabaseManager.GetModelObjectIds(ref ids, filter);
                // The unfiltered fallback can return non-part objects. TryAddPart still rejects
                // anything that is not numberable or not an AtomicElement.
                if (ids == null || ids.Length == 0)
                    Asc.DatabaseManager.GetModelObjectIds(ref ids);
                // If no id array is available even after the fallback, the transaction is
                // committed and an empty list is returned.
                if (ids == null) { trans.Commit(); return browserParts; }
                foreach (var id in ids)
                {
                    if (id.IsNull()) continue;
                    try
                    {
                        Asc.FilerObject? fo = Asc.DatabaseManager.Open(id);
                        if (fo != null)
                            TryAddPart(fo, browserParts);
                    }
                    catch { /* skip unreadable records */ }
                }
                // Commit runs only on the normal path. An exception caught by the outer handler
                // skips it.
                trans.Commit();
            }
            catch { /* collect what we could */ }
            return browserParts;
        }

        /// <summary>
        /// In grouped mode, parts that share a BrowserGroupKey (compared case-insensitively) become
        /// one row. Its descriptive fields come from one representative part, and its weight is the
        /// sum over the group. In ungrouped mode, each part becomes its own row keyed by its
        /// handle. In both modes every Edit field starts as a copy of the displayed value, and the
        /// result goes through SortRows.
        /// </summary>
        public static List<ModelBrowserRow> BuildRows(
            IEnumerable<ModelBrowserPart> parts,
            bool groupEqualParts,
            ModelBrowserSort sortBy)
        {
            List<ModelBrowserRow> rows = new();
            if (groupEqualParts)
            {
                // GroupBy keeps groups in the order their keys first appear. The final order comes
                // from SortRows.
                foreach (var g in parts.GroupBy(BrowserGroupKey, StringComparer.OrdinalIgnoreCase))
                {
                    List<ModelBrowserPart> list = g.ToList();
                    // Marks come from the representative only. HarmonizeMarks may rewrite both
                    // local copies before display.
                    ModelBrowserPart rep = PickRowRepresentative(list);
                    string assm = rep.AssemblyMark, single = rep.SingleMark;
                    ModelBrowserGrouping.HarmonizeMarks(ref single, ref assm);
                    // The group size is passed along, so the displayed single mark can depend on
                    // how many parts share the row.
                    string displaySingle = ModelBrowserGrouping.DisplaySingleMark(assm, single, list.Count);
                    // For bolt rows, the catalog marks derived from EqualKey replace the
                    // harmonized marks for both display and edit.
                    if (IsBoltPart(rep))
                    {
                        displaySingle = FastenerCatalog.SingleMarkFor(rep.EqualKey);
                        assm = FastenerCatalog.AssemblyMarkFor(rep.EqualKey);
                    }

                    // RowKey is the group key, so excluded parts keep their own "EX|" keys here.
                    // Role is normalized for display, while EditRole keeps rep.Role exactly as
                    // stored.
                    rows.Add(new ModelBrowserRow
                    {
                        RowKey = g.Key,
                        Parts = list,
                        SingleMark = displaySingle,
                        AssemblyMark = assm,
                        Section = rep.Section,
                        Role = AsRolePrefixMap.NormalizeRoleKey(rep.Role),
                        Material = rep.Material,
                        Coating = rep.Coating,
                        LengthMm = rep.LengthMm,
                        WeightKg = list.Sum(p => p.WeightKg),
                        EditSingleMark = displaySingle,
                        EditAssemblyMark = assm,
                        EditSection = rep.Section,
                        PreliminaryMark = rep.PreliminaryMark,
                        EditPreliminaryMark = rep.PreliminaryMark,
                        EditRole = rep.Role,
                    });
                }
            }
            else
            {
                // Ungrouped mode follows the same mark harmonizing and bolt override as the
                // grouped branch, but for a single part.
                foreach (var p in parts)
                {
                    string assm = p.AssemblyMark, single = p.SingleMark;
                    ModelBrowserGrouping.HarmonizeMarks(ref single, ref assm);
                    if (IsBoltPart(p))
                    {
                        single = FastenerCatalog.SingleMarkFor(p.EqualKey);
                        assm = FastenerCatalog.AssemblyMarkFor(p.EqualKey);
                    }

                    // The handle serves as RowKey, so each part gets its own row even when other
                    // parts would group with it.
                    rows.Add(new ModelBrowserRow
                    {
                        RowKey = p.Handle,
                        Parts = new List<ModelBrowserPart> { p },
                        SingleMark = single,
                        AssemblyMark = assm,
                        PreliminaryMark = p.PreliminaryMark,
                        Section = p.Section,
                        Role = AsRolePrefixMap.NormalizeRoleKey(p.Role),
                        Material = p.Material,
                        Coating = p.Coating,
                        LengthMm = p.LengthMm,
                        WeightKg = p.WeightKg,
                        EditSingleMark = single,
                        EditAssemblyMark = assm,
                        EditPreliminaryMark = p.PreliminaryMark,
                        EditSection = p.Section,
                        EditRole = p.Role,
                    });
                }
            }

            // Sorting happens after all rows exist, so the order produced by GroupBy or the input
            // does not survive.
            return SortRows(rows, sortBy);
        }

        /// <summary>
        /// An excluded part gets the key "EX|" plus its handle. That key is unique per part, so
        /// excluded parts never merge with other parts or with each other. All other parts use
        /// ModelBrowserGrouping.GroupKey, which also receives the bolt flag.
        /// </summary>
        private static string BrowserGroupKey(ModelBrowserPart p)
        {
            if (p.ExcludedFromFabrication) return "EX|" + p.Handle;
            return ModelBrowserGrouping.GroupKey(
                p.AssemblyMark, p.SingleMark, p.EqualKey, p.Handle, p.NumberingMode, IsBoltPart(p));
        }

        /// <summary>
        /// True only when the row is flagged excluded and the role it would end up with is still an
        /// excluded role. That role is the edited role if it is non-blank, otherwise the displayed
        /// role. Editing an excluded row's role to a non-excluded role therefore makes this false,
        /// and the row is written and labelled again.
        /// </summary>
        private static bool StillExistingReference(ModelBrowserRow row)
        {
            return row.ExcludedFromFabrication
                && AsExistingRole.IsExcluded(string.IsNullOrWhiteSpace(row.EditRole) ? row.Role : row.EditRole);
        }

        /// <summary>
        /// TryAddPart sets role "Bolt" on bolts with a blank role, and CategoryOf returns "Bolt"
        /// for them. Matching either field case-insensitively catches both.
        /// </summary>
        private static bool IsBoltPart(ModelBrowserPart p)
            => string.Equals(p.Category, "Bolt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Role, "Bolt", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The preference order is: a main-part beam with a section, then any beam with a section,
        /// then any part with a section, then the first part. For example, with a plate with
        /// section "Plate" followed by a non-main beam "HEA200", the beam is chosen. An empty list
        /// throws on list[0].
        /// </summary>
        private static ModelBrowserPart PickRowRepresentative(List<ModelBrowserPart> list)
        {
            if (list.Count == 1) return list[0];
            return list.FirstOrDefault(p => p.IsMainPart && p.IsBeam && !string.IsNullOrWhiteSpace(p.Section))
                   ?? list.FirstOrDefault(p => p.IsBeam && !string.IsNullOrWhiteSpace(p.Section))
                   ?? list.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Section))
                   ?? list[0];
        }

        /// <summary>
        /// Builds the flat item list for the grid. Assembly sorting always inserts assembly
        /// headers. Workflow sorting inserts a workflow header each time the group changes between
        /// consecutive rows, unless workflowSeparators is false. Every other sort returns the rows
        /// alone.
        /// </summary>
        public static List<IModelBrowserGridItem> BuildGridEntries(
            IEnumerable<ModelBrowserPart> parts,
            bool groupEqualParts,
            ModelBrowserSort sortBy,
            bool workflowSeparators = true)
        {
            List<ModelBrowserRow> rows = BuildRows(parts, groupEqualParts, sortBy);
            if (sortBy == ModelBrowserSort.Assembly)
                return WithAssemblyHeaders(rows);
            if (!workflowSeparators || sortBy != ModelBrowserSort.Workflow)
                return rows.Cast<IModelBrowserGridItem>().ToList();

            List<IModelBrowserGridItem> entries = new();
            // Starting from null guarantees that the first row always gets a header.
            ModelBrowserWorkflowGroup? currentGroup = null;
            foreach (ModelBrowserRow row in rows)
            {
                // The group is computed again from the row's edit-or-display role, mark and first
                // part's category, the same inputs SortRows used.
                ModelBrowserWorkflowGroup g = ResolveWorkflowGroup(row);
                if (currentGroup != g)
                {
                    entries.Add(new ModelBrowserGroupHeader
                    {
                        Group = g,
                        Title = ModelBrowserWorkflowOrder.GroupTitle(g),
                    });
                    currentGroup = g;
                }

                entries.Add(row);
            }

            return entries;
        }

        private static List<IModelBrowserGridItem> WithAssemblyHeaders(List<ModelBrowserRow> rows)
        {
            var entries = new List<IModelBrowserGridItem>();
            // The sentinel differs from both "(no assembly mark)" and any trimmed mark of normal
            // text, so the first row gets a header.
            string lastAssm = "\0";
            foreach (ModelBrowserRow row in rows)
            {
                // Blank marks share one "(no assembly mark)" header. Marks are trimmed and
                // compared case-insensitively, so adjacent rows marked "a1" and "A1 " fall under
                // one header.
                string assm = string.IsNullOrWhiteSpace(row.AssemblyMark)
                    ? "(no assembly mark)"
                    : row.AssemblyMark.Trim();
                if (!string.Equals(lastAssm, assm, StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new ModelBrowserGroupHeader
                    {
                        Group = ModelBrowserWorkflowGroup.Other,
                        Title = "Assembly  ·  " + assm,
                    });
                    lastAssm = assm;
                }

                entries.Add(row);
            }

            return entries;
        }

        /// <summary>
        /// Carries the per-category counts and the freshly re-read parts. ToApplyResult keeps only
        /// the counts for the shared message formatter.
        /// </summary>
        public sealed record ApplyChangesResult(
            int MarkChanged,
            int SectionChanged,
            int SectionFailed,
            int RoleChanged,
            int LabelsRefreshed,
            IReadOnlyList<ModelBrowserPart> RereadParts)
        {
            public ModelBrowserApplyResult ToApplyResult() => new(
                MarkChanged, SectionChanged, SectionFailed, RoleChanged, LabelsRefreshed);
        }

        /// <summary>Writes every row flagged dirty, then refreshes plan member labels.</summary>
        public static ApplyChangesResult ApplyAllChanges(
            List<ModelBrowserPart> modelParts,
            IEnumerable<ModelBrowserRow> rows,
            Acad.Document doc,
            IEnumerable<ModelBrowserRow>? extraLabelRows = null)
        {
            // The input is materialized once. A row can be dirty in several ways, so it can appear
            // in more than one of the three lists.
            List<ModelBrowserRow> all = rows.ToList();
            List<ModelBrowserRow> markRows = all.Where(r => r.IsMarkDirty).ToList();
            List<ModelBrowserRow> sectionRows = all.Where(r => r.IsSectionDirty).ToList();
            List<ModelBrowserRow> roleRows = all.Where(r => r.IsRoleDirty).ToList();
            // Plan labels: every dirty row plus explicit extras,
            // so Apply also refreshes same-line P/C marks after a B1 edit.
            List<ModelBrowserRow> labelRows = markRows
                .Concat(sectionRows)
                .Concat(roleRows)
                .Concat(extraLabelRows ?? Array.Empty<ModelBrowserRow>())
                .Where(r => !StillExistingReference(r))
                .GroupBy(r => r.RowKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // When nothing is dirty and no extra label rows were supplied, the method returns zero
            // counts without opening any transaction.
            bool anyDirty = markRows.Count > 0 || sectionRows.Count > 0 || roleRows.Count > 0;
            if (!anyDirty && labelRows.Count == 0)
                return new ApplyChangesResult(0, 0, 0, 0, 0, Array.Empty<ModelBrowserPart>());

            int markChanged = 0, sectionChanged = 0, sectionFailed = 0, roleChanged = 0;
            // Case-insensitive, so a part changed by both a mark edit and a role edit is re-read
            // only once.
            HashSet<string> touched = new(StringComparer.OrdinalIgnoreCase);

            // All three write loops share one DocumentAccess, committed after the role loop. An
            // exception escaping any loop propagates before Commit is reached.
            if (anyDirty)
            {
                using Asd.DocumentAccess trans = new(Asd.DocumentManager.GetCurrentDocument());
                foreach (ModelBrowserRow row in markRows)
                {
                    // Excluded rows are never written to the model.
                    if (StillExistingReference(row)) continue;
                    // A null edit value becomes "", and ApplyMarks then receives the empty or
                    // trimmed value.
                    string s = (row.EditSingleMark ?? "").Trim();
                    string a = (row.EditAssemblyMark ?? "").Trim();
                    string prel = (row.EditPreliminaryMark ?? "").Trim();
                    foreach (ModelBrowserPart part in row.Parts)
                    {
                        if (IsBoltPart(part)) continue; // fastener marks live in the catalog
                        // A part counts as changed and touched only when ApplyMarks reports
                        // success.
                        if (!AsNamingMarks.ApplyMarks(part.FilerId, s, a, prel, false)) continue;
                        markChanged++;
                        touched.Add(part.Handle);
                    }

                    // The row's displayed and edit values are set to the trimmed edits even when
                    // no part in the row accepted the write.
                    row.SingleMark = s;
                    row.AssemblyMark = a;
                    row.PreliminaryMark = prel;
                    row.EditSingleMark = s;
                    row.EditAssemblyMark = a;
                    row.EditPreliminaryMark = prel;
                }

                foreach (ModelBrowserRow row in sectionRows)
                {
                    if (StillExistingReference(row)) continue;
                    // A blank edited section skips the row entirely, so clearing the section cell
                    // is never written.
                    string sec = (row.EditSection ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(sec)) continue;
                    string actual = "";
                    int sectOk = 0;
                    // Only beam parts that open as a StraightBeam are tried. Other beam types are
                    // skipped without counting as failed.
                    foreach (ModelBrowserPart part in row.Parts.Where(p => p.IsBeam))
                    {
                        if (Asc.DatabaseManager.Open(part.FilerId) is not Asm.StraightBeam bm) continue;
                        // The designation actually applied can differ from the requested text.
                        // "actual" keeps the value from the last beam that succeeded.
                        if (MezzFrameCreator.TryApplyDesignationToExistingBeam(bm, sec, out string applied))
                        {
                            sectionChanged++;
                            sectOk++;
                            actual = applied;
                            touched.Add(part.Handle);
                            // A failure in WriteToDb is swallowed, and the beam still counts as
                            // changed.
                            try { bm.WriteToDb(); } catch { }
                        }
                        else sectionFailed++;
                    }
                    // The row shows the applied profile only when at least one beam succeeded.
                    // Otherwise the edited text stays as typed.
                    if (sectOk > 0 && !string.IsNullOrWhiteSpace(actual))
                    {
                        // Show the profile name AS actually applied (never invent a designation).
                        row.Section = actual;
                        row.EditSection = actual;
                    }
                }

                // Roles go through the AS API, never a raw DB write of a guessed id.
                foreach (ModelBrowserRow row in roleRows)
                {
                    // A role text that the catalog cannot resolve yields a blank key, and the row
                    // is skipped. ApplyRole resolves the key again per part.
                    string roleKey = ModelBrowserRoleCatalog.ResolveRoleKey(row.EditRole);
                    if (string.IsNullOrWhiteSpace(roleKey)) continue;
                    foreach (ModelBrowserPart part in row.Parts)
                    {
                        if (!ApplyRole(part.FilerId, roleKey)) continue;
                        roleChanged++;
                        touched.Add(part.Handle);
                    }

                    // The row adopts the resolved key even if no part reported a change.
                    row.Role = roleKey;
                    row.EditRole = roleKey;
                }

                trans.Commit();
            }

            // Labels are refreshed after the write transaction is committed. RefreshMemberLabels
            // opens its own DocumentAccess and reads beam geometry from the model.
            int labelsRefreshed = labelRows.Count > 0 ? RefreshMemberLabels(doc, labelRows) : 0;
            if (labelRows.Count > 0)
            {
                try
                {
                    // Lists each distinct primary P/C mark among the label rows once, for the
                    // command-line message. Any exception while writing the message is swallowed.
                    string which = string.Join(", ",
                        labelRows.Select(ResolvePrimaryCpMark)
                            .Where(MemberLabelText.IsPrimaryCpMark)
                            .Distinct(StringComparer.OrdinalIgnoreCase));
                    if (labelsRefreshed > 0)
                        doc.Editor.WriteMessage(
                            $"\nAP Model Browser: refreshed {labelsRefreshed} plan label(s)"
                            + (which.Length > 0 ? $" ({which})." : ".") + "\n");
                    else
                        doc.Editor.WriteMessage(
                            "\nAP Model Browser: plan label refresh — 0 MTEXT updated. "
                            + "Select a P/C row, click Apply, or run APASNUM3D if no orange labels exist.\n");
                }
                catch { }
            }

            // Repaint only when labels were changed.
            if (labelsRefreshed > 0)
                FlushDrawingView(doc);

            // Only touched handles that also exist in modelParts are re-read. A part that fails to
            // re-read is left out of "fresh" and stays cached unchanged.
            List<ModelBrowserPart> fresh = new();
            foreach (string handle in touched)
            {
                ModelBrowserPart? mp = modelParts.FirstOrDefault(p => p.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase));
                if (mp == null) continue;
                ModelBrowserPart? reread = RereadPart(mp.FilerId);
                if (reread != null) fresh.Add(reread);
            }

            // Mutates the caller's list in place. The same fresh parts are returned in the result
            // for the caller's own row refresh.
            ReplaceParts(modelParts, fresh);

            return new ApplyChangesResult(
                markChanged, sectionChanged, sectionFailed, roleChanged, labelsRefreshed, fresh);
        }

        /// <summary>Apply a Model Browser role dropdown choice to one object.</summary>
        public static bool ApplyRole(AscDb.ObjectId id, string roleKey)
        {
            // Returns false for a role that does not resolve or an id that does not open as an
            // AtomicElement. Otherwise it returns true once those checks pass, whatever TrySetRole
            // reports.
            roleKey = ModelBrowserRoleCatalog.ResolveRoleKey(roleKey);
            if (string.IsNullOrWhiteSpace(roleKey)) return false;
            if (Asc.DatabaseManager.Open(id) is not Asct.AtomicElement atom) return false;
            AsModelRoleHelper.TrySetRole(atom, roleKey);
            // Each follow-up step (numbering flag, database write, change mark) has its own try,
            // so a failure in one still lets the others run. No DocumentAccess is opened here, so
            // the caller supplies the surrounding one, as ApplyAllChanges does.
            try { atom.RoleUsedForNumbering = 1; } catch { }
            try { atom.WriteToDb(); } catch { }
            try { atom.markChanged(false); } catch { }
            return true;
        }

        public static string FormatApplyMessage(ApplyChangesResult result)
            => ModelBrowserApplyMessages.Format(result.ToApplyResult());

        /// <summary>Back-compat: count of mark/section/role changes (labels counted via result separately).</summary>
        public static int ApplyDirtyRows(
            List<ModelBrowserPart> modelParts,
            IEnumerable<ModelBrowserRow> rows,
            Acad.Document doc,
            out string message)
        {
            // The returned count covers marks, sections and roles. SectionFailed and
            // LabelsRefreshed appear only in the message.
            ApplyChangesResult r = ApplyAllChanges(modelParts, rows, doc);
            message = FormatApplyMessage(r);
            return r.MarkChanged + r.SectionChanged + r.RoleChanged;
        }

        /// <summary>Reload one part from the model (after rename/edit).</summary>
        public static ModelBrowserPart? RereadPart(AscDb.ObjectId filerId)
        {
            // Reuses TryAddPart with a throwaway list. The result is null when the object is no
            // longer a numberable part, is a bolt filtered out for the BOM, or throws while
            // reading.
            try
            {
                if (filerId.IsNull()) return null;
                Asc.FilerObject? fo = Asc.DatabaseManager.Open(filerId);
                if (fo == null) return null;
                List<ModelBrowserPart> tmp = new();
                TryAddPart(fo, tmp);
                return tmp.FirstOrDefault();
            }
            catch { return null; }
        }

        public static int RefreshPartsFromModel(
            List<ModelBrowserPart> modelParts,
            IEnumerable<ModelBrowserRow> rows)
        {
            // Collects the distinct non-blank handles of all parts in the given rows, compared
            // case-insensitively.
            List<string> handles = rows.SelectMany(r => r.Parts)
                .Select(p => p.Handle)
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (handles.Count == 0) return 0;

            List<ModelBrowserPart> fresh = new();
            // Only cached parts whose handle is in that set are re-read. The return value is the
            // number of cached entries replaced.
            foreach (ModelBrowserPart p in modelParts)
            {
                if (!handles.Contains(p.Handle, StringComparer.OrdinalIgnoreCase)) continue;
                ModelBrowserPart? reread = RereadPart(p.FilerId);
                if (reread != null) fresh.Add(reread);
            }

            return ReplaceParts(modelParts, fresh);
        }

        /// <summary>Replace cached rows for the given handles (after edit).</summary>
        public static int ReplaceParts(List<ModelBrowserPart> modelParts, IEnumerable<ModelBrowserPart> fresh)
        {
            // ToDictionary throws ArgumentException if "fresh" holds two parts whose handles
            // differ only in case or are equal.
            Dictionary<string, ModelBrowserPart> map = fresh
                .Where(p => !string.IsNullOrWhiteSpace(p.Handle))
                .ToDictionary(p => p.Handle, p => p, StringComparer.OrdinalIgnoreCase);
            int n = 0;
            // Replaces matches in place and keeps their positions. Cached parts with no fresh
            // counterpart are untouched, and each replaced slot adds one to the count.
            for (int i = 0; i < modelParts.Count; i++)
            {
                if (!map.TryGetValue(modelParts[i].Handle, out ModelBrowserPart? replacement)) continue;
                modelParts[i] = replacement;
                n++;
            }

            return n;
        }

        /// <summary>
        /// Repaint the orange P/C plan labels of the given rows from live model data
        /// via <see cref="AsMemberLabeling"/>.
        /// </summary>
        public static int RefreshMemberLabels(Acad.Document doc, IEnumerable<ModelBrowserRow> rows)
        {
            // Builds one label spec per distinct primary P/C mark. The first row carrying a mark
            // wins, and later rows with the same mark are skipped. A row's position comes from its
            // first beam part, or from its first part when it has no beam. Rows without a primary
            // mark, or whose non-beam entity cannot be read, produce no spec.
            List<AsMemberLabeling.Spec> specs = new();
            HashSet<string> seenMarks = new(StringComparer.OrdinalIgnoreCase);
            using Asd.DocumentAccess docTrans = new(Asd.DocumentManager.GetCurrentDocument());
            foreach (ModelBrowserRow row in rows)
            {
                ModelBrowserPart? part = row.Parts.FirstOrDefault(p => p.IsBeam)
                                         ?? row.Parts.FirstOrDefault();
                if (part == null) continue;
                string cpMark = ResolvePrimaryCpMark(row);
                if (!MemberLabelText.IsPrimaryCpMark(cpMark)) continue;
                if (!seenMarks.Add(cpMark)) continue;

                // The `??` falls back only on null. An empty EditSection therefore leaves sec
                // blank, and the beam's profile name is then used when a beam is available.
                string sec = (row.EditSection ?? row.Section ?? "").Trim();
                Asm.Beam? beam = null;
                try { if (Asc.DatabaseManager.Open(part.FilerId) is Asm.Beam b) beam = b; } catch { }
                if (string.IsNullOrWhiteSpace(sec) && beam != null)
                    sec = SafeSection(beam, false);
                // When the formatter yields nothing or "—", the label becomes the bare mark or
                // "mark = section". For example, mark "B1" with section "HEA200" gives "B1 =
                // HEA200".
                string contents = BomSectionFormat.OrderLabel(cpMark, sec, null);
                if (string.IsNullOrWhiteSpace(contents) || contents == "—")
                    contents = string.IsNullOrWhiteSpace(sec) ? cpMark : $"{cpMark} = {sec}";

                double x, y, z, ax1, ay1, ax2, ay2;
                if (beam != null)
                {
                    // The axis ends start at the midpoint. TryBeamPlanEnds replaces them only when
                    // the beam's plan length exceeds 1, so for a vertical column the axis
                    // collapses to a point.
                    TryBeamMid(beam, out x, out y, out z);
                    ax1 = x;
                    ay1 = y;
                    ax2 = x;
                    ay2 = y;
                    TryBeamPlanEnds(beam, ref ax1, ref ay1, ref ax2, ref ay2);
                }
                else if (!TryEntityPlanAxis(doc, part.AcadEntityId, out x, out y, out z,
                             out ax1, out ay1, out ax2, out ay2))
                {
                    continue;
                }

                // A mark starting with "C" makes the label a column label, even for a beam that
                // IsVertical judges horizontal.
                bool vertical = cpMark.StartsWith("C", StringComparison.OrdinalIgnoreCase)
                                || (beam != null && IsVertical(beam));
                specs.Add(new AsMemberLabeling.Spec
                {
                    IsColumn = vertical,
                    X = x, Y = y, Z = z,
                    AxisX1 = ax1, AxisY1 = ay1, AxisX2 = ax2, AxisY2 = ay2,
                    Contents = contents,
                });
            }

            // The Advance Steel transaction is committed before RefreshMarks works on the AutoCAD
            // drawing. With no specs, the result is 0 and RefreshMarks is not called.
            docTrans.Commit();
            if (specs.Count == 0) return 0;
            return AsMemberLabeling.RefreshMarks(doc, specs);
        }

        /// <summary>Mid-point and plan axis of an AutoCAD entity (curve ends, else extents centre).</summary>
        private static bool TryEntityPlanAxis(
            Acad.Document doc,
            AcDb.ObjectId acId,
            out double x, out double y, out double z,
            out double ax1, out double ay1, out double ax2, out double ay2)
        {
            // Outputs are zeroed first, so every false return leaves all seven values at 0.
            x = y = z = ax1 = ay1 = ax2 = ay2 = 0;
            if (acId.IsNull) return false;
            AcDb.Database db = doc.Database;
            using Acad.DocumentLock _ = doc.LockDocument();
            using AcDb.Transaction tr = db.TransactionManager.StartTransaction();
            try
            {
                // An erased entity throws here, and then the result is false.
                if (tr.GetObject(acId, AcDb.OpenMode.ForRead, false) is not AcDb.Entity ent) return false;
                // For a curve, the midpoint and plan axis come from its start and end points. Any
                // other entity uses the centre of its geometric extents, and its axis collapses to
                // that centre.
                if (ent is AcDb.Curve curve)
                {
                    Autodesk.AutoCAD.Geometry.Point3d s = curve.StartPoint, e = curve.EndPoint;
                    x = 0.5 * (s.X + e.X);
                    y = 0.5 * (s.Y + e.Y);
                    z = 0.5 * (s.Z + e.Z);
                    ax1 = s.X;
                    ay1 = s.Y;
                    ax2 = e.X;
                    ay2 = e.Y;
                }
                else
                {
                    AcDb.Extents3d ex = ent.GeometricExtents;
                    x = 0.5 * (ex.MinPoint.X + ex.MaxPoint.X);
                    y = 0.5 * (ex.MinPoint.Y + ex.MaxPoint.Y);
                    z = 0.5 * (ex.MinPoint.Z + ex.MaxPoint.Z);
                    ax1 = ax2 = x;
                    ay1 = ay2 = y;
                }

                tr.Commit();
                return true;
            }
            catch { return false; }
        }

        /// <summary>True when the row has a primary P/C mark and an editable section.</summary>
        public static bool CanRefreshPlanLabel(ModelBrowserRow row)
            => MemberLabelText.IsPrimaryCpMark(ResolvePrimaryCpMark(row))
               && row.CanEditSection;

        /// <summary>Primary P/C mark for this row (assembly mark, else derived from the single mark).</summary>
        public static string ResolvePrimaryCpMark(ModelBrowserRow row)
        {
            // Edit values take precedence over displayed ones. If the assembly mark is blank, it
            // is derived from the single mark, and the result is normalized for the P/C check.
            string assm = (row.EditAssemblyMark ?? row.AssemblyMark ?? "").Trim();
            if (assm.Length == 0)
                assm = AsNamingMarks.AssemblyFromSingle(row.EditSingleMark ?? row.SingleMark);
            return MemberLabelText.NormalizeCpMark(assm);
        }

        /// <summary>
        /// Graphically selected Advance Steel beams/plates, in selection order.
        /// Objects that are not model parts are ignored.
        /// </summary>
        public static List<ModelBrowserPart> CollectFromAcadSelection(Acad.Document doc, bool useImpliedFirst = false)
        {
            // With useImpliedFirst and a non-empty pickfirst set, that set is used without
            // prompting. Otherwise the current implied selection is cleared, ignoring any failure,
            // and the user is asked to pick.
            var ed = doc.Editor;
            if (useImpliedFirst)
            {
                Autodesk.AutoCAD.EditorInput.PromptSelectionResult pre = ed.SelectImplied();
                if (pre.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                    && pre.Value is { Count: > 0 })
                {
                    return CollectFromAcadIds(pre.Value.GetObjectIds());
                }
            }
            else
            {
                try { ed.SetImpliedSelection(Array.Empty<AcDb.ObjectId>()); } catch { }
            }

            var opts = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions
            {
                MessageForAdding = "\nPick Advance Steel beams/plates (Esc=cancel — not MTEXT labels): ",
                AllowDuplicates = false,
            };
            // Any status other than OK, or an empty set, returns an empty list.
            Autodesk.AutoCAD.EditorInput.PromptSelectionResult r = ed.GetSelection(opts);
            if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel
                || r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                || r.Value == null || r.Value.Count == 0)
                return new List<ModelBrowserPart>();

            return CollectFromAcadIds(r.Value.GetObjectIds());
        }

        /// <summary>
        /// Converts all ids inside one DocumentAccess. Entities that do not map to an Advance Steel
        /// object, or that TryAddPart rejects, are skipped, and the rest keep selection order.
        /// </summary>
        private static List<ModelBrowserPart> CollectFromAcadIds(IEnumerable<AcDb.ObjectId> acadIds)
        {
            List<ModelBrowserPart> parts = new();
            using Asd.DocumentAccess trans = new(Asd.DocumentManager.GetCurrentDocument());
            foreach (AcDb.ObjectId id in acadIds)
                TryAddFromAcad(id, parts);
            trans.Commit();
            return parts;
        }

        /// <summary>
        /// Holds the merged part list together with how many incoming parts replaced an existing
        /// handle and how many were new.
        /// </summary>
        public sealed record MergePartsResult(List<ModelBrowserPart> Parts, int Updated, int Added);

        public static MergePartsResult MergeParts(
            List<ModelBrowserPart> existing,
            IEnumerable<ModelBrowserPart> incoming)
        {
            // Keyed by handle, case-insensitively. ToDictionary throws if "existing" holds
            // duplicate handles.
            Dictionary<string, ModelBrowserPart> map = existing.ToDictionary(p => p.Handle, StringComparer.OrdinalIgnoreCase);
            int updated = 0, added = 0;
            foreach (ModelBrowserPart p in incoming)
            {
                if (string.IsNullOrWhiteSpace(p.Handle)) continue;
                // An incoming part with a known handle counts as updated, otherwise as added. An
                // incoming handle repeated later in the same batch counts as updated the second
                // time, and the last one wins.
                if (map.ContainsKey(p.Handle)) updated++;
                else added++;
                map[p.Handle] = p;
            }

            List<ModelBrowserPart> merged = map.Values.ToList();
            return new MergePartsResult(merged, updated, added);
        }

        /// <summary>
        /// Flattens the rows to their parts and resolves each to an AutoCAD id. Null ids are
        /// dropped, and duplicates are removed while first-seen order is kept.
        /// </summary>
        public static AcDb.ObjectId[] ResolveAcadIds(IEnumerable<ModelBrowserRow> rows)
        {
            List<AcDb.ObjectId> list = new();
            foreach (ModelBrowserRow row in rows)
            {
                foreach (ModelBrowserPart p in row.Parts)
                {
                    AcDb.ObjectId? id = ResolveAcadId(p);
                    if (id.HasValue && !id.Value.IsNull && !list.Contains(id.Value))
                        list.Add(id.Value);
                }
            }

            return list.ToArray();
        }

        public static AcDb.ObjectId? ResolveAcadId(ModelBrowserPart part)
        {
            // The id cached at collection time is preferred. Only a Null cached id triggers a
            // fresh lookup through the Advance Steel representation.
            if (!part.AcadEntityId.IsNull)
                return part.AcadEntityId;
            return TryAcadId(part.FilerId);
        }

        /// <summary>Graphically select model geometry (ACAD implied selection).</summary>
        public static int SelectInModel(Acad.Document doc, IEnumerable<ModelBrowserRow> rows, bool highlight = false)
        {
            // With highlight, AsModelBrowserVisual.GoTo handles the ids. Otherwise the ids become
            // the implied selection without the cyan paint. Returns 0 when no row resolves to an
            // entity.
            AcDb.ObjectId[] ids = ResolveAcadIds(rows);
            if (ids.Length == 0) return 0;
            if (highlight) return AsModelBrowserVisual.GoTo(doc, ids, true, false);
            return SyncGridSelectionToModel(doc, rows, false);
        }

        /// <summary>
        /// Mirror the grid selection as the AutoCAD implied model selection.
        /// </summary>
        public static int SyncGridSelectionToModel(
            Acad.Document doc,
            IEnumerable<ModelBrowserRow> rows,
            bool extraCyanHighlight = false)
        {
            AcDb.ObjectId[] ids = ResolveAcadIds(rows);
            if (ids.Length == 0) return 0;
            using (doc.LockDocument())
            {
                // The selection is cleared first and then set, under a document lock, so the
                // result mirrors exactly the grid rows rather than adding to a previous selection.
                doc.Editor.SetImpliedSelection(Array.Empty<AcDb.ObjectId>());
                doc.Editor.SetImpliedSelection(ids);
                if (extraCyanHighlight)
                    AsModelBrowserVisual.PaintIds(doc, ids, 4, false); // 4 = cyan
                try { doc.Editor.UpdateScreen(); } catch { }
                return ids.Length;
            }
        }

        public static void ClearModelSelection(Acad.Document doc)
        {
            using (doc.LockDocument())
            {
                // Clears the implied selection, removes the browser highlight and repaints. A
                // failure to clear the selection does not stop the rest.
                try { doc.Editor.SetImpliedSelection(Array.Empty<AcDb.ObjectId>()); } catch { }
                AsModelBrowserVisual.ClearHighlight(doc);
                FlushDrawingView(doc);
            }
        }

        /// <summary>Show only the picked rows; everything else hidden.</summary>
        public static int IsolateRows(Acad.Document doc, IEnumerable<ModelBrowserRow> rows)
        {
            AcDb.ObjectId[] ids = ResolveAcadIds(rows);
            if (ids.Length == 0) return 0;
            // Reports the number of resolved ids when FocusKeepOnly reports more than zero, and 0
            // otherwise.
            return AsModelBrowserVisual.FocusKeepOnly(doc, ids) > 0 ? ids.Length : 0;
        }

        /// <summary>Hide picked rows only (everything else stays visible).</summary>
        public static int HideRows(Acad.Document doc, IEnumerable<ModelBrowserRow> rows)
        {
            // Hides the row entities in one transaction. Entities that are already invisible, are
            // not entities, or throw are skipped. The return value counts only entities hidden by
            // this call.
            AcDb.ObjectId[] ids = ResolveAcadIds(rows);
            if (ids.Length == 0) return 0;
            AcDb.Database db = doc.Database;
            int n = 0;
            using (doc.LockDocument())
            using (AcDb.Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (AcDb.ObjectId id in ids)
                {
                    try
                    {
                        if (tr.GetObject(id, AcDb.OpenMode.ForRead, false) is not AcDb.Entity ent) continue;
                        if (!ent.Visible) continue;
                        // The entity is opened for read and upgraded only when it actually needs
                        // changing.
                        ent.UpgradeOpen();
                        ent.Visible = false;
                        n++;
                    }
                    catch { }
                }

                tr.Commit();
                FlushDrawingView(doc);
            }

            return n;
        }

        /// <summary>Clear isolation, hide states and visual highlight.</summary>
        public static void ShowAll(Acad.Document doc, bool clearBrowserHighlight = true)
            => AsModelBrowserVisual.RestoreAll(doc, clearBrowserHighlight);

        /// <summary>
        /// Same as ShowAll with the browser highlight cleared.
        /// </summary>
        public static void EndIsolation(Acad.Document doc) => ShowAll(doc);

        /// <summary>Zoom AutoCAD to and/or highlight the rows' geometry.</summary>
        public static int GoToRows(Acad.Document doc, IEnumerable<ModelBrowserRow> rows,
            bool highlight, bool zoom)
            => AsModelBrowserVisual.GoToRows(doc, rows, highlight, zoom);

        public static void ZoomToSelection(Acad.Document doc)
        {
            // Works from the current implied selection, and does nothing when that selection is
            // empty or unavailable.
            Autodesk.AutoCAD.EditorInput.PromptSelectionResult r = doc.Editor.SelectImplied();
            if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || r.Value == null || r.Value.Count == 0)
                return;
            AsModelBrowserVisual.ZoomToIds(doc, r.Value.GetObjectIds());
        }

        /// <summary>
        /// Push AS graphics edits into the open AutoCAD drawing view.
        /// </summary>
        public static void FlushDrawingView(Acad.Document doc)
        {
            // The transaction exists only to queue a graphics flush and is committed with no
            // database changes. The screen update, regen and second update each have their own
            // try, so a failure in one step does not stop the next.
            try
            {
                using AcDb.Transaction tr = doc.Database.TransactionManager.StartTransaction();
                tr.TransactionManager.QueueForGraphicsFlush();
                tr.Commit();
            }
            catch { }

            try { doc.Editor.UpdateScreen(); } catch { }
            try { doc.Editor.Regen(); } catch { }
            try { doc.Editor.UpdateScreen(); } catch { }
        }

        /// <summary>
        /// Workflow sorts by group order, then mark, then section. Assembly sorts by assembly mark,
        /// puts rows holding a main beam first within each mark, then sorts by single mark.
        /// Section, Role and Quantity use their own key with single mark as tie-break, and Quantity
        /// is descending. Any other value sorts by single mark, then section.
        /// </summary>
        private static List<ModelBrowserRow> SortRows(List<ModelBrowserRow> rows, ModelBrowserSort sortBy)
        {
            return sortBy switch
            {
                ModelBrowserSort.Workflow => rows
                    .OrderBy(r => ModelBrowserWorkflowOrder.GroupSortKey(ResolveWorkflowGroup(r)))
                    .ThenBy(r => MarkSortKey(r.SingleMark))
                    .ThenBy(r => r.Section, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                ModelBrowserSort.Assembly => rows
                    .OrderBy(r => MarkSortKey(r.AssemblyMark))
                    .ThenBy(r => r.Parts.Any(p => p.IsMainPart && p.IsBeam) ? 0 : 1)
                    .ThenBy(r => MarkSortKey(r.SingleMark))
                    .ToList(),
                ModelBrowserSort.Section => rows
                    .OrderBy(r => r.Section, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.SingleMark, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                ModelBrowserSort.Role => rows
                    .OrderBy(r => r.RoleDisplay, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.SingleMark, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                ModelBrowserSort.Quantity => rows
                    .OrderByDescending(r => r.Quantity)
                    .ThenBy(r => r.SingleMark, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                _ => rows
                    .OrderBy(r => MarkSortKey(r.SingleMark))
                    .ThenBy(r => r.Section, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };
        }

        /// <summary>
        /// Splits the trailing digits off the mark and pads them to eight places, so numbers order
        /// numerically. For example "B2" becomes "B00000002" and "B12" becomes "B00000012", so B2
        /// sorts before B12. A mark with no trailing digits gets number 0, so "BR" becomes
        /// "BR00000000".
        /// </summary>
        private static string MarkSortKey(string mark)
        {
            mark = (mark ?? "").Trim();
            // Blank marks get the key "zzz" so they sort after letter-prefixed keys such as
            // "B00000012".
            if (mark.Length == 0) return "zzz";
            int i = mark.Length;
            while (i > 0 && char.IsDigit(mark[i - 1])) i--;
            string prefix = mark.Substring(0, i).ToUpperInvariant();
            string num = i < mark.Length ? mark.Substring(i) : "0";
            // A digit run too large for int fails to parse and is appended unpadded, so very long
            // numbers fall back to plain text ordering.
            if (int.TryParse(num, out int n))
                return $"{prefix}{n:D8}";
            return prefix + num;
        }

        /// <summary>Grid workflow group of a row.</summary>
        private static ModelBrowserWorkflowGroup ResolveWorkflowGroup(ModelBrowserRow row)
        {
            // The category comes from the row's first part only. A row with no parts passes an
            // empty category.
            string category = row.Parts.FirstOrDefault()?.Category ?? "";
            return ModelBrowserWorkflowOrder.ResolveGroup(
                row.EditRole ?? row.Role,
                row.EditSingleMark ?? row.SingleMark,
                category);
        }

        /// <summary>
        /// Turns one Advance Steel object into a part, or adds nothing. It rejects non-numberable
        /// and non-atomic objects, and bolts with no item number that are not used for the BOM. It
        /// then reads the role, section, numbering snapshot, marks, material, size and weight.
        /// Excluded parts keep only their snapshot marks, the Ignored mode and the category
        /// "Existing — Excluded". All other parts get resolved marks, a catalog override for bolts,
        /// a numbering mode and a category.
        /// </summary>
        private static void TryAddPart(Asc.FilerObject fo, List<ModelBrowserPart> parts)
        {
            bool isPlate = AsModelObjectKinds.IsPlateLike(fo);
            bool isBeam = AsModelObjectKinds.IsBeam(fo);
            bool isBolt = AsModelObjectKinds.IsBolt(fo);
            if (!AsModelObjectKinds.IsNumberablePart(fo)) return;
            if (fo is not Asct.AtomicElement atom) return;
            string role = SafeRole(atom);
            // A bolt with a blank role is labelled "Bolt", so the role and category checks
            // downstream recognise it.
            if (isBolt && AsRolePrefixMap.IsBlankRole(role)) role = "Bolt";
            // Only beams can be vertical. The flag feeds mark resolution, the prefix map and the
            // numbering policy.
            bool vertical = isBeam && fo is Asm.Beam b0 && IsVertical(b0);

            // The object's own name comes first. Otherwise SafeSection gives the profile name, or
            // "Plate" for plates.
            string section = AsModelObjectKinds.ObjectName(fo);
            if (string.IsNullOrWhiteSpace(section))
                section = SafeSection(fo, isPlate);

            AsNumberingSnapshot snap = AsNumberingSnapshot.Read(atom);

            // Fasteners without an item number are listed only when used for the BOM.
            if (isBolt)
            {
                string itemNo = "";
                try { itemNo = (atom.ItemNumber ?? "").Trim(); } catch { }
                // A failure reading the item number counts as no item number.
                if (itemNo.Length == 0 && !snap.SinglePartUsedForBom) return;
            }

            bool excluded = AsExistingRole.IsExcluded(role);

            string single = snap.SinglePartMark;
            string assm = snap.MainPartMark;
            string prelim = snap.PreliminaryPartMark;
            // For excluded parts, the snapshot marks are used exactly as read, with no fallback
            // resolution and no harmonizing.
            if (!excluded)
            {
                if (string.IsNullOrWhiteSpace(single))
                    single = AsNamingMarks.ResolveSingleMark(atom, role, isPlate, vertical);
                if (string.IsNullOrWhiteSpace(assm))
                    assm = AsNamingMarks.ResolveAssemblyMark(atom, role, isPlate, vertical);
                ModelBrowserGrouping.HarmonizeMarks(ref single, ref assm);
            }

            string material = SafeProp(() => atom.Material);
            string coating = SafeProp(() => atom.Coating);
            double lengthMm = 0, widthMm = 0, thicknessMm = 0;
            // Any size that TrySize cannot provide stays 0, and the fallbacks below depend on
            // that.
            AsModelObjectKinds.TrySize(fo, out lengthMm, out widthMm, out thicknessMm);

            double weight = 0;
            if (isBeam && fo is Asm.Beam beam)
            {
                // When no length was read, the 3D distance between the beam's end points is used.
                // The section-based estimate comes first, then the object's own weight property.
                if (lengthMm <= 0) lengthMm = BeamLengthMm(beam);
                weight = BomWeightEstimator.BeamKg(section, lengthMm);
                if (weight <= 0) weight = TryAsWeightKg(atom);
            }
            else if (isPlate)
            {
                // A plate counts as timber when its role contains Timber or Chipboard, or contains
                // Deck but not Landing, or when its material contains Timber, Chipboard or Wood.
                // For example, the role "Landing Deck" with a steel material is weighed as steel.
                bool timber = Contains(role, "Timber", "Chipboard")
                              || (Contains(role, "Deck") && !Contains(role, "Landing"))
                              || Contains(material, "Timber", "Chipboard", "Wood");
                weight = BomWeightEstimator.PlateKg(lengthMm, widthMm, thicknessMm, timber);
                if (weight <= 0) weight = TryAsWeightKg(atom);
                if (string.IsNullOrWhiteSpace(section))
                    section = thicknessMm > 0 ? $"{Math.Round(thicknessMm, 1)} mm plate" : "Plate";
            }

            string equal;
            if (isBolt && fo is Asm.ScrewBoltPattern boltPat)
            {
                // A bolt pattern's equality key is its item number, otherwise a catalog key built
                // from diameter and standard. Every other object's key combines its section, role,
                // material, coating and size.
                equal = BoltEqualKey(boltPat);
            }
            else
            {
                equal = AsEqualPartKey.Build(fo, section, role, material, coating, lengthMm, widthMm, thicknessMm);
            }
            // A non-excluded bolt pattern takes its equality key, section text and both marks from
            // the catalog entry, replacing whatever the snapshot held.
            if (!excluded && isBolt && fo is Asm.ScrewBoltPattern boltRes)
            {
                var spec = FastenerCatalog.Lookup(equal, boltRes.ScrewDiameter, SafeProp(() => boltRes.Standard), false, false);
                equal = FastenerCatalog.EqualKey(spec);
                section = spec.OrderDescription;
                single = FastenerCatalog.SingleMarkFor(spec.ItemNumber);
                assm = FastenerCatalog.AssemblyMarkFor(spec.ItemNumber);
            }

            var mode = AsNumberingMode.Ignored;
            string category = "Existing — Excluded";
            if (!excluded)
            {
                // The role prefix and code come from role, plate and vertical flags and the
                // section. The numbering mode comes from the policy for that role.
                var (prefix, code) = AsRolePrefixMap.Resolve(role, isPlate, vertical, section);
                mode = AsNumberingPolicy.ForRole(role, isPlate, vertical, code);

                // Welded child pairs are numbered under their parent assembly.
                if (!string.IsNullOrWhiteSpace(single) && !string.IsNullOrWhiteSpace(assm))
                {
                    // Only the prefixes of the single and assembly marks are compared. A welded
                    // child pair switches the mode to numbering under the parent assembly.
                    AsNumberingRules.SplitPrefixNumber(single, out string p1, out string _);
                    AsNumberingRules.SplitPrefixNumber(assm, out string p2, out string _);
                    if (ModelBrowserGrouping.IsWeldedChildPair(p1, p2))
                        mode = AsNumberingMode.ParentAssemblyChild;
                }

                // The assembly mark is replaced by the issued mark only in whole-assembly-one-mark
                // mode, and only when a mark was actually issued.
                string issued = AsNumberingRules.IssuedMarkForBom(prefix, code, mode, single, assm);
                if (AsNumberingRules.HasIssuedMark(issued) && mode == AsNumberingMode.WholeAssemblyOneMark)
                    assm = issued;
                category = CategoryOf(role, isPlate, vertical, isBolt);
            }

            // AcadEntityId is Null when no AutoCAD representation is found, and ResolveAcadId
            // retries later. A bolt's quantity is its bolt count, but at least 1.
            parts.Add(new ModelBrowserPart
            {
                FilerId = fo.GetObjectId(),
                Handle = SafeHandle(fo),
                AcadEntityId = TryAcadId(fo.GetObjectId()) ?? AcDb.ObjectId.Null,
                IsBeam = isBeam,
                Role = role,
                Section = section,
                Material = material,
                Coating = coating,
                SingleMark = single,
                AssemblyMark = assm,
                PreliminaryMark = prelim,
                LengthMm = lengthMm,
                WeightKg = weight,
                Category = category,
                EqualKey = equal,
                NumberingMode = mode,
                ExcludedFromFabrication = excluded,
                IsMainPart = snap.IsMainPart,
                IsAttachedPart = snap.IsAttachedPart,
                NativeQuantity = isBolt ? Math.Max(1, AsModelObjectKinds.BoltCount(fo)) : snap.NativeQuantity,
                LocationIdentity = snap.LocationIdentity,
            });
        }

        private static void TryAddFromAcad(AcDb.ObjectId acadId, List<ModelBrowserPart> parts)
        {
            // Adds nothing when the AutoCAD entity does not map to an Advance Steel object.
            if (OpenFromAcad(acadId) is { } fo)
                TryAddPart(fo, parts);
        }

        private static Asc.FilerObject? OpenFromAcad(AcDb.ObjectId acadId)
        {
            try
            {
                if (acadId.IsNull) return null;
                // Bridges the two databases through the AutoCAD old id pointer. The filer lookup
                // is tried with the second argument false and then true, and the result is null if
                // both give a Null id or anything throws.
                AscDb.ObjectId oldId = new(acadId.OldIdPtr);
                AscDb.ObjectId filer = Asc.DatabaseManager.GetFilerObjectId(oldId, false);
                if (filer.IsNull())
                    filer = Asc.DatabaseManager.GetFilerObjectId(oldId, true);
                if (filer.IsNull()) return null;
                return Asc.DatabaseManager.Open(filer);
            }
            catch { return null; }
        }

        /// <summary>
        /// Goes the other way, from an Advance Steel object to its representation and then to an
        /// AutoCAD id built from the old id. The result is null on a Null id, a failed open, a
        /// missing representation or an exception.
        /// </summary>
        private static AcDb.ObjectId? TryAcadId(AscDb.ObjectId filerId)
        {
            try
            {
                if (filerId.IsNull()) return null;
                Asc.FilerObject? fo = Asc.DatabaseManager.Open(filerId);
                if (fo == null) return null;
                AscDb.ObjectId repr = Asc.DatabaseManager.GetReprId(fo);
                if (repr.IsNull()) return null;
                return new AcDb.ObjectId(repr.AsOldId());
            }
            catch { return null; }
        }

        /// <summary>
        /// Vertical means the Z extent exceeds both the X and Y extents and 50. For example, ends
        /// at (0,0,0) and (10,20,3000) are vertical, while a 40 long vertical stub is not. Any
        /// exception counts as not vertical.
        /// </summary>
        private static bool IsVertical(Asm.Beam beam)
        {
            try
            {
                Autodesk.AdvanceSteel.Geometry.Point3d p1 = beam.GetPointAtStart();
                Autodesk.AdvanceSteel.Geometry.Point3d p2 = beam.GetPointAtEnd();
                double dx = Math.Abs(p2.x - p1.x), dy = Math.Abs(p2.y - p1.y), dz = Math.Abs(p2.z - p1.z);
                return dz > dx && dz > dy && dz > 50;
            }
            catch { return false; }
        }

        /// <summary>
        /// For a beam, this returns the trimmed profile name, else the trimmed profile type, else
        /// "". For a non-beam plate it returns "Plate". Anything else returns "".
        /// </summary>
        private static string SafeSection(Asc.FilerObject fo, bool isPlate)
        {
            try
            {
                if (fo is Asm.Beam beam)
                {
                    string sec = SafeProp(() => beam.ProfSectionName);
                    if (!string.IsNullOrWhiteSpace(sec)) return sec.Trim();
                    string t = SafeProp(() => beam.ProfSectionType);
                    return string.IsNullOrWhiteSpace(t) ? "" : t.Trim();
                }
            }
            catch { }

            if (isPlate) return "Plate";
            return "";
        }

        /// <summary>
        /// An item number wins and is uppercased. Without one, the catalog resolves a key from the
        /// diameter and standard, which default to 0 and "" when they cannot be read.
        /// </summary>
        private static string BoltEqualKey(Asm.ScrewBoltPattern bolt)
        {
            string item = "";
            try { item = (bolt.ItemNumber ?? "").Trim(); } catch { }
            if (item.Length > 0) return item.ToUpperInvariant();
            double d = 0; string std = "";
            try { d = bolt.ScrewDiameter; } catch { }
            try { std = bolt.Standard ?? ""; } catch { }
            return FastenerCatalog.EqualKey(FastenerCatalog.Resolve(d, std, false, false));
        }

        /// <summary>
        /// The checks are ordered, and the first match wins. A plate role "Base End Plate" becomes
        /// Base plate. For other parts, Column is tested before the secondary and primary words, so
        /// "Cold Formed Beam" becomes Secondary and "Column Beam" becomes Column.
        /// </summary>
        private static string CategoryOf(string role, bool isPlate, bool vertical, bool isBolt = false)
        {
            if (isBolt || role.Equals("Bolt", StringComparison.OrdinalIgnoreCase)) return "Bolt";
            if (AsRolePrefixMap.IsBlankRole(role)) return "(no role)";
            if (isPlate)
            {
                if (Contains(role, "Base")) return "Base plate";
                if (Contains(role, "End")) return "End plate";
                if (Contains(role, "Cleat")) return "Cleat";
                if (Contains(role, "Gusset")) return "Gusset";
                return "Plate";
            }

            if (Contains(role, "Column")) return "Column";
            if (Contains(role, "Cold") || Contains(role, "Purlin")) return "Secondary";
            if (Contains(role, "Beam") || Contains(role, "Horizontal")) return "Primary";
            return "Beam";
        }

        /// <summary>
        /// Returns true if any needle occurs case-insensitively, and false for a blank haystack.
        /// </summary>
        private static bool Contains(string hay, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(hay)) return false;
            foreach (string n in needles)
            {
                if (hay.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// The role is normalized through the prefix map. A read failure gives "", which the
        /// callers treat as a blank role.
        /// </summary>
        private static string SafeRole(Asct.AtomicElement atom)
        {
            try { return AsRolePrefixMap.NormalizeRoleKey(atom.Role); }
            catch { return ""; }
        }

        /// <summary>
        /// Both null and an exception become "", so callers can trim and compare without null
        /// checks.
        /// </summary>
        private static string SafeProp(Func<string> get)
        {
            try { return get() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the 3D distance between the end points when it exceeds 1, and 0 otherwise or on
        /// error. For example, ends 3 apart in X and 4 in Y give 5.
        /// </summary>
        private static double BeamLengthMm(Asm.Beam beam)
        {
            try
            {
                Autodesk.AdvanceSteel.Geometry.Point3d p1 = beam.GetPointAtStart();
                Autodesk.AdvanceSteel.Geometry.Point3d p2 = beam.GetPointAtEnd();
                double dx = p2.x - p1.x, dy = p2.y - p1.y, dz = p2.z - p1.z;
                double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (len > 1.0) return len;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Reads the plate thickness, returning 0 if the read throws.
        /// </summary>
        private static double SafeThick(Asm.Plate plate)
        {
            try { return plate.Thickness; }
            catch { return 0; }
        }

        private static void TryPlateSize(Asm.Plate plate, out double lengthMm, out double widthMm)
        {
            // Length and width are looked up by property name through reflection, so a missing
            // property gives 0.
            lengthMm = TryDouble(plate, "Length");
            widthMm = TryDouble(plate, "Width");
        }

        /// <summary>
        /// Only double, float and int values are accepted. A missing property, another value type
        /// or an exception gives 0.
        /// </summary>
        private static double TryDouble(object obj, string prop)
        {
            try
            {
                PropertyInfo? pi = obj.GetType().GetProperty(prop);
                if (pi == null) return 0;
                object? v = pi.GetValue(obj);
                if (v is double d) return d;
                if (v is float f) return f;
                if (v is int i) return i;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Tries the candidate property names in order and returns the first double or float above
        /// 0.01. Integer values and properties that throw are passed over, and 0 means nothing
        /// usable was found.
        /// </summary>
        private static double TryAsWeightKg(Asct.AtomicElement atom)
        {
            foreach (string prop in new[] { "Weight", "Mass", "ExactWeight", "WeightExact" })
            {
                try
                {
                    PropertyInfo? pi = atom.GetType().GetProperty(prop);
                    if (pi == null) continue;
                    object? v = pi.GetValue(atom);
                    if (v is double d && d > 0.01) return d;
                    if (v is float f && f > 0.01) return f;
                }
                catch { }
            }

            return 0;
        }

        /// <summary>
        /// Uses the handle, else the old id as text. If reading the id throws, a new GUID is
        /// returned, which differs on every call, so such a part never matches by handle in
        /// ReplaceParts or MergeParts.
        /// </summary>
        private static string SafeHandle(Asc.FilerObject fo)
        {
            try
            {
                AscDb.ObjectId id = fo.GetObjectId();
                string h = id.Handle;
                return !string.IsNullOrWhiteSpace(h)
                    ? h
                    : id.AsOldId().ToString();
            }
            catch { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Blank input becomes "-", anything else is trimmed and uppercased.
        /// </summary>
        private static string Norm(string? s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim().ToUpperInvariant();

        private static void TryBeamMid(Asm.Beam beam, out double x, out double y, out double z)
        {
            // All three coordinates stay 0 if the end points cannot be read.
            x = y = z = 0;
            try
            {
                Autodesk.AdvanceSteel.Geometry.Point3d p1 = beam.GetPointAtStart();
                Autodesk.AdvanceSteel.Geometry.Point3d p2 = beam.GetPointAtEnd();
                x = 0.5 * (p1.x + p2.x);
                y = 0.5 * (p1.y + p2.y);
                z = 0.5 * (p1.z + p2.z);
            }
            catch { }
        }

        /// <summary>
        /// The end points are written only when the beam's plan length exceeds 1. Otherwise the
        /// caller's values, the midpoint in RefreshMemberLabels, are kept.
        /// </summary>
        private static void TryBeamPlanEnds(Asm.Beam beam, ref double x1, ref double y1, ref double x2, ref double y2)
        {
            try
            {
                Autodesk.AdvanceSteel.Geometry.Point3d p1 = beam.GetPointAtStart();
                Autodesk.AdvanceSteel.Geometry.Point3d p2 = beam.GetPointAtEnd();
                double dx = p2.x - p1.x, dy = p2.y - p1.y;
                if (Math.Sqrt(dx * dx + dy * dy) > 1.0)
                {
                    x1 = p1.x;
                    y1 = p1.y;
                    x2 = p2.x;
                    y2 = p2.y;
                }
            }
            catch { /* keep midpoint axis */ }
        }
    }
}
