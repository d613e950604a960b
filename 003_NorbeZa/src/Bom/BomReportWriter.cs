/*
 * Turns a BomReport into three outputs: a self-contained HTML material list, a CSV for import, and
 * a plain-text readme for the pack. WriteHtml first renders the CSV with WriteCsv and embeds it in
 * the page script as a JSON string literal, so the page's download button hands out the same rows
 * that WriteCsv produces. The HTML body groups lines into category sections. Each section gets its
 * own table, per-designation totals and a subtotal, followed by report-wide totals and any
 * reference-only rows. The logo is read from disk and inlined as a base64 data URI, so the page
 * needs no image file beside it. The folder helpers only forward to the project path resolver.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.Bom;

public static class BomReportWriter
{
        /// <summary>
        /// Subfolder name that DefaultOutputFolder passes to the path resolver.
        /// </summary>
        private const string BomSubfolder = "BOM";

        /// <summary>
        /// A null report throws before any work is done. The CSV is built here so the page and the
        /// exported CSV share one source. The download name is the job title stem plus _BOM.csv. A
        /// missing or unreadable logo yields an empty value, and the page is rendered without an
        /// image.
        /// </summary>
        public static string WriteHtml(BomReport report, string? logoPngPath = null)
        {
            ArgumentNullException.ThrowIfNull(report);
            string? logoData = TryLogoDataUri(logoPngPath);
            string csvText = WriteCsv(report);
            // Serializing the whole CSV text turns it into a quoted JSON string, with line breaks
            // and quotes escaped, so it can be assigned directly to a JavaScript constant.
            string csvJson = JsonSerializer.Serialize(csvText);
            string csvFileName = BomExportNames.SafeStem(report.JobTitle) + "_BOM.csv";

            return WriteHtmlCore(report, logoData, csvJson, csvFileName);
        }

        private static string WriteHtmlCore(
            BomReport report,
            string? logoData,
            string csvJson,
            string csvFileName)
        {
            // The 24 KiB starting capacity only reduces reallocations; the builder still grows for
            // larger reports.
            var sb = new StringBuilder(24 * 1024);
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\"/>");
            // Every report value placed into markup goes through Html, so titles, marks and notes
            // cannot break the page structure.
            sb.AppendLine("<title>").Append(Html(report.JobTitle)).Append(" — Material List</title>");
            sb.AppendLine(@"<style>
  :root { --navy:#0F2744; --orange:#E87722; --muted:#64748B; --line:#E2E8F0; --bg:#F8FAFC; }
  * { box-sizing: border-box; }
  body { margin:0; font-family: ""Segoe UI"", Calibri, Arial, sans-serif; color:var(--navy); background:var(--bg); }
  .sheet { max-width:1180px; margin:24px auto; background:#fff; border:1px solid var(--line); box-shadow:0 8px 24px rgba(15,39,68,.08); }
  .brand { display:flex; align-items:center; gap:16px; padding:18px 24px; border-bottom:4px solid var(--orange); }
  .brand img { height:56px; width:auto; }
  .brand h1 { margin:0; font-size:22px; font-weight:700; letter-spacing:.02em; }
  .brand p { margin:4px 0 0; color:var(--muted); font-size:13px; }
  .actions { display:flex; flex-wrap:wrap; gap:10px; padding:12px 24px; background:#F1F5F9; border-bottom:1px solid var(--line); }
  .actions button { appearance:none; border:0; border-radius:6px; padding:10px 16px; font:600 13px/1.2 ""Segoe UI"",sans-serif; cursor:pointer; }
  .btn-pdf { background:var(--navy); color:#fff; }
  .btn-csv { background:var(--orange); color:#fff; }
  .meta { display:grid; grid-template-columns:1fr 1fr 1fr; gap:8px 24px; padding:14px 24px; border-bottom:1px solid var(--line); font-size:13px; }
  .meta strong { color:var(--muted); font-weight:600; display:block; font-size:11px; text-transform:uppercase; letter-spacing:.04em; }
  .pack { padding:12px 24px; font-size:12px; color:var(--muted); border-bottom:1px solid var(--line); }
  .pack strong { color:var(--navy); }
  .sec { margin:0; padding:10px 12px; background:var(--navy); color:#fff; font-size:13px; font-weight:700; letter-spacing:.03em; }
  table { width:100%; border-collapse:collapse; font-size:12.5px; }
  th { text-align:left; background:#1B3A5F; color:#fff; padding:8px 10px; font-weight:600; }
  td { padding:7px 10px; border-bottom:1px solid var(--line); vertical-align:top; }
  tr:nth-child(even) td { background:#FCFDFE; }
  .num { text-align:right; font-variant-numeric: tabular-nums; white-space:nowrap; }
  .mark { font-weight:700; color:var(--orange); white-space:nowrap; }
  .sub { margin:0; padding:8px 24px; display:flex; justify-content:space-between; font-size:12px; background:#F8FAFC; border-bottom:1px solid var(--line); }
  .subsec { margin:0; padding:6px 24px 10px; font-size:12px; background:#F8FAFC; border-bottom:1px solid var(--line); color:var(--navy); }
  .subsec ul { margin:4px 0 0; padding-left:18px; }
  .subsec li { margin:2px 0; }
  .foot { display:flex; justify-content:space-between; gap:16px; padding:16px 24px; border-top:2px solid var(--navy); font-size:13px; }
  .note { padding:0 24px 20px; color:var(--muted); font-size:12px; }
  @media print {
    body { background:#fff; }
    .sheet { margin:0; border:none; box-shadow:none; max-width:none; }
    .actions, .no-print { display:none !important; }
    .sec { break-after: avoid; }
    tr { break-inside: avoid; }
  }
</style>
</head><body><div class=""sheet"">");

            sb.AppendLine("<div class=\"brand\">");
            // TryLogoDataUri returns an empty string rather than null when no logo is found, so
            // this test is what drops the image element.
            if (!string.IsNullOrEmpty(logoData))
            {
                sb.Append("<img src=\"").Append(logoData).Append("\" alt=\"DaldeVex Design\"/>");
            }
            sb.AppendLine("<div>");
            sb.AppendLine("<h1>").Append(Html(report.JobTitle)).Append(" — Material List</h1>");
            sb.AppendLine("<p>DaldeVex Design · Fabrication / order pack from Advance Steel model</p>");
            sb.AppendLine("</div></div>");

            sb.AppendLine("<div class=\"actions no-print\">");
            // Printing relies on the print media rules in the style block, which hide this action
            // bar and anything marked no-print.
            sb.AppendLine("<button type=\"button\" class=\"btn-pdf\" onclick=\"window.print()\">Save / Print PDF</button>");
            sb.AppendLine("<button type=\"button\" class=\"btn-csv\" id=\"btnCsv\">Download CSV</button>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class=\"meta\">");
            sb.Append("<div><strong>Job</strong>").Append(Html(report.JobTitle)).Append("</div>");
            // A blank drawing name is shown as a dash rather than an empty cell.
            sb.Append("<div><strong>Drawing</strong>").Append(Html(string.IsNullOrWhiteSpace(report.DrawingName) ? "—" : report.DrawingName)).Append("</div>");
            // The stored UTC time is converted to local time and shown with a fixed en-GB
            // day-month-year pattern, whatever the machine culture is.
            sb.Append("<div><strong>Generated</strong>").Append(Html(report.GeneratedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm", CultureInfo.GetCultureInfo("en-GB")))).Append("</div>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class=\"pack\">");
            // The pack note is static text; it does not change with the report contents.
            sb.AppendLine("<strong>Fabrication pack</strong> — Primary → Columns → Secondary (purlins, cleats, tie rods) → Plates → Timber → Fixings (T&amp;D). ");
            sb.AppendLine("Marks match drawing labels from <code>APASNUMBER3D</code>. ");
            sb.AppendLine("Welded plates order as <code>BP1 (C1)</code> / <code>EP1 (C1)</code> — plate single, parent assembly in brackets. ");
            sb.AppendLine("<strong>Save / Print PDF</strong> = fabricator only. ");
            sb.AppendLine("<strong>Download CSV</strong> (or the matching <code>*_BOM_*.csv</code> beside this file) = drop into <strong>DaldeVex Designer</strong> for C/P check &amp; size — not the PDF. ");
            sb.AppendLine("<strong>Order the cut length.</strong> The system line is the Advance Steel axis and is not the bar to buy.");
            sb.AppendLine("</div>");

            // Lines are grouped by the section key derived from their category, and groups are
            // ordered by the aggregator's category sort value. Each key therefore gets exactly one
            // table, whatever the order of report.Lines.
            foreach (var group in report.Lines
                .GroupBy(l => BomAggregator.SectionKey(l.Category))
                .OrderBy(g => BomAggregator.CategorySort(g.Key))
                .ToList())
            {
                // The section heading text comes from BomAggregator.CategoryHeading, not from the
                // raw key.
                sb.Append("<div class=\"sec\">").Append(Html(BomAggregator.CategoryHeading(group.Key))).AppendLine("</div>");
                sb.AppendLine("<table><thead><tr>");
                sb.AppendLine(
                    "<th>#</th><th>Mark / assembly</th><th>Model role</th><th class=\"num\">Qty</th><th>Grade</th>" +
                    "<th>Cut length / size</th><th>Item / supplier</th>" +
                    "<th class=\"num\">Unit m</th><th class=\"num\">Total m</th><th class=\"num\">Unit kg</th><th class=\"num\">Total kg</th>");
                sb.AppendLine("</tr></thead><tbody>");

                // These running totals cover the current section only and restart for each group.
                double sectionKg = 0;
                double sectionMetres = 0;
                int sectionQty = 0;
                // show is the 1-based row number printed in the first column; it restarts at 1 in
                // each section.
                int show = 0;
                // Rows within a section follow BomAggregator.CompareLines, wrapped as a Comparer
                // for OrderBy.
                foreach (var l in group.OrderBy(l => l, Comparer<BomLine>.Create(BomAggregator.CompareLines)))
                {
                    show++;
                    sectionKg += l.TotalWeightKg;
                    sectionQty += l.Qty;
                    // Only categories accepted by CountsTowardLinearMetres add to the metre
                    // subtotal. This matches the Unit m and Total m cells below, which show a dash
                    // for other categories.
                    if (BomAggregator.CountsTowardLinearMetres(l.Category))
                        sectionMetres += l.TotalLengthM;

                    sb.Append("<tr>");
                    sb.Append("<td class=\"num\">").Append(show).Append("</td>");
                    sb.Append("<td class=\"mark\">").Append(Html(l.OrderLabel)).Append("</td>");
                    // A blank role falls back to the category name; WriteCsv uses the same
                    // fallback for its ModelRole column.
                    sb.Append("<td>").Append(Html(string.IsNullOrWhiteSpace(l.Role) ? l.Category : l.Role)).Append("</td>");
                    sb.Append("<td class=\"num\">").Append(l.Qty).Append("</td>");
                    // A blank grade shows a dash, and any coating is written on a second, smaller
                    // line in the same cell.
                    sb.Append("<td>").Append(Html(string.IsNullOrWhiteSpace(l.Material) ? "—" : l.Material));
                    if (!string.IsNullOrWhiteSpace(l.Coating))
                        sb.Append("<br/><span style=\"color:#64748B;font-size:11px\">").Append(Html(l.Coating)).Append("</span>");
                    sb.Append("</td>");
                    sb.Append("<td>").Append(Html(string.IsNullOrWhiteSpace(l.SizeNote) ? "—" : l.SizeNote));
                    if (l.SystemLengthMm > 1 && Math.Abs(l.SystemLengthMm - l.LengthMm) >= 1)
                    {
                        sb.Append("<br/><span style=\"color:#64748B;font-size:11px\">system line ")
                          .Append(Math.Round(l.SystemLengthMm).ToString("0", CultureInfo.InvariantCulture))
                          .Append(" mm — do not order</span>");
                    }
                    sb.Append("</td>");
                    sb.Append("<td>");
                    // If only a supplier is set, the cell shows a dash for the item number with
                    // the supplier beneath. If both are blank, the cell is a single dash.
                    if (!string.IsNullOrWhiteSpace(l.ItemNumber) || !string.IsNullOrWhiteSpace(l.Supplier))
                    {
                        sb.Append(Html(string.IsNullOrWhiteSpace(l.ItemNumber) ? "—" : l.ItemNumber));
                        if (!string.IsNullOrWhiteSpace(l.Supplier))
                            sb.Append("<br/><span style=\"color:#64748B;font-size:11px\">").Append(Html(l.Supplier)).Append("</span>");
                    }
                    else
                        sb.Append("—");
                    sb.Append("</td>");
                    // Non-linear categories pass 0, which FmtM renders as a dash, for both the
                    // unit and total metre cells.
                    sb.Append("<td class=\"num\">").Append(FmtM(BomAggregator.CountsTowardLinearMetres(l.Category) ? l.LengthM : 0)).Append("</td>");
                    sb.Append("<td class=\"num\">").Append(FmtM(BomAggregator.CountsTowardLinearMetres(l.Category) ? l.TotalLengthM : 0)).Append("</td>");
                    sb.Append("<td class=\"num\">").Append(FmtKg(l.UnitWeightKg)).Append("</td>");
                    sb.Append("<td class=\"num\">").Append(FmtKg(l.TotalWeightKg)).Append("</td>");
                    sb.AppendLine("</tr>");
                }

                // The table closes before the totals, so the per-designation list and the subtotal
                // sit outside it.
                sb.AppendLine("</tbody></table>");
                // The per-designation breakdown is written between the table and the subtotal row.
                AppendSectionLengthTotals(sb, group);
                sb.Append("<div class=\"sub\"><span>Section subtotal</span><span>")
                  .Append(sectionQty).Append(" pcs");
                // The metre part is left out entirely when no line in the section counted toward
                // linear metres.
                if (sectionMetres > 0)
                    sb.Append(" · ").Append(FmtM(sectionMetres)).Append(" m");
                sb.Append(" · ").Append(FmtKg(sectionKg)).Append(" kg</span></div>");
            }

            sb.AppendLine("<div class=\"foot\">");
            // report.PieceCount is used as given and is not recomputed from the Qty values here.
            sb.Append("<div><strong>").Append(report.Lines.Count).Append("</strong> order lines · <strong>")
              .Append(report.PieceCount).Append("</strong> pieces</div>");
            sb.Append("<div>");
            // The linear total is shown only when positive. The mass total is always written, as a
            // dash when zero or negative.
            if (report.TotalLengthM > 0)
                sb.Append("Total linear steel: <strong>").Append(FmtM(report.TotalLengthM)).Append(" m</strong> · ");
            sb.Append("Total mass (approx): <strong>").Append(FmtKg(report.TotalWeightKg)).Append(" kg</strong></div>");
            sb.AppendLine("</div>");

            // Reference rows are listed with a fixed quantity of 0. They are not added into any of
            // the totals written above.
            if (report.ReferenceLines.Count > 0)
            {
                sb.AppendLine("<div class=\"sec\">Reference — Existing (not ordered)</div>");
                sb.AppendLine("<table><thead><tr><th>Label</th><th>Model role</th><th>Section</th><th class=\"num\">Qty</th></tr></thead><tbody>");
                // Only label, role and section are shown for reference rows, each HTML-encoded
                // like the main tables.
                foreach (var l in report.ReferenceLines)
                    sb.Append("<tr><td>").Append(Html(l.OrderLabel)).Append("</td><td>").Append(Html(l.Role)).Append("</td><td>").Append(Html(l.Section)).Append("</td><td class=\"num\">0</td></tr>");
                sb.AppendLine("</tbody></table>");
                sb.AppendLine("<p class=\"note\">Existing model role is reference geometry. These rows are not in fabrication quantities, weights, or the Designer CSV.</p>");
            }

            sb.AppendLine("<p class=\"note\">Weights are approximate from section designation / plate volume (steel 7850 kg/m³, chipboard 650 kg/m³). Confirm with stockholder mill certificates before ordering. Engineering sign-off required for construction. Fixings (BO) are Advance Steel catalog bolts with T&amp;D Supplies / Fastec Barrett order codes — send that section as the site fixing kit. Model role is the Advance Steel role on each order line.</p>");

            sb.AppendLine("<script>");
            // csvJson is already a JSON string literal, so it is appended without extra quoting;
            // the file name is serialized the same way.
            sb.Append("const AP_BOM_CSV = ").Append(csvJson).AppendLine(";");
            sb.Append("const AP_BOM_CSV_NAME = ").Append(JsonSerializer.Serialize(csvFileName)).AppendLine(";");
            // The click handler wraps the embedded CSV in a Blob, points a temporary anchor at an
            // object URL, triggers its download and then revokes the URL. The optional chaining
            // skips the wiring if no button with that id exists.
            sb.AppendLine(@"document.getElementById('btnCsv')?.addEventListener('click', function () {
  const blob = new Blob([AP_BOM_CSV], { type: 'text/csv;charset=utf-8' });
  const a = document.createElement('a');
  a.href = URL.createObjectURL(blob);
  a.download = AP_BOM_CSV_NAME;
  a.click();
  URL.revokeObjectURL(a.href);
});");
            sb.AppendLine("</script>");

            sb.AppendLine("</div></body></html>");
            // The closing tags complete the sheet wrapper opened after the style block.
            return sb.ToString();
        }

        /// <summary>
        /// Writes one row per report line under a fixed 20-column header, then a TOTAL row;
        /// reference lines are not included. Text goes through Csv quoting, and numbers use
        /// invariant culture, so decimals always use a dot and never clash with the comma
        /// separator.
        /// </summary>
        public static string WriteCsv(BomReport report)
        {
            ArgumentNullException.ThrowIfNull(report);
            var sb = new StringBuilder();
            sb.AppendLine("Line,Mark,Assembly,OrderLabel,Qty,Category,ModelRole,Section,Description,Material,Coating,CutLengthOrSize,Length_m,TotalLength_m,UnitKg,TotalKg,ItemNumber,Supplier,SystemLength_m,CutLength_m");
            foreach (var l in report.Lines)
            {
                // Lengths of 1 mm or less count as absent. cutM is the cut length in metres. sysM
                // is the system axis length, which falls back to cutM when no system length is
                // known.
                double cutM = (l.LengthMm > 1 ? l.LengthMm : 0) / 1000.0;
                double sysM = l.SystemLengthMm > 1 ? l.SystemLengthMm / 1000.0 : cutM;
                // Designer column rule: Length = CUT on columns, SYSTEM on beams.
                double designerLen = string.Equals(l.Category, "Column", StringComparison.OrdinalIgnoreCase)
                    ? cutM
                    : sysM;
                // Example: a beam with LengthMm 5890 and SystemLengthMm 6000 writes Length_m 6,
                // SystemLength_m 6 and CutLength_m 5.89, while a column with the same values
                // writes Length_m 5.89. Zero lengths leave the cells empty instead of writing 0.
                // TotalLength_m comes straight from the line, without the category filter used in
                // the HTML.
                sb.Append(l.LineNo).Append(',')
                  .Append(Csv(l.Mark)).Append(',')
                  .Append(Csv(l.AssemblyMark)).Append(',')
                  .Append(Csv(l.OrderLabel)).Append(',')
                  .Append(l.Qty).Append(',')
                  .Append(Csv(l.Category)).Append(',')
                  .Append(Csv(string.IsNullOrWhiteSpace(l.Role) ? l.Category : l.Role)).Append(',')
                  .Append(Csv(l.Section)).Append(',')
                  .Append(Csv(l.Description)).Append(',')
                  .Append(Csv(l.Material)).Append(',')
                  .Append(Csv(l.Coating)).Append(',')
                  .Append(Csv(l.SizeNote)).Append(',')
                  .Append(designerLen > 0 ? designerLen.ToString("0.###", CultureInfo.InvariantCulture) : "").Append(',')
                  .Append(l.TotalLengthM > 0 ? l.TotalLengthM.ToString("0.###", CultureInfo.InvariantCulture) : "").Append(',')
                  .Append(FmtKg(l.UnitWeightKg)).Append(',')
                  .Append(FmtKg(l.TotalWeightKg)).Append(',')
                  .Append(Csv(l.ItemNumber)).Append(',')
                  .Append(Csv(l.Supplier)).Append(',')
                  .Append(sysM > 0 ? sysM.ToString("0.###", CultureInfo.InvariantCulture) : "").Append(',')
                  .Append(cutM > 0 ? cutM.ToString("0.###", CultureInfo.InvariantCulture) : "")
                  .AppendLine();
            }
            // The TOTAL row keeps the 20-column shape: PieceCount lands under Qty, the total
            // length under TotalLength_m and the total mass under TotalKg, and every other cell is
            // empty.
            sb.Append("TOTAL,,,,")
              .Append(report.PieceCount).Append(",,,,,,,,,")
              .Append(report.TotalLengthM > 0 ? report.TotalLengthM.ToString("0.###", CultureInfo.InvariantCulture) : "").Append(',')
              .Append(',')
              .Append(FmtKg(report.TotalWeightKg)).Append(',')
              .Append(",,,")
              .AppendLine();
            // Each row, including TOTAL, ends with the platform line terminator from AppendLine.
            return sb.ToString();
        }

        /// <summary>
        /// Builds a plain-text checklist for the export folder. The HTML and CSV names are inserted
        /// as given. When the TOPO or NODES name is null, a wildcard pattern is printed in its
        /// place. A null report throws as soon as its fields are read.
        /// </summary>
        public static string WritePackReadme(BomReport report, string htmlName, string csvName, string? topoName = null, string? nodesName = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("DaldeVex Design — Fabrication Pack");
            sb.AppendLine("==========================================");
            sb.AppendLine("Job:      " + report.JobTitle);
            sb.AppendLine("Drawing:  " + report.DrawingName);
            // Uses the same local-time, en-GB format as the Generated cell in the HTML.
            sb.AppendLine("Generated:" + report.GeneratedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm", CultureInfo.GetCultureInfo("en-GB")));
            sb.AppendLine();
            sb.AppendLine("Contents");
            sb.AppendLine("  1. " + htmlName + "  — open in browser → Save/Print PDF for fabricator");
            sb.AppendLine("  2. " + csvName + "   — Excel / stockholder / DaldeVex Designer import");
            sb.AppendLine("  3. " + (topoName ?? "*_TOPO_*.csv") + " + " + (nodesName ?? "*_NODES_*.csv") + " — node seats (ColumnTop / BeamSeat)");
            sb.AppendLine("  4. This README");
            sb.AppendLine();
            sb.AppendLine("DaldeVex Designer");
            sb.AppendLine("  Drop the CSV (file 2) into Designer — NOT the printed PDF / HTML.");
            sb.AppendLine("  Order the cut length (Cut length column / CutLength_m). System line is the axis, not the bar.");
            sb.AppendLine("  Designer reads Mark / Category / Section / Length_m. Column Length_m is the cut length.");
            sb.AppendLine("  Beam Length_m is the axis. TOPO sets the design span to the distance between column centres.");
            sb.AppendLine("  Steel past a column centre is a cantilever only when it is 300 mm or more.");
            sb.AppendLine("  Plates stay BP1/EP1 (Assembly = parent C1) — Designer skips them so they are not sized as beams.");
            sb.AppendLine("  Sibling TOPO/NODES auto-wire R1/R2 seats: columns ← primaries; primaries ← secondary B/F.");
            sb.AppendLine("  Designer CALCULATES kN from spans + floor loads (AS does not export force values).");
            sb.AppendLine("  Printed HTML PDFs are for humans; their text layout is not a BOM parser format.");
            sb.AppendLine();
            sb.AppendLine("Before sending");
            sb.AppendLine("  [ ] APASNUMBER3D run so marks match drawing labels (P1, C1, S1…)");
            sb.AppendLine("  [ ] Primary steel section checked");
            sb.AppendLine("  [ ] Columns checked");
            sb.AppendLine("  [ ] Secondary steel checked (purlins, cleats, tie rods)");
            sb.AppendLine("  [ ] Base / end plates checked");
            sb.AppendLine("  [ ] Timber / decking checked");
            sb.AppendLine("  [ ] Fixings (BO) checked — T&D Supplies kit sizes and qty (M12 CSK floor, M10/M16 SET, FOH stainless CSK)");
            sb.AppendLine();
            // The interpolated totals are formatted with the current culture, unlike the invariant
            // formatting used in the CSV and HTML.
            sb.AppendLine($"Totals: {report.Lines.Count} order lines · {report.PieceCount} pieces · ≈{report.TotalLengthM:0.###} m linear steel · ≈{report.TotalWeightKg:0.##} kg");
            return sb.ToString();
        }

        /// <summary>
        /// Resolves the export folder with no drawing path and the BOM subfolder; handling of the
        /// null path is left to the resolver.
        /// </summary>
        public static string DefaultOutputFolder()
            => DaldeVexProjectPaths.ResolveExportFolder(null, BomSubfolder);

        /// <summary>
        /// A direct pass-through to the shared resolver; either argument may be null.
        /// </summary>
        public static string ResolveOutputFolder(string? dwgPath, string? subfolder)
            => DaldeVexProjectPaths.ResolveExportFolder(dwgPath, subfolder);

        /// <summary>
        /// Tries candidates in order and returns the first file that exists: an Assets folder
        /// beside the executing assembly, the assembly folder itself, then two fixed absolute
        /// paths. Returns an empty string, never null, when none exists.
        /// </summary>
        public static string TryFindLogoPng()
        {
            // GetDirectoryName can return null, in which case the assembly-relative candidates are
            // skipped.
            string? dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (dir != null)
            {
                string a = Path.Combine(dir, "Assets", "DaldeVexDesign-logo-full.png");
                if (File.Exists(a)) return a;
                string b = Path.Combine(dir, "DaldeVexDesign-logo-full.png");
                if (File.Exists(b)) return b;
            }

            const string devAssets = @"D:\Projects\NorbeZa\NorbeZa\Assets\DaldeVexDesign-logo-full.png";
            if (File.Exists(devAssets)) return devAssets;

            const string brand = @"D:\00.Mater Data Location\brand\DaldeVexDesign\DaldeVexDesign-logo-full.png";
            if (File.Exists(brand)) return brand;

            return "";
        }

        /// <summary>
        /// A blank path triggers the logo search. Any exception while locating or reading the file
        /// returns an empty string, so HTML generation does not fail because of the logo. The whole
        /// file is read into memory and base64-encoded as a PNG data URI.
        /// </summary>
        private static string? TryLogoDataUri(string? path)
        {
            try
            {
                string p = string.IsNullOrWhiteSpace(path) ? TryFindLogoPng() ?? "" : path;
                if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) return "";
                byte[] bytes = File.ReadAllBytes(p);
                return "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Null becomes an empty string before encoding, so missing values render as nothing.
        /// </summary>
        private static string Html(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// A field is wrapped in double quotes only when it contains a quote, comma or line feed,
        /// and inner quotes are doubled. For example, a,b becomes "a,b" and 10"x5 becomes "10""x5".
        /// Null writes an empty field.
        /// </summary>
        private static string Csv(string? s)
        {
            string t = s ?? "";
            if (t.Contains('"') || t.Contains(',') || t.Contains('\n'))
                return "\"" + t.Replace("\"", "\"\"") + "\"";
            return t;
        }

        /// <summary>
        /// Breaks one category section down by section designation, matched case-insensitively and
        /// sorted alphabetically. Lines with a blank Section are left out, and nothing is written
        /// when none remain.
        /// </summary>
        private static void AppendSectionLengthTotals(StringBuilder sb, IGrouping<string, BomLine> categoryGroup)
        {
            var bySection = categoryGroup
                .Where(l => !string.IsNullOrWhiteSpace(l.Section))
                .GroupBy(l => l.Section!, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (bySection.Count == 0)
                return;

            sb.AppendLine("<div class=\"subsec\"><strong>Section totals (order length)</strong><ul>");
            foreach (var sg in bySection)
            {
                // Pieces and kilograms cover every line of the designation, but metres count only
                // categories accepted by CountsTowardLinearMetres. A designation with no such
                // lines shows pieces and kg only.
                int qty = sg.Sum(l => l.Qty);
                double metres = sg.Where(l => BomAggregator.CountsTowardLinearMetres(l.Category)).Sum(l => l.TotalLengthM);
                double kg = sg.Sum(l => l.TotalWeightKg);
                sb.Append("<li><strong>").Append(Html(sg.Key)).Append("</strong> — ")
                  .Append(qty).Append(" pcs");
                if (metres > 0) sb.Append(" · ").Append(FmtM(metres)).Append(" m");
                sb.Append(" · ").Append(FmtKg(kg)).Append(" kg</li>");
            }
            sb.AppendLine("</ul></div>");
        }

        /// <summary>
        /// Zero or negative metres print as a dash. Other values print with up to three decimals
        /// and a dot, so 12.3456 becomes 12.346 and 6.0 becomes 6.
        /// </summary>
        private static string FmtM(double m) => m <= 0 ? "—" : m.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Kilograms follow the same rule: 0 gives a dash and 1234.5 gives 1234.5.
        /// </summary>
        private static string FmtKg(double kg) => kg <= 0 ? "—" : kg.ToString("0.###", CultureInfo.InvariantCulture);
}
