/*
 * Registers the AutoCAD commands that open the balustrade dialog, place a run from a JSON job,
 * reopen the live window and update the last run in place. Placement and update both go through
 * PlaceCore. PlaceCore builds a layout with TalnevelCalculator, creates objects with
 * TalnevelCreator and records the handles created during that call. It then saves those handles
 * and the job in the drawing through TalnevelLastRunStore. Update and live read that stored job
 * back, and update sets ReplaceLast so that PlaceCore erases the stored objects before placing
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.AdvanceSteel;
using NorbeZa.Support;
using NorbeZa.UI;

namespace NorbeZa.Talnevel
{
    public sealed class TalnevelCommands
    {
        /// <summary>
        /// Absolute path handed to LispCommandBridge.LoadThenCall; relocating the LISP file means
        /// changing this constant.
        /// </summary>
        public const string TalnevelLispPath = @"D:\Projects\Machine information\lisp\as_talnevel\AP_TALNEVEL.lsp";

        /// <summary>
        /// CommandFlags.Session runs the command in application context, so it can run even when no
        /// document command is active.
        /// </summary>
        [CommandMethod("APTALNEVEL", CommandFlags.Session)]
        public void OpenCreateDialog()
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            // Passes the LISP file, the two function names and the fallback message on to the
            // bridge; the message tells the user to reload and retry.
            LispCommandBridge.LoadThenCall(
                doc,
                TalnevelLispPath,
                "APMR:dialog",
                "APMR:run-command",
                "APTALNEVEL: LISP dialog not loaded. Type APSRELOAD, then APTALNEVEL again.");
        }

        /// <summary>
        /// Recomputed on every read, so the file APTALNEVELPLACE looks for depends on the active
        /// drawing and whether it has a project session at that moment; without one it falls back
        /// to the user's temp folder.
        /// </summary>
        public static string JobFilePath
        {
            get
            {
                Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && DaldeVexProjectSession.TryGet(doc, out DaldeVexProjectPaths paths))
                    return Path.Combine(paths.CalculationFolder, "APTALNEVEL_job.json");
                return Path.Combine(Path.GetTempPath(), "APTALNEVEL_job.json");
            }
        }

        [CommandMethod("APTALNEVELPLACE", CommandFlags.Modal)]
        public void PlaceFromJob()
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;
            if (doc == null || ed == null)
                return;

            string path = JobFilePath;
            // A missing job file stops the command before any deserialization or model change.
            if (!File.Exists(path))
            {
                ed.WriteMessage($"\nAPTALNEVELPLACE: job file not found:\n  {path}\nRun APTALNEVEL first.\n");
                return;
            }

            TalnevelInput? input;
            try
            {
                // Case-insensitive matching lets JSON keys in any casing bind to TalnevelInput;
                // read and parse errors are both caught below and only reported.
                input = JsonSerializer.Deserialize<TalnevelInput>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nAPTALNEVELPLACE: could not read job JSON: {ex.Message}\n");
                return;
            }

            // A JSON literal null deserializes without throwing but yields null, so it gets its
            // own message.
            if (input == null)
            {
                ed.WriteMessage("\nAPTALNEVELPLACE: empty job.\n");
                return;
            }

            // openLive is true here, so a successful placement also opens the live window.
            PlaceCore(doc, ed, input, openLive: true);
        }

        [CommandMethod("APTALNEVELUPDATE", CommandFlags.Modal)]
        public void UpdateLive()
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;
            if (doc == null || ed == null)
                return;

            // The open live window's pending edits take precedence; the job stored in the drawing
            // is used only when no window is open or BuildPending returns null.
            TalnevelInput? pending = TalnevelLiveWindow.ActiveInstance?.BuildPending()
                ?? TalnevelLastRunStore.LoadJob(doc);

            if (pending == null)
            {
                TalnevelLiveWindow.ActiveInstance?.SetBusy(false, "No last balustrade in this drawing. Run APTALNEVEL first.");
                ed.WriteMessage("\nAPTALNEVELUPDATE: no last balustrade job in this drawing. Run APTALNEVEL first.\n");
                return;
            }

            // Forces replacement even if the stored job was saved with ReplaceLast false, so the
            // previous run is erased instead of duplicated. This mutates pending, and PlaceCore
            // saves it back with the flag set.
            pending.ReplaceLast = true;
            TalnevelLiveWindow.ActiveInstance?.SetBusy(true, "Updating model…");

            try
            {
                bool ok = PlaceCore(doc, ed, pending, openLive: false);
                // Runs regardless of ok, but its result only feeds the success status text;
                // PlaceCore has already built its own layout.
                TalnevelResult live = TalnevelCalculator.Build(pending);
                string status = ok
                    ? TalnevelCalculator.FormatLiveUpdated(pending, live)
                    : "Update refused — see the command line.";
                TalnevelLiveWindow.ActiveInstance?.SetBusy(false, status);
            }
            catch (Exception ex)
            {
                TalnevelLiveWindow.ActiveInstance?.SetBusy(false, "Update failed: " + ex.Message);
                ed.WriteMessage($"\nAPTALNEVELUPDATE failed: {ex.Message}\n");
            }
        }

        [CommandMethod("APTALNEVELLIVE", CommandFlags.Session)]
        public void OpenLive()
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;
            if (doc == null || ed == null)
                return;

            TalnevelInput? last = TalnevelLastRunStore.LoadJob(doc);
            if (last == null)
            {
                ed.WriteMessage("\nAPTALNEVELLIVE: place a balustrade first (APTALNEVEL), then this window stays linked.\n");
                return;
            }

            TalnevelLiveWindow.ShowFor(last);
            ed.WriteMessage("\nMezz Balustrade Live open — change centres, ticks or system to update the last run.\n");
        }

        /// <summary>
        /// Order matters: layout check, then erase of the previous run, then captured creation,
        /// then saving handles and job. It returns false if the layout has fewer than two posts,
        /// the erase throws, or creation throws.
        /// </summary>
        private static bool PlaceCore(
            Document doc,
            Editor ed,
            TalnevelInput input,
            bool openLive)
        {
            ed.WriteMessage("\nStair Generator 0.22.50 — Mezz Balustrade 3D place…\n");
            TalnevelResult layout = TalnevelCalculator.Build(input);
            // With zero or one post nothing is erased or created; layout.Message is printed as the
            // reason.
            if (layout.Posts.Count < 2)
            {
                ed.WriteMessage($"\nAPTALNEVEL: {layout.Message}\n");
                return false;
            }

            ed.WriteMessage($"\nAPTALNEVEL: {layout.Message}\n");

            // Erasing happens before creation so the old objects are gone before new ones appear;
            // any erase exception aborts the placement entirely.
            if (input.ReplaceLast)
            {
                try
                {
                    TalnevelLastRunStore.EraseOutcome erased = TalnevelLastRunStore.EraseStored(doc);
                    // A count of zero is reported as no stored run, without distinguishing a run
                    // whose objects were already deleted by hand.
                    if (erased.Objects > 0)
                    {
                        ed.WriteMessage(
                            $"\n  Replace last: erased {erased.Objects} object(s) from the previous APTALNEVEL run" +
                            $" (stored {erased.Stored}, leftover {erased.Leftover}).\n");
                    }
                    else
                    {
                        ed.WriteMessage("\n  Replace last: no previous APTALNEVEL run stored in this drawing.\n");
                    }
                }
                catch (Exception erEx)
                {
                    ed.WriteMessage(
                        $"\n  Replace last failed ({erEx.GetType().Name}: {erEx.Message}) — not placing on top of the old rail.\n");
                    return false;
                }
            }

            // capture is set to null right after Finish, so the finally block disposes it only
            // when Create or Finish threw.
            CadCreatedHandleCapture? capture = null;
            try
            {
                capture = TalnevelLastRunStore.BeginCapture(doc);
                TalnevelCreator.PlaceResult result = TalnevelCreator.Create(input, layout);
                IReadOnlyList<string> rawHandles = capture.Finish();
                capture = null;

                // Handles are deduplicated ignoring case and blanks are dropped; for example
                // "1A3", "1a3" and " " leave one stored handle.
                var uniq = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string h in rawHandles)
                {
                    if (!string.IsNullOrWhiteSpace(h))
                        uniq.Add(h);
                }

                // The handle list and the job are saved only after Create succeeded, so a failed
                // placement leaves the previous stored run in place.
                TalnevelLastRunStore.Save(doc, uniq.ToList());
                TalnevelLastRunStore.SaveJob(doc, input);

                WriteComplete(ed, input, layout, result, uniq.Count);

                // A failure to open the live window is reported but does not turn a completed
                // placement into a failure.
                if (openLive)
                {
                    try
                    {
                        TalnevelLiveWindow.ShowFor(input);
                        ed.WriteMessage("\nMezz Balustrade Live is open — change centres, ticks or system to update this run.\n");
                    }
                    catch (Exception liveEx)
                    {
                        ed.WriteMessage($"\nMezz Balustrade Live did not open ({liveEx.GetType().Name}: {liveEx.Message}). Type APTALNEVELLIVE.\n");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nAPTALNEVEL failed: {ex.Message}\n");
                return false;
            }
            finally
            {
                // Exceptions from Dispose are swallowed so they cannot replace the return value or
                // the exception already being handled.
                try
                {
                    capture?.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Prints one of two fixed summaries chosen by input.IsFoh, filling in counts and profiles
        /// from result. It then prints the BOM and creator notes, an FFL sanity warning and the
        /// handle-capture status.
        /// </summary>
        private static void WriteComplete(
            Editor ed,
            TalnevelInput input,
            TalnevelResult layout,
            TalnevelCreator.PlaceResult result,
            int storedHandles)
        {
            if (input.IsFoh)
            {
                ed.WriteMessage(
                    $"\nAPTALNEVEL complete ({BuildInfo.SemanticVersion}) — FOH Fastec stainless + glass:\n" +
                    $"  Posts {result.Posts} ({"34.1620.486.S"} / {(input.FohUseCornerEnds ? "34.1630.486.S" : "34.1610.486.S")}) " +
                    $"native standing CHS 48.3×2.6 on FFL on {"FOH Posts"} (gray)\n" +
                    $"  Base plates {result.BasePlates} on {"FOH Base plates"} (Baseplate) + 2× {FastenerCatalog.CskM10x70Stainless.ItemNumber} CSK through chipboard into the UB on {"FOH Bolts"}.\n" +
                    $"  Top CHS {result.TopRails} {"34.1900.482.S"} Ø48.3×2.0 on {"Mezz Stainless"} (gray)  [{result.RailProfile}]\n" +
                    $"  Glass {result.GlassPanels} × {"GLASS-10-TOUGH"} on {"Mezz Glass"} (green)\n" +
                    $"  Clamps {"34.3210.480.S"} jaws into the glass bays ({"FOH Clamps"}, red). Stem / cover yaw with the rail. Glass 25 mm from each post OD.\n" +
                    $"  No mid rail, no Brundle kick. Max centres 1100. Rail top MIN 1100. Stair macros stay NORLATRA only.\n");
            }
            else
            {
                ed.WriteMessage(
                    $"\nAPTALNEVEL complete ({BuildInfo.SemanticVersion}) — NORLATRA Brundle Talnevel:\n" +
                    $"  Posts {result.Posts} + base plates {result.BasePlates} on {"Mezz Handrail posts"}  [{result.PostProfile}]\n" +
                    $"  Top CHS {result.TopRails} on {"Mezz Handrail top"}\n" +
                    $"  Mid CHS {result.MidRails} on {"Mezz Handrail mid"}  [{result.RailProfile}]\n" +
                    $"  Kick {result.KickPlates} on {"Mezz Kick plate"}\n" +
                    $"  Fittings: {result.Sleeves}×16149B sleeve, {result.Elbows}×16125B elbow, {result.KickClamps} kick clamp(s) on {"Mezz Handrail joints"}\n" +
                    "  Posts: 25SPI mid / 25SPE end 50×50×2.5 × 1130; Ø35 beam-feature holes both SHS walls at 588 / 1088; 155×13 kick slot from FFL (no hole-only bolts). " +
                    "BP underside on FFL (TOS+41). Plastic cap 3201502 (5 mm plate) on each post top.\n" +
                    "  Layers: posts / rails / kick ACI 192; 149B / 125B / kick clamps magenta (Handrail Part).\n" +
                    "  Beam fixings: 2× FX-M10x70-SET (Advance Steel GBR SET 8.8) " +
                    "inverted through timber into UB (Ø12, grip +50, Site).\n");
            }

            // Each BOM line and then each creator error is printed on its own indented line; empty
            // lists print just the heading.
            ed.WriteMessage("\nBOM:\n");
            foreach (string line in result.BomLines)
                ed.WriteMessage("  · " + line + "\n");

            foreach (string err in result.Errors)
                ed.WriteMessage("  note: " + err + "\n");

            ed.WriteMessage(
                $"\n  FFL (WCS) Z={layout.FflZ:0.#} mm  |  posts sit on the timber, 41 mm above the beam you picked.\n");
            // Flags an FFL far from the world origin; for example FflZ = -25000 gives |−25000| =
            // 25000 > 20000, so the warning prints, while -3000 does not.
            if (Math.Abs(layout.FflZ) > 20000)
            {
                ed.WriteMessage(
                    "  Warning: that Z is a long way from 0 — the last pick was probably a camera UCS, not World.\n" +
                    "  UCS World, 2D wireframe, osnap the beam sysline, then run APTALNEVEL again.\n");
            }

            // Zero stored handles triggers the warning, because a later update would then have
            // nothing recorded to erase.
            ed.WriteMessage(
                (input.ReplaceLast ? "" : "  Previous rails kept (Mezz Balustrade Live overwrites only the last run).\n") +
                (storedHandles > 0
                    ? $"  Mezz Balustrade Live: stored {storedHandles} object(s) for this run.\n"
                    : "  Mezz Balustrade Live: warning — no new handles captured; live replace may not erase this run.\n"));
        }
    }
}
