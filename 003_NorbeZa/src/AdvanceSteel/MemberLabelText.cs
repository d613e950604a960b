using System.Text.RegularExpressions;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Stair primary member labels: marks of the form <c>Cnn</c> or <c>Pnn</c>.
/// </summary>
public static class MemberLabelText
{
    /// <summary>
    /// Case-insensitive, and surrounding whitespace is ignored: "c12 " passes, while "C", "C1A" and
    /// "CP1" fail.
    /// </summary>
    public static bool IsPrimaryCpMark(string? mark) =>
        Regex.IsMatch((mark ?? "").Trim(), @"^[PC]\d+$", RegexOptions.IgnoreCase);

    /// <summary>Trim the mark and upper-case its leading letter.</summary>
    public static string NormalizeCpMark(string? mark)
    {
        mark = (mark ?? "").Trim();
        if (mark.Length == 0) return "";
        var prefix = char.ToUpperInvariant(mark[0]);
        // Only the first letter changes: " c5" becomes "C5".
        return prefix + mark[1..];
    }

    /// <summary>
    /// Remove MText inline overrides (<c>\fArial|b0|i0...;</c>, <c>\H2;</c>, nested <c>{...}</c>)
    /// so that <c>\H2;</c> does not reduce to a stray <c>H</c>.
    /// </summary>
    public static string StripMTextFormatting(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var s = raw;
        // Each pass strips "{" plus a code up to its ";". The loop runs at most 8 passes; braces
        // left over are removed below.
        for (var pass = 0; pass < 8 && s.Contains('{'); pass++)
        {
            s = Regex.Replace(s, @"\{[^;{}]*;", "", RegexOptions.CultureInvariant);
        }

        s = s.Replace("{", "", StringComparison.Ordinal).Replace("}", "", StringComparison.Ordinal);
        // Drops backslash codes such as \H2; or \pxqc;, including their arguments up to the ";".
        // Breaks (\P paragraph, \N column, \~ hard space) become a space, so "\PC1" keeps "C1" and
        // "C1\PFL80" keeps its delimiter after the mark.
        s = Regex.Replace(s, @"\\(?:([PN~])|[LlOoKkX]|[A-Za-z][^\\;]*;|[A-Za-z0-9])",
            m => m.Groups[1].Success ? " " : "", RegexOptions.CultureInvariant);
        return s.Trim();
    }

    /// <summary>Return true when <paramref name="mtextContents"/> is the member label for <paramref name="mark"/>.</summary>
    public static bool LabelMatchesMark(string? mtextContents, string? mark)
    {
        mark = NormalizeCpMark(mark);
        if (mark.Length == 0 || string.IsNullOrWhiteSpace(mtextContents)) return false;

        var plain = StripMTextFormatting(mtextContents).TrimStart();
        if (!plain.StartsWith(mark, StringComparison.OrdinalIgnoreCase)) return false;

        // Require a delimiter after the mark so C1 does not match C10/C14 and P1 vs P10.
        if (plain.Length == mark.Length) return true;

        var next = plain[mark.Length];
        return next is '\t' or ' ' or '=';
    }

    /// <summary>Extract the leading mark token from label text (e.g. <c>C5 = 278 x 58 x 18 flat bar</c> → C5).</summary>
    public static string MarkFromLabelContents(string? contents)
    {
        contents = StripMTextFormatting(contents);
        if (string.IsNullOrWhiteSpace(contents)) return "";

        // A leading "=" (eq == 0) makes the whole text the head. "C5 = 278 x 58" gives "C5", but
        // text with no "=" such as "C5 flat bar" gives "".
        var eq = contents.IndexOf('=');
        var head = NormalizeCpMark(eq > 0 ? contents[..eq] : contents);
        return IsPrimaryCpMark(head) ? head : "";
    }
}
