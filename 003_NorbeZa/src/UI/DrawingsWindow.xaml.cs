/*
 * Builds a modal chooser of drawing processes. The constructor splits the catalog's options by
 * kind into two panels of radio buttons. Checking a button stores its option and rewrites the
 * detail text. Create closes with a true result only once an option is stored, and the caller then
 * reads Selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.Calculations;

namespace NorbeZa.UI
{
    public partial class DrawingsWindow : Window
    {
        private readonly DrawingProcessCatalog _catalog;
        private DrawingProcessOption _selected;

        public DrawingProcessOption Selected { get { return _selected; } }

        public DrawingsWindow(DrawingProcessCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            _catalog = catalog;
            InitializeComponent();

            Fill(GaList, DrawingProcessKind.Ga);
            Fill(FabList, DrawingProcessKind.Fab);

            // Checking the first button fires its Checked handler, so Selected and the detail text
            // are filled before the user acts. If the Ga panel is empty, nothing is preselected
            // and Create does nothing until the user picks an option.
            if (GaList.Children.Count > 0)
            {
                var first = GaList.Children[0] as RadioButton;
                if (first != null) first.IsChecked = true;
            }
        }

        private void Fill(StackPanel panel, DrawingProcessKind kind)
        {
            foreach (var option in _catalog.Options)
            {
                if (option.Kind != kind) continue;
                var box = new RadioButton();
                box.Content = option.Title;
                box.Tag = option;
                box.Margin = new Thickness(0, 4, 0, 0);
                // One group name across both panels makes every button exclusive with all the
                // others, so only one option is chosen in total rather than one per panel.
                box.GroupName = "DrawingChoice";
                // Each foreach iteration gets its own option variable, so every button's handler
                // reports the option it was built for.
                box.Checked += (_, _) => Show(option);
                panel.Children.Add(box);
            }
        }

        private void Show(DrawingProcessOption option)
        {
            _selected = option;
            string need = option.NeedsSelection
                ? " Select the cameras in the model before you press Create drawings."
                : "";
            string where = string.IsNullOrWhiteSpace(option.OutputFolder)
                ? ""
                : " Plot the PDFs into the project folder " + option.OutputFolder + ".";
            DetailText.Text = option.Detail + need + where;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // Without a stored option the dialog stays open and no result is set.
            if (_selected == null) return;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
