/*
 * Collects export settings in a modal dialog and hands them back as an IfcExportChoice in Result.
 * The constructor builds one checkbox per format and keeps each box paired with its format, so
 * OnExport can read them later. OnExport derives which outputs are wanted from those pairs and
 * checks that something is ticked, that IFC has a group and that file outputs have a folder. It
 * then fills Result and closes with true, while cancel leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.Ifc;

namespace NorbeZa.UI
{
    public partial class IfcExportWindow : Window
    {
        public IfcExportChoice Result { get; private set; }
        /// <summary>
        /// Pairs each generated checkbox with its format so OnExport can read the ticks without
        /// walking the panel's children.
        /// </summary>
        private readonly List<(CheckBox Box, SteelExportFormat Format)> _files = new List<(CheckBox, SteelExportFormat)>();

        public IfcExportWindow(int selectedCount, string defaultFolder)
        {
            InitializeComponent();
            FolderBox.Text = defaultFolder ?? "";

            CurrentRadio.Content = selectedCount > 0
                ? $"Objects already selected ({selectedCount})"
                : "Objects already selected (nothing selected)";
            // When nothing is selected, this radio is disabled and left unchecked, so the scope
            // falls to the other radios.
            CurrentRadio.IsEnabled = selectedCount > 0;
            if (selectedCount > 0) CurrentRadio.IsChecked = true;

            // One checkbox per file type, each with a one-line explanation.
            foreach (var format in SteelExportFormats.All)
            {
                var box = new CheckBox
                {
                    Content = format.Label + " — " + format.Detail,
                    IsChecked = format.DefaultOn,
                    Tag = format,
                    Margin = new Thickness(0, 3, 12, 3)
                };

                // Ticking or unticking an IFC-kind box enables or disables the three IFC option
                // panels together.
                if (format.Kind == SteelExportKind.Ifc)
                {
                    box.Checked += (_, _) => SetIfcEnabled(true);
                    box.Unchecked += (_, _) => SetIfcEnabled(false);
                }
                FileTypes.Children.Add(box);
                _files.Add((box, format));
            }

            // IsChecked is set in the initializer before the handlers are attached, so no event
            // fires. The panels therefore start enabled whatever DefaultOn says, and follow the
            // box only after its first change.
            SetIfcEnabled(true);
        }

        private void SetIfcEnabled(bool on)
        {
            IfcGroups.IsEnabled = on;
            IfcScope.IsEnabled = on;
            IfcLook.IsEnabled = on;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Export folder",
                InitialDirectory = FolderBox.Text
            };
            // The folder is replaced only when the dialog is confirmed with a non-blank path, so
            // cancelling keeps the typed folder.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                FolderBox.Text = dialog.FolderName;
            }
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // A box counts only when IsChecked is true, so an indeterminate (null) box counts as
            // unticked.
            bool ifc = _files.Exists(f => f.Format.Kind == SteelExportKind.Ifc && f.Box.IsChecked == true);
            bool dwg = _files.Exists(f => f.Format.Kind == SteelExportKind.DwgCopy && f.Box.IsChecked == true);

            // Native commands are only picked from the Advance Steel group.
            var commands = new List<string>();
            // Commands are kept in format order. A ticked box with a blank command adds nothing,
            // and if it is the only one ticked, the "tick at least one" message appears.
            foreach (var f in _files)
            {
                if (f.Box.IsChecked == true
                    && f.Format.Kind == SteelExportKind.AdvanceSteel
                    && !string.IsNullOrWhiteSpace(f.Format.Command))
                {
                    commands.Add(f.Format.Command);
                }
            }

            if (!ifc && !dwg && commands.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one file type.",
                    "DaldeVex - Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The group check applies only when IFC output is wanted, so group ticks don't matter
            // for DWG or command-only exports.
            if (ifc && !AnyGroup())
            {
                MessageBox.Show(this, "Tick at least one group to put in the IFC.",
                    "DaldeVex - Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string folder = FolderBox.Text.Trim();
            // A folder is needed only for IFC or the DWG copy, so an export of native commands
            // alone passes with an empty folder.
            if ((ifc || dwg) && folder.Length == 0)
            {
                MessageBox.Show(this, "Choose a folder for the IFC or the DWG copy.",
                    "DaldeVex - Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Pick wins over the current selection, and whole model is the fallback. For example,
            // with selectedCount 0, CurrentRadio is disabled, so the scope is WholeModel unless
            // Pick is checked.
            var scope = IfcExportScope.WholeModel;
            if (PickRadio.IsChecked == true) scope = IfcExportScope.Pick;
            else if (CurrentRadio.IsChecked == true) scope = IfcExportScope.CurrentSelection;

            Result = new IfcExportChoice
            {
                ModelColours = ColourRadio.IsChecked == true,
                Columns = ColumnsCheck.IsChecked == true,
                Beams = BeamsCheck.IsChecked == true,
                Bracing = BracingCheck.IsChecked == true,
                Ties = TiesCheck.IsChecked == true,
                Plates = PlatesCheck.IsChecked == true,
                Bolts = BoltsCheck.IsChecked == true,
                Existing = ExistingCheck.IsChecked == true,
                Scope = scope,
                WriteIfc = ifc,
                WriteDwg = dwg,
                OutputFolder = folder,
                NativeCommands = commands
            };
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // A null Result tells the caller the dialog was cancelled.
            Result = null;
            DialogResult = false;
        }

        private void OnSelectAll(object sender, RoutedEventArgs e) { SetGroups(true); }
        private void OnClearAll(object sender, RoutedEventArgs e) { SetGroups(false); }

        /// <summary>
        /// Select all and clear all touch only the seven group boxes, never the file types or the
        /// scope.
        /// </summary>
        private void SetGroups(bool value)
        {
            ColumnsCheck.IsChecked = value;
            BeamsCheck.IsChecked = value;
            BracingCheck.IsChecked = value;
            TiesCheck.IsChecked = value;
            PlatesCheck.IsChecked = value;
            BoltsCheck.IsChecked = value;
            ExistingCheck.IsChecked = value;
        }

        /// <summary>
        /// Returns true as soon as any one of the seven group boxes is ticked.
        /// </summary>
        private bool AnyGroup()
        {
            return ColumnsCheck.IsChecked == true || BeamsCheck.IsChecked == true
                || BracingCheck.IsChecked == true || TiesCheck.IsChecked == true
                || PlatesCheck.IsChecked == true || BoltsCheck.IsChecked == true
                || ExistingCheck.IsChecked == true;
        }
    }
}
