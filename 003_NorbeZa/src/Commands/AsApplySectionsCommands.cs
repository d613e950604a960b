/*
 * Implements the AutoCAD command that reads a Designer ApplySections CSV of mark-to-section rows
 * and changes the profile of matching Advance Steel straight beams and columns. It first indexes
 * every candidate beam by its assembly and single-part marks, taken either from the user's
 * selection or from the whole model. Each CSV row is then looked up in that index, and the new
 * designation goes through MezzFrameCreator only when the current section does not already match.
 * After the Advance Steel transaction commits, one P#/C# MTEXT label per mark is rebuilt from the
 * beam's now-current section and placed through AsMemberLabeling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using NorbeZa.AdvanceSteel;
using NorbeZa.Bom;
using NorbeZa.Mezz3D;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AsObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace NorbeZa.Commands
{
    /// <summary>
    /// Apply Designer ApplySections.csv → Advance Steel beams/columns by Naming mark,
    /// then refresh cyan P#/C# MTEXT labels.
    /// </summary>
    public sealed class AsApplySectionsCommands
    {
        [CommandMethod("APAPPLYSECTIONS")]
        [CommandMethod("APAPPLYSIZES")]
        [CommandMethod("APSAPPLYSECTIONS")]
        public void ApplySections()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            if (doc == null || ed == null)
                return;

            // The command stops here unless the project helper confirms a saved project; the
            // project paths it resolves are used later to seed the file browser.
            if (!DaldeVexProjectEnsure.TryEnsureSavedProject(doc, ed, out _))
                return;

            ed.WriteMessage("\nAPAPPLYSECTIONS v0.22.50 — push Designer ApplySections.csv sizes into AS by mark."
                + "\nIncludes primaries, columns, and S* Sigma (KSB KS… names from Designer Secondary)."
                + "\nMaps Designer labels → native AstorProfiles (UB305X102X25 / SHS120X5 / KSB KS2506013), then refreshes MTEXT.");

            string csvPath = PromptCsvPath(ed);
            if (string.IsNullOrWhiteSpace(csvPath))
                return;
            if (!File.Exists(csvPath))
            {
                ed.WriteMessage("\nAPAPPLYSECTIONS: file not found: " + csvPath);
                return;
            }

            List<ApplyRow> rows;
            try
            {
                // Rows without a mark are dropped, and so are rows whose NewSection is blank, "-",
                // the em dash, or any text containing "not found". These are the placeholders the
                // export writes when it has no size. A read or parse error is reported and ends
                // the command.
                rows = ReadApplyCsv(csvPath)
                    .Where(r => !string.IsNullOrWhiteSpace(r.Mark))
                    .Where(r => !string.IsNullOrWhiteSpace(r.NewSection)
                                && r.NewSection != "-"
                                && !r.NewSection.Equals("—", StringComparison.Ordinal)
                                && !r.NewSection.Contains("not found", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nAPAPPLYSECTIONS: " + ex.Message);
                return;
            }
            if (rows.Count == 0)
            {
                ed.WriteMessage("\nAPAPPLYSECTIONS: no rows with a NewSection to apply.");
                return;
            }

            ed.WriteMessage($"\nLoaded {rows.Count} size(s) from {Path.GetFileName(csvPath)}"
                + "\nSelect Advance Steel objects (Enter = all beams in model)...");

            // The case-insensitive map from mark to beams. One beam can appear under both its
            // assembly mark and its single-part mark, and one mark can list several beams that
            // share an assembly number.
            var byMark = new Dictionary<string, List<StraightBeam>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect Advance Steel beams/columns: ",
                    AllowDuplicates = false,
                };
                PromptSelectionResult psr = ed.GetSelection(pso);
                // Only Cancel aborts. An empty Enter, or a failed selection, falls through to the
                // model-wide walk below.
                if (psr.Status == PromptStatus.Cancel) return;

                using (var da = new DocumentAccess(DocumentManager.GetCurrentDocument()))
                {
                    // Counts members whose Role is excluded as Existing. They are never indexed,
                    // so no CSV row can change them.
                    int skippedExisting = 0;
                    if (psr.Status == PromptStatus.OK && psr.Value != null && psr.Value.Count > 0)
                    {
                        foreach (ObjectId acId in psr.Value.GetObjectIds())
                            TryIndexBeam(acId, byMark, ref skippedExisting);
                    }

                    // Implied selection from a second command is unreliable — walk the model when empty.
                    if (byMark.Count == 0)
                        CollectAllBeams(byMark, ref skippedExisting);

                    if (skippedExisting > 0)
                        ed.WriteMessage($"\n  Skipped {skippedExisting} Existing member(s) — reference only, section not changed.");

                    int markedBeams = byMark.Values.Sum(l => l.Count);
                    ed.WriteMessage($"\nIndexed {markedBeams} AS beam(s)/column(s) with Naming marks ({byMark.Count} distinct).");
                    if (byMark.Count == 0)
                    {
                        ed.WriteMessage(
                            "\nAPAPPLYSECTIONS: no Naming marks on beams in this drawing."
                            + "\n  1) Run APASNUM3D (writes P1/C1 assembly marks)."
                            + "\n  2) Re-run APAPPLYSECTIONS (Enter = all — do not window-select plates).");
                        return;
                    }

                    // Shows at most 24 sorted marks, with an ellipsis when there are more, so the
                    // user can see how the drawing is numbered when rows miss.
                    string sampleKeys = string.Join(", ", byMark.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Take(24));
                    ed.WriteMessage($"\n  Sample marks: {sampleKeys}{(byMark.Count > 24 ? "…" : "")}");

                    // Counters: miss is counted per CSV row, while changed, same and fail are
                    // counted per beam. A row matching three beams can therefore add three to
                    // changed.
                    int changed = 0, miss = 0, fail = 0, same = 0;
                    foreach (ApplyRow row in rows)
                    {
                        if (!TryFindBeams(byMark, row.Mark, out List<StraightBeam> beams) || beams == null || beams.Count == 0)
                        {
                            miss++;
                            ed.WriteMessage($"\n  MISS {row.Mark} — no AS part with that Naming mark (run APASNUM3D first).");
                            continue;
                        }

                        foreach (StraightBeam beam in beams)
                        {
                            // The comparison runs only when the beam reports a section name. A
                            // beam whose name cannot be read is always sent to the apply step.
                            string cur = SafeSectionToken(beam);
                            if (!string.IsNullOrWhiteSpace(cur) && SectionAlreadyMatches(cur, row.NewSection))
                            {
                                same++;
                                continue;
                            }

                            if (MezzFrameCreator.TryApplyDesignationToExistingBeam(beam, row.NewSection, out string label))
                            {
                                changed++;
                                ed.WriteMessage($"\n  OK   {row.Mark} → {row.NewSection}  [{label}]");
                            }
                            else
                            {
                                fail++;
                                ed.WriteMessage($"\n  FAIL {row.Mark} → {row.NewSection} (native AS profile not bound — Section left unchanged)");
                            }
                        }
                    }

                    // Commits all profile changes made inside this DocumentAccess before any label
                    // work starts. An exception thrown earlier skips the commit and goes to the
                    // outer catch.
                    da.Commit();

                    int cpUpdated = RefreshCpLabels(doc, byMark);
                    ed.WriteMessage(
                        $"\nAPAPPLYSECTIONS done: {changed} changed · {same} already matched · {miss} mark missing · {fail} failed"
                        + $"\n  MTEXT refreshed: {cpUpdated} (P#/C# = new size)"
                        + $"\n  Source: {csvPath}");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nAPAPPLYSECTIONS: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled. The newest export found
        /// on disk sets both the starting folder and the pre-filled file name.
        /// </summary>
        private static string PromptCsvPath(Editor ed)
        {
            string? suggested = FindSuggestedCsv();
            var file = new PromptOpenFileOptions("\nSelect *_ApplySections.csv from Designer export: ")
            {
                Filter = "Apply sections (*.csv)|*.csv",
                DialogCaption = "AP Apply Sections",
                InitialDirectory = suggested != null
                    ? Path.GetDirectoryName(suggested) ?? ""
                    : DefaultBrowseFolder(),
            };
            if (!string.IsNullOrWhiteSpace(suggested))
                file.InitialFileName = Path.GetFileName(suggested);

            PromptFileNameResult res = ed.GetFileNameForOpen(file);
            return res.Status == PromptStatus.OK ? res.StringResult : null;
        }

        /// <summary>
        /// Picks the folder the dialog opens in when no export was found. The order is the project
        /// Calculation folder, then a fixed export folder if it exists, then the folder
        /// BomReportWriter resolves from the drawing file name with "Calculation".
        /// </summary>
        private static string DefaultBrowseFolder()
        {
            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc != null && DaldeVexProjectSession.TryGet(doc, out DaldeVexProjectPaths paths))
                return paths.CalculationFolder;
            const string fixedCalc = @"D:\00.Export Folder";
            if (Directory.Exists(fixedCalc))
                return fixedCalc;
            return BomReportWriter.ResolveOutputFolder(doc?.Database.Filename, "Calculation");
        }

        /// <summary>
        /// Searches each root recursively for *_ApplySections.csv and keeps the file with the
        /// latest UTC write time across all roots. Returns null when nothing matches.
        /// </summary>
        private static string? FindSuggestedCsv()
        {
            // Roots are added in order: project Calculation, BOM, Costing and root folders, then
            // the fixed export folder, then a DaldeVex Design folder under My Documents. Only the
            // roots that exist or resolve are added.
            var roots = new List<string>();

            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc != null && DaldeVexProjectSession.TryGet(doc, out DaldeVexProjectPaths paths))
            {
                roots.Add(paths.CalculationFolder);
                roots.Add(paths.BomFolder);
                roots.Add(paths.CostingFolder);
                roots.Add(paths.ProjectRoot);
            }

            const string fixedCalc = @"D:\00.Export Folder";
            if (Directory.Exists(fixedCalc))
                roots.Add(fixedCalc);

            string docs = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "DaldeVex Design");
            if (Directory.Exists(docs))
                roots.Add(docs);

            string? best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (string root in roots)
            {
                IEnumerable<string> files;
                // A root that cannot be enumerated, for example because of access rights or a
                // missing folder, is skipped without stopping the search.
                try
                {
                    files = Directory.EnumerateFiles(root, "*_ApplySections.csv", SearchOption.AllDirectories);
                }
                catch
                {
                    continue;
                }

                foreach (string f in files)
                {
                    try
                    {
                        DateTime t = File.GetLastWriteTimeUtc(f);
                        if (t > bestTime)
                        {
                            bestTime = t;
                            best = f;
                        }
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Reads the file as UTF-8. Blank lines, lines starting with '#', and a header starting
        /// with "Mark," are skipped, as are lines with fewer than two fields.
        /// </summary>
        private static List<ApplyRow> ReadApplyCsv(string path)
        {
            var list = new List<ApplyRow>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith('#') || t.StartsWith("Mark,", StringComparison.OrdinalIgnoreCase))
                    continue;

                string[] parts = SplitCsv(t);
                if (parts.Length < 2)
                    continue;

                // Column mapping: field 0 is Mark, 1 is NewSection, 2 is MemberType and 4 is
                // Status, and field 3 is skipped. For example, "P12,UB305X102X25,Primary,x,OK"
                // gives Mark P12 and NewSection UB305X102X25.
                list.Add(new ApplyRow(
                    parts[0].Trim(),
                    parts[1].Trim(),
                    parts.Length > 2 ? parts[2].Trim() : "",
                    parts.Length > 4 ? parts[4].Trim() : ""));
            }
            return list;
        }

        /// <summary>
        /// Splits one line on commas outside double quotes. The quote characters themselves are
        /// dropped, so "A,B",C yields the two fields A,B and C. A trailing comma yields an empty
        /// final field.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (c == ',' && !inQuotes)
                {
                    parts.Add(cur.ToString());
                    cur.Clear();
                    continue;
                }

                cur.Append(c);
            }

            parts.Add(cur.ToString());
            return parts.ToArray();
        }

        /// <summary>
        /// Walks the Advance Steel database when the selection gave no marked beams. Every id is
        /// opened, and only StraightBeam objects are indexed.
        /// </summary>
        private static void CollectAllBeams(
            Dictionary<string, List<StraightBeam>> byMark,
            ref int skippedExisting)
        {
            // The filter first rejects every class, then accepts the model-object base class,
            // which narrows the id list to model objects.
            using var filter = new ClassTypeFilter(false);
            filter.RejectAllFirst();
            filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kModelObject);

            AsObjectId[] ids = Array.Empty<AsObjectId>();
            DatabaseManager.GetModelObjectIds(ref ids, filter);
            // If the filtered query returns nothing, the query runs again without a filter so the
            // walk still sees every object.
            if (ids == null || ids.Length == 0)
                DatabaseManager.GetModelObjectIds(ref ids);
            if (ids == null)
                return;

            foreach (AsObjectId id in ids)
            {
                if (id.IsNull()) continue;
                try
                {
                    // Objects that fail to open are skipped one by one, so a single bad id does
                    // not end the walk.
                    if (DatabaseManager.Open(id) is StraightBeam beam)
                        IndexBeam(beam, byMark, ref skippedExisting);
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>
        /// Maps one AutoCAD selection id to its Advance Steel filer object through the raw
        /// OldIdPtr. Entities that are not straight beams, or that throw, are silently skipped.
        /// </summary>
        private static void TryIndexBeam(
            ObjectId acId,
            Dictionary<string, List<StraightBeam>> byMark,
            ref int skippedExisting)
        {
            try
            {
                if (acId.IsNull)
                    return;

                var asId = new AsObjectId(acId.OldIdPtr);
                // The lookup is tried with false first and, if that returns a null id, again with
                // true.
                AsObjectId filerId =
                    DatabaseManager.GetFilerObjectId(asId, false);
                if (filerId.IsNull())
                    filerId = DatabaseManager.GetFilerObjectId(asId, true);
                if (filerId.IsNull())
                    return;

                if (DatabaseManager.Open(filerId) is not StraightBeam beam)
                    return;

                IndexBeam(beam, byMark, ref skippedExisting);
            }
            catch
            {
                /* ignore entities that are not structural */
            }
        }

        /// <summary>
        /// Looks up a CSV mark after trimming it, then tries the same key with its first character
        /// lowered and then raised. It succeeds only when a non-empty list is found, and a blank
        /// mark returns false.
        /// </summary>
        private static bool TryFindBeams(
            Dictionary<string, List<StraightBeam>> byMark,
            string csvMark,
            out List<StraightBeam>? beams)
        {
            beams = null;
            if (string.IsNullOrWhiteSpace(csvMark))
                return false;

            string key = csvMark.Trim();
            if (byMark.TryGetValue(key, out beams) && beams.Count > 0)
                return true;

            // Designer wrote lower-case "p78"; AS often uses "P78".
            if (key.Length >= 2)
            {
                string alt = char.ToLowerInvariant(key[0]) + key[1..];
                if (byMark.TryGetValue(alt, out beams) && beams.Count > 0)
                    return true;
                alt = char.ToUpperInvariant(key[0]) + key[1..];
                if (byMark.TryGetValue(alt, out beams) && beams.Count > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Indexes one beam under each of its distinct non-blank marks. A beam with no resolvable
        /// mark is left out, and the same beam is never added twice to one mark's list.
        /// </summary>
        private static void IndexBeam(
            StraightBeam beam,
            Dictionary<string, List<StraightBeam>> byMark,
            ref int skippedExisting)
        {
            string? role = "";
            // A Role that throws or is null is treated as an empty role before the exclusion
            // check.
            try { role = beam.Role ?? ""; } catch { /* ignore */ }
            if (AsExistingRole.IsExcluded(role))
            {
                skippedExisting++;
                return;
            }

            string? assembly = ResolveAssemblyMark(beam);
            string? single = ResolveSingleMark(beam);
            if (string.IsNullOrWhiteSpace(assembly) && string.IsNullOrWhiteSpace(single))
                return;

            // A case-insensitive set, so identical assembly and single marks, such as P12 and p12,
            // create only one entry.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(assembly)) keys.Add(assembly!.Trim());
            if (!string.IsNullOrWhiteSpace(single)) keys.Add(single!.Trim());
            if (keys.Count == 0)
                return;

            foreach (string mark in keys)
            {
                if (!byMark.TryGetValue(mark, out List<StraightBeam>? list))
                {
                    list = new List<StraightBeam>();
                    byMark[mark] = list;
                }

                if (!list.Contains(beam))
                    list.Add(beam);
            }
        }

        /// <summary>
        /// Uses the first non-blank of MainPartMark, PreliminaryPartMark or AssemblyMark when it is
        /// a complete mark. If it is a bare prefix like "P" or only digits like "12", the mark is
        /// rebuilt from the prefix and number properties instead.
        /// </summary>
        private static string ResolveAssemblyMark(AtomicElement atom)
        {
            string raw = ReadAssemblyMarkRaw(atom);
            if (!string.IsNullOrWhiteSpace(raw) && !IsBarePrefix(raw) && !IsDigitsOnly(raw))
                return raw.Trim();

            return CombinePrefixNumber(
                "",
                raw,
                ReadProp(atom, "MainPartPrefix"),
                ReadProp(atom, "MainPartNumber"),
                ReadProp(atom, "MainPartPositionNumber"),
                ReadProp(atom, "PreliminaryPartPrefix"),
                ReadProp(atom, "PreliminaryPartNumber"));
        }

        /// <summary>
        /// Same rule as the assembly mark, but built from SinglePartMark and the single-part prefix
        /// and number properties, with no preliminary fallback.
        /// </summary>
        private static string ResolveSingleMark(AtomicElement atom)
        {
            string raw = ReadProp(atom, "SinglePartMark");
            if (!string.IsNullOrWhiteSpace(raw) && !IsBarePrefix(raw) && !IsDigitsOnly(raw))
                return raw.Trim();

            return CombinePrefixNumber(
                "",
                raw,
                ReadProp(atom, "SinglePartPrefix"),
                ReadProp(atom, "SinglePartNumber"),
                ReadProp(atom, "SinglePartPositionNumber"),
                "",
                "");
        }

        private static string ReadAssemblyMarkRaw(AtomicElement atom)
        {
            foreach (string prop in new[] { "MainPartMark", "PreliminaryPartMark", "AssemblyMark" })
            {
                string value = ReadProp(atom, prop);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "";
        }

        /// <summary>
        /// Bare prefixes are the fixed set C, P, S, TK, BP, EP, CLT and TIE, compared
        /// case-insensitively after trimming. A mark equal to one of these carries no number.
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
                || m.Equals("TIE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false for an empty or whitespace string. Otherwise it is true only when every
        /// character is a Unicode digit.
        /// </summary>
        private static bool IsDigitsOnly(string mark)
        {
            string m = (mark ?? "").Trim();
            if (m.Length == 0)
                return false;
            foreach (char c in m)
            {
                if (!char.IsDigit(c))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds prefix + number. A complete existing mark is returned unchanged. The prefix comes
        /// from prefA, then prefC, then fallbackPref. The number comes from a digits-only existing
        /// value, then numA, numB and numC. For example, existing "12" with prefA "P" gives "P12",
        /// and existing "P" with numA "7" gives "P7". If either part is blank the result is "".
        /// </summary>
        private static string CombinePrefixNumber(
            string fallbackPref,
            string existing,
            string prefA,
            string numA,
            string numB,
            string prefC,
            string numC)
        {
            if (!string.IsNullOrWhiteSpace(existing)
                && !IsBarePrefix(existing)
                && !IsDigitsOnly(existing))
                return existing.Trim();

            string pref = FirstNonEmpty(prefA, prefC, fallbackPref);
            string num = FirstNonEmpty(
                IsDigitsOnly(existing) ? existing : "",
                numA,
                numB,
                numC);
            if (!string.IsNullOrWhiteSpace(pref) && !string.IsNullOrWhiteSpace(num))
                return pref.Trim() + num.Trim();

            return "";
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or "" when all values are blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }

            return "";
        }

        /// <summary>
        /// Reads a public property by name through reflection and returns its ToString value. It
        /// returns "" when the property does not exist, its value is null, or the getter throws.
        /// </summary>
        private static string ReadProp(object obj, string name)
        {
            try
            {
                PropertyInfo? p = obj.GetType().GetProperty(name);
                if (p == null)
                    return "";
                return p.GetValue(obj)?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Prefers ProfSectionName over ProfName, each trimmed. Read errors are ignored, and "" is
        /// returned when neither gives a value.
        /// </summary>
        private static string SafeSectionToken(StraightBeam beam)
        {
            try
            {
                string s = beam.ProfSectionName;
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }

            try
            {
                string p = beam.ProfName;
                if (!string.IsNullOrWhiteSpace(p)) return p.Trim();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Returns true when the current section already satisfies the requested one, so no write
        /// is needed. Four checks run in order: a plain containment test on compacted strings, the
        /// normalized UB name for open sections, the SHS API name for hollow sections, and finally
        /// equality of the PrettySection forms of both strings.
        /// </summary>
        private static bool SectionAlreadyMatches(string current, string want)
        {
            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(want))
                return false;

            string a = Compact(want);
            string b = Compact(current);
            // Compacted strings shorter than three characters never match, so a tiny token cannot
            // count as contained in every section name.
            if (a.Length < 3 || b.Length < 3)
                return false;

            // Containment ignores case. For example, want "UB 305x102x25" compacts to
            // "UB305x102x25", which is found inside current "UB305X102X25".
            if (b.Contains(a, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!MezzProfileNames.IsHollowSectionDesignation(want))
            {
                string ub = MezzProfileNames.NormalizeUkUbSectionName(want);
                if (!string.IsNullOrWhiteSpace(ub) && b.Contains(Compact(ub), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else
            {
                string shs = MezzFrameCreator.ToShsApiName(want);
                if (b.Contains(Compact(shs), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            string pretty = BomSectionFormat.PrettySection(current);
            string want2 = BomSectionFormat.PrettySection(want);
            return !string.IsNullOrWhiteSpace(pretty)
                   && !string.IsNullOrWhiteSpace(want2)
                   && pretty.Equals(want2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes spaces, turns the multiplication sign into "x" and deletes every ".0" substring.
        /// For example, "SHS 120×5.0" becomes "SHS120x5".
        /// </summary>
        private static string Compact(string s) =>
            s.Replace(" ", "", StringComparison.Ordinal)
                .Replace("×", "x", StringComparison.Ordinal)
                .Replace(".0", "", StringComparison.Ordinal);

        /// <summary>
        /// Builds one label spec per distinct P# or C# mark, using the first beam indexed under
        /// that mark. Returns the count reported by AsMemberLabeling.Place, or 0 when no spec was
        /// built.
        /// </summary>
        private static int RefreshCpLabels(
            Document doc,
            Dictionary<string, List<StraightBeam>> byMark)
        {
            var specs = new List<AsMemberLabeling.Spec>();
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string assembly in byMark.Keys)
            {
                // Only marks of the form P or C followed by digits, in either case, get a label.
                // Marks such as S12 or P12A are skipped.
                if (!Regex.IsMatch(assembly, @"^[PC]\d+$", RegexOptions.IgnoreCase))
                    continue;

                // The first character is upper-cased so p12 and P12 collapse into the single label
                // P12. The done set keeps later duplicates out.
                string key = char.ToUpperInvariant(assembly[0]) + assembly[1..];
                if (!done.Add(key))
                    continue;
                if (!TryFindBeams(byMark, key, out List<StraightBeam>? beams) || beams == null || beams.Count == 0)
                    continue;

                StraightBeam beam = beams[0];
                string sec = SafeSectionToken(beam);
                string content = BomSectionFormat.OrderLabel(key, sec, null);
                // If OrderLabel yields nothing or an em dash, the label falls back to "P12 =
                // <section>", or to just the mark when the section is unknown.
                if (string.IsNullOrWhiteSpace(content) || content == "—")
                    content = string.IsNullOrWhiteSpace(sec) ? key : key + " = " + sec;

                TryBeamMid(beam, out double mx, out double my, out double mz);
                double ax1 = mx, ay1 = my, ax2 = mx, ay2 = my;
                // The axis ends start at the midpoint and are replaced only when the beam has real
                // plan length, so a vertical column keeps a zero-length axis at its midpoint.
                TryBeamPlanEnds(beam, ref ax1, ref ay1, ref ax2, ref ay2);

                // A mark starting with C is always a column. A P mark counts as a column only when
                // its geometry is vertical.
                bool column = key.StartsWith('C') || key.StartsWith('c')
                    || IsVertical(beam);
                specs.Add(new AsMemberLabeling.Spec
                {
                    IsColumn = column,
                    X = mx, Y = my, Z = mz,
                    AxisX1 = ax1, AxisY1 = ay1,
                    AxisX2 = ax2, AxisY2 = ay2,
                    Contents = content,
                });
            }

            if (specs.Count == 0)
                return 0;

            return AsMemberLabeling.Place(doc, specs, true);
        }

        /// <summary>
        /// Returns the 3D midpoint of the beam's start and end points. If reading either point
        /// throws, all three values stay at 0.
        /// </summary>
        private static void TryBeamMid(Beam beam, out double x, out double y, out double z)
        {
            x = y = z = 0.0;
            try
            {
                var p0 = beam.GetPointAtStart();
                var p1 = beam.GetPointAtEnd();
                x = (p0.x + p1.x) * 0.5;
                y = (p0.y + p1.y) * 0.5;
                z = (p0.z + p1.z) * 0.5;
            }
            catch { }
        }

        /// <summary>
        /// Overwrites the plan axis with the beam's XY start and end only when their plan distance
        /// is over 1.0 drawing unit. Otherwise, or on error, the caller's values stay as they were.
        /// </summary>
        private static void TryBeamPlanEnds(
            Beam beam, ref double x1, ref double y1, ref double x2, ref double y2)
        {
            try
            {
                var p0 = beam.GetPointAtStart();
                var p1 = beam.GetPointAtEnd();
                double dx = p1.x - p0.x, dy = p1.y - p0.y;
                if (Math.Sqrt(dx * dx + dy * dy) > 1.0)
                {
                    x1 = p0.x; y1 = p0.y;
                    x2 = p1.x; y2 = p1.y;
                }
            }
            catch { }
        }

        /// <summary>
        /// Vertical means the Z rise is more than twice the plan length and also more than 100
        /// units. For example, start (0,0,0) and end (30,40,3000) give a plan length of 50 and a
        /// rise of 3000, so the beam is vertical. Geometry errors return false.
        /// </summary>
        private static bool IsVertical(Beam beam)
        {
            try
            {
                var p0 = beam.GetPointAtStart();
                var p1 = beam.GetPointAtEnd();
                double dx = p1.x - p0.x, dy = p1.y - p0.y, dz = p1.z - p0.z;
                double hz = Math.Sqrt(dx * dx + dy * dy);
                return Math.Abs(dz) > hz * 2.0 && Math.Abs(dz) > 100;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One parsed CSV line, built from fields 0, 1, 2 and 4. The command only filters on Mark
        /// and NewSection.
        /// </summary>
        private readonly record struct ApplyRow(string Mark, string NewSection, string MemberType, string Status);
    }
}
