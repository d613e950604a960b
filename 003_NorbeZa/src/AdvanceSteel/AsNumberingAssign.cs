/*
 * Plans mark numbers for imported parts of one family prefix, separating C/P main structural marks
 * from welded child families (BP, EP, FP, CLT, GU). A part's existing number is read from its
 * single mark and then from its assembly mark, after any single mark copied from a C/P parent is
 * discarded. AssignUniqueNumbers turns a batch into distinct positive numbers in three passes.
 * PlanMarks and AfterShopWeld then build the mark strings, giving a child its C/P parent's
 * assembly mark where one exists. Prefix checks trim their input and compare case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Mode-aware number planning for imported IFC parts.
/// Welded children of a C/P main part may share its number.
/// </summary>
public static class AsNumberingAssign
{
    public static bool IsMainStructuralPrefix(string prefix)
    {
        var p = (prefix ?? "").Trim();
        // Matches "C", "P" or any prefix that starts with "P " (P and a space). "PL" and "CP" do
        // not match.
        return p.Equals("C", StringComparison.OrdinalIgnoreCase)
            || p.Equals("P", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("P ", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMainStructuralMark(string mark)
    {
        AsNumberingRules.SplitPrefixNumber(mark ?? "", out var pref, out _);
        return IsMainStructuralPrefix(pref);
    }

    /// <summary>
    /// BP/EP/FP: shop-welded children of a C/P main part.
    /// </summary>
    public static bool IsShopWeldedChildPrefix(string familyPrefix)
    {
        var p = (familyPrefix ?? "").Trim();
        return p.Equals("BP", StringComparison.OrdinalIgnoreCase)
            || p.Equals("EP", StringComparison.OrdinalIgnoreCase)
            || p.Equals("FP", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWeldedChildFamily(string familyPrefix)
    {
        if (IsShopWeldedChildPrefix(familyPrefix))
            return true;

        var p = (familyPrefix ?? "").Trim();
        return p.Equals("CLT", StringComparison.OrdinalIgnoreCase)
            || p.Equals("GU", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryReadFamilyNumber(string? existingSingle, string? existingAssembly, string familyPrefix, out int number)
    {
        // The single mark is tried before the assembly mark. When both fail, number is 0.
        if (AsNumberingRules.TryReadExistingNumber(existingSingle, familyPrefix, out number))
            return true;

        if (AsNumberingRules.TryReadExistingNumber(existingAssembly, familyPrefix, out number))
            return true;

        number = 0;
        return false;
    }

    /// <summary>
    /// A welded child whose single mark is a C/P main part mark (copied from its parent on import).
    /// </summary>
    public static bool IsStolenParentSingle(string? singleMark, string familyPrefix)
    {
        if (!IsWeldedChildFamily(familyPrefix))
            return false;

        return IsMainStructuralMark(singleMark ?? "");
    }

    public static string SanitizeExistingSingle(string? existingSingle, string familyPrefix)
    {
        // A single mark taken from a C/P parent is treated as absent, so the parent's number is
        // not read as the child's own.
        if (IsStolenParentSingle(existingSingle, familyPrefix))
            return "";

        return (existingSingle ?? "").Trim();
    }

    /// <summary>
    /// Single mark from family prefix + number; assembly is the part's own, its C/P parent's, or empty.
    /// </summary>
    public static (string single, string assembly) PlanMarks(
        string familyPrefix,
        int number,
        string parentAssemblyMark)
    {
        // The single mark is the lower-cased prefix plus the number, so "BP" and 3 give "bp3".
        var single = (familyPrefix ?? "").Trim().ToLowerInvariant() + number.ToString();
        var prefix = (familyPrefix ?? "").Trim();

        // A prefix that UsesOwnMainPartAssembly accepts gets the upper-cased prefix plus the
        // number as its assembly, and the parent is ignored.
        if (AsNumberingRules.UsesOwnMainPartAssembly(prefix))
        {
            var ownAssembly = prefix.ToUpperInvariant() + number.ToString();
            return (single, ownAssembly);
        }

        // Otherwise the part joins a C/P parent's assembly. With no C/P parent, the assembly stays
        // empty.
        var parent = (parentAssemblyMark ?? "").Trim();
        if (IsMainStructuralMark(parent))
        {
            var assembly = AsNumberingRules.ToAssemblyMark(parent);
            return (single, assembly);
        }

        return (single, "");
    }

    /// <summary>After weld: assembly copies C/P when the part now sits on a main part.</summary>
    public static (string single, string assembly) AfterShopWeld(
        string? singleMark,
        string? parentAssemblyMark)
    {
        var single = (singleMark ?? "").Trim();
        // The parent is converted with ToAssemblyMark before the C/P test, so the test applies to
        // the converted form.
        var parent = AsNumberingRules.ToAssemblyMark(parentAssemblyMark ?? "");
        // An empty single mark or a parent that is not C/P gives an empty assembly.
        if (single.Length == 0 || !IsMainStructuralMark(parent))
            return (single, "");

        return (single, parent);
    }

    public static bool IsOwnAssemblyRoot(string? singleMark, string? assemblyMark)
    {
        // The single mark's prefix decides whenever it yields one. Only when that prefix is empty
        // does the assembly mark's prefix decide.
        AsNumberingRules.SplitPrefixNumber(singleMark ?? "", out var pref, out _);
        if (pref.Length > 0)
            return AsNumberingRules.UsesOwnMainPartAssembly(pref);

        AsNumberingRules.SplitPrefixNumber(assemblyMark ?? "", out pref, out _);
        return AsNumberingRules.UsesOwnMainPartAssembly(pref);
    }

    /// <summary>Parts belonging to a C/P main part must not share the native equal-part group.</summary>
    public static bool ShouldShareNativeEqualPartGroup(
        AsNumberingMode mode,
        string singleMark,
        string assemblyMark)
    {
        // Sharing is considered only in EqualFabricationPart mode. Any link to a C/P main part,
        // through the assembly mark or the single mark's prefix, rules it out.
        if (mode != AsNumberingMode.EqualFabricationPart)
            return false;

        if (IsMainStructuralMark(assemblyMark))
            return false;

        AsNumberingRules.SplitPrefixNumber(singleMark ?? "", out var pref, out _);
        if (IsMainStructuralPrefix(pref))
            return false;

        return true;
    }

    public static IReadOnlyList<int> AssignUniqueNumbers(
        IReadOnlyList<(string? ExistingSingle, string? ExistingAssembly)> items,
        string familyPrefix,
        int start,
        bool fullRenumber,
        IReadOnlySet<int>? reserved = null)
    {
        // Each item is tagged with a null parent, so the parent pass of the main overload assigns
        // nothing for this batch.
        var tagged = new (string?, string?, string?)[items.Count];
        for (var i = 0; i < items.Count; i++)
            tagged[i] = (items[i].ExistingSingle, items[i].ExistingAssembly, null);

        return AssignUniqueNumbers(tagged, familyPrefix, start, fullRenumber, reserved);
    }

    public static bool TryParentStructuralNumber(string? parentAssembly, out int number)
    {
        number = 0;
        if (!IsMainStructuralMark(parentAssembly ?? ""))
            return false;

        AsNumberingRules.SplitPrefixNumber(parentAssembly!, out var _, out var num);
        // Succeeds only for a C/P mark whose split number parses to a positive int: "7" gives 7,
        // while "0" fails.
        return int.TryParse(num, out number) && number > 0;
    }

    /// <summary>
    /// Keeps unique existing numbers (unless fully renumbering), then takes the parent C/P number,
    /// then fills the rest with free numbers counting up from start.
    /// </summary>
    public static IReadOnlyList<int> AssignUniqueNumbers(
        IReadOnlyList<(string? ExistingSingle, string? ExistingAssembly, string? ParentAssembly)> items,
        string familyPrefix,
        int start,
        bool fullRenumber,
        IReadOnlySet<int>? reserved = null)
    {
        // A slot holding 0 or less is unassigned, and each later pass touches only those slots.
        var assigned = new int[items.Count];
        var used = new HashSet<int>();
        if (reserved != null)
        {
            // Reserved numbers block reuse; zero and negative values are dropped.
            foreach (var r in reserved)
            {
                if (r > 0)
                    used.Add(r);
            }
        }

        // Keep numbers only when native IDs are unique (common on standard import).
        if (!fullRenumber)
        {
            // First pass counts how often each readable existing number appears across the whole
            // batch.
            var counts = new Dictionary<int, int>();
            for (var i = 0; i < items.Count; i++)
            {
                if (TryReadFamilyNumber(
                        SanitizeExistingSingle(items[i].ExistingSingle, familyPrefix),
                        items[i].ExistingAssembly,
                        familyPrefix,
                        out var n))
                {
                    counts[n] = counts.GetValueOrDefault(n) + 1;
                }
            }

            for (var i = 0; i < items.Count; i++)
            {
                if (!TryReadFamilyNumber(
                        SanitizeExistingSingle(items[i].ExistingSingle, familyPrefix),
                        items[i].ExistingAssembly,
                        familyPrefix,
                        out var n))
                    continue;

                // A number read by two or more items is kept for none of them. For example, two
                // parts that both read 5 fall through to the later passes. A reserved number is
                // not kept either.
                if (counts.GetValueOrDefault(n) != 1)
                    continue;

                if (used.Add(n))
                    assigned[i] = n;
            }
        }

        // Second pass gives an unnumbered item its C/P parent's number if that number is free.
        // Siblings under the same parent compete, and only the first in list order gets it.
        for (var i = 0; i < items.Count; i++)
        {
            if (assigned[i] > 0)
                continue;

            if (!TryParentStructuralNumber(items[i].ParentAssembly, out var parentNum))
                continue;

            if (used.Add(parentNum))
                assigned[i] = parentNum;
        }

        // Third pass fills the remaining slots with the lowest free numbers counting up from
        // start, at least 1. For example, reserved {1}, start 1 and two unnumbered items give 2
        // and 3.
        var next = Math.Max(1, start);
        for (var i = 0; i < items.Count; i++)
        {
            if (assigned[i] > 0)
                continue;

            while (used.Contains(next))
                next++;

            assigned[i] = next;
            used.Add(next);
            next++;
        }

        // Results follow input order and are positive, distinct from each other and from the
        // reserved numbers.
        return assigned;
    }
}
