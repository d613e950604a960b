/*
 * Audits numbering items and returns findings sorted by descending severity value, then by code
 * ignoring case. Items whose role is excluded are only checked for a leftover AP mark. Every other
 * item runs through the case, pair, stolen-child and missing-data checks, and each check appends
 * to one shared findings list. UniqueLocation items whose single and assembly marks both carry a C
 * or P prefix are also grouped by their trimmed, uppercased assembly mark. After the pass, an
 * assembly mark held by more than one such item gives a DUP_UNIQUE error for every holder. A null
 * or empty input gives a single EMPTY warning instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Audits single-part and assembly marks and reports numbering findings.
/// </summary>
public static class AsNumberingHealth
{
    public static IReadOnlyList<NumberingHealthFinding> Audit(IReadOnlyList<NumberingHealthItem> items)
    {
        var findings = new List<NumberingHealthFinding>();
        // Returns at once with the one EMPTY warning, so the sort at the end never runs for this
        // case.
        if (items == null || items.Count == 0)
        {
            findings.Add(new NumberingHealthFinding
            {
                Severity = NumberingHealthSeverity.Warning,
                Code = "EMPTY",
                Message = "No Advance Steel beams/plates to audit.",
            });
            return findings;
        }

        // Collects candidate duplicates across the whole pass; the check for duplicates can only
        // run after every item has been seen.
        var primaryByAssembly = new Dictionary<string, List<NumberingHealthItem>>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            // Excluded items skip all the checks below and are never grouped, so they can never
            // raise PAIR, NO_MARK or DUP_UNIQUE.
            if (AsExistingRole.IsExcluded(item.Role))
            {
                if (AsExistingRole.HasApMark(item.SingleMark, item.AssemblyMark, item.PreliminaryMark))
                    findings.Add(Finding(item, NumberingHealthSeverity.Warning, "EXISTING_MARKED",
                        $"Existing member still has AP mark {FirstMark(item)} — reference only, excluded from quantities. APASNUMBER3D can clear that mark only if you answer Yes."));
                continue;
            }
            CheckCase(item, findings);
            CheckPair(item, findings);
            CheckStolenChild(item, findings);
            CheckMissing(item, findings);

            // Grouping applies only to UniqueLocation items, because a shared fabrication mark is
            // expected to repeat.
            if (item.Mode != AsNumberingMode.UniqueLocation)
                continue;
            // Both marks must resolve to a C or P prefix, ignoring case, so a pair such as
            // "c1"/"C1" is grouped under "C1".
            if (!IsPrimaryPrefix(item.SingleMark) || !IsPrimaryPrefix(item.AssemblyMark))
                continue;
            var asm = (item.AssemblyMark ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(asm))
                continue;
            if (!primaryByAssembly.TryGetValue(asm, out var group))
            {
                group = new List<NumberingHealthItem>();
                primaryByAssembly[asm] = group;
            }
            group.Add(item);
        }

        foreach (var kv in primaryByAssembly)
        {
            // A group of one is the expected state. A group of three gives three errors, each
            // reporting 3 objects and its own handle.
            if (kv.Value.Count <= 1) continue;
            foreach (var item in kv.Value)
                findings.Add(new NumberingHealthFinding
                {
                    Severity = NumberingHealthSeverity.Error,
                    Code = "DUP_UNIQUE",
                    Message =
                        $"Unique P/C assembly {kv.Key} is on {kv.Value.Count} physical objects " +
                        "(native equal-part grouping). Run APASNUMBER3D — expected qty 1.",
                    Handle = item.Handle,
                    SingleMark = item.SingleMark,
                    AssemblyMark = item.AssemblyMark,
                });
        }

        return findings
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Flags a single mark that has uppercase letters and at least one digit, so "C1" gives CASE_SP
    /// while "BEAM" is skipped for having no digit. The assembly test is the mirror: "c1" differs
    /// from "C1" and gives CASE_MP.
    /// </summary>
    private static void CheckCase(NumberingHealthItem item, List<NumberingHealthFinding> findings)
    {
        if (!string.IsNullOrWhiteSpace(item.SingleMark)
            && item.SingleMark != item.SingleMark.ToLowerInvariant()
            && LooksLikeMark(item.SingleMark))
            findings.Add(Finding(item, NumberingHealthSeverity.Warning, "CASE_SP",
                $"Single part '{item.SingleMark}' should be lowercase (c1/p1)."));

        if (!string.IsNullOrWhiteSpace(item.AssemblyMark)
            && item.AssemblyMark != item.AssemblyMark.ToUpperInvariant()
            && LooksLikeMark(item.AssemblyMark))
            findings.Add(Finding(item, NumberingHealthSeverity.Warning, "CASE_MP",
                $"Assembly '{item.AssemblyMark}' should be uppercase (C1/P1)."));
    }

    /// <summary>
    /// Reports PAIR only for a UniqueLocation item with both marks issued and at least one C/P
    /// prefix, when AsNumberingRules does not accept the single as matching the assembly and the
    /// two prefixes do not form a welded-child pair.
    /// </summary>
    private static void CheckPair(NumberingHealthItem item, List<NumberingHealthFinding> findings)
    {
        if (item.Mode != AsNumberingMode.UniqueLocation) return;
        if (!AsNumberingRules.HasIssuedMark(item.AssemblyMark) || !AsNumberingRules.HasIssuedMark(item.SingleMark))
            return;
        // Uses && so the check goes on when either mark is primary, for example a "bp" single
        // under a "C3" assembly.
        if (!IsPrimaryPrefix(item.AssemblyMark) && !IsPrimaryPrefix(item.SingleMark))
            return;
        if (AsNumberingRules.SingleMatchesAssembly(item.SingleMark, item.AssemblyMark))
            return;

        AsNumberingRules.SplitPrefixNumber(item.SingleMark, out var sPfx, out _);
        AsNumberingRules.SplitPrefixNumber(item.AssemblyMark, out var aPfx, out _);
        if (ModelBrowserGrouping.IsWeldedChildPair(sPfx, aPfx))
            return;

        findings.Add(Finding(item, NumberingHealthSeverity.Error, "PAIR",
            $"Assembly {item.AssemblyMark} should match lowercase single " +
            $"{AsNumberingRules.ToSinglePartMark(item.AssemblyMark)} (got '{item.SingleMark}')."));
    }

    /// <summary>
    /// A plate, or a role that reads like a welded child, must not carry a C/P prefix on both
    /// marks. That case is the error CHILD_STOLEN.
    /// </summary>
    private static void CheckStolenChild(NumberingHealthItem item, List<NumberingHealthFinding> findings)
    {
        if (!item.IsPlate && !LooksLikeWeldedChildRole(item.Role))
            return;
        if (string.IsNullOrWhiteSpace(item.SingleMark) || string.IsNullOrWhiteSpace(item.AssemblyMark))
            return;
        if (!IsPrimaryPrefix(item.SingleMark) || !IsPrimaryPrefix(item.AssemblyMark))
            return;
        findings.Add(Finding(item, NumberingHealthSeverity.Error, "CHILD_STOLEN",
            $"Welded child single '{item.SingleMark}' must stay bp/ep/gu/clt — not parent {item.AssemblyMark}."));
    }

    /// <summary>
    /// Uses a case-insensitive substring match, so roles such as "BasePlate" or "Fin plate" both
    /// match. A null role counts as empty and matches nothing.
    /// </summary>
    private static bool LooksLikeWeldedChildRole(string role)
    {
        var r = role ?? "";
        return r.Contains("Base", StringComparison.OrdinalIgnoreCase)
            || r.Contains("End", StringComparison.OrdinalIgnoreCase)
            || r.Contains("Cleat", StringComparison.OrdinalIgnoreCase)
            || r.Contains("Gusset", StringComparison.OrdinalIgnoreCase)
            || r.Contains("Fin", StringComparison.OrdinalIgnoreCase);
    }

    private static void CheckMissing(NumberingHealthItem item, List<NumberingHealthFinding> findings)
    {
        // Ignored items get none of the missing-data findings. The SECTION and ROLE warnings below
        // are independent, so one item can get both.
        if (item.Mode == AsNumberingMode.Ignored)
            return;

        if (string.IsNullOrWhiteSpace(item.Section))
            findings.Add(Finding(item, NumberingHealthSeverity.Warning, "SECTION",
                "Missing section/profile on this object (not an assembly header)."));
        if (string.IsNullOrWhiteSpace(item.Role) || AsRolePrefixMap.IsBlankRole(item.Role))
            findings.Add(Finding(item, NumberingHealthSeverity.Warning, "ROLE",
                "Missing Advance Steel model role."));

        AsNumberingRules.SplitPrefixNumber(item.SingleMark, out var lcSpPfx, out _);
        // MISSING_MP needs an issued single, a blank assembly, and a single prefix that
        // AsNumberingRules says owns its own main-part assembly.
        if (item.Mode != AsNumberingMode.Ignored
            && AsNumberingRules.HasIssuedMark(item.SingleMark)
            && !AsNumberingRules.HasIssuedMark(item.AssemblyMark)
            && AsNumberingRules.UsesOwnMainPartAssembly(lcSpPfx))
            findings.Add(Finding(item, NumberingHealthSeverity.Error, "MISSING_MP",
                $"Main/assembly is blank — expected {AsNumberingRules.ToAssemblyMark(item.SingleMark)} to match single {item.SingleMark}."));

        // NO_MARK applies only to UniqueLocation items that have neither mark. The preliminary
        // mark does not count.
        if (item.Mode == AsNumberingMode.UniqueLocation
            && !AsNumberingRules.HasIssuedMark(item.AssemblyMark)
            && !AsNumberingRules.HasIssuedMark(item.SingleMark))
            findings.Add(Finding(item, NumberingHealthSeverity.Error, "NO_MARK",
                "P/C-class object has no single or assembly mark."));
    }

    /// <summary>
    /// Treats null as empty and accepts only the exact prefixes C or P, in any case.
    /// </summary>
    private static bool IsPrimaryPrefix(string mark)
    {
        AsNumberingRules.SplitPrefixNumber(mark ?? "", out var pfx, out _);
        return pfx.Equals("C", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("P", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts a value as a mark only if it has a digit; an empty string returns false.
    /// </summary>
    private static bool LooksLikeMark(string mark)
    {
        foreach (var ch in mark)
            if (char.IsDigit(ch)) return true;
        return false;
    }

    /// <summary>
    /// Prefers the issued assembly mark, then the issued single mark, then the preliminary mark.
    /// All are trimmed, and a null preliminary gives "".
    /// </summary>
    private static string FirstMark(NumberingHealthItem item)
    {
        if (AsNumberingRules.HasIssuedMark(item.AssemblyMark))
            return item.AssemblyMark.Trim();
        if (AsNumberingRules.HasIssuedMark(item.SingleMark))
            return item.SingleMark.Trim();
        return (item.PreliminaryMark ?? "").Trim();
    }

    /// <summary>
    /// Copies the item's handle and both marks, so every finding can be traced back to its object.
    /// </summary>
    private static NumberingHealthFinding Finding(
        NumberingHealthItem item,
        NumberingHealthSeverity sev,
        string code,
        string message) => new()
    {
        Severity = sev,
        Code = code,
        Message = message,
        Handle = item.Handle,
        SingleMark = item.SingleMark,
        AssemblyMark = item.AssemblyMark,
    };
}
