/*
 * Modal WPF dialog for choosing a model role from ModelBrowserRoleCatalog. The grid is filled from
 * the catalog when the window loads and is filtered again on each search-text change. Select
 * stores the chosen entry's RoleKey in SelectedRoleKey and closes with DialogResult true. Cancel
 * closes with false, so callers should read SelectedRoleKey only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.UI;

public partial class RolePickerWindow : Window
{
    public string? SelectedRoleKey { get; private set; }

    public RolePickerWindow(Window owner, string mark, string? currentRole)
    {
        Owner = owner;
        InitializeComponent();
        TitleText.Text = $"Select model role — {mark}";

        string currentLabel = ModelBrowserRoleCatalog.DisplayFor(currentRole);
        // When the catalog gives no display label for the current role, including a null role, a
        // generic hint is shown instead of the label and resolved key.
        SubtitleText.Text = string.IsNullOrWhiteSpace(currentLabel)
            ? "Advance Steel Astor model roles (Mezz roles listed first)."
            : $"Current: {currentLabel} ({ModelBrowserRoleCatalog.ResolveRoleKey(currentRole)})";

        // The first fill waits for Loaded; after that, each search edit refills the grid.
        Loaded += (_, _) => RefreshGrid();
    }

    private void RefreshGrid()
    {
        var roles = ModelBrowserRoleCatalog.GetRoles(SearchBox.Text);
        RolesGrid.ItemsSource = roles;
        CountText.Text = $"{roles.Count} roles";
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => RefreshGrid();

    private void OnSelectClick(object sender, RoutedEventArgs e)
    {
        // With no row selected, the dialog stays open and SelectedRoleKey keeps its earlier value.
        if (RolesGrid.SelectedItem is ModelBrowserRoleEntry entry)
        {
            SelectedRoleKey = entry.RoleKey;
            DialogResult = true;
            Close();
            return;
        }

        MessageBox.Show(this, "Select a role from the list.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
