/*
 * Reads Advance Steel beam members from the active drawing and turns each one with an issued mark
 * into a flat record holding its endpoints, midpoint, section and a Column, Primary or Secondary
 * category. From those records it infers which primary beam ends sit on a column top or on another
 * primary beam. Members are gathered inside a document-access scope, deduplicated by handle and
 * stripped of unmarked parts before InferLinks runs. InferLinks reorders each beam's ends so R1 is
 * the lower-X (then lower-Y) end, matches column supports first, and tries beam-to-beam seats only
 * for ends no column took. Results go to members, links and nodes CSV files plus a JSON document,
 * or to the command line for the audit command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.AdvanceSteel;
using NorbeZa.Bom;
using DocAccess = Autodesk.AdvanceSteel.DocumentManagement.DocumentAccess;
using DocMgr = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager;

namespace NorbeZa.Commands;

/// <summary>
/// Structural-topology export for AP Designer.
/// Foundation layer: member geometry + primary B↔F + beam→column support links.
/// </summary>
public sealed class AsTopologyCommands
{
    /// <summary>
    /// Plan-distance limit in millimetres, used both to match a beam end to a column's midpoint and
    /// to match it to another beam's axis; it is also printed in the pack file.
    /// </summary>
    public const double DefaultToleranceMm = 250;

    /// <summary>
    /// One marked member as read from the model. Endpoints keep the model's start/end order; only
    /// InferLinks works on copies flipped by Normalize, so the members CSV and the JSON show raw
    /// direction.
    /// </summary>
    private sealed record TopoMember
    {
        public string Mark { get; init; } = "";
        public string Role { get; init; } = "";
        public string Category { get; init; } = "";
        public string Handle { get; init; } = "";
        public string ObjectId { get; init; } = "";
        public string Section { get; init; } = "";
        public double X1 { get; init; }
        public double Y1 { get; init; }
        public double Z1 { get; init; }
        public double X2 { get; init; }
        public double Y2 { get; init; }
        public double Z2 { get; init; }
        /// <summary>
        /// Midpoint of start and end, or zero when the points could not be read.
        /// </summary>
        public double Xm { get; init; }
        public double Ym { get; init; }
        public double Zm { get; init; }
        /// <summary>
        /// Three-dimensional start-to-end distance, falling back to the vertical difference when
        /// that distance is 1 mm or less.
        /// </summary>
        public double LengthMm { get; init; }
    }

    /// <summary>
    /// One inferred connection. Xmm/Ymm/Zmm hold the seat point: for a support, the column's plan
    /// midpoint at its top; for a forward seat, a point on the receiving beam.
    /// </summary>
    private sealed record LinkRow(
        string Kind,              // Support, BeamForward
        string FromMark,          // bearing / source mark
        string FromEnd,           // R1 | R2
        string ToMark,            // receiving beam or column
        double? OffsetMm,         // from To start for forward seats
        string DesignerLink,      // full Designer link string
        double Xmm = 0,
        double Ymm = 0,
        double Zmm = 0);

    /// <summary>
    /// Asks for a selection, reads members, infers links and writes five files sharing one name
    /// stem and time stamp. Cancel ends the command, while Enter or any other non-OK result falls
    /// through to reading the whole model.
    /// </summary>
    [CommandMethod("APASTOPOLOGY", CommandFlags.Modal)]
    [CommandMethod("APTOPOLOGY", CommandFlags.Modal)]
    public void ExportTopology()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc?.Editor;
        if (doc == null || ed == null) return;
        // The command stops unless the project check succeeds, which may force a save-as on an
        // unsaved drawing; the output folder below is derived from the drawing's file name.
        if (!AdvanceSteel.DaldeVexProjectEnsure.TryEnsureSavedProject(
                doc, ed, out var proj, forceSaveAsWhenUnsaved: true))
            return;

        ed.WriteMessage("\nAPASTOPOLOGY v0.22.50 — member geometry + R1/R2 / B/F links for Designer.");
        ed.WriteMessage("\nSelect Advance Steel members (Enter = all beams in model)...");

        var members = new List<TopoMember>();
        try
        {
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Advance Steel members: ",
                AllowDuplicates = false
            };
            var res = ed.GetSelection(opts);
            if (res.Status == PromptStatus.Cancel) return;

            // Members are read inside a document-access scope that is committed after collection.
            // Any exception while reading the model ends the command before any file is touched.
            using (DocAccess access = new DocAccess(DocMgr.GetCurrentDocument()))
            {
                if (res.Status == PromptStatus.OK && res.Value is { Count: > 0 })
                {
                    foreach (var acId in res.Value.GetObjectIds())
                        TryAdd(doc, acId, members);
                }
                else
                    CollectAll(doc, members);
                access.Commit();
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nAPASTOPOLOGY: could not read model: {ex.Message}");
            return;
        }

        // Dedup by handle, ignoring case, keeps the first record seen and then drops members
        // without a mark, so a part picked twice yields one row.
        members = members
            .GroupBy(m => m.Handle, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(m => !string.IsNullOrWhiteSpace(m.Mark))
            .ToList();

        if (members.Count == 0)
        {
            ed.WriteMessage("\nAPASTOPOLOGY: no beams/columns found. Run APASNUM3D first.");
            return;
        }

        var folder = BomReportWriter.ResolveOutputFolder(doc.Database.Filename, "BOM");
        Directory.CreateDirectory(folder);
        // Earlier outputs in the folder are archived first so the new stamped set is not mixed
        // with older ones; the count is reported only when something moved.
        int archived = DaldeVexProjectArchive.ArchiveExisting(folder);
        if (archived > 0)
            ed.WriteMessage($"\n  Archived {archived} previous file(s) → {"Old Files"}\\");

        string stem = BomExportNames.SafeStem(doc.Database.Filename);
        string stamp = BomExportNames.StampNow();
        string memPath = Path.Combine(folder, BomExportNames.TopoMembers(stem, stamp));
        string linkPath = Path.Combine(folder, BomExportNames.TopoLinks(stem, stamp));
        string nodePath = Path.Combine(folder, BomExportNames.TopoNodes(stem, stamp));
        string jsonPath = Path.Combine(folder, BomExportNames.StructuralTopologyJson(stem, stamp));
        string kitPath = Path.Combine(folder, BomExportNames.TopoPack(stem, stamp));

        try
        {
            File.WriteAllText(memPath, WriteMembersCsv(members), Encoding.UTF8);
            // Link inference runs after the members file is written, so a failure here still
            // leaves that file on disk, and the catch below reports it.
            var built = InferLinks(members, DefaultToleranceMm);
            File.WriteAllText(linkPath, WriteLinksCsv(built), Encoding.UTF8);
            File.WriteAllText(nodePath, WriteNodesCsv(built), Encoding.UTF8);
            File.WriteAllText(jsonPath, WriteStructuralJson(members, built), Encoding.UTF8);
            File.WriteAllText(kitPath,
                "DaldeVex Design — topology pack\r\n" +
                "AS exports NODE SEATS (geometry), not kN. Designer calculates R1/R2 from spans + floor loads.\r\n" +
                "1. Drop the drawing _BOM_*.csv into Designer (members + sections).\r\n" +
                "2. Sibling _TOPO_*.csv auto-applies ColumnTop + hot-rolled BeamSeat links.\r\n" +
                "S* purlins stay tributary UDL — they are not B/F point loads.\r\n" +
                "Do not press Topology Export after Material List — that already wrote TOPO.\r\n" +
                "3. Run design — columns take primary ends; ambiguous seats are omitted (review).\r\n" +
                $"Members: {Path.GetFileName(memPath)}\r\n" +
                $"Links:    {Path.GetFileName(linkPath)}\r\n" +
                $"Nodes:    {Path.GetFileName(nodePath)}\r\n" +
                $"JSON:     {Path.GetFileName(jsonPath)}\r\n" +
                $"Pieces: {members.Count} · ColumnTop: {built.SupportCount} · BeamSeat B/F: {built.ForwardCount}\r\n" +
                $"Warnings: {built.Warnings.Count}\r\n" +
                $"Tolerance: {DefaultToleranceMm:0} mm plan\r\n",
                Encoding.UTF8);

            ed.WriteMessage(
                $"\nAPASTOPOLOGY done: {members.Count} pieces · {built.SupportCount} ColumnTop · {built.ForwardCount} BeamSeat" +
                $"\n  Members: {memPath}" +
                $"\n  Links:   {linkPath}" +
                $"\n  Nodes:   {nodePath}" +
                $"\n  JSON:    {jsonPath}" +
                $"\n  Pack:    {kitPath}");
            // Only the first eight warnings are echoed here; the full list goes into the JSON
            // validation block.
            foreach (var w in built.Warnings.Take(8))
                ed.WriteMessage($"\n  {w}");
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nAPASTOPOLOGY write failed: {ex.Message}");
        }
    }

    /// <summary>Auto-export topology alongside _BOM_ after count sheet.</summary>
    public static (string memPath, string linkPath, string nodePath, int support, int forward) TryWriteBesideBom(
        Document doc, string folder, string stem, string stamp, Editor? ed = null)
    {
        // Any exception, including one raised while writing, becomes a message and a result of
        // three nulls with zero counts. Unlike the command, this path neither archives older files
        // nor writes a pack file.
        try
        {
            var members = new List<TopoMember>();
            using (DocAccess access = new DocAccess(DocMgr.GetCurrentDocument()))
            {
                CollectAll(doc, members);
                access.Commit();
                // Same handle dedup and mark filter as the interactive command, applied while the
                // access scope is still open.
                members = members
                    .GroupBy(m => m.Handle, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Where(m => !string.IsNullOrWhiteSpace(m.Mark))
                    .ToList();
                if (members.Count == 0)
                {
                    ed?.WriteMessage(
                        "\n  WARNING: topology not written — Advance Steel parts have no APASNUM3D marks.\n" +
                        "  Run APASNUMBER3D after Mezz Live / Replace last, then Material List again.");
                    return (null, null, null, 0, 0);
                }
                Directory.CreateDirectory(folder);
                string memPath = Path.Combine(folder, BomExportNames.TopoMembers(stem, stamp));
                string linkPath = Path.Combine(folder, BomExportNames.TopoLinks(stem, stamp));
                string nodePath = Path.Combine(folder, BomExportNames.TopoNodes(stem, stamp));
                File.WriteAllText(memPath, WriteMembersCsv(members), Encoding.UTF8);
                var built = InferLinks(members, DefaultToleranceMm);
                File.WriteAllText(linkPath, WriteLinksCsv(built), Encoding.UTF8);
                File.WriteAllText(nodePath, WriteNodesCsv(built), Encoding.UTF8);
                string jsonPath = Path.Combine(folder, BomExportNames.StructuralTopologyJson(stem, stamp));
                File.WriteAllText(jsonPath, WriteStructuralJson(members, built), Encoding.UTF8);
                ed?.WriteMessage($"\n  Topology: {memPath}\n            {linkPath} ({built.SupportCount} ColumnTop · {built.ForwardCount} BeamSeat)" +
                                $"\n            {nodePath}\n            {jsonPath}");
                // At most six warnings are printed here, against eight in the command and all of
                // them in the audit.
                foreach (var w in built.Warnings.Take(6))
                    ed?.WriteMessage($"\n    {w}");
                return (memPath, linkPath, nodePath, built.SupportCount, built.ForwardCount);
            }
        }
        catch (System.Exception ex)
        {
            ed?.WriteMessage($"\n  Topology skipped: {ex.Message}");
            return (null, null, null, 0, 0);
        }
    }

    /// <summary>
    /// Reads the whole model and runs the same inference but writes no files. It prints category
    /// counts, link counts and every warning to the command line.
    /// </summary>
    [CommandMethod("APTOPOLOGYAUDIT", CommandFlags.Modal)]
    [CommandMethod("APSTRUCTAUDIT", CommandFlags.Modal)]
    public void AuditTopology()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc?.Editor;
        if (doc == null || ed == null) return;
        var members = new List<TopoMember>();
        try
        {
            using (DocAccess access = new DocAccess(DocMgr.GetCurrentDocument()))
            {
                CollectAll(doc, members);
                access.Commit();
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nAPTOPOLOGYAUDIT: {ex.Message}");
            return;
        }
        members = members
            .GroupBy(m => m.Handle, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(m => !string.IsNullOrWhiteSpace(m.Mark))
            .ToList();

        var built = InferLinks(members, DefaultToleranceMm);
        // Counts use the exact category strings set in AddFiler, so each member is counted in
        // exactly one of these three.
        int cols = members.Count(m => m.Category == "Column");
        int prim = members.Count(m => m.Category == "Primary");
        int sec = members.Count(m => m.Category == "Secondary");

        ed.WriteMessage("\nDALDEVEX STRUCTURAL TOPOLOGY AUDIT");
        ed.WriteMessage($"\nMembers scanned: {members.Count}");
        ed.WriteMessage($"\nColumns: {cols}");
        ed.WriteMessage($"\nPrimaries: {prim}");
        ed.WriteMessage($"\nSecondaries: {sec}");
        ed.WriteMessage($"\nColumnTop: {built.SupportCount}");
        ed.WriteMessage($"\nBeamSeat (hot-rolled): {built.ForwardCount}");
        ed.WriteMessage($"\nWarnings / review: {built.Warnings.Count}");
        ed.WriteMessage("\nAnalytical nodes: not used as source of truth (geometry seats).");
        ed.WriteMessage("\nS* purlins are tributary UDL, not B/F.");
        if (built.Warnings.Count == 0)
            ed.WriteMessage("\nLoad-path seats: no ambiguous matches in this pass.");
        foreach (var w in built.Warnings)
            ed.WriteMessage($"\n  {w}");
        ed.WriteMessage("\nEngineering review required. Unverified connections are not treated as certain.");
    }

    /// <summary>
    /// Asks for model objects filtered to the beam base class; if that yields nothing, it retries
    /// with no filter and relies on AddFiler to drop anything that is not a Beam. Objects that fail
    /// to open are skipped silently.
    /// </summary>
    private static void CollectAll(Document doc, List<TopoMember> members)
    {
        using var filter = new ClassTypeFilter(false);
        filter.RejectAllFirst();
        filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kBeam);
        Autodesk.AdvanceSteel.CADLink.Database.ObjectId[] ids = Array.Empty<Autodesk.AdvanceSteel.CADLink.Database.ObjectId>();
        DatabaseManager.GetModelObjectIds(ref ids, filter);
        if (ids == null || ids.Length == 0)
            DatabaseManager.GetModelObjectIds(ref ids);
        if (ids == null) return;
        foreach (var dbId in ids)
        {
            if (dbId.IsNull()) continue;
            try
            {
                var fo = DatabaseManager.Open(dbId);
                if (fo != null) AddFiler(doc, fo, members);
            }
            catch { /* skip */ }
        }
    }

    /// <summary>
    /// Converts an AutoCAD selection id to an Advance Steel id through its raw pointer and asks for
    /// the filer object, first with the flag false and then true. It hands the opened object to
    /// AddFiler; any failure leaves the list unchanged.
    /// </summary>
    private static void TryAdd(Document doc, Autodesk.AutoCAD.DatabaseServices.ObjectId acadId, List<TopoMember> members)
    {
        try
        {
            if (acadId.IsNull) return;
            var dbId = new Autodesk.AdvanceSteel.CADLink.Database.ObjectId(acadId.OldIdPtr);
            var filerId = DatabaseManager.GetFilerObjectId(dbId, false);
            if (filerId.IsNull()) filerId = DatabaseManager.GetFilerObjectId(dbId, true);
            if (filerId.IsNull()) return;
            var fo = DatabaseManager.Open(filerId);
            if (fo != null) AddFiler(doc, fo, members);
        }
        catch { }
    }

    /// <summary>
    /// Turns one opened object into a TopoMember. It adds nothing when the object is not a Beam
    /// atomic element, has an excluded role, or has no issued mark as computed from the role's
    /// prefix, scheme and numbering mode.
    /// </summary>
    private static void AddFiler(Document doc, FilerObject fo, List<TopoMember> members)
    {
        if (fo is not Beam bm) return;
        if (fo is not AtomicElement atom) return;

        string role = Safe(() => atom.Role) ?? "";
        if (AsExistingRole.IsExcluded(role)) return;

        bool vertical = IsVertical(fo);
        var snap = AsNumberingSnapshot.Read(atom);
        var (prefix, scheme) = AsRolePrefixMap.Resolve(role, isPlate: false, vertical);
        var mode = AsNumberingPolicy.ForRole(role, isPlate: false, vertical, scheme);
        string mark = AsNumberingRules.IssuedMarkForBom(
            prefix, scheme, mode, snap.SinglePartMark, snap.MainPartMark);
        if (!AsNumberingRules.HasIssuedMark(mark)) return;

        // Vertical geometry wins over names. Otherwise a Column-like role or C mark makes a
        // column, then Secondary is tried, and everything left is Primary. For example, a
        // horizontal bar marked S12 becomes Secondary, and one marked CH4 with a neutral role
        // becomes Primary.
        string cat = vertical || LooksColumn(role, mark) ? "Column"
            : LooksSecondary(role, mark) ? "Secondary"
            : "Primary";

        double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
        double len = 0;
        try
        {
            var s = bm.GetPointAtStart();
            var e = bm.GetPointAtEnd();
            x1 = s.x; y1 = s.y; z1 = s.z;
            x2 = e.x; y2 = e.y; z2 = e.z;
            double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
            len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A non-vertical member whose ends are less than 1 mm apart in plan has both endpoints
            // collapsed to its midpoint. If reading the points throws, GetMid's fallback, possibly
            // the origin, is used the same way.
            if (Math.Sqrt(dx * dx + dy * dy) < 1 && !vertical)
            {
                var p = GetMid(doc, fo);
                x1 = x2 = p.x; y1 = y2 = p.y; z1 = z2 = p.z;
            }
        }
        catch
        {
            var p = GetMid(doc, fo);
            x1 = x2 = p.x; y1 = y2 = p.y; z1 = z2 = p.z;
        }

        var mid = GetMid(doc, fo);
        // Handle falls back to a fresh GUID when unreadable, so such members never merge in the
        // handle dedup; section and object id fall back to empty text.
        members.Add(new TopoMember
        {
            Mark = mark.Trim(),
            Role = role,
            Category = cat,
            Handle = Safe(() => fo.Handle.ToString()) ?? Guid.NewGuid().ToString("N"),
            ObjectId = Safe(() => fo.GetObjectId().ToString()) ?? "",
            Section = Safe(() => bm.ProfSectionName) ?? "",
            X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2,
            Xm = mid.x, Ym = mid.y, Zm = mid.z,
            LengthMm = len > 1 ? len : Math.Abs(z2 - z1)
        });
    }

    /// <summary>
    /// Averages the start and end points; a non-Beam object or a read failure gives (0,0,0).
    /// </summary>
    private static (double x, double y, double z) GetMid(Document doc, FilerObject fo)
    {
        try
        {
            if (fo is Beam bm)
            {
                var s = bm.GetPointAtStart();
                var e = bm.GetPointAtEnd();
                return ((s.x + e.x) / 2.0, (s.y + e.y) / 2.0, (s.z + e.z) / 2.0);
            }
        }
        catch { }
        return (0, 0, 0);
    }

    /// <summary>
    /// A member counts as vertical when its rise is more than twice its plan length and more than
    /// 500 mm. For example, a rise of 3000 with a plan run of 100 passes (3000 &gt; 200), while a
    /// 400 mm post with no plan run does not.
    /// </summary>
    private static bool IsVertical(FilerObject fo)
    {
        try
        {
            if (fo is not Beam bm) return false;
            var s = bm.GetPointAtStart();
            var e = bm.GetPointAtEnd();
            double dx = e.x - s.x, dy = e.y - s.y, dz = e.z - s.z;
            double hor = Math.Sqrt(dx * dx + dy * dy);
            return Math.Abs(dz) > hor * 2 && Math.Abs(dz) > 500;
        }
        catch { return false; }
    }

    /// <summary>
    /// C-prefixed marks count as columns except those starting CH or CLT. For example, C7 is a
    /// column while CH7 and CLT2 are not, unless the role itself contains Column.
    /// </summary>
    private static bool LooksColumn(string role, string mark) =>
        role.Contains("Column", StringComparison.OrdinalIgnoreCase) ||
        (mark.StartsWith("C", StringComparison.OrdinalIgnoreCase) &&
         !mark.StartsWith("CH", StringComparison.OrdinalIgnoreCase) &&
         !mark.StartsWith("CLT", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any mark starting with S counts as secondary whatever its role, and so does any member whose
    /// role holds one of the three keywords.
    /// </summary>
    private static bool LooksSecondary(string role, string mark) =>
        role.Contains("Cold_Rolled", StringComparison.OrdinalIgnoreCase) ||
        role.Contains("Floorbeam", StringComparison.OrdinalIgnoreCase) ||
        role.Contains("Purlin", StringComparison.OrdinalIgnoreCase) ||
        mark.StartsWith("S", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null instead of throwing, so callers can supply a fallback with ??.
    /// </summary>
    private static string? Safe(Func<string> f) { try { return f(); } catch { return null; } }

    /// <summary>
    /// Builds the JSON by hand. It writes members in input order with raw endpoints, one legacy
    /// mapping per link row keyed by the receiving mark, and each warning as an Error entry with
    /// code REVIEW. A comma follows every element except the last, which keeps the arrays valid.
    /// </summary>
    private static string WriteStructuralJson(IReadOnlyList<TopoMember> members, InferResult built)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"ap-structural-topology/1\",");
        sb.AppendLine($"  \"createdUtc\": \"{DateTime.UtcNow:o}\",");
        sb.AppendLine("  \"notes\": \"Geometry seats. Designer calculates kN. Analytical AS nodes are validation-only when present.\",");
        sb.AppendLine("  \"members\": [");
        for (int i = 0; i < members.Count; i++)
        {
            var m = members[i];
            sb.Append("    {");
            sb.Append($"\"apMemberId\":\"M:{Esc(m.Handle)}\",");
            sb.Append($"\"autoCadHandle\":\"{Esc(m.Handle)}\",");
            sb.Append($"\"advanceSteelObjectId\":\"{Esc(m.ObjectId)}\",");
            sb.Append($"\"currentMark\":\"{Esc(m.Mark)}\",");
            sb.Append($"\"modelRole\":\"{Esc(m.Role)}\",");
            sb.Append($"\"section\":\"{Esc(m.Section)}\",");
            sb.Append($"\"category\":\"{Esc(m.Category)}\",");
            sb.Append($"\"physicalStartX\":{F(m.X1)},\"physicalStartY\":{F(m.Y1)},\"physicalStartZ\":{F(m.Z1)},");
            sb.Append($"\"physicalEndX\":{F(m.X2)},\"physicalEndY\":{F(m.Y2)},\"physicalEndZ\":{F(m.Z2)}");
            sb.Append('}');
            sb.AppendLine(i < members.Count - 1 ? "," : "");
        }
        sb.AppendLine("  ],");
        sb.AppendLine("  \"legacyMappings\": [");
        // Support rows map to ReactionLinks and every other kind to IncomingReactionLinks, on the
        // receiving member's mark.
        var maps = built.Rows.Select(r => new
        {
            mark = r.ToMark,
            field = r.Kind.Contains("Support", StringComparison.OrdinalIgnoreCase) ? "ReactionLinks" : "IncomingReactionLinks",
            value = r.DesignerLink
        }).Select(x => $"{{\"mark\":\"{Esc(x.mark)}\",\"field\":\"{x.field}\",\"value\":\"{Esc(x.value)}\"}}").ToList();
        for (int i = 0; i < maps.Count; i++)
        {
            sb.Append("    ");
            sb.Append(maps[i]);
            sb.AppendLine(i < maps.Count - 1 ? "," : "");
        }
        sb.AppendLine("  ],");
        sb.AppendLine("  \"validation\": [");
        for (int i = 0; i < built.Warnings.Count; i++)
        {
            sb.Append("    {\"status\":\"Error\",\"code\":\"REVIEW\",\"message\":\"");
            sb.Append(Esc(built.Warnings[i]));
            sb.Append("\"}");
            sb.AppendLine(i < built.Warnings.Count - 1 ? "," : "");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Escapes only backslash and double quote for JSON string values; null becomes empty.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Writes one row per member, ordered by category and then by mark ignoring case. The first
    /// coordinate triple is the midpoint, and the next two are the raw start and end.
    /// </summary>
    private static string WriteMembersCsv(IReadOnlyList<TopoMember> members)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Mark,Role,Category,Handle,ObjectId,Section,X_mm,Y_mm,Z_mm,X1_mm,Y1_mm,Z1_mm,X2_mm,Y2_mm,Z2_mm,Length_mm");
        foreach (var m in members.OrderBy(x => x.Category).ThenBy(x => x.Mark, StringComparer.OrdinalIgnoreCase))
            sb.Append(Csv(m.Mark)).Append(',')
              .Append(Csv(m.Role)).Append(',')
              .Append(Csv(m.Category)).Append(',')
              .Append(Csv(m.Handle)).Append(',')
              .Append(Csv(m.ObjectId)).Append(',')
              .Append(Csv(m.Section)).Append(',')
              .Append(F(m.Xm)).Append(',').Append(F(m.Ym)).Append(',').Append(F(m.Zm)).Append(',')
              .Append(F(m.X1)).Append(',').Append(F(m.Y1)).Append(',').Append(F(m.Z1)).Append(',')
              .Append(F(m.X2)).Append(',').Append(F(m.Y2)).Append(',').Append(F(m.Z2)).Append(',')
              .Append(F(m.LengthMm))
              .AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Rows appear in inference order, supports first and then forward seats; a support has no
    /// offset, so that cell is left empty.
    /// </summary>
    private static string WriteLinksCsv(InferResult built)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Kind,FromMark,FromEnd,ToMark,Offset_mm,DesignerLink");
        foreach (var r in built.Rows)
            sb.Append(Csv(r.Kind)).Append(',')
              .Append(Csv(r.FromMark)).Append(',')
              .Append(Csv(r.FromEnd)).Append(',')
              .Append(Csv(r.ToMark)).Append(',')
              .Append(r.OffsetMm is null ? "" : F(r.OffsetMm.Value)).Append(',')
              .Append(Csv(r.DesignerLink))
              .AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Holds the same rows as the links file, with a running NodeId starting at 1. Host is the
    /// receiving mark, guest is the bearing mark, and the seat point is added.
    /// </summary>
    private static string WriteNodesCsv(InferResult built)
    {
        var sb = new StringBuilder();
        sb.AppendLine("NodeId,Kind,HostMark,GuestMark,End,X_mm,Y_mm,Z_mm,Offset_mm,DesignerLink");
        int k = 0;
        foreach (var r in built.Rows)
        {
            k++;
            string kind = r.Kind.Contains("Support", StringComparison.OrdinalIgnoreCase)
                ? "ColumnTop"
                : "BeamSeat";
            string host = r.ToMark;
            string guest = r.FromMark;
            sb.Append(k).Append(',')
              .Append(Csv(kind)).Append(',')
              .Append(Csv(host)).Append(',')
              .Append(Csv(guest)).Append(',')
              .Append(Csv(r.FromEnd)).Append(',')
              .Append(F(r.Xmm)).Append(',')
              .Append(F(r.Ymm)).Append(',')
              .Append(F(r.Zmm)).Append(',')
              .Append(r.OffsetMm is null ? "" : F(r.OffsetMm.Value)).Append(',')
              .Append(Csv(r.DesignerLink))
              .AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collects link rows and warnings from one inference pass; the two counters equal the number
    /// of Support and BeamForward rows added.
    /// </summary>
    private sealed class InferResult
    {
        public List<LinkRow> Rows { get; } = new();
        public List<string> Warnings { get; } = new();
        public int SupportCount { get; set; }
        public int ForwardCount { get; set; }
    }

    /// <summary>
    /// Only Primary members act as bearing beams and as receivers. Secondary members are collected
    /// into beamLike, but every loop filters them out, so they get no rows. Support matching runs
    /// over all primaries before any forward matching, so ends already seated on a column are
    /// known.
    /// </summary>
    private static InferResult InferLinks(IReadOnlyList<TopoMember> members, double tol)
    {
        var result = new InferResult();
        var norm = members.Select(Normalize).ToList();
        var columns = norm.Where(m => m.Category == "Column").ToList();
        var beamLike = norm.Where(m => m.Category is "Primary" or "Secondary").ToList();

        // --- Supports: beam end → column ---
        var endOnCol = new HashSet<(string Beam, int End, string Handle)>();
        // The set declared above records ends seated on a column by mark, end number and handle.
        // An end whose support was ambiguous is not recorded, so it may still get a beam seat
        // below.
        foreach (var beam in beamLike.Where(b => b.Category == "Primary"))
        {
            TrySupport(beam, 1, beam.X1, beam.Y1, beam.Z1, columns, tol, result, endOnCol);
            TrySupport(beam, 2, beam.X2, beam.Y2, beam.Z2, columns, tol, result, endOnCol);
        }

        // --- Primary → Primary forward ---
        foreach (var beam in beamLike.Where(b => b.Category == "Primary"))
        {
            if (!endOnCol.Any(e => e.Beam.Equals(beam.Mark, StringComparison.OrdinalIgnoreCase) && e.End == 1 && e.Handle == beam.Handle))
                TryForward(beam, 1, beam.X1, beam.Y1, beam.Z1, beamLike, tol, result);
            if (!endOnCol.Any(e => e.Beam.Equals(beam.Mark, StringComparison.OrdinalIgnoreCase) && e.End == 2 && e.Handle == beam.Handle))
                TryForward(beam, 2, beam.X2, beam.Y2, beam.Z2, beamLike, tol, result);
        }

        return result;
    }

    /// <summary>
    /// Flips a beam so its first end has the smaller X, or the smaller Y when the X values lie
    /// within 1 mm; columns are left as they are. For example, ends at X 5000 and X 0 are swapped
    /// so R1 is at X 0, while ends at X 0.5 and X 0 fall through to the Y comparison.
    /// </summary>
    private static TopoMember Normalize(TopoMember m)
    {
        if (m.Category == "Column") return m;
        int cmp = m.X1.CompareTo(m.X2);
        if (Math.Abs(m.X1 - m.X2) <= 1) cmp = 0;
        if (cmp == 0)
        {
            cmp = m.Y1.CompareTo(m.Y2);
            if (Math.Abs(m.Y1 - m.Y2) <= 1) cmp = 0;
        }
        if (cmp <= 0) return m;
        return m with
        {
            X1 = m.X2, Y1 = m.Y2, Z1 = m.Z2,
            X2 = m.X1, Y2 = m.Y1, Z2 = m.Z1
        };
    }

    /// <summary>
    /// Finds the column whose plan midpoint lies within tol of the beam end, preferring the nearer
    /// one. On an exact distance tie, the smaller vertical gap to the column top wins.
    /// </summary>
    private static void TrySupport(
        TopoMember beam, int end, double x, double y, double z,
        List<TopoMember> columns, double tol, InferResult result,
        HashSet<(string, int, string)> endOnCol)
    {
        TopoMember? best = null;
        double bestDist = double.MaxValue;
        double bestDz = double.MaxValue;
        var candidates = new List<(TopoMember col, double dist, double dz)>();

        foreach (var col in columns)
        {
            // The column top is the highest of its two ends and its midpoint, so the direction the
            // column was modelled in does not matter.
            double colTop = Math.Max(col.Z1, Math.Max(col.Z2, col.Zm));
            double dx = col.Xm - x, dy = col.Ym - y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist > tol) continue;
            double dz = Math.Abs(colTop - z);
            // A column is dropped only when the end is more than 600 mm from its top and also more
            // than 2500 mm from its midpoint height. For example, for a column from 0 to 4000 and
            // a beam end at 3000, dz is 1000 but the midpoint gap is 1000, so the column is kept.
            if (dz > 600 && Math.Abs(col.Zm - z) > 2500) continue;
            candidates.Add((col, dist, dz));
            if (dist < bestDist - 1e-6 || (Math.Abs(dist - bestDist) < 1e-6 && dz < bestDz))
            {
                bestDist = dist; bestDz = dz; best = col;
            }
        }

        if (best == null) return;

        var ambiguous = candidates.OrderBy(c => c.dist).ThenBy(c => c.dz).ToList();
        // If the runner-up is less than 40 mm farther than the best, no link is written and a
        // review warning is added instead. For example, columns at 100 mm and 130 mm give a
        // warning.
        if (ambiguous.Count >= 2 && ambiguous[1].dist - ambiguous[0].dist < 40)
        {
            result.Warnings.Add($"{beam.Mark}:R{end} SUPPORT AMBIGUOUS — {ambiguous[0].col.Mark} {ambiguous[0].dist:0}mm vs {ambiguous[1].col.Mark} {ambiguous[1].dist:0}mm. MANUAL REVIEW REQUIRED.");
            return;
        }

        endOnCol.Add((beam.Mark, end, beam.Handle));
        // The row takes the column's plan midpoint and top height as its seat point; the link
        // string is just the beam mark and end, such as mark:R1.
        double topZ = Math.Max(best.Z1, Math.Max(best.Z2, best.Zm));
        string link = $"{beam.Mark}:R{end}";
        result.Rows.Add(new LinkRow("Support", beam.Mark, $"R{end}", best.Mark, null, link, best.Xm, best.Ym, topZ));
        result.SupportCount++;
    }

    /// <summary>
    /// Finds the nearest other primary whose plan axis passes within tol of this end. Its
    /// projection parameter must lie between -0.02 and 1.02, and its midpoint height must be within
    /// 800 mm of the end.
    /// </summary>
    private static void TryForward(
        TopoMember source, int end, double x, double y, double z,
        List<TopoMember> beams, double tol, InferResult result)
    {
        TopoMember? best = null;
        double bestDist = double.MaxValue;
        double bestOffset = 0;

        foreach (var other in beams.Where(b => b.Category == "Primary"))
        {
            if (source.Handle.Equals(other.Handle, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!Project(x, y, other, out double dist, out double offset, out double t))
                continue;
            // t is the unclamped projection, so an end up to 2% of the receiver's length past
            // either end still counts, while dist is measured to the clamped point.
            if (dist > tol || t < -0.02 || t > 1.02) continue;
            if (Math.Abs(other.Zm - z) > 800) continue;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = other;
                bestOffset = offset;
            }
        }

        if (best == null) return;

        string offMm = (bestOffset / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        string link = $"{source.Mark}:R{end}@{offMm}";
        // The offset is measured in plan but divided by the receiver's 3D length, so on a sloped
        // receiver the seat point lands slightly nearer its start. A flat 6000 mm receiver with an
        // offset of 1500 gives a tFrac of 0.25.
        double beamLen = Math.Sqrt((best.X2 - best.X1) * (best.X2 - best.X1) + (best.Y2 - best.Y1) * (best.Y2 - best.Y1) + (best.Z2 - best.Z1) * (best.Z2 - best.Z1));
        double tFrac = beamLen > 1 ? bestOffset / beamLen : 0;
        tFrac = Math.Clamp(tFrac, 0, 1);
        double sx = best.X1 + tFrac * (best.X2 - best.X1);
        double sy = best.Y1 + tFrac * (best.Y2 - best.Y1);
        double sz = best.Z1 + tFrac * (best.Z2 - best.Z1);
        result.Rows.Add(new LinkRow("BeamForward", source.Mark, $"R{end}", best.Mark, bestOffset, link, sx, sy, sz));
        result.ForwardCount++;
    }

    /// <summary>Project point onto 2D segment XY; offset along beam from world start (X1,Y1).</summary>
    private static bool Project(
        double x, double y, TopoMember beam,
        out double dist, out double offset, out double t)
    {
        // Receivers whose plan length is under 1 mm are rejected. Otherwise t is the projection
        // fraction, dist is the plan distance to the clamped foot point, and offset is the clamped
        // fraction times the plan length. For example, a beam from (0,0) to (6000,0) and the point
        // (1500,100) give t 0.25, dist 100 and offset 1500.
        double ax = beam.X1, ay = beam.Y1;
        double bx = beam.X2, by = beam.Y2;
        double sx = bx - ax, sy = by - ay;
        double len2 = sx * sx + sy * sy;
        if (len2 < 1) { dist = double.MaxValue; offset = 0; t = 0; return false; }
        t = ((x - ax) * sx + (y - ay) * sy) / len2;
        double tc = Math.Clamp(t, 0, 1);
        double px = ax + tc * sx, py = ay + tc * sy;
        double ex = x - px, ey = y - py;
        dist = Math.Sqrt(ex * ex + ey * ey);
        offset = tc * Math.Sqrt(len2);
        return true;
    }

    /// <summary>
    /// Uses invariant culture with up to three decimals, so 1234.56789 prints as 1234.568 and 2.0
    /// prints as 2 whatever the machine's locale.
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Wraps a value in quotes only when it contains a comma or a quote, doubling any quotes
    /// inside; for example, a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) =>
        s.Contains(',') || s.Contains('"')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
}
