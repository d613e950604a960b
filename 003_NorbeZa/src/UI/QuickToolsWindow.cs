/*
 * Shows a floating tool bar whose buttons each carry an AutoCAD command in their Tag; clicking one
 * sends that command to the active drawing. On load the window moves near the top-right of the
 * screen work area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using NorbeZa.AdvanceSteel;

namespace NorbeZa.UI;

/// <summary>
/// Small tool bar. Each button sends a normal AutoCAD command at the prompt.
/// </summary>
public partial class QuickToolsWindow : Window
{
    public QuickToolsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                // Keeps at least 8 pixels from the edge; a work area 1920 wide and a window 300
                // wide give Left 1596.
                Left = Math.Max(8, wa.Right - Width - 24);
                Top = Math.Max(8, wa.Top + 48);
            }
            catch { /* keep XAML position */ }
        };
    }

    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        // Buttons without a non-blank string Tag do nothing.
        if (sender is not Button { Tag: string cmd } || string.IsNullOrWhiteSpace(cmd))
            return;
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            MessageBox.Show(this, "Open a drawing first, then click the tool again.", "DaldeVex Design",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The trailing space acts as Enter, so the command runs at once; true activates the
        // document first.
        doc.SendStringToExecute(cmd.Trim() + " ", true, false, false);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
