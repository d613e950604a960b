/*
 * Edits the settings for column placement, held as key-value pairs in a config file, and starts
 * the drawing command that uses them. On Loaded the window positions itself, fills its combo boxes
 * and copies the config into the controls and four private mode fields. Alignment and TC mode,
 * axis and direction live in those fields; buttons change them and RefreshLabels echoes them.
 * Create gathers every control into a dictionary, saves it, records the file's write time and then
 * runs ASCOLUMNPLACE. Activated reloads the file only when that write time has moved, and a failed
 * save stops before the command.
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
    public partial class ColumnWindow : Window
    {
        /// <summary>
        /// BP alignment code, taken from a button Tag and always stored lower-case.
        /// </summary>
        private string _align = "c";
        /// <summary>
        /// "off" selects offset mode and any other value selects mid mode, both in the labels and
        /// in OnTcDir.
        /// </summary>
        private string _tcMode = "mid";
        /// <summary>
        /// Axis used in mid mode; OnTcDir only ever sets it to "x" or "y".
        /// </summary>
        private string _tcAxis = "x";
        /// <summary>
        /// Direction used in offset mode, taken as-is from the clicked button's Tag.
        /// </summary>
        private string _tcDir = "e";
        /// <summary>
        /// Write time of the config file at the last load or save, compared on every activation.
        /// </summary>
        private DateTime _cfgStamp;

        public ColumnWindow()
        {
            this.InitializeComponent();
            // The lists must be filled before LoadFromCfg, because SelectByIndex does nothing on
            // an empty ComboBox and the saved selections would be lost.
            Loaded += (_, _) => { PlaceNearRight(); LoadLists(); LoadFromCfg(); };
            // Activation re-reads the config file only when it changed on disk since the last
            // load or save, so field edits not yet saved by Create survive a change of focus.
            Activated += (_, _) => { if (LispSettingsStore.LastWriteUtc(DaldeVexPaths.ColumnCfg) != _cfgStamp) LoadFromCfg(); };
        }

        /// <summary>
        /// Puts the window 24 px in from the right of the work area and 40 px below its top, never
        /// closer than 8 px to the screen edge. A right edge of 1920 and Width 400 give Left 1496.
        /// </summary>
        private void PlaceNearRight()
        {
            // Any failure is swallowed, so placement can never stop the window from loading.
            try
            {
                Rect w = SystemParameters.WorkArea;
                Left = Math.Max(8, w.Right - Width - 24);
                Top = Math.Max(8, w.Top + 40);
            }
            catch { }
        }

        /// <summary>
        /// Grades and SHS sizes come from list files in the column folder, with the built-in arrays
        /// passed as defaults; BP sizes always use the built-in array.
        /// </summary>
        private void LoadLists()
        {
            Grade.ItemsSource = LispSettingsStore.ReadListFile(
                Path.Combine(DaldeVexPaths.ColumnDir, "AS_COLUMN_GRADES.txt"), DefaultGrades);
            BpSize.ItemsSource = DefaultBp;
            ShsSize.ItemsSource = LispSettingsStore.ReadListFile(
                Path.Combine(DaldeVexPaths.ColumnDir, "AS_COLUMN_SIZES_SHS.txt"), DefaultShs);
            // Index 0, the "Match BP (auto)" entry, is also the default tc_len_idx.
            TcLen.ItemsSource = new[] { "Match BP (auto)", "200", "250", "300", "350", "400", "450", "500" };
        }

        private void LoadFromCfg()
        {
            // The stamp is taken before reading, so later activations compare against the state of
            // the file for this load.
            _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.ColumnCfg);
            var c = LispSettingsStore.Load(DaldeVexPaths.ColumnCfg);
            MarkPrefix.Text = LispSettingsStore.Get(c, "mark_prefix", "C");
            MarkNum.Text = LispSettingsStore.Get(c, "mark_num", "1");
            Live.Text = LispSettingsStore.Get(c, "live", "0");
            Dead.Text = LispSettingsStore.Get(c, "dead", "0");
            ShowTotal.IsChecked = LispSettingsStore.Get(c, "show_total", "0") == "1";
            SelectByIndex(Grade, LispSettingsStore.Get(c, "grade_idx", "0"));
            // Default index 4 is "300x300x12", the same size Collect falls back to when nothing is
            // selected.
            SelectByIndex(BpSize, LispSettingsStore.Get(c, "bp_idx", "4"));
            // SHS is matched by its saved size text first, so the selection stays right if the
            // list file's order changes; the saved index is used only when the text is not found.
            SelectValueOrIndex(ShsSize, LispSettingsStore.Get(c, "shs", ""), LispSettingsStore.Get(c, "shs_idx", "0"));
            SelectByIndex(TcLen, LispSettingsStore.Get(c, "tc_len_idx", "0"));
            TcL.Text = LispSettingsStore.Get(c, "tc_l", "");
            TcT.Text = LispSettingsStore.Get(c, "tc_t", "12");
            TcW.Text = LispSettingsStore.Get(c, "tc_w", "");
            EdgeClear.Text = LispSettingsStore.Get(c, "edge_clear", "25");
            DrawLabel.IsChecked = LispSettingsStore.Get(c, "draw_label", "1") == "1";
            DrawBp.IsChecked = LispSettingsStore.Get(c, "draw_bp", "1") == "1";
            DrawShs.IsChecked = LispSettingsStore.Get(c, "draw_shs", "1") == "1";
            DrawTc.IsChecked = LispSettingsStore.Get(c, "draw_tc", "1") == "1";
            CasingOn.IsChecked = LispSettingsStore.Get(c, "casing_on", "0") == "1";
            ShsWall.IsChecked = LispSettingsStore.Get(c, "shs_wall", "1") == "1";
            BpHd.Text = LispSettingsStore.Get(c, "bp_hd", "20");
            BpHe.Text = LispSettingsStore.Get(c, "bp_he", "35");
            TcHd.Text = LispSettingsStore.Get(c, "tc_hd", "18");
            TcHeL.Text = LispSettingsStore.Get(c, "tc_he_l", "35");
            TcHeW.Text = LispSettingsStore.Get(c, "tc_he_w", "30");
            _align = LispSettingsStore.Get(c, "align", "c").ToLowerInvariant();
            _tcMode = LispSettingsStore.Get(c, "tc_mode", "mid").ToLowerInvariant();
            _tcAxis = LispSettingsStore.Get(c, "tc_axis", "x").ToLowerInvariant();
            _tcDir = LispSettingsStore.Get(c, "tc_dir", "e").ToLowerInvariant();
            TcMid.IsChecked = _tcMode != "off";
            TcOff.IsChecked = _tcMode == "off";
            RefreshLabels();
        }

        /// <summary>
        /// An unparsable, negative or out-of-range index falls back to 0. A saved "12" on the
        /// 12-item BP list selects the first entry.
        /// </summary>
        private static void SelectByIndex(ComboBox box, string idxText)
        {
            if (box.Items.Count == 0) return;
            if (!int.TryParse(idxText, out int i)) i = 0;
            if (i < 0) i = 0;
            if (i >= box.Items.Count) i = 0;
            box.SelectedIndex = i;
        }

        private static void SelectValueOrIndex(ComboBox box, string value, string idxText)
        {
            // The match ignores case on each item's text, and a blank value goes straight to the
            // index.
            if (!string.IsNullOrWhiteSpace(value))
                for (int i = 0; i < box.Items.Count; i++)
                    if (string.Equals(box.Items[i]?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                    {
                        box.SelectedIndex = i;
                        return;
                    }

            SelectByIndex(box, idxText);
        }

        private void RefreshLabels()
        {
            AlignLabel.Text = "BP: " + _align.ToUpperInvariant();
            // In offset mode the TC label shows the direction, otherwise it shows the axis.
            TcLabel.Text = _tcMode == "off"
                ? "TC: Offset | Stick " + _tcDir.ToUpperInvariant()
                : "TC: Mid | Axis " + _tcAxis.ToUpperInvariant();
        }

        private void OnAlign(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string t)
            {
                _align = t.ToLowerInvariant();
                RefreshLabels();
            }
        }

        private void OnTcMode(object sender, RoutedEventArgs e)
        {
            // Reads the radio state rather than the sender, so either radio button can share this
            // handler.
            _tcMode = TcOff.IsChecked == true ? "off" : "mid";
            RefreshLabels();
        }

        private void OnTcDir(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || b.Tag is not string t) return;
            t = t.ToLowerInvariant();
            // In offset mode the Tag becomes the direction. In mid mode only the axis changes: "n"
            // or "s" gives "y" and any other Tag gives "x", so clicking S leaves _tcDir untouched.
            if (_tcMode == "off") _tcDir = t;
            else _tcAxis = t is "n" or "s" ? "y" : "x";
            RefreshLabels();
        }

        /// <summary>
        /// Only the text boxes change; nothing is written until Create saves.
        /// </summary>
        private void OnResetMark(object sender, RoutedEventArgs e)
        {
            MarkPrefix.Text = "C";
            MarkNum.Text = "1";
        }

        /// <summary>
        /// Builds the complete key set, matched case-insensitively, from the current controls. A
        /// blank prefix or number falls back to "C" or "1", and "mark" joins the two, so C and 12
        /// give "C12". Indices of -1 (nothing selected) are stored as 0. Keys such as mark_bumped,
        /// the custom sizes, casing_th, label_h, load_h and tc_rot are written as fixed values that
        /// cannot be edited here. tc_l_ovr is "1" whenever TcL holds any non-blank text.
        /// </summary>
        private Dictionary<string, string> Collect()
        {
            string pre = (MarkPrefix.Text ?? "C").Trim();
            string num = (MarkNum.Text ?? "1").Trim();
            if (pre.Length == 0) pre = "C";
            if (num.Length == 0) num = "1";
            string bp = BpSize.SelectedItem?.ToString() ?? "300x300x12";
            string shs = ShsSize.SelectedItem?.ToString() ?? "120x120x5.0";
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mark"] = pre + num, ["mark_prefix"] = pre, ["mark_num"] = num, ["mark_bumped"] = "0",
                ["live"] = Live.Text?.Trim() ?? "0", ["dead"] = Dead.Text?.Trim() ?? "0",
                ["show_total"] = ShowTotal.IsChecked == true ? "1" : "0",
                ["grade_idx"] = Math.Max(0, Grade.SelectedIndex).ToString(),
                ["bp"] = bp, ["bp_idx"] = Math.Max(0, BpSize.SelectedIndex).ToString(), ["bp_custom"] = "",
                ["shs"] = shs, ["shs_idx"] = Math.Max(0, ShsSize.SelectedIndex).ToString(), ["shs_custom"] = "",
                ["tc_l"] = TcL.Text?.Trim() ?? "", ["tc_len_idx"] = Math.Max(0, TcLen.SelectedIndex).ToString(),
                ["tc_l_ovr"] = string.IsNullOrWhiteSpace(TcL.Text) ? "0" : "1",
                ["tc_w"] = TcW.Text?.Trim() ?? "", ["tc_t"] = TcT.Text?.Trim() ?? "12",
                ["edge_clear"] = EdgeClear.Text?.Trim() ?? "25",
                ["casing_on"] = CasingOn.IsChecked == true ? "1" : "0", ["casing_th"] = "25",
                ["bp_hd"] = BpHd.Text?.Trim() ?? "20", ["bp_he"] = BpHe.Text?.Trim() ?? "35",
                ["tc_hd"] = TcHd.Text?.Trim() ?? "18", ["tc_he_l"] = TcHeL.Text?.Trim() ?? "35", ["tc_he_w"] = TcHeW.Text?.Trim() ?? "30",
                ["draw_tc"] = DrawTc.IsChecked == true ? "1" : "0", ["draw_bp"] = DrawBp.IsChecked == true ? "1" : "0",
                ["draw_shs"] = DrawShs.IsChecked == true ? "1" : "0", ["draw_label"] = DrawLabel.IsChecked == true ? "1" : "0",
                ["label_h"] = "120", ["load_h"] = "100", ["shs_wall"] = ShsWall.IsChecked == true ? "1" : "0",
                ["align"] = _align, ["tc_mode"] = _tcMode, ["tc_axis"] = _tcAxis, ["tc_dir"] = _tcDir, ["tc_rot"] = "0"
            };
        }

        private void OnCreate(object sender, RoutedEventArgs e)
        {
            // The stamp is refreshed right after saving, so the next activation does not treat
            // this window's own write as an outside change and reload.
            try { LispSettingsStore.Save(DaldeVexPaths.ColumnCfg, Collect()); _cfgStamp = LispSettingsStore.LastWriteUtc(DaldeVexPaths.ColumnCfg); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save settings:\n" + ex.Message, "DaldeVex Column");
                return;
            }

            // Reached only after a successful save, so the command always reads what the window
            // just wrote; a failure shows the runner's error text.
            if (!AcadCommandRunner.TryRun("ASCOLUMNPLACE", out string error))
                MessageBox.Show(this, error, "DaldeVex Column");
        }

        /// <summary>
        /// Overwrites any unsaved edits in the controls with the file's contents.
        /// </summary>
        private void OnReload(object sender, RoutedEventArgs e) => LoadFromCfg();
        private void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Built-in BP sizes, the only source for the BP list.
        /// </summary>
        private static readonly string[] DefaultBp =
        {
            "200x200x10", "200x200x12", "250x250x12", "250x250x15", "300x300x12", "300x300x15",
            "350x350x12", "350x350x15", "400x400x15", "400x400x20", "450x450x20", "500x500x20"
        };

        /// <summary>
        /// Default SHS sizes passed to ReadListFile; index 4 is the fallback size Collect uses,
        /// while the default shs_idx of 0 selects the first entry.
        /// </summary>
        private static readonly string[] DefaultShs =
        {
            "80x80x5.0", "90x90x5.0", "100x100x5.0", "100x100x6.3", "120x120x5.0", "120x120x6.3",
            "120x120x8.0", "140x140x5.0", "150x150x5.0", "160x160x5.0", "180x180x6.3", "200x200x6.3",
            "200x200x8.0", "250x250x8.0", "300x300x10.0"
        };

        /// <summary>
        /// Default grades passed to ReadListFile; only the selected index is saved, not the grade
        /// text.
        /// </summary>
        private static readonly string[] DefaultGrades =
        {
            "S355NH", "S355J2H", "S355JR", "S355J0", "S355J2", "S275JR", "S235JR", "S420NH", "S460NH", "S355J2H_CF", "S460N"
        };
    }
}
