/*
 * Builds a plain-text pass/fail report of a numbering run from a ScopeFacts value, with one line
 * per check: read error, category order, Existing members, Existing label, selection and orange
 * labels. MatchOrangeLabels turns issued column and primary-beam marks and orange text contents
 * into the LabelMatch counts that feed the label check, with DistinctMarks and MarkSide keeping
 * only marks that start with C or P. Passed reads a formatted report back, so it depends on the
 * exact "PASS …:" and "FAIL" wording that Format writes.
 */
namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Pass/fail report on a numbering run: category order, existing members, selection,
/// and the orange labels of numbered columns and primary beams.
///
/// Formatting and the orange-label count live apart from Autodesk. The facts are
/// read from the model and passed in.
/// </summary>
public static class AsNumberingScopeReport
{
    /// <summary>Categories, in the order they are numbered.</summary>
    public static readonly NumberingCategory[] LockedOrder =
    {
        NumberingCategory.Columns,
        NumberingCategory.PrimaryBeams,
        NumberingCategory.OtherSteel,
        NumberingCategory.Secondaries,
        NumberingCategory.Ties,
        NumberingCategory.Bracing,
        NumberingCategory.BasePlates,
        NumberingCategory.EndPlates,
        NumberingCategory.TopCapsDecking,
        NumberingCategory.TimberDeck,
        NumberingCategory.Cleats,
        NumberingCategory.PlatesMisc,
        NumberingCategory.Fixings
    };

    /// <summary>
    /// True only when LockedOrder and AsNumberingWaves.WriteOrder list the same categories in the
    /// same sequence, so reordering either one makes this false.
    /// </summary>
    public static bool OrderIsLocked => LockedOrder.SequenceEqual(AsNumberingWaves.WriteOrder);
    /// <summary>
    /// The category names are produced by AsNumberingWaves.WaveName and joined with ", " in
    /// LockedOrder sequence.
    /// </summary>
    public static string OrderText => string.Join(", ", LockedOrder.Select(AsNumberingWaves.WaveName));

    public static string Format(ScopeFacts facts)
    {
        var lines = new List<string>();
        // A read error short-circuits: the report is just the single "FAIL read" line, no other
        // check is written, and Passed rejects it.
        if (!string.IsNullOrWhiteSpace(facts.Error))
        {
            lines.Add("FAIL read: " + facts.Error.Trim());
            return string.Join(Environment.NewLine, lines);
        }

        // This line uses the facts' own OrderLocked and OrderText, not this class's OrderIsLocked
        // and OrderText properties.
        lines.Add((facts.OrderLocked ? "PASS" : "FAIL") + " order: " + facts.OrderText);

        // Only one existing line is written, and leaked members take precedence over marked ones;
        // for example, 0 leaked, 2 with a mark and 5 in all gives "FAIL existing: 2 of 5 still
        // have an AP mark."
        if (facts.ExistingLeaked > 0)
            lines.Add($"FAIL existing: {facts.ExistingLeaked} Existing member(s) entered the numbering set.");
        else if (facts.ExistingWithMark > 0)
            lines.Add($"FAIL existing: {facts.ExistingWithMark} of {facts.ExistingCount} still have an AP mark.");
        else
            lines.Add($"PASS existing: {facts.ExistingCount} excluded, 0 with an AP mark.");

        // With no Existing members the sample is not looked at. Otherwise the sample must start
        // with "Existing" using a case-sensitive comparison, so "existing …" fails.
        if (facts.ExistingCount == 0)
            lines.Add("PASS existing-label: no Model Role Existing in this drawing.");
        else if (facts.ExistingLabelSample.StartsWith("Existing", StringComparison.Ordinal))
            lines.Add("PASS existing-label: " + facts.ExistingLabelSample);
        else
            lines.Add("FAIL existing-label: " + facts.ExistingLabelSample);

        // Selection passes only when all three conditions hold. PlanOrderLocked defaults to true,
        // so facts that never set it cannot fail on plan order.
        var selectionPass = facts.SelectionStayedInside
                          && !facts.ReservedReused
                          && facts.PlanOrderLocked;
        lines.Add(selectionPass
            ? $"PASS selection: {facts.SelectedCount} selected, {facts.HeldCount} held, reserved numbers not reused, order kept."
            : $"FAIL selection: selected {facts.SelectedCount}, held {facts.HeldCount}, inside={facts.SelectionStayedInside}, reused={facts.ReservedReused}, planOrder={facts.PlanOrderLocked}.");

        lines.Add(LabelLine(facts));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Orange column and primary-beam texts matched against the issued marks, case-insensitive.
    /// </summary>
    public static LabelMatch MatchOrangeLabels(
        IEnumerable<string> columnMarks, IEnumerable<string> primaryMarks,
        IEnumerable<string> columnTexts, IEnumerable<string> primaryTexts)
    {
        // All four sequences are required, and a null argument throws ArgumentNullException before
        // any counting.
        ArgumentNullException.ThrowIfNull(columnMarks);
        ArgumentNullException.ThrowIfNull(primaryMarks);
        ArgumentNullException.ThrowIfNull(columnTexts);
        ArgumentNullException.ThrowIfNull(primaryTexts);

        // Wanted marks are deduplicated case-insensitively after normalisation, so "C1" and "c1"
        // count once.
        var columnWant = DistinctMarks(columnMarks, 'C');
        var primaryWant = DistinctMarks(primaryMarks, 'P');
        // The orange counts keep every text whose mark starts with C or P, including duplicates,
        // so they can exceed the wanted counts.
        var columnOrange = columnTexts.Where(s => MarkSide(s) == 'C').ToList();
        var primaryOrange = primaryTexts.Where(s => MarkSide(s) == 'P').ToList();

        // A wanted mark counts as missing only when no text in the full unfiltered input matches
        // it under MemberLabelText.LabelMatchesMark; the text sequences are enumerated again for
        // each mark.
        return new LabelMatch(
            columnWant.Count,
            primaryWant.Count,
            columnOrange.Count,
            primaryOrange.Count,
            columnWant.Count(mark => !columnTexts.Any(s => MemberLabelText.LabelMatchesMark(s, mark))),
            primaryWant.Count(mark => !primaryTexts.Any(s => MemberLabelText.LabelMatchesMark(s, mark))));
    }

    public static bool Passed(string? report)
    {
        if (string.IsNullOrWhiteSpace(report)) return false;
        // Any "FAIL" substring rejects the report, including one inside echoed text such as an
        // error message or a label sample.
        if (report.Contains("FAIL", StringComparison.Ordinal)) return false;
        // The existing-label line is not among the four required PASS lines, but a FAIL
        // existing-label line still rejects the report through the check above.
        return report.Contains("PASS order:", StringComparison.Ordinal)
            && report.Contains("PASS existing:", StringComparison.Ordinal)
            && report.Contains("PASS selection:", StringComparison.Ordinal)
            && report.Contains("PASS labels:", StringComparison.Ordinal);
    }

    private static string LabelLine(ScopeFacts facts)
    {
        // When nothing was numbered, the label check passes whatever the label counts are.
        if (facts.ColumnMarks == 0 && facts.PrimaryMarks == 0)
            return "PASS labels: no numbered columns or primary beams.";

        // A pass needs zero missing on both sides and at least as many labels as marks. For
        // example, 3 column marks with 4 labels and 0 missing passes, while 3 marks with 2 labels
        // fails even when 0 are missing.
        if (facts.MissingColumnLabels == 0
            && facts.MissingPrimaryLabels == 0
            && facts.ColumnLabels >= facts.ColumnMarks
            && facts.PrimaryLabels >= facts.PrimaryMarks)
        {
            return $"PASS labels: {facts.ColumnLabels} column + {facts.PrimaryLabels} primary orange MTEXT.";
        }

        return $"FAIL labels: {facts.ColumnMarks} columns numbered, "
             + $"{facts.ColumnLabels} orange column labels, "
             + $"{facts.MissingColumnLabels} missing; "
             + $"{facts.PrimaryMarks} primary beams numbered, "
             + $"{facts.PrimaryLabels} orange beam labels, "
             + $"{facts.MissingPrimaryLabels} missing.";
    }

    /// <summary>
    /// Keeps only marks that MemberLabelText.IsPrimaryCpMark accepts and whose normalised form is
    /// non-empty, then filters them by their first letter.
    /// </summary>
    private static List<string> DistinctMarks(IEnumerable<string> marks, char prefix)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in marks)
        {
            if (!MemberLabelText.IsPrimaryCpMark(raw)) continue;
            var n = MemberLabelText.NormalizeCpMark(raw);
            if (n.Length == 0) continue;
            // Only the mark's first character is upper-cased before comparing, so callers must
            // pass the prefix as an uppercase letter.
            if (char.ToUpperInvariant(n[0]) != prefix) continue;
            seen.Add(n);
        }
        return seen.ToList();
    }

    /// <summary>
    /// Returns '\0' for null or empty text and for any mark that does not start with C or P, in
    /// either case.
    /// </summary>
    private static char MarkSide(string? text)
    {
        var m = MemberLabelText.MarkFromLabelContents(text ?? "");
        if (m.Length == 0) return '\0';
        var ch = char.ToUpperInvariant(m[0]);
        return ch is 'C' or 'P' ? ch : '\0';
    }
}

/// <summary>Orange text per family, matched against the numbers actually issued.</summary>
public readonly record struct LabelMatch(
    int ColumnMarks,
    int PrimaryMarks,
    int ColumnLabels,
    int PrimaryLabels,
    int MissingColumns,
    int MissingPrimaries);

/// <summary>Facts read from the model. Plain value, so the report is unit-testable.</summary>
public sealed class ScopeFacts
{
    public bool OrderLocked { get; init; }

    public int ExistingCount { get; init; }
    public int ExistingWithMark { get; init; }
    /// <summary>
    /// Format checks this count before ExistingWithMark, so a leaked member hides the marked-member
    /// count.
    /// </summary>
    public int ExistingLeaked { get; init; }

    public int SelectedCount { get; init; }
    public int HeldCount { get; init; }
    public bool SelectionStayedInside { get; init; }
    public bool ReservedReused { get; init; }

    public int ColumnMarks { get; init; }
    public int PrimaryMarks { get; init; }

    public int ColumnLabels { get; init; }
    public int PrimaryLabels { get; init; }
    public int MissingColumnLabels { get; init; }
    public int MissingPrimaryLabels { get; init; }

    public string Error { get; init; } = "";

    public string OrderText { get; init; } = "";
    public string ExistingLabelSample { get; init; } = "";

    public bool PlanOrderLocked { get; init; } = true;
}
