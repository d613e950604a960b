using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.AdvanceSteel;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Diagnostics;
using NorbeZa.Models;
using NorbeZa.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Math = System.Math;

namespace NorbeZa.Commands;

/// <summary>
/// Commands are instance methods, but all shared state and the build itself are static. A pending
/// input, an open panel or a placement in progress therefore belongs to the whole session, not to
/// the drawing that was active when it was set.
/// </summary>
public sealed class StairCommands
{
    /// <summary>Modeless panel owned by the command session (pan/zoom while editing).</summary>
    private static UI.StairWindow? _modelessUi;

    /// <summary>Set by the modeless UI; consumed by GARNEFENCREATE.</summary>
    private static Models.StairInput? _pendingInput;

    /// <summary>True while CreateStairInModel is prompting / building; UI stays hidden until done.</summary>
    private static bool _placementInProgress;

    /// <summary>Ends by running <see cref="Application.ShowModelessWindow"/> — non-modal like a palette.</summary>
    [CommandMethod("GARNEFEN", CommandFlags.Session)]
    public void GarneFen() => ShowModelessStairUi();

    /// <summary>Alias for batch scripts that still type APPSTAIR.</summary>
    [CommandMethod("APPSTAIR", CommandFlags.Session)]
    public void AppStairAlias() => ShowModelessStairUi();

    /// <summary>
    /// Modal, so this runs as a normal document command: the point and direction prompts and the
    /// model edits inside CreateStairInModel happen within this command. It is the command that the
    /// panel's Create in Model handler queues with SendStringToExecute.
    /// </summary>
    [CommandMethod("GARNEFENCREATE", CommandFlags.Modal)]
    public void GarneFenCreate()
    {
        // With no active document the command returns before touching _pendingInput, so an input
        // set by the panel stays pending for the next GARNEFENCREATE.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        var ed = doc.Editor;
        // A license refusal also returns before the input is taken. Once the license is sorted
        // out, running GARNEFENCREATE again can still build the input the panel handed over.
        if (!EnsureLicensed(ed))
        {
            return;
        }

        // Null here means either that the panel never accepted an input or that an earlier
        // GARNEFENCREATE already took it, because the value is cleared as soon as it is read.
        if (_pendingInput == null)
        {
            ed.WriteMessage(
                "\nGARNEFENCREATE: nothing pending. Open the Stair Generator and click Create in Model.\n");
            return;
        }

        // The pending input is cleared before the build. A refused, cancelled or failed run
        // therefore needs Create in Model again, and a repeated GARNEFENCREATE cannot replay the
        // same input.
        var input = _pendingInput;
        _pendingInput = null;
        // reuse is null, so CreateStairInModel prompts for the start point and uphill direction
        // and hides the panel while it does. openLive is true, so Stair Live opens once the run
        // has been stored.
        CreateStairInModel(input, reuse: null, replaceLast: false, openLive: true);
    }

    /// <summary>
    /// Smoke test: straight stair from the stair defaults, top-mount both sides, pick insert.
    /// </summary>
    [CommandMethod("GARNEFENPLACE", CommandFlags.Modal)]
    public void GarneFenPlace()
    {
        // Same early exits as GARNEFENCREATE: no active document returns silently, and an
        // unlicensed session prints the license message and stops.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        var ed = doc.Editor;
        if (!EnsureLicensed(ed))
        {
            return;
        }

        // Builds a fixed straight stair heading +X with top-mount rails on both sides. Only the
        // dimensions come from the stair defaults. The regulation preset is the one value with a
        // fallback: a blank or whitespace preset becomes the "Part M" key, so the regulation
        // lookup in CreateStairInModel always gets a name.
        var sd = DefaultsLoader.LoadStairDefaults();
        var input = new StairInput
        {
            FloorToFloorHeightMm = sd.FloorToFloorHeightMm,
            StairWidthMm = sd.StairWidthMm,
            PreferredGoingMm = sd.PreferredGoingMm,
            MaximumRiserMm = sd.MaximumRiserMm,
            LandingLengthMm = sd.LandingLengthMm,
            RegulationPreset = string.IsNullOrWhiteSpace(sd.RegulationPreset) ? "Part M" : sd.RegulationPreset,
            RunKind = StairRunKind.Straight,
            RunHeading = StairRunHeading.PlusX,
            HandrailLeft = HandrailMountKind.TopMount,
            HandrailRight = HandrailMountKind.TopMount
        };

        // The "0" format drops decimals, so an FFL of 2750.4 is printed as 2750 and a width of
        // 899.6 as 900. The printed values are rounded; the input keeps full precision.
        ed.WriteMessage(
            $"\nGARNEFENPLACE: straight stair FFL {input.FloorToFloorHeightMm:0} mm, " +
            $"{input.StairWidthMm:0} wide, {input.RegulationPreset}, top-mount both sides.\n");
        // PlaceScripted passes openLive false, so the Live window is not opened. The run still
        // prompts for the point and direction, checks regulations, and stores handles and the job
        // like any other run, so a later GARNEFENUPDATE acts on this stair.
        if (PlaceScripted(input))
        {
            ed.WriteMessage("\nGARNEFENPLACE complete.\n");
        }
        else
        {
            ed.WriteMessage("\nGARNEFENPLACE stopped.\n");
        }
    }

    /// <summary>
    /// Update in place: erases the objects of the last stair run and re-places the last stair
    /// (pending Live input or stored job, same insertion point) so a tweak doesn't leave a duplicate.
    /// </summary>
    [CommandMethod("GARNEFENUPDATE", CommandFlags.Modal)]
    public void GarneFenUpdate()
    {
        // Every exit calls SetBusy(false, …) on the open Live window, if there is one, so the
        // window is not left marked busy whichever way the command ends.
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            StairLiveWindow.ActiveInstance?.SetBusy(false, null);
            return;
        }

        Editor ed = doc.Editor;
        if (!EnsureLicensed(ed))
        {
            StairLiveWindow.ActiveInstance?.SetBusy(false, "Not licensed.");
            return;
        }

        // Unsaved edits in an open Live window take precedence. The job is read back from the
        // drawing through StairLastRunStore.LoadJob only when there is no Live window or when
        // BuildPending returns null.
        StairLastRunJob? job = StairLiveWindow.ActiveInstance?.BuildPending()
                               ?? AdvanceSteel.StairLastRunStore.LoadJob(doc);
        if (job == null)
        {
            ed.WriteMessage("\nGARNEFENUPDATE: no last stair job in this drawing. Create a stair first.\n");
            StairLiveWindow.ActiveInstance?.SetBusy(false, "No last stair in this drawing.");
            return;
        }

        // Busy is set only after a job has been found. The three early returns above clear it
        // themselves with their own status text.
        StairLiveWindow.ActiveInstance?.SetBusy(true, "Updating model…");
        try
        {
            // The stored insertion point is passed as reuse, so neither prompt appears. Direction
            // and heading come from job.Input, which holds the values written there by the
            // original pick. replaceLast makes CreateStairInModel erase the previous run's objects
            // before it captures new handles.
            bool ok = CreateStairInModel(job.Input,
                new StairPlacement(job.InsertX, job.InsertY, job.InsertZ),
                replaceLast: true,
                openLive: false);
            string msg;
            if (ok)
            {
                // The geometry is recalculated from the same input only to report the riser count
                // and height in the status line. CreateStairInModel computes its own copy and does
                // not return it.
                StairGeometry g = StairCalculator.Calculate(job.Input);
                msg = $"Updated — FFL {job.Input.FloorToFloorHeightMm:0} · {g.NumberOfRisers} risers × " +
                      $"{g.ActualRiserHeightMm:0.#} mm. Still linked.";
            }
            else
            {
                // False covers a regulation or input refusal, a failed erase, and any build
                // failure. CreateStairInModel catches its own exceptions and returns false, so the
                // catch below only sees exceptions from this method's own steps or ones that
                // escape that method.
                msg = "Update refused — see the command line.";
            }

            StairLiveWindow.ActiveInstance?.SetBusy(false, msg);
        }
        catch (Exception ex)
        {
            StairLiveWindow.ActiveInstance?.SetBusy(false, "Update failed: " + ex.Message);
            ed.WriteMessage("\nGARNEFENUPDATE failed: " + ex.Message + "\n");
        }
    }

    /// <summary>Reopen the Live window for the stair stored in this drawing (type GARNEFENLIVE).</summary>
    [CommandMethod("GARNEFENLIVE", CommandFlags.Session)]
    public void GarneFenLive()
    {
        // Session flag: this runs in application context. It only reads the stored job and the
        // license, and opens a window.
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        Editor ed = doc.Editor;
        if (!EnsureLicensed(ed))
        {
            return;
        }

        // Only the job stored in the drawing is used here, not any pending state of an already
        // open Live window; GARNEFENUPDATE is the command that prefers the window's pending input.
        StairLastRunJob? job = AdvanceSteel.StairLastRunStore.LoadJob(doc);
        if (job == null)
        {
            ed.WriteMessage("\nGARNEFENLIVE: place a stair first (Test → Create in Model), then this window stays linked.\n");
            return;
        }

        // The window is opened on the stored job. Later edits in it reach the model through
        // GARNEFENUPDATE, which re-places the stair at job's stored insertion point.
        StairLiveWindow.ShowFor(job);
        ed.WriteMessage("\nStair Live open — change FFL, flights or handrails to update the last stair.\n");
    }

    /// <summary>
    /// Returns true only when the license guard reports Ok. Otherwise it prints the guard's message
    /// with the APLICENSE hint and returns false, and every caller stops on false.
    /// </summary>
    private static bool EnsureLicensed(Editor ed)
    {
        DaldeVex.License.LicenseStatus status = DaldeVex.License.LicenseGuard.Check(true);
        if (status.Ok)
        {
            return true;
        }

        ed.WriteMessage(
            "\nDaldeVex license: " + status.Message + "\n" +
            "Run APLICENSE in AutoCAD, then try again.\n");
        return false;
    }

    /// <summary>
    /// Non-modal design panel: pan, zoom and orbit stay free.
    /// </summary>
    private static void ShowModelessStairUi()
    {
        // Prints the build line and mode, then either brings the existing panel forward or creates
        // a new one. Every path is a no-op when there is no active document or no license.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        var ed = doc.Editor;
        if (!EnsureLicensed(ed))
        {
            return;
        }

        // DebugMode only changes the printed mode line here. Inside CreateStairInModel the same
        // flag adds temporary solids, audit solids and the log path output.
        bool devMode = DefaultsLoader.LoadSectionDefaults().DebugMode;
        // GARNEFEN runs with CommandFlags.Session, outside a document command, so the document is
        // locked explicitly around the command-line writes.
        using (doc.LockDocument())
        {
            ed.WriteMessage($"\n{BuildInfo.SummaryLine}\n");
            ed.WriteMessage(
                $"Mode: {(devMode ? "Development (DebugMode=true)" : "Production (DebugMode=false)")}\n");
            ed.WriteMessage(
                "NORLATRA spec stair: stringers 10x250 | fixing tabs PL1 | ladder FL50x10+RSA | RSA 50x50x5 | top handrail CHS42.4 | treads Durbar Z-fold | mid-landing SHS80X5 + BP200 + EP220x120 + FL80x10 brace.\n");
        }

        // Reuse the same modeless window so pan/zoom/orbit stay responsive while editing.
        if (_modelessUi != null)
        {
            try
            {
                // During a placement the panel is hidden on purpose so the drawing is free for the
                // pick. Showing it here would undo that hide. The finally block of
                // CreateStairInModel reshows it, so this call only prints a reminder.
                if (_placementInProgress)
                {
                    ed.WriteMessage(
                        "\nNORLATRA spec stair is placing — pick the start point in the drawing (dialog is hidden).\n");
                    return;
                }

                // A loaded window is reused: shown again if hidden, then activated and focused. If
                // IsLoaded is false, or any of these calls throws, control falls through, the
                // reference is dropped and a new window is built below.
                if (_modelessUi.IsLoaded)
                {
                    if (!_modelessUi.IsVisible)
                    {
                        _modelessUi.Show();
                    }

                    _modelessUi.Activate();
                    _modelessUi.Focus();
                    ed.WriteMessage("\nNorbeZa already open (modeless) — click it or Create in Model.\n");
                    return;
                }
            }
            catch
            {
                // fall through to create a fresh window
            }

            // Dropping the old reference before building the new window means a failure in the
            // constructor leaves the field null rather than pointing at a dead window.
            _modelessUi = null;
        }

        UI.StairWindow stairUi;
        try
        {
            stairUi = new UI.StairWindow();
            // ReferenceEquals stops a late Closed event from an older window from clearing the
            // field after a newer window has already been stored in it.
            stairUi.Closed += (_, _) =>
            {
                if (ReferenceEquals(_modelessUi, stairUi))
                {
                    _modelessUi = null;
                }
            };
            stairUi.RequestCreateInModel += (_, _) =>
            {
                // Without an accepted input the click does nothing: the panel stays visible and no
                // command is queued.
                if (stairUi.AcceptedInput == null)
                {
                    return;
                }

                try
                {
                    // A failure to hide is ignored, and the hand-off to GARNEFENCREATE still goes
                    // ahead.
                    stairUi.Hide();
                }
                catch
                {
                    // ignore
                }

                // Hand-off through a static field. The queued command runs later on the command
                // queue, not inside this WPF event, and GARNEFENCREATE takes the value and clears
                // it.
                _pendingInput = stairUi.AcceptedInput;
                Document? doc2 = Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter. The command is queued, so the build runs as a
                // Modal document command with its own prompts. With no active document nothing is
                // queued, and the input stays pending until the next GARNEFENCREATE.
                doc2?.SendStringToExecute("GARNEFENCREATE ", true, false, false);
            };
            // The field is assigned before the window is shown. If ShowModelessWindow throws, the
            // catch below resets it to null, so the next GARNEFEN builds a fresh window instead of
            // trying to reuse a broken one.
            _modelessUi = stairUi;
            Application.ShowModelessWindow(stairUi);
            // Both messages are written only after the window has opened without an exception; a
            // failure prints the single error line in the catch instead.
            ed.WriteMessage("\nNORLATRA spec stair opened modeless — pan, zoom and orbit while changing settings.\n");
            ed.WriteMessage("Click Create in Model when ready to pick the start point in the drawing.\n");
        }
        catch (Exception ex)
        {
            _modelessUi = null;
            ed.WriteMessage("\nGARNEFEN could not open the dialog: " + ex.Message + "\n");
        }
    }
    
    /// <summary>Create stair from a panel click; opens Stair Live afterwards.</summary>
    internal static void PlaceStairInModel(StairInput input) =>
        CreateStairInModel(input, reuse: null, replaceLast: false, openLive: true);

    /// <summary>Scripted smoke test: does not open Stair Live afterwards.</summary>
    internal static bool PlaceScripted(StairInput input) =>
        CreateStairInModel(input, reuse: null, replaceLast: false, openLive: false);

    /// <summary>
    /// Runs the build with a diagnostic tracker + run log. Any unhandled exception is
    /// attributed to the stage that was in progress, logged, and reported with the
    /// exception text — including the inner exception.
    /// <paramref name="reuse"/> skips the pick — used by GARNEFENUPDATE to remake the last
    /// stair at the same place (after the old objects were erased).
    /// </summary>
    private static bool CreateStairInModel(
        StairInput input,
        StairPlacement? reuse = null,
        bool replaceLast = false,
        bool openLive = true)
    {
        // With no active document this returns false before the placement flag is set, the panel
        // is hidden or a capture starts, so nothing has to be undone.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return false;
        }

        var ed = doc.Editor;
        // The tracker records each stage's begin and end with a count and a label. Hard stages
        // call Fail and rethrow, so the outer catch can name the stage in progress. Soft stages
        // end with "FAILED (soft)" and the run continues.
        var tracker = new CreationTracker();
        // The run log is opened before any work. StairRunLogger.Write is called once at the end,
        // with a null exception after a success or with the exception after a failure.
        StairRunLogger.Start(BuildInfo.SummaryLine);

        // The flag is set before the try whose finally clears it. The only call in between,
        // HideStairUiForPlacement, swallows its own errors, so the flag cannot be left set by a
        // throw here.
        _placementInProgress = true;
        if (reuse == null)
        {
            // Only the prompting path hides the panel. The hide is queued with
            // Dispatcher.BeginInvoke, so it takes effect when the window's dispatcher runs it, not
            // at this line.
            HideStairUiForPlacement();
        }

        // Declared outside the try so the finally can dispose it. It is set to null after Finish,
        // so the finally disposes it only when the run stopped between BeginCapture and storing.
        CadCreatedHandleCapture? capture = null;
        try
        {
            // A few fields of the loaded defaults object are overwritten below from the input
            // before any calculator reads it. Every later stage therefore sees the input's top
            // tread length and the derived beam set-down.
            var sectionDefaults = DefaultsLoader.LoadSectionDefaults();
            bool dev = sectionDefaults.DebugMode;
            // Keep the StringerTopStubMm alias in sync with TopTreadLengthMm.
            if (input.TopTreadLengthMm > 0d)
            {
                // A top tread length of zero or less in the input leaves both configured values
                // alone. For example, 250 in the input sets both TopTreadLengthMm and
                // StringerTopStubMm to 250, which then wins in every fallback chain below that
                // checks TopTreadLengthMm first.
                sectionDefaults.TopTreadLengthMm = input.TopTreadLengthMm;
                sectionDefaults.StringerTopStubMm = input.TopTreadLengthMm;
            }

            // Mezz beam set-down = chipboard + floor-board gap under it.
            if (sectionDefaults.ChipboardThicknessMm > 0d && sectionDefaults.FloorBoardGapMm >= 0d)
            {
                // Example: chipboard 22 plus gap 3 gives a set-down of 25. With no chipboard
                // thickness, or a negative gap, the configured MezzBeamSetDownMm is kept
                // unchanged.
                sectionDefaults.MezzBeamSetDownMm =
                    sectionDefaults.ChipboardThicknessMm + sectionDefaults.FloorBoardGapMm;
            }

            IReadOnlyDictionary<string, RegulationRuleSet> regulationRules = DefaultsLoader.LoadRegulationRules();
            // The preset name picks one rule set from the loaded dictionary; GetRegulationRuleSet
            // decides what is returned for an unknown name.
            RegulationRuleSet regulations = DefaultsLoader.GetRegulationRuleSet(input.RegulationPreset, regulationRules);
            RegulationRuleSet? industrial = null;
            // For a company-override preset, the "Part M" set is also passed to Evaluate as
            // industrial. For any other preset, or when that key is not in the loaded rules,
            // industrial stays null.
            if (RegulationValidator.IsCompanyOverride(input.RegulationPreset) &&
                regulationRules.TryGetValue("Part M", out RegulationRuleSet? standardForIndustrial))
            {
                industrial = standardForIndustrial;
            }

            // The geometry (risers and actual riser height) is computed once. It feeds the
            // regulation check, the flight split and, as geom, the nosing layout.
            StairGeometry g = StairCalculator.Calculate(input);
            RegulationCheckResult compliance = RegulationValidator.Evaluate(input, g, regulations, industrial);
            bool enforceRegulations = RegulationValidator.EnforcesBuildingRegulations(input.RegulationPreset);
            // BlocksCreate decides from the preset and the result whether a failing check stops
            // the run. When it does, the failing rules are printed and the method returns false
            // before any prompt or model change; the finally still restores the panel.
            if (RegulationValidator.BlocksCreate(input.RegulationPreset, compliance))
            {
                ed.WriteMessage(
                    $"\nGARNEFEN refused — {compliance.Headline}. Create BLOCKED.\n");
                foreach (string line in compliance.FormatFailLines())
                {
                    ed.WriteMessage($"  {line}\n");
                }

                ed.WriteMessage(
                    "Adjust inputs until all rules PASS, or choose Custom stair.\n");
                return false;
            }

            // A company override prints every rule, passed or not, and only warns when the check
            // fails. Create goes ahead in both cases.
            if (compliance.IsCompanyOverride)
            {
                ed.WriteMessage("\n" + compliance.Headline + "\n");
                foreach (string line in compliance.FormatAllRuleLines())
                {
                    ed.WriteMessage($"  {line}\n");
                }

                if (!compliance.Passed)
                {
                    ed.WriteMessage(
                        "\nWARNING: Custom stair — intentional non-conforming / customer special case. " +
                        "NOT Building Regulations compliant. Tell the customer and record the decision.\n");
                }
                else
                {
                    ed.WriteMessage("\nCustom stair (Create allowed).\n");
                }
            }
            else
            {
                // Presets that are not company overrides print a one-line summary here. A failure
                // that BlocksCreate did not block still reaches the build.
                ed.WriteMessage($"\nRegulation {compliance.Summary}.\n");
            }

            // Input validation runs after the regulation report, so an invalid input can show a
            // regulation summary just before the refusal. No prompt has happened yet, so nothing
            // is placed.
            IReadOnlyList<string> validationErrors = input.Validate();
            if (validationErrors.Count > 0)
            {
                ed.WriteMessage("\nGARNEFEN refused — invalid input:\n");
                foreach (string error in validationErrors)
                {
                    ed.WriteMessage($"  {error}\n");
                }
                return false;
            }

            // The maximum risers per flight depends on the preset and its rules. The same value is
            // passed to BuildNosingLayout below, so the plan checked here and the layout built
            // later start from one limit.
            int overrideMaxFlight = FlightSplitCalculator.ResolveMaxRisersPerFlight(input.RegulationPreset, regulations);
            StairGeometry geom = g;
            FlightPlan flightPlan = FlightSplitCalculator.Resolve(input, geom.NumberOfRisers, overrideMaxFlight);
            // A split that fails validation stops the run before any prompt. The error lines come
            // from FlightSplitCalculator.Validate.
            IReadOnlyList<string> flightErrors = FlightSplitCalculator.Validate(flightPlan);
            if (flightErrors.Count > 0)
            {
                ed.WriteMessage("\nGARNEFEN refused — invalid flight split:\n");
                foreach (string error in flightErrors)
                {
                    ed.WriteMessage($"  {error}\n");
                }
                return false;
            }

            Point3d pt;
            // Reuse path: the stored point was saved after the UCS-to-world transform, so it is
            // used as it stands. A "pick" stage with count 1 and note "live" is still recorded so
            // the summary shows the same stages as a prompted run.
            if (reuse is { } place)
            {
                pt = new Point3d(place.X, place.Y, place.Z);
                tracker.BeginStage("pick");
                tracker.EndStage("pick", 1, "live");
            }
            else
            {
                // AllowNone is false, so Enter gives no point. Only a picked or typed point
                // carries on; any other status ends the run as cancelled.
                var pointOptions = new PromptPointOptions(
                    "\nPick bottom start of run (lower FFL / start of first riser): ")
                {
                    AllowNone = false
                };

                tracker.BeginStage("pick");
                PromptPointResult pointResult = ed.GetPoint(pointOptions);
                if (pointResult.Status != PromptStatus.OK)
                {
                    tracker.EndStage("pick", 0, "cancelled");
                    ed.WriteMessage("\nGARNEFEN cancelled — no insertion point picked.\n");
                    return false;
                }

                Point3d ptUcs = pointResult.Value;
                // GetPoint returns UCS coordinates. The insertion point is converted to world with
                // the current UCS matrix, while ptUcs stays as the rubber-band base for the next
                // prompt, which also works in UCS.
                pt = ptUcs.TransformBy(ed.CurrentUserCoordinateSystem);
                var dirOptions = new PromptPointOptions(
                    "\nSpecify uphill direction [or Enter for East/+X]: ")
                {
                    AllowNone = true,
                    UseBasePoint = true,
                    BasePoint = ptUcs,
                    UseDashedLine = true
                };

                // AllowNone is true here, so Enter returns PromptStatus.None and is treated as the
                // +X default, while Esc gives another status and cancels the run.
                PromptPointResult dirResult = ed.GetPoint(dirOptions);
                if (dirResult.Status == PromptStatus.OK)
                {
                    // Only the plan components are used, so the Z of the direction pick has no
                    // effect. Example: start (1000,2000), pick (1000,3000) gives dx 0 and dy 1000,
                    // so the run points along +Y.
                    Point3d dirPt = dirResult.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    double dx = dirPt.X - pt.X;
                    double dy = dirPt.Y - pt.Y;
                    // A pick on the start point, or within 1e-6 of it measured as |dx|+|dy|, gives
                    // no usable direction and falls back to +X, just as Enter does.
                    if (Math.Abs(dx) + Math.Abs(dy) < 1e-6)
                    {
                        input.RunDirX = null;
                        input.RunDirY = null;
                        input.RunHeading = StairRunHeading.PlusX;
                    }
                    else
                    {
                        (double ux, double uy) = StairLookingUp.NormalizeDir(dx, dy);
                        input.RunDirX = ux;
                        input.RunDirY = uy;
                        input.RunHeading = StairLookingUp.NearestHeading(ux, uy);
                    }
                }
                else if (dirResult.Status == PromptStatus.None)
                {
                    // Enter also clears any direction left in the input from an earlier run, so a
                    // reused input does not keep an old custom direction.
                    input.RunDirX = null;
                    input.RunDirY = null;
                    input.RunHeading = StairRunHeading.PlusX;
                }
                else
                {
                    // Esc or any other status ends the stage as cancelled and returns false; the
                    // finally reshows the panel.
                    tracker.EndStage("pick", 0, "cancelled");
                    ed.WriteMessage("\nGARNEFEN cancelled — no uphill direction.\n");
                    return false;
                }

                tracker.EndStage("pick", 1, "ok");
            }

            // FormatRun describes the direction that was just written into input, so this line
            // reports the run as it will be built.
            ed.WriteMessage(
                $"\nGARNEFEN: insertion ({pt.X:0.##},{pt.Y:0.##},{pt.Z:0.##}) " +
                $"run {StairLookingUp.FormatRun(input)}.\n");

            // Update path: erase the previous run's objects first, before new handles are
            // captured. If this fails the new stair is NOT placed on top of the old one.
            if (replaceLast)
            {
                // Only the update path erases. A failed erase returns before BeginCapture, so no
                // handles are captured and the new stair is not built.
                try
                {
                    // Objects is the count actually erased. Stored and Leftover split it into
                    // objects found by saved handle and objects found on the stair layers. Zero
                    // erased still goes on to place the stair.
                    StairLastRunStore.EraseOutcome erase = StairLastRunStore.EraseStored(doc);
                    if (erase.Objects > 0)
                    {
                        ed.WriteMessage(
                            $"\n  Stair Live: erased {erase.Objects} object(s) from the previous stair run" +
                            $" ({erase.Stored} stored handles, {erase.Leftover} leftover on Stair layers).\n");
                    }
                    else
                    {
                        ed.WriteMessage("\n  Stair Live: no previous stair objects found to erase.\n");
                    }
                }
                catch (Exception eEx)
                {
                    ed.WriteMessage(
                        $"\n  Stair Live erase failed ({eEx.GetType().Name}: {eEx.Message}) — " +
                        "not placing on top of the old stair.\n");
                    // Returning here runs the finally, which clears the placement flag. capture is
                    // still null, so there is nothing to dispose.
                    return false;
                }
            }

            // Capture every new AS object by Handle so GARNEFENUPDATE can erase exactly this run.
            capture = StairLastRunStore.BeginCapture(doc);

            // nosings is the plan layout at the picked point and heading. ToDeveloped gives the
            // unfolded layout used by the plate, tab, cleat, frame, rail, post and column
            // calculators. StairPlanMapper then maps those results back onto nosings.
            NosingLayout nosings = GeometryCalculator.BuildNosingLayout(
                pt.X,
                pt.Y,
                pt.Z,
                input,
                geom,
                sectionDefaults.NosingStripWidthMm,
                overrideMaxFlight);
            NosingLayout developedNosings = GeometryCalculator.ToDeveloped(nosings);
            // The top tread obstruction height is the riser minus one plate thickness, but never
            // less than one thickness. Example: riser 180 and plate 5 give 175; riser 8 and plate
            // 5 give max(5, 3) = 5.
            double topTreadObsTopZ = Math.Max(
                sectionDefaults.TreadPlateThicknessMm,
                geom.ActualRiserHeightMm - sectionDefaults.TreadPlateThicknessMm);
            // One flight prints "single flight". Two flights also name the riser the landing
            // follows. Three or more print only the split summary.
            string flightSummaryForNotice = flightPlan.FlightCount < 2
                ? "single flight"
                : flightPlan.FlightCount == 2
                    ? $"flights={flightPlan.Summary}, landing after riser {flightPlan.LandingAfterRiser}"
                    : $"flights={flightPlan.Summary}";
            // The deck window is the developed going plus the rear overhang, for example 250 + 30
            // = 280. It is used in the plate message and in the RSA margin worked out in the rsa
            // stage.
            double deckWindowLengthMm = developedNosings.GoingMm + sectionDefaults.RearOverhangMm;

            // Mezz head geometry: one answer for nose height and head notch offsets.
            MezzUbOption mezzBeam = MezzUbCatalog.Resolve(
                !string.IsNullOrWhiteSpace(input.MezzUbDesignation)
                    ? input.MezzUbDesignation
                    : sectionDefaults.MezzUbDesignation);
            // Fallback chain: a positive TopTreadLengthMm, then a non-negative StringerTopStubMm,
            // then 200. Because the two values were set together from the input above, an input
            // top tread length wins here.
            double ptmTreadLength = sectionDefaults.TopTreadLengthMm > 0
                ? sectionDefaults.TopTreadLengthMm
                : sectionDefaults.StringerTopStubMm >= 0
                    ? sectionDefaults.StringerTopStubMm
                    : 200;
            double ptmPlateDepth = sectionDefaults.StringerPlateDepthMm > 0
                ? sectionDefaults.StringerPlateDepthMm
                : 250d;
            double ptmNoseUp = sectionDefaults.StringerNoseOffsetUpMm > 0
                ? sectionDefaults.StringerNoseOffsetUpMm
                : 15;
            // A non-positive configured set-down, including one not derived above because
            // chipboard thickness was zero, falls back to the calculator's DefaultBeamSetDownMm.
            double ptmBeamSetDown = sectionDefaults.MezzBeamSetDownMm > 0
                ? sectionDefaults.MezzBeamSetDownMm
                : MezzCleatCalculator.DefaultBeamSetDownMm;
            const double ptmNotchClear = 10d;
            // The audit runs on the plan layout for every run, whether or not mezz cleats are
            // created. Its console text is printed straight away, and it is passed again to the
            // construction guides.
            MezzHeadAudit mezzHeadAudit = MezzHeadGeometry.BuildAudit(
                nosings,
                mezzBeam,
                ptmTreadLength,
                ptmPlateDepth,
                ptmNoseUp,
                ptmBeamSetDown,
                ptmNotchClear);
            ed.WriteMessage($"\nGARNEFEN: {mezzHeadAudit.FormatConsole()}\n");

            // The rail outer diameter is fixed here, not read from the config. It feeds the plan
            // offsets, the rail, loop and cap calculators, the audit solids and the dimension
            // notes.
            double handrailPipeOdMm = 42.4;
            // Each of these values falls back to its own default when the configured value is zero
            // or less. The same fallbacks are repeated in the later stages that need them.
            double railPostCentreMm = sectionDefaults.HandrailKnuckleClearanceMm > 0
                ? sectionDefaults.HandrailKnuckleClearanceMm
                : 60d;
            double ptmPlateThk = sectionDefaults.StringerPlateThicknessMm > 0
                ? sectionDefaults.StringerPlateThicknessMm
                : 10d;
            double ptmPostFinThk = sectionDefaults.HandrailPostFinThicknessMm > 0
                ? sectionDefaults.HandrailPostFinThicknessMm
                : 10d;
            double ptmPostSize = sectionDefaults.HandrailPostSizeMm > 0
                ? sectionDefaults.HandrailPostSizeMm
                : 50d;
            // The plan offset depends on each side's mount kind, so the left and right rails can
            // sit at different offsets from the same inputs.
            double railOffsetLeftMm = TopHandrailCalculator.PlanOffsetForMountMm(
                input.MountForSide(true),
                railPostCentreMm,
                handrailPipeOdMm,
                ptmPlateThk,
                ptmPostFinThk,
                ptmPostSize);
            double railOffsetRightMm = TopHandrailCalculator.PlanOffsetForMountMm(
                input.MountForSide(false),
                railPostCentreMm,
                handrailPipeOdMm,
                ptmPlateThk,
                ptmPostFinThk,
                ptmPostSize);

            // L-shaped runs, and U-shaped runs with at most two flights, are built as one
            // assembly. Later stages take stringers, rails, posts, knee pieces, brackets and
            // columns from uRun instead of calculating them, and those lists are used without
            // StairPlanMapper.
            LShapeAssembly? uRun = null;
            // A U-shaped run with three or more flights leaves uRun null and goes through the same
            // calculator path as a straight stair.
            bool twoFlightUShape = nosings.RunKind == StairRunKind.UShape && nosings.FlightCount <= 2;
            if (nosings.RunKind == StairRunKind.LShape || twoFlightUShape)
            {
                // Shared head-notch drop for the stringer.
                double ptmNotchDrop = MezzHeadGeometry.NotchDropToWebMm(mezzBeam);
                // A positive configured vertical notch wins. Otherwise it is derived from the
                // plate depth, the same rule the stringers stage applies on the non-assembly path.
                double ptmNotchVert = sectionDefaults.MezzNotchVerticalMm > 0
                    ? sectionDefaults.MezzNotchVerticalMm
                    : MezzHeadGeometry.NotchVerticalMm(ptmPlateDepth);

                // The rail runoffs here are the configured values. The 300 mm floor applied in the
                // handrail stage when regulations are enforced changes the calculated path and the
                // printed values, not these arguments. An input max centres of 100 or more wins
                // over the config.
                uRun = USwitchbackAssembly.Create(
                    nosings,
                    input,
                    ptmPlateThk,
                    ptmPlateDepth,
                    ptmNoseUp,
                    sectionDefaults.StringerBottomBearingMm >= 0
                        ? sectionDefaults.StringerBottomBearingMm
                        : 250d,
                    ptmTreadLength,
                    sectionDefaults.StringerBottomFrontPastNoseMm >= 0
                        ? sectionDefaults.StringerBottomFrontPastNoseMm
                        : 70,
                    ptmNotchVert,
                    ptmNotchDrop,
                    mezzBeam.FlangeWidthMm,
                    sectionDefaults.HandrailHeightAbovePitchMm > 0
                        ? sectionDefaults.HandrailHeightAbovePitchMm
                        : 900,
                    sectionDefaults.HandrailHeightOnLandingMm > 0
                        ? sectionDefaults.HandrailHeightOnLandingMm
                        : 1000,
                    sectionDefaults.HandrailRunoffBottomMm > 0
                        ? sectionDefaults.HandrailRunoffBottomMm
                        : sectionDefaults.HandrailRunoffMm,
                    sectionDefaults.HandrailRunoffTopMm > 0
                        ? sectionDefaults.HandrailRunoffTopMm
                        : sectionDefaults.HandrailRunoffMm,
                    sectionDefaults.HandrailDownturnMm > 0
                        ? sectionDefaults.HandrailDownturnMm
                        : 150d,
                    handrailPipeOdMm,
                    railOffsetLeftMm,
                    railOffsetRightMm,
                    ptmPostSize,
                    sectionDefaults.HandrailPostWallMm > 0 ? sectionDefaults.HandrailPostWallMm : 4d,
                    sectionDefaults.HandrailPostFinAlongMm > 0 ? sectionDefaults.HandrailPostFinAlongMm : 50d,
                    sectionDefaults.HandrailPostFinHeightMm > 0 ? sectionDefaults.HandrailPostFinHeightMm : 150d,
                    ptmPostFinThk,
                    input.HandrailPostMaxCentresMm >= 100
                        ? input.HandrailPostMaxCentresMm
                        : sectionDefaults.HandrailPostMaxCentresMm > 0
                            ? sectionDefaults.HandrailPostMaxCentresMm
                            : 1400d,
                    sectionDefaults.HandrailPostFinBelowNoseMm >= 0
                        ? sectionDefaults.HandrailPostFinBelowNoseMm
                        : 0d,
                    sectionDefaults.KneeRailHeightAbovePitchMm > 0
                        ? sectionDefaults.KneeRailHeightAbovePitchMm
                        : 450d,
                    sectionDefaults.KneeRailOuterDiameterMm > 0
                        ? sectionDefaults.KneeRailOuterDiameterMm
                        : 33.7,
                    sectionDefaults.LandingColumnShsSizeMm > 0
                        ? sectionDefaults.LandingColumnShsSizeMm
                        : 80d,
                    sectionDefaults.LandingColumnShsWallMm > 0
                        ? sectionDefaults.LandingColumnShsWallMm
                        : 5d,
                    sectionDefaults.LandingColumnBasePlateSizeMm > 0
                        ? sectionDefaults.LandingColumnBasePlateSizeMm
                        : 200d,
                    sectionDefaults.LandingColumnBasePlateThicknessMm > 0
                        ? sectionDefaults.LandingColumnBasePlateThicknessMm
                        : 10d,
                    sectionDefaults.LandingColumnEndPlateWidthMm > 0
                        ? sectionDefaults.LandingColumnEndPlateWidthMm
                        : 220d,
                    sectionDefaults.LandingColumnEndPlateHeightMm > 0
                        ? sectionDefaults.LandingColumnEndPlateHeightMm
                        : 120d,
                    sectionDefaults.LandingColumnEndPlateThicknessMm > 0
                        ? sectionDefaults.LandingColumnEndPlateThicknessMm
                        : 10d);
            }


            // worldHandrailGuides is the assembly's rails, and null on the calculated path. The
            // marker count and the mezz-head guide count are added together and recorded as one
            // "construction" stage.
            if (sectionDefaults.CreateNosingConstruction)
            {
                tracker.BeginStage("construction");
                int constructionCount = ConstructionPointCreator.CreateNosingMarkers(
                    nosings,
                    includeRightSide: true,
                    includeTopLanding: true,
                    includePathPolylines: true,
                    includeTreadOutlines: false,
                    rearOverhangMm: sectionDefaults.RearOverhangMm,
                    rearUpstandHeightMm: sectionDefaults.RearUpstandHeightMm,
                    topTreadLengthMm: sectionDefaults.TopTreadLengthMm,
                    foldAngleDegrees: sectionDefaults.TreadFoldAngleDegrees,
                    frontRiserHeightMm: topTreadObsTopZ,
                    handrailHeightAbovePitchMm: sectionDefaults.HandrailHeightAbovePitchMm,
                    handrailHeightOnLandingMm: sectionDefaults.HandrailHeightOnLandingMm,
                    handrailRunoffBottomMm: sectionDefaults.HandrailRunoffBottomMm > 0
                        ? sectionDefaults.HandrailRunoffBottomMm
                        : sectionDefaults.HandrailRunoffMm,
                    handrailRunoffTopMm: sectionDefaults.HandrailRunoffTopMm > 0
                        ? sectionDefaults.HandrailRunoffTopMm
                        : sectionDefaults.HandrailRunoffMm,
                    handrailDownturnMm: sectionDefaults.HandrailDownturnMm > 0
                        ? sectionDefaults.HandrailDownturnMm
                        : 150d,
                    handrailPlanInsetMm: railOffsetLeftMm,
                    handrailPlanInsetRightMm: railOffsetRightMm,
                    worldHandrailGuides: uRun?.Handrails);
                constructionCount += ConstructionPointCreator.CreateMezzHeadGuides(
                    nosings,
                    mezzHeadAudit,
                    nosings.InsertionY);
                tracker.EndStage("construction", constructionCount, "Stair Construction");
                ed.WriteMessage(
                    $"\nGARNEFEN: {constructionCount} construction object(s) on Stair Construction " +
                    $"(nose/pitch = yellow; handrail guide = cyan OFFSET of nose by " +
                    $"{sectionDefaults.HandrailHeightAbovePitchMm:0}/{sectionDefaults.HandrailHeightOnLandingMm:0} vertical — " +
                    $"same angle as stair; {flightSummaryForNotice}).\n");
            }

            // Debug mode only: temporary solids are a visual aid, never the calculation source.
            if (dev)
            {
                tracker.BeginStage("temp-solids");
                IReadOnlyList<TemporaryTreadSolid> treadSolids =
                    TemporaryTreadCalculator.BuildTreads(
                        nosings,
                        sectionDefaults.TreadPlateThicknessMm,
                        sectionDefaults.RearUpstandHeightMm,
                        sectionDefaults.RearOverhangMm,
                        sectionDefaults.TreadFoldAngleDegrees,
                        topTreadObsTopZ);

                IReadOnlyList<TemporaryLandingSolid> landingSolids =
                    TemporaryTreadCalculator.BuildLandings(
                        nosings,
                        sectionDefaults.TreadPlateThicknessMm,
                        sectionDefaults.RearUpstandHeightMm,
                        sectionDefaults.RearOverhangMm,
                        sectionDefaults.TreadFoldAngleDegrees,
                        topTreadObsTopZ,
                        sectionDefaults.LandingSplitOffsetTowardBackMm);

                TemporaryTopTreadSolid topTread = TemporaryTreadCalculator.BuildTopTread(
                    nosings,
                    sectionDefaults.TreadPlateThicknessMm,
                    sectionDefaults.TopTreadLengthMm,
                    sectionDefaults.TreadFoldAngleDegrees,
                    topTreadObsTopZ);

                int solidCount = TemporaryTreadCreator.CreateTreadSolids(treadSolids, landingSolids,
                    sectionDefaults.NosingStripWidthMm, topTread);
                tracker.EndStage("temp-solids", solidCount, "Stair Solids/Stair Nosings");
                ed.WriteMessage(
                    $"\nGARNEFEN debug: {solidCount} solids on Stair Solids/Stair Nosings " +
                    $"({treadSolids.Count} treads + {landingSolids.Count} landing(s)).\n");
            }

            // The folded tread specs feed the plate and RSA stages. They pass null where the debug
            // solids pass topTreadObsTopZ, so the two sets can differ at the front riser height.
            IReadOnlyList<FoldedTreadSpec> foldedTreads = FoldedTreadCalculator.BuildTreads(
                nosings,
                sectionDefaults.TreadPlateThicknessMm,
                sectionDefaults.RearUpstandHeightMm,
                sectionDefaults.RearOverhangMm,
                sectionDefaults.TreadFoldAngleDegrees,
                null);

            IReadOnlyList<FoldedLandingSpec> foldedLandings = FoldedTreadCalculator.BuildLandings(
                nosings,
                sectionDefaults.TreadPlateThicknessMm,
                sectionDefaults.RearUpstandHeightMm,
                sectionDefaults.RearOverhangMm,
                sectionDefaults.TreadFoldAngleDegrees,
                frontRiserHeightMm: null,
                splitOffsetTowardBackMm: sectionDefaults.LandingSplitOffsetTowardBackMm);

            FoldedTreadSpec foldedTopTread = FoldedTreadCalculator.BuildTopTread(
                nosings,
                sectionDefaults.TreadPlateThicknessMm,
                sectionDefaults.TopTreadLengthMm,
                sectionDefaults.TreadFoldAngleDegrees,
                null);

            // Stringer fixing-down tabs (PL1) on the stringer inner face.
            if (sectionDefaults.CreateFixingDownTabs)
            {
                tracker.BeginStage("fixing-tabs");
                try
                {
                    double tabSize = sectionDefaults.FixingDownTabSizeMm > 0 ? sectionDefaults.FixingDownTabSizeMm : 60;
                    double tabThk = sectionDefaults.FixingDownTabThicknessMm > 0 ? sectionDefaults.FixingDownTabThicknessMm : 10;
                    double tabRadius = sectionDefaults.FixingDownTabFilletRadiusMm >= 0
                        ? sectionDefaults.FixingDownTabFilletRadiusMm
                        : 15d;
                    // These three gaps are fixed in code. Only the tab size, thickness and fillet
                    // radius come from the config, each with its own fallback.
                    const double tabNoseGap = 14d;
                    const double tabBackGap = 30d;
                    const double tabEdgeGap = 30d;
                    double tabSepThk = sectionDefaults.StringerPlateThicknessMm > 0
                        ? sectionDefaults.StringerPlateThicknessMm
                        : 10d;
                    double tabFrontOverhang = sectionDefaults.StringerBottomFrontPastNoseMm >= 0
                        ? sectionDefaults.StringerBottomFrontPastNoseMm
                        : 70d;

                    // Calculated on the developed layout, then mapped back to plan.
                    IReadOnlyList<FixingDownTabSpec> fixingPlan = StairPlanMapper.MapFixingTabs(
                        FixingDownTabCalculator.Build(
                            developedNosings,
                            tabSepThk,
                            tabFrontOverhang,
                            tabSize,
                            tabThk,
                            tabRadius,
                            tabNoseGap,
                            tabBackGap,
                            tabEdgeGap),
                        nosings);

                    (int tabCount, IReadOnlyList<string> tabErrors) =
                        FixingDownTabCreator.Create(fixingPlan, sectionDefaults);
                    tracker.EndStage("fixing-tabs", tabCount, "Stair Fixing tabs");
                    ed.WriteMessage(
                        $"\nGARNEFEN: {tabCount} fixing-down tab(s) on Stair Fixing tabs " +
                        $"(PL1 {tabSize:0}×{tabSize:0}×{tabThk:0} R{tabRadius:0}; " +
                        "LH+RH at FFL flush; weld on stringer inner face (inboard); front nose−" +
                        $"{tabFrontOverhang:0.#}).\n");
                    // Only the first eight errors are listed, while the count line gives the
                    // total, so for example twelve failures show twelve in the header and eight
                    // lines.
                    if (tabErrors.Count > 0)
                    {
                        ed.WriteMessage($"\nWarning: {tabErrors.Count} fixing tab(s) failed:\n");
                        foreach (string p in tabErrors.Take(8))
                        {
                            ed.WriteMessage($"  - {p}\n");
                        }
                    }
                }
                catch (Exception eTab)
                {
                    tracker.Fail("fixing-tabs", eTab);
                    throw;
                }
            }

            // Both lists start empty so the later steps that take them (tread-to-RSA fixings,
            // ladder bolts, columns) still get a list when their producing stage is skipped.
            // stringerRefs stays empty when CreateStringers is off.
            IReadOnlyList<CreatedTreadDeckRef> deckRefs = Array.Empty<CreatedTreadDeckRef>();
            IReadOnlyList<CreatedStringerRef> stringerRefs = Array.Empty<CreatedStringerRef>();
            // The plates stage has no config switch, so it runs on every run that gets this far.
            // Its failure is a hard failure of the whole run.
            tracker.BeginStage("as-plates");
            try
            {
                (int plateCount, int treadPlateSets, int landingPlateSets, int landingLandingSets,
                    IReadOnlyList<string> plateErrors, deckRefs) = AdvanceSteel.PlateCreator.CreateFlatPlates(
                    foldedTreads,
                    foldedLandings,
                    sectionDefaults,
                    foldedTopTread);

                // The stage count adds the landing bolt sets to the plate count, so it is not a
                // pure plate count.
                tracker.EndStage("as-plates", plateCount + landingLandingSets,
                    $"Stair Treads/Stair Landings; sets={treadPlateSets}+{landingPlateSets}");
                ed.WriteMessage(
                    $"\nGARNEFEN: {plateCount} plate(s) on Stair Treads/Stair Landings " +
                    $"({treadPlateSets} tread(s) + {landingPlateSets} landing(s); " +
                    $"separate faces, no folds: flight = riser+deck+upstand, top = riser+deck; " +
                    $"deck={deckWindowLengthMm:0.###}/going={developedNosings.GoingMm:0.###}; " +
                    $"landing split mid+{sectionDefaults.LandingSplitOffsetTowardBackMm:0} toward back; " +
                    $"{landingLandingSets}× M8 ISO 10642 CSK anti-rattle, round holes both plates). " +
                    "Nosing points kept.\n");
                if (plateErrors.Count > 0)
                {
                    ed.WriteMessage($"\nWarning: {plateErrors.Count} plate set(s) failed:\n");
                    foreach (string p in plateErrors.Take(8))
                    {
                        ed.WriteMessage($"  - {p}\n");
                    }
                }
            }
            catch (Exception eDeck)
            {
                tracker.Fail("as-plates", eDeck);
                throw;
            }

            // Both lists are handed to StringerPlateCreator.Create and later read by the
            // front-cleat and ladder-bolt steps. With CreateStringers off they stay empty, so the
            // front cleats are skipped.
            var leftStringerRefs = new List<CreatedStringerRef>();
            var rightStringerRefs = new List<CreatedStringerRef>();

            // Stringers after decks.
            if (sectionDefaults.CreateStringers)
            {
                tracker.BeginStage("stringers");
                try
                {
                    double stringerNoseOffsetUp = sectionDefaults.StringerNoseOffsetUpMm > 0
                        ? sectionDefaults.StringerNoseOffsetUpMm
                        : 15d;
                    double stringerPlateDepthSetting = sectionDefaults.StringerPlateDepthMm > 0
                        ? sectionDefaults.StringerPlateDepthMm
                        : 250d;
                    double stringerPlateThk = sectionDefaults.StringerPlateThicknessMm > 0
                        ? sectionDefaults.StringerPlateThicknessMm
                        : 10d;
                    double nominalFfHeight = sectionDefaults.StringerBottomBearingMm >= 0
                        ? sectionDefaults.StringerBottomBearingMm
                        : 250d;
                    double frontPastNose = sectionDefaults.StringerBottomFrontPastNoseMm >= 0
                        ? sectionDefaults.StringerBottomFrontPastNoseMm
                        : 70d;
                    double noseDropBelow = MezzHeadGeometry.NotchDropToWebMm(mezzBeam);
                    double stringerVerticalNotch = sectionDefaults.MezzNotchVerticalMm > 0
                        ? sectionDefaults.MezzNotchVerticalMm
                        : MezzHeadGeometry.NotchVerticalMm(stringerPlateDepthSetting);
                    bool leftRightIndexedStringers = nosings.RunKind == StairRunKind.LShape;

                    List<StringerPlateSpec> stringerPlates;
                    // Assembly stringers are already in plan. Otherwise the plates are calculated
                    // on the developed layout and then get their plan frames from nosings through
                    // AttachStringerFrames.
                    if (uRun != null)
                    {
                        stringerPlates = uRun.Stringers.ToList();
                    }
                    else
                    {
                        stringerPlates = StairPlanMapper.AttachStringerFrames(
                            StringerPlateCalculator.Build(
                                developedNosings,
                                stringerPlateThk,
                                stringerPlateDepthSetting,
                                stringerNoseOffsetUp,
                                nominalFfHeight,
                                ptmTreadLength,
                                frontPastNose,
                                stringerVerticalNotch,
                                noseDropBelow,
                                mezzBeam.FlangeWidthMm,
                                false),
                            nosings).ToList();
                    }

                    (int stringerCount, IReadOnlyList<string> stringerErrors, stringerRefs) =
                        StringerPlateCreator.Create(stringerPlates, sectionDefaults, leftStringerRefs, rightStringerRefs);

                    tracker.EndStage("stringers", stringerCount, "Stair Stringers");

                    // The downward nose offset is only printed in the summary; the plates were
                    // built from the settings above.
                    double nosetoLandingSplitOffset = StringerPlateCalculator.NoseOffsetDownMm(
                        stringerPlateDepthSetting,
                        stringerNoseOffsetUp);

                    // The LH and RH counts come from the requested specs, not from the created
                    // objects, so failures show only in the error list below.
                    int acceptedCountForPaths = stringerPlates.Count(s => s.IsLeft);
                    int rightCountForPaths = stringerPlates.Count - acceptedCountForPaths;
                    string acceptedRakeDepthSummary = "";
                    // The depth audit looks only at the first-flight left stringer and needs at
                    // least two nose points on flight 0. Otherwise the summary suffix stays empty.
                    StringerPlateSpec? leftForDepthAudit = stringerPlates.FirstOrDefault(
                        s => s.IsLeft && s.FlightIndex == 0);
                    if (leftForDepthAudit != null)
                    {
                        IReadOnlyList<(double y, double z)>[] nosePathsForAudit =
                            StringerPlateCalculator.BuildNosePathsPerFlight(
                                developedNosings,
                                true,
                                ptmTreadLength,
                                false);
                        if (nosePathsForAudit.Length > 0 && nosePathsForAudit[0].Count >= 2)
                        {
                            StringerDepthAudit depthAudit = StringerPlateCalculator.AuditRakeDepths(
                                nosePathsForAudit[0],
                                leftForDepthAudit.OutlineXz,
                                stringerNoseOffsetUp,
                                stringerPlateDepthSetting);
                            acceptedRakeDepthSummary =
                                $" rake⊥ nose→top={depthAudit.NoseToTopPerpMm:0.#}/" +
                                $"→bot={depthAudit.NoseToBottomPerpMm:0.#}/" +
                                $"band={depthAudit.TopToBottomPerpMm:0.#}";
                        }
                    }

                    string runNote;
                    // Straight runs and U-runs with more than two flights print the mid-landing
                    // split note. L-runs print the landing-side note. Only a U-run built as an
                    // assembly prints the switchback note.
                    if (nosings.RunKind != StairRunKind.UShape || uRun == null)
                    {
                        runNote = !leftRightIndexedStringers
                            ? "split at mid-landing join;"
                            : $"landing sides ({uRun?.LandingMemberCount ?? 0}) run to the back; flight 1 stops at the landing; flight 2 starts at the outgoing edge;";
                    }
                    else
                    {
                        runNote = "switchback; rakes stop at the front plate; outer sides run to the back plate; the well is open;";
                    }

                    ed.WriteMessage(
                        $"\nGARNEFEN: {stringerCount} plate stringer(s) on Stair Stringers " +
                        $"(LH×{acceptedCountForPaths} + RH×{rightCountForPaths}; " +
                        $"t={stringerPlateThk:0.#}×depth={stringerPlateDepthSetting:0.#} perp; " +
                        $"nose +{stringerNoseOffsetUp:0.#}/−{nosetoLandingSplitOffset:0.#} OFFSET; " +
                        $"bottom front nose−{frontPastNose:0.#}, FFL bearing={nominalFfHeight:0.#}; " +
                        $"top flush +{ptmTreadLength:0.#} SG3 step jog={noseDropBelow:0.#}/vert={stringerVerticalNotch:0.#} ({mezzBeam.Designation}); " +
                        $"inner faces @ clear width {developedNosings.StairWidthMm:0.#}; " +
                        $"thickness outboard; flights={developedNosings.FlightCount}; " +
                        runNote +
                        $"{acceptedRakeDepthSummary}).\n");
                    if (stringerErrors.Count > 0)
                    {
                        ed.WriteMessage($"\nWarning: {stringerErrors.Count} stringer(s) failed:\n");
                        foreach (string e in stringerErrors.Take(8))
                        {
                            ed.WriteMessage($"  - {e}\n");
                        }
                    }

                    // Front stringer fixings: per-flight cleats with M16 bolts.
                    if (leftStringerRefs.Count > 0)
                    {
                        (int frontCleatCount, int frontBoltsPerCleat, IReadOnlyList<string> frontCleatErrors) =
                            FrontStringerBoltCreator.Create(
                                stringerPlates,
                                leftStringerRefs,
                                sectionDefaults);
                        ed.WriteMessage(
                            $"\nGARNEFEN: {frontCleatCount} flight cleat(s) on the front stringer, " +
                            $"{frontBoltsPerCleat}× M16 SET " +
                            "(both flights, 2 bolts at each stringer).\n");
                        foreach (string p in frontCleatErrors.Take(6))
                        {
                            ed.WriteMessage($"  - {p}\n");
                        }
                    }

                    // Mezz head cleats, owned by the stair.
                    if (sectionDefaults.CreateMezzCleats)
                    {
                        tracker.BeginStage("mezz-cleats");
                        try
                        {
                            double beamSetDown = sectionDefaults.MezzBeamSetDownMm > 0
                                ? sectionDefaults.MezzBeamSetDownMm
                                : MezzCleatCalculator.DefaultBeamSetDownMm;
                            // The fixing kind comes from the input, not the config. It decides
                            // both the cleat build and the label printed below.
                            MezzHeadFixingKind fixingKind = input.MezzHeadFixing;
                            (int mezzPlates, int mezzParts, IReadOnlyList<string> mezzErrors) = MezzCleatCreator.Create(
                                StairPlanMapper.MapCleats(
                                    MezzCleatCalculator.Build(
                                        developedNosings,
                                        mezzBeam,
                                        stringerPlateThk,
                                        ptmTreadLength,
                                        beamSetDown,
                                        noseDropBelow,
                                        100d,
                                        160d,
                                        10d,
                                        fixingKind),
                                    nosings),
                                sectionDefaults);
                            tracker.EndStage("mezz-cleats", mezzPlates + mezzParts, "Stair Column plates");
                            string fixingLabel = fixingKind == MezzHeadFixingKind.BoltedBolted
                                ? "bolted/bolted (M16 to stringer + M16 to UB)"
                                : "welded/bolted (shop weld to stringer; M16 to UB)";
                            ed.WriteMessage(
                                $"\nGARNEFEN: mezz cleat(s) — {mezzPlates} CLT FL100×10 on Stair Column plates + {mezzParts} bolt pattern(s) " +
                                $"({fixingLabel}; beam top FFL−{beamSetDown:0.#}; " +
                                $"UB={mezzBeam.Designation}; centres ready for later beam).\n");
                            if (mezzErrors.Count > 0)
                            {
                                ed.WriteMessage($"\nWarning: {mezzErrors.Count} mezz-cleat part(s) failed:\n");
                                foreach (string p in mezzErrors.Take(8))
                                {
                                    ed.WriteMessage($"  - {p}\n");
                                }
                            }
                        }
                        catch (Exception eMezz)
                        {
                            tracker.EndStage("mezz-cleats", 0, "FAILED (soft)");
                            ed.WriteMessage($"\nWarning: mezz cleats failed (stair continues): {eMezz.Message}\n");
                        }
                    }
                }
                catch (Exception eStr)
                {
                    tracker.Fail("stringers", eStr);
                    throw;
                }
            }

            // Landing ladder frames: FL rails with RSA ribs under the landing.
            if (sectionDefaults.CreateLandingLadderFrames && developedNosings.IntermediateLandingStartsLeft.Count > 0)
            {
                tracker.BeginStage("landing-frames");
                try
                {
                    double ladderRailDepth = sectionDefaults.LandingLadderRailDepthMm > 0
                        ? sectionDefaults.LandingLadderRailDepthMm
                        : 50d;
                    double ladderRailThickness = sectionDefaults.LandingLadderRailThicknessMm > 0
                        ? sectionDefaults.LandingLadderRailThicknessMm
                        : 10d;
                    double ladderEndInset = sectionDefaults.LandingLadderEndInsetMm >= 0
                        ? sectionDefaults.LandingLadderEndInsetMm
                        : 33d;
                    // Ribs per half below two fall back to three, so a configured 1 or 0 gives 3
                    // ribs per half, not fewer.
                    int ladderHalfRibs = sectionDefaults.LandingLadderRibsPerHalf >= 2
                        ? sectionDefaults.LandingLadderRibsPerHalf
                        : 3;
                    double ladderRibSpan = sectionDefaults.LandingLadderRibAlongRunMm > 0
                        ? sectionDefaults.LandingLadderRibAlongRunMm
                        : 50d;

                    IReadOnlyList<LandingLadderFrameSpec> ladderFrameSpecs =
                        StairPlanMapper.MapLadderFrames(LandingLadderFrameCalculator.Build(
                            developedNosings,
                            sectionDefaults.TreadPlateThicknessMm,
                            ladderRailDepth,
                            ladderRailThickness,
                            ladderEndInset,
                            ladderHalfRibs,
                            ladderRibSpan,
                            sectionDefaults.SupportAngleSectionType,
                            sectionDefaults.SupportAngleSectionName),
                        nosings);

                    (int ladderRailCreated, IReadOnlyList<string> ladderRailErrors,
                        IReadOnlyList<AdvanceSteel.CreatedLadderRailRef> createdLadderRails) =
                        AdvanceSteel.LandingLadderFrameCreator.CreateRails(
                            ladderFrameSpecs,
                            sectionDefaults);

                    // M16 fixings: ladder rails to the stringers.
                    (int ladderBoltCount, IReadOnlyList<string> ladderBoltErrors) =
                        AdvanceSteel.BoltCreator.PlaceLadderStringerBolts(
                            createdLadderRails,
                            stringerRefs,
                            leftStringerRefs,
                            rightStringerRefs);

                    // Every rib of every frame half becomes one support-angle plan. Angles are
                    // created only when at least one rib exists, otherwise the count stays 0 and
                    // the profile is blank.
                    IReadOnlyList<SupportAnglePlan> ladderSupportAngles = ladderFrameSpecs
                        .SelectMany(f => f.Ribs)
                        .ToList();
                    int ladderAngleCreated = 0;
                    IReadOnlyList<string> ladderAngleErrors = Array.Empty<string>();
                    string ladderAngleProfile = "";
                    if (ladderSupportAngles.Count > 0)
                    {
                        (ladderAngleCreated, ladderAngleProfile, ladderAngleErrors, _, _) =
                            AdvanceSteel.SupportAngleCreator.CreateAngles(
                                ladderSupportAngles,
                                sectionDefaults);
                    }

                    tracker.EndStage(
                        "landing-frames",
                        ladderRailCreated + ladderAngleCreated,
                        "Stair Landing frame/Stair RSA");

                    // The rail length and rib pitch in the message come from the first frame half
                    // only.
                    double ladderHalfLen = ladderFrameSpecs.Count > 0
                        ? ladderFrameSpecs[0].RailLengthMm
                        : 0d;
                    double ladderRibPitch = LandingLadderFrameCalculator.RibCentrePitchMm(
                        ladderHalfLen,
                        ladderHalfRibs,
                        ladderRibSpan);
                    ed.WriteMessage(
                        $"\nGARNEFEN: landing ladder frame(s) — {ladderRailCreated} FL{ladderRailDepth:0}×{ladderRailThickness:0} rail(s) on " +
                        $"Stair Landing frame + {ladderAngleCreated} RSA rib(s) on " +
                        "Stair RSA " +
                        $"(halves={ladderFrameSpecs.Count}; railLen={ladderHalfLen:0.#}; endInset={ladderEndInset:0.#}; " +
                        $"ribs/half={ladderHalfRibs}; centrePitch={ladderRibPitch:0.#}; end ribs flush; profile={ladderAngleProfile}; " +
                        $"{ladderBoltCount}× M16 SET ladder→stringer).\n");
                    foreach (string rawBolt in ladderBoltErrors.Take(6))
                    {
                        ed.WriteMessage($"  - {rawBolt}\n");
                    }

                    if (ladderRailErrors.Count > 0 || ladderAngleErrors.Count > 0)
                    {
                        int allFailed = ladderRailErrors.Count + ladderAngleErrors.Count;
                        ed.WriteMessage($"\nWarning: {allFailed} landing-frame part(s) failed:\n");
                        foreach (string p in ladderRailErrors.Concat(ladderAngleErrors).Take(8))
                        {
                            ed.WriteMessage($"  - {p}\n");
                        }
                    }
                }
                catch (Exception eLf)
                {
                    tracker.Fail("landing-frames", eLf);
                    throw;
                }
            }

            // Support angles (RSA) under the folded tread decks.
            tracker.BeginStage("rsa");
            try
            {
                IReadOnlyList<SupportAnglePlan> acceptedSupportPlans =
                    SupportAngleCalculator.BuildAllPlans(
                        foldedTreads,
                        foldedTopTread,
                        sectionDefaults.SupportAngleLengthMm,
                        sectionDefaults.SupportAngleTopLengthMm,
                        sectionDefaults.SupportAngleSectionType,
                        sectionDefaults.SupportAngleSectionName,
                        goingDirX: 1d,
                        goingDirY: 0d,
                        widthDirX: 0d,
                        widthDirY: 1d);

                // Only the first left-hand plan is printed, as an orientation sample. Nothing is
                // printed when no plan is on the left.
                SupportAnglePlan? firstLeftPlan = acceptedSupportPlans.FirstOrDefault(p => p.IsLeft);
                if (firstLeftPlan != null)
                {
                    ed.WriteMessage(
                        $"\nGARNEFEN: RSA plan LH tread {firstLeftPlan.TreadIndex}: " +
                        $"len={firstLeftPlan.LengthMm:0.###}, " +
                        $"inward=({firstLeftPlan.InwardX:0.##},{firstLeftPlan.InwardY:0.##},{firstLeftPlan.InwardZ:0.##}), " +
                        $"down=({firstLeftPlan.DownwardX:0.##},{firstLeftPlan.DownwardY:0.##},{firstLeftPlan.DownwardZ:0.##}), " +
                        $"reverseSys={firstLeftPlan.ReverseSystemLineForDownwardOrientation}.\n");
                }

                if (dev)
                {
                    int rsaAudit = TemporarySupportAngleCreator.CreateAngleSolids(
                        acceptedSupportPlans,
                        50d,
                        5d);
                    ed.WriteMessage($"\nGARNEFEN debug: {rsaAudit} RSA audit solid(s) on Stair RSA Audit.\n");
                }

                (int rsaCreated, string rsaProfile, IReadOnlyList<string> rsaErrors,
                    _, IReadOnlyList<AdvanceSteel.CreatedSupportAngleRef> rsaRefs) =
                    AdvanceSteel.SupportAngleCreator.CreateAngles(
                        acceptedSupportPlans,
                        sectionDefaults);

                tracker.EndStage("rsa", rsaCreated, rsaProfile);
                // Margin per end = (deck window − angle length) / 2, floored at 0. Example: 280
                // and 200 give 40. An angle longer than the deck window gives 0, not a negative
                // value.
                double rsaMarginPerEnd = Math.Max(
                    0d,
                    (deckWindowLengthMm - sectionDefaults.SupportAngleLengthMm) * 0.5);
                ed.WriteMessage(
                    $"\nGARNEFEN: {rsaCreated} Advance Steel RSA on Stair RSA " +
                    $"(profile={rsaProfile}; flight×{sectionDefaults.SupportAngleLengthMm:0.###} / " +
                    $"top×{sectionDefaults.SupportAngleTopLengthMm:0.###}; margin≈{rsaMarginPerEnd:0.###}; " +
                    $"orient=Downward, RefAxis=kLowerLeft, Mirrored=false).\n");
                if (rsaErrors.Count > 0)
                {
                    ed.WriteMessage($"\nWarning: {rsaErrors.Count} RSA beam(s) failed:\n");
                    foreach (string e in rsaErrors.Take(8))
                    {
                        ed.WriteMessage($"  - {e}\n");
                    }
                }

                // M8 CSK tread→RSA fixings, after both exist.
                {
                    var treadFix = new List<string>();
                    // These fixings need both the deck references from the plates stage and the
                    // RSA references just created. A tread thickness of zero or less falls back to
                    // 5.
                    int treadRsaFix = AdvanceSteel.BoltCreator.PlaceTreadRsaFixings(
                        deckRefs,
                        rsaRefs,
                        sectionDefaults.TreadPlateThicknessMm > 0
                            ? sectionDefaults.TreadPlateThicknessMm
                            : 5d,
                        treadFix);
                    if (treadRsaFix > 0)
                    {
                        ed.WriteMessage(
                            $"\nGARNEFEN: {treadRsaFix}× M8 ISO 10642 CSK tread→RSA " +
                            $"(2 per side, 30/140/30 on 200 mm; round holes on tread AND RSA for DXF; heads on tread top).\n");
                    }
                    if (treadFix.Count > 0)
                    {
                        ed.WriteMessage($"\nWarning: {treadFix.Count} tread→RSA fixing(s) failed:\n");
                        foreach (string t in treadFix.Take(8))
                        {
                            ed.WriteMessage($"  - {t}\n");
                        }
                    }
                }

            }
            catch (Exception eRsa)
            {
                tracker.Fail("rsa", eRsa);
                throw;
            }

            // Top handrail (CHS42.4), calculated from the same nosing geometry.
            if (sectionDefaults.CreateTopHandrail)
            {
                tracker.BeginStage("handrail");
                try
                {
                    double topHandrailRunoffBottom = sectionDefaults.HandrailRunoffBottomMm > 0
                        ? sectionDefaults.HandrailRunoffBottomMm
                        : sectionDefaults.HandrailRunoffMm;
                    double topHandrailRunoffTop = sectionDefaults.HandrailRunoffTopMm > 0
                        ? sectionDefaults.HandrailRunoffTopMm
                        : sectionDefaults.HandrailRunoffMm;
                    // With enforced regulations, runoffs under 300 are raised to 300; for example,
                    // a configured 250 becomes 300. The raised values drive the calculated rails,
                    // the acceptance check and the printed notes.
                    if (enforceRegulations)
                    {
                        if (topHandrailRunoffBottom < 300d)
                        {
                            topHandrailRunoffBottom = 300d;
                        }

                        if (topHandrailRunoffTop < 300d)
                        {
                            topHandrailRunoffTop = 300d;
                        }
                    }
                    double topHandrailDownturn = sectionDefaults.HandrailDownturnMm > 0
                        ? sectionDefaults.HandrailDownturnMm
                        : 150d;
                    // A side counts as top-mount only when its rail is requested and its mount
                    // kind is TopMount. These two flags decide the loop returns, the cap plates
                    // and the pin audit.
                    bool topMountLeftRail = input.CreatesLeftHandrail
                                            && input.MountForSide(isLeft: true) == HandrailMountKind.TopMount;
                    bool topMountRightRail = input.CreatesRightHandrail
                                             && input.MountForSide(isLeft: false) == HandrailMountKind.TopMount;
                    IReadOnlyList<HandrailSegment> topHandrailAll;
                    IReadOnlyList<HandrailSegment> railSegments;
                    HandrailDimAudit topRailDim;
                    HandrailAcceptance railAcceptance;
                    // The assembly path takes rails, dimensions and acceptance from uRun as they
                    // stand. No side filtering or loop returns are applied here.
                    if (uRun != null)
                    {
                        // L/U assembly path: drawn rails come straight from the assembly.
                        railSegments = uRun.Handrails;
                        topHandrailAll = railSegments;
                        topRailDim = uRun.RailDim;
                        railAcceptance = uRun.RailAcceptance;
                    }
                    else
                    {
                        topHandrailAll = TopHandrailCalculator.Build(
                            developedNosings,
                            sectionDefaults.HandrailHeightAbovePitchMm,
                            sectionDefaults.HandrailHeightOnLandingMm,
                            topHandrailRunoffBottom,
                            topHandrailRunoffTop,
                            handrailPipeOdMm,
                            topHandrailDownturn,
                            railOffsetLeftMm,
                            railOffsetRightMm);
                        // Segments for sides that were not requested are dropped. With neither
                        // side requested nothing is left, and the check below then fails the run
                        // at "handrail".
                        topHandrailAll = topHandrailAll
                            .Where(s => (s.IsLeft && input.CreatesLeftHandrail)
                                        || (!s.IsLeft && input.CreatesRightHandrail))
                            .ToList();

                        // Top-mount sides get loop returns after the straight rail.
                        if (topMountLeftRail || topMountRightRail)
                        {
                            double loopUpFlight = sectionDefaults.HandrailHeightAbovePitchMm > 0
                                ? sectionDefaults.HandrailHeightAbovePitchMm
                                : 900d;
                            double loopUpLanding = sectionDefaults.HandrailHeightOnLandingMm > 0
                                ? sectionDefaults.HandrailHeightOnLandingMm
                                : 1000d;
                            double loopKneeAbove = sectionDefaults.KneeRailHeightAbovePitchMm > 0
                                ? sectionDefaults.KneeRailHeightAbovePitchMm
                                : 450d;
                            double loopKneeOd = sectionDefaults.KneeRailOuterDiameterMm > 0
                                ? sectionDefaults.KneeRailOuterDiameterMm
                                : 33.7;
                            topHandrailAll = TopHandrailCalculator.AppendTopMountLoopReturns(
                                topHandrailAll,
                                leftTopMount: topMountLeftRail,
                                rightTopMount: topMountRightRail,
                                chsOuterDiameterMm: handrailPipeOdMm,
                                returnOuterMm: 150d,
                                layout: developedNosings,
                                topLoopOuterMm: 300d,
                                topHeightAbovePitchMm: loopUpFlight,
                                topHeightOnLandingMm: loopUpLanding,
                                kneeHeightAbovePitchMm: loopKneeAbove,
                                kneeOuterDiameterMm: loopKneeOd);
                        }
                        // The drawn segments are mapped to plan, while the dimension audit and
                        // acceptance run on the developed segments.
                        railSegments = StairPlanMapper.MapSegments(topHandrailAll, nosings);
                        topRailDim = TopHandrailCalculator.AuditTopOfRail(
                            developedNosings,
                            topHandrailAll,
                            handrailPipeOdMm);
                        railAcceptance = TopHandrailCalculator.EvaluateAcceptance(
                            developedNosings,
                            topHandrailAll,
                            sectionDefaults.HandrailHeightAbovePitchMm,
                            sectionDefaults.HandrailHeightOnLandingMm,
                            topHandrailRunoffBottom,
                            topHandrailRunoffTop,
                            topHandrailDownturn,
                            handrailPipeOdMm,
                            1d);
                    }

                    // Loop returns are counted by segment Kind. The LOOP RETURNS line and the
                    // stage audit compare this count with the created rails of the same kinds.
                    int topHandrailLoopCount = topHandrailAll.Count(s =>
                        s.Kind is "BottomReturn" or "TopReturn");

                    // An empty rail list is a hard failure: the catch below calls
                    // tracker.Fail("handrail") and rethrows.
                    if (topHandrailAll.Count == 0)
                    {
                        throw new System.InvalidOperationException(
                            "Handrail Apply-to produced no rail segments.");
                    }

                    // One-line summary of which rails were created + how they're supported.
                    ed.WriteMessage("\nGARNEFEN: " +
                        HandrailSupport.FormatSummary(input.HandrailLeft, input.HandrailRight) + "\n");

                    if (dev)
                    {
                        int railAudit = TemporaryTopHandrailCreator.CreateSolids(
                            railSegments,
                            handrailPipeOdMm);
                        ed.WriteMessage($"\nGARNEFEN debug: {railAudit} handrail audit solid(s) on Stair Handrail Audit.\n");
                    }

                    (int railCreated, string railProfile, IReadOnlyList<string> railErrors,
                        IReadOnlyList<AdvanceSteel.CreatedHandrailRef> railRefs) =
                        AdvanceSteel.TopHandrailCreator.Create(railSegments, sectionDefaults);

                    // Mitre joints at the rail ends.
                    var mitreErrors = new System.Collections.Generic.List<string>();
                    // Mitres are placed after the rails exist, matching created references to
                    // segments. Their errors are collected in mitreErrors and do not stop the
                    // stage.
                    int mitreCount = AdvanceSteel.HandrailMitreCreator.Place(
                        railRefs, railSegments, mitreErrors);
                    tracker.EndStage("handrail", railCreated + mitreCount, railProfile);

                    ed.WriteMessage(
                        $"\nGARNEFEN: {railCreated} Advance Steel top handrail(s) on Stair Handrail " +
                        $"(profile={railProfile}; CHS OD={handrailPipeOdMm:0.#}; " +
                        $"segments after merge={railSegments.Count}; {mitreCount}× Mitre FitterJoint2 at system-line joints).\n");
                    ed.WriteMessage(
                        $"  TOP-OF-RAIL DIM check (measure to TOP of blue CHS solid, not system line): " +
                        $"bottom FFL→rail={topRailDim.BottomFflToTopMm:0.#} " +
                        $"(want {sectionDefaults.HandrailHeightOnLandingMm:0.#}); " +
                        $"flight nosing→rail={topRailDim.FlightNosingToTopMm:0.#} " +
                        $"(want {sectionDefaults.HandrailHeightAbovePitchMm:0.#}); " +
                        $"landing→rail={topRailDim.LandingToTopMm:0.#} " +
                        $"(want {sectionDefaults.HandrailHeightOnLandingMm:0.#}); " +
                        $"top FFL→rail={topRailDim.TopFflToTopMm:0.#} " +
                        $"(want {sectionDefaults.HandrailHeightOnLandingMm:0.#}).\n");
                    double topHandrailDownturnCheck = sectionDefaults.HandrailDownturnMm > 0
                        ? sectionDefaults.HandrailDownturnMm
                        : 150d;
                    ed.WriteMessage(
                        $"  Ends: plan runoff to CHS outer edge {topHandrailRunoffBottom:0}/{topHandrailRunoffTop:0} mm " +
                        $"(system line {TopHandrailCalculator.RunoffToCentrelineMm(topHandrailRunoffBottom, handrailPipeOdMm):0.#}/" +
                        $"{TopHandrailCalculator.RunoffToCentrelineMm(topHandrailRunoffTop, handrailPipeOdMm):0.#}); " +
                        $"downturn to outer tip {topHandrailDownturnCheck:0} mm " +
                        $"(system line {TopHandrailCalculator.DownturnToCentrelineMm(topHandrailDownturnCheck, handrailPipeOdMm):0.#}). " +
                        "Corners = rake∩horizontal with native Mitre (FitterJoint2, gap 0).\n");
                    // The message describes this value as r/cos(θ) of the rake, worked out from
                    // the pipe diameter, the developed going and the actual rise, and uses it to
                    // show the centreline height on a flight.
                    double railVertRadius = TopHandrailCalculator.VerticalRadiusMm(
                        handrailPipeOdMm,
                        developedNosings.GoingMm,
                        developedNosings.ActualRiseMm);
                    ed.WriteMessage(
                        $"  Note: AS system line is CHS centreline. " +
                        $"Landing/FFL: TOP − {handrailPipeOdMm * 0.5:0.#}; " +
                        $"rake: TOP − r/cos(θ) = TOP − {railVertRadius:0.#} " +
                        $"(DIM to centreline on a {sectionDefaults.HandrailHeightAbovePitchMm:0} flight ≈ " +
                        $"{sectionDefaults.HandrailHeightAbovePitchMm - railVertRadius:0.#}).\n");
                    // The downturn line is printed only when the audit gives a number; NaN means
                    // there was no downturn to measure.
                    if (!double.IsNaN(topRailDim.BottomDownturnOuterMm))
                    {
                        ed.WriteMessage(
                            $"  Downturn outer tip: bottom={topRailDim.BottomDownturnOuterMm:0.#} " +
                            $"top={topRailDim.TopDownturnOuterMm:0.#} (want {topHandrailDownturnCheck:0}).\n");
                    }

                    // The plan position shows the start of the first mapped segment on each side,
                    // or n/a when that side has no segment.
                    HandrailSegment? leftRailForDim = railSegments.FirstOrDefault(s => s.IsLeft);
                    HandrailSegment? rightRailForDim = railSegments.FirstOrDefault(s => !s.IsLeft);
                    string leftPosText = leftRailForDim == null
                        ? "LH n/a"
                        : $"LH ({leftRailForDim.StartX:0.#},{leftRailForDim.StartY:0.#}) (offset {railOffsetLeftMm:0.#})";
                    string rightPosText = rightRailForDim == null
                        ? "RH n/a"
                        : $"RH ({rightRailForDim.StartX:0.#},{rightRailForDim.StartY:0.#}) (offset {railOffsetRightMm:0.#})";
                    ed.WriteMessage(
                        $"  Plan: {leftPosText} · {rightPosText}; " +
                        $"side-mount / wall → inboard knuckle; top-mount → on post centres.\n");
                    ed.WriteMessage(
                        $"  Plan runoff (nosing→CHS outer edge): bottom={topRailDim.BottomRunoffPlanMm:0.#} " +
                        $"top={topRailDim.TopRunoffPlanMm:0.#} " +
                        $"(centreline {topRailDim.BottomRunoffCentrelineMm:0.#}/{topRailDim.TopRunoffCentrelineMm:0.#}; " +
                        $"config/AD K min {300d:0.#} to OD end).\n");
                    if (topHandrailLoopCount > 0)
                    {
                        ed.WriteMessage(
                            $"\nGARNEFEN: {topHandrailLoopCount} top-mount loop return(s) after the {topHandrailRunoffBottom:0}/" +
                            $"{topHandrailRunoffTop:0} mm runoff (return is not the runoff).\n");
                    }
                    if (railAcceptance.Pass)
                    {
                        ed.WriteMessage(
                            "\n  HANDRAIL ACCEPTANCE: PASS — " +
                            $"{sectionDefaults.HandrailHeightOnLandingMm:0}/" +
                            $"{sectionDefaults.HandrailHeightAbovePitchMm:0}/" +
                            $"{sectionDefaults.HandrailHeightOnLandingMm:0}/" +
                            $"{sectionDefaults.HandrailHeightAbovePitchMm:0}/" +
                            $"{sectionDefaults.HandrailHeightOnLandingMm:0} + outer-edge runoff " +
                            $"{topHandrailRunoffBottom:0}/{topHandrailRunoffTop:0} + downturn " +
                            $"{(sectionDefaults.HandrailDownturnMm > 0 ? sectionDefaults.HandrailDownturnMm : 150d):0}.\n");
                    }
                    else
                    {
                        ed.WriteMessage("\n  HANDRAIL ACCEPTANCE: FAIL\n");
                        foreach (string fail in railAcceptance.Failures.Take(10))
                        {
                            ed.WriteMessage($"    - {fail}\n");
                        }
                    }
                    ed.WriteMessage(
                        "  Tip: erase previous Stair Handrail / Stair Construction before re-run if comparing.\n");
                    ed.WriteMessage(
                        "  Tip: after a new deploy, fully quit Advance Steel — NETLOAD cannot replace a loaded DLL.\n");
                    if (railErrors.Count > 0)
                    {
                        ed.WriteMessage($"\nWarning: {railErrors.Count} handrail beam(s) failed:\n");
                        foreach (string e in railErrors.Take(8))
                        {
                            ed.WriteMessage($"  - {e}\n");
                        }
                    }
                    if (mitreErrors.Count > 0)
                    {
                        ed.WriteMessage($"\nWarning: {mitreErrors.Count} handrail mitre(s) failed:\n");
                        foreach (string e in mitreErrors.Take(8))
                        {
                            ed.WriteMessage($"  - {e}\n");
                        }
                    }

                    // Handrail posts (SHS) on the stringer outboard face, with fins and M10
                    // fixings. Fail-soft.
                    bool createPosts = sectionDefaults.CreateHandrailPosts && (
                        input.SideNeedsStringerPosts(isLeft: true)
                        || input.SideNeedsStringerPosts(isLeft: false));
                    bool createBrackets = sectionDefaults.CreateHandrailWallBrackets && (
                        input.SideNeedsWallBrackets(isLeft: true)
                        || input.SideNeedsWallBrackets(isLeft: false));
                    IReadOnlyList<HandrailPostSpec> stringerPosts = Array.Empty<HandrailPostSpec>();
                    IReadOnlyList<AdvanceSteel.CreatedPostRef> postRefs = Array.Empty<AdvanceSteel.CreatedPostRef>();

                    double handrailPostSize = sectionDefaults.HandrailPostSizeMm > 0
                        ? sectionDefaults.HandrailPostSizeMm
                        : 50d;
                    // Segments shorter than 1 mm are not counted as requested top rails. They are
                    // counted separately as zero-length members for the audit.
                    int topRailReqPosts = topHandrailAll.Count(s => s.LengthMm >= 1.0);
                    // Despite its name, this counts created rail references whose segment is a
                    // loop return. The index check skips references that do not point inside
                    // railSegments.
                    int topRailCreatedPosts = railRefs.Count(r =>
                        r.SegmentIndex >= 0
                        && r.SegmentIndex < railSegments.Count
                        && railSegments[r.SegmentIndex].Kind is "BottomReturn" or "TopReturn");
                    int postReqPosts = 0;
                    int postCreatedPosts = 0;
                    int capPlateReqPosts = 0;
                    int capPlateCreatedPosts = 0;
                    IReadOnlyList<HandrailCapDetail> handrailCaps = Array.Empty<HandrailCapDetail>();
                    int pinReqPosts = 0;
                    int pinCreatedPosts = 0;
                    int kneeReqBays = 0;
                    int kneeCreatedBays = 0;
                    int kneeCutReqPosts = 0;
                    int kneeCutNativePosts = 0;
                    int kneeCutFallbackPosts = 0;
                    // Profile-related failures are counted from the rail errors here and added to
                    // by the posts and knee-rail steps, and they feed InvalidProfiles in the
                    // audit.
                    int invalidProfile = CountProfileFailures(railErrors);
                    int zeroLengthMembers = topHandrailAll.Count(s => s.LengthMm < 1.0);
                    if (createPosts)
                    {
                        tracker.BeginStage("handrail-posts");
                        // Soft stage: any exception, including the empty-result throw below, ends
                        // with "FAILED (soft)" and a warning, so the rail stage continues with the
                        // knee rail.
                        try
                        {
                            double postSizeMm = sectionDefaults.HandrailPostSizeMm > 0
                                ? sectionDefaults.HandrailPostSizeMm
                                : 50d;
                            double ptmPostWall = sectionDefaults.HandrailPostWallMm > 0
                                ? sectionDefaults.HandrailPostWallMm
                                : 4d;
                            double ptmPostFinAlong = sectionDefaults.HandrailPostFinAlongMm > 0
                                ? sectionDefaults.HandrailPostFinAlongMm
                                : 50d;
                            double ptmPostFinHeight = sectionDefaults.HandrailPostFinHeightMm > 0
                                ? sectionDefaults.HandrailPostFinHeightMm
                                : 150d;
                            double postFinThkMm = sectionDefaults.HandrailPostFinThicknessMm > 0
                                ? sectionDefaults.HandrailPostFinThicknessMm
                                : 10d;
                            // Menu value wins; otherwise the config key.
                            double ptmMaxCentres = input.HandrailPostMaxCentresMm >= 100
                                ? input.HandrailPostMaxCentresMm
                                : sectionDefaults.HandrailPostMaxCentresMm > 0
                                    ? sectionDefaults.HandrailPostMaxCentresMm
                                    : 1400d;
                            double ptmStringerPlateThk = sectionDefaults.StringerPlateThicknessMm > 0
                                ? sectionDefaults.StringerPlateThicknessMm
                                : 10d;
                            double ptmNoseOffsetUp = sectionDefaults.StringerNoseOffsetUpMm > 0
                                ? sectionDefaults.StringerNoseOffsetUpMm
                                : 15d;
                            double ptmTreadLenPosts = sectionDefaults.TopTreadLengthMm > 0
                                ? sectionDefaults.TopTreadLengthMm
                                : sectionDefaults.StringerTopStubMm >= 0
                                    ? sectionDefaults.StringerTopStubMm
                                    : 200d;
                            double ptmFrontPastNosePosts = sectionDefaults.StringerBottomFrontPastNoseMm >= 0
                                ? sectionDefaults.StringerBottomFrontPastNoseMm
                                : 70d;
                            IReadOnlyList<HandrailPostSpec> posts = uRun != null
                                ? uRun.Posts
                                : HandrailPostCalculator.Build(
                                    developedNosings,
                                    topHandrailAll,
                                    input,
                                    ptmStringerPlateThk,
                                    ptmNoseOffsetUp,
                                    postSizeMm,
                                    ptmPostWall,
                                    ptmPostFinAlong,
                                    ptmPostFinHeight,
                                    postFinThkMm,
                                    ptmMaxCentres,
                                    sectionDefaults.HandrailPostFinBelowNoseMm >= 0
                                        ? sectionDefaults.HandrailPostFinBelowNoseMm
                                        : 0d,
                                    ptmFrontPastNosePosts,
                                    ptmTreadLenPosts);
                            // This throw is caught by the posts stage's own catch, so the posts
                            // are skipped with a warning instead of failing the run.
                            if (posts.Count == 0)
                            {
                                throw new InvalidOperationException(
                                    "Stringer-mount handrail posts requested but calculator produced none " +
                                    "(check rail segments / max centres / flight length).");
                            }

                            stringerPosts = posts;
                            // RemovedClashingPosts is read from the calculator type itself, and
                            // the same value goes to the stage audit as DuplicatePostsRemoved.
                            if (HandrailPostCalculator.RemovedClashingPosts > 0)
                            {
                                ed.WriteMessage(
                                    $"\nGARNEFEN: removed {HandrailPostCalculator.RemovedClashingPosts} " +
                                    $"duplicate/clashing handrail post(s).\n");
                            }

                            IReadOnlyList<HandrailPostSpec> postsPlan = uRun != null
                                ? posts
                                : StairPlanMapper.MapPosts(posts, nosings);

                            // Top-mount end caps are calculated before the posts are created.
                            IReadOnlyList<HandrailCapDetail> capDetails = !(topMountLeftRail || topMountRightRail)
                                ? Array.Empty<HandrailCapDetail>()
                                : HandrailCapPlateCalculator.Build(
                                    postsPlan, railSegments, topMountLeftRail, topMountRightRail, handrailPipeOdMm);
                            handrailCaps = capDetails;

                            postReqPosts = postsPlan.Count;
                            (int postCount, int finCreated, int postBoltCount, string postProfile,
                                IReadOnlyList<string> postErrors, IReadOnlyList<AdvanceSteel.CreatedPostRef> postRefsLocal) =
                                AdvanceSteel.HandrailPostCreator.Create(postsPlan, sectionDefaults, capDetails);
                            postRefs = postRefsLocal;
                            postCreatedPosts = postCount;
                            invalidProfile += CountProfileFailures(postErrors);

                            tracker.EndStage("handrail-posts", postCount + finCreated + postBoltCount,
                                "Stair Handrail posts/Stair Handrail base plates");
                            ed.WriteMessage(
                                $"\nGARNEFEN: handrail post(s) — {postCount} SHS{postSizeMm:0}×{ptmPostWall:0} outboard on " +
                                $"Stair Handrail posts + {finCreated} fin " +
                                $"{ptmPostFinAlong:0}×{ptmPostFinHeight:0}×{postFinThkMm:0} on " +
                                $"Stair Handrail base plates + {postBoltCount}×2 M10 SET 8.8 through (35/80/35) " +
                                $"(equal centres/flight ≤{ptmMaxCentres:0}; landing equal separate; profile={postProfile}; " +
                                $"side-mount CHS inboard of posts).\n");
                            if (postErrors.Count > 0)
                            {
                                ed.WriteMessage($"\nWarning: {postErrors.Count} handrail-post part(s) failed:\n");
                                foreach (string p in postErrors.Take(8))
                                {
                                    ed.WriteMessage($"  - {p}\n");
                                }
                            }

                            // Caps and pins have their own try, so a cap failure leaves the post
                            // counts and references already set and only prints a warning.
                            if (capDetails.Count > 0)
                            {
                                capPlateReqPosts = capDetails.Count;
                                pinReqPosts = capDetails.Count;
                                try
                                {
                                    (int capCount, int pinCount, string capProfile, IReadOnlyList<string> capErrors) =
                                        AdvanceSteel.HandrailCapPlateCreator.Create(
                                            capDetails, sectionDefaults, railRefs, railSegments, postRefsLocal);
                                    capPlateCreatedPosts = capCount;
                                    pinCreatedPosts = pinCount;
                                    ed.WriteMessage(
                                        $"\nGARNEFEN: top-mount cap — {capCount} plate(s) 5 mm on the post centre, " +
                                        $"top face 60 mm clear under the CHS, {pinCount}× vertical Ø16 pin " +
                                        $"(rake: pin top against the CHS, pin bottom and post top on the cap plane)" +
                                        $"{(string.IsNullOrWhiteSpace(capProfile) ? "" : " (" + capProfile + ")")}.\n");
                                    foreach (string p in capErrors.Take(8))
                                    {
                                        ed.WriteMessage($"  - {p}\n");
                                    }
                                }
                                catch (Exception eCap)
                                {
                                    ed.WriteMessage($"\nWarning: top-mount cap plate / pin skipped — {eCap.Message}\n");
                                }
                            }
                        }
                        catch (Exception ePost)
                        {
                            tracker.EndStage("handrail-posts", 0, "FAILED (soft)");
                            ed.WriteMessage($"\nWarning: handrail posts skipped — {ePost.Message}\n");
                        }
                    }

                    // Knee rail: split into bays between the handrail posts.
                    if (sectionDefaults.CreateKneeRail)
                    {
                        tracker.BeginStage("knee-rail");
                        try
                        {
                            double kneeAboveFlight = sectionDefaults.HandrailHeightAbovePitchMm > 0
                                ? sectionDefaults.HandrailHeightAbovePitchMm
                                : 900d;
                            double kneeAboveLand = sectionDefaults.HandrailHeightOnLandingMm > 0
                                ? sectionDefaults.HandrailHeightOnLandingMm
                                : 1000d;
                            double kneeAbovePitch = sectionDefaults.KneeRailHeightAbovePitchMm > 0
                                ? sectionDefaults.KneeRailHeightAbovePitchMm
                                : 450d;
                            // The landing knee-rail height is derived from the flight and landing
                            // rail heights and the knee height above pitch. It is printed next to
                            // the flight value.
                            double kneeLandingH = KneeRailCalculator.LandingHeightFromTop(
                                kneeAboveFlight, kneeAboveLand, kneeAbovePitch);
                            double kneeOd = sectionDefaults.KneeRailOuterDiameterMm > 0
                                ? sectionDefaults.KneeRailOuterDiameterMm
                                : 33.7;
                            double kneeTreadLenGuard = sectionDefaults.TopTreadLengthMm > 0
                                ? sectionDefaults.TopTreadLengthMm
                                : sectionDefaults.StringerTopStubMm >= 0
                                    ? sectionDefaults.StringerTopStubMm
                                    : 200d;
                            double kneeFrontPastNose = sectionDefaults.StringerBottomFrontPastNoseMm >= 0
                                ? sectionDefaults.StringerBottomFrontPastNoseMm
                                : 70d;
                            double kneeFinAlong = sectionDefaults.HandrailPostFinAlongMm > 0
                                ? sectionDefaults.HandrailPostFinAlongMm
                                : 50d;
                            double kneeFinHeight = sectionDefaults.HandrailPostFinHeightMm > 0
                                ? sectionDefaults.HandrailPostFinHeightMm
                                : 150d;
                            double kneeNoseOffsetUp = sectionDefaults.StringerNoseOffsetUpMm > 0
                                ? sectionDefaults.StringerNoseOffsetUpMm
                                : 15d;
                            IReadOnlyList<KneeRailPiece> kneePieces = uRun != null
                                ? uRun.KneePieces
                                : KneeRailCalculator.SplitBetweenPosts(
                                    KneeRailCalculator.Build(
                                        developedNosings,
                                        input,
                                        kneeAboveFlight,
                                        kneeAboveLand,
                                        kneeAbovePitch,
                                        kneeOd,
                                        ptmPlateThk,
                                        handrailPostSize,
                                        kneeFinAlong,
                                        kneeFinHeight,
                                        kneeNoseOffsetUp,
                                        kneeFrontPastNose,
                                        kneeTreadLenGuard),
                                    stringerPosts,
                                    handrailPostSize,
                                    50d);
                            // As with the top rails, pieces under 1 mm are excluded from the
                            // requested bays and added to the zero-length count. Cut requests
                            // count each start and each end cut separately.
                            kneeReqBays = kneePieces.Count(p => p.Segment.LengthMm >= 1.0);
                            kneeCutReqPosts = kneePieces.Count(p => p.CutStartAtPost)
                                              + kneePieces.Count(p => p.CutEndAtPost);
                            zeroLengthMembers += kneePieces.Count(p => p.Segment.LengthMm < 1.0);

                            // No pieces is treated as a skip, not a failure: the stage ends with
                            // count 0 and the note that a wall mount gives a grab rail only.
                            if (kneePieces.Count == 0)
                            {
                                tracker.EndStage("knee-rail", 0, "skipped");
                                ed.WriteMessage(
                                    "\nGARNEFEN: knee rail skipped — no side/top-mount handrail " +
                                    "(wall mount = grab rail only).\n");
                            }
                            else
                            {
                                (int kneeCreated, string kneeProfile, IReadOnlyList<string> kneeErrors,
                                    int kneeNativeCuts, int kneeFallbackCuts) =
                                    AdvanceSteel.KneeRailCreator.Create(
                                        uRun != null
                                            ? kneePieces
                                            : StairPlanMapper.MapKneePieces(kneePieces, nosings),
                                        sectionDefaults,
                                        posts: postRefs);
                                kneeCreatedBays = kneeCreated;
                                kneeCutNativePosts = kneeNativeCuts;
                                kneeCutFallbackPosts = kneeFallbackCuts;
                                invalidProfile += CountProfileFailures(kneeErrors);
                                tracker.EndStage("knee-rail", kneeCreated, "Stair Knee rail");
                                ed.WriteMessage(
                                    $"\nGARNEFEN: knee rail(s) — {kneeCreated} CHS{kneeOd:0.#} bay(s) on " +
                                    $"Stair Knee rail (profile={kneeProfile}; " +
                                    $"TOP height flight={kneeAbovePitch:0.#} / landing={kneeLandingH:0.#}; " +
                                    $"system line post centre to post centre; " +
                                    $"native FitterJoint cut-at-object {kneeNativeCuts} (post stays, rail cut), AngleOnY fallback {kneeFallbackCuts}).\n");
                                if (kneeErrors.Count > 0)
                                {
                                    ed.WriteMessage($"\nWarning: {kneeErrors.Count} knee-rail part(s) failed:\n");
                                    foreach (string p in kneeErrors.Take(8))
                                    {
                                        ed.WriteMessage($"  - {p}\n");
                                    }
                                }
                            }
                        }
                        catch (Exception eKnee)
                        {
                            tracker.EndStage("knee-rail", 0, "FAILED (soft)");
                            ed.WriteMessage($"\nWarning: knee rail skipped — {eKnee.Message}\n");
                        }
                    }

                    // Explicit summary counters per handrail stage.
                    ed.WriteMessage(
                        "\nGARNEFEN handrail create counts (Advance Steel objects only):\n" +
                        $"  TOP RAIL     requested: {topRailReqPosts}  created: {railCreated}  failed: {railErrors.Count}\n" +
                        $"  POSTS        requested: {postReqPosts}  created: {postCreatedPosts}  failed: {Math.Max(0, postReqPosts - postCreatedPosts)}\n" +
                        $"  KNEE RAIL    requested: {kneeReqBays}  created: {kneeCreatedBays}  failed: {Math.Max(0, kneeReqBays - kneeCreatedBays)}\n" +
                        $"  CAP PLATES   requested: {capPlateReqPosts}  created: {capPlateCreatedPosts}  failed: {Math.Max(0, capPlateReqPosts - capPlateCreatedPosts)}\n" +
                        $"  Ø16 PINS     requested: {pinReqPosts}  created: {pinCreatedPosts}  failed: {Math.Max(0, pinReqPosts - pinCreatedPosts)}\n" +
                        $"  LOOP RETURNS requested: {topHandrailLoopCount}  created: {topRailCreatedPosts}  failed: {Math.Max(0, topHandrailLoopCount - topRailCreatedPosts)}\n");

                    // Missing pins are added to InvalidProfiles. Duplicate posts still remaining
                    // are reported as 0, and only the calculator's removed count is passed.
                    // LoopLayout is given only on the calculated path with a top-mount side.
                    HandrailStageAudit handrailStageAudit = HandrailStageAuditCalculator.Evaluate(
                        new HandrailStageAuditInput
                        {
                            Rails = topHandrailAll,
                            Acceptance = railAcceptance,
                            Dim = topRailDim,
                            RunoffBottomMm = topHandrailRunoffBottom,
                            RunoffTopMm = topHandrailRunoffTop,
                            ExpectLeft = input.CreatesLeftHandrail,
                            ExpectRight = input.CreatesRightHandrail,
                            TopRailsRequested = topRailReqPosts,
                            TopRailsCreated = railCreated,
                            LoopsRequested = topHandrailLoopCount,
                            LoopsCreated = topRailCreatedPosts,
                            PostsRequested = postReqPosts,
                            PostsCreated = postCreatedPosts,
                            DuplicatePostsRemaining = 0,
                            DuplicatePostsRemoved = HandrailPostCalculator.RemovedClashingPosts,
                            KneeBaysRequested = kneeReqBays,
                            KneeBaysCreated = kneeCreatedBays,
                            KneeCutsRequested = kneeCutReqPosts,
                            KneeCutsNative = kneeCutNativePosts,
                            KneeCutsFallback = kneeCutFallbackPosts,
                            CapPlatesRequested = capPlateReqPosts,
                            CapPlatesCreated = capPlateCreatedPosts,
                            PinsRequested = pinReqPosts,
                            PinsCreated = pinCreatedPosts,
                            Caps = handrailCaps,
                            TopMountPinsRequired = topMountLeftRail || topMountRightRail,
                            LoopLayout = (topMountLeftRail || topMountRightRail) && uRun == null
                                ? developedNosings
                                : null,
                            InvalidProfiles = invalidProfile + Math.Max(0, pinReqPosts - pinCreatedPosts),
                            ZeroLengthMembers = zeroLengthMembers
                        });
                    ed.WriteMessage("\n" +
                        HandrailStageAuditCalculator.Format(handrailStageAudit) + "\n");

                    // Soft stage like the posts: a failure or an empty result prints a warning and
                    // ends the stage with "FAILED (soft)".
                    if (createBrackets)
                    {
                        tracker.BeginStage("handrail-brackets");
                        try
                        {
                            // Wall-mount support brackets: arm under the rail plus disk on the wall.
                            double wallBracketMax = input.HandrailPostMaxCentresMm >= 100
                                ? input.HandrailPostMaxCentresMm
                                : sectionDefaults.HandrailWallBracketMaxCentresMm > 0
                                    ? sectionDefaults.HandrailWallBracketMaxCentresMm
                                    : sectionDefaults.HandrailPostMaxCentresMm > 0
                                        ? sectionDefaults.HandrailPostMaxCentresMm
                                        : 1400d;
                            // A blank block name becomes "Drawn", and other names are trimmed
                            // before they are passed to the calculator.
                            string bracketBlock = string.IsNullOrWhiteSpace(sectionDefaults.HandrailWallBracketBlockName)
                                ? "Drawn"
                                : sectionDefaults.HandrailWallBracketBlockName.Trim();
                            IReadOnlyList<HandrailBracketSpec> brackets = uRun != null
                                ? uRun.Brackets
                                : HandrailBracketCalculator.Build(
                                    developedNosings,
                                    topHandrailAll,
                                    input,
                                    wallBracketMax,
                                    70d,
                                    200d,
                                    50d,
                                    bracketBlock);
                            if (brackets.Count == 0)
                            {
                                throw new InvalidOperationException(
                                    "Wall-mount handrail brackets requested but calculator produced none " +
                                    "(check rail segments / max centres / flight length).");
                            }

                            (int bracketCount, _, IReadOnlyList<string> bracketErrors) =
                                AdvanceSteel.HandrailBracketCreator.Create(
                                    uRun != null
                                        ? brackets
                                        : StairPlanMapper.MapBrackets(brackets, nosings),
                                    sectionDefaults);
                            tracker.EndStage("handrail-brackets", bracketCount,
                                "Stair Handrail brackets");

                            ed.WriteMessage(
                                $"\nGARNEFEN: wall handrail bracket(s) — {bracketCount} drawn disk+arm on " +
                                "Stair Handrail brackets " +
                                "(Ø80 disk, 4× M5 ISO 10642-Setless inverted / bracket, round holes; " +
                                $"arm under CHS42.4; standoff {HandrailBracketCalculator.StandOffMm(60d, 42.4):0.#} mm; " +
                                $"equal centres ≤{wallBracketMax:0}).\n");
                            if (bracketErrors.Count > 0)
                            {
                                ed.WriteMessage($"\nWarning: {bracketErrors.Count} handrail-bracket part(s) failed:\n");
                                foreach (string p in bracketErrors.Take(8))
                                {
                                    ed.WriteMessage($"  - {p}\n");
                                }
                            }
                        }
                        catch (Exception eBr)
                        {
                            tracker.EndStage("handrail-brackets", 0, "FAILED (soft)");
                            ed.WriteMessage($"\nWarning: wall handrail brackets skipped — {eBr.Message}\n");
                        }
                    }
                }
                catch (Exception eRail)
                {
                    tracker.Fail("handrail", eRail);
                    throw;
                }
            }

            // Mid-landing support columns: SHS with base plate, cap end plate and optional brace.
            if (sectionDefaults.CreateLandingSupportColumns && developedNosings.IntermediateLandingStartsLeft.Count > 0)
            {
                tracker.BeginStage("landing-columns");
                try
                {
                    double ptmColPlateThk = sectionDefaults.StringerPlateThicknessMm > 0
                        ? sectionDefaults.StringerPlateThicknessMm
                        : 10d;
                    double ptmColPlateDepth = sectionDefaults.StringerPlateDepthMm > 0
                        ? sectionDefaults.StringerPlateDepthMm
                        : 250d;
                    double ptmColNoseOffsetUp = sectionDefaults.StringerNoseOffsetUpMm > 0
                        ? sectionDefaults.StringerNoseOffsetUpMm
                        : 15d;
                    double ptmColShsSize = sectionDefaults.LandingColumnShsSizeMm > 0
                        ? sectionDefaults.LandingColumnShsSizeMm
                        : 80d;
                    double ptmColShsWall = sectionDefaults.LandingColumnShsWallMm > 0
                        ? sectionDefaults.LandingColumnShsWallMm
                        : 5d;
                    double ptmColBaseSize = sectionDefaults.LandingColumnBasePlateSizeMm > 0
                        ? sectionDefaults.LandingColumnBasePlateSizeMm
                        : 200d;
                    double ptmColBaseThk = sectionDefaults.LandingColumnBasePlateThicknessMm > 0
                        ? sectionDefaults.LandingColumnBasePlateThicknessMm
                        : 10d;
                    double ptmColEndW = sectionDefaults.LandingColumnEndPlateWidthMm > 0
                        ? sectionDefaults.LandingColumnEndPlateWidthMm
                        : 220d;
                    double ptmColEndH = sectionDefaults.LandingColumnEndPlateHeightMm > 0
                        ? sectionDefaults.LandingColumnEndPlateHeightMm
                        : 120d;
                    double ptmColEndThk = sectionDefaults.LandingColumnEndPlateThicknessMm > 0
                        ? sectionDefaults.LandingColumnEndPlateThicknessMm
                        : 10d;
                    bool leftRightIndexedColumns = nosings.RunKind == StairRunKind.LShape;

                    IReadOnlyList<LandingSupportColumnSpec> columns = uRun != null
                        ? uRun.Columns
                        : LandingSupportColumnCalculator.Build(
                            developedNosings,
                            ptmColPlateThk,
                            ptmColPlateDepth,
                            ptmColNoseOffsetUp,
                            ptmColShsSize,
                            ptmColShsWall,
                            ptmColBaseSize,
                            ptmColBaseThk,
                            ptmColEndW,
                            ptmColEndH,
                            ptmColEndThk,
                            endPlateBelowStringerMm: 0d,
                            atLandingEnd: false);
                    IReadOnlyList<LandingColumnBraceSpec> landingBraces = Array.Empty<LandingColumnBraceSpec>();
                    // Braces are calculated only on the non-assembly path; assembly runs never get
                    // them here.
                    if (sectionDefaults.CreateLandingColumnBrace && uRun == null)
                    {
                        double ptmBraceW = sectionDefaults.LandingColumnBraceWidthMm > 0
                            ? sectionDefaults.LandingColumnBraceWidthMm
                            : 80d;
                        double ptmBraceThk = sectionDefaults.LandingColumnBraceThicknessMm > 0
                            ? sectionDefaults.LandingColumnBraceThicknessMm
                            : 10d;
                        double ptmBraceClear = sectionDefaults.LandingColumnBraceClearBelowStringerMm >= 0
                            ? sectionDefaults.LandingColumnBraceClearBelowStringerMm
                            : 10d;
                        landingBraces = LandingColumnBraceCalculator.Build(
                            columns,
                            ptmBraceW,
                            ptmBraceThk,
                            ptmBraceClear);
                    }

                    (int colPartCount, int basePlateCount, int endPlateCount, int holdBoltCount,
                        string colProfile, IReadOnlyList<string> colErrors) =
                        AdvanceSteel.LandingSupportColumnCreator.Create(
                            uRun != null ? columns : StairPlanMapper.MapColumns(columns, nosings),
                            sectionDefaults,
                            stringerRefs);
                    // Any column plate error is raised as a hard failure, listing up to four
                    // errors joined with " | ".
                    if (colErrors.Count > 0)
                    {
                        throw new InvalidOperationException(
                            $"Landing column plate(s) failed: {string.Join(" | ", colErrors.Take(4))}");
                    }

                    // EP1 bolts into the stringers are soft-fail: warn only.
                    if (endPlateCount > 0 && holdBoltCount == 0)
                    {
                        ed.WriteMessage(
                            "\nWarning: EP1 4× M16 SET into the stringers were not placed " +
                            "(check splice overlap).\n");
                    }
                    // Every column must have one base plate and one end plate. For example, 2 SHS,
                    // 2 BP and 1 EP throws and fails the run at "landing-columns".
                    if (basePlateCount != colPartCount || endPlateCount != colPartCount)
                    {
                        throw new InvalidOperationException(
                            $"Landing column part counts mismatch " +
                            $"(SHS={colPartCount}, BP={basePlateCount}, EP={endPlateCount}).");
                    }

                    int braceCreated = 0;
                    if (landingBraces.Count > 0)
                    {
                        (braceCreated, IReadOnlyList<string> braceErrors) =
                            AdvanceSteel.LandingColumnBraceCreator.Create(
                                StairPlanMapper.MapLandingBraces(landingBraces, nosings),
                                sectionDefaults);
                        if (braceErrors.Count > 0)
                        {
                            ed.WriteMessage($"\nWarning: {braceErrors.Count} landing brace(s) failed:\n");
                            foreach (string p in braceErrors.Take(4))
                            {
                                ed.WriteMessage($"  - {p}\n");
                            }
                        }
                    }

                    tracker.EndStage(
                        "landing-columns",
                        colPartCount + basePlateCount + endPlateCount + braceCreated,
                        "Stair Columns/Stair Column plates/Stair Base plates/Stair Bracing");
                    // holdBoltCount is multiplied by two for the printed bolt count, and the
                    // bracketed tail depends on whether the run is an L-shape.
                    ed.WriteMessage(
                        $"\nGARNEFEN: landing support column(s) — {colPartCount} SHS{ptmColShsSize:0}×{ptmColShsWall:0} on " +
                        $"Stair Columns + {basePlateCount} BP{ptmColBaseSize:0}×{ptmColBaseThk:0} on " +
                        $"Stair Base plates + {endPlateCount} EP{ptmColEndW:0}×{ptmColEndH:0}×{ptmColEndThk:0} on " +
                        "Stair Column plates" +
                        (holdBoltCount > 0 ? $" + {holdBoltCount * 2}× M16 SET 8.8 EP→stringer (150×60, nuts inboard)" : string.Empty) +
                        (braceCreated > 0
                            ? $" + {braceCreated} FL80×10 brace on Stair Bracing"
                            : string.Empty) +
                        (leftRightIndexedColumns
                            ? $" (L landing assembly, {colPartCount} legs; profile={colProfile}).\n"
                            : $" (mid-landing split; inboard of stringers; profile={colProfile}).\n"));
                }
                catch (Exception eCol)
                {
                    tracker.Fail("landing-columns", eCol);
                    throw;
                }
            }

            // Reached only when no hard stage failed. Soft failures show in the summary through
            // their "FAILED (soft)" notes.
            var summary = tracker.FormatSummary();
            ed.WriteMessage($"\nGARNEFEN complete. Created: {summary}\n");

            // The log is written on success too, with a null exception. The path is printed only
            // in debug mode, whereas a failure always prints it.
            string logPath = StairRunLogger.Write(tracker, BuildInfo.SummaryLine, null);
            if (dev)
            {
                ed.WriteMessage($"Log: {logPath}\n");
            }

            // The store has its own try so that a storage failure does not fail a stair that is
            // already in the model. The method still returns true. GARNEFENUPDATE then works from
            // whatever was stored by an earlier run, if anything.
            try
            {
                // Finish returns the handles captured since BeginCapture, which was after the
                // erase, so only this run's objects are stored.
                IReadOnlyList<string> createdHandles = capture != null
                    ? capture.Finish()
                    : Array.Empty<string>();
                capture = null;

                var live = new StairLastRunJob
                {
                    Input = input,
                    InsertX = pt.X,
                    InsertY = pt.Y,
                    InsertZ = pt.Z
                };
                // Both the handles and the job are saved. GARNEFENUPDATE erases by the stored
                // handles and re-places from the stored job, so saving only one of them leaves an
                // update that cannot work as described.
                StairLastRunStore.Save(doc, createdHandles);
                StairLastRunStore.SaveJob(doc, live);
                // Zero captured handles is only warned about. The job is still saved, so a later
                // update still re-places the stair.
                ed.WriteMessage(createdHandles.Count > 0
                    ? $"\n  Stair Live: stored {createdHandles.Count} object(s) for this run.\n"
                    : "\n  Stair Live: warning — no new handles captured; the next Live update still wipes leftover Stair-layer objects in this run’s box before placing.\n");

                // The Live window opens only after both saves succeed, and a failure to open it is
                // reported without failing the run.
                if (openLive)
                {
                    try
                    {
                        StairLiveWindow.ShowFor(live);
                        ed.WriteMessage("\nStair Live is open — change FFL, landing after riser, or LH/RH handrail to update this stair.\n");
                    }
                    catch (Exception eLive)
                    {
                        ed.WriteMessage(
                            $"\n  Stair Live did not open ({eLive.GetType().Name}: {eLive.Message}). Type GARNEFENLIVE.\n");
                    }
                }
            }
            catch (Exception eStore)
            {
                ed.WriteMessage(
                    $"\n  Stair Live: could not store this run ({eStore.GetType().Name}: {eStore.Message}). " +
                    "The stair is in the model; type GARNEFENLIVE after a successful store, or place again.\n");
            }

            // True means the stair was built. It holds even when soft stages or the store failed,
            // since those only print warnings.
            return true;
        }
        catch (Exception ex)
        {
            // A stage that already called Fail keeps its name. Anything else, such as a calculator
            // throwing outside a stage's try, is attributed to "command".
            if (!tracker.HasFailed)
            {
                tracker.Fail("command", ex);
            }

            string logPath = StairRunLogger.Write(tracker, BuildInfo.SummaryLine, ex);
            ed.WriteMessage(
                $"\nGARNEFEN FAILED at stage '{tracker.FailedStage}': {ex.GetType().Name}: {ex.Message}\n");
            if (ex.InnerException != null)
            {
                ed.WriteMessage($"  Inner: {ex.InnerException.Message}\n");
            }

            ed.WriteMessage($"  Diagnostic log: {logPath}\n");
            return false;
        }
        finally
        {
            // Dispose runs only when capture was not finished, which is any exit between
            // BeginCapture and the store step.
            capture?.Dispose();
            // Always cleared, including after a refusal or a failure. Otherwise GARNEFEN would
            // keep reporting that placement is in progress and never reshow the panel.
            _placementInProgress = false;
            // Mirrors the hide at the start. The reuse path (GARNEFENUPDATE) never hid the panel,
            // so it does not reshow it.
            if (reuse == null)
            {
                // The panel is reshown by checking _modelessUi at this point, so a panel closed
                // during the placement, which cleared the field, is not brought back.
                RestoreStairUiAfterPlacement();
            }
        }
    }

    /// <summary>
    /// World coordinates of an insertion point. GARNEFENUPDATE fills it from the stored job, and
    /// CreateStairInModel uses it as the point without prompting.
    /// </summary>
    internal readonly record struct StairPlacement(double X, double Y, double Z);

    /// <summary>
    /// Counts errors that mention a profile, a section, RD16 or "could not be found", ignoring
    /// case. Each error counts at most once, however many keywords it holds; null, empty and blank
    /// entries count 0. Example: ["Profile X missing", "section not found", "weld failed"] gives 2.
    /// </summary>
    private static int CountProfileFailures(IReadOnlyList<string>? errors)
    {
        if (errors == null || errors.Count == 0)
        {
            return 0;
        }

        int n = 0;
        foreach (string? e in errors)
        {
            if (string.IsNullOrWhiteSpace(e))
            {
                continue;
            }

            if (e.Contains("profile", StringComparison.OrdinalIgnoreCase)
                || e.Contains("section", StringComparison.OrdinalIgnoreCase)
                || e.Contains("RD16", StringComparison.OrdinalIgnoreCase)
                || e.Contains("could not be found", StringComparison.OrdinalIgnoreCase))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Reads the panel at call time and queues the hide on its dispatcher. Errors while queuing are
    /// swallowed so the placement can go ahead.
    /// </summary>
    private static void HideStairUiForPlacement()
    {
        StairWindow? ui = _modelessUi;
        if (ui == null)
        {
            return;
        }

        try
        {
            ui.Dispatcher.BeginInvoke(new Action(ui.Hide));
        }
        catch
        {
            // best effort — placement still proceeds; user can close manually
        }
    }

    /// <summary>
    /// Queued like the hide. Show is called only when the window is not already visible, so a panel
    /// the user reopened during the placement is left as it is.
    /// </summary>
    private static void RestoreStairUiAfterPlacement()
    {
        StairWindow? ui = _modelessUi;
        if (ui == null)
        {
            return;
        }

        try
        {
            ui.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ui.IsVisible)
                {
                    ui.Show();
                }
            }));
        }
        catch
        {
            // best effort
        }
    }
    
}
