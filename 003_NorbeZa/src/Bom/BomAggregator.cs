/*
 * Turns a flat list of BOM pieces into numbered, sorted report lines with weight and linear-metre
 * totals. Pieces are grouped by a prefixed key: bolts by kit number, unique-location pieces by
 * handle, and the rest by mark, equal key or handle. Each group yields one line, built from its
 * longest piece, with quantity summed and unit weight averaged. Lines are then ordered by category
 * rank, secondary kind, parsed mark, description and length. The public category and mark helpers
 * drive that ordering and the section headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.AdvanceSteel;
using NorbeZa.Support;

namespace NorbeZa.Bom;

public static class BomAggregator
{
    public static BomReport Build(
        IReadOnlyList<BomPiece> pieces,
        string jobTitle,
        string drawingName)
    {
        // Only pieces must be non-null; a null jobTitle or drawingName falls back to a default.
        ArgumentNullException.ThrowIfNull(pieces);

        // The key comparer is case-insensitive, so "M:b1" and "M:B1" land in one group. The "BO:",
        // "U:", "M:", "E:" and "H:" prefixes stop a mark from colliding with an equal key or
        // handle of the same text.
        List<IGrouping<string, BomPiece>> groups = pieces
            .GroupBy(GroupKey, StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<BomLine> lines = new(capacity: groups.Count);
        foreach (IGrouping<string, BomPiece> g in groups)
        {
            BomPiece sample = PickRepresentative(g);
            // A Count of zero or less counts as one piece, so Counts 3, 0 and 2 give a quantity of
            // 6; PieceCount below uses the same rule.
            int qty = g.Sum(p => p.Count > 0 ? p.Count : 1);
            // Only the weight is averaged across the group; every other field comes from the
            // sample. For example, 10.0 and 10.5 kg give 10.25.
            double unitWt = Math.Round(g.Average(p => p.UnitWeightKg), 3);
            // A blank mark shows as an em dash, which ParseMark treats as empty when sorting.
            string mark = string.IsNullOrWhiteSpace(sample.Mark) ? "—" : sample.Mark.Trim().ToUpperInvariant();
            if (IsBoltPiece(sample))
                mark = FastenerCatalog.AssemblyMarkFor(string.IsNullOrWhiteSpace(sample.ItemNumber) ? sample.EqualKey : sample.ItemNumber);
            // Must run after the bolt override, since it may rewrite mark and compares it with the
            // assembly mark.
            ResolveOrderIdentity(sample, ref mark, out string assembly);
            string section = BomSectionFormat.PrettySection(sample.Description);

            lines.Add(new BomLine
            {
                LineNo = 0,
                Mark = mark,
                AssemblyMark = assembly,
                OrderLabel = BomSectionFormat.OrderLabel(mark, sample.Description, assembly),
                Qty = qty,
                Category = sample.Category,
                Role = string.IsNullOrWhiteSpace(sample.Role)
                    ? sample.Category
                    : AsRolePrefixMap.DisplayLabel(sample.Role),
                Section = string.IsNullOrWhiteSpace(section) ? sample.Description : section,
                Description = sample.Description,
                Material = sample.Material,
                Coating = sample.Coating,
                SizeNote = BuildSizeNote(sample),
                ItemNumber = sample.ItemNumber,
                Supplier = sample.Supplier,
                LengthMm = Math.Round(sample.LengthMm),
                SystemLengthMm = Math.Round(sample.SystemLengthMm > 1 ? sample.SystemLengthMm : sample.LengthMm),
                UnitWeightKg = unitWt
            });
        }

        // The sort must come before numbering so LineNo follows the printed order; the 0 set above
        // is only a placeholder.
        lines.Sort(CompareLines);
        double totalWt = 0, totalLen = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            // BomLine is a record with init-only properties, so the numbered line is written back
            // as a copy made with with.
            lines[i] = lines[i] with { LineNo = i + 1 };
            totalWt += lines[i].TotalWeightKg;
            // Plates, bolts and timber add weight but no linear metres. Both totals are rounded
            // only once, at the end.
            if (CountsTowardLinearMetres(lines[i].Category))
                totalLen += lines[i].TotalLengthM;
        }

        return new BomReport
        {
            JobTitle = string.IsNullOrWhiteSpace(jobTitle) ? "Material List" : jobTitle.Trim(),
            DrawingName = drawingName ?? "",
            GeneratedUtc = DateTime.UtcNow,
            Lines = lines,
            PieceCount = pieces.Sum(p => p.Count > 0 ? p.Count : 1),
            TotalWeightKg = Math.Round(totalWt, 2),
            TotalLengthM = Math.Round(totalLen, 3)
        };
    }

    /// <summary>Categories whose lengths count toward the linear metre total.</summary>
    public static bool CountsTowardLinearMetres(string category) =>
        (category?.Trim()) switch
        {
            "Primary" or "Column" or "Secondary" or "Tie" or "Beam" => true,
            _ => false
        };

    /// <summary>
    /// Bolt kits are keyed by trimmed item number, else equal key, and upper-cased, so "fx-12" and
    /// "FX-12 " share a line.
    /// </summary>
    private static string GroupKey(BomPiece p)
    {
        if (IsBoltPiece(p))
        {
            string kit = string.IsNullOrWhiteSpace(p.ItemNumber) ? p.EqualKey ?? "" : p.ItemNumber.Trim();
            return $"BO:{kit.ToUpperInvariant()}";
        }

        // Unique-location and parent-assembly-child pieces each get their own line, keyed by handle. Other
        // modes group by mark, then by equal key, then by handle.
        return p.NumberingMode switch
        {
            AsNumberingMode.UniqueLocation or AsNumberingMode.ParentAssemblyChild =>
                $"U:{(string.IsNullOrWhiteSpace(p.Handle) ? p.Mark : p.Handle.Trim())}",
            _ when !string.IsNullOrWhiteSpace(p.Mark) =>
                $"M:{p.Mark.Trim().ToUpperInvariant()}",
            _ when !string.IsNullOrWhiteSpace(p.EqualKey) =>
                $"E:{p.EqualKey}",
            _ => $"H:{p.Handle}"
        };
    }

    /// <summary>
    /// A piece counts as a bolt when its category or role is "Bolt", or its item number starts with
    /// "FX-".
    /// </summary>
    private static bool IsBoltPiece(BomPiece p) =>
        string.Equals(p.Category, "Bolt", StringComparison.OrdinalIgnoreCase)
        || string.Equals(p.Role, "Bolt", StringComparison.OrdinalIgnoreCase)
        || (p.ItemNumber ?? "").StartsWith("FX-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Plate BOM uses D-1; assembly mark only from a real group name.</summary>
    private static void ResolveOrderIdentity(BomPiece sample, ref string mark, out string assembly)
    {
        // Bolts keep their catalogue mark and never get an assembly mark.
        assembly = "";
        if (IsBoltPiece(sample))
            return;

        if (AsNumberingRules.HasIssuedMark(sample.AssemblyMark))
            assembly = AsNumberingRules.ToAssemblyMark(sample.AssemblyMark);

        // Without an issued single mark the line keeps its mark, and an assembly equal to that
        // mark is blanked so it isn't shown twice.
        if (!AsNumberingRules.HasIssuedMark(sample.SingleMark))
        {
            if (string.Equals(mark, assembly, StringComparison.OrdinalIgnoreCase))
                assembly = "";
            return;
        }

        string loosePrefix, looseIdx;
        AsNumberingRules.SplitPrefixNumber(sample.SingleMark, out loosePrefix, out looseIdx);
        // Only order-plate prefixes have their mark rewritten; other single marks take the same
        // blank-duplicate path.
        if (!AsNumberingRules.IsOrderPlatePrefix(loosePrefix))
        {
            if (string.Equals(mark, assembly, StringComparison.OrdinalIgnoreCase))
                assembly = "";
            return;
        }

        // P2-1 plate BOM: loose + Assembly both display P#-n (e.g. P2-1, P2-2).
        string singleDash = AsNumberingRules.ToAssemblyMark(sample.SingleMark);
        // The item prefix comes from the current mark, so this check must run before mark is
        // overwritten below. When it differs and the mark is issued, that mark replaces any
        // assembly taken from AssemblyMark.
        AsNumberingRules.SplitPrefixNumber(mark, out string itemPrefix, out _);
        if (!itemPrefix.Equals(loosePrefix, StringComparison.OrdinalIgnoreCase)
            && AsNumberingRules.HasIssuedMark(mark))
        {
            // Parent assembly is a different item family (e.g. PL* on EL* plate).
            assembly = AsNumberingRules.ToAssemblyMark(mark);
        }

        // The line's mark becomes the dashed form of the single mark.
        mark = singleDash;
        if (string.Equals(mark, assembly, StringComparison.OrdinalIgnoreCase))
            assembly = "";
    }

    /// <summary>
    /// Ties on length are broken by width, then weight. OrderByDescending is stable, so fully equal
    /// pieces yield the first one in input order.
    /// </summary>
    private static BomPiece PickRepresentative(IGrouping<string, BomPiece> g) =>
        g.OrderByDescending(p => p.LengthMm)
         .ThenByDescending(p => p.WidthMm)
         .ThenByDescending(p => p.UnitWeightKg)
         .First();

    /// <summary>
    /// The match is exact and case-sensitive after trimming, unlike CategorySort, which
    /// upper-cases.
    /// </summary>
    public static bool IsSecondaryFamily(string category) =>
        (category?.Trim()) is "Secondary" or "Tie" or "Cleat";

    public static string SectionKey(string category) =>
        IsSecondaryFamily(category) ? "Secondary" : category?.Trim() ?? "";

    /// <summary>
    /// Any category outside the secondary family gets 0. This only matters when CategorySort ties
    /// at rank 3, ordering Secondary, then Tie, then Cleat.
    /// </summary>
    public static int SecondaryKindSort(string category) =>
        (category?.Trim()) switch
        {
            "Secondary" => 0,
            "Tie" => 1,
            "Cleat" => 2,
            _ => 0
        };

    /// <summary>
    /// Case-insensitive rank. Secondary, Tie and Cleat share 3, and Bolt and Fixing(s) share 30.
    /// Null or unknown categories get 50 and sort last.
    /// </summary>
    public static int CategorySort(string category) =>
        (category?.Trim().ToUpperInvariant()) switch
        {
            "PRIMARY" => 1,
            "COLUMN" => 2,
            "SECONDARY" => 3,
            "TIE" => 3,
            "CLEAT" => 3,
            "BEAM" => 5,
            "BASE PLATE" => 10,
            "END PLATE" => 11,
            "PLATE" => 13,
            "TIMBER" => 20,
            "BOLT" => 30,
            "FIXING" => 30,
            "FIXINGS" => 30,
            _ => 50
        };

    /// <summary>
    /// The match is case-sensitive, so "bolt" or "Fixing" returns the category text unchanged, and
    /// null returns "Other".
    /// </summary>
    public static string CategoryHeading(string category) =>
        category?.Trim() switch
        {
            "Primary" => "1. Primary steel (beams)",
            "Column" => "2. Columns",
            "Secondary" or "Tie" or "Cleat" => "3. Secondary steel (purlins, cleats, tie rods)",
            "Beam" => "4. Other steel",
            "Base plate" => "5. Base plates",
            "End plate" => "6. End plates",
            "Plate" => "7. Other plates",
            "Timber" => "8. Timber / decking",
            "Bolt" => "9. Fixings — T&D Supplies / Fastech kit",
            _ => category ?? "Other"
        };

    /// <summary>
    /// Ties fall through category, secondary kind, mark, case-insensitive description, and finally
    /// rounded length.
    /// </summary>
    public static int CompareLines(BomLine a, BomLine b)
    {
        int c = CategorySort(a.Category).CompareTo(CategorySort(b.Category));
        if (c != 0)
            return c;
        c = SecondaryKindSort(a.Category).CompareTo(SecondaryKindSort(b.Category));
        if (c != 0)
            return c;
        c = CompareMarks(a.Mark, b.Mark);
        if (c != 0)
            return c;
        c = string.Compare(a.Description, b.Description, StringComparison.OrdinalIgnoreCase);
        if (c != 0)
            return c;
        return a.LengthMm.CompareTo(b.LengthMm);
    }

    /// <summary>
    /// Numbers compare as integers, so B2 sorts before B10, where a plain string compare would put
    /// B10 first.
    /// </summary>
    public static int CompareMarks(string markA, string markB)
    {
        ParseMark(markA, out string preA, out int numA, out string sufA);
        ParseMark(markB, out string preB, out int numB, out string sufB);
        int c = string.Compare(preA, preB, StringComparison.OrdinalIgnoreCase);
        if (c != 0)
            return c;
        c = numA.CompareTo(numB);
        if (c != 0)
            return c;
        return string.Compare(sufA, sufB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits a mark into letters, the first digit run and the remainder. "PL12A" gives "PL", 12,
    /// "A"; "P2-1" gives "P", 2, "-1"; "ABC" gives "ABC", 0, "". Empty marks and the em dash give
    /// "", 0, "".
    /// </summary>
    public static void ParseMark(string mark, out string prefix, out int number, out string suffix)
    {
        string m = (mark ?? "").Trim().ToUpperInvariant();
        if (m.Length == 0 || m == "—")
        {
            prefix = "";
            number = 0;
            suffix = "";
            return;
        }

        int i = 0;
        while (i < m.Length && !char.IsDigit(m[i]))
            i++;
        prefix = i == 0 ? "" : m[..i];
        if (i >= m.Length)
        {
            number = 0;
            suffix = "";
            return;
        }

        int start = i;
        while (i < m.Length && char.IsDigit(m[i]))
            i++;
        // A digit run too long for an int parses as 0.
        number = int.TryParse(m[start..i], out int n) ? n : 0;
        suffix = i < m.Length ? m[i..] : "";
    }

    /// <summary>
    /// Plates with both sides over 1 mm give e.g. "300×200×12.5 mm", thickness alone gives "t=12
    /// mm", and otherwise the note is empty.
    /// </summary>
    private static string BuildSizeNote(BomPiece p)
    {
        if (p.IsPlate)
        {
            if (p.LengthMm > 1 && p.WidthMm > 1)
                return $"{Math.Round(p.LengthMm):0}×{Math.Round(p.WidthMm):0}×{Math.Round(p.ThicknessMm, 1):0.#} mm";
            if (p.ThicknessMm > 0)
                return $"t={Math.Round(p.ThicknessMm, 1):0.#} mm";
            return "";
        }

        // This checks Category only, so pieces flagged as bolts by role or "FX-" item number fall
        // through to the length note.
        if (string.Equals(p.Category, "Bolt", StringComparison.OrdinalIgnoreCase))
        {
            var cat = string.IsNullOrWhiteSpace(p.Description) ? "" : p.Description.Trim();
            if (!string.IsNullOrWhiteSpace(p.ItemNumber))
            {
                return string.IsNullOrWhiteSpace(cat)
                    ? p.ItemNumber
                    : cat + "  ·  " + p.ItemNumber;
            }

            return cat;
        }

        if (p.LengthMm <= 1)
            return "";

        double cut = Math.Round(p.LengthMm);
        double sys = p.SystemLengthMm > 1 ? Math.Round(p.SystemLengthMm) : cut;
        // The cut label needs at least 1 mm between the rounded lengths, so system 6000 with
        // length 5990 gives "5990 mm cut".
        bool shortened = Math.Abs(sys - cut) >= 1.0;
        return shortened ? $"{cut:0} mm cut" : $"{cut:0} mm";
    }
}
