/*
 * Provides three AutoCAD commands for a U-shape stair: one opens a modeless StairWindow, one
 * places a stair from the window's accepted input, and one places a stair straight from loaded
 * defaults. The window and the placing command are linked through two static fields: clicking
 * Create in Model stores the accepted input in _pending and queues GARNEFENUCREATE, which takes
 * that input once and clears it. Each command checks for an active document and a valid license
 * before doing anything else.
 */
using System;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DaldeVex.License;
using NorbeZa.Configuration;
using NorbeZa.Models;
using NorbeZa.UI;

namespace NorbeZa.Commands;

public sealed class UStairCommands
{
    /// <summary>
    /// Static, so one window is shared across documents; it is cleared when the window closes or
    /// fails to open.
    /// </summary>
    static StairWindow? _ui;
    /// <summary>
    /// Holds input between the window's Create click and the queued GARNEFENUCREATE run; null when
    /// nothing is waiting.
    /// </summary>
    static StairInput? _pending;

    [CommandMethod("GARNEFENU", CommandFlags.Session)]
    public void GarneFenU() => Show();

    [CommandMethod("GARNEFENUCREATE")]
    public void GarneFenUCreate()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        LicenseStatus lic = LicenseGuard.Check(true);
        if (!lic.Ok) { ed.WriteMessage("\nDaldeVex license: " + lic.Message + "\n"); return; }
        if (_pending == null) { ed.WriteMessage("\nGARNEFENUCREATE: nothing pending. Open the U-shape stair and click Create in Model.\n"); return; }
        StairInput input = _pending;
        // Cleared before placing, so a repeated GARNEFENUCREATE or a failure during placement
        // cannot reuse the same input.
        _pending = null;
        // The run kind is set here whatever the window supplied.
        input.RunKind = StairRunKind.UShape;
        StairCommands.PlaceStairInModel(input);
    }

    [CommandMethod("GARNEFENUPLACE")]
    public void GarneFenUPlace()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        LicenseStatus lic = LicenseGuard.Check(true);
        if (!lic.Ok) { ed.WriteMessage("\nDaldeVex license: " + lic.Message + "\n"); return; }
        StairDefaults d = DefaultsLoader.LoadStairDefaults();
        StairInput input = new StairInput
        {
            FloorToFloorHeightMm = d.FloorToFloorHeightMm,
            StairWidthMm = d.StairWidthMm,
            PreferredGoingMm = d.PreferredGoingMm,
            MaximumRiserMm = d.MaximumRiserMm,
            LandingLengthMm = d.LandingLengthMm,
            RegulationPreset = string.IsNullOrWhiteSpace(d.RegulationPreset) ? "Part M" : d.RegulationPreset,
            RunKind = StairRunKind.UShape,
            TurnHand = StairTurnHand.Left,
            RunHeading = StairRunHeading.PlusX,
            HandrailLeft = HandrailMountKind.SideMount,
            HandrailRight = HandrailMountKind.SideMount,
        };
        ed.WriteMessage($"\nGARNEFENUPLACE: U-shape stair FFL {input.FloorToFloorHeightMm:0} mm, {input.StairWidthMm:0} wide, {input.RegulationPreset}, turn left, side-mount both sides.\n");
        if (StairCommands.PlaceScripted(input))
            ed.WriteMessage("\nGARNEFENUPLACE complete.\n");
        else
            ed.WriteMessage("\nGARNEFENUPLACE stopped.\n");
    }

    static void Show()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        LicenseStatus lic = LicenseGuard.Check(true);
        if (!lic.Ok) { ed.WriteMessage("\nDaldeVex license: " + lic.Message + "\n"); return; }
        // A window that is still loaded is only shown and brought forward; if any of these calls
        // throw, the old reference is dropped and a new window is built.
        if (_ui != null)
        {
            try
            {
                if (_ui.IsLoaded)
                {
                    if (!_ui.IsVisible) _ui.Show();
                    _ui.Activate();
                    _ui.Focus();
                    ed.WriteMessage("\nU-shape stair already open.\n");
                    return;
                }
            }
            catch { }
            _ui = null;
        }
        try
        {
            StairWindow window = new StairWindow(StairRunKind.UShape);
            // The identity check stops an older window that closes after a newer one opened from
            // clearing the newer reference.
            window.Closed += (_, _) => { if (ReferenceEquals(_ui, window)) _ui = null; };
            window.RequestCreateInModel += (_, _) =>
            {
                if (window.AcceptedInput == null) return;
                // Hidden, not closed, so _ui stays set and the next GARNEFENU shows this same
                // window again.
                try { window.Hide(); } catch { }
                _pending = window.AcceptedInput;
                // The input is stored before the command is queued, since GARNEFENUCREATE reads
                // _pending when it runs; the trailing space submits the command name.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                    "GARNEFENUCREATE ", true, false, false);
            };
            _ui = window;
            Application.ShowModelessWindow(window);
            ed.WriteMessage("\n" + BuildInfo.SummaryLine + "\nU-shape stair opened — Test, then Create in Model.\n");
        }
        catch (Exception ex)
        {
            _ui = null;
            ed.WriteMessage("\nGARNEFENU could not open: " + ex.Message + "\n");
        }
    }
}
