/*
 * Turns free-form steel section designations into compact lookup keys such as UB457X152X60 or
 * SHS100X5, and decides whether a designation is a hollow section. NormalizeUkUbSectionName tries
 * the spaced catalogue form first, then the compact form, and finally falls back to stripping a UB
 * prefix or suffix. ToUkUbStandardName builds on that key by lower-casing its separators.
 */
using System;
using System.Text.RegularExpressions;

namespace NorbeZa.Mezz3D;

/// <summary>
/// Normalises catalogue section designations to the compact profile names used for lookup.
/// </summary>
public static class MezzProfileNames
{
    /// <summary>
    /// Canonical key: kind + depth×width×kg, e.g. <c>UB457X152X60</c>; empty for hollow sections.
    /// </summary>
    public static string NormalizeUkUbSectionName(string? designation)
    {
        string raw = (designation ?? string.Empty).Trim();
        // Blank input defaults to UB305x102x25, which normalizes to UB305X102X25.
        if (string.IsNullOrWhiteSpace(raw))
            raw = "UB305x102x25";

        string u = raw.ToUpperInvariant();
        // Hollow-section keywords return an empty key, which callers can take to mean not an
        // I-section.
        if (u.Contains("SHS", StringComparison.Ordinal) || u.Contains("RHS", StringComparison.Ordinal) ||
            u.Contains("CHS", StringComparison.Ordinal) || u.Contains("SHC", StringComparison.Ordinal))
            return string.Empty;

        // Catalogue format: 305x102 UB 25
        Match m = Regex.Match(
            raw,
            @"^\s*(?<d>\d+)\s*[xX×]\s*(?<w>\d+)\s*(?<kind>UB|UC|UBP|PFC)\s*(?<kg>\d+(?:\.\d+)?)\s*$",
            RegexOptions.IgnoreCase);
        // "305x102 UB 25" gives kind UB, depth 305, width 102 and kg 25, so the key is
        // UB305X102X25; "25.0" would also become 25.
        if (m.Success)
        {
            string kind = m.Groups["kind"].Value.ToUpperInvariant();
            string kg = TrimTrailZero(m.Groups["kg"].Value);
            return $"{kind}{m.Groups["d"].Value}X{m.Groups["w"].Value}X{kg}";
        }

        // Already compact
        string compact = raw.Replace(" ", "", StringComparison.Ordinal);
        // Spaces are removed first, and the kind may come before or after the numbers:
        // "457X152X60UB" and "UB457x152x60" both match.
        Match x = Regex.Match(
            compact,
            @"^(?:(?<kind>UB|UC|UBP|PFC))??(?<d>\d+)[xX×](?<w>\d+)[xX×](?<kg>\d+(?:\.\d+)?)(?<kind2>UB|UC|UBP|PFC)?$",
            RegexOptions.IgnoreCase);
        if (x.Success)
        {
            // With no kind given, UB is assumed, so "305x102x25" becomes UB305X102X25.
            string kind = FirstNonEmpty(x.Groups["kind"].Value, x.Groups["kind2"].Value, "UB").ToUpperInvariant();
            string kg = TrimTrailZero(x.Groups["kg"].Value);
            return $"{kind}{x.Groups["d"].Value}X{x.Groups["w"].Value}X{kg}";
        }

        // Fallback for text neither pattern matches: "UB 610x229" becomes "610x229", then
        // "UB610X229".
        if (compact.StartsWith("UB", StringComparison.OrdinalIgnoreCase))
            compact = compact[2..];
        if (compact.EndsWith("UB", StringComparison.OrdinalIgnoreCase))
            compact = compact[..^2];

        compact = compact.Replace("x", "X", StringComparison.OrdinalIgnoreCase);
        return "UB" + compact;
    }

    /// <summary>Human / AS-style name: prefix lower-case kind, depth x width x kg lower x.</summary>
    public static string ToUkUbStandardName(string? designation)
    {
        string api = NormalizeUkUbSectionName(designation);
        // An empty key, such as one for a hollow section, is returned as is.
        if (string.IsNullOrWhiteSpace(api) || api.Length < 3)
            return api;
        string prefix = Regex.Match(api, @"^(UB|UC|UBP|PFC)", RegexOptions.IgnoreCase).Value.ToUpperInvariant();
        if (prefix.Length == 0)
            prefix = "UB";
        // UB457X152X60 becomes UB457x152x60.
        string rest = api[prefix.Length..].Replace("X", "x", StringComparison.Ordinal);
        return prefix + rest;
    }

    /// <summary>True for hollow sections (SHS/RHS/CHS keywords or a square a×a×t designation).</summary>
    public static bool IsHollowSectionDesignation(string? designation)
    {
        string u = (designation ?? "").ToUpperInvariant();
        if (u.Contains("SHS", StringComparison.Ordinal) || u.Contains("RHS", StringComparison.Ordinal) ||
            u.Contains("CHS", StringComparison.Ordinal) || u.Contains("SHC", StringComparison.Ordinal))
        {
            return true;
        }

        // Spaces are removed and the text is upper-cased, so "100 x 100 x 5" matches; the first
        // two numbers must match as text, so "100X50X5" is not square.
        Match m = Regex.Match(u.Replace(" ", ""), @"^(\d+(?:\.\d+)?)[X×](\d+(?:\.\d+)?)[X×](\d+(?:\.\d+)?)$");
        if (m.Success && m.Groups[1].Value.Equals(m.Groups[2].Value, StringComparison.Ordinal) &&
            !u.Contains("UB", StringComparison.Ordinal) && !u.Contains("UC", StringComparison.Ordinal) &&
            !u.Contains("PFC", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// API name for square hollow sections, e.g. <c>100X100X5.0</c> → <c>SHS100X5</c>.
    /// </summary>
    public static string ToShsApiName(string designation)
    {
        // "100X100X5.0" splits into [100, 100, 5.0] and gives SHS100X5; the middle part is
        // ignored.
        string u = designation.Trim().ToUpperInvariant()
            .Replace("SHS", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal);
        string[] parts = u.Split('X', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
        {
            string outer = parts[0];
            string thick = parts[2];
            if (thick.EndsWith(".0", StringComparison.Ordinal))
                thick = thick[..^2];
            return "SHS" + outer + "X" + thick;
        }

        if (u.StartsWith("SHS", StringComparison.Ordinal))
            return u;
        // With fewer than three parts, "100X5" becomes SHS100X5.
        return "SHS" + u;
    }

    /// <summary>
    /// Only a single trailing ".0" is removed: "25.0" becomes "25", but "25.00" stays as it is.
    /// </summary>
    private static string TrimTrailZero(string v) =>
        v.EndsWith(".0", StringComparison.Ordinal) ? v[..^2] : v;

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string s in values)
        {
            if (!string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }

        return string.Empty;
    }
}
