namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Prefix+number combine, placeholder rejection, and single↔assembly sync rules.
/// </summary>
public static class AsNumberingRules
{
    /// <summary>False for a blank prefix and for base, end and fill plate prefixes (BP, EP, FP).</summary>
    public static bool UsesOwnMainPartAssembly(string assemblyPrefix)
    {
        // A null prefix counts as blank. Matching is trimmed and case-insensitive, so " bp " also
        // returns false.
        var p = (assemblyPrefix ?? "").Trim();
        if (p.Length == 0) return false;
        if (p.Equals("BP", StringComparison.OrdinalIgnoreCase)) return false;
        if (p.Equals("EP", StringComparison.OrdinalIgnoreCase)) return false;
        if (p.Equals("FP", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>True when the string contains any decimal digit (0–9).</summary>
    public static bool ContainsDigit(string mark)
    {
        var s = mark ?? "";
        for (var i = 0; i < s.Length; i++) if (char.IsDigit(s[i])) return true;
        return false;
    }

    /// <summary>
    /// AtomicCompositionMgd.GetCompleteMarkOfMainPart returns non-empty placeholder text
    /// (for example &lt;NotDefined&gt;) when prefix or position number is missing.
    /// Those must not be treated as a real mark.
    /// </summary>
    public static bool IsPlaceholderMark(string mark)
    {
        var t = (mark ?? "").Trim();
        if (t.Length == 0) return true;
        // Spaces are removed before matching, so "n / a" and "Not Defined" are caught. The short
        // list must match the whole text, while "notdefined" may appear anywhere, as in
        // "<NotDefined>".
        var compact = t.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        if (compact.Contains("notdefined", StringComparison.Ordinal)) return true;
        return compact is "none" or "null" or "n/a" or "na" or "nc" or "--" or "-";
    }

    /// <summary>CPM may return placeholders like &lt;NotDefined&gt; when prefix/number is blank.</summary>
    public static bool HasIssuedMark(string mark)
    {
        // A mark needs at least one digit to count as issued, so a bare prefix such as "Column" is
        // rejected.
        if (IsPlaceholderMark(mark)) return false;
        return ContainsDigit(mark);
    }

    /// <summary>
    /// Joins prefix + number (e.g. Column + 1 -> Column1).
    /// If any part is a placeholder (e.g. NotDefined), returns empty instead of garbage.
    /// </summary>
    public static string CombinePrefixAndNumber(params string[] parts)
    {
        var prefix = "";
        var number = "";
        var sawPlaceholder = false;
        foreach (var raw in parts)
        {
            var t = (raw ?? "").Trim();
            if (t.Length == 0) continue;
            if (IsPlaceholderMark(t))
            {
                sawPlaceholder = true;
                continue;
            }
            // Only a part with no digit can be the prefix, and only a part with a digit can be the
            // number. The first of each wins and later parts are ignored, so ("Column", "7", "9")
            // gives "Column7".
            if (prefix.Length == 0 && !char.IsDigit(t[0]) && !ContainsDigit(t))
                prefix = t;
            else if (number.Length == 0 && ContainsDigit(t))
                number = t;
        }

        if (prefix.Length > 0 && number.Length > 0) return prefix + number;
        // A placeholder next to a lone prefix yields "" rather than the prefix. ("Column",
        // "<NotDefined>") gives "", while ("Column") alone gives "Column". A number with no prefix
        // always yields "".
        if (sawPlaceholder) return "";
        return prefix;
    }

    public static string DesignPreliminaryMark(string singleMark) =>
        (singleMark ?? "").Trim().ToUpperInvariant();

    /// <summary>Assembly "Column1" → single "column1" (lower-case prefix).</summary>
    public static string ToSinglePartMark(string assemblyMark)
    {
        var a = (assemblyMark ?? "").Trim();
        if (a.Length == 0) return "";
        SplitPrefixNumber(a, out var prefix, out var number);
        // Only the prefix case changes and the number stays as written, so "Column07" becomes
        // "column07".
        return prefix.ToLowerInvariant() + number;
    }

    /// <summary>Single mark (e.g. prefix + number) → assembly with uppercase prefix.</summary>
    public static string ToAssemblyMark(string singleMark)
    {
        var s = (singleMark ?? "").Trim();
        if (s.Length == 0) return "";
        SplitPrefixNumber(s, out var prefix, out var number);
        return prefix.ToUpperInvariant() + number;
    }

    /// <summary>
    /// Prefix + number wins when it carries an issued mark; otherwise the first live
    /// property that does. Empty when none does.
    /// </summary>
    public static string PreferNumberingChannel(string prefixAndNumber, params string[] liveProperties)
    {
        // Live properties are read only when the prefix + number form is not issued. Null entries
        // are skipped.
        if (HasIssuedMark(prefixAndNumber)) return prefixAndNumber.Trim();
        foreach (var raw in liveProperties)
        {
            if (!HasIssuedMark(raw)) continue;
            return raw.Trim();
        }
        return "";
    }

    /// <summary>
    /// After write-back: if assembly is still blank but the single mark is real,
    /// fill assembly with the uppercase assembly form of the single mark.
    /// </summary>
    public static string FillBlankAssemblyFromSingle(string singleMark, string assemblyMark)
    {
        if (HasIssuedMark(assemblyMark)) return assemblyMark.Trim();
        // When neither mark is issued, the assembly text comes back trimmed and unchanged,
        // placeholder included.
        if (!HasIssuedMark(singleMark)) return assemblyMark?.Trim() ?? "";
        return ToAssemblyMark(singleMark);
    }

    /// <summary>True when the mark is issued and its prefix equals the family prefix (case-insensitive).</summary>
    public static bool PrefixMatchesFamily(string mark, string familyPrefix)
    {
        // A blank family prefix never matches, so family lookups with no active family return "".
        if (!HasIssuedMark(mark) || string.IsNullOrWhiteSpace(familyPrefix)) return false;
        SplitPrefixNumber(mark, out var prefix, out _);
        return prefix.Equals(familyPrefix.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>BOM / completeness: prefer whichever of the labels uses the active family prefix.</summary>
    public static string FamilyIssuedMark(string familyPrefix, params string[] marks)
    {
        foreach (var raw in marks)
        {
            if (!PrefixMatchesFamily(raw, familyPrefix)) continue;
            // The first match in argument order wins and is returned with an uppercase prefix.
            return ToAssemblyMark(raw);
        }
        return "";
    }

    /// <summary>
    /// BOM / inspector: which label is trustworthy for the current mode.
    /// AssemblyMark and EqualFabricationPart — assembly family first (main part), then single family.
    /// Any other mode — the main-part mark wins when it is issued, then the single mark.
    /// </summary>
    public static string IssuedMarkForBom(
        string familySinglePrefix, string familyAssemblyPrefix,
        AsNumberingMode mode, string singleMark, string mainMark)
    {
        // AssemblyMark and EqualFabricationPart run the same checks. The main mark must carry the
        // assembly family prefix, while the single mark may carry either family prefix. Other
        // modes skip the family check and accept any issued mark.
        switch (mode)
        {
            case AsNumberingMode.AssemblyMark:
                if (PrefixMatchesFamily(mainMark, familyAssemblyPrefix))
                    return ToAssemblyMark(mainMark);
                if (PrefixMatchesFamily(singleMark, familySinglePrefix) ||
                    PrefixMatchesFamily(singleMark, familyAssemblyPrefix))
                    return ToAssemblyMark(singleMark);
                return "";
            case AsNumberingMode.EqualFabricationPart:
                if (PrefixMatchesFamily(mainMark, familyAssemblyPrefix))
                    return ToAssemblyMark(mainMark);
                if (PrefixMatchesFamily(singleMark, familySinglePrefix) ||
                    PrefixMatchesFamily(singleMark, familyAssemblyPrefix))
                    return ToAssemblyMark(singleMark);
                return "";
            default:
                if (HasIssuedMark(mainMark)) return ToAssemblyMark(mainMark);
                if (HasIssuedMark(singleMark)) return ToAssemblyMark(singleMark);
                return "";
        }
    }

    /// <summary>Plate singles (BP, EP, FP) keep their own mark; everything else follows the BOM rule.</summary>
    public static string IssuedMarkForOrder(
        string familySinglePrefix, string familyAssemblyPrefix,
        AsNumberingMode mode, string singleMark, string mainMark)
    {
        // This runs before the BOM rule, so a single "bp3" gives "BP3" even when an issued main
        // mark exists.
        if (HasIssuedMark(singleMark))
        {
            SplitPrefixNumber(singleMark, out var singlePrefix, out _);
            if (IsOrderPlatePrefix(singlePrefix))
                return ToAssemblyMark(singleMark);
        }
        return IssuedMarkForBom(familySinglePrefix, familyAssemblyPrefix, mode, singleMark, mainMark);
    }

    public static bool IsOrderPlatePrefix(string prefix) =>
        (prefix ?? "").Trim().Equals("BP", StringComparison.OrdinalIgnoreCase)
        || (prefix ?? "").Trim().Equals("EP", StringComparison.OrdinalIgnoreCase)
        || (prefix ?? "").Trim().Equals("FP", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when single mark carries the same prefix + number as the assembly mark (case-insensitive prefix).</summary>
    public static bool SingleMatchesAssembly(string singleMark, string assemblyMark)
    {
        if (string.IsNullOrWhiteSpace(singleMark) || string.IsNullOrWhiteSpace(assemblyMark))
            return false;
        SplitPrefixNumber(singleMark, out var sPre, out var sNum);
        SplitPrefixNumber(assemblyMark, out var aPre, out var aNum);
        // Numbers compare as text, so "Column07" and "column7" do not match.
        return sPre.Equals(aPre, StringComparison.OrdinalIgnoreCase) && sNum.Equals(aNum, StringComparison.Ordinal);
    }

    /// <summary>Parse an existing mark like Column7 for the matching prefix.</summary>
    public static bool TryReadExistingNumber(string mark, string expectedPrefix, out int number)
    {
        number = 0;
        var t = (mark ?? "").Trim();
        if (t.Length == 0 || string.IsNullOrWhiteSpace(expectedPrefix)) return false;
        SplitPrefixNumber(t, out var actualPrefix, out var numText);
        if (!actualPrefix.Equals(expectedPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        // A missing number, zero, or a number too large for int returns false and leaves number at
        // 0.
        return int.TryParse(numText, out number) && number > 0;
    }

    public static void SplitPrefixNumber(string mark, out string prefix, out string number)
    {
        mark = (mark ?? "").Trim();
        var i = mark.Length;
        while (i > 0 && char.IsDigit(mark[i - 1])) i--;
        prefix = i > 0 ? mark.Substring(0, i) : "";
        number = i < mark.Length ? mark.Substring(i) : "";
    }
}
