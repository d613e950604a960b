/*
 * Registers AutoCAD commands that open, refresh and drive one shared modeless Model Browser
 * window. The static field holds that window for the session. Opening reuses it while it is still
 * loaded; otherwise a new window is created, stored, shown and brought forward, and its Closed
 * handler clears the field. The sync, apply and reset commands look for ActiveInstance first, then
 * the stored field, and hand their work to that window, reporting to the active editor.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.AdvanceSteel;
using NorbeZa.Support;
using NorbeZa.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands;

/// <summary>
/// AP Model Browser commands. The browser is shown modeless via <see cref="AcadModelessUi"/>.
/// <para>
/// Row click selects that part in the model (Ctrl/Shift multi-select).
/// </para>
/// </summary>
public sealed class AsModelBrowserCommands
{
  /// <summary>
  /// Null when no browser has been opened, after it closes, or after a failed open; shared by every
  /// command in this class.
  /// </summary>
  private static ModelBrowserWindow? _window;

  /// <summary>
  /// Session flag runs the command in application context rather than inside one document's
  /// command.
  /// </summary>
  [CommandMethod("APMODELBROWSER", CommandFlags.Session)]
  [CommandMethod("APASBROWSER", CommandFlags.Session)]
  [CommandMethod("APASMODELBROWSER", CommandFlags.Session)]
  public void OpenModelBrowser()
  {
    ShowBrowser();
  }

  [CommandMethod("APMODELBROWSERSYNC", CommandFlags.Modal)]
  [CommandMethod("APASBROWSERSYNC", CommandFlags.Modal)]
  public void SyncSelectionToBrowser()
  {
    Document? doc = AcApp.DocumentManager.MdiActiveDocument;
    Editor? ed = doc?.Editor;
    if (doc is null || ed is null) return;

    // Prefers the window's own ActiveInstance and falls back to the field kept here.
    ModelBrowserWindow? window = ModelBrowserWindow.ActiveInstance ?? _window;
    if (window is null)
    {
      ed.WriteMessage("\nAPMODELBROWSERSYNC: open AP Model Browser first.\n");
      return;
    }

    try
    {
      // The window stays hidden while the drawing selection is collected; the finally block shows
      // it again on both success and failure.
      window.Hide();
      List<ModelBrowserPart> parts = AsModelBrowserService.CollectFromAcadSelection(doc, false);
      window.MergeSyncedParts(parts);
      ed.WriteMessage(parts.Count > 0
        ? $"\nAPMODELBROWSERSYNC: merged {parts.Count} part(s) into Model Browser.\n"
        : "\nAPMODELBROWSERSYNC: nothing picked (beams/plates only — avoid MTEXT labels).\n");
    }
    catch (Exception ex)
    {
      ed.WriteMessage($"\nAPMODELBROWSERSYNC failed: {ex.Message}\n");
    }
    finally
    {
      // Errors while re-showing are swallowed so they don't mask the sync result already written.
      try
      {
        window.Show();
        window.BringOntoScreen();
        window.Activate();
      }
      catch
      {
        // ignore
      }
    }
  }

  [CommandMethod("APMODELBROWSERAPPLY", CommandFlags.Modal)]
  public void ApplyFromBrowser()
  {
    Editor? ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
    ModelBrowserWindow? window = ModelBrowserWindow.ActiveInstance ?? _window;
    if (window is null)
    {
      ed?.WriteMessage("\nAPMODELBROWSERAPPLY: Model Browser is not open.\n");
      return;
    }

    // The editor may be null here; the window receives it as is.
    window.RunQueuedApply(ed);
  }

  [CommandMethod("APMODELBROWSERRESET", CommandFlags.Modal)]
  public void ResetFromBrowser()
  {
    Editor? ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
    ModelBrowserWindow? window = ModelBrowserWindow.ActiveInstance ?? _window;
    if (window is null)
    {
      ed?.WriteMessage("\nAPMODELBROWSERRESET: Model Browser is not open.\n");
      return;
    }

    window.RunQueuedReset(ed);
  }

  private static void PresentBrowser(ModelBrowserWindow window)
  {
    try
    {
      if (!window.IsVisible)
        window.Show();

      window.ShowInTaskbar = true;
      window.BringOntoScreen();
      window.Activate();
      window.Focus();
      // Switching Topmost on then off lifts the window above others without leaving it pinned on
      // top.
      window.Topmost = true;
      window.Topmost = false;
    }
    catch
    {
      // ignore
    }
  }

  private static void ShowBrowser()
  {
    Document? doc = AcApp.DocumentManager.MdiActiveDocument;
    Editor? ed = doc?.Editor;

    if (doc is null)
    {
      ed?.WriteMessage("\nOpen a drawing first.\n");
      return;
    }

    if (_window is not null)
    {
      try
      {
        // A window that is stored but no longer loaded falls through and is replaced; if the check
        // itself throws, the field is cleared first.
        if (_window.IsLoaded)
        {
          PresentBrowser(_window);
          ed?.WriteMessage("\nAP Model Browser already open — brought on screen.\n");
          return;
        }
      }
      catch
      {
        _window = null;
      }
    }

    ModelBrowserWindow? window = null;

    try
    {
      window = new ModelBrowserWindow();
      window.Closed += (_, _) =>
      {
        // Only clears the field if it still points at this window, so closing an old window can't
        // drop a newer one.
        if (ReferenceEquals(_window, window))
          _window = null;
      };

      _window = window;
      AcadModelessUi.Show(window);
      PresentBrowser(window);

      ed?.WriteMessage(
        "\nDaldeVex Design — Model Browser v0.22.50\n" +
        "Click row(s) to select members in the model (Ctrl/Shift multi-select). Apply Changes writes Naming, profiles, roles, and plan labels.\n" +
        "Clear / ungroup… wipes single, assembly, or preliminary numbers and can reset identical-part groups.\n");
    }
    catch (Exception ex)
    {
      // Reset before closing the half-built window so later commands don't find a broken instance.
      _window = null;
      if (window is not null)
      {
        try
        {
          window.Close();
        }
        catch
        {
          // ignore
        }
      }

      // Appends the inner exception's message, e.g. "X (Y)", when there is one.
      string message = ex.InnerException is not null
        ? $"{ex.Message} ({ex.InnerException.Message})"
        : ex.Message;
      ed?.WriteMessage($"\nAP Model Browser could not open: {message}\n");
    }
  }
}
