/*
 * Opens a WPF window as a modeless AutoCAD window, without a taskbar entry. It tries immediately,
 * and if that fails it tries once more on the next AutoCAD Idle event.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Support;

/// <summary>Shows WPF windows through AutoCAD's host (more reliable than bare <see cref="Window.Show"/>).</summary>
public static class AcadModelessUi
{
    public static void Show(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        window.ShowInTaskbar = false;
        if (TryShowNow(window))
        {
            return;
        }

        // The handler unsubscribes itself before retrying, so it runs at most once; the retry's
        // result is ignored.
        void OnIdle(object? sender, EventArgs e)
        {
            try
            {
                AcadApp.Idle -= OnIdle;
            }
            catch
            {
                // ignore
            }

            TryShowNow(window);
        }

        // If subscribing to Idle throws, a second direct attempt replaces the deferred one.
        try
        {
            AcadApp.Idle += OnIdle;
        }
        catch
        {
            TryShowNow(window);
        }
    }

    /// <summary>
    /// Placement on screen is best-effort. ShowModelessWindow is preferred and plain Window.Show is
    /// the fallback, so this returns false only when both throw.
    /// </summary>
    private static bool TryShowNow(Window window)
    {
        try
        {
            WpfWindowPlacement.EnsureOnScreen(window);
        }
        catch
        {
            // Visual-only; never block opening the tool.
        }

        try
        {
            AcadApp.ShowModelessWindow(window);
            return true;
        }
        catch (System.Exception)
        {
            try
            {
                window.Show();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
