/*
 * Edits brace placement settings in a key/value config file, then starts the CAD command
 * ASBRACEPLACE, using the same load, collect, save and run sequence as the beam window. Flat bar
 * size, flat bar grade and lug grade are chosen from fixed lists and stored by index. Lug, hollow
 * section, bolt, hole, spacing and edge values are free text and are stored as typed, apart from
 * trimming. On activation the file is reread only when its write time differs from the one
 * recorded at the last load or save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.Support;

namespace NorbeZa.UI.Generators
{
    public partial class BraceWindow : Window
    {
        private static readonly string[] FbSizes =
            { "40x6", "50x6", "50x8", "50x10", "60x8", "60x10", "80x8", "80x10", "100x10", "100x12" };
        private static readonly string[] FbGrades = { "S275", "S275JR", "S355", "S355JR", "S355J2" };
        private static readonly string[] LugGrades = { "316", "S275", "S275JR", "S355", "S355JR" };

        public BraceWindow()
        {
            InitializeComponent();
            // These selections act as defaults; LoadFromCfg then applies saved indices, and its
            // own default for fb_idx is also 3.
            Loaded += (_, _) =>
            {
                PlaceNearRight();
                Fb.ItemsSource = FbSizes;
                FbGrade.ItemsSource = FbGrades;
                LugGrade.ItemsSource = LugGrades;
                Fb.SelectedIndex = 3;
                FbGrade.SelectedIndex = 0;
                LugGrade.SelectedIndex = 0;
                LoadFromCfg();
            };
            // Activation rereads the file only when it changed on disk since the last load or save,
            // so field edits not yet saved by Create survive a change of focus.
            Activated += (_, _) => { if (LispSettingsStore.LastWriteUtc(DaldeVexPaths.BraceCfg) != _cfgStamp) LoadFromCfg(); };
        }

        /// <summary>
        /// Write time of the config file at the last load or save.
        /// </summary>
        private DateTime _cfgStamp;

        /// <summary>
        /// Same placement as the beam window, but 100 below the work area top instead of 60.
        /// </summary>
        private void PlaceNearRight()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Left = Math.Max(8, wa.Right - Width - 24);
                Top = Math.Max(8, wa.Top + 100);
            }
            catch { }
        }

        private void LoadFromCfg()
        {
            _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.BraceCfg);
            var d = LispSettingsStore.Load(DaldeVexPaths.BraceCfg);
            Mark.Text = LispSettingsStore.Get(d, "mark", "BR1");
            SelectIdx(Fb, LispSettingsStore.Get(d, "fb_idx", "3"));
            SelectIdx(FbGrade, LispSettingsStore.Get(d, "fb_grade_idx", "0"));
            SelectIdx(LugGrade, LispSettingsStore.Get(d, "lug_grade_idx", "0"));
            Lug.Text = LispSettingsStore.Get(d, "lug", "120x80x10");
            Shs.Text = LispSettingsStore.Get(d, "shs", "120x120x5");
            Bolt.Text = LispSettingsStore.Get(d, "bolt", "M16");
            Hole.Text = LispSettingsStore.Get(d, "hole", "18");
            BoltSp.Text = LispSettingsStore.Get(d, "bolt_sp", "50");
            Edge.Text = LispSettingsStore.Get(d, "edge", "30");
            DrawLabel.IsChecked = LispSettingsStore.Get(d, "draw_label", "1") == "1";
        }

        /// <summary>
        /// Unparsable, negative or past-the-end text selects index 0; for example, "12" with 10
        /// sizes gives 0. An empty combo box is left unchanged.
        /// </summary>
        private static void SelectIdx(ComboBox box, string idxText)
        {
            if (box.Items.Count == 0) return;
            if (!int.TryParse(idxText, out var i) || i < 0) i = 0;
            if (i >= box.Items.Count) i = 0;
            box.SelectedIndex = i;
        }

        /// <summary>
        /// The fallbacks apply only when Text is null. A blank field is saved as an empty string,
        /// unlike the beam window's mark. Math.Max maps "nothing selected" (-1) to 0.
        /// </summary>
        private Dictionary<string, string> Collect() => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mark"] = (Mark.Text ?? "BR1").Trim(),
            ["fb_idx"] = Math.Max(0, Fb.SelectedIndex).ToString(),
            ["fb_grade_idx"] = Math.Max(0, FbGrade.SelectedIndex).ToString(),
            ["lug_grade_idx"] = Math.Max(0, LugGrade.SelectedIndex).ToString(),
            ["lug"] = Lug.Text?.Trim() ?? "120x80x10",
            ["shs"] = Shs.Text?.Trim() ?? "120x120x5",
            ["bolt"] = Bolt.Text?.Trim() ?? "M16",
            ["hole"] = Hole.Text?.Trim() ?? "18",
            ["bolt_sp"] = BoltSp.Text?.Trim() ?? "50",
            ["edge"] = Edge.Text?.Trim() ?? "30",
            ["draw_label"] = DrawLabel.IsChecked == true ? "1" : "0",
        };

        /// <summary>
        /// A failed save shows a message and returns before the command runs. The stamp is
        /// refreshed after saving so activation does not reload the file just written.
        /// </summary>
        private void OnCreate(object sender, RoutedEventArgs e)
        {
            try { LispSettingsStore.Save(DaldeVexPaths.BraceCfg, Collect()); _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.BraceCfg); }
            catch (Exception ex) { MessageBox.Show(this, "Could not save settings:\n" + ex.Message, "DaldeVex Brace"); return; }
            if (!AcadCommandRunner.TryRun("ASBRACEPLACE", out var err))
                MessageBox.Show(this, err, "DaldeVex Brace");
        }

        private void OnReload(object sender, RoutedEventArgs e) => LoadFromCfg();

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
