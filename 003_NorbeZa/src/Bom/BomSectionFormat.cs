/*
 * Rewrites member section text into a compact order-sheet form and builds mark labels around it.
 * OrderLabel upper-cases the mark, adds a differing assembly mark in brackets and appends the
 * result of PrettySection. PrettySection tries the UB/UC/UBP/PFC, SHS/RHS, CHS/PIPE and KSB
 * patterns in that order and rebuilds the first match.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorbeZa.Bom;

/// <summary>
/// Member sizes for order sheets and BOM/PDF.
/// Output style: 152x152UC37, 610x305UB238, 120x120SHS5.
/// </summary>
public static class BomSectionFormat
{
        /// <summary>Order line heading: <c>C3 (S4) = 152x152UC37</c>.</summary>
        public static string OrderLabel(string mark, string section, string? assemblyMark = null)
        {
            // A blank mark, or one that is already a dash, becomes the dash placeholder.
            string m = (mark ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(m) || m == "—") m = "—";
            string a = (assemblyMark ?? "").Trim().ToUpperInvariant();
            // The assembly mark is added only when present and different from the mark, so C1 with
            // assembly c1 stays C1. A blank section leaves off the = part.
            if (!string.IsNullOrWhiteSpace(a) && a != "—" && !a.Equals(m, StringComparison.OrdinalIgnoreCase))
                m = $"{m} ({a})";

            string sec = PrettySection(section);
            if (string.IsNullOrWhiteSpace(sec)) return m;
            return $"{m} = {sec}";
        }

        /// <summary>Normalize section text for display on the order sheet.</summary>
        public static string PrettySection(string? section)
        {
            if (string.IsNullOrWhiteSpace(section))
                return "";

            string trimmed = section.Trim();
            string s = trimmed.Replace("×", "X", StringComparison.Ordinal)
                 .Replace("*", "X", StringComparison.Ordinal);
            // Runs of spaces are collapsed so the patterns below see single separators.
            while (s.Contains("  ", StringComparison.Ordinal))
                s = s.Replace("  ", " ", StringComparison.Ordinal);

            // The kind must come first and must begin the text or follow whitespace. Text already
            // in output style, such as 152x152UC37, matches none of these patterns and is returned
            // as given. For example, UC 152x152x37 becomes 152x152UC37.
            Match mUb = Regex.Match(s, @"(?:^|\s)(?<kind>UB|UC|UBP|PFC)\s*(?<d>\d+)\s*[X×]\s*(?<w>\d+)\s*[X×]\s*(?<kg>\d+(?:\.\d+)?)\b",
                RegexOptions.IgnoreCase);
            if (mUb.Success)
            {
                return string.Create(CultureInfo.InvariantCulture,
                    $"{mUb.Groups["d"].Value}x{mUb.Groups["w"].Value}{mUb.Groups["kind"].Value.ToUpperInvariant()}{TrimKg(mUb.Groups["kg"].Value)}");
            }

            Match mSh = Regex.Match(s, @"(?:^|\s)(?<kind>SHS|RHS)\s*(?<a>\d+(?:\.\d+)?)\s*[X×]\s*(?:(?<b>\d+(?:\.\d+)?)\s*[X×]\s*)?(?<t>\d+(?:\.\d+)?)\b",
                RegexOptions.IgnoreCase);
            if (mSh.Success)
            {
                string a = TrimNum(mSh.Groups["a"].Value);
                // With only two numbers the section is treated as square, so SHS 120x5 becomes
                // 120x120SHS5.
                string b = mSh.Groups["b"].Success && !string.IsNullOrEmpty(mSh.Groups["b"].Value)
                    ? TrimNum(mSh.Groups["b"].Value)
                    : a;
                string t = TrimNum(mSh.Groups["t"].Value);
                string kind = mSh.Groups["kind"].Value.ToUpperInvariant();
                return $"{a}x{b}{kind}{t}";
            }

            Match mCh = Regex.Match(s, @"(?:^|\s)(?<kind>CHS|PIPE)\s*(?<od>\d+(?:\.\d+)?)\s*[X×]\s*(?<t>\d+(?:\.\d+)?)\b",
                RegexOptions.IgnoreCase);
            if (mCh.Success)
            {
                string od = TrimNum(mCh.Groups["od"].Value);
                string kind = mCh.Groups["kind"].Value.ToUpperInvariant();
                string t = TrimNum(mCh.Groups["t"].Value);
                return $"{od}{kind}{t}";
            }

            // For KSB codes, only the text after the prefix is kept.
            Match mKsb = Regex.Match(s, @"^KSB\s+(?<code>.+)$", RegexOptions.IgnoreCase);
            if (mKsb.Success)
                return mKsb.Groups["code"].Value.Trim();

            // The fallback returns the input trimmed but otherwise unchanged, without the × and
            // space rewriting.
            return trimmed;
        }

        private static string TrimKg(string v)
        {
            // Only a trailing .0 is removed: 37.0 becomes 37, while 37.50 and 37.05 stay as
            // written.
            if (v.EndsWith(".0", StringComparison.Ordinal))
                return v[..^2];
            return v;
        }

        private static string TrimNum(string v) => TrimKg(v);
}
