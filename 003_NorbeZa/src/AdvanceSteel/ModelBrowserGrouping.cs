using System;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Active Parts Manager–style grouping for model listing only (does not change numbering).
/// </summary>
public static class ModelBrowserGrouping
{
    /// <summary>
    /// Storeys follow <see cref="AsNumberingMode"/> (default: Unique location / SingleMark).
    /// Rows sharing a key merge; Qty = row count (parts + bolt objects).
    /// Bolt rows use bolt size/length equal key, not level.
    /// </summary>
    public static string GroupKey(
        string assemblyMark,
        string singleMark,
        string equalKey,
        string handle,
        AsNumberingMode mode = AsNumberingMode.UniqueLocation,
        bool isBolt = false)
    {
        // Bolts merge by upper-cased equal key alone. Bolts without a key all collapse into
        // "BO|UNKNOWN".
        if (isBolt)
        {
            var bt = (equalKey ?? "").Trim().ToUpperInvariant();
            return "BO|" + (bt.Length > 0 ? bt : "UNKNOWN");
        }

        var h = (handle ?? "").Trim();

        switch (mode)
        {
            // The mode's zero value is handled like ParentAssemblyChild. Every object keys on its
            // own handle, so rows merge only when the handle is blank. The "BO|", "EQ|" and "H|"
            // prefixes keep marks and handles from colliding.
            case default(AsNumberingMode):
            case AsNumberingMode.ParentAssemblyChild:
                return "H|" + (h.Length > 0 ? h : NormMark(singleMark) + "|" + equalKey);

            // Merging needs an issued number, meaning a mark containing a digit. The assembly mark
            // is preferred. "P305" merges, while a bare "P" falls back to the handle.
            case AsNumberingMode.EqualFabricationPart:
            {
                var sm0 = NormMark(assemblyMark);
                if (HasIssuedNumber(sm0))
                {
                    return "EQ|" + sm0;
                }

                var mm0 = NormMark(singleMark);
                if (HasIssuedNumber(mm0))
                {
                    return "EQ|" + mm0;
                }

                return "H|" + (h.Length > 0 ? h : (equalKey ?? ""));
            }

            // Only marks whose prefix is an equal-part assembly prefix merge. Other marks stay one
            // row per handle and use the mark only when the handle is blank.
            default: // UniqueLocation
            {
                var sm = NormMark(assemblyMark);
                if (!string.IsNullOrWhiteSpace(sm))
                {
                    AsNumberingRules.SplitPrefixNumber(sm, out var pfx, out _);
                    if (EqualPartMarking.IsEqualPartAssemblyPrefix(pfx))
                    {
                        return "EQ|" + sm;
                    }

                    return "H|" + (h.Length > 0 ? h : sm);
                }

                var mm = NormMark(singleMark);
                if (!string.IsNullOrWhiteSpace(mm))
                {
                    AsNumberingRules.SplitPrefixNumber(mm, out var mmPfx, out _);
                    if (EqualPartMarking.IsEqualPartAssemblyPrefix(mmPfx))
                    {
                        return "EQ|" + mm;
                    }

                    return "H|" + (h.Length > 0 ? h : mm + "|" + equalKey);
                }

                // When both marks are blank, the equal key plus handle is the last resort.
                return "H|" + equalKey + "|" + h;
            }
        }
    }

    /// <summary>Displayed single mark, with placeholder marks blanked.</summary>
    public static string DisplaySingleMark(string? assemblyMark, string? singleMark, int partCount)
    {
        var sm = singleMark ?? "";
        var am = assemblyMark ?? "";
        HarmonizeMarks(ref sm, ref am);
        return sm.Trim();
    }

    /// <summary>
    /// Equal-part read model: never display "pending" placeholders ("?", "SM", etc.) —
    /// either show a real mark or blank.
    /// </summary>
    public static void HarmonizeMarks(ref string? singleMark, ref string? assemblyMark)
    {
        var am = (assemblyMark ?? "").Trim();
        var sm = (singleMark ?? "").Trim();
        // Only placeholder marks are rewritten, to "". A real mark is passed back as given,
        // without trimming.
        if (AsNumberingRules.IsPlaceholderMark(am))
        {
            am = "";
            assemblyMark = "";
        }

        if (AsNumberingRules.IsPlaceholderMark(sm))
        {
            sm = "";
            singleMark = "";
        }

        if (am.Length == 0 && sm.Length == 0)
        {
            return;
        }

        // Unnumbered: show nothing (no ghost "P", "C", "?", etc.)
        if (am.Length == 0 && sm.Length > 0)
        {
            return;
        }

        if (sm.Length == 0 && am.Length > 0)
        {
            return;
        }

        AsNumberingRules.SplitPrefixNumber(am, out var amPfx, out _);
        AsNumberingRules.SplitPrefixNumber(sm, out var smPfx, out _);
        if (string.Equals(amPfx, smPfx, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (IsWeldedChildPair(smPfx, amPfx))
        {
            return;
        }
    }

    /// <summary>
    /// Co-mark shop child (1 / e / 11 / 14S / 14) under main member assembly
    /// (P / P1–P4 / P7A / C / C1–C3) when only SingleMark carries the assembly letter.
    /// </summary>
    public static bool IsWeldedChildPair(string? singlePrefix, string? assemblyPrefix)
    {
        if (string.IsNullOrWhiteSpace(singlePrefix) || string.IsNullOrWhiteSpace(assemblyPrefix))
        {
            return false;
        }

        // The same prefix on both marks is never treated as a child/parent pair.
        if (string.Equals(singlePrefix, assemblyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return AsNumberingAssign.IsShopWeldedChildPrefix(singlePrefix)
               && IsMainMemberAssemblyPrefix(assemblyPrefix);
    }

    /// <summary>
    /// Accepts "C", "P", or a prefix starting with "P " (P, space). "PB" does not qualify.
    /// </summary>
    private static bool IsMainMemberAssemblyPrefix(string prefix)
    {
        if (prefix.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (prefix.Equals("P", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Primary P followed by a space-separated suffix
        return prefix.StartsWith("P ", StringComparison.OrdinalIgnoreCase);
    }

    private static void SplitPrefix(string mark, out string prefix)
    {
        AsNumberingRules.SplitPrefixNumber(mark, out prefix, out _);
    }

    private static string NormMark(string? mark)
    {
        return (mark ?? "").Trim().ToUpperInvariant();
    }

    private static bool HasIssuedNumber(string mark)
    {
        // A mark counts as issued only if it contains a digit: "P305" does, "P" does not.
        return mark.Length > 0 && AsNumberingRules.ContainsDigit(mark);
    }
}
