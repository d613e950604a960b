/*
 * Modal WPF dialog for choosing a section designation. A type list is built from
 * ModelBrowserSectionCatalog for the given role and orientation, and a guessed type is preselected
 * from the current section. The grid lists catalog sections of the selected type that match the
 * search text. It is filled first on Loaded, then again on each type or search change. Select
 * stores the row's Designation in SelectedDesignation and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.UI;

public partial class SectionPickerWindow : Window
{
    private readonly string _role;
    private readonly bool _isVertical;

    public string? SelectedDesignation { get; private set; }

    public SectionPickerWindow(Window owner, string mark, string role, string currentSection, bool isVertical)
    {
        Owner = owner;
        _role = role;
        _isVertical = isVertical;
        InitializeComponent();
        TitleText.Text = $"Select section — {mark}";
        SubtitleText.Text = string.IsNullOrWhiteSpace(currentSection)
            ? ModelBrowserSectionCatalog.CatalogSummary()
            : $"Current: {currentSection} · {ModelBrowserSectionCatalog.CatalogSummary()}";

        foreach (string type in ModelBrowserSectionCatalog.SectionTypesForRole(role, isVertical))
            TypeList.Items.Add(new ListBoxItem { Content = type, Tag = type });

        string guessedType = ModelBrowserSectionCatalog.GuessSectionType(currentSection, role, isVertical);
        SelectType(guessedType);
        Loaded += (_, _) => RefreshGrid();
    }

    /// <summary>
    /// Tags are compared ignoring case, so a guessed "ub" matches "UB". If no tag matches, the
    /// first type is selected. An empty list leaves no selection.
    /// </summary>
    private void SelectType(string sectionType)
    {
        foreach (object item in TypeList.Items)
        {
            if (item is ListBoxItem lbi && sectionType.Equals(lbi.Tag as string, StringComparison.OrdinalIgnoreCase))
            {
                TypeList.SelectedItem = lbi;
                return;
            }
        }

        if (TypeList.Items.Count > 0)
            TypeList.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to "UB" when nothing is selected or the selected item's Tag is not a string.
    /// </summary>
    private string CurrentType
    {
        get
        {
            if (TypeList.SelectedItem is ListBoxItem lbi)
                return lbi.Tag as string ?? "UB";
            return "UB";
        }
    }

    private void RefreshGrid()
    {
        try
        {
            IReadOnlyList<ModelBrowserSectionEntry> rows = ModelBrowserSectionCatalog.GetSections(CurrentType, SearchBox.Text);
            SectionsGrid.ItemsSource = rows;
            CountText.Text = $"{rows.Count} sections";
        }
        catch (Exception ex)
        {
            SectionsGrid.ItemsSource = Array.Empty<ModelBrowserSectionEntry>();
            CountText.Text = "Section list unavailable";
            MessageBox.Show(this, $"Could not load the section list.\n\n{ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has loaded, because the Loaded
        // handler does the first refresh.
        if (!IsLoaded)
            return;
        RefreshGrid();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => RefreshGrid();

    private void OnSelectClick(object sender, RoutedEventArgs e)
    {
        // A click with no selected row leaves SelectedDesignation unchanged and keeps the dialog
        // open.
        if (SectionsGrid.SelectedItem is ModelBrowserSectionEntry entry)
        {
            SelectedDesignation = entry.Designation;
            DialogResult = true;
            Close();
            return;
        }

        MessageBox.Show(this, "Select a section from the library list.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
