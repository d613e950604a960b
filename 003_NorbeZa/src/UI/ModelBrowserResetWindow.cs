/*
 * A dialog for choosing which Advance Steel reset actions to run and over which parts. The actions
 * are delete and ungroup options, and the scope is the selected rows, the visible rows or the
 * entire model. The caller passes three part counts into the constructor. Those counts label the
 * scope radio buttons and drive a hint showing how many parts the checked scope covers. On Apply,
 * the options are read from the check boxes and must include at least one action and a nonzero
 * part count. They then need a Yes in a warning prompt, and only then are they stored in Result
 * with DialogResult true. Cancel sets DialogResult false and leaves Result unassigned.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.UI
{
    public partial class ModelBrowserResetWindow : Window
    {
        /// <summary>
        /// These counts are fixed at construction and are not recomputed while the dialog is open.
        /// </summary>
        private readonly int _selectedCount;
        private readonly int _visibleCount;
        private readonly int _modelCount;

        public ModelBrowserResetOptions Result { get; private set; }

        public ModelBrowserResetWindow(Window owner, int selectedCount, int visibleCount, int modelCount)
        {
            Owner = owner;
            InitializeComponent();
            _selectedCount = selectedCount;
            _visibleCount = visibleCount;
            _modelCount = modelCount;

            // With no selection, this radio button is disabled, so the default below becomes
            // Entire model; for example, selectedCount 0 checks ScopeAll.
            ScopeSelected.IsEnabled = selectedCount > 0;
            ScopeSelected.Content = selectedCount > 0
                ? $"Selected rows ({selectedCount} part(s))"
                : "Selected rows (none selected)";
            ScopeVisible.Content = $"Visible / filtered rows ({visibleCount} part(s))";
            ScopeAll.Content = $"Entire model ({modelCount} part(s))";

            if (selectedCount > 0) ScopeSelected.IsChecked = true;
            else ScopeAll.IsChecked = true;

            // The default scope is checked before the Checked handlers are attached, so that
            // change does not raise them and the hint must be filled in here once.
            UpdateCountHint();
            ScopeSelected.Checked += (_, _) => UpdateCountHint();
            ScopeVisible.Checked += (_, _) => UpdateCountHint();
            ScopeAll.Checked += (_, _) => UpdateCountHint();
        }

        private void UpdateCountHint()
        {
            int n = CurrentPartCount();
            CountText.Text = n == 0
                ? "Nothing in this scope — pick another, or select rows in the grid."
                : $"Will affect {n} Advance Steel part(s).";
        }

        private int CurrentPartCount()
        {
            // The checks run in the same order as in ReadOptions; if no radio button is checked,
            // this falls through to the model count.
            if (ScopeSelected.IsChecked == true) return _selectedCount;
            if (ScopeVisible.IsChecked == true) return _visibleCount;
            return _modelCount;
        }

        private void OnFreshStartClick(object sender, RoutedEventArgs e)
        {
            // Ticks every action and switches to Entire model; the Checked handler on ScopeAll
            // then refreshes the count hint.
            DeleteSingleCheck.IsChecked = true;
            DeleteAssemblyCheck.IsChecked = true;
            DeletePrelimCheck.IsChecked = true;
            UngroupPartsCheck.IsChecked = true;
            UngroupAsmCheck.IsChecked = true;
            ScopeAll.IsChecked = true;
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            var opts = ReadOptions();
            if (!opts.AnyAction)
            {
                MessageBox.Show(this, "Tick at least one delete or ungroup option.", Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This runs after the action check, so a user with no actions ticked sees only the
            // first message; a filter that leaves no visible rows is blocked here.
            int n = CurrentPartCount();
            if (n <= 0)
            {
                MessageBox.Show(this, "No parts in that scope. Select rows, change the filter, or choose Entire model.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // MessageBoxResult.No is the default button, so pressing Enter cancels instead of
            // applying.
            var confirm = MessageBox.Show(
                this,
                opts.ConfirmSummary(n) +
                "\n\nMarks become Not defined in Advance Steel. This is not undone except by numbering again (AS Number 3D).\n\nContinue?",
                Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes)
                return;

            // Result is assigned only after a Yes, so callers should read it only when ShowDialog
            // returns true.
            Result = opts;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private ModelBrowserResetOptions ReadOptions()
        {
            var o = new ModelBrowserResetOptions
            {
                DeleteSingle = DeleteSingleCheck.IsChecked == true,
                DeleteAssembly = DeleteAssemblyCheck.IsChecked == true,
                DeletePreliminary = DeletePrelimCheck.IsChecked == true,
                UngroupParts = UngroupPartsCheck.IsChecked == true,
                UngroupAssemblies = UngroupAsmCheck.IsChecked == true,
            };

            // If no scope radio button is checked, the scope becomes EntireModel, matching the
            // count used in CurrentPartCount.
            if (ScopeSelected.IsChecked == true)
                o.Scope = ModelBrowserResetScope.SelectedRows;
            else if (ScopeVisible.IsChecked == true)
                o.Scope = ModelBrowserResetScope.VisibleRows;
            else
                o.Scope = ModelBrowserResetScope.EntireModel;

            return o;
        }
    }
}
