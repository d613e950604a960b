/*
 * Carries the five counts from applying Model Browser edits and turns them into a single status
 * line. Format chooses between a fixed "nothing to apply" message, a labels-only message, and a
 * joined list of the non-zero counts.
 */
namespace NorbeZa.AdvanceSteel;

/// <summary>Counts from applying Model Browser mark / section / role edits to Advance Steel.</summary>
public sealed record ModelBrowserApplyResult(
    int MarkChanged,
    int SectionChanged,
    int SectionFailed,
    int RoleChanged,
    int LabelsRefreshed);

public static class ModelBrowserApplyMessages
{
    public static string Format(ModelBrowserApplyResult result)
    {
        if (result.MarkChanged == 0 && result.SectionChanged == 0 && result.SectionFailed == 0
            && result.RoleChanged == 0 && result.LabelsRefreshed == 0)
            return "No mark, section, or role changes to apply.";
        // When the label refresh is the only thing that happened, the shorter message is used
        // instead of the general "Applied" list.
        if (result.MarkChanged == 0 && result.SectionChanged == 0 && result.SectionFailed == 0
            && result.RoleChanged == 0 && result.LabelsRefreshed > 0)
            return $"Refreshed {result.LabelsRefreshed} plan label(s).";

        // Only non-zero counts are listed, always in this order. For example, MarkChanged 2 and
        // SectionFailed 1 give "Applied marks on 2 part(s) · 1 section(s) failed (profile not in
        // AS DB)."
        var parts = new List<string>();
        if (result.MarkChanged > 0) parts.Add($"marks on {result.MarkChanged} part(s)");
        if (result.SectionChanged > 0) parts.Add($"sections {result.SectionChanged} OK");
        if (result.SectionFailed > 0) parts.Add($"{result.SectionFailed} section(s) failed (profile not in AS DB)");
        if (result.RoleChanged > 0) parts.Add($"roles on {result.RoleChanged} part(s)");
        if (result.LabelsRefreshed > 0) parts.Add($"{result.LabelsRefreshed} plan label(s) refreshed");

        return "Applied " + string.Join(" · ", parts) + ".";
    }
}
