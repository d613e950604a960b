using System;
using System.Windows;

namespace NorbeZa.Support;

/// <summary>Keeps WPF tool windows inside the primary work area.</summary>
public static class WpfWindowPlacement
{
    /// <summary>Gap kept between the window and the work-area edges, as the generator windows use.</summary>
    private const double MarginPx = 8;

    /// <summary>
    /// Moves the window back inside <see cref="SystemParameters.WorkArea"/>. A window with no size
    /// yet is measured by its actual size; a window larger than the work area is pinned to its
    /// top-left corner; an unset (NaN) position is treated as off-screen.
    /// </summary>
    public static void EnsureOnScreen(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        Rect wa = SystemParameters.WorkArea;
        double w = Size(window.ActualWidth, window.Width);
        double h = Size(window.ActualHeight, window.Height);

        double left = double.IsNaN(window.Left) ? wa.Left + MarginPx : window.Left;
        double top = double.IsNaN(window.Top) ? wa.Top + MarginPx : window.Top;

        // Right/bottom first, then left/top, so the top-left corner wins when the window is larger
        // than the work area.
        left = Math.Min(left, wa.Right - w - MarginPx);
        top = Math.Min(top, wa.Bottom - h - MarginPx);
        left = Math.Max(left, wa.Left + MarginPx);
        top = Math.Max(top, wa.Top + MarginPx);

        window.Left = left;
        window.Top = top;
    }

    /// <summary>The rendered size when there is one, else the set size, else 0.</summary>
    private static double Size(double actual, double set)
    {
        if (actual > 0)
            return actual;
        return double.IsNaN(set) || set <= 0 ? 0 : set;
    }
}
