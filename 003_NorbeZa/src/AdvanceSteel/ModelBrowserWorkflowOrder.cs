/*
 * Sorts Model Browser parts into workflow groups from three inputs: the part's role, the letter
 * prefix of its single-part mark, and its category. ResolveGroup normalises the role through
 * AsRolePrefixMap and strips trailing digits from the mark with SplitMarkPrefix. It then runs a
 * chain of Is* predicates, each matching exact role names, role substrings or exact mark prefixes
 * from the static sets. GroupTitle and GroupSortKey give each resulting group its header text and
 * its position in the browser.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Workflow groups for the Model Browser, resolved from a part's role, single-part mark prefix and category.
/// </summary>
public static class ModelBrowserWorkflowOrder
{
    /// <summary>
    /// Role sets look up ignoring case, and every prefix set is compared against the lower-cased
    /// prefix from SplitMarkPrefix.
    /// </summary>
    private static readonly HashSet<string> PrimaryBeamRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Horizontal_Beam", "Beam", "Bracket_Beam"
    };

    private static readonly HashSet<string> SecondaryRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cold_Rolled_Floorbeam", "Cold_Rolled", "Purlin"
    };

    private static readonly HashSet<string> PrimaryBeamPrefixes = new(StringComparer.OrdinalIgnoreCase) { "p" };
    private static readonly HashSet<string> SecondaryPrefixes = new(StringComparer.OrdinalIgnoreCase) { "s" };
    private static readonly HashSet<string> ColumnPrefixes = new(StringComparer.OrdinalIgnoreCase) { "c" };
    private static readonly HashSet<string> BasePlatePrefixes = new(StringComparer.OrdinalIgnoreCase) { "bp" };
    private static readonly HashSet<string> TopCapRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Timber", "Endplate", "End_Plate", "End Plate", "LandingPlate",
        "Top Landing", "Cover Plate", "Cover Plate - top", "Cover Plate - bottom"
    };

    private static readonly HashSet<string> TopCapPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "tk", "ep", "kps", "board", "cov"
    };

    /// <summary>
    /// Matched as substrings of the role, not as whole names, so "railing" catches any role
    /// containing that text.
    /// </summary>
    private static readonly HashSet<string> BalustradeRoleTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "railing", "grabrail", "handrail", "kneerail", "kickprofile", "baluster",
        "HR_HandRail", "HR_MidRail", "HR_Post", "Hand_Rail", "HR_Fitting"
    };

    /// <summary>
    /// Exact matches only; a multi-word prefix such as "gr c" comes from a mark like "GR C12",
    /// because SplitMarkPrefix removes only trailing digits and outer spaces.
    /// </summary>
    private static readonly HashSet<string> BalustradePrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "hp", "hps", "hpm", "hrs", "hrm", "hre", "nrs", "nrm", "nr", "krs", "krm",
        "bpg", "bps", "grl", "gr c", "hr", "hrl"
    };

    private static readonly HashSet<string> StairRoleTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "stringer", "step", "tread", "landing", "ladder", "grate tread",
        "Stringer", "StepFrame", "Tab_Plate", "Bottom Landing"
    };

    private static readonly HashSet<string> StairPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "sg", "tr", "trf", "bl", "g tr", "lp", "lr", "ld", "lds", "ld br", "ld c",
        "lda", "ldp", "lgr", "lgrl", "tab", "jpl", "js", "jcp", "jdb", "jvb"
    };

    /// <summary>
    /// The checks run in a fixed order and the first match wins. Fixings beat stairs, and stairs
    /// beat balustrades, base plates, top caps, columns, secondaries and primaries. For example,
    /// prefix "bpg" goes to Balustrades before the base-plate check for "bp" is reached. A role
    /// listed among the top-cap roles (LandingPlate, Top Landing) is not a stair by its role text;
    /// only a stair mark prefix keeps it in Stairs.
    /// </summary>
    public static ModelBrowserWorkflowGroup ResolveGroup(string role, string? singleMark, string? category = "")
    {
        // The exclusion check sees the role as passed in, before ResolveToAsKey normalises it, and
        // excluded parts skip every other rule.
        if (AsExistingRole.IsExcluded(role))
            return ModelBrowserWorkflowGroup.Existing;

        role = AsRolePrefixMap.ResolveToAsKey(role);
        var mark = (singleMark ?? "").Trim();
        // A null or blank mark gives an empty prefix, which only IsColumn treats specially.
        SplitMarkPrefix(mark, out var prefix);

        // Category only affects the column rule.
        bool columnCat = (category ?? "").Contains("Column", StringComparison.OrdinalIgnoreCase);

        if (IsFixing(role, prefix))
            return ModelBrowserWorkflowGroup.Fixings;
        if (IsStair(role, prefix))
            return ModelBrowserWorkflowGroup.Stairs;
        if (IsBalustrade(role, prefix))
            return ModelBrowserWorkflowGroup.Balustrades;
        if (IsBasePlate(role, prefix))
            return ModelBrowserWorkflowGroup.BasePlates;
        if (IsTopCap(role, prefix))
            return ModelBrowserWorkflowGroup.TopCaps;
        // Example: role Column with mark "P4" and no column category gives prefix "p"; IsColumn
        // rejects it, so the part falls through to PrimaryBeams.
        if (IsColumn(role, prefix, columnCat))
            return ModelBrowserWorkflowGroup.Columns;
        if (IsSecondary(role, prefix))
            return ModelBrowserWorkflowGroup.Secondaries;
        if (IsPrimaryBeam(role, prefix))
            return ModelBrowserWorkflowGroup.PrimaryBeams;

        return ModelBrowserWorkflowGroup.Other;
    }

    public static string GroupTitle(ModelBrowserWorkflowGroup group) => group switch
    {
        ModelBrowserWorkflowGroup.PrimaryBeams => "Primary beams  ·  P",
        ModelBrowserWorkflowGroup.Columns => "Columns  ·  C",
        ModelBrowserWorkflowGroup.Secondaries => "Cold rolled secondaries  ·  S / purlins",
        ModelBrowserWorkflowGroup.BasePlates => "Base plates  ·  BP",
        ModelBrowserWorkflowGroup.TopCaps => "Top caps & decking  ·  TK · EP · landing boards",
        ModelBrowserWorkflowGroup.Balustrades => "Balustrades  ·  HR / railing",
        ModelBrowserWorkflowGroup.Stairs => "Stairs  ·  stringers · treads · landings",
        ModelBrowserWorkflowGroup.Fixings => "Fixings  ·  BO  ·  T&D / Fastech kit",
        ModelBrowserWorkflowGroup.Existing => "Existing — Excluded  ·  reference only",
        _ => "Other parts  ·  cleats · ties · bracing · misc",
    };

    /// <summary>
    /// Returns the enum's underlying integer, so group order in the browser follows the numeric
    /// values of ModelBrowserWorkflowGroup.
    /// </summary>
    public static int GroupSortKey(ModelBrowserWorkflowGroup group) => (int)group;

    /// <summary>
    /// Only trailing digits are removed: "HRS12" gives "hrs", "P BR3" gives "p br", and an
    /// all-digit mark such as "12" gives "12" itself, since nothing would remain.
    /// </summary>
    public static void SplitMarkPrefix(string mark, out string prefix)
    {
        mark = (mark ?? "").Trim();
        if (mark.Length == 0)
        {
            prefix = "";
            return;
        }

        int i = mark.Length;
        while (i > 0 && char.IsDigit(mark[i - 1]))
            i--;
        prefix = i > 0 ? mark[..i].Trim().ToLowerInvariant() : mark.ToLowerInvariant();
    }

    /// <summary>
    /// Any prefix starting with "p" counts, for example "pb" or "ps", except those starting "p br",
    /// which end in Other unless the role decides.
    /// </summary>
    private static bool IsPrimaryBeam(string role, string prefix)
        => PrimaryBeamRoles.Contains(role)
           || PrimaryBeamPrefixes.Contains(prefix)
           || (prefix.StartsWith('p') && !prefix.StartsWith("p br", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only an exact "s" prefix counts, so longer prefixes beginning with "s" are not secondaries
    /// by mark.
    /// </summary>
    private static bool IsSecondary(string role, string prefix)
        => SecondaryRoles.Contains(role)
           || SecondaryPrefixes.Contains(prefix)
           || prefix.Equals("s", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A "c" prefix alone is enough. Otherwise the role must resolve to "Column" and the part must
    /// have a column category, no mark prefix, or a "c" prefix.
    /// </summary>
    private static bool IsColumn(string role, string prefix, bool columnCategory)
    {
        if (ColumnPrefixes.Contains(prefix))
            return true;
        if (!role.Equals("Column", StringComparison.OrdinalIgnoreCase))
            return false;
        return columnCategory || prefix.Length == 0 || prefix.Equals("c", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBasePlate(string role, string prefix)
        => role.Equals("Baseplate", StringComparison.OrdinalIgnoreCase)
           || role.Equals("Base Plate", StringComparison.OrdinalIgnoreCase)
           || BasePlatePrefixes.Contains(prefix);

    /// <summary>
    /// Any role containing "Timber" is a top cap, besides the exact roles in TopCapRoles.
    /// </summary>
    private static bool IsTopCap(string role, string prefix)
        => TopCapRoles.Contains(role)
           || TopCapPrefixes.Contains(prefix)
           || role.Contains("Timber", StringComparison.OrdinalIgnoreCase);

    private static bool IsBalustrade(string role, string prefix)
    {
        if (BalustradePrefixes.Contains(prefix))
            return true;
        foreach (var token in BalustradeRoleTokens)
        {
            if (role.Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fixings match on a "bo" mark prefix or the exact role "Bolt".
    /// </summary>
    private static bool IsFixing(string role, string prefix)
        => prefix.Equals("bo", StringComparison.OrdinalIgnoreCase)
           || role.Equals("Bolt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stair prefix wins outright. Otherwise top-cap roles are rejected before the substring
    /// tokens and the final whole-word regex are tried.
    /// </summary>
    private static bool IsStair(string role, string prefix)
    {
        if (StairPrefixes.Contains(prefix))
            return true;
        if (TopCapRoles.Contains(role))
            return false;
        foreach (var token in StairRoleTokens)
        {
            if (role.Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return Regex.IsMatch(role, @"\b(Ladder|Stringer|Step|Tread|Landing)\b", RegexOptions.IgnoreCase);
    }
}
