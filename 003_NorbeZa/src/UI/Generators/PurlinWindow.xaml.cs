/*
 * Edits purlin placement settings kept in a configuration file and hands them to the ASPURLINPLACE
 * command. Opening the window fills the lists, loads the file into the controls and records the
 * file's write time. The view, justification, side anchor and flip choices live in fields that the
 * button handlers change. Create gathers every control and field into one dictionary, saves it,
 * refreshes the stored write time and then runs the command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.Support;

namespace NorbeZa.UI.Generators;

public partial class PurlinWindow : Window
{
    /// <summary>
    /// Order matters: index 3 (SIGMA) is the default family both here on load and in the
    /// "family_idx" setting.
    /// </summary>
    private static readonly string[] Families = new[] { "MULTIBEAM", "MULTICHANNEL", "EAVES", "SIGMA" };
    private static readonly string[] Elevations = new[]
    {
        "Mezzanine", "Ground Floor", "First Floor", "Second Floor", "Roof", "Plant Deck", "Custom",
    };
    private static readonly string[] Grades = new[] { "S450GD", "S390GD", "S350GD", "S280GD" };

    /// <summary>
    /// These choices belong to no single control; LoadFromCfg sets them, the button handlers change
    /// them and Collect writes them out.
    /// </summary>
    private string _view = "plan";
    private string _just = "centre";
    private string _side = "tc";
    private int _flip;

    public PurlinWindow()
    {
        InitializeComponent();
        // The item sources must be set before LoadFromCfg, because SelectIdx leaves a box with no
        // items unselected.
        Loaded += (_, _) =>
        {
            PlaceNearRight();
            Elev.ItemsSource = Elevations;
            Grade.ItemsSource = Grades;
            Family.ItemsSource = Families;
            Family.SelectedIndex = 3;
            ReloadSizes();
            LoadFromCfg();
        };
        // Activation rereads the file only when it changed on disk since the last load or save,
        // so field edits not yet saved by Create survive a change of focus.
        Activated += (_, _) => { if (LispSettingsStore.LastWriteUtc(DaldeVexPaths.PurlinCfg) != _cfgStamp) LoadFromCfg(); };
    }

    /// <summary>
    /// Write time of the configuration file at the last load or save, compared when the window is
    /// activated.
    /// </summary>
    private DateTime _cfgStamp;

    private void PlaceNearRight()
    {
        try
        {
            var wa = SystemParameters.WorkArea;
            // Example: a work area whose right edge is 1920 and a Width of 400 gives Left = 1920 -
            // 400 - 24 = 1496; the lower bound of 8 keeps the window on screen. Any failure leaves
            // the default position.
            Left = Math.Max(8, wa.Right - Width - 24);
            Top = Math.Max(8, wa.Top + 80);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the size list for the selected family and keeps the current size selected where it
    /// can.
    /// </summary>
    private void ReloadSizes()
    {
        var family = Family.SelectedItem?.ToString() ?? "MULTIBEAM";
        var root = DaldeVexPaths.PurlinDir;
        var namedPath = Path.Combine(root, "AS_SEC_BEAM_SIZES_" + family + ".txt");
        var fallback = new List<string> { "KS2506013" };
        var list = LispSettingsStore.ReadListFile(namedPath, fallback);
        // Getting back only the single fallback entry, even from a family file that really lists
        // just that size, leads to a try of the shared sizes file. The current list is passed as
        // that read's fallback.
        if (list.Count == 1 && list[0] == fallback[0])
        {
            var supplement = LispSettingsStore.ReadListFile(
                Path.Combine(DaldeVexPaths.PurlinDir, "AS_SEC_BEAM_SIZES.txt"), list);
            if (supplement.Count > 0) list = supplement;
        }
        // The selection is read before ItemsSource is replaced, because replacing the source
        // clears it.
        var keep = Size.SelectedItem?.ToString() ?? "";
        Size.ItemsSource = list;
        if (!string.IsNullOrWhiteSpace(keep))
        {
            int idx = list.FindIndex(s => string.Equals(s, keep, StringComparison.OrdinalIgnoreCase));
            Size.SelectedIndex = idx >= 0 ? idx : 0;
        }
        else if (list.Count > 0)
            Size.SelectedIndex = 0;
    }

    private void OnFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has loaded; the Loaded handler builds
        // the size list itself.
        if (!IsLoaded) return;
        ReloadSizes();
    }

    private void LoadFromCfg()
    {
        // The stamp is taken before reading, so a later activation compares against the file as it
        // was loaded.
        _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.PurlinCfg);
        var d = LispSettingsStore.Load(DaldeVexPaths.PurlinCfg);
        Mark.Text = LispSettingsStore.Get(d, "mark", "S1");
        SelectIdx(Elev, LispSettingsStore.Get(d, "elev_idx", "0"));
        ElevCustom.Text = LispSettingsStore.Get(d, "elev_custom", "");
        SelectIdx(Grade, LispSettingsStore.Get(d, "grade_idx", "0"));
        // The family is set before ReloadSizes, so the saved size is looked up in that family's
        // list. A saved size that is not found selects the first entry.
        SelectIdx(Family, LispSettingsStore.Get(d, "family_idx", "3"));
        ReloadSizes();
        var size = LispSettingsStore.Get(d, "size", "KS2506013");
        if (!string.IsNullOrWhiteSpace(size) && Size.ItemsSource is IList<string> list)
        {
            int idx = list.ToList().FindIndex(s => string.Equals(s, size, StringComparison.OrdinalIgnoreCase));
            Size.SelectedIndex = idx >= 0 ? idx : 0;
        }
        // Flags are stored as "1" or "0"; any other value unchecks the box.
        DrawLabel.IsChecked = LispSettingsStore.Get(d, "draw_label", "1") == "1";
        DrawHidden.IsChecked = LispSettingsStore.Get(d, "draw_hidden", "1") == "1";
        DrawCl.IsChecked = LispSettingsStore.Get(d, "draw_cl", "0") == "1";
        DrawCleat.IsChecked = LispSettingsStore.Get(d, "draw_cleat", "0") == "1";
        DrawTierod.IsChecked = LispSettingsStore.Get(d, "draw_tierod", "0") == "1";
        var hand = LispSettingsStore.Get(d, "hand", "lh").ToLowerInvariant();
        // Any value other than "rh" selects left hand.
        HandLh.IsChecked = hand != "rh";
        HandRh.IsChecked = hand == "rh";
        _view = LispSettingsStore.Get(d, "view", "plan").ToLowerInvariant();
        _just = LispSettingsStore.Get(d, "just", "centre").ToLowerInvariant();
        _side = LispSettingsStore.Get(d, "side_anchor", "tc").ToLowerInvariant();
        _flip = LispSettingsStore.Get(d, "flip", "0") == "1" ? 1 : 0;
        VPlan.IsChecked = _view == "plan";
        VFront.IsChecked = _view == "front";
        VSide.IsChecked = _view == "side";
        RefreshJust();
    }

    private static void SelectIdx(ComboBox box, string idxText)
    {
        if (box.Items.Count == 0) return;
        // Example with four items: "5", "-1" or "abc" all select index 0.
        if (!int.TryParse(idxText, out int i) || i < 0) i = 0;
        if (i >= box.Items.Count) i = 0;
        box.SelectedIndex = i;
    }

    private void RefreshJust()
    {
        // Example: "centre", "plan" and 0 show "Selected: CENTRE | view=plan | flip=0". The side
        // anchor is not shown.
        JustLabel.Text = $"Selected: {_just.ToUpperInvariant()} | view={_view} | flip={_flip}";
    }

    private void OnView(object sender, RoutedEventArgs e)
    {
        // Falls back to "plan" when neither front nor side is checked.
        if (VFront.IsChecked == true) _view = "front";
        else if (VSide.IsChecked == true) _view = "side";
        else _view = "plan";
        RefreshJust();
    }

    private void OnJust(object sender, RoutedEventArgs e)
    {
        // The button's Tag supplies the value; a button without a string Tag changes nothing.
        if (sender is Button b && b.Tag is string tag)
        {
            _just = tag.ToLowerInvariant();
            RefreshJust();
        }
    }

    private void OnFlip(object sender, RoutedEventArgs e)
    {
        _flip = _flip == 0 ? 1 : 0;
        RefreshJust();
    }

    private void OnSide(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string tag)
        {
            _side = tag.ToLowerInvariant();
            RefreshJust();
        }
    }

    /// <summary>
    /// Uses the same keys that LoadFromCfg reads, in a case-insensitive dictionary. An unselected
    /// box (index -1) is saved as 0.
    /// </summary>
    private Dictionary<string, string> Collect()
    {
        var size = Size.SelectedItem?.ToString() ?? "KS2506013";
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mark"] = (Mark.Text ?? "S1").Trim(),
            ["elev_idx"] = Math.Max(0, Elev.SelectedIndex).ToString(),
            ["elev_custom"] = ElevCustom.Text?.Trim() ?? "",
            ["grade_idx"] = Math.Max(0, Grade.SelectedIndex).ToString(),
            ["family_idx"] = Math.Max(0, Family.SelectedIndex).ToString(),
            ["size_idx"] = Math.Max(0, Size.SelectedIndex).ToString(),
            ["size"] = size,
            ["draw_label"] = DrawLabel.IsChecked == true ? "1" : "0",
            ["draw_hidden"] = DrawHidden.IsChecked == true ? "1" : "0",
            ["draw_cl"] = DrawCl.IsChecked == true ? "1" : "0",
            ["draw_cleat"] = DrawCleat.IsChecked == true ? "1" : "0",
            ["draw_tierod"] = DrawTierod.IsChecked == true ? "1" : "0",
            ["hand"] = HandRh.IsChecked == true ? "rh" : "lh",
            ["just"] = _just,
            ["flip"] = _flip.ToString(),
            ["view"] = _view,
            ["side_anchor"] = _side,
        };
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        try
        {
            // Updating the stamp after saving stops the next activation from reloading this
            // window's own write. If the save fails, the command is not run.
            LispSettingsStore.Save(DaldeVexPaths.PurlinCfg, Collect());
            _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.PurlinCfg);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save settings:\n" + ex.Message, "DaldeVex Purlin");
            return;
        }
        // The command only runs once the settings have been saved; a failure to start it shows the
        // returned error text.
        if (!AcadCommandRunner.TryRun("ASPURLINPLACE", out var err))
            MessageBox.Show(this, err, "DaldeVex Purlin");
    }

    private void OnReload(object sender, RoutedEventArgs e) => LoadFromCfg();
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
