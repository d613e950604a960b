/*
 * Edits the beam placement settings held in a key/value config file, then starts the CAD command
 * ASBEAMPLACE, which is given no arguments here. On load the combo boxes are filled from fixed
 * arrays, the size list for the chosen family is read from its own text file, and saved values are
 * applied over those defaults. View, justification, side anchor and flip live in private fields
 * set by buttons and shown in a summary label. Create gathers every field into a dictionary, saves
 * it, records the file's write time and only then runs the command. A failed save stops before the
 * command runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.Support;

namespace NorbeZa.UI.Generators
{
    public partial class BeamWindow : Window
    {
        private static readonly string[] Families =
            { "UB", "UC", "PFC", "HFSHS", "HFRHS", "HFCHS" };
        private static readonly string[] Elevations =
            { "Mezzanine", "Ground Floor", "First Floor", "Second Floor", "Roof", "Plant Deck", "Custom" };
        private static readonly string[] Grades =
            { "S355", "S355JR", "S355J0", "S355J2", "S275JR", "S235JR", "S355NH", "S355J2H", "S420NH", "S460NH", "S460N" };

        /// <summary>
        /// Flip state, kept as 0 or 1 and toggled by OnFlip.
        /// </summary>
        private int _flip;
        private string _view = "plan";
        private string _just = "centre";
        private string _side = "tc";

        /// <summary>
        /// Lists must be filled before LoadFromCfg runs, because SelectIdx does nothing on an empty
        /// combo box. Family gets index 0 first so ReloadSizes has a family to read sizes for.
        /// </summary>
        public BeamWindow()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                PlaceNearRight();
                Elev.ItemsSource = Elevations;
                Grade.ItemsSource = Grades;
                Family.ItemsSource = Families;
                Family.SelectedIndex = 0;
                ReloadSizes();
                LoadFromCfg();
            };
            // Activation rereads the file only when it changed on disk since the last load or save,
            // so field edits not yet saved by Create survive a change of focus.
            Activated += (_, _) => { if (LispSettingsStore.LastWriteUtc(DaldeVexPaths.BeamCfg) != _cfgStamp) LoadFromCfg(); };
        }

        /// <summary>
        /// Write time of the config file at the last load or save; the Activated handler compares
        /// it with the file on disk.
        /// </summary>
        private DateTime _cfgStamp;

        /// <summary>
        /// Puts the window 24 units in from the right edge of the work area and 60 below its top,
        /// never less than 8. For example, a work area right edge of 1920 and a Width of 400 give
        /// Left = 1496. Any exception is swallowed and the window keeps its position.
        /// </summary>
        private void PlaceNearRight()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Left = Math.Max(8, wa.Right - Width - 24);
                Top = Math.Max(8, wa.Top + 60);
            }
            catch { }
        }

        /// <summary>
        /// Reads the size list for the selected family from a per-family file and passes a one-item
        /// fallback list. The current size is kept when the new list has it (case-insensitive);
        /// otherwise the first entry is selected. For example, a UB size missing from the UC file
        /// falls back to index 0.
        /// </summary>
        private void ReloadSizes()
        {
            var fam = Family.SelectedItem?.ToString() ?? "UB";
            var path = Path.Combine(DaldeVexPaths.BeamDir, "AS_BEAM_SIZES_" + fam + ".txt");
            var sizes = LispSettingsStore.ReadListFile(path, new[] { "305x102x25" });
            var keep = Size.SelectedItem?.ToString() ?? "";
            Size.ItemsSource = sizes;
            if (!string.IsNullOrWhiteSpace(keep))
            {
                var i = sizes.FindIndex(s => string.Equals(s, keep, StringComparison.OrdinalIgnoreCase));
                Size.SelectedIndex = i >= 0 ? i : 0;
            }
            else if (sizes.Count > 0)
            {
                Size.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Ignores selection changes raised before the window has loaded, when the lists have not
        /// been filled yet.
        /// </summary>
        private void OnFamilyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            ReloadSizes();
        }

        /// <summary>
        /// Family must be selected before ReloadSizes, since the size list depends on it. A stored
        /// size name takes priority over size_idx, so the right size is found even if the list
        /// file's order changed. Only "1" counts as true for the check boxes and flip. A view other
        /// than plan, front or side leaves all three radio buttons unchecked while _view keeps that
        /// text.
        /// </summary>
        private void LoadFromCfg()
        {
            _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.BeamCfg);
            var d = LispSettingsStore.Load(DaldeVexPaths.BeamCfg);
            MarkPrefix.Text = LispSettingsStore.Get(d, "mark_prefix", "P");
            MarkNum.Text = LispSettingsStore.Get(d, "mark_num", "1");
            SelectIdx(Elev, LispSettingsStore.Get(d, "elev_idx", "0"));
            ElevCustom.Text = LispSettingsStore.Get(d, "elev_custom", "");
            SelectIdx(Grade, LispSettingsStore.Get(d, "grade_idx", "0"));
            SelectIdx(Family, LispSettingsStore.Get(d, "family_idx", "0"));
            ReloadSizes();
            var wanted = LispSettingsStore.Get(d, "size", "");
            if (!string.IsNullOrWhiteSpace(wanted) && Size.ItemsSource is IList<string> lst)
            {
                var i = lst.ToList().FindIndex(s => string.Equals(s, wanted, StringComparison.OrdinalIgnoreCase));
                Size.SelectedIndex = i >= 0 ? i : SafeIdx(LispSettingsStore.Get(d, "size_idx", "0"), Size.Items.Count);
            }
            else
            {
                SelectIdx(Size, LispSettingsStore.Get(d, "size_idx", "0"));
            }

            DrawLabel.IsChecked = LispSettingsStore.Get(d, "draw_label", "1") == "1";
            DrawHidden.IsChecked = LispSettingsStore.Get(d, "draw_hidden", "1") == "1";
            DrawCl.IsChecked = LispSettingsStore.Get(d, "draw_cl", "0") == "1";
            _view = LispSettingsStore.Get(d, "view", "plan").ToLowerInvariant();
            _just = LispSettingsStore.Get(d, "just", "centre").ToLowerInvariant();
            _side = LispSettingsStore.Get(d, "side_anchor", "tc").ToLowerInvariant();
            _flip = LispSettingsStore.Get(d, "flip", "0") == "1" ? 1 : 0;
            VPlan.IsChecked = _view == "plan";
            VFront.IsChecked = _view == "front";
            VSide.IsChecked = _view == "side";
            RefreshJust();
        }

        /// <summary>
        /// Turns stored index text into a usable index. Unparsable or negative text gives 0. So
        /// does an index past the end: "5" with 3 items gives 0, not 2. An empty list also gives 0.
        /// </summary>
        private static int SafeIdx(string text, int count)
        {
            if (!int.TryParse(text, out var i) || i < 0) i = 0;
            if (count <= 0) return 0;
            return i < count ? i : 0;
        }

        private static void SelectIdx(ComboBox box, string idxText)
        {
            if (box.Items.Count == 0) return;
            box.SelectedIndex = SafeIdx(idxText, box.Items.Count);
        }

        /// <summary>
        /// For example, just "tl", view plan, flip 1 and side tc show "Selected: TL | view=plan |
        /// flip=1 | side=tc".
        /// </summary>
        private void RefreshJust()
        {
            JustLabel.Text = $"Selected: {_just.ToUpperInvariant()} | view={_view} | flip={_flip} | side={_side}";
        }

        /// <summary>
        /// Shared by the three view radio buttons; front is checked first, then side, and anything
        /// else means plan.
        /// </summary>
        private void OnView(object sender, RoutedEventArgs e)
        {
            if (VFront.IsChecked == true) _view = "front";
            else if (VSide.IsChecked == true) _view = "side";
            else _view = "plan";
            RefreshJust();
        }

        /// <summary>
        /// The justification comes from the button's string Tag, lowercased; senders without one
        /// are ignored.
        /// </summary>
        private void OnJust(object sender, RoutedEventArgs e)
        {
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

        /// <summary>
        /// The side anchor comes from the button's Tag the same way as in OnJust.
        /// </summary>
        private void OnSide(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string tag)
            {
                _side = tag.ToLowerInvariant();
                RefreshJust();
            }
        }

        private void OnResetMark(object sender, RoutedEventArgs e)
        {
            MarkPrefix.Text = "P";
            MarkNum.Text = "1";
        }

        /// <summary>
        /// Blank prefix or number fall back to "P" and "1", so the mark is never empty; "P" plus
        /// "12" gives "P12". Math.Max turns -1 (nothing selected) into index 0. mark_bumped is
        /// always written as "0" and label_h as "120". Keys are case-insensitive.
        /// </summary>
        private Dictionary<string, string> Collect()
        {
            var pref = (MarkPrefix.Text ?? "P").Trim();
            var num = (MarkNum.Text ?? "1").Trim();
            if (pref.Length == 0) pref = "P";
            if (num.Length == 0) num = "1";
            var size = Size.SelectedItem?.ToString() ?? "305x102x25";
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mark"] = pref + num,
                ["mark_prefix"] = pref,
                ["mark_num"] = num,
                ["mark_bumped"] = "0",
                ["elev_idx"] = Math.Max(0, Elev.SelectedIndex).ToString(),
                ["elev_custom"] = ElevCustom.Text?.Trim() ?? "",
                ["grade_idx"] = Math.Max(0, Grade.SelectedIndex).ToString(),
                ["family_idx"] = Math.Max(0, Family.SelectedIndex).ToString(),
                ["size_idx"] = Math.Max(0, Size.SelectedIndex).ToString(),
                ["size"] = size,
                ["draw_label"] = DrawLabel.IsChecked == true ? "1" : "0",
                ["label_h"] = "120",
                ["draw_hidden"] = DrawHidden.IsChecked == true ? "1" : "0",
                ["draw_cl"] = DrawCl.IsChecked == true ? "1" : "0",
                ["just"] = _just,
                ["flip"] = _flip.ToString(),
                ["view"] = _view,
                ["side_anchor"] = _side,
            };
            return d;
        }

        /// <summary>
        /// The stamp is updated right after saving so the next activation does not reload the file
        /// just written. If the command cannot run, the error is shown, but the settings stay
        /// saved.
        /// </summary>
        private void OnCreate(object sender, RoutedEventArgs e)
        {
            try { LispSettingsStore.Save(DaldeVexPaths.BeamCfg, Collect()); _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.BeamCfg); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save settings:\n" + ex.Message, "DaldeVex Beam");
                return;
            }
            if (!AcadCommandRunner.TryRun("ASBEAMPLACE", out var err))
                MessageBox.Show(this, err, "DaldeVex Beam");
        }

        private void OnReload(object sender, RoutedEventArgs e) => LoadFromCfg();

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
