/*
 * Plugin entry that prints the build summary, subscribes to drawing create, activate and destroy
 * events, and keeps the ribbon ensured. Each created or activated drawing that maps to a project
 * gets its folders created and is registered in the session with its metadata synced; a drawing
 * about to close is cleared from the session. An Idle handler re-ensures the ribbon on every idle
 * tick and unhooks itself after the ribbon has been present for enough consecutive ticks. Document
 * events reset that count and re-hook Idle.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.UI;

namespace NorbeZa;

/// <summary>
/// Keeps the DaldeVex ribbon tab present and links each opened or activated drawing to its project
/// folder.
/// </summary>
public sealed class PluginApplication : IExtensionApplication
{
    /// <summary>
    /// Static state shared by all handlers. This flag stops repeated Initialize calls from
    /// resubscribing.
    /// </summary>
    private static bool _initialized;
    private static bool _idleHooked;
    /// <summary>
    /// Counts consecutive idle ticks with the ribbon present. It resets on absence, on an
    /// exception, on document events and in HookIdle.
    /// </summary>
    private static int _presentStreak;
    private const int PresentStreakNeeded = 120;

    public void Initialize()
    {
        try
        {
            if (!_initialized)
            {
                _initialized = true;
                // Removing the handler before adding it keeps it from being attached twice.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -=
                        OnDocumentCreated;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated +=
                        OnDocumentCreated;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -=
                        OnDocumentActivated;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated +=
                        OnDocumentActivated;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -=
                        OnDocumentToBeDestroyed;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed +=
                        OnDocumentToBeDestroyed;
                }

                HookIdle();
                NorbeZa.Diagnostics.ApDiagRecorder.Start();
            }

            // With no active drawing the banner is skipped, but Ensure still runs. Both run on
            // every Initialize call, not only the first.
            var ed0 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            ed0?.WriteMessage($"\n{BuildInfo.SummaryLine}\nRibbon: DaldeVex tab is created by .NET (workspace-independent).\n");
            DaldeVexRibbon.Ensure();
        }
        catch
        {
            // If anything above throws, Idle polling still starts, so the ribbon can be created
            // later. HookIdle does nothing if it is already hooked.
            HookIdle();
        }
    }

    /// <summary>
    /// Errors during unsubscribing are swallowed. Resetting _initialized lets a later Initialize
    /// subscribe again.
    /// </summary>
    public void Terminate()
    {
        try
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -=
                OnDocumentCreated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -=
                OnDocumentActivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -=
                OnDocumentToBeDestroyed;

            if (_idleHooked)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                _idleHooked = false;
            }
        }
        catch
        {
        }

        _initialized = false;
    }

    private static void OnDocumentCreated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
    {
        // HookIdle returns early without resetting when already hooked, so the reset here gives a
        // newly created drawing a fresh count.
        _presentStreak = 0;
        DaldeVexRibbon.Ensure();
        TryPublishActiveProject(e.Document);
        HookIdle();
    }

    private static void OnDocumentActivated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
    {
        // Same sequence as OnDocumentCreated, so switching drawings also restarts the presence
        // count.
        _presentStreak = 0;
        DaldeVexRibbon.Ensure();
        TryPublishActiveProject(e.Document);
        HookIdle();
    }

    private static void OnDocumentToBeDestroyed(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
    {
        NorbeZa.AdvanceSteel.DaldeVexProjectSession.Clear(e.Document);
    }

    private static void TryPublishActiveProject(Autodesk.AutoCAD.ApplicationServices.Document? doc)
    {
        if (doc is null)
            return;
        // Drawings whose file name does not resolve to project paths are skipped, and no session
        // entry is set.
        if (!NorbeZa.AdvanceSteel.DaldeVexProjectPaths.TryFromDwgPath(doc.Database.Filename, out var paths) ||
            paths is null)
            return;
        // Folders are created before the session entry is set and metadata is synced.
        paths.EnsureFolders();
        NorbeZa.AdvanceSteel.DaldeVexProjectSession.Set(doc, paths);
        NorbeZa.AdvanceSteel.DaldeVexProjectMetadataSync.TrySyncDocument(doc);
    }

    private static void HookIdle()
    {
        // Prevents OnIdle from being subscribed twice.
        if (_idleHooked)
            return;
        _idleHooked = true;
        _presentStreak = 0;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    private static void OnIdle(object sender, EventArgs e)
    {
        try
        {
            // Ensure runs on every tick, before presence is checked.
            DaldeVexRibbon.Ensure();
            if (DaldeVexRibbon.IsPresent())
            {
                _presentStreak++;
                // The ribbon must be present for 120 ticks in a row. If it disappears at tick 80,
                // counting restarts from zero.
                if (_presentStreak >= PresentStreakNeeded)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                    _idleHooked = false;
                }
            }
            else
            {
                _presentStreak = 0;
            }
        }
        catch
        {
            // An exception keeps the handler hooked, so it retries on the next idle tick.
            _presentStreak = 0;
        }
    }
}
