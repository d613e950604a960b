/*
 * Provides the AutoCAD commands that build a mezzanine steel frame from a grid job and keep the
 * most recent run editable. APMEZZ3D loads a LISP dialog. APMEZZ3DPLACE reads the JSON job at
 * JobFilePath, asks for a plan rotation and passes the job to PlaceCore. PlaceCore validates the
 * grid and heights, erases the stored previous run when ReplaceLast is set, creates the frame and
 * grid text, then saves the created handles and the job through MezzLastRunStore. APMEZZ3DUPDATE
 * and APMEZZ3DLIVE read that stored state back, so PlaceCore must have succeeded at least once in
 * the drawing before either one can do anything.
 */
using System;
using System.IO;
using System.Text.Json;
using NorbeZa.AdvanceSteel;
using NorbeZa.Support;
using NorbeZa.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace NorbeZa.Mezz3D;

public sealed class Mezz3DCommands
{

    /// <summary>
    /// Fixed, machine-specific path that APMEZZ3D passes to LispCommandBridge.LoadThenCall.
    /// </summary>
    public const string Mezz3dLispPath =
        @"D:\Projects\Machine information\lisp\as_mezz3d\AP_MEZZ3D.lsp";

    /// <summary>Loads the mezz LISP file and opens its dialog.</summary>
    [CommandMethod("APMEZZ3D", CommandFlags.Session)]
    public void OpenCreateDialog()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // A Session command can run with no drawing open, so it returns quietly when there is no
        // active document.
        if (doc is null)
            return;

        // Passes the LISP file, the dialog and run-command function names, and the text to show if
        // the dialog is unavailable; what gets loaded and when is decided by LispCommandBridge.
        LispCommandBridge.LoadThenCall(
            doc,
            Mezz3dLispPath,
            "APM3:dialog",
            "APM3:run-command",
            "APMEZZ3D: LISP dialog not loaded. Type APSRELOAD, then APMEZZ3D again.");
    }

    /// <summary>Job file path: session …\calculation\APMEZZ3D_job.json, or the temp folder when no session is open.</summary>
    public static string JobFilePath
    {
        get
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With a project session the job sits in that session's calculation folder, otherwise
            // in the user temp folder under the same name, so a job written without a session is
            // not found once a session is open.
            if (doc is not null && NorbeZa.AdvanceSteel.DaldeVexProjectSession.TryGet(doc, out var paths))
                return Path.Combine(paths.CalculationFolder, "APMEZZ3D_job.json");

            return Path.Combine(Path.GetTempPath(), "APMEZZ3D_job.json");
        }
    }

    /// <summary>
    /// Read APMEZZ3D_job.json and place the frame.
    /// From the AutoCAD command line: APMEZZ3DPLACE.
    /// </summary>
    [CommandMethod("APMEZZ3DPLACE", CommandFlags.Modal)]
    public void PlaceFromJob()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc?.Editor;
        if (doc is null || ed is null)
            return;

        var jsonPath = JobFilePath;
        // Stops before any prompt when no job exists at the path that was resolved for the current
        // document.
        if (!File.Exists(jsonPath))
        {
            ed.WriteMessage($"\nAPMEZZ3DPLACE: job file not found:\n  {jsonPath}\nRun APMEZZ3D first.\n");
            return;
        }

        MezzGridInput? input;
        try
        {
            var json = File.ReadAllText(jsonPath);
            // Lenient options accept any property casing, // comments and trailing commas; I/O and
            // malformed-JSON exceptions are caught below, and a literal null job reaches the null
            // check after the try.
            input = JsonSerializer.Deserialize<MezzGridInput>(json, JsonOptions());
        }
        catch (Exception ex)
        {
            ed.WriteMessage($"\nAPMEZZ3DPLACE: could not read job JSON: {ex.Message}\n");
            return;
        }

        if (input is null)
        {
            ed.WriteMessage("\nAPMEZZ3DPLACE: empty job.\n");
            return;
        }

        // The wall start at Z=0 is the base point for the rubber-band line and the origin for the
        // rotation delta.
        var wallStart = new Point3d(input.WallX1, input.WallY1, 0);
        var rotOpts = new PromptPointOptions("\nSpecify rotation direction [or Enter for 0°]: ")
        {
            AllowNone = true,
            UseBasePoint = true,
            BasePoint = wallStart,
            UseDashedLine = true
        };
        // AllowNone lets Enter return PromptStatus.None, which means 0°; Escape or any other
        // status cancels the whole command.
        var rotRes = ed.GetPoint(rotOpts);
        if (rotRes.Status == PromptStatus.OK)
        {
            // GetPoint returns UCS coordinates, while the wall start comes straight from the job,
            // so the pick is converted to world before taking the delta; the angle itself comes
            // from MezzPlanRotation.DegreesFromDelta.
            var rotPt = rotRes.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var dx = rotPt.X - wallStart.X;
            var dy = rotPt.Y - wallStart.Y;
            input.PlanRotationDeg = MezzPlanRotation.DegreesFromDelta(dx, dy);
        }
        else if (rotRes.Status == PromptStatus.None)
        {
            input.PlanRotationDeg = 0;
        }
        else
            { ed.WriteMessage("\nAPMEZZ3D cancelled — no rotation direction.\n"); return; }

        // openLive true opens the Live window after a successful placement.
        PlaceCore(doc, ed, input, true);
    }

    /// <summary>
    /// Rebuild the <b>last</b> APMEZZ3D frame only — erases the previous tagged run, then places
    /// the same frame with new options. Used by the Mezz 3D Live window.
    /// </summary>
    [CommandMethod("APMEZZ3DUPDATE", CommandFlags.Modal)]
    public void UpdateLive()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc?.Editor;
        if (doc is null || ed is null)
            return;

        // Unapplied settings in an open Live window take priority; without a window the job stored
        // by the last successful placement is used.
        MezzGridInput? input = MezzLiveWindow.ActiveInstance?.BuildPending()
            ?? MezzLastRunStore.LoadJob(doc);
        if (input is null)
        {
            MezzLiveWindow.ActiveInstance?.SetBusy(false, "No last mezz in this drawing. Run APMEZZ3D first.");
            ed.WriteMessage("\nAPMEZZ3DUPDATE: no last mezz job in this drawing. Run APMEZZ3D first.\n");
            return;
        }

        // Forced on so PlaceCore erases the stored previous run before placing and this command
        // never stacks a second frame.
        input.ReplaceLast = true;
        MezzLiveWindow.ActiveInstance?.SetBusy(true, "Updating model…");

        try
        {
            // openLive false keeps the already-open window from being shown again; the calculation
            // is rebuilt only to format the status text.
            bool ok = PlaceCore(doc, ed, input, openLive: false);
            var calc = MezzGridCalculator.Build(input);
            string status = ok
                ? MezzGridCalculator.FormatLiveUpdated(input, calc)
                : "Update refused — see the command line.";
            MezzLiveWindow.ActiveInstance?.SetBusy(false, status);
        }
        catch (Exception ex)
        {
            MezzLiveWindow.ActiveInstance?.SetBusy(false, "Update failed: " + ex.Message);
            ed.WriteMessage($"\nAPMEZZ3DUPDATE failed: {ex.Message}\n");
        }
    }

    /// <summary>Open the Mezz 3D Live window linked to the model's last MEZZ3D frame.</summary>
    [CommandMethod("APMEZZ3DLIVE", CommandFlags.Session)]
    public void OpenLive()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc?.Editor;
        if (doc is null || ed is null)
            return;

        // The Live window opens only for a drawing that holds a stored job from an earlier
        // placement.
        var input = MezzLastRunStore.LoadJob(doc);
        if (input is null)
        {
            ed.WriteMessage(
                "\nAPMEZZ3DLIVE: place a mezz first (APMEZZ3D), then this window stays linked.\n");
            return;
        }

        MezzLiveWindow.ShowFor(input);
        ed.WriteMessage("\nMezz 3D Live open — toggle options to update the last mezz in this drawing.\n");
    }

    /// <returns>True when the frame was created (errors go to the command line).</returns>
    private static bool PlaceCore(
        Document doc,
        Editor ed,
        MezzGridInput input,
        bool openLive)
    {
        // Both checks run before anything is written to the drawing; for example, a base of 0 mm
        // and a TOS of 0 mm is refused because TOS must be strictly higher.
        var calc = MezzGridCalculator.Build(input);
        MezzHeightStack h = MezzHeightStack.Resolve(input);
        if (calc.Members.Count == 0)
        {
            ed.WriteMessage("\nAPMEZZ3D: " + calc.Message + "\n");
            return false;
        }

        if (h.PrimaryTosMm <= h.BaseZMm)
        {
            ed.WriteMessage(
                $"\nAPMEZZ3D: Top of steel ({h.PrimaryTosMm:0} mm) must be above column base " +
                $"({h.BaseZMm:0} mm).\n");
            return false;
        }

        // The summary is printed before any erase or creation, so it still appears when a later
        // step fails.
        ed.WriteMessage(
            $"\nAPMEZZ3D placing Advance Steel frame…" +
            $"\n  Heights: columns {h.BaseZMm:0} → TOS {h.PrimaryTosMm:0} mm  |  FFL (P6 top) {h.FflMm:0} mm" +
            $"\n  Stack: timber {h.TimberThicknessMm:0} + gap {h.FloorBoardGapMm:0} = TOS FFL−{h.BeamSetDownMm:0}\n  Deck DK-CHIP-P6 Unilin Standard P6 2400x600x38mm\n  Grid {calc.GridLenMm:0} x {calc.GridWidMm:0} mm" +
            $"\n  Primary bay {calc.BayXMm:0}  Secondary bay {calc.BayYMm:0}\n  Plan rotation {MezzPlanRotation.NormalizeDeg(input.PlanRotationDeg):0.##}° about first wall corner" +
            $"\n  Column load {calc.InternalColumnLoadKn:0.00} kN  |  {calc.Message}\n");

        if (input.ReplaceLast)
        {
            try
            {
                // Erasing comes before creation; if it throws, the method returns false rather
                // than placing a new frame over the old one.
                var erase = MezzLastRunStore.EraseStored(doc);
                if (erase.Objects > 0)
                {
                    ed.WriteMessage(
                        $"\n  Replace last: erased {erase.Objects} object(s) from the previous APMEZZ3D run" +
                        $" ({erase.Welds} weld(s)).\n");
                }
                else
                {
                    ed.WriteMessage(
                        "\n  Replace last: no previous APMEZZ3D run stored in this drawing.\n");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage(
                    $"\n  Replace last failed ({ex.GetType().Name}: {ex.Message}) — not placing on top of the old frame.\n");
                return false;
            }
        }

        // The capture starts before the creator and the text placer run so it records every handle
        // they add. Setting it to null after Finish means the finally block disposes it only when
        // Finish was never reached.
        CadCreatedHandleCapture? handleCapture = null;
        try
        {
            handleCapture = new CadCreatedHandleCapture(doc);
            var result = MezzFrameCreator.Create(input, calc);
            var textHandles = new System.Collections.Generic.List<string>();
            int labelCount = MezzGridTextPlacer.Place(doc, input, calc, textHandles);

            var createdHandles = handleCapture.Finish();
            handleCapture = null;

            // Merges the creator's handles, the text handles and the captured handles, skipping
            // blanks and ignoring case, so "1A2F" and "1a2f" are stored once.
            var all = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var handle in result.EntityHandles)
            {
                if (!string.IsNullOrWhiteSpace(handle))
                    all.Add(handle);
            }

            foreach (var handle in textHandles)
            {
                if (!string.IsNullOrWhiteSpace(handle))
                    all.Add(handle);
            }

            foreach (var handle in createdHandles)
            {
                if (!string.IsNullOrWhiteSpace(handle))
                    all.Add(handle);
            }

            var allList = System.Linq.Enumerable.ToList(all);
            // The handle list and the job saved here are what the next replace erases and what
            // APMEZZ3DUPDATE and APMEZZ3DLIVE load.
            MezzLastRunStore.Save(doc, allList);
            MezzLastRunStore.SaveJob(doc, input);

            // An empty handle list is reported as a warning, because a later replace would then
            // have nothing stored to erase.
            ed.WriteMessage(
                $"\nAPMEZZ3D complete (0.22.50):" +
                $"\n  Columns {result.Columns}  ({result.ColumnProfile})" +
                $"\n  Primaries {result.Primaries}  ({result.PrimaryProfile})" +
                $"\n  Secondaries {result.Secondaries}  ({result.SecondaryProfile})" +
                $"\n  Purlin cleats {result.Cleats}  (KSB PC…W3B, bolted to primary web; sysline on the beam, Sigma cut 30 mm from the hole)" +
                $"\n  Tie rods {result.TieRods}  (KSP TR 12 mm Kingspan UK library, every other bay through lower hole; holes {result.MidSpanHoles})" +
                $"\n  Base plates {result.BasePlates}  (joints {result.BaseJoints} — 6 mm closed shop fillet; sysline through plate, solid cut)" +
                $"\n  Top caps {result.TopCaps}  (joints {result.CapJoints} — sysline to TOS, SHS cut at cap, M16 SET, 6 mm fillet)" +
                $"\n  Half packers {result.Packers}  (under the shallower beam when splice depths differ)" +
                $"\n  Decking {result.Decking}  (DK-CHIP-P6 on Mezz Decking, role Timber)" +
                (labelCount > 0
                    ? $"\n  Grid notes {labelCount} MTEXT on AP-Mezz-Text (load / spans @ Z=0, same as APGRID)"
                    : "") +
                (input.ReplaceLast
                    ? $"\n  Replace last: new members are unnumbered — run APASNUMBER3D before Material List / Designer."
                    : $"\n  Previous mezzes kept (tick Replace last to overwrite only the last run)") +
                (allList.Count > 0
                    ? $"\n  Mezz Live: stored {allList.Count} object(s) for this run."
                    : $"\n  Mezz Live: warning — no new handles captured; live replace may not erase this run.") +
                $"\n");

            // Member errors do not change the true result; only the count and the first message
            // are shown.
            if (result.Errors.Count > 0)
            {
                ed.WriteMessage($"\n  {result.Errors.Count} member error(s) — first:\n  {result.Errors[0]}\n");
                if (result.Secondaries == 0)
                {
                    ed.WriteMessage(
                        "\n  Tip: secondaries need Advance Steel type 'Usr Kingspan SBS - Sigma Sections' " +
                        "/ 'KSB KS…' (not the UI RunName). Fully quit AS and reload if banner ≠ 0.20.15.\n");
                }
            }

            // If the Live window fails to open it is only reported, and the frame still counts as
            // placed.
            if (openLive)
            {
                try
                {
                    MezzLiveWindow.ShowFor(input);
                    ed.WriteMessage(
                        "\nMezz 3D Live is open — change FFL, spans, ticks or size to update this mezz.\n");
                }
                catch (Exception liveEx)
                {
                    ed.WriteMessage(
                        $"\nMezz 3D Live did not open ({liveEx.GetType().Name}: {liveEx.Message}). Type APMEZZ3DLIVE.\n");
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception during creation or storage returns false; the caller's status text
            // then says the update was refused.
            ed.WriteMessage("\nAPMEZZ3D failed: " + ex.Message + "\n");
            return false;
        }
        finally
        {
            // Disposal errors are swallowed so cleanup cannot replace the result or the reported
            // exception.
            try { handleCapture?.Dispose(); }
            catch { /* best-effort uninstall */ }
        }
    }

    /// <summary>
    /// Builds a new options instance on each call; the settings match the hand-editable job file.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() =>
        new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
}
