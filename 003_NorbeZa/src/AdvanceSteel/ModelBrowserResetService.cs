/*
 * Describes one Model Browser reset pass: the scope it covers, which number types to delete and
 * which identical groupings to undo, plus the texts built from those choices. Before the pass, the
 * options produce the confirm summary. Afterwards, Format combines the pass result with the same
 * options to build the log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.AdvanceSteel;

/// <summary>Selection scope for Model Browser reset / ungroup.</summary>
public enum ModelBrowserResetScope
{
    EntireModel = 0,
    SelectedRows = 1,
    VisibleRows = 2,
    /// <summary>
    /// ScopeLabel has no case for this value, so it reads "the entire model".
    /// </summary>
    EntireDatabase = 3
}

/// <summary>
/// What to remove (delete Part numbers) and what to ungroup, applied to one scope.
/// Deleting numbers is the safest way to force a full fresh AS Number 3D re-number.
/// </summary>
public sealed class ModelBrowserResetOptions
{
    /// <summary>
    /// All three delete flags start on and both ungroup flags start off, so a new instance has
    /// AnyAction true.
    /// </summary>
    public bool DeleteSingle { get; set; } = true;
    public bool DeleteAssembly { get; set; } = true;
    public bool DeletePreliminary { get; set; } = true;
    public bool UngroupParts { get; set; }
    public bool UngroupAssemblies { get; set; }
    public ModelBrowserResetScope Scope { get; set; } = ModelBrowserResetScope.EntireModel;

    public bool AnyDelete => DeleteSingle || DeleteAssembly || DeletePreliminary;
    public bool AnyUngroup => UngroupParts || UngroupAssemblies;
    public bool AnyAction => AnyDelete || AnyUngroup;

    public string ScopeLabel => Scope switch
    {
        ModelBrowserResetScope.SelectedRows => "selected rows",
        ModelBrowserResetScope.VisibleRows => "visible / filtered rows",
        _ => "the entire model"
    };

    /// <summary>Human list of what will be deleted ("single part / assembly / preliminary").</summary>
    public IReadOnlyList<string> DeleteLabels()
    {
        var labels = new List<string>();
        if (DeleteSingle) labels.Add("single part");
        if (DeleteAssembly) labels.Add("assembly / main part");
        if (DeletePreliminary) labels.Add("preliminary");
        return labels;
    }

    public IReadOnlyList<string> UngroupLabels()
    {
        var labels = new List<string>();
        if (UngroupParts) labels.Add("identical parts");
        if (UngroupAssemblies) labels.Add("identical assemblies");
        return labels;
    }

    /// <summary>One-line confirm summary, e.g. "Delete single part + assembly numbers and ungroup".</summary>
    public string ConfirmSummary(int partCount)
    {
        // With default options and 12 parts, this gives "Delete single part, assembly / main part,
        // preliminary numbers on 12 part(s) in the entire model. Orange plan labels will also be
        // deleted." The orange-label sentence is added whatever the flags are, including when the
        // action is "No action".
        var parts = new List<string>();
        var numberTypes = DeleteLabels();
        if (numberTypes.Count > 0)
        {
            parts.Add("Delete " + string.Join(", ", numberTypes) + " numbers");
        }

        var ungroup = UngroupLabels();
        if (ungroup.Count > 0)
        {
            parts.Add("Ungroup " + string.Join(" and ", ungroup));
        }

        var action = parts.Count == 0 ? "No action" : string.Join(". ", parts);
        return $"{action} on {partCount} part(s) in {ScopeLabel}. Orange plan labels will also be deleted.";
    }
}

/// <summary>Outcome of a reset / ungroup pass.</summary>
public sealed record ModelBrowserResetResult(
    int PartsTouched,
    int NumbersCleared,
    int Ungrouped,
    bool DeletedSingle,
    bool DeletedAssembly,
    bool DeletedPreliminary,
    int LabelsErased = 0);

public static class ModelBrowserResetMessages
{
    /// <summary>Friendly log message describing what actually happened.</summary>
    public static string Format(ModelBrowserResetResult result, ModelBrowserResetOptions options)
    {
        // A zero or negative PartsTouched returns here before any other result field is read.
        if (result.PartsTouched <= 0)
        {
            return "No Advance Steel parts to clear or ungroup.";
        }

        var bits = new List<string>();
        if (result.NumbersCleared > 0)
        {
            // The number types named here come from the options, not from the result's Deleted
            // flags.
            var n = options.DeleteLabels();
            bits.Add($"cleared {string.Join("/", n)} numbers on {result.NumbersCleared} part(s)");
        }

        // The ungroup text appears whenever ungrouping was requested; its object count is shown
        // only when it is above zero.
        if (options.AnyUngroup)
        {
            var u = options.UngroupLabels();
            bits.Add("ungrouped " + string.Join(" + ", u)
                     + (result.Ungrouped > 0 ? $" ({result.Ungrouped} object(s))" : ""));
        }

        if (result.LabelsErased > 0)
        {
            bits.Add($"erased {result.LabelsErased} orange plan label(s)");
        }

        // When at least one piece exists, the first is capitalised and the rest are joined with "
        // · ". For example, 5 cleared with only single part selected and 2 labels erased gives
        // "Cleared single part numbers on 5 part(s) · erased 2 orange plan label(s). Run AS Number
        // 3D for a fresh sequence."
        if (bits.Count == 0)
        {
            return $"Looked at {result.PartsTouched} part(s) — nothing selected to delete or ungroup.";
        }

        // Capitalise first letter for display.
        return char.ToUpperInvariant(bits[0][0]) + bits[0][1..]
               + (bits.Count > 1 ? " · " + string.Join(" · ", bits.Skip(1)) : "")
               + ". Run AS Number 3D for a fresh sequence.";
    }
}
