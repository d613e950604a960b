/*
 * Opens a modeless L-shape stair window and places stairs either from that window or from stored
 * defaults. GARNEFENL shows the window, reusing an existing one if it is still loaded. When the
 * window raises its create request with accepted input, the input is stored in a static field and
 * GARNEFENLCREATE is queued on the active document. That modal command takes the stored input
 * once, forces the L-shape run kind and passes the input to StairCommands.PlaceStairInModel.
 * GARNEFENLPLACE skips the window and builds input from loaded defaults with fixed turn, heading
 * and handrail choices. Each entry point needs an active drawing and a passing license check.
 */
using System;
using System.Windows;
using NorbeZa.Configuration;
using NorbeZa.Models;
using NorbeZa.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Commands
{
    /// <summary>
    /// L-shape stair UI — modeless stair panel; Create in Model places the pending L-shape stair.
    /// GARNEFENLPLACE places one from defaults, turning left with side-mount handrails.
    /// </summary>
    public sealed class LStairCommands
    {
        /// <summary>
        /// One window is shared across all documents. It is set when shown, and cleared when that
        /// same window closes or when it turns out to be unusable.
        /// </summary>
        private static StairWindow? _ui;
        /// <summary>
        /// Carries the accepted input from the window's Create request to GARNEFENLCREATE. It is
        /// taken once and then cleared.
        /// </summary>
        private static StairInput? _pending;

        [CommandMethod("GARNEFENL", CommandFlags.Session)]
        public void GarneFenL() => Show();

        /// <summary>
        /// Marked Modal, so it runs in the document's command context rather than the application
        /// context of the Session command that opened the window. The window's handler reaches it
        /// through SendStringToExecute instead of placing directly from the event.
        /// </summary>
        [CommandMethod("GARNEFENLCREATE", CommandFlags.Modal)]
        public void GarneFenLCreate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            var lic = DaldeVex.License.LicenseGuard.Check(true);
            if (!lic.Ok)
            {
                ed.WriteMessage("\nDaldeVex license: " + lic.Message + "\n");
                return;
            }
            if (_pending is null)
            {
                ed.WriteMessage("\nGARNEFENLCREATE: nothing pending. Open the L-shape stair and click Create in Model.\n");
                return;
            }
            StairInput input = _pending;
            // The field is cleared before placement, so the same input cannot be placed twice. A
            // second GARNEFENLCREATE without a new Create click reports that nothing is pending.
            _pending = null;
            // RunKind is overwritten here, whatever the window supplied.
            input.RunKind = StairRunKind.LShape;
            StairCommands.PlaceStairInModel(input);
        }

        [CommandMethod("GARNEFENLPLACE", CommandFlags.Modal)]
        public void GarneFenLPlace()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            var lic = DaldeVex.License.LicenseGuard.Check(true);
            if (!lic.Ok)
            {
                ed.WriteMessage("\nDaldeVex license: " + lic.Message + "\n");
                return;
            }
            StairDefaults d = DefaultsLoader.LoadStairDefaults();
            StairInput input = new()
            {
                FloorToFloorHeightMm = d.FloorToFloorHeightMm,
                StairWidthMm = d.StairWidthMm,
                PreferredGoingMm = d.PreferredGoingMm,
                MaximumRiserMm = d.MaximumRiserMm,
                LandingLengthMm = d.LandingLengthMm,
                RegulationPreset = string.IsNullOrWhiteSpace(d.RegulationPreset) ? "Part M" : d.RegulationPreset,
                RunKind = StairRunKind.LShape,
                TurnHand = StairTurnHand.Left,
                RunHeading = StairRunHeading.PlusX,
                HandrailLeft = HandrailMountKind.SideMount,
                HandrailRight = HandrailMountKind.SideMount
            };

            ed.WriteMessage($"\nGARNEFENLPLACE: L-shape stair FFL {input.FloorToFloorHeightMm:0} mm, {input.StairWidthMm:0} wide, {input.RegulationPreset}, turn left, side-mount both sides.\n");
            // The boolean from PlaceScripted chooses between the "complete" and "stopped"
            // messages.
            if (StairCommands.PlaceScripted(input))
                ed.WriteMessage("\nGARNEFENLPLACE complete.\n");
            else
                ed.WriteMessage("\nGARNEFENLPLACE stopped.\n");
        }

        private static void Show()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            var lic = DaldeVex.License.LicenseGuard.Check(true);
            if (!lic.Ok)
            {
                ed.WriteMessage("\nDaldeVex license: " + lic.Message + "\n");
                return;
            }

            // An existing window is only brought forward if it is still loaded. Any exception
            // while checking or showing it is swallowed, and the reference is dropped so that a
            // new window is built below.
            if (_ui is not null)
            {
                try
                {
                    if (_ui.IsLoaded)
                    {
                        if (!_ui.IsVisible)
                            _ui.Show();
                        _ui.Activate();
                        _ui.Focus();
                        ed.WriteMessage("\nL-shape stair already open.\n");
                        return;
                    }
                }
                catch
                {
                }

                _ui = null;
            }

            try
            {
                var window = new StairWindow(StairRunKind.LShape);
                // The handler clears the field only if it still points at this window, so closing
                // an older window cannot wipe a newer window's reference.
                window.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_ui, window))
                        _ui = null;
                };
                window.RequestCreateInModel += (_, _) =>
                {
                    // Without accepted input the request is ignored and the window stays as it is.
                    if (window.AcceptedInput is null)
                        return;
                    try
                    {
                        // The window is hidden, not closed, so _ui still refers to it and the next
                        // GARNEFENL can show it again. A failure to hide is ignored.
                        window.Hide();
                    }
                    catch
                    {
                    }
                    // Stored before the command is queued, so GARNEFENLCREATE finds it. The
                    // trailing space in the command string acts as Enter.
                    _pending = window.AcceptedInput;
                    // If no document is active at this moment, nothing is queued and the input
                    // stays pending until the next GARNEFENLCREATE.
                    Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("GARNEFENLCREATE ", true, false, false);
                };
                _ui = window;
                Application.ShowModelessWindow(window);
                ed.WriteMessage("\n" + BuildInfo.SummaryLine + "\nL-shape stair opened — Test, then Create in Model.\n");
            }
            catch (Exception ex)
            {
                // Cleared on failure so that the next GARNEFENL builds a fresh window instead of
                // reusing a half-built one.
                _ui = null;
                ed.WriteMessage("\nGARNEFENL could not open: " + ex.Message + "\n");
            }
        }
    }
}
