/*
 * Edits the numbering options and the run scope before a numbering run. The constructor builds one
 * check box per numbering category and fills every control from the saved defaults, turning dry
 * run or full renumber on when the caller forces them. It shows the scope choice only when Model
 * Browser rows or drawing members are already selected. On Run, the controls are read back into a
 * new options object, which is saved as the new defaults and exposed through Result together with
 * the scope flag. The caller reads these after the dialog closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.UI;

/// <summary>
/// Popup for the numbering options.
/// </summary>
public partial class NumberingWindow : Window
{
    /// <summary>
    /// Filled by BuildCategoryChecks before LoadFrom or CollectOptions read it, so their loops
    /// cover exactly the enum values that received a box.
    /// </summary>
    private readonly Dictionary<NumberingCategory, CheckBox> _categoryChecks = new();

    /// <summary>
    /// Stays null unless Run goes through; Cancel or a declined full-renumber prompt leave it
    /// unset.
    /// </summary>
    public NumberingOptions? Result { get; private set; }

    /// <summary>True only when the user chose to number just the current selection.</summary>
    public bool LimitToBrowserSelection { get; private set; }

    /// <summary>
    /// Browser selection takes priority over drawing selection: with counts 3 and 5 the radio reads
    /// "Selected Model Browser rows (3)" and the drawing count is ignored. The force flags can only
    /// switch options on, never off.
    /// </summary>
    public NumberingWindow(bool forceDryRun = false, bool forceFullRenumber = false,
        int browserSelectionCount = 0, int modelSelectionCount = 0)
    {
        InitializeComponent();
        // Has to run before LoadFrom, which sets each category box from opts.Categories.
        BuildCategoryChecks();
        var opts = NumberingOptions.LoadDefaults();
        if (forceDryRun) opts.DryRun = true;
        if (forceFullRenumber) opts.FullRenumber = true;
        LoadFrom(opts);
        if (browserSelectionCount > 0)
        {
            ScopePanel.Visibility = Visibility.Visible;
            ScopeSelectionRadio.Content = $"Selected Model Browser rows ({browserSelectionCount})";
            ScopeSelectionRadio.IsChecked = true;
            ScopeHint.Text = "Selected rows are numbered in the locked order: columns, then primary beams, then the rest, top-left to right. "
                + "Unselected marks stay. Existing rows get a reference label only.";
        }
        else if (modelSelectionCount > 0)
        {
            ScopePanel.Visibility = Visibility.Visible;
            ScopeSelectionRadio.Content = $"Already selected in the drawing ({modelSelectionCount})";
            ScopeSelectionRadio.IsChecked = true;
            ScopeHint.Text = "Those members are numbered in the locked order. Unselected marks stay. "
                + "This does not open a new selection window.";
        }
        else
        {
            ScopeHint.Text = "Nothing is selected, so this run numbers the whole model in the locked order. "
                + "To number part of the model, select those members in the drawing first and run this again, "
                + "or select rows in Model Browser and click Number selected.";
        }
    }

    /// <summary>
    /// Splits the categories into two columns by their position in the enum: even indices go to the
    /// first column and odd ones to the second. With five values, indices 0, 2 and 4 land in the
    /// left column and 1 and 3 in the right. Every box starts checked.
    /// </summary>
    private void BuildCategoryChecks()
    {
        var categories = Enum.GetValues<NumberingCategory>();
        for (int i = 0; i < categories.Length; i++)
        {
            NumberingCategory cat = categories[i];
            var check = new CheckBox
            {
                Content = NumberingCategoryMatcher.DisplayName(cat),
                IsChecked = true,
            };
            _categoryChecks[cat] = check;
            if (i % 2 == 0) CategoryCol1.Children.Add(check);
            else CategoryCol2.Children.Add(check);
        }
    }

    private void LoadFrom(NumberingOptions opts)
    {
        WriteSingleCheck.IsChecked = opts.WriteSinglePartMarks;
        WriteMainCheck.IsChecked = opts.WriteMainPartMarks;
        WritePrelimCheck.IsChecked = opts.WritePreliminaryMarks;
        PropagateAsmCheck.IsChecked = opts.PropagateAssemblyFromMainMember;
        SkipNoRoleCheck.IsChecked = opts.SkipMembersWithoutRole;
        FullRenumberCheck.IsChecked = opts.FullRenumber;
        NumberSteelCheck.IsChecked = opts.NumberSteel;
        NumberPlatesCheck.IsChecked = opts.NumberPlates;
        PlaceLabelsCheck.IsChecked = opts.PlacePlanLabels;
        LabelColumnsCheck.IsChecked = opts.LabelColumns;
        LabelPrimaryCheck.IsChecked = opts.LabelPrimaryBeams;
        LabelSecondaryCheck.IsChecked = opts.LabelSecondaries;
        LabelBracingCheck.IsChecked = opts.LabelBracing;
        LabelTiesCheck.IsChecked = opts.LabelTies;
        LabelExistingCheck.IsChecked = opts.LabelExisting;
        DryRunCheck.IsChecked = opts.DryRun;
        SteelStartBox.Text = opts.SteelStart.ToString();
        PlateStartBox.Text = opts.PlateStart.ToString();
        // Looks up opts.Categories for every enum value, so the loaded map needs an entry for each
        // category.
        foreach (var pair in _categoryChecks)
            pair.Value.IsChecked = opts.Categories[pair.Key];
    }

    /// <summary>
    /// Builds a new options object rather than changing the loaded one. A check box that is
    /// unchecked or indeterminate counts as off, because only IsChecked == true is taken as on.
    /// </summary>
    private NumberingOptions CollectOptions()
    {
        var opts = new NumberingOptions
        {
            WriteSinglePartMarks = WriteSingleCheck.IsChecked == true,
            WriteMainPartMarks = WriteMainCheck.IsChecked == true,
            WritePreliminaryMarks = WritePrelimCheck.IsChecked == true,
            PropagateAssemblyFromMainMember = PropagateAsmCheck.IsChecked == true,
            SkipMembersWithoutRole = SkipNoRoleCheck.IsChecked == true,
            FullRenumber = FullRenumberCheck.IsChecked == true,
            NumberSteel = NumberSteelCheck.IsChecked == true,
            NumberPlates = NumberPlatesCheck.IsChecked == true,
            PlacePlanLabels = PlaceLabelsCheck.IsChecked == true,
            LabelColumns = LabelColumnsCheck.IsChecked == true,
            LabelPrimaryBeams = LabelPrimaryCheck.IsChecked == true,
            LabelSecondaries = LabelSecondaryCheck.IsChecked == true,
            LabelBracing = LabelBracingCheck.IsChecked == true,
            LabelTies = LabelTiesCheck.IsChecked == true,
            LabelExisting = LabelExistingCheck.IsChecked == true,
            DryRun = DryRunCheck.IsChecked == true,
            SteelStart = ParseInt(SteelStartBox.Text, 1),
            PlateStart = ParseInt(PlateStartBox.Text, 1),
        };
        // Relies on Categories already existing on a freshly constructed NumberingOptions; each
        // category entry is then written from its box.
        foreach (var pair in _categoryChecks)
            opts.Categories[pair.Key] = pair.Value.IsChecked == true;
        return opts;
    }

    /// <summary>
    /// Accepts only a non-negative whole number after trimming. "  7 " gives 7, while "-3", "abc"
    /// or an empty box give the fallback, which is 1 for both start numbers.
    /// </summary>
    private static int ParseInt(string? text, int fallback)
        => int.TryParse(text?.Trim(), out int n) && n >= 0 ? n : fallback;

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var check in _categoryChecks.Values) check.IsChecked = true;
    }

    /// <summary>
    /// Checks the listed structural, plate and fixing categories and unchecks every other category.
    /// </summary>
    private void OnMezzOnlyClick(object sender, RoutedEventArgs e)
    {
        foreach (var pair in _categoryChecks)
        {
            bool on = pair.Key switch
            {
                NumberingCategory.Columns
                    or NumberingCategory.PrimaryBeams
                    or NumberingCategory.Secondaries
                    or NumberingCategory.BasePlates
                    or NumberingCategory.EndPlates
                    or NumberingCategory.Cleats
                    or NumberingCategory.TopCapsDecking
                    or NumberingCategory.Bracing
                    or NumberingCategory.Ties
                    or NumberingCategory.PlatesMisc
                    or NumberingCategory.Fixings => true,
                _ => false,
            };
            pair.Value.IsChecked = on;
        }
    }

    private void OnRunClick(object sender, RoutedEventArgs e)
    {
        // The confirmation defaults to No. Any answer other than Yes returns early and leaves the
        // dialog open with Result unchanged.
        if (FullRenumberCheck.IsChecked == true)
        {
            var confirm = MessageBox.Show(this,
                "FULL RENUMBER re-sequences every P/C from the top-left of the plan.\n\n" +
                "Issued drawings, CE records and site marks (P12, C8…) will change.\n\n" +
                "Continue?",
                "DaldeVex — Full renumber?",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes)
                return;
        }
        Result = CollectOptions();
        // The scope panel stays hidden when nothing was selected, so the radio is ignored then and
        // the whole model is numbered.
        LimitToBrowserSelection = ScopePanel.Visibility == Visibility.Visible
            && ScopeSelectionRadio.IsChecked == true;
        // Saved before closing so the next dialog opens with these choices, including dry run or
        // full renumber if they were left ticked.
        Result.SaveDefaults();
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
