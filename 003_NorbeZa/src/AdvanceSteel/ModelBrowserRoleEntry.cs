/*
 * One role-override dropdown choice: key, shown label and category, all init-only and empty by
 * default.
 */
namespace NorbeZa.AdvanceSteel;

/// <summary>Dropdown row for role override.</summary>
public sealed class ModelBrowserRoleEntry
{
    public string RoleKey { get; init; } = "";
    public string DisplayLabel { get; init; } = "";
    public string Category { get; init; } = "";
}
