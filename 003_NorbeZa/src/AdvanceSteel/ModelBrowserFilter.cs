/*
 * Decides whether one Model Browser row passes a quick-preset dropdown and a free-text query,
 * without calling Advance Steel. Matches checks the preset first: the label is mapped to a
 * workflow group and compared with the group resolved from the row's role, single mark and
 * category. After that, every space-separated query token must match. A token with a known key,
 * such as mark: or sec:, is tested only against those fields. Any other token is searched in all
 * text fields, where marks accept * and ? wildcards and the other fields use case-insensitive
 * substring tests.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NorbeZa.AdvanceSteel;

/// <summary>Pure filter logic — no Advance Steel dependencies.</summary>
public static class ModelBrowserFilter
{
    /// <summary>
    /// A null or blank preset, or this value in any letter case, turns preset filtering off in both
    /// preset checks.
    /// </summary>
    public const string PresetAll = "All";

    /// <summary>Fields available for text / token matching on one row.</summary>
    public readonly record struct RowInput(
        string Role,
        string SingleMark,
        string AssemblyMark,
        string Section,
        string EditSection,
        string RoleDisplay,
        string Material,
        string Category);

    /// <summary>Quick preset dropdown values (short codes + full names).</summary>
    public static IReadOnlyList<string> QuickPresets { get; } = new[]
    {
        PresetAll,
        "Primary P",
        "Columns C",
        "Secondaries S",
        "Base BP",
        "Top caps TK",
        "Balustrades",
        "Stairs",
        "Fixings BO",
        "Existing",
        "Other"
    };

    /// <summary>
    /// Tokens are space-separated; all must match (AND). Supports
    /// mark:P305, section:UC, role:Primary, group:Columns.
    /// </summary>
    public static bool Matches(RowInput row, string? quickPreset, string? textQuery)
    {
        if (!MatchesQuickPreset(row, quickPreset))
        {
            return false;
        }

        // A null or blank query sets no text limit, so the row passes on the preset alone.
        var query = (textQuery ?? "").Trim();
        if (query.Length == 0)
        {
            return true;
        }

        // Only the space character separates tokens, and empty entries from repeated spaces are
        // dropped. The first token that fails rejects the row.
        foreach (var token in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TokenMatches(row, token))
            {
                return false;
            }
        }

        return true;
    }

    public static bool PresetMatchesGroup(string? preset, ModelBrowserWorkflowGroup group)
    {
        preset = (preset ?? PresetAll).Trim();
        if (preset.Length == 0 || preset.Equals(PresetAll, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any non-All label goes through the same text mapping as the row filter, so a label that
        // matches no rule is compared against Other.
        return PresetToGroup(preset) == group;
    }

    public static bool MatchesQuickPreset(RowInput row, string? preset)
    {
        preset = (preset ?? PresetAll).Trim();
        if (preset.Length == 0 || preset.Equals(PresetAll, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var want = PresetToGroup(preset);
        var actual = ModelBrowserWorkflowOrder.ResolveGroup(
            row.Role,
            row.SingleMark,
            row.Category);
        return actual == want;
    }

    /// <summary>
    /// Maps a label to a group with substring tests in a fixed order, and the first hit wins. The
    /// letters P, C and S are case-sensitive and must appear together with their word. For example,
    /// "Base BP" contains P but not "Primary", so it falls through to the BP test. Text that
    /// matches none of the tests maps to Other.
    /// </summary>
    private static ModelBrowserWorkflowGroup PresetToGroup(string preset)
    {
        // Short codes first: "Primary P", "Columns C", etc.
        if (preset.Contains('P') && preset.Contains("Primary", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.PrimaryBeams;
        }

        if (preset.Contains('C') && preset.Contains("Column", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.Columns;
        }

        if (preset.Contains('S') && preset.Contains("Second", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.Secondaries;
        }

        if (preset.Contains("BP", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.BasePlates;
        }

        if (preset.Contains("TK", StringComparison.OrdinalIgnoreCase)
            || preset.Contains("Top", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.TopCaps;
        }

        if (preset.Contains("Balustrade", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.Balustrades;
        }

        if (preset.Contains("Stair", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.Stairs;
        }

        if (preset.Contains("Fixing", StringComparison.OrdinalIgnoreCase)
            || preset.Contains("BO", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.Fixings;
        }

        if (preset.Contains("Existing", StringComparison.OrdinalIgnoreCase))
        {
            return ModelBrowserWorkflowGroup.Existing;
        }

        return ModelBrowserWorkflowGroup.Other;
    }

    private static bool TokenMatches(RowInput row, string token)
    {
        token = token.Trim();
        if (token.Length == 0)
        {
            return true;
        }

        // A key is recognised only when the colon has at least one character before it, so ":P305"
        // is searched as plain text. An unknown key such as "x:1" sends the whole token, colon
        // included, to the all-field search.
        var colon = token.IndexOf(':');
        if (colon > 0)
        {
            var key = token[..colon].Trim().ToLowerInvariant();
            var val = token[(colon + 1)..].Trim();
            // With an empty value, mark: never matches, while section:, role: and mat: match any
            // row whose field is not blank.
            return key switch
            {
                "mark" or "m" => MarkMatches(row.SingleMark, val) || MarkMatches(row.AssemblyMark, val),
                "section" or "sec" => Contains(row.EditSection, val) || Contains(row.Section, val),
                "role" or "r" => Contains(row.Role, val) || Contains(row.RoleDisplay, val),
                "group" or "g" => GroupMatches(row, val),
                "mat" or "material" => Contains(row.Material, val),
                _ => AnyField(row, token)
            };
        }

        return AnyField(row, token);
    }

    private static bool GroupMatches(RowInput row, string val)
    {
        val = val.Trim();
        // Preset label shorthand ("Primary P", "Columns C")
        foreach (var preset in QuickPresets)
        {
            // The value is tested as a substring of each preset label in list order, so "group:c"
            // picks "Columns C" and "group:sec" picks "Secondaries S". An empty value hits the
            // first non-All label. The first label that matches decides the result, even when the
            // row fails that preset.
            if (!preset.Equals(PresetAll, StringComparison.OrdinalIgnoreCase)
                && preset.Contains(val, StringComparison.OrdinalIgnoreCase))
            {
                return MatchesQuickPreset(row, preset);
            }
        }

        // Otherwise the value must name a workflow group enum member, which is compared with the
        // row's resolved group; any other value fails.
        if (Enum.TryParse<ModelBrowserWorkflowGroup>(val, ignoreCase: true, out var group))
        {
            return ModelBrowserWorkflowOrder.ResolveGroup(row.Role, row.SingleMark, row.Category) == group;
        }

        return false;
    }

    private static bool AnyField(RowInput row, string token)
    {
        // Category is not searched here; it only affects matching through group resolution.
        return MarkMatches(row.SingleMark, token)
               || MarkMatches(row.AssemblyMark, token)
               || Contains(row.EditSection, token)
               || Contains(row.Section, token)
               || Contains(row.Role, token)
               || Contains(row.RoleDisplay, token)
               || Contains(row.Material, token);
    }

    private static bool MarkMatches(string? mark, string pattern)
    {
        mark = (mark ?? "").Trim();
        pattern = pattern.Trim();
        if (mark.Length == 0 || pattern.Length == 0)
        {
            return false;
        }

        // A wildcard pattern is escaped and anchored, so it must cover the whole mark: "P3*"
        // matches "P305" but not "AP305". Without wildcards the test is a substring check, so "P3"
        // matches both.
        if (pattern.Contains('*') || pattern.Contains('?'))
        {
            var rx = "^" + Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            return Regex.IsMatch(mark, rx, RegexOptions.IgnoreCase);
        }

        return mark.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Contains(string? hay, string needle)
    {
        // A null or whitespace-only field never matches, even for an empty needle.
        return !string.IsNullOrWhiteSpace(hay)
               && hay.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
