using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using NorbeZa.Bom;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Shared helpers for <c>q_role = "Existing"</c> — structural references already in
/// the model before AP STAIR generation (factory columns, floors, etc.).
///
/// <para>Parts carrying this role are filtered out by <see cref="WithoutExcluded{T}"/>
/// so they never appear in the BOM.</para>
/// </summary>
public static class AsExistingRole
{
    /// <summary>Canonical role literal used in every <c>q_role</c> write and read.</summary>
    public const string RoleKey = "Existing";

    /// <summary>Settings combo / Key text for partial exclusion (q_role + q_tool).</summary>
    public const string ExcludedDisplay = "Existing — Excluded";

    /// <summary>True when the part is user-excluded from AABB + BOM.</summary>
    public static bool IsExcluded(string? role)
    {
        // Null or blank is never excluded. Text after the first '#' is dropped, so "Existing#x"
        // counts. ExcludedDisplay itself does not match, because it contains no '#' and is not
        // just the role key.
        string s = (role ?? "").Trim();
        if (s.Length == 0) return false;
        int sep = s.IndexOf('#');
        if (sep >= 0) s = s.Substring(0, sep).Trim();
        return s.Equals(RoleKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Human default when the user has not typed a mark yet — reflects profile section
    /// (e.g. <c>UC 152x30x37</c>, <c>UB 305x165x40</c>), falling back to the bare role.
    /// </summary>
    public static string ReferenceLabel(string? section)
    {
        // When the section formats to blank, the bare role key "Existing" is returned.
        string pretty = BomSectionFormat.PrettySection(section);
        return string.IsNullOrWhiteSpace(pretty) ? RoleKey : $"Existing {pretty}";
    }

    /// <summary>True when at least one of the given marks is an issued AP mark.</summary>
    public static bool HasApMark(string? single, string? assembly, string? preliminary) =>
        AsNumberingRules.HasIssuedMark(single)
        || AsNumberingRules.HasIssuedMark(assembly)
        || AsNumberingRules.HasIssuedMark(preliminary);

    /// <summary>
    /// A null sequence gives an empty list. Input order is kept, and a new list is always returned.
    /// </summary>
    public static List<T> WithoutExcluded<T>(IEnumerable<T> items, Func<T, string?> role)
    {
        var list = new List<T>();
        if (items == null) return list;
        foreach (var item in items)
        {
            if (!IsExcluded(role(item)))
                list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// True when <paramref name="labelText"/> contains the balloon mark as a standalone
    /// mention.
    /// </summary>
    public static bool LabelMentionsMark(string? labelText, string mark)
    {
        // An empty label after stripping, or a blank mark, is never a mention. The whole-label
        // match is tried before the token scan.
        string stripped = MemberLabelText.StripMTextFormatting(labelText);
        string m = (mark ?? "").Trim();
        if (stripped.Length == 0 || m.Length == 0) return false;
        if (MemberLabelText.LabelMatchesMark(stripped, m)) return true;
        return ContainsToken(stripped, m);
    }

    /// <summary>True when any mark in <paramref name="marks"/> is mentioned in <paramref name="labelText"/>.</summary>
    public static bool LabelMentionsAny(string? labelText, IEnumerable<string> marks)
    {
        if (marks == null) return false;
        foreach (var m in marks)
        {
            if (LabelMentionsMark(labelText, m)) return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive substring scan that respects token boundaries so
    /// <c>"UC 203x203x60"</c> does not match a longer <c>"UC 203x203x60J"</c>.
    /// </summary>
    private static bool ContainsToken(string hay, string token)
    {
        // A boundary is any character that is not a letter or digit. For example, "UC 203x203x60"
        // is found inside "UC 203x203x60-A". The search restarts one character on, so overlapping
        // occurrences are still checked.
        int idx = hay.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0)
        {
            bool leftOk  = idx == 0 || !char.IsLetterOrDigit(hay[idx - 1]);
            int  after   = idx + token.Length;
            bool rightOk = after >= hay.Length || !char.IsLetterOrDigit(hay[after]);
            if (leftOk && rightOk) return true;
            idx = hay.IndexOf(token, idx + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
}
