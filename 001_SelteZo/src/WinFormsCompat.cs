#if NETFRAMEWORK
// .NET 8 Windows Forms members that .NET Framework 4.8 (and Mono) lack, supplied for the net48 build only.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

internal static class WinFormsCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>.NET Framework takes its DPI mode from app.config, so this changes nothing and says so.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>Kept with the box; .NET Framework draws no placeholder.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
            }
        }
    }
}
#endif
