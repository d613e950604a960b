// Stand-in for the AutoCAD .NET API (Autodesk.Windows ribbon), written from the plug-in's calls: ribbon tabs, panels and buttons as plain data.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    /// <summary>The ribbon of the application window. Null without a window (the headless host); the host may set one.</summary>
    public static class ComponentManager
    {
        public static RibbonControl? Ribbon { get; set; }
        public static event EventHandler<RibbonItemEventArgs>? ItemInitialized;
        public static void RaiseItemInitialized(RibbonItem item) => ItemInitialized?.Invoke(null, new RibbonItemEventArgs(item));
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
    }

    public class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsVisible { get; set; } = true;
        public ObservableCollection<RibbonPanel> Panels { get; } = new();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonItem> Items { get; } = new();
    }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public string Description { get; set; } = "";
        public object? Tag { get; set; }
        public object? ToolTip { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowText { get; set; } = true;
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ICommand? CommandHandler { get; set; }
        public object? CommandParameter { get; set; }
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
    }

    public class RibbonToolTip
    {
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public string Command { get; set; } = "";
        public object? ExpandedContent { get; set; }
        public bool IsHelpEnabled { get; set; }
    }
}
