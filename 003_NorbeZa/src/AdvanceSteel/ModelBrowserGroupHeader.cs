using NorbeZa.Mezz3D;
using NorbeZa.Support;

namespace NorbeZa.AdvanceSteel;

/// <summary>Sub-group header row — not selectable, not sent to Advance Steel.</summary>
public sealed class ModelBrowserGroupHeader : IModelBrowserGridItem
{
    /// <summary>
    /// Always true, so grid code can tell header rows from part rows.
    /// </summary>
    public bool IsGroupHeader => true;
    public ModelBrowserWorkflowGroup Group { get; init; }
    public string Title { get; init; } = "";
}
